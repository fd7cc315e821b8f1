using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using DBObject = Autodesk.AutoCAD.DatabaseServices.DBObject;
using DBDictionary = Autodesk.AutoCAD.DatabaseServices.DBDictionary;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Color = Autodesk.AutoCAD.Colors.Color;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Catalogue and size library.
    ///
    /// A piece has its sizes and the finishes it comes in; each ticked size and
    /// finish is a variant with its own order code. The piece is saved to the
    /// library.
    /// </summary>
    public partial class AssemblerWindow : Window
    {
        // ── the answer ──────────────────────────────────────────────────
        private bool IsNew { get { return _door == AssemblerDoors.Door.AddAPiece; } }

        /// <summary>Set when the user saves a new piece.</summary>
        public BlockDef Result { get; private set; }

        /// <summary>
        /// Opens the window for a new piece: Result stays unset until the user saves, and the sizes
        /// start as one fresh row for the category's shelf.
        /// </summary>
        public static AssemblerWindow NewPiece(List<Category> cats, string categoryId)
        {
            return new AssemblerWindow(cats, AssemblerDoors.Door.AddAPiece, null, categoryId, null);
        }

        public static AssemblerWindow EditPiece(List<Category> cats, BlockDef def, string section)
        {
            // Only a piece the library already holds can be edited; a null piece or one with no id
            // is refused before any window is built.
            if (def == null || string.IsNullOrEmpty(def.Id)) throw new ArgumentException("the library's piece");
            // The sizes section opens the library's door; any other section the drawing's.
            return new AssemblerWindow(cats, string.Equals(section, "sizes", StringComparison.Ordinal) ? AssemblerDoors.Door.EditInTheLibrary : AssemblerDoors.Door.EditInTheDrawing,
                                       def, def.CategoryId, section);
        }

        // A door to fix a number, not to make a piece: open that piece to its
        // sizes with the size the editor asked about shown, and the owner edits it
        // there. Nothing is added.
        public static AssemblerWindow EditPieceAtSize(List<Category> cats, BlockDef def, string sizeRowId)
        {
            if (def == null || string.IsNullOrEmpty(def.Id)) throw new ArgumentException("the library's piece");
            // Always the library's door and the sizes section, whatever section the caller would
            // have chosen, because the asked-for size row is picked among the sizes.
            var w = new AssemblerWindow(cats, AssemblerDoors.Door.EditInTheLibrary, def, def.CategoryId, "sizes");
            // A null or empty row id, or one that no cell's source carries, leaves the selection
            // where loading put it; the first size with a matching cell wins.
            if (!string.IsNullOrEmpty(sizeRowId))
                for (int i = 0; i < w._sizes.Count; i++)
                    if (w._sizes[i].Cells.Values.Any(c => c != null && c.Source != null && c.Source.Id == sizeRowId))
                    { w._sel = i; break; }
            return w;
        }

        // Opens a library piece at one of its sizes.
        public static void OpenAtSize(string itemId, string sizeId)
        {
            try
            {
                var def = Db.Library.Item(itemId);
                // The piece can have left the library since its id was taken, so a missing piece
                // is told to the user, not thrown.
                if (def == null)
                {
                    MessageBox.Show("The library no longer has this piece, so its parts cannot be opened.", "Open Its Construction", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                EditPieceAtSize(Db.GetCategoriesFlat(), def, sizeId).ShowDialog();
            }
            catch (System.Exception ex) { Fault.Note("AssemblerWindow.OpenAtSize", ex); }
        }

        // Opens a piece at one of its sizes and adds what was drawn, that size
        // scaled by the ratio, as a new size row.
        public static void OpenToMakeASize(string itemId, string sizeId, double ratio)
        {
            try
            {
                var def = Db.Library.Item(itemId);
                if (def == null)
                {
                    MessageBox.Show("The library no longer has this piece, so no size can be made for it.", "Make It a Size", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                var w = EditPieceAtSize(Db.GetCategoriesFlat(), def, sizeId);
                // The new size is built from the size that EditPieceAtSize selected, so a size id
                // that matched no row scales whichever size loading selected instead.
                var made = FurnitureAssembler.Scaled(w.Sel(), ratio);
                // A null result means the ratio gives no shape this piece can take; nothing is
                // added and the window is not shown.
                if (made == null)
                {
                    MessageBox.Show("What was drawn (scale " + ratio.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + ") is no shape the piece can take, so no size was typed.",
                        "Make It a Size", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                w._sizes.Add(made);
                // Selects the added row, which is the last one, so the window opens on it.
                w._sel = w._sizes.Count - 1;
                // Marks the sizes as changed before the window shows, so the added row counts as
                // an unsaved edit.
                w.Changed("sizes");
                // Say what was added once the window shows.
                w.Loaded += (a, b) =>
                {
                    try
                    {
                        w.Tell("<b>Added a size:</b> what was drawn, scale " + ratio.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " — "
                            + FurnitureAssembler.Label(made, w.ShelfName()) + ". Save keeps it in the library; Update From the Library then brings it to the project.", "addsz");
                    }
                    catch (System.Exception ex) { Fault.Note("AssemblerWindow.OpenToMakeASize — the guide did not say it", ex); }
                };
                w.ShowDialog();
            }
            catch (System.Exception ex) { Fault.Note("AssemblerWindow.OpenToMakeASize", ex); }
        }

        /// <summary>
        /// The canvas's remembered settings; each starts empty or at its default every time a
        /// window opens.
        /// </summary>
        private LandscapeSuite.Core.Parts.PartLevel _partLevel = LandscapeSuite.Core.Parts.PartLevel.Fine;
        private string _swapFrom = "";
        private string _swapTo = "";
        private string _kidFind = "";

        // ── the canvas's remembered state, re-applied after every repaint ──────
        private readonly List<System.Action> _liveRows = new List<System.Action>();

        // the make list's own find text
        private string _makerFind = "";
        // the Other Finish field's typed text
        private string _ownTyped = "";

        // ── the state being edited ──────────────────────────────────────
        private string _name = "", _maker = "Your Own", _desc = "", _type = "", _mat = "", _notes = "", _page = "", _sheet = "";
        /// <summary>
        /// Sizes are kept in the order the user sees them; _sel indexes this list, so a removal or
        /// insert has to keep it in range.
        /// </summary>
        private List<AsmSize> _sizes = new List<AsmSize>();
        // the finishes ticked (several may be), and the finishes the office
        // entered itself: its own, shown amber
        private readonly List<string> _fins = new List<string>();
        /// <summary>
        /// Finishes the office typed itself; IsOwn checks these to colour a finish amber and mark
        /// it as yours.
        /// </summary>
        private readonly List<string> _own = new List<string>();
        private Dictionary<string, string> _props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // one photograph per labelled slot
        private readonly Dictionary<int, string> _photos = new Dictionary<int, string>();
        /// <summary>
        /// Photographs sit under a slot's index in PhotoSlots, so reordering PhotoSlots moves the
        /// saved photographs to other labels.
        /// </summary>
        private readonly List<string> _photoExtra = new List<string>(); // slot keys the list does not name

        // ── the ownership ledger: the item name, notes and constructed parameters the office has typed themselves ──
        private readonly HashSet<string> _changed = new HashSet<string>(StringComparer.Ordinal);
        // ── the Details page: what the manufacturer says, and what of it to keep mine ──
        private readonly HashSet<string> _keepMine = new HashSet<string>(StringComparer.Ordinal);

        // ── the workshop screen ──
        private string _mode = "basics";   // the left rail: the chosen group's ordinals
        private string _view = "draw";   // the placed piece; the catalogue mode's drawing too

        // a run of sizes' own state
        private string _runKey = "L";
        /// <summary>
        /// Run defaults, in the same length unit the run fields parse and show: 1500 to 2400 in
        /// steps of 300 gives 1500, 1800, 2100, 2400, and sizes already present are left out.
        /// </summary>
        private double _runFrom = 1500, _runTo = 2400, _runStep = 300;

        private AssemblerWindow(List<Category> cats, AssemblerDoors.Door door, BlockDef def, string categoryId, string section)
        {
            InitializeComponent();
            _cats = cats ?? new List<Category>();
            _door = door;
            _def = def;
            _unit = SizeCardWindow.ResolveUnit();
            // _unit has to be resolved before any size label or run field is drawn, because
            // lengths are shown and parsed in it.
            _shelfId = FirstShelf(categoryId);
            // Making the CAD main window the owner keeps the dialog in front of it; if no owner
            // can be set, the window still opens without one.
            try { new System.Windows.Interop.WindowInteropHelper(this).Owner = Application.MainWindow.Handle; } catch { }

            // A new piece starts on the essentials with one default size, so the size and finish
            // screens always have at least one row.
            if (IsNew)
            {
                _sizes.Add(FurnitureAssembler.NewSize(ShelfName()));
                _sec = "ess";
            }
            else
            {
                // Load fills the fields from _def, which has to be assigned before this call.
                Load();
                switch (section ?? "")
                {
                    // The shape and seat sections open on the sizes screen, and an unknown or null
                    // section opens on the essentials.
                    case "sizes":
                    case "shape":
                    case "seat":
                        _sec = "sizes";
                        break;
                    case "fin":
                        _sec = "fin";
                        break;
                    case "photo":
                        _sec = "photo";
                        break;
                    default:
                        _sec = "ess";
                        break;
                }
            }

            PreviewMouseMove += (s, e) => PointAt(e.OriginalSource as System.Windows.DependencyObject);
            // A guide note pinned by _sticky outlives the mouse leaving the window; any other note
            // is cleared.
            MouseLeave += (s, e) => { if (_sticky == null) Guide(null); };
            PreviewKeyDown += Keys;
            GuardTheClose();
            // The first paint waits for Loaded, by which point an opening factory has chosen the
            // section and the selection.
            Loaded += (a, b) => { Render(true); Guide(null); };
        }
    }
}
