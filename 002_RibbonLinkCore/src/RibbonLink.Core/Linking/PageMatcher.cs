/*
 * Matches PDF pages to sheets by link identity, normalized sheet number and normalized name. Match
 * picks an automatic sheet in a fixed priority, Strength grades a sheet that has already been
 * chosen, and ByNumber serves the explicit number-only lookup. All three compare through Number
 * and Name, so spacing and letter case never decide a match. Results are ranked by MatchStrength,
 * and callers compare its declared order with >= and <.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Storage;

namespace RibbonLink.Core.Linking
{
    /// <summary>
    /// Match returns a null Sheet only together with None strength.
    /// </summary>
    public readonly record struct PageMatch(SheetInfo Sheet, MatchStrength Strength);

    public static class PageMatcher
    {
        /// <summary>
        /// Best automatic sheet for one PDF page. No sheet-index fallback: an index guess
        /// would be worse than asking.
        /// </summary>
        public static PageMatch Match(PdfPage page, string link, IReadOnlyList<SheetInfo> sheets)
        {
            // Exact needs the page to carry this link, compared ignoring case, and a sheet uid
            // that is present in sheets. A page linked elsewhere, or to a sheet that is not in the
            // list, falls through to number and name.
            if (page.IsLinked && string.Equals(page.Link, link, StringComparison.OrdinalIgnoreCase))
            {
                foreach (var sheet in sheets)
                    if (string.Equals(sheet.Uid, page.Sheet, StringComparison.Ordinal))
                        return new PageMatch(sheet, MatchStrength.Exact);
            }

            var number = Number(page.Number);
            var name = Name(page.Name);

            SheetInfo samenumber = null;
            // An empty normalized page number skips the number passes, so a page with no number
            // can only match by name.
            if (number.Length > 0)
            {
                foreach (var sheet in sheets)
                {
                    if (Number(sheet.Number) != number)
                        continue;
                    // A sheet with the same number and name wins at once; otherwise the first
                    // same-number sheet in list order is kept. With sheets A101 Plan and A101
                    // Roof, page A101 Roof gets Roof at NumberAndName, while page A101 Section
                    // gets Plan at Number.
                    if (name.Length > 0 && Name(sheet.Name) == name)
                        return new PageMatch(sheet, MatchStrength.NumberAndName);
                    samenumber ??= sheet;
                }
            }

            if (samenumber != null)
                return new PageMatch(samenumber, MatchStrength.Number);

            // A name-only match is tried only when no sheet shares the page's number.
            if (name.Length > 0)
            {
                SheetInfo unique = null;
                foreach (var sheet in sheets)
                {
                    if (Name(sheet.Name) != name)
                        continue;
                    // A second sheet with the same normalized name makes the name ambiguous, so
                    // the page gets no sheet at all rather than the first one found.
                    if (unique != null)
                        return new PageMatch(null, MatchStrength.None);
                    unique = sheet;
                }

                if (unique != null)
                    return new PageMatch(unique, MatchStrength.Name);
            }

            return new PageMatch(null, MatchStrength.None);
        }

        /// <summary>
        /// How strongly an already-chosen sheet fits a page. Unlike <see cref="Match"/> this
        /// never interprets an empty name as a match: once someone has chosen a sheet, "the
        /// names both say nothing" must not read as agreement.
        /// </summary>
        public static MatchStrength Strength(PdfPage page, string link, SheetInfo sheet)
        {
            if (page.IsLinked && string.Equals(page.Link, link, StringComparison.OrdinalIgnoreCase)
                && string.Equals(page.Sheet, sheet.Uid, StringComparison.Ordinal))
                return MatchStrength.Exact;

            // Both sides are normalized and the page side must be non-empty, so a page with no
            // number never agrees with a sheet number.
            var number = Number(page.Number).Length > 0 && Number(page.Number) == Number(sheet.Number);
            var name = Name(page.Name).Length > 0 && Name(page.Name) == Name(sheet.Name);
            if (number && name)
                return MatchStrength.NumberAndName;
            if (number)
                return MatchStrength.Number;
            if (name)
                return MatchStrength.Name;
            return MatchStrength.None;
        }

        /// <summary>
        /// Number-only lookup, for the one action that opts into it deliberately.
        /// </summary>
        public static SheetInfo ByNumber(string number, IReadOnlyList<SheetInfo> sheets)
        {
            // Returns the first sheet in list order with the same normalized number, or null when
            // the given number normalizes to empty.
            var key = Number(number);
            if (key.Length == 0)
                return null;
            foreach (var sheet in sheets)
                if (Number(sheet.Number) == key)
                    return sheet;
            return null;
        }

        /// <summary>
        /// Drops every whitespace character and upper-cases invariantly, so " a 101 " and "A101"
        /// both give A101; null gives empty.
        /// </summary>
        public static string Number(string number)
        {
            var sb = new StringBuilder();
            foreach (var c in number ?? string.Empty)
                if (!char.IsWhiteSpace(c))
                    sb.Append(char.ToUpperInvariant(c));
            return sb.ToString();
        }

        /// <summary>
        /// Trims, collapses each inner run of whitespace to one space and upper-cases invariantly,
        /// so "  Ground   floor " gives GROUND FLOOR; null gives empty.
        /// </summary>
        public static string Name(string name)
        {
            var sb = new StringBuilder();
            var space = false;
            foreach (var c in (name ?? string.Empty).Trim())
            {
                if (char.IsWhiteSpace(c))
                {
                    space = true;
                    continue;
                }

                if (space)
                {
                    sb.Append(' ');
                    space = false;
                }

                sb.Append(char.ToUpperInvariant(c));
            }

            return sb.ToString();
        }
    }

    /// <summary>How well a page fits a sheet, weakest first: a stronger match wins.</summary>
    public enum MatchStrength { None, Name, Number, Published, NumberAndName, Exact }
}
