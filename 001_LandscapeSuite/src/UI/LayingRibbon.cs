/*
 * Keeps one contextual ribbon tab in step with a LayingTabHost. Show queues, and ShowNow runs,
 * Sync, which makes or reuses the host's tab, writes its panels through Fill, takes any other
 * laying tab off, and shows and activates it. Hide takes the tab away and returns to the tab that
 * was active before. Panels are built once per shape signature (Sig) and then refreshed in place
 * by writer delegates, so their controls and focus survive each sync. Every button, list and box
 * press goes through Press, which hands an action key to the live host only when the press comes
 * from the same tab id and no write is under way (_quiet).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Windows;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Laying;
using TabPanel = LandscapeSuite.Core.Laying.TabPanel;

namespace LandscapeSuite.UI
{
    public static class LayingRibbon
    {
        /// <summary>
        /// The host whose tab is wanted now. Every press and list read checks against it, so
        /// controls left over from an earlier host with another tab id do nothing.
        /// </summary>
        private static LayingTabHost _host;
        /// <summary>
        /// Id of the tab now shown, or null when none is shown; Shown reports null as an empty
        /// string.
        /// </summary>
        private static string _shownId;
        /// <summary>
        /// The tab that was active before the first laying tab went up. Hide brings it back.
        /// </summary>
        private static Autodesk.Windows.RibbonTab _before;
        /// <summary>
        /// True while one Sync waits on the dispatcher, so several Show calls in a row give one
        /// sync, and that sync reads the newest _host.
        /// </summary>
        private static bool _queued;
        /// <summary>
        /// True while Fill writes the items. PressCmd.Execute, Press and a list's CurrentChanged
        /// all ignore events in that time.
        /// </summary>
        private static bool _quiet;
        /// <summary>
        /// Start of the current one-second window in which a sticky tab is brought back; _reshows
        /// counts the re-shows inside it.
        /// </summary>
        private static DateTime _reshowWindow;
        private static int _reshows;

        /// <summary>
        /// Width of each live line. The second line gives up Take It's width plus 4 while that
        /// button shows.
        /// </summary>
        private const double LiveWidth = 246;
        private const string Check = "M3,8 L7,12 L13,4";
        private const string Cross = "M4,4 L12,12 M12,4 L4,12";
        /// <summary>
        /// Action keys that stand for "the host's own act and cancel". Press swaps them for the
        /// live host's ActKey and CancelKey, so the two large buttons follow the host without a
        /// rebuild.
        /// </summary>
        private const string ActCell = "0001act";
        private const string CancelCell = "0001cancel";
        /// <summary>
        /// True while code sets a list's items or current item, so CurrentChanged does not report
        /// that as a pick. SetCurrent saves and restores it, so a nested set does not clear an
        /// outer one.
        /// </summary>
        private static bool _filling;

        /// <summary>
        /// One per tab id: the ribbon tab, plus the shape signature and the writer for each panel
        /// position. Fill keeps Sigs, Ups and Tab.Panels the same length and in the same order.
        /// </summary>
        private sealed class TabState
        {
            public Autodesk.Windows.RibbonTab Tab;
            public readonly List<string> Sigs = new List<string>();
            public readonly List<Action<TabPanel>> Ups = new List<Action<TabPanel>>();
        }

        /// <summary>
        /// Tabs by id. They are kept after Hide, so the next Show reuses the same tab object and
        /// its built panels.
        /// </summary>
        private static readonly Dictionary<string, TabState> _tabs =
            new Dictionary<string, TabState>(StringComparer.Ordinal);
        /// <summary>
        /// Every text box built, with its action key. ItemOf uses it to tell the tab's boxes from
        /// any other WPF text box, and Take reads the action from it.
        /// </summary>
        private static readonly Dictionary<RibbonTextBox, string> _boxes =
            new Dictionary<RibbonTextBox, string>();
        /// <summary>
        /// Cache of rendered glyphs ("g|" keys) and loaded pictures ("p|" keys). A fallback glyph
        /// is cached under a picture key too, so a missing file is looked for only once per key.
        /// </summary>
        private static readonly Dictionary<string, ImageSource>
            _imgs = new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counter added to every item id, so each id made by Id differs from all the others in the
        /// session.
        /// </summary>
        private static int _ids;

        public static string Shown
        {
            get { return _shownId == null ? "" : _shownId; }
        }

        /// <summary>
        /// Sets the wanted host and queues one Sync on the ribbon's dispatcher, or on the current
        /// thread's dispatcher when there is no ribbon. A call made while a sync is already queued
        /// only replaces _host. A null host is ignored; Hide is the way to clear it.
        /// </summary>
        public static void Show(LayingTabHost host)
        {
            if (host == null) { return; }
            _host = host;
            if (_queued) { return; }
            _queued = true;
            try
            {
                var rib = ComponentManager.Ribbon;
                var disp = rib != null ? rib.Dispatcher : System.Windows.Threading.Dispatcher.CurrentDispatcher;
                disp.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
                {
                    // Cleared before Sync, so a Show made during the sync queues another one.
                    _queued = false;
                    Sync();
                }));
            }
            catch (Exception ex)
            {
                // When the queueing fails, the flag is cleared so the next Show can try again.
                _queued = false;
                Fault.Note("LayingRibbon — the refresh was not queued", ex);
            }
        }

        /// <summary>
        /// Like Show, but syncs at once on the calling thread instead of waiting for the
        /// dispatcher.
        /// </summary>
        public static void ShowNow(LayingTabHost host)
        {
            if (host == null) { return; }
            _host = host;
            Sync();
        }

        /// <summary>
        /// A tab is made the first time its id is seen and is then reused; only its title is
        /// written when it changes. Fill runs under _quiet. After that, any other laying tab still
        /// on the ribbon is taken off, this one is added if it is missing, and it is shown and made
        /// active when it was not the one shown or has been hidden. Errors are noted, not thrown.
        /// </summary>
        private static void Sync()
        {
            // Read once, so the whole sync works on one host.
            var built = _host;
            if (built == null) { return; }
            try
            {
                var rib = ComponentManager.Ribbon;
                // With no ribbon nothing is built; a later Show tries again.
                if (rib == null) { return; }
                PlacingLook.EnsureEverywhere(rib);

                TabState st;
                if (!_tabs.TryGetValue(built.TabId, out st))
                {
                    st = new TabState();
                    _tabs[built.TabId] = st;
                }
                // The visibility watcher is attached only when the tab is made, so it is never
                // attached twice.
                if (st.Tab == null)
                {
                    st.Tab = new Autodesk.Windows.RibbonTab
                    {
                        Id = built.TabId,
                        // Shown as a contextual tab
                        IsContextualTab = true,
                        // Reached by its key tip
                        KeyTip = built.KeyTip
                    };
                    st.Tab.PropertyChanged += OnTabChanged;
                }
                // The title is set only when it differs.
                if (st.Tab.Title != built.Title) { st.Tab.Title = built.Title; }

                // Set around Fill only. Writing IsChecked, Current or text may raise the controls'
                // own events, and those must not reach the host as presses.
                _quiet = true; // writing the items must not read back as pressing
                try { Fill(st, built); }
                finally { _quiet = false; }

                // Whoever held a tab before is put away first
                foreach (KeyValuePair<string, TabState> kv in _tabs)
                {
                    // Skips this tab itself and tabs that were never built.
                    if (kv.Key == built.TabId || kv.Value.Tab == null) { continue; }
                    if (rib.Tabs.Contains(kv.Value.Tab)) { Take(rib, kv.Value); }
                }

                if (!rib.Tabs.Contains(st.Tab))
                {
                    // Remembered only before any laying tab is shown. Switching straight from one
                    // laying tab to another keeps the first remembered tab. Example: on Home, Show
                    // A sets _before to Home; Show B takes A off and keeps Home; Hide makes Home
                    // active again.
                    if (_shownId == null) { _before = rib.ActiveTab; }
                    // Marked contextual before it is added to the ribbon
                    st.Tab.IsContextualTab = true;
                    rib.Tabs.Add(st.Tab);
                }
                // Shows it again also when the same tab is still on the ribbon but has been
                // hidden.
                if (_shownId != built.TabId || !st.Tab.IsVisible)
                {
                    // Covers a tab that was already on the ribbon but not shown, where the add
                    // step above did not remember the active tab.
                    if (_shownId == null && _before == null) { _before = rib.ActiveTab; }
                    rib.ShowContextualTab(st.Tab, false, true);
                    rib.ActiveTab = st.Tab;
                }
                // Recorded only after the tab is up. An exception above leaves the earlier id in
                // place.
                _shownId = built.TabId;
            }
            catch (Exception ex)
            {
                Fault.Note("LayingRibbon — the tab did not follow the run", ex);
            }
        }

        public static void Hide()
        {
            // Cleared first, so a press from a control still on screen is dropped by Press.
            _host = null;
            // The text put away with the tab: its box is gone, and a leftover
            // mark would mean left open next time
            _typing = null;
            _typingTb = null;
            _dirty = false;
            // With nothing shown, only the host and typing state are cleared.
            if (_shownId == null) { return; }
            _shownId = null;
            try
            {
                var rib = ComponentManager.Ribbon;
                if (rib == null) { return; }
                foreach (TabState st in _tabs.Values)
                {
                    if (st.Tab != null && rib.Tabs.Contains(st.Tab)) { Take(rib, st); }
                }
                // Its own try, so a failure to restore the earlier tab still lets _before be
                // cleared.
                try
                {
                    if (_before != null && rib.Tabs.Contains(_before) && _before.IsVisible) { rib.ActiveTab = _before; }
                }
                catch { }
                _before = null;
            }
            catch (Exception ex)
            {
                Fault.Note("LayingRibbon — the tab did not go", ex);
            }
        }

        /// <summary>
        /// Unpins, hides and removes the tab. Each step has its own guard, so one that fails does
        /// not stop the next.
        /// </summary>
        private static void Take(RibbonControl rib, TabState st)
        {
            try
            {
                // Let go of a panel pinned open before the tab is taken off,
                // so its pin cannot outlive it
                foreach (RibbonPanel p in st.Tab.Panels) { if (p.IsPinned) { p.IsPinned = false; } }
            }
            catch { }
            try { rib.HideContextualTab(st.Tab); }
            catch (Exception ex) { Fault.Note("LayingRibbon — a tab was not hidden", ex); }
            try { rib.Tabs.Remove(st.Tab); }
            catch (Exception ex) { Fault.Note("LayingRibbon — a tab was not taken off", ex); }
        }

        /// <summary>
        /// Pins or lets go of one of the shown tab's panels, found by its
        /// title; returns whether such a panel was found.
        /// </summary>
        public static bool PinSlide(string panelTitle, bool open)
        {
            try
            {
                TabState st;
                // Looks only in the tab now shown. With nothing shown it returns false and changes
                // nothing.
                if (_shownId == null || !_tabs.TryGetValue(_shownId, out st) || st.Tab == null) { return false; }
                foreach (RibbonPanel p in st.Tab.Panels)
                {
                    // Matched by the exact title; only the first panel with that title is pinned
                    // or let go.
                    if (p.Source != null && p.Source.Title == panelTitle) { p.IsPinned = open; return true; }
                }
            }
            catch (Exception ex) { Fault.Note("LayingRibbon — the slide-out did not open", ex); }
            return false;
        }

        /// <summary>Opens or puts away one of the tab's slide-out panels,
        /// returning whether it is now open — for The Mix, which is opened
        /// and put away by one key.</summary>
        public static bool ToggleSlide(string panelTitle)
        {
            try
            {
                TabState st;
                // Same lookup as PinSlide: only the shown tab, matched by exact title.
                if (_shownId == null || !_tabs.TryGetValue(_shownId, out st) || st.Tab == null) { return false; }
                foreach (RibbonPanel p in st.Tab.Panels)
                {
                    if (p.Source != null && p.Source.Title == panelTitle)
                    {
                        // Flips the pin and reports the new state. Closed gives true and pins it;
                        // a second call gives false and lets it go.
                        p.IsPinned = !p.IsPinned;
                        return p.IsPinned;
                    }
                }
            }
            catch (Exception ex) { Fault.Note("LayingRibbon — The Mix did not drop down", ex); }
            return false;
        }

        /// <summary>
        /// Acts only when the shown tab turns invisible and the live host is Sticky. It then queues
        /// a re-add and re-show. At most 8 re-shows run in one window: the window restarts once
        /// more than a second has passed since it began. Example: window opens at 0 s, presses 1 to
        /// 8 pass, a ninth at 0.5 s is ignored, and at 1.2 s the window restarts with the count at
        /// 1.
        /// </summary>
        private static void OnTabChanged(object s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            try
            {
                Autodesk.Windows.RibbonTab t = s as Autodesk.Windows.RibbonTab;
                if (e == null || e.PropertyName != "IsVisible" || t == null
                    || t.IsVisible || _shownId == null || t.Id != _shownId) { return; }
                var built = _host;
                // Only a sticky tab is brought back once hidden
                if (built == null || !built.Sticky) { return; }
                DateTime now = DateTime.UtcNow;
                // _reshowWindow starts at DateTime.MinValue, so the first hide always opens a new
                // window.
                if ((now - _reshowWindow).TotalSeconds > 1) { _reshowWindow = now; _reshows = 0; }
                if (++_reshows > 8) { return; }
                // Done on the dispatcher, not in the handler. The checks are repeated when it
                // runs, since a Hide or another Show may have come in between.
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
                {
                    try
                    {
                        var rib = ComponentManager.Ribbon;
                        // Dropped if the tab was hidden on purpose or another tab took over in the
                        // meantime.
                        if (rib == null || _shownId == null || t.Id != _shownId) { return; }
                        // Back on the ribbon if it was taken off, then shown
                        if (!rib.Tabs.Contains(t))
                        {
                            t.IsContextualTab = true;
                            rib.Tabs.Add(t);
                        }
                        rib.ShowContextualTab(t, false, true);
                    }
                    catch (Exception ex2)
                    {
                        Fault.Note("LayingRibbon — the tab was not brought back", ex2);
                    }
                }));
            }
            catch (Exception ex)
            {
                Fault.Note("LayingRibbon — the tab's visibility", ex);
            }
        }

        /// <summary>
        /// Compares panels position by position. When a position has the same signature as before,
        /// its stored writer rewrites the existing panel. Otherwise a new panel is built, written,
        /// and put in that position, replacing the old one or added at the end. Panels past the
        /// wanted count are removed. Example: old [A,B,C], wanted [A,D]: position 0 is rewritten,
        /// position 1 is replaced by D, position 2 is removed.
        /// </summary>
        private static void Fill(TabState st, LayingTabHost host)
        {
            Autodesk.Windows.RibbonTab tab = st.Tab;
            // A host with no panel list is treated as an empty list, which removes every panel.
            List<TabPanel> wanted = host.Panels ?? new List<TabPanel>();

            // Panels keep their place: one with the same build is rewritten in
            // its place, so its word boxes keep focus across every build
            for (int i = 0; i < wanted.Count; i++)
            {
                string sig = Sig(wanted[i]);
                // Also requires that the position still holds a panel on the tab.
                if (i < st.Sigs.Count && st.Sigs[i] == sig && i < tab.Panels.Count)
                {
                    // A writer that throws is noted, and the loop goes on to the later panels.
                    try { st.Ups[i](wanted[i]); }
                    catch (Exception ex) { Fault.Note("LayingRibbon — a panel was not written", ex); } 
                    continue;
                }
                Action<TabPanel> up;
                RibbonPanel panel = Build(wanted[i], host, out up);
                // The contents put in before the panel goes on screen
                try { up(wanted[i]); }
                catch (Exception ex) { Fault.Note("LayingRibbon — a new panel was not written", ex); } 
                // Sigs and Ups are set in the same slot as the panel, so the three lists stay
                // aligned.
                if (i < tab.Panels.Count)
                {
                    // An old panel pinned open is let go before it is replaced
                    RibbonPanel old = tab.Panels[i];
                    if (old.IsPinned) { old.IsPinned = false; }
                    tab.Panels.RemoveAt(i);
                    tab.Panels.Insert(i, panel);
                    st.Sigs[i] = sig;
                    st.Ups[i] = up;
                }
                else
                {
                    tab.Panels.Add(panel);
                    st.Sigs.Add(sig);
                    st.Ups.Add(up);
                }
            }
            // Panels the build no longer has
            while (tab.Panels.Count > wanted.Count)
            {
                tab.Panels.RemoveAt(tab.Panels.Count - 1);
                st.Sigs.RemoveAt(st.Sigs.Count - 1);
                st.Ups.RemoveAt(st.Ups.Count - 1);
            }
        }

        // ------------------------------------------------------------------
        // Panels

        /// <summary>What a panel is built from — everything that decides its
        /// SHAPE: kinds, words and build values, never the live values the
        /// writers refresh.</summary>
        internal static string Sig(TabPanel p)
        {
            // Frame room is rounded, so a fraction of a unit does not rebuild the panel. The
            // picture flag, the part count, the live line's lens and Take It, and the act and
            // cancel words are all part of the shape. Example: title "Rows", FrameRoom 12.4, no
            // picture, one row with a Key cell of text "W" and action "w" gives
            // "Rows|12|KeyW@w;/#".
            StringBuilder sb = new StringBuilder();
            sb.Append(p.Title).Append('|').Append(Math.Round(p.FrameRoom)).Append('|').Append(p.Picture ? "P" : "");
            sb.Append(p.Parts != null ? "R" + p.Parts.Length : "");
            sb.Append(p.Live != null ? "L" + (p.Lens.HasValue ? "Z" : "") + (p.TakeIt ? "T" : "") : "");
            sb.Append(p.Act != null ? "A" + p.Act + "/" + p.Cancel : "");
            // Writes each cell's kind, segment words, fixed text (only for Key cells and for
            // buttons whose words do not change), action, segment actions and step amount. The
            // press delegates hold the actions and step, so a change in any of these means a new
            // build. Each row ends with '/'.
            Action<List<TabCell>> few = delegate(List<TabCell> r)
            {
                foreach (TabCell c in r)
                {
                    sb.Append(c.Kind).Append(c.Words != null ? "[" + string.Join(",", c.Words) + "]" : "")
                      .Append(c.Kind == CellKind.Key || (c.Kind == CellKind.Btn && !c.Says) ? c.Text : "")
                      .Append('@').Append(c.Act).Append(c.Acts != null ? "{" + string.Join(",", c.Acts) + "}" : "")
                      .Append(c.Kind == CellKind.Step ? c.StepBy.ToString(CultureInfo.InvariantCulture) : "").Append(';');
                }
                sb.Append('/');
            };
            foreach (List<TabCell> r in p.Rows) { few(r); }
            // '#' separates the main rows from the slide-out rows, so the same cells moved from
            // one to the other give a different signature.
            sb.Append("#");
            foreach (List<TabCell> r in p.Slide) { few(r); }
            return sb.ToString();
        }

        /// <summary>
        /// Exactly one kind is built, in this order of precedence: parts, else live lines, else act
        /// buttons, else picture, rows, spacer and slide-out. Every builder adds its writers to
        /// ups. The returned update runs them in the order they were added.
        /// </summary>
        private static RibbonPanel Build(TabPanel tp, LayingTabHost host, out Action<TabPanel> update)
        {
            RibbonPanelSource src = new RibbonPanelSource { Title = tp.Title };
            RibbonPanel p = new RibbonPanel { Source = src };
            p.ResizeStyle = RibbonResizeStyles.NoResize | RibbonResizeStyles.NoFadeOverride |
                            RibbonResizeStyles.NoImageTextSwapForVertical;
            List<Action<TabPanel>> ups = new List<Action<TabPanel>>();

            if (tp.Parts != null) { BuildParts(src, tp, host, ups); }
            else if (tp.Live != null) { BuildLive(src, tp, host, ups); }
            else if (tp.Act != null) { BuildAct(src, tp, host, ups); }
            else
            {
                if (tp.Picture) { BuildPicture(src, tp, host, ups); }
                if (tp.Rows.Count > 0) { src.Items.Add(Rows(tp.Rows, host, ups, delegate(TabPanel q) { return q.Rows; }, false)); }
                // Frame room under 0.5 adds no spacer.
                if (tp.FrameRoom >= 0.5)
                {
                    src.Items.Add(new LsSpacer { Text = "", Width = tp.FrameRoom, ShowText = false });
                }
                if (tp.Slide.Count > 0)
                {
                    // Items after the panel break go to the panel's slide-out part.
                    src.Items.Add(new RibbonPanelBreak());
                    // The slide-out rows go three to a column
                    for (int i = 0; i < tp.Slide.Count; i += 3)
                    {
                        // A copy of i for the delegate. The loop variable itself would hold its
                        // value from after the loop.
                        int first = i;
                        List<List<TabCell>> rows =
                            tp.Slide.Skip(i).Take(3).ToList();
                        src.Items.Add(Rows(rows, host, ups,
                            delegate(TabPanel q)
                            {
                                return q.Slide.Skip(first).Take(3).ToList();
                            }, true));
                    }
                }
            }
            // Every item keeps its size: nothing is shrunk when room runs short
            KeepWords(src.Items);

            update = delegate(TabPanel q) { foreach (Action<TabPanel> a in ups) { a(q); } };
            return p;
        }

        /// <summary>
        /// Sets no-resize on every item and, recursively, on each row panel and its items.
        /// </summary>
        private static void KeepWords(System.Collections.Generic.IEnumerable<RibbonItem> items)
        {
            if (items == null) { return; }
            foreach (RibbonItem it in items)
            {
                if (it == null) { continue; }
                it.ResizeStyle = RibbonItemResizeStyles.NoResize;
                RibbonRowPanel row = it as RibbonRowPanel;
                if (row != null)
                {
                    row.SubPanelResizeStyle = RibbonRowPanelResizeStyle.NoResize;
                    KeepWords(row.Items);
                }
            }
        }

        private static string Id(LayingTabHost host, string kind)
        {
            // Example: a Violet host, kind "box", with the counter at 41 gives "V:LSLAY_box_42".
            // The counter only goes up, so a rebuilt item gets a new id.
            return (host.Violet ? "V:" : "") + "LSLAY_" + kind + "_" + (++_ids).ToString(CultureInfo.InvariantCulture);
        }

        // --- What comes in, built once ---

        private static void BuildParts(RibbonPanelSource src, TabPanel tp, LayingTabHost host, List<Action<TabPanel>> ups)
        {
            // The parts are toggle buttons 46 wide. Parts 0 and 1 go on the first line and the
            // rest on the second.
            RibbonRowPanel row = new RibbonRowPanel();
            RibbonToggleButton[] cells = new RibbonToggleButton[tp.Parts.Length];
            for (int i = 0; i < tp.Parts.Length; i++)
            {
                // A row break after the first two parts
                if (i == 2) { row.Items.Add(new RibbonRowBreak()); }
                // Each part's button presses that part's own action
                string act = i < LayingTab.PartActs.Length ? LayingTab.PartActs[i] : null;
                RibbonToggleButton b = Toggle(host, PartWord(tp, i), 46,
                    "The " + tp.Parts[i] + " part: its panel comes up in the middle.", true,
                    delegate { Press(host, act, null, 0); });
                cells[i] = b;
                row.Items.Add(b);
            }
            src.Items.Add(row);
            // Checks only the selected part, and rewrites a part's words when its Δ mark comes or
            // goes.
            ups.Add(delegate(TabPanel p)
            {
                for (int i = 0; i < cells.Length; i++)
                {
                    On(cells[i], i == p.PartSel);
                    string w = PartWord(p, i);
                    if (cells[i].Text != w) { cells[i].Text = w; }
                }
            });
            for (int i = 0; i < cells.Length; i++) { On(cells[i], i == tp.PartSel); }
        }

        private static string PartWord(TabPanel p, int i)
        {
            // Example: parts {"A","B"} with PartDelta {1}: part 1 reads "B Δ", part 0 stays "A".
            return p.Parts[i] + (p.PartDelta != null && System.Linq.Enumerable.Contains(p.PartDelta, i) ? " Δ" : "");
        }

        private static void BuildLive(RibbonPanelSource src, TabPanel tp, LayingTabHost host, List<Action<TabPanel>> ups)
        {
            // Three live lines, with Take It beside the second and the lens
            // beside the third — built once, then written.
            RibbonRowPanel row = new RibbonRowPanel();
            LsLive[] lines = new LsLive[3];
            RibbonButton take = null;
            RibbonButton lens = null;
            for (int i = 0; i < 3; i++)
            {
                if (i > 0) { row.Items.Add(new RibbonRowBreak()); }
                // Each line gets its own id; they are never rebuilt by a write, only rewritten.
                lines[i] = new LsLive { Text = "", Width = LiveWidth, Line = i, Id = Id(host, "live") };
                row.Items.Add(lines[i]);
                if (i == 1 && tp.TakeIt)
                {
                    // Take It pinned to the right of the Δ line
                    take = Plain(host, "Take It", PlacingLook.CellWidth("Take It"),
                        "Take Best Cuts: Start ▸ Best Cuts (Lay is one Ctrl+Z).", delegate { Press(host, "TakeIt", null, 0); });
                    row.Items.Add(take);
                }
                if (i == 2 && tp.Lens.HasValue)
                {
                    // The lens takes 78, and with the line at 164 the third row stays near the
                    // live width.
                    lines[2].Width = 164;   // the lens button takes the line's last slot
                    lens = Plain(host, LayingTab.LensWords(tp.Lens.Value), 78, LensTip, delegate { Press(host, "Lens", null, 0); });
                    row.Items.Add(lens);
                }
            }
            src.Items.Add(row);
            Action<TabPanel> up = delegate(TabPanel p)
            {
                for (int i = 0; i < 3; i++)
                {
                    LiveLine ln = p.Live != null && i < p.Live.Length ? p.Live[i] : null;
                    // A Delta line is marked "▲ ". A missing line shows empty.
                    string words = ln != null ? (ln.Tone == LiveTone.Delta ? "▲ " : "") + ln.Text : "";
                    if (lines[i].Text != words) { lines[i].Text = words; }
                    // Always set, even cleared: a line must not keep a tip
                    // once its words are gone
                    lines[i].ToolTip = string.IsNullOrEmpty(words) ? null : ((object)(ln != null && ln.Tip != null ? ln.Tip : words));
                }
                // Take It only when there is a best cut to take — and the ▲
                // line keeps all the width then, none going to a missing button
                bool takeOn = p.Live != null && p.Live.Length > 1 && p.Live[1].Button != null;
                if (take != null)
                {
                    if (take.IsVisible != takeOn) { take.IsVisible = takeOn; }
                    double w = takeOn ? LiveWidth - take.Width - 4 : LiveWidth;
                    // A width change under half a unit is not written.
                    if (Math.Abs(lines[1].Width - w) > 0.5) { lines[1].Width = w; }
                }
                // The lens button names the lens's current setting
                if (lens != null && p.Lens.HasValue)
                {
                    string lw = LayingTab.LensWords(p.Lens.Value);
                    if (lens.Text != lw) { lens.Text = lw; }
                }
            };
            up(tp);
            ups.Add(up);
        }

        private static void BuildAct(RibbonPanelSource src, TabPanel tp, LayingTabHost host, List<Action<TabPanel>> ups)
        {
            // Both large buttons share this width. Each press passes a placeholder key that Press
            // turns into the live host's key.
            const double lrgW = 71;
            LsAct act = new LsAct
            {
                Text = tp.Act, ShowText = true, ShowImage = true,
                // Large, with its picture above the words
                Size = RibbonItemSize.Large, Width = lrgW, Id = Id(host, "act"),
                Orientation = Orientation.Vertical,
                LargeImage = Glyph(Check, 32), Image = Glyph(Check, 16), KeyTip = "L"
            };
            act.CommandHandler = new PressCmd(delegate { Press(host, ActCell, null, 0); });
            LsCancel cancel = null;
            if (tp.Cancel != null)
            {
                cancel = new LsCancel
                {
                    Text = tp.Cancel, ShowText = true, ShowImage = true,
                    Size = RibbonItemSize.Large, Width = lrgW, Id = Id(host, "cancel"),
                    Orientation = Orientation.Vertical,
                    LargeImage = Glyph(Cross, 32), Image = Glyph(Cross, 16), KeyTip = "C"
                };
                cancel.CommandHandler = new PressCmd(delegate { Press(host, CancelCell, null, 0); });
            }
            src.Items.Add(act);
            if (cancel != null) { src.Items.Add(cancel); }
            ups.Add(delegate(TabPanel p)
            {
                // The sub-line, when there is one, goes under the action's words.
                string words = p.Act + (string.IsNullOrEmpty(p.ActSub) ? "" : Environment.NewLine + p.ActSub);
                if (act.Text != words) { act.Text = words; }
                if (cancel != null && p.Cancel != null && cancel.Text != p.Cancel) { cancel.Text = p.Cancel; }
                // Flipped only when wrong: ActOff true with the button enabled turns it off, and
                // the reverse turns it on.
                if (act.IsEnabled == p.ActOff) { act.IsEnabled = !p.ActOff; }
                // The reason on hover while the action is off, none otherwise
                act.ToolTip = p.ActOff ? p.ActTip : null;
            });
        }

        private static void BuildPicture(RibbonPanelSource src, TabPanel tp, LayingTabHost host, List<Action<TabPanel>> ups)
        {
            // The item's own picture, else the kind of thing — Band a tiled
            // band, Shape a cross-section, or the plan grid for material
            ImageSource img = PictureOf(host, tp.Title);
            const double pw = 44;
            LsPic pic = new LsPic { ShowText = false, ShowImage = true, Size = RibbonItemSize.Large, Width = pw,
                                    Image = img, LargeImage = img, Id = Id(host, "pic"),
                                    ToolTip = LayingTab.PictureTip(tp.PicAct) };
            // Title and picture action as built. A click looks up the live host's panel of the
            // same title and uses its current PicAct, falling back to the action it was built
            // with.
            string title0 = tp.Title, pa0 = tp.PicAct;
            pic.CommandHandler = new PressCmd(delegate
            {
                TabPanel now = _host != null ? _host.Panels.FirstOrDefault(delegate(TabPanel q) { return q.Title == title0; }) : null;
                string key = now != null ? now.PicAct : pa0;
                if (key != null) { Press(host, key, null, 0); }
            });
            src.Items.Add(pic);
            // The small form has no word lines. Its tip joins the non-empty lines with " · " and
            // adds the picture tip after " — ". Example: lines {"Granite","","40 mm"} with tip
            // "Pick" give "Granite · 40 mm — Pick".
            if (tp.PicSmall)
            {
                // A small picture carries its lines in its tip instead of
                // beside it
                ups.Add(delegate(TabPanel p)
                {
                    ImageSource x = PictureOf(_host != null ? _host : host, p.Title);
                    if (x != pic.Image) { pic.Image = x; pic.LargeImage = x; }
                    string words = string.Join(" · ", (p.PicLines ?? new string[0]).Where(delegate(string s) { return !string.IsNullOrEmpty(s); }));
                    string tip = LayingTab.PictureTip(p.PicAct);
                    pic.ToolTip = words + (string.IsNullOrEmpty(tip) ? "" : " — " + tip);
                });
                return;
            }
            // The last image set. A new one is written only when PictureOf returns a different
            // object, which a cached picture for the same title does not.
            ImageSource shown = img;
            ups.Add(delegate(TabPanel p)
            {
                // The item's own picture follows the item
                ImageSource x = PictureOf(_host != null ? _host : host, p.Title);
                if (x != shown) { shown = x; pic.Image = x; pic.LargeImage = x; }
                string tip = LayingTab.PictureTip(p.PicAct);
                if (!Equals(pic.ToolTip, tip)) { pic.ToolTip = tip; }
            });

            // The picture's three lines beside it: the first strong, the
            // last soft
            RibbonRowPanel wordsRow = new RibbonRowPanel();
            RibbonItem[] wordsCells = new RibbonItem[3];
            for (int i = 0; i < 3; i++)
            {
                if (i > 0) { wordsRow.Items.Add(new RibbonRowBreak()); }
                LsText line = new LsText { Text = tp.PicLines != null && i < tp.PicLines.Length ? tp.PicLines[i] : "",
                                           Width = 120, Strong = i == 0, Soft = i == 2, Sized = true, Id = Id(host, "t") };
                wordsCells[i] = line;
                wordsRow.Items.Add(line);
            }
            src.Items.Add(wordsRow);
            ups.Add(delegate(TabPanel p)
            {
                for (int i = 0; i < 3; i++)
                {
                    LsText line = wordsCells[i] as LsText;
                    // A missing or null line is written as empty text, and its tip follows its
                    // words.
                    string lw = p.PicLines == null || i >= p.PicLines.Length ? "" : p.PicLines[i] ?? "";
                    if (line != null && line.Text != lw) { line.Text = lw; line.ToolTip = lw; }
                }
            });
        }

        // --- What comes in three lines, rewritten each frame ---

        private static RibbonRowPanel Rows(List<List<TabCell>> rows, LayingTabHost host, List<Action<TabPanel>> ups,
            Func<TabPanel, List<List<TabCell>>> rowsOf, bool slide)
        {
            // Builds the rows as one row panel with breaks between them. made keeps what Cell
            // returned for each cell: an item, or an array of segment buttons.
            RibbonRowPanel row = new RibbonRowPanel();
            List<List<object>> made = new List<List<object>>();
            for (int i = 0; i < rows.Count; i++)
            {
                if (i > 0) { row.Items.Add(new RibbonRowBreak()); }
                List<object> line = new List<object>();
                foreach (TabCell b in rows[i])
                {
                    line.Add(Cell(row, b, host));
                }
                made.Add(line);
            }
            // The writer reads its rows from the new panel through rowsOf and walks only as far as
            // both the new rows and the built cells go. A shorter new row leaves its extra cells
            // as they were.
            ups.Add(delegate(TabPanel p)
            {
                List<List<TabCell>> mine = rowsOf(p);
                for (int i = 0; i < mine.Count && i < made.Count; i++)
                {
                    for (int j = 0; j < mine[i].Count && j < made[i].Count; j++)
                    {
                        Write(made[i][j], mine[i][j]);
                    }
                }
            });
            // First write, made at build.
            for (int i = 0; i < rows.Count; i++)
            {
                for (int j = 0; j < rows[i].Count; j++) { Write(made[i][j], rows[i][j]); }
            }
            return row;
        }

        private static object Cell(RibbonRowPanel row, TabCell c, LayingTabHost host)
        {
            // Default widths when the cell gives none: Key 66, Box 52, Drop 94, Step 24, a Btn its
            // text's width, Text its measured words. A Gap is at least 1 wide.
            switch (c.Kind)
            {
                case CellKind.Key:
                    LsKey key = new LsKey { Text = c.Text, Id = Id(host, "key") };
                    key.Width = c.Width > 0 ? c.Width : 66;
                    row.Items.Add(key); return key;
                case CellKind.Seg:
                    // One toggle per word. Each presses its own action from Acts, and a word with
                    // no action there gets null, which Press ignores.
                    RibbonToggleButton[] segs = new RibbonToggleButton[c.Words.Length];
                    for (int i = 0; i < c.Words.Length; i++)
                    {
                        string act = c.Acts != null && i < c.Acts.Length ? c.Acts[i] : null;
                        segs[i] = Toggle(host, c.Words[i], 0, SegTip(c, i), false,
                            delegate { Press(host, act, null, 0); });
                        row.Items.Add(segs[i]);
                    }
                    return segs;
                case CellKind.Box:
                    // The box's keys are heard once for every box
                    EnsureKeys();
                    LsBox b = new LsBox { Width = c.Width > 0 ? c.Width : 52, TextValue = c.Text ?? "",
                                          ShowImage = false, IsEmptyTextValid = false,
                                          InvokesCommand = true, AcceptTextOnLostFocus = true,
                                          SelectTextOnFocus = true,
                                          Id = Id(host, "box"), ToolTip = c.Tip };
                    string act2 = c.Act;
                    // The ribbon's own command (Enter on the box) goes through Typed to Take, the
                    // same path as the class key handler.
                    b.CommandHandler = new PressCmd(delegate { Typed(host, b, act2); });
                    // Registered so ItemOf and Take can find the box's action later.
                    _boxes[b] = act2;
                    row.Items.Add(b); return b;
                case CellKind.Step:
                    string act3 = c.Act;
                    double by = c.StepBy;
                    // The step amount travels with the press. A negative step gets the tip "Less",
                    // any other "More".
                    RibbonButton step = Plain(host, c.Text, 24, by < 0 ? "Less" : "More",
                        delegate { Press(host, act3, null, by); });
                    row.Items.Add(step); return step;
                case CellKind.Drop:
                    LsCombo combo = Combo(host, c.Act, c.Width > 0 ? c.Width : 94, c.Text, c.Tip);
                    row.Items.Add(combo); return combo;
                case CellKind.Btn:
                    string act4 = c.Act;
                    RibbonButton btn = Plain(host, c.Text, c.Width > 0 ? c.Width : PlacingLook.CellWidth(c.Text), c.Tip,
                        delegate { Press(host, act4, null, 0); });
                    row.Items.Add(btn); return btn;
                case CellKind.Gap:
                    LsText gap = new LsText { Text = "", Width = Math.Max(1, c.Width), Sized = true, Id = Id(host, "gap") };
                    row.Items.Add(gap); return gap;
                default:
                    // No width given = word width; the words also stand as
                    // the tip
                    LsText t = new LsText { Text = c.Text ?? "", Soft = !c.Amber, Sized = c.Width > 0,
                                            Width = c.Width > 0 ? c.Width : PlacingLook.TextWidth(c.Text, false, false),
                                            Id = Id(host, "t"), ToolTip = c.Text };
                    row.Items.Add(t); return t;
            }
        }

        private static string SegTip(TabCell c, int i)
        {
            // Tip order: the segment's own tip when it is set and not empty, else the cell's tip,
            // else the segment's word.
            return c.Tips != null && i < c.Tips.Length && !string.IsNullOrEmpty(c.Tips[i]) ? c.Tips[i] : (c.Tip ?? c.Words[i]);
        }

        private static void Write(object made, TabCell c)
        {
            // Segments: the one at Sel is checked. A segment is enabled only when the cell is not
            // disabled, its index is not in Off, and the cell has Acts. Example: Sel 1, Off {2},
            // three segments: 0 is enabled and unchecked, 1 is enabled and checked, 2 is disabled.
            RibbonToggleButton[] segs = made as RibbonToggleButton[];
            if (segs != null)
            {
                for (int i = 0; i < segs.Length; i++)
                {
                    On(segs[i], i == c.Sel);
                    bool lit = !c.Disabled && (c.Off == null || !c.Off.Contains(i)) && c.Acts != null;
                    if (segs[i].IsEnabled != lit) { segs[i].IsEnabled = lit; }
                    string tip = c.Tips != null && i < c.Tips.Length && !string.IsNullOrEmpty(c.Tips[i]) ? c.Tips[i] : c.Tip ?? c.Words[i];
                    if (!(segs[i].ToolTip is string) || (string)segs[i].ToolTip != tip) { segs[i].ToolTip = tip; }
                }
                return;
            }
            RibbonItem item = made as RibbonItem;
            if (item == null) { return; }
            // Other items are enabled when not disabled and either have an action or are a Key,
            // Text or Gap cell.
            bool on = !c.Disabled && (c.Act != null || c.Kind == CellKind.Key || c.Kind == CellKind.Text || c.Kind == CellKind.Gap)
                    ;
            // a Drop is live whenever it is not disabled
            if (c.Kind == CellKind.Drop) { on = !c.Disabled; }
            if (item.IsEnabled != on) { item.IsEnabled = on; }
            // Each item keeps its own tip, cleared when it has none
            if (c.Kind != CellKind.Key && c.Kind != CellKind.Gap)
            {
                string own = OwnTip(c);
                if (!(item.ToolTip is string) || (string)item.ToolTip != own)
                {
                    // A null tip is not written over a null tip.
                    if (item.ToolTip != null || own != null) { item.ToolTip = own; }
                }
            }
            LsBox box = item as LsBox;
            if (box != null)
            {
                // A box the keyboard holds is not written over
                if (!ReferenceEquals(_typing, box))
                {
                    if ((box.TextValue ?? "") != (c.Text ?? "")) { box.TextValue = c.Text ?? ""; }
                }
                return;
            }
            LsCombo combo = item as LsCombo;
            // A list shows the cell's text as its current item.
            if (combo != null) { SetCurrent(combo, c.Text); return; }
            RibbonButton rb = item as RibbonButton;
            if (rb != null && c.Kind == CellKind.Btn && c.Says)
            {
                // A button whose words change with what it would do
                if (rb.Text != (c.Text ?? "")) { rb.Text = c.Text ?? ""; }
                return;
            }
            LsText t = item as LsText;
            if (t != null && c.Kind == CellKind.Text)
            {
                // An amber text gets "▲ " and loses the soft look; a plain one is soft.
                string w = (c.Amber ? "▲ " : "") + c.Text;
                if (t.Text != w) { t.Text = w; t.Soft = !c.Amber; }
            }
        }

        // ------------------------------------------------------------------
        // Presses

        private static void Press(LayingTabHost built, string act, double? number, double step)
        {
            // Dropped while the tab is being written, when no host is live, or when the control
            // was built for another tab id. A missing or empty action, after the act and cancel
            // keys are swapped, is dropped too.
            LayingTabHost host = _host;
            if (_quiet || host == null || built == null || host.TabId != built.TabId) { return; }
            if (act == ActCell) { act = host.ActKey; }
            else if (act == CancelCell) { act = host.CancelKey; }
            if (string.IsNullOrEmpty(act)) { return; }
            // A box still holding a typed mark (left without Enter) lets its
            // number in before a plain press
            if (!number.HasValue && step == 0) { CommitTyping(); }
            try { if (host.Press != null) { host.Press(act, number, step); } }
            catch (Exception ex) { Fault.Note("LayingRibbon — a press on the tab", ex); }
        }

        /// <summary>Hands the keyboard back to the drawing.</summary>
        private static void Focus()
        {
            // Any failure to move focus is ignored.
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); }
            catch { }
        }

        // --- Cells: set a value and its words only ---

        private static void On(RibbonToggleButton b, bool on)
        {
            // Set only on change.
            if (b.IsChecked != on) { b.IsChecked = on; }
        }

        private static RibbonToggleButton Toggle(LayingTabHost host, string text, double width, string tip, bool way, Action click)
        {
            // A part button is an LsWay, a segment an LsSeg. A width of 0 takes the text's width.
            RibbonToggleButton b = way ? (RibbonToggleButton)new LsWay() : new LsSeg();
            b.Text = text;
            b.ShowText = true; b.ShowImage = false; b.Size = RibbonItemSize.Standard; b.Id = Id(host, way ? "way" : "seg");
            b.Orientation = Orientation.Horizontal;
            b.ToolTip = tip;
            b.CommandHandler = new PressCmd(click);
            b.Width = width > 0 ? width : PlacingLook.CellWidth(text);
            return b;
        }

        /// <summary>
        /// Every plain button, step or not, is an LsStep with the given width and tip.
        /// </summary>
        private static RibbonButton Plain(LayingTabHost host, string text, double width, string tip, Action click)
        {
            LsStep b = new LsStep { Text = text, ShowText = true, ShowImage = false, Size = RibbonItemSize.Standard,
                                    Width = width, ToolTip = tip, Id = Id(host, "step"), Orientation = Orientation.Horizontal };
            b.CommandHandler = new PressCmd(click);
            return b;
        }

        private static LsCombo Combo(LayingTabHost host, string act, double width, string current, string tip)
        {
            LsCombo cb = new LsCombo { Width = width, IsEditable = false, ShowText = true, ShowImage = false,
                                       Id = Id(host, "combo"), ToolTip = tip };
            SetCurrent(cb, current);
            if (act != null)
            {
                // The list is read afresh at the moment it opens
                cb.Opening = delegate { FillList(host, cb, act); };
                cb.DropDownOpened += delegate { FillList(host, cb, act); };
                cb.CurrentChanged += delegate(object s, RibbonPropertyChangedEventArgs e)
                {
                    // Only items FillList made carry an int Tag. A pick of one reports its index
                    // to the host, and the keyboard then goes back to the drawing.
                    if (_quiet || _filling) { return; }
                    RibbonButton pick = cb.Current as RibbonButton;
                    if (pick == null || !(pick.Tag is int)) { return; }
                    LayingTabHost live = _host;
                    try { if (live != null && live.TabId == host.TabId && live.Picked != null) { live.Picked(act, (int)pick.Tag); } }
                    catch (Exception ex) { Fault.Note("LayingRibbon — a row picked", ex); }
                    Focus();
                };
            }
            return cb;
        }

        private static void FillList(LayingTabHost host, LsCombo cb, string act)
        {
            // The list is read of the tab that is live now
            LayingTabHost h = _host != null ? _host : host;
            IList<string> list = h.ListFor != null ? h.ListFor(act) : null;
            // With no list from the host, the items already there stay.
            if (list == null) { return; }
            _filling = true;
            try
            {
                RibbonButton cur = cb.Current as RibbonButton;
                // The current item is kept by its text. Example: current "Sand" and list
                // {"Gravel","Sand"}: the new "Sand" item, Tag 1, becomes current without being
                // reported.
                string keep = cur != null ? cur.Text : null;
                cb.Items.Clear();
                RibbonButton pick = null;
                for (int i = 0; i < list.Count; i++)
                {
                    RibbonButton r = new RibbonButton { Text = list[i], ShowText = true, ShowImage = false, Tag = i };
                    cb.Items.Add(r);
                    if (list[i] == keep) { pick = r; }
                }
                if (pick != null) { cb.Current = pick; }
            }
            finally { _filling = false; }
        }

        private static void SetCurrent(LsCombo cb, string words)
        {
            words = words ?? "";
            RibbonButton cur = cb.Current as RibbonButton;
            // Nothing to do when the current item already has these words.
            if (cur != null && cur.Text == words) { return; }
            bool prev = _filling;
            _filling = true;
            try
            {
                RibbonButton pick = cb.Items.OfType<RibbonButton>().FirstOrDefault(delegate(RibbonButton b) { return b.Text == words; });
                // With no item of these words, the list becomes that one item. It has no Tag, so
                // it is never reported as a pick.
                if (pick == null) { cb.Items.Clear(); pick = new RibbonButton { Text = words, ShowText = true, ShowImage = false }; cb.Items.Add(pick); }
                cb.Current = pick;
            }
            finally { _filling = prev; }
        }
        // ------------------------------------------------------------------
        // A tab's own keyboard

        /// <summary>The tip a cell's item shows of its own.</summary>
        internal static string OwnTip(TabCell c)
        {
            // The cell's tip first. Failing that, a Step gets "Less" or "More" by its sign, a Text
            // cell its own words, and anything else no tip.
            return c != null ? (c.Tip ?? (c.Kind == CellKind.Step ? (c.StepBy < 0 ? "Less" : "More") : (c.Kind == CellKind.Text ? c.Text : null))) : null;
        }

        /// <summary>Puts a box's marked quantity in, keeping it on the line.</summary>
        private static void CommitTyping()
        {
            RibbonTextBox item = _typing;
            TextBox tb = _typingTb;
            // Runs only while a tab box holds focus and its text has changed since it got focus.
            if (item == null || tb == null || !_dirty) { return; }
            try { Take(item, tb.Text); }
            catch (Exception ex) { Fault.Note("LayingRibbon — the number being typed was not taken", ex); }
        }

        /// <summary>
        /// The tab box now holding the keyboard, and its WPF TextBox.
        /// </summary>
        private static RibbonTextBox _typing;
        private static TextBox _typingTb;
        /// <summary>
        /// Set on a text change while that box has focus, so text written from code at other times
        /// does not count as typing.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// Class handlers apply to every TextBox in the process, so they are registered only once.
        /// </summary>
        private static bool _keysHooked;

        /// <summary>Hooked once: the focus, text and keys of every text box,
        /// answered only for the tab's own boxes.</summary>
        private static void EnsureKeys()
        {
            if (_keysHooked) { return; }
            _keysHooked = true;
            try
            {
                Type box = typeof(TextBox);
                EventManager.RegisterClassHandler(box, UIElement.GotKeyboardFocusEvent,
                    new KeyboardFocusChangedEventHandler(delegate(object s, KeyboardFocusChangedEventArgs e)
                {
                    RibbonTextBox mine = ItemOf(s as DependencyObject);
                    // Any tab box getting focus starts clean.
                    if (mine != null) { _typing = mine; _typingTb = s as TextBox; _dirty = false; }
                }));
                EventManager.RegisterClassHandler(box, TextBoxBase.TextChangedEvent,
                    new TextChangedEventHandler(delegate(object s, TextChangedEventArgs e)
                {
                    TextBox tb = s as TextBox;
                    // Only the recorded box, and only while it holds focus.
                    if (tb != null && ReferenceEquals(tb, _typingTb) && tb.IsKeyboardFocusWithin) { _dirty = true; }
                }));
                EventManager.RegisterClassHandler(box, UIElement.PreviewKeyDownEvent,
                    new KeyEventHandler(delegate(object s, KeyEventArgs e)
                {
                    // Enter takes the number at once, stops the key there, and hands the keyboard
                    // back to the drawing.
                    if (e.Key != Key.Return && e.Key != Key.Return) { return; }
                    RibbonTextBox mine = ItemOf(s as DependencyObject);
                    if (mine == null) { return; }
                    Take(mine, ((TextBox)s).Text);
                    e.Handled = true;
                    Focus();
                }));
                EventManager.RegisterClassHandler(box, UIElement.LostKeyboardFocusEvent,
                    new KeyboardFocusChangedEventHandler(delegate(object s, KeyboardFocusChangedEventArgs e)
                {
                    RibbonTextBox mine = ItemOf(s as DependencyObject);
                    if (mine == null) { return; }
                    // Leaving the box: a changed number is taken, and the typing state is cleared
                    // either way.
                    if (ReferenceEquals(_typing, mine))
                    {
                        // Left with a mark on it: its number is taken
                        if (_dirty) { Take(mine, ((TextBox)s).Text); }
                        _typing = null; _typingTb = null; _dirty = false;
                    }
                }));
            }
            catch (Exception ex) { Fault.Note("LayingRibbon — the boxes' keys are not heard", ex); }
        }

        /// <summary>The tab's box a piece of a text box belongs to.</summary>
        private static RibbonTextBox ItemOf(DependencyObject d)
        {
            // Walks up at most 8 visual parents, looking for a FrameworkElement whose DataContext
            // is one of this tab's boxes. Anything deeper or foreign gives null.
            for (int i = 0; d != null && i < 8; i++, d = VisualTreeHelper.GetParent(d))
            {
                FrameworkElement fe = d as FrameworkElement;
                RibbonTextBox item = fe != null ? fe.DataContext as RibbonTextBox : null;
                if (item != null && _boxes.ContainsKey(item)) { return item; }
            }
            return null;
        }

        /// <summary>Takes what was put in a box, read as a size or as a
        /// plain number by the box's action.</summary>
        private static void Take(RibbonTextBox item, string text)
        {
            // The typing state is cleared first, so the write that follows may overwrite the box.
            _typing = null; _typingTb = null; _dirty = false;
            string act;
            if (item == null || !_boxes.TryGetValue(item, out act) || _host == null) { return; }
            double? number;
            // The box's action decides whether the text is read as a size or as a plain number.
            if (LayingKeys.IsSize(act)) { number = LayingKeys.ReadSize(text); }
            else { number = LayingKeys.ReadNumber(text); }
            if (number.HasValue)
            {
                Press(_host, act, number.Value, 0);
            }
            else { Show(_host); }   // put back to the number it was
        }

        /// <summary>
        /// The box's committed text value is taken as typed.
        /// </summary>
        private static void Typed(LayingTabHost host, RibbonTextBox item, string act)
        {
            Take(item, item.TextValue);
        }

        /// <summary>A glyph drawn from path data, in the ink that suits a
        /// dark or light ribbon.</summary>
        private static ImageSource Glyph(string path, int px)
        {
            bool dark = PlacingRibbon.DarkRibbon();
            // Cached by path, size and ribbon shade, so a change between dark and light gets a new
            // glyph.
            string key = "g|" + path + "|" + px + "|" + dark;
            ImageSource ready;
            if (_imgs.TryGetValue(key, out ready)) { return ready; }
            try
            {
                SolidColorBrush ink = new SolidColorBrush(dark
                    ? Color.FromRgb(230, 230, 230) : Color.FromRgb(60, 60, 60));
                DrawingVisual v = new DrawingVisual();
                using (DrawingContext cx = v.RenderOpen())
                {
                    // The path is drawn on a 16-unit square scaled to px. At 32 the scale is 2,
                    // and the 1.6 pen draws 3.2 pixels wide.
                    cx.PushTransform(new ScaleTransform(px / 16.0, px / 16.0));
                    cx.DrawGeometry(null,
                        new Pen(ink, 1.6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
                        Geometry.Parse(path));
                    cx.Pop();
                }
                RenderTargetBitmap bmp = new RenderTargetBitmap(px, px, 96, 96, PixelFormats.Pbgra32);
                bmp.Render(v);
                // Frozen, so the cached bitmap can be shared by every item.
                bmp.Freeze();
                _imgs[key] = bmp;
                return bmp;
            }
            catch (Exception ex)
            {
                Fault.Note("LayingRibbon — a glyph", ex);
                // A failed glyph returns null and is not cached, so the next call tries again.
                return null;
            }
        }

        /// <summary>The picture of the item, else its kind's own mark.</summary>
        private static ImageSource PictureOf(LayingTabHost host, string panel)
        {
            // The host's own answer settles it first
            ImageSource z = null;
            try { if (host != null && host.PictureFor != null) { z = host.PictureFor(panel); } }
            catch (Exception ex) { Fault.Note("LayingRibbon — the item's own picture", ex); }
            // Only the "What" panel falls back to the host's picture file. Any other panel goes to
            // its kind's mark.
            return z ?? Picture(host != null && panel == "What" ? host.Picture : null, panel);
        }

        /// <summary>A picture from its file, else the mark of its kind:
        /// a band, a shape, or the plan grid.</summary>
        private static ImageSource Picture(string file, string panel)
        {
            // Keyed by file and panel, so the same file under two panels is cached twice.
            string key = "p|" + file + "|" + panel;
            ImageSource ready;
            if (_imgs.TryGetValue(key, out ready)) { return ready; }
            ImageSource got = null;
            try
            {
                if (!string.IsNullOrEmpty(file) && System.IO.File.Exists(file))
                {
                    BitmapImage img = new BitmapImage();
                    img.BeginInit();
                    img.UriSource = new Uri(file, UriKind.Absolute);
                    // OnLoad reads the whole image at load, and it is decoded 32 pixels wide.
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.DecodePixelWidth = 32;
                    img.EndInit();
                    img.Freeze();
                    got = img;
                }
            }
            catch (Exception ex) { Fault.Note("LayingRibbon — the item's picture", ex); }
            // No file, or one that failed to load: "Band" and "Shape" get their own marks, and
            // anything else the plan grid.
            if (got == null)
            {
                // The kind of material's own mark: a small plan symbol per kind
                got = panel == "Band" ? Glyph("M2,2 H14 V14 H2 Z M5,5 H11 V11 H5 Z", 32)
                    : panel == "Shape" ? Glyph("M8,2 A6,6 0 1 1 7.99,2 Z M8,5 A3,3 0 1 1 7.99,5 Z", 32)
                    : Glyph("M2,2 H14 V14 H2 Z M2,6 H14 M2,10 H14 M6,2 V14 M10,2 V14", 32);
            }
            _imgs[key] = got;
            return got;
        }

        private const string LensTip = "The lens: the paving close up, docked in a corner of the view — under the cursor on the area, else the part's spots (< > on its chip). A press turns it On or Off; kept for this seat.";

        // ------------------------------------------------------------------

        private sealed class PressCmd : ICommand
        {
            /// <summary>
            /// Wraps a click for the ribbon's command handler.
            /// </summary>
            private readonly Action _go;
            public PressCmd(Action go) { _go = go; }
            /// <summary>
            /// Always runnable; the change event is empty because that never changes.
            /// </summary>
            public bool CanExecute(object parameter) { return true; }
            public event EventHandler CanExecuteChanged { add { } remove { } }
            public void Execute(object parameter)
            {
                // A click is still followed by handing the keyboard back to the drawing, even when
                // the action throws.
                if (_quiet) { return; }   // no press while the tab is being written
                try { if (_go != null) { _go(); } }
                catch (Exception ex) { Fault.Note("LayingRibbon — a press", ex); }
                Focus();   // the keyboard back to the drawing
            }
        }
    }
}
