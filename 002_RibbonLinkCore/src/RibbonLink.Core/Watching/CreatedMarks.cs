/*
 * Turns a drawn cloud or text box into a Mark, checking each primitive with PrimCheck.Problem and
 * returning null when nothing usable remains. NewNm gives each new mark a unique name from a fresh
 * GUID.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.Watching
{
    public sealed record DrawnCloud(IReadOnlyList<CurveData> Curves, string? Author, string? Comment, Rgb? Color, double? PenWidthPt);

    public sealed record DrawnText(Pt Coord, double Width, double SizePt, string Font, Align Align,
                                   double RotDegrees, string Text, Rgb? Color, string? Author);

    public static class CreatedMarks
    {
        public const string CloudSubject = "Revision Cloud";
        public const string TextSubject = "Text";

        public static string NewNm() => "rvt-" + Guid.NewGuid();

        public static Mark? Cloud(string nm, DrawnCloud cloud)
        {
            var prims = new List<Prim>();
            foreach (var c in cloud.Curves)
            {
                Prim p = c.IsArc ? new ArcPrim(c.A, c.B, c.M) : new LinePrim(c.A, c.B);
                if (PrimCheck.Problem(p, 1000) == null) prims.Add(p);   // drop curves that fail the check
            }
            // If no curves were given or every one was rejected, no mark is built.
            if (prims.Count == 0) return null;
            // With no color given, the cloud defaults to pure red.
            Rgb color = cloud.Color ?? new Rgb(255, 0, 0);
            var style = new Style(color.Rgb24, 1, cloud.PenWidthPt ?? 1, Array.Empty<double>(), null, 1);
            return new Mark(nm, "", "cloud", CloudSubject, cloud.Author, "None", cloud.Comment, style, prims, Array.Empty<Reply>(), null, null);
        }

        public static Mark? Text(string nm, DrawnText text)
        {
            // The converted text is used both in the primitive and as the mark's comment, so the
            // two always match.
            string body = ChangeDecision.ToRibbonText(text.Text);

            // The primitive stores the top-left corner computed from the coordinate, width,
            // alignment and rotation, not the coordinate as given.
            var tp = new TextPrim(TextAnchor.TopLeft(text.Coord, text.Width, text.Align, text.RotDegrees),
                                  text.Width, text.SizePt, text.Font, text.Align, text.RotDegrees, body);
            // Unlike Cloud, one failed check rejects the whole text mark.
            if (PrimCheck.Problem(tp, 1000) != null) return null;

            // With no color given, the text defaults to black.
            Rgb color = text.Color ?? new Rgb(0, 0, 0);
            var style = new Style(color.Rgb24, 1, 1, Array.Empty<double>(), null, 1);
            return new Mark(nm, "", "text", TextSubject, text.Author, "None", body, style, new Prim[] { tp },
                            Array.Empty<Reply>(), null, null);
        }
    }
}
