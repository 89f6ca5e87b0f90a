using RibbonLink.Core.Localization;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Storage;

namespace RibbonLink.Core.Pulling;

using System;
using System.Collections.Generic;
using System.Linq;
using StringComparer = System.StringComparer;

/// <summary>What pulling will do on one sheet, worked out without the model: the marks to write and how the newer copy wins.</summary>
public sealed record SheetPlan(
    string Link,
    string Sheet,
    IReadOnlyList<Mark> Upserts,
    IReadOnlyList<string> Deletes,
    int Unchanged,
    int KeptNewer)
{
    /// <summary>Gone marks the base has edited or owns: deleting these would delete that work.</summary>
    public IReadOnlyList<string> Protected { get; init; } = Array.Empty<string>();
}

/// <summary>What a pull will do, worked out before the model transaction, with nothing written yet.</summary>
public sealed class PullPlan
{
    /// <summary>
    /// Keyed by source and sheet through SourceSheetComparer: the source ignores case, the sheet
    /// does not.
    /// </summary>
    private readonly Dictionary<(string Source, string Sheet), HashSet<string>> _current;
    private readonly IReadOnlyList<string> _discovered;

    /// <summary>
    /// The planner's dictionary is kept by reference, so Complete sees exactly what Plan counted.
    /// </summary>
    internal PullPlan(IReadOnlyList<SheetPlan> sheets, Dictionary<(string, string), HashSet<string>> current, IReadOnlyList<string> discovered)
    {
        Sheets = sheets;
        _current = current;
        _discovered = discovered;
    }

    public IReadOnlyList<SheetPlan> Sheets { get; }
    public int Upserts => Sheets.Sum(s => s.Upserts.Count);
    public int Deletes => Sheets.Sum(s => s.Deletes.Count);

    /// <summary>
    /// What the record says once this pull has been written.
    ///
    /// <paramref name="failedUpserts"/> and <paramref name="failedDeletes"/> are sheets the writer could not finish. Their sources are
    /// not recorded as imported: a copy the writer never wrote must stay eligible for deletion, and its inserted marks must read as
    /// manually inserted rather than as a lost replacement.
    /// </summary>
    public PullState Complete(
        PullState previous,
        IReadOnlyDictionary<string, ISet<string>> failedUpserts,
        IReadOnlyDictionary<string, ISet<string>> failedDeletes)
    {
        // Works on a clone so that previous stays as it was: every lookup below must see the old
        // record, not the one being built.
        var state = previous.Clone();
        foreach (var kv in _current)
        {
            var set = new HashSet<string>(kv.Value, StringComparer.Ordinal);
            // failedUpserts is keyed by sheet only, so a failure removes those names from every
            // source on that sheet.
            if (failedUpserts.TryGetValue(kv.Key.Sheet, out var lost)) set.ExceptWith(lost);
            // Protected names stay recorded as imported. Next pull finds them gone again and keeps
            // protecting them instead of forgetting them.
            var frozen = Sheets.FirstOrDefault(s => s.Sheet == kv.Key.Sheet)?.Protected;
            if (frozen is not null)
                foreach (var nm in frozen)
                    if (previous.Imported(kv.Key.Source, kv.Key.Sheet).Contains(nm)) set.Add(nm);

            // Deletes that did not happen stay recorded, so the next pull sees them as gone and
            // tries again.
            if (failedDeletes.TryGetValue(kv.Key.Sheet, out var notDeleted))
                foreach (var nm in notDeleted)
                    if (previous.Imported(kv.Key.Source, kv.Key.Sheet).Contains(nm)) set.Add(nm);

            // Replaces the whole set for this source and sheet. Sources not read this time are
            // absent from _current, so the clone keeps their old record.
            state.Set(kv.Key.Source, kv.Key.Sheet, set);
        }
        // Any source or saved geometry the listing no longer names is dropped here, whether or not
        // it was read.
        state.Retain(_discovered);
        return state;
    }
}

/// <summary>Works out what pulling will do before anything is written, so the model transaction stays short and every count is settled.</summary>
public static class PullPlanner
{
    /// <summary>
    /// Works out what pulling will do, without writing a thing and without the model.
    ///
    /// <paramref name="model"/> is asked for a current markup only when the marks are decided, one at a time, so opening a link with
    /// thousands of marks does not walk the whole model up front.
    /// </summary>
    public static PullPlan Plan(
        string link,
        bool removeDeleted,
        PullState previous,
        IReadOnlyList<SourceRead> reads,
        Func<string, string, ModelMark?> model,
        IEnumerable<string> discovered)
    {
        // Which marks each source currently holds for each sheet. Gone-markup detection compares this to the record from last time:
        // it holds just as much for a source that is unreadable this time, because that is exactly when not guessing matters most.
        var current = new Dictionary<(string, string), HashSet<string>>(SourceSheetComparer.Instance);
        // One chosen mark per name and sheet: between sources the newer one wins, between copies of one name within a source the newer too.
        var chosen = new Dictionary<string, Dictionary<string, (Mark Mark, long Sent)>>(StringComparer.Ordinal);
        // Plans come out in the order sheets were first read, not in dictionary order.
        var sheetOrder = new List<string>();

        foreach (var source in reads)
        {
            // An unreadable source adds nothing to current. HeldElsewhere then treats its earlier
            // imports as still owned.
            if (!source.Ok) continue;
            foreach (var reading in source.Sheets)
            {
                // Only readings for this link count, matched ignoring case.
                if (!string.Equals(reading.Link, link, StringComparison.OrdinalIgnoreCase)) continue;
                var nms = reading.Nms();
                // One source can give several readings of a sheet, so their names are merged.
                if (current.TryGetValue((source.Source.Key, reading.Sheet), out var seen)) seen.UnionWith(nms);
                else current[(source.Source.Key, reading.Sheet)] = nms;

                if (!chosen.TryGetValue(reading.Sheet, out var held))
                {
                    chosen[reading.Sheet] = held = new Dictionary<string, (Mark, long)>(StringComparer.Ordinal);
                    sheetOrder.Add(reading.Sheet);
                }

                // A later copy replaces the held one only when strictly newer; on a tie the first
                // one read stays.
                foreach (var mark in reading.Marks)
                    if (!held.TryGetValue(mark.Nm, out var existing) || NewerWins.Compare(mark, source.SourceTicks, existing.Mark, existing.Sent) > 0)
                        held[mark.Nm] = (mark, source.SourceTicks);
            }
        }

        var sheets = new List<SheetPlan>();
        foreach (var sheet in sheetOrder)
        {
            var upserts = new List<Mark>();
            var unchanged = 0;
            var keptNewer = 0;
            foreach (var (mark, sentAt) in chosen[sheet].Values)
            {
                var now = model(sheet, mark.Nm);
                // An empty Rev never matches, so two marks without a revision are never taken as
                // unchanged.
                if (now is not null && now.Rev.Length > 0 && now.Rev == mark.Rev) { unchanged++; continue; }
                if (now is not null && NewerWins.ModelIsNewer(now.Meta, mark)) { keptNewer++; continue; }
                upserts.Add(mark);
            }

            var deletes = new List<string>();
            var protectedDeletes = new List<string>();
            // With removeDeleted off, nothing is deleted and nothing is listed as protected.
            if (removeDeleted)
                foreach (var nm in Gone(sheet, previous, current))
            {
                // Sheet content is always safe to drop: it is regenerated. The base may have been edited there, and then deleting it loses work
                // no program can get back.
                var baseMark = model(sheet, nm);
                (RvtMarks.DeletableWhenGone(nm, baseMark?.Edited == true) ? deletes : protectedDeletes).Add(nm);
            }

            sheets.Add(new SheetPlan(link, sheet, upserts, deletes, unchanged, keptNewer) { Protected = protectedDeletes });
        }

        // discovered is read once here, so Complete does not enumerate it again.
        return new PullPlan(sheets, current, discovered.ToList());
    }

    /// <summary>Marks the record says were written for this sheet before, and that no current source holds. Only marks nothing else
    /// ever imported, so a mark still held by some other source on the same sheet is never called this sheet's responsibility.</summary>
    private static List<string> Gone(string sheet, PullState previous, Dictionary<(string, string), HashSet<string>> current)
    {
        // Sorted and de-duplicated: a name gone from two sources is listed once, in ordinal order.
        var gone = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var kv in current)
        {
            if (kv.Key.Item2 != sheet) continue;
            // A source that never imported this sheet has nothing to lose, so a first import
            // yields no deletes.
            if (!previous.Has(kv.Key.Item1, sheet)) continue;
            foreach (var nm in previous.Imported(kv.Key.Item1, sheet))
                if (!kv.Value.Contains(nm)) gone.Add(nm);
        }
        // Still held by another source, or by one we could not read this time: leave it.
        var keep = new List<string>();
        foreach (var nm in gone)
            if (!HeldElsewhere(nm, sheet, previous, current)) keep.Add(nm);
        return keep;
    }

    private static bool HeldElsewhere(string nm, string sheet, PullState previous, Dictionary<(string, string), HashSet<string>> current)
    {
        foreach (var kv in current)
            if (kv.Key.Item2 == sheet && kv.Value.Contains(nm)) return true;
        // A source that errored or whose file disappeared still owns what it had: check what it imported before.
        foreach (var src in previous.Sources)
        {
            // A source read this time is judged by what it holds now, checked above, not by its
            // old record.
            if (current.ContainsKey((src, sheet))) continue;
            if (previous.Imported(src, sheet).Contains(nm)) return true;
        }
        return false;
    }
}

/// <summary>
/// Sources are compared ignoring case and sheets ordinally. The hash uses the same two rules so
/// that equal keys hash alike.
/// </summary>
internal sealed class SourceSheetComparer : System.Collections.Generic.IEqualityComparer<(string, string)>
{
    public static readonly SourceSheetComparer Instance = new();
    public bool Equals((string, string) a, (string, string) b) => string.Equals(a.Item1, b.Item1, StringComparison.OrdinalIgnoreCase) && string.Equals(a.Item2, b.Item2, StringComparison.Ordinal);
    public int GetHashCode((string, string) k) => StringComparer.OrdinalIgnoreCase.GetHashCode(k.Item1) * 31 + StringComparer.Ordinal.GetHashCode(k.Item2);
}
