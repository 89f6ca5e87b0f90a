namespace RibbonLink.Core.Watching;

using RibbonLink.Core.Geometry;

/// <summary>
/// A curve by three points (its two ends and, for an arc, its midpoint).
/// </summary>
/// <param name="IsArc">Whether it is an arc.</param>
/// <param name="A">One end.</param>
/// <param name="B">The other end.</param>
/// <param name="M">The arc's midpoint; unused for a line.</param>
public readonly record struct CurveData(bool IsArc, Pt A, Pt B, Pt M);
