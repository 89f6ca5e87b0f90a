using System.Collections.Generic;
using System.Linq;
using RibbonLink.Core.Localization;

namespace RibbonLink.Core.Views;

/// <summary>What the markup-to-view choice reads as, and what running it leaves behind.</summary>
public static class ViewWords
{
    /// <summary>The choice's own button.</summary>
    public static string Title => L.T("Markups in Views");

    /// <summary>Why it is asked for, beside the title.</summary>
    public static string Question(string modelTitle) => modelTitle.Length == 0
        ? L.T("Draw Red Ribbon markups in the views of this model?")
        : L.F("Draw Red Ribbon markups in the views of {model}?", ("model", modelTitle));

    /// <summary>The long answer, behind the link.</summary>
    public static string Content => L.T("A markup always lives on its sheet. When it lies inside a viewport it can also be drawn in that view, so it shows in the plan, section or detail while you work, and in 3D at the height of its view.") + "\n\n"
        + L.T("The sheet's markup is the one Red Ribbon controls. The copies are redrawn whenever it is written, and removed with it; an edit to a copy in Revit is not sent to Red Ribbon and is put back at the next write. A printed sheet shows the markup twice, one on top of the other.") + "\n\n"
        + L.T("Choosing a setting draws or removes the copies for every markup in this model now; choosing the current one again draws them again from the sheet.");

    /// <summary>What a setting is called at its link, marked when it is the current one.</summary>
    public static string Link(ViewCopyMode mode, ViewCopyMode current)
    {
        // Any mode other than Views or Off falls through to the 3D wording.
        string name = mode switch { ViewCopyMode.Views => L.T("In the views"), ViewCopyMode.Off => L.T("Off"), _ => L.T("In the views and in 3D") };
        return mode == current ? L.F("{setting} (current)", ("setting", name)) : name;
    }

    /// <summary>What a setting does to the copies, in the dialog's words.</summary>
    public static string Detail(ViewCopyMode mode) => mode switch
    {
        ViewCopyMode.Views => L.T("A markup that lies inside a viewport is also drawn in that view."),
        ViewCopyMode.Off => L.T("Markups stay on the sheet only."),
        _ => L.T("As above, plus a line overlay in the 3D views, at the height of the view each markup is drawn in.")
    };

    /// <summary>What running the choice did, in the dialog's words.</summary>
    public static string Outcome(ViewCopyMode mode, int copies, int marks, int views, int removed, int leftOut)
    {
        // When no copies are drawn in views, only removed matters. The other counts are ignored.
        if (!mode.InViews())
            return removed == 0
                ? L.T("Markups stay on the sheets only. There were no copies in the views.")
                : L.N("Markups stay on the sheets only. {n} copy was removed from the views.", "Markups stay on the sheets only. {n} copies were removed from the views.", removed);
        string outcome = copies == 0
            ? L.T("No markup lies inside a viewport, so nothing was drawn in the views.")
            : L.F("Drew {copies} of {marks} in {views}.",
                ("copies", L.N("{n} copy", "{n} copies", copies)),
                ("marks", L.N("{n} markup", "{n} markups", marks)),
                ("views", L.N("{n} view", "{n} views", views)));
        // With no copies at all, the message above already says nothing was drawn, so the left-out
        // count would add nothing.
        if (leftOut > 0 && copies > 0)
            outcome += "\n\n" + L.N("{n} markup stays on the sheet only: it is not inside a viewport, or could not be read back off the sheet.", "{n} markups stay on the sheet only: they are not inside a viewport, or could not be read back off the sheet.", leftOut);
        return mode.In3D() ? outcome + "\n\n" + L.T("The line work of the copies is drawn in the 3D views.") : outcome;
    }

    /// <summary>Whether the mode change decides what the copies are.</summary>
    public static bool ChangesCopies(ViewCopyMode current, ViewCopyMode chosen) => !current.InViews() || !chosen.InViews() || current == chosen;

    /// <summary>What the choice, when it only decides whether the copies are seen in 3D, did.</summary>
    public static string OverlayOutcome(ViewCopyMode chosen) => chosen.In3D()
        ? L.T("The copies stay as they are, and their line work is now drawn in the 3D views.")
        : L.T("The copies stay as they are, and the 3D views no longer show them.");

    /// <summary>The same, untranslated, for the log.</summary>
    public static string OverlayLog(ViewCopyMode chosen) => chosen.In3D()
        ? "The copies stay as they are, and their line work is now drawn in the 3D views."
        : "The copies stay as they are, and the 3D views no longer show them.";

    /// <summary>The line written to the log for a run of the choice.</summary>
    public static string Summary(string modelTitle, ViewCopyMode mode, int copies, int marks, int views, int removed, IReadOnlyDictionary<string, int> leftOut)
    {
        // The log line is never translated. It gets the model title as given, even when that title
        // is empty.
        string line = "markups in views of " + modelTitle + ": " + mode.Name();
        // Removed copies are reported in every mode, including a redraw in the views.
        if (removed > 0)
            line += ", " + removed + " old copies removed";
        if (mode.InViews())
        {
            line += ", " + copies + " copies drawn for " + marks + " markups in " + views + " views";
            int stayed = leftOut.Values.Sum();
            if (stayed > 0)
            {
                // Reasons are sorted by count, largest first, then by name, so equal counts always
                // print in the same order. For example, {b: 1, a: 3} gives "3 a; 1 b".
                IEnumerable<string> kinds = leftOut.OrderByDescending(r => r.Value).ThenBy(r => r.Key, System.StringComparer.Ordinal).Select(r => r.Value + " " + r.Key);
                line += ", " + stayed + " markups on the sheet only (" + string.Join("; ", kinds) + ")";
            }
        }
        return line;
    }
}
