using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Autodesk.Windows;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Drawing;
using PlacingKinds = LandscapeSuite.Core.Placing.PlacingKinds;

namespace LandscapeSuite.UI
{
    public static partial class PlacingRibbon
    {
        static WayPane _pane;
        static Autodesk.Windows.RibbonTab _tab;
        static string _builtFor;
        static bool _shown, _queued;
        static bool _quiet;
        static Autodesk.Windows.RibbonTab _before;
        static int _tabThread;
        static bool _fitted;
        static DateTime _reshowWindow;
        static int _reshows;

        static LsPic _pic;
        static LsText _item, _pick;
        static Seg _where, _dots, _turnEach;
        static Box _chain, _off;
        static RibbonLabel _chainKey, _chainAlong, _chainOff;
        static RibbonLabel _dotsKey, _turnEachKey;
        static RibbonButton _minus, _plus;
        static Box _spacing;
        static RibbonLabel _caption, _usual;
        static RibbonCombo _pills;
        static string _pillsFor;
        static int _ghostNow;
        static RibbonButton _ghostStep;
        static Seg _mode;
        static RibbonButton _act, _cancel;
        static int _fitStep;
        static LsText _state;
        static string _fitSig;
        const double PillsWidth = 80;
        const double GhostStepWidth = 80 + 4 + 16;
        static Box _typing;
        static bool _keysHooked;
        const string Check = "M3,8 L7,12 L13,4";
        const string Cross = "M4,4 L12,12 M12,4 L4,12";

        const double LiveWidth = 230.0;
        internal const double ActCellWidth = 71.0;
        const double PlantRowsWidth = 112.0;
        const double EdgeHintWidth = 170.0;

        // The ribbon's resize flags, by value.
        const RibbonResizeStyles PanelStyle = (RibbonResizeStyles)110;
        const RibbonResizeStyles HoldStyle = (RibbonResizeStyles)16;
        const RibbonResizeStyles TitleStyle = (RibbonResizeStyles)32;
        const RibbonRowPanelResizeStyle RowStyle = (RibbonRowPanelResizeStyle)1;

        public static bool Shown { get { return _shown; } }

        public static void Follow(WayPane pane)
        {
            if (pane == null) return;
            if (_pane != null) _pane.Shown -= Queue;
            _pane = pane;
            _pane.Shown += Queue;
            Queue();
        }

        public static void Forget(WayPane pane)
        {
            if (!ReferenceEquals(pane, _pane)) return;
            try { _pane.Shown -= Queue; } catch { }
            _pane = null;
            Hide();
        }

        // One turn, however many signals come in.
        static void Queue()
        {
            // One posted turn absorbs any number of signals. The flag is cleared inside the turn
            // before Sync runs, so a signal raised during Sync queues one more turn rather than
            // being lost.
            if (_queued || _pane == null) return;
            _queued = true;
            try
            {
                _pane.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate
                {
                    _queued = false;
                    Sync();
                }));
            }
            catch (Exception ex)
            {
                // If the post itself fails, the flag is cleared here; otherwise every later signal
                // would return early and the tab would never follow the run again.
                _queued = false;
                Fault.Note("PlacingRibbon — the refresh was not queued", ex);
            }
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this means: running and not handed off, or handed
        /// off while a road is drawing. Either way the tab must also be one PlacingTab puts on the
        /// ribbon.
        /// </summary>
        public static bool Wanted(WayPane p) =>
            p != null && (p.Running && !p.HandedOff || p.HandedOff && p.RoadDrawing)
            && PlacingTab.OnRibbon(p.Type, p.WayId);

        static void Sync()
        {
            try
            {
                var p = _pane;
                if (!Wanted(p)) { Hide(); return; }
                var rib = ComponentManager.Ribbon;
                // With no ribbon yet, nothing is hidden or changed; the next signal tries again.
                if (rib == null) return;
                var key = KeyOf(p);
                bool built = false;
                using (Perf.Watch(_shown && _tab != null && _tab.IsVisible ? "placing tab refresh" : "placing tab open"))
                {
                    // The tab is rebuilt only when the pane's key changes; otherwise the same
                    // items are refreshed in place.
                    if (_tab == null || _builtFor != key) { Build(p); _builtFor = key; built = true; }
                    Refresh(p);
                    // Set before anything is shown.
                    FitIfChanged(p, rib.ActualWidth > 200 ? rib.ActualWidth - 2 : 1534, built);
                    PlacingLook.EnsureEverywhere(rib);
                    // Read before Show, so the mark below can tell a first appearance from a
                    // refresh of a tab already on screen.
                    bool wasShown = _shown && _tab != null && _tab.IsVisible;
                    Show(rib, built);
                    if (built || !wasShown) PlacingRun.Mark(built ? "the tab built and shown" : "the tab shown");
                    // Fitting runs once per showing. Hide clears _fitted, so the next showing fits
                    // again.
                    if (built || !_fitted)
                    {
                        _fitted = true;
                        // After the work in hand, never before it.
                        var r = rib; var t = _tab;
                        // The ribbon and tab are captured now, so the later pass fits the tab that
                        // was shown here even if _tab is replaced first.
                        _pane.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(delegate
                        {
                            using (Perf.Watch("placing tab fit"))
                                FitFinish(r, t);
                            PlacingRun.Mark("the tab fitted to the screen");
                        }));
                        // Runs once the system has settled, so the mark is the tab on screen.
                        _pane.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(
                            delegate { PlacingRun.Mark("the tab drawn on screen"); }));
                    }
                }
            }
            catch (Exception ex) { Fault.Note("PlacingRibbon — the tab did not follow the run", ex); }
        }

        internal static Autodesk.Windows.RibbonTab TabFor(WayPane p)
        {
            if (p == null) return null;
            // Taking a new pane here only drops the old pane's subscription; the new pane is not
            // subscribed, so this path does not start queued refreshes.
            if (!ReferenceEquals(p, _pane))
            {
                if (_pane != null) _pane.Shown -= Queue;
                _pane = p;
            }
            var key = KeyOf(p);
            // A tab made on another thread is not reused.
            if (_tabThread != Thread.CurrentThread.ManagedThreadId)
            {
                _tab = null;
                _tabThread = Thread.CurrentThread.ManagedThreadId;
            }
            bool built = false;
            if (_tab == null || _builtFor != key) { Build(p); _builtFor = key; built = true; }
            Refresh(p);
            // No live ribbon width is read here, so the fallback room of 1534 is used.
            FitIfChanged(p, 1534, built);
            return _tab;
        }

        // The tab is shown for as long as the run is; once it is up, following the run is only
        // making sure it stays up.
        static void Show(RibbonControl rib, bool activate)
        {
            // The active tab is remembered only when the tab is not already shown, so adding it
            // again mid-run keeps the tab that was active before the run.
            if (!rib.Tabs.Contains(_tab))
            {
                if (!_shown) _before = rib.ActiveTab;
                _tab.IsContextualTab = true;
                rib.Tabs.Add(_tab);
                rib.ShowContextualTab(_tab, false, true);
                _shown = true;
                return;
            }
            // Looked at, not remembered: the tab can be hidden without a flag here knowing.
            if (!_shown || !_tab.IsVisible)
            {
                if (!_shown) _before = rib.ActiveTab;
                rib.ShowContextualTab(_tab, false, true);
                _shown = true;
                return;
            }
            // Reached only when the tab is already added and visible; it is brought to the front
            // only after a fresh build.
            if (activate) rib.ActiveTab = _tab;
        }

        // When the tab goes from visible to not while it is still wanted, it is shown again.
        // The counter stops a tab the ribbon will not keep from becoming a loop.
        static void OnTabChanged(object s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Reacts only to IsVisible turning false while this class still counts the tab as
            // shown. A Hide clears _shown first, so a hide made here never triggers a reshow.
            if (e == null || e.PropertyName != "IsVisible" || _tab == null || _tab.IsVisible || !_shown) return;
            var now = DateTime.UtcNow;
            // The window restarts once more than a second has passed since it opened. The ninth
            // hide inside one window is ignored, so the ninth and later reshows within that second
            // never happen.
            if ((now - _reshowWindow).TotalSeconds > 1) { _reshowWindow = now; _reshows = 0; }
            if (++_reshows > 8) return;
            // Posted rather than run inline, so the ribbon finishes the change it is making before
            // the tab is put back.
            try { Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(Reshow)); }
            catch (Exception ex) { Fault.Note("PlacingRibbon — the tab was not brought back", ex); }
        }

        internal static int FitFinish(RibbonControl rib, Autodesk.Windows.RibbonTab tab)
        {
            int dropped = 0;
            try
            {
                if (rib == null || tab == null) return 0;
                // Every drop re-fits what is left, so each pass measures again.
                for (int pass = 0; pass < 8; pass++)
                {
                    rib.UpdateLayout();
                    double r = FinishRight(rib, tab);
                    // -1 means no visible Finish panel was found, and then nothing is folded.
                    // Otherwise Finish fits when its right edge is within the ribbon width less 2
                    // px.
                    if (r < 0 || r <= rib.ActualWidth - 2) return dropped;
                    string kind = _pane != null ? KindOf(_pane) : "plant";
                    string way = _pane != null ? _pane.WayId : "place";
                    RibbonPanel lowest = null; int order = int.MaxValue;
                    foreach (var pn in tab.Panels)
                    {
                        // Already folded panels and panels without a source are not candidates.
                        if (pn.IsCollapsed || pn.Source == null) continue;
                        int n = PlacingTab.CollapseOrder(kind, way, TabRead(pn));
                        // Only a positive order can fold. The lowest positive order folds first,
                        // and ties keep the earlier panel.
                        if (n > 0 && n < order) { order = n; lowest = pn; }
                    }
                    if (lowest == null) return dropped;
                    // The hold flag is taken off before folding, so the folded panel no longer
                    // carries it.
                    lowest.ResizeStyle &= ~HoldStyle;
                    lowest.IsCollapsed = true;
                    dropped++;
                }
            }
            catch (Exception ex) { Fault.Note("PlacingRibbon — Finish was not kept on screen", ex); }
            return dropped;
        }

        // The right edge of the Finish panel's content, in the ribbon's own coordinates, or -1.
        static double FinishRight(RibbonControl rib, Autodesk.Windows.RibbonTab tab)
        {
            var stack = new System.Collections.Generic.Stack<System.Windows.DependencyObject>();
            stack.Push(rib);
            while (stack.Count > 0)
            {
                var o = stack.Pop();
                var fe = o as System.Windows.FrameworkElement;
                // The panel control is matched by its type name. Its subtree is not searched
                // further, as the continue below shows.
                if (fe != null && fe.GetType().Name == "RibbonPanelControl")
                {
                    var pn = fe.DataContext as RibbonPanel;
                    if (pn != null && pn.Source != null && pn.Source.Title == "Finish" && tab.Panels.Contains(pn)
                        && fe.IsVisible)
                        return fe.TransformToAncestor(rib).Transform(new System.Windows.Point(fe.ActualWidth, 0)).X;
                    continue;
                }
                int c = System.Windows.Media.VisualTreeHelper.GetChildrenCount(o);
                for (int i = 0; i < c; i++) stack.Push(System.Windows.Media.VisualTreeHelper.GetChild(o, i));
            }
            return -1;
        }

        static void Reshow()
        {
            try
            {
                // Everything is checked again because the run may have ended, or the tab come
                // back, between the post and this call.
                if (!_shown || _tab == null || _tab.IsVisible || !Wanted(_pane)) return;
                var rib = ComponentManager.Ribbon;
                if (rib == null) return;
                // The tab may have been taken out of the ribbon's tabs altogether; it is added
                // back as contextual before being shown.
                if (!rib.Tabs.Contains(_tab)) { _tab.IsContextualTab = true; rib.Tabs.Add(_tab); }
                rib.ShowContextualTab(_tab, false, true);
            }
            catch (Exception ex) { Fault.Note("PlacingRibbon — the tab was not brought back", ex); }
        }

        public static void Hide()
        {
            // Calling Hide twice is harmless. The flags are cleared before the try, so a failure
            // below still leaves this class treating the tab as hidden.
            if (!_shown) return;
            _shown = false;
            _fitted = false;
            try
            {
                var rib = ComponentManager.Ribbon;
                if (rib == null || _tab == null) return;
                bool wasActive = ReferenceEquals(rib.ActiveTab, _tab);
                // Pinned panels are let go before the tab goes.
                foreach (var pn in _tab.Panels.ToArray()) if (pn.IsPinned) pn.IsPinned = false;
                rib.HideContextualTab(_tab);
                if (wasActive)
                {
                    // The tab from before the run is restored only if it is still on the ribbon
                    // and visible; otherwise another tab is activated.
                    if (_before != null && rib.Tabs.Contains(_before) && _before.IsVisible) rib.ActiveTab = _before;
                    else RibbonTab.Activate();
                }
                _before = null;
            }
            catch (Exception ex) { Fault.Note("PlacingRibbon — the tab did not go", ex); }
        }

        /// <summary>
        /// Only the references to items are dropped, so Build can bind them afresh. The tab object
        /// and its handler stay.
        /// </summary>
        static void Forget()
        {
            _panelOf.Clear(); _ways.Clear(); _boxes.Clear(); _typing = null;
            _pic = null; _state = null; _pick = null; _item = null;
            _turnEach = _dots = _where = null;
            _off = _chain = null;
            _turnEachKey = _dotsKey = _chainOff = _chainAlong = _chainKey = null;
            _plus = _minus = null; _spacing = null;
            _usual = _caption = null; _pills = null; _pillsFor = null;
            _mode = null; for (int i = 0; i < _live.Length; i++) _live[i] = null;
            _cancel = _act = null;
            ForgetWays();
        }

        static void Build(WayPane p)
        {
            Forget();
            // A tab built fresh is fitted from step 0.
            _fitStep = 0;
            _fitSig = null;
            // The tab object is made once and reused across builds, so OnTabChanged is attached
            // only once. TabFor nulls it when called on another thread.
            if (_tab == null)
            {
                _tab = new Autodesk.Windows.RibbonTab { Id = "LS_PLACING_TAB", IsContextualTab = true, KeyTip = "PL" };
                _tab.PropertyChanged += OnTabChanged;
                _tabThread = Thread.CurrentThread.ManagedThreadId;
            }
            _tab.Panels.Clear();
            _tab.Title = PlacingTab.Title(p.WayId, MixCount(p));
            string kind = KindOf(p);
            foreach (var name in PlacingTab.Panels(p.Type, kind, p.WayId))
            {
                var src = new RibbonPanelSource { Title = PlacingTab.Shown(name) };
                var panel = new RibbonPanel { Source = src };
                var style = PanelStyle;
                if (PlacingTab.SaysItsAnswer(name))
                    style &= ~TitleStyle;
                panel.ResizeStyle = style;
                if (!PlacingTab.Collapses(name))
                    panel.ResizeStyle = style | HoldStyle;
                else
                {
                    // When the tab has no room for all of it, the panel that answers least folds first.
                    panel.CollapsePanelPriority = PlacingTab.CollapseOrder(kind, p.WayId, name);
                    // Panels are new on every build, so this handler is attached once per panel.
                    panel.PropertyChanged += (s, ev) => {
                        if (ev.PropertyName == "IsCollapsed") SayAnswer((RibbonPanel)s);
                    };
                }
                _panelOf[panel] = name;
                // BuildOther handles a name first. A name that neither it nor the switch knows
                // still gets its panel, left empty.
                if (BuildOther(name, src, p, kind)) { _tab.Panels.Add(panel); continue; }
                switch (name)
                {
                    case "What":   BuildWhat(src); break;
                    case "Way":    BuildWay(src, p); break;
                    case "Place":  BuildPlace(src, p); break;
                    case "Spacing": BuildSpacing(src, p); break;
                    case "Live":   BuildLive(src, p); break;
                    case "Finish": BuildFinish(src); break;
                }
                _tab.Panels.Add(panel);
            }
            // Every row keeps its words when the tab gets narrow.
            foreach (var panel in _tab.Panels)
                if (panel.Source != null) KeepWords(panel.Source.Items);
        }

        // Every row text keeps the space its words need, rows inside rows too.
        static void KeepWords(IEnumerable<RibbonItem> items)
        {
            if (items == null) return;
            foreach (var it in items)
            {
                if (it == null) continue;
                it.ResizeStyle = 0;
                var row = it as RibbonRowPanel;
                if (row != null) { row.SubPanelResizeStyle = RowStyle; KeepWords(row.Items); }
            }
        }

        internal static int FitStep => _fitStep;

        // The items row leads with the picture of what the way draws, a click away from changing.
        static void BuildWhat(RibbonPanelSource src)
        {
            _pic = new LsPic { ShowText = false, ShowImage = true, Size = RibbonItemSize.Large, Width = 4 + 38 + 2,
                ToolTip = "What draws. Click: open Project Items to pick another item; the run carries on with it." };
            _pic.CommandHandler = new Press(o =>
            {
                var open = PlacingRun.OpenItems;
                if (open != null) { open(); return; }
                Focus();
            });
            src.Items.Add(_pic);
            // The name keeps its full width whatever the rest of the panel is doing.
            double tw = WhatTextWidth;
            var stack = new RibbonRowPanel();
            _item = new LsText { Text = "", Width = tw, Strong = true, Sized = true };
            stack.Items.Add(_item);
            stack.Items.Add(new RibbonRowBreak());
            _pick = new LsText { Text = "", Width = tw, Soft = true, Sized = true };
            stack.Items.Add(_pick);
            stack.Items.Add(new RibbonRowBreak());
            _state = new LsText { Text = "", Width = tw, Soft = true, Sized = true };
            stack.Items.Add(_state);
            src.Items.Add(stack);
        }

        static void BuildWay(RibbonPanelSource src, WayPane p)
        {
            string kind = PlacingKinds.Of(p.Type);
            // Three to a row, so the panel is three cells wide.
            var stack = new RibbonRowPanel();
            int i = 0;
            foreach (var way in PlacingTab.WaysOf(p.Type, p.WayId))
            {
                // A break comes before the 4th, 7th and later ways. Five ways, for example, give
                // rows of 3 and 2.
                if (i > 0 && i % 3 == 0) stack.Items.Add(new RibbonRowBreak());
                i++;
                string word = PlacingWays.RowWord(way);
                string tip = PlacingTab.WayTip(way, PlacingKinds.Line(kind, way.Id,
                    p.Type != null ? p.Type.ItemId : null, p.Type != null ? p.Type.Pick : null));
                var tog = Toggle(word, WayCellWidth, tip, () =>
                {
                    if (_pane != null) _pane.PickWay(way.Id, null);
                }, true);
                tog.KeyTip = PlacingTab.WayKeyTip(way.Id);
                _ways[way.Id] = tog;
                stack.Items.Add(tog);
            }
            src.Items.Add(stack);
        }

        // Padding before the first panel, then the panels, each with the 12px panel separator after it.
        internal static double TabRight(Autodesk.Windows.RibbonTab tab)
        {
            if (tab == null) return 0;
            // Each panel adds its width plus the 12 px separator and 2 px, and the last 2 px are
            // taken back. Two panels of 100 give 6 + 114 + 114 - 2 = 232.
            double x = 6;
            foreach (var pn in tab.Panels) x += PanelWidth(pn) + 12 + 2;
            return x - 2;
        }

        internal static double PanelWidth(RibbonPanel p)
        {
            double w = 0;
            if (p == null || p.Source == null) return 0;
            foreach (var it in p.Source.Items)
            {
                // Only the items before the first panel break count; the rest sit in the panel's
                // dropdown.
                if (it is RibbonPanelBreak) break;
                w += ItemWidth(it);
            }
            if ((p.ResizeStyle & TitleStyle) == 0) return w;
            // A panel that keeps its title is never narrower than it; a title costs about a tenth
            // more than its own letters.
            return Math.Max(w, PlacingLook.TextWidth(p.Source.Title ?? "", false, false) * 1.1);
        }

        static double ItemWidth(RibbonItem it)
        {
            if (it == null || !it.IsVisible) return 0;
            // The spacer names how wide it is.
            if (it is LsSpacer) return it.Width;
            // Rows stack vertically: the panel is as wide as its widest row, not the sum.
            if (it is RibbonRowPanel row)
            {
                double widest = 0, run = 0;
                foreach (var r in row.Items)
                {
                    if (r is RibbonRowBreak) { widest = Math.Max(widest, run); run = 0; }
                    else run += ItemWidth(r);
                }
                return Math.Max(widest, run);
            }
            // An item not measured yet is measured from its text.
            double text = it.Width;
            // NaN or zero means no width has been set, so the width of the text is used instead.
            if (double.IsNaN(text) || text <= 0) text = PlacingLook.TextWidth(it.Text ?? "", false, false);
            // Buttons with words and labels are given a tenth more; a way shown as a picture and
            // the live rows are not.
            return (it is RibbonToggleButton && !(it is LsWay w && w.Pic)
                       || (it is RibbonLabel && !(it is LsLive))
                    ? text * 1.1 : text) + 2;
        }

        // What fits decides what the tab says: the first step whose head panels fit the room.
        static void Fit(WayPane p, double room)
        {
            if (_tab == null || p == null) return;
            double fixedRight = TabRight(_tab) - HeadWidth();
            int step = 0;
            // Step 0 is tried first and each later step is narrower. If no step fits, the step
            // ends at 6.
            for (; step < 6; step++)
                if (fixedRight + HeadWidthAt(step, p) <= room) break;
            // When the step is unchanged, the head panels are not rebuilt.
            if (step == _fitStep) return;
            _fitStep = step;
            RebuildHead(p);
        }

        // Called on every refresh, built or not: the tab is framed again only when the room or
        // the widths of its items have changed, or when it was built fresh.
        static void FitIfChanged(WayPane p, double room, bool rebuilt)
        {
            try
            {
                if (_tab == null) return;
                var sb = new System.Text.StringBuilder();
                // The room is written in whole pixels with the invariant culture, so the signature
                // is the same on every locale.
                sb.Append(room.ToString("0", System.Globalization.CultureInfo.InvariantCulture)).Append('|');
                foreach (var pn in _tab.Panels)
                    if (pn.Source != null) Sig(pn.Source.Items, sb);
                string sig = sb.ToString();
                // A fresh build always frames, even when the signature matches.
                if (!rebuilt && sig == _fitSig) return;
                Frame();
                _fitSig = sig;
            }
            catch (Exception ex) { Fault.Note("PlacingRibbon — the tab was not fitted", ex); }
        }

        static void Sig(IEnumerable<RibbonItem> items, System.Text.StringBuilder sb)
        {
            foreach (var it in items)
            {
                if (it == null) continue;
                // The signature stops at a panel break, the same place PanelWidth stops measuring.
                if (it is RibbonPanelBreak) { sb.Append('/'); return; }
                if (!it.IsVisible) { sb.Append('-'); continue; }
                if (it is RibbonRowPanel row) { sb.Append('('); Sig(row.Items, sb); sb.Append(')'); continue; }
                if (it is LsSpacer) continue;
                // A name that sizes itself is written down as such, not by its width of the moment.
                bool dressed = it is LsWay || it is LsPic || (it is LsText && ((LsText)it).Sized);
                // Items that size themselves are written as "s", so a change in their current
                // width alone does not frame the tab again.
                sb.Append(dressed ? "s" : ((int)Math.Round(double.IsNaN(it.Width) ? 0 : it.Width)).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',');
            }
        }

        static double HeadWidth()
        {
            double w = 0;
            foreach (var pn in _tab.Panels) if (pn.Source != null && Fitted(TabRead(pn))) w += PanelWidth(pn) + 14;
            return w;
        }

        // How wide the panels that follow the fit would be at the given step.
        static double HeadWidthAt(int step, WayPane p)
        {
            // At step 0 these are the photo and name widths for that step, with padding. The name
            // gets the same tenth extra that ItemWidth gives text.
            double what = PlacingTab.WhatPhotoPx(step) + 4 + 2 + PlacingTab.WhatNameWidth(step) * 1.1 + 2;
            double ways = 0;
            bool words = PlacingTab.WayWords(step);
            foreach (var way in PlacingTab.WaysOf(p.Type, p.WayId))
                ways += PlacingLook.WayCellWidth(PlacingWays.RowWord(way), words, PlacingTab.WayIconAt(step)) + 2;
            bool plantRows = !PlacingRoads.IsRoad(p.Type) && KindOf(p) == "plant";
            // For plant items that are not roads, the live panel is never counted narrower than
            // 102 px.
            double live = Math.Max(PlacingTab.LiveWidthAt(PlacingTab.LiveWidthFor(p.WayId, KindOf(p)), step) + 2, plantRows ? 102 : 0);
            // The live panel is counted only when the tab has one.
            return what + 14 + ways + 14 + (_tab.Panels.Any(pn => TabRead(pn) == "Live") ? live + 14 : 0);
        }

        static bool Fitted(string panel) => panel == "What" || panel == "Way" || panel == "Live";

        internal static string IdOf(RibbonPanel pn)
        {
            string id; return pn != null && _panelOf.TryGetValue(pn, out id) ? id : null;
        }

        static string TabRead(RibbonPanel pn)
        {
            string id;
            return _panelOf.TryGetValue(pn, out id) ? id : pn.Source != null ? pn.Source.Title : null;
        }

        // Just the panels whose width depends on the fit; the rest keep what they have.
        static void RebuildHead(WayPane p)
        {
            foreach (var pn in _tab.Panels.ToArray())
            {
                string n = TabRead(pn);
                if (!Fitted(n)) continue;
                pn.Source.Items.Clear();
                if (n == "What") BuildWhat(pn.Source);
                else if (n == "Way") { _ways.Clear(); BuildWay(pn.Source, p); }
                else BuildLive(pn.Source, p);
                KeepWords(pn.Source.Items);
            }
            Refresh(p);
        }

        // Every panel with a fixed width is filled out to it; the one panel without takes what is
        // left of the tab.
        internal static void Frame()
        {
            if (_tab == null) return;
            RibbonPanel fill = null; // What is left of the row is given to it.
            double before = 0; // Width of the panels without a fixed width.
            foreach (var pn in _tab.Panels)
            {
                if (pn.Source == null) continue;
                // The spacers from the last frame are removed first, so spacers never pile up over
                // repeated frames.
                foreach (var s in pn.Source.Items.OfType<LsSpacer>().ToList()) pn.Source.Items.Remove(s);
                double w = PlacingFrame.FixedOuter(TabRead(pn));
                if (w > 0) Fill(pn, PlacingFrame.Content(w) - PanelWidth(pn));
                else { before += PanelWidth(pn) + 12 + 2; fill = pn; } // 12px panel separator.
            }
            // The unfixed panel gets what remains of 750 px after the other unfixed panels. With
            // one 300 px panel before it, it is filled by 450.
            if (fill != null) Fill(fill, 750 - before);
        }
    }
}
