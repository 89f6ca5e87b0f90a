/*
 * Reads a mark's recorded elements back off the sheet as sheet-space parts, and gathers a single
 * look for the mark from them. Read walks the entry's element ids in order. Each detail curve,
 * text note, filled region or image becomes one or more parts, labelled with the part number from
 * its tag. The matching Look helper fills only the style fields that are still empty, so the first
 * element to supply a field wins. Any other element kind, or no parts at all, makes Read return
 * null with why set. Otherwise the look, with defaults, and the entry's metadata build the
 * returned Mark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RibbonLink.Apply;
using RibbonLink.Core.Clouds;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Storage;
using RibbonLink.Core.Views;
using RibbonLink.Storage;
using Autodesk.Revit.DB;

namespace RibbonLink.Views
{
  /// <summary>A mark read off its sheet: the mark, its parts, and the image type of each picture part</summary>
  internal sealed class SheetMark
  {
    public SheetMark(Mark mark, IReadOnlyList<PlannedPrim> prims, IReadOnlyDictionary<int, ElementId> imageTypes)
    {
      Mark = mark;
      Prims = prims;
      ImageTypes = imageTypes;
    }
    public Mark Mark { get; }
    public IReadOnlyList<PlannedPrim> Prims { get; }
    /// <summary>
    /// Keyed by part number and holding only picture parts; if two pictures share a part, the one
    /// read later replaces the earlier.
    /// </summary>
    public IReadOnlyDictionary<int, ElementId> ImageTypes { get; }
  }

  /// <summary>
  /// Reads a mark's elements back the way they were drawn on the sheet, and their look with them: where a line
  /// lies, its colour, weight and dash, a fill's colour and opacity, a text's words.
  /// </summary>
  internal static class SheetMarkReader
  {
    /// <summary>
    /// What a mark put on the sheet, for the view copies; null where there is nothing left of it to read, and
    /// then `why` holds why there is not.
    /// </summary>
    public static SheetMark Read(Document doc, ViewSheet sheet, MarkEntry entry, out string why)
    {
      why = string.Empty;
      var prims = new List<PlannedPrim>();
      var imageTypes = new Dictionary<int, ElementId>();
      var look = new Look();
      foreach (var id in entry.Elements)
      {
        var element = doc.GetElement(new ElementId(id));
        // A deleted element is skipped, so an entry that has lost some elements still reads from
        // the rest; only when none remain does the empty check below return null.
        if (element == null) continue;
        // An element with no tag, or a tag with no part, counts as part 0.
        var part = ElementTag.Read(element)?.Part ?? 0;
        switch (element)
        {
          case DetailCurve detail:
            foreach (var p in Curve(detail.GeometryCurve)) prims.Add(new PlannedPrim(part, p));
            LineLook(sheet, detail, look);
            break;
          case TextNote note:
            prims.Add(new PlannedPrim(part, Text(doc, note)));
            TextLook(doc, sheet, note, look);
            break;
          case FilledRegion region:
            // A picture with no bounding box on the sheet throws from Picture, and nothing here
            // catches it, so the exception leaves Read.
            prims.Add(new PlannedPrim(part, Fill(region)));
            FillLook(doc, sheet, region, look);
            break;
          case ImageInstance picture:
            prims.Add(new PlannedPrim(part, Picture(doc, sheet, picture)));
            imageTypes[part] = picture.GetTypeId();
            break;
          default:
            // One element of any other kind abandons the whole mark, and why names that element's
            // runtime type.
            why = "have a " + element.GetType().Name;
            return null;
        }
      }
      if (prims.Count == 0)
      {
        why = "have nothing left to read";
        return null;
      }
      var meta = entry.Meta;
      // With no stroke found, the fill colour is used, and failing that black. Width defaults to 1
      // pt, dash to an empty list and fill opacity to 1.
      var mark = new Mark(entry.Nm, entry.Rev, meta?.Kind ?? string.Empty, meta?.Subject ?? string.Empty,
        meta?.Author ?? string.Empty, meta?.Status ?? string.Empty, meta?.Comment ?? string.Empty,
        new Style(
          (look.Stroke ?? look.Fill ?? new Rgb(0, 0, 0)).Rgb24,
          1, look.WidthPt ?? 1, look.Dash ?? Array.Empty<double>(),
          look.Fill?.Rgb24, look.FillOpacity ?? 1),
        prims.Select(p => p.Prim).ToList(),
        meta?.Replies ?? new List<Reply>());
      return new SheetMark(mark, prims, imageTypes);
    }

    // the look gathered from the elements: a line's through the view's overrides, then its category's style;
    // text's and fill's through the view's overrides, then their type; a picture's never
    private sealed class Look
    {
      /// <summary>
      /// Each field stays null until some element supplies it; the helpers assign with ??, so later
      /// elements never overwrite an earlier value.
      /// </summary>
      public Rgb? Stroke { get; set; }
      public double? WidthPt { get; set; }
      public IReadOnlyList<double> Dash { get; set; }
      public Rgb? Fill { get; set; }
      public double? FillOpacity { get; set; }
    }

    private static IEnumerable<Prim> Curve(Curve curve)
    {
      switch (curve)
      {
        case Line line:
          yield return new LinePrim(Sheet(line.GetEndPoint(0)), Sheet(line.GetEndPoint(1)));
          break;
        case Arc arc:
          // An unbound arc is a full circle, written as an ellipse with equal radii. The rotation
          // is XDirection's angle in degrees, so an XDirection of (0,1) gives 90.
          if (!arc.IsBound)
            yield return new EllipsePrim(Sheet(arc.Center), arc.Radius, arc.Radius,
              Math.Atan2(arc.XDirection.Y, arc.XDirection.X) * 180 / Math.PI);
          else
          {
            // A bound arc is kept as its two ends plus the point at normalized parameter 0.5, the
            // middle of its span.
            yield return new ArcPrim(Sheet(arc.GetEndPoint(0)), Sheet(arc.GetEndPoint(1)), Sheet(arc.Evaluate(0.5, true)));
          }
          break;
        case Ellipse ellipse when ellipse.IsClosed:
          yield return new EllipsePrim(Sheet(ellipse.Center), ellipse.RadiusX, ellipse.RadiusY,
            Math.Atan2(ellipse.XDirection.Y, ellipse.XDirection.X) * 180 / Math.PI);
          break;
        default:
          // an open ellipse arc and anything else that does not draw as itself: as the segments it is made of
          var points = curve.Tessellate();
          // A tessellation of n points yields n−1 segments; a single point yields none.
          for (int i = 1; i < points.Count; i++) yield return new LinePrim(Sheet(points[i - 1]), Sheet(points[i]));
          break;
      }
    }

    private static TextPrim Text(Document doc, TextNote note)
    {
      var type = doc.GetElement(note.GetTypeId()) as TextNoteType;
      // TEXT_SIZE is stored in feet, and 72 × 12 = 864 turns it into points, e.g. 0.0078125 ft
      // gives 6.75 pt. With no type, the size is 0 and the font is Arial.
      var size = (type?.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 0) * 864;
      var font = type?.get_Parameter(BuiltInParameter.TEXT_FONT)?.AsString() ?? "Arial";
      var align = note.HorizontalAlignment == HorizontalTextAlignment.Center ? Align.Center
        : note.HorizontalAlignment == HorizontalTextAlignment.Right ? Align.Right : Align.Left;
      // This one angle, in degrees, is used twice: it rotates both the anchor and the text itself.
      var dir = note.BaseDirection;
      return new TextPrim(
        TextAnchor.TopLeft(new Pt(note.Coord.X, note.Coord.Y), note.Width, align,
          Math.Atan2(dir.Y, dir.X) * 180 / Math.PI),
        note.Width, size, font, align, Math.Atan2(dir.Y, dir.X) * 180 / Math.PI, note.Text);
    }

    private static FillPrim Fill(FilledRegion region)
    {
      var rings = new List<IReadOnlyList<Pt>>();
      foreach (var loop in region.GetBoundaries())
      {
        var ring = new List<Pt>();
        foreach (var edge in loop)
        {
          // Each edge adds only its start: a line its first endpoint, a tessellated edge all its
          // points but the last, because the next edge begins there. A square of four lines gives
          // four points, not eight.
          var points = edge is Line line ? new List<XYZ> { edge.GetEndPoint(0) } : edge.Tessellate().ToList();
          for (int i = 0; i < points.Count - (edge is Line ? 0 : 1); i++) ring.Add(Sheet(points[i]));
        }
        rings.Add(ring);
      }
      return new FillPrim(rings);
    }

    private static ImagePrim Picture(Document doc, ViewSheet sheet, ImageInstance picture)
    {
      var box = picture.get_BoundingBox(sheet) ?? throw new InvalidOperationException("the picture has no box on the sheet");
      var name = doc.GetElement(picture.GetTypeId())?.Name ?? "image";
      // The type name, or "image", is wrapped in parentheses; the rectangle is the box's X and Y
      // extent.
      return new ImagePrim("(" + name + ")", new Rect(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y));
    }

    private static void LineLook(ViewSheet sheet, DetailCurve detail, Look look)
    {
      var style = detail.LineStyle as GraphicsStyle;
      var overrides = Overrides(sheet, detail);
      // The view override's colour is tried first, then the line style category's; an invalid
      // colour counts as missing.
      look.Stroke = look.Stroke ?? FromColor(overrides?.ProjectionLineColor) ?? FromColor(style?.GraphicsStyleCategory?.LineColor);
      if (look.WidthPt == null)
      {
        // An override weight is used only when positive; if no weight is found, WidthPt stays null
        // for a later curve or the 1 pt default.
        int weight = overrides != null && overrides.ProjectionLineWeight > 0
          ? overrides.ProjectionLineWeight : style?.GraphicsStyleCategory?.GetLineWeight(GraphicsStyleType.Projection) ?? 0;
        if (weight > 0) look.WidthPt = LineWeights.WidthPt(weight);
      }
      look.Dash = look.Dash ?? Names.DashOf(style?.GraphicsStyleCategory?.Name);
    }

    private static void TextLook(Document doc, ViewSheet sheet, TextNote note, Look look)
    {
      // A text's colour goes into Stroke, and only when no earlier element has set it.
      var color = FromColor(Overrides(sheet, note)?.ProjectionLineColor);
      // the type's line colour is a packed int parameter, not a colour object
      if (color == null)
      {
        var type = doc.GetElement(note.GetTypeId()) as TextNoteType;
        var packed = type?.get_Parameter(BuiltInParameter.LINE_COLOR);
        color = packed == null ? null : Rgb.FromPacked(packed.AsInteger());
      }
      look.Stroke = look.Stroke ?? color;
    }

    private static void FillLook(Document doc, ViewSheet sheet, FilledRegion region, Look look)
    {
      var overrides = Overrides(sheet, region);
      var color = FromColor(overrides?.SurfaceForegroundPatternColor)
        ?? FromColor((doc.GetElement(region.GetTypeId()) as FilledRegionType)?.ForegroundPatternColor);
      look.Fill = look.Fill ?? color;
      // Opacity is set only when the overrides were readable. Transparency is clamped to 0–100 and
      // inverted, so 30 gives 0.7.
      if (look.FillOpacity == null && overrides != null)
        look.FillOpacity = 1 - Math.Max(0, Math.Min(100, overrides.Transparency)) / 100.0;
    }

    private static OverrideGraphicSettings Overrides(ViewSheet sheet, Element element)
    {
      // An exception is logged and treated as no overrides, so the callers fall back to the type's
      // or category's look.
      try { return sheet.GetElementOverrides(element.Id); }
      catch (Exception ex) { Log.Write("overrides of " + element.Id.Value + " unreadable: " + ex.Message); return null; }
    }

    private static Rgb? FromColor(Color c) => c == null || !c.IsValid ? (Rgb?)null : new Rgb(c.Red, c.Green, c.Blue);

    /// <summary>
    /// Z is dropped; sheet points are taken in X and Y only.
    /// </summary>
    private static Pt Sheet(XYZ p) => new Pt(p.X, p.Y);
  }
}
