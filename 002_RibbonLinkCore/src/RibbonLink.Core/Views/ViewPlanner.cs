using System;
using System.Collections.Generic;
using System.Linq;
using RibbonLink.Core.Clouds;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Publishing;

namespace RibbonLink.Core.Views
{
    /// <summary>
    /// The view that may carry a strip of sheet geometry. A strip never spans viewports: the
    /// first view that contains all of it carries it whole, otherwise none does.
    /// No view carrying it is a valid answer, and the caller draws the sheet copy.
    /// </summary>
    public static class ViewPlanner
    {
        /// <summary>
        /// Limit given to PrimCheck for geometry already mapped into the view.
        /// </summary>
        public const double MaxModelFt = 20000;

        /// <summary>Every region that could carry the extent, best first.</summary>
        public static IReadOnlyList<ViewRegion> Containing(Rect extent, IReadOnlyList<ViewRegion> regions) =>
            regions.Where(r => r.Contains(extent)).OrderBy(r => r.SheetArea).ToList();

        public static ViewRegion? ChooseRegion(Rect extent, IReadOnlyList<ViewRegion> regions) =>
            Containing(extent, regions).FirstOrDefault();

        /// <summary>
        /// The view that carries the whole extent, or null. Views that contain the extent are
        /// tried smallest first.
        ///
        /// A view whose transforms yield no map is skipped, and the reason is noted. The first
        /// view that maps takes the plan, with every primitive it can't place listed as refused.
        /// </summary>
        public static ViewCopyPlan? Plan(IReadOnlyList<PlannedPrim> prims, IReadOnlyList<ViewRegion> regions, out string? note)
        {
            note = null;
            Rect? everything = PrimExtent.Of(prims.Select(p => p.Prim));
            // An empty or extentless primitive set plans nothing and leaves note null.
            if (everything == null)
                return null;

            foreach (ViewRegion region in Containing(everything.Value, regions))
            {
                SheetToView? map = region.Map(out string? problem);
                // Only the last failing view's reason survives in note.
                if (map == null) { note = region.ViewName + ": " + problem; continue; }

                // A view that maps clears the note from views skipped before it.
                note = null;
                var ok = new List<PlannedPrim>();
                var refused = new List<string>();
                foreach (PlannedPrim p in prims)
                {
                    Prim? rescaled = Map(p.Prim, map, out problem);

                    if (problem == null && rescaled != null)
                        problem = PrimCheck.Problem(rescaled, MaxModelFt);

                    if (problem == null && rescaled != null) ok.Add(new(p.Part, rescaled));
                    else refused.Add(p.Prim.GetType().Name.Replace("Prim", "").ToLowerInvariant()
                                   + " " + p.Part + ": " + problem);
                }
                // The first view that maps wins even if it refuses every primitive; later views
                // are not tried.
                return new ViewCopyPlan(region, map.ModelPerSheet, ok, refused);
            }
            return null;
        }

        /// <summary>
        /// Sheet geometry mapped into a view, or null with a problem when the view can't
        /// carry the primitive.
        /// </summary>
        public static Prim? Map(Prim prim, SheetToView map, out string? problem)
        {
            problem = null;
            double s = map.ModelPerSheet;
            double turn = map.RotationDegrees;

            switch (prim)
            {
                case LinePrim p:
                    return new LinePrim(map.Apply(p.A), map.Apply(p.B));

                // The maps are similarities, so a circle stays a circle.
                case ArcPrim a:
                    return new ArcPrim(map.Apply(a.A), map.Apply(a.B), map.Apply(a.M));

                case EllipsePrim e:
                    // The radii scale by the map's factor, and the map's turn is added to the
                    // ellipse's own rotation.
                    return new EllipsePrim(map.Apply(e.C), e.Rx * s, e.Ry * s, Turned(e.Rot, turn));

                // The width scales with the view; the point size stays as drawn.
                case TextPrim t:
                    return new TextPrim(map.Apply(t.At), t.W * s, t.SizePt,
                                        t.Font, t.Align, Turned(t.Rot, turn), t.Text);

                case FillPrim f:
                    // Each loop is mapped point by point; the number and order of loops are kept.
                    return new FillPrim(f.Loops.Select(loop => (IReadOnlyList<Pt>)loop.Select(map.Apply).ToList()).ToList());

                // An image is an axis-aligned box. A turned viewport cannot carry one.
                case ImagePrim i when Math.Abs(Turned(0, turn)) <= 0.5:
                    Pt lo = map.Apply(new Pt(i.Rect.MinU, i.Rect.MinV));
                    Pt hi = map.Apply(new Pt(i.Rect.MaxU, i.Rect.MaxV));
                    // Two corners are mapped and reordered so Min ≤ Max whichever way the map
                    // runs.
                    return new ImagePrim(i.Path, new Rect(
                        Math.Min(lo.U, hi.U), Math.Min(lo.V, hi.V),
                        Math.Max(lo.U, hi.U), Math.Max(lo.V, hi.V)));

                // Reached only when the guard above fails.
                case ImagePrim:
                    problem = "the viewport is rotated on the sheet";
                    return null;

                default:
                    problem = "unknown primitive";
                    return null;
            }
        }

        private static double Turned(double degrees, double turn)
        {
            // C# % keeps the dividend's sign, so r lies in (-360, 360) before folding. 170 + 30
            // gives 200, which becomes -160; -190 becomes 170.
            double r = (degrees + turn) % 360;
            return r > 180 ? r - 360 : r <= -180 ? r + 360 : r;
        }
    }
}
