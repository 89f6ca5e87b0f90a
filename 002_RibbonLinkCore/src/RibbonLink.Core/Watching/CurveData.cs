namespace RibbonLink.Core.Watching;

using RibbonLink.Core.Geometry;

/// <summary>
/// 曲線の三点（始点・終点・中点）。
/// </summary>
/// <param name="IsArc">円弧かどうか。</param>
/// <param name="A">一方の端点。</param>
/// <param name="B">もう一方の端点。</param>
/// <param name="M">中点。</param>
public readonly record struct CurveData(bool IsArc, Pt A, Pt B, Pt M);
