using System.Collections.Generic;
using Autodesk.Revit.DB;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Storage;
using RibbonLink.Core.Watching;
using RibbonLink.Storage;

namespace RibbonLink.Watching
{
    /// <summary>
    /// The Revit markup that goes back to the app: a revision cloud or a text
    /// note.
    /// </summary>
    internal static class Drawn
    {
        public static bool IsCandidate(Element element) => element is RevisionCloud || element is TextNote;

        public static Mark ToMark(Document doc, ViewSheet sheet, Element element, string nm)
        {
            string author = doc.Application.Username ?? string.Empty;

            if (element is RevisionCloud cloud)
                return CreatedMarks.Cloud(nm, ReadCloud(doc, sheet, cloud, author));
            if (element is TextNote note)
                return CreatedMarks.Text(nm, ReadText(doc, sheet, note, author));
            return null;
        }

        private static DrawnCloud ReadCloud(Document doc, ViewSheet sheet, RevisionCloud cloud, string author)
        {
            List<CurveData> curves = new List<CurveData>();
            foreach (Curve curve in cloud.GetSketchCurves())
            {
                if (curve.IsBound)
                {
                    Autodesk.Revit.DB.XYZ p = curve.GetEndPoint(0), q = curve.GetEndPoint(1);
                    if (curve is Arc arc)
                    {
                        Autodesk.Revit.DB.XYZ mid = curve.Evaluate(0.5, true);
                        curves.Add(new CurveData(true, new Pt(p.X, p.Y), new Pt(q.X, q.Y), new Pt(mid.X, mid.Y)));
                    }
                    else
                    {
                        curves.Add(new CurveData(false, new Pt(p.X, p.Y), new Pt(q.X, q.Y), default));
                    }
                }
                else
                {
                    IList<Autodesk.Revit.DB.XYZ> points = curve.Tessellate();
                    for (int i = 1; i < points.Count; i++)
                        curves.Add(new CurveData(false, new Pt(points[i - 1].X, points[i - 1].Y), new Pt(points[i].X, points[i].Y), default));
                }
            }

            Rgb? color = null;
            double? width = null;
            OverrideGraphicSettings settings = Overrides(sheet, cloud);
            if (settings != null) { color = FromColor(settings.ProjectionLineColor); if (settings.ProjectionLineWeight > 0) width = LineWeights.WidthPt(settings.ProjectionLineWeight); }
            Category category = cloud.Category;
            if (category != null)
            {
                color = color ?? FromColor(category.LineColor);
                if (width == null)  { int? weight = category.GetLineWeight(GraphicsStyleType.Projection); if (weight.HasValue && weight.Value > 0) width = LineWeights.WidthPt(weight.Value); }
            }

            return new DrawnCloud(curves, author, CloudComment(doc, cloud), color, width);
        }

        // The note that went with the markup: the cloud's own comment, else the
        // description of its revision.
        private static string CloudComment(Document doc, RevisionCloud cloud)
        {
            string comment = cloud.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString();
            if (!string.IsNullOrWhiteSpace(comment)) return comment;
            return (doc.GetElement(cloud.RevisionId) as Revision)?.Description ?? string.Empty;
        }

        private static DrawnText ReadText(Document doc, ViewSheet sheet, TextNote note, string author)
        {
            TextNoteType type = doc.GetElement(note.GetTypeId()) as TextNoteType;
            // In feet in the API; the app keeps points.
            double size = (type?.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 0) * 864;
            string font = type?.get_Parameter(BuiltInParameter.TEXT_FONT)?.AsString() ?? "Arial";

            Rgb? color = null;
            OverrideGraphicSettings settings = Overrides(sheet, note);
            if (settings != null) color = FromColor(settings.ProjectionLineColor);
            if (color == null && type != null)
            {
                Parameter packed = type.get_Parameter(BuiltInParameter.LINE_COLOR); if (packed != null) color = Rgb.FromPacked(packed.AsInteger());
            }

            Align align = note.HorizontalAlignment == HorizontalTextAlignment.Right ? Align.Right
                        : note.HorizontalAlignment == HorizontalTextAlignment.Center ? Align.Center
                        : Align.Left;

            double angle = System.Math.Atan2(note.BaseDirection.Y, note.BaseDirection.X) * 180 / System.Math.PI;
            return new DrawnText(
                new Pt(note.Coord.X, note.Coord.Y),
                note.Width, size, font, align, angle, note.Text, color, author);
        }

        private static Autodesk.Revit.DB.OverrideGraphicSettings Overrides(ViewSheet sheet, Element element)
        {
            try { return sheet.GetElementOverrides(element.Id); }
            catch (System.Exception e) { Log.Write("overrides of " + element.Id.Value + " unreadable: " + e.Message); return null; }
        }

        private static Rgb? FromColor(Autodesk.Revit.DB.Color c)
        {
            return c == null || !c.IsValid ? null : new Rgb(c.Red, c.Green, c.Blue);
        }
    }
}
