using System.Collections.Generic;
using Autodesk.Revit.DB;
using RibbonLink.Core.Storage;

namespace RibbonLink.Storage
{
    /// <summary>Writing a markup's rev, edited flag and metadata over the tags its elements already carry.</summary>
    internal static class TagWriter
    {
        /// <summary>
        /// Rewrites the tag on each of the entry's elements that still exists and is tagged, with the given rev and
        /// edited flag; the first of them also carries the metadata. Returns the ids that were tagged.
        /// </summary>
        public static List<long> WriteMeta(Document doc, MarkEntry entry, MarkMeta meta, string rev, bool edited)
        {
            List<long> tagged = new List<long>();
            foreach (long id in entry.Elements)
            {
                Element element = doc.GetElement(new ElementId(id));
                // An element deleted since the entry was recorded is skipped.
                if (element == null) continue;

                TagData existing = ElementTag.Read(element);
                // Untagged elements are skipped too, so the ids returned can be fewer than
                // entry.Elements.
                if (existing == null) continue;
                ElementTag.Write(element, new TagData(existing.Nm, existing.Link, existing.Sheet, rev, existing.Part,
                    edited, tagged.Count == 0 ? meta.ToJson() : string.Empty,
                    "", 0));
                tagged.Add(id);
            }
            return tagged;
        }
    }
}
