/*
 * Lists a sheet's viewports for Measure Link along with their regions. The exporter describes the
 * whole sheet once. Each viewport on the sheet is then matched to those descriptions by UniqueId,
 * and PublishBuilder turns each match into boxes with model-to-sheet transforms. If the
 * description fails, the viewports are still listed, each with no regions. A failure on one
 * viewport skips only that viewport.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RibbonLink.Core.Measuring;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Publishing;
using RibbonLink.Publishing;

namespace RibbonLink.Measuring
{
    /// <summary>
    /// The viewports of one sheet with their regions, as the sheet
    /// exporter describes them.
    /// </summary>
    internal static class MeasureViewports
    {
        public static List<MeasureViewport> Of(Document doc, ViewSheet sheet)
        {
            var result = new List<MeasureViewport>();
            IReadOnlyList<ViewportInput> desc = new ViewportInput[0];
            // Only one sheet is passed in, so element 0 is its description.
            try { desc = SheetExporter.Describe(doc, new[] { sheet })[0].Viewports; }
            catch (Exception ex)
            {
                Log.Write("measure: viewports of sheet " + sheet.SheetNumber
                    + " not described: " + ex);
            }

            foreach (var vpId in sheet.GetAllViewports())
            {
                try
                {
                    var vp = doc.GetElement(vpId) as Viewport;
                    var view = vp != null ? doc.GetElement(vp.ViewId) as View : null;
                    // Ids that are not Viewports, or whose view cannot be found, are passed over
                    // silently.
                    if (view == null) continue;
                    var regions = new List<MeasureRegion>();
                    foreach (var input in desc)
                    {
                        // A viewport with no matching description gets an empty region list, and
                        // several matching descriptions all add regions.
                        if (input.Uid != vp.UniqueId) continue;
                        foreach (var info in PublishBuilder.Viewports(input))
                            regions.Add(new MeasureRegion(info.Box, info.ModelToSheet));
                    }
                    // The view type is stored as its enum name, with the view's scale alongside
                    // it.
                    result.Add(new MeasureViewport(view.Name, view.ViewType.ToString(),
                        view.Scale, regions));
                }
                catch (Exception ex)
                {
                    Log.Write("measure: viewport " + vpId.Value + " on sheet "
                        + sheet.SheetNumber + " skipped: " + ex.Message);
                }
            }
            return result;
        }
    }
}
