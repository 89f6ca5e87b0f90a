using System;
using System.Collections.Generic;
using RibbonLink.Core.Geometry;

namespace RibbonLink.Core.Measuring
{
    /// <summary>
    /// The positions and sizes of the markers and the fill drawn when measuring a sheet outline.
    /// </summary>
    public static class MeasureMarkers
    {
        /// <summary>The longer marker leg, in feet.</summary>
        public const double Long = 0.4173;

        /// <summary>The shorter marker leg, in feet.</summary>
        public const double Short = 0.2919;

        /// <summary>The fill's transparency.</summary>
        public const int FillTransparency = 50;

        /// <summary>
        /// Two markers: one at the centre of the outline, and one a tenth of the way in from its
        /// lower corner with its legs swapped.
        /// </summary>
        public static IReadOnlyList<MarkerL> For(Rect outline)
        {
            // The centre marker has its long leg along u; the corner marker below swaps the legs.
            var centre = Corner((outline.MinU + outline.MaxU) / 2, (outline.MinV + outline.MaxV) / 2, Long, Short);
            var shortOfCorner = Corner(outline.MinU + 0.1 * outline.Width, outline.MinV + 0.1 * outline.Height, Short, Long);
            return new[] { centre, shortOfCorner };
        }

        /// <summary>
        /// A box one box length in from the right edge of the outline, starting a tenth of the
        /// outline's height below its top.
        /// </summary>
        public static Rect FillBox(Rect outline)
        {
            // Capped by the outline's size. For example, a 10 by 4 outline gives length min(0.5,
            // 1.5) = 0.5 and depth min(0.25, 0.4) = 0.25.
            double length = System.Math.Min(0.5, 0.15 * outline.Width);
            double depth = System.Math.Min(0.25, 0.1 * outline.Height);
            // Measured up from MinV, a tenth of the height in.
            double top = outline.MinV + 0.1 * outline.Height;
            // With length 0.5, the box spans u from MaxU - 1.0 to MaxU - 0.5, so its right edge is
            // one length in from the outline's right edge.
            return new Rect(Round(outline.MaxU - 2 * length), Round(top), Round(outline.MaxU - length), Round(top + depth));
        }

        /// <summary>A corner at (u, v) with legs of the given lengths along u and v.</summary>
        private static MarkerL Corner(double u, double v, double legX, double legY) =>
            new MarkerL(new Pt(Round(u), Round(v)), new Pt(Round(u + legX), Round(v)), new Pt(Round(u), Round(v + legY)));

        /// <summary>Rounds a length in feet to six decimal places.</summary>
        private static double Round(double feet) => Math.Round(feet, 6);
    }
}
