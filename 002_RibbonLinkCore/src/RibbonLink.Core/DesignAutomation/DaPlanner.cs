using System;
using System.Collections.Generic;
using System.Linq;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Localization;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Pulling;
using RibbonLink.Core.Storage;

namespace RibbonLink.Core.DesignAutomation
{
    /// <summary>
    /// Plans what the design automation pass applies and deletes in the model from a markups.jsonl,
    /// one sheet at a time.
    /// </summary>
    public static class DaPlanner
    {
        public const string SourceKey = "design-automation";

        /// <param name="modelLink">
        /// The RVTLINK of the model (`RvtMarks.ModelLink`), or null when it has none. Each sheet is
        /// applied to the marks of its link.
        /// </param>
        /// <param name="sheetMarks">
        /// The marks of a sheet, keyed by the mark's <c>Nm</c> (`RvtMarks.GetMarksOfSheet`). A sheet
        /// the model has is applied; one it doesn't is reported and its markups are left where they are.
        /// </param>
        public static DaPlan Plan
        (
            MarksFile file,
            string? modelLink,
            Func<string, IReadOnlyDictionary<string, MarkEntry>?> sheetMarks
        )
        {
            List<string> warnings = new();
            if (file.Sheets.Count == 0)
            {
                warnings.Add(@"markups.jsonl has no sheet in it: the PDF has no page linked to a sheet of the model");
                // With no sheet in the file there is nothing to count, so no markup is reported as
                // not applied.
                return new DaPlan(modelLink, [], [], warnings, 0);
            }

            List<string> links =
                file.Sheets.Select(s => s.Link).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // When the model has no link of its own, the file's only link is used. Several links
            // are turned away just below.
            string link = modelLink ?? links[0];

            // With no way to pick a link, nothing is applied and every mark in the file counts as
            // not applied.
            if (modelLink == null && links.Count > 1)
            {
                warnings.Add(@"markups.jsonl is for " + links.Count + @" different links and the model has none to choose by");
                return new DaPlan(null, [], [], warnings, CountMarks(file.Sheets));
            }

            int cannotApply = 0;
            List<SheetReading> applyable = [];
            List<DaMissingSheet> missing = [];
            PullState state = new();

            foreach (SheetReading sheet in file.Sheets)
            {
                // Compared without case, the same way the links were made distinct above.
                if (!string.Equals(sheet.Link, link, StringComparison.OrdinalIgnoreCase))
                {
                    cannotApply += sheet.Marks.Count;
                    warnings.Add(@"markups for link " + sheet.Link + @" were not applied: the model's link is " + link);
                    continue;
                }

                IReadOnlyDictionary<string, MarkEntry>? ours = sheetMarks(sheet.Sheet);
                if (ours == null)
                {
                    cannotApply += sheet.Marks.Count;
                    missing.Add(new DaMissingSheet(sheet.Sheet, sheet.Marks.Select(m => m.Nm).ToList()));
                    warnings.Add(
                        @"the model has no sheet " + sheet.Sheet
                        + (sheet.Marks.Count > 0 ? @" (" + sheet.Marks.Count + @" markups not applied)" : string.Empty));
                    continue;
                }

                applyable.Add(sheet);
                // Only the model's deletable marks on a sheet being applied are recorded. Sheets
                // that were skipped or are missing add none, so nothing on them can be deleted.
                state.Set(SourceKey, sheet.Sheet, ours.Values.Where(Deletable).Select(m => m.Nm));
            }

            // A line that was not understood may have been any mark, so nothing can be taken as
            // deleted while there is one.
            bool complete = file.BadLines == 0;
            if (!complete)
            {
                warnings.Add(file.BadLines + @" line(s) of markups.jsonl were not understood: nothing is deleted");
            }

            SourceRead source = new(new PullSource(SourceKey, SourceKey, null), true, null, false, 0, applyable);
            List<DaSheetPlan> sheets = PullPlanner
                .Plan(link, complete, state, [source], Ours, [SourceKey])
                .Sheets
                .Select(s => new DaSheetPlan(s.Sheet, s.Upserts, s.Deletes, s.Unchanged, s.KeptNewer))
                .ToList();

            return new DaPlan(link, sheets, missing, warnings, cannotApply);

            // Looks the sheet up again on each call. Null when the model lacks the sheet or the
            // mark.
            ModelMark? Ours(string sheet, string nm)
            {
                IReadOnlyDictionary<string, MarkEntry>? marks = sheetMarks(sheet);
                return marks != null && marks.TryGetValue(nm, out MarkEntry? entry)
                    ? new ModelMark(entry.Rev, entry.Meta, entry.Edited)
                    : null;
            }
        }

        /// <summary>
        /// What the plugin deletes on the source's behalf when its markup is gone.
        /// </summary>
        public static bool Deletable(MarkEntry entry)
        {
            return RvtMarks.DeletableWhenGone(entry.Nm, entry.Edited);
        }

        private static int CountMarks(IEnumerable<SheetReading> sheets) => sheets.Sum(s => s.Marks.Count);
    }
}
