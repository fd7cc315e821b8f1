/*
 * Turns block and category names into short item codes and builds the map from each placed item
 * and variant to its code. Options come from stored settings, read with a per-layer key prefix and
 * a fallback to the bare key. BuildMap groups blocks by root category and picks a numbering mode
 * per library. Stored overrides are reserved first. Codes are then kept, revived or minted through
 * the CodeLock job sheet, and For records each code it hands out in the caller's used set, so call
 * order decides which item gets a numeric suffix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    // Builds short item codes such as "SH/HB" (category / name abbreviation)
    // and assigns a unique one per item placed in the drawing.
    public static class PlantCode
    {
        /// <summary>
        /// Defaults are one letter per word with the category included; Load replaces a field only
        /// when its stored setting is present and valid.
        /// </summary>
        public class Options
        {
            public int LettersPerWord = 1;
            public bool IncludeCategory = true;
            public Options() { }
        }

        public static Options Load()
        {
            // The empty domain has no prefix, so only bare setting keys are read.
            return Load("");
        }

        public static Options Load(bool hardscape)
        {
            // Any domain other than hardscape falls back to the empty domain here.
            return Load(hardscape ? "hard" : "");
        }

        // Each layer's settings carry their own prefix: "hs_" hardscape,
        // "lt_" lighting, "ss_" softscape, "fn_" furniture.
        public static string Prefix(string dom)
        {
            // A null or unrecognised domain gets the empty prefix, which means the bare setting
            // keys are used.
            string d = dom ?? "";
            if (d == "hard") return "hs_";
            if (d == "light") return "lt_";
            if (d == "soft") return "ss_";
            if (d == "furn") return "fn_";
            return "";
        }

        /// <summary>
        /// For example, LettersKey("light") gives "lt_code_letters" and IncCatKey("") gives
        /// "code_include_cat".
        /// </summary>
        public static string LettersKey(string dom) { return Prefix(dom) + "code_letters"; }
        public static string IncCatKey(string dom) { return Prefix(dom) + "code_include_cat"; }
        public static string CaseKey(string dom) { return Prefix(dom) + "sched_case"; }

        // A prefixed layer without a value of its own falls back to the bare
        // setting; hardscape does not.
        public static string Setting(string dom, string suffix)
        {
            // For example, Setting("soft", "code_letters") reads "ss_code_letters", then
            // "code_letters" if that is null. For "hard" only "hs_code_letters" is read, and an
            // empty prefix skips the second lookup because it would read the same key.
            string v = Db.GetSetting(Prefix(dom) + suffix);
            if (v == null && (dom ?? "") != "hard" && Prefix(dom).Length > 0)
                v = Db.GetSetting(suffix);
            return v;
        }

        public static Options Load(string dom)
        {
            // Fields that are missing or invalid keep the Options defaults.
            Options o = new Options();
            try
            {
                int L;
                // Only 1 to 3 is accepted; "5", "0" or "abc" leave LettersPerWord at 1.
                if (int.TryParse(Setting(dom, "code_letters"), out L) && L >= 1 && L <= 3) o.LettersPerWord = L;
                string ic = Setting(dom, "code_include_cat");
                // Any stored value other than "0" turns the category on; a missing value leaves it
                // on.
                if (ic != null) o.IncludeCategory = ic != "0";
            }
            catch { }
            // Because the catch swallows any failure, Load never throws; values applied before a
            // failure are kept.
            return o;
        }


        // Splits text into words made of letters and digits only.
        private static List<string> Words(string text)
        {
            // For example, "Heavenly-Bamboo 'Gulf'" splits into "Heavenly", "Bamboo" and "'Gulf'".
            // Punctuation is then stripped to give "Gulf", and words left empty are dropped.
            return (text ?? "").Split(new[] { ' ', '\t', '-', '_', '/', '\\', ',', '.' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(w => new string(w.Where(char.IsLetterOrDigit).ToArray()))
                .Where(w => w.Length > 0).ToList();
        }

        // "Heavenly Bamboo" → "HB" (1 per word) or "HE BA" (2 per word).
        public static string Abbrev(string text, int letters)
        {
            // No upper bound is applied here; Load limits settings to 3.
            if (letters < 1) letters = 1;
            List<string> ws = Words(text);
            // "XX" stands for text with no usable word, such as null, empty or punctuation only.
            if (ws.Count == 0) return "XX";
            // Words shorter than the letter count are used whole, so "Ox Eye" with 2 letters gives
            // "OX EY", joined by a space.
            IEnumerable<string> parts = ws.Select(w => (w.Length >= letters ? w.Substring(0, letters) : w).ToUpperInvariant());
            return string.Join(letters >= 2 ? " " : "", parts);
        }
        // The default 1-letter-per-word abbreviation.
        public static string Abbrev(string text) { return Abbrev(text, 1); }

        // A single-word category takes its first two letters; a longer name
        // is abbreviated per word.
        public static string AbbrevCategory(string text, int letters)
        {
            // For example, "Shrubs" gives "SH", "A" gives "A", and "Ground Cover" with 1 letter
            // gives "GC".
            List<string> ws = Words(text);
            if (ws.Count <= 1)
            {
                string w = ws.Count == 1 ? ws[0] : "";
                if (w.Length == 0) return "XX";
                return (w.Length >= 2 ? w.Substring(0, 2) : w).ToUpperInvariant();
            }
            return Abbrev(text, letters);
        }

        // Category + name -> "CATEGORY/NAME", with the default options.
        public static string For(string categoryCode, string categoryName, string plantName,
                                 HashSet<string> used)
        {
            // Uses the bare-key options from Load(), not a layer's own settings.
            return For(categoryCode, categoryName, plantName, used, Load());
        }

        // Build the per-kind code map: "itemId\x02variant" → code.
        public static Dictionary<string, string> BuildMap(List<BlockDef> blocks, List<Category> cats)
        {
            return BuildMap(blocks, cats, null);
        }

        /// <summary>
        /// The control character \x02 separates id from variant, so CodeKey("B7", "x") is
        /// "B7\x02x".
        /// </summary>
        public static string CodeKey(string itemId, string variantKey) { return itemId + "\x02" + variantKey; }

        // The map every consumer receives, so they agree.
        // A stored override wins; nothing else is touched.
        public static Dictionary<string, string> BuildMap(List<BlockDef> blocks, List<Category> cats,
            Dictionary<string, string> blockApp, string ignoreOverrideFor = null,
            Dictionary<string, HashSet<string>> placedVariants = null, string ignoreOverrideVariant = null,
            CodeLock jobCodes = null, CodeRuleSet rules = null)
        {
            Dictionary<string, string> map = new Dictionary<string, string>();
            // Replacing a null job sheet with CodeLock.Off lets every later call skip null checks.
            jobCodes = jobCodes ?? CodeLock.Off;
            // Null inputs give an empty map rather than an error.
            if (blocks == null || cats == null) return map;

            CodeRuleSet rs = rules ?? CodeRuleSet.Current();
            // An unreadable job sheet means no new codes are minted.
            bool noAuto = jobCodes.Unreadable;
            CodeRules.Roots roots = CodeRules.RootsOf(cats);

            Dictionary<string, Category> catById = new Dictionary<string, Category>();
            // A duplicate category id keeps the last category seen.
            foreach (Category c in cats) if (c != null && c.Id != null) catById[c.Id] = c;
            Func<BlockDef, string> grpKey = delegate (BlockDef b)
            {
                // Blocks are grouped under the parent category, or under their own category when
                // it has no parent; a missing or unknown category puts them in the "" group.
                Category cc; return b.CategoryId != null && catById.TryGetValue(b.CategoryId, out cc) && cc != null ? (cc.ParentId ?? cc.Id) : "";
            };
            Func<BlockDef, int> grpSort = delegate (BlockDef b)
            {
                // Blocks without a known category sort with the value 999.
                Category cc; return b.CategoryId != null && catById.TryGetValue(b.CategoryId, out cc) && cc != null ? cc.Sort : 999;
            };
            Func<BlockDef, string> subName = delegate (BlockDef b)
            {
                Category cc; return b.CategoryId != null && catById.TryGetValue(b.CategoryId, out cc) && cc != null ? (cc.Name ?? "") : "";
            };
            Dictionary<string, List<BlockDef>> byCat = new Dictionary<string, List<BlockDef>>();
            foreach (BlockDef b in blocks)
            {
                // Blocks with a null id are left out of every group and get no code.
                if (b == null || b.Id == null) continue;
                string g = grpKey(b);
                List<BlockDef> l; if (!byCat.TryGetValue(g, out l)) { l = new List<BlockDef>(); byCat[g] = l; }
                l.Add(b);
            }
            // A stored override wins over every rule.
            Func<BlockDef, string, string> overrideOf =
                (b, vk) => (ignoreOverrideFor != null && string.Equals(b.Id, ignoreOverrideFor, StringComparison.Ordinal)
                            && string.Equals(vk ?? "", ignoreOverrideVariant ?? "", StringComparison.Ordinal))
                    ? null : Db.GetCodeOverride(b.Id, vk);

            // Variants already coded by their own hardscape kind prefix.
            HashSet<string> byOwnKind = new HashSet<string>(StringComparer.Ordinal);

            // The placed variants of a block, minus those already coded by
            // kind, in variant order; a block with none gets the bare variant.
            Func<BlockDef, List<string>> varsOf = delegate (BlockDef b)
            {
                HashSet<string> set = null;
                if (placedVariants != null && b.Name != null)
                    placedVariants.TryGetValue(CountEngine.KeyOf(b), out set);
                if (set == null || set.Count == 0) return new List<string> { "" };
                List<string> l = new List<string>(set);
                // If every placed variant was coded by kind, the list comes back empty and later
                // passes put nothing for that block.
                if (byOwnKind.Count > 0)
                    l.RemoveAll(delegate (string vk) { return byOwnKind.Contains(CodeKey(b.Id, vk)); });
                l.Sort((x, y) => string.CompareOrdinal(SortOfVariant(x), SortOfVariant(y)));
                return l;
            };
            // A known code is kept, a released one revived if it still fits the
            // prefix; otherwise the next free number is minted.
            Func<BlockDef,string, string,string> resolve = delegate (BlockDef b, string vk, string prefix)
            {
                // Order: mark the key seen, return a code the sheet already holds, revive a
                // released code if ConformsNumbered accepts it for this prefix, and otherwise mint
                // a new one. For example, prefix "PV" with next number 3 gives "PV-03", and a
                // taken code draws the next number.
                string key = CodeKey(b.Id, vk);
                jobCodes.MarkSeen(key);
                string ex; if (jobCodes.TryGet(key, out ex)) return ex;
                string revived;
                if (jobCodes.TryRevive(key, c => CodeRules.ConformsNumbered(c, prefix), out revived)) return revived;
                // A null result makes put store only an override, so without one the key stays out
                // of the map.
                if (noAuto) return null;
                string nc = prefix + "-" + jobCodes.NextNumber(prefix).ToString("00");
                while (jobCodes.IsTaken(nc)) nc = prefix + "-" + jobCodes.NextNumber(prefix).ToString("00");
                jobCodes.Assign(key, b.Id, vk, b.Name, nc);
                return nc;
            };
            Action<BlockDef, string, string> put = delegate (BlockDef b, string vk, string code)
            {
                string key = CodeKey(b.Id, vk);
                // A stored override wins.
                string ov = overrideOf(b, vk);
                // Whitespace-only overrides are ignored, and stored ones are trimmed.
                if (!string.IsNullOrWhiteSpace(ov)) { map[key] = ov.Trim(); return; }
                // A null or empty code adds no entry.
                if (!string.IsNullOrEmpty(code)) map[key] = code;
            };

            foreach (KeyValuePair<string, List<BlockDef>> kv in byCat)
            {
                string lib = roots.LibraryOf(kv.Key);
                Options rule = rs.OptionsFor(lib);

                // Per group and case-insensitive, so "sh/hb" and "SH/HB" count as the same code.
                HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // This order (category Sort, subcategory name, block name) decides which items get
                // numbers and suffixes first.
                List<BlockDef> items = kv.Value.OrderBy(grpSort).ThenBy(subName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(b => b.Name ?? "", StringComparer.OrdinalIgnoreCase).ToList();
                // Overrides reserve their codes before any numbering.
                foreach (BlockDef b in items) foreach (string vk in varsOf(b))
                    {
                        string ov = overrideOf(b, vk);
                        if (!string.IsNullOrWhiteSpace(ov)) jobCodes.Reserve(ov.Trim());
                    }

                // A group with no library uses name mode; a site root always switches to catnum.
                string m = lib.Length == 0 ? "name" : rs.Mode(lib);
                if (roots.IsSite(kv.Key)) m = "catnum"; // a site is numbered, not named
                // Hardscape kinds with a prefix of their own are numbered per variant.
                if (lib == "hard")
                {
                    foreach (BlockDef b in items)
                    {
                        // Only the hardscape kinds that HardKind.Of names are handled here; the
                        // bare variant and an empty own prefix are skipped.
                        string k = HardKind.Of(b.CategoryId ?? "", cats);
                        if (k.Length == 0) continue;
                        Category cc; catById.TryGetValue(b.CategoryId ?? "", out cc);
                        foreach (string vk in varsOf(b))
                        {
                            if (string.IsNullOrEmpty(vk)) continue;
                            string p = CodeRules.OwnPrefixOf(rs, cc, b.Id, vk, k);
                            if (p.Length == 0) continue;
                            put(b, vk, resolve(b, vk, p));
                            // Recording the key stops the later passes from coding this variant
                            // again.
                            byOwnKind.Add(CodeKey(b.Id, vk));
                        }
                    }
                }

                // Runs and flights are numbered under their category prefix.
                if (lib == "hard" && m != "catnum")
                {
                    // Runs and Flights blocks are numbered under their own category's prefix and
                    // then removed from items, so name or appnum mode does not code them again.
                    // Catnum mode skips this step because it numbers every block anyway.
                    List<BlockDef> awaiting = items.Where(delegate (BlockDef b)
                    {
                        Category kc; catById.TryGetValue(b.CategoryId ?? "", out kc);
                        string ks = HardKind.KindOfShelfValue(kc == null ? null : kc.Kind);
                        return ks == "Runs" || ks == "Flights";
                    }).ToList();
                    foreach (IGrouping<string, BlockDef> grp in awaiting.GroupBy(b => b.CategoryId ?? ""))
                    {
                        Category cc; catById.TryGetValue(grp.Key, out cc);
                        string catBase = rs.CatPrefix(cc);
                        foreach (BlockDef b in grp.OrderBy(x => x.Name ?? "", StringComparer.OrdinalIgnoreCase))
                            foreach (string vk in varsOf(b)) put(b, vk, resolve(b, vk, catBase));
                    }
                    if (awaiting.Count > 0) items = items.Except(awaiting).ToList();
                }
                if (m == "catnum")
                {
                    foreach (IGrouping<string, BlockDef> grp in items.GroupBy(b => b.CategoryId ?? ""))
                    {
                        Category cc; catById.TryGetValue(grp.Key, out cc);
                        // Lighting uses LightPrefix; every other library uses CatPrefix.
                        string catBase = lib == "light" ? rs.LightPrefix(cc) : rs.CatPrefix(cc);
                        foreach (BlockDef b in grp.OrderBy(x => x.Name ?? "", StringComparer.OrdinalIgnoreCase))
                            foreach (string vk in varsOf(b)) put(b, vk, resolve(b, vk, catBase));
                    }
                    // Skips the appnum and name passes for this group.
                    continue;
                }
                if (m == "appnum")
                {
                    // Numbered per application: every variant with the same
                    // application shares that application's prefix.
                    Dictionary<string, List<KeyValuePair<BlockDef, string>>> byPlant = new Dictionary<string, List<KeyValuePair<BlockDef, string>>>();
                    foreach (BlockDef b in items)
                        foreach (string vk in varsOf(b))
                        {
                            // Pairs are grouped by the value the split returns into app, with null
                            // becoming "".
                            string app, v2, grp, nm; CountEngine.SplitVariantKey(vk, out v2, out app, out grp, out nm);
                            string k = app ?? "";
                            List<KeyValuePair<BlockDef, string>> l;
                            if (!byPlant.TryGetValue(k, out l)) { l = new List<KeyValuePair<BlockDef, string>>(); byPlant[k] = l; }
                            l.Add(new KeyValuePair<BlockDef, string>(b, vk));
                        }
                    foreach (KeyValuePair<string, List<KeyValuePair<BlockDef, string>>> pg in byPlant)
                    {
                        string appPrefix = rs.AppPrefix(pg.Key);
                        // Categories with the most variants are numbered first.
                        Dictionary<string, int> catCount = new Dictionary<string, int>();
                        foreach (KeyValuePair<BlockDef, string> entry in pg.Value)
                        {
                            string cid = entry.Key.CategoryId ?? "";
                            int ex; catCount.TryGetValue(cid, out ex); catCount[cid] = ex + 1;
                        }
                        foreach (KeyValuePair<BlockDef, string> pick in pg.Value.OrderByDescending(x => { int n; catCount.TryGetValue(x.Key.CategoryId ?? "", out n); return n; }).ThenBy(x => subName(x.Key), StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Key.Name ?? "", StringComparer.OrdinalIgnoreCase).ThenBy(x => SortOfVariant(x.Value), StringComparer.Ordinal))
                            put(pick.Key, pick.Value, resolve(pick.Key, pick.Value, appPrefix));
                    }
                    continue;
                }
                foreach (BlockDef b in items)
                {
                    foreach (string vk in varsOf(b))
                    {
                        // An override owns its code; new codes must not collide with it.
                        string ov = overrideOf(b, vk);
                        // Name mode keeps taken codes only in the local used set, not in the job
                        // sheet.
                        if (!string.IsNullOrWhiteSpace(ov)) used.Add(ov.Trim());
                    }
                }
                // Codes the job sheet already holds are taken for minting.
                foreach (string k in jobCodes.AllCodes) used.Add(k);
                foreach (BlockDef b in items)
                {
                    Category catOf; catById.TryGetValue(b.CategoryId ?? "", out catOf);
                    string catCode = rs.CatCode(catOf);
                    // Built with a null used set so it takes up no slot; it only tests whether a
                    // kept item code still fits.
                    string nameBase = For(catCode.Length > 0 ? catCode : null, catOf != null ? catOf.Name : "", b.Name, null, rule);

                    // A code the job sheet keeps for this item is reused while it
                    // still fits the item's name base; otherwise a new one is minted.
                    string itemCode = jobCodes.ItemCode(b.Id, c => CodeRules.ConformsName(c, nameBase));
                    // When minting is off and nothing is kept, itemCode stays null and only
                    // overrides reach the map.
                    if (itemCode == null && !noAuto)
                        itemCode = For(catCode.Length > 0 ? catCode : null, catOf != null ? catOf.Name : "", b.Name, used, rule);
                    foreach (string vk in varsOf(b))
                    {
                        string key = CodeKey(b.Id, vk);
                        jobCodes.MarkSeen(key);
                        string kept;
                        // Assign records only keys the sheet lacks, but the map gets itemCode
                        // either way, so all variants of a block share one code.
                        if (!jobCodes.TryGet(key, out kept)) jobCodes.Assign(key, b.Id, vk, b.Name, itemCode);
                        put(b, vk, itemCode);
                    }
                }
            }
            return map;
        }

        static string SortOfVariant(string variantKey)
        {
            string ap, vb, grp, nm; CountEngine.SplitVariantKey(variantKey, out ap, out vb, out grp, out nm);
            // Joining the four parts with "|" makes variants sort by the first part, then the
            // second, and so on.
            return ap + "|" + vb + "|" + grp + "|" + nm;
        }

        // The category prefix: the category's own code first, falling back
        // to its name (CatPrefixFromName).
        public static string CatPrefix(Category cat)
        {
            // A stored category code wins, trimmed and upper-cased; a null category gives "XX".
            if (cat == null) return "XX";
            string code = Db.CategoryCodeFor(cat);
            if (!string.IsNullOrWhiteSpace(code)) return code.Trim().ToUpperInvariant();
            return CatPrefixFromName(cat);
        }

        public static string CatPrefixFromName(Category cat)
        {
            if (cat == null) return "XX";
            // For example, "Paving" gives "PA" and "Paving Stones" gives "PS".
            return AbbrevCategory(cat.Name, 1);
        }

        // The lighting prefix: the category's own code first, otherwise the
        // first two letters of its first word.
        public static string LightPrefix(Category cat)
        {
            // "LT" is the lighting default for a null category or a name with no usable word.
            if (cat == null) return "LT";
            string code = Db.CategoryCodeFor(cat);
            if (!string.IsNullOrWhiteSpace(code)) return code.Trim().ToUpperInvariant();
            return LightPrefixFromName(cat);
        }

        public static string LightPrefixFromName(Category cat)
        {
            if (cat == null) return "LT";
            List<string> ws = Words(cat.Name);
            if (ws.Count == 0) return "LT";
            string w = ws[0];
            // For example, "Path Lights" gives "PA" and "X" gives "X".
            return (w.Length >= 2 ? w.Substring(0, 2) : w).ToUpperInvariant();
        }

        public static string For(string categoryCode, string categoryName, string plantName,
                                 HashSet<string> used, Options opt)
        {
            // A null options object means the defaults: one letter per word, category included.
            if (opt == null) opt = new Options();
            string nm = Abbrev(plantName, opt.LettersPerWord);
            string candidate;
            if (opt.IncludeCategory)
            {
                // A non-blank category code overrides the name abbreviation. For example, a null
                // code, category "Shrubs" and plant "Heavenly Bamboo" give "SH/HB".
                string cat = !string.IsNullOrWhiteSpace(categoryCode) ? categoryCode.Trim().ToUpperInvariant() : AbbrevCategory(categoryName, opt.LettersPerWord);
                candidate = cat + "/" + nm;
            }
            else candidate = nm;

            // Without a used set the candidate is returned and not recorded anywhere.
            if (used == null) return candidate;
            if (!used.Contains(candidate))
            {
                used.Add(candidate);
                return candidate;
            }
            // Suffixes start at 2 and are appended with no separator; each code returned is added
            // to used, which the caller owns.
            int n = 2;
            while (true)
            {
                string alt = candidate + n;
                if (!used.Contains(alt)) { used.Add(alt); return alt; }
                n++;
            }
        }
    }
}
