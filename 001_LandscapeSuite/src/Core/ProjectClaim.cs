using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Keeps a second seat off a project someone else is working on. The claim
    /// is one small file inside the project folder, kept fresh by a heartbeat
    /// and handed back when the project is let go. Another seat still reads the
    /// project, and a claim that has gone quiet for long enough may be taken over.
    /// </summary>
    public static class ProjectClaim
    {
        public class Holder
        {
            public string SeatId;
            public string Label;
            public DateTime? Since;
            public DateTime? Beat;     // last heartbeat, on this machine's own clock
            public bool Held;
            public bool Mine;
            public bool Stale;         // quiet for at least StaleMinutes
            /// <summary>
            /// Whole minutes this machine has seen the holder's beat stay
            /// unchanged. Pinned at "very old" for a claim that carries no
            /// beat at all.
            /// </summary>
            public int Quiet;
            /// <summary>The same measurement at full precision.</summary>
            public TimeSpan QuietFor;
        }

        private const string KeyTakenLog = "taken_log"; // older take-over log kept in the project's meta
        private const string StaleKey = "seat_claim_stale_min";
        private const int DefaultStaleMinutes = 20;

        public static int StaleMinutes
        {
            get
            {
                int v;
                // A setting below 2 minutes is refused, because the 2-minute heartbeat timer could
                // then make a live holder look stale between ticks. For example, "1" gives 20, and
                // "5" gives 5.
                return int.TryParse(Db.GetSetting(StaleKey), out v) && v >= 2 ? v : DefaultStaleMinutes;
            }
        }

        static DateTime? ParseUtc(string s)
        {
            DateTime d;
            // RoundtripKind keeps the UTC kind of "o" strings, so ToLocalTime converts correctly.
            // An unparsable value gives null rather than throwing.
            return string.IsNullOrWhiteSpace(s)
                ? null
                : (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d)
                    ? (DateTime?)d.ToLocalTime()
                    : null);
        }

        static string NowUtc() { return SeatClock.UtcNow.ToString("o", CultureInfo.InvariantCulture); }

        static string HomeOf(string pid)
        {
            try { return Db.ProjectFileOf(pid); } catch { return null; }
        }

        /// <summary>
        /// True when another AutoCAD on this PC works on the project: this one
        /// then only reads and never claims.
        /// </summary>
        internal static bool StandsAside(string pid)
        {
            try { return Db.OtherAcadWorksOn(pid); } catch { return false; }
        }

        internal static bool StandsAsideAt(string home)
        {
            try { return Db.OtherAcadWorksOnHome(home); } catch { return false; }
        }

        // ---------------------------------------------------------- the file

        /// <summary>Who holds this project now, as its claim file says.</summary>
        public static Holder Read(string pid)
        {
            var h = new Holder();
            if (string.IsNullOrEmpty(pid)) return h;
            try
            {
                var c = JobSeats.ReadClaim(HomeOf(pid));
                if (c == null) return h;
                h.SeatId = c.SeatId ?? ""; h.Label = c.Label ?? "";
                h.Since = ParseUtc(c.SinceUtc);
                h.Held = !string.IsNullOrEmpty(h.SeatId);
                h.Mine = Seat.IsMe(h.SeatId);
                // The counter N is preferred over the timestamp as the beat identity. Either one
                // changing resets the quiet time, and the "n"/"t" prefix keeps a counter and a
                // timestamp with the same text from being taken as the same beat.
                string beat = !string.IsNullOrEmpty(c.N) ? "n" + c.N
                    : (!string.IsNullOrEmpty(c.BeatUtc) ? "t" + c.BeatUtc : "");
                if (h.Held && beat.Length > 0)
                {
                    People.Reach(HomeOf(pid));
                    // Quiet time is measured by how long this machine has watched the same beat
                    // value, on its monotonic clock. The holder's wall clock never enters it, so
                    // clock skew between machines cannot make a claim look stale or fresh.
                    h.QuietFor = People.Watched("c|" + h.SeatId, beat, SeatClock.Mono);
                    h.Quiet = (int)Math.Max(0d, h.QuietFor.TotalMinutes);
                    // A timestamp on this machine's own clock, for the wording only.
                    h.Beat = SeatClock.Now - h.QuietFor;
                }
                else if (h.Held)
                {
                    // A claim without any beat reads as very old.
                    h.Quiet = 1073741823; h.QuietFor = TimeSpan.MaxValue;
                }
                // Stale needs a holder that is not this seat and has been quiet for at least
                // StaleMinutes. A claim of our own is never stale here, however old its beat.
                h.Stale = h.Held && !h.Mine && h.Quiet >= StaleMinutes;
            }
            catch (Exception ex) { Fault.Note("ProjectClaim.Read — the project reads as UNHELD because its claim could not be read", ex); }
            return h;
        }

        static bool Write(string pid, DateTime? keepSince, bool create)
        {
            string writing; bool busy;
            return Write(pid, keepSince, create, out writing, out busy);
        }

        /// <summary>
        /// Every write to the claim goes through the folder's write lease, and
        /// every mark is built here, never handed in.</summary>
        static bool Write(string pid, DateTime? keepSince, bool create,
            out string writing, out bool busy)
        {
            writing = null; busy = false;
            string home = HomeOf(pid);
            // No claim is written for a project whose file is missing. Write then returns false
            // with busy left false.
            if (string.IsNullOrEmpty(home) || !File.Exists(home)) return false;
            var c = new JobSeats.Claim
            {
                SeatId = Seat.Id,
                Label = Seat.Label,
                SinceUtc = keepSince.HasValue
                    ? keepSince.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)
                    : NowUtc(),
                BeatUtc = NowUtc(),
                N = People.NextCount().ToString(CultureInfo.InvariantCulture)
            };
            // The claim is written only under the folder's write lease, which is always released
            // in finally, even when the write throws. The 2-minute lease length matches the
            // heartbeat interval.
            if (!JobSeats.TryTakeWriting(home, Seat.Id, Seat.Label,
                TimeSpan.FromMinutes(2), out writing, out busy))
                return false;
            bool ok;
            try
            {
                ok = create ? JobSeats.TryCreateClaim(home, c) : JobSeats.WriteClaim(home, c);
            }
            finally { JobSeats.ReleaseWriting(home, Seat.Id); }
            if (ok && keepSince == null)
            {
                try { Seat.RecordSeen(pid); } catch { }
            }
            return ok;
        }

        /// <summary>Leave a take-over line in the log beside the project file.</summary>
        static void RecordTakeOver(string pid, string fromSeat)
        {
            string home = HomeOf(pid);
            if (string.IsNullOrEmpty(home) || !File.Exists(home)) return;
            SeedRecordsFromMeta(pid, home);
            JobSeats.AddTakeover(home, fromSeat, Seat.Label);
        }

        /// <summary>The take-over lines a project kept in its meta are carried
        /// into the log beside the file the first time one is written there.</summary>
        static void SeedRecordsFromMeta(string pid, string home)
        {
            try
            {
                // Seeding happens once. When takeovers.txt exists, the older meta log is ignored,
                // so lines are never copied twice.
                if (JobSeats.Has(home, "takeovers.txt")) return;
                var old = new List<string>((Db.ProjectMeta(pid, KeyTakenLog) ?? "")
                    .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
                if (old.Count > 0) JobSeats.WriteLines(home, "takeovers.txt", old);
            }
            catch (Exception ex) { Fault.Note("ProjectClaim.SeedRecordsFromMeta — the older take-over log was not carried beside the file", ex); }
        }

        public static string TakeOverWords(DateTime? when, string from, string by, string mine,
            IList<People.Person> people)
        {
            bool handedBack = false;
            string receiver = (by ?? "").Trim();
            // A receiver ending in " (handed over)" marks a voluntary handover, and the sentence
            // is reversed. For "Ann (handed over)" from Bob, the line reads "Bob handed it to
            // Ann".
            if (receiver.EndsWith(" (handed over)", StringComparison.Ordinal))
            { handedBack = true; receiver = receiver.Substring(0, receiver.Length - " (handed over)".Length).Trim(); }
            Func<string, string> say = x =>
            {
                string raw = (x ?? "").Trim();
                if (raw.Length == 0) return "another person";
                if (!string.IsNullOrEmpty(mine) && StringComparer.Ordinal.Equals(raw, mine)) return "you";
                string n = People.Say(raw, people);
                return n.Length != 0 ? n : "another person";
            };
            string stamp = when.HasValue ? " · " + when.Value.ToString("d MMM HH:mm", CultureInfo.InvariantCulture) : "";
            string line = handedBack
                ? say(from) + " handed it to " + say(receiver) + stamp
                : say(receiver) + " took it from " + say(from) + stamp;
            // Only the first character is upper-cased, so "you took it from …" becomes "You took
            // it from …".
            return line.Length > 0 ? char.ToUpperInvariant(line[0]) + line.Substring(1) : line;
        }

        internal static List<string> TakeOverLog(string projectId)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(projectId)) return list;
            try
            {
                string home = HomeOf(projectId);
                // The log beside the project file wins; the meta is read only
                // where the folder has none.
                string[] raw = !string.IsNullOrEmpty(home) && JobSeats.Has(home, "takeovers.txt")
                    ? JobSeats.ReadLines(home, "takeovers.txt").ToArray()
                    : (Db.ProjectMeta(projectId, KeyTakenLog) ?? "")
                        .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                List<People.Person> people = null;
                try { people = string.IsNullOrEmpty(home) ? null : People.ReadAll(home); }
                catch { people = null; }
                // Lines are read newest first. A line with fewer than three '|' fields is shown
                // unchanged.
                for (int i = raw.Length - 1; i >= 0; i--)
                {
                    var p = raw[i].Split(new[] { '|' });
                    if (p.Length < 3) { list.Add(raw[i]); continue; } // an older line: shown as written
                    list.Add(TakeOverWords(ParseUtc(p[0]), p[1], p[2], Seat.Label, people));
                }
            }
            catch (Exception ex) { Fault.Note("ProjectClaim.TakeOverLog — the take-over log could not be read", ex); }
            return list;
        }

        // ------------------------------------------------------------ state

        public static Holder Foreign { get; private set; }        // someone else, last known
        public static string TookOverFrom { get; private set; }   // set by Pulse, cleared by Acknowledge or Take
        public static void Acknowledge() { TookOverFrom = null; }

        /// <summary>Who handed the project over to this seat, when the holder
        /// this seat last read let go and the claim turned out to be ours.</summary>
        public static string HandedOverBy { get; set; }

        /// <summary>Fires when the holder this seat sees changes.</summary>
        public static event Action Changed;
        /// <summary>Fires when this seat takes the project from another seat.</summary>
        public static event Action<string> TakenOver;

        public static string BuildSealed { get; private set; }

        static void Fire() { try { Action h = Changed; if (h != null) h(); } catch { } }
        static void FireTaken(string pid)
        {
            try { Action<string> h = TakenOver; if (h != null) h(pid); }
            catch (Exception ex) { Fault.Note("ProjectClaim.TakenOver — a listener failed", ex); }
        }

        static string _foreignPid;

        static void Seal(string pid, Holder foreign)
        {
            // _foreignPid is remembered only while a foreign holder is sealed. Pulse relies on it
            // to tell a handover on the same project.
            _foreignPid = foreign != null ? pid : null;
            try { Db.SetReading(pid, foreign != null, foreign != null ? (string.IsNullOrEmpty(foreign.Label) ? "another machine" : foreign.Label) : null); }
            catch (Exception ex) { Fault.Note("ProjectClaim.Seal — the reading seal was not set", ex); }
        }

        static DispatcherTimer _timer;

        public static void Start()
        {
            // Start runs once. Later calls keep the existing timer.
            if (_timer != null) return;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
            _timer.Tick += delegate
            {
                try
                {
                    Project cur = Db.GetCurrentProject();
                    if (cur != null) Pulse(cur.Id);
                }
                catch (Exception ex) { Fault.Note("ProjectClaim.Pulse (heartbeat tick)", ex); }
            };
            _timer.Start();
        }

        static DateTime _lastBeat = DateTime.MinValue;
        static string _lastBeatPid;

        /// <summary>Read the claim and keep it honest: claim a free project,
        /// take back a stale one, and beat on our own.</summary>
        public static Holder Pulse(string pid)
        {
            if (string.IsNullOrEmpty(pid)) { Foreign = null; return new Holder(); }
            // While the server is away, the last known holder is kept, or this seat is assumed to
            // hold the project, so the UI does not flicker between holders.
            if (Db.ServerAway(pid))
                return Foreign ?? new Holder { SeatId = Seat.Id, Label = Seat.Label, Held = true, Mine = true };
            if (StandsAside(pid)) return Read(pid); // reading never engages
            if (ManySeats.On)
            {
                try { SeatAsk.Remember(HomeOf(pid)); } catch { }
            }
            var was = Foreign;
            string wasPid = _foreignPid;
            // A project last saved by a newer build is only read here.
            string older = OlderBuildSentence(pid);
            if (older != null)
            {
                Holder ourClaim0 = Read(pid);
                if (ourClaim0.Mine)
                {
                    try { JobSeats.DeleteClaimIfMine(HomeOf(pid), Seat.Id); ourClaim0 = Read(pid); }
                    catch (Exception ex2) { Fault.Note("ProjectClaim.Pulse — an older build's claim was not let go", ex2); }
                }
                Foreign = ourClaim0.Held && !ourClaim0.Mine ? ourClaim0 : null;
                Db.SetReading(pid, true, Foreign != null ? Foreign.Label : null, older);
                // The build notice is shown and Changed fires only when the sentence changes, not
                // on every pulse.
                if (!StringComparer.Ordinal.Equals(BuildSealed, older))
                {
                    BuildSealed = older;
                    try { Db.SayLine(older, false); } catch { }
                    Fire();
                }
                return ourClaim0;
            }
            if (BuildSealed != null) { BuildSealed = null; Fire(); }
            var ours = Read(pid);

            // A live foreign claim is only read. Seen-state is reset and Changed fires only when
            // the holder's seat differs from the last pass, so a steady holder does not keep
            // firing events.
            if (ours.Held && !ours.Mine && !ours.Stale)
            {
                Foreign = ours; Seal(pid, ours);
                if (was == null || was.SeatId != ours.SeatId) { Seat.ForgetSeen(); Fire(); }
                return ours;
            }

            // a claim that has gone quiet: take it back
            if (ours.Held && !ours.Mine && ours.Stale)
            {
                // A failed write is still a success when a re-read shows the claim as ours. This
                // covers a write that landed even though the call reported failure.
                if (!Write(pid, null, false) && !Read(pid).Mine)
                {
                    Foreign = ours; Seal(pid, ours); return ours;
                }
                TookOverFrom = (string.IsNullOrEmpty(ours.Label) ? "another person" : People.Say(ours.Label))
                    + (ours.Beat.HasValue ? " — quiet since " + ours.Beat.Value.ToString("MMM d HH:mm") : " — never seen");
                try { RecordTakeOver(pid, string.IsNullOrEmpty(ours.Label) ? "another machine" : ours.Label); }
                catch (Exception ex) { Fault.Note("ProjectClaim.Pulse — the automatic take-back was not recorded", ex); }
                Foreign = null; Seal(pid, null);
                Seat.ForgetSeen();
                Fire();
                FireTaken(pid);
                return Read(pid);
            }

            // nobody holds it: take the pole
            if (!ours.Held)
            {
                // TryCreateClaim fails when another seat created the claim first. The re-read then
                // shows that seat as holder and this one stays reading.
                if (!Write(pid, null, true))
                {
                    ours = Read(pid);
                    if (ours.Held && !ours.Mine) { Foreign = ours; Seal(pid, ours);
                        if (was == null || was.SeatId != ours.SeatId) { Seat.ForgetSeen(); Fire(); }
                        return ours; }
                }
                // A fresh claim already carries a beat, so the heartbeat clock restarts here and
                // the next heartbeat write waits a full minute.
                _lastBeat = SeatClock.Now; _lastBeatPid = pid; // the claim carries its own beat
            }
            else
            {
                // Ours now, while another seat held it at the last pass: that seat handed it over.
                if (was != null && ManySeats.On && string.Equals(wasPid, pid, StringComparison.Ordinal)
                        && !string.Equals(was.SeatId, Seat.Id, StringComparison.Ordinal))
                {
                    HandedOverBy = string.IsNullOrEmpty(was.Label) ? "the holder" : People.Say(was.Label);
                    Foreign = null; Seal(pid, null); Seat.ForgetSeen();
                    _lastBeat = SeatClock.Now; _lastBeatPid = pid; Fire(); FireTaken(pid);
                    return Read(pid);
                }
                // Ours already: a heartbeat, at most once a minute.
                if (_lastBeatPid != pid || (SeatClock.Now - _lastBeat).TotalSeconds > 60)
                {
                    // Passing ours.Since keeps the original claim time through every heartbeat.
                    // keepSince being set also skips Seat.RecordSeen in Write.
                    Write(pid, ours.Since, false); _lastBeat = SeatClock.Now; _lastBeatPid = pid;
                }
            }
            Seal(pid, null);
            if (Foreign != null) { Foreign = null; Fire(); } else Foreign = null;
            return Read(pid);
        }

        /// <summary>Take the pole from whoever has it. A take that finds the
        /// project file gone says so and puts the project right.</summary>
        public static bool Take(string pid)
        {
            if (string.IsNullOrEmpty(pid)) return false;
            string older = OlderBuildSentence(pid);
            if (older != null) { try { Db.SayLine(older, true); } catch { } return false; }
            var before = Read(pid);
            string beforeName = before.Held && !before.Mine
                ? (string.IsNullOrEmpty(before.Label) ? "another machine" : before.Label) : null;

            string watingOn; bool busy;
            bool wrote = Write(pid, null, false, out watingOn, out busy);
            Holder check = Read(pid);
            // Success is decided by re-reading the claim, not by the write result. A take that
            // raced another seat, or whose write failed, reports who holds the project.
            if (!check.Mine)
            {
                if (check.Held || !wrote)
                {
                    // Taken at the same moment, or the write itself would not
                    // take: either way, say who has it.
                    var who = check.Held ? check : (before.Held && !before.Mine ? before : null);
                    if (who != null)
                    {
                        Foreign = who; Seal(pid, who);
                        Seat.ForgetSeen();
                        try { Db.SayLine("The project was not taken: " + (string.IsNullOrEmpty(who.Label) ? "another person" : People.Say(who.Label))
                            + " holds it (taken at the same moment, or the claim could not be written). You read it.", true); }
                        catch { }
                        Fire();
                        return false;
                    }
                    string readyIsNow;
                    // The project file being gone is checked only after a failed write.
                    // CheckProjectFile then repairs the project state.
                    if (!wrote && Db.ProjectFileGone(pid, out readyIsNow))
                    {
                        try { Db.CheckProjectFile(); } catch { }
                        return false;
                    }
                    // Busy means another seat held the folder's write lease, so a retry can
                    // succeed once that lease is handed back.
                    if (busy)
                    {
                        try { Db.SayLine("The project was not taken: " + (string.IsNullOrEmpty(watingOn) ? "another machine" : watingOn)
                            + " is writing it back this moment. Try Take It Over again in a moment.", true); }
                        catch { }
                        return false;
                    }
                    return false;
                }
            }

            // A take-over is logged, and TakenOver fires, only when another seat held the project
            // before. Claiming a free project records nothing.
            if (beforeName != null)
            {
                try { RecordTakeOver(pid, beforeName); }
                catch (Exception ex) { Fault.Note("ProjectClaim.Take — the take-over was not recorded", ex); }
            }
            Foreign = null; TookOverFrom = null; Seal(pid, null);
            Seat.ForgetSeen();
            _lastBeat = SeatClock.Now; _lastBeatPid = pid;
            Fire();
            if (beforeName != null) FireTaken(pid);
            return true;
        }

        /// <summary>Let go of this seat's claim on a project.</summary>
        public static void Release(string pid)
        {
            if (string.IsNullOrEmpty(pid)) return;
            // A seat standing aside never claimed the project, so only its reading seal and beat
            // record are cleared, and no claim file is touched.
            if (StandsAside(pid))
            {
                try { Db.SetReading(pid, false, null); } catch { }
                if (string.Equals(_lastBeatPid, pid, StringComparison.Ordinal)) { _lastBeatPid = null; _lastBeat = DateTime.MinValue; }
                return;
            }
            if (ManySeats.On)
            {
                try
                {
                    string lst = HomeOf(pid);
                    People.Leave(lst);
                    JobAsk.Withdraw(lst);
                    DrawingAsk.WithdrawAll(lst);
                    JobAsk.LeaveAnswers(lst);
                    SeatLook.Forget();
                }
                catch (Exception ex) { Fault.Note("ProjectClaim.Release — the people line was not marked left", ex); }
            }
            // Only a claim carrying this seat's id is deleted, so a seat that has since taken over
            // keeps its claim.
            try { JobSeats.DeleteClaimIfMine(HomeOf(pid), Seat.Id); }
            catch (Exception ex) { Fault.Note("ProjectClaim.Release — the claim was NOT let go", ex); }
            try { Db.SetReading(pid, false, null); } catch { }
            // The beat record is cleared so the next pulse on this project writes at once.
            if (string.Equals(_lastBeatPid, pid, StringComparison.Ordinal)) { _lastBeatPid = null; _lastBeat = DateTime.MinValue; }
        }

        public static void ReleaseCurrent()
        {
            try
            {
                var cur = Db.GetCurrentProject();
                if (cur != null && !StandsAside(cur.Id))
                {
                    Release(cur.Id);
                    // And our own write lease with it; left behind, it goes stale on its own.
                    try { JobSeats.ReleaseWriting(HomeOf(cur.Id), Seat.Id); }
                    catch (Exception ex) { Fault.Note("ProjectClaim.ReleaseCurrent — our old write lease was not handed back (it goes stale by itself)", ex); }
                }
            }
            catch { }
            try
            {
                string leaving = People.LastJob;
                if (!StandsAsideAt(leaving) && People.LeaveLast())
                {
                    SeatLook.Forget();
                    if (!string.IsNullOrEmpty(leaving))
                    { JobAsk.Withdraw(leaving); DrawingAsk.WithdrawAll(leaving); JobAsk.LeaveAnswers(leaving); }
                }
            }
            catch (Exception ex) { Fault.Note("ProjectClaim.ReleaseCurrent — the people line was not marked left", ex); }
            // Asks and answers this seat wrote beside other projects go too.
            var seen = SeatAsk.WroteBeside();
            // Projects where another AutoCAD on this PC is working keep their asks and answers,
            // since that instance still uses them.
            seen.RemoveAll(StandsAsideAt);
            foreach (var home in seen)
            {
                try { JobAsk.Withdraw(home); DrawingAsk.WithdrawAll(home); JobAsk.LeaveAnswers(home); }
                catch (Exception ex) { Fault.Note("ProjectClaim.ReleaseCurrent — an ask or answer of this seat was not taken back", ex); }
            }
            try { People.LeaveBeside(seen); }
            catch (Exception ex) { Fault.Note("ProjectClaim.ReleaseCurrent — the people line was not marked left beside every project", ex); }
        }

        /// <summary>The sentence to show when the project was last saved by a
        /// newer build than this one; null when this build may work on it.</summary>
        public static string OlderBuildSentence(string pid)
        {
            if (string.IsNullOrEmpty(pid) || !ManySeats.On) return null;
            string mark = Db.HomeBuildMark(pid);
            if (string.IsNullOrEmpty(mark) || !BuildMark.Newer(mark, BuildMark.This)) return null;
            string name = null;
            try
            {
                Project cur = Db.GetCurrentProject();
                if (cur != null && cur.Id == pid)
                    name = string.IsNullOrEmpty(cur.Code) ? cur.Name : cur.Code;
            }
            catch { }
            return BuildMark.OlderSentence(name, mark);
        }

        public static string TakeBackSentence(string took)
        {
            return "This project was still marked as held by " + took
                + ", so this seat took it back. If that machine is working on it, its work is kept on that machine and never written over yours.";
        }

        public static string Notice()
        {
            string sealed2 = BuildSealed;
            if (!string.IsNullOrEmpty(sealed2)) return "⚠ " + sealed2;
            var f = Foreign;
            if (f != null)
            {
                string since = f.Since.HasValue ? " since " + f.Since.Value.ToString("MMM d HH:mm") : "";
                string beat = f.Beat.HasValue
                    ? " (last seen " + (f.Quiet <= 1 ? "just now" : f.Quiet + " min ago") + ")"
                    : "";
                // The holder counts as napping when it has no beat or has been quiet for at least
                // People.TakeOverAfter. This threshold is separate from StaleMinutes.
                bool napping = !f.Beat.HasValue || f.QuietFor >= People.TakeOverAfter;
                return "⚠ " + (string.IsNullOrEmpty(f.Label) ? "Another person" : People.Say(f.Label)) + " holds this project" + since + beat
                    + ". This PC reads it: nothing done here is written to the project."
                    + SeatDoor.DoorTail(f.Label, napping);
            }
            if (!string.IsNullOrEmpty(TookOverFrom))
                return TakeBackSentence(TookOverFrom);
            return null;
        }
    }
}
