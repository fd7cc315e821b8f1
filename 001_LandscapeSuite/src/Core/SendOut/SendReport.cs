/*
 * Holds the outcome of one send, from the check through to the files written. FromCheck creates it
 * in the NothingSentYet state. Sent, Stopped or StoppedAtBind then move it to SentWhole or
 * Stopped. Parties and their Files are filled in as the package is built. The text members (Title,
 * Lead, StateWord, StateLine, FileName) and the static helpers turn those fields into the wordings
 * the report writers print. A size of -1 means unknown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.SendOut
{
    /// <summary>What a send did, or would do: The Check, and once the package is
    /// built, every party and file with its size and SHA-256.</summary>
    public sealed class SendReport
    {
        public Outcome State;
        public SendCheck.Result Check;
        public bool CopyOnly;

        /// <summary>
        /// Null strings become empty. At is taken from the check when there is one, so the report
        /// and the check show the same time.
        /// </summary>
        public static SendReport FromCheck(string project, string issueName, string transmittal, SendCheck.Result check)
        {
            return new SendReport
            {
                Project = project ?? "",
                IssueName = issueName ?? "",
                Transmittal = transmittal ?? "",
                At = check != null ? check.At : DateTime.Now,
                Check = check,
                State = Outcome.NothingSentYet
            };
        }

        /// <summary>
        /// StoppedAt is cleared so that a report marked Stopped earlier no longer shows its stop
        /// text once it is sent.
        /// </summary>
        public void Sent(TimeSpan took, string shelf)
        {
            State = Outcome.SentWhole;
            Took = took;
            Shelf = shelf ?? "";
            StoppedAt = "";
        }

        /// <summary>
        /// Shelf and Parties are left as they are.
        /// </summary>
        public void Stopped(string where, TimeSpan took)
        {
            State = Outcome.Stopped;
            StoppedAt = where ?? "";
            Took = took;
        }

        /// <summary>
        /// When BindReadBack.Row gives null for this bind, it returns false and changes nothing.
        /// Otherwise it adds the row to Check.General, first creating an empty check stamped with
        /// the report's At if there is none, and marks the report as Stopped.
        /// </summary>
        public bool StoppedAtBind(BindReadBack.Result bind, TimeSpan took)
        {
            var row = BindReadBack.Row(bind);
            if (row == null) return false;
            if (Check == null) Check = new SendCheck.Result { At = At };
            Check.General.Add(row);
            Stopped("Stopped: " + BindReadBack.StoppedAt(bind), took);
            return true;
        }

        public string Title
        {
            get
            {
                // With an issue this reads "Send Report · " plus Lead(). A copy-only report with
                // no issue gets "· A Copy Out" instead. A trimmed transmittal is added last.
                string title = "Send Report";
                if (!string.IsNullOrWhiteSpace(IssueName)) title += " · " + Lead();
                else if (CopyOnly) title += " · A Copy Out";
                if (!string.IsNullOrWhiteSpace(Transmittal)) title += " · " + Transmittal.Trim();
                return title;
            }
        }

        /// <summary>
        /// The project is prefixed only when the short issue name does not already start with it
        /// and a space, ignoring case. For project "Oak": "oak Stage 2" stays as it is, and "Stage
        /// 2" becomes "Oak Stage 2".
        /// </summary>
        public string Lead()
        {
            string issue = LandscapeSuite.Core.IssueName.Short((IssueName ?? "").Trim());
            string project = (Project ?? "").Trim();
            if (project.Length == 0 || issue.StartsWith(project + " ", StringComparison.OrdinalIgnoreCase)) return issue;
            return project + " " + issue;
        }

        public string StateWord
        {
            get
            {
                if (State == Outcome.SentWhole) return "Sent Whole";
                if (State == Outcome.Stopped) return !string.IsNullOrEmpty(StoppedAt) ? StoppedAt : "Stopped";
                return "Nothing Sent Yet";
            }
        }

        public string StateLine
        {
            get
            {
                // The invariant culture keeps month abbreviations the same on every PC.
                string at = At.ToString("d MMM HH:mm", CultureInfo.InvariantCulture);
                if (State == Outcome.NothingSentYet)
                    return at + " · The Check alone: What Happened lists every file once the package is built";
                // Sends shorter than a second show no duration at all.
                string took = Took.TotalSeconds < 1 ? "" : " · took " + TookText(Took);
                if (State == Outcome.Stopped)
                    return at + took + " · the Issues shelf unchanged, no letter, no Issue Record, the transmittal number not used";
                int files = Parties.Sum(p => p.Files.Count);
                // Math.Max turns an unknown size of -1 into 0, so unknown zips add nothing. If the
                // total is 0, no size is shown.
                long bytes = Parties.Sum(p => Math.Max(0L, p.ZipBytes));
                // "part" plus "y" or "ies" gives "1 party" and "2 parties".
                return at + took + " · " + Parties.Count + " part" + (Parties.Count == 1 ? "y" : "ies") +
                       " · " + files + " file" + (files == 1 ? "" : "s") +
                       (bytes > 0 ? " · " + Size(bytes) : "") +
                       (string.IsNullOrEmpty(Shelf) ? "" : " · " + Shelf);
            }
        }

        public static string Counts(SendCheck.Result c)
        {
            if (c == null) return "Not Checked";
            // The verb agrees with the count: "1 Stops the Send", "2 Stop the Send".
            return c.Stops + (c.Stops == 1 ? " Stops" : " Stop") + " the Send · " + c.Amber + " to Look At · " + c.Fine + " Fine";
        }

        /// <summary>
        /// Below 100 KB (102400 bytes) the size shows as whole KB with a minimum of 1: 300 bytes
        /// gives "1 KB" and 51200 gives "50 KB". Larger sizes show as MB with one decimal: 1572864
        /// gives "1.5 MB". A negative size means unknown and shows a dash.
        /// </summary>
        public static string Size(long bytes)
        {
            if (bytes < 0) return "—";
            if (bytes < 102400) return Math.Max(1, (int)Math.Round(bytes / 1024.0)) + " KB";
            return (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }

        /// <summary>
        /// Up to 9 characters are shown whole. Longer hashes keep the first four and the last four
        /// around an ellipsis, and an empty one shows a dash.
        /// </summary>
        public static string ShortSha(string sha)
        {
            string s = (sha ?? "").Trim();
            if (s.Length <= 9) return s.Length != 0 ? s : "—";
            return s.Substring(0, 4) + "…" + s.Substring(s.Length - 4);
        }

        /// <summary>
        /// 125 seconds gives "2 min 5 s". Under a minute the seconds are rounded with a minimum of
        /// 1, so 0.4 s gives "1 s".
        /// </summary>
        static string TookText(TimeSpan t)
        {
            if (t.TotalMinutes >= 1) return (int)t.TotalMinutes + " min " + t.Seconds + " s";
            return Math.Max(1, (int)Math.Round(t.TotalSeconds)) + " s";
        }

        public string FileName(string ext)
        {
            string project = (Project ?? "").Trim();
            string issue = LandscapeSuite.Core.IssueName.Short((IssueName ?? "").Trim());
            // The project prefix is removed here because ProjectHomes.FileName gets the project as
            // its own argument. For project "Oak", "Oak Stage 2" becomes "Stage 2 Send Report".
            if (project.Length > 0 && issue.StartsWith(project + " ", StringComparison.OrdinalIgnoreCase))
                issue = issue.Substring(project.Length + 1);
            string what = (issue.Length == 0 ? (CopyOnly ? "A Copy Out" : "Issue") : issue) + " Send Report";
            // A missing project falls back to "Project" and a null ext to ".pdf".
            return ProjectHomes.FileName(string.IsNullOrEmpty(Project) ? "Project" : Project, what, At, ext ?? ".pdf");
        }

        public static string GroupHead(SendCheck.SheetGroup g)
        {
            if (g == null) return "";
            // Layout names are added after a middle dot only when the group has any.
            return g.Name + "  —  " + g.Line + (g.Layouts.Count > 0 ? " · " + string.Join(", ", g.Layouts.ToArray()) : "");
        }

        public static string ToneWord(SendCheck.Tone t)
        {
            if (t == SendCheck.Tone.Stop) return "Stops";
            if (t == SendCheck.Tone.Amber) return "Amber";
            return "Fine";
        }

        public string Project = "";
        public string IssueName = "";
        public string Transmittal = "";
        public DateTime At = DateTime.Now;
        public string StoppedAt = "";
        public TimeSpan Took = TimeSpan.Zero;
        public string Shelf = "";
        public readonly List<Party> Parties = new List<Party>();
        public readonly List<string> Kept = new List<string>();

        public sealed class Party
        {
            public string Head { get { return Name + (string.IsNullOrEmpty(Form) ? "" : " · " + Form); } }
            public string Name = "";
            public string Form = "";
            public string Zip = "";
            /// <summary>
            /// -1 means the zip size is unknown. Size prints a dash and StateLine counts it as 0.
            /// </summary>
            public long ZipBytes = -1;
            public readonly List<FileDone> Files = new List<FileDone>();
        }

        public sealed class FileDone
        {
            /// <summary>
            /// When greater than 1, the PDF's size column shows this line count instead of Bytes.
            /// </summary>
            public int Lines;
            public string Name = "";
            public string What = "";
            public string Note = "";
            public string Sha256 = "";
            /// <summary>
            /// -1 means unknown. The PDF shows a dash and the Excel size cell is left blank.
            /// </summary>
            public long Bytes = -1;
        }

        public enum Outcome
        {
            NothingSentYet = 0,
            SentWhole = 1,
            Stopped = 2,
        }
    }
}
