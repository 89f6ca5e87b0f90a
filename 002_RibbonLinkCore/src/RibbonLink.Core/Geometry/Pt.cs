namespace RibbonLink.Core.Geometry;

using System;

/// <summary>A 2D point. Symbols live on the sheet plane, so only u,v are kept.</summary>
public readonly record struct Pt(double U, double V)
{
    /// <summary>
    /// Euclidean distance, so from (0,0) to (3,4) it is 5.
    /// </summary>
    public double DistanceTo(Pt o) => Math.Sqrt((U - o.U) * (U - o.U) + (V - o.V) * (V - o.V));

    public bool IsFinite => !double.IsNaN(U) && !double.IsInfinity(U) && !double.IsNaN(V) && !double.IsInfinity(V);
}
