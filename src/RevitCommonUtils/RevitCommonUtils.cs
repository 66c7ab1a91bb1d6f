/*
 * Helpers for the add-in: file and registry access, reading and writing double parameters, picking
 * limited to chosen categories, lookups of duct types and mechanical systems, and moving a placed
 * instance so that one of its connectors meets another. None of them opens a transaction, so model
 * changes need one opened by the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;

namespace Welvidor.RevitCommonUtils
{
  public class StaticUtils
  {
    public static void deleteDiskFile(string path)
    {
      if (File.Exists(path))
      {
        File.Delete(path);
      }
    }

    public static string getTempFileName()
    {
      // Path.GetTempFileName also creates the empty file, which deleteDiskFile can remove.
      return Path.GetTempFileName();
    }

    public static bool readStringFromRegistry(string key, string name, ref string value)
    {
      // key is a full path beginning with its root, such as HKEY_CURRENT_USER; a missing key or
      // value gives null, hence false with value unchanged.
      object registryValue = Registry.GetValue(key, name, null);
      if (registryValue == null)
      {
        return false;
      }
      value = registryValue.ToString();
      return true;
    }

    public static bool getParameter(Element element, ref double value, BuiltInParameter parameterId)
    {
      return readParameter(element.get_Parameter(parameterId), ref value);
    }

    public static bool getParameter(Element element, ref double value, string name)
    {
      return readParameter(element.LookupParameter(name), ref value);
    }

    /// <summary>
    /// A parameter that is not found gives false with value unchanged; AsDouble is in internal
    /// units, feet for lengths.
    /// </summary>
    static bool readParameter(Parameter parameter, ref double value)
    {
      if (parameter == null)
      {
        return false;
      }
      value = parameter.AsDouble();
      return true;
    }

    public static void setParameter(Element element, double value, BuiltInParameter parameterId)
    {
      element.get_Parameter(parameterId).Set(value);
    }
  }

  public class CSelection : IDisposable, ISelectionFilter
  {
    readonly UIDocument m_uiDoc;
    readonly List<BuiltInCategory> m_categories = new List<BuiltInCategory>();

    public CSelection(UIDocument uiDoc)
    {
      m_uiDoc = uiDoc;
    }

    public void addFilter(BuiltInCategory category)
    {
      m_categories.Add(category);
    }

    public Element selectElement(string prompt)
    {
      try
      {
        // Esc raises OperationCanceledException, which becomes null.
        return m_uiDoc.Document.GetElement(m_uiDoc.Selection.PickObject(ObjectType.Element, this, prompt).ElementId);
      }
      catch (Autodesk.Revit.Exceptions.OperationCanceledException)
      {
        return null;
      }
    }

    public bool AllowElement(Element element)
    {
      // Nothing can be picked until addFilter has added a category; elements without a category
      // never pass.
      return element.Category != null && m_categories.Contains((BuiltInCategory)element.Category.Id.IntegerValue);
    }

    public bool AllowReference(Reference reference, XYZ position)
    {
      return false;
    }

    public void Dispose()
    {
      m_categories.Clear();
    }
  }

  public class CElementIter
  {
    public static List<MEPCurveType> ductTypes(Document doc, bool round, bool oval)
    {
      // round wins over oval; both false means rectangular.
      ConnectorProfileType shape = round ? ConnectorProfileType.Round : (oval ? ConnectorProfileType.Oval : ConnectorProfileType.Rectangular);
      return new FilteredElementCollector(doc).OfClass(typeof(DuctType)).Cast<MEPCurveType>().Where(type => type.Shape == shape).ToList();
    }

    public static MechanicalSystemType mechanicalSystemType(Document doc, string name)
    {
      return new FilteredElementCollector(doc).OfClass(typeof(MechanicalSystemType)).Cast<MechanicalSystemType>().FirstOrDefault(type => type.Name == name);
    }

    public static MechanicalSystem mechanicalSystem(Document doc, DuctSystemType systemType, string name)
    {
      return new FilteredElementCollector(doc).OfClass(typeof(MechanicalSystem)).Cast<MechanicalSystem>()
        .FirstOrDefault(system => system.SystemType == systemType && system.Name == name);
    }
  }

  public class CInstanceCreator
  {
    public static bool rotateInstance(Document doc, Connector refconn, Connector conn2)
    {
      // conn2 is turned to face refconn, about a vertical axis where both lie level, then moved onto its origin.
      XYZ from = conn2.CoordinateSystem.BasisZ;
      XYZ to = refconn.CoordinateSystem.BasisZ.Negate();
      // The axis is perpendicular to both directions. If they are parallel it vanishes, and a
      // vertical axis is used, or BasisX when the connector points nearly straight up or down.
      // Example: both connectors facing +X give to = -X, a zero product, the Z axis and an angle
      // of π.
      XYZ axis = from.CrossProduct(to);
      if (axis.IsZeroLength())
      {
        axis = Math.Abs(from.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
      }
      Location location = conn2.Owner.Location;
      // The axis passes through conn2's origin, so the turn leaves that point fixed; the move,
      // made only if Rotate returns true, then shifts it onto refconn.
      return location.Rotate(Line.CreateUnbound(conn2.Origin, axis), from.AngleTo(to)) && location.Move(refconn.Origin - conn2.Origin);
    }
  }
}
