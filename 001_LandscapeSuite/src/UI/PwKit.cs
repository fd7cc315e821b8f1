using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace LandscapeSuite.UI
{
    // The colours and markup the placing windows share, so a button, a field and a note read the
    // same in each of them.
    //
    // Each control's help topic rides here as an attached property. KeyOf walks up from the element
    // under the pointer, so pointing at a control inside a row finds the row's topic as well.
    internal static class PwKit
    {
        /// <summary>
        /// These brushes are static and built once, and each window uses the same instances, so
        /// none of them may be changed after creation.
        /// </summary>
        public static readonly Brush Ink = Br(0xE6, 0xE6, 0xE6), Key = Br(0xBD, 0xBD, 0xBD),
            UnitInk = Br(0x8A, 0x8A, 0x8A), Rule = Br(0x33, 0x33, 0x33),
            White = Br(0xFF, 0xFF, 0xFF), StepBg = Br(0x1D, 0x1D, 0x1D),
            StepEdge = Br(0x3A, 0x3A, 0x3A), Amber = Br(0xD3, 0xA0, 0x3F),
            GuideInk = Br(0xAF, 0xAF, 0xAF);

        public static readonly FontFamily Consolas = new FontFamily("Consolas");

        public static Brush Br(byte r, byte g, byte b)
        {
            SolidColorBrush br = new SolidColorBrush(Color.FromRgb(r, g, b));
            // A frozen brush can be shared by every window and read from any thread; an unfrozen
            // one would belong to the thread that made it.
            br.Freeze();
            return br;
        }

        /// <summary>
        /// The attached property is inherited by nothing; KeyOf finds a topic by climbing to the
        /// nearest element that set one.
        /// </summary>
        public static readonly DependencyProperty GProperty =
            DependencyProperty.RegisterAttached("G", typeof(string), typeof(PwKit), new PropertyMetadata());

        /// <summary>
        /// A null target is ignored rather than throwing, so builders can pass an element that may
        /// not exist.
        /// </summary>
        public static void SetG(DependencyObject o, string g) { if (o != null) o.SetValue(GProperty, g); }
        public static string GetG(DependencyObject o) { return o == null ? null : o.GetValue(GProperty) as string; }

        // The climb follows the visual tree where it can and falls back to the logical one, so
        // content elements such as runs still find their way up.
        private static DependencyObject Up(DependencyObject d)
        {
            if (d == null) return null;
            // Only a Visual or Visual3D has a visual parent; asking VisualTreeHelper about
            // anything else would throw.
            if (d is Visual || d is Visual3D)
            {
                DependencyObject v = VisualTreeHelper.GetParent(d);
                if (v != null) return v;
            }
            // A run or other content element has no visual parent, so the logical parent carries
            // the climb on from there.
            return LogicalTreeHelper.GetParent(d);
        }

        // The topic behind whatever is under the pointer — the nearest element, climbing towards
        // `stop` (the window), that carries one. A track view returns the key under the pointer itself.
        public static string KeyOf(DependencyObject d, DependencyObject stop)
        {
            // The climb stops at `stop`, at the root, or after 64 steps, whichever comes first, so
            // a cycle or very deep tree cannot hang the pointer handler.
            for (int guard = 0; d != null && guard < 64 && !ReferenceEquals(d, stop); guard++, d = Up(d))
            {
                // A track view is checked before its own topic, so the key under the pointer wins
                // over any topic set on the view itself.
                PlaceTrackView row = d as PlaceTrackView;
                // The position is taken relative to the row, so KeyAt receives the row's own
                // coordinates.
                if (row != null) return row.KeyAt(Mouse.GetPosition(row));
                string g = GetG(d);
                if (g != null) return g;
            }
            return null;
        }

        // A block of the window; every block but the first gets a hairline above it.
        public static StackPanel Grp(Panel col, bool first)
        {
            StackPanel s = new StackPanel();
            // The hairline sits on the border's top edge only, and the 12-unit top padding keeps
            // the content off the line.
            col.Children.Add(new Border { BorderBrush = Rule,
                BorderThickness = new Thickness(0, first ? 0 : 1, 0, 0),
                Padding = new Thickness(0, 12, 0, 2), Child = s });
            return s;
        }

        // The head of a group, saying what the group decides; the note trails, quieter.
        public static TextBlock GroupHeading(string g, string title, string note)
        {
            TextBlock t = new TextBlock { Foreground = Ink, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap };
            t.Inlines.Add(new Run(title));
            // A null or empty note adds no second run, so the head is the title alone.
            if (!string.IsNullOrEmpty(note))
                t.Inlines.Add(new Run("  " + note) { FontWeight = FontWeights.Normal, Foreground = UnitInk });
            SetG(t, g);
            return t;
        }

        // A key column that is always the same width, so the entries beside it align whatever the
        // key says; the key wraps when it is too long.
        public static Grid Row(string g, string label, UIElement ctl, double keyW, bool monoKey = false)
        {
            Grid r = new Grid { MinHeight = 30, Margin = new Thickness(0, 0, 0, 6) };
            // The key column is fixed at keyW, the gap is 12, and the entry takes the rest; with
            // keyW 120 in a 400-wide row the entry gets 268.
            r.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(keyW) });
            r.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            r.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            TextBlock l = new TextBlock { Text = label, Foreground = Key,
                VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            if (monoKey) l.FontFamily = Consolas;
            r.Children.Add(l);
            // A control that is not a FrameworkElement is never added, so the row then shows only
            // its key.
            FrameworkElement f = ctl as FrameworkElement;
            if (f != null)
            {
                f.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(f, 2);
                r.Children.Add(f);
            }
            SetG(r, g);
            return r;
        }

        // A key above full-width entries; null parts are skipped.
        public static StackPanel Stack(string g, string label, params UIElement[] parts)
        {
            StackPanel s = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
            if (label != null)
                s.Children.Add(new TextBlock { Text = label, Foreground = Key,
                    Margin = new Thickness(0, 0, 0, 4) });
            // Null parts are dropped, so callers may pass an optional entry unconditionally.
            foreach (UIElement p in parts) if (p != null) s.Children.Add(p);
            SetG(s, g);
            return s;
        }

        // Entries end to end, centred on one line, with a gap after each but the last.
        public static WrapPanel Line(params UIElement[] parts)
        {
            WrapPanel w = new WrapPanel { Orientation = Orientation.Horizontal };
            for (int i = 0; i < parts.Length; i++)
            {
                UIElement p = parts[i];
                FrameworkElement f = p as FrameworkElement;
                if (f != null)
                {
                    f.VerticalAlignment = VerticalAlignment.Center;
                    // Only the right margin varies: 8 after each part, 0 after the last, so the
                    // line ends flush. Any margin the part had is replaced.
                    f.Margin = new Thickness(0, 2, i == parts.Length - 1 ? 0 : 8, 2);
                }
                w.Children.Add(p);
            }
            return w;
        }

        // Copy that sits beside a field instead of naming it — "ft per step", "in rad"
        public static TextBlock U(string t)
        {
            return new TextBlock { Text = t, Foreground = UnitInk, VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap };
        }

        // A number in a box of its own, so the editable cell reads as editable
        public static Border NumBox(UIElement child)
        {
            return new Border { Background = StepBg, BorderBrush = StepEdge, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5), Child = child };
        }

        // Marks the box and its number amber, or sets them back to normal. Either may be null.
        public static void NumAmber(Border box, TextBox cell, bool amber)
        {
            if (box != null) box.BorderBrush = amber ? Amber : StepEdge;
            if (cell != null) cell.Foreground = amber ? Amber : White;
        }

        // A small toggle button with a text label; mono adds the Consolas code face
        public static ToggleButton Pill(FrameworkElement owner, string g, string label, bool mono)
        {
            // FindResource throws when "PwPill" is not reachable from owner, so owner must already
            // sit where that style resolves.
            ToggleButton b = new ToggleButton { Style = (Style)owner.FindResource("PwPill"), Content = label };
            if (mono)
            {
                b.FontFamily = Consolas;
                b.FontWeight = FontWeights.SemiBold;
                b.MinWidth = 40;
                b.Padding = new Thickness(9, 3, 9, 3);
            }
            b.Margin = new Thickness(0);
            // The label also becomes the automation name, so screen readers announce the same text
            // that is shown.
            AutomationProperties.SetName(b, label);
            SetG(b, g);
            return b;
        }
    }
}
