using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LandscapeSuite.Data;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace LandscapeSuite.Core.TitleBlocks
{
    /// <summary>
    /// Title Block Follows — a series carries one title block, the drawings are many.
    /// A change to the title block reaches every sheet of the project set, now where the
    /// drawing is open here and later where it is not.
    /// </summary>
    public static class TbFollow
    {
        public const string Producer = "tbfollow";
        public const string DoorPrefix = "tbfollow:";
        public const string UpdateDoor = DoorPrefix + "update";
        public const string RuleName = "Sheets Follow Their Title Block";
        public const string ActWord = "Bring Them Up to Date";

        public const string Open = "open";
        public const string ReadOnly = "readonly";
        public const string Held = "held";
        public const string Closed = "closed";
        public const string Missing = "missing";

        /// <summary>
        /// The list the suite left behind it when it could not finish everywhere (this key).
        /// The drawings it names are the "sheets whose updates still have not landed" —
        /// written down precisely because written down in the one place they were all
        /// decided, not gathered afterwards from a record that never saw them.
        /// </summary>
        public const string WaitKey = "pj_tbfollow_wait";

        /// <summary>
        /// True while the suite itself is saving a drawing — the reaction to a drawing
        /// being saved is the watchdog recording a NEW revision, and the suite recording
        /// itself would record every project save as the engineers' saving something.
        /// Set and cleared in one line around the one Save the update makes.
        /// </summary>
        public static bool Writing;

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>What a probe reports about one drawing — read-only, windowless.</summary>
        public sealed class Probe
        {
            public string State = Closed;
            public string Holder = "";

            /// <summary>The suite's tab names in it, null where not answered.</summary>
            public List<string> Carrying;
        }

        /// <summary>One drawing's share of the series — which sheet is where.</summary>
        public sealed class Dwg
        {
            public string Path = "";
            public string Name { get { try { return System.IO.Path.GetFileNameWithoutExtension(Path ?? "") ?? ""; } catch { return Path ?? ""; } } }

            /// <summary>The sheets that wear the suite's title block in it.</summary>
            public List<string> Sheets = new List<string>();
            public int Count { get { return Sheets.Count; } }

            public string State = Closed;
            public string Holder = "";

            /// <summary>Why it was not written, where that is known.</summary>
            public string Why = "";
        }

        /// <summary>The whole sweep: every drawing and the sheets it holds.</summary>
        public sealed class Plan
        {
            public List<Dwg> Drawings = new List<Dwg>();

            /// <summary>The sheets of every drawing that is not missing.</summary>
            public int Sheets
            {
                get { return Drawings.Where(d => d.State != Missing).Sum(d => d.Count); }
            }

            public List<string> OpenPaths()
            {
                return Drawings.Where(d => d.State == Open)
                    .Select(d => d.Path).ToList();
            }
        }

        /// <summary>The paper's name, or its size in whole units where it has none.</summary>
        public static string PaperWords(TbTemplate t, double pw, double ph)
        {
            // Where the caller has no measured size (zero, negative or NaN), the template's named
            // paper stands in. A null template then leaves the numbers as given.
            if (!(pw > 0) || !(ph > 0))
                if (t != null) TbTemplate.PaperSize(t.Paper, out pw, out ph);
            string name = TbTemplate.PaperOf(pw, ph) ?? "";
            if (name.Length > 0) return name;
            // A paper with no name falls back to whole units, e.g. 841.4 × 593.6 reads "841 ×
            // 594". Math.Round rounds halves to even, so 420.5 gives 420.
            return Math.Round(pw).ToString() + " × " + Math.Round(ph).ToString();
        }

        /// <summary>The block definition's name: template, paper and a hash of what shaped it.</summary>
        public static string BlockName(TbTemplate t, string paper, int parts, out string sig)
        {
            // The signature folds in the template's shape, the paper, the part count and the font.
            // A change to any of them gives a new hash and so a new block name, and a sheet on the
            // old name no longer Wears the new one.
            sig = Hash((t == null ? "" : t.Signature()) + "|" + paper + "|" + parts.ToString(Inv)
                + "|" + (t == null ? "" : t.Font));
            // The spaces are stripped from the paper so the name keeps exactly three separators,
            // e.g. "LS-TB Office A1 1a2b3c4d".
            return "LS-TB " + Clean(t == null ? null : t.Name) + " " + (paper ?? "").Replace(" ", "") + " " + sig;
        }

        /// <summary>A name safe for a block: letters, digits, space, '-' and '_', at most 60.</summary>
        public static string Clean(string s)
        {
            StringBuilder sb = new StringBuilder();
            // A null name becomes "Title Block". Every character outside the allowed set turns
            // into '_' rather than being dropped, so two different names stay distinct where they
            // can.
            foreach (char ch in (s ?? "Title Block").Trim())
                sb.Append(char.IsLetterOrDigit(ch) || ch == ' ' || ch == '-' || ch == '_' ? ch : '_');
            string name = sb.ToString().Trim();
            // The 60-character cut comes after the trim, so a name cut at a space may end in one.
            if (name.Length > 60) name = name.Substring(0, 60);
            return name.Length == 0 ? "Title Block" : name;
        }

        /// <summary>FNV-1a over the text, eight hex digits.</summary>
        public static string Hash(string s)
        {
            // This is the standard 32-bit FNV offset basis and prime. The uint arithmetic wraps on
            // overflow, which the hash relies on, so the code must not be placed in a checked
            // context.
            uint h = 2166136261u;
            foreach (char ch in s ?? "")
            {
                // Each UTF-16 char is folded in whole rather than byte by byte, so the value
                // differs from byte-wise FNV-1a on non-ASCII text.
                h ^= ch;
                h *= 16777619u;
            }
            return h.ToString("x8", Inv);
        }

        /// <summary>True where the sheet's block is the one in force now.</summary>
        public static bool Wears(string blockOnSheet, string blockNow)
        {
            return string.Equals((blockOnSheet ?? "").Trim(), (blockNow ?? "").Trim(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The sweep, prepared. The register calls it ONCE and threads the result through
        /// everything else, because the sweep probes every drawing the project knows to
        /// read its tables — worth doing once a pass, not once per card re-check. Every
        /// drawing the series is written on is swept; a drawing that does not carry a
        /// sheet's tab holds nothing for it and nothing is filled.
        /// </summary>
        public static Plan For(IEnumerable<ProjectSheet> sheets,
            Func<string, Probe> probe)
        {
            Plan plan = new Plan();
            List<KeyValuePair<string, Probe>> seen = new List<KeyValuePair<string, Probe>>();

            // A null sheet list gives an empty plan. Sheets with no path are skipped and never
            // reach a drawing.
            foreach (ProjectSheet s in (sheets ?? new ProjectSheet[0]))
            {
                if (s == null || string.IsNullOrEmpty(s.Path)) continue;

                Probe pr = null;
                // The probe result is cached per drawing, compared by DrawingPath.Same, so a
                // drawing named by several sheets is probed only once.
                foreach (KeyValuePair<string, Probe> k in seen)
                    if (DrawingPath.Same(k.Key, s.Path)) { pr = k.Value; break; }

                if (pr == null)
                {
                    // A probe that throws or returns null is treated as a closed drawing. Its
                    // Carrying stays null, so no sheet is filtered out.
                    try { pr = probe == null ? null : probe(s.Path); }
                    catch { pr = null; }
                    if (pr == null) pr = new Probe { State = Closed };
                    seen.Add(new KeyValuePair<string, Probe>(s.Path, pr));
                }

                string lay = (s.Layout ?? "").Trim();
                // Carrying null means "not answered" and keeps the sheet. An answered list drops
                // any sheet whose tab is absent, and a drawing whose every sheet is dropped never
                // enters the plan.
                if (pr.Carrying != null && !pr.Carrying.Any(c => string.Equals(
                        (c ?? "").Trim(), lay, StringComparison.OrdinalIgnoreCase)))
                    continue;

                Dwg d = plan.Drawings.FirstOrDefault(x => DrawingPath.Same(x.Path, s.Path));
                if (d == null)
                {
                    d = new Dwg { Path = s.Path, State = pr.State ?? Closed,
                        Holder = pr.Holder ?? "" };
                    plan.Drawings.Add(d);
                }
                // An empty layout still creates the drawing but adds no sheet, so its Count can be
                // zero. Duplicate tabs are counted once, ignoring case.
                if (lay.Length > 0 && !d.Sheets.Contains(lay, StringComparer.OrdinalIgnoreCase))
                    d.Sheets.Add(lay);
            }
            return plan;
        }

        static bool Written(Dwg d, IDictionary<string, int> done)
        {
            // Only an open drawing can have been written this pass. The done map holds a count of
            // -1 for a failure and is matched by path, not by key equality.
            if (d == null || d.State != Open || done == null) return false;
            foreach (KeyValuePair<string, int> k in done)
                if (DrawingPath.Same(k.Key, d.Path)) return k.Value >= 0; // -1 = failed
            return false;                                                 // not saved: none wrote
        }

        /// <summary>The drawings whose sheets are still not updated.</summary>
        public static List<Dwg> StillOld(Plan plan, IDictionary<string, int> done)
        {
            List<Dwg> old = new List<Dwg>();
            if (plan == null) return old;
            foreach (Dwg d in plan.Drawings)
            {
                if (d.State == Missing || d.Count == 0) continue;
                // A null done map means the update has not run yet, so every open drawing is
                // treated as about to be written. This matches Tail's "being brought up to date"
                // wording.
                if (d.State == Open && (done == null || Written(d, done))) continue;
                old.Add(d);
            }
            return old;
        }

        /// <summary>
        /// What a rule's summary and outcome say — read-only, it opens nothing and saves
        /// nothing, which is why the summary may run on the board's thread. Left in one
        /// piece on purpose: the summary and the ledger sentence could disagree if they
        /// were two walks of the series.
        /// </summary>
        public static string Reaches(Plan plan, IDictionary<string, int> done, bool asks)
        {
            return "Saved · " + Tail(plan, done, asks);
        }

        /// <summary>Reaches's sentence, without its opening word (the row adds its own).</summary>
        public static string Tail(Plan plan, IDictionary<string, int> done, bool asks)
        {
            // The total leaves out missing drawings, but their names are still listed below as
            // reasons.
            int total = plan == null ? 0 : plan.Sheets;
            List<Dwg> missing = plan == null ? new List<Dwg>()
                : plan.Drawings.Where(d => d.State == Missing && d.Count > 0).ToList();
            // When nothing is reachable, the sentence points to putting a title block on instead
            // of reporting zero sheets.
            if (total == 0)
                return "no sheet wears the suite's title block yet: Health ▸ Put the Office A0 On"
                    + (missing.Count > 0 ? " · " + string.Join("; ",
                        missing.Select(d => d.Name + " is missing").ToArray()) : "");

            int wrote = 0, left = 0;
            List<string> why = new List<string>();
            foreach (Dwg d in plan.Drawings)
            {
                if (d.Count == 0) continue;
                switch (d.State)
                {
                    case Open:
                        if (done == null || Written(d, done)) wrote += d.Count;
                        else { left += d.Count;
                            why.Add(d.Name + (string.IsNullOrEmpty(d.Why)
                                ? " was not written" : ": " + d.Why)); }
                        break;
                    case Held:
                        left += d.Count;
                        why.Add(d.Name + " is open on another seat"
                            + (string.IsNullOrEmpty(d.Holder) ? "" : " (" + d.Holder + ")"));
                        break;
                    case ReadOnly:
                        left += d.Count;
                        why.Add(d.Name + " is open read-only here");
                        // A missing drawing adds a reason but no count, so it takes part in
                        // neither the written nor the left figure.
                        break;
                    case Missing:
                        why.Add(d.Name + " is missing");
                        break;
                    // Closed drawings, and any unknown state, take the update on their next open
                    // and give no reason.
                    default:
                        left += d.Count;
                        break;
                }
            }

            List<string> parts = new List<string>();
            if (wrote > 0)
                parts.Add(done == null
                    ? "the " + N(wrote) + " open now being brought up to date (one Ctrl+Z per drawing)"
                    : N(wrote) + " open now updated (one Ctrl+Z per drawing)");
            if (left > 0)
                parts.Add(N(left) + (left == 1 ? " takes it when it opens" : " take it when they open")
                    + " (" + RuleName + " · " + (asks ? "Ask First" : "Automatic") + ")");

            string line = "reaches " + N(total) + (total == 1 ? " sheet" : " sheets")
                + ": " + string.Join(", ", parts.ToArray());
            if (why.Count > 0) line += " · not written now: " + string.Join("; ", why.ToArray());
            return line;
        }

        /// <summary>What a note says after a drawing's name — the reason it gives, or empty.</summary>
        public static string WhyFromNote(string drawingName, string note)
        {
            if (string.IsNullOrEmpty(drawingName) || string.IsNullOrEmpty(note)) return "";
            string text = note.Trim();
            int at = text.IndexOf(drawingName, StringComparison.OrdinalIgnoreCase);
            if (at < 0) return "";
            string rest = text.Substring(at + drawingName.Length);
            // A note may name the file with its extension. Without this cut, the reason would
            // begin with ".dwg".
            if (rest.StartsWith(".dwg", StringComparison.OrdinalIgnoreCase)) rest = rest.Substring(4);
            // The dashes and colons that separate the name from the reason are removed, e.g.
            // "A-101.dwg — locked" gives "locked".
            return rest.TrimStart(' ', '—', '-', ':').Trim();
        }

        static string N(int n) { return n.ToString(CultureInfo.InvariantCulture); }

        // ── what stays behind when the suite finishes by asking ────────────

        /// <summary>
        /// The sheets whose updates had to wait — one per line: the time, then the drawing
        /// and the layouts it holds. The suite reports that it waited; this records
        /// WHICH sheets did, because it also reports as done and the two must never be
        /// the same sentence.
        /// </summary>
        public static string WaitText(IEnumerable<Dwg> still, DateTime at)
        {
            StringBuilder sb = new StringBuilder();
            // The first line is the instant, to the minute only, so seconds are lost on a round
            // trip.
            sb.Append(at.ToString("yyyy-MM-dd HH:mm", Inv));
            foreach (Dwg d in still ?? new Dwg[0])
            {
                if (d == null || string.IsNullOrEmpty(d.Path) || d.Count == 0) continue;
                // Tabs, newlines and '|' separate the fields on parsing, so they are flattened
                // here. A layout name containing '|' therefore comes back with '/'.
                sb.Append('\n').Append(d.Path.Replace('\t', ' ').Replace('\n', ' '))
                  .Append('\t').Append(string.Join("|", d.Sheets
                      .Select(x => (x ?? "").Replace('|', '/').Replace('\t', ' ').Replace('\n', ' '))
                      .ToArray()));
            }
            return sb.ToString();
        }

        /// <summary>WaitText back to its sweep; the instant the text carries with it.</summary>
        public static List<Dwg> ParseWait(string raw, out DateTime at)
        {
            at = default(DateTime);
            List<Dwg> list = new List<Dwg>();
            if (string.IsNullOrEmpty(raw)) return list;
            string[] lines = raw.Split('\n');
            // A bad or missing timestamp leaves the instant at default but still parses the
            // drawings.
            DateTime.TryParseExact(lines[0].Trim(), "yyyy-MM-dd HH:mm", Inv,
                DateTimeStyles.None, out at);
            for (int i = 1; i < lines.Length; i++)
            {
                string[] f = lines[i].Split('\t');
                // Rows with no path or no tab field are skipped. Drawings come back with state
                // Closed and no holder.
                if (f.Length < 2 || f[0].Trim().Length == 0) continue;
                Dwg d = new Dwg { Path = f[0].Trim() };
                foreach (string s in f[1].Split('|'))
                    if (s.Trim().Length > 0) d.Sheets.Add(s.Trim());
                if (d.Count > 0) list.Add(d);
            }
            return list;
        }

        /// <summary>
        /// Keep what is still waiting; clear the slip when nothing is. The register's own
        /// figure — the wait outlives the pass that left it, and a register that reads
        /// zero waiting while a sheet is still left behind is the worst thing a report
        /// can be.
        /// </summary>
        public static void KeepWaiting(IEnumerable<Dwg> still, DateTime at)
        {
            try
            {
                List<Dwg> left = (still ?? new Dwg[0])
                    .Where(d => d != null && d.Count > 0).ToList();
                // Dropping the setting, instead of writing an empty list, makes Waiting read
                // nothing at all.
                if (left.Count == 0) Db.DropSetting(WaitKey);
                else Db.SetSetting(WaitKey, WaitText(left, at));
            }
            catch (Exception e)
            {
                // Failures are only noted and never thrown, so a database fault cannot break the
                // save that triggered this.
                Fault.Note("TbFollow.KeepWaiting", e);
            }
        }

        /// <summary>What the last pass left behind — the card's maths wears it.</summary>
        public static List<Dwg> Waiting(out DateTime at)
        {
            at = default(DateTime);
            try { return ParseWait(Db.GetSetting(WaitKey), out at); }
            catch (Exception e)
            {
                Fault.Note("TbFollow.Waiting", e);
                return new List<Dwg>();
            }
        }

        /// <summary>
        /// Strike one drawing off the wait — a sheet that was left behind and is written
        /// later, by hand or by the next pass, is not still waiting (and the figure would
        /// never come down otherwise).
        /// </summary>
        public static void Drop(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                DateTime at;
                string raw = Db.GetSetting(WaitKey);
                if (string.IsNullOrEmpty(raw)) return;
                List<Dwg> list = ParseWait(raw, out at);
                // When nothing matched, nothing is rewritten, so an unrelated save leaves the
                // stored text and its instant untouched.
                if (list.RemoveAll(d => DrawingPath.Same(d.Path, path)) == 0) return;
                // The original instant is kept, because the wait began when the pass left it, not
                // now.
                if (list.Count == 0) Db.DropSetting(WaitKey);
                else Db.SetSetting(WaitKey, WaitText(list, at));
            }
            catch (Exception e)
            {
                Fault.Note("TbFollow.Drop", e);
            }
        }

        // ── what a saved drawing answers ───────────────────────────────────

        /// <summary>True where this sheet is among those still wearing the old title block.</summary>
        public static bool OnOld(IEnumerable<Dwg> old, string path, string layout)
        {
            if (old == null || string.IsNullOrEmpty(path)) return false;
            foreach (Dwg d in old)
            {
                if (d == null || !DrawingPath.Same(d.Path, path)) continue;
                if (d.Sheets.Any(s => string.Equals((s ?? "").Trim(),
                    (layout ?? "").Trim(), StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
            return false;
        }

        /// <summary>The sheets of a set that wear the old title block — the reaction's test.</summary>
        public static int CountOn(IEnumerable<Dwg> old, IEnumerable<ProjectSheet> set)
        {
            if (old == null || set == null) return 0;
            return set.Count(s => s != null && OnOld(old, s.Path, s.Layout));
        }

        /// <summary>
        /// The line the Resolution carries on a stale drawing — drawing-named for a plan,
        /// the register talks about the SERIES separately and must not repeat this line per
        /// drawing. Built here, not at its one caller, because a sentence with a door
        /// attached must keep its sentence and its door together wherever it travels.
        /// </summary>
        public static SheetLine Line(string path, bool open, bool asks, DateTime savedAt)
        {
            string drawing;
            try { drawing = Path.GetFileNameWithoutExtension(path ?? "") ?? ""; }
            catch { drawing = path ?? ""; }

            SheetLine l = new SheetLine();
            l.Text = "Wears the title block before its last Save" + (savedAt == default(DateTime)
                ? "" : " (saved " + savedAt.ToString("d MMM HH:mm", Inv) + ")");
            l.Where = "on its own paper";
            l.Word = open ? ActWord : HealthPlan.OpenWord(ActWord);
            // The door carries the path and then the update command. A path containing '|' would
            // blur the two.
            l.Door = "dopenthen:" + path + "|" + UpdateDoor;
            l.Tip = (open ? "" : "Opens " + drawing + " in front of you first — a closed drawing is never written. ")
                + "The saved title block on every sheet of " + drawing + ": empty and wrong cells filled "
                + "from their sources, cells typed by hand kept and named, one Ctrl+Z (LSTBUPDATE). On "
                + "the board: " + RuleName + ", " + (asks ? "Ask First" : "Automatic") + ".";
            return l;
        }

        /// <summary>A motion line at the head of every title-block card.</summary>
        public sealed class SheetLine
        {
            public string Text = "", Where = "", Word = "", Door = "", Tip = "";
        }
    }
}
