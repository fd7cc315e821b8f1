/*
 * Shows one project's sheets inside AutoCAD and lets the user change them. Load pulls the
 * drawings, layouts, revisions and settings from Db and SheetSet, and BuildTiles turns each sheet
 * of the set into a Tile. Render then paints the three panes from the tiles: the key plan and How
 * the Set Is Made on the left, the Before the Issue rows and the grouped list in the middle, and
 * the first picked sheet's page on the right. The ids in _pick are the state all three panes
 * share. Every edit runs through a dialog, says its receipt and calls AfterChange, which reloads
 * and repaints on the dispatcher. A static handle keeps one window open per project, and document,
 * issue, picture and disk events keep it current until OnClosed unhooks them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Core.TitleBlocks;
using LandscapeSuite.Data;
using DbSheet = LandscapeSuite.Data.ProjectSheet;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Tile = LandscapeSuite.Core.SheetsHome.Tile;
using DrawingApi = LandscapeSuite.Drawing;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The Sheets window: the project's sheets, read and changed. The key plan and How the Set Is
    /// Made on the left, the list — Before the Issue, then the sheets by plan — in the middle, and
    /// the picked sheet's page on the right.
    /// </summary>
    public partial class SheetsWindow : Window
    {
        // The picked rows' wash and the hover wash.
        private static readonly Brush RowOnBg = Frz(Color.FromRgb(0x22, 0x30, 0x3F));
        /// <summary>
        /// The hover wash is shared by the list rows (RowEl) and the page rows (PageRow); a row
        /// drops it on MouseLeave unless its sheet is picked.
        /// </summary>
        private static readonly Brush RowHover = Frz(Color.FromRgb(0x2C, 0x2C, 0x2C));
        /// <summary>
        /// The background of each Before the Issue row and of each row in the problems drop-down.
        /// </summary>
        private static readonly Brush TileBg = Frozen(Color.FromRgb(0x26, 0x26, 0x26));

        private static readonly Brush TileOnBg = Frozen(Color.FromRgb(0x22, 0x30, 0x3F));
        private static readonly Brush FileDot = Frozen(Color.FromRgb(0x7F, 0xA3, 0xC9));
        /// <summary>
        /// The category context read by ReadTabContext and used by BandBar; while it is null,
        /// BandBar paints a transparent bar.
        /// </summary>
        private CatContext _tabCtx;
        /// <summary>
        /// The one open window. Open sets it, CloseOpen clears it, and each window's Closed handler
        /// clears it only while it still points at that window.
        /// </summary>
        private static SheetsWindow _open;

        /// <summary>
        /// Matches the 31-unit height that MadeRow and PageRow give their grids.
        /// </summary>
        public const int MadeRowH = 31;

        // Frozen so every row shares the one brush.
        private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
        /// <summary>
        /// Builds the same kind of frozen brush as Frozen; RowOnBg and RowHover are made through
        /// it.
        /// </summary>
        private static Brush Frz(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

        // One window per project: opening the same project again refreshes and raises it.
        public static void Open(Project p, Action onChanged,
            Func<List<CountRow>> counts, Func<List<BlockDef>> blocks, Func<List<Category>> cats)
        {
            // With no project there is nothing to show: no window and no guide.
            if (p == null) return;
            // Projects are matched by Id, so a different Project object for the same job still
            // reuses the open window: it reloads, reads layouts again and comes to the front.
            if (_open != null && _open._p != null && _open._p.Id == p.Id)
            {
                _open.Refresh();
                _open.ReadLayouts();
                _open.Activate();
                return;
            }

            // A project with no sheets and no saved cut gets the guide first.
            try
            {
                // A null sheet list counts as zero sheets.
                int sheetCount = (Db.GetSheets(p.Id) ?? new List<DbSheet>()).Count;
                // The guide is handed a callback that calls Open again with the same arguments, so
                // the normal path runs once the guide is done.
                if (SheetsGuideWindow.NoSetYet(sheetCount, SheetSet.SavedCutCount()))
                { SheetsGuideWindow.Open(p, () => Open(p, onChanged, counts, blocks, cats)); return; }
            }
            catch (System.Exception ex) { Fault.Note("SheetsWindow.Open — the first-time check", ex); }

            // A window for another project is closed first. Its Closed handler leaves _open alone
            // unless _open still points at it, and _open is replaced on the next lines either way.
            if (_open != null) { try { _open.Close(); } catch { } }
            var w = new SheetsWindow(p, onChanged, counts, blocks, cats);
            _open = w;
            // Releasing the handle on close is what makes the next open fresh.
            w.Closed += delegate { if (ReferenceEquals(_open, w)) _open = null; };
            w.Show();
        }
        /// <summary>The project the open window shows is closing: clear the handle so nothing routes
        /// to a dead window. The window closes too.</summary>
        public static bool CloseOpen()
        {
            // The handle is cleared before Close, so the window's own Closed handler finds nothing
            // to clear. The result is false when no window was open.
            SheetsWindow w = _open;
            _open = null;
            if (w == null) return false;
            try { w.Close(); } catch { }
            return true;
        }

        /// <summary>
        /// True only while a window is open and its project has the same Id as p.
        /// </summary>
        public static bool IsOpenFor(Project p) { return p != null && _open != null && _open._p != null && _open._p.Id == p.Id; }
        // Brought to the front when another view sends the user back.
        public static void Front(Project p) { if (!IsOpenFor(p)) return; try { _open.Activate(); } catch { } }
        /// <summary>
        /// Open may show the first-time guide instead of the window. In that case IsOpenFor is
        /// false and the file is not applied.
        /// </summary>
        public static void OpenOnFile(Project p, string file, Action onChanged,
            Func<List<CountRow>> counts, Func<List<BlockDef>> blocks, Func<List<Category>> cats)
        {
            Open(p, onChanged, counts, blocks, cats);                 // a no-op with no project
            if (IsOpenFor(p)) _open.ShowFile(file);
        }
        /// <summary>
        /// Narrows the list to the sheets whose layouts live in one drawing, or shows the whole set
        /// again when file is null or empty. It repaints without reloading.
        /// </summary>
        public void ShowFile(string file)
        {
            _file = string.IsNullOrEmpty(file) ? null : file;          // the drawing the list is narrowed to
            if (_file != null)                                          // arrive with a picked sheet
            {
                List<Tile> here = SheetsPicked.InFile(_tiles, _file);
                _pick.Clear();                                          // ONE sheet is the picked page:
                // For example, if the file holds sheets L-103 and L-101, the sort puts them in
                // ByNumber order and only the first, L-101 if ByNumber orders them that way,
                // becomes the pick.
                if (here.Count > 0) { here.Sort(SheetsHome.ByNumber); _pick.Add(here[0].S.Id); } // lowest number first
            }
            // The receipt is cleared so Foot shows the summary line rather than an old message.
            _receipt = null; Render();
        }

        // ---- the page's state ----
        private string _file;                              // the drawing the list is narrowed to, or null
        /// <summary>
        /// The Status value compared case-insensitively in Load, ListChrome and BringBackMenu;
        /// TakeOut writes it.
        /// </summary>
        private const string OUT = "out";                  // Status of a layout taken out of the set
        /// <summary>
        /// While this is set, rows show NumberBox instead of their chip line, and PressTile leaves
        /// the list alone so the boxes and their focus survive.
        /// </summary>
        private bool _typing;                              // the list is typing its own numbers
        /// <summary>
        /// Filled by OldSheets through its out parameter and passed to TbFollow.Line for each sheet
        /// still on the old title block.
        /// </summary>
        private DateTime _tbAt;                            // when the old title blocks were last read
        /// <summary>
        /// Chosen in Load as the revision with the largest OverdueDays; on a tie, the one earlier
        /// in _revs is kept.
        /// </summary>
        private ProjectRevision _overdue;                   // the revision waiting longest past its reply date
        private bool _hasBlock;                             // the office title block is taught
        private bool _sharedFrame;                          // the title block frame is shared
        private Button _bringBack;                           // raised when a layout is out of the set
        private TextBlock _listCount;
        private TextBox _findBox;
        private bool _closed;
        /// <summary>
        /// Stops ReadLayouts from starting a second idle chain while one is running; ReadOne clears
        /// it when the chain ends or stops.
        /// </summary>
        private bool _reading;
        /// <summary>
        /// A one-shot message: Foot shows it in place of the summary once and then clears it. Say
        /// sets it, and AfterChange carries it across its reload.
        /// </summary>
        private string _receipt;
        /// <summary>
        /// The piece pressed on the map that had no sheet to pick; 0 means none. PressTile and a
        /// change of plan reset it.
        /// </summary>
        private int _mapPick;

        /// <summary>
        /// May be null: the constructor then titles the window "No Project", and most methods
        /// return early.
        /// </summary>
        private readonly Project _p;
        private readonly Action _changed;
        private readonly Func<List<CountRow>> _counts;
        private readonly Func<List<BlockDef>> _blocks;
        private readonly Func<List<Category>> _cats;
        private SheetSet.Cats _sc;
        private SheetSet.KeyPlan _kp;
        private SheetSet.Naming _nm;
        private SheetSet.Ctx _ctx;
        /// <summary>
        /// Resolved once per Load and passed to every CatOf call, so a sheet's plan is read from it
        /// until the next reload.
        /// </summary>
        private Dictionary<string, string> _dwgCat;

        // The project's sheet files' problems in Problem's shape, collected in Load.
        private List<Problem> _sheetFileRows = new List<Problem>();
        /// <summary>
        /// Built in Load from SheetNumberHealth. Each row becomes a Before the Issue row, except
        /// the "value" row when numbers are typed by hand.
        /// </summary>
        private List<Problem> _numberRows = new List<Problem>();

        // The project's layouts; Status Out is a sheet taken out of the set.
        private List<DbSheet> _all = new List<DbSheet>();
        /// <summary>
        /// _all less the sheets whose Status is OUT. Tiles, gates of moved files and counts in the
        /// footer all work from this list.
        /// </summary>
        private List<DbSheet> _set = new List<DbSheet>();            // the sheets in the set
        private List<ProjectDrawing> _dwgs = new List<ProjectDrawing>();
        private List<ProjectRevision> _revs = new List<ProjectRevision>();
        /// <summary>
        /// Starts as an empty context so Own, PrintNow and PrintNext have something to read before
        /// the first Load, and again if loading the letters fails.
        /// </summary>
        private SheetRevs.Ctx _letters = new SheetRevs.Ctx();        // the issue's letter settings
        /// <summary>
        /// Each word gets an AskWhich panel at the top of the list until it is answered.
        /// </summary>
        private List<string> _unknown = new List<string>();          // discipline words asked once
        private List<LandscapeSuite.Core.Laying.SheetEntry> _entries = new List<LandscapeSuite.Core.Laying.SheetEntry>();
        private List<TbFollow.Dwg> _tbOld = new List<TbFollow.Dwg>();
        private List<TbNote> _notes = new List<TbNote>();
        /// <summary>
        /// Sheet ids, in the order they were picked. RenderPage shows the tile of the first id, and
        /// Render picks the first shown tile whenever the list is empty.
        /// </summary>
        private readonly List<string> _pick = new List<string>();
        /// <summary>
        /// An empty string means the shared cut; otherwise it is one of OwnPlans. Load resets it to
        /// empty when the plan is no longer one of them.
        /// </summary>
        private string _plan = "";
        private string _find = "";
        /// <summary>
        /// The last non-empty number kept while typing. An empty box offers the number after it,
        /// and StartTyping resets it.
        /// </summary>
        private string _lastTyped = "";
        /// <summary>
        /// The number boxes in list order. Tab, Shift+Tab and Enter move by index through this
        /// list, and KeepTyped recolours every box in it.
        /// </summary>
        private readonly List<KeyValuePair<string, TextBox>> _boxes = new List<KeyValuePair<string, TextBox>>();
        private readonly HashSet<string> _fold = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A path-to-exists cache, keyed case-insensitively. IsMissing fills it, Disk_Seen compares
        /// against it, and Load clears it so each reload asks the disk again.
        /// </summary>
        private readonly Dictionary<string, bool> _exists = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The order matters: Refresh loads _dwgs before ReadLayouts walks them. Each event hooked
        /// here is unhooked in OnClosed except Activated, whose handler checks _closed itself.
        /// </summary>
        public SheetsWindow(Project p, Action onChanged,
            Func<List<CountRow>> counts, Func<List<BlockDef>> blocks, Func<List<Category>> cats)
        {
            InitializeComponent();
            Hn.FitScreen(this);
            _p = p;
            _changed = onChanged;
            _counts = counts;
            _blocks = blocks;
            _cats = cats;
            // Owning the window to AutoCAD's main window keeps it above AutoCAD; a failure only
            // loses that.
            try { new WindowInteropHelper(this).Owner = AcApp.MainWindow.Handle; } catch { }
            Title = "Sheets · " + (p != null ? p.Code ?? "" : "No Project");
            Refresh();
            ReadLayouts();
            try
            {
                AcApp.DocumentManager.DocumentCreated += Doc_Changed;
                AcApp.DocumentManager.DocumentDestroyed += Doc_Destroyed;
            }
            catch (System.Exception ex) { Fault.Note("SheetsWindow doc events", ex); }
            HistoryWindow.IssuesChanged += Issues_Changed;
            SheetPictures.Kept += OnPictureKept;
            WatchPulse.FilesSeen += Disk_Seen;
            // Coming back to the window re-reads the gates, since drawings may have been opened or
            // closed meanwhile.
            Activated += (o, e) => RecheckGates();
        }

        /// <summary>
        /// _closed is set first, so dispatcher callbacks already queued (ReadOne, AfterChange's
        /// reload, picture repaints) return early once they run.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _closed = true;
            try
            {
                AcApp.DocumentManager.DocumentCreated -= Doc_Changed;
                AcApp.DocumentManager.DocumentDestroyed -= Doc_Destroyed;
            }
            catch { }
            HistoryWindow.IssuesChanged -= Issues_Changed;
            SheetPictures.Kept -= OnPictureKept;
            WatchPulse.FilesSeen -= Disk_Seen;
            base.OnClosed(e);
        }

        /// <summary>
        /// A drawing opening or closing can change what stops the issue. The check is queued for
        /// idle time rather than run inside the AutoCAD event.
        /// </summary>
        private void Doc_Changed(object sender, Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventArgs e) { RecheckGatesLater(); }
        private void Doc_Destroyed(object sender, Autodesk.AutoCAD.ApplicationServices.DocumentDestroyedEventArgs e) { RecheckGatesLater(); }
        /// <summary>
        /// A change of issues reloads the whole window; after close it is ignored.
        /// </summary>
        private void Issues_Changed() { if (!_closed) AfterChange(); }

        private void Disk_Seen() {        // the file watch: a file of the project appeared or went away
            if (_closed) return;          // closing: this window no longer follows the disk
            if (!Dispatcher.CheckAccess()) { try { Dispatcher.BeginInvoke(new Action(Disk_Seen)); } catch { } return; } // the watch's pulse may come off the dispatcher thread
            // The check below works only from the sheets of the set, so nothing happens before a
            // Load has filled them.
            if (_p == null || _set == null) return;
            try {
                var paths = new List<string>();                       // the sheet files of the set
                foreach (var s in _set) if (s != null) paths.Add(s.Path);
                string are = SheetsHome.DiskMovedWhich(_exists, paths, File.Exists);  // the sheet file whose presence changed since it was cached
                if (are == null) return;                               // none of this window's sheets
                bool now = false;
                try { now = File.Exists(are); } catch { }
                WatchPulse.Say("Sheets follows the disk: " + Path.GetFileName(are)
                    + (now ? " is back" : " is gone") + " · the window repainted (" + (IsActive ? "active" : "not active") + ")");
                // Refresh clears the _exists cache, so the next disk pulse compares against what
                // the disk holds now.
                Refresh();                                            // Sheets repaints on its own
                RecheckGates();                                       // and re-reads the issue's gates
            } catch (System.Exception ex) { Fault.Note("SheetsWindow.Disk_Seen — the window did not follow the disk", ex); }
        }

        /// <summary>
        /// Queues RecheckGates at ApplicationIdle, so it runs after AutoCAD has finished with the
        /// document event.
        /// </summary>
        private void RecheckGatesLater()
        {
            if (_closed) return;
            // BeginInvoke can fail while the dispatcher shuts down; that failure is ignored.
            try { Dispatcher.BeginInvoke(new Action(RecheckGates), DispatcherPriority.ApplicationIdle); } catch { }
        }

        /// <summary>
        /// Repaints the footer only when the set of blocked drawings changed. For example, if the
        /// keys were "L-100.dwg" before and nothing now, Foot runs; if they are equal, nothing is
        /// repainted. The list itself is not rebuilt here.
        /// </summary>
        private void RecheckGates()
        {
            if (_closed || _p == null) return;         // Activated can fire after close
            try {
                // The keys are joined in dictionary order. ReadGates fills the dictionary in _dwgs
                // order, so the two strings compare like for like.
                string was = string.Join("|", new List<string>(_block.Keys).ToArray());
                ReadGates();                   // re-reads what stops the issue
                string now = string.Join("|", new List<string>(_block.Keys).ToArray());
                if (was != now) Foot();        // the issue button and its footnote follow the truth
            } catch (System.Exception ex) { Fault.Note("SheetsWindow.RecheckGates", ex); }
        }

        // Which drawings stop an issue, read from the gates.
        private Dictionary<string, string> _block = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // drawing path → the gate's words
        private readonly Dictionary<string, FrameworkElement> _tileEls = new Dictionary<string, FrameworkElement>(StringComparer.Ordinal);

        /// <summary>
        /// Rebuilds _block from IssueGate's blocker lines. A drawing is blocked when a line starts
        /// with its file name in single quotes, compared case-insensitively, and only the first
        /// such line is kept under the drawing's path. If the gate throws, _block stays empty
        /// because it is replaced before the call.
        /// </summary>
        private void ReadGates()
        {
            _block = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (_p == null) return;
            List<string> blockers;
            try { blockers = IssueGate.Now(_p.Id, null, null).Blockers; }
            catch (System.Exception ex) { Fault.Note("SheetsWindow.ReadGates", ex); return; }
            foreach (ProjectDrawing d in _dwgs)
            {
                if (string.IsNullOrEmpty(d.Path)) continue;
                foreach (string line in blockers)
                {
                    // For example, a drawing named L-100.dwg matches a line that begins
                    // 'L-100.dwg' with the quotes included.
                    if (line.StartsWith("'" + d.FileName + "'", StringComparison.OrdinalIgnoreCase)) { _block[d.Path] = line; break; }
                }
            }
        }

        // Reads the drawings' layouts one at a time while the application is idle; a drawing that
        // brings new layouts repaints the window at the end.
        private void ReadLayouts()
        {
            // Walks only drawings whose file is on disk, going by the cached IsMissing, and does
            // nothing while a chain is already running.
            if (_p == null || _closed || _reading) return;
            var todo = new List<string>();
            foreach (ProjectDrawing d in _dwgs)
                if (!string.IsNullOrEmpty(d.Path) && !IsMissing(d.Path)) todo.Add(d.Path);
            if (todo.Count == 0) return;
            _reading = true;
            // Starts the chain at the first drawing with no layouts added yet; each step schedules
            // the next one.
            Dispatcher.BeginInvoke(new Action(() => ReadOne(todo, 0, false)), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Reads one drawing per idle turn, so AutoCAD stays responsive. The chain stops when the
        /// window closes, when the current project is no longer this one, or when an
        /// InvalidOperationException is thrown. Other errors are logged and the chain moves on. At
        /// the end, a chain that added any layouts reloads the window and tells the caller.
        /// </summary>
        private void ReadOne(List<string> todo, int i, bool added)
        {
            if (_closed) { _reading = false; return; }
            try
            {
                Project open = Db.GetCurrentProject();
                // If the user switched projects mid-chain, the remaining drawings are left unread.
                if (open == null || !string.Equals(open.Id, _p.Id, StringComparison.Ordinal)) { _reading = false; return; }
                if (i >= todo.Count)
                {
                    _reading = false;
                    // A repaint and the onChanged callback happen only when some drawing brought
                    // new layouts.
                    if (added) { Refresh(); Changed(); }
                    return;
                }
                // The facts are read first, and AbsorbLayouts decides from them whether the
                // project gained layouts.
                DrawingFacts facts = SheetOps.ReadFacts(todo[i]);
                if (SheetOps.AbsorbLayouts(_p, todo[i], facts)) added = true;
            }
            catch (InvalidOperationException) { _reading = false; return; }
            catch (System.Exception ex) { Fault.Note("SheetsWindow.ReadOne " + todo[i < todo.Count ? i : 0], ex); }
            // Reached after a read or a logged failure, so one bad drawing does not end the chain.
            Dispatcher.BeginInvoke(new Action(() => ReadOne(todo, i + 1, added)), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Writes the message to the footer at once and keeps it as the receipt, so the next Foot
        /// shows it one more time before clearing it.
        /// </summary>
        private void Say(string s) { _receipt = s; FootLine.Text = s; }

        /// <summary>
        /// Load and repaint: the window rebuilds when a dialog of the suite reports a change, when
        /// its own edit closes, and when the disk changes under it.
        /// </summary>
        private void Refresh()
        {
            // With no project, the list pane shows only a hint.
            if (_p == null) { Host.Children.Clear(); Host.Children.Add(Hn.Hint(this, "No project is open.")); return; }
            // Load throws when the open project is no longer this window's: the window is left as it was.
            try { Load(); } catch (InvalidOperationException) { return; }
            Render();
        }

        /// <summary>
        /// Loads everything the window paints, in dependency order. The open project must still be
        /// this window's, or the window closes and the call throws. Numbers are settled before the
        /// sheets are read. _ctx needs the categories, key plan, naming and drawing categories.
        /// BuildTiles needs the context, letters, notes and a cleared disk cache. ReadGates comes
        /// last because it walks _dwgs. Each optional part that fails is logged and replaced by an
        /// empty value, so the window still opens.
        /// </summary>
        private void Load()
        {
            // The open project is the truth.
            Project open = Db.GetCurrentProject();
            if (open == null || !string.Equals(open.Id, _p.Id, StringComparison.Ordinal))
            {
                // The project changed under the window — never rendered over another job's sheets.
                try { Close(); } catch { }
                throw new InvalidOperationException("the project changed under the Sheets window — reopen it from the ribbon");
            }
            // If settling fails, the load goes on with the numbers as stored.
            try { SheetSet.SettleJob(_p); } catch (System.Exception sx) { Fault.Note("SheetsWindow.Load — the numbers were not settled", sx); }
            _dwgs = Db.GetProjectDrawings(_p.Id);
            _all = Db.GetSheetsAll(_p.Id);
            _set = new List<DbSheet>();
            // A sheet whose Status is OUT in any letter case stays in _all, where Bring Back finds
            // it, but is left out of the set.
            foreach (DbSheet x in _all) if (!string.Equals(x.Status, OUT, StringComparison.OrdinalIgnoreCase)) _set.Add(x);
            _sc = SheetSet.LoadCats();
            _unknown = SheetSet.Unknown(_sc, _dwgs, _all);
            _kp = SheetSet.LoadKeyPlan();
            _nm = SheetSet.LoadNaming();
            // The drawings' own category, resolved once per reload.
            _dwgCat = SheetSet.DrawingCats(_dwgs);
            _ctx = new SheetSet.Ctx { P = _p, Cats = _sc, Kp = _kp, Nm = _nm, Sheets = _set, DwgCat = _dwgCat,
                Stage = Db.CurrentStage(_p.Id), Serials = SheetSet.JobHasSerials() };
            _revs = Db.GetRevisions(_p.Id);
            // The issue's letter settings.
            try { _letters = SheetRevs.Load(_p.Id); }
            catch (System.Exception ex) { Fault.Note("SheetsWindow.Load — the letters", ex); _letters = new SheetRevs.Ctx(); }
            // Clearing here makes every IsMissing in this load ask the disk again.
            _exists.Clear();                                          // a Refresh re-reads the disk: the cache is re-taken
            LandscapeSuite.Core.WatchPulse.RebindLater();             // the sheets' folders are watched again
            try { _notes = TbProjectWords.LoadNotes(); } catch (System.Exception ex) { Fault.Note("SheetsWindow.Load — the General Notes", ex); _notes = new List<TbNote>(); }
            try { _hasBlock = TbStore.Current() != null; }
            catch (System.Exception ex) { Fault.Note("SheetsWindow.Load — the office title block", ex); _hasBlock = false; }
            _sharedFrame = TbFace.Shared();
            // The tiles are built before the pick is pruned, because pruning checks the new tiles.
            BuildTiles();
            // Picks whose sheet left the set or was taken out are dropped, so the page never shows
            // a sheet that is gone.
            _pick.RemoveAll(id => !_tiles.Exists(t => t.S.Id == id));
            // A plan that is no longer cut on its own sends the map back to the shared cut.
            if (_plan.Length > 0 && !HasPlan(OwnPlans(), _plan)) _plan = "";
            try { _entries = DrawingApi.Laying.SheetCatalog.Entries(true) ?? new List<LandscapeSuite.Core.Laying.SheetEntry>(); }  // the sheets' problems, from the catalogue's last read
            catch (System.Exception ex) { Fault.Note("SheetsWindow.Load — the sheets' problems", ex); _entries = new List<LandscapeSuite.Core.Laying.SheetEntry>(); }
            try { _tbOld = DrawingApi.TitleBlockFollow.OldSheets(out _tbAt); } // the sheets still on the old title block
            catch (System.Exception ex) { Fault.Note("SheetsWindow.Load — the sheets on the old title block", ex); _tbOld = new List<TbFollow.Dwg>(); }
            try {
                _numberRows = SheetNumberHealth.Rows(_set, _ctx, SheetSet.NumberCellChars());  // cell budget from the title block width
            }
            catch (System.Exception ex) { Fault.Note("SheetsWindow.Load — the number checks", ex); _numberRows = new List<LandscapeSuite.Core.Problem>(); }
            try { _sheetFileRows = PluginEntry.View != null ? PluginEntry.View.SheetFileRows(_p) : new List<LandscapeSuite.Core.Problem>(); }
            catch (System.Exception ex) { Fault.Note("SheetsWindow.Load — the sheet files' rows", ex); _sheetFileRows = new List<LandscapeSuite.Core.Problem>(); }
            _overdue = null;
            // For example, revisions overdue by 3 and 7 days make the 7-day one the row in Before
            // the Issue; revisions with OverdueDays of 0 or less are never chosen.
            foreach (ProjectRevision r in _revs) if (r.OverdueDays > 0 && (_overdue == null || r.OverdueDays > _overdue.OverdueDays)) _overdue = r;
            // The gates are read after _dwgs is loaded, since ReadGates walks them.
            ReadGates();
        }

        // ---- state ----

        // The sheets of the set as the list shows them.
        private List<Tile> _tiles = new List<Tile>();
        private readonly Dictionary<string, FrameworkElement> _rowEls = new Dictionary<string, FrameworkElement>(StringComparer.Ordinal);
        // The tab category of each drawing, resolved through the taught catalogue.
        private readonly Dictionary<string, TabCat> _tabOf = new Dictionary<string, TabCat>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Falls back to the default categories if the context cannot be read. If resolving one
        /// drawing throws, the drawings before it keep their entries and the rest get none.
        /// </summary>
        private void ReadTabContext()
        {
            _tabOf.Clear();
            try { _tabCtx = TabColours.Context(); }
            catch (System.Exception ex) { Fault.Note("SheetsWindow — the drawing categories were not read", ex); _tabCtx = new CatContext { Cats = TabColours.Defaults() }; }
            try { foreach (var d in _dwgs) if (!string.IsNullOrEmpty(d.Path)) _tabOf[d.Path] = TabColours.Resolve(d.Category, d.FileName, _tabCtx); }
            catch (System.Exception ex) { Fault.Note("SheetsWindow — the drawings' categories", ex); }
        }
        private const string BringBack = "Bring Back a Sheet…";

        /// <summary>
        /// Builds a Tile for each sheet of the set. The state comes from StateOf, except for a
        /// sheet that SheetSet.Ghosts names whose file is not missing, which becomes "ghost". The
        /// number, title, plan, letter, chip and piece label are worked out here, so the panes only
        /// read them.
        /// </summary>
        private void BuildTiles()
        {
            _tiles = new List<Tile>();
            int cuts = SheetSet.CutCount(_kp);
            var ghosts = new HashSet<string>(StringComparer.Ordinal);
            // Ghost ids are collected once; a null id is stored as empty, matching the lookup
            // below.
            foreach (DbSheet g in SheetSet.Ghosts(_set, _dwgs)) ghosts.Add(g.Id ?? "");
            foreach (DbSheet e in _set)
            {
                SheetSet.SinceLine since = SheetSet.Since(e, SavedOf(e.Path));
                bool missing = IsMissing(e.Path);
                // A piece index beyond the current cut count. For example, with 6 pieces a sheet
                // on piece 8 is past the cut, and its label shows the bare "8" instead of
                // CutLabel.
                bool pastCut = e.Cut > 0 && e.Cut > cuts;
                string letter = string.IsNullOrEmpty(e.Rev) ? "" : _letters.PrintNow(e);
                bool lostPiece = SheetSet.LostPiece(e, _ctx);
                // A ghost whose file is missing still goes through StateOf, so the missing-file
                // states win over "ghost".
                string state = missing || !ghosts.Contains(e.Id ?? "")
                    ? SheetsHome.StateOf(missing, lostPiece, pastCut, !since.Never, since.Changed)
                    : "ghost";
                var tile = new Tile
                {
                    S = e,
                    Number = SheetSet.NumberFor(e, _ctx),
                    Title = SheetsHome.TitleCase(SheetSet.TitleFor(e, _ctx)),
                    Plan = SheetSet.CatOf(e, _dwgCat),
                    State = state,
                    Letter = letter,
                    Chip = SheetsHome.ChipWords(state, letter, state == "chg" ? NextOf(e) : null),
                    Cut = e.Cut > 0 ? (pastCut ? e.Cut.ToString() : SheetSet.CutLabel(_kp, e.Cut)) : "",
                    HasFile = SafeIsSheet(e.Path),
                    Typed = SheetSet.IsTyped(e, _nm)
                };
                // A sheet with no title from the recipe shows its layout name in title case.
                if (tile.Title.Length == 0) tile.Title = SheetsHome.TitleCase(e.Layout ?? "");
                // OwnTitle keeps Sheets' own title before any typed title replaces it, so the
                // row's tooltip and How the Set Is Made can still show it.
                tile.OwnTitle = tile.Title;
                string typedTitle = SheetTitles.Typed(e.Id);
                // A title typed by hand replaces the shown title and marks the tile, and the row
                // paints it amber.
                if (typedTitle != null) { tile.TitleTyped = true; tile.Title = typedTitle; }
                int all;
                tile.NotesShown = SheetTitles.NotesShown(e.Id, _notes, out all);
                tile.NotesAll = all;
                // MissingPart names what the number lacks; with no answer, the generic words are
                // used.
                if (tile.Number.Length == 0) tile.NoNumber = SheetSet.MissingPart(e, _ctx) ?? "No number yet";
                _tiles.Add(tile);
            }
        }

        /// <summary>
        /// The letter a changed sheet would go out at. It is empty when there are no letter
        /// settings or they throw.
        /// </summary>
        private string NextOf(DbSheet s)
        {
            try { return _letters != null ? _letters.PrintNext(s) : ""; }
            catch { return ""; }
        }

        /// <summary>
        /// A null or empty path, or an error from DrawingRole, counts as not a sheet file.
        /// </summary>
        private static bool SafeIsSheet(string path)
        {
            try { return !string.IsNullOrEmpty(path) && DrawingRole.IsSheet(path); }
            catch { return false; }
        }

        /// <summary>
        /// The categories that can show as plans on the strip, worked out by StripPlans from all
        /// office categories, the IsCut test, the tiles' plans and the drawings' categories. It is
        /// empty before the categories are loaded.
        /// </summary>
        private List<string> CutPlans()
        {
            if (_sc == null) return new List<string>();
            var drawingCats = new List<string>();
            if (_dwgs != null) foreach (ProjectDrawing d in _dwgs) drawingCats.Add(d.Category);
            return SheetsHome.StripPlans(_sc.All(), _sc.IsCut, _tiles.Select(t => t.Plan), drawingCats);
        }

        private List<string> OwnPlans() { return SheetsHome.OwnCutPlans(CutPlans(), CutOf); }

        // Every plan is cut by the project's one key plan.
        private static string CutOf(string plan) { return "pj_keyplan"; }

        /// <summary>
        /// The tiles the map shows on one piece, leaving out "gone" ones. In the shared view (_plan
        /// empty), a tile shows only if its plan is not an own plan; in a plan's view, only that
        /// plan's tiles show. For example, with own plans ["Plan A"] and _plan empty, a "Plan B"
        /// tile on piece 3 shows and a "Plan A" tile on piece 3 does not.
        /// </summary>
        private List<Tile> TilesOn(int cut)
        {
            List<string> own = OwnPlans();
            return _tiles.FindAll(t => t.S.Cut == cut && t.State != "gone"
                && (_plan.Length == 0 ? !HasPlan(own, t.Plan) : string.Equals(t.Plan, _plan, StringComparison.OrdinalIgnoreCase)));
        }

        // The piece every picked sheet stands on, or 0 when they stand on more than one.
        private int PickedCut()
        {
            // An empty pick stands on no piece.
            if (_pick.Count == 0) return 0;
            int cut = -1;
            foreach (string id in _pick)
            {
                Tile t = _tiles.Find(x => x.S.Id == id);
                // For example, picks on pieces 2 and 2 give 2, and picks on 2 and 3 give 0. A pick
                // with no piece, or one not shown on the current map, also gives 0.
                if (t == null || t.S.Cut <= 0 || !TilesOn(t.S.Cut).Contains(t)) return 0;
                if (cut < 0) cut = t.S.Cut;
                else if (cut != t.S.Cut) return 0;
            }
            return cut >= 0 ? cut : 0;
        }

        private static bool HasPlan(List<string> plans, string p)
        {
            return plans.Exists(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Builds the segmented plan switch that fits width. Plans that do not fit go into a last
        /// "more" segment with a drop-down; with no plans it shows a line of text instead. onPick
        /// gets the chosen plan, and the owner is expected to repaint.
        /// </summary>
        public static FrameworkElement PlanStrip(FrameworkElement o, IList<string> plans, string picked, double width, Action<string> onPick)
        {
            if (plans == null || plans.Count == 0)
                return new TextBlock { Text = "No plan cut yet", FontSize = 10.5, Height = 20, Width = width, Foreground = Hn.Br(o, "HnInk3"), Margin = new Thickness(0, 4, 0, 4), Padding = new Thickness(2, 3, 0, 0) };
            // An unknown picked plan falls back to the first plan.
            int sel = 0;
            for (int n = 0; n < plans.Count; n++)
                if (string.Equals(plans[n], picked, StringComparison.OrdinalIgnoreCase)) sel = n;
            List<string> rest;
            // StripShown picks which words fit in width using StripWordWidth, so the measuring and
            // the painting use the same font size. The plans that do not fit come back in rest.
            List<string> shown = SheetsHome.StripShown(plans, sel, w => StripWordWidth(o, w), width, 12, out rest);
            var words = new List<string>(shown);
            if (rest.Count > 0) words.Add(SheetsHome.MoreWord(rest.Count));
            // If the picked plan ended up in rest, FindIndex gives -1, and Math.Max lights the
            // first segment instead.
            int at = Math.Max(0, shown.FindIndex(x => string.Equals(x, plans[sel], StringComparison.OrdinalIgnoreCase)));
            Grid seg = null;
            seg = Hn.Seg(o, words.ToArray(), at, i =>
            {
                if (i < shown.Count)
                {
                    if (onPick != null) onPick(shown[i]);
                    return;
                }
                // The "more" segment drops the plans that did not fit.
                var menu = new ContextMenu();
                bool took = false;
                foreach (string r in rest)
                {
                    string plan = r;
                    var item = new MenuItem { Header = plan };
                    item.Click += (s, e) => { took = true; if (onPick != null) onPick(plan); };
                    menu.Items.Add(item);
                }
                // A menu closed without a choice re-picks the old plan, so the strip repaints with
                // it lit rather than the "more" segment. The check is posted to the dispatcher so
                // an item's Click, if one came, has set took first.
                menu.Closed += (s, e) => o.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!took && onPick != null) onPick(plans[sel]);
                }));
                try { DarkMenu.Apply(menu, o); } catch { }
                // The menu drops from the last segment, which is the "more" one.
                menu.PlacementTarget = seg.Children.Count > 0 ? seg.Children[seg.Children.Count - 1] : seg;
                menu.Placement = PlacementMode.Bottom;
                menu.IsOpen = true;
            });
            seg.Margin = new Thickness(0, 4, 0, 4);
            seg.Width = width;
            if (rest.Count > 0) seg.ToolTip = "Also cut: " + string.Join(" · ", rest);
            return seg;
        }

        /// <summary>
        /// Measures text at 10.5, the strip's font size, using the system message font and the
        /// window's DPI.
        /// </summary>
        private static double StripWordWidth(FrameworkElement o, string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            var face = new Typeface(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            double dip = 1;
            // If the DPI cannot be read, one pixel per DIP is assumed.
            try { dip = VisualTreeHelper.GetDpi(o).PixelsPerDip; } catch { dip = 1; }
            var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face, 10.5, Brushes.White, dip);
            return formatted.WidthIncludingTrailingWhitespace;
        }

        /// <summary>
        /// Tells the caller that sheets changed; an error from the callback is swallowed so it
        /// cannot break the window.
        /// </summary>
        private void Changed()
        {
            if (_changed == null) return;
            try { _changed(); } catch { }
        }

        /// <summary>
        /// Builds the "last out" line from the first revision Db returned: its short issue name or
        /// label, its short date, its purpose and how many sheets its record lists. Each part that
        /// fails to read falls back rather than throwing.
        /// </summary>
        private string LastOutLine()
        {
            // With no revisions, LastOut is asked with empty values.
            ProjectRevision last = _revs.Count > 0 ? _revs[0] : null;
            if (last == null) return SheetsHome.LastOut(null, null, null, 0);
            int sheets = 0;
            try
            {
                int dropped;
                // A record that cannot be read counts as 0 sheets.
                List<IssueSheetsRecord.Entry> entries = IssueSheetsRecord.Read(last.Id, out dropped);
                if (entries != null) sheets = entries.Count;
            }
            catch { sheets = 0; }
            string date;
            try { date = Iso.Short(last.Date); }
            catch { date = last.Date ?? ""; }
            // The short form of the issue name is used when there is one; otherwise the revision's
            // label.
            return SheetsHome.LastOut(string.IsNullOrEmpty(last.IssueName) ? last.Label : IssueName.Short(last.IssueName), date, last.Purpose, sheets);
        }

        /// <summary>
        /// Returns the picked tile only when exactly one sheet is picked; otherwise null.
        /// </summary>
        private Tile Picked1()
        {
            if (_pick.Count != 1) return null;
            return _tiles.Find(t => t.S.Id == _pick[0]);
        }

        // ---- the rendering ----

        private void Render()
        {
            // With nothing picked, the first sheet in the list order becomes the pick, so the page
            // is never blank while sheets are shown.
            if (_pick.Count == 0)
            {
                Tile first = Shown().FirstOrDefault();
                if (first != null) _pick.Add(first.S.Id);
            }
            RenderLeft();
            RenderList();
            RenderPage();
            Foot();
        }

        // The list's sheets: narrowed to the file and the find box, in the office's plan order.
        private List<Tile> Shown()
        {
            // Narrows the tiles to the file, if there is one, and to the find text. It then sorts
            // them by the office category order (plans not on that list go last), then by plan
            // name, then ByNumber. For example, a "Planting" plan third on the office list comes
            // before any plan not on it.
            List<Tile> shown = (_file != null ? SheetsPicked.InFile(_tiles, _file) : new List<Tile>(_tiles))
                .FindAll(t => SheetsHome.Matches(t, _find));
            var order = new List<string>(_sc != null ? _sc.All() : new List<string>());
            // A plan not on the office list gets int.MaxValue, so such plans sort after every
            // listed one and among themselves by name.
            Func<Tile, int> planAt = t =>
            {
                int at = order.FindIndex(x => string.Equals(x, t.Plan, StringComparison.OrdinalIgnoreCase));
                return at >= 0 ? at : int.MaxValue;
            };
            // Sorting by plan keeps each plan's rows together, and RenderList relies on that for
            // its headings.
            shown.Sort((a, b) =>
            {
                int d = planAt(a).CompareTo(planAt(b));
                if (d != 0) return d;
                d = string.Compare(a.Plan, b.Plan, StringComparison.OrdinalIgnoreCase);
                return d == 0 ? SheetsHome.ByNumber(a, b) : d;
            });
            return shown;
        }

        /// <summary>
        /// Rebuilds the list's head, file chip and foot. The find box is made once and reused, so
        /// its text and focus survive every repaint; it is only re-added after the head is cleared.
        /// </summary>
        private void ListChrome(int shown)
        {
            ListHead.Children.Clear();
            // Created on the first call only; later calls skip straight to re-adding it.
            if (_findBox == null)
            {
                _findBox = new TextBox
                {
                    Width = 118, Height = 20, FontSize = 11, VerticalContentAlignment = VerticalAlignment.Center,
                    Padding = new Thickness(4, 0, 4, 0), Background = Hn.Br(this, "HnSunken"), BorderBrush = Hn.Br(this, "HnEdge"),
                    BorderThickness = new Thickness(1), Foreground = Hn.Br(this, "HnInk"),
                    ToolTip = "Find a sheet by its number, its title or its state"
                };
                Hn.Placeholder(this, _findBox, "⌕ Find a sheet");
                // Only a change in the trimmed text repaints the list, so added spaces do nothing.
                _findBox.TextChanged += (o, e) =>
                {
                    string typed = Hn.RealText(_findBox).Trim();
                    if (typed == _find) return;
                    _find = typed;
                    RenderList();
                };
            }
            DockPanel.SetDock(_findBox, Dock.Right);
            ListHead.Children.Add(_findBox);
            // The count is shown against the sheets in the file when narrowed, else against the
            // whole set.
            _listCount = Cap(SheetsPicked.ListHead(shown, _file != null ? SheetsPicked.InFile(_tiles, _file).Count : _tiles.Count));
            _listCount.VerticalAlignment = VerticalAlignment.Center;
            ListHead.Children.Add(_listCount);

            ListChip.Children.Clear();
            // The chip shows only while the list is narrowed to a file; pressing it shows the
            // whole set again.
            if (_file != null)
            {
                int inFile = SheetsPicked.InFile(_tiles, _file).Count;
                Border chip = StateChip(SheetsPicked.FileChip(Path.GetFileName(_file), inFile), "grey");
                chip.Margin = new Thickness(0, 4, 0, 2);
                chip.Cursor = Cursors.Hand;
                chip.ToolTip = "Only the sheets that live in " + Path.GetFileName(_file) + " · ✕ shows the whole set";
                chip.MouseLeftButtonUp += (o, e) => ShowFile(null);
                ListChip.Children.Add(chip);
            }

            ListFoot.Children.Clear();
            ListFoot.Children.Add(Hn.BtnSmall(this, "Make Their Files…", MakeFiles));
            // The bring-back button appears only while some layout has Status OUT.
            if (_all.Exists(x => string.Equals(x.Status, OUT, StringComparison.OrdinalIgnoreCase)))
            {
                _bringBack = Hn.BtnSmall(this, BringBack, null);
                _bringBack.Margin = new Thickness(6, 0, 0, 0);
                _bringBack.ToolTip = "A layout taken out of the set comes back with its history.";
                _bringBack.Click += (o, e) => BringBackMenu(_bringBack);
                ListFoot.Children.Add(_bringBack);
            }
        }

        /// <summary>
        /// Rebuilds the middle list. It shows the unknown-category asks, then Before the Issue,
        /// then a row per shown tile, with a plan heading wherever the plan changes. The element
        /// maps and the number boxes are cleared first so they hold only this paint's rows.
        /// </summary>
        private void RenderList()
        {
            Host.Children.Clear();
            _tileEls.Clear();
            _rowEls.Clear();
            _boxes.Clear();
            if (_p == null) return;
            List<Tile> shown = Shown();
            ListChrome(shown.Count);
            // A project with no drawings and no sheets gets only the hint, with no checks or rows.
            if (_dwgs.Count == 0 && _set.Count == 0)
            {
                Host.Children.Add(Hn.Hint(this, "No drawings in this project yet · add them in Drawings; their layouts become the sheets here."));
                return;
            }
            foreach (string word in _unknown) Host.Children.Add(AskWhich(word));
            Host.Children.Add(BeforeTheIssue());
            // Headings are shown only when the shown sheets span more than one plan; a null plan
            // counts as empty.
            List<string> plans = shown.Select(t => t.Plan ?? "").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            string plan = null;
            var typedOrder = new List<string>();
            foreach (Tile h in shown)
            {
                // Because Shown groups each plan's rows together, each plan gets one heading. Its
                // count is that plan's shown rows; an empty plan is headed "No Category".
                if (plans.Count > 1 && !string.Equals(plan, h.Plan ?? "", StringComparison.OrdinalIgnoreCase))
                {
                    plan = h.Plan ?? "";
                    int count = shown.Count(x => string.Equals(x.Plan ?? "", plan, StringComparison.OrdinalIgnoreCase));
                    TextBlock head = Cap((plan.Length > 0 ? plan : "No Category") + " · " + count);
                    head.Margin = new Thickness(2, 8, 0, 2);
                    Host.Children.Add(head);
                }
                Host.Children.Add(RowEl(h, typedOrder));
            }
            // An empty find result gets its own hint and skips the no-sheet hint.
            if (shown.Count == 0 && _find.Length > 0)
            {
                Host.Children.Add(Hn.Hint(this, "No sheet has “" + _find + "” in its number, title or state."));
                return;
            }
            if (_tiles.Count == 0)
                Host.Children.Add(Hn.Hint(this, "No sheet in the set yet · sheets live in Sheet files: Make Their Files… makes them from the cut."));
        }

        private Rectangle Square(string state)
        {
            var square = new Rectangle { Width = 10, Height = 10, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) };
            KeyPlanPicture.CalmPaint(square, state, false, this);
            return square;
        }

        /// <summary>
        /// Builds one list row: the title (amber when typed by hand), then either the chip and
        /// number or a number box while typing, a state square, and an arrow that opens the sheet's
        /// menu. Picked rows get the picked wash and a full border.
        /// </summary>
        private FrameworkElement RowEl(Tile t, List<string> typedOrder)
        {
            bool on = _pick.Contains(t.S.Id);
            var g = new Grid { Height = 36, Background = on ? RowOnBg : Brushes.Transparent, Cursor = Cursors.Hand };
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0) };
            words.Children.Add(new TextBlock
            {
                Text = t.Title, FontSize = 11.5, Foreground = Hn.Br(this, t.TitleTyped ? "HnAmber" : "HnInk"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = t.TitleTyped ? t.Title + " · typed by hand · Sheets' own title: " + t.OwnTitle : t.Title
            });
            // While typing, each row's number box is added to typedOrder in list order.
            if (_typing)
            {
                words.Children.Add(NumberBox(t, typedOrder));
            }
            else
            {
                var line = new TextBlock { FontSize = 10.5, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = SheetsPicked.RowLine(t) };
                line.Inlines.Add(new Run(t.Chip + " · ") { Foreground = Hn.Br(this, SheetsHome.NeedsALook(t.State) ? "HnAmber" : "HnInk3") });
                line.Inlines.Add(new Run(t.Number.Length > 0 ? t.Number : "No number yet")
                {
                    FontFamily = new FontFamily("Consolas"),
                    Foreground = t.Number.Length > 0 ? Hn.Br(this, "HnInk2") : Hn.Br(this, "HnAmber")
                });
                words.Children.Add(line);
            }
            g.Children.Add(words);

            Rectangle square = Square(t.State);
            square.ToolTip = t.Chip;
            Grid.SetColumn(square, 1);
            g.Children.Add(square);

            var arrow = new TextBlock { Text = "›", FontSize = 13, Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, ToolTip = "Its acts" };
            // Handling the release stops it from bubbling to the row.
            arrow.MouseLeftButtonUp += (o, e) =>
            {
                e.Handled = true;
                ContextMenu menu = TileMenu(t);
                menu.PlacementTarget = arrow;
                menu.Placement = PlacementMode.Bottom;
                menu.IsOpen = true;
            };
            Grid.SetColumn(arrow, 2);
            g.Children.Add(arrow);

            var row = new Border
            {
                Child = g,
                BorderBrush = on ? Hn.Br(this, "HnSelEdge") : Hn.Br(this, "HnRowLine"),
                BorderThickness = on ? new Thickness(1) : new Thickness(0, 0, 0, 1)
            };
            // Hover only washes rows that are not picked, and leaving restores the wash that
            // matches the pick.
            row.MouseEnter += (o, e) => { if (!_pick.Contains(t.S.Id)) g.Background = RowHover; };
            row.MouseLeave += (o, e) => { g.Background = _pick.Contains(t.S.Id) ? RowOnBg : Brushes.Transparent; };
            row.MouseLeftButtonDown += (o, e) =>
            {
                // A press inside a number box goes to the box, so typing does not change the pick.
                if (e.OriginalSource is TextBox) return;
                // A double press opens the sheet's drawing on its layout instead of picking.
                if (e.ClickCount == 2)
                {
                    e.Handled = true;
                    OpenRow(t.S);
                    return;
                }
                // Ctrl or Shift adds or drops one sheet; a plain press picks only this one.
                bool add = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0;
                PressTile(t, add);
            };
            // The context menu is built when the row is, so it reflects the sheet's state at that
            // repaint.
            row.ContextMenu = TileMenu(t);
            _tileEls[t.S.Id ?? ""] = row;
            _rowEls[t.S.Id ?? ""] = row;
            return row;
        }

        /// <summary>
        /// With add, a picked sheet is dropped and an unpicked one is added; without add, the pick
        /// becomes just this sheet. For example, with A and B picked, Ctrl+press on B leaves A, and
        /// a plain press on C leaves C.
        /// </summary>
        private void PressTile(Tile t, bool add)
        {
            if (add)
            {
                if (!_pick.Remove(t.S.Id)) _pick.Add(t.S.Id);
            }
            else
            {
                _pick.Clear();
                _pick.Add(t.S.Id);
            }
            _mapPick = 0;
            // A single picked sheet on a piece switches the map to its plan when that plan is cut
            // on its own, else to the shared cut, so its piece can show on the map.
            if (_pick.Count == 1 && t.Cut.Length > 0) _plan = HasPlan(OwnPlans(), t.Plan) ? t.Plan : "";
            _receipt = null;
            RenderLeft();
            // While typing, the list is not rebuilt, so the focused number box stays in place.
            if (!_typing) RenderList();
            RenderPage();
            Foot();
        }

        // The number box of a row while the list types its own numbers.
        private FrameworkElement NumberBox(Tile t, List<string> typedOrder)
        {
            string typed;
            // If _nm is not loaded yet, the naming is read from storage just for this lookup.
            if (!(_nm ?? SheetSet.LoadNaming()).Typed.TryGetValue(t.S.Id ?? "", out typed)) typed = "";
            typedOrder.Add(typed);
            var box = new TextBox
            {
                Text = typed, Height = 18, FontFamily = new FontFamily("Consolas"), FontSize = 11,
                Padding = new Thickness(2, 0, 2, 0), VerticalContentAlignment = VerticalAlignment.Center,
                Background = Hn.Br(this, "HnSunken"), Foreground = Hn.Br(this, "HnInk"), BorderBrush = Hn.Br(this, "HnEdge"),
                BorderThickness = new Thickness(1),
                ToolTip = "The number " + t.Title + " prints · Tab or Enter keeps it and goes to the next sheet"
            };
            string id = t.S.Id ?? "";
            _boxes.Add(new KeyValuePair<string, TextBox>(id, box));
            // A box that already has text selects it on focus. An empty one is offered the number
            // after _lastTyped, or after the last number typed above it when nothing has been kept
            // yet.
            box.GotKeyboardFocus += (o, e) =>
            {
                if ((box.Text ?? "").Trim().Length > 0) { box.SelectAll(); return; }
                // An empty box is offered the number after the last one typed.
                string before = _lastTyped.Length > 0
                    ? _lastTyped
                    : SheetsPicked.LastTypedBefore(_boxes.Select(kv => kv.Value.Text ?? "").ToList(), _boxes.FindIndex(kv => kv.Value == box));
                // NextAfter gives an empty string when it has no next number, and then nothing is
                // offered.
                string next = SheetsPicked.NextAfter(before);
                if (next.Length > 0)
                {
                    box.Text = next;
                    box.SelectAll();
                    box.ToolTip = "Offered: the one after " + before + " · Tab or Enter keeps it";
                }
            };
            // Esc ends typing. Tab and Enter keep the number and move on; Shift+Tab moves back.
            box.PreviewKeyDown += (o, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    EndTyping();
                    return;
                }
                if (e.Key != Key.Tab && e.Key != Key.Return) return;
                e.Handled = true;
                KeepTyped(id, box.Text);
                int at = _boxes.FindIndex(kv => kv.Value == box);
                // For example, in the box at index 2, Tab goes to 3, Shift+Tab to 1, and Enter to
                // 3.
                int to = e.Key == Key.Tab && (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? at - 1 : at + 1;
                if (to >= 0 && to < _boxes.Count)
                {
                    TextBox nextBox = _boxes[to].Value;
                    nextBox.Focus();
                    Keyboard.Focus(nextBox);
                    return;
                }
                // Moving past either end of the list ends typing.
                EndTyping();
            };
            // Leaving a box by mouse keeps its number too, so no edit is lost.
            box.LostKeyboardFocus += (o, e) => KeepTyped(id, box.Text);
            return box;
        }

        /// <summary>
        /// Saves one typed number. The naming is loaded fresh, compared and saved only when the
        /// value changed; an empty value removes the typed number. The window's naming, context and
        /// tile follow the change. Every box is then recoloured amber if its number is also used by
        /// another sheet.
        /// </summary>
        private void KeepTyped(string id, string text)
        {
            if (string.IsNullOrEmpty(id)) return;
            // Line breaks become spaces and the ends are trimmed before comparing.
            string value = (text ?? "").Replace("\n", " ").Trim();
            try
            {
                SheetSet.Naming naming = SheetSet.LoadNaming();
                string was;
                naming.Typed.TryGetValue(id, out was);
                // A null old value counts as empty, so clearing an already empty box saves
                // nothing.
                if ((was ?? "") != value)
                {
                    if (value.Length == 0) naming.Typed.Remove(id);
                    else naming.Typed[id] = value;
                    SheetSet.SaveNaming(naming);
                    _nm = naming;
                    if (_ctx != null) _ctx.Nm = naming;
                    Tile tile = _tiles.Find(x => x.S.Id == id);
                    if (tile != null) tile.Number = value;
                }
                if (value.Length > 0) _lastTyped = value;
                // Doubled is worked out from every typed number in the naming, not only the boxes
                // on screen.
                HashSet<string> doubled = SheetsPicked.Doubled(naming.Typed);
                foreach (KeyValuePair<string, TextBox> kv in _boxes)
                {
                    bool twice = doubled.Contains(kv.Key);
                    kv.Value.BorderBrush = twice ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnEdge");
                    kv.Value.Foreground = twice ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnInk");
                    if (twice) kv.Value.ToolTip = "Another sheet has this number too · each sheet needs its own";
                }
            }
            catch (System.Exception ex)
            {
                Fault.Note("SheetsWindow — a typed number was not kept", ex);
                Say("Not kept: " + ex.Message);
            }
        }

        /// <summary>
        /// Switches the list into number boxes, then focuses the first empty box, or the first box
        /// when all have numbers.
        /// </summary>
        private void StartTyping()
        {
            _typing = true;
            _lastTyped = "";
            RenderList();
            Say("Type each sheet's number · Tab or Enter goes to the next · each is kept as you go · Esc stops");
            // FirstOrDefault on a list of KeyValuePair gives a pair whose Value is null when none
            // match; the next line handles that.
            KeyValuePair<string, TextBox> first = _boxes.FirstOrDefault(kv => (kv.Value.Text ?? "").Trim().Length == 0);
            if (first.Value == null && _boxes.Count > 0) first = _boxes[0];
            if (first.Value != null)
            {
                TextBox box = first.Value;
                // Focus is posted at Input priority because the boxes were only just built by
                // RenderList.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    box.Focus();
                    Keyboard.Focus(box);
                }), DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Does nothing unless typing. It reports how many boxes have a number, then reloads
        /// through AfterChange so the list shows chip lines again.
        /// </summary>
        private void EndTyping()
        {
            if (!_typing) return;
            _typing = false;
            // The count covers every box in the list, including ones whose sheets already had
            // numbers.
            int typed = _boxes.Count(kv => (kv.Value.Text ?? "").Trim().Length > 0);
            Say(typed + " of " + _boxes.Count + " numbers typed · kept · Numbers, Revisions and Names lists them too");
            AfterChange();
        }

        private UIElement BeforeTheIssue()
        {
            List<UIElement> todo = TodoRows();
            var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
            var head = new DockPanel { Margin = new Thickness(2, 0, 0, 2) };
            var count = new TextBlock
            {
                Text = SheetsPicked.TodoCount(todo.Count), FontSize = 10.5,
                Foreground = Hn.Br(this, todo.Count == 0 ? "HnOk" : "HnAmber"), Margin = new Thickness(6, 0, 0, 0)
            };
            DockPanel.SetDock(count, Dock.Right);
            head.Children.Add(count);
            head.Children.Add(Cap("Before the Issue"));
            panel.Children.Add(head);
            foreach (UIElement row in todo) panel.Children.Add(row);
            return panel;
        }

        /// <summary>
        /// Builds one to-do row. The left stripe is amber, or the delta colour when the row stops
        /// the issue, and stopping rows get the "stops the issue" words added.
        /// </summary>
        private UIElement TodoRow(string title, string line, string act, Action press, bool stops)
        {
            var words = new StackPanel { Margin = new Thickness(9, 4, 6, 5) };
            words.Children.Add(new TextBlock { Text = title, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk"), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = title });
            words.Children.Add(new TextBlock { Text = line + (stops ? " · stops the issue" : ""), FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = line });
            // A row with no act words or no action shows no button.
            if (!string.IsNullOrEmpty(act) && press != null)
            {
                Button go = Hn.BtnSmall(this, act, press);
                go.HorizontalAlignment = HorizontalAlignment.Left;
                go.Margin = new Thickness(0, 4, 0, 0);
                words.Children.Add(go);
            }
            // The stripe lies over the row's left edge in the same grid cell.
            return new Grid
            {
                Background = TileBg,
                Margin = new Thickness(0, 0, 0, 2),
                Children =
                {
                    words,
                    new Border { Width = 3, HorizontalAlignment = HorizontalAlignment.Left, Background = Hn.Br(this, stops ? "HnDelta" : "HnAmber") }
                }
            };
        }

        // What waits before the issue: the number checks, the sheet files, an overdue reply, moved
        // and lost files, and the sheets that need a look.
        private List<UIElement> TodoRows()
        {
            // The rows come in a fixed order: number checks, sheet-file rows, an overdue reply,
            // moved drawings, lost sheets, then every other sheet that needs a look.
            var rows = new List<UIElement>();
            foreach (Problem f in _numberRows)
            {
                // Keys arrive as "sheetnumber:" followed by the check's name; for example,
                // "sheetnumber:value" becomes "value".
                string key = (f.Key ?? "").Replace("sheetnumber:", "");
                // When numbers are typed by hand, the "value" check is replaced by a typing row
                // whose button starts or ends typing; the row may be null and then nothing is
                // added.
                if (key == "value" && _nm != null && _nm.ByHand)
                {
                    int none = _tiles.Count(t => t.Number.Length == 0);
                    int typed = _tiles.Count - none;
                    SheetsPicked.Todo todo = SheetsPicked.NoNumberRow(none, typed, _tiles.Count);
                    if (todo != null)
                        rows.Add(TodoRow(todo.Title, todo.Line, _typing ? "Done Typing" : todo.Act, () =>
                        {
                            if (_typing) EndTyping();
                            else StartTyping();
                        }, false));
                }
                else
                {
                    rows.Add(TodoRow(f.Subject, f.Text, f.FixWord ?? "Open the Numbers", () => NumbersRulesWindow.OpenFromHealth(key), f.BlocksIssue));
                }
            }
            // Rows keyed "sheetfiles:nosheet:" are left out of this list.
            foreach (Problem k in _sheetFileRows)
            {
                if ((k.Key ?? "").StartsWith("sheetfiles:nosheet:", StringComparison.Ordinal)) continue;
                string door = !string.IsNullOrEmpty(k.FixDoor) ? k.FixDoor : k.Door;
                // The act words fall back from FixWord to Go to "Show", and the door from FixDoor
                // to Door.
                string act = !string.IsNullOrEmpty(k.FixWord) ? k.FixWord : !string.IsNullOrEmpty(k.Go) ? k.Go : "Show";
                // A row about drawings open here always stops the issue, and its words count the
                // sheets waiting on them.
                bool openHere = (k.Key ?? "").StartsWith("sheetfiles:open:", StringComparison.Ordinal);
                bool stops = openHere || k.BlocksIssue || k.Sev == Severity.Blocks;
                string what = openHere ? SheetFiles.WaitWords(WaitingOn(k)) : k.What;
                rows.Add(TodoRow(SheetsHome.SheetFileHead(k.Subject, what, false), k.Text ?? "", act, () =>
                {
                    try { if (PluginEntry.View != null) PluginEntry.View.RunPaperDoor(door); }
                    catch (System.Exception ex) { Fault.Note("SheetsWindow — a sheet file row's act", ex); }
                }, stops));
            }
            // The revision chosen in Load gets a row whose button opens the history on it.
            if (_overdue != null)
            {
                ProjectRevision overdue = _overdue;
                rows.Add(TodoRow(SheetsHome.OverdueHead(overdue.Label), SheetsHome.OverdueLine(overdue.OverdueDays, overdue.WaitingDays),
                    "Log the Reply…", () => HistoryWindow.Open(_p, overdue.Id, null), false));
            }
            // Missing files are grouped by folder through MovedGroups. A group where some new
            // place is known can be repointed in one press; otherwise the user is asked to find
            // the files.
            List<Tile> look = SheetsHome.NeedsLook(_tiles);
            foreach (SheetsHome.Moved moved in SheetsHome.MovedGroups(look, _dwgs.Select(d => d.Path), x => !IsMissing(x)))
            {
                SheetsHome.Moved group = moved;
                if (group.Known > 0)
                    rows.Add(TodoRow(SheetsHome.MovedHead(group), SheetsHome.MovedLine(group), "Point Them to the New Place", () => PointThem(group), true));
                else
                    rows.Add(TodoRow(SheetsHome.MovedHead(group), SheetsHome.MovedLine(group), "Find Them…", () => FindThem(group), true));
            }
            // Lost sheets get one row. It matches them by name when some can be matched now, else
            // it asks for the first lost sheet's piece.
            List<Tile> lost = look.FindAll(t => t.State == "lost");
            if (lost.Count > 0)
            {
                List<SheetSet.Rematch> matches = NameMatchesNow(lost);
                if (matches.Count > 0)
                {
                    rows.Add(TodoRow(SheetsHome.LostHead(lost.Count), SheetsHome.LostLine(lost.Count, matches.Count),
                        "Match by Name · " + matches.Count, () => MatchByName(lost), true));
                }
                else
                {
                    Tile first = lost[0];
                    rows.Add(TodoRow(SheetsHome.LostHead(lost.Count), SheetsHome.LostLine(lost.Count, 0), "Pick Its Piece…", () => PickItsPiece(first), true));
                }
            }
            // Missing and lost sheets are covered above, so each remaining sheet that needs a look
            // gets its own row. A "gone" one is sent to put its piece back; the others are offered
            // Take It Out.
            foreach (Tile z in look.FindAll(x => x.State != "miss" && x.State != "lost"))
            {
                Tile sheet = z;
                string head = (sheet.Number.Length > 0 ? sheet.Number + " " : "") + sheet.Title;
                if (sheet.State == "gone")
                {
                    rows.Add(TodoRow(head, SheetsHome.LookLine(sheet), "Put Its Piece Back…", () =>
                    {
                        SiteCutWindow.Open(_p, () => { if (!_closed) AfterChange(); });
                        Say("How the Site Is Cut: put piece " + sheet.Cut + " back and Save; " + sheet.Number + " goes back on it.");
                    }, true));
                }
                else
                {
                    rows.Add(TodoRow(head, SheetsHome.LookLine(sheet), "Take It Out", () => TakeOut(sheet.S), true));
                }
            }
            return rows;
        }

        // The sheets an open-drawing row waits on: each drawing counts its sheets, or one.
        private int WaitingOn(Problem r)
        {
            // Counts the sheets an open-drawings row waits on. Each drawing counts its sheets in
            // the set, or 1 when it has none. For example, a.dwg with 3 sheets and b.dwg with none
            // give 4.
            int waiting = 0;
            foreach (ProblemLine ln in r.Lines ?? new List<ProblemLine>())
            {
                // Paths are compared through SamePath, so different spellings of one file match.
                int sheets = _tiles.Count(t => DrawingFactsReader.SamePath(t.S.Path, ln.Path));
                waiting += sheets > 0 ? sheets : 1;
            }
            return waiting;
        }

        /// <summary>
        /// The lost sheets that NameMatches can place on a frame of the key plan now, by their
        /// names; an error gives none.
        /// </summary>
        private List<SheetSet.Rematch> NameMatchesNow(List<Tile> lost)
        {
            try
            {
                return SheetSet.NameMatches(SheetSet.Frames(_kp), lost.Select(t => t.S), _set, x => SheetSet.CatOf(x, _dwgCat));
            }
            catch (System.Exception ex)
            {
                Fault.Note("SheetsWindow — Match by Name", ex);
                return new List<SheetSet.Rematch>();
            }
        }

        /// <summary>
        /// Matches are worked out again at press time, not reused from when the row was painted.
        /// The first failure stops the loop, reports how many were placed, and still reloads.
        /// </summary>
        private void MatchByName(List<Tile> lost)
        {
            List<SheetSet.Rematch> matches = NameMatchesNow(lost);
            int done = 0;
            try
            {
                foreach (SheetSet.Rematch m in matches)
                {
                    SheetSet.PutOnPiece(m.S, m.Cut);
                    done++;
                }
            }
            catch (System.Exception ex)
            {
                Fault.Note("SheetsWindow.MatchByName", ex);
                Say("Stopped after " + done + ": " + ex.Message);
                AfterChange();
                return;
            }
            // The line reports those placed and those left; for example, 3 lost with 2 placed
            // reports 2 and 1.
            Say(SheetsHome.MatchedLine(done, lost.Count - done));
            AfterChange();
        }

        /// <summary>
        /// Asks which piece a lost sheet stands on, using a map of the key plan, and puts it there.
        /// A piece held by another sheet of the same plan cannot be chosen. The first choice is the
        /// piece its name says, if free; else the free piece that contains where it was lost; else
        /// none.
        /// </summary>
        private void PickItsPiece(Tile t)
        {
            if (t == null || t.S == null) return;
            List<SheetSet.Frame> frames = SheetSet.Frames(_kp);
            // With no frames, nothing can be picked, so only a message is shown.
            if (frames.Count == 0)
            {
                Say("The site is not cut yet · How the Site Is Cut first");
                Foot();
                return;
            }
            DbSheet s = t.S;
            string plan = SheetSet.CatOf(s, _dwgCat);
            // The sheet of the same plan already standing on a piece, if any.
            Func<int, DbSheet> holder = i => _set.FirstOrDefault(o => o != null && o.Id != s.Id && o.Cut == i && !SheetSet.IsOut(o)
                && string.Equals(SheetSet.CatOf(o, _dwgCat), plan, StringComparison.OrdinalIgnoreCase));
            // 0 means nothing is picked and keeps the go button shut.
            int sel = 0;
            // The piece named in the sheet's part name is chosen only if no other sheet of the
            // plan stands on it.
            SheetSet.Frame named = SheetSet.FrameLabelled(frames, SheetSet.PartNamed(s));
            if (named != null && holder(named.I) == null)
            {
                sel = named.I;
            }
            else
            {
                // Otherwise the first free frame that contains the centre of the frame the sheet
                // was lost from is chosen.
                SheetSet.Frame lostAt = SheetSet.LostFrameOf(s.Id);
                foreach (SheetSet.Frame f in frames)
                {
                    if (lostAt != null && SheetSet.InsideFrame(f, lostAt.Cx, lostAt.Cy) && holder(f.I) == null)
                    {
                        sel = f.I;
                        break;
                    }
                }
            }
            string who = Who(s) + (t.Title.Length > 0 ? " " + t.Title : "");
            var w = new AskWindow(this, "Pick Its Piece", "One press on a piece picks it · nothing else changes; the title follows its piece.", "Put It on the Piece");
            w.Para("Where does *" + who + "* stand on the key plan?");
            var line = new TextBlock { FontSize = 11, Foreground = Hn.Br(w, "HnInk3"), Margin = new Thickness(0, 6, 0, 4), TextWrapping = TextWrapping.Wrap };
            w.Body.Children.Add(line);
            var map = new Canvas { Width = 410, Height = 250, ClipToBounds = true };
            w.Body.Children.Add(new Border
            {
                Width = 412, Height = 252, HorizontalAlignment = HorizontalAlignment.Left,
                Background = Hn.Br(w, "HnStrip"), BorderBrush = Hn.Br(w, "HnEdge"), BorderThickness = new Thickness(1), Child = map
            });
            // paint is declared first so the map's Click can call it again to repaint after each
            // press.
            Action paint = null;
            paint = () =>
            {
                KeyPlanPicture.Paint(w, map, _kp, new KeyPlanPicture.Opts
                {
                    Picked = sel,
                    FontMax = 12,
                    Pad = 8,
                    StateOf = i =>
                    {
                        Tile needy = SheetsHome.Neediest(TilesOn(i).FindAll(x => string.Equals(x.Plan, plan, StringComparison.OrdinalIgnoreCase)));
                        return needy != null ? needy.State : null;
                    },
                    Tip = i =>
                    {
                        DbSheet on = holder(i);
                        return SheetSet.CutLabel(_kp, i) + (on != null ? " · " + Who(on) + " stands on it already" : " · free for " + (plan.Length > 0 ? plan : "this plan"));
                    },
                    Click = i =>
                    {
                        // A press only moves the choice and repaints; nothing is saved until the
                        // dialog is accepted.
                        sel = i;
                        paint();
                    }
                });
                // The gate stays shut when nothing is picked or the picked piece is taken, and
                // each case says why.
                DbSheet there = sel > 0 ? holder(sel) : null;
                if (sel <= 0)
                {
                    line.Text = "Nothing picked yet" + (named != null && holder(named.I) != null
                        ? " · its name says Part " + named.Label + ", where " + Who(holder(named.I)) + " stands" : "");
                    w.Gate(false, "Press a piece on the key plan first");
                    return;
                }
                if (there != null)
                {
                    line.Text = SheetSet.CutLabel(_kp, sel) + " · " + Who(there) + " stands on it already";
                    w.Gate(false, Who(there) + " stands on " + SheetSet.CutLabel(_kp, sel) + " already · take it out first or pick another piece");
                    return;
                }
                line.Text = SheetSet.CutLabel(_kp, sel) + " picked" + (named != null && named.I == sel ? " · the part its name says" : "");
                w.Gate(true, null);
                w.Go.Content = "Put It on " + SheetSet.CutLabel(_kp, sel);
            };
            paint();
            // The dialog closing without a yes, or with no piece, leaves the sheet as it was.
            if (w.ShowDialog() != true || sel <= 0) return;
            try
            {
                SheetSet.PutOnPiece(s, sel);
            }
            catch (System.Exception ex)
            {
                Fault.Note("SheetsWindow.PickItsPiece", ex);
                Say("Not put back: " + ex.Message);
                Foot();
                return;
            }
            Say(Who(s) + " stands on " + SheetSet.CutLabel(_kp, sel) + " again · saved");
            AfterChange();
        }

        /// <summary>
        /// Builds the map's key from the neediest state on each frame; MapKey decides which entries
        /// to show. If reading the frames fails, the key is built from what was read.
        /// </summary>
        private UIElement Legend()
        {
            var key = new WrapPanel { Margin = new Thickness(0, 6, 0, 2) };
            var states = new List<string>();
            try
            {
                foreach (SheetSet.Frame f in SheetSet.Frames(_kp))
                {
                    Tile needy = SheetsHome.Neediest(TilesOn(f.I));
                    states.Add(needy == null ? null : needy.State);
                }
            }
            catch (System.Exception ex) { Fault.Note("SheetsWindow — the map's key", ex); }
            // A frame with no tile adds a null state, which MapKey receives as it is.
            foreach (SheetsPicked.KeyEntry entry in SheetsPicked.MapKey(states))
            {
                var square = new Rectangle { Width = 10, Height = 10, Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
                KeyPlanPicture.CalmPaint(square, entry.State, false, this);
                var item = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 10, 2) };
                item.Children.Add(square);
                item.Children.Add(new TextBlock { Text = entry.Words, FontSize = 10.5, Foreground = Hn.Br(this, "HnInk2") });
                key.Children.Add(item);
            }
            return key;
        }

        // ---- the page ----

        private void RenderPage()
        {
            // Rebuilds the right pane for the first picked sheet: a head with Open, the picture,
            // the rows that each open a menu or dialog, and Take Out of the Set.
            Page.Children.Clear();
            if (_p == null) return;
            // Only the first id is shown; other picks are counted under the head.
            Tile t = _pick.Count > 0 ? _tiles.Find(x => x.S.Id == _pick[0]) : null;
            if (t == null)
            {
                Page.Children.Add(Cap("The Picked Sheet"));
                Page.Children.Add(Hn.Hint(this, _tiles.Count == 0
                    ? "No sheet in the set yet · sheets live in Sheet files: Make Their Files… makes them from the cut."
                    : "Pick a sheet in the list or a piece on the key plan: its page opens here."));
                return;
            }
            DbSheet s = t.S;
            var head = new DockPanel { Height = 22 };
            Button open = Hn.BtnSmall(this, "Open", () => OpenRow(s));
            // Open is shut when the drawing is missing on disk.
            open.IsEnabled = !IsMissing(s.Path);
            open.ToolTip = "Its drawing opens on its layout " + s.Layout;
            DockPanel.SetDock(open, Dock.Right);
            head.Children.Add(open);
            TextBlock name = Cap((t.Cut.Length > 0 ? t.Cut + " · " : "") + t.Title);
            name.VerticalAlignment = VerticalAlignment.Center;
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            head.Children.Add(name);
            Page.Children.Add(head);
            // Several picks show how many others are picked besides the one on the page.
            if (_pick.Count > 1)
                Page.Children.Add(new TextBlock { Text = "and " + (_pick.Count - 1) + " more picked · Make Their Files… takes them all", FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3") });
            Page.Children.Add(PagePicture(t));

            var rows = new StackPanel();
            // A missing number shows why, and when numbers are typed by hand it also names that
            // way of numbering.
            string number = t.Number.Length > 0
                ? t.Number + (t.Typed ? " · Typed by Hand" : "")
                : (t.NoNumber.Length > 0 ? t.NoNumber : "No number yet") + (_nm != null && _nm.ByHand ? " · " + NumbersAndRevisions.HowWords[1] : "");
            rows.Children.Add(PageRow("Its Number", number, t.Number.Length == 0, true, a => NumberMenu(t, a)));
            string title = t.Title + (t.TitleTyped ? " · Title Typed by Hand" : " · from The Title");
            rows.Children.Add(PageRow("Its Title", title, t.TitleTyped, false, a => TitleMenu(t, a)));
            string notes = t.NotesAll <= 0 ? "The project has none yet"
                : t.NotesShown >= t.NotesAll ? "Prints all " + t.NotesAll
                : SheetTitles.NotesWords(t.NotesShown, t.NotesAll);
            string code = _p.Code ?? "";
            // A reason here shuts the notes row: it gets no action and its name is greyed, and the
            // reason becomes its tooltip.
            string notesOff = SheetTitles.WhyNotesOff(t.State, _hasBlock, _sharedFrame, t.NotesAll, code);
            rows.Children.Add(PageRow("General Notes", notes, false, false,
                notesOff == null ? (Action<FrameworkElement>)(a => LeaveOutNotes(t)) : null, notesOff));
            rows.Children.Add(StateRow(t));
            // The number of sheets in the same drawing decides whether Only Its File is offered.
            int inFile = SheetsPicked.InFile(_tiles, s.Path).Count;
            rows.Children.Add(LayoutRow(t, inFile));
            rows.Children.Add(PageRow("Its Category", (t.Plan ?? "").Length > 0 ? t.Plan : "No category", false, false, a => ItsCategory(s)));
            // An empty look name shows "None worn yet".
            string look = SheetLookMenu.Worn(s.Path, s.Layout);
            rows.Children.Add(PageRow("Sheet Look", look.Length > 0 ? look : "None worn yet", false, false, a => LookMenu(t, a)));
            Page.Children.Add(new Border { BorderBrush = Hn.Br(this, "HnRowLine"), BorderThickness = new Thickness(0, 1, 0, 0), Child = rows, Margin = new Thickness(0, 6, 0, 0) });

            Button takeOut = Hn.BtnSmall(this, "Take Out of the Set", () => TakeOut(s));
            takeOut.HorizontalAlignment = HorizontalAlignment.Left;
            takeOut.Margin = new Thickness(0, 8, 0, 0);
            takeOut.ToolTip = "The set forgets it; its number is never given to another sheet; its drawing is not touched.";
            Page.Children.Add(takeOut);
        }

        /// <summary>
        /// Shows the saved picture of the sheet, or a state square with its piece or layout when
        /// there is none. Pressing the picture opens it large.
        /// </summary>
        private FrameworkElement PagePicture(Tile t)
        {
            string file = SheetPictures.Find(_p.Id, t.S.Id);
            ImageSource img = file != null ? SheetPicImage.Load(file) : null;
            var frame = new Border
            {
                Height = 226, Margin = new Thickness(0, 6, 0, 0), Background = Hn.Br(this, "HnStrip"),
                BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1)
            };
            // ShowsPicture decides from whether an image loaded; when it says no, the placeholder
            // is painted.
            if (SheetsPicked.ShowsPicture(img != null))
            {
                var picture = new Image
                {
                    Source = img, Stretch = Stretch.Uniform, Margin = new Thickness(4), Cursor = Cursors.Hand,
                    ToolTip = "The sheet as it prints, taken when its file was last saved · a press opens it large"
                };
                try { RenderOptions.SetBitmapScalingMode(picture, BitmapScalingMode.HighQuality); } catch { }
                picture.MouseLeftButtonUp += (o, e) => OpenLarge(t, img);
                frame.Child = picture;
                return frame;
            }
            // The placeholder square is painted in the sheet's state colours.
            var none = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var square = new Rectangle { Width = 56, Height = 56, HorizontalAlignment = HorizontalAlignment.Center };
            KeyPlanPicture.CalmPaint(square, t.State, false, this);
            square.StrokeThickness = 1.5;
            none.Children.Add(square);
            none.Children.Add(new TextBlock
            {
                Text = t.Cut.Length > 0 ? t.Cut : t.S.Layout ?? "",
                FontFamily = new FontFamily("Consolas"), FontSize = 11, Foreground = Hn.Br(this, "HnInk2"),
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0)
            });
            none.Children.Add(new TextBlock
            {
                Text = "No picture yet · the suite takes one when its sheet file is saved", FontSize = 10.5,
                Foreground = Hn.Br(this, "HnInk3"), HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, MaxWidth = 300, Margin = new Thickness(0, 4, 0, 0)
            });
            frame.Child = none;
            return frame;
        }

        /// <summary>
        /// Opens the picture in a modal window of its own, closed by its button or Esc; any error
        /// is logged and the window is dropped.
        /// </summary>
        private void OpenLarge(Tile t, ImageSource img)
        {
            if (img == null) return;
            try
            {
                var w = new Window
                {
                    Title = (t.Number.Length > 0 ? t.Number + " · " : "") + t.Title, Owner = this, Width = 960, Height = 700,
                    ResizeMode = ResizeMode.CanMinimize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Background = Hn.Br(this, "HnWindow"), ShowInTaskbar = false
                };
                var dock = new DockPanel();
                var bar = new DockPanel { Height = 34, Background = Hn.Br(this, "HnStatus") };
                Button close = Hn.BtnSmall(this, "Close", () => w.Close());
                close.Margin = new Thickness(0, 0, 8, 0);
                close.VerticalAlignment = VerticalAlignment.Center;
                DockPanel.SetDock(close, Dock.Right);
                bar.Children.Add(close);
                bar.Children.Add(new TextBlock
                {
                    Text = "The sheet as it prints · taken when its file was last saved", FontSize = 11,
                    Foreground = Hn.Br(this, "HnInk2"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0)
                });
                DockPanel.SetDock(bar, Dock.Bottom);
                dock.Children.Add(bar);
                var picture = new Image { Source = img, Stretch = Stretch.Uniform, Margin = new Thickness(8) };
                try { RenderOptions.SetBitmapScalingMode(picture, BitmapScalingMode.HighQuality); } catch { }
                dock.Children.Add(new Border { Background = Brushes.White, Margin = new Thickness(8), Child = picture });
                w.Content = dock;
                // Esc anywhere in the window closes it.
                w.KeyDown += (o, e) => { if (e.Key == Key.Escape) w.Close(); };
                w.ShowDialog();
            }
            catch (System.Exception ex) { Fault.Note("SheetsWindow — the picture large", ex); }
        }

        /// <summary>
        /// Builds a page row: a name, a value (amber or monospace on request) and an arrow. A row
        /// without press gets no hand cursor or hover. When why is given, the name is greyed and
        /// why becomes the tooltip.
        /// </summary>
        private UIElement PageRow(string name, string value, bool amber, bool mono, Action<FrameworkElement> press, string why = null)
        {
            var g = new Grid { Height = 31, Cursor = press != null ? Cursors.Hand : null, Background = Brushes.Transparent };
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            words.Children.Add(new TextBlock { Text = name, FontSize = 11.5, Foreground = Hn.Br(this, why == null ? "HnInk" : "HnInk3") });
            words.Children.Add(new TextBlock
            {
                Text = value, FontSize = 10.5, Foreground = Hn.Br(this, amber ? "HnAmber" : "HnInk3"),
                TextTrimming = TextTrimming.CharacterEllipsis, FontFamily = mono ? new FontFamily("Consolas") : this.FontFamily
            });
            g.Children.Add(words);
            var arrow = new TextBlock { Text = "›", FontSize = 13, Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(arrow, 1);
            g.Children.Add(arrow);
            var row = new Border
            {
                Child = g, BorderBrush = Hn.Br(this, "HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1),
                ToolTip = why ?? name + " · " + value
            };
            // Only rows that can act get hover and a press handler.
            if (press != null)
            {
                row.MouseEnter += (o, e) => { g.Background = RowHover; };
                row.MouseLeave += (o, e) => { g.Background = Brushes.Transparent; };
                // Errors from the row's action are logged and shown in the footer instead of
                // escaping the handler.
                row.MouseLeftButtonUp += (o, e) =>
                {
                    try { press(row); }
                    catch (System.Exception ex)
                    {
                        Fault.Note("SheetsWindow — " + name, ex);
                        Say(ex.Message);
                        Foot();
                    }
                };
            }
            return row;
        }

        /// <summary>
        /// Builds Its State: the chip plus the next step for the state, plus a count of problems.
        /// The count is the catalogue's count (only when the entry was read) plus one when the
        /// sheet is still on the old title block. Problems win the press; otherwise missing, lost
        /// and gone sheets each open their own fix.
        /// </summary>
        private UIElement StateRow(Tile t)
        {
            string words = t.Chip;
            // A new sheet goes out at its first letter when sheets keep their own letters, else at
            // the set's next letter.
            if (t.State == "new") words += Own ? " · goes out at its first letter" : " · goes out at the set's next letter";
            else if (t.State == "chg") words += " · goes out at the next issue";
            else if (t.State == "miss") words += " · Find Its File…";
            else if (t.State == "gone") words += " · Put Its Piece Back…";
            else if (t.State == "lost") words += " · Pick Its Piece…";
            // The problem entry is found by the sheet's path and layout.
            LandscapeSuite.Core.Laying.SheetEntry entry = SheetProblems.For(_entries, t.S.Path, t.S.Layout);
            int count = entry == null || !entry.Read ? 0 : entry.Count;
            // The old title block counts only when TbFollow finds this path and layout among the
            // sheets still on it.
            TbFollow.SheetLine tbOld = TbFollow.OnOld(_tbOld, t.S.Path, t.S.Layout)
                ? TbFollow.Line(t.S.Path, IsOpenHere(t.S.Path), AutoFix.Asks("tbfollow"), _tbAt)
                : null;
            // For example, 2 catalogue problems plus the old title block make 3, and the words
            // show that count.
            if (tbOld != null) count++;
            if (count > 0) words = words + " · " + SheetProblems.ChipWords(count) + " ›";
            // A row with no problems and a state without a fix gets no press, so it cannot be
            // clicked.
            Action<FrameworkElement> press = null;
            if (count > 0) press = a => DropProblems(a, entry, tbOld);
            else if (t.State == "miss") press = a => FindItsFile(t);
            else if (t.State == "lost") press = a => PickItsPiece(t);
            else if (t.State == "gone") press = a => OpenMade("cut");
            return PageRow("Its State", words, t.NeedsLook || t.State == "chg" || count > 0, false, press);
        }

        /// <summary>
        /// Builds Its Layout: the layout and drawing words (amber when the drawing is missing), and
        /// buttons to narrow the list to the drawing and to open it.
        /// </summary>
        private UIElement LayoutRow(Tile t, int inFile)
        {
            DbSheet s = t.S;
            var g = new Grid { Height = 31 };
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            words.Children.Add(new TextBlock { Text = "Its Layout", FontSize = 11.5, Foreground = Hn.Br(this, "HnInk") });
            // With no stored file name, the name is taken from the path.
            string fileName = s.FileName ?? Path.GetFileName(s.Path ?? "");
            words.Children.Add(new TextBlock
            {
                Text = SheetsPicked.LayoutLine(s.Layout, fileName, inFile), FontSize = 10.5,
                Foreground = Hn.Br(this, IsMissing(s.Path) ? "HnAmber" : "HnInk3"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = fileName + " · " + s.Path + (t.HasFile ? "" : " · no sheet file of its own yet")
            });
            g.Children.Add(words);
            var acts = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Only Its File is offered when more than one sheet lives in the drawing and the list
            // is not already narrowed.
            if (inFile > 1 && _file == null)
            {
                string path = s.Path;
                Button only = Hn.BtnSmall(this, "Only Its File", () => ShowFile(path));
                only.ToolTip = "Only the sheets that live in " + (s.FileName ?? "its file");
                only.Margin = new Thickness(0, 0, 4, 0);
                acts.Children.Add(only);
            }
            Button openFile = Hn.BtnSmall(this, "Open File", () =>
            {
                bool opened;
                // The drawing opens without a layout, and the message from OpenOn becomes the
                // receipt.
                Say(SheetOps.OpenOn(s.Path, null, out opened));
                Foot();
            });
            openFile.IsEnabled = !IsMissing(s.Path);
            openFile.ToolTip = "Opens " + (s.FileName ?? "its file");
            acts.Children.Add(openFile);
            Grid.SetColumn(acts, 1);
            g.Children.Add(acts);
            return new Border { Child = g, BorderBrush = Hn.Br(this, "HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1) };
        }

        /// <summary>
        /// Drops a menu below the anchor in the dark style; if styling fails, the menu opens
        /// unstyled.
        /// </summary>
        private void Drop(ContextMenu m, FrameworkElement anchor)
        {
            try { DarkMenu.Apply(m, this); } catch { }
            m.PlacementTarget = anchor;
            m.Placement = PlacementMode.Bottom;
            m.IsOpen = true;
        }

        /// <summary>
        /// Adds one item whose errors are logged and shown in the footer. A why tooltip also shows
        /// while the item is disabled, so a shut item can say why.
        /// </summary>
        private MenuItem Item(ContextMenu m, string head, bool on, Action act, string why = null)
        {
            var item = new MenuItem { Header = head, IsEnabled = on };
            item.Click += (o, e) =>
            {
                try { act(); }
                catch (System.Exception ex)
                {
                    Fault.Note("SheetsWindow." + head, ex);
                    Say(ex.Message);
                    Foot();
                }
            };
            // Tooltips show on disabled items only because of the ShowOnDisabled setting.
            if (!string.IsNullOrEmpty(why))
            {
                item.ToolTip = why;
                ToolTipService.SetShowOnDisabled(item, true);
            }
            m.Items.Add(item);
            return item;
        }

        /// <summary>
        /// Offers the number acts. Type Them starts list typing when numbers are typed by hand. A
        /// typed sheet can give its number back; otherwise Change Its Number is enabled only when
        /// numbers come from the recipe and the sheet has a serial above 0.
        /// </summary>
        private void NumberMenu(Tile t, FrameworkElement anchor)
        {
            DbSheet s = t.S;
            var menu = new ContextMenu();
            if (_nm != null && _nm.ByHand) Item(menu, "Type Them…", true, StartTyping);
            Item(menu, "Type Its Own Number…", true, () => TypeOwnNumber(s));
            if (t.Typed)
                Item(menu, "Give It Back to the Recipe", true, () => GiveBack(s));
            else
                Item(menu, "Change Its Number…", _nm != null && !_nm.ByHand && SheetSet.NumberOf(s) > 0, () => ChangeNumber(s));
            Item(menu, "Open Numbers and Revisions…", true, () => NumbersRulesWindow.Open(_p, "number", () => { if (!_closed) AfterChange(); }));
            Drop(menu, anchor);
        }

        /// <summary>
        /// Offers the title acts. The typing ones are shut with WhyTitleOff's reason when it gives
        /// one; Give the Title Back is also shut when no title was typed. Renaming the recipe title
        /// is always open.
        /// </summary>
        private void TitleMenu(Tile t, FrameworkElement anchor)
        {
            var menu = new ContextMenu();
            string code = _p == null ? "" : _p.Code ?? "";
            // A null reason means the title block can take a typed title.
            string titleOff = SheetTitles.WhyTitleOff(t.State, _hasBlock, code);
            Item(menu, "Type Its Own Title…", titleOff == null, () => TypeOwnTitle(t), titleOff);
            Item(menu, "Give the Title Back", titleOff == null && t.TitleTyped, () => GiveTitleBack(t),
                titleOff ?? (t.TitleTyped ? null : "Its title block already prints Sheets' own title"));
            Item(menu, "Rename the Title…", true, () => RenameTitle(t.S));
            Drop(menu, anchor);
        }

        /// <summary>
        /// Moves the Sheet Look items into this drop-down. With no items it shows one disabled
        /// line; a build error is logged and no menu opens.
        /// </summary>
        private void LookMenu(Tile t, FrameworkElement anchor)
        {
            var menu = new ContextMenu();
            try
            {
                // The items are built on a MenuItem, which is then emptied below so each item can
                // move under the new menu.
                MenuItem built = SheetLookMenu.Build(t.S.Path, t.S.Layout);
                List<object> items = built.Items.Cast<object>().ToList();
                // A WPF element can have only one logical parent, so the items are first copied
                // out and the built item is emptied before they are added here.
                built.Items.Clear();
                foreach (object item in items) menu.Items.Add(item);
                if (menu.Items.Count == 0) Item(menu, "No look in The Standard yet", false, () => { });
                if (built.ToolTip != null) menu.ToolTip = built.ToolTip;
            }
            catch (System.Exception ex)
            {
                Fault.Note("SheetsWindow — Sheet Look", ex);
                return;
            }
            Drop(menu, anchor);
        }

        /// <summary>
        /// Paints the footer: the issue button's words and state, the dot, and the line. The button
        /// opens while at least one sheet does not need a look, and the dot turns amber when any
        /// sheet needs one. A receipt is shown once in place of the summary.
        /// </summary>
        private void Foot()
        {
            int goes = SheetsHome.IssueCount(_tiles, Own);
            IssueBtn.Content = SheetsHome.IssueWords(goes);
            int look = _tiles.FindAll(t => t.NeedsLook).Count;
            // For example, 5 tiles with 5 needing a look shut the button; 5 with 2 needing a look
            // leave 3 that can go.
            bool can = _tiles.Count - look > 0;
            IssueBtn.IsEnabled = can;
            ToolTipService.SetShowOnDisabled(IssueBtn, true);
            IssueBtn.ToolTip = can
                ? "Opens the Issue window with these " + goes + " ticked for you (changed since their letter and never issued)"
                    + (look > 0 ? " · the " + look + " that need a look cannot go" : "")
                : "No sheet can go out yet.";
            FootDot.Fill = look > 0 ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnOk");
            // Showing the receipt clears it, so the next Foot goes back to the summary line.
            if (_receipt != null)
            {
                FootLine.Text = _receipt;
                _receipt = null;
                return;
            }
            string lastOut = SheetsHome.LastOutFor(_set.Count, LastOutLine());
            FootLine.Text = SheetsHome.Foot(_tiles) + (_tiles.Count > 0 ? " · " + LastWords(lastOut) : "");
            FootLine.ToolTip = lastOut;
        }

        /// <summary>
        /// Both "nothing out" phrasings, and an empty line, become "no issue yet"; any other line
        /// is passed through as it is.
        /// </summary>
        internal static string LastWords(string lastOut)
        {
            if (string.IsNullOrEmpty(lastOut) || lastOut == "Nothing issued yet" || lastOut == "No sheet in the set has an issue")
                return "no issue yet";
            return lastOut;
        }

        /// <summary>
        /// A new picture can arrive from outside the window's thread, so the repaint is posted to
        /// the dispatcher. The page repaints only if the sheet is among the picks.
        /// </summary>
        private void OnPictureKept(string sheetId)
        {
            if (_closed) return;
            try
            {
                // Posted at Background priority, and checked for close again once it runs.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!_closed && _pick.Contains(sheetId ?? "")) RenderPage();
                }), DispatcherPriority.Background);
            }
            catch { }
        }

        /// <summary>
        /// Parses a tab colour with TryHex into a frozen brush; text it cannot parse gives a
        /// transparent brush.
        /// </summary>
        private static Brush TabBrush(string hex)
        {
            byte r, g, b;
            // TryHex gives the three channels through its out parameters.
            if (!TabColours.TryHex(hex, out r, out g, out b)) return Brushes.Transparent;
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Builds a thin bar in the colour of a category's drawing tabs; when the category is not
        /// found, the bar is transparent with no tooltip.
        /// </summary>
        private FrameworkElement BandBar(string cat)
        {
            DwgCat dwgCat = null;
            // A failed lookup leaves the category null, which gives the transparent bar.
            try { if (_tabCtx != null) dwgCat = TabColours.ByCategoryName(cat, _tabCtx); } catch { }
            var bar = new Border
            {
                Width = 4, Margin = new Thickness(0, -3, 6, -3),
                Background = dwgCat == null ? Brushes.Transparent : TabBrush(dwgCat.Colour)
            };
            if (dwgCat != null)
                bar.ToolTip = cat + (string.Equals(dwgCat.Name, cat, StringComparison.OrdinalIgnoreCase) ? "" : " · " + dwgCat.Name) + ": the colour its drawings' tabs wear";
            DockPanel.SetDock(bar, Dock.Left);
            return bar;
        }

        /// <summary>
        /// Lays a thin tab-colour stripe over the left edge of a cell for the sheet's drawing.
        /// Without a resolved category, the cell is returned as it is. The stripe is not
        /// hit-testable, so presses reach the cell.
        /// </summary>
        private UIElement WithDrawingBar(UIElement cell, DbSheet s)
        {
            TabCat tab = null;
            if (s != null && !string.IsNullOrEmpty(s.Path)) _tabOf.TryGetValue(s.Path, out tab);
            // Only drawings that ReadTabContext resolved to a category have a stripe.
            if (tab == null || tab.Cat == null) return cell;
            return new Grid
            {
                Children =
                {
                    cell,
                    new Border
                    {
                        Width = 3, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(-2, -2, 0, -2),
                        Background = TabBrush(tab.Cat.Colour), IsHitTestVisible = false
                    }
                }
            };
        }

        /// <summary>
        /// True when the letter settings say each sheet keeps its own letters; false before they
        /// load.
        /// </summary>
        private bool Own { get { return _letters != null && _letters.OwnLetters; } }

        // ---- the left side: the key plan and How the Set Is Made ----

        private void RenderLeft()
        {
            // Rebuilds the left pane: the plan strip (only when some plans are cut on their own),
            // the key plan, its key, the picked line and How the Set Is Made.
            LeftPanel.Children.Clear();
            LeftPanel.Children.Add(Cap("The Site, Cut Into Sheets"));
            List<string> own = OwnPlans();
            // The strip always starts with "The Shared Cut", which stands for an empty _plan.
            if (own.Count > 0)
            {
                var plans = new List<string> { "The Shared Cut" };
                plans.AddRange(own);
                LeftPanel.Children.Add(PlanStrip(this, plans, _plan.Length == 0 ? "The Shared Cut" : _plan, 242, p =>
                {
                    // Changing plan clears any piece picked without a sheet and repaints the left
                    // pane only.
                    _plan = p == "The Shared Cut" ? "" : p;
                    _mapPick = 0;
                    RenderLeft();
                }));
            }
            else
            {
                LeftPanel.Children.Add(new Border { Height = 4 });
            }
            var map = new Canvas { Width = 240, Height = 212, ClipToBounds = true };
            // The map lights the piece every pick stands on, or else the piece pressed without a
            // sheet.
            int cut = PickedCut();
            KeyPlanPicture.View view = KeyPlanPicture.Paint(this, map, _kp, new KeyPlanPicture.Opts
            {
                Picked = cut > 0 ? cut : _mapPick,
                FontMax = 11,
                Pad = 5,
                Calm = true,
                StateOf = i =>
                {
                    Tile needy = SheetsHome.Neediest(TilesOn(i));
                    return needy != null ? needy.State : null;
                },
                Tip = i => SheetsPicked.PieceTip(SheetSet.CutLabel(_kp, i), TilesOn(i)),
                Click = PressPiece
            });
            LeftPanel.Children.Add(new Border
            {
                Width = 242, Height = 214, Background = Hn.Br(this, "HnStrip"), BorderBrush = Hn.Br(this, "HnEdge"),
                BorderThickness = new Thickness(1), Child = map
            });
            // A null view means there was no cut to paint, so the map shows words instead.
            if (view == null)
            {
                map.Children.Add(new TextBlock
                {
                    Text = "The site is not cut yet · How the Site Is Cut", FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"),
                    Margin = new Thickness(8, 60, 8, 0), TextWrapping = TextWrapping.Wrap, Width = 220
                });
            }
            LeftPanel.Children.Add(Legend());
            LeftPanel.Children.Add(PickedLine());
            TextBlock made = Cap("How the Set Is Made");
            made.Margin = new Thickness(0, 8, 0, 2);
            LeftPanel.Children.Add(made);
            var rows = new StackPanel();
            foreach (string[] r in MadeRows()) rows.Children.Add(MadeRow(r[0], r[1], r[2], r[3]));
            LeftPanel.Children.Add(new Border { BorderBrush = Hn.Br(this, "HnRowLine"), BorderThickness = new Thickness(0, 1, 0, 0), Child = rows });
        }

        /// <summary>
        /// Section captions are drawn in upper case, small and grey.
        /// </summary>
        private TextBlock Cap(string t)
        {
            return new TextBlock { Text = t.ToUpperInvariant(), FontSize = 9.5, FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk3") };
        }

        /// <summary>
        /// Builds the two lines under the map from the pick: one sheet on a piece, one sheet whose
        /// plan is not cut, several on one piece, several spread out, a piece pressed with no
        /// sheet, or nothing.
        /// </summary>
        private UIElement PickedLine()
        {
            var text = new TextBlock { FontSize = 11, Foreground = Hn.Br(this, "HnInk"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
            string first, second;
            Tile one = Picked1();
            // A sheet with a piece label gets the piece line; a sheet without one says which plan
            // it sits under.
            if (one != null && one.Cut.Length > 0)
            {
                first = one.Cut + " picked · " + one.Title;
                second = one.Chip + " · a press on a piece picks its sheet";
            }
            else if (one != null)
            {
                first = one.Title + " picked";
                second = "Its plan is not cut; it sits under " + one.Plan;
            }
            else if (_pick.Count > 1 && PickedCut() > 0)
            {
                first = SheetSet.CutLabel(_kp, PickedCut()) + " picked · " + _pick.Count + " sheets";
                second = "Make Their Files… makes theirs · a press on a piece picks every sheet on it";
            }
            else if (_pick.Count > 1)
            {
                first = _pick.Count + " sheets picked";
                second = "Make Their Files… makes theirs · Ctrl and a press adds or drops one";
            }
            else if (_mapPick > 0)
            {
                first = SheetSet.CutLabel(_kp, _mapPick) + " has no " + (_plan.Length > 0 ? _plan + " " : "") + "sheet";
                second = "Make Their Files… puts one there";
            }
            else
            {
                first = "Nothing picked";
                second = "A press on a piece picks every sheet on it.";
            }
            text.Inlines.Add(new Run(first));
            text.Inlines.Add(new LineBreak());
            text.Inlines.Add(new Run(second) { FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3") });
            return text;
        }

        // Each row: its name, its value, the key the rules window opens on, and a door word.
        private List<string[]> MadeRows()
        {
            // Builds each setup row as four strings: name, value, the key NumbersRulesWindow opens
            // on, and a door word (empty for none).
            var rows = new List<string[]>();
            // A frame at least as wide as it is tall reads as landscape, so a square one counts as
            // landscape. The scale is shown as 1: and a whole number.
            string paper = _kp == null
                ? "Not set yet"
                : _kp.Paper + (_kp.FrameW >= _kp.FrameH ? " landscape" : " portrait") + " · 1:" + _kp.Scale.ToString("0");
            rows.Add(new[] { "Paper and Scale", paper, "paper", "" });
            int cuts = SheetSet.CutCount(_kp);
            // A path cut shows no grid size; an angle cut adds its turn to one decimal place.
            string cut = _kp == null || cuts == 0
                ? "Not cut yet"
                : cuts + " pieces · " + (_kp.Mode == "path" ? "along a path" : _kp.Rows + " rows × " + _kp.Cols)
                    + " · " + _kp.Overlap.ToString("0") + " % overlap"
                    + (_kp.Mode == "angle" ? " · turned " + _kp.Angle.ToString("0.#") + "°" : "");
            rows.Add(new[] { "How the Site Is Cut", cut, "cut", "" });
            // The number shown is the first tile that has one. When numbers are typed by hand, the
            // way of numbering is shown instead.
            string number = "";
            foreach (Tile t in _tiles)
            {
                if (t.Number.Length > 0) { number = t.Number; break; }
            }
            if (_nm != null && _nm.ByHand) number = NumbersAndRevisions.HowWords[1];
            rows.Add(new[] { "The Sheet Number", number.Length > 0 ? number : "No number yet", "num", "its own window" });
            // The title shown is the first tile on a piece with its own title; otherwise the shape
            // of the recipe is described.
            string title = "";
            foreach (Tile t in _tiles)
            {
                if (t.Cut.Length > 0 && t.OwnTitle.Length > 0) { title = t.OwnTitle; break; }
            }
            rows.Add(new[] { "The Title", title.Length > 0 ? title : "Plan Name · Part · the Piece", "title", "" });
            string block = "";
            try
            {
                TbTemplate current = TbStore.Current();
                if (current != null) block = current.Name ?? "";
            }
            catch { block = ""; }
            rows.Add(new[] { "The Title Block", block.Length > 0 ? block : "None yet", "tb", "Teach the Office Block" });
            string template = "";
            // The sheet template comes from the "sheet_dwt" setting, and only its file name is
            // shown.
            try { template = Db.GetSetting("sheet_dwt") ?? ""; }
            catch { template = ""; }
            rows.Add(new[] { "New Sheet Files Start From", template.Length > 0 ? Path.GetFileName(template) : "Not set yet", "tpl", "" });
            // Letters read "The Whole Set One Letter" only for the "set" setting; any other value
            // reads as each sheet keeping its own.
            string letters = _nm != null && _nm.Letters == "set" ? "The Whole Set One Letter" : "Each Sheet Its Own";
            string called = "";
            try { called = NumbersAndRevisions.CalledWords(_nm != null ? _nm.IssuePattern : ""); }
            catch { called = ""; }
            rows.Add(new[] { "Revisions and the Issue's Name", letters + (called.Length > 0 ? " · " + called : ""), "issue", "" });
            return rows;
        }

        /// <summary>
        /// Builds a setup row that opens the rules window on key when pressed. A door word is added
        /// in small upper case, and the number row's value uses a monospace font.
        /// </summary>
        private UIElement MadeRow(string name, string value, string key, string door)
        {
            var g = new Grid { Height = 31, Cursor = Cursors.Hand, Background = Brushes.Transparent };
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            var head = new TextBlock { FontSize = 11.5, Foreground = Hn.Br(this, "HnInk") };
            head.Inlines.Add(new Run(name));
            // Only rows with a door word get the extra run.
            if (door.Length > 0)
                head.Inlines.Add(new Run("  " + door.ToUpperInvariant()) { FontSize = 9.5, Foreground = new SolidColorBrush(Color.FromRgb(0x7F, 0xA3, 0xC9)) });
            words.Children.Add(head);
            words.Children.Add(new TextBlock
            {
                Text = value, FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"), TextTrimming = TextTrimming.CharacterEllipsis,
                FontFamily = key == "num" ? new FontFamily("Consolas") : this.FontFamily
            });
            g.Children.Add(words);
            var arrow = new TextBlock { Text = "›", FontSize = 13, Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(arrow, 1);
            g.Children.Add(arrow);
            var row = new Border
            {
                Child = g, BorderBrush = Hn.Br(this, "HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1),
                ToolTip = name + " · " + value
            };
            row.MouseEnter += (o, e) => { g.Background = new SolidColorBrush(Color.FromRgb(0x2C, 0x2C, 0x2C)); };
            row.MouseLeave += (o, e) => { g.Background = Brushes.Transparent; };
            // The row opens on release, through OpenMade.
            row.MouseLeftButtonUp += (o, e) => OpenMade(key);
            return row;
        }

        /// <summary>
        /// Opens the rules window on one key and reloads when it reports a change, unless this
        /// window has closed by then.
        /// </summary>
        private void OpenMade(string key)
        {
            if (_p == null) return;
            try
            {
                NumbersRulesWindow.Open(_p, key, () => { if (!_closed) AfterChange(); });
            }
            catch (System.Exception ex)
            {
                Fault.Note("SheetsWindow.OpenMade " + key, ex);
                Say(ex.Message);
            }
        }

        // A press on a piece picks every sheet on it.
        private void PressPiece(int cut)
        {
            // Picks every sheet shown on the piece and scrolls to the first. A piece with no sheet
            // in the current view is remembered in _mapPick instead and the pick is emptied.
            List<Tile> onPiece = TilesOn(cut);
            _receipt = null;
            if (onPiece.Count > 0)
            {
                _pick.Clear();
                foreach (Tile t in onPiece) _pick.Add(t.S.Id);
                _mapPick = 0;
                // The first sheet on the piece that needs a look is named in the receipt;
                // otherwise several sheets are counted, and a single sheet says nothing.
                List<Tile> look = onPiece.FindAll(x => x.NeedsLook);
                if (look.Count > 0)
                    Say(SheetSet.CutLabel(_kp, cut) + ": " + look[0].Title + " · " + look[0].Chip + " · it waits in Before the Issue");
                else if (onPiece.Count > 1)
                    Say(SheetSet.CutLabel(_kp, cut) + " · " + onPiece.Count + " sheets picked");
                RenderLeft();
                RenderList();
                RenderPage();
                Foot();
                // Scrolling happens after RenderList has rebuilt the row map.
                ScrollTo(onPiece[0].S.Id);
                return;
            }
            // An empty piece clears the pick, so the page shows its hint and the map lights the
            // pressed piece.
            _pick.Clear();
            _mapPick = cut;
            Say(SheetSet.CutLabel(_kp, cut) + " has no " + (_plan.Length > 0 ? _plan + " " : "") + "sheet · Make Their Files… puts one there");
            RenderLeft();
            RenderList();
            RenderPage();
        }

        /// <summary>
        /// Scrolls to a row painted in the last RenderList; an id with no row does nothing.
        /// </summary>
        private void ScrollTo(string id)
        {
            FrameworkElement el;
            if (!_tileEls.TryGetValue(id ?? "", out el)) return;
            try { el.BringIntoView(); } catch { }
        }

        /// <summary>
        /// Builds a small chip in one of three tones: "amb", "ok", or grey for any other tone.
        /// </summary>
        private Border StateChip(string text, string tone)
        {
            Color back, edge, ink;
            if (tone == "amb")
            {
                back = Color.FromRgb(61, 51, 34);
                edge = Color.FromRgb(211, 160, 63);
                ink = edge;
            }
            else if (tone == "ok")
            {
                back = Color.FromRgb(43, 58, 45);
                edge = Color.FromRgb(63, 90, 63);
                ink = Color.FromRgb(111, 174, 114);
            }
            else
            {
                back = Color.FromRgb(51, 51, 51);
                edge = Color.FromRgb(78, 78, 78);
                ink = Color.FromRgb(154, 161, 168);
            }
            return new Border
            {
                Height = 18, Padding = new Thickness(7, 0, 7, 0), CornerRadius = new CornerRadius(2),
                Background = new SolidColorBrush(back), BorderBrush = new SolidColorBrush(edge), BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock { Text = text, FontSize = 10.5, Foreground = new SolidColorBrush(ink), VerticalAlignment = VerticalAlignment.Center }
            };
        }

        // Reloads after an edit, keeping the receipt the edit said.
        private void AfterChange()
        {
            // Reloads after the current input has been handled, at Background priority, then
            // writes back any stale titles and repaints.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // The receipt an edit set is kept across the reload, so Render's Foot shows it
                    // once.
                    string receipt = _receipt;
                    Load();
                    // Titles that SheetSet reports as stale are written to Db before the repaint.
                    foreach (DbSheet s in SheetSet.StaleTitles(_set, _ctx)) Db.UpdateSheet(s);
                    _receipt = receipt;
                    Render();
                    Changed();
                }
                catch (InvalidOperationException) { }   // the project changed: Load closed the window
                catch (System.Exception ex)
                {
                    Fault.Note("SheetsWindow.AfterChange", ex);
                    Say(ex.Message);
                }
            }), DispatcherPriority.Background);
        }

        // A discipline word neither the office list nor this project knows, asked once.
        private UIElement AskWhich(string word)
        {
            // Counts the drawings and the sheets of the set that use the word, trimmed and
            // ignoring case, for the question's words.
            int drawings = 0;
            foreach (ProjectDrawing d in _dwgs)
                if (string.Equals((d.Category ?? "").Trim(), word, StringComparison.OrdinalIgnoreCase)) drawings++;
            int sheets = 0;
            foreach (DbSheet s in _set)
                if (string.Equals((s.Discipline ?? "").Trim(), word, StringComparison.OrdinalIgnoreCase)) sheets++;
            var panel = new StackPanel();
            var ask = new TextBlock { FontSize = 11.5, Foreground = Hn.Br(this, "HnAmber"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10, 6, 10, 2) };
            ask.Inlines.Add(new Run("\"" + word + "\" is new here · which is it?") { FontWeight = FontWeights.SemiBold });
            ask.Inlines.Add(new Run("   " + (drawings > 0 ? drawings + " drawing" + (drawings == 1 ? "" : "s") : "")
                + (drawings > 0 && sheets > 0 ? " · " : "")
                + (sheets > 0 ? sheets + " sheet" + (sheets == 1 ? "" : "s") : "")
                + " · it is not on the office list · asked once") { FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3") });
            panel.Children.Add(ask);
            var pills = new WrapPanel { Margin = new Thickness(10, 2, 10, 6) };
            // Offers a pill for each office category, each with its code in the tooltip.
            foreach (string[] office in SheetSet.OfficeList())
            {
                string cat = office[0];
                Button pill = Hn.Pill(this, cat, false, () => Answer(word, cat));
                pill.ToolTip = cat + " · code " + office[1];
                pills.Children.Add(pill);
            }
            // The last pill keeps the word as a category of this project's own.
            Button keep = Hn.Pill(this, "Keep \"" + word + "\" as Its Own", false, () => Answer(word, word));
            keep.ToolTip = "A category of this project's own, beside the office list.";
            pills.Children.Add(keep);
            panel.Children.Add(pills);
            return new Border
            {
                Child = panel, Background = Hn.Br(this, "HnShot"), BorderBrush = Hn.Br(this, "HnAmber"),
                BorderThickness = new Thickness(3, 0, 0, 1), Margin = new Thickness(0, 0, 0, 8)
            };
        }

        /// <summary>
        /// Saves the answer and shows what was done. The reload runs even after a failure, so the
        /// ask goes away only once the answer has been saved.
        /// </summary>
        private void Answer(string word, string cat)
        {
            try
            {
                Say(SheetSet.AnswerUnknown(_p, _sc, word, cat));
            }
            catch (System.Exception ex)
            {
                Fault.Note("SheetsWindow.Answer", ex);
                Say(ex.Message);
            }
            // The reload re-reads _unknown, which drops the answered word.
            AfterChange();
        }

        /// <summary>
        /// Repoints every sheet of a moved group to its known new path and reports the total and
        /// the first new folder. A failure stops the loop and skips the reload.
        /// </summary>
        private void PointThem(SheetsHome.Moved group)
        {
            int pointed = 0;
            string folder = null;
            try
            {
                foreach (KeyValuePair<string, string> kv in group.NewPlace)
                {
                    // Old paths with no known new place are skipped.
                    if (kv.Value == null) continue;
                    pointed += Db.RepointSheets(_p.Id, kv.Key, kv.Value);
                    // Only the first folder is kept for the message.
                    if (folder == null) folder = Path.GetDirectoryName(kv.Value);
                }
            }
            catch (System.Exception ex)
            {
                Fault.Note("SheetsWindow.PointThem", ex);
                Say("Not pointed: " + ex.Message);
                Foot();
                return;
            }
            Say(SheetsHome.PointedLine(pointed, group.Folder, folder ?? ""));
            AfterChange();
        }

        /// <summary>
        /// Asks for the first tile's drawing. The group's other old paths follow it if their files
        /// are found in the same new folder.
        /// </summary>
        private void FindThem(SheetsHome.Moved group)
        {
            if (group.Tiles.Count == 0) return;
            Tile first = group.Tiles[0];
            // The first tile's own path is left out of the followers.
            FindItsFile(first, group.NewPlace.Keys.Where(k => !string.Equals(k, first.S.Path, StringComparison.OrdinalIgnoreCase)).ToList());
        }

        /// <summary>
        /// Builds an amber chip counting the sheet's problems with the same rule as StateRow, or
        /// returns null when there are none. Pressing it opens the drop-down without passing the
        /// press on.
        /// </summary>
        private UIElement ProblemsChip(Tile t)
        {
            LandscapeSuite.Core.Laying.SheetEntry entry = SheetProblems.For(_entries, t.S.Path, t.S.Layout);
            int count = entry == null || !entry.Read ? 0 : entry.Count;
            TbFollow.SheetLine tbOld = TbFollow.OnOld(_tbOld, t.S.Path, t.S.Layout)
                ? TbFollow.Line(t.S.Path, IsOpenHere(t.S.Path), AutoFix.Asks("tbfollow"), _tbAt)
                : null;
            if (tbOld != null) count++;
            // A null result means no chip is added.
            if (count == 0) return null;
            Border chip = StateChip(SheetProblems.ChipWords(count), "amb");
            chip.Margin = new Thickness(0, 4, 0, 0);
            chip.Cursor = Cursors.Hand;
            chip.ToolTip = "What to look at on this sheet, and where each is fixed";
            chip.MouseLeftButtonDown += (o, ev) =>
            {
                ev.Handled = true;
                DropProblems(chip, entry, tbOld);
            };
            return chip;
        }

        /// <summary>
        /// True when a document for the path is open in AutoCAD; errors count as not open.
        /// </summary>
        private static bool IsOpenHere(string path)
        {
            try { return DrawingFactsReader.OpenDocFor(path) != null; }
            catch { return false; }
        }

        // The sheet's problems in a drop-down, each with the act that fixes it.
        private void DropProblems(FrameworkElement anchor, LandscapeSuite.Core.Laying.SheetEntry entry, TbFollow.SheetLine tbOld)
        {
            // The active drawing's saved path, or its name when it has none, lets each problem
            // line speak of where it is fixed.
            string active = null;
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document doc = AcApp.DocumentManager.MdiActiveDocument;
                // A drawing with no saved path falls back to its document name.
                active = doc != null ? DrawingPath.Saved(doc.Name) ?? doc.Name : null;
            }
            catch { active = null; }
            var list = new StackPanel { Width = 440 };
            // The old title block comes first, as its own row with its act.
            if (tbOld != null)
            {
                var row = new Grid { MinHeight = 36, Margin = new Thickness(0, 0, 0, 1), Background = TileBg };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(new TextBlock { Text = "▦", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = Hn.Br(this, "HnAmber") });
                var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 3, 6, 3) };
                words.Children.Add(new TextBlock { Text = tbOld.Text, TextWrapping = TextWrapping.Wrap, FontSize = 11 });
                words.Children.Add(new TextBlock { Text = tbOld.Where, FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3") });
                Grid.SetColumn(words, 1);
                row.Children.Add(words);
                string tbDoor = tbOld.Door;
                Button act = Hn.BtnSmall(this, tbOld.Word, () =>
                {
                    try { if (PluginEntry.View != null) PluginEntry.View.RunPaperDoor(tbDoor); }
                    catch (System.Exception ex) { Fault.Note("SheetsWindow — the title block's act", ex); }
                });
                act.VerticalAlignment = VerticalAlignment.Center;
                act.Margin = new Thickness(0, 0, 6, 0);
                act.ToolTip = tbOld.Tip;
                Grid.SetColumn(act, 2);
                row.Children.Add(act);
                list.Children.Add(row);
            }
            if (entry != null && entry.Read)
            {
                // Grey rows are skipped, and the rest are listed by number; red ones get the delta
                // colour, others amber.
                foreach (SheetRow problem in entry.Rows.Where(r => r != null && !r.Grey).OrderBy(r => r.Number))
                {
                    ProblemLine line = SheetHealth.LineOf(entry, problem, active);
                    var row = new Grid { MinHeight = 36, Margin = new Thickness(0, 0, 0, 1), Background = TileBg };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
                    row.ColumnDefinitions.Add(new ColumnDefinition());
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.Children.Add(new TextBlock
                    {
                        Text = problem.Number.ToString(), FontWeight = FontWeights.SemiBold,
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                        Foreground = problem.Red ? Hn.Br(this, "HnDelta") : Hn.Br(this, "HnAmber")
                    });
                    var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 3, 6, 3) };
                    words.Children.Add(new TextBlock { Text = line.Text, TextWrapping = TextWrapping.Wrap, FontSize = 11 });
                    words.Children.Add(new TextBlock { Text = SheetProblems.Where(problem, entry.File), FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3") });
                    Grid.SetColumn(words, 1);
                    row.Children.Add(words);
                    string door = line.Door;
                    Button act = Hn.BtnSmall(this, line.Word, () =>
                    {
                        try { if (PluginEntry.View != null) PluginEntry.View.RunPaperDoor(door); }
                        catch (System.Exception ex) { Fault.Note("SheetsWindow — a sheet problem's act", ex); }
                    });
                    act.VerticalAlignment = VerticalAlignment.Center;
                    act.Margin = new Thickness(0, 0, 6, 0);
                    act.ToolTip = line.Tip;
                    Grid.SetColumn(act, 2);
                    row.Children.Add(act);
                    list.Children.Add(row);
                }
            }
            // StaysOpen false closes the drop-down when the user presses outside it.
            var popup = new Popup { PlacementTarget = anchor, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true };
            popup.Child = new Border
            {
                Background = Hn.Br(this, "HnWindow"), BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1), Padding = new Thickness(2),
                Child = new ScrollViewer { MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list }
            };
            popup.IsOpen = true;
        }

        /// <summary>
        /// Opens the sheet's drawing on its layout and shows the message OpenOn returns.
        /// </summary>
        private void OpenRow(DbSheet s)
        {
            bool opened;
            Say(SheetOps.OpenOn(s.Path, s.Layout, out opened));
        }

        /// <summary>
        /// Builds the row menu. Each act's errors go to the log and the footer, and shut items
        /// carry their reason as a tooltip that shows even while disabled.
        /// </summary>
        private ContextMenu TileMenu(Tile t)
        {
            DbSheet s = t.S;
            var m = new ContextMenu();
            // This works like Item but adds to m directly, so the row menu needs no separate Drop.
            Func<string, bool, Action, MenuItem> add = (head, on, act) =>
            {
                var item = new MenuItem { Header = head, IsEnabled = on };
                item.Click += (o, e) =>
                {
                    try { act(); }
                    catch (System.Exception ex)
                    {
                        Fault.Note("SheetsWindow." + head, ex);
                        Say(ex.Message);
                        Foot();
                    }
                };
                m.Items.Add(item);
                return item;
            };
            // Empty words leave the item without a tooltip.
            Action<MenuItem, string> why = (item, words) =>
            {
                if (string.IsNullOrEmpty(words)) return;
                item.ToolTip = words;
                ToolTipService.SetShowOnDisabled(item, true);
            };
            add("Open", !IsMissing(s.Path), () => OpenRow(s));
            if (t.State == "lost") add("Pick Its Piece…", true, () => PickItsPiece(t));
            add("Rename the Title…", true, () => RenameTitle(s));
            add("Its Category…", true, () => ItsCategory(s));
            m.Items.Add(new Separator());
            add("Type Its Own Number…", true, () => TypeOwnNumber(s));
            // A typed number can be given back; otherwise the change is offered when numbers come
            // from the recipe and the sheet has a serial.
            if (t.Typed)
                add("Give It Back to the Recipe", true, () => GiveBack(s));
            else
                add("Change Its Number…", !_nm.ByHand && SheetSet.NumberOf(s) > 0, () => ChangeNumber(s));
            m.Items.Add(new Separator());
            string code = _p == null ? "" : _p.Code ?? "";
            string titleOff = SheetTitles.WhyTitleOff(t.State, _hasBlock, code);
            string notesOff = SheetTitles.WhyNotesOff(t.State, _hasBlock, _sharedFrame, t.NotesAll, code);
            why(add("Type Its Own Title…", titleOff == null, () => TypeOwnTitle(t)), titleOff);
            why(add("Give the Title Back", titleOff == null && t.TitleTyped, () => GiveTitleBack(t)),
                titleOff ?? (t.TitleTyped ? null : "Its title block already prints Sheets' own title"));
            why(add("Leave Out Notes…", notesOff == null, () => LeaveOutNotes(t)), notesOff);
            m.Items.Add(new Separator());
            // The Sheet Look item is built for the sheet's path and layout; if building fails, the
            // menu goes on without it.
            try { m.Items.Add(SheetLookMenu.Build(s.Path, s.Layout)); }
            catch (System.Exception ex) { Fault.Note("SheetsWindow — Sheet Look", ex); }
            m.Items.Add(new Separator());
            add("Take Out of the Set", true, () => TakeOut(s));
            try { DarkMenu.Apply(m, this); } catch { }
            return m;
        }

        /// <summary>
        /// Asks for a number typed by hand. RefuseTyped may turn it down with a reason, and then
        /// the old number stays. The naming is loaded fresh, changed and saved, then the window
        /// reloads.
        /// </summary>
        private void TypeOwnNumber(DbSheet s)
        {
            string was = SheetSet.NumberFor(s, _ctx);
            var prompt = new TextPromptWindow("Type Its Own Number",
                "The number " + SheetsHome.TitleCase(SheetSet.TitleFor(s, _ctx)) + " prints", was,
                "Typed by hand, it is kept as typed: the recipe never writes over it. Give It Back to the Recipe (its right-click) hands it back. The four checks still judge it.")
                .Act("Keep This Number");
            prompt.Owner = this;
            if (prompt.ShowDialog() != true) return;
            // Line breaks become spaces and the ends are trimmed, as in KeepTyped.
            string typed = (prompt.Value ?? "").Replace("\n", " ").Trim();
            // A non-null answer is the reason for refusing, shown with the number that stays.
            string refused = SheetSet.RefuseTyped(s, typed, _ctx);
            if (refused != null)
            {
                Say(refused + " · " + (was.Length > 0 ? was : "it") + " stays as it was");
                Foot();
                return;
            }
            // The naming is read from storage rather than taken from _nm, so it is current when
            // saved.
            SheetSet.Naming naming = SheetSet.LoadNaming();
            string said = SheetSet.TypeOwnNumber(naming, s, typed);
            SheetSet.SaveNaming(naming);
            Say(said);
            AfterChange();
        }

        /// <summary>
        /// Hands a typed number back to the recipe and reports the number it prints now. When
        /// numbers are typed by hand, that can be none until one is typed.
        /// </summary>
        private void GiveBack(DbSheet s)
        {
            string was = SheetSet.NumberFor(s, _ctx);
            SheetSet.Naming naming = SheetSet.LoadNaming();
            // False means there was nothing to give back, and nothing is said or saved.
            if (!SheetSet.GiveBackToRecipe(naming, s)) return;
            SheetSet.SaveNaming(naming);
            _nm = naming;
            _ctx.Nm = naming;
            string now = SheetSet.NumberFor(s, _ctx);
            Say(was + " given back to the recipe · " + (now.Length > 0
                ? "it prints " + now
                : _nm.ByHand ? "I Type Each One is on (The Sheet Number): it has no number until one is typed" : "no number yet"));
            AfterChange();
        }

        // The sheet as the window names it: its number, else its layout.
        private string Who(DbSheet s)
        {
            // The sheet's current number, or its layout when it has none, or "The sheet" when both
            // are missing.
            string number = SheetSet.NumberFor(s, _ctx);
            if (number.Length > 0) return number;
            return s.Layout ?? "The sheet";
        }

        /// <summary>
        /// Asks for a title typed by hand, starting from the typed one or else Sheets' own. Type
        /// reports whether a typed title stays, and the message says which title prints. The title
        /// block is then told its words changed.
        /// </summary>
        private void TypeOwnTitle(Tile t)
        {
            DbSheet s = t.S;
            string own = SheetSet.TitleFor(s, _ctx);
            // With no typed title, the prompt starts from Sheets' own.
            string now = SheetTitles.Typed(s.Id) ?? own;
            var prompt = new TextPromptWindow("Type Its Own Title", "The title " + Who(s) + "'s title block prints", now,
                "Typed by hand, it prints as typed: the recipe never writes over it. Give the Title Back (its right-click) prints Sheets' own title again"
                + (own.Length > 0 ? ": " + SheetsHome.TitleCase(own) + "." : "."))
                .Act("Keep This Title").AllowEmpty();
            prompt.Owner = this;
            if (prompt.ShowDialog() != true) return;
            // The prompt allows an empty answer; Type decides whether the result still counts as
            // typed.
            bool typed = SheetTitles.Type(s, prompt.Value, own);
            string prints = SheetTitles.For(s, _ctx);
            Say(typed
                ? Who(s) + "'s title typed by hand: “" + prints + "” · saved · the recipe never writes over it"
                : Who(s) + " prints Sheets' own title: “" + (prints.Length > 0 ? SheetsHome.TitleCase(prints) : "none yet") + "” · saved");
            // WordsChanged runs before the reload so the title block follows the new words.
            DrawingApi.TitleBlockFollow.WordsChanged(s);
            AfterChange();
        }

        /// <summary>
        /// Drops a typed title so Sheets' own prints again; if there was none, it only says so.
        /// </summary>
        private void GiveTitleBack(Tile t)
        {
            DbSheet s = t.S;
            // False means no title was typed, so nothing changes.
            if (!SheetTitles.GiveBack(s))
            {
                Say(Who(s) + " already prints Sheets' own title.");
                Foot();
                return;
            }
            string title = SheetSet.TitleFor(s, _ctx);
            Say(Who(s) + "'s title given back to Sheets · it prints “" + (title.Length > 0 ? SheetsHome.TitleCase(title) : "no title yet") + "” · saved");
            DrawingApi.TitleBlockFollow.WordsChanged(s);
            AfterChange();
        }

        /// <summary>
        /// Asks which project notes print on this sheet: a ticked note prints and an unticked one
        /// is left out. The left-out ids are saved for this sheet only, and the message counts what
        /// prints.
        /// </summary>
        private void LeaveOutNotes(Tile t)
        {
            DbSheet s = t.S;
            // The sheet's left-out ids decide each box's starting tick.
            HashSet<string> leftOut = TbProjectWords.LeftOut(s.Id);
            var ask = new AskWindow(this, "Leave Out Notes",
                "Ticked notes print on " + Who(s) + ", numbered in their order; an unticked one is left out on this sheet only. The list itself is in Project Info ▸ General Notes.",
                "Keep These Notes");
            ask.Body.Children.Add(new TextBlock { Text = "The General Notes " + Who(s) + " prints", FontSize = 12, Foreground = Hn.Br(this, "HnInk"), Margin = new Thickness(0, 0, 0, 6) });
            var list = new StackPanel();
            var boxes = new List<KeyValuePair<string, CheckBox>>();
            int n = 0;
            foreach (TbNote note in _notes)
            {
                // Blank notes get no box and take no number, so the numbers match the notes that
                // can print.
                if (note == null || string.IsNullOrWhiteSpace(note.Text)) continue;
                n++;
                var words = new TextBlock { Text = n + ".  " + note.Text, TextWrapping = TextWrapping.Wrap, Foreground = Hn.Br(this, "HnInk") };
                // A box starts ticked unless its note is left out on this sheet.
                var box = new CheckBox { Content = words, IsChecked = !leftOut.Contains(note.Id), Margin = new Thickness(0, 2, 0, 3), ToolTip = note.Text };
                list.Children.Add(box);
                boxes.Add(new KeyValuePair<string, CheckBox>(note.Id, box));
            }
            ask.Body.Children.Add(new ScrollViewer { Content = list, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            if (ask.ShowDialog() != true) return;
            var off = new List<string>();
            foreach (KeyValuePair<string, CheckBox> kv in boxes)
                if (kv.Value.IsChecked != true) off.Add(kv.Key);
            // The full list of unticked ids is saved for the sheet.
            TbProjectWords.SetLeftOut(s.Id, off);
            int all;
            int shown = SheetTitles.NotesShown(s.Id, _notes, out all);
            Say(SheetTitles.NotesSaid(Who(s), shown, all));
            DrawingApi.TitleBlockFollow.WordsChanged(s);
            AfterChange();
        }

        /// <summary>
        /// Asks for one sheet's drawing with no others following it.
        /// </summary>
        private void FindItsFile(Tile t)
        {
            FindItsFile(t, null);
        }

        // Asks where the sheet's drawing is now; drawings that moved with it into the same folder follow.
        private void FindItsFile(Tile t, IList<string> others)
        {
            // Opens the file dialog in the old folder when there is one. Choosing the same path
            // only says so. On a new path, the drawing is relocated, and each other old path whose
            // file name exists in the new folder is relocated too. The sheets that followed are
            // listed, and the found sheet becomes the only pick.
            string was = t.S.Path ?? "";
            string name = Path.GetFileName(was);
            var dialog = new OpenFileDialog { Title = "Where is " + name + " now?", Filter = "AutoCAD drawings (*.dwg)|*.dwg", Multiselect = false, FileName = name };
            DialogStart.At(dialog, DialogStart.FolderOf(was) ?? DialogStart.Drawings());
            if (dialog.ShowDialog(this) != true) return;
            // The comparison ignores case, so the old path in different case counts as the same.
            if (string.Equals(dialog.FileName, was, StringComparison.OrdinalIgnoreCase))
            {
                Say("That is already its path.");
                Foot();
                return;
            }
            var found = new List<string>();
            // The sheets on the old path are listed by number, else by layout, before anything
            // moves.
            foreach (DbSheet g in SheetsHome.SameFile(_set, was))
            {
                string number = SheetSet.NumberFor(g, _ctx);
                found.Add(number.Length > 0 ? number : g.Layout);
            }
            try
            {
                Db.RelocateProjectDrawing(_p.Id, was, dialog.FileName);
                string folder = Path.GetDirectoryName(dialog.FileName) ?? "";
                // For example, if the chosen drawing now sits beside b.dwg and b.dwg was among the
                // others, b.dwg is relocated to that folder as well.
                foreach (string other in others ?? new List<string>())
                {
                    string there = Path.Combine(folder, Path.GetFileName(other) ?? "");
                    // A follower is skipped when its path would not change or no such file exists
                    // in the new folder.
                    if (string.Equals(there, other, StringComparison.OrdinalIgnoreCase) || !File.Exists(there)) continue;
                    foreach (DbSheet m in SheetsHome.SameFile(_set, other))
                    {
                        string number = SheetSet.NumberFor(m, _ctx);
                        found.Add(number.Length > 0 ? number : m.Layout);
                    }
                    Db.RelocateProjectDrawing(_p.Id, other, there);
                }
            }
            catch (System.Exception ex)
            {
                Fault.Note("SheetsWindow.FindItsFile", ex);
                Say("The path was not changed: " + ex.Message);
                Foot();
                return;
            }
            // The found sheet becomes the only pick, so the reload shows its page.
            _pick.Clear();
            _pick.Add(t.S.Id);
            Say(SheetsHome.FoundLine(Path.GetFileName(dialog.FileName), found) + " · saved");
            AfterChange();
        }

        /// <summary>
        /// Asks for the words that print as the sheet's title and saves them to the sheet. The
        /// message says whether the title stayed, follows the recipe again, or is the user's own,
        /// and warns when a typed title still overrides it.
        /// </summary>
        private void RenameTitle(DbSheet s)
        {
            string was = SheetSet.TitleFor(s, _ctx);
            string number = SheetSet.NumberFor(s, _ctx);
            var prompt = new TextPromptWindow("Rename the Title",
                "The words that print as " + (number.Length > 0 ? number : s.Layout) + "'s title", was,
                _sc.IsCut(SheetSet.CatOf(s, _dwgCat))
                    ? "Empty takes the recipe's words again. Your words are yours, not the recipe's."
                    : "Its plan is not cut: its title is typed once.")
                .Act("Keep This Title");
            prompt.Owner = this;
            if (prompt.ShowDialog() != true) return;
            // Line breaks become spaces; SetTitle decides what an empty answer means.
            SheetSet.SetTitle(s, (prompt.Value ?? "").Replace("\n", " "), _ctx);
            Db.UpdateSheet(s);
            string now = SheetSet.TitleFor(s, _ctx);
            // TitlePattern after SetTitle tells whether the title follows the recipe again.
            Say(string.Equals(was, now, StringComparison.Ordinal)
                ? "The title stays " + now + "."
                : (s.TitlePattern ? "The title follows the recipe again: " + now : "Your title: " + now)
                    + " · no drawing was written"
                    + (SheetTitles.IsTyped(s) ? " · its title block still prints the title typed by hand (Give the Title Back to print this)" : ""));
            AfterChange();
        }

        /// <summary>
        /// Lets the user choose the sheet's category from the office list, plus its current one if
        /// that is not on it. AskCategoryChange may refuse the change, or ask before an issued
        /// number moves. The change is then applied and saved, with the number move reported.
        /// </summary>
        private void ItsCategory(DbSheet s)
        {
            var ask = new AskWindow(this, "Its Category",
                "A sheet takes its drawing's category; this one can differ. Its number moves into the new category's run before its first issue; an issued one asks first.",
                "Set the Category");
            var pick = new ComboBox { Height = 24, FontSize = 12, Margin = new Thickness(0, 4, 0, 4) };
            foreach (string cat in _sc.All()) pick.Items.Add(cat);
            string now = SheetSet.CatOf(s, _dwgCat);
            // The current category is added so it can be preselected even when it is not on the
            // office list.
            if (!pick.Items.Contains(now)) pick.Items.Add(now);
            pick.SelectedItem = now;
            ask.Body.Children.Add(pick);
            if (ask.ShowDialog() != true) return;
            string chosen = pick.SelectedItem as string;
            if (string.IsNullOrEmpty(chosen)) return;
            DbSheet other;
            // The out parameter names the other sheet the change involves, and it is passed on to
            // ApplyCategoryChange.
            SheetSet.NumberAsk change = SheetSet.AskCategoryChange(s, chosen, _all, _ctx, out other);
            if (change.Refused != null)
            {
                Say(change.Refused);
                Foot();
                return;
            }
            // When a confirmation is needed, declining it leaves the number and category as they
            // were.
            if (change.NeedsAsk)
            {
                var sure = new AskWindow(this, change.Title, change.Note, change.Go);
                sure.Para(change.Body);
                if (sure.ShowDialog() != true)
                {
                    Say("Not changed · " + change.From + " keeps its number and its category.");
                    Foot();
                    return;
                }
            }
            // The sheet's record is saved after the change is applied.
            SheetSet.ApplyCategoryChange(s, other, _ctx);
            Db.UpdateSheet(s);
            Say(chosen + " · " + (string.Equals(change.From, change.To, StringComparison.Ordinal) ? "its number stays " + change.To : change.From + " → " + change.To)
                + (change.NeedsAsk ? " · kept in its history" : ""));
            AfterChange();
        }

        /// <summary>
        /// Asks for a new serial. The prompt words differ when the sheet has already been issued. A
        /// serial that is not a positive whole number is turned down, and AskNumberChange may
        /// refuse with a reason; otherwise the change is applied and saved.
        /// </summary>
        private void ChangeNumber(DbSheet s)
        {
            string number = SheetSet.NumberFor(s, _ctx);
            bool issued = SheetSet.IsIssued(s);
            var prompt = new TextPromptWindow(issued ? "Change an Issued Number" : "Change Its Number",
                "The serial " + number + " should have", SheetSet.NumberOf(s).ToString(),
                issued
                    ? number + " went out at Rev " + s.Rev + (string.IsNullOrEmpty(s.Issued) ? "" : " on " + Iso.Short(s.Issued))
                        + ". The client has it under that number: the change is kept in the sheet's history and the next issue lists it as renumbered. No other sheet moves."
                    : "It has not gone out yet: it changes freely. No other sheet moves.")
                .Act(issued ? "Change the Issued Number" : "Change the Number");
            prompt.Owner = this;
            if (prompt.ShowDialog() != true) return;
            int serial;
            // For example, "12" gives 12, while "0", "-3" and "A" are all turned down.
            if (!int.TryParse((prompt.Value ?? "").Trim(), out serial) || serial <= 0)
            {
                Say("A serial is a number, 1 or more. " + number + " keeps its number.");
                Foot();
                return;
            }
            // The check sees every layout, including those taken out, so it can compare the new
            // serial against them.
            SheetSet.NumberAsk change = SheetSet.AskNumberChange(s, serial, _all, _ctx);
            if (change.Refused != null)
            {
                Say(change.Refused);
                Foot();
                return;
            }
            // Only this sheet changes; the message says no other sheet moved.
            SheetSet.ApplyNumberChange(s, serial, _ctx);
            Db.UpdateSheet(s);
            Say(change.From + " → " + change.To + (change.NeedsAsk ? " · kept in its history; the next issue lists it as renumbered" : "") + " · no other sheet moved.");
            AfterChange();
        }

        /// <summary>
        /// After a confirmation, takes the sheet out of the set: its status becomes OUT, its piece
        /// is cleared, and it is saved and dropped from the pick. Its drawing is not touched.
        /// </summary>
        private void TakeOut(DbSheet s)
        {
            string number = SheetSet.NumberFor(s, _ctx);
            string name = (number.Length > 0 ? number + "  " : "") + SheetsHome.TitleCase(SheetSet.TitleFor(s, _ctx));
            var ask = new AskWindow(this, "Take It Out",
                "The set forgets it; its number is never given to another sheet; " + (s.FileName ?? "its drawing") + " is not touched. Bring Back a Sheet… puts it back.",
                "Take It Out");
            ask.Para("Take *" + name.Trim() + "* out of the set?");
            if (SheetSet.IsIssued(s)) ask.Para("It went out at Rev " + s.Rev + ": the issues it went out in keep it.");
            ask.Danger();
            if (ask.ShowDialog() != true) return;
            // Setting the piece to 0 frees it for other sheets of the same plan.
            s.Status = OUT;
            s.Cut = 0;
            Db.UpdateSheet(s);
            _pick.Remove(s.Id);
            Say("Took " + name.Trim() + " out of the set · " + (s.FileName ?? "its drawing") + " not touched · Bring Back a Sheet… puts it back");
            AfterChange();
        }

        /// <summary>
        /// Lists each layout taken out of the set; choosing one puts it back with the status "In
        /// progress" and reloads.
        /// </summary>
        private void BringBackMenu(Button anchor)
        {
            var menu = new ContextMenu();
            foreach (DbSheet s in _all)
            {
                if (!string.Equals(s.Status, OUT, StringComparison.OrdinalIgnoreCase)) continue;
                DbSheet back = s;
                var item = new MenuItem { Header = "Bring Back " + s.Layout + "  ·  " + s.FileName };
                item.Click += (o, e) =>
                {
                    // The status is set to the fixed words "In progress".
                    back.Status = "In progress";
                    Db.UpdateSheet(back);
                    Say(back.Layout + " is a sheet again · its number as before where it is free, else the next");
                    AfterChange();
                };
                menu.Items.Add(item);
            }
            // If nothing is out, only a message is shown.
            if (menu.Items.Count == 0)
            {
                Say("No layout is out of the set");
                return;
            }
            try { DarkMenu.Apply(menu, this); } catch { }
            menu.PlacementTarget = anchor;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        // Hands the picked pieces of one plan to Make Their Files and runs it in the drawing.
        private void MakeFiles()
        {
            // Only picked sheets that stand on a piece and do not need a look are handed on.
            List<Tile> picked = _tiles.FindAll(t => _pick.Contains(t.S.Id) && t.S.Cut > 0 && !t.NeedsLook);
            // The plan is the first such sheet's plan, else the map's plan, else the first cut
            // plan. For example, picks on pieces 2 and 5 of "Plan A" hand on that plan with pieces
            // [2, 5]; with no picks, the pieces are null.
            string plan = picked.Count > 0 ? picked[0].Plan
                : _plan.Length > 0 ? _plan
                : CutPlans().FirstOrDefault() ?? "";
            MakeTheirFilesWindow.AskedPlan = plan;
            // Picked sheets of other plans are dropped, since one run makes one plan's files.
            MakeTheirFilesWindow.AskedCuts = picked.Count > 0
                ? picked.FindAll(t => string.Equals(t.Plan, plan, StringComparison.OrdinalIgnoreCase)).ConvertAll(t => t.S.Cut)
                : null;
            // The choice is passed through the static fields set above, then the command runs in
            // the active drawing.
            Send("LSMAKESHEETS", "Make Their Files");
        }

        /// <summary>
        /// Runs a command in the active drawing. With no drawing open, it only asks for one.
        /// </summary>
        private void Send(string cmd, string what)
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null)
                {
                    Say("Open a drawing of " + (_p.Code ?? "the project") + " first: " + what + " runs in it.");
                    Foot();
                    return;
                }
                // The command is marked as queued before it is sent.
                QueuedCommand.Mark();
                // The leading control characters cancel any command in progress, and the trailing
                // space enters the command. The arguments ask AutoCAD to activate the document and
                // echo the command.
                doc.SendStringToExecute("\u0003\u0003_." + cmd + " ", true, false, true);
                Say(what + " · " + cmd);
            }
            catch (System.Exception ex)
            {
                Fault.Note("SheetsWindow.Send " + cmd, ex);
                Say(ex.Message);
                Foot();
            }
        }

        /// <summary>
        /// True when a sheet that needs no look has a next-letter choice other than "stay" or
        /// empty.
        /// </summary>
        private static bool ChosenUp(Tile t)
        {
            if (t == null || t.S == null || t.NeedsLook) return false;
            // An empty choice means no letter was chosen.
            string choice = NextLetters.Choice(t.S.Id, t.S.Rev);
            return choice.Length > 0 && choice != "stay";
        }

        // The issue takes the sheets that go out; else the picked ones; else every sheet that can go.
        private void Issue_Click(object sender, RoutedEventArgs e)
        {
            // Gathers the sheets for the issue. First come those that go out or have a chosen next
            // letter, less those marked "stay"; failing that, the picked sheets that need no look;
            // failing that, every sheet that needs no look. The gates are read again, the Issue
            // window runs, and a result clears the pick and reloads.
            if (_p == null) return;
            var sheets = new List<DbSheet>();
            foreach (Tile t in _tiles)
                if (SheetsHome.GoesOut(t, Own) || ChosenUp(t)) sheets.Add(t.S);
            // A "stay" choice keeps a sheet out even when it would go out.
            sheets.RemoveAll(s => NextLetters.Choice(s.Id, s.Rev) == "stay");
            // The fallbacks run only when the step before found nothing.
            if (sheets.Count == 0)
            {
                foreach (Tile t in _tiles)
                    if (!t.NeedsLook && _pick.Contains(t.S.Id)) sheets.Add(t.S);
            }
            // Every sheet needs a look, so nothing can go and only the footer repaints.
            if (sheets.Count == 0)
            {
                foreach (Tile t in _tiles)
                    if (!t.NeedsLook) sheets.Add(t.S);
            }
            if (sheets.Count == 0)
            {
                Foot();
                return;
            }
            // The gates are read just before the issue opens, so the window sees what blocks it
            // now.
            ReadGates();
            // The flag says whether the issue takes fewer sheets than the set holds.
            string done = IssueWindow.Run(this, _p, sheets, sheets.Count < _set.Count, _set.Count, _blocks, _cats, _counts);
            if (done == null)
            {
                Foot();
                return;
            }
            // A null result leaves the pick and the data as they were; a result clears the pick,
            // says what was done and reloads.
            _pick.Clear();
            Say(done);
            AfterChange();
        }

        // Whether the file is missing, asking the disk once per path until the next Load.
        private bool IsMissing(string path)
        {
            // FileNotFound decides from the path and the cached exists test; each path asks the
            // disk once until the next Load clears the cache.
            return SheetsHome.FileNotFound(path, p =>
            {
                bool there;
                if (!_exists.TryGetValue(p, out there))
                {
                    there = File.Exists(p);
                    _exists[p] = there;
                }
                return there;
            });
        }

        /// <summary>
        /// The drawing's last write time, or null when the path is empty, missing or unreadable.
        /// </summary>
        private DateTime? SavedOf(string path)
        {
            if (string.IsNullOrEmpty(path) || IsMissing(path)) return null;
            try { return File.GetLastWriteTime(path); }
            catch { return null; }
        }

        /// <summary>
        /// Closing runs OnClosed, which unhooks the events and marks the window closed.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
