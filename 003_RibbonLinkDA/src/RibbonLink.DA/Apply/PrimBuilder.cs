/*
 * Turns protocol primitives (lines, arcs, ellipses, text, fills, images) and revision-cloud
 * polygons into Revit elements in one view. Every paper point goes through Xyz, which maps (U,V)
 * to origin + right·U + up·V, so one class serves a sheet, a plan point or a model point by
 * changing only the frame. The look is delegated to the shared Styles: a line style or type is
 * picked while building, then view overrides are applied. Detail, Region, Place, Image and the
 * line-fill path delete what they created when a later step throws, and then rethrow.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Protocol;
using DbColor = Autodesk.Revit.DB.Color;
using DbCurve = Autodesk.Revit.DB.Curve;
using DbElement = Autodesk.Revit.DB.Element;
using DbEllipse = Autodesk.Revit.DB.Ellipse;
using DbStyle = Autodesk.Revit.DB.GraphicsStyle;

namespace RibbonLink.Apply
{
    // builds the Revit elements of one primitive: translate to model feet,
    // rotate about the centre, mirror, paint the stroke style. Fails clean:
    // whatever a failed step created is deleted again
    internal sealed class PrimBuilder
    {
        /// <summary>
        /// static and shared by every builder; it is used only by Picture fills, to encode a raster
        /// as PNG bytes.
        /// </summary>
        private static readonly IFillEncoder Encoder = new WpfFillEncoder();
        private readonly Document _doc;
        private readonly View _view;
        private readonly Styles _styles;
        /// <summary>
        /// the frame Xyz maps paper points into; Ellipse also takes its axes from _right and _up.
        /// </summary>
        private readonly XYZ _origin, _right, _up;
        /// <summary>
        /// used only to turn a text box width into a note width; the sheet constructor passes 1, so
        /// widths pass through unchanged.
        /// </summary>
        private readonly double _modelPerPaper;     // a plan supplies the actual scale
        /// <summary>
        /// handed to FillPictures.Plan; the sheet constructor passes 1000.
        /// </summary>
        private readonly double _maxCoordinate;

        /// <summary>
        /// sheet placement: zero origin, X and Y axes and scale 1, so a paper point (u,v) lands at
        /// (u,v,0).
        /// </summary>
        public PrimBuilder(Document doc, ViewSheet sheet, Styles styles)
            : this(doc, sheet, styles, XYZ.Zero, XYZ.BasisX, XYZ.BasisY, 1d, 1000d) { }

        // every path carries its own footing, so the three placements
        // (paper origin, plan point, model point) are one call apart
        public PrimBuilder(Document doc, View view, Styles styles,
            XYZ origin, XYZ right, XYZ up, double modelPerPaper, double maxCoordinate)
        {
            _doc = doc; _view = view; _styles = styles;
            _origin = origin; _right = right; _up = up;
            _modelPerPaper = modelPerPaper; _maxCoordinate = maxCoordinate;
        }

        // imageType lets the caller share one image type across many fills on a plan
        public List<DbElement> Build(Prim prim, Mark mark, ElementId imageType = null)
        {
            // a mark contributes only its style here.
            return Build(prim, mark.Style, imageType);
        }

        public List<DbElement> Build(Prim prim, Style style, ElementId imageType = null)
        {
            switch (prim)
            {
                case LinePrim l:
                    // one bound line from A to B, styled through Detail.
                    return One(Detail(Line.CreateBound(Xyz(l.A), Xyz(l.B)), style));
                case ArcPrim a:
                    // this Revit overload takes the two ends first and then a point on the arc, so
                    // A and B are the ends and M lies between them.
                    return One(Detail(Arc.Create(Xyz(a.A), Xyz(a.B), Xyz(a.M)), style));
                case EllipsePrim e:
                    return Ellipse(e, style);
                case TextPrim t:
                    return One(Text(t, style));
                case FillPrim f:
                    return Fill(f, style);
                case ImagePrim i:
                    // images take no style, only the optional shared type.
                    return Image(i, imageType);
                default:
                    throw new System.NotSupportedException("unknown primitive " + prim.GetType().Name);
            }
        }

        public DbElement BuildRevisionCloud(IReadOnlyList<Pt> polygon, ElementId revisionId, Style style)
        {
            // the modulo closes the ring: 4 points give 4 lines, the last from point 3 back to
            // point 0.
            var curves = new List<DbCurve>();
            for (int k = 0; k < polygon.Count; k++)
                curves.Add(Line.CreateBound(Xyz(polygon[k]), Xyz(polygon[(k + 1) % polygon.Count])));
            RevisionCloud cloud = RevisionCloud.Create(_doc, _view, revisionId, curves);
            // TryOverride, not Override, so a refused override only logs for this cloud and does
            // not switch later elements to styling by type.
            _styles.TryOverride(cloud, Role.Line, style);
            return cloud;
        }

        // the whole turn first, two halves where Revit refuses it
        private List<DbElement> Ellipse(EllipsePrim e, Style style)
        {
            // degrees to radians; Rot 90 gives t = π/2, so major = _up and minor = -_right.
            double t = e.Rot * System.Math.PI / 180;
            var major = _right * System.Math.Cos(t) + _up * System.Math.Sin(t);    // R(rot) applied to east
            var minor = _right * -System.Math.Sin(t) + _up * System.Math.Cos(t);
            XYZ c = Xyz(e.C);
            try { return One(Detail(DbEllipse.CreateCurve(c, e.Rx, e.Ry, major, minor,
                0, 2 * System.Math.PI), style)); }
            catch (System.Exception ex)    // a Revit build that refuses the whole turn
            { Log.Write("full ellipse refused (" + ex.Message + "), drawing two halves"); }
            // both halves share centre, radii and axes, so the first ends at π exactly where the
            // second begins.
            return new List<DbElement>
            {
                Detail(DbEllipse.CreateCurve(c, e.Rx, e.Ry, major, minor,
                    0, System.Math.PI), style),
                Detail(DbEllipse.CreateCurve(c, e.Rx, e.Ry, major, minor,
                    System.Math.PI, 2 * System.Math.PI), style)
            };
        }

        private TextNote Text(TextPrim t, Style style)
        {
            // a cached text type for this quantized size, font and (when overrides are off)
            // colour.
            ElementId type = _styles.Text(t.SizePt, t.Font, style);
            Pt anchor = TextAnchor.Position(t.At, t.W, t.Align, t.Rot);
            XYZ at = Xyz(anchor);

            // Center and Right map across; any other alignment becomes Left.
            var options = new TextNoteOptions(type)
            {
                HorizontalAlignment = t.Align == Align.Center ? HorizontalTextAlignment.Center
                    : t.Align == Align.Right ? HorizontalTextAlignment.Right : HorizontalTextAlignment.Left,
                VerticalAlignment = VerticalTextAlignment.Top,    // corner on the anchor, both axes
                Rotation = t.Rot * System.Math.PI / 180
            };
            // CRLF is replaced first so it becomes one break, not two: "a\r\nb\nc" becomes
            // "a\rb\rc".
            string text = t.Text.Replace("\r\n", "\r").Replace('\n', '\r');
            // a plan box could be leagues wide; a font that cannot type at the box
            // width falls back to the natural one rather than losing the label
            TextNote note = null;
            // a width of zero or less skips straight to the unwrapped note.
            if (t.W > 0)
            {
                // the paper width is divided by the scale and floored at 0.02: W 10 with scale 100
                // gives 0.1, while W 1 gives 0.01 and is raised to 0.02.
                try { note = TextNote.Create(_doc, _view.Id, at, System.Math.Max(t.W / _modelPerPaper, 0.02), text, options); }
                catch (System.Exception ex) { Log.Write("text note width " + (t.W / _modelPerPaper) + " refused (" + ex.Message + "), letting Revit size it"); }
            }
            // covers both the skipped width and the refused one.
            note = note ?? TextNote.Create(_doc, _view.Id, at, text, options);
            // Override, not TryOverride: a refusal here switches every later element to styling by
            // type.
            _styles.Override(note, Role.Text, style);
            return note;
        }

        private List<DbElement> Fill(FillPrim f, Style style)
        {
            // the planner is told whether the target is a sheet, and it chooses a region, a
            // picture or edge lines.
            FillPlan plan = FillPictures.Plan(f, style, _view is ViewSheet, _maxCoordinate);
            switch (plan.Kind)
            {
                case FillKind.Region:
                    return One(Region(plan.Loops, style));
                case FillKind.Picture:
                    FillRaster r = plan.Raster;
                    // the raster is written as a PNG file and placed like any image, with a new
                    // image type of its own because the shared type is null.
                    string path = FillFiles.Write(Encoder.Png(r));
                    return Image(new ImagePrim(path, r.Box), null);
                case FillKind.Lines:
                    var made = new List<DbElement>();
                    // edges already drawn are deleted if any later edge fails, so a failed fill
                    // leaves no partial outline.
                    try
                    {
                        // edges use the plan's EdgeStyle, not the fill's own style.
                        foreach (LinePrim edge in plan.Edges)
                            made.Add(Detail(Line.CreateBound(Xyz(edge.A), Xyz(edge.B)), plan.EdgeStyle));
                    }
                    catch (System.Exception) { foreach (DbElement drawn in made) _doc.Delete(drawn.Id); throw; }
                    return made;
                default:
                    // an unrecognized plan kind reports the planner's problem, or "nothing to
                    // draw" when it gave none.
                    throw new System.InvalidOperationException(plan.Problem ?? "nothing to draw");
            }
        }

        /// <summary>
        /// each cleaned loop becomes one closed CurveLoop, closed by the same modulo wrap used for
        /// clouds.
        /// </summary>
        private FilledRegion Region(System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<Pt>> cleaned, Style style)
        {
            var loops = new List<CurveLoop>();
            foreach (System.Collections.Generic.IReadOnlyList<Pt> cp in cleaned)
            {
                var loop = new CurveLoop();
                for (int k = 0; k < cp.Count; k++)
                    loop.Append(Line.CreateBound(Xyz(cp[k]), Xyz(cp[(k + 1) % cp.Count])));
                loops.Add(loop);
            }
            // the region type comes from Styles.Fill, so with overrides off the colour already
            // sits on the type.
            var region = FilledRegion.Create(_doc, _styles.Fill(style), _view.Id, loops);
            // the boundary takes the invisible-lines style so no outline shows; with no such style
            // the default stays, and a failed assignment deletes the region.
            try { DbStyle invisible = _styles.InvisibleLines(); if (invisible != null) region.SetLineStyleId(invisible.Id); }
            catch (System.Exception) { _doc.Delete(region.Id); throw; }
            _styles.Override(region, Role.Fill, style);
            return region;
        }

        private List<DbElement> Image(ImagePrim i, ElementId sharedType)
        {
            // with a shared type, no file check is made and no type is created, so the list holds
            // only the instance.
            if (sharedType != null) return One(Place(i, sharedType));
            if (!System.IO.File.Exists(i.Path))
                throw new System.IO.FileNotFoundException("image file not found: " + i.Path);
            // the type is built from the file on disk, so the file must exist at this point.
            ImageType type = ImageType.Create(_doc,
                new ImageTypeOptions(i.Path, false, ImageTypeSource.Import));
            // the new type is returned beside the instance so the caller gets both; if placing
            // fails, the type is deleted again.
            try { return new List<DbElement> { Place(i, type.Id), type }; }
            catch (System.Exception) { _doc.Delete(type.Id); throw; }
        }

        private ImageInstance Place(ImagePrim i, ElementId typeId)
        {
            // the rectangle's bottom-left corner, mapped to model space.
            XYZ at = Xyz(new Pt(i.Rect.MinU, i.Rect.MinV));
            // the unlock order matters: a locked instance ignores Width/Height,
            // and resizing moves it about its own corner, so size it after
            // unlocking, then pin the corner again
            var instance = ImageInstance.Create(_doc, _view, typeId,
                new ImagePlacementOptions(at, BoxPlacement.BottomLeft));
            try
            {
                instance.LockProportions = false;
                instance.Width = i.Rect.Width;
                instance.Height = i.Rect.Height;
                // the corner is pinned again after resizing moved it.
                instance.SetLocation(at, BoxPlacement.BottomLeft);
                // the background draw layer puts the image behind the other detail items.
                instance.DrawLayer = DrawLayer.Background;
            }
            catch (System.Exception) { _doc.Delete(instance.Id); throw; }
            return instance;
        }

        private DetailCurve Detail(DbCurve curve, Style style)
        {
            var dc = _doc.Create.NewDetailCurve(_view, curve);
            // a refused line style deletes the new curve before rethrowing.
            try { dc.LineStyle = _styles.Line(style); }
            catch (System.Exception) { _doc.Delete(dc.Id); throw; }
            _styles.Override(dc, Role.Line, style);
            return dc;
        }

        /// <summary>
        /// with the sheet frame, (2,3) becomes (2,3,0); the axes are used as given.
        /// </summary>
        private XYZ Xyz(Pt p) { return _origin + _right * p.U + _up * p.V; }
        private static List<DbElement> One(DbElement e) { return new List<DbElement> { e }; }
    }
}
