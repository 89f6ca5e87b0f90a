using System.Collections.Generic;
using System.Linq;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.DesignAutomation
{
    /// <summary>What one sheet will become in the cloud model: the markups to write, the ones to delete,
    /// and the counts of those left unchanged or kept because the model's copy is newer.</summary>
    public sealed record DaSheetPlan(
        string Sheet,
        IReadOnlyList<Mark> Upserts,
        IReadOnlyList<string> Deletes,
        int Unchanged,
        int KeptNewer);

    /// <summary>A sheet the model has no view for, with the markups of that sheet.</summary>
    public sealed record DaMissingSheet(string Sheet, IReadOnlyList<string> Nms);

    /// <summary>The whole plan for a link in the cloud model.</summary>
    public sealed class DaPlan
    {
        /// <summary>
        /// The lists are stored as given, not copied, so later changes by the caller show through.
        /// </summary>
        public DaPlan(string link, IReadOnlyList<DaSheetPlan> sheets, IReadOnlyList<DaMissingSheet> missing,
            IReadOnlyList<string> problems, int refused)
        {
            Link = link;
            Sheets = sheets;
            Missing = missing;
            Problems = problems;
            Refused = refused;
        }

        public string Link { get; }
        public IReadOnlyList<DaSheetPlan> Sheets { get; }
        public IReadOnlyList<DaMissingSheet> Missing { get; }
        public IReadOnlyList<string> Problems { get; }
        /// <summary>
        /// Refused is a separate count and is part of none of the sheet totals below.
        /// </summary>
        public int Refused { get; }

        /// <summary>
        /// Recomputed on every read from Sheets only: two sheets with 3 and 2 upserts give 5, and
        /// markups on Missing sheets are never counted.
        /// </summary>
        public int Upserts => Sheets.Sum(s => s.Upserts.Count);
        public int Deletes => Sheets.Sum(s => s.Deletes.Count);
        public int Unchanged => Sheets.Sum(s => s.Unchanged);
        public int KeptNewer => Sheets.Sum(s => s.KeptNewer);
    }
}
