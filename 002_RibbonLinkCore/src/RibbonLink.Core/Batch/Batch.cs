using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using RibbonLink.Core.Localization;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.Batch
{
    /// <summary>Which batch command, with which fixed arguments.</summary>
    public sealed record BatchCall(string Op, IReadOnlyList<string> Args)
    {
        /// <summary>The command line as ribbon.exe receives it, every argument quoted by
        /// the argv rule its parser reads back.</summary>
        public string CommandLine
        {
            get
            {
                var sb = new StringBuilder("batch ").Append(Op);
                foreach (var arg in Args)
                    sb.Append(' ').Append(RibbonBatch.Quote(arg));
                return sb.ToString();
            }
        }
    }

    /// <summary>The batch commands' grammar and the paths they leave behind.</summary>
    public static class RibbonBatch
    {
        /// <summary>Write the marks of a PDF to `<out>/<name>.revit.jsonl`, optionally
        /// from a markups file and with a manifest.</summary>
        public static BatchCall Marks(string pdf, string outDir, string? markups = null, string? manifest = null)
        {
            var args = new List<string> { pdf };
            if (markups != null) { args.Add("--markups"); args.Add(markups); }
            if (manifest != null) { args.Add("--manifest"); args.Add(manifest); }
            args.Add("--out");
            args.Add(outDir);
            return new BatchCall("revit-marks", args);
        }

        /// <summary>Apply a review file to the PDF in place.</summary>
        public static BatchCall Review(string pdf, string reviewFile) =>
            new BatchCall("revit-review", new[] { pdf, "--review", reviewFile, "--in-place" });

        /// <summary>Render every page and write `<name>.pages.json` into the output
        /// folder.</summary>
        public static BatchCall Pages(string pdf, string outDir) =>
            new BatchCall("revit-pages", new[] { pdf, "--out", outDir });

        /// <summary>Link the PDF against a manifest, rewriting the manifest in place.</summary>
        public static BatchCall Link(string pdf, string manifest) =>
            new BatchCall("revit-link",
                new[] { pdf, "--manifest", manifest, "--in-place" });

        /// <summary>Measure a report.</summary>
        public static BatchCall Measure(string report) =>
            new BatchCall("revit-measure", new[] { report });

        /// <summary>Reads "from N of M page(s) linked" out of a completion message. Both
        /// counts are 0 when the message carries no such clause, which a caller must treat
        /// as unknown, not as "zero of zero".</summary>
        public static bool PagesLinked(string? message, out int linked, out int pages)
        {
            // Both outs are zeroed first so every false return leaves them defined.
            linked = 0;
            pages = 0;
            // A null message matches nothing and returns false. NumberStyles.None rejects signs
            // and spaces, and a count too big for int makes TryParse fail, so the method returns
            // false.
            var match = Regex.Match(message ?? string.Empty, @"from (\d+) of (\d+) page\(s\) linked");
            return match.Success
                && int.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out linked)
                && int.TryParse(match.Groups[2].Value, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out pages);
        }

        /// <summary>Where `revit-marks` put one PDF's marks file.</summary>
        public static string MarksFile(string outDir, string pdf) =>
            WinPath.Combine(outDir, WinPath.GetFileNameWithoutExtension(pdf) + ".revit.jsonl");

        /// <summary>Where `revit-pages` put one PDF's page-geometry file.</summary>
        public static string PagesFile(string outDir, string pdf) =>
            WinPath.Combine(outDir, WinPath.GetFileNameWithoutExtension(pdf) + ".pages.json");

        /// <summary>The MSVCRT argv-quoting rule, the exact inverse of the command-line
        /// parser on the other side.</summary>
        public static string Quote(string arg)
        {
            // An empty argument must still be quoted, or it would vanish from argv. Backslashes
            // alone do not force quoting, since they are literal unless a quote follows them.
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
                return arg;
            var sb = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in arg)
            {
                // Backslashes are counted, not written, because how many to emit depends on
                // whether a quote comes next.
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // Before a quote, each pending backslash is doubled and one more escapes the
                    // quote. For example, `a\"b` becomes `"a\\\"b"`.
                    sb.Append('\\', backslashes * 2 + 1).Append('"');
                    backslashes = 0;
                    continue;
                }
                // Before any other character, backslashes are literal and are copied as they are.
                sb.Append('\\', backslashes).Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so the closing quote is not escaped. For example,
            // `C:\my dir\` becomes `"C:\my dir\\"`.
            sb.Append('\\', backslashes * 2).Append('"');
            return sb.ToString();
        }
    }

    /// <summary>One `file` line of the NDJSON a batch run answers with.</summary>
    public sealed record BatchFile(string File, string Status, IReadOnlyList<string> Outputs, string Message)
    {
        /// <summary>Only "ok" and "unchanged" count as success.</summary>
        public bool Succeeded => Status is "ok" or "unchanged";
    }

    /// <summary>
    /// Failed stays 0 when no summary line was seen, so check HasSummary before trusting it.
    /// </summary>
    public sealed record BatchReport(IReadOnlyList<BatchFile> Files, bool HasSummary, int Failed)
    {
        /// <summary>Every `file` object then the `summary`. A line that is not a JSON
        /// object is skipped rather than thrown.</summary>
        public static BatchReport Parse(string stdout)
        {
            var files = new List<BatchFile>();
            var hasSummary = false;
            var failed = 0;
            foreach (var raw in stdout.Split('\n'))
            {
                var line = raw.Trim();
                // Blank lines and plain text output are dropped before parsing. Only a line
                // opening with '{' can be an object.
                if (line.Length == 0 || line[0] != '{')
                    continue;
                if (!(J.Parse(line) is JObject obj))
                    continue;
                var type = J.Str(obj, "event");
                if (type == "file")
                    files.Add(new BatchFile(
                        J.Str(obj, "file") ?? string.Empty,
                        J.Str(obj, "status") ?? "failed",
                        J.Strings(obj, "outputs"),
                        J.Str(obj, "message") ?? string.Empty));
                else if (type == "summary")
                {
                    hasSummary = true;
                    // A missing count reads as 0. If several summary lines arrive, the last one
                    // wins.
                    failed = J.U32(obj, "failed").GetValueOrDefault();
                }
            }
            return new BatchReport(files, hasSummary, failed);
        }

        /// <summary>The first file line, or null when there is none.</summary>
        public BatchFile? Only => Files.Count > 0 ? Files[0] : null;

        /// <summary>Did the run succeed? An exit code of 0 with a failed file is still a
        /// failure. `problem` is the sentence to show the user.</summary>
        public bool Worked(int exitCode, out string problem)
        {
            var only = Only;
            // Hard failures are checked first. The file's own message is preferred over the bare
            // exit code.
            if (exitCode != 0 || Failed > 0 || (only != null && only.Status == "failed"))
            {
                problem = only != null && only.Message.Length > 0
                    ? only.Message
                    : L.F("ribbon.exe exited with code {code}", ("code", exitCode));
                return false;
            }
            // A zero exit with no file line is still a failure.
            if (only == null)
            {
                problem = L.T("ribbon.exe printed no result for the file");
                return false;
            }
            // Skipped is tested before Succeeded so it gets its own wording rather than the raw
            // status.
            if (only.Status == "skipped")
            {
                problem = only.Message.Length > 0 ? only.Message : L.T("skipped");
                return false;
            }
            if (!only.Succeeded)
            {
                problem = only.Message.Length > 0 ? only.Message : only.Status;
                return false;
            }
            problem = string.Empty;
            return true;
        }
    }
}
