using System.Collections.Generic;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Linking;

namespace RibbonLink.Core.Publishing
{
    // The model side of publishing: what the add-in reads from the model and hands to the
    // publisher.

    // One region of a viewport: how the model reaches the view's projection, and the region's
    // outline in the model, which may be left out.
    public sealed record RegionInput(Transform3 ModelToProjection, IReadOnlyList<Vec3> Boundary);

    // One model view on a sheet: which one, at what scale, where on the sheet, and how its
    // projection reaches the sheet.
    public sealed record ViewportInput(
        string Uid,
        string View,
        string Name,
        double Scale,
        Rect Box,
        Transform3 ProjectionToSheet,
        IReadOnlyList<RegionInput> Regions);

    // A sheet as the model has it: its place in the set, its outline in the model's feet, the
    // views it carries, and the exported page it lands on where that is known.
    public sealed record SheetInput(
        string Uid,
        string Number,
        string Name,
        Rect Outline,
        IReadOnlyList<ViewportInput> Viewports,
        PdfPage Page = null);
}
