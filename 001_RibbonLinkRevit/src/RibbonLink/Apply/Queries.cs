using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Storage;
using RibbonLink.Core.Watching;
using RibbonLink.Identity;
using System.Collections.Generic;
using System.Linq;
using System;

namespace RibbonLink.Apply;

/// <summary>
///     Answers the question commands: which markups live on a sheet, and what sheets exist.
/// </summary>
internal static class Queries
{
    /// <summary>
    /// Every outcome sends one Inventory except a sheet that resolves only to a copy, which gets no
    /// reply.
    /// </summary>
    public static void Inventory(
        UIApplication app,
        RequestInventory request)
    {
        List<InvEntry> entries = new();

        // A sheet that resolves only to a copy gets no answer rather than an empty one.
        Target? target = DocumentResolver.Find(app.Application, request.Link, request.Sheet, out string why, false, AskAbout.IfNothingElseTakesIt);
        if (target is null && why.StartsWith("copy:", StringComparison.Ordinal))
        {
            Log.Write($"inventory for sheet {request.Sheet} not answered: {why}");
            return;
        }

        // Any other failure to resolve is still answered, with an empty list of entries.
        if (target is null)
        {
            Log.Write($"inventory for sheet {request.Sheet}: {why}");
            Host.Send(new Inventory(request.Link, request.Sheet, entries));
            return;
        }

        Host.Send(InventoryOf(target.Doc, target.Sheet, request.Link));
    }

    /// <summary>
    ///     The markups of one sheet in its table's own order, each with whether it was edited or the marked element has
    ///     moved away from its recorded place.  No Host.Send, no logging.
    /// </summary>
    public static Inventory InventoryOf(
        Document doc,
        ViewSheet sheet,
        string link)
    {
        List<InvEntry> entries = new();

        // The table is rescanned, not merely read, so the inventory shows what is on the sheet now.
        foreach (MarkEntry entry in MarkStore.Rescan(doc, sheet).Marks.Values)
        {
            // A markup is flagged when it was edited or when its marked element has moved.
            entries.Add(new InvEntry(entry.Nm, entry.Rev, entry.Edited || MovedSince(doc, sheet, entry)));
        }
        return new Inventory(link, sheet.UniqueId, entries);
    }

    /// <summary>Whether a markup's marked element has left the place recorded for it.</summary>
    private static bool MovedSince(
        Document doc,
        ViewSheet sheet,
        MarkEntry entry)
    {
        // A markup with no recorded anchor, or whose Head element no longer exists, counts as not
        // moved.
        if (entry.Meta?.Anchor is null || doc.GetElement(new ElementId(entry.Head)) is null) return false;
        return ChangeDecision.AnchorMoved(entry.Meta.Anchor, Anchors.Of(doc.GetElement(new ElementId(entry.Head))!, sheet));
    }

    public static void Sheets(
        UIApplication app,
        RequestSheets request)
    {
        // One Sheets message is sent per open project whose home matches; a null Home matches
        // every project.
        foreach (Document doc in ModelReader.OpenProjects(app.Application))
        {
            ModelInfo model = ModelReader.Read(doc);
            // Homes are compared with SameHome, not with plain equality.
            if (request.Home is not null && !RibbonLink.Core.Identity.ModelHome.SameHome(model.Home, request.Home)) continue;
            Host.Send(new Sheets(model.Home, SheetsOf(doc)));
        }
    }

    /// <summary>The sheets of one document that are not placeholders; a sheet that cannot be read is skipped and logged.</summary>
    public static List<SheetInfo> SheetsOf(Document doc)
    {
        List<SheetInfo> sheets = new();
        foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)))
        {
            ViewSheet sheet = (ViewSheet)e;
            if (sheet.IsPlaceholder) continue;
            // A failure while reading one sheet drops only that sheet; the rest are still listed.
            try
            {
                BoundingBoxUV box = sheet.Outline;
                sheets.Add(new SheetInfo(
                    sheet.UniqueId,
                    sheet.SheetNumber,
                    sheet.Name,
                    new Rect(box.Min.U, box.Min.V, box.Max.U, box.Max.V),
                    TitleBlockSize(doc, sheet)));
            }
            catch (Exception ex)
            {
                Log.Write($"sheet {sheet.SheetNumber} skipped: {ex.Message}");
            }
        }

        return sheets;
    }

    /// <summary>
    ///     The size of the first title block on the sheet, in paper feet.  Null when the sheet has none.
    /// </summary>
    private static Pt? TitleBlockSize(Document doc, ViewSheet sheet)
    {
        // Only the first title block is measured; any others on the sheet are ignored.
        BoundingBoxXYZ? box = new FilteredElementCollector(doc, sheet.Id)
            .OfCategory(BuiltInCategory.OST_TitleBlocks)
            .WhereElementIsNotElementType()
            .FirstElement()
            ?.get_BoundingBox(sheet);
        // Width and height of the box, e.g. Min (0, 0) and Max (2.75, 1.5) give Pt(2.75, 1.5).
        return box is null ? null : new Pt(box.Max.X - box.Min.X, box.Max.Y - box.Min.Y);
    }
}

/// <summary>Every revision of the project, in its own sequence order.</summary>
internal static class Revisions
{
    public static List<RibbonLink.Core.Clouds.RevisionOption> Read(Document doc)
    {
        List<RibbonLink.Core.Clouds.RevisionOption> result = new();
        foreach (ElementId id in Revision.GetAllRevisionIds(doc))
        {
            // Ids that do not resolve to a Revision are skipped.
            if (doc.GetElement(id) is not Revision r) continue;
            result.Add(new RibbonLink.Core.Clouds.RevisionOption(
                r.UniqueId, r.SequenceNumber, (r.RevisionDate ?? string.Empty).Trim(), (r.Description ?? string.Empty).Trim(), r.Issued));
        }
        return result;
    }

    public static Revision? Find(
        Document doc,
        string uid)
    {
        // A uid that cannot be read is logged and returns null, the same result as one that is not
        // a Revision.
        try { return doc.GetElement(uid) as Revision; }
        catch (Exception e) { Log.Write($"revision {uid} unreadable: {e.Message}"); return null; }
    }
}
