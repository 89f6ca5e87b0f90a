/*
 * Runs queued follow-up work in Revit's API context when the external event fires. Callers add tag
 * updates and newly drawn elements to two static queues. Execute snapshots and clears both queues,
 * rewrites the tags of known markups, and tags and registers elements freshly drawn on sheets. It
 * then sends Created messages and refreshes the pane. Work is grouped per document with one
 * transaction each, and a failed commit invalidates that document's cached tables.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RibbonLink.Apply;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Storage;
using RibbonLink.Core.Watching;
using RibbonLink.Identity;
using RibbonLink.Markups;
using RibbonLink.Storage;

namespace RibbonLink.Watching;

internal sealed class WatchWriter : IExternalEventHandler
{
    private static readonly List<(Document doc, string sheet, string nm)> QueuedTags = [];
    private static readonly List<(Document doc, ElementId id)> QueuedDrawn = [];

    public static void QueueTagUpdate(Document doc, string sheet, string nm) => QueuedTags.Add((doc, sheet, nm));
    public static void QueueCreated(Document doc, ElementId id) => QueuedDrawn.Add((doc, id));

    public string GetName() => "Ribbon link (changes)";

    public void Execute(UIApplication app)
    {
        // Snapshotting and then clearing means items added after this point go to the emptied
        // lists for the next event, not into this run.
        var updates = new List<(Document doc, string sheet, string nm)>(QueuedTags);
        QueuedTags.Clear();
        var created = new List<(Document doc, ElementId id)>(QueuedDrawn);
        QueuedDrawn.Clear();
        // Each stage has its own catch, so a tag-writing failure still lets created markups be
        // announced, and the pane refreshes either way.
        try { WriteTags(updates); }
        catch (Exception e) { Log.Write("updating tags failed: " + e); }
        try { AnnounceCreated(created); }
        catch (Exception e) { Log.Write("announcing drawn markups failed: " + e); }
        PaneHost.Refresh(app);
    }

    private static void WriteTags(List<(Document doc, string sheet, string nm)> updates)
    {
        foreach (var group in GroupByDocument(updates, u => u.doc))
        {
            var doc = group.Key;
            var state = MarkStore.Peek(doc);
            if (state is null || !doc.IsValidObject || doc.IsReadOnly) continue;

            var written = new HashSet<string>(StringComparer.Ordinal);
            using var tx = new Transaction(doc, Names.SyncTransaction);
            try
            {
                tx.Start();
                WarningSwallower.Install(tx);
                foreach (var u in group.Value)
                {
                    if (!written.Add(u.sheet + '\u0001' + u.nm)) continue;
                    if (doc.GetElement(u.sheet) is not ViewSheet sheet) continue;
                    var block = Worksharing.Blocker(doc, sheet);
                    var table = state.Marks.Table(u.sheet);
                    // A worksharing block, a missing table or an unknown name is logged and
                    // skipped; other markups in the batch are still written.
                    if (block is not null || table is null || !table.TryGet(u.nm, out var entry))
                    {
                        Log.Write($"tags of {u.nm} not updated: {block ?? "markup not known"}");
                        continue;
                    }
                    WriteEntry(doc, entry);
                }
                // When the commit does not succeed, the cached tables may no longer match the
                // model, so they are invalidated.
                if (tx.Commit() != TransactionStatus.Committed) MarkStore.InvalidateTables(doc);
            }
            catch (Exception e)
            {
                Log.Write("tag update failed: " + e.Message);
                if (tx.HasStarted()) tx.RollBack();
                MarkStore.InvalidateTables(doc);
            }
        }
    }

    /// <summary>
    /// Rewrites the tag of each entry element that still exists and carries a tag. Identity fields
    /// are kept, the sixth TagData argument is set true and the last two are cleared. The meta JSON
    /// goes only on the first such element and later ones get an empty string, so each markup
    /// stores its meta once.
    /// </summary>
    private static void WriteEntry(Document doc, MarkEntry entry)
    {
        var meta = false;
        foreach (var id in entry.Elements)
        {
            var element = doc.GetElement(new ElementId(id));
            var tag = element is null ? null : ElementTag.Read(element); // null if absent or not ours
            if (element is null || tag is null) continue;
            var metaJson = string.Empty;
            if (!meta && entry.Meta is not null) { metaJson = entry.Meta.ToJson(); meta = true; }
            ElementTag.Write(element, new TagData(tag.Nm, tag.Link, tag.Sheet, tag.Rev, tag.Part,
                true, metaJson, string.Empty, 0));
        }
    }

    private static void AnnounceCreated(List<(Document doc, ElementId id)> created)
    {
        foreach (var group in GroupByDocument(created, c => c.doc))
        {
            var doc = group.Key;
            var record = doc.IsValidObject ? MarkStore.Record(doc) : null;
            if (record is null || doc.IsReadOnly) continue;

            var announced = new List<Created>();
            using var tx = new Transaction(doc, Names.SyncTransaction);
            try
            {
                tx.Start();
                WarningSwallower.Install(tx);
                foreach (var c in group.Value)
                {
                    var entry = TagDrawn(doc, record, c.id);
                    if (entry is not null) announced.Add(entry);
                }
                // Nothing was tagged, so the transaction is rolled back instead of committing an
                // empty one.
                if (announced.Count == 0) { tx.RollBack(); continue; }

                if (tx.Commit() != TransactionStatus.Committed)
                {
                    // Without a commit the tags were never written, so nothing is announced.
                    announced.Clear();
                    MarkStore.InvalidateTables(doc);
                }
            }
            catch (Exception e)
            {
                Log.Write("tagging drawn markups failed: " + e.Message);
                announced.Clear();
                if (tx.HasStarted()) tx.RollBack();
                MarkStore.InvalidateTables(doc);
            }
            // Messages go out only after the transaction has ended, and only for tags that were
            // committed.
            foreach (var entry in announced) Host.Send(entry);
        }
    }

    private static Created? TagDrawn(Document doc, LinkRecord record, ElementId id)
    {
        var element = doc.GetElement(id);
        // Skips non-candidates, elements that already carry a tag, and elements with no owner
        // view.
        if (!Drawn.IsCandidate(element) || element is null || ElementTag.Read(element) is not null ||
            element.OwnerViewId == ElementId.InvalidElementId) return null;
        if (doc.GetElement(element.OwnerViewId) is not ViewSheet sheet) return null;

        var nm = CreatedMarks.NewNm();
        var mark = Drawn.ToMark(doc, sheet, element, nm);
        if (mark is null) return null;
        MarkStore.Table(doc, sheet);

        Pt? anchor = Anchors.Of(element, sheet);
        // Only a TextNote has a Text to read; everything else has none.
        var caption = (element as TextNote)?.Text;
        var meta = MarkMeta.From(mark, anchor, caption);
        // The new tag starts at part 0 with the flag false. The cache gets a matching entry that
        // holds just this element, so later tag updates can find it by name.
        ElementTag.Write(element, new TagData(nm, record.Link, sheet.UniqueId, mark.Rev, 0, false, meta.ToJson(), string.Empty, 0));
        MarkStore.State(doc).Marks.Set(new MarkEntry(nm, record.Link, sheet.UniqueId, mark.Rev, false, meta, [element.Id.Value]));
        return new Created(record.Link, sheet.UniqueId, mark);
    }

    private static List<KeyValuePair<Document, List<T>>> GroupByDocument<T>(List<T> items, Func<T, Document> doc)
    {
        var groups = new Dictionary<string, KeyValuePair<Document, List<T>>>();
        foreach (var item in items)
        {
            var owner = doc(item);
            if (!owner.IsValidObject) continue;
            // Groups are keyed by the store key, not by object identity, so Document references
            // with the same key share one group, and the first one seen is used.
            var key = MarkStore.KeyOf(owner);
            if (!groups.TryGetValue(key, out var group)) groups[key] = group = new KeyValuePair<Document, List<T>>(owner, []);
            group.Value.Add(item);
        }
        return [.. groups.Values];
    }
}
