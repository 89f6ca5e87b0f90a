/*
 * Carries either parsed DaParams or the reason they failed; DaParams.Parse builds it through Ok or
 * Bad, and DaFiles.Read checks IsOk before reading Value.
 */
namespace RibbonLink.Core.DesignAutomation
{
    /// <summary>Parameters that could not be read carry the reason instead.</summary>
    public sealed class DaParamsResult
    {
        DaParamsResult(DaParams value, string problem)
        {
            Value = value;
            Problem = problem;
        }

        public DaParams Value { get; }
        public string Problem { get; }
        /// <summary>
        /// Success is judged by Value rather than Problem.
        /// </summary>
        public bool IsOk => Value != null;

        public static DaParamsResult Ok(DaParams value) => new DaParamsResult(value, null);
        public static DaParamsResult Bad(string problem) => new DaParamsResult(null, problem);
    }
}
