/*
 * Serializes a created-mark message to a JSON object with link, sheet and mark keys and rebuilds
 * it from one, leaving the mark to Mark's own JSON methods.
 */
using Newtonsoft.Json.Linq;

namespace RibbonLink.Core.Protocol;

/// <summary>A newly created mark, with its link and sheet.</summary>
public sealed record Created(string Link, string Sheet, Mark Mark) : Msg
{
    public override string Kind => "created";

    protected override void Write(JObject o)
    {
        o["link"] = Link;
        o["sheet"] = Sheet;
        o["mark"] = Mark.ToJson();
    }

    internal static Msg? Read(JObject o)
    {
        var link = J.Str(o, "link");
        var sheet = J.Str(o, "sheet");
        var mark = Mark.FromJson(o["mark"]);
        // If the link, sheet or mark is missing, this returns null instead of a partial Created.
        return link == null || sheet == null || mark == null ? null : new Created(link, sheet, mark);
    }
}
