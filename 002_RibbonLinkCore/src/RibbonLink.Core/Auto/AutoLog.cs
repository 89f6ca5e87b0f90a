using System;
using System.Globalization;
using System.Text;

namespace RibbonLink.Core.Auto
{
    // The run's two records: every step in order with its verdict, and the answer given to each dialog.
    public static class AutoLog
    {
        public const string Ok = "ok";

        // One line per step: the time, the step, and the verdict - "ok", or "failed: " and the reason given
        public static string Step(DateTimeOffset at, string step, StepResult result)
        {
            // A null reason still logs "failed: " with nothing after it, because OneLine turns
            // null into empty.
            return Time(at) + "\t" + OneLine(step) + "\t" + (result.State == StepState.Failed ? "failed: " + OneLine(result.Reason) : Ok);
        }

        // One line per problem the run carries: what it broke on, and in what words
        public static string Problem(DateTimeOffset at, AutoProblem problem)
        {
            // Problems use the same failed form as steps, so the two kinds of line read alike.
            return Step(at, problem.Step, StepResult.Failed(problem.Reason));
        }

        // One line per dialog; one left unanswered is recorded too
        public static string Dialog(DateTimeOffset at, AutoDialogKind kind, string id, string message, int? answer)
        {
            return Time(at) + "\t" + kind + "\t" + OneLine(id) + "\t" + (answer.HasValue
                ? "answered " + answer.Value.ToString(CultureInfo.InvariantCulture) : "unanswered") + "\t" + OneLine(message);
        }

        public static string Time(DateTimeOffset at)
        {
            // The fixed pattern and invariant culture keep the stamp the same on any machine. The
            // offset is not written.
            return at.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        // Line breaks and tabs become spaces, so a text stays within one field of one line
        public static string OneLine(string text)
        {
            StringBuilder sb = new StringBuilder();
            string from = text ?? string.Empty;
            for (int i = 0; i < from.Length; i++)
            {
                char c = from[i];
                sb.Append(c == '\r' || c == '\n' || c == '\t' ? ' ' : c);
            }
            // Trimming after the replacement removes leading and trailing breaks. A "\r\n" inside
            // the text becomes two spaces.
            return sb.ToString().Trim();
        }
    }
}
