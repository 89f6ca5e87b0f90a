/*
 * Serializes an error message, writing only its text under the message key.
 */
using Newtonsoft.Json.Linq;

namespace RibbonLink.Core.Protocol;

/// <summary>A message reporting an error.</summary>
public sealed record Error(string Message) : Msg
{
    public override string Kind => "error";

    protected override void Write(JObject o) => o["message"] = Message;
}
