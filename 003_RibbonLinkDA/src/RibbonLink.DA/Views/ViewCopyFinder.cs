using System.Collections.Generic;
using Autodesk.Revit.DB;
using RibbonLink.Core.Storage;
using RibbonLink.Core.Views;
using RibbonLink.Storage;

namespace RibbonLink.Views
{
    /// <summary>
    /// Reads, by the stamp on them, the markup each view of a model carries.
    /// </summary>
    internal static class ViewCopyFinder
    {
        /// <summary>
        /// Every copy still in the model: the sheet's record is the set a sync may
        /// put back, and everything else only ever gives one away.
        /// </summary>
        public static List<TaggedElement> All(Document doc)
        {
            Schemas.Copy();

            var found = new List<TaggedElement>();
            // The filter keeps elements that carry the copy schema. Each tag is still read and
            // checked, because only view copies belong in the result.
            foreach (Element element in new FilteredElementCollector(doc)
                .WherePasses(new Autodesk.Revit.DB.ExtensibleStorage.ExtensibleStorageFilter(Schemas.CopyGuid)))
            {
                TagData tag = ElementTag.Read(element);
                // An element whose tag cannot be read, or that is not a view copy, is left out.
                if (tag != null && tag.IsViewCopy) found.Add(new TaggedElement(element.Id.Value, tag));
            }
            return found;
        }

        /// <summary>
        /// The named copies that still exist, skipping any Revit removed with a view.
        /// </summary>
        public static List<ElementId> Existing(Document doc, IEnumerable<CopyRef> copies)
        {
            var ids = new List<ElementId>();
            foreach (CopyRef copy in copies)
            {
                ElementId id = new ElementId(copy.Id);
                // Copies whose elements are gone are dropped, so callers only ever delete live
                // ids. With three records and one view deleted, two ids come back.
                if (doc.GetElement(id) != null) ids.Add(id);
            }
            return ids;
        }
    }
}
