using System.Collections.Generic;
using Autodesk.Revit.DB;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Publishing;
using RibbonLink.Core.Views;
using RibbonLink.Publishing;

namespace RibbonLink.Views
{
    /// <summary>
    /// Reads, from a sheet, the regions its views cover: each viewport, with the view in it and where its window
    /// sits on the sheet. Nothing here works out where a stroke should go; ViewRegions does that.
    /// </summary>
    internal static class ViewRegionReader
    {
        public static List<ViewRegion> Read(Document doc, ViewSheet sheet)
        {
            List<ViewRegion> regions = new List<ViewRegion>();
            foreach (ElementId viewportId in sheet.GetAllViewports())
            {
                // Each viewport has its own try, so one that fails is logged and the rest of the
                // sheet is still read.
                try
                {
                    if (!(doc.GetElement(viewportId) is Viewport viewport)) continue;
                    if (!(doc.GetElement(viewport.ViewId) is View view)) continue;
                    string kind = view.ViewType.ToString();
                    // The view kind is judged by the ViewType name as text.
                    if (!ViewKinds.Qualifies(kind)) continue;

                    // Drafting is tried only when SheetExporter.Describe gives nothing, and itself
                    // gives nothing for any view that is not a drafting view.
                    ViewportInput input = SheetExporter.Describe(doc, viewport) ?? Drafting(viewport, view);
                    if (input == null) continue;
                    regions.AddRange(ViewRegions.Of(input, kind, Frame(view)));
                }
                catch (System.Exception e)
                {
                    Log.Write("viewport " + viewportId.Value + " on sheet " + sheet.SheetNumber
                              + " not used for view copies: " + e.Message);
                }
            }
            return regions;
        }

        public static ViewFrame Frame(View view) => ViewFrame.Of(
            Vec(view.Origin), Vec(view.RightDirection), Vec(view.UpDirection), Vec(view.ViewDirection));

        /// <summary>
        /// A drafting view has no model to carry, and is viewed straight on: its window is its element on the sheet.
        /// </summary>
        private static ViewportInput Drafting(Viewport viewport, View view)
        {
            if (view.ViewType != ViewType.DraftingView) return null;
            // The box's corners give the window as min X, min Y, max X, max Y; Z is dropped.
            Outline box = viewport.GetBoxOutline();
            return new ViewportInput(viewport.UniqueId, view.UniqueId, view.Name, view.Scale,
                new Rect(box.MinimumPoint.X, box.MinimumPoint.Y, box.MaximumPoint.X, box.MaximumPoint.Y),
                SheetExporter.Convert(viewport.GetProjectionToSheetTransform()),
                new[] { new RegionInput(Transform3.Identity, null) });
        }

        private static Vec3 Vec(XYZ p) => new Vec3(p.X, p.Y, p.Z);
    }
}
