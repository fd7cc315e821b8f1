using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The Work-copy pulse — the things that keep a working copy a
    /// working copy.
    ///
    /// ONE TICK. A dispatcher timer does all of it: mark a moved copy's
    /// project "needs a restore" while the copy is OPEN
    /// (`Db.CheckProjectFile`), and write back only when worth the tick — in
    /// a working copy, holding its project, unwritten changes quiet for five
    /// minutes. The write-back itself runs on a background task, as the
    /// drawing save does: the pulse never freezes AutoCAD.
    ///
    /// The quiet test reads the copy's own change counter: the pulse writes
    /// back quiet work on its own, five minutes or so since the count last
    /// moved. The pulse ASKS whether a write would have anything to say
    /// (`WorkHasUnsent`) before it starts one.
    /// The SAVE of a drawing also writes back (`AfterDrawingSave`) — the
    /// issue's "or the save", usually the better moment and still backed by
    /// the quiet pulse.
    /// </summary>
    public static class WorkCopyPulse
    {
        /// Quiet minutes before unwritten working-copy changes leave for the
        /// server file ("five minutes or so").
        public const int QuietMinutes = 5;

        /// <summary>
        /// The 30-second tick timer; null until Start runs, and its presence is what makes a second
        /// Start do nothing.
        /// </summary>
        static DispatcherTimer _timer;
        /// <summary>
        /// The dispatcher Start ran on; Post marshals background results back onto it.
        /// </summary>
        static Dispatcher _ui;
        /// <summary>
        /// True from the moment a write-back task is launched until its outcome is parked; volatile
        /// because the task clears it on a pool thread while the tick and WaitIdle read it on the
        /// UI thread.
        /// </summary>
        static volatile bool _busy;

        /// <summary>
        /// The ear for messages that have no command row: raised
        /// with a warning flag; the editor wires it to the log box and (for a
        /// warning) Home's banner — the same route as
        /// `Db.WorksPulse.SetupReport`.
        /// </summary>
        public static Action<string, bool> Tell;

        public static void Start()
        {
            // Start is idempotent: a second call would otherwise add a second pair of timers and
            // double every tick and probe.
            if (_timer != null) return;
            // Captured before any event is wired, so a Post raised early still finds the UI
            // dispatcher.
            _ui = Dispatcher.CurrentDispatcher;
            WireEvents();
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            // Each tick is wrapped so one thrown pass is noted and the timer keeps running; an
            // escaped exception on a dispatcher tick would reach the host.
            _timer.Tick += (s, e) => { try { Tick(); } catch (Exception ex) { Fault.Note("WorkCopyPulse.Tick", ex); } };
            _timer.Start();

            // The probe runs on its own faster timer (every 7 seconds) so a server coming back is
            // seen well before the next 30-second tick.
            _probe = new DispatcherTimer { Interval = TimeSpan.FromSeconds(ProbeSeconds) };
            _probe.Tick += (s, e) => { try { Probe(); } catch (Exception ex) { Fault.Note("WorkCopyPulse.Probe", ex); } };
            _probe.Start();
        }

        /// <summary>
        /// The blip's voice: raised with the product
        /// name and the line; the editor wires it to Home's two-line banner foot.
        /// </summary>
        public static Action<string, string> BlipNote;

        static void Note(string line)
        {
            // Each handler is copied to a local first, so a handler detached between the null test
            // and the call cannot raise a null reference.
            var blip = BlipNote;
            // A failing listener is noted and swallowed so the Tell line below still goes out.
            if (blip != null) { try { blip(Brand.Product, line); } catch (Exception ex) { Fault.Note("WorkCopyPulse.BlipNote", ex); } }
            var tell = Tell;
            if (tell != null) { try { tell(line, false); } catch (Exception ex) { Fault.Note("WorkCopyPulse.Tell (blip)", ex); } }
        }

        /// <summary>
        /// The held pulse's own voice: the same two raised lines
        /// as the answer note. Held is ordinary, never a warning.
        /// </summary>
        public static Action<string, string> HeldNote;
        /// <summary>
        /// Set while a held-flag look is in flight; a probe that finds it set starts no second
        /// look, so a slow share never piles up tasks.
        /// </summary>
        static volatile bool _probingHeld;

        static void HeldSay(string line)
        {
            var blip = HeldNote;
            if (blip != null) { try { blip(Brand.Product, line); } catch (Exception ex) { Fault.Note("WorkCopyPulse.HeldNote", ex); } }
            var tell = Tell;
            if (tell != null) { try { tell(line, false); } catch (Exception ex) { Fault.Note("WorkCopyPulse.Tell (held)", ex); } }
        }

        /// <summary>
        /// The other half of the held pulse: a project this PC is
        /// holding because its flag file was left on a reachable server. The
        /// flag is re-read off the UI thread — GONE clears the hold; PRESENT
        /// (or a look that failed) keeps it.
        /// </summary>
        static void ProbeHeld()
        {
            // Read on the UI thread; only info.Home and info.Pid cross into the task.
            var info = LandscapeSuite.Data.Db.HomeHeldNow;
            if (info == null || _probingHeld) return;

            // Raised before the task starts so the next 7-second probe cannot start a second look
            // while this one is still running.
            _probingHeld = true;
            Task.Run(() =>
            {
                bool here;
                try { here = LandscapeSuite.Data.Db.HeldOnDisk(info.Home); }
                catch (Exception ex)
                {
                    // Treating a failed look as "still there" means the hold is only ever cleared
                    // on a look that actually saw the flag gone.
                    here = true;   // an uncertain look keeps the hold; the next tick tries again
                    Fault.Note("WorkCopyPulse.ProbeHeld - the look failed; still held", ex);
                }
                finally { _probingHeld = false; }

                // Clearing is posted to the UI thread because the look ran on a pool thread.
                if (!here)
                    Post(() => LandscapeSuite.Data.Db.ClearHomeHeld(info.Pid));
            });
        }

        /// <summary>
        /// The pulse's answer to a server that went away: while a
        /// project is recorded as server-away, the per-seven-second look is a
        /// Task that touches no state but the record, so a dead share costs
        /// no tick and leaves no pile of them. A reachable look is answered
        /// on the UI thread (Answered).
        /// </summary>
        static volatile bool _probing;
        static DispatcherTimer _probe;
        public const int ProbeSeconds = 7;

        internal static void Probe()
        {
            ProbeHeld();

            // Only a project recorded as server-away is probed; with none recorded the probe costs
            // nothing beyond the held check.
            var info = LandscapeSuite.Data.Db.ServerAwayNow;
            if (info == null || _probing) return;

            // Same single-flight guard as the held probe: at most one reachability look is in
            // flight.
            _probing = true;
            Task.Run(() =>
            {
                LandscapeSuite.Data.Db.HomeLook verdict;
                try { verdict = LandscapeSuite.Data.Db.LookAtHome(info.Home); }
                catch (Exception ex)
                {
                    // A thrown look counts as Unreachable, so the away record stays and nothing is
                    // answered until a look succeeds.
                    verdict = LandscapeSuite.Data.Db.HomeLook.Unreachable;   // an uncertain look keeps the manner; the next probe tries again
                    Fault.Note("WorkCopyPulse.Probe - the look failed; still away", ex);
                }
                finally { _probing = false; }

                // Only a reachable or gone verdict is answered, and always on the UI thread.
                if (verdict != LandscapeSuite.Data.Db.HomeLook.Unreachable)
                    Post(() => Answered(info, verdict));
            });
        }

        /// <summary>
        /// The server just answered: clear the remembered
        /// absence, beat this PC's claim, and say the line the
        /// manner owes. A GONE look — the project's file is no longer under
        /// the recorded home — only checks the project file again.
        /// </summary>
        internal static void Answered(LandscapeSuite.Data.Db.ServerAwayInfo a, LandscapeSuite.Data.Db.HomeLook look)
        {
            // A null record is a no-op.
            if (a == null) return;
            // A null from ClearServerAway ends the answer here, so if two answers for the same
            // record are posted, at most the one that gets a non-null result goes on.
            if (LandscapeSuite.Data.Db.ClearServerAway(a.Pid) == null) return;

            if (look == LandscapeSuite.Data.Db.HomeLook.Gone)
            {
                // A gone home gets only the project-file check; no claim beat, no note and no
                // write-back follow.
                LandscapeSuite.Data.Db.CheckProjectFile();
                return;
            }

            Project p;
            try { p = LandscapeSuite.Data.Db.GetCurrentProject(); }
            catch (Exception ex) { Fault.Note("WorkCopyPulse.Answered - the project was not read", ex); return; }

            // The answer is for a project that is no longer open; the away record is already
            // cleared, and nothing else is done.
            if (p == null || p.Id != a.Pid) return;

            // Falls back to the code on the away record when the project's own code is empty.
            string code = string.IsNullOrEmpty(p.Code) ? a.Code : p.Code;
            int unsent = LandscapeSuite.Data.Db.UnsentChanges(p.Id);

            // untried work: the LOCAL truth of this copy's own counter
            // says there is work the server file was never offered — name it even
            // when the offer-row archive cannot, and carry it into the tries.
            bool localUnsent = unsent > 0;
            // A failed read leaves localUnsent as the count alone, so the answer still goes on.
            try { localUnsent = localUnsent || LandscapeSuite.Data.Db.WorkHasUnsent(p.Id); }
            catch (Exception ex) { Fault.Note("WorkCopyPulse.Answered - the copy's changes were not read", ex); }
            // Lifts the count to 1 so the unsent test below lets the try start and the line names
            // work even when the count read found none, e.g. a count of 0 with WorkHasUnsent true
            // becomes 1.
            if (localUnsent && unsent <= 0) unsent = 1;

            // The claim is beaten before any write-back starts, so ClaimLetsWrite inside
            // WriteBackSoon sees this PC's fresh claim.
            try { ProjectClaim.Pulse(p.Id); }          // settle this PC's claim at once
            catch (Exception ex) { Fault.Note("WorkCopyPulse.Answered - the claim did not beat", ex); }

            // The ANSWER refreshes the people line — `Forget`
            // drops what was remembered, `SeatLook.Look` asks again.
            try
            {
                People.Forget();
                SeatLook.Look();
            }
            catch (Exception ex) { Fault.Note("WorkCopyPulse.Answered - the people line was not written", ex); }

            // When the write-back starts, its own outcome supplies the note through the after
            // callback, so no second line is said here.
            if (unsent > 0
                && WriteBackSoon("the server is back", o => Note(LandscapeSuite.Data.Db.BackLine(code, unsent, o))))
                return;

            // the try could not start: say the settled state — a
            // deniable job is held, anything else already has, or nothing
            // is unsent after all.
            bool held = false;
            // A failed check leaves held false and the plain back line is said.
            try { held = unsent > 0 && LandscapeSuite.Data.Db.DeniesJobWrites(p.Id); }
            catch { }

            // Without a started try this is the only line said for the answer; Reading marks a
            // held job, null reports the plain state.
            Note(LandscapeSuite.Data.Db.BackLine(code, unsent,
                held ? new LandscapeSuite.Data.Db.WriteBackOutcome { Result = LandscapeSuite.Data.Db.WriteBackResult.Reading } : null));
        }

        /// <summary>
        /// Keeps the event wiring to one pass; a second pass would add every handler again and
        /// double each message.
        /// </summary>
        static bool _wired;

        internal static void WireEvents()
        {
            if (_wired) return;
            _wired = true;
            // The command's and the ticket's own messages cross onto the UI
            // thread; the warning flag reaches Home too.
            LandscapeSuite.Data.Db.WorkSaid += (t, warn) => Post(() => { var tell = Tell; if (tell != null) tell(t, warn); });

            // The answer lands as one note line — opening AND handover both.
            LandscapeSuite.Data.Db.ServerAwayFound += a => Post(() => Note(a.Line));

            // The held answer lands on the ordinary blip rail with
            // its own manner words.
            LandscapeSuite.Data.Db.HomeHeldFound += h => Post(() => HeldSay(h.Line));

            // The pulse has no command row to narrate a
            // handover the claim protocol drives — it takes the copy afresh
            // (Take It Over's own comparison and sentences).
            ProjectClaim.TakenOver += pid =>
            {
                // Runs on whatever thread raises TakenOver; a throw is noted so the claim code
                // raising the event is not broken by the refresh.
                try { LandscapeSuite.Data.Db.RefreshWorkCopy(pid, "you took the project over"); }
                catch (Exception ex) { Fault.Note("WorkCopyPulse — the copy was not taken afresh after Take It Over", ex); }
            };
        }

        /// <summary>
        /// Runs the action inline when already on the UI thread (or before Start captured one) and
        /// queues it otherwise; a throw is noted, never raised to the caller.
        /// </summary>
        static void Post(Action a)
        {
            try
            {
                var d = _ui;
                // BeginInvoke queues without waiting, so a background task posting here never
                // blocks on the UI thread.
                if (d != null && !d.CheckAccess()) d.BeginInvoke(a);
                else a();
            }
            catch (Exception ex) { Fault.Note("WorkCopyPulse.Post", ex); }
        }

        // ── the tick ────────────────────────────────────────────────────────

        static int _lastCounter = int.MinValue;
        /// <summary>
        /// With _lastCounter these form the quiet watch: the counter last seen and when it last
        /// moved, by SeatClock.
        /// </summary>
        static DateTime _lastChange = DateTime.MinValue;

        /// <summary>One pass — the ear and the quiet write-back.</summary>
        internal static void Tick()
        {
            // 1. The source's moves now show while the copy is open, not only on
            //    restart ("or on the next poll"). The check stats one file.
            LandscapeSuite.Data.Db.CheckProjectFile();

            // No quiet-wait bookkeeping while a write is in flight; the counter is read fresh on
            // the next tick instead.
            if (!LandscapeSuite.Data.Db.WorkOnCopy || _busy) return;

            var current = LandscapeSuite.Data.Db.GetCurrentProject();
            // No project open: the watch is forgotten so the next project opened starts a fresh
            // quiet wait.
            if (current == null) { _watchPid = null; return; }

            // While the copy's server is remembered away the pulse
            // owns the manner — the probe is the only engine that may answer.
            if (LandscapeSuite.Data.Db.ServerAway(current.Id)) return;

            // A project this PC has lost to another holder takes
            // nothing — not the handover rebuild, not the banner, not the
            // write-back.
            if (LandscapeSuite.Data.Db.StillHeld(current.Id)) return;

            // Runs only after the away and held checks, so a remembered-away or lost project is
            // never refreshed.
            LandscapeSuite.Data.Db.RefreshIfOwed(current.Id);   // missed edits land in the copy

            if (LandscapeSuite.Data.Db.DeniesJobWrites(current.Id))
            {
                // HANDOVER. The holder wrote the project back
                // when the home file is newer than this copy's base.
                var hs = LandscapeSuite.Data.Db.WorkStateOf(current.Id);
                // Refreshes only when the home file's version is past this copy's base; an equal
                // version means the holder has written nothing new.
                if (hs != null && LandscapeSuite.Data.Db.FileVersion(hs.Home) > hs.Base)
                {
                    // A many-seat copy with its own unsent work takes
                    // the fresh copy without the note.
                    bool heldWork = ManySeats.On && LandscapeSuite.Data.Db.WorkHasUnsent(current.Id);
                    LandscapeSuite.Data.Db.RefreshWorkCopy(current.Id, "the holder wrote it back");
                    var tell0 = Tell;
                    if (tell0 != null && !heldWork)
                        tell0(current.Code + ": the holder's newer copy is open here (this PC reads it).", false);
                }
                // Returns whether or not a refresh happened, so a deniable job never reaches the
                // quiet write-back below.
                return;   // the holder edits the PROJECT — a copy edit would be thrown away
            }

            // THE WORKING COPY IS THE WORK. Read the copy's own words —
            // the counter is its records' count.
            var copy = LandscapeSuite.Data.Db.WorkCopyOf(current.Id);
            // No copy means no counter to watch; the watch is kept as it was.
            if (copy == null) return;
            // The quiet wait is measured from the last tick that saw this count change, so it can
            // run up to one 30-second tick past five minutes.
            int counter = LandscapeSuite.Data.Db.ChangeCounter(copy);

            // The first tick on a project only records a baseline; the earliest write-back comes
            // after a full quiet spell.
            if (_watchPid != current.Id)            // a different drawing since the last tick: fresh watch
            {
                _watchPid = current.Id;
                _lastCounter = counter;
                _lastChange = SeatClock.Now;
                return;
            }

            // Any change to the count, up or down, restarts the quiet spell.
            if (counter != _lastCounter)            // still typing: reset the quiet wait
            {
                _lastCounter = counter;
                _lastChange = SeatClock.Now;
                return;
            }

            // Quiet for five-plus minutes — and the count moved since the accepted
            // offer. `WorkHasUnsent` DECIDES.
            if ((SeatClock.Now - _lastChange).TotalMinutes >= QuietMinutes
                && LandscapeSuite.Data.Db.WorkHasUnsent(current.Id))
                WriteBackSoon(QuietMinutes.ToString() + " quiet minutes");
        }

        /// <summary>
        /// The project id the quiet watch belongs to; null after a tick that found no project.
        /// </summary>
        static string _watchPid;

        /// <summary>The drawing save: write back what changed.</summary>
        public static void AfterDrawingSave() => WriteBackSoon("a drawing was saved");

        /// <summary>
        /// Write back now, in the background: the write runs
        /// on a task; the UI applies the outcome when it lands. Never freezes
        /// AutoCAD; `_busy` keeps ONE write in flight.
        /// </summary>
        public static void WriteBackSoon(string why) => WriteBackSoon(why, null);

        /// <summary>As the above; `after` runs once the outcome has been applied.</summary>
        public static bool WriteBackSoon(string why, Action<LandscapeSuite.Data.Db.WriteBackOutcome> after)
        {
            // Single-flight guard: a second request while one write is in flight returns false
            // rather than queueing.
            if (!LandscapeSuite.Data.Db.WorkOnCopy || _busy) return false;

            Project project;
            try { project = LandscapeSuite.Data.Db.GetCurrentProject(); }
            catch (Exception ex) { Fault.Note("WorkCopyPulse.WriteBackSoon - the project was not read", ex); return false; }

            // These cheap refusals run before the claim check, so a project with nothing unsent
            // never reaches the claim or the pre-write step.
            if (project == null || !LandscapeSuite.Data.Db.WorkHasUnsent(project.Id)
                // A deniable (UNC) job's home is read; an offer could
                // only answer refused.
                || LandscapeSuite.Data.Db.DeniesJobWrites(project.Id)) return false;

            // Not even a probe behind a known-away server.
            if (LandscapeSuite.Data.Db.ServerAway(project.Id)) return false;

            // A project this PC has lost to another holder writes
            // nothing — no offer under another claim, no hold flag.
            if (LandscapeSuite.Data.Db.StillHeld(project.Id)) return false;

            // The claim must let this PC write, and the work
            // must still be unsent; a failed check lets the write go on.
            try
            {
                // The same tests run again with the claim check; only a thrown check is let
                // through, a clean false still stops the write.
                if (!LandscapeSuite.Data.Db.ClaimLetsWrite(project.Id)
                    || LandscapeSuite.Data.Db.DeniesJobWrites(project.Id)
                    || !LandscapeSuite.Data.Db.WorkHasUnsent(project.Id)) return false;
            }
            catch { }

            // The edit session is transient — hold or release,
            // before the copy is read.
            LandscapeSuite.Data.Db.RunBeforeWriteBack(project.Id);

            // Taken after RunBeforeWriteBack, so the state sent to the task reflects the session
            // already held or released.
            var state = LandscapeSuite.Data.Db.WorkStateOf(project.Id);
            if (state == null) return false;

            // Set on the UI thread before the task starts, so no second tick or save can slip in
            // between.
            _busy = true;
            // Seat values are read here on the UI thread and passed to the task as locals.
            string seatId = Seat.Id, seatLabel = Seat.Label;

            Task.Run(() =>
            {
                LandscapeSuite.Data.Db.WriteBackOutcome outcome;
                try { outcome = LandscapeSuite.Data.Db.WriteBackByPath(state, seatId, seatLabel); }
                catch (Exception ex)
                {
                    // A thrown write becomes a Failed outcome so the UI still applies something
                    // and the line reaches the log.
                    outcome = new LandscapeSuite.Data.Db.WriteBackOutcome { Result = LandscapeSuite.Data.Db.WriteBackResult.Failed, Said = state.Code + " was not written back: " + ex.Message };
                    Fault.Note("WorkCopyPulse.WriteBack", ex);
                }

                // Only the latest outcome is parked; one write is in flight at a time, so there is
                // at most one to park.
                Interlocked.Exchange(ref _pending, new Pending { S = state, O = outcome, Why = why, After = after });
                // Cleared after parking, so WaitIdle never sees the write as done before its
                // outcome is there to apply.
                _busy = false;
                // Applying is posted, not done here, because ApplyWriteBack and the listeners run
                // on the UI thread.
                Post(ApplyPending);
            });

            // True means a write was started; the caller's after callback runs once its outcome is
            // applied.
            return true;
        }

        sealed class Pending
        {
            public LandscapeSuite.Data.Db.WorkState S;
            public LandscapeSuite.Data.Db.WriteBackOutcome O;
            public string Why;
            public Action<LandscapeSuite.Data.Db.WriteBackOutcome> After;
        }

        static Pending _pending;

        static void ApplyPending()
        {
            // Taking the outcome and clearing it in one step means a posted apply and a WaitIdle
            // flush never apply the same outcome twice.
            var p = Interlocked.Exchange(ref _pending, null);
            if (p == null) return;

            try
            {
                // The outcome is applied before any line is said, so listeners see the updated
                // state.
                LandscapeSuite.Data.Db.ApplyWriteBack(p.S, p.O);

                var tell = Tell;
                if (tell != null && p.O.Said != null && p.O.Result != LandscapeSuite.Data.Db.WriteBackResult.Nothing
                    // A server that went away under this write wrote
                    // nothing and owns its line on the strip.
                    && p.O.Result != LandscapeSuite.Data.Db.WriteBackResult.ServerAway)
                    tell(p.O.Result == LandscapeSuite.Data.Db.WriteBackResult.Written
                        ? p.O.Said + " (" + p.Why + ")" : p.O.Said,
                         LandscapeSuite.Data.Db.IsWarning(p.O));

                // Runs even for outcomes that said no line, so Answered's back note still appears
                // for an away or silent result.
                if (p.After != null) p.After(p.O);
            }
            catch (Exception ex) { Fault.Note("WorkCopyPulse.ApplyPending", ex); }
        }

        /// <summary>
        /// Block until the current background write (if any) has finished,
        /// then apply its outcome. Bounded — never spins forever.
        /// </summary>
        public static void WaitIdle()
        {
            // Polls every 50 ms for at most 20 seconds; on a timeout the write is still in flight
            // and its outcome is applied later by the posted apply.
            var until = DateTime.Now.AddSeconds(20);
            while (_busy && DateTime.Now < until) Thread.Sleep(50);
            // Applied on the calling thread, so the outcome lands before WaitIdle returns rather
            // than waiting for the queued post.
            ApplyPending();   // flush any outcome the finished task parked
        }
    }
}
