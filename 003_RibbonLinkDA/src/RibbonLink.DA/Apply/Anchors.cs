using System;

using Autodesk.Revit.DB;

using RibbonLink.Core.Geometry;

namespace RibbonLink.Apply
{
    // Where a markup's part sits on its sheet, kept to tell later whether it was moved. Sheet
    // coordinates, the same space the markup is anchored in.
    internal static class Anchors
    {
        /// <summary>The anchor of an element on its sheet, or null when it has no readable geometry there.</summary>
        public static Pt? Of(Element element, ViewSheet sheet)
        {
            try
            {
                switch (element)
                {
                    // A detail curve anchors at the start of its own curve, read by Of(Curve)
                    // below.
                    case DetailCurve curve:
                        return Of(curve.GeometryCurve);
                    case TextNote note:
                        // A text note anchors at its own placement point, not its box, so resizing
                        // the text doesn't count as a move.
                        return new Pt(note.Coord.X, note.Coord.Y);
                    case FilledRegion region:
                        // A filled region anchors at the start of the first edge of its first
                        // loop; a region with no edges yields null and never falls back to its
                        // box.
                        foreach (var loop in region.GetBoundaries())
                        {
                            foreach (var edge in loop)
                            {
                                return Of(edge);
                            }
                        }

                        return null;
                    case RevisionCloud cloud:
                        // The first curve of its sketch; failing that, its box.
                        foreach (var edge in cloud.GetSketchCurves())
                        {
                            return Of(edge);
                        }

                        return BoxCorner(element, sheet);
                    default:
                        return BoxCorner(element, sheet);
                }
            }
            catch (Exception ex)
            {
                // Not a reason to refuse the apply: the element simply has no anchor.
                Log.Write("anchor of " + element.Id.Value + " unreadable: " + ex.Message);
                return null;
            }
        }

        // The corner of the element's box on the sheet.
        private static Pt? BoxCorner(Element element, ViewSheet sheet)
        {
            var box = element.get_BoundingBox(sheet);
            return box is null ? null : new Pt(box.Min.X, box.Min.Y);
        }

        private static Pt? Of(Curve curve)
        {
            // A bound line's own first end; an unbound one is read at its parameter zero.
            var p = curve.IsBound ? curve.GetEndPoint(0) : curve.Evaluate(0, false);
            // Only X and Y are kept; Z plays no part in comparing positions on a sheet.
            return new Pt(p.X, p.Y);
        }
    }
}
