// Stand-in for the Revit API (RevitAPI.dll): views, sheets and the view settings the add-in touches.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        FloorPlan,
        CeilingPlan,
        Elevation,
        ThreeD,
        Schedule,
        DrawingSheet,
        ProjectBrowser,
        Report,
        DraftingView,
        Legend,
        SystemBrowser,
        EngineeringPlan,
        AreaPlan,
        Section,
        Detail,
        Walkthrough,
        Rendering,
        Internal
    }

    public enum ViewFamily
    {
        /// <summary>
        /// Only the 3D family is defined here; Revit's ViewFamily also has plan, section, sheet and
        /// other families.
        /// </summary>
        ThreeDimensional
    }

    public enum ViewDuplicateOption
    {
        Duplicate,
        AsDependent,
        WithDetailing
    }

    public enum DisplayStyle
    {
        /// <summary>
        /// Only HLR and Shading exist here; Revit's DisplayStyle has more styles, such as Wireframe
        /// and Realistic.
        /// </summary>
        HLR,
        Shading
    }

    public class View : Element
    {
        private readonly Dictionary<ElementId, OverrideGraphicSettings> _overrides = new Dictionary<ElementId, OverrideGraphicSettings>();

        /// <summary>
        /// A plan looks down the Z axis with Y up; other views set their own directions. Stand-in
        /// only: public, so that a caller can add views of any type (a legend, say).
        /// </summary>
        public View(Document document, string name, ViewType viewType) : base(document, name)
        {
            ViewType = viewType;
        }

        public ViewType ViewType { get; }
        public Level GenLevel { get; internal set; }
        public bool IsTemplate { get; internal set; }
        public XYZ ViewDirection { get; internal set; } = XYZ.BasisZ;
        public XYZ UpDirection { get; internal set; } = XYZ.BasisY;
        public XYZ RightDirection => UpDirection.CrossProduct(ViewDirection);
        internal ElementId PrimaryViewId { get; private set; }
        public override Category Category => Category.GetCategory(Document, BuiltInCategory.OST_Views);

        public bool CanViewBeDuplicated(ViewDuplicateOption duplicateOption) =>
            !IsTemplate && ViewType != ViewType.DrawingSheet && ViewType != ViewType.Schedule
            && !(duplicateOption == ViewDuplicateOption.AsDependent && ViewType == ViewType.Legend);

        /// <summary>
        /// A copy of the same type named "&lt;name&gt; Copy 1", a dependent of this view with
        /// AsDependent; detailing is not modelled here.
        /// </summary>
        public ElementId Duplicate(ViewDuplicateOption duplicateOption)
        {
            if (!CanViewBeDuplicated(duplicateOption))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view cannot be duplicated with this option.");
            // The copy is named with Copy 1 every time here, even when that name is taken; Revit
            // counts up to a free name.
            return new View(Document, Name + " Copy 1", ViewType)
            {
                ViewDirection = ViewDirection,
                UpDirection = UpDirection,
                PrimaryViewId = duplicateOption == ViewDuplicateOption.AsDependent ? Id : null
            }.Id;
        }

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            _overrides.TryGetValue(elementId, out var old);
            Document.Modify(() => _overrides[elementId] = overrideGraphicSettings, () => _overrides[elementId] = old ?? new OverrideGraphicSettings());
        }
    }

    public class View3D : View
    {
        private DisplayStyle _displayStyle = DisplayStyle.HLR;
        private BoundingBoxXYZ _sectionBox;

        private View3D(Document document, string name) : base(document, name, ViewType.ThreeD)
        {
            ViewDirection = new XYZ(-1, 1, -1).Normalize();
            UpDirection = new XYZ(1, -1, 2).Normalize();
        }

        public DisplayStyle DisplayStyle
        {
            get { return _displayStyle; }
            set { var old = _displayStyle; Document.Modify(() => _displayStyle = value, () => _displayStyle = old); }
        }

        public bool IsSectionBoxActive { get; set; }

        public void SetSectionBox(BoundingBoxXYZ boundingBox)
        {
            var old = _sectionBox;
            Document.Modify(() => _sectionBox = boundingBox, () => _sectionBox = old);
        }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType t) || t.ViewFamily != ViewFamily.ThreeDimensional)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view family type is not a 3D view type.");
            return new View3D(document, "{3D}");
        }
    }

    public class ViewFamilyType : ElementType
    {
        internal ViewFamilyType(Document document, string name, ViewFamily viewFamily) : base(document, "View Family Type", name)
        {
            ViewFamily = viewFamily;
        }

        public ViewFamily ViewFamily { get; }

        /// <summary>
        /// The name is not checked here, unlike Revit, which throws when another type already has
        /// that name.
        /// </summary>
        public ElementType Duplicate(string name) => new ViewFamilyType(Document, name, ViewFamily);
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    /// <summary>Nothing here draws, so the settings are taken and not kept.</summary>
    public class OverrideGraphicSettings
    {
        public OverrideGraphicSettings SetProjectionLineColor(Color color) => this;
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) => this;
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId fillPatternId) => this;
    }

    public class FillPattern
    {
        internal FillPattern(bool isSolidFill) { IsSolidFill = isSolidFill; }
        public bool IsSolidFill { get; }
    }

    public class FillPatternElement : Element
    {
        private readonly FillPattern _pattern;
        internal FillPatternElement(Document document, string name, bool isSolidFill) : base(document, name) { _pattern = new FillPattern(isSolidFill); }
        public FillPattern GetFillPattern() => _pattern;
    }

    public class RevitLinkInstance : Element
    {
        internal RevitLinkInstance(Document document, string name) : base(document, name) { }
    }

    public enum WorksetKind
    {
        /// <summary>
        /// Only user worksets exist here; Revit's WorksetKind also has family, standard, view and
        /// other kinds.
        /// </summary>
        UserWorkset
    }

    public class Workset
    {
        internal Workset(WorksetId id, string name, WorksetKind kind) { Id = id; Name = name; Kind = kind; }
        public WorksetId Id { get; }
        public string Name { get; }
        public WorksetKind Kind { get; }
    }

    /// <summary>A document here is not workshared, so it holds no user worksets.</summary>
    public class FilteredWorksetCollector : IEnumerable<Workset>
    {
        private IEnumerable<Workset> _query = Enumerable.Empty<Workset>();

        public FilteredWorksetCollector(Document document) { }

        public FilteredWorksetCollector OfKind(WorksetKind worksetKind)
        {
            _query = _query.Where(w => w.Kind == worksetKind);
            return this;
        }

        public IEnumerator<Workset> GetEnumerator() => _query.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class FilterRule
    {
    }

    public abstract class ElementFilter
    {
    }
}
