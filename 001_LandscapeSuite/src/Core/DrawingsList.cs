using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using LandscapeSuite.Core.Laying;

namespace LandscapeSuite.Core {
    /// <summary>
    /// The open-drawings list: its rows' words, states, chips and groups.
    /// </summary>
    public static class DrawingsList {
        /// <summary>
        /// How many characters one row's second line carries when no width measure is given.
        /// </summary>
        public const int RowLineFits = 38;

        /// <summary>The one action that shows in several places, named the same wherever it's said.</summary>
        public const string MakeSheetFilesWords = "Make the Sheet Files…";

        /// <summary>What one row's fact words carry when its drawing is on no sheet.</summary>
        public const string NoSheetYetWords = "no sheet yet";

        /// <summary>The row's second line, measured in characters against <see cref="RowLineFits"/>.</summary>
        public static string RowLine(string facts, out string hover) {
            return RowLine(facts, s => s.Length, RowLineFits, out hover);
        }

        /// <summary>
        /// The row's second line at a stated width: the facts joined by " · " as far as they fit,
        /// any "since …" part left out. When anything was left out or changed, the whole of the
        /// facts goes to <paramref name="hover"/>.
        /// </summary>
        public static string RowLine(string facts, Func<string, double> width, double room, out string hover) {
            hover = null;
            string all = (facts ?? "").Trim();
            if (all.Length == 0) return "";

            List<string> parts = all.Split(new[] { " · " }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim()).ToList();
            var kept = new List<string>();
            bool cut = false;
            foreach (string part in parts) {
                string f = part;
                // A "since …" part is never shown on the line, even when there is room for it, and
                // leaving it out always fills the hover.
                if (f.StartsWith("since ", StringComparison.Ordinal)) { cut = true; continue; }
                if (f == "you are reading") f = "you read";
                string tried = kept.Count == 0 ? f : string.Join(" · ", kept) + " · " + f;
                // The first part is always kept, even when it alone is wider than the room, so the
                // line is never empty when there are facts.
                if (width(tried) > room && kept.Count > 0) { cut = true; break; }
                kept.Add(f);
            }
            string line = string.Join(" · ", kept);
            // The hover is also set when a part was only reworded, such as "you are reading"
            // becoming "you read", or when the spacing around the separators changed.
            if (cut || line != all) hover = all;
            return line;
        }

        /// <summary>
        /// The last two folders of a drawing's folder, written as <c>Topographic\Plans</c>.
        /// </summary>
        public static string LastTwoFolders(string dir) {
            string d = (dir ?? "").TrimEnd('\\', '/');
            if (d.Length == 0) return "";

            string[] bits = d.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            // With two folders or fewer, the trimmed path is returned as it was given, keeping its
            // own slashes and any drive.
            return bits.Length > 2 ? bits[bits.Length - 2] + "\\" + bits[bits.Length - 1] : d;
        }

        public static DwgPicture PictureFor(bool missing, bool hasSaved, bool isSheetFile) {
            if (missing) return DwgPicture.Missing;
            if (hasSaved) return DwgPicture.Saved;
            return isSheetFile ? DwgPicture.SheetPaper : DwgPicture.NoneWords;
        }

        /// <summary>
        /// A drawing's file name, split into the number in front of it and the words after it:
        /// <c>SUR302 Topographic Survey 1" = 50' (24x36).dwg</c> becomes <c>SUR302</c> and
        /// <c>Topographic Survey 1" = 50' (24x36)</c>.
        /// </summary>
        /// <remarks>
        /// A number is taken only when words follow it; when nothing is left for a title, the
        /// whole name is the title and there is no number.
        /// </remarks>
        static readonly Regex HashPrefix = new Regex(@"^[0-9a-fA-F]{8}[-_ ]+", RegexOptions.CultureInvariant);

        /// <summary>
        /// A number in a drawing name: up to three letters, digits, an optional two-part
        /// decimal and letter, then a separator and words.
        /// </summary>
        static readonly Regex NumberToken =
            new Regex(@"(?<=^|[-_ .])([A-Za-z]{0,3}\d{1,6}(?:\.\d{1,2})?[A-Za-z]?)[-_ ]+(?=[A-Za-z(&])",
               RegexOptions.CultureInvariant);

        /// <summary>The run of separated code runs that may stand in front of <see cref="NumberToken"/>.</summary>
        static readonly Regex CodeRun = new Regex(@"^(?:[A-Za-z0-9]{1,5}[-_.])*$", RegexOptions.CultureInvariant);

        public static string[] SplitName(string fileName) {
            string f = fileName ?? "";
            try { f = System.IO.Path.GetFileName(f) ?? f; } catch { }      // a path is a name too
            if (f.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)) f = f.Substring(0, f.Length - 4);
            // Only one leading eight-hex-digit run is dropped, so a name beginning "0123abcd_"
            // keeps its number and title but loses that run.
            f = HashPrefix.Replace(f, "", 1).Trim();

            string number = "";
            string title = f;
            Match taken = null;
            // Only a match whose whole prefix is a run of short codes each ended by a separator
            // counts, and the last such match wins; the first match with any other text before it
            // ends the search. "A-101 Plan" takes "101", the one after the code run.
            foreach (Match m in NumberToken.Matches(f)) { if (!CodeRun.IsMatch(f.Substring(0, m.Index))) break; taken = m; }
            if (taken != null) {
                string after = f.Substring(taken.Index + taken.Length);
                if (Words(after).Length > 0) {
                    number = taken.Groups[1].Value;
                    title = after;
                }
            }

            string t = Words(title);
            // When no words are left after the number, the whole name is the title and no number
            // is given, so a bare "L101" is titled "L101" with no number.
            if (t.Length == 0) { t = Words(f); number = ""; }
            return new[] { number, Cased(t) };
        }

        /// <summary>The title part of <see cref="SplitName"/>.</summary>
        public static string PlainTitle(string fileName) { return SplitName(fileName)[1]; }

        /// <summary>The number part of <see cref="SplitName"/> — empty when the name carries none.</summary>
        public static string NumberOf(string fileName)   { return SplitName(fileName)[0]; }

        static string Words(string s) {
            return Regex.Replace((s ?? "").Replace('_', ' '), @"\s+", " ")
                .Trim(' ', '-', '.', '_');
        }

        /// <summary>
        /// Case a title only when it needs it: a name with both upper and lower case is left as
        /// written; one in a single case is given title case.
        /// </summary>
        static string Cased(string s) {
            bool hasUpper = false, hasLower = false;
            foreach (char c in s) { if (char.IsUpper(c)) hasUpper = true; else if (char.IsLower(c)) hasLower = true; }
            // A title in mixed case is returned as written, so "McKay Site" keeps its inner
            // capital.
            if (hasUpper && hasLower) return s;                // already deliberate
            var sb = new StringBuilder(s.Length);
            bool start = true;
            foreach (char c in s) {
                if (char.IsLetter(c)) { sb.Append(start ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c)); start = false; }
                else { sb.Append(c); start = !char.IsDigit(c) && c != '\''; }   // 3rd isn't 3Rd
            }
            return sb.ToString();
        }

        // -- the stamp chip -------------------------------------------------------------------

        public static DwgState StateOf(bool missing, string stamp, string projectId,
            bool lockedElsewhere, bool readOnly, bool read, int sheetsShowing, bool changedSinceIssue) {
            // The order of these checks sets which state wins when several hold: a missing file
            // outranks every stamp, lock or read-only state.
            if (missing)                                       return DwgState.NotAtPath;
            // A null stamp skips both stamp checks, while an empty stamp counts as not stamped;
            // only a non-empty stamp that differs from the project is another project.
            if (stamp != null && stamp.Length > 0
                && !string.Equals(stamp, projectId ?? "", StringComparison.Ordinal))
                                                               return DwgState.OtherProject;
            if (lockedElsewhere)                               return DwgState.OpenElsewhere;
            if (readOnly)                                      return DwgState.ReadOnly;
            if (stamp != null && stamp.Length == 0)            return DwgState.NotStamped;
            if (changedSinceIssue)                             return DwgState.ChangedSinceIssue;
            // The on-no-sheet state is given only once the drawing has been read, so an unread
            // drawing with no sheets is still ready.
            if (read && sheetsShowing == 0)                    return DwgState.OnNoSheet;
            return DwgState.Ready;
        }

        public static string ChipWords(DwgState s, string holder = null, string letter = null, DateTime? since = null) {
            switch (s) {
                case DwgState.NotAtPath:        return "Not at Its Path";
                case DwgState.OtherProject:     return "Stamped for Another Project";
                case DwgState.NotStamped:       return "Not Stamped";
                case DwgState.OnNoSheet:        return "On No Sheet";
                case DwgState.OpenElsewhere:    return WhoIsIn.OpenBy(holder, since);
                case DwgState.ReadOnly:         return "Read Only";
                case DwgState.ChangedSinceIssue: return "Changed Since " + (string.IsNullOrWhiteSpace(letter) ? "the Issue" : letter.Trim());
                default:                        return "";
            }
        }

        public static ChipTone Tone(DwgState s) {
            switch (s) {
                case DwgState.NotAtPath:
                case DwgState.OtherProject:      return ChipTone.Red;
                case DwgState.NotStamped:
                case DwgState.ChangedSinceIssue: return ChipTone.Amber;
                case DwgState.OnNoSheet:
                case DwgState.OpenElsewhere:
                case DwgState.ReadOnly:          return ChipTone.Grey;
                default:                         return ChipTone.None;
            }
        }

        /// <summary>Locate / Move here / Open & Stamp / Add to the set, or "" when a click does not.</summary>
        public static string ActWords(DwgState s) {
            switch (s) {
                case DwgState.NotAtPath:    return "Locate…";
                case DwgState.OtherProject: return "Move It Here…";
                case DwgState.NotStamped:   return "Open & Stamp";
                case DwgState.OnNoSheet:    return "Add to the Set";
                default:                    return "";
            }
        }

        /// <summary>
        /// <see cref="ActWords(DwgState)"/> for a row — nothing for a work file that is on no sheet.
        /// </summary>
        public static string ActWords(DwgState s, bool sheetFile) {
            return QuietNoSheet(s, sheetFile) ? "" : ActWords(s);
        }

        /// <summary>
        /// This row is on no sheet and is not a sheet file: it stays quiet instead of offering an act.
        /// </summary>
        public static bool QuietNoSheet(DwgState s, bool sheetFile) {
            return s == DwgState.OnNoSheet && !sheetFile;
        }

        /// <summary>
        /// <see cref="ChipWords(DwgState, string, string, DateTime?)"/> for a row — nothing for the
        /// quiet row above. <paramref name="letter"/> is "the Issue" when none.
        /// </summary>
        public static string ChipWords(DwgState s, bool sheetFile, string letter) {
            return QuietNoSheet(s, sheetFile) ? "" : ChipWords(s, null, letter);
        }

        /// <summary>
        /// The row's fact words: <see cref="NoSheetYetWords"/> for the quiet row, the sheet count
        /// for a ready work file, and nothing otherwise.
        /// </summary>
        public static string RowFact(DwgState s, bool sheetFile, int showing) {
            if (QuietNoSheet(s, sheetFile)) return NoSheetYetWords;
            return (s == DwgState.Ready && !sheetFile) ? SheetsFact(showing) : "";
        }

        /// <summary>
        /// Which group a drawing sits in — Needs a Look, Work Files, Sheet Files; a drawing with an
        /// act to offer sits in Needs a Look, except the quiet row, which stays with the work files.
        /// </summary>
        public static DwgGroup GroupOf(DwgState s, bool sheetFile) {
            // The quiet row is tested first because its state alone would offer "Add to the Set"
            // and put it in Needs a Look.
            return QuietNoSheet(s, sheetFile) ? DwgGroup.WorkFiles
                : (ActWords(s).Length > 0 ? DwgGroup.NeedsALook
                : (sheetFile ? DwgGroup.SheetFiles : DwgGroup.WorkFiles));
        }

        /// <summary>The rank of a drawing within Needs a Look: red chips first, then amber, then the rest.</summary>
        public static int LookRank(DwgState s) {
            switch (Tone(s)) {
                case ChipTone.Red:   return 0;
                case ChipTone.Amber: return 1;
                // The rank jumps from 1 to 3, so grey and no-tone states share the last rank.
                default:             return 3;
            }
        }
        public static string GroupWords(DwgGroup g) {
            switch (g) {
                case DwgGroup.NeedsALook: return "Needs a Look";
                case DwgGroup.WorkFiles: return "Work Files";
                default: return "Sheet Files";
            }
        }

        /// <summary>The groups shown, in order, absent the empty ones — Needs a Look first.</summary>
        public static List<DwgGroup> GroupsShown(int needsALook, int work, int sheet) {
            var all = new List<DwgGroup>();
            if (needsALook > 0) all.Add(DwgGroup.NeedsALook);
            if (work > 0)       all.Add(DwgGroup.WorkFiles);
            if (sheet > 0)      all.Add(DwgGroup.SheetFiles);
            return all;
        }

        // -- the row's line two ---------------------------------------------------------------

        /// <summary>The sheets that show this drawing, ordered by sheet number.</summary>
        /// <remarks>
        /// An entry that lives in the drawing itself is not counted, and each sheet file and
        /// layout is counted once.
        /// </remarks>
        public static List<Laying.SheetEntry> ShownOn(string work, IEnumerable<Laying.SheetEntry> all) {
            var shown = new List<Laying.SheetEntry>();
            if (string.IsNullOrEmpty(work) || all == null) return shown;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in all) {
                // A sheet entry held in the work drawing's own file is skipped, so a drawing never
                // counts as showing itself.
                if (e == null || string.IsNullOrEmpty(e.File) || DrawingPath.Same(e.File, work) || !e.ShowsFile(work)) continue;
                // The key joins the file with its trimmed upper-case layout, so the same layout
                // reached twice through differently written paths counts once.
                string key = (DrawingPath.Key(e.File) ?? e.File) + "|" + (e.Layout ?? "").Trim().ToUpperInvariant();
                if (seen.Add(key)) shown.Add(e);
            }
            return SheetIndex.Ordered(shown);
        }

        /// <summary>
        /// <see cref="ShownOn"/> within this project's own set, with <paramref name="listed"/>
        /// naming the sheet files listed.
        /// </summary>
        public static List<SheetEntry> ShownOnInSet(string work, IEnumerable<SheetEntry> all,
            IEnumerable<Data.ProjectSheet> set, ICollection<string> listed, Func<string, bool> isSheetFile) {
            return ShownOn(work, SheetIndex.InTheSet(all, set, listed ?? new List<string>(), isSheetFile));
        }

        /// <summary>The row's fact words: "On 3 Sheets" / "On 1 Sheet", or "" when the set shows nothing.</summary>
        public static string SheetsFact(int n) {
            // Zero or a negative count gives no words instead of "On 0 Sheets".
            return n <= 0 ? "" : "On " + n.ToString(CultureInfo.InvariantCulture) + (n == 1 ? " Sheet" : " Sheets");
        }

        /// <summary>The count line's words — <c>6 drawings · 4 sheets in the set</c>.</summary>
        public static string CountLine(int drawings, int sheetsInSet) {
            // These counts use the current culture's digits, while the sheet fact uses the
            // invariant culture.
            return drawings.ToString() + " drawing" + (drawings == 1 ? "" : "s")
                + " · " + sheetsInSet.ToString() + " sheet" + (sheetsInSet == 1 ? "" : "s") + " in the set";
        }

        /// <summary>Does any of the row's words hold the find's words — an empty find matches all.</summary>
        public static bool Matches(string find, params string[] parts) {
            string f = (find ?? "").Trim();
            if (f.Length == 0) return true;
            // Each part is searched on its own, so a find that spans two parts does not match.
            foreach (string p in parts)
                if (!string.IsNullOrEmpty(p) && p.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
    }
}
