using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Taxonomy names, the traveling mark, and the notice's words — pure, no Autodesk.
    /// A shelf's code prefix is letters from its own leaf code, else from the category's
    /// name prefix; the item's head is a readable words form; a name collision says "-LS",
    /// then "-2"…; names respect the 200-char cap; the mark carries
    /// item · look · sym · u · ver and, when set, keep · geo · kept · cone · lvl.
    /// </summary>
    public static class PlacementDefs
    {
        /// <summary>The placement request block's name.</summary>
        public const string Request = "LS_P_*";

        /// <summary>The mark's lead — every mark starts with this, then " · " keys.</summary>
        public const string MarkHead = "Landscape Suite placement";
        private const string Sep = " · ";

        // The v2 geometry stamp's prefix.
        public const string GeoV2 = "g2-";
        public const string OldVersion = "old";
        public const int MaxName = 200;

        public static bool IsV2(string geo) => !string.IsNullOrEmpty(geo) && geo.StartsWith(GeoV2, StringComparison.Ordinal);

        /// <summary>
        /// Whether a placement's block no longer carries what its mark remembers.
        /// `geo` is the stamp the block has now: one equal to m.Geo is unedited, one equal to
        /// m.Kept is a push the user already refused, anything else is an edit.
        /// Blank stamps say not edited.
        /// </summary>
        public static bool Edited(PlacementDefs.Mark m, string geoNow)
        {
            if (m == null || string.IsNullOrEmpty(m.Geo) || string.IsNullOrEmpty(geoNow)) return false;
            // Stamps compare without case, so the same hash written in other letter case still
            // counts as unedited.
            if (string.Equals(geoNow, m.Geo, StringComparison.OrdinalIgnoreCase)) return false;
            // A null Kept compares as empty, and a blank geoNow has already returned false, so a
            // missing Kept never matches.
            return !string.Equals(geoNow, m.Kept ?? "", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether a placement's block still differs from the symbol the project holds now.
        /// Not edited when the current stamp for the mark's own shape equals its geo, when the
        /// kept stamp is current for its shape, or when the v2 stamp equals the symbol's.
        /// </summary>
        public static bool EditedNow(PlacementDefs.Mark m, string v1Now, string v2Now, string symbolV2)
        {
            if (m == null || string.IsNullOrEmpty(m.Geo)) return false;
            // Each stamp is compared with the current stamp of its own kind: v2 stamps ("g2-"
            // prefix) with v2Now, any other with v1Now.
            Func<string, string> nowFor = stamp => IsV2(stamp) ? v2Now : v1Now;
            string own = nowFor(m.Geo);
            // With no current stamp of the mark's kind there is nothing to compare, so the block
            // counts as unedited.
            if (string.IsNullOrEmpty(own)) return false;
            if (SameGeo(own, m.Geo)) return false;                                  // unedited for its own shape
            // A Kept stamp that is current for its own kind means the user refused this push
            // before, so it is not reported again.
            if (!string.IsNullOrEmpty(m.Kept) && SameGeo(nowFor(m.Kept), m.Kept)) return false;   // pushed it before
            // A block that already matches the project's symbol is not edited, whatever its mark
            // remembers.
            if (SameGeo(v2Now, symbolV2)) return false;
            return true;
        }

        /// <summary>
        /// A copy of the mark with its cone stamp and geometry moved along: the mark's geo
        /// when it equals `geoBefore`, else its `kept` when that does. Null when nothing the
        /// mark says has to move.
        /// </summary>
        public static PlacementDefs.Mark ConeRebaked(PlacementDefs.Mark m, string coneStamp, string geoBefore, string geoAfter)
        {
            if (m == null) return null;
            PlacementDefs.Mark next = m.Copy();
            bool moved = false;
            // Null and empty cone stamps count as equal, so a blank stamp never counts as a move
            // on its own.
            if (!string.Equals(next.Cone ?? "", coneStamp ?? "", StringComparison.Ordinal)) { next.Cone = coneStamp ?? ""; moved = true; }
            // A blank or unchanged stamp pair leaves geometry alone; only the cone may still move.
            if (!string.IsNullOrEmpty(geoBefore) && !string.IsNullOrEmpty(geoAfter) && !SameGeo(geoBefore, geoAfter))
            {
                // Geo is checked before Kept; when both equal geoBefore only Geo moves, and Kept
                // keeps the old stamp.
                if (SameGeo(geoBefore, next.Geo)) { next.Geo = geoAfter; moved = true; }
                else if (SameGeo(geoBefore, next.Kept)) { next.Kept = geoAfter; moved = true; }
            }
            // Null means nothing moved, so callers skip rewriting a mark whose cone and stamps
            // already match.
            return moved ? next : null;
        }

        private static bool SameGeo(string a, string b) => !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b)
            && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A mark's units agree with the active library: blank on either side, or
        /// the same word.
        /// </summary>
        public static bool UnitsSame(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return true;
            return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A Changed verdict checked against the bytes: differing units stay Changed; the same
        /// v2 stamp as the project's symbol is Same, a differing one Changed. `defV2Now` is
        /// the active library default's v2 stamp.
        /// </summary>
        public static PlacementDefs.Verdict ByGeometry(PlacementDefs.Verdict cheap, PlacementDefs.Mark m,
            string libUnits, string symbolV2, string defV2Now)
        {
            // Only a Changed verdict is refined here; Same, Kept, OtherSymbol and Unknown pass
            // through unchanged, and so does Changed when the symbol has no v2 stamp.
            if (cheap != PlacementDefs.Verdict.Changed || m == null || string.IsNullOrEmpty(symbolV2)) return cheap;
            // Differing units decide Changed before any stamp comparison, because equal shapes at
            // other units still differ.
            if (!UnitsSame(m.Units, libUnits)) return PlacementDefs.Verdict.Changed;
            // A mark with only a v1 geo borrows the library default's current v2 stamp as its
            // shape.
            string a = PlacementDefs.IsV2(m.Geo) ? m.Geo : defV2Now;
            if (string.IsNullOrEmpty(a)) return cheap;                              // no shape: the name's word stands
            if (!SameGeo(a, symbolV2)) return PlacementDefs.Verdict.Changed;
            return PlacementDefs.Verdict.Same;
        }

        /// <summary>
        /// What a rebuilt reference must carry over: transform, layer, the attributes the fresh
        /// block still has and the dynamic values it still offers; the others are named in Dropped.
        /// </summary>
        public static RebuildPlan PlanRebuild(RefFacts old, IList<DynProp> freshProps, ICollection<string> freshTags)
        {
            RebuildPlan plan = new RebuildPlan();
            if (old == null) return plan;
            plan.X = old.X; plan.Y = old.Y; plan.Z = old.Z; plan.Rotation = old.Rotation;
            plan.SX = old.SX; plan.SY = old.SY; plan.SZ = old.SZ; plan.Layer = old.Layer;
            HashSet<string> tags = new HashSet<string>(freshTags ?? new string[0], StringComparer.OrdinalIgnoreCase);
            // Attributes the fresh block lacks are left out without a note; only dynamic
            // properties are reported in Dropped.
            foreach (KeyValuePair<string, string> kv in old.Attrs) if (tags.Contains(kv.Key)) plan.Attrs[kv.Key] = kv.Value;
            Dictionary<string, DynProp> byName = new Dictionary<string, DynProp>(StringComparer.OrdinalIgnoreCase);
            foreach (DynProp p in freshProps ?? new DynProp[0])
                if (p != null && !string.IsNullOrEmpty(p.Name) && !byName.ContainsKey(p.Name)) byName[p.Name] = p;
            foreach (DynProp op in old.Props)
            {
                // Read-only old properties are skipped silently; they are neither carried over nor
                // reported as dropped.
                if (op == null || string.IsNullOrEmpty(op.Name) || op.ReadOnly) continue;
                DynProp hit;
                if (!byName.TryGetValue(op.Name, out hit) || hit.ReadOnly) { plan.Dropped.Add(op.Name); continue; }
                // A remembered value the fresh block's list no longer allows is dropped rather
                // than written; an empty Allowed list accepts any value.
                if (hit.Allowed != null && hit.Allowed.Count > 0 && !hit.Allowed.Any(a => SameValue(a, op.Value))) { plan.Dropped.Add(op.Name); continue; }
                // Only values that differ from the fresh default are written, so an unchanged
                // property costs no write.
                if (!SameValue(hit.Value, op.Value)) plan.Props.Add(new KeyValuePair<string, object>(hit.Name, op.Value));
            }
            return plan;
        }

        /// <summary>Equal values: a relative epsilon on numbers, invariant string form otherwise.</summary>
        private static bool SameValue(object a, object b)
        {
            // Null equals only null.
            if (a == null || b == null) return a == null && b == null;
            if (object.Equals(a, b)) return true;
            // Strings are kept out of the numeric path, so "1.0" and 1 compare as text and differ.
            if (a is IConvertible && b is IConvertible && !(a is string) && !(b is string))
            {
                try
                {
                    double da = Convert.ToDouble(a, CultureInfo.InvariantCulture), db = Convert.ToDouble(b, CultureInfo.InvariantCulture);
                    // The tolerance is relative above magnitude 1 and absolute below it: 1000 and
                    // 1000.0000005 match (diff 5e-7 ≤ 1e-6), while 0 and 1e-8 do not (diff 1e-8 >
                    // 1e-9).
                    return Math.Abs(da - db) <= 1e-9 * Math.Max(1.0, Math.Max(Math.Abs(da), Math.Abs(db)));
                }
                catch { }
            }
            return string.Equals(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.Ordinal);
        }

        /// <summary>
        /// TIDY's plan. Legacy definitions with no item, no reference and no look source are
        /// purged. Non-dynamic definitions with an item that are legacy or marked are grouped
        /// by item and look; each group keeps one definition (marked first, then the library's
        /// signature, then most used — ties by name), merges same-signature copies into it and
        /// leaves differing ones.
        /// </summary>
        public static TidyPlan Plan(IList<DefInfo> defs, Func<string, string, string> librarySig)
        {
            TidyPlan plan = new TidyPlan();
            if (defs == null) return plan;
            foreach (DefInfo d in defs)
                if (d != null && d.Legacy && string.IsNullOrEmpty(d.Item) && d.Refs == 0 && !d.LookSource)
                    plan.Unused.Add(d);
            // Groups are keyed by upper-cased item plus look, joined with a newline so no item and
            // look pair can run into another, and walked in ordinal key order so the plan comes
            // out the same every run.
            foreach (IGrouping<string, DefInfo> g in defs.Where(d => d != null && !d.Dynamic && !string.IsNullOrEmpty(d.Item) && (d.Legacy || d.Mark != null)).GroupBy(d => d.Item.ToUpperInvariant() + "\n" + d.Look).OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                List<DefInfo> f = g.ToList();
                // A lone marked definition is already tidy; a lone legacy one still goes on,
                // because it may need a rename.
                if (f.Count == 1 && f[0].Mark != null) continue; // one look mark, one block, nothing to say
                DefInfo first = f[0]; string lib = null;
                // A failing signature lookup only loses the library preference, it does not stop
                // the plan.
                try { lib = librarySig == null ? null : librarySig(first.Item, first.Look ?? ""); } catch { lib = null; }
                // The keeper is picked by priority: any marked definition, then the library's
                // signature, then plain use count; each level breaks ties by most references, then
                // name.
                DefInfo into = f.Where(d => d.Mark != null).OrderByDescending(d => d.Refs).ThenBy(d => d.Name, StringComparer.Ordinal).FirstOrDefault();
                if (into == null && lib != null) into = f.Where(d => d.Sig == lib).OrderByDescending(d => d.Refs).ThenBy(d => d.Name, StringComparer.Ordinal).FirstOrDefault();
                into = into ?? f.OrderByDescending(d => d.Refs).ThenBy(d => d.Name, StringComparer.Ordinal).First();
                TidyGroup go = new TidyGroup { Item = first.Item, Look = first.Look ?? "", Into = into };
                foreach (DefInfo d in f)
                {
                    if (object.ReferenceEquals(d, into)) continue;
                    // Copies merge only when both signatures are non-null and equal; a missing
                    // signature always lands in Differ.
                    if (d.Sig != null && into.Sig != null && d.Sig == into.Sig) go.Merge.Add(d); else go.Differ.Add(d);
                }
                // A group worth reporting has something to merge, a coded name to rename, or a
                // differing copy without a mark.
                if (go.Merge.Count == 0 && !go.Rename && go.Differ.All(d => d.Mark != null)) continue;
                plan.Groups.Add(go);
            }
            return plan;
        }

        /// <summary>The tidy lines — one sentence per item, then one for the purge.</summary>
        public static List<string> TidyLines(TidyPlan plan, Func<string, string> nameOf)
        {
            List<string> lines = new List<string>();
            if (plan == null) return lines;
            foreach (TidyGroup g in plan.Groups)
            {
                string who = null; try { who = nameOf == null ? null : nameOf(g.Item); } catch { who = null; }
                string name = string.IsNullOrEmpty(who) ? "An item" : who;
                // The keeper counts as one copy, so a single merged duplicate reads "2 copies".
                int copies = 1 + g.Merge.Count;
                string head = copies > 1 ? name + " is drawn with " + copies + " copies of the same block"
                    : g.Rename ? name + " wears a coded name (" + g.Into.Name + ")"
                    : name + " has its readable block (" + g.Into.Name + ")";
                if (g.Differ.Count > 0) head += "; " + g.Differ.Count + (g.Differ.Count == 1 ? " copy drawn differently stays" : " copies drawn differently stay") + " (its symbol changed between runs: the symbol row speaks for " + (g.Differ.Count == 1 ? "it" : "them") + ")";
                lines.Add(head);
            }
            if (plan.Unused.Count > 0) lines.Add(plan.Unused.Count + (plan.Unused.Count == 1 ? " coded copy nothing uses is purged" : " coded copies nothing uses are purged"));
            return lines;
        }

        /// <summary>A geometry signature: the parts sorted ordinally, joined and hashed.</summary>
        public static string Signature(IEnumerable<string> entityParts)
        {
            // Null parts are dropped rather than hashed as empty lines.
            List<string> parts = (entityParts ?? Enumerable.Empty<string>()).Where(p => p != null).ToList();
            parts.Sort(StringComparer.Ordinal);
            // The parts are sorted first, so the same entities in another order give the same
            // signature.
            return SymbolVersion.Hash(System.Text.Encoding.UTF8.GetBytes(string.Join("\n", parts.ToArray())));
        }

        /// <summary>A number's canonical words: four decimals at most, no trailing zeros, no commas.</summary>
        public static string Num(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return "x";
            double r = Math.Round(v, 4);
            // Rounding can leave -0, which would print as "-0"; -0.00001 rounds to -0 and prints
            // "0".
            if (r == 0) r = 0; // -0 is 0
            // 2.50004 prints "2.5" and 1234.5 prints "1234.5", with the invariant culture keeping
            // the dot and leaving out group commas.
            return r.ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A shelf's code prefix. Leaf code first; else the letters of the category's name
        /// prefix; no letters at all is "XX".
        /// </summary>
        public static string ShelfLetters(Category cat)
        {
            if (cat == null) return "XX";
            string p = Letters(cat.Code);
            if (p.Length > 0) return p;
            string l = Letters(PlantCode.CatPrefixFromName(cat));
            return l.Length > 0 ? l : "XX";
        }

        /// <summary>Domain letters: SS for soft, LT for light, SF for furn, HS otherwise.</summary>
        public static string DomainLetters(string domain)
        {
            switch (domain)
            {
                case "soft": return "SS";
                case "light": return "LT";
                case "furn": return "SF";
                default: return "HS";
            }
        }

        private static string Letters(string s)
        {
            StringBuilder sb = new StringBuilder();
            string u = (s ?? "").Trim().ToUpperInvariant();
            for (int i = 0; i < u.Length; i++)
            {
                char c = u[i];
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) sb.Append(c);
            }
            // Letters are capped at six, so a leaf code "ABCDEFGH" gives "ABCDEF".
            return sb.Length > 6 ? sb.ToString(0, 6) : sb.ToString();
        }

        /// <summary>
        /// Readable words: runs of letters, digits and dots, joined by dashes, each with an
        /// upcased first letter; "5pc 8.5ft" becomes "5pc-8.5ft".
        /// </summary>
        public static string Words(string s)
        {
            List<string> words = new List<string>();
            StringBuilder cur = new StringBuilder();
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (char.IsLetterOrDigit(c) || c == '.') cur.Append(c);
                else Flush(cur, words);
            }
            Flush(cur, words);
            return string.Join("-", words.ToArray());
        }

        private static void Flush(StringBuilder cur, List<string> words)
        {
            // Dots at the ends of a run are trimmed, so "...5." gives "5"; inner dots such as
            // "8.5" stay.
            string w = cur.ToString().Trim('.'); cur.Length = 0;
            if (w.Length == 0) return;
            // Only the first letter is raised; the rest keep their case, so "5pc" stays "5pc".
            words.Add(char.ToUpperInvariant(w[0]) + w.Substring(1));
        }

        /// <summary>
        /// Whether words already have the taxonomy shape, "HS-FL-StarFruitTree":
        /// exactly 2 letters, then 1-4 letters or digits, then a readable tail.
        /// </summary>
        public static bool LooksTaxonomyName(string words)
        {
            string[] f = (words ?? "").Split('-');
            // "HS-FL-StarFruitTree" splits into three fields: a two-letter head, a one-to-four
            // character shelf and a tail.
            if (f.Length < 3 || f[0].Length != 2 || f[1].Length < 1 || f[1].Length > 4) return false;
            string d = f[0];
            for (int i = 0; i < d.Length; i++) { char c = d[i]; if (c < 'A' || c > 'Z') return false; }
            d = f[1];
            for (int i = 0; i < d.Length; i++) { char c = d[i]; if ((c < 'A' || c > 'Z') && (c < '0' || c > '9')) return false; }
            return true;
        }

        /// <summary>Domain-shelf pairs that get a "1" appended to the shelf letters.</summary>
        public static readonly HashSet<string> Reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "SS-PK", "SS-MK", "SS-AC" };

        /// <summary>
        /// An item's taxonomy name, "HS-FL-StarFruitTree", then an optional suffix, cut at MaxName
        /// on a word boundary.
        /// </summary>
        public static string TaxonomyName(string domainLetters, string shelfLetters, string itemName, string suffix = null)
        {
            string item = Words(itemName); if (item.Length == 0) item = "Item";
            string shelf = string.IsNullOrEmpty(shelfLetters) ? "XX" : shelfLetters;
            string pair = (domainLetters ?? "HS") + "-" + shelf;
            // A reserved pair gets a "1" on its shelf, so "SS-PK" names become "SS-PK1-…".
            if (Reserved.Contains(pair)) shelf += "1";
            bool asItStands = LooksTaxonomyName(item);
            if (asItStands)
            {
                string[] f = item.Split('-');
                // An item already in taxonomy shape is used as it stands, unless its own head is a
                // reserved pair; then it is prefixed like any other.
                if (Reserved.Contains(f[0] + "-" + f[1])) asItStands = false;
            }
            string name = asItStands ? item : (domainLetters ?? "HS") + "-" + shelf + "-" + item;
            string sfx = Words(suffix);
            if (sfx.Length > 0) name = name + "-" + sfx;
            if (name.Length > MaxName)
            {
                name = name.Substring(0, MaxName); int cut = name.LastIndexOf('-');
                // The cut falls back to the last dash only past the eighth character, so the
                // domain and shelf head is never cut away.
                if (cut > 8) name = name.Substring(0, cut);  // never leave a half word behind the cap
            }
            // Trailing dashes and dots are trimmed after the cut so the name never ends on a
            // separator.
            return name.TrimEnd('-', '.');
        }

        /// <summary>Who holds a block name already.</summary>
        public enum NameUse { Free, His, Ours }

        /// <summary>
        /// Collision: his block → "&lt;item&gt;-LS", then "&lt;item&gt;-LS2"…; our block → "&lt;item&gt;-2", "-3"….
        /// </summary>
        public static string UniqueName(string baseName, Func<string, NameUse> use)
        {
            if (string.IsNullOrEmpty(baseName)) baseName = "Item";
            NameUse first = use == null ? NameUse.Free : use(baseName);
            if (first == NameUse.Free) return baseName;
            // Another owner's name tries "-LS" first, then "-LS2"; our own name starts at "-2".
            // After 998 tries a random eight-character suffix ends the search.
            for (int n = first == NameUse.His ? 1 : 2; n < 1000; n++)
            {
                string candidate = first == NameUse.His
                    ? baseName + "-LS" + (n == 1 ? "" : n.ToString(CultureInfo.InvariantCulture))
                    : baseName + "-" + n.ToString(CultureInfo.InvariantCulture);
                // Use is only called again when the base name was taken, and use cannot be null
                // here because a null use returns Free above.
                if (use(candidate) == NameUse.Free) return candidate;
            }
            return baseName + "-" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
        }

        /// <summary>The mark: comment text, keys separated by " · ".</summary>
        public sealed class Mark
        {
            public string Item = "", Look = "", Sym = "", Units = "", Ver = "", Keep = "", Geo = "", Kept = "", Cone = "", Lvl = "";

            /// <summary>The mark's text: head, the five fixed keys, then the optional ones that are set.</summary>
            public string Format()
            {
                StringBuilder sb = new StringBuilder(PlacementDefs.MarkHead);
                sb.Append(Sep).Append("item:").Append(Clean(Item));
                sb.Append(Sep).Append("look:").Append(Clean(Look));
                sb.Append(Sep).Append("sym:").Append(Clean(Sym));
                sb.Append(Sep).Append("u:").Append(Clean(Units));
                sb.Append(Sep).Append("ver:").Append(Clean(Ver));
                if (!string.IsNullOrEmpty(Keep)) sb.Append(Sep).Append("keep:").Append(Clean(Keep));
                if (!string.IsNullOrEmpty(Geo)) sb.Append(Sep).Append("geo:").Append(Clean(Geo));
                if (!string.IsNullOrEmpty(Kept)) sb.Append(Sep).Append("kept:").Append(Clean(Kept));
                if (!string.IsNullOrEmpty(Cone)) sb.Append(Sep).Append("cone:").Append(Clean(Cone));
                if (!string.IsNullOrEmpty(Lvl)) sb.Append(Sep).Append("lvl:").Append(Clean(Lvl));
                return sb.ToString();
            }

            public static Mark Parse(string comments)
            {
                // Only comments beginning with MarkHead, matched case-sensitively, are read as
                // marks.
                if (string.IsNullOrEmpty(comments) || !comments.StartsWith(MarkHead, StringComparison.Ordinal)) return null;
                Mark m = new Mark();
                // Keys are found by the " · " separator; the head part has no colon and is
                // skipped, and unknown keys are ignored.
                string[] parts = comments.Split(new string[] { Sep }, StringSplitOptions.None);
                for (int i = 0; i < parts.Length; i++)
                {
                    string part = parts[i];
                    int c = part.IndexOf(':');
                    if (c <= 0) continue;
                    string k = part.Substring(0, c).Trim(), v = part.Substring(c + 1).Trim();
                    switch (k)
                    {
                        case "item": m.Item = v; break;
                        case "look": m.Look = v; break;
                        case "sym": m.Sym = v; break;
                        case "u": m.Units = v; break;
                        case "ver": m.Ver = v; break;
                        case "keep": m.Keep = v; break;
                        case "geo": m.Geo = v; break;
                        case "kept": m.Kept = v; break;
                        case "cone": m.Cone = v; break;
                        case "lvl": m.Lvl = v; break;
                    }
                }
                // A mark without an item is treated as no mark.
                return m.Item.Length > 0 ? m : null;
            }

            /// <summary>A shallow copy of the mark.</summary>
            public Mark Copy() { return (Mark)this.MemberwiseClone(); }

            /// <summary>
            /// The middle dot is stripped from values so no value can split into a false key when
            /// parsed.
            /// </summary>
            private static string Clean(string v) { return (v ?? "").Replace("·", "").Trim(); }
        }

        /// <summary>A dynamic block property, host-free so the logic is testable.</summary>
        public sealed class DynProp
        {
            public string Name;
            public object Value;
            public bool ReadOnly;
            public List<object> Allowed = new List<object>();
        }

        /// <summary>A placed dynamic instance, decoded from the file.</summary>
        public sealed class RefFacts
        {
            public double X, Y, Z, Rotation, SX = 1, SY = 1, SZ = 1;
            public string Layer;
            public Dictionary<string, string> Attrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public List<DynProp> Props = new List<DynProp>();
        }

        /// <summary>What a rebuild must write onto the new definition's reference — every remembered value the fresh block still offers.</summary>
        public sealed class RebuildPlan
        {
            public double X, Y, Z, Rotation, SX, SY, SZ;
            public string Layer;
            public Dictionary<string, string> Attrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public List<KeyValuePair<string, object>> Props = new List<KeyValuePair<string, object>>();
            public List<string> Dropped = new List<string>();  // names the fresh block no longer has
        }

        public sealed class Found
        {
            public string Name;
            public Mark Mark;
            public int Refs;
        }

        /// <summary>A block definition row, host-free — what TIDY Plan reasons over.</summary>
        public sealed class DefInfo
        {
            public string Name;
            public bool Legacy;
            public Mark Mark;        // null when no mark is readable
            public string Item, Look, Sym;
            public int Refs;
            public string Sig;       // geometry+attribute signature, caller-computed
            public bool LookSource;
            public bool Dynamic;
        }

        public sealed class TidyGroup
        {
            public string Item, Look;
            public DefInfo Into;             // the definition the others merge INTO
            public List<DefInfo> Merge = new List<DefInfo>();   // same geometry: references retarget
            public List<DefInfo> Differ = new List<DefInfo>();  // different geometry: stays
            public bool Rename { get { return this.Into != null && this.Into.Mark == null; } }  // the kept definition has no mark at all
            public int Copies { get { return 1 + this.Merge.Count + this.Differ.Count; } }
        }

        public sealed class TidyPlan
        {
            public bool Nothing { get { return Groups.Count == 0 && Unused.Count == 0; } }
            public int Merged { get { return this.Groups.Sum(g => g.Merge.Count); } }
            public List<TidyGroup> Groups = new List<TidyGroup>();
            public List<DefInfo> Unused = new List<DefInfo>();  // legacy with no item and no reference
        }

        /// <summary>Judge's verdict on a marked instance against the library's symbol and version.</summary>
        public enum Verdict { Same, Changed, OtherSymbol, Kept, Unknown }

        /// <summary>Whether a block name is the placement request block.</summary>
        public static bool IsRequest(string name) { return string.Equals(name, Request, StringComparison.Ordinal); }

        /// <summary>
        /// A mark's look key: the light variant's code when there is one, the symbol for
        /// furniture, "" otherwise.
        /// </summary>
        public static string LookKey(string domain, string symbolId, string lightVariantId)
        {
            // A light variant's code takes priority over the domain rule.
            if (!string.IsNullOrEmpty(lightVariantId)) return "code:" + lightVariantId;
            return domain == "furn" ? "sym:" + symbolId : "";
        }

        /// <summary>
        /// Among the marked blocks, the one whose item and look match — most references,
        /// ties by name. Null when none does.
        /// </summary>
        public static Found Choose(IEnumerable<Found> marked, string itemId, string look)
        {
            if (marked == null || string.IsNullOrEmpty(itemId)) return null;
            look = look ?? "";
            // Item matches without case but look matches exactly, since look keys carry codes.
            return marked.Where(f => f != null && f.Mark != null
                && string.Equals(f.Mark.Item, itemId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(f.Mark.Look ?? "", look, StringComparison.Ordinal))
                .OrderByDescending(f => f.Refs).ThenBy(f => f.Name, StringComparer.Ordinal).FirstOrDefault();
        }

        public static Verdict Judge(Mark m, string libSym, string libVer)
        {
            // Without a library version nothing can be judged.
            if (m == null || string.IsNullOrEmpty(libVer)) return Verdict.Unknown;
            // A blank symbol on either side is never called another symbol; only the version
            // decides then.
            bool otherSym = !string.IsNullOrEmpty(libSym) && !string.IsNullOrEmpty(m.Sym) && !string.Equals(m.Sym, libSym, StringComparison.OrdinalIgnoreCase);
            bool otherVer = !string.Equals(m.Ver ?? "", libVer, StringComparison.OrdinalIgnoreCase);
            if (!otherSym && !otherVer) return Verdict.Same;
            // A user's earlier keep is honored only for this exact symbol and version pair; a
            // newer version makes it Changed again.
            if (string.Equals(m.Keep ?? "", KeepOf(libSym ?? m.Sym, libVer), StringComparison.OrdinalIgnoreCase)) return Verdict.Kept;
            return otherSym ? Verdict.OtherSymbol : Verdict.Changed;
        }

        /// <summary>
        /// The highlight sentence: how many placed here are lit, and how many are placed
        /// elsewhere and not lit.
        /// </summary>
        public static string ShowLine(string itemName, int here, int lit, IDictionary<string, int> elsewhere)
        {
            string who = string.IsNullOrEmpty(itemName) ? "This item" : itemName;
            List<string> also = (elsewhere ?? new Dictionary<string, int>()).Where(kv => kv.Value > 0).OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Value + " " + kv.Key).ToList();
            // Only positive counts elsewhere are listed and summed; zero or negative entries are
            // ignored.
            int away = (elsewhere ?? new Dictionary<string, int>()).Values.Where(v => v > 0).Sum();
            string line = here <= 0
                ? who + ": none placed in this space"
                : who + ": " + (lit >= here ? (here == 1 ? "the one placed here is lit" : "the " + here + " placed here are lit") : lit + " of the " + here + " placed here lit") + ", the rest of the plan dimmed — Esc puts them out";
            // With none here, the elsewhere list becomes the main news; with some here, it reads
            // as the ones not lit.
            if (away > 0) line += (here <= 0 ? "; " : ". Not lit: ") + string.Join(", ", also.ToArray()) + (here <= 0 ? " — go there to see them" : "");
            else if (here <= 0) line += " (nothing placed in this drawing wears its block)";
            return line + ".";
        }

        public static string EditedHead(string itemName, int placed)
        {
            string who = string.IsNullOrEmpty(itemName) ? "An item" : itemName;
            return who + ": its block was edited in this drawing. " + (placed == 1 ? "The one placed here no longer matches" : "The " + placed + " placed here no longer match") + " the project's symbol.";
        }

        /// <summary>"sym@ver".</summary>
        public static string KeepOf(string libSym, string libVer)
        {
            // A null symbol turns into an empty string here, so a null symbol and an empty one
            // give the same key.
            return libSym + "@" + libVer;
        }

        public static string ChangedHead(string itemName)
        {
            string who = string.IsNullOrEmpty(itemName) ? "An item" : itemName;
            return who + ": its symbol changed. The ones placed here wear the old one.";
        }
    }
}
