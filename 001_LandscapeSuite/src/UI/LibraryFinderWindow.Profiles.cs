/*
 * Sets up the finder window's search profile for the current library kind: which facets and sorts
 * it offers, its search placeholder and footer line, and how each card is turned into facet
 * values, numbers, marks and a lowercase search text. BuildProfile picks a profile from Kind() and
 * then flattens the facets into _tests, opening groups into their members and a colour wheel into
 * one chip test per wheel target. Describe runs per card and fills vm.Facets. Seen counts those
 * values across _all, and the tests match against them. Only the "soft" kind has both its
 * describing and its profile code in this file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public partial class LibraryFinderWindow : Window
    {
        /// <summary>The values any card has under a facet, counted, alphabetical
        /// on a tie.</summary>
        FacetOpt[] Seen(string facetId, Func<string, string> label)
        {
            // Counts how many cards carry each value. Keys ignore case, so "Red" and "red" add to
            // one count.
            var hit = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Keeps the spelling from the first card that had the value, used as the option's
            // value and label. Example: "Red" then "red" gives a single option, "Red".
            var first = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var v in _all)
            {
                string[] have;
                // Cards without the facet, or with a null array, are skipped rather than counted.
                if (!v.Facets.TryGetValue(facetId, out have) || have == null) continue;
                // Distinct per card, so a card that lists a value twice adds 1, not 2.
                foreach (var h in have.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // TryGetValue leaves n at 0 for a new key, so the first sighting stores 1.
                    int n; hit.TryGetValue(h, out n); hit[h] = n + 1;
                    if (!first.ContainsKey(h)) first[h] = h;
                }
            }
            // Highest count first, then case-insensitive alphabetical. Example: {oak:3, Ash:1,
            // birch:1} gives oak, Ash, birch. With no label function the label is the value
            // itself.
            return hit.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .Select(kv => new FacetOpt { V = first[kv.Key], L = label == null ? first[kv.Key] : label(first[kv.Key]) })
                .ToArray();
        }

        // ---------------------------------------------------- the profiles

        void BuildProfile()
        {
            // Both lists are rebuilt on every call, so a second call replaces the previous
            // profile's facets and sorts instead of adding to them.
            _facets = new List<FacetDef>();
            _sorts = new List<KeyValuePair<string, Comparison<CardVM>>>();
            // Null names compare as empty strings, so unnamed cards sort first under A–Z.
            Comparison<CardVM> byName = (a, b) => string.Compare(a.Name ?? "", b.Name ?? "", StringComparison.OrdinalIgnoreCase);
            // A–Z is always sort 0. A profile can add further sorts after it.
            _sorts.Add(new KeyValuePair<string, Comparison<CardVM>>("A–Z", byName));
            switch (Kind())
            {
                case "soft": SoftProfile(byName); break;
                case "hard": HardProfile(); break;
                case "light": LightProfile(byName); break;
                case "furn": FurnProfile(byName); break;
                // Kinds with no profile get only the category chips, built from SubCats() with
                // ShowEmpty set.
                default:
                    _facets.Add(new FacetDef
                    {
                        ShowEmpty = true,
                        Id = CatFacet, Title = "Categories", Kind = FacetKind.Chips, Open = true,
                        Opts = SubCats().Select(c => new FacetOpt { V = c.Name, L = c.Name }).ToList(),
                    });
                    break;
            }
            // A remembered sort index the new profile lacks falls back to A–Z. Example: 3 with
            // only A–Z registered becomes 0.
            if (_sort < 0 || _sort >= _sorts.Count) _sort = 0;
            // The tests, flattened: a group's members are tested one by one.
            _tests = new List<FacetDef>();
            foreach (var f in _facets)
            {
                // A group is not tested itself; each member facet becomes its own test.
                if (f.Kind == FacetKind.Group)
                {
                    foreach (var g in f.Groups) _tests.Add(g);
                }
                else if (f.Kind == FacetKind.Wheel)
                {
                    // expanded per tab: ticking a colour on one tab tests only
                    // that tab's colours
                    for (int i = 0; i < f.Targets.Length; i++)
                        _tests.Add(new FacetDef
                        {
                            Id = f.Targets[i], Title = f.Title, Kind = FacetKind.Chips,
                            Prefix = (f.TargetLabels != null && i < f.TargetLabels.Length ? f.TargetLabels[i] : f.Targets[i]) + " ", Opts = f.Opts, Counted = false,
                        });
                    // Each expanded test takes the tab label (or the target id when there is no
                    // label) plus a space as its prefix, and is not counted. The chosen wheel tab
                    // is kept if it is still one of this wheel's targets; otherwise it becomes the
                    // first target, so Targets must not be empty.
                    if (_wheelTarget == null || Array.IndexOf(f.Targets, _wheelTarget) < 0) _wheelTarget = f.Targets[0];
                }
                else _tests.Add(f);
            }
            // Both controls are null-checked, so this can run when they are not set.
            if (SearchHint != null) SearchHint.Text = Placeholder();
            if (HeadChip != null) HeadChip.Text = HeadPath();
        }

        /// <summary>
        /// Gives the search box hint text for the current library.
        /// </summary>
        string Placeholder()
        {
            // The site check comes before the kind switch, so a site library gets this text
            // whatever its kind.
            if (IsSite()) return "Search — name, shelf, built of, finish, colour…";
            switch (Kind())
            {
                case "soft": return "Search a plant — botanical, common, Arabic, family, code…";
                case "hard": return "Search — name, material, colour, finish, supplier…";
                case "light": return "Search — name, family, maker, or an article code…  (>20w, <5w compare wattage)";
                case "furn": return "Search — name, maker, type, material, a size code…";
                default: return "Search…";
            }
        }

        /// <summary>
        /// Builds the footer summary line, with every count taken over _all.
        /// </summary>
        string FootCounts()
        {
            int n = _all.Count, c = SubCats().Count;
            // Site libraries hand the card count, category count and on-project count to SiteDoors
            // to word.
            if (IsSite()) return Core.SiteElements.SiteDoors.FootCounts(n, c, _all.Count(v => v.OnJob));
            switch (Kind())
            {
                case "soft":
                    // A plant counts as "in both sources" when its "src" facet holds "both", which
                    // DescribeSoft sets.
                    int both = _all.Count(v => Overlaps(v, "src", new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "both" }, false));
                    return n + " plants · " + c + " categories · " + both + " in both sources · " + _all.Count(v => v.OnJob) + " on this project";
                case "hard": return n + " materials · " + c + " categories · " + _all.Count(v => v.OnJob) + " on this project";
                case "light":
                {
                    int codes = 0; double d;
                    // Each card's "codes" number is truncated to int and summed. Cards without it
                    // add nothing. Example: 2.0 and 3.0 give 5.
                    foreach (var v in _all) if (v.Num.TryGetValue("codes", out d)) codes += (int)d;
                    // Makers are the distinct Brand values over all cards, compared without case.
                    // Cards with no Brand contribute an empty array.
                    int makers = _all.SelectMany(v => v.Facets.ContainsKey("Brand") ? v.Facets["Brand"] : new string[0]).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                    return n + " fittings · " + codes + " article codes · " + makers + " makers · " + _all.Count(v => v.OnJob) + " on this project";
                }
                case "furn":
                    int fm = _all.SelectMany(v => v.Facets.ContainsKey("Brand") ? v.Facets["Brand"] : new string[0]).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                    return n + " pieces · " + fm + " makers · " + c + " categories · " + _all.Count(v => v.OnJob) + " on this project";
                // Noun() supplies the word for the items.
                default: return n + " " + Noun() + " · " + _all.Count(v => v.OnJob) + " on this project";
            }
        }

        // ---------------------------------------------------- describing a card

        /// <summary>The words a card matches against, kept on the card so a
        /// search never walks a dictionary — name, category, tags, and every
        /// facet value.</summary>
        static void Haystack(CardVM vm, params string[] parts)
        {
            // Joins name, category name and tags. A null piece appends nothing to a StringBuilder.
            var s = new StringBuilder();
            s.Append(vm.Name).Append(' ').Append(vm.CatName).Append(' ').Append(vm.Def.Tags);
            // Empty or null extra parts are skipped, so they add no stray spaces.
            foreach (var p in parts) if (!string.IsNullOrEmpty(p)) s.Append(' ').Append(p);
            // Facet values are read at this moment, so the Describe methods call this last, after
            // every facet is set.
            foreach (var f in vm.Facets) foreach (var v in f.Value) s.Append(' ').Append(v);
            // Lowercased once with the invariant culture, so a search only has to lowercase its
            // query.
            vm.Hay = s.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Fills a card's facets, second line, marks and search text from its parameter map p.
        /// </summary>
        void Describe(CardVM vm, Dictionary<string, string> p)
        {
            // Every kind gets the category facet, an empty string when the card has no category
            // name, so the category chips and the search text always have it.
            vm.Facets[CatFacet] = new[] { vm.CatName ?? "" };
            // Marks start fresh, so describing a card again does not stack duplicate marks.
            vm.Marks = new List<MarkVM>();
            switch (Kind())
            {
                case "soft": DescribeSoft(vm, p); break;
                case "hard": DescribeHard(vm, p); break;
                case "light": DescribeLight(vm, p); break;
                case "furn": DescribeFurn(vm, p); break;
                default:
                    // Kinds without their own describer show the trimmed description as the second
                    // line and make it searchable.
                    vm.Line2 = (vm.Def.Description ?? "").Trim();
                    Haystack(vm, vm.Line2);
                    break;
            }
        }

        // ---------------------------------------------------- AUB vocabularies

        /// <summary>The icon names a word map yields, distinct, in order.</summary>
        static string[] IconNames(string group, string words)
        {
            // Each word is mapped to an icon name under the given group by PlantIcons.NameFor.
            return Arr(Words(words).Select(w => PlantIcons.NameFor(group, w)));
        }

        /// <summary>An AUB flower colour resolved onto a colour-wheel button;
        /// compound wheel entries match their parts.</summary>
        internal static string OnWheel(string word)
        {
            // The word is first resolved to a colour name. An empty name means no colour, and the
            // result is null.
            string name = PlantOwnColour.NameOf(word);
            if (name.Length == 0) return null;
            // An exact match, ignoring case, against a wheel entry wins first.
            foreach (var c in Wheel) if (string.Equals(c[0], name, StringComparison.OrdinalIgnoreCase)) return c[0];
            string lower = name.ToLowerInvariant();
            // "grey" is the wheel's spelling
            if (lower.StartsWith("white")) return "White";
            if (lower.StartsWith("gray") || lower.StartsWith("grey")) return "Grey";
            // Checked before the plain "blue" test, otherwise "blue-green" would land on "Blue".
            if (lower.Contains("blue-green") || lower.Contains("blue green")) return "Blue/Blue-green";
            if (lower.StartsWith("blue")) return "Blue";
            // Burgundy and bronze shades go to the Brown button.
            if (lower.Contains("burgundy") || lower.Contains("bronze")) return "Brown";
            // Last resort: the first wheel entry, in wheel order, whose name occurs inside the
            // colour name. Null when none does.
            foreach (var c in Wheel) if (lower.Contains(c[0].ToLowerInvariant())) return c[0];
            return null;
        }

        /// <summary>The wheel colours a free text names, in the order they are
        /// written, each once.</summary>
        internal static string[] ColoursInText(string text)
        {
            // Null or empty text gives an empty array.
            string s = (text ?? "").ToLowerInvariant();
            if (s.Length == 0) return new string[0];
            var hits = new List<KeyValuePair<int, string>>();
            foreach (var t in TextColours)
            {
                // Each TextColours pair is a wheel colour and a regex. Only the first match of
                // each pattern is kept, with its position.
                var m = System.Text.RegularExpressions.Regex.Match(s, t[1]);
                if (m.Success) hits.Add(new KeyValuePair<int, string>(m.Index, t[0]));
            }
            // Sorting by match position keeps the text's order. Example: if the patterns match
            // "white flowers fading to pink", the result is White, Pink. Distinct keeps a colour's
            // first place when two patterns give the same colour.
            return hits.OrderBy(h => h.Key).Select(h => h.Value).Distinct().ToArray();
        }

        // ---------------------------------------------- the soft profile

        void DescribeSoft(CardVM vm, Dictionary<string, string> p)
        {
            var f = vm.Facets;
            // The plant form is the first type word that maps to a "type" icon name, else the
            // category name mapped under "form". It can end up null.
            string form = Words(Get(p, "aub_TypeOfPlants"))
                .Select(w => PlantIcons.NameFor("type", w)).FirstOrDefault(x => x != null)
                ?? PlantIcons.NameFor("form", vm.CatName);
            if (form != null) f["form"] = new[] { form };
            string[] canopy = IconNames("shape", Get(p, "aub_PlantShapes"));
            if (canopy.Length > 0) f["canopy"] = canopy;
            string[] habit = Arr(Words(Get(p, "aub_LeafPersistance")));
            if (habit.Length > 0) f["habit"] = habit;
            string[] light = IconNames("sun", Get(p, "sun"));
            if (light.Length > 0) f["light"] = light;
            string[] water = IconNames("water", Get(p, "water_category"));
            if (water.Length > 0) f["water"] = water;
            string[] salt = IconNames("salt", Get(p, "salinity"));
            if (salt.Length > 0) f["salt"] = salt;
            string[] soil = IconNames("soil", Get(p, "aub_RequiredSoil"));
            if (soil.Length > 0) f["soil"] = soil;
            // Height prefers the mature height and falls back to its minimum. It is stored under
            // "h", the key the height range reads. Spread works the same under "w".
            double? h = Num(Get(p, "mature_height_m")) ?? Num(Get(p, "mature_height_min_m"));
            if (h != null) vm.Num["h"] = h.Value;
            double? w = Num(Get(p, "mature_spread_m")) ?? Num(Get(p, "mature_spread_min_m"));
            if (w != null) vm.Num["w"] = w.Value;
            string[] growth = Arr(Words(Get(p, "growth_rate")));
            if (growth.Length > 0) f["growth"] = growth;
            // the book's own bloom months where it has them; AUB's general
            // seasons where it does not
            string months = Get(p, "bloom_months");
            // When there are no book months, the seasons field is turned into months by AubImport.
            if (months.Length == 0) months = AubImport.SeasonMonths(Get(p, "aub_FlowerSeasons"));
            // Only whole numbers 1–12 survive, kept as strings. Example: "3, 4, 13, x" gives "3"
            // and "4".
            string[] bloom = Arr(months.Split(',').Select(x => x.Trim()).Where(x => { int m; return int.TryParse(x, out m) && m >= 1 && m <= 12; }));
            if (bloom.Length > 0) f["months"] = bloom;
            // the colour map: AUB's colour words first, the book's own words
            // where AUB has none
            string[] fc = Arr(Words(Get(p, "aub_FlowerColors")).Select(OnWheel));
            if (fc.Length == 0) fc = ColoursInText(Get(p, "flowers"));   // the book's own words
            if (fc.Length > 0) f["fcol"] = fc;
            // Growing-season and changing-season colours are pooled into one leaf colour list
            // before mapping.
            string[] lc = Arr(Words(Get(p, "aub_GrowingSeasonColors"))
                .Concat(Words(Get(p, "aub_ChanginSeasonColors"))).Select(OnWheel));
            if (lc.Length == 0) lc = ColoursInText(Get(p, "foliage"));   // the book's own words
            if (lc.Length > 0) f["lcol"] = lc;
            string[] rc = Arr(Words(Get(p, "aub_FruitColors")).Select(OnWheel));
            if (rc.Length == 0) rc = ColoursInText(Get(p, "fruits_propagation"));   // the book's own words
            if (rc.Length > 0) f["rcol"] = rc;
            // Leaf form: each word as AUB writes it.
            foreach (var lf in new[] {
                new [] {"lshape", "aub_LeafShape"}, new [] {"lmargin", "aub_LeafMargins"},
                new [] {"ltype", "aub_LeafType"}, new [] {"lven", "aub_LeafVenation"},
                new [] {"larr", "aub_LeafArrangement"} })
            {
                // An empty leaf field leaves the facet key absent, so Seen and the tests pass over
                // that card.
                string[] lw = Arr(Words(Get(p, lf[1])));
                if (lw.Length > 0) f[lf[0]] = lw;
            }
            string[] uses = Arr(Words(Get(p, "aub_Usages")));
            if (uses.Length > 0) f["uses"] = uses;
            var tol = new List<string>();
            // Frost and heat count only on "Yes", ignoring case. A blank or other word adds
            // nothing.
            if (string.Equals(Get(p, "aub_FrostTolerant"), "Yes", StringComparison.OrdinalIgnoreCase)) tol.Add("frost");
            if (string.Equals(Get(p, "aub_HeatTolerant"), "Yes", StringComparison.OrdinalIgnoreCase)) tol.Add("heat");
            string drought = Get(p, "drought");
            // "intolerant" contains "tolerant", so it is tested separately and vetoes the match.
            if (System.Text.RegularExpressions.Regex.IsMatch(drought, "tolerant|h\\. tolerance", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                && !System.Text.RegularExpressions.Regex.IsMatch(drought, "intolerant", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) tol.Add("drought");
            if (uses.Any(u => u.IndexOf("Pollution Tolerant", StringComparison.OrdinalIgnoreCase) >= 0)) tol.Add("poll");
            // "not toxic" and "not invasive" need an explicit "No". A blank field leaves them out.
            if (string.Equals(Get(p, "aub_Toxicity"), "No", StringComparison.OrdinalIgnoreCase)) tol.Add("notoxic");
            if (string.Equals(Get(p, "aub_InvasivePotential"), "No", StringComparison.OrdinalIgnoreCase)) tol.Add("noinvasive");
            // Unlike the other facets, "tol" is always set, even when empty.
            f["tol"] = tol.ToArray();
            // The source: the book, AUB, both, or typed by hand.
            bool inBook = Get(p, "source").IndexOf("Al-Azhar", StringComparison.OrdinalIgnoreCase) >= 0;
            bool onAub = Get(p, "aub_id").Length > 0;
            // Exactly one source value: "both", "aub", "book", or "yours" when neither applies.
            f["src"] = inBook && onAub ? new[] { "both" } : onAub ? new[] { "aub" } : inBook ? new[] { "book" } : new[] { "yours" };

            string common = Get(p, "common_name"), ar = Get(p, "arabic_name");
            // Common name first, Arabic name when there is no common name.
            vm.Line2 = common.Length > 0 ? common : ar;
            // Marks are added in a fixed order: water icons, sun icons, the form icon, then the
            // source badge.
            foreach (var img in PlantIcons.For("water", Get(p, "water_category"), 15))
                vm.Marks.Add(MarkVM.Of(img.Source, "water: " + img.ToolTip));
            foreach (var img in PlantIcons.For("sun", Get(p, "sun"), 15))
                vm.Marks.Add(MarkVM.Of(img.Source, "light: " + img.ToolTip));
            if (form != null)
            {
                BitmapSource bmp = PlantIcons.Get("type", form);
                // The tooltip is the Forms label for the form id, or the id itself when Forms has
                // no row for it.
                if (bmp != null) vm.Marks.Add(MarkVM.Of(bmp, Forms.Where(x => x[0] == form).Select(x => x[1]).FirstOrDefault() ?? form));
            }
            // Only site entries get a badge, and book-only plants get none.
            if (onAub) vm.Marks.Add(MarkVM.Word(inBook ? "📖🌐" : "🌐", Brushes.Transparent, inBook ? "in the book and on AUB" : "AUB"));
            // Called last, so every facet set above is searchable along with these name fields.
            Haystack(vm, Get(p, "botanical_name"), common, ar, Get(p, "aub_Family"),
                Get(p, "synonym"), Get(p, "code"));
        }

        void SoftProfile(Comparison<CardVM> byName)
        {
            // The same category chips as the default profile, listed even when empty.
            _facets.Add(new FacetDef
            {
                ShowEmpty = true,
                Id = CatFacet, Title = "Categories", Kind = FacetKind.Chips, Open = true,
                Opts = SubCats().Select(c => new FacetOpt { V = c.Name, L = c.Name }).ToList(),
            });
            // Forms rows are id/label pairs. The id selects the "type" icon and must match the
            // form ids DescribeSoft stores.
            var form = Icons("form", "Plant form", "form: ", Forms.Select(x => Ico("type", x[0], x[1])).ToArray());
            form.Open = true;
            _facets.Add(form);
            _facets.Add(Icons("canopy", "Canopy shape", "canopy: ", Shapes.Select(x => Ico("shape", x[0], x[1])).ToArray()));
            // Three targets, one per colour facet DescribeSoft fills. BuildProfile splits the
            // wheel into one test per target.
            _facets.Add(new FacetDef
            {
                Id = "wheel", Title = "Colour Wheel", Kind = FacetKind.Wheel, Open = true, Centre = "Colour",
                Targets = new[] { "fcol", "lcol", "rcol" },
                TargetLabels = new[] { "✿ flower", "❦ leaf", "● fruit" },
                Hint = "a book plant answers from its own words: \"fragrant white flowers\" is White",
                Opts = Wheel.Select(c => new FacetOpt { V = c[0], L = c[0], Hex = c[1] }).ToList(),
            });
            // The option values are "1" to "12" as strings, matching the months DescribeSoft
            // keeps.
            _facets.Add(new FacetDef
            {
                Id = "months", Title = "Blooms in", Prefix = "blooms in ", Kind = FacetKind.Months,
                Hint = "the book's months (Egypt) where it has them; AUB's general seasons for the rest",
                Opts = Enumerable.Range(1, 12).Select(m => O(m.ToString(), m.ToString())).ToList(),
            });
            _facets.Add(Group("lwss", "Light · water · salt · soil", new[] {
                Icons("light", "LIGHT", "light: ", new[] { Ico("light", "full", "Full sun"), Ico("light", "part", "Partial"), Ico("light", "shade", "Shade") }),
                Icons("water", "WATER", "water: ", new[] { Ico("water", "low", "Low"), Ico("water", "moderate", "Moderate"), Ico("water", "high", "High") }),
                Icons("salt", "SALT", "salt: ", new[] { Ico("salt", "low", "Poor"), Ico("salt", "moderate", "Moderate"), Ico("salt", "high", "Good") }),
                Icons("soil", "SOIL", "soil: ", new[] { Ico("soil", "clay", "Clay"), Ico("soil", "loam", "Loam"), Ico("soil", "sand", "Sand") }),
            }));
            // The top band of each range is open-ended, using double.MaxValue as its upper bound.
            _facets.Add(Group("size", "Size", new[] {
                Range("h", "MATURE HEIGHT", "height ", "h", new[] {
                    Band("<1", "under 1 m", 0d, 1d), Band("1–3", "1 – 3 m", 1d, 3d), Band("3–8", "3 – 8 m", 3d, 8d),
                    Band("8–15", "8 – 15 m", 8d, 15d), Band("15+", "over 15 m", 15d, double.MaxValue) }),
                Range("w", "MATURE WIDTH", "spread ", "w", new[] {
                    Band("<1", "under 1 m", 0d, 1d), Band("1–3", "1 – 3 m", 1d, 3d), Band("3–6", "3 – 6 m", 3d, 6d),
                    Band("6–10", "6 – 10 m", 6d, 10d), Band("10+", "over 10 m", 10d, double.MaxValue) }),
                Chips("growth", "GROWTH RATE", "", Growth.Select(x => O(x, x)).ToArray()),
                Chips("habit", "LEAF HABIT", "", Habits.Select(x => O(x, x)).ToArray()),
            }));
            var uses = Chips("uses", "Landscape use", "", Uses.Select(x => O(x, x)).ToArray());
            uses.All = true;
            _facets.Add(uses);
            var tol = Chips("tol", "Tolerances", "", new[] {
                O("frost", "❄ frost hardy"), O("heat", "☀ heat tolerant"), O("drought", "drought tolerant"),
                O("poll", "pollution / urban"), O("notoxic", "not toxic"), O("noinvasive", "not invasive") });
            tol.All = true;
            _facets.Add(tol);
            // The type labels drop " compound" and " compund" for display, while the value keeps
            // the full word to match the card's facet.
            _facets.Add(Group("leaf", "Leaf — identify it", new[] {
                Icons("lshape", "SHAPE", "leaf ", LeafShapes.Select(x => new FacetOpt { V = x, L = x, IconGroup = "lshape", IconName = PlantIcons.NameFor("lshape", x) }).ToArray()),
                Icons("lmargin", "MARGIN", "margin ", LeafMargins.Select(x => new FacetOpt { V = x, L = x, IconGroup = "lmargin", IconName = PlantIcons.NameFor("lmargin", x) }).ToArray()),
                Icons("ltype", "TYPE", "leaf ", LeafTypes.Select(x => new FacetOpt
                {
                    V = x,
                    L = System.Text.RegularExpressions.Regex.Replace(x, " compound| compund", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase),
                    IconGroup = "ltype", IconName = PlantIcons.NameFor("ltype", x),
                }).ToArray()),
                Icons("lven", "VENATION", "venation ", LeafVenations.Select(x => new FacetOpt { V = x, L = x, IconGroup = "lven", IconName = PlantIcons.NameFor("lven", x) }).ToArray()),
                Icons("larr", "ARRANGEMENT", "", LeafArrangements.Select(x => new FacetOpt { V = x, L = x, IconGroup = "larr", IconName = PlantIcons.NameFor("larr", x) }).ToArray()),
            }));
            // The four values match exactly the ones DescribeSoft writes to "src".
            _facets.Add(new FacetDef
            {
                Id = "src", Title = "Source", Kind = FacetKind.Sources, Open = true,
                Opts = new List<FacetOpt>
                {
                    new FacetOpt { V = "book", L = "Book only — Plant Guidebook for Al-Azhar Park and the City of Cairo", Sub = "Dr. Mona Sample · 2014 · not on the AUB site", Glyph = "📖" },
                    new FacetOpt { V = "aub", L = "AUB only — AUB Landscape Online Plant Guide", Sub = "landscapeplants.aub.edu.lb · not in the book", Glyph = "🌐" },
                    new FacetOpt { V = "both", L = "In both sources", Sub = "the book's words on the card, AUB's beside them", Glyph = "📖🌐" },
                    new FacetOpt { V = "yours", L = "Yours — added by hand", Sub = "no book or site behind it", Glyph = "✎" },
                },
            });
        }
    }
}
