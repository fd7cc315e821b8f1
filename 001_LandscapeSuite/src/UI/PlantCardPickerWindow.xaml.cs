/*
 * A dialog owned by AutoCAD's main window lists the given definitions by name beside a search box,
 * and shows the looks of the ticked one as tiles on the right. Looks come from the caller's
 * function and are cached by Id for the life of the window. Clicking a row resets the look and
 * rebuilds both columns; clicking a tile rebuilds only the right one, and every rebuild ends by
 * refreshing the footer and Go button. Go is enabled only once both an item and a look are picked;
 * it fills Chosen, ChosenKey and ChosenTag and ends the dialog with true, while Cancel ends it
 * with false and sets nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Brush = System.Windows.Media.Brush;
using UserControl = System.Windows.Controls.UserControl;
using Control = System.Windows.Controls.Control;
using MessageBox = System.Windows.MessageBox;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    // The definitions of one kind that are on the project: pick an item on the left, pick how it draws on
    // the right, and the window hands both back. Search looks through the name, the common name and the
    // codes of the item's looks.
    public partial class PlantCardPickerWindow : System.Windows.Window
    {
        // Go chooses what is ticked and closes the window; Cancel closes it without any change.
        private void Go_Click(object sender, RoutedEventArgs e) { Go(); }
        private void Cancel_Click(object sender, RoutedEventArgs e) { Hn.EndDialog(this, false); }
        /// <summary>
        /// Go is the only place these three are set, so after Cancel or a plain close they stay
        /// null.
        /// </summary>
        public BlockDef Chosen { get; private set; }          // the definition to place
        public string ChosenKey { get; private set; }         // the Key of the chosen look
        public object ChosenTag { get; private set; }         // the look to redraw with (its Tag)

        /// <summary>
        /// The caller's list with nulls dropped and sorted by Name; it never changes after the
        /// constructor.
        /// </summary>
        private readonly List<BlockDef> _project;
        private readonly Func<BlockDef, List<Look>> _looksOf;
        private readonly string _verb;
        private readonly string _fromLine;
        private BlockDef _item;                                // what is ticked
        private Look _look;                                    // which picture of it
        /// <summary>
        /// Keyed by the definition's Id, or "" when it has none, so definitions with the same Id or
        /// no Id share one entry. Nothing is ever removed, so searches and clicks reuse the lists
        /// read the first time.
        /// </summary>
        private readonly Dictionary<string, List<Look>> _looks = new Dictionary<string, List<Look>>(StringComparer.Ordinal);
        /// <summary>
        /// Made on the first keystroke and reused after that.
        /// </summary>
        private DispatcherTimer _searchTimer;

        public PlantCardPickerWindow(string title, string head, string fromLine,
            List<BlockDef> onProject, Func<BlockDef, List<Look>> looksOf, string verb)
        {
            // This must run first: Build reads Search.Text and fills ItemList, which exist only
            // after it.
            InitializeComponent();
            // The window carries AutoCAD's main window as its owner.
            try { new WindowInteropHelper(this).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; }
            catch (Exception ex) { Core.Fault.Note("PlantCardPickerWindow — opened without an owner", ex); }

            Title = string.IsNullOrEmpty(title) ? "Replace With" : title;
            HeadText.Text = head ?? "";
            _fromLine = fromLine ?? "";
            _verb = string.IsNullOrEmpty(verb) ? "Replace With" : verb;
            // For example, [null, "Oak", "Ash"] becomes ["Ash", "Oak"], and "Ash" starts ticked.
            _project = (onProject ?? new List<BlockDef>()).Where(b => b != null).OrderBy(b => b.Name).ToList();
            _looksOf = looksOf;
            // With an empty list this is null, and the footer asks for an item on the left.
            _item = _project.FirstOrDefault();

            Loaded += (a, b) => Search.Focus();
            Build();
        }

        // ---------------------------------------------------------------- data ---

        private List<Look> LooksOf(BlockDef def)
        {
            // A null definition gets a new empty list, which is not cached.
            if (def == null) return new List<Look>();
            List<Look> cached;
            if (_looks.TryGetValue(def.Id ?? "", out cached)) return cached;
            List<Look> found;
            // A null function or a null result gives an empty list. A throw is noted and an empty
            // list is cached, so the function is not called again for that Id.
            try { found = _looksOf == null ? new List<Look>() : (_looksOf(def) ?? new List<Look>()); }
            catch (Exception ex) { Core.Fault.Note("PlantCardPickerWindow — the looks of " + def.Name, ex); found = new List<Look>(); }
            _looks[def.Id ?? ""] = found;
            return found;
        }

        // The filter looks through the block's name, any attribute whose key holds "common", and the codes of
        // the looks already read for it.
        private bool Hit(BlockDef def, string q)
        {
            // An empty query matches every item. Build trims the query before passing it.
            if (string.IsNullOrEmpty(q)) return true;
            // Matching is a case-insensitive substring test, so "oa" finds "Oak".
            if ((def.Name ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            try
            {
                // Any key that holds "common" counts, such as "CommonName" or "COMMON", and only
                // its value is tested against the query.
                foreach (var kv in def.Attrs ?? new Dictionary<string, string>())
                    if (kv.Key != null && kv.Key.IndexOf("common", StringComparison.OrdinalIgnoreCase) >= 0)
                        if ((kv.Value ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            catch (Exception ex) { Core.Fault.Note("PlantCardPickerWindow — the common name was not searched", ex); }
            // Only looks already in the cache are searched, which is why Build reads every item's
            // looks before filtering.
            List<Look> cached;
            if (_looks.TryGetValue(def.Id ?? "", out cached))
                foreach (var l in cached)
                    if ((l.Code ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        // The looks of every item are read first, so the filter can see their codes.
        private void Build()
        {
            // Both columns are rebuilt from scratch on every call. The ticked item is kept even
            // when the filter hides its row, so the right column can still show it.
            ItemList.Children.Clear();
            string q = (Search.Text ?? "").Trim();
            foreach (var def in _project) LooksOf(def);   // fill the cache so the filter can see the code

            var onProject = _project.Where(b => Hit(b, q)).ToList();

            var inner = new StackPanel();
            // The count reads "1 item" or "3 items".
            inner.Children.Add(Head("On This Project", onProject.Count + " item" + (onProject.Count == 1 ? "" : "s"), false, null));
            foreach (var def in onProject) inner.Children.Add(ItemRow(def));
            // Two messages: one when the project has nothing of this kind, the other when the
            // search hides everything.
            if (onProject.Count == 0)
                inner.Children.Add(new TextBlock { Text = _project.Count == 0 ? "Nothing of this kind on the project yet." : "Nothing on the project matches.",
                    Style = (Style)FindResource("HnHint"), Margin = new Thickness(8, 4, 8, 4) });

            ItemList.Children.Add(new Border
            {
                Background = Hn.Br(this, "HnPanel"),
                BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1),
                Child = inner
            });

            // BuildLooks ends with Paint, so the footer matches what was just drawn.
            BuildLooks();
        }

        private UIElement Head(string title, string count, bool folded, Action toggle)
        {
            var bar = new DockPanel { LastChildFill = true, VerticalAlignment = VerticalAlignment.Center };
            var c = new TextBlock { Text = count, FontSize = 11, Foreground = Hn.Br(this, "HnInk3") };
            DockPanel.SetDock(c, Dock.Right); bar.Children.Add(c);
            // With no toggle the arrow is Hidden rather than Collapsed, so it keeps its 13 width
            // and titles line up either way.
            var arrow = new TextBlock { Text = folded ? "▶" : "▼", FontSize = 9, Width = 13,
                Foreground = Hn.Br(this, "HnInk2"), VerticalAlignment = VerticalAlignment.Center,
                Visibility = toggle == null ? Visibility.Hidden : Visibility.Visible };
            // The count and arrow are added before the title, so with LastChildFill the title
            // takes whatever width is left.
            DockPanel.SetDock(arrow, Dock.Left); bar.Children.Add(arrow);
            bar.Children.Add(new TextBlock { Text = title, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk") });
            var b = new Border { Background = Hn.Br(this, "HnHeader"),
                BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(8, 0, 8, 0), Height = 24, Child = bar };
            if (toggle != null) { b.Cursor = System.Windows.Input.Cursors.Hand; b.MouseLeftButtonUp += (s2, b2) => toggle(); }
            return b;
        }

        private static readonly Hn.Col[] Cols = new[] { new Hn.Col("", 34), new Hn.Col("", 0, 1), new Hn.Col("", 70) };

        // An item on the project: its face (the icon a plain insert carries), its name, and what it is filed as.
        private UIElement ItemRow(BlockDef def)
        {
            var ls = LooksOf(def);
            // One look with an empty Key shows its code; otherwise a count. For example, a single
            // look with Key "" and Code "QR" shows "QR", one look with Key "A" shows "1 way", and
            // three looks show "3 ways".
            string what = ls.Count == 1 && string.IsNullOrEmpty(ls[0].Key) ? (ls[0].Code ?? "") : ls.Count + (ls.Count == 1 ? " way" : " ways");

            var face = new Border { Width = 26, Height = 20, BorderBrush = Hn.Br(this, "HnEdge2"),
                BorderThickness = new Thickness(1), Background = Hn.Br(this, "HnShot") };
            try
            {
                // The face is filled only when the path names a file on disk; otherwise it stays
                // an empty box. A failure is noted and the row is still built.
                string path = ThumbPeek.BestPicture(def);
                if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
                    face.Child = new System.Windows.Controls.Image { Source = Core.ImageCache.Get(path, 60), Stretch = System.Windows.Media.Stretch.UniformToFill };
            }
            catch (Exception ex) { Core.Fault.Note("PlantCardPickerWindow — a face did not load", ex); }

            var row = Hn.ListRow(this, Cols, new UIElement[] { face, Hn.Value(this, def.Name ?? ""),
                new TextBlock { Text = what, FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis } },
                _item != null && _item.Id == def.Id, () => { _item = def; _look = null; Build(); });
            return row;
        }

        // The right column: how the ticked item draws here, one tile per look.
        private void BuildLooks()
        {
            Looks.Children.Clear();
            // With no item ticked, only the footer is refreshed.
            if (_item == null) { Paint(); return; }
            var ls = LooksOf(_item);
            // An item with exactly one look has it picked automatically, but only when no look is
            // picked yet.
            if (ls.Count == 1 && _look == null) _look = ls[0];

            var tiles = new WrapPanel();
            // A tile is selected by reference, which holds because LooksOf returns the same cached
            // Look objects on every rebuild.
            foreach (var l in ls) tiles.Children.Add(Tile(l, _look == l));
            var body = new StackPanel { Margin = new Thickness(8, 8, 0, 0) };
            body.Children.Add(new TextBlock
            {
                Text = ls.Count == 0
                    ? _item.Name + " has nothing to draw with on this project yet: give it a variant, a code or a look on its card first."
                    : "Pick what they will look like. The picture is the hatch or symbol as it prints.",
                Style = (Style)FindResource("HnHint"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
            });
            body.Children.Add(tiles);
            Looks.Children.Add(Hn.Group(this, _item.Name + " · What It Draws As",
                ls.Count + (ls.Count == 1 ? " way" : " ways"), null, body));
            Paint();
        }

        // A tile: its picture, the code its look answers to, what each side reads. A code longer than the
        // tile is cut short with an ellipsis.
        private UIElement Tile(Look l, bool sel)
        {
            var pic = new Border { BorderBrush = Hn.Br(this, "HnEdge2"), BorderThickness = new Thickness(1),
                Width = 150, Height = 104, Background = Hn.Br(this, "HnShot") };
            try
            {
                // Without a picture file the tile shows placeholder text in its place.
                if (!string.IsNullOrEmpty(l.PicturePath) && System.IO.File.Exists(l.PicturePath))
                    pic.Child = new System.Windows.Controls.Image { Source = Core.ImageCache.Get(l.PicturePath, 300), Stretch = System.Windows.Media.Stretch.UniformToFill };
                else
                    pic.Child = new System.Windows.Controls.TextBlock { Text = "Picture on its way", FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            }
            catch (Exception ex) { Core.Fault.Note("PlantCardPickerWindow — a look's picture did not load", ex); }

            var codeRow = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var placed = new TextBlock { Text = l.Placed ?? "", FontSize = 10.5,
                VerticalAlignment = VerticalAlignment.Center, Foreground = Hn.Br(this, sel ? "HnSelDim" : "HnInk3") };
            // The placed text docks right before the code is added, so the code takes the rest of
            // the row and is the part trimmed.
            DockPanel.SetDock(placed, Dock.Right); codeRow.Children.Add(placed);
            codeRow.Children.Add(new TextBlock { Text = l.Code ?? "", FontFamily = new FontFamily("Consolas"), FontSize = 12,
                FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, sel ? "HnSelInk" : "HnInk"),
                TextTrimming = TextTrimming.CharacterEllipsis });

            var body = new StackPanel();
            body.Children.Add(pic); body.Children.Add(codeRow);
            body.Children.Add(new TextBlock { Text = l.Line1 ?? "", FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Hn.Br(this, sel ? "HnSelInk" : "HnInk2") });
            body.Children.Add(new TextBlock { Text = l.Line2 ?? "", FontSize = 10.5, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Hn.Br(this, sel ? "HnSelDim" : "HnInk3") });

            var b = new Border { Width = 170, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(9),
                Background = Hn.Br(this, sel ? "HnSel" : "HnSunken"),
                BorderBrush = Hn.Br(this, sel ? "HnSelEdge" : "HnEdge"), BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand, Child = body };
            // Handled stops the press from going on up the tree. One click picks the look and
            // redraws the tiles; a second click in the same gesture goes straight to Go with that
            // look.
            b.MouseLeftButtonDown += (s2, e2) =>
            {
                e2.Handled = true; _look = l;
                if (e2.ClickCount >= 2) { Go(); return; }
                BuildLooks();
            };
            return b;
        }

        // ---------------------------------------------------------------- execute bar ---

        private void Paint()
        {
            bool ready = _item != null && _look != null;
            GoBtn.IsEnabled = ready;
            FootDot.Fill = Hn.Br(this, ready ? "HnOk" : "HnInk3");
            // For example, verb "Replace With" and code "QR" give "Replace With QR"; a look with
            // no code uses the item's name.
            string what = !ready ? "" : (!string.IsNullOrEmpty(_look.Code) ? _look.Code : _item.Name);
            GoBtn.Content = ready ? _verb + " " + what : _verb;
            // For example, fromLine "Maple", item "Oak" and code "QR" read "Maple → Oak QR"; with
            // no fromLine the arrow part is left out.
            FootLine.Text = ready
                ? (_fromLine.Length > 0 ? _fromLine + " → " : "") + _item.Name + (string.IsNullOrEmpty(_look.Code) ? "" : " " + _look.Code)
                : (_item == null ? "Pick an item on the left." : "Pick what it draws as on the right.");
        }

        private void Go()
        {
            // Nothing is returned unless both an item and a look are picked; this matches the Go
            // button being disabled until then.
            if (_item == null || _look == null) return;
            // A null Key is handed back as "", so ChosenKey is never null after Go.
            Chosen = _item; ChosenKey = _look.Key ?? ""; ChosenTag = _look.Tag;
            Hn.EndDialog(this, true);
        }

        private void Search_Changed(object sender, TextChangedEventArgs e)
        {
            // The hint shows only while the box is empty.
            if (SearchHint != null) SearchHint.Visibility = string.IsNullOrEmpty(Search.Text) ? Visibility.Visible : Visibility.Hidden;
            if (_searchTimer == null)
            {
                // Each keystroke restarts a 150 ms wait, so typing "oak" quickly causes one Build,
                // run after the pause.
                _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
                // The tick stops the timer, so each pause gives a single Build.
                _searchTimer.Tick += (s2, a2) => { _searchTimer.Stop(); Build(); };
            }
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        // One way an item can be drawn, shown as a tile.
        public class Look
        {
            /// <summary>
            /// Starts as "", and Go still turns a null into "".
            /// </summary>
            public string Key = "";       // handed back as ChosenKey
            public string Code;           // the code the look answers to
            public string Line1;          // what the person reads: name, subtitle
            public string Line2;          // the detail
            public string Placed;         // shown beside the code
            public string PicturePath;    // null or missing = no picture yet
            public BlockSize Size;        // when the look carries a size
            public object Tag;            // the source's own key, when it carries one
        }
    }
}
