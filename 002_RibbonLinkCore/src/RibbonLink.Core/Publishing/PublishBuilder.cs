using System;
using System.Collections.Generic;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.Publishing
{
    public static class PublishBuilder
    {
        // What the model has, as a publish: every sheet in the order it is in the set, its views,
        // and each sheet's place on its own page. Where placing a sheet leaves a note and a
        // notifier was passed, the note is handed to it with the sheet's number.
        public static Publish Build(
            string home, string link, string pdf,
            IReadOnlyList<SheetInput> sheets, string title = null, Action<string> note = null)
        {
            var pages = new List<PublishPage>();
            for (int i = 0; i < sheets.Count; i++)
            {
                var s = sheets[i];
                var views = new List<ViewportInfo>();
                foreach (var v in s.Viewports)
                    views.AddRange(Viewports(v));
                var placement = SheetSpace.ToPage(s.Outline, s.Page?.Box, s.Page?.Rotate ?? 0, out var aboutPage);
                if (aboutPage != null && note != null)
                    note("sheet " + s.Number + ": " + aboutPage);
                pages.Add(new PublishPage(i, s.Uid, s.Number, s.Name, s.Outline, placement, views));
            }
            return new Publish(home, link, pdf, pages, title);
        }

        // One record per region of a viewport, each with the model's transform onto the sheet and
        // the viewport's uid. A viewport with no regions or no positive scale gives none.
        public static IReadOnlyList<ViewportInfo> Viewports(ViewportInput v)
        {
            var views = new List<ViewportInfo>();
            if (v.Regions.Count == 0 || !(v.Scale > 0))
                return views;
            foreach (var region in v.Regions)
            {
                var modelToSheet = region.ModelToProjection.Then(v.ProjectionToSheet);
                var box = v.Regions.Count > 1 && region.Boundary != null
                    ? RegionBox(region, v, modelToSheet) : v.Box;
                views.Add(new ViewportInfo(v.Uid, v.View, v.Name, v.Scale, box, modelToSheet));
            }
            return views;
        }

        // A region's box on the sheet: its outline laid through its own placement and clipped to
        // the viewport's box. An empty outline, or one that falls outside the viewport's box,
        // gives the viewport's whole box.
        public static Rect RegionBox(RegionInput region, ViewportInput v, Transform3 modelToSheet)
        {
            var x0 = double.MaxValue; var y0 = double.MaxValue;
            var x1 = double.MinValue; var y1 = double.MinValue;
            foreach (var p in region.Boundary)
            {
                var s = modelToSheet.Apply(p);
                x0 = Math.Min(x0, s.X); y0 = Math.Min(y0, s.Y);
                x1 = Math.Max(x1, s.X); y1 = Math.Max(y1, s.Y);
            }
            if (x0 > x1)
                return v.Box;
            var clipped = new Rect(
                Math.Max(x0, v.Box.MinU), Math.Max(y0, v.Box.MinV), Math.Min(x1, v.Box.MaxU), Math.Min(y1, v.Box.MaxV));
            return clipped.Width > 0 && clipped.Height > 0 ? clipped : v.Box;
        }
    }
}
