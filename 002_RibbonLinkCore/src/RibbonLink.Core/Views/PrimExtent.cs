using System;
using System.Collections.Generic;
using System.Linq;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.Views;

/// <summary>
/// How far a wire's primitives reach.
/// </summary>
public static class PrimExtent
{
    /// <summary>The bounding box of the primitives, or null for none.</summary>
    public static Rect? Of(IEnumerable<Prim> prims)
    {
        // The box starts inverted, so the first point sets all four bounds.
        var u0 = double.MaxValue;
        var v0 = double.MaxValue;
        var u1 = double.MinValue;
        var v1 = double.MinValue;

        foreach (var p in prims)
        {
            foreach (var b in Points(p))
            {
                u0 = Math.Min(u0, b.U);
                v0 = Math.Min(v0, b.V);
                u1 = Math.Max(u1, b.U);
                v1 = Math.Max(v1, b.V);
            }
        }

        // u0 > u1 only when no point was seen, for example with no prims or only unknown kinds.
        return u0 > u1 ? null : new Rect(u0, v0, u1, v1);
    }

    /// <summary>The points a primitive reaches through.</summary>
    /// <remarks>
    /// An arc is represented by its tessellated points.
    /// </remarks>
    public static IEnumerable<Pt> Points(Prim prim) => prim switch
    {
        LinePrim l => new[] { l.A, l.B },
        ArcPrim a => Tessellation.Arc(Flat(a.A), Flat(a.B), Flat(a.M)).Select(p => new Pt(p.X, p.Y)),
        EllipsePrim e => Ring(e),
        TextPrim t => TextBox(t),
        FillPrim f => f.Loops.SelectMany(loop => loop),
        ImagePrim i => new[] { new Pt(i.Rect.MinU, i.Rect.MinV), new Pt(i.Rect.MaxU, i.Rect.MaxV) },
        _ => Array.Empty<Pt>(),
    };

    /// <summary>
    /// Arcs are tessellated at Z 0, and only X and Y are read back.
    /// </summary>
    static Vec3 Flat(Pt p) => new(p.U, p.V, 0);

    // An ellipse's extent is what its radii and its tilt say, without sampling it.
    static IEnumerable<Pt> Ring(EllipsePrim e)
    {
        // The half-extent of a rotated ellipse along each axis.
        var t = e.Rot * Math.PI / 180;
        // Rot is in degrees. For example, Rx 2, Ry 1 and Rot 90 give hx 1 and hy 2.
        var hx = Math.Sqrt(Math.Pow(e.Rx * Math.Cos(t), 2) + Math.Pow(e.Ry * Math.Sin(t), 2));
        var hy = Math.Sqrt(Math.Pow(e.Rx * Math.Sin(t), 2) + Math.Pow(e.Ry * Math.Cos(t), 2));

        return new[] { new Pt(e.C.U - hx, e.C.V - hy), new Pt(e.C.U + hx, e.C.V + hy) };
    }

    // The box is estimated from the character count and the text size, unless the
    // text gives its own width; it is rotated with the text.
    static IEnumerable<Pt> TextBox(TextPrim t)
    {
        // Split always returns at least one line, so Max below does not throw on empty text.
        var lines = t.Text.Split('\n');
        var em = t.SizePt / 864.0;
        // Trailing '\r' is trimmed so CRLF text is not one character wider. For example, a
        // 10-character longest line gives a width of 6 em.
        var width = (t.W > 0 ? t.W : lines.Max(l => l.TrimEnd('\r').Length) * em * 0.6);
        var height = lines.Length * em * 1.25;

        var rot = t.Rot * Math.PI / 180;
        var along = new Pt(Math.Cos(rot), Math.Sin(rot));
        // At Rot 0, down is (0, -1), so the box hangs below At in V.
        var down = new Pt(Math.Sin(rot), -Math.Cos(rot));

        Pt Corner(double w, double h)
            => new(t.At.U + along.U * w + down.U * h,
                   t.At.V + along.V * w + down.V * h);

        // All four corners are returned because, once the box is rotated, any of them can be an
        // extreme.
        return new[] { Corner(0, 0), Corner(width, 0), Corner(width, height), Corner(0, height) };
    }
}
