/*
 * Builds a two-column WPF card for a hardscape item out of the public fields and delegates its
 * owner fills in before a build. BuildRight lays out the groups (or the one group behind Door). As
 * it does, it records a guide line for each row key in _guideOf and hooks the frame's OnLight.
 * BuildLeft makes the view pills, the picture box, the guide line, the photos and the shelf.
 * Pointing at a row then redraws the picture and the guide from that shared state. Edits go
 * through Set, which writes Props and calls Touched. Clicks that change the layout also call
 * Again, which hands the reflow to the owner's Rebuild.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The hardscape card's own body, the sibling of <see cref="FurnCardBody"/> for slabs,
    /// setts and the like: on the left the views (Photo, Plan, Section, Hatch) over the
    /// picture that follows the row you point at, its photos and its shelf; on the right
    /// what it is, its colours, the finishes it comes in, the sizes a project starts with
    /// and its install notes. A door opens one group on its own, with a way back. The
    /// variant card (Ledger) builds its own rows and uses only the left column and its
    /// guide lines.
    /// </summary>
    internal sealed class HardCardBody
    {
        /// <summary>
        /// The owner element, used to resolve named brushes and as the parent for the Hn control
        /// factories.
        /// </summary>
        private readonly FrameworkElement _o;
        /// <summary>
        /// The frame that draws rows, groups, chips and crumbs, and keeps the lit row key (Lit)
        /// that the picture and guide follow.
        /// </summary>
        private readonly CardFrame _f;

        public HardCardBody(FrameworkElement owner, CardFrame frame)
        {
            _o = owner;
            _f = frame;
        }

        // --- what the owner hands in ----------------------------------------
        public string Name = "";
        /// <summary>
        /// Read through Prop and written through Set under the keys "material", "brand", "finish"
        /// and "install_notes"; Set makes a new dictionary if this is null.
        /// </summary>
        public Dictionary<string, string> Props = new Dictionary<string, string>();
        /// <summary>
        /// Desc supplies the description box's starting text. SetDesc gets each typed value, and
        /// that box then calls Touched itself, because it does not go through Set.
        /// </summary>
        public Func<string> Desc;
        public Action<string> SetDesc;
        public List<ItemColour> Colours = new List<ItemColour>();
        public List<BlockSize> Sizes = new List<BlockSize>();
        public List<string> Photos = new List<string>();
        /// <summary>The mates on its shelf (id, name); this card's own id is <see cref="ShelfMe"/>.</summary>
        public List<KeyValuePair<string, string>> Shelf = new List<KeyValuePair<string, string>>();
        public string ShelfMe = "";
        public Action<string> OpenMate;
        /// <summary>Whose values the card edits, said at the foot of its groups.</summary>
        public string CopyWords;
        public Action Touched;                     // a value moved
        public Action Rebuild;                     // the body reflows
        public Action<string, bool> Say;           // the status line
        public Action<string> MaterialAfterLists;  // after Edit the Lists, with the material before
        /// <summary>
        /// A null Paste, Browse or ImageSearch leaves its button disabled. RemovePhoto and
        /// PickPhoto get the thumb's index into Photos.
        /// </summary>
        public Action Paste, Browse, ImageSearch;
        public Action<int> RemovePhoto, PickPhoto;
        /// <summary>
        /// The index of the chosen photo: it gives the thumb its selected edge, and it picks the
        /// Photo view's image from the photos found on disk, falling back to the first of them when
        /// out of range.
        /// </summary>
        public Func<int> PhotoAt;

        // --- the views ---------------------------------------------------------
        public string View;
        /// <summary>
        /// When null, the Library door's views are used here, in ViewNow and in the pills alike.
        /// </summary>
        public string[] Views;
        /// <summary>The variant card: its own rows, this body's left column.</summary>
        public bool Ledger;
        public string LedgerTitle;
        public string LedgerNote;
        /// <summary>The owner's own picture of a view; null falls back to this body's.</summary>
        public Func<string, UIElement> ViewPic;
        /// <summary>The view a lit row is seen in (null: the view in hand).</summary>
        public Func<string, string> ViewOfRow;
        /// <summary>A view's title and the line under it ({title, line}; an empty part keeps the body's own).</summary>
        public Func<string, string[]> ViewWords;
        /// <summary>The guide's line while no row is pointed at.</summary>
        public string RestWords;
        /// <summary>What sits under the picture (the variant's own strip).</summary>
        public Func<UIElement> Under;
        public string FinishNow = "";
        /// <summary>
        /// Slab length and width; zero or less counts as unset, and SlabSize then falls back to
        /// LaySpec and then to the first size.
        /// </summary>
        public double SlabL, SlabW;
        public LandscapeSuite.Core.Lay.LaySpec LaySpec;
        /// <summary>
        /// Colours with their shares. Paints repeats each Math.Max(1, share / 10) times, so a share
        /// of 35 gives 3 brushes and a share of 5 gives 1.
        /// </summary>
        public List<KeyValuePair<Color, int>> Mix = new List<KeyValuePair<Color, int>>();

        /// <summary>The group opened on its own, or null.</summary>
        public string Door { get; private set; }

        /// <summary>
        /// The view in force. View is kept only when the list holds it; otherwise the Plan tab,
        /// otherwise the first view. For example, View "Section" with no Section tab yields Plan.
        /// The list must not be empty, or views[0] throws.
        /// </summary>
        public string ViewNow
        {
            get
            {
                var views = Views ?? HardCardLaw.Views(HardCardLaw.Door.Library);
                return !string.IsNullOrEmpty(View) && views.Contains(View) ? View : views.Contains(HardCardLaw.PlanTab) ? HardCardLaw.PlanTab : views[0];
            }
        }

        /// <summary>
        /// The picture box and guide line exist only after BuildLeft; DrawPic and SayGuide return
        /// early while they are null.
        /// </summary>
        private Border _pic;
        private TextBlock _guide;
        /// <summary>
        /// Set by Preview and cleared only by a view pill or a photo thumb click, so it survives
        /// other rebuilds and DrawPic keeps showing it.
        /// </summary>
        private UIElement _preview;
        /// <summary>
        /// Row key to {label, line}, compared ordinally; cleared at the start of each BuildRight so
        /// keys from an earlier build do not linger.
        /// </summary>
        private readonly Dictionary<string, string[]> _guideOf = new Dictionary<string, string[]>(StringComparer.Ordinal);

        private Brush B(string key) { return Hn.Br(_o, key); }

        /// <summary>
        /// Gives "" when Props is null, the key is missing or its value is null; otherwise the
        /// trimmed value.
        /// </summary>
        private string Prop(string k)
        {
            string v;
            return Props != null && Props.TryGetValue(k, out v) ? (v ?? "").Trim() : "";
        }

        /// <summary>
        /// Stores null as "" and notifies Touched, but does not reflow; callers that change what is
        /// shown call Again themselves.
        /// </summary>
        private void Set(string k, string v)
        {
            if (Props == null) Props = new Dictionary<string, string>();
            Props[k] = v ?? "";
            if (Touched != null) Touched();
        }

        private void Again() { if (Rebuild != null) Rebuild(); }

        private string Unit { get { return MadeUnits.Unit(); } }

        /// <summary>A plain line about a row, shown under the picture when it is pointed at.</summary>
        public void Guide(string key, string label, string line)
        {
            // An empty key is ignored; a later call with the same key replaces the earlier line.
            if (string.IsNullOrEmpty(key)) return;
            _guideOf[key] = new[] { label ?? "", line ?? "" };
        }

        /// <summary>Open a group on its own (null goes back to the whole card).</summary>
        public void Open(string door)
        {
            // An empty string is taken as null, the whole card, and the body is rebuilt to show
            // the choice.
            Door = string.IsNullOrEmpty(door) ? null : door;
            Again();
        }

        /// <summary>Show this in the picture in place of the view's own, until the next build.</summary>
        public void Preview(UIElement el)
        {
            _preview = el;
            // Redraws at once with the frame's current lit row, which DrawPic ignores while a
            // preview is set.
            DrawPic(_f.Lit);
        }

        /// <summary>The frame's pointed row lights the picture and the guide.</summary>
        public void Listen()
        {
            // Assigns rather than adds, so only the latest body's handler runs; BuildRight calls
            // this on every build.
            _f.OnLight = k => { DrawPic(k); SayGuide(k); };
        }

        // --- the right column --------------------------------------------------
        public void BuildRight(Panel right)
        {
            _guideOf.Clear();
            Listen();
            // With a door open, a crumb back to the card comes first, then only that group.
            // Finishes is passed true here, and an unknown door only says it is not part of the
            // card.
            if (Door != null)
            {
                right.Children.Add(_f.CrumbBar("the Card", Door, "", () => Open(null)));
                switch (Door)
                {
                    case HardCardLaw.WhatItIs: WhatItIs(right); break;
                    case HardCardLaw.Colours: ColoursGroup(right); break;
                    case HardCardLaw.FinishesItComesIn: Finishes(right, true); break;
                    case HardCardLaw.ProjectStartsWith: StartsWith(right); break;
                    case HardCardLaw.InstallNotes: Notes(right); break;
                    default:
                        right.Children.Add(Hn.Hint(_o, Door + " is not a part of this card."));
                        break;
                }
                return;
            }
            WhatItIs(right);
            ColoursGroup(right);
            Finishes(right, false);
            StartsWith(right);
            Notes(right);
            // The footer naming whose values are edited appears only on the whole card, not behind
            // a door.
            if (!string.IsNullOrEmpty(CopyWords))
                right.Children.Add(new TextBlock { Text = "Edits here change " + CopyWords + ".", FontSize = 11,
                    Foreground = B("HnInk3"), Margin = new Thickness(8, 6, 8, 0) });
        }

        /// <summary>
        /// A borderless 330-wide box that looks like plain text; its tooltip holds the text it was
        /// built with, so a long value can still be read.
        /// </summary>
        private TextBox Flat(string text, Action<string> typed)
        {
            var t = Hn.Box(_o, text ?? "", s => { if (typed != null) typed(s); });
            t.Width = 330; t.Height = 20;
            t.HorizontalAlignment = HorizontalAlignment.Left;
            t.BorderThickness = new Thickness(0);
            t.Background = Brushes.Transparent;
            t.Padding = new Thickness(0);
            t.FontSize = 12;
            t.Foreground = B("HnInk");
            t.ToolTip = text;
            return t;
        }

        private void WhatItIs(Panel right)
        {
            var grid = _f.NewGrid();
            // Captured at build time, so MaterialAfterLists gets the material from before Edit the
            // Lists even after the pick has already written a new one through Set.
            string before = Prop("material");
            _f.Row(grid, "mat", HardCardLaw.Material, null, null,
                MaterialPick.Make(_o, before, t => Set("material", t),
                    () => { if (MaterialAfterLists != null) MaterialAfterLists(before); }));
            Guide("mat", HardCardLaw.Material, before.Length == 0 ? "Picked from Lists ▸ Hardscape Materials." : before + ": what Presentation draws its finish on.");
            _f.Row(grid, "maker", HardCardLaw.Maker, null, null, Flat(Prop("brand"), t => Set("brand", t)));
            Guide("maker", HardCardLaw.Maker, Prop("brand").Length == 0 ? "Who makes it." : Prop("brand") + ".");
            _f.Row(grid, "desc", HardCardLaw.Description, null, null,
                Flat(Desc != null ? Desc() : "", t => { if (SetDesc != null) SetDesc(t); if (Touched != null) Touched(); }));
            Guide("desc", HardCardLaw.Description, "One line in the maker's words.");
            // The group's subtitle counts colours and sizes, taking 0 for a null list.
            right.Children.Add(_f.Group(HardCardLaw.WhatItIs,
                HardCardLaw.LibraryWhat(Prop("material"), Prop("finish"), Colours == null ? 0 : Colours.Count, Sizes == null ? 0 : Sizes.Count),
                grid, false));
        }

        private void ColoursGroup(Panel right)
        {
            var grid = _f.NewGrid();
            foreach (var c in Colours ?? new List<ItemColour>())
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(new Rectangle { Width = 14, Height = 14, Margin = new Thickness(0, 0, 6, 0),
                    Fill = Paint(c.Hex), Stroke = B("HnEdge"), VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(new TextBlock { Text = (c.Name ?? "") + (string.IsNullOrEmpty(c.Code) ? "" : " · " + c.Code),
                    FontSize = 12, Foreground = B("HnInk"), VerticalAlignment = VerticalAlignment.Center });
                // Keyed by colour id, or by name when the id is null; two colours with the same
                // key share one guide entry, and the later one wins.
                string key = "col:" + (c.Id ?? c.Name);
                _f.Row(grid, key, c.Name ?? "", null, null, row);
                Guide(key, c.Name ?? "", (c.Hex ?? "no swatch") + (string.IsNullOrEmpty(c.Code) ? "" : " · the maker's code " + c.Code));
            }
            if (Colours == null || Colours.Count == 0) _f.CapRow(grid, HardCardLaw.NoneYet);
            right.Children.Add(_f.Group(HardCardLaw.Colours, HardCardLaw.ColoursSub(Colours == null ? 0 : Colours.Count), grid, false));
        }

        private void Finishes(Panel right, bool more)
        {
            // ComesIn reads the finish property. Clicking a tile toggles that tile's name in the
            // property through HardCardLaw.Toggle, then reflows so its chip shows the new state.
            var comesIn = HardCardLaw.ComesIn(Prop("finish"));
            var tiles = HardCardLaw.Tiles(HardCardLaw.TileOrder.ToList(), comesIn, more);
            var wrap = new WrapPanel { Margin = new Thickness(8, 4, 8, 4) };
            foreach (var t in tiles)
            {
                var tile = t;
                wrap.Children.Add(_f.StripChip(tile.Word, tile.On, false, () =>
                {
                    Set("finish", HardCardLaw.Toggle(Prop("finish"), tile.Name));
                    Again();
                }));
                Guide("fin:" + tile.Name, tile.Word, HardCardLaw.SlipWords(HardCardLaw.TypicalPtv(tile.Name)));
            }
            // The add chip appears only on the whole card; it opens the finishes group on its own,
            // where more is true.
            if (!more) wrap.Children.Add(_f.AddChip(HardCardLaw.AddFinish, () => Open(HardCardLaw.FinishesItComesIn)));
            // The subtitle pairs the number of tiles switched on with the full length of
            // TileOrder.
            right.Children.Add(_f.Group(HardCardLaw.FinishesItComesIn,
                HardCardLaw.FinishesSub(tiles.Count(x => x.On), HardCardLaw.TileOrder.Length), wrap, false));
        }

        private void StartsWith(Panel right)
        {
            var grid = _f.NewGrid();
            foreach (var z in Sizes ?? new List<BlockSize>())
            {
                // Keyed by size id, or by label when the id is null; a row is titled by its code,
                // else by its size words.
                string key = "z:" + (z.Id ?? z.Label);
                string words = Size(z);
                _f.Row(grid, key, string.IsNullOrEmpty(z.Code) ? words : z.Code, null, null,
                    new TextBlock { Text = words + " " + Unit, FontFamily = Hn.CodeFont, FontSize = 11.5, Foreground = B("HnInk") });
                Guide(key, words, "A size a project starts with, in " + Unit + (string.IsNullOrEmpty(z.Thickness) ? "." : ", " + z.Thickness + " thick."));
            }
            if (Sizes == null || Sizes.Count == 0) _f.CapRow(grid, HardCardLaw.NoneYet);
            right.Children.Add(_f.Group(HardCardLaw.ProjectStartsWith, HardCardLaw.SizesSub(Sizes == null ? 0 : Sizes.Count, Unit), grid, false));
        }

        private void Notes(Panel right)
        {
            var grid = _f.NewGrid();
            _f.Row(grid, "notes", HardCardLaw.Notes, null, null, Flat(Prop("install_notes"), t => Set("install_notes", t)));
            Guide("notes", HardCardLaw.Notes, "How it is laid and fixed, in the maker's words.");
            // The last argument tells the group whether the install notes are empty.
            right.Children.Add(_f.Group(HardCardLaw.InstallNotes, "", grid, Prop("install_notes").Length == 0));
        }

        /// <summary>
        /// Joins the non-blank parts: L "600", W "400" and an empty thickness give "600 × 400";
        /// only a thickness of "30" gives "30"; all blank falls back to the label.
        /// </summary>
        private static string Size(BlockSize z)
        {
            string s = string.Join(" × ", new[] { z.L, z.W }.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray());
            if (!string.IsNullOrWhiteSpace(z.Thickness)) s += (s.Length > 0 ? " × " : "") + z.Thickness;
            return s.Length > 0 ? s : (z.Label ?? "");
        }

        // --- the left column ---------------------------------------------------
        public UIElement BuildLeft()
        {
            var col = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
            // Picking a view drops any preview before reflowing, so the new view's own picture is
            // shown.
            col.Children.Add(_f.PillTabs(Views ?? HardCardLaw.Views(HardCardLaw.Door.Library), ViewNow,
                v => { View = v; _preview = null; Again(); }));
            var first = Sizes != null && Sizes.Count > 0 ? Sizes[0] : null;
            string[] said = ViewWords != null ? ViewWords(ViewNow) : null;
            // The title is chosen in this order: the owner's ViewWords title, then the ledger
            // title on a variant card, then the photo title on the Photo view, then the plan title
            // built from the first size and the finish.
            string ownTitle = said != null && said.Length > 0 && !string.IsNullOrEmpty(said[0]) ? said[0] : null;
            col.Children.Add(new TextBlock
            {
                Text = ownTitle != null ? ownTitle
                    : Ledger && !string.IsNullOrEmpty(LedgerTitle) ? LedgerTitle
                    : ViewNow == HardCardLaw.PhotoTab ? HardCardLaw.PhotoTitle(Name)
                    : HardCardLaw.PlanTitle(Name, first == null ? "" : Size(first), Unit, Prop("finish")),
                FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = B("HnInk"),
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 0)
            });
            string sub = said != null && said.Length > 1 ? said[1] : null;
            // An empty second part falls back to the photo note on the Photo view, even on a
            // ledger card; on other views it uses the ledger note, else the plan note.
            if (string.IsNullOrEmpty(sub))
                sub = ViewNow == HardCardLaw.PhotoTab ? HardCardLaw.PhotoNote
                    : Ledger && !string.IsNullOrEmpty(LedgerNote) ? LedgerNote : HardCardLaw.PlanNote;
            col.Children.Add(new TextBlock { Text = sub, FontSize = 11, Foreground = B("HnInk2"),
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 1, 0, 6) });

            // 324 by 270 matches the W and H constants that PlanPic and SectionPic scale to.
            _pic = new Border { Width = 324, Height = 270, HorizontalAlignment = HorizontalAlignment.Left, Background = B("HnShot") };
            col.Children.Add(_pic);
            _guide = new TextBlock { FontSize = 11.5, Foreground = B("HnInk"), TextWrapping = TextWrapping.Wrap,
                Height = 50, Margin = new Thickness(0, 6, 0, 4) };
            col.Children.Add(_guide);
            if (Under != null)
            {
                UIElement u = null;
                // A failing strip is noted and left out; the rest of the column still builds.
                try { u = Under(); } catch (Exception ex) { Fault.Note("HardCardBody — the strip under the picture", ex); }
                if (u != null) col.Children.Add(u);
            }
            col.Children.Add(new Border { Height = 1, Background = B("HnRowLine") });
            col.Children.Add(PhotoRow());
            // The variant card shows photos but no shelf.
            if (!Ledger)
            {
                col.Children.Add(new Border { Height = 1, Background = B("HnRowLine") });
                col.Children.Add(ShelfRow());
            }
            // Uses the frame's current lit row, so after a rebuild the picture and guide still
            // follow the row pointed at. The guide reads whatever _guideOf holds at this moment.
            DrawPic(_f.Lit);
            SayGuide(_f.Lit);
            return col;
        }

        private void DrawPic(string lit)
        {
            if (_pic == null) return;
            try
            {
                // Precedence: a preview, then the lit row's own view in place of the current one,
                // then the owner's ViewPic, then the body's photo, section or plan; the Hatch view
                // is the plan with its slabs outlined.
                if (_preview != null) { _pic.Child = _preview; return; }
                string view = ViewNow;
                string rowView = lit != null && ViewOfRow != null ? ViewOfRow(lit) : null;
                if (!string.IsNullOrEmpty(rowView)) view = rowView;
                UIElement own = ViewPic != null ? ViewPic(view) : null;
                if (own != null) { _pic.Child = own; return; }
                if (view == HardCardLaw.PhotoTab) { _pic.Child = PhotoPic(); return; }
                _pic.Child = view == HardCardLaw.SectionTab ? SectionPic() : PlanPic(view == HardCardLaw.HatchTab);
            }
            catch (Exception ex) { Fault.Note("HardCardBody — the picture", ex); }
        }

        private UIElement Words(string text)
        {
            return new TextBlock { Text = text, Foreground = B("HnInk3"), HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center };
        }

        private UIElement PhotoPic()
        {
            int at = PhotoAt != null ? PhotoAt() : 0;
            // Only photos whose files exist count, so a missing file shifts the index PhotoAt
            // points into.
            var have = (Photos ?? new List<string>()).Where(x => !string.IsNullOrEmpty(x) && File.Exists(x)).ToList();
            if (have.Count == 0) return Words(HardCardLaw.PhotoWord(0));
            string file = at >= 0 && at < have.Count ? have[at] : have[0];
            return new Image { Source = ImageCache.Get(file, 720), Stretch = Stretch.Uniform };
        }

        // The slab's size in mm: the variant's own, else the first size's.
        private void SlabSize(out double l, out double w, out double t)
        {
            // Example: SlabL and SlabW both 0, no LaySpec, first size L "600", W "300", thickness
            // "50" gives 600, 300 and 50. LaySpec replaces both values when either is unset; the
            // first size then fills each one still unset on its own. Thickness comes only from the
            // first size.
            l = SlabL; w = SlabW; t = 0;
            if (LaySpec != null && (l <= 0 || w <= 0)) { l = LaySpec.L; w = LaySpec.W; }
            var z = Sizes != null && Sizes.Count > 0 ? Sizes[0] : null;
            double v;
            if (z != null)
            {
                // Parsed with the invariant culture, so "22.5" reads the same under any regional
                // setting; text that fails to parse leaves the value as it was.
                if (l <= 0 && double.TryParse(z.L, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) l = v;
                if (w <= 0 && double.TryParse(z.W, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) w = v;
                if (double.TryParse(z.Thickness, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) t = v;
            }
        }

        // The colours the slabs are painted in, each as often as its share.
        private List<Brush> Paints()
        {
            var list = new List<Brush>();
            // The share division is integer, so shares under 20 each give one brush; without a
            // mix, each item colour gives one.
            if (Mix != null && Mix.Count > 0)
                foreach (var kv in Mix) for (int i = 0; i < Math.Max(1, kv.Value / 10); i++) list.Add(new SolidColorBrush(kv.Key));
            else foreach (var c in Colours ?? new List<ItemColour>()) list.Add(Paint(c.Hex));
            // At least one brush is always returned, so the callers' modulo indexing never divides
            // by zero.
            if (list.Count == 0) list.Add(B("HnPanel"));
            return list;
        }

        // The Plan: slabs laid in a running bond at true proportion; the Hatch view lines them over.
        private UIElement PlanPic(bool hatch)
        {
            double l, w, t;
            SlabSize(out l, out w, out t);
            if (l <= 0 || w <= 0) return Words("no size yet · its sizes draw its plan");
            const double W = 324, H = 270, gap = 2;
            // The scale fits four slab lengths across and six widths down. For a 600 by 300 slab,
            // 324/2400 = 0.135 and 270/1800 = 0.15, so k = 0.135 and each slab is 81 by 40.5
            // pixels.
            double k = Math.Min(W / (l * 4), H / (w * 6));
            double pl = l * k, pw = w * k;
            var c = new Canvas { Width = W, Height = H, ClipToBounds = true };
            var paints = Paints();
            int n = 0;
            // Rows continue while a row's top is above the bottom edge. With 40.5-pixel slabs and
            // a 2-pixel gap, the rows start every 42.5 pixels, giving seven rows (r = 0 to 6).
            for (int r = 0; r * (pw + gap) < H; r++)
            {
                // Odd rows start half a slab to the left for a running bond; ClipToBounds trims
                // the overhang at both edges.
                double off = (r % 2 == 1) ? -pl / 2 : 0;
                for (double x = off; x < W; x += pl + gap)
                {
                    // n counts every slab drawn, and (n * 7 + r) % count spreads the colours so
                    // neighbouring slabs seldom match.
                    var slab = new Rectangle { Width = pl, Height = pw, Fill = paints[(n++ * 7 + r) % paints.Count],
                        Stroke = hatch ? B("HnInk2") : null, StrokeThickness = 0.8 };
                    Canvas.SetLeft(slab, x); Canvas.SetTop(slab, r * (pw + gap));
                    c.Children.Add(slab);
                }
            }
            return c;
        }

        // The Section: the slab's thickness on its bed, to scale.
        private UIElement SectionPic()
        {
            double l, w, t;
            SlabSize(out l, out w, out t);
            // Only length and thickness matter here; the slab's width plays no part in the
            // section.
            if (l <= 0 || t <= 0) return Words("no thickness yet · a size with a thickness draws its section");
            const double W = 324, H = 270;
            // Two lengths must fit in W - 40 and three thicknesses in H - 80. For 600 long and 50
            // thick, 284/1200 ≈ 0.237 and 190/150 ≈ 1.27, so k ≈ 0.237: slabs about 142 pixels
            // long and 12 pixels thick.
            double k = Math.Min((W - 40) / (l * 2), (H - 80) / (t * 3));
            var c = new Canvas { Width = W, Height = H };
            var paints = Paints();
            for (int i = 0; i < 2; i++)
            {
                // Two pixels off each slab's length leave a visible joint. The slabs sit just
                // above the middle line and the bed just below it, the bed as deep as a slab.
                var slab = new Rectangle { Width = l * k - 2, Height = t * k, Fill = paints[i % paints.Count], Stroke = B("HnInk2") };
                Canvas.SetLeft(slab, 20 + i * l * k); Canvas.SetTop(slab, H / 2 - t * k);
                c.Children.Add(slab);
            }
            var bed = new Rectangle { Width = W - 40, Height = t * k, Fill = B("HnSunken"), Stroke = B("HnEdge") };
            Canvas.SetLeft(bed, 20); Canvas.SetTop(bed, H / 2);
            c.Children.Add(bed);
            var said = new TextBlock { Text = t.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " " + Unit + " thick",
                FontSize = 11, Foreground = B("HnInk2") };
            Canvas.SetLeft(said, 20); Canvas.SetTop(said, H / 2 - t * k - 20);
            c.Children.Add(said);
            return c;
        }

        /// <summary>A small swatch of the slab in a finish: its colour, with the finish's own
        /// surface over it (riven seams, tooled dots, a polished sheen).</summary>
        public UIElement FinishSwatch(string finish)
        {
            const double W = 34, H = 20;
            var c = new Canvas { Width = W, Height = H, ClipToBounds = true };
            var paints = Paints();
            c.Children.Add(new Rectangle { Width = W, Height = H, Fill = paints[0] });
            var ink = new SolidColorBrush(Color.FromArgb(110, 0, 0, 0));
            var light = new SolidColorBrush(Color.FromArgb(120, 255, 255, 255));
            // The finish is matched by its tile word, so a finish spelt in any form TileWord
            // understands draws the same surface.
            string word = HardCardLaw.TileWord(finish ?? "", new List<string>());
            switch (word)
            {
                case "Riven":
                    foreach (var y in new[] { 5.0, 11.0, 16.0 })
                        c.Children.Add(new Polyline { Stroke = ink, StrokeThickness = 0.7,
                            Points = new PointCollection { new Point(0, y), new Point(9, y - 1.5), new Point(18, y + 1), new Point(27, y - 1), new Point(W, y) } });
                    break;
                case "Flamed":
                case "Bush-Hammered":
                case "Sandblasted":
                    // The dot pitch sets the coarseness: 2.5 for Sandblasted, 3.2 for
                    // Bush-Hammered and 4 for Flamed.
                    double step = word == "Sandblasted" ? 2.5 : word == "Flamed" ? 4 : 3.2;
                    for (double x = 1; x < W; x += step)
                        for (double y = 1; y < H; y += step)
                        {
                            var d = new Ellipse { Width = 0.9, Height = 0.9, Fill = ink };
                            // Every other row of dots is shifted half a step to stagger the grain.
                            Canvas.SetLeft(d, x + ((int)(y / step) % 2) * step / 2); Canvas.SetTop(d, y);
                            c.Children.Add(d);
                        }
                    break;
                case "Tumbled":
                    c.Children.Add(new Rectangle { Width = W - 2, Height = H - 2, RadiusX = 4, RadiusY = 4, Stroke = ink, StrokeThickness = 0.8, Margin = new Thickness(1) });
                    break;
                case "Honed":
                case "Polished":
                    c.Children.Add(new Line { X1 = 4, Y1 = H - 3, X2 = W - 8, Y2 = 3, Stroke = light, StrokeThickness = word == "Polished" ? 3 : 1.5 });
                    break;
                default:
                    // Sawn, and any finish the table does not know: the flat cut face.
                    c.Children.Add(new Line { X1 = 0, Y1 = H - 0.5, X2 = W, Y2 = H - 0.5, Stroke = ink, StrokeThickness = 1 });
                    break;
            }
            return c;
        }

        private static Brush Paint(string hex)
        {
            // A colour NormHex cannot read, or one WPF cannot convert, paints grey; good brushes
            // are frozen.
            string h = ItemColours.NormHex(hex);
            if (h == null) return Brushes.Gray;
            try { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(h)); b.Freeze(); return b; }
            catch { return Brushes.Gray; }
        }

        private void SayGuide(string k)
        {
            if (_guide == null) return;
            _guide.Inlines.Clear();
            string[] g;
            // With no row pointed at, or a key that registered no guide, the owner's RestWords is
            // shown if set; otherwise the default bold prompt and its rest.
            if (string.IsNullOrEmpty(k) || !_guideOf.TryGetValue(k, out g))
            {
                if (!string.IsNullOrEmpty(RestWords)) { _guide.Inlines.Add(new Run(RestWords) { Foreground = B("HnInk2") }); return; }
                _guide.Inlines.Add(new Bold(new Run(HardCardLaw.PointAtARow)));
                _guide.Inlines.Add(new Run(HardCardLaw.PointAtARowRest) { Foreground = B("HnInk2") });
                return;
            }
            // The label in bold, then " — " and the line in the softer ink.
            _guide.Inlines.Add(new Bold(new Run(g[0])));
            _guide.Inlines.Add(new Run(" — " + g[1]) { Foreground = B("HnInk2") });
        }

        // The photos: a thumb each (a click shows it, × takes it off), then Paste, Browse…, search.
        private UIElement PhotoRow()
        {
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 6), LastChildFill = true };
            var acts = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(acts, Dock.Right);
            var paste = Hn.BtnSmall(_o, "Paste", () => { if (Paste != null) Paste(); });
            var browse = Hn.BtnSmall(_o, "Browse…", () => { if (Browse != null) Browse(); });
            var search = Hn.BtnSmall(_o, "🔎", () => { if (ImageSearch != null) ImageSearch(); });
            // Each button is disabled when the owner gave it no action.
            paste.IsEnabled = Paste != null; browse.IsEnabled = Browse != null; search.IsEnabled = ImageSearch != null;
            foreach (var b in new[] { paste, browse, search }) { b.Margin = new Thickness(4, 0, 0, 0); acts.Children.Add(b); }
            row.Children.Add(acts);

            var thumbs = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            int at = PhotoAt != null ? PhotoAt() : 0;
            var list = Photos ?? new List<string>();
            // At most six thumbs are drawn, though the count text after them uses the full number
            // of photos.
            for (int i = 0; i < list.Count && i < 6; i++)
            {
                int me = i;
                var thumb = new Grid { Width = 46, Height = 34, Margin = new Thickness(0, 0, 4, 0), Cursor = System.Windows.Input.Cursors.Hand };
                var face = new Border { BorderBrush = me == at ? B("HnSelEdge") : B("HnEdge"), BorderThickness = new Thickness(me == at ? 2 : 1),
                    Background = B("HnShot") };
                // A missing file leaves an empty face; a failure to load the image is noted and
                // the thumb still shows.
                try { if (File.Exists(list[me])) face.Child = new Image { Source = ImageCache.Get(list[me], 120), Stretch = Stretch.UniformToFill }; }
                catch (Exception ex) { Fault.Note("HardCardBody — a photo's thumb", ex); }
                thumb.Children.Add(face);
                var x = new TextBlock { Text = "×", FontSize = 10, Foreground = B("HnInk"), HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, -2, 2, 0), ToolTip = "Take this photo off the card." };
                // Marking the event handled stops the bubbling click from also reaching the thumb,
                // which would pick the photo and switch views.
                x.MouseLeftButtonUp += (s, e) => { e.Handled = true; if (RemovePhoto != null) RemovePhoto(me); };
                thumb.Children.Add(x);
                // A thumb click picks that photo, switches to the Photo view and drops any
                // preview, then reflows so the big picture shows it.
                thumb.MouseLeftButtonUp += (s, e) =>
                {
                    if (PickPhoto != null) PickPhoto(me);
                    View = HardCardLaw.PhotoTab;
                    _preview = null;
                    Again();
                };
                thumbs.Children.Add(thumb);
            }
            thumbs.Children.Add(new TextBlock { Text = HardCardLaw.PhotoWord(list.Count), FontSize = 11, Foreground = B("HnInk2"),
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            row.Children.Add(thumbs);
            return row;
        }

        private UIElement ShelfRow()
        {
            var row = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            row.Children.Add(new TextBlock { Text = HardCardLaw.OnItsShelf, FontSize = 11, Foreground = B("HnInk2"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            // At most eight mates are shown. The card's own chip is marked on and, like one with
            // an empty id or no OpenMate, has no click.
            foreach (var m in (Shelf ?? new List<KeyValuePair<string, string>>()).Take(8))
            {
                bool mine = m.Key == (ShelfMe ?? "");
                string id = m.Key;
                row.Children.Add(_f.StripChip(m.Value, mine, false,
                    mine || OpenMate == null || string.IsNullOrEmpty(id) ? (Action)null : () => OpenMate(id)));
            }
            return row;
        }
    }
}
