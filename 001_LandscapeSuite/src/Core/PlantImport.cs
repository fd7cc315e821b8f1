using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The Egyptian plant guide, read into the library: the book's plants, their full text and the photographs on their pages.
    /// Each plant goes on the shelf for the book's own division, is named by its binomial, and is matched against the cards already there.
    /// </summary>
    public static class PlantImport
    {
        public const string SourceName = "Al-Azhar Park and Cairo Guidebook";

        /// <summary>The book's divisions and the names of the shelves they go on.</summary>
        static readonly string[,] Divisions = new string[,]
        {
            { "trees", "Tree" }, { "palms", "Palms" }, { "palm-like", "Palm-like" }, { "shrubs", "Shrubs" },
            { "climbers", "Climbers" }, { "groundcovers", "Groundcover" },
            { "succulents and cacti", "Cacti & Succulents" }, { "ornamental grasses", "Ornamental Grass" },
            { "aquatic plants", "Aquatic Plants" },
        };

        /// <summary>The shelf a division of the book belongs on — by the book's own name, then by what it sounds like.</summary>
        internal static Category ShelfFor(string division, List<Category> shelves)
        {
            string label = (division ?? "").Trim().ToLowerInvariant();
            string named = null;
            for (int i = 0; i < Divisions.GetLength(0); i++)
                if (Divisions[i, 0] == label) { named = Divisions[i, 1]; break; }
            var wants = new List<string>();
            // The book's own shelf name is tried before the division's raw text.
            if (named != null) wants.Add(Plain(named));
            wants.Add(Plain(division));
            foreach (string w in wants)
                foreach (Category c in shelves)
                    if (Plain(c.Name) == w) return c;
            foreach (Category c in shelves)
            {
                string have = Plain(c.Name), want = Plain(division);
                // This is the loose match, used only when no exact name fits. Both names must be
                // longer than three letters, and one must begin with the other. For example, the
                // division "tree" gives "tree", which fits the shelf "Trees" ("trees"). Short
                // names such as "fig" never match this way.
                if (have.Length > 3 && want.Length > 3 && (have.StartsWith(want) || want.StartsWith(have))) return c;
            }
            return null;
        }

        /// <summary>
        /// Lower case, letters and digits only, so "Cacti &amp; Succulents" becomes
        /// "cactisucculents" and compares equal however it is spaced or punctuated.
        /// </summary>
        static string Plain(string s)
        {
            var b = new StringBuilder();
            string t = (s ?? "").ToLowerInvariant();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (char.IsLetterOrDigit(c)) b.Append(c);
            }
            return b.ToString();
        }

        /// <summary>The inbox's plants folder.</summary>
        public static string Folder
        {
            get { return ThisPc.InboxFind(Db.LibraryRoot, "plants"); }
        }

        public static string EgyptFile
        {
            get { return Path.Combine(Folder, "egypt.jsonl"); }
        }

        public static string EgyptPhotos
        {
            get { return Path.Combine(Folder, "egypt-photos"); }
        }

        // ---------------- plan ----------------

        public sealed class Proposal
        {
            public string Name;
            public string Category;
            public string ShelfId, ShelfName;
            public string BlockId;                        // null when this card will be new
            public Dictionary<string, string> Props;
            public List<string> Photos;                  // the book's files, in page order
            public int Page;
            public string Blocked;                        // why this one cannot be made
            public int Fills;                             // the fields a card already carries will not be overwritten; these are the ones that are blank
            public BlockDef Existing;
            public bool Rename;                   // the existing card found by its page carries another name or sits on another shelf
            public Dictionary<string, string> Cm;        // the numbers read from a centimetre column, by field — applied only where the card's field is still exactly that number
        }

        /// <summary>
        /// Reads the book and says what would be done. Nothing is written by this.
        /// </summary>
        public static List<Proposal> Plan()
        {
            var plan = new List<Proposal>();
            // With no book file there is nothing to plan. With no top-level Softscape shelf the
            // plan is also empty, since every plant's shelf must sit under it.
            if (!File.Exists(EgyptFile)) return plan;

            var shelves = Db.Library.Categories();
            Category softscape = null;
            foreach (Category c in shelves)
                if (c.ParentId == null && string.Equals(c.Name, "Softscape", StringComparison.OrdinalIgnoreCase)) { softscape = c; break; }
            if (softscape == null) return plan;
            var under = new List<Category>();
            foreach (Category c in shelves) if (c.ParentId == softscape.Id) under.Add(c);

            var existing = new Dictionary<string, BlockDef>(StringComparer.OrdinalIgnoreCase);
            var byPage = new Dictionary<string, BlockDef>(StringComparer.Ordinal);     // the page a card was taken from, where there is one

            Dictionary<string, string> byPageProp = null;
            // If the pages cannot be read, matching by page is skipped and cards are matched by
            // name alone.
            try { byPageProp = Db.GetPropForAllBlocks("source_page"); } catch (Exception ex) { Fault.Note("PlantImport — the pages already imported", ex); }
            foreach (BlockDef b in Db.GetAllBlocks())
                foreach (Category c in under)
                    if (b.CategoryId == c.Id)
                    {
                        existing[c.Id + "|" + b.Name] = b;
                        string pg;
                        // Each card sits on one shelf, so the break ends the search once its shelf
                        // is found. A card with no source_page is still matched by name, just not
                        // by page.
                        if (byPageProp == null || !byPageProp.TryGetValue(b.Id, out pg) || string.IsNullOrWhiteSpace(pg)) break;
                        string key = pg.Trim();
                        // Where two cards claim the same page, the first one read keeps it.
                        if (!byPage.ContainsKey(key)) byPage[key] = b;
                        break;
                    }

            var photos = PhotoIndex();
            var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string[] lines = File.ReadAllLines(EgyptFile, Encoding.UTF8);
            foreach (string line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                // A line that cannot be parsed is noted and skipped, and the rest of the file is
                // still read.
                Json.Node n; try { n = Json.Parse(line); } catch (Exception ex) { Fault.Note("PlantImport — a line of egypt.jsonl", ex); continue; }
                if (n == null || n.Props == null) continue;

                var p = new Proposal();
                p.Page = (int)Long(n, "page");
                p.Category = Str(n, "category");
                string gCell = CutCell(Str(n, "genus"), out string gRest);
                string sCell = CutCell(Str(n, "species"), out string sRest);
                p.Name = PlantFields.ComposeName(gCell, sCell);
                // The genus and species cells come first; the binomial field is used only when
                // they give no name.
                if (p.Name.Length == 0) p.Name = Str(n, "binomial");
                string fixedUp = PlantFields.FixName(p.Name);
                if (fixedUp != p.Name)
                {
                    p.Name = fixedUp;
                    // After the name is corrected, genus and species are taken again from it: the
                    // first word is the genus, and the rest is the species.
                    string[] gs = fixedUp.Split(new char[] { ' ' }, 2);
                    gCell = gs[0]; sCell = gs.Length > 1 ? gs[1] : "";
                }
                // A proposal that cannot be made is still added to the plan, so that Apply can
                // count it as left out.
                if (p.Name.Length == 0) { p.Blocked = "no name on the page"; plan.Add(p); continue; }

                Category shelf = ShelfFor(p.Category, under);
                if (shelf == null) { p.Blocked = "no shelf named for the book's division \"" + p.Category + "\""; plan.Add(p); continue; }
                p.ShelfId = shelf.Id; p.ShelfName = shelf.Name;

                // A second plant of the same name on the same shelf is told apart by its page.
                if (!claimed.Add(shelf.Id + "|" + p.Name)) p.Name = p.Name + " (p. " + p.Page.ToString(CultureInfo.InvariantCulture) + ")";

                p.Props = PropsOf(n, gCell, sCell, p.Name, PlantFields.Join(new[] { gRest, sRest }), out p.Cm);
                p.Photos = PhotosOf(photos, p.Page);

                // A card is found by shelf and name first. Only when that fails is the page tried,
                // and a card found only by its page is flagged for renaming if its name or shelf
                // differs.
                if (!existing.TryGetValue(shelf.Id + "|" + p.Name, out BlockDef hit))
                {
                    BlockDef bypage;
                    // A plant whose page is missing reads as page 0. It never matches here,
                    // because cards with page 0 were given an empty source_page, and blank pages
                    // were never indexed.
                    if (byPage.TryGetValue(p.Page.ToString(CultureInfo.InvariantCulture), out bypage)) hit = bypage;
                    if (hit != null)
                        p.Rename = !string.Equals(hit.Name, p.Name, StringComparison.Ordinal) || hit.CategoryId != shelf.Id;
                }
                if (hit != null)
                {
                    p.BlockId = hit.Id; p.Existing = hit;
                    var got = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // If the card's fields cannot be read, every field the book has counts as
                    // blank.
                    try { foreach (KeyValuePair<string, string> kv in Db.GetBlockProps(hit.Id)) got[kv.Key] = kv.Value; } catch (Exception ex) { Fault.Note("PlantImport — reading " + hit.Name, ex); }
                    foreach (KeyValuePair<string, string> kv in p.Props)
                        if (!string.IsNullOrWhiteSpace(kv.Value) && (!got.TryGetValue(kv.Key, out string theirs) || string.IsNullOrWhiteSpace(theirs))) p.Fills++;
                }
                plan.Add(p);
            }
            return plan;
        }

        // ---------------- json ----------------

        static string Str(Json.Node n, string key)
        {
            Json.Node m = n[key]; if (m == null || m.Kind == Json.Kind.Null) return "";
            if (m.Kind == Json.Kind.Arr)
            {
                var bits = new List<string>();
                // An array cell is joined with ", ", leaving out null and blank items.
                if (m.Items != null) foreach (Json.Node it in m.Items) if (it != null && it.Kind != Json.Kind.Null && !string.IsNullOrWhiteSpace(it.Text)) bits.Add(it.Text.Trim());
                return string.Join(", ", bits.ToArray());
            }
            return (m.Text ?? "").Trim();
        }

        static long Long(Json.Node n, string key) { Json.Node m = n[key]; return m == null ? 0L : m.AsLong; }

        static string Num(Json.Node n, string key)
        {
            Json.Node m = n[key]; if (m == null || m.Kind == Json.Kind.Null) return "";
            // Numbers are reformatted with at most three decimals, so "2.50" and "2.5" both become
            // "2.5".
            double d; if (!double.TryParse((m.Text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return "";
            return d.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The size columns are in metres. Where the page wrote the size in centimetres, the numbers read from it are divided
        /// by a hundred, and what was read is kept by field.
        /// </summary>
        static void Metres(Dictionary<string, string> p, Dictionary<string, string> cm, string cell, string minKey, string maxKey)
        {
            // Only a cell that mentions "cm" as a unit ("30cm" too) is converted, so "3-5 m" is left alone.
            if (!Regex.IsMatch(cell ?? "", @"(?<![a-zA-Z])cm\b", RegexOptions.IgnoreCase)) return;
            foreach (string key in new string[] { minKey, maxKey })
            {
                if (!p.TryGetValue(key, out string v) || v.Length == 0) continue;
                double d;
                if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) continue;
                // The number as read is kept, so that a later import can tell whether the card
                // still holds it. For example, "150" is kept and the field becomes "1.5".
                cm[key] = v;
                p[key] = (d / 100.0).ToString("0.###", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// A cell that lists its items with semicolons: one line per item, the separator removed.
        /// </summary>
        static string Lines(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            // " ; " is listed before ";" so a spaced separator is removed whole. Empty pieces are
            // dropped, and so is a piece that is only spaces.
            string[] parts = s.Split(new string[] { " ; ", ";" }, StringSplitOptions.RemoveEmptyEntries);
            var sb = new StringBuilder();
            foreach (string part in parts)
            {
                string t = part.Trim(); if (t.Length == 0) continue;
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(t);
            }
            return sb.ToString();
        }

        /// <summary>'Populus euphratica, Syn: Tabaris euphraticum' — the binomial and what the cell goes on to say, split at the comma or the backslash or the 'Syn'.</summary>
        static string CutCell(string cell, out string rest)
        {
            rest = "";
            string t = (cell ?? "").Trim(); if (t.Length == 0) return "";
            int at = -1;
            // The earliest separator found wins. A separator at the very start of the cell is
            // ignored, because i > 0, so the binomial is never empty just because of a leading
            // comma.
            foreach (string sep in new string[] { " Syn.", " syn.", " Syn ", " syn ", ",", " \\", "\\" })
            {
                int i = t.IndexOf(sep, StringComparison.Ordinal);
                if (i > 0 && (at < 0 || i < at)) at = i;
            }
            if (at < 0) return t;
            // For "Populus euphratica, Syn: Tabaris euphraticum" this returns "Populus euphratica"
            // and leaves "Syn: Tabaris euphraticum" in rest.
            rest = t.Substring(at).TrimStart(',', ' ', '\\').Trim();
            return t.Substring(0, at).Trim();
        }

        static Dictionary<string, string> PropsOf(Json.Node n, string genus, string species, string name, string synonymsFromTheCells, out Dictionary<string, string> cm)
        {
            cm = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var p = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            p["genus"] = genus;
            p["species"] = species;
            p["botanical_name"] = name;
            p["common_name"] = Str(n, "common");
            p["arabic_name"] = Str(n, "arabic");
            p["code"] = Str(n, "abbreviation");
            p["synonym"] = PlantFields.Join(new[] { Str(n, "synonym"), synonymsFromTheCells });
            p["mature_height_min_m"] = Num(n, "height_m_min");
            p["mature_height_m"] = Num(n, "height_m_max");
            p["mature_spread_min_m"] = Num(n, "width_m_min");
            p["mature_spread_m"] = Num(n, "width_m_max");
            // The numbers are filled in before the conversion, because the conversion reads them
            // back from p.
            Metres(p, cm, Str(n, "height"), "mature_height_min_m", "mature_height_m");
            Metres(p, cm, Str(n, "width"), "mature_spread_min_m", "mature_spread_m");
            // The page's own words for a size it gave no number for.
            p["spread_text"] = p["mature_spread_m"].Length == 0 ? Str(n, "width").TrimEnd('.') : "";
            p["height_text"] = p["mature_height_m"].Length == 0 ? Str(n, "height").TrimEnd('.') : "";
            p["root_depth_min_m"] = Num(n, "root_depth_m_min");
            p["root_depth_max_m"] = Num(n, "root_depth_m_max");
            p["growth_rate"] = Str(n, "growth_rate");
            p["form"] = Str(n, "form");
            p["design_use"] = Lines(Str(n, "design_use"));
            p["foliage"] = Str(n, "foliage");
            p["flowers"] = Str(n, "flowers");
            p["fruits_propagation"] = Lines(Str(n, "fruits_propagation"));
            p["roots"] = Str(n, "roots");
            p["aroma"] = Str(n, "aroma");
            p["bark_trunk"] = Str(n, "bark_trunk");
            p["remarks"] = Str(n, "remarks");
            p["habitat"] = Str(n, "habitat");
            p["soil"] = Str(n, "soil");
            p["water_category"] = Str(n, "water");
            p["wind"] = Str(n, "wind");
            p["sun"] = Str(n, "sun");
            p["salinity"] = Str(n, "salinity");
            p["drought"] = Str(n, "drought");
            p["bloom_months"] = PlantFields.MonthsText(PlantFields.Months(Str(n, "bloom")));
            p["region"] = "Local (Egypt)";
            p["source"] = "Al-Azhar Park and Cairo Guidebook";
            long page = Long(n, "page");
            // A page of 0 or less is left blank, so such a card can never be found by its page
            // later.
            p["source_page"] = page > 0 ? page.ToString(CultureInfo.InvariantCulture) : "";
            return p;
        }

        // ---------------- photographs ----------------

        /// <summary>
        /// The photographs by page. A file named '..._photoX-NNN' is ranked by X on page NNN; a file with no 'photo' in its
        /// name ('...-NNN') goes after them.
        /// </summary>
        static Dictionary<int, List<string>> PhotoIndex()
        {
            var by = new Dictionary<int, List<string>>();
            try
            {
                if (!Directory.Exists(EgyptPhotos)) return by;
                // A "_photoN-NNN" name also matches the lone pattern, so this pattern must be
                // tried first. The page is always three digits.
                var sorted = new Regex(@"_photo(\d+)-(\d{3})\.(?:jpe?g|png)$", RegexOptions.IgnoreCase);
                var lone = new Regex(@"-(\d{3})\.(?:jpe?g|png)$", RegexOptions.IgnoreCase);
                var order = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (string f in Directory.GetFiles(EgyptPhotos))
                {
                    string name = Path.GetFileName(f);
                    int rank; int page;
                    Match m = sorted.Match(name);
                    if (m.Success)
                    {
                        rank = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                        page = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        m = lone.Match(name); if (!m.Success) continue;
                        // 100 ranks a file without "_photo" after the numbered ones, as long as
                        // those numbers stay below 100.
                        rank = 100;
                        page = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    }
                    List<string> list;
                    if (!by.TryGetValue(page, out list)) by[page] = list = new List<string>();
                    list.Add(f);
                    order[f] = rank;
                }
                foreach (KeyValuePair<int, List<string>> kv in by)
                    kv.Value.Sort(delegate(string a, string b) { return order[a].CompareTo(order[b]); });
            }
            catch (Exception ex) { Fault.Note("PlantImport — indexing the photographs", ex); }
            return by;
        }

        /// <summary>
        /// A page's '_photo' files; where the page has none, all of its files.
        /// </summary>
        static List<string> PhotosOf(Dictionary<int, List<string>> byPage, int page)
        {
            List<string> all;
            if (byPage != null && byPage.TryGetValue(page, out all))
            {
                var three = new List<string>();
                foreach (string f in all)
                    if (Regex.IsMatch(Path.GetFileName(f), @"_photo\d+-", RegexOptions.IgnoreCase))
                        three.Add(f);
                // A page's lone files are used only when it has no "_photo" files.
                if (three.Count == 0) three.AddRange(all);
                return three;
            }
            return new List<string>();
        }

        // ---------------- apply ----------------

        public static string Apply(List<Proposal> plan, bool backupFirst)
        {
            // These totals are static, so they are reset at the start of each run.
            _refiled = 0; _cmFixed = 0;
            string backup = null;
            if (backupFirst) { try { backup = Db.BackupBeforeCleanup("plant-import"); } catch (Exception ex) { Fault.Note("PlantImport — backup", ex); } }

            int made = 0, filled = 0, skipped = 0, withheld = 0, photos = 0, renamed = 0;
            foreach (Proposal p in plan)
            {
                if (p.Blocked != null) { withheld++; continue; }
                try
                {
                    // A renamed card is the card that was there, updated — not a new card.
                    if (p.BlockId != null && p.Rename && p.Existing != null)
                    {
                        BlockDef b = p.Existing;
                        Db.UpdateBlock(b.Id, p.ShelfId, p.Name, b.SourceRelPath, b.Description, b.Units, b.IsDynamic);
                        var gs = new Dictionary<string, string>();
                        foreach (string k in new string[] { "genus", "species", "botanical_name", "synonym" })
                        {
                            string v;
                            // A naming field the book lacks is written as blank, so no old genus
                            // or synonym remains beside the new name.
                            gs[k] = p.Props.TryGetValue(k, out v) ? v : "";
                        }
                        Db.SetBlockProps(b.Id, gs);
                        renamed++;
                    }
                    if (p.BlockId == null)
                    {
                        List<string> saved = FilePhotos(p);
                        // The first photograph filed is the card's main picture.
                        string newId = Db.CreateDataCard(p.ShelfId, p.Name, "", "plant", saved.Count > 0 ? saved[0] : null, p.Props);
                        var slots = new Dictionary<int, string>();
                        // Only as many photographs as there are slots go into slots. FilePhotos
                        // still copies them all.
                        for (int i = 0; i < saved.Count && i < PlantFields.PhotoSlots.Length; i++) slots[i] = saved[i];
                        if (slots.Count > 0) { Db.SetBlockPhotoSlots(newId, slots); photos += slots.Count; }
                        made++;
                    }
                    else if (p.Fills > 0 || NeedsPhotos(p) || AnyCmWrong(p))
                    {
                        var have = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (KeyValuePair<string, string> kv in Db.GetBlockProps(p.BlockId)) have[kv.Key] = kv.Value;
                        var up = new Dictionary<string, string>();
                        foreach (KeyValuePair<string, string> kv in p.Props)
                            if (!string.IsNullOrWhiteSpace(kv.Value) && (!have.TryGetValue(kv.Key, out string mine) || string.IsNullOrWhiteSpace(mine))) up[kv.Key] = kv.Value;
                        if (p.Cm != null)
                            foreach (KeyValuePair<string, string> kv in p.Cm)
                            {
                                string cur, next;
                                if (!have.TryGetValue(kv.Key, out cur) || !p.Props.TryGetValue(kv.Key, out next)) continue;
                                double a, b;
                                // A size is replaced only while it still equals the centimetre
                                // number exactly. For example, the card holds "150", the column
                                // read "150", and it becomes "1.5". A size edited since then is
                                // left as it is.
                                if (double.TryParse(cur, NumberStyles.Float, CultureInfo.InvariantCulture, out a) && double.TryParse(kv.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out b) && Math.Abs(a - b) < 1e-9) { up[kv.Key] = next; _cmFixed++; }
                            }
                        if (up.Count > 0) Db.SetBlockProps(p.BlockId, up);
                        if (NeedsPhotos(p))
                        {
                            List<string> saved = FilePhotos(p);
                            var slots = new Dictionary<int, string>();
                            for (int i = 0; i < saved.Count && i < PlantFields.PhotoSlots.Length; i++) slots[i] = saved[i];
                            // On an existing card the main picture is reset to the first slot as
                            // well.
                            if (slots.Count > 0) { Db.SetBlockPhotoSlots(p.BlockId, slots); Db.SetBlockPhoto(p.BlockId, slots[0]); photos += slots.Count; }
                        }
                        // A card counts as filled even when only its photographs or sizes changed.
                        filled++;
                    }
                    else skipped++;
                }
                catch (Exception ex) { Fault.Note("PlantImport — " + p.Name, ex); }
            }

            var sb = new StringBuilder();
            sb.Append(made).Append(" plant").Append(made == 1 ? "" : "s").Append(" added from the book");
            if (renamed > 0) sb.Append(" · ").Append(renamed).Append(" renamed to the book's binomial");
            if (filled > 0) sb.Append(" · ").Append(filled).Append(" existing card").Append(filled == 1 ? "" : "s").Append(" filled where blank");
            if (_refiled > 0) sb.Append(" · ").Append(_refiled).Append(" photograph").Append(_refiled == 1 ? "" : "s").Append(" re-filed from a re-cut source");
            if (_cmFixed > 0) sb.Append(" · ").Append(_cmFixed).Append(" size").Append(_cmFixed == 1 ? "" : "s").Append(" corrected from centimetres");
            if (skipped > 0) sb.Append(" · ").Append(skipped).Append(" already complete");
            if (photos > 0) sb.Append(" · ").Append(photos).Append(" photographs");
            if (withheld > 0) sb.Append(" · ").Append(withheld).Append(" left out (no shelf)");
            sb.Append('.');
            if (backup != null) sb.Append("\nBackup: ").Append(Path.GetFileName(backup));
            sb.Append("\n\nThe photographs are in page order — the large one as the plant, the details in the next slots. The book does not caption them; if a page's second picture is the fruit rather than the leaves, move it in the plant's edit window.");
            return sb.ToString();
        }

        /// <summary>Whether an existing card has no photographs, fewer than the page, or filed copies that differ from the book's files.</summary>
        static bool NeedsPhotos(Proposal p)
        {
            try
            {
                Dictionary<int, string> slots = Db.GetBlockPhotoSlots(p.BlockId);
                // A card with no slots needs photographs only if the page has some.
                if (slots.Count == 0) return p.Photos != null && p.Photos.Count > 0;
                if (p.Photos == null) return false;
                // More photographs on the page than filed slots, counting only as many as there are slots, means some were never filed.
                if (Math.Min(p.Photos.Count, PlantFields.PhotoSlots.Length) > slots.Count) return true;
                return AnyRecut(p);
            }
            catch { return false; }
        }

        /// <summary>Whether a filed copy of the book's photographs is missing or differs in size from its source.</summary>
        static bool AnyRecut(Proposal p)
        {
            try
            {
                string dir = PhotoDir(p);
                string baseName = BlockHarvester.Sanitize(p.Name);
                for (int i = 0; i < p.Photos.Count && i < PlantFields.PhotoSlots.Length; i++)
                {
                    string src = p.Photos[i];
                    // This naming must match FilePhotos, or every card would look re-cut.
                    string dest = Path.Combine(dir, baseName + "_" + (i + 1) + Path.GetExtension(src));
                    if (!File.Exists(dest)) return true;
                    // The files are compared by size alone. A copy of the same length is taken as
                    // the same file.
                    if (new FileInfo(src).Length != new FileInfo(dest).Length) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// A card whose size is still exactly the number read from a centimetre column is put right. A size edited since the import is not touched.
        /// </summary>
        static bool AnyCmWrong(Proposal p)
        {
            if (p.Cm == null || p.Cm.Count == 0 || p.BlockId == null) return false;
            try
            {
                var have = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, string> kv in Db.GetBlockProps(p.BlockId)) have[kv.Key] = kv.Value;
                foreach (KeyValuePair<string, string> kv in p.Cm)
                {
                    string cur;
                    double a, b;
                    if (have.TryGetValue(kv.Key, out cur) && double.TryParse(cur, NumberStyles.Float, CultureInfo.InvariantCulture, out a) && double.TryParse(kv.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out b) && Math.Abs(a - b) < 1e-9) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>The photographs go where a hand-filed plant's go: under Photos\Softscape, by the shelf's name — the library's own convention.</summary>
        static string PhotoDir(Proposal p)
        {
            // Without a shelf name the folder is "Plants".
            return LibraryHome.PhotoDir("Softscape", System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.Combine(Db.LibraryRoot, "Photos"), "Softscape"), BlockHarvester.Sanitize(p.ShelfName ?? "Plants")));
        }

        /// <summary>Photographs copied again because the book's file differs from the one filed.</summary>
        static int _refiled;

        /// <summary>Sizes put right from centimetres.</summary>
        static int _cmFixed;

        /// <summary>
        /// The photograph files are copied into the library and named '&lt;name&gt;_1', '&lt;name&gt;_2' and so on, in page order;
        /// a filed copy that differs in size from the book's file is replaced.
        /// </summary>
        static List<string> FilePhotos(Proposal p)
        {
            var saved = new List<string>();
            if (p.Photos == null || p.Photos.Count == 0) return saved;
            try
            {
                string dir = PhotoDir(p);
                Directory.CreateDirectory(dir);
                string baseName = BlockHarvester.Sanitize(p.Name);
                for (int i = 0; i < p.Photos.Count; i++)
                {
                    string src = p.Photos[i];
                    string dest = Path.Combine(dir, baseName + "_" + (i + 1) + Path.GetExtension(src));
                    // Existing files with equal length are kept but still returned, so the slots
                    // point at them.
                    if (!File.Exists(dest)) File.Copy(src, dest);
                    else if (new FileInfo(src).Length != new FileInfo(dest).Length) { File.Copy(src, dest, true); _refiled++; }
                    saved.Add(dest);
                }
            }
            catch (Exception ex) { Fault.Note("PlantImport — filing photographs for " + p.Name, ex); }
            return saved;
        }
    }
}
