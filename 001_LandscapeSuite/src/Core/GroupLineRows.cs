/*
 * Merges the group-line rows of one drawing into a single worklist row. Largest drops null rows
 * and sorts the rest by line count (LinesOf), then Fold builds the merged row for an open drawing
 * and FoldClosed builds it for a closed one. A merged row carries the sorted parts and gets one
 * sub-line per part. Open drawings can show, erase or leave each group; closed drawings can only
 * leave a group, and their fix opens the drawing. With zero or one row, both return the sorted,
 * null-free list instead of merging.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Group lines that have no tag of their own. The per-group rows of one drawing
    /// fold into a single worklist row; each group keeps a line of its own beneath it.
    /// </summary>
    public static class GroupLineRows
    {
        public const string Subject = "Group Lines";
        public const string Kind = "tagwires";
        public const string Explain = "Remove Them All erases these lines only — every plant and every tag stays. One undo.";
        public const string ExplainClosed = "Open & Fix opens it; its row there has Remove Them All, which erases these lines only — every plant and every tag stays.";

        /// <summary>
        /// Tip shared by the Leave It line of both the open and the closed fold.
        /// </summary>
        private const string LeaveTip = "These stay as they are; they come back in Silenced if you change your mind.";

        public static string FoldKey(string path) => "tagwires:" + path;

        /// <summary>
        /// The prefix and suffix differ from FoldKey, so the open and closed folds of the same path
        /// never share a key.
        /// </summary>
        public static string ClosedFoldKey(string path) => "tagdis:" + path + "|wireorphan";

        /// <summary>
        /// Example: What(1, 1) gives "1 group line with no tag of its own · 1 plant", and What(5,
        /// 2) gives "5 group lines with no tag of their own · 2 plants"; both callers pass the
        /// number of parts as plants.
        /// </summary>
        public static string What(int lines, int plants)
            => lines.ToString() + " group line" + (lines == 1 ? "" : "s") + " with no tag of "
               + (lines == 1 ? "its" : "their") + " own · " + plants.ToString() + " plant" + (plants == 1 ? "" : "s");

        /// <summary>Lines a row counts across all its drawings.</summary>
        public static int LinesOf(Problem p)
        {
            // A null row or a null drawings list counts as zero, so sorting and summing need no
            // guards.
            if (p == null || p.Drawings == null) return 0;
            int n = 0;
            // Null legs are skipped: legs of 3 and 4 with a null between them give 7.
            foreach (var leg in p.Drawings)
                if (leg != null) n += leg.Count;
            return n;
        }

        /// <summary>Most lines first, then by subject.</summary>
        public static List<Problem> Largest(IEnumerable<Problem> rows)
            => (rows ?? Enumerable.Empty<Problem>())
                .Where(r => r != null)
                .OrderByDescending(r => LinesOf(r))
                .ThenBy(r => r.Subject ?? "", StringComparer.OrdinalIgnoreCase)
                .ToList();

        /// <summary>
        /// Folds the open drawing's group-line rows into one. A single row stays as it is.
        /// </summary>
        public static List<Problem> Fold(IEnumerable<Problem> rows, string path, string file)
        {
            // parts[0] is the part with the most lines, and it later supplies the fold's Go, Door,
            // Fix and FixDoor.
            var parts = Largest(rows);
            // Zero or one row is not merged; the caller gets that sorted list back.
            if (parts.Count <= 1) return parts;

            // The total counts every leg of each part, while the handles and CanFix below read
            // only each part's first leg.
            int total = parts.Sum(r => LinesOf(r));
            var handles = new List<string>();
            // A case-insensitive set keeps a handle shared by two groups from being listed twice;
            // first-seen order is kept.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool canFix = true;
            string why = null;
            foreach (var part in parts)
            {
                var leg = part.Drawings != null && part.Drawings.Count > 0 ? part.Drawings[0] : null;
                // A part with no legs adds no handles and leaves canFix untouched.
                if (leg == null) continue;
                if (leg.Handles != null)
                    foreach (var h in leg.Handles)
                        if (!string.IsNullOrEmpty(h) && seen.Add(h)) handles.Add(h);
                // One unfixable part makes the whole fold unfixable; the reason kept comes from
                // the first such part in size order.
                if (!leg.CanFix)
                {
                    canFix = false;
                    if (why == null) why = leg.Why;
                }
            }

            var first = parts[0];
            var what = What(total, parts.Count);
            var fold = new Problem
            {
                Producer = "tags",
                Key = FoldKey(path),
                Path = path,
                Family = "fault",
                Kind = Kind,
                FixWord = "Remove Them All",
                Sev = Severity.Decide,
                Rank = 30,
                Icon = DeltaFamily.Glyph("fault"),
                Subject = Subject,
                What = what,
                Text = Subject + " — " + what + " (" + file + "). " + Explain,
                Parts = parts,
                StandLines = true,
                Lines = new List<ProblemLine>(),
                Drawings = new List<DeltaLeg>
                {
                    new DeltaLeg
                    {
                        // One leg spans the whole drawing, holding every part's handles so a
                        // single fix removes all of them.
                        Path = path,
                        Count = total,
                        IsOpen = true,
                        Handles = handles,
                        CanShow = true,
                        CanFix = canFix,
                        Why = canFix ? null : why,
                        Consequence = Explain,
                    }
                },
                Go = first.Go,
                Door = first.Door,
                Fix = first.Fix,
                FixDoor = first.FixDoor,
            };

            // Each sub-line's Show and Remove doors carry that part's key plus the path, so each
            // group can be acted on alone.
            foreach (var part in parts)
            {
                // n sums all of the part's legs and fills both tips, e.g. "Erases only these 4;
                // one undo."
                int n = LinesOf(part);
                var leg = part.Drawings != null && part.Drawings.Count > 0 ? part.Drawings[0] : null;
                // A sub-line is disabled only when its first leg exists and cannot be fixed; a
                // part with no legs stays enabled.
                fold.Lines.Add(new ProblemLine
                {
                    Text = part.Subject,
                    Detail = part.What,
                    Word = "Show",
                    Door = "dshow:" + part.Key + "|" + path,
                    Tip = "Lights these " + n.ToString() + " where they stand.",
                    Word2 = "Remove Them",
                    Door2 = "dfix:" + part.Key + "|" + path,
                    Tip2 = "Erases only these " + n.ToString() + "; one undo.",
                    Enabled = leg == null || leg.CanFix,
                    Word3 = "Leave It",
                    Door3 = LeaveDoor(part),
                    Tip3 = LeaveTip,
                });
            }
            return new List<Problem> { fold };
        }

        /// <summary>
        /// Folds a closed drawing's group-line rows, read from its last save. The fix
        /// opens the drawing; each group can only be left.
        /// </summary>
        public static List<Problem> FoldClosed(IEnumerable<Problem> rows, string path, string file, DateTime asOf)
        {
            var parts = Largest(rows);
            // Same pass-through rule as Fold for zero or one row.
            if (parts.Count <= 1) return parts;

            int total = parts.Sum(r => LinesOf(r));
            var what = What(total, parts.Count);
            // The closed fold collects no handles or CanFix; its only fix is the tagopen door,
            // which opens the drawing.
            var fold = new Problem
            {
                Producer = "tags",
                Key = ClosedFoldKey(path),
                Path = path,
                Family = "fault",
                Kind = "tagheal",
                Sev = Severity.Decide,
                Rank = 30,
                Icon = "Δ",
                Subject = Subject,
                What = what,
                Text = Subject + " — " + what + " (" + file + "). Read from the file's last save.",
                AsOf = asOf,
                Parts = parts,
                StandLines = true,
                Lines = new List<ProblemLine>(),
                Fix = "open & fix ▸",
                FixDoor = "tagopen:" + path,
                Drawings = new List<DeltaLeg>
                {
                    new DeltaLeg
                    {
                        // The leg is marked not open and stamped with the save time the rows were
                        // read from.
                        Path = path,
                        Count = total,
                        IsOpen = false,
                        AsOf = asOf,
                        CanOpenFix = true,
                        Consequence = ExplainClosed,
                    }
                },
            };

            // Closed parts offer only Leave It, because their lines can't be lit or erased until
            // the drawing opens.
            foreach (var part in parts)
            {
                fold.Lines.Add(new ProblemLine
                {
                    Text = part.Subject,
                    Detail = part.What,
                    Word = "Leave It",
                    Door = LeaveDoor(part),
                    Tip = LeaveTip,
                });
            }
            return new List<Problem> { fold };
        }

        /// <summary>
        /// A null problem yields "untagmute:|"; otherwise the key is followed by "Subject — What".
        /// </summary>
        public static string LeaveDoor(Problem p)
            => "untagmute:" + (p == null ? "" : p.Key) + "|" + (p == null ? "" : p.Subject + " — " + p.What);
    }
}
