using Autodesk.Revit.UI;
using RibbonLink.Apply;
using RibbonLink.Core.Localization;
using RibbonLink.Core.Pane;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Markups
{
    /// <summary>
    /// What the pane's review and reply buttons do for a markup of the active model: the review goes to Red
    /// Ribbon when it is connected, else it waits in the review queue for the PDFs it can be written into.
    /// </summary>
    internal static class PaneActions
    {
        /// <summary>Sets the markup's review status; returns the pane's words for what happened.</summary>
        public static string Review(UIApplication app, string sheetUid, string nm, string status) =>
            Deliver(app, sheetUid, nm, (link, author, now) => Reviews.SetStatus(link, sheetUid, nm, status, author, now));

        /// <summary>Adds a reply to the markup's thread; returns the pane's words for what happened.</summary>
        public static string Reply(UIApplication app, string sheetUid, string nm, string text) =>
            Deliver(app, sheetUid, nm, (link, author, now) => Reviews.AddReply(link, sheetUid, nm, author, text, now));

        private static string Deliver(UIApplication app, string sheetUid, string nm,
            Func<string, string, DateTimeOffset, Review?> make)
        {
            var doc = app.ActiveUIDocument?.Document;
            var record = doc == null ? null : MarkStore.Record(doc);
            if (record == null) return L.T("This model is not linked to Red Ribbon yet. Publish Sheets or Link PDF creates the link.");
            var review = make(record.Link, app.Application.Username, DateTimeOffset.Now);
            if (review == null) return L.T("There is nothing to send.");
            if (Host.Send(review)) return L.T("Sent to Red Ribbon.");

            var pdfs = ReviewRouting.Targets(sheetUid, nm, record.Log.Pull, record.Log, File.Exists);
            if (pdfs.Count == 0) return L.T("Red Ribbon is not connected and no PDF of this sheet can take the review.");
            foreach (var pdf in pdfs) ReviewStore.Queue.Add(pdf, review);
            ReviewStore.Save();
            PaneHost.Refresh(app);
            return L.F("Queued for {file}", ("file", string.Join(", ", pdfs.Select(Path.GetFileName))));
        }
    }
}
