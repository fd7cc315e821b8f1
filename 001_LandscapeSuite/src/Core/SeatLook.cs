using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Threading;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Every seat's drawings look at the job's folder every 10 seconds, and say what is there.
    /// </summary>
    public static class SeatLook
    {
        /// <summary>
        /// Ten seconds between looks. The timer in Start takes this as its interval.
        /// </summary>
        public static readonly TimeSpan Every = TimeSpan.FromSeconds(10);

        public sealed class Result
        {
            public string Pid, Code, Home;
            public int ForYouCount, OpenCount;
            public List<LandscapeSuite.Core.Comments.Comment> Comments
                = new List<LandscapeSuite.Core.Comments.Comment>();
            public List<LandscapeSuite.Core.Comments.Comment> NewForYou
                = new List<LandscapeSuite.Core.Comments.Comment>();
            /// <summary>The asks in this jobs-folder's asks folder — everyone asks, and the holder answers.</summary>
            public List<SeatAsk.Ask> Asks = new List<SeatAsk.Ask>();
            /// <summary>Just the asks seen for the first time this look — drives the holder's one-line
            /// nudge.</summary>
            public List<SeatAsk.Ask> NewAsks = new List<SeatAsk.Ask>();
            public List<People.Person> People = new List<People.Person>();
            /// <summary>When someone handed the job over to this seat since the last look, who it was.</summary>
            public string HandedOverBy;
            /// <summary>Asks the holder had seen that are gone now — somebody took one back.</summary>
            public List<SeatAsk.Ask> TookBack = new List<SeatAsk.Ask>();
            /// <summary>The holder's answer to the ask this seat sent, when it is not a "not right now".</summary>
            public SeatAsk.Answer Later;
            /// <summary>The moment that put-off comes back around — one nudge, the one minute before.</summary>
            public List<SeatAsk.Answer> Reminders = new List<SeatAsk.Answer>();
            /// <summary>An answer the holder said, this look, in answer to an ask this seat sent.</summary>
            public SeatAsk.Answer NewAnswer;
            public List<SeatAsk.Answer> Said = new List<SeatAsk.Answer>();
            /// <summary>A "not right now" the holder gave to the ask this seat sent — the ask is
            /// withdrawn.</summary>
            public SeatAsk.Answer NotNow;
            /// <summary>Who holds the job now, when the holder has changed since the last look.</summary>
            public string HolderNow;
            /// <summary>The holder, when its seat shows away; NewAway when that has not been said yet.</summary>
            public People.Person HolderAway;
            public bool NewAway;
            public List<DrawingAsk.Seen> DwgTookBack
                = new List<DrawingAsk.Seen>();
            public List<DrawingAsk.Told> DwgTold
                = new List<DrawingAsk.Told>();
            public List<DrawingAsk.Seen> DwgWaiting
                = new List<DrawingAsk.Seen>();
            public List<SeatAsk.Ask> DwgAsked
                = new List<SeatAsk.Ask>();
            public List<SeatAsk.Ask> DwgFreeWaiting
                = new List<SeatAsk.Ask>();
            public List<DrawingAsk.Seen> DwgNewAsks
                = new List<DrawingAsk.Seen>();
            public List<DrawingAsk.Seen> DwgSaid
                = new List<DrawingAsk.Seen>();
            public List<DrawingAsk.Seen> DwgReminders
                = new List<DrawingAsk.Seen>();
        }

        public static event Action<Result> Looked;
        public static Result Last { get; private set; }

        static DispatcherTimer _timer;
        /// <summary>
        /// Set while a look is running, so a tick that comes during a long look is skipped and no
        /// second look starts.
        /// </summary>
        static bool _busy;

        /// <summary>What drawing this seat has in front of it, and since when — empty unless set.</summary>
        public static Func<KeyValuePair<string, DateTime?>> InFront =
            () => new KeyValuePair<string, DateTime?>("", null);

        // The notes this PC has had shown, kept in the settings under this machine's name
        // and the project's id.
        static string Mach()
        {
            // Falls back to "seat" so the settings key can still be built when the machine name
            // cannot be read.
            try { return Environment.MachineName ?? "seat"; } catch { return "seat"; }
        }

        static string NotedKey(string pid)
        {
            // Per machine and per project, e.g. "seat_cmt.PC7.P12.noted", so two seats on one
            // project keep separate lists of what they have been shown.
            return "seat_cmt." + Mach() + "." + pid + ".noted";
        }

        static HashSet<string> Noted(string pid)
        {
            // Ordinal, because the note keys are compared exactly as they were written.
            var set = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                var v = LandscapeSuite.Data.Db.GetSetting(NotedKey(pid)) ?? "";
                // The kept list is one string joined by ';'. A missing setting or a failed read
                // gives an empty set, so every note counts as unseen.
                foreach (var k in v.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    set.Add(k);
            }
            catch { }
            return set;
        }

        static void KeepNoted(string pid, HashSet<string> set)
        {
            try
            {
                // Sorted so the same set always packs to the same string. That lets
                // SetSettingIfChanged skip writes when nothing changed.
                LandscapeSuite.Data.Db.SetSettingIfChanged(NotedKey(pid),
                    string.Join(";", set.OrderBy(x => x, StringComparer.Ordinal).ToArray()));
            }
            catch (Exception e) { Fault.Note("SeatLook — what this PC has said was not kept", e); }
        }

        /// <summary>A note is remembered by its number plus the id of its newest line.</summary>
        public static string NoteKey(LandscapeSuite.Core.Comments.Comment c) =>
            c.Number.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":"
            + (c.Last == null ? "" : c.Last.Id);

        /// <summary>Remember a note this seat has now been shown.</summary>
        public static void Seen(string pid, LandscapeSuite.Core.Comments.Comment c)
        {
            // With no project or no note there is nothing to key on, so nothing is kept.
            if (string.IsNullOrEmpty(pid) || c == null) return;
            var set = Noted(pid);
            // Writes only when the key was not there before.
            if (set.Add(NoteKey(c))) KeepNoted(pid, set);
        }

        /// <summary>Whether this seat has already been shown this note.</summary>
        public static bool IsSeen(string pid, LandscapeSuite.Core.Comments.Comment c)
        {
            // Reads the kept list fresh on every call, so a Seen made in between is picked up.
            return !string.IsNullOrEmpty(pid) && c != null && Noted(pid).Contains(NoteKey(c));
        }

        public static Result Look()
        {
            // With many seats off, or no current project, Last is cleared so listeners see no job.
            if (!ManySeats.On) { Last = null; return null; }
            LandscapeSuite.Data.Project p;
            try { p = LandscapeSuite.Data.Db.GetCurrentProject(); } catch { p = null; }
            if (p == null) { Last = null; return null; }
            // A project whose server is away keeps the last look.
            if (LandscapeSuite.Data.Db.ServerAway(p.Id)) return Last;
            var home = LandscapeSuite.Data.Db.ProjectFileOf(p.Id);
            // Without the project file on disk there is no shared folder to read, so the look is
            // dropped.
            if (string.IsNullOrEmpty(home) || !System.IO.File.Exists(home)) { Last = null; return null; }

            var r = new Result { Pid = p.Id, Code = string.IsNullOrEmpty(p.Code) ? p.Name : p.Code,
                Home = home };
            // Remembered before any ask or answer below is read from this home.
            SeatAsk.Remember(home);
            // Everyone says who they are, what they are on, and whether they hold the job.
            var hol0 = ProjectClaim.Read(p.Id);
            // A seat whose claim is its own but whose job writes are denied is shown as "reads",
            // not "holds".
            bool read0 = LandscapeSuite.Data.Db.DeniesJobWrites(p.Id);
            KeyValuePair<string, DateTime?> front0;
            // A throwing InFront provider must not stop the look; it then counts as no drawing in
            // front.
            try { front0 = InFront.Invoke(); } catch { front0 = new KeyValuePair<string, DateTime?>("", null); }
            People.WriteMine(home, new People.Mine
            {
                Role = hol0.Mine && !read0 ? "holds" : "reads",
                Dwg = front0.Key ?? "", DwgSince = front0.Value
            });
            r.People = People.ReadAll(home);
            // Who has handed the job over to this seat since the last look — said once, then read.
            if (JobAsk.Asked(home)
                || (hol0.Mine && read0))
            {
                // The pulse refreshes the claim. The claim is then read again, so the ask is
                // withdrawn only once the hold is confirmed.
                if (hol0.Mine) { try { ProjectClaim.Pulse(p.Id); } catch (Exception e) { Fault.Note("SeatLook — the pulse after a hand-over", e); } }
                if (ProjectClaim.Read(p.Id).Mine) JobAsk.Withdraw(home);
            }
            var handed = ProjectClaim.HandedOverBy;
            // Cleared once it is copied, so the hand-over is reported on one look only.
            if (!string.IsNullOrEmpty(handed)) { r.HandedOverBy = handed; ProjectClaim.HandedOverBy = null; }
            // Asks waiting in this jobs-folder's asks folder — whoever sent them, and this seat holds the job.
            r.Asks = JobAsk.Read(home);
            var hol = ProjectClaim.Read(p.Id);
            // Read again after the pulse above, so holding reflects any hand-over made during this
            // look.
            bool holding = hol.Mine && !LandscapeSuite.Data.Db.DeniesJobWrites(p.Id);
            if (holding)
                // Only the asks of other seats, each once.
                foreach (var a in r.Asks)
                {
                    if (Seat.IsMe(a.SeatId)) continue;
                    // An ask is known by project, seat and time in ticks, e.g. "P12|S3|638..."; an
                    // ask with no time gives an empty tail.
                    var k = p.Id + "|" + a.SeatId + "|"
                            + (a.When.HasValue ? a.When.Value.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                               : "");
                    // _saidAsks lasts across looks until Forget, so each ask is nudged about once
                    // per process or reconnect.
                    if (_saidAsks.Add(k)) r.NewAsks.Add(a);
                }
            // The answers to what this seat asked, and the asks taken back since the last look.
            try { Answers(p.Id, home, r, hol, holding); }
            catch (Exception ex) { Fault.Note("SeatLook — the asks' answers", ex); }
            // The asks living in the drawings.
            try { DrawingAsk.Look(r); }
            catch (Exception e) { Fault.Note("SeatLook — the drawings' asks", e); }

            r.Comments = LandscapeSuite.Core.Comments.CommentStore.ReadAll(home);
            var me = Seat.Id;
            var noted = Noted(p.Id);
            bool any = false;
            foreach (var c in r.Comments)
            {
                if (c.Open) r.OpenCount++;
                if (!LandscapeSuite.Core.Comments.CommentStore.ForYou(c, me)) continue;
                r.ForYouCount++;
                var last = c.Last;
                // Every note for this seat is marked noted, even one whose newest line is this
                // seat's own. Only notes from others reach NewForYou.
                if (noted.Add(NoteKey(c)))
                {
                    any = true;
                    // A new line on an old note changes its key (number plus newest line id), so
                    // the note counts as new again.
                    if (last != null && !Seat.IsMe(last.Seat)) r.NewForYou.Add(c);
                }
            }
            // The kept list is written only when something was added.
            if (any) KeepNoted(p.Id, noted);
            Last = r;
            // The handler is copied to a local first, and a listener's failure is logged so it
            // cannot undo the finished look.
            try { var h = Looked; if (h != null) h(r); }
            catch (Exception e) { Fault.Note("SeatLook.Looked — a listener failed", e); }
            return r;
        }

        static readonly HashSet<string> _saidAsks = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Forget that anyone has been shown anything yet, and the paper's asks too —
        /// a reconnect (for one) is a world that may have changed.</summary>
        public static void Forget()
        {
            _saidAsks.Clear();
            LandscapeSuite.Core.People.Forget();
            Last = null;
            DrawingAsk.Forget();
            lock (_answerGate) { _seenAsks.Clear(); _holderSeen.Clear(); _awaySaid.Clear(); }
        }

        // The asks the holder saw at the last look, per project.
        static readonly Dictionary<string, Dictionary<string, SeatAsk.Ask>> _seenAsks
            = new Dictionary<string, Dictionary<string, SeatAsk.Ask>>(StringComparer.Ordinal);
        // Answers already said, so each is said once.
        static readonly HashSet<string> _saidAnswers = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>The put-offs already reminded of, so a later look does not say the same
        /// thing twice over.</summary>
        static readonly HashSet<string> _reminded = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>How long before a put-off job comes back around the seat showing it is told.</summary>
        public static readonly TimeSpan RemindBefore = TimeSpan.FromMinutes(1);

        static readonly object _answerGate = new object();
        static readonly Dictionary<string, string> _holderSeen
            = new Dictionary<string, string>(StringComparer.Ordinal); // project → who held it
        static readonly Dictionary<string, string> _awaySaid
            = new Dictionary<string, string>(StringComparer.Ordinal); // project → the away already said

        /// <summary>The answers to this seat's asks, who holds the job, and the asks the holder
        /// has seen — under one lock. Only the Look pass ever calls this.</summary>
        static void Answers(string pid, string home, Result r,
            ProjectClaim.Holder h, bool holding)
        {
            // Tidies the answers before they are read, so the answers dealt with below are the
            // tidied set.
            SeatAsk.TidyAnswers(home, SeatAsk.Asks(home, null), false);
            var ans = SeatAsk.Answers(home, "job");
            lock (_answerGate)
            {
                // This seat's own ask this look.
                SeatAsk.Ask mine = null;
                // If this seat appears more than once in the asks, the last entry wins.
                foreach (var a in r.Asks) if (Seat.IsMe(a.SeatId)) mine = a;
                if (mine != null && !h.Mine)
                {
                    var a = SeatAsk.AnswerTo(ans, mine);
                    // An answer from anyone but the current holder is ignored.
                    if (a != null && !string.Equals(a.By, h.SeatId, StringComparison.Ordinal)) a = null;
                    if (a != null && a.IsNotNow)
                    {
                        JobAsk.Withdraw(home);
                        JobAsk.RememberNotNow(pid, a);
                        r.NotNow = a;
                        // After a "not right now", this seat's own ask is removed from the result.
                        // The holder checks below then never treat it as asked.
                        r.Asks.RemoveAll(x => Seat.IsMe(x.SeatId));
                        mine = null;
                    }
                    else r.Later = a;
                    // Keyed by project and answer, so the same answer raises NewAnswer only once.
                    if (a != null && _saidAnswers.Add(pid + "|" + a.Key)) r.NewAnswer = a;
                }
                // While this seat waits on another holder: whether that holder is away, and
                // whether the holder has changed since the last look.
                if (mine != null && h.Held && !h.Mine)
                {
                    var pv = People.Of(r.People, h.SeatId);
                    if (pv != null && pv.Away)
                    {
                        r.HolderAway = pv;
                        // The away is keyed by holder plus the person's token. A new away spell,
                        // or a new holder, is said again; the same one is not.
                        var tk = h.SeatId + "|" + pv.Token; string last;
                        _awaySaid.TryGetValue(pid, out last);
                        if (last != tk) { _awaySaid[pid] = tk; r.NewAway = true; }
                    }
                    // HolderNow is set only when an earlier holder was recorded and differs from
                    // the current one. The first look just records.
                    if (_holderSeen.TryGetValue(pid, out var prevHolder)
                         && !string.IsNullOrEmpty(prevHolder)
                         && !string.Equals(prevHolder, h.SeatId, StringComparison.Ordinal))
                        r.HolderNow = pv != null && !string.IsNullOrEmpty(pv.Name)
                            ? pv.Name : (string.IsNullOrEmpty(h.Label) ? "Someone" : h.Label);
                    _holderSeen[pid] = h.SeatId ?? "";
                }
                else _holderSeen.Remove(pid);

                Dictionary<string, SeatAsk.Ask> prev;
                _seenAsks.TryGetValue(pid, out prev); // null on the first look
                // Looked up before the early return, but only used while holding.
                if (!holding)
                {
                    // Not holding: forget what was seen, so the next hold starts afresh.
                    _seenAsks.Remove(pid);
                    return;
                }
                var now = new Dictionary<string, SeatAsk.Ask>(StringComparer.Ordinal);
                foreach (var a in r.Asks) if (!Seat.IsMe(a.SeatId)) now[a.Key] = a;
                if (prev != null)
                    foreach (var kv in prev)
                        if (!now.ContainsKey(kv.Key) && !JobAsk.NotNowGiven(kv.Value))
                            r.TookBack.Add(kv.Value);
                _seenAsks[pid] = now;

                // The put-offs this seat gave that are still asked — and the reminder, once,
                // just before each comes due.
                foreach (var ans2 in ans)
                {
                    // Only the put-offs this seat gave as holder.
                    if (!ans2.IsLater || !string.Equals(ans2.By, Seat.Id, StringComparison.Ordinal))
                        continue;
                    SeatAsk.Ask on = null;
                    foreach (var a in r.Asks)
                        if (string.Equals(a.SeatId, ans2.Asker, StringComparison.Ordinal)
                            && string.Equals(a.Utc, ans2.AskUtc, StringComparison.Ordinal)) on = a;
                    if (on != null)
                    {
                        r.Said.Add(ans2);
                        // The reminder window opens RemindBefore ahead of Until: Until 10:00 means
                        // reminding from 9:59 on. _reminded makes it fire once per project and
                        // answer.
                        if (ans2.Until.HasValue
                            && SeatClock.Now >= ans2.Until.Value - RemindBefore
                            && _reminded.Add(pid + "|" + ans2.Key))
                            r.Reminders.Add(ans2);
                    }
                }
            }
        }

        /// <summary>Looks every ten seconds on the dispatcher's own thread, one look at a time.</summary>
        public static void Start()
        {
            // Calling Start again is a no-op, so only one timer ever runs.
            if (_timer != null) return;
            _timer = new DispatcherTimer { Interval = Every };
            _timer.Tick += (s, e) =>
            {
                // Turning many seats off also stops the ticks from looking, without stopping the
                // timer.
                if (_busy || !ManySeats.On) return;
                _busy = true;
                try { Look(); }
                catch (Exception ex) { Fault.Note("SeatLook — the 10-second look", ex); }
                finally { _busy = false; }
            };
            _timer.Start();
        }
    }
}
