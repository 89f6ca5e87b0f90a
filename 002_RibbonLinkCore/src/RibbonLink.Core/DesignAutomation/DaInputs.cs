using System;
using System.Linq;
using RibbonLink.Core.Pulling;

namespace RibbonLink.Core.DesignAutomation
{
    /// <summary>The work item's inputs, or the reason they could not be read.</summary>
    public sealed class DaInputs
    {
        DaInputs(DaParams parameters, MarksFile marks, string problem)
        {
            Params = parameters;
            Marks = marks;
            Problem = problem;
        }

        public DaParams Params { get; }
        public MarksFile Marks { get; }
        public string Problem { get; }
        /// <summary>
        /// Ok always passes a null problem, and IsOk depends on that alone.
        /// </summary>
        public bool IsOk => Problem == null;

        /// <summary>The number of markups over all sheets.</summary>
        public int Markups => Marks != null ? Marks.Sheets.Sum(s => s.Marks.Count) : 0;

        /// <summary>At least one, even for an empty reading.</summary>
        public int Cost => Math.Max(1, Markups);

        /// <summary>
        /// A bad reading leaves Marks null, so Markups is 0 and Cost is 1; five markups give a Cost
        /// of 5.
        /// </summary>
        public static DaInputs Bad(string problem) => new DaInputs(null, null, problem);
        public static DaInputs Ok(DaParams parameters, MarksFile marks) => new DaInputs(parameters, marks, null);
    }
}
