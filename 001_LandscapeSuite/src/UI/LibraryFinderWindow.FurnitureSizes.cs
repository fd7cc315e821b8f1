using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Parts;
using LandscapeSuite.Core.SiteElements;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI {
public partial class LibraryFinderWindow : Window {

    // ---- picking a piece by its own size ---------------------------------
    // Every product family has its own numbers: a bench is seat_height + length,
    // a bollard is height. They are gathered, one shelf at a time, from the sizes the
    // supplier already wrote for each block.

    // A furniture card's facets, numbers, marks and search words, read from its
    // properties and from the sizes recorded for its block.
    void DescribeFurn(CardVM vm, Dictionary<string, string> p) {
        var facets = vm.Facets;
        string brand = Get(p, "brand");
        if (brand.Length == 0) brand = Get(p, "manufacturer");
        if (brand.Length > 0) facets["Brand"] = new[] { brand };
        string type = Get(p, "product_type");
        string material = Get(p, "material");
        string finish = Get(p, "finish");
        string dims = Get(p, "dimensions");
        List<BlockSize> sizes = null;
        // On a miss, TryGetValue leaves sizes null. Null and an empty list both count as zero
        // sizes below.
        if (_sizes != null && vm.Def != null && vm.Def.Id != null) _sizes.TryGetValue(vm.Def.Id, out sizes);
        var mats = new List<string>(MaterialKinds(material));
        var fixes = new List<string>();
        string fix = FixKind(Get(p, "mounting"));
        if (fix != null) fixes.Add(fix);
        // double.MaxValue means no seat height was found yet. The lowest seat across the block and
        // its sizes wins, while the longest length wins.
        double seat = double.MaxValue, len = 0;
        var caps = new List<double>();
        bool cad = Get(p, "cad_url").Length > 0;
        bool sheet = Get(p, "datasheet_url").Length > 0;
        double? sh = Num(Get(p, "seat_height"));
        if (sh.HasValue) seat = Math.Min(seat, sh.Value);
        var words = new List<string>();
        if (sizes != null)
            foreach (var size in sizes) {
                mats.AddRange(MaterialKinds(size.Materials));
                string sf = FixKind(size.Fixing);
                if (sf != null) fixes.Add(sf);
                double? n = Num(size.SeatHeight);
                if (n.HasValue) seat = Math.Min(seat, n.Value);
                n = Num(size.L);
                if (n.HasValue) len = Math.Max(len, n.Value);
                n = Num(size.Capacity);
                if (n.HasValue) caps.Add(n.Value);
                if (!string.IsNullOrEmpty(size.CadUrl)) cad = true;
                if (!string.IsNullOrEmpty(size.DatasheetUrl)) sheet = true;
                if (!string.IsNullOrEmpty(size.Code)) words.Add(size.Code);
                if (!string.IsNullOrEmpty(size.Label)) words.Add(size.Label);
            }
        var matArr = Arr(mats);
        if (matArr.Length != 0) facets["mat"] = matArr;
        var fixArr = Arr(fixes);
        if (fixArr.Length != 0) facets["fix"] = fixArr;
        // A seat over 100 is taken as millimetres and shown in cm, so 450 becomes 45 and a
        // recorded 45 stays 45. SizeReading converts the other way, into mm.
        if (seat < double.MaxValue) vm.Num["seat"] = seat > 100 ? seat / 10 : seat;      // mm to cm
        // A length over 20 is taken as millimetres and shown in metres, so 1800 becomes 1.8 and
        // 2.4 stays 2.4. The cut at 20 matches Mm.
        if (len > 0) vm.Num["len"] = len > 20 ? len / 1000 : len;                       // mm to m
        if (caps.Count > 0) {
            double top = caps.Max();
            // Capacity is graded by the largest size only: 60 or less is "s", up to 120 is "m",
            // above that "l". For example, sizes of 40 and 90 give "m".
            facets["cap"] = new[] { top <= 60 ? "s" : top <= 120 ? "m" : "l" };
        }
        var files = new List<string>();
        if (cad) files.Add("cad");
        if (sheet) files.Add("ds");
        if (files.Count > 0) facets["files"] = files.ToArray();
        vm.Num["sizes"] = sizes == null ? 0 : sizes.Count;
        vm.SizeNums = sizes == null ? null : sizes.Select(SizeReading).ToList();
        vm.Line2 = string.Join(" · ", new[] { brand, type }.Where(x => x.Length > 0).ToArray());
        // With neither maker nor type, the card's second line falls back to the dimensions text,
        // then the category name.
        if (vm.Line2.Length == 0) vm.Line2 = dims.Length > 0 ? dims : vm.CatName;
        if (seat < double.MaxValue) vm.Marks.Add(MarkVM.Word("seat " + Fmt(vm.Num["seat"]), B("HnEdge2"), "seat height, cm"));
        if (len > 0) vm.Marks.Add(MarkVM.Word(Fmt(vm.Num["len"]) + " m", B("HnEdge2"), "length"));
        if (caps.Count > 0) vm.Marks.Add(MarkVM.Word(Fmt(caps.Max()) + " L", B("HnEdge2"), "capacity"));
        Haystack(vm, new[] { type, material, finish, dims, string.Join(" ", words.ToArray()) });
    }

    // The furniture library's facets: the picked shelf's own numbers first, then maker,
    // type, material, fixing and files.
    void FurnProfile(Comparison<CardVM> byName) {
        _facets.AddRange(ShelfFacets());
        _facets.Add(new FacetDef { Id = "Brand", Title = "Maker", Prefix = "maker: ", Kind = FacetKind.Icons, Open = true,
            Opts = Seen("Brand", null).Select(o => { o.Logo = PictureIn("Brands", o.V); return o; }).ToList() });
        _facets.Add(new FacetDef { ShowEmpty = true, Id = CatFacet, Title = "Type", Kind = FacetKind.Icons, Open = true,
            Opts = SubCats().Select(c => new FacetOpt { V = c.Name, L = c.Name, Glyph = FurnGlyphFor(c.Name) }).ToList() });
        _facets.Add(Chips("mat", "Material", "material: ", new FacetOpt[] { O("steel", "steel · galvanised"), O("stainless", "stainless"),
            O("corten", "corten"), O("aluminium", "aluminium"), O("timber", "timber"), O("concrete", "concrete"),
            O("stone", "stone"), O("recycled", "recycled · composite") }));
        _facets.Add(Chips("fix", "Fixing", "fixing: ", new FacetOpt[] { O("free-standing", "free-standing"),
            O("bolted", "bolted · anchored"), O("below ground", "below ground") }));
        var files = Chips("files", "Files", "", new FacetOpt[] { O("cad", "📐 has CAD"), O("ds", "📄 has data sheet") });
        files.All = true;
        _facets.Add(files);
    }

    // The first number written in a text, with a dot or a comma as decimal mark; 0 when none.
    static double Lead(string s) {
        if (string.IsNullOrEmpty(s)) return 0;
        var m = Regex.Match(s, @"\d+(?:[.,]\d+)?");
        if (!m.Success) return 0;
        double v;
        // A comma is swapped for a dot so that "1,5" parses as 1.5 under the invariant culture.
        if (!double.TryParse(m.Value.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out v)) return 0;
        return v;
    }

    // A length in millimetres: a small number is taken to be metres.
    static void Mm(Dictionary<string, double> r, string key, string s) {
        double v = Lead(s);
        if (v <= 0) return;
        // Values up to and including 20 are read as metres. 1.8 becomes 1800 and 20 becomes 20000,
        // but 21 stays 21 mm.
        r[key] = v <= 20 ? v * 1000 : v;
    }

    // One recorded size as numbers: lengths in mm, seat height in mm, capacity, and
    // 1/0 for whether the back and arms slots hold a part.
    internal static Dictionary<string, double> SizeReading(BlockSize s) {
        var r = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        if (s == null) return r;
        Mm(r, "len", s.L);
        Mm(r, "wid", s.W);
        Mm(r, "hgt", s.Height);
        Mm(r, "dia", s.Diameter);
        double seat = Lead(s.SeatHeight);
        // A seat under 100 is read as cm and stored in mm, so 45 becomes 450. Every seat value in
        // a reading is therefore mm.
        if (seat > 0) r["seat"] = seat < 100 ? seat * 10 : seat;
        double cap = Lead(s.Capacity);
        if (cap > 0) r["cap"] = cap;
        if (!string.IsNullOrEmpty(s.Construction)) {
            try {
                // A construction text that fails to parse is noted. The lengths and seat height
                // already read are kept.
                var con = Construction.Parse(s.Construction);
                var partShelf = con == null || con.IsEmpty ? null : con.ShelfDef;
                foreach (var slot in new[] { "back", "arms" })
                    if (partShelf != null && partShelf.Slot(slot) != null) {
                        var kind = con.KindOf(slot);
                        // 1 or 0 feeds WithWithout. A slot the part shelf does not define writes
                        // no key at all, so that size takes no part in the back or arms facet.
                        r[slot] = kind == null || kind.IsNone ? 0 : 1;
                    }
            } catch (Exception ex) { Fault.Note("LibraryFinder — a size's parts were not read", ex); }
        }
        return r;
    }

    static string N(double v) {
        return v.ToString("0.#", CultureInfo.InvariantCulture);
    }

    // The smallest round step (1, 2, 2.5 or 5 times a power of ten) not under raw.
    static double NiceStep(double raw) {
        if (raw <= 0) return 1;
        double mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        foreach (double m in new[] { 1, 2, 2.5, 5, 10 })
            if (m * mag >= raw - 1e-9) return m * mag;
        return 10 * mag;
    }

    // One facet per numeric quality the shelf's own sizes carry - length, height, seat
    // height, diameter, capacity. With few distinct values each is a suggestion of its own;
    // with more, the range is cut into round steps and only bands holding a value are offered.
    // Choices inside one facet are OR; between facets they are AND.
    internal static List<FacetOpt> ShelfBands(IEnumerable<double> values, string unit) {
        // Rounding to 0.1 before Distinct makes 450.04 and 450.0 one size. Fewer than two distinct
        // values offer no choice, so the list comes back empty.
        var d = values.Where(v => v > 0).Select(v => Math.Round(v, 1)).Distinct().OrderBy(v => v).ToList();
        var o = new List<FacetOpt>();
        if (d.Count < 2) return o;
        if (d.Count <= 8)                                     // few real sizes: one suggestion each
            foreach (var v in d)
                o.Add(new FacetOpt { V = N(v), L = N(v), Lo = v - 0.05, Hi = v + 0.05, Tip = N(v) + " " + unit });
        else {                                                // many: round bands over their range
            // Aim for about six bands. For values 300 to 2000, raw is 283.3 and the step is 500.
            // Bands start at 0, and the top value 2000 lands in 2000–2500, because the loop runs
            // while lo is at most the maximum and bands are half-open.
            double step = NiceStep((d[d.Count - 1] - d[0]) / 6.0);
            for (double lo = Math.Floor(d[0] / step) * step; lo <= d[d.Count - 1]; lo += step) {
                double a = lo, b = lo + step;
                if (!d.Any(v => v >= a && v < b)) continue;   // a band holding nothing is not offered
                o.Add(new FacetOpt { V = N(a) + "-" + N(b), L = N(a) + "–" + N(b), Lo = a, Hi = b,
                    Tip = "from " + N(a) + " up to under " + N(b) + " " + unit });
            }
        }
        return o;
    }

    // A piece that either has a thing or not - with arms and without. Two suggestions,
    // offered only when both answers are recorded.
    internal static List<FacetOpt> WithWithout(IEnumerable<double> values, string what) {
        var d = values.Distinct().ToList();
        var o = new List<FacetOpt>();
        // The answers are 1 and 0 as written by SizeReading. A shelf where every size has arms, or
        // none does, gets no pair.
        if (!d.Contains(1) || !d.Contains(0)) return o;      // both answers must exist for the pair to help
        string lead = (what ?? "").ToLowerInvariant();
        // The windows [0.5, 1.5) and [-0.5, 0.5) pick out exactly 1 and 0 under the half-open test
        // in SizeAnswers.
        o.Add(new FacetOpt { V = "with", L = "With " + (lead == "arms" ? "Arms" : "a " + TitleCase.Of(lead)), Lo = 0.5, Hi = 1.5 });
        o.Add(new FacetOpt { V = "without", L = "Without", Lo = -0.5, Hi = 0.5 });
        return o;
    }

    // Whether a facet's suggestions answer one recorded size: a gathered facet is OR over its
    // bands, so one size answers when the number falls in any band the user ticked.
    internal static bool SizeAnswers(FacetDef f, Dictionary<string, double> size, HashSet<string> sel) {
        double v;
        // A size without the facet's number never answers it, so it cannot pass that facet.
        if (f == null || size == null || string.IsNullOrEmpty(f.NumKey) || !size.TryGetValue(f.NumKey, out v)) return false;
        // Bands are half-open, [Lo, Hi). A value on a band edge belongs to the upper band only.
        foreach (var o in f.Opts) if (sel.Contains(o.V) && v >= o.Lo && v < o.Hi) return true;
        return false;
    }

    // The shelf the numbers are read for: the one picked category, else none.
    string ShelfKey() {
        var p = PickedCats();
        // With no category or several picked there is no shelf. The empty key turns the size
        // facets off.
        return p.Count == 1 ? (p[0].Name ?? "") : "";
    }
    // The pieces on one shelf: the cards whose category is the shelf.
    List<CardVM> OnShelf(string shelf) {
        return _all.Where(v => string.Equals(v.CatName ?? "", shelf ?? "", StringComparison.OrdinalIgnoreCase)).ToList();
    }

    List<FacetDef> ShelfFacets() {
        var keep = new List<FacetDef>();
        _shelfKey = ShelfKey();
        if (_shelfKey.Length == 0) return keep;
        // The lambda below captures this local. The field changes when another shelf is picked,
        // and the test must keep comparing against the shelf the facet was built for.
        string shelf = _shelfKey;             // what the tests compare against - not _shelfKey, which is rewritten when the shelf changes
        var sizes = OnShelf(shelf).Where(c => c.SizeNums != null).SelectMany(c => c.SizeNums).ToList();
        foreach (var spec in ShelfNumbers) {
            string nk = spec[0];
            var vals = sizes.Where(s => s.ContainsKey(nk)).Select(s => s[nk]).ToList();
            var opts = spec[2] == "yn" ? WithWithout(vals, spec[1]) : ShelfBands(vals, spec[2]);
            // The check is the same one ShelfNumberWords makes, so the tile text and the facets
            // stay in step.
            if (opts.Count < 2) continue;                    // one size, or one answer, is no choice
            var f = new FacetDef { Id = SizeFacetPrefix + nk, Kind = FacetKind.Chips, Open = true,
                NumKey = nk, Prefix = spec[3], Opts = opts,
                Title = spec[2] == "yn" ? spec[1] : spec[1] + " (" + spec[2] + ")" };
            // This per-facet test only checks its own facet. PassesSizes joins the facets so that
            // one size must answer all of them.
            f.Test = delegate(CardVM vm, HashSet<string> sel) {
                return vm.SizeNums != null && string.Equals(vm.CatName ?? "", shelf, StringComparison.OrdinalIgnoreCase)
                    && vm.SizeNums.Any(s => SizeAnswers(f, s, sel));   // one of ITS sizes answers - not one size per facet
            };
            keep.Add(f);
        }
        // The hint goes on the last size facet only, so it shows once under the group.
        if (keep.Count > 0) keep[keep.Count - 1].Hint = "Read from the " + shelf + " sizes: a piece shows when one of its sizes answers every number ticked.";
        return keep;
    }

    // The picked shelf's own numbers: every ticked size facet must be answered, and by ONE
    // SIZE, not by one number per facet. Reports true when no size facet is on, so a shelf
    // that was never opened narrows exactly as before.
    bool PassesSizes(CardVM c) {
        List<KeyValuePair<FacetDef, HashSet<string>>> on = null;
        foreach (var f in _tests)
            if ((f.Id ?? "").StartsWith(SizeFacetPrefix, StringComparison.Ordinal)) {
                HashSet<string> h;
                if (_sel.TryGetValue(f.Id, out h) && h.Count > 0) (on ?? (on = new List<KeyValuePair<FacetDef, HashSet<string>>>())).Add(new KeyValuePair<FacetDef, HashSet<string>>(f, h));
            }
        if (on == null) return true;
        // Once any size facet is ticked, pieces off the current shelf or without recorded sizes
        // are dropped.
        if (c.SizeNums == null || !string.Equals(c.CatName ?? "", _shelfKey ?? "", StringComparison.OrdinalIgnoreCase)) return false;
        // The same size must answer every ticked facet. A piece with a short bench and a separate
        // tall bench does not pass "short and tall".
        return c.SizeNums.Any(s => on.All(kv => SizeAnswers(kv.Key, s, kv.Value)));
    }

    // When the chosen shelf changes, the size tickings read from the old shelf are dropped
    // and the facets are built again for the new one.
    void SyncShelf() {
        // Facets are rebuilt only when the picked shelf really differs, comparing without regard
        // to case.
        if (!IsFurn() || string.Equals(ShelfKey(), _shelfKey ?? "", StringComparison.OrdinalIgnoreCase)) return;
        // ToList copies the keys first, because removing from _sel while enumerating its keys
        // would throw.
        foreach (var k in _sel.Keys.Where(k => k.StartsWith(SizeFacetPrefix, StringComparison.Ordinal)).ToList()) _sel.Remove(k);
        BuildProfile(); CountFacets(); BuildFacets();

    }


    // Nothing looked for and nothing filtered, in a furniture library, is not "nothing"
    // to show - it is every one of thousands of pieces, lined up in one grid. Until the
    // user has searched or ticked something, the dialog shows one tile per kind of piece.
    // A search, or any ticked choice, brings the grid back.
    bool ShelvesFirst() {
        if (!IsFurn()) return false;
        if (SearchBox != null && (SearchBox.Text ?? "").Trim().Length > 0) return false;
        foreach (var kv in _sel) if (kv.Value != null && kv.Value.Count > 0) return false;
        return true;
    }

    // The tile's "shelf numbers" line: the kinds of number this shelf answers to. Reads the
    // shelf the way ShelfBands and WithWithout decide for the filters themselves, so it never
    // names a number that would offer fewer than two choices.
    string ShelfNumberWords(string shelf) {
        var sizes = OnShelf(shelf).Where(c => c.SizeNums != null).SelectMany(c => c.SizeNums).ToList();
        var w = new List<string>();
        foreach (var spec in ShelfNumbers) {
            var vals = sizes.Where(s => s.ContainsKey(spec[0])).Select(s => s[spec[0]]).ToList();
            var opts = spec[2] == "yn" ? WithWithout(vals, spec[1]) : ShelfBands(vals, spec[2]);
            if (opts.Count >= 2) w.Add(spec[1]);
        }
        return string.Join(" · ", w.ToArray());
    }

    void ShowShelves() {
        if (ShelfWall == null || Rows == null) return;
        bool show = ShelvesFirst();
        ShelfWall.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        Rows.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        // The back link shows only while the grid is up in a furniture library.
        if (ShelfBack != null) ShelfBack.Visibility = IsFurn() && !show ? Visibility.Visible : Visibility.Collapsed;  // searching inside a shelf: one click out
        if (!show) return;                                   // the list shows what the filters keep
        ShelfHost.Children.Clear();
        var shelves = SubCats();
        foreach (var c in shelves) ShelfHost.Children.Add(ShelfTile(c));
        if (CountLine != null) CountLine.Text = shelves.Count.ToString()
            + (shelves.Count == 1 ? " shelf · " : " shelves · ") + _all.Count.ToString() + " " + Noun();
    }

    Border ShelfTile(Category c) {
        string name = c.Name ?? "";
        var here = OnShelf(name);
        int makers = here.SelectMany(v => v.Facets.ContainsKey("Brand") ? v.Facets["Brand"] : new string[0])
                         .Distinct(StringComparer.OrdinalIgnoreCase).Count();

        var s = new StackPanel();
        var art = new Grid { Height = 84, Background = B("HnSunken") };
        // The glyph stays null if the path data fails to parse. The hover handlers check for that
        // and the tile is still shown.
        Path glyph = null; // captured by the hover handlers below
        try { glyph = new Path { Data = Geometry.Parse(FurnGlyphFor(name)), Stroke = B("HnInk2"), StrokeThickness = 1.6,
                              StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round,
                              StrokeEndLineCap = PenLineCap.Round, Width = 44, Height = 44,
                              Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center,
                              VerticalAlignment = VerticalAlignment.Center };
            art.Children.Add(glyph); } catch (Exception ex) { Fault.Note("LibraryFinder — a shelf glyph did not parse", ex); }
        s.Children.Add(art);

        var txt = new StackPanel { Margin = new Thickness(7, 5, 7, 6) };
        txt.Children.Add(new TextBlock { Text = name, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
            Foreground = B("HnInk"), TextTrimming = TextTrimming.CharacterEllipsis });
        txt.Children.Add(new TextBlock { Text = here.Count == 0 ? "Empty"
            : (here.Count.ToString() + " " + (here.Count == 1 ? NounSingular() : Noun())
               + (makers > 0 ? " · " + makers.ToString() + (makers == 1 ? " maker" : " makers") : "")),
            FontSize = 10.5, Foreground = B("HnInk3"), Margin = new Thickness(0, 1, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis });
        string nums = ShelfNumberWords(name);
        txt.Children.Add(new TextBlock { Text = nums, FontSize = 9.5, Foreground = B("HnInk3"),
            Margin = new Thickness(0, 3, 0, 0), MinHeight = 13, TextTrimming = TextTrimming.CharacterEllipsis });
        s.Children.Add(txt);

        var tile = new Border { Width = TileW, Margin = new Thickness(0, 0, 8, 8), Background = B("HnPanel"),
            BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1), Cursor = Cursors.Hand, Child = s,
            ToolTip = "Open the " + name + " shelf" + (nums.Length > 0 ? "\nFiltered by its own numbers: " + nums : "") };
        tile.MouseEnter += (a, b) => { tile.BorderBrush = B("HnSelEdge"); if (glyph != null) glyph.Stroke = B("HnInk"); };
        tile.MouseLeave += (a, b) => { tile.BorderBrush = B("HnEdge"); if (glyph != null) glyph.Stroke = B("HnInk2"); };
        // The handler works on this copy of the category.
        var cat = c;
        tile.MouseLeftButtonUp += (a, b) => { try { PickCategory(cat); Refresh(false); } catch (Exception ex) { Fault.Note("LibraryFinder — a shelf did not open", ex); } };
        return tile;
    }

    void ShelfBack_Click(object sender, MouseButtonEventArgs e) {
        // Clearing every choice, the family and the search makes ShelvesFirst true again, so the
        // shelf tiles return.
        try { _sel.Clear(); _fam = null; if (SearchBox != null) SearchBox.Text = ""; Refresh(false); }
        catch (Exception ex) { Fault.Note("LibraryFinder — the shelves did not come back", ex); }
    }

    // The card a site shelf's rows make, by the card type registered for the shelf's head.
    // Null when the shelf holds nothing recognised as a site type.
    internal static SiteCard SiteCardOfRows(Category shelf, IDictionary<string, string> rows) {
        string head = Libraries.SiteHeadOfShelf(shelf);
        string type = SiteDoors.CardOfHead(head);
        // An empty type means the shelf's head has no registered card.
        if (type.Length == 0) return null;
        string start = SiteDoors.StartKey(head, new string[0]) ?? "";
        // The rows are copied into an ordinal, case-sensitive dictionary before the card reads
        // them. A null rows argument gives an empty one.
        return SiteCards.Of(type, start, new Dictionary<string, string>(rows ?? new Dictionary<string, string>(), StringComparer.Ordinal));
    }

    // The card's own picture; any fault is noted and null is returned.
    internal static CardPic SitePicture(LandscapeSuite.Core.SiteElements.SiteCard card) {
        try {
            var w = card as WallCard;
            if (w != null) return WallPicture.Of(w, false, new WallPicture.Looks());
            var g = card as GateCard;
            if (g != null) return GatePicture.Of(g, false);
            var f = card as FenceCard;
            if (f != null) return FencePicture.Of(f, false);
            var ch = card as ChannelCard;
            if (ch != null) return ChannelPicture.Of(ch, false);
            var p = card as PlanterCard;
            if (p != null) return PlanterPicture.Of(p, false, new PlanterPicture.Looks());
        } catch (Exception ex) { Fault.Note("LibraryFinder — a site type's picture was not drawn", ex); }
        return null;
    }
}
}
