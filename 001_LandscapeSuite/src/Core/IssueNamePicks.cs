using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LandscapeSuite.Core
{
    // The ready-made phrasings an issue can be named by, and the chips a person builds their own
    // from.
    //
    // Plain statics on purpose: these are read in the test project, outside AutoCAD.
    public static class IssueNamePicks
    {
        // A part of a name is written in braces — "{Stage}", "{Set Rev}".
        static readonly Regex PartRx = new Regex(@"\{([^{}]+)\}", RegexOptions.CultureInvariant);

        // One phrasing for each ready way an issue is named: the label, then the pattern stored.
        public static readonly string[][] Ready = new[]
        {
            new[] { "Stage and Letter",           "{Stage} Revision {Set Rev}" },
            new[] { "Stage, Letter and Purpose",  "{Stage} Revision {Set Rev} · {Purpose}" },
            new[] { "Issue Number and Purpose",   "Issue {Number} · {Purpose}" }
        };

        // The forms the status under a purpose can take; the first is the default.
        public static readonly string[] StatusForms = new[]
        {
            "{PURPOSE} · {Purpose Code}", "{PURPOSE}", "{Purpose Code}"
        };

        /// <summary>
        /// Trims and folds any run of whitespace to one space, so stored patterns compare equal
        /// despite spacing.
        /// </summary>
        static string Normal(string s) { return Regex.Replace((s ?? "").Trim(), @"\s+", " "); }

        // Which of the ready phrasings a stored one is — -1 when it is a pattern of their own,
        // which is what "Make My Own…" is for. 0 when the stored text has no part at all.
        public static int ReadyOf(string stored)
        {
            string key = Normal(stored);
            // Text with no part at all counts as the first ready phrasing, the same answer as an
            // exact match on it.
            if (!IssueName.HasPart(key)) return 0;
            for (int i = 0; i < Ready.Length; i++)
                if (string.Equals(Normal(Ready[i][1]), key, StringComparison.Ordinal)) return i;
            return -1;
        }

        public static string StoreFor(int ready)
        {
            // Index 0 and anything out of range store "", so the first ready phrasing is never
            // stored by its text; ReadyOf reads "" back as 0.
            return ready > 0 && ready < Ready.Length ? Ready[ready][1] : "";
        }

        public const string MakeMyOwn = "Make My Own…";
        public const string Dot = "·";
        public const string TypeMyOwn = "Type My Own Words…";

        // One chip. `Part` is a part the naming knows; otherwise it is something you
        // typed, and it prints as itself.
        public sealed class Chip
        {
            public bool Part;
            public string Text = "";

            public Chip() { }
            public Chip(bool part, string text) { Part = part; Text = text ?? ""; }

            // The bit of the name this chip prints — a part prints WITH its braces, which are
            // what types it as one.
            public override string ToString() { return Part ? "{" + Text + "}" : Text; }
        }

        // The known part a typed name means, ignoring case and spaces; null when it is none.
        public static string PartName(string raw)
        {
            // Spaces are dropped and case ignored, so "setrev" and "Set Rev" both find "Set Rev".
            string k = (raw ?? "").Replace(" ", "").ToLowerInvariant();
            foreach (string p in IssueName.Parts)
                if (p.Replace(" ", "").ToLowerInvariant() == k) return p;
            return null;
        }

        // The pattern as chips: each known part its own chip, everything else as words and dots.
        public static List<Chip> ChipsOf(string pattern)
        {
            var chips = new List<Chip>();
            string p = pattern ?? "";
            int at = 0;
            foreach (Match m in PartRx.Matches(p))
            {
                Words(chips, p.Substring(at, m.Index - at));
                string inner = m.Groups[1].Value.Trim();
                if (PartName(inner) != null) chips.Add(new Chip(true, inner));
                else chips.Add(new Chip(false, m.Value));          // an unknown part stays as typed
                at = m.Index + m.Length;
            }
            Words(chips, p.Substring(at));
            return chips;
        }

        // A run of free text in pieces a person can move and remove: the words between dots as
        // one chip, each "·" its own, so that taking the number out never takes the dot.
        static void Words(List<Chip> list, string run)
        {
            // Splitting on the dot keeps empty pieces, so every dot becomes a chip even when two
            // dots touch or one starts the run.
            string[] pieces = (run ?? "").Split(new[] { Dot }, StringSplitOptions.None);
            for (int i = 0; i < pieces.Length; i++)
            {
                if (i > 0) list.Add(new Chip(false, Dot));
                string word = Normal(pieces[i]);
                if (word.Length > 0) list.Add(new Chip(false, word));
            }
        }

        public static string PatternOf(IList<Chip> chips)
        {
            List<string> bits = new List<string>();
            foreach (Chip c in chips ?? new List<Chip>())
            {
                if (c == null) continue;
                string t = (c.Text ?? "").Trim();
                if (t.Length == 0) continue;
                // Chips are joined by single spaces, so "Issue" + "{Number}" + "·" reads "Issue
                // {Number} ·".
                bits.Add(c.Part ? "{" + t + "}" : t);
            }
            return string.Join(" ", bits.ToArray());
        }

        // Is a part already on the way, written any of the ways a person writes it.
        public static bool Used(IList<Chip> chips, string part)
        {
            string name = PartName(part);
            // Both sides go through PartName, so "{setrev}" and "Set Rev" count as the same part.
            return name != null && chips != null
                   && chips.Any(c => c != null && c.Part && PartName(c.Text) == name);
        }

        // Add a part at the end, once.
        public static bool Add(IList<Chip> chips, string part)
        {
            string name = PartName(part);
            if (chips == null || name == null || Used(chips, name)) return false;
            // The canonical part name is stored, whatever spelling was passed in.
            chips.Add(new Chip(true, name));
            return true;
        }

        // Move a chip one place. Refused at either end rather than wrapping: a chip that
        // silently reappears somewhere a person did not put it is worse than one that says no.
        public static bool Move(IList<Chip> chips, int i, int step)
        {
            if (chips == null || i < 0 || i >= chips.Count) return false;
            // Only the sign of step counts; any size still moves exactly one place.
            int to = i + (step < 0 ? -1 : 1);
            if (to < 0 || to >= chips.Count) return false;
            Chip c = chips[i]; chips[i] = chips[to]; chips[to] = c;
            return true;
        }

        // Remove a chip. A part takes the dot right after it with it, so no orphan dot is left.
        public static bool Remove(IList<Chip> chips, int i)
        {
            if (chips == null || i < 0 || i >= chips.Count) return false;
            bool part = chips[i].Part;
            chips.RemoveAt(i);
            // After RemoveAt, index i holds what followed the removed chip, which is the dot to
            // check.
            if (part && i < chips.Count && IsDot(chips[i])) chips.RemoveAt(i);
            return true;
        }

        public static bool IsDot(Chip c) { return c != null && !c.Part && (c.Text ?? "").Trim() == Dot; }

        // Whether a dot follows the chip at `i`.
        public static bool DotAfter(IList<Chip> chips, int i)
        {
            return chips != null && i >= 0 && i + 1 < chips.Count && IsDot(chips[i + 1]);
        }

        // Raise or lower the dot after a chip.
        public static void ToggleDot(IList<Chip> chips, int i)
        {
            if (chips == null || i < 0 || i >= chips.Count) return;
            if (DotAfter(chips, i)) chips.RemoveAt(i + 1);
            else chips.Insert(i + 1, new Chip(false, Dot));
        }

        // The words a chip prints in the name strip.
        public static string ChipWords(Chip c)
        {
            if (c == null) return "";
            if (!c.Part) return c.Text ?? "";
            string name = PartName(c.Text) ?? c.Text;
            string was = c.Text ?? "";
            // A part written all in capitals prints in capitals.
            return was.Any(char.IsUpper) && !was.Any(char.IsLower) ? name.ToUpperInvariant() : name;
        }

        // ----------------------------------------------------------- the pieces on the issue

        // The status stored against a purpose, in whichever of the three forms it was given.
        // -1 when it is a form of their own, which is what "Make My Own…" is for.
        public static int StatusFormOf(string stored)
        {
            string k = Normal(stored);
            // Empty stored text counts as the default form.
            if (k.Length == 0) return 0;
            for (int i = 0; i < StatusForms.Length; i++)
                if (string.Equals(Normal(StatusForms[i]), k, StringComparison.Ordinal)) return i;
            return -1;
        }

        // Set the status words for a purpose. Empty or the default form removes the entry, so
        // the default applies.
        public static void SetStatus(SheetSet.Naming nm, string purpose, string words)
        {
            if (nm == null || string.IsNullOrWhiteSpace(purpose)) return;
            string v = (words ?? "").Trim();
            // Only the exact default text clears the entry; a default with different spacing is
            // kept as given.
            if (v.Length == 0 || v == StatusForms[0]) nm.IssueStatus.Remove(purpose);
            else nm.IssueStatus[purpose] = v;
        }

        // The short name, and what the names of later issues would read under these rules.
        public static string LaterLine(IssueName.Rules rules, IssueName.Facts f)
        {
            rules = rules ?? new IssueName.Rules();
            f = f ?? new IssueName.Facts();
            // The later example is a made-up next stage, numbered one on from the current issue.
            var next = new IssueName.Facts { Stage = "Tender", SetRev = IssueName.SetRevFor(0, false, rules.FirstCon), Purpose = "For Approval", PurposeCode = "S4", Number = f.Number + 1, Date = f.Date };
            return "short: " + f.ShortName + "  \u00b7  later: " + IssueName.NameOf(rules, next)
                 + " \u00b7 " + IssueName.NameOf(rules, ConstructionFacts(rules, f))
                 + (string.IsNullOrEmpty(f.Stage) ? "  \u00b7  no stage yet" : "");
        }

        public static IssueName.Facts ConstructionFacts(IssueName.Rules rules, IssueName.Facts f)
        {
            rules = rules ?? new IssueName.Rules();
            f = f ?? new IssueName.Facts();
            // The construction example sits two numbers on, one past the later example in
            // LaterLine.
            return new IssueName.Facts { Stage = "Construction", SetRev = IssueName.SetRevFor(0, true, rules.FirstCon), Purpose = "For Construction", PurposeCode = "A", Number = f.Number + 2, Date = f.Date };
        }

        // The word a sheet goes by: its number, or the part after its last dash when the number
        // is long; the layout when there is no number.
        public static string SheetWord(string number, string layout)
        {
            string n = (number ?? "").Trim();
            if (n.Length == 0) return (layout ?? "").Trim();
            // Only numbers over ten characters are shortened, and only when a dash has something
            // after it.
            if (n.Length > 10)
            {
                int dash = n.LastIndexOf('-');
                if (dash >= 0 && dash < n.Length - 1) return n.Substring(dash + 1);
            }
            return n;
        }

        // An example of the letters the first few sheets would wear. Each row is
        // { number, letter, printed letter }. `whole` is when the set goes up together under
        // one letter.
        public static string LettersExample(IList<string[]> sheets, bool whole)
        {
            List<string[]> some = (sheets ?? new List<string[]>())
                .Where(s => s != null && s.Length > 0 && !string.IsNullOrWhiteSpace(s[0]))
                .Take(3).ToList();
            if (some.Count == 0)
                return whole ? "for example L-201 C · L-202 C · L-203 C"
                             : "for example L-201 C · L-202 B · L-203 A";

            Func<string[], string> raw = s => s.Length > 1 ? (s[1] ?? "").Trim() : "";
            Func<string[], string> print = s => s.Length > 2 && !string.IsNullOrWhiteSpace(s[2]) ? s[2].Trim() : raw(s);
            string[] numbers = some.Select(s => s[0].Trim()).ToArray();

            if (some.All(s => raw(s).Length == 0))
                return string.Join(" · ", numbers)
                     + (whole ? " · not issued yet: they go up together" : " · not issued yet: each goes up only when it changes");

            if (!whole)
                return string.Join(" · ", some.Select(s => s[0].Trim() + " " + (print(s).Length > 0 ? print(s) : "–")).ToArray());

            // With the whole set going up together, every sheet shows the highest letter among the
            // shown ones, ranked by SheetRevs.Value.
            string[] latest = some.OrderByDescending(s => SheetRevs.Value(raw(s))).First();
            string letter = print(latest);
            return string.Join(" · ", numbers.Select(w => w + " " + letter).ToArray());
        }
    }
}
