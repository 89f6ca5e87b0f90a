using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RibbonLink.Core.Views;
using RibbonLink.Publishing;

namespace RibbonLink.Views
{
    /// <summary>
    /// Reads a sheet's viewports into the regions a part is planned into, through
    /// the same transform the sheet is published from.
    /// </summary>
    internal static class ViewRegionReader
    {
        /// <summary>
        /// What a view pins a part to: its origin and directions.
        /// </summary>
        public static ViewFrame Frame(View view) => ViewFrame.Of(
            Vec(view.Origin), Vec(view.RightDirection), Vec(view.UpDirection), Vec(view.ViewDirection));
        /// <summary>
        /// Each viewport is read on its own. One that throws is logged and left out, so the rest of
        /// the sheet can still take copies.
        /// </summary>
        public static List<ViewRegion> Read(Document doc, ViewSheet sheet)
        {
            var regions = new List<ViewRegion>();

            foreach (ElementId id in sheet.GetAllViewports())
            {
                try
                {
                    Viewport viewport = doc.GetElement(id) as Viewport;
                    View view = viewport == null ? null : doc.GetElement(viewport.ViewId) as View;
                    if (view == null) continue;

                    // The view type's enum name is both the test for whether a view qualifies and
                    // the kind passed on to each region.
                    string kind = view.ViewType.ToString();
                    if (!ViewKinds.Qualifies(kind)) continue;

                    // Describe gives null for views without model transforms. Only drafting views
                    // then get a region from the fallback, and any other such view adds none.
                    var input = SheetExporter.Describe(doc, viewport) ?? Drafting(viewport, view);
                    if (input != null)
                        regions.AddRange(ViewRegions.Of(input, kind, Frame(view)));
                }
                catch (Exception error)
                {
                    Log.Write("viewport " + id.Value + " on sheet " + sheet.SheetNumber +
                        " not used for view copies: " + error.Message);
                }
            }
            return regions;
        }

        /// <summary>
        /// Drafting views have no model transform, so one region with the identity
        /// transform covering the whole viewport describes the mapping.
        /// </summary>
        private static Core.Publishing.ViewportInput Drafting(Viewport viewport, View view)
        {
            // Only drafting views get the fallback. Any other view without transforms adds no
            // region.
            if (view.ViewType != ViewType.DraftingView) return null;

            // The box outline is in sheet coordinates, the same rect Describe would give for a
            // model view.
            var crop = viewport.GetBoxOutline();

            return new Core.Publishing.ViewportInput(
                viewport.UniqueId, view.UniqueId, view.Name, view.Scale,
                new Core.Geometry.Rect(crop.MinimumPoint.X, crop.MinimumPoint.Y, crop.MaximumPoint.X, crop.MaximumPoint.Y),
                SheetExporter.Convert(viewport.GetProjectionToSheetTransform()),
                new[] { new Core.Publishing.RegionInput(Core.Geometry.Transform3.Identity, null) });
        }

        private static Core.Geometry.Vec3 Vec(Autodesk.Revit.DB.XYZ p) =>
            new Core.Geometry.Vec3(p.X, p.Y, p.Z);
    }
}
