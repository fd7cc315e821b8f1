/*
 * Compares the items of another project's file with this project's, shows each item as a row, and
 * lets the user tick which ones to bring in. After the window first renders, Start reads the
 * comparison rows, their pictures and this project's pictures, then builds the groups, the filter
 * chips, the headline and the pane for a first picked row. Each row's tick writes the row's Take
 * flag. Sum, Heads and ShowPick then redraw the counts, the group ticks and the pick pane from
 * those flags, not from the controls. Bring_Click asks before anything of this project is
 * overwritten, applies all rows and sets _done, after which every tick and choice is disabled and
 * the report stays. The static delegates near the bottom are the read points the window calls, and
 * reassigning one changes what every later window reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using static LandscapeSuite.Data.Db;

namespace LandscapeSuite.UI
{
    // Bring In: the items of another project's file, set against this project's. New ones come in
    // and keep their id; ones that differ take theirs and keep this project's id; the same ones
    // stay as they are
    public partial class BringInWindow : Window
    {
        /// <summary>
        /// Set true only after the rows were applied without an exception; Cancel_Click hands it on
        /// when the window ends.
        /// </summary>
        public bool Took { get; private set; }

        /// <summary>
        /// The same string is both the group's heading and its key: GroupsOf files the differing
        /// rows under it and Build compares the key against it to set GroupView.Differs, so both
        /// stay in step through this constant.
        /// </summary>
        internal const string DiffersGroup = "Differs · look before you take it";

        // This project's mark for a carried code that has no picture of its own: the light's
        // mark, or else the thumbnail of its symbol. Nothing found ⇒ null
        internal static Func<Carried, string> OurMarkRead = OurMark;

        /// <summary>
        /// Each step falls back to the next: the light's mark by the carried "id", then the carried
        /// "symbol_id", then a symbol lookup by whichever was found; a thumbnail is made only when
        /// a symbol comes back.
        /// </summary>
        private static string OurMark(Carried c)
        {
            string mk = null;
            c.F.TryGetValue("id", out var id);
            try
            {
                // Any exception from the light's mark is caught and dropped, leaving mk empty so
                // the symbol_id fallback below still gets its turn.
                if (!string.IsNullOrEmpty(id)) mk = Db.LightMarkOf(id);
            }
            catch { }
            // symbol_id is read only when the light gave no mark, so a light's own mark wins over
            // a symbol id on the same item.
            if (string.IsNullOrEmpty(mk)) c.F.TryGetValue("symbol_id", out mk);
            var sym = string.IsNullOrEmpty(mk) ? null : Db.GetCategorySymbol(mk);
            // An empty mark skips the symbol lookup entirely; a mark with no symbol also ends in
            // null, and CarryTile then draws the code without a picture of ours.
            return sym != null ? ThumbnailService.SymbolThumbCached(sym) : null;
        }

        // How many tiles fit in a strip of that width: 118 to a tile, 112 wide and 6 of margin
        internal static int StripFits(double width) => Math.Max(1, (int)Math.Floor((width + 6) / 118.0));

        // A carried item's field, trimmed; "" where it has none
        private static string Val(Carried c, string k)
            => c != null && c.F.TryGetValue(k, out var v) && v != null ? v.Trim() : "";

        /// <summary>
        /// Every size field goes through Val, so each is trimmed and "" where missing. Sort is the
        /// only parsed field: "sort" = " 3 " trims to "3" and gives 3, while "x" or a missing sort
        /// gives 0.
        /// </summary>
        private static BlockSize SizeOf(Carried c) => new BlockSize
        {
            Id = Val(c, "id"), L = Val(c, "l"), W = Val(c, "w"), Thickness = Val(c, "thickness"),
            Unit = Val(c, "unit"), Code = Val(c, "code"), SeatHeight = Val(c, "seat_height"),
            Weight = Val(c, "weight"), Materials = Val(c, "materials"), Finish = Val(c, "finish"),
            Fixing = Val(c, "fixing"), Capacity = Val(c, "capacity"), Diameter = Val(c, "diameter"),
            Shape = Val(c, "shape"), ShapeVals = Val(c, "shape_vals"), SeatSide = Val(c, "seat_side"),
            Construction = Val(c, "construction"), Label = Val(c, "label"),
            Sort = int.TryParse(Val(c, "sort"), out var s) ? s : 0,
        };

        // What a carried item's tile says: a variant by its code and size, a code by the fixture's
        // own fields, anything else by its sizes and its finish
        internal static TileWords WordsOf(Carried c, string itemName, string root, string codePattern)
        {
            // The three lines start as "", so a throw part way leaves the lines already set and
            // empty ones after them.
            var w = new TileWords();
            // Any exception in building the words is noted and swallowed, so one bad item still
            // gets a tile and the strip goes on.
            try
            {
                if (c.Kind == "variant")
                {
                    CountEngine.SplitVariantKey(Val(c, "variant_key"), out var sz, out var fin, out var pat, out var thk);
                    // A null rule falls back to the same default order CodePattern uses when this
                    // project's rule can't be read.
                    w.Code = VariantCode.Of(itemName, sz, fin, pat, thk, codePattern ?? "{ITEM}{SIZE}{FINISH}{PATTERN}{THK}");
                    // Pattern and thickness are added only when present. Pattern "Herringbone"
                    // with no thickness gives "<size words> · Herringbone", with no trailing
                    // separator.
                    w.Sub = ProjectItemsWindow.SizeWords(sz) + (string.IsNullOrEmpty(pat) ? "" : " · " + pat) + (string.IsNullOrEmpty(thk) ? "" : " · " + thk);
                    w.Meta = fin ?? "";
                }
                else if (c.Kind == "code")
                {
                    // Val is read twice here, and an item with no code shows "—" rather than an
                    // empty line.
                    w.Code = Val(c, "code").Length == 0 ? "—" : Val(c, "code");
                    // Empty fields are dropped before joining. Wattage "10W", cct "", beam "36°",
                    // ip "IP65" give "10W · 36° · IP65", never a doubled " ·  · ".
                    w.Sub = string.Join(" · ", new[] { Val(c, "wattage"), Val(c, "cct"), Val(c, "beam"), Val(c, "ip") }.Where(x => x.Length > 0).ToArray());
                    w.Meta = Val(c, "finish");
                }
                else
                {
                    var s = SizeOf(c);
                    // The root's domain picks the wording. For "soft" the sub line is the size
                    // title and the finish line stays empty; every other domain gets the list's
                    // sub line and finish line.
                    bool soft = Domain.FromRoot(root) == "soft";
                    w.Code = FurnitureList.CodeLine("", s);
                    w.Sub = soft ? FurnitureSizes.Title(s) : FurnitureList.SubLine(s);
                    w.Meta = soft ? "" : FurnitureList.FinishLine(s);
                }
            }
            catch (Exception ex) { Fault.Note("BringInWindow — a tile's words were not made", ex); }
            // This runs after the try, so a tile whose words failed still has each line passed
            // through Db.NoId with its own fallback text ("—" for the code, "" for the others).
            w.Code = Db.NoId(w.Code ?? "", "—");
            w.Sub = Db.NoId(w.Sub ?? "", "");
            w.Meta = Db.NoId(w.Meta ?? "", "");
            return w;
        }

        /// <summary>
        /// Two items differ when any shown line differs, or when any stored field differs. That way
        /// a change no tile line shows still marks the tile amber.
        /// </summary>
        private static bool Differs(Carried a, Carried b, TileWords wa, TileWords wb)
        {
            // The shown lines are checked first; a difference there answers at once without
            // walking the fields.
            if (wa.Code != wb.Code || wa.Sub != wb.Sub || wa.Meta != wb.Meta) return true;

            // every other field, named or not — a field added later is still compared
            var keys = new HashSet<string>(a.F.Keys, StringComparer.OrdinalIgnoreCase);
            // The key set is the union of both sides' keys, so a field only one side has is
            // compared too. Val reads a missing field as "", so "finish" = "Oak " on one side and
            // no finish on the other compare "Oak" against "" and differ.
            foreach (var k in b.F.Keys) keys.Add(k);
            // "sort" is left out, so two items that differ only in their order are not marked as
            // differing.
            foreach (var k in keys)
                if (!string.Equals(k, "sort", StringComparison.OrdinalIgnoreCase) && Val(a, k) != Val(b, k)) return true;
            return false;
        }

        // This project's laying pattern of that name, for a variant tile's picture; the patterns
        // are read once
        private List<PatternFact> _pats;
        /// <summary>
        /// Null until CodePattern first runs; after that it holds the rule read or the default.
        /// </summary>
        private string _codePattern;

        /// <summary>
        /// The patterns are read on the first call only. A failed read is noted and leaves an empty
        /// list, which is kept, so later calls return null without reading again.
        /// </summary>
        private PatternFact Pattern(string name)
        {
            if (_pats == null)
            {
                _pats = new List<PatternFact>();
                try
                {
                    foreach (var p in Db.GetLayingPatterns())
                        _pats.Add(new PatternFact(p.Name, p.Bond, p.BondAngle));
                }
                catch (Exception ex) { Fault.Note("BringInWindow — the laying patterns were not read", ex); }
            }
            // The name match ignores case; an empty or unknown name gives null, and the variant
            // picture is drawn without a pattern.
            return _pats.FirstOrDefault(q => string.Equals(q.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        // The rule for writing a variant's code, from this project's paper
        private string CodePattern()
        {
            // Read once per window. A throw sets the default order and keeps it. A null from
            // VariantCode.Pattern leaves the field null, so the rule is asked again on the next
            // call, and WordsOf falls back to the default for it.
            if (_codePattern == null)
            {
                try { _codePattern = VariantCode.Pattern(); }
                catch { _codePattern = "{ITEM}{SIZE}{FINISH}{PATTERN}{THK}"; }
            }
            return _codePattern;
        }

        /// <summary>
        /// Ids of the form "rowId|side" whose "+N" tile was clicked. The set is never cleared, so a
        /// strip once opened stays open when its row is picked again.
        /// </summary>
        private readonly HashSet<string> _openStrips = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Side name ("ours", "theirs", "same") to the tile panel of the current pick only. Carries
        /// clears it on every redraw; the legend and CarryTiles read it.
        /// </summary>
        private readonly Dictionary<string, StackPanel> _strips = new Dictionary<string, StackPanel>(StringComparer.Ordinal);

        /// <summary>
        /// A tile's three lines: code, sub line and finish. They start as "" and WordsOf never
        /// leaves them null.
        /// </summary>
        internal sealed class TileWords { public string Code = "", Sub = "", Meta = ""; }

        // What the picked row carries: for one that differs, ours and theirs each in a strip with
        // a line on what the colours mean; otherwise theirs alone
        private void Carries(BringRow r)
        {
            // Cleared before any early return, so a row that carries nothing leaves no strips of
            // an earlier pick behind and CarryTiles returns empty lists.
            _strips.Clear();
            var theirs = r.TheirsCarry ?? new List<Carried>();
            var ours = r.OursCarry ?? new List<Carried>();
            // Nothing on either side: no heading and no strips, and the pane goes straight on to
            // the fields below.
            if (theirs.Count == 0 && ours.Count == 0) return;
            // Any carry kind other than "variant" or "code" is counted as sizes.
            var noun = r.CarryKind == "variant" ? "variant" : r.CarryKind == "code" ? "code" : "size";
            // For a differing row the heading counts the larger side. Ours 3 and theirs 5 give
            // "What It Carries · 5 sizes", and 1 gives "1 size" with no plural.
            var n = r.Status == "different" ? Math.Max(theirs.Count, ours.Count) : theirs.Count;
            PickHost.Children.Add(new TextBlock
            {
                Text = "What It Carries · " + n + " " + noun + (n == 1 ? "" : "s"),
                FontSize = 11.5, FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = Hn.Br(this, "HnInk"), Margin = new Thickness(0, 12, 0, 4)
            });
            // A differing row gets two strips: ours compared against theirs and theirs against
            // ours. Each tile is marked from its own side, so an item only one side has shows as
            // "only ours" or "only theirs".
            if (r.Status == "different")
            {
                PickHost.Children.Add(ColumnHead("This Project · " + ours.Count));
                PickHost.Children.Add(Strip("ours", r, ours, theirs));
                PickHost.Children.Add(ColumnHead(_name + " (Theirs) · " + theirs.Count));
                PickHost.Children.Add(Strip("theirs", r, theirs, ours));
                // the colours speak once each, and only those that are drawn
                var speaks = new List<string>();
                // The legend is built after both strips exist, from the Tag each tile was given in
                // CarryTile, so amber is explained only when an amber tile is actually drawn.
                if (_strips.Values.Any(s => s.Children.OfType<Border>().Any(b => b.Tag as string == "differs")))
                    speaks.Add("Amber: it differs, the words that differ in amber.");
                // Blue is also checked against the full lists, because an item only theirs may sit
                // behind a "+N" tile and not be drawn. Grey below is decided from the lists alone.
                if (_strips.Values.Any(s => s.Children.OfType<Border>().Any(b => b.Tag as string == "theirs-only"))
                    || theirs.Any(t => !ours.Any(o => o.Key == t.Key)))
                    speaks.Add("Blue: only theirs: comes in with Take Theirs.");
                if (ours.Any(o => !theirs.Any(t => t.Key == o.Key)))
                    speaks.Add("Grey: only ours.");
                if (speaks.Count > 0)
                    PickHost.Children.Add(new TextBlock { Text = string.Join(" ", speaks.ToArray()), FontSize = 11, Foreground = Hn.Br(this, "HnInk3"), TextWrapping = System.Windows.TextWrapping.Wrap });
            }
            else if (r.Status == "identical")
            {
                // An identical row gets a single strip with nothing to compare against, so every
                // tile in it is plain.
                PickHost.Children.Add(Strip("same", r, theirs, null));
                PickHost.Children.Add(new TextBlock { Text = "the same in both", FontSize = 11, Foreground = Hn.Br(this, "HnInk3") });
            }
            else PickHost.Children.Add(Strip("theirs", r, theirs, null));
        }

        // One line of carried tiles, as many as fit the width; past that a "+N" tile, which opens
        // the whole line for as long as the window is open
        private FrameworkElement Strip(string side, BringRow r, List<Carried> list, List<Carried> other)
        {
            // Each call registers its panel under the side name, replacing the panel of an earlier
            // redraw.
            var strip = new StackPanel { Orientation = Orientation.Horizontal };
            _strips[side] = strip;
            // Before layout has given PickHost a width, 458 is assumed: (458 + 6) / 118 = 3.93, so
            // 3 tiles fit.
            int fits = StripFits(PickHost.ActualWidth > 0 ? PickHost.ActualWidth : 458);
            // The id pairs the row with the side, so opening theirs leaves ours folded.
            var id = r.Id + "|" + side;
            // When the list overflows, the "+N" tile takes the last slot. With 3 fitting and 7
            // carried, 2 tiles show and then "+5". With only 1 fitting, no tile shows, only "+N".
            // Once the id is opened, all of them show.
            int show = list.Count <= fits || _openStrips.Contains(id) ? list.Count : fits - 1;
            // The variant code rule is fetched once per strip and used for this side's words and
            // the other side's alike.
            var pat = CodePattern();
            for (int i = 0; i < show; i++)
            {
                var c = list[i];
                var w = WordsOf(c, r.Name, r.Root, pat);
                var state = "plain";
                // against the other side's item of the same key
                TileWords other_ = null;
                // Comparison happens only in a differing row that was given the other side's list;
                // otherwise every tile stays "plain".
                if (other != null && r.Status == "different")
                {
                    // Items are paired by Key; the first item of the other side with the same key
                    // is the one compared.
                    var o = other.FirstOrDefault(q => q.Key == c.Key);
                    // Any side that is not "theirs" is marked "ours-only" when the item has no
                    // partner.
                    if (o == null) state = side == "theirs" ? "theirs-only" : "ours-only";
                    else { other_ = WordsOf(o, r.Name, r.Root, pat); if (Differs(c, o, w, other_)) state = "differs"; }
                }
                // The other side's words go along so CarryTile can colour amber only the lines
                // that differ, not the whole tile.
                strip.Children.Add(CarryTile(c, w, other_, state, side, r.Root));
            }
            // Clicking "+N" records the id and redraws the whole pick pane, whose new Strip call
            // then shows every item because the id is open.
            if (show < list.Count)
                strip.Children.Add(MoreTile(list.Count - show, () => { _openStrips.Add(id); ShowPick(); }));
            // The strip scrolls sideways so an opened line wider than the pane stays reachable,
            // and it can't take keyboard focus.
            return new ScrollViewer { Content = strip, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false, Margin = new Thickness(0, 0, 0, 4) };
        }

        // One carried item as a tile: its picture, code, sub line and finish. state: "plain",
        // "differs" (amber frame, the words that differ in amber), "theirs-only", "ours-only"
        private Border CarryTile(Carried c, TileWords w, TileWords other, string state, string side, string root)
        {
            // The picture box of every tile, 102 by 62, inside the 112-wide tile that StripFits
            // counts on.
            const double iw = 102, ih = 62;
            UIElement img;
            // A variant's picture comes from its key and from this project's laying pattern of the
            // key's pattern name; with no pattern named it is labelled "no size".
            if (c.Kind == "variant")
            {
                var key = Val(c, "variant_key");
                CountEngine.SplitVariantKey(key, out var sz, out var fin, out var pat, out var thk);
                img = ProjectItemsWindow.VariantPictureOf(key, Pattern(pat), null, false, iw, ih,
                    string.IsNullOrEmpty(pat) ? "no size" : pat);
            }
            else if (c.Kind == "code")
            {
                // A code's own picture comes first. Only on the ours and same sides, and only when
                // it has none, is this project's mark looked up; theirs never takes a picture from
                // this project.
                var pic = c.Picture;
                // A failure of the mark lookup is noted and the code is drawn without a picture,
                // not skipped.
                if (side != "theirs" && string.IsNullOrEmpty(pic))
                {
                    try { pic = OurMarkRead(c); }
                    catch (Exception ex) { Fault.Note("BringInWindow — this project's mark of a code was not read", ex); }
                }
                img = ProjectItemsWindow.CodePictureOf(this, Val(c, "beam"), Val(c, "cct"), pic, iw, ih);
            }
            else
            {
                // Theirs is drawn from the carried sizes' geometry alone. Ours and same go through
                // MadeShapeView.Picture, with the same size, margin and "mm" arguments.
                img = side == "theirs"
                    ? MadeShapeView.Draw(this, MadeShapeView.MadeGeomOf(SizeOf(c)), iw, ih, 0, 12, 2, false, "mm")
                    : MadeShapeView.Picture(this, null, SizeOf(c), iw, ih, 0, 12, 2, false, "mm", true);
            }
            var amber = Hn.Br(this, "HnAmber");
            // Line-by-line amber needs both a "differs" state and the other side's words; a tile
            // without a partner never compares.
            bool cmp = state == "differs" && other != null;
            // Only the finish line is coloured here; the code and sub lines are coloured through
            // TileFace below, by the same rule.
            var meta = new TextBlock { Text = w.Meta, FontSize = 9.5, Foreground = cmp && w.Meta != other.Meta ? amber : Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = w.Meta };

            // An overlay text is set only for items one side lacks; plain and differing tiles get
            // none.
            string over = state == "theirs-only" ? "only theirs" : (state == "ours-only" ? "only ours" : null);
            // Theirs-only tiles use the selection edge brush where the others use the grey ink.
            // The code and sub lines turn amber only where they differ from the partner's.
            var t = ProjectItemsWindow.TileFace(this, img, w.Code, w.Sub, meta, over,
                state == "theirs-only" ? Hn.Br(this, "HnSelEdge") : Hn.Br(this, "HnInk3"), false, null,
                cmp && w.Code != other.Code ? amber : null, cmp && w.Sub != other.Sub ? amber : null, true, null, null);
            // The state is kept on the tile; the legend in Carries and the tests through
            // CarryTiles read it back from here.
            t.Tag = state;
            // Each marked state gets a 2-thick frame of its colour and, for the only-one-side
            // states, a tooltip; a plain tile keeps the frame TileFace gave it.
            if (state == "differs") { t.BorderBrush = amber; t.BorderThickness = new Thickness(2); }
            else if (state == "theirs-only") { t.BorderBrush = Hn.Br(this, "HnSelEdge"); t.BorderThickness = new Thickness(2); t.ToolTip = "only theirs: comes in with Take Theirs"; }
            else if (state == "ours-only") { t.BorderBrush = Hn.Br(this, "HnInk3"); t.BorderThickness = new Thickness(2); t.ToolTip = "only ours"; }
            return t;
        }

        /// <summary>
        /// It has the same 112 width and 6 right margin as a tile, so StripFits' 118 per slot holds
        /// for it too. Its Tag "more" is how CodeOfTile and OpenStripForTest tell it apart.
        /// </summary>
        private Border MoreTile(int n, Action open)
        {
            var t = new Border
            {
                Width = 112, MinHeight = 120, Margin = new Thickness(0, 0, 6, 6),
                Background = Hn.Br(this, "HnSunken"), BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand, Tag = "more", ToolTip = "Show the other " + n + " here"
            };
            t.Child = new TextBlock { Text = "+" + n, FontSize = 18, Foreground = Hn.Br(this, "HnInk2"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // The click is marked handled before opening, so it does not bubble on to other
            // handlers while the pane is being rebuilt.
            t.MouseLeftButtonUp += (s, e) => { e.Handled = true; open(); };
            return t;
        }

        // the tiles of one side's carry — the "+N" tile last
        internal List<Border> CarryTiles(string side)
            => _strips.TryGetValue(side, out var s) ? s.Children.OfType<Border>().ToList() : new List<Border>();

        // a tile's code line — the "+N" tile's own text
        internal static string CodeOfTile(Border t)
        {
            // The "+N" tile's child is its text, so this returns for instance "+5".
            if (t.Tag as string == "more") return ((TextBlock)t.Child).Text;
            // A face tile's code is taken as the first TextBlock directly in its StackPanel; a
            // tile of any other shape gives "".
            if (t.Child is StackPanel face)
            {
                var code = face.Children.OfType<TextBlock>().FirstOrDefault();
                if (code != null) return code.Text;
            }
            return "";
        }

        // scrolls the pick's pane, for tests
        internal void ScrollPickForTest(double y)
        {
            // The layout is updated at once so the new offset has taken effect before the caller
            // reads any position.
            if (PickHost.Parent is ScrollViewer sv) { sv.ScrollToVerticalOffset(y); sv.UpdateLayout(); }
        }
        internal double StripWidthForTest => PickHost.ActualWidth > 0 ? PickHost.ActualWidth : 458;

        // one side's "+N", opened as a click would
        internal void OpenStripForTest(string side)
        {
            // The event is raised on the "+N" tile itself, so the same handler as a real click
            // runs: it records the id and redraws the pick. A side with nothing hidden has no such
            // tile, and nothing happens.
            var more = CarryTiles(side).FirstOrDefault(b => b.Tag as string == "more");
            if (more != null) more.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonUpEvent });
        }

        /// <summary>
        /// Each row's CheckBox. The group tick and the Keep Ours / Take Theirs choice both set
        /// IsChecked through this map, so the row's Checked and Unchecked handlers keep Take in
        /// step.
        /// </summary>
        private readonly Dictionary<BringRow, CheckBox> _ticks = new Dictionary<BringRow, CheckBox>();
        /// <summary>
        /// Each row's border, used by Filter for visibility and by ShowPick to mark the picked row.
        /// </summary>
        private readonly Dictionary<BringRow, Border> _rowViews = new Dictionary<BringRow, Border>();
        /// <summary>
        /// Filled once in Start for every row that is not new. A missing entry means no picture of
        /// ours or a failed read, and OursOf gives null for both.
        /// </summary>
        private readonly Dictionary<BringRow, string> _ourPics = new Dictionary<BringRow, string>();

        /// <summary>
        /// One group's controls and the rows filed under it, as built by MakeGroup.
        /// </summary>
        internal sealed class GroupView
        {
            public string Name;
            public bool Differs;
            public Border Box, Head; // the group's frame, and the head the fold is clicked on
            public StackPanel Body;
            public CheckBox Tick;
            public TextBlock Count, Chevron;
            /// <summary>
            /// True while the group's body is collapsed; the head's click flips it through Fold.
            /// </summary>
            public bool Folded;
            /// <summary>
            /// Rows in the order GroupsOf filed them, which is the order of their row views in
            /// Body.
            /// </summary>
            public List<BringRow> Rows = new List<BringRow>();
        }

        /// <summary>
        /// Starts empty and becomes the read rows, or an empty list when the read gives null.
        /// </summary>
        private List<BringRow> _rows = new List<BringRow>();
        private readonly List<GroupView> _groups = new List<GroupView>();
        /// <summary>
        /// Null when there are no rows; any row may be picked, including one the filter hides.
        /// </summary>
        private BringRow _pick;
        /// <summary>
        /// True until the comparison read has ended, in success or failure. While true, typing in
        /// the find box doesn't filter, the Bring button stays disabled and Bring_Click returns.
        /// </summary>
        private bool _reading = true;
        /// <summary>
        /// Replaced by the other file's name when the comparison read gives one; the headline and
        /// the "(Theirs)" column heads use it.
        /// </summary>
        private string _name = "The other project";
        private readonly string _file;
        private string _filter = "all"; // all · new · different · identical
        /// <summary>
        /// _shown makes the comparison run only once. _done is set by a successful bring or by
        /// Cancel, and then every tick and choice stays disabled.
        /// </summary>
        private bool _shown, _done, _bulk; // _bulk: a group tick is ticking its rows, not one at a time

        /// <summary>
        /// The Bring button starts disabled and only Sum, once rows are read and some are ticked,
        /// enables it.
        /// </summary>
        public BringInWindow(string otherFile)
        {
            _file = otherFile;
            InitializeComponent();
            BringBtn.IsEnabled = false;
            ReportText.Text = "comparing…";
            PreviewKeyDown += OnKeys;
            // The work is queued at idle priority from the first ContentRendered, so the window is
            // drawn with "comparing…" before the read blocks the UI thread.
            ContentRendered += (a, b) =>
            {
                // A later ContentRendered does nothing, so the rows are never read or built twice.
                if (_shown) return;
                _shown = true;
                // the comparing runs once, after the window is on screen
                Dispatcher.BeginInvoke(new Action(Start),
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            };
        }

        /// <summary>
        /// The order matters. The rows come first. Their pictures and ours must be read before
        /// Build, because MakeRow reads both. The pick must be chosen before ShowPick, and the
        /// chips, filter and sum read the rows Build filed.
        /// </summary>
        private void Start()
        {
            // On failure the window only shows the message; no rows are built, the Bring button
            // stays disabled and _reading is cleared.
            try { _rows = AnalyzeRead(_file, out _name) ?? new List<BringRow>(); }
            catch (Exception ex)
            {
                _reading = false;
                ReportText.Text = "the comparison failed: " + ex.Message;
                FootDot.Fill = Hn.Br(this, "HnDelta");
                HeadLine.Text = "Nothing can be brought in from this file.";
                return;
            }
            // Cleared before the pictures are read, so the Sum call that follows can enable the
            // Bring button.
            _reading = false;
            // their pictures, read from the file in one go for every row
            try { PicturesRead(_file, _rows); }
            catch (Exception ex) { Fault.Note("BringInWindow — their pictures were not read", ex); }
            // ours, looked up once and kept rather than at every redraw
            foreach (var r in _rows)
                if (r.Status != "new")
                    try { _ourPics[r] = OurPictureRead(r); }
                    catch (Exception ex) { Fault.Note("BringInWindow — this project's picture of " + r.Name + " was not read", ex); }
            // All picture reads have finished, or were noted as failed, before any row view is
            // made.
            Build();
            // The first pick prefers a differing row, then a new one, then any row. With no rows
            // it is null, and the pane shows a hint.
            _pick = _rows.FirstOrDefault(r => r.Status == "different") ?? _rows.FirstOrDefault(r => r.Status == "new") ?? _rows.FirstOrDefault();
            Chips();
            Filter();
            Sum();
            ShowPick();
        }

        // this project's picture of the block: its own, or its live symbol's
        private static string OurPicture(BringRow r)
        {
            // Finds the block by the row's id; no block gives null, and the row shows their
            // picture instead.
            var d = Db.BlockJobFirst(r.Id);
            return d != null ? ProjectItemsWindow.SelfPicturePath(d, ProjectItemsWindow.LiveSymbolOf(d)) : null;
        }

        // Where each row lands: "Differs" first, then the rest by the library root they come from,
        // in the library's own order
        internal static List<KeyValuePair<string, List<BringRow>>> GroupsOf(
            List<BringRow> rows, List<Category> cats)
        {
            // Differing rows go into one group regardless of root; the rest are bucketed by root
            // with case ignored. Rows "new" with root "Hard" and "same" with root "hard" share one
            // bucket, named "Hard" after the first spelling met.
            var gs = new List<KeyValuePair<string, List<BringRow>>>();
            var diff = rows.Where(r => r.Status == "different").ToList();
            // The differs group is added only when a row differs, and it always comes first.
            if (diff.Count > 0) gs.Add(new KeyValuePair<string, List<BringRow>>(DiffersGroup, diff));
            var by = new Dictionary<string, List<BringRow>>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            foreach (var r in rows)
            {
                if (r.Status == "different") continue;
                // An empty root falls back to the root of the row's category path; if that is
                // empty too the row goes to "Other".
                var root = string.IsNullOrWhiteSpace(r.Root) ? Db.RootOfPath(r.Category) : r.Root;
                if (string.IsNullOrWhiteSpace(root)) root = "Other";
                // order keeps each root's first spelling, the same string used as the key of by,
                // so by[root] below always finds it.
                if (!by.TryGetValue(root, out var bucket)) { by[root] = bucket = new List<BringRow>(); order.Add(root); }
                bucket.Add(r);
            }
            // OrderRoots only reorders the given strings, so every root it returns has a bucket.
            foreach (var root in OrderRoots(order, cats))
                gs.Add(new KeyValuePair<string, List<BringRow>>(root, by[root]));
            return gs;
        }

        // The library's own order of roots; a root the library does not have comes after them in
        // the order of its domain, and "Other" last
        internal static List<string> OrderRoots(IEnumerable<string> roots, List<Category> cats)
        {
            // Only top-level categories with a name count as the library's roots, ordered by their
            // Sort and then by name. A null category list gives no library roots, so every root
            // falls to the domain ordering.
            var lib = (cats ?? new List<Category>()).Where(c => c != null && string.IsNullOrEmpty(c.ParentId) && !string.IsNullOrEmpty(c.Name))
                .OrderBy(c => c.Sort).ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .Select(c => c.Name).ToList();
            // Roots outside the library are ranked by their domain's place in this list.
            var doms = new[] { "soft", "hard", "light", "furn" };
            Func<string, int> idx = n =>
            {
                int k = lib.FindIndex(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase));
                if (k >= 0) return k;
                if (string.Equals(n, "Other", StringComparison.OrdinalIgnoreCase)) return 10000;
                // Library roots rank 0 and up, roots outside the library 1000 plus the domain's
                // index, and "Other" 10000. A domain not in the list gives IndexOf -1, so 999,
                // placing such a root before soft (1000). Equal ranks are broken by name, ignoring
                // case.
                return 1000 + Array.IndexOf(doms, Domain.FromRoot(n));
            };
            return roots.OrderBy(idx).ThenBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private void Build()
        {
            // Everything is rebuilt from scratch: group views, ticks and row views are cleared
            // together so no map keeps a control that is no longer shown.
            Host.Children.Clear();
            _groups.Clear();
            _ticks.Clear();
            _rowViews.Clear();
            List<Category> cats = null;
            // With the categories unreadable, cats stays null and the groups are ordered by domain
            // and name alone.
            try { cats = CategoriesRead(); }
            catch (Exception ex) { Fault.Note("BringInWindow — the library's shelves were not read; the groups take the libraries' order", ex); }
            foreach (var kw in GroupsOf(_rows, cats))
            {
                var g = new GroupView { Name = kw.Key, Differs = kw.Key == DiffersGroup, Rows = kw.Value };
                MakeGroup(g);
                foreach (var r in g.Rows) g.Body.Children.Add(MakeRow(r));
                _groups.Add(g);
                Host.Children.Add(g.Box);
            }
            // The "Nothing matches." line is added after the groups and starts collapsed; Filter
            // decides when it shows.
            _nothing = new TextBlock { Text = "Nothing matches.", FontSize = 11, Foreground = Hn.Br(this, "HnInk3"), Margin = new Thickness(8, 8, 8, 8), Visibility = Visibility.Collapsed };
            Host.Children.Add(_nothing);
        }

        private TextBlock _nothing;

        // Tick a group: every shown row in it that has anything to decide (the same ones are out
        // of it). All of them ticked already ⇒ all are unticked; otherwise all are ticked
        private void TickGroup(GroupView g)
        {
            // After a bring or cancel a group tick changes nothing.
            if (_done) return;
            // Identical rows are left out, and so are rows the filter or find box hides, so
            // ticking a group never changes a row the user can't see.
            var moving = g.Rows.Where(r => r.Status != "identical" && Shown(r)).ToList();
            // The group flips as one. With 3 rows to move and 2 ticked, all 3 get ticked; with all
            // 3 ticked, all 3 get unticked. With none to move, All is true, so on is false and
            // nothing changes.
            bool on = !moving.All(r => r.Take);
            // While _bulk is set, each row's handler updates Take but skips its own Sum and pick
            // redraw; finally clears it even when a handler throws.
            _bulk = true;
            try { foreach (var r in moving) if (_ticks.TryGetValue(r, out var c)) c.IsChecked = on; }
            finally { _bulk = false; }
            // One Sum for the whole group. Through Heads it also resets the group's own CheckBox,
            // which its click may have toggled, to match its rows.
            Sum();
            // The pick pane is redrawn only when the picked row was among those changed, so its
            // text and choice match its tick.
            if (_pick != null && moving.Contains(_pick)) ShowPick();
        }

        // A frame round the group, its head the fold's handle, with the group's tick and count
        private void MakeGroup(GroupView g)
        {
            // The chevron, the tick and the count are docked, and the name, added last, fills what
            // is left and is trimmed with an ellipsis.
            var head = new DockPanel { LastChildFill = true, Height = 24 };
            g.Chevron = new TextBlock { Text = "▼", FontSize = 9, Width = 13, Foreground = Hn.Br(this, "HnInk2"), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(g.Chevron, Dock.Left);
            head.Children.Add(g.Chevron);
            // A click never cycles the box to the mixed state; Heads sets it to null when only
            // some of the group's rows are ticked.
            g.Tick = new CheckBox { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 6, 0), IsThreeState = false };
            g.Tick.ToolTip = g.Differs
                ? "Ticked: every one here takes theirs (each keeps this project's id). Unticked: this project keeps its own."
                : "Ticked: every one here comes in. Unticked: none of them.";
            // The box's click goes to TickGroup, which decides from the rows, not from the box's
            // new state, whether to tick or untick.
            g.Tick.Click += (a, b) => TickGroup(g);
            var tickCage = new Border { Child = g.Tick, Cursor = Cursors.Arrow, VerticalAlignment = VerticalAlignment.Center };
            tickCage.MouseLeftButtonUp += (s, e) => { e.Handled = true; }; // ticking isn't a fold
            DockPanel.SetDock(tickCage, Dock.Left);
            head.Children.Add(tickCage);
            // The count of the differs group is amber, like its rows' chips.
            g.Count = new TextBlock { FontSize = 11, Foreground = Hn.Br(this, g.Differs ? "HnAmber" : "HnInk3"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            DockPanel.SetDock(g.Count, Dock.Right);
            head.Children.Add(g.Count);
            var label = new TextBlock { Text = g.Name, FontSize = 11.5, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            head.Children.Add(label);
            g.Head = new Border
            {
                Background = Hn.Br(this, "HnHeader"), BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(8, 0, 8, 0), Cursor = System.Windows.Input.Cursors.Hand, Child = head
            };
            // Any left click on the head that the tick's cage did not handle folds or unfolds the
            // group.
            g.Head.MouseLeftButtonUp += (a, b) => Fold(g, !g.Folded);
            g.Body = new StackPanel();
            // The frame holds the head above the body, so folding collapses only the body and the
            // head stays clickable.
            g.Box = new Border
            {
                Background = Hn.Br(this, "HnPanel"), BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 8), Child = new StackPanel { Children = { g.Head, g.Body } }
            };
        }

        /// <summary>
        /// The head's bottom line is dropped when folded, so a folded group doesn't show a line
        /// between its head and the frame's edge.
        /// </summary>
        private void Fold(GroupView g, bool shut)
        {
            g.Folded = shut;
            g.Body.Visibility = shut ? Visibility.Collapsed : Visibility.Visible;
            g.Chevron.Text = shut ? "▶" : "▼";
            g.Head.BorderThickness = new Thickness(0, 0, 0, shut ? 0 : 1);
        }

        // A row: tick, picture, the names and the state chip
        private Border MakeRow(BringRow r)
        {
            // Four columns: tick 26, picture 44, names filling the rest, and the state chip as
            // wide as it needs.
            var g = new Grid { Height = 44 };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });  // tick
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });  // picture
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // names
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });      // state chip

            // An identical row is never ticked and its tick is disabled, with the tooltip still
            // shown on the disabled box; the rows to move start from the Take the comparison gave
            // them.
            var tick = new CheckBox { IsChecked = r.Status != "identical" && r.Take, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            if (r.Status == "identical")
            {
                tick.IsEnabled = false;
                tick.ToolTip = "The same in both: nothing to bring.";
                ToolTipService.SetShowOnDisabled(tick, true);
            }
            else tick.ToolTip = r.Status == "new"
                ? "Ticked: it comes in and keeps their id. Unticked: it stays out."
                : "Ticked: takes theirs, keeps this project's id. Unticked: this project keeps its own.";
            // A local copy for the handlers below.
            var row = r;
            // Take is written before Ticked runs, so the Sum and pick redraw it may trigger read
            // the new value. The group tick and the choice in the pick pane reach Take through
            // these same two handlers.
            tick.Checked += (a, b) => { row.Take = true; Ticked(row); };
            tick.Unchecked += (a, b) => { row.Take = false; Ticked(row); };
            _ticks[r] = tick;
            g.Children.Add(tick);

            // this project's picture, or theirs where this project has none
            var ours = r.Status == "new" ? null : OursOf(r);
            string theirs = r.TheirPicture;
            // This project's picture when there is one, else theirs; a new row always shows
            // theirs.
            var pics = Picture(ours ?? theirs, 36, 36, null);
            pics.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            Grid.SetColumn(pics, 1);
            g.Children.Add(pics);

            var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
            texts.Children.Add(new TextBlock { Text = r.Name, FontSize = 11.5, Foreground = Hn.Br(this, "HnInk"), TextTrimming = TextTrimming.CharacterEllipsis });
            texts.Children.Add(SubLine(r, 10.5));
            // The tooltip gives the full name, the shelf and the ident on separate lines; the
            // ident line is left out when empty.
            texts.ToolTip = r.Name + "\n" + Shelf(r) + (string.IsNullOrEmpty(r.Ident) ? "" : "\n" + r.Ident);
            Grid.SetColumn(texts, 2);
            g.Children.Add(texts);

            var chip = StateChip(r.Status);
            chip.Margin = new Thickness(0, 0, 8, 0);
            Grid.SetColumn(chip, 3);
            g.Children.Add(chip);

            var b = new Border
            {
                Child = g, Background = System.Windows.Media.Brushes.Transparent,
                BorderBrush = Hn.Br(this, "HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1), Cursor = Cursors.Hand
            };
            // A click inside the tick is the CheckBox's own, so the row is picked only for clicks
            // elsewhere on it.
            b.MouseLeftButtonUp += (s, e) => { if (!IsInTick(e.OriginalSource as DependencyObject)) Pick(row); };
            _rowViews[r] = b;
            return b;
        }

        // A click in the tick is the CheckBox's, so the row does not take it again as a pick. The
        // walk goes up the visual tree, and the logical one for what is not a visual; reaching the
        // row's own border first means it was not in the tick
        private static bool IsInTick(DependencyObject d)
        {
            // The walk ends at the first CheckBox (in the tick), at the first Border whose child
            // is a Grid, as the row's own border is, or at the tree's top.
            while (d != null)
            {
                if (d is CheckBox) return true;
                if (d is Border br && br.Child is Grid) return false;
                // Content such as a Run is not a visual, so its parent is taken from the logical
                // tree.
                d = d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                    : System.Windows.LogicalTreeHelper.GetParent(d);
            }
            return false;
        }

        private string OursOf(BringRow r)
        {
            return _ourPics.TryGetValue(r, out var p) ? p : null;
        }

        /// <summary>
        /// "Hard / Paving" becomes "Hard ▸ Paving"; a null category gives "".
        /// </summary>
        internal static string Shelf(BringRow r) => (r.Category ?? "").Replace(" / ", " ▸ ");

        /// <summary>
        /// The shelf in light ink, and after it the ident in monospace behind a separator, only
        /// when the row has one.
        /// </summary>
        private TextBlock SubLine(BringRow r, double size)
        {
            var tb = new TextBlock { FontSize = size, TextTrimming = TextTrimming.CharacterEllipsis };
            tb.Inlines.Add(new Run(Shelf(r)) { Foreground = Hn.Br(this, "HnInk3") });
            if (!string.IsNullOrEmpty(r.Ident))
            {
                tb.Inlines.Add(new Run("  ·  ") { Foreground = Hn.Br(this, "HnInk3") });
                tb.Inlines.Add(new Run(r.Ident) { Foreground = Hn.Br(this, "HnInk2"), FontFamily = new System.Windows.Media.FontFamily("Consolas") });
            }
            return tb;
        }

        private Border StateChip(string status)
        {
            // Any status other than "new" or "different" is shown as "Same" in grey.
            var word = status == "new" ? "New" : status == "different" ? "Differs" : "Same";
            var col = status == "new" ? Hn.Br(this, "HnOk") : status == "different" ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnInk3");
            return new Border
            {
                Height = 18,
                MinWidth = 54,
                Padding = new Thickness(7, 0, 7, 0),
                CornerRadius = new CornerRadius(2),
                Background = Hn.Br(this, "HnSunken"),
                BorderBrush = col,
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = word, FontSize = 10.5, Foreground = col, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
        }

        /// <summary>
        /// The cell keeps its given size and clips to it. A missing path, a missing file or a
        /// failed read all leave it without an image, and the none text is shown when one is given.
        /// </summary>
        private FrameworkElement Picture(string path, double w, double h, string none)
        {
            var cell = new Grid { Width = w, Height = h, Background = Hn.Br(this, "HnSunken"), ClipToBounds = true };
            cell.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(27, 30, 28));
            System.Windows.Media.ImageSource src = null;
            // A cell wider than 100 asks the cache for a 360 image, a smaller one for 96: the
            // 200-wide pick pictures get 360, the 36-wide row pictures 96.
            try { if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path)) src = ImageCache.Get(path, w > 100 ? 360 : 96); }
            catch (Exception ex) { Fault.Note("BringInWindow — a picture was not read", ex); }
            if (src != null)
            {
                cell.Children.Add(new Image { Source = src, Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(w > 100 ? 8 : 2) });
                return cell;
            }
            if (!string.IsNullOrEmpty(none))
                cell.Children.Add(new TextBlock { Text = none, FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"), TextWrapping = System.Windows.TextWrapping.Wrap, TextAlignment = TextAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8) });
            return cell;
        }

        /// <summary>
        /// During a group tick each row's change waits for the single Sum at the end. The pick is
        /// redrawn only when its own tick changed, so the "why" line and the Keep / Take choice
        /// follow it.
        /// </summary>
        private void Ticked(BringRow r)
        {
            if (_bulk) return;
            Sum();
            if (ReferenceEquals(r, _pick)) ShowPick();
        }

        // ---- the filter row ---------------------------------------------------------------------

        private void Chips()
        {
            // Each chip shows its count over all rows, ignoring the find box. A click sets the
            // filter, rebuilds the chips so the current one is marked, and refilters.
            ChipBar.Children.Clear();
            foreach (var c in new[] {
                new[] { "all", "All " + _rows.Count },
                new[] { "new", "New " + _rows.Count(r => r.Status == "new") },
                new[] { "different", "Differs " + _rows.Count(r => r.Status == "different") },
                new[] { "identical", "Same " + _rows.Count(r => r.Status == "identical") } })
            {
                var key = c[0];
                ChipBar.Children.Add(Hn.Pill(this, c[1], _filter == key, () => { _filter = key; Chips(); Filter(); }));
            }
        }

        /// <summary>
        /// Reads the text of every Button in the chip bar, in order, for instance "All 12", "New
        /// 4".
        /// </summary>
        internal List<string> ChipWords() =>
            ChipBar.Children.OfType<Button>().Select(b => b.Content as string).ToList();

        // ---- find -----------------------------------------------------------------------------

        private string FindText() => (FindBox.Text ?? "").Trim();

        private void Find_Changed(object sender, TextChangedEventArgs e)
        {
            // The hint shows only while the box is truly empty; spaces alone hide it even though
            // FindText trims them away.
            FindHint.Visibility = (FindBox.Text ?? "").Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Until the comparison read has ended there are no rows to filter.
            if (!_reading) Filter();
        }

        // Esc in the find box clears what is typed there
        private void OnKeys(object sender, KeyEventArgs e)
        {
            // Esc is handled only when the find box has focus and text; otherwise it is left for
            // the window.
            if (e.Key == Key.Escape && FindBox.IsKeyboardFocusWithin && (FindBox.Text ?? "").Length > 0)
            { FindBox.Text = ""; e.Handled = true; }
        }

        // ---- finding --------------------------------------------------------------------------

        private bool Shown(BringRow r)
        {
            // The status filter goes first, then the trimmed find text, matched ignoring case in
            // the name or the ident: "oak" shows "Oak Bench" and a row whose ident holds "OAK". An
            // empty find text shows every row of the status.
            if (_filter != "all" && r.Status != _filter) return false;
            var f = FindText();
            if (f.Length == 0) return true;
            return (r.Name ?? "").IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0
                || (r.Ident ?? "").IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Rows are shown or hidden, a group is hidden when none of its rows shows, and the counts
        /// are redrawn through Heads.
        /// </summary>
        private void Filter()
        {
            int visible = 0;
            foreach (var g in _groups)
            {
                int n = 0;
                foreach (var r in g.Rows)
                {
                    bool si = Shown(r);
                    if (_rowViews.TryGetValue(r, out var v)) v.Visibility = si ? Visibility.Visible : Visibility.Collapsed;
                    if (si) n++;
                }
                g.Box.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
                visible += n;
            }
            // "Nothing matches." appears only when there are rows but none passes; an empty
            // comparison shows its own hint in the pick pane instead.
            if (_nothing != null) _nothing.Visibility = visible == 0 && _rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            Heads();
        }

        private void Heads()
        {
            foreach (var g in _groups)
            {
                // Counts go by the shown rows, so the group's head and its tick speak of what the
                // user can see.
                var shown = g.Rows.Where(Shown).ToList();
                var changing = shown.Where(r => r.Status != "identical").ToList();
                int take = changing.Count(r => r.Take);
                string word = shown.Count + " item" + (shown.Count == 1 ? "" : "s");
                // A group of 5 with 3 shown reads "3 of 5". With all 4 shown it reads "4 items".
                if (shown.Count != g.Rows.Count) word = shown.Count + " of " + g.Rows.Count;
                // The ticked count is added only when some shown rows to move are unticked: 2
                // movable with 1 ticked gives "3 of 5 · 1 ticked", and all ticked adds nothing.
                if (changing.Count > 0 && take != changing.Count) word += " · " + take + " ticked";
                g.Count.Text = word;
                // a group's tick has something to do only where there is something that moves
                g.Tick.IsEnabled = !_done && changing.Count > 0;
                // All movable rows ticked gives true, none gives false, some give null (the mixed
                // box); a group with nothing to move shows unticked.
                g.Tick.IsChecked = changing.Count == 0 ? false : (bool?)(take == changing.Count ? true : take == 0 ? false : (bool?)null);
            }
        }

        // ---- the pick -------------------------------------------------------------------------

        internal List<GroupView> Groups => _groups;
        internal BringRow Picked => _pick;

        /// <summary>
        /// Goes through the same Pick a row click uses.
        /// </summary>
        internal void PickForTest(BringRow r) => Pick(r);

        /// <summary>
        /// Any row can be picked, including one the filter hides.
        /// </summary>
        private void Pick(BringRow r)
        {
            _pick = r;
            ShowPick();
        }

        // ---- tests reach the filter and what it shows, not the controls ------------------------
        internal void FilterForTest(string key) { _filter = key; Chips(); Filter(); }
        internal bool ShownForTest(BringRow r) => _rowViews.TryGetValue(r, out var v) && v.Visibility == Visibility.Visible;
        internal CheckBox TickOf(BringRow r) => _ticks.TryGetValue(r, out var c) ? c : null;

        // The picked row beside this project's: both pictures, what each carries, and for one that
        // differs the fields that differ and the choice between Keep Ours and Take Theirs
        private void ShowPick()
        {
            foreach (var kv in _rowViews)
            {
                // Only the picked row gets the selection background; every other row is reset, so
                // an earlier pick loses its mark.
                bool on = ReferenceEquals(kv.Key, _pick);
                kv.Value.Background = on ? Hn.Br(this, "HnSel") : System.Windows.Media.Brushes.Transparent;
            }
            // The actions bar is hidden on every redraw, and only a differing row shows it again
            // below.
            PickHost.Children.Clear();
            PickActsHost.Children.Clear();
            PickActs.Visibility = Visibility.Collapsed;
            var r = _pick;
            if (r == null)
            {
                // The hint tells an empty comparison apart from one where nothing is picked.
                PickHost.Children.Add(Hn.Hint(this, _rows.Count == 0 ? "The other project has no items." : "Pick a row to see it beside this project's."));
                return;
            }

            PickHost.Children.Add(new TextBlock { Text = r.Name, FontSize = 14, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk"), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = r.Name });
            var shelf = SubLine(r, 11);
            shelf.Margin = new Thickness(0, 2, 0, 0);
            shelf.TextWrapping = System.Windows.TextWrapping.Wrap;
            PickHost.Children.Add(shelf);

            // A differing row with 2 facts reads "Differs in 2 fields: ticked, it takes theirs and
            // keeps this project's id." and follows its Take, which is why the pane is redrawn
            // when its tick changes.
            string why = r.Status == "new"
                ? "New to this project: it comes in and keeps their id."
                : r.Status == "different" ? "Differs in " + r.Facts.Count + " field" + (r.Facts.Count == 1 ? "" : "s") + (r.Take ? ": ticked, it takes theirs and keeps this project's id." : ": unticked, this project keeps its own.")
                : "The same in both: nothing to bring.";
            PickHost.Children.Add(new TextBlock { Text = why, FontSize = 11, Foreground = Hn.Br(this, r.Status == "different" ? "HnAmber" : "HnInk3"), TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 8) });

            var pics = new Grid();
            pics.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pics.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            pics.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pics.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            pics.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            var oh = ColumnHead("This Project");
            pics.Children.Add(oh);
            var th = ColumnHead(_name + " (Theirs)");
            Grid.SetColumn(th, 2);
            pics.Children.Add(th);
            // A new row has nothing of ours, so no picture is looked up and the cell says "Not on
            // this project".
            var op = Picture(r.Status == "new" ? (string)null : OursOf(r), 200, 140, r.Status == "new" ? "Not on this project" : "No picture");
            // The size given only sets the cache size (360 here) and the margin; Width is then
            // cleared so the picture stretches to its column.
            op.Width = double.NaN;
            op.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            Grid.SetRow(op, 1);
            pics.Children.Add(op);
            var tp = Picture(r.TheirPicture, 200, 140, "No picture");
            tp.Width = double.NaN;
            tp.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            // Theirs is framed in amber only for a differing row; any other row places the picture
            // in the same cell unframed.
            if (r.Status == "different")
            {
                // theirs framed in amber where the two differ
                var frame = new Border { BorderBrush = Hn.Br(this, "HnAmber"), BorderThickness = new Thickness(1), Child = tp };
                Grid.SetRow(frame, 1);
                Grid.SetColumn(frame, 2);
                pics.Children.Add(frame);
            }
            else { Grid.SetRow(tp, 1); Grid.SetColumn(tp, 2); pics.Children.Add(tp); }
            PickHost.Children.Add(pics);

            // The carried items go after the two pictures and before the fields and actions.
            Carries(r);

            if (r.Status == "different")
            {
                // the fields that differ, this project's beside theirs
                PickHost.Children.Add(FieldTable(r));
                PickHost.Children.Add(new TextBlock { Text = "Every other field: the same.", FontSize = 11, Foreground = Hn.Br(this, "HnInk3"), Margin = new Thickness(0, 6, 0, 0) });
                bool take = r.Take;
                // The choice starts at Take Theirs when the row is ticked. A choice sets the row's
                // tick, whose handler updates Take, the counts and this pane, so the choice is
                // rebuilt from the new state.
                var seg = Hn.Seg(this, new[] { "Keep Ours", "Take Theirs" }, take ? 1 : 0,
                    i => { if (_ticks.TryGetValue(r, out var c)) c.IsChecked = i == 1; }); // → the tick's event: r.Take, the count
                // After a bring or cancel the choice is still shown but disabled.
                seg.IsEnabled = !_done;
                PickActsHost.Children.Add(seg);
                PickActsHost.Children.Add(new TextBlock { Text = "Keep Ours unticks it: this project keeps its own. Take Theirs ticks it: theirs comes in and keeps this project's id.", FontSize = 11, Foreground = Hn.Br(this, "HnInk3"), TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new Thickness(6, 4, 6, 0) });
                PickActs.Visibility = Visibility.Visible;
            }
            else if (r.Status == "new")
            {
                // A new row lists their fields, when it has any, as name and value pairs.
                if (r.TheirFacts != null && r.TheirFacts.Count > 0)
                {
                    var t = Hn.Table(this, 130);
                    // Each name and value is passed through Db.NoId with its own fallback text.
                    foreach (var f in r.TheirFacts) Hn.Row(this, t, Db.NoId(f[0], "Its Id"), Db.NoId(f[1], "one of theirs"));
                    t.Margin = new Thickness(0, 10, 0, 0);
                    PickHost.Children.Add(t);
                }
                PickHost.Children.Add(new TextBlock { Text = "Comes in, keeps their id.", FontSize = 11, Foreground = Hn.Br(this, "HnOk"), Margin = new Thickness(0, 6, 0, 0) });
            }
            else
            {
                PickHost.Children.Add(new TextBlock { Text = "Every field: the same. Nothing to bring.", FontSize = 11, Foreground = Hn.Br(this, "HnInk3"), Margin = new Thickness(0, 10, 0, 0) });
            }
        }

        private TextBlock ColumnHead(string text)
        {
            return new TextBlock { Text = text, FontSize = 10.5, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk2"), Margin = new Thickness(0, 0, 0, 4), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = text };
        }

        private Border FieldTable(BringRow r)
        {
            // A field column 130 wide and two equal columns, ours and theirs.
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            int r0 = 0;
            // Each call adds one grid row of three cells and moves r0 on, so the header row is row
            // 0 and the facts follow in order.
            Action<string, string, string, bool> cell = (k, a, b, head) =>
            {
                g.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
                var texts = new[]
                {
                    new TextBlock { Text = k, Foreground = Hn.Br(this, head ? "HnInk3" : "HnInk2") },
                    new TextBlock { Text = a, Foreground = Hn.Br(this, head ? "HnInk3" : "HnInk") },
                    new TextBlock { Text = b, Foreground = Hn.Br(this, head ? "HnInk3" : "HnAmber") }
                };
                for (int i = 0; i < 3; i++)
                {
                    var t = texts[i];
                    t.FontSize = head ? 10.5 : 11.5;
                    t.TextWrapping = System.Windows.TextWrapping.Wrap;
                    t.Margin = new Thickness(i == 0 ? 6 : 4, 3, 4, 3);
                    if (head) t.FontWeight = System.Windows.FontWeights.SemiBold;
                    var cellB = new Border
                    {
                        Child = t, BorderBrush = Hn.Br(this, "HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1),
                        Background = i == 0 ? Hn.Br(this, "HnKeyCell") : System.Windows.Media.Brushes.Transparent
                    };
                    Grid.SetRow(cellB, r0);
                    Grid.SetColumn(cellB, i);
                    g.Children.Add(cellB);
                }
                r0++;
            };
            // The header row in grey and semi-bold; fact rows use larger text, with theirs in
            // amber.
            cell("Field", "This Project", "Theirs", true);
            // Each fact is read as field, ours, theirs: f[0] goes through Guides.Title before the
            // fallback, f[1] and f[2] straight to the fallback.
            foreach (var f in r.Facts) cell(Db.NoId(Guides.Title(f[0]), "Its Id"), Db.NoId(f[1], "this project's one"), Db.NoId(f[2], "a different one"), false);
            return new Border
            {
                Child = g, Background = Hn.Br(this, "HnSunken"), BorderBrush = Hn.Br(this, "HnEdge"),
                BorderThickness = new Thickness(1), Margin = new Thickness(0, 10, 0, 0)
            };
        }

        // ---- summary and actions --------------------------------------------------------------

        private void Sum()
        {
            // All counts are over every row, not just the shown ones, so the headline and footer
            // ignore the filter.
            int nNew = _rows.Count(r => r.Status == "new");
            int nDiff = _rows.Count(r => r.Status == "different");
            int nSame = _rows.Count(r => r.Status == "identical");
            int takeNew = _rows.Count(r => r.Status == "new" && r.Take);
            int takeDiff = _rows.Count(r => r.Status == "different" && r.Take);
            // Six rows with 2 new, 1 differing and 3 the same read "<name> has 6 items: 2 new to
            // this project, 1 differs, 3 the same.", and two differing would read "2 differ".
            if (_rows.Count == 0) HeadLine.Text = _name + " has no items.";
            else HeadLine.Text = _name + " has " + _rows.Count + " item" + (_rows.Count == 1 ? "" : "s") + ": " + nNew + " new to this project, " + nDiff + " differ" + (nDiff == 1 ? "s" : "") + ", " + nSame + " the same.";
            // Heads runs before the check below, so the group counts still follow the ticks after
            // a bring.
            Heads();

            if (_done) return; // once brought in, the report stays
            int take = takeNew + takeDiff;
            // The button names the total of new and differing rows ticked: 0 gives "Nothing
            // Ticked", 3 gives "Bring In 3 Items".
            BringBtn.Content = take == 0 ? "Nothing Ticked" : "Bring In " + take + " Item" + (take == 1 ? "" : "s");
            // While the comparison is still read, or with nothing ticked, the button stays
            // disabled.
            BringBtn.IsEnabled = !_reading && take > 0;
            // With 2 new and 1 of 3 differing ticked this reads "3 ticked: 2 new · 1 of 3 that
            // differ".
            ReportText.Text = take == 0 ? "Tick what you want to bring in"
                : take + " ticked: " + takeNew + " new · " + takeDiff + " of " + nDiff + " that differ" + (nDiff == 1 ? "s" : "");
            // The dot turns amber as soon as any ticked row would replace something of this
            // project's.
            FootDot.Fill = takeDiff > 0 ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnOk");
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Marked done first, so no later Sum or group tick acts while the window closes; Took
            // is true only if a bring had succeeded.
            _done = true;
            Hn.EndDialog(this, Took);
        }

        /// <summary>
        /// The other project's name comes back through the out parameter alongside the rows.
        /// </summary>
        internal delegate List<BringRow> AnalyzeFn(string file, out string otherName);
        /// <summary>
        /// These defaults are static, so they are shared by every window; replacing one changes
        /// what later windows read.
        /// </summary>
        internal static AnalyzeFn AnalyzeRead = Db.BringInAnalyze;
        internal static Action<string, List<BringRow>> PicturesRead = (f, rows) => Db.BringInPictures(f, rows);
        internal static Func<BringRow, string> OurPictureRead = OurPicture;
        internal static Func<List<Category>> CategoriesRead = Db.GetCategoriesFlat;

        private void Bring_Click(object sender, RoutedEventArgs e)
        {
            if (_done || _reading) return;
            // Only ticked differing rows replace something of this project's, so only they lead to
            // the question; new rows come in without asking.
            var theirs = _rows.Where(r => r.Take && r.Status == "different").ToList();
            if (theirs.Count > 0)
            {
                var ask = new AskWindow(this, "Take Theirs?", "Each keeps this project's id; what is placed stays valid.", "Take Theirs for " + theirs.Count);
                ask.Para("This project's copy of *" + string.Join(", ", theirs.Select(r => r.Name).ToArray()) + "* becomes " + _name + "'s (its fields, photos and sizes).");
                ask.Danger();
                // Closing or declining the question returns before anything is applied, and every
                // tick stays as it was.
                if (!ask.ShowDialog().GetValueOrDefault()) return;
            }
            string report;
            // Every row goes along, ticked or not. A failure leaves _done false and the ticks
            // enabled, so the user can change them and try again.
            try { report = Db.BringInApply(_file, _rows); }
            catch (Exception ex)
            {
                // The exception's message is shown where the report would go, and the dot turns
                // red.
                ReportText.Text = "nothing was brought in — " + ex.Message;
                FootDot.Fill = Hn.Br(this, "HnDelta");
                return;
            }
            // Only a bring that returned a report counts as taken.
            Took = true;
            _done = true;
            // The row ticks are disabled here; Heads disables the group ticks and ShowPick
            // disables the choice, both reading _done.
            foreach (var kv in _ticks) kv.Value.IsEnabled = false;
            Heads();
            ShowPick();
            // the outcome, where the question was — then Cancel reads "Close"
            ReportText.Text = report;
            ReportText.ToolTip = report;
            FootDot.Fill = Hn.Br(this, "HnOk");
            BringBtn.IsEnabled = false;
            // Sum returns early from now on, so this label and the report are not overwritten by
            // later counts.
            BringBtn.Content = "Brought In";
            LeaveBtn.Content = "Close";
        }
    }
}
