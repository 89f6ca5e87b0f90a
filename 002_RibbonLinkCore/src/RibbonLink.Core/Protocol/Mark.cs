using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using RibbonLink.Core.Geometry;
using static RibbonLink.Core.Protocol.J;

namespace RibbonLink.Core.Protocol;

/// <summary>A mark — the rev package's whole content. <c>Cloud</c> is an
/// optional revision-cloud outline in world feet (null: no cloud); orthogonal
/// spans become scalloped edges at rev-side reconstruction (apply.py).
/// <c>Modified</c> is the ISO write time the wire version stamp derives from
/// when present, the content hash otherwise; Null on a comment to leave it as
/// the replay built it.</summary>
public sealed record Mark(
    string Nm, string Rev, string Kind, string Subject, string Author,
    string Status, string Comment, Style Style,
    IReadOnlyList<Prim> Prims, IReadOnlyList<Reply> Replies,
    IReadOnlyList<Pt>? Cloud = null, string? Modified = null)
{
    /// <summary>The on-wire shape, key-for-key (None keys omitted).</summary>
    public JObject ToJson()
    {
        var o = new JObject
        {
            ["nm"] = Nm, ["rev"] = Rev, ["kind"] = Kind, ["subject"] = Subject,
            ["author"] = Author, ["status"] = Status, ["comment"] = Comment,
            ["style"] = Style.ToJson(),
            ["prims"] = Of(Prims, p => p.ToJson()),
            ["replies"] = Of(Replies, r => r.ToJson()),
        };
        // A null Cloud hands Put null rather than an empty array, so "no cloud" and an empty
        // outline stay distinct on the wire.
        Put(o, "cloud", Cloud == null ? null : Of(Cloud, p => Of(p)));
        Put(o, "modified", Modified == null ? null : new JValue(Modified));
        return o;
    }

    /// <summary>Parses a mark object; null on anything not shaped like one.
    /// Unknown fields are ignored, per Wire.md §Wire rules.</summary>
    public static Mark? FromJson(JToken? token)
    {
        if (token is not JObject o) return null;
        var nm = Str(o, "nm");
        var style = Style.FromJson(o["style"]);
        // Only nm and a parsable style are required; a bad style rejects the whole mark rather
        // than falling back to a default.
        if (nm is null || style is null) return null;
        // Absent text fields become "", but Modified stays null, keeping the version stamp's
        // content-hash fallback.
        return new Mark(
            nm, Str(o, "rev") ?? "", Str(o, "kind") ?? "", Str(o, "subject") ?? "",
            Str(o, "author") ?? "", Str(o, "status") ?? "", Str(o, "comment") ?? "",
            style, ListOf(o, "prims", Prim.FromJson), ListOf(o, "replies", Reply.FromJson),
            ReadPts(o, "cloud"), Str(o, "modified"));
    }
}
