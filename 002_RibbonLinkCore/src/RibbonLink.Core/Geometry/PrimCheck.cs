using System;
using System.Collections.Generic;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.Geometry;

/// <summary>
/// Everything a downloaded symbol can hold that the family cannot make.
///
/// Returns null when the primitive is drawable, or the refusal.
/// </summary>
public static class PrimCheck
{
    /// <summary>Smallest area a kept fill loop may have, in square feet.</summary>
    const double AreaFloor = ModelTolerance * ModelTolerance;
    /// <summary>Points closer than this are one point, and a line under it is not a line.</summary>
    internal const double ModelTolerance = 0.00256;
    public static string? Problem(Prim p, double maxCoordinate = 1000)
    {
        switch (p)
        {
            case LinePrim l:
                return Bad(l.A, maxCoordinate) ?? Bad(l.B, maxCoordinate)
                    ?? (l.A.DistanceTo(l.B) < ModelTolerance ? "line is shorter than Revit's minimum" : null);

            case ArcPrim a:
                return ArcProblem(a, maxCoordinate);

            case EllipsePrim e:
                if (Bad(e.C, maxCoordinate) != null || !Finite(e.Rx) || !Finite(e.Ry) || !Finite(e.Rot)) return "ellipse has invalid numbers";
                return Math.Min(Math.Abs(e.Rx), Math.Abs(e.Ry)) < ModelTolerance ? "ellipse is smaller than Revit's minimum" : null;

            case TextPrim t:
                if (Bad(t.At, maxCoordinate) != null || !Finite(t.W) || !Finite(t.Rot) || !Finite(t.SizePt)) return "text has invalid numbers";
                if (string.IsNullOrWhiteSpace(t.Text)) return "text is empty";
                return t.SizePt <= 0 ? "text size is not positive" : null;

            case FillPrim f:
                return FillLoops(f, maxCoordinate).Count == 0 ? "fill is too small or degenerate" : null;

            case ImagePrim i:
                if (string.IsNullOrWhiteSpace(i.Path)) return "image has no file";
                if (!Finite(i.Rect.MinU) || !Finite(i.Rect.MinV) || !Finite(i.Rect.MaxU) || !Finite(i.Rect.MaxV))
                    return "image has invalid numbers";
                return i.Rect.Width < ModelTolerance || i.Rect.Height < ModelTolerance
                    ? "image is smaller than Revit's minimum" : null;

            default:
                return "unknown primitive";
        }
    }

    /// <summary>The loops a filled region will keep, each cleaned. An inner loop that degenerates is
    /// dropped; when the outer loop degenerates, nothing is kept.</summary>
    public static IReadOnlyList<IReadOnlyList<Pt>> FillLoops(FillPrim f, double maxCoordinate = 1000)
    {
        var loops = new List<IReadOnlyList<Pt>>();
        for (int i = 0; i < f.Loops.Count; i++)
        {
            IReadOnlyList<Pt>? loop = CleanLoop(f.Loops[i], maxCoordinate);
            if (loop == null)
            {
                // Without its outer loop the fill has nothing left to hold.
                if (i == 0) return new List<IReadOnlyList<Pt>>();
                continue;
            }
            loops.Add(loop);
        }
        return loops;
    }

    public static IReadOnlyList<Pt>? CleanLoop(IReadOnlyList<Pt> loop, double maxCoordinate = 1000)
    {
        var clean = new List<Pt>();
        foreach (Pt p in loop)
        {
            if (Bad(p, maxCoordinate) != null) return null;
            if (clean.Count == 0 || clean[clean.Count - 1].DistanceTo(p) >= ModelTolerance) clean.Add(p);
        }
        while (clean.Count > 1 && clean[0].DistanceTo(clean[clean.Count - 1]) < ModelTolerance) clean.RemoveAt(clean.Count - 1);
        return clean.Count >= 3 && Math.Abs(Area(clean)) >= AreaFloor ? clean : null;
    }

    public static double Area(IReadOnlyList<Pt> loop)
    {
        double sum = 0;
        for (int i = 0; i < loop.Count; i++)
        {
            Pt a = loop[i], b = loop[(i + 1) % loop.Count];
            sum += a.U * b.V - b.U * a.V;
        }
        return sum / 2;
    }

    static string? ArcProblem(ArcPrim a, double maxCoordinate)
    {
        string? bad = Bad(a.A, maxCoordinate) ?? Bad(a.B, maxCoordinate) ?? Bad(a.M, maxCoordinate);
        if (bad != null) return bad;

        // The three points must lie apart and not on one line.
        const double PlaneTolerance = ModelTolerance / 2;
        const double DirectionTolerance = ModelTolerance;
        double dirX = a.B.U - a.A.U, dirV = a.B.V - a.A.V;
        double dirLen = a.A.DistanceTo(a.B);
        if (dirLen < DirectionTolerance || a.A.DistanceTo(a.M) < PlaneTolerance || a.B.DistanceTo(a.M) < PlaneTolerance)
            return "arc is shorter than Revit's minimum";
        return Math.Abs(dirX * (a.M.V - a.A.V) - dirV * (a.M.U - a.A.U)) / dirLen < 0.00001 ? "arc is flat" : null;
    }

    static string? Bad(Pt p, double maxCoordinate) =>
        !p.IsFinite || Math.Abs(p.U) > maxCoordinate || Math.Abs(p.V) > maxCoordinate ? "point is not a usable sheet coordinate" : null;

    static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
