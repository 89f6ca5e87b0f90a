using System;
using System.Collections.Generic;
using System.Linq;

namespace RibbonLink.Core.Storage
{
    /// <summary>One named markup on a sheet: the elements the publish wrote for it.</summary>
    public sealed class MarkEntry
    {
        public MarkEntry(string nm, string? link, string sheet, string rev,
                         bool edited, MarkMeta? meta, IEnumerable<long> elements)
        {
            Nm = nm; Link = link; Sheet = sheet; Rev = rev; Edited = edited;
            // Elements is copied into a list of its own, so later changes to the caller's sequence
            // don't reach the entry.
            Meta = meta; Elements = new List<long>(elements);
        }

        public string Nm { get; }
        public string? Link { get; }
        public string Sheet { get; }

        public string Rev { get; set; }
        public bool Edited { get; set; }

        /// <summary>Null when no element carried a legible meta.</summary>
        public MarkMeta? Meta { get; set; }

        /// <summary>Ordered by part, then by id; the head is first.</summary>
        public List<long> Elements { get; }

        /// <summary>
        /// Throws on an empty list; Derive never builds an entry without at least one element.
        /// </summary>
        public long Head => Elements[0];
        public string Author => Meta?.Author ?? string.Empty;
    }

    /// <summary>
    /// Marks on one sheet, derived from the element tags rather than
    /// from any per-sheet stamp.
    ///
    /// A named item is its elements under that name, whatever revision each was drawn at.
    /// Tags with no name and view copies are left out.
    /// </summary>
    public sealed class MarkTable
    {
        /// <summary>
        /// Ordinal keys, so names that differ only in case are separate marks.
        /// </summary>
        public Dictionary<string, MarkEntry> Marks { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Group every live tag on <paramref name="sheet"/> by markup name. Link and revision
        /// come from the first element; the first legible meta wins.
        /// </summary>
        public static MarkTable Derive(string sheet, IEnumerable<TaggedElement> tagged)
        {
            var table = new MarkTable();
            var byNm = new Dictionary<string, List<TaggedElement>>(StringComparer.Ordinal);

            foreach (TaggedElement t in tagged)
            {
                // Elements on other sheets, elements with an empty name and view copies never join
                // a group.
                if (t.Tag.Sheet != sheet || t.Tag.Nm.Length == 0 || t.Tag.IsViewCopy)
                    continue;
                if (!byNm.TryGetValue(t.Tag.Nm, out List<TaggedElement>? list))
                    byNm[t.Tag.Nm] = list = new List<TaggedElement>();
                list.Add(t);
            }

            foreach (KeyValuePair<string, List<TaggedElement>> kv in byNm)
            {
                // Sorting makes the head independent of input order, so Link and Rev always come
                // from the lowest part, then the lowest id.
                List<TaggedElement> elements = kv.Value.OrderBy(t => t.Tag.Part).ThenBy(t => t.Id).ToList();
                TagData shape = elements[0].Tag;
                MarkMeta? meta = null;
                // Meta is searched in that same order; it stays null when no element parses.
                foreach (TaggedElement e in elements)
                {
                    meta = MarkMeta.Parse(e.Tag.Meta);
                    if (meta != null) break;
                }

                // One edited element marks the whole entry as edited.
                table.Marks[kv.Key] = new MarkEntry(kv.Key, shape.Link, sheet, shape.Rev,
                    elements.Any(p => p.Tag.Edited), meta, elements.Select(p => p.Id));
            }
            return table;
        }

        public bool TryGet(string nm, out MarkEntry? entry) => Marks.TryGetValue(nm, out entry);
    }
}
