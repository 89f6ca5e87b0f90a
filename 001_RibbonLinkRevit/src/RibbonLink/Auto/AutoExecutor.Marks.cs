using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RibbonLink.Apply;
using RibbonLink.Core.Auto;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Protocol;
using RibbonLink.Markups;
using RibbonLink.Storage;

namespace RibbonLink.Auto;

/// <summary>The steps that read the markups on the run's sheets, show one, and review it in the pane.</summary>
internal sealed partial class AutoExecutor
{
    /// <summary>The markups as the run last counted them, with their elements.</summary>
    private List<AutoRevMark> _sample = [];
    private Dictionary<string, List<long>> _sampleElements = new(StringComparer.Ordinal);

    private (List<AutoSheetRef> Sheets, List<AutoMarkRow> Marks) Read()
    {
        var doc = Doc;
        var sheets = Sheets();
        return (sheets.Select(Ref).ToList(), sheets.SelectMany(s => Marks(doc, s).Select(m => Row(doc, s, m))).ToList());
    }

    /// <summary>Reads the markups and keeps them as the run's last count.</summary>
    private (List<AutoSheetRef> Sheets, List<AutoMarkRow> Marks) Count()
    {
        var read = Read();
        _sample = read.Marks.Select(m => new AutoRevMark(m.Nm, m.Rev, m.Elements)).ToList();
        _sampleElements = Sheets().SelectMany(s => Marks(Doc, s)).GroupBy(m => m.Nm)
            .ToDictionary(g => g.Key, g => g.First().Elements, StringComparer.Ordinal);
        return read;
    }

    private StepResult Inventory()
    {
        var (sheets, marks) = Count();
        Write("inventory.json", AutoOutputs.MarksJson(sheets, marks));
        _fields = AutoResults.Marks(sheets, marks);
        return StepResult.Done;
    }

    private StepResult WaitMarks(AutoStep step)
    {
        var wanted = step.MarksWanted(_sample.Count);
        return Wait((_, timedOut) =>
        {
            var (sheets, marks) = Read();
            if (marks.Count < wanted && !timedOut) return StepResult.Pending;
            Count();
            Write("marks.json", AutoOutputs.MarksJson(sheets, marks));
            _fields = AutoResults.Marks(sheets, marks);
            _fields["wanted"] = wanted;
            return marks.Count >= wanted ? StepResult.Done
                : StepResult.Failed(marks.Count + " markups are on the run's sheets, not the " + wanted + " waited for");
        });
    }

    private StepResult WaitRev()
    {
        if (_sample.Count == 0) Count();
        var before = _sample;
        var elements = _sampleElements;
        return Wait((_, timedOut) =>
        {
            var (sheets, marks) = Read();
            var diff = AutoChecks.Revs(before, marks);
            if (!diff.Any && !timedOut) return StepResult.Pending;
            var left = diff.Gone.ToDictionary(g => g.Nm,
                g => elements.TryGetValue(g.Nm, out var ids) ? ids.Count(id => Doc.GetElement(new ElementId(id)) != null) : 0);
            _fields = AutoResults.Changed(sheets, marks, diff, left);
            Count();
            return diff.Any ? StepResult.Done : StepResult.Failed("no markup on the run's sheets changed, came or went");
        });
    }

    private StepResult ZoomOne()
    {
        var (sheet, mark) = One();
        var link = MarkStore.Record(Doc)?.Link ?? throw new InvalidOperationException("the model is not linked to Red Ribbon");
        Navigator.Show(App, new Show(link, sheet.UniqueId, mark.Nm));
        return Shown(sheet.UniqueId, mark.Nm);
    }

    /// <summary>Waits for Red Ribbon to ask for a markup to be shown, then reads what Revit shows.</summary>
    private StepResult WaitShow()
    {
        Show? asked = null;
        Action<Show> heard = show => asked = show;
        Writer.Shown += heard;
        return Wait((_, timedOut) =>
        {
            if (asked == null && !timedOut) return StepResult.Pending;
            Writer.Shown -= heard;
            return asked == null ? StepResult.Failed("Red Ribbon asked for no markup to be shown")
                : Shown(asked.Sheet, asked.Nm ?? string.Empty);
        });
    }

    /// <summary>What Revit shows after a markup was brought into view: the active view, the selection and the zoom.</summary>
    private StepResult Shown(string sheetUid, string nm)
    {
        var uidoc = App.ActiveUIDocument!;
        var doc = uidoc.Document;
        var view = uidoc.ActiveView;
        var sheet = doc.GetElement(sheetUid) as ViewSheet;
        var elements = sheet == null ? []
            : MarkupFinder.ElementsOf(doc, MarkStore.Table(doc, sheet).TryGet(nm, out var entry) ? entry : null).Select(id => id.Value).ToList();
        var selected = uidoc.Selection.GetElementIds().Select(id => id.Value).ToList();
        var selectedNms = selected.Select(id => doc.GetElement(new ElementId(id)) is { } e ? ElementTag.Read(e)?.Nm : null)
            .OfType<string>().Distinct().ToList();
        var corners = uidoc.GetOpenUIViews().FirstOrDefault(v => v.ViewId == view.Id)?.GetZoomCorners();
        Rect? zoom = corners == null ? null : new Rect(corners[0].X, corners[0].Y, corners[1].X, corners[1].Y);
        var box = sheet == null ? null : Box(doc, elements, sheet);
        var active = new AutoViewRef(view.Name, view.ViewType.ToString(), view.UniqueId);
        _fields = AutoResults.Shown(nm, sheetUid, active, selected, selectedNms, elements, zoom, box);
        return Check(AutoChecks.Shown(sheetUid, active, selected, elements, zoom, box));
    }

    /// <summary>
    /// The pane's review or reply on the first markup; over once the markup's own tag carries it, which it does
    /// when Red Ribbon sends the markup back with it.
    /// </summary>
    private StepResult Review(AutoStep step)
    {
        var (sheet, mark) = One();
        var doc = Doc;
        var status = step.Kind == AutoStepKind.Review ? step.Arg : null;
        var before = mark.Meta?.Replies.Count ?? 0;
        var text = status != null
            ? PaneActions.Review(App, sheet.UniqueId, mark.Nm, status)
            : PaneActions.Reply(App, sheet.UniqueId, mark.Nm, step.Arg!);
        var connected = Host.Client?.IsConnected == true;
        var queue = ReviewStore.Queue;
        var queued = queue.Pdfs().Where(pdf => queue.Pending(pdf).Any(r => r.Sheet == sheet.UniqueId && r.Nm == mark.Nm)).ToList();
        var failure = connected || queued.Count > 0 ? null : text;
        Write("review-queue.json", queue.ToJson() + "\n");
        return Wait((_, timedOut) =>
        {
            var meta = MarkStore.Rescan(doc, sheet).TryGet(mark.Nm, out var now) ? now.Meta : null;
            var replies = meta?.Replies.Count ?? 0;
            _fields = AutoResults.Review(mark.Nm, sheet.UniqueId, status, text, connected, queued, meta?.Status, replies,
                meta?.Replies.Count(r => !string.IsNullOrWhiteSpace(r.Text)) ?? 0, failure);
            var problem = AutoChecks.Review(status, connected, queued, failure, meta?.Status, before, replies);
            return problem == null ? StepResult.Done
                : timedOut || failure != null ? StepResult.Failed(problem) : StepResult.Pending;
        });
    }

    /// <summary>The pane's rows for each of the run's sheets, each made the active view in turn, as a user looks.</summary>
    private StepResult PaneRows()
    {
        var uidoc = App.ActiveUIDocument ?? throw new InvalidOperationException("no model is open");
        var was = uidoc.ActiveView;
        var sheets = new List<AutoResults.PaneSheet>();
        foreach (var sheet in Sheets())
        {
            uidoc.ActiveView = sheet;
            PaneHost.Refresh(App);
            var pane = PaneHost.Current;
            sheets.Add(new AutoResults.PaneSheet(sheet.SheetNumber, sheet.UniqueId, pane.Header, pane.Message, pane.Rows));
        }
        uidoc.ActiveView = was;
        PaneHost.Refresh(App);
        var shown = PaneHost.Current;
        _fields = AutoResults.Pane(sheets, shown.PullLine, shown.Unlinked, shown.Copy);
        return StepResult.Done;
    }
}
