using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LandscapeSuite.Core
{
    /// <summary>The Health row's one voice, short rows. A row holds the verdict, says the
    /// kind's reason in one clause re-written from the row's own text, and keeps one more
    /// word inline, with the rest behind More ▾.</summary>
    public static class HealthRowFold
    {
        /// <summary>The older words now live behind this opener.</summary>
        public const string MoreWord = "More ▾";

        /// <summary>The text floor: a row never opens once its text has been
        /// squeezed below this many width units, folded or not.</summary>
        public const double TextFloor = 280d;

        /// <summary>A row folds once it has this many words. Under it the words sit
        /// beside the verb side by side, nothing folded.</summary>
        public const int FoldsAt = 3;

        /// <summary>Where each of a verdict's words goes. One list per row: a
        /// word is either inline or behind More ▾, never both, so labelling
        /// the same word in two places cannot drift. This is a CONTRACT: the spots
        /// that print a row must read it, not re-decide it.</summary>
        public sealed class Plan
        {
            /// <summary>Whether the main verb is painted blue (every folded row's is).</summary>
            public bool MainBlue;

            /// <summary>Index of the word that carries the verb. -1 until laid.</summary>
            public int Main = -1;

            /// <summary>Index of the second inline word beside the verb. -1 for none.</summary>
            public int Plain = -1;

            /// <summary>Words printed inline, in order.</summary>
            public List<int> Inline = new List<int>();

            /// <summary>Words behind More ▾, Index order. This IS the fold's source;
            /// <see cref="Folded"/> reads it.</summary>
            public List<int> More = new List<int>();

            /// <summary>Any words to fold? Counted from the fold list, so a row's counts
            /// and its menu's words can't disagree.</summary>
            public bool Folded { get { return More.Count > 0; } }

            }

        /// <summary>The row fold. <paramref name="words"/> are the verdict's words;
        /// <paramref name="looks"/> marks which of them are read-only looks.</summary>
        public static Plan Lay(IList<string> words, IList<bool> looks, string kind, string mainWord)
        {
            // An empty plan keeps Main and Plain at -1 and both lists empty, so a caller must
            // treat Main -1 as "nothing to print".
            Plan p = new Plan();
            int n = words == null ? 0 : words.Count;
            if (n == 0) return p;
            // A look flag missing past the end of looks counts as acting, so a short or null looks
            // list makes every word acting.
            Func<int, bool> isLook = delegate(int i) { return looks != null && i < looks.Count && looks[i]; };

            // The first acting word, or -1 when every word is a look; both branches below fall
            // back to index 0 then.
            int look = -1;
            for (int i = 0; i < n; i++) if (!isLook(i)) { look = i; break; }

            // With one or two words nothing folds and MainBlue stays false; only folded rows paint
            // the verb blue.
            if (n < FoldsAt)
            {
                // Beside the verb: the first acting word leads, the other sits beside it,
                // both on the row, nothing folded under More.
                p.Main = look >= 0 ? look : 0;
                // Plain ends as the last index that is not Main, so for two words it is the other
                // one and for one word it stays -1.
                for (int i = 0; i < n; i++) { p.Inline.Add(i); if (i != p.Main) p.Plain = i; }
                return p;
            }

            // Action first, when the kind gave the word its verb's name.
            int main = -1;
            // The match is ordinal against the bare word, so "Open & Move" matches a mainWord of
            // "Move" but not "move".
            if (!string.IsNullOrEmpty(mainWord))
                for (int j = 0; j < n; j++)
                    if (string.Equals(Bare(words[j]), mainWord, System.StringComparison.Ordinal)) { main = j; break; }
            // A named verb may be a look; the fallback to the first acting word only applies when
            // no word matches.
            if (main < 0) main = look >= 0 ? look : 0;   // a kind with no VERB (Lay, Align) names none
            p.Main = main;
            // Every folded row's inline verb goes BLUE, marking it as the row's verb.
            p.MainBlue = true;

            // The verb, then one more acting word unless the kind stands alone; the rest fold.
            p.Inline.Add(main);
            // A null kind is read as "" so the lookup never throws; only "lay" keeps the verb
            // alone.
            if (!AloneKinds.Contains(kind ?? ""))
            {
                // The second inline word is the first acting word other than the verb; looks never
                // take this slot, so a row of verb plus looks keeps Plain at -1.
                for (int i = 0; i < n; i++)
                    if (i != main && !isLook(i)) { p.Plain = i; p.Inline.Add(i); break; }
            }
            // Every index lands in exactly one of Inline or More, in index order, so e.g. five
            // words with main 2 and plain 0 fold 1, 3 and 4.
            for (int i = 0; i < n; i++)
                if (i != main && i != p.Plain) p.More.Add(i);
            return p;
        }

        /// <summary>A word without its "Open & " lead, the way a kind's sentence names its verb.</summary>
        public static string Bare(string word)
        {
            string w = word ?? "";
            // Ordinal and case-sensitive: "open & Move" keeps its lead.
            if (!w.StartsWith("Open & ", StringComparison.Ordinal)) return w;
            // 7 is the length of "Open & ".
            return w.Substring(7);
        }

        /// <summary>The row's one clause: the kind's own sentence when it has one, else the
        /// tip's first clause, capped and lowercased to sit mid-sentence.</summary>
        public static string Line(string own, string tip, bool look)
        {
            // The kind's own sentence wins even for a look, and it is only cleaned, not cut or
            // lowercased.
            if (!string.IsNullOrEmpty(own)) return Plain(own);
            if (look) return "see it, change nothing";
            string t = Plain(tip ?? "").Trim();
            if (t.Length == 0) return "";
            int cut = t.Length;
            // The clause ends at the earliest of these separators; a separator at index 0 is
            // ignored so the clause is never empty from it.
            foreach (string sep in new[] { " — ", ". ", "; ", ": " })
            {
                int at = t.IndexOf(sep, StringComparison.Ordinal);
                if (at > 0 && at < cut) cut = at;
            }
            t = t.Substring(0, cut).TrimEnd('.', ' ');
            // Over 64 characters it is cut back to the last space at or before 61, unless that
            // space sits at 20 or earlier, then at a hard 61, and "…" added: at most 62
            // characters.
            if (t.Length > 64)
            {
                int sp = t.LastIndexOf(' ', 61);
                t = t.Substring(0, sp > 20 ? sp : 61) + "…";
            }
            // Only a capital followed by a non-capital is lowered, so an acronym such as "UCS
            // settings" keeps its case.
            if (t.Length > 1 && char.IsUpper(t[0]) && !char.IsUpper(t[1]))
                t = char.ToLowerInvariant(t[0]).ToString() + t.Substring(1);
            return t;
        }

        /// <summary>The item a problem names: its subject, else its text up to the dash, else the
        /// sentence; a leading handle dropped, at most two parts kept, capped.</summary>
        public static string ItemOf(Problem p, string sentence)
        {
            string item = p == null ? "" : (p.Subject ?? "").Trim();
            // A problem's text is used only up to " — "; text without that dash gives nothing and
            // the sentence is used instead.
            if (item.Length == 0 && p != null)
            {
                string text = (p.Text ?? "").Trim();
                int dash = text.IndexOf(" — ", StringComparison.Ordinal);
                if (dash > 0) item = text.Substring(0, dash);
            }
            if (item.Length == 0) item = sentence ?? "";
            int colon = item.IndexOf(": ", StringComparison.Ordinal);
            // A leading all-hex run before ": " is taken as a handle and dropped, e.g. "2F1A: Bed
            // 3" becomes "Bed 3".
            if (colon > 0 && Regex.IsMatch(item.Substring(0, colon), "^[0-9A-Fa-f]+$"))
                item = item.Substring(colon + 2);
            string[] parts = item.Split(new[] { " · " }, StringSplitOptions.RemoveEmptyEntries);
            // Three or more " · " parts keep the first two; two or fewer keep the text as it was,
            // empty parts included.
            if (parts.Length > 2) item = parts[0] + " · " + parts[1];
            item = Plain(item).Trim();
            // Same cut as Line but at 70 with a break at or before 67.
            if (item.Length > 70)
            {
                int sp = item.LastIndexOf(' ', 67);
                item = item.Substring(0, sp > 20 ? sp : 67) + "…";
            }
            return item;
        }

        /// <summary>Kinds whose row holds the verb alone, no second inline word.</summary>
        static readonly HashSet<string> AloneKinds = new HashSet<string>(StringComparer.Ordinal) { "lay" };

        /// <summary>The line for an item left as it is.</summary>
        public static string LeftLine(string item)
        {
            return (string.IsNullOrEmpty(item) ? "It" : item) + " left as it is · Hear It Again";
        }

        // Internal technical identifiers embed in Health check and collector text
        // ("armed for the reset of LS_B1"), so every sentence carrying one is cleaned
        // before it renders. The shapes: the project's reserved LS_ names; GUIDs and
        // bare handles; a check's own (key1, key2, key3, ...) list.
        static readonly Regex LsName = new Regex(@"LS_[A-Z][A-Za-z0-9_]*", RegexOptions.CultureInvariant);
        /// <summary>
        /// Dashed or bare 32-digit GUIDs; the dashes are optional one by one.
        /// </summary>
        static readonly Regex GuidRx = new Regex(@"\b[0-9A-Fa-f]{8}-?[0-9A-Fa-f]{4}-?[0-9A-Fa-f]{4}-?[0-9A-Fa-f]{4}-?[0-9A-Fa-f]{12}\b|\b[0-9A-Fa-f]{32}\b", RegexOptions.CultureInvariant);
        /// <summary>
        /// Either a bracketed list of three or more lowercase keys, or one of the named check keys
        /// standing alone.
        /// </summary>
        static readonly Regex CheckKeys = new Regex(@"\((?:[a-z0-9]+, ){2,}[a-z0-9]+\)|\b(?:blocknames|borderhost|carpark|drawas|overedge|siteuse|tagorigin|tagtwice|tbwrite|tileframes|ucsnamed|hatchsite|symlook|blocktidy)\b", RegexOptions.CultureInvariant);
        /// <summary>
        /// A handle here is 5 to 16 hex characters holding at least one digit and one letter, so
        /// "12345" or "faded" are left as words.
        /// </summary>
        static readonly Regex Handle = new Regex(@"\b(?=[0-9A-Fa-f]*[0-9])(?=[0-9A-Fa-f]*[A-Fa-f])[0-9A-Fa-f]{5,16}\b", RegexOptions.CultureInvariant);

        /// <summary>The internal identifier a sentence carries, or null when it
        /// carries none (LS_ name, then guid, then handle, then a check's key list).</summary>
        public static string Internal(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            // The order sets which id is reported when a sentence has several; a handle inside a
            // GUID is never reported since the GUID is found first.
            Match m = LsName.Match(s); if (m.Success) return m.Value;
            m = GuidRx.Match(s); if (m.Success) return m.Value;
            m = Handle.Match(s); if (m.Success) return m.Value;
            m = CheckKeys.Match(s); if (m.Success) return m.Value;
            return null;
        }

        /// <summary>s with every internal identifier (Internal) deleted, empty brackets and doubled spaces with it.
        /// A sentence WITHOUT an id returns untouched.</summary>
        public static string Plain(string s)
        {
            // The early return keeps id-free text byte for byte, spacing and brackets included.
            if (string.IsNullOrEmpty(s) || Internal(s) == null) return s;
            // LS_ names go first so their hex-like tails are not left behind as handles.
            string t = LsName.Replace(s, "");
            t = GuidRx.Replace(t, "");
            t = Handle.Replace(t, "");
            t = CheckKeys.Replace(t, "");
            // Brackets emptied by the removals are dropped, e.g. "(LS_B1)" leaves nothing.
            t = Regex.Replace(t, @"\(\s*\)|\[\s*\]", "");      // a left-empty bracket is no prose
            t = Regex.Replace(t, @"[ \t]{2,}", " ");          // doubled spacing
            // Removal can leave a space before punctuation; this closes it up.
            t = Regex.Replace(t, @" ([;,.:])", "$1");   // "seed ; carpark" closed up
            return t.Trim();
        }
    }
}
