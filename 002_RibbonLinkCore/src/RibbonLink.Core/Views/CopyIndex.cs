using System;
using System.Collections.Generic;
using System.Linq;
using RibbonLink.Core.Storage;

namespace RibbonLink.Core.Views;

/// <summary>
/// The companion views of every mark in a model, read back from the model's own
/// copy tags.
///
/// Each companion has a tag of its own saying whose it is: the sheet that owns
/// the view, the mark's name, and the id of the view it was copied from. So the
/// set of all the copies in a model derives entirely from the model -- nothing
/// is kept outside it.
/// </summary>
public sealed class CopyIndex
{
    // sheet -> ( mark name -> every view of it in that sheet )
    readonly Dictionary<string, Dictionary<string, List<CopyRef>>> _bySheet = new(StringComparer.Ordinal);

    /// <summary>False until the model has been scanned at least once.</summary>
    public bool Loaded { get; private set; }

    /// <summary>Replaces the index with what the model's tagged elements say.</summary>
    public void Load(IEnumerable<TaggedElement> tagged)
    {
        // The index is cleared first, so a load fully replaces what was there and never merges
        // with an earlier scan.
        _bySheet.Clear();

        foreach (var t in tagged)
        {
            // An element whose tag is not a view copy, or names no mark, is skipped.
            if (!t.Tag.IsViewCopy || t.Tag.Nm.Length == 0) continue;

            // Every view of the same mark in one sheet goes into one list, in the order the
            // elements came. Repeated ids are not merged.
            Add(t.Tag.Sheet, t.Tag.Nm, new CopyRef(t.Id, t.Tag.View, t.Tag.Part));
        }

        // Loaded is set even when no element carried a copy tag, so an empty index still counts as
        // scanned.
        Loaded = true;
    }

    public void Unload()
    {
        _bySheet.Clear();
        Loaded = false;
    }

    // ---- queries ----

    public IReadOnlyList<CopyRef> Of(string sheet, string nm)
        => _bySheet.TryGetValue(sheet, out var marks) && marks.TryGetValue(nm, out var rs)
            ? rs.ToList() : new List<CopyRef>();

    /// <summary>Every view in <paramref name="sheet"/>, whatever its mark.</summary>
    public IReadOnlyList<CopyRef> OfSheet(string sheet)
        => _bySheet.TryGetValue(sheet, out var marks)
            ? marks.Values.SelectMany(r => r).ToList() : new List<CopyRef>();

    /// <summary>
    /// This sums the list sizes without copying any lists, unlike OfSheet.
    /// </summary>
    public int CountOfSheet(string sheet)
        => _bySheet.TryGetValue(sheet, out var marks) ? marks.Values.Sum(r => r.Count) : 0;

    /// <summary>
    /// Each group gets its own copy of its list, so callers cannot change the index through it.
    /// </summary>
    public IReadOnlyList<CopyGroup> Groups()
        => _bySheet.SelectMany(sheet => sheet.Value.Select(
                mark => new CopyGroup(sheet.Key, mark.Key, mark.Value.ToList())))
            .ToList();

    public IReadOnlyList<CopyRef> All()
        => _bySheet.Values.SelectMany(marks => marks.Values).SelectMany(r => r).ToList();

    // ---- mutation ----

    public void Set(string sheet, string nm, IEnumerable<CopyRef> refs)
    {
        // An empty refs leaves the mark removed. Add never creates an entry without a ref, so no
        // empty list is left behind.
        Remove(sheet, nm);
        foreach (var r in refs) Add(sheet, nm, r);
    }

    public void Remove(string sheet, string nm)
    {
        if (!_bySheet.TryGetValue(sheet, out var marks)) return;

        marks.Remove(nm);
        // A sheet is dropped once its last mark goes, so the index never holds an empty sheet map.
        if (marks.Count == 0) _bySheet.Remove(sheet);
    }

    void Add(string sheet, string nm, CopyRef copy)
    {
        // Both levels use ordinal comparison, so sheet and mark names match case-sensitively.
        if (!_bySheet.TryGetValue(sheet, out var marks))
            _bySheet[sheet] = marks = new Dictionary<string, List<CopyRef>>(StringComparer.Ordinal);

        if (!marks.TryGetValue(nm, out var rs))
            marks[nm] = rs = new List<CopyRef>();

        rs.Add(copy);
    }
}
