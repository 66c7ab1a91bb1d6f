/*
 * Places an air-handling unit and its attached components into a Revit model, using data read from
 * an XML result file. Callers first run initialize, which opens a native handle, makes temp file
 * paths, reads registry settings and makes a random session ID. The XML is then read into
 * m_unitData, either by executeConfigurator followed by getResultsFromConfigurator or by
 * selectImportFile. After loadGraphicalPartData, insertUnit builds family symbols, places the main
 * unit at a picked point and calls placeComponents, which walks each duct connection chain,
 * placing components and drawing ducts between connectors. The native handle, temp files and
 * selected-duct data are shared state that Dispose or the finalizer releases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Welvidor.RevitCommonUtils;

namespace Welvidor.Solribex
{
  /// <summary>
  /// The class is unsafe because m_qb is a raw pointer to a native structure.
  /// </summary>
  public unsafe class CMcConn : IDisposable
  {
    /// <summary>
    /// Holds 32 uppercase hex characters; the same value is sent as mcsid and names the result file
    /// downloaded later.
    /// </summary>
    string m_sessionID;
    string m_language;
    string m_email;
    string m_password;
    string m_serverRootUrl;
    string m_startPage;
    string m_tempFolder;
    string m_templateFolder;
    /// <summary>
    /// Starts as a temp path, but readRegistrySettings or selectImportFile can replace it;
    /// releaseResources deletes whatever path it holds when m_command is 0.
    /// </summary>
    string m_xmlFilePath;
    string m_ddqPath;
    string m_qpdPath;
    CExUnitData m_unitData;
    /// <summary>
    /// Opened in initialize, shared by family creation and graphical data loading, and freed in
    /// releaseResources.
    /// </summary>
    CQbase* m_qb;
    /// <summary>
    /// Only the value 0 makes releaseResources delete the XML file.
    /// </summary>
    int m_command;
    readonly CSelectedDucts m_ducts;
    /// <summary>
    /// Chosen in insertUnit from the placed unit's connector shape; while it is null, drawDuct
    /// draws nothing and still reports success.
    /// </summary>
    DuctType m_ductType;

    public CMcConn()
    {
      m_unitData = new CExUnitData();
      m_ducts = new CSelectedDucts();
    }

    /// <summary>
    /// Reached only from Dispose(true); after it returns or throws, Dispose(bool) also disposes
    /// m_ducts.
    /// </summary>
    void disposeResources()
    {
      releaseResources();
    }

    /// <summary>
    /// Shared by both dispose paths, so it touches only the native handle and the files on disk,
    /// not managed objects.
    /// </summary>
    void releaseResources()
    {
      // The native handle is closed before it is destroyed and freed.
      if (m_qb != null)
      {
        NativeQbase.close(m_qb);
        NativeQbase.destroy(m_qb);
        NativeQbase.free(m_qb);
      }
      StaticUtils.deleteDiskFile(m_ddqPath);
      StaticUtils.deleteDiskFile(m_qpdPath);
      // Other command values keep the XML file on disk.
      if (m_command == 0)
      {
        StaticUtils.deleteDiskFile(m_xmlFilePath);
      }
    }

    /// <summary>
    /// Returns false if the registry values are missing or the session ID cannot be made; the
    /// native handle is already open by then, so Dispose must still be called.
    /// </summary>
    public bool initialize(int command)
    {
      m_command = command;
      m_xmlFilePath = StaticUtils.getTempFileName();
      m_ddqPath = StaticUtils.getTempFileName();
      m_qpdPath = StaticUtils.getTempFileName();
      // The two temp paths become the backing files of the native handle and are deleted again in
      // releaseResources.
      m_qb = NativeQbase.open(m_ddqPath, m_qpdPath);

      // Family templates are looked up in a subfolder beside the loaded assembly.
      string templateBase = Path.GetDirectoryName(GetType().Assembly.Location);
      m_templateFolder = templateBase + @"\FamilyTemplates";

      if (!readRegistrySettings())
      {
        MessageBox.Show("Registry settings missing", "Solribex Revit Plugin", MessageBoxButtons.OK);
        return false;
      }

      try
      {
        var randomBytes = new byte[16];
        using (var rng = new RNGCryptoServiceProvider())
        {
          rng.GetBytes(randomBytes);
        }

        // BitConverter writes bytes as hex pairs joined by hyphens; for example bytes 0x0A,0xFF
        // give "0A-FF", which becomes "0AFF". Sixteen bytes give 32 characters.
        m_sessionID = BitConverter.ToString(randomBytes).Replace("-", null);
      }
      catch (Exception e)
      {
        MessageBox.Show("Exception in CMcConn::initialize SessionID:\n" + e.Message, "Solribex Revit Plugin", MessageBoxButtons.OK);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Every value comes from one key. Email, Language, Password and XMLFilePath are optional,
    /// since their results are ignored. ServerRootURL and StartPage are required, and the
    /// TempFolder result becomes the return value.
    /// </summary>
    public bool readRegistrySettings()
    {
      StaticUtils.readStringFromRegistry(@"HKEY_LOCAL_MACHINE\SOFTWARE\Solribex\ExSelect\Any Version\General", "Email", ref m_email);
      StaticUtils.readStringFromRegistry(@"HKEY_LOCAL_MACHINE\SOFTWARE\Solribex\ExSelect\Any Version\General", "Language", ref m_language);
      StaticUtils.readStringFromRegistry(@"HKEY_LOCAL_MACHINE\SOFTWARE\Solribex\ExSelect\Any Version\General", "Password", ref m_password);
      if (!StaticUtils.readStringFromRegistry(@"HKEY_LOCAL_MACHINE\SOFTWARE\Solribex\ExSelect\Any Version\General", "ServerRootURL", ref m_serverRootUrl))
      {
        return false;
      }
      if (!StaticUtils.readStringFromRegistry(@"HKEY_LOCAL_MACHINE\SOFTWARE\Solribex\ExSelect\Any Version\General", "StartPage", ref m_startPage))
      {
        return false;
      }
      // When present, this replaces the temp XML path set in initialize.
      StaticUtils.readStringFromRegistry(@"HKEY_LOCAL_MACHINE\SOFTWARE\Solribex\ExSelect\Any Version\General", "XMLFilePath", ref m_xmlFilePath);
      return StaticUtils.readStringFromRegistry(@"HKEY_LOCAL_MACHINE\SOFTWARE\Solribex\ExSelect\Any Version\General", "TempFolder", ref m_tempFolder);
    }

    /// <summary>
    /// Collects the unit type and any picked duct data first, then opens the configurator page in a
    /// dialog with that data in the query string.
    /// </summary>
    public bool executeConfigurator(UIDocument activeDocument)
    {
      if (!getInputData(activeDocument))
      {
        return false;
      }
      
      // The query string is appended directly to root URL plus start page, so the start page must
      // not already hold a "?".
      string url = m_serverRootUrl + m_startPage + "?";
      url += "lang=";
      // Null credentials or language are sent as empty values instead of being omitted.
      url += Uri.EscapeDataString(m_language ?? string.Empty);
      url += "&email=";
      url += Uri.EscapeDataString(m_email ?? string.Empty);
      url += "&passw=";
      url += Uri.EscapeDataString(m_password ?? string.Empty);
      url += "&hex=";
      url += Uri.EscapeDataString(m_unitData.hexType);
      url += "&supqv=";
      url += Uri.EscapeDataString(m_ducts.supply.flow_ls);
      url += "&supdp=";
      url += Uri.EscapeDataString(m_ducts.supply.pressureDrop_pa);
      url += "&exhqv=";
      url += Uri.EscapeDataString(m_ducts.exhaust.flow_ls);
      url += "&exhdp=";
      url += Uri.EscapeDataString(m_ducts.exhaust.pressureDrop_pa);
      url += "&outqv=";
      url += Uri.EscapeDataString(m_ducts.outdoor.flow_ls);
      url += "&outdp=";
      url += Uri.EscapeDataString(m_ducts.outdoor.pressureDrop_pa);
      url += "&extqv=";
      url += Uri.EscapeDataString(m_ducts.extract.flow_ls);
      url += "&extdp=";
      url += Uri.EscapeDataString(m_ducts.extract.pressureDrop_pa);
      url += "&mcsid=";
      // Not escaped, because the session ID holds only hex digits.
      url += m_sessionID;
      url += "&plugVers=";
      url += "201201";

      using (CExSelectDlg connForm = new CExSelectDlg())
      {
        connForm.setUrl(url);
        connForm.ShowDialog();
        // Only Cancel aborts; any other way of closing the dialog counts as success.
        if (connForm.DialogResult == DialogResult.Cancel)
        {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Fetches the result the configurator stored under this session's ID, validates it and reads
    /// it into m_unitData.
    /// </summary>
    public bool getResultsFromConfigurator()
    {
      // With root R, temp folder T and session ID S, the file fetched is R+T+S+".xml", written
      // over m_xmlFilePath.
      string resultUrl = m_serverRootUrl + m_tempFolder + m_sessionID;
      try
      {
        using (WebClient w = new WebClient())
        {
          w.DownloadFile(resultUrl + ".xml", m_xmlFilePath);
        }
      }
      catch (WebException webEx)
      {
        // A "Not Found" response is read as the user exporting nothing, not as a connection fault.
        if (webEx.Message.Contains("Not Found"))
        {
          MessageBox.Show("No products were exported", "Solribex Revit Plugin", MessageBoxButtons.OK);
        }
        else
        {
          MessageBox.Show("Connection error:\n" + webEx.Message, "Solribex Revit Plugin", MessageBoxButtons.OK);
        }
        return false;
      }
      catch (Exception ex)
      {
        MessageBox.Show("Exception in CMcConn::getResultsFromConfigurator:\n" + ex.Message, "Solribex Revit Plugin", MessageBoxButtons.OK);
        return false;
      }

      using (CXmlParser xmlParser = new CXmlParser())
      {
        if (!xmlParser.openXmlForRead(m_xmlFilePath))
        {
          MessageBox.Show("File is not recognised, please use file generated by ExSelect", "Solribex Revit Plugin", MessageBoxButtons.OK);
          return false;
        }
        xmlParser.moveToRoot();
        // The root element name is the only format check before values are queried.
        if (!xmlParser.navigator.LocalName.Equals("ExSelect"))
        {
          MessageBox.Show("File is not recognised, please use file generated by ExSelect", "Solribex Revit Plugin", MessageBoxButtons.OK);
          return false;
        }
        string warning = string.Empty;
        string error = string.Empty;
        // An Error element aborts before warnings are looked at; a Warning only aborts if the user
        // answers No.
        xmlParser.queryStringValue("//Error", ref error);
        if (error != string.Empty)
        {
          MessageBox.Show(error, "Solribex Revit Plugin", MessageBoxButtons.OK);
          return false;
        }
        xmlParser.queryStringValue("//Warning", ref warning);
        if (warning != string.Empty)
        {
          if (MessageBox.Show(warning + "\n\nContinue?", "Solribex Revit Plugin", MessageBoxButtons.YesNo) == DialogResult.No)
          {
            return false;
          }
        }
        if (!m_unitData.readUnitData(xmlParser))
        {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Loads part geometry through the native handle, first for the top-level unit and then for
    /// each component, stopping at the first failure.
    /// </summary>
    public bool loadGraphicalPartData()
    {
      if (!m_unitData.loadGraphicalPartData(m_qb, ref m_unitData))
      {
        MessageBox.Show("Air handling unit creation failed", "Solribex Revit Plugin", MessageBoxButtons.OK);
        return false;
      }

      // A component failure returns false without a message box, unlike a failure of the top-level
      // unit.
      foreach (CExUnitData unit in m_unitData.components)
      {
        if (!unit.loadGraphicalPartData(m_qb, ref m_unitData))
        {
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Alternative to the download path: reads an XML file chosen by the user into m_unitData,
    /// returning false on cancel or invalid content.
    /// </summary>
    public bool selectImportFile()
    {
      var openFD = new OpenFileDialog();
      openFD.InitialDirectory = "c:\\";
      openFD.Filter = "xml files (*.xml)|*.xml";
      openFD.RestoreDirectory = true;

      if (openFD.ShowDialog() == DialogResult.OK)
      {
        // The chosen file replaces m_xmlFilePath, so the same path rules in releaseResources apply
        // to it.
        m_xmlFilePath = openFD.FileName;
        using (CXmlParser xmlParser = new CXmlParser())
        {
          if (!xmlParser.openXmlForRead(m_xmlFilePath))
          {
            MessageBox.Show("File is not recognised, please use file generated by ExSelect", "Solribex Revit Plugin", MessageBoxButtons.OK);
            return false;
          }
          xmlParser.moveToRoot();
          if (!xmlParser.navigator.LocalName.Equals("ExSelect"))
          {
            MessageBox.Show("File is not recognised, please use file generated by ExSelect", "Solribex Revit Plugin", MessageBoxButtons.OK);
            return false;
          }
          // Unlike getResultsFromConfigurator, no Error or Warning elements are checked here.
          if (!m_unitData.readUnitData(xmlParser))
          {
            MessageBox.Show("File contains invalid data, please use file generated by ExSelect", "Solribex Revit Plugin", MessageBoxButtons.OK);
            return false;
          }
        }
        return true;
      }
      return false;
    }

    /// <summary>
    /// Family symbols are built before the point is picked, so pressing Escape returns false after
    /// the families already exist.
    /// </summary>
    public bool insertUnit(Autodesk.Revit.ApplicationServices.Application app, UIDocument uiDoc)
    {
      Document doc = uiDoc.Document;
      FamilySymbol ahuSymbol = CAhuFamilyCreator.createFamily(app, doc, m_qb, m_unitData, m_templateFolder);
      List<FamilySymbol> symbols = new List<FamilySymbol>();
      foreach (CExUnitData unit in m_unitData.components)
      {
        // Symbols are later matched to components by name against the component ID.
        symbols.Add(CAhuFamilyCreator.createFamily(app, doc, m_qb, unit, m_templateFolder));
      }

      XYZ point;
      try
      {
        point = uiDoc.Selection.PickPoint("Select insertion point, press ESC to cancel");
      }
      catch (Autodesk.Revit.Exceptions.OperationCanceledException)
      {
        return false;
      }

      FamilyInstance ahu;
      // The main unit is committed in its own transaction, so a later rollback in placeComponents
      // leaves it in place.
      using (Transaction transaction = new Transaction(doc, "Place unit"))
      {
        transaction.Start();
        ahu = doc.Create.NewFamilyInstance(point, ahuSymbol, uiDoc.ActiveView.GenLevel, StructuralType.NonStructural);
        transaction.Commit();
      }
      // Picks the first duct type matching the unit's connector shape; an empty list leaves
      // m_ductType null.
      List<MEPCurveType> ductTypes = getDuctSeriesList(doc, new List<Element> { ahu });
      m_ductType = ductTypes.Count > 0 ? (DuctType)ductTypes[0] : null;
      return placeComponents(app, uiDoc, ahu, symbols);
    }

    /// <summary>
    /// Rejects family documents and elevation or section views before anything is placed.
    /// </summary>
    public bool checkValidView(UIDocument doc)
    {
      if (doc.Document.IsFamilyDocument)
      {
        MessageBox.Show("Command not allowed in family document", "Solribex Revit Plugin", MessageBoxButtons.OK);
        return false;
      }
      if ((doc.ActiveView.ViewType == ViewType.Elevation) ||
          (doc.ActiveView.ViewType == ViewType.Section))
      {
        MessageBox.Show("This type of component cannot be placed in elevation or section view", "Solribex Revit Plugin", MessageBoxButtons.OK);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Runs in one transaction and commits only if every chain succeeds. A failure breaks out of
    /// the current chain, later chains still run, and everything is then rolled back.
    /// </summary>
    bool placeComponents(Autodesk.Revit.ApplicationServices.Application app, UIDocument uiDoc, FamilyInstance ahu, List<FamilySymbol> symbols)
    {
      List<FamilyInstance> createdInstances = new List<FamilyInstance>();
      bool found = false;
      XYZ offset;
      double distance;
      XYZ upDir;
      Connector nextConnOut;
      Connector refconn;
      bool success = true;
      // Declared outside both loops, so once set it also affects cooling units in later chains.
      bool damperOpen = false;

      using (Transaction transaction = new Transaction(uiDoc.Document, "Place components"))
      {
        transaction.Start();

        foreach (CExConnectionData conn in m_unitData.ductConnections)
        {
          nextConnOut = null;
          foreach (string componentId in conn.componentIds)
          {
            CExUnitData selectedUnit = m_unitData.componentData(componentId);
            // The first component of a chain attaches to the unit connector at the chain's
            // position; each later one attaches to the outgoing connector found on the previous
            // component.
            if (nextConnOut != null)
            {
              refconn = nextConnOut;
            }
            else
            {
              refconn = CAhuFamilyCreator.getConnector(ahu, conn.positionXYZ_mm);
            }

            if (refconn == null)
            {
              success = false;
              break;
            }

            if (selectedUnit.description == "Cooling unit")
            {
              // A cooling unit on a vertical reference connector (facing up or down) is skipped
              // and sets damperOpen; after that, every cooling unit is skipped whatever its
              // orientation.
              if (refconn.CoordinateSystem.BasisZ.Negate().IsAlmostEqualTo(XYZ.BasisZ) ||
                  refconn.CoordinateSystem.BasisZ.IsAlmostEqualTo(XYZ.BasisZ))
              {
                damperOpen = true;
                continue;
              }
              else if (damperOpen)
              {
                continue;
              }
            }

            // Only the unit-side connector of a chain gets a system, and only if it has none yet.
            if (nextConnOut == null && refconn.MEPSystem == null)
            {
              setDummySystem(uiDoc.Document, transaction, refconn);
            }
            
            FamilySymbol symbol = null;
            // The last symbol whose name equals the component ID wins; symbol stays null if none
            // matches.
            foreach (FamilySymbol s in symbols)
            {
              if (s.Name.Equals(componentId))
              {
                symbol = s;
              }
            }

            try
            {
              found = false;
              FamilyInstance instance = null;
              // A component already placed by an earlier chain is reused, so it is neither rotated
              // nor moved again, but a duct is still drawn to it.
              foreach (FamilyInstance createdInstance in createdInstances)
              {
                if (createdInstance.Symbol.Name.Equals(symbol.Name))
                {
                  instance = createdInstance;
                  found = true;
                }
              }
              
              if (!found)
              {
                instance = uiDoc.Document.Create.NewFamilyInstance(refconn.Origin, symbol, ahu.Level, StructuralType.NonStructural);
                // Regenerating updates the new instance's geometry before its connector positions
                // are read below.
                uiDoc.Document.Regenerate();
                createdInstances.Add(instance);
              }

              CExConnectionData connData = null;
              Connector conn2 = null;
              if (selectedUnit.description == "Cooling unit")
              {
                // For an exhaust chain, conn2 stays null, so the cooling unit is not aligned and
                // drawDuct draws a stub duct from the reference connector.
                if (conn.connectionTypeId != ConnectionTypeId.CONN_EXHAUST)
                {
                  if (conn.connectionTypeId == ConnectionTypeId.CONN_SUPPLY)
                  {
                    connData = selectedUnit.connectionDataByType(ConnectionTypeId.CONN_SUPPLY_IN);
                  }

                  if (conn.connectionTypeId == ConnectionTypeId.CONN_OUTDOOR)
                  {
                    connData = selectedUnit.connectionDataByType(ConnectionTypeId.CONN_OUTDOOR_IN);
                  }

                  // A supply or outdoor chain with no matching inlet data skips this component
                  // without failing.
                  if (connData == null)
                  {
                    continue;
                  }
                  conn2 = CAhuFamilyCreator.getConnector(instance, connData.positionXYZ_mm);
                }
              }
              else
              {
                // The chain type picks which connector of the component faces the reference: the
                // inlet for supply and exhaust, the outlet for extract, and the outlet for any
                // other type.
                if (conn.connectionTypeId == ConnectionTypeId.CONN_SUPPLY)
                {
                  connData = selectedUnit.connectionDataByType(ConnectionTypeId.CONN_SUPPLY_IN);
                }
                else if (conn.connectionTypeId == ConnectionTypeId.CONN_EXHAUST)
                {
                  connData = selectedUnit.connectionDataByType(ConnectionTypeId.CONN_EXHAUST_IN);
                }
                else if (conn.connectionTypeId == ConnectionTypeId.CONN_EXTRACT)
                {
                  connData = selectedUnit.connectionDataByType(ConnectionTypeId.CONN_EXTRACT_OUT);
                }
                else
                {
                  connData = selectedUnit.connectionDataByType(ConnectionTypeId.CONN_OUTDOOR_OUT);
                }
                conn2 = CAhuFamilyCreator.getConnector(instance, connData.positionXYZ_mm);
              }

              if (!found && conn2 != null)
              {    
                // The new instance is rotated so conn2 lines up with the reference connector, then
                // pushed out along the reference connector's direction.
                if (!CInstanceCreator.rotateInstance(uiDoc.Document, refconn, conn2))
                {
                  success = false;
                  break;
                }
                upDir = refconn.CoordinateSystem.BasisZ;
                // The distance is componentDistance times 0.00328084; for example, 500 gives
                // 1.64042.
                distance = m_unitData.componentDistance * 0.00328084;
                // Adding and then subtracting the origin leaves just upDir scaled by distance as
                // the move vector.
                offset = refconn.Origin.Add(upDir.Multiply(distance)) - refconn.Origin;
                instance.Location.Move(offset);
              }
              // drawDuct returns false only when duct creation itself fails; a mismatch just
              // leaves the gap undrawn.
              if (!drawDuct(uiDoc.Document, refconn, conn2))
              {
                success = false;
                break;
              }
              // Only multi-component chains with a conn2 look for an outgoing connector. It must face
              // opposite conn2 and carry the same duct system type, and it becomes the reference for the
              // next component. If several match, the last one wins.
              if (conn.componentIds.Count > 1 && conn2 != null)
              {
                foreach (Connector nextconn in instance.MEPModel.ConnectorManager.Connectors)
                {
                  if (nextconn.CoordinateSystem.BasisZ.Negate().IsAlmostEqualTo(conn2.CoordinateSystem.BasisZ)
                   && nextconn.DuctSystemType == conn2.DuctSystemType)
                  {
                    nextConnOut = nextconn;
                  }
                }
              }
            }
            catch (Autodesk.Revit.Exceptions.ArgumentNullException)
            {
              success = false;
              break;
            }
          }
        }
        
        if (success)
        {
          transaction.Commit();
        }
        else
        {
          transaction.RollBack();
        }
      }
      return success;
    }

    /// <summary>
    /// Returns false only on Cancel. When duct selection is off, the earlier duct values stay as
    /// they were.
    /// </summary>
    bool getInputData(UIDocument activeDocument)
    {
      using (CInputDlg connForm = new CInputDlg())
      {
        if (connForm.ShowDialog() == DialogResult.Cancel)
        {
          return false;
        }

        m_unitData.hexType = connForm.hexType();
        if (!connForm.selectDucts)
        {
          return true;
        }

        // Each prompt can be skipped with Escape, leaving that connection's values unchanged.
        selectDuct(activeDocument, m_ducts.supply, "Select supply duct connection, press ESC to skip");
        selectDuct(activeDocument, m_ducts.extract, "Select extract duct connection, press ESC to skip");
        selectDuct(activeDocument, m_ducts.outdoor, "Select outdoor duct connection, press ESC to skip");
        selectDuct(activeDocument, m_ducts.exhaust, "Select exhaust duct connection, press ESC to skip");
      }
      return true;
    }

    /// <summary>
    /// Fills the connection's flow and pressure drop text from one picked duct; a skipped pick
    /// leaves them untouched, and every path returns true.
    /// </summary>
    bool selectDuct(UIDocument activeDocument, CExConnectionData ductConnection, string text)
    {
      double resistance = 0.0, flow;
      
      using (CSelection selection = new CSelection(activeDocument))
      {
        selection.addFilter(BuiltInCategory.OST_DuctCurves);
        Element e = selection.selectElement(text);
        if (e == null)
        {
          return true;
        }
        Duct d = (Duct)e;
        flow = 0.0;
        StaticUtils.getParameter(d, ref flow, (BuiltInParameter)(-1013405));
        // The raw flow is multiplied by this factor and formatted with two decimals; for example,
        // 1.0 becomes "28.32".
        flow = flow * 28.316846592000005;
        ductConnection.flow_ls = flow.ToString("0.00");
        resistance = 0.0;
        StaticUtils.getParameter(d, ref resistance, "magi_ducting_pTot");
        // The named parameter is tried first; if it yields 0, the built-in parameter is read
        // instead.
        if (resistance == 0.0)
        {
          StaticUtils.getParameter(d, ref resistance, (BuiltInParameter)(-1114108));
        }
        // The value is divided by 0.3048 before formatting; for example, 3.048 becomes "10.00".
        resistance = resistance / 0.3048;
        ductConnection.pressureDrop_pa = resistance.ToString("0.00");
      }
      return true;
    }

    /// <summary>
    /// Draws a duct from conn1 to conn2, or a stub from conn1 when conn2 is null. It returns true
    /// without drawing when the connectors do not match.
    /// </summary>
    bool drawDuct(Document document, Connector conn1, Connector conn2)
    {
      bool round = true;
      if (conn2 != null)
      {
        // Nothing is drawn if shape or size differ, if both connectors face the same way, or if
        // conn2 lies more than 0.01 radians off conn1's axis.
        if (conn1.Shape != conn2.Shape)
        {
          return true;
        }
        if (conn1.Shape == ConnectorProfileType.Rectangular)
        {
          if (conn1.Width != conn2.Width || conn1.Height != conn2.Height)
          {
            return true;
          }
        }
        else
        {
          if (conn1.Radius != conn2.Radius)
          {
            return true;
          }
        }
        if (conn1.CoordinateSystem.BasisZ.IsAlmostEqualTo(conn2.CoordinateSystem.BasisZ))
        {
          return true;
        }
        if (conn2.Origin.Subtract(conn1.Origin).AngleTo(conn1.CoordinateSystem.BasisZ) > 0.01)
        {
          return true;
        }
      }
      if (conn1.Shape == ConnectorProfileType.Rectangular)
      {
        round = false;
      }
      // With no duct type there is nothing to draw, and this still counts as success.
      if (m_ductType == null)
      {
        return true;
      }
      Duct duct;
      if (conn2 == null)
      {
        XYZ upDir = conn1.CoordinateSystem.BasisZ;
        double distance = m_unitData.componentDistance * 0.00328084;
        // The stub runs from conn1 out along its facing direction by the same component distance
        // used in placeComponents.
        XYZ nextOrigin = conn1.Origin.Add(upDir.Multiply(distance));
        duct = document.Create.NewDuct(nextOrigin, conn1, m_ductType);
      }
      else
      {
        duct = document.Create.NewDuct(conn1, conn2, m_ductType);
      }
      if (duct == null)
      {
        return false;
      }
      duct.ReferenceLevel = conn1.Owner.Level;
      if (round)
      {
        // The duct is sized from conn1 only; a round connector's radius is doubled into the
        // diameter.
        StaticUtils.setParameter(duct, conn1.Radius * 2.0, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
      }
      else
      {
        StaticUtils.setParameter(duct, conn1.Height, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
        StaticUtils.setParameter(duct, conn1.Width, BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
      }

      if (conn2 == null)
      {
        return true;
      }
      // A duct is treated as vertical when X and Y match to five decimals but Z differs; only then
      // is its profile turned about the vertical axis.
      if (Math.Round(conn1.Origin.X, 5) == Math.Round(conn2.Origin.X, 5) &&
          Math.Round(conn1.Origin.Y, 5) == Math.Round(conn2.Origin.Y, 5) &&
          Math.Round(conn1.Origin.Z, 5) != Math.Round(conn2.Origin.Z, 5))
      {
        Connector connInDuct = null;
        // Takes the duct's first connector, whichever the collection yields first.
        foreach (Connector connTmp in duct.ConnectorManager.Connectors)
        {
          connInDuct = connTmp;
          break;
        }

        // AngleTo gives an unsigned angle from 0 to pi, so the rotation always turns the same way
        // about the vertical axis.
        double a = conn1.CoordinateSystem.BasisX.AngleTo(connInDuct.CoordinateSystem.BasisX);
        Line axis = Line.CreateUnbound(connInDuct.Origin, XYZ.BasisZ);
        duct.Location.Rotate(axis, a);
      }

      // Each duct end is joined to the element connector at the same position, unless it is
      // already joined.
      foreach (Connector connection in duct.ConnectorManager.Connectors)
      {
        if (connection.ConnectorType == ConnectorType.End)
        {
          if (connection.Origin.IsAlmostEqualTo(conn1.Origin) && !connection.IsConnectedTo(conn1))
          {
            connection.ConnectTo(conn1);
          }
          else if (connection.Origin.IsAlmostEqualTo(conn2.Origin) && !connection.IsConnectedTo(conn2))
          {
            connection.ConnectTo(conn2);
          }
        }
      }
      return true;
    }

    /// <summary>
    /// Decides round or rectangular only from the first element's end connectors: any rectangular
    /// end connector makes the list rectangular.
    /// </summary>
    List<MEPCurveType> getDuctSeriesList(Document doc, List<Element> instances)
    {
      bool round = true;
      if (instances.Count > 0)
      {
        FamilyInstance instance = (FamilyInstance)instances[0];
        foreach (Connector connection in instance.MEPModel.ConnectorManager.Connectors)
        {
          if (connection.ConnectorType == ConnectorType.End && connection.Shape == ConnectorProfileType.Rectangular)
          {
            round = false;
            break;
          }
        }
      }

      List<MEPCurveType> ducts;
      // The duct type lookup runs inside its own committed transaction.
      using (Transaction transaction = new Transaction(doc, "Get duct series list"))
      {
        transaction.Start();
        ducts = CElementIter.ductTypes(doc, round, false);
        transaction.Commit();
      }
      return ducts;
    }

    /// <summary>
    /// Puts a connector that has no system into a named mechanical system, reusing an existing
    /// system type and system by name or creating them. Every path returns true.
    /// </summary>
    bool setDummySystem(Document doc, Transaction transaction, Connector conn)
    {
      string name = null;
      string systemName = null;

      // Supply air is split by direction: outgoing becomes supply air and incoming becomes outdoor
      // air.
      if (conn.DuctSystemType == DuctSystemType.SupplyAir && conn.Direction == FlowDirectionType.Out)
      {
        name = "Supply Air";
        systemName = "Mechanical Supply Air 0";
      }
      else if (conn.DuctSystemType == DuctSystemType.SupplyAir && conn.Direction == FlowDirectionType.In)
      {
        name = "Outdoor Air";
        systemName = "Mechanical Outdoor Air 0";
      }
      else if (conn.DuctSystemType == DuctSystemType.ExhaustAir)
      {
        name = "Exhaust Air";
        systemName = "Mechanical Exhaust Air 0";
      }
      else if (conn.DuctSystemType == DuctSystemType.ReturnAir)
      {
        name = "Return Air";
        systemName = "Mechanical Return Air 0";
      }

      MechanicalSystem mechanicalSystem = null;
      MechanicalSystemType mechanicalSystemType = CElementIter.mechanicalSystemType(doc, name);
      if (mechanicalSystemType == null)
      {
        mechanicalSystemType = MechanicalSystemType.Create(doc, conn.DuctSystemType, name);
        if (mechanicalSystemType == null)
        {
          return true;
        }
      }

      mechanicalSystem = CElementIter.mechanicalSystem(doc, conn.DuctSystemType, systemName);
      if (mechanicalSystem == null)
      {
        mechanicalSystem = MechanicalSystem.Create(doc, mechanicalSystemType.Id, systemName);
        if (mechanicalSystem == null)
        {
          return true;
        }
      }

      // The connector is added through a one-element set.
      ConnectorSet connectorSet = new ConnectorSet();
      connectorSet.Insert(conn);
      mechanicalSystem.Add(connectorSet);
      return true;
    }

    /// <summary>
    /// True releases the native and file resources and then disposes m_ducts, even if the release
    /// throws; false releases only the native and file resources.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        try
        {
          disposeResources();
        }
        finally
        {
          m_ducts.Dispose();
        }
      }
      else
      {
        releaseResources();
      }
    }

    /// <summary>
    /// Runs only if Dispose was never called, since Dispose suppresses finalization.
    /// </summary>
    ~CMcConn()
    {
      Dispose(false);
    }

    public void Dispose()
    {
      Dispose(true);
      // Stops the finalizer from running releaseResources a second time.
      GC.SuppressFinalize(this);
    }
  }
}
