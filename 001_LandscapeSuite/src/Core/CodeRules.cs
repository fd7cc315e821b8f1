/*
 * Works out what an item code should look like for a catalogue block, checks stored codes against
 * that shape, and plans renumbering, moves and prefix changes. RootsOf finds the top-level library
 * categories. ShapeFor uses them to pick either a numbered prefix ("PREFIX-NN") or a name-based
 * base for each block and variant. OffRule, CodeAfterChange and the rename helpers use that shape
 * to flag codes or compute new ones. PlanMove must run before FillMoves, which reads its LiveDrop
 * list. The read-only Renamed table is shared by DefaultAppCode, SideToRename and SuggestPrefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using LandscapeSuite.Data;
using static LandscapeSuite.Data.Db;

namespace LandscapeSuite.Core
{
    public static class CodeRules
    {
        /// <summary>
        /// Used for a blank application name, and always treated as taken in SuggestPrefix so it is
        /// never suggested for anything else.
        /// </summary>
        public const string NoAppPrefix = "HS";

        /// <summary>
        /// Checks run in this order: blank name gives NoAppPrefix, then a kind prefix from
        /// KindKeyDefault, then the Renamed entries for Paving and Cladding, then the first two
        /// characters upper-cased. When KindKeyDefault returns "", "Gravel" gives "GR" and a
        /// one-letter name "q" gives "Q".
        /// </summary>
        public static string DefaultAppCode(string application)
        {
            string name = (application ?? "").Trim();
            if (name.Length == 0) return NoAppPrefix;
            string kind = KindKeyDefault(name);
            if (kind.Length > 0) return kind;
            // Only these two Renamed entries are consulted here; Bollards and Seasonal fall
            // through to the two-character rule.
            if (string.Equals(name, "Paving", System.StringComparison.OrdinalIgnoreCase)) return Renamed["Paving"];
            if (string.Equals(name, "Cladding", System.StringComparison.OrdinalIgnoreCase)) return Renamed["Cladding"];
            return (name.Length >= 2 ? name.Substring(0, 2) : name).ToUpperInvariant();
        }

        /// <summary>
        /// Returns "" when the word has no canonical form or no kind, and also for the "Surfaces"
        /// kind, so surfaces never get a kind prefix from this path.
        /// </summary>
        public static string KindKeyDefault(string word)
        {
            string canon = Core.WhatIsIt.Canon(word);
            if (canon.Length == 0) return "";
            string kind = Core.WhatIsIt.KindOf(canon);
            if (kind.Length == 0 || kind == "Surfaces") return "";
            return Core.HardKind.KindPrefix(kind, canon);
        }

        /// <summary>
        /// Only categories with a null ParentId are considered, and names match case-insensitively.
        /// If two top-level categories share a name, the later one overwrites the id. Null input
        /// returns a Roots with every id null.
        /// </summary>
        public static Roots RootsOf(IEnumerable<Category> cats)
        {
            Roots roots = new Roots();
            if (cats == null) return roots;
            foreach (Category category in cats)
            {
                if (category == null) continue;
                if (category.ParentId != null) continue;
                // Any top-level category accepted by IsSiteRoot is stored as the site root, which
                // LibraryOf later files under the hard library.
                if (string.Equals(category.Name, "Hardscape", System.StringComparison.OrdinalIgnoreCase)) roots.Hs = category.Id;
                else if (string.Equals(category.Name, "Lighting", System.StringComparison.OrdinalIgnoreCase)) roots.Lt = category.Id;
                else if (string.Equals(category.Name, "Softscape", System.StringComparison.OrdinalIgnoreCase)) roots.Ss = category.Id;
                else if (string.Equals(category.Name, "Furniture", System.StringComparison.OrdinalIgnoreCase)) roots.Fn = category.Id;
                else if (LandscapeSuite.Core.Libraries.IsSiteRoot(category.Name)) roots.Se = category.Id;
            }
            return roots;
        }

        /// <summary>
        /// Keys match case-insensitively. SideToRename renames an owner whose name is a key first,
        /// and SuggestPrefix offers the mapped abbreviation before building one.
        /// </summary>
        public static readonly Dictionary<string, string> Renamed = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "Bollards", "BD" },
            { "Seasonal", "SN" },
            { "Paving", "PV" },
            { "Cladding", "CD" }
        };

        public sealed class Roots
        {
            public string Hs, Lt, Ss, Fn, Se;
            /// <summary>
            /// Requires both ids to be non-null, so an unset site root never matches a null root
            /// id.
            /// </summary>
            public bool IsSite(string rootId) { return rootId != null && Se != null && rootId == Se; }

            /// <summary>
            /// Tests run in this order: Hardscape, then site, then Lighting, Softscape and
            /// Furniture. A null or unknown id gives "", which callers read as "no library".
            /// </summary>
            public string LibraryOf(string rootId)
            {
                if (rootId == null) return "";
                if (rootId == Hs) return "hard";
                if (rootId == Se) return "hard";
                if (rootId == Lt) return "light";
                if (rootId == Ss) return "soft";
                if (rootId == Fn) return "furn";
                return "";
            }
        }

        /// <summary>
        /// Only the "catnum" and "appnum" modes count as numbered. Null rules or an empty library
        /// give false.
        /// </summary>
        public static bool Numbered(CodeRuleSet rules, string lib)
        {
            if (rules == null || string.IsNullOrEmpty(lib)) return false;
            string mode = rules.Mode(lib);
            return mode == "catnum" || mode == "appnum";
        }

        /// <summary>
        /// Returns null only for null rules or def. Otherwise the result always carries the
        /// library, and exactly one of Numbered+Prefix or Base is set according to the rules below.
        /// </summary>
        public static CodeShape ShapeFor(CodeRuleSet rules, Roots roots,
            Dictionary<string, Category> catById, BlockDef def, string variantKey)
        {
            if (rules == null || def == null) return null;

            Category cat = null;
            if (def.CategoryId != null && catById != null) catById.TryGetValue(def.CategoryId, out cat);

            // Takes the category's ParentId, or its own Id when it is top-level, so only one level
            // of nesting is looked through when finding the root.
            string rootId = cat != null ? (cat.ParentId ?? cat.Id) : null;
            string lib = roots == null ? "" : roots.LibraryOf(rootId);
            CodeShape shape = new CodeShape { Library = lib };

            // With no library the mode is "name". The site-root override comes after this line so
            // it wins over whatever the library's rule says.
            string mode = lib.Length == 0 ? "name" : rules.Mode(lib);
            if (roots != null && roots.IsSite(rootId)) mode = "catnum";
            string kindJob = Core.HardKind.KindOfShelfValue(cat == null ? null : cat.Kind);
            if (lib == "hard")
            {
                // Hardscape shelves of kind Runs or Flights are always numbered by category,
                // whatever the hard library's mode is.
                if (kindJob == "Runs" || kindJob == "Flights") mode = "catnum";
            }

            // A variant-specific own prefix is checked before the mode and takes precedence over
            // it. An unknown shelf kind is passed as "Surfaces".
            if (lib == "hard" && cat != null && !string.IsNullOrEmpty(variantKey))
            {
                string own = OwnPrefixOf(rules, cat, def.Id, variantKey, kindJob.Length == 0 ? "Surfaces" : kindJob);
                if (own.Length > 0)
                {
                    shape.Numbered = true;
                    shape.Prefix = own;
                    return shape;
                }
            }

            if (mode == "catnum")
            {
                shape.Numbered = true;
                // The light library takes its prefix from LightPrefix. Every other library,
                // including site roots filed as hard, uses CatPrefix.
                shape.Prefix = lib == "light" ? rules.LightPrefix(cat) : rules.CatPrefix(cat);
                return shape;
            }
            if (mode == "appnum")
            {
                string app, form, fin, prep;
                // Only the form part of the variant key chooses the application prefix; the
                // application, finish and prep parts are discarded.
                CountEngine.SplitVariantKey(variantKey, out app, out form, out fin, out prep);
                shape.Numbered = true;
                shape.Prefix = rules.AppPrefix(form);
                return shape;
            }

            // This is the name-based fallback. An empty category code is passed as null, and the
            // library's options shape the base that PlantCode.For builds.
            PlantCode.Options options = rules.OptionsFor(lib);
            shape.Base = PlantCode.For(NullIfEmpty(rules.CatCode(cat)),
                cat != null ? cat.Name : "", def.Name, null, options);
            return shape;
        }

        private static string NullIfEmpty(string s) { return string.IsNullOrEmpty(s) ? null : s; }

        /// <summary>
        /// Passes null rules, so the application-prefix override in the main overload is skipped
        /// and only the shelf and kind rules apply.
        /// </summary>
        public static string OwnPrefixOf(Category cat, string itemId, string variantKey, string shelfKind)
        {
            return OwnPrefixOf(null, cat, itemId, variantKey, shelfKind);
        }

        /// <summary>
        /// Works from the variant key's form word. A shelf-level own prefix is replaced by the
        /// rules' application prefix for the canonical form when one is set. Returns "" for
        /// non-Surfaces shelves without an own prefix. For Surfaces it derives a kind from the form
        /// and the stored kind, then asks for that kind's prefix.
        /// </summary>
        public static string OwnPrefixOf(CodeRuleSet rules, Category cat, string itemId, string variantKey, string shelfKind)
        {
            string form = Core.HardKind.KeyWord(variantKey);
            string prefix = Core.HardKind.OwnPrefix(shelfKind, cat, form);
            if (prefix.Length > 0 && rules != null)
            {
                string own = rules.AppPrefix(Core.WhatIsIt.Canon(form));
                if (!string.IsNullOrEmpty(own)) return own;
            }
            // A recognised form with no own prefix returns "" here instead of falling through to
            // the Surfaces kind lookup.
            if (prefix.Length > 0 || Core.WhatIsIt.Known(form)) return prefix;
            if (Core.HardKind.Norm(shelfKind) != "Surfaces") return "";
            string kind = Core.HardKind.VariantKindBy(
                "Surfaces", form, Core.HardKind.StoredKind(itemId, variantKey));
            return Core.HardKind.KindPrefix(kind, Core.HardKind.PlacedAs(kind, cat, form));
        }

        /// <summary>
        /// Blank code or null shape never conforms. The code is trimmed before it goes to the
        /// numbered or the name test.
        /// </summary>
        public static bool Conforms(string code, CodeShape shape)
        {
            if (shape == null || string.IsNullOrWhiteSpace(code)) return false;
            code = code.Trim();
            return shape.Numbered ? ConformsNumbered(code, shape.Prefix) : ConformsName(code, shape.Base);
        }

        /// <summary>
        /// Needs the prefix, a hyphen and at least two digits, case-insensitive, with the prefix
        /// escaped so its characters match literally. For prefix "PV", "pv-07" and "PV-123" match
        /// but "PV-7" and "PV07" do not.
        /// </summary>
        public static bool ConformsNumbered(string code, string prefix)
        {
            if (string.IsNullOrWhiteSpace(code) || string.IsNullOrEmpty(prefix)) return false;
            return Regex.IsMatch(code.Trim(),
                "^" + Regex.Escape(prefix.Trim()) + "-[0-9]{2,}$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Accepts the base itself or the base followed only by digits, case-insensitive. For base
        /// "Oak", "OAK" and "Oak12" conform but "Oak-1" and "Oak 2" do not. An empty base never
        /// conforms.
        /// </summary>
        public static bool ConformsName(string code, string nameBase)
        {
            if (string.IsNullOrWhiteSpace(code) || string.IsNullOrEmpty(nameBase)) return false;
            code = code.Trim();
            if (string.Equals(code, nameBase, System.StringComparison.OrdinalIgnoreCase)) return true;
            if (!code.StartsWith(nameBase, System.StringComparison.OrdinalIgnoreCase)) return false;
            string tail = code.Substring(nameBase.Length);
            if (tail.Length == 0) return true;
            foreach (char c in tail) if (!char.IsDigit(c)) return false;
            return true;
        }

        /// <summary>
        /// One flagged assignment: the row, the shape it should have had, its block definition, its
        /// code key, and whether it has been issued.
        /// </summary>
        public sealed class OffRuleCode
        {
            public CodeAssignment Row;
            public CodeShape Shape;
            public BlockDef Def;
            public string Key;
            public bool Issued;
            public string Library { get { return Shape == null ? "" : Shape.Library; } }
        }

        /// <summary>
        /// Any null rows, defs, cats or rules gives an empty list. It skips retired rows, blank
        /// codes, missing or unknown blocks, and rows the typed callback claims. It also skips
        /// shapes with no library, codes that already conform, and rows the kept callback keeps.
        /// The remaining rows come back sorted by code, case-insensitive.
        /// </summary>
        public static List<OffRuleCode> OffRule(
            IEnumerable<CodeAssignment> rows,
            IDictionary<string, BlockDef> defs,
            List<Category> cats,
            CodeRuleSet rules,
            Func<string, string, bool> typed,
            Func<CodeAssignment, bool> kept)
        {
            List<OffRuleCode> found = new List<OffRuleCode>();
            if (rows == null || defs == null || cats == null || rules == null) return found;

            Roots roots = RootsOf(cats);
            Dictionary<string, Category> catById = new Dictionary<string, Category>(System.StringComparer.Ordinal);
            // Later categories with the same id replace earlier ones, and null ids are left out.
            foreach (Category c in cats) if (c != null && c.Id != null) catById[c.Id] = c;

            foreach (CodeAssignment a in rows)
            {
                if (a == null || a.Retired) continue;
                if (string.IsNullOrWhiteSpace(a.Code)) continue;
                if (string.IsNullOrEmpty(a.BlockId)) continue;
                BlockDef def;
                if (!defs.TryGetValue(a.BlockId, out def) || def == null) continue;
                bool delegated = false;
                // A throwing callback counts as "not delegated", so the row is still judged by the
                // rules.
                try { delegated = typed != null && typed(a.BlockId, a.VariantKey ?? ""); } catch { delegated = false; }
                if (delegated) continue;
                CodeShape shape = ShapeFor(rules, roots, catById, def, a.VariantKey ?? "");
                // No library means the category could not be resolved under a known root, and such
                // rows are never flagged.
                if (shape == null || shape.Library.Length == 0) continue;
                if (Conforms(a.Code, shape)) continue;
                bool wearingIt = false;
                // A throwing kept callback counts as "not kept", so the row is still reported.
                try { wearingIt = kept != null && kept(a); } catch { wearingIt = false; }
                if (wearingIt) continue;

                found.Add(new OffRuleCode
                {
                    Row = a,
                    Shape = shape,
                    Def = def,
                    Issued = IsIssued(a),
                    Key = PlantCode.CodeKey(a.BlockId, a.VariantKey ?? "")
                });
            }

            found.Sort((x, y) => string.Compare(x.Row.Code, y.Row.Code, System.StringComparison.OrdinalIgnoreCase));
            return found;
        }

        /// <summary>
        /// Builds "pj_codekeep_" plus the block id, with "_v" and the variant slug appended only
        /// when the slug is non-empty.
        /// </summary>
        public static string KeepKey(string blockId, string variantKey)
        {
            string slug = CountEngine.VariantSlug(variantKey ?? "");
            return "pj_codekeep_" + blockId + (slug.Length == 0 ? "" : "_v" + slug);
        }

        public static bool IsIssued(CodeAssignment a)
        {
            // An assignment counts as issued exactly when its AssignedRev is non-blank.
            return a != null && !string.IsNullOrWhiteSpace(a.AssignedRev);
        }

        /// <summary>
        /// A blank old code comes back unchanged ("" for null), and so does a conforming one. An
        /// issued one is kept with kept set to true. A name shape returns its base. A numbered
        /// shape returns the highest matching project number plus one, padded to two digits: with
        /// prefix "PV" and codes "PV-03", "pv-11" and "PV-x", top is 11 and the result is "PV-12".
        /// With no matches the result is "PV-01", and 99 becomes "PV-100".
        /// </summary>
        public static string CodeAfterChange(string was, CodeShape newShape, bool issued,
            IEnumerable<string> projectCodes, out bool kept)
        {
            kept = false;
            if (string.IsNullOrWhiteSpace(was) || newShape == null) return was ?? "";
            if (Conforms(was, newShape)) return was;
            if (issued) { kept = true; return was; }

            if (!newShape.Numbered)
            {
                return string.IsNullOrEmpty(newShape.Base) ? was : newShape.Base;
            }

            string prefix = (newShape.Prefix ?? "").Trim();
            // A numbered shape without a prefix has no numbering to follow, so the old code is
            // kept as is.
            if (prefix.Length == 0) return was;

            int top = 0;
            Regex nums = new Regex("^" + Regex.Escape(prefix) + "-([0-9]{2,})$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (projectCodes != null)
            {
                foreach (string c in projectCodes)
                {
                    Match m = nums.Match((c ?? "").Trim());
                    int n;
                    // Digit runs too large for int fail TryParse and are ignored rather than
                    // raising the top number.
                    if (m.Success && int.TryParse(m.Groups[1].Value, out n) && n > top) top = n;
                }
            }
            return prefix + "-" + (top + 1).ToString("00");
        }

        /// <summary>
        /// When conformsNew is given and the form part of the variant key changed, that callback
        /// alone decides, and an exception counts as true. In every other case this falls through
        /// to the four-argument overload. Blank codes and issued rows return true straight away.
        /// </summary>
        public static bool CodeFollowsRename(CodeAssignment row, string oldKey, string newKey, Func<string, string> newAppPrefix, Func<string, bool> conformsNew)
        {
            if (row == null || string.IsNullOrWhiteSpace(row.Code)) return true;
            if (IsIssued(row)) return true;
            if (conformsNew != null)
            {
                string app, oldForm, newForm, fin, prep;
                CountEngine.SplitVariantKey(oldKey ?? "", out app, out oldForm, out fin, out prep);
                CountEngine.SplitVariantKey(newKey ?? "", out app, out newForm, out fin, out prep);
                if (!string.Equals((oldForm ?? "").Trim(), (newForm ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase))
                {
                    try { return conformsNew(row.Code); } catch { return true; }
                }
            }
            return CodeFollowsRename(row, oldKey, newKey, newAppPrefix);
        }

        /// <summary>
        /// Returns false only when the form part changed, newAppPrefix yields a non-blank prefix,
        /// and the code is not a numbered code under that prefix. For prefix "PV", "CD-04" gives
        /// false and "PV-04" gives true. A missing or throwing callback gives true.
        /// </summary>
        public static bool CodeFollowsRename(CodeAssignment row, string oldKey, string newKey, Func<string, string> newAppPrefix)
        {
            if (row == null || string.IsNullOrWhiteSpace(row.Code)) return true;
            if (IsIssued(row)) return true;
            if (newAppPrefix == null) return true;

            string app, oldForm, newForm, fin, prep;
            CountEngine.SplitVariantKey(oldKey ?? "", out app, out oldForm, out fin, out prep);
            CountEngine.SplitVariantKey(newKey ?? "", out app, out newForm, out fin, out prep);
            if (string.Equals((oldForm ?? "").Trim(), (newForm ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase))
                return true;

            string prefix;
            try { prefix = newAppPrefix(newForm ?? ""); } catch { return true; }
            if (string.IsNullOrWhiteSpace(prefix)) return true;
            return ConformsNumbered(row.Code, prefix);
        }

        /// <summary>
        /// For a retired row coming back: an issued row always keeps its code. Otherwise the
        /// conformsToday callback decides, and a missing or throwing callback gives false.
        /// </summary>
        public static bool KeepsOnReturn(CodeAssignment retired, Func<string, bool> conformsToday)
        {
            if (retired == null || string.IsNullOrWhiteSpace(retired.Code)) return false;
            if (IsIssued(retired)) return true;
            try { return conformsToday != null && conformsToday(retired.Code); } catch { return false; }
        }

        /// <summary>
        /// Live counts every live row seen. The two drop lists hold rows whose codes will be
        /// cleared, and DropKeys holds their code keys. KeptIssued holds issued rows left alone.
        /// Moves and IssuedMoving are filled later by FillMoves.
        /// </summary>
        public sealed class MovePlan
        {
            public int IssuedMoving;
            public int Live;
            public readonly List<CodeAssignment> LiveDrop = new List<CodeAssignment>();
            public readonly List<CodeAssignment> RetiredDrop = new List<CodeAssignment>();
            public readonly List<CodeAssignment> KeptIssued = new List<CodeAssignment>();
            public readonly HashSet<string> DropKeys = new HashSet<string>(System.StringComparer.Ordinal);
            public readonly List<string> Moves = new List<string>();
        }

        /// <summary>
        /// Rows without a BlockId are ignored and not counted. A live row is dropped unless
        /// keepIssued is set and it is issued. A retired issued row is always kept, whatever
        /// keepIssued says. A retired unissued row is dropped only when followRetired is set.
        /// </summary>
        public static MovePlan PlanMove(IEnumerable<CodeAssignment> inScope, bool followRetired, bool keepIssued)
        {
            MovePlan plan = new MovePlan();
            if (inScope == null) return plan;
            foreach (CodeAssignment a in inScope)
            {
                if (a == null || string.IsNullOrEmpty(a.BlockId)) continue;
                string key = PlantCode.CodeKey(a.BlockId, a.VariantKey ?? "");
                if (!a.Retired)
                {
                    plan.Live++;
                    if (keepIssued && IsIssued(a)) { plan.KeptIssued.Add(a); continue; }
                    plan.LiveDrop.Add(a);
                    plan.DropKeys.Add(key);
                }
                else if (IsIssued(a)) { plan.KeptIssued.Add(a); }
                else if (followRetired) { plan.RetiredDrop.Add(a); plan.DropKeys.Add(key); }
            }
            return plan;
        }

        /// <summary>
        /// Needs a plan from PlanMove and reads only its LiveDrop rows. It finds each new code by
        /// code key in after and skips delegated rows, missing or blank codes, and codes that are
        /// exactly equal. Because that test is ordinal, a change in letter case alone is still
        /// listed as a move.
        /// </summary>
        public static void FillMoves(MovePlan plan, IDictionary<string, string> after, Func<CodeAssignment, bool> typed)
        {
            if (plan == null || after == null) return;
            foreach (CodeAssignment a in plan.LiveDrop)
            {
                bool delegated = false;
                try { delegated = typed != null && typed(a); } catch { delegated = false; }
                if (delegated) continue;
                string code;
                if (!after.TryGetValue(PlantCode.CodeKey(a.BlockId, a.VariantKey ?? ""), out code)) continue;
                if (string.IsNullOrWhiteSpace(code) || string.Equals(code, a.Code, System.StringComparison.Ordinal)) continue;
                // Each line reads as indented "old → new", with the item name in brackets when
                // there is one. The list is sorted after the loop so the output does not depend on
                // row order.
                plan.Moves.Add("   " + a.Code + " → " + code + (string.IsNullOrEmpty(a.ItemName) ? "" : "   (" + a.ItemName + ")"));
                // Issued rows can only reach LiveDrop when PlanMove ran with keepIssued false, so
                // this counts those issued codes that will change.
                if (IsIssued(a)) plan.IssuedMoving++;
            }
            plan.Moves.Sort(System.StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the first other owner whose trimmed prefix equals the changed one,
        /// case-insensitive. It skips the same object, and any owner with the same Id and the same
        /// IsApplication flag, which counts as the same owner. Null comes back when no owner
        /// clashes or the prefix is blank.
        /// </summary>
        public static PrefixOwner ClashWith(PrefixOwner changed, IEnumerable<PrefixOwner> all)
        {
            if (changed == null || string.IsNullOrWhiteSpace(changed.Prefix) || all == null) return null;
            foreach (PrefixOwner o in all)
            {
                if (o == null || ReferenceEquals(o, changed)) continue;
                if (o.IsApplication == changed.IsApplication && string.Equals(o.Id, changed.Id, System.StringComparison.Ordinal))
                    continue;
                if (!string.Equals((o.Prefix ?? "").Trim(), changed.Prefix.Trim(), System.StringComparison.OrdinalIgnoreCase)) continue;
                return o;
            }
            return null;
        }

        /// <summary>True when two owners sharing a prefix were planned that way.</summary>
        public static bool SharesByDesign(PrefixOwner a, PrefixOwner b, Func<string, Category> shelfById)
        {
            // Swaps so that a is the application. Two non-applications never share by design, and
            // two applications share only when both names have kind "Poured". An application
            // shares with a Hardscape shelf only when the shelf's run sort (Runs) or flight sort
            // (Flights) equals the application's canonical word.
            if (a == null || b == null) return false;
            if (!a.IsApplication && b.IsApplication) { PrefixOwner t = a; a = b; b = t; }
            if (!a.IsApplication) return false;
            string word = Core.WhatIsIt.Canon(a.Name);
            if (word.Length == 0) return false;
            if (b.IsApplication)
                return Core.WhatIsIt.KindOf(word) == "Poured"
                    && Core.WhatIsIt.KindOf(b.Name) == "Poured";
            if (!string.Equals(b.Library, "Hardscape", System.StringComparison.OrdinalIgnoreCase)) return false;
            if (shelfById == null) return false;
            Category shelf = shelfById(b.Id);
            if (shelf == null) return false;
            string kind = Core.HardKind.KindOfShelfValue(shelf.Kind);
            if (kind == "Runs")
                return string.Equals(Core.HardKind.RunSortOfShelf(shelf), word, System.StringComparison.OrdinalIgnoreCase);
            if (kind == "Flights")
                return string.Equals(Core.HardKind.FlightSortOfShelf(shelf), word, System.StringComparison.OrdinalIgnoreCase);
            return false;
        }

        /// <summary>
        /// Groups owners by trimmed, upper-cased prefix and ignores blank prefixes. Only groups
        /// with two or more owners are returned, so every key is upper case and marks a real clash.
        /// </summary>
        public static Dictionary<string, List<PrefixOwner>> Clashes(IEnumerable<PrefixOwner> all)
        {
            Dictionary<string, List<PrefixOwner>> byPrefix
                = new Dictionary<string, List<PrefixOwner>>(System.StringComparer.OrdinalIgnoreCase);
            if (all == null) return byPrefix;
            foreach (PrefixOwner o in all)
            {
                if (o == null || string.IsNullOrWhiteSpace(o.Prefix)) continue;
                List<PrefixOwner> list;
                string key = o.Prefix.Trim().ToUpperInvariant();
                if (!byPrefix.TryGetValue(key, out list)) { list = new List<PrefixOwner>(); byPrefix[key] = list; }
                list.Add(o);
            }
            // The keys are copied with ToList so that entries can be removed while looping.
            foreach (string key in byPrefix.Keys.ToList())
                if (byPrefix[key].Count < 2) byPrefix.Remove(key);
            return byPrefix;
        }

        public sealed class PrintedCode
        {
            public string OwnerId;
            public bool IsApplication;
            public string Code;
        }

        /// <summary>
        /// Narrows Clashes to owners that already print a code starting with the prefix plus "-" or
        /// "/". Application ids match case-insensitively and others ordinally. If "PV" has three
        /// owners but only one prints a code such as "PV-02", the clash is dropped, because at
        /// least two owners must print.
        /// </summary>
        public static Dictionary<string, List<PrefixOwner>> PrintedClashes(IEnumerable<PrefixOwner> owners, IEnumerable<PrintedCode> printed)
        {
            Dictionary<string, List<PrefixOwner>> found
                = new Dictionary<string, List<PrefixOwner>>(System.StringComparer.OrdinalIgnoreCase);
            List<PrintedCode> printList = printed == null
                ? new List<PrintedCode>()
                : printed.Where(p => p != null && !string.IsNullOrWhiteSpace(p.Code)).ToList();
            foreach (var pair in Clashes(owners))
            {
                List<PrefixOwner> wearing = new List<PrefixOwner>();
                foreach (PrefixOwner o in pair.Value)
                {
                    bool prints = printList.Any(p => p.IsApplication == o.IsApplication
                        && string.Equals(p.OwnerId, o.Id, o.IsApplication ? System.StringComparison.OrdinalIgnoreCase : System.StringComparison.Ordinal)
                        && (p.Code.Trim().StartsWith(pair.Key + "-", System.StringComparison.OrdinalIgnoreCase)
                            || p.Code.Trim().StartsWith(pair.Key + "/", System.StringComparison.OrdinalIgnoreCase)));
                    if (prints) wearing.Add(o);
                }
                if (wearing.Count >= 2) found[pair.Key] = wearing;
            }
            return found;
        }

        /// <summary>
        /// An owner whose name appears in Renamed is picked first. Otherwise the pick is the
        /// highest of LibraryRank×2 plus 1 for applications, and ties go to the later owner. A
        /// Lighting category (4) beats a Hardscape application (3), and an owner with an unknown
        /// library (8 or 9) beats all of them.
        /// </summary>
        public static PrefixOwner SideToRename(IList<PrefixOwner> clash)
        {
            if (clash == null || clash.Count == 0) return null;
            foreach (PrefixOwner o in clash)
            {
                if (o == null) continue;
                if (Renamed.ContainsKey(o.Name ?? "")) return o;
            }
            PrefixOwner best = null;
            int bestRank = -1;
            foreach (PrefixOwner o in clash)
            {
                if (o == null) continue;
                int rank = LibraryRank(o.Library) * 2 + (o.IsApplication ? 1 : 0);
                if (rank >= bestRank) { bestRank = rank; best = o; }
            }
            return best;
        }

        /// <summary>
        /// Null or unrecognised library names rank 4, above every named library, so they are the
        /// first picked for renaming.
        /// </summary>
        private static int LibraryRank(string library)
        {
            if (string.Equals(library, "Softscape", System.StringComparison.OrdinalIgnoreCase)) return 0;
            if (string.Equals(library, "Hardscape", System.StringComparison.OrdinalIgnoreCase)) return 1;
            if (string.Equals(library, "Lighting", System.StringComparison.OrdinalIgnoreCase)) return 2;
            if (string.Equals(library, "Furniture", System.StringComparison.OrdinalIgnoreCase)) return 3;
            return 4;
        }

        /// <summary>
        /// The taken set is trimmed, case-insensitive and always includes NoAppPrefix. A free
        /// Renamed abbreviation is offered first. After that come the first letter plus a later
        /// consonant, then plus any later letter, then plus a digit 2–9, then plus a doubled
        /// letter. For "Birch" with "BR" taken, "BC" is returned. A name without letters uses "X"
        /// and gets "X2" when free.
        /// </summary>
        public static string SuggestPrefix(string name, ICollection<string> taken)
        {
            HashSet<string> once = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            if (taken != null) foreach (string s in taken) if (!string.IsNullOrWhiteSpace(s)) once.Add(s.Trim());
            once.Add(NoAppPrefix);

            string abbr;
            if (name != null && Renamed.TryGetValue(name.Trim(), out abbr) && !once.Contains(abbr)) return abbr;

            string bones = new string((name ?? "").Where(char.IsLetter).ToArray()).ToUpperInvariant();
            if (bones.Length == 0) bones = "X";
            char first = bones[0];

            for (int pass = 0; pass < 2; pass++)
                for (int i = 1; i < bones.Length; i++)
                {
                    // Y is treated as a vowel here, so it is only tried in the second pass.
                    bool vowel = "AEIOUY".IndexOf(bones[i]) >= 0;
                    if (pass == 0 && vowel) continue;
                    string code = new string(new[] { first, bones[i] });
                    if (!once.Contains(code)) return code;
                }
            for (int n = 2; n <= 9; n++)
            {
                string code = first.ToString() + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (!once.Contains(code)) return code;
            }
            for (char c = 'A'; c <= 'Z'; c++)
            {
                string code = new string(new[] { first, c, c });
                if (!once.Contains(code)) return code;
            }
            // If every two- and three-character candidate is taken, this is returned without
            // checking the taken set.
            return first.ToString() + "X";
        }

        /// <summary>
        /// The chosen entries come first, with blanks and duplicates dropped. Each remaining stored
        /// entry goes right after the nearest earlier stored entry already placed, or at the front
        /// when there is none. Stored [A,B,C,D] with chosen [C,A] gives [C,A], then B after A gives
        /// [C,A,B], then D after C gives [C,D,A,B].
        /// </summary>
        public static List<string> MergeSectionOrder(IList<string> stored, IList<string> chosen)
        {
            List<string> order = new List<string>();
            if (chosen != null)
                foreach (string s in chosen)
                    if (!string.IsNullOrEmpty(s) && !order.Contains(s)) order.Add(s);
            if (stored == null) return order;
            for (int i = 0; i < stored.Count; i++)
            {
                string s = stored[i];
                if (string.IsNullOrEmpty(s) || order.Contains(s)) continue;
                int at = 0;
                for (int back = i - 1; back >= 0; back--)
                {
                    int found = order.IndexOf(stored[back]);
                    if (found >= 0) { at = found + 1; break; }
                }
                order.Insert(at, s);
            }
            return order;
        }

        /// <summary>
        /// Returns a label for the first other wearer whose trimmed code equals this code,
        /// case-insensitive; the wearer's own key is skipped by ordinal match. The label is the
        /// name from nameOfKey, or "another item" when that is missing or throws. Null means the
        /// code is free.
        /// </summary>
        public static string TakenBy(string code, string selfKey,
            IEnumerable<KeyValuePair<string, string>> wearers, Func<string, string> nameOfKey)
        {
            if (string.IsNullOrWhiteSpace(code) || wearers == null) return null;
            string key = code.Trim();
            foreach (KeyValuePair<string, string> w in wearers)
            {
                if (string.Equals(w.Key, selfKey, System.StringComparison.Ordinal)) continue;
                if (!string.Equals((w.Value ?? "").Trim(), key, System.StringComparison.OrdinalIgnoreCase)) continue;
                string name = null;
                try { name = nameOfKey != null ? nameOfKey(w.Key) : null; } catch { name = null; }
                return string.IsNullOrEmpty(name) ? "another item" : name;
            }
            return null;
        }

        /// <summary>
        /// Prefers the first key whose override equals the code, case-insensitive. Next comes the
        /// first key whose assigned code differs from it, and last the final key. A callback that
        /// throws counts as no value, and empty or null keys give null.
        /// </summary>
        public static string PickToChange(string code, IList<string> keys,
            Func<string, string> overrideOf, Func<string, string> assignedOf)
        {
            if (keys == null || keys.Count == 0) return null;
            string want = (code ?? "").Trim();

            foreach (string k in keys)
            {
                string o = null;
                try { o = overrideOf != null ? overrideOf(k) : null; } catch { o = null; }
                if (!string.IsNullOrWhiteSpace(o) && string.Equals(o.Trim(), want, System.StringComparison.OrdinalIgnoreCase)) return k;
            }
            foreach (string k in keys)
            {
                string a = null;
                try { a = assignedOf != null ? assignedOf(k) : null; } catch { a = null; }
                if (!string.Equals((a ?? "").Trim(), want, System.StringComparison.OrdinalIgnoreCase)) return k;
            }
            return keys[keys.Count - 1];
        }

        /// <summary>
        /// Everything before the first U+0002 character is the item id; the whole key is returned
        /// when that character is absent.
        /// </summary>
        public static string KeyItemId(string codeKey)
        {
            if (string.IsNullOrEmpty(codeKey)) return "";
            int cut = codeKey.IndexOf('\u0002');
            return cut < 0 ? codeKey : codeKey.Substring(0, cut);
        }

        /// <summary>
        /// Everything after the first U+0002 character is the variant part; "" when that character
        /// is absent.
        /// </summary>
        public static string KeyVariant(string codeKey)
        {
            if (string.IsNullOrEmpty(codeKey)) return "";
            int cut = codeKey.IndexOf('\u0002');
            return cut < 0 ? "" : codeKey.Substring(cut + 1);
        }

    }

    /// <summary>
    /// Carries what a code change applies to and how it should run. The RootIds, CategoryIds,
    /// Prefixes and Keys collections are created once and filled in place.
    /// </summary>
    public class CodeScope
    {
        public bool Hardscape;
        public bool WholeDomain;
        public bool Widened;
        /// <summary>
        /// True when the whole domain is chosen or any id, prefix or key list has entries.
        /// DomainName, Lines and the Hardscape flag do not affect it.
        /// </summary>
        public bool Any { get { return WholeDomain || CategoryIds.Count > 0 || Prefixes.Count > 0 || RootIds.Count > 0 || Keys.Count > 0; } }
        public string DomainName = "";
        public readonly List<string> RootIds = new List<string>();
        public readonly List<string> CategoryIds = new List<string>();
        public readonly List<string> Prefixes = new List<string>();
        public readonly List<string> Lines = new List<string>();
        public string WidenedWhy = "";
        public CodeRuleSet Rules;
        public readonly HashSet<string> Keys = new HashSet<string>(System.StringComparer.Ordinal);
        public System.Action Write;
        /// <summary>
        /// FollowRetired and Compact start true, while KeepIssued and Moved start false.
        /// </summary>
        public bool FollowRetired = true;
        public bool KeepIssued;
        public bool Moved;
        public bool Compact = true;
    }
}
