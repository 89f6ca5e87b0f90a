using RibbonLink.Core.Geometry;

namespace RibbonLink.Core.Measuring
{
    /// <summary>
    /// A sheet offered for measuring: its number, its title block and its outline, with the
    /// shape tests used when choosing among sheets.
    /// </summary>
    public sealed record MeasureCandidate(string Number, string TitleBlock, Rect Outline)
    {
        /// <summary>
        /// A square outline is neither landscape nor portrait, so it can only be picked in the fill
        /// pass.
        /// </summary>
        public bool Landscape => Outline.Width > Outline.Height;

        public bool Portrait => Outline.Height > Outline.Width;

        /// <summary>The outline's lower corner is not at the origin.</summary>
        public bool Offset => System.Math.Abs(Outline.MinU) > 1e-6 || System.Math.Abs(Outline.MinV) > 1e-6;
    }
}
