namespace RibbonLink.Core.Geometry;

/// <summary>An axis-aligned box on the sheet, in feet.</summary>
public readonly record struct Rect(double MinU, double MinV, double MaxU, double MaxV)
{
    /// <summary>
    /// Not clamped, so a box with MinU above MaxU gives a negative width.
    /// </summary>
    public double Width => MaxU - MinU;
    public double Height => MaxV - MinV;
}
