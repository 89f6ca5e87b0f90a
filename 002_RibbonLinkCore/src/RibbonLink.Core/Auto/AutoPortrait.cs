using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RibbonLink.Core.Geometry;

namespace RibbonLink.Core.Auto
{
    // The portrait title block: its fixed names, its 8.5 by 11 inch
    // outline (0.7083... by 0.9166... feet), and the report of a run.
    public static class AutoPortrait
    {
        // The family's own name, and its file name (the family's name plus
        // .rfa).
        public const string FamilyName = "Ribbon Portrait 8.5x11";
        public const string FileName = FamilyName + ".rfa";
        // What happened to each element the view came with.
        public const string Removed = "removed";
        public const string Moved = "moved";
        public const string Refused = "refused";
        /// <summary>
        /// Lengths here are in feet, so this is about 0.0012 inch; SideOf treats a change no bigger
        /// than this as none.
        /// </summary>
        private const double AxisTolerance = 0.0001;
        // The template it is based on, and the sheet's own fixed names.
        public const string TemplateFile = "New Size.rft";
        public const string SheetNumber = "RV-P1";
        public const string SheetName = "Portrait test";
        public const double WidthInches = 8.5;
        public const double HeightInches = 11;
        // How many leftovers Biggest returns unless told otherwise.
        public const int MaxLeftovers = 100;
        private const int SummaryLeftovers = 5;
        private const double InchesPerFoot = 12.0;
        private const double MarkInches = 1.0;
        // 8.5 and 11 inches, in internal feet.
        public static double WidthFeet => WidthInches / InchesPerFoot;
        public static double HeightFeet => HeightInches / InchesPerFoot;

        // The six lines of the title block: the outline rectangle on the
        // edges (bottom, right, top, left), then a small mark one inch in
        // from the bottom-left corner, one inch up and one inch across.
        public static IReadOnlyList<AutoSegment> Segments()
        {
            double w = WidthFeet, h = HeightFeet;
            // The mark sits one inch (0.0833 feet) in from both edges, and each stroke is one inch
            // long, ending at two inches (0.1667 feet).
            double m = MarkInches / InchesPerFoot;
            double s = 2 * m;
            return new[]
            {
                new AutoSegment(0, 0, w, 0),
                new AutoSegment(w, 0, w, h),
                new AutoSegment(w, h, 0, h),
                new AutoSegment(0, h, 0, 0),
                new AutoSegment(m, m, m, s),
                new AutoSegment(m, m, s, m),
            };
        }

        // Where the template can be found, in order: under the given family
        // template folder, if any, then under this release's shared family
        // templates, imperial first; each path only once.
        public static IReadOnlyList<string> TemplateCandidates(
            string familyTemplatePath, string programData, string version)
        {
            var found = new List<string>();

            void Add(string root)
            {
                string path = WinPath.Combine(root, "Titleblocks", TemplateFile);
                // The check ignores case, so Windows paths that differ only in case count as one.
                // A family template folder that is itself the shared English-Imperial one is then
                // listed only once.
                if (!found.Exists(f => string.Equals(
                    f, path, StringComparison.OrdinalIgnoreCase)))
                {
                    found.Add(path);
                }
            }

            // Blank or whitespace-only folders are skipped, and surrounding spaces are trimmed
            // before joining.
            if (!string.IsNullOrWhiteSpace(familyTemplatePath))
            {
                Add(familyTemplatePath.Trim());
            }
            string shared = WinPath.Combine(
                programData, "Autodesk", "RVT " + version, "Family Templates");
            Add(WinPath.Combine(shared, "English-Imperial"));
            Add(WinPath.Combine(shared, "English"));
            return found;
        }

        // Which side of the outline a line sits on, from its two ends and
        // the outline's center: an index into Sides, or -1 when the line is
        // neither horizontal nor vertical within the tolerance.
        public static int SideOf(double x1, double y1, double x2, double y2,
            double centerX, double centerY)
        {
            double dx = Math.Abs(x2 - x1), dy = Math.Abs(y2 - y1);
            // A horizontal line must also be longer than the tolerance, so a near point answers
            // -1, as a diagonal does. A line exactly on the center goes to top (2) or right (1),
            // matching the Sides order bottom, right, top, left.
            if (dy <= AxisTolerance && dx > AxisTolerance)
            {
                return (y1 + y2) / 2.0 < centerY ? 0 : 2;
            }
            if (dx <= AxisTolerance && dy > AxisTolerance)
            {
                return (x1 + x2) / 2.0 < centerX ? 3 : 1;
            }
            return -1;
        }

        // A portrait is taller than wide.
        public static bool IsPortrait(Rect outline) => outline.Height > outline.Width;

        // The outline in inches, width by height.
        public static string Inches(Rect outline)
        {
            // This writes up to two decimals, with a dot as separator in any culture: 0.70833 by
            // 0.91667 feet gives "8.5 x 11".
            return (outline.Width * InchesPerFoot).ToString(
                    "0.##", CultureInfo.InvariantCulture)
                + " x " + (outline.Height * InchesPerFoot).ToString(
                    "0.##", CultureInfo.InvariantCulture);
        }

        // One plain line on what is left in the template's view, naming the
        // biggest few; empty when nothing is left.
        public static string LeftoverSummary(AutoPortraitDraw draw)
        {
            // Emptiness goes by LeftoverCount, not by the length of Leftovers.
            if (draw.LeftoverCount == 0)
            {
                return string.Empty;
            }
            var parts = new List<string>();
            foreach (AutoLeftover e in Biggest(draw.Leftovers, SummaryLeftovers))
            {
                parts.Add(e.Kind + (e.Box.HasValue
                    ? " " + Inches(e.Box.Value) + " in"
                    : string.Empty));
            }
            return draw.LeftoverCount + (draw.LeftoverCount == 1
                    ? " element is" : " elements are")
                + " left in the template's view (" + draw.Refused
                + " refused deleting and moving); the biggest: "
                + string.Join(", ", parts);
        }

        // Biggest first, at most the given count; leftovers without a box
        // come last.
        public static List<AutoLeftover> Biggest(
            IEnumerable<AutoLeftover> leftovers, int count = MaxLeftovers)
        {
            // Boxless leftovers rank at -1, below any box. The sort is stable, so equal areas keep
            // their input order. A count of zero or less gives an empty list.
            return leftovers.OrderByDescending(Area).Take(count).ToList();
        }

        private static double Area(AutoLeftover e) =>
            e.Box.HasValue
                ? e.Box.Value.Width * e.Box.Value.Height
                : -1;

        // The whole report as indented JSON, ending in a newline.
        public static string Json(AutoPortraitReport r)
        {
            var actions = new JArray();
            foreach (AutoClearAction a in r.Draw.Actions)
            {
                actions.Add(new JObject
                {
                    ["kind"] = a.Kind,
                    ["id"] = a.Id,
                    ["action"] = a.Action,
                    ["note"] = a.Note,
                });
            }
            var leftovers = new JArray();
            foreach (AutoLeftover e in r.Draw.Leftovers)
            {
                var item = new JObject
                {
                    ["kind"] = e.Kind,
                    ["category"] = e.Category,
                    ["id"] = e.Id,
                };
                if (e.Box.HasValue)
                {
                    Rect b = e.Box.Value;
                    item["box"] = new JArray(b.MinU, b.MinV, b.MaxU, b.MaxV);
                    item["width"] = b.Width;
                    item["height"] = b.Height;
                }
                else
                {
                    // The box key is always written, as null when there is no box; width and
                    // height appear only with a box.
                    item["box"] = JValue.CreateNull();
                }
                leftovers.Add(item);
            }
            var o = new JObject
            {
                ["uid"] = r.Uid,
                ["number"] = r.Number,
                ["name"] = r.Name,
                ["outline"] = new JArray(
                    r.Outline.MinU, r.Outline.MinV, r.Outline.MaxU, r.Outline.MaxV),
                ["width"] = r.Outline.Width,
                ["height"] = r.Outline.Height,
                ["portrait"] = IsPortrait(r.Outline),
                ["titleBlock"] = r.TitleBlock,
                ["rfa"] = r.Rfa,
                ["template"] = r.Template,
                ["reused"] = r.Reused,
                ["view"] = r.Draw.View,
                ["cleared"] = new JObject
                {
                    [AutoPortrait.Removed] = r.Draw.Removed,
                    [AutoPortrait.Moved] = r.Draw.Moved,
                    [AutoPortrait.Refused] = r.Draw.Refused,
                },
                ["actions"] = actions,
                ["leftoverCount"] = r.Draw.LeftoverCount,
                ["leftovers"] = leftovers,
            };
            // The trailing newline is always a bare \n.
            return o.ToString(Formatting.Indented) + "\n";
        }

        // The names of the sides SideOf answers with, by index.
        public static readonly IReadOnlyList<string> Sides =
            new[] { "bottom", "right", "top", "left" };
    }

    // One source row: the PDF, its markups, and whether it is usable.
    public sealed record AutoSourceRow(string Pdf, string Markups, bool Ok, string Problem);
}
