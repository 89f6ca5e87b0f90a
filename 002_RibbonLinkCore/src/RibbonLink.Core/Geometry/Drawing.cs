using System;
using System.Collections.Generic;
using System.Linq;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.Geometry;

/// <summary>An 8-bit RGB colour. <see cref="Rgb24"/> is the 0xRRGGBB word.</summary>
public readonly record struct Rgb(byte R, byte G, byte B)
{
    /// <summary>0xBBGGRR — red in the low byte.</summary>
    public int Packed => R | (G << 8) | (B << 16);

    /// <summary>
    /// Red sits in the high byte here, the reverse of Packed: R=0x12, G=0x34, B=0x56 gives Rgb24
    /// 0x123456 but Packed 0x563412.
    /// </summary>
    public uint Rgb24 => ((uint)R << 16) | ((uint)G << 8) | B;

    /// <summary>
    /// Inverse of Packed; bits above the low 24 are ignored.
    /// </summary>
    public static Rgb FromPacked(int packed) => new((byte)(packed & 0xFF), (byte)((packed >> 8) & 0xFF), (byte)((packed >> 16) & 0xFF));
}

/// <summary>The platform-neutral Markup color contract, shared by every client so no client invents another mapping.</summary>
public static class ColorMap
{
    /// <summary>Unpack a 0xRRGGBB Integer (0–255 per channel; the top byte is ignored) into an <see cref="Rgb"/>.</summary>
    public static Rgb ToRgb(uint color) => new((byte)((color >> 16) & 0xFF), (byte)((color >> 8) & 0xFF), (byte)(color & 0xFF));

    /// <summary>The transparency percentage (0–100) for a normalized Markup opacity; NaN gives 0.</summary>
    public static int TransparencyPercent(double opacity) => double.IsNaN(opacity)
        ? 0
        : (int)Math.Round(Math.Max(0, Math.Min(1, 1 - opacity)) * 100);

    /// <summary>The filled-region transparency a style asks for, clamped to 0..1 (NaN — untouched — means 1, the formats' default).</summary>
    public static double FillOpacity(Style s) => double.IsNaN(s.FillOpacity) ? 1.0 : Math.Max(0, Math.Min(1, s.FillOpacity));

    /// <summary>The colour this ink shows over white paper at the given opacity, where 1 is solid and 0 is paper
    /// (NaN means 1), so fill transparency can be composed in RGB space.</summary>
    public static Rgb OnWhite(Rgb c, double opacity)
    {
        // Clamping keeps each Mix result within 0..255, so the byte cast cannot wrap.
        var alpha = double.IsNaN(opacity) ? 1 : Math.Max(0, Math.Min(1, opacity));
        return new(Mix(c.R, alpha), Mix(c.G, alpha), Mix(c.B, alpha));
    }

    /// <summary>
    /// Linear blend toward white, e.g. channel 0 at alpha 0.5 gives 127.5, which Math.Round's
    /// to-even rule makes 128.
    /// </summary>
    private static byte Mix(byte channel, double alpha) => (byte)Math.Round(channel * alpha + 255 * (1 - alpha));
}

/// <summary>
/// The 16 pens a Markup line width is mapped onto.
/// </summary>
public static class LineWeights
{
    /// <summary>The 16 pens, in nominal points, pen 1..16.</summary>
    public static readonly double[] NominalPt =
    [
        .25, .5, .75, 1, 1.5, 2, 2.5, 3, 4, 5, 6, 8, 10, 12, 16, 20,
    ];

    /// <summary>
    /// Out-of-range pens are clamped, not rejected: pen 0 or below reads 0.25 pt, pen 17 or above
    /// reads 20 pt.
    /// </summary>
    public static double WidthPt(int pen) => NominalPt[Math.Max(1, Math.Min(NominalPt.Length, pen)) - 1];

    /// <summary>The nearest pen for a width: the one whose log-distance is smallest, so widths round to
    /// the geometric steps rather than to the nearest absolute point.</summary>
    public static int Pen(double widthPt)
    {
        // Also keeps zero and negative widths out of Math.Log; NominalPt[0] must stay the smallest
        // entry for this guard to hold.
        if (double.IsNaN(widthPt) || widthPt <= NominalPt[0]) return 1;
        // Without this guard every error would be infinity, none would beat MaxValue, and the
        // result would wrongly be pen 1.
        if (double.IsPositiveInfinity(widthPt)) return NominalPt.Length;
        var best = 0;
        var err = double.MaxValue;
        for (var i = 0; i < NominalPt.Length; i++)
        {
            // The crossover between two pens is their geometric mean: 3.47 pt picks 4 pt (log
            // errors 0.142 vs 0.146) though it is nearer 3 pt in absolute terms.
            var e = Math.Abs(Math.Log(widthPt / NominalPt[i]));
            // Strict less-than means an exact tie keeps the thinner pen.
            if (e < err) { err = e; best = i; }
        }
        return best + 1;
    }
}

/// <summary>Markup text is quantized into the nine-height family before being written through either plugin.</summary>
public static class TextSizes
{
    /// <summary>
    /// Must stay ascending; Quantize uses the first entry as its floor and the last as its ceiling.
    /// </summary>
    public static readonly double[] Points = [6, 8, 10, 12, 14, 18, 24, 36, 48];

    public static double Quantize(double sizePt)
    {
        if (double.IsNaN(sizePt) || sizePt <= Points[0]) return Points[0];
        // Needed for the same reason as in Pen: infinite log errors would never replace the
        // initial pick.
        if (double.IsPositiveInfinity(sizePt)) return Points[Points.Length - 1];
        var best = Points[0];
        var err = double.MaxValue;
        foreach (var p in Points)
        {
            var e = Math.Abs(Math.Log(sizePt / p));
            if (e < err) { err = e; best = p; }
        }
        return best;
    }

    /// <summary>The (quantized) point size as the drawing's length unit — decimal feet.</summary>
    public static double Feet(double sizePt) => sizePt / 864.0;
}

/// <summary>Where a text's anchor sits relative to its insertion point, given Markup's alignment and a
/// rotation about the anchor: an offset of 0 (left), w/2 (centre) or w (right) along the rotated baseline.</summary>
public static class TextAnchor
{
    public static Pt TopLeft(Pt coord, double width, Align align, double rotDegrees)
    {
        // Any alignment other than Right or Center, Left included, shifts by 0.
        var shift = align switch { Align.Right => width, Align.Center => width / 2, _ => 0 };
        var rad = rotDegrees * Math.PI / 180;
        // Moves back along the rotated baseline, e.g. Right, width 2, 90° gives (U, V − 2);
        // Position applies the opposite shift, so the two undo each other.
        return new Pt(coord.U - shift * Math.Cos(rad), coord.V - shift * Math.Sin(rad));
    }

    /// <summary>The text's mid-left (→0), centre (→w/2) or mid-right (→w) along the rotated baseline.</summary>
    public static Pt Position(Pt at, double width, Align align, double rotDegrees)
    {
        var shift = align switch { Align.Right => width, Align.Center => width / 2, _ => 0 };
        var rad = rotDegrees * Math.PI / 180;
        return new Pt(at.U + shift * Math.Cos(rad), at.V + shift * Math.Sin(rad));
    }
}

/// <summary>One stroke of a repeating dash pattern: a pen-down segment or a pen-up gap.</summary>
public readonly record struct DashSegment(bool IsDash, double Feet);

/// <summary>
/// The shared vocabulary for the dash-keyed linetypes. The plugin that builds the linetypes and the
/// plugin that draws onto one must agree byte for byte on the dash lengths and the key, so neither keeps a
/// private copy of this grammar.
/// </summary>
public static class DashPatterns
{
    /// <summary>The most strokes a normalized pattern keeps.</summary>
    private const int MaxSegments = 8;

    /// <summary>The stable identity of a dash list — the linetype's name suffix — or null when it isn't usable.
    /// Half-point rounding makes identity independent of spelling (0.5 vs .5); a nonzero gap is required, so
    /// every pattern is genuinely dashed.</summary>
    public static string? Key(IReadOnlyList<double> dash) =>
        Normalize(dash) is { } d ? string.Join("-", d.Select(v => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture))) : null;

    /// <summary>The dash list as alternating pen-down/pen-up strokes in pattern feet (pt/72/12), at most
    /// <see cref="MaxSegments"/>; null when the list isn't usable.</summary>
    public static IReadOnlyList<DashSegment>? Segments(IReadOnlyList<double> dash)
    {
        if (Normalize(dash) is not { } segments) return null;
        var list = new List<DashSegment>();
        // Normalize always yields an even count, so every dash has a following gap; 864 is 72 pt
        // per inch × 12 in per foot, e.g. 6 pt → 0.00694 ft.
        for (var i = 0; i < segments.Count; i++) list.Add(new(IsDash: i % 2 == 0, Feet: segments[i] / 864.0));
        return list;
    }

    /// <summary>Half-point-normalizes a dash list into strokes, cut to <see cref="MaxSegments"/>;
    /// null when no group is usable.</summary>
    private static List<double>? Normalize(IReadOnlyList<double> dash)
    {
        // A null list is accepted here, which is why Line can pass a null dash.
        if (dash is null || dash.Count == 0) return null;
        var segments = new List<double>();
        foreach (var v in dash)
        {
            // One NaN or negative entry rejects the whole list rather than being skipped.
            if (double.IsNaN(v) || v < 0) return null;
            // Rounds to the nearest half point with to-even midpoints, e.g. 1.3 → 1.5 and 0.25 →
            // 0.
            segments.Add(Math.Round(v * 2) / 2);
        }
        // Odd count: the gap pairs with itself, doubling the cycle.
        if (segments.Count % 2 == 1) segments.AddRange(new List<double>(segments));
        // Truncation can cut a doubled odd cycle: five entries become ten, and only the first
        // eight are kept.
        if (segments.Count > MaxSegments) segments.RemoveRange(MaxSegments, segments.Count - MaxSegments);
        var allZero = true;
        var hasGap = false;
        for (var i = 0; i < segments.Count; i++)
        {
            allZero &= segments[i] == 0;
            // Only odd indices are gaps; [4, 0] has none and is treated as solid.
            hasGap |= i % 2 == 1 && segments[i] > 0;
        }
        return allZero || !hasGap ? null : segments;
    }
}

/// <summary>
/// The pure side of the two plugins' shared naming schemes: the construct names, undo names, and the
/// decimal order (point size first, then family and colour) and line weight's pen number in style names.
/// </summary>
public static class Names
{
    /// <summary>Prefixed on every construct this package owns, so a re-apply can purge only its own.</summary>
    public const string Prefix = "Ribbon";

    /// <summary>The single shared line type; every Markup color and weight is expressed as style on this line.</summary>
    public const string LineStyle = "Ribbon Markup";

    /// <summary>The shared filled-region type; a non-default fill colour is appended to its name.</summary>
    public const string FilledRegionType = "Ribbon Solid";

    /// <summary>The operation that creates new markup constructs — styles, text types, region types.</summary>
    public const string Transaction = "Ribbon markups";

    /// <summary>The Transaction a sync is wrapped in.</summary>
    public const string SyncTransaction = "Ribbon markups sync";

    /// <summary>
    /// Each undo name here and below is matched by IsOwnTransaction; a new one must be added there
    /// as well, or it is not treated as this package's own.
    /// </summary>
    public const string RemoveTransaction = "Remove Ribbon markups";
    public const string HideTransaction = "Hide Ribbon markups";
    public const string ShowTransaction = "Show Ribbon markups";

    /// <summary>True exactly for this package's own undo-stack names — what each side purges after a cancelled sync.</summary>
    public static bool IsOwnTransaction(string? name) =>
        name == Transaction || name == SyncTransaction || name == RemoveTransaction || name == HideTransaction ||
        name == ShowTransaction || name == PublishTransaction || name == PullTransaction || name == ViewsTransaction ||
        name?.StartsWith(MeasureTransactionPrefix, StringComparison.Ordinal) == true;

    /// <summary>The prefix of the measure-link undo names; those are identified by this shared prefix, never by a
    /// single exact name.</summary>
    public const string MeasureTransactionPrefix = "Ribbon Measure Link";

    public const string PublishTransaction = "Ribbon publish";
    public const string PullTransaction = "Ribbon pull";
    public const string ViewsTransaction = "Ribbon views";

    /// <summary>The line style name for a style: the shared one for a plain solid, with a dash key appended for
    /// a usable dash pattern, and the colour and pen appended when a colour is given.</summary>
    public static string Line(IReadOnlyList<double>? dash, Rgb? color = null, int pen = 0)
    {
        var name = LineStyle;
        // Example: dash [4, 2], colour (255, 0, 0), pen 5 gives "Ribbon Markup Dash 4-2 #FF0000
        // w5".
        if (DashPatterns.Key(dash!) is { } key) name += $" Dash {key}";
        return color is null ? name : $"{name} {Hex(color.Value)} w{pen.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
    }

    /// <summary>The linetype a dash KEY resolves to — both plugins build <c>Ribbon Dash &lt;key&gt;</c> and both
    /// recover the key from a style name only through this class, so the prefix agrees by construction.</summary>
    public static string LinePattern(string dashKey) => "Ribbon Dash " + dashKey;

    /// <summary>The dash pattern carried by a shared Markup style name. Returns null for the continuous base
    /// style or a name whose dash key can't be read.</summary>
    public static IReadOnlyList<double>? DashOf(string? styleName)
    {
        var prefix = LineStyle + " Dash ";
        if (styleName is null || !styleName.StartsWith(prefix, StringComparison.Ordinal)) return null;
        var payload = styleName.Substring(prefix.Length);
        // The key ends at the first space, so any colour and pen suffix is dropped.
        var ws = payload.IndexOf(' ');
        var values = new List<double>();
        foreach (var token in (ws < 0 ? payload : payload.Substring(0, ws)).Split('-'))
        {
            // Invariant culture matches Key's formatting; an empty token, as in "4--2", fails to
            // parse and rejects the name.
            if (!double.TryParse(token, System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out var value) || value < 0) return null;
            values.Add(value);
        }
        return values.Count == 0 ? null : values;
    }

    /// <summary>The single text type a markup uses: point size, font (Arial when blank) and, when given, colour.</summary>
    public static string TextType(double quantizedPt, string font, Rgb? color = null)
    {
        // "0.##" drops trailing zeros, so a blank font at 12 pt gives "Ribbon 12pt Arial".
        var name = $"Ribbon {quantizedPt.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}pt {Safe(string.IsNullOrWhiteSpace(font) ? "Arial" : font)}";
        return color is null ? name : $"{name} {Hex(color.Value)}";
    }

    /// <summary>The fill type name; only a non-default colour becomes part of the name.</summary>
    public static string FillType(Rgb? color = null) => color is null ? FilledRegionType : $"{FilledRegionType} {Hex(color.Value)}";

    /// <summary>Makes a client's display name legal inside either document environment: control-free,
    /// free of platform-special symbols (<c>\ : { } [ ] | ; &lt; &gt; ? ` ~</c>, which a layer or
    /// style name rejects outright), space-trimmed. Returns "" when nothing safe remains — callers substitute
    /// their generic name.</summary>
    public static string Safe(string name)
    {
        const string disallowed = "\\:{}[]|;<>?`~";
        var clean = new System.Text.StringBuilder(name.Length);
        foreach (var c in name)
            clean.Append(disallowed.IndexOf(c) >= 0 || char.IsControl(c) ? '_' : c);
        return clean.ToString().Trim();
    }

    /// <summary>
    /// Always "#RRGGBB" in uppercase hex, e.g. (255, 128, 0) gives "#FF8000".
    /// </summary>
    private static string Hex(Rgb c) => "#" +
        c.R.ToString("X2", System.Globalization.CultureInfo.InvariantCulture) +
        c.G.ToString("X2", System.Globalization.CultureInfo.InvariantCulture) +
        c.B.ToString("X2", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>A coverage raster for a <see cref="FillPlan"/>: <see cref="WidthPx"/>×<see cref="HeightPx"/> pixels
/// spanning <see cref="Box"/>, filled from <see cref="Loops"/> in <see cref="Color"/> at <see cref="Alpha"/>.</summary>
public sealed record FillRaster(Rect Box, int WidthPx, int HeightPx, IReadOnlyList<IReadOnlyList<Pt>> Loops, Rgb Color, byte Alpha);

/// <summary>How one fill is to be rendered: as loops, as a coverage raster, or as edges drawn as lines in
/// their own style, with an optional problem description.</summary>
public sealed record FillPlan(FillKind Kind, string? Problem, IReadOnlyList<IReadOnlyList<Pt>>? Loops,
    FillRaster? Raster, IReadOnlyList<LinePrim>? Edges, Style EdgeStyle);

/// <summary>How a fill is drawn: a filled region, hatch lines, a picture, or not at all.</summary>
public enum FillKind { Region, Lines, Picture, Nothing }

/// <summary>Turns a coverage raster into PNG bytes.</summary>
public interface IFillEncoder
{
    byte[] Png(FillRaster raster);
}
