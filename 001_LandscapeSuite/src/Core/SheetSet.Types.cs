/*
 * Turns typed sheet numbers into one judged row per sheet, decides which drawings and layouts
 * count as sheets, and holds the fixed lists and plain data classes the rest of SheetSet works
 * with. TypedRows gathers rows in a first pass and judges each row against the others in a second
 * pass; TypedSummary then counts those verdicts. HoldsSheets feeds IsSheetLayout, and LeavesSet
 * feeds OnlySheetFiles. Cats.All rebuilds and stores its own Order, so calling it changes the
 * object. The remaining classes mostly carry defaults and derived values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    public static partial class SheetSet
    {
        // ── Typed sheet numbers: one row per sheet, with a verdict ────────────
        public static List<TypedRow> TypedRows(IList<ProjectSheet> set, IDictionary<string, string> typed, Func<ProjectSheet, string> titleOf, int cellChars, Func<ProjectSheet, string> whereOf, Func<ProjectSheet, string> recipeOf)
        {
            var rows = new List<TypedRow>();
            // A null set gives an empty list, never null, so callers can always iterate the
            // result.
            if (set == null)
            {
                return rows;
            }
            foreach (ProjectSheet sheet in set)
            {
                // Null sheets and sheets that IsOut rejects get no row at all, so they never count
                // as twins or appear in the summary.
                if (sheet == null || IsOut(sheet))
                {
                    continue;
                }
                string number = null;
                // Numbers are looked up by sheet Id; a sheet with no Id, or a null dictionary,
                // leaves the number null, which later becomes an empty number.
                if (typed != null && !string.IsNullOrEmpty(sheet.Id))
                {
                    typed.TryGetValue(sheet.Id, out number);
                }
                string title;
                // Each callback is guarded, so a callback that throws for one sheet blanks only
                // that value and the other rows are still built.
                try
                {
                    title = titleOf == null ? null : titleOf(sheet);
                }
                catch
                {
                    title = null;
                }
                // A blank title falls back to the layout name, then to an empty string, so Trim
                // below never sees null.
                if (string.IsNullOrWhiteSpace(title))
                {
                    title = sheet.Layout ?? "";
                }
                string where;
                string recipe;
                try
                {
                    where = whereOf == null ? null : whereOf(sheet);
                }
                catch
                {
                    where = null;
                }
                try
                {
                    recipe = recipeOf == null ? null : recipeOf(sheet);
                }
                catch
                {
                    recipe = null;
                }
                // Every string is made non-null and trimmed here, so the second pass can use
                // Length and compare numbers without null checks.
                rows.Add(new TypedRow
                {
                    Sheet = sheet,
                    Title = title.Trim(),
                    Number = (number ?? "").Trim(),
                    Where = (where ?? "").Trim(),
                    Recipe = (recipe ?? "").Trim()
                });
            }

            // Judging needs a second pass because finding a twin requires every row to exist
            // first.
            foreach (TypedRow row in rows)
            {
                // An empty number skips every other check and gets the empty verdict as both
                // Verdict and Words.
                if (row.Number.Length == 0)
                {
                    row.Verdict = TypedEmpty;
                    row.Words = TypedEmpty;
                    continue;
                }
                // Twins match ignoring case and are searched across all rows, so both members of a
                // pair find each other: "L-101" and "l-101" are both marked doubled, each naming
                // the other's title.
                TypedRow twin = rows.FirstOrDefault(o => !ReferenceEquals(o, row) && string.Equals(o.Number, row.Number, StringComparison.OrdinalIgnoreCase));
                var notes = new List<string>();
                // Any non-null result from TypedDoubled adds this note; the returned value itself
                // is not used.
                if (TypedDoubled(row.Number) != null)
                {
                    notes.Add("its last part repeats the part before it");
                }
                // A cellChars of zero or less turns this check off; with cellChars 12, a
                // 16-character number adds "longer than its cell (16 of 12 characters)".
                if (cellChars > 0 && row.Number.Length > cellChars)
                {
                    notes.Add("longer than its cell (" + row.Number.Length.ToString() + " of " + cellChars.ToString() + " characters)");
                }
                // A twin outranks the notes for the verdict, but the notes are still appended to
                // its words below.
                if (twin != null)
                {
                    row.Verdict = TypedDouble;
                    row.Words = "same as " + twin.Title;
                }
                else
                {
                    row.Verdict = TypedOk;
                    // The tick appears only when nothing is noted; otherwise Words starts empty so
                    // the notes stand alone.
                    row.Words = notes.Count == 0 ? "✓" : "";
                }
                if (notes.Count > 0)
                {
                    // Parts are joined with " · ", giving for example "same as Planting Plan · its
                    // last part repeats the part before it".
                    row.Words = (row.Words.Length > 0 ? row.Words + " · " : "") + string.Join(" · ", notes.ToArray());
                }
            }
            return rows;
        }

        /// <summary>
        /// A null list counts as empty; 5 rows with 1 empty and 2 doubled give "5 sheets · 1 empty
        /// · 2 doubled", and zero counts are left out, so no rows give "0 sheets".
        /// </summary>
        public static string TypedSummary(IList<TypedRow> rows)
        {
            IList<TypedRow> all = rows ?? new List<TypedRow>();
            int empty = all.Count(r => r.Verdict == TypedEmpty);
            int doubled = all.Count(r => r.Verdict == TypedDouble);
            return all.Count.ToString() + (all.Count == 1 ? " sheet" : " sheets")
                + (empty > 0 ? " · " + empty.ToString() + " empty" : "")
                + (doubled > 0 ? " · " + doubled.ToString() + " doubled" : "");
        }

        /// <summary>
        /// Accepts only the ASCII digits 0 to 9; null, empty, signs, spaces and other Unicode
        /// digits all return false.
        /// </summary>
        private static bool IsDigits(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return false;
            }
            foreach (char ch in s)
            {
                if (ch < '0' || ch > '9')
                {
                    return false;
                }
            }
            return true;
        }

        // ── Which drawings and layouts belong to the set ──────────────────────
        public static bool HoldsSheets(string path)
        {
            // A blank path is never read as holding sheets.
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }
            try
            {
                // While no project is current, every drawing is treated as a sheet drawing.
                if (string.IsNullOrEmpty(Db.CurrentProjectId()))
                {
                    return true;
                }
                return DrawingRole.IsSheet(path);
            }
            catch (Exception ex)
            {
                // Any failure is logged and the drawing is read as a work drawing, which keeps its
                // layouts out of the set.
                Fault.Note("SheetSet.HoldsSheets — read as a work drawing", ex);
                return false;
            }
        }

        /// <summary>
        /// Takes a precomputed sheet-file flag so one HoldsSheets result can serve many layouts;
        /// when the flag is false, LayoutJoinsSet is not called.
        /// </summary>
        public static bool IsSheetLayout(bool sheetFile, string layout, DrawingFacts facts, string titleBlock)
        {
            return sheetFile && LayoutJoinsSet(layout, facts, titleBlock);
        }

        public static bool IsSheetLayout(string path, string layout, DrawingFacts facts, string titleBlock)
        {
            return IsSheetLayout(HoldsSheets(path), layout, facts, titleBlock);
        }

        /// <summary>
        /// True only when the sheet's path is among the listed paths and isSheetFile does not
        /// confirm it as a sheet file; a null sheet, blank path or empty list keeps the sheet.
        /// </summary>
        public static bool LeavesSet(ProjectSheet s, ICollection<string> listed, Func<string, bool> isSheetFile)
        {
            if (s == null || string.IsNullOrWhiteSpace(s.Path) || listed == null || listed.Count == 0)
            {
                return false;
            }
            if (!DrawingPath.AnySame(listed, s.Path))
            {
                return false;
            }
            bool sheetFile;
            try
            {
                // A null callback, or one that throws, counts as not a sheet file, so a listed
                // sheet then leaves the set.
                sheetFile = isSheetFile != null && isSheetFile(s.Path);
            }
            catch
            {
                sheetFile = false;
            }
            return !sheetFile;
        }

        public static List<ProjectSheet> OnlySheetFiles(List<ProjectSheet> set, ICollection<string> listed, Func<string, bool> isSheetFile)
        {
            // With nothing to filter, the same list instance comes back, including null; otherwise
            // a new list is returned and the input is left unchanged.
            if (set == null || set.Count == 0 || listed == null || listed.Count == 0)
            {
                return set;
            }
            var kept = new List<ProjectSheet>(set.Count);
            foreach (ProjectSheet s in set)
            {
                if (!LeavesSet(s, listed, isSheetFile))
                {
                    kept.Add(s);
                }
            }
            return kept;
        }

        // ── Fixed lists ───────────────────────────────────────────────────────
        public static readonly string[] SuiteCats = new string[] { "Softscape", "Hardscape", "Lighting", "Irrigation", "Details", "General" };

        public static readonly string[] SegKinds = new string[] { "text", "project", "category", "drawing", "level", "sequence", "stage", "cut", "zone", "date", "plan", "number" };

        public static readonly string[] ProjectFields = new string[] { "code", "no", "originator", "discipline", "client", "volume", "site" };

        public static readonly string[] PresetNames = new string[] { "Pinnacle · PIN-DCC-PRC-001", "25212 · Naming_Convention_00", "Client · ISO 19650", "US NCS (L-101)", "Project Code + Number", "Per drawing", "Plain number" };

        /// <summary>
        /// Each entry is a pair of a category name and its two-character code, in that order.
        /// </summary>
        public static readonly string[][] OfficeLandscapeCodes = new string[][]
        {
            new string[] { "General", "00" },
            new string[] { "Grading", "10" },
            new string[] { "Setting out", "20" },
            new string[] { "Hardscape", "30" },
            new string[] { "Softscape", "40" },
            new string[] { "Trees", "41" },
            new string[] { "Shrubs", "42" },
            new string[] { "Lighting", "50" },
            new string[] { "Furniture", "60" },
            new string[] { "Signage", "62" },
            new string[] { "Irrigation", "70" },
            new string[] { "Drainage", "72" },
            new string[] { "Fire & Life Safety", "80" },
            new string[] { "Details", "90" }
        };

        public static readonly string[] StagePresetNames = new string[] { "digits (PIN-DCC-PRC-001)", "letters (25212)" };

        /// <summary>
        /// Matches the word PART, an optional separator, then up to two letters, an optional space
        /// and one to three digits not followed by a letter or digit, ignoring case: "Part-A12"
        /// captures "A12", while "PART 1234" does not match.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex PartRx = new System.Text.RegularExpressions.Regex(
            "\\bPART\\s*[-_:·.]?\\s*([A-Z]{0,2}\\s?\\d{1,3})(?![0-9A-Z])",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        public static readonly string[] CheckNames = new string[] { "Unique", "Not Doubled", "Every Part Has a Value", "Fits the Title Block" };

        // ── Categories of the set ─────────────────────────────────────────────
        public class Cats
        {
            /// <summary>
            /// Holds the preferred category order; All replaces it with the cleaned, complete list.
            /// </summary>
            public List<string> Order = new List<string>();
            public List<string> Job = new List<string>();
            /// <summary>
            /// These lookups ignore case, so "softscape" and "Softscape" share one entry.
            /// </summary>
            public Dictionary<string, string> Codes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, bool> Cut = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> Plans = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// A stored plan name wins once trimmed; otherwise " softscape " gives "SOFTSCAPE
            /// PLAN", and a blank or null category gives an empty string.
            /// </summary>
            public string PlanName(string cat)
            {
                string name;
                if (Plans.TryGetValue(cat ?? "", out name) && !string.IsNullOrWhiteSpace(name))
                {
                    return name.Trim();
                }
                if (!string.IsNullOrWhiteSpace(cat))
                {
                    return cat.Trim().ToUpperInvariant() + " PLAN";
                }
                return "";
            }

            /// <summary>
            /// Case-insensitive membership in SuiteCats; null is never a suite.
            /// </summary>
            public bool IsSuite(string cat)
            {
                foreach (string suite in SuiteCats)
                {
                    if (string.Equals(suite, cat, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                return false;
            }

            public bool IsCut(string cat)
            {
                // General is never cut, even if the Cut map says otherwise.
                if (string.Equals((cat ?? "").Trim(), "General", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                bool cut;
                // For any other category, a stored Cut value wins over the default below.
                if (Cut.TryGetValue(cat ?? "", out cut))
                {
                    return cut;
                }
                // With no stored value, every category except Details and General defaults to
                // being cut.
                return !string.Equals(cat, "Details", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(cat, "General", StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Returns the project's own non-empty code first, then OfficeCode's answer, and
            /// finally "??", so the result is never null or empty.
            /// </summary>
            public string Code(string cat)
            {
                string code;
                if (Codes.TryGetValue(cat ?? "", out code) && !string.IsNullOrEmpty(code))
                {
                    return code;
                }
                string office = OfficeCode(cat);
                if (!string.IsNullOrEmpty(office))
                {
                    return office;
                }
                return "??";
            }

            public List<string> All()
            {
                // Deduplication ignores case, so only the first spelling of a category is kept.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var all = new List<string>();
                foreach (string cat in Order)
                {
                    if (string.IsNullOrWhiteSpace(cat))
                    {
                        continue;
                    }
                    // Order entries that are not suite, office or job categories are dropped;
                    // Job.Contains here compares case-sensitively, unlike the seen set.
                    if ((IsSuite(cat) || IsOffice(cat) || Job.Contains(cat)) && seen.Add(cat))
                    {
                        all.Add(cat);
                    }
                }
                // Office names come next, then suite names, then job names, each added only if not
                // already present, so every known category appears exactly once.
                foreach (string[] office in OfficeList())
                {
                    if (seen.Add(office[0]))
                    {
                        all.Add(office[0]);
                    }
                }
                foreach (string suite in SuiteCats)
                {
                    if (seen.Add(suite))
                    {
                        all.Add(suite);
                    }
                }
                foreach (string job in Job)
                {
                    if (!string.IsNullOrWhiteSpace(job) && seen.Add(job))
                    {
                        all.Add(job);
                    }
                }
                // Storing the result back into Order makes the cleaned order persist for later
                // calls.
                Order = all;
                return all;
            }
        }

        // ── Key plan settings ─────────────────────────────────────────────────
        public class KeyPlan
        {
            public bool Saved;
            public double Angle;
            public bool ZonesOn;
            public double OriginX;
            public double OriginY;
            public double UcsAngle;
            public bool Drawn;
            public string Mode = "grid";
            public int Cols = 6;
            public int Rows = 4;
            public double Overlap = 10d;
            public string Paper = "A1";
            public string TitleBlock = "Office A1 landscape";
            public double FrameW = 760d;
            public double FrameH = 520d;
            public double Scale = 200d;
            public List<int> ZoneEnds = new List<int>();
            public List<double[]> Path = new List<double[]>();
            public List<int[]> Extra = new List<int[]>();
            public List<int[]> Gone = new List<int[]>();
            public List<double[]> Site = new List<double[]>();
            public List<double[]> Pic = new List<double[]>();
            public string SiteFrom = "";
            public List<int[]> FitGone = new List<int[]>();

            public double Ovf
            {
                // Overlap is a percentage clamped to 0..90 and turned into the fraction of a frame
                // that is not overlapped: 10 gives 0.9, 120 gives 0.1, and -5 gives 1.
                get { return 1d - Math.Max(0d, Math.Min(90d, Overlap)) / 100d; }
            }

            public double Fw
            {
                // Frame size times scale; the defaults give 760 × 200 = 152000.
                get { return FrameW * Scale; }
            }

            public double Fh
            {
                // With the defaults this is 520 × 200 = 104000.
                get { return FrameH * Scale; }
            }
        }

        public class Frame
        {
            public int I;
            public double Cx;
            public double Cy;
            public double W;
            public double H;
            public double A;
            public int[] Cell;
            public string Label = "";
            public double T = -1d;

            public string Key
            {
                // Recomputed from Cell through CellKey on every read, so it follows any change to
                // Cell.
                get { return CellKey(Cell); }
            }
        }

        public class Leg
        {
            public int A;
            public int B;
            public double T0;
            public double T1;
            public int K0;
            public int N;
        }

        public class Road
        {
            public List<double[]> Segs;
            public List<double[]> Pts;
            public List<Leg> Legs;
            public List<double[]> Walk;
        }

        // ── Naming convention ─────────────────────────────────────────────────
        public class Seg
        {
            public bool Opt;
            public string K = "text";
            public string V = "";
            public string F = "code";
            public string Scope = "set";
            public int Pad = 3;
            public string Per = "plan";
            public string From = "";
        }

        public class Naming
        {
            public bool Saved;
            public bool ByHand;
            public List<Seg> Title = new List<Seg>();
            public List<Seg> Words = new List<Seg>();
            public List<Seg> Match = new List<Seg>();
            public double MatchMm = 2.5;
            public bool MineOut = true;
            public Dictionary<string, string> Fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> DwgCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public string LevelDefault = "00";
            public string RevStyle = "stage+letter";
            public string Letters = "own";
            public string RevTab = "A";
            /// <summary>
            /// Unlike the other maps here, Kept and Typed compare keys exactly, so keys differing
            /// only in case are separate entries.
            /// </summary>
            public Dictionary<string, string> Kept = new Dictionary<string, string>(StringComparer.Ordinal);
            public Dictionary<string, string> Typed = new Dictionary<string, string>(StringComparer.Ordinal);
            public Dictionary<string, string> StageCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public string IssuePattern = "";
            public string IssueFirstCon = "numbers";
            public Dictionary<string, string> IssueStatus = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public string IssueCode = "";
        }

        public class Ctx
        {
            public Project P;
            public Cats Cats;
            public KeyPlan Kp;
            public Naming Nm;
            public List<ProjectSheet> Sheets;
            public Dictionary<string, string> DwgCat;
            public string Stage;
            public bool Serials;
            public Dictionary<string, List<string>> WorkByCat;
        }

        // ── Results ───────────────────────────────────────────────────────────
        public sealed class SinceLine
        {
            public bool Changed;
            public bool Never;
            public string Head = "";
            public string Why = "";
        }

        public sealed class FitResult
        {
            public string Refused;
            public int Laid;
            public int Kept;
            /// <summary>
            /// The list reference cannot be replaced, but callers add dropped items to it.
            /// </summary>
            public readonly List<string> Dropped = new List<string>();
        }

        public sealed class Rematch
        {
            public ProjectSheet S;
            public int Cut;
            public string Label = "";
        }

        public sealed class Seam
        {
            public int A;
            public int B;
            public double X1;
            public double Y1;
            public double X2;
            public double Y2;

            public double Mx
            {
                // The midpoint of the seam: X1 0 and X2 10 give 5.
                get { return (X1 + X2) / 2d; }
            }

            public double My
            {
                get { return (Y1 + Y2) / 2d; }
            }
        }

        public sealed class NumberCheck
        {
            public string Key = "";
            public string Name = "";
            /// <summary>
            /// Starts as passing, and a check must set it to false explicitly.
            /// </summary>
            public bool Ok = true;
            public string Line = "";
            public string Act = "";
            public string To = "codes";
            public readonly List<ProjectSheet> Sheets = new List<ProjectSheet>();
        }

        public sealed class PartChoice
        {
            public Seg Seg;
            public string Name = "";
            public string Prints = "";
        }

        public sealed class OfficeStd
        {
            public string Name = "Office Standard";
            public string Saved = "";
            public Naming Nm = new Naming();
            public readonly List<string[]> Cats = new List<string[]>();
        }

        public sealed class Settled
        {
            public bool Converted;
            public readonly List<ProjectSheet> Changed = new List<ProjectSheet>();
            public readonly List<ProjectSheet> IssuedFollowed = new List<ProjectSheet>();
        }

        public sealed class NumberAsk
        {
            public string Refused;
            public bool NeedsAsk;
            public string From;
            public string To;
            public string Title;
            public string Body;
            public string Note;
            public string Go;
        }

        public sealed class Renumbered
        {
            public string Id;
            public string From;
            public string To;
            public string Rev;
            public string Date;
        }

        public sealed class TypedRow
        {
            public ProjectSheet Sheet;
            public string Title = "";
            public string Number = "";
            /// <summary>
            /// These defaults are overwritten: TypedRows sets Verdict and Words on every row it
            /// returns.
            /// </summary>
            public string Verdict = "ok";
            public string Words = "✓";
            public string Where = "";
            public string Recipe = "";
        }

        public struct Neighbours
        {
            public int Up;
            public int Down;
            public int Left;
            public int Right;
        }
    }
}
