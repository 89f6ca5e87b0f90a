using System;
using System.Collections.Generic;
using RibbonLink.Core.Geometry;

namespace RibbonLink.Core.Auto
{
    // Where the run places its test cloud and text markups, and what text it writes.
    public static class AutoPlaces
    {
        // A square cloud whose side scales with the outline's size; successive indexes walk a grid so each mark stays
        // clear of the others.
        public static IReadOnlyList<Pt> Cloud(Rect outline, int index)
        {
            // The side is a tenth of the outline's shorter edge, but at least 0.05. For example, a
            // 2 by 1 outline gives a side of 0.1.
            double side = Math.Max(0.05, 0.1 * Math.Min(outline.MaxU - outline.MinU, outline.MaxV - outline.MinV));
            Pt at = Spot(outline, 0.3, 0.3, side, index);
            return new[] { at, new Pt(at.U + side, at.V), new Pt(at.U + side, at.V + side), new Pt(at.U, at.V + side) };
        }

        public static Pt Text(Rect outline, int index)
        {
            // This uses the same grid size as Cloud, but starts at 0.6 of the height instead of
            // 0.3.
            return Spot(outline, 0.3, 0.6, Math.Max(0.05, 0.1 * Math.Min(outline.MaxU - outline.MinU, outline.MaxV - outline.MinV)), index);
        }

        public static string TextOf(int index, bool sendDrawn)
        {
            return "Red Ribbon scripted run note " + (index + 1) + (sendDrawn ? string.Empty : " (Send Drawn Markups off)");
        }

        // A relative path is taken against the output folder.
        public static string Resolve(string outFolder, string path)
        {
            string given = path.Trim();
            return WinPath.GetFullPath(WinPath.IsPathRooted(given) ? given : WinPath.Combine(outFolder, given));
        }

        private static Pt Spot(Rect outline, double fu, double fv, double side, int index)
        {
            // A step of one and a half sides leaves a gap of half a side between marks.
            double step = 1.5 * side;
            double startU = outline.MinU + fu * (outline.MaxU - outline.MinU);
            double startV = outline.MinV + fv * (outline.MaxV - outline.MinV);
            // This counts the columns that fit before the right edge. With width 2, side 0.1,
            // startU 0.6 and step 0.15: (2 - 0.1 - 0.6) / 0.15 = 8.67, which floors to 8, so 9
            // columns. A quotient that lands exactly on a whole number yields one column fewer.
            int across = Math.Max(1, (int)Math.Floor((outline.MaxU - side - startU) / step - 1e-9) + 1);
            // Rows run downward from the start toward MinV.
            int down = Math.Max(1, (int)Math.Floor((startV - outline.MinV) / step - 1e-9) + 1);
            // A negative index is treated as 0. Indexes past the grid wrap around, so index
            // across*down reuses cell 0.
            int cell = Math.Max(0, index) % (across * down);
            return new Pt(startU + cell % across * step, startV - cell / across * step);
        }
    }
}
