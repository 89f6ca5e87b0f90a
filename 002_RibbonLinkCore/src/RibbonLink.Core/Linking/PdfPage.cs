namespace RibbonLink.Core.Linking;

using System.Collections.Generic;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Protocol;
using Newtonsoft.Json.Linq;

/// <summary>
/// One page of a PDF (`PdfPages`).
/// `Box` is the usable part of the sheet in points in the PDF's own (unrotated) user space, or null when none was sent or it is not usable.
/// `Name` is the printed sheet title, `Source` the PDF's own name, `Link` / `Sheet` the cell this sheet is shown for — the page counts as linked
/// only when both are present. Missing or blank names are null.
/// </summary>
public sealed record PdfPage(int Page, double WidthPt, double HeightPt, int Rotate, string? Number, string? Name, string? Source, string? Link, string? Sheet,
    Rect? Box = null)
{
    public bool IsLinked => Link is not null && Sheet is not null;

    /// <summary>
    /// Quarter-turn rotations swap the sides. For example, 612×792 at rotate 90 is seen as 792×612.
    /// </summary>
    public double SeenWidthPt => Rotate is 90 or 270 ? HeightPt : WidthPt;

    public double SeenHeightPt => Rotate is 90 or 270 ? WidthPt : HeightPt;
}

/// <summary>The PDF pages of one message, with the message's id.</summary>
public sealed record PdfPages(string? Id, IReadOnlyList<PdfPage> Pages)
{
    public static PdfPages? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        if (J.Parse(json) is not JObject o || o["pages"] is not JArray arr)
        {
            return null;
        }

        var pages = new List<PdfPage>();
        foreach (var item in arr)
        {
            if (item is not JObject p)
            {
                continue;
            }

            var page = J.U64(p, "page");
            var w = J.Num(p, "width_pt");
            var h = J.Num(p, "height_pt");
            // Entries that aren't objects or lack page, width or height are skipped, not treated
            // as errors.
            if (page is null || w is null || h is null)
            {
                continue;
            }

            // A missing rotate counts as 0, and a fractional one is truncated before normalizing.
            pages.Add(new PdfPage((int)page.Value, w.Value, h.Value, Normalize((int)(J.Num(p, "rotate") ?? 0)),
                Text(p, "number"), Text(p, "name"), Text(p, "source"), Text(p, "link"), Text(p, "sheet"), Box(p)));
        }

        return new PdfPages(J.Str(o, "id"), pages);
    }

    /// <summary>
    /// Maps any angle into 0, 90, 180 or 270, rounding down to a quarter turn. For example, -90 →
    /// 270, 450 → 90, 100 → 90.
    /// </summary>
    public static int Normalize(int rotate) => (rotate % 360 + 360) % 360 / 90 * 90;

    /// <summary>The usable box of the sheet, null when it was not sent or it is not a usable box.</summary>
    private static Rect? Box(JObject o) =>
        o.TryGetValue("box", out var token) && J.ReadRect(token) is { } box && Publishing.SheetSpace.UsableBox(box)
            ? box
            : null;

    /// <summary>
    /// The value is trimmed, and empty or whitespace-only values become null.
    /// </summary>
    private static string? Text(JObject o, string key) =>
        J.Str(o, key) is { } value && value.Trim() is { Length: > 0 } trimmed ? trimmed : null;
}
