using Newtonsoft.Json.Linq;

namespace RibbonLink.Core.Protocol
{
  /// <summary>Asks the host for its sheets; the home field is written only when set.</summary>
  public sealed record RequestSheets(string Home) : Msg
  {
    public override string Kind => "request_sheets";
    /// <summary>
    /// A null Home leaves out "home", and parsing reads the missing key back as null.
    /// </summary>
    protected override void Write(JObject o) => J.Put(o, "home", Home == null ? null : new JValue(Home));
  }
}
