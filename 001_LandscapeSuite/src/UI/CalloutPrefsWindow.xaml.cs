/*
 * Runs the Tag Settings window. It builds the item-tag and coordinate-tag pages in code and keeps
 * every edit in the shared TagLookState S until Save. Each control handler changes S and calls
 * Changed, which runs Vals to repaint all controls from S, Guide to rewrite the guide line and
 * Draw to rebuild the diagram; _loading and _setting stop those repaints from re-entering the
 * handlers. Bubble choices (the default, each kind's own, the coordinate bubble) sit in separate
 * fields and are compared with the values read at load. A copy of S taken after Load is the
 * baseline for unsaved-edit checks, and Save writes everything in a fixed order before closing and
 * calling Saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Drawing;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SetOut;
using LandscapeSuite.Data;
using WpfCursors = System.Windows.Input.Cursors;

namespace LandscapeSuite.UI
{
    public partial class CalloutPrefsWindow : Window
    {
        /// <summary>
        /// One pill per entry of Ink.IsoSizes, in the same order; Vals pairs index i of this list
        /// with index i of that array to decide which pill is checked.
        /// </summary>
        private readonly List<ToggleButton> _isoPills = new List<ToggleButton>();
        /// <summary>
        /// Number boxes keyed by their TagLook row id. Commit finds a box's id by searching this
        /// map, and Vals rewrites every box in it except the focused one; a second Cell call with
        /// the same id replaces the earlier entry.
        /// </summary>
        private readonly Dictionary<string, TextBox> _cells = new Dictionary<string, TextBox>(StringComparer.Ordinal);
        /// <summary>
        /// Only ever "plant" or "coord"; ShowTab turns any other id into "plant".
        /// </summary>
        private string _tab = "plant";
        private const double KeyW = 136;

        /// <summary>
        /// Coordinate size pills, paired by index with CoIso in the same way _isoPills is paired
        /// with Ink.IsoSizes.
        /// </summary>
        private readonly List<ToggleButton> _coIso = new List<ToggleButton>();
        private ToggleButton CodePill, CodeQtyPill, BedLeaderPill, BedBoxPill, BedPlantsPill;
        private TextBox OwnSize;
        private Border OwnBox;
        private ComboBox ArrowBox, WireBox;
        private PlaceTrackView ArrowTrack, WireTrack;
        private TextBlock SizeSub, ArrowSub, WireSub;
        /// <summary>
        /// True only while a stepper button is held down; with _holdClicks it lets a long press
        /// speed up.
        /// </summary>
        private bool _holding;
        private int _holdClicks;
        private Button ManageBtn;
        private TextBox _coOwn;
        private Border _coOwnBox;
        private TextBlock _coDec, _coSizeSub;
        private TextBlock _coReadsHead, _coReadsSub;
        private Button _coChange;
        private WrapPanel _coLines, _coBubbles;
        private Button _coManage;
        private Border _coDashTile, _coEqTile, _coUcsTile;
        private TextBlock _coDashText, _coEqText, _coUcsText;
        /// <summary>
        /// The one document whose command events are hooked while LSSETOUTBASE may run; WatchBase
        /// replaces it and UnwatchBase clears it on close.
        /// </summary>
        private object _baseDoc;
        /// <summary>
        /// Compared with _coBubbleWas to flag an unsaved coordinate bubble; SaveCoord stores an
        /// empty id as null.
        /// </summary>
        internal string CoBubbleId = "";                // "" wears nothing, the suite's own Plain Box
        /// <summary>
        /// Cached coordinate bubbles; null means CoTiles reads the library again on its next call.
        /// </summary>
        private List<BubbleTile> _coTiles;
        /// <summary>
        /// Five strings read by PaintCoord by position: head, head detail, sub line, button
        /// caption, and "1" when the Change button may be pressed.
        /// </summary>
        internal string[] CoReadsCard = TagLook.ReadsCard(false, false, null, null, null, 1000);
        /// <summary>
        /// Current bubble choice per kind: "" wears the Default, "plain" the Plain Box, anything
        /// else a library bubble id. _kindWas holds the choices read at load and is updated after
        /// each kind saves.
        /// </summary>
        private readonly Dictionary<string, string> _kindPick = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _kindWas = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Null when no flyout is open; "" when the Default tile's flyout is open; otherwise the
        /// kind whose flyout shows.
        /// </summary>
        private string _openKind;
        private StackPanel KindLine;
        private Canvas FlyHost;
        private bool _hasProject;
        internal const double KindTileW = 62;
        internal const double FlyTileW = 58;

        /// <summary>
        /// The kind tile under the mouse; Shown previews it ahead of the open kind.
        /// </summary>
        private string _hoverKind;
        /// <summary>
        /// _loading is true until Load finishes, so handlers ignore input and Vals skips drawing;
        /// _setting is true while code writes controls, so their change handlers do not treat the
        /// writes as edits.
        /// </summary>
        private bool _loading = true, _setting;
        /// <summary>
        /// Set once the window has closed; deferred callbacks and focus-loss commits check it and
        /// do nothing afterwards.
        /// </summary>
        private volatile bool _closed;
        /// <summary>
        /// The guide key whose text now shows; null after a message with extra words, so the next
        /// hover over any key rewrites the line.
        /// </summary>
        private string _shownKey;
        internal readonly TagLookState S = new TagLookState();
        private CloseGuard _guard;
        /// <summary>
        /// Copy of S taken in the constructor after Load; UnsavedNow compares against it.
        /// </summary>
        private TagLookState _base;
        private const string SizeName = "Size on Paper · ISO 3098";
        /// <summary>
        /// Suffix added to coordinate row names in UnsavedNow and removed in GlowChanged, so both
        /// pages can share row names.
        /// </summary>
        private const string CoordPage = " (Coordinate Tags)";
        private string _dispU = "mm";
        /// <summary>
        /// The guide key the window returns to when the mouse is over no keyed control.
        /// </summary>
        private string _sticky = "picture";
        private System.Windows.Media.ImageSource _bubble;
        /// <summary>
        /// Null means the Plain Box. _pickWas is the saved default bubble and moves to _pickId only
        /// once Save keeps it.
        /// </summary>
        private string _pickId, _pickWas;
        private string _coBubbleWas = "";
        private List<BubbleTile> _tiles;
        /// <summary>
        /// Bubble shapes keyed by bubble id so each block is read once; LibraryChanged clears it.
        /// </summary>
        private readonly Dictionary<string, LandscapeSuite.Core.CalloutLibrary.BubbleShape> _shapeOf
            = new Dictionary<string, LandscapeSuite.Core.CalloutLibrary.BubbleShape>(StringComparer.Ordinal);
        /// <summary>
        /// Attribute tags keyed by bubble id; a failed read is cached as an empty list until
        /// LibraryChanged clears it.
        /// </summary>
        private readonly Dictionary<string, List<string>> _tagsOf
            = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Called after a successful Save, once the window has closed.
        /// </summary>
        public Action Saved;

        /// <summary>
        /// The footer sentence describing what Save will do, worked out once in Load.
        /// </summary>
        private string _saveWillDo;

        internal const string BubbleLibraryWords =
            "Bring one in, map its CODE and QTY, rename or remove one in the Bubble Library.";

        internal const string BusyLine = "A tag command is running: finish it (or press Esc) before you Save — Save restyles the drawn tags.";

        internal static readonly Brush SelBg = PwKit.Br(47, 92, 143);
        internal static readonly Brush SelEdge = PwKit.Br(72, 128, 188);
        internal static readonly Brush SelSub = PwKit.Br(198, 216, 236);
        internal static readonly Brush PicBg = PwKit.Br(31, 31, 31);
        internal static readonly Brush FlyBg = PwKit.Br(45, 45, 45);
        internal static readonly Brush FlyHead = PwKit.Br(189, 189, 189);
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// One library bubble as a tile shows it: Carries is the short line under its name, and
        /// Thumb is a path that may not exist on disk.
        /// </summary>
        internal sealed class BubbleTile
        {
            public string Id, Name, Carries, Thumb;
        }

        /// <summary>
        /// Wires the window in an order that matters: the controls are built before Load fills
        /// them, the baseline copy is taken after Load, and the close guard and Save gate are
        /// hooked last.
        /// </summary>
        public CalloutPrefsWindow()
        {
            InitializeComponent();
            // Makes the window owned by the AutoCAD main window when that handle can be had; if
            // not, the window opens unowned.
            try
            {
                var owner = new System.Windows.Interop.WindowInteropHelper(this);
                owner.Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
            }
            catch { }
            Hn.FitScreen(this);

            PwKit.SetG(Hero, "picture"); PwKit.SetG(PlaceDoor, "kind"); PwKit.SetG(TopNote, "kind");
            PwKit.SetG(ResetBtn, "reset"); PwKit.SetG(CancelBtn, "cancel"); PwKit.SetG(SaveBtn, "save"); PwKit.SetG(SayLine, "save");
            SegPlant.Content = "Item Tags"; SegCoord.Content = "Coordinate Tags";
            PwKit.SetG(SegPlant, "picture"); PwKit.SetG(SegCoord, "coord");
            AutomationProperties.SetName(SegPlant, "Item Tags"); AutomationProperties.SetName(SegCoord, "Coordinate Tags");
            // Must run before Load, because Load ends in Vals, and Vals returns without doing
            // anything while CodePill is still null.
            BuildColumn();

            try { Load(); }
            catch (Exception ex)
            {
                Fault.Note("CalloutPrefsWindow.Load — the saved values could not be read", ex);

                // On a failed load, S keeps whatever it held, which is shown as the starting
                // values and explained in the guide line.
                _loading = false;
                Vals();
                Guide(null, "Tag Settings could not read its saved values (" + ex.Message + "), so the suite’s starting values are shown.");
            }
            // Unhooking here stops a later LSSETOUTBASE from calling into a closed window.
            Closed += delegate { _closed = true; UnwatchBase(); };
            Loaded += delegate
            {
                // Opened behind a running tag command, the window says so at once.
                if (CalloutPlacer.IsBusy) Guide(null, BusyLine);
            };
            PreviewMouseMove += Window_PreviewMouseMove;
            MouseLeave += delegate { Guide(null); };
            PreviewGotKeyboardFocus += Window_PreviewGotKeyboardFocus;
            // The diagram's height follows the panel's shape, so a resize rebuilds it, but only
            // once loading is done.
            Dia.SizeChanged += delegate { if (!_loading) Draw(_shownKey ?? _sticky); };
            // After the first render, and only when the window is not sizing itself to content,
            // the body height goes back to automatic.
            ContentRendered += delegate { Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                (Action)delegate { if (SizeToContent == System.Windows.SizeToContent.Manual) Body.Height = double.NaN; }); };
            // NeverGrow calls Reserve so the guide line and body keep room for their largest
            // content, and the window does not grow later.
            NeverGrow.Hold(this, Reserve);
            // The baseline for unsaved edits. Any value Load changed is already in S at this
            // point, so it does not count as an edit.
            _base = S.Copy();
            _coBubbleWas = CoBubbleId ?? "";

            // The guard's save delegate reports success through _closed, since Save_Click closes
            // the window only when every write got through.
            _guard = Hn.GuardClose(this, "Tag Settings", UnsavedNames, delegate { Save_Click(null, null); return _closed; }, null);
            _guard.Glow(GlowChanged);
            // SaveWaits asks HasEdits to judge the Save button, and Changed asks it to judge again
            // after each edit.
            SaveWaits.Hook(this, SaveBtn, HasEdits);
        }

        /// <summary>
        /// Rebuilds both pages from scratch: the item column here, the coordinate page through
        /// BuildCoordGroup, then the segment buttons.
        /// </summary>
        private void BuildColumn()
        {
            Col.Children.Clear();
            _cells.Clear();
            _isoPills.Clear();

            var grp = PwKit.Grp(Col, true);
            grp.Children.Add(PwKit.GroupHeading("content", "Tag", "what it says and how big it prints"));
            CodePill = PwKit.Pill(this, "content", "Code", false);
            CodePill.Click += delegate { S.Qty = false; Changed("content"); };
            CodeQtyPill = PwKit.Pill(this, "content", "Code + Quantity", false);
            // The pill has already toggled itself when Click fires, so a refused Code + Quantity
            // calls Vals to uncheck it from S before explaining why.
            CodeQtyPill.Click += delegate
            {
                if (!S.BubbleHasQty)
                {
                    Vals();
                    Guide("content", (S.BubbleName ?? "This bubble") + " has no QTY attribute: map one in the Bubble Library to tag quantities.");
                    return;
                }
                S.Qty = true;
                Changed("content");
            };
            grp.Children.Add(PwKit.Row("content", "Content",
                PwKit.Line(new UIElement[] { CodePill, CodeQtyPill, PwKit.U("blocks ×N · hatches m² · runs m") }), KeyW, false));

            var sizes = new List<UIElement>();
            foreach (var iso in Ink.IsoSizes)
            {
                var size = iso;
                var pill = PwKit.Pill(this, "size", size.ToString(CultureInfo.InvariantCulture), true);
                pill.FontFamily = Hn.NumFont;
                System.Windows.Documents.Typography.SetNumeralAlignment(pill, FontNumeralAlignment.Tabular);
                // Picking a series size drops any own size: Own goes false and OwnMm 0, so SizeNow
                // follows Iso.
                pill.Click += delegate
                {
                    S.Iso = size;
                    S.Own = false;
                    S.OwnMm = 0;
                    Changed("size");
                };
                _isoPills.Add(pill);
                sizes.Add(pill);
            }
            OwnSize = Cell("own", 44);
            // Each keystroke goes through TagLook.LiveOwn and repaints. Text set by Show or Vals
            // is ignored through the _loading and _setting checks.
            OwnSize.TextChanged += delegate
            {
                if (_loading || _setting) return;
                TagLook.LiveOwn(S, OwnSize.Text);
                _sticky = "size";
                Vals();
                Guide("size");
            };
            OwnBox = PwKit.NumBox(OwnSize);
            PwKit.SetG(OwnBox, "size");
            sizes.Add(PwKit.U("or my own"));
            sizes.Add(OwnBox);
            sizes.Add(PwKit.U("mm"));
            SizeSub = new TextBlock { FontFamily = Hn.NumFont, FontSize = 11, Foreground = PwKit.UnitInk, Margin = new Thickness(0, 2, 0, 0) };
            grp.Children.Add(PwKit.Stack("size", SizeName, new UIElement[] { PwKit.Line(sizes.ToArray()), SizeSub }));

            ArrowBox = Select("arrow", "Arrowhead");
            // Arrowhead items show arrow[0] and keep arrow[1] in Tag; the connector list below
            // uses the opposite order, wire[1] shown and wire[0] kept.
            foreach (var arrow in TagLook.Arrows)
                ArrowBox.Items.Add(new ComboBoxItem { Content = arrow[0], Tag = arrow[1] });
            ArrowBox.SelectionChanged += delegate
            {
                if (_loading || _setting) return;
                var item = ArrowBox.SelectedItem as ComboBoxItem;
                // No selection reads as "", the same value Load gives an arrowhead not in the
                // list.
                S.Arrow = item == null ? "" : (item.Tag as string ?? "");
                Changed("arrow");
            };
            grp.Children.Add(SRow("arrow", "Arrowhead", ArrowBox, "arrowMm", out ArrowTrack, out ArrowSub));
            grp.Children.Add(PwKit.Row("dp", "Quantity Decimals",
                PwKit.Line(new UIElement[] { Stepper("dp", "Quantity Decimals"), PwKit.U("0 to 4 · this project’s") }), KeyW, false));

            grp = PwKit.Grp(Col, false);
            grp.Children.Add(PwKit.GroupHeading("wire", "Leader", "how the group line looks"));
            WireBox = Select("wire", "Group Connector");
            foreach (var wire in TagLook.Wires)
                WireBox.Items.Add(new ComboBoxItem { Content = wire[1], Tag = wire[0] });
            WireBox.SelectionChanged += delegate
            {
                if (_loading || _setting) return;
                var item = WireBox.SelectedItem as ComboBoxItem;
                // No selection falls back to "straight", the value Load and Vals also treat as the
                // default connector.
                S.Wire = item == null ? "straight" : (item.Tag as string ?? "straight");
                Changed("wire");
            };
            grp.Children.Add(SRow("wire", "Group Connector", WireBox, "wireMm", out WireTrack, out WireSub));

            // Leader and Box are two pills for one value: Vals checks Leader for anything but
            // BedLook.Box. The plants pill flips its own flag.
            BedLeaderPill = PwKit.Pill(this, "bed", BedTagLaw.LookWords[0], false);
            BedLeaderPill.Click += delegate { S.Bed = BedLook.Leader; Changed("bed"); };
            BedBoxPill = PwKit.Pill(this, "bed", BedTagLaw.LookWords[1], false);
            BedBoxPill.Click += delegate { S.Bed = BedLook.Box; Changed("bed"); };
            BedPlantsPill = PwKit.Pill(this, "bedplants", "Hatched Beds Say ×Plants", false);
            BedPlantsPill.Click += delegate { S.BedPlants = !S.BedPlants; Changed("bedplants"); };
            grp.Children.Add(PwKit.Row("bed", "A Bed Is Tagged",
                PwKit.Line(new UIElement[] { BedLeaderPill, BedBoxPill, PwKit.U("·"), BedPlantsPill }), KeyW, false));

            grp = PwKit.Grp(Col, false);
            // The Bubble group gets a heading with the library button, an empty flyout layer and
            // the kind line; PaintKinds fills the tiles later.
            BuildKindGroup(grp, PwKit.GroupHeading("bubble", "Bubble", "the default, or a kind’s own"));
            BuildCoordGroup();
            PaintSeg();
        }

        internal string Tab { get { return _tab; } }

        /// <summary>
        /// Called from BuildColumn as well as tab changes, so it checks for the segment buttons
        /// first. It resets both, because a click may have toggled one the wrong way.
        /// </summary>
        private void PaintSeg()
        {
            if (SegPlant == null) return;
            SegPlant.IsChecked = _tab == "plant";
            SegCoord.IsChecked = _tab == "coord";
        }

        private void SegPlant_Click(object sender, RoutedEventArgs e) { ShowTab("plant"); PaintSeg(); }

        private void SegCoord_Click(object sender, RoutedEventArgs e) { ShowTab("coord"); PaintSeg(); }

        /// <summary>
        /// Switching pages closes any open flyout, swaps which column is visible, scrolls to the
        /// top and points the guide at the page's main key. Asking for the page already shown only
        /// repaints the segments.
        /// </summary>
        internal void ShowTab(string id)
        {
            id = id == "coord" ? "coord" : "plant";
            if (id == _tab) { PaintSeg(); return; }
            _tab = id;
            if (_openKind != null)
            {
                _openKind = null;
                PaintKinds();
            }
            Col.Visibility = id == "plant" ? Visibility.Visible : Visibility.Collapsed;
            CoordCol.Visibility = id == "coord" ? Visibility.Visible : Visibility.Collapsed;
            ColScroll.ScrollToTop();
            PaintSeg();
            _sticky = id == "coord" ? "coord" : "picture";
            Guide(_sticky);
        }

        // The height a page needs at this width, measured even while it is hidden.
        private double PageNeed(StackPanel page, double width)
        {
            var was = page.Visibility;
            try
            {
                page.Visibility = Visibility.Visible;
                page.Measure(new Size(Math.Max(1, width), double.PositiveInfinity));
                return Math.Ceiling(page.DesiredSize.Height);
            }
            finally
            {
                page.Visibility = was;
                if (was != Visibility.Visible)
                    page.Measure(new Size(Math.Max(1, width), double.PositiveInfinity));
            }
        }

        private ComboBox Select(string g, string name)
        {
            var box = new ComboBox { Style = (Style)FindResource("PwSelect"), VerticalAlignment = VerticalAlignment.Top };
            AutomationProperties.SetName(box, name);
            PwKit.SetG(box, g);
            return box;
        }

        /// <summary>
        /// Stacks a header line (label on the left, selector docked right at a minimum of 150) over
        /// the track and number line for the same row id.
        /// </summary>
        private FrameworkElement SRow(string g, string label, ComboBox sel, string id, out PlaceTrackView track, out TextBlock sub)
        {
            var head = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 4) };
            sel.MinWidth = 150;
            sel.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(sel, Dock.Right);
            head.Children.Add(sel);
            head.Children.Add(new TextBlock { Text = label, Foreground = PwKit.Key, VerticalAlignment = VerticalAlignment.Center });
            var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
            stack.Children.Add(head);
            stack.Children.Add(TrackLine(sel, id, out track, out sub));
            PwKit.SetG(stack, g);
            return stack;
        }

        /// <summary>
        /// Builds the slider row: a track on the left and a 112-wide side column with the number
        /// box, "mm" and a sub line that Vals fills from S.Paper.
        /// </summary>
        private FrameworkElement TrackLine(ComboBox sel, string id, out PlaceTrackView track, out TextBlock sub)
        {
            var row = TagLook.Row(id);
            var bar = new PlaceTrackView(TagLook.Track(id));
            PwKit.SetG(bar, row.G);
            bar.Took = k => Guide(k);
            // Passes the larger of 10 and the row's current value as TrackTo's last argument: a 4
            // mm arrow passes 10, a 14 mm one passes 14. Only a move that TrackTo accepts counts
            // as a change.
            bar.Moved = (k, v, fast) =>
            {
                var most = Math.Max(10, TagLook.Get(S, id));
                if (TagLook.TrackTo(S, id, v, most)) Changed(row.G);
            };
            track = bar;

            var cell = Cell(id, 44);
            var numLine = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            numLine.Children.Add(PwKit.NumBox(cell));
            var mm = PwKit.U("mm");
            mm.Margin = new Thickness(6, 0, 0, 0);
            numLine.Children.Add(mm);
            sub = new TextBlock
            {
                FontFamily = Hn.NumFont, FontSize = 11, Foreground = PwKit.UnitInk,
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 1, 0, 0)
            };
            var side = new StackPanel { Width = 112, Margin = new Thickness(12, 0, 0, 0) };
            side.Children.Add(numLine);
            side.Children.Add(sub);
            PwKit.SetG(side, row.G);

            var line = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(side, Dock.Right);
            line.Children.Add(side);
            line.Children.Add(bar);
            return line;
        }

        /// <summary>
        /// Makes a numeric box tied to row id and registers it in _cells so Commit and Vals can
        /// find it. A row TagLook does not know gets the id as both its name and its guide key.
        /// </summary>
        private TextBox Cell(string id, double width)
        {
            var cell = new TextBox { Style = (Style)FindResource("PwNum"), Width = width };
            var row = TagLook.Row(id);
            AutomationProperties.SetName(cell, row != null ? row.Name : id);
            Hn.NumericOnly(cell);
            _cells[id] = cell;
            PwKit.SetG(cell, row != null ? row.G : id);
            cell.PreviewKeyDown += (s, e) =>
            {
                // Enter commits, then selects the text so the next number replaces it.
                if (e.Key == Key.Return)
                {
                    e.Handled = true;
                    Commit(cell);
                    cell.SelectAll();
                    return;
                }
                // Escape throws the typing away by showing S's value again, and drops focus
                // without a commit.
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    Show(cell, TagLook.Shown(S, id));
                    Keyboard.ClearFocus();
                    return;
                }
                // Up and Down step the row by one unit through StepBy. A refused step leaves S
                // alone and explains why, and the box shows S's value either way.
                var dir = e.Key == Key.Up ? 1 : e.Key == Key.Down ? -1 : 0;
                if (dir == 0) return;
                e.Handled = true;
                string why;
                if (TagLook.StepBy(S, id, dir, out why)) Changed(row.G);
                else Guide(row.G, why);
                Show(cell, TagLook.Shown(S, id));
                cell.SelectAll();
            };
            // Focus loss commits only while the window is loaded and open, so closing does not
            // commit stray text.
            cell.LostKeyboardFocus += delegate { if (IsLoaded && !_closed) Commit(cell); };
            cell.GotKeyboardFocus += delegate { cell.SelectAll(); };
            return cell;
        }

        /// <summary>
        /// Writes box text under _setting so text-change handlers such as the own-size one ignore
        /// it.
        /// </summary>
        private void Show(TextBox cell, string text)
        {
            _setting = true;
            try { cell.Text = text; }
            finally { _setting = false; }
        }

        /// <summary>
        /// Builds a − / + pair around a number cell for row id; each click steps S through StepBy.
        /// </summary>
        private FrameworkElement Stepper(string id, string label)
        {
            var less = new RepeatButton { Style = (Style)FindResource("PwStep"), Content = "−" };
            var more = new RepeatButton { Style = (Style)FindResource("PwStep"), Content = "+" };
            AutomationProperties.SetName(less, label + ": less");
            AutomationProperties.SetName(more, label + ": more");
            var cell = Cell(id, 52);
            var row = TagLook.Row(id);
            foreach (var step in new[] { new { B = less, D = -1 }, new { B = more, D = 1 } })
            {
                var btn = step.B;
                var dir = step.D;
                // A fresh press starts the repeat at 90 ms and resets the count. Release or losing
                // capture ends the hold.
                btn.PreviewMouseLeftButtonDown += delegate
                {
                    _holding = true;
                    _holdClicks = 0;
                    btn.Interval = 90;
                };
                btn.PreviewMouseLeftButtonUp += delegate { _holding = false; };
                btn.LostMouseCapture += delegate { _holding = false; };
                btn.Click += delegate
                {
                    // A held button speeds up after ten repeats.
                    if (_holding && ++_holdClicks > 10) btn.Interval = 45;
                    string why;
                    if (TagLook.StepBy(S, id, dir, out why))
                    {
                        Changed(row.G);
                        return;
                    }
                    Guide(row.G, why);
                };
            }
            var box = PwKit.NumBox(new StackPanel { Orientation = Orientation.Horizontal, Children = { less, cell, more } });
            PwKit.SetG(box, row.G);
            return box;
        }

        /// <summary>
        /// Commits one box. It finds the box's row id by reverse lookup, so a box not in _cells,
        /// such as the coordinate own-size box, is ignored. TagLook.Typed decides the outcome, and
        /// the box always ends up showing the text it returns.
        /// </summary>
        private void Commit(TextBox box)
        {
            string id = null;
            foreach (var kv in _cells)
            {
                if (kv.Value == box) { id = kv.Key; break; }
            }
            if (id == null) return;
            var row = TagLook.Row(id);
            string refusal, shown;
            var moved = TagLook.Typed(S, id, box.Text, out refusal, out shown);
            Show(box, shown);
            // A refusal repaints everything from S, which undoes any pill the click toggled, then
            // explains it; a value that moved is a real change; otherwise only a repaint.
            if (refusal != null)
            {
                Vals();
                Guide(row.G, refusal);
                return;
            }
            if (moved)
            {
                Changed(row.G);
                return;
            }
            Vals();
        }

        /// <summary>
        /// Pushes S into every control under _setting, so none of their handlers fire edits. It
        /// does nothing before BuildColumn has made CodePill.
        /// </summary>
        private void Vals()
        {
            if (CodePill == null) return;
            _setting = true;
            try
            {
                CodePill.IsChecked = !S.Qty;
                CodeQtyPill.IsChecked = S.Qty;
                BedLeaderPill.IsChecked = S.Bed != BedLook.Box;
                BedBoxPill.IsChecked = S.Bed == BedLook.Box;
                BedPlantsPill.IsChecked = S.BedPlants;
                // Code + Quantity stays clickable when the bubble has no QTY but shows faded with
                // the reason as its tooltip; its click handler refuses it.
                CodeQtyPill.Opacity = S.BubbleHasQty ? 1 : 0.45;
                CodeQtyPill.ToolTip = S.BubbleHasQty ? null
                    : (S.BubbleName ?? "This bubble") + " has no QTY attribute: map one in the Bubble Library to tag quantities.";
                // With an own size, no series pill is checked; otherwise the pill within 1e-6 of
                // S.Iso is.
                for (var i = 0; i < _isoPills.Count && i < Ink.IsoSizes.Length; i++)
                    _isoPills[i].IsChecked = !S.Own && Math.Abs(Ink.IsoSizes[i] - S.Iso) < 1e-6;
                PwKit.NumAmber(OwnBox, OwnSize, S.Own);

                // The box being typed in is skipped, so a repaint does not overwrite a half-typed
                // number.
                var focused = Keyboard.FocusedElement as TextBox;
                foreach (var kv in _cells)
                {
                    if (focused != kv.Value) kv.Value.Text = TagLook.Shown(S, kv.Key);
                }
                SizeSub.Text = TagLook.SizeSub(S);
                ArrowSub.Text = S.Paper.At(S.ArrowMm);
                WireSub.Text = S.Paper.At(S.WireMm);
                // Combo items are matched on their Tag value; if none matches, the selection stays
                // as it was.
                for (var i = 0; i < ArrowBox.Items.Count; i++)
                {
                    if (((ComboBoxItem)ArrowBox.Items[i]).Tag as string == (S.Arrow ?? "")) { ArrowBox.SelectedIndex = i; break; }
                }
                for (var i = 0; i < WireBox.Items.Count; i++)
                {
                    if (((ComboBoxItem)WireBox.Items[i]).Tag as string == (S.Wire ?? "straight")) { WireBox.SelectedIndex = i; break; }
                }
                ArrowTrack.Set(new[] { S.ArrowMm });
                WireTrack.Set(new[] { S.WireMm });
                PaintKinds();
                PaintCoord();
            }
            finally { _setting = false; }
            // Drawing is left to the end of Load, once the window has finished loading.
            if (!_loading) Draw(_shownKey ?? _sticky);
        }

        /// <summary>
        /// The coordinate values live in S, so copies of S, the baseline included, carry them too.
        /// </summary>
        internal string CoPrefix
        {
            get { return S.CoPrefix; }
            set { S.CoPrefix = value; }
        }

        internal int CoDecimals
        {
            get { return S.CoDecimals; }
            set { S.CoDecimals = value; }
        }

        internal double CoInk
        {
            get { return S.CoInk; }
            set { S.CoInk = value; }
        }

        private static double[] CoIso { get { return Ink.IsoSizes; } }

        /// <summary>
        /// Builds the coordinate page: Reads In card, line style tiles, decimals stepper, size
        /// pills with an own box, and a bubble row that PaintCoord fills.
        /// </summary>
        private void BuildCoordGroup()
        {
            _coIso.Clear();
            CoordCol.Children.Clear();
            var grp = PwKit.Grp(CoordCol, true);
            grp.Children.Add(PwKit.GroupHeading("coord", "Coordinate Tags", "points tagged with their numbers (LSCOORDTAG)"));

            _coReadsHead = new TextBlock { Foreground = PwKit.Ink, TextTrimming = TextTrimming.CharacterEllipsis };
            _coReadsSub = new TextBlock { FontSize = 11, Foreground = PwKit.UnitInk, TextTrimming = TextTrimming.CharacterEllipsis };
            _coChange = new Button
            {
                Content = "Change…", Style = (Style)FindResource("PwSmall"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0)
            };
            PwKit.SetG(_coChange, "coordReads");
            _coChange.ToolTip = "Runs LSSETOUTBASE: which numbers this drawing’s coordinate tags read";
            _coChange.Click += CoChange_Click;
            var card = new Grid();
            card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            card.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            card.RowDefinitions.Add(new RowDefinition());
            card.RowDefinitions.Add(new RowDefinition());
            card.Children.Add(_coReadsHead);
            Grid.SetRow(_coReadsSub, 1);
            card.Children.Add(_coReadsSub);
            Grid.SetColumn(_coChange, 1);
            Grid.SetRowSpan(_coChange, 2);
            card.Children.Add(_coChange);
            var cardBox = new Border
            {
                Background = PwKit.StepBg, BorderBrush = PwKit.StepEdge, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5), Padding = new Thickness(10, 7, 10, 7), Child = card
            };
            grp.Children.Add(PwKit.Stack("coordReads", "Reads In", new UIElement[] { cardBox }));

            // Only the two prefix tiles can be clicked. The UCS tile has no pick action and
            // PaintCoord adds it only when the tags read in a UCS.
            _coDashTile = LineTile(out _coDashText, "E- · N-", delegate { CoPrefix = "E-"; Changed("coordLines"); });
            _coEqTile = LineTile(out _coEqText, "E= · N=", delegate { CoPrefix = "E="; Changed("coordLines"); });
            _coUcsTile = LineTile(out _coUcsText, "X= · Y= · a site UCS", null);
            AutomationProperties.SetName(_coDashTile, "E- · N-");
            AutomationProperties.SetName(_coEqTile, "E= · N=");
            _coLines = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
            PwKit.SetG(_coLines, "coordLines");
            grp.Children.Add(PwKit.Stack("coordLines", "Lines", new UIElement[] { _coLines }));

            var less = new RepeatButton { Style = (Style)FindResource("PwStep"), Content = "−" };
            var more = new RepeatButton { Style = (Style)FindResource("PwStep"), Content = "+" };
            AutomationProperties.SetName(less, "Coordinate Decimals: less");
            AutomationProperties.SetName(more, "Coordinate Decimals: more");
            // Coordinate decimals stay within 0 to 6 here, and SaveCoord clamps them again.
            less.Click += delegate { CoDecimals = Math.Max(0, CoDecimals - 1); Changed("coordDec"); };
            more.Click += delegate { CoDecimals = Math.Min(6, CoDecimals + 1); Changed("coordDec"); };
            _coDec = new TextBlock
            {
                Width = 52, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                FontFamily = Hn.NumFont, FontWeight = FontWeights.SemiBold, Foreground = PwKit.White
            };
            System.Windows.Documents.Typography.SetNumeralAlignment(_coDec, FontNumeralAlignment.Tabular);
            var decBox = PwKit.NumBox(new StackPanel { Orientation = Orientation.Horizontal, Children = { less, _coDec, more } });
            PwKit.SetG(decBox, "coordDec");
            grp.Children.Add(PwKit.Row("coordDec", "Decimals",
                PwKit.Line(new UIElement[] { decBox, PwKit.U("zeros kept · 4 is 0.1 mm in metres") }), KeyW, false));

            var sizes = new List<UIElement>();
            foreach (var iso in CoIso)
            {
                var size = iso;
                var pill = PwKit.Pill(this, "coordSize", size.ToString(CultureInfo.InvariantCulture), true);
                pill.FontFamily = Hn.NumFont;
                System.Windows.Documents.Typography.SetNumeralAlignment(pill, FontNumeralAlignment.Tabular);
                AutomationProperties.SetName(pill, "Coordinate size " + size.ToString(CultureInfo.InvariantCulture));
                pill.Click += delegate { CoInk = size; Changed("coordSize"); };
                _coIso.Add(pill);
                sizes.Add(pill);
            }
            // This box is not a Cell and is not in _cells: it commits itself on Enter or focus
            // loss through CoOwnCommit, and Escape has no meaning for it.
            _coOwn = new TextBox { Style = (Style)FindResource("PwNum"), Width = 44 };
            AutomationProperties.SetName(_coOwn, "Coordinate Size on Paper");
            Hn.NumericOnly(_coOwn);
            PwKit.SetG(_coOwn, "coordSize");
            _coOwn.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Return)
                {
                    e.Handled = true;
                    CoOwnCommit();
                }
            };
            _coOwn.LostKeyboardFocus += delegate { if (IsLoaded && !_closed) CoOwnCommit(); };
            _coOwnBox = PwKit.NumBox(_coOwn);
            PwKit.SetG(_coOwnBox, "coordSize");
            sizes.Add(PwKit.U("or my own"));
            sizes.Add(_coOwnBox);
            sizes.Add(PwKit.U("mm"));
            _coSizeSub = new TextBlock { FontFamily = Hn.NumFont, FontSize = 11, Foreground = PwKit.UnitInk, Margin = new Thickness(0, 2, 0, 0) };
            grp.Children.Add(PwKit.Stack("coordSize", SizeName, new UIElement[] { PwKit.Line(sizes.ToArray()), _coSizeSub }));

            // Starts empty; PaintCoord rebuilds its tiles and adds _coManage at the end on every
            // repaint.
            _coBubbles = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
            PwKit.SetG(_coBubbles, "coordBubble");
            _coManage = new Button
            {
                Content = "Bubble Library…", Style = (Style)FindResource("PwSmall"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 4)
            };
            PwKit.SetG(_coManage, "manage");
            _coManage.ToolTip = BubbleLibraryWords;
            _coManage.Click += Bubbles_Click;
            grp.Children.Add(PwKit.Stack("coordBubble", "Bubble", new UIElement[] { _coBubbles }));
        }

        /// <summary>
        /// Makes a sample tile for one line style. Its Tag keeps the caption so PaintTile can
        /// recolour it, and without a pick action it has no hand cursor and no click.
        /// </summary>
        private Border LineTile(out TextBlock lines, string caption, Action pick)
        {
            lines = new TextBlock
            {
                FontFamily = PwKit.Consolas, FontWeight = FontWeights.SemiBold, FontSize = 11, LineHeight = 14,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight, Foreground = PwKit.Ink
            };
            var sample = new Border
            {
                Background = PwKit.Br(31, 31, 31), BorderBrush = PwKit.StepEdge, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4), Padding = new Thickness(7, 4, 7, 4), Child = lines
            };
            var cap = new TextBlock
            {
                Text = caption, FontSize = 10, Foreground = PwKit.UnitInk,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 3, 0, 0)
            };
            var stack = new StackPanel();
            stack.Children.Add(sample);
            stack.Children.Add(cap);
            var tile = new Border
            {
                Child = stack, Padding = new Thickness(4, 6, 4, 5), Margin = new Thickness(0, 0, 6, 4),
                CornerRadius = new CornerRadius(5), BorderThickness = new Thickness(1), BorderBrush = PwKit.StepEdge,
                Background = Brushes.Transparent, Width = 150, Tag = cap
            };
            PwKit.SetG(tile, "coordLines");
            if (pick != null)
            {
                tile.Cursor = WpfCursors.Hand;
                tile.MouseLeftButtonUp += delegate { pick(); };
            }
            return tile;
        }

        /// <summary>
        /// Draws a line tile as selected or not, faded when dim, at the given width.
        /// </summary>
        private static void PaintTile(Border t, bool on, bool dim, double width)
        {
            t.Background = on ? PwKit.Br(47, 92, 143) : Brushes.Transparent;
            t.BorderBrush = on ? PwKit.Br(72, 128, 188) : PwKit.StepEdge;
            t.Opacity = dim ? 0.45 : 1;
            t.Width = width;
            var cap = t.Tag as TextBlock;
            if (cap != null) cap.Foreground = on ? PwKit.Br(198, 216, 236) : PwKit.UnitInk;
        }

        /// <summary>
        /// Empty text just shows CoInk again. Accepted values are above 0.1 and at most 50 mm in
        /// invariant form: "0.1" and "2,5" are refused, "50" is kept.
        /// </summary>
        private void CoOwnCommit()
        {
            if (_coOwn == null || _setting) return;
            var text = (_coOwn.Text ?? "").Trim();
            if (text.Length == 0)
            {
                PaintCoord();
                return;
            }
            double mm;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out mm) && mm > 0.1 && mm <= 50)
            {
                // A value equal to CoInk within 1e-9 changes nothing, so focus loss on an
                // untouched box records no edit.
                if (Math.Abs(mm - CoInk) > 1e-9)
                {
                    CoInk = mm;
                    Changed("coordSize");
                }
                return;
            }
            PaintCoord();
            Guide("coordSize", "A coordinate tag's size on paper takes a number of mm above 0.1 and at most 50; “" + text + "” is not one.");
        }

        /// <summary>
        /// Reads the project's coordinate settings through CoordFormat's normalisers, then the
        /// chosen bubble, the Reads In card and the bubble's shape. A failure is logged and S keeps
        /// whatever it held.
        /// </summary>
        private void LoadCoord()
        {
            try
            {
                CoPrefix = CoordFormat.NormalPrefix(Db.GetSetting("pj_coord_prefix"));
                CoDecimals = CoordFormat.DecimalsOf(Db.GetSetting("pj_coord_decimals"));
                CoInk = CoordFormat.InkOf(Db.GetSetting("pj_coord_ink_mm"));
                var chosen = Db.ChosenCoordBubble();
                CoBubbleId = chosen != null ? chosen.Id : "";
                ReadCoordReads();
                LoadCoordShape();
            }
            catch (Exception ex)
            {
                Fault.Note("CalloutPrefsWindow.LoadCoord — the coordinate settings were not read; the signed defaults show", ex);
            }
        }

        /// <summary>
        /// read turns true once the document manager has answered, and hasDoc once a drawing is
        /// active. The grid name has its own try, so a failure there keeps the kept system. The
        /// wording then covers three cases: a kept system, a drawing with none chosen, and no
        /// reading at all.
        /// </summary>
        private void ReadCoordReads()
        {
            var read = false;
            var hasDoc = false;
            CoordSystem kept = null;
            string gridName = null;
            string gridFrom = null;
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                hasDoc = doc != null;
                kept = hasDoc ? CoordTags.Kept(doc) : null;
                read = true;
                if (hasDoc)
                {
                    try
                    {
                        var geo = CoordTags.Cgeocs();
                        var project = CoordTags.ProjectSystem();
                        gridName = CoordFormat.SystemName(geo, project);
                        gridFrom = CoordFormat.SystemFrom(geo, project);
                    }
                    catch (Exception ex)
                    {
                        Fault.Note("CalloutPrefsWindow.ReadCoordReads — the grid's name was not read", ex);
                    }
                }
            }
            catch { }
            S.CoReads = kept != null ? kept.Kind : default(ReadsIn);
            S.CoReadsWords = kept != null ? kept.Words() : read ? "World (not chosen yet in this drawing)" : "World";
            // Without paper settings the card is built with 1000 units per mm scale, the same
            // figure as the default card.
            CoReadsCard = TagLook.ReadsCard(read, hasDoc, kept, gridName, gridFrom, S.Paper != null ? S.Paper.MmPerUnit : 1000);
        }

        /// <summary>
        /// Clears the field before unhooking, so anything called meanwhile sees no watched
        /// document.
        /// </summary>
        private void UnwatchBase()
        {
            var doc = _baseDoc;
            _baseDoc = null;
            if (doc == null) return;
            Unhook(doc);
        }

        private void Unhook(object o)
        {
            var doc = o as Document;
            if (doc == null) return;
            try
            {
                doc.CommandEnded -= OnBaseEnded;
                doc.CommandCancelled -= OnBaseEnded;
                doc.CommandFailed -= OnBaseEnded;
            }
            catch { }
        }

        /// <summary>
        /// Hooks the active drawing before sending the command, so its end is not missed. Two
        /// cancel characters clear any running command, "_." asks for the global command name, and
        /// the trailing space submits it.
        /// </summary>
        private void CoChange_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                {
                    Guide("coordReads", "No drawing is open: Reads In is asked in a drawing.");
                    return;
                }
                WatchBase(doc);
                QueuedCommand.Mark();
                doc.SendStringToExecute("\u0003\u0003_.LSSETOUTBASE ", true, false, true);
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); }
                catch { }
                // The window stays open; OnBaseEnded rereads the card when the command ends.
                Guide("coordReads", "LSSETOUTBASE is asking on the command line; this card reads the drawing again when it ends.");
            }
            catch (Exception ex)
            {
                Fault.Note("CalloutPrefsWindow — LSSETOUTBASE was not sent", ex);
            }
        }

        /// <summary>
        /// Watching the same document again is a no-op, so its handlers are never added twice;
        /// another document first releases the old one.
        /// </summary>
        private void WatchBase(Document doc)
        {
            if (_baseDoc == (object)doc) return;
            UnwatchBase();
            _baseDoc = doc;
            doc.CommandEnded += OnBaseEnded;
            doc.CommandCancelled += OnBaseEnded;
            doc.CommandFailed += OnBaseEnded;
        }

        /// <summary>
        /// Fires for every command in the watched drawing, so all but LSSETOUTBASE are ignored. The
        /// handlers stay hooked until close or another watch, so any later run of that command also
        /// refreshes the card.
        /// </summary>
        private void OnBaseEnded(object sender, CommandEventArgs e)
        {
            try
            {
                var name = e != null ? (e.GlobalCommandName ?? "") : "";
                if (!string.Equals(name, "LSSETOUTBASE", StringComparison.OrdinalIgnoreCase)) return;
                // Deferred to idle on the window's dispatcher; by then the window may have closed,
                // which _closed checks.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, (Action)delegate
                {
                    if (_closed) return;
                    ReadCoordReads();
                    Vals();
                    Guide("coordReads", "Read again: this drawing’s coordinate tags read " + (S.CoReadsWords ?? "World") + ".");
                });
            }
            catch { }
        }

        /// <summary>
        /// Clears shape and name first, so an empty id, a bubble no longer in the library or a
        /// failed read all leave the Plain Box.
        /// </summary>
        private void LoadCoordShape()
        {
            S.CoShape = null;
            S.CoBubbleName = null;
            if (string.IsNullOrEmpty(CoBubbleId)) return;
            try
            {
                foreach (var cb in Db.TagBubbles())
                {
                    if (cb != null && cb.IsCoordBubble && string.Equals(cb.Id, CoBubbleId, StringComparison.Ordinal))
                    {
                        S.CoBubbleName = cb.Name;
                        S.CoShape = CalloutLibrary.ReadShape(cb.SourceRelPath, cb.EastAttr, cb.NorthAttr);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Fault.Note("CalloutPrefsWindow.LoadCoordShape — the coordinate bubble was not read; the Plain Box draws", ex);
                S.CoShape = null;
            }
        }

        /// <summary>
        /// Cached coordinate bubbles sorted by name, case-insensitively; a failed read keeps
        /// whatever was gathered until the cache is dropped.
        /// </summary>
        private List<BubbleTile> CoTiles()
        {
            if (_coTiles != null) return _coTiles;
            _coTiles = new List<BubbleTile>();
            try
            {
                foreach (var cb in Db.TagBubbles())
                {
                    if (cb != null && cb.IsCoordBubble)
                        _coTiles.Add(new BubbleTile
                        {
                            Id = cb.Id, Name = cb.Name,
                            Carries = cb.EastAttr + " → E · " + cb.NorthAttr + " → N", Thumb = cb.ThumbPath
                        });
                }
                _coTiles.Sort((x, y) => string.Compare(x.Name ?? "", y.Name ?? "", StringComparison.CurrentCultureIgnoreCase));
            }
            catch (Exception ex)
            {
                Fault.Note("CalloutPrefsWindow — the coordinate bubbles were not read", ex);
            }
            return _coTiles;
        }

        /// <summary>
        /// Only drops the cache; the next PaintCoord reads the library again.
        /// </summary>
        private void FillCoordBubbles()
        {
            _coTiles = null;
        }

        /// <summary>
        /// Null and "" both mean the Plain Box, and picking the bubble already worn changes
        /// nothing.
        /// </summary>
        private void PickCoordBubble(string id)
        {
            id = id ?? "";
            if (string.Equals(id, CoBubbleId ?? "", StringComparison.Ordinal)) return;
            CoBubbleId = id;
            LoadCoordShape();
            Changed("coordBubble");
        }

        /// <summary>
        /// Paints the coordinate page from S. Vals calls it with _setting already true, so the old
        /// value is saved and restored rather than cleared.
        /// </summary>
        private void PaintCoord()
        {
            if (_coDec == null) return;
            var was = _setting;
            _setting = true;
            try
            {
                var card = CoReadsCard ?? TagLook.ReadsCard(false, false, null, null, null, 1000);
                _coReadsHead.Inlines.Clear();
                _coReadsHead.Inlines.Add(new System.Windows.Documents.Run(card[0]) { FontWeight = FontWeights.SemiBold });
                _coReadsHead.Inlines.Add(new System.Windows.Documents.Run(" · " + card[1]));
                _coReadsHead.ToolTip = card[0] + " · " + card[1];
                _coReadsSub.Text = card[2];
                _coChange.Content = card[3];
                _coChange.IsEnabled = card[4] == "1";

                // Each prefix tile renders one fixed pair of numbers at the current decimals, so
                // the tiles differ only in style. When the tags read in a UCS, three tiles at 122
                // wide share the row, the prefix tiles fade, and the UCS tile always shows as the
                // one in force.
                var ucs = S.CoReads == ReadsIn.Ucs;
                string east, north;
                CoordFormat.Lines(CoordSystem.World(), 666306.4425, 2760269.5554, "E-", CoDecimals, out east, out north);
                _coDashText.Text = east + "\n" + north;
                CoordFormat.Lines(CoordSystem.World(), 666306.4425, 2760269.5554, "E=", CoDecimals, out east, out north);
                _coEqText.Text = east + "\n" + north;
                _coUcsText.Text = "X=" + CoordFormat.Number(12.4425, CoDecimals) + "\nY=" + CoordFormat.Number(48.5554, CoDecimals);
                var eq = CoPrefix == "E=";
                double tileW = ucs ? 122 : 150;
                PaintTile(_coDashTile, !eq, ucs, tileW);
                PaintTile(_coEqTile, eq, ucs, tileW);
                PaintTile(_coUcsTile, true, false, tileW);
                _coLines.Children.Clear();
                _coLines.Children.Add(_coDashTile);
                _coLines.Children.Add(_coEqTile);
                if (ucs) _coLines.Children.Add(_coUcsTile);

                _coDec.Text = CoDecimals.ToString(CultureInfo.InvariantCulture);
                // own ends true when CoInk matches no pill within 1e-9. The own box then shows
                // CoInk to two places (3.14159 shows "3.14") and turns amber; otherwise it is
                // emptied.
                var own = true;
                for (var i = 0; i < _coIso.Count && i < CoIso.Length; i++)
                {
                    var on = Math.Abs(CoIso[i] - CoInk) < 1e-9;
                    _coIso[i].IsChecked = on;
                    if (on) own = false;
                }
                if (Keyboard.FocusedElement != _coOwn)
                    _coOwn.Text = own ? CoInk.ToString("0.##", CultureInfo.InvariantCulture) : "";
                PwKit.NumAmber(_coOwnBox, _coOwn, own);
                _coSizeSub.Text = "prints " + TagLook.Trim0(CoInk) + " mm tall · "
                    + (S.Paper != null ? S.Paper.OfModel(CoInk) : TagLook.Trim0(CoInk) + " mm");

                // The Plain Box tile (id null) always comes first, then the library's coordinate
                // bubbles by name, then the library button.
                _coBubbles.Children.Clear();
                _coBubbles.Children.Add(CoordTileOf(null, "Plain Box", "the suite’s own", null));
                foreach (var t in CoTiles())
                    _coBubbles.Children.Add(CoordTileOf(t.Id, t.Name, t.Carries, t.Thumb));
                _coBubbles.Children.Add(_coManage);
            }
            finally { _setting = was; }
        }

        /// <summary>
        /// A tile is selected when its id matches CoBubbleId, with null and "" treated as equal. A
        /// thumbnail on disk is shown; the Plain Box draws a box split by a middle rule; any other
        /// tile without one keeps an empty frame.
        /// </summary>
        private Border CoordTileOf(string id, string name, string carries, string thumb)
        {
            var on = string.Equals(id ?? "", CoBubbleId ?? "", StringComparison.Ordinal);
            var stack = new StackPanel { Width = 84 };
            var pic = new Border
            {
                Width = 44, Height = 34, Background = PwKit.Br(31, 31, 31), BorderBrush = PwKit.StepEdge,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Center
            };
            try
            {
                if (!string.IsNullOrEmpty(thumb) && File.Exists(thumb))
                {
                    var img = new Image { Source = ImageCache.Get(thumb, 128), Stretch = Stretch.Uniform, Margin = new Thickness(2) };
                    RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                    pic.Child = img;
                }
                else if (id == null)
                {
                    var box = new Grid
                    {
                        Width = 32, Height = 16,
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                    };
                    box.Children.Add(new Border { BorderBrush = PwKit.Ink, BorderThickness = new Thickness(1) });
                    box.Children.Add(new Border
                    {
                        BorderBrush = PwKit.Ink, BorderThickness = new Thickness(0, 1, 0, 0),
                        Height = 1, VerticalAlignment = VerticalAlignment.Center
                    });
                    pic.Child = box;
                }
            }
            catch { }
            stack.Children.Add(pic);
            stack.Children.Add(new TextBlock
            {
                Text = name, FontSize = 11, Foreground = on ? Brushes.White : PwKit.Ink,
                TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 3, 0, 0), ToolTip = name
            });
            stack.Children.Add(new TextBlock
            {
                Text = carries, FontSize = 10, Foreground = on ? PwKit.Br(198, 216, 236) : PwKit.UnitInk,
                HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
            });
            var tile = new Border
            {
                Child = stack, Padding = new Thickness(4, 5, 4, 5), Margin = new Thickness(0, 0, 6, 4),
                CornerRadius = new CornerRadius(5), Cursor = WpfCursors.Hand
            };
            tile.Background = on ? PwKit.Br(47, 92, 143) : Brushes.Transparent;
            tile.BorderBrush = on ? PwKit.Br(72, 128, 188) : PwKit.StepEdge;
            tile.BorderThickness = new Thickness(1);
            tile.ToolTip = id == null ? "The suite’s Plain Box: the Easting over the Northing" : name + " · " + carries;
            AutomationProperties.SetName(tile, "Coordinate bubble " + name);
            PwKit.SetG(tile, "coordBubble");
            tile.MouseLeftButtonUp += delegate { PickCoordBubble(id); };
            return tile;
        }

        /// <summary>
        /// Without a current project nothing is written. Decimals are clamped to 0–6, the size is
        /// kept in round-trip form, and an empty bubble id is stored as null.
        /// </summary>
        private void SaveCoord()
        {
            if (Db.GetCurrentProject() == null) return;
            Db.SetSetting("pj_coord_prefix", CoordFormat.NormalPrefix(CoPrefix));
            Db.SetSetting("pj_coord_decimals", Math.Max(0, Math.Min(6, CoDecimals)).ToString(CultureInfo.InvariantCulture));
            Db.SetSetting("pj_coord_ink_mm", CoInk.ToString("R", CultureInfo.InvariantCulture));
            Db.ChooseCoordBubble(string.IsNullOrEmpty(CoBubbleId) ? null : CoBubbleId);
        }

        internal string OpenKind { get { return _openKind; } }

        /// <summary>
        /// _kindWas is always refreshed from the project, but _kindPick only gets kinds it lacks,
        /// so running Load again keeps picks not yet saved. A failed read counts as "".
        /// </summary>
        private void LoadKinds()
        {
            try { _hasProject = Db.GetCurrentProject() != null; }
            catch { _hasProject = false; }
            foreach (var kind in BubbleKinds.Kinds)
            {
                string choice;
                try { choice = Db.KindBubbleChoice(kind); }
                catch { choice = ""; }
                _kindWas[kind] = choice;
                if (!_kindPick.ContainsKey(kind)) _kindPick[kind] = choice;
            }
        }

        /// <summary>
        /// Writes only kinds whose pick differs from the saved one. _kindWas moves only when
        /// ChooseKindBubble returns true, so a kind it refuses still shows as unsaved.
        /// </summary>
        private void SaveKinds()
        {
            if (!_hasProject) return;
            foreach (var kind in BubbleKinds.Kinds)
            {
                var now = Held(kind);
                string was;
                _kindWas.TryGetValue(kind, out was);
                if (!string.Equals(now, was ?? "", StringComparison.Ordinal) && Db.ChooseKindBubble(kind, now))
                    _kindWas[kind] = now;
            }
        }

        private string Held(string kind)
        {
            string choice;
            if (!_kindPick.TryGetValue(kind, out choice)) return "";
            return choice ?? "";
        }

        internal int OwnKinds()
        {
            var count = 0;
            foreach (var kind in BubbleKinds.Kinds)
            {
                if (KindOwn(kind)) count++;
            }
            return count;
        }

        /// <summary>
        /// "plain" always counts as a kind's own bubble. A bubble id counts only while it is still
        /// among the item tiles, so a removed bubble falls back to the Default.
        /// </summary>
        private bool KindOwn(string kind)
        {
            var choice = Held(kind);
            if (choice.Length == 0) return false;
            if (choice == "plain") return true;
            foreach (var t in Tiles())
            {
                if (string.Equals(t.Id, choice, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// A kind without its own bubble wears the default pick, which may be null for the Plain
        /// Box; an own "plain" also returns null.
        /// </summary>
        private string KindWears(string kind)
        {
            if (!KindOwn(kind)) return _pickId;
            var choice = Held(kind);
            return choice == "plain" ? null : choice;
        }

        /// <summary>
        /// An empty id, or one no longer in the library, reads as the Plain Box.
        /// </summary>
        private string NameOfId(string id)
        {
            if (string.IsNullOrEmpty(id)) return "Plain Box";
            foreach (var t in Tiles())
            {
                if (string.Equals(t.Id, id, StringComparison.Ordinal)) return t.Name;
            }
            return "Plain Box";
        }

        private string ThumbOfId(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var t in Tiles())
            {
                if (string.Equals(t.Id, id, StringComparison.Ordinal)) return t.Thumb;
            }
            return null;
        }

        /// <summary>
        /// The state the guide and diagram show. The hovered kind wins over the open one. With no
        /// kind, or the Default's "", S itself comes back; otherwise a copy of S with the kind's
        /// bubble, name and QTY flag swapped in.
        /// </summary>
        internal TagLookState Shown()
        {
            var kind = _hoverKind ?? _openKind;
            if (string.IsNullOrEmpty(kind) || !BubbleKinds.IsKind(kind)) return S;
            var look = S.Copy();
            string name;
            bool hasQty;
            LandscapeSuite.Core.CalloutLibrary.BubbleShape shape;
            System.Windows.Media.ImageSource img;
            ReadBubble(KindWears(kind), out name, out hasQty, out shape, out img);
            look.BubbleName = name;
            look.BubbleHasQty = hasQty;
            look.Shape = shape;
            look.BubbleKind = BubbleKinds.NameOf(kind);
            look.PreviewKind = kind;
            look.DefaultName = S.BubbleName ?? "Plain Box";
            return look;
        }

        /// <summary>
        /// Leaving a tile takes the guide back to the key it showed, or to the sticky one.
        /// </summary>
        internal void HoverKindTile(string kind)
        {
            if (string.Equals(_hoverKind, kind, StringComparison.Ordinal)) return;
            _hoverKind = kind;
            Guide(kind == null ? (_shownKey ?? _sticky) : "bubble");
        }

        private void BuildKindGroup(StackPanel g, TextBlock gh)
        {
            var head = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 6) };
            ManageBtn = new Button { Content = "Bubble Library…", Style = (Style)FindResource("PwSmall"), VerticalAlignment = VerticalAlignment.Center };
            PwKit.SetG(ManageBtn, "manage");
            ManageBtn.ToolTip = BubbleLibraryWords;
            ManageBtn.Click += Bubbles_Click;
            DockPanel.SetDock(ManageBtn, Dock.Right);
            head.Children.Add(ManageBtn);
            gh.Margin = new Thickness(0);
            gh.VerticalAlignment = VerticalAlignment.Center;
            head.Children.Add(gh);
            g.Children.Add(head);

            // The flyout layer is a zero-height canvas that draws outside its bounds above the
            // other rows, and PaintFly anchors the flyout to its bottom edge.
            FlyHost = new Canvas { Height = 0, ClipToBounds = false };
            Panel.SetZIndex(FlyHost, 10);
            g.Children.Add(FlyHost);

            KindLine = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            PwKit.SetG(KindLine, "bubble");
            g.Children.Add(KindLine);
        }

        /// <summary>
        /// Rebuilds the kind line: the Default tile with kind "" first, then one tile per kind. The
        /// hover is cleared because the tiles it referred to are replaced. Without a project, kind
        /// tiles fade and their tooltip says why.
        /// </summary>
        private void PaintKinds()
        {
            if (KindLine == null) return;
            KindLine.Children.Clear();
            _hoverKind = null;
            KindLine.Children.Add(KindTile("", "Default", NameOfId(_pickId), ThumbOfId(_pickId), _pickId == null, false, false));
            for (var i = 0; i < BubbleKinds.Kinds.Length; i++)
            {
                var kind = BubbleKinds.Kinds[i];
                var own = KindOwn(kind);
                var wears = KindWears(kind);
                var tile = KindTile(kind, BubbleKinds.Names[i], own ? NameOfId(wears) : "default", ThumbOfId(wears), wears == null, !own, own);
                tile.Margin = new Thickness(6, 0, 0, 0);
                if (!_hasProject)
                {
                    tile.Opacity = 0.45;
                    tile.ToolTip = BubbleKinds.Names[i] + ": a kind’s bubble is the project’s; open a project to give it one.";
                }
                KindLine.Children.Add(tile);
            }
            PaintFly();
            if (SayLine != null && !_loading) SayLine.Text = FootWords();
        }

        /// <summary>
        /// Tile for one kind, or for the Default when kind is "". Own bubbles get an amber corner
        /// dot; kind is copied for the handlers.
        /// </summary>
        private Border KindTile(string kind, string name, string sub, string thumb, bool plain, bool uses, bool own)
        {
            var open = _openKind != null && string.Equals(_openKind, kind, StringComparison.Ordinal);
            var tile = TileOf(name, sub, thumb, plain, uses, KindTileW, open);
            if (own)
            {
                ((Grid)tile.Child).Children.Add(new Ellipse
                {
                    Width = 8, Height = 8, Fill = PwKit.Amber,
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, -2, -1, 0), IsHitTestVisible = false
                });
            }
            AutomationProperties.SetName(tile, kind.Length == 0 ? "Bubble: Default" : "Bubble: " + name);
            tile.ToolTip = kind.Length == 0
                ? "The Default: what every kind wears unless it has its own · " + sub
                : own ? name + " wears its own bubble, " + sub : name + " wears the Default";
            PwKit.SetG(tile, "bubble");
            var k = kind;
            tile.MouseLeftButtonUp += delegate { PickKindTile(k); };
            tile.MouseEnter += delegate { HoverKindTile(k); };
            tile.MouseLeave += delegate { HoverKindTile(null); };
            return tile;
        }

        /// <summary>
        /// Shared tile look. uses draws a dashed frame and a faded picture for a bubble borrowed
        /// from the Default; on uses the selected colours; amber marks the sub line and border. A
        /// thumbnail missing or failing to load leaves just the frame, or the plain box when plain.
        /// </summary>
        internal static Border TileOf(string name, string sub, string thumb, bool plain, bool uses, double w, bool on, bool amber = false)
        {
            var stack = new StackPanel { Width = w };
            var pic = new Grid { Width = 44, Height = 34, HorizontalAlignment = HorizontalAlignment.Center };
            pic.Children.Add(new Rectangle
            {
                Fill = PicBg, RadiusX = 4, RadiusY = 4, Stroke = PwKit.StepEdge, StrokeThickness = 1,
                StrokeDashArray = uses ? new DoubleCollection { 3, 2 } : null
            });
            FrameworkElement inner = null;
            try
            {
                if (!string.IsNullOrEmpty(thumb) && File.Exists(thumb))
                {
                    var img = new Image { Source = ImageCache.Get(thumb, 128), Stretch = Stretch.Uniform, Margin = new Thickness(3) };
                    RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                    inner = img;
                }
                else if (plain)
                {
                    inner = new Border
                    {
                        Width = 26, Height = 14, BorderBrush = PwKit.Ink, BorderThickness = new Thickness(1),
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                    };
                }
            }
            catch { }
            if (inner != null)
            {
                if (uses) inner.Opacity = 0.35;
                pic.Children.Add(inner);
            }
            stack.Children.Add(pic);
            stack.Children.Add(new TextBlock
            {
                Text = name, FontSize = 11, Foreground = on ? Brushes.White : PwKit.Ink,
                TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 3, 0, 0)
            });
            stack.Children.Add(new TextBlock
            {
                Text = sub ?? "", FontSize = 10, Foreground = on ? SelSub : amber ? PwKit.Amber : PwKit.UnitInk,
                TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center, LineHeight = 13
            });
            var host = new Grid();
            host.Children.Add(stack);
            return new Border
            {
                Child = host, Padding = new Thickness(4, 5, 4, 5), CornerRadius = new CornerRadius(5), Cursor = WpfCursors.Hand,
                Background = on ? SelBg : Brushes.Transparent,
                BorderBrush = on ? SelEdge : amber ? PwKit.Amber : PwKit.StepEdge,
                BorderThickness = new Thickness(1)
            };
        }

        /// <summary>
        /// Clicking the open tile closes its flyout, and clicking another opens that one. A kind
        /// needs a project, but the Default tile does not.
        /// </summary>
        internal void PickKindTile(string kind)
        {
            if (!string.IsNullOrEmpty(kind) && !_hasProject)
            {
                Guide("bubble", BubbleKinds.NameOf(kind) + " waits for a project: a kind’s bubble is kept for the project, and none is open.");
                return;
            }
            _openKind = string.Equals(_openKind, kind, StringComparison.Ordinal) ? null : kind;
            _sticky = "bubble";
            Vals();
            Guide("bubble");
        }

        /// <summary>
        /// An empty kind sets the default bubble, with "plain" turned into null. For a kind, ""
        /// hands it back to the Default.
        /// </summary>
        internal void PickForKind(string kind, string choice)
        {
            if (string.IsNullOrEmpty(kind))
            {
                PickBubble(choice == "plain" ? null : choice);
                return;
            }
            _kindPick[kind] = choice ?? "";
            Changed("bubble");
        }

        /// <summary>
        /// Draws the flyout for _openKind. held names the choice to highlight: the Default flyout
        /// shows a null pick as "plain", and a kind without its own bubble shows "" so "The
        /// Default" tile lights.
        /// </summary>
        private void PaintFly()
        {
            if (FlyHost == null) return;
            FlyHost.Children.Clear();
            if (_openKind == null) return;

            var forKind = _openKind.Length > 0;
            var held = !forKind ? (_pickId ?? "plain") : (KindOwn(_openKind) ? Held(_openKind) : "");
            var wrap = new WrapPanel { Orientation = Orientation.Horizontal, MaxWidth = 372 };
            Action<string, string, string, string, bool, bool> add = (choice, name, sub, thumb, plain, uses) =>
            {
                var tile = TileOf(name, sub, thumb, plain, uses, FlyTileW, string.Equals(held, choice, StringComparison.Ordinal));
                tile.Margin = new Thickness(0, 0, 4, 4);
                AutomationProperties.SetName(tile, "Wear: " + name);
                PwKit.SetG(tile, "bubble");
                tile.MouseLeftButtonUp += delegate { PickForKind(_openKind, choice); };
                wrap.Children.Add(tile);
            };
            // Only a kind's flyout offers The Default. Both offer the Plain Box, then each library
            // bubble, with "CODE only" shortened to "CODE".
            if (forKind) add("", "The Default", NameOfId(_pickId), ThumbOfId(_pickId), _pickId == null, true);
            add("plain", "Plain Box", "the suite’s", null, true, false);
            foreach (var t in Tiles())
                add(t.Id, t.Name, t.Carries == "CODE only" ? "CODE" : t.Carries, t.Thumb, false, false);

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = forKind ? BubbleKinds.NameOf(_openKind) + " wears" : "The Default is",
                Foreground = FlyHead, Margin = new Thickness(0, 0, 0, 4)
            });
            panel.Children.Add(wrap);
            var fly = new Border
            {
                Background = FlyBg, BorderBrush = SelEdge, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5), Padding = new Thickness(8, 6, 4, 4), Child = panel,
                Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 6, Opacity = 0.5, Color = Colors.Black }
            };
            PwKit.SetG(fly, "bubble");
            // Anchored by its bottom 6 units above the zero-height layer, so the flyout opens
            // upward over the rows above the kind line.
            Canvas.SetLeft(fly, -6);
            Canvas.SetBottom(fly, 6);
            FlyHost.Children.Add(fly);

            // The notch points at the open tile in the kind line.
            var slot = forKind ? Array.IndexOf(BubbleKinds.Kinds, _openKind) + 1 : 0;
            const double tileStep = 72;
            var mid = slot * (tileStep + 6) + tileStep / 2;
            var notch = new Rectangle
            {
                Width = 12, Height = 12, Fill = FlyBg, Stroke = SelEdge, StrokeThickness = 1,
                RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new RotateTransform(45), IsHitTestVisible = false
            };
            Canvas.SetLeft(notch, mid - 6);
            Canvas.SetBottom(notch, 1);
            FlyHost.Children.Add(notch);
            // Spans the notch's upper half and the flyout border above it, so the rotated square
            // joins the flyout as a pointer.
            var cover = new Rectangle { Width = 16, Height = 7, Fill = FlyBg, IsHitTestVisible = false };
            Canvas.SetLeft(cover, mid - 8);
            Canvas.SetBottom(cover, 7);
            FlyHost.Children.Add(cover);
        }

        private static bool Near(double a, double b) { return Math.Abs(a - b) < 1e-9; }

        // A number still being typed is committed first, so the prompt judges
        // the value the box shows.
        internal System.Collections.Generic.IList<string> UnsavedNames()
        {
            var names = new System.Collections.Generic.List<string>();
            if (_base == null || _closed) return names;
            try
            {
                var f = System.Windows.Input.Keyboard.FocusedElement as TextBox;
                if (f != null && IsAncestorOf(f)) Commit(f);   // the typed cell
            }
            catch (Exception ex) { Fault.Note("CalloutPrefsWindow — the number being typed was not read", ex); }
            return UnsavedNow();
        }

        // The same edits, without committing: Commit rewrites the focused box,
        // which would mangle a number mid-typing.
        internal System.Collections.Generic.IList<string> UnsavedNow()
        {
            var names = new System.Collections.Generic.List<string>();
            if (_base == null || _closed) return names;
            var b = _base;

            if (S.Qty != b.Qty) names.Add("Content");
            if (S.Own != b.Own || !Near(S.SizeNow, b.SizeNow)) names.Add(SizeName);
            if ((S.Arrow ?? "") != (b.Arrow ?? "") || !Near(S.ArrowMm, b.ArrowMm)) names.Add("Arrowhead");
            if (S.Dp != b.Dp) names.Add("Quantity Decimals");
            if ((S.Wire ?? "") != (b.Wire ?? "") || !Near(S.WireMm, b.WireMm)) names.Add("Group Connector");
            if (S.Bed != b.Bed || S.BedPlants != b.BedPlants) names.Add("A Bed Is Tagged");

            var bubbleEdited = !string.Equals(_pickId ?? "", _pickWas ?? "", StringComparison.Ordinal);
            foreach (var kd in BubbleKinds.Kinds)
            {
                string baseChoice;
                _kindWas.TryGetValue(kd, out baseChoice);
                if (!string.Equals(Held(kd), baseChoice ?? "", StringComparison.Ordinal)) bubbleEdited = true;
            }
            if (bubbleEdited) names.Add("Bubble");

            // The coordinate tags' look is kept by the same Save.
            if ((S.CoPrefix ?? "") != (b.CoPrefix ?? "")) names.Add("Lines (Coordinate Tags)");
            if (S.CoDecimals != b.CoDecimals) names.Add("Decimals (Coordinate Tags)");
            if (!Near(S.CoInk, b.CoInk)) names.Add("Size on Paper · ISO 3098 (Coordinate Tags)");
            if (!string.Equals(CoBubbleId ?? "", _coBubbleWas, StringComparison.Ordinal))
                names.Add("Bubble (Coordinate Tags)");
            return names;
        }

        /// <summary>
        /// The Save gate's test. It does not commit, so a number half typed does not count until it
        /// leaves its box.
        /// </summary>
        internal bool HasEdits() { return UnsavedNow().Count > 0; }

        // Coordinate rows carry the item rows' names, so the page suffix is dropped
        // before the rows are found.
        private IEnumerable<FrameworkElement> GlowChanged()
        {
            var keys = new List<string>();
            foreach (var n in UnsavedNames())
                keys.Add(n.EndsWith(CoordPage, StringComparison.Ordinal)
                    ? n.Substring(0, n.Length - CoordPage.Length) : n);
            return CloseGuard.FindByName(this, keys);
        }

        /// <summary>
        /// Gives the guide line room for its longest texts, and the body at least the taller of the
        /// two pages at the current width; the body height is only ever raised.
        /// </summary>
        private void Reserve()
        {
            NeverGrow.Text(GuideLine, ReserveTexts());
            try
            {
                var width = ColScroll.ActualWidth;
                var need = Math.Max(PageNeed(Col, width), PageNeed(CoordCol, width));
                if (need > Body.Height) Body.Height = need;
            }
            catch (Exception ex)
            {
                Fault.Note("CalloutPrefsWindow.Reserve — the column was not measured", ex);
            }
        }

        // The longest guide texts the window can show, so its height is reserved once.
        internal List<string> ReserveTexts()
        {
            var texts = new List<string>();
            var dp = S.Dp;
            var tagged = S.Tagged;
            try
            {
                S.Tagged = Math.Max(S.Tagged, 1000);
                foreach (var d in new[] { 0, 4 })
                {
                    S.Dp = d;
                    foreach (var key in TagLook.GuideKeys)
                        texts.Add(TagLook.Guide(S, key, null));
                }
            }
            finally
            {
                S.Dp = dp;
                S.Tagged = tagged;
            }
            var look = S.Copy();
            look.Qty = true;
            look.BubbleHasQty = false;
            look.BubbleKind = "Furniture";
            look.BubbleName = "Callout Code Only (12)";
            texts.Add(TagLook.Guide(look, "bubble", null));
            foreach (var kind in BubbleKinds.Kinds)
            {
                var kindLook = S.Copy();
                kindLook.PreviewKind = kind;
                texts.Add(TagLook.Guide(kindLook, "picture", null));
            }
            return texts;
        }

        /// <summary>
        /// The guide is rewritten only when the key under the mouse differs from the one showing;
        /// controls with no key leave it alone.
        /// </summary>
        private void Window_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            var g = PwKit.KeyOf(e.OriginalSource as DependencyObject, this);
            if (g == null) return;
            var key = TagLook.KeyOf(g);
            if (key != _shownKey) Guide(key);
        }

        private void Window_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var g = PwKit.KeyOf(e.NewFocus as DependencyObject, this);
            if (g != null) Guide(TagLook.KeyOf(g));
        }

        internal void PointAt(string key) { Guide(key); }

        internal LookDiagram Drawing { get { return Dia.Diagram; } }

        /// <summary>
        /// A null key falls back to the sticky key, then to "picture". A message with extra text
        /// clears _shownKey, so moving onto any control brings the plain text back. Failures are
        /// logged, not shown.
        /// </summary>
        private void Guide(string key, string extra = null)
        {
            try
            {
                var k = TagLook.KeyOf(key ?? _sticky ?? "picture");
                GuideLine.Text = TagLook.Guide(Shown(), k, extra);
                _shownKey = extra == null ? k : null;
                Draw(k);
            }
            catch (Exception ex)
            {
                Fault.Note("CalloutPrefsWindow.Guide", ex);
            }
        }

        /// <summary>
        /// The diagram is 296 wide, with a height in the panel's proportion: a 400 × 600 panel
        /// gives 444, and a panel of 50 or less on either side gives 528. The coordinate page draws
        /// coordinate keys and turns others into "coord"; the item page turns coordinate keys into
        /// "picture".
        /// </summary>
        private void Draw(string key)
        {
            try
            {
                var w = Dia.ActualWidth;
                var h = Dia.ActualHeight;
                var height = w > 50 && h > 50 ? Math.Round(296 * h / w) : 528;
                var k = TagLook.KeyOf(key);
                var diagram = _tab == "coord"
                    ? TagLook.BuildCoord(S, TagLook.IsCoord(k) ? k : "coord", 296, height)
                    : TagLook.Build(Shown(), TagLook.IsCoord(k) ? "picture" : k, 296, height);
                DiaTitle.Text = diagram.Title;
                DiaNote.Text = diagram.Note;
                Dia.Show(diagram);
            }
            catch (Exception ex)
            {
                Fault.Note("CalloutPrefsWindow.Draw", ex);
            }
        }

        /// <summary>
        /// Every edit goes through here: it sets the sticky key, repaints and draws through Vals,
        /// rewrites the guide, then has SaveWaits judge Save again.
        /// </summary>
        private void Changed(string key)
        {
            _sticky = TagLook.KeyOf(key);
            Vals();
            Guide(_sticky);
            SaveWaits.Rejudge(this);
        }

        /// <summary>
        /// Fills S from the saved prefs and project settings. An arrowhead or connector not in its
        /// list becomes "" or "straight". A size of 0 or less starts at 2.5, and a custom or
        /// off-series size becomes an own size with the nearest series size behind it. A negative
        /// landing length becomes 8.
        /// </summary>
        private void Load()
        {
            _loading = true;
            var p = CalloutPlacer.LoadPrefs();
            S.Qty = p.Template == "codeqty";
            S.Arrow = "";
            foreach (var arrow in TagLook.Arrows)
            {
                if (arrow[1] == (p.Arrow ?? "")) { S.Arrow = arrow[1]; break; }
            }
            S.Dp = CalloutPlacer.QtyDp();
            S.Wire = "straight";
            foreach (var wire in TagLook.Wires)
            {
                if (wire[0] == (p.WireStyle ?? "straight")) { S.Wire = wire[0]; break; }
            }
            S.Bed = CalloutPlacer.BedLookNow();
            S.BedPlants = PlantBeds.TagOptionOn();
            try { _dispU = LandscapeSuite.Annotation.AnnoSettings.CellUnitName(); }
            catch { _dispU = "mm"; }
            S.ArrowMm = p.ArrowMm;

            var size = p.SizeMm > 0 ? p.SizeMm : 2.5;
            if (p.SizeCustom || !TagLook.OnIsoSeries(size))
            {
                S.Own = true;
                S.OwnMm = size;
                S.Iso = TagLook.NearestIso(size);
            }
            else
            {
                S.Own = false;
                S.OwnMm = 0;
                S.Iso = size;
            }
            S.LandMm = p.LandingMm >= 0 ? p.LandingMm : 8;
            S.WireMm = p.WireMm;

            try
            {
                var chosen = Db.ChosenCalloutBlock();
                _pickWas = chosen != null ? chosen.Id : null;
            }
            catch { _pickWas = null; }
            // The default pick is set only when none is held, so a reload keeps an unsaved pick.
            if (_pickId == null) _pickId = _pickWas;
            LoadBubble(_pickId);
            LoadKinds();
            S.Paper = InkPaper.Read();
            LoadCoord();
            if (_saveWillDo == null) _saveWillDo = SaveWillDo();
            SayLine.Text = FootWords();
            // Cleared before Vals, so this first repaint also draws the diagram.
            _loading = false;
            Vals();
            Guide(null);
        }

        private void LoadBubble(string id)
        {
            string name;
            bool hasQty;
            LandscapeSuite.Core.CalloutLibrary.BubbleShape shape;
            System.Windows.Media.ImageSource img;
            ReadBubble(id, out name, out hasQty, out shape, out img);
            S.BubbleName = name;
            S.BubbleHasQty = hasQty;
            S.Shape = shape;
            _bubble = img;
        }

        /// <summary>
        /// Reads one library bubble by id. hasQty starts true, so the Plain Box and unknown ids
        /// never fade Code + Quantity. QTY counts when an attribute is mapped to it or the block
        /// has a tag named QTY. Shapes are cached per id; any failure leaves what was read so far.
        /// </summary>
        private void ReadBubble(string id, out string name, out bool hasQty,
            out LandscapeSuite.Core.CalloutLibrary.BubbleShape shape, out System.Windows.Media.ImageSource img)
        {
            name = null;
            hasQty = true;
            shape = null;
            img = null;
            CalloutLibrary.WhitenAll();
            try
            {
                CalloutBlock found = null;
                if (!string.IsNullOrEmpty(id))
                {
                    foreach (var cb in Db.TagBubbles())
                    {
                        if (cb != null && string.Equals(cb.Id, id, StringComparison.Ordinal)) { found = cb; break; }
                    }
                }
                if (found == null) return;

                name = found.Name;
                hasQty = !string.IsNullOrEmpty(found.QtyAttr);
                if (!hasQty)
                {
                    foreach (var tag in TagsOf(found))
                    {
                        if (string.Equals(tag, "QTY", StringComparison.OrdinalIgnoreCase)) { hasQty = true; break; }
                    }
                }
                LandscapeSuite.Core.CalloutLibrary.BubbleShape cached;
                if (!_shapeOf.TryGetValue(found.Id, out cached))
                {
                    cached = CalloutLibrary.ReadShape(found.SourceRelPath, found.CodeAttr, found.QtyAttr);
                    _shapeOf[found.Id] = cached;
                }
                shape = cached;
                if (!string.IsNullOrEmpty(found.ThumbPath) && File.Exists(found.ThumbPath))
                    img = ImageCache.Get(found.ThumbPath, 256);
            }
            catch { }
        }

        /// <summary>
        /// Puts the count of kinds with their own bubble before the Save line and adds "by kind" to
        /// a restyle line: with 2 such kinds it reads "2 kinds wear their own · Save restyles the
        /// 14 tags in this drawing by kind".
        /// </summary>
        internal string FootWords()
        {
            var own = OwnKinds();
            var words = _saveWillDo ?? "Save restyles every tag in this drawing";
            if (own == 0) return words;
            return own.ToString(Inv) + (own == 1 ? " kind wears its own" : " kinds wear their own") + " · " + words
                + (words.StartsWith("Save restyles", StringComparison.Ordinal) ? " by kind" : "");
        }

        private List<string> TagsOf(CalloutBlock cb)
        {
            List<string> tags;
            if (_tagsOf.TryGetValue(cb.Id, out tags)) return tags;
            try { tags = CalloutLibrary.GetAttributeTags(cb.SourceRelPath); }
            catch { tags = null; }
            if (tags == null) tags = new List<string>();
            _tagsOf[cb.Id] = tags;
            return tags;
        }

        /// <summary>
        /// Item bubbles only: coordinate bubbles are skipped, as are bubbles ResolveTagRoles finds
        /// no code role for. Each is marked "CODE · QTY" or "CODE only", and the list is sorted by
        /// name and cached until LibraryChanged.
        /// </summary>
        private List<BubbleTile> Tiles()
        {
            if (_tiles != null) return _tiles;
            _tiles = new List<BubbleTile>();
            try
            {
                foreach (var cb in Db.TagBubbles())
                {
                    if (cb == null || cb.IsCoordBubble) continue;
                    string code, qty;
                    AuditRules.ResolveTagRoles(TagsOf(cb), cb.CodeAttr, cb.QtyAttr, out code, out qty);
                    if (code != null)
                        _tiles.Add(new BubbleTile
                        {
                            Id = cb.Id, Name = cb.Name,
                            Carries = qty != null ? "CODE · QTY" : "CODE only", Thumb = cb.ThumbPath
                        });
                }
                _tiles.Sort((x, y) => string.Compare(x.Name ?? "", y.Name ?? "", StringComparison.CurrentCultureIgnoreCase));
            }
            catch (Exception ex)
            {
                Fault.Note("CalloutPrefsWindow — the bubble library was not read", ex);
            }
            return _tiles;
        }

        /// <summary>
        /// Picking the bubble already worn does nothing; otherwise its name, QTY flag and shape are
        /// read into S.
        /// </summary>
        private void PickBubble(string id)
        {
            if (string.Equals(id, _pickId, StringComparison.Ordinal)) return;
            _pickId = id;
            LoadBubble(_pickId);
            Changed("bubble");
        }

        /// <summary>
        /// Runs after the Bubble Library changes and drops every bubble cache. A default pick that
        /// no longer exists falls back to the saved one, and a kind whose bubble is gone goes back
        /// to the Default before everything is repainted.
        /// </summary>
        internal void LibraryChanged(string selectId)
        {
            _tiles = null;
            _tagsOf.Clear();
            _shapeOf.Clear();
            FillCoordBubbles();
            LoadCoordShape();
            var stillThere = false;
            foreach (var t in Tiles())
            {
                if (string.Equals(t.Id, _pickId, StringComparison.Ordinal)) { stillThere = true; break; }
            }
            if (!stillThere) _pickId = _pickWas;
            foreach (var kind in BubbleKinds.Kinds)
            {
                var choice = Held(kind);
                if (choice.Length > 0 && choice != "plain" && !KindOwn(kind)) _kindPick[kind] = "";
            }
            LoadBubble(_pickId);
            Vals();
            Guide("bubble");
        }

        private void Bubbles_Click(object sender, RoutedEventArgs e)
        {
            CalloutBlocksWindow.Open(S.SizeNow, S.Paper, _pickId, LibraryChanged);
        }

        /// <summary>
        /// Without a project drawing, Save keeps the settings and says the tags stay as they are.
        /// When Coverage finds tags, their count goes into S.Tagged and the sentence; otherwise a
        /// general restyle line.
        /// </summary>
        private string SaveWillDo()
        {
            try
            {
                string why;
                if (!ProjectStamp.ActiveDrawingIsJobs(out why))
                    return "Save keeps these; " + why + ", so its tags stay as they are";
                int placed, tagged;
                if (CalloutPlacer.Coverage(out placed, out tagged) && tagged > 0)
                {
                    S.Tagged = tagged;
                    return "Save restyles the " + tagged.ToString(Inv) + (tagged == 1 ? " tag" : " tags") + " in this drawing";
                }
            }
            catch { }
            return "Save restyles every tag in this drawing";
        }

        /// <summary>
        /// Only TagLook's rows are reset; bubble picks stay, and the baseline is not moved, so the
        /// reset rows show as unsaved.
        /// </summary>
        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            TagLook.Reset(S);
            _sticky = "reset";
            Vals();
            Guide(null, "Reset: every row is back to the suite’s starting value; the bubble stays.");
        }

        /// <summary>
        /// Refused while a tag command runs. The typed box is committed first, then the prefs read
        /// at save time are changed and written before the project settings.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (CalloutPlacer.IsBusy)
            {
                Guide("save", BusyLine);
                return;
            }
            var focused = Keyboard.FocusedElement as TextBox;
            if (focused != null) Commit(focused);

            var p = CalloutPlacer.LoadPrefs();
            p.Template = S.Qty ? "codeqty" : "code";
            p.Arrow = S.Arrow ?? "";
            p.WireStyle = S.Wire ?? "straight";
            // The two bed settings have their own try, so a failure there is logged and Save goes
            // on.
            try { Db.SetSetting("pj_bed_tag_look", BedTagLaw.Word(S.Bed)); }
            catch (Exception ex) { Fault.Note("CalloutPrefsWindow.Save — A Bed Is Tagged was not kept", ex); }
            try { Db.SetSetting("pj_bed_tag_plants", S.BedPlants ? "1" : "0"); }
            catch (Exception ex) { Fault.Note("CalloutPrefsWindow.Save — A Hatched Bed Reads was not kept", ex); }
            var dp = Math.Max(0, Math.Min(4, S.Dp));
            Db.SetSetting("pj_qty_dp", dp.ToString(Inv));
            p.ArrowMm = S.ArrowMm;
            p.ArrowUnit = "";
            p.SizeMm = S.SizeNow;
            p.SizeCustom = S.Own;
            p.WireMm = S.WireMm;
            try { Db.SetSetting("unitdisp_last", _dispU); }
            catch { }
            CalloutPlacer.SavePrefs(p);

            // From here any failure stops Save with the window still open and the reason in the
            // guide; writes already made stay.
            try { SaveCoord(); }
            catch (Exception ex)
            {
                Fault.Note("CalloutPrefsWindow.Save — the coordinate tags' settings were not kept", ex);
                Guide("coord", "The coordinate tags' settings could not be kept: " + (ex.Message ?? "").TrimEnd('.') + ".");
                return;
            }
            // The default bubble is written only when it changed, and the saved value moves with
            // it.
            if (!string.Equals(_pickId ?? "", _pickWas ?? "", StringComparison.Ordinal))
            {
                try
                {
                    Db.ChooseCalloutBlock(_pickId);
                    _pickWas = _pickId;
                }
                catch (Exception ex)
                {
                    Fault.Note("CalloutPrefsWindow.Save — the bubble was not kept", ex);
                    Guide("bubble", "The bubble could not be kept: " + (ex.Message ?? "").TrimEnd('.') + ".");
                    return;
                }
            }
            try { SaveKinds(); }
            catch (Exception ex)
            {
                Fault.Note("CalloutPrefsWindow.Save — a kind's bubble was not kept", ex);
                Guide("bubble", "A kind's bubble could not be kept: " + (ex.Message ?? "").TrimEnd('.') + ".");
                return;
            }
            // A failed copy or offer is only logged; Save still completes and closes.
            try { Db.CopyWornBubblesIntoJob(); }
            catch (Exception ex)
            {
                Fault.Note("CalloutPrefsWindow.Save — the bubbles the project wears were not copied into it (they are copied at its next tag)", ex);
            }
            try
            {
                var offer = Db.BubblesToOffer();
                if (offer.Count > 0) UpdateFromLibraryWindow.OfferBubbles(this, offer);
            }
            catch (Exception ex)
            {
                Fault.Note("CalloutPrefsWindow.Save — Update From the Library was not offered for the project's bubbles", ex);
            }

            // The guard is released before closing, so the close does not prompt about edits.
            // Saved is captured first and runs after the close, with its errors logged.
            if (_guard != null) _guard.Release();
            var saved = Saved;
            Hn.CloseQuietly(this);
            if (saved != null)
            {
                try { saved(); }
                catch (Exception ex) { Fault.Note("CalloutPrefsWindow.Saved", ex); }
            }
        }

        /// <summary>
        /// NumberStyles.None allows digits only, after a trim: " 3 " passes, while "-1", "+2" and
        /// "2.0" fail, and 5 is outside 0 to 4.
        /// </summary>
        internal static bool QtyDpOk(string text, out int dp)
        {
            return int.TryParse((text ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out dp) && dp >= 0 && dp <= 4;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Hn.CloseQuietly(this);
        }

        private void PlaceDoor_Click(object sender, RoutedEventArgs e)
        {
            try { PlacementSettingsWindow.Open(); }
            catch (Exception ex) { Fault.Note("CalloutPrefsWindow — Placement Settings did not open", ex); }
        }
    }
}
