using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// What a section mark's words come from — the commands, the keys its settings are kept
    /// under, and the sources each attribute of the callout block takes its words from.
    /// </summary>
    public static class SectionMarks
    {
        public const string PlaceCmd  = "LSSECTIONMARK";
        public const string BlockCmd  = "LSSECTIONBLOCK";
        public const string FollowCmd = "LSSECTIONFOLLOW";
        public const string App       = "LS_SECMARK";
        public const string Kind      = "Linked";
        public const string Look      = "Section";

        /// <summary>Which source an attribute most likely takes, from its tag and prompt.</summary>
        public static string GuessSource(string tag, string prompt)
        {
            // Padded with spaces and split into whole words, so "NO" does not match inside "NOTE".
            string h = Norm(tag) + " " + Norm(prompt);
            // Order matters: sheet words are tried first, so "DWG NO" gives Sheet and not Letter.
            if (Has(h, "DWG", "SHEET", "SHT", "DRAWING", "SHEETNO", "DWGNO", "REF", "PAGE")) return Sheet;
            if (Has(h, "SCALE")) return Scale;
            if (Has(h, "TITLE", "DESC", "DESCRIPTION", "NAME")) return Title;
            if (Has(h, "LETTER", "NO", "NUM", "NUMBER", "ID", "MARK", "SEC", "SECTION", "LET")) return Letter;
            return null;
        }

        /// <summary>Upper case, punctuation lost, words kept whole — so "SHT REF" and " Dwg. No. " compare on words, not letters.</summary>
        static string Norm(string s)
        {
            var b = new System.Text.StringBuilder();
            foreach (char c in (s ?? "").ToUpperInvariant()) b.Append(char.IsLetterOrDigit(c) ? c : ' ');
            return " " + b.ToString().Trim() + " ";
        }
        static bool Has(string t, params string[] words)
        {
            // Splits the text again for each word tried; the inputs are one tag and one prompt.
            foreach (var w in words) if (t.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Contains(w)) return true;
            return false;
        }

        /// <summary>
        /// Where the callout block, its source and its attribute map are kept — office-wide
        /// and per project; the map is one line per attribute as tag=source.
        /// </summary>
        public const string OfficeBlockKey = "anno_secmark_block";
        public const string OfficeFromKey  = "anno_secmark_from";
        public const string OfficeMapKey   = "anno_secmark_map";
        public const string ProjectBlockKey = "pj_anno_secmark_block";
        public const string ProjectFromKey  = "pj_anno_secmark_from";
        public const string ProjectMapKey   = "pj_anno_secmark_map";
        public const string MarkPrefix      = "pj_secmark_";

        public static string PackMap(IDictionary<string, string> map)
        {
            if (map == null) return "";
            // Entries with no key are dropped, and a null source is written as Blank.
            return string.Join("\n", map.Where(kv => !string.IsNullOrEmpty(kv.Key))
                .Select(kv => kv.Key + "=" + (kv.Value ?? Blank)).ToArray());
        }
        public static Dictionary<string, string> UnpackMap(string text)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in (text ?? "").Split('\n'))
            {
                int i = line.IndexOf('=');
                // Lines with no '=', or with '=' first, have no tag and are skipped.
                if (i <= 0) continue;
                string v = line.Substring(i + 1).Trim();
                // Tags compare case-blind, and a later line overwrites an earlier one. An unknown
                // source becomes Blank.
                map[line.Substring(0, i).Trim()] = Sources.Contains(v) ? v : Blank;
            }
            return map;
        }
        /// <summary>What an attribute takes its words from.</summary>
        public const string Letter = "Letter", Sheet = "Sheet", Title = "Title", Scale = "Scale", Blank = "Blank";
        /// <summary>What a sheet with no number yet shows.</summary>
        public const string NotYet = "—";
        public static readonly string[] Sources = new[] { Letter, Sheet, Title, Scale, Blank };
        /// <summary>The words an attribute gets from its source — "—" for a sheet not
        /// numbered yet.</summary>
        public static string WordsFor(string source, string letter, string sheet, string title, string scale)
        {
            if (source == Letter) return letter ?? "";
            if (source == Sheet)  return string.IsNullOrEmpty(sheet) ? NotYet : sheet;
            if (source == Title)  return title ?? "";
            if (source == Scale)  return scale ?? "";
            // Blank and any unknown source give empty words.
            return "";
        }
        /// <summary>The allowed value matching a kind — exactly, else the first that starts with it.</summary>
        public static string LookFor(string kind, IEnumerable<string> allowed)
        {
            var allow = (allowed ?? Enumerable.Empty<string>()).Where(a => a != null).ToList();
            var exact = allow.FirstOrDefault(a => a.Trim().Equals(kind, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
            // Null when nothing matches exactly or by prefix. Candidates are trimmed before
            // comparing; kind is not.
            return allow.FirstOrDefault(a => a.Trim().StartsWith(kind, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The lowest letter not taken yet — A to Z without I and O, then their pairs.</summary>
        public static string NextLetter(IEnumerable<string> used)
        {
            var taken = new HashSet<string>((used ?? Enumerable.Empty<string>())
                .Where(x => x != null).Select(x => x.Trim().ToUpperInvariant()));
            foreach (var code in Letters())
                if (!taken.Contains(code)) return code;
            // After all 24 single letters and 576 pairs are taken.
            return "?";
        }
        static IEnumerable<string> Letters()
        {
            const string a = "ABCDEFGHJKLMNPQRSTUVWXYZ";
            foreach (char c in a) yield return c.ToString();
            foreach (char first in a)
                foreach (char second in a) yield return first.ToString() + second;
        }

        /// <summary>
        /// Whatever the seat typed, cleaned to what the mark can hold — capitals,
        /// letters and digits only, and no more than four.
        /// </summary>
        public static string CleanLetter(string typed)
        {
            var b = new System.Text.StringBuilder();
            foreach (char c in ((typed ?? "").Trim().ToUpperInvariant()))
                if (char.IsLetterOrDigit(c)) b.Append(c);
            var s = b.ToString();
            // Kept to at most four characters; an input with none left gives "".
            return s.Length <= 4 ? s : s.Substring(0, 4);
        }

        public static string PackRecord(string letter, string sheetId)
        {
            return (letter ?? "") + "\t" + (sheetId ?? "");
        }
        public static void UnpackRecord(string v, out string letter, out string sheetId)
        {
            letter = ""; sheetId = "";
            if (string.IsNullOrEmpty(v)) return;
            var i = v.Split('\t');
            // Without a tab, the whole value is the letter and the sheet id is "".
            letter = i[0]; if (i.Length > 1) sheetId = i[1];
        }

        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// At most three decimals in the invariant culture, e.g. 2.5 gives "2.5".
        /// </summary>
        public static string F(double v) { return v.ToString("0.###", Inv); }
    }
}
