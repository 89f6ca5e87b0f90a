/*
 * Runs Measure Link against Revit in two phases. Prepare only reads: for each chosen sheet it
 * gathers a PDF file stem, the outline, the title block name, any user holding the sheet and its
 * viewports into a SheetRun. Execute then opens one transaction group. Inside it, it draws
 * temporary markers, times a batch on the first sheet no one else holds and exports every sheet to
 * PDF. Whatever happens, it rolls the group back at the end. Messages meant for the user collect
 * in the shared notes list, and per-sheet failures go into that run's Errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using RibbonLink.Apply;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Measuring;
using RibbonLink.Core.Publishing;
using RibbonLink.Publishing;

namespace RibbonLink.Measuring
{
    /// <summary>
    /// The Revit side of Measure Link: the temporary markers,
    /// the timed draw and the export, all inside one transaction group
    /// that is always rolled back.
    /// </summary>
    internal static class MeasureRun
    {
        private const string GroupName = "Ribbon Measure Link";

        public static List<SheetRun> Prepare(Document doc, IReadOnlyList<ViewSheet> sheets)
        {
            var numbers = new List<string>();
            foreach (var s in sheets) numbers.Add(s.SheetNumber);
            // All sheet numbers go in together and the stems come back by position, so stems[i]
            // belongs to sheets[i].
            var stems = MeasureFiles.PdfStems(numbers);
            var runs = new List<SheetRun>();
            for (int i = 0; i < sheets.Count; i++)
            {
                var sheet = sheets[i];
                var o = sheet.Outline;
                // The Rect is built from the outline's U/V corners as minimum U, minimum V,
                // maximum U, maximum V.
                var run = new SheetRun(
                    sheet, stems[i], new Rect(o.Min.U, o.Min.V, o.Max.U, o.Max.V),
                    TitleBlockName(doc, sheet));
                // Ownership is read before anything is written.
                try { run.Blocker = Worksharing.Blocker(doc, sheet); }
                catch (Exception ex)
                {
                    // A failed ownership read is only logged, and the sheet still joins the list.
                    Log.Write("measure: ownership of sheet " + sheet.SheetNumber
                        + " unreadable: " + ex.Message);
                }
                run.Viewports.AddRange(MeasureViewports.Of(doc, sheet));
                runs.Add(run);
            }
            return runs;
        }

        /// <summary>
        /// Everything Revit shows and writes, grouped so it can never stay.
        /// </summary>
        public static MeasureBatch Execute(Document doc, IReadOnlyList<SheetRun> runs,
            string folder, List<string> notes)
        {
            // The folder is created outside the group, so the rollback leaves it in place;
            // CreateDirectory does nothing if it already exists.
            Directory.CreateDirectory(folder);
            MeasureBatch batch = null;

            using (var group = new TransactionGroup(doc, GroupName))
            {
                // It throws before the try, so a group that never started is not rolled back; the
                // using still disposes it.
                if (group.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Revit could not start a transaction group.");
                try
                {
                    // The markers are drawn first so that both the timing and the exports see
                    // them. Each export catches its own failure, so one bad sheet does not stop
                    // the rest.
                    MeasureDrawing.DrawMarkers(doc, runs);
                    batch = TimeBatch(doc, runs, notes);
                    foreach (var run in runs) Export(doc, run, folder);
                }
                finally { Undo(group, notes); }
            }
            // Null when no sheet was free for timing. If drawing or timing threw, that exception
            // reaches the caller after the rollback.
            return batch;
        }

        /// <summary>
        /// Only one sheet is timed. With runs A held by another user, then B and C, B is timed and
        /// C is not.
        /// </summary>
        private static MeasureBatch TimeBatch(Document doc, IReadOnlyList<SheetRun> runs,
            List<string> notes)
        {
            foreach (var r in runs)
            {
                if (r.Blocker != null) continue;
                string warning;
                var batch = MeasureDrawing.TimeBatch(doc, r, out warning);
                if (warning != null) notes.Add(warning);
                return batch;
            }
            // The loop exits early on the first free sheet, so this point is reached only when
            // every run has a Blocker, or when there are no runs at all.
            notes.Add("The 500-line timing was not run: every chosen sheet is checked out by someone else.");
            return null;
        }

        /// <summary>
        /// A failed export is recorded on its sheet; the other sheets still export.
        /// </summary>
        private static void Export(Document doc, SheetRun run, string folder)
        {
            try
            {
                // Each sheet is exported on its own, with the run's stem as the file name; the
                // path that comes back is logged.
                var pdf = SheetExporter.Export(doc, new[] { run.Sheet }, folder, run.Stem);
                Log.Write("measure: sheet " + run.Number + " exported to " + pdf);
            }
            catch (Exception ex)
            {
                Log.Write("measure: export of sheet " + run.Number + " failed: " + ex);
                // The full exception goes to the log, while only its message reaches the sheet's
                // errors.
                run.Errors.Add("The PDF export failed: " + ex.Message);
            }
        }

        private static void Undo(TransactionGroup group, List<string> notes)
        {
            try
            {
                var status = group.RollBack();
                Log.Write("measure: the temporary markers were rolled back: " + status);
                // Any status other than RolledBack leaves the markers in the model. The note goes
                // in at index 0 so it leads the list.
                if (status != TransactionStatus.RolledBack)
                    notes.Insert(0, "Revit did not roll back the temporary markers (status "
                        + status + "). Use Undo to remove them.");
            }
            catch (Exception ex)
            {
                Log.Write("measure: rolling back the group failed: " + ex);
                notes.Insert(0, "Revit did not roll back the temporary markers: "
                    + ex.Message + " Use Undo to remove them.");
            }
        }

        // A title block is named "family : type", or by its type alone
        // where the family has no name.
        public static string TitleBlockName(Document doc, ViewSheet sheet)
        {
            try
            {
                // Collecting with sheet.Id as the view scope limits the search to elements on that
                // sheet. Where a sheet has several title blocks, only the first one found is used.
                var block = new FilteredElementCollector(doc, sheet.Id)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsNotElementType().FirstElement();
                if (block == null) return string.Empty;
                var type = doc.GetElement(block.GetTypeId()) as ElementType;
                if (type == null) return string.Empty;
                // A family "F" with type "T" gives "F : T".
                return string.IsNullOrEmpty(type.FamilyName) ? type.Name
                    : type.FamilyName + " : " + type.Name;
            }
            catch (Exception ex)
            {
                Log.Write("measure: title block of sheet " + sheet.SheetNumber
                    + " unreadable: " + ex.Message);
                // No title block, a type that is not an ElementType and any exception all give an
                // empty string.
                return string.Empty;
            }
        }
    }
}
