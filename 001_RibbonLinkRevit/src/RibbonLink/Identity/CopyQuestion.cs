using Autodesk.Revit.UI;
using System.Collections.Concurrent;
using RibbonLink.Auto;
using RibbonLink.Core;
using RibbonLink.Core.Identity;

namespace RibbonLink.Identity;

/// <summary>
/// Asks what a person meant when sheets from a model's copy are put on the ribbon
/// while the original is open.
///
/// One question per model, not one per publish: a copy already asked about in this
/// session is not asked again, and an answer that was given is saved.
/// </summary>
internal static class CopyQuestion
{
    // While the dialog is open, a second call asks nothing.
    private static bool _open;

    // Copies already asked about this session, so each is asked at most once.
    private static readonly HashSet<string> _asked = new(StringComparer.OrdinalIgnoreCase);

    // Copies a scripted run passed over, each logged once; they are still asked about later.
    private static readonly HashSet<string> _passed = new(StringComparer.OrdinalIgnoreCase);

    /// <returns>True when an answer was taken and saved, so the lookup should run again.</returns>
    public static bool Ask(IReadOnlyList<ModelTarget> copies, bool originalOpen)
    {
        // A second call while the dialog is open returns false, so the caller keeps its first
        // routing and does not look again.
        if (_open) return false;

        if (AutoMode.Active)
        {
            // A scripted run cannot answer, so it neither stores "no" nor blocks a later
            // interactive run.
            foreach (var copy in copies)
                if (_passed.Add(copy.Info.Home))
                    Log.Write("copy " + copy.Info.Title + " (" + copy.Info.Home + "): scripted run, not asked; markups are not sent to it");
            return false;
        }

        var answered = false;

        // Set before the first dialog and cleared in the finally, so a throwing dialog cannot
        // leave every later call answering nothing.
        _open = true;
        try
        {
            foreach (var copy in copies)
            {
                // The copy counts as asked before the dialog shows, so closing it without an
                // answer still keeps it from being asked again this session.
                if (!_asked.Add(copy.Info.Home)) continue;

                var send = Show(copy, originalOpen);
                if (send == null) continue;

                UserSettings.Current.SetCopyAnswer(copy.Info.Home, send);
                answered = true;
                Log.Write("copy " + copy.Info.Title + " (" + copy.Info.Home + "): " +
                    (send == true ? "markups are sent to it" : "markups are not sent to it"));
            }
        }
        catch (Exception ex)
        {
            Log.Write("asking about a copy failed: " + ex.Message);
        }
        finally
        {
            _open = false;
        }

        // Saved once, after the loop; answers taken before an exception are still saved, since the
        // catch lets the method go on.
        if (answered) UserSettings.Save();

        return answered;
    }

    private static bool? Show(ModelTarget copy, bool originalOpen)
    {
        var dialog = new TaskDialog("Red Ribbon")
        {
            MainInstruction = CopyWords.Question,
            MainContent = CopyWords.Content(copy.Info, copy.Record.Home, originalOpen),
            CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
            DefaultButton = TaskDialogResult.No,
        };

        // No is the default button, so pressing Enter does not send markups to a copy.
        return dialog.Show() switch
        {
            TaskDialogResult.Yes => true,
            TaskDialogResult.No => false,
            // Closed without an answer: nothing is stored.
            _ => (bool?)null,
        };
    }
}
