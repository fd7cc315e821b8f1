/*
 * Lists the items a project draws with, grouped under one tab per root library category, and keeps
 * a one-line foot message and a drawing chip up to date. Every redraw goes through Paint. A fresh
 * paint rereads the project's items into _blocksNow, while a plain repaint reuses them unless the
 * readings are stale. Paint then settles the tab, notices newly added items, trims picks to the
 * tab and rebuilds tabs, chips, list, detail and foot in a fixed order. Say stores each line per
 * tab in _tabSaid so that coming back to a tab can replay it, and the undo-wait line covers that
 * message for a while without erasing it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public partial class ProjectItemsWindow : Window
    {
        internal bool RebuildAfterRun = true;
        private readonly Dictionary<string, double> _scrollAt = new Dictionary<string, double>();   // each tab keeps its own reading place
        /// <summary>
        /// Verb keys compare without regard to case, unlike the ordinal maps around it.
        /// </summary>
        private readonly Dictionary<string, string> _verb = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private bool _pres = true;
        private string _find = "";
        private readonly Dictionary<string, string> _fzPick = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly ItemsLaw.PickSet _fzPicks = new ItemsLaw.PickSet();
        /// <summary>
        /// The lay domain starts on Hard.
        /// </summary>
        private string _layDomain = Hard;
        private int _readAtStamp = int.MinValue;
        private readonly Dictionary<string, string> _chipOf = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<TileRef> _tiles = new List<TileRef>();
        private readonly Dictionary<string, PlacingType> _wayTypes = new Dictionary<string, PlacingType>(StringComparer.Ordinal);
        // Each tile's count cell, so it can be overwritten in place.
        private readonly Dictionary<string, TextBlock> _qtyOf = new Dictionary<string, TextBlock>(StringComparer.Ordinal);
        /// <summary>
        /// The multi-selection: PickItem replaces it with one id, and KeepPicksHonest trims it to
        /// the current tab.
        /// </summary>
        private readonly ItemsLaw.PickSet _picks = new ItemsLaw.PickSet();
        private readonly Dictionary<string, string> _sizePick = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly HashSet<string> _folded = new HashSet<string>();
        /// <summary>
        /// Cleared with _tabSaid when NoticeAdded sees that the current project has changed, so one
        /// project's places never carry over to another.
        /// </summary>
        private readonly Dictionary<string, ItemsLaw.TabPlace> _tabPlace = new Dictionary<string, ItemsLaw.TabPlace>(StringComparer.Ordinal);
        // Each tab keeps the line it last said, so flipping back is not answered with its neighbour's reading.
        private readonly Dictionary<string, KeyValuePair<string, bool>> _tabSaid = new Dictionary<string, KeyValuePair<string, bool>>(StringComparer.Ordinal);

        /// <summary>
        /// Replaced only on a fresh paint. Picked and ById search it before any reread.
        /// </summary>
        private List<BlockDef> _blocksNow = new List<BlockDef>();   // what was read, so a tab can change without asking again
        private readonly Dictionary<string, Border> _rowOf = new Dictionary<string, Border>(StringComparer.Ordinal);

        public ProjectItemsWindow(List<Category> cats)
        {
            InitializeComponent();
            Hn.WheelFollowsCursor(this);
            // A null list becomes empty, so every later lookup over _cats can run without a null
            // check.
            _cats = cats ?? new List<Category>();
            // The host's main window becomes the owner. Any failure is swallowed so the window
            // still opens on its own.
            try { new System.Windows.Interop.WindowInteropHelper(this).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; } catch { }
            // What is already drawn on this project joins the list once.
            try
            {
                // Read before adopting, so the "starts empty" line appears only on a first
                // initialisation that adopted nothing.
                bool fresh = !Db.JobItemsInitialised();
                // Wording follows the count: 1 gives "1 item already drawn on this project was
                // added", 3 gives "3 items ... were added".
                int n = Db.AdoptJobItems();
                if (n > 0) Say(n + " item" + (n == 1 ? "" : "s") + " already drawn on this project "
                    + (n == 1 ? "was" : "were") + " added to the list.");
                else if (fresh) Say("This project's list starts empty — ＋ From the Library adds the first.");
            }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the project's list was not adopted", ex); }
            WireFind();
            WireKeys();
            RestoreSeat();
            // Document watching and the first paint wait for Loaded, and a failed focus on the
            // find box is ignored.
            Loaded += (s, e) => { WatchDocuments(true); Repaint(); try { FindBox.Focus(); } catch { } };
            Closing += (s, e) =>
            {
                // When the window steps aside, the close is cancelled and the seat is not saved.
                if (StepAsideInsteadOfClosing()) { e.Cancel = true; return; }
                SaveSeat();
            };
            Closed += (s, e) =>
            {
                // Teardown mirrors setup: watching, the find timer, the way, the peek and any
                // pending idle handler all stop here.
                WatchDocuments(false);
                if (_findTimer != null) _findTimer.Stop();
                StopWay();
                HidePeek();
                // The idle handler is removed only while one is pending, matching AskStampAgain,
                // which adds it once per pending flag.
                if (_stampPending)
                {
                    _stampPending = false;
                    try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= StampIdle; }
                    catch { }
                }
            };
        }

        // A palette colour from the resources.
        private Brush B(string key) { return (Brush)FindResource(key); }

        // The chip backdrop, frozen.
        private static Brush FrozenGround()
        {
            // A frozen brush is read-only and can be shared. Each call still builds a new one.
            SolidColorBrush s = new SolidColorBrush(Color.FromRgb(0x34, 0x34, 0x34));
            s.Freeze();
            return s;
        }

        // Plain words into the foot's one line.
        private void Say(string s) { Say(s, false); }
        internal void SayLine(string s, bool bad) { _said = null; Say(s, bad); }
        internal void SayFoot(string s, bool bad) { Say(s, bad); }
        /// <summary>
        /// Records the line and its badness, then clears the count and undo-wait states, because a
        /// new line replaces both.
        /// </summary>
        private void Say(string s, bool bad)
        {
            _said = s; _saidBad = bad;
            _saidCount = null;                       // the line has been said over — its count is gone too
            _undoWaitShown = false;                  // the wait is over: the line has been said
            // Kept only once a tab is chosen. SayTabLine replays it when the user flips back to
            // that tab.
            if (!string.IsNullOrEmpty(_tab)) _tabSaid[_tab] = new KeyValuePair<string, bool>(s, bad);
            if (FootLine != null)
            {
                // A null line shows as empty text with no tooltip.
                FootLine.Text = s ?? "";
                FootLine.ToolTip = s;                    // the tooltip says more than the line can hold
                FootLine.Foreground = B("HnInk2");
            }
            // The dot is amber for a bad line and the ok colour otherwise.
            if (StateDot != null) StateDot.Fill = B(bad ? "HnAmber" : "HnOk");
        }
        /// <summary>
        /// Overlays a grey wait message without touching _said, so turning it off can restore the
        /// line underneath.
        /// </summary>
        internal void SayUndoWait(bool on)
        {
            if (FootLine == null) return;
            if (on)
            {
                // A repeated call while the wait shows leaves it as it is.
                if (_undoWaitShown) return;                  // already carrying the wait — keep it
                _undoWaitShown = true;
                FootLine.Text = "Undone: the numbers follow at your next command (so REDO stays possible).";
                FootLine.ToolTip = FootLine.Text;
                FootLine.Foreground = B("HnInk3");
                if (StateDot != null) StateDot.Fill = B("HnInk3");
            }
            else if (_undoWaitShown)
            {
                _undoWaitShown = false;
                // If a command ran during the wait, the stale count line replaces the restore.
                if (CountLineStale())                        // a command ran during the wait — the line says so itself
                {
                    DropStaleCountLine();
                    return;
                }
                // Restores the last said line and its dot colour, which the overlay never
                // overwrote.
                FootLine.Text = _said ?? "";
                FootLine.ToolTip = _said;
                FootLine.Foreground = B("HnInk2");
                if (StateDot != null) StateDot.Fill = B(_saidBad ? "HnAmber" : "HnOk");
            }
        }

        // A drawn quantity with its unit. A dash when nothing has counted it.
        private TextBlock QtyCell(double q, string u)
        {
            TextBlock t = Hn.Number(new TextBlock { FontSize = 11, TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            FillQty(t, q, u);
            return t;
        }
        /// <summary>
        /// Rewrites a cell in place, so a count can change without rebuilding its tile.
        /// </summary>
        private void FillQty(TextBlock t, double q, string u)
        {
            t.Inlines.Clear();
            // Zero or negative quantities show a grey dash with no tooltip.
            if (q <= 0) { t.Inlines.Add(new Run("—")); t.Foreground = B("HnInk3"); t.ToolTip = null; return; }
            t.Foreground = B("HnInk");
            // A measure-word unit shows a dash when BillUnits reports Unread, but the unit still
            // follows.
            string n = BillUnits.IsMeasureWord(u) && BillUnits.Unread() ? "—" : Num(q);
            t.Inlines.Add(new Run(n) { FontWeight = FontWeights.SemiBold });
            if (!string.IsNullOrEmpty(u)) t.Inlines.Add(new Run(" " + u) { FontSize = 9.5, Foreground = B("HnInk3") });
            t.ToolTip = n + (string.IsNullOrEmpty(u) ? "" : " " + u);
        }

        /// <summary>
        /// At most one decimal, invariant culture: 12.34 gives "12.3" and 5.0 gives "5".
        /// </summary>
        private static string Num(double d) { return d.ToString("0.#", CultureInfo.InvariantCulture); }
        // The root categories that carry a library, in tab order.
        private List<Category> Roots()
        {
            var r = new List<Category>();
            foreach (var c in _cats)
                if (c != null && c.ParentId == null && Libraries.OfRoot(c.Name).Length > 0) r.Add(c);
            return Libraries.InTabOrder(r);
        }
        // The tab a category's items show under: its parent, or itself when it is a root.
        private string RootIdOf(string categoryId)
        {
            // Returns the category's own parent id, or its own id when it has none. Null means
            // uncategorised or unknown.
            var c = _cats.FirstOrDefault(x => x.Id == categoryId);
            if (c == null) return null;                        // uncategorised
            if (c.ParentId != null) return c.ParentId;         // child of a root
            return c.Id;                                       // already a root
        }
        // A block's tab: by its category first, then by its domain.
        private string TabOf(BlockDef b)
        {
            if (b == null) return null;
            // A category chain wins. Only when it yields nothing is the block's domain matched
            // against each root's domain.
            string byChain = RootIdOf(b.CategoryId);
            if (byChain != null) return byChain;
            string domain = Core.Domain.Of(b, _cats);
            // The first root in tab order whose domain matches takes the block. With no match the
            // block sits on no tab.
            foreach (var r in Roots())
                if (Core.Domain.FromRoot(r.Name) == domain) return r.Id;
            return null;
        }
        private string RootNameOf(string categoryId)
        {
            // Empty when the category has no known root.
            var root = _cats.FirstOrDefault(x => x.Id == RootIdOf(categoryId));
            return root != null ? root.Name : "";
        }
        // A category's name, for labels.
        private string CatNameOf(string categoryId)
        {
            var c = _cats.FirstOrDefault(x => x.Id == categoryId);
            return c != null ? c.Name : "(uncategorised)";
        }

        // The current tab's library name — blank when no tab is chosen yet.
        private string TabName()
        {
            var r = _cats.FirstOrDefault(x => x.Id == _tab);
            return r != null ? r.Name : "";
        }

        // Every item this project says it draws with, by name.
        private List<BlockDef> JobBlocks()
        {
            var list = new List<BlockDef>();
            // A failed read is logged, and the list keeps whatever was gathered before the
            // failure.
            try { foreach (var b in Db.GetJobBlocks()) if (b != null) list.Add(b); }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the project's items are not listed", ex); }
            // Sorted by name, ignoring case, with null names treated as empty.
            list.Sort((a, b) => string.Compare(a.Name ?? "", b.Name ?? "", StringComparison.OrdinalIgnoreCase));
            return list;
        }

        /// <summary>
        /// Looks in the standing list first, then rereads the project, so a pick not yet painted is
        /// still found.
        /// </summary>
        private BlockDef Picked()
        {
            if (string.IsNullOrEmpty(_pickId)) return null;
            foreach (var b in _blocksNow) if (b.Id == _pickId) return b;
            foreach (var b in JobBlocks()) if (b.Id == _pickId) return b;
            return null;
        }
        /// <summary>
        /// Unlike Picked, searches only the standing list.
        /// </summary>
        private BlockDef ById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var b in _blocksNow) if (b.Id == id) return b;
            return null;
        }

        // Opens on an item: tab and pick are set before the paint, so the first frame is the answer.
        internal void ShowFor(BlockDef def)
        {
            try
            {
                // With no item, this is a plain full rebuild.
                if (def == null) { Build(); return; }
                string tab = TabOf(def);
                // The old tab's place is kept before the switch, so it can be restored later.
                if (!string.IsNullOrEmpty(tab)) { KeepTabPlace(); _tab = tab; }
                PickItem(def.Id);
                // The scroll flag is set before Build, so the list can bring the pick into view on
                // its first frame.
                _scrollToPick = true;
                Build();
                Activate();
            }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow.ShowFor", ex); }
        }

        internal void Build()
        {
            Paint(fresh: true);
        }

        private void Repaint()
        {
            // A tab change or filter edit repaints the standing list.
            Paint(fresh: false);
        }

        /// <summary>
        /// The single path for every redraw. Any failure leaves the window partly built and is
        /// logged.
        /// </summary>
        private void Paint(bool fresh)
        {
            try
            {
                // A repaint turns fresh when the readings are stale or nothing was read.
                if (!fresh && (ReadingsStale() || _blocksNow == null)) fresh = true;
                HidePeek();
                // Scroll offsets are captured before the panels are rebuilt and restored once the
                // rebuild is done.
                CaptureScrolls();
                if (fresh)
                {
                    // Fresh paints forget placed items and way types, and reread the delta and the
                    // items.
                    ForgetPlaced();
                    ReadDelta();
                    _blocksNow = JobBlocks();
                    ForgetWayTypes();
                }
                var blocks = _blocksNow;
                var roots = Roots();

                // A missing or vanished tab falls back to the first root in tab order that has
                // items, then to the first root, and stays null with no roots.
                if (_tab == null || !roots.Any(r => r.Id == _tab))
                {
                    _tab = null;
                    var withItems = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var b in blocks) { string t = TabOf(b); if (t != null) withItems.Add(t); }
                    foreach (var r in roots) if (withItems.Contains(r.Id)) { _tab = r.Id; break; }
                    if (_tab == null && roots.Count > 0) _tab = roots[0].Id;
                }
                // Added items are noticed before picks are trimmed, so the new item's tab and pick
                // are already set and survive the trim.
                NoticeAdded(blocks);
                KeepPicksHonest(blocks);
                CheckDrawing();
                BuildGuard();
                BuildTabs(blocks);
                BuildChips(blocks);
                BuildList(blocks);
                BuildDetail();
                BuildVerbs();
                BuildActs();
                // The chip count is rebuilt from the same blocks the list uses.
                if (CountChip != null) CountChip.Text = ChipCountLine(blocks);
                DrawingFacts();
                // The wire button shows only when a handler is attached and the tab's domain is
                // Light.
                if (WireBtn != null)
                    WireBtn.Visibility = WireRequested != null && Core.Domain.OfCategory(_tab, _cats) == Light
                        ? Visibility.Visible : Visibility.Collapsed;
                RestoreScrolls();
                TellDrawn();
                DropStaleCountLine();
                // The tab line runs last, after stale count lines are dropped, and only when
                // nothing else was said.
                SayTabLine(blocks);
                SyncPutBack();
            }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow.Build — the window opens partly built", ex); }
        }

        // An item that joined the list since the last read is shown: its tab, picked, marked for a moment.
        private void NoticeAdded(List<BlockDef> blocks)
        {
            // Today's ids, stored at the end as the baseline for the next paint.
            var now = new HashSet<string>(blocks.Select(b => b.Id), StringComparer.Ordinal);
            string projectId = null;
            try
            {
                Project p = Db.GetCurrentProject();
                projectId = p == null ? null : p.Id;
            }
            catch { }
            // A project change resets the known ids, undo, news and per-tab lines and places, so
            // nothing from the old project is announced or replayed.
            if (!string.Equals(projectId, _knownFor, StringComparison.Ordinal))
            {
                _knownFor = projectId;
                _knownIds = null;
                _undo = null;
                _news = null;
                _tabSaid.Clear();
                _tabPlace.Clear();
            }
            try
            {
                List<string> added = ItemsLaw.NewlyAdded(_knownIds, blocks.Select(b => b.Id));
                if (added.Count > 0)
                {
                    // When several items arrive, the last one added is the one shown and picked.
                    string lastId = added[added.Count - 1];
                    BlockDef def = blocks.FirstOrDefault(b => b.Id == lastId);
                    if (def != null)
                    {
                        string tab = TabOf(def);
                        if (!string.IsNullOrEmpty(tab) && tab != _tab) { KeepTabPlace(); _tab = tab; }
                        PickItem(def.Id);
                        _addedId = def.Id;
                        // The mark lasts 4000 ms. The timer fires at 4100 ms, so the deadline has
                        // passed by then.
                        _addedUntil = DateTime.Now.AddMilliseconds(4000);
                        _scrollToPick = true;
                        string domain = DomainOf(def);
                        // Kinds counts variants for Hard items, light codes for Light items and is
                        // 0 for any other domain.
                        int kinds = domain == Hard ? VariantsOf(def).Count : domain == Light ? LightCodesOf(def).Count : 0;
                        // One item uses the law's added line. Three items give "Added 3 items.
                        // Name is picked."
                        Say(added.Count == 1 ? ItemsLaw.AddedLine(def.Name, domain, kinds)
                            : "Added " + added.Count + " items. " + def.Name + " is picked.");
                        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(4100) };
                        t.Tick += (s, e) =>
                        {
                            t.Stop();
                            // A later add pushes _addedUntil forward, so an earlier timer that
                            // fires first leaves the newer mark standing.
                            if (_addedId != null && DateTime.Now >= _addedUntil)
                            {
                                _addedId = null;
                                BuildList(_blocksNow);
                            }
                        };
                        t.Start();
                    }
                }
            }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the item just added was not shown", ex); }
            // Updated even after a failure, so the same items are not announced twice.
            _knownIds = now;
        }

        // Picks stay only on items that stand on the current tab.
        private void KeepPicksHonest(List<BlockDef> blocks)
        {
            // Example: picks {a, b} with only b on this tab leave {b}, and a primary pick of a is
            // cleared along with its variant and light sub-picks.
            var onTab = new HashSet<string>(blocks.Where(b => TabOf(b) == _tab).Select(b => b.Id), StringComparer.Ordinal);
            _picks.KeepOnly(onTab);
            if (_pickId != null && !onTab.Contains(_pickId))
            {
                _pickId = null;
                _pickVk = null;
                _pickLightId = null;
            }
            // A lone remaining pick becomes primary.
            if (_pickId == null && _picks.Single != null) _pickId = _picks.Single;
            // The primary pick is always in the set.
            if (_pickId != null && !_picks.Contains(_pickId)) _picks.Set(_pickId);
        }

        private void PickItem(string id)
        {
            // Variant and light sub-picks survive only when the same item is picked again.
            if (!string.Equals(_pickId, id, StringComparison.Ordinal))
            {
                _pickVk = null;
                _pickLightId = null;
            }
            _pickId = id;
            _picks.Set(id);
            _onPictures = false;
        }

        // The foot line for the tab when nothing else has been said.
        private void SayTabLine(List<BlockDef> blocks)
        {
            // Runs only while _said is null, so a line said during this paint is never
            // overwritten.
            if (_said != null) return;
            // The flip-back flag is used once and cleared.
            bool back = _tabLineBack;
            _tabLineBack = false;
            KeyValuePair<string, bool> kept;
            if (back && !string.IsNullOrEmpty(_tab) && _tabSaid.TryGetValue(_tab, out kept) && kept.Key != null)
            {
                Say(kept.Key, kept.Value);
                return;
            }
            // Precedence: empty tab, several picks, no pick, symbol needed, ready with a way,
            // ready, then the not-ready reason.
            int n = blocks.Count(b => TabOf(b) == _tab);
            if (n == 0) { Say(ItemsLaw.EmptyTabLine(TabName())); return; }
            if (_picks.Many) { Say(ItemsLaw.MultiLine(_picks.Count)); return; }
            BlockDef d = Picked();
            if (d == null)
            {
                Say(n + (n == 1 ? " item" : " items") + " on this tab — pick one to see what you draw with it.");
                return;
            }
            Verb verb = ArmedVerb(d);
            PlacingType way = WayType(d);
            // An item whose way needs a symbol is reported as bad before any readiness check.
            if (way != null && way.NeedsSymbol) { Say("Pick Its Symbol, Beside Its Name", true); return; }
            if (verb != null && way != null && ReadyToDraw(d, verb.Key)) { Say(PlacingTab.PickedLine(way)); return; }
            if (verb != null && ReadyToDraw(d, verb.Key)) { Say(ItemsLaw.ReadyLine(verb.Name, DrawName(d))); return; }
            string why = NotReadyWhy(d);
            if (why == null) why = ItemsLaw.ReadyLine(verb == null ? "" : verb.Name, DrawName(d));
            // Badness comes from a second NotReadyWhy call, so a line that fell back to ready is
            // not marked bad.
            Say(why, NotReadyWhy(d) != null);
        }

        // The stamp could not be read yet: read it again when the host is idle.
        private void AskStampAgain()
        {
            // The pending flag keeps the Idle event down to one subscription.
            if (_stampPending) return;
            _stampPending = true;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += StampIdle;
        }

        private void StampIdle(object sender, EventArgs e)
        {
            // Unsubscribes first, so each request runs the re-read once.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= StampIdle;
            _stampPending = false;
            try { DrawingFacts(); }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the stamp re-read failed", ex); }
        }

        // The drawing's name and scale, and whether it is stamped for this project.
        private void DrawingFacts()
        {
            try
            {
                // Without the chip controls there is nothing to show.
                if (DwgChip == null || DwgText == null) return;
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                {
                    // No active drawing shows amber "no drawing open".
                    DwgChip.Visibility = Visibility.Visible;
                    Guard("no drawing open", "amber");
                    return;
                }
                string scale = "";
                // An unreadable scale leaves the chip with the name only.
                try { scale = doc.Database.Cannoscale.Name; } catch { }
                // For a drawing named "Site" at scale "1:200", the text is "Site  ·  1:200".
                string plain = Path.GetFileNameWithoutExtension(doc.Name) + (scale.Length > 0 ? "  ·  " + scale : "");
                string tone = null;
                string text = plain;
                try
                {
                    string stamp;
                    // An unread stamp shows the plain chip, asks again at idle and returns before
                    // BuildGuard.
                    if (!ProjectStamp.TryRead(doc.Database, out stamp))
                    {
                        DwgChip.Visibility = Visibility.Visible;
                        Guard(plain, null);
                        AskStampAgain();
                        return;
                    }
                    Project current = Db.GetCurrentProject();
                    // An empty stamp is amber: the drawing is not stamped for this project.
                    if (string.IsNullOrEmpty(stamp))
                    {
                        tone = "amber";
                        text = plain + "  ·  not stamped for this project";
                    }
                    else if (current != null && !string.Equals(stamp, current.Id, StringComparison.Ordinal))
                    {
                        // A stamp from another project names that project by its code, or by its
                        // name when there is no code, and is marked bad. With no current project
                        // the tone stays plain.
                        string owner = null;
                        foreach (var p in Db.GetProjects())
                        {
                            if (p != null && string.Equals(p.Id, stamp, StringComparison.Ordinal))
                            {
                                owner = string.IsNullOrEmpty(p.Code) ? p.Name : p.Code;
                                break;
                            }
                        }
                        tone = "bad";
                        text = plain + "  ·  belongs to " + (owner ?? "another project");
                    }
                }
                catch (Exception ex) { Fault.Note("ProjectItemsWindow — the drawing's stamp is not read", ex); }
                // Stamp findings take precedence. Only an untoned chip becomes amber "not on this
                // project" when _dwgOk is false.
                if (!_dwgOk && tone == null)
                {
                    tone = "amber";
                    text = plain + "  ·  not on this project";
                }
                DwgChip.Visibility = Visibility.Visible;
                Guard(text, tone);
                BuildGuard();
            }
            catch (Exception ex) { Fault.Note("ProjectItemsWindow — the drawing facts are not shown", ex); }
        }

        /// <summary>
        /// Empty when no drawing is active or the read fails.
        /// </summary>
        private static string DrawingName()
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                return doc == null ? "" : Path.GetFileNameWithoutExtension(doc.Name);
            }
            catch { return ""; }
        }

        // The drawing chip in its tone: "bad", "amber" or plain.
        private void Guard(string text, string tone)
        {
            // Any tone other than "bad" or "amber", null included, gives the transparent chip. The
            // coloured tones build new brushes on every call.
            DwgText.Text = text ?? "";
            if (tone == "bad")
            {
                DwgChip.Background = new SolidColorBrush(Color.FromRgb(58, 37, 35));
                DwgChip.BorderBrush = new SolidColorBrush(Color.FromRgb(90, 51, 48));
                DwgText.Foreground = new SolidColorBrush(Color.FromRgb(232, 135, 122));
                return;
            }
            if (tone == "amber")
            {
                DwgChip.Background = new SolidColorBrush(Color.FromRgb(51, 48, 31));
                DwgChip.BorderBrush = B("HnAmber");
                DwgText.Foreground = new SolidColorBrush(Color.FromRgb(224, 183, 94));
                return;
            }
            DwgChip.Background = Brushes.Transparent;
            DwgChip.BorderBrush = Brushes.Transparent;
            DwgText.Foreground = B("HnInk3");
        }

        // One tab per library, with the number of items on it.
        private void BuildTabs(List<BlockDef> blocks)
        {
            // Tabs are rebuilt from scratch on each paint, and each count comes from TabOf.
            TabBar.Children.Clear();
            foreach (var r in Roots())
            {
                int n = 0;
                // Blocks with no tab count toward no tab.
                foreach (var b in blocks) if (TabOf(b) == r.Id) n++;
                // Each tab's handler captures its own root id, so a click switches to that root.
                string id = r.Id;
                bool on = id == _tab;
                var face = new StackPanel { Orientation = Orientation.Horizontal };
                face.Children.Add(new TextBlock { Text = r.Name, FontSize = 11.5,
                    FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = on ? Brushes.White : B("HnInk2"), VerticalAlignment = VerticalAlignment.Center });
                face.Children.Add(new TextBlock { Text = n.ToString(), FontSize = 10, Margin = new Thickness(6, 0, 0, 0), Opacity = 0.75,
                    Foreground = on ? Brushes.White : B("HnInk3"), VerticalAlignment = VerticalAlignment.Center });
                // The chosen tab takes the selection colours. There is no bottom edge.
                var tab = new Border
                {
                    Height = 24,
                    Padding = new Thickness(13, 0, 13, 0),
                    Margin = new Thickness(0, 0, 2, 0),
                    Background = on ? B("HnSel") : B("HnPanel"),
                    BorderBrush = on ? B("HnSelEdge") : B("HnEdge"),
                    BorderThickness = new Thickness(1, 1, 1, 0),
                    CornerRadius = new CornerRadius(2, 2, 0, 0),
                    Cursor = Cursors.Hand,
                    Child = face
                };
                tab.MouseLeftButtonUp += (s, e) => SwitchTab(id);
                TabBar.Children.Add(tab);
            }
        }
    }
}
