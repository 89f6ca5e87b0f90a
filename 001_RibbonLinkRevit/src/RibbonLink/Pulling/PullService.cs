using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RibbonLink.Apply;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Localization;
using RibbonLink.Core.Pane;
using RibbonLink.Core.Pulling;
using RibbonLink.Identity;
using RibbonLink.Storage;

namespace RibbonLink.Pulling;

/// <summary>The path from a change to reading it, and from reading it to the marks shown.</summary>
///
/// <remarks>
/// Watched files arrive in bursts, often from across the network, and a burst must be one
/// reading rather than many. Until Red Ribbon has carried a link live, that link's marks are
/// also read off a clock, which is the one change that needs no event.
/// </remarks>
internal static class PullService
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static Timer? _tick;
    private static Timer? _poll;

    /// <summary>Files that changed, left to settle for a quiet spell so a burst is read once.</summary>
    public static PullTriggers Triggers { get; } = new(PullTriggers.DefaultQuietMs);

    /// <summary>How many readings a file gets before it is left alone until it changes.</summary>
    private const int MaxAttempts = 5;

    private static long Now => Clock.ElapsedMilliseconds;

    private static readonly object Gate = new();
    private static readonly HashSet<string> Running = new(StringComparer.Ordinal);

    private static readonly Dictionary<string, PullOrder> Again = new(StringComparer.Ordinal);

    /// <summary>Each model's linked PDFs as last read, so a change of the link set is noticed.</summary>
    private static readonly Dictionary<string, IReadOnlyList<PullSource>> Tracked = new(StringComparer.Ordinal);

    /// <summary>Problems already shown; a watched file is read again and again, and a page should not retell one.</summary>
    private static readonly HashSet<string> Complained = new(StringComparer.Ordinal);

    /// <summary>How many times each file has been read without being settled, across readings.</summary>
    private static readonly Dictionary<string, int> Attempts = new(StringComparer.OrdinalIgnoreCase);

    public static event Action<PullOutcome>? Finished;

    /// <summary>Tells whoever asked how it came out, then says so when it was asked for.</summary>
    private static void Finish(string modelKey, PullReason reason, string text, PullReading? reading = null,
                               bool dialog = true)
    {
        try
        {
            Finished?.Invoke(new PullOutcome(modelKey, reason, text, reading));
        }
        catch (Exception ex)
        {
            Log.Write("a pull's listener failed: " + ex.Message);
        }

        if (!dialog || reason != PullReason.Manual)
            return;
        TaskDialog.Show(Commands.Title, text);
    }

    /// <summary>Schedules reads; the clock for deferred ones, and for marks that nothing announces.</summary>
    public static void Start()
    {
        _tick = new(_ => OnTick(), null, 1000, 1000);
        _poll = new(_ => OnPoll(), null, PullTriggers.PollEveryMs, PullTriggers.PollEveryMs);
    }

    public static void Stop()
    {
        _tick?.Dispose();
        _poll?.Dispose();
        _tick = null;
        _poll = null;
        SourceWatcher.Stop();
    }

    /// <summary>Queues a pull for one model, or for every open model when none is named.</summary>
    public static void Request(string? modelKey, PullReason reason)
    {
        PullWriter.Work.Enqueue(new PullOrder(modelKey, reason));
        Host.RaisePull();
    }

    /// <summary>Queues a pull of every open model for the replies waiting.</summary>
    public static void RequestReviewFlush()
    {
        Request(null, PullReason.Replies);
    }

    public static void FileChanged(string path)
    {
        Triggers.Touch(path, Now);
    }

    /// <summary>The clock: asks for a pull once changed files have settled.</summary>
    private static void OnTick() { try
    {
        if (Triggers.TakeDue(Now).Count > 0)
            Request(null, PullReason.Changed);
    }
    catch (Exception ex)
    {
        Log.Write("pull timer failed: " + ex.Message);
    } }

    /// <summary>Checks links the installed folder watcher cannot see.</summary>
    private static void OnPoll() { try
    {
        List<PullSource> tracked;
        lock (Gate)
            tracked = Tracked.Values.SelectMany(s => s).ToList();

        var items = new List<PollItem>();
        foreach (var source in tracked)
            items.Add(new PollItem(source.Key, source.Watched, PullSources.Signature(source, DiskFiles.Instance)));

        Triggers.Poll(items, Now);
    }
    catch (Exception ex)
    {
        Log.Write("pull poll failed: " + ex.Message);
    } }

    /// <summary>Starts the order's pull on each open model it names, or on all of them.</summary>
    public static void Gather(UIApplication app, PullOrder order)
    {
        var gathered = false;
        foreach (var doc in ModelReader.OpenProjects(app.Application))
        {
            var key = MarkStore.KeyOf(doc);
            if (order.ModelKey != null && key != order.ModelKey)
                continue;
            gathered = true;

            var record = MarkStore.Record(doc);
            if (record == null)
            {
                Finish(key, order.Reason,
                       L.F("{model} is not linked to Red Ribbon yet. Publish Sheets or Link PDF creates the link.",
                           ("model", doc.Title)));
                continue;
            }

            // Marks that arrive by announcement are already in the model; reading the publisher's
            // own files too would replay every entry there is twice over.
            if (Host.Live.IsLive(record.Link, Host.Client?.IsConnected == true))
            {
                Log.Write("pull of " + doc.Title + " skipped: Red Ribbon carries link " + record.Link
                          + " live");
                Finish(key, order.Reason,
                       L.T("Red Ribbon is connected and carries this model's markups live, so there is nothing to pull."));
                continue;
            }

            var skip = DocumentResolver.CopySkip(ModelReader.Read(doc));
            if (skip != null)
            {
                Log.Write("pull of " + doc.Title + " skipped: " + skip);
                Finish(key, order.Reason,
                       L.F("{model} is a copy of the model Red Ribbon's markups belong to, and they are not sent to it. The Red Ribbon Markups pane can change that.",
                           ("model", doc.Title)));
                continue;
            }

            lock (Gate)
            {
                // One at a time per model, and what arrives meanwhile is worth one more pass to
                // both. Reading is where the time goes, so two passes unawaited would read the
                // same pages twice for nothing; remembering the later order instead means changes
                // made behind one link are not missed until that link changes too.
                if (!Running.Add(key))
                {
                    Again[key] = Again.TryGetValue(key, out var later) && later.Force && !order.Force
                        ? later : order;
                    continue;
                }
            }

            try
            {
                Start(doc, key, record, order);
            }
            catch (Exception ex)
            {
                Log.Write("pull of " + doc.Title + " not started: " + ex);
                lock (Gate)
                    Running.Remove(key);
            }
        }

        if (!gathered)
            Finish(order.ModelKey, order.Reason, L.T("Open a project first."));
    }

    /// <summary>Captures what the reading needs from the model, then reads on a worker thread and queues the result.</summary>
    private static void Start(Document doc, string key, LinkRecord record, PullOrder order)
    {
        var info = ModelReader.Read(doc);
        var settings = UserSettings.Current;
        var job = new PullJob
        {
            ModelKey = key,
            Title = doc.Title,
            Link = record.Link,
            Home = info.Home,
            Records = record.Log.Records.ToList(),
            Sheets = Queries.SheetsOf(doc),
            Remembered = record.Log.Pull.Clone(),
            Published = record.Log.Records.Select(r => r.Pdf).ToList(),
            Folders = settings.FoldersOf(info.Home),
            RemoveDeleted = settings.RemoveDeletedInPdf,
            Force = order.Force,
            Manual = order.Manual,
            Reason = order.Reason,
        };

        Task.Run(() => PullReader.Read(job)).ContinueWith(t =>
        {
            if (t.IsFaulted)
            {
                Log.Write("reading for " + job.Title + " failed: " + t.Exception?.ToString());
                PullWriter.Work.Enqueue(new PullReading(job)
                    { RibbonProblem = L.F("The files could not be read: {problem}",
                          ("problem", t.Exception?.GetBaseException().Message)) });
            }
            else
                PullWriter.Work.Enqueue(t.Result);

            Host.RaisePull();
        });
    }

    /// <summary>Writes one finished reading into the model. Runs where Revit will allow it.</summary>
    public static void Apply(UIApplication app, PullReading reading)
    {
        var job = reading.Job;
        PullOrder? again = null;
        try
        {
            ApplyCore(app, reading);
        }
        finally
        {
            lock (Gate)
            {
                Running.Remove(job.ModelKey);
                if (Again.TryGetValue(job.ModelKey, out again))
                    Again.Remove(job.ModelKey);
            }
        }

        if (again != null)
            Request(job.ModelKey, again.Reason);
    }

    private static void ApplyCore(UIApplication app, PullReading reading)
    {
        var job = reading.Job;
        var doc = ModelReader.OpenProjects(app.Application)
                      .FirstOrDefault(d => MarkStore.KeyOf(d) == job.ModelKey);
        var record = doc == null ? null : MarkStore.Record(doc);
        if (doc == null || record == null)
            return;

        // A reading that failed is logged once, reported, and writes nothing.
        if (reading.RibbonProblem != null)
        {
            bool complain = job.Manual;
            lock (Gate)
                complain |= Complained.Add(reading.RibbonProblem);
            if (complain)
                Log.Write("pull of " + job.Title + ": " + reading.RibbonProblem);
            Finish(job.ModelKey, job.Reason, reading.RibbonProblem!, reading);
            return;
        }

        // Red Ribbon may have started carrying the link live while this was being read.
        if (Host.Live.IsLive(record.Link, Host.Client?.IsConnected == true))
        {
            Log.Write("pull of " + job.Title + " dropped: Red Ribbon now carries the link live");
            Finish(job.ModelKey, job.Reason,
                   L.T("Red Ribbon is connected and carries this model's markups live, so there is nothing to pull."),
                   null, false);
            return;
        }

        var report = reading.Report!;
        var sources = reading.Sources.Select(s => s.Key)
                             .Concat(PullSources.StillListed(record.Log.Pull.Sources, job.Published, job.Folders))
                             .Distinct(StringComparer.OrdinalIgnoreCase)
                             .ToList();

        var plan = PullPlanner.Plan(record.Link, job.RemoveDeleted, record.Log.Pull, reading.Reads,
                                    (sheet, nm) => ModelMarkOf(doc, sheet, nm), sources);

        var failedUpserts = new Dictionary<string, ISet<string>>(StringComparer.Ordinal);
        var failedDeletes = new Dictionary<string, ISet<string>>(StringComparer.Ordinal);
        var transient = false;
        foreach (var sp in plan.Sheets)
            transient |= Write(doc, sp, report, failedUpserts, failedDeletes);

        var next = plan.Complete(record.Log.Pull, failedUpserts, failedDeletes);
        PagesOutcome.Remember(next, reading.Reads);
        SaveState(doc, record, next, report);

        // Each file read is either settled until it changes or tried again.
        foreach (var read in reading.Reads)
        {
            reading.Signatures.TryGetValue(read.Source.Key, out var signature);
            Settle(read, signature, transient);
        }

        lock (Gate)
            Tracked[job.ModelKey] = reading.Sources;

        SourceWatcher.Set(Tracked.Values.SelectMany(s => PullSources.Folders(s)));

        report.ReviewsWaiting = ReviewStore.Queue.Count;
        var summary = report.Summary();
        Log.Write("pull of " + job.Title + ": " + summary.Replace('\n', ' '));

        // Only a pull with something to say leaves a message in the pane.
        Markups.PaneHost.SetPull(
            report.Changed || report.Failed || report.PagesPlaced > 0 || report.PdfsToLink.Count > 0
                ? summary : string.Empty,
            report.PdfsToLink);
        Markups.PaneHost.Refresh(app);
        Finish(job.ModelKey, job.Reason, summary, reading);
    }

    /// <summary>The model's own record of a mark Red Ribbon vouches for; the revision is what says which is stale.</summary>
    private static ModelMark? ModelMarkOf(Document doc, string sheetUid, string nm)
    {
        var sheet = doc.GetElement(sheetUid) as ViewSheet;
        if (sheet == null)
            return null;

        return MarkStore.Table(doc, sheet).TryGet(nm, out var entry)
                   ? new ModelMark(entry.Rev, entry.Meta, entry.Edited)
                   : null;
    }

    /// <summary>Marks a file as seen when it was read and written cleanly; otherwise retries it until it has had its attempts.</summary>
    private static void Settle(SourceRead read, string? signature, bool transient)
    {
        var key = read.Source.Key;
        if (read.Ok && !transient && signature != null)
        {
            Attempts.Remove(key);
            Triggers.Seen(key, signature);
            return;
        }

        Attempts.TryGetValue(key, out var count);
        Attempts[key] = ++count;
        if (count < MaxAttempts || signature == null)
        {
            Triggers.Retry(key);
            return;
        }

        Log.Write("giving up on " + key + " until its file changes");
        Triggers.Seen(key, signature);
    }

    /// <summary>Whether a refusal is about the file or the server rather than about the markup.</summary>
    private static bool IsTransient(string reason) =>
        reason.StartsWith("borrowed by", StringComparison.Ordinal) ||
        reason.StartsWith("api:", StringComparison.Ordinal);

    /// <summary>Puts one sheet's moves into its model; whether anything failed for a reason that may pass.</summary>
    private static bool Write(Document doc, SheetPlan sp, PullReport report,
                              Dictionary<string, ISet<string>> failedUpserts,
                              Dictionary<string, ISet<string>> failedDeletes)
    {
        report.Unchanged += sp.Unchanged;
        report.KeptNewer += sp.KeptNewer;

        if (sp.Upserts.Count == 0 && sp.Deletes.Count == 0)
            return false;

        var target = DocumentResolver.Within(doc, sp.Sheet, out var why);
        if (target == null)
        {
            Log.Write("pull: sheet " + sp.Sheet + " not written: " + why);
            // A sheet that is not in the model is logged but not reported.
            if (why != "no sheet")
                report.Problems.Add(L.F("A sheet could not be written: {problem}",
                    ("problem", FailureWords.Show(why!))));
            failedUpserts[sp.Sheet] = new HashSet<string>(sp.Upserts.Select(m => m.Nm), StringComparer.Ordinal);
            failedDeletes[sp.Sheet] = new HashSet<string>(sp.Deletes, StringComparer.Ordinal);
            return IsTransient(why!);
        }

        var transient = false;
        var label = target.Sheet.SheetNumber;
        var applier = new MarkApplier(target);

        // Removals go first.
        if (sp.Deletes.Count > 0)
        {
            var outcome = applier.Delete(sp.Deletes);
            Host.Status.Record(sp.Sheet, outcome.Ok, outcome.Failed);
            report.Removed += outcome.Ok.Count;
            transient |= Failed(failedDeletes, sp.Sheet, outcome, label, report, removing: true);
        }

        if (sp.Upserts.Count > 0)
        {
            var outcome = applier.Upsert(sp.Upserts);
            Host.Status.Record(sp.Sheet, outcome.Ok, outcome.Failed);
            report.Written += outcome.Ok.Count;
            transient |= Failed(failedUpserts, sp.Sheet, outcome, label, report, removing: false);
        }

        return transient;
    }

    private static bool Failed(Dictionary<string, ISet<string>> into, string sheet, ApplyOutcome outcome,
                               string label, PullReport report, bool removing)
    {
        if (outcome.Failed.Count == 0)
            return false;

        into[sheet] = new HashSet<string>(outcome.Failed.Select(f => f.Nm), StringComparer.Ordinal);

        // Grouped by reason, so twenty marks stuck on the same rule do not read as twenty
        // unrelated problems.
        foreach (var group in outcome.Failed.GroupBy(f => f.Reason))
        {
            var reason = FailureWords.Show(group.Key);
            report.Problems.Add(removing
                ? L.NF("Sheet {sheet}: {n} markup not removed ({reason})",
                      "Sheet {sheet}: {n} markups not removed ({reason})", group.Count(),
                      ("sheet", label), ("reason", reason))
                : L.NF("Sheet {sheet}: {n} markup not written ({reason})",
                      "Sheet {sheet}: {n} markups not written ({reason})", group.Count(),
                      ("sheet", label), ("reason", reason)));
        }

        return outcome.Failed.Any(f => IsTransient(f.Reason));
    }

    /// <summary>Remembers the link's state in the model, so the next run does not repeat itself.</summary>
    private static void SaveState(Document doc, LinkRecord record, PullState next, PullReport report)
    {
        if (next.SameAs(record.Log.Pull))
            return;
        record.Log.Pull = next;

        var error = Publishing.Publisher.CannotLink(doc, ModelReader.Read(doc));
        if (error != null)
        {
            // Read-only and detached documents cannot take a transaction. The marks are still
            // in place; it is remembering that they are that fails, which in turn means a
            // deletion in the PDF is not tracked until the model can save.
            Log.Write("pull state kept in memory only: " + error);
            return;
        }

        using var tx = new Transaction(doc, Names.PullTransaction);
        try
        {
            tx.Start();
            WarningSwallower.Install(tx);
            LinkStorage.Write(doc, record);
            if (tx.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException(L.T("Revit rolled the change back"));
        }
        catch (Exception ex)
        {
            Log.Write("pull state not saved in the model: " + ex.Message);
            if (tx.HasStarted())
                tx.RollBack();
            report.Problems.Add(L.F("What was imported could not be remembered in the model ({problem}); deletions in the PDFs are not tracked until it can.",
                ("problem", ex.Message)));
        }
    }
}

/// <summary>What one batch run printed and how it ended.</summary>
internal sealed class BatchRun
{
    public string Stdout { get; set; } = string.Empty;
    public string Stderr { get; set; } = string.Empty;
    public int ExitCode { get; set; }
    public string? Problem { get; set; }
}
