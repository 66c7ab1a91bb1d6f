/*
 * Reads the ExSelect XML into unit data: the Unit element and each Component element become a
 * CExUnitData holding an id, a description, millimetre box parts and duct connections.
 * loadGraphicalPartData then hands the parts to the qbase under the id, and createFamily reads
 * them back from there; lookups by component id or connection type give the first match or null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.XPath;
using Autodesk.Revit.DB;

namespace Welvidor.Solribex
{
  /// <summary>
  /// The type attribute is parsed to these values by exact name, and addConnector reads EXHAUST,
  /// EXTRACT and the _IN suffix in the names to choose the system and flow direction.
  /// </summary>
  public enum ConnectionTypeId
  {
    CONN_SUPPLY, CONN_EXTRACT, CONN_OUTDOOR, CONN_EXHAUST,
    CONN_SUPPLY_IN, CONN_SUPPLY_OUT, CONN_EXTRACT_IN, CONN_EXTRACT_OUT,
    CONN_OUTDOOR_IN, CONN_OUTDOOR_OUT, CONN_EXHAUST_IN, CONN_EXHAUST_OUT
  }

  public class CExConnectionData
  {
    public ConnectionTypeId connectionTypeId;
    public XYZ positionXYZ_mm;
    public XYZ direction;
    public double width_mm;
    public double height_mm;
    /// <summary>
    /// A diameter above zero makes the connection round; otherwise width and height give a
    /// rectangle.
    /// </summary>
    public double diameter_mm;
    public List<string> componentIds = new List<string>();
    public string flow_ls = string.Empty;
    public string pressureDrop_pa = string.Empty;
  }

  public class CSelectedDucts : IDisposable
  {
    public CExConnectionData supply = new CExConnectionData();
    public CExConnectionData extract = new CExConnectionData();
    public CExConnectionData outdoor = new CExConnectionData();
    public CExConnectionData exhaust = new CExConnectionData();

    public void Dispose()
    {
      supply = extract = outdoor = exhaust = null;
    }
  }

  public unsafe class CExUnitData
  {
    public string hexType;
    public string id;
    public string description;
    public double componentDistance;
    public List<CExUnitData> components = new List<CExUnitData>();
    public List<CExConnectionData> ductConnections = new List<CExConnectionData>();
    List<double[]> m_parts = new List<double[]>();

    public bool readUnitData(CXmlParser xmlParser)
    {
      XPathNavigator unit = xmlParser.navigator.SelectSingleNode("/ExSelect/Unit");
      if (unit == null)
      {
        return false;
      }
      // A missing or non-numeric attribute, or an unknown connection type, throws and gives false,
      // keeping whatever was added before the failure.
      try
      {
        readParts(unit);
        componentDistance = readNumber(unit, "componentDistance");
        foreach (XPathNavigator node in xmlParser.navigator.Select("/ExSelect/Component"))
        {
          CExUnitData component = new CExUnitData();
          component.readParts(node);
          components.Add(component);
        }
      }
      catch (Exception)
      {
        return false;
      }
      return true;
    }

    void readParts(XPathNavigator node)
    {
      id = node.GetAttribute("id", string.Empty);
      description = node.GetAttribute("description", string.Empty);
      foreach (XPathNavigator part in node.Select("Part"))
      {
        // Each part is stored as {x, y, z, dx, dy, dz}, the order that createFamily indexes.
        m_parts.Add(new[] { "x", "y", "z", "dx", "dy", "dz" }.Select(name => readNumber(part, name)).ToArray());
      }
      foreach (XPathNavigator connection in node.Select("Connection"))
      {
        // The components attribute splits on spaces: 'C1 C2' gives two ids, and a missing
        // attribute gives none.
        ductConnections.Add(new CExConnectionData
        {
          connectionTypeId = (ConnectionTypeId)Enum.Parse(typeof(ConnectionTypeId), connection.GetAttribute("type", string.Empty)),
          positionXYZ_mm = new XYZ(readNumber(connection, "x"), readNumber(connection, "y"), readNumber(connection, "z")),
          direction = new XYZ(readNumber(connection, "dirX"), readNumber(connection, "dirY"), readNumber(connection, "dirZ")),
          width_mm = readNumber(connection, "width"),
          height_mm = readNumber(connection, "height"),
          diameter_mm = readNumber(connection, "diameter"),
          componentIds = connection.GetAttribute("components", string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList()
        });
      }
    }

    static double readNumber(XPathNavigator node, string name)
    {
      // A missing attribute reads as an empty string, which double.Parse rejects; the invariant
      // culture keeps '0.5' valid under any system locale.
      return double.Parse(node.GetAttribute(name, string.Empty), CultureInfo.InvariantCulture);
    }

    public bool loadGraphicalPartData(CQbase* qb, ref CExUnitData mainUnit)
    {
      // Only this object's own parts are added, not those of its components.
      if (m_parts.Count == 0)
      {
        return false;
      }
      foreach (double[] part in m_parts)
      {
        NativeQbase.addPart(qb, id, part);
      }
      return true;
    }

    public CExUnitData componentData(string componentId)
    {
      return components.FirstOrDefault(component => component.id == componentId);
    }

    public CExConnectionData connectionDataByType(ConnectionTypeId type)
    {
      return ductConnections.FirstOrDefault(connection => connection.connectionTypeId == type);
    }
  }
}
