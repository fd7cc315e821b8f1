/*
 * Turns catalogue entries into finder cards and the facet panels that filter them, for hard
 * landscaping and for lighting. The Describe methods read a card's property dictionary plus the
 * size rows or light variants held for its definition id, write string tokens into vm.Facets and
 * numbers into vm.Num, set Line2 and badge marks, and pass text to Haystack for search. The
 * Profile methods append FacetDef entries to _facets whose options and Test delegates later read
 * those same keys, so names such as "cct", "fin", "ip", "wmin" and "wmax" must agree on both
 * sides. The static helpers map free-text category, finish, material and fixing words to fixed
 * tokens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Data;
namespace LandscapeSuite.UI
{
    public partial class LibraryFinderWindow
    {
        /// <summary>
        /// The patterns are tried in order and the first match wins, so "Sandstone" becomes Stone
        /// before the Aggregates "Sand" test runs, and "Stone Paver" becomes Stone rather than
        /// Concrete. A null or unmatched name falls through to "Edges &amp; special".
        /// </summary>
        internal static string FamilyOf(string cat)
        {
            var c = cat ?? "";
            if (System.Text.RegularExpressions.Regex.IsMatch(c, @"Marble|Granite|Limestone|Sandstone|Slate|Quartzite|Basalt|Travertine|Cobble|Stone", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return "Stone";
            if (System.Text.RegularExpressions.Regex.IsMatch(c, @"Concrete|Interlock|Paver|Block", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return "Concrete";
            if (System.Text.RegularExpressions.Regex.IsMatch(c, @"Deck|Wood|Timber", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return "Wood";
            if (System.Text.RegularExpressions.Regex.IsMatch(c, @"Porcelain|Ceramic|Tile", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return "Ceramic";
            if (System.Text.RegularExpressions.Regex.IsMatch(c, @"Gravel|Gabion|Stepping|Aggregate|Pebble|Sand", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return "Aggregates";
            return "Edges & special";
        }
        /// <summary>
        /// Builds a hard-landscaping card from its material, finish, colour and maker properties
        /// and from the size rows stored under its definition id.
        /// </summary>
        private void DescribeHard(CardVM vm, Dictionary<string, string> p)
        {
            var f = vm.Facets;
            var mat = Get(p, "material"); var fin = Get(p, "finish"); var col = Get(p, "colour"); var maker = Get(p, "manufacturer");
            var cols = new List<string>();
            var tl = col.ToLowerInvariant();
            // Each HardColours entry holds a name and a hex value. Every name found as a substring
            // of the colour text becomes a token, so one colour text can give several tokens, in
            // HardColours order.
            foreach (var c in HardColours) if (tl.Contains(c[0].ToLowerInvariant())) cols.Add(c[0]);
            if (cols.Count > 0) f["colour"] = cols.ToArray();
            List<BlockSize> sz = null;
            // With no size map or no id, sz stays null, so the card gets a sizes count of 0 and no
            // thickness mark.
            if (_sizes != null && vm.Def != null && vm.Def.Id != null)
                _sizes.TryGetValue(vm.Def.Id, out sz);
            // tmin starts at MaxValue and tmax at 0, so a later tmax > 0 means at least one
            // positive thickness was parsed.
            var digits = new List<string>(); var tmin = double.MaxValue; var tmax = 0.0;
            if (sz != null) foreach (var b in sz)
            {
                if (!string.IsNullOrEmpty(b.Label)) digits.Add(b.Label);
                var t = Num(b.Thickness);
                // For example, thicknesses 30, 40 and 60 give tmin 30 and tmax 60 and the mark
                // "30–60 mm". If every row is 40, the mark is "40 mm".
                if (t.HasValue) { tmin = Math.Min(tmin, t.Value); tmax = Math.Max(tmax, t.Value); }
            }
            vm.Num["sizes"] = sz == null ? 0 : sz.Count;
            vm.Cover = true;
            // Empty parts are dropped, so a lone material shows with no separator. When both parts
            // are empty, the category name is used instead.
            var line2 = string.Join(" · ", new[] { mat, fin }.Where(x => x.Length > 0));
            vm.Line2 = line2.Length > 0 ? line2 : vm.CatName;
            if (cols.Count > 0)
            {
                // The swatch takes its hex from the first matched colour, but its label is the
                // full colour text.
                var cc = HardColours.First(c => c[0] == cols[0]);
                vm.Marks.Add(MarkVM.Swatch(Hex(cc[1]), col));
            }
            if (tmax > 0) vm.Marks.Add(MarkVM.Word((tmin == tmax ? Fmt(tmax) : Fmt(tmin) + "–" + Fmt(tmax)) + " mm", B("HnEdge2"), "thickness"));
            Haystack(vm, new[] { mat, fin, col, maker, vm.Def.Description ?? "" });
        }
        /// <summary>
        /// Rounds to two decimals and prints with the invariant culture, so the decimal mark is
        /// always '.': 7.5 prints "7.5" and 12.0 prints "12".
        /// </summary>
        private static string Fmt(double v) { return (System.Math.Round(v * 100) / 100).ToString(System.Globalization.CultureInfo.InvariantCulture); }
        private void HardProfile()
        {
            // In site mode the categories form a flat "Shelves" list. Otherwise they form a tree
            // grouped by FamilyOf.
            _facets.Add(new FacetDef { ShowEmpty = true, Id = CatFacet, Title = IsSite() ? "Shelves" : "Categories", Kind = IsSite() ? FacetKind.List : FacetKind.Tree, Open = true,
                Opts = SubCats().Select(c => new FacetOpt { V = c.Name, L = c.Name, Sub = IsSite() ? null : FamilyOf(c.Name) }).ToList() });
            // Site mode hands over to SiteProfile and returns, so the colour wheel is added only
            // outside site mode.
            if (IsSite()) { SiteProfile(); return; }
            // The wheel's options use the same HardColours names that DescribeHard writes into the
            // "colour" facet, which is how a wheel pick matches cards.
            _facets.Add(new FacetDef { Id = "wheel", Title = "Colour Wheel", Kind = FacetKind.Wheel, Open = true, Centre = "Colour", Targets = new[] { "colour" }, TargetLabels = new[] { "colour" },
                Opts = HardColours.Select(c => new FacetOpt { V = c[0], L = c[0], Hex = c[1] }).ToList() });
        }
        private static string KHex(int k)
        {
            // Returns the hex of the KelvinHex key closest to k. The search starts at 3000, which
            // the chips below show is a key. The strict < keeps the earlier candidate on a tie.
            // For example, 2900 picks 3000, at a distance of 100, over 2700, at 200.
            var nearest = 3000; foreach (var n in KelvinHex.Keys) if (Math.Abs(n - k) < Math.Abs(nearest - k)) nearest = n;
            return KelvinHex[nearest];
        }
        // Pictogram by category-name keyword.
        internal static string LightGlyphFor(string cat)
        {
            // Keywords are plain substring tests tried in order, so "Wall washer LED" gives "wall"
            // before the linear test is reached. "up" also matches any longer word that contains
            // it.
            string t = (cat ?? "").ToLowerInvariant(), key = "other";
            if (t.Contains("bollard")) key = "bollard";
            else if (t.Contains("pole") || t.Contains("column") || t.Contains("mast") || t.Contains("street")) key = "pole";
            else if (t.Contains("wall")) key = "wall";
            else if (t.Contains("down") || t.Contains("ceiling")) key = "down";
            else if (t.Contains("up") || t.Contains("ground") || t.Contains("ingrade") || t.Contains("recess")) key = "up";
            else if (t.Contains("flood")) key = "flood";
            else if (t.Contains("spot") || t.Contains("projector")) key = "spot";
            else if (t.Contains("linear") || t.Contains("strip") || t.Contains("led") || t.Contains("flex") || t.Contains("profile")) key = "linear";
            else if (t.Contains("step") || t.Contains("stair")) key = "step";
            else if (t.Contains("garden") || t.Contains("path") || t.Contains("spike")) key = "garden";
            else if (t.Contains("feature") || t.Contains("underwater") || t.Contains("pool")) key = "feature";
            // First throws if LightGlyphs has no entry for the chosen key, so the table needs a
            // row for each key, including "other".
            return LightGlyphs.First(g => g[0] == key)[1];
        }
        // The catalogue words finishes as it pleases.
        internal static string[] FinishKinds(string s)
        {
            string t = (s ?? "").ToLowerInvariant();
            var r = new List<string>();
            // Each test is independent, so one text can give several tokens. Numeric codes are
            // matched as plain text. For example, "ral 9005 black" gives "black" and "ral".
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"graphit|anthrac|7016|9004|dark grey|charcoal")) r.Add("graphite");
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"\bblack|9005|noir")) r.Add("black");
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"silver|alumin|9006|9007|grey \(|natural")) r.Add("silver");
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"white|9016|9010")) r.Add("white");
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"bronze|brown|8019|corten|rust")) r.Add("bronze");
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"stainless|inox|316")) r.Add("stainless");
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"\bral|35-colo|colour|color")) r.Add("ral");
            return r.ToArray();
        }
        private void DescribeLight(CardVM vm, Dictionary<string, string> p)
        {
            // Builds a lighting card from its properties and from every variant stored under its
            // definition id. Facet tokens, numeric ranges and marks are all merged across the
            // variants.
            var f = vm.Facets; string brand = Cap1(LandscapeSuite.Core.LightRef.Brand(vm.Def, p)), fam = LandscapeSuite.Core.LightRef.Family(p), lt = Get(p, "light_type");
            List<LightVariant> vs = null;
            if (_vars != null && vm.Def != null && vm.Def.Id != null)
                _vars.TryGetValue(vm.Def.Id, out vs);
            if (brand.Length > 0) f["Brand"] = new[] { brand };
            var ipt = LandscapeSuite.Core.LightFacets.IpTokens(Get(p, "ip_rating"), vs);
            var cct = LandscapeSuite.Core.LightFacets.CctTokens(Get(p, "colour_temp"), vs);
            var mount = LandscapeSuite.Core.LightFacets.MountTokens(Get(p, "mounting"), vs, lt, vm.CatName);
            if (cct.Length > 0) f["cct"] = cct;
            if (mount.Length > 0) f["Mounting"] = mount;
            // gi keeps the highest IK number seen in any text it is given. For example, "IK08 /
            // IK10" leaves ik at 10.
            int ip = 0, ik = 0; Action<string> gi = s => { if (string.IsNullOrEmpty(s)) return; foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(s, @"IK\s?(\d{2})", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) { int v; if (int.TryParse(m.Groups[1].Value, out v)) ik = Math.Max(ik, v); } };
            // Each IP token is read after its first two characters. "IP65" gives 65, the highest
            // value is kept, and tokens that don't parse are skipped.
            foreach (var t in ipt) { int v; if (int.TryParse(t.Substring(2), out v)) ip = Math.Max(ip, v); }
            if (ip > 0) vm.Num["ip"] = ip;
            gi(Get(p, "ik_rating")); if (vs != null) foreach (var v in vs) gi(v.Ik); if (ik > 0) vm.Num["ik"] = ik;
            // The card's facets are built from its variants too: the range's watts, lumens, beams and finishes.
            var wmin = double.MaxValue; var wmax = 0.0; var lmin = double.MaxValue; var lmax = 0.0;
            var beams = new List<double>(); var cris = new List<double>(); var fins = new List<string>(); var codes = new System.Text.StringBuilder();
            // The card's own wattage seeds the range, and the variants widen it.
            var w = Num(Get(p, "wattage")); if (w.HasValue) { wmin = Math.Min(wmin, w.Value); wmax = Math.Max(wmax, w.Value); }
            var be = Num(Get(p, "beam_angle")); if (be.HasValue) beams.Add(be.Value); fins.AddRange(FinishKinds(Get(p, "finish")));
            if (vs != null) foreach (var v in vs)
                {
                    var ww = Num(v.Wattage); if (ww.HasValue) { wmin = Math.Min(wmin, ww.Value); wmax = Math.Max(wmax, ww.Value); }
                    var hh = Num(v.Lumen); if (hh.HasValue) { lmin = Math.Min(lmin, hh.Value); lmax = Math.Max(lmax, hh.Value); }
                    var bb = Num(v.Beam); if (bb.HasValue) beams.Add(bb.Value);
                    var rr = Num(v.Cri); if (rr.HasValue) cris.Add(rr.Value);
                    fins.AddRange(FinishKinds(v.Finish));
                    // Each code is added twice, once as written and once with its spaces removed,
                    // so a search for "AB 12" or "AB12" finds the card either way.
                    if (!string.IsNullOrEmpty(v.Code)) codes.Append(' ').Append(v.Code).Append(' ').Append(v.Code.Replace(" ", ""));   // carry the spaceless code too, so a code typed without spaces still matches
                }
            // The min/max pairs are stored only when a positive maximum was found, so Spans
            // rejects cards that have no range.
            if (wmax > 0) { vm.Num["wmin"] = wmin; vm.Num["wmax"] = wmax; }
            if (lmax > 0) { vm.Num["lmin"] = lmin; vm.Num["lmax"] = lmax; }
            // If no positive wattage came from the range, the parsed property is used, or 0 if it
            // is absent.
            vm.Watts = wmax > 0 ? wmax : (w.HasValue ? w.Value : 0);
            var beamBands = new List<string>();
            // Angles fall into half-open bands, and repeats collapse to one token. For example, 15
            // is narrow, 24 is medium, 90 is wide and 120 is diffuse.
            foreach (var b in beams) { string bb = b < 20 ? "narrow" : b < 45 ? "medium" : b <= 90 ? "wide" : "diffuse"; if (!beamBands.Contains(bb)) beamBands.Add(bb); }
            if (beamBands.Count > 0) f["beam"] = beamBands.ToArray();
            // The thresholds add up: a CRI of 92 gives both "80" and "90", so either chip matches
            // it.
            var criL = new List<string>(); if (cris.Any(c => c >= 80)) criL.Add("80"); if (cris.Any(c => c >= 90)) criL.Add("90");
            if (criL.Count > 0) f["cri"] = criL.ToArray();
            var fin = Arr(fins); if (fin.Length > 0) f["fin"] = fin;
            vm.Line2 = string.Join(" · ", new[] { brand, fam }.Where(x => x.Length > 0));
            if (vm.Line2.Length == 0) vm.Line2 = lt.Length > 0 ? lt : vm.CatName;
            if (ip > 0) vm.Marks.Add(MarkVM.Word("IP" + ip, B("HnEdge2"), "ingress protection"));
            if (wmax > 0) vm.Marks.Add(MarkVM.Word((wmin == wmax ? Fmt(wmax) : Fmt(wmin) + "–" + Fmt(wmax)) + " W", B("HnEdge2"), "wattage"));
            // Tokens such as "3000K" lose their K. Non-numeric tokens such as tunable ones drop
            // out, and the rest are sorted. For example, 2700K and 4000K show as "2.7/4K",
            // coloured by the lowest temperature through KHex.
            var ks = cct.Select(t => { int v; return int.TryParse(t.TrimEnd('K', 'k'), out v) ? v : 0; }).Where(v => v > 0).OrderBy(v => v).ToList();
            if (ks.Count > 0) vm.Marks.Add(MarkVM.Word(string.Join("/", ks.Select(v => (v / 1000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)).ToArray()) + "K", Hex(KHex(ks[0])), "colour temperature"));
            Haystack(vm, new[] { fam, lt, Get(p, "mounting"), codes.ToString() });
        }
        private void LightProfile(Comparison<CardVM> byName)
        {
            // The maker and mounting options come from Seen, and their keys "Brand" and "Mounting"
            // match what DescribeLight writes.
            _facets.Add(new FacetDef { Id = "Brand", Title = "Maker", Prefix = "maker: ", Kind = FacetKind.Icons, Open = true,
                Opts = Seen("Brand", null).Select(o => { o.Logo = PictureIn("Brands", o.V); return o; }).ToList() });
            _facets.Add(new FacetDef { ShowEmpty = true, Id = CatFacet, Title = "Light Type", Kind = FacetKind.Icons, Open = true,
                Opts = SubCats().Select(c => new FacetOpt { V = c.Name, L = c.Name, Glyph = LightGlyphFor(c.Name) }).ToList() });
            _facets.Add(new FacetDef { Id = "Mounting", Title = "Mounting", Prefix = "mounting: ", Kind = FacetKind.Chips, Opts = Seen("Mounting", null).ToList() });
            var cct = new FacetDef { Id = "cct", Title = "Colour Temperature", Kind = FacetKind.Chips,
                Opts = new List<FacetOpt>
                {
                    new FacetOpt { V = "2200", L = "2200 K", Hex = KelvinHex[2200] },
                    new FacetOpt { V = "2700", L = "2700 K", Hex = KelvinHex[2700] },
                    new FacetOpt { V = "3000", L = "3000 K", Hex = KelvinHex[3000] },
                    new FacetOpt { V = "3500", L = "3500 K", Hex = KelvinHex[3500] },
                    new FacetOpt { V = "4000", L = "4000 K", Hex = KelvinHex[4000] },
                    new FacetOpt { V = "5000", L = "5000 K +", Hex = KelvinHex[5700] },
                    new FacetOpt { V = "tun", L = "tunable" },
                    new FacetOpt { V = "rgb", L = "RGB / RGBW" }
                },
                Test = (vm, sel) =>
                {
                    // A card with no "cct" tokens never matches. Otherwise any one selected option
                    // is enough, and the options are ORed.
                    string[] toks; if (!vm.Facets.TryGetValue("cct", out toks)) return false;
                    foreach (var s in sel)
                    {
                        if (s == "tun") { if (!toks.Any(k => k.IndexOf("tunable", StringComparison.OrdinalIgnoreCase) >= 0)) continue; return true; }
                        if (s == "rgb") { if (!toks.Any(k => k.StartsWith("RGB", StringComparison.OrdinalIgnoreCase))) continue; return true; }
                        int want; if (!int.TryParse(s, out want)) continue;
                        // The "5000" chip matches 5000 K or above, so a 5700 K fitting counts.
                        // Every other chip needs an exact value.
                        foreach (var k in toks) { int n; if (int.TryParse(k.TrimEnd('K', 'k'), out n) && (want == 5000 ? n >= 5000 : n == want)) return true; }
                    }
                    return false;
                } };
            _facets.Add(cct);
            // The IP and IK bands have only a lower bound, with an open top, so each reads as "at
            // least".
            _facets.Add(Group("prot", "Protection", new[] {
                Range("ip", "IP — AT LEAST", "IP ≥ ", "ip", Band("44", "IP44", 44, double.MaxValue), Band("54", "IP54", 54, double.MaxValue), Band("65", "IP65", 65, double.MaxValue), Band("66", "IP66", 66, double.MaxValue), Band("67", "IP67", 67, double.MaxValue), Band("68", "IP68", 68, double.MaxValue)),
                Range("ik", "IK — AT LEAST", "IK ≥ ", "ik", Band("7", "IK07", 7, double.MaxValue), Band("8", "IK08", 8, double.MaxValue), Band("10", "IK10", 10, double.MaxValue)) }));
            var wFac = Range("w", "WATTAGE", "", "wmax", Band("a", "≤ 5 W", 0, 5), Band("b", "5 – 15", 5, 15), Band("c", "15 – 40", 15, 40), Band("d", "40 – 100", 40, 100), Band("e", "100 W +", 100, double.MaxValue));
            // Replaces the single-number test with an overlap test against the card's wmin/wmax
            // range.
            wFac.Test = (vm, sel) => Spans(wFac, vm, sel, "wmin", "wmax");
            var lFac = Range("lm", "LUMEN OUTPUT", "", "lmax", Band("a", "≤ 300 lm", 0, 300), Band("b", "300 – 1k", 300, 1000), Band("c", "1k – 3k", 1000, 3000), Band("d", "3k – 10k", 3000, 10000), Band("e", "10k +", 10000, double.MaxValue));
            lFac.Test = (vm, sel) => Spans(lFac, vm, sel, "lmin", "lmax");
            _facets.Add(Group("power", "Power and light", new[] { wFac, lFac,
                Chips("beam", "BEAM", "beam ", new FacetOpt { V = "narrow", L = "narrow < 20°" }, new FacetOpt { V = "medium", L = "medium 20 – 45°" }, new FacetOpt { V = "wide", L = "wide 45 – 90°" }, new FacetOpt { V = "diffuse", L = "diffuse > 90°" }),
                Chips("cri", "COLOUR RENDERING", "", new FacetOpt { V = "80", L = "CRI 80 +" }, new FacetOpt { V = "90", L = "CRI 90 +" }) }));
            _facets.Add(Chips("fin", "Finish", "finish: ",
                new FacetOpt { V = "graphite", L = "graphite · anthracite", Hex = "#3b3d40" }, new FacetOpt { V = "black", L = "black", Hex = "#111111" }, new FacetOpt { V = "silver", L = "silver · aluminium", Hex = "#b9bcc0" }, new FacetOpt { V = "white", L = "white", Hex = "#f4f4f2" }, new FacetOpt { V = "bronze", L = "bronze · brown · corten", Hex = "#6b4a2e" }, new FacetOpt { V = "stainless", L = "stainless", Hex = "#c9cdd1" }, new FacetOpt { V = "ral", L = "any RAL" }));
        }
        // Spans rather than tests one number: a fitting rated "31 W to 62 W" belongs in the "40 – 100" box.
        private static bool Spans(FacetDef f, CardVM vm, HashSet<string> sel, string minKey, string maxKey)
        {
            // Tests only the first selected option it enumerates. A value that names no band lets
            // every card through.
            var want = sel.FirstOrDefault();
            var b = f.Opts.FirstOrDefault(o => string.Equals(o.V, want, StringComparison.OrdinalIgnoreCase));
            if (b == null) return true;
            double lo, hi; if (!vm.Num.TryGetValue(minKey, out lo) || !vm.Num.TryGetValue(maxKey, out hi)) return false;
            // A band's lower edge is inclusive and its upper edge exclusive. For example, a fixed
            // 15 W fitting fails "5 – 15" because 15 < 15 is false, and passes "15 – 40". A 31–62
            // W range fails "5 – 15" but passes "40 – 100".
            return hi >= b.Lo && lo < b.Hi;
        }
        internal static string FurnGlyphFor(string cat)
        {
            string t = (cat ?? "").ToLowerInvariant(), key = "other";
            // The first keyword in this order wins, so "tree bench" gives seating rather than
            // grilles.
            if (t.Contains("seat") || t.Contains("bench")) key = "seating";
            else if (t.Contains("bin") || t.Contains("litter") || t.Contains("waste")) key = "bins";
            else if (t.Contains("bollard")) key = "bollards";
            else if (t.Contains("cycle") || t.Contains("bike")) key = "cycle";
            else if (t.Contains("planter") || t.Contains("pot")) key = "planters";
            else if (t.Contains("shade") || t.Contains("shelter") || t.Contains("pergola") || t.Contains("canop")) key = "shade";
            else if (t.Contains("table") || t.Contains("picnic")) key = "tables";
            else if (t.Contains("grille") || t.Contains("grate") || t.Contains("tree")) key = "grilles";
            else if (t.Contains("sign")) key = "signage";
            else if (t.Contains("play")) key = "play";
            return FurnGlyphs.First(g => g[0] == key)[1];
        }
        // Material words found in the catalogue's own phrasing.
        internal static string[] MaterialKinds(string s)
        {
            string t = (s ?? "").ToLowerInvariant();
            var r = new List<string>();
            // The tests don't exclude each other, so "stainless steel" gives both "steel" and
            // "stainless".
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"steel|galvani|iron|metal")) r.Add("steel");
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"stainless|inox")) r.Add("stainless");
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"corten|cor-ten|weathering")) r.Add("corten");
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"alumin")) r.Add("aluminium");
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"wood|timber|oak|iroko|hardwood|pine|larch|bamboo")) r.Add("timber");
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"concrete|utc|hpc|precast")) r.Add("concrete");
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"stone|granite|marble|carrara|porfido|verona")) r.Add("stone");
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"recycl|plastic|polyeth|hdpe|composite|wpc")) r.Add("recycled");
            return r.ToArray();
        }
        // How a piece is fixed, from the fixing/installation words; nothing stated, no answer.
        internal static string FixKind(string s)
        {
            string t = (s ?? "").ToLowerInvariant();
            if (t.Length == 0) return null;
            // Free-standing words are checked first, so "free-standing on foundation" counts as
            // free-standing. Any other non-empty text with no below-ground word counts as bolted.
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"free|standing|loose|movable|mobile")) return "free-standing";
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"below|embed|concret|foundation|ground installation|pole")) return "below ground";
            return "bolted";
        }
    }
}
