using System;
using System.Collections.Generic;
using System.Linq;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.Views;

/// <summary>
/// One polyline: a run of points joined in order, and one colour for all of it.
/// Everything that paints the overlay is a list of these. Arcs and ellipses are
/// tessellated (<see cref="Tessellation"/>) into straight chords, so there is
/// nothing curved in this type.
/// </summary>
/// <param name="Points">Vertices 2..n chain 1..n-1, in model XY.</param>
/// <param name="Rgb">0xRRGGBB.</param>
public sealed record OverlayPath(IReadOnlyList<Vec3> Points, uint Rgb)
{
    /// <summary>A line between two points.</summary>
    public static OverlayPath Line(Vec3 a, Vec3 b, uint rgb)
        => new(new[] { a, b }, rgb);

    /// <summary>An arc, faceted. <paramref name="m"/> is where it passes.</summary>
    public static OverlayPath Arc(Vec3 a, Vec3 b, Vec3 m, uint rgb)
        => new(Tessellation.Arc(a, b, m), rgb);

    /// <summary>An ellipse, or a circle when the radii agree.</summary>
    public static OverlayPath Ellipse(Vec3 c, Vec3 xAxis, Vec3 yAxis, double rx, double ry,
                                      double t0, double t1, uint rgb)
        => new(Tessellation.Ellipse(c, xAxis, yAxis, rx, ry, t0, t1), rgb);
}

/// <summary>
/// One packed piece of overlay geometry, as handed to the host.
/// </summary>
/// <remarks>
/// One position per vertex, one colour per vertex, and the line indices two at a
/// time through that pool. Positions are kept in double here.
/// </remarks>
public sealed record OverlayChunk(Vec3[] Positions, uint[] Colors, int[] Lines)
{
    /// <summary>The chunk's own vertex count. Lines that share geometry do not share a vertex here.</summary>
    public int VertexCount => Positions.Length;

    /// <summary>The chunk's own line count, each a pair of vertices.</summary>
    public int LineCount => Lines.Length / 2;
}

/// <summary>
/// Packing overlay paths into chunks of bounded vertex count.
/// </summary>
/// <remarks>
/// A polyline that does not fit in one chunk is split, and every split repeats its
/// join point, so the two parts meet exactly.
/// </remarks>
public static class OverlayBuffers
{
    /// <summary>
    /// The default bound on the number of vertices in one chunk.
    /// </summary>
    public const int MaxVertices = 60_000;

    /// <summary>
    /// Packs the paths into chunks of at most <paramref name="maxVertices"/> vertices each.
    /// </summary>
    public static IReadOnlyList<OverlayChunk> Build(IEnumerable<OverlayPath> paths, int maxVertices = MaxVertices)
    {
        if (maxVertices < 2) throw new ArgumentOutOfRangeException(nameof(maxVertices), "a chunk needs room for at least one line");

        var chunks = new List<OverlayChunk>();
        var positions = new List<Vec3>();
        var colors = new List<uint>();
        var lines = new List<int>();

        void Flush()
        {
            // A chunk is only emitted when it has at least one line. Every part has at least two
            // points, so vertices never go out without lines.
            if (lines.Count > 0) chunks.Add(new OverlayChunk(positions.ToArray(), colors.ToArray(), lines.ToArray()));
            positions.Clear();
            colors.Clear();
            lines.Clear();
        }

        foreach (var path in paths)
        {
            // After dropping repeats, a path left with fewer than two points draws nothing,
            // because the loop needs two.
            var points = Distinct(path.Points);
            var i = 0;

            while (i < points.Count - 1)
            {
                // Fill the chunk with as much of this path as its vertex budget
                // takes, flushing first only when that part will not fit into
                // what is already there. A part needs two vertices, so a budget of
                // one or less could never close a segment and the loop would never
                // advance.
                var count = Math.Min(points.Count - i, maxVertices);
                // Vertex budget example: with the default 60000, a chunk holding 59990 vertices
                // and a 20-point path flushes, and the path starts a new chunk. A 150000-point
                // path splits into parts of 60000, 60000 and 30002 points, each starting on the
                // previous part's last point.
                if (positions.Count + count > maxVertices) Flush();

                // Line indices point into this chunk's own pool, so they are offset past the
                // vertices earlier paths already put there.
                var start = positions.Count;
                for (var k = 0; k < count; k++)
                {
                    positions.Add(points[i + k]);
                    colors.Add(path.Rgb);

                    // The first vertex of a part opens no line. Each later vertex closes a line
                    // with the one before it.
                    if (k > 0)
                    {
                        lines.Add(start + k - 1);
                        lines.Add(start + k);
                    }
                }

                // The last point opens the next part, so the two meet exactly.
                i += count - 1;
            }
        }

        // This emits the last, partly filled chunk.
        Flush();
        return chunks;
    }

    /// <summary>Everything the paths reach through, in model space, or null for none.</summary>
    public static (Vec3 Min, Vec3 Max)? Bounds(IEnumerable<OverlayPath> paths)
    {
        // Bounds reads the raw points, so it does not apply the repeat-dropping that Build does.
        var all = paths.SelectMany(p => p.Points).ToList();
        if (all.Count == 0) return null;

        return (new Vec3(all.Min(p => p.X), all.Min(p => p.Y), all.Min(p => p.Z)),
                new Vec3(all.Max(p => p.X), all.Max(p => p.Y), all.Max(p => p.Z)));
    }

    // Drops each point that coincides with the one before it, which would make a
    // zero-length line.
    static List<Vec3> Distinct(IReadOnlyList<Vec3> points)
    {
        var kept = new List<Vec3>(points.Count);

        foreach (var p in points)
        {
            // Only a point within 1e-9 of the one kept just before it is dropped. A closed loop
            // keeps its repeated end point.
            if (kept.Count == 0 || Vec3Math.DistanceTo(kept[kept.Count - 1], p) > 1e-9)
                kept.Add(p);
        }

        return kept;
    }
}
