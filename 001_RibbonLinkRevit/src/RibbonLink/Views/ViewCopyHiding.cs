using System.Collections.Generic;
using Autodesk.Revit.DB;
using RibbonLink.Apply;

namespace RibbonLink.Views
{
    /// <summary>
    /// Which copies of a sheet's markups are in which view, and hiding or showing them all in their views.
    /// Nothing here touches the sheet's markup, and what is hidden is kept by the views themselves.
    /// </summary>
    internal static class ViewCopyHiding
    {
        /// <summary>The sheet's copies that are still in the model, grouped by the view each was placed in.</summary>
        public static List<(View View, List<ElementId> Elements)> OfSheet(Document doc, ViewSheet sheet)
        {
            // Keyed by the view's UniqueId, which doc.GetElement(string) takes back below.
            Dictionary<string, List<ElementId>> byView = new Dictionary<string, List<ElementId>>(System.StringComparer.Ordinal);
            foreach (RibbonLink.Core.Views.CopyRef copy in MarkStore.Copies(doc).OfSheet(sheet.UniqueId))
            {
                ElementId id = new ElementId(copy.Id);
                // Copies whose element is gone are dropped here, so no missing id reaches a view.
                if (doc.GetElement(id) == null) continue;
                if (!byView.TryGetValue(copy.View, out List<ElementId> list)) byView[copy.View] = list = new List<ElementId>();
                list.Add(id);
            }

            List<(View, List<ElementId>)> groups = new List<(View, List<ElementId>)>();
            foreach (KeyValuePair<string, List<ElementId>> entry in byView)
            {
                // A group whose view is gone, or is not a View, is dropped with its copies.
                if (!(doc.GetElement(entry.Key) is View view)) continue;
                // Each list holds at least one id, as a list is made only when an id is added.
                groups.Add((view, entry.Value));
            }
            return groups;
        }

        /// <summary>
        /// Expects every id to exist, as OfSheet ensures; true when there are no groups at all.
        /// </summary>
        public static bool AllHidden(Document doc, IEnumerable<(View View, List<ElementId> Elements)> groups)
        {
            foreach ((View view, List<ElementId> elements) in groups)
                foreach (ElementId id in elements)
                    if (!doc.GetElement(id).IsHidden(view)) return false;
            return true;
        }

        /// <summary>
        /// HideElements and UnhideElements change only the view they are called on; a view that refuses is logged
        /// and the others still go on.
        /// </summary>
        public static void Set(IEnumerable<(View View, List<ElementId> Elements)> groups, bool hide)
        {
            foreach ((View view, List<ElementId> elements) in groups)
            {
                try
                {
                    if (hide) view.HideElements(elements);
                    else view.UnhideElements(elements);
                }
                catch (System.Exception e)
                {
                    Log.Write("copies in " + view.Name + " not " + (hide ? "hidden" : "shown") + ": " + e.Message);
                }
            }
        }
    }
}
