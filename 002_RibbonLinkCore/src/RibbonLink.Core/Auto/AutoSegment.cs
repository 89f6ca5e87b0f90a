/*
 * An immutable line segment from (X1, Y1) to (X2, Y2).
 */
namespace RibbonLink.Core.Auto;

public sealed record AutoSegment(double X1, double Y1, double X2, double Y2);
