using System;
using System.IO;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// What a refusal on a read-only project or drawing says to a person:
    /// who holds it, the project code, and the way to ask for it.
    /// </summary>
    public static class SeatDoor
    {
        /// <summary>
        /// Begins with a space so it can be added straight after a sentence's full stop.
        /// </summary>
        public const string TakeOverTail = " Projects ▸ Take It Over to work on it here.";

        /// <summary>Why the opened job is read-only here, or null when it is not.</summary>
        public static string JobWhy()
        { return JobWhy(null); }

        /// <summary>The same, naming the work.</summary>
        public static string JobWhy(string what)
        {
            if (!ManySeats.On) return null;
            if (!Data.Db.ReadingJob) return null;
            string why = Data.Db.ReadingWhy;
            // A reason already set for the read-only state wins over the sentence built here.
            if (!string.IsNullOrEmpty(why)) return why;
            bool holderAway = false;
            // Any failure reading the ask state counts as the holder being present, so the ask
            // door is offered rather than takeover.
            try { var r = JobAskDoor.Now(); holderAway = r != null && r.TakeOpen; }
            catch { holderAway = false; }
            return JobSentence(Data.Db.ReadingHolder, CurrentCode(), what, holderAway);
        }

        /// <summary>The tail of "nothing was …." — the one thing the work does there.</summary>
        public static string NotDone(string what)
        {
            // Any wording holding "tag", in any case, is taken as tagging work.
            return (what ?? "").ToLowerInvariant().Contains("tag") ? "nothing was tagged" : "nothing was placed or written";
        }

        public static string JobSentence(string holder, string code)
        { return JobSentence(holder, code, null, false); }

        public static string JobSentence(string holder, string code, string what)
        { return JobSentence(holder, code, what, false); }

        public static string JobSentence(string holder, string code, string what, bool holderAway)
        {
            string who = People.Say(holder);
            // An unnamed holder reads "Another person"; with no code the project reads "this
            // project".
            return (who.Length == 0 ? "Another person" : who)
                + " holds " + (string.IsNullOrEmpty(code) ? "this project" : code)
                + ", so this PC reads it: " + NotDone(what) + "." + DoorTail(holder, holderAway);
        }

        /// <summary>
        /// The way to act: "Projects ▸ Take It Over" when the holder is away,
        /// otherwise the ask door for the holder.
        /// </summary>
        public static string DoorTail(string holder, bool holderAway)
        {
            if (holderAway) return TakeOverTail;
            return " Projects ▸ " + JobAskDoor.AskWord(JobAskDoor.FirstOf(holder)) + ".";
        }

        /// <summary>WHY without its door line — when the caller names the door itself.</summary>
        public static string WithoutDoor(string why)
        {
            string w = why ?? "";
            // The last " Projects ▸ " is the door line's start; if it is absent or first the text
            // comes back whole.
            int at = w.LastIndexOf(" Projects ▸ ", StringComparison.Ordinal);
            return at <= 0 ? w : w.Substring(0, at);
        }

        public static string NotPlaced(string dwgPath, bool readOnly)
        {
            if (!ManySeats.On) return null;
            if (Data.Db.ReadingJob)
            {
                string code = CurrentCode();
                // When a reason is set the holder is left out, so the line reads "this PC only
                // reads" rather than naming someone.
                return NotPlacedJob(string.IsNullOrEmpty(Data.Db.ReadingWhy) ? Data.Db.ReadingHolder : null, code);
            }
            // The drawing line is given only when DrawingWhy would explain it, so a read-only
            // drawing with no project open gets null.
            if (DrawingWhy(dwgPath, readOnly) == null) return null;
            return NotPlacedDrawing(System.IO.Path.GetFileNameWithoutExtension(dwgPath), DwlOwner(dwgPath));
        }

        public static string NotPlacedJob(string holder, string code)
        {
            string who = People.Say(holder);
            string what = string.IsNullOrEmpty(code) ? "this project" : code;
            return who.Length == 0 ? ("Not placed: this PC only reads " + what)
                                   : ("Not placed: " + who + " holds " + what);
        }

        public static string NotPlacedDrawing(string name, string who)
        {
            string whoSay = People.Say(who);
            return "Not placed: " + (string.IsNullOrEmpty(name) ? "this drawing" : name)
                + " is read-only here" + (whoSay.Length == 0 ? "" : " (open by " + whoSay + ")");
        }

        /// <summary>The same for drawing work.</summary>
        public static string DrawingWhy(string dwgPath, bool readOnly)
        {
            if (!readOnly || string.IsNullOrEmpty(dwgPath) || !ManySeats.On) return null;
            // No project open: nothing to say beyond the bare read-only reason.
            try { if (Data.Db.GetCurrentProject() == null) return null; } catch { return null; }
            return DrawingSentence(Path.GetFileNameWithoutExtension(dwgPath), DwlOwner(dwgPath));
        }

        public static string DrawingSentence(string name, string who)
        {
            string whoSay = People.Say(who);
            return (string.IsNullOrEmpty(name) ? "This drawing" : name)
                + " is read-only here" + (whoSay.Length == 0 ? "" : " (open by " + whoSay + ")")
                + ". Nothing was placed or written.";
        }

        public static string DwlOwner(string dwgPath)
        {
            try
            {
                string dwl = SafeDwg.LockFileOnDisk(dwgPath);
                if (dwl == null) return null;
                string text = SafeDwg.LockFileText(dwl);
                if (text == null) return null;
                // The lock file's first line is taken as the user and the second as the PC; "bob"
                // and "PC7" give "bob@PC7", and a user already holding "@" stays as it is.
                var lines = text.Replace("\r", "").Split('\n');
                string user = lines.Length > 0 ? lines[0].Trim() : "";
                string pc = lines.Length > 1 ? lines[1].Trim() : "";
                // No user name means no owner to show, even when a PC is named.
                if (user.Length == 0) return null;
                return pc.Length > 0 && user.IndexOf('@') < 0 ? user + "@" + pc : user;
            }
            catch { return null; }
        }

        private static string CurrentCode()
        {
            try
            {
                var p = Data.Db.GetCurrentProject();
                // The project code is preferred, with the name used when the code is empty.
                return p == null ? null : (string.IsNullOrEmpty(p.Code) ? p.Name : p.Code);
            }
            catch { return null; }
        }
    }
}
