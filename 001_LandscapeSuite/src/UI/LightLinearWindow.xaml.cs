/*
 * Presents the linetype patterns that LineArt.All returns as cards or list rows, draws each one to
 * scale on a WPF Canvas, and hands back the chosen name, description, file and size multiplier
 * when the dialog closes with true. The constructor parses the library, turns rendering on, builds
 * the list and selects the current style, in that order. Render rebuilds every host Border and
 * records it in _hosts, and Select repaints through that map and then rebuilds the side preview.
 * Searching, switching views and importing all re-render and then reselect by base name, so the
 * pick survives a rebuilt list. Confirm succeeds only after TakePick has validated the Size × box.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LandscapeSuite.Core;
using Microsoft.Win32;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The landscape line-style library: pick a style from the library's linetype files, see it
    /// drawn, set its size, then either draw runs with it or, in the single-style sheet, record it
    /// as one item's style for every code. An imported file's styles come up next to the ones
    /// already here.
    /// </summary>
    public partial class LightLinearWindow : Window
    {
        /// <summary>
        /// Set only by TakePick, so these stay null unless a pick was confirmed.
        /// </summary>
        public string ChosenLinetype { get; private set; }
        public string ChosenDesc     { get; private set; }
        public string ChosenFile     { get; private set; }

        /// <summary>How many placed runs the pick restyles — shown on the button and in the
        /// preview; negative counts are taken as zero.</summary>
        public int RunsPlaced
        {
            get { return _runsPlaced; }
            // Clamps the value, then rebuilds the preview and the button so the run count shown in
            // both updates straight away; for example, -2 is stored as 0.
            set { _runsPlaced = value < 0 ? 0 : value; BuildPreview(); UpdateButtons(); }
        }

        /// <summary>The pattern's size multiplier, greater than zero.</summary>
        public double ChosenScale { get; private set; }
        /// <summary>
        /// A single box, created once and moved into each freshly built preview row, so whatever
        /// the user typed survives every BuildPreview.
        /// </summary>
        readonly TextBox _scaleBox = new TextBox();

        /// <summary>
        /// Every parsed pattern, in the order LineArt.All returns them; the search filters this
        /// list and never changes it.
        /// </summary>
        readonly List<LineArt.Pat> _all = new List<LineArt.Pat>();
        /// <summary>
        /// Maps each pattern to the Border drawn for it in the latest Render, and is cleared on
        /// each rebuild. A pattern filtered out by the search has no entry, which is why Select
        /// checks ContainsKey.
        /// </summary>
        readonly Dictionary<LineArt.Pat, Border> _hosts = new Dictionary<LineArt.Pat, Border>();
        LineArt.Pat _sel;
        /// <summary>
        /// True until the constructor has parsed, so a Render or search event fired during
        /// InitializeComponent does nothing.
        /// </summary>
        bool _init = true;
        readonly bool _styleOnly;
        /// <summary>
        /// The item's existing linetype name, or null when none was given; null makes IsCurrent
        /// false for every pattern.
        /// </summary>
        readonly string _current;
        bool _listView;
        /// <summary>
        /// The message that LineArt.All hands back through its out parameter, shown in the footer
        /// when it is not null.
        /// </summary>
        string _note;
        int _runsPlaced;

        /// <summary>
        /// Same parsing, same list, same buttons for both sheets — with <paramref name="styleOnly"/>
        /// the button records the style for one item on every code instead of drawing.
        /// </summary>
        public LightLinearWindow(string what, string code, bool drawingIsMm, string current,
            double currentScale = 1, bool styleOnly = false)
        {
            InitializeComponent();
            _styleOnly = styleOnly;
            // Normalising an empty string to null lets every later check use just _current !=
            // null.
            _current = string.IsNullOrEmpty(current) ? null : current;
            Title = "Line Style — " + (string.IsNullOrEmpty(what) ? "This Item" : what) + " · Every Code";

            // A non-positive incoming scale falls back to 1; "0.###" keeps at most three decimals,
            // so 1.25 shows as "1.25" and 0.33333 as "0.333".
            _scaleBox.Text = (currentScale > 0 ? currentScale : 1).ToString("0.###", CultureInfo.InvariantCulture);
            _scaleBox.Width = 70;
            _scaleBox.Height = 22;
            _scaleBox.FontSize = 11;
            _scaleBox.Padding = new Thickness(4, 0, 4, 0);
            _scaleBox.VerticalContentAlignment = VerticalAlignment.Center;
            _scaleBox.HorizontalAlignment = HorizontalAlignment.Left;
            _scaleBox.Background = B("HnSunken"); _scaleBox.Foreground = B("HnInk"); _scaleBox.BorderBrush = B("HnEdge2");
            _scaleBox.BorderThickness = new Thickness(1);
            _scaleBox.ToolTip = "Multiplies the pattern's printed size — 1 is the ISO size (dash 6 mm, lettering 2.5 mm on "
                              + "paper); 2 prints it twice as big. The sheet scale itself is handled for you.";

            if (styleOnly) PickBtn.ToolTip = "Record this style and scale for the item, every code — every placed run restyles to it.";
            else           PickBtn.ToolTip = "Draw runs with this style — the native PLINE command, as many as you like until Esc.";
            // Render must run after _init is cleared and before SelectFirst, because Select can
            // only paint a host that Render has put in _hosts.
            Parse();
            _init = false;
            Render();
            SelectFirst(_current);
            Loaded += (a, b) => SearchBox.Focus();
        }

        static string LinDir() { return HatchImporter.LinetypesDir; }

        void Parse()
        {
            _all.Clear();
            // The out argument overwrites _note on each parse, so a re-import replaces any earlier
            // message.
            _all.AddRange(LineArt.All(out _note));
        }

        // ---------------------------------------------------------------- import
        void Import_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var dlg = new OpenFileDialog { Title = "Import Line Styles (.lin)",
                                               Filter = "Linetype file (*.lin)|*.lin|All files|*.*" };
                DialogStart.At(dlg, DialogStart.Library(LibraryHome.Kind.Linetypes));
                if (dlg.ShowDialog(this) != true) return;
                Directory.CreateDirectory(LinDir());
                // The copy keeps the picked file's name, so importing a file with the same name as
                // one in the library replaces that file.
                string dst = Path.Combine(LinDir(), Path.GetFileName(dlg.FileName));
                // Compares full paths case-insensitively so that picking the library's own file
                // stops here, before the copy.
                if (string.Equals(Path.GetFullPath(dlg.FileName), Path.GetFullPath(dst), StringComparison.OrdinalIgnoreCase))
                { FootMsg.Text = "That file is already the library's copy."; return; }
                // Only asks when a file of that name already exists; choosing to keep the
                // library's copy cancels the whole import.
                if (File.Exists(dst) && !Ask.Act(this, "Replace the Line Styles File",
                        "Replace " + Path.GetFileName(dst) + " in the library's Linetypes folder?",
                        "The file you picked takes its place.",
                        "Replace the File", "Keep the Library's", "The one there now is lost."))
                    return;
                File.Copy(dlg.FileName, dst, true);
                // Remembers the name before re-parsing, because the old Pat objects are discarded
                // and SelectFirst matches by base name.
                string was = _sel == null ? null : _sel.Name;
                Parse(); Render(); SelectFirst(was);
                FootMsg.Text = Path.GetFileName(dst) + " imported — its styles are in the list.";
            }
            catch (Exception ex) { Fault.Note("LightLinearWindow.Import", ex);
                                   // Any failure in the dialog, the folder creation or the copy
                                   // ends up here and is logged and shown, so the list keeps its
                                   // previous state.
                                   System.Windows.MessageBox.Show(this, "Import failed — " + ex.Message,
                                       "Import line styles", System.Windows.MessageBoxButton.OK,
                                       System.Windows.MessageBoxImage.Exclamation); }
        }

        // ---------------------------------------------------------------- list
        string Query() { return (SearchBox == null ? "" : SearchBox.Text ?? "").Trim(); }

        /// <summary>Size variants share a real style's name ("…-MM"), so the whole family answers to
        /// the base name: a "-MM" selection lands on its sibling, and re-rendering the list after an
        /// import doesn't jump to a different size of the same pattern.</summary>
        static string BaseName(string name)
        {
            if (name == null) return null;
            // "DASHED-MM" becomes "DASHED", while a name without the suffix is returned as it is;
            // the comparison ignores case, so "-mm" is stripped too.
            return name.EndsWith("-MM", StringComparison.OrdinalIgnoreCase)
                ? name.Substring(0, name.Length - 3) : name;
        }

        List<LineArt.Pat> Shown()
        {
            // An empty query keeps every pattern; otherwise a pattern stays when its name or its
            // description contains the text, ignoring case.
            string q = Query();
            var outp = new List<LineArt.Pat>();
            foreach (var p in _all)
                if (q.Length == 0 || p.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                    || p.Desc.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) outp.Add(p);
            return outp;
        }

        void Render()
        {
            // ChoicesHost is null until InitializeComponent has built the XAML, so this also
            // covers events raised while the window is being built.
            if (_init || ChoicesHost == null) return;
            // Clearing _hosts together with the children keeps the map in step with the Borders
            // actually on screen.
            ChoicesHost.Children.Clear(); _hosts.Clear();
            BuildFilterBar();
            var list = Shown();
            if (list.Count == 0)
            {
                EmptyText.Visibility = Visibility.Visible;
                string q = Query();
                // Picks the empty message by cause: an empty library points to the folder and to
                // import, and a search with no hits quotes the query.
                EmptyText.Text = _all.Count == 0
                    ? "No line styles in\n" + LinDir() + "\n\n⤓ Import style… adds some."
                    : q.Length > 0 ? "Nothing matches \"" + q + "\"." : "No line styles to show.";
                if (FootMsg != null && _note != null) FootMsg.Text = _note;
                return;
            }
            EmptyText.Visibility = Visibility.Collapsed;
            // Only one body is built, and which one depends on _listView; Paint relies on the same
            // flag for the unselected background.
            ChoicesHost.Children.Add(_listView ? ListBody(list) : CardBody(list));
            if (FootMsg != null && _note != null) FootMsg.Text = _note;
        }

        void BuildFilterBar()
        {
            if (FilterHost == null) return;
            FilterHost.Children.Clear();
            // Counts the whole library, not the filtered list, so the figure does not change while
            // the user searches.
            FilterHost.Children.Add(new TextBlock { Text = _all.Count + (_all.Count == 1 ? " style" : " styles"),
                                                    FontSize = 10.5, Foreground = B("HnInk"), VerticalAlignment = VerticalAlignment.Center });
            FilterHost.Children.Add(new TextBlock { Text = "paper millimetres — prints the same on every sheet scale",
                                                    FontSize = 10.5, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center,
                                                    Margin = new Thickness(12, 0, 0, 0),
                                                    ToolTip = "ISO 128-2 line elements at pen width 0.5 mm (dash 6, gap 1.5) and ISO 3098 lettering 2.5 mm. The suite sets each run's linetype scale from the drawing's plot scale and unit; Size × multiplies it." });
            FilterHost.Children.Add(new TextBlock { Text = "huge in the Model tab?", FontSize = 10.5,
                                                    Foreground = B("HnInk3"), TextDecorations = TextDecorations.Underline,
                                                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0),
                                                    Cursor = System.Windows.Input.Cursors.Help,
                                                    ToolTip = "Give the Model tab the same annotation scale as your viewport (and MSLTSCALE 1), then REGEN. The plot is right." });
        }

        System.Windows.UIElement CardBody(List<LineArt.Pat> list)
        {
            var wrap = new System.Windows.Controls.WrapPanel { Margin = new Thickness(7) };
            foreach (var p in list) wrap.Children.Add(Tile(p));
            return wrap;
        }

        bool IsCurrent(LineArt.Pat p)
        {
            return _current != null && string.Equals(p.Name, _current, StringComparison.OrdinalIgnoreCase);
        }

        // A mock of a linetype: a flat with the dashed line run through it, left to right.
        System.Windows.UIElement Tile(LineArt.Pat p)
        {
            // Fixed 78-pixel flat; the 90 by 40 canvas is centred in it, and the check mark sits
            // at its top-left corner.
            var bg = new Grid { Height = 78, Background = B("HnShot"), Margin = new Thickness(0, 0, 0, 4) };
            bg.Children.Add(new Border { BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1) });
            var cv0 = Preview(p, 90, 40, 2);                                // the line the button will draw
            cv0.HorizontalAlignment = HorizontalAlignment.Center; cv0.VerticalAlignment = VerticalAlignment.Center;
            bg.Children.Add(cv0);
            // Marks the item's current style with a tick, using the same case-insensitive name
            // match as the preview's "current" badge.
            if (IsCurrent(p))
                bg.Children.Add(new TextBlock { Text = "✓", FontSize = 11, FontWeight = FontWeights.Bold,
                                                Foreground = B("HnOk"), HorizontalAlignment = HorizontalAlignment.Left,
                                                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(4, 2, 0, 0) });
            var card = new System.Windows.Controls.StackPanel();
            card.Children.Add(bg);
            card.Children.Add(new TextBlock { Text = p.Label, FontSize = 10, Foreground = B("HnInk2"),
                                              TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            // Tag carries the pattern, and Wire registers this Border in _hosts so that Select can
            // highlight it later.
            var host = new Border { Width = 112, Margin = new Thickness(4), Padding = new Thickness(5),
                                    Background = B("HnKeyCell"), BorderBrush = System.Windows.Media.Brushes.Transparent,
                                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2),
                                    Cursor = System.Windows.Input.Cursors.Hand, Child = card, Tag = p,
                                    ToolTip = p.Label + "  ·  " + p.Name };
            Wire(host, p);
            return host;
        }

        System.Windows.UIElement ListBody(List<LineArt.Pat> list)
        {
            var body = new System.Windows.Controls.StackPanel();
            foreach (var p in list)
            {
                var g = new Grid { Height = 26 };
                // Three columns: a 30-pixel tick, the label and name taking the remaining width,
                // and a 128-pixel column that holds a 120-pixel preview.
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(128) });
                var tick = new TextBlock { Text = IsCurrent(p) ? "✓" : "", FontSize = 11, FontWeight = FontWeights.Bold,
                                           Foreground = B("HnOk"), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(tick, 0); g.Children.Add(tick);
                var nm = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                                                  VerticalAlignment = VerticalAlignment.Center };
                nm.Children.Add(new TextBlock { Text = p.Label, FontSize = 11.5, Foreground = B("HnInk"),
                                                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
                nm.Children.Add(new TextBlock { Text = p.Name, FontSize = 9.5, FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                                                Foreground = B("HnInkOff"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 1, 0, 0) });
                Grid.SetColumn(nm, 1); g.Children.Add(nm);
                var cv = Preview(p, 120, 16, 1); cv.VerticalAlignment = VerticalAlignment.Center;
                cv.HorizontalAlignment = HorizontalAlignment.Right;
                Grid.SetColumn(cv, 2); g.Children.Add(cv);
                // A transparent background lets the whole row take clicks, not just its text and
                // drawing.
                var rowHost = new Border { Padding = new Thickness(10, 0, 10, 0),
                                           Background = System.Windows.Media.Brushes.Transparent,
                                           BorderBrush = System.Windows.Media.Brushes.Transparent,
                                           BorderThickness = new Thickness(0, 0, 0, 1),
                                           Cursor = System.Windows.Input.Cursors.Hand, Child = g, Tag = p };
                Wire(rowHost, p);
                body.Children.Add(rowHost);
            }
            return body;
        }

        void Wire(Border host, LineArt.Pat p)
        {
            // Indexer assignment, so a re-render that wires the same pattern again replaces the
            // stale host rather than throwing.
            _hosts[p] = host;
            // A single click selects on button release.
            host.MouseLeftButtonUp += (a, b) => Select(p);
            // A double click is detected on the second button press; it selects and confirms at
            // once, so the dialog can close before the release arrives.
            host.MouseLeftButtonDown += (s, e) => { if (e.ClickCount == 2) { Select(p); Confirm(); } };
        }

        // ============================================================ preview drawing
        System.Windows.Controls.Canvas Preview(LineArt.Pat p, double width, double height, int rows)
        {
            var cv = new System.Windows.Controls.Canvas { Width = width, Height = height };
            try
            {
                // One pattern cycle in pattern units; every element counts for at least 0.02, so
                // dots and zero-length entries still take up room. For example, dashes [0.5,
                // -0.25] give a cycle of 0.75.
                double cycle = p.Dashes.Sum(d => Math.Max(Math.Abs(d), 0.02)); if (cycle <= 0) cycle = 1;
                // Fits three cycles into the width minus a 4-pixel margin on each side. With width
                // 90 and cycle 0.75, the scale is 82 / 2.25 ≈ 36.4 pixels per unit, so the dash is
                // about 18.2 pixels and the gap about 9.1.
                double use0 = width - 8, scale = use0 / Math.Max(cycle * 3, 0.001);
                var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(211, 160, 63));
                // Lettering size follows the canvas height: 15 for the large preview (height 120),
                // 9.5 for card tiles (40) and 8.5 for list rows (16).
                double fontSize = height >= 100 ? 15 : height >= 30 ? 9.5 : 8.5;
                double baseY = height / 2;
                double x = 4;
                // Always draws three repetitions, matching the three cycles the scale was fitted
                // to.
                for (int r = 0; r < 3; r++)
                {
                    int idx = -1;
                    foreach (var d in p.Dashes)
                    {
                        idx++;
                        double gap = Math.Abs(d) * scale;
                        // Positive entries are drawn dashes, zero is a dot, and negative entries
                        // are gaps that may carry text; each one moves x along by its drawn width.
                        if (d > 0)
                        {
                            // A dash is never narrower than 1.5 pixels, so very short dashes stay
                            // visible; the 2-pixel bar is centred on baseY.
                            var rect = new System.Windows.Shapes.Rectangle { Width = Math.Max(gap, 1.5), Height = 2, Fill = brush };
                            System.Windows.Controls.Canvas.SetLeft(rect, x); System.Windows.Controls.Canvas.SetTop(rect, baseY - 1);
                            cv.Children.Add(rect); x += Math.Max(gap, 1.5);
                        }
                        else if (d == 0)
                        {
                            var dot = new System.Windows.Shapes.Ellipse { Width = 3, Height = 3, Fill = brush };
                            System.Windows.Controls.Canvas.SetLeft(dot, x); System.Windows.Controls.Canvas.SetTop(dot, baseY - 1.5);
                            cv.Children.Add(dot); x += 3;
                        }
                        else
                        {
                            // TextAt lists the positions of the dashes that carry lettering; the
                            // index found there picks the string in Texts, and a position with no
                            // text leaves a plain gap.
                            int ti = p.TextAt.IndexOf(idx);
                            if (ti >= 0 && ti < p.Texts.Count)
                            {
                                string t = p.Texts[ti];
                                // Shrinks the lettering to fit the gap, assuming each character is
                                // 0.62 em wide and never going below 4 or above fontSize. A
                                // 30-pixel gap holding a three-letter string gives 29 / 1.86 ≈
                                // 15.6, which is capped at 9.5 on a card.
                                double fs = Math.Min(fontSize, Math.Max(4, (gap - 1) / Math.Max(t.Length * 0.62, 0.62)));
                                var txt = new TextBlock { Text = t, FontSize = fs, FontWeight = FontWeights.SemiBold, Foreground = brush };
                                double tw = t.Length * fs * 0.62;
                                // Centres the text in its gap using the same width estimate: 3 ×
                                // 9.5 × 0.62 ≈ 17.7 pixels, giving an offset of about 6.2 pixels;
                                // text wider than the gap starts at the gap's left edge.
                                System.Windows.Controls.Canvas.SetLeft(txt, x + Math.Max(0, (gap - tw) / 2));
                                System.Windows.Controls.Canvas.SetTop(txt, baseY - fs * 0.75);
                                cv.Children.Add(txt);
                            }
                            x += Math.Max(gap, 1);
                        }
                    }
                }
            }
            catch { }
            return cv;
        }

        // ---------------------------------------------------------------- selection
        void SelectFirst(string name)
        {
            var list = Shown();
            LineArt.Pat sel = null;
            // Matches by base name, so a requested "X-MM" selects the first visible pattern whose
            // base name is "X", whichever size variant that is.
            string baseName = BaseName(name);
            if (baseName != null)
                foreach (var p in list)
                    if (string.Equals(BaseName(p.Name), baseName, StringComparison.OrdinalIgnoreCase)) { sel = p; break; }
            // Falls back to the first visible pattern, or to null when the search hides
            // everything; null still clears the preview and disables the button.
            Select(sel ?? (list.Count > 0 ? list[0] : null));
        }

        void Select(LineArt.Pat p)
        {
            // The previous selection may have no host after a re-render or a search, so it is only
            // unpainted when it is still in _hosts.
            if (_sel != null && _hosts.ContainsKey(_sel)) Paint(_hosts[_sel], false);
            _sel = p;
            if (p != null && _hosts.ContainsKey(p))
            {
                Paint(_hosts[p], true);
                // BringIntoView is wrapped so that a host not yet laid out cannot stop the
                // selection from going through.
                try { _hosts[p].BringIntoView(); } catch { }
            }
            // The preview and the button are rebuilt on every selection, including a null one.
            BuildPreview();
            UpdateButtons();
        }

        void Paint(Border host, bool on)
        {
            if (host == null) return;
            // The unselected background depends on the current view: transparent for list rows,
            // the cell brush for cards.
            host.Background = on ? B("HnSel") : _listView ? System.Windows.Media.Brushes.Transparent : B("HnKeyCell");
            host.BorderBrush = on ? B("HnSelEdge") : System.Windows.Media.Brushes.Transparent;
        }

        void BuildPreview()
        {
            if (PreviewHost == null) return;
            // Rebuilt from scratch each time, so every element here reflects the current _sel,
            // _runsPlaced and _current.
            PreviewHost.Children.Clear();
            var p = _sel;
            if (p == null)
            {
                PreviewHost.Children.Add(new TextBlock { Text = "Pick a line style to see it here.", FontSize = 11.5,
                    Foreground = B("HnInk3"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 40, 0, 0) });
                return;
            }
            // The replacement banner appears only in the single-style sheet, only when the item
            // already has a style, and only when the pick differs from it.
            if (_styleOnly && _current != null && !IsCurrent(p))
            {
                var band = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                var note = new System.Windows.Controls.StackPanel { VerticalAlignment = VerticalAlignment.Center };
                note.Children.Add(new TextBlock { Text = "Replaces " + _current.ToUpperInvariant() + " for every code", FontSize = 10, Foreground = B("HnInk3"), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 220 });
                // With a known count it reads, for example, "1 placed run restyles" or "3 placed
                // runs restyle"; with zero it falls back to the general wording.
                note.Children.Add(new TextBlock { Text = _runsPlaced > 0 ? _runsPlaced + (_runsPlaced == 1 ? " placed run restyles" : " placed runs restyle") : "every placed run restyles",
                    FontSize = 11, Foreground = B("HnAmber") });
                band.Children.Add(note);
                PreviewHost.Children.Add(new Border { Background = B("HnStrip"), BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1),
                                                      CornerRadius = new CornerRadius(2), Padding = new Thickness(8),
                                                      Margin = new Thickness(0, 0, 0, 10), Child = band });
            }
            // Uses the large canvas size, so Preview picks the 15-point lettering.
            var sample = new Grid { Height = 220, Background = B("HnShot"), Margin = new Thickness(0, 0, 0, 12) };
            sample.Children.Add(new Border { BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1) });
            var cv = Preview(p, 210, 120, 3);
            cv.HorizontalAlignment = HorizontalAlignment.Center; cv.VerticalAlignment = VerticalAlignment.Center;
            sample.Children.Add(cv);
            PreviewHost.Children.Add(sample);
            PreviewHost.Children.Add(new TextBlock { Text = p.Label, FontSize = 14, Foreground = B("HnInk"),
                TextWrapping = TextWrapping.Wrap });

            string tip; System.Windows.Media.Brush tipFg;
            if (IsCurrent(p)) { tip = "✓  current"; tipFg = B("HnOk"); }
            else              { tip = "free";       tipFg = B("HnInk3"); }
            PreviewHost.Children.Add(new Border { Margin = new Thickness(0, 7, 0, 0), Padding = new Thickness(9, 2, 9, 2),
                CornerRadius = new CornerRadius(10), HorizontalAlignment = HorizontalAlignment.Left,
                BorderBrush = tipFg, BorderThickness = new Thickness(1),
                Child = new TextBlock { Text = tip, FontSize = 10.5, Foreground = tipFg, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 210 } });

            var g = new Grid { Margin = new Thickness(0, 13, 0, 0) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Fact(g, "Loads as", p.Name);
            Fact(g, "File", p.File);
            // The unit note comes from Ink.IsPaperLinetype applied to the loaded name.
            Fact(g, "Units", Ink.IsPaperLinetype(p.Name) ? "paper mm — scales to the sheet" : "drawing units, as authored");
            // Only patterns with lettering get an Ornament row, which lists their strings joined
            // by dots.
            if (p.HasText) Fact(g, "Ornament", string.Join(" · ", p.Texts.ToArray()));
            PreviewHost.Children.Add(new Border { BorderBrush = B("HnEdge"), BorderThickness = new Thickness(0, 1, 0, 0), Child = g });

            // Size × — the scale field, seated under the sample so it reads as that sample's setting
            var sRow = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            sRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            sRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var lab = new TextBlock { Text = "Size ×", FontSize = 11, Foreground = B("HnInk3"), Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(lab, 0); sRow.Children.Add(lab);
            // A WPF element can have only one parent, and the previous preview's row still holds
            // the box, so it has to be detached before it is added again or Add would throw.
            if (_scaleBox.Parent is System.Windows.Controls.Panel pp) pp.Children.Remove(_scaleBox);
            Grid.SetColumn(_scaleBox, 1); sRow.Children.Add(_scaleBox);
            PreviewHost.Children.Add(sRow);
        }

        void Fact(Grid g, string k, string v)
        {
            // Empty or null values add no row, so a pattern without a file shows no File line.
            if (string.IsNullOrEmpty(v)) return;
            // Each fact goes on a new auto-height row appended below the existing ones, key in
            // column 0 and value in column 1.
            int r = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var kk = new TextBlock { Text = k, FontSize = 11, Foreground = B("HnInk3"), Margin = new Thickness(0, 3, 14, 0) };
            Grid.SetRow(kk, r); Grid.SetColumn(kk, 0); g.Children.Add(kk);
            var vv = new TextBlock { Text = v, FontSize = 11, Foreground = B("HnInk2"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) };
            Grid.SetRow(vv, r); Grid.SetColumn(vv, 1); g.Children.Add(vv);
        }

        /// <summary>
        /// FindResource throws when the key is missing, so each brush key used here has to exist in
        /// the window's resources.
        /// </summary>
        System.Windows.Media.Brush B(string key) { return (System.Windows.Media.Brush)FindResource(key); }

        // ---------------------------------------------------------------- events
        void Search_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The hint shows only while the box is empty; this runs before the _init guard, so it
            // is kept in sync even during construction.
            if (SearchHint != null) SearchHint.Visibility = string.IsNullOrEmpty(SearchBox == null ? null : SearchBox.Text)
                                                            ? Visibility.Visible : Visibility.Collapsed;
            if (_init) return;
            // The name is taken before re-rendering, so the selection is kept when it still
            // matches the search and moves to the first match when it does not.
            string was = _sel == null ? null : _sel.Name;
            Render(); SelectFirst(was);
        }

        void View_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            bool want = sender == ViewList;
            // Clicking the view that is already active only re-asserts both check marks so they
            // keep matching _listView.
            if (want == _listView) { ViewCards.IsChecked = !want; ViewList.IsChecked = want; return; }
            _listView = want; ViewCards.IsChecked = !want; ViewList.IsChecked = want;
            // The same Pat object is reselected, which works because Render's new hosts are keyed
            // by the same patterns.
            var was = _sel; Render(); Select(was);
        }

        void UpdateButtons()
        {
            var p = _sel;
            if (PickBtn != null) { PickBtn.IsEnabled = p != null;
                // The single-style sheet with placed runs shows the count, for example "Restyle 1
                // Run" or "Restyle 3 Runs"; everything else shows "Use Style".
                PickBtn.Content = (_styleOnly && _runsPlaced > 0 ? "Restyle " + _runsPlaced + (_runsPlaced == 1 ? " Run" : " Runs") : "Use Style"); }
            if (FootMsg != null)
                FootMsg.Text = p == null ? (_note ?? "")
                    : _styleOnly && IsCurrent(p) ? "Already this item's style." : "";
        }

        /// <summary>Copy the selection and the scale box out for the caller — false when nothing is
        /// picked or the size isn't a number greater than zero.</summary>
        bool TakePick()
        {
            if (_sel == null) { FootMsg.Text = "Pick a line style first."; return false; }
            double s;
            // Parsed with the invariant culture, so "1.5" is accepted, while "1,5", "0", a
            // negative value or blank text are rejected and the box is focused for correction.
            if (!double.TryParse((_scaleBox.Text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out s) || s <= 0)
            { FootMsg.Text = "Size × needs a number greater than zero."; _scaleBox.Focus(); _scaleBox.SelectAll(); return false; }
            // The outputs are written only after validation, so a failed attempt leaves the
            // earlier values in place.
            ChosenLinetype = _sel.Name; ChosenDesc = _sel.Desc; ChosenFile = _sel.File; ChosenScale = s;
            return true;
        }

        /// <summary>
        /// Both the button and a double-click end here; the dialog stays open whenever TakePick
        /// rejects the input.
        /// </summary>
        void Confirm() { if (TakePick()) Hn.EndDialog(this, true); }
        void Pick_Click(object sender, System.Windows.RoutedEventArgs e) { Confirm(); }
        /// <summary>
        /// Closes with false without touching the Chosen properties.
        /// </summary>
        void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) { Hn.EndDialog(this, false); }
    }
}
