using System.Collections.Concurrent;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RibbonLink.Apply;
using RibbonLink.Core.Identity;
using RibbonLink.Core.Localization;
using RibbonLink.Core.Pane;
using RibbonLink.Identity;

namespace RibbonLink.Markups
{
    /// <summary>
    /// The Red Ribbon Markups pane: what it shows for the active sheet, worked out again whenever
    /// markups change, and the dockable pane Revit shows it in.
    /// </summary>
    internal static class PaneHost
    {
        public static readonly DockablePaneId PaneId = new DockablePaneId(new Guid("6B0E4A62-4F0C-4C3E-9B53-7C1C0E8D2A11"));

        private static string _pull = string.Empty;
        private static IReadOnlyList<string> _toLink = new string[0];
        private static Action<PaneSnapshot> _show;
        private static Action<string> _said;
        private static ExternalEvent _act;
        private static readonly ConcurrentQueue<Func<UIApplication, string>> Acts = new ConcurrentQueue<Func<UIApplication, string>>();

        /// <summary>What the pane shows now.</summary>
        public static PaneSnapshot Current { get; private set; } =
            new PaneSnapshot(string.Empty, string.Empty, new PaneRow[0], string.Empty, new string[0]);

        public static void Register(UIControlledApplication ui)
        {
            _act = ExternalEvent.Create(new Actor());
            ui.RegisterDockablePane(PaneId, L.T("Red Ribbon Markups"), new Provider());
        }

        /// <summary>A row action of the view (<see cref="PaneActions"/>), run where Revit allows it; what it says goes back to the view.</summary>
        public static void Act(Func<UIApplication, string> action)
        {
            Acts.Enqueue(action);
            _act?.Raise();
        }

        /// <summary>The last pull's summary, and the PDFs it found that are not linked yet.</summary>
        public static void SetPull(string text, IReadOnlyList<string> toLink)
        {
            _pull = text ?? string.Empty;
            _toLink = toLink ?? new string[0];
        }

        public static void Refresh(UIApplication app)
        {
            try
            {
                Current = Snapshot(app.ActiveUIDocument);
                _show?.Invoke(Current);
            }
            catch (Exception e)
            {
                Log.Write("markups pane not refreshed: " + e.Message);
            }
        }

        private static PaneSnapshot Snapshot(UIDocument uidoc)
        {
            var doc = uidoc?.Document;
            if (doc == null || !ModelReader.IsProject(doc))
                return new PaneSnapshot(string.Empty, L.T("Open a project first."), new PaneRow[0], _pull, _toLink);
            var info = ModelReader.Read(doc);
            var copy = info.Copy ? CopySetting.Of(info.Home, UserSettings.Current.CopyAnswer(info.Home)) : null;
            if (!(uidoc.ActiveView is ViewSheet sheet))
                return new PaneSnapshot(doc.Title, L.T("Open a sheet to see its markups."), new PaneRow[0], _pull, _toLink, copy);
            var rows = PaneRows.Build(MarkStore.Table(doc, sheet).Marks.Values, Host.Status, ReviewStore.Queue);
            var message = MarkStore.Record(doc) == null
                ? L.T("This model is not linked to Red Ribbon yet. Publish Sheets or Link PDF creates the link.")
                : rows.Count == 0 ? L.T("No markups on this sheet.") : string.Empty;
            return new PaneSnapshot(sheet.SheetNumber + " - " + sheet.Name, message, rows, _pull, _toLink, copy);
        }

        /// <summary>Revit asks for the pane's content the first time it is shown.</summary>
        private sealed class Provider : IDockablePaneProvider
        {
            public void SetupDockablePane(DockablePaneProviderData data)
            {
                var view = new PaneView();
                _show = view.Show;
                _said = view.Say;
                view.Show(Current);
                data.FrameworkElement = view;
            }
        }

        /// <summary>Runs the view's row actions in the Revit API context.</summary>
        private sealed class Actor : IExternalEventHandler
        {
            public string GetName() => "Ribbon markups pane";

            public void Execute(UIApplication app)
            {
                while (Acts.TryDequeue(out var action))
                {
                    var said = action(app);
                    _said?.Invoke(said);
                }
            }
        }
    }
}
