// Stand-in for the Revit API (Autodesk.Revit.UI): the user interface an add-in sees (its start,
// ribbon panels and buttons, commands, external events, the active document and view, selection,
// zoom, task dialogs shown as text, posted commands) and the Idling and ViewActivated events. The runner plays the user's part.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public sealed class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public sealed class ElementSet : List<Element> { }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    /// <summary>A request to run a handler in the API context: the next Idling runs it.</summary>
    public sealed class ExternalEvent : IDisposable
    {
        private static readonly List<ExternalEvent> Raised = new List<ExternalEvent>();
        private readonly IExternalEventHandler _handler;
        private bool _disposed;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public bool IsPending { get { lock (Raised) return Raised.Contains(this); } }

        public ExternalEventRequest Raise()
        {
            if (_disposed) return ExternalEventRequest.Denied;
            lock (Raised)
            {
                if (Raised.Contains(this)) return ExternalEventRequest.Pending;
                Raised.Add(this);
            }
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() { _disposed = true; lock (Raised) Raised.Remove(this); }

        /// <summary>What Revit does with an exception out of an add-in's handler: reports it and goes on.</summary>
        internal static void Guard(string name, Action run)
        {
            try { run(); }
            catch (Exception e) { Console.WriteLine($"[Revit] {name} threw: {e.GetType().Name}: {e.Message}"); }
        }

        /// <summary>Runs every raised handler once; true when any ran.</summary>
        internal static bool RunRaised(UIApplication app)
        {
            List<ExternalEvent> due;
            lock (Raised) { due = new List<ExternalEvent>(Raised); Raised.Clear(); }
            foreach (var e in due) Guard(e._handler.GetName(), () => e._handler.Execute(app));
            return due.Count > 0;
        }
    }

    /// <summary>What an add-in sees at startup.</summary>
    public class UIControlledApplication
    {
        internal static readonly List<RibbonPanel> Panels = new List<RibbonPanel>();
        internal static EventHandler<IdlingEventArgs> IdlingHandlers;
        internal static EventHandler<ViewActivatedEventArgs> ViewActivatedHandlers;

        internal UIControlledApplication() { }

        public ControlledApplication ControlledApplication => Application.Current;
        public IntPtr MainWindowHandle => IntPtr.Zero;

        public event EventHandler<IdlingEventArgs> Idling
        {
            add => IdlingHandlers += value;
            remove => IdlingHandlers -= value;
        }

        public event EventHandler<ViewActivatedEventArgs> ViewActivated
        {
            add => ViewActivatedHandlers += value;
            remove => ViewActivatedHandlers -= value;
        }

        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing
        {
            add => TaskDialog.ShowingHandlers += value;
            remove => TaskDialog.ShowingHandlers -= value;
        }

        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            if (!Panes.TryAdd(id.Guid, (title, provider))) throw new Exceptions.InvalidOperationException("The pane is already registered.");
        }

        internal static readonly Dictionary<Guid, (string Title, IDockablePaneProvider Provider)> Panes = new Dictionary<Guid, (string, IDockablePaneProvider)>();

        public void CreateRibbonTab(string name) { }

        public RibbonPanel CreateRibbonPanel(string tab, string name)
        {
            var panel = new RibbonPanel(name);
            Panels.Add(panel);
            return panel;
        }

        public RibbonPanel CreateRibbonPanel(string name) => CreateRibbonPanel(null, name);

        public List<RibbonPanel> GetRibbonPanels() => Panels.ToList();
    }

    /// <summary>The application in the API context; the runner's one instance.</summary>
    public class UIApplication : UIControlledApplication
    {
        private Document _active;
        private readonly Dictionary<Document, View> _views = new Dictionary<Document, View>();
        private readonly Dictionary<Document, ICollection<ElementId>> _selection = new Dictionary<Document, ICollection<ElementId>>();
        private readonly Dictionary<ElementId, (XYZ, XYZ)> _zoom = new Dictionary<ElementId, (XYZ, XYZ)>();

        public static UIApplication Current { get; } = new UIApplication();

        private UIApplication() { }

        public Application Application => Application.Current;

        public UIDocument ActiveUIDocument => _active != null && _active.IsValidObject ? new UIDocument(this, _active) : null;

        public UIDocument OpenAndActivateDocument(string path)
        {
            _active = Application.OpenDocumentFile(path);
            return ActiveUIDocument;
        }

        public UIDocument OpenAndActivateDocument(ModelPath path, OpenOptions options, bool detachAndPrompt)
        {
            _active = Application.OpenDocumentFile(path, options);
            return ActiveUIDocument;
        }

        /// <summary>The commands posted, which Revit runs once the add-in's API context is over; the runner takes them.</summary>
        public Queue<RevitCommandId> Posted { get; } = new Queue<RevitCommandId>();

        public void PostCommand(RevitCommandId commandId) => Posted.Enqueue(commandId);

        /// <summary>One idle moment: raised external events run first, then the Idling handlers.
        /// True when a handler asked to be called again without delay.</summary>
        public bool Idle()
        {
            ExternalEvent.RunRaised(this);
            var args = new IdlingEventArgs();
            foreach (EventHandler<IdlingEventArgs> handler in IdlingHandlers?.GetInvocationList() ?? Array.Empty<Delegate>())
                ExternalEvent.Guard("Idling", () => handler(this, args));
            return args.RaiseWithoutDelay;
        }

        internal View ActiveView(Document doc) =>
            _views.TryGetValue(doc, out var v) && v.IsValidObject ? v : doc.Elements<ViewSheet>().FirstOrDefault() as View
                ?? doc.Elements<View>().FirstOrDefault();

        /// <summary>Makes a view active; ViewActivated is raised when that changes the active view.</summary>
        internal void Activate(Document doc, View view)
        {
            var previous = ActiveUIDocument?.ActiveView;
            _active = doc; _views[doc] = view;
            if (view != previous) ViewActivatedHandlers?.Invoke(this, new ViewActivatedEventArgs());
        }
        internal ICollection<ElementId> Selected(Document doc) => _selection.TryGetValue(doc, out var s) ? s : new List<ElementId>();
        internal void Select(Document doc, ICollection<ElementId> ids) => _selection[doc] = ids.ToList();
        internal void Zoom(ElementId view, XYZ min, XYZ max) => _zoom[view] = (min, max);
        internal (XYZ Min, XYZ Max)? Zoomed(ElementId view) => _zoom.TryGetValue(view, out var z) ? z : null;
    }

    public class UIDocument
    {
        private readonly UIApplication _app;

        internal UIDocument(UIApplication app, Document doc) { _app = app; Document = doc; }

        public Document Document { get; }

        public View ActiveView
        {
            get => _app.ActiveView(Document);
            set => _app.Activate(Document, value);
        }

        public Selection.Selection Selection => new Selection.Selection(_app, Document);

        public IList<UIView> GetOpenUIViews() => new List<UIView> { new UIView(_app, ActiveView.Id) };

        public void RefreshActiveView() => DirectContext3DHost.Draw(ActiveView);
        public void UpdateAllOpenViews() { }
        public void ShowElements(ICollection<ElementId> ids) { }
    }

    public class UIView
    {
        private readonly UIApplication _app;

        internal UIView(UIApplication app, ElementId viewId) { _app = app; ViewId = viewId; }

        public ElementId ViewId { get; }

        public void ZoomAndCenterRectangle(XYZ corner1, XYZ corner2) => _app.Zoom(ViewId, corner1, corner2);

        public IList<XYZ> GetZoomCorners() =>
            _app.Zoomed(ViewId) is { } z ? new List<XYZ> { z.Min, z.Max } : new List<XYZ> { XYZ.Zero, new XYZ(1, 1, 0) };
    }

    public enum PostableCommand { ExitRevit }

    /// <summary>A Revit command an add-in can post.</summary>
    public sealed class RevitCommandId
    {
        private RevitCommandId(PostableCommand command) { Command = command; }

        public PostableCommand Command { get; }

        public static RevitCommandId LookupPostableCommandId(PostableCommand command) => new RevitCommandId(command);
    }

    public sealed class DockablePaneId
    {
        public DockablePaneId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    /// <summary>What a pane provider hands Revit; the content is a WPF element, which the runner never asks for.</summary>
    public sealed class DockablePaneProviderData
    {
        public object FrameworkElement { get; set; }
    }

    public sealed class RibbonPanel
    {
        internal RibbonPanel(string name) { Name = name; }

        public string Name { get; }
        public List<PushButtonData> Buttons { get; } = new List<PushButtonData>();

        public RibbonItem AddItem(RibbonItemData item)
        {
            if (item is PushButtonData button) Buttons.Add(button);
            return new RibbonItem();
        }
    }

    public class RibbonItem
    {
        public string ToolTip { get; set; }
        public bool Enabled { get; set; } = true;
    }

    public class RibbonItemData
    {
        public string ToolTip { get; set; }
    }

    public sealed class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name; Text = text; AssemblyName = assemblyName; ClassName = className;
        }

        public string Name { get; }
        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    /// <summary>A task dialog, shown as text on the console. It is answered by the
    /// DialogBoxShowing handlers if one overrides it, else by the next of <see cref="Answers"/>,
    /// else by its default button.</summary>
    public class TaskDialog
    {
        /// <summary>The answers a user gives, in order; the runner fills it.</summary>
        public static Queue<TaskDialogResult> Answers { get; } = new Queue<TaskDialogResult>();

        internal static EventHandler<DialogBoxShowingEventArgs> ShowingHandlers;

        private readonly List<(TaskDialogCommandLinkId Id, string Text)> _links = new List<(TaskDialogCommandLinkId, string)>();

        public TaskDialog(string title) { Title = title; }

        public string Title { get; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Close;
        public TaskDialogResult DefaultButton { get; set; } = TaskDialogResult.None;

        public void AddCommandLink(TaskDialogCommandLinkId id, string text) => _links.Add((id, text));

        public static TaskDialogResult Show(string title, string text) =>
            new TaskDialog(title) { MainInstruction = text, CommonButtons = TaskDialogCommonButtons.Close }.Show();

        public static TaskDialogResult Show(string title, string text, TaskDialogCommonButtons buttons) =>
            new TaskDialog(title) { MainInstruction = text, CommonButtons = buttons }.Show();

        public TaskDialogResult Show()
        {
            Console.WriteLine($"[TaskDialog] {Title}: {MainInstruction}");
            if (!string.IsNullOrEmpty(MainContent)) Console.WriteLine("  " + MainContent.Replace("\n", "\n  "));
            foreach (var (id, text) in _links) Console.WriteLine($"  [{(int)id}] {text}");
            Console.WriteLine("  buttons: " + CommonButtons);
            var showing = new TaskDialogShowingEventArgs(Title, MainInstruction ?? string.Empty);
            ShowingHandlers?.Invoke(UIApplication.Current, showing);
            var answer = showing.Overridden ? (TaskDialogResult)showing.Result
                : Answers.Count > 0 ? Answers.Dequeue()
                : DefaultButton != TaskDialogResult.None ? DefaultButton
                : CommonButtons.HasFlag(TaskDialogCommonButtons.Close) ? TaskDialogResult.Close : TaskDialogResult.Cancel;
            Console.WriteLine("  answered: " + answer);
            return answer;
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    using Autodesk.Revit.DB;

    public sealed class Selection
    {
        private readonly UIApplication _app;
        private readonly Document _doc;

        internal Selection(UIApplication app, Document doc) { _app = app; _doc = doc; }

        public ICollection<ElementId> GetElementIds() => _app.Selected(_doc);
        public void SetElementIds(ICollection<ElementId> ids) => _app.Select(_doc, ids);
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs
    {
        internal bool RaiseWithoutDelay { get; private set; }
        public void SetRaiseWithoutDelay() => RaiseWithoutDelay = true;
    }

    public class ViewActivatedEventArgs : EventArgs
    {
        internal ViewActivatedEventArgs() { }
    }

    public class DialogBoxShowingEventArgs : EventArgs
    {
        internal DialogBoxShowingEventArgs(string dialogId) { DialogId = dialogId; }

        public string DialogId { get; }
        internal bool Overridden { get; private set; }
        internal int Result { get; private set; }

        public bool OverrideResult(int resultCode)
        {
            Overridden = true;
            Result = resultCode;
            return true;
        }
    }

    public class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        internal TaskDialogShowingEventArgs(string dialogId, string message) : base(dialogId) { Message = message; }
        public string Message { get; }
    }
}
