using System.Collections.Generic;
using RibbonLink.Core.Identity;
using RibbonLink.Core.Pane;

namespace RibbonLink.Markups
{
    /// <summary>
    /// Everything the panes need, as text and flags only.
    /// </summary>
    internal sealed class PaneSnapshot
    {
        /// <summary>
        /// The lists are kept as given, not copied, so a caller that changes one afterwards changes
        /// the snapshot too.
        /// </summary>
        public PaneSnapshot(string header, string message, IReadOnlyList<PaneRow> rows,
            string pullLine, IReadOnlyList<string> unlinked, CopySetting copy = null)
        {
            Header = header;
            Message = message;
            Rows = rows;
            PullLine = pullLine;
            Unlinked = unlinked;
            Copy = copy;
        }

        public string Header { get; }
        public string Message { get; }
        public IReadOnlyList<PaneRow> Rows { get; }
        public string PullLine { get; }
        public IReadOnlyList<string> Unlinked { get; }

        /// <summary>
        /// The view's copy setting, or null where none was given.
        /// </summary>
        public CopySetting Copy { get; }
    }
}
