using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.Measuring
{
    /// <summary>
    /// Measure Link's export report, written to disk beside the PDFs, one folder per run.
    /// For each sheet it holds the outline in sheet units, the markers drawn on it, the
    /// fill and the viewports, next to the export settings and the checks that were run.
    /// </summary>
    public sealed record MeasureReport(
        int V,
        string Revit,
        string Model,
        string When,
        MeasureExport Export,
        IReadOnlyList<MeasureSheet> Sheets,
        MeasureBatch Batch,
        MeasureDirectContext DirectContext3D,
        IReadOnlyList<string> Notes)
    {
        /// <summary>
        /// Parse reads a missing "v" as this same version.
        /// </summary>
        public const int Version = 1;

        /// <summary>The Revit build as Autodesk's display version with its service update,
        /// "25.3.2"; falls back to the version alone when no update number is given, and to
        /// empty when nothing is given.</summary>
        public static string RevitVersion(string version, string subVersion)
        {
            string v = (version ?? string.Empty).Trim();
            string s = (subVersion ?? string.Empty).Trim();
            // With no update number the version alone is returned, and that may be empty.
            if (s.Length == 0) return v;
            // "25" with "3.2" gives "25.3.2". "25" with "25.3.2" gives "25.3.2", since the update
            // already starts with the version. With no version, the update is returned as it is.
            if (v.Length > 0 && !s.StartsWith(v, StringComparison.Ordinal))
                return v + "." + s;
            return s;
        }

        /// <summary>A created-at stamp in UTC that sorts as text.</summary>
        public static string Stamp(DateTimeOffset when)
            => when.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                System.Globalization.CultureInfo.InvariantCulture);

        public JObject ToJson()
        {
            var o = new JObject
            {
                ["v"] = V,
                ["revit"] = Revit,
                ["model"] = Model,
                ["when"] = When,
                ["export"] = Export.ToJson(),
            };
            o["sheets"] = J.Of(Sheets, s => s.ToJson());
            // A missing batch or probe is written as an explicit JSON null, so the keys are always
            // present.
            o["batch"] = Batch != null ? (JToken)Batch.ToJson() : JValue.CreateNull();
            o["direct_context_3d"] = DirectContext3D != null
                ? (JToken)DirectContext3D.ToJson() : JValue.CreateNull();
            o["notes"] = J.Of(Notes);
            return o;
        }

        public string ToText() => ToJson().ToString(Newtonsoft.Json.Formatting.Indented);

        public static MeasureReport Parse(string text)
        {
            // Blank text, or JSON that is not an object, gives null instead of a report.
            if (string.IsNullOrWhiteSpace(text)
                || !(J.Parse(text) is JObject o)) return null;
            return new MeasureReport(
                (int)(J.Num(o, "v") ?? 1),
                J.Str(o, "revit") ?? string.Empty,
                J.Str(o, "model") ?? string.Empty,
                J.Str(o, "when") ?? string.Empty,
                MeasureExport.FromJson(o["export"]),
                J.ListOf(o, "sheets", MeasureSheet.FromJson),
                MeasureBatch.FromJson(o["batch"]),
                MeasureDirectContext.FromJson(o["direct_context_3d"]),
                J.Strings(o, "notes"));
        }
    }

    /// <summary>What the export wrote and where: three files in one folder.</summary>
    public static class MeasureFiles
    {
        public const string ReportName = "report.json";
        public const string RibbonReportName = "report.ribbon.json";
        public const string SummaryName = "summary.txt";

        /// <summary>The folder that holds one folder per run.</summary>
        public static string Root(string localAppData)
            => WinPath.Combine(localAppData, "Ribbon", "revit", "measure");

        /// <summary>One run's folder. Timestamps with seconds so two runs in a
        /// minute do not share one and the later stops over the earlier.</summary>
        public static string Folder(string localAppData, System.DateTimeOffset when)
            => WinPath.Combine(Root(localAppData),
                when.ToString("yyyyMMdd-HHmmss",
                    System.Globalization.CultureInfo.InvariantCulture));

        /// <summary>A file name for each sheet number, with characters a file name cannot
        /// hold replaced, two distinct numbers given the same name never colliding.</summary>
        public static System.Collections.Generic.IReadOnlyList<string> PdfStems(
            System.Collections.Generic.IReadOnlyList<string> numbers)
        {
            var used = new System.Collections.Generic.HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            var names = new System.Collections.Generic.List<string>();
            foreach (var number in numbers)
            {
                var stem = new System.Text.StringBuilder();
                // A slash is replaced along with WinPath's invalid characters.
                foreach (char c in number ?? string.Empty)
                    stem.Append(Array.IndexOf(WinPath.InvalidFileNameChars(), c) >= 0
                        || c == '/' ? '_' : c);
                // Windows drops trailing dots from file names, so they are trimmed to keep the
                // stem the same as the name on disk.
                string name = stem.ToString().Trim().TrimEnd('.');
                // A null number, or one of only spaces and dots, becomes "sheet".
                if (name.Length == 0) name = "sheet";
                string unique = name;
                // Names are compared ignoring case, as Windows file names are. "A1", "a1", "A1"
                // give "A1", "a1-2", "A1-3". The result keeps the input's count and order.
                for (int n = 2; !used.Add(unique); n++)
                    unique = name + "-" + n.ToString(
                        System.Globalization.CultureInfo.InvariantCulture);
                names.Add(unique);
            }
            return names;
        }
    }

    /// <summary>
    /// What the log shows about an export: what the Ribbon copy says when it read
    /// the PDFs, and otherwise what Revit did and why the page sizes were never
    /// read.
    /// </summary>
    public static class MeasureSummary
    {
        /// <summary>PDF points per foot, at 72 points per inch.</summary>
        const double PointsPerFoot = 864.0;

        /// <summary>What to say about each sheet when the PDFs could not be read.</summary>
        public static IReadOnlyList<string> Fallback(MeasureReport report, string reason)
        {
            var lines = new List<string>
            {
                "Red Ribbon couldn't read the PDFs: "
                    + reason.Trim().TrimEnd('.'),
                "Revit " + report.Revit + ", " + report.Model + ": "
                    + report.Sheets.Count + (report.Sheets.Count == 1 ? " sheet"
                        : " sheets") + " exported at "
                    + report.Export.Zoom.ToString(
                        System.Globalization.CultureInfo.InvariantCulture)
                    + " percent, paper " + report.Export.Paper + ", placement "
                    + report.Export.Placement
                    + ". The page sizes were not read.",
            };
            foreach (var sheet in report.Sheets)
                lines.Add(SheetLine(sheet));
            lines.AddRange(Extras(report));
            return lines;
        }

        /// <summary>What the report holds beside the PDF readback.</summary>
        public static IReadOnlyList<string> Extras(MeasureReport report)
        {
            var lines = new List<string>();
            // A null batch means the timing was not run. MeasureBatch.Lines is how many lines it
            // would have drawn.
            if (report.Batch == null)
                lines.Add("The timing of " + MeasureBatch.Lines
                    + " detail lines was not run.");
            else
                lines.Add(report.Batch.Elements.ToString(
                        System.Globalization.CultureInfo.InvariantCulture)
                    + " detail lines: created in "
                    + report.Batch.CreateMs.ToString(
                        System.Globalization.CultureInfo.InvariantCulture)
                    + " ms, Regenerate took "
                    + report.Batch.RegenMs.ToString(
                        System.Globalization.CultureInfo.InvariantCulture) + " ms.");
            lines.Add(DirectContext(report.DirectContext3D));
            lines.AddRange(report.Notes);
            return lines;
        }

        /// <summary>What to show for the run: what the Ribbon copy said when it read
        /// the PDFs, what this copy knows otherwise.</summary>
        public static IReadOnlyList<string> Shown(
            MeasureReport report, IReadOnlyList<string> fromRibbon, string reason)
        {
            // reason is used only on this path and must then be non-null. Fallback drops a final
            // period from it.
            if (fromRibbon == null || fromRibbon.Count == 0)
                return Fallback(report, reason);
            // Lines from the Ribbon copy replace the per-sheet lines, but Extras follow either
            // way, so batch timing, the DirectContext3D line and the notes always appear.
            var lines = new List<string>(fromRibbon);
            lines.AddRange(Extras(report));
            return lines;
        }

        /// <summary>One sheet's line: its outline in feet and in points, and what the
        /// export wrote on it.</summary>
        public static string SheetLine(MeasureSheet sheet)
        {
            var c = System.Globalization.CultureInfo.InvariantCulture;
            var line = new System.Text.StringBuilder(sheet.Number);
            // TitleBlock must be non-null. An empty one is left out.
            if (sheet.TitleBlock.Length > 0)
                line.Append(" (").Append(sheet.TitleBlock).Append(')');
            // Width and height are in feet. At 864 points per foot, a 2.75 ft width expects a 2376
            // pt page.
            line.Append(": outline ")
                .Append(sheet.Outline.Width.ToString("0.00", c)).Append(" x ")
                .Append(sheet.Outline.Height.ToString("0.00", c)).Append(" ft from (")
                .Append(sheet.Outline.MinU.ToString("0.00", c)).Append(", ")
                .Append(sheet.Outline.MinV.ToString("0.00", c))
                .Append("), a page of ").Append((sheet.Outline.Width * PointsPerFoot)
                    .ToString("0", c)).Append(" x ")
                .Append((sheet.Outline.Height * PointsPerFoot).ToString("0", c))
                .Append(" pt expected; ");

            if (sheet.Markers.Count == 0)
                line.Append("no markers drawn");
            else
                line.Append(sheet.Markers.Count.ToString(c))
                    .Append(sheet.Markers.Count == 1 ? " marker" : " markers")
                    .Append(" drawn");

            if (sheet.Fill == null)
                line.Append(", no transparency fill");
            else
            {
                line.Append(", transparency fill ")
                    .Append(sheet.Fill.Transparency.ToString(c)).Append(" percent");
                // A picture fill has no read-back. Other fills show the read-back, or "nothing"
                // when none came.
                if (sheet.Fill.Kind == MeasureFill.Image)
                    line.Append(" as a picture");
                else
                    line.Append(" (read back ")
                        .Append(sheet.Fill.ReadBack.HasValue
                            ? sheet.Fill.ReadBack.Value.ToString(c) : "nothing").Append(')');
            }

            // Regions are counted over all viewports together.
            int regions = 0;
            foreach (var viewport in sheet.Viewports) regions += viewport.Regions.Count;
            line.Append(", ").Append(sheet.Viewports.Count.ToString(c))
                .Append(sheet.Viewports.Count == 1 ? " viewport" : " viewports")
                .Append(" with ").Append(regions.ToString(c))
                .Append(regions == 1 ? " region" : " regions")
                .Append(", PDF ").Append(sheet.Pdf);
            if (sheet.Errors.Count > 0)
                line.Append(". Problems: ").Append(string.Join(" ", sheet.Errors));
            return line.ToString();
        }

        /// <summary>One line on the DirectContext3D check: not checked (off a sheet),
        /// checked and it drew, checked and it did not.</summary>
        static string DirectContext(MeasureDirectContext probe)
        {
            // A null probe means the check never ran.
            if (probe == null) return "DirectContext3D was not checked.";
            // The views asked about are reported in every case.
            string asked = probe.Asked.Count == 0 ? "no view" : string.Join(", ", probe.Asked);
            // Sheet has three states: true drew, false did not, and null means no sheet was active
            // to check.
            if (probe.Sheet == true)
                return "DirectContext3D drew on a sheet (it was asked about " + asked + ").";
            if (probe.Sheet == false)
                return "DirectContext3D did not draw on a sheet (it was asked about " + asked
                    + ").";
            return "DirectContext3D was not checked on a sheet (it was asked about " + asked
                + ").";
        }
    }

    /// <summary>
    /// When the DirectContext3D check is done and what it found, decided here so
    /// that the rules can be used without Revit. A sheet that is the active view
    /// gets a longer wait than any other view.
    /// </summary>
    public static class MeasureProbeRules
    {
        /// <summary>How long to wait for a sheet to become the active view.</summary>
        public static readonly TimeSpan GiveUp = TimeSpan.FromSeconds(3);

        /// <summary>How long to wait when the active view is not a sheet (or unknown):
        /// long enough for one stray idle, short enough not to idle the adapter's
        /// whole window on a check that can never finish.</summary>
        public static readonly TimeSpan GiveUpOffSheet = TimeSpan.FromSeconds(1.5);

        /// <param name="activeIsSheet">whether the active view is a sheet.</param>
        /// <param name="sheetRendered">a server drew while a sheet was active.</param>
        /// <param name="elapsed">how long the check has waited.</param>
        public static bool Finished(bool activeIsSheet, bool sheetRendered, TimeSpan elapsed)
            => (activeIsSheet && sheetRendered) || elapsed >= (activeIsSheet
                ? GiveUp : GiveUpOffSheet);

        /// <summary>The check as the report has it: not
        /// checked (null) when there was no sheet to ask about, otherwise what the
        /// server drew; the views it was asked about are always reported.</summary>
        public static MeasureDirectContext Result(
            bool activeIsSheet, bool sheetRendered, IReadOnlyList<string> asked)
            => new MeasureDirectContext(activeIsSheet ? (bool?)sheetRendered : null, asked);

        /// <summary>What the check means for the report. Null (nothing to say) when
        /// a server drew on a sheet.</summary>
        public static string Note(
            bool activeIsSheet, bool sheetRendered, string activeViewType,
            IReadOnlyList<string> asked, string problem)
        {
            // A problem is reported whatever was drawn and wherever.
            if (problem != null)
                return "DirectContext3D was not checked: " + problem;
            // Off a sheet, sheetRendered is never consulted.
            if (!activeIsSheet)
                return "DirectContext3D was not checked on a sheet because the active view "
                    + "was a " + activeViewType
                    + ". Open a sheet and run Measure Link again to check it.";
            // A render on a sheet leaves nothing to report.
            if (sheetRendered) return null;
            // GiveUp is printed rounded to whole seconds, so a fractional GiveUp would show
            // rounded. asked must not be null.
            return "A DirectContext3D server was active while a sheet was the active view, "
                + "but Revit did not call RenderScene for the sheet within "
                + GiveUp.TotalSeconds.ToString("0",
                    System.Globalization.CultureInfo.InvariantCulture)
                + " seconds"
                + (asked.Contains("DrawingSheet")
                    ? " (it did ask CanExecute about DrawingSheet)." : " (it was not even "
                        + "asked about DrawingSheet).");
        }
    }
}
