using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// A short pick list for the type windows: one row per choice (its title over a
    /// smaller line), the current one picked; the go button hands back the picked key.
    /// </summary>
    public class TypePicker : AskWindow
    {
        /// <summary>One choice.</summary>
        public sealed class Row
        {
            public string Key;
            public string Title;
            public string Sub;
        }

        private readonly ListBox _list;

        private TypePicker(Window owner, string title, string detail, string go)
            : base(owner, title, null, go)
        {
            if (!string.IsNullOrEmpty(detail)) Para(detail);
            _list = new ListBox
            {
                MaxHeight = 360, MinHeight = 120, Margin = new Thickness(0, 6, 0, 0),
                Background = Hn.Br(this, "HnSunken"), Foreground = Hn.Br(this, "HnInk"),
                BorderBrush = Hn.Br(this, "HnEdge"),
            };
            _list.SelectionChanged += (s, e) => Gate(_list.SelectedItem != null, "Pick one.");
            _list.MouseDoubleClick += (s, e) => { if (_list.SelectedItem != null) Hn.EndDialog(this, true); };
            Body.Children.Add(_list);
        }

        /// <summary>The picked row's key, or null when nothing was picked or the window was left.</summary>
        public static string Show(Window owner, string title, string detail, IList<Row> rows, string current, string go)
        {
            if (rows == null || rows.Count == 0) return null;
            var w = new TypePicker(owner, title, detail, go);
            foreach (Row r in rows)
            {
                var cell = new StackPanel { Tag = r.Key, Margin = new Thickness(2, 3, 2, 3) };
                cell.Children.Add(new TextBlock { Text = r.Title ?? r.Key, FontSize = 12 });
                if (!string.IsNullOrEmpty(r.Sub))
                    cell.Children.Add(new TextBlock { Text = r.Sub, FontSize = 10.5, Foreground = Hn.Br(w, "HnInk3") });
                w._list.Items.Add(cell);
                if (current != null && r.Key == current) w._list.SelectedItem = cell;
            }
            w.Gate(w._list.SelectedItem != null, "Pick one.");
            if (w.ShowDialog() != true) return null;
            var picked = w._list.SelectedItem as FrameworkElement;
            return picked == null ? null : picked.Tag as string;
        }
    }
}
