/*
 * Converts a reply to and from a JSON object with author, text, date and an optional status.
 */
using Newtonsoft.Json.Linq;

namespace RibbonLink.Core.Protocol;

/// <summary>A reply: author, text, date and an optional status.</summary>
public sealed record Reply(string Author, string Text, string Date, string? Status)
{
    public JObject ToJson()
    {
        var o = new JObject { ["author"] = Author, ["text"] = Text, ["date"] = Date };
        // A null Status reaches J.Put as a null token, not as a JValue.
        J.Put(o, "status", Status == null ? null : new JValue(Status));
        return o;
    }

    public static Reply? FromJson(JToken? token)
    {
        if (token is not JObject o) return null;
        // A missing author, text or date becomes an empty string, so only a token that is not an
        // object gives null.
        return new Reply(J.Str(o, "author") ?? string.Empty, J.Str(o, "text") ?? string.Empty,
            J.Str(o, "date") ?? string.Empty, J.Str(o, "status"));
    }
}
