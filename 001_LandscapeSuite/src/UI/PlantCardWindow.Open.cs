/*
 * Drives the plant card window: it fixes the tier, hooks the window to the host's main window, and
 * wires loading, Escape, closing and the close guard. It also builds the ledger's "how it draws"
 * and "sizes" rows and routes each named door to the sub-page it fills into Host. The shared
 * fields _def, _tier, _look, _door and _thisOne decide which rows and doors appear. On load,
 * SyncTakeDoor runs before Reload, so the header knows whether the library's version can be taken.
 * TakeLibrary_Click swaps in the refreshed project copy, then resyncs, reloads and raises Saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI {
    public partial class PlantCardWindow : Window {
        /// <summary>
        /// With the tier fixed to Tier.Library, SyncTakeDoor never offers the take-from-library
        /// door and TakeLibrary_Click returns at once.
        /// </summary>
        public PlantCardWindow(BlockDef def, List<Category> cats)
            : this(def, cats, Tier.Library) { }

        /// <summary>
        /// Keys compare ignoring case, so "Growth_Rate" and "growth_rate" land on one entry; _boxes
        /// below works the same way.
        /// </summary>
        readonly Dictionary<string, string> _typed =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string _readState = "idle";
        int _followed = -1;
        readonly List<string> _moreLabels = new List<string>();
        string _unit = "m";
        readonly Dictionary<string, Border> _boxes =
            new Dictionary<string, Border>(StringComparer.OrdinalIgnoreCase);
        PlantCardLaw.Placed _placed = new PlantCardLaw.Placed();
        List<JobCount.PlacedFile> _where = new List<JobCount.PlacedFile>();

        public PlantCardWindow(BlockDef def, List<Category> cats, Tier tier) {
            InitializeComponent();
            Hn.FitScreen(this);
            _def = def;
            // A null category list becomes an empty one, so later calls such as
            // SuitePalette.OnBedShelf and PlantHatchPick.PicksHatch always receive a list.
            _cats = cats ?? new List<Category>();
            _tier = tier;
            // Setting the owner keeps the card above the host window; if the host is not reachable
            // the failure is swallowed and the window opens unowned.
            try {
                new System.Windows.Interop.WindowInteropHelper(this)
                    .Owner = Autodesk.AutoCAD.ApplicationServices.Core
                        .Application.MainWindow.Handle;
            } catch { }
            // SyncTakeDoor runs first so _libCan and _libDoor are set before Reload builds the
            // page; inside Loaded IsLoaded is true, so it also refreshes the header.
            Loaded += (a, b) => { SyncTakeDoor(); Reload(); };

            // The handler works in the preview (tunnelling) phase, so it sees Escape before any
            // text box or ledger handler does; if PutBack reports it acted, the key is marked
            // handled and goes no further.
            PreviewKeyDown += (s, e) => {
                if (e.Key != Key.Escape) return;
                try {
                    if (PutBack()) e.Handled = true;
                } catch (System.Exception ex) {
                    Fault.Note("PlantCardWindow — Esc did not put the hatch back", ex);
                }
            };
            // Closing ends the hatch session before Closed runs, so _hatchTouched is settled by
            // the time Saved is considered.
            Closing += (a, b) => EndHatchSession();
            Closed += (a, b) => {
                // Saved is raised on close only when the hatch was touched and someone listens; a
                // throwing listener is noted and does not stop the close.
                if (!_hatchTouched || Saved == null) return;
                try {
                    Saved(_def);
                } catch (System.Exception ex) {
                    Fault.Note("PlantCardWindow — after the hatch changed", ex);
                }
            };
            // The close guard gets two callbacks, ChangeNames and SaveTyped, and null as its last
            // argument.
            _guard = Hn.GuardClose(this, "The Plant Card",
                () => ChangeNames(), () => SaveTyped(), null);
        }

        /// <summary>
        /// Works out whether this project copy may take the library's version. Every check must
        /// pass: the tier is not Library, a definition exists, its id is a job copy and the block
        /// still exists. If DiffWithLibrary throws after the checks pass, _libCan stays true with
        /// _libDiffers at 0, and _libDoor becomes ShowsUpdateDoor(0).
        /// </summary>
        void SyncTakeDoor() {
            bool can = false;
            _libDiffers = 0;
            try {
                can = _tier != Tier.Library && _def != null
                    && Db.IsJobCopy(_def.Id) && Db.BlockIdExists(_def.Id);
                if (can) _libDiffers = Db.DiffWithLibrary(_def.Id).Count;
            } catch { }
            _libCan = can;
            _libDoor = can && PlantCardLaw.ShowsUpdateDoor(_libDiffers);
            if (IsLoaded) HeadNow();
        }

        /// <summary>
        /// Builds the rows for symbol, hatch tile, placed-at size, draws-as, spacing and tag, each
        /// added to one column through Frame.LedgerRow.
        /// </summary>
        System.Windows.UIElement LHowItDraws() {
            var col = new StackPanel();
            var sym = Symbol();
            var line = new StackPanel { Orientation = Orientation.Horizontal };
            line.Children.Add(new Border {
                Width = 16, Height = 16, Margin = new Thickness(0, 0, 6, 0),
                BorderBrush = B("HnPicEdge"), BorderThickness = new Thickness(1),
                Child = LookPicture(16), VerticalAlignment = VerticalAlignment.Center,
            });
            // A hatch look reads "LookName · area hatch"; with no look and no symbol it reads
            // "~not chosen yet"; otherwise it reads "name · shelf shelf".
            var symKicker = _look != null ? LookName() + " · area hatch"
                : sym == null ? "~not chosen yet"
                : sym.Name + " · " + SymbolShelf(sym) + " shelf";
            line.Children.Add(LVal(symKicker));
            // Pressing the symbol row opens the symbol chooser when the plant picks a hatch, or
            // when it has a look and does not draw as "plants"; otherwise it opens the in-card
            // symbol door.
            Frame.LedgerRow(col, "symbol", "Symbol", line, () => {
                if (PlantHatchPick.PicksHatch(_def, _cats, null)
                    || (_look != null && DrawAs.Of(_def.Id) != "plants")) ChangeSymbol();
                else OpenDoor("symbol");
            });
            // The tile row exists only for a hatch look; a press switches the view to Plan and
            // flips the tile between hatch editing and photo.
            if (_look != null) Frame.LedgerRow(col, "tile", "Hatch Tile",
                LVal(TileIsHatch() ? "editing on the plan · Show Photo" : "Edit it on the plan"), () => {
                    _view = "Plan"; TurnTile(!TileIsHatch());
                });
            var line2 = new StackPanel { Orientation = Orientation.Horizontal };
            // Index 1 is passed and only the middle flag is true, so the three tip texts pair with
            // the three placed-at words and only the middle one is marked as the one drawn.
            line2.Children.Add(Frame.Joined(PlantCardLaw.PlacedAtWords, 1, null,
                new[] { false, true, false },
                new[] { "A placed plant draws at its mature spread: the Installed and "
                    + "Typed sizes are not drawn yet", "Drawn at the mature spread",
                    "A placed plant draws at its mature spread: the Installed and "
                    + "Typed sizes are not drawn yet" }));
            string spread = Sz("mature_spread_m");
            if (spread.Length > 0) line2.Children.Add(new TextBlock {
                Text = "Ø " + spread, FontSize = 12, Foreground = B("HnInk"),
                Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            });
            Frame.LedgerRow(col, "placed_at", "Placed At", line2, null);
            // A plant is fixed when it has a hatch look, or when it has no symbol id and sits on a
            // bed shelf. Only a fixed plant gets a pick action for Draws As.
            bool isFixed = _look != null
                || (string.IsNullOrEmpty(_def.SymbolId) && SuitePalette.OnBedShelf(_def, _cats));
            // A non-fixed plant always shows "plants" (index 0); for example, a plant with a
            // SymbolId and no look gives isFixed false, so it shows index 0 and has no action.
            bool asPlants = !isFixed || DrawAs.IsPlants(_props);
            Frame.LedgerRow(col, "draws_as", "Draws As",
                Frame.Joined(PlantCardLaw.DrawsAsWords, asPlants ? 0 : 1,
                    isFixed ? new Action<int>(i => PickDrawAs(i == 0 ? "plants" : "area")) : null,
                    isFixed ? null : new[] { true, false },
                    isFixed ? null : new[] { "A symbol plant draws as plants",
                        "Only a plant drawn with a hatch is laid as an area" }));
            // Imperial units add only " apart" to the spacing; metric ones add the unit word
            // before "apart". An empty spacing shows "~not set".
            string spacing = SpacingShown();
            Frame.LedgerRow(col, "spacing", "Spacing", LVal(spacing.Length > 0
                ? (spacing + (MadeUnits.IsImperial(_unit) ? " apart" : " " + MadeUnits.WordOf(_unit) + " apart"))
                : "~not set", true), () => OpenDoor("spacing"));
            Frame.LedgerRow(col, "tag", "Tag", LVal(PlantCardLaw.TagRow(ProjectCodeNow())),
                () => OpenDoor("tag"));
            return col; }
        /// <summary>
        /// Builds the Installed and Full Grown rows, joining only the parts that have a value; if
        /// every part is empty the row shows "~—".
        /// </summary>
        System.Windows.UIElement LItsSizes() {
            var col = new StackPanel();
            var installed = new List<string>();
            if (Sz("install_height_m").Length > 0) installed.Add(Sz("install_height_m") + " high");
            if (Sz("install_spread_m").Length > 0) installed.Add(Sz("install_spread_m") + " wide");
            // The pot size is shown in the unit PlantUnits picks for pot_size_cm under the current
            // unit, so height "1.2" and pot "10" give "1.2 high · 10 <unit word> pot".
            if (Sz("pot_size_cm").Length > 0) installed.Add(Sz("pot_size_cm") + " "
                + MadeUnits.WordOf(PlantUnits.ShownUnit("pot_size_cm", _unit)) + " pot");
            Frame.LedgerRow(col, "installed", "Installed",
                LVal(installed.Count == 0 ? "~—" : string.Join(" · ", installed), true), null);
            // Each full-grown figure is built by Span from a min key and a max key, e.g.
            // mature_height_min_m and mature_height_m.
            string gHi = Span("mature_height_min_m", "mature_height_m");
            string gWi = Span("mature_spread_min_m", "mature_spread_m");
            var grown = new List<string>();
            if (gHi.Length > 0) grown.Add(gHi + " high");
            if (gWi.Length > 0) grown.Add(gWi + " wide");
            Frame.LedgerRow(col, "grown", "Full Grown",
                LVal(grown.Count == 0 ? "~—" : string.Join(" · ", grown), true), null);
            return col; }
        /// <summary>
        /// The crumb's back label reads "This One" only inside a This One door (usage or comments);
        /// everywhere else it is the plant's current name.
        /// </summary>
        string BackWord() { return _thisOne != null
            && (_door == "usage" || _door == "comments") ? "This One" : NameNow(); }
        /// <summary>
        /// Fills Host with the sub-page for a door string and returns true; it returns false when
        /// no branch matches or the pick field has no vocabulary. Prefix doors carry a field key
        /// after the colon, and each branch is guarded by tier or by DrawsHere, so the same door
        /// can fall through to false.
        /// </summary>
        bool LedgerDoor(string door) { Action back = () => OpenDoor(null);
            // Size doors open only on the Job tier; "size:install_height_m" edits
            // install_height_m, stored through PlantUnits.Store from the current unit.
            if (door.StartsWith("size:", StringComparison.Ordinal) && _tier == Tier.Job) {
                string k = door.Substring(5), lab = PlantCardLaw.SizeLabel(k);
                Host.Children.Add(Frame.CrumbBar(BackWord(), lab, "what you plant · this project's own", back));
                Host.Children.Add(Frame.LedgerBar(lab, "in " + UnitOf(k).Trim(),
                    LBox(Shown(k), t => Type(k, PlantUnits.Store(t, k, _unit)), lab)));
                Frame.LedgerText(Host, "Typed here, kept on this project's copy by Save; the library "
                    + "is not touched. Enter or ‹ goes back."); return true; }
            // The low key is the high key with "_m" replaced by "_min_m", so "mature_spread_m"
            // pairs with "mature_spread_min_m"; the From box shows the high value while no low one
            // is typed.
            if (door.StartsWith("range:", StringComparison.Ordinal) && _tier != Tier.Placed
                && _tier != Tier.Card) {
                string hi = door.Substring(6), lo = hi.Replace("_m", "_min_m");
                string lab = PlantCardLaw.SizeLabel(hi);
                Host.Children.Add(Frame.CrumbBar(BackWord(), lab, "full grown, from – to", back));
                var row = new StackPanel();
                Frame.LedgerRow(row, null, "From", LBox(
                    Now(lo).Length > 0 ? Shown(lo) : Shown(hi),
                    t => Type(lo, PlantUnits.Store(t, lo, _unit)), lab + " from"));
                Frame.LedgerRow(row, null, "To", LBox(Shown(hi),
                    t => Type(hi, PlantUnits.Store(t, hi, _unit)), lab + " to"));
                Host.Children.Add(Frame.LedgerBar(lab, "in " + UnitOf(hi).Trim(), row));
                Frame.LedgerText(Host, "The figure on the left stands it beside a person. "
                    + "Save keeps it."); return true; }
            // Picks one of three fixed words, matched to the stored value ignoring case; a press
            // stores the word and closes the door.
            if (door == "growth_rate" && !DrawsHere) {
                Host.Children.Add(Frame.CrumbBar(BackWord(), "Growth Rate", "how fast it fills its spread", back));
                var opts = new StackPanel();
                string[] worths = { "years to fill its spread", "fills in a few seasons", "fills its spread quickly" };
                string[] words = { "Slow", "Moderate", "Fast" };
                for (int i = 0; i < 3; i++) { string word = words[i];
                    Frame.PickRow(opts, Frame.Words(word, false, "HnInk"), Frame.Words(worths[i], false, "HnInk2"),
                        string.Equals(Now("growth_rate"), word, StringComparison.OrdinalIgnoreCase),
                        () => { Type("growth_rate", word); OpenDoor(null); }, 150); }
                Host.Children.Add(Frame.LedgerBar("Growth Rate", "one of three", opts));
                Frame.LedgerText(Host, "A press picks it and goes back; Esc goes back without a change."); return true; }
            // Either choice stores spacing_mode and reopens "density", so the page rebuilds with
            // the new mode.
            if (door == "density" && !DrawsHere) {
                Host.Children.Add(Frame.CrumbBar(BackWord(), "Plants per m²", "how a bed of it is counted", back));
                bool touching = PlantDensity.IsTouching(Now("spacing_mode"));
                double spread = PlantFields.NumOr(Now("mature_spread_m"), 0);
                var pick = new StackPanel();
                Frame.PickRow(pick, Frame.Words("By Number", false, "HnInk"), Frame.Words("you type how many in a m²", false, "HnInk2"),
                    !touching, () => { Type("spacing_mode", ""); OpenDoor("density"); }, 150);
                // Touching shows a count derived from the mature spread through PerM2Of; with no
                // spread above 0 it says no spread is typed.
                Frame.PickRow(pick, Frame.Words("Touching", false, "HnInk"), Frame.Words(spread > 0
                    ? "at its spread Ø" + Sz("mature_spread_m") + ": "
                        + PlantDensity.Approx(PlantCardLaw.PerM2Of(spread)) + " /m²"
                    : "at its spread: no spread typed", false, "HnInk2"), touching,
                    () => { Type("spacing_mode", "touching"); OpenDoor("density"); }, 150);
                Host.Children.Add(Frame.LedgerBar("Count It", "one of two", pick));
                // In touching mode the number box is empty and disabled, so no per-m² value can be
                // typed while counts come from the spread.
                var numBox = LBox(touching ? "" : Now("spacing_per_m2"),
                    t => Type("spacing_per_m2", t.Trim()), "Plants per m²");
                numBox.IsEnabled = !touching;
                Host.Children.Add(Frame.LedgerBar("By Number", "/m²", numBox));
                Frame.LedgerText(Host, "The bed fill and the schedule read the count."); return true; }
            if (door.StartsWith("type:", StringComparison.Ordinal) && !DrawsHere) {
                string k = door.Substring(5), lab = LabelOf(k);
                Host.Children.Add(Frame.CrumbBar(BackWord(), lab,
                    "one box, Save keeps it", back));
                Host.Children.Add(Frame.LedgerBar(lab, "", LBox(Now(k), t => Type(k, t), lab, 240)));
                Frame.LedgerText(Host, "Typed in words, as the Edit window keeps it. Enter or ‹ goes back."); return true; }
            // A pick door needs a field in PlantFields.All with a vocabulary; otherwise the method
            // returns false.
            if (door.StartsWith("pick:", StringComparison.Ordinal) && !DrawsHere) {
                string k = door.Substring(5);
                var f = PlantFields.All.FirstOrDefault(x => x.Key == k);
                if (f == null || f.Vocab == null) return false;
                string lab = LabelOf(k);
                var have = PlantFields.Split(Now(k)).ToList();
                Host.Children.Add(Frame.CrumbBar(BackWord(), lab,
                    f.Multi ? "one or more" : "one of " + Words(f.Vocab.Length), back));
                var rows = new StackPanel();
                // Each row's on flag is fixed when the page is built; every press reopens the
                // door, so the flags are rebuilt.
                foreach (var vv in f.Vocab) { string v = vv; bool on = have.Any(x => string.Equals(x, v, StringComparison.OrdinalIgnoreCase));
                    Frame.PickRow(rows, Frame.Words(PlantCardLaw.PickMark(k, v) + v, false, "HnInk"), Frame.Words(PlantCardLaw.PickMeans(k, v), false, "HnInk2"), on,
                        () => { if (!f.Multi) { Type(k, v); OpenDoor(null); return; }
                            var list = PlantFields.Split(Now(k)).ToList();
                            if (on) list.RemoveAll(x => string.Equals(x, v, StringComparison.OrdinalIgnoreCase));
                            else list.Add(v);
                            var inOrder = f.Vocab.Where(x => list.Any(y => string.Equals(y, x, StringComparison.OrdinalIgnoreCase))).ToList();
                            Type(k, string.Join(", ", inOrder));
                            OpenDoor(door); }, 170); }
                Host.Children.Add(Frame.LedgerBar(PlantCardLaw.PickBar(k), "the walks and the schedule read the word", rows));
                Frame.LedgerText(Host, f.Multi ? "A press adds it or takes it out; ‹ goes back."
                    : "A press picks it and goes back; Esc goes back without a change."); return true; }
            if (door.StartsWith("text:", StringComparison.Ordinal) && !DrawsHere) {
                string k = door.Substring(5);
                // The label comes from the matching MoreRowList row (key at [0], label at [1]);
                // without one it falls back to LabelOf.
                string lab = MoreRowList().Where(r => r[0] == k).Select(r => r[1]).FirstOrDefault() ?? LabelOf(k);
                Host.Children.Add(Frame.CrumbBar(BackWord(), lab, "the whole of it, typed here", back));
                var box = new TextBox { Text = Now(k), TextWrapping = TextWrapping.Wrap,
                    AcceptsReturn = true, MinHeight = 120, FontSize = 13,
                    Margin = new Thickness(12, 6, 12, 8),
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
                System.Windows.Automation.AutomationProperties.SetName(box, lab);
                // Every keystroke is stored through Type, so the text is kept without a commit
                // step.
                box.TextChanged += (s, e) => Type(k, box.Text);
                Host.Children.Add(Frame.LedgerBar(lab, "", new Border {
                    Background = B("HnKeyCell"), Child = box }));
                Frame.LedgerText(Host, "Save keeps it; ‹ goes back."); return true; }
            // The symbol door lists the category's symbols without hatches. If the lookup throws,
            // the failure is noted and the shelf stays empty, so the no-symbols text shows.
            if (door == "symbol" && DrawsHere) {
                // _look is captured before any press, so TakeSymbol receives the look that was
                // current when the page was built.
                var stream = _look;
                string here = ShelfName();
                Host.Children.Add(Frame.CrumbBar(BackWord(), "Symbol", "from the shelf of symbols", back));
                var rows = new StackPanel();
                var shelf = new List<CategorySymbol>();
                try {
                    shelf = (Db.GetCategorySymbols(_def.CategoryId) ?? new List<CategorySymbol>())
                        .Where(x => x != null && !x.IsHatch).ToList();
                } catch (System.Exception pEx) { Fault.Note("PlantCardWindow — the shelf's symbols", pEx); }
                var mine = Symbol();
                foreach (var sym in shelf) {
                    var fellow = sym;
                    Frame.PickRow(rows, Frame.Words(fellow.Name, false, "HnInk"), Frame.Words(here, false, "HnInk2"),
                        mine != null && mine.Id == fellow.Id, () => { _door = null; TakeSymbol(fellow, stream); Build(); }, 170);
                }
                if (shelf.Count == 0) Frame.LedgerText(rows,
                    "This shelf has no symbols yet: ◈ Symbols on the Planting tab adds them.");
                Frame.LedgerRow(rows, null, "Another Shelf…", LVal("~every shelf of symbols"),
                    () => { _door = null; ChangeSymbol(); Build(); });
                Host.Children.Add(Frame.LedgerBar(here, "its own shelf first", rows));
                Frame.LedgerText(Host, "A press takes it; the plan on the left redraws with it.");
                return true; }
            // The spacing door parses the typed distance as a mature-spread value in the current
            // unit. Text that does not parse, or a value at or below 0, is ignored.
            if (door == "spacing" && DrawsHere) {
                Host.Children.Add(Frame.CrumbBar(BackWord(), "Spacing",
                    "the bed's distance apart", back));
                var box = LBox(SpacingShown(), t => {
                        double v2;
                        if (!double.TryParse(PlantUnits.Store(t, "mature_spread_m", _unit),
                                NumberStyles.Float, CultureInfo.InvariantCulture, out v2) || v2 <= 0) return;
                        // The distance is stored as plants per m² through PerM2Of; spacing_mode is
                        // cleared, which returns the plant to counting by number.
                        SaveAsYouChoose(new Dictionary<string, string> {
                            { "spacing_per_m2", PlantDensity.Fmt(PlantCardLaw.PerM2Of(v2)) },
                            { "spacing_mode", "" },
                        }, "Spacing " + t.Trim() + " apart");
                    }, "Spacing");
                Host.Children.Add(Frame.LedgerBar("Spacing", MadeUnits.IsImperial(_unit) ? "apart"
                    : MadeUnits.WordOf(_unit) + " apart", box));
                // The note adds the current density only when the properties give a known value.
                var rd = PlantDensity.FromProps(_props);
                Frame.LedgerText(Host, "Kept on this project's copy as its Plants per m²"
                    + (rd.Known ? " (now ≈ " + PlantDensity.Approx(rd.PerM2) + " /m²)" : "")
                    + ", laid in triangles. It saves as you type."); return true; }
            // The tag page shows one option, code only, always selected and with no action; when
            // there is no project code it reads "its code".
            if (door == "tag" && DrawsHere) {
                string code = ProjectCodeNow();
                Host.Children.Add(Frame.CrumbBar(BackWord(), "Tag", "what its tag prints", back));
                var rows = new StackPanel();
                Frame.PickRow(rows, Frame.Words(code.Length > 0 ? code : "its code", false, "HnInk"),
                    Frame.Words("code only", false, "HnInk2"), true, null, 170);
                Frame.LedgerRow(rows, null, "Tag Look…",
                    LVal("~Tag Settings: what every tag holds and how it looks"), () => {
                    // Without a TagLookDoor callback, the foot line points to Tag Settings and the
                    // state dot turns amber.
                    if (TagLookDoor != null) {
                        try { TagLookDoor(); }
                        catch (System.Exception ex) { Fault.Note("PlantCardWindow — Tag Look", ex); }
                    } else {
                        FootLine.Text = "Tag Look… is the palette's Tag Settings: open it from the ribbon.";
                        StateDot.Fill = B("HnAmber");
                    }
                });
                Host.Children.Add(Frame.LedgerBar("Its Tag",
                    "Tag Settings sets what every tag holds", rows));
                return true; }
            // Usage and comments doors are handed to the This One group only when one is set.
            if ((door == "usage" || door == "comments") && _thisOne != null)
                return _thisOne.LedgerDoor(Host, Frame, door, back);
            return false; }
        /// <summary>
        /// Spells out 2 to 5; any other count is written as digits, so 7 gives "7".
        /// </summary>
        static string Words(int n) { return n == 5 ? "five" : n == 4 ? "four" : n == 3 ? "three" : n == 2 ? "two" : n.ToString(CultureInfo.InvariantCulture); }
        TextBox LBox(string text, Action<string> typed, string name, double width = 120) { var box = Frame.Num(text, typed);
            box.Width = width; box.Height = 24; box.HorizontalAlignment = HorizontalAlignment.Left;
            box.Margin = new Thickness(12, 6, 0, 8); System.Windows.Automation.AutomationProperties.SetName(box, name ?? "");
            // Enter posts OpenDoor(null) to the dispatcher, so the door closes after the current
            // key event finishes rather than while the box is still handling it.
            box.KeyDown += (s, e) => { if (e.Key == Key.Return) { e.Handled = true; Dispatcher.BeginInvoke((Action)(() => OpenDoor(null))); } };
            // Once loaded, the box takes focus with its text selected; a failed focus is ignored.
            box.Loaded += (s, e) => { try { box.Focus(); box.SelectAll(); } catch { } }; return box; }
        /// <summary>
        /// Resolves a field key to a label in a fixed order: the density keys, growth rate, the
        /// library size label, the max key's label for a _min_m key, FactRows, MoreRowList, then
        /// the title-cased field label. If nothing matches it returns the key itself, or "" for
        /// null.
        /// </summary>
        internal static string LabelOf(string key) {
            if (key == "spacing_per_m2" || key == "spacing_mode") return "Plants per m²";
            if (key == "growth_rate") return "Growth Rate";
            string viaLibrary = PlantCardLaw.SizeLabel(key);
            if (viaLibrary != key) return viaLibrary;
            // A min key only reaches this check when SizeLabel returned it unchanged, so
            // "mature_height_min_m" takes the label of "mature_height_m".
            if (key != null && key.EndsWith("_min_m", StringComparison.Ordinal))
                return PlantCardLaw.SizeLabel(key.Replace("_min_m", "_m"));
            // FactRows hold the label at [0] and the key suffix at [1], so key "aub_x" matches a
            // row whose [1] is "x".
            foreach (var r in FactRows) if (key == "aub_" + r[1]) return r[0];
            foreach (var r in MoreRowList()) if (r[0] == key) return r[1];
            var f = PlantFields.All.FirstOrDefault(x => x.Key == key);
            return f == null ? (key ?? "") : TitleCase.Of(f.Label); }
        void LedgerKeys(object sender, KeyEventArgs e) {
            // Escape closes an open door; with no door open the key is left for other handlers.
            if (e.Key == Key.Escape && _door != null) { e.Handled = true; OpenDoor(null); }
        }
        /// <summary>
        /// Messages from the group go to the foot line and its rebuild requests call Build; the
        /// header and page refresh here only when the window is already loaded.
        /// </summary>
        public void ShowThisOne(LandscapeSuite.Core.ThisOnePick.Picked picked) {
            _thisOne = ThisOneGroup.For(this, picked,
                (s, bad) => { try { FootLine.Text = s; } catch { } },
                () => Build());
            if (_thisOne != null) _thisOne.SaveInFoot = true;
            if (_thisOne != null && IsLoaded) { HeadNow(); Build(); }
        }
        /// <summary>
        /// Puts the This One bar at the top of the right panel; if building it throws, the failure
        /// is noted and the rest of the panel still builds.
        /// </summary>
        void ThisOneFirst(StackPanel right) {
            if (_thisOne == null || right == null) return;
            try {
                var bar = _thisOne.BuildLedger(Frame, OpenDoor);
                bar.Margin = new Thickness(0, 0, 0, 8);
                right.Children.Add(bar);
            } catch (System.Exception ex) { Fault.Note("PlantCardWindow — This One is not shown", ex); }
        }

        void TakeLibrary() { TakeLibrary_Click(null, null); }

        /// <summary>
        /// The offer names the plant by its botanical name, or by the definition name if that is
        /// empty.
        /// </summary>
        void TakeLibrary_Click(object sender, RoutedEventArgs e) {
            if (_def == null || _tier == Tier.Library) return;
            var unit = P("botanical_name");
            if (unit.Length == 0) unit = _def.Name ?? "";
            try {
                var unitRef = unit;
                int took = UpdateFromLibraryWindow.Offer(this,
                    new[] { _def.Id }, id => unitRef);
                // When nothing was taken, the door state is resynced and the foot line reports no
                // change.
                if (took == 0) {
                    SyncTakeDoor();
                    FootLine.Text = "Left as it is · the project's copy did not change.";
                    StateDot.Fill = B("HnOk");
                    return;
                }
                // The refreshed job block replaces _def only when it comes back non-null; either
                // way the door is resynced and the page reloaded.
                var fresh = Db.GetJobBlock(_def.Id);
                if (fresh != null) _def = fresh;
                SyncTakeDoor();
                Reload();
                FootLine.Text = "Took the library's version · the project's symbol, "
                    + "hatches and codes are as they were.";
                StateDot.Fill = B("HnOk");
                // A throwing Saved listener is noted on its own, so the success message stays.
                if (Saved != null) {
                    try { Saved(_def); }
                    catch (System.Exception ex) {
                        Fault.Note("PlantCardWindow — after taking the library's version", ex);
                    }
                }
            } catch (System.Exception ex) {
                // Any other failure is noted and shown in the foot line with the exception
                // message, and the state dot turns amber.
                Fault.Note("PlantCardWindow — the library's version was not taken", ex);
                FootLine.Text = "Could not take it — " + ex.Message;
                StateDot.Fill = B("HnAmber");
            }
        }
    }
}
