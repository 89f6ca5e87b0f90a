using System;

namespace RibbonLink.Core.Publishing
{
    // Where this build is on disk, and its version.
    public sealed record RibbonInstall(string Exe, string Version)
    {
        // Null unless the text is a JSON object whose "exe" is a non-blank string; "version" is
        // taken where it is a string and is empty otherwise.
        public static RibbonInstall Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;
            Newtonsoft.Json.Linq.JToken j;
            try { j = Newtonsoft.Json.Linq.JToken.Parse(json); }
            catch (Newtonsoft.Json.JsonException) { return null; }
            if (!(j is Newtonsoft.Json.Linq.JObject o)
                || o["exe"]?.Type != Newtonsoft.Json.Linq.JTokenType.String)
                return null;
            var exe = ((string)o["exe"] ?? string.Empty).Trim();
            if (exe.Length == 0)
                return null;
            var version = o["version"]?.Type == Newtonsoft.Json.Linq.JTokenType.String
                ? (string)o["version"] ?? string.Empty
                : string.Empty;
            return new RibbonInstall(exe, version);
        }
    }
}
