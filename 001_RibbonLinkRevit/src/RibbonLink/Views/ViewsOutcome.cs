namespace RibbonLink.Views
{
    /// <summary>What came of setting the view copies: the command's message, and whether the model was written to.</summary>
    internal sealed class ViewsOutcome
    {
        public ViewsOutcome(string text, bool written)
        {
            Text = text;
            Written = written;
        }

        public string Text { get; }
        /// <summary>
        /// False when the model was left untouched, as for a central or read-only model.
        /// </summary>
        public bool Written { get; }
    }
}
