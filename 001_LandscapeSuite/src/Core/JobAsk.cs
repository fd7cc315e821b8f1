using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Asking for a project held by another seat: one asker at a time, the holder answers (hand it over,
    /// later, or not now), and handing over writes the project back and moves the claim to the asker.
    /// The ask and answer files live beside the project's own file.
    /// </summary>
    public static class JobAsk
    {
        /// <summary>The ask folder beside the job file.</summary>
        public const string Folder = "asks";

        /// <summary>The ask folder beside a job file.</summary>
        public static string DirOf(string jobFile) { return SeatAsk.DirOf(jobFile); }

        /// <summary>The project's own file. Null when it cannot be resolved.</summary>
        private static string HomeOf(string pid)
        {
            // Any failure to resolve the file is treated like a missing file, so callers check
            // only for null.
            try { return Db.ProjectFileOf(pid); } catch { return null; }
        }

        /// <summary>The project's code (or name) for a message, when it is the current project.</summary>
        private static string CodeOf(string pid)
        {
            try
            {
                var cur = Db.GetCurrentProject();
                // Only the current project has its code looked up; any other pid reads "the
                // project".
                if (cur != null && cur.Id == pid)
                    return string.IsNullOrEmpty(cur.Code) ? cur.Name : cur.Code;
            }
            catch { }
            return "the project";
        }

        /// <summary>The asks beside a job file.</summary>
        public static List<SeatAsk.Ask> Read(string jobFile)
        {
            return SeatAsk.Asks(jobFile, "job");
        }

        /// <summary>Ask the holder for the project.</summary>
        /// <returns>what the person is told in one short sentence.</returns>
        public static string AskFor(string pid)
        {
            // Asks only work with Many Seats on; no file is touched without it.
            if (!ManySeats.On)
                return "Ask for the project needs Settings ▸ The Program ▸ Many Seats on this PC.";
            if (string.IsNullOrEmpty(pid))
                return "no project is open.";
            string code = CodeOf(pid);
            string home = HomeOf(pid);
            if (string.IsNullOrEmpty(home) || !File.Exists(home))
                return code + "'s project file is not where it was.";

            var claim = ProjectClaim.Read(pid);
            // The claim is checked before writing, so holding the project yourself or an unheld
            // project never writes an ask.
            if (claim.Mine)
                return "you hold " + code + " already.";
            if (!claim.Held)
                return "nobody holds " + code + ": it is yours at the next look.";

            string who = HolderName(home, claim);
            string said;
            // A false write with an existing path in said means this seat's ask file is already
            // there.
            if (!SeatAsk.WriteAsk(home, "job", out said))
            {
                if (said != null && File.Exists(said))
                    return "you asked " + who + " for " + code + " already; the note is on their screen.";
                return "the ask could not be written beside " + code + "'s file.";
            }
            // A fresh ask clears any Not now remembered from an earlier ask for this project.
            ForgetNotNow(pid);
            return "asked " + who + " for " + code + ". They see AutoCAD's note within about 10 s and answer Hand It Over, In 10 Minutes or Not Now.";
        }

        /// <summary>The holder's name for a message: their roster name, then their claim's label, then
        /// "the holder".</summary>
        private static string HolderName(string home, ProjectClaim.Holder h)
        {
            var pe = People.Of(People.ReadAll(home), h.SeatId);
            if (pe != null && !string.IsNullOrEmpty(pe.Name))
                return pe.Name;
            if (!string.IsNullOrEmpty(h.Label))
                return People.Say(h.Label);
            return "the holder";
        }

        /// <summary>Withdraws this seat's own ask for the project. Words for a ring line.</summary>
        public static string TakeBack(string pid)
        {
            if (!ManySeats.On)
                return "Take Back My Ask needs Settings ▸ The Program ▸ Many Seats on this PC.";
            string code = CodeOf(pid);
            string home = HomeOf(pid);
            // Only a missing path is checked here, so taking back an ask beside a moved file is
            // left to DeleteAsk.
            if (string.IsNullOrEmpty(home))
                return "no project is open.";
            if (!SeatAsk.DeleteAsk(home, "job"))
                return "you have no ask for " + code + " to take back.";
            return "your ask for " + code + " is taken back.";
        }

        /// <summary>Withdraws this seat's ask beside a job file already in hand.</summary>
        public static void Withdraw(string jobFile)
        {
            SeatAsk.DeleteAsk(jobFile, "job");
        }

        /// <summary>true when this seat has an ask out beside the job file.</summary>
        public static bool Asked(string jobFile)
        {
            return SeatAsk.Asked(jobFile, "job");
        }

        /// <summary>
        /// Both tables are static and shared across threads, so every read and write is done under
        /// a lock on its own table.
        /// </summary>
        private static readonly Dictionary<string, SeatAsk.Answer> _notNow = new Dictionary<string, SeatAsk.Answer>(StringComparer.Ordinal);
        /// <summary>
        /// This table is keyed by ask key rather than project, so a new ask from the same seat is
        /// not treated as already answered.
        /// </summary>
        private static readonly HashSet<string> _notNowGiven = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Remembers a Not now answer received for a project.</summary>
        public static void RememberNotNow(string pid, SeatAsk.Answer a)
        {
            if (string.IsNullOrEmpty(pid) || a == null) return;
            lock (_notNow) _notNow[pid] = a;
        }

        /// <summary>Forgets the remembered Not now for a project.</summary>
        public static void ForgetNotNow(string pid)
        {
            if (string.IsNullOrEmpty(pid)) return;
            lock (_notNow) _notNow.Remove(pid);
        }

        /// <summary>The remembered Not now for pid, null when there is none.</summary>
        public static SeatAsk.Answer NotNowOf(string pid)
        {
            if (string.IsNullOrEmpty(pid)) return null;
            lock (_notNow) { SeatAsk.Answer a; return _notNow.TryGetValue(pid, out a) ? a : null; }
        }

        /// <summary>One line for an ask: who, which project, since when.</summary>
        public static string NoteWords(SeatAsk.Ask a, string code)
        {
            // Times are shown as HH:mm in the invariant culture, so a 24-hour clock is used
            // whatever the locale.
            return (string.IsNullOrEmpty(a.Name) ? "Someone" : a.Name) + " asks for " + (code ?? "the project")
                + (a.When.HasValue ? " (" + a.When.Value.ToString("HH:mm", CultureInfo.InvariantCulture) + ")" : "") + ".";
        }

        /// <summary>true when this exact ask was already answered Not now from this seat.</summary>
        public static bool NotNowGiven(SeatAsk.Ask a)
        {
            lock (_notNowGiven) return a != null && _notNowGiven.Contains(a.Key);
        }

        /// <summary>Answers an ask: the answer is written beside the project's file. Refuses when this seat
        /// no longer holds the project or the ask is gone. A "later" without minutes means 10 minutes.
        /// Words for a ring line.</summary>
        public static string Answer(string pid, string askerSeat, string word, int minutes, out bool done)
        {
            done = false;
            if (!ManySeats.On)
                return "Answering an ask needs Settings ▸ The Program ▸ Many Seats on this PC.";
            string code = CodeOf(pid);
            string home = HomeOf(pid);
            if (string.IsNullOrEmpty(home) || !File.Exists(home))
                return code + "'s project file is not where it was.";
            // The seat must still hold the claim and be allowed to write the job; either failing
            // refuses the answer.
            if (!ProjectClaim.Read(pid).Mine || Db.DeniesJobWrites(pid))
                return "you do not hold " + code + " any more.";

            SeatAsk.Ask ask = null;
            // When one seat has several asks, the last one read wins.
            foreach (var a in Read(home))
                if (string.Equals(a.SeatId, askerSeat, StringComparison.Ordinal))
                    ask = a;
            if (ask == null)
                return "the ask is not there any more (they took it back, or have the project already).";

            // "later" without minutes is the pane's In 10 Minutes.
            if (word == "later" && minutes <= 0)
                minutes = 10;
            // Nothing is remembered until the answer file is written, so a failed write leaves no
            // Not now given.
            if (!SeatAsk.WriteAnswer(home, ask, word, minutes))
                return "the answer could not be written beside " + code + "'s file.";
            done = true;
            string them = string.IsNullOrEmpty(ask.Name) ? "They" : ask.Name;
            if (word == "notnow")
            {
                lock (_notNowGiven) _notNowGiven.Add(ask.Key);
                return them + " is told Not Now within about 10 s; " + code + " stays yours.";
            }
            // The deadline shown is this seat's clock plus the minutes: 10 minutes at 14:55 reads
            // "by 15:05".
            return them + " is told " + Core.JobAskDoor.LaterWords(minutes) + " (by " + SeatClock.Now.AddMinutes(minutes).ToString("HH:mm", CultureInfo.InvariantCulture) + ") within about 10 s; a minute before then, your note reminds you.";
        }

        /// <summary>Tidies the answers beside a job file.</summary>
        public static void LeaveAnswers(string jobFile)
        {
            SeatAsk.TidyAnswers(jobFile, null, true);
        }

        /// <summary>Hands the project over to the asker: writes the project back beside its file, and only
        /// on success writes the asker's claim, notes the takeover, tidies the answers and pulses the
        /// claim. Words for a ring line.</summary>
        public static string HandOver(string pid, string askerSeat, out bool done)
        {
            done = false;
            if (!ManySeats.On)
                return "Hand It Over needs Settings ▸ The Program ▸ Many Seats on this PC.";
            string code = CodeOf(pid);
            string home = HomeOf(pid);
            if (string.IsNullOrEmpty(home) || !File.Exists(home))
                return code + "'s project file is not where it was.";
            if (!ProjectClaim.Read(pid).Mine)
                return "you do not hold " + code + " any more.";

            SeatAsk.Ask ask = null;
            foreach (var a in Read(home))
                if (string.Equals(a.SeatId, askerSeat, StringComparison.Ordinal))
                    ask = a;
            if (ask == null)
                return "the ask is not there any more (they took it back, or have the project already).";

            Db.WriteBackOutcome wb = null;
            // The work goes back beside the project file before the claim moves, so the asker
            // never takes a claim on stale work.
            try { wb = Db.WriteBack(pid, "handed over to " + ask.Name); }
            catch (Exception ex) { Fault.Note("JobAsk.HandOver — the write-back", ex); return code + " was not handed over: its copy could not be written back (" + ex.Message + ")."; }
            // Unchanged and no copy count as success, since the project file already holds the
            // work; a null outcome also passes.
            if (wb != null && wb.Result != Db.WriteBackResult.Written && wb.Result != Db.WriteBackResult.Nothing && wb.Result != Db.WriteBackResult.NoCopy)
                return code + " was not handed over: " + (string.IsNullOrEmpty(wb.Said) ? "its copy could not be written back." : wb.Said);

            // Start and heartbeat share one moment so the new claim starts fresh, and the label
            // falls back to the asker's name.
            var asker = new JobSeats.Claim { SeatId = ask.SeatId, Label = string.IsNullOrEmpty(ask.Label) ? ask.Name : ask.Label, SinceUtc = SeatClock.UtcNow.ToString("o", CultureInfo.InvariantCulture), BeatUtc = SeatClock.UtcNow.ToString("o", CultureInfo.InvariantCulture) };
            // The claim may have moved while the write-back ran.
            if (!ProjectClaim.Read(pid).Mine)
                return "you do not hold " + code + " any more.";
            // The claim is written only after the write-back and the second hold check; if it
            // fails, the project file is already written back but the claim has not moved.
            if (!JobSeats.WriteClaim(home, asker))
                return code + " was not handed over: the claim beside its file could not be written.";
            try { JobSeats.AddTakeover(home, Seat.Label, asker.Label + " (handed over)"); }
            catch { /* the takeover note is best-effort */ }
            // From here on the handover counts as done; the steps after it only tidy and signal.
            done = true;
            // Each closing step notes its own fault, so one failure does not hide the others.
            try { LeaveAnswers(home); } catch (Exception ex) { Fault.Note("JobAsk.HandOver — the answers after", ex); }
            try { ProjectClaim.Pulse(pid); } catch (Exception ex) { Fault.Note("JobAsk.HandOver — the pulse after", ex); }
            return code + " is handed over to " + ask.Name + ": your work is written back, and this PC reads it now.";
        }
    }
}
