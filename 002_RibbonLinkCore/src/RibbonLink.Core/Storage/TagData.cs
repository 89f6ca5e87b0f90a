using System.Collections.Generic;

namespace RibbonLink.Core.Storage;

/// <summary>
/// What a tag loads as. An empty <see cref="View" /> is the source; a non-empty
/// <see cref="View" /> marks a view copy, which also carries <see cref="Color" />.
/// </summary>
public sealed record TagData(
    string Nm,
    string Link,
    string Sheet,
    string Rev,
    int Part,
    bool Edited,
    string Meta,
    string View = "",
    int Color = 0)
{
    public bool IsViewCopy => View.Length > 0;
}

/// <summary>Dictionary-level read/write of a tag's fields. Names ARE the storage format; Meta holds JSON.</summary>
public static class TagFields
{
    public const string Nm = "Nm";
    public const string Link = "Link";
    public const string Sheet = "Sheet";
    public const string Rev = "Rev";
    public const string Part = "Part";
    public const string Edited = "Edited";
    public const string Meta = "Meta";

    /// <summary>Written only for view copies.</summary>
    public const string View = "View";

    /// <summary>Colour of a view copy; written only for view copies.</summary>
    public const string Color = "Color";

    public static IReadOnlyDictionary<string, object?> Values(TagData tag)
    {
        var d = new Dictionary<string, object?>
        {
            [Nm] = tag.Nm,
            [Link] = tag.Link,
            [Sheet] = tag.Sheet,
            [Rev] = tag.Rev,
            [Part] = tag.Part,
        };
        // The two kinds write disjoint extras. A view copy stores View and Color but no Edited or
        // Meta, so reading one back gives Edited false and Meta empty.
        if (tag.IsViewCopy)
        {
            d[View] = tag.View;
            d[Color] = tag.Color;
        }
        else
        {
            d[Edited] = tag.Edited;
            d[Meta] = tag.Meta;
        }

        return d;
    }

    /// <summary>
    /// Every field is read whatever the kind. Absent keys take their defaults, so a source's View
    /// reads empty and IsViewCopy stays false.
    /// </summary>
    public static TagData From(IReadOnlyDictionary<string, object?> values) => new(
        Str(values, Nm),
        Str(values, Link),
        Str(values, Sheet),
        Str(values, Rev),
        Int(values, Part),
        Bool(values, Edited),
        Str(values, Meta),
        Str(values, View),
        Int(values, Color));

    private static string Str(IReadOnlyDictionary<string, object?> v, string k) =>
        v.TryGetValue(k, out var x) && x is string s ? s : string.Empty;

    /// <summary>
    /// A boxed value of another numeric type, such as a long 3, fails the int pattern and reads as
    /// 0.
    /// </summary>
    private static int Int(IReadOnlyDictionary<string, object?> v, string k) =>
        v.TryGetValue(k, out var x) && x is int i ? i : 0;

    /// <summary>
    /// A missing key or a non-bool value reads as false.
    /// </summary>
    private static bool Bool(IReadOnlyDictionary<string, object?> v, string k) =>
        v.TryGetValue(k, out var x) && x is bool b && b;
}
