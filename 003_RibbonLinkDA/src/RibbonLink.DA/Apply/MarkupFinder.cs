using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RibbonLink.Core.Storage;
using RibbonLink.Storage;

namespace RibbonLink.Apply
{
    /// <summary>
    /// The sheet-level counterpart to how <see cref="ElementTag"/> reads one
    /// element: walk a sheet's own elements and pick out the ones carrying a
    /// Ribbon Link tag.
    ///
    /// A static utility: every pivot here is a single scan with no caching of its
    /// own; the caching lives one layer up, in MarkStore.
    /// </summary>
    internal static class MarkupFinder
    {
        /// <summary>
        /// Read every element on <paramref name="sheet"/> carrying the Ribbon
        /// Link tag.
        /// </summary>
        public static List<TaggedElement> TaggedOnSheet(Document doc, ViewSheet sheet)
        {
            // Make sure the tag schema is registered before the filter uses it.
            Schemas.Tag();

            var found = new List<TaggedElement>();
            // ElementOwnerViewFilter keeps only elements owned by the sheet view itself, not
            // elements drawn in views placed on it. The storage filter then narrows to elements
            // holding the tag entity.
            var hits = new FilteredElementCollector(doc)
                .WherePasses(new ElementOwnerViewFilter(sheet.Id))
                .WherePasses(new ExtensibleStorageFilter(Schemas.TagGuid));

            foreach (var e in hits)
            {
                var tag = ElementTag.Read(e);
                // An entity can exist and still fail to read as a tag; such elements are dropped
                // rather than cached.
                if (tag != null)
                    found.Add(new TaggedElement(e.Id.Value, tag));
            }
            return found;
        }

        /// <summary>
        /// The cached element ids that still resolve to a live element. Ids the
        /// cache lost track of are skipped silently.
        /// </summary>
        public static List<ElementId> ElementsOf(Document doc, MarkEntry? entry)
        {
            var ids = new List<ElementId>();
            if (entry == null) return ids;
            foreach (var value in entry.Elements)
            {
                var id = new ElementId(value);
                // Ids of elements deleted since the scan resolve to null and are left out, so
                // callers may get fewer ids than the entry holds.
                if (doc.GetElement(id) != null)
                    ids.Add(id);
            }
            return ids;
        }

        /// <summary>
        /// Delete these elements, and the image types of any image instances among
        /// them that nothing else uses.
        ///
        /// Ids are batched into one <c>Document.Delete(ICollection)</c> call,
        /// falling back to one-by-one on failure.
        /// </summary>
        public static void Delete(Document doc, ICollection<ElementId> ids)
        {
            // Empty input returns before any document call.
            if (ids.Count == 0) return;

            // Image markup: the types come out too, or each image mark leaves a
            // type behind that nothing refers to.
            var types = new List<ElementId>();
            // Type ids must be collected before the delete, because the instances cannot be read
            // afterwards.
            foreach (var id in ids)
                if (doc.GetElement(id) is ImageInstance image)
                {
                    var typeId = image.GetTypeId();
                    if (typeId != ElementId.InvalidElementId) types.Add(typeId);
                }

            DeleteAll(doc, ids);

            foreach (var typeId in types)
            {
                // The list may repeat a type shared by several deleted images. After its first
                // deletion it no longer resolves and is skipped here.
                if (doc.GetElement(typeId) is not ImageType deadType) continue;
                // Only when no image instance refers to it any more.
                if (deadType.GetDependentElements(
                        new ElementClassFilter(typeof(ImageInstance))).Count > 0) continue;
                try { doc.Delete(typeId); }
                catch (System.Exception e)
                {
                    // The image markup is already gone; an unreferenced type left in
                    // the model is cosmetic.
                    Log.Write($"image type left in the model: {e.Message}");
                }
            }
        }

        private static void DeleteAll(Document doc, ICollection<ElementId> ids)
        {
            try { doc.Delete(ids); }
            catch (System.Exception e)
            {
                // Retry one by one, skipping the ids that no longer resolve.
                Log.Write($"deleting {ids.Count} elements together failed ({e.Message}), one by one");
                // Part of the batch may already be gone, so unresolved ids are skipped. An
                // exception from a single delete here is not caught and reaches the caller.
                foreach (var id in ids)
                    if (doc.GetElement(id) != null) doc.Delete(id);
            }
        }
    }
}
