using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Localization;
using RibbonLink.Core.Publishing;

namespace RibbonLink.Publishing
{
    /// <summary>
    /// Exports sheets to PDF through Revit's own exporter.
    /// </summary>
    internal static class SheetExporter
    {
        /// <summary>
        /// Exports every sheet into one PDF, in the order given.
        /// </summary>
        public static string Export(Document doc, IReadOnlyList<ViewSheet> sheets, string folder, string fileName)
        {
            // The folder may already exist; creating it again is harmless.
            System.IO.Directory.CreateDirectory(folder);

            var ids = new List<ElementId>();
            foreach (ViewSheet sheet in sheets) ids.Add(sheet.Id);

            // A false result from Revit is raised as an error rather than returned, so callers
            // never receive a path to a partial export.
            if (!doc.Export(folder, ids, Options(fileName)))
                throw new System.IO.IOException(L.T("Revit could not export every sheet to PDF."));

            // With Combine set, the single PDF is named fileName plus ".pdf". It is checked
            // because a true result alone does not prove the file was written.
            string path = System.IO.Path.Combine(folder, fileName + ".pdf");
            if (!System.IO.File.Exists(path))
                throw new System.IO.IOException(L.F("Revit reported success but wrote no file at {file}.", ("file", path)));

            return path;
        }

        // Plotted at the real scale from the lower left with no offset, so a viewport
        // keeps the same page area a link record measured.
        public static PDFExportOptions Options(string fileName) => new PDFExportOptions
        {
            Combine = true,
            FileName = fileName,
            PaperFormat = ExportPaperFormat.Default,
            ZoomType = ZoomType.Zoom,
            ZoomPercentage = 100,
            PaperPlacement = PaperPlacementType.LowerLeft,
            OriginOffsetX = 0,
            OriginOffsetY = 0,

            HideCropBoundaries = true,
            HideScopeBoxes = true,
            HideReferencePlane = true,

            ColorDepth = ColorDepthType.Color,
            AlwaysUseRaster = false,
            StopOnError = true
        };

        /// <summary>
        /// Every sheet together with the viewports on it, in the order given.
        /// </summary>
        public static List<SheetInput> Describe(Document doc, IReadOnlyList<ViewSheet> sheets)
        {
            var result = new List<SheetInput>();

            foreach (ViewSheet sheet in sheets)
            {
                var viewports = new List<ViewportInput>();

                // Each viewport is read on its own. One that throws is logged and left out, and
                // the sheet is still described with the rest.
                foreach (ElementId id in sheet.GetAllViewports())
                {
                    try
                    {
                        var viewport = doc.GetElement(id) as Viewport;
                        // An id that does not resolve to a Viewport is skipped without a log
                        // entry.
                        if (viewport == null) continue;

                        var input = Describe(doc, viewport);
                        if (input != null) viewports.Add(input);
                    }
                    catch (Exception error)
                    {
                        Log.Write("viewport " + id.Value + " on sheet " + sheet.SheetNumber + " skipped: " + error.Message);
                    }
                }

                // The outline is in sheet coordinates. Its U and V become the rect's X and Y as
                // min then max.
                var outline = sheet.Outline;

                result.Add(new SheetInput(
                    sheet.UniqueId,
                    sheet.SheetNumber,
                    sheet.Name,
                    new Rect(outline.Min.U, outline.Min.V, outline.Max.U, outline.Max.V),
                    viewports,
                    null));
            }

            return result;
        }

        /// <summary>
        /// One viewport at the scale it sits in, or null when Revit cannot be asked.
        /// </summary>
        internal static ViewportInput Describe(Document doc, Viewport viewport)
        {
            var view = doc.GetElement(viewport.ViewId) as View;
            // Not every view maps model space onto the sheet: schedules and legends
            // are drawn in sheet space themselves, and a deleted view has nothing to
            // ask.
            if (view == null || !view.HasViewTransforms()) return null;

            IList<TransformWithBoundary> transforms;
            // A view may report transforms and still fail when asked for them. It is then logged
            // and left out, like a view with none.
            try { transforms = view.GetModelToProjectionTransforms(); }
            catch (Exception error)
            {
                Log.Write("view " + view.Name + " reports no transforms: " + error.Message);
                return null;
            }

            var regions = new List<RegionInput>();
            // Each transform becomes one region with its own boundary, in the order Revit gives
            // them. A view with three transforms yields three regions.
            foreach (TransformWithBoundary t in transforms)
                regions.Add(new RegionInput(Convert(t.GetModelToProjectionTransform()), Boundary(t)));

            // The box outline is on the sheet. Only X and Y are kept, so Z is dropped from the
            // rect.
            var box = viewport.GetBoxOutline();

            return new ViewportInput(
                viewport.UniqueId,
                view.UniqueId,
                view.Name,
                view.Scale,
                new Rect(box.MinimumPoint.X, box.MinimumPoint.Y, box.MaximumPoint.X, box.MaximumPoint.Y),
                Convert(viewport.GetProjectionToSheetTransform()),
                regions);
        }

        /// <summary>
        /// One region's boundary as tessellated points. A region without a boundary,
        /// or one with no points, returns null.
        /// </summary>
        static IReadOnlyList<Core.Geometry.Vec3> Boundary(TransformWithBoundary t)
        {
            // A region without a boundary loop has no limit that can be drawn, and it is passed on
            // as null.
            CurveLoop loop = t.GetBoundary();
            if (loop == null) return null;

            var points = new List<Core.Geometry.Vec3>();
            foreach (Curve curve in loop)
                foreach (Autodesk.Revit.DB.XYZ p in curve.Tessellate())
                    points.Add(new Core.Geometry.Vec3(p.X, p.Y, p.Z));

            // An empty point list is treated the same as a missing loop, so callers need to handle
            // only null.
            return points.Count == 0 ? null : points;
        }

        /// <summary>
        /// The basis vectors and origin are copied as they are, with no scaling, so the result maps
        /// exactly as Revit's transform does.
        /// </summary>
        public static Core.Geometry.Transform3 Convert(Autodesk.Revit.DB.Transform t) =>
            new Core.Geometry.Transform3(
                Vec(t.BasisX), Vec(t.BasisY), Vec(t.BasisZ), Vec(t.Origin));

        static Core.Geometry.Vec3 Vec(Autodesk.Revit.DB.XYZ p) => new Core.Geometry.Vec3(p.X, p.Y, p.Z);
    }
}
