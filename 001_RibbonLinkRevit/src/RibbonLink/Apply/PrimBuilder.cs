using Autodesk.Revit.DB;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using DbLine = Autodesk.Revit.DB.Line;

namespace RibbonLink.Apply;

/// <summary>
///     Primitives to Revit geometry on one view.  The mapping from markup space into the view lives here and nowhere
///     else: a point is the origin plus its U along the right direction and its V along the up direction.
///     Lines and arcs are detail curves with the style's line style; fills are filled regions drawn without outline
///     lines, or pictures or edges where the plan says so; text is a TextNote; images are ImageInstances.
/// </summary>
internal sealed class PrimBuilder
{
    private readonly Document _doc;
    private readonly View _view;
    private readonly Styles _styles;
    private readonly XYZ _origin;
    private readonly XYZ _right;
    private readonly XYZ _up;

    /// <summary>How many model units one paper foot holds: 1 on a sheet.</summary>
    private readonly double _modelPerPaper;

    /// <summary>The largest coordinate a drawn thing may have.</summary>
    private readonly double _maxCoordinate;

    /// <summary>On a sheet: already in paper feet at unit scale.</summary>
    public PrimBuilder(
        Document doc,
        ViewSheet sheet,
        Styles styles)
        : this(doc, sheet, styles, XYZ.Zero, XYZ.BasisX, XYZ.BasisY, modelPerPaper: 1, maxCoordinate: 1000)
    { }

    /// <summary>
    ///     On any other view: a point and two directions in the view plane.
    /// </summary>
    public PrimBuilder(
        Document doc,
        View view,
        Styles styles,
        XYZ origin,
        XYZ right,
        XYZ up,
        double modelPerPaper,
        double maxCoordinate)
    {
        _doc = doc;
        _view = view;
        _styles = styles;
        _origin = origin;
        _right = right;
        _up = up;

        _modelPerPaper = modelPerPaper;
        _maxCoordinate = maxCoordinate;
    }

    /// <summary>One detail curve per primitive; an ellipse where Revit refuses a full one gets split into halves.</summary>
    public List<Element> Build(
        Prim prim,
        Mark mark,
        ElementId? imageType = null)
    {
        return Build(prim, mark.Style, imageType);
    }

    /// <summary>Same as Build(Prim, Mark), for callers that have no Mark to hand.</summary>
    public List<Element> Build(
        Prim prim,
        Style style,
        ElementId? imageType = null)
    {
        switch (prim)
        {
            case LinePrim l:
            {
                DbLine line = DbLine.CreateBound(Xyz(l.A), Xyz(l.B));
                return One(Detail(line, style));
            }

            case ArcPrim a:
            {
                Arc arc = Arc.Create(Xyz(a.A), Xyz(a.B), Xyz(a.M));
                return One(Detail(arc, style));
            }

            case EllipsePrim e:
                return Ellipse(e, style);

            case TextPrim t:
                return One(Text(t, style));

            case FillPrim f:
                return Fill(f, style);

            case ImagePrim i:
                return Image(i, imageType);

            default:
                throw new NotSupportedException($"unknown primitive {prim.GetType().Name}");
        }
    }

    /// <summary>The revision cloud along the polygon, its line overridden like any line where that is possible.</summary>
    public Element BuildRevisionCloud(
        IReadOnlyList<Pt> polygon,
        ElementId revisionId,
        Style style)
    {
        List<Curve> curves = new();
        for (int i = 0; i < polygon.Count; i++)
        {
            curves.Add(DbLine.CreateBound(Xyz(polygon[i]), Xyz(polygon[(i + 1) % polygon.Count])));
        }

        RevisionCloud cloud = RevisionCloud.Create(_doc, _view, revisionId, curves);
        _styles.TryOverride(cloud, Role.Line, style);
        return cloud;
    }

    // --- helpers -------------------------------------------------------------------

    private XYZ Xyz(Pt p) { return _origin + _right * p.U + _up * p.V; }

    private static List<Element> One(Element e) { return new List<Element> { e }; }

    private DetailCurve Detail(
        Curve curve,
        Style style)
    {
        DetailCurve d = _doc.Create.NewDetailCurve(_view, curve);

        // A curve whose line style could not be set is deleted again rather than left on the view.
        try
        {
            d.LineStyle = _styles.Line(style);
        }
        catch (Exception)
        {
            _doc.Delete(d.Id);
            throw;
        }
        _styles.Override(d, Role.Line, style);

        return d;
    }

    /// <summary>
    ///     A full ellipse where Revit allows one; two half ellipses where it does not.  Ry may equal Rx, which is a circle.
    /// </summary>
    private List<Element> Ellipse(
        EllipsePrim e,
        Style style)
    {
        double r = e.Rot * Math.PI / 180;
        XYZ majAx = _right * Math.Cos(r) + _up * Math.Sin(r);
        XYZ minAx = _right * -Math.Sin(r) + _up * Math.Cos(r);
        XYZ center = Xyz(e.C);

        try
        {
            Ellipse full = Autodesk.Revit.DB.Ellipse.CreateCurve(center, e.Rx, e.Ry, majAx, minAx, 0, 2 * Math.PI);
            return One(Detail(full, style));
        }
        catch (Exception ex)
        {
            Log.Write($"full ellipse refused ({ex.Message}), drawing two halves");
        }

        Ellipse a = Autodesk.Revit.DB.Ellipse.CreateCurve(center, e.Rx, e.Ry, majAx, minAx, 0, Math.PI);
        Ellipse b = Autodesk.Revit.DB.Ellipse.CreateCurve(center, e.Rx, e.Ry, majAx, minAx, Math.PI, 2 * Math.PI);
        return new List<Element> { Detail(a, style), Detail(b, style) };
    }

    /// <summary>
    ///     The TextNote's width is in paper feet: the markup width divided by the model units one paper foot holds, and
    ///     never below a small minimum.
    /// </summary>
    private TextNote Text(
        TextPrim t,
        Style style)
    {
        ElementId type = _styles.Text(t.SizePt, t.Font, style);

        // Where the note's anchor sits for the text's width, alignment and rotation.
        Pt origin = TextAnchor.Position(t.At, t.W, t.Align, t.Rot);

        TextNoteOptions opts = new(type)
        {
            HorizontalAlignment = t.Align == Align.Center
                ? HorizontalTextAlignment.Center
                : t.Align == Align.Right
                    ? HorizontalTextAlignment.Right
                    : HorizontalTextAlignment.Left,
            VerticalAlignment = VerticalTextAlignment.Top,
            Rotation = t.Rot * Math.PI / 180,
        };

        string s = t.Text.Replace("\r\n", "\r").Replace('\n', '\r');   // TextNote wants CR line breaks

        TextNote? note = null;
        if (t.W > 0)
        {
            // A width Revit refuses falls back to a note Revit sizes itself.
            try { note = TextNote.Create(_doc, _view.Id, Xyz(origin), Math.Max(t.W / _modelPerPaper, 0.02), s, opts); }
            catch (Exception ex) { Log.Write($"text note width {t.W / _modelPerPaper} refused ({ex.Message}), letting Revit size it"); }
        }
        note = note ?? TextNote.Create(_doc, _view.Id, Xyz(origin), s, opts);

        _styles.Override(note, Role.Text, style);
        return note;
    }

    /// <summary>
    ///     A fill as its plan says: a filled region, a rasterised picture placed as an image, or its edges as detail
    ///     lines.  A plan with none of these is an error carrying the plan's problem.
    /// </summary>
    private List<Element> Fill(
        FillPrim f,
        Style style)
    {
        FillPlan plan = FillPictures.Plan(f, style, _view is ViewSheet, _maxCoordinate);
        switch (plan.Kind)
        {
            case FillKind.Region:
                return One(Region(plan.Loops!, style));

            case FillKind.Picture:
            {
                FillRaster raster = plan.Raster!;
                string file = FillFiles.Write(Encoder.Png(raster));
                return Image(new ImagePrim(file, raster.Box), null);
            }

            case FillKind.Lines:
            {
                List<Element> edges = new();
                try
                {
                    foreach (LinePrim edge in plan.Edges!)
                        edges.Add(Detail(DbLine.CreateBound(Xyz(edge.A), Xyz(edge.B)), plan.EdgeStyle!));
                }
                catch (Exception)
                {   // Half an outline left behind would stand in for the fill it never became
                    foreach (Element drawn in edges)
                        _doc.Delete(drawn.Id);
                    throw;
                }
                return edges;
            }
            default:
                throw new InvalidOperationException(plan.Problem ?? "nothing to draw");
        }
    }

    /// <summary>A filled region from the cleaned loops, without outline lines where an invisible line style exists.</summary>
    private FilledRegion Region(
        IReadOnlyList<IReadOnlyList<Pt>> cleaned,
        Style style)
    {
        List<CurveLoop> loops = new();
        foreach (IReadOnlyList<Pt> p in cleaned)
        {
            CurveLoop loop = new();
            for (int i = 0; i < p.Count; i++)
            {
                loop.Append(DbLine.CreateBound(Xyz(p[i]), Xyz(p[(i + 1) % p.Count])));
            }
            loops.Add(loop);
        }

        FilledRegion region = FilledRegion.Create(_doc, _styles.Fill(style), _view.Id, loops);

        // Without an invisible Lines style, Revit outlines the fill.
        try
        {
            GraphicsStyle? hidden = _styles.InvisibleLines();
            if (hidden is not null) region.SetLineStyleId(hidden.Id);
        }
        catch (Exception)
        {   // A region whose line style could not be set is not left behind
            _doc.Delete(region.Id);
            throw;
        }

        _styles.Override(region, Role.Fill, style);
        return region;
    }

    private static readonly IFillEncoder Encoder = new WpfFillEncoder();

    private List<Element> Image(
        ImagePrim i,
        ElementId? sharedType)
    {
        if (sharedType is not null)
        {
            // The caller holds one ImageType for this run; every copy can share it instead of each building its own.
            return new List<Element> { Place(i, sharedType) };
        }

        if (!File.Exists(i.Path))
        {
            throw new FileNotFoundException($"image file not found: {i.Path}");
        }

        ImageType type = ImageType.Create(_doc, new ImageTypeOptions(i.Path, false, ImageTypeSource.Import));

        try
        {
            return new List<Element> { Place(i, type.Id), type };
        }
        catch (Exception)
        {   // Otherwise the ImageType would linger in the project without a placement
            _doc.Delete(type.Id);
            throw;
        }
    }

    /// <summary>The placement on its own, on a type that may be shared between several.</summary>
    private ImageInstance Place(
        ImagePrim i,
        ElementId typeId)
    {
        XYZ at = Xyz(new Pt(i.Rect.MinU, i.Rect.MinV));

        ImageInstance instance = ImageInstance.Create(_doc, _view, typeId, new ImagePlacementOptions(at, BoxPlacement.BottomLeft));
        try
        {
            instance.LockProportions = false;
            instance.Width = i.Rect.Width;
            instance.Height = i.Rect.Height;
            instance.SetLocation(at, BoxPlacement.BottomLeft);
            instance.DrawLayer = DrawLayer.Foreground;
        }
        catch (Exception)
        {   // A placement Revit would not finish must not stand as a half-set image
            _doc.Delete(instance.Id);
            throw;
        }

        return instance;
    }
}
