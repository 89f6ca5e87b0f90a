using System.Collections.Generic;
using RibbonLink.Core.Storage;
using RibbonLink.Core.Views;
using RibbonLink.Storage;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace RibbonLink.Views
{
  /// <summary>
  /// Finds the copies drawn into views: every element carrying the copy schema whose tag marks it as a view copy,
  /// and, of a set of recorded copies, those whose elements are still there.
  /// </summary>
  internal static class ViewCopyFinder
  {
    /// <summary>All the copies drawn into views, each with its tag</summary>
    public static List<TaggedElement> All(Document doc)
    {
      Schemas.Copy();   // the schema has to exist before the filter can ask for it
      var found = new List<TaggedElement>();
      // An empty list is returned when no element carries the schema.
      foreach (var element in new FilteredElementCollector(doc)
        .WherePasses(new ExtensibleStorageFilter(Schemas.CopyGuid)))
      {
        var tag = ElementTag.Read(element);
        // An element can carry the copy schema without being a view copy, or without a readable
        // tag; both are skipped.
        if (tag != null && tag.IsViewCopy) found.Add(new TaggedElement(element.Id.Value, tag));
      }
      return found;
    }

    /// <summary>Those of the given ids that still answer to an element (a view can be deleted under a copy)</summary>
    public static List<ElementId> Existing(Document doc, IEnumerable<CopyRef> copies)
    {
      var ids = new List<ElementId>();
      foreach (var copy in copies)
      {
        var id = new ElementId(copy.Id);
        // GetElement gives null once the element is deleted. Ids keep the given order, and
        // duplicates are not removed.
        if (doc.GetElement(id) != null) ids.Add(id);
      }
      return ids;
    }
  }
}
