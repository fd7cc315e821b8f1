/*
 * A modal ask shown before an office template becomes the layer standard. The constructor lays out
 * a headline and quieter notes from one word list, and lists the template's faults in amber, or a
 * line saying none were found. It adds a note on what stays unchanged, mentioning the standard now
 * in use when there is one. The Go button names the layer count, and Ask shows the window modally,
 * returning true only when ShowDialog returns true.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>The ask before an office template is imported as the layer standard.</summary>
    public partial class LayerStandardAskWindow
    {
        /// <summary>The first of the words is the line, the rest quieter notes; then the faults
        /// the import found and kept, and what the standard in use now carries.</summary>
        public LayerStandardAskWindow(List<string> words,
            List<string> faults, LayerStandardInfo now, int layers)
        {
            InitializeComponent();
            // A null list is treated as empty, which leaves the headline blank and adds no notes.
            words = words ?? new List<string>();
            Line.Text = words.Count > 0 ? words[0] : "";
            // The loop starts at 1 because words[0] is already the headline.
            for (int i = 1; i < words.Count; i++)
                Notes.Children.Add(new TextBlock { Text = words[i],
                    Style = (Style)FindResource("HnHint"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0) });
            faults = faults ?? new List<string>();
            // The heading is chosen by the fault count; an empty or null list gets the "nothing
            // wrong" line and no rows.
            FoundHead.Text = faults.Count == 0
                ? "Nothing was found wrong in the template."
                : "Found in the template, kept as they are:";
            foreach (string f in faults)
                Found.Children.Add(new TextBlock { Text = "· " + f, FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 1),
                    Foreground = (System.Windows.Media.Brush)FindResource("HnAmber") });
            // The last-copy sentence is added only when a current standard exists with at least
            // one layer, e.g. 120 layers gives "The standard in use now (120 layers from …, …) is
            // kept as the last copy."; otherwise the note ends after its second sentence.
            Keeps.Text = "Nothing in any drawing changes. A layer the suite makes from now on is made as the standard says."
                + (now != null && now.Layers > 0
                    ? " The standard in use now (" + now.Layers + " layers from " + now.Source + ", "
                      + now.Imported + ") is kept as the last copy."
                    : "");
            // Singular only for exactly 1: "Import 1 Layer", but "Import 0 Layers" and "Import 40
            // Layers".
            Go.Content = "Import " + layers + (layers == 1 ? " Layer" : " Layers");
            Loaded += delegate { try { Go.Focus(); } catch { } };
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

        public static bool Ask(Window owner, List<string> words, List<string> faults,
            LayerStandardInfo now, int layers)
        {
            var w = new LayerStandardAskWindow(words, faults, now, layers);
            // With a null owner the window is shown with no owner at all; there is no fallback to
            // another window here.
            if (owner != null) w.Owner = owner;
            return w.ShowDialog() == true;
        }
    }
}
