/*
 * Runs the Border window: the left column is rebuilt from a BorderDraft on every render, and the
 * right canvas previews the floors through its own pan-and-zoom camera. Every gesture (a segment,
 * pill, row, link or preview click) goes through Act, which changes the draft and then calls
 * Render. Render rebuilds the groups, fits the camera when needed, draws the preview, and writes
 * the report, the guide and the footer. Draw also rebuilds the hit targets that Click searches, so
 * a click is always resolved against the latest drawing. Place and Remove set Result before the
 * dialog ends; closing leaves it null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using LandscapeSuite.Annotation;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    // The Border window — the settings for a band round laid areas on the left, a live
    // preview of the floors on the right.
    public partial class BorderWindow : Window
    {
        /// <summary>
        /// Invariant culture keeps every number this window formats using a dot for decimals,
        /// whatever the machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// A new brush is parsed from the hex string on every call and is not cached. Freezing it
        /// makes it unmodifiable, so WPF can share it without tracking changes.
        /// </summary>
        private static Brush B(string hex)
        { var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex); b.Freeze(); return b; }

        // ---- what the window hands back ---------------------------------------------
        public string Result { get; private set; }                    // "place" | "remove" | null
        /// <summary>
        /// Only a Result of "place" counts as placed; "remove" and a plain close (null) both give
        /// false.
        /// </summary>
        public bool Placed { get { return Result == "place"; } }

        /// <summary>
        /// The draft holds all the state the settings and the preview read and change. The window
        /// keeps only view state of its own: the camera, the fold flags and the caches.
        /// </summary>
        private readonly BorderDraft _d;
        /// <summary>
        /// Parsed hatch families keyed by pattern name, ignoring case. Fams fills it, and a pattern
        /// that fails to parse is stored as an empty list, so it is not parsed again.
        /// </summary>
        private readonly Dictionary<string, List<PatFamily>> _fams = new Dictionary<string, List<PatFamily>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each field's look, keyed by area id and read by DrawField. A null dictionary becomes an
        /// empty one, so fields then get no hatch rather than throwing.
        /// </summary>
        private readonly Dictionary<string, BorderScene.Look> _looks;
        /// <summary>
        /// Fold state per group key. It outlives each rebuild of the panels, so a group stays as
        /// the user left it. A missing key reads as open, except where Grp and BuildCuts seed "bas"
        /// and "cuts".
        /// </summary>
        private readonly Dictionary<string, bool> _fold = new Dictionary<string, bool>();
        /// <summary>
        /// One-shot timer that clears the draft's flash message. Render restarts it each time a
        /// flash is set, so every new message gets the full interval.
        /// </summary>
        private readonly DispatcherTimer _flashT;
        /// <summary>
        /// Kept so Render can relabel the two switches in place. They stay null until BuildToolbar
        /// runs, and Render checks for that.
        /// </summary>
        private Button _cutBtn, _listBtn;
        private Border _sizeChip;

        // ---- the preview camera -----------------------------------------------------
        private double _k = 1, _ox, _oy;
        /// <summary>
        /// The view axes rotate plan points into view space (ToV). _k is pixels per view unit, and
        /// (_ox, _oy) is the view point at the stage's top-left corner, with view y pointing up and
        /// screen y pointing down.
        /// </summary>
        private LayPt _vx = new LayPt(1, 0), _vy = new LayPt(0, 1);   // view axes, unit
        /// <summary>
        /// Determinant of the view axes, used by FromV to invert ToV.
        /// </summary>
        private double _vdet = 1;
        /// <summary>
        /// False until Fit has run on a stage with a real size. Draw draws nothing and gathers no
        /// hit targets while it is false.
        /// </summary>
        private bool _fitted = false;
        /// <summary>
        /// Screen point where a drag began; null while no button is held.
        /// </summary>
        private Point? _down;
        /// <summary>
        /// Set once the pointer has moved past the dead zone, so the release is treated as a pan
        /// and not as a click.
        /// </summary>
        private bool _moved;
        /// <summary>
        /// Camera origin at the moment of the press. Panning offsets from it, not from the previous
        /// move.
        /// </summary>
        private double _dox, _doy;
        private LayPt? _mouse;                                         // the last point over the stage, in plan units

        public BorderWindow(BorderDraft d, Dictionary<string, BorderScene.Look> looks, string unit,
                            LayPt? viewX = null, LayPt? viewY = null)
        {
            // A null looks dictionary is replaced, so later lookups never need a null check.
            _d = d; _looks = looks ?? new Dictionary<string, BorderScene.Look>();
            // Both axes must be given; a single one is ignored and the identity axes stay.
            if (viewX != null && viewY != null) { _vx = viewX.Value; _vy = viewY.Value; }
            // Example: vx = (0, 1) and vy = (-1, 0), a quarter turn, give 0·0 − (−1)·1 = 1.
            _vdet = _vx.X * _vy.Y - _vy.X * _vx.Y;
            // Parallel or zero axes give a determinant near zero, and FromV would divide by it.
            // Such axes fall back to the unrotated view.
            if (Math.Abs(_vdet) < 1e-9) { _vx = new LayPt(1, 0); _vy = new LayPt(0, 1); _vdet = 1; }
            InitializeComponent();
            // Owned by AutoCAD, so it stays above it. Best-effort: no main window is not an error.
            try { SetOwner(); } catch { }
            // Sizes the window through a shared helper before any content is built.
            Hn.SheetSize(this);
            // A null unit label shows "mm".
            UnitText.Text = unit ?? "mm";
            // The tick stops the timer first, so it fires once per start. It then clears the flash
            // and rewrites only the footer, not the whole window.
            _flashT = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.2) };
            _flashT.Tick += (a, b) => { _flashT.Stop(); _d.Flash = null; WriteFoot(); };
            // Stopping on close keeps a pending tick from touching the draft after the window is
            // gone.
            Closed += (a, b) => { _flashT.Stop(); };

            // The toolbar is built before the first Render so the switch labels and the size chip
            // exist when Render writes to them.
            BuildToolbar();
            // The stage has no width until layout, so the constructor's Render cannot fit. The
            // first size change with a real width fits the camera, and every size change redraws.
            Stage.SizeChanged += (s, e) => { if (!_fitted && Stage.ActualWidth > 0) Fit(); Draw(); };
            Stage.MouseWheel += Stage_Wheel;
            // Registers the stage with the shared helper for wheel handling, since the stage zooms
            // on the wheel.
            Hn.SetOwnsWheel(Stage, true);
            Stage.MouseLeftButtonDown += Stage_Down;
            Stage.MouseMove += Stage_Move;
            Stage.MouseLeftButtonUp += Stage_Up;
            // A right press sets _moved at once, so Stage_Move pans without the 3-pixel dead zone.
            // Its origin snapshot matches the left-button path.
            Stage.MouseRightButtonDown += (s, e) => { _down = e.GetPosition(Stage); _moved = true; _dox = _ox; _doy = _oy; Stage.CaptureMouse(); };
            // Right release only ends the pan. Stage_Up is wired to the left button, so a right
            // drag never becomes a click.
            Stage.MouseRightButtonUp += (s, e) => { _down = null; Stage.ReleaseMouseCapture(); };   // right drag pans, no menu
            // Key handling is hooked at window level as a preview event, so Enter and Esc reach
            // Keys before a focused control can consume them.
            PreviewKeyDown += Keys;
            // The first render scrolls the groups to the top and clears _fitted so the camera is
            // fitted afresh.
            Render(true);
            NeverGrow.Hold(this, () => NeverGrow.Text(Report, 4));
        }

        /// <summary>
        /// Keeping the AutoCAD reference in a method of its own, and never inlined, means that
        /// resolving it happens when SetOwner is called. That call sits inside the constructor's
        /// try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetOwner()
        {
            // Sets the native owner of this WPF window to the AutoCAD main window's handle.
            new WindowInteropHelper(this).Owner = AcApp.MainWindow.Handle;
        }

        /// <summary>
        /// Rounds to one decimal and drops a trailing zero: 12.34 gives "12.3", and 600.0 gives
        /// "600".
        /// </summary>
        private static string N(double v) { return Math.Round(v, 1).ToString("0.#", Inv); }

        /// <summary>The last render's timings, one line.</summary>
        internal string LastTiming { get; private set; }

        // =================================================== render
        private void Render(bool first = false)
        {
            // A throw anywhere in the render is noted, and the window keeps whatever was built
            // before it.
            try
            {
                // The title and the size chip both follow the open floor's item. ItemOf gives null
                // for No Border, and the chip then shows a dash.
                Title = _d.Title();
                var it = _d.ItemOf(_d.CurLay.Item);
                // the size chip shows the open floor's item
                if (_sizeChip != null) ((TextBlock)_sizeChip.Child).Text =
                    it != null ? N(it.L) + " × " + N(it.W) : "—";
                // the two switches say their state in their labels
                if (_cutBtn != null) _cutBtn.Content = (_d.Cuts ? "✓ " : "") + "Show Cuts";
                // Both labels are rewritten on every render from the draft's flags, which
                // overrides the initial text that BuildToolbar gave them.
                if (_listBtn != null) _listBtn.Content = (_d.CutListOn ? "✓ " : "") + "Cutting List";
                // every step of the render is timed and noted, so a slow one can be told apart
                var sc = GroupScroll.VerticalOffset;
                // Five timestamps split the render into stages. _d.Geo is read alone between the
                // first two, and that span is reported as "plan".
                long t0 = Now(); var g0 = _d.Geo;
                // BuildGroups replaces every panel, which loses the scroll position; the offset is
                // read just before so it can be put back.
                long t1 = Now(); BuildGroups();
                // Later renders restore the saved offset at Loaded priority, after the new panels
                // have been measured. Restoring it at once would clamp it against the old, empty
                // extent.
                long t2 = Now(); if (first) GroupScroll.ScrollToTop();
                else Dispatcher.BeginInvoke(new Action(() => GroupScroll.ScrollToVerticalOffset(sc)),
                    DispatcherPriority.Loaded);
                // A first render always refits, even if the camera had been fitted before.
                if (first) _fitted = false;
                // Fitting needs a laid-out stage. Before layout, the SizeChanged handler does it
                // instead.
                if (!_fitted && Stage.ActualWidth > 0) Fit();
                Draw();
                // The report, guide and footer are written after the drawing.
                long t3 = Now(); WriteReport();
                long t4 = Now(); ShowGuide(); WriteFoot();
                long t5 = Now();
                // Each figure is the gap between two timestamps in milliseconds, and the total
                // spans the first to the last.
                LastTiming = string.Format(Inv, "plan {0:0} · groups {1:0} · draw {2:0} · report {3:0} · guide+foot {4:0} · total {5:0} ms",
                    Ms(t0, t1), Ms(t1, t2), Ms(t2, t3), Ms(t3, t4), Ms(t4, t5), Ms(t0, t5));
                // Logging the timing is best-effort; a throw from it is swallowed so it cannot
                // break the render.
                try { Core.Fault.Act("Border window timing · " + LastTiming); } catch { }
                // a flash message clears itself after a few seconds
                if (!string.IsNullOrEmpty(_d.Flash)) { _flashT.Stop(); _flashT.Start(); }
            }
            catch (Exception x) { Fault.Note("BorderWindow.Render", x); }
        }

        /// <summary>Runs an act; a throw is noted (Fault) instead of closing the window, and the
        /// window re-renders either way.</summary>
        private void Act(Action a)
        {
            // Every settings gesture funnels through here. The render runs even after a throw, so
            // the panels show whatever part of the change took effect.
            try { a(); }
            catch (Exception x) { Fault.Note("BorderWindow — an act", x); }
            Render();
        }

        /// <summary>
        /// Raw Stopwatch ticks; Ms turns a pair into milliseconds.
        /// </summary>
        private static long Now() { return System.Diagnostics.Stopwatch.GetTimestamp(); }
        /// <summary>
        /// Example: with a frequency of 10,000,000 ticks per second, a gap of 25,000 ticks gives
        /// 2.5 ms.
        /// </summary>
        private static double Ms(long a, long b) { return (b - a) * 1000.0 / System.Diagnostics.Stopwatch.Frequency; }

        // ================================================================= the toolbar
        /// <summary>The strip under the caption: Zoom to Fit and the two switches on the left; the
        /// Hardscape chip and the item's size on the right.</summary>
        private void BuildToolbar()
        {
            // Zoom to Fit refits and redraws directly, without Act. The camera is not draft state,
            // so no full render is needed.
            ToolLeft.Children.Add(Hn.ToolBtn(this, "Zoom to Fit", "Show every area", null, () => { Fit(); Draw(); }));
            // The switches flip a draft flag inside Act, so the re-render rewrites their ✓ labels
            // and the preview or report.
            _cutBtn = Hn.ToolBtn(this, "✓ Show Cuts", "Tint the cut pieces, the tapers and the slivers", null,
                () => Act(() => { _d.Cuts = !_d.Cuts; }));
            ToolLeft.Children.Add(_cutBtn);
            // The cutting list replaces the report only while an item is picked; WriteReport
            // checks both.
            _listBtn = Hn.ToolBtn(this, "Cutting List", "Every size a piece is cut to, most first — shown in place of the report", null,
                () => Act(() => { _d.CutListOn = !_d.CutListOn; }));
            ToolLeft.Children.Add(_listBtn);
            // The Hardscape chip is static; only the size chip is kept and rewritten.
            ToolRight.Children.Add(Hn.Chip(this, "Hardscape", false));
            // Render casts this chip's child to a TextBlock to write the item's size into it.
            _sizeChip = Hn.Chip(this, "—", true);
            _sizeChip.Margin = new Thickness(6, 0, 0, 0);
            ToolRight.Children.Add(_sizeChip);
        }

        // ============================================================== the parameters
        /// <summary>The groups, in the order the draft gives; each remembers whether it is folded.</summary>
        private void BuildGroups()
        {
            // Every group is rebuilt from scratch on each render, in the order the draft lists. A
            // key the switch does not name adds nothing.
            Groups.Children.Clear();
            foreach (var key in _d.GroupKeys())
                switch (key)
                {
                    case "areas": BuildAreas(); break;
                    case "steps": BuildSteps(); break;
                    case "item": BuildItem(); break;
                    case "where": BuildWhere(); break;
                    case "laid": BuildLaid(); break;
                    case "cuts": BuildCuts(); break;
                    case "bas": BuildBas(); break;
                }
        }

        /// <summary>
        /// Wraps a group body with its header, fold state, count and amber flag, and wires the
        /// mouse gestures that light it and change the guide.
        /// </summary>
        private Border Grp(string key, UIElement body)
        {
            // "bas" is seeded as folded only when no fold state exists yet, so once the user opens
            // it, it stays open across renders.
            if (key == "bas" && !_fold.ContainsKey(key)) _fold[key] = true;        // starts folded
            // A key absent from _fold leaves shut false, so groups open by default.
            bool shut; _fold.TryGetValue(key, out shut);
            // The amber style is passed by name only when the draft flags the group.
            string amber = _d.GroupAmber(key) ? "amber" : null;
            // the group the last gesture came from is lit
            Border gb = Hn.Group(this, BorderDraft.GroupTitle(key), _d.Count(key), amber, body,
                BorderDraft.GroupOf(_d.Lit) == key, shut, f => _fold[key] = f);
            // a click anywhere on the group, the header included, lights it
            gb.PreviewMouseLeftButtonDown += (s, e) => { if (BorderDraft.GroupOf(_d.Lit) != key) { _d.Lit = key; ShowGuide(); Relight(); } };
            // the guide follows the mouse; leaving shows the lit group's guide again
            gb.MouseEnter += (s, e) => ShowGuide(key); gb.MouseLeave += (s, e) => ShowGuide();
            // The key is stored on the group so Relight can find each group's header without a
            // rebuild.
            gb.Tag = key;
            return gb;
        }

        /// <summary>Lights the header of the lit group and dims the others.</summary>
        private void Relight()
        {
            // Relights in place instead of re-rendering. It relies on each group's child being a
            // StackPanel whose first child is the header Border, and skips any group not shaped
            // that way.
            foreach (var gb in Groups.Children.OfType<Border>())
            {
                var sp = gb.Child as StackPanel;
                if (sp == null || sp.Children.Count == 0) continue;
                var head = sp.Children[0] as Border; string key = gb.Tag as string;
                if (head == null || key == null) continue;
                // Exactly the group that owns the draft's lit item gets the lit header resource;
                // all others get the plain one.
                head.Background = Hn.Br(this, key == BorderDraft.GroupOf(_d.Lit) ? "HnHeadLit" : "HnHeader");
            }
        }

        /// <summary>
        /// Null entries are skipped, so callers can pass optional parts inline.
        /// </summary>
        private static StackPanel Stack(params UIElement[] items)
        {
            var s = new StackPanel();
            foreach (var it in items) if (it != null) s.Children.Add(it);
            return s;
        }

        /// <summary>
        /// No bottom margin, so stacked padded parts sit flush.
        /// </summary>
        private static Border Pad(UIElement e)
        {
            return new Border { Margin = new Thickness(6, 6, 6, 0), Child = e };
        }

        /// <summary>
        /// The pick is wrapped in Act, so each segment click changes the draft and re-renders the
        /// window.
        /// </summary>
        private Grid Seg(string[] labels, int sel, Action<int> pick)
        {
            return Hn.Seg(this, labels, sel, i => Act(() => pick(i)));
        }

        /// <summary>
        /// An amber hint only recolours the standard hint text.
        /// </summary>
        private TextBlock Hint(string text, bool amber = false)
        {
            var t = Hn.Hint(this, text);
            if (amber) t.Foreground = Hn.Br(this, "HnAmber");
            return t;
        }

        /// <summary>One row per floor; the open floor can be split or joined with another.</summary>
        private void BuildAreas()
        {
            // One bordered row per floor (a lay). The open floor's row is lit and carries the
            // split and join controls.
            var list = new StackPanel { Margin = new Thickness(6, 6, 6, 0) };
            for (int i = 0; i < _d.Lays.Count; i++)
            {
                // idx copies the loop index because a for-loop variable is shared across
                // iterations. Without the copy, every row's click would open the last index.
                int idx = i; var L = _d.Lays[i]; bool cur = i == _d.Cur;
                var it = _d.ItemOf(L.Item);
                var stack = new StackPanel();
                var head = new DockPanel { LastChildFill = true };
                // A fixed dark fill stands in when the floor has no item or the item has no swatch
                // colour.
                head.Children.Add(new Border { Width = 10, Height = 10, Margin = new Thickness(0, 2, 6, 0),
                    VerticalAlignment = VerticalAlignment.Top, BorderBrush = Brushes.Black, BorderThickness = new Thickness(1),
                    Background = it != null && it.Swatch != null ? B(it.Swatch) : B("#2B2B2B") });   // the item's own colour
                if (L.Areas.Count > 1)                       // a merged floor says so
                {
                    var tag = new Border { BorderBrush = B("#6A87A8"), BorderThickness = new Thickness(1),
                        Padding = new Thickness(5, 0, 5, 0), Margin = new Thickness(6, 1, 0, 0), VerticalAlignment = VerticalAlignment.Top,
                        Child = new TextBlock { Text = "One Floor", FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = B("#CFE0F2") } };
                    DockPanel.SetDock(tag, Dock.Right);
                    head.Children.Add(tag);
                }
                // The name docks last and fills the remaining width, so the "One Floor" tag added
                // before it stays on the right.
                head.Children.Add(new TextBlock { Text = _d.Names(L), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
                    Foreground = cur ? Brushes.White : Hn.Br(this, "HnInk") });
                stack.Children.Add(head);
                stack.Children.Add(new TextBlock { Text = _d.RowLine(i), FontSize = 10.5, Margin = new Thickness(0, 1, 0, 0),
                    TextWrapping = TextWrapping.Wrap, Foreground = cur ? B("#D6E4F3") : Hn.Br(this, "HnInk3") });
                // Areas listed in Added are named in italics as sharing this floor's border.
                if (L.Added.Count > 0)
                    stack.Children.Add(new TextBlock { Text = "+ " + string.Join(", ", L.Added.Select(_d.NameOf)) + ": in the same border",
                        FontSize = 10.5, FontStyle = FontStyles.Italic, TextWrapping = TextWrapping.Wrap,
                        Foreground = cur ? B("#E6EEF7") : Hn.Br(this, "HnInk2") });
                // Split and join are offered only on the open floor, and only when there is
                // something to split or someone to join.
                if (cur)
                {
                    // Joinable gives the indexes of the floors that can be joined to the open one.
                    var joinable = _d.Joinable();
                    if (L.Areas.Count > 1 || joinable.Count > 0)
                    {
                        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 0) };
                        if (L.Areas.Count > 1)
                        {
                            // The draft's Split runs through Act, so the rows are rebuilt with the
                            // floors separated.
                            var spl = Hn.Btn(this, "Border Separately", () => Act(_d.Split));
                            spl.Margin = new Thickness(0, 0, 4, 0);
                            row.Children.Add(spl);
                        }
                        if (joinable.Count > 0)
                        {
                            var cb = new ComboBox { MinWidth = 150, Height = 22, FontSize = 11 };
                            cb.Items.Add("Join Another Area…");
                            foreach (int o in joinable) cb.Items.Add(_d.Names(_d.Lays[o]));
                            // Entry 0 is a prompt, so only a later pick acts; the rebuilt combo
                            // box starts on the prompt again.
                            cb.SelectedIndex = 0;
                            // Entry k maps to joinable[k − 1]: picking the second entry joins the
                            // floor at joinable[0].
                            cb.SelectionChanged += (s, e) => { if (cb.SelectedIndex > 0) { int o = joinable[cb.SelectedIndex - 1]; Act(() => _d.Join(o)); } };
                            row.Children.Add(cb);
                        }
                        stack.Children.Add(row);
                    }
                }
                var b = new Border { Background = cur ? Hn.Br(this, "HnSel") : Hn.Br(this, "HnSunken"),
                    BorderBrush = cur ? Hn.Br(this, "HnSelEdge") : Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1),
                    Padding = new Thickness(6, 4, 6, 5), Margin = new Thickness(0, 0, 0, 3), Child = stack,
                    Cursor = cur ? Cursors.Arrow : Cursors.Hand, ToolTip = cur ? null : ("Set " + _d.Names(L)) };
                // Every row but the open one switches the open floor on click.
                if (!cur) b.MouseLeftButtonUp += (s, e) => Act(() => _d.SetLay(idx));
                list.Children.Add(b);
            }
            // The floor's own explanation from the draft sits under the list as the group's hint.
            Groups.Children.Add(Grp("areas", Stack(list, Hint(_d.Why(_d.CurLay)))));
        }

        /// <summary>Where two bands of different widths meet, a segmented choice per step.</summary>
        private void BuildSteps()
        {
            var col = new StackPanel();
            // One line and one three-way choice per width step of the open floor; choices are
            // stored in _d.Steps under the step's key.
            foreach (var step in _d.MySteps())
            {
                string key = step.Key;
                // A step with no stored choice leaves cur null.
                string cur; _d.Steps.TryGetValue(key, out cur);
                col.Children.Add(new TextBlock { Text = _d.StepLine(step), Margin = new Thickness(6, 6, 6, 0),
                    FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = Hn.Br(this, "HnInk") });
                // A stored "keep" lights the first segment and "stop" the third. Any other value,
                // none included, lights no segment (−1).
                col.Children.Add(Seg(new[] { "Keep It", _d.MatchWord(step), "Stop Piece" },
                    cur == "keep" ? 0 : (cur == "stop" ? 2 : -1),
                    i => _d.Step(key, i == 0 ? "keep" : (i == 1 ? "match" : "stop"))));
            }
            // The amber ring mentioned here is drawn by Draw for each step still missing from
            // _d.Steps.
            col.Children.Add(Hint("two bands of different widths meet on one line, so the field’s edge steps — the amber ring in the preview"));
            Groups.Children.Add(Grp("steps", col));
        }

        /// <summary>No Border and every item as rows, the open floor's item picked; then ＋ New Variant….</summary>
        private void BuildItem()
        {
            // The picked row is found by comparing each item with the one ItemOf returns; a null
            // item lights the No Border row.
            var L = _d.CurLay; var cur = _d.ItemOf(L.Item);
            var col = new StackPanel { Margin = new Thickness(6, 6, 6, 0) };
            // The No Border row is passed a null item.
            col.Children.Add(BandRow(null, cur == null));
            foreach (var it in _d.Items) col.Children.Add(BandRow(it, it == cur));
            // New Variant is not wrapped in Act: it opens its own dialog first and calls Act
            // itself afterwards.
            var nv = Hn.BtnSmall(this, "＋ New Variant…", NewVariant);
            nv.HorizontalAlignment = HorizontalAlignment.Left;
            nv.Margin = new Thickness(0, 6, 0, 0);
            nv.ToolTip = "Make a variant on its card — it comes back here picked";
            col.Children.Add(nv);
            // With no items the hint turns amber and points to New Variant; otherwise the draft
            // supplies the hint.
            var hint = _d.Items.Count == 0 ? Hint("the project has no hardscape variant with a size yet — ＋ New Variant… makes one", true) : Hint(_d.ItemHint());
            Groups.Children.Add(Grp("item", Stack(col, hint)));
        }

        /// <summary>One item row — swatch, then name over size and variant. The picked row is lit.</summary>
        private UIElement BandRow(BorderItem x, bool on)
        {
            // The swatch docks left and the text fills the rest.
            var cell = new DockPanel { LastChildFill = true };
            var sw = Swatch(x);
            DockPanel.SetDock(sw, Dock.Left);
            cell.Children.Add(sw);
            var txt = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(7, 0, 0, 0) };
            txt.Children.Add(new TextBlock { Text = x == null ? "No Border" : x.Name, FontSize = 11.5,
                TextTrimming = TextTrimming.CharacterEllipsis, Foreground = on ? Hn.Br(this, "HnSelInk") : Hn.Br(this, "HnInk") });
            // No Border says the field runs to the outline. An item shows its length × width, and
            // its variant after a dot when one is set.
            string meta = x == null
                ? "the field runs to your outline"
                : N(x.L) + " × " + N(x.W) + (string.IsNullOrEmpty(x.Variant) ? "" : " · " + x.Variant);
            txt.Children.Add(new TextBlock { Text = meta, FontSize = 10.5,
                TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Hn.Br(this, "HnInk3") });
            cell.Children.Add(txt);
            var r = new Border { Child = cell, Margin = new Thickness(0, 0, 0, 3), Padding = new Thickness(5, 3, 5, 3), Cursor = Cursors.Hand };
            r.Background = on ? Hn.Br(this, "HnSel") : Hn.Br(this, "HnSunken");
            r.BorderBrush = on ? Hn.Br(this, "HnSelEdge") : Hn.Br(this, "HnEdge");
            r.BorderThickness = new Thickness(1);
            r.ToolTip = x == null ? "No border here" : (x.Name + (string.IsNullOrEmpty(x.Variant) ? "" : " · " + x.Variant));
            // No Border carries a null key, so picking it passes null to SetItem.
            string key = x == null ? null : x.Key;
            // Clicking the row that is already picked does nothing and causes no re-render.
            r.MouseLeftButtonUp += (s, e) => { if (!on) Act(() => _d.SetItem(key)); };
            return r;
        }

        /// <summary>The item's swatch: its colour with its hatch drawn over at a small budget; a
        /// hatch over budget leaves the colour alone. No Border is a diagonal stroke.</summary>
        private FrameworkElement Swatch(BorderItem x)
        {
            // A 30 × 24 pixel tile, clipped so that hatch lines running past its edge are cut off.
            var c = new Canvas { Width = 30, Height = 24, ClipToBounds = true,
                Background = x != null && x.Swatch != null ? B(x.Swatch) : B("#3A3A3A") };
            var frame = new Border { Child = c, BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center };
            // No Border draws one diagonal stroke from the bottom-left corner to the top-right.
            if (x == null)
            {
                c.Background = Hn.Br(this, "HnShot");
                c.Children.Add(new System.Windows.Shapes.Line { X1 = 3, Y1 = 21, X2 = 27, Y2 = 3, Stroke = Hn.Br(this, "HnInk3"), StrokeThickness = 1 });
                return frame;
            }
            try
            {
                // Families come from the cache; a hatch with none leaves just the colour.
                var fams = Fams(x.Hatch);
                if (fams.Count == 0) return frame;
                // The plan window is 1.2 times the item's larger side, with a height scaled by
                // 24/30 to keep the tile's shape. Example: a 600 × 150 item gives m = 720, side =
                // 576 and mpu ≈ 0.0417, so 720 units span 30 px.
                double m = Math.Max(x.L, x.W) * 1.2, side = m * 24.0 / 30.0, mpu = 30.0 / m;
                // At most 400 segments are generated; when that budget is exceeded, clipped comes
                // back true.
                bool clipped; var segs = LayRender.Segments(fams, 0, 0, m, side,
                    new LayPlace(new LayPt(0, 0), 0), x.HatchScale > 0 ? x.HatchScale : 1, 400, out clipped);
                // A hatch over budget leaves the tile as plain colour, not half drawn.
                if (clipped) return frame;
                var g = new StreamGeometry();
                using (var ctx = g.Open())
                    foreach (var s in segs)
                    {
                        // Canvas y runs downward while plan y runs up, so y is flipped against the
                        // 24-pixel height.
                        ctx.BeginFigure(new Point(s[0].X * mpu, 24 - s[0].Y * mpu), false, false);
                        ctx.LineTo(new Point(s[1].X * mpu, 24 - s[1].Y * mpu), true, false);
                    }
                g.Freeze();
                c.Children.Add(new System.Windows.Shapes.Path { Data = g, Stroke = B("#1E1E1E"), StrokeThickness = 0.8 });
            }
            catch (Exception sx) { Fault.Note("BorderWindow — a band swatch", sx); }
            return frame;
        }

        /// <summary>＋ New Variant… — opens the card of the picked item's block, or of the open
        /// floor's own block when No Border is picked; then reloads the items and picks the one
        /// the card added.</summary>
        private void NewVariant()
        {
            try
            {
                // The seed block is the picked item's block. With No Border picked, it is taken
                // from the open floor's first area instead.
                var cur = _d.ItemOf(_d.CurLay.Item);
                string src = cur != null ? cur.BlockId : null;
                if (src == null)
                {
                    // No Border picked: the floor's own block seeds it
                    string first = _d.CurLay.Areas.Count > 0 ? _d.CurLay.Areas[0] : null;
                    DraftArea info;
                    // Only the text before the first '|' of the area's key is used: a key "K1|x"
                    // gives "K1".
                    if (first != null && _d.Info.TryGetValue(first, out info) && !string.IsNullOrEmpty(info.Key))
                        src = info.Key.Split('|')[0];
                }
                // Two lookups are tried in turn, the second only when the first gives null; an
                // empty source skips both.
                BlockDef d = !string.IsNullOrEmpty(src) ? (Db.GetJobBlock(src) ?? Db.BlockJobFirst(src)) : null;
                // With no block there is nothing to open. The message goes straight to the footer,
                // and no render runs.
                if (d == null) { _d.Flash = "No item to make a variant of — add one in Project Items."; WriteFoot(); return; }
                // The item keys from before the card opens, so the one the card adds can be told
                // apart afterwards.
                var before = new HashSet<string>(_d.Items.Select(i => i.Key));
                // ShowDialog blocks until the card closes; the card is owned by this window so it
                // stays above it.
                new CardSheetWindow(d, "Hardscape", null, null, false, false, false, null, false, true, true) { Owner = this }.ShowDialog();
                // reload the items, then pick the row just added
                var items = BorderScene.Items();
                _d.Items.Clear();
                _d.Items.AddRange(items);
                // The first key that was not there before is taken as the new variant. If the card
                // added none, added is null.
                var added = items.FirstOrDefault(i => !before.Contains(i.Key));
                // A new variant is picked and announced in the flash. Otherwise the draft is only
                // marked changed; either way Act re-renders.
                Act(() => { if (added != null) { _d.SetItem(added.Key); _d.Flash = "New variant " + added.Name + (string.IsNullOrEmpty(added.Variant) ? "" : " · " + added.Variant) + " — picked for the band"; } else _d.Changed(); });
            }
            catch (Exception x) { Fault.Note("BorderWindow — New Variant", x); }
        }

        /// <summary>Soldier or Stretcher, rows and corners, with the width and angle read out.</summary>
        private void BuildLaid()
        {
            // Laying, rows and corners for the open floor, with the band's width and angle shown
            // as read-only rows.
            var L = _d.CurLay;
            // The code order matches the corner labels. An unknown corner code gives IndexOf −1
            // and lights no segment.
            var codes = new[] { "mitre", "butt", "piece" };
            var t = Hn.Table(this, 70);
            Hn.Row(this, t, "Width", MadeUnits.Said(_d.Width(L)) + ", its own outline");
            Hn.Row(this, t, "Angle", "along each edge");
            // The rows segment is lit at Rows − 1 (one row lights index 0), and a pick sets index
            // + 1 rows.
            var body = Stack(
                Seg(new[] { "Soldier", "Stretcher" }, _d.LayWord(L) == "Soldier" ? 0 : 1, i => _d.SetLaying(i == 0 ? "soldier" : "stretcher")),
                Seg(new[] { "1 Row", "2 Rows", "3 Rows" }, L.Rows - 1, i => _d.SetRows(i + 1)),
                SubLabel("Corners"),
                Seg(new[] { "Mitre", "Butt", "Corner Piece" }, Array.IndexOf(codes, _d.CornerCode(L)),
                    i => _d.SetCorner(codes[i])),
                Pad(t),
                Hint(_d.CornersHint()));
            Groups.Children.Add(Grp("laid", body));
        }

        /// <summary>Joint max on a curve, cut to size and corner unit; where the floor has a curve,
        /// the curve rule with its rows.</summary>
        private void BuildCuts()
        {
            var L = _d.CurLay;
            // The unit's own joint maximum, shown in the label as what "By Unit" means.
            double jt = _d.UnitJointMax(L);
            // Preset joint maxima. The segment labels are "By Unit" followed by these presets, so
            // preset i sits at index i + 1.
            var steps = new[] { 5.0, 10.0, 15.0 };
            var words = new List<string> { "By Unit" };
            words.AddRange(steps.Select(s => MadeUnits.Said(s)));
            // No value lights "By Unit". A preset lights its index + 1: 10 is found at 1, so
            // segment 2 is lit. A value matching no preset gives −1 + 1 = 0 at first.
            int sel = L.JointMax == null ? 0 : Array.FindIndex(steps, s => Math.Abs(s - L.JointMax.Value) < 1e-9) + 1;
            // A value outside the presets gets a segment of its own, appended and lit: 12 adds a
            // fifth label at index 4.
            if (L.JointMax != null && sel == 0) { words.Add(MadeUnits.Said(L.JointMax.Value)); sel = words.Count - 1; }
            // keep holds that extra value, so picking its segment again stores it unchanged; any
            // index past the presets maps to keep.
            double keep = L.JointMax ?? 0;
            var body = Stack(
                SubLabel("Joint Max on a Curve · by the unit " + MadeUnits.Said(jt)),
                Seg(words.ToArray(), sel, i => _d.SetJointMax(i == 0 ? (double?)null : (i <= steps.Length ? steps[i - 1] : keep))),
                SubLabel("Cut to Size"),
                Seg(new[] { "Cut on Site", "Cut to Size" }, _d.EffCutToSize(L) ? 1 : 0, i => _d.SetCutToSize(i == 1)),
                SubLabel("Corner Unit"),
                Seg(new[] { "No Corner Unit", "Has a Corner Unit" }, _d.EffCornerUnit(L) ? 1 : 0, i => _d.SetCornerUnit(i == 1)),
                Hint("this border only · a new border starts from its variant"));
            // The curve rule appears only when the open floor has a curve.
            if (_d.HasCurve())
            {
                // The rule order matches the segment labels; an unknown rule lights nothing.
                var rules = new[] { CurveRule.ByUnit, CurveRule.Whole, CurveRule.Tapered };
                // Table rows for the curve, plus an optional warning that is shown amber when
                // present.
                string note; var rows = _d.CurveRows(out note);
                var t = Hn.Table(this, 70);
                foreach (var p in rows) Hn.Row(this, t, p.Key, p.Value);
                body.Children.Add(SubLabel("Round a Curve"));
                body.Children.Add(Seg(new[] { "By the Unit", "Whole", "Tapered" }, Array.IndexOf(rules, L.Curves), i => _d.SetCurves(rules[i])));
                body.Children.Add(Pad(t));
                if (note != null) body.Children.Add(Hint(note, true));
                body.Children.Add(Hint("whole units touch on the inside of the bend; past what the unit takes, each piece is cut to a taper"));
            }
            // Seeded only once, so the group starts folded unless the draft flags it; afterwards
            // the user's fold stands.
            if (!_fold.ContainsKey("cuts")) _fold["cuts"] = !_d.GroupAmber("cuts");   // opens first only when flagged
            Groups.Children.Add(Grp("cuts", body));
        }
        private TextBlock SubLabel(string text)
        {
            return new TextBlock { Text = text, FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"), Margin = new Thickness(8, 7, 6, 0) };
        }

        /// <summary>Where the band runs — chips for outside, islands, seams, none or a drawn band; the
        /// shared edges as rows; every drawn band with its length and a remove.</summary>
        private void BuildWhere()
        {
            // Geo may be null; the shared-edge rows are skipped then.
            var L = _d.CurLay; var g = _d.Geo;
            var col = new StackPanel();
            var pills = new WrapPanel { Margin = new Thickness(6, 6, 6, 0) };
            // Each chip carries "on", "part" or another state; only "on" lights its pill.
            foreach (var ch in _d.Chips())
            {
                string key = ch.Key; string pick = ch.Value;
                // The "draw" chip falls to the last label, which changes while a band is being
                // drawn.
                string label = key == "out" ? "Outside" : key == "isl" ? "Islands" : key == "seam" ? "Seams" : key == "none" ? "None" : (_d.Drawing != null ? "Drawing — Esc" : "Draw a Band…");
                // The draw chip toggles drawing mode; every other chip is passed to the draft by
                // key.
                var pill = Hn.Pill(this, label, pick == "on", () => Act(() =>
                {
                    if (key == "draw") { _d.DrawToggle(); return; }
                    _d.Chip(key);
                }));
                if (pick == "part") { pill.BorderBrush = Hn.Br(this, "HnSelEdge"); pill.Foreground = Hn.Br(this, "HnInk"); }   // only partly on
                pill.ToolTip = key == "out" ? "A band on every outer edge" : key == "isl" ? "A band round every side of every island"
                    : key == "seam" ? "A band centred on each seam inside this floor" : key == "none" ? "No band anywhere"
                    : "Click points on the preview; double-click or Enter to finish";
                pills.Children.Add(pill);
            }
            col.Children.Add(pills);
            var sum = new TextBlock { Margin = new Thickness(6, 2, 6, 0), FontSize = 10.5,
                Foreground = Hn.Br(this, "HnInk2"), TextWrapping = TextWrapping.Wrap };
            // With clicks recorded, the summary ends with an undo part, which is made into a link.
            int clicks = _d.Clicks(); string whereSum = _d.WhereSum();
            if (clicks > 0)
            {
                // For "A · undo my X", the plain run is "A · " and the link reads "undo my X". The
                // +3 skips the separator " · ".
                int u = whereSum.LastIndexOf(" · undo my", StringComparison.Ordinal);
                sum.Inlines.Add(new Run(whereSum.Substring(0, u) + " · "));
                var undo = new Hyperlink(new Run(whereSum.Substring(u + 3))) { Foreground = Hn.Br(this, "HnSelEdge") };
                // The link resets the chips through the draft, inside Act.
                undo.Click += (s, e) => Act(() => _d.Chip("reset"));
                sum.Inlines.Add(undo);
            }
            else sum.Text = whereSum;
            col.Children.Add(sum);

            // the shared edges, one row each
            if (g != null && g.NbrSeams.Count + g.FloorSeams.Count > 0)
            {
                // The heading appears only when there is at least one neighbour seam or floor
                // seam.
                col.Children.Add(new TextBlock { Text = "Shared Edges — where the band sits", Margin = new Thickness(6, 8, 6, 2),
                    FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk3") });
                // Only the neighbour seams for which IsRowHead holds get a row. Elsewhere, a
                // neighbour seam is picked and drawn through its group's head.
                for (int x = 0; x < g.NbrSeams.Count; x++)
                    if (_d.IsRowHead(x)) col.Children.Add(SharedRow('n', x));
                // Every seam inside the floor gets its own row.
                for (int x = 0; x < g.FloorSeams.Count; x++)
                    col.Children.Add(SharedRow('s', x));
            }
            // every drawn band: its number, its length and a remove
            for (int x = 0; x < L.Drawn.Count; x++)
            {
                // i copies the loop index, so each remove button keeps its own band.
                int i = x;
                var row = new DockPanel { Margin = new Thickness(6, 3, 6, 0) };
                var rm = Hn.BtnSmall(this, "✕", () => Act(() => _d.DrawnRemove(i)));
                rm.ToolTip = "Remove band " + (i + 1);
                DockPanel.SetDock(rm, Dock.Right);
                row.Children.Add(rm);
                // The drawn path's length is divided by 1000 and shown as metres to two decimals:
                // 2500 gives "2.50 m".
                row.Children.Add(new TextBlock { Text = "Drawn band " + (i + 1) + " · " + (BorderDraft.PathLen(L.Drawn[i]) / 1000).ToString("0.00", Inv) + " m · centred on your line",
                    FontSize = 11, Foreground = Hn.Br(this, "HnInk"), VerticalAlignment = VerticalAlignment.Center });
                col.Children.Add(row);
            }
            // The draft's where-hint closes the group.
            col.Children.Add(Hint(_d.WhereHint()));
            Groups.Children.Add(Grp("where", col));
        }

        /// <summary>One shared-edge row — the row itself opens or closes its picker.</summary>
        private UIElement SharedRow(char kind, int x)
        {
            // A row is lit when the open picker is for this same kind and index.
            bool on = _d.Pop != null && _d.Pop.Kind == kind && _d.Pop.X == x;
            var row = new DockPanel { LastChildFill = true };
            var arrow = new TextBlock { Text = _d.ConnWord(kind, x) + " ▾", FontSize = 10.5, Margin = new Thickness(6, 0, 0, 0),
                Foreground = on ? Brushes.White : Hn.Br(this, "HnSelEdge") };
            DockPanel.SetDock(arrow, Dock.Right);
            row.Children.Add(arrow);
            row.Children.Add(new TextBlock { Text = _d.SharedRow(kind, x), FontSize = 10.5, TextWrapping = TextWrapping.Wrap,
                Foreground = on ? Brushes.White : Hn.Br(this, "HnInk2") });
            // The whole row is the click target.
            var r = new Border { Child = row, Margin = new Thickness(6, 2, 6, 0), Padding = new Thickness(5, 3, 5, 3), Cursor = Cursors.Hand };
            r.Background = on ? Hn.Br(this, "HnSel") : Hn.Br(this, "HnSunken");
            r.BorderBrush = on ? Hn.Br(this, "HnSelEdge") : Hn.Br(this, "HnEdge");
            r.BorderThickness = new Thickness(1);
            // Clicking toggles this seam's picker through the draft; the re-render then draws the
            // picker card.
            r.MouseLeftButtonUp += (s, e) => Act(() => _d.TogglePop(kind, x));
            return r;
        }

        // ============================================================ hatch or true size
        private void BuildBas()
        {
            // Hatch against true size for the open floor, with its joint and the short-row rule as
            // read-only rows.
            var L = _d.CurLay;
            var t = Hn.Table(this, 70);
            Hn.Row(this, t, "Joint", _d.FieldJoint(L));
            Hn.Row(this, t, "Too short", "Cut the Last Row — your outline stays");
            // Segment 1 sets true size and segment 0 sets hatch.
            var body = Stack(Seg(new[] { "Hatch", "True Size" }, L.TrueSize ? 1 : 0, i => _d.SetAs(i == 1)), Pad(t), Hint(_d.BasHint()));
            Groups.Children.Add(Grp("bas", body));
        }

        // ====================================================== the report pane
        private void WriteReport()
        {
            // The report is cleared and rewritten on every render.
            Report.Inlines.Clear();
            var cur = _d.CurLay; var it = _d.ItemOf(cur.Item);
            // The cutting list shows only while switched on and with an item picked; with No
            // Border the report shows even when the switch is on.
            if (_d.CutListOn && it != null)          // the cutting list takes the report's place
            {
                var cg = _d.Geo;
                // The heading counts the pieces and words the run length. A null geometry counts
                // as 0 for both.
                Report.Inlines.Add(new Run("Cutting List — " + _d.Names(cur) + " · " + it.Name + " · " + (cg == null ? 0 : cg.Pieces.Count) + " pieces · " + KerbUnits.LenWords(cg == null ? 0 : cg.Run, AnnoSettings.CellUnitMm(), CountEngine.LinUnit())) { FontWeight = FontWeights.SemiBold });
                // One line per cut size with its count, in the order the draft gives.
                foreach (var kv in _d.CutList())
                {
                    Report.Inlines.Add(new LineBreak());
                    var r = new Run(kv.Key + "   × " + kv.Value);
                    if (kv.Key.StartsWith("Sliver")) r.Foreground = Hn.Br(this, "HnAmber");   // slivers are flagged
                    Report.Inlines.Add(r);
                }
                return;
            }
            // A leading "!" marks a flagged line: it is stripped and the line turns amber. Lines
            // starting "Field:" are greyed.
            var lines = _d.Report();
            for (int i = 0; i < lines.Count; i++)
            {
                var ln = lines[i]; bool flag = ln.StartsWith("!"); if (flag) ln = ln.Substring(1);
                bool head = ln.StartsWith("Field:");                  // the field's own lines — quieter
                var run = new Run(ln);
                if (flag) run.Foreground = Hn.Br(this, "HnAmber");
                else if (head) run.Foreground = Hn.Br(this, "HnInk3");
                Report.Inlines.Add(run);
                // Breaks go between lines only, so the report ends without an empty line.
                if (i < lines.Count - 1) Report.Inlines.Add(new LineBreak());
            }
        }

        /// <summary>
        /// Without a key, the guide follows the lit group, which is what a mouse leaving a group
        /// falls back to.
        /// </summary>
        private void ShowGuide() { ShowGuide(BorderDraft.GroupOf(_d.Lit)); }
        private void ShowGuide(string key)
        {
            // The guide is a heading and its text, joined with a dot.
            var g = BorderDraft.Guide(key);
            GuideLine.Text = g.Key + " · " + g.Value;
            // The tooltip repeats the text because the strip can clip it.
            GuideLine.ToolTip = GuideLine.Text;                 // the strip clips; the full line is one hover away
        }

        // =========================================================================== the footer
        private static Rectangle Rect(double x, double y, double w, double h, string fill)
        {
            // A rectangle with a frozen fill, positioned on a canvas at x, y.
            var r = new Rectangle { Width = w, Height = h, Fill = B(fill) };
            Canvas.SetLeft(r, x); Canvas.SetTop(r, y); return r;
        }

        private void WriteFoot()
        {
            // The footer, its dot and both buttons are rewritten from the draft on every render
            // and on each flash change.
            FootLine.Text = _d.Foot();
            // the dot's hue says whether anything needs attention
            FootDot.Fill = _d.FootAmber() ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnOk");
            // The place button's word, its enabled state and its tooltip all come from the draft.
            PlaceBtn.Content = _d.PlaceWord();
            PlaceBtn.IsEnabled = _d.CanPlace();
            // Once the border is on the plan, the tooltip tells whether anything changed. Before
            // that, it tells whether any floor has an item to place.
            PlaceBtn.ToolTip = _d.PlacedId != null
                ? (_d.Unchanged() ? "Nothing changed yet" : "Lays this border again as set here — one Ctrl+Z takes it back")
                : (_d.WithBorder() > 0 ? "Draws the band and shrinks each field to its inner line — one Ctrl+Z takes it back" : "Choose an item: No Border has nothing to place");
            // The tooltip shows even while the button is disabled, so the reason it is disabled
            // can be read.
            ToolTipService.SetShowOnDisabled(PlaceBtn, true);
            // Remove is shown and enabled only when a placed border exists.
            RemoveBtn.Visibility = _d.PlacedId != null ? Visibility.Visible : Visibility.Collapsed;
            RemoveBtn.IsEnabled = _d.PlacedId != null;
            RemoveBtn.ToolTip = "The band goes and its areas grow back to their outline — one Ctrl+Z brings it back";
        }

        private void Place_Click(object sender, RoutedEventArgs e)
        {
            // Result is set before the dialog ends, so the caller can read it once the window
            // closes.
            if (!_d.CanPlace()) return;                  // nothing to place
            Result = "place";
            Hn.EndDialog(this, true);
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            if (_d.PlacedId == null) return;                                   // nothing on the plan — nothing to remove
            // Declining the question returns without a result, and the window stays open.
            if (!Ask.Act(this, "Remove the Border", "Remove this border?",
                    "Its band is erased and " + _d.Names(_d.CurLay) + " grow back to their outline, exactly.",
                    "Remove the Border", "Keep It", "One Ctrl+Z brings it back.")) return;
            Result = "remove";
            Hn.EndDialog(this, true);
        }

        /// <summary>
        /// Closing leaves Result null, so the caller sees neither place nor remove.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) { Hn.EndDialog(this, false); }
        private void Keys(object sender, KeyEventArgs e)
        {
            // Enter finishes a band being drawn; Esc leaves the drawing, then the open picker.
            if (_d.Drawing != null && (e.Key == Key.Enter || e.Key == Key.Return))
            { e.Handled = true; Act(_d.DrawFinish); return; }
            // Each Esc undoes one thing: drawing mode first, and only then the open picker.
            // Handled keys are not passed on.
            if (_d.Drawing != null && e.Key == Key.Escape)
            { e.Handled = true; Act(() => { _d.Drawing = null; }); return; }
            if (_d.Pop != null && e.Key == Key.Escape)
            { e.Handled = true; Act(() => { _d.Pop = null; }); return; }
        }

        // ============================================================= the preview: drawing
        private LayPt ToV(LayPt p) { return new LayPt(p.X * _vx.X + p.Y * _vy.X, p.X * _vx.Y + p.Y * _vy.Y); }
        /// <summary>
        /// FromV inverts ToV by dividing by the determinant. With vx = (0, 1) and vy = (−1, 0), ToV
        /// maps (1, 0) to (0, 1), and FromV maps (0, 1) back to (1, 0).
        /// </summary>
        private LayPt FromV(LayPt v)
        {
            return new LayPt((_vy.Y * v.X - _vy.X * v.Y) / _vdet, (-_vx.Y * v.X + _vx.X * v.Y) / _vdet);
        }
        /// <summary>
        /// Screen to view, with y flipped. With _k = 0.5 and origin (100, 800), the screen point
        /// (40, 60) becomes (180, 680).
        /// </summary>
        private LayPt Vw(Point s) { return new LayPt(s.X / _k + _ox, _oy - s.Y / _k); }
        /// <summary>
        /// Plan to screen: rotate into view, subtract the origin, scale, and flip y; W undoes it.
        /// </summary>
        private Point S(LayPt p) { var v = ToV(p); return new Point((v.X - _ox) * _k, (_oy - v.Y) * _k); }
        private LayPt W(Point s) { return FromV(Vw(s)); }

        /// <summary>
        /// With rotated axes the visible area is a rotated rectangle in plan space, so the box
        /// bounds the plan points under the stage's four corners.
        /// </summary>
        private void ViewBox(out double x0, out double y0, out double x1, out double y1)
        {
            double w = Stage.ActualWidth, h = Stage.ActualHeight;
            LayMath.Bounds(new[] { W(new Point(0, 0)), W(new Point(w, 0)), W(new Point(w, h)), W(new Point(0, h)) },
                out x0, out y0, out x1, out y1);
        }

        private void Fit()
        {
            // Here W and H are the stage's size, shadowing the method W inside this method.
            double W = Stage.ActualWidth, H = Stage.ActualHeight;
            var pts = new List<LayPt>();
            // Only the outer rings of areas that belong to a floor count, taken in view space so
            // the fit matches the rotated view.
            foreach (var L in _d.Lays) foreach (var id in L.Areas)
                { var ar = _d.Area(id); if (ar != null) pts.AddRange(ar.Outer.Select(ToV)); }
            // With no size or no points the camera is left as it was, and _fitted stays false.
            if (W <= 0 || H <= 0 || pts.Count == 0) return;
            double x0, y0, x1, y1; LayMath.Bounds(pts, out x0, out y0, out x1, out y1);
            // Extents of at least 1 keep a point-like set from dividing by zero. The padding adds
            // 6% of margin on each side.
            double pw = Math.Max(1, x1 - x0), ph = Math.Max(1, y1 - y0), pad = 0.06;
            // The tighter axis wins: on an 800 × 600 stage, a 4000 × 2000 box gives 800/4480 ≈
            // 0.179 against 600/2240 ≈ 0.268, so k ≈ 0.179.
            _k = Math.Min(W / (pw * (1 + 2 * pad)), H / (ph * (1 + 2 * pad)));
            double cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
            // The origin is set so the box's centre lands at the stage's centre.
            _ox = cx - W / (2 * _k); _oy = cy + H / (2 * _k);
            _fitted = true;
        }
        private StreamGeometry Polys(IEnumerable<IList<LayPt>> polys, bool closed = true)
        {
            // Even-odd filling lets the holes, drawn as extra loops in the same geometry, stay
            // empty.
            var g = new StreamGeometry { FillRule = FillRule.EvenOdd };
            using (var ctx = g.Open())
                foreach (var poly in polys)
                {
                    // Null rings and rings of fewer than two points are skipped.
                    if (poly == null || poly.Count < 2) continue;
                    // One flag sets both closed and filled, so open polylines are neither closed
                    // nor filled.
                    ctx.BeginFigure(S(poly[0]), closed, closed);
                    for (int i = 1; i < poly.Count; i++) ctx.LineTo(S(poly[i]), true, false);
                }
            g.Freeze(); return g;
        }
        /// <summary>
        /// Each two-point segment becomes its own open figure in one frozen geometry.
        /// </summary>
        private StreamGeometry Segs(IEnumerable<LayPt[]> segs)
        {
            var g = new StreamGeometry();
            using (var ctx = g.Open())
                foreach (var s in segs) { ctx.BeginFigure(S(s[0]), false, false); ctx.LineTo(S(s[1]), true, false); }
            g.Freeze(); return g;
        }
        private void Add(Geometry g, Brush fill, Brush stroke = null, double th = 1, DoubleCollection dash = null)
        {
            // Preview shapes never take the mouse; clicks are resolved against the gathered hit
            // targets, not the shapes.
            var p = new Path { Data = g, Fill = fill, Stroke = stroke, StrokeThickness = th, IsHitTestVisible = false };
            if (dash != null) p.StrokeDashArray = dash;
            // Round joins only where there is a stroke.
            if (stroke != null) p.StrokeLineJoin = PenLineJoin.Round;
            Stage.Children.Add(p);
        }
        private static DoubleCollection Dash(params double[] d) { return new DoubleCollection(d); }

        /// <summary>A pattern's family set, parsed once.</summary>
        private List<PatFamily> Fams(string pattern)
        {
            // An empty pattern name gives an empty list without touching the cache.
            if (string.IsNullOrEmpty(pattern)) return new List<PatFamily>();
            List<PatFamily> f;
            if (_fams.TryGetValue(pattern, out f)) return f;
            // a pattern that fails to parse is noted and drawn as nothing
            try { f = PatHatch.LayFamilies(pattern) ?? new List<PatFamily>(); }
            catch (Exception x) { Fault.Note("BorderWindow — the pattern " + pattern + " is not drawn", x); f = new List<PatFamily>(); }
            // The result is cached even when empty, so a failing pattern is parsed and noted only
            // once.
            return _fams[pattern] = f;
        }

        private void Draw()
        {
            // The hit targets are cleared with the drawing and gathered again only by DrawEdges.
            // Before the first fit, nothing is drawn and no click target exists.
            Stage.Children.Clear(); Over.Children.Clear(); _hits.Clear();
            if (!_fitted) return;
            try
            {
                // Every area that belongs to some floor here.
                var inBand = new HashSet<string>(_d.Lays.SelectMany(L => L.Areas));
                // the neighbours that touch any floor here, as dim ghosts
                foreach (var a in _d.Areas)
                {
                    // Areas outside every floor are drawn only when they touch one of them, as
                    // dim, dashed neighbours.
                    if (inBand.Contains(a.Id)) continue;
                    if (!inBand.Any(x => Touches(x, a.Id))) continue;
                    // Holes are filled even-odd with the outer ring, so a neighbour's holes stay
                    // dark.
                    var loops = new List<IList<LayPt>> { a.Outer }; loops.AddRange(a.Holes);
                    Add(Polys(loops), B("#1B1B1B"));
                    Add(Polys(new[] { a.Outer }), null, B("#4A4A4A"), 1, Dash(5, 4));
                    Label(a.Id, _d.NameOf(a.Id) + " · next door", B("#6E6E6E"), false, 11);
                }

                // Other floors are drawn first and the open floor last, so its band and edges sit
                // on top.
                for (int i = 0; i < _d.Lays.Count; i++) if (i != _d.Cur) DrawLay(i, false);
                DrawLay(_d.Cur, true);
                var live = _d.Live;
                // the stop pieces
                foreach (var st in BorderPlan.StopPieces(live))
                    Add(Polys(new[] { st.Piece.Poly }), B("#B8893A"), B("#F0C674"), 1.2);
                // one amber ring per width step still unchosen
                foreach (var step in BorderPlan.WidthSteps(live))
                    if (!_d.Steps.ContainsKey(step.Key))
                    {
                        // A 30-pixel ring centred on the step: its top-left corner is placed 15
                        // pixels up and left.
                        var c = S(step.At);
                        var r = new Ellipse { Width = 30, Height = 30, Stroke = Hn.Br(this, "HnAmber"), StrokeThickness = 2.5, IsHitTestVisible = false };
                        Canvas.SetLeft(r, c.X - 15); Canvas.SetTop(r, c.Y - 15); Stage.Children.Add(r);
                    }
                // The drawing line and the picker card come last, over everything else.
                DrawBandLine();
                DrawPop();
                StageHint.Text = _d.StageNote();
            }
            catch (Exception x) { Fault.Note("BorderWindow.Draw", x); }
        }

        private bool Touches(string a, string b)
        {
            // A missing area counts as not touching.
            var A = _d.Area(a); var B2 = _d.Area(b);
            if (A == null || B2 == null) return false;
            // Both areas are compared with their holes included.
            var la = new List<IList<LayPt>> { A.Outer }; la.AddRange(A.Holes);
            var lb = new List<IList<LayPt>> { B2.Outer }; lb.AddRange(B2.Holes);
            return LayFloor.Touches(la, lb);
        }

        /// <summary>
        /// Names sit centred on the outer ring's centroid; an unknown id draws nothing.
        /// </summary>
        private void Label(string id, string text, Brush br, bool bold, double size = 12)
        {
            var a = _d.Area(id);
            if (a == null) return;
            var c = S(LayMath.Centroid(a.Outer));
            var t = new TextBlock { Text = text, FontSize = size, Foreground = br, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, IsHitTestVisible = false };
            // Measured with no limits first, so the text can be centred on its own size.
            t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(t, c.X - t.DesiredSize.Width / 2); Canvas.SetTop(t, c.Y - t.DesiredSize.Height / 2);
            Stage.Children.Add(t);
        }

        private void DrawLay(int i, bool lit)
        {
            // The band geometry is only asked for when the floor has an item, so No Border draws
            // no band and no edges.
            var L = _d.Lays[i]; var it = _d.ItemOf(L.Item);
            var g = it != null ? _d.GeoOf(i) : null;
            // bottom to top: each floor's fill and the field's own hatch, the band, the floor's
            // outline, the open floor's edges, the names
            foreach (var id in L.Areas)
            {
                // Layers run bottom to top: area fill, field hatch, band, outlines, edges, names.
                var ar = _d.Area(id);
                if (ar == null) continue;
                var loops = new List<IList<LayPt>> { ar.Outer }; loops.AddRange(ar.Holes);
                Add(Polys(loops), lit ? B("#2B2B2B") : B("#242424"), null);
                // The field is the part of the area the band leaves, taken from the draft for this
                // area and geometry.
                var f = _d.FieldOf(id, g);
                var fl = new List<IList<LayPt>> { f.Outer }; fl.AddRange(f.Holes);
                DrawField(id, fl, lit);
            }
            // The band is drawn over the fields.
            if (g != null) DrawBand(g, it, L.TrueSize, lit);
            foreach (var id in L.Areas)
            {
                var ar = _d.Area(id);
                if (ar == null) continue;
                var loops = new List<IList<LayPt>> { ar.Outer }; loops.AddRange(ar.Holes);
                // Outlines go over the band, white and heavier on the open floor.
                Add(Polys(loops), null, lit ? Brushes.White : B("#5E5E5E"), lit ? 1.3 : 1.0);
            }
            // Edges, and with them every hit target, exist only for the open floor.
            if (lit && g != null) DrawEdges(g, L);
            foreach (var id in L.Areas) Label(id, _d.NameOf(id), lit ? Brushes.White : B("#8A8A8A"), lit, 12);
        }

        /// <summary>A field's own look: SOLID as a fill; any other pattern hatched over the visible
        /// part of the field and clipped to its outline and holes.</summary>
        private void DrawField(string id, List<IList<LayPt>> loops, bool lit)
        {
            // A field needs an outer loop of at least three points to be filled or hatched.
            if (loops == null || loops.Count == 0 || loops[0] == null || loops[0].Count < 3) return;
            BorderScene.Look lk;
            // A field with no recorded look, or an empty pattern name, gets no fill or hatch.
            if (!_looks.TryGetValue(id, out lk) || lk == null || string.IsNullOrEmpty(lk.Pattern)) return;
            // A SOLID pattern, in any case, is a flat fill in place of a hatch.
            if (string.Equals(lk.Pattern, "SOLID", StringComparison.OrdinalIgnoreCase))
            { Add(Polys(loops), lit ? B("#4A4A4A") : B("#333333")); return; }
            var fams = Fams(lk.Pattern); if (fams.Count == 0) return;
            // A unit scale of zero or less falls back to 1. The origin is scaled by it and the
            // angle turned from radians into degrees.
            double mpu = lk.MmPerU > 0 ? lk.MmPerU : 1;
            var lay = new LayPlace(new LayPt(lk.Origin.X * mpu, lk.Origin.Y * mpu), lk.Angle * 180 / Math.PI);
            // Hatching only over the overlap of the visible box and the field's outer bounds keeps
            // the segment count down at high zoom.
            double x0, y0, x1, y1; ViewBox(out x0, out y0, out x1, out y1);
            double bx0, by0, bx1, by1; LayMath.Bounds(loops[0], out bx0, out by0, out bx1, out by1);
            x0 = Math.Max(x0, bx0); y0 = Math.Max(y0, by0); x1 = Math.Min(x1, bx1); y1 = Math.Min(y1, by1);
            // No overlap means the field is off screen, so nothing is hatched.
            if (x1 <= x0 || y1 <= y0) return;
            // The budget here is 30,000 segments; a pattern over budget is dropped, not partly
            // drawn.
            bool clipped; var segs = LayRender.Segments(fams, x0, y0, x1, y1, lay,
                (lk.Scale > 0 ? lk.Scale : 1) * mpu, 30000, out clipped);
            if (clipped) return;
            var cut = new List<LayPt[]>(segs.Count);
            // Each segment is clipped against the outer loop and the holes, and the pieces are
            // appended to cut.
            foreach (var s in segs) LayMath.ClipSegment(s[0], s[1], loops, cut);
            Add(Segs(cut), null, lit ? B("#6E6E6E") : B("#3E3E3E"), 0.6);
        }

        /// <summary>The band: as Hatch, a fill with the item's hatch laid along each piece's long
        /// side and the inner line; as True Size, the pieces themselves, tinted by kind when cuts
        /// are shown.</summary>
        private void DrawBand(PlanGeo g, BorderItem it, bool trueSize, bool lit)
        {
            var field = lit ? B("#5C503D") : B("#3A3328");          // the band's fill
            var line = lit ? B("#D2BE95") : B("#6A5A40");           // the band's hatch and outline
            // Every piece polygon of the band.
            var band = g.Pieces.Select(p => p.Poly).ToList();
            // As hatch, the band is one fill with the hatch laid piece by piece, plus the inner
            // line.
            if (!trueSize)
            {
                Add(Polys(band), field, null);
                var fams = Fams(it.Hatch);
                if (fams.Count > 0)
                {
                    var cand = new List<LayPt[]>();
                    foreach (var p in g.Pieces)
                    {
                        double px0, py0, px1, py1; LayMath.Bounds(p.Poly, out px0, out py0, out px1, out py1);
                        // a piece whose hatch runs over budget is left plain
                        bool og; var segs = LayRender.Segments(fams, px0, py0, px1, py1,
                            new LayPlace(new LayPt(0, 0), BorderCutList.LongAngle(p.Poly)),
                            it.HatchScale > 0 ? it.HatchScale : 1, 4000, out og);
                        if (og) continue;
                        var poly = new List<IList<LayPt>> { p.Poly };
                        // The hatch is clipped to the piece itself, so lines stop at the piece's
                        // edges.
                        foreach (var s in segs) LayMath.ClipSegment(s[0], s[1], poly, cand);
                    }
                    Add(Segs(cand), null, line, 0.6);
                }
                foreach (var loop in g.Inner)                       // the band's inner line
                    Add(Polys(new[] { loop }), null, line, 0.8);
                // The hatch path ends here and never draws the true-size pieces.
                return;
            }
            // True Size: full, cut, taper, sliver and corner each in its own tint
            if (lit && _d.Cuts)
            {
                Func<PieceKind, IEnumerable<IList<LayPt>>> of = k => g.Pieces.Where(p => p.Kind == k).Select(p => p.Poly);
                Add(Polys(of(PieceKind.Full)), B("#5C503D"));
                Add(Polys(of(PieceKind.Cut)), B("#836B45"));
                Add(Polys(of(PieceKind.Taper)), B("#7C6A4C"));
                Add(Polys(of(PieceKind.Sliver)), B("#CB6A5E"));
                Add(Polys(of(PieceKind.Corner)), B("#A07F52"));
            }
            else Add(Polys(band), field);
            // Every piece is outlined over the fills, tinted or not.
            Add(Polys(band), null, line, 0.7);
        }

        /// <summary>The open floor's edges, seams and island sides, each with its hit target:
        /// neighbour and floor seams in blue (the open one thicker), edges without a band dashed,
        /// corners as small diamonds.</summary>
        private void DrawEdges(PlanGeo g, DraftLay L)
        {
            // When edges are picked one by one, an edge without a band is grey; otherwise it is
            // amber, as something switched off.
            var off = L.PickEdges ? B("#7A7A7A") : Hn.Br(this, "HnAmber");
            for (int li = 0; li < g.Loops.Count; li++)
            {
                // Each edge runs from point i to point i + 1, wrapping, so the last edge closes
                // the ring.
                var Lp = g.Loops[li]; int n = Lp.Pts.Count;
                var seen = new HashSet<string>();
                for (int i = 0; i < n; i++)
                {
                    var a = Lp.Pts[i]; var b = Lp.Pts[(i + 1) % n];
                    var keys = Lp.Keys[i];
                    var line = new List<LayPt> { a, b };
                    // With edges picked, an edge carries the band only when one of its keys is in
                    // On. Otherwise it carries the band unless one of its keys is in Off.
                    bool band = L.PickEdges ? keys.Any(L.On.Contains) : !keys.Any(L.Off.Contains);
                    // An edge shared with a neighbour is drawn and hit as a seam, not as an edge.
                    int si = g.NbrSeams.FindIndex(ns => ns.Loop == li && ns.Edge == i);
                    if (si >= 0)
                    {
                        // Selection compares group heads, so every seam of the open group is drawn
                        // heavy.
                        bool sel = _d.Pop != null && _d.Pop.Kind == 'n' && _d.GroupHead(si) == _d.Pop.X;
                        Add(Polys(new[] { line }, false), null, sel ? B("#4880BC") : B("#7FA3CC"), sel ? 3.5 : 1.4, sel ? null : Dash(2, 4));
                        _hits.Add(new Hit { Kind = 'n', X = si, Line = line });
                    }
                    else
                    {
                        // an edge without a band reads as such
                        if (!band) Add(Polys(new[] { line }, false), null, off, 2.2, Dash(4, 2.5));
                        // Edges with the same arc tag form one arc; a loop without tags gives a
                        // null Arc, and each edge is then its own target.
                        string tag = Lp.Arc != null ? Lp.Arc[i] : null;
                        if (tag != null)
                        {
                            // Only the first edge seen with a tag adds a target, and that edge is
                            // its lowest index.
                            if (seen.Add(tag))
                            {
                                // an arc is one pick: its whole run is hit-tested
                                var run = Enumerable.Range(0, n).Where(e => Lp.Arc[e] == tag).ToList();
                                var arcPts = run.Select(e => Lp.Pts[e]).ToList();
                                // The point after the run's last edge closes it: edges 3, 4 and 5
                                // give points 3, 4, 5 and 6.
                                arcPts.Add(Lp.Pts[(run[run.Count - 1] + 1) % n]);
                                _hits.Add(new Hit { Kind = 'e', Li = li, Ei = i, Line = arcPts });
                            }
                        }
                        else _hits.Add(new Hit { Kind = 'e', Li = li, Ei = i, Line = line });
                    }
                }
            }
            // the seams inside the floor
            for (int fs = 0; fs < g.FloorSeams.Count; fs++)
            {
                // Each seam inside the floor is one straight segment.
                var sm = g.FloorSeams[fs];
                var seg = new List<LayPt> { sm.P0, sm.P1 };
                bool band = L.Seams.ContainsKey(sm.Key);
                bool sel = _d.Pop != null && _d.Pop.Kind == 's' && _d.Pop.X == fs;
                // A seam that carries the band is hidden under it unless its picker is open; it
                // stays clickable either way.
                if (!band || sel) Add(Polys(new[] { seg }, false), null, sel ? B("#4880BC") : B("#7FA3CC"), sel ? 3.5 : 1.6, sel ? null : Dash(3.5, 2.5));
                _hits.Add(new Hit { Kind = 's', X = fs, Line = seg });
            }
            // the islands' sides, read and hit like the outer edges
            for (int x = 0; x < g.Isles.Count; x++)
            {
                var I = g.Isles[x]; int n = I.Pts.Count;
                var seen = new HashSet<string>();
                // An island with no entry in Islands counts as banded all round.
                bool bandAll; bool wholeOn = L.Islands.TryGetValue(I.Key, out bandAll) ? bandAll : true;
                for (int i = 0; i < n; i++)
                {
                    var a = I.Pts[i]; var b = I.Pts[(i + 1) % n];
                    var line = new List<LayPt> { a, b };
                    int si = g.NbrSeams.FindIndex(ns => ns.Isle == x && ns.Edge == i);
                    if (si >= 0)
                    {
                        bool sel = _d.Pop != null && _d.Pop.Kind == 'n' && _d.GroupHead(si) == _d.Pop.X;
                        Add(Polys(new[] { line }, false), null, sel ? B("#4880BC") : B("#7FA3CC"), sel ? 3.5 : 1.4, sel ? null : Dash(2, 4));
                        _hits.Add(new Hit { Kind = 'n', X = si, Line = line });
                    }
                    else
                    {
                        // An island side carries the band only when the island is on and none of
                        // its keys is switched off.
                        bool band = wholeOn && !I.Keys[i].Any(L.IsleOff.Contains);
                        if (!band) Add(Polys(new[] { line }, false), null, Hn.Br(this, "HnAmber"), 2.2, Dash(4, 2.5));
                        string tag = I.Arc[i];
                        if (tag != null)
                        {
                            if (seen.Add(tag))
                            {
                                var run = Enumerable.Range(0, n).Where(e => I.Arc[e] == tag).ToList();
                                var arcPts = run.Select(e => I.Pts[e]).ToList();
                                arcPts.Add(I.Pts[(run[run.Count - 1] + 1) % n]);
                                // An island arc is one target, built like an outer-edge arc.
                                _hits.Add(new Hit { Kind = 'i', X = x, Ei = i, Line = arcPts });
                            }
                        }
                        else _hits.Add(new Hit { Kind = 'i', X = x, Ei = i, Line = line });
                    }
                }
            }

            // the corners: a small diamond each, blue where swapped, and a hit target
            foreach (var cn in g.Corners)
            {
                // The 10-pixel square is rotated 45° about its own centre into a diamond, then
                // centred on the corner.
                var c = S(cn.At);
                var r = new Rectangle { Width = 10, Height = 10, Fill = cn.Swapped ? B("#4880BC") : B("#1F1F1F"), Stroke = cn.Swapped ? B("#CFE0F2") : B("#D2BE95"), StrokeThickness = 1.3,
                    RenderTransform = new RotateTransform(45, 5, 5), IsHitTestVisible = false };
                Canvas.SetLeft(r, c.X - 5); Canvas.SetTop(r, c.Y - 5);
                Stage.Children.Add(r);
                // Corners are hit by point, not by line.
                _hits.Add(new Hit { Kind = 'c', Key = cn.Key, At = cn.At });
            }
        }

        private void DrawBandLine()
        {
            // Nothing is drawn unless a band is being drawn.
            if (_d.Drawing == null) return;
            // The points are copied, so adding the cursor point leaves the draft's list untouched.
            var pts = new List<LayPt>(_d.Drawing);
            if (_mouse != null) pts.Add(_mouse.Value);                 // the rubber band to the cursor
            // Two points are needed before a line shows; the first click alone shows only its
            // square.
            if (pts.Count > 1) Add(Polys(new[] { pts }, false), null, B("#4880BC"), 2, Dash(3, 2));
            // Squares mark the clicked points only, not the cursor.
            foreach (var p in _d.Drawing)
            {
                var c = S(p);
                var d = new Rectangle { Width = 8, Height = 8, Fill = B("#4880BC"), IsHitTestVisible = false };
                Canvas.SetLeft(d, c.X - 4); Canvas.SetTop(d, c.Y - 4); Stage.Children.Add(d);
            }
        }

        /// <summary>The picker card beside the open seam: its heading, the choices as pills with
        /// the current one lit, and a note under them.</summary>
        private void DrawPop()
        {
            string head, note, cur;
            List<KeyValuePair<string, string>> ch;
            // No open picker, or a picker the draft reports as having no choices, draws no card.
            if (_d.Pop == null || !_d.PopChoices(out head, out ch, out note, out cur)) return;
            var g = _d.Geo;
            // A neighbour seam belongs to a group of seams, and the card is placed by the group's
            // middle seam.
            var seam = _d.Pop.Kind == 'n' ? BorderPlan.SeamGroup(g, _d.Pop.X) : null;
            var line = _d.Pop.Kind == 'n'
                ? g.NbrSeams[seam[seam.Count >> 1]] : g.FloorSeams[_d.Pop.X];
            // The card is anchored at the middle of the seam's two end points.
            var c = S((line.P0 + line.P1) * 0.5);

            var sp = new StackPanel { Width = 230 };
            sp.Children.Add(new TextBlock { Text = head, FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
            var pills = new WrapPanel();
            foreach (var p in ch)
            {
                string o = p.Key, one = p.Value;
                // Each pill passes its choice key and its label to the draft through Act.
                pills.Children.Add(Hn.Pill(this, one, o == cur, () => Act(() => _d.Choose(o, one))));
            }
            sp.Children.Add(pills);
            sp.Children.Add(new TextBlock { Text = note, FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            var card = new Border { Child = sp, Padding = new Thickness(8, 6, 8, 6), Background = Hn.Br(this, "HnPanel"),
                BorderBrush = Hn.Br(this, "HnSelEdge"), BorderThickness = new Thickness(1) };
            // Measured first, so its size can keep it inside the stage.
            card.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double cw = card.DesiredSize.Width, chh = card.DesiredSize.Height;
            double w = Stage.ActualWidth, h = Stage.ActualHeight;
            // The card sits 14 pixels right of and below the seam, clamped 4 pixels inside the
            // stage. With w = 600, cw = 246 and c.X = 500, it lands at 350.
            Canvas.SetLeft(card, Math.Max(4, Math.Min(w - cw - 4, c.X + 14)));
            Canvas.SetTop(card, Math.Max(4, Math.Min(h - chh - 4, c.Y + 14)));
            // The card goes on the overlay canvas, which Draw clears along with the stage.
            Over.Children.Add(card);
        }

        // =========================================================================== stage input
        private void Stage_Wheel(object sender, MouseWheelEventArgs e)
        {
            // p is the view point under the cursor before zooming.
            var at = e.GetPosition(Stage); var p = Vw(at);
            // Each wheel event zooms by 1.2 in or out, whatever the size of Delta.
            double f = e.Delta > 0 ? 1.2 : 1 / 1.2; _k *= f;
            // The origin is solved so that p stays under the cursor at the new scale.
            _ox = p.X - at.X / _k; _oy = p.Y + at.Y / _k;
            Draw();
        }

        private void Stage_Down(object sender, MouseButtonEventArgs e)
        {
            // a double-click finishes the band being drawn instead of adding a second point
            if (e.ClickCount == 2 && _d.Drawing != null) { e.Handled = true; Act(_d.DrawFinish); return; }
            // The press is recorded for a possible drag, and the mouse is captured so moves and
            // the release still arrive outside the stage.
            _down = e.GetPosition(Stage); _moved = false; _dox = _ox; _doy = _oy; Stage.CaptureMouse();
        }

        private void Stage_Move(object sender, MouseEventArgs e)
        {
            var at = e.GetPosition(Stage);
            // While drawing, the rubber band tracks the cursor; it redraws here only when no
            // button is down, since a pan redraws anyway.
            if (_d.Drawing != null) { _mouse = W(at); if (_down == null) DrawSoon(); }   // the rubber band follows the cursor
            if (_down == null) return;
            // A left press must travel 3 pixels before it becomes a pan; below that, the release
            // is still a click.
            if (!_moved && (at - _down.Value).Length < 3) return;
            _moved = true;
            // Panning is measured from the press: a 50-pixel drag to the right at _k = 0.5 moves
            // the origin 100 units left.
            _ox = _dox - (at.X - _down.Value.X) / _k;
            _oy = _doy + (at.Y - _down.Value.Y) / _k;
            DrawSoon();
        }

        /// <summary>
        /// True while a redraw is queued, so a burst of moves queues only one.
        /// </summary>
        private bool _drawPending;
        private void DrawSoon()
        {
            if (_drawPending) return;
            _drawPending = true;
            // Background priority lets pending input run first; the flag is cleared just before
            // drawing.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            { _drawPending = false; Draw(); }));
        }

        private void Stage_Up(object sender, MouseButtonEventArgs e)
        {
            var at = e.GetPosition(Stage);
            // A click needs a recorded press that never passed the dead zone.
            bool click = _down != null && !_moved;
            _down = null; Stage.ReleaseMouseCapture();
            // The click runs through Act, so the window re-renders after whatever it changed.
            if (click) Act(() => Click(at));
        }

        private static double SegDist(LayPt p, LayPt a, LayPt b)
        {
            var ab = b - a;
            double len2 = ab.X * ab.X + ab.Y * ab.Y;
            // The projection onto the segment is clamped to its ends; a zero-length segment
            // measures to its start. For a = (0,0), b = (10,0) and p = (15,3), t clamps to 1 and
            // the distance is √34 ≈ 5.83.
            double t = len2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / len2));
            return (p - (a + ab * t)).Length;
        }
        /// <summary>An edge may be several segments — distance to the nearest of them.</summary>
        private static double LineDist(LayPt p, List<LayPt> line)
        {
            // A line of fewer than two points keeps MaxValue, so it is never within tolerance.
            double d = double.MaxValue;
            for (int i = 0; i + 1 < line.Count; i++) d = Math.Min(d, SegDist(p, line[i], line[i + 1]));
            return d;
        }

        // ---- hit targets, gathered while drawing ----
        private sealed class Hit
        {
            public char Kind;            // 'n' neighbour seam · 's' floor seam · 'e' edge · 'i' island side · 'c' corner
            public int Li, Ei;           // edges: loop & edge-start index
            public int X;                // seam or island index

            public string Key;           // corner key
            public List<LayPt> Line;     // clickable geometry
            public LayPt At;             // corner point
        }
        /// <summary>
        /// Gathered by DrawEdges on each draw and read by Click.
        /// </summary>
        private readonly List<Hit> _hits = new List<Hit>();

        private void Click(Point at)              // an action — the window re-renders after
        {
            // The click is mapped to plan space, where the hit lines live.
            var w = W(at);
            if (_d.Drawing != null) { _d.DrawPoint(w); return; }      // a band is being drawn
            double tol = 6 / _k;                 // ~6 px on screen, at any zoom
            // The nearest corner is checked first, with a wider reach of 10 pixels, so a corner
            // wins over the edges that meet at it.
            var cn = _hits.Where(h => h.Kind == 'c').OrderBy(h => (h.At - w).Length).FirstOrDefault();
            if (cn != null && (cn.At - w).Length <= 10 / _k) { _d.ToggleCorner(cn.Key); return; }
            // the nearest target within the tolerance, seams first, then island sides, then edges
            Func<char[], Hit> pick = kinds => (from h in _hits where kinds.Contains(h.Kind) && h.Line != null
                    let d = LineDist(w, h.Line) where d <= tol orderby d select h).FirstOrDefault();
            // Neighbour and floor seams compete by distance alone.
            var n = pick(new[] { 'n', 's' });
            if (n != null) { _d.TogglePop(n.Kind, n.X); return; }
            if (_d.Pop != null) _d.Pop = null;           // a click elsewhere closes the picker
            var i = pick(new[] { 'i' });
            // Island sides are tried before outer edges.
            if (i != null) { _d.ToggleIslandSide(i.X, i.Ei); return; }
            var edge = pick(new[] { 'e' });
            if (edge != null) _d.ToggleEdge(edge.Li, edge.Ei);
            else
            {
                // otherwise a click inside another floor opens that floor
                for (int k = 0; k < _d.Lays.Count; k++) if (k != _d.Cur) foreach (var id in _d.Lays[k].Areas)
                {
                    // With no target near, a click inside another floor's area, but not inside one
                    // of its holes, opens that floor; the open floor's own areas are skipped.
                    var ar = _d.Area(id);
                    if (ar != null && LayMath.Inside(ar.Outer, w) && !ar.Holes.Any(h => LayMath.Inside(h, w)))
                    { _d.SetLay(k); return; }
                }
            }
        }
    }
}
