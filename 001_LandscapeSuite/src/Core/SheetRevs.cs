using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The decisions about letters themselves: how they step, what they print,
    /// and why a sheet's letter means what it means.
    ///
    /// They live together so that everything that shows a letter can never
    /// disagree about what the next sheet's letter is.
    /// </summary>
    public static partial class SheetRevs
    {
        /// <summary>Sheets count their own letters.</summary>
        public const string Own = "own";

        /// <summary>The one letter for the set, wherever it sits.</summary>
        public const string Whole = "set";

        /// <summary>A revision raised since the last issue.</summary>
        public const string Changed = "changed";

        /// <summary>On an issue for the first time, through this job.</summary>
        public const string New = "new";

        /// <summary>Issued again for a different purpose.</summary>
        public const string Purpose = "purpose";

        /// <summary>In this issue but read above last time's letter — the letter stays, the stamp is redrawn.</summary>
        public const string Reissued = "reissued";

        /// <summary>Up with the set, unchanged in this issue.</summary>
        public const string Set = "set";

        /// <summary>How a finished page is stamped.</summary>
        public static string ModeOf(SheetSet.Naming nm)
        {
            return nm != null && string.Equals(nm.Letters, Whole, StringComparison.OrdinalIgnoreCase) ? Whole : Own;
        }

        /// <summary>Whether each sheet carries its own letter.</summary>
        public static bool OwnLetters()
        {
            try { return ModeOf(SheetSet.LoadNaming()) == Own; }
            catch { return true; }
        }

        /// <summary>The plain words a letter carries, for a stamp a sheet holds — blank for an old one.</summary>
        public static string Words(string kind)
        {
            switch (kind ?? "")
            {
                case Changed: return "changed";
                case New: return "new";
                case Purpose: return "new purpose";
                case Reissued: return "reissued, unchanged";
                case Set: return "unchanged, up with the set";
                default: return "";
            }
        }

        /// <summary>The letter's place in the alphabet — A is 1.</summary>
        public static int Value(string letter)
        {
            int n = 0;
            var s = (letter ?? "").Trim();
            for (int i = 0; i < s.Length; i++)
            {
                char c = Char.ToUpperInvariant(s[i]);
                if (c < 'A' || c > 'Z') break;
                // The letters are read in base 26 with no zero digit: A=1, Z=26, AA=27. Reading
                // stops at the first character that is not a letter, so "B2" gives 2 and "" gives
                // 0.
                n = n * 26 + (c - 'A' + 1);
            }
            return n;
        }

        /// <summary>Whether the text is a letter or a run of letters.</summary>
        public static bool IsLetter(string s)
        {
            string t = (s ?? "").Trim();
            // At most three letters are allowed (up to ZZZ = 18278). Lower case is rejected here
            // even though Value accepts it.
            if (t.Length == 0 || t.Length > 3) return false;
            foreach (char c in t)
                if (c < 'A' || c > 'Z') return false;
            return true;
        }

        /// <summary>The letter at a place in the alphabet, wrapping as it counts.</summary>
        public static string Letters(int v)
        {
            string o = "";
            for (; v > 0; v /= 26)
            {
                // Decrementing before each digit is the inverse of Value: 27 gives AA and 26 gives
                // Z. Zero or below gives "A", not blank.
                v--;
                o = (char)('A' + v % 26) + o;
            }
            return o.Length == 0 ? "A" : o;
        }

        /// <summary>The prefix a letter carries, or nothing.</summary>
        public static string Series(string code, string style)
        {
            string c = (code ?? "").Trim();
            if (!string.Equals(style, "stage+letter", StringComparison.Ordinal) || c.Length == 0) return "";
            return c;
        }

        /// <summary>How one letter is printed.</summary>
        public static string Print(string letter, string code, string style)
        {
            string L = (letter ?? "").Trim().ToUpperInvariant();
            if (L.Length == 0) return "";
            int v = Value(L);
            // The number printed is the letter's place less one, to two digits: A prints "00" and
            // C prints "02". Text that reads as no letter is printed as it stands.
            string num = v > 0 ? (v - 1).ToString("D2", CultureInfo.InvariantCulture) : L;

            if (style == "numbers") return num;
            if (style == "stage+letter")
            {
                string c = (code ?? "").Trim();
                // Stage code "00" prints the number instead of prefixing it, so code "00" with B
                // prints "01".
                if (c == "00") return num;
                return c + L;
            }
            return L;
        }

        /// <summary>What one issue gave a line, read out of its record.</summary>
        public sealed class Step
        {
            public ProjectRevision Rev;
            public string Kind;
            public string Letter = "";
            public string Code = "";
        }

        /// <summary>
        /// Every letter one sheet has been issued with, read from the project's
        /// issues — the base every step starts from.
        /// </summary>
        public static List<Step> History(ProjectSheet s, IList<ProjectRevision> revs, Func<string, List<IssueSheetsRecord.Entry>> recordOf, Func<string, string> codeOfStage)
        {
            var steps = new List<Step>();
            if (s == null || revs == null) return steps;
            // Issues are walked from the last to the first, so the history comes out in the
            // reverse of revs' order. CodeOf and LastPurpose take the last step as the latest,
            // which holds only if revs lists the newest first.
            for (int i = revs.Count - 1; i >= 0; i--)
            {
                var r = revs[i];
                if (r == null || string.IsNullOrEmpty(r.Id)) continue;
                List<IssueSheetsRecord.Entry> rows = null;
                try { rows = recordOf != null ? recordOf(r.Id) : null; } catch { rows = null; }
                if (rows != null)
                {
                    IssueSheetsRecord.Entry mine = null;
                    foreach (var x in rows)
                        if (x != null && !string.IsNullOrEmpty(s.Id) && x.Id == s.Id) { mine = x; break; }
                    if (mine == null || mine.Kind == Reissued) continue; // re-drawn, not another letter
                    string letter = !string.IsNullOrEmpty(mine.Rev) ? mine.Rev
                        : (r.IsOwn ? "" : r.Rev); // an old row's letter was never written down
                    if (string.IsNullOrWhiteSpace(letter)) continue;
                    steps.Add(new Step { Rev = r, Letter = letter.Trim().ToUpperInvariant(), Code = mine.Code ?? Code(codeOfStage, r.Stage), Kind = mine.Kind });
                    continue;
                }
                // A job from before the convention's record: what was said of the
                // sheet then, with every letter beneath its own counted for it.
                if (r.IsPartial || r.IsOwn) continue;
                if (string.IsNullOrEmpty(s.Rev)) continue;
                int v = Value(r.Rev), now = Value(s.Rev);
                // Without a record, every whole-set letter up to the sheet's current one is
                // counted as issued to it, and partial issues are left out.
                if (v > 0 && v <= now)
                    steps.Add(new Step { Rev = r, Letter = r.Rev.Trim().ToUpperInvariant(), Code = Code(codeOfStage, r.Stage) });
            }
            return steps;
        }

        static string Code(Func<string, string> codeOfStage, string stage)
        {
            try { return codeOfStage != null ? (codeOfStage(stage ?? "") ?? "") : ""; } catch { return ""; }
        }

        /// <summary>The stage code a sheet's letter rides on: its own, or the last issue's.</summary>
        public static string CodeOf(ProjectSheet s, List<Step> history)
        {
            if (s == null) return "";
            // A stage set on the sheet, even a blank one, wins over the history; only a null falls
            // through to it.
            if (s.RevStage != null) return s.RevStage;
            return history != null && history.Count > 0 ? (history[history.Count - 1].Code ?? "") : "";
        }

        /// <summary>
        /// The letter a sheet owes next.
        ///
        /// The highest place the job has stamped this line's series with,
        /// counting letters' own everywhere and the whole job's only while
        /// this line has been issued at all.
        /// </summary>
        public static string Next(ProjectSheet s, List<Step> history, IEnumerable<string[]> burntSheet, IEnumerable<string> burntJob, string codeNow, string style)
        {
            string series = Series(codeNow, style);
            int hi = 0;
            bool any = false;
            foreach (var h in history ?? new List<Step>())
                if (Series(h.Code, style) == series) { hi = Math.Max(hi, Value(h.Letter)); any = true; }
            if (s != null && !string.IsNullOrWhiteSpace(s.Rev)
                && Series(CodeOf(s, history), style) == series)
            { hi = Math.Max(hi, Value(s.Rev)); any = true; }
            foreach (var b in burntSheet ?? new List<string[]>())
                if (b != null && b.Length > 1 && Series(b[0], style) == series) hi = Math.Max(hi, Value(b[1]));
            // Letters burnt across the job count only once this line has a letter in this series;
            // a line never issued starts at A.
            if (any)
                foreach (var l in burntJob ?? new List<string>()) hi = Math.Max(hi, Value(l));
            return Letters(hi + 1);
        }

        /// <summary>
        /// What an issue is to a sheet that goes onto it.
        ///
        /// A sheet that has never left the desk is "new" at its letter
        /// whatever has been done with it since, and stays so until it next
        /// goes out.
        /// </summary>
        public static string KindFor(ProjectSheet s, bool changed, string purposeNow, string lastPurpose)
        {
            if (s == null || string.IsNullOrWhiteSpace(s.Rev)) return New;
            if (changed) return Changed;
            string w = (lastPurpose ?? "").Trim(), now = (purposeNow ?? "").Trim();
            // A change of purpose counts only when both purposes are written down; case is
            // ignored.
            if (w.Length > 0 && now.Length > 0 && !string.Equals(w, now, StringComparison.OrdinalIgnoreCase)) return Purpose;
            return Reissued;
        }

        /// <summary>
        /// Whether a line is ticked for the user.
        ///
        /// A changed line is; with own letters, so is one never issued.
        /// </summary>
        public static bool TickedForYou(SheetSet.SinceLine l, bool ownLetters)
        {
            if (l == null) return false;
            return l.Changed || (ownLetters && l.Never);
        }

        /// <summary>Whether a tick of this kind lets the number go up.</summary>
        public static bool GoesUp(string kind)
        {
            // Reissued is the only kind left out, so a reissue keeps its letter and an unknown
            // kind never goes up.
            return kind == Changed || kind == New || kind == Purpose || kind == Set;
        }
    }
}
