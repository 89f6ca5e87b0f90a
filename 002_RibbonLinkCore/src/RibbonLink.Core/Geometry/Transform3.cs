/*
 * Maps a point by weighting each basis vector by the point's coordinates and adding the origin;
 * vectors skip the origin. Then composes two maps, TryInvert reverses one, and ToArray and
 * FromArray round-trip the twelve-number layout.
 */
namespace RibbonLink.Core.Geometry;

using System;

/// <summary>
/// An affine map in feet, serialised as
/// [bx.x,bx.y,bx.z, by.x,by.y,by.z, bz.x,bz.y,bz.z, origin.x,origin.y,origin.z].
/// Source.Then(T) means "go first by Source, then by T".
/// </summary>
public readonly record struct Transform3(Vec3 BasisX, Vec3 BasisY, Vec3 BasisZ, Vec3 Origin)
{
    public static readonly Transform3 Identity = new (new (1, 0, 0), new (0, 1, 0), new (0, 0, 1), new (0, 0, 0));

    public Vec3 ApplyVector(Vec3 v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
    public Vec3 Apply(Vec3 p) => Origin + ApplyVector(p);

    /// <summary>
    /// The bases are carried through o as directions and the origin as a point, so the result maps
    /// p to o.Apply(Apply(p)).
    /// </summary>
    public Transform3 Then(Transform3 o) => new (o.ApplyVector(BasisX), o.ApplyVector(BasisY), o.ApplyVector(BasisZ), o.Apply(Origin));

    public bool TryInvert(out Transform3 inverse)
    {
        double a = BasisX.X, b = BasisX.Y, c = BasisX.Z;
        double d = BasisY.X, e = BasisY.Y, f = BasisY.Z;
        double g = BasisZ.X, h = BasisZ.Y, i = BasisZ.Z;
        // Determinant of the basis matrix; under 1e-12 or NaN the map counts as singular and
        // Identity is returned with false.
        double det = a * (e * i - h * f) - d * (b * i - h * c) + g * (b * f - e * c);
        if (Math.Abs(det) < 1e-12 || double.IsNaN(det)) { inverse = Identity; return false; }
        double k = 1.0 / det;
        var rot = new Transform3(
            new ((e * i - h * f) * k, (h * c - b * i) * k, (b * f - e * c) * k),
            new ((g * f - d * i) * k, (a * i - g * c) * k, (d * c - a * f) * k),
            new ((d * h - g * e) * k, (g * b - a * h) * k, (a * e - d * b) * k),
            new (0, 0, 0));
        // The origin is pulled back through the inverted basis and negated: a shift by (2,0,0)
        // inverts to (-2,0,0).
        inverse = rot with { Origin = rot.ApplyVector(Origin) * -1 };
        return true;
    }

    /// <summary>In the serialised order.</summary>
    public double[] ToArray() => new[]
    {
        BasisX.X, BasisX.Y, BasisX.Z,
        BasisY.X, BasisY.Y, BasisY.Z,
        BasisZ.X, BasisZ.Y, BasisZ.Z,
        Origin.X, Origin.Y, Origin.Z,
    };

    public static Transform3 FromArray(double[] a) => new (new (a[0], a[1], a[2]), new (a[3], a[4], a[5]), new (a[6], a[7], a[8]), new (a[9], a[10], a[11]));
}
