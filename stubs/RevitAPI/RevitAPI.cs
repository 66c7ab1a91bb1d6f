// Stand-in for the Revit API (RevitAPI.dll and RevitAPIUI.dll): only the members that the add-in and RevitHost call.
// Elements live in memory, each with a transform; connectors follow their element. Nothing is rendered or read from disk.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB.Mechanical;

[assembly: InternalsVisibleTo("RevitHost")]

namespace Autodesk.Revit.DB
{
  public class XYZ
  {
    public readonly double X, Y, Z;
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
    public static readonly XYZ Zero = new XYZ(0, 0, 0), BasisX = new XYZ(1, 0, 0), BasisY = new XYZ(0, 1, 0), BasisZ = new XYZ(0, 0, 1);
    public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static XYZ operator -(XYZ a, XYZ b) => a + b * -1;
    public static XYZ operator *(XYZ a, double d) => new XYZ(a.X * d, a.Y * d, a.Z * d);
    public XYZ Add(XYZ o) => this + o;
    public XYZ Subtract(XYZ o) => this - o;
    public XYZ Multiply(double d) => this * d;
    public XYZ Negate() => this * -1;
    public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
    public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
    public double GetLength() => Math.Sqrt(DotProduct(this));
    public bool IsZeroLength() => GetLength() < 1e-9;
    public XYZ Normalize() => this * (1 / GetLength());
    public double AngleTo(XYZ o) => Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(o) / GetLength() / o.GetLength())));
    public bool IsAlmostEqualTo(XYZ o) => (this - o).IsZeroLength();
  }

  public class Transform
  {
    public XYZ Origin = XYZ.Zero, BasisX = XYZ.BasisX, BasisY = XYZ.BasisY, BasisZ = XYZ.BasisZ;
    public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
    public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
    public Transform Multiply(Transform t) => new Transform { Origin = OfPoint(t.Origin), BasisX = OfVector(t.BasisX), BasisY = OfVector(t.BasisY), BasisZ = OfVector(t.BasisZ) };
    public static Transform CreateRotationAtPoint(XYZ a, double t, XYZ p)
    {
      Func<XYZ, XYZ> r = v => v * Math.Cos(t) + a.CrossProduct(v) * Math.Sin(t) + a * (a.DotProduct(v) * (1 - Math.Cos(t)));
      return new Transform { BasisX = r(XYZ.BasisX), BasisY = r(XYZ.BasisY), BasisZ = r(XYZ.BasisZ), Origin = p - r(p) };
    }
    internal static Transform frame(XYZ o, XYZ z)
    {
      XYZ x = Math.Abs(z.Z) > 0.9 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(z).Normalize();
      return new Transform { Origin = o, BasisX = x, BasisY = z.CrossProduct(x), BasisZ = z };
    }
  }

  public enum BuiltInParameter { RBS_CURVE_DIAMETER_PARAM, RBS_CURVE_HEIGHT_PARAM, RBS_CURVE_WIDTH_PARAM, CONNECTOR_RADIUS, CONNECTOR_WIDTH, CONNECTOR_HEIGHT, RBS_DUCT_FLOW_DIRECTION_PARAM }
  public enum BuiltInCategory { OST_DuctCurves = -2008000 }
  public enum ConnectorProfileType { Round, Rectangular, Oval }
  public enum ConnectorType { End }
  public enum FlowDirectionType { Bidirectional, In, Out }
  public enum ViewType { FloorPlan, Elevation, Section }

  public class ElementId { public int IntegerValue; public ElementId(int id) { IntegerValue = id; } }
  public class Category { public ElementId Id; }
  public class Parameter { double m_value; public double AsDouble() => m_value; public void Set(double value) => m_value = value; }

  public class Element
  {
    public ElementId Id; public string Name; public Category Category; public Level Level; public Document Document;
    internal Transform m_t = new Transform();
    Dictionary<string, Parameter> m_parameters = new Dictionary<string, Parameter>();
    public Location Location => new Location { m_element = this };
    /// <summary>
    /// An unknown name creates and returns a new parameter here, so get_Parameter and
    /// LookupParameter never give null, unlike Revit, which returns null for a parameter the
    /// element lacks.
    /// </summary>
    public Parameter LookupParameter(string name) => m_parameters.TryGetValue(name, out Parameter p) ? p : m_parameters[name] = new Parameter();
    public Parameter get_Parameter(BuiltInParameter p) => LookupParameter(p.ToString());
  }

  public class Location
  {
    internal Element m_element;
    public bool Move(XYZ v) { m_element.m_t.Origin += v; return true; }
    public bool Rotate(Line axis, double angle) { m_element.m_t = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin).Multiply(m_element.m_t); return true; }
  }

  public class Level : Element { }
  public class View : Element { public ViewType ViewType; public Level GenLevel; }
  public class ElementSet : List<Element> { }
  public class MEPCurveType : Element { public ConnectorProfileType Shape; }
  public class MEPSystem : Element { }
  public class Family : Element { internal List<ConnectorElement> m_connectors; internal FamilySymbol m_symbol; public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId> { m_symbol.Id }; }
  public class FamilySymbol : Element { public Family Family; }
  public class FamilyInstance : Element { public FamilySymbol Symbol; public MEPModel MEPModel = new MEPModel(); public Transform GetTransform() => m_t; }
  public class MEPModel { public ConnectorManager ConnectorManager = new ConnectorManager(); }
  public class ConnectorManager { public ConnectorSet Connectors = new ConnectorSet(); }
  public class ConnectorSet : List<Connector> { public void Insert(Connector c) => Add(c); }

  public class Connector
  {
    internal Transform m_local; List<Connector> m_refs = new List<Connector>();
    public Element Owner; public ConnectorProfileType Shape; public double Width, Height, Radius; public ConnectorType ConnectorType;
    public DuctSystemType DuctSystemType; public FlowDirectionType Direction; public MEPSystem MEPSystem;
    public Transform CoordinateSystem => Owner.m_t.Multiply(m_local);
    public XYZ Origin => CoordinateSystem.Origin;
    public bool IsConnected => m_refs.Count > 0;
    public bool IsConnectedTo(Connector c) => m_refs.Contains(c);
    public void ConnectTo(Connector c) { m_refs.Add(c); c.m_refs.Add(this); }
  }

  public class ConnectorElement : Element
  {
    internal Transform m_frame; internal ConnectorProfileType m_shape; internal DuctSystemType m_system;
    public static ConnectorElement CreateDuctConnector(Document d, DuctSystemType s, ConnectorProfileType p, Reference face) => d.add(new ConnectorElement { m_system = s, m_shape = p, m_frame = Transform.frame(face.m_face.Origin, face.m_face.FaceNormal) });
  }

  public class Curve { }
  public class Line : Curve
  {
    public XYZ Origin, Direction;
    public static Line CreateBound(XYZ a, XYZ b) => new Line { Origin = a, Direction = (b - a).Normalize() };
    public static Line CreateUnbound(XYZ o, XYZ d) => new Line { Origin = o, Direction = d.Normalize() };
  }
  /// <summary>
  /// The plane, radius and angles are ignored and an empty arc is returned, unlike Revit, which
  /// builds the arc geometry.
  /// </summary>
  public class Arc : Curve { public static Arc Create(Plane plane, double radius, double start, double end) => new Arc(); }
  public class CurveArray : List<Curve> { public void Append(Curve c) => Add(c); }
  public class CurveArrArray : List<CurveArray> { public void Append(CurveArray a) => Add(a); }
  public class Plane
  {
    public XYZ Origin, XVec, YVec;
    public XYZ Normal => XVec.CrossProduct(YVec);
    public static Plane CreateByOriginAndBasis(XYZ o, XYZ x, XYZ y) => new Plane { Origin = o, XVec = x, YVec = y };
  }
  public class SketchPlane : Element { internal Plane m_plane; public static SketchPlane Create(Document d, Plane p) => d.add(new SketchPlane { m_plane = p }); }

  public class Options { }
  public class GeometryObject { }
  public class GeometryElement : List<GeometryObject> { }
  public class Solid : GeometryObject { public List<Face> Faces = new List<Face>(); }
  public class Face { public Reference Reference; }
  public class PlanarFace : Face { public XYZ Origin, FaceNormal; }
  public class Reference { public ElementId ElementId; internal PlanarFace m_face; }
  public class Extrusion : Element
  {
    internal Plane m_plane; internal double m_end;
    /// <summary>
    /// Only the start and end faces are returned, without side faces, unlike Revit, whose solid has
    /// every face of the extruded profile.
    /// </summary>
    public GeometryElement get_Geometry(Options o) => new GeometryElement { new Solid { Faces = { face(m_plane.Origin, m_plane.Normal * -1), face(m_plane.Origin + m_plane.Normal * m_end, m_plane.Normal) } } };
    Face face(XYZ o, XYZ n) { PlanarFace f = new PlanarFace { Origin = o, FaceNormal = n }; f.Reference = new Reference { ElementId = Id, m_face = f }; return f; }
  }

  public class Document
  {
    static int s_lastId;
    internal List<Element> m_elements = new List<Element>();
    public bool IsFamilyDocument; public string Title = "Project";
    public Creation.Document Create => new Creation.Document { m_document = this };
    public Creation.FamilyItemFactory FamilyCreate => new Creation.FamilyItemFactory { m_document = this };
    internal T add<T>(T e) where T : Element { e.Id = new ElementId(++s_lastId); e.Document = this; m_elements.Add(e); return e; }
    public Element GetElement(ElementId id) => m_elements.FirstOrDefault(e => e.Id.IntegerValue == id.IntegerValue);
    /// <summary>
    /// Does nothing, as geometry is computed when asked for, unlike Revit, which updates the
    /// model's geometry here.
    /// </summary>
    public void Regenerate() { }
    public bool Close(bool save) => true;
    public Family LoadFamily(Document target)
    {
      Family f = target.add(new Family { Name = Title, m_connectors = m_elements.OfType<ConnectorElement>().ToList() });
      f.m_symbol = target.add(new FamilySymbol { Name = Title, Family = f });
      return f;
    }
  }

  public class Transaction : IDisposable
  {
    Document m_document; int m_start;
    public Transaction(Document document, string name) { m_document = document; }
    public void Start() => m_start = m_document.m_elements.Count;
    /// <summary>
    /// Commit does nothing, and changes are never checked against an open transaction, whereas
    /// Revit throws when a document is modified outside one.
    /// </summary>
    public void Commit() { }
    /// <summary>
    /// Only elements added since Start are removed; changed values and transforms stay, unlike
    /// Revit, which undoes every change.
    /// </summary>
    public void RollBack() => m_document.m_elements.RemoveRange(m_start, m_document.m_elements.Count - m_start);
    /// <summary>
    /// An uncommitted transaction is left in place on Dispose, whereas Revit rolls it back.
    /// </summary>
    public void Dispose() { }
  }

  public class FilteredElementCollector : List<Element>
  {
    public FilteredElementCollector(Document document) : base(document.m_elements) { }
    public FilteredElementCollector OfClass(Type type) { RemoveAll(e => !type.IsInstanceOfType(e)); return this; }
  }
}

namespace Autodesk.Revit.DB.Mechanical
{
  public enum DuctSystemType { SupplyAir, ReturnAir, ExhaustAir }
  public class DuctType : MEPCurveType { }
  public class Duct : Element
  {
    public ConnectorManager ConnectorManager = new ConnectorManager(); public Level ReferenceLevel;
    internal void end(XYZ p, XYZ outward, DuctType type, Connector to)
    {
      Connector c = new Connector { Owner = this, m_local = Transform.frame(p, outward.Normalize()), Shape = type.Shape };
      ConnectorManager.Connectors.Add(c);
      if (to != null) c.ConnectTo(to);
    }
  }
  public class MechanicalSystemType : Element
  {
    internal DuctSystemType m_type;
    public static MechanicalSystemType Create(Document d, DuctSystemType t, string name) => d.add(new MechanicalSystemType { m_type = t, Name = name });
  }
  public class MechanicalSystem : MEPSystem
  {
    public DuctSystemType SystemType;
    public static MechanicalSystem Create(Document d, ElementId typeId, string name) => d.add(new MechanicalSystem { SystemType = ((MechanicalSystemType)d.GetElement(typeId)).m_type, Name = name });
    public void Add(ConnectorSet set) => set.ForEach(c => c.MEPSystem = this);
  }
}

namespace Autodesk.Revit.DB.Structure
{
  public enum StructuralType { NonStructural }
}

namespace Autodesk.Revit.Creation
{
  using Autodesk.Revit.DB;

  public class Document
  {
    internal DB.Document m_document;
    public FamilyInstance NewFamilyInstance(XYZ p, FamilySymbol s, Level level, DB.Structure.StructuralType type)
    {
      if (s == null) throw new Exceptions.ArgumentNullException();
      FamilyInstance i = m_document.add(new FamilyInstance { Name = s.Name, Symbol = s, Level = level });
      i.m_t.Origin = p;
      foreach (ConnectorElement c in s.Family.m_connectors)
      {
        i.MEPModel.ConnectorManager.Connectors.Add(new Connector { Owner = i, m_local = c.m_frame, Shape = c.m_shape, DuctSystemType = c.m_system,
          Width = c.get_Parameter(BuiltInParameter.CONNECTOR_WIDTH).AsDouble(), Height = c.get_Parameter(BuiltInParameter.CONNECTOR_HEIGHT).AsDouble(),
          Radius = c.get_Parameter(BuiltInParameter.CONNECTOR_RADIUS).AsDouble(), Direction = (FlowDirectionType)c.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_DIRECTION_PARAM).AsDouble() });
      }
      return i;
    }
    public Duct NewDuct(Connector a, Connector b, DuctType t) => duct(a.Origin, b.Origin, t, a, b);
    public Duct NewDuct(XYZ p, Connector b, DuctType t) => duct(p, b.Origin, t, null, b);
    public Duct NewDuct(XYZ p, XYZ q, DuctType t) => duct(p, q, t, null, null);
    Duct duct(XYZ p, XYZ q, DuctType t, Connector a, Connector b)
    {
      Duct d = m_document.add(new Duct { Category = new Category { Id = new ElementId((int)BuiltInCategory.OST_DuctCurves) } });
      d.end(p, p - q, t, a);
      d.end(q, q - p, t, b);
      return d;
    }
  }

  public class FamilyItemFactory
  {
    internal DB.Document m_document;
    /// <summary>
    /// The solid flag and the profile are ignored; Revit builds the extrusion from the profile
    /// curves.
    /// </summary>
    public Extrusion NewExtrusion(bool solid, CurveArrArray profile, SketchPlane plane, double end) => m_document.add(new Extrusion { m_plane = plane.m_plane, m_end = end });
  }
}

namespace Autodesk.Revit.ApplicationServices
{
  /// <summary>
  /// The template path is ignored and an empty family document is returned, unlike Revit, which
  /// opens the template and fails when it cannot be found.
  /// </summary>
  public class Application { public DB.Document NewFamilyDocument(string template) => new DB.Document { IsFamilyDocument = true, Title = "Family" }; }
}

namespace Autodesk.Revit.Attributes
{
  public enum TransactionMode { Manual }
  public class TransactionAttribute : Attribute { public TransactionAttribute(TransactionMode mode) { } }
}

namespace Autodesk.Revit.Exceptions
{
  public class ArgumentNullException : Exception { }
  public class OperationCanceledException : Exception { }
}

namespace Autodesk.Revit.UI
{
  using Autodesk.Revit.DB;

  public enum Result { Succeeded, Cancelled }
  public interface IExternalCommand { Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements); }
  public class ExternalCommandData { public UIApplication Application; }
  public class UIApplication { public UIDocument ActiveUIDocument; public ApplicationServices.Application Application; }
  public class UIDocument
  {
    public Document Document; public View ActiveView; public Selection.Selection Selection;
    public UIDocument(Document document) { Document = document; Selection = new UI.Selection.Selection { m_document = document }; }
  }
}

namespace Autodesk.Revit.UI.Selection
{
  using Autodesk.Revit.DB;

  public enum ObjectType { Element }
  public interface ISelectionFilter { bool AllowElement(Element element); bool AllowReference(Reference reference, XYZ position); }

  // A pick prints its prompt and reads a line from standard input; an empty line is ESC.
  public class Selection
  {
    internal Document m_document;
    static string[] ask(string prompt)
    {
      Console.WriteLine(prompt);
      string line = Console.ReadLine();
      if (string.IsNullOrWhiteSpace(line)) throw new Exceptions.OperationCanceledException();
      return line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
    }
    public Reference PickObject(ObjectType type, ISelectionFilter filter, string prompt)
    {
      while (true)
      {
        Element e = m_document.GetElement(new ElementId(int.Parse(ask(prompt)[0])));
        if (e != null && filter.AllowElement(e)) return new Reference { ElementId = e.Id };
      }
    }
    public XYZ PickPoint(string prompt) { double[] v = ask(prompt).Select(double.Parse).ToArray(); return new XYZ(v[0], v[1], v[2]); }
  }
}
