/*
 * Builds and runs the library form of the type card window. The static openers check that the
 * shelf has a card kind, reuse or register the window in Open_ under a key, and show it. The
 * private constructor loads the library row's stored values into a TypeDraft and stages only
 * Like-This rows over them. The picture helpers draw the nosing detail and the ramp's plan and
 * section from a spec and its worked numbers, each scaled to a fixed canvas. The flight helpers
 * count this type's flights here (cached in _flights) and in other drawings (read fresh), and
 * SaveFlight writes the draft, notes Health, relays this drawing's flights and closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Core.SiteElements;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Drawing.Access;

namespace LandscapeSuite.UI
{
    public partial class TypePropertiesWindow : Window
    {
        /// <summary>A card opened from the library.</summary>
        internal bool IsLibrary { get { return _lib; } }
        /// <summary>
        /// Opens a library type's card, or raises the one already open
        /// for it. Nothing is written until the card is saved.
        /// </summary>
        public static TypePropertiesWindow OpenLibrary(Window owner, BlockDef libDef,
            Action<BlockDef> saved)
        {
            // Three cases give null and open nothing: no def, a def never saved (no Id), or a
            // shelf whose site head yields no card kind. A caller must therefore handle a null
            // window.
            if (libDef == null || string.IsNullOrEmpty(libDef.Id) ||
                LibraryCardOf(libDef.CategoryId).Length == 0) return null;
            // The key depends only on the type's Id, so two opens of the same library type find
            // the same card. New cards use a "libnew|" key instead.
            string key = "lib|" + libDef.Id;
            TypePropertiesWindow open;
            // A window that is still registered but no longer loaded counts as absent, and a fresh
            // card replaces it under the same key.
            if (Open_.TryGetValue(key, out open) && open != null && open.IsLoaded)
            {
                // The newest opener's callback replaces the old one. A null callback keeps the old
                // one.
                if (saved != null) open._libSaved = saved;   // the newest opener's word
                // Restoring and activating can throw on a window that is closing; that failure is
                // swallowed, and the existing card is still returned.
                try { if (open.WindowState == WindowState.Minimized)
                          open.WindowState = WindowState.Normal; open.Activate(); }
                catch {}
                return open;
            }
            // A null start means the card begins from the stored values alone, with nothing
            // staged.
            var w = ForLibrary(libDef, libDef.CategoryId, null, saved);
            Hold(owner, w, key);
            return w;
        }
        /// <summary>
        /// A new library card for a shelf, its rows started from what
        /// 「Like This」carried: nothing is written before Save.
        /// </summary>
        public static TypePropertiesWindow NewLibrary(Window owner, string shelfId,
            Action<BlockDef> saved, IDictionary<string, string> like = null,
            string likeName = null)
        {
            // This is the same card-kind gate as OpenLibrary. A shelf without one gets no card.
            if (LibraryCardOf(shelfId).Length == 0) return null;
            // A null Id marks the row as not yet in the library, so the constructor starts it from
            // an empty value set rather than from SiteVals.
            var w = ForLibrary(new BlockDef { Id = null, CategoryId = shelfId,
                Name = "", Description = "" }, shelfId, like, saved);
            // The name from "New Like This" is set as a word rather than
            // staged.
            if (!string.IsNullOrEmpty(likeName))
                SiteCards.WordsInto(w._draft, "type_name", likeName);
            // The constructor has already built the card once; this second Build shows the staged
            // name and honours _focusName.
            w._focusName = true;
            w.Build();
            // A fresh GUID key means each new card is its own entry, so two "New" cards for one
            // shelf never replace each other in Open_.
            Hold(owner, w, "libnew|" + Guid.NewGuid().ToString("N"));
            return w;
        }
        static void Hold(Window owner, TypePropertiesWindow w, string key)
        {
            // A failed owner assignment is ignored, and the card still shows without an owner.
            if (owner != null) { try { w.Owner = owner; } catch {} }
            Open_[key] = w;
            // The entry is removed only if the key still maps to this window. A later card
            // registered under the same key therefore stays listed after this one closes.
            w.Closed += (s, e) => { TypePropertiesWindow t;
                if (Open_.TryGetValue(key, out t) && t == w) Open_.Remove(key); };
            // Show is modeless, so the opener's code runs on while the card stays open.
            w.Show();
        }
        /// <summary>
        /// A library card: the type's row, its shelf, the rows to start
        /// with and what follows its save.
        /// </summary>
        internal static TypePropertiesWindow ForLibrary(BlockDef libDef,
            string categoryId, IDictionary<string, string> start,
            Action<BlockDef> saved)
        {
            // The constructor is private, so every library card, whether opened or new, goes
            // through this path.
            return new TypePropertiesWindow(new LibraryStart { Def = libDef, CategoryId = categoryId,
                Rows = start, Saved = saved });
        }
        double _upMax = double.NaN;
        double _pressedFrom = double.NaN;
        Dictionary<string, List<string>> _pressUsers =
            new Dictionary<string, List<string>>(StringComparer.Ordinal);
        readonly Dictionary<string, CardRow> _lookRows = new Dictionary<string, CardRow>(StringComparer.Ordinal);
        int _wearRuns = -1;
        /// <summary>
        /// FlightsInFront fills this once and then returns it. A failed count is stored as 0 and is
        /// not retried while the card is open.
        /// </summary>
        int _flights = -1;   // flights of this type in the open drawing; <0 = uncounted
        string _libCatId = "";   // the library shelf
        /// <summary>
        /// The card kind of a library shelf, from the shelf's site head;
        /// empty when there is none or the shelf was not read.
        /// </summary>
        public static string LibraryCardOf(string categoryId)
        {
            try {
                // The shelf is found by exact Id. An unknown Id passes null into SiteHeadOfShelf.
                // Any exception from the lookup chain is noted and turned into "", which the
                // openers treat as "no card".
                return SiteDoors.CardOfHead(Libraries.SiteHeadOfShelf(LandscapeSuite.Data.Db.Library.Categories().FirstOrDefault(c => c != null && c.Id == categoryId)));
            } catch (Exception ex) { LandscapeSuite.Core.Fault.Note("TypePropertiesWindow.LibraryCardOf", ex); return ""; }
        }

        /// <summary>
        /// The constructor sets this to 0, because a library card has no placed plants to read.
        /// </summary>
        int _pnPlaced = -1;   // <0 = unread

        string _siteCard = "", _placedIn = "", _newCard = "";

        // The variant's id, once resolved.
        string _vid = "";

        /// <summary>
        /// The constructor sets this to 0 for a library card, since no drawing runs belong to a
        /// library type.
        /// </summary>
        int _runs = -1;   // <0 = unread

        TypePropertiesWindow(LibraryStart s)
        {
            BlockDef libDef = s.Def;
            string categoryId = s.CategoryId;
            IDictionary<string, string> start = s.Rows;
            Action<BlockDef> saved = s.Saved;
            InitializeComponent();
            Hn.FitScreen(this);
            // The interop owner puts the card in front of the AutoCAD main window even when no WPF
            // owner was given. If the handle cannot be had, the card simply has no native owner.
            try { new System.Windows.Interop.WindowInteropHelper(this).Owner =
                      Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; }
            catch {}
            // _lib switches the shared card code into library mode. _libSaved is the hook
            // OpenLibrary may later replace.
            _lib = true; _libSaved = saved;
            // A null def still gives a card, with an empty name and a null Id, so it behaves as an
            // unsaved row.
            _def = libDef ?? new BlockDef { Name = "" };
            // The explicit shelf wins over the def's own CategoryId, and "" is the last fallback.
            _libCatId = categoryId ?? _def.CategoryId ?? "";
            // The shelf's site head says the card's kind and its
            // starting variant.
            string libHead = "";
            // This repeats the lookup in LibraryCardOf, but the head itself is kept so that both
            // the card kind and the starting variant key can come from it.
            try { libHead = Libraries.SiteHeadOfShelf(LandscapeSuite.Data.Db.Library.Categories().FirstOrDefault(
                c => c != null && c.Id == _libCatId)); }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("TypePropertiesWindow — the library shelf was not read", ex); }
            _siteCard = SiteDoors.CardOfHead(libHead);
            // An empty list of variant keys is passed, and a null result becomes "". In that case
            // _vk is empty for the card's life.
            _vk = SiteDoors.StartKey(libHead, new string[0]) ?? "";
            _app = "";
            // The numbers this card keeps (none for one not yet saved),
            // with what「Like This」carried staged over them.
            var libvals = string.IsNullOrEmpty(_def.Id) ? new Dictionary<string, string>(StringComparer.Ordinal)
                : LandscapeSuite.Data.Db.Library.SiteVals(_def.Id);
            _draft = new TypeDraft(libvals);
            // Only rows that SiteDoors marks as copied by Like This, and that have a non-empty
            // value, are staged. Every other carried row is dropped, so the draft starts Changed
            // only through these.
            if (start != null)
                foreach (var kv in start)
                    if (SiteDoors.CopiedByLikeThis(kv.Key) && !string.IsNullOrEmpty(kv.Value))
                        _draft.Stage(kv.Key, kv.Value);
            // These project-bound fields are set to empty or zero so that shared card code finds
            // nothing to read from a drawing for a library type.
            _family = null;
            _runs = 0;
            _closed = null;
            _pnInside = new List<PlantInside>();
            _pnPlaced = 0;
            Title = SiteCards.TitleOf(_siteCard);
            UnitText.Text = MadeUnits.Word();
            ToolHost.Children.Add(Hn.ToolBtn(this, "New Like This…",
                "A new library type like this one: its rows to start with, nothing written before its Save.", null, LibraryLikeThis));
            ToolHost.Children.Add(Hn.ToolBtn(this, "Delete", "Delete this type from the library: projects keep their own copies.",
                null, LibraryDelete));
            Build();
            // The close guard lists the distinct labels of the changed fields. Its save path runs
            // Save_Click and lets the close go ahead only if the draft is no longer Changed, so a
            // failed save keeps the card open.
            Hn.GuardClose(this, Title, () => _draft.Fields.Select(LabelOf).Distinct().ToList(),
                () => { Save_Click(null, null); return !_draft.Changed; }, null);
        }

        /// <summary>The nosing's detail at 1:2, with its LED groove.</summary>
        UIElement NosingDetail(StepsSpec s)
        {
            // The nosing is drawn at a fixed origin (110, 40) and a fixed 200 length. The depth is
            // 50 scaled by the constant below, and the groove markers are placed from that same
            // size.
            var cv = Shot(110);
            double scale = 1.1716535433070867;
            double x0 = 110, y0 = 40, size = 50 * scale, len = 200;
            DrawNosing(cv, s.Nosing, x0, y0, len, size, true);
            string words;
            // An unknown or empty nosing value falls to the default words, "a square front edge".
            switch (s.Nosing)
            {
                case "strip": words = MadeUnits.Box(55) + " on the tread · " + MadeUnits.Box(30) + " down its face"; break;
                case "insert": words = "two anti-slip inserts set in the tread"; break;
                case "metal": words = "a metal angle over the front edge"; break;
                case "bullnose": words = "the front rounded to half the tread's depth"; break;
                case "pencil": words = "the front edge rounded a little"; break;
                default: words = "a square front edge"; break;
            }
            Txt(cv, 8, 6, "The nosing at 1:2", B("HnInk2"));
            Txt(cv, 110, 22, words, B("HnInk3"));
            // Any other groove place, including none, draws no marker in this detail. The "edges"
            // case is drawn only on the ramp plan.
            if (s.GrooveWhere == "nosing")
            {
                Add(cv, new Rectangle { Width = 8, Height = 5, Fill = Brushes.Gold }, x0 + 4, y0 + size);
                Txt(cv, 150, y0 + size + 14, "LED under the nosing · washes the riser", Brushes.Gold);
            }
            else if (s.GrooveWhere == "riser")
            {
                Add(cv, new Rectangle { Width = 5, Height = 8, Fill = Brushes.Gold }, x0 + size * 0.4 - 2, y0 + size + size * 0.8);
                Txt(cv, 150, y0 + size + 14, "LED in the riser", Brushes.Gold);
            }
            else if (s.GrooveWhere == "rail")
                Txt(cv, 150, y0 + size + 14, "LED along the handrail", Brushes.Gold);
            return new Border { Padding = new Thickness(6), Child = cv };
        }

        /// <summary>The ramp on plan: landings and flights from the foot up.</summary>
        UIElement RampPlanPicture(RampSpec s, RampWorked w)
        {
            var cv = Shot(330);
            // One scale serves both axes. It is the smaller of "whole length into 270 px" and
            // "width into 60 px". For example, with a length of 10000 mm and a width of 1500 mm:
            // 270/10000 = 0.027 and 60/1500 = 0.04, so k = 0.027. Max(1, …) keeps a zero length or
            // width from dividing by zero.
            double k = Math.Min(270 / Math.Max(1d, w.LengthMm), 60 / Math.Max(1d, s.W));
            // With the example's k the width is 1500 × 0.027 = 40.5 px. Anything under 20 px is
            // widened to 20 so narrow ramps stay visible.
            double wpx = Math.Max(20, s.W * k);
            // Pieces stack upward from the foot at y = 320. Each piece draws above the current y
            // and then lifts y by its own length.
            double x0 = 110, y = 320;
            Action<double, string, string> piece = (len, role, words) =>
            {
                // Each piece is at least 1 px tall, so a zero-length landing still shows as a
                // line.
                var r = new Rectangle { Width = wpx, Height = Math.Max(1, len * k),
                    Fill = role == "land" ? B("HnSunken") : B("HnSel"), Stroke = B("HnInk"), StrokeThickness = 1 };
                Add(cv, r, x0, y - len * k);
                Txt(cv, x0 + wpx + 26, y - len * k / 2 - 7, words, role == "land" ? B("HnInk3") : B("HnInk"));
                if (role == "flight")
                {
                    cv.Children.Add(new Line { X1 = x0 + wpx / 2, X2 = x0 + wpx / 2, Y1 = y - 6, Y2 = y - len * k + 8,
                        Stroke = B("HnInk"), StrokeThickness = 1 });
                    var arrow = new Polygon { Fill = B("HnInk") };
                    arrow.Points.Add(new Point(x0 + wpx / 2, y - len * k + 4));
                    arrow.Points.Add(new Point(x0 + wpx / 2 - 4, y - len * k + 12));
                    arrow.Points.Add(new Point(x0 + wpx / 2 + 4, y - len * k + 12));
                    cv.Children.Add(arrow);
                    Txt(cv, x0 + wpx / 2 + 3, y - 22, "UP", B("HnInk"));
                }
                // This lifts the captured y so that the next piece starts at this piece's top.
                y -= len * k;
            };
            piece(w.EndMm, "land", "Landing at the Foot · " + MadeUnits.Box(w.EndMm));
            // Landings between flights are drawn only between flights. For example, 2 flights draw
            // foot, flight 1, between, flight 2, head: five pieces.
            for (int i = 0; i < w.Flights; i++)
            {
                piece(w.FlightMm, "flight", "Flight " + (i + 1) + " · " + MadeUnits.Box(w.FlightMm) +
                    " at " + RampEngine.Slope(w.N));
                if (i + 1 < w.Flights)
                    piece(w.BetweenMm, "land", "Landing Between · " + MadeUnits.Box(w.BetweenMm));
            }
            piece(w.EndMm, "land", "Landing at the Head · " + MadeUnits.Box(w.EndMm));
            // After the last piece y is the top of the whole run, so the wall spans exactly from
            // the head landing's top down to the foot at 320.
            double top = y, foot = 320;
            var wall = new Rectangle { Width = 5, Height = foot - top, Fill = B("HnInk3") };
            cv.Children.Add(wall);
            Canvas.SetLeft(wall, x0 - 6);
            Canvas.SetTop(wall, top);
            if (s.OpenEdge == "upstand")
                Add(cv, new Rectangle { Width = 3, Height = foot - top, Fill = B("HnInk") }, x0 + wpx, top);
            // One rail side is drawn on the open (right) edge, and a second on the wall side. Both
            // run past each end by RailOver in drawing units.
            if (w.RailSides >= 1)
                cv.Children.Add(new Line { X1 = x0 + wpx + 6, X2 = x0 + wpx + 6, Y1 = top - s.RailOver * k,
                    Y2 = foot + s.RailOver * k, Stroke = B("HnSelEdge"), StrokeThickness = 1.4 });
            if (w.RailSides >= 2)
                cv.Children.Add(new Line { X1 = x0 - 9, X2 = x0 - 9, Y1 = top - s.RailOver * k,
                    Y2 = foot + s.RailOver * k, Stroke = B("HnSelEdge"), StrokeThickness = 1.4 });
            if (s.GrooveWhere == "edges")
                foreach (double x in new[] { x0 + 2, x0 + wpx - 2 })
                    cv.Children.Add(new Line { X1 = x, X2 = x, Y1 = top, Y2 = foot,
                        Stroke = Brushes.Gold, StrokeThickness = 1.2 });
            Txt(cv, 8, 6, "A rise of " + MadeUnits.Words(w.RiseMm) + " at " + RampEngine.Slope(w.N) + " · " +
                w.Flights + (w.Flights == 1 ? " flight" : " flights") + " · on plan", B("HnInk2"));
            Txt(cv, 8, 22, "wall on the left · open edge on the right" +
                (w.LedMm > 0 ? " · LED " + (w.LedRuns > 1 ? w.LedRuns + " × " : "") + MadeUnits.Words(w.LedMm) : ""),
                B("HnInk3"));
            return new Border { Padding = new Thickness(6), Child = cv };
        }

        /// <summary>The ramp in section: the run of landings and slopes.</summary>
        UIElement RampSectionPicture(RampSpec s, RampWorked w)
        {
            var cv = Shot(250);
            // This scale fits the whole length into 330 px and the rise into 150 px, whichever is
            // tighter. The profile starts at (15, 220) and climbs upward on screen.
            double k = Math.Min(330 / Math.Max(1d, w.LengthMm), 150 / Math.Max(1d, w.RiseMm));
            double x = 15, y = 220;
            var profile = new Polyline { Stroke = B("HnInk"), StrokeThickness = 1.6 };
            profile.Points.Add(new Point(x, y));
            x += w.EndMm * k;
            profile.Points.Add(new Point(x, y));
            // The rise is shared evenly among the flights. For example, a rise of 600 over 2
            // flights gives 300 per flight. Max(1, …) keeps zero flights from dividing by zero; in
            // that case the profile is the two end landings at one level.
            double riseEach = w.RiseMm / Math.Max(1, w.Flights);
            for (int i = 0; i < w.Flights; i++)
            {
                x += w.FlightMm * k;
                y -= riseEach * k;
                profile.Points.Add(new Point(x, y));
                // Between-landings are flat runs that are added only between flights, matching the
                // plan's order.
                if (i + 1 < w.Flights)
                {
                    x += w.BetweenMm * k;
                    profile.Points.Add(new Point(x, y));
                }
            }
            x += w.EndMm * k;
            profile.Points.Add(new Point(x, y));
            cv.Children.Add(profile);
            if (s.OpenEdge == "upstand")
                Txt(cv, 8, 38, "upstand " + MadeUnits.Words(s.Upstand.Value) + " on the open edge", B("HnInk3"));
            Txt(cv, 8, 6, "A rise of " + MadeUnits.Words(w.RiseMm) + " · " + w.Flights + " × " +
                MadeUnits.Words(w.FlightMm) + " at " + RampEngine.Slope(w.N), B("HnInk2"));
            Txt(cv, 8, 22, "landings " + MadeUnits.Box(w.BetweenMm) + " between · " + MadeUnits.Box(w.EndMm) +
                " at the foot and the head", B("HnInk3"));
            return new Border { Padding = new Thickness(6), Child = cv };
        }

        /// <summary>A part's row: the item picked for it, and its Change… menu.</summary>
        UIElement ItemRow(FlightRow r)
        {
            string val;
            // A missing field leaves val null, and the row reads "none picked".
            _draft.Now().TryGetValue(r.Field, out val);
            string said = "none picked";
            if (!string.IsNullOrEmpty(val))
            {
                try {
                    // A part's stored value names an item and a variant key. Parse and lookup
                    // failures are noted and leave the text at "none picked".
                    var part = RunPart.Parse(r.Field, val);
                    var item = LandscapeSuite.Data.Db.BlockJobFirst(part.ItemId);
                    string code;
                    // A code that fails or comes back empty just drops the "code · " prefix.
                    try { code = item == null ? null : VariantCode.Of(item, part.VariantKey); }
                    catch { code = null; }
                    // For example, code "P1", item "Paver" and variant "grey" give "P1 · Paver ·
                    // grey". An item missing from the project shows "(not on the project)".
                    said = (string.IsNullOrEmpty(code) ? "" : code + " · ") +
                        (item == null ? "(not on the project)" : item.Name) +
                        (string.IsNullOrEmpty(part.VariantKey) ? "" : " · " + part.VariantKey);
                } catch (Exception ex) { LandscapeSuite.Core.Fault.Note("TypePropertiesWindow — a part's item was not read", ex); }
            }
            var row = new DockPanel { Margin = new Thickness(6, 4, 6, 4), LastChildFill = true };
            Button change = null;
            // The button is declared first so the click handler can capture it and anchor the menu
            // to it.
            change = Hn.BtnSmall(this, "Change…", () => ItemsMenu(change, r.Field));
            DockPanel.SetDock(change, Dock.Right);
            row.Children.Add(change);
            var texts = new StackPanel();
            texts.Children.Add(new TextBlock { Text = r.Label, FontWeight = FontWeights.SemiBold, FontSize = 11.5,
                Foreground = _draft.IsTyped(r.Field) ? B("HnAmber") : B("HnInk") });
            texts.Children.Add(new TextBlock { Text = said, FontSize = 10.5, Foreground = B("HnInk3"),
                TextTrimming = TextTrimming.CharacterEllipsis });
            row.Children.Add(texts);
            row.ToolTip = r.Tip;
            return row;
        }

        /// <summary>The project's hard items to pick for a part, or none.</summary>
        void ItemsMenu(Button change, string field)
        {
            var menu = new ContextMenu();
            var none = new MenuItem { Header = "None" };
            // Choosing None stages an empty value. Build then redraws the rows, so the row reads
            // "none picked".
            none.Click += (a, b) => { _draft.Stage(field, ""); Build(); };
            menu.Items.Add(none);
            try {
                var types = LandscapeSuite.Drawing.PlacingRun.Types != null ? LandscapeSuite.Drawing.PlacingRun.Types() : null;
                if (types == null) types = new List<PlacingType>();
                // Only hard placing types that have a pick key are listed. This type itself is
                // left out, so a type cannot be its own part.
                foreach (var t in types.Where(x => x != null && x.Road == "hard" &&
                                                   !string.IsNullOrEmpty(x.Pick) && x.ItemId != _def.Id))
                {
                    var tt = t;
                    var pick = new MenuItem { Header = (string.IsNullOrEmpty(tt.Code) ? "" : tt.Code + " · ") +
                        tt.Name + " · " + tt.Size };
                    // The staged value is the item's Id and its pick key joined by '|'. Build
                    // redraws the row from the draft.
                    pick.Click += (a, b) => { _draft.Stage(field, tt.ItemId + "|" + tt.Pick); Build(); };
                    menu.Items.Add(pick);
                }
            } catch (Exception ex) { LandscapeSuite.Core.Fault.Note("TypePropertiesWindow — the project's items were not listed", ex); }
            // A count of 1 means only "None" was added. That happens when no type qualified or the
            // list threw, and a disabled hint then tells the user what to do.
            if (menu.Items.Count == 1)
                menu.Items.Add(new MenuItem { Header = "Add the item to the project first (Project Items ▸ From the Library…)",
                    IsEnabled = false });
            menu.PlacementTarget = change;
            menu.IsOpen = true;
        }

        int FlightsInFront()
        {
            if (_flights >= 0) return _flights;
            // This is set to 0 before the count, so a failure leaves 0 cached and the card shows
            // no flights here.
            _flights = 0;
            try { _flights = AccessRelay.CountInFront(_def.Id, _vk); }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("TypePropertiesWindow — the flights in front were not counted", ex); }
            return _flights;
        }

        Dictionary<string, int> FlightsElsewhere()
        {
            // The result maps a drawing's file name to its count of this type and variant. It is
            // read anew on each call, and an empty map comes back on failure.
            try { return AccessRelay.ElsewhereOf(_def.Id, _vk); }
            catch (Exception ex) {
                LandscapeSuite.Core.Fault.Note("TypePropertiesWindow — the other drawings were not read", ex);
                return new Dictionary<string, int>();
            }
        }

        string Noun(int n)
        {
            // The noun carries its own leading space, so callers join it straight onto a number.
            if (IsRampType) return n == 1 ? " ramp" : " ramps";
            return n == 1 ? " flight" : " flights";
        }

        /// <summary>Who uses this type: here (with the drawing's name) and elsewhere.</summary>
        string FlightUsedByWords()
        {
            int here = FlightsInFront();
            string name = "";
            try {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null) name = System.IO.Path.GetFileNameWithoutExtension(doc.Name);
            } catch { name = ""; }
            var elsewhere = FlightsElsewhere();
            // The drawing's name is shown only when it is known and holds at least one flight. For
            // example, 3 here in "Site" with other drawings {a:2, b:1} gives "3 flights · Site · 3
            // flights in 2 other drawings".
            string words = here + Noun(here) + (name.Length > 0 && here > 0 ? " · " + name : "");
            if (elsewhere.Count > 0)
            {
                int there = elsewhere.Values.Sum();
                words += " · " + there + Noun(there) + " in " + elsewhere.Count +
                    (elsewhere.Count == 1 ? " other drawing" : " other drawings");
            }
            return words;
        }

        string FlightUsedByCount()
        {
            var elsewhere = FlightsElsewhere();
            int total = FlightsInFront() + elsewhere.Values.Sum();
            // The open drawing counts as one drawing only if it holds flights. For example, 0 here
            // and {a:2} gives "2 flights in 1 drawing".
            int drawings = elsewhere.Count + (FlightsInFront() > 0 ? 1 : 0);
            return total + Noun(total) + " in " + drawings + (drawings == 1 ? " drawing" : " drawings");
        }

        void FootFlight()
        {
            var drawn = FlightsInFront();
            // The Save button's words depend on the card's kind and on how many flights this
            // drawing holds. It is enabled only when the draft differs from what is kept.
            SaveBtn.Content = FlightProps.SaveWords(_app, drawn);
            SaveBtn.IsEnabled = _draft.Changed;
            if (_draft.Changed)
            {
                // While there are changes, the footer lists them, marked as a notice. Otherwise it
                // states that every flight of the type takes these values.
                Say(KerbProps.FootWords(_draft, FlightProps.Label), true);
            }
            else
            {
                string code = Code(_vk);
                Say("Every " + (IsRampType ? "ramp" : "flight") + " of " + (string.IsNullOrEmpty(code) ? _def.Name : code) +
                    " takes these. Nothing is written until Save.", false);
            }
        }

        /// <summary>
        /// The project's drawings by file name → stored path.
        /// </summary>
        static Dictionary<string, string> ProjectPaths()
        {
            // Keys ignore case and are bare file names. Two stored paths with one file name keep
            // the last one listed.
            var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try {
                var pid = LandscapeSuite.Data.Db.CurrentProjectId() ?? "";
                // With no current project the map stays empty, and callers fall back to the bare
                // file name.
                if (pid.Length > 0)
                    foreach (var d in LandscapeSuite.Data.Db.GetProjectDrawings(pid) ?? new List<ProjectDrawing>())
                        if (d != null && !string.IsNullOrEmpty(d.Path))
                            paths[System.IO.Path.GetFileName(d.Path)] = d.Path;
            } catch (Exception ex) { LandscapeSuite.Core.Fault.Note("TypePropertiesWindow — the project's drawings were not listed", ex); }
            return paths;
        }

        /// <summary>Writes the variant's numbers, notes the other drawings
        /// that hold it for Health, then lays this drawing's flights
        /// again as one command.</summary>
        void SaveFlight()
        {
            try {
                // The variant's id is resolved once and kept in _vid for later saves. An empty
                // result stops the save before anything is written.
                if (string.IsNullOrEmpty(_vid)) _vid = LandscapeSuite.Data.Db.VariantIdFor(_def.Id, _vk) ?? "";
                if (string.IsNullOrEmpty(_vid)) throw new InvalidOperationException("the variant has no id — its numbers cannot be kept");
                // A false return from SetVariantVal stops the loop. Fields written before it stay
                // written, while the draft is not marked saved.
                foreach (var w in FlightProps.Writes(_draft, _vid))
                    if (!LandscapeSuite.Data.Db.SetVariantVal(w.VariantId, w.Field, w.Value))
                        throw new InvalidOperationException("no project is open — a type's numbers are the project's");
                // Marking the draft saved clears Changed, which the close guard reads to let the
                // card close.
                _draft.Saved();
            } catch (Exception ex) {
                LandscapeSuite.Core.Fault.Note("TypePropertiesWindow.SaveFlight", ex);
                // On a failed write the card stays open with the reason shown. Health, the
                // opener's hook and the relay are all skipped.
                Say("Not saved — " + (ex.Message ?? "").TrimEnd('.') + ".", true);
                return;
            }
            // The other drawings are read before this one's flights are
            // laid again.
            var elsewhere = FlightsElsewhere();
            if (elsewhere.Count > 0)
                try {
                    var paths = ProjectPaths();
                    var keys = elsewhere.Keys.Select(f => {
                        // Each file name is turned into the stored project path where one is
                        // known, otherwise the name itself, before it becomes a drawing key.
                        string path; return DrawingPath.Key(paths.TryGetValue(f, out path) ? path : f); }).ToList();
                    // The Health store is read, this type, title and variant are added for those
                    // drawings, and it is written back in one step. A failure is noted and does
                    // not stop the save.
                    TypePropsHealth.Write(TypePropsHealth.Add(TypePropsHealth.Read(), keys,
                                                              _def.Id, Title, Code(_vk) ?? _def.Name, new[] { _vk }));
                }
                catch (Exception ex) { LandscapeSuite.Core.Fault.Note("TypePropertiesWindow — the other drawings' Health notes were not written", ex); }
            // The opener follows first; then this drawing's flights are
            // laid again and the outcome is reported.
            try { if (_onSaved != null) _onSaved(); }
            catch (Exception rx) { LandscapeSuite.Core.Fault.Note("TypePropertiesWindow — its opener did not follow the save", rx); }
            // This is the cached count from FlightsInFront, taken before the save, not a fresh
            // count.
            var drawn = FlightsInFront();
            // The warning keeps a leading space so it can be appended to the saved line. It is
            // trimmed when it is written on its own.
            var warn = elsewhere.Count == 0 ? "" :
                " " + elsewhere.Count + (elsewhere.Count == 1 ? " other drawing has" : " other drawings have") +
                Noun(2) + " of it: Health asks when each opens " +
                "(Drawn With Old " + Title + ").";
            var busy = CommandWaiting();
            // If another command is waiting, nothing is relayed now. The message names the relay
            // command that lays the flights again later.
            if (drawn > 0 && busy.Length > 0)
                WriteLine(Title + " saved; the " + drawn + Noun(drawn) +
                    " in this drawing take it when laid again (LSACCRELAY) — " + busy + " is running." + warn);
            else if (drawn > 0)
            {
                // Laid again in one named command, so one Ctrl+Z puts
                // them back.
                string iid = _def.Id, vk = _vk, title = Title;
                // The Id, variant key and title are copied into locals so the command uses the
                // values as they stood at save time.
                ActCommands.Run("LSRUNSAVE", () => {
                    int relayed = AccessRelay.RelayVariantInline(iid, vk);
                    WriteLine(title + " saved: " + relayed +
                        (IsRampType ? (relayed==1?" ramp":" ramps")
                                    : (relayed==1?" flight":" flights")) +
                        " laid again (one Ctrl+Z puts them back).");
                });
                // The warning is written after starting the command, so it follows the saved line.
                if (warn.Length > 0) WriteLine(warn.Trim());
            }
            else WriteLine(Title + " saved." + warn);
            // Every path that reaches here closes the card, including a save with nothing drawn.
            // Only a failed write returns earlier and keeps the card open.
            Close();
        }
    }
}
