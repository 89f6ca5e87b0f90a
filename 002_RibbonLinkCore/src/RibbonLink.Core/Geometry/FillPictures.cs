using System;
using System.Collections.Generic;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.Geometry;

/// <summary>
/// How a FillPrim becomes something the family can hold: a filled region off the sheet, plain lines
/// for a small three-point arrowhead, or a picture stretched over its box.
/// </summary>
public static class FillPictures
{
    /// <summary>Resolution of a raster, in image pixels per sheet foot.</summary>
    public const double PixelsPerFoot = 192.0;
    /// <summary>Longest side of a raster, in pixels.</summary>
    public const int MaxSidePx = 4096;
    /// <summary>Below this size, in feet, a three-point fill is drawn as lines instead of a picture.</summary>
    public const double ArrowheadMaxFt = 12.0 / 12.0 / 24.0;

    public static FillPlan Plan(FillPrim fill, Style style, bool onSheet, double maxCoordinate = 1000)
    {
        IReadOnlyList<IReadOnlyList<Pt>> loops = PrimCheck.FillLoops(fill, maxCoordinate);
        if (loops.Count == 0) return Nothing("fill is too small or degenerate");

        if (!onSheet) return new FillPlan(FillKind.Region, null, loops, null, null, null);

        Rect box = BoxOf(loops);
        Rgb color = ColorMap.ToRgb(style.Fill ?? style.Color);
        double opacity = ColorMap.FillOpacity(style);

        // A small three-point fill is an arrowhead: one LinePrim per edge, closing back to the first point.
        if (loops.Count == 1 && loops[0].Count == 3 && Math.Max(box.Width, box.Height) < ArrowheadMaxFt)
        {
            IReadOnlyList<Pt> p = loops[0];
            var segments = new List<LinePrim> { new(p[0], p[1]), new(p[1], p[2]), new(p[2], p[0]) };
            return new FillPlan(FillKind.Lines, null, null, null, segments, new Style(color.Rgb24, opacity, style.WidthPt, new double[0], null, 1));
        }

        // Thinner than the minimum size cannot become a picture.
        if (box.Width < PrimCheck.ModelTolerance || box.Height < PrimCheck.ModelTolerance) return Nothing("fill is too thin to draw as a picture");

        double perFoot = PixelsPerFoot;
        double longest = Math.Max(box.Width, box.Height);
        if (longest * perFoot > MaxSidePx) perFoot = MaxSidePx / longest;
        int w = Pixels(box.Width, perFoot), h = Pixels(box.Height, perFoot);

        var projected = new List<IReadOnlyList<Pt>>();
        foreach (IReadOnlyList<Pt> loop in loops)
        {
            var p = new List<Pt>(loop.Count);
            foreach (Pt q in loop)
                p.Add(new ((q.U - box.MinU) / box.Width * w, (box.MaxV - q.V) / box.Height * h));
            projected.Add(p);
        }

        var raster = new FillRaster(box, w, h, projected, color, (byte)Math.Round(opacity * 255));
        return new FillPlan(FillKind.Picture, null, null, raster, null, null);
    }

    /// <summary>Bounding box in sheet feet.</summary>
    public static Rect BoxOf(IReadOnlyList<IReadOnlyList<Pt>> loops)
    {
        double minU = double.MaxValue, minV = double.MaxValue, maxU = double.MinValue, maxV = double.MinValue;
        foreach (IReadOnlyList<Pt> loop in loops)
            foreach (Pt p in loop)
            {
                minU = Math.Min(minU, p.U); minV = Math.Min(minV, p.V);
                maxU = Math.Max(maxU, p.U); maxV = Math.Max(maxV, p.V);
            }
        return new (minU, minV, maxU, maxV);
    }

    /// <summary>Pixel count for a length in feet, at least one and at most MaxSidePx.</summary>
    static int Pixels(double feet, double perFoot) => Math.Max(1, Math.Min(MaxSidePx, (int)Math.Ceiling(feet * perFoot - 1e-9)));

    static FillPlan Nothing(string why) => new (FillKind.Nothing, why, null, null, null, null);
}
