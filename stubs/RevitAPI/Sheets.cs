// Stand-in for the Revit API (RevitAPI.dll): sheets with their title block, viewports, schedules
// placed on sheets, revisions, and moving elements. A title block here is an A1 sheet (841 x 594 mm)
// with its lower-left corner at the origin; a schedule placed on a sheet is 1 ft wide and 0.5 ft
// tall, hanging below and right of its origin.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ViewSheet : View
    {
        private List<ElementId> _revisionIds = new List<ElementId>();
        private string _sheetNumber;

        private ViewSheet(Document document) : base(document, "Unnamed", ViewType.DrawingSheet) { }

        public string SheetNumber
        {
            get { return _sheetNumber; }
            set
            {
                if (Document.OfType<ViewSheet>().Any(s => s != this && s.SheetNumber == value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Sheet number " + value + " is already in use.");
                string old = _sheetNumber;
                Document.Modify(() => _sheetNumber = value, () => _sheetNumber = old);
            }
        }

        public ISet<ElementId> GetAllViewports() =>
            new HashSet<ElementId>(Document.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id));

        public ISet<ElementId> GetAllPlacedViews() =>
            new HashSet<ElementId>(Document.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.ViewId));

        /// <summary>No revision clouds here, so all of a sheet's revisions are its additional ones.</summary>
        public IList<ElementId> GetAllRevisionIds() => _revisionIds.ToList();

        public IList<ElementId> GetAdditionalRevisionIds() => _revisionIds.ToList();

        public void SetAdditionalRevisionIds(ICollection<ElementId> projectRevisionIds)
        {
            if (projectRevisionIds.Any(id => !(Document.GetElement(id) is Revision)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("An id is not a revision of the project.");
            var old = _revisionIds;
            Document.Modify(() => _revisionIds = projectRevisionIds.ToList(), () => _revisionIds = old);
        }

        /// <summary>The new sheet gets the first number "A" + n, from the count of sheets up, that no other sheet has.</summary>
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            var sheet = new ViewSheet(document);
            int n = document.OfType<ViewSheet>().Count();
            while (document.OfType<ViewSheet>().Any(s => s.SheetNumber == "A" + n)) n++;
            sheet.SheetNumber = "A" + n;
            if (document.GetElement(titleBlockTypeId) is FamilySymbol titleBlock)
                new FamilyInstance(document, titleBlock, new XYZ(841 / 304.8 / 2, 594 / 304.8 / 2, 0), 841 / 304.8, 594 / 304.8, sheet);
            return sheet;
        }
    }

    public class Viewport : Element
    {
        private XYZ _center;

        private Viewport(Document document, ElementId sheetId, ElementId viewId, XYZ center) : base(document, string.Empty)
        {
            SheetId = sheetId;
            ViewId = viewId;
            _center = center;
        }

        public ElementId SheetId { get; }
        public ElementId ViewId { get; }
        public override ElementId OwnerViewId => SheetId;

        public XYZ GetBoxCenter() => _center;

        public void SetBoxCenter(XYZ newCenterPoint)
        {
            var old = _center;
            Document.Modify(() => _center = newCenterPoint, () => _center = old);
        }

        /// <summary>A legend may stand on many sheets; any other view on one sheet at most, and no sheet or schedule.</summary>
        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId)
        {
            if (!(document.GetElement(viewSheetId) is ViewSheet) || !(document.GetElement(viewId) is View view)) return false;
            if (view.IsTemplate || view is ViewSheet || view is ViewSchedule) return false;
            var viewports = document.OfType<Viewport>().Where(v => v.ViewId == viewId);
            return view.ViewType == ViewType.Legend ? viewports.All(v => v.SheetId != viewSheetId) : !viewports.Any();
        }

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(document, viewSheetId, viewId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be added to the sheet.");
            return new Viewport(document, viewSheetId, viewId, point);
        }
    }

    public class ViewSchedule : View
    {
        private ViewSchedule(Document document, string name) : base(document, name, ViewType.Schedule) { }

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId) =>
            new ViewSchedule(document, Category.GetCategory(document, (BuiltInCategory)categoryId.Value)?.Name + " Schedule");
    }

    public class ScheduleSheetInstance : Element
    {
        private readonly ElementId _sheetId = ElementId.InvalidElementId;
        private XYZ _point = XYZ.Zero;

        internal ScheduleSheetInstance(Document document, ElementId scheduleId) : base(document, string.Empty)
        {
            ScheduleId = scheduleId;
        }

        private ScheduleSheetInstance(Document document, ElementId sheetId, ElementId scheduleId, XYZ origin) : this(document, scheduleId)
        {
            _sheetId = sheetId;
            _point = origin;
        }

        public ElementId ScheduleId { get; }
        /// <summary>
        /// Always false here, even for a revision schedule. Revit returns true for the revision
        /// schedule that a title block carries.
        /// </summary>
        public bool IsTitleblockRevisionSchedule => false;
        public override ElementId OwnerViewId => _sheetId;

        public XYZ Point
        {
            get { return _point; }
            set
            {
                var old = _point;
                Document.Modify(() => _point = value, () => _point = old);
            }
        }

        public override BoundingBoxXYZ get_BoundingBox(View view) => BoxOf(_point, _point + new XYZ(1, -0.5, 0));

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        {
            if (!(document.GetElement(viewSheetId) is ViewSheet) || !(document.GetElement(scheduleId) is ViewSchedule))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A schedule can only be placed on a sheet.");
            return new ScheduleSheetInstance(document, viewSheetId, scheduleId, origin);
        }
    }

    public class Revision : Element
    {
        private string _revisionDate = string.Empty, _description = string.Empty;

        private Revision(Document document, int sequenceNumber) : base(document, "Revision " + sequenceNumber)
        {
            SequenceNumber = sequenceNumber;
        }

        public int SequenceNumber { get; }

        public string RevisionDate
        {
            get { return _revisionDate; }
            set { var old = _revisionDate; Document.Modify(() => _revisionDate = value, () => _revisionDate = old); }
        }

        public string Description
        {
            get { return _description; }
            set { var old = _description; Document.Modify(() => _description = value, () => _description = old); }
        }

        public static Revision Create(Document document) => new Revision(document, document.OfType<Revision>().Count() + 1);
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
        {
            // Any element other than a viewport or a schedule on a sheet throws here, such as a
            // wall or a family instance. Revit moves any element that can be moved.
            switch (document.GetElement(elementToMove))
            {
                case Viewport viewport:
                    viewport.SetBoxCenter(viewport.GetBoxCenter() + translation);
                    break;
                case ScheduleSheetInstance schedule:
                    schedule.Point = schedule.Point + translation;
                    break;
                default:
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The stand-in moves viewports and schedules on sheets only.");
            }
        }
    }
}
