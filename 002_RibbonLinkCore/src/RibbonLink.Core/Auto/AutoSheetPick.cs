using System;
using System.Collections.Generic;
using System.Linq;

namespace RibbonLink.Core.Auto
{
    /// <summary>
    /// Matches wanted sheet numbers against a list of sheets. A number ending in '?' may be missing.
    /// </summary>
    public static class AutoSheetPick
    {
        /// <summary>The number without the skip-if-missing query.</summary>
        public static string Bare(string wanted)
        {
            var w = wanted.Trim();
            // "A12 ?" becomes "A12"; the space before the '?' is trimmed too.
            return w.EndsWith("?", StringComparison.Ordinal) ? w.Substring(0, w.Length - 1).TrimEnd() : w;
        }

        /// <summary>Whether the number is one that may be skipped.</summary>
        public static bool IsOptional(string wanted) => wanted.Trim().EndsWith("?", StringComparison.Ordinal);

        /// <summary>Exact matches first, then case-insensitive ones; each sheet is picked once.</summary>
        public static List<T> Pick<T>(IReadOnlyList<string> wanted, IEnumerable<T> sheets, Func<T, string> number, out List<string> missing)
            where T : class => Pick(wanted, sheets, number, out missing, out _);

        /// <summary>
        /// Same, with the optional numbers that were not found kept apart in <paramref name="leftOut"/>
        /// instead of <paramref name="missing"/>.
        /// </summary>
        public static List<T> Pick<T>(IReadOnlyList<string> wanted, IEnumerable<T> sheets, Func<T, string> number, out List<string> missing, out List<string> leftOut)
            where T : class
        {
            // Sheets are listed once, because they are searched again for every wanted number.
            var all = sheets.ToList();
            var picked = new List<T>();
            missing = new List<string>();
            leftOut = new List<string>();
            foreach (var w in wanted)
            {
                var needle = Bare(w);
                // An exact match wins over one that differs only in case, so "a1" picks a sheet
                // numbered "a1" before one numbered "A1".
                var hit = all.FirstOrDefault(s => string.Equals(number(s), needle, StringComparison.Ordinal))
                          ?? all.FirstOrDefault(s => string.Equals(number(s), needle, StringComparison.OrdinalIgnoreCase));
                if (hit == null)
                {
                    (IsOptional(w) ? leftOut : missing).Add(needle);
                }
                else if (!picked.Contains(hit))
                {
                    picked.Add(hit);
                }
            }
            return picked;
        }
    }
}
