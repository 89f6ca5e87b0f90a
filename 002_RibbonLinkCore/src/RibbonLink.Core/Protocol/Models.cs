using Newtonsoft.Json.Linq;
using RibbonLink.Core.Geometry;
using static RibbonLink.Core.Protocol.J;

namespace RibbonLink.Core.Protocol;

/// <summary>The origin tag of a sync repo's worksharing model. Wire.md §Models.</summary>
public enum ModelKind { File, Central, Local, Cloud, Connector, Detached }

/// <summary>
/// Name's default arm sends any unlisted kind to "file"; a new enum member needs its own case or it
/// writes as "file" and never parses back.
/// </summary>
public static class ModelKinds
{
    /// <summary>The lowercase wire name of a kind ("file", "central", ...).</summary>
    public static string Name(this ModelKind k) => k switch
    {
        ModelKind.Central => "central", ModelKind.Local => "local",
        ModelKind.Cloud => "cloud", ModelKind.Connector => "connector",
        ModelKind.Detached => "detached", _ => "file",
    };

    /// <summary>The kind named by a wire string, or null when unknown.</summary>
    public static ModelKind? FromName(string? s)
    {
        // Linear scan over Name, so matching is exact and case-sensitive: "File" or null yields
        // null. Because File is declared first, "file" always resolves to File.
        foreach (ModelKind k in System.Enum.GetValues(typeof(ModelKind)))
            if (k.Name() == s) return k;
        return null;
    }
}

/// <summary>One member of the sync set as the inventory reports it.
/// <c>Link</c> is the stable cloud link string for ModelKind.Cloud members and
/// null otherwise. <c>ProjectNumber</c>/<c>Path</c> are the enrichment knobs
/// that gate the project and path rules; both are null when the host reads
/// nothing from the member, and the rules bow out rather than refuse.</summary>
public sealed record ModelInfo(string? Link, ModelKind Kind, string Home,
    string Title, string? ProjectNumber, string? Path, bool Copy)
{
    /// <summary>The on-wire shape, key-for-key. "link" rides only on cloud
    /// members and the optional enrichment knobs ride only when present; a Rust
    /// reader must not expect them unconditionally.</summary>
    public JObject ToJson()
    {
        var o = new JObject
        {
            ["kind"] = this.Kind.Name(),
            ["home"] = Home,
            ["title"] = Title,
            ["copy"] = Copy,
        };
        // Link is written whenever it is set, regardless of Kind; the parse side likewise keeps
        // whatever link it finds.
        Put(o, "link", Link == null ? null : new JValue(Link));
        Put(o, "project_number", ProjectNumber == null ? null : new JValue(ProjectNumber));
        Put(o, "path", Path == null ? null : new JValue(Path));
        return o;
    }

    /// <summary>Parses an inventory member object; null on a bad shape or an
    /// unknown kind. A member without "link" is valid and yields Link: null (the
    /// Rust member_from_value #[serde(default)]); "home"/"title" stay required so
    /// the sync-set match logic is unchanged. Unknown fields are ignored, per
    /// Wire.md §Wire rules.</summary>
    public static ModelInfo? FromJson(JToken? token)
    {
        if (token is not JObject o) return null;
        // An unrecognized kind drops the whole member instead of defaulting to File.
        var kind = ModelKinds.FromName(Str(o, "kind"));
        var home = Str(o, "home");
        // Only kind and home are required; a missing title reads as "".
        if (kind is null || home is null) return null;
        return new ModelInfo(Str(o, "link"), kind.Value, home, Str(o, "title") ?? "",
            Str(o, "project_number"), Str(o, "path"), Bool(o, "copy"));
    }
}

/// <summary>One sheet as the inventory reports it: the stable identity (uid
/// plus printed number) and its placement on the shared geometry. Outline is
/// the ground footprint in world feet; Titleblock, always on the sheet that
/// carries one, its anchor (None on every other sheet). Wire.md §Models.</summary>
public sealed record SheetInfo(string Uid, string Number, string Name,
    Rect Outline, Pt? Titleblock)
{
    /// <summary>The on-wire shape, key-for-key (a null titleblock key omitted).</summary>
    public JObject ToJson()
    {
        var o = new JObject
        {
            ["uid"] = Uid, ["number"] = Number, ["name"] = Name,
            ["outline"] = Of(Outline),
        };
        Put(o, "titleblock", Titleblock is null ? null : Of(Titleblock.Value));
        return o;
    }

    /// <summary>Parses a sheet object; null on a bad shape.
    /// Unknown fields are ignored, per Wire.md §Wire rules.</summary>
    public static SheetInfo? FromJson(JToken? token)
    {
        if (token is not JObject o) return null;
        var uid = Str(o, "uid");
        var rect = ReadRect(o["outline"]);
        // uid and a readable outline gate the parse; number and name default to "", and a missing
        // titleblock leaves it null.
        return uid is null || rect is null
            ? null
            : new SheetInfo(uid, Str(o, "number") ?? "", Str(o, "name") ?? "",
                rect.Value, ReadPt(o["titleblock"]));
    }
}
