using System;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Publishing;

namespace RibbonLink.Core.Views
{
    /// <summary>
    /// Where a view's own geometry sits on a sheet: the plan frame the bake was cut in, the
    /// transform onto the sheet, and the box that transform covers.
    /// </summary>
    /// <param name="SheetBox">This region's slice of the viewport box, reach included.</param>
    /// <param name="Scale">Model feet per drawn foot: 384 for a 1/32" = 1'-0" plan.</param>
    public sealed record ViewRegion(string ViewUid, string ViewName, string ViewType, int Index,
                                    Rect SheetBox, Transform3 ModelToProjection,
                                    Transform3 ProjectionToSheet, ViewFrame Frame, double Scale = 0)
    {
        /// <summary>
        /// Candidate regions are tried smallest area first.
        /// </summary>
        public double SheetArea => SheetBox.Width * SheetBox.Height;

        /// <summary>Whether a geometry lands inside this region, reach and all.</summary>
        public bool Contains(Rect extent, double slack = 1e-9) =>
            extent.MinU >= SheetBox.MinU - slack && extent.MaxU <= SheetBox.MaxU + slack &&
            extent.MinV >= SheetBox.MinV - slack && extent.MaxV <= SheetBox.MaxV + slack;

        public SheetToView? Map(out string? problem) => SheetToView.Create(this, out problem);
    }

    /// <summary>
    /// Sheet to view: a similarity, so a view's cloud is drawn at the scale it
    /// was made at and never slightly off-size.
    /// </summary>
    public sealed class SheetToView
    {
        private SheetToView(Affine2 map, double scale, double rotationDegrees)
        {
            Map = map;
            ModelPerSheet = scale;
            RotationDegrees = rotationDegrees;
        }

        public Affine2 Map { get; }
        public double ModelPerSheet { get; }
        public double RotationDegrees { get; }

        public Pt Apply(Pt sheet) => Map.Apply(sheet);

        /// <summary>
        /// null when the transforms can't be inverted, don't describe a rotation at a single
        /// scale, or disagree with the view's own scale. A viewport that won't yield a plan is
        /// exactly where geometry must not be mapped with an identity transform.
        /// </summary>
        public static SheetToView? Create(ViewRegion region, out string? problem)
        {
            // On success problem stays empty, not null; callers test the returned map instead.
            problem = string.Empty;
            Func<double, double, Pt> pick;

            // If either transform is singular, the inverse is solved on the view's plane.
            if (region.ProjectionToSheet.TryInvert(out Transform3 sheetToProjection)
                && region.ModelToProjection.TryInvert(out Transform3 projectionToModel))
            {
                // A sheet point out to the plan: back through the projection to the model.
                pick = (u, v) => region.Frame.Coordinates(projectionToModel.Apply(
                    sheetToProjection.Apply(new Vec3(u, v, 0))));
            }
            else
            {
                Transform3? solved = OnPlane(region);
                if (solved == null)
                {
                    problem = "the view's transforms can't be inverted";
                    return null;
                }

                // Solved on the plane through the frame's origin.
                Transform3 back = solved.Value;
                // The third input is the frame origin's offset along the normal, which places the
                // sheet point on the plane through that origin.
                pick = (u, v) => region.Frame.Coordinates(back.Apply(
                    new Vec3(u, v, Vec3Math.Dot(region.Frame.Origin, region.Frame.Normal))));
            }

            // The linear part is read from the images of the unit steps along u and v; the offset
            // is the image of the origin.
            var origin = pick(0, 0);
            var xAxis = pick(1, 0);
            var yAxis = pick(0, 1);
            var map = new Affine2(xAxis.U - origin.U, xAxis.V - origin.V,
                                  yAxis.U - origin.U, yAxis.V - origin.V,
                                  origin.U, origin.V);

            // sx and sy are the column lengths, dot tests that the columns are at right angles,
            // and cross's sign tests orientation.
            double sx = Math.Sqrt(map.A * map.A + map.B * map.B);
            double sy = Math.Sqrt(map.C * map.C + map.D * map.D);
            double dot = map.A * map.C + map.B * map.D;
            double cross = map.A * map.D - map.B * map.C;

            // !(sx > 1e-9) also rejects NaN. A mirror fails on cross: A=384, B=0, C=0, D=-384
            // gives cross = -147456.
            if (!(sx > 1e-9) || Math.Abs(sx - sy) > 1e-6 * sx || Math.Abs(dot) > 1e-6 * sx * sy || cross <= 0)
            {
                problem = "the view's transforms are not a rotation with one scale";
                return null;
            }

            // What the plan frame says and what the transform does must agree on how big a drawn
            // foot is; otherwise the cloud and the mark derived from it are different sizes.
            if (region.Scale > 0 && Math.Abs(sx - region.Scale) > 0.02 * region.Scale)
            {
                // For a 1:384 view, sx is accepted from 376.32 to 391.68 (2%). A Scale of 0 skips
                // the check.
                problem = "the view's transforms scale by " + sx.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                        + " but the view is 1:" + region.Scale.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                return null;
            }

            // Atan2 gives the turn in degrees within (-180, 180]. ModelPerSheet is the column
            // length sx.
            return new SheetToView(map, sx, Math.Atan2(map.B, map.A) * 180 / Math.PI);
        }

        /// <summary>
        /// The inverse of the model-to-sheet transform taken on the view's plane: sheet
        /// coordinates in its first two rows and depth along the view's normal in the third.
        /// Null when even that won't invert.
        /// </summary>
        private static Transform3? OnPlane(ViewRegion region)
        {
            Transform3 c = region.ModelToProjection.Then(region.ProjectionToSheet);
            Vec3 normal = region.Frame.Normal;
            // The third row is replaced by the view normal and the third origin term is zeroed, so
            // the third output is normal·point. The matrix inverts whenever the normal is not a
            // combination of the first two rows.
            var inPlane = new Transform3(
                new Vec3(c.BasisX.X, c.BasisX.Y, normal.X),
                new Vec3(c.BasisY.X, c.BasisY.Y, normal.Y),
                new Vec3(c.BasisZ.X, c.BasisZ.Y, normal.Z),
                new Vec3(c.Origin.X, c.Origin.Y, 0));

            if (!inPlane.TryInvert(out Transform3 back))
                return null;

            return back;
        }
    }
}
