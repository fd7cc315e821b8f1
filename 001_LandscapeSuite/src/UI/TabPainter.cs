/*
 * Paints AutoCAD's WPF drawing tabs and layout tabs. Drawing tabs get a fill and a title weight
 * and ink from their drawing's category and project state, plus Health, comment and ask badges;
 * layout tabs get a sheet mark and a count badge. Document, layout, project, lock and theme events
 * call Kick, which records flags under Gate and queues a single PaintNow on the UI dispatcher; a
 * three-second timer also repaints and marks the facts dirty on every tenth tick. PaintNow reads
 * facts when dirty, finds both strips by walking the visual trees, resolves each tab's template
 * parts, builds a LookFor closure and hands it to Apply. Apply sets or clears local values and our
 * tagged children; each touched tab is kept in _done so Unpaint can put it back. Command ends and
 * saves arm a debounced timer whose DeltaNow fills _since, which the layout paint reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    // Colours the drawing tabs by their drawing's category and puts the sheet marks and counts
    // on the layout tabs. A tab's shapes are found by type, not by style key. The colour is ours
    // to take back any time.
    internal static class TabPainter
    {
        /// <summary>
        /// Guards the flags and maps that event handlers may touch off the UI thread: _factsDirty,
        /// _queued, _sayActive, the lock, count and ask maps, and _since.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// _factsDirty starts true so the first paint reads the facts. _queued keeps at most one
        /// PaintNow pending. _sayActive asks the next paint to say the active drawing's state.
        /// </summary>
        static bool _installed, _factsDirty = true, _queued, _sayActive;
        /// <summary>
        /// Every tab Apply has touched, found again by its container. Prune, ClearAll and
        /// ClearLayouts are what take entries out.
        /// </summary>
        static readonly List<Painted> _done = new List<Painted>();
        /// <summary>
        /// Captured from the thread that calls Install; Kick and AskDelta post their work to it.
        /// </summary>
        static System.Windows.Threading.Dispatcher _ui;
        static System.Windows.Threading.DispatcherTimer _timer;
        /// <summary>
        /// The readiness test given to Install; PaintNow and DeltaNow do nothing while it returns
        /// false.
        /// </summary>
        static Func<bool> _ready;
        /// <summary>
        /// Set by FindStrips, and null while a strip has not been found.
        /// </summary>
        static ItemsControl _dwgStrip, _layStrip;
        /// <summary>
        /// When FindStrips last walked the windows; timer-driven walks are spaced 15 seconds from
        /// it.
        /// </summary>
        static DateTime _lastWalk = DateTime.MinValue;
        /// <summary>
        /// Counts timer ticks; on every tenth tick the facts are re-read and a strip walk is
        /// treated as event-driven.
        /// </summary>
        static int _tick;
        static LayoutManager _lm;
        /// <summary>
        /// Keys of the lines already said: "once:"-prefixed keys from Once, and "note" for the
        /// legend.
        /// </summary>
        static readonly HashSet<string> _said = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Drawing keys whose tab state SayForActive has already written to the command line.
        /// </summary>
        static readonly HashSet<string> _toldDoc = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set when a strip's tab template did not match Resolve; that strip stays unpainted until
        /// FindStrips finds a different strip instance.
        /// </summary>
        static bool _dwgShapeOff, _layShapeOff;

        // What the read shelf holds, fetched once per change and never on a paint.
        static string _projectId = "";
        /// <summary>
        /// The project's drawings by Key(path); when two rows share a key, the later one wins.
        /// </summary>
        static readonly Dictionary<string, ProjectDrawing> _register = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed "pathKey|layout", with the layout trimmed and lower-cased; sheets SheetSet.IsOut
        /// reports are left out.
        /// </summary>
        static readonly Dictionary<string, ProjectSheet> _sheets = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Key → the lock's reason text from DrawingLock.Changed; a present key means the suite is
        /// locked out of that drawing.
        /// </summary>
        static readonly Dictionary<string, string> _locks = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The setters replace this map whole rather than editing it, so a reader under Gate always
        /// sees one complete map.
        /// </summary>
        static Dictionary<string, int> _health = new(StringComparer.OrdinalIgnoreCase);
        static Dictionary<string, int> _comments = new(StringComparer.OrdinalIgnoreCase);
        static Dictionary<string, string> _asks = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The category context from TabColours; if reading it fails, it holds only the default
        /// categories.
        /// </summary>
        static CatContext _ctx;
        /// <summary>
        /// The two switches and the theme, refreshed by ReadFacts; _light is true only when
        /// COLORTHEME reads as 1.
        /// </summary>
        static bool _colourOn = true, _marksOn = true, _light;

        // The seam for the badge's door, set by the app partial so this file names no method there.
        internal static System.Action<string> HealthDoor;
        // The layout badge's door — the drawing's sheets, at that sheet's row. Its answer tells
        // whether the click was taken.
        internal static Func<string, FrameworkElement, bool> SheetDoor;
        // How late a re-read's Δ of a saved drawing may come back: a save is a heartbeat — it
        // means the drawing was worked on, so its sheets may have gone stale. Asked for, coalesced,
        // and never more than once per this many seconds.
        const double DeltaSpacingS = 15;
        // A command's Δ re-read happens after the drawing has been quiet this long, so a burst of
        // edits reads it once, at their end.
        const double DeltaQuietS = 2;
        // The Δ behind each issued sheet's lid: "path|layout" → why it has changed, or that
        // it has not. Poured under the gate.
        static readonly Dictionary<string, SheetSet.SinceLine> _since = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Built lazily by ArmDelta. It stops itself on each tick, so it fires once per arming.
        /// </summary>
        static System.Windows.Threading.DispatcherTimer _deltaTimer;
        /// <summary>
        /// When DeltaNow last read; the 15-second spacing is measured from it.
        /// </summary>
        static DateTime _deltaLast = DateTime.MinValue;
        /// <summary>
        /// Set by any ask that is not a command's (a save, or new facts) to skip the spacing;
        /// cleared when DeltaNow reads.
        /// </summary>
        static bool _deltaSoon;
        // The documents whose commands and saves are hooked for the Δ.
        static readonly HashSet<Document> _deltaDocs = new HashSet<Document>();
        /// <summary>
        /// One frozen brush per hex string, reused so Apply can skip resetting a fill that is
        /// already the same brush instance.
        /// </summary>
        static readonly Dictionary<string, System.Windows.Media.SolidColorBrush> _brushes =
            new(StringComparer.OrdinalIgnoreCase);
        // The only properties read off AutoCAD's tab items.
        static readonly string[] SafeProps = new[] { "Title", "Tooltip", "IsLayout" };

        /// <summary>
        /// What has been changed on one tab, so a repaint changes only what differs and Unpaint can
        /// undo exactly what was set.
        /// </summary>
        sealed class Painted
        {
            public Control C;                 // the tab's container
            public bool Layout;               // a layout tab: sheet facts
            public List<Shape> Shapes = new(); // the tab's own Rectangle and Paths (drawing tabs only)
            /// <summary>
            /// Hover follows the mouse-enter and mouse-leave handlers; Hooked is true while those
            /// handlers are attached.
            /// </summary>
            public bool Hover, Hooked;
            /// <summary>
            /// True while our brush is the local Fill on the tab's shapes.
            /// </summary>
            public bool FillSet;
            /// <summary>
            /// True while the title's weight and foreground carry our local values.
            /// </summary>
            public bool TitleSet;
            public TextBlock Title;           // the template's own TextBlock
            public string Key = "";           // the drawing's path (drawings) / layout name (layouts)
            public Panel Dock;                // the panel our children sit in
            public bool Overlay;              // layout mode: Dock is the tab's own panel, ours are laid over it
            public ContentPresenter Cp;       // layout mode: its margin is pushed for our children
            /// <summary>
            /// The presenter's margin as it was before we widened it.
            /// </summary>
            public Thickness CpMargin;
            /// <summary>
            /// CpLocal records whether that margin was a local value, which decides whether
            /// RestoreCp reassigns it or clears it; CpSet is true while our widened margin is on.
            /// </summary>
            public bool CpLocal, CpSet;
            // Decides what this tab wears, on the current facts, under the pointer or not.
            public Func<bool, TabLook> LookFor;
        }

        /// <summary>
        /// A snapshot of one strip item, read only through ReadSafe; Container is null when the
        /// item has no generated container.
        /// </summary>
        sealed class Tab
        {
            public FrameworkElement Container;
            /// <summary>
            /// From KindOf: "drawing", "layout", "start" or "other".
            /// </summary>
            public string Kind;
            public string Title;
            public string Tooltip;
            public bool IsLayout;
        }

        // The tags that mark the children we add to a tab.
        const string MarkTag = "LS·CT1·mark";
        const string BadgeTag = "LS·CT1·badge";

        // The comment count's badge — its own door into the drawing's comments.
        const string CommentTag = "LS·CT1·comments";

        // The asks-for-drawings mark.
        const string AskTag = "LS·CT1·ask";

        // The comment badge's door, per drawing path — set by the panel.
        public static Action<string> CommentsDoor;

        // The ask mark's door, per drawing path — set by the panel.
        public static Action<string> AsksDoor;
        /// <summary>
        /// Recognises our children by these four tags. Unpaint, HasOurs, FitOverlay and Resolve's
        /// title search all rely on it, so a new child kind needs its tag added here or it will
        /// never be removed.
        /// </summary>
        static bool IsOurs(object o) =>
            o is FrameworkElement f && (Equals(f.Tag, MarkTag) || Equals(f.Tag, BadgeTag)
                || Equals(f.Tag, CommentTag) || Equals(f.Tag, AskTag));

        // The count badge of a sheet's layout tab, while it is on screen.
        internal static FrameworkElement CountOf(string sheet)
        {
            // Any exception gives null, the same as when no badge is shown.
            try
            {
                foreach (Painted p in _done)
                {
                    // Only layout tabs with a resolved dock qualify; on a layout tab, Key is the
                    // tab's title.
                    if (p == null || !p.Layout || p.Dock == null) continue;
                    // Compared trimmed and without case, so " A-101" and "a-101" match.
                    if (!string.Equals((p.Key ?? "").Trim(), (sheet ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                        continue;
                    foreach (UIElement ch in p.Dock.Children)
                    {
                        Border b = ch as Border;
                        // Returns the first loaded count badge; a badge that is not loaded is
                        // passed over.
                        if (b != null && Equals(b.Tag, BadgeTag) && b.IsLoaded) return b;
                    }
                }
            }
            catch { }
            return null;
        }

        public static void Install(Func<bool> ready)
        {
            // The flag is set before the dispatcher is read, so a failed install is not tried
            // again.
            if (_installed) return;
            _installed = true;
            _ready = ready;
            // CurrentDispatcher belongs to the calling thread, so Install must run on the thread
            // that owns the tab strips.
            try { _ui = System.Windows.Threading.Dispatcher.CurrentDispatcher; }
            catch (System.Exception ex)
            { Fault.Note("TabPainter.Install — no dispatcher", ex); return; }

            // Each Step catches its own failure, so one hook that cannot be made does not stop the
            // others.
            Step("hook the drawings", () =>
            {
                DocumentCollection dc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                // Every document event re-reads the facts. Activation also sets _sayActive through
                // Kick's check for "activated".
                dc.DocumentCreated += delegate(object s, DocumentCollectionEventArgs e) { Kick("created", true); };
                dc.DocumentActivated += delegate(object s, DocumentCollectionEventArgs e)
                {
                    Kick("activated", true);
                };
                dc.DocumentToBeDestroyed += delegate(object s, DocumentCollectionEventArgs e)
                {
                    Kick("closing", true);
                };
            });
            Step("hook the theme", () =>
            {
                // COLORTHEME is a system variable — a SystemVariableChanged handler is its seam.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged += OnSysVar;
            });
            Step("hook the layouts", () =>
            {
                // When there is no current LayoutManager, no layout events are hooked.
                _lm = LayoutManager.Current;
                if (_lm == null) return;
                _lm.LayoutSwitched += delegate(object s, LayoutEventArgs e)
                {
                    // A switch only changes which layout is current, so the facts are not read
                    // again.
                    Kick("layout", false);
                };
                _lm.LayoutCreated += delegate(object s, LayoutEventArgs e) { Kick("layout made", true); };
                _lm.LayoutRemoved += delegate(object s, LayoutEventArgs e) { Kick("layout gone", true); };
                _lm.LayoutRenamed += delegate(object s, LayoutRenamedEventArgs e) { Kick("layout renamed", true); };
            });
            // A project change re-reads the register and sheets.
            Step("hook the project", () => { Db.ProjectChanged += delegate { Kick("project", true); }; });
            Step("hook the lock", () => { DrawingLock.Changed += OnLock; });
            Step("hook the sheets' Δ", HookDelta);
            // A Background-priority timer on the captured dispatcher that repaints every 3 seconds
            // through OnTick.
            Step("start the safety re-check", delegate
            {
                _timer = new System.Windows.Threading.DispatcherTimer(
                    System.Windows.Threading.DispatcherPriority.Background, _ui);
                _timer.Interval = TimeSpan.FromSeconds(3);
                _timer.Tick += OnTick;
                _timer.Start();
            });
        }

        /// <summary>
        /// Any number of kicks fold into one queued paint. The facts and activation flags are
        /// recorded even when a paint is already pending, and the pending paint carries the first
        /// kick's reason.
        /// </summary>
        public static void Kick(string why, bool facts)
        {
            try
            {
                lock (Gate)
                {
                    if (facts) _factsDirty = true;
                    if (why == "activated") _sayActive = true;
                    // With no dispatcher, which only happens when Install failed, nothing is
                    // queued.
                    if (_queued || _ui == null) return;
                    _queued = true;
                }
                _ui.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                    new Action(delegate
                    {
                        // _queued is cleared before painting, so a kick that arrives during the
                        // paint queues another one.
                        lock (Gate) { _queued = false; }
                        PaintNow(why);
                    }));
            }
            catch (System.Exception ex)
            { Once("kick", "tabs › a paint was not queued: " + ex.Message); }
        }

        // A read-shelf write or a switch flipped: the facts must be fetched again.
        public static void FactsChanged() { Kick("facts", true); }
        /// <summary>
        /// A switch change goes through the fact re-read, because the switches are read in
        /// ReadFacts.
        /// </summary>
        public static void SwitchesChanged() { Kick("switch", true); }

        // The count of Health rows the project has against each drawing path — set by the
        // panel; a change repaints.
        public static void SetHealthCounts(Dictionary<string, int> perPath)
        {
            try
            {
                // Paths are refiled under Key. Paths with no key (never saved) are dropped, and
                // paths that share a key are added up: 3 and 2 make 5.
                Dictionary<string, int> next = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                if (perPath != null)
                    foreach (var kv in perPath)
                    {
                        string k = Key(kv.Key);
                        if (k.Length == 0) continue;
                        int had; next.TryGetValue(k, out had);
                        next[k] = had + kv.Value;
                    }
                bool same;
                // Same means the same key count with every value equal. The new map is swapped in
                // either way, and only a real change repaints, without a fact re-read.
                lock (Gate)
                {
                    same = next.Count == _health.Count;
                    if (same)
                        foreach (var kv in next)
                        {
                            int old;
                            if (!_health.TryGetValue(kv.Key, out old) || old != kv.Value)
                            { same = false; break; }
                        }
                    _health = next;
                }
                if (!same) Kick("health", false);
            }
            catch (System.Exception ex)
            { Once("health", "tabs › the Health counts were not taken: " + ex.Message); }
        }

        // The count of open comments per drawing path — set by the panel; a change repaints.
        public static void SetCommentCounts(Dictionary<string, int> perPath)
        {
            try
            {
                // Merged and compared the same way as the Health counts.
                Dictionary<string, int> next = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                if (perPath != null)
                    foreach (var kv in perPath)
                    {
                        string k = Key(kv.Key);
                        if (k.Length == 0) continue;
                        int had; next.TryGetValue(k, out had);
                        next[k] = had + kv.Value;
                    }
                bool same;
                lock (Gate)
                {
                    same = next.Count == _comments.Count;
                    if (same)
                        foreach (var kv in next)
                        {
                            int old;
                            if (!_comments.TryGetValue(kv.Key, out old) || old != kv.Value)
                            { same = false; break; }
                        }
                    _comments = next;
                }
                if (!same) Kick("comments", false);
            }
            catch (System.Exception ex)
            { Once("comments", "tabs › the comment counts were not taken: " + ex.Message); }
        }

        // The ask mark per drawing path — set by the panel; a change repaints.
        public static void SetAskMarks(Dictionary<string, string> perPath)
        {
            try
            {
                // Null or empty marks are dropped. Paths that share a key are not added up: the
                // last mark wins.
                Dictionary<string, string> next = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (perPath != null)
                    foreach (var kv in perPath)
                    {
                        string k = Key(kv.Key);
                        if (k.Length > 0 && !string.IsNullOrEmpty(kv.Value)) next[k] = kv.Value;
                    }
                bool same;
                // Only a differing map kicks a repaint.
                lock (Gate)
                {
                    same = next.Count == _asks.Count;
                    if (same)
                        foreach (var kv in next)
                        {
                            string old;
                            if (!_asks.TryGetValue(kv.Key, out old) || old != kv.Value)
                            { same = false; break; }
                        }
                    _asks = next;
                }
                if (!same) Kick("asks", false);
            }
            catch (System.Exception ex)
            { Once("asks", "tabs › the asks for drawings were not taken: " + ex.Message); }
        }

        // The key a path is filed under in the read shelf — the drawing's own, normalised.
        public static string Key(string path)
        {
            try
            {
                // An unsaved drawing gives null here and so "", which callers treat as having no
                // key.
                string saved = DrawingPath.Saved(path);
                if (saved == null) return "";
                string n = DrawingPath.Normalize(saved);
                // Falls back to the saved path when Normalize gives null, and is lower-cased with
                // invariant culture; any exception also gives "".
                return (n ?? saved).ToLowerInvariant();
            }
            catch { return ""; }
        }

        // COLORTHEME flipped: repaint with the facts read again.
        static void OnSysVar(object sender, SystemVariableChangedEventArgs e)
        {
            try
            {
                // The facts are re-read because _light is only set in ReadFacts.
                if (e != null && string.Equals(e.Name, "COLORTHEME", StringComparison.OrdinalIgnoreCase))
                    Kick("theme", true);
            }
            catch { }
        }

        static void OnLock(string path, string why)
        {
            try
            {
                string k = Key(path);
                if (k.Length == 0) return;
                lock (Gate)
                {
                    // A null reason clears the lock; any other text is kept as the holder shown in
                    // the tab's state.
                    if (why == null) _locks.Remove(k);
                    else _locks[k] = why;
                }
                // No fact re-read is needed, because the paint reads _locks live under Gate.
                Kick("lock", false);
            }
            catch { }
        }

        static void OnTick(object sender, EventArgs e)
        {
            try
            {
                _tick++;
                // Every tenth tick the facts are taken again — a read-shelf write raises no
                // event, so the re-check is what notices one.
                if (_tick % 10 == 0) lock (Gate) _factsDirty = true;
                // On ticks 10, 20 and so on, the dirty flag is also set, and PaintNow treats the
                // strip walk as event-driven.
                PaintNow("re-check");
            }
            catch (System.Exception ex)
            { Once("tick", "tabs › the re-check failed: " + ex.Message); }
        }

        static void PaintNow(string why)
        {
            try
            {
                // Nothing is done until the readiness test passes; a kick made earlier is picked
                // up by a later tick.
                if (_ready == null || !_ready.Invoke()) return;

                bool dirty;
                // The flag is taken and cleared in one step, so a kick that lands during ReadFacts
                // marks the next paint dirty.
                lock (Gate) { dirty = _factsDirty; _factsDirty = false; }
                if (dirty) ReadFacts();

                // With both switches off, every touched tab is put back, and nothing more is
                // painted until a switch comes on.
                if (!_colourOn && !_marksOn)
                {
                    if (_done.Count > 0) ClearAll("his switch is off");
                    return;
                }
                // The walk is throttled only for plain re-check ticks; every other paint may walk
                // at once.
                FindStrips(why != "re-check" || _tick % 10 == 0);
                string active = ActiveDocName();
                // The strip's own background is passed into each drawing tab's look.
                string strip = StripBackground(_dwgStrip);

                // A strip whose template did not match stays off until FindStrips finds a new
                // instance.
                if (_dwgStrip != null && !_dwgShapeOff)
                    PaintDrawingTabs(active, strip);
                if (_layStrip != null && !_layShapeOff)
                    PaintLayoutTabs(active);

                // Runs after painting, so tabs that have left the screen are forgotten.
                Prune();
                bool say;
                // The request to say the active drawing's state is used once and cleared.
                lock (Gate) { say = _sayActive; _sayActive = false; }
                if (say) SayForActive(active);
            }
            catch (System.Exception ex)
            { Once("paint", "tabs › a paint failed (" + why + "): " + ex.Message); }
        }

        // The facts a paint needs from the read shelf — once per change, never per paint.
        static void ReadFacts()
        {
            // If the switches cannot be read, both count as on.
            try { _colourOn = TabColours.SwitchOn("tabs_colour"); _marksOn = TabColours.SwitchOn("tabs_marks"); }
            catch { _colourOn = _marksOn = true; }
            try
            {
                object t = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("COLORTHEME");
                // 1 reads as light; any other value or a failed read counts as dark.
                _light = t != null && Convert.ToInt32(t) == 1;
            }
            catch { _light = false; }
            try { _ctx = TabColours.Context(); }
            catch (System.Exception ex)
            {
                Fault.Note("TabPainter — the categories were not read", ex);
                _ctx = new CatContext { Cats = TabColours.Defaults() };
            }

            // Cleared first, so a failed read leaves them empty rather than holding the previous
            // project's rows.
            _register.Clear(); _sheets.Clear();
            try
            {
                _projectId = Db.CurrentProjectId() ?? "";
                // With no project, _projectId is "" and the maps stay empty; drawing tabs then get
                // no state, and layout tabs find no sheet.
                if (_projectId.Length == 0) return; // no project, no facts
                foreach (ProjectDrawing d in Db.GetProjectDrawings(_projectId))
                {
                    string k = Key(d.Path);
                    if (k.Length > 0) _register[k] = d;
                }
                foreach (ProjectSheet s in Db.GetSheets(_projectId))
                {
                    string pk = Key(s.Path);
                    if (pk.Length == 0 || string.IsNullOrEmpty(s.Layout)) continue;
                    if (SheetSet.IsOut(s)) continue; // out is no sheet
                    // The same "pathKey|layout" form is built by PaintLayoutTabs, ChangeOf and
                    // SheetsNow.
                    _sheets[pk + "|" + s.Layout.Trim().ToLowerInvariant()] = s;
                }
                // Fresh facts ask for a Δ read without the 15-second spacing, because the reason
                // is not "command".
                AskDelta("facts");
            }
            catch (System.Exception ex)
            {
                Fault.Note("TabPainter — the project's drawings were not read", ex);
                Once("facts-missing", "tabs › the project's drawings could not be read (" + ex.GetType().Name + "): the tabs paint from the drawing in front only until it can be read again");
            }
        }

        /// <summary>
        /// Drawing tabs carry the full path as their tooltip, and that path is what each tab is
        /// matched on.
        /// </summary>
        static void PaintDrawingTabs(string active, string strip)
        {
            foreach (Tab t in TabsOf(_dwgStrip))
            {
                if (t.Kind != "drawing" || t.Container == null) continue;
                Control c = t.Container as Control;
                if (c == null) continue;
                // An existing record is reused, so what was set on this tab earlier can still be
                // undone.
                Painted p = Find(c) ?? new Painted { C = c };
                // The first tab that does not match turns off the whole drawing strip. ClearAll
                // then puts back every touched tab, layout tabs included.
                if (!Resolve(p, false))
                {
                    _dwgShapeOff = true;
                    ClearAll("unknown shape");
                    Once("dwgshape", "tabs › this AutoCAD's drawing tab is not the shape the spike proved (" + c.GetType().Name + "): the drawing tabs stay AutoCAD's");
                    return;
                }

                string tip = t.Tooltip ?? "";
                // The file name, used when the category is resolved from the name.
                string file = FileOf(tip, t.Title);
                // The tab is "here" when its tooltip equals the active document's name, trimmed
                // and without case.
                bool here = !string.IsNullOrEmpty(active)
                    && string.Equals(tip.Trim(), active.Trim(), StringComparison.OrdinalIgnoreCase);
                // The tab's wear is the Category's, with the state and counts of the drawing
                // when it is in this project.
                string key = Key(tip);
                TabCat cat = null;
                TabState st = TabState.None;
                string uAt = null; int uc = 0, oc = 0; string uask = null;
                if (_colourOn)
                {
                    ProjectDrawing reg = null;
                    if (key.Length > 0) _register.TryGetValue(key, out reg);
                    try { cat = TabColours.Resolve(reg == null ? null : reg.Category, file, _ctx); }
                    catch (System.Exception rx) { Once("resolve", "tabs › a category was not read: " + rx.Message); }
                    // State is given only inside a project. Unsaved gives NeverSaved; a held lock
                    // gives LockedOut with its holder; a registered drawing gives ThisProject;
                    // anything else gives NoProject.
                    if (_projectId.Length > 0)
                    {
                        if (key.Length == 0) st = TabState.NeverSaved;
                        else
                        {
                            lock (Gate) { if (_locks.TryGetValue(key, out uAt)) st = TabState.LockedOut; }
                            if (st == TabState.None) st = reg != null ? TabState.ThisProject : TabState.NoProject;
                            // The counts and the ask mark are read only for drawings in this
                            // project.
                            if (st == TabState.ThisProject)
                            {
                                lock (Gate) { _health.TryGetValue(key, out uc); }
                                lock (Gate) { _comments.TryGetValue(key, out oc); }
                                lock (Gate) { _asks.TryGetValue(key, out uask); }
                            }
                        }
                    }
                }
                // The state may withhold the category colour, and then no fill is chosen.
                if (!TabColours.ColourAllowed(_projectId.Length > 0, st)) cat = null;
                // Copied into locals so the closure keeps this paint's values; hover repaints
                // reuse it until the next paint builds another.
                bool cOn = _colourOn, lt = _light;
                TabCat pC = cat; TabState pS = st; string pHolder = uAt; int pC2 = uc;
                bool pHere = here; string pStrip = strip; int pOld = oc;
                string pAsk = uask;
                p.LookFor = delegate(bool hover)
                {
                    return TabColours.DrawingTab(pC, pHere, hover, pS, pHolder, pC2, cOn, lt, pStrip, pOld, pAsk);
                };
                // The full path, handed to the Health, comments and asks doors on a click.
                p.Key = tip;
                Apply(p);
            }
        }

        static void PaintLayoutTabs(string active)
        {
            // The layout strip shows the active drawing's layouts, so every sheet lookup uses the
            // active drawing's key.
            string actK = Key(active);
            foreach (Tab t in TabsOf(_layStrip))
            {
                if (t.Kind != "layout" || t.Container == null) continue;
                Control c = t.Container as Control;
                if (c == null) continue;
                // A new record is marked as a layout tab; an existing record keeps its flag.
                Painted p = Find(c) ?? new Painted { C = c, Layout = true };
                // A layout tab that does not match turns off the sheet marks only; drawing tabs
                // are left as they are.
                if (!Resolve(p, true))
                {
                    _layShapeOff = true;
                    ClearLayouts();
                    Once("layshape", "tabs › this AutoCAD's layout tab is not the shape we know (" + c.GetType().Name + "): the sheet marks stay off");
                    return;
                }
                ProjectSheet sheet = null;
                // A sheet is looked up only when marks are on, the drawing has a key, and the item
                // is a titled layout.
                if (_marksOn && actK.Length > 0 && t.IsLayout && !string.IsNullOrEmpty(t.Title))
                    _sheets.TryGetValue(actK + "|" + t.Title.Trim().ToLowerInvariant(), out sheet);
                // The mark and its words are the sheet's own; the count is the tab's sheet's.
                bool on = _marksOn, inSet = sheet != null;
                bool issued = sheet != null && SheetSet.IsIssued(sheet);
                // SheetSet.LetterOf supplies the letter when it is set; otherwise the sheet's Rev
                // is used.
                string letter = sheet == null ? null
                    : SheetSet.LetterOf != null ? SheetSet.LetterOf(sheet) : sheet.Rev;
                // The count is read for every layout tab, whether or not it is a sheet in the set.
                int paper = SheetCount(active, t.Title);
                bool changed = false; string changedWhy = null;
                // Only an issued sheet can show Δ, and only when its _since line is marked
                // changed.
                if (issued)
                {
                    SheetSet.SinceLine since = ChangeOf(actK, t.Title);
                    if (since != null && since.Changed) { changed = true; changedWhy = since.Why; }
                }
                p.LookFor = delegate(bool hover)
                {
                    return TabColours.LayoutTab(on, inSet, issued, letter, paper, changed, changedWhy);
                };
                // Only layout items are hooked to the sheet look menu.
                if (t.IsLayout)
                    SheetLookMenu.HookTab(c, t.Title);
                // The title, later matched by CountOf and handed to SheetDoor.
                p.Key = t.Title ?? "";
                Apply(p);
            }
        }

        // Find the tab's own shapes and the panel its title sits in. A drawing tab must show
        // one Rectangle and at least two Paths; a layout tab whose presenter holds no titled
        // dock panel has our children laid over its own panel instead.
        static bool Resolve(Painted p, bool layout)
        {
            try
            {
                Control c = p.C;
                // A tab whose template is not built yet is built here, once.
                if (VisualTreeHelper.GetChildrenCount(c) == 0) c.ApplyTemplate();
                if (VisualTreeHelper.GetChildrenCount(c) == 0) return false;
                // The template's first child must be a Panel; any other root fails.
                Panel inner = VisualTreeHelper.GetChild(c, 0) as Panel;
                if (inner == null) return false;
                List<Shape> shapes = new List<Shape>();
                int rects = 0, paths = 0;
                ContentPresenter cp = null;
                // Rectangles and Paths are collected as the tab's shapes; the first
                // ContentPresenter among the other children becomes cp.
                foreach (UIElement ch in inner.Children)
                {
                    if (ch is System.Windows.Shapes.Rectangle)
                    { rects++; shapes.Add((Shape)ch); }
                    else if (ch is System.Windows.Shapes.Path)
                    { paths++; shapes.Add((Shape)ch); }
                    else if (cp == null) cp = ch as ContentPresenter;
                }
                // A drawing tab needs exactly one Rectangle and at least two Paths: one Rectangle
                // with one Path fails.
                if (!layout && (rects != 1 || paths < 2)) return false;

                if (cp == null)
                {
                    if (layout) Once("layshape-cp", "tabs › a layout tab holds no content presenter in its " + inner.GetType().Name + ": its count is not shown");
                    return false;
                }
                // The presenter's template is built if it is still empty; its first child is
                // wanted as a DockPanel.
                if (VisualTreeHelper.GetChildrenCount(cp) == 0) cp.ApplyTemplate();
                DockPanel dp = VisualTreeHelper.GetChildrenCount(cp) == 0
                    ? null : VisualTreeHelper.GetChild(cp, 0) as DockPanel;
                TextBlock label = null;
                if (dp != null)
                    foreach (object o in dp.Children)
                    {
                        TextBlock tb = o as TextBlock;
                        // The title is the last TextBlock in the dock that is not one of ours.
                        if (tb != null && !IsOurs(tb)) label = tb;
                    }
                if (dp != null && label != null)
                {
                    // When the dock changes, the title flag is reset, because the earlier local
                    // values sat on a different element.
                    if (p.Dock != null && p.Dock != dp) p.TitleSet = false;
                    if (!layout) p.Shapes = shapes; // layout tabs paint no shapes
                    p.Dock = dp; p.Title = label; p.Overlay = false;
                    return true;
                }
                // A drawing tab has no overlay mode, so it fails here.
                if (!layout) return false;
                if (p.Dock != null && p.Dock != inner) p.TitleSet = false;
                // The margin is remembered only when the presenter changes, so a margin we widened
                // is never taken as the original.
                if (p.Cp != cp)
                {
                    p.CpSet = false; p.Cp = cp; // its margin — we restore it
                    p.CpMargin = cp.Margin;
                    p.CpLocal = cp.ReadLocalValue(FrameworkElement.MarginProperty)
                        != DependencyProperty.UnsetValue;
                }
                p.Dock = inner;
                p.Overlay = true; p.Title = null;
                // Logged once per session, when the first tab is resolved in overlay mode.
                Once("layshape-overlay", "tabs › layout tabs read as AutoCAD 2027's (" + (VisualTreeHelper.GetChildrenCount(cp) == 0
                        ? "empty" : VisualTreeHelper.GetChild(cp, 0).GetType().Name)
                    + " in a " + inner.GetType().Name + "): the count stands in the tab's own grid");
                return true;
            }
            catch (System.Exception ex)
            { Once("resolve-shape", "tabs › a tab's shape could not be read: " + ex.Message); return false; }
        }

        // The count a sheet's layout tab carries, read from the drawing's sheet store.
        internal static int SheetCount(string docName, string tabTitle)
        {
            try
            {
                // Falls back to the document name itself when there is no saved path; any failure
                // gives 0.
                string docKey = DrawingPath.Saved(docName) ?? docName;
                int n = LayoutMarks.TabCount(SheetStore.Of(docKey), tabTitle);
                return n;
            }
            catch { return 0; }
        }

        // Our children laid over a layout tab's own panel: spanning its grid, above its
        // shapes, at one edge.
        static void Overlay(Painted p, FrameworkElement fe, bool right)
        {
            // Only in overlay mode. The element spans every row and column of the grid (at least
            // one), sits above the tab's shapes, and is pinned to one edge with a 4-unit gap.
            if (!p.Overlay || fe == null) return;
            Grid g = p.Dock as Grid;
            if (g != null)
            {
                Grid.SetColumnSpan(fe, Math.Max(1, g.ColumnDefinitions.Count));
                Grid.SetRowSpan(fe, Math.Max(1, g.RowDefinitions.Count));
            }
            Panel.SetZIndex(fe, 50);
            fe.HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            fe.VerticalAlignment = VerticalAlignment.Center;
            fe.Margin = right ? new Thickness(0, 0, 4, 0) : new Thickness(4, 0, 0, 0);
        }

        // The presenter's margin is widened by what we lay over each side of it.
        static void FitOverlay(Painted p)
        {
            // Each child of ours is measured unconstrained. Its width plus its margins plus 2 goes
            // on the left for the mark and on the right for everything else.
            if (p == null || !p.Overlay || p.Cp == null || p.Dock == null) return;
            double left = 0, right = 0;
            foreach (UIElement ch in p.Dock.Children)
            {
                FrameworkElement f = ch as FrameworkElement;
                if (f == null || !IsOurs(f)) continue;
                f.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double w = f.DesiredSize.Width + f.Margin.Left + f.Margin.Right + 2;
                // Example: a mark measuring 10 wide with margin 4,0,0,0 adds 16 on the left; a
                // badge measuring 20 with margin 0,0,4,0 adds 26 on the right.
                if (Equals(f.Tag, MarkTag)) left += w;
                else right += w;
            }
            // With nothing of ours on the tab, the presenter's margin is put back.
            if (left <= 0 && right <= 0)
            {
                RestoreCp(p);
                return;
            }
            Thickness m = p.CpMargin;
            Thickness want = new Thickness(m.Left + left, m.Top, m.Right + right, m.Bottom);
            // The margin is written only when it differs, which avoids a layout pass on every
            // repaint.
            if (!p.CpSet || p.Cp.Margin != want)
            {
                p.Cp.Margin = want;
                p.CpSet = true;
            }
        }

        static void RestoreCp(Painted p)
        {
            // Only a margin we set is restored.
            if (p == null || p.Cp == null || !p.CpSet) return;
            try
            {
                // A local original is reassigned; otherwise ClearValue lets the style or template
                // value return.
                if (p.CpLocal) p.Cp.Margin = p.CpMargin;
                else p.Cp.ClearValue(FrameworkElement.MarginProperty);
            }
            catch { }
            p.CpSet = false;
        }

        static double FontOf(Painted p)
        {
            // Our children follow the title's size, or the container's when there is no title; 11
            // is used if reading fails.
            try { return p.Title != null ? p.Title.FontSize : p.C.FontSize; }
            catch { return 11; }
        }

        static Brush InkOf(Painted p)
        {
            // Null means no title ink could be read, and the mark keeps its own.
            try { return p.Title != null ? p.Title.Foreground : p.C.Foreground; }
            catch { return null; }
        }

        static void Apply(Painted p)
        {
            try
            {
                // The look is taken from the closure with the current hover state; a tab with no
                // closure wears nothing.
                TabLook look = p.LookFor == null ? TabLook.Nothing() : p.LookFor(p.Hover);
                // A tab with nothing to wear and nothing of ours on it is left alone and never
                // added to _done.
                if (look.IsNothing && !p.FillSet && !p.TitleSet && !HasOurs(p)) return;
                if (!_done.Contains(p)) _done.Add(p);

                if (!p.Layout)
                {
                    // The local Fill is set only where it is not already the same cached brush.
                    if (look.Fill != null)
                    {
                        SolidColorBrush fill = BrushOf(look.Fill);
                        foreach (Shape s in p.Shapes)
                            if (!ReferenceEquals(s.ReadLocalValue(Shape.FillProperty), fill))
                                s.SetValue(Shape.FillProperty, fill);
                        p.FillSet = true;
                    }
                    else if (p.FillSet)
                    {
                        foreach (Shape s in p.Shapes) s.ClearValue(Shape.FillProperty);
                        p.FillSet = false;
                    }
                    // The hover handlers are attached once, and only after a fill has been worn;
                    // they repaint through Apply.
                    if (!p.Hooked && look.Fill != null)
                    {
                        p.C.MouseEnter += OnEnter;
                        p.C.MouseLeave += OnLeave;
                        p.Hooked = true;
                    }
                }

                // The weight is always written here, Normal when not bold, so an ink-only look
                // still resets a bold that was set before.
                if (p.Title != null && (look.Bold || look.Ink != null))
                {
                    p.Title.SetValue(TextBlock.FontWeightProperty, look.Bold ? FontWeights.Bold : FontWeights.Normal);
                    if (look.Ink != null) p.Title.SetValue(TextBlock.ForegroundProperty, BrushOf(look.Ink));
                    else p.Title.ClearValue(TextBlock.ForegroundProperty);
                    p.TitleSet = true;
                }
                else if (p.TitleSet && p.Title != null)
                {
                    p.Title.ClearValue(TextBlock.FontWeightProperty);
                    p.Title.ClearValue(TextBlock.ForegroundProperty);
                    p.TitleSet = false;
                }

                // The children are set before FitOverlay, because it measures them.
                SetMark(p, look);
                SetBadge(p, look);
                SetCommentBadge(p, look);
                SetAskMark(p, look);
                FitOverlay(p);
                // Logged once per layout title.
                if (p.Layout && look.Badge != null)
                    Once("laycount:" + p.Key, "tabs › layout tab " + p.Key + " painted with " + look.Badge + (p.Overlay ? " (in the tab's grid)" : ""));
                // The legend is said once, after the first look that shows anything.
                if (!look.IsNothing) SayNoteOnce();
            }
            catch (System.Exception ex)
            {
                // Any failure puts this one tab back, and the record stays in _done.
                Once("apply", "tabs › a tab could not be painted, it is put back as AutoCAD's: " + ex.Message);
                Unpaint(p);
            }
        }

        static bool HasOurs(Painted p)
        {
            // A tab without a resolved dock has nothing of ours.
            if (p.Dock == null) return false;
            foreach (UIElement ch in p.Dock.Children)
                if (IsOurs(ch)) return true;
            return false;
        }

        static void SetMark(Painted p, TabLook look)
        {
            TextBlock mark = null;
            foreach (UIElement ch in p.Dock.Children)
            {
                TextBlock tb = ch as TextBlock;
                if (tb != null && Equals(tb.Tag, MarkTag)) { mark = tb; break; }
            }
            // No mark wanted: an existing one is removed.
            if (look.Mark == null)
            {
                if (mark != null) p.Dock.Children.Remove(mark);
                return;
            }
            if (mark == null)
            {
                mark = new TextBlock { Tag = MarkTag, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(mark, Dock.Left);
                Overlay(p, mark, false);
                // In dock mode the mark goes first in the DockPanel, docked left; in overlay mode
                // it is added last.
                p.Dock.Children.Insert(p.Overlay ? p.Dock.Children.Count : 0, mark);
            }
            // Uid remembers what the mark shows, so the inlines are rebuilt only when it changes;
            // a mark of "■ A Δ" with Delta set is remembered as "■ A Δ|Δ".
            string wear = look.Mark + (look.Delta ? "|Δ" : "");
            if ((mark.Uid ?? "") != wear)
            {
                mark.Inlines.Clear();
                // A trailing Δ becomes its own bold run in a theme-dependent colour; the text
                // before it stays a plain run.
                if (look.Delta && look.Mark.EndsWith("Δ", StringComparison.Ordinal))
                {
                    mark.Inlines.Add(new Run(look.Mark.Substring(0, look.Mark.Length - "Δ".Length)));
                    mark.Inlines.Add(new Run("Δ") { Foreground = BrushOf(_light ? "#A8483D" : "#CB6A5E"), FontWeight = FontWeights.Bold });
                }
                else mark.Text = look.Mark;
                mark.Uid = wear;
            }
            // The size, weight and ink are set again on every paint, so a theme change reaches the
            // mark.
            mark.FontSize = FontOf(p);
            mark.FontWeight = look.Bold ? FontWeights.Bold : FontWeights.Normal;
            Brush ink = InkOf(p);
            if (ink != null) mark.Foreground = ink;
            // The tooltip is replaced only when it differs.
            if (!Equals(mark.ToolTip, look.MarkWords)) mark.ToolTip = look.MarkWords;
        }

        static void SetAskMark(Painted p, TabLook look)
        {
            if (p.Dock == null) return;
            Border ask = null;
            foreach (UIElement ch in p.Dock.Children)
            {
                Border b = ch as Border;
                if (b != null && Equals(b.Tag, AskTag)) { ask = b; break; }
            }
            if (look.Ask == null)
            {
                if (ask != null) p.Dock.Children.Remove(ask);
                return;
            }
            if (ask == null)
            {
                ask = new Border
                {
                    Tag = AskTag,
                    Padding = new Thickness(2, 0, 2, 0),
                    Margin = new Thickness(4, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { FontSize = 11 },
                    Cursor = Cursors.Hand
                };
                DockPanel.SetDock(ask, Dock.Right);
                Overlay(p, ask, true);
                // Inserted first and docked right, so in dock mode it sits at the right edge.
                p.Dock.Children.Insert(0, ask);
                // The record is captured and its Key read at click time, so the door always gets
                // the tab's current path.
                Painted painted = p;
                ask.PreviewMouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
                {
                    // The press is marked handled, so it is not passed on to the tab's own
                    // handlers.
                    e.Handled = true;
                    try
                    {
                        if (AsksDoor != null && !string.IsNullOrEmpty(painted.Key)) AsksDoor(painted.Key);
                    }
                    catch (System.Exception ex) { Fault.Note("TabPainter — the ◇'s door", ex); }
                };
            }
            TextBlock text = (TextBlock)ask.Child;
            // The same colour in both themes.
            text.Foreground = BrushOf("#A371F7");
            // Text and tooltip are written only when they change.
            if (text.Text != look.Ask) text.Text = look.Ask;
            if (!Equals(ask.ToolTip, look.AskWords)) ask.ToolTip = look.AskWords;
        }

        static void SetCommentBadge(Painted p, TabLook look)
        {
            if (p.Dock == null) return;
            Border badge = null;
            foreach (UIElement ch in p.Dock.Children)
            {
                Border b = ch as Border;
                if (b != null && Equals(b.Tag, CommentTag)) { badge = b; break; }
            }
            if (look.Comments == null)
            {
                if (badge != null) p.Dock.Children.Remove(badge);
                return;
            }
            if (badge == null)
            {
                badge = new Border
                {
                    Tag = CommentTag,
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(5, 0, 5, 0),
                    Margin = new Thickness(4, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { FontSize = 10 },
                    Cursor = Cursors.Hand
                };
                DockPanel.SetDock(badge, Dock.Right);
                Overlay(p, badge, true);
                // Inserted first and docked right, like the ask mark.
                p.Dock.Children.Insert(0, badge);
                Painted painted = p;
                badge.PreviewMouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
                {
                    e.Handled = true;
                    try
                    {
                        // The comments door is called only when set and when the tab has a path.
                        if (CommentsDoor != null && !string.IsNullOrEmpty(painted.Key)) CommentsDoor(painted.Key);
                    }
                    catch (System.Exception ex) { Fault.Note("TabPainter — the comment count's door", ex); }
                };
            }
            // The same colours in both themes.
            badge.Background = BrushOf("#A371F7");
            TextBlock text = (TextBlock)badge.Child;
            text.Foreground = BrushOf("#FFFFFF");
            if (text.Text != look.Comments) text.Text = look.Comments;
            if (!Equals(badge.ToolTip, look.CommentWords)) badge.ToolTip = look.CommentWords;
        }

        static void SetBadge(Painted p, TabLook look)
        {
            Border badge = null;
            foreach (UIElement ch in p.Dock.Children)
            {
                Border b = ch as Border;
                if (b != null && Equals(b.Tag, BadgeTag)) { badge = b; break; }
            }
            if (look.Badge == null)
            {
                if (badge != null) p.Dock.Children.Remove(badge);
                return;
            }
            if (badge == null)
            {
                badge = new Border
                {
                    Tag = BadgeTag,
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(5, 0, 5, 0),
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { FontSize = 10 }
                };
                DockPanel.SetDock(badge, Dock.Right);
                Overlay(p, badge, true);
                // In overlay mode it is appended; otherwise it is inserted first.
                p.Dock.Children.Insert(p.Overlay ? p.Dock.Children.Count : 0, badge);
                Painted painted = p;
                badge.Cursor = Cursors.Hand;
                Border self = badge;
                badge.PreviewMouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
                {
                    e.Handled = true;
                    try
                    {
                        // A layout badge opens the sheet door, and that door's answer decides
                        // whether the press stays handled; a drawing badge opens the Health door.
                        if (painted.Layout)
                        {
                            if (SheetDoor != null && !string.IsNullOrEmpty(painted.Key))
                                e.Handled = SheetDoor(painted.Key, self);
                        }
                        else if (HealthDoor != null && !string.IsNullOrEmpty(painted.Key))
                            HealthDoor(painted.Key);
                    }
                    catch (System.Exception ex) { Fault.Note("TabPainter — the Health count's door", ex); }
                };
            }
            // The badge colours follow the theme read by ReadFacts.
            badge.Background = BrushOf(_light ? "#C3C8CE" : "#59616B");
            TextBlock text = (TextBlock)badge.Child;
            text.Foreground = BrushOf(_light ? "#2B2F33" : "#E6E8EB");
            if (text.Text != look.Badge) text.Text = look.Badge;
            if (!Equals(badge.ToolTip, look.BadgeWords)) badge.ToolTip = look.BadgeWords;
        }

        static void OnEnter(object sender, MouseEventArgs e)
        {
            try
            {
                // The sender is matched to its record; an unknown sender is ignored.
                Painted p = Find(sender as Control);
                if (p != null) { p.Hover = true; Apply(p); }
            }
            catch { }
        }

        static void OnLeave(object sender, MouseEventArgs e)
        {
            try
            {
                Painted p = Find(sender as Control);
                if (p != null) { p.Hover = false; Apply(p); }
            }
            catch { }
        }

        // Puts a tab back exactly as AutoCAD painted it.
        static void Unpaint(Painted p)
        {
            try
            {
                // Each step has its own try, so one failure does not stop the rest of the restore.
                if (p.Hooked)
                {
                    p.C.MouseEnter -= OnEnter;
                    p.C.MouseLeave -= OnLeave;
                    p.Hooked = false;
                }
            }
            catch { }
            try
            {
                if (p.FillSet)
                    foreach (Shape s in p.Shapes) s.ClearValue(Shape.FillProperty);
                p.FillSet = false;
            }
            catch { }
            try
            {
                if (p.TitleSet && p.Title != null)
                {
                    p.Title.ClearValue(TextBlock.FontWeightProperty);
                    p.Title.ClearValue(TextBlock.ForegroundProperty);
                }
                p.TitleSet = false;
            }
            catch { }
            try
            {
                // Removed from the end backwards, so each removal leaves the indexes still to be
                // visited unchanged.
                if (p.Dock != null)
                    for (int i = p.Dock.Children.Count - 1; i >= 0; i--)
                        if (IsOurs(p.Dock.Children[i])) p.Dock.Children.RemoveAt(i);
                // The presenter margin is restored after our children are gone.
                RestoreCp(p);
            }
            catch { }
        }

        static void ClearAll(string why)
        {
            int n = 0;
            // Iterates a copy, then empties the list; the count of tabs put back is reported, as
            // in "3 tabs back to AutoCAD's own".
            foreach (Painted p in _done.ToArray())
            {
                Unpaint(p);
                n++;
            }
            _done.Clear();
            if (n > 0)
                Fault.Act("tabs › " + n + " tab" + (n == 1 ? "" : "s") + " back to AutoCAD's own (" + why + ")");
        }

        static void ClearLayouts()
        {
            // Only layout records are put back and forgotten; drawing tabs keep their paint.
            foreach (Painted p in _done.ToArray())
            {
                if (!p.Layout) continue;
                Unpaint(p);
                _done.Remove(p);
            }
        }

        static Painted Find(Control c)
        {
            if (c == null) return null;
            // A linear search by the container's reference.
            foreach (Painted p in _done)
                if (p.C == c) return p;
            return null;
        }

        // Tabs no longer on screen are forgotten.
        static void Prune()
        {
            // Tabs no longer connected to a presentation source, or whose check throws, are
            // forgotten without being unpainted.
            _done.RemoveAll(delegate(Painted p)
            {
                try { return PresentationSource.FromVisual(p.C) == null; }
                catch { return true; }
            });
        }

        static SolidColorBrush BrushOf(string hex)
        {
            SolidColorBrush brush;
            // A cached brush is returned as is.
            if (_brushes.TryGetValue(hex, out brush)) return brush;
            byte r, g, b;
            TabColours.TryHex(hex, out r, out g, out b);
            brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // Frozen, so one instance can be shared and compared by reference in Apply.
            brush.Freeze();
            _brushes[hex] = brush;
            return brush;
        }

        // The legend, said once on the command line and remembered in the settings.
        static void SayNoteOnce()
        {
            // The in-memory mark stops repeats within a session; the setting stops repeats across
            // sessions.
            if (_said.Contains("note")) return;
            _said.Add("note");
            try
            {
                if (Db.GetSetting("tabs_note_said") == "1") return;
                // If the line could not be written, for instance while a command runs, the mark is
                // dropped so a later paint tries again.
                if (!Write("Coloured tabs: a drawing tab wears its drawing's category colour (the picked one full and bold, the others muted); ⊘ = the suite is locked out of that drawing · ○ = the drawing is in no project · a grey number = its Health rows · on a layout tab □ = a sheet in the set, ■ A = issued at A, ■ A Δ = changed since it went out at A. Settings ▸ While You Draw turns them off."))
                {
                    _said.Remove("note");
                    return;
                }
                Db.SetSetting("tabs_note_said", "1");
            }
            catch (System.Exception ex) { Fault.Note("TabPainter — the one-time note", ex); }
        }

        // Once per drawing: what its tab's state means, said when it comes to the front.
        static void SayForActive(string active)
        {
            try
            {
                // Nothing is said when colours are off or no drawing is active.
                if (!_colourOn || string.IsNullOrEmpty(active)) return;
                string k = Key(active);
                // Once per drawing key per session, and only after a successful write.
                if (k.Length == 0 || _toldDoc.Contains(k)) return;
                ProjectDrawing reg;
                _register.TryGetValue(k, out reg);
                string holder = null;
                bool locked;
                lock (Gate) { locked = _locks.TryGetValue(k, out holder); }
                TabCat cat = TabColours.Resolve(reg == null ? null : reg.Category, FileOf(active, null), _ctx);
                string words = null;
                // The first case that holds wins: locked out, then not in the project, then a
                // category still waiting on an ask.
                if (_projectId.Length > 0 && locked)
                    words = TabColours.StateWords(TabState.LockedOut, holder);
                else if (_projectId.Length > 0 && reg == null)
                    words = TabColours.StateWords(TabState.NoProject, null);
                else if (_projectId.Length > 0 && reg != null && !locked && cat.From == TabSource.Asks)
                    words = "its tab has no colour yet: " + cat.Words + " Its Drawings card answers it.";
                if (words == null) return;
                // The drawing is marked as told only when the line was written.
                if (Write("Tab · " + System.IO.Path.GetFileName(active) + ": " + words))
                    _toldDoc.Add(k);
            }
            catch (System.Exception ex)
            { Once("say", "tabs › the tab's words were not said: " + ex.Message); }
        }

        // A line on the command line, only while no command is running.
        static bool Write(string line)
        {
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return false;
                // A CommandInProgress that throws reads as "?", so the drawing counts as busy and
                // nothing is written.
                string cmd = "";
                try { cmd = doc.CommandInProgress ?? ""; }
                catch { cmd = "?"; }
                // Returns false while a command runs, so callers can try again later.
                if (cmd.Length > 0) return false;
                doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + line + "\n");
                return true;
            }
            catch { return false; }
        }

        static string KindOf(object item)
        {
            if (item == null) return "other";
            string name = item.GetType().Name;
            // The first name fragment that matches wins, checked in this order.
            if (name.IndexOf("LayoutData", StringComparison.OrdinalIgnoreCase) >= 0) return "layout";
            if (name.IndexOf("NonDrawing", StringComparison.OrdinalIgnoreCase) >= 0) return "start";
            if (name.IndexOf("WindowData", StringComparison.OrdinalIgnoreCase) >= 0) return "drawing";
            return "other";
        }

        // Reads one of the known string or bool properties of a tab item, nothing else.
        static object ReadSafe(object item, string prop)
        {
            // Only names listed in SafeProps are read.
            if (item == null || Array.IndexOf(SafeProps, prop) < 0) return null;
            try
            {
                PropertyInfo pi = item.GetType().GetProperty(prop, BindingFlags.Instance | BindingFlags.Public);
                // The property must be a public, readable, non-indexed instance property typed
                // string or bool; anything else gives null.
                if (pi == null || !pi.CanRead || pi.GetIndexParameters().Length != 0) return null;
                if (pi.PropertyType != typeof(string) && pi.PropertyType != typeof(bool)) return null;
                return pi.GetValue(item, null);
            }
            catch { return null; }
        }

        static List<Tab> TabsOf(ItemsControl ic)
        {
            List<Tab> tabs = new List<Tab>();
            if (ic == null) return tabs;
            try
            {
                int i = 0;
                foreach (object item in ic.Items)
                {
                    // At most 301 items are read, indexes 0 to 300.
                    if (i > 300) break;
                    FrameworkElement fe = null;
                    // A container may not be generated yet; such a tab is kept with a null
                    // container, and the painters skip it.
                    try { fe = ic.ItemContainerGenerator.ContainerFromIndex(i) as FrameworkElement; }
                    catch { }
                    object isLayout = ReadSafe(item, "IsLayout");
                    tabs.Add(new Tab
                    {
                        Container = fe,
                        Kind = KindOf(item),
                        Title = ReadSafe(item, "Title") as string,
                        Tooltip = ReadSafe(item, "Tooltip") as string,
                        IsLayout = isLayout is bool && (bool)isLayout
                    });
                    i++;
                }
            }
            catch (System.Exception ex)
            { Once("tabs", "tabs › a strip's tabs were not read: " + ex.Message); }
            return tabs;
        }

        static bool Live(ItemsControl ic)
        {
            // A strip counts only when it is visible and connected to a presentation source.
            try { return ic != null && ic.IsVisible && PresentationSource.FromVisual(ic) != null; }
            catch { return false; }
        }

        // Walks AutoCAD's windows for the two tab strips, when one is missing.
        static void FindStrips(bool eventWalk)
        {
            bool dwgLive = Live(_dwgStrip);
            bool layLive = Live(_layStrip);
            TimeSpan since = DateTime.UtcNow - _lastWalk;
            // A walk is needed when the drawing strip is not live, or when the layout strip is not
            // live and the call is event-driven or 15 seconds have passed.
            bool walk = !dwgLive || (!layLive && (eventWalk || since >= TimeSpan.FromSeconds(15)));
            if (!walk) return;
            // A drawing strip that has never been found is not searched again on a plain re-check
            // within 15 seconds of the last walk; a re-check 3 seconds after a walk returns here.
            if (!dwgLive && _dwgStrip == null && !eventWalk && since < TimeSpan.FromSeconds(15) && _lastWalk != DateTime.MinValue)
                return;
            _lastWalk = DateTime.UtcNow;

            ItemsControl dwg = null, lay = null;
            int walked = 0;
            try
            {
                List<Visual> roots = new List<Visual>();
                // Starts from every live presentation source root; disposed sources and sources
                // without a root are skipped.
                foreach (object o in PresentationSource.CurrentSources)
                {
                    try
                    {
                        PresentationSource ps = o as PresentationSource;
                        if (ps == null || ps.IsDisposed || ps.RootVisual == null) continue;
                        roots.Add(ps.RootVisual);
                    }
                    catch { }
                }
                foreach (Visual root in roots)
                {
                    Stack<DependencyObject> stack = new Stack<DependencyObject>();
                    stack.Push(root);
                    // At most 200,000 elements in all, because the counter is not reset between
                    // roots.
                    while (stack.Count > 0 && walked < 200000)
                    {
                        walked++;
                        DependencyObject o = stack.Pop();
                        try
                        {
                            ItemsControl ic = o as ItemsControl;
                            if (ic != null)
                            {
                                string kind = StripKind(ic);
                                if (kind == "drawing" && dwg == null) dwg = ic;
                                else if (kind == "layout" && lay == null) lay = ic;
                            }
                            // Children are pushed in reverse, so they are popped first child
                            // first.
                            if (o is Visual || o is System.Windows.Media.Media3D.Visual3D)
                                for (int i = VisualTreeHelper.GetChildrenCount(o) - 1; i >= 0; i--)
                                {
                                    DependencyObject ch = VisualTreeHelper.GetChild(o, i);
                                    if (ch != null) stack.Push(ch);
                                }
                        }
                        catch { }
                    }
                    // Once both strips are found, no further roots are walked.
                    if (dwg != null && lay != null) break;
                }
            }
            catch (System.Exception ex)
            { Once("walk", "tabs › AutoCAD's windows could not be walked: " + ex.Message); }

            // The shape-off flags clear only when a different strip instance is found.
            if (dwg != _dwgStrip) _dwgShapeOff = false;
            if (lay != _layStrip) _layShapeOff = false;
            // Both strips take the walk's result, even when that result is null.
            _dwgStrip = dwg;
            _layStrip = lay;
            if (dwg == null)
                Once("nodwg", "tabs › no drawing tab strip found (FILETAB off, or an AutoCAD whose tabs are not the WPF strip the spike proved): nothing painted there");
            if (lay == null)
            {
                Once("nolay", "tabs › no layout tab strip found (layout tabs hidden, or an AutoCAD whose layout tabs are not a WPF strip of LayoutData): the sheets' counts are not shown on the tabs — Health and the Model tab's pane still say them");
                return;
            }
            Once("lay", "tabs › the layout tab strip found (" + lay.GetType().Name + ", " + walked + " elements walked)");
        }

        static string StripKind(ItemsControl ic)
        {
            int n = 0;
            foreach (object item in ic.Items)
            {
                if (++n > 300) break;
                string kind = KindOf(item);
                // The first recognised item among the first 301 decides; a start tab also marks
                // the drawing strip.
                if (kind == "drawing" || kind == "start") return "drawing";
                if (kind == "layout") return "layout";
            }
            return null;
        }

        // The first opaque solid background up from the strip, as hex.
        static string StripBackground(ItemsControl ic)
        {
            try
            {
                DependencyObject o = ic;
                // The strip itself and up to nine ancestors are checked; only a fully opaque solid
                // brush is taken.
                for (int i = 0; i < 10 && o != null; o = VisualTreeHelper.GetParent(o), i++)
                {
                    Brush bg = null;
                    Control c = o as Control;
                    if (c != null) bg = c.Background;
                    Panel pn = o as Panel;
                    if (pn != null) bg = pn.Background;
                    Border bd = o as Border;
                    if (bd != null) bg = bd.Background;
                    SolidColorBrush sc = bg as SolidColorBrush;
                    if (sc != null && sc.Color.A == 255)
                        return TabColours.Hex(sc.Color.R, sc.Color.G, sc.Color.B);
                }
            }
            catch { }
            // Null when no such background is found within ten levels.
            return null;
        }

        static string ActiveDocName()
        {
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                return doc == null ? null : doc.Name;
            }
            catch { return null; }
        }

        static string FileOf(string tooltip, string title)
        {
            try
            {
                // A rooted tooltip gives its file name, so "C:\x\Site.dwg" gives "Site.dwg";
                // otherwise the title is used, then the tooltip, then "".
                if (!string.IsNullOrEmpty(tooltip) && System.IO.Path.IsPathRooted(tooltip))
                    return System.IO.Path.GetFileName(tooltip);
            }
            catch { }
            if (!string.IsNullOrEmpty(title)) return title;
            return tooltip ?? "";
        }

        static void Step(string name, Action a)
        {
            try { a(); }
            catch (System.Exception ex) { Fault.Note("TabPainter — " + name, ex); }
        }

        static void Once(string key, string line)
        {
            // Prefixed "once:", so these keys never collide with the legend's "note".
            if (!_said.Add("once:" + key)) return;
            try { Fault.Act(line); }
            catch { }
        }

        static SheetSet.SinceLine ChangeOf(string pathKey, string layout)
        {
            // Uses the same "path|layout" key as _sheets; a missing piece gives null.
            if (string.IsNullOrEmpty(pathKey) || string.IsNullOrEmpty(layout)) return null;
            lock (Gate)
            {
                SheetSet.SinceLine since;
                return _since.TryGetValue(pathKey + "|" + layout.Trim().ToLowerInvariant(), out since) ? since : null;
            }
        }

        static void HookDelta()
        {
            DocumentCollection dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            // Open documents are hooked now, and new ones as they are created.
            foreach (Document d in dm) HookDeltaDoc(d);
            dm.DocumentCreated += delegate(object s, DocumentCollectionEventArgs e)
            {
                try { HookDeltaDoc(e.Document); }
                catch { }
            };
            dm.DocumentToBeDestroyed += delegate(object s, DocumentCollectionEventArgs e)
            {
                try
                {
                    Document d = e.Document;
                    // Only documents this code hooked are unhooked.
                    if (d == null || !_deltaDocs.Remove(d)) return;
                    d.CommandEnded -= OnDeltaCommand;
                    d.CommandCancelled -= OnDeltaCommand;
                    try { d.Database.SaveComplete -= OnDeltaSaved; }
                    catch { }
                }
                catch { }
            };
        }

        static void HookDeltaDoc(Document d)
        {
            // _deltaDocs keeps a document from being hooked twice.
            if (d == null || !_deltaDocs.Add(d)) return;
            d.CommandEnded += OnDeltaCommand;
            d.CommandCancelled += OnDeltaCommand;
            try { d.Database.SaveComplete += OnDeltaSaved; }
            catch { }
        }

        static void OnDeltaCommand(object sender, CommandEventArgs e)
        {
            try
            {
                string name = e != null ? e.GlobalCommandName ?? "" : "";
                // Commands TabColours calls quiet ask for no Δ read.
                if (TabColours.DeltaQuietCommand(name)) return;
                // A command's ask keeps the 15-second spacing, because it does not set _deltaSoon.
                AskDelta("command");
            }
            catch { }
        }

        static void OnDeltaSaved(object sender, DatabaseIOEventArgs e)
        {
            try { AskDelta("save"); }
            catch { }
        }

        static void AskDelta(string why)
        {
            try
            {
                if (_ui == null) return;
                // _deltaSoon is set before any hand-off to the UI thread.
                if (why != "command") _deltaSoon = true;
                // Off the UI thread, arming is posted to the dispatcher, because the timer belongs
                // to it.
                if (!_ui.CheckAccess())
                {
                    _ui.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                        new Action(delegate { ArmDelta(); }));
                    return;
                }
                ArmDelta();
            }
            catch (System.Exception ex)
            { Once("delta-ask", "tabs › the sheets' Δ was not asked for: " + ex.Message); }
        }

        static void ArmDelta()
        {
            if (_deltaTimer == null)
            {
                _deltaTimer = new System.Windows.Threading.DispatcherTimer(
                    System.Windows.Threading.DispatcherPriority.Background, _ui);
                _deltaTimer.Tick += delegate
                {
                    _deltaTimer.Stop();
                    DeltaNow();
                };
            }
            // Each ask restarts the timer, so a burst of asks reads once, at least 2 seconds after
            // the last of them.
            double wait = DeltaQuietS;
            if (!_deltaSoon)
            {
                DateTime next = _deltaLast.AddSeconds(DeltaSpacingS);
                // Without _deltaSoon the wait stretches to 15 seconds after the last read; a
                // command 5 seconds after a read waits 10 seconds, while a save waits only 2.
                if (next > DateTime.Now) wait = Math.Max(wait, (next - DateTime.Now).TotalSeconds);
            }
            _deltaTimer.Stop();
            _deltaTimer.Interval = TimeSpan.FromSeconds(wait);
            _deltaTimer.Start();
        }

        // Reads the Δ of the drawing in front's issued sheets and pours it under the gate.
        static void DeltaNow()
        {
            try
            {
                if (_ready == null || !_ready.Invoke()) return;
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                string cmd = "";
                try { cmd = doc.CommandInProgress ?? ""; }
                catch { cmd = "?"; }
                // While a command runs, nothing is read; this tick is not re-armed here.
                if (cmd.Length > 0) return;
                if (RedoGuard.Holds()) return;
                // Only the active drawing is read, and an unsaved one has no key.
                string path = DrawingPath.Saved(doc.Name);
                string pk = Key(path);
                if (pk.Length == 0) return;

                bool marks; string project;
                lock (Gate) { marks = _marksOn; project = _projectId; }
                bool locked = false;
                // A lock check that throws counts as locked.
                try { locked = DrawingLock.LockedHere(); }
                catch { locked = true; }
                // With marks off, no project or a lock held, this drawing's Δ lines are dropped,
                // and a repaint follows only if any were there.
                if (!marks || project.Length == 0 || locked)
                {
                    if (DropDelta(pk)) Kick("delta", false);
                    return;
                }

                // The issued sheets among this drawing's rows, with paths compared through Key.
                Dictionary<string, ProjectSheet> issued = TabColours.IssuedSheetsOf(SheetsNow(pk), path,
                    delegate(string a, string b) { return Key(a) == Key(b); });
                // The spacing clock is reset only once a read gets past every check.
                _deltaSoon = false;
                _deltaLast = DateTime.Now;
                if (issued.Count == 0)
                {
                    if (DropDelta(pk)) Kick("delta", false);
                    return;
                }

                Stopwatch sw = Stopwatch.StartNew();
                DateTime? written = null;
                // The file's last write time is passed to each Since; it is null if it cannot be
                // read.
                try { written = File.GetLastWriteTime(path); }
                catch { written = null; }
                Dictionary<string, SheetSet.SinceLine> next = new Dictionary<string, SheetSet.SinceLine>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in issued)
                {
                    SheetSet.SinceLine line = null;
                    try { line = SheetSet.Since(kv.Value, written); }
                    catch (System.Exception ex)
                    { Fault.Note("TabPainter — the Δ of " + kv.Value.Layout + " was not read", ex); }
                    // Only sheets with a line are kept; a sheet whose read failed is left out.
                    if (line != null) next[pk + "|" + kv.Key] = line;
                }
                sw.Stop();
                // Every read slower than 250 ms is reported.
                if (sw.ElapsedMilliseconds > 250)
                {
                    try
                    {
                        Fault.Act("tabs › the sheets' Δ of " + System.IO.Path.GetFileName(path) + " read in "
                            + sw.ElapsedMilliseconds + " ms (" + issued.Count + " issued sheets)");
                    }
                    catch { }
                }

                // Lines for this drawing that are no longer present are removed, and the rest are
                // replaced. A repaint follows only when a line was removed, added, or its Changed
                // or Why differs.
                bool moved;
                lock (Gate)
                {
                    moved = false;
                    List<string> gone = new List<string>();
                    foreach (string k in _since.Keys)
                        if (k.StartsWith(pk + "|", StringComparison.OrdinalIgnoreCase) && !next.ContainsKey(k))
                            gone.Add(k);
                    foreach (string k in gone)
                    {
                        _since.Remove(k);
                        moved = true;
                    }
                    foreach (var kv in next)
                    {
                        SheetSet.SinceLine old;
                        if (!_since.TryGetValue(kv.Key, out old) || old.Changed != kv.Value.Changed
                            || (old.Why ?? "") != (kv.Value.Why ?? ""))
                            moved = true;
                        _since[kv.Key] = kv.Value;
                    }
                }
                if (moved) Kick("delta", false);
            }
            catch (System.Exception ex)
            { Once("delta", "tabs › the sheets' Δ was not read: " + ex.Message); }
        }

        static List<ProjectSheet> SheetsNow(string pathKey)
        {
            List<ProjectSheet> list = new List<ProjectSheet>();
            lock (Gate)
            {
                // This drawing's sheets, matched by the "pathKey|" prefix under Gate.
                foreach (var kv in _sheets)
                    if (kv.Key.StartsWith(pathKey + "|", StringComparison.OrdinalIgnoreCase))
                        list.Add(kv.Value);
            }
            return list;
        }

        static bool DropDelta(string pathKey)
        {
            lock (Gate)
            {
                List<string> gone = new List<string>();
                // Removes this drawing's Δ lines and tells whether any were there.
                foreach (string k in _since.Keys)
                    if (k.StartsWith(pathKey + "|", StringComparison.OrdinalIgnoreCase))
                        gone.Add(k);
                foreach (string k in gone) _since.Remove(k);
                return gone.Count > 0;
            }
        }
    }
}
