using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
namespace LandscapeSuite.UI
{
    /// <summary>The one plant card: a ledger of the plant's values and a Basics / All values tab. It reads one card for whatever it is given — a library plant, a project copy, or a new one.</summary>
    public partial class PlantEditWindow : Window
    {
        /// <summary>
        /// Which door opened the card decides new, project or library; everything below branches on
        /// it.
        /// </summary>
        private bool _isNew { get { return _door == PlantEditDoor.Add; } }
        private bool _job { get { return _door == PlantEditDoor.Project; } }
        public BlockDef Result { get; private set; }

        public PlantEditWindow(List<Category> cats, BlockDef def) : this(cats, def, false) { }
        public PlantEditWindow(List<Category> cats, BlockDef def, bool jobTier)
            : this(jobTier ? PlantEditDoor.Project : PlantEditDoor.Library, cats, def, null, null, null, null, null) { }
        /// <summary>A new plant, filed on the given shelf.</summary>
        public static PlantEditWindow NewPlant(List<Category> cats, string categoryId)
        {
            BlockDef def = new BlockDef { CategoryId = categoryId, Name = "", Description = "" };
            return new PlantEditWindow(PlantEditDoor.Add, cats, def, null, null, null, null, null);
        }
        /// <summary>A new plant that takes another's values — all but its names and code.</summary>
        public static PlantEditWindow NewLike(List<Category> cats, BlockDef like, Dictionary<string, string> props)
        {
            PlantEditWindow w = NewPlant(cats, like == null ? null : like.CategoryId);
            // These identity keys stay empty on the copy, so the new plant gets its own names and
            // code.
            var own = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "genus", "species", "botanical_name", "common_name", "arabic_name", "synonym", "code" };
            if (props != null)
                foreach (var kv in props)
                    if (!own.Contains(kv.Key)) { w._props[kv.Key] = kv.Value; w._opened[kv.Key] = kv.Value; }
            return w;
        }

        private double _custWheelFor = -1;
        private readonly Dictionary<string, string> _ownVals = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        private string _ownName = "", _ownUnit = "";
        /// <summary>One row's border per key.</summary>
        private readonly Dictionary<string, Border> _rowKeys = new Dictionary<string, Border>(System.StringComparer.Ordinal);
        private readonly List<KeyValuePair<string, TextBlock>> _nameNotes = new List<KeyValuePair<string, TextBlock>>();
        /// <summary>The plant's sizes as the card holds them.</summary>
        private List<BlockSize> _psizes = new List<BlockSize>();
        /// <summary>The library's own values for the plant.</summary>
        private readonly Dictionary<string, string> _lib = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>The plant's own values, even those no screen shows.</summary>
        private readonly Dictionary<string, string> _props = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>The values as the card opened with them.</summary>
        private readonly Dictionary<string, string> _opened = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>Photograph paths per slot.</summary>
        private readonly Dictionary<int, string> _photos = new Dictionary<int, string>();
        private readonly List<string> _newFiles = new List<string>();
        private readonly HashSet<string> _changed = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase); // the keys changed this sitting
        private readonly Dictionary<string, string> _rangeText = new Dictionary<string, string>(System.StringComparer.Ordinal);
        private readonly Dictionary<string, List<string>> _on = new Dictionary<string, List<string>>(System.StringComparer.Ordinal);
        private readonly Dictionary<string, List<string>> _words = new Dictionary<string, List<string>>(System.StringComparer.Ordinal);
        private string _mode = "basics";
        private readonly Dictionary<string, UIElement> _focus = new Dictionary<string, UIElement>(System.StringComparer.Ordinal);

        internal PlantEditWindow(
            LandscapeSuite.Core.PlantEditDoor door,
            List<Category> cats, BlockDef def,
            Dictionary<string, string> props, Dictionary<string, string> lib, Dictionary<int, string> photos, string mode, string unit)
        {
            InitializeComponent();
            // Fitted before anything renders, so the first layout already fits the screen.
            LandscapeSuite.UI.Hn.FitScreen(this); // a long screen fits a small screen
            _cats = cats ?? new List<Category>();
            _def = def ?? new BlockDef { Name = "", Description = "" }; _door = door;
            _unit = PlantUnits.SizeUnitFor(unit ?? SizeCardWindow.ResolveUnit()); // for the sizes grid too, not only the ledger's units
            // Owner set best-effort: a failure leaves the card unowned rather than unopened.
            try { SetOwner(); } catch { }
            if (!_isNew)
            {
                if (props != null || lib != null)
                {
                    if (lib != null) foreach (var kv in lib) _lib[kv.Key] = kv.Value;
                    // With only lib given, the plant's values start as the library's.
                    foreach (var kv in props ?? lib) _props[kv.Key] = kv.Value;
                }
                else
                {
                    try
                    {
                        foreach (var kv in Db.GetBlockProps(_def.Id)) _lib[kv.Key] = kv.Value;
                        // a project plant opens on its own values, not the library's
                        foreach (var kv in _job ? Db.ItemProps(_def.Id) : Db.GetBlockProps(_def.Id)) _props[kv.Key] = kv.Value;
                    }
                    catch (Exception ex) { Fault.Note("PlantEditWindow — the values", ex); }
                }
                if (photos != null) foreach (var kv in photos) _photos[kv.Key] = kv.Value;
                else
                {
                    try { foreach (var kv in Db.GetBlockPhotoSlots(_def.Id)) _photos[kv.Key] = kv.Value; }
                    catch (Exception ex) { Fault.Note("PlantEditWindow — the photographs", ex); }
                }
            }
            // what the card opened with, then the plant's sizes
            foreach (var kv in _props) _opened[kv.Key] = kv.Value;
            if (!_isNew && !string.IsNullOrEmpty(_def.Id))
            {
                // Project sizes and library sizes come from different stores; a null read becomes
                // an empty list.
                try { _psizes = _job ? (Db.GetBlockSizes(_def.Id) ?? new List<BlockSize>()) : (Db.Library.Sizes(_def.Id) ?? new List<BlockSize>()); }
                catch (Exception ex) { Fault.Note("PlantEditWindow — the plant's sizes", ex); }
            }
            // a single size is the size the card opened with
            if (_psizes.Count == 1)
                _single = _psizes[0];
            // A list that would not show is held empty, so Shows(_psizes) alone decides the card's
            // state.
            if (!PlantSizes.Shows(_psizes)) _psizes = new List<BlockSize>();
            // The count at open is what PlantsToRestamp and SaveSizes compare against to tell a
            // split.
            _psizesAtOpen = _psizes.Count;
            // An explicit mode wins; otherwise the remembered tab, and Basics if it cannot be
            // read.
            if (mode == "all" || mode == "basics") _mode = mode;
            else
                try { if (Db.GetSetting("plant_edit_mode") == "all") _mode = "all"; } catch (Exception ex) { Fault.Note("PlantEditWindow — the remembered tab (Basics, then)", ex); }
            // the section to open at: Essentials for a new plant, else Identity
            _shelfId = FirstShelf();
            _sec = _isNew ? "ess" : "identity";
            PreviewKeyDown += Keys;
            Closed += (a, b) => DropCopiedPhotos();
            GuardTheClose();
            Loaded += (a, b) =>
            {
                Render();
                // The door opens only after the first render, since it needs the rows built;
                // _startFocus then lands on its first box.
                if (_startDoor != null && !_isNew)
                {
                    // a row's own button opened the card: its window, the row inside it
                    OpenDoor(_startDoor);
                    _startDoor = null;
                    _startFocus = "first";
                }
                if (_isNew) FocusSoon("box:genus"); else if (_startFocus != null) FocusSoon(_startFocus);
            };
        }
        /// <summary>Where a card a row's own button opened lands: the section, and the row inside it. Before the card shows.</summary>
        public void StartAt(string section, string rowKey)
        {
            // Ignored for a new plant or an unknown section, before the card shows.
            if (_isNew || string.IsNullOrEmpty(section) || PlantEditLayout.ScreenById(section) == null) return;
            _sec = section; _startDoor = null;
            // A door is kept only for the rename row or a row on a ledger screen that lists it;
            // other rows just get focus.
            if (rowKey == RenameRow ||
                (rowKey != null && IsLedger(PlantEditLayout.ScreenById(section)) && PlantEditLayout.ScreenById(section).Rows != null &&
                 Array.IndexOf(PlantEditLayout.ScreenById(section).Rows, rowKey) >= 0))
                _startDoor = rowKey; // the window holding the row, opened for it
            _startFocus = string.IsNullOrEmpty(rowKey) ? "first" : "box:" + rowKey;
        }
        /// <summary>Owned by AutoCAD's window so it never goes behind the drawing.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetOwner() { new WindowInteropHelper(this).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; }
        private Brush B(string key) { return LandscapeSuite.UI.Hn.Br(this, key); }
        /// <summary>
        /// A colour that fails to parse falls back to gray instead of throwing; the brush is
        /// frozen.
        /// </summary>
        private static Brush Hex(string hex)
        {
            try { var br = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); br.Freeze(); return br; }
            catch { return Brushes.Gray; }
        }
        /// <summary>
        /// Missing key, null key or null value read as an empty string; values are trimmed.
        /// </summary>
        private string P(string key)
        {
            string v; return key != null && _props.TryGetValue(key, out v) ? (v ?? "").Trim() : "";
        }
        /// <summary>What the library's own values say about this key.</summary>
        private string Lib(string key)
        {
            string v; return key != null && _lib.TryGetValue(key, out v) ? (v ?? "").Trim() : "";
        }
        /// <summary>The value the card opened with — never P, which tracks the fields as they are typed.</summary>
        private string Opened(string key)
        {
            string v; return key != null && _opened.TryGetValue(key, out v) ? (v ?? "").Trim() : "";
        }
        /// <summary>A field the project's copy holds differently from the library — on a project's copy only.</summary>
        private bool Differs(string key) { return _job && !string.Equals(P(key), Lib(key), StringComparison.Ordinal); }
        /// <summary>Any of the row's keys differs from the library, on a project's copy.</summary>
        private bool RowDiffers(string id)
        {
            if (!_job) return false;
            foreach (string k in PlantEditLayout.RowKeys(id))
                if (Differs(k)) return true;
            return false;
        }
        /// <summary>Any key the row's own value depends on changed this sitting (a range: both ends and its unit)</summary>
        private bool RowChanged(string id)
        {
            // Shelf and photos rows are tracked by their own change keys, not by row keys.
            if (id == "shelf" || id == "e:shelf") return _changed.Contains("shelf");
            if (id == "photos" || id == "e:photo") return _changed.Contains("photos");
            foreach (string k in PlantEditLayout.RowKeys(id)) if (_changed.Contains(k)) return true;
            return false;
        }
        private bool RowFilled(string id)
        {
            string[] gp;
            if (PlantEditLayout.RangeKeys.TryGetValue(id, out gp)) return gp.Any(k => k != null && P(k).Length > 0);
            // A touching spacing mode counts the density row as filled even with no value typed.
            if (id == "spacing_per_m2" && PlantDensity.IsTouching(P("spacing_mode"))) return true; // forced on: the mode carries the field's own range
            if (id == "shelf" || id == "e:shelf" || id == "water_group") return true; // they have a value the whole time
            if (id == "photos") return _photos.Values.Any(p => !string.IsNullOrEmpty(p));
            if (id == "e:photo") return HasPhoto(0);
            if (id == "e:name") return ComposedName().Length > 0;
            return P(id).Length > 0;
        }
        private bool HasPhoto(int slot) { string p; return _photos.TryGetValue(slot, out p) && !string.IsNullOrEmpty(p); }
        private void Set(string key, string value) { _props[key] = value ?? ""; _changed.Add(key); _msg = null; }
        // the name, composed: genus and species fill Name on the card
        private string ComposedName() { return LandscapeSuite.Core.PlantFields.ComposeName(P("genus"), P("species")); }
        private bool Advanced { get { return _mode == "all"; } }
        /// <summary>The shelves the card may file a plant on: the ones under the top-level Softscape, in their own order.</summary>
        private List<Category> Shelves()
        {
            var soft = _cats.FirstOrDefault(c => c != null && c.ParentId == null && string.Equals(c.Name, "Softscape", StringComparison.OrdinalIgnoreCase));
            if (soft == null) return new List<Category>();
            return _cats.Where(c => c != null && c.ParentId == soft.Id).OrderBy(c => c.Sort).ToList();
        }
        private string FirstShelf()
        {
            string cur = _def.CategoryId;
            if (_job) return cur; // a project's plants have no shelf to file one on
            var shelves = Shelves();
            // A library or new plant whose shelf is not one of the Softscape shelves moves to the
            // first of them.
            if (shelves.Count > 0 && !shelves.Any(c => c.Id == cur)) cur = shelves[0].Id;
            return cur;
        }
        private string ShelfId() { return _shelfId ?? _def.CategoryId; }
        private string ShelfName()
        {
            string id = ShelfId();
            var c = _cats.FirstOrDefault(x => x != null && x.Id == id);
            // An unknown shelf id reads as Plants.
            return c != null ? c.Name : "Plants";
        }
        /// <summary>Is there already a plant with this name on that shelf? False while there is none to check by.</summary>
        private bool Exists(string shelfId, string name)
        {
            if (string.IsNullOrEmpty(shelfId) || string.IsNullOrEmpty(name)) return false;
            // a library card on its own shelf: its own name never reads as taken
            if (_door == PlantEditDoor.Library && shelfId == _def.CategoryId &&
                string.Equals(name, _def.Name ?? "", StringComparison.OrdinalIgnoreCase)) return false;
            return LandscapeSuite.Data.Db.BlockNameExists(shelfId, name);
        }
        /// <summary>Whether saving moves the plant's name or shelf; never for a project's plant.</summary>
        private bool NameMoves()
        {
            if (_job) return false; // a project's own plant files on no shelf
            // A new plant always moves; an existing one only if its composed name (case-sensitive)
            // or shelf changed.
            if (!_isNew && string.Equals(ComposedName(), _def.Name ?? "", StringComparison.Ordinal) && ShelfId() == _def.CategoryId) return false;
            return true;
        }

        private PlantEditLayout.Screen Current()
        {
            var sc = PlantEditLayout.ScreenById(_sec);
            // An unknown section id falls back to Essentials for a new plant, else the first
            // section.
            if (sc == null) sc = _isNew ? PlantEditLayout.Essentials : PlantEditLayout.Sections[0];
            return sc;
        }

        /// <summary>Opens any section, closing an open picker or door.</summary>
        private void Go(string id, bool focusFirst)
        {
            if (string.IsNullOrEmpty(id)) return;
            // Any picker, door, own-value ask or highlight closes so none carries into the new
            // section.
            bool back = _sec != id; _sec = id; _picker = null; _ownAsk = null; _ownAdding = false; _lit = null;
            if (_doorRow != null) { _doorRow = null; _doorWas = null; _renaming = false; }
            Render(back);
            if (focusFirst) FocusSoon("first"); else FocusSoon("rail:" + id);
        }
        /// <summary>Opens a section by its id.</summary>
        internal void GoTo(string id) { Go(id, false); }
        /// <summary>Opens a row's picker: a ledger row opens its door first; other rows keep the plain picker.</summary>
        internal void OpenPicker(string id)
        {
            if (LedgerRowsNow().Contains(id))
            {
                OpenDoor(id);
                // The plain picker opens over the door only when the door did open and the row
                // does not pick as rows.
                if (_doorRow == id && !PicksAsRows(id)) { _picker = id; _doorPicker = true; Render(false); }
                return;
            }
            _picker = id; Render(false);
        }
        internal string ScreenId { get { return _sec; } }
        internal string PickerId { get { return _picker ?? _doorRow; } }
        internal string FootText { get { return FootLine.Text; } }

        private void SetMode(string which)
        {
            if (_mode == which) return;
            _mode = which;
            // The tab is remembered for the next card; a failed write leaves this card's switch in
            // place.
            try { Db.SetSetting("plant_edit_mode", which); }
            catch (Exception ex) { Fault.Note("PlantEditWindow — the tab was not remembered", ex); }
            _picker = null;
            _doorRow = null; _doorWas = null; // a tab switch closes any open door
            // the Basics tab may not hold the section that was open: land on its parent
            var s = Current();
            // Switching to Basics from a child section moves to its parent, which Basics holds.
            if (!Advanced && s.Parent != null) _sec = s.Parent.Id;
            Render(true);
        }
        /// <summary>The tests' hook: the Basics ↔ All values switch, the way a click makes it.</summary>
        internal void SetModeForTest(string which) { SetMode(which); }
    }
}
