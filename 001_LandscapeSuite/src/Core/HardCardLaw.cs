using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The hardscape card in one door, in words a stone trade uses. The library
    /// knows a slab and its variants; a project's suite list is made of library
    /// slabs, and a project slab may carry variants of its own. The card gives
    /// you doors into one arrangement: from the library, from a project slab,
    /// from one variant, and from a placed area. The card's wording lives in
    /// Core so a test can hold it.
    /// </summary>
    public static class HardCardLaw
    {
        /// <summary>The way the card was opened.</summary>
        public enum Door : int
        {
            Library = 0,
            Project = 1,
            Variant = 2,
            Placed = 3,
        }

        // How it is told
        /// <summary>The button that draws an area with this card.</summary>
        public const string FillAnArea = "▶ Fill an Area";
        public const string OpenTheProjectCard = "Open the Project Card";
        public const string LikeThis = "＋ Like This…";
        public const string ThisVariant = "This Variant";
        public const string HowItLays = "How It Lays";
        public const string HowItDraws = "How It Draws";

        public const string ItsVariants = "Its Variants";
        public const string UsedFor = "Used For";
        public const string Bed = "Bed";
        public const string Pattern = "Pattern";
        public const string PatternDots = "Pattern…";
        public const string BuildUp = "Build-Up";
        public const string BuildUpDots = "Build-Up…";
        public const string AddVariant = "＋ Variant";
        public const string FinishesItComesIn = "Finishes It Comes In";
        public const string AddFinish = "＋ Finish…";
        public const string LibraryFoot = "The library's own record. A project that takes it gets its own copy.";

        // The door names
        public const string WindowTitle = "Hardscape Card";
        public const string Rename = "Rename…";
        public const string NewLikeThis = "New Like This…";

        // One group per question.
        public static readonly string[] LibraryGroups = { "What It Is", "Colours", "Finishes It Comes In", "A Project Starts With", "Install Notes" };

        public const string WhatItIs = "What It Is";
        public const string Material = "Material";
        public const string Maker = "Maker";
        public const string Description = "Description";
        public const string Colours = "Colours";
        public const string AddColour = "＋ Colour…";
        public const string ProjectStartsWith = "A Project Starts With";
        public const string AddASize = "＋ Add a Size";
        public const string InstallNotes = "Install Notes";
        public const string Notes = "Notes";

        // Where it is drawn
        public const string OnItsShelf = "On Its Shelf";
        public const string PointAtARow = "Point at a row";
        public const string PointAtARowRest = ": its part lights in the picture, and this line says what it is, with this card’s numbers.";

        // The caption under each view names what is on it; the wording is
        // the law's so the test holds it.
        public const string PlanNote = "Plan: the slab at its first size, in its colour and finish";
        public const string PlanLaid = "laid to show the slab; a variant lays its own";
        public const string PhotoNote = "the maker’s photo: Paste, Browse… or Image Search below";
        public const string SearchOut = "Search ↗";
        public const string More = "More ▾";
        public const string SameFoot = " · ✓ same as the library";

        public const string SelectInDrawing = "Select in Drawing";

        // With a variant chosen, what it is on its own: its own size, its own
        // reading, its own hatch.
        public const string VariantTitle = "Variant Card";   // the window's title when a variant is chosen
        public const string Size = "Size";                // a variant's own size row
        public const string Thickness = "Thickness";
        public const string Finish = "Finish";
        public const string Colour = "Colour";
        public const string Joint = "Joint";
        public const string Hatch = "Hatch";
        public const string Edge = "Edge";
        public const string WhereItIsDrawn = "Where It Is Drawn";
        public const string CustomProperties = "Custom Properties";
        public const string UsageAllocation = "Usage Allocation…";
        public const string InTheDrawing = "Usage Allocation in the Drawing…";
        public const string TileAtTrueSize = "Tile at True Size";
        public const string PatternHatch = "Pattern Hatch";
        public const string BoundaryLine = "Boundary line";
        public const string Show = "Show";
        public const string NoneYet = "None yet.";
        public static readonly string[] VariantGroups = { "This Variant", "How It Lays", "How It Draws", "Where It Is Drawn", "Custom Properties" };
        public static readonly string[] ThisVariantRows = { "Size", "Finish", "Colour", "Used For" };
        public const string UsageAllocationRow = "Usage Allocation";
        public static readonly string[] HowItLaysRows = { "Pattern", "Build-Up" };

        // How it draws: the tile, its faces, its hatches.
        public const string LaysAs = "Lays As";
        public const string TileFace = "Tile Face";
        public const string BackgroundHatch = "Background Hatch";
        public const string OverlayHatch = "Overlay Hatch";
        public const string PrintsAsRow = "Prints As";
        public static readonly string[] HowItDrawsRows = { "Lays As", "Tile Face", "Background Hatch", "Overlay Hatch", "Prints As" };
        public static readonly string[] LedgerViews = { "Photo", "Plan", "Section", "Hatch" };
        public const string Back = "‹ This Variant";
        public const string Go = "›";
        public const string DrillFoot = "Pick a row: the card takes it and the foot says 1 change waiting. ‹ This Variant goes back.";
        public const string Delete = "Delete";
        public const string NewSize = "New Size…";

        public const string ItsSize = "Its Size";
        public const string ASetOfSizes = "A Set of Sizes";
        public const string PhotoTab = "Photo";
        public const string PlanTab = "Plan";
        public const string SectionTab = "Section";
        public const string HatchTab = "Hatch";
        public static string[] Views(Door d)
        {
            // The Section tab exists only for the doors that also show How It Lays.
            return ShowsSection(d)
                ? new[] { PhotoTab, PlanTab, SectionTab }
                : new[] { PhotoTab, PlanTab };
        }

        public static string OpensOn(Door d)
        {
            // Only the Project door opens on the photo. The Library, Variant and Placed doors open
            // on the plan.
            return d == Door.Variant || d == Door.Placed || d == Door.Library ? PlanTab : PhotoTab;
        }

        public static bool ShowsHowItLays(Door d)
        {
            return d == Door.Variant || d == Door.Placed;
        }

        public static bool ShowsSection(Door d)
        {
            return ShowsHowItLays(d);
        }

        /// <summary>
        /// On a project the slab's variants are listed on top.
        /// </summary>
        public static bool ListsVariantsOnTop(Door d)
        {
            return d == Door.Project;
        }

        /// <summary>
        /// The button the card carries. A changed variant or placed area that
        /// is drawn somewhere restyles its areas; drawn nowhere, it saves. A
        /// variant otherwise fills an area, a placed area saves that one, and
        /// every other door saves.
        /// </summary>
        public static string Primary(Door d, bool changed, int placedAreas)
        {
            // An unchanged card never restyles. A changed Variant with 3 placed areas reads "Save
            // and Restyle 3 Areas", and with 0 it reads plain "Save".
            if (changed && (d == Door.Variant || d == Door.Placed))
                return placedAreas > 0
                    ? "Save and Restyle " + placedAreas + (placedAreas == 1 ? " Area" : " Areas")
                    : "Save";
            // An unchanged Variant offers to draw a new area instead of saving.
            if (d == Door.Variant) return FillAnArea;
            if (d == Door.Placed) return "Save This One";
            return "Save";
        }

        /// <summary>"600 × 300 · Riven · Terrace": the size, the finish and what
        /// it is used for, joined; an empty part or "—" is left out.</summary>
        public static string What(string size, string finish, string usedFor)
        {
            // Blank parts and the "—" placeholder are dropped, so ("600 × 300", "—", "Terrace")
            // reads "600 × 300 · Terrace".
            return string.Join(" · ", new[] { size, finish, usedFor }.Where(s => !string.IsNullOrWhiteSpace(s) && s != "—").ToArray());
        }

        /// <summary>"SZ-4711 · 3 areas · gross 1.80 sqm on this project". The
        /// code goes first. Nothing drawn with it yet, the line says so and
        /// what the button does.
        /// </summary>
        public static string FootLine(string code, int areas, string total)
        {
            // An empty code drops the head and its separator, so the line then starts with the
            // count.
            var head = string.IsNullOrEmpty(code) ? "" : code + " · ";
            // Zero or a negative count both read as nothing placed yet.
            if (areas <= 0) return head + "none on this project yet · ▶ Fill an Area draws a new one";
            var w = areas == 1 ? "area" : "areas";
            return head + areas + " " + w + (string.IsNullOrEmpty(total) ? "" : " · " + total) + " on this project · ▶ Fill an Area draws a new one";
        }

        // ------------------------------------------------------ slip, finishes, view

        /// <summary>
        /// The typical wet-slip rating for a surface finish, in PTV. Null when
        /// the finish is not known.
        /// </summary>
        public static int? TypicalPtv(string finish)
        {
            // Any substring match counts, and the first test that hits wins. "Riven/Sawn" gives 68
            // because riven is tested before sawn. "bush" also catches "Bush-Hammered", and
            // "sandblast" catches "Sandblasted". Reordering these tests changes the rating of
            // finishes that name two words.
            var f = (finish ?? "").Trim().ToLowerInvariant();
            // An empty or whitespace finish has no rating, and neither does any finish the tests
            // below don't recognise.
            if (f.Length == 0) return null;
            if (f.Contains("riven") || f.Contains("natural split")) return 68;
            if (f.Contains("polished")) return 12;
            if (f.Contains("honed")) return 35;
            if (f.Contains("flamed")) return 62;
            if (f.Contains("tumbled")) return 55;
            if (f.Contains("bush")) return 60;
            if (f.Contains("sandblast")) return 52;
            if (f.Contains("sawn")) return 45;
            return null;
        }

        // Below 36 PTV a finish counts as slippery.
        public static bool Slippery(int? ptv) { return ptv.HasValue && ptv < 36; }

        /// <summary>"PTV 68", nothing when the finish is not known.</summary>
        public static string SlipWords(int? ptv)
        {
            return ptv.HasValue ? "PTV " + ptv : "";
        }

        /// <summary>The finishes a card's "Comes In" cell says it comes in.</summary>
        public static List<string> ComesIn(string cell)
        {
            var parts = new List<string>();
            // Commas, semicolons and newlines all separate entries. A "/" does not, so
            // "Riven/Sawn" stays one entry.
            foreach (var raw in (cell ?? "").Split(new[] { ',', ';', '\n' },
                                                   StringSplitOptions.RemoveEmptyEntries))
            {
                var t = raw.Trim();
                // Duplicates are dropped without regard to case, and the first spelling met is the
                // one kept. "Riven, riven" gives ["Riven"].
                if (t.Length > 0 && !parts.Any(x => string.Equals(x, t, StringComparison.OrdinalIgnoreCase)))
                    parts.Add(t);
            }
            return parts;
        }

        /// <summary>Whether the list names the finish: the same words, or a
        /// "/"-separated part shared with it ("Riven/Sawn" names "Riven").</summary>
        public static bool Names(List<string> comesIn, string finish)
        {
            var f = (finish ?? "").Trim();
            // An empty finish or a null list is never named.
            if (f.Length == 0 || comesIn == null) return false;
            // Each side is split on "/" and lower-cased. Any one shared part is enough, so "Sawn"
            // is named by "Riven/Sawn", and "Sawn/Honed" is named by it too.
            Func<string, string[]> parts = s =>
                s.Split('/').Select(x => x.Trim().ToLowerInvariant()).Where(x => x.Length > 0).ToArray();
            var mine = parts(f);
            return comesIn.Any(c => string.Equals(c, f, StringComparison.OrdinalIgnoreCase)
                || parts(c).Intersect(mine).Any());
        }

        /// <summary>Turn one finish off or on, and return the cell it becomes.</summary>
        public static string Toggle(string cell, string finish)
        {
            var parts = ComesIn(cell);
            // The first entry that names the finish is dropped, even when that entry is a combined
            // one. Toggling "Sawn" on "Riven/Sawn, Honed" leaves "Honed".
            var drop = parts.FirstOrDefault(c => Names(new List<string> { c }, finish));
            if (drop != null) parts.Remove(drop);
            else parts.Add((finish ?? "").Trim());
            // The cell is always written back with ", " between entries, whatever separators it
            // was read with.
            return string.Join(", ", parts.ToArray());
        }

        /// <summary>"2 of the suite's 4 · wet slip (PTV)", the sub line under Finishes.</summary>
        public static string FinishesSub(int on, int suite)
        {
            return on + " of the suite's " + suite + " · wet slip (PTV)";
        }

        public static readonly string[] TileOrder = { "Riven", "Sawn", "Honed", "Flamed", "Tumbled", "Bush-Hammered", "Sandblasted", "Polished" };

        /// <summary>"Riven/Sawn" at Riven, 0. A reading this table does not
        /// know goes last.</summary>
        private static int TileAt(string name)
        {
            // The parts are matched against TileOrder in table order, not in the name's own order.
            // "Sawn/Riven" therefore sits at 0 (Riven), not at 1.
            var parts = (name ?? "").Split('/').Select(x => x.Trim()).ToList();
            for (var i = 0; i < TileOrder.Length; i++)
                if (parts.Any(p => string.Equals(p, TileOrder[i], StringComparison.OrdinalIgnoreCase)))
                    return i;
            // An unknown reading gets TileOrder.Length, one past the last index, so sorting by
            // this value puts it after every known finish.
            return TileOrder.Length;
        }

        /// <summary>A finish word the way a yard calls it: the first letter of
        /// every word capitalised ("bush-hammered" is "Bush-Hammered") and
        /// nothing else touched. A "/" starts a word too.</summary>
        public static string Title(string s)
        {
            var src = (s ?? "").Trim();
            var b = new StringBuilder(src.Length);
            var start = true;
            foreach (var c in src)
            {
                // Only the first letter of each word is raised. The rest is left as typed, so
                // "BUSH" stays "BUSH".
                b.Append(start ? char.ToUpperInvariant(c) : c);
                // The flag is set after the character is written. The character following a space,
                // "-" or "/" is the one that gets capitalised.
                start = c == ' ' || c == '-' || c == '/';
            }
            return b.ToString();
        }

        /// <summary>The word a finish tile shows: the known finish that the
        /// Comes In entry naming it reads as, else the finish's own known word,
        /// else the name in title case.</summary>
        public static string TileWord(string suiteName, List<string> comesIn)
        {
            // A Comes In entry that names this finish wins over the finish's own name. The suite's
            // "Sawn" shows as "Riven" when the card lists "Riven/Sawn", because TileAt reads the
            // entry's first known part in table order.
            var named = (comesIn ?? new List<string>()).FirstOrDefault(c => Names(new List<string> { c }, suiteName));
            if (named != null) { var v = TileAt(named); return v < TileOrder.Length ? TileOrder[v] : Title(named); }
            { var v = TileAt(suiteName); return v < TileOrder.Length ? TileOrder[v] : Title(suiteName); }
        }

        /// <summary>One finish in the list: its name, its word, and whether the
        /// card comes in it.</summary>
        public sealed class FinTile { public string Name, Word; public bool On; }

        /// <summary>The finishes the list shows: those the card comes in, then
        /// the known ones, then, with <paramref name="more"/>, the rest.</summary>
        public static List<FinTile> Tiles(List<string> suite, List<string> comesIn, bool more)
        {
            var kept = new List<string>(suite ?? new List<string>());
            // A Comes In entry is added only when no suite finish already shares a part with it.
            // The suite's spelling stays the shown name, and an entry the suite lacks still gets a
            // tile.
            foreach (var c in comesIn ?? new List<string>())
                if (!kept.Any(f => Names(new List<string> { c }, f))) kept.Add(c);

            Func<List<string>, List<FinTile>> order = list =>
                list.Select(f => new FinTile { Name = f, Word = TileWord(f, comesIn), On = Names(comesIn, f) })
                    .ToList();
            var spread = order(kept);
            // The card's own finishes come first, in TileOrder order. OrderBy is stable, so two
            // unknown finishes keep their list order.
            var yours = spread.Where(x => x.On).OrderBy(x => TileAt(x.Name)).ToList();
            // The finishes that are off but known follow, in table order.
            var known = spread.Where(x => !x.On && TileAt(x.Name) < TileOrder.Length).OrderBy(x => TileAt(x.Name)).ToList();
            // Off and unknown finishes are added only when "more" is asked for, and they keep
            // their suite order.
            var rest = spread.Where(x => !x.On && !(TileAt(x.Name) < TileOrder.Length)).ToList();
            var show = new List<FinTile>(yours);
            show.AddRange(known);
            if (more) show.AddRange(rest);
            return show;
        }

        // ------------------------------------------- library card, variant, views

        private static string FirstFinish(string finishCell)
        {
            var first = ComesIn(finishCell).FirstOrDefault();
            // For a combined first entry, the last part is taken. "Riven/Sawn, Honed" gives
            // "sawn", and the result is always lower case.
            if (first != null && first.Contains("/")) first = first.Split('/').Last().Trim();
            return (first ?? "").ToLowerInvariant();
        }

        public static string LibraryWhat(string material, string finishCell, int colours, int sizes)
        {
            var f = FirstFinish(finishCell);
            // Empty parts are dropped. ColoursSub never returns empty, so the colour count always
            // shows, as "none yet" at zero.
            return string.Join(" · ", new[] { (material ?? "").Trim(), f, ColoursSub(colours),
                sizes == 1 ? "1 size" : sizes + " sizes" }.Where(s => s.Length > 0).ToArray());
        }

        public static string ColoursSub(int n)
        {
            // Zero reads "none yet", not "0 colours".
            return n == 1 ? "1 colour" : n == 0 ? "none yet" : n + " colours";
        }

        public static string SizesSub(int n, string unit)
        {
            // SizesSub has no zero case, so 0 reads "0 sizes".
            return (n == 1 ? "1 size" : n + " sizes") + " · " + unit;
        }

        public static string PhotoWord(int n)
        {
            // The "first is the card" note appears only from two photos upward.
            return n <= 0 ? "no photo yet" : n == 1 ? "1 photo" : n + " photos · the first is the card";
        }

        /// <summary>Plan: the slab's name, its first size and its first finish.</summary>
        public static string PlanTitle(string name, string size, string unit, string finishCell)
        {
            return string.Join(" · ", new[] { (name ?? "").Trim(),
                string.IsNullOrEmpty(size) ? "" : size + " " + unit, FirstFinish(finishCell) }
                .Where(s => s.Trim().Length > 0).ToArray());
        }

        public static string VariantsSub(int n)
        {
            return (n == 0 ? "none" : n + " on this project") + " · › opens the Variant Card";
        }

        public static string PlacedFoot(string drawing)
        {
            return "Opened from the drawing · this area" + (string.IsNullOrEmpty(drawing) ? "" : " in " + drawing);
        }

        public static string ProjectFoot(int variants)
        {
            return "This project's own copy" + (variants > 0 ? " · " + variants + (variants == 1 ? " variant" : " variants") : "");
        }

        public static string PhotoTitle(string name)
        {
            return (name ?? "").Trim() + " · its photo";
        }

        // ------------------------------------------------------ how it lays

        public static readonly string[] BedKinds = { "Mortar", "Sand", "Pedestal" };

        /// <summary>0 = mortar, screed or adhesive; 1 = sand; 2 = pedestal.
        /// -1: the layer is not a bed.</summary>
        public static int BedKind(string layerName)
        {
            var n = (layerName ?? "").ToLowerInvariant();
            // An empty name is not a bed (-1), just like an unrecognised one.
            if (n.Length == 0) return -1;
            // The test order decides overlapping names. "sand pedestal" is 2. "mortar bedding" is
            // 1, because the sand group is tested before mortar. Keep pedestal first and mortar
            // last, or these readings change.
            if (n.Contains("pedestal") || n.Contains("support")) return 2;
            if (n.Contains("sand") || n.Contains("grit") || n.Contains("bedding")) return 1;
            if (n.Contains("mortar") || n.Contains("screed") || n.Contains("adhesive")) return 0;
            return -1;
        }

        /// <summary>"sand · stretcher": what the stone lays on, and how its
        /// courses run.</summary>
        public static string LaysSub(string bed, string pattern)
        {
            return string.Join(" · ", new[] { (bed ?? "").Trim().ToLowerInvariant(),
                (pattern ?? "").Trim().ToLowerInvariant() }.Where(s => s.Length > 0 && s != "—").ToArray());
        }

        /// <summary>The build-up's name and its named layers, each with its
        /// depth; "none yet" when there is nothing to say.</summary>
        public static string BuildUpLine(string name, IEnumerable<KeyValuePair<string, string>> layers)
        {
            var pieces = new List<string>();
            if (!string.IsNullOrWhiteSpace(name)) pieces.Add(name.Trim());
            foreach (var kv in layers ?? new KeyValuePair<string, string>[0])
            {
                var n = (kv.Key ?? "").Trim().ToLowerInvariant();
                // A layer with no name is skipped here. LayersLine below prints it as "layer"
                // instead.
                if (n.Length == 0) continue;
                // The depth goes in front of the lower-cased name: ("Sand", "30 mm") reads "30 mm
                // sand".
                pieces.Add(string.IsNullOrEmpty(kv.Value) ? n : kv.Value + " " + n);
            }
            // A name alone, with no layers, is still printed rather than "none yet".
            return pieces.Count == 0 ? "none yet" : string.Join(" · ", pieces.ToArray());
        }

        public static string DrawsSub(bool trueSize)
        {
            return (trueSize ? TileAtTrueSize : PatternHatch).ToLowerInvariant();
        }

        public static string AreasWords(int areas, string total)
        {
            if (areas <= 0) return "none yet";
            return areas + (areas == 1 ? " area" : " areas") + (string.IsNullOrEmpty(total) ? "" : " · " + total);
        }

        /// <summary>"none yet" with no layers; else the name, the layer count
        /// and how deep it is.</summary>
        public static string BuildUpHead(string name, int layers, string deep, string unit)
        {
            // With no layers the line is "none yet", even when a name is given.
            if (layers <= 0) return "none yet";
            // The name is shown with its first letter capitalised.
            var shown = (name ?? "").Trim();
            // A name of one character is left as typed. A longer one is lower-cased after its
            // first letter: "SAND BED" reads "Sand bed".
            if (shown.Length > 1) shown = char.ToUpperInvariant(shown[0]) + shown.Substring(1).ToLowerInvariant();
            var parts = new List<string>();
            if (shown.Length > 0) parts.Add(shown);
            parts.Add(layers + (layers == 1 ? " layer" : " layers"));
            // The unit is appended only when a depth is given.
            if (!string.IsNullOrEmpty(deep)) parts.Add(deep + " " + unit + " deep");
            return string.Join(" · ", parts.ToArray());
        }

        /// <summary>"20 mm adhesive · 1 mm gap": every layer with its depth; an
        /// unnamed layer reads "layer".</summary>
        public static string LayersLine(IEnumerable<KeyValuePair<string, string>> layers)
        {
            var pieces = new List<string>();
            foreach (var kv in layers ?? new KeyValuePair<string, string>[0])
            {
                var n = (kv.Key ?? "").Trim().ToLowerInvariant();
                if (n.Length == 0) n = UnnamedLayer;
                pieces.Add(string.IsNullOrEmpty(kv.Value) ? n : kv.Value + " " + n);
            }
            return string.Join(" · ", pieces.ToArray());
        }

        /// <summary>The word a row shows for a layer: a piece is "slab";
        /// otherwise the first of its name, its material's name and its
        /// function that is set.</summary>
        public static string LayerWord(bool isItem, string name, string materialName, string function)
        {
            if (isItem) return "slab";
            // The first non-blank of name, material name and function wins, in that order, and it
            // is trimmed but not re-cased.
            foreach (var s in new[] { name, materialName, function })
                if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
            return "";   // no layer in the chain names its own word
        }

        /// <summary>"Lets water through: Yes · every layer". <paramref name="sealer"/>
        /// is the layer that seals: null when nothing is known, empty when no
        /// layer seals.</summary>
        public static string WaterLine(string sealer)
        {
            // Null and empty mean different things here. Null means the layers under the piece are
            // not known. Empty means they are known and none of them seals.
            if (sealer == null) return "Lets water through: not known · no layer under the piece yet";
            return sealer.Length == 0 ? "Lets water through: Yes · every layer"
                : "Lets water through: No · " + Sealers(new[] { sealer }) + " seals it";
        }

        private static bool Unnamed(string n)
        {
            var t = (n ?? "").Trim();
            // UnnamedSealer is itself counted as unnamed. A line already built from it therefore
            // folds back into one unnamed mention instead of being listed twice.
            return t.Length == 0 || string.Equals(t, "a layer", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, UnnamedSealer, StringComparison.OrdinalIgnoreCase);
        }

        private static string Sealers(IEnumerable<string> names)
        {
            var all = names ?? new string[0];
            // Named sealers are lower-cased and de-duplicated, so "Membrane" and "membrane" count
            // once.
            var named = all.Where(x => !Unnamed(x)).Select(x => x.Trim().ToLowerInvariant()).Distinct().ToList();
            var any = all.Any(Unnamed);
            var parts = new List<string>();
            if (named.Count > 0)
                parts.Add("the " + (named.Count == 1 ? named[0]
                    : string.Join(", ", named.Take(named.Count - 1).ToArray()) + " and " + named[named.Count - 1]));
            // Any number of unnamed sealers adds one "a layer with no tick" at the end: "the
            // membrane and a layer with no tick".
            if (any) parts.Add(UnnamedSealer);
            return string.Join(" and ", parts.ToArray());
        }

        // The answer over all the layers that seal: two or more name them all.
        public static string WaterLineAll(string sealer, IList<string> sealers)
        {
            // Fewer than two sealers, or no known sealer, gives the single-layer wording.
            if (sealer == null || sealer.Length == 0 || sealers == null || sealers.Count < 2)
                return WaterLine(sealer);
            var named = sealers.Where(x => !Unnamed(x)).Select(x => x.Trim().ToLowerInvariant()).Distinct().Count();
            var unnamed = sealers.Any(Unnamed);
            // Only distinct sealers are counted, with all unnamed ones counting as one. Two
            // entries that both read "membrane" still give the singular "seals", naming the first
            // named entry.
            return named + (unnamed ? 1 : 0) < 2 ? WaterLine(named == 1 ? sealers.First(x => !Unnamed(x)) : sealer)
                : "Lets water through: No · " + Sealers(sealers) + " seal it";
        }

        // ---------------------------------------------------- the drawing's keep

        public static readonly string[] JointKinds = { "One Line", "Two Lines" };
        public static readonly string[] HatchKinds = { "Tile at True Size", "Pattern Hatch" };
        /// <summary>The field that keeps this variant's lay ("tile"/"hatch").</summary>
        public const string LaysAsField = "lays_as";
        public const string LaysTile = "tile", LaysHatch = "hatch";

        /// <summary>The "Lays As" index: 0 tile, 1 hatch, -1 none kept.</summary>
        public static int LaysAsIndex(string stored)
        {
            var s = (stored ?? "").Trim();
            // Stored words are trimmed and compared without case. Anything other than "tile" or
            // "hatch", null included, reads -1.
            if (string.Equals(s, LaysTile, StringComparison.OrdinalIgnoreCase)) return 0;
            if (string.Equals(s, LaysHatch, StringComparison.OrdinalIgnoreCase)) return 1;
            return -1;
        }

        public static string LaysAsWord(int index)
        {
            return index == 0 ? LaysTile : index == 1 ? LaysHatch : "";
        }

        /// <summary>The "Lays As" the window shows: a kept hatch stays hatch;
        /// otherwise tile when the slab can lay at true size, else hatch.</summary>
        public static int LaysAsShown(int stored, bool canTrueSize)
        {
            // A kept hatch is never turned into tile. Both a kept tile and no kept value fall back
            // on whether true size is possible.
            if (stored == 1) return 1;
            return canTrueSize ? 0 : 1;
        }

        /// <summary>Why Tile at True Size can't be chosen, and the row that
        /// fixes it.</summary>
        public static string NoTrueSizeWhy(bool sized, bool isSet, bool setHasTile)
        {
            if (!sized) return TileAtTrueSize + " needs a size: " + Size + " › gives it one";
            // The row names are taken from SizeColumns[0] ("Size") and HowItLaysRows[0]
            // ("Pattern"). Reordering those arrays changes this text.
            if (isSet && !setHasTile) return TileAtTrueSize + " needs a tile in the set: " + SizeColumns[0] + " › picks its sizes";
            // This is also the answer when the slab is sized and is not a set, or is a set that
            // has a tile.
            return TileAtTrueSize + " needs a pattern it can lay: " + HowItLaysRows[0] + " › picks one";
        }

        /// <summary>Whether the card opens at true size: a kept tile does when
        /// it can, a kept hatch never, and an unkept lay follows where the
        /// variant is drawn.</summary>
        public static bool StartsTrueSize(string storedLaysAs, bool seatTrueSize, bool canTrueSize = true)
        {
            int idx = LaysAsIndex(storedLaysAs);
            // A kept tile still opens as hatch when true size is not possible.
            if (idx == 0) return canTrueSize;
            if (idx == 1) return false;
            // With nothing kept, the card opens as the variant's placement is drawn
            // (seatTrueSize). canTrueSize is not consulted.
            return seatTrueSize;
        }

        /// <summary>"Tile Face": the sheet says drawn or none.</summary>
        public static string TileFaceWords(bool drawn)
        {
            return drawn ? "Drawn · every tile shows it" : "None drawn";
        }

        /// <summary>A hatch listed by its own name when it has one that differs
        /// from its pattern; no pattern: "None".</summary>
        public static string HatchName(string pattern, string name)
        {
            // A blank pattern always reads "None", whatever the name.
            if (string.IsNullOrWhiteSpace(pattern)) return "None";
            if (!string.IsNullOrWhiteSpace(name) && !string.Equals(name.Trim(), pattern.Trim(), StringComparison.OrdinalIgnoreCase))
                return name.Trim();
            // Empty means the hatch has no name of its own beyond its pattern, compared trimmed
            // and without case.
            return "";
        }

        /// <summary>"Prints As" is shown only once there are two colours to
        /// tell apart.</summary>
        public static bool ShowsPrintsAs(int colours) { return colours >= 2; }

        public static string LedgerFoot(string code, int areas, string total)
        {
            var head = string.IsNullOrEmpty(code) ? "" : code + " · ";
            // The same rule as FootLine: zero or negative means not placed, with no button hint.
            if (areas <= 0) return head + "not placed yet on this project";
            return head + areas + " " + (areas == 1 ? "area" : "areas")
                + (string.IsNullOrEmpty(total) ? "" : " · " + total) + " on this project";
        }

        // ----------------------------------------------- ledger and section rows

        /// <summary>Removing a card that is placed is refused with this line.</summary>
        public static string DeleteRefused(string name, string code, int areas)
        {
            // The count is printed as given, so this line is meant for a card that is placed in at
            // least one area.
            return (name ?? "").Trim() + (string.IsNullOrEmpty(code) ? "" : " " + code) + " is placed in "
                + areas + " " + (areas == 1 ? "area" : "areas") + " · it can't be deleted.";
        }

        /// <summary>The sizes row's "read-only here · from the …" line.</summary>
        public static string SizesCrumb(int n, string name)
        {
            return "read-only here · from the " + (n == 1 ? "1 size " : n + " sizes ") + (name ?? "").Trim() + " comes in";
        }

        public const string PickTheSet = "Pick the Set…";

        /// <summary>Says whether a pattern takes a set or one size.</summary>
        public static string SetNote(string pattern, bool isSet)
        {
            var w = string.IsNullOrWhiteSpace(pattern) ? "This pattern" : pattern.Trim();
            return isSet
                ? w + " takes a set, each size with its share. Pick the Set… picks it size by size; the rows above stay the sizes it comes in."
                : w + " takes one size. Hopscotch takes a set (each size with its share); Random Length takes one width and a run of lengths. The set is picked here, in the same rows.";
        }

        /// <summary>The Used For row: what was chosen, else "not set yet".</summary>
        public static string UsedForWords(string word)
        {
            // A set value is passed through WhatIsIt.RowValue rather than shown raw.
            return string.IsNullOrWhiteSpace(word) ? "not set yet" : WhatIsIt.RowValue(word);
        }

        /// <summary>"3 uses across 2 areas"; not placed yet, "not placed yet".</summary>
        public static string UsageWords(int uses, int areas)
        {
            if (areas <= 0) return "not placed yet";
            var spread = "across " + areas + (areas == 1 ? " area" : " areas");
            // With areas but no uses counted, only the "across …" part is shown.
            return uses <= 0 ? spread : uses + (uses == 1 ? " use " : " uses ") + spread;
        }

        // The word printed for a layer its drawing never named.
        public const string UnnamedLayer = "layer";

        // The word for a sealing layer the drawing never named.
        public const string UnnamedSealer = "a layer with no tick";

        // ------------------------------------------------------------ suite window

        /// <summary>Size / Length / Width / Thick, one column each.</summary>
        public static readonly string[] SizeColumns = { "Size", "Length", "Width", "Thick" };

        public static string ColumnsSub(int n)
        {
            return n == 1 ? "1 column" : n + " columns";
        }

        /// <summary>The guide words for "Joint": the gap, and whether it is
        /// drawn as one line or two.</summary>
        public static string JointGuide(double gapMm, bool twoLines)
        {
            // The gap is printed with at most one decimal, under the invariant culture: 2.5 reads
            // "2.5 mm joints" and 3 reads "3 mm joints". A zero or negative gap drops the number.
            return (gapMm > 0 ? gapMm.ToString("0.#", CultureInfo.InvariantCulture) + " mm joints" : "Joints")
                + ", drawn as " + (twoLines ? "two lines" : "one line")
                + ": where a lay starts. Each area keeps its own, chosen when it is laid.";
        }

        /// <summary>A size with spaces around its ×: "200×400" reads "200 × 400".</summary>
        public static string ChipSize(string sizeOnly)
        {
            // Spaces are put around every "×", and one pass collapses the doubled spaces that
            // creates. "200×400" and "200 × 400" both end as "200 × 400".
            return (sizeOnly ?? "").Replace("×", " × ").Replace("  ", " ").Trim();
        }

        /// <summary>"Mortar · 20 mm" or just "Mortar" when the card names no
        /// thickness; "—" when there is no bed.</summary>
        public static string BedWords(string layerName, string thick)
        {
            var n = (layerName ?? "").Trim();
            if (n.Length == 0) return "—";
            return string.IsNullOrEmpty(thick) ? n : n + " · " + thick;
        }

        // A chip that is a door, not a word: to its window.
        public static string DoorWord(string row)
        {
            switch (row)
            {
                // These case labels are the row constants themselves, so renaming a row's wording
                // changes which chip opens a window.
                case TileFace: return "Draw the Tile";
                case BackgroundHatch: case OverlayHatch: return "Hatch Picker";
            }
            // Any other row name is returned as its own word; null becomes empty.
            return row ?? "";
        }

        /// <summary>A chip whose door is a picker or a window.</summary>
        public static bool OpensAWindow(string row)
        {
            // This must stay in step with the rows DoorWord gives a window word to.
            return row == BackgroundHatch || row == OverlayHatch || row == TileFace;
        }

        /// <summary>A size's parts joined by "×", no empty part between two:
        /// "945 × 430", "400" alone, nothing when nothing is known.</summary>
        public static string SizeWords(string l, string w, string t)
        {
            var parts = new List<string> { l, w };
            // The thickness joins only when set. The length and width are always listed and then
            // dropped if empty, so ("", "400", "") reads "400".
            if (!string.IsNullOrEmpty(t)) parts.Add(t);
            return string.Join(" × ", parts.Where(x => !string.IsNullOrEmpty(x)).ToArray());
        }

        /// <summary>The set a set pattern is made of, in its own words:
        /// "Hopscotch set · 300 × 300 + 150 × 150 · 40 mm thick"; a random
        /// length run names its width and the run of lengths it lays.</summary>
        public static string SetWords(string kind, IList<string> sides, string wide, string thick)
        {
            var w = new List<string>();
            // The kind is compared without case, but any other kind is printed as given, followed
            // by " set".
            if (string.Equals(kind, "Random Length", StringComparison.OrdinalIgnoreCase))
            {
                w.Add("Random Length");
                if (!string.IsNullOrEmpty(wide)) w.Add(wide + " wide");
                if (sides != null && sides.Count > 0)
                    w.Add(sides.Count == 1 ? sides[0] : sides[0] + " – " + sides[sides.Count - 1]);
            }
            else
            {
                w.Add(kind + " set");
                if (sides != null && sides.Count > 0) w.Add(string.Join(" + ", sides.ToArray()));
            }
            if (!string.IsNullOrEmpty(thick)) w.Add(thick + " thick");
            return string.Join(" · ", w.ToArray());
        }

        /// <summary>"hopscotch · sand bed": the pattern and the build-up's
        /// name, joined.</summary>
        public static string LaysSubLedger(string pattern, string buildUp)
        {
            return string.Join(" · ", new[] { (pattern ?? "").Trim().ToLowerInvariant(),
                (buildUp ?? "").Trim().ToLowerInvariant() }.Where(s => s.Length > 0).ToArray());
        }

        // ------------------------------------------------------------- colours

        /// <summary>"Grey 45 % · Buff 55 %": a mix reads colour then share; a
        /// colour without a share is named alone; none: "none yet".</summary>
        public static string ColourWords(IList<KeyValuePair<string, int>> mix)
        {
            if (mix == null || mix.Count == 0) return "none yet";
            // A single colour is named alone, even when it carries a share.
            if (mix.Count == 1) return mix[0].Key;
            // In a mix, a colour with a zero or negative share is named without a number.
            return string.Join(" · ", mix.Select(m => m.Value > 0 ? m.Key + " " + m.Value + " %" : m.Key).ToArray());
        }

        /// <summary>The shares the "colour_shares" cell says ("Grey:60,Buff:40"),
        /// in percent, clamped to 0–100; case-insensitive names. A name with
        /// no share gets no entry.</summary>
        public static Dictionary<string, int> ReadShares(string kept)
        {
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Only commas and semicolons separate the entries; spaces around the parts are
            // trimmed.
            foreach (var raw in (kept ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The last colon splits the name from the share, so a name may itself hold a
                // colon. An entry starting with a colon, or without a number, is skipped.
                var i = raw.LastIndexOf(':');
                int v;
                if (i > 0 && int.TryParse(raw.Substring(i + 1).Trim(), out v))
                    map[raw.Substring(0, i).Trim()] = Math.Max(0, Math.Min(100, v));
            }
            return map;
        }

        /// <summary>The name:share string a row of shares writes into the
        /// colour_shares cell, in their order</summary>
        public static string WriteShares(IList<KeyValuePair<string, int>> idShares)
        {
            // Shares are written as they stand, unclamped, joined by plain commas, which
            // ReadShares reads back.
            return string.Join(",", (idShares ?? new List<KeyValuePair<string, int>>())
                .Select(x => x.Key + ":" + x.Value).ToArray());
        }

        /// <summary>A mix of two or more colours whose shares are each above
        /// zero and come to a whole 100.</summary>
        public static bool SharesWhole(IEnumerable<int> shares)
        {
            var l = (shares ?? new int[0]).ToList();
            // A single colour is never a whole mix, even at 100. 50 + 50 is whole; 60 + 40 + 0 is
            // not, because of the zero.
            return l.Count >= 2 && l.All(x => x > 0) && l.Sum() == 100;
        }

        public const string SharesField = "colour_shares";
    }
}
