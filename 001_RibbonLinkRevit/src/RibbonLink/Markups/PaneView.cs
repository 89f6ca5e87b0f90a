using System.Linq;
using System.Windows.Controls;
using RibbonLink.Core.Localization;
using RibbonLink.Core.Pane;

namespace RibbonLink.Markups
{
    /// <summary>The plainest view of a <see cref="PaneSnapshot"/>: its lines, one row of the sheet per line; a
    /// status or a reply set on the chosen row goes through <see cref="PaneActions"/>.</summary>
    internal sealed class PaneView : UserControl
    {
        private readonly TextBlock _text = new TextBlock { Margin = new System.Windows.Thickness(6) };
        private readonly TextBlock _said = new TextBlock { Margin = new System.Windows.Thickness(6) };
        private readonly ListBox _rows = new ListBox();
        private readonly ComboBox _status = new ComboBox { ItemsSource = ReviewStatuses.All, SelectedIndex = 0 };
        private readonly TextBox _reply = new TextBox();
        private PaneRow[] _shown = new PaneRow[0];

        public PaneView()
        {
            var review = new Button { Content = L.T("Set status") };
            review.Click += (_, __) => Act(row => app => PaneActions.Review(app, row.Sheet, row.Nm, (string)_status.SelectedItem));
            var reply = new Button { Content = L.T("Reply") };
            reply.Click += (_, __) => Act(row => app => PaneActions.Reply(app, row.Sheet, row.Nm, _reply.Text));
            var panel = new StackPanel();
            foreach (var part in new System.Windows.UIElement[] { _text, _rows, _status, review, _reply, reply, _said })
                panel.Children.Add(part);
            Content = new ScrollViewer { Content = panel };
        }

        public void Show(PaneSnapshot s) => Dispatcher.Invoke(() =>
        {
            _text.Text = string.Join("\n", new[] { s.Header, s.Message, s.Copy?.Text ?? string.Empty, s.PullLine }
                .Concat(s.Unlinked).Where(line => line.Length > 0));
            _shown = s.Rows.ToArray();
            _rows.ItemsSource = _shown.Select(r => $"{r.Subject}\t{r.Author}\t{r.StatusText}\t{r.RepliesText}\t{r.SyncText}").ToList();
        });

        /// <summary>What the last row action said.</summary>
        public void Say(string words) => Dispatcher.Invoke(() => _said.Text = words);

        private void Act(System.Func<PaneRow, System.Func<Autodesk.Revit.UI.UIApplication, string>> action)
        {
            if (_rows.SelectedIndex >= 0 && _rows.SelectedIndex < _shown.Length) PaneHost.Act(action(_shown[_rows.SelectedIndex]));
        }
    }
}
