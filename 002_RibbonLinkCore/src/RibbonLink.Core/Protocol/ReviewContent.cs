using Newtonsoft.Json.Linq;

namespace RibbonLink.Core.Protocol
{
    /// <summary>One line of the manifest's `inv`: an included issue, its revision mark, and whether the sheets were edited in
    /// Revit since the set was last published.</summary>
    public sealed record InvEntry(string Nm, string Rev, bool EditedInRevit)
    {
        public JObject ToJson() => new JObject { ["nm"] = Nm, ["rev"] = Rev, ["edited_in_revit"] = EditedInRevit };

        public static InvEntry FromJson(JToken? token)
        {
            if (token is not JObject o) return null!;
            var nm = J.Str(o, "nm");
            return nm is null ? null! : new InvEntry(nm, J.Str(o, "rev") ?? "", J.Bool(o, "edited_in_revit"));
        }
    }

    /// <summary>A rendering failure: what failed and why.</summary>
    public sealed record Failure(string Nm, string Reason)
    {
        public JObject ToJson() => new JObject { ["nm"] = Nm, ["reason"] = Reason };

        public static Failure FromJson(JToken? token)
        {
            if (token is not JObject o) return null!;
            var nm = J.Str(o, "nm");
            return nm is null ? null! : new Failure(nm, J.Str(o, "reason") ?? "");
        }
    }
}
