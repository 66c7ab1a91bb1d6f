/*
 * Builds a mechanical-equipment family for an air handling unit and loads it into the project.
 * createFamily extrudes each box that the qbase holds under the unit id, gives each duct
 * connection a 50 mm collar carrying a duct connector, loads the family, and names it and its
 * first type after the unit id. Millimetre inputs are scaled by 0.00328084 to Revit's feet.
 * getConnector finds a placed instance's connector by the same millimetre position.
 */
using System;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Welvidor.RevitCommonUtils;

namespace Welvidor.Solribex
{
  public unsafe class CAhuFamilyCreator
  {
    public static Connector getConnector(FamilyInstance instance, XYZ position_mm)
    {
      // The point is scaled to feet in the family frame and carried through the instance transform
      // into model space; null means no connector origin matches it.
      XYZ position = instance.GetTransform().OfPoint(position_mm.Multiply(0.00328084));
      foreach (Connector connector in instance.MEPModel.ConnectorManager.Connectors)
      {
        if (connector.Origin.IsAlmostEqualTo(position))
        {
          return connector;
        }
      }
      return null;
    }

    public static FamilySymbol createFamily(Application app, Document doc, CQbase* qb, CExUnitData unit, string templateFolder)
    {
      Document familyDoc = app.NewFamilyDocument(templateFolder + @"\Mechanical Equipment.rft");
      using (Transaction transaction = new Transaction(familyDoc, "Create family"))
      {
        transaction.Start();
        // Each qbase part is a box given by its minimum corner and size in millimetres.
        foreach (double[] part in NativeQbase.parts(qb, unit.id))
        {
          // Example: part {0, 0, 0, 2400, 1000, 1000} gives a base centre at (1200, 500, 0) mm,
          // about (3.94, 1.64, 0) ft, and a 7.87 by 3.28 ft profile extruded 3.28 ft up.
          XYZ center = new XYZ(part[0] + part[3] / 2, part[1] + part[4] / 2, part[2]).Multiply(0.00328084);
          Plane plane = Plane.CreateByOriginAndBasis(center, XYZ.BasisX, XYZ.BasisY);
          extrude(familyDoc, plane, part[3] * 0.00328084, part[4] * 0.00328084, 0, part[5] * 0.00328084);
        }
        foreach (CExConnectionData connection in unit.ductConnections)
        {
          addConnector(familyDoc, connection);
        }
        transaction.Commit();
      }
      // The family exists in the project only after LoadFamily, so the renaming runs in a second
      // transaction there, after the family document is closed unsaved.
      Family family = familyDoc.LoadFamily(doc);
      familyDoc.Close(false);
      FamilySymbol symbol = (FamilySymbol)doc.GetElement(family.GetFamilySymbolIds().First());
      using (Transaction transaction = new Transaction(doc, "Name family"))
      {
        transaction.Start();
        family.Name = unit.id;
        symbol.Name = unit.id;
        transaction.Commit();
      }
      return symbol;
    }

    static void addConnector(Document familyDoc, CExConnectionData connection)
    {
      // A short collar ends on the connection point, and the connector sits on its end face.
      XYZ direction = connection.direction.Normalize();
      // X must be perpendicular to the direction: Z × direction is horizontal, and BasisX replaces
      // it when the direction is nearly vertical and that product nearly vanishes. Y = direction ×
      // X makes the plane normal equal the direction.
      XYZ xAxis = Math.Abs(direction.Z) > 0.9 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(direction).Normalize();
      double collar = 50 * 0.00328084;
      Plane plane = Plane.CreateByOriginAndBasis(connection.positionXYZ_mm.Multiply(0.00328084) - direction * collar, xAxis, direction.CrossProduct(xAxis));
      Extrusion extrusion = extrude(familyDoc, plane, connection.width_mm * 0.00328084, connection.height_mm * 0.00328084, connection.diameter_mm * 0.00328084, collar);
      familyDoc.Regenerate();
      // The end face is found by its normal matching the direction, so the connector points out of
      // the unit; Regenerate comes first so the extrusion has geometry.
      PlanarFace endFace = ((Solid)extrusion.get_Geometry(new Options()).First()).Faces.OfType<PlanarFace>().First(face => face.FaceNormal.IsAlmostEqualTo(direction));

      string type = connection.connectionTypeId.ToString();
      // Example: CONN_EXHAUST_OUT gives ExhaustAir flowing Out, and CONN_OUTDOOR gives SupplyAir
      // flowing In; a name with neither EXHAUST nor EXTRACT falls to SupplyAir.
      DuctSystemType system = type.Contains("EXHAUST") ? DuctSystemType.ExhaustAir : (type.Contains("EXTRACT") ? DuctSystemType.ReturnAir : DuctSystemType.SupplyAir);
      // The unit takes in outdoor and extract air, and a component's _IN side takes in the air of its system.
      bool inflow = type.EndsWith("_IN") || type == "CONN_OUTDOOR" || type == "CONN_EXTRACT";
      ConnectorElement connector = ConnectorElement.CreateDuctConnector(familyDoc, system,
        connection.diameter_mm > 0 ? ConnectorProfileType.Round : ConnectorProfileType.Rectangular, endFace.Reference);
      if (connection.diameter_mm > 0)
      {
        StaticUtils.setParameter(connector, connection.diameter_mm * 0.00328084 / 2, BuiltInParameter.CONNECTOR_RADIUS);
      }
      else
      {
        StaticUtils.setParameter(connector, connection.width_mm * 0.00328084, BuiltInParameter.CONNECTOR_WIDTH);
        StaticUtils.setParameter(connector, connection.height_mm * 0.00328084, BuiltInParameter.CONNECTOR_HEIGHT);
      }
      connector.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_DIRECTION_PARAM).Set((int)(inflow ? FlowDirectionType.In : FlowDirectionType.Out));
    }

    static Extrusion extrude(Document familyDoc, Plane plane, double width, double height, double diameter, double depth)
    {
      CurveArray loop = new CurveArray();
      if (diameter > 0)
      {
        loop.Append(Arc.Create(plane, diameter / 2, 0, Math.PI));
        loop.Append(Arc.Create(plane, diameter / 2, Math.PI, 2 * Math.PI));
      }
      else
      {
        XYZ x = plane.XVec.Multiply(width / 2);
        XYZ y = plane.YVec.Multiply(height / 2);
        XYZ[] corners = { plane.Origin - x - y, plane.Origin + x - y, plane.Origin + x + y, plane.Origin - x + y, plane.Origin - x - y };
        for (int i = 0; i < 4; i++)
        {
          loop.Append(Line.CreateBound(corners[i], corners[i + 1]));
        }
      }
      CurveArrArray profile = new CurveArrArray();
      profile.Append(loop);
      return familyDoc.FamilyCreate.NewExtrusion(true, profile, SketchPlane.Create(familyDoc, plane), depth);
    }
  }
}
