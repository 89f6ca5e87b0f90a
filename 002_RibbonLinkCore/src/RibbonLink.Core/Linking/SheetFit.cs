using System;
using System.Collections.Generic;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Localization;
using RibbonLink.Core.Publishing;

namespace RibbonLink.Core.Linking;

/// <summary>
/// How a sheet sits on a page: at its own size, uniformly scaled, or
/// different.
///
/// The scale factor is <b>uniform</b>, so both sides of the page must agree
/// on it. The page is compared as it is <b>seen</b>: a page rotated by 90 or
/// 270 degrees has its width and height swapped before the comparison.
///
/// <para>
/// Tolerances are relative as well as absolute, whichever is larger. A
/// scaled copy whose sides do not share one factor is <b>not</b> the same
/// sheet.
/// </para>
/// </summary>
public readonly record struct SizeCheck(SizeKind Kind, double Scale)
{
    /// <summary>
    /// Absolute, in points.
    /// </summary>
    public const double TolerancePt = 2.0;

    /// <summary>
    /// Relative, as a share of the expected size.
    /// </summary>
    public const double ToleranceShare = 0.005;

    /// <summary>
    /// How close the sides' ratios must be, as a share of the larger one, to
    /// count as one factor.
    /// </summary>
    public const double UniformShare = 0.02;

    /// <summary>
    /// The judgement for one sheet against one page. <c>widthPt</c> and
    /// <c>heightPt</c> are the <b>stored</b> page; for a rotate of 90 or 270
    /// they are swapped so the page is compared as it is shown.
    /// </summary>
    public static SizeCheck Of(
        double widthPt, double heightPt, int rotate,
        Rect outline, Pt? titleBlock)
    {
        // Only exactly 90 or 270 swaps here, because rotate is not normalized in this method.
        double a = rotate is 90 or 270 ? heightPt : widthPt;
        double b = rotate is 90 or 270 ? widthPt : heightPt;

        // An outline 1 wide expects 864 points. The title block, when present, adds a second
        // candidate, and either one may match.
        var expected = new List<(double A0, double B0)>
        {
            (outline.Width * 864, outline.Height * 864),
        };
        if (titleBlock is { } tb)
            expected.Add((tb.U * 864, tb.V * 864));

        // Candidates that are zero, negative or NaN are dropped. A page side that is NaN also
        // fails !(x > 0), so the result is Unknown.
        expected.RemoveAll(e => e.A0 <= 0 || e.B0 <= 0
            || double.IsNaN(e.A0) || double.IsNaN(e.B0));
        if (expected.Count == 0 || !(a > 0) || !(b > 0))
            return new SizeCheck(SizeKind.Unknown, 0);

        // Every candidate is tried for Same before any is tried for Scaled. An exact match on the
        // title block therefore beats a scaled match on the outline.
        foreach (var (a0, b0) in expected)
            if (Near(a, a0) && Near(b, b0))
                return new SizeCheck(SizeKind.Same, 1);

        foreach (var (a0, b0) in expected)
        {
            // For example, ratios of 2 and 1.97 differ by 0.03, which is within 0.02 × 2 = 0.04,
            // so the result is Scaled with a factor of 1.985. Ratios of 2 and 1.95 are Different.
            double ra = a / a0;
            double rb = b / b0;
            if (Math.Abs(ra - rb) <= UniformShare * Math.Max(ra, rb))
                return new SizeCheck(SizeKind.Scaled, (ra + rb) / 2);
        }

        return new SizeCheck(SizeKind.Different, 0);
    }

    /// <summary>
    /// Within <see cref="TolerancePt"/> or <see cref="ToleranceShare"/> of
    /// the expected size, whichever is larger.
    /// </summary>
    public static bool Near(double a, double expected)
        => Math.Abs(a - expected) <= Math.Max(TolerancePt, ToleranceShare * expected);

    /// <summary>
    /// The factor is formatted with the invariant culture and at most two decimals, so it reads the
    /// same in every locale.
    /// </summary>
    public string Describe() => Kind switch
    {
        SizeKind.Same => L.T("same size"),
        SizeKind.Scaled => L.F("scaled {factor}x",
            ("factor", Scale.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture))),
        SizeKind.Different => L.T("different size"),
        _ => L.T("unknown"),
    };
}

/// <summary>
/// Where a printed page stands in sheet space: the map from a sheet's
/// outline onto the page it was printed on, including the page's rotation.
/// </summary>
public static class SheetFit
{
    /// <summary>
    /// <paramref name="size"/> is taken on trust. <see cref="SizeKind.Same"/>
    /// uses the paper transform; anything else fits the outline to the page
    /// <i>as it is seen</i>. A rotate other than 90/180/270 rotates nothing.
    /// </summary>
    public static Affine2 ToPage(Rect outline, double widthPt, double heightPt, int rotate, SizeKind size)
    {
        // The rotation is normalized first, so Turned only ever sees the normalized value.
        rotate = PdfPages.Normalize(rotate);
        bool swaps = rotate is 90 or 270;
        double seenW = swaps ? heightPt : widthPt;
        double seenH = swaps ? widthPt : heightPt;
        // A degenerate outline cannot be fitted: Fit would divide by zero.
        if (!(outline.Width > 0 && outline.Height > 0)) return Turned(SheetSpace.ToPage(outline), rotate, widthPt, heightPt);
        // Only a size judged Same keeps the paper transform. Scaled, Different and Unknown are all
        // centred by Fit.
        var seen = size == SizeKind.Same ? SheetSpace.Paper(seenW, seenH) : Fit(outline, seenW, seenH);
        return Turned(seen, rotate, widthPt, heightPt);
    }

    /// <summary>
    /// The same fit, against the page's box rather than its declared size,
    /// moved to the box's corner.
    ///
    /// <para>
    /// Pages that carry no box are fitted exactly as before. Boxes whose
    /// corner is the origin change nothing either: the offset is 0.
    /// </para>
    /// </summary>
    public static Affine2 ToPage(Rect outline, PdfPage page, SizeKind size)
    {
        if (page.Box is not { } box)
            return ToPage(outline, page.WidthPt, page.HeightPt, page.Rotate, size);

        int rotate = PdfPages.Normalize(page.Rotate);
        bool swaps = rotate is 90 or 270;
        // The seen size uses the swapped box sides. Turned still receives the stored box sides,
        // because it maps into the stored page.
        double seenW = swaps ? box.Height : box.Width;
        double seenH = swaps ? box.Width : box.Height;
        var seen = !(outline.Width > 0 && outline.Height > 0)
            ? SheetSpace.ToPage(outline)
            : size == SizeKind.Same ? SheetSpace.Paper(seenW, seenH) : Fit(outline, seenW, seenH);

        // The box offset is applied last, after the turn, so it moves the result in stored-page
        // coordinates.
        return Turned(seen, rotate, box.Width, box.Height)
            .Then(Affine2.Translation(box.MinU, box.MinV));
    }

    /// <summary>
    /// The as-seen sheet drawn into the <i>stored</i> page, one quarter turn
    /// per 90 degrees of rotation.
    /// </summary>
    internal static Affine2 Turned(Affine2 seen, int rotate, double widthPt, double heightPt) => rotate switch
    {
        90 => seen.Then(new Affine2(0, 1, -1, 0, widthPt, 0)),
        180 => seen.Then(new Affine2(-1, 0, 0, -1, widthPt, heightPt)),
        270 => seen.Then(new Affine2(0, -1, 1, 0, 0, heightPt)),
        _ => seen,
    };

    /// <summary>
    /// A uniform scale equal to the limiting axis's zoom, with the outline
    /// centred on the page.
    /// </summary>
    internal static Affine2 Fit(Rect outline, double w, double h)
    {
        // For an outline of 10 × 5 at the origin on a 100 × 100 page, zoom is min(10, 20) = 10.
        // That gives tx = 0 and ty = 25, so the outline is centred vertically.
        double zoom = Math.Min(w / outline.Width, h / outline.Height);
        double tx = w / 2 - outline.MinU * zoom - outline.Width * zoom / 2;
        double ty = h / 2 - outline.MinV * zoom - outline.Height * zoom / 2;
        return new Affine2(zoom, 0, 0, zoom, tx, ty);
    }
}

/// <summary>How a page's size compares with its sheet's.</summary>
public enum SizeKind { Unknown, Same, Scaled, Different }
