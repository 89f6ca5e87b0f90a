using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RibbonLink.Apply;
using RibbonLink.Core.Localization;
using RibbonLink.Core.Pane;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Storage;
using RibbonLink.Pulling;
using RibbonLink.Storage;
using CoreNames = RibbonLink.Core.Geometry.Names;

namespace RibbonLink.Markups
{
    /// <summary>
    /// What a row of the markups pane does: a review status or a reply set on a mark of the active model. The
    /// review goes to Red Ribbon while it carries the link live, and otherwise waits in the review queue for the
    /// pull that writes it into the PDF; the mark's own tag takes it at once. Runs in the Revit API context.
    /// </summary>
    internal static class PaneActions
    {
        public static string Review(UIApplication app, string sheetUid, string nm, string status) =>
            Act(app, sheetUid, nm, (link, author, when) => Reviews.SetStatus(link, sheetUid, nm, status, author, when),
                L.F("{status} is not a review status.", ("status", status)));

        public static string Reply(UIApplication app, string sheetUid, string nm, string text) =>
            Act(app, sheetUid, nm, (link, author, when) => Reviews.AddReply(link, sheetUid, nm, author, text, when),
                L.T("A reply needs some text."));

        /// <summary>Makes the review, routes it, writes it into the mark's tag and refreshes the pane; the words
        /// say what became of it.</summary>
        private static string Act(UIApplication app, string sheetUid, string nm,
            Func<string, string, DateTimeOffset, Review?> make, string refused)
        {
            var doc = app.ActiveUIDocument?.Document;
            var record = doc == null ? null : MarkStore.Record(doc);
            if (doc == null || record == null)
                return L.T("This model is not linked to Red Ribbon yet. Publish Sheets or Link PDF creates the link.");
            if (!(doc.GetElement(sheetUid) is ViewSheet sheet) || !MarkStore.Table(doc, sheet).TryGet(nm, out var entry))
                return L.T("That markup is not on the sheet.");
            var review = make(record.Link, app.Application.Username, DateTimeOffset.Now);
            if (review == null) return refused;

            var live = Host.Live.IsLive(record.Link, Host.Client?.IsConnected == true);
            var delivery = ReviewRouting.Decide(live,
                live ? new string[0] : ReviewRouting.Targets(sheetUid, nm, record.Log.Pull, record.Log, File.Exists));
            string said;
            if (delivery.Kind == DeliveryKind.Undeliverable)
                return L.T("Red Ribbon is not connected and no PDF carries this markup yet, so the review has nowhere to go.");
            if (delivery.Kind == DeliveryKind.Send)
            {
                if (!Host.Send(review)) return L.T("Red Ribbon went away before the review was sent.");
                said = L.T("Sent to Red Ribbon.");
            }
            else
            {
                foreach (var pdf in delivery.Pdfs) ReviewStore.Queue.Add(pdf, review);
                ReviewStore.Save();
                PullService.RequestReviewFlush();
                said = L.F("Queued for {file}: the next pull writes it into the PDF.",
                    ("file", string.Join(", ", delivery.Pdfs.Select(Path.GetFileName))));
            }

            if (entry.Meta != null) WriteMeta(doc, entry, Reviews.Apply(entry.Meta, review));
            PaneHost.Refresh(app);
            return said;
        }

        /// <summary>The reviewed meta written over the mark's tags, and into the sheet's mark table.</summary>
        private static void WriteMeta(Document doc, MarkEntry entry, MarkMeta meta)
        {
            using var tx = new Transaction(doc, CoreNames.SyncTransaction);
            try
            {
                tx.Start();
                WarningSwallower.Install(tx);
                var tagged = TagWriter.WriteMeta(doc, entry, meta, entry.Rev, entry.Edited);
                if (tx.Commit() == TransactionStatus.Committed)
                    MarkStore.State(doc).Marks.Set(new MarkEntry(entry.Nm, entry.Link, entry.Sheet, entry.Rev, entry.Edited, meta, tagged));
            }
            catch (Exception e)
            {
                Log.Write("review of " + entry.Nm + " not kept in its tag: " + e.Message);
                if (tx.HasStarted()) tx.RollBack();
            }
        }
    }
}
