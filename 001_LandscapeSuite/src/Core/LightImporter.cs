/*
 * Imports lighting catalogue rows from per-brand tab-separated files into the library as data
 * cards, one card per product and one variant per article row. Run indexes the photo folder and an
 * optional photo-key file and loads the import keys of cards already made. It then reads each
 * brand file in a fixed order and groups its rows into products. A product with a known key gets
 * its category, missing photo and variant links refreshed; a new one gets a card with variants.
 * Describe turns the shared Result counters into a summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    public static class LightImporter
    {
        /// <summary>
        /// Zero-based column indexes into a tab-split data row; column 0 is never read here. Rows
        /// need at least C_PAGE (22) columns to be accepted, so C_PAGE itself may be absent and is
        /// read only behind a length check.
        /// </summary>
        private const int C_CODE = 1, C_NAME = 2, C_CAT = 3, C_DIMS = 4, C_MAT = 5, C_FIN = 6,
            C_COL = 7, C_WEIGHT = 8, C_NOTES = 9, C_CAD = 10, C_DS = 11, C_IES = 12, C_W = 13,
            C_LM = 14, C_CCT = 15, C_CRI = 16, C_BEAM = 17, C_IP = 18, C_IK = 19, C_MOUNT = 20,
            C_URL = 21, C_PAGE = 22;

        /// <summary>
        /// Sets both the processing order and the file names read, as "{key}-web.tsv". Every key
        /// here must also be in BrandNames, because Run indexes that dictionary directly and a
        /// missing key would throw.
        /// </summary>
        private static readonly string[] BrandFiles =
            new[] { "bega", "erco", "simes", "weef", "ledflex", "electron", "qlt", "schreder", "thorn" };
        /// <summary>
        /// Display names stored in the brand tag and shown in progress messages, looked up
        /// case-insensitively by file key.
        /// </summary>
        private static readonly Dictionary<string, string> BrandNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "bega", "BEGA" }, { "erco", "Erco" }, { "simes", "Simes" }, { "weef", "We-ef" },
            { "ledflex", "LEDflex" }, { "electron", "Electron" }, { "qlt", "QLT" },
            { "schreder", "Schréder" }, { "thorn", "Thorn" }
        };

        // ERCO: the beam type is folded out of the name so that all beams of one
        // projector group into a single product; the beam becomes the variant label.
        private static string FoldErco(string name)
        {
            // A null name is treated as empty, so the fold returns "" rather than throwing.
            string n = name ?? "";
            // The first phrase in ErcoFold list order that matches wins. Only that one occurrence,
            // with its leading space, is removed, so "Projector Narrow spot" becomes "Projector"
            // and any text after the phrase stays.
            foreach (string t in ErcoFold)
            {
                int i = n.IndexOf(" " + t, System.StringComparison.Ordinal);
                if (i >= 0) return n.Remove(i, t.Length + 1);
            }
            return n;
        }
        /// <summary>
        /// Gives the phrase that FoldErco removed, found by the same ordered search, so the two
        /// always agree. "Projector Narrow spot" yields "Narrow spot", and a name with no listed
        /// phrase yields "".
        /// </summary>
        private static string ErcoLabel(string name)
        {
            string n = name ?? "";
            foreach (string t in ErcoFold)
                if (n.IndexOf(" " + t, System.StringComparison.Ordinal) >= 0) return t;
            return "";
        }
        /// <summary>
        /// The search is ordinal and case-sensitive. Because the first match wins, compound phrases
        /// such as "Narrow spot" sit before their shorter endings such as "Spot", which would
        /// otherwise match first and leave "Narrow" in the product name.
        /// </summary>
        private static readonly string[] ErcoFold =
            { "Radial beam (360°)", "Extra wide flood", "Narrow framing", "Wide framing", "Lens wallwash",
              "Grazing light", "Narrow spot", "Wide flood", "Oval flood", "Zoom spot", "Wide beam", "Deep beam",
              "Wallwash", "Flood", "Spot" };

        /// <summary>The article's own page where the row has one, otherwise the product URL
        /// (empty for "prediger" URLs).</summary>
        private static string PageOf(string[] p)
        {
            // The length check matters because a row with exactly 22 columns passes Run's column
            // check but has no page column.
            if (p.Length > C_PAGE && p[C_PAGE].Trim().Length > 0) return p[C_PAGE].Trim();
            string u = p[C_URL].Trim();
            if (u.IndexOf("prediger", System.StringComparison.OrdinalIgnoreCase) >= 0) return "";
            return u;
        }

        // Harvest categories → library subcategory names; anything unmapped keeps its own name.
        private static readonly string[,] CatMap = new[,] {
            { "Bollard", "Bollard Lights" },
            { "Pole",    "Pole Lights"    }, { "Street",   "Pole Lights" },
            { "Uplight",   "Uplights" }, { "In-ground", "Uplights" },
            { "Wall",      "Wall-mounted" },
            { "Linear",    "Linear LED" },
            { "Underwater", "Feature" } };
        /// <summary>
        /// Matching against CatMap ignores case and returns the library name. A blank category
        /// becomes "Other", and an unlisted one is passed on trimmed, so SubcategoryFor creates a
        /// subcategory under that name.
        /// </summary>
        private static string MapCategory(string harvestCat)
        {
            string c = (harvestCat ?? "").Trim();
            if (c.Length == 0) return "Other";
            for (int i = 0; i < CatMap.GetLength(0); i++)
                if (string.Equals(c, CatMap[i, 0], System.StringComparison.OrdinalIgnoreCase)) return CatMap[i, 1];
            return c;
        }

        /// <summary>
        /// Counters shared by one Run call. Lines counts accepted rows and Bad counts rejected
        /// ones. Items and Variants count cards and rows created, or that would be created in a dry
        /// run. Skipped counts products whose key already existed.
        /// </summary>
        public class Result
        {
            public int Brands, Lines, Items, Variants, Skipped, PhotosCopied, CatsCreated, Bad;
            public int LinksFixed, Recategorised;
            public readonly List<string> Notes = new List<string>();
        }

        /// <summary>folder = the output directory holding {brand}-web.tsv, bega-photokey.tsv and
        /// the photos-all folder.</summary>
        public static Result Run(string folder, bool dryRun, System.Action<string> progress)
        {
            // On a dry run nothing is written: known products are only counted as skipped and new
            // ones only counted.
            Result res = new Result();
            System.Action<string> say = progress ?? (_ => { });
            string lightRoot = LightingRootId();
            // Without a Lighting root there is nowhere to place cards, so the run stops with a
            // note and all counters at zero.
            if (lightRoot == null)
            {
                res.Notes.Add("no Lighting root category exists — open the palette once so the library seeds, then re-run");
                return res;
            }
            // photos by name stem; anything after a last "__" that follows the brand's "__" is
            // dropped and the first file wins.
            Dictionary<string, string> pics = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string pdir = Path.Combine(folder, "photos-all");
            if (Directory.Exists(pdir))
                foreach (string f in Directory.GetFiles(pdir))
                {
                    string ext = Path.GetExtension(f).ToLowerInvariant();
                    if (ext != ".jpg" && ext != ".jpeg" && ext != ".png") continue;
                    string stem = Path.GetFileNameWithoutExtension(f);
                    // A trailing "__suffix" is cut only when it is not the brand separator itself.
                    // "brand__Item_A__2" becomes "brand__Item_A", while "brand__Item_A" has a
                    // single "__" and is kept whole.
                    int dup = stem.LastIndexOf("__", System.StringComparison.Ordinal);
                    if (dup > 0 && dup > stem.IndexOf("__", System.StringComparison.Ordinal)) stem = stem.Substring(0, dup);
                    // With several files sharing a stem, the first one listed by the directory is
                    // kept.
                    if (!pics.ContainsKey(stem)) pics[stem] = f;
                }
            else res.Notes.Add("no photos-all folder beside the TSVs — cards import without photographs");
            Dictionary<string, string> begaKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string pkey = Path.Combine(folder, "bega-photokey.tsv");
            if (File.Exists(pkey))
                foreach (string ln in File.ReadAllLines(pkey))
                {
                    string[] kp = ln.Split('\t');
                    // Only lines with exactly two fields and a non-empty first field count, and
                    // the first mapping for a name is kept. CopyPhoto uses this map to replace a
                    // row name with the name the photo was filed under.
                    if (kp.Length == 2 && kp[0].Length > 0 && !begaKey.ContainsKey(kp[0])) begaKey[kp[0]] = kp[1];
                }
            // Maps each import key ("light:brand:group") to its block id. This map decides whether
            // a product is created or refreshed.
            Dictionary<string, string> keys = Db.GetLightImportKeys();
            // block ids for the re-run photo top-up: a card made before photos arrived gets one now.
            Dictionary<string, BlockDef> byId = new Dictionary<string, BlockDef>(StringComparer.Ordinal);
            // Indexed by id so a refreshed card's current photo can be checked; blocks that are
            // null, have no id or have a repeated id are left out.
            foreach (BlockDef bd in Db.GetAllBlocks()) if (bd != null && !string.IsNullOrEmpty(bd.Id) && !byId.ContainsKey(bd.Id)) byId[bd.Id] = bd;
            // Existing subcategories under the root, plus those created during this run. maxSort
            // keeps new ones sorted after all existing siblings.
            List<Category> subs = Db.Library.Categories().Where(c => c.ParentId == lightRoot).ToList();
            int maxSort = subs.Count == 0 ? 0 : subs.Max(c => c.Sort);

            foreach (string bf in BrandFiles)
            {
                string inF = Path.Combine(folder, bf + "-web.tsv");
                if (!File.Exists(inF)) { res.Notes.Add(bf + "-web.tsv missing — skipped"); continue; }
                res.Brands++;
                say(BrandNames[bf] + "…");
                // rows grouped into products: BEGA by product URL, Erco by folded name, others by name.
                Dictionary<string, List<string[]>> groups = new Dictionary<string, List<string[]>>(StringComparer.OrdinalIgnoreCase);
                List<string> order = new List<string>();
                string[] tsv = File.ReadAllLines(inF);
                // Starts at 1 to skip the header line.
                for (int ln = 1; ln < tsv.Length; ln++)
                {
                    string[] p = tsv[ln].Split('\t');
                    // Rows too short for the fixed columns, or with no name, are counted as bad
                    // and never grouped.
                    if (p.Length < C_PAGE || p[C_NAME].Trim().Length == 0) { res.Bad++; continue; }
                    res.Lines++;
                    // The grouping value for the URL-grouped brand is the product URL, so article
                    // rows sharing one page form a single card.
                    string page = bf == "bega" ? p[C_URL].Trim()
                        : bf == "erco" ? FoldErco(p[C_NAME]).Trim()
                        : p[C_NAME].Trim();
                    // An empty URL or folded name falls back to the raw name, so a row is never
                    // grouped under "".
                    if (page.Length == 0) page = p[C_NAME].Trim();
                    List<string[]> grp;
                    // order keeps first-appearance order, so cards and their variants follow the
                    // file rather than dictionary order.
                    if (!groups.TryGetValue(page, out grp)) { grp = new List<string[]>(); groups[page] = grp; order.Add(page); }
                    grp.Add(p);
                }
        foreach (string page in order)
        {
            List<string[]> rows = groups[page];
            string[] first = rows[0];
            // The key is lower-cased to match the case-insensitive grouping, so a second run finds
            // the same product whatever its case.
            string key = "light:" + bf + ":" + page.ToLowerInvariant();
            if (keys.ContainsKey(key))
            {
                res.Skipped++;
                if (!dryRun)
                {
                    // The category is recomputed from the most common row category; the card
                    // counts as recategorised only when MoveBlockCategory reports a move.
                    Category wsc = SubcategoryFor(MapCategory(Mode(rows, C_CAT)), lightRoot, subs, ref maxSort, res);
                    if (wsc != null && Db.MoveBlockCategory(keys[key], wsc.Id)) res.Recategorised++;
                    string bid = keys[key];
                    BlockDef ba;
                    // The photo is topped up only when the card has no recorded path or the
                    // recorded file no longer exists. The copy is then named after the card's
                    // current name.
                    if (byId.TryGetValue(bid, out ba) && (string.IsNullOrEmpty(ba.PhotoPath) || !File.Exists(ba.PhotoPath)))
                    {
                        string pth = CopyPhoto(bf, first, ba.Name, begaKey, pics, res);
                        if (pth != null)
                        {
                            Db.SetBlockPhoto(ba.Id, pth);
                            // Any failure of the gallery entry is discarded, and the main photo
                            // set just above stays.
                            try { Db.AddBlockPhoto(ba.Id, pth, 0); } catch { }
                        }
                    }
                    foreach (string[] rr in rows)
                        if (Db.SetLightVariantLinks(keys[key], rr[1].Trim(), rr[C_CAD].Trim(), rr[C_DS].Trim(), rr[C_IES].Trim(), rr[C_URL].Trim(), PageOf(rr))) res.LinksFixed++;
                }
                continue;
            }
            string sku = (bf == "erco") ? FoldErco(first[C_NAME]).Trim() : first[C_NAME].Trim();
            // The family part comes back through the out parameter and is stored as a tag beside
            // the remaining name.
            string family; sku = LightRef.StripFamily(sku, out family);
            string cat = MapCategory(Mode(rows, C_CAT));
            if (dryRun) { res.Items++; res.Variants += rows.Count; continue; }
            Category sub = SubcategoryFor(cat, lightRoot, subs, ref maxSort, res);
            // A group with no subcategory is dropped without touching any counter.
            if (sub == null) continue;
            string photo = CopyPhoto(bf, first, sku, begaKey, pics, res);
            // Numeric-style fields use Span, giving a range or count. Fields such as IP rating and
            // mounting use Spread, listing up to six distinct values.
            Dictionary<string, string> tags = new Dictionary<string, string>
            {
                { "light_type", cat },
                { "wattage", Span(rows, C_W) },
                { "ip_rating", Spread(rows, C_IP) },
                { "mounting", Spread(rows, C_MOUNT) },
                { "beam_angle", Span(rows, C_BEAM) },
                { "colour_temp", Span(rows, C_CCT) },
                { "brand", BrandNames[bf] },
                { "family", family }
            };
            string blockId = Db.CreateDataCard(sub.Id, sku, "", key, photo, tags);
            if (photo != null) { try { Db.AddBlockPhoto(blockId, photo, 0); } catch { } }
            int sort = 0;
            foreach (string[] r in rows)
            {
                Db.AddLightVariant(new LightVariant
                {
                    BlockId = blockId,
                    Code = r[C_CODE].Trim(),
                    Label = bf == "erco" ? ErcoLabel(r[C_NAME]) : "",
                    Wattage = r[C_W].Trim(), Lumen = r[C_LM].Trim(),
                    Cct = r[C_CCT].Trim(), Cri = r[C_CRI].Trim(),
                    Beam = r[C_BEAM].Trim(), Ip = r[C_IP].Trim(), Ik = r[C_IK].Trim(),
                    Dims = r[C_DIMS].Trim(), Materials = r[C_MAT].Trim(),
                    Finish = (r[C_FIN].Trim().Length > 0 ? r[C_FIN] : r[C_COL]).Trim(),
                    Mounting = r[C_MOUNT].Trim(), Notes = Join(r[C_WEIGHT].Trim(), r[C_NOTES].Trim()),
                    CadUrl = r[C_CAD].Trim(), DatasheetUrl = r[C_DS].Trim(), IesUrl = r[C_IES].Trim(),
                    SourceUrl = r[C_URL].Trim(), PageUrl = PageOf(r), Sort = sort++
                });
            }
            // Records the new key so the map matches the library for the rest of the run.
            keys[key] = blockId;
            res.Items++;
            res.Variants += rows.Count;
        }
            }
            return res;
        }

        private static Category SubcategoryFor(string catName, string lightRoot, List<Category> subs,
                                               ref int maxSort, Result res)
        {
            // Returns null for a blank name or a missing root, and callers then skip the move or
            // the product.
            if (string.IsNullOrEmpty(catName) || lightRoot == null) return null;
            Category c = subs.FirstOrDefault(s => string.Equals(s.Name, catName, System.StringComparison.OrdinalIgnoreCase));
            if (c != null) return c;
            // The code takes the first six letters of the upper-cased name. "Pole Lights" gives
            // "L-LITE-POLELI".
            string code = "L-LITE-" + new string(catName.ToUpperInvariant().Where(char.IsLetter).Take(6).ToArray());
            // created on demand; subs caches what it made so a name is created once per run.
            string id = Db.AddCategory(lightRoot, catName, ++maxSort, code);
            Category created = new Category { Id = id, ParentId = lightRoot, Name = catName, Sort = maxSort };
            subs.Add(created);
            res.CatsCreated++;
            return created;
        }

        private static string CopyPhoto(string brand, string[] first, string itemName,
                                        Dictionary<string, string> begaKey,
                                        Dictionary<string, string> pics, Result res)
        {
            // The lookup always uses the first row's raw name, even when the card is named by a
            // folded or stripped sku.
            string sku = first[C_NAME].Trim();
            string key;
            if (brand == "bega" && begaKey.TryGetValue(sku, out key)) sku = key;
            string src;
            // Photos are keyed as brand, "__", then the slug of the name, matching the stems
            // indexed in Run.
            if (!pics.TryGetValue(brand + "__" + Slug(sku), out src)) return null;
            try
            {
                string dir = LibraryHome.PhotoDir("Lighting", Path.Combine(Db.LibraryRoot, "Photos", "Lighting"));
                Directory.CreateDirectory(dir);
                string dest = Path.Combine(dir, Sanitize(brand + "_" + itemName) + Path.GetExtension(src));
                // An existing destination is not overwritten, yet it still counts as copied and
                // its path is returned.
                if (!File.Exists(dest)) File.Copy(src, dest);
                res.PhotosCopied++;
                return dest;
            }
            catch (System.Exception ex) { res.Notes.Add(itemName + ": photo copy failed — " + ex.Message); return null; }
        }

        private static string LightingRootId()
        {
            List<Category> cats = Db.Library.Categories();
            List<Category> roots = cats.Where(c => c.ParentId == null &&
                                                   string.Equals(c.Name, "Lighting", System.StringComparison.OrdinalIgnoreCase)).ToList();
            if (roots.Count == 0) return null;
            if (roots.Count == 1) return roots[0].Id;
            // With several top-level Lighting categories, the one with the most direct children
            // wins. Ties keep list order, because the descending sort is stable.
            return roots.OrderByDescending(r => cats.Count(c => c.ParentId == r.Id)).First().Id;
        }

        private static string Spread(List<string[]> rows, int col)
        {
            // Distinct non-empty values ignoring case, capped at six, in first-seen order and
            // joined with " / ".
            var vals = rows.Select(p => p[col].Trim()).Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(6).ToList();
            return string.Join(" / ", vals);
        }
        private static string Mode(List<string[]> rows, int col)
        {
            // Returns the most frequent non-empty value. A tie goes to the value seen first, since
            // grouping keeps first-occurrence order and the sort is stable. No values give "".
            return rows.Select(p => p[col].Trim()).Where(v => v.Length > 0)
                .GroupBy(v => v, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault() ?? "";
        }
        private static string Span(List<string[]> rows, int col)
        {
            // One distinct value is returned as written. Several are reduced to a range when each
            // starts with a number.
            List<string> vals = rows.Select(p => p[col].Trim()).Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (vals.Count == 0) return "";
            if (vals.Count == 1) return vals[0];
            double min = double.MaxValue, max = double.MinValue; int nums = 0;
            foreach (string v in vals)
            {
                // The leading digits and dots are parsed. "24 W" reads as 24, while "ca. 24 W" has
                // no leading number and blocks the range.
                string num = new string(v.TakeWhile(ch => char.IsDigit(ch) || ch == '.').ToArray());
                double d;
                if (num.Length > 0 && double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                { nums++; if (d < min) min = d; if (d > max) max = d; }
            }
            if (nums == vals.Count && max > min)
            {
                // The unit comes from the first value only. "10 W" and "24 W" give "10 – 24 W".
                string unit = new string(vals[0].SkipWhile(ch => char.IsDigit(ch) || ch == '.' || ch == ' ').ToArray());
                return Num(min) + " – " + Num(max) + (unit.Length > 0 ? " " + unit : "");
            }
            // Values that cannot form a range, or equal numbers written differently, are listed
            // when there are up to three and counted as "N options" above that.
            return vals.Count > 3 ? (vals.Count + " options") : string.Join(" / ", vals);
        }
        /// <summary>
        /// Whole numbers print without decimals, and others print with at most one decimal, so 10.0
        /// gives "10" and 2.5 gives "2.5".
        /// </summary>
        private static string Num(double d) { return d == System.Math.Floor(d) ? ((long)d).ToString(CultureInfo.InvariantCulture) : d.ToString("0.#", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Joins weight and notes with "; ", leaving out whichever side is empty.
        /// </summary>
        private static string Join(string a, string b) { return a.Length == 0 ? b : (b.Length == 0 ? a : a + "; " + b); }

        private static string Slug(string name)
        {
            // Keeps ASCII letters, digits, space, dot, underscore and hyphen, then turns spaces
            // into underscores. "Ab 12/3" becomes "Ab_123".
            string s = new string(name.Trim().Where(ch => (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z')
                || (ch >= '0' && ch <= '9') || ch == ' ' || ch == '.' || ch == '_' || ch == '-').ToArray()).Replace(' ', '_');
            // The 50-character cap must match how the photo files were named, or lookups miss.
            return s.Length > 50 ? s.Substring(0, 50) : s;
        }
        private static string Sanitize(string s)
        {
            char[] inv = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder(s.Length);
            // Characters not allowed in file names become underscores; the result is then trimmed
            // and capped at 80 characters.
            foreach (char ch in s) sb.Append(Array.IndexOf(inv, ch) >= 0 ? '_' : ch);
            string r = sb.ToString().Trim();
            return r.Length > 80 ? r.Substring(0, 80) : r;
        }

        public static string Describe(Result r, bool dry)
        {
            StringBuilder sb = new StringBuilder();
            // Only the first sentence always appears. Each later clause is added only when its
            // counter is above zero, and each note goes on its own line.
            sb.Append(dry ? "Would import " : "Imported ").Append(r.Items).Append(" product(s) with ")
              .Append(r.Variants).Append(" article code(s) from ").Append(r.Brands).Append(" brand file(s)");
            if (r.Skipped > 0) sb.Append(" · ").Append(r.Skipped).Append(" already in the library, skipped");
            if (r.Recategorised > 0) sb.Append(" · ").Append(r.Recategorised).Append(" moved to the category the catalogue now gives");
            if (r.LinksFixed > 0) sb.Append(" · ").Append(r.LinksFixed).Append(" link(s) corrected");
            if (r.PhotosCopied > 0) sb.Append(" · ").Append(r.PhotosCopied).Append(" photo(s)");
            if (r.CatsCreated > 0) sb.Append(" · ").Append(r.CatsCreated).Append(" new categor(ies)");
            if (r.Bad > 0) sb.Append(" · ").Append(r.Bad).Append(" bad line(s)");
            foreach (string n in r.Notes) sb.Append("\n  ⚠ ").Append(n);
            return sb.ToString();
        }
    }
}
