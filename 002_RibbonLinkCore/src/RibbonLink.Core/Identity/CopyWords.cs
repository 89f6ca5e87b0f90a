/*
 * Builds the localized wording for asking whether markups should also go to a model that is a
 * copy, and picks which open models a link's markups could go to. Content joins What, which
 * describes the copy, with Original, which describes the recorded home, into a three-paragraph
 * prompt. CopySetting turns a stored answer into the pane's status line and button label.
 * LinkCandidates.Pick prefers models whose link matches. It falls back to unlinked models only
 * when no model matches.
 */
using System.Collections.Generic;
using RibbonLink.Core.Localization;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.Identity
{
    public static class CopyWords
    {
        public const string Title = "Red Ribbon";
        public static string Question => L.T("Send Red Ribbon markups to this copy too?");

        public static string What(ModelInfo copy)
        {
            // A blank or whitespace-only path counts as no path, so the "saved as" wording appears
            // only when a real path exists.
            var path = string.IsNullOrWhiteSpace(copy.Path) ? null : copy.Path;
            switch (copy.Kind)
            {
                case ModelKind.Detached:
                    return path != null
                        ? L.F("detached copy, saved as {path}", new (string, object)[] { ("path", path) })
                        : L.T("detached copy");
                case ModelKind.Local:
                    return L.T("local copy of another central model");
                case ModelKind.Central:
                    return L.T("different central model");
                case ModelKind.Cloud:
                    return L.T("different cloud model");
                // Any kind not listed above lands here and is described only by whether it has
                // been saved.
                default:
                    return path != null
                        ? L.F("saved as {path}", new (string, object)[] { ("path", path) })
                        : L.T("copy that has not been saved yet");
            }
        }

        /// <summary>
        /// The recorded home is a prefixed string, and its prefix is matched ignoring case. For
        /// example, "file:Tower.rvt" yields "Tower.rvt", and "FILE:Tower.rvt" yields the same. An
        /// unknown prefix is returned unchanged. A null or empty value gets a generic phrase.
        /// </summary>
        public static string Original(string recordedHome)
        {
            if (string.IsNullOrEmpty(recordedHome))
            {
                return L.T("the model the link was made in");
            }
            var home = recordedHome;
            if (home.StartsWith("file:", System.StringComparison.OrdinalIgnoreCase))
            {
                return home.Substring("file:".Length);
            }
            if (home.StartsWith("central:", System.StringComparison.OrdinalIgnoreCase))
            {
                return L.T("the project's central model");
            }
            if (home.StartsWith("cloud:", System.StringComparison.OrdinalIgnoreCase))
            {
                return L.T("the project's cloud model");
            }
            if (home.StartsWith("unsaved:", System.StringComparison.OrdinalIgnoreCase))
            {
                var name = home.Substring("unsaved:".Length);
                // "unsaved:" with nothing after it has no title to show, so a generic phrase is
                // used.
                return name.Length > 0
                    ? L.F("{title} (never saved)", new (string, object)[] { ("title", name) })
                    : L.T("a model that was never saved");
            }
            return home;
        }

        public static string Content(ModelInfo copy, string recordedHome, bool originalOpen)
        {
            var what = What(copy);
            var original = Original(recordedHome);
            // An empty title falls back to "This model" rather than leaving a gap before "is a
            // copy".
            var who = copy.Title.Length == 0
                ? L.F("This model is a copy, not the model the Red Ribbon link was made in ({what}).",
                    new (string, object)[] { ("what", what) })
                : L.F("{name} is a copy, not the model the Red Ribbon link was made in ({what}).",
                    new (string, object)[] { ("name", copy.Title), ("what", what) });
            var line = originalOpen
                ? L.F("The original is {original}, which is open in Revit and gets the markups.",
                    new (string, object)[] { ("original", original) })
                : L.F("The original is {original}, which is not open in Revit.",
                    new (string, object)[] { ("original", original) });
            // The paragraphs are separated by a blank line: who the copy is, where the original
            // is, then what Yes does.
            return who + "\n\n" + line +
                "\n\n" + L.T("Yes sends the markups to this copy as well. You can change the answer in the Red Ribbon Markups pane.");
        }

        public static string PaneLine(bool? answer)
        {
            // Only true counts as sent, so null (no answer yet) reads the same as false.
            return answer == true ? L.T("Markups from Red Ribbon: sent here") : L.T("Markups from Red Ribbon: not sent here");
        }

        public static string PaneButton(bool? answer)
        {
            return answer == true ? L.T("Don't send here") : L.T("Send here");
        }
    }

    public sealed record CopySetting(string Home, bool Sent)
    {
        public string Text => CopyWords.PaneLine(Sent);
        public string Button => CopyWords.PaneButton(Sent);

        public static CopySetting Of(string home, bool? answer)
        {
            // A missing answer is stored as not sent, matching how PaneLine reads null.
            return new CopySetting(home, answer == true);
        }
    }

    public sealed record OpenModel(string Link, bool HasSheet, string ProjectNumber);

    public sealed record LinkCandidate(int Index, LinkMatch Match);

    public static class LinkCandidates
    {
        /// <summary>
        /// Index is the model's position in models. If any model's link equals link (ignoring
        /// case), only those matching models that have a sheet are returned. There is no fallback
        /// even when that leaves the list empty. For example, with link "x", a matching model
        /// without a sheet and an unlinked model with a sheet and number give an empty list.
        /// </summary>
        public static IReadOnlyList<LinkCandidate> Pick(IReadOnlyList<OpenModel> models, string link)
        {
            var picks = new List<LinkCandidate>();

            var matched = false;
            for (int i = 0; i < models.Count; i++)
            {
                if (string.Equals(models[i].Link, link, System.StringComparison.OrdinalIgnoreCase))
                {
                    matched = true;
                    if (models[i].HasSheet)
                    {
                        picks.Add(new LinkCandidate(i, LinkMatch.Link));
                    }
                }
            }
            if (matched)
            {
                return picks;
            }

            // This pass is reached only when nothing matched. It offers models with no link that
            // have a sheet and a non-blank project number.
            for (int i = 0; i < models.Count; i++)
            {
                var model = models[i];
                if (string.IsNullOrWhiteSpace(model.Link) && model.HasSheet &&
                    !string.IsNullOrWhiteSpace(model.ProjectNumber))
                {
                    picks.Add(new LinkCandidate(i, LinkMatch.Unlinked));
                }
            }
            return picks;
        }
    }

    /// <summary>Why a candidate was offered: it is linked to the model, or it is not linked at all.</summary>
    public enum LinkMatch { Link, Unlinked }
}
