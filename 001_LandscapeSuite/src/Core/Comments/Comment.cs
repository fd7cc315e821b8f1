/*
 * Builds a comment's current state by replaying its log of lines. Fold sorts the lines with Order
 * (time, then seat, then id) and checks each one with Refuse against the state built so far.
 * Accepted lines go through Apply and into Lines, and refused ones into Refused. State moves from
 * ToFix to ToCheck on "fixed" or "seen". From there it goes to Done, or back to ToFix on "notyet"
 * or "reopen"; either open state can become LeftAsItIs. MayClose keeps the fixer from closing
 * their own fix unless they also wrote the comment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Comments
{
    /// <summary>
    /// A comment written in a drawing, and the answer when it is fixed.
    /// </summary>
    /// <remarks>
    /// The comment exists the moment its first line (a snap) has been read. Folding the
    /// lines in order gives the comment as it stands now. The numbers are never used twice.
    /// </remarks>
    public sealed class Comment
    {
        public int Number;                      // C-01 …
        public CommentState State;
        public List<CommentLine> Lines = new List<CommentLine>();
        /// <summary>
        /// Lines that Fold rejected, in sorted order; none of them changed any field.
        /// </summary>
        public List<CommentLine> Refused = new List<CommentLine>();

        /// <summary>
        /// Set only by an accepted "snap"; until then Fold refuses every other act.
        /// </summary>
        public bool Exists;
        public string Writer = "";              // the seat that wrote it
        public string WriterName = "";
        public string Text = "";
        public string For = "";                 // an identity, or "" / "anyone"
        public string ForName = "";             // what to print: a seat, or "Anyone"
        public string From = "";                // my work | client | my manager | …
        public string Reply = "";               // the client's own words, when From is "client"
        public bool BeforeIssue;
        public List<CommentSpot> Spots = new List<CommentSpot>();
        public List<string> Photos = new List<string>();
        public System.DateTime Created;

        public string Fixer = "";
        public string FixerName = "";
        public string Response = "";
        public System.DateTime? FixedAt;
        /// <summary>
        /// True only after a "seen" line; "fixed" and "reopen" set it back to false.
        /// </summary>
        public bool SeenBySuite;

        public string Checker = "";
        public string CheckerName = "";
        public System.DateTime? ClosedAt;
        public string BackWords = "";
        public string Reason = "";

        /// <summary>
        /// Grows on "bound" and shrinks on "unbound", which matches on the drawing path without
        /// regard to case.
        /// </summary>
        public List<CommentBinding> Bound = new List<CommentBinding>();
        public string Row = "", RowIn = "";

        // ----- words ---------------------------------------------------------

        /// <summary>"C-01".</summary>
        public string No { get { return Words(Number); } }
        /// <summary>
        /// The "00" format pads to at least two digits, so 7 gives "C-07" while 123 gives "C-123".
        /// </summary>
        public static string Words(int number) { return "C-" + number.ToString("00", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Done and LeftAsItIs count as closed; the two working states count as open.
        /// </summary>
        public bool Open { get { return State == CommentState.ToFix || State == CommentState.ToCheck; } }

        /// <summary>The last line that said anything about the comment — when it was last thought about.</summary>
        public CommentLine Last { get { return Lines.Count == 0 ? null : Lines[Lines.Count - 1]; } }

        public string StateWords
        {
            get
            {
                // Any state other than the three named here prints as "Left As It Is".
                return State == CommentState.ToFix ? "To Fix"
                     : State == CommentState.ToCheck ? "To Check"
                     : State == CommentState.Done ? "Done"
                     : "Left As It Is";
            }
        }

        /// <summary>One line for a list.</summary>
        public string Title(int max)
        {
            // Line breaks become spaces so the title stays on one line; a null Text gives "".
            string text = (Text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            // With max 10 and a 15-character text, the first 9 characters are kept, trailing
            // spaces are trimmed, and "…" is added, giving at most 10 characters.
            return text.Length <= max ? text : text.Substring(0, Math.Max(1, max - 1)).TrimEnd() + "…";
        }

        /// <summary>True if the comment is on that drawing.</summary>
        public bool OnDrawing(string path, Func<string, string, bool> same)
        {
            // How paths are compared is left to the caller's function, so any normalising of paths
            // happens there.
            foreach (CommentSpot s in Spots) if (same(s.Drawing, path)) return true;
            return false;
        }

        // ----- what may be done ---------------------------------------------

        /// <summary>Why this seat may not make this change; or null.</summary>
        public string Refuse(string act, string seat)
        {
            // Each act first needs the comment to exist, then a state it may start from; the
            // result is the reason text, or null when allowed.
            switch (act)
            {
                // Once a snap is accepted, every later snap for the same number is refused, so the
                // first one in sort order wins.
                case "snap": return Exists ? No + " is already written (a number is never used twice)." : null;
                case "edit":
                case "spot":
                    if (!Exists) return "the comment is not there.";
                    if (!Open) return No + " is closed (" + StateWords + ").";
                    return null;
                // Both kinds of fix can only follow ToFix.
                case "seen":
                case "fixed":
                    if (!Exists) return "the comment is not there.";
                    if (State != CommentState.ToFix) return No + " is " + StateWords + ", not To Fix.";
                    return null;
                case "notyet":
                    if (!Exists) return "the comment is not there.";
                    if (State != CommentState.ToCheck) return No + " is " + StateWords + ", not To Check.";
                    return null;
                case "done":
                    if (!Exists) return "the comment is not there.";
                    if (State != CommentState.ToCheck) return No + " is " + StateWords + ": Done follows a fix (To Check).";
                    // Done needs ToCheck and also the close rule from MayClose.
                    return MayClose(seat) ? null : DoneRule(seat);
                // Left As It Is can close from either open state, under the same close rule as
                // Done.
                case "left":
                    if (!Exists) return "the comment is not there.";
                    if (!Open) return No + " is already closed (" + StateWords + ").";
                    return MayClose(seat) ? null : DoneRule(seat);
                // Reopen is allowed only from a closed state.
                case "reopen":
                    if (!Exists) return "the comment is not there.";
                    return Open ? No + " is open already." : null;
                // Binding needs only existence, so it also works on closed comments.
                case "bound":
                case "unbound":
                    return Exists ? null : "the comment is not there.";
                default:
                    // An unknown act is always refused, so Fold files it under Refused.
                    return "\"" + act + "\" is not a change a comment knows.";
            }
        }

        /// <summary>The writer closes their own comment; anyone but the fixer closes it otherwise.</summary>
        public bool MayClose(string seat)
        {
            // An empty seat can never close a comment.
            if (string.IsNullOrEmpty(seat)) return false;
            // The writer is checked first, so a writer who fixed the comment can still close it.
            // If A writes and B fixes, A and C may close it but B may not. After "seen", Fixer is
            // "", so any non-empty seat may close it.
            if (string.Equals(seat, Writer, StringComparison.Ordinal)) return true;
            return !string.Equals(seat, Fixer, StringComparison.Ordinal);
        }

        private string DoneRule(string seat)
        {
            // Says "you" when the refused seat is the fixer; otherwise it names the fixer.
            return No + " was fixed by " + (string.Equals(seat, Fixer, StringComparison.Ordinal) ? "you" : FixerName)
                + ": the check is a second pair of eyes — the writer (" + WriterName + ") or anyone but the fixer closes it.";
        }

        // ----- folding -------------------------------------------------------

        /// <summary>Time order, then seat, then id — the same answer on every seat.</summary>
        public static int Order(CommentLine a, CommentLine b)
        {
            // Utc values compare as plain text, so they sort in time order only if every seat
            // writes them in the same format. Nulls count as "", and ties fall to seat and then
            // id.
            int c = string.CompareOrdinal(a.Utc ?? "", b.Utc ?? "");
            if (c != 0) return c;
            c = string.CompareOrdinal(a.Seat ?? "", b.Seat ?? "");
            if (c != 0) return c;
            return string.CompareOrdinal(a.Id ?? "", b.Id ?? "");
        }

        public static Comment Fold(int number, IEnumerable<CommentLine> lines)
        {
            // Each fold starts from an empty comment, so the result depends only on the lines
            // given.
            var c = new Comment { Number = number };
            // The lines are copied first, so sorting leaves the caller's sequence untouched.
            var ordered = new List<CommentLine>(lines);
            ordered.Sort(Order);
            foreach (CommentLine l in ordered)
            {
                // A line that sorts before the snap is refused for good; it is not replayed once
                // the snap has been applied.
                if (l.Act != "snap" && !c.Exists) { c.Refused.Add(l); continue; }   // it never was written
                // Refuse sees the state built from the earlier lines, so the same line may be
                // accepted or refused depending on what came before it.
                if (c.Refuse(l.Act, l.Seat) != null) { c.Refused.Add(l); continue; }
                // Apply runs before the line is added, so Last is always the latest accepted line.
                c.Apply(l);
                c.Lines.Add(l);
            }
            return c;
        }

        private void Apply(CommentLine l)
        {
            switch (l.Act)
            {
                case "snap":
                    Exists = true;
                    Writer = l.Seat; WriterName = l.Name;
                    Text = l.Words ?? ""; For = l.For ?? ""; ForName = l.ForName ?? "";
                    From = l.From ?? ""; Reply = l.Reply ?? ""; BeforeIssue = l.BeforeIssue == true;
                    Spots.AddRange(l.Spots);
                    Photos.AddRange(l.Photos);
                    Created = l.When;
                    State = CommentState.ToFix;
                    Row = l.Row ?? "";
                    RowIn = l.RowIn ?? "";
                    break;
                case "edit":
                    // Only the writer can change the text; edits from other seats still change the
                    // other fields.
                    if (!string.IsNullOrEmpty(l.Words) && string.Equals(l.Seat, Writer, StringComparison.Ordinal)) Text = l.Words;
                    // The target changes when For names someone, or when it is "" with ForName
                    // "Anyone". A null For, or "" with any other name, keeps the current target.
                    if (l.For != null && (l.For.Length > 0 || l.ForName == "Anyone")) { For = l.For; ForName = l.ForName ?? ""; }
                    // A null BeforeIssue means the edit leaves the flag as it is.
                    if (l.BeforeIssue != null) BeforeIssue = l.BeforeIssue.Value;
                    if (!string.IsNullOrEmpty(l.Reply)) Reply = l.Reply;
                    // Edits stop adding photos once there are three; a snap adds its photos with
                    // no limit.
                    foreach (string p in l.Photos) if (Photos.Count < 3) Photos.Add(p);
                    break;
                case "spot":
                    Spots.AddRange(l.Spots);
                    break;
                case "fixed":
                    // Whoever marks it fixed becomes the Fixer, and MayClose later keeps that seat
                    // from closing it.
                    State = CommentState.ToCheck;
                    Fixer = l.Seat; FixerName = l.Name;
                    Response = l.Words ?? ""; SeenBySuite = false;
                    FixedAt = l.When;
                    break;
                case "seen":
                    State = CommentState.ToCheck;
                    // Fixer is left empty, so MayClose lets any non-empty seat close the comment.
                    Fixer = ""; FixerName = "the suite";
                    Response = l.Words ?? ""; SeenBySuite = true;
                    FixedAt = l.When;
                    break;
                case "notyet":
                    State = CommentState.ToFix;
                    BackWords = l.Words ?? "";
                    // Sends it back to the seat that fixed it. After "seen", Fixer is empty, so
                    // the target stays unchanged. Fixer and FixedAt are kept.
                    if (!string.IsNullOrEmpty(Fixer)) { For = Fixer; ForName = FixerName; }   // back to the fixer
                    break;
                case "done":
                    State = CommentState.Done;
                    Checker = l.Seat; CheckerName = l.Name;
                    ClosedAt = l.When;
                    break;
                case "left":
                    State = CommentState.LeftAsItIs;
                    Checker = l.Seat; CheckerName = l.Name;
                    ClosedAt = l.When; Reason = l.Words ?? "";
                    break;
                case "reopen":
                    State = CommentState.ToFix;
                    // Clears the fixer and both times, so the sheet's Fixed By and Checked columns
                    // show nothing until the comment is fixed and closed again.
                    BackWords = l.Words ?? ""; Fixer = ""; FixerName = "";
                    SeenBySuite = false; FixedAt = null; ClosedAt = null;
                    break;
                case "bound":
                    Bound.Add(new CommentBinding { Drawing = l.BindDrawing ?? "", Handles = l.BindHandles ?? "", Letter = l.BindLetter ?? "", By = l.Name, When = l.When });
                    break;
                case "unbound":
                    // Removes every binding in that drawing when no handles are given; otherwise
                    // it removes only bindings whose handles match exactly.
                    Bound.RemoveAll(b => string.Equals(b.Drawing, l.BindDrawing ?? "", StringComparison.OrdinalIgnoreCase)
                        && (string.IsNullOrEmpty(l.BindHandles) || b.Handles == l.BindHandles));
                    break;
            }
        }

        /// <summary>One line of what happened, in words everybody can read.</summary>
        public static string Said(CommentLine l, Comment c)
        {
            // Builds the text from the line's own fields only.
            switch (l.Act)
            {
                case "snap":
                    string at = "";
                    // Only the first spot's drawing is named, shown without folder or extension.
                    if (l.Spots.Count > 0) at = " in " + System.IO.Path.GetFileNameWithoutExtension(l.Spots[0].Drawing ?? "");
                    // An empty ForName prints as "Anyone".
                    return l.Name + " snapped it" + at + ", for " + (string.IsNullOrEmpty(l.ForName) ? "Anyone" : l.ForName);
                case "edit": return l.Name + " changed it";
                case "spot": return l.Name + " added a spot" + (l.Spots.Count > 0 ? " in " + System.IO.Path.GetFileNameWithoutExtension(l.Spots[0].Drawing ?? "") : "");
                case "fixed": return l.Name + ": Fixed" + (string.IsNullOrEmpty(l.Words) ? "" : " · \"" + l.Words + "\"");
                case "seen": return "The suite saw it fixed" + (string.IsNullOrEmpty(l.Words) ? "" : " · " + l.Words) + " (on " + l.Name + "'s PC)";
                case "notyet": return l.Name + ": Not Yet" + (string.IsNullOrEmpty(l.Words) ? "" : " · \"" + l.Words + "\"");
                case "done": return l.Name + ": Done";
                case "left": return l.Name + ": Left As It Is · \"" + l.Words + "\"";
                case "reopen": return l.Name + " opened it again" + (string.IsNullOrEmpty(l.Words) ? "" : " · \"" + l.Words + "\"");
                case "bound": return l.Name + " bound it into " + System.IO.Path.GetFileNameWithoutExtension(l.BindDrawing ?? "") + " (Rev " + l.BindLetter + ")";
                case "unbound": return l.Name + " unbound it from " + System.IO.Path.GetFileNameWithoutExtension(l.BindDrawing ?? "");
                default: return l.Name + ": " + l.Act;
            }
        }
    }
}
