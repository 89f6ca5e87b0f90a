/*
 * Builds in code the modal window that reports a finished Measure Link: the result lines sit in a
 * read-only scrolling box, and below them the output folder sits beside a button that copies its
 * path. Show is the only way in. It creates the window, attaches it to a native owner handle and
 * blocks in ShowDialog until the user closes it. Nested DockPanels arrange everything so the log
 * takes whatever height is left.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RibbonLink.Core.Localization;

namespace RibbonLink.Measuring
{
    /// <summary>
    /// The modal window shown when Measure Link ends: the result lines and
    /// the folder the files were written to.
    /// </summary>
    internal sealed class MeasureResultDialog : Window
    {
        /// <summary>
        /// Private, so every window comes through Show and has its owner set before it opens.
        /// </summary>
        private MeasureResultDialog(IReadOnlyList<string> lines, string folder)
        {
            Title = L.T("Measure Link");
            Width = 720;
            Height = 480;
            MinWidth = 420;
            MinHeight = 300;
            ShowInTaskbar = false;
            // CenterOwner depends on the owner handle that Show assigns before ShowDialog.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var intro = new TextBlock
            {
                Text = L.T("Measure Link is done. Send the folder below to whoever set up the link."),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8),
            };

            // Each line becomes one line of text; an empty list leaves the box blank but the
            // window still opens.
            var log = new TextBox
            {
                Text = string.Join(Environment.NewLine, lines),
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                AcceptsReturn = true,
                Padding = new Thickness(4),
            };

            var label = new TextBlock
            {
                Text = L.T("Folder:"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            };
            var path = new TextBox { Text = folder, IsReadOnly = true, Padding = new Thickness(3) };
            // Selecting the whole path on focus is what makes the Ctrl+C fallback below copy all
            // of it.
            path.GotKeyboardFocus += (s, e) => path.SelectAll();

            var copy = new Button
            {
                Content = L.T("Copy folder path"),
                MinWidth = 120,
                Padding = new Thickness(10, 3, 10, 3),
                Margin = new Thickness(8, 0, 0, 0),
            };
            copy.Click += (s, e) =>
            {
                // Clipboard.SetText can throw when another process holds the clipboard; on success
                // the button text confirms the copy.
                try { Clipboard.SetText(folder); copy.Content = L.T("Copied"); }
                catch (Exception ex)
                {
                    // The path box selects its text when focused, so Ctrl+C
                    // still works where the clipboard refuses us.
                    Log.Write("measure: the folder path was not copied: " + ex.Message);
                    copy.Content = L.T("Select it and press Ctrl+C");
                }
            };

            var close = new Button
            {
                Content = L.T("Close"),
                MinWidth = 84,
                Padding = new Thickness(10, 3, 10, 3),
                IsDefault = true,
                IsCancel = true,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0),
            };
            // Setting DialogResult closes the window and makes ShowDialog return true; IsCancel
            // and IsDefault also let Escape and Enter close it.
            close.Click += (s, e) => DialogResult = true;

            var folderRow = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            DockPanel.SetDock(label, Dock.Left);
            DockPanel.SetDock(copy, Dock.Right);
            folderRow.Children.Add(label);
            folderRow.Children.Add(copy);
            // The path is added last, so it takes the width left between the label docked left and
            // the button docked right.
            folderRow.Children.Add(path);

            var panel = new DockPanel { Margin = new Thickness(12) };
            DockPanel.SetDock(intro, Dock.Top);
            // Close is docked to the bottom before folderRow, so it lies under the folder row; the
            // log, added last, fills the middle.
            DockPanel.SetDock(close, Dock.Bottom);
            DockPanel.SetDock(folderRow, Dock.Bottom);
            panel.Children.Add(intro);
            panel.Children.Add(close);
            panel.Children.Add(folderRow);
            panel.Children.Add(log);

            Content = panel;
        }

        public static void Show(IntPtr owner, IReadOnlyList<string> lines, string folder)
        {
            var window = new MeasureResultDialog(lines, folder);
            // The owner is a Win32 handle rather than a WPF Window, so it is set through
            // WindowInteropHelper.
            new System.Windows.Interop.WindowInteropHelper(window).Owner = owner;
            window.ShowDialog();
        }
    }
}
