using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace LandscapeSuite.UI
{
    public partial class PlantCardWindow : Window
    {
        public static Action TagLookDoor;
        private string _nameTyped;
        private string _view;
        private string _litRow;
        private bool _ledgerKeys;
        private string _codeNow;
        private StackPanel _ownHost;
        internal const double StageMm = 2400;
        internal const int LandAfterMs = 700;
        private AllocatedHatch _look;
        private bool _lookOwned;
        private AllocatedHatch _atTurn;
        private HatchStage _stage;
        private HatchStage.Layer _layer;
        private FrameworkElement _tileBox;
        private FrameworkElement _tileUnder;
        private TextBlock _readout;
        private TextBox _fScale;
        private TextBox _fTransp;
        private Slider _fAngle;
        private System.Windows.Threading.DispatcherTimer _land;
        private string _readFail;
        private bool _painting;
        private bool _landedAny;
        private bool _hatchTouched;
        private Border _drawsThumb;
        private TextBlock _drawsName;
        private TextBlock _drawsSub;
        private string _door;
        private ThisOneGroup _thisOne;
        private BlockDef _def;
        private readonly List<Category> _cats;
        private Dictionary<string, string> _props;
        private Dictionary<string, string> _lib;
        private Dictionary<int, string> _photos;
        public Action<BlockDef> Saved;
        private readonly Tier _tier;
        public Action<BlockDef> AddToProjectRequested;
        public Action<BlockDef, int> PlaceRequested;
        public Func<BlockDef, int> SymbolRedraw;
        public Func<BlockDef, Tuple<string, int>> SymbolWornRequested;
        public static Action<BlockDef> HealthDoor;
        private CloseGuard _guard;
        private int _libDiffers;
        private bool _libCan;
        private bool _libDoor;
        private bool _ownAdding;
        private object _codeCtx;

        // ============================== DRAW AS ==============================
        // One segmented switch on the card: an area (its hatch) or plants (blocks). The choice is kept on
        // the plant at once and its beds in the open drawing follow. Its hint says what changes.

        private Grid _drawAsSeg;
        private Action<string> _drawAsSay;              // repaints the hint; kept for the undo / cancel branch
        private bool _drawAsHooked;

        /// <summary>The Draw As row of the card: its Details group takes it for the planting tier; the
        /// Placed tier keeps the short legacy form under the how-it-draws group.</summary>
        private void DrawAsRow(StackPanel sp, AllocatedHatch hatch)
        {
            if (_tier == Tier.Library || _def == null) return;
            // The library tier never shows this row, and a card with no plant has nothing to
            // switch.
            bool behind = string.IsNullOrEmpty(_def.SymbolId);
            // A plant straight from the library has no allocation of its own, yet it still offers the
            // choice when its shelf is a bed shelf. Behind, on a library plant, the row stays out.
            if (hatch == null && !(behind && SuitePalette.OnBedShelf(_def, _cats))) return;

            // What it drew as, straight from this plant's characteristics.
            Dictionary<string, string> fold = null;
            // If the read fails, fold stays null and the current value and fallback symbol are
            // worked out from null instead of skipping the row.
            try { fold = Db.ItemProps(_def.Id); }
            catch (System.Exception ex) { Core.Fault.Note("PlantCardWindow — Draw As was not read", ex); }
            string cur = DrawAs.Of(fold);
            // The symbol the plants choice would draw with, named by id, shown in the hint when found.
            string fallback = Core.Placing.DrawAs.PlantsSymbol(fold);
            CategorySymbol sym = null;
            // Without a symbol, the hint names the generic plant instead, so a failed lookup only
            // changes that wording.
            if (fallback != null) { try { sym = Db.GetCategorySymbol(fallback); } catch { /* no preview */ } }

            Grid row = new Grid { Margin = new Thickness(0, 2, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(66) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            TextBlock stap = new TextBlock { Text = "Draw As", FontSize = 11, Foreground = B("HnInk2"),
                VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(stap, 0); row.Children.Add(stap);

            StackPanel stack = new StackPanel();
            TextBlock hint = new TextBlock { FontSize = 10.5, Foreground = B("HnInk3"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) };
            // This lambda captures sym and hatch from this build. It is kept in _drawAsSay so
            // DrawAsBack repaints the hint with the same wording the row was built with.
            Action<string> say = v => hint.Text = v == "plants"
                ? "Plants: " + (sym != null ? sym.Name : "the generic plant, a plain circle at its spread")
                  + ", counted one by one. Its beds in this drawing follow; one Ctrl+Z puts them back."
                : hatch == null
                    ? "An area: Change… picks its hatch (hatches only while it draws as an area)."
                    : "An area: the hatch above, counted as m² × its density. Its beds in this drawing follow; one "
                      + "Ctrl+Z puts them back.";
            // Segment index 1 is plants and 0 is area, matching the order of DrawAs.Names. The
            // hint is only rewritten when PickDrawAs reports the store took the value, so a
            // refused switch leaves the old hint.
            Grid seg = Hn.Seg(this, DrawAs.Names, cur == "plants" ? 1 : 0, i =>
            {
                if (PickDrawAs(i == 1 ? "plants" : "area")) say(i == 1 ? "plants" : "area");
            });
            // HookDrawAs can be reached on every Build. Its own flag makes sure it subscribes only
            // once per window.
            _drawAsSeg = seg; _drawAsSay = say; HookDrawAs();
            seg.Margin = new Thickness(0); seg.Width = 160; seg.HorizontalAlignment = HorizontalAlignment.Left;
            seg.ToolTip = "How the next placement of this plant draws: an area (its hatch) or plants (blocks).";
            // The hint is painted once from the stored value before any click.
            stack.Children.Add(seg); stack.Children.Add(hint); say(cur);
            Grid.SetColumn(stack, 1); row.Children.Add(stack);
            sp.Children.Add(row);
        }

        /// <summary>Land the switch; true when the characteristics now say what was asked (false: a
        /// plant kept its row for the later behaviour, or the store refused — and nothing moves).</summary>
        private bool PickDrawAs(string v)
        {
            try
            {
                // When Set refuses, nothing after it runs. The cached props, the foot line's
                // success text and the bed conversion in the drawing are all left alone.
                if (!DrawAs.Set(_def.Id, v))
                {
                    FootLine.Text = "Draw As was not kept: " + _def.Name + " is not on the project's list.";
                    StateDot.Fill = B("HnAmber");
                    return false;
                }
                // The cached props get the same value that was stored: "plants", or an empty
                // string for area. Later reads of _props, such as the plan bed's footer, then
                // agree without a reload.
                if (_props != null) _props["draw_as"] = v == "plants" ? "plants" : "";
                FootLine.Text = "Draw As " + (v == "plants" ? DrawAs.Names[1] : DrawAs.Names[0])
                    + " · " + _def.Name + "'s beds in this drawing follow";
                StateDot.Fill = B("HnOk");
                // The beds in the active drawing are only converted after the store has accepted
                // the value. That way the drawing never follows a choice that was not kept.
                BedConvert.Follow(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, _def.Id, v == "plants");
                return true;
            }
            catch (System.Exception ex)
            {
                Core.Fault.Note("PlantCardWindow — Draw As was not kept", ex);
                FootLine.Text = "Draw As was not kept: " + ex.Message;
                StateDot.Fill = B("HnAmber");
                return false;
            }
        }

        /// <summary>Carry the card back to where the plant stands now: the row repainted and the hint
        /// said, after Cancel gave back a first plants switch or an Undo walked the drawing back. One
        /// subscription, lifted shut with the window; the next Build rebuilds the switch already true.</summary>
        private void HookDrawAs()
        {
            // Build runs many times over the window's life. Without this flag, each rebuild would
            // add another pair of handlers, and one cancel would repaint the card several times.
            if (_drawAsHooked) return;
            _drawAsHooked = true;
            Action<string, string> cancelled = (id, stays) => DrawAsBack(id, stays, true);
            Action<string> undone = id => DrawAsBack(id, null, false);
            BedConvert.FollowCancelled += cancelled;
            DrawAsUndo.Changed += undone;
            // Both events are static, so the handlers are removed when the window closes.
            // Otherwise a closed card would keep receiving events and stay reachable through them.
            Closed += (a, b) => { BedConvert.FollowCancelled -= cancelled; DrawAsUndo.Changed -= undone; };
        }

        private void DrawAsBack(string itemId, string now, bool cancelled)
        {
            // These events fire for every plant. Only an id matching this card's plant, compared
            // ordinally and ignoring case, is acted on.
            if (_def == null || string.IsNullOrEmpty(itemId)
                || !string.Equals(itemId, _def.Id, StringComparison.OrdinalIgnoreCase)) return;
            // The work is queued onto this window's dispatcher, so the controls are only touched
            // on their own thread, whatever thread raised the event.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // A cancel passes the value that stays. An undo passes null, so the value is
                    // read back from the store instead.
                    string show = now ?? DrawAs.Of(_def.Id);
                    Grid seg = _drawAsSeg;
                    if (seg != null) for (int i = 0; i < seg.Children.Count; i++)
                    {
                        Button b = seg.Children[i] as Button; if (b == null) continue;
                        bool on = i == (show == "plants" ? 1 : 0);
                        // The buttons are repainted by hand with the same brushes as the selected
                        // and unselected states. The segment is not rebuilt, so its handlers stay
                        // as they are.
                        b.Background = B(on ? "HnSel" : "HnSunken");
                        b.BorderBrush = B(on ? "HnSelEdge" : "HnEdge");
                        b.Foreground = B(on ? "HnSelInk" : "HnInk2");
                    }
                    if (_drawAsSay != null) _drawAsSay(show);
                    FootLine.Text = cancelled ? DrawAs.CancelledLine(show)
                        : "Draw As back on " + (show == "plants" ? DrawAs.Names[1] : DrawAs.Names[0])
                        + " · with " + _def.Name + "'s beds";
                    StateDot.Fill = B("HnOk");
                }
                catch (System.Exception ex)
                {
                    Core.Fault.Note("PlantCardWindow — the Draw As switch did not follow the drawing", ex);
                }
            }));
        }

        CardFrame _frame;

        /// <summary>The card's frame toolkit (head, stage tabs, group boxes, save-to-project).</summary>
        CardFrame Frame => _frame ?? (_frame = new CardFrame(this));

        /// <summary>The card's inner door (PlantCardLaw): Details, or this plant in a drawn hatch —
        /// what its head, tabs and keystrokes follow.</summary>
        internal Core.PlantCardLaw.Door Door
        {
            get
            {
                switch (_tier)
                {
                    case Tier.Library: return Core.PlantCardLaw.Door.Library;
                    case Tier.Card: return Core.PlantCardLaw.Door.Planting;
                    case Tier.Placed: return Core.PlantCardLaw.Door.Placed;
                    default: return Core.PlantCardLaw.Door.Project;
                }
            }
        }

        /// <summary>
        /// Any tier other than Library, Card or Placed, Job included, maps to the Project frame.
        /// </summary>
        CardTier FrameTier
        {
            get
            {
                return _tier == Tier.Library ? CardTier.Library
                    : _tier == Tier.Card ? CardTier.Card
                    : _tier == Tier.Placed ? CardTier.Placed : CardTier.Project;
            }
        }

        bool DrawsHere => Core.PlantCardLaw.ShowsHowItDraws(Door);

        string NameNow()
        {
            string n = P("botanical_name");
            // The botanical name is preferred, then the definition's name. The result is never
            // null: with no plant it is an empty string.
            return n.Length > 0 ? n : (_def != null ? _def.Name ?? "" : "");
        }

        void HeadNow()
        {
            try
            {
                Title = Core.PlantCardLaw.WindowTitle(Door);
                HeadLeft.Children.Clear();
                HeadRight.Children.Clear();
                // The chip's place is empty on the library tier. On the placed tier it is the
                // drawing's file name, otherwise the job name.
                string where = _tier == Tier.Library ? "" : _tier == Tier.Placed ? PlacedIn() : JobName();
                HeadLeft.Children.Add(Frame.TierChip(FrameTier, where));
                string code = _tier == Tier.Library ? "" : ProjectCodeNow();
                if (code.Length > 0) HeadLeft.Children.Add(Frame.CodeChip(code));
                // The botanical name is the click-to-rename spot, on every tier that edits.
                bool rename = _tier == Tier.Library || _tier == Tier.Job;
                // While a rename is pending, the typed name is the title and the stored name is
                // passed as the second line, so both are visible.
                HeadLeft.Children.Add(Frame.NameTitle(NameChanged ? _nameTyped.Trim() : NameNow(), NameChanged ? NameNow() : null,
                    "The botanical name", rename ? new Action(Rename) : null));
                // Tiers that show how the plant draws keep only the common name. Other tiers join
                // the common and Arabic names, leaving out empty ones.
                string alt = DrawsHere ? P("common_name")
                    : string.Join(" · ", new[] { P("common_name"), P("arabic_name") }.Where(x => x.Length > 0));
                if (alt.Length > 0) HeadLeft.Children.Add(Frame.Alt(alt));
                string shelf = ShelfName();
                if (shelf.Length > 0) HeadLeft.Children.Add(Frame.ShelfChip(shelf));

                switch (Door)
                {
                    case Core.PlantCardLaw.Door.Library:
                        HeadRight.Children.Add(Frame.Verb("Rename…", Rename));
                        HeadRight.Children.Add(Frame.Verb("Search ↗", Search));
                        HeadRight.Children.Add(Frame.Verb("New Like This…", NewLikeThis));
                        HeadRight.Children.Add(Frame.Verb("Delete", DeleteFromLibrary));
                        break;
                    case Core.PlantCardLaw.Door.Project:
                        // The library state button only appears when _libCan is set.
                        if (_libCan) HeadRight.Children.Add(Frame.LibraryState(_libDoor, TakeLibrary));
                        HeadRight.Children.Add(Frame.Verb("Search ↗", Search));
                        Button more = Frame.Verb("More ▾", null);
                        more.Click += (s, e) => OpenMore(more);
                        HeadRight.Children.Add(more);
                        break;
                    default:
                        if (_thisOne != null) HeadRight.Children.Add(Frame.Verb("Select in Drawing", _thisOne.SelectNow));
                        HeadRight.Children.Add(Frame.Verb("Open the Plant Card", () => OpenSister(Tier.Job)));
                        break;
                }
            }
            catch (System.Exception ex) { Core.Fault.Note("PlantCardWindow — the head", ex); }
        }

        /// <summary>The project tier's ⋯ : the seal's sisters, behind one small drop-down.</summary>
        void OpenMore(Button at)
        {
            ContextMenu menu = new ContextMenu { PlacementTarget = at, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            Action<string, Action> add = (w, a) =>
            {
                MenuItem mi = new MenuItem { Header = w };
                mi.Click += (s, e) => a();
                menu.Items.Add(mi);
            };
            add("Edit This Project's Copy…", () => EditAt(null, null, null));
            add("Rename…", Rename);
            // The link entry is only added when the plant has a url.
            if (A("url").Length > 0) add("AUB ↗", () => Open(A("url")));
            menu.IsOpen = true;
        }

        /// <summary>Which drawing the open copy sits in — its own file name on the placed tier.</summary>
        string PlacedIn()
        {
            // The drawing the pick came from wins. Without a pick, the active drawing's name is
            // used, and that is empty when none can be read.
            string f = (_thisOne != null && _thisOne.Picked != null) ? _thisOne.Picked.Drawing : "";
            return !string.IsNullOrEmpty(f) ? Path.GetFileNameWithoutExtension(f) : DrawingName();
        }

        /// <summary>
        /// Any failure reading the AutoCAD document, including one when its types are first loaded,
        /// becomes an empty name.
        /// </summary>
        static string DrawingName()
        {
            try { return DrawingNameNow(); }
            catch { return ""; }
        }

        /// <summary>
        /// NoInlining keeps the AutoCAD references in their own method. They are then only resolved
        /// when this is called, inside the try of DrawingName, so a load failure is caught there.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static string DrawingNameNow()
        {
            var d = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            return d != null ? Path.GetFileNameWithoutExtension(d.Name ?? "") : "";
        }

        /// <summary>Rename, at its place: the head's name.</summary>
        void Rename() { EditAt("identity", "name", null); }

        /// <summary>The head's Search ↗ — the house guide by the name on the card.</summary>
        void Search() { Search_Click(null, null); }

        /// <summary>New Like This…: the Plant Edit overlay opened
        /// with what this window holds, on this window's shelf; its name lands in the library list
        /// through the save's fingerprint.</summary>
        void NewLikeThis()
        {
            try
            {
                PlantEditWindow pw = PlantEditWindow.NewLike(_cats, _def, _props);
                // Setting Owner can throw in WPF, for example when this window has not been shown.
                // The dialog still opens without an owner then.
                try { pw.Owner = this; } catch { /* owner by geometry */ }
                // Only a confirmed dialog with a result reports an addition and raises Saved.
                if (pw.ShowDialog() == true && pw.Result != null)
                {
                    FootLine.Text = "Added " + pw.Result.Name + " to " + ShelfName() + ".";
                    StateDot.Fill = B("HnOk");
                    if (Saved != null) Saved(pw.Result);
                }
            }
            catch (System.Exception ex)
            {
                Core.Fault.Note("PlantCardWindow — New Like This", ex);
                FootLine.Text = "Could not open it: " + ex.Message;
                StateDot.Fill = B("HnAmber");
            }
        }

        /// <summary>Delete, on the library tier (PlantCardLaw: the plant leaves the catalogue and its
        /// chips; a project's own copy keeps its own entry); the Saved note is what the overview lists by.</summary>
        void DeleteFromLibrary()
        {
            // A plant with no id has no store row to delete, so the method returns silently.
            if (_def == null || string.IsNullOrEmpty(_def.Id)) return;
            if (!Ask.Act(this, "Delete From the Library", "Delete \"" + NameNow() + "\" from the library?",
                "Projects that took it keep their own copies.", "Delete the Plant", "Keep It",
                "This cannot be undone from here.")) return;
            try
            {
                // The store delete comes first. If it throws, the window stays open and shows the
                // error instead of closing.
                Db.DeleteBlock(_def.Id);
                // The definition is kept before closing, so Saved is raised with the deleted plant
                // after the window is gone.
                BlockDef was = _def;
                _typed.Clear(); _nameTyped = null;   // a dead window's picks do not leak into the next
                Close();
                if (Saved != null) Saved(was);
            }
            catch (System.Exception ex)
            {
                Core.Fault.Note("PlantCardWindow — Delete", ex);
                FootLine.Text = "Not deleted: " + ex.Message;
                StateDot.Fill = B("HnAmber");
            }
        }

        /// <summary>The sister tier through the ⓘ popover: the Edit overlay's Open the Plant Card.
        /// Save-driven, so the library list repaints when one sits under it; Place is the sister's own
        /// button.</summary>
        void OpenCard_Click(object sender, RoutedEventArgs e) => OpenSister(Tier.Job);

        void OpenSister(Tier tier)
        {
            try
            {
                PlantCardWindow pw = new PlantCardWindow(_def, _cats, tier)
                {
                    Saved = Saved, PlaceRequested = PlaceRequested,
                    SymbolRedraw = SymbolRedraw, SymbolWornRequested = SymbolWornRequested,
                    AddToProjectRequested = AddToProjectRequested
                };
                // The sister is owned by this card's own owner when there is one. WPF closes owned
                // windows with their owner, so closing this card does not take the sister with it.
                try { pw.Owner = Owner ?? this; } catch { /* owner by geometry */ }
                // The callbacks are copied over so saves and placements from the sister reach the
                // same listeners.
                pw.Show();
            }
            catch (System.Exception ex)
            {
                Core.Fault.Note("PlantCardWindow — the sister card did not open", ex);
                FootLine.Text = "The card could not open — " + ex.Message;
                StateDot.Fill = B("HnAmber");
            }
        }

        // ============================= FORM =============================

        /// <summary>The window's live view (PlantCardLaw ViewsSeg); the hatch tester's sheet reads it.</summary>
        internal string ViewNow => _view;

        void Build()
        {
            // Build starts from scratch each time. The group handles and the frame's keys are
            // cleared so stale boxes are not lit or found.
            Host.Children.Clear();
            _boxes.Clear();
            Frame.Clear();
            _look = HatchLook(Symbol(), out _lookOwned);
            // The view and lit row are only defaulted the first time. Later rebuilds keep what the
            // user picked.
            if (string.IsNullOrEmpty(_view)) _view = Core.PlantCardLaw.OpensOn(Door);
            if (_litRow == null)
                _litRow = Door == Core.PlantCardLaw.Door.Project ? "planting" : (DrawsHere ? "symbol" : "");
            Frame.OnLight = k => { _litRow = k; LeftNow(); };
            UnitWord.Text = MadeUnits.WordOf(_unit);
            // Close is the crown's one Cancel.
            CloseBtn.Content = DrawsHere ? "Close" : "Cancel";
            // The key handler is attached once, for the same reason as the Draw As hook.
            if (!_ledgerKeys) { _ledgerKeys = true; PreviewKeyDown += LedgerKeys; }
            LedgerRight();
            LeftNow();
            // A lit row key that this build did not create, such as a group hidden on this tier,
            // is left unlit instead of failing.
            if (_litRow.Length > 0 && Frame.Keys.Contains(_litRow)) Frame.Light(_litRow);
        }

        /// <summary>A name-keyed group-box seam over CardFrame, so Details keeps one handle per group.</summary>
        Border Group(string title, string sub, UIElement body, bool folded)
        {
            Border b = Frame.Group(title, sub, body, folded);
            _boxes[title] = b;
            return b;
        }

        /// <summary>The left column, per the view the carpenter picks (PlantCardLaw PictureLaw): one column,
        /// and there is never a hatch swatch where a tree photo belongs. The view choice is mine — freely
        /// switchable; nothing of the picture's own behaviour decides it.</summary>
        void LeftNow()
        {
            try
            {
                DockPanel col = new DockPanel { LastChildFill = true };

                StackPanel head = new StackPanel();
                head.Children.Add(Frame.PillTabs(Core.PlantCardLaw.Views(Door), _view, v =>
                {
                    _view = v;
                    // Going to Photo on a tier that does not show how the plant draws resets the
                    // lit row. It returns to planting on the project door and to none elsewhere.
                    if (v == "Photo" && !DrawsHere) _litRow = Door == Core.PlantCardLaw.Door.Project ? "planting" : "";
                    Build();
                }));

                // Photo with a height or spread row lit shows the Sizes picture instead, so the
                // lit field has its figure beside it.
                string line, title, c = _view == "Photo" && (_litRow == "mature_height_m" || _litRow == "mature_spread_m") ? "Sizes" : _view;
                PictureWords(c, out title, out line);
                head.Children.Add(new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold,
                    Foreground = B("HnLit"), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = title });
                head.Children.Add(new TextBlock { Text = line, FontSize = 11.5, Foreground = B("HnInk2"),
                    Height = 16, Margin = new Thickness(0, 0, 0, 2), TextTrimming = TextTrimming.CharacterEllipsis });
                DockPanel.SetDock(head, Dock.Top);
                col.Children.Add(head);

                // Docked-bottom children stack upward in the order they are added: the shelf strip
                // at the very bottom, then photos, then the gloss line. The last child, the
                // picture, fills what remains.
                UIElement foot = ShelfStrip();
                DockPanel.SetDock(foot, Dock.Bottom);
                col.Children.Add(foot);
                UIElement photos = PhotoStrip();
                DockPanel.SetDock(photos, Dock.Bottom);
                col.Children.Add(photos);
                UIElement gloss = GlossLine();
                DockPanel.SetDock(gloss, Dock.Bottom);
                col.Children.Add(gloss);

                col.Children.Add(new Border { Margin = new Thickness(0, 2, 0, 4), Child = Picture(c) });
                LeftPane.Child = col;
            }
            catch (System.Exception ex) { Core.Fault.Note("PlantCardWindow — the picture column", ex); }
        }

        /// <summary>The card's two lines over its picture, per the view taken (PlantCardLaw's words) — the
        /// Sizes title carries the measured span of the girth, so sizing says what it is without a tour.</summary>
        void PictureWords(string view, out string title, out string line)
        {
            string mu = MadeUnits.WordOf(_unit);
            if (view == "Sizes")
            {
                title = Core.PlantCardLaw.SizesTitle(NameNow(), Span("mature_height_min_m", "mature_height_m"),
                    Span("mature_spread_min_m", "mature_spread_m"), MadeUnits.IsImperial(_unit) ? "" : mu);
                line = Core.PlantCardLaw.SizesLine(PlantUnits.WithWord(PlantUnits.Three(PlantUnits.Show("1.8", "mature_height_m", _unit), _unit), _unit), mu);
                return;
            }
            if (view == "Plan") { title = Core.PlantCardLaw.PlanTitle(LookName(), Sz("mature_spread_m")); line = Core.PlantCardLaw.PlanLine(SpacingShown()); return; }
            title = Core.PlantCardLaw.PhotoTitle(NameNow());
            line = "the first photo is the card · the photos row below opens all four";
        }

        /// <summary>min–max when a range is known, else the mature figure alone.</summary>
        string Span(string lo, string hi)
        {
            string mn = Sz(lo), mx = Sz(hi);
            // "1.5" and "3" give "1.5 – 3". Equal values give "3". With only one value known, that
            // value alone is shown, and with none the result is empty.
            return mn.Length > 0 && mx.Length > 0 && mn != mx ? mn + " – " + mx : mx.Length > 0 ? mx : mn;
        }

        UIElement Picture(string view)
        {
            if (view == "Sizes")
            {
                // A missing or unreadable height or spread is drawn as 0.
                double h = PlantFields.NumOr(P("mature_height_m"), 0), s = PlantFields.NumOr(P("mature_spread_m"), 0);
                UIElement fig = Figure(h, s, P("spread_text"));
                return new Viewbox { Child = fig, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.Both, Margin = new Thickness(0, 4, 0, 0) };
            }
            // The plan shows the hatch tile when one is allocated and the tile is a hatch;
            // otherwise it shows the bed drawing.
            if (view == "Plan") return _look != null && TileIsHatch() ? MainTile() : PlanBed();   // tile first, always (PlantCardLaw.HatchLaw)
            return Slot(0, 3);
        }

        /// <summary>How a bed of this plant would sit in a plan, at the mature spread (spread is the diameter
        /// every plant carries). An outlined bed and five roundels (the bed tester's cross); the honest floor.</summary>
        UIElement PlanBed()
        {
            Canvas cv = new Canvas { Width = 360, Height = 260, ClipToBounds = true };
            System.Windows.Shapes.Path bed = new System.Windows.Shapes.Path { Data = Geometry.Parse("M24,40 Q180,26 336,40 L344,212 Q180,236 20,214 Z"),
                Fill = B("HnPicture"), Stroke = B("HnInk3"), StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 5, 3 } };
            cv.Children.Add(bed);
            // There are five roundel centres, each drawn 92 wide (radius 46). The first sits at x
            // 84, so its spread dimension runs from 38 to 130.
            Point[] cen = { new Point(84, 100), new Point(180, 96), new Point(276, 100), new Point(130, 172), new Point(226, 172) };
            // The bed's own hatch tile at this card's scale when the plant draws as an area and a rendered
            // tile is on disk; else the category's own symbol thumbnail.
            string pic = null;
            if (_look != null) pic = PlanHatchPicture(_look);
            CategorySymbol sym = Symbol();
            // When the hatch picture is missing or not on disk, the symbol thumbnail is used if
            // its file exists. With neither, plain rings are drawn.
            if ((pic == null || !File.Exists(pic)) && sym != null && !string.IsNullOrEmpty(sym.ThumbPath) && File.Exists(sym.ThumbPath)) pic = sym.ThumbPath;
            ImageSource tex = null;
            if (pic != null) { try { tex = ImageCache.Get(pic, 200); } catch { /* stays null — flat rings */ } }
            foreach (Point p in cen)
            {
                if (tex != null)
                {
                    Image img = new Image { Source = tex, Width = 92, Height = 92, Stretch = Stretch.Uniform };
                    Canvas.SetLeft(img, p.X - 46); Canvas.SetTop(img, p.Y - 46); cv.Children.Add(img);
                }
                else Spokes(cv, p, 46);   // flat rings
            }
            Brush ann = B("HnInk2");
            Dim(cv, cen[0].X - 46, 52, cen[0].X + 46, 52, "Ø" + Sz("mature_spread_m") + " · mature spread", ann);
            // The spacing dimension spans the two lower roundels, x 130 to 226.
            Dim(cv, cen[3].X, 228, cen[4].X, 228, SpacingShown() + " apart", ann);
            // The project code, in the tier stamp's own code font, tagged to the middle plant.
            string ps = ProjectCodeNow();
            if (ps.Length > 0)
            {
                Border tag = new Border { BorderBrush = ann, BorderThickness = new Thickness(1), Padding = new Thickness(5, 0, 5, 0),
                    Child = new TextBlock { Text = ps, FontFamily = Hn.CodeFont, FontSize = 11, Foreground = ann } };
                Canvas.SetLeft(tag, 196); Canvas.SetTop(tag, 8); cv.Children.Add(tag);
                // A leader runs from the code tag to just above and right of the middle top
                // roundel.
                cv.Children.Add(new System.Windows.Shapes.Line { X1 = 214, Y1 = 26, X2 = cen[1].X + 10, Y2 = cen[1].Y - 18, Stroke = ann, StrokeThickness = 1 });
            }
            // Honest about what the carpenter picked: a plant set to Plants, or a shelf with no hatch,
            // draws five plants with no area — never a mixed card.
            TextBlock foot = new TextBlock { Text = "the bed: Draws As "
                    + (DrawAs.IsPlants(_props) || _look == null ? "Plants" : "Area"),
                FontSize = 10, Foreground = B("HnInk3") };
            Canvas.SetLeft(foot, 30); Canvas.SetTop(foot, 240); cv.Children.Add(foot);
            return new Viewbox { Child = cv, Stretch = Stretch.Uniform };
        }

    }
}
