/*
 * Shows symbol cards (blocks, hatches and line types) for picking one for an item, or, with no
 * item, for browsing libraries and adding symbols. The constructor gathers the symbols. Rebuild
 * turns each one into a Card in _all, with its holders and usage. Render filters _all by kind tab,
 * status tab and search text into tiles or rows registered in _hosts. Select then paints the pick
 * and fills the preview and buttons. Thumbnails decode on a background task after the first
 * render, while a timer renders queued ones; _loadGen stops stale loads. A pick lands in Chosen
 * before Hn.EndDialog is called with true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Presentation;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
public partial class SymbolPickerWindow : Window
    {
        /// <summary>The group label for symbols filed for this project only.</summary>
        public const string ThisProjects = "This Project's";

        // ── manager state ──
        private Category _mShelf;
        /// <summary>Set when the manager has asked for a hatch pick from the drawing; the
        /// window closes and the caller takes the pick.</summary>
        public bool WantsHatchFromDrawing { get; private set; }
        public bool WantsLineFromDrawing { get; private set; }
        /// <summary>Set when the manager has asked for a block pick from the drawing; the
        /// window closes and the caller files the pick on <see cref="AddTarget"/>.</summary>
        public bool WantsBlockFromDrawing { get; private set; }
        /// <summary>
        /// Called with a holder item's id by the preview's Open … Card button. The constructor sets
        /// it to DefaultCardDoor, and since it is a public field a caller can swap it after
        /// construction.
        /// </summary>
        public Action<string> OpenItemCard;
        /// <summary>The shelf a block picked from the drawing is filed on, set when the
        /// manager asks for such a pick.</summary>
        public Category AddTarget { get; private set; }

        /// <summary>
        /// The project's code context, loaded on first need by ProjectCodeOf. It stays null when
        /// loading threw, and then every holder label falls back to the item's name.
        /// </summary>
        private object _codeCtx;
        /// <summary>
        /// Set before the load is tried, so a load that throws is attempted once per window and not
        /// again for every card.
        /// </summary>
        private bool _codeCtxRead;
        /// <summary>
        /// The item being given a symbol; null puts the window in manager mode.
        /// </summary>
        private readonly BlockDef _plant;
        private readonly List<Category> _cats;
        /// <summary>
        /// A copy of the caller's list, so the hatch pool, this project's own symbols and reloaded
        /// symbols can be added without changing the list the caller holds.
        /// </summary>
        private readonly List<CategorySymbol> _symbols;
        /// <summary>
        /// Keys of items drawn on the project; with _presentKnown set, a holder counts as a user of
        /// a symbol only when its CountEngine key is in here.
        /// </summary>
        private readonly HashSet<string> _present;
        /// <summary>
        /// False when the caller passed no present names; then every holder counts, drawn or not.
        /// </summary>
        private readonly bool _presentKnown;
        /// <summary>
        /// Blocks-only pick: hatch cards are not built, hatch tabs and project-only hatches stay
        /// out, and CanBorrow turns line types away.
        /// </summary>
        private readonly bool _blocksOnly;
        /// <summary>
        /// When set, Rebuild builds only cards of this KindOf value and pins _kind to it, so the
        /// kind tabs cannot switch away.
        /// </summary>
        private string _onlyKind;
        /// <summary>
        /// Sibling categories an item may borrow block and line symbols from; also the source of
        /// the All Categories scope.
        /// </summary>
        private readonly List<Category> _borrowCats;
        /// <summary>
        /// The borrowable symbols of the shelf in _scope; while both are set, Rebuild shows these
        /// in place of _symbols.
        /// </summary>
        private List<CategorySymbol> _borrowed;
        /// <summary>
        /// True only while the constructor's first Rebuild runs, so a search-text change raised
        /// during setup does not render a second time.
        /// </summary>
        private bool _init;
        /// <summary>
        /// Milliseconds spent collecting holders, and below, checking thumbnail files; both are
        /// reset by each Rebuild and end up in the perf note.
        /// </summary>
        private long _msUsers;
        private long _msThumbCheck;
        /// <summary>
        /// Card count of the last Rebuild, reported as the perf item count.
        /// </summary>
        private int _cardCount;
        /// <summary>
        /// Set on the first ContentRendered; until then Rebuild does not start thumbnail decoding.
        /// </summary>
        private bool _shown;
        /// <summary>
        /// Load generation: each BeginLoadThumbs and the Closed handler bump it, and a background
        /// loop whose captured number no longer matches stops.
        /// </summary>
        private int _loadGen;
        /// <summary>
        /// Timer that drives PumpTick; null when not running.
        /// </summary>
        private DispatcherTimer _pump;
        /// <summary>
        /// Item mode: the borrowed shelf in view, or null for the item's own category.
        /// </summary>
        private Category _scope;
        /// <summary>
        /// Item mode: true when every borrow shelf is merged into one view; _scope is null then.
        /// </summary>
        private bool _scopeAll;
        /// <summary>
        /// The kind tab in view: "block", "hatch", "line", or null before Rebuild picks one.
        /// </summary>
        private string _kind;
        /// <summary>
        /// A hatch pattern name the window should open on, matched case-insensitively in Rebuild.
        /// </summary>
        private readonly string _selectPattern;
        private bool _listView;
        /// <summary>
        /// The selected card; Select unpaints its host before moving to another.
        /// </summary>
        private Card _sel;
        /// <summary>
        /// Symbol id to extra holder labels added to the ones Rebuild finds from items.
        /// </summary>
        private readonly Dictionary<string, List<string>> _claims;
        private bool _manage;
        /// <summary>
        /// Index into _libs of the library in view; manager mode only.
        /// </summary>
        private int _libIdx;

        /// <summary>
        /// Ids added in this session or handed in by the caller; their cards get the New badge, and
        /// PickNew selects the first.
        /// </summary>
        private readonly HashSet<string> _newIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The cards from the last Rebuild, block and line cards first, then hatch cards.
        /// </summary>
        private readonly List<Card> _all = new List<Card>();
        /// <summary>
        /// Status tab key: "" for All, "free", "taken" or "mine"; anything else passes every card.
        /// </summary>
        private string _filter = "";
        /// <summary>
        /// Names of folded groups, compared case-insensitively; kept across Rebuild and Render, so
        /// a group stays folded while the view changes.
        /// </summary>
        private readonly HashSet<string> _folded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The border drawn for each card in the current Render. It is cleared on every Render, so
        /// Select can paint only cards that are on screen.
        /// </summary>
        private readonly Dictionary<Card, Border> _hosts = new Dictionary<Card, Border>();

        /// <summary>The symbol the item is given once the window closes with a pick.</summary>
        public CategorySymbol Chosen { get; private set; }

        /// <summary>
        /// Builds the first view synchronously and defers thumbnail decoding to the first
        /// ContentRendered. A null plant means manager mode, and null presentNames makes every
        /// holder count. The mgr arguments restore the manager's library, shelf and new-symbol
        /// marks.
        /// </summary>
        public SymbolPickerWindow(BlockDef plant, List<Category> cats, List<CategorySymbol> symbols, HashSet<string> presentNames,
            List<Category> borrowCats = null, bool blocksOnly = false, Dictionary<string, List<string>> claims = null,
            string startKind = null, string selectPattern = null, string mgrLibraryId = null, string mgrShelfId = null,
            IEnumerable<string> mgrNewIds = null, string onlyKind = null)
        {
            _claims = claims;
            _kind = startKind;
            _selectPattern = selectPattern;
            _blocksOnly = blocksOnly;
            // Started before InitializeComponent so the timing covers the whole open; its Items
            // and Note are filled in and it is disposed at the end of the constructor.
            var perf = Perf.Watch("symbol picker open");
            // Must run before any step that touches named elements such as FootMsg, ScopeLabel or
            // ChoicesHost.
            InitializeComponent();
            _plant = plant;
            _cats = cats ?? new List<Category>();
            _symbols = new List<CategorySymbol>(symbols ?? new List<CategorySymbol>());
            _presentKnown = presentNames != null;
            // An empty case-insensitive set when none was given; _presentKnown keeps the
            // difference between none and empty.
            _present = presentNames ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _borrowCats = borrowCats;
            // Manager mode follows from the missing item alone.
            _manage = plant == null;

            // A Softscape item may also take a hatch from the shared pool.
            if (!_manage && !_blocksOnly && plant != null)
            {
                try
                {
                    var rootId = RootOfCategory(plant.CategoryId);
                    var root = rootId == null ? null : _cats.FirstOrDefault(c => c != null && c.Id == rootId);
                    if (root != null && string.Equals(root.Name, "Softscape", StringComparison.OrdinalIgnoreCase))
                    {
                        // Ids already listed, compared ordinally; Add returns false for one
                        // already there, so a pool hatch the caller also passed is not listed
                        // twice.
                        var have = new HashSet<string>(_symbols.Where(s => s != null && s.Id != null).Select(s => s.Id), StringComparer.Ordinal);
                        foreach (var h in Db.GetCategorySymbols(root.Id) ?? new List<CategorySymbol>())
                            if (h != null && h.IsHatch && h.Id != null && have.Add(h.Id))
                                _symbols.Add(h);
                        // _onlyKind is assigned only in this Softscape branch, from the argument
                        // when given, else from SuitePalette.PickerKind.
                        _onlyKind = onlyKind ?? SuitePalette.PickerKind(plant, _cats);
                        if (_onlyKind != null) _kind = _onlyKind;
                    }
                }
                catch (Exception e) { Fault.Note("SymbolPickerWindow — the hatch pool was not read; blocks only this time", e); }
            }

            // BuildLibraries must fill _libs before ManagerStart, which looks the library id up in
            // it.
            if (_manage)
            {
                BuildLibraries();
                ManagerStart(mgrLibraryId, mgrShelfId, mgrNewIds);
            }
            OpenItemCard = DefaultCardDoor;
            // Outside manager mode plant is not null, so plant.Name is safe here.
            Title = _manage ? "Symbol Manager" : PickTitle(_onlyKind, _blocksOnly, plant.Name);
            // Makes AutoCAD's main window the owner of this window; if the handle cannot be had,
            // the window opens unowned.
            try { new System.Windows.Interop.WindowInteropHelper(this).Owner = AcApp.MainWindow.Handle; }
            catch { }

            // No block symbol of its own: open on the first sibling shelf that has some.
            if (!_symbols.Any(s => !s.IsHatch) && _borrowCats != null && _onlyKind != "hatch")
            {
                foreach (var cat in _borrowCats)
                {
                    if (cat == null) continue;
                    try
                    {
                        // BorrowList keeps only symbols CanBorrow accepts, so a shelf holding only
                        // hatches counts as empty.
                        var list = BorrowList(cat.Id);
                        if (list.Count == 0) continue;
                        _scope = cat;
                        _borrowed = list;
                        break;
                    }
                    catch (Exception e) { Fault.Note("SymbolPickerWindow — a borrow shelf could not be read", e); }
                }
            }

            // Merged after the borrow check, so this project's own blocks do not stop the window
            // opening on a borrowed shelf.
            if (!_manage && plant != null) MergeJobOwn();

            // Rebuild builds the cards and selects one; UpdateButtons and PaintView then set the
            // footer and view toggle, and PickNew runs last because it looks its card up in _all.
            _init = true;
            Rebuild();
            _init = false;
            UpdateButtons();
            PaintView();
            PickNew();

            // The _shown guard makes sure decoding and the pump start once, even if the content is
            // rendered again.
            ContentRendered += delegate
            {
                if (_shown) return;
                _shown = true;
                BeginLoadThumbs();
                StartPump();
            };
            // Stopping the timer and bumping _loadGen makes a running decode loop quit at its next
            // card, and makes queued results skip their assignment.
            Closed += delegate
            {
                StopPump();
                _loadGen++;
            };

            // The perf record is filled from counters set during Rebuild, then closed.
            perf.Items = _cardCount;
            perf.Note = "users " + _msUsers + " ms · thumb-check " + _msThumbCheck + " ms · decode deferred past paint";
            perf.Dispose();
        }

        /// <summary>
        /// Manager mode: no item and no present names, so every holder counts; browseCats serve as
        /// the borrow list.
        /// </summary>
        public static SymbolPickerWindow Manager(List<Category> cats, List<CategorySymbol> symbols, List<Category> browseCats)
        {
            return new SymbolPickerWindow(null, cats, symbols, null, browseCats);
        }

        /// <summary>
        /// As above, but reopening on a given library and shelf with the given ids marked New.
        /// </summary>
        public static SymbolPickerWindow Manager(List<Category> cats, List<CategorySymbol> symbols, List<Category> browseCats,
            string libraryId, string shelfId, IEnumerable<string> newIds)
        {
            return new SymbolPickerWindow(null, cats, symbols, null, browseCats,
                mgrLibraryId: libraryId, mgrShelfId: shelfId, mgrNewIds: newIds);
        }

        /// <summary>
        /// Example: ("hatch", false, "Oak") gives "Pick a Hatch for Oak"; (null, true, "Oak") gives
        /// "Pick a Symbol for Oak"; (null, false, "Oak") gives "Pick a Symbol or a Hatch for Oak".
        /// </summary>
        internal static string PickTitle(string onlyKind, bool blocksOnly, string name)
        {
            var lead = onlyKind == "hatch" ? "Pick a Hatch for "
                : onlyKind == "block" || blocksOnly ? "Pick a Symbol for "
                : "Pick a Symbol or a Hatch for ";
            return lead + name;
        }

        /// <summary>The shared hatch pool (Softscape lib), for the native/.pat/drawing adds.</summary>
        private Category HatchPool()
        {
            // The first top-level category named Softscape, ignoring case; AddNative and AddPat do
            // nothing when none is found.
            foreach (var c in _cats)
                if (c != null && c.ParentId == null && string.Equals(c.Name, "Softscape", StringComparison.OrdinalIgnoreCase))
                    return c;
            return null;
        }

        /// <summary>The shelf an Add lands on. Manager: the one in view — no shelf, no pick.
        /// Item: the borrowed shelf in view, else the item's own category.</summary>
        private Category AskShelf()
        {
            // In manager mode a missing shelf also writes the reason into the footer, so callers
            // just return on null.
            if (_manage)
            {
                if (_mShelf == null && FootMsg != null)
                    FootMsg.Text = "Pick a shelf first — a new symbol is filed on the shelf in view.";
                return _mShelf;
            }
            // Item mode: the borrowed shelf in view wins; otherwise the item's own category, or
            // null when that id is not in _cats.
            return _scope ?? _cats.FirstOrDefault(c => _plant != null && c.Id == _plant.CategoryId);
        }

        /// <summary>
        /// Builds the Add menu for the kind tab in view. Hatches go to the shared pool, line types
        /// are refused, and block rows file onto the shelf from AskShelf.
        /// </summary>
        private void Add_Click(object sender, RoutedEventArgs e)
        {
            var m = new ContextMenu { Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
            if (_kind == "hatch")
            {
                // Native patterns and .pat imports work the same in both modes.
                Item(m, "AutoCAD Patterns…", "browse what AutoCAD ships", AddNative);
                Item(m, "From a .pat file…", "every pattern inside becomes a symbol", AddPat);
                if (_manage)
                    // The window closes; the caller takes the pick from the drawing.
                    Item(m, "From a hatch in the drawing", "takes its pattern, scale, angle and colour",
                        delegate { WantsHatchFromDrawing = true; Leave(); });
                else
                    Item(m, "From a Hatch in the Drawing", "takes its pattern, scale, angle and colour — this window steps aside and comes back", AddHatchFromDrawingHere);
            }
            else if (_kind == "line")
            {
                // The line tab has no add path, so no menu is opened.
                if (FootMsg != null) FootMsg.Text = "Line types are not added here.";
                return;
            }
            else
            {
                Item(m, "From a File…", "a DWG or DXF already drawn", AddFile);

                if (_manage)
                    // The window closes with the shelf in hand; the caller takes the pick from
                    // the drawing and files it there.
                    Item(m, "From the Drawing", "pick geometry in AutoCAD — the manager comes back on this shelf",
                        delegate {
                            // The shelf is checked before any flag is set, so a refused add leaves
                            // WantsBlockFromDrawing and AddTarget untouched.
                            var shelf = AskShelf();
                            if (shelf == null) return;   // FootMsg already says pick a shelf first
                            // AddTarget is set before the flag, so a caller that sees the flag
                            // also finds the shelf to file on.
                            AddTarget = shelf;
                            WantsBlockFromDrawing = true;
                            Leave(); });
                else
                    Item(m, "From the Drawing", "pick a block in AutoCAD — this window steps aside and comes back", AddFromDrawingHere);
            }
            DarkMenu.Apply(m, this);
            // In manager mode the menu anchors on PickBtn, because ManagerFoot collapses AddBtn
            // and turns PickBtn into the Add button.
            m.PlacementTarget = _manage ? PickBtn : AddBtn;
            m.IsOpen = true;
        }

        /// <summary>A two-line menu row: a title and a note under it.</summary>
        private void Item(ContextMenu m, string title, string note, Action act)
        {
            var sp = new StackPanel { Margin = new Thickness(2, 3, 2, 3) };
            sp.Children.Add(new TextBlock { Text = title, FontSize = 11.5, Foreground = B("HnInk") });
            sp.Children.Add(new TextBlock { Text = note, FontSize = 10.5, Foreground = B("HnInk3"), Margin = new Thickness(0, 1, 0, 0) });
            var it = new MenuItem { Header = sp };
            it.Click += delegate
            {
                try { act(); }
                catch (Exception er)
                {
                    Fault.Note("SymbolPickerWindow — " + title + " failed", er);
                    // A menu item that throws did nothing — say so, the way every other path does.
                    MessageBox.Show(this, title + " did not finish: " + er.Message, "Add a symbol", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            m.Items.Add(it);
        }

        /// <summary>Step aside / step back — no picked result, no window lost.</summary>
        private void Leave() { Hn.EndDialog(this, false); }

        /// <summary>
        /// A file pick lands on the shelf an Add lands on; every picked file is filed under
        /// the shelf's base name.
        /// </summary>
        private void AddFile()
        {
            // Returns on a missing shelf before any dialog is shown.
            var shelf = AskShelf();
            if (shelf == null) return;    // FootMsg already says pick a shelf first (manage mode)
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "AutoCAD files (*.dwg;*.dxf)|*.dwg;*.dxf", Multiselect = true,
                Title = "Pick plan symbol file(s) for " + shelf.Name
            };
            DialogStart.At(dlg, DialogStart.Library(LibraryHome.Kind.Symbols));
            // A cancelled or closed dialog adds nothing.
            if (!dlg.ShowDialog().GetValueOrDefault()) return;
            var baseName = SymbolIntake.CategoryBaseName(shelf);
            int n = 0;
            // n counts each picked file, including one for which FileAndAddSymbol returns no id,
            // so the message reports files picked.
            foreach (var f in dlg.FileNames)
            {
                var h = BlockHarvester.FromFile(f);
                var symId = SymbolIntake.FileAndAddSymbol(shelf, h, baseName);
                // Only a returned id is marked New.
                if (!string.IsNullOrEmpty(symId)) _newIds.Add(symId);
                n++;
            }
            // Reload reads that shelf's symbols again and appends those not yet listed, then
            // rebuilds. Example: two files give "2 symbols added to Shrubs — marked New."
            Reload(shelf.Id, n + (n == 1 ? " symbol" : " symbols") + " added to " + shelf.Name
                + " — marked New.");
        }

        /// <summary>
        /// Item mode: picks blocks from the drawing and files them for this project only, then
        /// selects the first one saved.
        /// </summary>
        private void AddFromDrawingHere()
        {
            var shelf = AskShelf();
            if (shelf == null) { if (FootMsg != null) FootMsg.Text = "This item has no shelf to file a symbol on."; return; }

            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) { if (FootMsg != null) FootMsg.Text = "No drawing is open to pick from."; return; }
            List<BlockHarvester.Harvest> picks;
            // The editor interaction is scoped by the using block, so the window comes back when
            // picking ends, even if harvesting throws.
            using (doc.Editor.StartUserInteraction(this))
                picks = BlockHarvester.FromBlocksInDrawing();
            var baseName = SymbolIntake.CategoryBaseName(shelf);
            string first = null; int saved = 0, failed = 0;
            foreach (var h in picks)
            {
                if (h == null) continue;
                // The block's own name stands unless it is a suite block or a look's name;
                // then the shelf's base name is used.
                var fileName = !string.IsNullOrEmpty(h.SuggestedName) && !h.SuiteDef
                    && !PresNames.IsLook(h.SuggestedName) ? h.SuggestedName : baseName;
                var symId = SymbolIntake.FileJobSymbol(shelf, h, fileName);
                // An empty id counts as a failure and is skipped, so one bad pick does not stop
                // the rest.
                if (string.IsNullOrEmpty(symId)) { failed++; continue; }
                _newIds.Add(symId);
                if (first == null) first = symId;
                saved++;
            }
            // Nothing saved: the message tells a failed copy apart from an empty pick.
            if (saved == 0)
            {
                if (FootMsg != null) FootMsg.Text = failed > 0
                    ? "It could not be copied into this project (is the project's file in reach?) — no symbol added."
                    : "Nothing was picked — no symbol added.";
                return;
            }
            // Job-only symbols come in through MergeJobOwn, not Reload, so the list is merged
            // first and then rebuilt before the new card is looked up.
            MergeJobOwn(); Rebuild();
            var card = _all.FirstOrDefault(c => c.Sym != null && c.Sym.Id == first);
            if (card != null) Select(card);
            if (FootMsg != null) FootMsg.Text = saved + (saved == 1 ? " symbol" : " symbols") + " filed for this project only, from the drawing — picked.";
        }

        private void AddNative()
        {
            // Returns without a word when there is no Softscape pool.
            var pool = HatchPool(); if (pool == null) return;
            var s = HatchPickWindow.AddFromAutoCad(this);
            if (s == null) return;
            // The message uses the symbol's name, or its pattern when the name is null.
            Reload(pool.Id, (s.Name ?? s.HatchPattern) + " added to your hatch library");
        }

        private void AddPat()
        {
            var pool = HatchPool(); if (pool == null) return;
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Hatch patterns (*.pat)|*.pat", Multiselect = true,
                Title = "Pick .pat file(s) — every pattern inside becomes a symbol" };
            DialogStart.At(dlg, DialogStart.Library(LibraryHome.Kind.Hatches));
            if (!dlg.ShowDialog().GetValueOrDefault()) return;
            // Names already in the pool, ignoring case, so imported patterns get numbered names
            // and do not clash.
            var used = PoolNames(pool);
            int n = 0;
            foreach (var f in dlg.FileNames)
                foreach (var p in HatchImporter.ParsePat(f))
                {
                    var file = HatchImporter.FilePattern(p);
                    // The unique name is the one shown, while p.Name is passed on as well.
                    var name = Unique(p.Name, used);
                    var id = Db.AddCategoryHatch(pool.Id, name, file, p.Name, 1.0, 0.0, "ByLayer", null);
                    // The swatch file name is made unique with a fresh Guid; the thumb is stored
                    // only when rendering returned a path.
                    var hth = ThumbnailService.RenderHatchSwatch(Db.Library.Symbol(id), "sym_" + Guid.NewGuid().ToString("N"));
                    if (hth != null) Db.SetCategorySymbolThumb(id, hth);
                    n++;
                }
            // n counts patterns across all chosen files.
            Reload(pool.Id, n + " pattern(s) imported");
        }

        /// <summary>
        /// Ids of the symbols filed for this project only that are listed here; they are
        /// grouped under <see cref="ThisProjects"/>.
        /// </summary>
        private readonly HashSet<string> _jobOwn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Lists this project's own symbols and records their ids in _jobOwn so Rebuild groups them
        /// under This Project's. Line types are skipped, hatches are skipped for a blocks-only
        /// pick, and a block is skipped when both roots are known and differ. Safe to call again:
        /// ids already listed are not inserted twice.
        /// </summary>
        private void MergeJobOwn()
        {
            try
            {
                var jobOwn = Db.GetJobOnlySymbols();
                if (jobOwn.Count == 0) return;
                // Manager mode has no item, so root is null and no block is skipped for its
                // library.
                var root = _plant == null ? null : RootOfCategory(_plant.CategoryId);
                var have = new HashSet<string>(_symbols.Where(s => s != null && s.Id != null).Select(s => s.Id), StringComparer.Ordinal);
                var insert = 0;
                foreach (var sym in jobOwn)
                {
                    if (sym == null || sym.Id == null || sym.IsLinear) continue;
                    var symRoot = sym.IsHatch ? null : RootOfCategory(sym.CategoryId);
                    // hatches stay out of a blocks-only pick; a block stays out of another library
                    bool skip = sym.IsHatch ? _blocksOnly
                        : (root != null && symRoot != null && symRoot != root);
                    if (skip) continue;
                    // The id is recorded even when the symbol was already listed, so a project
                    // symbol the caller passed is still grouped under This Project's.
                    _jobOwn.Add(sym.Id);
                    // Inserted at the front in the order read, counting from 0 on each call, so
                    // project symbols lead the list and keep their own order.
                    if (have.Add(sym.Id)) _symbols.Insert(insert++, sym);
                }
            }
            catch (Exception e) { Fault.Note("SymbolPickerWindow — this project's own symbols are not listed", e); }
        }

        /// <summary>A hatch picked from the drawing, filed for this project only and picked here.</summary>
        private void AddHatchFromDrawingHere()
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) { if (FootMsg != null) FootMsg.Text = "No drawing is open to pick from."; return; }
            HatchImporter.Captured c;
            // The window steps aside for the pick and comes back when the using block ends.
            using (doc.Editor.StartUserInteraction(this))
                c = HatchImporter.FromDrawing();
            if (c == null) { if (FootMsg != null) FootMsg.Text = "Nothing was picked — no hatch added."; return; }
            var pool = HatchPool();
            string say;
            // Filed against the pool's id when there is a pool, else the item's category, else
            // null; say carries any note from filing, and its text is used for a failure.
            var sym = JobHatches.File(c, pool != null ? pool.Id : _plant != null ? _plant.CategoryId : null, out say);
            if (sym == null) { if (FootMsg != null) FootMsg.Text = say ?? "The hatch could not be filed for this project."; return; }
            _newIds.Add(sym.Id);
            // As with drawn blocks, the new hatch arrives through MergeJobOwn, so merge first and
            // then rebuild before selecting it.
            MergeJobOwn(); Rebuild();
            var card = _all.FirstOrDefault(k => k.Sym != null && k.Sym.Id == sym.Id);
            if (card != null) Select(card);
            // Any note from filing is appended to the success message.
            if (FootMsg != null) FootMsg.Text = (sym.Name ?? c.Pattern) + " filed for this project only, from the drawing — picked."
                + (string.IsNullOrEmpty(say) ? "" : " " + say);
        }

        private HashSet<string> PoolNames(Category pool)
        {
            // Case-insensitive, matching how Unique tests names.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var syms = Db.GetCategorySymbols(pool.Id) ?? new List<CategorySymbol>();
            foreach (var s in syms) used.Add(s.Name);
            return used;
        }

        /// <summary>
        /// Example: want "Grass" with "Grass" and "Grass (2)" used gives "Grass (3)". The first
        /// suffix tried is 2, and an unused name comes back as it is.
        /// </summary>
        private static string Unique(string want, HashSet<string> used)
        {
            string n = want; int i = 2;
            while (used.Contains(n)) n = want + " (" + (i++) + ")";
            // The chosen name is added at once, so a later pattern in the same import does not
            // take it.
            used.Add(n);
            return n;
        }

        /// <summary>Reload the shown library's symbols after an add, pick the new one, repaint.</summary>
        private void Reload(string categoryId, string say)
        {
            // Only appends ids not already listed; symbols already shown are not refreshed, and a
            // read failure leaves the list as it was.
            try
            {
                var fresh = Db.GetCategorySymbols(categoryId);
                if (fresh != null)
                {
                    var have = new HashSet<string>(_symbols.Select(s => s.Id), StringComparer.Ordinal);
                    foreach (var s in fresh) if (s != null && s.Id != null && !have.Contains(s.Id)) _symbols.Add(s);
                }
            }
            catch (Exception e) { Fault.Note("SymbolPickerWindow — the new symbol is not listed yet", e); }
            // The message is written before Rebuild, whose Select and UpdateButtons may set the
            // footer again.
            if (!string.IsNullOrEmpty(say) && FootMsg != null) FootMsg.Text = say;
            Rebuild();
        }

        // ── manager: the library ⇄ shelf hierarchy (_mShelf is the picked category, field above) ──

        /// <summary>The browsable libraries, in a fixed order.
        /// A library is a category with no parent in the library tree.</summary>
        private readonly List<Category> _libs = new List<Category>();
        /// <summary>Shelf id → its parent's id, from the full category list.</summary>
        private readonly Dictionary<string, string> _rootOfShelf = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Fills _libs in the fixed order, taking the first top-level match per name and leaving
        /// out any name with no match. It then maps every child category to its direct parent.
        /// Failures leave whatever was built so far.
        /// </summary>
        private void BuildLibraries()
        {
            try
            {
                // Softscape · Hardscape · Lighting · Furniture — in that order, where they exist.
                foreach (var want in new[] { "Softscape", "Hardscape", "Lighting", "Furniture" })
                    foreach (var c in _cats)
                        if (c != null && c.ParentId == null
                            && string.Equals(c.Name, want, StringComparison.OrdinalIgnoreCase))
                        { _libs.Add(c); break; }
                // Only one level is recorded: a child's parent, not its library when the tree is
                // deeper.
                foreach (var c in _cats)
                    if (c != null && c.Id != null && c.ParentId != null)
                        _rootOfShelf[c.Id] = c.ParentId;
            }
            catch (Exception e) { Fault.Note("SymbolPickerWindow — the libraries were not read", e); }
        }

        /// <summary>A shelf's library (its parent); a library is its own.</summary>
        private string RootOf(string categoryId)
        {
            // Example: a shelf S under library L gives L; L itself is not in the map, so it gives
            // L back.
            if (string.IsNullOrEmpty(categoryId)) return null;
            string r;
            return _rootOfShelf.TryGetValue(categoryId, out r) ? r : categoryId;
        }

        /// <summary>Walks up the category tree (at most ten steps) to the top category.</summary>
        private string RootOfCategory(string categoryId)
        {
            // Example: A under B under C (no parent) returns C on the third step. An unknown id,
            // or a chain longer than ten steps, returns null.
            var id = categoryId;
            for (int step = 0; step < 10 && !string.IsNullOrEmpty(id); step++)
            {
                var cat = _cats.FirstOrDefault(x => x != null && x.Id == id);
                if (cat == null) return null;
                if (string.IsNullOrEmpty(cat.ParentId)) return cat.Id;
                id = cat.ParentId;
            }
            return null;
        }

        private void BuildLibraryBar()
        {
            // Cleared first, so outside manager mode or with fewer than two libraries the bar is
            // empty.
            if (LibHost == null) return;
            LibHost.Children.Clear();
            if (!_manage || _libs.Count < 2) return;
            for (int i = 0; i < _libs.Count; i++)
            {
                // Only the first tab has a left border, so neighbouring tabs share one edge.
                bool on = i == _libIdx;
                var tab = new Border
                {
                    Height = 22, Padding = new Thickness(11, 0, 11, 0),
                    Background = B(on ? "HnSel" : "HnSunken"), BorderBrush = B(on ? "HnSelEdge" : "HnEdge"),
                    BorderThickness = new Thickness(i == 0 ? 1 : 0, 1, 1, 1), Cursor = Cursors.Hand,
                    Child = new TextBlock
                    {
                        Text = _libs[i].Name, FontSize = 11,
                        FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal,
                        Foreground = on ? Brushes.White : B("HnInk2"), VerticalAlignment = VerticalAlignment.Center
                    }
                };
                // A copy of the loop counter, so each tab's handler keeps its own index rather
                // than the counter's final value.
                int idx = i;
                tab.MouseLeftButtonUp += delegate
                {
                    // Switching library resets the shelf to the new library's first, clears the
                    // kind, status filter and selection, then rebuilds.
                    if (_libIdx == idx) return;
                    _libIdx = idx;
                    _mShelf = MgrShelves().FirstOrDefault();
                    _kind = null;
                    _filter = "";
                    _sel = null;
                    Rebuild();
                };
                LibHost.Children.Add(tab);
            }
        }

        /// <summary>
        /// Returns true when it has set the scope strip for manager mode, which tells UpdateScope
        /// to skip the item-mode strip.
        /// </summary>
        private bool ManageScopeLabel()
        {
            if (!_manage || ScopeLabel == null) return false;
            if (_kind == "hatch")
            {
                // The hatch tab shows the shared pool; the count covers every hatch card built,
                // not just the visible ones, and the scope button is disabled.
                ScopeLabel.Text = "Shared Pool";
                if (ScopeCount != null) ScopeCount.Text = _all.Count(c => KindOf(c.Sym) == "hatch").ToString();
                if (ScopeBtn != null) ScopeBtn.IsEnabled = false;
            }
            else
            {
                ScopeLabel.Text = "Shelf  " + (_mShelf != null ? _mShelf.Name : "All Shelves");
                if (ScopeCount != null) ScopeCount.Text = _all.Count(c => KindOf(c.Sym) != "hatch").ToString();
                // The shelf menu opens only when the library has shelves.
                if (ScopeBtn != null) ScopeBtn.IsEnabled = MgrShelves().Count > 0;
            }
            // Also refreshes the footer buttons, since the label and the Add button both follow
            // the kind and shelf.
            ManagerFoot();
            return true;
        }

        public string ManagerLibraryId
        {
            // Null when there are no libraries; can be handed back to the Manager overload that
            // takes a library id.
            get { return _libs.Count > 0 && _libIdx < _libs.Count ? _libs[_libIdx].Id : null; }
        }

        public string ManagerShelfId
        {
            get { return _mShelf != null ? _mShelf.Id : null; }
        }

        private void ManagerStart(string libId, string shelfId, IEnumerable<string> newIds)
        {
            // Library and shelf are looked up by id, and a missing or unknown shelf falls back to
            // the library's first shelf.
            if (!_manage) return;
            if (!string.IsNullOrEmpty(libId))
                for (int i = 0; i < _libs.Count; i++)
                    if (_libs[i].Id == libId) { _libIdx = i; break; }
            if (!string.IsNullOrEmpty(shelfId))
                _mShelf = _cats.FirstOrDefault(c => c != null && c.Id == shelfId);
            if (_mShelf == null)
                _mShelf = MgrShelves().FirstOrDefault();
            if (newIds != null)
                foreach (var id in newIds)
                    if (!string.IsNullOrEmpty(id)) _newIds.Add(id);
        }

        /// <summary>The shelves of the library in view, by sort order then name.</summary>
        private List<Category> MgrShelves()
        {
            // Direct children of the library in view, ordered by Sort and then name ignoring case;
            // empty when there is no library.
            var root = _libs.Count > 0 && _libIdx < _libs.Count ? _libs[_libIdx] : null;
            if (root == null) return new List<Category>();
            return _cats.Where(c => c != null && string.Equals(c.ParentId, root.Id, StringComparison.Ordinal))
                .OrderBy(c => c.Sort)
                .ThenBy(c => c.Name ?? "", StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private void ManagerScopeMenu()
        {
            // All Shelves sets _mShelf to null, which makes ManagerFoot disable Add until a shelf
            // is chosen.
            var menu = new ContextMenu { PlacementTarget = ScopeBtn };
            var all = new MenuItem
            {
                Header = "All Shelves", IsCheckable = true, IsChecked = _mShelf == null,
                ToolTip = "Every shelf of this library at once — pick one to add to it."
            };
            all.Click += delegate { _mShelf = null; _sel = null; Rebuild(); };
            menu.Items.Add(all);
            menu.Items.Add(new Separator());
            foreach (var shelf in MgrShelves())
            {
                // Copied per iteration so each row's handler keeps its own shelf.
                var me = shelf;
                var it = new MenuItem
                {
                    Header = shelf.Name, IsCheckable = true, IsChecked = _mShelf != null && _mShelf.Id == shelf.Id,
                    ToolTip = "Show " + shelf.Name + "'s symbols; ＋ Add files new ones on it."
                };
                it.Click += delegate { _mShelf = me; _sel = null; Rebuild(); };
                menu.Items.Add(it);
            }
            DarkMenu.Apply(menu, this);
            menu.IsOpen = true;
        }

        private static void DefaultCardDoor(string blockId)
        {
            // Does nothing for an empty id or when PluginEntry.View is null; the item is found by
            // id among all blocks.
            if (string.IsNullOrEmpty(blockId) || PluginEntry.View == null) return;
            var item = Db.GetAllBlocks().FirstOrDefault(b => b != null && b.Id == blockId);
            if (item != null) PluginEntry.View.OpenLibraryCard(item, null);
        }

        private void PaintView()
        {
            if (ViewCards == null || ViewList == null) return;
            // The two view buttons are styled together, and only the one matching _listView is
            // lit.
            foreach (var v in new[] { new { Btn = ViewCards, On = !_listView }, new { Btn = ViewList, On = _listView } })
            {
                v.Btn.Background = B(v.On ? "HnSel" : "HnPanel");
                v.Btn.BorderBrush = B(v.On ? "HnSelEdge" : "HnEdge");
                v.Btn.Foreground = B(v.On ? "HnSelInk" : "HnInk2");
            }
        }

        /// <summary>Selects the first symbol just added, and says how many there were.</summary>
        private void PickNew()
        {
            // The first card in _all order whose id is new is selected, but the message counts
            // every id in _newIds, including any not shown.
            if (_newIds.Count == 0) return;
            var card = _all.FirstOrDefault(c => c.Sym != null && _newIds.Contains(c.Sym.Id ?? ""));
            if (card == null) return;
            Select(card);
            if (FootMsg != null)
                FootMsg.Text = _newIds.Count + (_newIds.Count == 1 ? " symbol" : " symbols") + " added"
                    + (_mShelf != null ? " to " + _mShelf.Name : "") + " — marked New.";
        }

        private void ManagerFoot()
        {
            // In manager mode PickBtn is the Add button, AddBtn is hidden and Cancel reads Close.
            if (!_manage) return;
            if (AddBtn != null) AddBtn.Visibility = Visibility.Collapsed;
            if (CancelBtn != null) CancelBtn.Content = "Close";
            if (PickBtn == null) return;
            if (_kind == "hatch")
            {
                PickBtn.Content = "＋ Add to the Pool…";
                PickBtn.IsEnabled = true;
                PickBtn.ToolTip = "Native patterns, a .pat file or a hatch in the drawing — into the shared pool.";
            }
            else if (_kind == "line")
            {
                PickBtn.Content = "＋ Add a Line Type…";
                PickBtn.IsEnabled = false;
                PickBtn.ToolTip = "Line types are not added here.";
            }
            else if (_mShelf == null)
            {
                PickBtn.Content = "＋ Add a Symbol…";
                PickBtn.IsEnabled = false;
                PickBtn.ToolTip = "Pick a shelf first — a new symbol is filed on the shelf in view.";
            }
            else
            {
                PickBtn.Content = "＋ Add to " + _mShelf.Name + "…";
                PickBtn.IsEnabled = true;
                PickBtn.ToolTip = "From a file or from the drawing — filed on " + _mShelf.Name + ".";
            }
            PickBtn.MinWidth = 150;
        }

        /// <summary>The stand-in shown where a card has no picture: a line type's swatch, else a glyph.</summary>
        private FrameworkElement LineSwatch(Card c, double scale)
        {
            // A card that is not a line type gets a glyph: 44 points in the preview (scale 5.5)
            // and 24 in a tile (scale 3).
            var sym = c != null ? c.Sym : null;
            if (sym == null || !sym.IsLinear)
                return new TextBlock
                {
                    Text = "◈", FontSize = scale > 4 ? 44 : 24, Foreground = B(scale > 4 ? "HnInk2" : "HnSelEdge"),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                };
            try
            {
                var pat = LineArt.Find(sym.LinearLinetype);
                if (pat != null)
                {
                    // Example: a tile at scale 3 draws a 90 × 33 swatch.
                    var art = LineArt.Swatch(pat, scale * 30, scale * 11);
                    art.HorizontalAlignment = HorizontalAlignment.Center;
                    art.VerticalAlignment = VerticalAlignment.Center;
                    return art;
                }
            }
            catch (Exception e) { Fault.Note("SymbolPickerWindow — a line type has no swatch", e); }
            // When no line pattern is found, a plain stroke is drawn. Example: width 0.5 at scale
            // 3 gives 3, kept between 1 and 6; width 0 gives scale × 0.6, so 1.8 in a tile.
            var line = new Line
            {
                X1 = 0, Y1 = 0, X2 = scale * 22, Y2 = 0, Stroke = B("HnInk2"),
                StrokeThickness = sym.LinearWidth > 0 ? Math.Max(1, Math.Min(6, sym.LinearWidth * scale * 2)) : scale * 0.6,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            return new Grid { Children = { line } };
        }

        /// <summary>The item's code on this project, or null; the project's codes are read once.</summary>
        private string ProjectCodeOf(string itemId)
        {
            // Null when there is no id or no context, or when resolving throws; the caller then
            // shows the item's name.
            if (string.IsNullOrEmpty(itemId)) return null;
            if (!_codeCtxRead)
            {
                _codeCtxRead = true;
                try { _codeCtx = CalloutPlacer.LoadCodeCtx(); }
                catch (Exception e) { Fault.Note("SymbolPickerWindow — the project's codes were not read; names stand alone", e); }
            }
            try { return _codeCtx == null ? null : CalloutPlacer.ResolveJobCode(_codeCtx, itemId, null); }
            catch { return null; }
        }

        private static string KindOf(CategorySymbol s)
        {
            // A null symbol counts as a block, and IsHatch wins over IsLinear.
            if (s == null) return "block";
            if (s.IsHatch) return "hatch";
            return s.IsLinear ? "line" : "block";
        }

        private bool CanBorrow(CategorySymbol s)
        {
            // Hatches are never borrowed, and line types only when the pick is not blocks-only.
            if (s == null || s.IsHatch) return false;
            if (_blocksOnly && s.IsLinear) return false;
            return true;
        }

        private List<CategorySymbol> BorrowList(string categoryId)
        {
            return Db.GetCategorySymbols(categoryId).Where(CanBorrow).ToList();
        }

        /// <summary>
        /// Rebuilds _all from the symbol list and current scope: it filters by library and shelf,
        /// adds borrowed symbols, finds each symbol's holders, builds the cards, settles the kind
        /// tab and picks a card to select.
        /// </summary>
        private void Rebuild()
        {
            _msUsers = 0;
            _msThumbCheck = 0;
            var watch = new Stopwatch();
            var blockCards = new List<Card>();
            var hatchCards = new List<Card>();
            // With a borrowed shelf in scope, the item's own symbols are dropped and only the
            // borrowed ones below are shown.
            var shown = _scope != null && _borrowed != null ? new List<CategorySymbol>() : new List<CategorySymbol>(_symbols);

            if (_manage && _libs.Count > 0)
            {
                // Falls back to the first library when _libIdx is out of range.
                var lib = _libs[_libIdx < _libs.Count ? _libIdx : 0];
                // Lighting and Furniture draw no areas, so the hatch pool stays out of them.
                bool areas = !string.Equals(lib.Name, "Lighting", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(lib.Name, "Furniture", StringComparison.OrdinalIgnoreCase);
                // Keeps hatches for libraries that take areas, and symbols whose category's parent
                // (or itself) is the library in view.
                shown = shown.Where(s => s != null && (areas && s.IsHatch
                    || string.Equals(RootOf(s.CategoryId), lib.Id, StringComparison.Ordinal))).ToList();
                // Picking a shelf narrows blocks to that shelf; hatches stay visible on every
                // shelf.
                if (_mShelf != null)
                    shown = shown.Where(s => s.IsHatch || string.Equals(s.CategoryId, _mShelf.Id, StringComparison.Ordinal)).ToList();
            }

            var borrowedIds = new HashSet<string>(StringComparer.Ordinal);
            // Borrowed symbols already shown are not added twice, and only those added are marked
            // Borrowed.
            if (_borrowed != null)
                foreach (var b in _borrowed)
                    if (!shown.Any(x => x.Id == b.Id)) { shown.Add(b); borrowedIds.Add(b.Id); }
            // All Categories merges every borrow shelf; a shelf that fails to read is skipped and
            // the rest still load.
            if (_scopeAll && _borrowCats != null)
            {
                foreach (var cat in _borrowCats)
                {
                    if (cat == null) continue;
                    try
                    {
                        foreach (var s in Db.GetCategorySymbols(cat.Id))
                            if (CanBorrow(s) && !shown.Any(x => x.Id == s.Id)) { shown.Add(s); borrowedIds.Add(s.Id); }
                    }
                    catch (Exception e) { Fault.Note("SymbolPickerWindow — " + cat.Name + " is not in the all-categories list", e); }
                }
            }

            var catNames = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var c in _cats)
                if (c != null && !string.IsNullOrEmpty(c.Id)) catNames[c.Id] = c.Name;

            // Either map may stay null on failure; then hatch use counts are 0 and user lists are
            // empty.
            Dictionary<string, int> patternUses = null;
            Dictionary<string, List<string>> patternUsers = null;
            try { patternUses = Db.HatchPatternUses(); }
            catch (Exception e) { Fault.Note("SymbolPickerWindow — the usage badges are not shown", e); }
            try { patternUsers = Db.HatchPatternUsers(); }
            catch (Exception e) { Fault.Note("SymbolPickerWindow — who uses a pattern is not known", e); }

            // Which items hold which symbol: the project's first when a project is open.
            watch.Restart();
            // Symbol id to the items holding it. With a project open, the project's items come
            // first, so the first holder shown prefers a project item.
            var holders = new Dictionary<string, List<BlockDef>>(StringComparer.Ordinal);
            foreach (var item in Db.GetCurrentProject() != null ? Db.BlocksJobFirst() : Db.Library.Blocks())
            {
                // Items with no symbol hold nothing.
                if (string.IsNullOrEmpty(item.SymbolId)) continue;
                List<BlockDef> list;
                if (!holders.TryGetValue(item.SymbolId, out list))
                {
                    list = new List<BlockDef>();
                    holders[item.SymbolId] = list;
                }
                list.Add(item);
            }
            _msUsers += watch.ElapsedMilliseconds;

            foreach (var sym in shown)
            {
                if (_blocksOnly && sym.IsHatch) continue;
                if (_onlyKind != null && KindOf(sym) != _onlyKind) continue;

                watch.Restart();
                // A cached thumbnail path is kept only when the file exists; decoding waits for
                // BeginLoadThumbs.
                var thumb = ThumbnailService.SymbolThumbCached(sym);
                bool hasThumb = thumb != null && File.Exists(thumb);
                _msThumbCheck += watch.ElapsedMilliseconds;

                var labels = new List<string>();
                var who = new List<string>();
                BlockDef firstHolder = null;
                watch.Restart();
                List<BlockDef> held;
                if (holders.TryGetValue(sym.Id, out held))
                {
                    foreach (var item in held)
                    {
                        // The item being edited does not count as a holder of any symbol.
                        if (_plant != null && item.Id == _plant.Id) continue;
                        // With present names known, items not drawn on the project are left out.
                        if (_presentKnown && !_present.Contains(CountEngine.KeyOf(item))) continue;
                        if (firstHolder == null) firstHolder = item;
                        var code = ProjectCodeOf(item.Id);
                        // A holder is labelled by its project code when it has one, else by its
                        // name; who gets the name with the code in brackets.
                        labels.Add(!string.IsNullOrEmpty(code) ? code : item.Name ?? "");
                        who.Add(item.Name + (string.IsNullOrEmpty(code) ? "" : "  (" + code + ")"));
                    }
                }
                List<string> claimed;
                if (_claims != null && _claims.TryGetValue(sym.Id, out claimed))
                    foreach (var claim in claimed)
                        if (!labels.Contains(claim)) { labels.Add(claim); who.Add(claim); }
                _msUsers += watch.ElapsedMilliseconds;

                // The card whose id equals the item's current symbol id, compared ordinally, is
                // the item's own.
                bool mine = _plant != null && !string.IsNullOrEmpty(_plant.SymbolId)
                    && string.Equals(sym.Id, _plant.SymbolId, StringComparison.Ordinal);
                // A block symbol held by another item is taken; a hatch may be shared.
                bool locked = labels.Count > 0 && !sym.IsHatch && !mine;

                int uses = 0;
                List<string> users = null;
                // Use counts come only for hatches, keyed by pattern name.
                if (sym.IsHatch && !string.IsNullOrEmpty(sym.HatchPattern))
                {
                    if (patternUses != null) patternUses.TryGetValue(sym.HatchPattern, out uses);
                    if (patternUsers != null) patternUsers.TryGetValue(sym.HatchPattern, out users);
                }

                // Example: labels T1 and Oak give "🔒 T1  Oak" on a locked card and "also: T1  Oak"
                // on a shared one. Group prefers This Project's, then Hatches, then the category
                // name, then Symbols.
                var card = new Card
                {
                    Sym = sym,
                    Name = sym.Name,
                    ThumbPath = hasThumb ? thumb : null,
                    Locked = locked,
                    Mine = mine,
                    Uses = uses,
                    Users = users ?? new List<string>(),
                    UsedBy = labels.Count == 0 || mine ? "" : (locked ? "🔒 " : "also: ") + string.Join("  ", labels.ToArray()),
                    UsedByWho = who.Count == 0 || mine ? "" : string.Join(", ", who.ToArray()),
                    UsedVis = labels.Count > 0 && !mine ? Visibility.Visible : Visibility.Collapsed,
                    Shared = !locked && labels.Count > 0 && !mine,
                    Borrowed = borrowedIds.Contains(sym.Id),
                    IsNew = _newIds.Contains(sym.Id ?? ""),
                    UsedById = mine || firstHolder == null ? null : firstHolder.Id,
                    UsedByName = mine || firstHolder == null ? null : firstHolder.Name,
                    Group = _jobOwn.Contains(sym.Id ?? "") ? ThisProjects
                        : sym.IsHatch ? "Hatches"
                        : sym.CategoryId != null && catNames.ContainsKey(sym.CategoryId) ? catNames[sym.CategoryId]
                        : "Symbols"
                };
                (sym.IsHatch ? hatchCards : blockCards).Add(card);
            }

            // Non-hatch cards first, so blocks and line types precede hatches in every view.
            _all.Clear();
            _all.AddRange(blockCards);
            _all.AddRange(hatchCards);
            _cardCount = _all.Count;

            // A pinned kind wins. Otherwise a kind with no cards falls back to block, then hatch,
            // then line. Example: _kind "line" with no line cards but some blocks becomes "block".
            if (_onlyKind != null)
                _kind = _onlyKind;
            else if (_kind == null || !_all.Exists(c => KindOf(c.Sym) == _kind))
                _kind = _all.Exists(c => KindOf(c.Sym) == "block") ? "block"
                    : _all.Exists(c => KindOf(c.Sym) == "hatch") ? "hatch"
                    : _all.Exists(c => KindOf(c.Sym) == "line") ? "line"
                    : "block";

            // Start on the asked-for pattern, else the item's own symbol, else the first free one.
            Card pick = null;
            var ownId = _plant == null ? null : _plant.SymbolId;
            // Among hatch cards with the asked-for pattern, the first wins unless a later one is
            // the item's own symbol, which then replaces it.
            if (!string.IsNullOrEmpty(_selectPattern))
                foreach (var c in _all)
                    if (c.Sym != null && c.Sym.IsHatch
                        && string.Equals(c.Sym.HatchPattern, _selectPattern, StringComparison.OrdinalIgnoreCase)
                        && (pick == null || string.Equals(c.Sym.Id, ownId, StringComparison.Ordinal)))
                        pick = c;
            // Then the item's current symbol, and last the first card that is not locked; pick may
            // stay null.
            if (pick == null && !string.IsNullOrEmpty(ownId))
                pick = _all.FirstOrDefault(c => c.Sym != null && string.Equals(c.Sym.Id, ownId, StringComparison.Ordinal));
            if (pick == null)
                pick = _all.FirstOrDefault(c => !c.Locked);

            // Render comes before Select, because Select can paint only cards already registered
            // in _hosts.
            Render();
            Select(pick);
            // Before the first render the ContentRendered handler starts decoding instead.
            if (_shown) BeginLoadThumbs();
        }

        private bool PassesFilter(Card c)
        {
            if (c == null) return false;
            // A card with no symbol passes the kind check.
            if (_kind != null && c.Sym != null && KindOf(c.Sym) != _kind) return false;
            switch (_filter)
            {
                // Free leaves out both locked cards and the item's own.
                case "free": return !c.Locked && !c.Mine;
                case "taken": return c.Locked;
                case "mine": return c.Mine;
                default: return true;
            }
        }

        /// <summary>
        /// Rebuilds the kind and status tabs from _all, ignoring the search text.
        /// </summary>
        private void BuildFilterBar()
        {
            if (FilterHost == null) return;
            FilterHost.Children.Clear();

            int blocks = 0, hatches = 0, lines = 0;
            foreach (var c in _all)
            {
                var kind = KindOf(c.Sym);
                if (kind == "hatch") hatches++;
                else if (kind == "line") lines++;
                else blocks++;
            }
            // Kinds that cannot be picked here are zeroed so their tabs do not appear.
            if (_blocksOnly) hatches = 0;
            if (_onlyKind == "block") hatches = 0;
            if (_onlyKind == "hatch") { blocks = 0; lines = 0; }

            // Hardscape and Lighting always offer the Lines tab in the manager.
            bool linesLib = false;
            // Example: the manager on Hardscape shows a Lines tab with a count of 0 even when no
            // line symbols exist.
            if (_manage && _libs.Count > 0 && _libIdx < _libs.Count)
            {
                var libName = _libs[_libIdx].Name ?? "";
                linesLib = string.Equals(libName, "Hardscape", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(libName, "Lighting", StringComparison.OrdinalIgnoreCase);
            }
            bool showLines = lines > 0 || linesLib;
            // Kind tabs and their divider appear only when at least two kinds would show.
            if ((blocks > 0 ? 1 : 0) + (hatches > 0 ? 1 : 0) + (showLines ? 1 : 0) > 1)
            {
                if (blocks > 0) FilterHost.Children.Add(KindTab("block", "▦  Symbols", blocks));
                if (hatches > 0) FilterHost.Children.Add(KindTab("hatch", "▨  Hatches", hatches));
                if (showLines) FilterHost.Children.Add(KindTab("line", "⟋  Lines", lines));
                FilterHost.Children.Add(new Border
                {
                    Width = 1, Height = 14, Background = B("HnEdge2"),
                    Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center
                });
            }

            // Status counts cover the kind in view only. A card is counted as mine before it is
            // counted as locked, and a card is never both.
            int all = 0, free = 0, taken = 0, mine = 0;
            foreach (var c in _all)
            {
                if (_kind != null && c.Sym != null && KindOf(c.Sym) != _kind) continue;
                all++;
                if (c.Mine) mine++;
                else if (c.Locked) taken++;
                else free++;
            }
            // All is always present; the other status tabs appear only when they have cards.
            FilterHost.Children.Add(Tab("", "All", all, null));
            if (free > 0) FilterHost.Children.Add(Tab("free", "Free", free, "HnOk"));
            if (taken > 0) FilterHost.Children.Add(Tab("taken", _manage ? "Given to an Item" : "Drawn on This Project", taken, "HnDelta"));
            if (mine > 0) FilterHost.Children.Add(Tab("mine", "Yours", mine, "HnOk"));
        }

        private UIElement KindTab(string kind, string label, int n)
        {
            bool on = string.Equals(_kind, kind, StringComparison.Ordinal);
            var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(new TextBlock
            {
                Text = label, FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                Foreground = on ? B("HnInk") : B("HnInk3"), VerticalAlignment = VerticalAlignment.Center
            });
            sp.Children.Add(Hn.Number(new TextBlock
            {
                Text = n.ToString(), FontSize = 10, Foreground = B("HnInkOff"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0)
            }));
            var tab = new Border
            {
                Padding = new Thickness(0, 0, 0, 2), Margin = new Thickness(0, 0, 16, 0), Background = Brushes.Transparent,
                BorderBrush = on ? B("HnSelEdge") : Brushes.Transparent, BorderThickness = new Thickness(0, 0, 0, 2),
                Cursor = Cursors.Hand, Child = sp
            };
            var key = kind;
            tab.MouseLeftButtonUp += delegate
            {
                // Clicking the active kind does nothing; otherwise the status filter is cleared
                // and the selection is kept, although it may not be visible in the new kind.
                if (string.Equals(_kind, key, StringComparison.Ordinal)) return;
                _kind = key;
                _filter = "";
                var keep = _sel;
                BuildFilterBar();
                Render();
                // Render rebuilt _hosts, so the kept card is painted again only if it is still on
                // screen.
                Select(keep);
            };
            return tab;
        }

        private UIElement Tab(string key, string label, int n, string dot)
        {
            // A null filter matches the All tab, whose key is "".
            bool on = string.Equals(_filter ?? "", key, StringComparison.Ordinal);
            var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            if (dot != null)
                sp.Children.Add(new Ellipse
                {
                    Width = 6, Height = 6, Fill = B(dot),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0)
                });
            sp.Children.Add(new TextBlock
            {
                Text = label, FontSize = 10.5, Foreground = on ? B("HnInk") : B("HnInk3"),
                VerticalAlignment = VerticalAlignment.Center
            });
            sp.Children.Add(Hn.Number(new TextBlock
            {
                Text = n.ToString(), FontSize = 10, Foreground = B("HnInkOff"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0)
            }));
            var tab = new Border
            {
                Padding = new Thickness(0, 0, 0, 2), Margin = new Thickness(0, 0, 16, 0), Background = Brushes.Transparent,
                BorderBrush = on ? B("HnSelEdge") : Brushes.Transparent, BorderThickness = new Thickness(0, 0, 0, 2),
                Cursor = Cursors.Hand, Child = sp
            };
            var filter = key;
            tab.MouseLeftButtonUp += delegate
            {
                // Changing the status tab keeps the kind and the selection.
                _filter = filter;
                var keep = _sel;
                Render();
                Select(keep);
            };
            return tab;
        }

        private void Render()
        {
            if (ChoicesHost == null) return;
            // A non-zero scroll offset is restored at Loaded priority, after the new content has
            // been laid out.
            double keepScroll = ChoicesScroll == null ? 0 : ChoicesScroll.VerticalOffset;
            if (keepScroll > 0)
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { ChoicesScroll.ScrollToVerticalOffset(keepScroll); }
                    catch { }
                }), DispatcherPriority.Loaded);
            ChoicesHost.Children.Clear();
            _hosts.Clear();

            // Search matches the card name or a hatch's pattern name, ignoring case.
            var query = (SearchBox != null ? SearchBox.Text ?? "" : "").Trim();
            var visible = new List<Card>();
            foreach (var c in _all)
            {
                if (query.Length > 0
                    && (c.Name ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0
                    && (c.Sym == null || (c.Sym.HatchPattern ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0))
                    continue;
                // The kind and status filter apply after the search.
                if (PassesFilter(c)) visible.Add(c);
            }
            // Tabs and library bar are rebuilt on every render, so their counts and highlights
            // follow the state.
            BuildFilterBar();
            BuildLibraryBar();

            if (visible.Count == 0)
            {
                EmptyText.Visibility = Visibility.Visible;
                // An empty _all and an empty match get different messages.
                EmptyText.Text = _all.Count == 0
                    ? "Nothing in this category yet.\n＋ Add a Symbol… registers one."
                    : "Nothing matches \"" + query + "\".";
                UpdateScope(0);
                return;
            }
            EmptyText.Visibility = Visibility.Collapsed;
            UpdateScope(visible.Count);

            var order = new List<string>();
            var groups = new Dictionary<string, List<Card>>(StringComparer.Ordinal);
            // Groups keep the order in which they first appear among the visible cards.
            foreach (var c in visible)
            {
                var g = c.Group ?? "";
                List<Card> list;
                if (!groups.TryGetValue(g, out list))
                {
                    list = new List<Card>();
                    groups[g] = list;
                    order.Add(g);
                }
                list.Add(c);
            }
            // With one group there is no header, and folding is ignored.
            bool headed = order.Count > 1;
            foreach (var g in order)
            {
                var list = groups[g];
                if (headed) ChoicesHost.Children.Add(GroupHeader(g, list.Count));
                if (!headed || !_folded.Contains(g))
                    ChoicesHost.Children.Add(_listView ? ListBody(list) : CardBody(list));
            }
        }

        /// <summary>A group's header strip; a click folds or unfolds the group.</summary>
        private Border GroupHeader(string name, int n)
        {
            // The header shows the name in upper case and the count of cards visible in the group.
            bool folded = _folded.Contains(name);
            var dock = new DockPanel { Height = 22 };
            dock.Children.Add(new TextBlock
            {
                Text = folded ? "▶" : "▼", FontSize = 8, Width = 14, Foreground = B("HnInk3"),
                VerticalAlignment = VerticalAlignment.Center
            });
            var count = Hn.Number(new TextBlock
            {
                Text = n.ToString(), FontSize = 9.5, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center
            });
            DockPanel.SetDock(count, Dock.Right);
            dock.Children.Add(count);
            dock.Children.Add(new TextBlock
            {
                Text = (name ?? "").ToUpperInvariant(), FontSize = 9.5, Foreground = B("HnInk2"),
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
            });
            var strip = new Border
            {
                Background = B("HnStrip"), BorderBrush = B("HnEdge"), BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(10, 0, 10, 0), Cursor = Cursors.Hand, Child = dock
            };
            var key = name;
            strip.MouseLeftButtonUp += delegate
            {
                // Remove returns false when the group was not folded, so one click toggles it.
                if (!_folded.Remove(key)) _folded.Add(key);
                Render();
            };
            return strip;
        }

        private UIElement CardBody(List<Card> list)
        {
            var wrap = new WrapPanel { Margin = new Thickness(7) };
            foreach (var c in list) wrap.Children.Add(Tile(c));
            return wrap;
        }

        private UIElement Tile(Card c)
        {
            // Picture and glyph are both bound to the card, so a thumbnail decoded later swaps in
            // without rebuilding the tile.
            var shot = new Grid { Height = 78, Background = B("HnShot"), Margin = new Thickness(0, 0, 0, 4) };
            shot.Children.Add(new Border { BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1) });
            bool hatch = c.Sym != null && c.Sym.IsHatch;
            // Hatch swatches fill their box; blocks fit inside with a margin.
            var img = new Image
            {
                Stretch = hatch ? Stretch.UniformToFill : Stretch.Uniform,
                Margin = new Thickness(hatch ? 0 : 5)
            };
            img.SetBinding(Image.SourceProperty, new Binding("Thumb") { Source = c });
            img.SetBinding(UIElement.VisibilityProperty, new Binding("ThumbVis") { Source = c });
            shot.Children.Add(img);
            var glyph = LineSwatch(c, 3);
            glyph.SetBinding(UIElement.VisibilityProperty, new Binding("GlyphVis") { Source = c });
            shot.Children.Add(glyph);
            if (c.Mine)
                shot.Children.Add(new TextBlock
                {
                    Text = "✓", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = B("HnOk"),
                    HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(4, 2, 0, 0)
                });
            if (c.Locked)
                shot.Children.Add(new TextBlock
                {
                    Text = "🔒", FontSize = 9, Foreground = B("HnDelta"),
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 2, 4, 0)
                });
            // The badge reads New for new symbols, otherwise the hatch use count.
            if (c.Uses > 0 || c.IsNew)
                shot.Children.Add(new Border
                {
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 3, 3, 0), Padding = new Thickness(5, 0, 5, 0), CornerRadius = new CornerRadius(8),
                    Background = new SolidColorBrush(Color.FromArgb(204, 31, 31, 31)),
                    Child = new TextBlock { Text = c.UsesText, FontSize = 9.5, Foreground = B("HnAmber") }
                });

            var stack = new StackPanel();
            stack.Children.Add(shot);
            stack.Children.Add(new TextBlock
            {
                Text = c.Name, FontSize = 10, Foreground = B("HnInk2"),
                TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
            });
            // Locked tiles are dimmed and their tooltip names the holder; selection painting uses
            // this border's background and edge.
            var tile = new Border
            {
                Width = hatch ? 132 : 112, Margin = new Thickness(4), Padding = new Thickness(5),
                Background = B("HnKeyCell"), BorderBrush = Brushes.Transparent, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2), Cursor = Cursors.Hand, Opacity = c.Locked ? 0.5 : 1.0,
                Child = stack, Tag = c,
                ToolTip = c.Locked
                    ? "Taken by " + (string.IsNullOrEmpty(c.UsedByWho) ? c.UsedBy : c.UsedByWho)
                        + "\n\nA block symbol is one item's identity in the drawing, so two items cannot share it. Free it on that item's card, or pick another."
                    : c.Name
            };
            // Registers the tile in _hosts and hooks up click and double-click.
            Wire(tile, c);
            return tile;
        }

        /// <summary>
        /// Each row shows a thumbnail, the name and a status: yours, the holder label, a use count,
        /// or free.
        /// </summary>
        private UIElement ListBody(List<Card> list)
        {
            var rows = new StackPanel();
            foreach (var c in list)
            {
                var row = new Grid { Height = 26 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(128) });

                var thumbBox = new Grid { Width = 22, Height = 22, Background = B("HnShot") };
                var img = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(2) };
                img.SetBinding(Image.SourceProperty, new Binding("Thumb") { Source = c });
                thumbBox.Children.Add(img);
                Grid.SetColumn(thumbBox, 0);
                row.Children.Add(thumbBox);

                var name = new TextBlock
                {
                    Text = c.Name, FontSize = 11.5, Foreground = B("HnInk"),
                    VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(name, 1);
                row.Children.Add(name);

                var status = new TextBlock
                {
                    Text = c.Mine ? "✓ yours" : c.Locked ? c.UsedBy : c.Shared ? c.UsedBy : c.Uses > 0 ? c.UsesText : "free",
                    FontSize = 10,
                    Foreground = c.Mine ? B("HnOk") : c.Locked ? B("HnDelta") : c.Shared ? B("HnAmber") : B("HnInk3"),
                    TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(status, 2);
                row.Children.Add(status);

                var host = new Border
                {
                    Padding = new Thickness(10, 0, 10, 0), Background = Brushes.Transparent, BorderBrush = Brushes.Transparent,
                    BorderThickness = new Thickness(0, 0, 0, 1), Cursor = Cursors.Hand, Opacity = c.Locked ? 0.62 : 1.0,
                    Child = row, Tag = c
                };
                Wire(host, c);
                rows.Children.Add(host);
            }
            return rows;
        }

        /// <summary>A click selects; a double click picks (not in the manager).</summary>
        private void Wire(Border host, Card c)
        {
            // Registering here lets Select find the border drawn for a card.
            _hosts[c] = host;
            host.MouseLeftButtonUp += delegate { Select(c); };
            // The double click is read on button down with ClickCount 2. In manager mode it only
            // selects; Confirm refuses locked cards.
            host.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ClickCount != 2) return;
                Select(c);
                if (!_manage) Confirm();
            };
        }

        private void Select(Card c)
        {
            // Null is allowed and clears the selection; the preview then asks for a pick.
            if (_sel != null && _hosts.ContainsKey(_sel)) Paint(_hosts[_sel], _sel, false);
            _sel = c;
            if (c != null && _hosts.ContainsKey(c))
            {
                Paint(_hosts[c], c, true);
                // Scrolling the new pick into view may fail before layout, and that is ignored.
                try { _hosts[c].BringIntoView(); }
                catch { }
            }
            BuildPreview();
            UpdateButtons();
        }

        private void Paint(Border host, Card c, bool on)
        {
            if (host == null) return;
            // Unselected tiles go back to their cell colour and list rows to transparent.
            host.Background = on ? B("HnSel") : _listView ? Brushes.Transparent : B("HnKeyCell");
            host.BorderBrush = on ? B("HnSelEdge") : Brushes.Transparent;
        }

        private Card Sel() { return _sel; }

        private void BuildPreview()
        {
            // Rebuilt from scratch on every selection change.
            if (PreviewHost == null) return;
            PreviewHost.Children.Clear();
            var c = _sel;
            if (c == null)
            {
                PreviewHost.Children.Add(new TextBlock
                {
                    Text = "Pick a symbol to see it here.", FontSize = 11.5, Foreground = B("HnInk3"),
                    TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 40, 0, 0)
                });
                return;
            }

            // Replacing the item's current symbol: show the swap and how many placed ones redraw.
            var current = CurrentSymbol();
            // A swap strip appears only when the item already has a symbol and the selected card
            // is a different one.
            if (current != null && c.Sym != null && !string.Equals(current.Id, c.Sym.Id, StringComparison.Ordinal))
            {
                int placed = PlacedCount();
                var swap = new StackPanel { Orientation = Orientation.Horizontal };
                swap.Children.Add(MiniSwatch(current, false));
                swap.Children.Add(new TextBlock
                {
                    Text = "➜", FontSize = 13, Foreground = B("HnSelEdge"),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(7, 0, 7, 0)
                });
                swap.Children.Add(MiniSwatch(c.Sym, true));
                var words = new StackPanel { Margin = new Thickness(9, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                words.Children.Add(new TextBlock
                {
                    Text = "Replacing " + (current.Name ?? "").ToUpperInvariant(), FontSize = 8.5, Foreground = B("HnInk3"),
                    TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 150
                });
                words.Children.Add(new TextBlock
                {
                    Text = placed > 0 ? placed + " placed redraw" : "nothing placed yet", FontSize = 11,
                    Foreground = placed > 0 ? B("HnAmber") : B("HnInk3")
                });
                swap.Children.Add(words);
                PreviewHost.Children.Add(new Border
                {
                    Background = B("HnStrip"), BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(2), Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 10),
                    Child = swap
                });
            }

            var shot = new Grid { Height = 220, Background = B("HnShot"), Margin = new Thickness(0, 0, 0, 12) };
            shot.Children.Add(new Border { BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1) });
            var img = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(14) };
            img.SetBinding(Image.SourceProperty, new Binding("Thumb") { Source = c });
            img.SetBinding(UIElement.VisibilityProperty, new Binding("ThumbVis") { Source = c });
            shot.Children.Add(img);
            var glyph = LineSwatch(c, 5.5);
            glyph.SetBinding(UIElement.VisibilityProperty, new Binding("GlyphVis") { Source = c });
            shot.Children.Add(glyph);
            var tools = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 6, 6, 0)
            };
            tools.Children.Add(Tool("⟳", "Re-render this symbol's thumbnail", Refresh));
            // Refresh is always offered; opening the drawing only for a non-hatch with a source
            // path.
            if (!c.Sym.IsHatch && !string.IsNullOrEmpty(c.Sym.SourceRelPath))
                tools.Children.Add(Tool("▤", "Open the symbol's drawing in AutoCAD", OpenDwg));
            shot.Children.Add(tools);
            PreviewHost.Children.Add(shot);

            PreviewHost.Children.Add(new TextBlock { Text = c.Name, FontSize = 14, Foreground = B("HnInk"), TextWrapping = TextWrapping.Wrap });

            string tag;
            Brush tone;
            if (c.Mine) { tag = "✓  yours"; tone = B("HnOk"); }
            else if (c.Locked)
            {
                // Without a who list, the lock prefix is stripped from UsedBy so it is not shown
                // twice.
                tag = "🔒  " + (string.IsNullOrEmpty(c.UsedByWho) ? c.UsedBy.Replace("🔒 ", "") : c.UsedByWho);
                tone = B("HnDelta");
            }
            else if (c.Shared) { tag = c.UsedBy; tone = B("HnAmber"); }
            else { tag = "free"; tone = B("HnInk3"); }
            PreviewHost.Children.Add(new Border
            {
                Margin = new Thickness(0, 7, 0, 0), Padding = new Thickness(9, 2, 9, 2), CornerRadius = new CornerRadius(10),
                HorizontalAlignment = HorizontalAlignment.Left, BorderBrush = tone, BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = tag, FontSize = 10.5, Foreground = tone,
                    TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 210
                }
            });

            // The button appears only for a locked card with a known holder id.
            if (c.Locked && !string.IsNullOrEmpty(c.UsedById) && OpenItemCard != null)
            {
                var holder = c.UsedById;
                var open = Hn.BtnSmall(this,
                    "Open " + (string.IsNullOrEmpty(c.UsedByName) ? "Its" : c.UsedByName + "'s") + " Card",
                    () =>
                    {
                        try { OpenItemCard(holder); }
                        catch (Exception e) { Fault.Note("SymbolPickerWindow — the holder's card did not open", e); }
                    });
                open.HorizontalAlignment = HorizontalAlignment.Left;
                open.Margin = new Thickness(0, 6, 0, 0);
                open.ToolTip = "The card of the item this symbol is given to.";
                PreviewHost.Children.Add(open);
            }

            var facts = new Grid { Margin = new Thickness(0, 13, 0, 0) };
            facts.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            facts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Fact(facts, "Category", c.Group);
            // Hatch beats line type, and line type beats dynamic block.
            Fact(facts, "Kind", c.Sym.IsHatch ? "hatch" : c.Sym.IsLinear ? "line type" : c.Sym.IsDynamic ? "dynamic block" : "block");
            if (c.Sym.IsHatch) Fact(facts, "Pattern", c.Sym.HatchPattern);
            else Fact(facts, "Units", c.Sym.Units);
            // Hatches always show a use line; blocks show one only with a count above 0.
            if (c.Sym.IsHatch)
                Fact(facts, "Used by", c.Uses == 0 ? "free — nothing else on this project" : c.Uses + " on this project",
                    c.Uses == 0 ? "HnOk" : "HnAmber");
            else if (c.Uses > 0)
                Fact(facts, "Used by", c.Uses + " slot" + (c.Uses == 1 ? "" : "s") + " on this project");
            // A borrowed card's Group is its category name, shown as where it came from.
            if (c.Borrowed) Fact(facts, "Borrowed", "from " + c.Group);
            PreviewHost.Children.Add(new Border { BorderBrush = B("HnEdge"), BorderThickness = new Thickness(0, 1, 0, 0), Child = facts });

            // Lists who uses the hatch pattern, one line each.
            foreach (var user in c.Users)
                PreviewHost.Children.Add(new TextBlock
                {
                    Text = "·  " + user, FontSize = 10.5, Foreground = B("HnInk2"),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 2, 0, 0)
                });
            if (c.Users.Count > 0)
                PreviewHost.Children.Add(new TextBlock
                {
                    Text = "Sharing a hatch is normal — this only tells you who.", FontSize = 10, Foreground = B("HnInk3"),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0)
                });
        }

        private void Fact(Grid g, string k, string v)
        {
            Fact(g, k, v, null);
        }

        /// <summary>One label/value row of the facts grid; an empty value adds no row.</summary>
        private void Fact(Grid g, string k, string v, string tone)
        {
            // An empty value adds no row; each row goes below the rows already in the grid.
            if (string.IsNullOrEmpty(v)) return;
            int row = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var key = new TextBlock { Text = k, FontSize = 11, Foreground = B("HnInk3"), Margin = new Thickness(0, 3, 14, 0) };
            Grid.SetRow(key, row);
            Grid.SetColumn(key, 0);
            g.Children.Add(key);
            var value = new TextBlock
            {
                Text = v, FontSize = 11, Foreground = B(tone ?? "HnInk2"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0)
            };
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 1);
            g.Children.Add(value);
        }

        private Border Tool(string glyph, string tip, Action act)
        {
            var tool = new Border
            {
                Width = 23, Height = 23, Margin = new Thickness(4, 0, 0, 0), CornerRadius = new CornerRadius(2),
                Background = B("HnPanel"), BorderBrush = B("HnEdge2"), BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand, ToolTip = tip
            };
            tool.Child = new TextBlock
            {
                Text = glyph, FontSize = 12, Foreground = B("HnInk2"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            // The action runs on button up.
            tool.MouseLeftButtonUp += delegate { act(); };
            return tool;
        }

        private Brush B(string key)
        {
            // FindResource throws when the key is missing, so every brush key used must be
            // defined.
            return (Brush)FindResource(key);
        }

        /// <summary>The item's symbol as it stands now: the card marked its own, else read by id.</summary>
        private CategorySymbol CurrentSymbol()
        {
            // The card marked Mine is used first, so a listed own symbol needs no lookup.
            foreach (var c in _all)
                if (c.Mine) return c.Sym;
            if (_plant == null || string.IsNullOrEmpty(_plant.SymbolId)) return null;
            try { return Db.GetCategorySymbol(_plant.SymbolId); }
            catch (Exception e)
            {
                Fault.Note("SymbolPickerWindow — the current symbol is not known", e);
                return null;
            }
        }

        /// <summary>How many of the item are placed on this project.</summary>
        private int PlacedCount()
        {
            // Counts only registered bill rows matching the item. Example: rows with Qty 3 and Qty
            // 0 give 3 + 1 = 4, since a non-positive quantity counts as one.
            int n = 0;
            try
            {
                if (_plant == null) return 0;
                var rows = JobCount.BillRows();
                if (rows == null) return 0;
                foreach (var row in rows)
                    if (row != null && row.Registered && CountEngine.RowIs(row, _plant))
                        n += row.Qty > 0 ? row.Qty : 1;
            }
            catch (Exception e) { Fault.Note("SymbolPickerWindow — the placed count is not known", e); }
            return n;
        }

        private UIElement MiniSwatch(CategorySymbol s, bool isNew)
        {
            // Decoded at once at 64 pixels, not through the background loader.
            var box = new Grid { Width = 30, Height = 30, Background = B("HnShot") };
            box.Children.Add(new Border { BorderBrush = isNew ? B("HnSelEdge") : B("HnEdge"), BorderThickness = new Thickness(1) });
            try
            {
                var path = ThumbnailService.SymbolThumbCached(s);
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    var pic = ImageCache.Get(path, 64);
                    if (pic != null)
                        box.Children.Add(new Image { Source = pic, Stretch = Stretch.Uniform, Margin = new Thickness(3) });
                }
            }
            catch (Exception e) { Fault.Note("SymbolPickerWindow — a swap swatch has no picture", e); }
            return box;
        }

        private void UpdateScope(int n)
        {
            if (ScopeLabel == null) return;
            // Manager mode sets its own strip and returns.
            if (ManageScopeLabel())
            {
                return;
            }
            // Item mode: the label follows the scope, and the count is the number of visible
            // cards.
            ScopeLabel.Text = _scopeAll ? "All Categories" : _scope == null ? OwnCatName() : _scope.Name;
            ScopeCount.Text = n.ToString();
            if (ScopeBtn != null) ScopeBtn.IsEnabled = _borrowCats != null && _borrowCats.Count > 0;
        }

        private string OwnCatName()
        {
            // Falls back to "this category" when there is no item or its category is not listed.
            if (_plant == null) return "this category";
            foreach (var c in _cats)
                if (c.Id == _plant.CategoryId) return c.Name;
            return "this category";
        }

        /// <summary>
        /// Opens the scope menu: manager mode shows shelves, item mode shows own, all, and each
        /// borrow shelf.
        /// </summary>
        private void Scope_Click(object sender, RoutedEventArgs e)
        {
            if (_manage) { ManagerScopeMenu(); return; }
            var menu = new ContextMenu { PlacementTarget = ScopeBtn };
            var own = new MenuItem
            {
                Header = OwnCatName() + "  ·  its own", IsCheckable = true, IsChecked = _scope == null && !_scopeAll,
                ToolTip = "The symbols this item's own category holds."
            };
            // Going back to the own category clears both the borrowed shelf and the merged view.
            own.Click += delegate { _scope = null; _scopeAll = false; _borrowed = null; Rebuild(); };
            menu.Items.Add(own);

            if (_borrowCats != null && _borrowCats.Count > 0)
            {
                var all = new MenuItem
                {
                    Header = "All Categories", IsCheckable = true, IsChecked = _scopeAll,
                    ToolTip = "Every category under this library, at once — grouped by category. Still one library: borrowing never crosses."
                };
                all.Click += delegate { _scope = null; _scopeAll = true; _borrowed = null; Rebuild(); };
                menu.Items.Add(all);
                menu.Items.Add(new Separator());
                menu.Items.Add(new MenuItem { Header = "Borrow From — Same Library Only", IsEnabled = false });
                foreach (var cat in _borrowCats)
                {
                    var me = cat;
                    int count;
                    // A shelf that cannot be counted counts as empty, and empty shelves are left
                    // out.
                    try { count = BorrowList(me.Id).Count; }
                    catch { count = 0; }
                    if (count == 0) continue;
                    var it = new MenuItem
                    {
                        Header = cat.Name, InputGestureText = count.ToString(), IsCheckable = true,
                        IsChecked = _scope != null && _scope.Id == cat.Id,
                        ToolTip = "Take a symbol from " + cat.Name + ". Borrowing never crosses into another library."
                    };
                    it.Click += delegate
                    {
                        // The borrow list is read again when chosen, so it reflects the current
                        // state.
                        _scope = me;
                        _scopeAll = false;
                        _borrowed = BorrowList(me.Id);
                        Rebuild();
                    };
                    menu.Items.Add(it);
                }
            }
            menu.IsOpen = true;
        }

        private void Search_Changed(object sender, TextChangedEventArgs e)
        {
            // The hint shows only while the box is empty.
            if (SearchHint != null)
                SearchHint.Visibility = string.IsNullOrEmpty(SearchBox == null ? null : SearchBox.Text)
                    ? Visibility.Visible : Visibility.Collapsed;
            // During the constructor's setup, no render is triggered.
            if (_init) return;
            Render();
            Select(_sel);
        }

        private void View_Click(object sender, RoutedEventArgs e)
        {
            // Clicking the active view button only repaints it; otherwise cards are redrawn in the
            // other layout and the selection is kept.
            bool list = sender == ViewList;
            if (list == _listView) { PaintView(); return; }
            _listView = list;
            PaintView();
            var keep = _sel;
            Render();
            Select(keep);
        }

        private void UpdateButtons()
        {
            var sel = _sel;
            if (_manage)
            {
                ManagerFoot();
                // Manager footer: holder text for a taken card, a just-added note for a new one,
                // otherwise blank.
                if (FootMsg != null && sel != null)
                {
                    if (sel.Locked)
                        FootMsg.Text = "Given to " + (string.IsNullOrEmpty(sel.UsedByWho) ? sel.UsedBy : sel.UsedByWho) + ".";
                    else
                    {
                        var id = sel.Sym != null ? sel.Sym.Id ?? "" : "";
                        FootMsg.Text = _newIds.Contains(id) ? sel.Name + " — just added." : "";
                    }
                }
                return;
            }
            // Item mode: picking needs a selected card that is not locked.
            if (PickBtn != null) PickBtn.IsEnabled = sel != null && !sel.Locked;
            if (FootMsg != null)
                FootMsg.Text = sel == null ? ""
                    : sel.Locked ? "Drawn on this project as " + (string.IsNullOrEmpty(sel.UsedByWho) ? sel.UsedBy : sel.UsedByWho)
                        + " — pick another, or free it on that item's card."
                    : sel.Mine ? "Already this item's symbol."
                    : "";
        }

        /// <summary>Clears the selected symbol's thumbnail and draws it again.</summary>
        private void Refresh()
        {
            // Deletes the cached thumbnail, draws it again, and refreshes the bound picture; each
            // step's failure is noted on its own.
            var c = _sel;
            if (c == null) return;
            try
            {
                var old = ThumbnailService.SymbolThumbCached(c.Sym);
                if (!string.IsNullOrEmpty(old) && File.Exists(old)) File.Delete(old);
            }
            catch (Exception e) { Fault.Note("SymbolPickerWindow — the thumbnail was not cleared", e); }
            try
            {
                var path = ThumbnailService.EnsureSymbolThumb(c.Sym);
                c.ThumbPath = path;
                // Setting Thumb raises change notices, so every tile and row bound to this card
                // updates.
                c.Thumb = string.IsNullOrEmpty(path) ? null : ImageCache.Get(path, 256);
            }
            catch (Exception e) { Fault.Note("SymbolPickerWindow — the thumbnail was cleared but not drawn again; the pump picks it up", e); }
            BuildPreview();
        }

        /// <summary>Opens the selected symbol's source drawing in AutoCAD and closes the window.</summary>
        private void OpenDwg()
        {
            var c = _sel;
            if (c == null || c.Sym.IsHatch) return;
            try
            {
                var root = Db.LibraryRoot;
                if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(c.Sym.SourceRelPath)) return;
                // The library-relative path uses forward slashes; example: blocks/oak.dwg becomes
                // root\blocks\oak.dwg.
                var path = System.IO.Path.Combine(root, c.Sym.SourceRelPath.Replace('/', '\\'));
                if (!File.Exists(path))
                {
                    MessageBox.Show(this, "The symbol's drawing is not where the library says it is:\n\n" + path,
                        "Open the drawing", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Opened not read-only; Hn.EndDialog is then called with false, so no symbol is
                // chosen.
                Autodesk.AutoCAD.ApplicationServices.DocumentCollectionExtension.Open(AcApp.DocumentManager, path, false);
                Hn.EndDialog(this, false);
            }
            catch (Exception e)
            {
                Fault.Note("SymbolPickerWindow — the symbol drawing did not open", e);
                MessageBox.Show(this, "Could not open it: " + e.Message, "Open the drawing", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Pick_Click(object sender, RoutedEventArgs e)
        {
            // Hn.IsOpen is checked first. In manager mode the button opens the Add menu instead of
            // picking.
            if (!Hn.IsOpen(this)) return;
            if (_manage) { Add_Click(sender, e); return; }
            Confirm();
        }

        private void Confirm()
        {
            if (!Hn.IsOpen(this)) return;
            var c = _sel;
            // No selection or a locked card does nothing.
            if (c == null || c.Locked) return;
            // Chosen is set before Hn.EndDialog is called, so the caller can read it.
            Chosen = c.Sym;
            Hn.EndDialog(this, true);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Hn.EndDialog(this, false);
        }

        /// <summary>Decodes the cached thumbnails off the UI thread; a newer load or closing the
        /// window cancels the older one.</summary>
        private void BeginLoadThumbs()
        {
            // The generation is taken on the UI thread, along with a snapshot of cards that have a
            // path but no picture.
            int gen = ++_loadGen;
            var want = _all.Where(c => c.Thumb == null && !string.IsNullOrEmpty(c.ThumbPath)).ToList();
            if (want.Count == 0) return;
            Task.Run(() =>
            {
                foreach (var card in want)
                {
                    // A newer load or a closed window changes _loadGen, and the loop stops at the
                    // next card.
                    if (gen != _loadGen) return;
                    var pic = ImageCache.Get(card.ThumbPath, 256);
                    if (pic == null) continue;
                    var target = card;
                    // Results go to the UI thread at Background priority, and the generation is
                    // checked again before assigning.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (gen == _loadGen) target.Thumb = pic;
                    }), DispatcherPriority.Background);
                }
            });
        }

        private void StartPump()
        {
            // Idempotent: a second call leaves the running timer alone.
            if (_pump != null) return;
            // Ticks at Background priority every 250 ms, so rendering waits behind input and
            // layout.
            _pump = new DispatcherTimer(DispatcherPriority.Background);
            _pump.Interval = TimeSpan.FromMilliseconds(250);
            _pump.Tick += PumpTick;
            _pump.Start();
        }

        private void StopPump()
        {
            if (_pump == null) return;
            _pump.Stop();
            _pump.Tick -= PumpTick;
            _pump = null;
        }

        /// <summary>Renders one queued thumbnail per tick and shows any that have appeared.</summary>
        private void PumpTick(object sender, EventArgs e)
        {
            // A throw counts as nothing rendered, and the tick ends.
            bool rendered = false;
            try { rendered = ThumbQueue.PumpOne(); }
            catch { }
            if (!rendered) return;
            bool found = false;
            foreach (var c in _all)
            {
                // Only cards with neither picture nor path are checked for a newly rendered file.
                if (c.Thumb != null || !string.IsNullOrEmpty(c.ThumbPath)) continue;
                var path = ThumbnailService.SymbolThumbCached(c.Sym);
                if (path != null && File.Exists(path))
                {
                    c.ThumbPath = path;
                    found = true;
                }
            }
            // Found paths are decoded by a fresh load, which also cancels any older one still
            // running.
            if (found) BeginLoadThumbs();
        }

        /// <summary>
        /// Card view model: Rebuild sets the plain properties once, and only Thumb raises change
        /// notices, because it arrives later from the background load.
        /// </summary>
        private class Card : INotifyPropertyChanged
        {
            public CategorySymbol Sym;
            public string ThumbPath;
            private ImageSource _thumb;

            public string Name { get; set; }
            public bool Locked { get; set; }
            public string UsedBy { get; set; }
            public string UsedByWho { get; set; }
            public Visibility UsedVis { get; set; }
            public bool Mine { get; set; }
            public Visibility MineVis { get { return Mine ? Visibility.Visible : Visibility.Collapsed; } }
            public bool Shared { get; set; }
            public string Group { get; set; }
            public bool Borrowed { get; set; }
            public Visibility LockVis { get { return Locked ? Visibility.Visible : Visibility.Collapsed; } }
            public Brush UsedInk
            {
                get { return new SolidColorBrush(Shared ? Color.FromRgb(211, 160, 63) : Color.FromRgb(210, 112, 95)); }
            }
            public int Uses { get; set; }
            public bool IsNew { get; set; }
            public string UsedById { get; set; }
            public string UsedByName { get; set; }
            /// <summary>
            /// Example: IsNew gives "New" whatever Uses is; Uses 3 gives "◆ 3"; 0 gives "".
            /// </summary>
            public string UsesText
            {
                get
                {
                    if (IsNew) return "New";
                    return Uses > 0 ? "◆ " + Uses : "";
                }
            }
            public Visibility UsesVis { get { return IsNew || Uses > 0 ? Visibility.Visible : Visibility.Collapsed; } }

            public ImageSource Thumb
            {
                get { return _thumb; }
                set
                {
                    // GlyphVis and ThumbVis are computed from _thumb, so all three names are
                    // raised together for the bindings.
                    _thumb = value;
                    Raise("Thumb");
                    Raise("GlyphVis");
                    Raise("ThumbVis");
                }
            }
            public Visibility GlyphVis { get { return _thumb != null ? Visibility.Collapsed : Visibility.Visible; } }
            public Visibility ThumbVis { get { return _thumb != null ? Visibility.Visible : Visibility.Collapsed; } }

            public event PropertyChangedEventHandler PropertyChanged;

            private void Raise(string n)
            {
                var handler = PropertyChanged;
                if (handler != null) handler(this, new PropertyChangedEventArgs(n));
            }

            /// <summary>
            /// Names from the hatch pattern users map, listed under the preview's facts.
            /// </summary>
            public List<string> Users = new List<string>();
        }
    }
}
