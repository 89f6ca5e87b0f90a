using System.Collections.Generic;
using Autodesk.Revit.DB;
using RibbonLink.Apply;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Localization;
using RibbonLink.Core.Storage;
using RibbonLink.Core.Views;
using RibbonLink.Storage;

namespace RibbonLink.Views
{
    /// <summary>What writing a model's view copies did: what was copied, into how many views, and what was removed or left out.</summary>
    internal sealed class ViewsReport
    {
        public int Copies { get; set; }
        public int Marks { get; set; }
        public int Views { get; set; }
        public int Removed { get; set; }

        /// <summary>
        /// Marks that did not turn into a copy, keyed by why, so the report says what was left out rather than
        /// guessing.
        /// </summary>
        public Dictionary<string, int> LeftOut { get; } = new Dictionary<string, int>(System.StringComparer.Ordinal);
        public int LeftOutCount => System.Linq.Enumerable.Sum(LeftOut.Values);

        public void Leave(string reason, int count = 1)
        {
            // A zero count adds no key, so the report names only reasons that happened.
            if (count <= 0) return;
            LeftOut[reason] = LeftOut.TryGetValue(reason, out int at) ? at + count : count;
        }
    }

    /// <summary>
    /// Writes a model's copies, or takes them away, from the sheets' markup.
    ///
    /// Everything is one transaction on the model's document, so a failure part way through puts the copies back
    /// exactly as they were.
    /// </summary>
    internal static class ViewsRebuild
    {
        public static ViewsReport Apply(Document doc, ViewCopyMode mode)
        {
            ViewsReport report = new ViewsReport();
            // A view reached from several sheets is counted once.
            HashSet<string> views = new HashSet<string>(System.StringComparer.Ordinal);

            try
            {
                using (Transaction t = new Transaction(doc, Names.ViewsTransaction))
                {
                    t.Start();
                    try
                    {
                        WarningSwallower.Install(t);

                        // What an earlier attempt left behind goes first, wherever it is now, so asking twice
                        // never doubles the copies.
                        List<ElementId> previous = ViewCopyFinder.Existing(doc, MarkStore.Copies(doc).All());
                        MarkupFinder.Delete(doc, previous);
                        // Counts what was found and deleted, even when the mode then copies the
                        // same marks again.
                        report.Removed = previous.Count;
                        MarkStore.InvalidateCopies(doc);  // the entries point at elements that are gone now

                        // In any other mode only the deletion runs, so committing takes every copy
                        // away.
                        if (ViewModes.InViews(mode)) CopyAll(doc, mode, report, views);

                        // A commit that does not end Committed throws, so no report is returned
                        // for copies that are not there.
                        if (t.Commit() != TransactionStatus.Committed)
                            throw new System.InvalidOperationException(L.T("Revit rolled the copies back"));
                    }
                    catch (System.Exception)
                    {
                        // Rolls back only a transaction still open; a commit that already ended it
                        // leaves nothing to undo.
                        if (t.HasStarted()) t.RollBack();
                        throw;
                    }
                }
            }
            finally
            {
                // Runs on failure too, since a rollback brings back elements the cache was told
                // are gone, and the overlay must match what is left.
                MarkStore.InvalidateCopies(doc);
                Overlay3D.Refresh(doc);
            }

            // Reached only when the transaction committed.
            report.Views = views.Count;
            return report;
        }

        /// <summary>
        /// Every marked sheet that is not a placeholder: each mark read off it is copied into the views it lies in,
        /// and what is not copied is counted in the report with the reason.
        /// </summary>
        private static void CopyAll(Document doc, ViewCopyMode mode, ViewsReport report, HashSet<string> views)
        {
            LinkRecord record = MarkStore.Record(doc);
            if (record == null) return;

            foreach (ViewSheet sheet in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)))
            {
                if (sheet.IsPlaceholder) continue;
                RibbonLink.Core.Storage.MarkTable markTable = MarkStore.Table(doc, sheet);
                // A sheet without marks gets no copier.
                if (markTable.Marks.Count == 0) continue;

                ViewCopier copier = new ViewCopier(doc, sheet, record.Link, mode);

                foreach (MarkEntry entry in markTable.Marks.Values)
                {
                    // Set beforehand because Revit-owned marks are never read; for the rest,
                    // Read's out value replaces it.
                    string reason = "were drawn in Revit";
                    SheetMark mark = RvtMarks.IsRevitOwned(entry.Nm) ? null
                                   : SheetMarkReader.Read(doc, sheet, entry, out reason);
                    if (mark == null) { report.Leave(reason); continue; }

                    copier.Sync(entry.Nm, mark);
                }

                report.Copies += copier.Tally.Elements;
                report.Marks += copier.Tally.Marks;
                // Leave ignores zero, so these reasons appear only when they happened.
                report.Leave("lie in no viewport", copier.Tally.NoViewport);
                report.Leave("were refused by their view", copier.Tally.Refused);
                views.UnionWith(copier.Tally.Views);
            }
        }
    }
}
