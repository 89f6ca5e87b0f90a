using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Storage;
using RibbonLink.Identity;
using System.Collections.Generic;
using System;

namespace RibbonLink.Apply;

/// <summary>
///     Brings a markup into view: switches to its document, opens and activates its sheet, selects what its Mark points
///     at, and zooms the sheet to it.
/// </summary>
internal static class Navigator
{
    /// <summary>
    /// The table is rescanned first unless rescan is false, in which case the stored table is read
    /// as it is.
    /// </summary>
    public static void Show(
        UIApplication app,
        Show request,
        bool rescan = true)
    {
        Target? target = DocumentResolver.Find(app.Application, request.Link, request.Sheet, out string why, false, AskAbout.Nothing);
        if (target is null)
        {
            Log.Write($"show: {why}");
            return;
        }

        UIDocument? uidoc = Activate(app, target.Doc);
        if (uidoc is null) return;   // Revit refused to switch; the reason is already logged

        // The active view is assigned only when it differs, so a sheet already shown is left as it
        // is.
        if (!uidoc.ActiveView.Id.Equals(target.Sheet.Id))
            uidoc.ActiveView = target.Sheet;
        // A request without Nm only brings up the sheet; nothing is selected or zoomed.
        if (request.Nm is null) return;

        MarkTable table = rescan ? MarkStore.Rescan(target.Doc, target.Sheet) : MarkStore.Table(target.Doc, target.Sheet);
        // A Mark missing from the table passes null to ElementsOf.
        List<ElementId> ids = MarkupFinder.ElementsOf(target.Doc, table.TryGet(request.Nm, out MarkEntry? entry) ? entry : null);
        if (ids.Count == 0)
        {
            Log.Write($"show: no elements for {request.Nm}");
            return;
        }

        uidoc.Selection.SetElementIds(ids);
        ZoomTo(uidoc, target, ids);
    }

    /// <summary>
    ///     The Document to work in.  The active document is used when it is the one asked for; otherwise the document is
    ///     opened and activated, by its cloud model path or by its file path.  A refusal is a reason and goes to the Log.
    /// </summary>
    private static UIDocument? Activate(
        UIApplication app,
        Document doc)
    {
        UIDocument? uidoc = app.ActiveUIDocument;
        // The active document also counts as the one asked for when its path and title both match.
        if (uidoc is not null
            && (uidoc.Document.Equals(doc) || uidoc.Document.PathName == doc.PathName && uidoc.Document.Title == doc.Title))
            return uidoc;

        try
        {
            return doc.IsModelInCloud
                ? app.OpenAndActivateDocument(doc.GetCloudModelPath(), new OpenOptions(), false)
                : app.OpenAndActivateDocument(doc.PathName);
        }
        catch (Exception e)
        {
            Log.Write($"could not switch to {doc.Title}: {e.Message}");
            return null;
        }
    }

    /// <summary>A region around the markup elements on the view, in sheet feet.</summary>
    private static void ZoomTo(
        UIDocument uidoc,
        Target target,
        IReadOnlyList<ElementId> ids)
    {
        // Bounds start inverted so the first box replaces them; if no element yields a box, minX
        // stays above maxX.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (ElementId id in ids)
        {
            BoundingBoxXYZ? box = target.Doc.GetElement(id)?.get_BoundingBox(target.Sheet);
            if (box is null) continue;
            minX = Math.Min(minX, box.Min.X); minY = Math.Min(minY, box.Min.Y);
            maxX = Math.Max(maxX, box.Max.X); maxY = Math.Max(maxY, box.Max.Y);
        }
        if (minX > maxX) return;   // no element had extents on the sheet

        // The margin is a quarter of the larger side, at least 0.05: a 2 by 1 region gets 0.5, a
        // 0.1 by 0.1 region gets 0.05.
        double margin = Math.Max(0.05, 0.25 * Math.Max(maxX - minX, maxY - minY));
        foreach (UIView view in uidoc.GetOpenUIViews())
        {
            if (view.ViewId.Equals(target.Sheet.Id))
            {
                view.ZoomAndCenterRectangle(
                    new XYZ(minX - margin, minY - margin, 0),
                    new XYZ(maxX + margin, maxY + margin, 0));
                // Only the first open view of the sheet is zoomed; if the sheet has no open view,
                // nothing is zoomed.
                return;
            }
        }
    }
}
