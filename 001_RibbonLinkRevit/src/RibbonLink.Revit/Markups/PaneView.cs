using System.Linq;
using System.Windows.Controls;
using RibbonLink.Core.Pane;

namespace RibbonLink.Markups
{
    /// <summary>The plainest view of a <see cref="PaneSnapshot"/>: its lines, one row of the sheet per line.</summary>
    internal sealed class PaneView : UserControl
    {
        private readonly TextBlock _text = new TextBlock { Margin = new System.Windows.Thickness(6) };

        public PaneView() => Content = new ScrollViewer { Content = _text };

        public void Show(PaneSnapshot s) => Dispatcher.Invoke(() => _text.Text = string.Join("\n",
            new[] { s.Header, s.Message, s.Copy?.Text ?? string.Empty }
                .Concat(s.Rows.Select(r => $"{r.Subject}\t{r.Author}\t{r.StatusText}\t{r.RepliesText}\t{r.SyncText}"))
                .Concat(new[] { s.PullLine }).Concat(s.Unlinked)
                .Where(line => line.Length > 0)));
    }
}
