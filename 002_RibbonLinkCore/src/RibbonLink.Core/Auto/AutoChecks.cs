using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Storage;

namespace RibbonLink.Core.Auto
{
    // The run's checks, kept free of Revit calls so they can be tested on their own.
    // A check returns the reason the run is wrong, or null when it is right.
    public static class AutoChecks
    {
        // The inner rectangle must fit inside the outer one, within the slack.
        public static bool Contains(Rect outer, Rect inner, double slack = 1e-6)
        {
            return inner.MinU >= outer.MinU - slack
                && inner.MinV >= outer.MinV - slack
                && inner.MaxU <= outer.MaxU + slack
                && inner.MaxV <= outer.MaxV + slack;
        }

        // The pull must have pulled, without problems, and when `wanted` names a PDF, that PDF must be among the
        // sources it read and must have been read without a problem.
        public static string Pull(AutoPullRow row, string wanted)
        {
            if (!row.Pulled) return "nothing was pulled: " + row.Text;
            if (row.Problems.Count > 0) return "the pull had problems: " + string.Join("; ", row.Problems);
            if (wanted == null) return null;

            // Only sources whose Markups is null count as reads of the PDF. Paths match on their
            // full form, ignoring case.
            List<AutoSourceRow> mine = row.Sources.Where(s => SamePath(s.Pdf, wanted) && s.Markups == null).ToList();
            if (mine.Count == 0)
                return wanted + " was not among the sources read (" + (row.Sources.Count == 0
                    ? "none" : string.Join(", ", row.Sources.Select(s => WinPath.GetFileName(s.Pdf)).Distinct())) + ")";

            // One failed read of the wanted PDF fails the check, even when another read of the
            // same PDF succeeded.
            AutoSourceRow why = mine.FirstOrDefault(s => !s.Ok);
            if (why != null) return wanted + " could not be read: " + (why.Problem ?? "no reason given");
            return null;
        }

        // A review must not fail, must be connected or queued for some PDF, must leave the mark's tag at the wanted
        // status, and must add a new reply.
        public static string Review(string status, bool connected, IReadOnlyList<string> queuedFor, string failure,
            string tagStatus, int repliesBefore, int repliesAfter)
        {
            if (failure != null) return "the pane says: " + failure;
            // Either a connection or at least one queued PDF is enough.
            if (!connected && queuedFor.Count == 0) return "Red Ribbon is not connected and the review is queued for no PDF";
            // The mark's own tag must carry the status the pane says it moved to.
            if (status != null && !string.Equals(status, tagStatus, StringComparison.Ordinal))
                return "the mark's tag says " + (tagStatus ?? "no status") + ", not " + status;
            // The reply count must have grown.
            if (repliesAfter <= repliesBefore) return "the mark's tag has no new reply (" + repliesAfter + " replies)";
            return null;
        }

        // The active view must be the mark's sheet, exactly the mark's elements must be selected, and the zoomed view
        // must hold the whole mark.
        public static string Shown(string sheetUid, AutoViewRef active, IReadOnlyCollection<long> selected,
            IReadOnlyCollection<long> elements, Rect? zoom, Rect? box)
        {
            if (active == null || active.Uid != sheetUid)
                return "the active view is " + (active == null ? "none" : active.Name + " (" + active.Type + ")")
                    + ", not the mark's sheet";
            // This has to come before the set comparison, or an empty mark with an empty selection
            // would pass.
            if (elements.Count == 0) return "the mark has no elements";

            // Comparing sets ignores order and duplicates, so selected {5, 5, 7} matches elements
            // {7, 5}, although the message would report 3 against 2.
            HashSet<long> wanted = new HashSet<long>(elements), got = new HashSet<long>(selected);
            if (!got.SetEquals(wanted)) return selected.Count + " elements are selected, not the mark's " + elements.Count;
            // The zoom is only checked when both rectangles are known.
            if (zoom.HasValue && box.HasValue && !Contains(zoom.Value, box.Value))
                return "the zoomed view does not hold the whole mark";
            return null;
        }

        // With Send Drawn Markups on, a drawn mark must be tagged with an rvt- id; with it off, it must carry no tag.
        public static string Drawn(bool sendDrawn, string nm)
        {
            // The null test must stay ahead of IsRevitOwned, so that call never sees a null tag.
            if (sendDrawn && nm == null) return "the change watcher did not tag it, so it was not sent to Red Ribbon";
            if (sendDrawn && !RvtMarks.IsRevitOwned(nm)) return "it was tagged " + nm + ", which is not an rvt- id";
            if (!sendDrawn && nm != null) return "it was tagged " + nm + " with Send Drawn Markups off";
            return null;
        }

        // The published sheets must hold markups; when hiding, all their elements and copies must be hidden, and when
        // showing, none of them may be.
        public static string Hidden(bool hide, IReadOnlyList<AutoHiddenSheet> sheets)
        {
            int entries = sheets.Sum(s => s.Elements + s.Copies);
            // This fails whether hiding or showing, and also when the list of sheets is empty.
            if (entries == 0) return "the published sheets have no Red Ribbon markups";

            List<AutoHiddenSheet> bad = sheets.Where(s => hide
                ? s.Hidden < s.Elements || s.CopiesHidden < s.Copies
                : s.Hidden > 0 || s.CopiesHidden > 0).ToList();
            return bad.Count == 0 ? null : string.Join("; ", bad.Select(s =>
                s.Number + ": " + s.Hidden + " of " + s.Elements + " elements and " + s.CopiesHidden
                + " of " + s.Copies + " copies hidden"));
        }

        // The marks held before and not after are deleted, those held after and not before are added; both sorted.
        public static (List<string> deleted, List<string> added) Diff(IEnumerable<string> before, IEnumerable<string> after)
        {
            HashSet<string> was = new HashSet<string>(before, StringComparer.Ordinal);
            HashSet<string> now = new HashSet<string>(after, StringComparer.Ordinal);
            return (was.Where(n => !now.Contains(n)).OrderBy(n => n, StringComparer.Ordinal).ToList(),
                    now.Where(n => !was.Contains(n)).OrderBy(n => n, StringComparer.Ordinal).ToList());
        }

        // The marks whose revision changed, the marks that came, and the marks that are gone, between two samples.
        public static AutoRevDiff Revs(IReadOnlyCollection<AutoRevMark> before, IEnumerable<AutoMarkRow> after)
        {
            Dictionary<string, AutoRevMark> was = new Dictionary<string, AutoRevMark>(StringComparer.Ordinal);
            // When a name repeats, the later mark replaces the earlier one. Revs below does the
            // same for the after sample.
            foreach (AutoRevMark m in before) was[m.Nm] = m;
            Dictionary<string, string> now = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (AutoMarkRow r in after) now[r.Nm] = r.Rev;

            return new AutoRevDiff(
                now.Where(kv => was.TryGetValue(kv.Key, out AutoRevMark m) && !string.Equals(m.Rev, kv.Value, StringComparison.Ordinal))
                    .Select(kv => kv.Key).OrderBy(n => n, StringComparer.Ordinal).ToList(),
                now.Keys.Where(n => !was.ContainsKey(n)).OrderBy(n => n, StringComparer.Ordinal).ToList(),
                was.Values.Where(m => !now.ContainsKey(m.Nm)).OrderBy(m => m.Nm, StringComparer.Ordinal).ToList());
        }

        // With nothing to publish, no export may have been answered with a publish.
        public static string Quiet(int before, int after)
        {
            // For example, before 3 and after 5 reports "2 export(s)". A count that dropped is
            // treated as quiet.
            return after <= before ? null
                : after - before + " export(s) of Red Ribbon's were answered with a publish while none was expected ("
                    + after + " in all)";
        }

        // The folder must exist, be among the model's review folders, and the pull it starts must have finished,
        // pulled, and read at least one of the folder's PDFs.
        public static string ReviewFolder(string folder, bool exists, IReadOnlyList<string> pdfs, IReadOnlyList<string> folders, AutoPullRow pull)
        {
            if (!exists) return folder + " is not a folder";
            if (!folders.Any(f => SamePath(f, folder)))
                return folder + " is not among the model's review folders (" + (folders.Count == 0 ? "none" : string.Join(", ", folders)) + ")";
            if (pull == null) return "the pull the new folder starts did not finish";
            if (!pull.Pulled) return "nothing was pulled: " + pull.Text;

            // This uses the same rule as Pull: a source with Markups set is not a read.
            List<string> read = pdfs.Where(p => pull.Sources.Any(s => SamePath(s.Pdf, p) && s.Markups == null)).ToList();
            // A folder with no PDFs passes once the pull has pulled.
            return pdfs.Count <= 0 || read.Count != 0 ? null
                : "the pull read no PDF of the folder (" + (pull.Sources.Count == 0
                    ? "no sources" : string.Join(", ", pull.Sources.Select(s => Path.GetFileName(s.Pdf)).Distinct())) + ")";
        }

        private static bool SamePath(string a, string b)
        {
            // If WinPath.GetFullPath throws for either path, the raw strings are compared instead,
            // still ignoring case.
            try { return string.Equals(WinPath.GetFullPath(a), WinPath.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }
    }

    public sealed record AutoRevMark(string Nm, string Rev, int Elements);

    // The marks that changed revision, came, or went between two samples
    public sealed record AutoRevDiff(IReadOnlyList<string> Changed, IReadOnlyList<string> Came, IReadOnlyList<AutoRevMark> Gone)
    {
        /// <summary>
        /// True when any one of the three lists has an entry.
        /// </summary>
        public bool Any => Changed.Count + Came.Count + Gone.Count > 0;
    }
}
