using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core
{
    // One face for the project's rules: sizes, tab order, button words and the wording every page of
    // the rules speaks, kept here so the pages cannot drift apart.
    public static class RulesFace
    {
        public const int W = 900, H = 640;
        public const int HeadH = 40, TabsH = 34, FootH = 50;
        public const int LeftW = 448;                    // the blocks pane (both tabs / the list's rows)
        public const int SheetW = 436;                   // the drawing it shows
        // The gallery's tabs, in order
        public const int TabPaper = 0, TabCut = 1, TabNumber = 2, TabRev = 3, TabNames = 4;
        public const int TabStatus = 5, TabTb = 6, TabOffice = 7;
        public static readonly string[] Tabs = { "The Paper", "The Cut", "The Number", "Revisions", "Names", "Status", "The Title Block", "Office" };
        // Once-seen marks, kept per install
        public const string SeenKey = "pj_rules_seen8";
        // How many digits the numbering pads to
        public static readonly int[] Pads = { 2, 3, 4 };
        // How far the counting runs - scope keys and their words
        public static readonly string[][] Scopes = {
            new[] { "catlevel", "within each category and level" },
            new[] { "category", "within each category" },
            new[] { "set", "across the whole set" },
            new[] { "drawing", "within each drawing" }
        };
        // The door each block's red opens (codes - the words on the cards differ by sheet type)
        public const string PartTitle = "title", PartStatus = "status", PartScale = "scale", PartNum = "num";
        public const string PartRev = "rev", PartTab = "tab", PartPdf = "pdf", PartPaper = "paper", PartFrame = "frame";
        public const string BackToSheet = "‹ Back to the Sheet";
        public const string TakeOffice = "Take the Office's", TakeAll = "Take All of the Office's";
        public const string MakeOffice = "Make Office Standard…", OpenStandard = "Open The Standard ›";
        public const string TeachAct = "Teach the Office Block…", EditPieces = "Edit the Pieces…";
        public const string OwnName = "Make My Own…", OwnWords = "Type My Own Words…", AddPart = "＋ Add a Part";
        public const string AnotherFile = "Another File…";
        // The tab a door opens; any door not listed opens The Number
        public static int TabOf(string door)
        {
            // Doors compare trimmed and case-blind, so "Rev " and "rev" open the same tab; null or
            // an unknown word opens The Number.
            switch ((door ?? "").Trim().ToLowerInvariant())
            {
                case PartPaper: case PartScale: return TabPaper;
                case PartTitle: case "match": case "cut": return TabCut;
                case "issue": case PartRev: case "revision": case "revisions":
                case "letters": case "printed": case "construction": return TabRev;
                case "name": case "called": return TabNames;
                case "code": case PartStatus: return TabStatus;
                case PartFrame: case "tpl": case "tb": return TabTb;
                case "office": return TabOffice;
            }
            return TabNumber;
        }
        // The intro's second line: how many sheets the standard covers, in sheet terms
        public static string HeadLine(string code, int sheets)
        {
            string subject = string.IsNullOrWhiteSpace(code) ? "the project" : code.Trim();
            // Two sheets or fewer reads "every sheet" so the line never says "all 1 sheets" or
            // "all 0 sheets".
            return sheets <= 2
                ? "the rules every sheet of " + subject + " follows"
                : "the rules all " + sheets + " sheets of " + subject + " follow";
        }
        // The pane's one button: whether the set differs from the Office's
        public static string OfficeChip(int differs, bool hasOffice)
        {
            if (!hasOffice) return "No Office Yet";
            return differs > 0 ? "Differs From the Office in " + differs + " ›" : "Same as the Office ✓";
        }
        // The project parts take their own names; every other part is named by SheetSet
        public static string PartName(SheetSet.Seg sg)
        {
            if (sg == null) return "";
            if (sg.K == "project")
                switch ((sg.F ?? "code").ToLowerInvariant())
                {
                    case "code": return "Project";
                    case "volume": return "Phase";
                    case "site": return "Building";
                }
            return SheetSet.PartName(sg);
        }
        // The row the status-wins jump lands on for a word's door
        public static int NameOrStatus(string door) { return TabOf(door) == TabStatus ? TabStatus : TabNames; }
        // The seen tabs as kept: comma-separated tab numbers, unknown ones dropped
        public static HashSet<int> ReadSeen(string kept)
        {
            var seen = new HashSet<int>();
            foreach (var f in (kept ?? "").Split(','))
            {
                int d;
                // Non-numbers, negatives and tab numbers past the last tab are dropped quietly, so
                // an old or damaged saved value reads as fewer seen tabs rather than failing.
                if (int.TryParse(f.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out d) && d >= 0 && d < Tabs.Length)
                    seen.Add(d);
            }
            return seen;
        }
        public static string WriteSeen(IEnumerable<int> seen)
        {
            // Duplicates are dropped and the numbers sorted, so the same set always writes the
            // same string, e.g. {3,0,3} becomes "0,3".
            return string.Join(",", (seen ?? new int[0]).Distinct().OrderBy(i => i)
                .Select(i => i.ToString(CultureInfo.InvariantCulture)).ToArray());
        }
        // The title-block parts a choice lights up on the drawing
        public static string[] Lights(string choice)
        {
            // Lower-cased but not trimmed, unlike TabOf, so a choice carrying spaces lights
            // nothing.
            switch ((choice ?? "").ToLowerInvariant())
            {
                case "parts": case "serial": case "who": return new[] { PartNum, PartTab };
                case "printed": return new[] { PartRev, PartNum, PartTab };
                case "letters": case "construction": return new[] { PartRev };
                case "name": return new[] { PartPdf };
                case PartStatus: case "iso": return new[] { PartStatus };
                case PartPaper: return new[] { PartPaper, PartScale };
                case "turned": return new[] { PartPaper };
                case PartScale: return new[] { PartScale };
                case "cut": case "overlap": return new[] { PartFrame };
                case PartTitle: return new[] { PartTitle };
                case PartFrame: case "tb": return new[] { PartTitle, PartStatus, PartScale, PartNum, PartRev };
            }
            return new string[0];
        }
        // The number's parts as blocks: text pieces are separators, a category followed by a level
        // reads as one block
        public static List<Block> Blocks(List<SheetSet.Seg> L, Func<SheetSet.Seg, string> text)
        {
            var R = new List<Block>();
            if (L == null) return R;
            for (int i = 0; i < L.Count; i++)
            {
                var sg = L[i];
                if (sg == null) continue;
                string word = text == null ? "" : (text(sg) ?? "");
                if (sg.K == "text")
                    R.Add(new Block { Idx = { i }, Sep = true, Value = word, Name = ""});
                else if (sg.K == "category" && i + 1 < L.Count && L[i + 1] != null && L[i + 1].K == "level")
                {
                    // the joint reads as one piece on the drawing - its block covers the pair
                    string level = text == null ? "" : (text(L[i + 1]) ?? "");
                    R.Add(new Block { Idx = { i, i + 1 }, Name = "Category + Level", Value = word + level,
                        Empty = (word + level).Length == 0 });
                    // Skips the level, since the block just added already covers it.
                    i++;
                }
                else R.Add(new Block { Idx = { i }, Name = PartName(sg), Value = word, Empty = word.Length == 0 });
            }
            // a part that reads empty carries its own separator on the drawing
            for (int i = 0; i < R.Count; i++)
                if (R[i].Empty && !R[i].Sep)
                {
                    // An empty part takes the separator after it first and falls back to the one
                    // before it; a separator already taken is skipped, so two empty parts around
                    // one separator claim it only once and the second may take none.
                    if (i + 1 < R.Count && R[i + 1].Sep && !R[i + 1].Gone) R[i + 1].Gone = true;
                    else if (i - 1 >= 0 && R[i - 1].Sep && !R[i - 1].Gone) R[i - 1].Gone = true;
                }
            return R;
        }
        // Cut the picked parts out and lay them down in order beside the target part - after it when
        // moving forward, before it when moving back
        public static bool MoveBlock(List<SheetSet.Seg> L, List<int> from, int to)
        {
            // Rejects a target that is one of the moved parts, since the target must survive the
            // cut to be found again; any index out of range rejects the whole move and leaves the
            // list untouched.
            if (L == null || from == null || from.Count == 0 || to < 0 || to >= L.Count) return false;
            if (from.Any(i => i < 0 || i >= L.Count) || from.Contains(to)) return false;
            var moved = from.OrderBy(i => i).Select(i => L[i]).ToList();
            var dest = L[to];
            // Direction comes from the lowest picked index only: picking 1 and 4 with target 3
            // counts as moving forward, so the picked parts land after part 3.
            bool after = from.Min() < to;
            // Removal is by reference, so two list slots holding the same Seg object would both go
            // on the first Remove of it; the target is looked up again afterwards because its
            // index shifts.
            foreach (var sg in moved) L.Remove(sg);
            int at = L.IndexOf(dest);
            if (at < 0) return false;
            // Example: six parts, picked 1 and 2, target 4. After the cut the target sits at index
            // 2, so the pair goes in at 3 and reads 0,3,4,1,2,5.
            L.InsertRange(after ? at + 1 : at, moved);
            return true;
        }
        // The square's name while it is empty
        public static string EmptyBox(string name) { return name + "?"; }
        public static string EmptyUnder(string name) { return name + " empty, left out"; }
        // The numbering: how the serials are padded, how far they count, and the one line that says so
        public static string PadWords(int pad)
        {
            // Clamps the pad to 1 through 6; pad 3 gives "001, 002, 003", and pad 0 or less reads
            // as 1, giving "1, 2, 3".
            pad = Math.Max(1, Math.Min(6, pad));
            return string.Join(", ", new[] { 1, 2, 3 }.Select(n => n.ToString(CultureInfo.InvariantCulture).PadLeft(pad, '0')).ToArray());
        }
        public static string ScopeWords(string scope)
        {
            foreach (var s in Scopes) if (s[0] == (scope ?? "")) return s[1];
            // An unknown or null scope reads as the whole set, the third entry of Scopes.
            return Scopes[2][1];
        }
        public static string Counting(int pad, string scope)
        {
            return "Serials count " + PadWords(pad) + " " + ScopeWords(scope) + ".";
        }
        // The counting line under the sheets: what one saving changes across the whole set
        public static Tally Count(IEnumerable<Row> rows)
        {
            var t = new Tally();
            foreach (var r in rows ?? new Row[0])
            {
                if (r == null) continue;
                t.Total++;
                // Issued outranks Typed, so a sheet that is both is counted once, as issued; rows
                // that do not differ add to Total only.
                if (r.Differs) { if (r.Issued) t.Issued++; else if (r.Typed) t.Typed++; else t.Change++; }
            }
            return t;
        }
        public static string CountLine(Tally t)
        {
            if (t == null || t.Total == 0) return "No sheets yet";
            // Every differing row lands in exactly one of the three counts, so zero here means no
            // row differs.
            if (t.Change + t.Issued + t.Typed == 0) return "Changes no sheet";
            var parts = new List<string>();
            // Change can be zero while Issued or Typed are not, giving "This changes 0 of 5
            // sheets" followed by the kept counts.
            parts.Add("This changes " + t.Change + " of " + t.Total + (t.Total == 1 ? " sheet" : " sheets"));
            if (t.Issued > 0) parts.Add(t.Issued + " issued keep" + (t.Issued == 1 ? "s its own" : " theirs"));
            if (t.Typed > 0) parts.Add(t.Typed + " typed by hand keep" + (t.Typed == 1 ? "s its own" : " theirs"));
            return string.Join(" · ", parts.ToArray());
        }
        // The footer line for the next revision letter: how many sheets' next letter changes
        public static string LetterLine(IList<Row> rows)
        {
            rows = rows ?? new List<Row>();
            if (rows.Count == 0) return "No sheets yet";
            int n = rows.Count(r => r != null && r.Differs);
            // Counts issued rows whose next letter does not differ; unlike Count, issued rows that
            // do differ are counted in n here, not set aside.
            var keep = rows.Where(r => r != null && !r.Differs && r.Issued).ToList();
            if (n == 0) return "Changes no sheet's next letter";
            string line = "This changes the next letter of " + n + " of " + rows.Count + (rows.Count == 1 ? " sheet" : " sheets");
            // Only the first kept row's After letter is named, so the line assumes every issued
            // row lands on the same letter.
            if (keep.Count > 0) line += " · " + keep.Count + " issued and changed go to " + keep[0].After + " either way";
            return line;
        }
        // The sheet's small right-most note - silent when nothing happens
        public static string Mark(Row r)
        {
            if (r == null || !r.Differs) return "";
            if (r.Issued) return "issued " + (string.IsNullOrEmpty(r.Letter) ? "" : r.Letter + " ") + "· keeps it";
            if (r.Typed) return "typed · keeps it";
            return "";
        }
        // The list's button and header
        public static string SeeAll(int n) { return "See All " + n + " ›"; }
        public static string ListHead(int total, int change, int keep)
        {
            return "All " + total + (total == 1 ? " Sheet" : " Sheets") + " · " + change + " change"
                + (keep > 0 ? " · " + keep + " keep theirs" : "");
        }
        // ORDERED groups - in the order the rows arrive, keyed by each row's group
        public static List<KeyValuePair<string, List<Row>>> Groups(IEnumerable<Row> rows)
        {
            var R = new List<KeyValuePair<string, List<Row>>>();
            foreach (var r in rows ?? new Row[0])
            {
                if (r == null) continue;
                // A linear search per row keeps the first-seen order of groups, but costs time
                // that grows with rows times groups.
                var hit = R.FirstOrDefault(x => x.Key == (r.Group ?? ""));
                // A KeyValuePair is a struct, so a miss comes back as the default pair with a null
                // Value. A null Group files under "" together with rows whose Group is empty.
                if (hit.Value == null) { hit = new KeyValuePair<string, List<Row>>(r.Group ?? "", new List<Row>()); R.Add(hit); }
                hit.Value.Add(r);
            }
            return R;
        }
        // A group's header: the plan, carrying its level ("Plan · Level N"), with the plan-less sheets
        // under "Other Sheets"
        public static string GroupOf(string plan, string level)
        {
            string p = string.IsNullOrWhiteSpace(plan) ? "Other Sheets" : plan.Trim();
            string l = (level ?? "").Trim();
            return l.Length == 0 ? p : p + " · Level " + l;
        }
        // A sheet's Key on its card - its cut, or else the number's tail after the last dash - dressed
        // with its level unless the level is the default or "00"
        public static string KeyOf(string cut, string level, string levelDefault, string number)
        {
            string key = (cut ?? "").Trim();
            string lvl = (level ?? "").Trim();
            if (key.Length == 0)
            {
                string n = (number ?? "").Trim();
                int k = n.LastIndexOf('-');
                // A trailing dash or no dash leaves the whole number as the key, e.g. "L-" stays
                // "L-", while "A-101" gives "101".
                key = k >= 0 && k < n.Length - 1 ? n.Substring(k + 1) : n;
            }
            // The level is compared to the default case-blind but to "00" exactly, so "0" or "000"
            // still shows as a named level.
            bool named = lvl.Length > 0 && !string.Equals(lvl, (levelDefault ?? "").Trim(), StringComparison.OrdinalIgnoreCase) && lvl != "00";
            return named ? "L" + lvl + " " + key : key;
        }
        // The arrows' "1 of 10"
        public static string Of(int i, int n)
        {
            return n > 0 ? (i + 1) + " of " + n : "0 of 0";
        }
        // Filter, one box: every word - lowercased, split on spaces - has to sit inside one card's words;
        // nothing typed keeps them all
        public static List<Row> Find(IEnumerable<Row> rows, string typed)
        {
            var words = (typed ?? "").Trim().ToLowerInvariant()
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var all = (rows ?? new Row[0]).Where(r => r != null).ToList();
            if (words.Length == 0) return all;
            return all.Where(r =>
            {
                var hay = (r.Key + " " + r.Before + " " + r.After + " " + r.Title + " " + r.Group).ToLowerInvariant();
                // Matches on plain substrings across the joined fields, so one word may match
                // across a field boundary, e.g. "101 a" inside "...101 A...".
                return words.All(w => hay.Contains(w));
            }).ToList();
        }
        // The search's own read: how many land and what was asked
        public static string FindLine(int found, int total, string typed)
        {
            return found + " of " + total + " match “" + (typed ?? "").Trim() + "”";
        }
        // The page's one foot line: what a save will change
        public static string Foot(IList<string> changes, int renumbers, int newLetters)
        {
            changes = changes ?? new List<string>();
            if (changes.Count == 0) return "No Changes";
            // Lists at most four changes and folds the rest into a count: six changes give the
            // first four then ", +2".
            string s = NumbersAndRevisions.Count(changes.Count) + " · " + string.Join(", ", changes.Take(4).ToArray())
                + (changes.Count > 4 ? ", +" + (changes.Count - 4) : "");
            if (renumbers > 0) s += " · renumbers " + renumbers + (renumbers == 1 ? " sheet" : " sheets");
            if (newLetters > 0) s += " · a new next letter on " + newLetters + (newLetters == 1 ? " sheet" : " sheets");
            return s;
        }
        // The scale door's words: one paper millimetre in model metres (1:100 is 1 mm = 0.1 m)
        public static string ScaleWords(double scale)
        {
            // 1:250 gives "1 mm = 0.25 m"; zero or a negative scale gives nothing.
            return scale <= 0 ? "" : "1 mm = " + (scale / 1000d).ToString("0.###", CultureInfo.InvariantCulture) + " m";
        }
        // The scale door's cards, in scale order: the four standard ones, plus the sheet's own scale
        // when it sits off them
        public static List<double> ScaleCards(double now)
        {
            var cards = new List<double> { 100, 200, 250, 500 };
            // Cards within 0.01 of the sheet's scale count as the same, so 100.004 adds no fifth
            // card.
            if (now > 0 && !cards.Any(x => Math.Abs(x - now) < 0.01)) { cards.Add(now); cards.Sort(); }
            return cards;
        }
        // The Paper tab's Frame line: where the frame comes from and its size in millimetres
        public static string FrameLine(string from, double w, double h)
        {
            return "Frame: " + (string.IsNullOrWhiteSpace(from) ? "" : from.Trim() + " · ")
                + w.ToString("0", CultureInfo.InvariantCulture) + " × " + h.ToString("0", CultureInfo.InvariantCulture) + " mm";
        }
        // The Office page's row names
        public static string OfficeRowName(string row)
        {
            switch (row)
            {
                case "number": return "The Number's Parts";
                case "match": return "Match Lines Say";
                case "letters": return "Letters";
                case "printed": return "Where the Letter Prints";
                case "construction": return "The First Construction Issue";
                case "called": return "The Issue's Name";
                case PartStatus: return "The Words in the STATUS Box";
                // Any row not listed, null included, is named as the ISO code and opens Status
                // below.
                default: return "The ISO Code";
            }
        }
        // Which tab answers an Office row
        public static int OfficeRowTab(string row)
        {
            switch (row)
            {
                case "number": return TabNumber;
                case "match": return TabCut;
                case "letters": case "printed": case "construction": return TabRev;
                case "called": return TabNames;
                default: return TabStatus;
            }
        }
        // An Office row's subtitle: what the office says
        /// <summary>This set's own words for a rule row the office holds otherwise; where the two
        /// read alike (the difference lies in what the words do not show), it says so.</summary>
        public static string ProjectWords(string row, SheetSet.Naming job, SheetSet.Naming office)
        {
            string mine = NumbersAndRevisions.RowWords(row, job);
            if (office != null && string.Equals(mine, NumbersAndRevisions.RowWords(row, office), StringComparison.Ordinal))
                return mine + " (set apart from the office's in its details)";
            return string.IsNullOrWhiteSpace(mine) ? "–" : mine;
        }
        public static string OfficeSays(string words)
        {
            return "the office: " + (string.IsNullOrWhiteSpace(words) ? "–" : words.Trim());
        }
        // The status word in every shape a sheet might carry it
        public static List<string> StatusForms(string purpose)
        {
            var b = (purpose ?? "").Trim();
            // A blank purpose still yields "" and "ISSUED ", so callers should not test against
            // these forms without a word. Distinct folds a purpose already upper-case into one
            // form.
            return new List<string> { b.ToUpperInvariant(), b, "ISSUED " + b.ToUpperInvariant() }.Distinct().ToList();
        }
        public sealed class Block {
            public List<int> Idx = new List<int>();   // the Segs this block covers (category+level pair → 2)
            public string Name = "", Value = "";
            public bool Sep, Empty, Gone;          // Sep = a text piece (Name is "")
        }
        // One row of the gallery's list: one sheet, its value before and after, and whether it keeps its own
        public sealed class Row {
            public string Id = "", Key = "", Title = "", Group = "", Before = "", After = "", Letter = "", Why = "", Today = "";
            public bool Issued, Typed;
            /// <summary>
            /// Ordinal compare, so a change in letter case alone counts as differing; null and ""
            /// count as equal.
            /// </summary>
            public bool Differs { get { return !string.Equals(Before ?? "", After ?? "", StringComparison.Ordinal); } }
            public bool Keeps { get { return Differs && (Issued || Typed); } }
            public bool Changes { get { return Differs && !Issued && !Typed; } }
        }
        // What the count line speaks
        public sealed class Tally { public int Total, Change, Issued, Typed; }
    }
}
