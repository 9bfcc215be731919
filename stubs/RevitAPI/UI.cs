// Stand-in for the Revit API (RevitAPIUI.dll): the application and document the user works in, the
// selection (picks are preset by the caller), task dialogs that print their text, the ribbon and
// external events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        /// <summary>Stand-in only: the application with this document open and active.</summary>
        public UIApplication(Document document)
        {
            ActiveUIDocument = new UIDocument(document);
            Current = this;
        }

        internal static UIApplication Current { get; private set; }

        public UIDocument ActiveUIDocument { get; }
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
        public Selection.Selection Selection { get; } = new Selection.Selection();

        public void RequestViewChange(View view) => Document.ActiveView = view;
    }

    [Flags]
    public enum TaskDialogCommonButtons
    {
        Ok = 1
    }

    public enum TaskDialogResult
    {
        None = 0
    }

    /// <summary>Prints its text to the console; nothing reads the answer, so it is always None.</summary>
    public class TaskDialog
    {
        public TaskDialog(string title) { Title = title; }

        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }

        public TaskDialogResult Show()
        {
            Console.WriteLine("[TaskDialog] " + Title + ": " + MainInstruction + (string.IsNullOrEmpty(MainContent) ? "" : "\n" + MainContent));
            return TaskDialogResult.None;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> _tabs = new Dictionary<string, List<RibbonPanel>>();

        public void CreateRibbonTab(string tabName)
        {
            if (_tabs.ContainsKey(tabName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A tab named " + tabName + " already exists.");
            _tabs[tabName] = new List<RibbonPanel>();
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) => _tabs[tabName].ToList();

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var panel = new RibbonPanel(panelName);
            _tabs[tabName].Add(panel);
            return panel;
        }
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string name) { Name = name; }

        public string Name { get; }

        /// <summary>Nothing here shows the ribbon, so the button is made and not kept.</summary>
        public RibbonItem AddItem(RibbonItemData itemData) => new PushButton();
    }

    public abstract class RibbonItemData
    {
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) { }
    }

    public abstract class RibbonItem
    {
        public string ToolTip { get; set; }
    }

    public class PushButton : RibbonItem
    {
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest
    {
        Accepted
    }

    /// <summary>Raise runs the handler at once on the running application, as Revit does when it next has the API context.</summary>
    public class ExternalEvent
    {
        private readonly IExternalEventHandler _handler;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            _handler.Execute(UIApplication.Current);
            return ExternalEventRequest.Accepted;
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType
    {
        Element
    }

    public enum PickBoxStyle
    {
        Directional
    }

    public class PickedBox
    {
        public XYZ Min { get; }
        public XYZ Max { get; }
    }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    /// <summary>
    /// The user's picks are preset by the caller (PresetPick), one set per pick call; a pick call with
    /// none preset throws OperationCanceledException, as pressing Esc does.
    /// </summary>
    public class Selection
    {
        private readonly Queue<IList<Element>> _presetPicks = new Queue<IList<Element>>();
        private ICollection<ElementId> _selected = new List<ElementId>();

        /// <summary>No rectangle is preset here, so the pick ends as Esc does.</summary>
        public PickedBox PickBox(PickBoxStyle style, string statusPrompt) =>
            throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");

        /// <summary>Stand-in only: the elements the user will click in the next pick.</summary>
        public void PresetPick(params Element[] elements) => _presetPicks.Enqueue(elements);

        /// <summary>Only the preset elements that the filter allows can be clicked.</summary>
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            if (_presetPicks.Count == 0)
                throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
            return _presetPicks.Dequeue()
                .Where(e => selectionFilter == null || selectionFilter.AllowElement(e))
                .Select(e => new Reference(e))
                .ToList();
        }

        /// <summary>The first preset element that the filter allows; none allowed counts as Esc.</summary>
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) =>
            PickObjects(objectType, selectionFilter, statusPrompt).FirstOrDefault()
            ?? throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");

        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) => PickObjects(objectType, null, statusPrompt);

        public ICollection<ElementId> GetElementIds() => _selected.ToList();

        public void SetElementIds(ICollection<ElementId> elementIds) => _selected = elementIds.ToList();
    }
}

namespace Autodesk.Revit.UI.Events
{
    /// <summary>Present so that the namespace exists; no event is raised by the stand-in.</summary>
    public class IdlingEventArgs : EventArgs
    {
    }
}
