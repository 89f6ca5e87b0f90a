using System.IO;
using System.Text;
using RibbonLink.Core.Pulling;

namespace RibbonLink.Core.DesignAutomation
{
    /// <summary>What the DA model-side apply reads and writes. These file names are the contract between
    /// the client (<see cref="DaJob"/>) and the engine-side job (<c>DaApplyModel</c>).</summary>
    public static class DaFiles
    {
        public const string ParamsFile = "params.json";
        public const string MarkupsFile = "markups.jsonl";
        public const string ReportFile = "report.json";

        /// <summary>The client's inputs as the engine reads them. When the inputs are missing or unreadable,
        /// the result carries the reason instead.</summary>
        public static DaInputs Read(string folder)
        {
            // params.json is checked before markups.jsonl is looked for, so when both are missing
            // or bad, only the params problem is reported.
            var parametersText = Text(folder, ParamsFile);
            if (parametersText == null) return DaInputs.Bad($"{ParamsFile} was not delivered to the work item");
            var parameters = DaParams.Parse(parametersText);
            if (!parameters.IsOk) return DaInputs.Bad(parameters.Problem);

            var markupsText = Text(folder, MarkupsFile);
            if (markupsText == null) return DaInputs.Bad($"{MarkupsFile} was not delivered to the work item");
            // An existing but empty markups file is not refused here; only a missing one is.
            return DaInputs.Ok(parameters.Value, MarksFile.Parse(markupsText));
        }

        /// <summary>
        /// UTF8Encoding(false) writes the report without a byte order mark.
        /// </summary>
        public static void WriteReport(string folder, DaReport report) =>
            File.WriteAllText(Path.Combine(folder, ReportFile), report.ToText(), new UTF8Encoding(false));

        /// <summary>Missing is a normal answer: null rather than an exception.</summary>
        private static string Text(string folder, string name)
        {
            var path = Path.Combine(folder, name);
            return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
        }
    }
}
