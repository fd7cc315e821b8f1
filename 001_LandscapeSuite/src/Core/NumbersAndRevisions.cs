/*
 * Holds the window-free rules behind the Numbers and Revisions window: which page a key opens, the
 * letter menu and its kept choices, the text of table cells and chips, sample rows for the rules
 * pages, and a row-by-row comparison of naming rules. The letter logic runs through Effective, and
 * LetterMenu, ChoiceToKeep and the menu's On flags all use it, so a pick and its stored form
 * agree. KeepChoice and ReadChoice tie a kept choice to the sheet's letter at the time it was
 * made. Rule comparison walks DifferRows, using RowKey to test equality and RowWords for display,
 * and feeds Differs and Changes. Nothing here keeps state between calls; each member works only on
 * its arguments and the helper types it calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core
{
    // ════════════════════════════════════════════════════════════════════════════
    // The Numbers and Revisions page: the pure rules behind its pages, rows,
    // letter menu and table.
    // ════════════════════════════════════════════════════════════════════════════
    public static class NumbersAndRevisions
    {
        // ── The window ──
        public const string Title = "Numbers and Revisions";
        public const int W = 980;
        public const int H = 660;
        public const string RulesTitle = "Rules";
        public const int RulesW = 900;
        public const int RulesH = 640;
        // ── Pages ──
        public const string PageNumber = "number";
        public const string PageRev = "rev";
        public const string PageName = "name";
        public const string PageRules = "rules";
        public const string OpenNumber = "Open the Numbers";
        public const string SheetsHead = "Sheets";
        public const string RulesButton = "⚙ Rules…";
        public const int RowH = 53;
        public const int PicW = 54;
        public const int PicH = 34;
        public const int NumberW = 246;
        public const int RevW = 84;
        public const int StatusW = 140;
        public const string Stay = "stay"; // the keep-and-stay choice on the letter menu
        public const string NextIssueHead = "Next Issue";
        public const string NumberHandWords = "Each Sheet Its Own";

        public const string PartsAct = "Parts…";
        public const string OwnAct = "Own…";
        public const string WordsAct = "Words…";
        public const string MakeOfficeAct = "Make Office Standard…";
        // ── the rows ──
        public const string RowNumber = "number";
        public const string RowMatch = "match";
        public const string RowLetters = "letters";
        public const string RowPrinted = "printed";
        public const string RowCon = "construction";
        public const string RowCalled = "called";
        public const string RowStatus = "status";
        public const string RowCode = "code";

        /// <summary>
        /// The key is trimmed and lowercased, so "Revision " and "rev" both open the rev page.
        /// Null, empty and any key not listed fall through to the number page, and that includes
        /// "number", "match" and "printed".
        /// </summary>
        public static string PageOf(string key) => (key ?? "").Trim().ToLowerInvariant() switch
        {
            PageRev or "revision" or "revisions" or RowLetters or RowCon => PageRev,
            PageName or "issue" or RowStatus or RowCalled => PageName,
            PageRules => PageRules,
            _ => PageNumber,
        };
        /// <summary>
        /// True for keys that land on the name or rules page, for example "status" or "issue".
        /// </summary>
        public static bool OpensRules(string key) { var p = PageOf(key); return p == PageName || p == PageRules; }
        // The letter menu: the sheet's letter staying, the next letter, and on
        // each-sheet jobs the two letters after the next.
        public sealed class LetterItem
        {
            public string Letter = "";
            public string Words = "";
            /// <summary>
            /// Choice is what the menu hands back when this item is picked: Stay for the first
            /// item, otherwise the letter itself, which Effective then reads.
            /// </summary>
            public string Choice = "";
            /// <summary>
            /// On is worked out from Effective. The highlighted item therefore shows what the
            /// current choice will do, not what was typed.
            /// </summary>
            public bool On;
        }

        /// <summary>
        /// The whole menu is built from one Effective call. With now "B", next "C", an auto-up job
        /// and no choice, the effect is up to C, so the "Next" item is On and "Stays" is off. The
        /// print function only formats the letter that is shown; Choice keeps the raw uppercase
        /// letter.
        /// </summary>
        public static List<LetterItem> LetterMenu(string now, string next, bool whole, string choice, bool autoUp, Func<string, string> print)
        {
            // A null printer shows letters as they are.
            print = print ?? (s => s);
            now = Up(now);
            next = Up(next);
            var effect = Effective(now, next, autoUp, choice);
            var list = new List<LetterItem>
            {
                new LetterItem
                {
                    // A sheet with no letter yet has nothing to keep, so its first item shows a
                    // dash and reads "Not Sent".
                    Letter = now.Length > 0 ? print(now) : "–",
                    Words = now.Length > 0 ? "Stays" : "Not Sent",
                    Choice = Stay,
                    On = !effect.Up,
                },
                new LetterItem
                {
                    Letter = print(next),
                    Words = "Next",
                    Choice = next,
                    On = effect.Up && effect.Letter == next,
                },
            };
            // Whole-set jobs offer only stay and next. Each-sheet jobs also add the letters for
            // next's value plus one and plus two, and add none when next has no positive value.
            if (!whole)
                for (int v = SheetRevs.Value(next), k = 1; k <= 2 && v > 0; k++)
                {
                    var back = SheetRevs.Letters(v + k);
                    list.Add(new LetterItem { Letter = print(back), Words = "", Choice = back, On = effect.Up && effect.Letter == back });
                }
            return list;
        }

        /// <summary>
        /// Letters are trimmed and uppercased so that letters typed in any case compare equal in
        /// Effective, ReadChoice and ConLine.
        /// </summary>
        static string Up(string s) => (s ?? "").Trim().ToUpperInvariant();

        // What a choice on the letter menu does: "Stays" keeps the letter where it
        // is; a letter at or past the next one goes up to it; otherwise the sheet
        // goes up to the next letter, unless it does not go up by itself.
        public sealed class Effect { public string Letter = ""; public bool Up; }

        /// <summary>
        /// Example with now "B" and next "C": choice "E" goes up to E. Choice "A" is below next, so
        /// it is ignored and the default applies, which is up to C on auto-up jobs or staying at B
        /// otherwise.
        /// </summary>
        public static Effect Effective(string now, string next, bool autoUp, string choice)
        {
            now = Up(now);
            next = Up(next);
            // The Stay marker is compared before uppercasing, because it is lowercase.
            var c = (choice ?? "").Trim();
            if (c == Stay) return new Effect { Letter = now, Up = false };
            var n = c.ToUpperInvariant();
            // A letter is taken only if it is a real letter and a next letter exists to measure it
            // against.
            if (n.Length > 0 && next.Length > 0 && SheetRevs.IsLetter(n) && SheetRevs.Value(n) >= SheetRevs.Value(next))
                return new Effect { Letter = n, Up = true };
            // A sheet with no letter goes up to next even when the job does not go up by itself,
            // unless Stay was picked.
            if (!autoUp && now.Length > 0) return new Effect { Letter = now, Up = false };
            return new Effect { Letter = next, Up = true };
        }

        // The picked choice only when its effect differs from the default, as typed.
        public static string ChoiceToKeep(string picked, string now, string next, bool autoUp)
        {
            // The default is the effect of an empty choice, and only a pick that changes the
            // direction or the letter is worth storing. Take now B and next C. On an auto-up job,
            // picking C gives the default, so "" comes back. With auto-up off, the same pick turns
            // stay-at-B into up-to-C, so "C" is kept.
            var dflt = Effective(now, next, autoUp, "");
            var eff = Effective(now, next, autoUp, picked);
            return eff.Up != dflt.Up || eff.Letter != dflt.Letter ? (picked ?? "").Trim() : "";
        }

        // A sheet's kept choice, remembered as "thisLetter>choice".
        public static string KeepChoice(string now, string choice)
        {
            var c = (choice ?? "").Trim();
            // Example: now "b" with choice "E" gives "B>E", and an empty choice stores nothing.
            return c.Length == 0 ? "" : Up(now) + ">" + c;
        }

        public static string ReadChoice(string kept, string now)
        {
            var k = (kept ?? "").Trim();
            var i = k.IndexOf('>');
            // The text after the first '>' counts only while the stored letter equals the sheet's
            // current letter. "B>E" read with now "B" gives "E"; once the sheet is at C it gives
            // "", so an old choice lapses after the letter moves. A string with no '>' also gives
            // "".
            return i < 0 || !string.Equals(k.Substring(0, i), Up(now), StringComparison.Ordinal) ? "" : k.Substring(i + 1);
        }

        // The Rev cell: now → next.
        public static string RevCell(string nowPrint, string nextPrint)
        {
            // A blank side shows a dash, so a sheet never sent reads "– → A".
            var past = string.IsNullOrWhiteSpace(nowPrint) ? "–" : nowPrint.Trim();
            var next = string.IsNullOrWhiteSpace(nextPrint) ? "–" : nextPrint.Trim();
            return past + " → " + next;
        }

        public static readonly string[] Heads = { "Number", "Title", "Rev", "Status" };
        public static readonly string[] HowWords = { "The Suite Numbers Them", "I Type Each One" };
        public static readonly string[] RuleRows = { "Number", "Letters", "Printed", "Construction", "Name", "Status", "Match Lines" };
        public static readonly string[] NumberCards = { "From Parts", "Typed by Hand" };
        /// <summary>
        /// LetterCards, LetterWords and LetterSubs share indexes: 0 is each sheet and 1 is the
        /// whole set. This matches RowWords' test of Letters == "set".
        /// </summary>
        public static readonly string[] LetterCards = { "Each Sheet", "Whole Set" };
        public static readonly string[] LetterWords = { "Each Sheet Its Own", "The Whole Set One" };
        public static readonly string[] LetterSubs = { "a sheet goes up only when it changed", "every sheet goes up together" };
        public static readonly string[] PrintedCards = { "Beside", "On the Tab Too", "Inside" };
        public static readonly string[] PrintedWords = { "Beside the Number", "On the Tab Too", "Inside the Number" };
        /// <summary>
        /// PrintedKeys are the stored values, and each one's index picks the matching entry in
        /// PrintedCards and PrintedWords.
        /// </summary>
        public static readonly string[] PrintedKeys = { "A", "B", "C" };
        public static readonly string[] ConCards = { "From 0", "Carry On" };
        public static readonly string[] ConWords = { "Count From 0", "Carry On the Letters" };
        /// <summary>
        /// ConKeys pair by index with ConCards and ConWords. "letters" is also the value that
        /// ConLine and ConSheets test for.
        /// </summary>
        public static readonly string[] ConKeys = { "numbers", "letters" };
        public static readonly string[] NameCards = { "Stage and Letter", "+ Purpose", "Number" };

        /// <summary>
        /// Describes one rule row where a set differs from the office: the page to open, the row
        /// key from DifferRows, and the office's value in RowWords form.
        /// </summary>
        public sealed class Differ
        {
            public string Page = "";
            public string Row = "";
            public string Office = "";
        }

        /// <summary>
        /// Counts the keys in either map whose trimmed values differ, with a missing key read as
        /// empty. a {x:"1"} against b {x:" 1", y:""} gives 0; changing b's x to "2" gives 1.
        /// </summary>
        public static int TypedChanged(IDictionary<string, string> a, IDictionary<string, string> b)
        {
            a = a ?? new Dictionary<string, string>();
            b = b ?? new Dictionary<string, string>();
            int n = 0;
            foreach (var k in a.Keys.Union(b.Keys).Distinct())
            {
                a.TryGetValue(k, out var x);
                b.TryGetValue(k, out var y);
                if (!string.Equals((x ?? "").Trim(), (y ?? "").Trim(), StringComparison.Ordinal)) n++;
            }
            return n;
        }

        /// <summary>
        /// Example: path "...\LS01 Planting.dwg" with code "LS01" and layout "L-101" gives
        /// "Planting ▸ layout L-101". The prefix is dropped only when a space follows it, and it is
        /// matched without regard to case.
        /// </summary>
        public static string FileLayout(string path, string layout, string projectCode)
        {
            // The file name minus the project's leading code prefix, + " ▸ layout {name}".
            string fileName = "";
            try { fileName = string.IsNullOrEmpty(path) ? "" : System.IO.Path.GetFileNameWithoutExtension(path); }
            catch { fileName = path ?? ""; }
            string code = (projectCode ?? "").Trim();
            if (code.Length > 0 && fileName.StartsWith(code + " ", StringComparison.OrdinalIgnoreCase))
                fileName = fileName.Substring(code.Length + 1);
            string nm = (layout ?? "").Trim();
            // With no file name only the layout part is shown; with neither, the cell is empty.
            if (fileName.Length == 0) return nm.Length > 0 ? "layout " + nm : "";
            if (nm.Length <= 0) return fileName;
            return fileName + " ▸ layout " + nm;
        }

        public static string StatusCell(bool goes, string purpose, string lastPurpose)
        {
            // A sheet in the next issue shows that issue's purpose. One left out shows the purpose
            // it last went out for, or a dash.
            if (goes) return string.IsNullOrWhiteSpace(purpose) ? "–" : purpose.Trim();
            if (!string.IsNullOrWhiteSpace(lastPurpose)) return lastPurpose.Trim();
            return "–";
        }

        public static string SheetsChip(int n) => n > 0 ? (n + (n == 1 ? " Sheet" : " Sheets")) : "No Sheets";

        /// <summary>
        /// A blank letter or date is left out of the join, so letter "C", no date and issue 4 reads
        /// "Last: C · Issue 4". An issue number of zero or below reads as never issued.
        /// </summary>
        public static string LastLine(string letter, string date, int issueNo) =>
            issueNo <= 0 ? "Not Issued Yet" :
            "Last: " + string.Join(" · ", new[] { (letter ?? "").Trim(), (date ?? "").Trim(), "Issue " + issueNo }
                .Where(s => s.Length > 0));

        // The rev-sheet paper's head: the office wording then "As It Prints";
        // blank wording, just "As It Prints".
        public static string PaperHead(string word)
            => (string.IsNullOrWhiteSpace(word) ? "" : word.Trim() + " · ") + "As It Prints";

        public static string ShortWord(string title)
        {
            var t = (title ?? "").Trim();
            var i = t.LastIndexOf(' ');
            // Returns the last space-separated word: "For Construction" gives "Construction", and
            // a single word comes back whole.
            return i < 0 || i >= t.Length - 1 ? t : t.Substring(i + 1);
        }

        /// <summary>
        /// Example: 12, 15, 2, 3 gives "12 of 15 Numbered · 2 Twice · 3 Changes". Zero repeats and
        /// zero changes leave only the first part.
        /// </summary>
        public static string TableFoot(int numbered, int total, int twice, int changes)
        {
            var parts = new List<string> { numbered + " of " + total + " Numbered" };
            if (twice > 0) parts.Add(twice + " Twice");
            if (changes > 0) parts.Add(Count(changes));
            return string.Join(" · ", parts.ToArray());
        }

        public static string NotSavedTwice(string number)
        {
            var n = (number ?? "").Trim();
            // The repeated number is added in brackets only when one is given.
            return "Not Saved · " + SheetNumberHealth.Subject("unique") + (n.Length > 0 ? " (" + n + ")" : "");
        }
        public static string Count(int changes) => changes > 0 ? (changes + (changes == 1 ? " Change" : " Changes")) : "No Changes";

        public static string NextIssueHover(string purpose) => "Next issue: " + (purpose ?? "").Trim();

        // The issue banner's message: from → to, blank when nothing moved.
        public static string NextIssueChange(string was, string now)
        {
            was = (was ?? "").Trim();
            now = (now ?? "").Trim();
            // The comparison ignores case, so a change in capitals alone gives no banner. A blank
            // old value shows as a dash.
            return string.Equals(was, now, StringComparison.OrdinalIgnoreCase)
                ? "" : "The Next Issue: " + (was.Length > 0 ? was : "–") + " → " + now;
        }

        /// <summary>
        /// Lists only the kinds that changed, singular for one: 1 typed and 3 letters give "1
        /// Number" and "3 Letters".
        /// </summary>
        public static List<string> TableChanges(int typed, int letters, bool purpose, bool name)
        {
            var o = new List<string>();
            if (typed > 0) o.Add(typed + (typed == 1 ? " Number" : " Numbers"));
            if (letters > 0) o.Add(letters + (letters == 1 ? " Letter" : " Letters"));
            if (purpose) o.Add("Status");
            if (name) o.Add("Name");
            return o;
        }

        /// <summary>
        /// With no office set, no count is shown; zero differences reads as matching.
        /// </summary>
        public static string OfficeChip(int differs, bool hasOffice) =>
            !hasOffice ? "No Office Yet" : (differs == 0 ? "Same as Office ✓" : ("Differs in " + differs));

        /// <summary>
        /// Number construction always shows the same fixed sample. Letter construction runs on from
        /// the set's next letter, showing the letters for next's value plus one, two and three, or
        /// A, B, C when next has no positive value.
        /// </summary>
        public static string ConLine(string firstCon, string next)
        {
            if (firstCon != RowLetters) return "00 · 01 · 02";
            var now = SheetRevs.Value(Up(next));
            return now <= 0 ? "A · B · C" : (SheetRevs.Letters(now + 1) + " · " + SheetRevs.Letters(now + 2) + " · " + SheetRevs.Letters(now + 3));
        }

        /// <summary>
        /// Maps a DifferRows key to its RuleRows label. Any other key, RowCode included, reads as
        /// "Status", so in Changes a code change and a status change show as a single entry.
        /// </summary>
        public static string RuleRowOf(string differRow) => differRow switch
        {
            "number" => "Number",
            RowMatch => "Match Lines",
            RowLetters => "Letters",
            RowPrinted => "Printed",
            RowCon => "Construction",
            RowCalled => "Name",
            _ => "Status"
        };

        // The example under the construction cards: a whole issue name.
        public static string ConExample(IssueName.Rules rules, string firstCon)
        {
            // The rules' pattern is kept, or a default is used when there are no rules, but
            // FirstCon is the card being shown, so each card previews its own name.
            var sample = new IssueName.Rules { Pattern = rules != null ? rules.Pattern : "{Stage} Revision {Set Rev}", FirstCon = firstCon };
            // The facts are fixed for the first construction issue, so the example changes only
            // with the pattern and the card.
            var f = new IssueName.Facts { Stage = "Construction", SetRev = IssueName.SetRevFor(0, true, firstCon), Purpose = "For Construction", PurposeCode = "A", Number = 1 };
            return IssueName.NameOf(sample, f);
        }
        public static string ConSheets(string firstCon) => firstCon == RowLetters
            ? "sheets print A, B, C"
            : "sheets print 00, 01, 02";

        // Up to three sample sheets: the first two that go up, topped up with
        // others, kept in the sheets' own order.
        public static List<string[]> PickThree(IList<string[]> sheets)
        {
            // A row needs at least four columns; column 3 holding "1" marks a sheet that goes up.
            var real = (sheets ?? new List<string[]>()).Where(s => s != null && s.Length >= 4).ToList();
            var hasMine = real.Where(s => s[3] == "1").Take(2).ToList();
            var unread = real.Where(s => s[3] != "1").Take(3 - hasMine.Count).ToList();
            var picked = hasMine.Concat(unread).ToList();
            // If fewer than three were found, further sheets that go up fill the gap.
            foreach (var s in real) { if (picked.Count >= 3) break; if (!picked.Contains(s)) picked.Add(s); }
            // The picks are put back in the list's own order. Rows U1, N1, U2, U3 (U going up)
            // pick U1, U2 and N1 and return them as U1, N1, U2. Contains compares the row arrays
            // by reference.
            return real.Where(picked.Contains).Take(3).ToList();
        }

        public sealed class Mini
        {
            public string Word = "";
            public string Letter = "";
            public bool Up;
        }

        // The sample letters; a fixed sample when there are no sheets.
        public static List<Mini> LettersMini(IList<string[]> three, bool whole)
        {
            var list = new List<Mini>();
            var picked = (three ?? new List<string[]>()).Where(s => s != null && s.Length >= 4).ToList();
            // With no usable rows a fixed sample is shown: two sheets going up to B, and a third
            // that goes up with them only on whole-set jobs.
            if (picked.Count == 0)
            {
                list.Add(new Mini { Word = "400001", Letter = "B", Up = true });
                list.Add(new Mini { Word = "400002", Letter = "B", Up = true });
                list.Add(new Mini { Word = "400003", Letter = whole ? "B" : "A", Up = whole });
                return list;
            }
            // Column 0 is the shown number, column 1 the current letter and column 2 the next one.
            // A sheet going up shows its next letter; the others show their current letter.
            string sheetUp(string[] s) => s[3] == "1" ? (s[2] ?? "") : (s[1] ?? "");
            var anyUp = picked.Any(s => s[3] == "1");
            // The Whole Set takes the highest printed letter among the sheets that go up.
            var next = "";
            foreach (var s in picked.Where(s => s[3] == "1"))
                if (Rank(s[2]) > Rank(next)) next = s[2] ?? "";
            foreach (var s in picked)
                if (whole && anyUp) list.Add(new Mini { Word = s[0] ?? "", Letter = next.Length > 0 ? next : sheetUp(s), Up = true });
                else list.Add(new Mini { Word = s[0] ?? "", Letter = sheetUp(s).Length > 0 ? sheetUp(s) : "–", Up = s[3] == "1" });
            return list;
        }

        // The order of a printed letter: letters count base 27, digits base 10,
        // and a longer one always comes later.
        private static int Rank(string printed)
        {
            var s = (printed ?? "").Trim();
            int v = 0;
            foreach (var ch in s)
            {
                // Letters count A=1 to Z=26; characters that are neither letters nor digits add
                // nothing to the value but still count toward the length.
                if (char.IsLetter(ch)) v = v * 27 + (char.ToUpperInvariant(ch) - 'A' + 1);
                else if (char.IsDigit(ch)) v = v * 10 + (ch - '0');
            }
            // "B" ranks 100002 and "AA" ranks 200028, so AA comes after Z (100026). Empty ranks 0.
            return v + s.Length * 100000;
        }

        /// <summary>
        /// Joins the parts' keys with semicolons.
        /// </summary>
        static string Segs(List<SheetSet.Seg> l) => string.Join(";", (l ?? new List<SheetSet.Seg>()).Select(SheetSet.SegKey).ToArray());

        /// <summary>The words an issue name pattern carries: a ready pick's own
        /// example, else the words of its chips, else the first ready pick's.</summary>
        public static string CalledWords(string pattern)
        {
            var ready = IssueNamePicks.ReadyOf(pattern);
            // A pattern that matches a ready pick shows that pick's example text, element 0.
            if (ready >= 0) return IssueNamePicks.Ready[ready][0];
            var words = new List<string>();
            foreach (var chip in IssueNamePicks.ChipsOf(pattern))
            {
                // Plain text chips give their text and part chips give their words. Braces are
                // stripped so that placeholders read as words.
                var t = (!chip.Part ? (chip.Text ?? "") : IssueNamePicks.ChipWords(chip)).Replace("{", "").Replace("}", "").Trim();
                if (t.Length > 0) words.Add(t);
            }
            // With no chip words, the first ready pick's example is shown.
            return words.Count > 0 ? "My Own: " + string.Join(" ", words.ToArray()) : IssueNamePicks.Ready[0][0];
        }

        /// <summary>One purpose's status words under the given rules, without the code.</summary>
        public static string StatusWords(IssueName.Rules rules, string purpose)
        {
            // Code is off so the words come without the purpose code; only the given rules' status
            // words are copied in.
            var sample = new IssueName.Rules { Code = false };
            if (rules != null) foreach (var p in rules.Status) sample.Status[p.Key] = p.Value;
            // Stage, set rev and number are fixed, so only the purpose and the status words vary.
            var f = new IssueName.Facts { Purpose = purpose, PurposeCode = IssueName.PurposeCode(purpose), Stage = "Tender", SetRev = "B", Number = 3 };
            return IssueName.StatusCell(sample, f);
        }

        public static string StatusExample(IssueName.Rules rules, string purpose, string setRev)
        {
            var f = new IssueName.Facts { Purpose = purpose, PurposeCode = IssueName.PurposeCode(purpose), Stage = "Tender", SetRev = setRev ?? "", Number = 3 };
            // Unlike StatusWords, this uses the rules as given, including their code setting.
            return IssueName.StatusCell(rules ?? new IssueName.Rules(), f);
        }

        /// <summary>Forget the words when they are empty or match the office's; otherwise remember them.</summary>
        public static void KeepStatusWords(SheetSet.Naming job, string purpose, string words, IssueName.Rules office)
        {
            // Nothing happens without a job or a purpose.
            if (job == null || string.IsNullOrWhiteSpace(purpose)) return;
            var w = (words ?? "").Trim();
            // The office's words come from StatusWords, so the test is against the exact text the
            // office would show.
            var on = StatusWords(office ?? new IssueName.Rules(), purpose);
            // Only departures from the office are stored, so the status row's RowKey stays equal
            // to the office's when nothing really changed.
            if (w.Length == 0 || string.Equals(w, on, StringComparison.Ordinal))
                job.IssueStatus.Remove(purpose);
            else job.IssueStatus[purpose] = w;
        }

        // ------- the rules against another set of rules, row by row -------

        /// <summary>The rows of the naming rules, in the order the Office tab lists them.</summary>
        public static readonly string[] DifferRows = { "number", RowMatch, RowLetters, RowPrinted, RowCon, RowCalled, RowStatus, RowCode };

        /// <summary>The page a rule row is set on.</summary>
        static string PageOfRow(string row)
        {
            // Number and match are set on the number page; letters, printed and construction on
            // the rev page; every other row on the name page.
            switch (row)
            {
                case "number": case RowMatch: return PageNumber;
                case RowLetters: case RowPrinted: case RowCon: return PageRev;
                default: return PageName;
            }
        }

        static string Segs(List<SheetSet.Seg> segs, Func<SheetSet.Seg, string> each)
        {
            // Blank segment texts are dropped before the rest are joined with " · ".
            return string.Join(" · ", (segs ?? new List<SheetSet.Seg>()).Select(each).Where(t => !string.IsNullOrEmpty(t)).ToArray());
        }

        /// <summary>What a rule row compares by: the parts' keys, or the value itself.</summary>
        static string RowKey(string row, SheetSet.Naming nm)
        {
            if (nm == null) return "";
            switch (row)
            {
                // The "hand" prefix makes hand-typed and from-parts numbering differ even when
                // their parts are the same.
                case "number": return (nm.ByHand ? "hand" : "") + "#" + Segs(nm.Title, SheetSet.SegKey);
                // The millimetre value is written in round-trip form with the invariant culture,
                // so equal values give equal keys whatever the machine's culture.
                case RowMatch: return Segs(nm.Match, SheetSet.SegKey) + "#" + nm.MatchMm.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                case RowStatus:
                    // Blank entries are ignored, keys are sorted and lowercased, and values are
                    // trimmed. As a result, entry order and key case never make the status row
                    // differ.
                    return string.Join(";", nm.IssueStatus.Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
                        .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).Select(kv => kv.Key.ToLowerInvariant() + "=" + kv.Value.Trim()).ToArray());
                // The remaining rows compare by their shown words.
                default: return RowWords(row, nm);
            }
        }

        /// <summary>A rule row's value, in the words the Office tab shows it by.</summary>
        public static string RowWords(string row, SheetSet.Naming nm)
        {
            if (nm == null) return "";
            switch (row)
            {
                case "number": return nm.ByHand ? NumberHandWords : Segs(nm.Title, RulesFace.PartName);
                case RowMatch: return Segs(nm.Match, RulesFace.PartName);
                // Only "set" means the whole set; any other value reads as each sheet.
                case RowLetters: return LetterWords[nm.Letters == "set" ? 1 : 0];
                // A null or unknown key shows the first wording.
                case RowPrinted: { int i = Array.IndexOf(PrintedKeys, nm.RevTab ?? ""); return PrintedWords[i < 0 ? 0 : i]; }
                // Only "letters" means carry on; anything else counts from 0.
                case RowCon: return ConWords[nm.IssueFirstCon == ConKeys[1] ? 1 : 0];
                case RowCalled: return string.IsNullOrWhiteSpace(nm.IssuePattern) ? "the suite's own name" : nm.IssuePattern.Trim();
                case RowStatus:
                    var own = nm.IssueStatus.Where(kv => !string.IsNullOrWhiteSpace(kv.Value)).OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                        .Select(kv => kv.Key + " → " + kv.Value.Trim()).ToArray();
                    return own.Length == 0 ? "the suite's own words" : string.Join(" · ", own);
                // The code row, and any row not listed, shows the issue code or "off".
                default: return string.IsNullOrWhiteSpace(nm.IssueCode) ? "off" : nm.IssueCode.Trim();
            }
        }

        /// <summary>Every rule row the set's naming holds otherwise than the office's, with the
        /// office's words for it.</summary>
        public static List<Differ> Differs(SheetSet.Naming job, SheetSet.Naming office)
        {
            var list = new List<Differ>();
            // With either side missing, nothing is reported.
            if (job == null || office == null) return list;
            foreach (string row in DifferRows)
                if (!string.Equals(RowKey(row, job), RowKey(row, office), StringComparison.Ordinal))
                    list.Add(new Differ { Page = PageOfRow(row), Row = row, Office = RowWords(row, office) });
            return list;
        }

        /// <summary>The pending changes since the window opened, by the rule rows' names, once
        /// each.</summary>
        public static List<string> Changes(SheetSet.Naming start, SheetSet.Naming now, IssueName.Rules rulesStart, IssueName.Rules rulesNow)
        {
            var o = new List<string>();
            // add skips labels already listed, so each row name appears only once.
            Action<string> add = w => { if (!o.Contains(w)) o.Add(w); };
            if (start != null && now != null)
                foreach (string row in DifferRows)
                    if (!string.Equals(RowKey(row, start), RowKey(row, now), StringComparison.Ordinal)) add(RuleRowOf(row));
            if (rulesStart != null && rulesNow != null)
            {
                // The issue-name rules are checked separately from the naming, and each field that
                // changed adds its row's label.
                if (!string.Equals(rulesStart.Pattern, rulesNow.Pattern, StringComparison.Ordinal)) add(RuleRowOf(RowCalled));
                if (rulesStart.FirstCon != rulesNow.FirstCon) add(RuleRowOf(RowCon));
                // Status counts as changed when any purpose's words differ, taking the first
                // element of each Purposes entry as that purpose's name.
                if (IssueName.Purposes.Any(pp => !string.Equals(rulesStart.StatusFor(pp[0]), rulesNow.StatusFor(pp[0]), StringComparison.Ordinal)))
                    add(RuleRowOf(RowStatus));
                if (rulesStart.Code != rulesNow.Code) add(RuleRowOf(RowCode));
            }
            return o;
        }
    }
}
