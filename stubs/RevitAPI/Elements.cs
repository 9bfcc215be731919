// Stand-in for the Revit API (RevitAPI.dll): ids, elements, categories and parameters of the in-memory
// document.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Compares by value and prints its integer.</summary>
    public class ElementId : IEquatable<ElementId>
    {
        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }

        public static ElementId InvalidElementId { get; } = new ElementId(-1L);

        public long Value { get; }

        public bool Equals(ElementId other) => !ReferenceEquals(other, null) && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();

        public static bool operator ==(ElementId a, ElementId b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class WorksetId : IEquatable<WorksetId>
    {
        public WorksetId(int id) { IntegerValue = id; }

        public int IntegerValue { get; }

        public bool Equals(WorksetId other) => !ReferenceEquals(other, null) && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as WorksetId);
        public override int GetHashCode() => IntegerValue;

        public static bool operator ==(WorksetId a, WorksetId b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        public static bool operator !=(WorksetId a, WorksetId b) => !(a == b);
    }

    public enum BuiltInCategory
    {
        OST_Walls = -2000011,
        OST_Grids = -2000220,
        OST_Dimensions = -2000260,
        OST_Views = -2000279,
        OST_TitleBlocks = -2000280,
        OST_Furniture = -2000080
    }

    public enum BuiltInParameter
    {
        DATUM_TEXT = -1002500
    }

    public enum CategoryType
    {
        Model,
        Annotation
    }

    public class Category
    {
        private static readonly Dictionary<BuiltInCategory, string> Names = new Dictionary<BuiltInCategory, string>
        {
            { BuiltInCategory.OST_Walls, "Walls" },
            { BuiltInCategory.OST_Grids, "Grids" },
            { BuiltInCategory.OST_Dimensions, "Dimensions" },
            { BuiltInCategory.OST_Views, "Views" },
            { BuiltInCategory.OST_TitleBlocks, "Title Blocks" },
            { BuiltInCategory.OST_Furniture, "Furniture" }
        };

        private Category(BuiltInCategory bic) { BuiltInCategory = bic; }

        public BuiltInCategory BuiltInCategory { get; }
        public ElementId Id => new ElementId(BuiltInCategory);
        public string Name => Names[BuiltInCategory];
        public CategoryType CategoryType =>
            BuiltInCategory == BuiltInCategory.OST_Walls || BuiltInCategory == BuiltInCategory.OST_Furniture ? CategoryType.Model : CategoryType.Annotation;
        public bool AllowsBoundParameters => CategoryType == CategoryType.Model;

        internal static IEnumerable<Category> All => Names.Keys.Select(k => new Category(k));

        /// <summary>
        /// GetCategory returns a category only for the six built-in categories listed in Names and
        /// gives null for any other. Revit has a category for many more built-in categories.
        /// Enumerating Categories also yields just these six.
        /// </summary>
        public static Category GetCategory(Document document, BuiltInCategory categoryId) =>
            Names.ContainsKey(categoryId) ? new Category(categoryId) : null;
    }

    public class Categories : IEnumerable
    {
        public IEnumerator GetEnumerator() => Category.All.GetEnumerator();
    }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public enum StorageType
    {
        String
    }

    public class Definition
    {
        internal Definition(string name) { Name = name; }
        public string Name { get; }
    }

    /// <summary>A string parameter that reads and writes through its element.</summary>
    public class Parameter
    {
        private readonly Func<string> _get;
        private readonly Action<string> _set;

        internal Parameter(string name, Func<string> get, Action<string> set)
        {
            Definition = new Definition(name);
            _get = get;
            _set = set;
        }

        public Definition Definition { get; }
        public StorageType StorageType => StorageType.String;
        public string AsString() => _get();
        public string AsValueString() => _get();

        public bool Set(string value)
        {
            _set(value);
            return true;
        }
    }

    public class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> _items;
        internal ParameterSet(IEnumerable<Parameter> items) { _items = items.ToList(); }
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class Element
    {
        private string _name;

        internal Element(Document document, string name)
        {
            Document = document;
            _name = name ?? string.Empty;
            document.Add(this);
        }

        public Document Document { get; }
        public ElementId Id { get; internal set; }
        public WorksetId WorksetId { get; } = new WorksetId(0);
        public virtual Category Category => null;
        public virtual Location Location => null;
        public virtual ElementId OwnerViewId => ElementId.InvalidElementId;
        public virtual ElementId GetTypeId() => ElementId.InvalidElementId;

        public virtual string Name
        {
            get { return _name; }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The name cannot be empty.");
                string old = _name;
                Document.Modify(() => _name = value, () => _name = old);
            }
        }

        public ParameterSet Parameters => new ParameterSet(GetParameters().Values);

        public Parameter LookupParameter(string name)
        {
            GetParameters().TryGetValue(name, out var p);
            return p;
        }

        /// <summary>
        /// Only DATUM_TEXT asked of a Grid resolves here, to the grid's name. Any other built-in
        /// parameter gives null in this stub, while Revit returns the parameter on every element
        /// that carries it.
        /// </summary>
        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            parameterId == BuiltInParameter.DATUM_TEXT && this is Grid ? LookupParameter("Name") : null;

        public virtual BoundingBoxXYZ get_BoundingBox(View view) => null;

        /// <summary>
        /// The elements Revit deletes with this one: those owned by it as their view, and the views
        /// duplicated from it as dependents. No filter is modelled here, so it is always null.
        /// </summary>
        public IList<ElementId> GetDependentElements(ElementFilter filter) =>
            Document.Elements.Where(e => e.OwnerViewId == Id || (e as View)?.PrimaryViewId == Id).Select(e => e.Id).ToList();

        /// <summary>
        /// Each element has a single "Name" parameter here, so LookupParameter with any other name
        /// gives null and Parameters holds one entry. A Revit element also carries its built-in,
        /// shared and project parameters.
        /// </summary>
        private Dictionary<string, Parameter> GetParameters() => new Dictionary<string, Parameter>
        {
            { "Name", new Parameter("Name", () => Name, v => Name = v) }
        };

        internal static BoundingBoxXYZ BoxOf(params XYZ[] points) => new BoundingBoxXYZ
        {
            Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
            Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z))
        };
    }

    public class ElementType : Element
    {
        internal ElementType(Document document, string familyName, string name) : base(document, name)
        {
            FamilyName = familyName;
        }

        public string FamilyName { get; }
    }

    public abstract class Location
    {
    }

    public class LocationCurve : Location
    {
        internal LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; }
    }

    public class LocationPoint : Location
    {
        internal LocationPoint(XYZ point) { Point = point; }
        public XYZ Point { get; }
    }

    /// <summary>A model or detail line, arc or spline.</summary>
    public abstract class CurveElement : Element
    {
        internal CurveElement(Document document, Curve curve) : base(document, "Lines") { GeometryCurve = curve; }
        public Curve GeometryCurve { get; }
    }

    public class Grid : Element
    {
        private Grid(Document document, Curve curve, string name) : base(document, name) { Curve = curve; }

        public Curve Curve { get; }
        public override Category Category => Category.GetCategory(Document, BuiltInCategory.OST_Grids);

        public static Grid Create(Document document, Line line) =>
            new Grid(document, line, (document.OfType<Grid>().Count() + 1).ToString());

        public override BoundingBoxXYZ get_BoundingBox(View view) => BoxOf(Curve.GetEndPoint(0), Curve.GetEndPoint(1));

        /// <summary>Stand-in: a bubble is hidden in a view until it is shown there.</summary>
        private readonly HashSet<(ElementId, DatumEnds)> _bubbles = new HashSet<(ElementId, DatumEnds)>();

        public bool IsBubbleVisibleInView(DatumEnds datumEnd, View view) => _bubbles.Contains((view.Id, datumEnd));

        public void ShowBubbleInView(DatumEnds datumEnd, View view) =>
            Document.Modify(() => _bubbles.Add((view.Id, datumEnd)), () => _bubbles.Remove((view.Id, datumEnd)));

        public void HideBubbleInView(DatumEnds datumEnd, View view)
        {
            bool was = _bubbles.Contains((view.Id, datumEnd));
            Document.Modify(() => _bubbles.Remove((view.Id, datumEnd)), () => { if (was) _bubbles.Add((view.Id, datumEnd)); });
        }
    }

    public enum DatumEnds
    {
        End0,
        End1
    }

    public enum FamilyInstanceReferenceType
    {
        Left,
        Right,
        Front,
        Back
    }

    /// <summary>
    /// A placed family instance: an axis-aligned box around its point. Stand-in only: the public
    /// constructor places one with its width (X) and depth (Y).
    /// </summary>
    public class FamilyInstance : Element
    {
        private readonly double _width, _depth;

        public FamilyInstance(Document document, XYZ point, double width, double depth, Structure.StructuralType structuralType) : base(document, "Instance")
        {
            Location = new LocationPoint(point);
            _width = width;
            _depth = depth;
            StructuralType = structuralType;
        }

        internal FamilyInstance(Document document, FamilySymbol symbol, XYZ point, double width, double depth, View ownerView)
            : this(document, point, width, depth, Structure.StructuralType.NonStructural)
        {
            Symbol = symbol;
            _ownerViewId = ownerView?.Id ?? ElementId.InvalidElementId;
        }

        private readonly ElementId _ownerViewId = ElementId.InvalidElementId;

        public override Location Location { get; }
        public Structure.StructuralType StructuralType { get; }
        public FamilySymbol Symbol { get; }
        public override Category Category => Symbol?.Category;
        public override ElementId OwnerViewId => _ownerViewId;
        public override ElementId GetTypeId() => Symbol?.Id ?? ElementId.InvalidElementId;

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            XYZ p = ((LocationPoint)Location).Point, half = new XYZ(_width / 2, _depth / 2, 0);
            return BoxOf(p - half, p + half);
        }

        /// <summary>
        /// This always returns exactly one reference, named after the requested type. Revit returns
        /// the family's reference planes of that type, which may be none or several.
        /// </summary>
        public IList<Reference> GetReferences(FamilyInstanceReferenceType referenceType) =>
            new List<Reference> { new Reference(this, referenceType.ToString().ToUpperInvariant()) };
    }

    /// <summary>A family type. Stand-in only: the public constructor loads it, in the given category.</summary>
    public class FamilySymbol : ElementType
    {
        private readonly BuiltInCategory _category;

        public FamilySymbol(Document document, string familyName, string name, BuiltInCategory category) : base(document, familyName, name)
        {
            _category = category;
        }

        public override Category Category => Category.GetCategory(Document, _category);

        public bool IsActive { get; private set; }

        public void Activate() => Document.Modify(() => IsActive = true, () => IsActive = false);
    }

    public class Level : Element
    {
        internal Level(Document document, string name) : base(document, name) { }
    }

    public enum DimensionStyleType
    {
        Linear,
        Angular
    }

    public class DimensionType : ElementType
    {
        /// <summary>Stand-in only: adds a dimension type of that name and style.</summary>
        public DimensionType(Document document, string name, DimensionStyleType styleType) : base(document, styleType + " Dimension Style", name)
        {
            StyleType = styleType;
        }

        public DimensionStyleType StyleType { get; }
    }

    public class Wall : Element
    {
        private readonly LocationCurve _location;

        private Wall(Document document, Curve curve) : base(document, "Basic Wall") { _location = new LocationCurve(curve); }

        public override Location Location => _location;
        public override Category Category => Category.GetCategory(Document, BuiltInCategory.OST_Walls);

        /// <summary>The wall's thickness. Stand-in only: the setter, for setup.</summary>
        public double Width { get; set; }

        /// <summary>
        /// levelId and structural are ignored here. Revit uses them to place the wall on that level
        /// and to set its structural usage.
        /// </summary>
        public static Wall Create(Document document, Curve curve, ElementId levelId, bool structural) => new Wall(document, curve);

        /// <summary>
        /// The box spans only the two end points of the location curve, so it ignores Width and has
        /// no height. Revit's wall box takes in the wall's thickness and height.
        /// </summary>
        public override BoundingBoxXYZ get_BoundingBox(View view) =>
            BoxOf(_location.Curve.GetEndPoint(0), _location.Curve.GetEndPoint(1));
    }

    /// <summary>
    /// A loaded family. Stand-in only: the public constructor loads it into the document, editable
    /// or not (a system or in-place family is not).
    /// </summary>
    public class Family : Element
    {
        public Family(Document document, string name, bool isEditable) : base(document, name) { IsEditable = isEditable; }

        public bool IsEditable { get; }
    }

    public class Reference
    {
        private readonly string _face;

        public Reference(Element element) { ElementId = element.Id; }

        internal Reference(Element element, string face) : this(element) { _face = face; }

        public ElementId ElementId { get; }

        /// <summary>The element id, and for a face reference its name, e.g. "12:LEFT".</summary>
        public string ConvertToStableRepresentation(Document document) => ElementId + (_face == null ? "" : ":" + _face);
    }

    public class ReferenceArray : IEnumerable
    {
        private readonly List<Reference> _items = new List<Reference>();
        public int Size => _items.Count;
        public void Append(Reference reference) => _items.Add(reference);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class ElementSet
    {
    }

    public class Dimension : Element
    {
        internal Dimension(Document document, Line line, ReferenceArray references) : base(document, string.Empty)
        {
            Curve = line;
            References = references;
        }

        public Curve Curve { get; }
        public ReferenceArray References { get; }
        public DimensionType DimensionType { get; internal set; }
        public override Category Category => Category.GetCategory(Document, BuiltInCategory.OST_Dimensions);
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    /// <summary>A placed room. Stand-in only: the public constructor places it at the point with its number.</summary>
    public class Room : Element
    {
        private string _number;

        public Room(Document document, XYZ point, string number) : base(document, "Room")
        {
            Location = new LocationPoint(point);
            _number = number;
        }

        public override Location Location { get; }

        public string Number
        {
            get { return _number; }
            set
            {
                string old = _number;
                Document.Modify(() => _number = value, () => _number = old);
            }
        }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType
    {
        NonStructural,
        Column
    }
}
