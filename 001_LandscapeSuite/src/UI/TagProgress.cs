/*
 * Shows a one-line progress strip for long drawing-wide runs and carries the user's answers back
 * to the running command. Open resets all run state, raises the run number under the gate and
 * starts an STA thread that builds the strip, adopts it only if its run is still current, then
 * pumps its own dispatcher. The command reports its progress through Finding, Drawing, Drew and
 * Pump, which fill the shared State, and Say posts a copy of it to the strip's thread. Cancel, Esc
 * and Finish Now are volatile flags that the command polls. Close hands the strip back, records
 * the timing of a full Tag All run, and either closes the strip or keeps it as the ended strip for
 * ShowEnded and DismissEnded.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;

namespace LandscapeSuite.UI
{
    // One quiet line, bottom left, for a run that touches the whole drawing:
    // Tag All and the leader tidy. The strip runs on its own thread; the
    // command reads the answers (Cancel, Esc, Finish Now) at its next breath.
    // **One run at a time;** a second one opened joins the first.

    public static class TagProgress
    {
        /// <summary>
        /// Token returned by Run. Dispose closes the strip only if the run it was issued for is
        /// still the open one, so a token that outlives its run never closes a newer run; a second
        /// Dispose does nothing.
        /// </summary>
        public sealed class Held : IDisposable
        {
            private readonly int _no;
            private bool _done;
            internal Held(int no) { _no = no; }
            public void Dispose()
            {
                if (_done) return;
                _done = true;
                bool mine;
                // _open and _runNo are changed together under the gate in Open and Close, so both
                // are read under it here.
                lock (_gate) mine = _open && _runNo == _no;
                if (mine) Close();
            }
        }

        /// <summary>
        /// What the strip paints. Pump writes the single shared instance, and Say sends a copy of
        /// it.
        /// </summary>
        public sealed class State
        {
            public string Line;              // "Plants · 46 of 113"
            public string LeftText;          // "about 1:40 left"
            public string Ok = "0";
            public string Amber = "0";
            public string Red = "0";
            public double PlantsFill;        // 0..1 — the bar's width
            public double HatchesFill;
            public bool PlantsFinding;       // the count running — the count a dash
            public bool HatchesFinding;
            public int Plants;
            public int Hatches;
            public bool Single;              // no hatches row at all
            public string WordP = "Plants";  // the run's own nouns
            public string WordH = "Areas";
            // A quiet read is not a tagging run: a drawing count and Cancel.
            public bool Plain;
            /// <summary>
            /// Every field is a string or a value type, so a shallow copy is a fixed picture that
            /// later writes to _s cannot change.
            /// </summary>
            public State Copy() { return (State)MemberwiseClone(); }
        }
        /// <summary>
        /// One button on the ended strip, handed over through ShowEnded.
        /// </summary>
        public sealed class EndDoor
        {
            public string Words;     // "View Tagged", not "Yes"
            public string Tip;
            public Action Press;     // runs on the UI thread
        }

        /// <summary>
        /// Open resets both nouns; OpenFor and a nested Run then replace the plants noun.
        /// </summary>
        private static string _wordP = "Plants";
        private static string _wordH = "Areas";

        /// <summary>
        /// _run times the whole run: the 150 ms throttle, the "so far" text and the saved timing.
        /// _phase restarts at each Finding and Drawing and drives the estimate.
        /// </summary>
        private static readonly Stopwatch _run = new Stopwatch();
        private static readonly Stopwatch _phase = new Stopwatch();
        private static string _runName = "Tag All";
        private static readonly State _s = new State();

        // The gate is held only where the fields below it are changed, and
        // never while a file is read or the UI thread pumps.
        private static readonly object _gate = new object();
        /// <summary>
        /// Raised by each Open, so strip threads and Held tokens can tell whether their run is
        /// still the current one.
        /// </summary>
        private static int _runNo;

        private static TagProgressStrip _strip;
        private static System.Threading.Thread _thread;
        /// <summary>
        /// Milliseconds on _run at the last repaint.
        /// </summary>
        private static long _lastPump;
        private static bool _hatch;
        private static bool _finding;
        private static bool _open;
        /// <summary>
        /// Set by Drawing. Close saves a timing only if a drawing phase happened.
        /// </summary>
        private static bool _drewAny;

        private static string _readLine = "";

        /// <summary>
        /// For example, ("Plants", 46, 113) gives "Plants · 46 of 113". Negative counts show as 0,
        /// and invariant N0 groups thousands, so 1234 shows as "1,234".
        /// </summary>
        public static string DrawingLine(string kind, int drawn, int total)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            return (string.IsNullOrEmpty(kind) ? "Tags" : kind) + " · "
                + Math.Max(0, drawn).ToString("N0", inv) + " of "
                + Math.Max(0, total).ToString("N0", inv);
        }

        /// <summary>
        /// For example, ("Plants", 75, false) gives "Plants · finding spots · 1:15".
        /// </summary>
        public static string FindingLine(string kind, double seconds, bool finishing)
        {
            return (string.IsNullOrEmpty(kind) ? "Tags" : kind)
                + (finishing ? " · finishing — drawing what it has · " : " · finding spots · ")
                + Mmss(seconds);
        }

        public static bool IsOpen { get { return _open; } }

        /// <summary>
        /// When a strip is already open it returns null, which a using block accepts. Otherwise it
        /// returns a Held stamped with the new run number.
        /// </summary>
        public static IDisposable Run(string kind, int count, string runName)
        {
            if (_open)
            {
                // A command that begins while another strip is already
                // open names its own work and returns no token to close —
                // the outer run owns its life.
                if (!string.IsNullOrEmpty(kind)) _wordP = kind;
                return null;
            }
            OpenFor(kind, count, runName);
            int no;
            lock (_gate) no = _runNo;
            return new Held(no);
        }

        /// <summary>
        /// The count is the number of tidy targets, or 0 when there are none. The run opens
        /// straight into its finding phase. An already open run is left untouched and gets null
        /// back.
        /// </summary>
        public static IDisposable EngineRun(Annotation.Tidy.TidyInput input)
        {
            if (_open) return null;
            string kind = Annotation.Tidy.TidyEngine.WhatOf(input);
            int count = input != null && input.Targets != null ? input.Targets.Count : 0;
            IDisposable held = Run(kind, count, kind);
            Finding(false, count);
            return held;
        }

        public static void OpenFor(string kind, int count, string runName)
        {
            // The noun and the single-row flag are set after Open, because Open resets both.
            Open(count, 0, string.IsNullOrEmpty(runName) ? kind : runName);
            _wordP = string.IsNullOrEmpty(kind) ? "Tags" : kind;
            _single = true;
            Pump(now: true);
        }

        private static bool _single;

        /// <summary>
        /// True while the current phase is finding and the three-argument Finding marked that phase
        /// as quick.
        /// </summary>
        public static bool QuickFinding
        {
            get
            {
                return _open && _finding && (_hatch
                    ? _quickH
                    : _quickB);
            }
        }

        private static volatile bool _finish;
        private static volatile bool _esc;
        public const string QuickStopLine =
            "Finish Now: stopping · what was not reached is left untagged";

        private static volatile bool _quickH, _quickB;

        /// <summary>
        /// Unlike FinishPressed, this does not check _open, so it still answers after Close until
        /// the next Open clears the flag.
        /// </summary>
        public static bool FinishWasPressed { get { return _finish; } }
        private static int _total, _drawn, _plants, _hatches, _ok, _amber, _red;

        // The Cancel button and Esc answer on the strip's thread while the
        // command reads this on its own.
        private static volatile bool _cancel;

        public const string StopDrawingLine =
            "Finish Now: stopping at the next tag · what is drawn stays";

        /// <summary>
        /// Not gated on _open: the value stays until Open resets it.
        /// </summary>
        public static bool CancelPressed { get { return _cancel; } set { _cancel = value; } }
        public static bool FinishPressed
        {
            // Read as false once the run has closed.
            get { return _open && _finish; }
            set { _finish = value; }
        }

        private static volatile bool _drawStops;
        private static volatile bool _stopDraw;

        public static bool DrawStops
        {
            get { return _drawStops; }
            set { _drawStops = value; }
        }

        public static bool StopDrawing
        {
            // While drawing, Pump shows the stop line and the count together.
            get { return _open && _stopDraw; }
            set { _stopDraw = value; }
        }

        /// <summary>
        /// Returns 0 while a run is open and 60 when none is.
        /// </summary>
        public static double RunSeconds { get { return _open ? 0d : 60d; } }

        /// <summary>
        /// A pending Esc counts as a stop until EscAsFinish turns it into Finish Now.
        /// </summary>
        public static bool StopNow { get { return _open && (_cancel || _esc); } }

        public static void EscSeen()
        {
            if (_open) _esc = true;
        }

        /// <summary>
        /// Turns a pending Esc into Finish Now, once: clearing _esc makes a second call return
        /// false, and a pressed Cancel takes precedence. Afterwards StopNow is false and
        /// FinishPressed is true.
        /// </summary>
        public static bool EscAsFinish()
        {
            if (!_open || _cancel || !_esc) return false;
            _esc = false;
            _finish = true;
            return true;
        }

        public static void Open(int plants, int hatches)
        {
            Open(plants, hatches, "Tag All");
        }

        public static void Open(int plants, int hatches, string runName)
        {
            Open(plants, hatches, runName, false);
        }

        private static bool _plain;
        private static bool _escHooked;
        private static bool _readEscHooked;

        /// <summary>
        /// Close runs first, so an earlier strip comes down and its timing is saved before any
        /// state is reset.
        /// </summary>
        private static void Open(int plants, int hatches, string runName, bool plain)
        {
            Close();
            _plain = plain;
            _s.Plain = plain;
            _stopDraw = _drawStops = false;
            _quickB = _quickH = false;
            _drewAny = false;
            _finish = _esc = _cancel = false;
            _wordP = "Plants"; _wordH = "Areas";
            _single = false;
            _runName = string.IsNullOrEmpty(runName) ? "Tag All" : runName;

            _plants = plants; _hatches = hatches;
            _red = _amber = _ok = 0;
            _s.Ok = _s.Amber = _s.Red = "0";
            _s.PlantsFill = _s.HatchesFill = 0;
            _s.PlantsFinding = _s.HatchesFinding = false;
            // Close reset the clock; restarting it here makes the throttle and the elapsed time
            // count from this Open.
            _run.Restart();

            int my;
            // _open is set before the strip exists. If the strip fails, the run still counts as
            // open and updates _s, but nothing is painted.
            lock (_gate) { _open = true; my = ++_runNo; }
            try
            {
                // Stays zero if AutoCAD's main window cannot be read; the strip is still shown.
                IntPtr acad = IntPtr.Zero;
                try { acad = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; }
                catch { }

                var ready = new System.Threading.ManualResetEventSlim(false);
                _thread = new System.Threading.Thread(() =>
                {
                    // Remains null unless this run adopts the strip, and then the thread ends
                    // without running a dispatcher.
                    TagProgressStrip shown = null;
                    try
                    {
                        // constructed on this thread: its control becomes hers
                        var strip = new TagProgressStrip(_runName);
                        strip.Show();
                        strip.Seat(acad);
                        // User closed the strip: shut its dispatcher down instead
                        // of pumping messages forever.
                        strip.Closed += (s, e) =>
                        {
                            System.Windows.Threading.Dispatcher.CurrentDispatcher
                                .BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Background);
                        };
                        bool ours;
                        lock (_gate)
                        {
                            // A strip from an older run drops its shell rather
                            // than paint into the newer run's window.
                            ours = _open && _runNo == my;
                            if (ours) _strip = strip;
                        }
                        // Closed here on its own thread. Its thread then exits because shown is
                        // null.
                        if (!ours) { strip.Close(); }
                        else
                        {
                            shown = strip;
                        }
                    }
                    catch (Exception e) { LandscapeSuite.Core.Fault.Note("TagProgress strip thread", e); }
                    finally { ready.Set(); }

                    // Blocks until the Closed handler queues the dispatcher shutdown.
                    if (shown != null) System.Windows.Threading.Dispatcher.Run();
                });
                // WPF windows need an STA thread. As a background thread it does not keep the
                // process alive.
                _thread.SetApartmentState(System.Threading.ApartmentState.STA);
                _thread.IsBackground = true;
                _thread.Name = "Tag All progress strip";
                _thread.Start();
                // Set in the finally, so the wait ends on failure too. If 3 s pass first, _strip
                // is still null and Say paints nothing until the thread adopts the strip.
                ready.Wait(3000);

                // In read mode, OpenRead has already set _readLine.
                Say(plain ? _readLine : "Starting…", null);
            }
            catch (Exception e)
            {
                LandscapeSuite.Core.Fault.Note("TagProgress.Open", e);
                _strip = null;
            }
        }

        public static void Finding(bool hatch, int count, bool quick)
        {
            // The quick flag is stored even when no run is open.
            if (hatch) _quickH = quick; else _quickB = quick;
            Finding(hatch, count);
        }

        /// <summary>
        /// A positive count replaces the row's count, and 0 keeps the earlier one. The phase clock
        /// restarts, so the finding line shows time spent in this phase.
        /// </summary>
        public static void Finding(bool hatch, int count)
        {
            if (!_open) return;
            _hatch = hatch; _finding = true;
            _phase.Restart();
            if (count > 0) { if (hatch) _hatches = count; else _plants = count; }
            if (hatch) _s.HatchesFinding = true; else _s.PlantsFinding = true;
            Pump(now: true);

            // The call is async onto the strip's thread.
            var s = _strip;
            if (s != null)
            {
                try { s.Dispatcher.BeginInvoke((Action)(() => { s.DrawingNow(false); })); }
                catch { }
            }
        }

        /// <summary>
        /// Starts a drawing phase of total items with nothing drawn yet. The row's count only
        /// grows. The tallies add up across phases: 40 ok for plants plus 10 for hatches shows 50.
        /// </summary>
        public static void Drawing(bool hatch, int total, int ok, int amber, int red)
        {
            if (!_open) return;
            _hatch = hatch; _finding = false;
            _total = Math.Max(0, total); _drawn = 0;
            _phase.Restart();
            _drewAny = true;
            if (hatch) _hatches = Math.Max(_hatches, _total);
            else       _plants  = Math.Max(_plants,  _total);
            _ok += ok; _amber += amber; _red += red;
            if (hatch) _s.HatchesFinding = false; else _s.PlantsFinding = false;
            Pump(now: true);

            var s = _strip;
            if (s != null)
            {
                try { s.Dispatcher.BeginInvoke((Action)(() => { s.DrawingNow(true); })); }
                catch { }
            }
        }

        public static void Drew()
        {
            if (!_open) return;
            // The unforced Pump repaints at most once every 150 ms.
            _drawn++;
            Pump();
        }

        public static void Pump(bool now = false)
        {
            if (!_open) return;
            long ms = _run.ElapsedMilliseconds;
            // For example, a call 100 ms after the last repaint is skipped unless now is set.
            if (!now && ms - _lastPump < 150) return;
            _lastPump = ms;

            // Read mode: one row whose bar is files read out of the total, with the run's elapsed
            // time on the right.
            if (_plain)
            {
                _s.Plain = true;
                _s.Single = true;
                _s.Plants = Math.Max(1, _total);
                _s.Hatches = 0;
                _s.PlantsFinding = _s.HatchesFinding = false;
                _s.PlantsFill = _total > 0 ? Math.Min(1.0, (double)_drawn / _total) : 0;
                string plain = _cancel || _esc
                    ? "Stopping after this drawing — every drawing read so far is kept"
                    : _readLine;
                Say(plain, Mmss(_run.Elapsed.TotalSeconds));
                return;
            }

            try
            {
                string word = _hatch ? _wordH : _wordP;
                double secs = _phase.Elapsed.TotalSeconds;

                string line;
                double left;                 // -1 = no estimate; -2 = finding's lap
                // Cancel or Esc outranks both finding and drawing.
                if (_cancel || _esc) { line = "Cancelling…"; left = -1; }
                else if (_finding)
                {
                    // A quick phase under Finish Now shows the quick stop line. Otherwise the
                    // finding line switches to its "finishing" wording once Finish is pressed.
                    line = (_finish && (_hatch ? _quickH : _quickB))
                        ? QuickStopLine + " · " + Mmss(secs)
                        : FindingLine(word, secs, _finish);
                    left = -2;
                }
                else
                {
                    // A stop that was asked is said, not answered a second from now.
                    line = _stopDraw
                          ? "Finish Now: stopping at the next tag · what is drawn stays · "
                            + DrawingLine(word, _drawn, _total)
                          : DrawingLine(word, _drawn, _total);
                    // Average time per drawn item times the items left. For example, 46 drawn in
                    // 23 s of 113 gives 0.5 × 67 = 33.5 s, shown as "about 0:34 left". Before the
                    // first item, 0.1 s each is assumed.
                    left = (_drawn > 0 ? (secs / _drawn) : 0.1)
                           * Math.Max(0, _total - _drawn);
                    // A phase with a total of 0 shows a full bar.
                    double f = _total > 0 ? (double)_drawn / _total : 1;
                    if (_hatch) _s.HatchesFill = f; else _s.PlantsFill = f;
                }

                bool fin = _finding;
                // While finding, the three tallies show a dash instead of a number.
                _s.Ok = fin ? "—" : _ok.ToString();
                _s.Amber = fin ? "—" : _amber.ToString();
                _s.Red = fin ? "—" : _red.ToString();
                _s.Plants = _plants; _s.Hatches = _hatches;
                _s.WordP = _wordP; _s.WordH = _wordH;
                _s.Single = _single;
                string right = left == -2 ? Mmss(_run.Elapsed.TotalSeconds) + " so far"
                             : left < 0   ? ""
                             :              "about " + Mmss(left) + " left";
                Say(line, right);
            }
            catch (Exception e)
            {
                LandscapeSuite.Core.Fault.Note("TagProgress.Pump", e);
            }
        }

        /// <summary>
        /// Stores the text in _s even when no strip exists. It then posts a copy, so the strip's
        /// thread paints a fixed picture while the command keeps writing. Failures to post or paint
        /// are swallowed.
        /// </summary>
        private static void Say(string line, string left)
        {
            _s.Line = line;
            _s.LeftText = left;
            var s = _strip;
            if (s == null) return;
            var pic = _s.Copy();
            try
            {
                s.Dispatcher.BeginInvoke((Action)(() =>
                {
                    try { s.Paint(pic); }
                    catch { }
                }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// A strip that Close(true) kept up after its run, to show end buttons.
        /// </summary>
        private static TagProgressStrip _ended;

        public static bool EndedUp { get { return _ended != null; } }

        /// <summary>
        /// With no doors, the ended strip is dismissed. The list is copied, so later changes by the
        /// caller do not reach the strip's thread. If posting fails, the strip is forgotten.
        /// Otherwise Esc is hooked so it can dismiss the strip.
        /// </summary>
        public static void ShowEnded(string head, System.Collections.Generic.IList<EndDoor> doors)
        {
            var s = _ended;
            if (s == null) return;                 // the strip closed itself first
            if (doors == null || doors.Count == 0) { DismissEnded(); return; }

            var copy = new System.Collections.Generic.List<EndDoor>(doors);
            try
            {
                s.Dispatcher.BeginInvoke((Action)(() =>
                {
                    try { s.ShowEnded(head, copy); }
                    catch (Exception e) { LandscapeSuite.Core.Fault.Note("TagProgress.ShowEnded", e); }
                }));
            }
            catch (Exception e)
            {
                LandscapeSuite.Core.Fault.Note("TagProgress.ShowEnded — the strip has gone", e);
                _ended = null;
                return;
            }
            HookEsc();
        }

        /// <summary>
        /// _ended is cleared and Esc unhooked even when no strip was kept. Closing on the strip's
        /// own thread fires its Closed handler, which shuts that dispatcher down.
        /// </summary>
        public static void DismissEnded()
        {
            var s = _ended;
            _ended = null;
            UnhookEsc();
            if (s == null) return;
            try { s.Dispatcher.BeginInvoke((Action)(() => { try { s.Close(); } catch { } })); }
            catch (Exception e) { LandscapeSuite.Core.Fault.Note("TagProgress.DismissEnded", e); }
        }

        private static void HookEsc()
        {
            // The flag keeps the handler from being added twice.
            if (_escHooked) return;
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.PreTranslateMessage += EscKey;
                _escHooked = true;
            }
            catch (Exception e)
            {
                LandscapeSuite.Core.Fault.Note("TagProgress — Esc is not heard; the strip's ✕ closes it", e);
            }
        }

        private static void UnhookEsc()
        {
            if (!_escHooked) return;
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.PreTranslateMessage -= EscKey; }
            catch { }
            _escHooked = false;
        }

        private static void EscKey(object sender, Autodesk.AutoCAD.ApplicationServices.PreTranslateMessageEventArgs e)
        {
            try
            {
                // Any Esc key-down on AutoCAD's message pump dismisses the ended strip.
                if (LandscapeSuite.Core.AuditRules.IsEscKeyDown(e.Message.message, (long)e.Message.wParam))
                    DismissEnded();
            }
            catch { }
        }

        public static bool IsRead { get { return _open && _plain; } }

        /// <summary>
        /// _readLine is set before Open, because Open's first Say paints _readLine in read mode.
        /// _total and _drawn are set after Open.
        /// </summary>
        public static void OpenRead(string runName, int total)
        {
            // Start from the known truth of an unread drawing: nothing seen yet.
            _readLine = LandscapeSuite.Core.ClosedRows.ReadLine(0, total, null, 0);
            Open(Math.Max(0, total), 0, string.IsNullOrEmpty(runName) ? "Read All Drawings Again" : runName, true);
            _total = Math.Max(0, total); _drawn = 0; _finding = false; _single = true;
            HookReadEsc();
            Pump(now: true);
        }

        /// <summary>
        /// Files before the current one count as read: reading 3 of 10 sets drawn to 2 and fills
        /// the bar to 0.2. Ignored outside a read run.
        /// </summary>
        public static void ReadAt(int reading, int total, string file, int rows)
        {
            if (!_open || !_plain) return;
            _total = Math.Max(0, total);
            _drawn = Math.Max(0, reading - 1);
            _readLine = LandscapeSuite.Core.ClosedRows.ReadLine(reading, total, file, rows);
            Pump(now: true);
        }

        private static void HookReadEsc()
        {
            if (_readEscHooked) return;
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.PreTranslateMessage += ReadEscKey;
                _readEscHooked = true;
            }
            catch (Exception e)
            {
                LandscapeSuite.Core.Fault.Note("TagProgress — a read's Esc is not heard on AutoCAD's pump; Cancel still stops it", e);
            }
        }

        private static void UnhookReadEsc()
        {
            if (!_readEscHooked) return;
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.PreTranslateMessage -= ReadEscKey; }
            catch { }
            _readEscHooked = false;
        }

        private static void ReadEscKey(object sender, Autodesk.AutoCAD.ApplicationServices.PreTranslateMessageEventArgs e)
        {
            try
            {
                // Ignored outside a read run, because this handler can stay hooked after that run
                // ends.
                if (!_open || !_plain) return;
                if (LandscapeSuite.Core.AuditRules.IsEscKeyDown(e.Message.message, (long)e.Message.wParam))
                {
                    // Pump repaints with the stopping line, that is the feedback.
                    _esc = true;
                    Pump(now: true);
                    return;
                }
            }
            catch { }
        }

        public static void Close() { Close(false); }

        /// <summary>
        /// With keep true, the ended strip is left up and the current strip becomes the new ended
        /// strip instead of closing. The run's flags are read outside the gate after _open has been
        /// cleared.
        /// </summary>
        public static void Close(bool keep)
        {
            UnhookReadEsc();
            // A strip left from an earlier run comes down first, unless kept.
            if (!keep) DismissEnded();
            bool mine;
            TagProgressStrip w;
            lock (_gate)
            {
                mine = _open;
                _open = false;
                w = _strip;
                _strip = null;
            }
            // A timing is saved only for a run named exactly "Tag All" that drew something,
            // stopped by no Cancel, Esc or Finish, and counted at least one item.
            if (mine && _runName == "Tag All" && _drewAny && !_cancel && !_esc && !_finish
                     && _plants + _hatches > 0)
                KeepTiming(_plants + _hatches, _run.Elapsed.TotalSeconds);

            if (w != null && keep)
            {
                _ended = w;
            }
            else if (w != null)
            {
                try { w.Dispatcher.BeginInvoke((Action)(() => { try { w.Close(); } catch { } })); }
                catch (Exception e) { LandscapeSuite.Core.Fault.Note("TagProgress.Close", e); }
            }
            _thread = null;
            _run.Reset(); _phase.Reset();
        }

        /// <summary>
        /// Overwrites the file with "items seconds", for example 113 items in 101.37 s as "113
        /// 101.4". Only the last run is kept.
        /// </summary>
        private static void KeepTiming(int items, double seconds)
        {
            try
            {
                string dest = TimingFile;
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dest));
                System.IO.File.WriteAllText(dest,
                    items.ToString(System.Globalization.CultureInfo.InvariantCulture) + " "
                    + seconds.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception e)
            {
                LandscapeSuite.Core.Fault.Note("TagProgress — the Tag All time was not kept", e);
            }
        }

        private static string TimingFile
        {
            get
            {
                return LandscapeSuite.Core.ThisPc.Log("tagall-timing.txt");
            }
        }

        /// <summary>
        /// Both values are 0 unless the file holds exactly two space-separated invariant numbers,
        /// both positive. For example, "113 101.4" gives 113 and 101.4. A read error is noted and
        /// the zeros stay.
        /// </summary>
        public static void LastTiming(out int items, out double seconds)
        {
            items = 0; seconds = 0;
            try
            {
                string path = TimingFile;
                if (!System.IO.File.Exists(path)) return;
                var p = System.IO.File.ReadAllText(path).Trim()
                        .Split(new[] { ' ' });
                int n;
                double s;
                if (p.Length == 2
                    && int.TryParse(p[0], System.Globalization.NumberStyles.Integer,
                       System.Globalization.CultureInfo.InvariantCulture, out n)
                    && double.TryParse(p[1], System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out s)
                    && n > 0 && s > 0)
                { items = n; seconds = s; }
            }
            catch (Exception e)
            {
                LandscapeSuite.Core.Fault.Note("TagProgress — the last Tag All time was not read", e);
            }
        }

        private static string Mmss(double s)
        {
            // Rounds to whole seconds and shows negatives as 0. For example, 75.4 gives "1:15".
            // Minutes never roll into hours: 3600 gives "60:00".
            int t = (int)Math.Round(Math.Max(0, s));
            return (t / 60) + ":" + (t % 60).ToString("00");
        }
    }
}
