using System;
using System.Collections.Generic;

namespace RibbonLink.Core.Measuring
{
    /// <summary>
    /// Which sheets to measure, at most <see cref="Max"/> by default.
    /// </summary>
    public static class MeasureChoice
    {
        public const int Max = 3;

        /// <summary>
        /// Up to <paramref name="max"/> sheet indices, one per title block, in ascending order.
        /// </summary>
        /// <remarks>
        /// Offset outlines are looked for first, then portrait ones, then landscape ones; a shape
        /// already covered by an earlier pick is skipped. Remaining places are filled in sheet
        /// order with sheets whose title block has not been picked yet.
        /// </remarks>
        public static IReadOnlyList<int> Pick(IReadOnlyList<MeasureCandidate> sheets, int max = Max)
        {
            var picked = new List<int>();
            // Title blocks are compared ignoring case, so names differing only in case count as
            // one block.
            var blocks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Func<MeasureCandidate, bool>[] priority = { s => s.Offset, s => s.Portrait, s => s.Landscape };
            foreach (var shape in priority)
            {
                // A shape already met by an earlier pick is skipped, e.g. an offset portrait sheet
                // also covers portrait.
                if (picked.Count >= max || Covered(sheets, picked, shape))
                    continue;
                for (int i = 0; i < sheets.Count; i++)
                {
                    // The block is added last so that it is recorded only for the sheet actually
                    // picked.
                    if (!shape(sheets[i]) || picked.Contains(i) || !blocks.Add(sheets[i].TitleBlock))
                        continue;
                    picked.Add(i);
                    break;
                }
            }
            // If max is zero or less, nothing is picked in either pass.
            for (int i = 0; i < sheets.Count && picked.Count < max; i++)
                if (!picked.Contains(i) && blocks.Add(sheets[i].TitleBlock))
                    picked.Add(i);
            // Picks arrive in shape order, then sheet order; sorting gives ascending indices.
            picked.Sort();
            return picked;
        }

        private static bool Covered(IReadOnlyList<MeasureCandidate> sheets, List<int> chosen, Func<MeasureCandidate, bool> shape)
        {
            foreach (var i in chosen)
                if (shape(sheets[i]))
                    return true;
            return false;
        }
    }
}
