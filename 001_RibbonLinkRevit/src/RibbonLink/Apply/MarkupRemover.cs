using Autodesk.Revit.DB;
using RibbonLink.Core.Localization;
using RibbonLink.Core.Pane;
using RibbonLink.Core.Storage;
using RibbonLink.Views;
using System;
using System.Collections.Generic;

namespace RibbonLink.Apply;

/// <summary>
///     Removes every markup RibbonLink owns from the chosen sheets: the elements carrying a Mark and the Overlay3D
///     copies kept for the sheet.  One transaction, warnings swallowed.
/// </summary>
internal static class MarkupRemover
{
    public static RemoveReport Remove(
        Document doc,
        IReadOnlyList<ViewSheet> sheets)
    {
        var report = new RemoveReport();
        try
        {
            using Transaction tx = new(doc, "Remove Ribbon markups");
            tx.Start();
            WarningSwallower.Install(tx);

            foreach (ViewSheet sheet in sheets)
            {
                string? blocker = Worksharing.Blocker(doc, sheet);
                if (blocker is not null)
                {
                    report.Skipped.Add($"{sheet.SheetNumber}: {FailureWords.Show(blocker)}");
                    continue;
                }

                List<ElementId> ids = new();
                foreach (TaggedElement t in MarkupFinder.TaggedOnSheet(doc, sheet))
                    ids.Add(new ElementId(t.Id));
                IReadOnlyList<ElementId> overlays = ViewCopyFinder.Existing(doc, MarkStore.Copies(doc).OfSheet(sheet.UniqueId));
                ids.AddRange(overlays);
                MarkupFinder.Delete(doc, ids);

                report.Elements += ids.Count;
                report.Copies += overlays.Count;
                report.Sheets++;
            }

            if (tx.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException(L.T("Revit rolled the removal back"));
        }
        finally
        {
            // The cached tables, the 3D overlays and the pane are brought up to date whether or not the removal went through.
            MarkStore.InvalidateTables(doc);
            Overlay3D.Refresh(doc);
            Host.RaiseWatch();
        }

        return report;
    }

    /// <summary>How many markup things a sheet holds, to word the confirmation.</summary>
    public static int Count(Document doc, ViewSheet sheet) =>
        MarkupFinder.TaggedOnSheet(doc, sheet).Count + MarkStore.Copies(doc).CountOfSheet(sheet.UniqueId);
}
