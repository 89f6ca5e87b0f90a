using System.Collections.Generic;

using Autodesk.Revit.DB;

using RibbonLink.Core.Storage;

namespace RibbonLink.Storage
{
    // Tags on ELEMENTS are the markup's own record, so apply and sync write there. The
    // markup's metadata goes on the FIRST part only.
    internal static class TagWriter
    {
        /// <summary>Write the markup's metadata and the synced rev on every listed element the model still has with a tag, and return the ids written.</summary>
        public static List<long> WriteMeta(Document doc, MarkEntry entry, MarkMeta meta, string rev, bool edited)
        {
            var written = new List<long>();
            foreach (var id in entry.Elements)
            {
                var element = doc.GetElement(new ElementId(id));
                var tag = element is null ? null : ElementTag.Read(element);
                // Ids the model no longer has, or whose element has lost its tag, are skipped and
                // not returned.
                if (element is null || tag is null)
                {
                    continue;
                }

                // Metadata goes on the first element actually written, not the first id listed. If
                // the first part is gone, the next surviving one carries it, and every other
                // element's Meta is cleared. Name, link, sheet and part come from the existing
                // tag.
                ElementTag.Write(element, new TagData(tag.Nm, tag.Link, tag.Sheet, rev, tag.Part, edited, written.Count == 0 ? meta.ToJson() : string.Empty, "", 0));
                written.Add(id);
            }

            return written;
        }
    }
}
