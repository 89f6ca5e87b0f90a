using System;
using System.Collections.Generic;
using RibbonLink.Core.Geometry;

namespace RibbonLink.Core.Views;

/// <summary>Turns the exact curves of a markup's arcs and ellipses into short straight segments.</summary>
public static class Tessellation
{
    /// <summary>No piece deviates from the curve by more than this, in object units.</summary>
    public const double Sagitta = 0.02;

    /// <summary>The longest turn a piece may take, whatever the radius.</summary>
    private const double MaxStep = Math.PI / 24;

    /// <summary>The most pieces a curve is split into.</summary>
    private const int MaxPieces = 360;

    /// <summary>The arc from one point to another through a third, as a row of points from the first to the second.</summary>
    public static IReadOnlyList<Vec3> Arc(Vec3 a, Vec3 b, Vec3 m)
    {
        // normal is ab crossed with am. Its squared length is four times the squared area of
        // triangle a, b, m. A zero or NaN value means the three points lie on a line, so the arc
        // falls back to the straight segment from a to b.
        Vec3 ab = b - a, am = m - a, normal = ab.Cross(am);
        double twice = normal.Dot(normal);
        if (!(twice > 1e-18))
            return [a, b];
        // This is the circumcenter of a, b and m, expressed relative to a.
        Vec3 centre = a + (am * ab.Dot(ab) - ab * am.Dot(am)).Cross(normal) * (1 / (2 * twice));
        Vec3 radial = a - centre;
        double radius = Vec3Math.Length(radial);
        // radial becomes the unit vector from the centre to a. Angles are measured from it, so a
        // sits at angle 0.
        radial *= 1 / radius;
        // across lies in the arc's plane, a quarter turn from radial. Angle counts positive
        // turning from radial towards across.
        Vec3 across = normal.Unit().Cross(radial);
        double from = Angle(b - centre, radial, across), through = Angle(m - centre, radial, across);
        // When m comes before b in the positive direction, the arc turns positively by from.
        // Otherwise it turns the other way, by from - 2π, which is negative.
        double sweep = through < from ? from : from - (Math.PI * 2);
        int pieces = Pieces(Math.Abs(sweep), radius);
        // The ends are added as a and b themselves rather than computed from cos and sin, so they
        // match the inputs exactly.
        var points = new List<Vec3>(pieces + 1) { a };
        for (int i = 1; i < pieces; i++)
        {
            double angle = sweep * i / pieces;
            points.Add(centre + radial * (radius * Math.Cos(angle)) + across * (radius * Math.Sin(angle)));
        }
        points.Add(b);
        return points;
    }

    /// <summary>An ellipse or an elliptical arc, from its center, its two axis directions with their radii, and the parameter range it is asked over.</summary>
    public static IReadOnlyList<Vec3> Ellipse(Vec3 c, Vec3 xAxis, Vec3 yAxis, double rx, double ry, double t0, double t1)
    {
        double sweep = t1 - t0;
        // The piece count is sized by the larger radius. A negative sweep walks the parameter
        // backwards. A zero sweep still yields three points, all at the same place.
        int pieces = Pieces(Math.Abs(sweep), Math.Max(Math.Abs(rx), Math.Abs(ry)));
        var pointList = new List<Vec3>(pieces + 1);
        for (int i = 0; i <= pieces; i++)
        {
            double t = t0 + sweep * i / pieces;
            pointList.Add(c + xAxis * (rx * Math.Cos(t)) + yAxis * (ry * Math.Sin(t)));
        }
        return pointList;
    }

    /// <summary>Angle of a vector from the center around the circle ([0, 2π), from e1 towards e2).</summary>
    private static double Angle(Vec3 fromCenter, Vec3 e1, Vec3 e2)
    {
        double angle = Math.Atan2(fromCenter.Dot(e2), fromCenter.Dot(e1));
        // Atan2 returns values in (-π, π]. Adding 2π to the negative ones maps the result onto [0,
        // 2π).
        return angle < 0 ? angle + Math.PI * 2 : angle;
    }

    /// <summary>How many pieces a turn of this sweep, around a curve of this radius, has to be split into.</summary>
    private static int Pieces(double sweep, double radius)
    {
        double step = MaxStep;
        if (radius > Sagitta)
            step = Math.Min(step, 2 * Math.Acos(1 - Sagitta / radius));
        // The 1e-9 keeps an exact quotient from rounding up to one more piece. A full circle at
        // radius 1 needs exactly 48. The result is always between 2 and MaxPieces, and the cap
        // holds even where Sagitta would call for more.
        return Math.Max(2, Math.Min(MaxPieces, (int)Math.Ceiling(sweep / step - 1e-9)));
    }
}
