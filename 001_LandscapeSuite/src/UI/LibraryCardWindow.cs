/*
 * Edits one manufacturer item of the library in a window set over the CAD application's main
 * window. The constructor loads the item's name, shelf, spec values, sizes, attributes, photos
 * and, for lighting, product codes into private fields, then snapshots them. After every change
 * that alters the layout, Build redraws the whole body from those fields. Build picks a frame from
 * the item's root shelf: hardscape goes to HardCardBody, furniture to FurnCardBody, lighting draws
 * its own sections, and anything else gets the plain sections. Edits only change fields and set
 * the dirty flag. Save writes through Create, LibraryItemSave.Apply and SaveArticles, and the
 * close guard compares a fresh snapshot with the opened one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    // The library card: one manufacturer item as the library keeps it — its picture, its spec
    // values (block_props), its sizes (block_sizes), its colours, finishes and product codes.
    // Hardscape, furniture and lighting each open in their own frame; anything else reads the
    // plain card. Save and Cancel are real; a changed name renames the drawing on disk too.
    public partial class LibraryCardWindow : Window
    {
        /// <summary>
        /// The furniture frame's body. FurnBody makes it once and keeps it, so its view survives
        /// every rebuild, and points it at the current fields again on each call.
        /// </summary>
        private FurnCardBody _fb;
        /// <summary>
        /// The Rename and Edit Its Shape buttons of the furniture head. FurnHead makes them only
        /// while this field is still null, so the verbs bar gets them once.
        /// </summary>
        private Button _furnRename;
        private Button _furnShape;
        /// <summary>
        /// The id of the size picked in the furniture picture tiles. SelSize falls back to the
        /// first size when no size carries this id, which includes while it is null.
        /// </summary>
        private string _sizeSel;
        /// <summary>
        /// Chooses how Its Sizes shows the sizes: false for picture tiles, true for the table. The
        /// two pills flip it and rebuild.
        /// </summary>
        private bool _sizesAsTable;
        /// <summary>
        /// The shared CardFrame helper, made on first use by the CFrame property. Each frame build
        /// lights its Lit row again at the end.
        /// </summary>
        private CardFrame _cframe;
        /// <summary>
        /// True while the hardscape or furniture head shows the name editor instead of the title.
        /// StartRename sets it and the editor's done callback clears it.
        /// </summary>
        private bool _renaming;
        private Button _renameBtn;
        /// <summary>
        /// The New Like This button of whichever head made it. The furniture and lighting heads
        /// make one only while this is still null.
        /// </summary>
        private Button _likeBtn;
        /// <summary>
        /// The hardscape frame's body. Body makes it once and keeps it across rebuilds, as FurnBody
        /// does with _fb.
        /// </summary>
        private HardCardBody _body;
        /// <summary>
        /// The lighting head's own rename flag, playing the part that _renaming plays for the other
        /// frames.
        /// </summary>
        private bool _naming;
        /// <summary>
        /// The lighting view picked on the tabs. It stays null until a tab is picked, so LightView
        /// falls back to the view LightCardLaw opens a library card on.
        /// </summary>
        private string _lightView;
        /// <summary>
        /// Set by LightPicture only in the Beam view and nulled otherwise. PointAt redraws the beam
        /// into it in place, without a full rebuild.
        /// </summary>
        private ContentControl _beamHost;
        /// <summary>
        /// The line of words under the beam, which PointAt rewrites together with _beamHost.
        /// </summary>
        private TextBlock _beamLine;
        /// <summary>
        /// The library record the card edits. Create and OpenAssembler write back into this same
        /// object, so a caller holding it sees the new id and name.
        /// </summary>
        private readonly BlockDef _def;
        /// <summary>
        /// Every category, both roots and shelves; a null list becomes empty. All shelf, root and
        /// domain lookups read it.
        /// </summary>
        private readonly List<Data.Category> _cats;
        private string _name;
        private string _desc;
        /// <summary>
        /// The shelf being edited. It can differ from the record's shelf while editing, and every
        /// frame test (IsLighting, IsFurniture, IsHardscape) reads this rather than the record.
        /// </summary>
        private string _catId;
        private string _units;
        /// <summary>
        /// Spec values keyed without regard to case. The body objects are handed this same
        /// dictionary, so their edits land here directly.
        /// </summary>
        private Dictionary<string, string> _props;
        /// <summary>
        /// Sizes held on the card, shared by reference with the body objects. LoadFields replaces
        /// it with a new list, which is why FurnBody and Body re-point the bodies on every call.
        /// </summary>
        private List<BlockSize> _sizes;
        /// <summary>
        /// Whether the item had colours when it opened. ColoursMissing uses it, so an older
        /// hardscape item that never had colours still saves, while one that had colours cannot be
        /// saved with none.
        /// </summary>
        private bool _hadColours;
        private List<KeyValuePair<string, string>> _attrs;
        private List<string> _photos;
        /// <summary>
        /// Set by Touched on any edit. It is cleared only by a save, a delete, a reload after the
        /// Assembler, or choosing to drop the changes. Unsaved reports nothing while it is false.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Cleared by Create once the new card has an id, so later saves take the update path.
        /// </summary>
        private bool _isNew;
        /// <summary>
        /// Set once in the constructor. Details shows the shelf picker only when it is true.
        /// </summary>
        private bool _askShelf;
        /// <summary>
        /// The lighting product codes held on the card. Edits change these objects directly, and
        /// only SaveArticles writes them to the library.
        /// </summary>
        private List<LightVariant> _arts;
        /// <summary>
        /// Called with the record after a save, a delete or a save made in the Assembler. Save and
        /// OpenAssembler swallow any exception it throws.
        /// </summary>
        public Action<BlockDef> Saved;
        /// <summary>
        /// True while the Other Finish entry row is open under the finish chips.
        /// </summary>
        private bool _addingFinish;
        /// <summary>
        /// The snapshot taken at load and after each save or delete. Unsaved compares a fresh
        /// snapshot against it.
        /// </summary>
        private CardSnapshot _opened;

        /// <summary>
        /// Opens an existing item; the private constructor does the work with isNew false.
        /// </summary>
        public LibraryCardWindow(BlockDef def,
                                 List<Data.Category> cats)
            : this(def, cats, false) { }

        /// <summary>
        /// The colours of a hardscape item. LoadFields reads them from the spec values, a new card
        /// starts empty, and Save writes them back into the "colours" value.
        /// </summary>
        private List<ItemColour> _colours = new List<ItemColour>();
        /// <summary>
        /// The colour of the Any Colour swatch. The colour dialog changes it and it survives
        /// rebuilds, so the next Add uses the last picked colour.
        /// </summary>
        private string _anyHex = "#8A8A86";
        //   The picture's selection: which photo the card shows, and which product code is picked.
        private int _photo = -1;
        /// <summary>
        /// -1 means no code is picked; CodeFor then shows the first code. A removal resets it to
        /// -1.
        /// </summary>
        private int _artSel = -1;
        // Product codes taken off with ✕, deleted from the library on Save.
        private readonly List<string> _artsGone = new List<string>();
        // Product codes edited on this card, by id ("" for a new one).
        private readonly HashSet<string> _artTouched =
            new HashSet<string>(StringComparer.Ordinal);

        // A folded section stays folded across the card's own rebuilds.
        private readonly HashSet<string> _folded = new HashSet<string>();
        /// <summary>
        /// The order of steps matters. Named elements exist only after InitializeComponent. Load
        /// fills _catId before the frame tests and the button visibility read it. The guard reads
        /// _isNew and the stored name. The sizers then fix the window size, and the body is first
        /// built once the window has loaded.
        /// </summary>
        private LibraryCardWindow(BlockDef def,
                                  List<Data.Category> cats, bool isNew)
        {
            InitializeComponent();
            _def = def; _cats = cats ?? new List<Data.Category>(); _isNew = isNew;
            try
            {
                // Ties the card to the CAD application's main window so it stays over it. Any
                // failure is swallowed, and the card then opens without an owner.
                new System.Windows.Interop.WindowInteropHelper(this).Owner =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
            }
            catch { }
            Load();
            GuardTheClose();
            if (DeleteBtn != null)
                DeleteBtn.Visibility = _isNew ? Visibility.Collapsed : Visibility.Visible;
            // Open Drawing shows only for a stored item backed by a drawing and outside lighting.
            // New items, data cards and lighting fittings hide it.
            if (OpenBtn != null)
                OpenBtn.Visibility = !_isNew && _def != null && !_def.IsDataCard
                                     && !IsLighting() ? Visibility.Visible
                                                      : Visibility.Collapsed;
            //   A new card opened on a root (or on no shelf) asks for its shelf.
            _askShelf = _isNew && (string.IsNullOrEmpty(_catId)
                                   || RootIdOf(_catId) == _catId);
            if (_isNew)
            {
                // The title uses RootWord. A new item reads "Add <root name> Item", or "Add
                // library Item" when the root's name is not known.
                Title = "Add " + RootWord() + " Item";
                if (SaveBtn != null)
                {
                    SaveBtn.Content = "Add to the Library";
                    SaveBtn.MinWidth = 140;
                }
            }
            else
                Title = "Library Card  |  " + (_def == null ? "" : _def.Name);
            // The frames: hard, then light, then furniture — each sets its own size.
            HardCardSize();
            LightCardSize();
            FurnCardSize();
            // Build first runs once the window has loaded. After that, each edit that changes the
            // layout calls Build itself.
            Loaded += delegate { Build(); };
        }

        // A new item, opened on a shelf.
        public static LibraryCardWindow NewItem(List<Data.Category> cats, string categoryId)
        {
            // A blank record with no id. isNew makes LoadFields give empty lists, and Save goes
            // through Create before anything else is written.
            return new LibraryCardWindow(new BlockDef
            {
                Id = null, CategoryId = categoryId,
                Name = "", Description = ""
            }, cats, true);
        }

        // The root a shelf hangs under; a root is its own.
        private string RootIdOf(string categoryId)
        {
            // Worked cases: a shelf whose ParentId is R returns R, and the root R returns R. An id
            // found nowhere in the categories returns itself, and null or empty returns null.
            if (string.IsNullOrEmpty(categoryId)) return null;
            foreach (var c in _cats)
                if (c != null && string.Equals(c.Id, categoryId, StringComparison.Ordinal))
                    return string.IsNullOrEmpty(c.ParentId) ? c.Id : c.ParentId;
            return categoryId;   // an unknown home reads as its own root
        }

        /// <summary>
        /// Names the item's root shelf, from the card's shelf or else the record's. An empty name
        /// or a failed lookup gives "library". Create uses the result, lowercased, as the new
        /// card's domain word, and Details passes it to Domain.FromRoot.
        /// </summary>
        private string RootWord()
        {
            try
            {
                var n = Domain.RootName(_catId ?? (_def == null ? null : _def.CategoryId), _cats);
                return string.IsNullOrEmpty(n) ? "library" : n;
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — the library's name is not known", ex);
                return "library";
            }
        }

        // ------------------------------------------------------------------ helpers

        private Brush B(string key) { return (Brush)FindResource(key); }

        private void Say(string s) { Say(s, false); }
        /// <summary>
        /// Writes the foot line and colours the state dot: amber when bad, the ok colour otherwise;
        /// null text shows as empty. The line keeps its text across rebuilds until something else
        /// is said.
        /// </summary>
        private void Say(string s, bool bad)
        {
            if (FootLine != null) FootLine.Text = s ?? "";
            if (StateDot != null)
                StateDot.Fill = B(bad ? "HnAmber" : "HnOk");
        }

        /// <summary>
        /// Only marks the card changed; a caller that needs a new layout rebuilds itself.
        /// </summary>
        private void Touched() { _dirty = true; }

        // After Edit the Lists: an untouched material takes what the library now holds.
        private void MaterialAfterLists(string before)
        {
            // Runs once the material lists editor has closed. If the card's material still equals
            // the value the picker showed, and the library now stores a different non-empty
            // material for this item, the card takes the stored one. Worked case: before "Slate",
            // left untouched, stored now "Slate Grey", gives "Slate Grey". A material the user
            // changed is kept. A new item without an id is left alone, and the card always
            // rebuilds.
            try
            {
                string now;
                _props.TryGetValue("material", out now);
                if (_def != null && !string.IsNullOrEmpty(_def.Id)
                    && string.Equals(now ?? "", before ?? "", StringComparison.Ordinal))
                {
                    string stored;
                    Db.GetBlockProps(_def.Id).TryGetValue("material", out stored);
                    if (!string.IsNullOrEmpty(stored)
                        && !string.Equals(stored, before ?? "", StringComparison.Ordinal))
                        _props["material"] = stored;
                }
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — the material was not read again after Edit the Lists", ex);
            }
            Build();
        }

        /// <summary>
        /// Lists the shelves under the card's root. Building the picker already sets _catId to the
        /// selected shelf, so a new card opened on a root moves to that root's first shelf without
        /// being marked changed. A root with no shelves offers only itself.
        /// </summary>
        private System.Windows.Controls.ComboBox ShelfCombo()
        {
            var shelf = new ComboBox { FontSize = 11.5, Height = 20 };
            string root = RootIdOf(_catId);
            int at = -1, n = 0;
            foreach (var c in _cats)
            {
                if (c == null || c.ParentId == null
                    || !string.Equals(c.ParentId, root, StringComparison.Ordinal)) continue;
                shelf.Items.Add(new ShelfItem { Id = c.Id, Text = c.Name });
                if (string.Equals(c.Id, _catId, StringComparison.Ordinal)) at = n;
                n++;
            }
            if (shelf.Items.Count == 0)   // the root has no shelf yet: only itself
            {
                shelf.Items.Add(new ShelfItem { Id = root, Text = RootWord() });
                at = 0;
            }
            // A current shelf not found among the root's children falls back to the first entry.
            shelf.SelectedIndex = at >= 0 ? at : 0;
            var first = shelf.SelectedItem as ShelfItem;
            if (first != null) _catId = first.Id;
            // Picking another shelf updates the head path and marks the card changed. It does not
            // rebuild, so the old shelf's field rows stay until the next Build.
            shelf.SelectionChanged += delegate
            {
                if (!(shelf.SelectedItem is ShelfItem si)) return;
                _catId = si.Id;
                HeadCat.Text = CatPath(_catId);
                Touched();
            };
            return shelf;
        }


        // A folded group keeps its state across a rebuild.
        private bool Folded(string key) { return _folded.Contains(key); }
        /// <summary>
        /// Records a group as folded or opened under its key; Folded reads it at the next rebuild.
        /// </summary>
        private void Fold(string key, bool shut)
        {
            if (shut) _folded.Add(key); else _folded.Remove(key);
        }

        // ------------------------------------------------------------------ load / snapshot

        private void Load()
        {
            // The snapshot is taken right after the fields load, so Unsaved measures changes from
            // what the card opened with.
            LoadFields();
            _opened = Snap();
        }

        /// <summary>
        /// Copies the record into the card's fields. Each library read sits in its own try, so a
        /// failed read leaves only that part empty. A new item stops early with empty lists and no
        /// reads; _colours keeps its empty start, and New Like This fills in the copies after
        /// construction.
        /// </summary>
        private void LoadFields()
        {
            _name = _def.Name;
            _desc = _def.Description;
            _catId = _def.CategoryId;
            // A record with no units reads as "unitless".
            _units = _def.Units ?? "unitless";

            _props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (_isNew)
            {
                _sizes = new List<BlockSize>();
                _attrs = new List<KeyValuePair<string, string>>();
                _photos = new List<string>();
                _photo = -1;
                _arts = new List<LightVariant>();
                return;
            }
            try
            {
                foreach (var kv in Db.GetBlockProps(_def.Id)) _props[kv.Key] = kv.Value;
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — the card opens without its spec values", ex);
            }
            _colours = ItemColours.Of(_props);
            _hadColours = _colours.Count > 0;

            _sizes = new List<BlockSize>();
            try { _sizes.AddRange(Db.Library.Sizes(_def.Id)); }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — the card opens without its sizes", ex);
            }

            _attrs = new List<KeyValuePair<string, string>>();
            try
            {
                if (_def.Attrs != null)
                    foreach (var kv in _def.Attrs)
                        _attrs.Add(new KeyValuePair<string, string>(kv.Key, kv.Value));
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — the card opens without its attributes", ex);
            }
            _photos = new List<string>();
            try
            {
                // The record's own photo comes first, then the stored photos not already listed
                // (compared ignoring case). Index 0 is therefore the primary photo, and it opens
                // selected.
                if (!string.IsNullOrEmpty(_def.PhotoPath)) _photos.Add(_def.PhotoPath);
                foreach (var p in Db.GetBlockPhotos(_def.Id))
                    if (!_photos.Any(x => string.Equals(x, p,
                                         StringComparison.OrdinalIgnoreCase)))
                        _photos.Add(p);
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — the card opens without its photos", ex);
            }
            _photo = _photos.Count > 0 ? 0 : -1;
            _arts = new List<LightVariant>();
            // Only lighting items load product codes; other items keep an empty list.
            if (IsLighting())
                try
                {
                    //   The library's own product codes.
                    _arts.AddRange(Db.GetLibraryLightVariants(_def.Id));
                }
                catch (Exception ex)
                {
                    Fault.Note("LibraryCardWindow — the article codes are not shown", ex);
                }
        }


        /// <summary>
        /// Finds the card's shelf and takes it as the root if it has no parent, or else its parent;
        /// only one parent level is read. It then asks Domain.FromRoot about the root's name. An
        /// unknown shelf or a missing root gives false. IsFurniture and IsHardscape repeat the same
        /// lookup.
        /// </summary>
        private bool IsLighting() {
            Data.Category me = _cats.FirstOrDefault(c => c != null && c.Id == _catId);
            if (me == null) return false;
            Data.Category root = me.ParentId == null ? me
                : _cats.FirstOrDefault(c => c != null && c.Id == me.ParentId);
            return root != null
                && Domain.FromRoot(root.Name) == "light";
        }

        /// <summary>
        /// Blank or whitespace shows as an em dash; anything else is trimmed.
        /// </summary>
        private static string Or(string v)
        {
            return !string.IsNullOrWhiteSpace(v) ? v.Trim() : "\u2014";
        }

        // True when the library HOME (this card's root shelf) is the FURNITURE shelf.
        // A shelf's parent is the ROOT — read exactly as IsLighting reads it.
        private bool IsFurniture()
        {
            Data.Category me = _cats.FirstOrDefault(c => c != null && c.Id == _catId);
            if (me == null) return false;
            Data.Category root = me.ParentId == null ? me
                : _cats.FirstOrDefault(c => c != null && c.Id == me.ParentId);
            return root != null && Domain.FromRoot(root.Name) == "furn";
        }

        // True when the library HOME is the HARDSCAPE domain: the domain key AND the root's
        // name must both say so.
        private bool IsHardscape()
        {
            Data.Category me = _cats.FirstOrDefault(c => c != null && c.Id == _catId);
            if (me == null) return false;
            Data.Category root = me.ParentId == null ? me
                : _cats.FirstOrDefault(c => c != null && c.Id == me.ParentId);
            return root != null
                && Domain.FromRoot(root.Name) == "hard"
                && (root.Name ?? "").IndexOf("hard", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // The spec fields the card's category carries.
        private List<Data.CategoryField> Fields()
        {
            // A failed read gives an empty list, so the card shows no spec rows instead of
            // failing.
            try { return Db.GetCategoryFields(_catId); }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — the card shows no spec fields", ex);
                return new List<Data.CategoryField>();
            }
        }

        /// <summary>
        /// Worked cases: a shelf "Benches" under root "Seating" reads "Seating ▸ Benches". A root
        /// reads its own name, and an unknown id reads "".
        /// </summary>
        private string CatPath(string id)
        {
            var me = _cats.FirstOrDefault(c => c != null && c.Id == id);
            if (me == null) return "";
            var parent = me.ParentId == null ? null
                : _cats.FirstOrDefault(c => c != null && c.Id == me.ParentId);
            return parent != null ? parent.Name + " \u25b8 " + me.Name : me.Name;
        }
        // ------------------------------------------------------------------ build ('the frame')

        private void Build()
        {
            // Redraws everything from the fields. The head name and shelf path are set first,
            // because every frame reads them. Both hosts are then cleared. The hardscape and
            // furniture frames return after their own build, the lighting frame draws its own
            // sections, and any other item gets the plain picture and sections.
            HeadName.Text = _name;
            HeadCat.Text = CatPath(_catId);
            //   The reference strip: brand and family on the left, the shelf on the right.
            if (IsLighting() && !LightFrame)
            {
                RefStrip.Visibility = Visibility.Visible;
                RefLeft.Text = LightRef.Line(_def, _props, LightRef.TypeWords(_props));
                if (RefLeft.Text.Length == 0) RefLeft.Text = "no brand or family yet";
                RefRight.Text = HeadCat.Text;
            }

            LeftHost.Children.Clear();
            RightHost.Children.Clear();

            if (HardFrame) { HardBuild(); return; }
            if (FurnFrame) { FurnBuild(); return; }
            if (LightFrame) LightBody(); else Picture();
            // On the plain card only Details and Sizes draw anything: Articles returns outside
            // lighting and Finishes outside furniture.
            if (IsFurniture()) FurnitureBody();
            else if (!LightFrame) { Details(); Articles(); Finishes(); Sizes(); }
            // LightHead returns at once outside the lighting frame.
            LightHead();   //   the light frame has its own head
            // A new card's foot always says what the card still needs, replacing any earlier
            // words.
            if (_isNew) { SayReady(); return; }
            //   The foot says whose record this is, unless something has been said already.
            if (LightFrame && FootLine != null && string.IsNullOrEmpty(FootLine.Text))
                Say("The library's own record. A project that takes it gets its own copy.");
            else if (FootLine != null && string.IsNullOrEmpty(FootLine.Text))
                Say(IsHardscape()
                    ? "The library's own record. A project that takes it gets its own copy."
                    : "The library's own record. Every project that has not overridden a cell reads it.");
        }

        /// <summary>
        /// Lists what a new card lacks before Add to the Library can file it. Worked case: a blank
        /// name on a hardscape card with no colours gives "it still needs a name and the colour(s)
        /// it comes in." in amber. With both present, it names the shelf path the card files into.
        /// </summary>
        private void SayReady()
        {
            if (!_isNew) return;
            var missing = new List<string>();
            if (string.IsNullOrWhiteSpace(_name)) missing.Add("a name");
            if (ColoursMissing()) missing.Add("the colour(s) it comes in");
            if (missing.Count == 0)
                Say("Ready — Add to the Library files it in " + CatPath(_catId) + ".");
            else
                Say("Not in the library yet — it still needs " + string.Join(" and ",
                    missing.ToArray()) + ".", true);
        }

        // ------------------------------------------------------------------ the furniture frame

        internal bool FurnFrame
        {
            // True for any item whose root shelf is furniture; Build then hands the whole body to
            // FurnBuild.
            get { return IsFurniture(); }
        }

        internal string FurnView
        {
            // "Plan" until the furniture body exists.
            get { return _fb != null ? _fb.ViewNow : "Plan"; }
        }

        /// <summary>
        /// Switches the furniture body's view and rebuilds so that both columns follow it.
        /// </summary>
        internal void ShowFurnView(string v)
        {
            FurnBody().View = v;
            Build();
        }

        /// <summary>
        /// Highlights one row through the shared frame helper.
        /// </summary>
        internal void LightFurnRow(string key)
        {
            CFrame.Light(key);
        }

        /// <summary>
        /// Fixes the furniture card at 900 by 640, allowing only minimising, and retitles it, for
        /// new items as well.
        /// </summary>
        private void FurnCardSize()
        {
            try
            {
                if (!FurnFrame) return;
                Width = 900;
                Height = 640;
                MinWidth = 900;
                MinHeight = 640;
                ResizeMode = ResizeMode.CanMinimize;
                Title = "Furniture Card";
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — the furniture card keeps its size", ex);
            }
        }

        /// <summary>
        /// Makes the furniture body once with the card's callbacks, then hands it the current
        /// fields on every call. LoadFields replaces the lists after the Assembler, so without this
        /// the body would keep the old ones. Adding a size is withheld from a new card, since the
        /// Assembler needs a stored id.
        /// </summary>
        private FurnCardBody FurnBody()
        {
            if (_fb == null)
                _fb = new FurnCardBody(this, CFrame)
                {
                    Touched = new Action(Touched),
                    Rebuild = new Action(Build),
                    Say = (s, bad) => Say(s, bad),
                    Paste = new Action(Paste),
                    Browse = new Action(Browse),
                    ImageSearch = new Action(ImageSearch),
                    View = "Plan"
                };
            FurnCardBody body = _fb;
            body.Props = _props;
            body.Desc = () => _desc;
            body.SetDesc = t => { _desc = t; };
            body.Sizes = _sizes;
            body.Photos = _photos;
            body.Shelf = CatPath(_catId);
            // The finish names come from the maker's list, the sizes' own finishes and the user's
            // own finishes, merged by FurnitureFinishes.List.
            body.MakerFinishes = FurnitureFinishes.List(MakerFinishes(), _sizes, OwnFinishes())
                                                  .Select(f => f.Name).ToList();
            body.Mates = ShelfMates();
            body.MeId = _def == null || string.IsNullOrEmpty(_def.Id) ? "" : _def.Id;
            body.OpenMate = new Action<string>(OpenMate);
            body.AddSize = _isNew ? null : new Action(() =>
                OpenAssembler("sizes", body.Sel() == null ? null : body.Sel().Id));
            body.OpenSize = z => OpenAssembler("sizes", z.Id);
            return body;
        }

        /// <summary>
        /// Draws the furniture frame. It widens the picture column to 342 and stops its scrolling,
        /// builds the right column before the left, then adds the head and foot. Finally it lights
        /// the last lit row again, after CFrame.Clear and the new controls.
        /// </summary>
        private void FurnBuild()
        {
            CFrame.Clear();
            try
            {
                if (BodyGrid != null && BodyGrid.ColumnDefinitions.Count > 0)
                    BodyGrid.ColumnDefinitions[0].Width = new GridLength(342);
                if (LeftScroll != null)
                    LeftScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — the picture column was not widened", ex);
            }
            FurnCardBody body = FurnBody();
            body.BuildRight(RightHost);
            LeftHost.Children.Add(body.BuildLeft());
            FurnHead();
            FurnFoot();
            if (!string.IsNullOrEmpty(CFrame.Lit)) CFrame.Light(CFrame.Lit);
        }

        /// <summary>
        /// Builds the furniture head: the tier chip, the name as an editor or a clickable title,
        /// the shelf chip, and a summary from maker, material and size count. It collapses the
        /// library identity, reference strip, Assembler and Open buttons. It adds the three verbs
        /// once and hides them on a new card.
        /// </summary>
        private void FurnHead()
        {
            try
            {
                if (FrameHeadHost == null) return;
                FrameHeadHost.Children.Clear();
                FrameHeadHost.Visibility = Visibility.Visible;
                if (TopBar != null) TopBar.Height = 34;
                if (LibVerbs != null) DockPanel.SetDock(LibVerbs, Dock.Right);
                if (LibIdentity != null) LibIdentity.Visibility = Visibility.Collapsed;
                if (RefStrip != null) RefStrip.Visibility = Visibility.Collapsed;
                FrameHeadHost.Children.Add(CFrame.TierChip(CardTier.Library, ""));
                // The stored name, handed to the editor for comparison; a new card has none.
                string was = _isNew ? null : _def == null ? null : _def.Name;
                // && binds tighter than ||, so the editor shows while renaming, or on a new card
                // that still has no name.
                if (_renaming || _isNew && string.IsNullOrWhiteSpace(_name))
                {
                    TextBox box;
                    FrameHeadHost.Children.Add(CFrame.NameEditor(_name, was,
                        s => { _name = s; Touched(); NameFoot(); },
                        () =>
                        {
                            // Only a rename ends on done; for a new unnamed card the editor stays.
                            // The rebuild is posted to the dispatcher, so the editor's own event
                            // finishes before the head it sits in is replaced.
                            if (!_renaming) return;
                            _renaming = false;
                            Dispatcher.BeginInvoke(new Action(Build));
                        }, out box));
                    // Focus is posted at input priority, after the new editor has entered the
                    // tree; a failure to focus is ignored.
                    if (_renaming)
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try { box.Focus(); box.SelectAll(); }
                            catch { }
                        }), DispatcherPriority.Input);
                }
                else
                    FrameHeadHost.Children.Add(CFrame.NameTitle(_name, was, null, new Action(StartRename)));
                FrameHeadHost.Children.Add(CFrame.ShelfChip(CatPath(_catId)));
                FrameHeadHost.Children.Add(CFrame.What(
                    FurnCardLaw.LibraryWhat(Prop("brand"), Prop("material"), _sizes.Count), 200));
                if (AsmBtn != null) AsmBtn.Visibility = Visibility.Collapsed;
                if (OpenBtn != null) OpenBtn.Visibility = Visibility.Collapsed;
                // _furnRename doubles as the marker that the verbs were added, so later rebuilds
                // do not insert them again. _likeBtn is made here only if no other head made it
                // first.
                if (LibVerbs != null && _furnRename == null)
                {
                    _furnRename = Hn.ToolBtn(this, "Rename…",
                        "Rename it: the name opens in the head; Save writes it.", null, new Action(StartRename));
                    _furnShape = Hn.ToolBtn(this, "Edit Its Shape…",
                        "The Assembler: its type, its sizes drawn in plan and elevation, its seats worked out.", null,
                        new Action(() => OpenAssembler(null, null)));
                    _likeBtn = _likeBtn ?? Hn.ToolBtn(this, "New Like This…",
                        "A new piece like this one: its record, its finishes and its sizes, asking its name.", null,
                        new Action(FurnNewLikeThis));
                    LibVerbs.Children.Insert(0, _furnRename);
                    LibVerbs.Children.Insert(1, _furnShape);
                    if (!LibVerbs.Children.Contains(_likeBtn))
                        LibVerbs.Children.Insert(2, _likeBtn);
                }
                foreach (UIElement verb in new UIElement[] { _furnRename, _furnShape, _likeBtn })
                    if (verb != null)
                        verb.Visibility = _isNew ? Visibility.Collapsed : Visibility.Visible;
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — the furniture head was not put on the frame", ex);
            }
        }

        /// <summary>
        /// Starts a new card on the same shelf from this card's spec values, description and sizes;
        /// nothing is written until the new card's own Save. It refuses while this card has unsaved
        /// edits. Each size is copied field by field without its id and renumbered from 1 in list
        /// order. Colours are not copied.
        /// </summary>
        private void FurnNewLikeThis()
        {
            if (_dirty)
            {
                Say("Save or Cancel the changes first: then New Like This… opens.", true);
                return;
            }
            try
            {
                LibraryCardWindow card = NewItem(_cats, _catId);
                foreach (var kv in _props) card._props[kv.Key] = kv.Value;
                card._desc = _desc;
                card._sizes = _sizes.Select((s, i) => new BlockSize
                {
                    L = s.L, W = s.W, Thickness = s.Thickness, Unit = s.Unit, Sort = i + 1,
                    Label = s.Label, Code = s.Code, SeatHeight = s.SeatHeight, Diameter = s.Diameter,
                    Fixing = s.Fixing, Finish = s.Finish, Materials = s.Materials, Shape = s.Shape,
                    ShapeVals = s.ShapeVals, SeatSide = s.SeatSide
                }).ToList();
                card.Saved = Saved;
                card.Show();
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — New Like This did not open", ex);
                Say("New Like This… did not open: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Shows the units chip and sets the foot. A new card shows what it still needs, and a name
        /// that differs from the stored one shows the rename words. Otherwise the library's record
        /// words appear when the foot is empty, shows a name line, or shows the default words.
        /// </summary>
        private void FurnFoot()
        {
            if (UnitChip != null) UnitChip.Visibility = Visibility.Visible;
            if (UnitText != null) UnitText.Text = Core.Types.MadeUnits.Word();
            if (_isNew) { SayReady(); return; }
            string was = _def != null ? _def.Name ?? "" : "";
            if (!string.Equals(was, _name ?? "", StringComparison.Ordinal))
            {
                Say(CardFrame.NameChangeWords(was, _name));
                return;
            }
            if (FootLine != null
                && (string.IsNullOrEmpty(FootLine.Text)
                    || FootLine.Text.StartsWith("Name: ", StringComparison.Ordinal)
                    || FootLine.Text == "The library's own record. A project that takes it gets its own copy."))
                Say("The library’s own record. A project that takes it gets its own copy.");
        }

        /// <summary>
        /// A missing spec value reads as "".
        /// </summary>
        private string Prop(string key)
        {
            string v;
            _props.TryGetValue(key, out v);
            return v ?? "";
        }

        /// <summary>
        /// Lays out the furniture sections: the picked size on the left, then what it is, its
        /// sizes, its finishes and the maker's links on the right. The Assembler button hides on a
        /// new card.
        /// </summary>
        private void FurnitureBody()
        {
            if (AsmBtn != null)
                AsmBtn.Visibility = _isNew ? Visibility.Collapsed : Visibility.Visible;
            PickedSize();
            WhatItIs();
            ItsSizes();
            Finishes();
            MakerPublishes();
        }

        /// <summary>
        /// Worked cases: with sizes a, b and c and _sizeSel equal to b's id, b is picked. With
        /// _sizeSel null, or naming a removed size, a is picked. No sizes gives null.
        /// </summary>
        private BlockSize SelSize()
        {
            if (_sizes == null || _sizes.Count == 0) return null;
            return _sizes.FirstOrDefault(s => s.Id != null && s.Id == _sizeSel) ?? _sizes[0];
        }

        /// <summary>
        /// Raises the first letter of each word, except the small joining words after the first
        /// word. Worked case: "height of the seat" becomes "Height of the Seat". Only the first
        /// character changes, so "uPPER" becomes "UPPER". Runs of spaces keep their empty words.
        /// </summary>
        private static string TitleCase(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return s ?? "";
            var small = new HashSet<string>(StringComparer.Ordinal)
                { "a", "an", "and", "of", "or", "the", "per", "in", "on", "to" };
            string[] words = s.Trim().Split(' ');
            for (int i = 0; i < words.Length; i++)
            {
                if (words[i].Length == 0) continue;
                if (i > 0 && small.Contains(words[i])) continue;
                if (char.IsLower(words[i][0]))
                    words[i] = char.ToUpperInvariant(words[i][0]) + words[i].Substring(1);
            }
            return string.Join(" ", words);
        }

        /// <summary>
        /// Draws the picked size's shape. When it has a non-empty geometry, it also shows the seats
        /// with the formula used, the seat edge and the footprint. Millimetres show as metres to
        /// two places: a seat edge of 1800 mm reads "1.80 m", and a footprint of 1,500,000 mm²
        /// reads "1.50 m²".
        /// </summary>
        private void PickedSize()
        {
            BlockSize size = SelSize();
            if (size == null) return;
            var panel = new StackPanel();
            ShapeGeom geom = MadeShapeView.GeomOf(size);
            string unit = SizeCardWindow.ResolveUnit();
            panel.Children.Add(MadeShapeView.Picture(this, _def, size, 248, 118, 0, 34, 2.4, true, unit, false));
            Grid table = Hn.Table(this, 90);
            if (geom != null && !geom.Empty)
            {
                ShapeFormulaDef formula = ShapeFormula.SeatsFor(geom.Kind);
                Hn.Row(this, table, "Seats", geom.Seats.ToString() + "  ·  "
                    + ShapeFormula.Display(formula.Expr) + (formula.Yours ? " · yours" : ""));
                Hn.Row(this, table, "Seat Edge",
                    (geom.SeatEdgeMm / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " m");
                Hn.Row(this, table, "Footprint",
                    (geom.AreaMm2 / 1e6).ToString("0.00", CultureInfo.InvariantCulture) + " m²");
            }
            else
                Hn.Row(this, table, "Shape", "none yet — Edit in the Assembler gives it one");
            panel.Children.Add(table);
            LeftHost.Children.Add(Hn.Group(this, "The Picked Size",
                FurnitureSizes.Title(size) + ((size.Finish ?? "").Trim().Length > 0 ? " · " + size.Finish.Trim() : ""),
                null, panel, false, Folded("picked"), shut => Fold("picked", shut)));
        }

        /// <summary>
        /// A stored item shows the read-only table with a button to the Assembler. A new one gets
        /// editable rows for name, shelf, maker, type, materials, description, notes and the
        /// category's remaining fields.
        /// </summary>
        private void WhatItIs()
        {
            if (!_isNew) { WhatItIsRead(); return; }
            var panel = new StackPanel();
            Grid table = Hn.Table(this);
            Hn.RowCell(this, table, "Name", Hn.Box(this, _name, t =>
            {
                _name = t;
                HeadName.Text = t;
                Touched();
            }));
            if (_isNew) Hn.RowCell(this, table, "Shelf", ShelfCombo());
            else Hn.Row(this, table, "Shelf", CatPath(_catId));
            foreach (string[] row in CoreRows)
            {
                string key = row[0];
                Hn.RowCell(this, table, row[1], Hn.Box(this, Prop(key), t =>
                {
                    _props[key] = t;
                    Touched();
                }));
            }
            TextBox desc = Hn.Box(this, _desc, t => { _desc = t; Touched(); });
            desc.TextWrapping = TextWrapping.Wrap;
            desc.AcceptsReturn = true;
            desc.MaxHeight = 70;
            Hn.RowCell(this, table, "Description", desc);
            Hn.RowCell(this, table, "Your Notes", Hn.Box(this, Prop("install_notes"), t =>
            {
                _props["install_notes"] = t;
                Touched();
            }));
            // Category fields are left out when they are already shown above, owned by sizes,
            // handled elsewhere, hidden for furniture by CardLaw, or belong to a project.
            var shown = new HashSet<string>(CoreRows.Select(x => x[0]), StringComparer.OrdinalIgnoreCase)
                { "install_notes" };
            foreach (Data.CategoryField f in Fields())
            {
                if (shown.Contains(f.Key) || SizeOwned.Contains(f.Key)
                    || f.Key == "dimensions" || f.Key == "laying_pattern" || f.Key == "finish"
                    || f.Key == "application" || f.Key == "mount_height"
                    || !CardLaw.CardShowsField("furn", f.Key) || !string.IsNullOrEmpty(f.ProjectId))
                    continue;
                string key = f.Key;
                Hn.RowCell(this, table, TitleCase(f.Label), Hn.Box(this, Prop(key), t =>
                {
                    _props[key] = t;
                    Touched();
                }));
            }
            panel.Children.Add(table);
            RightHost.Children.Add(Hn.Group(this, "What It Is", null, null, panel, false,
                Folded("details"), shut => Fold("details", shut)));
        }

        /// <summary>
        /// The read-only twin of WhatItIs, with the same field filter. Empty values show as a dash,
        /// and changes go through the Assembler.
        /// </summary>
        private void WhatItIsRead()
        {
            Grid table = Hn.Table(this);
            Hn.Row(this, table, "Name", Or(_name));
            Hn.Row(this, table, "Shelf", CatPath(_catId));
            foreach (string[] row in CoreRows)
                Hn.Row(this, table, row[1], Or(Prop(row[0])));
            Hn.Row(this, table, "Description", Or(_desc));
            Hn.Row(this, table, "Your Notes", Or(Prop("install_notes")));
            var shown = new HashSet<string>(CoreRows.Select(x => x[0]), StringComparer.OrdinalIgnoreCase)
                { "install_notes" };
            foreach (Data.CategoryField f in Fields())
            {
                if (shown.Contains(f.Key) || SizeOwned.Contains(f.Key)
                    || f.Key == "dimensions" || f.Key == "laying_pattern" || f.Key == "finish"
                    || f.Key == "application" || f.Key == "mount_height"
                    || !CardLaw.CardShowsField("furn", f.Key) || !string.IsNullOrEmpty(f.ProjectId))
                    continue;
                Hn.Row(this, table, TitleCase(f.Label), Or(Prop(f.Key)));
            }
            Button change = Hn.BtnSmall(this, "Change in the Assembler…", () => OpenAssembler(null, null));
            change.ToolTip = "Name, maker, sizes and finishes are changed in the Assembler.";
            RightHost.Children.Add(Hn.Group(this, "What It Is", null, null, table, false,
                Folded("details"), shut => Fold("details", shut), change));
        }

        /// <summary>
        /// Shows the sizes as tiles or as a table, with pills to switch. Worked subtitles: six
        /// sizes in three shapes and two finishes read "6 · 3 sizes × 2 finishes". With one finish
        /// or none, only "6" shows. No sizes reads "comes one way".
        /// </summary>
        private void ItsSizes()
        {
            var panel = new StackPanel();
            int finishes = _sizes.Select(s => (s.Finish ?? "").Trim())
                                 .Where(f => f.Length > 0)
                                 .Distinct(StringComparer.OrdinalIgnoreCase).Count();
            int shapes = _sizes.Select(s => FurnitureSizes.Title(s))
                               .Distinct(StringComparer.OrdinalIgnoreCase).Count();
            string subtitle = _sizes.Count != 0
                ? _sizes.Count.ToString() + (finishes > 1
                    ? " · " + shapes + " sizes × " + finishes + " finishes" : "")
                : "comes one way";
            string unit = SizeCardWindow.ResolveUnit();
            if (_sizes.Count == 0)
                panel.Children.Add(Hn.Hint(this, "This comes one way — "
                    + (Prop("brand").Trim().Length == 0 ? "its maker" : Prop("brand").Trim())
                    + " publishes no sizes or order codes for it. ＋ Add a Size opens the Assembler, if you measure it off their drawing."));
            else if (!_sizesAsTable)
            {
                // One scale is fitted over every size, so all tiles are drawn at the same scale
                // and compare directly.
                double scale = MadeShapeView.FitScale(_sizes.Select(z => MadeShapeView.GeomOf(z)), 112, 54, 0);
                BlockSize picked = SelSize();
                var tiles = new WrapPanel { Margin = new Thickness(6, 6, 0, 1) };
                foreach (BlockSize me in _sizes)
                {
                    string sub = ((me.Code ?? "").Trim().Length > 0 ? me.Code.Trim() + " · " : "")
                                 + FurnitureList.SeatsWords(FurnitureShapes.SeatsOf(me));
                    // Clicking a tile picks that size and rebuilds; its second action opens the
                    // size card.
                    tiles.Children.Add(MadeShapeView.CardTile(this, me, scale, ReferenceEquals(picked, me), false,
                        FurnitureSizes.Title(me) + ((me.Finish ?? "").Trim().Length > 0 ? " · " + me.Finish.Trim() : ""),
                        sub, unit,
                        () => { _sizeSel = me.Id; Build(); },
                        () => OpenSizeCard(me), _def, false));
                }
                // The add tile needs a stored item, since it opens the Assembler.
                if (!_isNew) tiles.Children.Add(AddSizeTile());
                panel.Children.Add(tiles);
            }
            else
            {
                var cols = new Hn.Col[]
                {
                    new Hn.Col("Size", 0, 1), new Hn.Col("Finish", 90), new Hn.Col("Order Code", 100),
                    new Hn.Col("Seats", 44), Hn.Acts(2)
                };
                panel.Children.Add(Hn.ListHead(this, cols));
                for (int i = 0; i < _sizes.Count; i++)
                {
                    BlockSize size = _sizes[i];
                    var acts = new StackPanel { Orientation = Orientation.Horizontal };
                    acts.Children.Add(Hn.RowAct(this, "✎", "Edit in the Assembler, on this size.", null,
                        () => OpenAssembler("sizes", size.Id)));
                    Border row = Hn.ListRow(this, cols, new UIElement[]
                    {
                        Hn.Value(this, FurnitureSizes.Title(size)),
                        Hn.Value(this, Or(size.Finish)),
                        Hn.Mono(this, Or(size.Code)),
                        Hn.Value(this, FurnitureShapes.SeatsOf(size).ToString()),
                        acts
                    }, false, null);
                    // A double-click outside the row's action buttons opens that size's card.
                    row.PreviewMouseLeftButtonDown += (o, e) =>
                    {
                        if (e.ClickCount == 2 && !Hn.OnAct(row, e))
                        {
                            e.Handled = true;
                            OpenSizeCard(size);
                        }
                    };
                    panel.Children.Add(row);
                }
            }
            if (_isNew)
                panel.Children.Add(Hn.Hint(this, "Save the piece first; its sizes are then made in the Assembler."));
            else
            {
                // In table view this button takes the place of the picture view's add tile.
                if (_sizesAsTable)
                    panel.Children.Add(Hn.BtnSmall(this, "＋  Add a Size", () => OpenAssembler("sizes")));
                panel.Children.Add(Hn.Hint(this, "Each size is a variant: its own shape, finish, order code and seats. Double-click one for its Size Card. ＋ Add a Size opens the Assembler on Its Sizes."));
            }
            var pills = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (bool table in new[] { false, true })
            {
                bool asTable = table;
                // Two pills, Pictures then Table; the one matching _sizesAsTable shows as on, and
                // clicking either sets the mode and rebuilds.
                Button pill = Hn.Pill(this, asTable ? "Table" : "Pictures", _sizesAsTable == asTable, () =>
                {
                    _sizesAsTable = asTable;
                    Build();
                });
                pill.Margin = new Thickness(asTable ? 2 : 0, 0, 0, 0);
                pills.Children.Add(pill);
            }
            RightHost.Children.Add(Hn.Group(this, "Its Sizes", subtitle, null, panel, false,
                Folded("sizes"), shut => Fold("sizes", shut), pills));
        }

        /// <summary>
        /// A tile in the size tile row that opens the Assembler on Its Sizes. The click is marked
        /// handled so it does not bubble further.
        /// </summary>
        private Border AddSizeTile()
        {
            var tile = new Border
            {
                Width = 130, MinHeight = 100, Margin = new Thickness(0, 0, 6, 6),
                Background = Brushes.Transparent, BorderBrush = B("HnEdge2"),
                BorderThickness = new Thickness(1), Cursor = Cursors.Hand
            };
            tile.Child = new TextBlock
            {
                Text = "＋ Add a Size", FontSize = 11, Foreground = B("HnInk2"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            tile.ToolTip = "Opens the Assembler on Its Sizes: a copy of a size, or a run of them.";
            tile.MouseLeftButtonUp += (s, e) =>
            {
                e.Handled = true;
                OpenAssembler("sizes");
            };
            return tile;
        }

        /// <summary>
        /// Opens the size card modally with its place in the list, counted from 1. A size no longer
        /// in the list gets IndexOf -1 and so index 0. If the card asks for the Assembler, it opens
        /// on that size once the card closes.
        /// </summary>
        private void OpenSizeCard(BlockSize s)
        {
            try
            {
                int index = _sizes.IndexOf(s) + 1;
                var card = new SizeCardWindow(s, _def == null ? null : _def.Name,
                    HeadCat == null ? null : HeadCat.Text, Prop("page_url"),
                    new SizeCardContext { Index = index, Count = _sizes.Count });
                card.Owner = this;
                card.ShowDialog();
                if (card.WantsAssembler) OpenAssembler("sizes", s.Id);
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — the size card did not open", ex);
                Say("The size card did not open: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Two editable link rows, for the product page and the data sheet. A link cell's complaint
        /// shows in amber on the foot.
        /// </summary>
        private void MakerPublishes()
        {
            Grid table = Hn.Table(this);
            Hn.RowCell(this, table, "Product Page", Hn.LinkCell(this, Prop("page_url"),
                t => { _props["page_url"] = t; Touched(); },
                s => Say(s, true)));
            Hn.RowCell(this, table, "Data Sheet", Hn.LinkCell(this, Prop("datasheet_url"),
                t => { _props["datasheet_url"] = t; Touched(); },
                s => Say(s, true)));
            RightHost.Children.Add(Hn.Group(this, "What the Maker Publishes", null, null, table, false,
                Folded("maker"), shut => Fold("maker", shut)));
        }

        /// <summary>
        /// The Assembler button opens it on the whole piece, with no section or size.
        /// </summary>
        private void Assembler_Click(object sender, RoutedEventArgs e)
        {
            OpenAssembler(null, null);
        }

        private void OpenAssembler(string section)
        {
            OpenAssembler(section, null);
        }

        /// <summary>
        /// Opens the Assembler on the stored record, after settling unsaved edits. Stay Here
        /// returns, Save and Open stops if the save fails, and Drop Them clears the flag and takes
        /// a new snapshot. Only when the Assembler returns true are the record's head fields copied
        /// onto _def; the card is then reloaded and rebuilt, and Saved is told.
        /// </summary>
        private void OpenAssembler(string section, string sizeRowId)
        {
            if (_isNew || _def == null || string.IsNullOrEmpty(_def.Id))
            {
                Say("Save the piece first; then it opens in the Assembler.", true);
                return;
            }
            if (_dirty)
            {
                AskAnswer answer = Ask.Three(this, "Edit in the Assembler",
                    "Save the changes on this card first?",
                    "The Assembler opens on the library's record.",
                    "Save and Open", "Drop Them and Open", "Stay Here",
                    "Dropped changes cannot be brought back.");
                if (answer == AskAnswer.Cancel) return;
                if (answer == AskAnswer.Act && !Save()) return;
                if (answer == AskAnswer.Second)
                {
                    _dirty = false;
                    _opened = Snap();
                }
            }
            try
            {
                Window assembler = AssemblerWindow.EditPieceAtSize(_cats, _def, sizeRowId);
                assembler.Owner = this;
                if (assembler.ShowDialog() != true) return;
                // The record is read back by id from the whole library. If it is not found, _def
                // keeps its old values, but the card still reloads.
                BlockDef fresh = Db.GetAllBlocks().FirstOrDefault(b => b != null && b.Id == _def.Id);
                if (fresh != null)
                {
                    _def.Name = fresh.Name;
                    _def.Description = fresh.Description;
                    _def.CategoryId = fresh.CategoryId;
                    _def.PhotoPath = fresh.PhotoPath;
                    _def.ThumbPath = fresh.ThumbPath;
                }
                // Load runs after _def is refreshed, so LoadFields and the new snapshot read the
                // Assembler's name and shelf.
                Load();
                _dirty = false;
                _opened = Snap();
                Title = "Library Card  |  " + _def.Name;
                Build();
                Say("Saved in the Assembler. Every size kept its id; a project with its own copy is told by Update From the Library.");
                if (Saved != null)
                    try { Saved(_def); }
                    catch { }
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — the Assembler did not open", ex);
                Say("The Assembler did not open: " + ex.Message, true);
            }
        }

        // ------------------------------------------------------------------ the hardscape frame

        private CardFrame CFrame
        {
            // Made on first use and then kept.
            get
            {
                if (_cframe == null) _cframe = new CardFrame(this);
                return _cframe;
            }
        }

        /// <summary>
        /// The hardscape frame applies only when the item is neither furniture nor lighting.
        /// </summary>
        internal bool HardFrame
        {
            get { return IsHardscape() && !IsFurniture() && !IsLighting(); }
        }

        /// <summary>
        /// The hardscape body's current view, or the view a library card opens on before the body
        /// exists.
        /// </summary>
        internal string HardView
        {
            get
            {
                return _body != null ? _body.ViewNow
                                     : HardCardLaw.OpensOn(HardCardLaw.Door.Library);
            }
        }

        /// <summary>
        /// Highlights one row through the shared frame helper.
        /// </summary>
        internal void LightRow(string key)
        {
            CFrame.Light(key);
        }

        /// <summary>
        /// Opens a door in the hardscape body, making the body if needed.
        /// </summary>
        internal void HardOpen(string door)
        {
            Body().Open(door);
        }

        /// <summary>
        /// Null until the hardscape body exists.
        /// </summary>
        internal string HardDoorOpen
        {
            get { return _body != null ? _body.Door : null; }
        }

        /// <summary>
        /// Changes the hardscape body's view and rebuilds.
        /// </summary>
        internal void ShowHardView(string view)
        {
            Body().View = view;
            Build();
        }

        /// <summary>
        /// Fixes the hardscape card at the same 900 by 640 as the other frames. A new item keeps
        /// the "Add ... Item" title the constructor set.
        /// </summary>
        private void HardCardSize()
        {
            try
            {
                if (!HardFrame) return;
                Width = 900;
                Height = 640;
                MinWidth = 900;
                MinHeight = 640;
                ResizeMode = ResizeMode.CanMinimize;
                if (!_isNew) Title = "Hardscape Card";
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — the card keeps its size", ex);
            }
        }

        /// <summary>
        /// Draws the hardscape frame: the widened picture column, then the right column and the
        /// left. Save is enabled only while colours are not missing, and a stored item that lost
        /// its colours gets an amber request. Then come the head and foot, and the last lit row is
        /// lit again.
        /// </summary>
        private void HardBuild()
        {
            CFrame.Clear();
            try
            {
                if (BodyGrid != null && BodyGrid.ColumnDefinitions.Count > 0)
                    BodyGrid.ColumnDefinitions[0].Width = new GridLength(342);
                if (LeftScroll != null)
                    LeftScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — the picture column was not widened", ex);
            }
            HardFinishes();
            HardLeft();
            if (SaveBtn != null) SaveBtn.IsEnabled = !ColoursMissing();
            if (!_isNew && ColoursMissing())
                Say("Add the colour(s) this item comes in to save it.", true);
            HardHead();
            HardFoot();
            if (!string.IsNullOrEmpty(CFrame.Lit)) CFrame.Light(CFrame.Lit);
        }

        /// <summary>
        /// Builds the hardscape head like the furniture one, with a ledger mark on the tier chip
        /// and a plain shelf chip. The Rename and New Like This verbs are inserted once, marked by
        /// _renameBtn, and hidden on a new card.
        /// </summary>
        private void HardHead()
        {
            try
            {
                if (FrameHeadHost == null || !HardFrame) return;
                FrameHeadHost.Children.Clear();
                FrameHeadHost.Visibility = Visibility.Visible;
                if (TopBar != null) TopBar.Height = 34;
                if (LibVerbs != null) DockPanel.SetDock(LibVerbs, Dock.Right);
                if (LibIdentity != null) LibIdentity.Visibility = Visibility.Collapsed;
                Border tier = CFrame.TierChip(CardTier.Library, "");
                CFrame.LedgerChip(tier);
                FrameHeadHost.Children.Add(tier);
                string was = _isNew ? null : _def == null ? null : _def.Name;
                if (_renaming || _isNew && string.IsNullOrWhiteSpace(_name))
                {
                    TextBox box;
                    FrameHeadHost.Children.Add(CFrame.NameEditor(_name, was,
                        s => { _name = s; Touched(); NameFoot(); },
                        () =>
                        {
                            if (!_renaming) return;
                            _renaming = false;
                            Dispatcher.BeginInvoke(new Action(Build));
                        }, out box));
                    if (_renaming)
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try { box.Focus(); box.SelectAll(); }
                            catch { }
                        }), DispatcherPriority.Input);
                }
                else
                    FrameHeadHost.Children.Add(CFrame.NameTitle(_name, was, null, new Action(StartRename)));
                Border chip = Hn.Chip(this, CatPath(_catId), false);
                chip.Margin = new Thickness(10, 0, 0, 0);
                FrameHeadHost.Children.Add(chip);
                if (LibVerbs != null && _renameBtn == null)
                {
                    _renameBtn = Hn.ToolBtn(this, "Rename…",
                        "Rename it: the name opens in the head; Save writes it.", null, new Action(StartRename));
                    _likeBtn = Hn.ToolBtn(this, "New Like This…",
                        "A new stone like this one: its material, colours, finishes and sizes, asking its name.", null,
                        new Action(NewLikeThis));
                    LibVerbs.Children.Insert(0, _renameBtn);
                    LibVerbs.Children.Insert(1, _likeBtn);
                }
                if (_renameBtn != null)
                    _renameBtn.Visibility = _isNew ? Visibility.Collapsed : Visibility.Visible;
                if (_likeBtn != null)
                    _likeBtn.Visibility = _isNew ? Visibility.Collapsed : Visibility.Visible;
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — the head was not put on the frame", ex);
            }
        }

        /// <summary>
        /// Turns the name in the head into an editor at the next rebuild.
        /// </summary>
        private void StartRename()
        {
            _renaming = true;
            Build();
        }

        /// <summary>
        /// Runs on each keystroke in the name editor. A new card repeats what it needs, and a
        /// changed name shows the rename words. The stored name brings back the library's record
        /// words.
        /// </summary>
        private void NameFoot()
        {
            if (_isNew) { SayReady(); return; }
            string was = _def != null ? _def.Name ?? "" : "";
            if (!string.Equals(was, _name ?? "", StringComparison.Ordinal))
            {
                Say(CardFrame.NameChangeWords(was, _name));
                return;
            }
            Say("The library's own record. A project that takes it gets its own copy.");
        }

        /// <summary>
        /// Starts a new hardscape card on the same shelf from this card's spec values, description,
        /// colours and sizes, asking its name; nothing is written until the new card's own Save.
        /// The colours are new objects, so renaming one on the new card leaves these alone. Sizes
        /// keep only length, width, thickness and unit, renumbered from 1.
        /// </summary>
        private void NewLikeThis()
        {
            if (_dirty)
            {
                Say("Save or Cancel the changes first: then New Like This… opens.", true);
                return;
            }
            try
            {
                LibraryCardWindow card = NewItem(_cats, _catId);
                foreach (var kv in _props) card._props[kv.Key] = kv.Value;
                card._desc = _desc;
                card._colours = _colours.Select(c => new ItemColour
                {
                    Name = c.Name, Hex = c.Hex, Code = c.Code
                }).ToList();
                card._sizes = _sizes.Select((s, i) => new BlockSize
                {
                    L = s.L, W = s.W, Thickness = s.Thickness, Unit = s.Unit, Sort = i + 1
                }).ToList();
                card.Saved = Saved;
                card.Show();
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — New Like This did not open", ex);
                Say("New Like This… did not open: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Makes the hardscape body once with the card's callbacks, then re-points it at the
        /// current fields on every call, as FurnBody does. The photo callbacks share _photo:
        /// RemovePhoto sets the index before removing, so the photo removed is the one the body
        /// names.
        /// </summary>
        private HardCardBody Body()
        {
            if (_body == null)
                _body = new HardCardBody(this, CFrame)
                {
                    Touched = new Action(Touched),
                    Rebuild = new Action(Build),
                    Say = (s, bad) => Say(s, bad),
                    MaterialAfterLists = new Action<string>(MaterialAfterLists),
                    Paste = new Action(Paste),
                    Browse = new Action(Browse),
                    ImageSearch = new Action(ImageSearch),
                    RemovePhoto = i => { _photo = i; RemovePhoto(); },
                    PickPhoto = i => { _photo = i; },
                    PhotoAt = () => _photo
                };
            HardCardBody body = _body;
            body.Name = _name;
            body.Props = _props;
            body.Desc = () => _desc;
            body.SetDesc = t => { _desc = t; };
            body.Colours = _colours;
            body.Sizes = _sizes;
            body.Photos = _photos;
            body.Shelf = ShelfMates();
            body.ShelfMe = _def == null || string.IsNullOrEmpty(_def.Id) ? "" : _def.Id;
            body.OpenMate = new Action<string>(OpenMate);
            return body;
        }

        /// <summary>
        /// Returns the shelf's items sorted by name ignoring case, as id and name pairs. A new card
        /// comes first with an empty id, since it has none yet. A failed read leaves only the new
        /// card, or nothing.
        /// </summary>
        private List<KeyValuePair<string, string>> ShelfMates()
        {
            var mates = new List<KeyValuePair<string, string>>();
            if (_isNew) mates.Add(new KeyValuePair<string, string>("", _name ?? ""));
            try
            {
                if (!string.IsNullOrEmpty(_catId))
                    foreach (BlockDef mate in Db.Library.Blocks()
                                 .Where(x => x != null && x.CategoryId == _catId)
                                 .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                        mates.Add(new KeyValuePair<string, string>(mate.Id, mate.Name));
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — the shelf was not read", ex);
            }
            return mates;
        }

        /// <summary>
        /// Replaces this card with a shelf mate's card, passing on the Saved callback, and closes
        /// this one. It refuses while there are unsaved edits, and does nothing for an id the
        /// library no longer has.
        /// </summary>
        private void OpenMate(string id)
        {
            if (_dirty)
            {
                Say("Save or Cancel the changes first: then the other card opens.", true);
                return;
            }
            try
            {
                BlockDef mate = Db.Library.Item(id);
                if (mate == null) return;
                new LibraryCardWindow(mate, _cats) { Saved = Saved }.Show();
                Hn.CloseQuietly(this);
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — a shelf mate did not open", ex);
            }
        }

        /// <summary>
        /// The right column is built first; HardBuild then adds the left one.
        /// </summary>
        private void HardFinishes()
        {
            Body().BuildRight(RightHost);
        }

        private void HardLeft()
        {
            LeftHost.Children.Add(Body().BuildLeft());
        }

        /// <summary>
        /// Shows the units chip and sets the foot. When colours are missing it says nothing, so
        /// HardBuild's amber request stays on the foot.
        /// </summary>
        private void HardFoot()
        {
            if (UnitChip != null) UnitChip.Visibility = Visibility.Visible;
            if (UnitText != null) UnitText.Text = Core.Types.MadeUnits.Word();
            if (_isNew) { SayReady(); return; }
            if (ColoursMissing()) return;
            string was = _def != null ? _def.Name ?? "" : "";
            if (!string.Equals(was, _name ?? "", StringComparison.Ordinal))
            {
                Say(CardFrame.NameChangeWords(was, _name));
                return;
            }
            if (FootLine != null
                && (string.IsNullOrEmpty(FootLine.Text)
                    || FootLine.Text.StartsWith("Name: ", StringComparison.Ordinal)))
                Say("The library's own record. A project that takes it gets its own copy.");
        }

        // ------------------------------------------------------------------ the light frame

        internal bool LightFrame
        {
            // The lighting frame is any item under a lighting root.
            get { return IsLighting(); }
        }

        /// <summary>
        /// Gives the lighting card the same fixed size as the other frames, with the picture column
        /// at 335.
        /// </summary>
        private void LightCardSize()
        {
            try
            {
                if (!LightFrame) return;
                Width = 900;
                Height = 640;
                MinWidth = 900;
                MinHeight = 640;
                ResizeMode = ResizeMode.CanMinimize;
                if (LeftColDef != null) LeftColDef.Width = new GridLength(335);
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — the card keeps its size", ex);
            }
        }

        /// <summary>
        /// Builds the lighting head. The brand and family boxes call it directly, so the summary
        /// follows each keystroke without a full rebuild. The name is an editor while _naming is
        /// set, otherwise a title whose click opens the editor. New Like This is added once, for
        /// stored items.
        /// </summary>
        private void LightHead()
        {
            try
            {
                if (FrameHeadHost == null || !LightFrame) return;
                FrameHeadHost.Children.Clear();
                FrameHeadHost.Visibility = Visibility.Visible;
                if (TopBar != null) TopBar.Height = 34;
                if (RefStrip != null) RefStrip.Visibility = Visibility.Collapsed;
                if (LibVerbs != null) DockPanel.SetDock(LibVerbs, Dock.Right);
                if (LibIdentity != null) LibIdentity.Visibility = Visibility.Collapsed;
                FrameHeadHost.Children.Add(CFrame.TierChip(CardTier.Library, ""));
                if (_naming)
                {
                    TextBox box;
                    FrameHeadHost.Children.Add(CFrame.NameEditor(_name, _def == null ? null : _def.Name,
                        t =>
                        {
                            _name = t;
                            Touched();
                            if (_isNew) SayReady();
                        },
                        () =>
                        {
                            if (!_naming) return;
                            _naming = false;
                            Dispatcher.BeginInvoke(new Action(Build));
                        }, out box));
                    // Unlike the other heads, this one posts focus every time the editor is drawn.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try { box.Focus(); box.SelectAll(); }
                        catch { }
                    }), DispatcherPriority.Input);
                }
                else
                    FrameHeadHost.Children.Add(CFrame.NameTitle(
                        string.IsNullOrWhiteSpace(_name) ? (_isNew ? "New Item" : "") : _name,
                        _isNew ? null : _def.Name,
                        "The library's record of the fitting.",
                        () => { _naming = true; LightHead(); }));
                if (!_isNew && LibVerbs != null && _likeBtn == null)
                {
                    _likeBtn = Hn.ToolBtn(this, "New Like This…",
                        "A new fitting on this shelf, starting from this one's record and codes: nothing is written before its Save.",
                        null, new Action(LightNewLikeThis));
                    LibVerbs.Children.Insert(0, _likeBtn);
                }
                FrameHeadHost.Children.Add(CFrame.ShelfPathChip(CatPath(_catId)));
                // The summary counts the product codes on the card, whether saved or not.
                FrameHeadHost.Children.Add(CFrame.What(LightCardLaw.LibraryWhat(Prop("brand").Trim(),
                    Prop("family").Trim(), _arts == null ? 0 : _arts.Count), 260));
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — the head was not put on the frame", ex);
            }
        }

        /// <summary>
        /// Starts a new fitting on the same shelf from this card's spec values as they stand now,
        /// plus a copy of each product code. The copies lose their id and block, and each marks ""
        /// as touched, so the new card's Save adds them and checks them for menus. The description
        /// is not copied, and the new card shares this card's owner.
        /// </summary>
        private void LightNewLikeThis()
        {
            try
            {
                LibraryCardWindow card = NewItem(_cats, _catId);
                foreach (var kv in _props) card._props[kv.Key] = kv.Value;
                foreach (LightVariant art in _arts)
                {
                    LightVariant copy = AddProductCodeWindow.Copy(art);
                    copy.Id = null;
                    copy.BlockId = null;
                    card._arts.Add(copy);
                    card._artTouched.Add("");
                }
                card.Saved = Saved;
                card.Owner = Owner;
                card.Show();
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — New Like This did not open", ex);
                Say("New Like This did not open: " + ex.Message, true);
            }
        }

        /// <summary>
        /// The picked view, or the one LightCardLaw opens a library card on.
        /// </summary>
        internal string LightView
        {
            get { return _lightView ?? LightCardLaw.OpensOn(LightCardLaw.Door.Library, false); }
        }

        /// <summary>
        /// Remembers the picked view and rebuilds.
        /// </summary>
        internal void ShowLightView(string word)
        {
            _lightView = word;
            Build();
        }

        /// <summary>
        /// The drawing scene follows the shelf path and the typed light type.
        /// </summary>
        private LightCardLaw.Scene SceneNow()
        {
            return LightCardLaw.SceneOf(CatPath(_catId), Prop("light_type").Trim());
        }

        /// <summary>
        /// Worked cases with three codes: at 2 gives the third code, and at -1 with _artSel 1 gives
        /// the second. At -1 with _artSel -1 or 5, it gives the first. No codes gives null.
        /// </summary>
        private LightVariant CodeFor(int at)
        {
            if (_arts == null || _arts.Count == 0) return null;
            if (at >= 0 && at < _arts.Count) return _arts[at];
            if (_artSel < 0 || _artSel >= _arts.Count) return _arts[0];
            return _arts[_artSel];
        }

        /// <summary>
        /// Draws the beam from the code's values or, without a code, from the card's own spec
        /// values. The IP falls back to the card's value when the code leaves it blank. Linear
        /// scenes are flagged to the drawing.
        /// </summary>
        private FrameworkElement BeamOf(LightVariant v)
        {
            LightCardLaw.Scene scene = SceneNow();
            string beam = v != null ? v.Beam : Prop("beam_angle").Trim();
            string cct = v != null ? v.Cct : Prop("colour_temp").Trim();
            string ip = v != null && !string.IsNullOrWhiteSpace(v.Ip) ? v.Ip : Prop("ip_rating").Trim();
            return LightBeamPic.Draw(this, scene, LightCardLaw.BeamToDraw(beam, scene), cct,
                v == null ? "" : v.Lumen, ip, scene == LightCardLaw.Scene.Linear, 320, 261);
        }

        /// <summary>
        /// Builds the line under the beam: the code, then " — " and its wattage, lumen, beam and
        /// colour temperature, joined by commas and ended with a full stop. A part is left out when
        /// LightCardLaw.First gives nothing for it, and with no parts the code stands alone. Linear
        /// fittings read lumen a metre and drop the beam.
        /// </summary>
        private string BeamWords(LightVariant v)
        {
            if (v == null) return "No product code yet: ＋ Add a Product Code.";
            bool linear = SceneNow() == LightCardLaw.Scene.Linear;
            var parts = new List<string>();
            if (LightCardLaw.First(v.Wattage).Length > 0)
                parts.Add(LightCardLaw.First(v.Wattage) + " W");
            if (LightCardLaw.First(v.Lumen).Length > 0)
                parts.Add(LightCardLaw.First(v.Lumen) + (linear ? " lm a metre" : " lm"));
            if (!linear && LightCardLaw.First(v.Beam).Length > 0)
                parts.Add(LightCardLaw.First(v.Beam) + "°");
            if (LightCardLaw.First(v.Cct).Length > 0)
                parts.Add(LightCardLaw.First(v.Cct) + " K");
            string words = v.Code + (parts.Count > 0 ? " — " + string.Join(", ", parts.ToArray()) + "." : "");
            if (LightCardLaw.TwoNumbers(v.Lumen))
                words += " The amber dot: two numbers were in the Lumen cell; the dot asks which.";
            return words;
        }

        /// <summary>
        /// Redraws the beam and its line for one row without rebuilding the card, and only while
        /// the Beam view shows. A drawing failure is noted and leaves the old picture.
        /// </summary>
        private void PointAt(int at)
        {
            try
            {
                if (LightView != "Beam" || _beamHost == null) return;
                LightVariant v = CodeFor(at);
                _beamHost.Content = BeamOf(v);
                if (_beamLine != null) _beamLine.Text = BeamWords(v);
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — the beam did not redraw", ex);
            }
        }

        /// <summary>
        /// Draws the lighting frame's left column: view tabs, the beam in the Beam view, the
        /// picture, and the shelf. Picture adds its group straight to LeftHost, so the count taken
        /// before shows whether it did. The group is then taken back off. It shows whole only in
        /// the Photo view; otherwise the compact PhotoRow takes its place.
        /// </summary>
        private void LightPicture()
        {
            var panel = new StackPanel();
            Grid tabs = CFrame.Tabs(LightCardLaw.Views(LightCardLaw.Door.Library), LightView,
                new Action<string>(ShowLightView));
            tabs.Margin = new Thickness(6, 6, 6, 4);
            panel.Children.Add(tabs);
            if (LightView == "Beam")
            {
                _beamHost = new ContentControl
                {
                    Content = BeamOf(CodeFor(-1)),
                    Margin = new Thickness(6, 0, 6, 0)
                };
                panel.Children.Add(_beamHost);
                _beamLine = new TextBlock
                {
                    Text = BeamWords(CodeFor(-1)), FontSize = 11, Foreground = B("HnInk2"),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 5, 8, 4)
                };
                panel.Children.Add(_beamLine);
            }
            else
            {
                _beamHost = null;
                _beamLine = null;
            }
            int before = LeftHost.Children.Count;
            Picture();
            if (LeftHost.Children.Count > before)
            {
                UIElement photoGroup = LeftHost.Children[LeftHost.Children.Count - 1];
                LeftHost.Children.RemoveAt(LeftHost.Children.Count - 1);
                if (LightView == "Photo") panel.Children.Add(photoGroup);
                else panel.Children.Add(PhotoRow());
            }
            panel.Children.Add(OnItsShelf());
            LeftHost.Children.Add(panel);
        }

        /// <summary>
        /// A compact photo line: paste, browse and search buttons on the right, a thumbnail of the
        /// picked photo, and a photo count. A missing or unreadable file leaves the thumbnail
        /// empty.
        /// </summary>
        private UIElement PhotoRow()
        {
            var row = new DockPanel { Margin = new Thickness(8, 4, 8, 4) };
            var acts = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var act in new[]
            {
                Tuple.Create("Paste", "Paste the picture on the clipboard.", new Action(Paste)),
                Tuple.Create("Browse…", "Copy a picture from disk into the library.", new Action(Browse)),
                Tuple.Create("🔎", "Search the web for this item, then copy an image and Paste.", new Action(ImageSearch))
            })
            {
                Button btn = Hn.BtnSmall(this, act.Item1, act.Item3);
                btn.ToolTip = act.Item2;
                btn.Margin = new Thickness(4, 0, 0, 0);
                acts.Children.Add(btn);
            }
            DockPanel.SetDock(acts, Dock.Right);
            row.Children.Add(acts);
            var thumb = new Border
            {
                Width = 46, Height = 34, Margin = new Thickness(0, 0, 8, 0),
                BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1), Background = B("HnShot")
            };
            try
            {
                string path = _photo >= 0 && _photo < _photos.Count ? _photos[_photo] : null;
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    ImageSource src = ImageCache.Get(path, 120);
                    if (src != null)
                        thumb.Child = new Image { Source = src, Stretch = Stretch.UniformToFill };
                }
            }
            catch { }
            DockPanel.SetDock(thumb, Dock.Left);
            row.Children.Add(thumb);
            row.Children.Add(new TextBlock
            {
                Text = _photos.Count != 0
                    ? _photos.Count.ToString() + (_photos.Count == 1 ? " photo" : " photos")
                    : "no photo yet · its beam is its picture",
                FontSize = 11,
                Foreground = B("HnInk3"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            return row;
        }

        /// <summary>
        /// Chips for up to eight distinct item names on the card's shelf. The stored name is put
        /// first when it is not among them, and the chip whose name equals the stored name shows as
        /// selected. A failed read leaves only the label.
        /// </summary>
        private UIElement OnItsShelf()
        {
            var panel = new StackPanel { Margin = new Thickness(8, 4, 8, 6) };
            var chips = new WrapPanel();
            chips.Children.Add(new TextBlock
            {
                Text = "On Its Shelf", FontSize = 11, Foreground = B("HnInk2"),
                Margin = new Thickness(0, 0, 8, 4), VerticalAlignment = VerticalAlignment.Center
            });
            try
            {
                List<string> names = Db.Library.Blocks()
                    .Where(b => b != null && b.CategoryId == _catId)
                    .Select(b => b.Name)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct()
                    .Take(8)
                    .ToList();
                if (!_isNew && _def != null && !names.Contains(_def.Name))
                    names.Insert(0, _def.Name);
                foreach (string name in names)
                {
                    bool me = _def != null && name == _def.Name;
                    chips.Children.Add(new Border
                    {
                        Padding = new Thickness(6, 1, 6, 1),
                        Margin = new Thickness(0, 0, 4, 4),
                        CornerRadius = new CornerRadius(2),
                        Background = me ? B("HnSel") : B("HnSunken"),
                        BorderBrush = me ? B("HnSelEdge") : B("HnEdge"),
                        BorderThickness = new Thickness(1),
                        Child = new TextBlock
                        {
                            Text = name, FontSize = 10.5,
                            Foreground = me ? B("HnSelInk") : B("HnInk2"),
                            MaxWidth = 150, TextTrimming = TextTrimming.CharacterEllipsis
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — the shelf was not read", ex);
            }
            panel.Children.Add(chips);
            return panel;
        }

        /// <summary>
        /// Builds the lighting What It Is table. The name row shows only on a new card; brand and
        /// family edits redraw the head; the mounting row shows only when it already has a value.
        /// The other fields follow LightRef's order, skipping those shown above, handled elsewhere,
        /// hidden for lighting by CardLaw, held by a project, or refused by the frame. The product
        /// page comes last.
        /// </summary>
        private void LightWhatItIs()
        {
            Grid table = Hn.Table(this);
            if (_isNew)
                Hn.RowCell(this, table, "Name", Hn.Box(this, _name, t =>
                {
                    _name = t;
                    Touched();
                    SayReady();
                }));
            Hn.RowCell(this, table, "Brand", Hn.Box(this, Prop("brand").Trim(), t =>
            {
                _props["brand"] = t;
                Touched();
                LightHead();
            }));
            Hn.RowCell(this, table, "Family", Hn.Box(this, Prop("family").Trim(), t =>
            {
                _props["family"] = t;
                Touched();
                LightHead();
            }));
            Hn.RowCell(this, table, "Type", LightBeamPic.TypePick(this, Prop("light_type").Trim(), t =>
            {
                _props["light_type"] = t;
                Touched();
            }));
            if (Prop("mounting").Trim().Length > 0)
                Hn.RowCell(this, table, "Mounted", Hn.Box(this, Prop("mounting").Trim(), t =>
                {
                    _props["mounting"] = t;
                    Touched();
                }));
            var shown = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                { "brand", "family", "light_type", "mounting", "page_url" };
            foreach (Data.CategoryField f in LightRef.OrderFields(Fields(), _arts != null && _arts.Count > 0))
            {
                if (f == null || shown.Contains(f.Key)
                    || f.Key == "dimensions" || f.Key == "laying_pattern" || f.Key == "finish"
                    || f.Key == "application" || f.Key == "mount_height"
                    || !CardLaw.CardShowsField("light", f.Key) || !string.IsNullOrEmpty(f.ProjectId)
                    || CardFrame.Refused(f.Label))
                    continue;
                string key = f.Key;
                Hn.RowCell(this, table, f.Label, Hn.Box(this, Prop(key).Trim(), t =>
                {
                    _props[key] = t;
                    Touched();
                }));
            }
            Hn.RowCell(this, table, "Product Page", Hn.LinkCell(this, Prop("page_url").Trim(),
                t => { _props["page_url"] = t; Touched(); },
                s => Say(s, true)));
            RightHost.Children.Add(Hn.Group(this, "What It Is", null, null, table, false,
                Folded("whatitis"), shut => Fold("whatitis", shut)));
        }

        /// <summary>
        /// Builds the editable product code grid: a header row, then one row per code. Each cell
        /// writes straight into its code and marks it touched. Hovering moves the beam to the row,
        /// and keyboard focus also picks it. CCT and beam edits redraw the beam at once. The finish
        /// column, index 6, hides when no code has a finish.
        /// </summary>
        private void ProductsTyped()
        {
            var panel = new StackPanel();
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 0) };
            bool anyFinish = _arts.Any(x => !string.IsNullOrWhiteSpace(x.Finish));
            // Widths pair with the heads by index; a width of 0 makes that column take the
            // remaining space.
            for (int c = 0; c < ProductHeads.Length; c++)
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = ProductWidths[c] > 0 ? new GridLength(ProductWidths[c])
                                                 : new GridLength(1, GridUnitType.Star)
                });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < ProductHeads.Length; c++)
            {
                var head = new Border
                {
                    Background = B("HnKeyCell"),
                    Padding = new Thickness(3),
                    Visibility = c == 6 && !anyFinish ? Visibility.Collapsed : Visibility.Visible,
                    Child = new TextBlock
                    {
                        Text = ProductHeads[c], FontSize = 10.5, Foreground = B("HnInk2"),
                        TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
                    }
                };
                Grid.SetColumn(head, c);
                grid.Children.Add(head);
            }
            for (int r = 0; r < _arts.Count; r++)
            {
                int at = r;
                LightVariant art = _arts[r];
                // The row index is read before the row is added, so the first code lands in row 1,
                // under the heads in row 0.
                int gridRow = grid.RowDefinitions.Count;
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var cells = new List<FrameworkElement>
                {
                    Cell(art.Code, t => { art.Code = t; ArtTouched(art); }, true, false, true),
                    Cell(art.Wattage, t => { art.Wattage = t; ArtTouched(art); }, false,
                         LightCardLaw.TwoNumbers(art.Wattage), true),
                    Cell(art.Lumen, t => { art.Lumen = t; ArtTouched(art); }, false,
                         LightCardLaw.TwoNumbers(art.Lumen), true),
                    Cell(art.Cct, t => { art.Cct = t; ArtTouched(art); PointAt(at); }, false,
                         LightCardLaw.TwoNumbers(art.Cct), true),
                    Cell(art.Beam, t => { art.Beam = t; ArtTouched(art); PointAt(at); }, false,
                         LightCardLaw.TwoNumbers(art.Beam), true),
                    Cell(art.Ip, t => { art.Ip = t; ArtTouched(art); }, false, false, true),
                    Cell(art.Finish, t => { art.Finish = t; ArtTouched(art); }, false, false, false)
                };
                // Removal asks first. A stored code is queued in _artsGone for deletion at Save,
                // while an unsaved one simply leaves the list. The pick resets and the card
                // rebuilds, which renumbers the rows.
                Button remove = Hn.RowAct(this, "✕", "Take this product code out of the library.", null, () =>
                {
                    if (!Ask.Act(this, "Remove the Product Code",
                            "Remove product code \"" + art.Code + "\" from the library?",
                            "Any project that has already taken this code keeps its own row, but nothing will resolve back to a library code.",
                            "Remove " + (string.IsNullOrEmpty(art.Code) ? "the Code" : art.Code), "Keep It",
                            "This cannot be undone from here: the importer would have to bring it back."))
                        return;
                    if (!string.IsNullOrEmpty(art.Id)) _artsGone.Add(art.Id);
                    _arts.RemoveAt(at);
                    _artSel = -1;
                    Touched();
                    Build();
                });
                // The code cell is built with two set to false, so it is the TextBox itself and
                // the edit button can focus it.
                FrameworkElement codeCell = cells[0];
                Button edit = Hn.RowAct(this, "✎", "Type in this code's row.", null, () =>
                {
                    var codeBox = codeCell as TextBox;
                    if (codeBox != null)
                    {
                        codeBox.Focus();
                        codeBox.SelectAll();
                    }
                });
                var acts = new StackPanel { Orientation = Orientation.Horizontal };
                acts.Children.Add(edit);
                acts.Children.Add(remove);
                cells.Add(acts);
                for (int c = 0; c < cells.Count; c++)
                {
                    FrameworkElement cell = cells[c];
                    if (c == 6 && !anyFinish) cell.Visibility = Visibility.Collapsed;
                    cell.MouseEnter += (s, e) => PointAt(at);
                    cell.GotKeyboardFocus += (s, e) =>
                    {
                        _artSel = at;
                        PointAt(at);
                    };
                    Grid.SetRow(cell, gridRow);
                    Grid.SetColumn(cell, c);
                    grid.Children.Add(cell);
                }
            }
            panel.Children.Add(grid);
            Button add = Hn.BtnSmall(this, "＋ Add a Product Code", new Action(AddProductCode));
            add.Margin = new Thickness(0, 6, 0, 2);
            add.HorizontalAlignment = HorizontalAlignment.Stretch;
            add.HorizontalContentAlignment = HorizontalAlignment.Center;
            panel.Children.Add(add);
            RightHost.Children.Add(Hn.Group(this, "Products",
                _arts.Count == 0 ? "none" : _arts.Count.ToString() + (_arts.Count == 1 ? " code" : " codes"),
                null, panel, false, Folded("arts"), shut => Fold("arts", shut)));
        }

        /// <summary>
        /// Makes one grid cell: a code in monospace, a number boxed as a number, or plain text.
        /// When two is set, the box is wrapped with an amber dot that ignores the mouse, and the
        /// tip asks which number was meant.
        /// </summary>
        private FrameworkElement Cell(string value, Action<string> apply, bool code, bool two, bool number = true)
        {
            TextBox box = Hn.Box(this, value ?? "", t => apply(t));
            box.Margin = new Thickness(1);
            box.Height = 22;
            box.ToolTip = value;
            if (code)
            {
                box.FontFamily = new FontFamily("Consolas");
                box.Foreground = B("HnSelInk");
            }
            else if (number)
                Hn.Number(box);
            if (!two) return box;
            var holder = new Grid();
            holder.Children.Add(box);
            holder.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 6, Height = 6, Fill = B("HnAmber"),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(2), IsHitTestVisible = false,
                ToolTip = "Two numbers were here — which one?"
            });
            box.ToolTip = value + " — two numbers were here: which one?";
            return holder;
        }

        /// <summary>
        /// Adds a code through its dialog. On a stored item, the dialog gets a store action that
        /// writes to the library at once. On a new one, the code stays in memory, is marked touched
        /// under "", and waits for Add to the Library. Its sort follows the current last code; the
        /// new code is picked and the card rebuilt.
        /// </summary>
        private void AddProductCode()
        {
            try
            {
                var art = new LightVariant
                {
                    BlockId = _isNew ? null : _def.Id,
                    Code = "",
                    Sort = _arts.Count + 1
                };
                Action<LightVariant> store = null;
                if (!_isNew) store = lv => Db.AddLightVariant(lv);
                var dlg = new AddProductCodeWindow(art, _name, CatPath(_catId), Prop("light_type").Trim(),
                    _arts, store, FamilySheet()) { Owner = this };
                if (dlg.ShowDialog() != true)
                {
                    Say("No code added.");
                    return;
                }
                // If the dialog did not store the code, its id is cleared so that SaveArticles
                // adds it as new.
                if (!dlg.Stored)
                {
                    art.Id = null;
                    _artTouched.Add("");
                    Touched();
                }
                _arts.Add(art);
                _artSel = _arts.Count - 1;
                Build();
                Say(dlg.Stored
                    ? "Code " + art.Code + " added to the library."
                    : "Code " + art.Code + " added — Add to the Library stores it with the card.");
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — the new code did not open", ex);
                Say("Add a Product Code did not open: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Returns the card's own data sheet, else the first code's, else "".
        /// </summary>
        private string FamilySheet()
        {
            string sheet = Prop("datasheet_url").Trim();
            if (sheet.Length > 0) return sheet;
            LightVariant withSheet = _arts == null ? null
                : _arts.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.DatasheetUrl));
            return withSheet != null ? withSheet.DatasheetUrl.Trim() : "";
        }

        /// <summary>
        /// Worked cases: "C:\Sheets\fitting.pdf" gives "fitting.pdf", and "docs/sheet.pdf/" gives
        /// "sheet.pdf" once the trailing slash is dropped. A path that cannot be parsed is returned
        /// trimmed.
        /// </summary>
        private static string FileWord(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return "";
            try
            {
                string name = Path.GetFileName(p.Trim().TrimEnd('/'));
                return string.IsNullOrEmpty(name) ? p.Trim() : name;
            }
            catch
            {
                return p.Trim();
            }
        }

        /// <summary>
        /// Lists the maker's links for a fitting: data sheet, photometric file and CAD block.
        /// Worked case: files "a.ies" and "beam_wide.ies" read "a.ies · …wide.ies", the second cut
        /// to its last eight characters; any further files are not named. The CAD link is the first
        /// code's CAD link, or else the drawing's own path on a drawing-backed card.
        /// </summary>
        private void Publishes()
        {
            Grid table = Hn.Table(this);
            List<string> ies = _arts.Where(a => !string.IsNullOrWhiteSpace(a.IesUrl))
                                    .Select(a => FileWord(a.IesUrl)).ToList();
            string iesWords = ies.Count == 0 ? ""
                : ies.Count == 1 ? ies[0]
                : ies[0] + " · …" + (ies[1].Length > 8 ? ies[1].Substring(ies[1].Length - 8) : ies[1]);
            string cad = _arts.Select(a => a.CadUrl).FirstOrDefault(u => !string.IsNullOrWhiteSpace(u));
            if (cad == null)
                cad = _def != null && !_def.IsDataCard ? _def.SourceAbsPath ?? "" : "";
            string iesUrl = _arts.Select(a => a.IesUrl).FirstOrDefault(u => !string.IsNullOrWhiteSpace(u)) ?? "";
            PubRow(table, "Data Sheet", FamilySheet(), null);
            PubRow(table, "Photometric", iesUrl, iesWords);
            PubRow(table, "CAD Block", cad, null);
            RightHost.Children.Add(Hn.Group(this, "What the Maker Publishes", null, null, table, false,
                Folded("publishes"), shut => Fold("publishes", shut)));
        }

        /// <summary>
        /// A row with the text and an open button that hands the address to the shell's default
        /// handler; a failure is noted and said in amber. A blank address shows a dash. Otherwise
        /// the row shows the given words or the file name, with the full address as the tip.
        /// </summary>
        private void PubRow(Grid g, string label, string url, string words = null)
        {
            var row = new DockPanel();
            string u = (url ?? "").Trim();
            Button open = Hn.RowAct(this, "↗", "Open it.", u.Length == 0 ? "Nothing published here yet." : null, () =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    Fault.Note("LibraryCardWindow — a published file did not open", ex);
                    Say("Could not open it: " + ex.Message, true);
                }
            });
            DockPanel.SetDock(open, Dock.Right);
            row.Children.Add(open);
            row.Children.Add(new TextBlock
            {
                Text = u.Length != 0 ? words ?? FileWord(u) : "—",
                FontSize = 11.5,
                Foreground = B(u.Length == 0 ? "HnInk3" : "HnInk"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = u.Length == 0 ? null : u
            });
            Hn.RowCell(this, g, label, row);
        }

        /// <summary>
        /// The lighting frame's sections in drawing order: the left column first, then What It Is,
        /// Products and the maker's links on the right.
        /// </summary>
        private void LightBody()
        {
            LightPicture();
            LightWhatItIs();
            ProductsTyped();
            Publishes();
        }

        /// <summary>
        /// New codes all share the key "", so one touched unsaved code makes every unsaved code
        /// count as touched in SaveArticles.
        /// </summary>
        private void ArtTouched(LightVariant art)
        {
            Touched();
            if (art != null) _artTouched.Add(art.Id ?? "");
        }

        // ------------------------------------------------------------------ the plain card

        private void Picture()
        {
            // Draws the card's picture: the picked photo decoded through ImageCache at 520, or a
            // note. The note reads "this photo is missing" in amber when photos exist but the
            // picked one is absent or does not decode. With more than one photo, a stepper moves
            // between them. Paste, browse, remove and web search sit below.
            var panel = new StackPanel();
            var frame = new Border
            {
                Height = 130, Background = B("HnShot"), BorderBrush = B("HnEdge"),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            string path = _photo >= 0 && _photo < _photos.Count ? _photos[_photo] : null;
            bool shown = false;
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                try
                {
                    ImageSource src = ImageCache.Get(path, 520);
                    // A null decode is turned into an exception, so it takes the same path as a
                    // decoding failure.
                    if (src == null) throw new Exception("the picture did not decode");
                    frame.Child = new Image { Source = src, Stretch = Stretch.Uniform, Margin = new Thickness(4) };
                    frame.ToolTip = path;
                    shown = true;
                }
                catch (Exception ex)
                {
                    Fault.Note("LibraryCardWindow — the photo did not decode", ex);
                }
            }
            if (!shown)
                frame.Child = new TextBlock
                {
                    Text = _photos.Count == 0 ? "no photo yet" : "this photo is missing",
                    FontSize = 11,
                    Foreground = B(_photos.Count == 0 ? "HnInk3" : "HnAmber"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            panel.Children.Add(frame);
            if (_photos.Count > 1)
            {
                var stepper = new DockPanel { Margin = new Thickness(8, 5, 8, 0) };
                Button back = Hn.BtnSmall(this, "◀", () => Step(-1));
                Button next = Hn.BtnSmall(this, "▶", () => Step(1));
                DockPanel.SetDock(back, Dock.Left);
                DockPanel.SetDock(next, Dock.Right);
                stepper.Children.Add(back);
                stepper.Children.Add(next);
                stepper.Children.Add(new TextBlock
                {
                    Text = (_photo + 1).ToString() + " of " + _photos.Count.ToString() + "  ·  this one is the card",
                    FontSize = 10.5,
                    Foreground = B("HnInk3"),
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                });
                panel.Children.Add(stepper);
            }
            var acts = new UniformGrid { Columns = 3, Margin = new Thickness(8, 6, 8, 8) };
            acts.Children.Add(PhotoAct("Paste", "Paste the picture on the clipboard — in a browser, right-click an image and Copy image.", new Action(Paste)));
            acts.Children.Add(PhotoAct("Browse…", "Copy a picture from disk into the library.", new Action(Browse)));
            // Remove is disabled when there is no photo; it takes the picture off the card only.
            Button remove = PhotoAct("Remove", "Take this picture off the card. The file stays on disk.", new Action(RemovePhoto));
            remove.IsEnabled = _photos.Count > 0;
            acts.Children.Add(remove);
            panel.Children.Add(acts);
            Button search = Hn.BtnSmall(this, "🔎  Image Search", new Action(ImageSearch));
            search.Margin = new Thickness(8, 0, 8, 8);
            search.ToolTip = "Search the web for this item, then copy an image and Paste.";
            panel.Children.Add(search);
            LeftHost.Children.Add(Hn.Group(this, "Picture",
                _photos.Count != 0 ? _photos.Count.ToString() : "none",
                _photos.Count == 0 ? null : "ok", panel, false, Folded("photo"), shut => Fold("photo", shut)));
        }

        private Button PhotoAct(string text, string tip, Action act)
        {
            Button btn = Hn.BtnSmall(this, text, act);
            btn.Margin = new Thickness(2, 0, 2, 0);
            btn.HorizontalAlignment = HorizontalAlignment.Stretch;
            btn.HorizontalContentAlignment = HorizontalAlignment.Center;
            btn.ToolTip = tip;
            return btn;
        }

        /// <summary>
        /// Wraps round the list. Worked case with three photos: from 0, back gives (0 − 1 + 3) % 3
        /// = 2, and from 2, next gives 0. An empty list does nothing.
        /// </summary>
        private void Step(int by)
        {
            if (_photos.Count == 0) return;
            _photo = (_photo + by + _photos.Count) % _photos.Count;
            Build();
        }

        /// <summary>
        /// Builds the plain card's Details table: the name, the shelf picker when _askShelf is set,
        /// the description and the category's fields. A stored drawing-backed item warns that a new
        /// name also renames its drawing on Save.
        /// </summary>
        private void Details()
        {
            var panel = new StackPanel();
            Grid table = Hn.Table(this);
            Hn.RowCell(this, table, "Name", Hn.Box(this, _name, t =>
            {
                _name = t;
                HeadName.Text = t;
                Touched();
                if (_isNew) { SayReady(); return; }
                if (!_def.IsDataCard)
                    Say("Save renames the drawing on disk too, so the folders keep mirroring the category tree.");
            }));
            if (_askShelf) Hn.RowCell(this, table, "Shelf", ShelfCombo());
            TextBox desc = Hn.Box(this, _desc, t => { _desc = t; Touched(); });
            desc.TextWrapping = TextWrapping.Wrap;
            desc.AcceptsReturn = true;
            desc.MaxHeight = 70;
            Hn.RowCell(this, table, "Description", desc);
            int rows = 0;
            IEnumerable<Data.CategoryField> fields = IsLighting()
                ? LightRef.OrderFields(Fields(), _arts != null && _arts.Count > 0)
                : Fields();
            foreach (Data.CategoryField f in fields)
            {
                if (f.Key == "dimensions" || f.Key == "laying_pattern" || f.Key == "finish"
                    || f.Key == "application" || f.Key == "mount_height")
                    continue;
                // On hardscape, the colour field is left to the Colours group.
                if (f.Key == "colour" && IsHardscape()) continue;
                // CardLaw decides, per domain taken from the root's name, which fields the card
                // shows; fields tied to a project are skipped.
                if (!CardLaw.CardShowsField(Domain.FromRoot(RootWord()), f.Key)
                    || !string.IsNullOrEmpty(f.ProjectId))
                    continue;
                string val;
                _props.TryGetValue(f.Key, out val);
                string key = f.Key;
                // Hardscape materials use the material picker. Its Edit the Lists callback keeps
                // the value from build time, so MaterialAfterLists can tell whether the user
                // changed it.
                if (key == "material" && IsHardscape())
                    Hn.RowCell(this, table, f.Label, MaterialPick.Make(this, val,
                        t => { _props[key] = t; Touched(); },
                        () => MaterialAfterLists(val)));
                else
                    Hn.RowCell(this, table, f.Label, Hn.Box(this, val, t =>
                    {
                        _props[key] = t;
                        Touched();
                    }));
                // Counts only the fields shown; none gives the hint below.
                rows++;
            }
            if (IsLighting())
            {
                string page;
                _props.TryGetValue("page_url", out page);
                Hn.RowCell(this, table, "Product page", Hn.LinkCell(this, page,
                    t => { _props["page_url"] = t; Touched(); },
                    s => Say(s, true)));
            }
            panel.Children.Add(table);
            if (rows == 0)
                panel.Children.Add(Hn.Hint(this, "No spec fields on this category yet."));
            else if (IsLighting())
                panel.Children.Add(Hn.Hint(this, "Wattage, beam and colour temperature are the product code's, below."));
            RightHost.Children.Add(Hn.Group(this, "Details", null, null, panel, false,
                Folded("details"), shut => Fold("details", shut)));
        }

        /// <summary>
        /// The product list on the plain card, for lighting only. The list head is set up with the
        /// key "libcodes.ip", a rebuild action and a widest-cell measure for the code columns. A
        /// click picks a row, and a double-click outside the row's buttons picks and opens it.
        /// Removal works as in ProductsTyped.
        /// </summary>
        private void Articles()
        {
            if (!IsLighting()) return;
            var panel = new StackPanel();
            Hn.Col[] cols = Hn.CodeCols(null);
            Hn.FitCodeCols(this, cols, _arts);
            Hn.Widths("libcodes.ip", cols);
            panel.Children.Add(Hn.CenterHeads(Hn.ListHead(this, cols, "libcodes.ip", new Action(Build),
                col => Hn.CodeWidest(this, cols, _arts, col))));
            Action<LightVariant> openArt = art =>
            {
                _artSel = _arts.IndexOf(art);
                Build();
            };
            for (int i = 0; i < _arts.Count; i++)
            {
                int at = i;
                LightVariant art = _arts[i];
                bool picked = at == _artSel;
                Button remove = Hn.RowAct(this, "✕", "Take this product code out of the library.", null, () =>
                {
                    if (!Ask.Act(this, "Remove the Product Code",
                            "Remove product code \"" + art.Code + "\" from the library?",
                            "Any project that has already taken this code keeps its own row, but nothing will resolve back to a library code.",
                            "Remove " + (string.IsNullOrEmpty(art.Code) ? "the Code" : art.Code), "Keep It",
                            "This cannot be undone from here: the importer would have to bring it back."))
                        return;
                    if (!string.IsNullOrEmpty(art.Id)) _artsGone.Add(art.Id);
                    _arts.RemoveAt(at);
                    _artSel = -1;
                    Touched();
                    Build();
                });
                Button open = Hn.RowAct(this, "✎", "Open its code card · library.", null, () => openArt(art));
                var acts = new StackPanel { Orientation = Orientation.Horizontal };
                acts.Children.Add(open);
                acts.Children.Add(remove);
                Border row = Hn.ListRow(this, cols, Hn.CodeCells(this, art, null, acts), picked, () =>
                {
                    _artSel = at;
                    Build();
                }, true);
                row.PreviewMouseLeftButtonDown += (s, e) =>
                {
                    if (e.ClickCount < 2 || Hn.OnAct(row, e)) return;
                    e.Handled = true;
                    _artSel = at;
                    openArt(art);
                };
                panel.Children.Add(row);
            }
            panel.Children.Add(Hn.BtnSmall(this, "＋  Add a Product Code", new Action(AddProductCode)));
            RightHost.Children.Add(Hn.Group(this, "Products",
                _arts.Count == 0 ? "none" : _arts.Count.ToString(), null, panel, false,
                Folded("arts"), shut => Fold("arts", shut)));
        }

        /// <summary>
        /// Worked cases: an item that is not hardscape, or has any colour, gives false. A new
        /// hardscape card with none gives true. A stored one that had colours at opening and now
        /// has none gives true; one that never had colours gives false.
        /// </summary>
        private bool ColoursMissing()
        {
            return IsHardscape() && _colours.Count == 0 && (_isNew || _hadColours);
        }

        /// <summary>
        /// An unreadable colour string paints grey instead of failing.
        /// </summary>
        private static SolidColorBrush Paint(string hex)
        {
            try
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            }
            catch
            {
                return new SolidColorBrush(Colors.Gray);
            }
        }

        /// <summary>
        /// Builds the hardscape Colours group. It shows an amber note when only an old typed colour
        /// exists, and a chip per colour with a remove button and a right-click menu to rename or
        /// recode. Stock swatches sit in rows of eight, followed by an Any Colour picker with a
        /// name box. It also sets the Save button and the foot, since a missing colour blocks
        /// saving.
        /// </summary>
        private void Colours()
        {
            var panel = new StackPanel { Margin = new Thickness(8, 7, 8, 8) };
            string typed;
            _props.TryGetValue("colour", out typed);
            if (_colours.Count == 0 && !string.IsNullOrWhiteSpace(typed))
                panel.Children.Add(new TextBlock
                {
                    Text = "Typed before as \"" + typed.Trim() + "\" — add the real colour(s) it comes in.",
                    FontSize = 11, Foreground = B("HnAmber"), TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 6)
                });
            var chips = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            foreach (ItemColour col in _colours.ToList())
            {
                var grid = new Grid { Width = 156 };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
                grid.Children.Add(new Border
                {
                    Width = 24, Height = 24, Background = Paint(col.Hex),
                    BorderBrush = B("HnShot"), BorderThickness = new Thickness(1)
                });
                var words = new StackPanel
                {
                    Margin = new Thickness(6, 0, 4, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                words.Children.Add(new TextBlock
                {
                    Text = col.Name, FontSize = 12, Foreground = B("HnInk"),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                words.Children.Add(new TextBlock
                {
                    Text = col.Hex + " · " + col.Code, FontSize = 10.5, Foreground = B("HnInk3"),
                    FontFamily = new FontFamily("Consolas")
                });
                Grid.SetColumn(words, 1);
                grid.Children.Add(words);
                Button off = Hn.RowAct(this, "✕", "Take " + col.Name + " off", null, () =>
                {
                    _colours.Remove(col);
                    Touched();
                    Build();
                });
                off.Margin = new Thickness(0);
                off.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(off, 2);
                grid.Children.Add(off);
                var chip = new Border
                {
                    Child = grid,
                    Background = B("HnSunken"),
                    BorderBrush = B("HnEdge"),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(5, 4, 5, 4),
                    Margin = new Thickness(0, 0, 6, 6),
                    ToolTip = col.Name + " · " + col.Hex + " · code " + col.Code + " — right-click to rename or change its code"
                };
                var menu = new ContextMenu();
                var rename = new MenuItem { Header = "Rename…" };
                rename.Click += (s, e) =>
                {
                    string t = TextPrompt.Ask(this, "Rename the colour", "Its name, as the schedule says it:", col.Name);
                    if (t == null) return;
                    t = t.Trim();
                    if (t.Length == 0) return;
                    // A blank or cancelled name changes nothing. A name another colour already
                    // has, ignoring case, is refused.
                    if (_colours.Any(o => !ReferenceEquals(o, col)
                                          && string.Equals(o.Name, t, StringComparison.OrdinalIgnoreCase)))
                    {
                        Say("There is already a colour called " + t + ".", true);
                        return;
                    }
                    col.Name = t;
                    Touched();
                    Build();
                };
                var recode = new MenuItem { Header = "Change Its Code…" };
                recode.Click += (s, e) =>
                {
                    string t = TextPrompt.Ask(this, "The colour's code",
                        "The letters the variant code ends with for " + col.Name + " (up to four):", col.Code);
                    if (t == null) return;
                    // The code is cleaned by ItemColours.CleanCode, and one that cleans to nothing
                    // is ignored. A code another colour already uses, ignoring case, is refused.
                    t = ItemColours.CleanCode(t);
                    if (t.Length == 0) return;
                    if (_colours.Any(o => !ReferenceEquals(o, col)
                                          && string.Equals(o.Code, t, StringComparison.OrdinalIgnoreCase)))
                    {
                        Say("Another colour of this item already has the code " + t + ".", true);
                        return;
                    }
                    col.Code = t;
                    Touched();
                    Build();
                };
                menu.Items.Add(rename);
                menu.Items.Add(recode);
                chip.ContextMenu = menu;
                chips.Children.Add(chip);
            }
            if (_colours.Count > 0) panel.Children.Add(chips);
            var swatches = new UniformGrid { Columns = 8, Margin = new Thickness(0, 0, 0, 6) };
            foreach (string[] stone in ItemColours.Stones)
            {
                string name = stone[0];
                string hex = stone[1];
                var swatch = new Button
                {
                    Height = 20, Margin = new Thickness(0, 0, 3, 3), Background = Paint(hex),
                    BorderBrush = B("HnShot"), BorderThickness = new Thickness(1), Cursor = Cursors.Hand,
                    ToolTip = "Add " + name + " · " + hex
                };
                swatch.Click += (s, e) => AddColour(name, hex);
                swatches.Children.Add(swatch);
            }
            panel.Children.Add(swatches);
            var any = new DockPanel { LastChildFill = false };
            any.Children.Add(new TextBlock
            {
                Text = "Any Colour", FontSize = 12, Foreground = B("HnInk2"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0)
            });
            var anySw = new Button
            {
                Width = 34, Height = 22, Background = Paint(_anyHex), BorderBrush = B("HnEdge"),
                BorderThickness = new Thickness(1), Cursor = Cursors.Hand, ToolTip = "Pick the colour",
                Margin = new Thickness(0, 0, 6, 0)
            };
            anySw.Click += (s, e) =>
            {
                try
                {
                    var now = (Color)ColorConverter.ConvertFromString(_anyHex);
                    using (var dlg = new System.Windows.Forms.ColorDialog
                    {
                        FullOpen = true,
                        Color = System.Drawing.Color.FromArgb(now.R, now.G, now.B)
                    })
                    {
                        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                        // The dialog's colour becomes "#RRGGBB" in hex: red 255, green 16 and blue
                        // 0 give "#FF1000".
                        _anyHex = "#" + dlg.Color.R.ToString("X2") + dlg.Color.G.ToString("X2")
                                  + dlg.Color.B.ToString("X2");
                        anySw.Background = Paint(_anyHex);
                    }
                }
                catch (Exception ex)
                {
                    Fault.Note("LibraryCardWindow — the colour picker did not open", ex);
                }
            };
            any.Children.Add(anySw);
            var anyName = new TextBox
            {
                Width = 110, FontSize = 12, Margin = new Thickness(0, 0, 6, 0), ToolTip = "Its name",
                VerticalContentAlignment = VerticalAlignment.Center
            };
            any.Children.Add(anyName);
            any.Children.Add(Hn.BtnSmall(this, "Add", () =>
            {
                // The name box clears only when the colour was added.
                if (AddColour(anyName.Text, _anyHex)) anyName.Text = "";
            }));
            panel.Children.Add(any);
            int count = _colours.Count;
            RightHost.Children.Add(Hn.Group(this, "Colours",
                count == 0 ? "none yet" : count.ToString() + (count == 1 ? " colour" : " colours"),
                ColoursMissing() ? "amber" : null, panel, false, Folded("colours"), shut => Fold("colours", shut)));
            if (SaveBtn != null) SaveBtn.IsEnabled = !ColoursMissing();
            if (_isNew) { SayReady(); return; }
            if (ColoursMissing()) Say("Add the colour(s) this item comes in to save it.", true);
        }

        /// <summary>
        /// ItemColours.Add checks the name and colour. It returns either a problem, shown in amber
        /// with nothing changed, or the added colour with its code.
        /// </summary>
        private bool AddColour(string name, string hex)
        {
            ItemColour added;
            string problem = ItemColours.Add(_colours, name, hex, out added);
            if (problem != null)
            {
                Say(problem, true);
                return false;
            }
            Touched();
            Build();
            Say(added.Name + " added — its code is " + added.Code + ". Save writes it to the library.");
            return true;
        }

        /// <summary>
        /// The maker's finishes as typed in the "finish" value, or "".
        /// </summary>
        private string MakerFinishes()
        {
            string v;
            _props.TryGetValue("finish", out v);
            return v ?? "";
        }

        /// <summary>
        /// The user's own finishes, kept apart in "finish_own".
        /// </summary>
        private string OwnFinishes()
        {
            string v;
            _props.TryGetValue("finish_own", out v);
            return v ?? "";
        }

        private List<FinishChip> FinishList()
        {
            return FurnitureFinishes.List(MakerFinishes(), _sizes, OwnFinishes());
        }

        /// <summary>
        /// FurnitureFinishes.AddOwn returns the new list of own finishes, or null with the problem,
        /// which is said in amber and leaves the card unchanged.
        /// </summary>
        private bool AddOwnFinish(string name)
        {
            string problem;
            string own = FurnitureFinishes.AddOwn(OwnFinishes(), MakerFinishes(), _sizes, name, out problem);
            if (own == null)
            {
                Say(problem, true);
                return false;
            }
            _props["finish_own"] = own;
            Touched();
            Say(name.Trim() + " added — yours, shown amber. Save writes it to the library.");
            return true;
        }

        /// <summary>
        /// Finish chips for a furniture item, each with the number of sizes in that finish, matched
        /// trimmed and ignoring case. The Other Finish pill opens a row to type one in. Worked
        /// subtitles: no finishes reads "none listed", all of them the user's reads "yours",
        /// otherwise "from the maker".
        /// </summary>
        private void Finishes()
        {
            if (!IsFurniture()) return;
            List<FinishChip> list = FinishList();
            var panel = new StackPanel { Margin = new Thickness(8, 7, 8, 8) };
            var chips = new WrapPanel { Margin = new Thickness(0, 0, 0, 2) };
            foreach (FinishChip f in list)
            {
                int sizes = _sizes.Count(s => string.Equals((s.Finish ?? "").Trim(), f.Name,
                                                           StringComparison.OrdinalIgnoreCase));
                chips.Children.Add(FinishChipView(f, sizes));
            }
            chips.Children.Add(Hn.Pill(this, "＋ Other Finish…", _addingFinish, () =>
            {
                _addingFinish = !_addingFinish;
                Build();
            }));
            panel.Children.Add(chips);
            if (_addingFinish)
                panel.Children.Add(OtherFinishRow(this, n =>
                {
                    if (!AddOwnFinish(n)) return false;
                    _addingFinish = false;
                    Build();
                    return true;
                }, () =>
                {
                    _addingFinish = false;
                    Build();
                }));
            panel.Children.Add(Hn.Hint(this, list.Count == 0
                ? "The maker lists no finishes for it. ＋ Other Finish… types one; it is yours."
                : "The finishes the maker sells. Each size is one of them, and placing never asks it again. A finish the maker does not list is yours, amber."));
            int yours = list.Count(f => f.Yours);
            RightHost.Children.Add(Hn.Group(this, "Finishes It Comes In",
                list.Count == 0 ? "none listed" : yours == list.Count ? "yours" : "from the maker",
                null, panel, false, Folded("finishes"), shut => Fold("finishes", shut)));
        }

        /// <summary>
        /// A chip reading the finish name and, when sizes use it, for example "· 2 sizes". The
        /// user's own finishes are amber, with a ✕ that removes them from "finish_own".
        /// </summary>
        private UIElement FinishChipView(FinishChip f, int sizes = 0)
        {
            var inner = new StackPanel { Orientation = Orientation.Horizontal };
            inner.Children.Add(new TextBlock
            {
                Text = f.Name + (sizes > 0 ? " · " + sizes.ToString() + (sizes == 1 ? " size" : " sizes") : ""),
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = f.Yours ? B("HnAmber") : B("HnInk")
            });
            if (f.Yours)
            {
                string name = f.Name;
                Button off = Hn.RowAct(this, "✕", "Take " + name + " off", null, () =>
                {
                    _props["finish_own"] = FurnitureFinishes.RemoveOwn(OwnFinishes(), name);
                    Touched();
                    Build();
                });
                off.Margin = new Thickness(6, 0, 0, 0);
                off.VerticalAlignment = VerticalAlignment.Center;
                inner.Children.Add(off);
            }
            return new Border
            {
                Child = inner,
                Height = 22,
                Padding = new Thickness(8, 0, 6, 0),
                Margin = new Thickness(0, 0, 4, 4),
                Background = B("HnSunken"),
                BorderBrush = f.Yours ? B("HnAmber") : B("HnEdge"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2),
                ToolTip = f.Yours ? f.Name + " — typed by you; the maker does not list it" : f.Name + " — the maker's"
            };
        }

        /// <summary>
        /// An entry row for a new finish, usable by other windows since it takes its owner. Return
        /// runs add and clears the box only when add accepts it. Escape and Cancel call cancel. The
        /// box takes focus once loaded.
        /// </summary>
        internal static UIElement OtherFinishRow(FrameworkElement owner, Func<string, bool> add, Action cancel)
        {
            var row = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 2, 0, 6) };
            row.Children.Add(new TextBlock
            {
                Text = "Other Finish", FontSize = 12, Foreground = Hn.Br(owner, "HnInk2"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0)
            });
            var box = new TextBox
            {
                Width = 180, FontSize = 12, Margin = new Thickness(0, 0, 6, 0),
                ToolTip = "Its name, as you would write it on the schedule",
                VerticalContentAlignment = VerticalAlignment.Center
            };
            row.Children.Add(box);
            Action go = () =>
            {
                if (add != null && add(box.Text ?? "")) box.Text = "";
            };
            row.Children.Add(Hn.BtnSmall(owner, "Add", go));
            Button cancelBtn = Hn.BtnSmall(owner, "Cancel", () =>
            {
                if (cancel != null) cancel();
            });
            cancelBtn.Margin = new Thickness(4, 0, 0, 0);
            row.Children.Add(cancelBtn);
            box.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return)
                {
                    e.Handled = true;
                    go();
                    return;
                }
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    if (cancel != null) cancel();
                }
            };
            box.Loaded += (s, e) =>
            {
                try { box.Focus(); }
                catch { }
            };
            return row;
        }

        /// <summary>
        /// Asks Domain whether this domain, with these field keys, carries sizes; furniture is
        /// named directly.
        /// </summary>
        private bool CarriesSizes()
        {
            return Domain.CarriesSizes(IsFurniture() ? "furn" : Domain.FromRoot(RootWord()),
                                       Fields().Select(f => f.Key));
        }

        /// <summary>
        /// The Sizes group shows nothing when the domain carries no sizes, and the Colours group
        /// instead on hardscape. Otherwise it shows a furniture list with size cards, or an
        /// editable table of L, W, thickness and unit with a read-only label. Rows are removed by
        /// their captured index, and every add or remove rebuilds, so the indices stay current.
        /// </summary>
        private void Sizes()
        {
            if (!CarriesSizes()) return;
            if (IsHardscape()) { Colours(); return; }
            var panel = new StackPanel();
            if (IsFurniture())
            {
                var furnCols = new Hn.Col[]
                {
                    new Hn.Col("Size", 0, 1), new Hn.Col("Order code", 110), new Hn.Col("L", 62),
                    new Hn.Col("W", 62), new Hn.Col("H", 62), Hn.Acts(2)
                };
                panel.Children.Add(Hn.ListHead(this, furnCols));
                for (int i = 0; i < _sizes.Count; i++)
                {
                    BlockSize size = _sizes[i];
                    int at = i;
                    Button open = Hn.RowAct(this, "✎", "Open its size card.", null, () =>
                    {
                        try
                        {
                            string page;
                            _props.TryGetValue("page_url", out page);
                            var card = new SizeCardWindow(size, _def == null ? null : _def.Name,
                                HeadCat == null ? null : HeadCat.Text, page) { Owner = this };
                            card.ShowDialog();
                            if (card.WantsAssembler) OpenAssembler("sizes", size.Id);
                        }
                        catch (Exception ex)
                        {
                            Fault.Note("LibraryCardWindow — the size card did not open", ex);
                            Say("The size card did not open: " + ex.Message, true);
                        }
                    });
                    Button off = Hn.RowAct(this, "✕", "Take this size off the product.", null, () =>
                    {
                        _sizes.RemoveAt(at);
                        Touched();
                        Build();
                    });
                    var acts = new StackPanel { Orientation = Orientation.Horizontal };
                    acts.Children.Add(open);
                    acts.Children.Add(off);
                    panel.Children.Add(Hn.ListRow(this, furnCols, new UIElement[]
                    {
                        Hn.Value(this, FurnitureSizes.LabelOf(size).Length == 0 ? "—" : FurnitureSizes.LabelOf(size)),
                        Hn.Mono(this, string.IsNullOrWhiteSpace(size.Code) ? "—" : size.Code),
                        Hn.Value(this, string.IsNullOrWhiteSpace(size.L) && !string.IsNullOrWhiteSpace(size.Diameter)
                            ? "Ø " + size.Diameter.Trim() : Or(size.L)),
                        Hn.Value(this, Or(size.W)),
                        Hn.Value(this, Or(size.Height)),
                        acts
                    }, false, null));
                }
                if (_sizes.Count == 0)
                {
                    string brand;
                    _props.TryGetValue("brand", out brand);
                    panel.Children.Add(Hn.Hint(this, "This comes one way — "
                        + (string.IsNullOrWhiteSpace(brand) ? "its maker" : brand.Trim())
                        + " publishes no sizes or order codes for it. Add one below if you measure it off their drawing."));
                }
                panel.Children.Add(Hn.BtnSmall(this, "＋  Add a Size", () =>
                {
                    // A furniture size starts with the unit "no.", placed after the current last
                    // size.
                    _sizes.Add(new BlockSize { Unit = "no.", Sort = _sizes.Count + 1 });
                    Touched();
                    Build();
                }));
                RightHost.Children.Add(Hn.Group(this, "Sizes It Comes In",
                    _sizes.Count == 0 ? "comes one way" : _sizes.Count.ToString(), null, panel, false,
                    Folded("sizes"), shut => Fold("sizes", shut)));
                return;
            }
            var cols = new Hn.Col[]
            {
                new Hn.Col("L", 70), new Hn.Col("W", 70), new Hn.Col("Thk", 60), new Hn.Col("Unit", 60),
                new Hn.Col("Label", 0, 1), Hn.Acts(1)
            };
            panel.Children.Add(Hn.ListHead(this, cols));
            for (int i = 0; i < _sizes.Count; i++)
            {
                BlockSize size = _sizes[i];
                int at = i;
                TextBox l = Hn.NumBox(this, size.L, t => { size.L = t; Touched(); });
                TextBox w = Hn.NumBox(this, size.W, t => { size.W = t; Touched(); });
                TextBox thk = Hn.NumBox(this, size.Thickness, t => { size.Thickness = t; Touched(); });
                TextBox unit = Hn.Box(this, size.Unit, t => { size.Unit = t; Touched(); });
                TextBlock label = Hn.Mono(this, size.Label);
                Button off = Hn.RowAct(this, "✕", "Take this size off the product.", null, () =>
                {
                    _sizes.RemoveAt(at);
                    Touched();
                    Build();
                });
                var acts = new StackPanel { Orientation = Orientation.Horizontal };
                acts.Children.Add(off);
                panel.Children.Add(Hn.ListRow(this, cols, new UIElement[] { l, w, thk, unit, label, acts }, false, null));
            }
            panel.Children.Add(Hn.BtnSmall(this, "＋  Add a Size", () =>
            {
                // Other sizes start in "m²", placed after the current last size.
                _sizes.Add(new BlockSize { Unit = "m²", Sort = _sizes.Count + 1 });
                Touched();
                Build();
            }));
            RightHost.Children.Add(Hn.Group(this, "Sizes It Comes In",
                _sizes.Count == 0 ? "none" : _sizes.Count.ToString(), null, panel, false,
                Folded("sizes"), shut => Fold("sizes", shut)));
        }

        // ------------------------------------------------------------------ save / close

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Hn.CloseQuietly(this);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens unless Hn.IsOpen reports the window open; the card closes only when
            // Save succeeds.
            if (!Hn.IsOpen(this)) return;
            if (Save()) Hn.CloseQuietly(this);
        }

        /// <summary>
        /// Writes the card in order: the colour check, the colours into "colours" on hardscape,
        /// Create for a new item, the record through LibraryItemSave.Apply, then the product codes.
        /// A failing step says why and returns false, leaving the card open and changed. When only
        /// the codes fail, the record is already written and the card stays marked changed.
        /// </summary>
        private bool Save()
        {
            if (ColoursMissing())
            {
                Say("Add the colour(s) this item comes in to save it.", true);
                return false;
            }
            if (IsHardscape())
                _props["colours"] = _colours.Count == 0 ? "" : ItemColours.Write(_colours);
            // Create clears _isNew and gives _def its id. A later failure here therefore leaves a
            // stored card, which the next Save updates.
            if (_isNew && !Create()) return false;
            var input = new LibraryItemSave.Input
            {
                Name = _name,
                CategoryId = _catId,
                Description = _desc,
                Units = _units,
                Props = _props,
                Attrs = new Dictionary<string, string>(),
                Sizes = HardFrame || CarriesSizes() && !IsHardscape() ? _sizes : null,
                Photos = _photos,
                PrimaryPhoto = _photo
            };
            // Null keys and values become "", and a repeated key keeps its last value.
            foreach (var kv in _attrs) input.Attrs[kv.Key ?? ""] = kv.Value ?? "";
            string unitsProblem, error;
            if (!LibraryItemSave.Apply(_def, input, out unitsProblem, out error))
            {
                Say(error ?? "Could not save.", true);
                return false;
            }
            if (!SaveArticles()) return false;
            _dirty = false;
            _opened = Snap();
            // The record saved but the drawing's units stamp did not. A warning goes on the foot
            // and in a message box, and the save still counts.
            if (!string.IsNullOrEmpty(unitsProblem))
            {
                Say("Saved — but the units stamp could not be written into the DWG: " + unitsProblem.TrimEnd('.')
                    + ". The library record is right; the file keeps its old INSUNITS.", true);
                MessageBox.Show(this, "The library record is saved.\n\nThe drawing's INSUNITS could not be restamped: "
                    + unitsProblem, Brand.Product, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            else
                Say("Saved.");
            if (Saved != null)
                try { Saved(_def); }
                catch { }
            return true;
        }

        /// <summary>
        /// Makes the library record for a new item. The trimmed name must be non-empty, a shelf
        /// must be picked, and the name must not be taken on that shelf. The new data card gets the
        /// lowercased root word as its domain. Its id, shelf and name then go onto _def, and the
        /// card stops being new.
        /// </summary>
        private bool Create()
        {
            string name = (_name ?? "").Trim();
            if (name.Length == 0)
            {
                Say("Give it a name — it is what the library, the schedule and every tag call it.", true);
                return false;
            }
            if (string.IsNullOrEmpty(_catId))
            {
                Say("Pick the shelf it goes on.", true);
                return false;
            }
            try
            {
                if (Db.BlockNameExists(_catId, name))
                {
                    Say("There is already a \"" + name + "\" on that shelf.", true);
                    return false;
                }
                string domain = RootWord().ToLowerInvariant();
                string id = Db.CreateDataCard(_catId, name, (_desc ?? "").Trim(), domain, null, null);
                if (string.IsNullOrEmpty(id))
                {
                    Say("The card could not be created.", true);
                    return false;
                }
                _def.Id = id;
                _def.CategoryId = _catId;
                _def.Name = name;
                _isNew = false;
                return true;
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — the new card was not created", ex);
                Say("Not created — " + ex.Message, true);
                return false;
            }
        }

        // The library card's product codes are written against the library block: removed ones
        // are deleted, new ones added, the rest updated in their order.
        private bool SaveArticles()
        {
            // All checks come before any write. A blank code stops the save. Two codes that match
            // once trimmed and compared ignoring case, such as "A1" and "a1 ", stop it. A cell
            // with a menu of choices stops it only on a code edited on this card. Then queued
            // deletions run, and each code gets the block, a trimmed code and its place from 1,
            // and is added or updated.
            if (!IsLighting()) return true;
            try
            {
                if (_arts.FirstOrDefault(a => string.IsNullOrWhiteSpace(a.Code)) != null)
                {
                    Say("An article needs its code — that is what a schedule carries.", true);
                    Build();
                    return false;
                }
                var twice = _arts.GroupBy(a => (a.Code ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
                                 .FirstOrDefault(g => g.Count() > 1);
                if (twice != null)
                {
                    Say("Two articles share the code \"" + twice.Key + "\" — a code is what a tag and a schedule point at, so it has to be one thing.", true);
                    return false;
                }
                int menus = 0;
                foreach (LightVariant art in _arts)
                {
                    string field, value;
                    if (!FindMenuCell(art, out field, out value)) continue;
                    if (!_artTouched.Contains(art.Id ?? ""))
                    {
                        menus++;
                        continue;
                    }
                    Say("Article \"" + (art.Code ?? "").Trim() + "\" gives " + field + " as \"" + value
                        + "\" — that is a menu, not a value. Each choice is its own article code: give them a code each and leave one value in the cell.", true);
                    Build();
                    return false;
                }
                // Queued removals are deleted before the remaining codes are written. The queue is
                // then emptied, so a second Save does not delete them again.
                foreach (string id in _artsGone) Db.DeleteLightVariant(id);
                _artsGone.Clear();
                int sort = 0;
                foreach (LightVariant art in _arts)
                {
                    art.BlockId = _def.Id;
                    art.Code = (art.Code ?? "").Trim();
                    art.Sort = ++sort;
                    if (string.IsNullOrEmpty(art.Id))
                    {
                        // A code without an id gets a new GUID here before it is added.
                        art.Id = Guid.NewGuid().ToString();
                        Db.AddLightVariant(art);
                    }
                    else
                        Db.UpdateLightVariant(art);
                }
                // Menus on codes not edited here do not block the save; they are counted and
                // reported in amber.
                if (menus > 0)
                    Say("Saved. " + menus.ToString() + " article" + (menus == 1 ? "" : "s")
                        + " on this card still give a MENU in a cell.", true);
                return true;
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — the article codes were not written", ex);
                Say("The record saved, but the article codes did not: " + ex.Message, true);
                return false;
            }
        }

        // True when a cell lists several choices ("3000, 4000" or "black or white") rather than one value.
        internal static bool IsMenuOfChoices(string value)
        {
            // Worked cases: "3000, 4000" splits into two numbers and is a menu, while "2,5" keeps
            // its decimal comma and is one value. "black or white" becomes two short words and is
            // a menu. "selectable 3000/4000" is ruled out first. "red/ok" counts only "red", since
            // "ok" has fewer than three letters and no digit.
            string s = (value ?? "").Trim();
            if (s.Length == 0) return false;
            string lower = s.ToLowerInvariant();
            if (lower.Contains("selectab") || lower.Contains("switchab")) return false;
            // A comma between two digits is swapped for a control character, so the split below
            // does not cut a decimal number in two.
            s = _decimalComma.Replace(s, "\u0001");
            s = _orWord.Replace(s, ";");
            string[] parts = s.Split(',', ';', '/', '|');
            // Fewer than two parts means a single value.
            if (parts.Length < 2) return false;
            int choices = 0;
            foreach (string part in parts)
            {
                string p = part.Trim();
                if (p.Length == 0) continue;
                if (HasDigit(p)) choices++;
                else if (p.Length >= 3 && Words(p) <= 2) choices++;
            }
            return choices >= 2;
        }

        /// <summary>
        /// True when any character is a Unicode decimal digit.
        /// </summary>
        private static bool HasDigit(string s)
        {
            for (int i = 0; i < s.Length; i++)
                if (char.IsDigit(s[i])) return true;
            return false;
        }

        /// <summary>
        /// Counts the words split on spaces and tabs, ignoring empty runs.
        /// </summary>
        private static int Words(string s)
        {
            return s.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        /// <summary>
        /// Returns the first cell holding a menu, checked in the order colour temperature, IP, IK,
        /// beam, finish and wattage, together with its trimmed value. The lumen cell is not
        /// checked, and a null code has none.
        /// </summary>
        internal static bool FindMenuCell(LightVariant a, out string field, out string value)
        {
            field = null;
            value = null;
            if (a == null) return false;
            var cells = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("colour temperature", a.Cct),
                new KeyValuePair<string, string>("IP rating", a.Ip),
                new KeyValuePair<string, string>("IK rating", a.Ik),
                new KeyValuePair<string, string>("beam angle", a.Beam),
                new KeyValuePair<string, string>("finish", a.Finish),
                new KeyValuePair<string, string>("wattage", a.Wattage)
            };
            foreach (var cell in cells)
            {
                if (!IsMenuOfChoices(cell.Value)) continue;
                field = cell.Key;
                value = (cell.Value ?? "").Trim();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Where pasted and browsed photos go: the folder LibraryHome gives for the item's domain,
        /// with the library's Photos folder handed over as the fallback.
        /// </summary>
        private string PhotoFolder()
        {
            return LibraryHome.PhotoDir(
                LibraryHome.DomainOfItem(_def == null ? null : _def.Id, _def == null ? null : _def.CategoryId),
                Path.Combine(Db.LibraryRoot, "Photos"));
        }

        /// <summary>
        /// Deletes the item after a confirmation that counts its codes and sizes. The flag is
        /// cleared and a snapshot taken first, so the close guard does not ask again. Saved is
        /// told, then the card closes. A failure is said in amber and the card stays open.
        /// </summary>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (!Ask.Act(this, "Delete From the Library", "Delete \"" + _name + "\" from the library?",
                    "The card, its specification"
                    + (_arts.Count > 0 ? ", its " + _arts.Count.ToString() + " article codes" : "")
                    + (_sizes.Count > 0 ? ", its " + _sizes.Count.ToString() + " sizes" : "")
                    + " and its photos go. The drawing file stays on disk, and anything already placed on a project stays drawn.",
                    "Delete the Card", "Keep It", "This cannot be undone from here."))
                return;
            try
            {
                Db.DeleteBlock(_def.Id);
                _dirty = false;
                _opened = Snap();
                if (Saved != null) Saved(_def);
                Hn.CloseQuietly(this);
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — the item was not deleted", ex);
                Say("Could not delete it: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Opens the item's drawing in the CAD application for editing; the false is the read-only
        /// flag. The relative path is joined to the library root, with forward slashes turned to
        /// backslashes. A data card, or a file that is not found, is reported in amber.
        /// </summary>
        private void OpenDwg_Click(object sender, RoutedEventArgs e)
        {
            if (_def.IsDataCard)
            {
                Say("This card has no drawing — it is a data card.", true);
                return;
            }
            try
            {
                string path = Path.Combine(Db.LibraryRoot, (_def.SourceRelPath ?? "").Replace('/', '\\'));
                if (!File.Exists(path))
                {
                    Say("The drawing is not where the card says.", true);
                    return;
                }
                Autodesk.AutoCAD.ApplicationServices.DocumentCollectionExtension.Open(
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager, path, false);
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — the drawing did not open", ex);
                Say("Could not open it: " + ex.Message, true);
            }
        }

        // ------------------------------------------------------------------ photos

        private void ImageSearch()
        {
            // Opens a web image search on the item's name, escaped for the query, in the default
            // browser. The user copies an image there and then uses Paste.
            try
            {
                string q = Uri.EscapeDataString(_name ?? "");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "https://www.google.com/search?tbm=isch&q=" + q) { UseShellExecute = true });
                Say("Searching — copy an image, then press Paste.");
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — the browser did not open", ex);
                Say("Could not open a browser: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Writes the clipboard picture as a PNG into the photo folder at once, then puts it first
        /// on the card and picks it; the card keeps it only after Save. Worked case for an item
        /// whose cleaned name is Bench: if "Bench_paste.png" exists, the loop tries
        /// "Bench_paste1.png", then "Bench_paste2.png", until a name is free.
        /// LibraryHome.PhotoTarget may still change the path.
        /// </summary>
        private void Paste()
        {
            BitmapSource img = null;
            try { img = Clipboard.GetImage(); }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — the clipboard did not give an image", ex);
            }
            if (img == null)
            {
                Say("No image on the clipboard — right-click a picture in the browser, choose \"Copy image\", then press Paste.", true);
                return;
            }
            try
            {
                string folder = PhotoFolder();
                string path;
                int n = 0;
                do
                {
                    path = Path.Combine(folder, BlockHarvester.Sanitize(_name)
                        + (n == 0 ? "_paste" : "_paste" + n.ToString()) + ".png");
                    n++;
                } while (File.Exists(path));
                path = LibraryHome.PhotoTarget(_def == null ? null : _def.Id,
                    _def == null ? null : _def.CategoryId, _photos, path);
                using (var fs = new FileStream(path, FileMode.Create))
                {
                    var enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(img));
                    enc.Save(fs);
                }
                // Inserting at index 0 makes it the primary photo, since Save passes the picked
                // index as PrimaryPhoto.
                _photos.Insert(0, path);
                _photo = 0;
                Touched();
                Build();
                Say("Pasted — Save writes it onto the card.");
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — the pasted photo was not written", ex);
                Say("Paste failed: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Copies a picked file into the photo folder, never over an existing file, then puts it
        /// first and picks it. A taken name gets a number: "stone.jpg" becomes "stone_1.jpg", then
        /// "stone_2.jpg". A file picked from its own target place is used where it is, with no
        /// copy.
        /// </summary>
        private void Browse()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Images (*.jpg;*.jpeg;*.png;*.gif;*.bmp)|*.jpg;*.jpeg;*.png;*.gif;*.bmp",
                Title = "Pick a reference photo"
            };
            DialogStart.At(dlg, DialogStart.Library(LibraryHome.Kind.Photos));
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                string folder = PhotoFolder();
                string path = Path.Combine(folder, Path.GetFileName(dlg.FileName));
                int n = 0;
                while (File.Exists(path) && !string.Equals(path, dlg.FileName, StringComparison.OrdinalIgnoreCase))
                {
                    n++;
                    path = Path.Combine(folder, Path.GetFileNameWithoutExtension(dlg.FileName) + "_"
                        + n.ToString() + Path.GetExtension(dlg.FileName));
                }
                path = LibraryHome.PhotoTarget(_def == null ? null : _def.Id,
                    _def == null ? null : _def.CategoryId, _photos, path);
                if (!string.Equals(path, dlg.FileName, StringComparison.OrdinalIgnoreCase))
                    File.Copy(dlg.FileName, path, false);
                _photos.Insert(0, path);
                _photo = 0;
                Touched();
                Build();
                Say("Copied into the library — Save writes it onto the card.");
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — the photo was not copied in", ex);
                Say("Photo copy failed: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Takes the picked photo off the card, leaving the file on disk. Worked case with three
        /// photos: removing index 2 moves the pick to 1, and removing the last remaining photo
        /// leaves -1. With no pick it does nothing.
        /// </summary>
        private void RemovePhoto()
        {
            if (_photo < 0 || _photo >= _photos.Count) return;
            _photos.RemoveAt(_photo);
            if (_photo >= _photos.Count) _photo = _photos.Count - 1;
            Touched();
            Build();
            Say("Removed from the card — the file stays in the Photos folder.");
        }

        // ------------------------------------------------------------------ what changed

        private CardSnapshot Snap()
        {
            // Flattens the card into values that can be compared. Spec values are copied, sizes
            // are kept by label only, colours as name, hex and code, and photos together with the
            // picked index. Product codes are compared only by the counts of touched, removed and
            // held codes. Each part falls back to "" if building it throws.
            var snap = new CardSnapshot
            {
                Name = _name ?? "",
                Desc = _desc ?? "",
                Cat = _catId ?? "",
                Units = _units ?? "",
                Props = new Dictionary<string, string>(_props ?? new Dictionary<string, string>(),
                                                       StringComparer.OrdinalIgnoreCase),
                ArtsTouched = _artTouched.Count,
                ArtsGone = _artsGone.Count,
                Arts = _arts == null ? 0 : _arts.Count
            };
            try
            {
                snap.Sizes = _sizes == null ? ""
                    : string.Join("\n", _sizes.Select(z => z == null ? "" : z.Label ?? "").ToArray());
            }
            catch { snap.Sizes = ""; }
            try
            {
                snap.Colours = _colours == null ? ""
                    : string.Join("\n", _colours.Select(c => c == null ? "" : c.Name + "|" + c.Hex + "|" + c.Code).ToArray());
            }
            catch { snap.Colours = ""; }
            try
            {
                snap.Attrs = _attrs == null ? ""
                    : string.Join("\n", _attrs.Select(a => a.Key + "=" + a.Value).ToArray());
            }
            catch { snap.Attrs = ""; }
            try
            {
                snap.Photos = _photos == null ? "" : string.Join("\n", _photos.ToArray()) + "|" + _photo.ToString();
            }
            catch { snap.Photos = ""; }
            return snap;
        }

        /// <summary>
        /// Hands the window to Hn.GuardClose with a title, the list of unsaved changes, and Save as
        /// the way to keep them. A new card is called "The Library Card".
        /// </summary>
        private void GuardTheClose()
        {
            string title = !_isNew && _def != null && !string.IsNullOrWhiteSpace(_def.Name)
                ? _def.Name.Trim() : "The Library Card";
            Hn.GuardClose(this, title, () => Unsaved(), () => Save(), null);
        }

        /// <summary>
        /// Names what changed since the last snapshot, for the close guard. Spec values are
        /// labelled by their category field, a few known keys by fixed words, and any other key by
        /// KeyWords. "colours" is skipped because the Colours entry covers it. A changed card where
        /// nothing differs still reports "The Card's Fields".
        /// </summary>
        private List<string> Unsaved()
        {
            var changed = new List<string>();
            if (!_dirty) return changed;
            CardSnapshot was = _opened;
            if (was == null)
            {
                changed.Add("The Card's Fields");
                return changed;
            }
            CardSnapshot now = Snap();
            if (now.Name != was.Name) changed.Add("Name");
            if (now.Desc != was.Desc) changed.Add("Description");
            if (now.Cat != was.Cat) changed.Add("Shelf");
            if (now.Units != was.Units) changed.Add("Units");
            try
            {
                var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (Data.CategoryField f in Fields())
                    if (f != null && !string.IsNullOrEmpty(f.Key))
                        labels[f.Key] = string.IsNullOrEmpty(f.Label) ? f.Key : f.Label;
                var keys = new HashSet<string>(now.Props.Keys, StringComparer.OrdinalIgnoreCase);
                keys.UnionWith(was.Props.Keys);
                foreach (string key in keys)
                {
                    if (string.Equals(key, "colours", StringComparison.OrdinalIgnoreCase)) continue;
                    string before, after;
                    was.Props.TryGetValue(key, out before);
                    now.Props.TryGetValue(key, out after);
                    if (string.Equals(before ?? "", after ?? "", StringComparison.Ordinal)) continue;
                    string label;
                    if (!labels.TryGetValue(key, out label))
                        label = key == "page_url" ? "Product Page"
                              : key == "datasheet_url" ? "Data Sheet"
                              : key == "install_notes" ? "Your Notes"
                              : KeyWords(key);
                    if (!changed.Contains(label)) changed.Add(label);
                }
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryCardWindow — naming the changed fields", ex);
            }
            if (now.Sizes != was.Sizes) changed.Add("Sizes");
            if (now.Colours != was.Colours) changed.Add("Colours");
            // Products count as changed when the number of touched, removed or held codes differs
            // from the snapshot's.
            if (now.ArtsTouched != was.ArtsTouched || now.ArtsGone != was.ArtsGone || now.Arts != was.Arts)
                changed.Add("Products");
            if (now.Attrs != was.Attrs) changed.Add("Attributes");
            if (now.Photos != was.Photos) changed.Add("Picture");
            if (changed.Count == 0) changed.Add("The Card's Fields");
            return changed;
        }

        /// <summary>
        /// Worked case: "mount_height" becomes "Mount Height". Empty pieces are dropped, so every
        /// word has a first letter to raise.
        /// </summary>
        private static string KeyWords(string key)
        {
            string[] words = (key ?? "").Split(new[] { '_', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < words.Length; i++)
                words[i] = char.ToUpperInvariant(words[i][0]) + words[i].Substring(1);
            return string.Join(" ", words);
        }

        // ------------------------------------------------------------------ tables

        private static readonly string[] SizeOwned = { "seat_height", "weight", "mounting" };

        /// <summary>
        /// Key and label pairs for the first rows of the furniture What It Is table. Their keys are
        /// also left out of the category field rows.
        /// </summary>
        private static readonly string[][] CoreRows =
        {
            new[] { "brand", "Maker" },
            new[] { "product_type", "Type" },
            new[] { "material", "Materials" }
        };

        /// <summary>
        /// Headers of the product code grid; the last one is blank, for the row buttons.
        /// </summary>
        private static readonly string[] ProductHeads =
            { "Product code", "Wattage", "Lumen", "CCT", "Beam", "IP", "Finish", "" };

        /// <summary>
        /// Widths matching ProductHeads by index; the 0 belongs to the Finish column, which takes
        /// the spare width.
        /// </summary>
        private static readonly double[] ProductWidths = { 104, 58, 70, 50, 38, 38, 0, 40 };

        /// <summary>
        /// Matches only a comma with a digit on both sides, as in "2,5".
        /// </summary>
        private static readonly Regex _decimalComma = new Regex(@"(?<=\d),(?=\d)");
        /// <summary>
        /// Matches "or" as a whole word in any case, so "Black OR White" splits but "colour" does
        /// not.
        /// </summary>
        private static readonly Regex _orWord = new Regex(@"\bor\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// A shelf in the shelf picker; ToString gives the text the combo shows.
        /// </summary>
        private class ShelfItem
        {
            public string Id;
            public string Text;
            public override string ToString() { return Text ?? ""; }
        }

        /// <summary>
        /// The card's state at one moment, held as strings and counts that Unsaved can compare by
        /// value.
        /// </summary>
        private sealed class CardSnapshot
        {
            public string Name;
            public string Desc;
            public string Cat;
            public string Units;
            public string Sizes;
            public string Colours;
            public string Attrs;
            public string Photos;
            public int ArtsTouched;
            public int ArtsGone;
            public int Arts;
            public Dictionary<string, string> Props;
        }
    }
}
