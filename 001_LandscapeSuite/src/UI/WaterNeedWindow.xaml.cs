using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Water Need — the library's Litres Per Day table is READ ONLY; this project's
    /// own values live in a column NEXT TO IT, empty by default and reading the
    /// library's figure until typed in (see <see cref="WaterNeed"/>). Beneath it: the
    /// two trees-and-shrubs heights, and where palms sit — the rulings are beside the
    /// table, never inside it.
    ///
    /// HEIGHT DEMONSTRATION
    /// A narrow strip to the right of the rulings shows the large-tree minimum height
    /// (the project's own figure when one is set, 8 m otherwise) against the large-shrub
    /// one (2 m otherwise). It is redrawn as a height box changes; a figure that does
    /// not read as a height draws the library's. The strip sits at a fixed 176 px.
    /// </summary>
    public partial class WaterNeedWindow : Window
    {
        private readonly List<WaterNeed.Rate> _lib;     // The Library's table — read only.
        private readonly bool _hadOwn;                  // This project carried numbers of its own on open.
        private readonly string _jobName;
        private readonly bool _hasJob;

        /// <summary>The greenbelt tier heights — the library's figure until the project's own is typed in. Blank = the library figure.</summary>
        private string _largeTree, _largeShrub;
        private bool _palmsInBeds;

        /// <summary>The plant-group boxes the user has typed IN, group key → [fromText, toText] — empty boxes are not here, they READ the library's table.</summary>
        private readonly Dictionary<string, string[]> _mine = new Dictionary<string, string[]>(StringComparer.Ordinal);
        private readonly string _start;
        private readonly Dictionary<string, string[]> _startMine = new Dictionary<string, string[]>(StringComparer.Ordinal);
        private Border _pic;            // The height-demonstration strip — drawn at Build, redrawn as a height box changes.
        private TextBlock _tableCount;  // "k of 8 groups this project's own" — right end of the coverage header, under the column name.
        private CloseGuard _guard;
        private bool _closed;
        private readonly string _treeStart, _shrubStart;
        private readonly bool _palmsStart;

        // The three dependency rulings — beside the table, never inside it. They
        // count in the close prompt as their own lines. (Palm placement has no drawing.)
        private const string TreeRule = "A tree is large from a mature height of";
        private const string ShrubRule = "A shrub is large from a mature height of";
        private const string PalmRule = "Palms stand";

        public WaterNeedWindow() : this(false) { }

        public WaterNeedWindow(bool forJob)
        {
            InitializeComponent();
            Hn.FitScreen(this);
            try { new System.Windows.Interop.WindowInteropHelper(this).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; }
            catch { /* no owner — the window still opens */ }

            _lib = WaterNeed.LibraryRates();
            Project current = null;
            try { current = Db.GetCurrentProject(); } catch { }
            _hasJob = current != null;
            // The project's Name is used first, then its Code, then "this project". This one label
            // appears in the title, headers and footer text.
            _jobName = current == null ? "" : (string.IsNullOrEmpty(current.Name) ? current.Code ?? "this project" : current.Name);

            if (_hasJob)
            {
                _hadOwn = WaterNeed.JobHasOwnRates();
                // Load what the project already keeps: groups whose own figure
                // DIFFERS from the library's go into the boxes; the rest stay
                // empty and READ the library.
                if (_hadOwn)
                    foreach (WaterNeed.Rate r in WaterNeed.Rates())
                    {
                        // A project row with no matching library key is skipped, because the table
                        // only lists library groups.
                        WaterNeed.Rate lib = WaterNeed.RateFor(r.Key, _lib);
                        if (lib != null && (Math.Abs(r.From - lib.From) > 1e-9 || Math.Abs(r.To - lib.To) > 1e-9))
                            _mine[r.Key] = new[] { r.From.ToString("R", CultureInfo.InvariantCulture), r.To.ToString("R", CultureInfo.InvariantCulture) };
                    }
                // A stored height that is blank, unparsable, zero or negative loads as "". The box
                // then reads the library's 8 m or 2 m.
                _largeTree = OwnHeight("pj_water_large_tree_m");
                _largeShrub = OwnHeight("pj_water_large_shrub_m");
            }
            else
            {
                _largeTree = "";
                _largeShrub = "";
            }
            _palmsInBeds = WaterNeed.PalmsInBeds();
            // The baseline for Dirty is taken after loading, so an untouched window is never
            // dirty. _startMine is a deep copy because Table writes into the arrays held in _mine.
            _start = Snapshot();
            // The arrays are copied rather than shared, because the ProjBox setters change _mine's
            // arrays in place. Sharing them would make every edit look like no change.
            foreach (var kv in _mine) _startMine[kv.Key] = new[] { kv.Value[0], kv.Value[1] };
            _treeStart = _largeTree; _shrubStart = _largeShrub; _palmsStart = _palmsInBeds;

            Title = "Water Need" + (_hasJob ? " · " + _jobName : "");
            Loaded += (a, b) => Build();
            // After close, ChangedNames returns an empty list, so the guard has nothing to list
            // once the window is gone.
            Closed += (a, b) => _closed = true;
            // Saving from the close prompt reports success only if Save_Click actually closed the
            // window. A validation failure leaves _closed false, and the close is refused.
            _guard = Hn.GuardClose(this, "Water Need", ChangedNames,
                () => { Save_Click(null, null); return _closed; }, null);
        }

        // ================================================================
        // The table's rows — what would be lost on Cancel, in words
        // ================================================================
        internal IList<string> ChangedNames()
        {
            var n = new List<string>();
            // With no project, after close, or with nothing changed, the list is empty. The guard
            // then has nothing to warn about.
            if (!_hasJob || _closed || !Dirty) return n;
            foreach (WaterNeed.Rate r in _lib)
            {
                string[] m; _mine.TryGetValue(r.Key, out m);
                string[] s; _startMine.TryGetValue(r.Key, out s);
                string f = m == null ? "" : m[0] ?? "", t = m == null ? "" : m[1] ?? "";
                string f0 = s == null ? "" : s[0] ?? "", t0 = s == null ? "" : s[1] ?? "";
                if (f != f0 || t != t0) n.Add(r.Label);
            }
            if ((_largeTree ?? "") != (_treeStart ?? "")) n.Add(TreeRule);
            if ((_largeShrub ?? "") != (_shrubStart ?? "")) n.Add(ShrubRule);
            if (_palmsInBeds != _palmsStart) n.Add(PalmRule);
            // The state is dirty, yet no row or ruling differs once blanks are normalised. This
            // happens when Snapshot sees what the per-row compare does not, such as a key gaining
            // an empty entry. One generic line is still listed, so the prompt is never empty while
            // dirty.
            if (n.Count == 0) n.Add(_jobName + "’s Column");
            return n;
        }

        // ================================================================
        // Brushes
        // ================================================================
        private Brush B(string key) { return (Brush)FindResource(key); }
        private static string Num(double v) { return v.ToString("0.#", CultureInfo.InvariantCulture); }

        /// <summary>The region the library table was printed for — read out of the table's source citation; blank if that changes shape.</summary>
        private static string Region()
        {
            string src = "Figure 6.d — Plants Water Need Table, IxvaZa (Egypt)";
            // Whatever sits between the last parentheses is returned, trimmed. If there is no such
            // pair, the result is "" and the headline omits "(for …)".
            int open = src.LastIndexOf('('), close = src.LastIndexOf(')');
            return open < 0 || close <= open ? "" : src.Substring(open + 1, close - open - 1).Trim();
        }

        private static string OwnHeight(string key)
        {
            try
            {
                double v;
                // A stored "7.50" comes back as "7.5" under the round-trip format. A stored 7.25 comes
                // back as "7.25", so the box shows the stored figure unrounded.
                return double.TryParse((Db.GetSetting(key) ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0
                    ? v.ToString("R", CultureInfo.InvariantCulture) : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Without a project, the library's height is always drawn, whatever _largeTree holds.
        /// </summary>
        private string TreeShown { get { return _hasJob && _largeTree != "" ? _largeTree : Num(8); } }
        private string ShrubShown { get { return _hasJob && _largeShrub != "" ? _largeShrub : Num(2); } }

        // ================================================================
        // Dirty
        // ================================================================
        private string Snapshot()
        {
            var k = new List<string>();
            // Entries with both boxes empty are skipped. Table adds an empty pair for every group
            // on Build, and that must not count as a change. Sorting makes the string independent
            // of dictionary order.
            foreach (KeyValuePair<string, string[]> kv in _mine)
                if (kv.Value[0].Length > 0 || kv.Value[1].Length > 0) k.Add(kv.Key + "=" + kv.Value[0] + "-" + kv.Value[1]);
            k.Sort(StringComparer.Ordinal);
            // The palm flag is part of the snapshot, so flipping the segmented choice alone marks
            // the window dirty.
            return string.Join(";", k.ToArray()) + "|" + _largeTree + "|" + _largeShrub + "|" + _palmsInBeds.ToString();
        }
        private bool Dirty { get { return Snapshot() != _start; } }
        private int OwnCount()
        {
            int n = 0;
            foreach (KeyValuePair<string, string[]> kv in _mine)
                if (kv.Value[0].Length > 0 || kv.Value[1].Length > 0) n++;
            return n;
        }

        private void Say(string s, string tone)
        {
            FootLine.Text = s ?? "";
            StateDot.Fill = B(tone == "bad" ? "HnDelta" : tone == "amber" ? "HnAmber" : "HnOk");
        }

        private void Foot()
        {
            if (!_hasJob)
            {
                Say("The library’s table · " + _lib.Count + " groups · open a project to give it numbers of its own", "ok");
                return;
            }
            int n = OwnCount();
            var named = new List<string>();
            foreach (WaterNeed.Rate r in _lib)
            {
                string[] m;
                if (_mine.TryGetValue(r.Key, out m) && (m[0].Length > 0 || m[1].Length > 0)) named.Add(r.Label);
            }
            string s = n == 0
                ? _jobName + " reads the library’s table"
                : (n <= 3 ? string.Join(" and ", named.ToArray()) + (n == 1 ? " is " : " are ") : n + " groups are ") + _jobName + "’s own";
            s += " · an empty box reads the library’s";
            if (Dirty) s += " · not saved";
            Say(s, Dirty ? "amber" : "ok");
            if (_tableCount != null) _tableCount.Text = n + " of " + _lib.Count + " groups this project’s own";
        }

        // ================================================================
        // The table
        // ================================================================
        private void Build()
        {
            string region = Region();
            HeadLine.Text = _hasJob
                ? "The library’s printed table" + (region.Length > 0 ? " (for " + region + ")" : "") + " is read only · type in " + _jobName + "’s column where this project differs"
                : "The library’s printed table" + (region.Length > 0 ? " (for " + region + ")" : "") + " · open a project to give it numbers of its own";
            ResetBtn.Visibility = _hasJob ? Visibility.Visible : Visibility.Collapsed;
            SaveBtn.Visibility = _hasJob ? Visibility.Visible : Visibility.Collapsed;
            SaveBtn.Content = "Save " + _jobName + "’s Numbers";
            CancelBtn.Content = _hasJob ? "Cancel" : "Close";

            Host.Children.Clear();
            UIElement table = Table();
            Border group = Hn.Group(this, "Litres Per Day", _hasJob ? "" : "the printed table · " + _lib.Count + " groups", null, table);
            Host.Children.Add(group);
            if (_hasJob) _tableCount = FindCount(group);   // The coverage number, under the column name.

            // The rulings sit BESIDE the table, never inside it.
            Host.Children.Add(Hn.Group(this, "Which Group a Plant Falls In", "your rulings — the table does not say", null, Rulings()));
            Foot();
        }

        /// <summary>The coverage number, put at the right end of the Litres Per Day header (the Hn.Group builder exposes no handle to it).</summary>
        private TextBlock FindCount(Border group)
        {
            try
            {
                // This depends on the layout Hn.Group builds: a Border holding a StackPanel whose
                // first child is a Border around a DockPanel. If that layout changes, the cast
                // fails, the count is simply left out, and Foot skips it while _tableCount is
                // null.
                var head = ((group.Child as StackPanel).Children[0] as Border).Child as DockPanel;
                var count = new TextBlock { FontSize = 11, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(count, Dock.Right);
                // The count is inserted at index 0 and docked right, so it sits at the far right,
                // ahead of the header's other children in dock order.
                head.Children.Insert(0, count);
                return count;
            }
            catch { return null; }
        }

        private UIElement Table()
        {
            var g = new Grid { Background = (Brush)FindResource("HnSunken") };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });                                 // group
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });                                  // library from – to
            if (_hasJob) { g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) }); g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) }); }
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });                                  // per
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });                 // note
            // The per and note columns shift by two when the project's From and To columns exist:
            // 4 and 5 with a project, 2 and 3 without.
            int perCol = _hasJob ? 4 : 2, noteCol = perCol + 1;

            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });                                       // super header
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });                                       // column header
            Head(g, 0, 1, "The Library’s", true, null, 1);
            // The project's name spans its two From and To columns in the super-header.
            if (_hasJob) Head(g, 0, 2, _jobName, false, "HnAmber", 2);
            Head(g, 1, 0, "Group", false, null, 1);
            Head(g, 1, 1, "From – To", true, null, 1);
            if (_hasJob) { Head(g, 1, 2, "From", true, null, 1); Head(g, 1, 3, "To", true, null, 1); }
            Head(g, 1, perCol, "Per", false, null, 1);
            Head(g, 1, noteCol, "Note", false, null, 1);

            foreach (WaterNeed.Rate r in _lib)
            {
                int row = g.RowDefinitions.Count;
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto, MinHeight = 26 });
                Cell(g, row, 0, new TextBlock { Text = r.Label, FontSize = 11.5, Foreground = B("HnInk"), VerticalAlignment = VerticalAlignment.Center }, true);
                Cell(g, row, 1, new TextBlock { Text = r.From == r.To ? Num(r.From) : Num(r.From) + " – " + Num(r.To), FontSize = 11.5, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right }, false);
                if (_hasJob)
                {
                    string[] m;
                    // Each group gets its own array on first Build. The closure below keeps
                    // writing into that same array, which is the one held in _mine. Reset clears
                    // _mine before rebuilding, so fresh arrays are created.
                    if (!_mine.TryGetValue(r.Key, out m)) _mine[r.Key] = m = new[] { "", "" };
                    string[] mm = m;
                    Cell(g, row, 2, ProjBox(Num(r.From), mm[0], v => { mm[0] = v; Foot(); }), false);
                    Cell(g, row, 3, ProjBox(Num(r.To), mm[1], v => { mm[1] = v; Foot(); }), false);
                }
                Cell(g, row, perCol, new TextBlock { Text = r.PerM2 ? "m²" : "plant", FontSize = 11, Foreground = B("HnInk2"), VerticalAlignment = VerticalAlignment.Center }, false);
                Cell(g, row, noteCol, new TextBlock { Text = r.Note ?? "", FontSize = 11, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3) }, false);
            }

            var stack = new StackPanel();
            stack.Children.Add(g);
            foreach (string note in WaterNeed.Footnotes)
                stack.Children.Add(new TextBlock { Text = note, FontSize = 11, Foreground = B("HnInk3"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 6, 8, 0) });
            stack.Children.Add(new TextBlock { Text = "", Height = 6 });
            return stack;
        }

        private void Head(Grid g, int row, int col, string text, bool right, string tone, int span)
        {
            var cell = new Border
            {
                BorderBrush = B("HnRowLine"),
                BorderThickness = new Thickness(0, 0, 0, row == 0 ? 0 : 1),
                Padding = new Thickness(8, 0, 8, 0),
                Child = new TextBlock
                {
                    Text = text, FontSize = 10, Foreground = B(tone ?? "HnInk3"), FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = row == 0 ? VerticalAlignment.Bottom : VerticalAlignment.Center,
                    TextAlignment = right ? TextAlignment.Right : TextAlignment.Left,
                    HorizontalAlignment = row == 0 && tone != null ? HorizontalAlignment.Center : right ? HorizontalAlignment.Right : HorizontalAlignment.Stretch,
                    TextTrimming = TextTrimming.CharacterEllipsis
                }
            };
            Grid.SetRow(cell, row); Grid.SetColumn(cell, col); Grid.SetColumnSpan(cell, span);
            g.Children.Add(cell);
        }

        private void Cell(Grid g, int row, int col, UIElement e, bool key)
        {
            var cell = new Border
            {
                Background = key ? B("HnKeyCell") : null,
                BorderBrush = B("HnRowLine"),
                BorderThickness = new Thickness(0, 0, key ? 1 : 0, 1),
                Padding = new Thickness(8, 0, 8, 0),
                Child = e
            };
            Grid.SetRow(cell, row); Grid.SetColumn(cell, col);
            g.Children.Add(cell);
        }

        /// <summary>Numbers only — typing lets digits and a single point through, pasting a non-negative figure; no input method.</summary>
        private static void NumbersOnly(TextBox tb)
        {
            tb.PreviewTextInput += (s, e) =>
            {
                foreach (char ch in e.Text)
                    if (!char.IsDigit(ch) && !(ch == '.' && tb.Text.IndexOf('.') < 0)) { e.Handled = true; return; }
            };
            DataObject.AddPastingHandler(tb, (s, e) =>
            {
                string t = e.DataObject.GetData(typeof(string)) as string;
                double d;
                // Paste accepts anything double.TryParse reads with Float style, exponents
                // included, such as "1e2". Save later reads it the same way.
                if (t == null || !double.TryParse(t.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) || d < 0) e.CancelCommand();
            });
            System.Windows.Input.InputMethod.SetIsInputMethodEnabled(tb, false);
        }

        /// <summary>A project figure box — typing into it writes the project's own value, and emptying it restores the library's. Shows the library's value grey while empty and unfocused.</summary>
        private TextBox ProjBox(string libText, string mine, Action<string> set)
        {
            var tb = new TextBox
            {
                Height = 20, Padding = new Thickness(4, 0, 4, 0), TextAlignment = TextAlignment.Right,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = (Brush)FindResource("HnSunken"), BorderThickness = new Thickness(1),
                CaretBrush = B("HnInk"), VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "The library says " + libText + " · empty reads it; type this project's own"
            };
            NumbersOnly(tb);
            string cur = mine ?? "";
            bool showingLib = false;
            Action paint = () =>
            {
                double d;
                // A negative number or NaN counts as bad. Pasting rejects negatives, and typing
                // allows no minus sign.
                bool bad = cur.Length > 0 && (!double.TryParse(cur, NumberStyles.Float, CultureInfo.InvariantCulture, out d) || !(d >= 0));
                tb.Foreground = B(cur.Length > 0 ? "HnAmber" : "HnInk");
                tb.BorderBrush = B(bad ? "HnDelta" : cur.Length > 0 ? "HnAmber" : "HnEdge2");
            };
            Action showLib = () =>
            {
                // The grey library figure only shows in an empty box without focus. A typed value
                // is never replaced.
                if (tb.IsKeyboardFocusWithin || cur.Length > 0) return;
                showingLib = true;
                // Setting Text here fires TextChanged. showingLib is set first so the handler
                // ignores it and the library's text never becomes the project's value.
                tb.Text = libText;
                tb.Foreground = B("HnInkOff");
                tb.BorderBrush = B("HnEdge2");
            };
            tb.Text = cur;
            paint();
            tb.TextChanged += (a, b) => { if (showingLib) return; cur = (tb.Text ?? "").Trim(); paint(); set(cur); };
            // On focus the grey placeholder is cleared before typing. While showingLib is true,
            // the box's text is not the project's value.
            tb.GotKeyboardFocus += (a, b) => { if (!showingLib) return; showingLib = false; tb.Text = ""; paint(); };
            tb.LostKeyboardFocus += (a, b) => showLib();
            showLib();
            return tb;
        }

        /// <summary>The rulings' panel — a heading row, the two greenbelt tiers with the library's height and this project's own box beside it, then the palm choice; to the right, the height demonstration strip.</summary>
        private UIElement Rulings()
        {
            var panel = new Grid();
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(176) });   // The strip.
            var rows = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };

            // Heading: "The Library's" over the library column, then the project's own name over the own column — the same columns as the rows below.
            var head = new Grid { Height = 20 };
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });                 // rule labels
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });                                   // library value
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_hasJob ? 170 : 0) });                    // project control
            var libHead = new TextBlock { Text = "The Library’s", FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = B("HnInk3"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };
            Grid.SetColumn(libHead, 1); head.Children.Add(libHead);
            if (_hasJob)
            {
                var jobHead = new TextBlock { Text = _jobName, FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = B("HnAmber"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                Grid.SetColumn(jobHead, 2); head.Children.Add(jobHead);
            }
            rows.Children.Add(head);
            rows.Children.Add(Rule(TreeRule, Num(8) + " m",
                _hasJob ? HeightCell(Num(8), _largeTree, v => { _largeTree = v; Foot(); RedrawCuts(); })
                        : null, true));
            rows.Children.Add(Rule(ShrubRule, Num(2) + " m",
                _hasJob ? HeightCell(Num(2), _largeShrub, v => { _largeShrub = v; Foot(); RedrawCuts(); })
                        : null, true));
            UIElement palmsCtrl = null;
            if (_hasJob)
            {
                var seg = Hn.Seg(this, new[] { "In Planted Beds", "Alone" }, _palmsInBeds ? 0 : 1, i => { _palmsInBeds = (i == 0); Foot(); });
                seg.Margin = new Thickness(0);
                seg.Width = 152;
                palmsCtrl = seg;
            }
            rows.Children.Add(Rule(_hasJob ? PalmRule : PalmRule + " · a project’s ruling", "—", palmsCtrl, false));
            Grid.SetColumn(rows, 0); panel.Children.Add(rows);

            // The demonstration strip.
            _pic = new Border
            {
                BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(1, 0, 0, 0),
                Padding = new Thickness(8, 6, 8, 6),
                Child = Cuts(false), VerticalAlignment = VerticalAlignment.Stretch
            };
            Grid.SetColumn(_pic, 1); panel.Children.Add(_pic);
            return panel;
        }

        /// <summary>A height box for one Large tier, the library's value shown until typed, with a literal "m" unit.</summary>
        private UIElement HeightCell(string libText, string mine, Action<string> set)
        {
            var tb = ProjBox(libText, mine, set);     // project boxes always amber; placeholder is the library value
            tb.Width = 52;
            tb.HorizontalAlignment = HorizontalAlignment.Center;
            return new StackPanel
            {
                Orientation = Orientation.Horizontal, Width = 152, HorizontalAlignment = HorizontalAlignment.Center,
                Children = { new Border { Width = 50 }, tb,
                             new TextBlock { Text = "m", FontSize = 11, Foreground = B("HnInk3"), Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center } }
            };
        }

        /// <summary>The height strip, repainted — each change in a height box redraws it from the figures as typed.</summary>
        private void RedrawCuts()
        {
            if (_pic != null) _pic.Child = Cuts(false);
        }

        private UIElement Rule(string key, string lib, UIElement mine, bool line)
        {
            var g = new Grid { Height = 27 };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });                 // rule
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });                                   // library value
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_hasJob ? 170 : 0) });                    // project control
            var rule = new TextBlock { Text = key, FontSize = 12, Foreground = B("HnInk2"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(rule, 0); g.Children.Add(rule);
            var libVal = new TextBlock { Text = lib, FontSize = 11.5, Foreground = B("HnInk3"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };
            Grid.SetColumn(libVal, 1); g.Children.Add(libVal);
            if (mine != null)
            {
                var holder = new Border { Child = mine, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(holder, _hasJob ? 2 : 1); g.Children.Add(holder);
            }
            return new Border { BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(0, 0, 0, line ? 1 : 0), Child = g };
        }

        // ================================================================
        // The strip beside the rules — one drawing on a 160 × 76 canvas, ground at 66,
        // 5 px to the metre: a standing figure for scale, the tree height as a dashed
        // line over two trees, the shrub height as a dashed line over two shrubs.
        // ================================================================

        /// <summary>The Large tiers' heights drawn — each dashed line with its figure beside it; heights beyond the strip are held at its edges.</summary>
        private UIElement Cuts(bool dim)
        {
            double tree = HeightOf(TreeShown, 8), shrub = HeightOf(ShrubShown, 2);
            // 5 px to the metre from ground y = 66. An 8 m tree gives 66 - 40 = 26. A 2 m shrub
            // gives 56. The tree line is held between y 16 and 52, which is about 10 m down to 2.8
            // m. The shrub line is held between 30 and 60, which is 7.2 m down to 1.2 m. Very
            // large or small figures therefore draw at the edge.
            double ty = Clamp(66 - tree * 5, 16, 52), sy = Clamp(66 - shrub * 5, 30, 60);
            var c = new Canvas { Width = 160, Height = 76, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Brush ink = B(dim ? "HnInkOff" : "HnInk3"),
                  amber = dim ? new SolidColorBrush(Color.FromRgb(122, 106, 58)) : B("HnAmber"),
                  fol = B(dim ? "HnInkOff" : "HnInk2");
            var ci = CultureInfo.InvariantCulture;
            c.Children.Add(new Line { X1 = 2, Y1 = 66, X2 = 158, Y2 = 66, Stroke = ink, StrokeThickness = 1.2 });   // ground
            c.Children.Add(Stroke("M9.8,57 a2.2,2.2 0 1 0 4.4,0 a2.2,2.2 0 1 0 -4.4,0 M12,59.5 V66 M9.8,62 H14.2", fol, 1.2));   // standing figure
            c.Children.Add(Dashed(24, ty, 90, ty, amber));
            c.Children.Add(Word(Metres(tree) + " m", 92, ty - 3, amber));
            // The crowns follow the tree line but stay inside the canvas. The small crown sits 13
            // px below the line and no lower than 58. The large one sits 3 px above it and no
            // higher than 12.
            c.Children.Add(Tree(40, Math.Min(ty + 13, 58), 7, ink, ci));
            c.Children.Add(Tree(72, Math.Max(ty - 3, 12), 11, ink, ci));
            c.Children.Add(Dashed(100, sy, 152, sy, amber));
            c.Children.Add(Word(Metres(shrub) + " m", 140, sy - 10, amber));
            // The shrub dome heights come from the shrub line. For sy = 56, the heights are 6 and
            // 16 px, held at no less than 3 and 8.
            c.Children.Add(Shrub(104, 18, Math.Max(66 - (sy + 4), 3), ink, ci));
            c.Children.Add(Shrub(126, 24, Math.Max(66 - (sy - 6), 8), ink, ci));
            return c;
        }

        /// <summary>A number the library or a project wrote, reduced to its figure; the fallback when the text is blank or not a reading.</summary>
        private static double HeightOf(string text, double fallback)
        {
            double h;
            // Zero, a negative or unreadable text falls back to the library height. The strip
            // therefore always draws a figure, even while a box is invalid.
            return double.TryParse((text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out h) && h > 0 ? h : fallback;
        }

        private static double Clamp(double v, double lo, double hi) { return v < lo ? lo : v > hi ? hi : v; }
        private static string Metres(double v) { return v.ToString("0.#", CultureInfo.InvariantCulture); }

        /// <summary>A tree: a trunk up from the ground, a round crown of radius r centred at cy.</summary>
        private static Path Tree(double x, double cy, double r, Brush ink, CultureInfo ci)
        {
            return Stroke(string.Format(ci, "M{0},66 V{1} M{2},{3} a{4},{4} 0 1 0 {5},0 a{4},{4} 0 1 0 -{5},0",
                x, cy + r, x - r, cy, r, 2 * r), ink, 1.4);
        }

        /// <summary>A shrub: a dome w wide and h high standing on the ground.</summary>
        private static Path Shrub(double x, double w, double h, Brush ink, CultureInfo ci)
        {
            return Stroke(string.Format(ci, "M{0},66 c0,-{1} {2},-{3} {4},-{3} s{4},{5} {4},{3} Z",
                x, h * 0.7, w * 0.45, h, w / 2, h * 0.3), ink, 1.4);
        }

        private static Path Stroke(string data, Brush ink, double w)
        {
            return new Path
            {
                Data = Geometry.Parse(data), Stroke = ink, StrokeThickness = w,
                StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
            };
        }

        private static Line Dashed(double x1, double y1, double x2, double y2, Brush ink)
        {
            return new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = ink, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 2.5, 2.5 } };
        }

        private static TextBlock Word(string text, double x, double y, Brush ink)
        {
            var t = new TextBlock { Text = text, FontFamily = new FontFamily("Consolas"), FontSize = 8, Foreground = ink };
            Canvas.SetLeft(t, x);
            Canvas.SetTop(t, y);
            return t;
        }

        // ================================================================
        // Save / Cancel
        // ================================================================
        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            if (!_hasJob) return;
            // Reset only clears the edits in memory and rebuilds. Nothing is written until Save,
            // and Cancel keeps the stored figures. The palm choice is not reset.
            _mine.Clear();
            _largeTree = "";
            _largeShrub = "";
            Build();
            Say("Library values back in " + _jobName + "’s column · Save to keep them, Cancel to leave everything as it was", "amber");
        }

        private static bool Read(string text, out double d)
        {
            return double.TryParse((text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d >= 0;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Without a project there is nothing to save, so Save just closes the window.
            if (!_hasJob) { Hn.CloseQuietly(this); return; }

            // The greenbelt heights: each blank (library) or a positive number — parsed up front, before anything is written.
            double treeM = 0, shrubM = 0;
            // Both heights are checked before any write, so a bad figure leaves the stored
            // settings untouched. Read accepts zero, so the explicit <= 0 test rejects it. A blank
            // box passes and is saved as "", which means the library's figure.
            if ((_largeTree != "" && (!Read(_largeTree, out treeM) || treeM <= 0)) || (_largeShrub != "" && (!Read(_largeShrub, out shrubM) || shrubM <= 0)))
            { Say("The two heights must be numbers in metres.", "bad"); return; }

            // The group boxes first — validate every group BEFORE anything is written.
            var rates = new List<WaterNeed.Rate>();
            bool tableDiffers = false;
            foreach (WaterNeed.Rate r in _lib)
            {
                // Start from a copy of the library row, so a box left empty keeps the library's
                // figure. Only typed boxes overwrite From or To. The 1e-9 test below then tells
                // whether anything really moved.
                WaterNeed.Rate made = r.Copy();
                string[] m;
                if (_mine.TryGetValue(r.Key, out m))
                {
                    double v;
                    if (m[0].Length > 0) { if (!Read(m[0], out v)) { Say(r.Label + ": the From box is not a number.", "bad"); return; } made.From = v; }
                    if (m[1].Length > 0) { if (!Read(m[1], out v)) { Say(r.Label + ": the To box is not a number.", "bad"); return; } made.To = v; }
                }
                // This check runs on the merged row, so one typed box is weighed against the
                // library's other end. Typing only From = 12 against a library 5 – 10 fails here,
                // because To stays 10.
                if (made.To < made.From) { Say(r.Label + ": To is below From.", "bad"); return; }
                // Any group that ends up off the library's figures makes the whole table the
                // project's own. SaveJobRates then receives every group, unchanged ones included.
                if (Math.Abs(made.From - r.From) > 1e-9 || Math.Abs(made.To - r.To) > 1e-9) tableDiffers = true;
                rates.Add(made);
            }

            try
            {
                // The group figures: the project's own rows when any group differs from the library.
                if (tableDiffers) WaterNeed.SaveJobRates(rates);
                else if (_hadOwn) WaterNeed.DropJobRates();          // every group back on the library's table → the project's own rows go

                // The two heights and the palm placement.
                Db.SetSetting("pj_water_large_tree_m", _largeTree == "" ? "" : treeM.ToString("0.###", CultureInfo.InvariantCulture));
                Db.SetSetting("pj_water_large_shrub_m", _largeShrub == "" ? "" : shrubM.ToString("0.###", CultureInfo.InvariantCulture));
                Db.SetSetting("pj_water_palms_beds", _palmsInBeds ? "1" : "0");

                // The guard is released before the window ends, so closing after a save does not
                // raise the unsaved-changes prompt.
                if (_guard != null) _guard.Release();
                Hn.EndDialog(this, true);
            }
            catch (System.Exception ex)
            {
                Fault.Note("WaterNeedWindow — save", ex);
                Say("Not saved — " + ex.Message, "bad");
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { Hn.CloseQuietly(this); }
    }
}
