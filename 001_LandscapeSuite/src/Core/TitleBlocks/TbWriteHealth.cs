using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.TitleBlocks
{
    /// <summary>
    /// Says, plain, what the Title Block Write can do for the current drawing, and what needs doing before
    /// it can. No AutoCAD in it — which is exactly why the wording and the "is anything stale yet" test are
    /// here, where a test can reach them.
    /// </summary>
    public static class TbWriteHealth
    {
        /// <summary>What says these rows is this file, and only this file.</summary>
        public const string Producer = "tbwrite";

        /// <summary>The three doors. One per sheet size — a word off one never opens another's sheet.</summary>
        public const string SmallerDoor = "tbwrite:smaller:";
        /// <summary>
        /// Followed by the sheet id, as the smaller-text door is; the title row on that sheet is
        /// opened, not a write.
        /// </summary>
        public const string TitleDoor = "tbwrite:title:";
        /// <summary>
        /// Takes no suffix: one door writes every stale sheet together.
        /// </summary>
        public const string WriteThemDoor = "tbwrite:writethem";
        /// <summary>Put a title block on a sheet layout that lost its own, then write it. <c>tbwrite:puton:</c>
        /// followed by the drawing's path — one row per drawing, so each is refused or done on its own.</summary>
        public const string PutOnDoor = "tbwrite:puton:";

        /// <summary>The heads. Named in the Office's terms, never as code.</summary>
        public const string FitHead = "Make the Title Fit";
        /// <summary>
        /// Each head stands as the row's Subject or What and opens the row's Text.
        /// </summary>
        public const string StaleHead = "Bring the Title Blocks Up to Date";
        public const string PutOnHead = "Put the Office A0 On";
        public const string WaitHead = "Waiting to Be Written";

        /// <summary>The drawing's own list of the sheet files a write could not touch while the Office held
        /// them open — the free sheets were written, these were set aside here to take another of their own.</summary>
        public const string KeyWaiting = "pj_tb_waiting";

        /// <summary>The title does not fit its block — say so, and offer both doors: a smaller text, or a
        /// shorter title. <paramref name="nofit"/> is one <c>{window, what}</c> per bust.</summary>
        public static Problem FitRow(string sheetName, string sheetId, string path, IList<string[]> nofit)
        {
            // No bust, no row: null is the answer for a title that fits, never an empty problem.
            if (nofit == null || nofit.Count == 0) return null;
            // Only the first bust is named in the text; the rest are counted, e.g. three busts
            // read "· and 2 more".
            var first = nofit[0];
            // Each detail row is {window, "", what}, the middle column left empty.
            var p = new Problem
            {
                Producer = Producer, Key = "tbwrite:fit:" + sheetId, Sev = Severity.Blocks, BlocksIssue = true,
                Rank = 5, Icon = "▭", Subject = sheetName, What = FitHead,
                Text = sheetName + " · " + FitHead + " · " + first[0] + (first[1].Length > 0 ? ": " + first[1] : "")
                       + (nofit.Count > 1 ? " · and " + (nofit.Count - 1) + " more" : ""),
                Fix = "Smaller Text", FixWord = "Smaller Text", FixDoor = SmallerDoor + sheetId,
                Fix2Word = "Shorter Title", Fix2Tip = "opens Sheets on this sheet's title", Fix2Door = TitleDoor + sheetId,
                Path = path, Locates = Locates.Nowhere,
                Detail = nofit.Select(x => new[] { x[0], "", x[1] }).ToList()
            };
            // The key carries the sheet id, so each sheet that overflows stands as its own row.
            return p;
        }

        /// <summary>
        /// Closed sheets whose words changed since they were last written. <paramref name="paths"/> is every
        /// such sheet's file, repeats dropped.
        /// </summary>
        public static Problem StaleRow(IList<string> sheetNames, IList<string> paths, IList<string> frozen)
        {
            // A null list counts as empty, and no row is made for it.
            int n = sheetNames == null ? 0 : sheetNames.Count;
            if (n == 0) return null;
            // "1 closed sheet", "5 closed sheets".
            string what = n + " closed sheet" + (n == 1 ? "" : "s");
            // One key for the whole drawing: all stale sheets share a single row and a single
            // Write Them.
            var p = new Problem
            {
                Producer = Producer, Key = "tbwrite:stale", Sev = Severity.Decide, Rank = 30, Icon = "▭",
                Subject = StaleHead, What = what,
                // The count leads, then at most four names.
                Text = StaleHead + " · " + what + " · their words changed since they were written: "
                     + string.Join(", ", sheetNames.Take(4).ToArray()) + (n > 4 ? " …" : ""),
                Fix = "Write Them", FixWord = "Write Them", FixDoor = WriteThemDoor,
                Paths = paths == null ? null : paths.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                Locates = Locates.Nowhere
            };
            // Frozen sheets are only named in the tip; they add nothing to the count.
            if (frozen != null && frozen.Count > 0)
                p.Tip = "frozen, never written (their files are missing): " + string.Join(", ", frozen.ToArray());
            return p;
        }

        /// <summary>
        /// A drawing has sheets and none of them carries an office block. Says so, and offers the block back
        /// in one door.
        /// </summary>
        public static Problem PutOnRow(string drawing, string path, IList<string> layouts, string paper)
        {
            // With no layout lacking a block there is nothing to offer, so no row.
            if (layouts == null || layouts.Count == 0) return null;
            // A blank paper reads "Put the Office Block On".
            string head = "Put the Office " + (string.IsNullOrEmpty(paper) ? "Block" : paper) + " On";
            // The key lowercases the path so the same drawing under different casing keeps one
            // row; the door keeps the path as given.
            var p = new Problem
            {
                Producer = Producer, Key = PutOnDoor + (path ?? "").ToLowerInvariant(), Sev = Severity.Decide,
                Rank = 25, Icon = "▭", Subject = drawing, What = head,
                Text = drawing + " · " + head + " · " + string.Join(", ", layouts.ToArray())
                     + (layouts.Count == 1 ? " is a sheet" : " are sheets") + " with no office block",
                Fix = head, FixWord = head, FixDoor = PutOnDoor + path,
                Path = path, Locates = Locates.File
            };
            return p;
        }

        /// <summary>The drawing's own words for what it is owed, with the standing close-it line the wait
        /// stamp carries ("...Close it there and try again.") stripped out: the row itself says it will
        /// happen on its own, so telling her to close the Office as well would contradict it.</summary>
        public static string WaitWords(string heldWords)
        {
            // A null stamp reads as empty, so the answer is just the closing sentence.
            string w = heldWords ?? "";
            const string tail = " Close it there and try again.";
            // The tail is stripped only when it is exactly last and matches exactly, casing
            // included.
            if (w.EndsWith(tail, StringComparison.Ordinal)) w = w.Substring(0, w.Length - tail.Length);
            return w + " It is written by itself the moment it is free.";
        }

        /// <summary>The held files as one line per file — the wait stamp's own format, so the parser below
        /// reads back exactly what was stored.</summary>
        public static string WaitingText(IEnumerable<string> paths)
        {
            // Blank entries and repeats, ignoring case, are dropped before joining, so WaitingRead
            // returns the same list.
            return paths == null ? "" : string.Join("\n", paths.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        }

        /// <summary>The stored list back into paths; blank lines and repeats dropped.</summary>
        public static List<string> WaitingRead(string raw)
        {
            // Carriage returns are removed first so lines stored with either line ending split the
            // same way.
            return (raw ?? "").Replace("\r", "").Split('\n')
                .Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// One row for all held sheets; at most four names are shown, then an ellipsis.
        /// </summary>
        public static Problem WaitRow(IList<string> names, IList<string> paths)
        {
            int n = names == null ? 0 : names.Count;
            if (n == 0) return null;
            var p = new Problem
            {
                Producer = Producer, Key = "tbwrite:wait", Sev = Severity.Decide, Rank = 31, Icon = "▭",
                Subject = WaitHead, What = n + " held",
                Text = "Waiting to Be Written · " + n + " sheet file" + (n == 1 ? "" : "s") + " open in another program: "
                     + string.Join(", ", names.Take(4).ToArray()) + (n > 4 ? " …" : "") + " · each is written by itself the moment it is free",
                Paths = paths == null ? null : paths.ToList(), Locates = Locates.Nowhere
            };
            return p;
        }

        /// <summary>Of these sheets, the ones the writer has not yet caught up with — their words changed
        /// since they were last written, and their files could be written again.</summary>
        public static List<ProjectSheetSig> Stale(IEnumerable<ProjectSheetSig> sheets)
        {
            var list = new List<ProjectSheetSig>();
            if (sheets == null) return list;
            foreach (var s in sheets)
            {
                // Only closed sheets can go stale.
                if (s == null || s.Open) continue;                       // an open one is already up to date
                if (s.Kept.Length == 0 || s.Now.Length == 0) continue;   // never written, or never anywhere to write to
                // Ordinal comparison: any change of signature, even in case alone, counts as
                // stale.
                if (s.Kept == s.Now) continue;
                list.Add(s);
            }
            return list;
        }
    }

    /// <summary>
    /// What the page knows about one sheet: its words as they are NOW, and the words the writer last put on
    /// its drawing. Filled in by the page — AutoCAD reads them; this never does.
    /// </summary>
    public sealed class ProjectSheetSig
    {
        /// <summary>
        /// Every field starts as "" rather than null, so Stale can read Kept and Now without null
        /// checks.
        /// </summary>
        public string Id = "";
        public string Name = "";
        public string Path = "";
        public bool Open;
        public string Kept = "";     // the project's own signature, stamped when last written; "" if never
        public string Now = "";      // the signature NOW — the same recipe, read off the open drawing or the file
        /// <summary>True once the open drawing has been asked and could not say (it was closed, or its
        /// reader is another drawing's). The read is THEN the file on disk.</summary>
        public bool Missing;
    }
}
