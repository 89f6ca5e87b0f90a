/*
 * Runs ribbon.exe in batch mode to list a PDF's pages into a temp folder, then finds and parses
 * the JSON file it wrote. Any failure returns null with a problem message. Success returns the
 * pages with an empty problem.
 */
using System.IO;
using System.Linq;
using System.Text;
using RibbonLink.Core.Batch;
using RibbonLink.Core.Linking;
using RibbonLink.Core.Localization;
using RibbonLink.Core.Publishing;

namespace RibbonLink.Pulling
{
    /// <summary>Has ribbon.exe list a PDF's pages, and reads the list it wrote.</summary>
    internal static class PagesReader
    {
        public static PdfPages Read(RibbonInstall install, string pdf, string temp, out string problem)
        {
            Directory.CreateDirectory(temp);
            BatchRun result = RibbonProcess.Run(install, RibbonBatch.Pages(pdf, temp), 60000);
            if (result.Problem != null) { problem = result.Problem; return null; }

            BatchReport report = BatchReport.Parse(result.Stdout);
            if (!report.Worked(result.ExitCode, out problem)) return null;

            // The batch report's single result is searched for an output ending in ".pages.json".
            // A relative path is taken as lying under temp. With no such output, the name
            // RibbonBatch.PagesFile expects is used instead.
            string output = report.Only?.Outputs.FirstOrDefault(o => o.EndsWith(".pages.json", System.StringComparison.OrdinalIgnoreCase));
            string file = output == null ? RibbonBatch.PagesFile(temp, pdf)
                                         : Path.IsPathRooted(output) ? output : Path.Combine(temp, output);
            PdfPages pages = File.Exists(file) ? PdfPages.Parse(File.ReadAllText(file, Encoding.UTF8)) : null;
            // A missing file, content that does not parse, and a list with zero pages all end in
            // this same problem.
            if (pages == null || pages.Pages.Count == 0) { problem = L.T("ribbon.exe found no pages in it"); return null; }
            problem = string.Empty;
            return pages;
        }
    }
}
