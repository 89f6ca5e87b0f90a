using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using RibbonLink.Apply;
using RibbonLink.Core.Auto;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Measuring;
using RibbonLink.Core.Publishing;
using RibbonLink.Core.Pulling;
using RibbonLink.Core.Storage;
using RibbonLink.Core.Views;
using RibbonLink.Identity;
using RibbonLink.Linking;
using RibbonLink.Measuring;
using RibbonLink.Publishing;
using RibbonLink.Pulling;
using RibbonLink.Views;

namespace RibbonLink.Auto;

/// <summary>
/// Carries out a script's steps in Revit through the add-in's own entries, as the ribbon's commands and the pane
/// reach them, and a user's own edits through the Revit API. A step that goes on is polled through the check it
/// left in <see cref="_poll"/>. What each step found goes to results.jsonl, every pull the session makes to
/// pulls.jsonl, and what a step writes for others to read to its own file in the run's folder.
/// </summary>
internal sealed partial class AutoExecutor : IAutoExecutor
{
    public const string StepsLog = "steps.log";
    public const string DialogsLog = "dialogs.log";
    public const string Results = "results.jsonl";
    public const string Pulls = "pulls.jsonl";

    private readonly string _out;
    private readonly List<PullOutcome> _pulls = [];
    private JObject _fields = new();
    private Func<long, bool, StepResult>? _poll;
    private int _n;

    /// <summary>The sheets the run works on: those it published or linked last; every sheet before that.</summary>
    private List<string> _sheets = [];

    public AutoExecutor(string folder)
    {
        _out = folder;
        PullService.Finished += OnPulled;
    }

    /// <summary>The application the steps act in, as the last Idling handed it.</summary>
    public UIApplication App { get; set; } = null!;

    private Document Doc => App.ActiveUIDocument?.Document ?? throw new InvalidOperationException("no model is open");

    public void Stop() => PullService.Finished -= OnPulled;

    public StepResult Start(AutoStep step)
    {
        _poll = null;
        return step.Kind switch
        {
            AutoStepKind.Publish => Publish(step),
            AutoStepKind.LinkPdf => LinkPdf(AutoPlaces.Resolve(_out, step.Arg!), step.Flag),
            AutoStepKind.Pull => Pull(step.Arg == null ? null : AutoPlaces.Resolve(_out, step.Arg)),
            AutoStepKind.ReviewFolder => ReviewFolder(AutoPlaces.Resolve(_out, step.Arg!)),
            AutoStepKind.Measure => Measure(step),
            AutoStepKind.Views => Views(step.Mode),
            AutoStepKind.Hide or AutoStepKind.Unhide => Hide(step.Kind == AutoStepKind.Hide),
            AutoStepKind.Remove => Remove(),
            AutoStepKind.Copies => Copies(),
            AutoStepKind.View3D => View3D(),
            AutoStepKind.Inventory => Inventory(),
            AutoStepKind.WaitMarks => WaitMarks(step),
            AutoStepKind.WaitRev => WaitRev(),
            AutoStepKind.ZoomOne => ZoomOne(),
            AutoStepKind.WaitShow => WaitShow(),
            AutoStepKind.Review or AutoStepKind.Reply => Review(step),
            AutoStepKind.PaneRows => PaneRows(),
            AutoStepKind.SendDrawn => SendDrawn(step.Flag),
            AutoStepKind.CloudStyle => CloudStyle(step.Flag),
            AutoStepKind.DrawCloud or AutoStepKind.DrawText => Draw(step.Kind == AutoStepKind.DrawCloud),
            AutoStepKind.MoveOne => MoveOne(step.Feet),
            AutoStepKind.DeleteOne => DeleteOne(),
            AutoStepKind.Undo => Undo(),
            AutoStepKind.EditView => EditView(),
            AutoStepKind.Save => Save(),
            AutoStepKind.Sync => Sync(),
            AutoStepKind.Worksharing => Worksharing(),
            AutoStepKind.CloudModel => CloudModel(step.Arg!.Split('|')),
            AutoStepKind.Disconnect or AutoStepKind.Reconnect => Connect(step.Kind == AutoStepKind.Reconnect),
            AutoStepKind.NoPublish => NoPublish(step.Seconds),
            AutoStepKind.WaitPublish => WaitPublish(step.Count),
            AutoStepKind.WaitFile => WaitFile(step.Arg!),
            AutoStepKind.Signal => Signal(step.Arg!),
            AutoStepKind.Done => Signal("done.txt"),
            AutoStepKind.Exit => Exit(),
            AutoStepKind.PortraitSheet => PortraitSheet(),
            AutoStepKind.MakeLocal => MakeLocal(),
            AutoStepKind.MakeCentral => MakeCentral(),
            AutoStepKind.ExportImages => ExportImages(),
            _ => Unavailable("the add-in has no action for " + AutoResults.KindName(step.Kind)),
        };
    }

    public StepResult Poll(AutoStep step, long elapsedMs, bool timedOut) =>
        _poll?.Invoke(elapsedMs, timedOut) ?? StepResult.Done;

    /// <summary>The step's line in results.jsonl; its fields go with it, so a step the sequence runs alone (wait) has none.</summary>
    public void Logged(AutoStep step, StepResult result)
    {
        Append(Results, AutoResults.Line(DateTimeOffset.Now, ++_n, step, result, _fields));
        _fields = new JObject();
    }

    /// <summary>Adds a line to one of the run's files.</summary>
    public void Append(string file, string line) =>
        File.AppendAllText(Path.Combine(_out, file), line + "\n", new UTF8Encoding(false));

    private void Write(string file, string text) =>
        File.WriteAllText(Path.Combine(_out, file), text, new UTF8Encoding(false));

    /// <summary>A step that goes on: <paramref name="poll"/> says, idle by idle, whether it is over.</summary>
    private StepResult Wait(Func<long, bool, StepResult> poll)
    {
        _poll = poll;
        return StepResult.Pending;
    }

    private static StepResult Check(string? problem) => problem == null ? StepResult.Done : StepResult.Failed(problem);

    private static StepResult Unavailable(string why) => StepResult.Failed("not carried out: " + why);

    private static JToken Json(object value) =>
        JToken.FromObject(value, JsonSerializer.Create(new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() }));

    private static AutoSheetRef Ref(ViewSheet sheet) => new(sheet.SheetNumber, sheet.UniqueId);

    // ---- the sheets and their markups ---------------------------------------------------------------

    private static List<ViewSheet> AllSheets(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Where(s => !s.IsPlaceholder)
            .OrderBy(s => s.SheetNumber, SheetOrder.Instance).ToList();

    private List<ViewSheet> Sheets() =>
        AllSheets(Doc).Where(s => _sheets.Count == 0 || _sheets.Contains(s.UniqueId)).ToList();

    /// <summary>A sheet's markups as they are on it now, in the pane's order.</summary>
    private static List<MarkEntry> Marks(Document doc, ViewSheet sheet) =>
        MarkStore.Rescan(doc, sheet).Marks.Values.OrderBy(m => m.Elements.Count == 0 ? long.MaxValue : m.Head)
            .ThenBy(m => m.Nm, StringComparer.Ordinal).ToList();

    /// <summary>The markup a one-markup step works on: the first on the run's sheets.</summary>
    private (ViewSheet Sheet, MarkEntry Mark) One() =>
        Sheets().SelectMany(s => Marks(Doc, s).Select(m => (s, m))).FirstOrDefault() is ({ } sheet, { } mark)
            ? (sheet, mark) : throw new InvalidOperationException("there is no Red Ribbon markup on the run's sheets");

    private static AutoMarkRow Row(Document doc, ViewSheet sheet, MarkEntry m) =>
        new(m.Nm, sheet.SheetNumber, sheet.UniqueId, m.Elements.Count,
            m.Elements.Select(id => doc.GetElement(new ElementId(id))?.GetType().Name).OfType<string>().Distinct().ToList(),
            m.Rev, m.Meta?.Kind ?? string.Empty, m.Edited, Box(doc, m.Elements, sheet));

    private static Rect? Box(Document doc, IEnumerable<long> ids, View view)
    {
        var boxes = ids.Select(id => doc.GetElement(new ElementId(id))?.get_BoundingBox(view)).OfType<BoundingBoxXYZ>().ToList();
        return boxes.Count == 0 ? null
            : new Rect(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y));
    }

    // ---- publish, link, pull, measure ---------------------------------------------------------------

    private List<ViewSheet>? Pick(AutoStep step, List<ViewSheet> all, out List<string> leftOut, out string problem)
    {
        leftOut = [];
        problem = string.Empty;
        if (step.Sheets == null) return all;
        var picked = AutoSheetPick.Pick(step.Sheets, all, s => s.SheetNumber, out var missing, out leftOut);
        if (missing.Count == 0) return picked;
        problem = "no sheet " + string.Join(", ", missing) + " in " + Doc.Title;
        return null;
    }

    private StepResult Publish(AutoStep step)
    {
        var doc = Doc;
        var all = AllSheets(doc);
        var sheets = Pick(step, step.Sheets == null ? all.Take(step.Count).ToList() : all, out var leftOut, out var problem);
        if (sheets == null || sheets.Count == 0) return StepResult.Failed(sheets == null ? problem : "there is no sheet to publish");
        var result = Publisher.Run(doc, sheets, _out, string.Empty);
        var sent = Host.Send(result.Message);
        Host.RefreshModels(App.Application);
        _sheets = sheets.Select(s => s.UniqueId).ToList();
        var refs = sheets.Select(Ref).ToList();
        Write("publish.json", AutoOutputs.PublishJson(result.Pdf, refs, sent ? "sent" : "not connected"));
        _fields = AutoResults.Published(result.Pdf, refs, leftOut);
        return StepResult.Done;
    }

    private StepResult LinkPdf(string pdf, bool byNumber)
    {
        var outcome = LinkPdfFlow.Run(App, pdf, table =>
        {
            if (byNumber) table.MatchAllByNumber();
            return true;
        });
        var pages = outcome.Table == null ? [] : AutoResults.LinkPages(outcome.Table);
        _fields = AutoResults.Link(pdf, byNumber, pages, outcome.Linked, outcome.Recorded, outcome.Text);
        if (outcome.Linked == 0) return StepResult.Failed(outcome.Text.Length > 0 ? outcome.Text : "no page of " + pdf + " matched a sheet");
        _sheets = pages.Where(p => p.Selected).Select(p => p.SheetUid!).Distinct().ToList();
        return outcome.Recorded ? StepResult.Done : StepResult.Failed(outcome.Text);
    }

    private void OnPulled(PullOutcome outcome)
    {
        lock (_pulls) _pulls.Add(outcome);
        Append(Pulls, AutoResults.PullLine(DateTimeOffset.Now, Row(outcome), AutoResults.ModelName(outcome.ModelKey)));
    }

    private static AutoPullRow Row(PullOutcome outcome)
    {
        var reading = outcome.Reading;
        var report = reading?.Report ?? new PullReport();
        return new AutoPullRow(outcome.Reason.ToString(), reading != null && reading.RibbonProblem == null, outcome.Text,
            reading?.Reads.Select(r => new AutoSourceRow(r.Source.Pdf, r.Source.Markups, r.Ok, r.Problem)).ToList() ?? [],
            report.Written, report.Removed, report.Unchanged, report.KeptNewer, report.ReviewsWritten, report.ReviewsWaiting,
            report.PagesPlaced, report.Problems.ToList(), report.PdfsToLink);
    }

    /// <summary>Asks for a pull of the active model, as the command does, and waits for how it came out.</summary>
    private StepResult Pulled(PullReason reason, Func<AutoPullRow, StepResult> done)
    {
        var key = MarkStore.KeyOf(Doc);
        int seen;
        lock (_pulls) seen = _pulls.Count;
        PullService.Request(key, reason);
        return Wait((_, _) =>
        {
            PullOutcome? outcome;
            lock (_pulls) outcome = _pulls.Skip(seen).FirstOrDefault(o => o.ModelKey == key && o.Reason == reason);
            return outcome == null ? StepResult.Pending : done(Row(outcome));
        });
    }

    private StepResult Pull(string? wanted) => Pulled(PullReason.Manual, row =>
    {
        _fields = AutoResults.Pull(wanted, row);
        return Check(AutoChecks.Pull(row, wanted));
    });

    private StepResult ReviewFolder(string folder)
    {
        var home = ModelReader.Read(Doc).Home;
        var settings = UserSettings.Current;
        var exists = Directory.Exists(folder);
        if (exists && settings.AddFolder(home, folder)) UserSettings.Save();
        var pdfs = exists ? Directory.GetFiles(folder, "*.pdf").ToList() : [];
        StepResult Done(AutoPullRow? row)
        {
            _fields = AutoResults.ReviewFolder(folder, exists, pdfs, settings.FoldersOf(home), settings.RemoveDeletedInPdf, row);
            return Check(AutoChecks.ReviewFolder(folder, exists, pdfs, settings.FoldersOf(home), row));
        }
        return exists ? Pulled(PullReason.Sources, Done) : Done(null);
    }

    private StepResult Measure(AutoStep step)
    {
        var doc = Doc;
        var sheets = Pick(step, AllSheets(doc), out var leftOut, out var problem);
        if (sheets == null) return StepResult.Failed(problem);
        var now = DateTimeOffset.Now;
        var folder = MeasureFiles.Folder(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), now);
        var runs = MeasureRun.Prepare(doc, sheets);
        var notes = new List<string>();
        var batch = MeasureRun.Execute(doc, runs, folder, notes);
        var app = App.Application;
        var options = SheetExporter.Options(string.Empty);
        var report = new MeasureReport(MeasureReport.Version, MeasureReport.RevitVersion(app.VersionNumber, app.SubVersionNumber),
            doc.Title, MeasureReport.Stamp(now),
            new MeasureExport(options.PaperFormat.ToString(), options.ZoomPercentage, options.PaperPlacement.ToString()),
            runs.Select(r => r.ToReport()).ToList(), batch, null, notes);
        var active = App.ActiveUIDocument!.ActiveView;
        MeasureFinish.Begin(App, report, folder, active is ViewSheet, active.ViewType.ToString());
        _fields = AutoResults.Measured(folder, sheets.Select(s => s.SheetNumber).ToList(), leftOut);
        return Wait((_, _) =>
        {
            if (MeasureFinish.Pending) return StepResult.Pending;
            var summary = Path.Combine(folder, MeasureFiles.SummaryName);
            if (!File.Exists(summary)) return StepResult.Failed("Measure Link wrote no " + MeasureFiles.SummaryName + " in " + folder);
            File.Copy(summary, Path.Combine(_out, "measure.txt"), true);
            return StepResult.Done;
        });
    }

    // ---- views, copies, the overlay, hiding and removing ----------------------------------------------

    private StepResult Views(ViewCopyMode mode)
    {
        var doc = Doc;
        var outcome = ViewsSetting.Choose(doc, ModelReader.Read(doc), mode, true);
        _fields = new JObject { ["views"] = ViewModes.Name(mode), ["text"] = outcome.Text, ["written"] = outcome.Written };
        return outcome.Written ? StepResult.Done : StepResult.Failed(outcome.Text);
    }

    private StepResult Copies()
    {
        var doc = Doc;
        var sheets = Sheets().ToDictionary(s => s.UniqueId);
        var rows = new List<AutoCopyRow>();
        foreach (var group in MarkStore.Copies(doc).Groups().Where(g => sheets.ContainsKey(g.Sheet)))
            foreach (var inView in group.Refs.GroupBy(r => r.View))
                if (doc.GetElement(inView.Key) is View view)
                    rows.Add(new AutoCopyRow(group.Nm, view.Name, view.UniqueId, view.ViewType.ToString(),
                        sheets[group.Sheet].SheetNumber, group.Sheet, inView.Count(),
                        inView.Select(r => doc.GetElement(new ElementId(r.Id))?.GetType().Name).OfType<string>().Distinct().ToList()));
        _fields = new JObject { ["count"] = rows.Count, ["copies"] = Json(rows) };
        Write("copies.json", _fields.ToString(Formatting.Indented) + "\n");
        return StepResult.Done;
    }

    private StepResult View3D()
    {
        var uidoc = App.ActiveUIDocument ?? throw new InvalidOperationException("no model is open");
        if (new FilteredElementCollector(uidoc.Document).OfClass(typeof(View3D)).Cast<View3D>().FirstOrDefault(v => !v.IsTemplate) is not { } view)
            return StepResult.Failed("the model has no 3D view");
        OverlayCounts.Start();
        uidoc.ActiveView = view;
        uidoc.RefreshActiveView();
        return Wait((_, _) =>
        {
            OverlayCounts.Stop();
            var (available, on, lines, min, max) = Overlay3D.Inspect(uidoc.Document);
            _fields = new JObject
            {
                ["view"] = view.Name, ["available"] = available, ["on"] = on, ["lines"] = lines,
                ["min"] = min is { } a ? new JArray(a.X, a.Y, a.Z) : null, ["max"] = max is { } b ? new JArray(b.X, b.Y, b.Z) : null,
                ["calls"] = Json(OverlayCounts.Snapshot()),
            };
            Write("overlay.json", _fields.ToString(Formatting.Indented) + "\n");
            return available ? StepResult.Done : StepResult.Failed("the 3D overlay is not registered with Revit");
        });
    }

    private StepResult Hide(bool hide)
    {
        var doc = Doc;
        var sheets = Sheets();
        using (var t = new Transaction(doc, hide ? Names.HideTransaction : Names.ShowTransaction))
        {
            t.Start();
            foreach (var sheet in sheets)
            {
                var own = MarkupFinder.TaggedOnSheet(doc, sheet).Select(e => new ElementId(e.Id)).ToList();
                if (own.Count > 0 && hide) sheet.HideElements(own);
                else if (own.Count > 0) sheet.UnhideElements(own);
                ViewCopyHiding.Set(ViewCopyHiding.OfSheet(doc, sheet), hide);
            }
            t.Commit();
        }
        var rows = sheets.Select(sheet =>
        {
            var own = MarkupFinder.TaggedOnSheet(doc, sheet).Select(e => doc.GetElement(new ElementId(e.Id))).ToList();
            var copies = ViewCopyHiding.OfSheet(doc, sheet).SelectMany(g => g.Elements.Select(id => doc.GetElement(id).IsHidden(g.View))).ToList();
            return new AutoHiddenSheet(sheet.SheetNumber, sheet.UniqueId, own.Count, own.Count(e => e.IsHidden(sheet)),
                copies.Count, copies.Count(h => h));
        }).ToList();
        _fields = AutoResults.Hidden(hide, rows);
        return Check(AutoChecks.Hidden(hide, rows));
    }

    private StepResult Remove()
    {
        var doc = Doc;
        var sheets = Sheets();
        var before = sheets.Sum(s => MarkupRemover.Count(doc, s));
        var report = MarkupRemover.Remove(doc, sheets);
        var after = sheets.Sum(s => MarkupRemover.Count(doc, s));
        _fields = AutoResults.Removed(before, report.Elements, report.Copies, report.Sheets, report.Skipped, after);
        return after == 0 ? StepResult.Done
            : StepResult.Failed(after + " markup elements and copies are left: " + string.Join("; ", report.Skipped));
    }

    // ---- the link, the session, the run's own files ------------------------------------------------------

    private StepResult Connect(bool connect)
    {
        var client = Host.Client ?? throw new InvalidOperationException("the add-in has no link to Red Ribbon");
        var clock = System.Diagnostics.Stopwatch.StartNew();
        StepResult Over()
        {
            _fields = AutoResults.LinkState(client.IsConnected, client.RibbonVersion, client.Version, client.PipeName, clock.ElapsedMilliseconds);
            return client.IsConnected == connect ? StepResult.Done
                : StepResult.Failed(connect ? "Red Ribbon did not answer on " + client.PipeName : "the link is still up");
        }
        if (!connect)
        {
            client.Stop();
            return Over();
        }
        if (!client.IsConnected)
        {
            client.Reconnect();
            client.Start();
        }
        return Wait((_, timedOut) => client.IsConnected || timedOut ? Over() : StepResult.Pending);
    }

    private static List<AutoAnswered> Answers()
    {
        lock (UpdateExporter.Answers) return [.. UpdateExporter.Answers];
    }

    private StepResult NoPublish(double seconds)
    {
        var before = Answers().Count(a => a.Sent);
        return Wait((_, timedOut) =>
        {
            if (!timedOut) return StepResult.Pending;
            var answers = Answers();
            _fields = AutoResults.Quiet(before, answers, seconds);
            return Check(AutoChecks.Quiet(before, answers.Count(a => a.Sent)));
        });
    }

    private StepResult WaitPublish(int count) => Wait((_, timedOut) =>
    {
        var answers = Answers();
        var sent = answers.Count(a => a.Sent);
        if (sent < count && !timedOut) return StepResult.Pending;
        _fields = AutoResults.Publishes(answers);
        return sent >= count ? StepResult.Done : StepResult.Failed(sent + " of Red Ribbon's exports were answered with a publish, not " + count);
    });

    private StepResult WaitFile(string name) => Wait((_, timedOut) =>
        File.Exists(Path.Combine(_out, name)) ? StepResult.Done
        : timedOut ? StepResult.Failed(name + " did not come into " + _out) : StepResult.Pending);

    private StepResult Signal(string name)
    {
        Write(name, AutoLog.Time(DateTimeOffset.Now) + "\n");
        return StepResult.Done;
    }

    /// <summary>Revit closes as a user closes it; the run's last step.</summary>
    private StepResult Exit()
    {
        App.PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.ExitRevit));
        return StepResult.Done;
    }
}
