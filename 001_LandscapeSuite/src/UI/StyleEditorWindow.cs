/*
 * Edits one presentation style record, called a hand, in a WPF window. `Open` keeps two clones of
 * the record: `_src` is the baseline and `_working` receives every edit. `Paint` builds the Inks,
 * Plants or Ground stack of controls for the chosen tab, and each control writes straight into the
 * working copy. After each edit the window redraws a preview scene and a guide strip, and compares
 * `_working` with `_src` to mark changed rows and write the footer. `Save_Click` then makes the
 * working copy the new baseline. `Open` must run before `BuildTabs` and `Paint`, and `Paint`
 * refills `_guides` and `_keyOf`, which `ShowGuide`, `MarkChanged` and `GlowChanged` read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Presentation;

namespace LandscapeSuite.UI
{
    public partial class StyleEditorWindow : Window
    {
        /// <summary>
        /// Knob key to a pair: element 0 is the label used on rows, guides and change lists, and
        /// element 1 is the explanation shown in the guide line.
        /// </summary>
        private static readonly Dictionary<string, string[]> KNOB = new Dictionary<string, string[]>
        {
            {"mixToPaper", new[]{"Toward Paper","every colour leans to the paper — 0 the plant's own colour, 1 the paper itself"}},
            {"desaturate", new[]{"Greyness","0 the leaf colour as it is, 1 no colour left"}},
            {"toneK", new[]{"Lightness","below 1 darker, above 1 lighter — the same for every ink"}},
            {"bloomMix", new[]{"Bloom","how loud the flowers are on a crown in bloom — 0 none, 1 solid colour"}},
            {"edgeK", new[]{"Rim","the outline against the fill — 1 the fill's own colour, 0.3 near black"}}
        };
        /// <summary>
        /// Guide text for each option row, keyed by row key. The same keys are passed to
        /// `PresSwatch.Set` and `RowStrip`.
        /// </summary>
        private static readonly Dictionary<string, string> ROWWORD = new Dictionary<string, string>
        {
            {"outline","the crown's outline — Drawn the species' form with its lobes · Circle a plain circle; wobble and the rest ride on either"},
            {"fill","the crown's fill — Flat one colour · Wash lighter on the sun side · Loose the wash as its own blob, off the ink line · None paper, the outline only"},
            {"edge","the crown's rim — None · Thin a darker line of the fill · Thick the hand's line"},
            {"inside","inside the crown — Branches fork and taper · Spokes straight lines shooting past the rim · Lobes inner contours · Scribble a hatch on the shade side"},
            {"centre","the mark at the trunk — Plus · Dot · None"},
            {"small","groundcover drawn as Plants — Circles a tone disc each · Symbols a circle and its centre"},
            {"shadow","the cast shadow — Soft three transparencies · Hard one solid · Hatched lines · None"},
            {"labels","the label on every crown — None · Bubbles the code in its ring · Codes the code alone · Names the species name"},
            {"splotch","foliage clusters — small darker lobes, most on the shade side"},
            {"half","the shade side — a transparent solid over the half away from the sun"},
            {"scallop","shrub outlines with deeper lobes"},
            {"wobble","a hand's tremor on every outline — 0 a clean curve, 0.08 loose; geometry: the definitions redraw once"},
            {"bed","the tone under a planted bed — Wash the bed ink · Soft half-way to the ground · None the ground itself"},
            {"lawnTex","a texture on the lawn — Tufts short strokes · Dots stipple · None"},
            {"pen","the pen every line plots with — Fine hairlines in a soft grey · Normal · Heavy · Marker thick and black; paper millimetres, seen on paper (Model shows weights only with LWDISPLAY on)"}
        };
        /// <summary>
        /// Display names for rows whose label differs from the row key. Every other row falls back
        /// to `PresSwatch.Tc(row)`.
        /// </summary>
        private static readonly Dictionary<string, string> ROWNAME = new Dictionary<string, string>
        {
            {"half","Dark Half"}, {"small","Groundcover"}, {"lawnTex","Lawn Texture"}, {"scallop","Scallop Shrubs"},
            {"splotch","Foliage Clusters"}, {"pen","Pen"}, {"bed","Bed"}, {"wobble","Wobble × r"}
        };
        /// <summary>
        /// Kind passed to `RowStrip` for each option row. `Opt` and `Tick` index it directly, so
        /// every row they build needs an entry here.
        /// </summary>
        private static readonly Dictionary<string, string> ROWKIND = new Dictionary<string, string>
        {
            {"pen","line"}, {"outline","tree"}, {"fill","tree"}, {"edge","tree"}, {"inside","tree"}, {"centre","tree"},
            {"small","gc"}, {"shadow","tree"}, {"labels","labels"}, {"splotch","tree"}, {"half","tree"},
            {"scallop","shrub"}, {"wobble","tree"}, {"bed","bed"}, {"lawnTex","lawn"}
        };
        /// <summary>
        /// Short text shown beside each ink's hex value.
        /// </summary>
        private static readonly Dictionary<string, string> INKWORDS = new Dictionary<string, string>
        {
            {"paper","the sheet"}, {"ground","under everything"}, {"bed","the tone under a planted bed"},
            {"shadow","the cast shadows"}, {"line","every outline"}, {"text","labels"}, {"night","the ground after dark"}
        };
        /// <summary>
        /// Fixes both the order of the ink rows and the inks compared by `ChangedRows`.
        /// </summary>
        private static readonly string[] InksShown = { "paper", "ground", "bed", "shadow", "line", "text", "night" };
        /// <summary>
        /// Maps the display names produced by `ChangedRows` back to row keys for `MarkChanged`. A
        /// name missing here, and not a knob or ink label, leaves its row unmarked.
        /// </summary>
        private static readonly Dictionary<string, string> RowOfName = new Dictionary<string, string>
        {
            {"Outline","outline"},{"Fill","fill"},{"Edge","edge"},{"Inside","inside"},{"Centre","centre"},
            {"Wobble","wobble"},{"Foliage Clusters","splotch"},{"Dark Half","half"},{"Scallop Shrubs","scallop"},
            {"Shadow","shadow"},{"Groundcover","small"},{"Labels","labels"},{"Pen","pen"},{"Bed","bed"},{"Lawn Texture","lawnTex"}
        };
        /// <summary>
        /// Per-row data for the guide strip. `Opts` and `Cur` are the option values and the
        /// selected index; `Kind` and `Word` come from `ROWKIND` and `ROWWORD`. `Knob` rows use the
        /// `Lo`..`Hi` range instead of options.
        /// </summary>
        private sealed class Guide
        {
            public string[] Opts;
            public int Cur;
            public string Kind;
            public string Word;
            public bool Knob;
            public double Lo, Hi;
        }

        /// <summary>Raised with the saved record.</summary>
        public Action<PresRecord> Saved;

        /// <summary>
        /// `_src` is the baseline that changes are measured against: the opened record, or the copy
        /// taken at the last save.
        /// </summary>
        private PresRecord _src;
        private PresRecord _working;
        /// <summary>
        /// True until a new hand has been saved once. It governs key assignment, footer wording and
        /// close handling.
        /// </summary>
        private bool _new;
        private string _tab = "plants";
        /// <summary>
        /// Last row whose guide was shown. It survives a repaint within the same tab and is cleared
        /// on a tab switch.
        /// </summary>
        private string _guideRow;
        /// <summary>
        /// Both maps are refilled by every `Paint`. `_guides` holds the rows that have a guide
        /// strip; `_keyOf` maps each row key to its label `TextBlock`.
        /// </summary>
        private readonly Dictionary<string, Guide> _guides = new Dictionary<string, Guide>(StringComparer.Ordinal);
        private readonly Dictionary<string, TextBlock> _keyOf = new Dictionary<string, TextBlock>(StringComparer.Ordinal);

        /// <summary>
        /// Returns the baseline, not the working edits, so unsaved changes are not visible here.
        /// </summary>
        public PresRecord Record { get { return _src; } }

        /// <summary>
        /// Writes the footer line; `amber` marks unsaved or problem states, otherwise the dot uses
        /// `HnOk`.
        /// </summary>
        public void Say(string text, bool amber)
        {
            FootLine.Text = text;
            FootDot.Fill = Hn.Br(this, amber ? "HnAmber" : "HnOk");
        }

        public StyleEditorWindow(PresRecord record, bool asNew)
        {
            InitializeComponent();
            Hn.FitScreen(this);
            try
            {
                // Ties the window to the AutoCAD main window. Any failure is ignored and the
                // window simply opens unowned.
                new System.Windows.Interop.WindowInteropHelper(this).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
            }
            catch
            {
            }
            // A null record falls back to the shipped "pencil" hand.
            Open(record ?? PresRecord.ShippedByKey("pencil"), asNew);
            NameBox.TextChanged += (a, b) =>
            {
                // This guard is needed because TextChanged also fires when Open sets NameBox.Text,
                // and that can happen before _working exists.
                if (_working == null)
                {
                    return;
                }
                _working.Name = NameBox.Text;
                Changed();
            };
            // The first callback lists the changed rows, or none when nothing is open. The second
            // saves, then reports success only when the hand is no longer new and no differences
            // remain. `Glow` receives the rows currently marked as changed.
            Hn.GuardClose(this, "Style Editor",
                () => _working == null || _src == null ? new List<string>() : ChangedRows(),
                () => { Save_Click(null, null); return !_new && !Dirty(); }, null)
              .Glow(() => GlowChanged());
            // Building the stacks waits for `Loaded`. `Changed` runs after `Paint` because `Paint`
            // marks labels but does not write the footer.
            Loaded += (a, b) =>
            {
                try
                {
                    BuildTabs();
                    Paint();
                    Changed();
                    if (_new)
                    {
                        NameBox.Focus();
                        NameBox.SelectAll();
                    }
                }
                catch (Exception ex)
                {
                    Fault.Note("StyleEditorWindow load", ex);
                }
            };
            // Collects every row's guide text plus each knob's explanation and hands them to
            // `NeverGrow.Text` along with `GuideLine`.
            NeverGrow.Hold(this, () =>
            {
                var words = new List<string>(ROWWORD.Values);
                foreach (var k in KNOB.Values)
                {
                    words.Add(k[1]);
                }
                NeverGrow.Text(GuideLine, words);
            });
        }

        /// <summary>Load another hand into the open window.</summary>
        public void SetRecord(PresRecord r, bool asNew)
        {
            if (r == null)
            {
                return;
            }
            // Unsaved edits need confirmation first; declining keeps the current record and window
            // untouched.
            if (Dirty() && !AskDrop("open " + r.Name))
            {
                return;
            }
            // Unlike the constructor path, this rebuilds the tabs and stacks immediately because
            // the window is already loaded.
            Open(r, asNew);
            BuildTabs();
            Paint();
            Changed();
            if (_new)
            {
                NameBox.Focus();
                NameBox.SelectAll();
            }
        }

        /// <summary>
        /// Parses with the invariant culture, so ".7" reads as 0.7 in any locale. Unparseable text
        /// yields 0.
        /// </summary>
        private static double D(string s)
        {
            double v;
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        /// <summary>
        /// At most two decimals, for example 1.4 gives "1.4" and 0.3333 gives "0.33". `ChangedRows`
        /// compares knobs through this, so differences hidden by that rounding do not count as
        /// changes.
        /// </summary>
        private static string Nd(double v)
        {
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Index of the value closest to `v`; ties keep the earlier index because the comparison is
        /// strict. Example with values 0, .02, .045, .08 and v = 0.03: the distances are 0.03,
        /// 0.01, 0.015 and 0.05, so the result is 1. An empty array returns 0.
        /// </summary>
        private static int Nearest(string[] vals, double v)
        {
            int best = 0;
            for (int i = 0; i < vals.Length; i++)
            {
                if (Math.Abs(D(vals[i]) - v) < Math.Abs(D(vals[best]) - v))
                {
                    best = i;
                }
            }
            return best;
        }

        // ── one record in hand ──────────────────────────────────────────────

        private void Open(PresRecord r, bool asNew)
        {
            // Records that are not `Office` cannot be edited in place, so opening one always
            // starts a new copy.
            _new = asNew || !r.Office;
            _src = r.Clone();
            _working = r.Clone();
            if (_new)
            {
                _working.Key = "";
                _working.Office = true;
                // `From` points at a shipped hand. A copy of an office hand inherits its source
                // (or "pencil" when that is empty), while a copy of a shipped hand points at that
                // hand's key.
                _working.From = r.Office ? (string.IsNullOrEmpty(r.From) ? "pencil" : r.From) : r.Key;
                // Strips an existing "Project " prefix before re-adding it. "Project Ink" stays
                // "Project Ink" and, once taken, becomes "Project Ink 2"; a shipped "Pencil"
                // becomes "Project Pencil".
                _working.Name = FreeName("Project " + (r.Office ? r.Name.Replace("Project ", "") : r.Name));
                // Resetting the baseline to the fresh copy makes a new hand start with nothing
                // changed; the footer still flags it as unsaved through `_new`.
                _src = _working.Clone();
            }
            // Setting the text raises `NameBox.TextChanged`. Once the handler is attached, that
            // reassigns the same name and refreshes the footer.
            NameBox.Text = _working.Name;
            var from = PresRecord.ShippedByKey(_working.From);
            FromLine.Text = (from != null ? "from " + from.Name : "") + (_new ? (from != null ? " · " : "") + "new" : "");
            Title = "Style Editor — " + _working.Name;
        }

        /// <summary>
        /// Compares names case-insensitively against every record and tries suffixes 2 through 99.
        /// If all of those are taken, `want` comes back as given and the duplicate check in
        /// `Save_Click` decides.
        /// </summary>
        private static string FreeName(string want)
        {
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in PresRecord.All())
            {
                taken.Add(r.Name);
            }
            if (!taken.Contains(want))
            {
                return want;
            }
            for (int n = 2; n < 100; n++)
            {
                if (!taken.Contains(want + " " + n))
                {
                    return want + " " + n;
                }
            }
            return want;
        }

        private void BuildTabs()
        {
            // The pills are rebuilt rather than toggled, so `IsChecked` always reflects `_tab`.
            Tabs.Children.Clear();
            foreach (var t in new[] { new[] { "inks", "Inks" }, new[] { "plants", "Plants" }, new[] { "ground", "Ground" } })
            {
                var key = t[0];
                var pill = new ToggleButton
                {
                    Content = t[1],
                    Style = (Style)FindResource("PwPill"),
                    IsChecked = key == _tab,
                    Margin = new Thickness(0, 0, key == "ground" ? 0 : 2, 0)
                };
                pill.Click += (a, b) =>
                {
                    _tab = key;
                    // Clearing the remembered row makes the new tab open on its first row's guide.
                    _guideRow = null;
                    BuildTabs();
                    Paint();
                };
                Tabs.Children.Add(pill);
            }
        }

        // ── the three stacks (Inks · Plants · Ground) ───────────────────────

        private void Paint()
        {
            // Clearing the registries before building matters: `Opt`, `Tick`, `Row` and the knob
            // loop re-register each row, and stale entries would keep old labels and guides.
            Col.Children.Clear();
            _guides.Clear();
            _keyOf.Clear();
            string firstRow = null;
            // The handlers capture this instance. If Open later swaps _working, Paint is run again, so
            // old closures are never left live in the window.
            var st = _working;
            if (_tab == "inks")
            {
                var inkRows = new List<UIElement>();
                foreach (var k in InksShown)
                {
                    inkRows.Add(InkRow(k));
                }
                Col.Children.Add(Grp(true, "The Hand's Inks",
                    "its paper and its pens; plant colours come from the Presentation Palette", inkRows.ToArray()));
                var knobRows = new List<UIElement>();
                // Each entry is a knob key with its low and high bounds as invariant strings. The
                // slider covers that range in steps of 0.05.
                foreach (var kv in new[] { new[] { "mixToPaper", "0", "1" }, new[] { "desaturate", "0", "1" },
                                           new[] { "toneK", ".7", "1.4" }, new[] { "bloomMix", "0", "1" }, new[] { "edgeK", ".3", "1" } })
                {
                    var key = kv[0];
                    var lo = D(kv[1]);
                    var hi = D(kv[2]);
                    // The guide entry is registered before `Row` is built because `Row` reads
                    // `_guides` to decide whether the row gets a hand cursor.
                    _guides[key] = new Guide { Knob = true, Lo = lo, Hi = hi, Word = KNOB[key][1] };
                    if (firstRow == null)
                    {
                        firstRow = key;
                    }
                    knobRows.Add(Row(key, KNOB[key][0], Slider(st.Knob(key), lo, hi, 0.05, v =>
                    {
                        st.SetKnob(key, v);
                        Changed();
                        ShowGuide(key);
                    })));
                }
                Col.Children.Add(Grp(false, "The Five Knobs", "how every plant colour reaches the paper", knobRows.ToArray()));
            }
            else if (_tab == "plants")
            {
                // The wobble guide shows four fixed levels while the slider moves in steps of
                // 0.005. `Nearest` picks which level the guide highlights.
                var wobVals = new[] { "0", ".02", ".045", ".08" };
                _guides["wobble"] = new Guide { Opts = wobVals, Cur = Nearest(wobVals, st.Wobble), Kind = "tree", Word = ROWWORD["wobble"] };
                Col.Children.Add(Grp(true, "Crowns", "how a tree or a shrub is drawn",
                    Opt("outline", new[] { "drawn", "circle" }, st.Outline),
                    Opt("fill", new[] { "flat", "wash", "loose", "none" }, st.Fill),
                    Opt("edge", new[] { "none", "thin", "thick" }, st.Edge),
                    Opt("inside", new[] { "none", "branches", "spokes", "lobes", "scribble" }, st.Inside),
                    Opt("centre", new[] { "none", "plus", "dot" }, st.Centre),
                    Row("wobble", ROWNAME["wobble"], Slider(st.Wobble, 0, 0.08, 0.005, v =>
                    {
                        st.Wobble = v;
                        _guides["wobble"].Cur = Nearest(wobVals, v);
                        Changed();
                        ShowGuide("wobble");
                    }))));
                Col.Children.Add(Grp(false, "On the Crown", null,
                    Tick("splotch", st.Splotch), Tick("half", st.Half), Tick("scallop", st.Scallop)));
                // "leaders" is offered only when the record already uses it, so it can be kept but
                // not newly chosen.
                var lb = st.Labels == "leaders" ? new[] { "none", "bubbles", "codes", "leaders", "names" } : new[] { "none", "bubbles", "codes", "names" };
                Col.Children.Add(Grp(false, "Around the Plants", null,
                    Opt("shadow", new[] { "none", "soft", "hard", "hatched" }, st.ShadowKind),
                    Opt("small", new[] { "circles", "symbols" }, st.Small),
                    Opt("labels", lb, st.Labels)));
                Col.Children.Add(Grp(false, "Pen", "paper millimetres, seen on paper",
                    Opt("pen", new[] { "fine", "normal", "heavy", "marker" }, PresSwatch.PenOf(st))));
                firstRow = "outline";
            }
            else
            {
                Col.Children.Add(Grp(true, "The Ground", null,
                    Opt("bed", new[] { "wash", "soft", "none" }, st.BedTone),
                    Opt("lawnTex", new[] { "none", "tufts", "dots" }, st.LawnTex)));
                firstRow = "bed";
            }
            PaintPreview();
            // Keeps the previously shown guide if that row exists in this tab; otherwise shows the
            // tab's first row.
            ShowGuide(_guideRow != null && _guides.ContainsKey(_guideRow) ? _guideRow : firstRow);
            // Runs after every row is registered in `_keyOf`, so rebuilt labels regain their
            // changed mark.
            MarkChanged();
        }

        /// <summary>A segmented button group.</summary>
        private UIElement Opt(string row, string[] vals, string cur)
        {
            var st = _working;
            // `ci` is -1 when the current value is not among the options. No pill is checked then,
            // while the guide falls back to index 0.
            var ci = Math.Max(-1, Array.IndexOf(vals, cur));
            _guides[row] = new Guide { Opts = vals, Cur = Math.Max(0, ci), Kind = ROWKIND[row], Word = ROWWORD[row] };
            var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
            for (int i = 0; i < vals.Length; i++)
            {
                int idx = i;
                var pill = new ToggleButton
                {
                    Content = PresSwatch.Tc(vals[i]),
                    Style = (Style)FindResource("PwPill"),
                    IsChecked = i == ci,
                    Margin = new Thickness(0, 0, 2, 2)
                };
                pill.Click += (a, b) =>
                {
                    // The row key doubles as the setting name passed to `PresSwatch.Set`.
                    PresSwatch.Set(st, row, vals[idx]);
                    _guides[row].Cur = idx;
                    // Toggle buttons do not exclude each other, so the siblings are unchecked by
                    // hand to keep a single selection.
                    foreach (var o in wrap.Children)
                    {
                        var t = o as ToggleButton;
                        if (t != null)
                        {
                            t.IsChecked = t == pill;
                        }
                    }
                    _guideRow = row;
                    Changed();
                    PaintPreview();
                    ShowGuide(row);
                };
                wrap.Children.Add(pill);
            }
            return Row(row, RowName(row), wrap);
        }

        private UIElement Tick(string row, bool on)
        {
            var st = _working;
            // The guide lists "off" before "on", so `Cur` 1 means on, even though the pills appear
            // as on then off.
            _guides[row] = new Guide { Opts = new[] { "off", "on" }, Cur = on ? 1 : 0, Kind = ROWKIND[row], Word = ROWWORD[row] };
            var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
            foreach (var w in new[] { "on", "off" })
            {
                var word = w;
                var pill = new ToggleButton
                {
                    Content = PresSwatch.Tc(word),
                    Style = (Style)FindResource("PwPill"),
                    IsChecked = (word == "on") == on,
                    Margin = new Thickness(0, 0, 2, 2)
                };
                pill.Click += (a, b) =>
                {
                    PresSwatch.Set(st, row, word);
                    _guides[row].Cur = word == "on" ? 1 : 0;
                    foreach (var o in wrap.Children)
                    {
                        var t = o as ToggleButton;
                        if (t != null)
                        {
                            t.IsChecked = t == pill;
                        }
                    }
                    _guideRow = row;
                    Changed();
                    PaintPreview();
                    ShowGuide(row);
                };
                wrap.Children.Add(pill);
            }
            return Row(row, RowName(row), wrap);
        }

        private static string RowName(string row)
        {
            string n;
            return ROWNAME.TryGetValue(row, out n) ? n : PresSwatch.Tc(row);
        }

        /// <summary>An ink row: a colour well (Windows Forms dialog) beside the hex, and what the ink paints.</summary>
        private UIElement InkRow(string key)
        {
            // Handlers capture this instance of the working record, which is valid because `Paint`
            // rebuilds the rows whenever `_working` is replaced.
            var st = _working;
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            var well = new Border
            {
                Width = 44,
                Height = 20,
                Background = PresSwatch.B(st.Ink(key)),
                BorderBrush = Hn.Br(this, "HnEdge"),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Pick a colour",
                VerticalAlignment = VerticalAlignment.Center
            };
            var hx = new TextBlock
            {
                Text = st.Ink(key),
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 11,
                Foreground = Hn.Br(this, "HnInk2"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0),
                Width = 58
            };
            well.MouseLeftButtonUp += (a, b) =>
            {
                try
                {
                    using (var dlg = new System.Windows.Forms.ColorDialog { FullOpen = true, Color = ToDrawing(st.Ink(key)) })
                    {
                        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                        {
                            return;
                        }
                        // Builds lower-case hex from the chosen colour, e.g. R 255, G 128, B 0
                        // gives "#ff8000". A cancelled dialog leaves the ink unchanged.
                        var hex = "#" + dlg.Color.R.ToString("x2") + dlg.Color.G.ToString("x2") + dlg.Color.B.ToString("x2");
                        st.SetInk(key, hex);
                        well.Background = PresSwatch.B(hex);
                        hx.Text = hex;
                        Changed();
                        PaintPreview();
                    }
                }
                catch (Exception ex)
                {
                    Fault.Note("StyleEditorWindow ink " + key, ex);
                }
            };
            panel.Children.Add(well);
            panel.Children.Add(hx);
            panel.Children.Add(new TextBlock
            {
                Text = INKWORDS[key],
                FontSize = 11,
                Foreground = Hn.Br(this, "HnInk3"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            // Ink rows use an "ink:" prefixed key and have no guide entry, so they get no hand
            // cursor and clicking them shows no guide.
            return Row("ink:" + key, PresSwatch.Tc(key), panel);
        }

        private static System.Drawing.Color ToDrawing(string hex)
        {
            // `PresPalette.Rgb` is read as red, green and blue in elements 0, 1 and 2.
            var rgb = PresPalette.Rgb(hex);
            return System.Drawing.Color.FromArgb(rgb[0], rgb[1], rgb[2]);
        }

        /// <summary>A slider with its value beside it.</summary>
        private UIElement Slider(double v, double lo, double hi, double step, Action<double> set)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            // Snapping to ticks limits values to multiples of `step` from the minimum. `Value` is
            // set before the handler is attached, so building the slider fires no callback.
            var sl = new System.Windows.Controls.Slider
            {
                Minimum = lo,
                Maximum = hi,
                Value = v,
                Width = 200,
                TickFrequency = step,
                IsSnapToTickEnabled = true,
                VerticalAlignment = VerticalAlignment.Center
            };
            var val = Hn.Number(new TextBlock
            {
                Text = Nd(v),
                FontSize = 11,
                Width = 40,
                Margin = new Thickness(10, 0, 0, 0),
                Foreground = Hn.Br(this, "HnInk"),
                VerticalAlignment = VerticalAlignment.Center
            });
            sl.ValueChanged += (a, b) =>
            {
                // The shown number updates before `set` runs, so it still reflects the slider if
                // the setter or preview throws.
                val.Text = Nd(sl.Value);
                try
                {
                    set(sl.Value);
                    PaintPreview();
                }
                catch (Exception ex)
                {
                    Fault.Note("StyleEditorWindow slider", ex);
                }
            };
            panel.Children.Add(sl);
            panel.Children.Add(val);
            return panel;
        }

        private UIElement Grp(bool top, string title, string note, params UIElement[] rows)
        {
            var p = new StackPanel();
            var head = new TextBlock { Foreground = Hn.Br(this, "HnInk"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap };
            head.Inlines.Add(new System.Windows.Documents.Run(title));
            if (!string.IsNullOrEmpty(note))
            {
                head.Inlines.Add(new System.Windows.Documents.Run("  " + note) { FontWeight = FontWeights.Normal, Foreground = Hn.Br(this, "HnInk3") });
            }
            p.Children.Add(head);
            foreach (var r in rows)
            {
                p.Children.Add(r);
            }
            // Only the top group has no rule above it; every later group gets a one-pixel top
            // line.
            return new Border
            {
                Child = p,
                BorderBrush = Hn.Br(this, "HnRowLine"),
                BorderThickness = new Thickness(0, top ? 0 : 1, 0, 0),
                Padding = new Thickness(0, 10, 0, 2)
            };
        }

        /// <summary>label left, its buttons or slider right. A row with a guide takes a click to read it.</summary>
        private UIElement Row(string key, string label, UIElement control)
        {
            var g = new Grid
            {
                MinHeight = 28,
                Margin = new Thickness(0, 0, 0, 4),
                Background = System.Windows.Media.Brushes.Transparent
            };
            g.Cursor = _guides.ContainsKey(key) ? System.Windows.Input.Cursors.Hand : null;
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var lab = new TextBlock { Text = label, Foreground = Hn.Br(this, "HnInk2"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            g.Children.Add(lab);
            // Registers the label so `MarkChanged` can colour and dot it and `GlowChanged` can
            // find it.
            _keyOf[key] = lab;
            if (control is FrameworkElement)
            {
                ((FrameworkElement)control).VerticalAlignment = VerticalAlignment.Center;
            }
            Grid.SetColumn(control, 2);
            g.Children.Add(control);
            // The preview event tunnels from the row to the child before any pill's `Click` runs.
            // The guide therefore appears for a click anywhere in the row, and the pill handler
            // then shows it again with the updated selection.
            g.PreviewMouseLeftButtonDown += (a, b) =>
            {
                if (_guides.ContainsKey(key))
                {
                    ShowGuide(key);
                }
            };
            return g;
        }

        private void PaintPreview()
        {
            try
            {
                // Draws the working record into a 294 by 220 scene. Failures are logged and the
                // title below is still refreshed.
                PresSwatch.Scene(Prev, _working, 294, 220);
            }
            catch (Exception ex)
            {
                Fault.Note("StyleEditorWindow preview", ex);
            }
            DiaTitle.Text = _working.Name;
        }

        private void ShowGuide(string row)
        {
            Guide g;
            // An unknown or null row clears the whole guide area instead of leaving the previous
            // row's strip.
            if (row == null || !_guides.TryGetValue(row, out g))
            {
                GuideCv.Children.Clear();
                RowTitle.Text = "";
                GuideLine.Text = "";
                return;
            }
            _guideRow = row;
            try
            {
                if (g.Knob)
                {
                    RowTitle.Text = KNOB[row][0] + " — Low to High";
                    // Knob rows draw a strip across their `Lo`..`Hi` range at the current value;
                    // option rows draw each option with `Cur` selected.
                    PresSwatch.KnobStrip(GuideCv, _working, row, g.Lo, g.Hi, _working.Knob(row), 294, 96);
                }
                else
                {
                    RowTitle.Text = RowName(row) + " — The Options";
                    PresSwatch.RowStrip(GuideCv, _working, row, g.Opts, g.Cur, g.Kind, 294, 96);
                }
            }
            catch (Exception ex)
            {
                Fault.Note("StyleEditorWindow guide " + row, ex);
            }
            // Set outside the try, so the explanation still shows when drawing the strip failed.
            GuideLine.Text = (g.Knob ? KNOB[row][0] : RowName(row)) + ": " + g.Word;
        }

        // ── changed · footnote · save ───────────────────────────────────────

        private List<string> ChangedRows()
        {
            // Returns display names in a fixed order: Name, inks, knobs, then the crown, ground
            // and pen rows. These names are used by the footer, the close guard, `AskDrop` and,
            // through `MarkChanged`, the row labels.
            var rows = new List<string>();
            var a = _src;
            var b = _working;
            // Only the trimmed name counts, so leading or trailing spaces alone are not a change.
            if (!string.Equals((a.Name ?? "").Trim(), (b.Name ?? "").Trim(), StringComparison.Ordinal))
            {
                rows.Add("Name");
            }
            foreach (var k in InksShown)
            {
                // Hex values compare case-insensitively, so "#FF8000" and "#ff8000" are the same
                // ink.
                if (!string.Equals(a.Ink(k), b.Ink(k), StringComparison.OrdinalIgnoreCase))
                {
                    rows.Add(PresSwatch.Tc(k));
                }
            }
            foreach (var k in PresRecord.KnobKeys)
            {
                if (Nd(a.Knob(k)) != Nd(b.Knob(k)))
                {
                    // The knob's label comes from `KNOB`, the same source `MarkChanged` searches
                    // to map it back.
                    rows.Add(KNOB[k][0]);
                }
            }
            if (a.Outline != b.Outline) rows.Add("Outline");
            if (a.Fill != b.Fill) rows.Add("Fill");
            if (a.Edge != b.Edge) rows.Add("Edge");
            if (a.Inside != b.Inside) rows.Add("Inside");
            if (a.Centre != b.Centre) rows.Add("Centre");
            // A tolerance of 1e-6 keeps float noise from the slider from counting as a change.
            if (Math.Abs(a.Wobble - b.Wobble) > 1e-6) rows.Add("Wobble");
            if (a.Splotch != b.Splotch) rows.Add("Foliage Clusters");
            if (a.Half != b.Half) rows.Add("Dark Half");
            if (a.Scallop != b.Scallop) rows.Add("Scallop Shrubs");
            if (a.ShadowKind != b.ShadowKind) rows.Add("Shadow");
            if (a.Small != b.Small) rows.Add("Groundcover");
            if (a.Labels != b.Labels) rows.Add("Labels");
            if (PresSwatch.PenOf(a) != PresSwatch.PenOf(b)) rows.Add("Pen");
            if (a.BedTone != b.BedTone) rows.Add("Bed");
            if (a.LawnTex != b.LawnTex) rows.Add("Lawn Texture");
            return rows;
        }

        private bool Dirty()
        {
            return ChangedRows().Count > 0;
        }

        private void MarkChanged()
        {
            // Turns display names back into row keys: first through `RowOfName`, then knob labels,
            // then ink names with the "ink:" prefix. "Name" matches none of them, so no row label
            // is marked for it.
            var rows = new HashSet<string>(StringComparer.Ordinal);
            foreach (var n in ChangedRows())
            {
                string rk;
                if (RowOfName.TryGetValue(n, out rk))
                {
                    rows.Add(rk);
                    continue;
                }
                // the knob labels come from the same dictionary as the guides
                foreach (var k in KNOB)
                {
                    if (k.Value[0] == n)
                    {
                        rows.Add(k.Key);
                    }
                }
                foreach (var ink in InksShown)
                {
                    if (PresSwatch.Tc(ink) == n)
                    {
                        rows.Add("ink:" + ink);
                    }
                }
            }
            foreach (var kv in _keyOf)
            {
                var on = rows.Contains(kv.Key);
                kv.Value.Foreground = Hn.Br(this, on ? "HnAmber" : "HnInk2");
                var t = kv.Value.Text ?? "";
                // Checking for an existing dot keeps repeated calls from stacking bullets, and
                // lets the mark be removed when a value is set back.
                var dotted = t.EndsWith(" •");
                if (on && !dotted)
                {
                    kv.Value.Text = t + " •";
                }
                else if (!on && dotted)
                {
                    kv.Value.Text = t.Substring(0, t.Length - 2);
                }
            }
        }

        private void Changed()
        {
            // Guards early calls, from `NameBox.TextChanged` before a record is open or before the
            // window's named elements exist.
            if (_working == null || FootLine == null)
            {
                return;
            }
            var ch = ChangedRows();
            MarkChanged();
            Title = "Style Editor — " + _working.Name;
            if (_new)
            {
                // For example, a new copy with two edits reads "New hand from Pencil · 2 rows
                // changed: Fill, Edge · not saved". A new hand stays amber even with no edits.
                Say("New hand from " + FromName() + (ch.Count > 0 ? " · " + ch.Count + " row" + (ch.Count == 1 ? "" : "s") +
                    " changed: " + string.Join(", ", ch.ToArray()) : "") + " · not saved", true);
            }
            else if (ch.Count > 0)
            {
                Say(ch.Count + " row" + (ch.Count == 1 ? "" : "s") + " changed: " + string.Join(", ", ch.ToArray()) + " · not saved", true);
            }
            else
            {
                Say(_working.Name + " · nothing changed", false);
            }
        }

        private string FromName()
        {
            var f = PresRecord.ShippedByKey(_working.From);
            // Uses the shipped hand's name when `From` resolves; otherwise the raw `From` value,
            // or "Pencil" when that is null.
            return f == null ? (_working.From ?? "Pencil") : f.Name;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // The name is taken from the box, not `_working`, and trimmed, so a name of only
            // spaces is refused.
            var name = (NameBox.Text ?? "").Trim();
            if (name.Length == 0)
            {
                Say("Give the hand a name first", true);
                NameBox.Focus();
                return;
            }
            foreach (var r in PresRecord.All())
            {
                // Skipping the record with the same key lets a hand keep its own name when saved
                // again.
                if (!string.Equals(r.Key, _working.Key, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    Say("Another hand is called " + r.Name + " — give this one its own name", true);
                    NameBox.Focus();
                    return;
                }
            }
            try
            {
                _working.Name = name;
                _working.Office = true;
                if (_new)
                {
                    // A key is only issued at first save. Until then _working.Key stays empty, which
                    // the duplicate check above relies on.
                    _working.Key = PresRecord.FreeOfficeKey();
                }
                _working.Save();
                _new = false;
                // The fresh baseline clears every difference, so `Dirty` is false and the change
                // marks drop on the next `Changed`.
                _src = _working.Clone();
                FromLine.Text = "from " + FromName();
                Changed();
                // Overwrites the "nothing changed" footer that `Changed` has just written.
                Say(name + " · saved — the drawing is being dressed in it", false);
                if (Saved != null)
                {
                    // Subscribers get their own clone rather than `_src` itself.
                    Saved(_src.Clone());
                }
            }
            catch (Exception ex)
            {
                Fault.Note("StyleEditorWindow.Save", ex);
                // Failures are logged and reported in the footer. The hand stays in its unsaved
                // state for another try.
                Say("Not saved — " + ex.Message, true);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Hn.CloseQuietly(this);
        }

        /// <summary>
        /// Relies on `MarkChanged` having put " •" on the changed labels; these are the elements
        /// passed to `Glow` for the close guard.
        /// </summary>
        private IEnumerable<FrameworkElement> GlowChanged()
        {
            var list = new List<FrameworkElement>();
            foreach (var kv in _keyOf)
            {
                if (kv.Value != null && (kv.Value.Text ?? "").EndsWith(" •", StringComparison.Ordinal))
                {
                    list.Add(kv.Value);
                }
            }
            return list;
        }

        /// <summary>Asks before switching to another hand.</summary>
        private bool AskDrop(string doing)
        {
            var rows = ChangedRows();
            // Wording follows the count: "it" only for exactly one change to a saved hand. With
            // three changes to "Ink" the body reads "3 changes to Ink are not saved (Fill, Edge,
            // Pen)." `SetRecord` proceeds only when this returns true.
            return Ask.Act(this, "Before You Switch", "Throw " + (rows.Count == 1 && !_new ? "it" : "them") + " away and " + doing + "?",
                (_new ? "The new hand " + _working.Name + " is not saved" :
                    rows.Count + " change" + (rows.Count == 1 ? "" : "s") + " to " + _src.Name + " " + (rows.Count == 1 ? "is" : "are") + " not saved") +
                (rows.Count > 0 ? " (" + string.Join(", ", rows.ToArray()) + ")" : "") + ".",
                "Throw " + ((rows.Count == 1 && !_new) ? "It" : "Them") + " Away", "Keep Editing",
                "Changes thrown away cannot be brought back.");
        }
    }
}
