using Autodesk.Revit.DB;
using RibbonLink.Core.Localization;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Settings;
using RibbonLink.Core.Views;

namespace RibbonLink.Views
{
    /// <summary>
    /// Choosing how markups appear in a model's views.
    /// </summary>
    internal static class ViewsSetting
    {
        /// <summary>
        /// Remembers the chosen mode for the model's home in the user's settings, and applies it to the model.
        /// A central model opened directly, or a read-only one, is not written to: the setting is kept and the
        /// outcome says so.
        /// </summary>
        public static ViewsOutcome Choose(Document doc, ModelInfo info, ViewCopyMode chosen, bool save)
        {
            AddInSettings settings = UserSettings.Current;
            // Read before the new mode is set, so the comparison below is between the old mode and
            // the new.
            ViewCopyMode before = settings.ViewsOf(info.Home);
            // Stored before the writability check, so a mode chosen for a central or read-only
            // model is kept.
            settings.SetViews(info.Home, chosen);
            // Without save the change is not written out here.
            if (save) UserSettings.Save();

            if (info.Kind == ModelKind.Central || doc.IsReadOnly)
                return new ViewsOutcome(info.Kind == ModelKind.Central
                    ? L.T("This model can't be written to here (a central model opened directly), so the copies are not drawn now. The setting is kept; copies are made when Red Ribbon next writes a markup to a local copy.")
                    : L.T("This model can't be written to here (read-only), so the copies are not drawn now. The setting is kept; copies are made when Red Ribbon next writes a markup to a local copy."), false);

            if (!ViewWords.ChangesCopies(before, chosen))
            {
                // The copies stay as they are: only the overlay follows the new mode.
                Overlay3D.Refresh(doc);
                Log.Write("markups in views of " + doc.Title + ": " + ViewModes.Name(chosen) + ", " + ViewWords.OverlayLog(chosen));
                return new ViewsOutcome(ViewWords.OverlayOutcome(chosen), true);
            }
            // If this throws, the new mode is already stored, and saved when asked.
            ViewsReport report = ViewsRebuild.Apply(doc, chosen);
            Log.Write(ViewWords.Summary(doc.Title, chosen, report.Copies, report.Marks, report.Views, report.Removed, report.LeftOut));
            return new ViewsOutcome(
                ViewWords.Outcome(chosen, report.Copies, report.Marks, report.Views, report.Removed, report.LeftOutCount), true);
        }
    }
}
