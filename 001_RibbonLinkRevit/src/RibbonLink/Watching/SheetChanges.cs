/*
 * Turns document-change events into a set of dirty linked sheets held in the document's DocState,
 * then reports them. Observe marks the sheets a change touches, and marks everything when a change
 * cannot be tied to a sheet. Flush sends a SheetChanged for each sheet returned by Take that still
 * exists. Linked sheets are those in the record's log plus cached sheets with at least one mark.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using RibbonLink.Apply;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Storage;
using RibbonLink.Core.Watching;
using RibbonLink.Identity;
using RibbonLink.Storage;

namespace RibbonLink.Watching;

internal static class SheetChanges
{
    private const int MaxExamined = 300;

    public static void Observe(Document doc, DocState state, LinkRecord record, DocumentChangedEventArgs e)
    {
        var dirty = state.Dirty;
        // Once everything is dirty and nothing is exempt, a further event cannot add anything.
        if (dirty.All && !dirty.HasExemptions) return;

        ElementOwner mark;
        foreach (var id in e.GetDeletedElementIds())
        {
            // A deletion found in the mark cache dirties only its own sheet; any other deletion
            // could have hit anything.
            if (state.Marks.TryOwner(id.Value, out mark)) dirty.Mark(mark.Sheet);
            else dirty.MarkAll();                        // unattributable: batch full
            if (dirty.All) return;
        }

        var examined = 0;
        Dictionary<long, List<string>>? byView = null;  // viewport host view → its sheets
        foreach (var id in e.GetAddedElementIds().Concat(e.GetModifiedElementIds()))
        {
            // Past 300 added or modified elements, tracing stops and the whole set is marked
            // dirty.
            if (++examined > MaxExamined) { dirty.MarkAll(); return; }
            var element = doc.GetElement(id);
            if (element is null) continue;
            var owner = element.OwnerViewId;
            // An element with no owner view is not view-specific, so any sheet may show it.
            if (owner == ElementId.InvalidElementId) { dirty.MarkAll(); return; }
            if (doc.GetElement(owner) is ViewSheet sheet) { dirty.Mark(sheet.UniqueId); continue; }

            // The map is built once per event, and only when some element lives in a view other
            // than a sheet. An owner view that is not placed on a linked sheet dirties nothing.
            byView ??= SheetsByView(doc, state, record);
            if (byView.TryGetValue(owner.Value, out var sheets))
                foreach (var uid in sheets) dirty.Mark(uid);
        }
    }

    public static void Flush(Document doc)
    {
        if (!ModelReader.IsProject(doc)) return;
        var record = MarkStore.Record(doc);
        var state = MarkStore.Peek(doc);
        if (record is null || state is null || !state.Dirty.Any) return;

        foreach (var uid in state.Dirty.Take(Linked(state, record)))
            if (doc.GetElement(uid) is ViewSheet) Host.Send(new SheetChanged(record.Link, uid));
    }

    public static bool IsLinked(Document doc, string sheetUid)
    {
        var record = MarkStore.Record(doc);
        return record is not null &&
               new HashSet<string>(Linked(MarkStore.State(doc), record), StringComparer.Ordinal).Contains(sheetUid);
    }

    private static List<string> Linked(DocState state, LinkRecord record)
    {
        var linked = new HashSet<string>(record.Log.Sheets(), StringComparer.Ordinal);
        foreach (var uid in state.Marks.Sheets)             // cache-only sheets
            if (state.Marks.Table(uid) is { Marks.Count: > 0 }) linked.Add(uid);
        return [.. linked];
    }

    private static Dictionary<long, List<string>> SheetsByView(Document doc, DocState state, LinkRecord record)
    {
        var map = new Dictionary<long, List<string>>();
        foreach (var uid in Linked(state, record))
        {
            if (doc.GetElement(uid) is not ViewSheet sheet) continue;
            foreach (var vp in sheet.GetAllViewports())
                if (doc.GetElement(vp) is Viewport v)
                    (map.TryGetValue(v.ViewId.Value, out var sheets) ? sheets : map[v.ViewId.Value] = []).Add(uid);
        }
        return map;
    }
}
