using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Tidies a user's symbol pool: a HATCH has to be told apart by its pattern alone, and a dwg
    /// symbol that never got a name still shows the empty identity its file stem turned out as.
    /// Planning is pure; the app moves rows.
    ///
    /// The naming half works PER SHELF. A symbol's name is first its shelf's word and a running
    /// three-digit number: "Tree 003" sits on "Trees", and the word is drawn from the shelf's
    /// name ("Desert Plants" built "Desert Plant 001"). Those are made names, so renumbering a
    /// shelf's pool is safe; a name the operator set is never touched and is just stepped around
    /// if the number is taken.
    /// </summary>
    public static class SymbolNames
    {
        public sealed class SymRow
        {
            /// <summary>0 for a dwg block, 1 for a hatch.</summary>
            public int Sort;
            public double HatchAngle;
            public string Id = "", ShelfId = "", ShelfName = "", Name = "", Source = "";
            public string Kind = "block", HatchPattern = "", AltSource = "";
            public double HatchScale = 1.0;
            public string HatchColor = "";

            /// <summary>Carried only so two that turn out to be the same hatch know which one keeps
            /// its picture (PlanHatchTwins sorts the decided one first).</summary>
            public string Thumb = "";

            /// <summary>
            /// When the pool was built - the tiebreak for keeping one of two identical hatches.
            /// The decided one is the first-built; a blank counts as "not built yet".
            /// </summary>
            public string Created = "";
        }

        public sealed class Rename
        {
            public string Id = "";
            public string From = "", To = "";
        }

        public sealed class Plan
        {
            public readonly List<Rename> Renames = new List<Rename>();
            public readonly List<string> KeptHatches = new List<string>();
            public readonly List<string> Left = new List<string>();
        }

        /// <summary>A hatch entry to retire because it is the SAME symbol as one already on its shelf.</summary>
        public sealed class HatchTwin
        {
            public string DupId = "", TwinId = "";
            public string DupName = "", TwinName = "";
            public string DupThumb = "", Shelf = "";
        }

        private static readonly Regex Suffix =
            new Regex(@"^(.*\S)\s+\((\d+)\)$", RegexOptions.CultureInvariant);

        // A dwg's stem when nobody typed a name: the builds' LS-HOR-035, their callouts' LS-CALL-014.
        private static readonly Regex CodeStem =
            new Regex(@"^LS-[A-Z0-9]+(?:-[A-Z0-9]+)?-(\d{3,})$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Words that say nothing about the symbol; on any shelf a name made of one of them is a
        /// made name.
        /// </summary>
        private static readonly string[] GenericWords = { "Symbol", "Block", "Callout", "Tree", "Palm" };

        /// <summary>
        /// The shelf's own word - the start of the name of a symbol that was never named. Every
        /// word of the shelf's name is made singular ("Desert Plants" gives "Desert Plant"); a
        /// blank shelf gives "Symbol".
        /// </summary>
        public static string ShelfWord(string shelfName)
        {
            var n = (shelfName ?? "").Trim();
            if (n.Length == 0)
                return "Symbol";
            // Splits on single spaces only, so a double space gives an empty word that
            // SingularWord passes through unchanged.
            var words = n.Split(' ');
            for (var i = 0; i < words.Length; i++)
                words[i] = SingularWord(words[i]);
            return string.Join(" ", words);
        }

        /// <summary>
        /// "Trees" gives "Tree", "Nurseries" gives "Nursery", "Cacti" gives "Cactus", and "Native"
        /// stays. Words ending in "ss", "us" or "is" are left alone, since guessing there would be
        /// wrong more often than it helps.
        /// </summary>
        private static string SingularWord(string w)
        {
            if (string.IsNullOrEmpty(w))
                return w;
            var lower = w.ToLowerInvariant();
            // Kept as an exception because "cacti" does not end in "s".
            if (lower == "cacti")
                return w.Substring(0, w.Length - 1) + "us";
            // This needs more than four letters, so "ties" or "pies" is left to the plain "s"
            // rule.
            if (lower.Length > 4 && lower.EndsWith("ies", StringComparison.Ordinal))
                return w.Substring(0, w.Length - 3) + (char.IsUpper(w[w.Length - 1]) ? "Y" : "y");
            if (lower.EndsWith("ss", StringComparison.Ordinal)
                || lower.EndsWith("us", StringComparison.Ordinal)
                || lower.EndsWith("is", StringComparison.Ordinal))
                return w;
            // Words of three letters or fewer keep their "s", such as "Gas".
            return lower.Length > 3 && lower.EndsWith("s", StringComparison.Ordinal) ? w.Substring(0, w.Length - 1) : w;
        }

        /// <summary>The number a dwg carries in its name, and 0 when that name is not a build code.</summary>
        public static int CodeNumber(string sourcePath)
        {
            var m = CodeStem.Match(Stem(sourcePath));
            int n;
            return m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
        }

        public static bool IsCodeFile(string sourcePath) { return CodeStem.IsMatch(Stem(sourcePath)); }

        /// <summary>
        /// The word plus a zero-padded number ("Tree", 3 gives "Tree 003") - THE one formatter for
        /// a numbered name, so no two callers can print it two ways.
        /// </summary>
        public static string NameFor(string word, int n)
        {
            // Numbers below 1000 are padded to three digits. Larger numbers print in full.
            return (string.IsNullOrWhiteSpace(word) ? "Symbol" : word.Trim()) + " " + n.ToString("000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The words a shelf name generates, for recognising a default name written earlier: the
        /// generic words, the shelf's name itself, its word, and its name without a trailing "s".
        /// </summary>
        public static HashSet<string> AutoWords(IEnumerable<string> shelfNames)
        {
            var words = new HashSet<string>(GenericWords, StringComparer.OrdinalIgnoreCase);
            foreach (var shelf in shelfNames ?? Enumerable.Empty<string>())
            {
                var s = (shelf ?? "").Trim();
                if (s.Length == 0)
                    continue;
                words.Add(s);
                words.Add(ShelfWord(s));
                // Besides ShelfWord's result, the name with just its last "s" removed is added.
                // This covers names written by earlier forms of the rule.
                if (s.Length > 2 && s.EndsWith("s", StringComparison.OrdinalIgnoreCase))
                    words.Add(s.Substring(0, s.Length - 1));
            }
            return words;
        }

        /// <summary>
        /// A name the system chose and so may move: blank, one of the words - alone or with a
        /// "(1)" suffix - or a dwg whose own name is still its build code.
        /// </summary>
        public static bool IsAutoMade(string name, string sourcePath, ISet<string> words)
        {
            var n = (name ?? "").Trim();
            if (n.Length == 0)
                return true;
            var stem = Stem(sourcePath);
            // A name equal to its own file's code stem is treated as made. Another code is not.
            if (stem.Length > 0 && CodeStem.IsMatch(stem) && string.Equals(n, stem, StringComparison.OrdinalIgnoreCase))
                return true;
            if (words == null)
                return false;
            if (words.Contains(n))
                return true;
            var m = Suffix.Match(n);
            // Only a suffix on a generated word makes the name a made one. "Oak (1)" stays the
            // operator's.
            return m.Success && words.Contains(m.Groups[1].Value.Trim());
        }

        /// <summary>
        /// The plain name a decorated hatch goes back to: its name without the "(n)" suffix, or
        /// null when it carries no suffix or what is left is not its pattern.
        /// </summary>
        public static string HatchPlainName(string name, string pattern)
        {
            var m = Suffix.Match((name ?? "").Trim());
            if (!m.Success)
                return null;
            var plain = m.Groups[1].Value.Trim();
            // When the pattern is blank, any suffixed name goes back to its plain form.
            if (!string.IsNullOrEmpty(pattern) && !string.Equals(plain, pattern.Trim(), StringComparison.OrdinalIgnoreCase))
                return null;
            return plain;
        }

        private static string Stem(string path)
        {
            if (string.IsNullOrEmpty(path))
                return "";
            // Slashes are turned to backslashes, so a path with either separator gives its stem. A
            // bad path gives an empty stem instead of throwing.
            try { return Path.GetFileNameWithoutExtension(path.Replace('/', '\\')) ?? ""; }
            catch { return ""; }
        }

        private static bool IsHatch(SymRow r)
        {
            return string.Equals(r.Kind, "hatch", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Plans renames shelf by shelf - every symbol's name is the word of the shelf it sits on,
        /// so none can be planned apart from the other rows.
        /// </summary>
        public static Plan PlanSymbols(IList<SymRow> rows)
        {
            var plan = new Plan();
            if (rows == null || rows.Count == 0)
                return plan;
            // Rows are grouped by ShelfId, not by shelf name. A null id joins the "" group.
            foreach (var shelfRows in rows.Where(r => r != null).GroupBy(r => r.ShelfId ?? "", StringComparer.Ordinal))
                PlanSymbolShelf(shelfRows.OrderBy(r => r.Sort).ThenBy(r => r.Name ?? "", StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Id, StringComparer.Ordinal).ToList(), plan);
            return plan;
        }

        private static void PlanSymbolShelf(List<SymRow> order, Plan plan)
        {
            // Every row in a group shares one ShelfId, and the shelf name is read from the first
            // row.
            var shelfNames = new[] { order[0].ShelfName };
            var words = AutoWords(shelfNames);

            // A hatch is named from its pattern; every other row from the shelf's word.
            var hatches = order.Where(IsHatch).ToList();
            var kept = order.Where(r => !IsHatch(r)).ToList();
            var auto = kept.Where(r => IsAutoMade(r.Name, r.Source, words)).ToList();

            // A hatch moves only when its name is its pattern with a "(n)" suffix; it then goes
            // back to the plain pattern name.
            var hatchTo = new Dictionary<SymRow, string>();
            foreach (var r in hatches)
            {
                var plain = HatchPlainName(r.Name, r.HatchPattern);
                if (plain != null)
                    hatchTo[r] = plain;
            }

            // "tracked" holds the names of the rows that stay and those handed out this run, so a
            // new name never lands on one already held.
            var moving = new HashSet<SymRow>(auto.Concat(hatchTo.Keys));
            // Only rows that keep their name go in at the start. Each moving row's old name is
            // left out, so a made name can be reused by the row that held it, or by another.
            var tracked = new HashSet<string>(order.Where(r => !moving.Contains(r)).Select(r => (r.Name ?? "").Trim()), StringComparer.OrdinalIgnoreCase);
            var shelfWord = ShelfWord(order[0].ShelfName);

            // First the rows whose file carries a build code take that number
            var codeRows = new List<KeyValuePair<SymRow, int>>();
            var remaining = new List<KeyValuePair<SymRow, int>>();
            foreach (var r in auto)
            {
                int code = CodeNumber(r.Source);
                if (code == 0)
                    code = CodeNumber(r.AltSource);
                if (code > 0) 
                    codeRows.Add(new KeyValuePair<SymRow, int>(r, code));
                else
                    remaining.Add(new KeyValuePair<SymRow, int>(r, kept.IndexOf(r) + 1));
            }
            // Lower codes claim first. When two rows give the same code, the first one gets the
            // name and the second is reported in Left.
            foreach (var pair in codeRows.OrderBy(k => k.Value))
            {
                var name = NameFor(shelfWord, pair.Value);
                if (tracked.Contains(name))
                {
                    plan.Left.Add("\"" + pair.Key.Name + "\" on " + Shelf(order[0]) + ": its code gives \"" + name + "\", which the shelf already holds");
                    // A code row that cannot take its name keeps the old one, so that old name is
                    // added to tracked. Later rows then step around it.
                    tracked.Add((pair.Key.Name ?? "").Trim());
                    continue;
                }
                Add(plan, pair.Key, name);
                tracked.Add(name);
            }

            // Then the rest, from their place on the shelf
            foreach (var pair in remaining)
            {
                var pick = Math.Max(1, pair.Value);
                while (tracked.Contains(NameFor(shelfWord, pick)))
                    pick++;
                var name = NameFor(shelfWord, pick);
                Add(plan, pair.Key, name);
                tracked.Add(name);
            }

            // Finally the hatches
            foreach (var pair in hatchTo.OrderBy(k => k.Key.Sort).ThenBy(k => k.Key.Name, StringComparer.OrdinalIgnoreCase))
            {
                if (tracked.Contains(pair.Value))
                {
                    plan.KeptHatches.Add("\"" + pair.Key.Name + "\" on " + Shelf(order[0]));
                    tracked.Add((pair.Key.Name ?? "").Trim());
                    continue;
                }
                Add(plan, pair.Key, pair.Value);
                tracked.Add(pair.Value);
            }
        }

        private static string Shelf(SymRow r)
        {
            return string.IsNullOrWhiteSpace(r.ShelfName) ? "its shelf" : r.ShelfName.Trim();
        }

        private static void Add(Plan plan, SymRow r, string to)
        {
            // When the planned name already matches the current one, no rename is made.
            if (string.Equals((r.Name ?? "").Trim(), to, StringComparison.Ordinal))
                return;
            plan.Renames.Add(new Rename { Id = r.Id, From = r.Name ?? "", To = to });
        }

        /// <summary>
        /// Plans the retiring of hatch pool entries that DRAW THE SAME HATCH, within a shelf.
        ///
        /// Two entries are twins when their plain names agree and so does their ink: the EXACT
        /// pattern AND scale AND angle AND colour. One pattern at two scales is two symbols.
        /// Of each set of twins one is kept; every other one is listed with the keeper it
        /// answers to.
        /// </summary>
        public static List<HatchTwin> PlanHatchTwins(IList<SymRow> rows, ICollection<string> prefer = null)
        {
            var dups = new List<HatchTwin>();
            if (rows == null)
                return dups;
            foreach (var shelfRows in rows.Where(r => r != null && IsHatch(r)).GroupBy(r => r.ShelfId ?? "", StringComparer.Ordinal))
            {
                var placed = new List<List<SymRow>>();
                foreach (var r in shelfRows.OrderBy(x => x.Sort).ThenBy(x => x.Id, StringComparer.Ordinal))
                {
                    // A decorated name and its plain twin compare as the same name.
                    var nm = EntryName(r);
                    // Rows are grouped by comparing each to its bucket's first row only. With the
                    // 1e-9 tolerance, a value that lies within tolerance of two anchors joins
                    // whichever bucket comes first.
                    var bucket = placed.FirstOrDefault(x => string.Equals(EntryName(x[0]), nm, StringComparison.OrdinalIgnoreCase) && SameLook(x[0], r));
                    if (bucket == null)
                        placed.Add(bucket = new List<SymRow>());
                    bucket.Add(r);
                }
                foreach (var twins in placed.Where(x => x.Count > 1))
                {
                    // THE ONE THAT KEEPS ITS PICTURE: the one the caller prefers, then the first
                    // built, then the shelf order, then one whose name is not decorated.
                    var keep = twins.OrderBy(r => prefer != null && prefer.Contains(r.Id) ? 0 : 1).ThenBy(r => string.IsNullOrEmpty(r.Created) ? 1 : 0).ThenBy(r => r.Created ?? "", StringComparer.Ordinal).ThenBy(r => r.Sort).ThenBy(r => HatchPlainName(r.Name, r.HatchPattern) != null ? 1 : 0).ThenBy(r => r.Id, StringComparer.Ordinal).First();
                    foreach (var r in twins)
                    {
                        if (r == keep)
                            continue;
                        dups.Add(new HatchTwin { DupId = r.Id, TwinId = keep.Id, DupName = r.Name ?? "", TwinName = keep.Name ?? "", DupThumb = r.Thumb ?? "", Shelf = r.ShelfName ?? "" });
                    }
                }
            }
            return dups;
        }

        private static string EntryName(SymRow r)
        {
            var plain = HatchPlainName(r.Name, r.HatchPattern);
            return plain ?? (r.Name ?? "").Trim();
        }

        /// <summary>
        /// THE TWIN MAP, NORMALIZED. A direct entry can point at a name that is itself retired
        /// onto another; followed as stored it would land on the retired side. Chains collapse to
        /// their ends; a cycle drops all its links.
        /// </summary>
        /// <param name="map">retired-or-twin name_key -> keeping-entry name_key.</param>
        /// <returns>the same matches, paths compressed (cycles omitted).</returns>
        public static Dictionary<string, string> NormalizeTwins(IDictionary<string, string> map)
        {
            var fixedMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (map == null)
                return fixedMap;
            foreach (var kv in map)
            {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { kv.Key };
                string end = kv.Value, next;
                bool cycle = false;
                // Each chain is followed from its own key, and seen starts with that key. A chain
                // that leads back to its start, or loops anywhere, is treated as a cycle and the
                // entry is dropped. With A->B and B->C, A maps to C.
                while (end != null && map.TryGetValue(end, out next))
                {
                    // Stops on the first name visited twice, so a loop cannot run forever.
                    if (!seen.Add(end)) { cycle = true; break; }
                    end = next;
                }
                // When the end equals a key already visited, that is a self-link and it is dropped
                // too.
                if (!cycle && !string.IsNullOrEmpty(end) && !seen.Contains(end))
                    fixedMap[kv.Key] = end;
            }
            return fixedMap;
        }

        private static bool SameLook(SymRow a, SymRow b)
        {
            return string.Equals((a.HatchPattern ?? "").Trim(), (b.HatchPattern ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                && Math.Abs(a.HatchScale - b.HatchScale) < 1e-9
                && Math.Abs(a.HatchAngle - b.HatchAngle) < 1e-9
                && string.Equals((a.HatchColor ?? "").Trim(), (b.HatchColor ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        // The twin map's text form: "retired\tkeeper" per line.

        public static string TwinsText(IDictionary<string, string> map)
        {
            // Keys are sorted ordinally so the same map always writes the same text.
            return string.Join("\n", (map ?? new Dictionary<string, string>()).OrderBy(k => k.Key, StringComparer.Ordinal).Select(k => k.Key + "\t" + k.Value));
        }

        public static Dictionary<string, string> ParseTwins(string text)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in (text ?? "").Split('\n'))
            {
                // A line with no tab, more than one tab, or an empty side is skipped. A later
                // duplicate key overwrites an earlier one.
                var p = line.Trim().Split('\t');
                if (p.Length == 2 && p[0].Length > 0 && p[1].Length > 0)
                    map[p[0]] = p[1];
            }
            return map;
        }

        public sealed class CobRow
        {
            public int Sort;
            public string Id = "", Name = "", Source = "";
        }

        public sealed class CobChange
        {
            public string Id = "";
            public string FromName = "", ToName = "";
            public string FromSource = "", ToSource = "";

            public bool Renamed { get { return !string.Equals(FromName, ToName, StringComparison.Ordinal); } }
            public bool Moved { get { return !string.Equals(FromSource, ToSource, StringComparison.OrdinalIgnoreCase); } }
        }

        /// <summary>
        /// The fixed names of the bundled callout shapes, keyed by their row id. A made name on
        /// one of these rows takes this name, unless another callout already holds it.
        /// </summary>
        public static readonly IDictionary<string, string> CalloutShapes =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "4eeaa77a-a3ce-417c-b87a-4f1e7796ca43", "Box with Quantity" },
                { "ca04c44f-7cb5-468c-be7f-5356c0cee59b", "Round Bubble with Quantity" },
                { "7b15c543-b5c0-4141-a5d8-a4840e0fff67", "Wide Box" }
            };

        /// <summary>"LS-CALL-004" - the callout file's generated name, the one the scan recognises.</summary>
        public static string CalloutCode(int n)
        {
            return "LS-CALL-" + n.ToString("000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Plans the tidying of a family's CALLOUT pool.
        ///
        /// A callout with a made name gets its bundled shape's name, or else "Callout" plus its
        /// file's code number (or its place in the list), stepping past any name already held.
        /// A callout whose file carries no build code is moved to the next free LS-CALL- file in
        /// the same folder; the caller does the move. The operator's own names are left as they are.
        /// </summary>
        /// <param name="rows">every callout row, primaries and variants together.</param>
        /// <param name="fileTaken">true when another pack file already holds the path.</param>
        public static List<CobChange> PlanCallouts(IList<CobRow> rows, Func<string, bool> fileTaken)
        {
            var plan = new List<CobChange>();
            if (rows == null || rows.Count == 0)
                return plan;
            const string word = "Callout";
            var gWords = new HashSet<string>(new[] { word }, StringComparer.OrdinalIgnoreCase);
            var ordered = rows.Where(r => r != null).OrderBy(r => r.Sort).ThenBy(r => r.Name ?? "", StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Id, StringComparer.Ordinal).ToList();
            // A HashSet of rows with no Equals override compares by reference, so two rows with
            // the same fields still count as two entries.
            var auto = new HashSet<CobRow>(ordered.Where(r => IsAutoMade(r.Name, r.Source, gWords)));   // value-equal twins must not collapse
            // The names of the callouts that keep theirs; a made name must not take one of these.
            var tracked = new HashSet<string>(ordered.Where(r => !auto.Contains(r)).Select(r => (r.Name ?? "").Trim()), StringComparer.OrdinalIgnoreCase);
            var codeStemmed = new HashSet<string>(ordered.Where(r => IsCodeFile(r.Source)).Select(r => Norm(r.Source)), StringComparer.OrdinalIgnoreCase);  // files that already carry a code

            // FIRST  - the name, which is what the operator sees and what the Manager lists.
            int code = 1;
            for (var i = 0; i < ordered.Count; i++)
            {
                var r = ordered[i];
                var c = new CobChange { Id = r.Id, FromName = r.Name ?? "", ToName = r.Name ?? "", FromSource = r.Source ?? "", ToSource = r.Source ?? "" };
                if (auto.Contains(r))
                {
                    string newName;
                    // A bundled shape name is used only when no kept or earlier callout already
                    // holds it. Otherwise the row falls back to a numbered "Callout" name.
                    if (!CalloutShapes.TryGetValue(r.Id ?? "", out newName) || tracked.Contains(newName))
                    {
                        // The file's code number, or else the row's place, past any name already held
                        var pick = CodeNumber(r.Source) > 0 ? CodeNumber(r.Source) : i + 1;
                        while (tracked.Contains(NameFor(word, pick))) pick++;
                        newName = NameFor(word, pick);
                    }
                    c.ToName = newName;
                    tracked.Add(newName);
                }

                // The file move is planned apart from the rename. A row whose name the operator
                // set can still get a new file.
                if (!string.IsNullOrEmpty(r.Source) && !IsCodeFile(r.Source)) // A file without a code gets the next free one
                {
                    var code_n = Norm(r.Source);
                    var dir = code_n.LastIndexOf('/') < 0 ? "" : code_n.Substring(0, code_n.LastIndexOf('/') + 1);
                    var ext = Path.GetExtension(code_n);
                    if (string.IsNullOrEmpty(ext))
                        ext = ".dwg";
                    string path;
                    do
                    {
                        // A path with no extension gets ".dwg". The extension is always written in
                        // lower case.
                        path = dir + CalloutCode(code) + ext.ToLowerInvariant();
                        code++;
                    } while (codeStemmed.Contains(path) || (fileTaken != null && fileTaken(path)));
                    // Adding the path keeps two moves that fall in the same folder from picking
                    // the same file.
                    codeStemmed.Add(path);
                    c.ToSource = path;
                }
                if (c.Renamed || c.Moved)
                    plan.Add(c);
            }
            return plan;
        }

        private static string Norm(string rel) { return (rel ?? "").Replace('\\', '/'); }

        /// <summary>
        /// Whether a name is one the system made for a symbol on this shelf (see IsAutoMade).
        /// </summary>
        public static bool IsDefaultSymbolName(string name, string shelfName)
        {
            return IsAutoMade(name, null, AutoWords(new[] { shelfName }));
        }

        /// <summary>
        /// The next free name for a symbol. By default this is the shelf's word plus the next
        /// number past the shelf's own highest ("Tree 207"); a call that knows the exact number
        /// it replaced passes it as preferred, so a refresh keeps the name. taken also guards
        /// names beyond the shelf.
        /// </summary>
        public static string NextShelfName(string shelfName, IEnumerable<string> shelfNames, int preferred, Func<string, bool> taken = null)
        {
            var word = ShelfWord(shelfName);
            var have = new HashSet<string>((shelfNames ?? Enumerable.Empty<string>()).Select(s => (s ?? "").Trim()), StringComparer.OrdinalIgnoreCase);
            // A preferred number is taken as it stands, even if it is lower than the shelf's
            // highest.
            if (preferred > 0)
            {
                var keep = NameFor(word, preferred);
                if (!have.Contains(keep) && (taken == null || !taken(keep)))
                    return keep;
            }
            // This matches the form NameFor writes, three or more digits, so "Tree 1000" still
            // counts.
            var numbered = new Regex("^" + Regex.Escape(word) + @" (\d{3,})$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            var highest = 0;
            foreach (var name in have)
            {
                var m = numbered.Match(name);
                int n;
                if (m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n > highest)
                    highest = n;
            }
            // Numbering starts past the highest name on the shelf, so gaps below it are never
            // refilled.
            var pick = highest + 1;
            while (have.Contains(NameFor(word, pick)) || (taken != null && taken(NameFor(word, pick))))
                pick++;
            return NameFor(word, pick);
        }

        /// <summary>
        /// The next free LS-CALL- file for a callout: one past the highest number a file in the pack
        /// already carries.
        /// </summary>
        public static int NextCalloutNumber(IEnumerable<string> filesAndSources)
        {
            var highest = 0;
            foreach (var source in filesAndSources ?? Enumerable.Empty<string>())
            {
                // Only files whose stem starts with LS-CALL- count. The code from another prefix
                // is ignored.
                if (!Stem(source).StartsWith("LS-CALL-", StringComparison.OrdinalIgnoreCase))
                    continue;
                var n = CodeNumber(source);
                if (n > highest)
                    highest = n;
            }
            return highest + 1;
        }

        /// <summary>
        /// The name a NEW callout starts life under. Any "(1)" suffixes are stripped; if what is
        /// left is blank, "Callout" or a file code, it becomes "Callout " plus the file's number,
        /// past any name the pool already holds. Otherwise it stays the given name, or - when the
        /// pool already holds that - takes a counter: " 2", " 3"... not "(1)".
        /// </summary>
        public static string NewCalloutName(string given, int fileNumber, IEnumerable<string> poolNames)
        {
            var pool = new HashSet<string>((poolNames ?? Enumerable.Empty<string>()).Select(s => (s ?? "").Trim()), StringComparer.OrdinalIgnoreCase);
            var shape = (given ?? "").Trim();
            Match m;
            // This loops until no suffix is left, so "Name (1) (2)" comes back as "Name".
            while ((m = Suffix.Match(shape)).Success) // strip every "(n)" suffix, however many were added
                shape = m.Groups[1].Value.Trim();
            if (shape.Length == 0 || string.Equals(shape, "Callout", StringComparison.OrdinalIgnoreCase) || CodeStem.IsMatch(shape))
            {
                var pick = Math.Max(1, fileNumber);
                while (pool.Contains(NameFor("Callout", pick)))
                    pick++;
                return NameFor("Callout", pick);
            }
            if (!pool.Contains(shape))
                return shape;
            // The loop ends because the pool is finite. The first duplicate becomes " 2", not "
            // 1".
            for (var n = 2; ; n++)
            {
                var candidate = shape + " " + n.ToString(CultureInfo.InvariantCulture);
                if (!pool.Contains(candidate))
                    return candidate;
            }
        }

    } // SymbolNames
} // LandscapeSuite.Core
