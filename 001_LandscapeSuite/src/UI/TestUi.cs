using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LandscapeSuite.UI
{
    // Building blocks for the small dark forms: a shell window and the controls that go in it.
    internal static class TestUi
    {
        /// <summary>
        /// One shared set of brushes for every dark form, so the colours stay the same from form to
        /// form.
        /// </summary>
        public static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(0xE8, 0xE6, 0xE1));
        public static readonly Brush Dim = new SolidColorBrush(Color.FromRgb(0x9A, 0x9A, 0x9A));
        public static readonly Brush Card = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));
        public static readonly Brush Line = new SolidColorBrush(Color.FromRgb(0x4A, 0x4A, 0x4A));
        public static readonly Brush Back = new SolidColorBrush(Color.FromRgb(0x2B, 0x2B, 0x2B));
        public static readonly Brush Leaf = new SolidColorBrush(Color.FromRgb(0x7F, 0xB0, 0x69));
        public static readonly Brush LeafInk = new SolidColorBrush(Color.FromRgb(0x20, 0x29, 0x1C));

        // A ScrollViewer AROUND the body: a held height with no scrolling behind it simply
        // cuts the body off.
        public static Window Shell(string title, double width, StackPanel body)
        {
            // Fixed width with height from the content. The ScrollViewer lets a body taller than
            // the screen scroll instead of being cut off.
            var w = new Window
            {
                Title = title, Width = width, SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize, Background = Back, Foreground = Ink,
                Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
                WindowStartupLocation = WindowStartupLocation.CenterScreen, Topmost = false
            };
            // Owned by the drawing program's main window when one can be reached. If not, the form
            // opens on its own.
            try { new System.Windows.Interop.WindowInteropHelper(w).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; } catch { }
            // Width settles before the window shows.
            NeverGrow.Hold(w, null);
            return w;
        }

        public static TextBlock Head(string t) => new TextBlock
        {
            Text = t, FontSize = 10, FontWeight = FontWeights.SemiBold,
            Foreground = Dim, Margin = new Thickness(0, 10, 0, 4)
        };

        public static TextBlock Note(string t) => new TextBlock
        {
            Text = t, FontSize = 10, Foreground = Dim,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2)
        };

        public static TextBox Tb(string val, double width) => new TextBox
        {
            Text = val, Width = width, Background = Card, Foreground = Ink, BorderBrush = Line,
            Margin = new Thickness(0, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center
        };

        public static ComboBox Combo(double width, params string[] items)
        {
            var cb = new ComboBox { Width = width, Margin = new Thickness(0, 0, 8, 0) };
            foreach (var s in items) cb.Items.Add(s);
            // Preselects the first item so a value is always there to read. If no items are given,
            // this leaves nothing selected.
            cb.SelectedIndex = 0;
            return cb;
        }

        public static Button Btn(string t, bool primary = false) => new Button
        {
            Content = t, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0),
            Background = primary ? Leaf : Card, Foreground = primary ? LeafInk : Ink,
            BorderBrush = primary ? Leaf : Line, BorderThickness = new Thickness(1)
        };

        public static StackPanel Row(params UIElement[] kids)
        {
            var p = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
            foreach (var k in kids) p.Children.Add(k);
            return p;
        }

        public static TextBlock Cap(string t, double width) => new TextBlock
        {
            Text = t, Width = width, FontSize = 11, Foreground = Dim, VerticalAlignment = VerticalAlignment.Center
        };

        /// <summary>
        /// Accepts a comma as the decimal point. Anything unparseable, zero or negative returns the
        /// fallback, so callers never see a non-positive value.
        /// </summary>
        public static double Num(TextBox tb, double fallback)
            => double.TryParse((tb.Text ?? "").Trim().Replace(',', '.'),
                NumberStyles.Any, CultureInfo.InvariantCulture, out double v) && v > 0 ? v : fallback;

        // Window.ShowDialog() disables every window of the process while it is open —
        // including AutoCAD's own, so every aperture jig, osnap and viewport click after a
        // "Pick..." press is dead. Hide the form around the pick so the viewport is the
        // live surface for the duration, and bring the form back afterwards.
        public static T Picking<T>(Window w, Func<T> act)
        {
            // The finally brings the form back even if the pick throws or is cancelled. A failure
            // to re-show is swallowed so the pick's own exception is what reaches the caller.
            try { w.Hide(); return act(); }
            finally { try { w.Show(); w.Activate(); } catch { } }
        }
    }
}
