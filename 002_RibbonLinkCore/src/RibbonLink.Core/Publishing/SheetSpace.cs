using System;
using System.Globalization;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Linking;

namespace RibbonLink.Core.Publishing
{
    public static class SheetSpace
    {
        // The sheet's feet are scaled into page points and shifted so that the outline's
        // lower-left corner sits at zero:
        //
        //   page.x = (foot.x - outline.min.x) * 864
        //   page.y = (foot.y - outline.min.y) * 864
        //
        // 864 is 72 pt an inch times 12 inches a foot.
        public const double PaperStepPt = 9.0;
        public const double PaperSlackPt = 1.0;
        public const double OutlineSlackFt = 0.020833333333333332;

        /// <summary>
        /// For an outline from (1, 2), the shift is (-864, -1728).
        /// </summary>
        public static Affine2 ToPage(Rect outline) =>
            new Affine2(864, 0, 0, 864, -864 * outline.MinU, -864 * outline.MinV);

        // True when a box has four finite sides and an area.
        public static bool UsableBox(Rect box) =>
            IsFinite(box.MinU) && IsFinite(box.MinV) && IsFinite(box.MaxU) && IsFinite(box.MaxV)
            && box.Width > 0 && box.Height > 0;

        // A page is paper when both its sides lie on the grid of whole paper steps.
        public static bool IsPaper(double w, double h) => OnTheGrid(w) && OnTheGrid(h);

        // The placement of the sheet on its exported page, and a note on how it was placed. A page
        // that is paper takes the sheet at 864 pt a foot; any other page has the sheet fitted to
        // it; with no usable box, or no usable outline on a page that is not paper, the sheet's
        // lower-left corner is taken as the page's.
        public static Affine2 ToPage(Rect outline, Rect? box, int rotate, out string note)
        {
            note = null;
            if (box is null || !UsableBox(box.Value))
            {
                note = "the exported page's box is not known, so the sheet's lower-left corner is taken as the page's";
                // This fallback skips the page's rotation and box corner.
                return ToPage(outline);
            }
            var b = box.Value;
            rotate = PdfPages.Normalize(rotate);
            bool turned = rotate == 90 || rotate == 270;
            // For a page turned by 90 or 270 the box's sides are swapped, so the paper test and
            // the fit see the page upright; the box's own sides go to Turned later.
            double w = turned ? b.Height : b.Width, h = turned ? b.Width : b.Height;
            // A NaN side fails the "> 0" tests, so it counts as no outline.
            bool have = outline.Width > 0 && outline.Height > 0 && IsFinite(outline.Width) && IsFinite(outline.Height);

            Affine2 upright;
            if (IsPaper(w, h))
            {
                upright = Paper(w, h);
                note = have ? PastPaper(outline, w, h) : "the sheet has no usable outline to check against the paper";
            }
            else if (have)
            {
                upright = SheetFit.Fit(outline, w, h);
                note = "the page is " + Num(w) + " x " + Num(h) + " pt, not paper at 864 pt a foot: the sheet is fitted to the page";
            }
            else
            {
                note = "the sheet has no usable outline, so its lower-left corner is taken as the page's";
                // Like the unusable box case, this skips rotation and box corner.
                return ToPage(outline);
            }
            // The upright placement is turned through the page's rotation and then moved to the
            // corner of the page's box.
            return SheetFit.Turned(upright, rotate, b.Width, b.Height).Then(Affine2.Translation(b.MinU, b.MinV));
        }

        // The placement on a page of w x h pt that is paper: 864 pt a foot, with the page's
        // difference from the whole number of paper steps split evenly on both sides.
        internal static Affine2 Paper(double w, double h)
        {
            // The sheet's zero, not the outline's corner, lands on the paper. For w = 612.4, 68
            // steps make 612, so x shifts by 0.2 pt.
            double pt = 864;
            return new Affine2(
                pt, 0, 0, pt,
                w / 2 - PaperSteps(w) * PaperStepPt / 2,
                h / 2 - PaperSteps(h) * PaperStepPt / 2);
        }

        // How far, in feet, the sheet's outline reaches past the paper it is placed on; nothing
        // is said within OutlineSlackFt (a quarter inch).
        public static string PastPaper(Rect outline, double w, double h)
        {
            double pt = 864;
            // The paper's sides in feet, to compare with the outline.
            double pw = PaperSteps(w) * PaperStepPt / pt, ph = PaperSteps(h) * PaperStepPt / pt;
            double past = Math.Max(Math.Max(-outline.MinU, -outline.MinV), Math.Max(
                outline.MaxU - pw, outline.MaxV - ph));
            // A NaN overreach fails the comparison and gives no note.
            return !(past > OutlineSlackFt) ? null
                : "the sheet's outline reaches " + past.ToString("0.###", CultureInfo.InvariantCulture)
                    + " ft past the paper (" + Num(pw * pt) + " x " + Num(ph * pt)
                    + " pt); the paper, not the outline, places the sheet";
        }

        static double PaperSteps(double side) => Math.Round(side / PaperStepPt, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Paper is at least one step less the slack (8 pt) and within 1 pt of a whole step: 595 is
        /// 66 steps (594) and is paper; 842 is 94 steps (846), 4 pt off, and is not.
        /// </summary>
        static bool OnTheGrid(double side) =>
            side >= PaperStepPt * 1 - PaperSlackPt
            && Math.Abs(side - PaperSteps(side) * PaperStepPt) <= PaperSlackPt;

        static bool IsFinite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

        static string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
