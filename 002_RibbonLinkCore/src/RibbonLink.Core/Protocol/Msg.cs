/*
 * Defines the base type for protocol messages and the parser that turns one line of text back into
 * a message. Each subclass supplies a Kind name and writes its own fields, and ToJson adds the
 * "type" key before calling Write. Parse enforces a size limit and then hands the JSON tree to
 * FromJson, which picks a reader by that "type" value. Any non-object, unknown type or reader
 * refusal gives null.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace RibbonLink.Core.Protocol
{
  /// <summary>The message vocabulary. Serialized as one JSON object per socket line.</summary>
  public abstract record Msg
  {
    public abstract string Kind { get; }
    protected abstract void Write(JObject o);

    /// <summary>
    /// The "type" key goes in first so it leads the serialized object.
    /// </summary>
    public JObject ToJson() { var o = new JObject { ["type"] = Kind }; Write(o); return o; }
    public string ToLine() => J.Serialize(ToJson());

    /// <summary>Compares the JSON trees both messages produce.</summary>
    public bool JsonEquals(Msg other) => JToken.DeepEquals(ToJson(), other.ToJson());

    /// <summary>Parses one line; null on any invalid JSON or unknown type — the caller answers with an Error message.</summary>
    public static Msg Parse(string line)
    {
      // Every UTF-16 unit takes at least one UTF-8 byte, so a line with more than 4194304 units is
      // over the byte limit without counting its bytes.
      if (line.Length > 4194304)
        return null;
      // A UTF-16 unit takes at most three UTF-8 bytes, so only longer lines need their bytes counted.
      if (line.Length > 1398101 &&
          System.Text.Encoding.UTF8.GetByteCount(line) > 4194304)
        return null;
      return FromJson(J.Parse(line));
    }

    public static Msg FromJson(JToken token)
    {
      if (!(token is JObject o)) return null;
      // A missing or non-string "type" reads as null and falls through to default.
      switch (J.Str(o, "type"))
      {
        case "hello":             return Hello.Read(o);
        case "welcome":           return Welcome.Read(o);
        case "models":            return new Models(J.ListOf(o, "models", ModelInfo.FromJson));
        case "request_sheets":    return new RequestSheets(J.Str(o, "home"));
        case "sheets":            return Sheets.Read(o);
        case "request_inventory": return RequestInventory.Read(o);
        case "inventory":         return Inventory.Read(o);
        case "publish":           return Publish.Read(o);
        case "upsert":            return Upsert.Read(o);
        case "delete":            return Delete.Read(o);
        case "result":            return Result.Read(o);
        case "changed":           return Changed.Read(o);
        case "review":            return Review.Read(o);
        case "show":              return Show.Read(o);
        case "sheet_changed":     return SheetChanged.Read(o);
        case "export":            return Export.Read(o);
        case "created":           return Created.Read(o);
        // A missing message becomes "", so an Error never carries a null text.
        case "error":             return new Error(J.Str(o, "message") ?? "");
        default:                  return null;
      }
    }

    /// <summary>
    /// Hello and Models share this writer, so both emit model arrays in the same shape.
    /// </summary>
    internal static JArray ModelsJson(IEnumerable<ModelInfo> models) => J.Of(models, m => m.ToJson());
  }

  public sealed record Hello(int V, string Revit, int Pid, IReadOnlyList<ModelInfo> Models) : Msg
  {
    public override string Kind => "hello";
    protected override void Write(JObject o)
    { o["v"] = V; o["revit"] = Revit; o["pid"] = Pid; o["models"] = Msg.ModelsJson(this.Models); }
    /// <summary>
    /// Hello needs an integer "v" within uint range and a string "revit"; a missing "pid" becomes
    /// 0, and unreadable models are skipped.
    /// </summary>
    internal static Msg Read(JObject o) => J.U32(o, "v") is int v && J.Str(o, "revit") is string rv
      ? new Hello(v, rv, J.U32(o, "pid") ?? 0, J.ListOf(o, "models", ModelInfo.FromJson)) : null;
  }
  public sealed record Welcome(int V, string Ribbon) : Msg
  {
    public override string Kind => "welcome";
    protected override void Write(JObject o) { o["v"] = V; o["ribbon"] = Ribbon; }
    /// <summary>
    /// Only "v" is required; a missing "ribbon" becomes "".
    /// </summary>
    internal static Msg Read(JObject o) => J.U32(o, "v") is int v ? new Welcome(v, J.Str(o, "ribbon") ?? "") : null;
  }
  public sealed record Models(IReadOnlyList<ModelInfo> Items) : Msg
  {
    public override string Kind => "models";
    protected override void Write(JObject o) => o["models"] = Msg.ModelsJson(Items);
  }
}
