using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.DesignAutomation
{
    /// <summary>
    /// What the plugin wrote to its report: what it did, as Revit reported it.
    /// </summary>
    public sealed class DaReport
    {
        public const int MaxErrors = 40;

        public int Applied { get; set; }
        public int Failed { get; set; }
        public int Deleted { get; set; }
        public int Unchanged { get; set; }
        public int KeptNewer { get; set; }
        public bool Synced { get; set; }
        public string Revit { get; set; } = string.Empty;

        private readonly List<string> _errors = new();
        public IReadOnlyList<string> Errors => _errors;
        public int ErrorsDropped { get; private set; }

        /// <summary>Nothing in it says something didn't work.</summary>
        public bool IsClean => Failed == 0 && _errors.Count == 0 && ErrorsDropped == 0;

        /// <summary>
        /// Records one message, once, so the same mistake many times shows once.
        /// The list has a ceiling; what doesn't fit becomes a count at the end of it.
        /// </summary>
        public void AddError(string message)
        {
            // A null message counts as empty. Duplicates are compared after trimming.
            string text = (message ?? string.Empty).Trim();
            if (text.Length == 0 || _errors.Contains(text))
            {
                return;
            }

            // A message already kept is returned above and never counted here. Only new ones past
            // the 40th raise ErrorsDropped.
            if (_errors.Count >= MaxErrors)
            {
                ErrorsDropped++;
                return;
            }

            _errors.Add(text);
        }

        /// <summary>Records a number of marks that were reached and that did not apply.</summary>
        public void Fail(int count, string reason)
        {
            // A count of zero or less still adds one, so every recorded reason shows in Failed.
            Failed += Math.Max(count, 1);
            AddError(reason);
        }

        /// <summary>
        /// The model was not saved: whatever the pass thinks it applied or deleted failed instead.
        /// </summary>
        public void NotSaved(string reason)
        {
            // This must run before the zeroing. For example, Applied 5, Deleted 2 and Failed 1
            // become Failed 8 with Applied and Deleted at 0.
            Failed += Applied + Deleted;
            Applied = 0;
            Deleted = 0;
            Synced = false;
            AddError(reason);
        }

        public JObject ToJson()
        {
            JArray errors = new();
            foreach (string error in _errors)
            {
                errors.Add(error);
            }

            if (ErrorsDropped > 0)
            {
                // Kept as the last entry. Parse reads it back as an ordinary error with
                // ErrorsDropped at 0.
                errors.Add(@"and " + ErrorsDropped + @" more");
            }

            return new JObject
            {
                ["v"] = 1,
                ["applied"] = Applied,
                ["failed"] = Failed,
                ["deleted"] = Deleted,
                ["unchanged"] = Unchanged,
                ["kept_newer"] = KeptNewer,
                ["errors"] = errors,
                ["synced"] = Synced,
                ["revit"] = Revit,
            };
        }

        public string ToText() => ToJson().ToString(Formatting.Indented);

        /// <summary>
        /// What the report holds, read back. Null when there is none or it doesn't have the right shape.
        /// </summary>
        public static DaReport? Parse(string? json)
        {
            if (string.IsNullOrWhiteSpace(json) || J.Parse(json) is not JObject o)
            {
                return null;
            }

            DaReport report = new()
            {
                Applied = Count(o, "applied"),
                Failed = Count(o, "failed"),
                Deleted = Count(o, "deleted"),
                Unchanged = Count(o, "unchanged"),
                KeptNewer = Count(o, "kept_newer"),
                Synced = J.Bool(o, "synced"),
                Revit = J.Str(o, "revit") ?? string.Empty,
            };
            // Added directly, without AddError, so these are neither trimmed, merged nor capped.
            foreach (string error in J.Strings(o, "errors"))
            {
                report._errors.Add(error);
            }

            return report;
        }

        /// <summary>
        /// A missing or negative count reads as 0.
        /// </summary>
        private static int Count(JObject o, string key) => (int)Math.Max(0, J.Num(o, key) ?? 0);
    }
}
