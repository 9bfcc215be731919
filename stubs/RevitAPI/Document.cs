// Stand-in for the Revit API (RevitAPI.dll): an in-memory document, its transactions and a collector that
// really filters its elements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        private readonly Dictionary<ElementId, Element> _elements = new Dictionary<ElementId, Element>();
        private long _nextId = 1000;

        /// <summary>Stand-in only: a new, empty project whose active view is a floor plan.</summary>
        public Document() : this("Project1", false)
        {
            using (var t = new Transaction(this, "New project"))
            {
                t.Start();
                ActiveView = new View(this, "Level 1", ViewType.FloorPlan) { GenLevel = new Level(this, "Level 1") };
                t.Commit();
            }
        }

        private Document(string title, bool isFamilyDocument)
        {
            Title = title;
            IsFamilyDocument = isFamilyDocument;
        }

        public string Title { get; }
        public bool IsFamilyDocument { get; }
        public View ActiveView { get; internal set; }
        public Settings Settings { get; } = new Settings();
        public Autodesk.Revit.Creation.Document Create => new Autodesk.Revit.Creation.Document(this);

        internal Transaction OpenTransaction { get; set; }

        public Element GetElement(ElementId id)
        {
            if (id == null) return null;
            _elements.TryGetValue(id, out var e);
            return e;
        }

        public Element GetElement(Reference reference) => GetElement(reference?.ElementId);

        public ICollection<ElementId> Delete(ElementId elementId)
        {
            var e = GetElement(elementId);
            if (e == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.");
            if (e == ActiveView)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The active view cannot be deleted.");
            Modify(() => _elements.Remove(elementId), () => _elements[elementId] = e);
            // Revit also deletes the elements that depend on the deleted one and returns all of
            // their ids. This stub removes only the given element and returns just its id.
            return new List<ElementId> { elementId };
        }

        /// <summary>Opens an editable family as a family document of its own.</summary>
        public Document EditFamily(Family loadedFamily)
        {
            if (OpenTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction is open in the document.");
            if (loadedFamily == null || !loadedFamily.IsEditable)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The family is not editable.");
            return new Document(loadedFamily.Name, true);
        }

        /// <summary>Writes the document as text: its title, then one line per element.</summary>
        public void SaveAs(string filepath)
        {
            var lines = new List<string> { (IsFamilyDocument ? "Family " : "Project ") + Title };
            lines.AddRange(_elements.Values.Select(e => e.Id + "\t" + e.GetType().Name + "\t" + e.Name));
            File.WriteAllLines(filepath, lines);
        }

        /// <summary>
        /// This stub ignores saveModified, closes nothing and always returns true. Revit really
        /// closes the document and refuses to close the active one.
        /// </summary>
        public bool Close(bool saveModified) => true;

        internal IEnumerable<Element> Elements => _elements.Values;

        internal IEnumerable<T> OfType<T>() => _elements.Values.OfType<T>();

        internal void Add(Element e)
        {
            e.Id = new ElementId(_nextId++);
            Modify(() => _elements[e.Id] = e, () => _elements.Remove(e.Id));
        }

        /// <summary>Applies a change inside the open transaction, which can undo it.</summary>
        internal void Modify(Action apply, Action undo)
        {
            if (OpenTransaction == null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Modification of the document outside of a transaction.");
            apply();
            OpenTransaction.Undo.Push(undo);
        }
    }

    public enum TransactionStatus
    {
        Uninitialized,
        Started,
        RolledBack,
        Committed
    }

    public class Transaction : IDisposable
    {
        private readonly Document _document;
        internal readonly Stack<Action> Undo = new Stack<Action>();

        /// <summary>
        /// The name is ignored here. In Revit, a transaction must have a non-empty name before it
        /// can start.
        /// </summary>
        public Transaction(Document document, string name)
        {
            _document = document;
        }

        public TransactionStatus Status { get; private set; } = TransactionStatus.Uninitialized;

        public TransactionStatus Start()
        {
            if (_document.OpenTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Another transaction is already open.");
            _document.OpenTransaction = this;
            return Status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            End();
            return Status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            End();
            while (Undo.Count > 0) Undo.Pop()();
            return Status = TransactionStatus.RolledBack;
        }

        /// <summary>A transaction still open when disposed is rolled back, as in Revit.</summary>
        public void Dispose()
        {
            if (Status == TransactionStatus.Started) RollBack();
        }

        private void End()
        {
            if (Status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            _document.OpenTransaction = null;
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _query;

        public FilteredElementCollector(Document document)
        {
            _query = document.Elements.ToList();
        }

        /// <summary>
        /// The elements seen in the view: those it owns, and in a view other than a sheet every
        /// model element too (no views or types).
        /// </summary>
        public FilteredElementCollector(Document document, ElementId viewId) : this(document)
        {
            bool sheet = document.GetElement(viewId) is ViewSheet;
            Where(e => e.OwnerViewId == viewId || (!sheet && e.OwnerViewId == ElementId.InvalidElementId && !(e is View) && !(e is ElementType)));
        }

        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);

        public FilteredElementCollector OfCategory(BuiltInCategory category) => OfCategoryId(new ElementId(category));

        public FilteredElementCollector OfCategoryId(ElementId categoryId) => Where(e => e.Category != null && e.Category.Id == categoryId);

        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);

        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));

        public IList<Element> ToElements() => _query.ToList();

        public IEnumerator<Element> GetEnumerator() => _query.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private FilteredElementCollector Where(Func<Element, bool> predicate)
        {
            _query = _query.Where(predicate).ToList();
            return this;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public class Document
    {
        private readonly Autodesk.Revit.DB.Document _document;

        internal Document(Autodesk.Revit.DB.Document document) { _document = document; }

        /// <summary>Makes a dimension element holding its line and references.</summary>
        public Dimension NewDimension(View view, Line line, ReferenceArray references)
        {
            // The view argument is never used here. Revit makes the dimension a view-specific
            // element owned by that view.
            if (references == null || references.Size < 2)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A dimension needs at least two references.");
            foreach (Reference r in references)
            {
                if (_document.GetElement(r) == null)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("A reference points at no element of the document.");
            }
            return new Dimension(_document, line, references);
        }

        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType)
        {
            Dimension dimension = NewDimension(view, line, references);
            dimension.DimensionType = dimensionType;
            return dimension;
        }

        /// <summary>An instance of the type at the point; the type must be active, as in Revit.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, Autodesk.Revit.DB.Structure.StructuralType structuralType)
        {
            if (!symbol.IsActive)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
            // The level and structuralType arguments are ignored here. Revit uses them to place
            // the instance and to set its structural kind.
            return new FamilyInstance(_document, symbol, location, 0, 0, null);
        }
    }
}
