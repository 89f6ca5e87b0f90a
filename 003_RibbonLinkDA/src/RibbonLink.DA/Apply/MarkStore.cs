using System.Collections.Generic;
using Autodesk.Revit.DB;
using RibbonLink.Core.Storage;
using RibbonLink.Core.Views;
using RibbonLink.Core.Watching;
using RibbonLink.Storage;
using RibbonLink.Views;

namespace RibbonLink.Apply
{
    /// <summary>
    /// Per-document state kept in memory and rebuilt from the model on demand:
    ///
    /// - which marks each sheet holds (<see cref="MarkCache"/>),
    /// - which Views sheets hold copies (<see cref="CopyIndex"/>),
    /// - the sheets marked dirty but not yet handled,
    /// - and the link record, cached so it is not re-read on every use.
    ///
    /// Single-threaded like the command handlers that use it.
    /// </summary>
    internal sealed class DocState
    {
        public LinkRecord? Record { get; set; }
        /// <summary>
        /// Separate from Record because null is a valid read result meaning no record; without this
        /// flag a document with no record would hit storage on every call.
        /// </summary>
        public bool RecordLoaded { get; set; }
        public MarkCache Marks { get; } = new();
        public DirtySheets Dirty { get; } = new();
        public CopyIndex Copies { get; } = new();
    }

    internal static class MarkStore
    {
        /// <summary>
        /// Static and keyed by KeyOf, so state persists until Forget or ForgetEverything. A
        /// document whose title or path changes gets a new, empty state under the new key.
        /// </summary>
        private static readonly Dictionary<string, DocState> States = new();

        /// <summary>
        /// Document Title + Path, so two projects with the same title cannot share
        /// a mark cache. The path is empty for an unsaved doc, where the title is
        /// all there is.
        /// </summary>
        public static string KeyOf(Document doc) => doc.Title + "\u0001" + doc.PathName;

        public static DocState State(Document doc)
        {
            var key = KeyOf(doc);
            // First touch creates an empty state. Peek never creates one, which is why the
            // invalidators use it.
            if (!States.TryGetValue(key, out var s)) States[key] = s = new DocState();
            return s;
        }

        /// <summary>A document's state if anything read it; null otherwise.</summary>
        public static DocState? Peek(Document doc)
            => States.TryGetValue(KeyOf(doc), out var s) ? s : null;

        /// <summary>The cached <see cref="LinkRecord"/>, read lazily.</summary>
        public static LinkRecord? Record(Document doc)
        {
            var s = State(doc);
            // Tests the flag, not Record, so a null record is cached like any other.
            if (!s.RecordLoaded)
            {
                s.Record = LinkStorage.Read(doc);
                s.RecordLoaded = true;
            }
            return s.Record;
        }

        /// <summary>Refresh the cached record after our own write.</summary>
        public static void SetRecord(Document doc, LinkRecord? record)
        {
            var s = State(doc);
            s.Record = record;
            // Set even for a null record, so the next Record call returns null without reading
            // storage.
            s.RecordLoaded = true;
        }

        /// <summary>Drop the cached record (after a clear, so the next read is truth).</summary>
        public static void ForgetRecord(Document doc)
        {
            var s = Peek(doc);
            if (s != null) { s.Record = null; s.RecordLoaded = false; }
        }

        /// <summary>The sheet's mark table, read from the model on first access.</summary>
        public static MarkTable Table(Document doc, ViewSheet sheet)
        {
            // A null table means never loaded or invalidated, so this falls through to a model
            // read.
            return State(doc).Marks.Table(sheet.UniqueId) ?? Rescan(doc, sheet);
        }

        /// <summary>
        /// Read one sheet's tagged elements into its table from Revit.
        /// </summary>
        public static MarkTable Rescan(Document doc, ViewSheet sheet)
        {
            var state = State(doc);
            return state.Marks.Load(sheet.UniqueId,
                MarkupFinder.TaggedOnSheet(doc, sheet));
        }

        /// <summary>
        /// The Views sheets' copy index, walking the model once on first use.
        /// </summary>
        public static CopyIndex Copies(Document doc)
        {
            var index = State(doc).Copies;
            if (!index.Loaded)
                index.Load(ViewCopyFinder.All(doc));
            return index;
        }

        /// <summary>Forget the copy index; the next use walks the model again.</summary>
        public static void InvalidateCopies(Document doc)
        {
            var s = Peek(doc);
            if (s != null) s.Copies.Unload();
        }

        /// <summary>
        /// Unlike InvalidateAll, this keeps the cached link record.
        /// </summary>
        public static void InvalidateTables(Document doc)
        {
            var s = Peek(doc);
            if (s != null)
            {
                s.Marks.Clear();
                s.Copies.Unload();
            }
        }

        /// <summary>
        /// Forget one sheet's table and the copy index. No-op for a document
        /// nothing has read.
        /// </summary>
        public static void InvalidateSheet(Document doc, string sheetUid)
        {
            var s = Peek(doc);
            if (s != null)
            {
                s.Marks.Invalidate(sheetUid);
                // The copy index is always dropped together with any sheet's table.
                s.Copies.Unload();
            }
        }

        /// <summary>Drop every table AND the link record.
        /// No-op for a document nothing has read.</summary>
        public static void InvalidateAll(Document doc)
        {
            var s = Peek(doc);
            if (s != null)
            {
                s.Marks.Clear();
                s.Copies.Unload();
                s.Record = null;
                s.RecordLoaded = false;
            }
        }

        /// <summary>Forget everything a document owned, key included.</summary>
        public static void Forget(Document doc) => States.Remove(KeyOf(doc));

        /// <summary>Drop every document's state.</summary>
        public static void ForgetEverything() => States.Clear();
    }
}
