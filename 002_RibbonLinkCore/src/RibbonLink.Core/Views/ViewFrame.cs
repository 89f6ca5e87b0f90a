using RibbonLink.Core.Geometry;

namespace RibbonLink.Core.Views;

/// <summary>The plane of a view, in document space: its origin, the two directions a point of the view lies along from it, one unit each, and the direction the view is looked along.</summary>
public sealed record ViewFrame(Vec3 Origin, Vec3 Right, Vec3 Up, Vec3 Normal)
{
    /// <summary>The same plane, with its directions turned into vectors of length one.</summary>
    /// <remarks><paramref name="viewDirection"/> is the direction the view is looked in, and is read as <paramref name="right"/> crossed with <paramref name="up"/> when it is too short to be one.</remarks>
    public static ViewFrame Of(Vec3 origin, Vec3 right, Vec3 up, Vec3 viewDirection)
    {
        Vec3 u = right.Unit(), v = up.Unit(), n = viewDirection.Unit();
        // A view direction too short to normalise comes back short from Unit. A length under 0.5
        // therefore marks that case, and the normal is rebuilt from right and up.
        return new(origin, u, v, n.Length() < 0.5 ? u.Cross(v).Unit() : n);
    }

    /// <summary>The document point at the given coordinates on the plane, measured from <see cref="Origin"/>.</summary>
    public Vec3 Lift(Pt p) => Origin + (Right * p.U) + (Up * p.V);

    /// <summary>A direction on the plane, in document space, with no origin in it.</summary>
    public Vec3 LiftVector(Pt v) => (Right * v.U) + (Up * v.V);

    /// <summary>A document point as the plane sees it: its coordinates along <see cref="Right"/> and <see cref="Up"/>, which <see cref="Lift"/> takes back out again.</summary>
    public Pt Coordinates(Vec3 model)
    {
        Vec3 offset = model - Origin;
        // These dot products undo Lift only while Right and Up are perpendicular and each of
        // length one.
        return new(offset.Dot(Right), offset.Dot(Up));
    }

    /// <summary>How far in front of the plane, along <see cref="Normal"/>, a document point is.</summary>
    public double DistanceFromPlane(Vec3 model) => (model - Origin).Dot(Normal);
}
