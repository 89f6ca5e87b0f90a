/*
 * Runs the link's queued messages once Revit raises the external event. Execute takes each message
 * off the client's queue and Handle sends it by type to upserts, deletes, queries, navigation or
 * export. Upserts and deletes look up every writable open copy of the target document and apply
 * the batch to each, but only the first copy's outcome is recorded and sent back. A failure in one
 * message is logged and the loop goes on, and the panes refresh once when the loop ends.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RibbonLink.Core.Protocol;
using RibbonLink.Identity;
using RibbonLink.Markups;
using RibbonLink.Publishing;
using Result = RibbonLink.Core.Protocol.Result;

namespace RibbonLink.Apply;

// Drains the link's queue inside the Revit API context. External events are the
// documented way to get there from outside Revit's thread.
internal sealed class Writer : IExternalEventHandler
{
    /// <summary>
    /// Raised after a Show message has navigated, so listeners outside this handler can react;
    /// being static, a subscription does not depend on any one Writer.
    /// </summary>
    public static event Action<Show>? Shown;

    public string GetName() => "Ribbon link";

    public void Execute(UIApplication app)
    {
        var client = Host.Client;
        // With no client there is nothing to drain, and the panes are not refreshed either.
        if (client == null) return;
        // Stops at the first empty dequeue or null message; anything queued behind a null waits
        // for the next time the event is raised.
        while (client.TryDequeue(out var msg) && msg != null)
        {
            // Each message is caught on its own, so one bad message does not drop the rest of the
            // queue.
            try { Handle(app, msg); }
            catch (Exception e) { Log.Write($"handling {msg.Kind} failed: {e}"); }
        }
        // Then refresh the panes so they show what changed.
        PaneHost.Refresh(app);
    }

    private static void Handle(UIApplication app, Msg msg)
    {
        switch (msg)
        {
            case Upsert u:
                Host.Live.Seen(u.Link);
                ApplyUpsert(app, u);
                break;
            case Delete d:
                Host.Live.Seen(d.Link);
                ApplyDelete(app, d);
                break;
            case RequestInventory r:
                Host.Live.Seen(r.Link);
                Queries.Inventory(app, r);
                break;
            // Unlike the other link messages, a sheets request does not mark its link as seen.
            case RequestSheets rs:
                Queries.Sheets(app, rs);
                break;
            case Show s:
                Host.Live.Seen(s.Link);
                Navigator.Show(app, s, true);
                Shown?.Invoke(s);
                break;
            case Export x:
                Host.Live.Seen(x.Link);
                UpdateExporter.Handle(app, x);
                break;
            case Error e:
                Log.Write($"Red Ribbon says: {e.Message}");
                break;
            default:
                Log.Write($"no handler for {msg.Kind} yet");
                break;
        }
    }

    private static void ApplyUpsert(UIApplication app, Upsert u)
    {
        // With no document to write to, every mark fails with the reason none
        // was found.
        var names = new List<string>();
        foreach (var m in u.Marks) names.Add(m.Nm);

        // blocked holds why no document could be written, and becomes the failure reason given for
        // every mark.
        var writers = DocumentResolver.FindWriters(app.Application, u.Link, u.Sheet, out var blocked);
        var outcome = writers.Count == 0
            ? new ApplyOutcome().FailRest(names, blocked)
            : new MarkApplier(writers[0]).Upsert(u.Marks);

        // The same document open more than once gets the batch in every copy;
        // only the first copy's outcome is reported back.
        for (int i = 1; i < writers.Count; i++)
        {
            var extra = new MarkApplier(writers[i]).Upsert(u.Marks);
            Log.Write($"batch {u.Batch} in {writers[i].Info.Title} (a copy): {extra.Ok.Count} applied, " +
                      $"{extra.Failed.Count} failed");
        }

        // The status and the result both carry the first copy's outcome, so copies never change
        // what is reported.
        Host.Status.Record(u.Sheet, outcome.Ok, outcome.Failed);
        Log.Write($"batch {u.Batch}: {outcome.Ok.Count} applied, {outcome.Failed.Count} failed");
        Host.Send(new Result(u.Batch, outcome.Ok, outcome.Failed));
    }

    private static void ApplyDelete(UIApplication app, Delete d)
    {
        var writers = DocumentResolver.FindWriters(app.Application, d.Link, d.Sheet, out var blocked);
        // Delete already carries the mark names, so no name list is built as it is for an upsert.
        var outcome = writers.Count == 0
            ? new ApplyOutcome().FailRest(d.Nms, blocked)
            : new MarkApplier(writers[0]).Delete(d.Nms);
        for (int i = 1; i < writers.Count; i++)
        {
            var extra = new MarkApplier(writers[i]).Delete(d.Nms);
            Log.Write($"batch {d.Batch} (delete) in {writers[i].Info.Title} (a copy): {extra.Ok.Count} removed, " +
                      $"{extra.Failed.Count} failed");
        }
        Host.Status.Record(d.Sheet, outcome.Ok, outcome.Failed);
        Log.Write($"batch {d.Batch} (delete): {outcome.Ok.Count} removed, {outcome.Failed.Count} failed");
        Host.Send(new Result(d.Batch, outcome.Ok, outcome.Failed));
    }
}
