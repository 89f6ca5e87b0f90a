using System;
using System.Globalization;
using System.Text;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.Publishing
{
    // Where an exported drawing set lands on disk and what its files are called.
    public static class PublishFiles
    {
        public const int MaxTitleChars = 80;

        // Where the export goes when nobody chose: the temp folder, under the add-in's own name.
        //
        // The named folder, with environment variables expanded, else the default when it is
        // blank or holds a character no path takes.
        public static string DefaultFolder(string tempPath) => WinPath.Combine(tempPath, "RibbonLink");

        public static string Folder(string chosen, string tempPath)
        {
            var asked = Environment.ExpandEnvironmentVariables((chosen ?? string.Empty).Trim());
            return asked.Length > 0 && asked.IndexOfAny(WinPath.InvalidPathChars()) < 0 ? asked : DefaultFolder(tempPath);
        }

        // The exported file's name: the model's title made safe for a file name and cut to
        // MaxTitleChars, "Sheets" where nothing is left, then the kind where one is given, then
        // the time of the export.
        public static string PdfName(string modelTitle, DateTimeOffset when, string kind = "")
        {
            // The model's .rvt extension comes off.
            var model = (modelTitle ?? string.Empty).Trim();
            if (model.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
                model = model.Substring(0, model.Length - 4);
            // What a file name may not carry is replaced with an underscore.
            var t = new StringBuilder();
            foreach (var ch in Names.Safe(model))
                t.Append(Array.IndexOf(WinPath.InvalidFileNameChars(), ch) < 0 && ch != '/'
                    ? ch : '_');
            var trimmed = t.ToString();
            if (trimmed.Length > MaxTitleChars)
            {
                var cut = char.IsHighSurrogate(trimmed[MaxTitleChars - 1]) ? MaxTitleChars - 1 : MaxTitleChars;
                trimmed = trimmed.Substring(0, cut).TrimEnd(' ', '.');
            }
            return (trimmed.Length == 0 ? "Sheets" : trimmed) + (kind.Length == 0 ? string.Empty : "-" + kind)
                + "-" + when.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        }

        // The manifest written beside the exported file.
        public static string ManifestPath(string pdf) =>
            WinPath.Combine(WinPath.GetDirectoryName(pdf) ?? string.Empty,
                WinPath.GetFileNameWithoutExtension(pdf) + ".ribbon-publish.json");

        public static string Manifest(Publish publish) =>
            publish.ToJson().ToString(Newtonsoft.Json.Formatting.Indented);
    }
}
