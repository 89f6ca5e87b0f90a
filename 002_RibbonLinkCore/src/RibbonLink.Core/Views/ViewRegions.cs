using System.Collections.Generic;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Publishing;

namespace RibbonLink.Core.Views
{
    public static class ViewRegions
    {
        /// <summary>
        /// The regions of a viewport input: its viewport box when it is one region, one slice
        /// of it per region otherwise. Empty when the viewport carries no mapping or no scope.
        /// </summary>
        public static IReadOnlyList<ViewRegion> Of(ViewportInput viewport, string viewType, ViewFrame frame)
        {
            var list = new List<ViewRegion>();
            // Also empty when Scale is zero, negative or NaN, or when the view type doesn't
            // qualify.
            if (viewport.Regions.Count == 0 || !(viewport.Scale > 0) || !ViewKinds.Qualifies(viewType))
                return list;

            for (int i = 0; i < viewport.Regions.Count; i++)
            {
                RegionInput region = viewport.Regions[i];
                Transform3 mapping = region.ModelToProjection.Then(viewport.ProjectionToSheet);
                // A single region, or a region with no boundary, takes the whole viewport box.
                Rect box = viewport.Regions.Count > 1 && region.Boundary != null
                    ? PublishBuilder.RegionBox(region, viewport, mapping)
                    : viewport.Box;
                // Index is the region's position in viewport.Regions. ProjectionToSheet and Scale
                // are shared by every slice.
                list.Add(new ViewRegion(viewport.View, viewport.Name, viewType, i, box,
                    region.ModelToProjection, viewport.ProjectionToSheet, frame, viewport.Scale));
            }
            return list;
        }
    }
}
