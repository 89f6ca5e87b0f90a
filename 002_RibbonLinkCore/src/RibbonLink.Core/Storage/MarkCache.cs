using System;
using System.Collections.Generic;

namespace RibbonLink.Core.Storage;

/// <summary>
/// The comment index, built from sheet tags. A sheet's marks are derived from its tagged
/// elements (<see cref="MarkTable.Derive" />), and every element a mark draws is indexed back
/// to that mark.
/// </summary>
public sealed class MarkCache
{
    private readonly Dictionary<string, MarkTable> _sheets = new(StringComparer.Ordinal);
    private readonly Dictionary<long, ElementOwner> _owners = new();

    public IEnumerable<string> Sheets => _sheets.Keys;

    public bool Has(string sheet) => _sheets.ContainsKey(sheet);

    public MarkTable? Table(string sheet) => _sheets.TryGetValue(sheet, out var t) ? t : null;

    /// <summary>Installs <paramref name="sheet"/>'s marks derived from an ALREADY walked tags
    /// snapshot — the caller owns the walk, so this never walks again.</summary>
    public MarkTable Load(string sheet, IEnumerable<TaggedElement> tagged)
    {
        // Unindex the previous table first. Element ids its marks drew but the new snapshot no
        // longer draws would otherwise keep pointing at this sheet.
        Invalidate(sheet);
        var table = MarkTable.Derive(sheet, tagged);
        _sheets[sheet] = table;
        foreach (var e in table.Marks.Values)
            Index(e);
        return table;
    }

    /// <summary>Records a freshly written mark. False when the sheet's index hasn't been loaded —
    /// the caller's answer is <see cref="Load" />, then write again.</summary>
    public bool Set(MarkEntry entry)
    {
        if (!_sheets.TryGetValue(entry.Sheet, out var table))
            return false;
        // The old entry is unindexed before the new one is indexed. Ids dropped by the rewrite
        // lose their owner, and ids kept are claimed again right after.
        if (table.Marks.TryGetValue(entry.Nm, out var old))
            Unindex(old);
        table.Marks[entry.Nm] = entry;
        Index(entry);
        return true;
    }

    public void Remove(string sheet, string nm)
    {
        if (_sheets.TryGetValue(sheet, out var table) && table.Marks.TryGetValue(nm, out var e))
        {
            Unindex(e);
            table.Marks.Remove(nm);
        }
    }

    /// <summary>Which mark draws this element — the reverse edge, from the element side.</summary>
    public bool TryOwner(long element, out ElementOwner owner) => _owners.TryGetValue(element, out owner);

    public MarkEntry? Entry(ElementOwner owner) =>
        _sheets.TryGetValue(owner.Sheet, out var t) && t.Marks.TryGetValue(owner.Nm, out var e) ? e : null;

    public void Invalidate(string sheet)
    {
        if (_sheets.TryGetValue(sheet, out var old))
        {
            foreach (var e in old.Marks.Values)
                Unindex(e);
            // The table is dropped only after its marks are unindexed, because Unindex needs the
            // entries to find their ids.
            _sheets.Remove(sheet);
        }
    }

    public void Clear()
    {
        // Both maps are cleared together. Clearing only the sheets would leave owner edges that
        // Entry can no longer resolve.
        _sheets.Clear();
        _owners.Clear();
    }

    public int MarkCount
    {
        get
        {
            var n = 0;
            // Counts only sheets loaded so far, not every sheet the document has.
            foreach (var t in _sheets.Values)
                n += t.Marks.Count;
            return n;
        }
    }

    private void Index(MarkEntry entry)
    {
        var owner = new ElementOwner(entry.Sheet, entry.Nm);
        // Last writer wins. An id drawn by two marks resolves to whichever was indexed later.
        foreach (var id in entry.Elements)
            _owners[id] = owner;
    }

    // Guarded by the mark's own membership: an id another mark has claimed since stays
    // indexed against that mark.
    private void Unindex(MarkEntry entry)
    {
        foreach (var id in entry.Elements)
            if (_owners.TryGetValue(id, out var owner) && owner.Nm == entry.Nm && owner.Sheet == entry.Sheet)
                _owners.Remove(id);
    }
}
