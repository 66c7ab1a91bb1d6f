/*
 * Two Revit external commands run the same chain of steps on a CMcConn, each returning bool; &&
 * stops at the first false, which yields Cancelled, and the using block disposes the connection
 * either way. The import command passes 1 instead of 0 to initialize and replaces the configurator
 * steps with selectImportFile.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Welvidor.Solribex
{
  [Transaction(TransactionMode.Manual)]
  public class CExSelectCommand : IExternalCommand
  {
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
      using (CMcConn conn = new CMcConn())
      {
        if (run(conn, commandData.Application.Application, commandData.Application.ActiveUIDocument))
        {
          return Result.Succeeded;
        }
      }
      return Result.Cancelled;
    }

    protected virtual bool run(CMcConn conn, Application app, UIDocument uiDoc)
    {
      return conn.initialize(0) && conn.checkValidView(uiDoc) && conn.executeConfigurator(uiDoc) &&
        conn.getResultsFromConfigurator() && conn.loadGraphicalPartData() && conn.insertUnit(app, uiDoc);
    }
  }

  [Transaction(TransactionMode.Manual)]
  public class CImportCommand : CExSelectCommand
  {
    protected override bool run(CMcConn conn, Application app, UIDocument uiDoc)
    {
      return conn.initialize(1) && conn.checkValidView(uiDoc) && conn.selectImportFile() &&
        conn.loadGraphicalPartData() && conn.insertUnit(app, uiDoc);
    }
  }
}
