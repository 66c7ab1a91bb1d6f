// Stand-in for Revit, the host: makes a project with a level, its view, two duct types and two ducts, runs the add-in
// command named in Solribex.addin beside it, and prints the model. Picks are read from standard input.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;

public class CRevitHost
{
  public static ExternalCommandData createProject(ViewType viewType)
  {
    // Revit's Document has no public constructor; a project there comes from the Application, such
    // as through NewProjectDocument.
    Document doc = new Document();
    UIDocument uiDoc = new UIDocument(doc) { ActiveView = doc.add(new View { ViewType = viewType, GenLevel = doc.add(new Level()) }) };
    DuctType round = doc.add(new DuctType { Shape = ConnectorProfileType.Round });
    DuctType rectangular = doc.add(new DuctType { Shape = ConnectorProfileType.Rectangular });
    // Flow in ft³/s (1000 and 800 l/s), pressure in Revit's units (100 and 150 Pa).
    Duct supply = doc.Create.NewDuct(new XYZ(-20, 10, 10), new XYZ(-5, 10, 10), rectangular);
    // Parameters are set and ducts made here with no transaction open, which Revit itself rejects
    // with an exception.
    supply.get_Parameter((BuiltInParameter)(-1013405)).Set(1000 / 28.316846592);
    supply.LookupParameter("magi_ducting_pTot").Set(100 * 0.3048);
    Duct extract = doc.Create.NewDuct(new XYZ(-20, 20, 10), new XYZ(-5, 20, 10), round);
    extract.get_Parameter((BuiltInParameter)(-1013405)).Set(800 / 28.316846592);
    extract.get_Parameter((BuiltInParameter)(-1114108)).Set(150 * 0.3048);
    return new ExternalCommandData { Application = new UIApplication { ActiveUIDocument = uiDoc, Application = new Application() } };
  }

  static string mm(XYZ p)
  {
    return string.Format("({0:0}, {1:0}, {2:0}) mm", p.X * 304.8, p.Y * 304.8, p.Z * 304.8);
  }

  static void Main(string[] args)
  {
    ExternalCommandData data = createProject(args.Length > 1 ? (ViewType)Enum.Parse(typeof(ViewType), args[1]) : ViewType.FloorPlan);
    Document doc = data.Application.ActiveUIDocument.Document;
    foreach (Duct duct in new FilteredElementCollector(doc).OfClass(typeof(Duct)))
    {
      Console.WriteLine("Duct {0}: {1:0} l/s", duct.Id.IntegerValue, duct.get_Parameter((BuiltInParameter)(-1013405)).AsDouble() * 28.316846592);
    }
    string folder = AppDomain.CurrentDomain.BaseDirectory;
    XElement addIn = XDocument.Load(Path.Combine(folder, "Solribex.addin")).Root.Elements("AddIn").First(a => (string)a.Element("Name") == args[0]);
    IExternalCommand command = (IExternalCommand)Assembly.LoadFrom(Path.Combine(folder, (string)addIn.Element("Assembly"))).CreateInstance((string)addIn.Element("FullClassName"));
    string message = null;
    Console.WriteLine("Result: " + command.Execute(data, ref message, new ElementSet()));
    foreach (Element e in new FilteredElementCollector(doc))
    {
      if (e is FamilyInstance)
      {
        Console.WriteLine("Instance {0} at {1}", e.Name, mm(((FamilyInstance)e).GetTransform().Origin));
      }
      else if (e is Duct)
      {
        Connector[] ends = ((Duct)e).ConnectorManager.Connectors.ToArray();
        Console.WriteLine("Duct {0} from {1} to {2}, connected at both ends: {3}", e.Id.IntegerValue, mm(ends[0].Origin), mm(ends[1].Origin), ends[0].IsConnected && ends[1].IsConnected);
      }
      else if (e is MechanicalSystem)
      {
        Console.WriteLine("System {0} ({1})", e.Name, ((MechanicalSystem)e).SystemType);
      }
    }
  }
}
