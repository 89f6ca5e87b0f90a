using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using RibbonLink.Core.Linking;
using RibbonLink.Core.Localization;

namespace RibbonLink.Linking;

/// <summary>
/// The confirmation of Link PDF: each page of the PDF with the sheet found for it, to tick or untick,
/// a sheet to choose instead, and Match All by Number.
/// </summary>
internal sealed class LinkPdfDialog : Window
{
    private readonly LinkTable _table;
    private readonly StackPanel _rows = new();

    public LinkPdfDialog(LinkTable table, string pdf, IntPtr owner)
    {
        _table = table;
        Title = L.F("Link {file}", ("file", Path.GetFileName(pdf)));
        Width = 720;
        Height = 480;
        new WindowInteropHelper(this).Owner = owner;

        var byNumber = new Button { Content = L.T("Match All by Number"), Margin = new Thickness(0, 0, 8, 0) };
        byNumber.Click += (_, _) => { _table.MatchAllByNumber(); Fill(); };
        var ok = new Button { Content = L.T("Link"), IsDefault = true, MinWidth = 84, Margin = new Thickness(0, 0, 8, 0) };
        ok.Click += (_, _) => DialogResult = true;
        var cancel = new Button { Content = L.T("Cancel"), IsCancel = true, MinWidth = 84 };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        buttons.Children.Add(byNumber);
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);

        var panel = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);
        panel.Children.Add(new ScrollViewer { Content = _rows });
        Content = panel;
        Fill();
    }

    private void Fill()
    {
        _rows.Children.Clear();
        for (var i = 0; i < _table.Rows.Count; i++)
        {
            var index = i;
            var row = _table.Rows[i];
            var line = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var tick = new CheckBox
            {
                IsChecked = row.Selected,
                Content = L.F("Page {page}: {number} {name}", ("page", row.Page.Page + 1), ("number", row.ReadNumber), ("name", row.ReadName)),
                Width = 320,
            };
            tick.Click += (_, _) => row.Selected = tick.IsChecked == true;
            var sheets = new ComboBox { ItemsSource = _table.Sheets.Select(s => s.Number + " - " + s.Name).ToList() };
            sheets.SelectedIndex = row.Sheet == null ? -1 : _table.Sheets.ToList().FindIndex(s => s.Uid == row.Sheet.Uid);
            sheets.SelectionChanged += (_, _) =>
            {
                if (sheets.SelectedIndex >= 0) _table.Choose(index, _table.Sheets[sheets.SelectedIndex].Uid);
                Fill();
            };
            line.Children.Add(tick);
            line.Children.Add(new TextBlock { Text = row.Strength + ", " + row.Size.Kind, Width = 140, Margin = new Thickness(8, 0, 8, 0) });
            line.Children.Add(sheets);
            _rows.Children.Add(line);
        }
    }
}
