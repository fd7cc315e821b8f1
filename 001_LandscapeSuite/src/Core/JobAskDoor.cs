using System;
using System.Collections.Generic;
using System.Globalization;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The Reading band's words. Only when several seats are in use, this PC reads the open project, and
    /// it is held by another seat. The holder is named and every answer is timed.
    /// </summary>
    public static class JobAskDoor
    {
        /// <summary>
        /// A fixed word, not built from the holder's name, so it reads the same whatever the holder
        /// is called.
        /// </summary>
        public const string AskAgainWord = "Ask Again";
        public const string TakeBackWord = "Take Back My Ask";
        /// <summary>First name of a person: every sentence names the holder first.</summary>
        public static string FirstOf(string name)
        {
            // An empty short form falls back to "the Holder", so every sentence built on this
            // still has a subject.
            string s = People.Short(name);
            return s.Length > 0 ? s : "the Holder";
        }
        // With the people of the project given, first names that collide grow a surname initial.
        // With one argument it is the first name exactly.
        public static string ShortOf(string name)
        {
            // With no people list this is the same as FirstOf; the two differ only in the overload
            // below.
            string s = People.Short(name);
            return s.Length > 0 ? s : "the Holder";
        }
        public static string ShortOf(string name, List<People.Person> people)
        {
            // A null list means no collision check, so the plain first name is used.
            if (people == null) return ShortOf(name);
            List<string> names = new List<string>();
            // Null people and blank names are skipped, so they never count as a collision with the
            // holder's first name.
            foreach (People.Person p in people) if (p != null && !string.IsNullOrWhiteSpace(p.Name)) names.Add(p.Name);
            string s = People.Short(People.Say(name, people), names);
            return s.Length > 0 ? s : "the Holder";
        }
        private static string Hm(DateTime? t)
        {
            // An empty string for a missing time, so a sentence still reads, only without its
            // clock time.
            return t.HasValue ? t.Value.ToString("HH:mm", CultureInfo.InvariantCulture) : "";
        }

        /// <summary>The band's first sentence when there is nothing to add.</summary>
        public static string BandText(string code)
        {
            return "You are reading " + (string.IsNullOrEmpty(code) ? "this project" : code) + ". Changes need the project.";
        }
        /// <summary>A delay stated: "10 More Minutes" reads as a second delay on top of the one just said.</summary>
        public static string LaterWords(int minutes)
        {
            // Exactly 10 gets "In 10 Minutes", and any other positive number reads as more minutes
            // on top of that.
            if (minutes == 10) return "In 10 Minutes";
            if (minutes > 0) return minutes.ToString(CultureInfo.InvariantCulture) + " More Minutes";
            // Zero or a negative delay falls back to the default wording instead of printing "0
            // More Minutes".
            return "In 10 Minutes";
        }
        /// <summary>The band's words for the holder's answer and its standing (Asked, Answered With A Delay, Not Now, Away).
        /// Each names the holder first.</summary>
        public static string BandWords(Reading r)
        {
            if (r == null) return "";
            string code = string.IsNullOrEmpty(r.Code) ? "this project" : r.Code;
            string first = string.IsNullOrEmpty(r.HolderFirst) ? "the Holder" : r.HolderFirst;
            // Away is checked first, so an away holder's band never shows a delay or a Not Now; a
            // standing ask is still mentioned.
            if (r.Away) return "You are reading " + code + ". " + first + " is away since " + Hm(r.AwaySince) + "." + (r.Asked ? " Your ask stays." : "");
            // A holder's delay comes before the plain Asked sentence, because the delay is only
            // set when this PC has asked.
            if (r.Later != null) return "You are reading " + code + ". " + first + " answered at " + Hm(r.Later.When)
                + ": " + LaterWords(r.Later.Minutes) + " (by " + Hm(r.Later.Until) + "). Your ask stays.";
            if (r.Asked) return BandText(r.Code) + " You asked " + first + "; the note is on their screen.";
            // Not Now is only set when this PC has no standing ask, so it never meets the Asked
            // branch.
            if (r.NotNow != null) return "You are reading " + code + ". " + first + ": Not Now (" + Hm(r.NotNow.When) + ").";
            return BandText(r.Code);
        }

        /// <summary>The ask ribbon tile's word once the holder has a name: "Ask Anna for the Project" instead of "Ask the Holder".</summary>
        public static string AskWord(string holderFirst)
        {
            return "Ask " + (string.IsNullOrEmpty(holderFirst) ? "the Holder" : holderFirst) + " for the Project";
        }

        /// <summary>The Projects-window line when there is nothing more to say: the project, Reading, and who has it.</summary>
        public static string PaneText(string code, string holderFirst)
        {
            return (string.IsNullOrEmpty(code) ? "Project" : code) + " · Reading · "
                + (string.IsNullOrEmpty(holderFirst) ? "someone" : holderFirst) + " has it › Ask";
        }
        /// <summary>The Projects-window line with the holder's answer and standing.</summary>
        public static string PaneWords(Reading r)
        {
            if (r == null) return "";
            string code = string.IsNullOrEmpty(r.Code) ? "Project" : r.Code;
            string first = string.IsNullOrEmpty(r.HolderFirst) ? "someone" : r.HolderFirst;
            // The checks run in the same order as BandWords, so the pane and the band always tell
            // the same state.
            if (r.Away) return code + " · Reading · " + first + " is away";
            if (r.Later != null) return code + " · Reading · " + first + ": " + LaterWords(r.Later.Minutes);
            // The ask time is added only when it is known; without it the line ends at the
            // holder's name.
            if (r.Asked) return code + " · Reading · Asked " + first + (r.AskedAt.HasValue ? " " + Hm(r.AskedAt) : "");
            if (r.NotNow != null) return code + " · Reading · " + first + ": Not Now › Ask Again";
            return PaneText(r.Code, r.HolderFirst);
        }

        /// <summary>The words the band writes under its first sentence. Holder first; nothing row-shaped.</summary>
        public static string LaterNote(SeatAsk.Answer a)
        {
            // A blank ByName becomes "The holder", so the sentence still starts with who answered.
            return (string.IsNullOrEmpty(a.ByName) ? "The holder" : a.ByName) + ": " + LaterWords(a.Minutes) + " (" + Hm(a.When) + ").";
        }
        public static string LaterNote2(SeatAsk.Answer a, string code)
        {
            return "You get " + (string.IsNullOrEmpty(code) ? "the project" : code) + " by " + Hm(a.Until) + ", or a word if " + FirstOf(a.ByName) + " changes it.";
        }
        public static string NotNowNote(SeatAsk.Answer a)
        {
            return (string.IsNullOrEmpty(a.ByName) ? "The holder" : a.ByName) + ": Not Now (" + Hm(a.When) + ").";
        }
        public static string NotNowNote2(string code)
        {
            return "Your ask is taken back. Ask Again when you need " + (string.IsNullOrEmpty(code) ? "the project" : code) + ".";
        }
        public static string AwayNote(string name, DateTime? since)
        {
            return (string.IsNullOrEmpty(name) ? "The holder" : name) + " is away since " + Hm(since) + ".";
        }
        public static string AwayNote2(string code)
        {
            return "Take It Over is on the Projects window: this PC then writes " + (string.IsNullOrEmpty(code) ? "the project" : code) + "; the work not yet written back stays on their PC.";
        }
        public static string HolderNowNote(string name, string code)
        {
            return (string.IsNullOrEmpty(name) ? "Someone" : name) + " has " + (string.IsNullOrEmpty(code) ? "the project" : code) + " now; your ask stays.";
        }

        /// <summary>The reminder's first sentence - names the asker first, no row and no timestamp.</summary>
        public static string ReminderWords(string askerName, string code)
        {
            return FirstOf(askerName) + " is still waiting for " + (string.IsNullOrEmpty(code) ? "the project" : code);
        }
        public static string TookBackWords(string askerName, DateTime when)
        {
            return FirstOf(askerName) + " took the ask back (" + when.ToString("HH:mm", CultureInfo.InvariantCulture) + ").";
        }
        public static string SaidWords(SeatAsk.Answer a)
        {
            return a == null ? "" : "You said " + LaterWords(a.Minutes) + " (by " + Hm(a.Until) + ").";
        }
        /// <summary>Whether the band applies: more than one seat is in use, this PC reads, some other PC holds,
        /// and no build is sealed.</summary>
        public static bool Shows(bool manySeats, bool reading, bool heldByOther, string buildSealed)
        {
            // All four must hold; any sealed build name hides the band, whatever the seats say.
            return manySeats && reading && heldByOther && string.IsNullOrEmpty(buildSealed);
        }
        /// <summary>A plain refusal with the ask offer after it: the refusal stays as it is, the offer comes on its own
        /// lines under it.</summary>
        public static string RefusalWithAsk(string why, Reading r)
        {
            // Without a reading, the refusal is returned unchanged with no offer.
            if (r == null) return why;
            // The door part is taken off first, so the offer below never appears twice.
            string plain = SeatDoor.WithoutDoor(why);
            // The Take It Over line is added only when TakeOpen is set on the reading.
            return plain + "\n\n" + AskWord(r.HolderFirst) + ": " + r.HolderFirst + " sees your ask within about 10 s and can hand "
                + (string.IsNullOrEmpty(r.Code) ? "it" : r.Code) + " over." + (r.TakeOpen
                    ? "\n\n" + r.HolderFirst + " is away: Projects ▸ Take It Over to work on it here." : "");
        }

        /// <summary>This PC's reading of its gate: the band, the tile's word, and the one line the Projects window offers.</summary>
        public sealed class Reading
        {
            public string Code = "", HolderName = "", HolderFirst = "";
            public bool Asked;
            public DateTime? AskedAt;
            public SeatAsk.Answer Later, NotNow;
            public DateTime? AwaySince;
            public bool TakeOpen;
            public TimeSpan QuietFor;
            /// <summary>
            /// Away depends only on AwaySince, which Now sets only when the holder's person record
            /// says Away.
            /// </summary>
            public bool Away { get { return AwaySince.HasValue; } }
            /// <summary>The band (its words live in JobAskDoor.BandWords, plain so the tests reach them).</summary>
            public string Band { get { return BandWords(this); } }
            /// <summary>The ribbon tile's word: "Ask Again" once the holder has said Not Now.</summary>
            public string Ask { get { return NotNow != null ? AskAgainWord : AskWord(HolderFirst); } }
            /// <summary>
            /// The band and the pane are worked out on each read, so they always follow the current
            /// fields.
            /// </summary>
            public string Pane { get { return PaneWords(this); } }
            /// <summary>Whether the Projects-window line is the asking line: true until this PC has asked.</summary>
            public bool PaneAsks { get { return !Asked; } }
            /// <summary>Whether that line also carries Take It Over.</summary>
            public bool OffersTake { get { return TakeOpen; } }
        }

        /// <summary>This PC's reading of its gate, null outside the band's scope. Reads the shared project store and
        /// the project file.</summary>
        public static Reading Now()
        {
            try
            {
                // Null means the band is out of scope: a single seat, or this PC is not reading.
                if (!ManySeats.On || !Db.ReadingJob) return null;
                Project p = Db.GetCurrentProject();
                if (p == null) return null;
                ProjectClaim.Holder h = ProjectClaim.Read(p.Id);
                // The first two flags were checked above; here only "held by another seat" and the
                // sealed build remain to test.
                if (!Shows(true, true, h.Held && !h.Mine, ProjectClaim.BuildSealed)) return null;
                // The project file path may come back empty; then the holder is named from the claim alone.
                string file = Db.ProjectFileOf(p.Id);
                bool file_missing = string.IsNullOrEmpty(file);
                string name = null;
                People.Person hp = null;
                try
                {
                    // A failure while reading the people file leaves the name empty, and the
                    // claim's label is used instead.
                    hp = file_missing ? null : People.Of(People.ReadAll(file), h.SeatId);
                    if (hp != null) name = hp.Name;
                }
                catch { name = null; }
                // An empty claim label falls back to the reading holder in Db, so the band always
                // has someone to name.
                if (string.IsNullOrEmpty(name)) name = People.Say(string.IsNullOrEmpty(h.Label) ? Db.ReadingHolder : h.Label);
                // A project with no code is named by its Name.
                Reading r = new Reading { Code = string.IsNullOrEmpty(p.Code) ? p.Name : p.Code, HolderName = name ?? "", HolderFirst = ShortOf(name) };
                if (!file_missing)
                {
                    SeatAsk.Ask mine = null;
                    // The loop keeps going to the end, so when this seat has several asks the last
                    // one in the list wins.
                    foreach (SeatAsk.Ask a in JobAsk.Read(file)) if (Seat.IsMe(a.SeatId)) mine = a;
                    if (mine != null)
                    {
                        r.Asked = true;
                        r.AskedAt = mine.When;
                        // The answer looks only at this seat's own ask in the project file.
                        SeatAsk.Answer a2 = SeatAsk.AnswerTo(SeatAsk.Answers(file, "job"), mine);
                        // Only a word from the HOLDER says they moved.
                        if (a2 != null && a2.IsLater && string.Equals(a2.By, h.SeatId, StringComparison.Ordinal)) r.Later = a2;
                    }
                    else
                    {
                        SeatAsk.Answer a2 = JobAsk.NotNowOf(p.Id);
                        // A Not Now that came from anyone but the current holder is ignored, the
                        // same rule as for Later.
                        if (a2 != null && string.Equals(a2.By, h.SeatId, StringComparison.Ordinal)) r.NotNow = a2;
                    }
                    if (hp != null && hp.Away) r.AwaySince = hp.Beat;
                    if (hp != null)
                    {
                        r.QuietFor = hp.Quiet;
                        // Take It Over opens at once when the holder has left, or once an away
                        // holder has been quiet for People.TakeOverAfter.
                        r.TakeOpen = hp.Left || (hp.Away && hp.Quiet >= People.TakeOverAfter);
                    }
                }
                return r;
            }
            catch (Exception ex) { Fault.Note("JobAskDoor.Now — who holds the project was not read", ex); return null; }
        }

        /// <summary>Take It Over's question, naming the holder and saying what they have not got back: "Anything Anna has
        /// not yet written back stays on Anna's PC and is never written over yours."</summary>
        public static string TakeQuestion(Reading r)
        {
            if (r == null) return null;
            // The minutes are rounded and never less than 1: 0.4 min shows "1 minute", 89.6 s
            // shows "1 minute", and 150 s shows "3 minutes".
            int minutes = (int)Math.Max(1, Math.Round(r.QuietFor.TotalMinutes));
            return r.HolderFirst + " has been away " + minutes.ToString() + (minutes == 1 ? " minute" : " minutes")
                + ". Take " + (string.IsNullOrEmpty(r.Code) ? "the project" : r.Code) + " over? Anything " + r.HolderFirst
                + " has not yet written back stays on " + r.HolderFirst + "'s PC and is never written over yours.";
        }
        /// <summary>The ribbon tile: this PC asks (or re-asks) for the open project.</summary>
        public static string AskNow()
        {
            // Any failure is logged and handed back as the tile's message rather than thrown.
            try { return JobAsk.AskFor(Db.CurrentProjectId()); }
            catch (Exception ex) { Fault.Note("JobAskDoor.AskNow", ex); return "the ask was not written: " + ex.Message; }
        }
        /// <summary>The ribbon tile: this PC takes its ask back.</summary>
        public static string TakeBackNow()
        {
            try { return JobAsk.TakeBack(Db.CurrentProjectId()); }
            catch (Exception ex) { Fault.Note("JobAskDoor.TakeBackNow", ex); return "the ask was not taken back: " + ex.Message; }
        }
    }
}
