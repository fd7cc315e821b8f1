/*
 * Judges each coordinate tag against its point and turns one drawing's judgements into health
 * rows. JudgeOwn picks a tag's system and number format. JudgeOne then formats the numbers the
 * position prints and asks CoordStamp for a verdict and a reason. The judged tags, the coordinates
 * note and the drawing's reading system are gathered in a CoordReading. RowsFor reads that
 * collection and emits up to six rows: out of date, pointing at nothing, printing another system,
 * copied, without a stamp, and disagreeing with the project. Each row carries door strings that
 * name its action and the handles it applies to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core;
namespace LandscapeSuite.Core.SetOut
{
    /// <summary>
    /// One tag's judgement: the position it was judged at, the lines that position prints, and the
    /// verdict with its reason.
    /// </summary>
    public sealed class CoordJudged
    {
        public string Handle;
        public CoordStampData Stamp;
        public double X, Y, Z;
        public CoordVerdict Verdict;
        public string East, North, Why;
        /// <summary>
        /// Both Moved and Reads make a tag stale, and stale tags are the ones the out-of-date row
        /// in RowsFor offers to update.
        /// </summary>
        public bool Stale { get { return Verdict == CoordVerdict.Moved || Verdict == CoordVerdict.Reads; } }
        /// <summary>Which system the tag's numbers were judged in.</summary>
        public string SysUsed = "W";
    }
    /// <summary>
    /// Holds what was learned about one drawing's tags. Stampless lists the handles of tags that
    /// look like coordinate tags but carry no stamp.
    /// </summary>
    public sealed class CoordReading
    {
        public readonly List<CoordJudged> Tags = new List<CoordJudged>();
        public double MmPerU = 1000;
        public string NoteWas, NoteNow;
        /// <summary>The drawing's own reading system, and the system (a sys code, or null) for which
        /// the drawing's system row was kept.</summary>
        public CoordSystem DrawingSys;
        /// <summary>
        /// SystemKept compares this code with DrawingSys.Encode(). A keep decision therefore hides
        /// the system row only while the drawing reads that exact encoding.
        /// </summary>
        public string SysKept;
        public readonly List<string> Stampless = new List<string>();
        /// <summary>
        /// Both note texts must be present, so a missing one never counts as stale.
        /// </summary>
        public bool NoteStale { get { return NoteWas != null && NoteNow != null && !string.Equals(NoteWas, NoteNow, StringComparison.Ordinal); } }
    }
    public static class CoordRows
    {
        public const string Producer = "coord";
        /// <summary>
        /// Starts from the stamp's recorded position, or the given one when there is no stamp, and
        /// switches to the given position when the point was found. The verdict compares that
        /// position and its printed lines with the stamp, within a tolerance set by the decimals.
        /// </summary>
        public static CoordJudged JudgeOne(string handle, CoordStampData d, bool found, double x, double y, double z,
            CoordSystem sys, string prefix, int decimals, double mmPerU)
        {
            var j = new CoordJudged { Handle = handle, Stamp = d, X = d != null ? d.X : x, Y = d != null ? d.Y : y, Z = d != null ? d.Z : z };
            if (found) { j.X = x; j.Y = y; j.Z = z; }
            string e2, n2; CoordFormat.Lines(sys, j.X, j.Y, prefix, decimals, out e2, out n2);
            j.East = e2; j.North = n2;
            j.Verdict = CoordStamp.Judge(d, found, j.X, j.Y, e2, n2, CoordStamp.Tolerance(decimals));
            j.Why = CoordStamp.Why(j.Verdict, d, j.X, j.Y, e2, n2, mmPerU);
            return j;
        }
        /// <summary>Judges a tag in the given system, else the one its stamp names, else world, and in
        /// the stamp's own format, falling back to the project's where the stamp has none. A tag that
        /// only reads differently but whose stamped numbers still print the same in that system is fresh.</summary>
        public static CoordJudged JudgeOwn(string handle, CoordStampData d, bool found, double x, double y, double z,
            CoordSystem own, string fallbackPrefix, int fallbackDecimals, double mmPerU)
        {
            // An explicit system wins over the stamp's own, and a missing or unreadable stamp
            // system falls back to world.
            CoordSystem sys = own ?? CoordSystem.Parse(d != null ? d.Sys : null) ?? CoordSystem.World();
            string pfx; int dec; CoordStamp.OwnFormat(d, fallbackPrefix, fallbackDecimals, out pfx, out dec);
            CoordJudged j = JudgeOne(handle, d, found, x, y, z, sys, pfx, dec, mmPerU);
            j.SysUsed = sys.Encode();
            // When the reading changed but the stamped position still prints exactly the stamped
            // lines, the tag keeps its stamped text and becomes fresh with an empty reason.
            if (j.Verdict == CoordVerdict.Reads && d != null)
            {
                string e2, n2; CoordFormat.Lines(sys, d.X, d.Y, pfx, dec, out e2, out n2);
                bool sameE = string.Equals(e2, d.East ?? "", StringComparison.Ordinal), sameN = string.Equals(n2, d.North ?? "", StringComparison.Ordinal);
                if (sameE && sameN) { j.Verdict = CoordVerdict.Fresh; j.Why = ""; j.East = d.East; j.North = d.North; }
            }
            return j;
        }
        /// <summary>Same reading system? UCSes compare by name; everything else by its stored encoding.</summary>
        public static bool SameSystem(CoordSystem a, CoordSystem b)
        {
            // Two nulls are equal, and one null never equals a system.
            if (a == null || b == null) return a == b;
            if (a.Kind != b.Kind) return false;
            // UCS names compare ignoring case, and a missing name is treated as empty.
            if (a.Kind == ReadsIn.Ucs) return string.Equals(a.UcsName ?? "", b.UcsName ?? "", StringComparison.OrdinalIgnoreCase);
            return string.Equals(a.Encode(), b.Encode(), StringComparison.Ordinal);
        }
        /// <summary>Tags that print in a different system from the one the drawing now reads
        /// (tags pointing at nothing are left out).</summary>
        public static List<CoordJudged> OtherSystem(CoordReading r)
        {
            var others = new List<CoordJudged>();
            // Without a known drawing system there is nothing to compare, so the list is empty.
            if (r == null || r.DrawingSys == null) return others;
            foreach (CoordJudged j in r.Tags)
            {
                // Gone tags are left out here because the pointing-at-nothing row already covers
                // them.
                if (j.Verdict == CoordVerdict.Gone) continue;
                // As in JudgeOwn, a stamp without a readable system counts as world.
                CoordSystem ts = CoordSystem.Parse(j.Stamp != null ? j.Stamp.Sys : null) ?? CoordSystem.World();
                if (!SameSystem(ts, r.DrawingSys)) others.Add(j);
            }
            return others;
        }
        /// <summary>Whether the system row was kept for the system the drawing reads now.</summary>
        public static bool SystemKept(CoordReading r)
        {
            return r != null && r.DrawingSys != null && !string.IsNullOrEmpty(r.SysKept)
                && string.Equals(r.SysKept, r.DrawingSys.Encode(), StringComparison.Ordinal);
        }
        /// <summary>What the tags print, named with the systems' own words in order of first use:
        /// one system alone, or each with its count, joined by “and”.</summary>
        public static string TheirSystems(IList<CoordJudged> tags)
        {
            // Tags are counted per system's words in first-seen order. For words A, B, A the
            // result is A with a count of 2, then "and", then B with 1; an empty list gives an
            // empty string.
            var order = new List<string>(); var count = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (CoordJudged j in tags)
            {
                string w = (CoordSystem.Parse(j.Stamp != null ? j.Stamp.Sys : null) ?? CoordSystem.World()).Words();
                if (!count.ContainsKey(w)) { order.Add(w); count[w] = 0; }
                count[w]++;
            }
            if (order.Count == 1) return order[0];
            return string.Join(" and ", order.Select(w => w + " (" + CoordFormat.Count(count[w]) + ")").ToArray());
        }
        /// <summary>A tag's numbers in another system, in the tag's own format.</summary>
        public static void LinesIn(CoordSystem to, CoordStampData d, string projectPrefix, int projectDecimals, out string east, out string north)
        {
            string pfx; int dec;
            CoordStamp.OwnFormat(d, projectPrefix, projectDecimals, out pfx, out dec);
            // With no stamp, the position 0, 0 is printed.
            CoordFormat.Lines(to, d != null ? d.X : 0, d != null ? d.Y : 0, pfx, dec, out east, out north);
        }
        public static string SystemHead(CoordSystem now, int n, string theirs)
        {
            return "The drawing now reads " + (now ?? CoordSystem.World()).Words() + "; " + CoordFormat.Count(n)
                + " coordinate tag" + (n == 1 ? " prints " : "s print ") + theirs;
        }
        /// <summary>
        /// Rows are built in a fixed order. In each row the detail lines stop after 200 tags, while
        /// Times keeps the full count.
        /// </summary>
        public static List<Problem> RowsFor(CoordReading r, string path, string cgeocs, string projectRow)
        {
            var rows = new List<Problem>();
            if (r == null) return rows;
            var stale = r.Tags.Where(j => j.Stale).ToList();
            var gone = r.Tags.Where(j => j.Verdict == CoordVerdict.Gone).ToList();
            // The row appears when tags are stale or when only the note changed. In the second
            // case n is 0 and the reason quotes the note's old and new text.
            if (stale.Count > 0 || r.NoteStale)
            {
                int n = stale.Count > 0 ? stale.Count : 0;
                string why = stale.Count > 0 ? stale[0].Why : "the coordinates note says “" + r.NoteWas + "”; it now reads “" + r.NoteNow + "”.";
                var row = Row("outofdate", Severity.Decide, CoordStamp.OutOfDateHead(n) + " — " + why
                    + " Update rewrites both lines and moves the arrow onto the point (one Ctrl+Z).",
                    "Coordinate Tags", "Out of Date", path, "Update", "coord:update");
                row.Go = "show ▸"; row.Door = "coord:show:outofdate";
                row.Times = n;
                // Each line offers Update or Keep As Is for its own handle. A changed note adds
                // one more line that uses the same door as the row's own Update.
                row.Lines = stale.Take(200).Select(j => new ProblemLine { Text = j.Stamp.East + " · " + j.Stamp.North, Detail = j.Why,
                    Word = "Update", Door = "coord:update:" + j.Handle, Tip = "one Ctrl+Z",
                    Word2 = "Keep As Is", Door2 = "coord:keep:" + j.Handle, Tip2 = "the tag keeps its numbers; Health speaks again if the point moves on" }).ToList();
                if (r.NoteStale) row.Lines.Add(new ProblemLine { Text = "The coordinates note", Detail = "it says “" + r.NoteWas + "”; it now reads “" + r.NoteNow + "”.", Word = "Update", Door = "coord:update", Tip = "one Ctrl+Z" });
                rows.Add(row);
            }
            if (gone.Count > 0)
            {
                var row = Row("gone", Severity.Decide, CoordStamp.GoneHead(gone.Count) + " — their points were erased; the tags stay where they are until you remove them.",
                    "Coordinate Tags", "Pointing at Nothing", path, "Remove Them", "coord:remove");
                row.Go = "show ▸"; row.Door = "coord:show:gone";
                row.Times = gone.Count;
                row.Lines = gone.Take(200).Select(j => new ProblemLine { Text = j.Stamp.East + " · " + j.Stamp.North, Detail = j.Why, Word = "Show", Door = "coord:show:" + j.Handle }).ToList();
                rows.Add(row);
            }
            // Tags printing another system than the one this drawing now reads: one row per drawing.
            var otherTags = OtherSystem(r);
            // A keep decision for the current system hides this row, and it comes back once the
            // drawing reads another system.
            if (otherTags.Count > 0 && !SystemKept(r))
            {
                string theirs = TheirSystems(otherTags), now = r.DrawingSys.Words();
                var row = Row("system", Severity.Decide, SystemHead(r.DrawingSys, otherTags.Count, theirs)
                    + " — Change Them All rewrites their numbers in " + now + " (nothing moves, one Ctrl+Z); Keep leaves them printing "
                    + theirs + ", and this row goes until the drawing's system changes again.", "Coordinate Tags", "Print Another System", path, "Change Them All", "coord:sysall");
                row.Go = "show ▸"; row.Door = "coord:show:system";
                row.Times = otherTags.Count;
                row.Lines = new List<ProblemLine> { new ProblemLine { Text = CoordFormat.Count(otherTags.Count) + " print " + theirs,
                    Detail = "this drawing reads " + now + " now", Word = "Change Them All", Door = "coord:sysall",
                    Tip = "their numbers in " + now + ", nothing moves, one Ctrl+Z",
                    Word2 = "Keep", Door2 = "coord:syskeep", Tip2 = "they keep printing " + theirs + "; the row goes until the drawing's system changes again" } };
                rows.Add(row);
            }
            // Points that carry more than one coordinate tag.
            var copies = Copies(r.Tags);
            if (copies.Count > 0)
            {
                // Each point keeps one tag, so every group adds its size minus one. For example,
                // groups of 3 and 2 give 3 extras on 2 points.
                int extras = copies.Sum(g => g.Count - 1);
                var row = Row("copied", Severity.Decide, CopiedHead(copies.Count, extras)
                    + " — a point keeps one coordinate tag; the others were copied (COPY, paste) or drawn by hand from one. Show lights each point's tags; erase the copy you do not want.",
                    "Coordinate Tags", "Copied", path, null, null);
                row.Go = "show ▸"; row.Door = "coord:show:copied"; row.Times = extras;
                // The show door lists every handle in the group, separated by commas.
                row.Lines = copies.Take(200).Select(g => new ProblemLine { Text = g[0].Stamp.East + " · " + g[0].Stamp.North,
                    Detail = g.Count + " tags name this one point", Word = "Show", Door = "coord:show:" + string.Join(",", g.Select(j => j.Handle).ToArray()) }).ToList();
                rows.Add(row);
            }
            if (r.Stampless.Count > 0)
            {
                var row = Row("stampless", Severity.Know, StamplessHead(r.Stampless.Count) + " — they wear the coordinate tag's look but carry no stamp of the suite (drawn by hand, or brought in without it): they are never judged and never follow their points.",
                    "Coordinate Tags", "Without Our Stamp", path, null, null);
                // The show door names at most 500 handles, while Times counts them all.
                row.Go = "show ▸"; row.Door = "coord:show:" + string.Join(",", r.Stampless.Take(500).ToArray());
                row.Times = r.Stampless.Count;
                rows.Add(row);
            }
            string div = CoordFormat.Disagrees(cgeocs, projectRow);
            // A null from Disagrees means there is no row, and a drawing without tags never gets
            // one.
            if (div != null && r.Tags.Count > 0)
                rows.Add(Row("disagree", Severity.Know, "Coordinates Disagree — " + div,
                    "Coordinates", "Disagree With the Project", path, null, null));
            return rows;
        }
        /// <summary>Tags grouped by the anchor their stamp names (stamps of kind 'S' left out); only
        /// anchors with more than one tag are returned, the largest groups first.</summary>
        public static List<List<CoordJudged>> Copies(IList<CoordJudged> tags)
        {
            // Anchors compare ignoring case. OrderByDescending is stable, so groups of equal size
            // stay in first-seen order; for example, anchors A, B, A, C, A, B give A with 3 tags
            // and then B with 2, and C with one tag is dropped.
            var by = new Dictionary<string, List<CoordJudged>>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            if (tags != null) foreach (CoordJudged j in tags)
            {
                if (j == null || j.Stamp == null || string.IsNullOrEmpty(j.Stamp.Anchor) || j.Stamp.Kind == 'S') continue;
                List<CoordJudged> g;
                if (!by.TryGetValue(j.Stamp.Anchor, out g)) { by[j.Stamp.Anchor] = g = new List<CoordJudged>(); order.Add(j.Stamp.Anchor); }
                g.Add(j);
            }
            return order.Select(k => by[k]).Where(l => l.Count > 1).OrderByDescending(l => l.Count).ToList();
        }
        public static string CopiedHead(int points, int extra)
        {
            // The singular and plural of each noun follow their own counts, so "1 extra tag on 2
            // points" reads correctly.
            return "Coordinate Tags Copied · " + CoordFormat.Count(extra) + " extra tag" + (extra == 1 ? "" : "s")
                + " on " + CoordFormat.Count(points) + " point" + (points == 1 ? "" : "s");
        }
        public static string StamplessHead(int n)
        {
            return CoordFormat.Count(n) + " Coordinate-Looking Tag" + (n == 1 ? "" : "s") + " Without Our Stamp";
        }
        /// <summary>Whether the tag's printed lines say something else than its stamp, ignoring
        /// leading and trailing spaces.</summary>
        public static bool TypedOver(CoordStampData d, string printedEast, string printedNorth)
        {
            // A missing stamp or missing printed text counts as not typed over.
            if (d == null || printedEast == null || printedNorth == null) return false;
            // The east line is checked first, and if it differs the answer is true without looking
            // at north.
            if (string.Equals(printedEast.Trim(), (d.East ?? "").Trim(), StringComparison.Ordinal)) return !string.Equals(printedNorth.Trim(), (d.North ?? "").Trim(), StringComparison.Ordinal);
            return true;
        }
        /// <summary>
        /// Every row shares the producer, family, rank and icon, and its key is "coord:" plus the
        /// kind. The fix text doubles as the fix word, and the row locates the file only when a
        /// path is given.
        /// </summary>
        private static Problem Row(string kind, Severity sev, string text, string subject, string what, string path, string fix, string fixDoor)
        {
            return new Problem { Producer = Producer, Family = "fault", Key = "coord:" + kind,
                Sev = sev, Rank = 44, Icon = "⚠", Text = text, Subject = subject, What = what,
                Path = path, Locates = string.IsNullOrEmpty(path) ? Locates.Nowhere : Locates.File, Fix = fix, FixDoor = fixDoor, FixWord = fix };
        }
    }
}
