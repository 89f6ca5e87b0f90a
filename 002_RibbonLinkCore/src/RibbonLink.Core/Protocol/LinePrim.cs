using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RibbonLink.Core.Geometry;

namespace RibbonLink.Core.Protocol;

/// <summary>
/// One segment between two points.
/// </summary>
public sealed record LinePrim(Pt A, Pt B) : Prim
{
    public override JObject ToJson()
    {
        var o = Typed("line");
        o["a"] = J.Of(A);
        o["b"] = J.Of(B);
        return o;
    }
}

/// <summary>
/// A circular arc through a start point, an end point and one point on the curve.
/// </summary>
public sealed record ArcPrim(Pt A, Pt B, Pt M) : Prim
{
    public override JObject ToJson()
    {
        var o = Typed("arc");
        o["a"] = J.Of(A);
        o["b"] = J.Of(B);
        o["m"] = J.Of(M);
        return o;
    }
}

/// <summary>
/// An ellipse carried exactly, not as its polyline.
/// </summary>
public sealed record EllipsePrim(Pt C, double Rx, double Ry, double Rot) : Prim
{
    public override JObject ToJson()
    {
        var o = Typed("ellipse");
        o["c"] = J.Of(C);
        o["rx"] = Rx;
        o["ry"] = Ry;
        o["rot"] = Rot;
        return o;
    }
}

/// <summary>
/// Text at a point, with its width, size in points, font, alignment and rotation.
/// </summary>
public sealed record TextPrim(
    Pt At, double W, double SizePt, string Font, Align Align, double Rot, string Text) : Prim
{
    public override JObject ToJson()
    {
        var o = Typed("text");
        o["at"] = J.Of(At);
        o["w"] = W;
        o["size_pt"] = SizePt;
        o["font"] = Font;
        o["align"] = Align == Align.Center ? "center" : Align == Align.Right ? "right" : "left";
        o["rot"] = Rot;
        o["text"] = Text;
        return o;
    }
}

/// <summary>
/// The interior of a region. <c>Loops[0]</c> is the outer boundary and the rest are
/// cut out of it.
/// </summary>
public sealed record FillPrim(IReadOnlyList<IReadOnlyList<Pt>> Loops) : Prim
{
    public override JObject ToJson()
    {
        var o = Typed("fill");
        o["loops"] = J.Of(Loops, loop => J.Of(loop, p => J.Of(p)));
        return o;
    }
}

/// <summary>
/// A raster, at a rectangle. The image is referred to by its path, so no bytes
/// travel in the message.
/// </summary>
public sealed record ImagePrim(string Path, Rect Rect) : Prim
{
    public override JObject ToJson()
    {
        var o = Typed("image");
        o["path"] = Path;
        o["rect"] = J.Of(Rect);
        return o;
    }
}

/// <summary>How a text lines up on its anchor; on the wire "left", "center" or "right".</summary>
public enum Align { Left, Center, Right }
