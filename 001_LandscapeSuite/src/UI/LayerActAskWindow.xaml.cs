/*
 * A modal ask shown before a layer change: a line of text, the changes in a monospaced list capped
 * at 14 rows, a note of what stays, a Go button with its own label and, when names are given, a
 * dropdown to pick one. The static Ask builds the window and gives it an owner, either the passed
 * window or AutoCAD's main window. It then shows the window modally and returns true only when
 * ShowDialog returns true, handing back the dropdown's trimmed text.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace LandscapeSuite.UI
{
    /// <summary>The ask every layer doing makes before it changes anything.</summary>
    public partial class LayerActAskWindow : Window
    {
        /// <summary>The dropdown's text, trimmed.</summary>
        public string Picked
        {
            // A null Text reads as empty, and the trim keeps stray spaces out of the name a caller
            // gets back.
            get { return (Pick.Text ?? "").Trim(); }
        }

        public LayerActAskWindow(string title, string line, IList<string> changes,
            string keeps, string act, IList<string> choices, string chosen)
        {
            InitializeComponent();
            Title = title ?? "";
            Line.Text = line ?? "";
            if (changes != null)
            {
                int n = 0;
                foreach (string row in changes)
                {
                    // n is raised before the test, so rows 1 to 14 are shown and the 15th is
                    // replaced by a count of the rest: 20 changes give 14 rows and "+ 6 more",
                    // then the loop stops.
                    if (++n > 14)
                    {
                        Changes.Children.Add(new TextBlock { Text = "+ " + (changes.Count - 14) + " more",
                            Style = (Style)FindResource("HnHint") });
                        break;
                    }
                    Changes.Children.Add(new TextBlock { Text = row,
                        FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                        FontSize = 11, TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 1, 0, 1) });
                }
            }
            // The dropdown is made visible and filled only when choices are given; a null chosen
            // leaves its text empty.
            if (choices != null)
            {
                Pick.Visibility = Visibility.Visible;
                Pick.ItemsSource = choices;
                Pick.Text = chosen ?? "";
            }
            Keeps.Text = keeps ?? "";
            Go.Content = act ?? "Go";
            // Focus waits for Loaded, landing on the dropdown when there is one so a name can be
            // picked at once, else on Go; a failure to focus is swallowed.
            Loaded += delegate
            {
                try
                {
                    if (choices != null) Pick.Focus();
                    else Go.Focus();
                }
                catch { }
            };
            NeverGrow.Hold(this);
        }

        private void Go_Click(object sender, RoutedEventArgs e)
        {
            Hn.EndDialog(this, true);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Hn.EndDialog(this, false);
        }

        /// <summary>The ask without a name to choose.</summary>
        public static bool Ask(Window owner, string title, string line, IList<string> changes,
            string keeps, string act)
        {
            string ignored;
            // Passes null choices and chosen, so the dropdown is not made visible, and the picked
            // text is thrown away.
            return Ask(owner, title, line, changes, keeps, act, null, null, out ignored);
        }

        /// <summary>An ask with a dropdown of names to choose from. With no owner it is owned by
        /// AutoCAD's main window. <paramref name="picked"/> is the dropdown's text when this
        /// returned true; null otherwise.</summary>
        public static bool Ask(Window owner, string title, string line, IList<string> changes,
            string keeps, string act, IList<string> choices, string chosen, out string picked)
        {
            // picked stays null on every path except a true result from ShowDialog.
            picked = null;
            LayerActAskWindow d = new LayerActAskWindow(title, line, changes, keeps, act,
                choices, chosen);
            if (owner != null) d.Owner = owner;
            else
            {
                // With no WPF owner, the window is tied to AutoCAD's main window through its
                // handle; if that fails the dialog still shows, only unowned.
                try { new System.Windows.Interop.WindowInteropHelper(d).Owner =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; }
                catch { }
            }
            // ShowDialog returns a nullable bool, so both false and null count as not going ahead.
            bool go = d.ShowDialog() == true;
            if (go) picked = d.Picked;
            return go;
        }
    }
}
