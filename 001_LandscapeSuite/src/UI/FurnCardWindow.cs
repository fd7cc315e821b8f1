/*
 * Builds a WPF dialog that shows one furniture piece, either as the whole project card or as a
 * card for a single size, which can be led by a placed drawing item's row. The constructor reads
 * the piece's property record, its sizes and its photos from Db into fields once. Each later Build
 * clears and refills the header, verb bar, left column and right rail from that in-memory state.
 * Edits write into the property map or into the open size's numbers and go through Touch, which
 * marks the card dirty. Nothing reaches the project until SaveCopy writes the whole map and size
 * list back, whether from the primary button, the closing prompt or an outside caller. On a size
 * card, pointing at a row lights it through CardFrame, whose OnLight callback redraws the picture
 * and the guide line from keys registered with Guide.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using CalloutPlacer = LandscapeSuite.Drawing.CalloutPlacer;
using Path = System.IO.Path;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The furniture card, open at whichever tier was asked. Project: the
    /// project's own copy of the piece, with all its sizes. Size: one variant,
    /// read from its own numbers. Placed: a size picked from a drawing, its
    /// This One row first. Save writes the project's own copy; the library is
    /// not touched.
    /// </summary>
    public sealed class FurnCardWindow : Window
    {
        /// <summary>
        /// The piece this card is open on; its Id keys every Db read and write made here.
        /// </summary>
        private readonly BlockDef _def;
        private readonly string _shelf;
        /// <summary>
        /// Project builds the whole-piece card through FurnCardBody. Every other tier builds the
        /// size card, and Placed adds the This One group only after ShowThisOne has supplied one.
        /// </summary>
        public enum Tier { Project, Size, Placed, ThisOne }
        private readonly Tier _tier;
        /// <summary>
        /// Makes the rows, chips, pills and groups, and tracks which row is lit; it is cleared at
        /// the start of every Build.
        /// </summary>
        private readonly CardFrame _f;
        /// <summary>
        /// A case-insensitive copy of the copy's record. It holds the record's own keys and also
        /// each size's choices under "fz.&lt;size id&gt;.&lt;what&gt;" keys, and SaveCopy writes it
        /// back whole.
        /// </summary>
        private readonly Dictionary<string, string> _props;
        /// <summary>
        /// The project's sizes. Keep and the finish chips change these objects in place, and
        /// SaveCopy writes the list as it stands.
        /// </summary>
        private readonly List<BlockSize> _sizes;
        /// <summary>
        /// Photo paths in display order, with no path listed twice.
        /// </summary>
        private readonly List<string> _photos;
        private string _desc;
        /// <summary>
        /// Which size the size card is open on; SizeNow falls back to the first size when this
        /// matches none.
        /// </summary>
        private string _sizeId;
        /// <summary>
        /// Set by Touch and cleared by a successful save. While set, closing asks first, the size
        /// strip refuses to switch, and the footer keeps its last message instead of the summary.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Created lazily by Body for the project tier and kept across builds, so its view and
        /// callbacks survive each rebuild.
        /// </summary>
        private FurnCardBody _body;
        /// <summary>
        /// Set by ShowThisOne; a Placed card shows the placed row and its footer only while this is
        /// non-null.
        /// </summary>
        private ThisOneGroup _thisOne;
        private Button _primary, _second;
        /// <summary>
        /// Hooks set by whoever opens the card. Each one is checked for null before it is called,
        /// and a missing PlaceRequested makes ▶ Place report that it runs from the palette.
        /// </summary>
        public Action<BlockDef, string> PlaceRequested;
        public Action<BlockDef> OpenProjectRequested;
        public Action<BlockDef, BlockSize> SizeRequested;
        public Action<BlockDef> Saved;

        // The open size's numbers, and how it is drawn.
        private string _view = "Plan";
        /// <summary>
        /// Recomputed from the open size at each BuildSize. Rows edit it in place, and Keep writes
        /// it back onto the size.
        /// </summary>
        private AsmNumbers _p;
        /// <summary>
        /// The kind FurnCardLaw.NumbersOf reports for the open size; "grate", "bench" and the
        /// seating kinds each choose different rows.
        /// </summary>
        private string _type;
        /// <summary>
        /// _head, _verbs, _left and _right are placed once by Frame and emptied and refilled by
        /// every Build.
        /// </summary>
        private readonly WrapPanel _head = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        private readonly StackPanel _verbs = new StackPanel
        { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        private readonly StackPanel _left = new StackPanel();
        private readonly StackPanel _right = new StackPanel();
        /// <summary>
        /// The footer's status text, written only through Say.
        /// </summary>
        private readonly TextBlock _footLine = new TextBlock
        { FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
          TextTrimming = TextTrimming.CharacterEllipsis };
        /// <summary>
        /// Maps a row key to a label and a sentence for the guide line. Guide overwrites entries
        /// and nothing clears them, so a key keeps its last registered text across builds.
        /// </summary>
        private readonly Dictionary<string, string[]> _guideOf =
            new Dictionary<string, string[]>(StringComparer.Ordinal);

        /// <summary>
        /// Reads the data and lays out the chrome; the card's contents are built only once the
        /// window has loaded.
        /// </summary>
        public FurnCardWindow(BlockDef def, string shelf, Tier tier, string sizeId)
        {
            // The merged dictionary supplies the brushes B looks up by key; if it fails to load,
            // the failure is noted and the window carries on.
            try { Resources.MergedDictionaries.Add(new ResourceDictionary
            { Source = new Uri("/LandscapeSuite;component/src/UI/HostNative.xaml", UriKind.Relative) }); }
            catch (Exception ex) { Fault.Note("FurnCardWindow — the kit was not loaded", ex); }

            _def = def; _tier = tier; _sizeId = sizeId;
            _shelf = (shelf ?? "").Replace(" › ", " ▸ ");
            _f = new CardFrame(this);
            _props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _sizes = new List<BlockSize>(); _photos = new List<string>();
            try
            {
                // Each Db read is caught on its own, so a failed read leaves only that collection
                // empty and the card still opens.
                var p = Db.ItemProps(def.Id);
                if (p != null) foreach (var kv in p) _props[kv.Key] = kv.Value;
            }
            catch (Exception ex) { Fault.Note("FurnCardWindow — the copy's record was not read", ex); }
            try { _sizes.AddRange(Db.GetBlockSizes(def.Id) ?? new List<BlockSize>()); }
            catch (Exception ex) { Fault.Note("FurnCardWindow — the sizes were not read", ex); }
            try
            {
                // The piece's own PhotoPath goes first, so the Photo view and the thumbnail prefer
                // it. The extra photos are then appended only when not already listed.
                if (!string.IsNullOrEmpty(def.PhotoPath)) _photos.Add(def.PhotoPath);
                foreach (var x in Db.GetBlockPhotos(def.Id) ?? new List<string>())
                    if (!_photos.Contains(x)) _photos.Add(x);
            }
            catch (Exception ex) { Fault.Note("FurnCardWindow — the photos were not read", ex); }
            _desc = def.Description ?? "";
            // With no size asked for, the card opens on the first size. With no sizes at all,
            // _sizeId stays empty and BuildSize shows the no-size message.
            if (string.IsNullOrEmpty(_sizeId) && _sizes.Count > 0) _sizeId = _sizes[0].Id;
            try
            {
                // An owned dialog stays above AutoCAD's main window.
                new System.Windows.Interop.WindowInteropHelper(this).Owner =
                    AcadApp.MainWindow.Handle;
            }
            catch { }
            // Only the project tier is titled Furniture Card; Size and Placed both read Size Card.
            Title = tier == Tier.Project ? "Furniture Card" : "Size Card";
            Width = 900; Height = 640; MinWidth = 900; MinHeight = 640;
            // The size is fixed at 900×640; CanMinimize allows minimising but not resizing.
            ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new FontFamily("Segoe UI"); FontSize = 12;
            Background = B("HnWindow"); Foreground = B("HnInk");
            Content = Frame();
            // Building waits for Loaded. A ShowThisOne call made before that only records the
            // pick, and this first Build then draws it.
            Loaded += (a, b) => Build();
            // Runs only with unsaved changes. Cancel keeps the window open; Act saves, and a
            // failed save also keeps it open; the remaining answer closes and drops the changes.
            Closing += (s, e) =>
            {
                if (!_dirty) return;
                var what = Ask.Three(this, Title,
                    "Save the changes to this project's copy?",
                    "Save writes the project's own copy; the library is not touched.",
                    "Save", "Drop Them", "Stay Here", "Dropped changes cannot be brought back.");
                if (what == AskAnswer.Cancel) e.Cancel = true;
                else if (what == AskAnswer.Act) { if (!SaveCopy()) e.Cancel = true; }
            };
        }

        /// <summary>
        /// Looks up a brush by resource key through Hn, against this window's resources.
        /// </summary>
        private Brush B(string key) { return Hn.Br(this, key); }

        // The project's unit, in the suite's own word.
        private string Unit { get { return MadeUnits.Unit(); } }

        /// <summary>
        /// A missing key or a null value gives ""; any other value comes back trimmed.
        /// </summary>
        private string Prop(string k)
        {
            return _props.TryGetValue(k, out var v) ? (v ?? "").Trim() : "";
        }

        /// <summary>Which shape of card this is.</summary>
        public Tier CardTierNow { get { return _tier; } }

        /// <summary>The current view: the open size's card's view, or the piece's project card's.</summary>
        internal string ViewNow { get { return _tier == Tier.Project ? (_body != null ? _body.ViewNow : "Plan") : _view; } }

        /// <summary>Show a view, and update what the window drew.</summary>
        internal void ShowView(string v)
        {
            // On the project tier this creates the body if it is not there yet, so the view is set
            // before the rebuild reads it.
            if (_tier == Tier.Project) Body().View = v; else _view = v;
            Build();
        }

        /// <summary>Light a row (from the schedule).</summary>
        internal void LightRow(string key) { _f.Light(key); }

        /// <summary>The open size card's size, or the piece's first.</summary>
        internal BlockSize SizeNow
        {
            // Null only when the piece has no sizes at all.
            get { return _sizes.FirstOrDefault(z => z.Id == _sizeId) ?? _sizes.FirstOrDefault(); }
        }

        /// <summary>The title, footer, actions and groups: the chrome all three tiers share, the way every other window's verbs do.</summary>
        private UIElement Frame()
        {
            // The top and foot bars are added before the grid, so LastChildFill hands the middle
            // of the DockPanel to the grid.
            var frame = new DockPanel { LastChildFill = true };

            var top = new DockPanel { Height = 34, Background = B("HnWindow"), LastChildFill = true };
            var topBar = new Border
            {
                BorderBrush = B("HnEdge"), BorderThickness = new Thickness(0, 0, 0, 1),
                Child = top, Padding = new Thickness(8, 0, 8, 0)
            };
            // _verbs is docked right before _head is added, so _head, as the last child, fills the
            // rest of the top bar.
            DockPanel.SetDock(_verbs, Dock.Right);
            top.Children.Add(_verbs);
            top.Children.Add(_head);
            DockPanel.SetDock(topBar, Dock.Top);
            frame.Children.Add(topBar);

            var foot = new DockPanel { Height = 34, LastChildFill = true };
            var bar = new Border
            {
                BorderBrush = B("HnEdge"), BorderThickness = new Thickness(0, 1, 0, 0),
                Child = foot, Padding = new Thickness(8, 0, 8, 0),
                Background = B("HnStatus")
            };
            var acts = new StackPanel
            { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The unit the project's lengths are in, beside ▶ Place: the unit is the project's own, and every length in this card is typed and shown in it.
            var unitChip = new Border
            {
                Height = 20, Padding = new Thickness(7, 0, 7, 0),
                Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center,
                Background = B("HnSunken"), BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1),
                Child = new TextBlock { Text = MadeUnits.Word(), FontSize = 11, Foreground = B("HnInk2"),
                    VerticalAlignment = VerticalAlignment.Center },
                ToolTip = "The project's unit: every length here is typed and shown in it."
            };
            acts.Children.Add(unitChip);
            // The project card labels this Cancel and the size cards label it Close; both close
            // the window through Hn.CloseQuietly.
            _second = Hn.Btn(this, _tier == Tier.Project ? "Cancel" : "Close",
                () => Hn.CloseQuietly(this));
            _second.MinWidth = 90; _second.Margin = new Thickness(0, 0, 8, 0);
            acts.Children.Add(_second);
            // Created with no text; Build and Touch set its wording through PrimaryWords.
            _primary = Hn.Primary(this, "", Primary);
            _primary.MinWidth = 110; acts.Children.Add(_primary);
            DockPanel.SetDock(acts, Dock.Right); foot.Children.Add(acts);
            // The dot's colour is fixed here; only the text beside it changes with Say.
            var dot = new Ellipse
            { Width = 7, Height = 7, Fill = B("HnOk"),
              Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            var footLeft = new StackPanel { Orientation = Orientation.Horizontal };
            footLeft.Children.Add(dot);
            footLeft.Children.Add(_footLine);
            foot.Children.Add(footLeft);
            DockPanel.SetDock(bar, Dock.Bottom);
            frame.Children.Add(bar);

            var grid = new Grid { Margin = new Thickness(8) };
            // The left column is a fixed 342 wide, room for the 324-wide picture and its 8 right
            // margin; the right rail takes the rest.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(342) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(_left);
            // Only the right rail scrolls; the left column is clipped to the window height.
            var scr = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _right,
                Padding = new Thickness(0, 0, 2, 0)
            };
            Grid.SetColumn(scr, 1); grid.Children.Add(scr);
            frame.Children.Add(grid);
            return frame;
        }

        /// <summary>
        /// Bad messages turn amber; a null message clears the line.
        /// </summary>
        private void Say(string s, bool bad = false)
        {
            _footLine.Text = s ?? "";
            _footLine.Foreground = bad ? B("HnAmber") : B("HnInk2");
        }

        private void Touch()
        {
            // The primary button's wording depends on whether the card is dirty, so it is
            // refreshed on every change.
            _dirty = true;
            if (_primary != null)
                _primary.Content = PrimaryWords();
        }

        private string PrimaryWords()
        {
            // The project card saves its own copy; the size card saves with the copy it is editing; the placed card builds its row into the drawing.
            if (_tier == Tier.Project) return "Save";
            // Size cards map to CardTier.Card, and only a Placed tier maps to CardTier.Placed;
            // CardFrame picks the wording from the tier and the dirty flag.
            return CardFrame.PrimaryWords(_tier == Tier.Placed ? CardTier.Placed : CardTier.Card, _dirty);
        }

        /// <summary>
        /// Uses the current project's name, or its code when the name is empty, or "" when there is
        /// no project or the read throws.
        /// </summary>
        private string ProjectWord()
        {
            try
            {
                var p = Db.GetCurrentProject();
                return p == null ? "" : (string.IsNullOrEmpty(p.Name) ? p.Code ?? "" : p.Name);
            }
            catch { return ""; }
        }

        internal void Build()
        {
            // Every build starts from empty frame state and empty containers. A throw partway
            // through leaves whatever was added so far and reports the error in the footer.
            _f.Clear();
            _left.Children.Clear(); _right.Children.Clear(); _head.Children.Clear(); _verbs.Children.Clear();
            try
            {
                if (_tier == Tier.Project) BuildProject(); else BuildSize();
                // The button's wording is set after the tier's build, because building can change
                // the dirty state that the wording depends on.
                _primary.Content = PrimaryWords();
                // If the frame still reports a lit key after the rebuild, that key is lit again on
                // the new rows.
                if (!string.IsNullOrEmpty(_f.Lit)) _f.Light(_f.Lit);
            }
            catch (Exception ex)
            {
                Fault.Note("FurnCardWindow — the card was not built", ex);
                Say("The card was not built: " + ex.Message, true);
            }
        }

        private Button Verb(string text, string tip, Action act)
        {
            // The frame makes the verb button; only the tooltip is added here.
            var b = _f.Verb(text, act);
            b.ToolTip = tip;
            return b;
        }

        /// <summary>The project card's body, under its own tab names; its shape is the size card's and its numbers are this card's sizes.</summary>
        private FurnCardBody Body()
        {
            // The body is created once, with Touch and Build as its callbacks so its edits mark
            // this card dirty and rebuild it.
            if (_body == null)
            {
                _body = new FurnCardBody(this, _f)
                {
                    Touched = Touch, Rebuild = Build,
                    Say = (s, bad) => Say(s, bad),
                    View = "Plan", Project = true
                };
            }
            // These are refreshed on every call. The property map and the size and photo lists are
            // passed as the same objects, so the body's edits land directly in what SaveCopy
            // writes.
            _body.Props = _props;
            _body.Desc = () => _desc;
            _body.SetDesc = v => { _desc = v; };
            _body.Sizes = _sizes;
            _body.Photos = _photos;
            _body.Shelf = _shelf;
            // The "finish" property is split on ';', '|' or newlines, trimmed, and emptied of
            // blanks; "Oak; Ash|" gives Oak and Ash.
            _body.MakerFinishes = (Prop("finish") ?? "")
                .Split(new[] { ';', '|', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            _body.Mates = ProjectShelf();
            _body.MeId = _def.Id;
            // OpenMate and AddSize are left unset on the project card, so the body gets no action
            // for them here.
            _body.OpenMate = null;
            // Opening a size from the body hands the piece and that size to SizeRequested, when a
            // handler is attached.
            _body.OpenSize = z => { if (SizeRequested != null) SizeRequested(_def, z); };
            _body.AddSize = null;
            return _body;
        }

        /// <summary>The project's pieces in this piece's category, for the project card's Together tab.</summary>
        private List<KeyValuePair<string, string>> ProjectShelf()
        {
            // Lists the project's pieces in the same category, sorted by name ignoring case and
            // with duplicate Ids dropped.
            var list = new List<KeyValuePair<string, string>>();
            try
            {
                foreach (var x in Db.GetJobBlocks().Where(x => x != null && x.CategoryId == _def.CategoryId)
                         .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                    if (!list.Any(k => k.Key == x.Id)) list.Add(new KeyValuePair<string, string>(x.Id, x.Name));
            }
            catch (Exception ex) { Fault.Note("FurnCardWindow — the project's shelf was not read", ex); }
            // The piece itself is put first when it is missing, for example after the Db read
            // failed, so the list is never empty.
            if (!list.Any(k => k.Key == _def.Id)) list.Insert(0, new KeyValuePair<string, string>(_def.Id, _def.Name));
            return list;
        }

        /// <summary>How many of a size are placed, from the drawings' own count — the same one the rest of the suite reads.</summary>
        private double PlacedOf(BlockSize z)
        {
            try
            {
                // Counts come from JobCount's bill rows, matched to this piece by FurnitureList;
                // any failure gives 0.
                return FurnitureList.PlacedOf(z,
                    FurnitureList.PlacedByKey(_def, JobCount.BillRows() ?? new List<CountRow>()));
            }
            catch (Exception ex) { Fault.Note("FurnCardWindow — how many are placed was not read", ex); return 0; }
        }

        /// <summary>The code the size's own rule gives for the drawing beside it, from that drawing's numbering line.</summary>
        private string CodeOf(BlockSize z)
        {
            try
            {
                // The code context is loaded on every call, so ItemCode loads it once for each
                // size.
                var ctx = CalloutPlacer.LoadCodeCtx();
                return CalloutPlacer.ResolveJobCodeExact(ctx, _def.Id, FurnitureSizes.KeyOf(z)) ?? "";
            }
            catch (Exception ex) { Fault.Note("FurnCardWindow — the size's code was not read", ex); return ""; }
        }

        /// <summary>The piece's code for the drawing beside it — its family letters, read off its sizes (for the strip chip and the tag).</summary>
        private string ItemCode()
        {
            // Takes the first size that has a code and cuts it at its last dash: "BN-02" gives
            // "BN". A code with no dash, or with one only at its start, is returned whole.
            var codes = _sizes.Select(CodeOf).Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
            if (codes.Count == 0) return "";
            var first = codes[0];
            var dash = first.LastIndexOf('-');
            return dash <= 0 ? first : first.Substring(0, dash);
        }

        // ——— The project card: the copy's numbers, read whole ———

        private void BuildProject()
        {
            // The header reads left to right as tier chip, code chip when there is a code, name,
            // shelf and summary line.
            _head.Children.Add(_f.TierChip(CardTier.Project, ProjectWord()));
            var code = ItemCode();
            if (code.Length > 0) _head.Children.Add(_f.CodeChip(code));
            _head.Children.Add(_f.NameTitle(_def.Name, null, "This project's own copy of the piece.", null));
            _head.Children.Add(_f.ShelfChip(_shelf));
            _head.Children.Add(_f.What(FurnCardLaw.LibraryWhat(Prop("brand"), Prop("material"), _sizes.Count), 130));

            // The quiet check, beside the title: does the library have something
            // newer? Computed, never asked — and nothing reaches this project on
            // its own.
            int newer = 0;
            bool inLib = true;
            try
            {
                inLib = Db.BlockIdExists(_def.Id);
                if (inLib) newer = Db.DiffWithLibrary(_def.Id).Count;
            }
            catch (Exception ex) { Fault.Note("FurnCardWindow — the library was not compared", ex); }

            // The update action appears only when the piece is in the library with a difference. A
            // count above zero from the offer closes the card.
            var ufl = _f.LibraryState(inLib && newer > 0, () =>
            {
                try
                {
                    if (UpdateFromLibraryWindow.Offer(this, new[] { _def.Id }, id => _def.Name) > 0)
                    { Say("Updated from the library.", false); Hn.CloseQuietly(this); }
                }
                catch (Exception ex)
                {
                    Fault.Note("FurnCardWindow — Update From the Library", ex);
                    Say("Could not update it: " + ex.Message, true);
                }
            });
            _verbs.Children.Add(ufl);

            // Searches on the brand and the name, trimmed and URL-escaped. UseShellExecute is what
            // lets the web address open in the default browser.
            _verbs.Children.Add(Verb("Search ↗", "Search the web for " + _def.Name + " (the maker's pages, its photos).", () =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo("https://www.google.com/search?q="
                        + Uri.EscapeDataString((Prop("brand") + " " + _def.Name).Trim()))
                    { UseShellExecute = true });
                }
                catch (Exception ex) { Fault.Note("FurnCardWindow — Search", ex); }
            }));
            // Declared before it is assigned so the click handler can place the menu under this
            // same button.
            Button more = null;
            more = Verb("More ▾", "Show in the Library, Take the Library's Version.", () =>
            {
                var menu = new ContextMenu { PlacementTarget = more, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
                // Disabled when the piece is not in the library; inLib is the value read during
                // this build.
                var tl = new MenuItem { Header = "Take the Library's Version…", IsEnabled = inLib };
                tl.Click += (s, e) =>
                {
                    try
                    {
                        if (UpdateFromLibraryWindow.Offer(this, new[] { _def.Id }, id => _def.Name) > 0)
                            Hn.CloseQuietly(this);
                    }
                    catch (Exception ex) { Fault.Note("FurnCardWindow — Take the Library's Version", ex); }
                };
                menu.Items.Add(tl);
                menu.IsOpen = true;
            });
            _verbs.Children.Add(more);

            // The body fills the right rail first and then supplies the left column.
            var body = Body();
            body.BuildRight(_right);
            _left.Children.Add(body.BuildLeft());

            // Totals the placed count over every size. While the card is dirty, the footer keeps
            // its last message instead of this summary.
            double placed = _sizes.Sum(z => PlacedOf(z));
            if (!_dirty) Say(FurnCardLaw.ProjectFoot(_sizes.Count, placed), false);
        }

        // ——— The size card: one variant, read from its own numbers ———

        private void BuildSize()
        {
            var z = SizeNow;
            // With no size, the card stops here, leaving the header, the verbs and the right rail
            // empty.
            if (z == null) { Say("This piece has no size yet: Edit Its Shape… makes one.", true); return; }
            // The numbers are rebuilt from the size each time. Edits survive a rebuild only
            // because Keep has already written them onto the size.
            _p = FurnCardLaw.NumbersOf(z, _shelf, out _type);
            var code = CodeOf(z);
            // A Placed tier without a This One group draws exactly like a size card.
            bool placed = _tier == Tier.Placed && _thisOne != null;
            string tierWord2 = "";
            if (placed)
            {
                // The placed tier chip shows the drawing's file name without extension; if Path
                // rejects the string, the raw string is shown.
                try { tierWord2 = Path.GetFileNameWithoutExtension(_thisOne.Picked.Drawing ?? ""); } catch { tierWord2 = _thisOne.Picked.Drawing ?? ""; }
            }
            _head.Children.Add(_f.TierChip(placed ? CardTier.Placed : CardTier.Size, placed ? tierWord2 : ProjectWord()));
            if (code.Length > 0) _head.Children.Add(_f.CodeChip(code));
            _head.Children.Add(_f.NameTitle(FurnCardLaw.SizeName(z), null,
                "The size: its numbers are the rows on the right.", null));
            _head.Children.Add(_f.Alt(_def.Name));
            _head.Children.Add(_f.ShelfChip(_shelf));
            // The finish parts for this kind of piece, read from the "finish_parts" property; Pick
            // chooses each part's current finish.
            var parts = FurnCardLaw.ReadParts(Prop("finish_parts"), _type, null);
            // The summary line gets the first two parts' picks; Pick returns "" for a part that
            // does not exist.
            _head.Children.Add(_f.What(FurnCardLaw.SizeWhat(_type, _p, Unit, Pick(z, 0, parts), Pick(z, 1, parts)), 110));

            _verbs.Children.Add(Verb("Open the Project Card",
                "This project's card of " + _def.Name + ": its sizes, its finishes, its record.", ()
                => { if (OpenProjectRequested != null) OpenProjectRequested(_def); }));
            _verbs.Children.Add(Verb("Edit Its Shape…",
                "The Assembler on the library's piece: a change reaches this project by Update From the Library.", EditItsShape));

            SizeLeft(z, code);

            // A placed card's This One group, at the top of the right rail — above
            // the size's own groups, so the row is the first thing it reads.
            if (placed)
            {
                _thisOne.SaveInFoot = true; // Save lives in the foot; the group is the view, not the button row
                // Build may give nothing back, and then no This One row is shown.
                var one = _thisOne.Build();
                if (one != null) { one.Margin = new Thickness(0, 0, 0, 7); _right.Children.Add(one); }
            }
            // The right rail's order is fixed: Shape, then Seats for seating kinds only, then
            // Finish, Fixing, How It Draws and Where It Is Drawn.
            ShapeGroup(z);
            if (FurnCardLaw.Seats(_type)) SeatsGroup(z);
            FinishGroup(z, parts);
            FixingGroup(z);
            DrawsGroup(z, code);
            WhereGroup(z);

            if (placed)
            {
                // With exactly one piece picked, its set-out number is zero-padded to three
                // digits, so 7 gives "F-007"; with several pieces, the number is left empty.
                Say(FurnCardLaw.PlacedFoot(
                    _thisOne.Picked.Pieces.Count == 1
                        ? "F-" + _thisOne.Picked.Pieces[0].SetOut.ToString("000", Inv) : "", tierWord2), false);
            }
            else if (!_dirty)
                Say(FurnCardLaw.SizeFoot(code, PlacedOf(z), Face(z) == 0), false);
        }

        // ——— The size card's own choices are written on the size's project fields ———

        private string Own(BlockSize z, string what)
        {
            // A size "s1" asking for "fix" reads the property "fz.s1.fix".
            return Prop("fz." + z.Id + "." + what);
        }

        private void SetOwn(BlockSize z, string what, string v)
        {
            // A null is stored as "". The card is marked dirty but not rebuilt; callers rebuild
            // when the view must change.
            _props["fz." + z.Id + "." + what] = v ?? "";
            Touch();
        }

        /// <summary>
        /// Only the stored word "As I Click" gives 1; anything else, including no choice at all,
        /// gives 0, The Nearest Path.
        /// </summary>
        private int Face(BlockSize z) { return Own(z, "faces") == "As I Click"  ? 1 : 0; }

        /// <summary>The open size's finish in a part: its own choice, else its make's finish, else the first colour the make comes in.</summary>
        private string Pick(BlockSize z, int part, List<KeyValuePair<string, List<string>>> parts)
        {
            // A part index beyond the list gives "". Part 0 alone falls back to the size's own
            // Finish before the first listed colour, and a part with no listed colours gives "".
            if (part >= parts.Count) return "";
            var own = Own(z, "fin" + part);
            if (own.Length > 0) return own;
            if (part == 0 && !string.IsNullOrWhiteSpace(z.Finish)) return z.Finish.Trim();
            return parts[part].Value.FirstOrDefault() ?? "";
        }

        private void EditItsShape()
        {
            try
            {
                var one = Db.Library.Item(_def.Id); // The Assembler edits the library's piece; a project's own piece has none here.
                if (one == null) { Say("This piece is the project's own: it has no library record to edit.", true); return; }
                // Opens the Assembler on the library's piece at the open size. A saved result
                // stays in the library until Update From the Library brings it here.
                var a = AssemblerWindow.EditPieceAtSize(Db.Library.Categories(), one, SizeNow == null ? null : SizeNow.Id);
                a.Owner = this;
                if (a.ShowDialog() == true)
                    Say("Saved in the library. Update From the Library brings it to this project.", false);
            }
            catch (Exception ex)
            {
                Fault.Note("FurnCardWindow — Edit Its Shape", ex);
                Say("The Assembler did not open: " + ex.Message, true);
            }
        }

        // ——— The open size's picture-and-views, with the size-selector strip and the guide under the group heads ———

        private void SizeLeft(BlockSize z, string code)
        {
            // Fills the left column from top to bottom: view pills, size line, caption, picture,
            // guide, photo place and size strip.
            var left = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };

            // The view tabs, the Project Card's own pills (Plan · Elevation · Photo), and the open size's name under them.
            left.Children.Add(_f.PillTabs(FurnCardLaw.Views(true), _view,
                v => { _view = v; Build(); }));
            // Reads as the size name, then its size line, then a seats word for seating kinds
            // only.
            var card = FurnCardLaw.SizeName(z) + " · " + FurnCardLaw.SizeLine(_type, _p, Unit)
                + (FurnCardLaw.Seats(_type) ? " · " + FurnCardLaw.SeatsWord(FurnCardLaw.SeatsOf(_type, _p)) : "");
            left.Children.Add(new TextBlock
            {
                Text = card, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = B("HnLit"),
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 0)
            });
            // Only the Plan caption carries extras, and only for seating kinds: the arms note when
            // arms are between seats, and the wheelchair note unless it is set to None.
            var said = _view == "Photo" ? "Photo: the maker’s picture"
                : _view == "Elevation" ? "Elevation: seen from the front, drawn from its own numbers"
                : "Plan: drawn from its own numbers"
                  + (FurnCardLaw.Seats(_type)
                      ? (_p.Pick("arms") == "Between Seats" ? " · arms between seats" : "")
                          + (_p.Pick("wc") == "None" ? "" : " · a wheelchair space beside")
                      : "");
            left.Children.Add(new TextBlock
            {
                Text = said, FontSize = 11, Foreground = B("HnInk2"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 1, 0, 6), ToolTip = said
            });

            // The picture: this window's own draw, lit when a row is pointed at.
            var pic = new Border { Width = 324, Height = 263, HorizontalAlignment = HorizontalAlignment.Left, Background = B("HnShot") };
            // Photo view shows the first listed photo whose file exists, or a placeholder; the
            // other views are drawn from the numbers with the lit key, so the pointed part is
            // highlighted. A drawing error is noted and leaves the previous picture in place.
            Action<string> draw = lit =>
            {
                try
                {
                    if (_view == "Photo")
                    {
                        var ph = _photos.FirstOrDefault(File.Exists);
                        pic.Child = ph == null
                            ? (UIElement)new TextBlock { Text = "no photo yet", Foreground = B("HnInk3"),
                                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                            : new System.Windows.Controls.Image
                            { Source = ImageCache.Get(ph, 720), Stretch = Stretch.Uniform };
                    }
                    else pic.Child = FurnCardPic.Draw(_view, _type, _p, code, Unit, lit, 324, 263, z);
                }
                catch (Exception ex) { Fault.Note("FurnCardWindow — the picture", ex); }
            };

            // The guide: one line, naming the part the pointed row is, in this piece's own words.
            var guide = new TextBlock { FontSize = 11.5, Foreground = B("HnInk"),
                TextWrapping = TextWrapping.Wrap, Height = 50, Margin = new Thickness(0, 6, 0, 4) };
            // An empty key, or a key with no registered guide, shows the default prompt. Otherwise
            // the line reads as the label in bold, a dash, then the sentence.
            Action<string> say = k =>
            {
                guide.Inlines.Clear();
                var kv = !string.IsNullOrEmpty(k) && _guideOf.TryGetValue(k, out var g) ? g : null;
                if (kv == null)
                { guide.Inlines.Add(new Bold(new Run("Point at a row")));
                  guide.Inlines.Add(new Run(": its part lights in the picture, and this line says what it is, with this card’s numbers.") { Foreground = B("HnInk2") }); }
                else
                { guide.Inlines.Add(new Bold(new Run(kv[0])));
                  guide.Inlines.Add(new Run(" — " + kv[1]) { Foreground = B("HnInk2") }); }
            };
            // From now on, each row the frame lights both redraws the picture and rewrites the
            // guide.
            _f.OnLight = k => { draw(k); say(k); };
            // These first calls run before this build's groups register their guides, so they find
            // only entries left from an earlier build.
            draw(_f.Lit);
            say(_f.Lit);

            left.Children.Add(pic);
            left.Children.Add(guide);

            // A size card keeps the Project Card's place for the maker's own
            // picture, beside the picture this card draws, and its own row of sizes.
            left.Children.Add(new Border { Height = 1, Background = B("HnRowLine") });
            var place = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
            var acts = new StackPanel { Orientation = Orientation.Horizontal };
            // The three photo buttons only say where photos are added; nothing is added from this
            // card.
            foreach (var l in new[] { "Paste", "Browse…", "🔎" })
            {
                var ph = Hn.BtnSmall(this, l, () => Say("Photos are added on the piece's Project Card or in the library.", false));
                ph.Margin = new Thickness(4, 0, 0, 0);
                acts.Children.Add(ph);
            }
            DockPanel.SetDock(acts, Dock.Right);
            place.Children.Add(acts);
            var sq = new Border { Width = 46, Height = 34, Margin = new Thickness(0, 0, 8, 0), BorderBrush = B("HnEdge"),
                BorderThickness = new Thickness(1), Background = B("HnShot") };
            // The thumbnail uses the first existing photo; a load failure leaves the square empty.
            var own = _photos.FirstOrDefault(File.Exists);
            if (own != null)
                try { sq.Child = new System.Windows.Controls.Image { Source = ImageCache.Get(own, 120), Stretch = Stretch.UniformToFill }; }
                catch { }
            var row = new DockPanel { LastChildFill = true };
            row.Children.Add(sq);
            // The count includes every listed photo path, whether or not its file exists.
            row.Children.Add(new TextBlock { Text = _photos.Count == 0 ? "no photo yet · its plan is its picture"
                    : _photos.Count == 1 ? "1 photo" : _photos.Count + " photos", FontSize = 11, Foreground = B("HnInk2"),
                VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxHeight = 32, TextTrimming = TextTrimming.CharacterEllipsis });
            place.Children.Add(row);
            left.Children.Add(place);

            // The project's own sizes, one per chip: the open one lit, the others switch the card — and a "＋" for a new one.
            left.Children.Add(new Border { Height = 1, Background = B("HnRowLine") });
            var strip = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            strip.Children.Add(new TextBlock { Text = "Its Sizes", FontSize = 11, Foreground = B("HnInk2"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            // One chip per size. The open size's chip is lit and has no action; any other chip
            // switches the card to its size, unless the card is dirty.
            foreach (var x in _sizes)
            {
                var xz = x;
                string t;
                // Each chip reads its own size's numbers and kind, independent of the open size's
                // _p.
                var parts = FurnCardLaw.NumbersOf(xz, _shelf, out t);
                strip.Children.Add(_f.StripChip(FurnCardLaw.StripWords(xz, t, parts, Unit), xz == z, false,
                    xz == z ? null : new Action(() =>
                    {
                        if (_dirty) { Say("Save or Close the changes first: then the other size opens.", true); return; }
                        _sizeId = xz.Id; Build();
                    })));
            }
            // The ＋ chip opens the Assembler, the same as Edit Its Shape…, so a new size is made
            // in the library.
            strip.Children.Add(_f.StripChip("＋", false, true, EditItsShape));
            left.Children.Add(strip);

            _left.Children.Add(left);
        }

        /// <summary>Open on a drawing's callout, This One: its row first (verb "Placed"), then its size.</summary>
        public void ShowThisOne(ThisOnePick.Picked picked)
        {
            try
            {
                // When For gives no group, the card stays an ordinary size card.
                _thisOne = ThisOneGroup.For(this, picked,
                    (s, bad) => Say(s, bad), () => Build());
                // The card switches to the picked size only when the first picked piece names a
                // size this card has; otherwise it stays on its current size.
                if (_thisOne != null && picked.Pieces.Count > 0
                    && !string.IsNullOrEmpty(picked.Pieces[0].SizeId)
                    && _sizes.Any(z => z.Id == picked.Pieces[0].SizeId))
                    _sizeId = picked.Pieces[0].SizeId; // the placed size opens: its row is first, then its card
                // Before load, the Loaded handler does the first build.
                if (IsLoaded) Build();
            }
            catch (Exception ex)
            {
                Fault.Note("FurnCardWindow — This One was not shown", ex);
            }
        }

        /// <summary>
        /// Parses a colour name or hex string; anything unparseable paints gray.
        /// </summary>
        private static Brush Paint(string hex) { try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); } catch { return new SolidColorBrush(Colors.Gray); } }

        private void Primary()
        {
            // The project card closes only when its save succeeds; a failed save leaves it open
            // with the error in the footer.
            if (_tier == Tier.Project)
            {
                // The project card saves its own copy and closes.
                if (SaveCopy()) { _dirty = false; Hn.CloseQuietly(this); }
                return;
            }
            // Size cards save first when dirty and go no further if the save fails.
            if (_dirty && !SaveCopy()) return;
            _dirty = false;
            // A placed card builds its row into the drawing (This One's choices made first); the size card showing a project's own
            // size gets the same button through the palette, because ▶ Place lives there.
            if (_tier == Tier.Placed && _thisOne != null)
            {
                // A placed card saves its This One choices and redraws, staying open.
                _thisOne.SaveNow();
                Build();
                return;
            }
            var z = SizeNow;
            // Placement needs both an open size and an attached handler.
            if (z == null || PlaceRequested == null)
            {
                Say("▶ Place runs from the palette: open it from Project Items.", true);
                return;
            }
            // The card closes once the request is handed over; if the handler throws, it stays
            // open and shows the error.
            try { PlaceRequested(_def, z.Id); Hn.CloseQuietly(this); }
            catch (Exception ex)
            {
                Fault.Note("FurnCardWindow — ▶ Place did not start", ex);
                Say("▶ Place did not start: " + ex.Message, true);
            }
        }

        /// <summary>Write the card's numbers and choices back onto the copy. Internal, so the furniture strip can save before it switches pieces.</summary>
        internal bool SaveCopy()
        {
            try
            {
                // Copies the record with nulls turned into "" before writing.
                var props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in _props)
                    props[kv.Key] = kv.Value ?? "";
                // The record is written before the sizes. When the size write reports failure, the
                // record has already gone, the card stays dirty, and false is returned.
                Db.SetJobItemProps(_def.Id, props);
                if (!Db.SetJobBlockSizes(_def.Id, _sizes))
                {
                    Say("The sizes were not saved on this project's copy.", true);
                    return false;
                }
                _dirty = false;
                Say("Saved on this project's own copy.", false);
                // An exception from a Saved handler is swallowed, so the save still counts as
                // done.
                if (Saved != null) { try { Saved(_def); } catch { } }
                return true;
            }
            catch (Exception ex)
            {
                Fault.Note("FurnCardWindow — the copy was not saved", ex);
                Say("Not saved: " + ex.Message, true);
                return false;
            }
        }

        /// <summary>
        /// Every number written or parsed here uses the invariant culture, so the decimal separator
        /// is always '.'.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private void Guide(string key, string label, string line)
        {
            // A later registration for the same key replaces the earlier one.
            _guideOf[key] = new[] { label, line };
        }

        // ——— One size card: the same groups as the project's, for the variant it is open on ———

        /// <summary>One line: its items side by side, each after the first spaced from the one before.</summary>
        private StackPanel Line(params UIElement[] els)
        {
            // Null items are skipped. Each item after the first that is not a TextBlock and has no
            // left margin of its own gets a 6 left margin.
            var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            foreach (var el in els)
                if (el != null)
                {
                    if (el is FrameworkElement f && sp.Children.Count > 0 && f.Margin.Left == 0
                        && !(f is TextBlock))
                        f.Margin = new Thickness(6, 0, 0, 0);
                    sp.Children.Add(el);
                }
            return sp;
        }

        /// <summary>A length cell in the project's unit, typed and shown so; the field's own glossary explains, and the write is in millimetres.</summary>
        private TextBox Len(double mm, Action<double> set)
        {
            // A length of zero or less shows an empty box. Text that ParseLength rejects changes
            // nothing; accepted text runs set and then Keep.
            return _f.Num(mm > 0 ? MadeUnits.BoxIn(mm, Unit) : "", s =>
            {
                double u; string need;
                if (FurnitureShapes.ParseLength(s, Unit, out u, out need)) { set(u); Keep(); }
            });
        }

        /// <summary>Write the open size's numbers back: the shape group's own fields, and the copy's record of the listing for the variant.</summary>
        private void Keep()
        {
            // With no size open there is nothing to write, and the card is not touched.
            var z = SizeNow;
            if (z == null) return;
            try
            {
                double th, sh;
                // Converts the kind and numbers to a spec, which also yields the thickness and
                // seat height.
                var spec = AssemblerLaw.ToSpec(_type, _p, false, out th, out sh);
                FurnitureShapes.WriteSpec(z, spec);
                // Thickness and seat height are written only when positive, with up to three
                // decimals: 45.5 gives "45.5" and 450 gives "450".
                if (th > 0) z.Thickness = th.ToString("0.###", Inv);
                if (sh > 0) z.SeatHeight = sh.ToString("0.###", Inv);
                if (_type == "grate" && _p["OD"] > 0) z.Diameter = _p["OD"].ToString("0.###", Inv);
                // An empty code in the numbers leaves the size's code as it was.
                z.Code = string.IsNullOrEmpty(_p.Code) ? z.Code : _p.Code;
            }
            catch (Exception ex) { Fault.Note("FurnCardWindow — the size's numbers were not kept", ex); }
            // The card is marked dirty even when the conversion failed and was only noted.
            Touch();
        }

        private Border Seg(string key, string[] words, Action<string> set)
        {
            // A current word that is not in the list selects the first segment. Picking a segment
            // stores its word, keeps it and rebuilds.
            var cur = _p.Pick(key);
            var i = Array.IndexOf(words, cur);
            return _f.Joined(words, i < 0 ? 0 : i, x => { _p.S[key] = words[x]; Keep(); Build(); });
        }

        private void ShapeGroup(BlockSize z)
        {
            var g = _f.NewGrid();
            var un = MadeUnits.Word();
            string who;
            if (_type == "grate")
            {
                // The group's summary, for example "round · Ø" followed by the outer size in the
                // project's unit.
                who = (_p.Pick("shape") == "Square" ? "square" : "round") + " · Ø" + MadeUnits.BoxIn(_p["OD"], Unit);
                _f.Row(g, "outer", "Outer Size", null, null,
                    Line(Len(_p["OD"], v => _p.N["OD"] = v), _f.Unit(un + " Ø")));
                Guide("outer", "Outer Size", "Ø" + MadeUnits.BoxIn(_p["OD"], Unit) + ": the grate's own size, the plan drawn from it.");
                _f.Row(g, "open", "Opening", null, null,
                    Line(Len(_p["OP"], v => _p.N["OP"] = v), _f.Unit(un + " Ø")));
                Guide("open", "Opening", "The trunk opening.");
                // The ring count is a plain number parsed with the invariant culture, not a length
                // in the project's unit.
                _f.Row(g, "rings", "Knock-Out Rings", null, null,
                    Line(_f.Num(_p["NR"].ToString("0", Inv), s =>
                    { double n; if (double.TryParse(s, NumberStyles.Float, Inv, out n)) { _p.N["NR"] = n; Keep(); } })));
                Guide("rings", "Knock-Out Rings", "Rings that open it as the trunk grows.");
                _f.Row(g, "thk", "Thickness", null, null,
                    Line(Len(_p["T"], v => _p.N["T"] = v), _f.Unit(un)));
                Guide("thk", "Thickness", "Flush with the paving.");
            }
            else if (FurnCardLaw.Seats(_type))
            {
                // Depth falls back to width when no depth is set. Editing it writes both D and W,
                // so afterwards the two agree.
                var depth = _p["D"] > 0 ? _p["D"] : _p["W"];
                who = "straight · " + MadeUnits.BoxIn(_p["L"], Unit) + " × " + MadeUnits.BoxIn(depth, Unit);
                _f.Row(g, "len", "Length × Depth", null, null,
                    Line(Len(_p["L"], v => _p.N["L"] = v), _f.Unit("×"),
                         Len(depth, v => { _p.N["D"] = v; _p.N["W"] = v; }), _f.Unit(un)));
                Guide("len", "Length × Depth", MadeUnits.BoxIn(_p["L"], Unit) + " long, " + MadeUnits.BoxIn(depth, Unit) + " deep: the plan is drawn from these, never \"no shape yet\".");
                _f.Row(g, "sh", "Seat Height", null, null,
                    Line(Len(_p["SH"], v => _p.N["SH"] = v), _f.Unit(un)));
                Guide("sh", "Seat Height", MadeUnits.BoxIn(_p["SH"], Unit) + " to the seat top.");
                if (_type == "bench")
                {
                    // Picking Backrest keeps "High" if that was set and otherwise gives "Low", so
                    // going from None to Backrest gives Low.
                    var none = _p.Pick("back") == "None" ? 1 : 0;
                    _f.Row(g, "back", "Back", null, null,
                        Line(_f.Joined(new[] { "Backrest", "None" }, none,
                                x => { _p.S["back"] = x == 1 ? "None" : _p.Pick("back") == "High" ? "High" : "Low"; Keep(); Build(); }),
                             Len(_p["BT"], v => _p.N["BT"] = v), _f.Unit(un)));
                    Guide("back", "Back", none == 0 ? "A backrest, " + MadeUnits.BoxIn(_p["BT"], Unit) + " high." : "No back.");
                    _f.Row(g, "arms", "Arms", null, null, Seg("arms", new[] { "None", "Ends", "Between Seats" }, null));
                    Guide("arms", "Arms", _p.Pick("arms") == "Between Seats" ? "Arms between the seats: people sit apart and can stand up with help." : _p.Pick("arms") == "Ends" ? "Arms at the ends." : "No arms.");
                }
            }
            else
            {
                // Other kinds show their size line read-only; it changes only through the
                // Assembler.
                who = FurnCardLaw.SizeLine(_type, _p, Unit);
                _f.Row(g, "len", "Size", null, null, Line(new TextBlock { Text = FurnCardLaw.SizeLine(_type, _p, Unit), FontSize = 12, Foreground = B("HnInk"), VerticalAlignment = VerticalAlignment.Center }, _f.Unit(un)));
                Guide("len", "Size", "Its size; Edit Its Shape… changes it in the Assembler.");
            }
            _right.Children.Add(_f.Group("Its Shape", who, g, false));
        }

        private void SeatsGroup(BlockSize z)
        {
            var g = _f.NewGrid();
            var un = MadeUnits.Word();
            var seats = FurnCardLaw.SeatsOf(_type, _p);
            // Read-only with no write action, so the seat count follows the length and the seat
            // width.
            var num = _f.Num(seats.ToString(Inv), null); num.IsReadOnly = true; num.ToolTip = "Worked out from the length and the seat width, never typed.";
            _f.Row(g, "seat", "Seats", null, null, Line(num, _f.Unit(FurnCardLaw.SeatSum(_p["L"], _p["SW"], Unit))));
            Guide("seat", "Seats", FurnCardLaw.SeatsWord(seats) + ": what the schedule counts for seating.");
            _f.Row(g, "sw", "Seat Width", null, null, Line(Len(_p["SW"], v => _p.N["SW"] = v), _f.Unit(un)));
            Guide("sw", "Seat Width", MadeUnits.BoxIn(_p["SW"], Unit) + " a person.");
            // A wheelchair space of 900 and a knee space of 600 are shown when none is set. They
            // reach the numbers only once a value is typed.
            var wc = _p["WC"] > 0 ? _p["WC"] : 900;
            var none = _p.Pick("wc") == "None" ? 1 : 0;
            _f.Row(g, "wc", "Wheelchair Space", null, null, Line(
                _f.Joined(new[] { "Beside", "None" }, none, x => { _p.S["wc"] = x == 1 ? "None" : "Beside"; Keep(); Build(); }),
                Len(wc, v => _p.N["WC"] = v), _f.Unit(un)));
            Guide("wc", "Wheelchair Space", "A " + MadeUnits.BoxIn(wc, Unit) + " space kept clear beside it, drawn when placed.");
            var clr = _p["KS"] > 0 ? _p["KS"] : 600;
            _f.Row(g, "clr", "Knee Space", null, null, Line(
                Len(clr, v => _p.N["KS"] = v), _f.Unit(un + " in front")));
            Guide("clr", "Knee Space", MadeUnits.BoxIn(clr, Unit) + " kept clear in front.");
            _right.Children.Add(_f.Group("Seats", seats + " · " + MadeUnits.BoxIn(_p["SW"], Unit) + " each", g, false));
        }

        private void FinishGroup(BlockSize z, List<KeyValuePair<string, List<string>>> parts)
        {
            var g = _f.NewGrid();
            for (int i = 0; i < parts.Count; i++)
            {
                var part = i; var h = parts[i];
                var cur = Pick(z, i, parts);
                var wp = new WrapPanel();
                // A part with no listed colours offers its current pick alone, and nothing at all
                // when that pick is empty.
                var opts = h.Value.Count > 0 ? h.Value : new List<string> { cur }.Where(x => x.Length > 0).ToList();
                foreach (var nm in opts)
                {
                    var name = nm;
                    // The chip matching the current pick is lit, ignoring case.
                    var sel = string.Equals(name, cur, StringComparison.OrdinalIgnoreCase);
                    var chip = new Border
                    {
                        Height = 20, Margin = new Thickness(0, 1, 4, 1), Padding = new Thickness(3, 0, 7, 0),
                        CornerRadius = new CornerRadius(2),
                        Background = sel ? B("HnSel") : Brushes.Transparent,
                        BorderBrush = sel ? B("HnSelEdge") : B("HnEdge"), BorderThickness = new Thickness(1),
                        Cursor = System.Windows.Input.Cursors.Hand
                    };
                    var cr = new StackPanel { Orientation = Orientation.Horizontal };
                    cr.Children.Add(new Border
                    { Width = 14, Height = 14, Margin = new Thickness(0, 0, 5, 0), Background = Paint(FurnCardLaw.SwatchHex(name)),
                      BorderBrush = B("HnEdge2"), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center });
                    cr.Children.Add(new TextBlock { Text = name, FontSize = 11.5, Foreground = sel ? B("HnSelInk") : B("HnInk"),
                        VerticalAlignment = VerticalAlignment.Center });
                    chip.Child = cr;
                    // Stores the part's choice on the size's project fields. Part 0 also becomes
                    // the size's own Finish, then the card rebuilds.
                    chip.MouseLeftButtonUp += (s, e) => { SetOwn(z, "fin" + part, name); if (part == 0) z.Finish = name; Build(); };
                    System.Windows.Automation.AutomationProperties.SetName(chip, name);
                    wp.Children.Add(chip);
                }
                if (opts.Count == 0) wp.Children.Add(_f.Unit("none listed on the Project Card"));
                _f.Row(g, "fin" + i, h.Key, null, null, wp);
                Guide("fin" + i, h.Key, (cur.Length == 0 ? "No finish yet" : cur) + ": one of the finishes this piece comes in for its " + h.Key.ToLowerInvariant() + ".");
            }
            _right.Children.Add(_f.Group("Finish", "from Finishes It Comes In", g, false));
        }

        private void FixingGroup(BlockSize z)
        {
            var g = _f.NewGrid();
            var words = new[] { "Surface Fixed", "Cast In", "Freestanding" };
            var cur = Own(z, "fix");
            // With no stored choice, the size's typed fixing decides: text containing "cast" gives
            // Cast In, else "free" gives Freestanding, else Surface Fixed; "Cast into footing"
            // gives Cast In.
            if (cur.Length == 0) cur = (z.Fixing ?? "").IndexOf("cast", StringComparison.OrdinalIgnoreCase) >= 0 ? "Cast In"
                : (z.Fixing ?? "").IndexOf("free", StringComparison.OrdinalIgnoreCase) >= 0 ? "Freestanding" : "Surface Fixed";
            // A stored word not in the list falls back to Surface Fixed.
            var i = Math.Max(0, Array.IndexOf(words, cur));
            var typed = (z.Fixing ?? "").Trim();
            _f.Row(g, "fix", "Fixing", null, null, Line(
                _f.Joined(words, i, x => { SetOwn(z, "fix", words[x]); Build(); }),
                _f.Unit(i == 0 ? (FurnCardLaw.BoltsOf(typed).Length > 0 ? FurnCardLaw.BoltsOf(typed) : "4 bolts a leg") : "")));
            Guide("fix", "Fixing", i == 0 ? "Bolted to the paving." : i == 1 ? "Cast into its footing." : "Stands free.");
            _right.Children.Add(_f.Group("Fixing", "", g, false));
        }

        private void DrawsGroup(BlockSize z, string code)
        {
            var g = _f.NewGrid();
            var block = new TextBlock { Text = ((code.Length > 0 ? code + " " : "") + FurnCardLaw.SizeName(z) + " · drawn from its numbers").Trim(), FontSize = 12, Foreground = B("HnInk"),
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 210 };
            _f.Row(g, "block", "Block", null, null, Line(block, _f.Mini("Edit Its Shape…", EditItsShape)));
            Guide("block", "Block", "The block the suite draws from the size (or the shape drawn in the Assembler).");
            var face = Face(z);
            // Picking a facing stores the word and rebuilds, so the guide and the footer follow
            // it.
            _f.Row(g, "face", "Faces", null, null, _f.Joined(new[] { "The Nearest Path", "As I Click" }, face,
                    x => { SetOwn(z, "faces", x == 1 ? "As I Click" : "The Nearest Path"); Build(); }));
            Guide("face", "Faces", face == 0 ? "Turned to face the nearest path as you place it (This One’s Turn Toward the Path)." : "Turned as you click.");
            if (FurnCardLaw.Seats(_type))
            {
                // Seating kinds alone get the clear-space toggle; a missing choice counts as
                // Drawn.
                var hide = Own(z, "clear") == "Not Drawn" ? 1 : 0;
                _f.Row(g, "clrd", "Clear Space", null, null, _f.Joined(new[] { "Drawn", "Not Drawn" }, hide,
                        x => { SetOwn(z, "clear", x == 1 ? "Not Drawn" : "Drawn"); Build(); }));
                Guide("clrd", "Clear Space", hide == 0 ? "The knee and wheelchair spaces drawn dashed." : "The clear spaces are not drawn.");
            }
            var tag = new ComboBox
            { Width = 210, Height = 22, FontSize = 12, IsEditable = false };
            // Two options, both led by the code, or by "Its code" when there is none.
            foreach (var o in new[] { (code.Length > 0 ? code : "Its code") + " · code only",
                                      (code.Length > 0 ? code : "Its code") + " · code and seats" })
                tag.Items.Add(o);
            // The index is set before the handler is attached, so showing the stored choice does
            // not mark the card dirty.
            tag.SelectedIndex = Own(z, "tag") == "seats" ? 1 : 0;
            // Changing the tag stores "seats" or "code" without a rebuild.
            tag.SelectionChanged += (s, e) => { SetOwn(z, "tag", tag.SelectedIndex == 1 ? "seats" : "code"); };
            _f.Row(g, "tag", "Tag", null, null, Line(tag,
                _f.Mini("Tag Look…", () => Say("Tag Look… is the Standard's: Print and Looks ▸ Tags.", false))));
            Guide("tag", "Tag", "Its tag reads " + (code.Length > 0 ? code : "its code") + ".");
            _right.Children.Add(_f.Group("How It Draws", code.Length > 0 ? "block " + code : "", g, false));
        }

        private void WhereGroup(BlockSize z)
        {
            var g = _f.NewGrid();
            List<JobCount.PlacedFile> where = null;
            // The drawings are read only while the group is unfolded.
            bool asked = !_f.IsFolded("Where It Is Drawn", true);
            if (asked)
            {
                try
                {
                    // Drawings are matched to this size by its key, ignoring case.
                    var key = FurnitureSizes.KeyOf(z);
                    where = JobCount.WherePlaced(_def.Name, _def.Id, vk => string.Equals(vk ?? "", key, StringComparison.OrdinalIgnoreCase));
                }
                catch (Exception ex) { Fault.Note("FurnCardWindow — where it is drawn was not read", ex); }
            }
            // The placed count is read whether the group is folded or not, so the summary always
            // has a number.
            double placed = PlacedOf(z);
            // One row per drawing, keyed "w:" plus its file, labelled with the file name without
            // extension, falling back to its path.
            if (where != null && where.Count > 0)
                foreach (var w in where)
                    _f.Row(g, "w:" + w.File, Path.GetFileNameWithoutExtension(w.File ?? w.Path ?? ""), null, null,
                        new TextBlock { Text = w.Qty.ToString("0.##", Inv), FontSize = 12, Foreground = B("HnInk"), VerticalAlignment = VerticalAlignment.Center });
            else
                _f.Row(g, "w:none", asked ? "—" : "Drawings", null, null,
                    new TextBlock { Text = placed > 0 ? placed.ToString("0.##", Inv) + " placed" : "none drawn yet",
                        FontSize = 12, Foreground = B("HnInk2"), VerticalAlignment = VerticalAlignment.Center });
            // The summary adds the drawing count only when the drawings were read; the last
            // argument is true for this group alone.
            _right.Children.Add(_f.Group("Where It Is Drawn",
                placed.ToString("0.##", Inv) + (where != null ? " · " + where.Count + (where.Count == 1 ? " drawing" : " drawings") : ""), g, true));
        }
    }
}
