using System;
using System.Globalization;
using Newtonsoft.Json.Linq;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.DesignAutomation
{
    /// <summary>
    /// What the model-side application needs and cannot read from the model: the region, which Hub project
    /// and model the markups belong in, whether to sync, and what to call the markups. Written by the client.
    /// </summary>
    public sealed record DaParams(string Region, Guid Project, Guid Model, bool Sync, string Comment)
    {
        /// <summary>
        /// Written as "v". Parse refuses only a higher number; a lower or absent "v" is read as
        /// this version.
        /// </summary>
        public const int Version = 1;

        /// <summary>The regions accepted in params.json.</summary>
        public static readonly string[] Regions = { "US", "EMEA", "AUS", "CAN", "DEU", "IND", "JPN", "GBR" };

        public const string DefaultComment = "Markups from ObleDex";

        /// <summary>Revit's address for the cloud model ("cloud:projectId/modelId").</summary>
        public string Home => $"cloud:{Project:D}/{Model:D}";

        /// <summary>
        /// GUIDs are written bare, without "b.", in the form TryGuid accepts, so Parse can read
        /// this output back.
        /// </summary>
        public JObject ToJson() => new JObject
        {
            ["v"] = Version,
            ["region"] = Region,
            ["project"] = Project.ToString("D"),
            ["model"] = Model.ToString("D"),
            ["sync"] = Sync,
            ["comment"] = Comment,
        };

        /// <summary>Never throws: an unreadable or future-version params.json is reported, not crashed on.</summary>
        public static DaParamsResult Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return DaParamsResult.Bad("params.json is empty");
            // Only a JSON object passes; an array or a bare value is refused.
            if (!(J.Parse(json) is JObject obj)) return DaParamsResult.Bad("params.json is not a JSON object");

            // The checks run in order and the first failure is the only reason reported.
            double? version = J.Num(obj, "v");
            if (version.HasValue && version.Value > Version)
                return DaParamsResult.Bad($"params.json is version {version.Value.ToString(CultureInfo.InvariantCulture)} and this bundle reads version {Version.ToString()}: update the bundle");

            // The stored region is the spelling from Regions, so "emea" becomes "EMEA".
            var regionText = (J.Str(obj, "region") ?? string.Empty).Trim();
            if (regionText.Length == 0) return DaParamsResult.Bad("params.json has no region");
            // Matched without regard to case; an unknown region is refused rather than guessed.
            var region = Array.Find(Regions, r => string.Equals(r, regionText, StringComparison.OrdinalIgnoreCase));
            if (region == null)
                return DaParamsResult.Bad($"params.json names the region \"{regionText}\", which is none of {string.Join(", ", Regions)}");

            // A Hub ID's "b." prefix is optional.
            if (!TryGuid(J.Str(obj, "project"), out var project))
                return DaParamsResult.Bad("params.json has no valid project GUID");
            if (!TryGuid(J.Str(obj, "model"), out var model))
                return DaParamsResult.Bad("params.json has no valid model GUID");

            // A blank or whitespace-only comment falls back to DefaultComment.
            var comment = (J.Str(obj, "comment") ?? string.Empty).Trim();
            // Absent, or anything but a boolean, means sync.
            var sync = !obj.TryGetValue("sync", out var mode) || mode.Type != JTokenType.Boolean || (bool)mode;

            return DaParamsResult.Ok(new DaParams(region, project, model, sync,
                comment.Length == 0 ? DefaultComment : comment));
        }

        /// <summary>A Hub ID (b.&lt;uuid&gt;) or a bare GUID; the empty GUID is refused.</summary>
        private static bool TryGuid(string text, out Guid guid)
        {
            var value = (text ?? string.Empty).Trim();
            // Only one prefix is removed, in any case, so "B.<guid>" reads the same as "b.<guid>".
            if (value.StartsWith("b.", StringComparison.OrdinalIgnoreCase)) value = value.Substring(2);
            return Guid.TryParse(value, out guid) && guid != Guid.Empty;
        }
    }
}
