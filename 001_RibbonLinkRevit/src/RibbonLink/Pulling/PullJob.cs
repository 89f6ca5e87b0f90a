using System.Collections.Generic;
using Autodesk.Revit.DB;
using RibbonLink.Core.Pulling;
using RibbonLink.Core.Storage;

namespace RibbonLink.Pulling
{
    /// <summary>
    /// What one pull is asked to do: the model, its link and home, what was published from it, its sheets, what
    /// was remembered from the last pull, and how to go about it.
    /// </summary>
    internal sealed class PullJob
    {
        /// <summary>
        /// Every property starts empty rather than null, so a job filled in only partly can still
        /// be read throughout.
        /// </summary>
        public string ModelKey { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Link { get; set; } = string.Empty;
        public string Home { get; set; } = string.Empty;
        public IReadOnlyList<PublishRecord> Records { get; set; } = new PublishRecord[0];
        public IReadOnlyList<RibbonLink.Core.Protocol.SheetInfo> Sheets { get; set; } = new RibbonLink.Core.Protocol.SheetInfo[0];
        public PullState Remembered { get; set; } = new PullState();
        public IReadOnlyList<string> Published { get; set; } = new string[0];
        public IReadOnlyList<string> Folders { get; set; } = new string[0];
        /// <summary>
        /// Deleted markups are removed unless a caller turns this off.
        /// </summary>
        public bool RemoveDeleted { get; set; } = true;
        public bool Force { get; set; }
        public bool Manual { get; set; }

        /// <summary>Why the pull is happening.</summary>
        public PullReason Reason { get; set; }
    }

    /// <summary>What reading the markups found, before anything is drawn or tagged: the sources, what each came to, and what is to be remembered for them.</summary>
    internal sealed class PullReading
    {
        /// <summary>
        /// The job is fixed when the reading is made; everything else is filled in as the markups
        /// are read.
        /// </summary>
        public PullReading(PullJob job) => Job = job;

        public PullJob Job { get; }

        public IReadOnlyList<PullSource> Sources { get; set; } = new PullSource[0];
        public List<SourceRead> Reads { get; } = new List<SourceRead>();
        /// <summary>
        /// Signatures are looked up ignoring case.
        /// </summary>
        public Dictionary<string, string> Signatures { get; } = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        public PullReport Report { get; } = new PullReport();
        public int Skipped { get; set; }
        public string RibbonProblem { get; set; }
    }
}
