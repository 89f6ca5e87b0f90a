/*
 * Lists every revision in the document as a RevisionOption with its unique id, sequence number,
 * trimmed date, trimmed description and issued flag. It also resolves a unique id back to a
 * revision, giving null when the element is missing, is not a revision, or cannot be read.
 */
using Autodesk.Revit.DB;
using DbRevision = Autodesk.Revit.DB.Revision;
using DbElement = Autodesk.Revit.DB.Element;

namespace RibbonLink.Apply
{
    // revisions are a revit sheet concept: here they are listed and found by uid
    internal static class Revisions
    {
        public static System.Collections.Generic.List<Core.Clouds.RevisionOption> Read(Document doc)
        {
            var revisions = new System.Collections.Generic.List<Core.Clouds.RevisionOption>();
            foreach (ElementId id in DbRevision.GetAllRevisionIds(doc))
            {
                // skips ids that do not resolve to a revision.
                if (!(doc.GetElement(id) is DbRevision rev)) continue;
                // a null date or description becomes an empty string before trimming.
                revisions.Add(new Core.Clouds.RevisionOption(rev.UniqueId, rev.SequenceNumber,
                    (rev.RevisionDate ?? string.Empty).Trim(), (rev.Description ?? string.Empty).Trim(),
                    rev.Issued));
            }
            return revisions;
        }

        // by uid, then none at all
        public static DbRevision Find(Document doc, string uid)
        {
            // Revit's string lookup resolves a unique id; the as cast turns any non-revision
            // element into null.
            try { return doc.GetElement(uid) as DbRevision; }
            catch (System.Exception ex) { Log.Write("revision " + uid + " unreadable: " + ex.Message); return null; }
        }
    }
}
