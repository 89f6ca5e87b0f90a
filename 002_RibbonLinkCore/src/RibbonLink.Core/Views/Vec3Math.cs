using System;
using RibbonLink.Core.Geometry;

namespace RibbonLink.Core.Views;

/// <summary>Plain vector arithmetic on points and vectors.</summary>
public static class Vec3Math
{
    /// <summary>The dot product, for vectors and for points taken from a vector.</summary>
    public static double Dot(this Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    /// <summary>The cross product.</summary>
    public static Vec3 Cross(this Vec3 a, Vec3 b) => new(
        a.Y * b.Z - a.Z * b.Y,
        a.Z * b.X - a.X * b.Z,
        a.X * b.Y - a.Y * b.X);

    /// <summary>The length of a vector; a point is read as the vector that leaves the origin for it.</summary>
    public static double Length(this Vec3 a) => Math.Sqrt(a.Dot(a));

    /// <summary>The vector of length one in the same direction, or the vector unchanged when it is too short to have a direction at all.</summary>
    public static Vec3 Unit(this Vec3 a)
    {
        double length = a.Length();
        // Below 1e-12 the input comes back as it is, not divided by near zero. Callers can tell
        // this case apart because the result's length is not one.
        return length < 1e-12 ? a : a * (1 / length);
    }

    /// <summary>The distance between two points.</summary>
    public static double DistanceTo(this Vec3 a, Vec3 b) => (a - b).Length();
}
