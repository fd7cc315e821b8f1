using System;
using System.Collections.Generic;
using System.Globalization;

namespace LandscapeSuite.Core.Comments
{
    /// <summary>
    /// The small brain under Project Health's "Keep as a Comment…" button.
    /// A Health row IS the finding: its key names it. So keeping it as a Comment
    /// writes only WHY and FOR WHOM: the comment rides the row's key and drawing path,
    /// every seat's Health shows the comment's chip on the row, and it is not counted
    /// while it is open. This class holds the rules and the wiring.
    /// </summary>
    public static class HealthComment
    {
        /// <summary>One keeping, handed over from the Health sheet.</summary>
        public sealed class Pending
        {
            /// <summary>The row's Key. A Health row IS the finding: its key names it.</summary>
            public string Key = "";
            /// <summary>
            /// Path is the row's drawing and becomes the comment's RowIn.
            /// </summary>
            public string Words = "", Path = "";
            public string Sheet = "";
        }
        /// <summary>
        /// The one keeping waiting to be made, handed from the sheet to the dialog.
        /// </summary>
        public static Pending Next;

        /// <summary>Fired after a keeping with the row's key and the new comment's number.</summary>
        public static Action<string, string> Kept;

        /// <summary>"From Project Health" — the mark that a comment's spot came from a Health row.</summary>
        public const string FoundByHealth = "From Project Health";

        /// <summary>The button's name.</summary>
        public const string Button = "Keep as a Comment…";

        /// <summary>
        /// Whether the sheet offers the button: only when there are other seats to tell,
        /// the row can be muted, and it is not one that may never be left.
        /// </summary>
        public static bool Offered(bool manySeats, bool muteable, bool noLeave) =>
            manySeats && muteable && !noLeave;

        /// <summary>What the dialog is about to keep: the row's own words, key and place.</summary>
        public static CommentDraft Draft(Pending p, CommentSpot spot, byte[] picture, string pointing)
        {
            // A null Pending still makes a draft, with an empty Row. An empty Row then skips the
            // holder check in Keep.
            var d = new CommentDraft { Words = p?.Words ?? "", Row = p?.Key ?? "", RowIn = p?.Path ?? "" };
            if (spot != null)
            {
                // The spot and its picture: the drawing opens showing the part — the
                // same grammar a mark's own comment uses.
                if (string.IsNullOrEmpty(spot.FoundBy)) spot.FoundBy = FoundByHealth;
                // Spots, Pictures and Pointing stay parallel by index; Create pairs pictures to
                // spots in the same way.
                d.Spots.Add(spot);
                d.Pictures.Add(picture);
                d.Pointing.Add(pointing ?? "");
            }
            return d;
        }

        /// <summary>A spot with nowhere to open: the comment still rides the row.</summary>
        public static CommentSpot DrawingOnly(string path) =>
            new CommentSpot { Drawing = path ?? "", FoundBy = FoundByHealth };

        /// <summary>The one line the holder's switch reports — for plain and marked buttons alike.</summary>
        public static string HoldsLine(string no) =>
            no + " holds this row now: every seat's Health shows its chip, and it is not counted while it is open";

        /// <summary>Hands the new comment's number back to whoever asked.</summary>
        public static void Done(Pending p, string no)
        {
            // An empty number means the save failed and already gave its reason, so Kept is not
            // fired.
            if (p == null || string.IsNullOrEmpty(no)) return;       // a save that said why
            Kept?.Invoke(p.Key, no);
        }

        /// <summary>Whether the comment rides the row — its key, and its drawing when it names one.</summary>
        public static bool SameRow(Comment c, string key, string path)
        {
            // A comment with no Row never rides any row, even when asked with an empty key.
            if (c == null || string.IsNullOrEmpty(c.Row) || !string.Equals(c.Row, key ?? "", StringComparison.Ordinal))
                return false;
            bool ca = string.IsNullOrEmpty(c.RowIn), pa = string.IsNullOrEmpty(path);
            // When exactly one side has no drawing they do not match. When neither has one, the
            // key alone decides.
            return ca || pa ? ca && pa : DrawingPath.Same(c.RowIn, path);
        }

        /// <summary>Who holds a row: the lowest open comment holds it first of all, else the LAST one kept — null when nobody kept it.</summary>
        public static Comment HolderOf(IEnumerable<Comment> all, string key, string path)
        {
            if (all == null || string.IsNullOrEmpty(key)) return null;
            Comment open = null, done = null;
            foreach (var c in all)
            {
                if (c == null || !c.Exists || !SameRow(c, key, path)) continue;
                // The lowest open number wins, so every seat picks the same holder whatever the
                // list order.
                if (c.Open) { if (open == null || c.Number < open.Number) open = c; }
                else if (done == null || c.Number > done.Number) done = c;
            }
            // Only when no comment is open does the newest closed one hold the row.
            return open ?? done;
        }

        /// <summary>Opening a row's comment — the holder's switch: it opens, never doubles.</summary>
        public static string OpenWord(string no) => "Open " + no;

        /// <summary>The stale mark's honest words: it says DONE, and the row still stands.</summary>
        public static string DoneButWords(string no, string sentence) =>
            no + " was marked Done, but still: " + sentence;
        static string First(string name) => People.Short(name);

        /// <summary>A holder's chip on the sheet: the number, then whose it is now, in the comment's own terms.</summary>
        public static string ChipWords(Comment c, string me)
        {
            if (c == null) return "";
            string name;
            switch (c.State)
            {
                case CommentState.ToFix:
                    // An empty For means anyone may fix it.
                    if (string.IsNullOrEmpty(c.For)) return c.No + " · Anyone · To Fix";
                    if (string.Equals(c.For, me ?? "", StringComparison.Ordinal))
                        return c.No + " · For You";
                    name = First(c.ForName);
                    return c.No + " · " + (name.Length > 0 ? name : "Someone") + " · To Fix";
                case CommentState.ToCheck:
                    if (string.Equals(c.Writer, me ?? "", StringComparison.Ordinal))
                        return c.No + " · Yours to Check";
                    name = First(c.WriterName);
                    return c.No + " · " + (name.Length > 0 ? name : "Someone") + " · To Check";
                case CommentState.Done: return c.No + " · Done?";
                default: return c.No + " · Left As It Is";    // Accepted
            }
        }

        /// <summary>What the holder lookup returns for a row: the comment, its chip and its tip.</summary>
        public sealed class Hold
        {
            public Comment C;
            public int Number;
            /// <summary>Opening a row's comment — the holder's switch: it opens, never doubles.</summary>
            public string Open => HealthComment.OpenWord(No);
            public string No = "";
            /// <summary>The comment's state today.</summary>
            public CommentState State;
            /// <summary>True ONLY for a comment marked Done: a row held by any other comment is not counted.</summary>
            public bool Counted;
            /// <summary>The row's sentence, or, for a comment marked Done, the words saying the row still stands.</summary>
            public string Sentence(string rowSentence) =>
                State != CommentState.Done ? (rowSentence ?? "") : DoneButWords(No, rowSentence);
            /// <summary>Whether the row's buttons act on the comment: one marked Done, or one To Fix for this seat or anyone.</summary>
            public bool Acts;
            public string Chip = "";
            public string Tip = "";
        }

        /// <summary>How a row's holder is described on every seat's sheet.</summary>
        public static Func<string, string, Hold> Holds(IEnumerable<Comment> all, string me)
        {
            // The comments are gathered ONCE — the sheet asks one question per row.
            var list = new List<Comment>();
            // Comments that do not ride a row are dropped once here, before the sheet asks once
            // per row.
            if (all != null) foreach (var c in all) if (c != null && c.Exists && !string.IsNullOrEmpty(c.Row)) list.Add(c);
            // null means nobody holds anything; Uncounted then counts every row.
            if (list.Count == 0) return null;
            return (key, path) =>
            {
                var c = HolderOf(list, key, path);
                return c == null ? null : HoldOf(c, me);
            };
        }

        /// <summary>A comment's hold on its row: its chip, whether the row counts, and its tip.</summary>
        public static Hold HoldOf(Comment c, string me)
        {
            if (c == null) return null;
            var h = new Hold { C = c, Number = c.Number, No = c.No, State = c.State, Chip = ChipWords(c, me) };
            bool mine = string.IsNullOrEmpty(c.For) || string.Equals(c.For, me ?? "", StringComparison.Ordinal);
            // Only Done counts again: it says fixed while the row is still found. Open comments
            // and Accepted ones are not counted.
            h.Counted = c.State == CommentState.Done;                                           // a seat keeping a row is a reminder, not a finding
            // Acts when the comment is Done, or To Fix for this seat or for anyone.
            h.Acts = c.State == CommentState.Done || (c.State == CommentState.ToFix && mine);   // open for fixing: for them, or for them to let go
            string by = (string.IsNullOrEmpty(c.WriterName) ? "someone" : c.WriterName)
                + " kept this row as " + c.No + " for "
                + (string.IsNullOrEmpty(c.For) ? "anyone" : string.IsNullOrEmpty(c.ForName) ? "someone" : c.ForName)
                + (c.Created != DateTime.MinValue ? ", " + c.Created.ToString("d MMM HH:mm", CultureInfo.InvariantCulture) : "")
                + ".";
            switch (c.State)
            {
                case CommentState.ToFix:
                    h.Tip = by + " Not counted while it is open; it moves to To Check by itself when the row is gone from the drawing.";
                    break;
                case CommentState.ToCheck:
                    h.Tip = by + " " + (c.SeenBySuite ? "The suite saw it fixed" : FixedBy(c)) + ": the check is "
                        + (string.IsNullOrEmpty(c.WriterName) ? "the writer's" : First(c.WriterName) + "'s") + ".";
                    break;
                case CommentState.Done:
                    h.Tip = by + " " + c.No + " was marked Done by " + (string.IsNullOrEmpty(c.CheckerName) ? "someone" : c.CheckerName)
                        + ", but the row is still found, so it is counted again. Fix it, or open " + c.No + " again.";
                    break;
                default:    // Accepted
                    h.Tip = by + " " + (string.IsNullOrEmpty(c.CheckerName) ? "Someone" : c.CheckerName) + " left it as it is"
                        + (string.IsNullOrEmpty(c.Reason) ? "" : ": \"" + c.Reason + "\"") + ". Not counted.";
                    break;
            }
            return h;
        }
        static string FixedBy(Comment c) =>
            (string.IsNullOrEmpty(c.FixerName) ? "Someone" : c.FixerName) + " pressed Fixed";

        /// <summary>
        /// Keeping a row: a row already held is not doubled — the holder comes back with
        /// the words saying so, and no comment is made. Otherwise the new comment.
        /// </summary>
        public static Comment Keep(string jobFile, CommentLine snap, IList<byte[]> pictures,
            IList<byte[]> photos, out Comment holder, out string why)
        {
            holder = null; why = null;
            // The one-holder guarantee runs on every kept line that rides a row.
            if (snap != null && !string.IsNullOrEmpty(snap.Row))
            {
                // A check before writing, not a lock: two seats keeping the same row at once can
                // both pass and make two comments. HolderOf then picks the lower open one.
                holder = HolderOf(CommentStore.ReadAll(jobFile), snap.Row, snap.RowIn);
                if (holder != null) { why = HeldWords(holder); return null; }
            }
            // Create's reason passes through unchanged.
            return CommentStore.Create(jobFile, snap, pictures, photos, out why);
        }

        /// <summary>What a seat sees when its button finds a comment already keeping the row.</summary>
        public static string HeldWords(Comment c) =>
            c == null ? "" : c.No + " holds this row already (kept by " + (string.IsNullOrEmpty(c.WriterName) ? "someone" : c.WriterName)
                + ", " + c.StateWords + "): it opens instead.";

        /// <summary>
        /// Whether the suite may say a comment's row is fixed: the comment is To Fix and
        /// rides a row, the row is gone, the drawing was judged here and seen before,
        /// every run ran, and nobody left it.
        /// </summary>
        public static bool SeesItFixed(Comment c, bool rowNow, bool judgedHere, bool seenBefore, bool allRan, bool left) =>
            c != null && c.Exists && c.State == CommentState.ToFix && !string.IsNullOrEmpty(c.Row)
            && !rowNow && judgedHere && seenBefore && allRan && !left;

        /// <summary>The seen line's honest words — the inspection said so, not a seat.</summary>
        public static string SeenWords(string sentence) =>
            "the row is gone from Health" + (string.IsNullOrEmpty(sentence) ? "" : ": " + sentence);

        /// <summary>Writes the seen line onto a comment's own folder; null = written, else why not.</summary>
        public static string SeeFixed(string jobFile, Comment c, string sentence)
        {
            if (c == null) return "no comment.";
            var line = CommentStore.NewLine("seen");
            line.Words = SeenWords(sentence);
            // Goes through Add, so Refuse may still turn the seen line down.
            return CommentStore.Add(jobFile, c.Number, line);
        }

        /// <summary>How the sheet counts trouble: only what nobody holds — a row held by a comment that is not marked Done counts for nothing; the rest is counted once per row and once per drawing.</summary>
        public static int Counted(IEnumerable<Problem> rows, Func<string, string, Hold> holds,
            Dictionary<string, int> perDrawing)
        {
            int counted = 0;
            if (rows == null) return 0;
            foreach (var p in rows)
            {
                // Rows with no family, and rows not checked since some point, are never counted.
                if (p == null || string.IsNullOrEmpty(p.Family) || p.NotCheckedSince != null) continue;
                // Only rows the sheet would offer to keep can be held; any other row counts even
                // when a comment names it.
                bool keepable = p.Muteable && !p.NoLeave;
                var paths = p.AllPaths();
                if (paths.Count == 0)
                {
                    // A row with no drawing is looked up with an empty path, which matches only
                    // comments with no RowIn.
                    if (!Uncounted(holds, keepable, p.Key, "")) counted++;
                    continue;
                }
                bool any = false;
                // A row listing the same drawing twice adds to that drawing's count once. The key
                // is case-insensitive, so "A.dwg" and "a.DWG" count once.
                var credited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var path in paths)
                {
                    if (Uncounted(holds, keepable, p.Key, path)) continue;
                    any = true;
                    if (perDrawing != null && !string.IsNullOrEmpty(path))
                    {
                        string k = DrawingPath.Key(path);
                        if (k.Length > 0 && credited.Add(k)) perDrawing[k] = perDrawing.TryGetValue(k, out int v) ? v + 1 : 1;
                    }
                }
                // A row counts once in the total when at least one of its drawings is not held.
                if (any) counted++;
            }
            return counted;
        }

        static bool Uncounted(Func<string, string, Hold> holds, bool keepable, string key, string path)
        {
            // With no holds, or a row that cannot be kept, the row is always counted.
            if (holds == null || !keepable) return false;
            var h = holds(key ?? "", path ?? "");
            return h != null && !h.Counted;
        }

    }
}
