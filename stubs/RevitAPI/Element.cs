// A stand-in for Revit's API: Revit is the host and cannot run here.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_GenericModel,
        OST_SecurityDevices,
        OST_Walls,
        OST_Floors,
        OST_Ceilings,
        OST_Roofs,
        OST_Columns,
        OST_StructuralColumns,
        OST_Stairs,
        OST_Ramps,
        OST_Doors,
        OST_Windows,
        OST_Levels,
        OST_Views,
        OST_DetailComponents,
        OST_Lines,
        OST_RvtLinks
    }

    public class Category
    {
        internal Category(BuiltInCategory builtInCategory)
        {
            BuiltInCategory = builtInCategory;
        }

        public BuiltInCategory BuiltInCategory { get; }
    }

    public partial class Element
    {
        readonly List<Parameter> parameters = new List<Parameter>();
        readonly Dictionary<Guid, Entity> entities = new Dictionary<Guid, Entity>();
        readonly List<GeometryObject> geometry = new List<GeometryObject>();
        string name;

        /// <summary>
        /// The stand-in's plain constructor: the element joins the document with a new id.
        /// </summary>
        public Element(Document document, string name, BuiltInCategory category = BuiltInCategory.INVALID)
        {
            Document = document;
            this.name = name;
            Category = category == BuiltInCategory.INVALID ? null : new Category(category);
            document.Add(this);
        }

        public Document Document { get; }

        public ElementId Id { get; internal set; }

        public Category Category { get; }

        public virtual string Name
        {
            get => name;
            set
            {
                var old = name;
                Document.Record(this, () => name = old);
                name = value;
            }
        }

        public Location Location { get; set; }

        public bool IsValidObject => Document.GetElement(Id) == this;

        public ElementId OwnerViewId { get; protected set; } = ElementId.InvalidElementId;

        /// <summary>
        /// Only FilledRegion overrides this, so walls and family instances give InvalidElementId
        /// here, while Revit returns the id of their type.
        /// </summary>
        public virtual ElementId GetTypeId()
        {
            return ElementId.InvalidElementId;
        }

        public Parameter LookupParameter(string name)
        {
            return parameters.FirstOrDefault(p => p.Definition.Name == name);
        }

        public IList<Parameter> GetOrderedParameters()
        {
            return parameters.ToList();
        }

        /// <summary>
        /// The stand-in's way to give an element a parameter: double, int, string or ElementId.
        /// </summary>
        public Parameter AddParameter(string name, object value, bool isReadOnly = false)
        {
            var p = new Parameter(this, name, value, isReadOnly);
            parameters.Add(p);
            return p;
        }

        /// <summary>
        /// The stand-in's way to give an element geometry, in model coordinates.
        /// </summary>
        public void AddGeometry(GeometryObject geometryObject)
        {
            geometry.Add(geometryObject);
        }

        /// <summary>
        /// The options are ignored, and the geometry added through AddGeometry is returned as
        /// stored, while Revit uses them for detail level and references.
        /// </summary>
        public virtual GeometryElement get_Geometry(Options options)
        {
            return new GeometryElement(geometry);
        }

        /// <summary>
        /// The view is ignored: the box comes from the element's and its sub-components' solids, or
        /// from its location point, not from what a given view shows as in Revit.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            return GeometryKernel.BoundingBoxOf(this);
        }

        public GeometryObject GetGeometryObjectFromReference(Reference reference)
        {
            return reference?.GeometryObject;
        }

        public ICollection<ElementId> GetDependentElements(ElementFilter filter)
        {
            // Only family instances whose Host is this element count as dependents here, while
            // Revit also reports other kinds of dependent elements.
            return Document.Elements.Where(e => e.DependsOn == this && (filter == null || filter.PassesFilter(e))).Select(e => e.Id).ToList();
        }

        internal virtual Element DependsOn => null;

        public void SetEntity(Entity entity)
        {
            var guid = entity.SchemaGUID;
            entities.TryGetValue(guid, out var old);
            Document.Record(this, () =>
            {
                if (old == null) entities.Remove(guid); else entities[guid] = old;
            });
            entities[guid] = entity.Copy();
        }

        public Entity GetEntity(Schema schema)
        {
            return entities.TryGetValue(schema.GUID, out var e) ? e.Copy() : new Entity();
        }

        public bool DeleteEntity(Schema schema)
        {
            if (!entities.TryGetValue(schema.GUID, out var old))
            {
                return false;
            }
            Document.Record(this, () => entities[schema.GUID] = old);
            entities.Remove(schema.GUID);
            return true;
        }

        internal bool HasEntity(Guid guid)
        {
            return entities.ContainsKey(guid);
        }

        /// <summary>
        /// Only family instances are handled: other elements fail the cast, while Revit changes the
        /// type of any element that has one.
        /// </summary>
        public ElementId ChangeTypeId(ElementId typeId)
        {
            var symbol = (FamilySymbol)Document.GetElement(typeId);
            var instance = (FamilyInstance)this;
            var old = instance.Symbol;
            Document.Record(this, () => instance.Symbol = old);
            instance.Symbol = symbol;
            return Id;
        }
    }

    public enum StorageType
    {
        Integer,
        Double,
        String
    }

    public class Definition
    {
        internal Definition(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class Parameter
    {
        object value;

        internal Parameter(Element element, string name, object value, bool isReadOnly)
        {
            Element = element;
            Definition = new Definition(name);
            IsReadOnly = isReadOnly;
            this.value = value;
            // There is no ElementId storage type here, so an ElementId value is typed String and
            // AsString gives null for it, unlike Revit's StorageType.ElementId.
            StorageType = value is double ? StorageType.Double : value is int ? StorageType.Integer
                : StorageType.String;
        }

        public Element Element { get; }

        public Definition Definition { get; }

        public StorageType StorageType { get; }

        public bool IsReadOnly { get; }

        public double AsDouble()
        {
            return value is double d ? d : 0;
        }

        public int AsInteger()
        {
            return value is int i ? i : 0;
        }

        public string AsString()
        {
            return value as string;
        }

        public string AsValueString()
        {
            // The value is formatted with the invariant culture, so 2.5 gives "2.5", without the
            // units and display settings Revit applies.
            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public bool Set(double d)
        {
            return SetValue(StorageType.Double, d);
        }

        public bool Set(int i)
        {
            return SetValue(StorageType.Integer, i);
        }

        public bool Set(string s)
        {
            return SetValue(StorageType.String, s);
        }

        bool SetValue(StorageType type, object newValue)
        {
            Element.Document.CheckModifiable();
            if (IsReadOnly)
            {
                throw new InvalidOperationException("The parameter is read-only.");
            }
            if (type != StorageType)
            {
                return false;
            }
            var old = value;
            Element.Document.Record(Element, () => value = old);
            value = newValue;
            return true;
        }
    }

    public abstract class Location
    {
    }

    public class LocationPoint : Location
    {
        public LocationPoint(XYZ point, double rotation = 0)
        {
            Point = point;
            Rotation = rotation;
        }

        public XYZ Point { get; }

        public double Rotation { get; }
    }

    public class LocationCurve : Location
    {
        public LocationCurve(Curve curve)
        {
            Curve = curve;
        }

        public Curve Curve { get; }
    }

    public class Level : Element
    {
        public Level(Document document, string name, double elevation) : base(document, name, BuiltInCategory.OST_Levels)
        {
            ProjectElevation = elevation;
        }

        public double ProjectElevation { get; }
    }

    public class ElementType : Element
    {
        public ElementType(Document document, string name, BuiltInCategory category = BuiltInCategory.INVALID) : base(document, name, category)
        {
        }

        public virtual ElementType Duplicate(string name)
        {
            Document.CheckModifiable();
            // Only the name is set, and no parameters, entities or Kind are copied, unlike Revit,
            // which copies the source type's properties.
            return (ElementType)Activator.CreateInstance(GetType(), Document, name);
        }
    }

    public class Family : Element
    {
        internal readonly List<ElementId> symbolIds = new List<ElementId>();

        public Family(Document document, string name, BuiltInCategory category) : base(document, name)
        {
            FamilyCategory = new Category(category);
        }

        internal Category FamilyCategory { get; }

        public ISet<ElementId> GetFamilySymbolIds()
        {
            return new HashSet<ElementId>(symbolIds.Where(id => Document.GetElement(id) != null));
        }
    }

    public class FamilySymbol : ElementType
    {
        public FamilySymbol(Family family, string name) : base(family.Document, name, family.FamilyCategory.BuiltInCategory)
        {
            Family = family;
            family.symbolIds.Add(Id);
        }

        public Family Family { get; }
    }

    public class FamilyInstance : Element
    {
        readonly List<ElementId> subComponentIds = new List<ElementId>();

        /// <summary>
        /// The stand-in's plain constructor. A nested instance names its super component.
        /// </summary>
        public FamilyInstance(FamilySymbol symbol, XYZ point, double rotation = 0, FamilyInstance superComponent = null)
            : base(symbol.Document, null, symbol.Family.FamilyCategory.BuiltInCategory)
        {
            Symbol = symbol;
            Location = new LocationPoint(point, rotation);
            superComponent?.subComponentIds.Add(Id);
        }

        public FamilySymbol Symbol { get; internal set; }

        public override string Name
        {
            get => Symbol.Name;
        }

        public Element Host { get; set; }

        public Reference HostFace { get; set; }

        public XYZ FacingOrientation
        {
            get
            {
                var r = (Location as LocationPoint).Rotation;
                // Only the rotation counts: 0 gives (0, 1, 0) and π/2 gives (-1, 0, 0), and
                // flipped or mirrored instances, which Revit reflects in this vector, are not
                // modeled.
                return new XYZ(-Math.Sin(r), Math.Cos(r), 0);
            }
        }

        public ICollection<ElementId> GetSubComponentIds()
        {
            return subComponentIds.ToList();
        }

        internal override Element DependsOn => Host;
    }

    public class HostObject : Element
    {
        public HostObject(Document document, string name, BuiltInCategory category) : base(document, name, category)
        {
        }
    }

    public enum WallKind
    {
        Basic,
        Curtain
    }

    public class WallType : ElementType
    {
        public WallType(Document document, string name) : base(document, name)
        {
        }

        public WallKind Kind { get; set; } = WallKind.Basic;
    }

    public class Wall : HostObject
    {
        public Wall(WallType wallType, Curve curve) : base(wallType.Document, wallType.Name, BuiltInCategory.OST_Walls)
        {
            WallType = wallType;
            Location = new LocationCurve(curve);
        }

        public WallType WallType { get; }
    }

    public class Floor : HostObject
    {
        public Floor(Document document, string name) : base(document, name, BuiltInCategory.OST_Floors)
        {
        }
    }

    public class Color
    {
        /// <summary>
        /// The channels are discarded and Color exposes no Red, Green or Blue, unlike Revit's
        /// Color, which keeps and returns them.
        /// </summary>
        public Color(byte red, byte green, byte blue)
        {
        }
    }

    public class FillPattern
    {
        internal FillPattern(bool isSolidFill)
        {
            IsSolidFill = isSolidFill;
        }

        public bool IsSolidFill { get; }
    }

    public class FillPatternElement : Element
    {
        readonly FillPattern pattern;

        public FillPatternElement(Document document, string name, bool isSolidFill) : base(document, name)
        {
            pattern = new FillPattern(isSolidFill);
        }

        public FillPattern GetFillPattern()
        {
            return pattern;
        }
    }

    public class FilledRegionType : ElementType
    {
        ElementId foregroundPatternId = ElementId.InvalidElementId;
        Color foregroundPatternColor = new Color(0, 0, 0);

        public FilledRegionType(Document document, string name) : base(document, name)
        {
        }

        public ElementId ForegroundPatternId
        {
            get => foregroundPatternId;
            set
            {
                var old = foregroundPatternId;
                Document.Record(this, () => foregroundPatternId = old);
                foregroundPatternId = value;
            }
        }

        public Color ForegroundPatternColor
        {
            get => foregroundPatternColor;
            set
            {
                var old = foregroundPatternColor;
                Document.Record(this, () => foregroundPatternColor = old);
                foregroundPatternColor = value;
            }
        }
    }

    public class FilledRegion : Element
    {
        readonly ElementId typeId;
        readonly IList<CurveLoop> boundaries;

        FilledRegion(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries) : base(document, null, BuiltInCategory.OST_DetailComponents)
        {
            this.typeId = typeId;
            OwnerViewId = viewId;
            this.boundaries = boundaries;
        }

        public override string Name => Document.GetElement(typeId).Name;

        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            document.CheckModifiable();
            if (!(document.GetElement(typeId) is FilledRegionType) || !(document.GetElement(viewId) is View))
            {
                throw new ArgumentException("The filled region type or the view is not valid.");
            }
            if (boundaries == null || !boundaries.Any() || boundaries.Any(l => l.IsOpen()))
            {
                throw new ArgumentException("The boundaries must be closed curve loops.");
            }
            return new FilledRegion(document, typeId, viewId, boundaries.ToList());
        }

        public override ElementId GetTypeId()
        {
            return typeId;
        }

        public IList<CurveLoop> GetBoundaries()
        {
            return boundaries.ToList();
        }
    }

    public class Dimension : Element
    {
        internal Dimension(Document document) : base(document, null)
        {
        }
    }

    public class SketchPlane : Element
    {
        SketchPlane(Document document) : base(document, null)
        {
        }

        public static SketchPlane Create(Document document, Plane plane)
        {
            document.CheckModifiable();
            // The plane is ignored, unlike Revit, where the sketch plane keeps it for GetPlane.
            return new SketchPlane(document);
        }
    }

    public class ModelCurve : Element
    {
        internal ModelCurve(Document document, Curve curve) : base(document, null, BuiltInCategory.OST_Lines)
        {
            Location = new LocationCurve(curve);
        }
    }

    public class ModelLine : ModelCurve
    {
        internal ModelLine(Document document, Curve curve) : base(document, curve)
        {
        }
    }

    public class RevitLinkInstance : Element
    {
        public RevitLinkInstance(Document document, string name, Document linkDocument, Transform transform) : base(document, name, BuiltInCategory.OST_RvtLinks)
        {
            LinkDocument = linkDocument;
            TotalTransform = transform;
        }

        Document LinkDocument { get; }

        Transform TotalTransform { get; }

        public Document GetLinkDocument()
        {
            return LinkDocument;
        }

        public Transform GetTotalTransform()
        {
            return TotalTransform;
        }
    }

    public interface IFamilyLoadOptions
    {
        bool OnFamilyFound(bool familyInUse, out bool overwriteParameterValues);
    }

    public enum FamilySource
    {
        Family
    }
}
