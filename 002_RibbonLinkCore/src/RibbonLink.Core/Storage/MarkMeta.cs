using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.Storage;

/// <summary>
/// A mark's details beyond the identity its tag already carries (Nm names it, Sheet is the
/// page it sits on): who wrote it, what state it's in, its replies and where its text lands.
/// Stored as JSON.
/// </summary>
public sealed record MarkMeta(
    string Kind,
    string Subject,
    string Author,
    string Status,
    string Comment,
    IReadOnlyList<Reply> Replies,
    Pt? Anchor,
    string? Text)
{
    /// <summary>Captures the mark's state. <paramref name="text" /> may be null.</summary>
    public static MarkMeta From(Mark mark, Pt? anchor, string? text) => new(
        mark.Kind, mark.Subject, mark.Author, mark.Status, mark.Comment, mark.Replies, anchor, text);

    /// <summary>A position change, nothing else: the mark's identity and state persist.</summary>
    public MarkMeta Moved(Pt? anchor, string? text) => this with { Anchor = anchor, Text = text };

    /// <summary>A content change from a review. The anchor stays.</summary>
    public MarkMeta Reviewed(Mark mark) =>
        this with { Subject = mark.Subject, Status = mark.Status, Comment = mark.Comment, Replies = mark.Replies };

    public string ToJson()
    {
        var obj = new JObject
        {
            ["kind"] = Kind,
            ["subject"] = Subject,
            ["author"] = Author,
            ["status"] = Status,
            ["comment"] = Comment,
            ["replies"] = J.Of(Replies, static r => r.ToJson())
        };
        J.Put(obj, "anchor", Anchor is { } a ? J.Of(a) : null);
        J.Put(obj, "text", Text is null ? null : new JValue(Text));
        return J.Serialize(obj);
    }

    public static MarkMeta? Parse(string json)
    {
        // A view copy never writes Meta, so TagFields.From reads it as an empty string and this
        // returns null.
        if (string.IsNullOrWhiteSpace(json))
            return null;

        // Valid JSON that isn't an object, such as an array or a bare string, also yields null.
        if (J.Parse(json) is not JObject obj)
            return null;
        // Missing string fields fall back to empty, but Text stays null, so a mark saved without
        // text reads back without text.
        return new MarkMeta(
            J.Str(obj, "kind") ?? string.Empty,
            J.Str(obj, "subject") ?? string.Empty,
            J.Str(obj, "author") ?? string.Empty,
            J.Str(obj, "status") ?? string.Empty,
            J.Str(obj, "comment") ?? string.Empty,
            J.ListOf(obj, "replies", Reply.FromJson),
            J.ReadPt(obj["anchor"]),
            J.Str(obj, "text"));
    }
}
