using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RibbonLink.Apply;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Storage;
using RibbonLink.Core.Watching;
using RibbonLink.Identity;
using RibbonLink.Storage;
using CoreNames = RibbonLink.Core.Geometry.Names;
using CoreUndo = RibbonLink.Core.Watching.UndoReconcile;

namespace RibbonLink.Watching
{
    /// <summary>Two independent watches on document change.</summary>
    /// <remarks>
    /// 1. EDIT. When an element of a mark changes or is deleted, the mark is
    ///    noted; once it has been quiet, ChangeDecision decides what changed
    ///    and the change is sent to the app.
    /// 2. DRAWN. A cloud or text note added to a linked sheet without a tag
    ///    goes back to the app as a new mark.
    ///
    ///    Events fire mid-transaction, so the work queues and settles on the
    ///    idle that follows.
    /// </remarks>
    internal static class ChangeWatcher
    {
        /// <summary>A mark or drawn element that has not changed this long
        /// is taken as settled.</summary>
        private const long QuietMs = 300;

        private static UIControlledApplication _ui;
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        private static long Now => Clock.ElapsedMilliseconds;

        private static readonly Debounce<EditKey> QuietEdits = new Debounce<EditKey>();
        private static readonly Dictionary<EditKey, PendingEdit> Edits = new Dictionary<EditKey, PendingEdit>();
        private static readonly Debounce<DrawnKey> QuietDrawn = new Debounce<DrawnKey>();
        private static readonly Dictionary<DrawnKey, PendingDrawn> Drawings = new Dictionary<DrawnKey, PendingDrawn>();

        public static void Start(UIControlledApplication ui)
        {
            _ui = ui;
            ui.ControlledApplication.DocumentChanged += OnDocumentChanged;
            ui.Idling += OnIdling;
        }

        public static void Stop()
        {
            if (_ui != null)
            {
                _ui.ControlledApplication.DocumentChanged -= OnDocumentChanged;
                _ui.Idling -= OnIdling;
            }

            QuietEdits.Clear(); Edits.Clear(); QuietDrawn.Clear(); Drawings.Clear(); _ui = null;
        }

        private static void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            try { Observe(e); }
            catch (System.Exception ex) { Log.Write("change watcher failed: " + ex); }
        }

        private static void Observe(DocumentChangedEventArgs e)
        {
            Document doc = e.GetDocument();
            if (doc == null || !ModelReader.IsProject(doc)) return;
            LinkRecord record = MarkStore.Record(doc);
            if (record == null) return;
            DocState state = MarkStore.State(doc);

            List<string> transactions = new List<string>(e.GetTransactionNames());
            bool ours = false;
            foreach (string name in transactions) ours |= CoreNames.IsOwnTransaction(name);
            bool undoOrRedo = e.Operation != UndoOperation.TransactionCommitted;

            if (ours)
            {
                // Undo or redo of our own transactions: rescan, and when wanted
                // resend the touched sheets' inventories.
                if (undoOrRedo)
                {
                    List<string> touched = CoreUndo.Wanted(transactions, true, Host.Client != null && Host.Client.IsConnected)
                        ? Touched(doc, state, record, e) : null;
                    RescanAll(doc, state);
                    if (touched != null) SendInventories(doc, record, touched, e.Operation);
                }
                return;
            }

            SheetChanges.Observe(doc, state, record, e);

            if (state.Marks.MarkCount > 0)
            {
                foreach (ElementId deleted in e.GetDeletedElementIds())
                    Note(doc, state, record.Link, deleted.Value);
                foreach (ElementId modified in e.GetModifiedElementIds())
                    Note(doc, state, record.Link, modified.Value);
            }

            if (undoOrRedo) RescanAll(doc, state);
            else if (state.Marks.MarkCount > 0) RescanTaggedAdditions(doc, state, e);
            if (UserSettings.Current.SendDrawn) NoteDrawn(doc, e);
        }

        // What an undone or redone change may have touched, sheet by sheet.
        // The log and the mark table give the sheets that are known.
        private static List<string> Touched(Document doc, DocState state, LinkRecord record, DocumentChangedEventArgs e)
        {
            List<string> touched = new List<string>();
            ElementOwner o = default;
            foreach (ElementId deleted in e.GetDeletedElementIds())
                if (state.Marks.TryOwner(deleted.Value, out o)) touched.Add(o.Sheet);
            List<ElementId> modified = new List<ElementId>(e.GetAddedElementIds());
            modified.AddRange(e.GetModifiedElementIds());
            foreach (ElementId id in modified)
            {
                Element element = doc.GetElement(id);
                ElementId owner = element?.OwnerViewId;
                if (owner == null || owner == ElementId.InvalidElementId) continue;
                if (doc.GetElement(owner) is ViewSheet sheet) touched.Add(sheet.UniqueId);
            }

            HashSet<string> known = new HashSet<string>(record.Log.Sheets(), System.StringComparer.Ordinal);
            known.UnionWith(state.Marks.Sheets);
            return CoreUndo.Sheets(touched, known);
        }

        // Resend those sheets' inventories so Red Ribbon reconciles the restored
        // state.
        private static void SendInventories(Document doc, LinkRecord record, List<string> sheets, UndoOperation operation)
        {
            string skip = DocumentResolver.CopySkip(ModelReader.Read(doc));
            if (skip != null)
            {
                Log.Write(operation + " of Red Ribbon's markups in " + doc.Title + " not told to Red Ribbon: " + skip);
                return;
            }
            foreach (string uid in sheets)
            {
                if (!(doc.GetElement(uid) is ViewSheet sheet)) continue;
                if (Host.Send(Queries.InventoryOf(doc, sheet, record.Link)))
                    Log.Write(operation + " of Red Ribbon's markups on sheet " + sheet.SheetNumber + ": its inventory sent, so Red Ribbon reconciles it");
            }
        }

        private static void RescanAll(Document doc, DocState state)
        {
            state.Copies.Unload();
            RibbonLink.Views.Overlay3D.Refresh(doc);
            foreach (string uid in new List<string>(state.Marks.Sheets))
            {
                if (!(doc.GetElement(uid) is ViewSheet sheet)) { state.Marks.Invalidate(uid); continue; }
                MarkStore.Rescan(doc, sheet);
            }
        }

        // Tagged elements newly added on a known sheet: one rescan per sheet,
        // no matter how many new tags.
        private static void RescanTaggedAdditions(Document doc, DocState state, DocumentChangedEventArgs e)
        {
            HashSet<string> sheets = new HashSet<string>();
            foreach (ElementId id in e.GetAddedElementIds(new ExtensibleStorageFilter(Schemas.TagGuid)))
            {
                ElementId owner = doc.GetElement(id)?.OwnerViewId;
                if (owner == null || owner == ElementId.InvalidElementId) continue;
                if (doc.GetElement(owner) is ViewSheet sheet && state.Marks.Has(sheet.UniqueId)) sheets.Add(sheet.UniqueId);
            }
            foreach (string uid in sheets) MarkStore.Rescan(doc, (ViewSheet)doc.GetElement(uid));
        }

        private static void Note(Document doc, DocState state, string link, long element)
        {
            ElementOwner owner = default;
            if (!state.Marks.TryOwner(element, out owner)) return;
            EditKey key = new EditKey(MarkStore.KeyOf(doc), owner.Sheet, owner.Nm);
            if (!Edits.ContainsKey(key))
            {
                MarkEntry entry = state.Marks.Entry(owner);
                if (entry == null) return;
                Edits[key] = new PendingEdit(doc, new MarkSnapshot(
                    link, owner.Sheet, owner.Nm, entry.Elements.ToArray(),
                    entry.Meta?.Anchor, entry.Meta?.Text));
            }
            QuietEdits.Touch(key, Now);
        }

        private static void NoteDrawn(Document doc, DocumentChangedEventArgs e)
        {
            ElementFilter filter = new LogicalOrFilter(
                new ElementClassFilter(typeof(RevisionCloud)),
                new ElementClassFilter(typeof(TextNote)));
            foreach (ElementId id in e.GetAddedElementIds(filter))
            {
                DrawnKey key = new DrawnKey(MarkStore.KeyOf(doc), id.Value);
                Drawings[key] = new PendingDrawn(doc, id);
                QuietDrawn.Touch(key, Now);
            }
        }

        // While anything is still waiting, ask for the next idle at once.
        private static void OnIdling(object sender, IdlingEventArgs e)
        {
            if (QuietEdits.Count + QuietDrawn.Count == 0) return;
            try
            {
                long now = Now;
                foreach (EditKey key in QuietEdits.TakeDue(now, QuietMs))
                    if (Edits.TryGetValue(key, out PendingEdit edit)) { Edits.Remove(key); Settle(edit); }
                foreach (DrawnKey key in QuietDrawn.TakeDue(now, QuietMs))
                    if (Drawings.TryGetValue(key, out PendingDrawn drawn)) { Drawings.Remove(key); Release(drawn); }
            }
            catch (System.Exception ex) { Log.Write("change watcher idle step failed: " + ex); }
            if (QuietEdits.Count + QuietDrawn.Count > 0) e.SetRaiseWithoutDelay();
        }

        private static void Settle(PendingEdit edit)
        {
            Document doc = edit.Doc;
            if (!doc.IsValidObject) return;
            MarkSnapshot before = edit.Before;
            if (doc.GetElement(before.Sheet) == null) { MarkStore.InvalidateSheet(doc, before.Sheet); return; }

            MarkChange change = ChangeDecision.Decide(before, Look(doc, before));
            if (change == null) return;
            DocState state = MarkStore.Peek(doc);
            if (!Host.Send(ChangeDecision.ToMessage(before, change)))
                Log.Write("changed " + before.Nm + " not sent: not connected");
            if (state == null) return;

            if (change.Deleted) { state.Marks.Remove(before.Sheet, before.Nm); Host.RaiseWatch(); return; }
            MarkTable table = state.Marks.Table(before.Sheet);
            if (table == null || !table.TryGet(before.Nm, out MarkEntry entry)) return;
            entry.Edited = true;
            entry.Meta = entry.Meta?.Moved(change.NewAnchor, change.NewText);
            WatchWriter.QueueTagUpdate(doc, before.Sheet, before.Nm);
            Host.RaiseWatch();
        }

        private static MarkObservation Look(Document doc, MarkSnapshot before)
        {
            ViewSheet sheet = doc.GetElement(before.Sheet) as ViewSheet;
            int present = 0; Pt? anchor = null; string text = null;
            for (int i = 0; sheet != null && i < before.Elements.Count; i++)
            {
                Element element = doc.GetElement(new ElementId(before.Elements[i]));
                if (element == null) continue;
                present++;
                if (i == 0) anchor = Anchors.Of(element, sheet);
                if (text == null && element is TextNote note) text = note.Text;
            }
            return new MarkObservation(present, anchor, text);
        }

        private static void Release(PendingDrawn drawn)
        {
            Document doc = drawn.Doc;
            if (!doc.IsValidObject) return;
            Element element = doc.GetElement(drawn.Id);
            if (!Drawn.IsCandidate(element)) return;
            TagData tag = ElementTag.Read(element);
            if (tag != null) return;
            ViewSheet sheet = element.OwnerViewId == ElementId.InvalidElementId ? null
                            : doc.GetElement(element.OwnerViewId) as ViewSheet;
            if (sheet == null || !SheetChanges.IsLinked(doc, sheet.UniqueId)) return;

            WatchWriter.QueueCreated(doc, drawn.Id);
            Host.RaiseWatch();
        }

        private readonly struct EditKey : System.IEquatable<EditKey>
        {
            public string Doc { get; }
            public string Sheet { get; }
            public string Nm { get; }
            public EditKey(string doc, string sheet, string nm) { Doc = doc; Sheet = sheet; Nm = nm; }
            public bool Equals(EditKey o) => Doc == o.Doc && Sheet == o.Sheet && Nm == o.Nm;
            public override bool Equals(object obj) => obj is EditKey key && Equals(key);
            public override int GetHashCode() => (Doc.GetHashCode() * 31 + Sheet.GetHashCode()) * 31 + Nm.GetHashCode();
        }

        private readonly struct DrawnKey : System.IEquatable<DrawnKey>
        {
            public string Doc { get; }
            public long Element { get; }
            public DrawnKey(string doc, long element) { Doc = doc; Element = element; }
            public bool Equals(DrawnKey o) => Doc == o.Doc && Element == o.Element;
            public override bool Equals(object obj) => obj is DrawnKey key && Equals(key);
            public override int GetHashCode() => Doc.GetHashCode() * 31 + Element.GetHashCode();
        }

        private sealed class PendingEdit
        {
            public Document Doc { get; }
            public MarkSnapshot Before { get; }

            public PendingEdit(Document doc, MarkSnapshot before) { Doc = doc; Before = before; }
        }

        private sealed class PendingDrawn
        {
            public Document Doc { get; }
            public ElementId Id { get; }

            public PendingDrawn(Document doc, ElementId id) { Doc = doc; Id = id; }
        }
    }
}
