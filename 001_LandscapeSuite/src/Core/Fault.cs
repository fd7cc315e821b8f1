/*
 * Keeps the suite's own record of exceptions it catches and swallows, so a failure that does not
 * end the session still leaves a trace. Each recorded exception is folded by site, type and first
 * stack frame: a new kind gets a full block in report.log, and repeats only add REPEAT lines at
 * set counts. Alongside that, every act rewrites a per-process live breadcrumb file through the
 * LatestWins writer, and Shutdown deletes it. A breadcrumb still on disk therefore marks a session
 * that did not end cleanly, and the writer's start job later promotes it to a crash-*.txt report.
 * Shared state sits behind Gate, and a thread-static flag turns calls made while already recording
 * on that thread into short bootstrap lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Data;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The suite's own record of what it swallows: a fault log with repeats folded,
    /// a live breadcrumb of the latest acts, and a crash report written on the next
    /// start when a session did not shut down cleanly.
    ///
    /// EVERY MEMBER NEVER THROWS. A diagnostic that merely sits in every catch
    /// block must never be the thing that takes a session down.
    /// </summary>
    public static class Fault
    {
        /// <summary>
        /// Engine label stamped into the breadcrumb, crash reports and the headers of report.log
        /// and expected.log.
        /// </summary>
        public const string Engine = "Fault 1.0";

        /// <summary>
        /// 1 MiB: once report.log is larger than this, Append shifts it to report.log.1 (and .1 to
        /// .2) before writing more.
        /// </summary>
        private const long MaxReportBytes = 1048576L;
        /// <summary>
        /// Caps both the number of distinct folds written to report.log and the length of the
        /// rolling _sites list.
        /// </summary>
        private const int MaxDistinct = 200;
        /// <summary>
        /// After this many Breadcrumb calls in a session, only every 10th call posts a new
        /// breadcrumb.
        /// </summary>
        private const int ActThrottleAfter = 2000;
        /// <summary>
        /// Size of the ring of recent acts shown in breadcrumbs, fault blocks and Header.
        /// </summary>
        private const int RecentActs = 15;
        /// <summary>
        /// 256 KiB: once expected.log is larger than this, Expected moves it to expected.log.1,
        /// replacing any earlier .1.
        /// </summary>
        private const long MaxExpectedBytes = 262144L;

        // ---- Breadcrumb -----------------------------------------------------

        static readonly LatestWins _crumbs = new LatestWins(
            "LS breadcrumb writer", WriteCrumb, StartJob);

        /// <summary>
        /// Re-reads BuildInfo.Stamp while the cached value is null or ends in "?", so an unresolved
        /// stamp is retried on later reads and a resolved one is kept.
        /// </summary>
        private static string Build
        {
            get { try { if (_build == null || _build.EndsWith("?")) _build = BuildInfo.Stamp; } catch { } return _build ?? "(build not resolved)"; }
        }

        /// <summary>
        /// Folder in use, set once by Resolve and replaced only by Rehome; null until resolved, and
        /// stays null when Probe found nothing writable, which makes the next Folder read probe
        /// again.
        /// </summary>
        private static string _dir;
        private static string _dirWhy;
        /// <summary>
        /// True while the folder is the temp fallback or nothing; each WriteCrumb then tries Rehome
        /// to move to This PC's folder.
        /// </summary>
        private static bool _provisional;
        /// <summary>
        /// Time of the last Rehome attempt. It starts at DateTime.MinValue, so the first attempt
        /// always passes the 5-second throttle.
        /// </summary>
        private static DateTime _rehomeAt;

        /// <summary>
        /// Process id and start time of this session, written into the breadcrumb; the "(epoch-ms
        /// N)" form of the start time is what Sweep later parses back.
        /// </summary>
        private static int _pid;
        private static DateTime _startedUtc;
        private static long _startedMs;
        private static string _build;
        /// <summary>
        /// Guards the act ring, job and drawing, the folds, the expected-key set and the folder
        /// fields; Monitor locks are re-entrant, so Append called under it can still reach Resolve.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// Current project code and drawing file name. RefreshJob updates them no more often than
        /// once per 60 seconds, timed by _jobAt.
        /// </summary>
        private static string _job = "";
        private static string _drawing = "";
        private static DateTime _jobAt;

        /// <summary>
        /// Ring of the last 15 acts. _recentAt counts every act ever stored, and the next slot is
        /// _recentAt % RecentActs.
        /// </summary>
        private static readonly string[] _recent = new string[RecentActs];
        private static string _act = "(nothing yet)";
        private static string _actAt = "";
        private static int _recentAt;
        /// <summary>
        /// _actWrites counts Breadcrumb calls for the throttle; _actFails counts consecutive failed
        /// breadcrumb writes and resets on a success.
        /// </summary>
        private static int _actWrites;
        private static int _actFails;
        /// <summary>
        /// Set by WriteCrumb after three failed writes in a row and read by Act and Breadcrumb;
        /// volatile so every thread sees the switch-off.
        /// </summary>
        private static volatile bool _actOff;

        /// <summary>
        /// _total counts every recorded exception, including new kinds dropped past the cap;
        /// _distinct counts only folds actually created.
        /// </summary>
        private static int _total;
        private static int _distinct;
        /// <summary>
        /// Makes the "FAULT LOG FULL" notice appear once per session, however many new kinds arrive
        /// after the cap.
        /// </summary>
        private static bool _capSaid;
        private static bool _installed;
        /// <summary>
        /// Set by OnUnhandled before recording, so Context writes a one-line note instead of
        /// querying AutoCAD while the process unwinds.
        /// </summary>
        private static bool _dying;
        /// <summary>
        /// Per-thread re-entry guard: while set, Note goes to Bootstrap and Act and Expected return
        /// at once, so recording cannot recurse into itself on that thread.
        /// </summary>
        [ThreadStatic]
        private static bool _inside;
        /// <summary>
        /// Thread that called Install. Context and SayKept touch the AutoCAD API only on this
        /// thread; zero before Install lets them run anywhere.
        /// </summary>
        private static int _mainThread;

        /// <summary>
        /// Words, Environment.TickCount and window of the last suite button click; WhatFailed and
        /// WindowWords use them only within 3000 ms of the click.
        /// </summary>
        private static string _pressed;
        private static int _pressedAt;
        private static string _pressedWindow;

        private static int _expectedCount;

        /// <summary>
        /// One Fold per key of where|full type name|first stack frame.
        /// </summary>
        private static readonly Dictionary<string, Fold> _folds = new Dictionary<string, Fold>();
        /// <summary>
        /// One-line descriptions of the latest recorded exceptions, trimmed to MaxDistinct from the
        /// front; SitesFrom reads it against _total.
        /// </summary>
        private static readonly List<string> _sites = new List<string>();
        /// <summary>
        /// Keys of expected failures already written this session, so expected.log gets one line
        /// per kind.
        /// </summary>
        private static readonly HashSet<string> _expectedSaid = new HashSet<string>();
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// This suite's assembly, compared against stack frames, windows and buttons to decide what
        /// counts as the suite's own.
        /// </summary>
        private static readonly System.Reflection.Assembly Suite = typeof(Fault).Assembly;

        /// <summary>
        /// Count of dispatcher exceptions kept alive, and the last 50 of their one-line
        /// descriptions for KeptAliveLines.
        /// </summary>
        private static int _keptAlive;
        private static readonly List<string> _keptLines = new List<string>();

        // ---- Public surface -------------------------------------------------

        public static int Count { get { return _total; } }

        /// <summary>
        /// Number of distinct folds so far; new kinds beyond MaxDistinct are not counted here.
        /// </summary>
        public static int Distinct { get { return _distinct; } }

        /// <summary>
        /// Resolves the folder on first use; can be null when nothing on the machine is writable.
        /// </summary>
        public static string Folder { get { return _dir ?? Resolve(); } }

        /// <summary>
        /// Null when Folder is null; every caller checks for that before writing.
        /// </summary>
        public static string ReportPath
        {
            get
            {
                string folder = Folder;
                return folder != null ? Path.Combine(folder, "report.log") : null;
            }
        }

        /// <summary>
        /// A call made while this thread is already inside a recording goes to Bootstrap, which
        /// only appends one line to bootstrap.txt. A null exception is ignored.
        /// </summary>
        public static void Note(string where, Exception ex)
        {
            if (ex == null) return;
            if (_inside)
            {
                Bootstrap(where, ex);
                return;
            }
            _inside = true;
            try { Record(where, ex); }
            catch { }
            finally { _inside = false; }
        }

        /// <summary>A fault found by a check, with no exception behind it: recorded as one, its
        /// message the words given.</summary>
        public static void Note(string what)
        {
            // Empty or null text records nothing. Otherwise the text becomes an
            // InvalidOperationException thrown nowhere, so it has no stack and its first frame,
            // and so its fold key, is built from the text and type alone.
            if (string.IsNullOrEmpty(what)) return;
            Note(what, new InvalidOperationException(what));
        }

        public static void Note(Exception ex, [CallerMemberName] string member = null,
                                [CallerFilePath] string file = null, [CallerLineNumber] int line = 0)
        {
            string where;
            try
            {
                where = (file == null ? "?" : Path.GetFileNameWithoutExtension(file)) + "." + (member ?? "?")
                    + " (line " + line.ToString() + ")";
            }
            catch { where = member ?? "?"; }
            Note(where, ex);
        }

        /// <summary>
        /// Stores a one-line description of what the suite is doing now, then refreshes job and
        /// drawing (throttled) and posts a new breadcrumb. An early return inside the try still
        /// clears _inside through the finally.
        /// </summary>
        public static void Act(string what)
        {
            if (_inside || _actOff) return;
            _inside = true;
            try
            {
                if (string.IsNullOrEmpty(what)) return;
                lock (Gate)
                {
                    // An act equal to the current one is skipped, so a repeated act adds no ring
                    // entry and no file rewrite.
                    if (_act == what) return;
                    _act = what;
                    _actAt = Now("HH:mm:ss.f");
                    _recent[_recentAt % RecentActs] = _actAt + "  " + what;
                    _recentAt++;
                }
                RefreshJob();
                Breadcrumb();
            }
            catch { }
            finally { _inside = false; }
        }

        /// <summary>
        /// Only the first call does anything. It hooks unhandled-exception events and button
        /// clicks, captures process identity, starts the breadcrumb writer and writes a first
        /// "loading" breadcrumb; each step is caught on its own so one failure does not stop the
        /// rest.
        /// </summary>
        public static void Install()
        {
            if (_installed) return;
            _installed = true;
            _mainThread = Thread.CurrentThread.ManagedThreadId;

            try { AppDomain.CurrentDomain.UnhandledException += OnUnhandled; } catch { }
            // Hooks both the calling thread's dispatcher and, when a WPF Application exists in the
            // host, the application's dispatcher event.
            try { Dispatcher.CurrentDispatcher.UnhandledException += OnDispatcher; } catch { }
            try
            {
                System.Windows.Application app = System.Windows.Application.Current;
                if (app != null) app.DispatcherUnhandledException += OnDispatcher;
            }
            catch { }
            try { ArmPresses(); } catch { }

            try
            {
                // Process start time is read from the OS so the breadcrumb can tell this process
                // from a later one reusing the same pid; if it cannot be read, the current time
                // stands in.
                Process me = Process.GetCurrentProcess();
                _pid = me.Id;
                try { _startedUtc = me.StartTime.ToUniversalTime(); }
                catch { _startedUtc = DateTime.UtcNow; }
            }
            catch
            {
                _pid = 0;
                _startedUtc = DateTime.UtcNow;
            }
            _startedMs = EpochMs(_startedUtc);

            // Starts the breadcrumb writer; StartJob, given to it at construction, is the job that
            // resolves the folder and sweeps old breadcrumbs.
            try { _crumbs.Start(); } catch { }

            // Seeds the act ring directly rather than through Act, so the first breadcrumb needs
            // neither the project database nor a drawing.
            lock (Gate)
            {
                _act = "loading";
                _actAt = Now("HH:mm:ss.f");
                _recent[_recentAt % RecentActs] = _actAt + "  loading";
                _recentAt++;
            }
            try { Breadcrumb(); } catch { }
        }

        /// <summary>
        /// Appends the session roll-up to report.log, then stops the writer with a 500 ms wait and
        /// DeleteLive. A clean end thus leaves no live file, and only an unclean end leaves one for
        /// Sweep to find.
        /// </summary>
        public static void Shutdown()
        {
            try { RollUp("SESSION END"); } catch { }
            try { _crumbs.Stop(500, DeleteLive); } catch { }
        }

        /// <summary>
        /// Removes this process's live breadcrumb; a missing file or unresolved folder is ignored.
        /// </summary>
        private static void DeleteLive()
        {
            try
            {
                string live = LivePath();
                if (live != null && File.Exists(live)) File.Delete(live);
            }
            catch { }
        }

        /// <summary>
        /// Sweep runs only after Install; before it, only the folder is resolved.
        /// </summary>
        private static void StartJob()
        {
            try { Resolve(); } catch { }
            if (_installed)
            {
                try { Sweep(); } catch { }
            }
        }

        // ---- Where the files go ---------------------------------------------

        private static string Resolve()
        {
            // Fast path under the lock. Probe runs outside it because it creates folders and
            // writes probe files.
            lock (Gate)
            {
                if (_dir != null) return _dir;
            }

            string dir, why;
            bool provisional;
            Probe(out dir, out why, out provisional);

            // If another thread stored a folder while this one was probing, the first stored
            // result wins and this probe is discarded.
            lock (Gate)
            {
                if (_dir != null) return _dir;
                _dir = dir;
                _dirWhy = why;
                _provisional = provisional;
                return _dir;
            }
        }

        /// <summary>
        /// Tries This PC's crash-report folder, then a folder under the temp path, then gives up.
        /// Only the first result is final; the others stay provisional so Rehome can move later.
        /// Outside Install, the " (Not AutoCAD)" suffix gives the records a separate folder.
        /// </summary>
        private static void Probe(out string dir, out string why, out bool provisional)
        {
            string suffix = _installed ? "" : " (Not AutoCAD)";
            string thisPc = ThisPcIfUsable();
            if (thisPc != null)
            {
                dir = thisPc;
                why = "This PC, as asked (FS1 Q8)";
                provisional = false;
                return;
            }
            try
            {
                string temp = Path.Combine(Path.GetTempPath(), "Landscape Suite Crash Reports" + suffix);
                if (Usable(temp))
                {
                    dir = temp;
                    provisional = true;
                    why = "LAST-RESORT FALLBACK — This PC's Logs, Crash Reports, was not writable";
                    return;
                }
            }
            catch { }
            dir = null;
            provisional = true;
            why = "nowhere writable — nothing was recorded";
        }

        /// <summary>
        /// Returns This PC's crash-report folder, with the same suffix as Probe, only when
        /// RealProfileGuard does not refuse it and a test write succeeds; otherwise null.
        /// </summary>
        private static string ThisPcIfUsable()
        {
            string dir;
            try { dir = ThisPc.CrashReports + (_installed ? "" : " (Not AutoCAD)"); }
            catch { return null; }
            if (RealProfileGuard.Refuses(dir)) return null;
            if (!Usable(dir)) return null;
            return dir;
        }

        /// <summary>
        /// Moves a provisional session to This PC's folder once that folder becomes writable. The
        /// check runs at most every 5 seconds and only after Install. In the old folder it deletes
        /// this process's breadcrumb and appends a pointer to moved.txt, then it sweeps the new
        /// folder.
        /// </summary>
        private static void Rehome()
        {
            try
            {
                string old;
                lock (Gate)
                {
                    if (!_provisional) return;
                    if (!_installed) return;
                    DateTime now = DateTime.UtcNow;
                    if ((now - _rehomeAt).TotalSeconds < 5d) return;
                    _rehomeAt = now;
                    old = _dir;
                }

                string better = ThisPcIfUsable();
                // Nothing changes when This PC's folder is still unusable or is already the folder
                // in use.
                if (better == null || better == old) return;

                lock (Gate)
                {
                    _dir = better;
                    _provisional = false;
                    _dirWhy = "This PC, as asked (FS1 Q8)";
                }

                if (old != null)
                {
                    try
                    {
                        string live = Path.Combine(old, LiveName(_pid));
                        if (File.Exists(live)) File.Delete(live);
                        File.AppendAllText(Path.Combine(old, "moved.txt"),
                            Now("yyyy-MM-dd HH:mm:ss") + "  This PC's folder became writable; this session's records continue in\n    "
                                + better + "\n",
                            new UTF8Encoding(true));
                    }
                    catch { }
                }
                try { Sweep(); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// A folder counts as usable only if it can be created and a probe file can be written to
        /// it and deleted; any exception gives false.
        /// </summary>
        private static bool Usable(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                string probe = Path.Combine(dir, ".write-probe");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }

        // ---- Recording ------------------------------------------------------

        internal static string Last { get; private set; }

        /// <summary>
        /// n is a value of Count taken earlier; the result is the kept sites recorded since then.
        /// E.g. _total 250 with 200 kept means 50 were trimmed, so n = 240 starts at index 190 and
        /// returns the last 10. An n older than the oldest kept site starts at 0.
        /// </summary>
        internal static List<string> SitesFrom(int n)
        {
            lock (_sites)
            {
                int dropped = _total - _sites.Count;
                int start = Math.Max(0, Math.Min(_sites.Count, n - dropped));
                return _sites.GetRange(start, _sites.Count - start);
            }
        }

        /// <summary>
        /// Counts the exception, then folds it by where|type|first frame. A new kind gets a full
        /// block; a repeat only raises the count and writes a REPEAT line when the count reaches 2,
        /// 10, 100, 1000 or 10000. Either kind of write refreshes the breadcrumb.
        /// </summary>
        private static void Record(string where, Exception ex)
        {
            // Counted before the cap check, so Count keeps rising after the log is full.
            _total++;
            try { Last = (where ?? "?") + " — " + ex.GetType().Name + ": " + ex.Message; } catch { }

            lock (_sites)
            {
                _sites.Add((where ?? "?") + " — " + ex.GetType().Name + ": " + ex.Message);
                if (_sites.Count > MaxDistinct) _sites.RemoveAt(0);
            }

            DateTime now = DateTime.Now;
            string type = ex.GetType().FullName;
            string frame = FirstFrame(ex);
            string key = (where ?? "?") + "|" + type + "|" + frame;
            bool isNew = false;
            int milestone = 0;
            Fold fold;

            lock (Gate)
            {
                if (_folds.TryGetValue(key, out fold))
                {
                    fold.Count++;
                    fold.Last = now;
                    if (fold.Count == 2 || fold.Count == 10 || fold.Count == 100
                        || fold.Count == 1000 || fold.Count == 10000)
                        milestone = fold.Count;
                }
                else
                {
                    // Past MaxDistinct, a new kind gets no fold. The "log full" notice is appended
                    // once, and later new kinds return here unwritten, though _total still counted
                    // them.
                    if (_distinct >= MaxDistinct)
                    {
                        if (_capSaid) return;
                        _capSaid = true;
                        Append("\n──── FAULT LOG FULL " + now.ToString("yyyy-MM-dd HH:mm:ss") + " ────\n  "
                            + MaxDistinct.ToString() + " distinct faults recorded this session; further NEW faults are counted but not written.\n"
                            + "  Repeats of the faults already above are still counted.\n");
                        return;
                    }
                    fold = new Fold
                    {
                        Where = where ?? "?",
                        Type = type,
                        Frame = frame,
                        Message = ex.Message ?? "",
                        Count = 1,
                        First = now,
                        Last = now
                    };
                    _folds[key] = fold;
                    _distinct++;
                    isNew = true;
                }
            }

            if (isNew)
                Append(Block(where, ex, now));
            else if (milestone > 0)
                Append("──── " + now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  REPEAT ×" + milestone.ToString() + "  "
                    + fold.Where + " · " + Tail(type) + "\n     first " + fold.First.ToString("HH:mm:ss.fff")
                    + ", last " + fold.Last.ToString("HH:mm:ss.fff")
                    + " — the block is above; repeats are folded, never dropped.\n");

            if (isNew || milestone > 0)
            {
                try { Breadcrumb(); } catch { }
            }
        }

        /// <summary>
        /// Full block for a new fold. It is numbered by _distinct, which Record has just raised for
        /// this fold, and carries the AutoCAD ErrorStatus when there is one, the current act, job
        /// and drawing, the live context, the recent acts and the whole exception text indented
        /// line by line.
        /// </summary>
        private static string Block(string where, Exception ex, DateTime now)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("\n──── ").Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append("  FAULT #").Append(_distinct)
              .Append(" ────────────────────────\n");
            Field(sb, "where", where);
            Field(sb, "type", ex.GetType().FullName);
            try
            {
                Autodesk.AutoCAD.Runtime.Exception acad = ex as Autodesk.AutoCAD.Runtime.Exception;
                if (acad != null) Field(sb, "status", acad.ErrorStatus.ToString());
            }
            catch { }
            Field(sb, "message", ex.Message);
            lock (Gate)
            {
                Field(sb, "act", _act);
                Field(sb, "job", string.IsNullOrEmpty(_job) ? "(none)" : _job);
                Field(sb, "drawing", string.IsNullOrEmpty(_drawing) ? "(none)" : _drawing);
            }
            Field(sb, "build", Build);
            foreach (string line in Context())
                sb.Append("  ").Append(line).Append('\n');
            Field(sb, "faults", _distinct.ToString() + " distinct / " + _total.ToString() + " total this session");
            sb.Append("  recent (oldest first)\n");
            foreach (string act in RecentList())
                sb.Append("      ").Append(act).Append('\n');
            sb.Append("  stack\n");
            try
            {
                foreach (string line in ex.ToString().Replace("\r\n", "\n").Split('\n'))
                    sb.Append("    ").Append(line).Append('\n');
            }
            catch { sb.Append("    (stack unavailable)\n"); }
            return sb.ToString();
        }

        /// <summary>
        /// Reads AutoCAD state only when the process is not dying and this is the main thread;
        /// otherwise it returns a single explanatory line. Each probe has its own catch, so one
        /// failed read does not lose the others.
        /// </summary>
        private static List<string> Context()
        {
            List<string> lines = new List<string>();
            if (_dying)
            {
                lines.Add("context   (not read — the process is unwinding an unhandled exception; only pre-snapshotted fields above are trustworthy)");
                return lines;
            }
            if (_mainThread != 0 && Thread.CurrentThread.ManagedThreadId != _mainThread)
            {
                lines.Add("context   (not read — recorded from a background thread, where the AutoCAD API cannot be asked)");
                return lines;
            }

            Document doc = null;
            try { doc = AcApp.DocumentManager.MdiActiveDocument; } catch { }

            try
            {
                string cmd = doc == null ? null : doc.CommandInProgress;
                lines.Add(Pad("command") + (string.IsNullOrEmpty(cmd) ? "(none — quiescent)" : "\"" + cmd + "\"  ← MID-COMMAND"));
            }
            catch { }

            try
            {
                // Compares unmanaged pointers to tell whether the working database is the active
                // document's own database.
                Database wdb = HostApplicationServices.WorkingDatabase;
                if (doc != null)
                    lines.Add(Pad("wdb") + (wdb != null && wdb.UnmanagedObject == doc.Database.UnmanagedObject
                        ? "working database is the document's ✓"
                        : "working database is NOT the active document's  ← side-db law"));
            }
            catch { }

            try
            {
                object units = AcApp.GetSystemVariable("INSUNITS");
                lines.Add(Pad("units") + "INSUNITS=" + (units != null ? units.ToString() : null) + " (" + UnitName(units) + ")");
            }
            catch { }

            try
            {
                if (doc != null)
                {
                    Matrix3d ucs = doc.Editor.CurrentUserCoordinateSystem;
                    Vector3d x = ucs.CoordinateSystem3d.Xaxis;
                    // Angle of the UCS X axis in the XY plane. E.g. an X axis of (0, 1) gives
                    // atan2(1, 0) = 90°, shown as "ROTATED 90.0°"; anything within 0.001° of zero
                    // shows as World.
                    double deg = Math.Atan2(x.Y, x.X) * 180d / Math.PI;
                    lines.Add(Pad("ucs") + (Math.Abs(deg) < 0.001
                        ? "World"
                        : "ROTATED " + deg.ToString("0.0", CultureInfo.InvariantCulture) + "°"));
                }
            }
            catch { }

            try
            {
                if (doc != null)
                {
                    ObjectId[] ids;
                    // The implied selection is counted only when PickFirst reports Read; the other
                    // gate values are worded as a running command or a busy AutoCAD.
                    PickFirst.Gate gate = PickFirst.ReadImplied(doc, out ids, true);
                    if (gate == PickFirst.Gate.Read)
                    {
                        if (ids != null)
                            lines.Add(Pad("selected") + ids.Length.ToString() + " object(s)");
                    }
                    else
                    {
                        lines.Add(Pad("selected") + "(not read — "
                            + (gate == PickFirst.Gate.Busy ? "a command is running" : "AutoCAD is not quiet") + ")");
                    }
                }
            }
            catch { }

            // Free space on the drawing's drive and on the log folder's drive, with each root
            // listed once.
            try
            {
                List<string> disks = new List<string>();
                if (doc != null) AddDisk(disks, doc.Name);
                AddDisk(disks, _dir);
                if (disks.Count > 0)
                    lines.Add(Pad("disk") + string.Join(" · ", disks.ToArray()));
            }
            catch { }

            return lines;
        }

        /// <summary>
        /// Skips a root already listed, by prefix match. Free bytes are divided by 2^30, so
        /// 53687091200 bytes shows as "50.0 GB free".
        /// </summary>
        private static void AddDisk(List<string> into, string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return;
                string root = Path.GetPathRoot(path);
                if (string.IsNullOrEmpty(root)) return;
                foreach (string seen in into)
                    if (seen.StartsWith(root)) return;
                DriveInfo drive = new DriveInfo(root);
                into.Add(root + " " + (drive.AvailableFreeSpace / 1.073741824e+09).ToString("0.0", CultureInfo.InvariantCulture) + " GB free");
            }
            catch { }
        }

        // ---- Live breadcrumb ------------------------------------------------

        private static string LivePath()
        {
            string folder = Folder;
            return folder != null ? Path.Combine(folder, LiveName(_pid)) : null;
        }

        /// <summary>
        /// Puts the machine tag and pid into the name, so a folder shared between machines can hold
        /// several sessions' breadcrumbs. E.g. machine "DESK 7", pid 4120 gives
        /// "live-DESK_7-4120.txt".
        /// </summary>
        internal static string LiveName(int pid)
        {
            return "live-" + MachineTag() + "-" + pid.ToString(CultureInfo.InvariantCulture) + ".txt";
        }

        /// <summary>
        /// Replaces every character that is not a letter, digit, '-' or '_' with '_'; an empty or
        /// unreadable machine name gives "unknown".
        /// </summary>
        internal static string MachineTag()
        {
            string name;
            try { name = Environment.MachineName ?? ""; }
            catch { name = ""; }
            StringBuilder sb = new StringBuilder(name.Length);
            foreach (char ch in name)
                sb.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_');
            return sb.Length != 0 ? sb.ToString() : "unknown";
        }

        /// <summary>
        /// Splits at the last dash, because the machine tag may itself hold dashes: "live-A-B-4120"
        /// gives machine "A-B" and pid 4120. With no dash the machine stays null and the whole rest
        /// must be the pid. NumberStyles.None allows digits only, so a name like "live-A-x" returns
        /// false.
        /// </summary>
        internal static bool ParseLiveName(string nameNoExt, out string machine, out int pid)
        {
            machine = null;
            pid = 0;
            if (string.IsNullOrEmpty(nameNoExt) || !nameNoExt.StartsWith("live-", StringComparison.OrdinalIgnoreCase))
                return false;
            string rest = nameNoExt.Substring(5);
            int dash = rest.LastIndexOf('-');
            if (dash >= 0) machine = rest.Substring(0, dash);
            return int.TryParse(dash < 0 ? rest : rest.Substring(dash + 1), NumberStyles.None,
                CultureInfo.InvariantCulture, out pid);
        }

        /// <summary>
        /// Builds the full breadcrumb text and posts it to the latest-wins writer. Beyond 2000
        /// calls only multiples of 10 get through, e.g. call 2001 is dropped and call 2010 posts.
        /// The "(epoch-ms N)" text here is what Sweep reads back through LongAfter, so its wording
        /// must stay.
        /// </summary>
        private static void Breadcrumb()
        {
            if (_actOff) return;
            _actWrites++;
            bool throttled = _actWrites > ActThrottleAfter;
            if (throttled && _actWrites % 10 != 0) return;

            StringBuilder sb = new StringBuilder();
            sb.Append("LandscapeSuite crash breadcrumb · ").Append(Engine).Append('\n');
            sb.Append("Rewritten at every act and flushed to disk, so that when AutoCAD dies\n");
            sb.Append("without warning this file still says what it was doing.\n\n");
            Field(sb, "pid", _pid.ToString(CultureInfo.InvariantCulture));
            Field(sb, "machine", MachineTag());
            Field(sb, "started", _startedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
                + "  (epoch-ms " + _startedMs.ToString() + ")");
            Field(sb, "build", Build);
            Field(sb, "folder", (_dir ?? "?") + "   [" + (_dirWhy ?? "?") + "]");
            lock (Gate)
            {
                Field(sb, "act", _actAt + "  " + _act);
                Field(sb, "job", string.IsNullOrEmpty(_job) ? "(none)" : _job);
                Field(sb, "drawing", string.IsNullOrEmpty(_drawing) ? "(none)" : _drawing);
            }
            Field(sb, "faults", _distinct.ToString() + " distinct / " + _total.ToString() + " total");
            if (throttled)
                Field(sb, "note", "over " + ActThrottleAfter.ToString()
                    + " acts this session — this file is now written every 10th act, not every act");
            sb.Append("  recent (oldest first)\n");
            foreach (string act in RecentList())
                sb.Append("      ").Append(act).Append('\n');
            _crumbs.Post(sb.ToString());
        }

        /// <summary>
        /// Writes the breadcrumb, first trying to leave a provisional folder. FileMode.Create
        /// replaces the previous text, and WriteThrough with Flush(true) pushes it to disk so it
        /// survives a sudden process death. Three failures in a row switch breadcrumbs off for the
        /// session.
        /// </summary>
        private static void WriteCrumb(string text)
        {
            if (_actOff || text == null) return;
            if (_provisional) Rehome();
            string live = LivePath();
            if (live == null) return;
            try
            {
                byte[] bytes = Utf8(text, true);
                using (FileStream fs = new FileStream(live, FileMode.Create, FileAccess.Write, FileShare.ReadWrite,
                                                      4096, FileOptions.WriteThrough))
                {
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush(true);
                }
                _actFails = 0;
            }
            catch
            {
                if (++_actFails >= 3) _actOff = true;
            }
        }

        /// <summary>
        /// Refreshes project code and drawing name at most once per 60 seconds. When the database
        /// is not ready or throws, _jobAt is set 50 s back, so the next try comes after about 10
        /// seconds rather than 60.
        /// </summary>
        private static void RefreshJob()
        {
            try
            {
                DateTime now = DateTime.UtcNow;
                if ((now - _jobAt).TotalSeconds < 60d) return;
                _jobAt = now;
                try
                {
                    if (!Db.IsReady)
                    {
                        _jobAt = now.AddSeconds(-50d);
                    }
                    else
                    {
                        Project project = Db.GetCurrentProject();
                        _job = project == null ? "" : project.Code;
                    }
                }
                catch { _jobAt = now.AddSeconds(-50d); }
                try
                {
                    Document doc = AcApp.DocumentManager.MdiActiveDocument;
                    _drawing = doc == null ? "" : Path.GetFileName(doc.Name);
                }
                catch { }
            }
            catch { }
        }

        // ---- Sessions that did not end cleanly ------------------------------

        public static bool LastSessionCrashed { get; private set; }

        /// <summary>
        /// Looks at every live-*.txt in the folder and promotes those left by sessions that are
        /// over. Files tagged with another machine and this process's own file are left alone. An
        /// untagged file is promoted only once it is 7 days old. One from this machine is promoted
        /// unless its process is still alive and wrote within 7 days.
        /// </summary>
        private static void Sweep()
        {
            string folder = Folder;
            if (folder == null) return;
            string[] files;
            try { files = Directory.GetFiles(folder, "live-*.txt"); }
            catch { return; }

            foreach (string live in files)
            {
                try
                {
                    string machine;
                    int pid;
                    if (!ParseLiveName(Path.GetFileNameWithoutExtension(live), out machine, out pid)) continue;
                    bool mine = machine != null && string.Equals(machine, MachineTag(), StringComparison.OrdinalIgnoreCase);
                    // Past this point, machine is either null (an untagged name) or this machine's
                    // tag.
                    if (machine != null && !mine) continue;
                    if (pid == _pid) continue;

                    DateTime written = File.GetLastWriteTimeUtc(live);
                    if (!mine && (DateTime.UtcNow - written).TotalDays < 7d) continue;

                    string text = File.ReadAllText(live);
                    long startedMs = LongAfter(text, "(epoch-ms ");
                    // A breadcrumb without a readable epoch-ms gives DateTime.MinValue, which
                    // makes Alive skip its pid-reuse check.
                    DateTime started = startedMs > 0L ? FromEpochMs(startedMs) : DateTime.MinValue;
                    if (mine && Alive(pid, started) && (DateTime.UtcNow - written).TotalDays < 7d) continue;

                    Promote(live, text, pid, startedMs, written);
                    // Only a breadcrumb from this machine marks the previous session as crashed.
                    if (mine) LastSessionCrashed = true;
                }
                catch { }
            }
        }

        /// <summary>
        /// A pid with no process (ArgumentException) is dead. A process that started more than 30 s
        /// after the recorded start is a later process reusing the pid and counts as dead. Any
        /// other failure answers alive, which leaves the breadcrumb in place rather than promoting
        /// it.
        /// </summary>
        private static bool Alive(int pid, DateTime startedUtc)
        {
            try
            {
                Process process = Process.GetProcessById(pid);
                if (process == null || process.HasExited) return false;
                try
                {
                    DateTime began = process.StartTime.ToUniversalTime();
                    if (startedUtc != DateTime.MinValue && began > startedUtc.AddSeconds(30d)) return false;
                }
                catch { }
                return true;
            }
            catch (ArgumentException) { return false; }
            catch { return true; }
        }

        /// <summary>
        /// Turns a leftover breadcrumb into crash-&lt;time of its last write&gt;.txt, trying
        /// suffixes -2 to -99 when the name is taken. The report holds the breadcrumb text, the
        /// session window, any CER folders in that window and a matching acad.err, and then the
        /// live file is deleted.
        /// </summary>
        private static void Promote(string livePath, string text, int pid, long startedMs, DateTime writtenUtc)
        {
            string folder = Folder;
            if (folder == null) return;

            string stamp = writtenUtc.ToLocalTime().ToString("yyyy-MM-dd-HHmmss", CultureInfo.InvariantCulture);
            string path = Path.Combine(folder, "crash-" + stamp + ".txt");
            for (int n = 2; File.Exists(path) && n < 100; n++)
                path = Path.Combine(folder, "crash-" + stamp + "-" + n.ToString() + ".txt");

            long endMs = EpochMs(writtenUtc);
            StringBuilder sb = new StringBuilder();
            sb.Append("LANDSCAPE SUITE — SESSION THAT DID NOT SHUT DOWN CLEANLY\n");
            sb.Append("Written ").Append(Now("yyyy-MM-dd HH:mm:ss")).Append(" by ").Append(Engine)
              .Append(", on the next start after the event.\n\n");
            sb.Append("WHAT THIS IS. AutoCAD process ").Append(pid).Append(" left its breadcrumb behind, which means it never reached a clean\n");
            sb.Append("shutdown. A user killing AutoCAD from Task Manager looks exactly the same from here,\nso this file does not claim a crash — the CER line below is the discriminator.\n\n");
            sb.Append("Last breadcrumb (the acts that survived the process):\n");
            sb.Append("────────────────────────────────────────────────────────────\n");
            sb.Append(text);
            sb.Append("────────────────────────────────────────────────────────────\n\n");
            sb.Append("session window   epoch-ms ").Append(startedMs).Append(" → ").Append(endMs).Append("\n");

            // The CER window runs from the session's start to 15 minutes (900000 ms) after the
            // breadcrumb's last write.
            List<string> cer = Cer(startedMs, endMs + 900000L);
            if (cer.Count == 0)
            {
                sb.Append("CER              none found in the window — this may have been a forced close rather\n                 than a crash.\n");
            }
            else
            {
                sb.Append("CER              ").Append(cer.Count).Append(" Autodesk crash folder(s) inside the window. Listed, never copied:\n");
                foreach (string dir in cer)
                    sb.Append("                 ").Append(dir).Append('\n');
                sb.Append("                 To read one: unzip minidump.dmp.zip, extract ASCII *and* UTF-16\n                 strings from minidump.dmp, and grep for LandscapeSuite. The managed\n                 frame names are in there in plain text — no debugger, no symbols.\n");
            }

            try
            {
                // acad.err in the current directory is included only if it was written between 1
                // minute before the session started and 15 minutes after the last breadcrumb.
                string err = Path.Combine(Environment.CurrentDirectory, "acad.err");
                if (File.Exists(err))
                {
                    DateTime errAt = File.GetLastWriteTimeUtc(err);
                    if (errAt >= FromEpochMs(startedMs).AddMinutes(-1d) && errAt <= writtenUtc.AddMinutes(15d))
                    {
                        sb.Append("\nacad.err (").Append(err).Append(", written ")
                          .Append(errAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")).Append(")\n");
                        foreach (string line in File.ReadAllLines(err))
                            sb.Append("    ").Append(line).Append('\n');
                    }
                }
            }
            catch { }

            // The live file is deleted only after the report is written. If the write fails, the
            // breadcrumb stays and is swept again on a later start.
            try
            {
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
                File.Delete(livePath);
            }
            catch { }
            try { Trim(); } catch { }
        }

        /// <summary>
        /// Scans each product folder under LocalApplicationData\Autodesk\CER and keeps subfolders
        /// whose names parse as whole numbers inside [fromMs, toMs]; folders with other names are
        /// skipped.
        /// </summary>
        private static List<string> Cer(long fromMs, long toMs)
        {
            List<string> found = new List<string>();
            try
            {
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Autodesk", "CER");
                if (!Directory.Exists(root)) return found;
                foreach (string product in Directory.GetDirectories(root))
                {
                    foreach (string dir in Directory.GetDirectories(product))
                    {
                        long ms;
                        if (long.TryParse(Path.GetFileName(dir), NumberStyles.Integer, CultureInfo.InvariantCulture, out ms)
                            && ms >= fromMs && ms <= toMs)
                            found.Add(dir);
                    }
                }
            }
            catch { }
            return found;
        }

        /// <summary>
        /// Keeps the newest 20 crash reports by last write time and deletes the rest, noting how
        /// many went in index.txt. Nothing happens at 20 or fewer.
        /// </summary>
        private static void Trim()
        {
            string folder = Folder;
            if (folder == null) return;
            List<string> reports = new List<string>(Directory.GetFiles(folder, "crash-*.txt"));
            if (reports.Count <= 20) return;
            reports.Sort((a, b) => File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)));
            int deleted = 0;
            for (int i = 20; i < reports.Count; i++)
            {
                try
                {
                    File.Delete(reports[i]);
                    deleted++;
                }
                catch { }
            }
            if (deleted > 0)
            {
                try
                {
                    File.AppendAllText(Path.Combine(folder, "index.txt"),
                        Now("yyyy-MM-dd HH:mm:ss") + "  " + deleted.ToString()
                            + " crash report(s) older than the newest 20 were deleted.\n",
                        new UTF8Encoding(true));
                }
                catch { }
            }
        }

        // ---- Unhandled exceptions -------------------------------------------

        private static void OnUnhandled(object sender, UnhandledExceptionEventArgs e)
        {
            // _dying is set before recording, so the block written here skips AutoCAD queries. The
            // breadcrumb is then refreshed and the writer gets 500 ms to settle before the process
            // goes.
            try
            {
                _dying = true;
                Exception ex = e.ExceptionObject as Exception;
                if (ex != null)
                    Note("AppDomain.UnhandledException" + (e.IsTerminating ? " (TERMINATING)" : ""), ex);
                else
                    Append("\n──── " + Now("yyyy-MM-dd HH:mm:ss.fff") + "  UNHANDLED (non-Exception object) ────\n");
                try { Breadcrumb(); } catch { }
                try { _crumbs.Settle(500); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// An exception that KeepsAlive rejects is only recorded with the reason, and Handled is
        /// left untouched so the dispatcher goes on with it. A kept one is marked handled, counted,
        /// recorded, added as an act and reported to the user on the command line.
        /// </summary>
        internal static void OnDispatcher(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            if (e == null || e.Exception == null) return;
            string what = null;
            bool keep;
            try { keep = KeepsAlive(e.Exception); }
            catch { keep = false; }

            if (!keep)
            {
                try { Note("Dispatcher.UnhandledException (NOT kept alive: " + WhyNotKept(e.Exception) + ")", e.Exception); } catch { }
                return;
            }

            try
            {
                e.Handled = true;
                // Interlocked, because dispatcher threads other than the main one can raise this
                // event.
                int n = Interlocked.Increment(ref _keptAlive);
                what = WhatFailed(e.Exception);
                string where = "KEPT ALIVE #" + n.ToString() + " · Dispatcher · " + what + WindowWords();
                lock (_keptLines)
                {
                    _keptLines.Add(where + " — " + e.Exception.GetType().Name + ": " + e.Exception.Message);
                    if (_keptLines.Count > 50) _keptLines.RemoveAt(0);
                }
                Note(where, e.Exception);
                Act("kept AutoCAD alive #" + n.ToString() + ": " + what + " failed (" + Tail(e.Exception.GetType().FullName) + ")");
            }
            catch { }
            // Runs even if the block above failed partway; a null what falls back to the generic
            // wording.
            try { SayKept(what ?? "A suite button", e.Exception); } catch { }
        }

        public static int KeptAlive { get { return _keptAlive; } }

        public static List<string> KeptAliveLines()
        {
            lock (_keptLines) return new List<string>(_keptLines);
        }

        /// <summary>
        /// True only when no exception in the chain is of a fatal kind and at least one has a stack
        /// frame from the suite's own assembly. A fatal kind anywhere in the chain wins over a
        /// suite frame.
        /// </summary>
        internal static bool KeepsAlive(Exception ex)
        {
            if (ex == null) return false;
            bool suite = false;
            foreach (Exception x in Chain(ex))
            {
                if (IsFatal(x)) return false;
                if (!suite && HasSuiteFrame(x)) suite = true;
            }
            return suite;
        }

        /// <summary>
        /// Mirrors KeepsAlive's order, so the reason names the first fatal kind found, if any.
        /// </summary>
        private static string WhyNotKept(Exception ex)
        {
            try
            {
                foreach (Exception x in Chain(ex))
                    if (IsFatal(x)) return "a fatal kind, " + x.GetType().Name;
                return "no frame of the suite's own on its stack";
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Exception kinds that are never marked handled here, whatever code they came from.
        /// </summary>
        private static bool IsFatal(Exception x)
        {
            return x is OutOfMemoryException || x is InsufficientExecutionStackException
                || x is StackOverflowException || x is AccessViolationException
                || x is SEHException || x is ThreadAbortException
                || x is BadImageFormatException || x is InvalidProgramException;
        }

        /// <summary>
        /// Breadth-first walk over inner exceptions, taking all of an AggregateException's inner
        /// exceptions, capped at 16. An exception already in the list is skipped, so a cycle cannot
        /// loop. E.g. Aggregate(A(A1), B) gives Aggregate, A, B, A1.
        /// </summary>
        private static List<Exception> Chain(Exception ex)
        {
            List<Exception> chain = new List<Exception>();
            Queue<Exception> pending = new Queue<Exception>();
            pending.Enqueue(ex);
            while (pending.Count > 0 && chain.Count < 16)
            {
                Exception x = pending.Dequeue();
                if (x == null || chain.Contains(x)) continue;
                chain.Add(x);
                AggregateException agg = x as AggregateException;
                if (agg != null)
                {
                    foreach (Exception inner in agg.InnerExceptions) pending.Enqueue(inner);
                }
                else if (x.InnerException != null)
                {
                    pending.Enqueue(x.InnerException);
                }
            }
            return chain;
        }

        /// <summary>
        /// Frames are read without file information; a frame whose method or declaring type cannot
        /// be read is skipped.
        /// </summary>
        private static bool HasSuiteFrame(Exception x)
        {
            try
            {
                StackFrame[] frames = new StackTrace(x, false).GetFrames();
                if (frames == null) return false;
                foreach (StackFrame frame in frames)
                {
                    MethodBase method = frame == null ? null : frame.GetMethod();
                    Type type = method == null ? null : method.DeclaringType;
                    if (type != null && type.Assembly == Suite) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Names the first suite frame of the first exception in the chain that has one, as
        /// Type.Method. A type name starting with '&lt;' is replaced by its declaring type's name.
        /// </summary>
        private static string SuiteTopFrame(Exception ex)
        {
            foreach (Exception x in Chain(ex))
            {
                try
                {
                    StackFrame[] frames = new StackTrace(x, false).GetFrames();
                    if (frames == null) continue;
                    foreach (StackFrame frame in frames)
                    {
                        MethodBase method = frame == null ? null : frame.GetMethod();
                        Type type = method == null ? null : method.DeclaringType;
                        if (type == null || type.Assembly != Suite) continue;
                        string name = type.Name;
                        if (name.IndexOf('<') == 0 && type.DeclaringType != null)
                            name = type.DeclaringType.Name;
                        return name + "." + method.Name;
                    }
                }
                catch { }
            }
            return null;
        }

        // ---- Which suite button was pressed ---------------------------------

        private static void ArmPresses()
        {
            // Class handler for Click on every ButtonBase in the process; handledEventsToo is
            // true, so clicks already handled elsewhere are still seen.
            EventManager.RegisterClassHandler(typeof(ButtonBase), ButtonBase.ClickEvent,
                new RoutedEventHandler(OnPressed), true);
        }

        /// <summary>
        /// Remembers a click only when the button or its window comes from the suite's assembly.
        /// The label is taken from the content, then the tooltip, then the element name.
        /// </summary>
        private static void OnPressed(object sender, RoutedEventArgs e)
        {
            try
            {
                ButtonBase button = sender as ButtonBase;
                if (button == null) return;
                Window window = Window.GetWindow(button);
                bool ours = (window != null && window.GetType().Assembly == Suite)
                    || button.GetType().Assembly == Suite;
                if (!ours) return;

                string words = Words(button.Content);
                if (string.IsNullOrEmpty(words)) words = Words(button.ToolTip);
                if (string.IsNullOrEmpty(words)) words = button.Name;

                _pressed = string.IsNullOrEmpty(words) ? null : words;
                _pressedWindow = window == null ? null : string.IsNullOrEmpty(window.Title) ? window.GetType().Name : window.Title;
                _pressedAt = Environment.TickCount;
            }
            catch { }
        }

        /// <summary>
        /// Finds the first non-empty text inside a button's content. It tries a string, then a
        /// TextBlock, then up to the first 8 visual children, then a ContentControl's content and
        /// then a Panel's children, recursing into each. Newlines become spaces.
        /// </summary>
        private static string Words(object content)
        {
            try
            {
                string text = content as string;
                if (text != null) return text.Replace('\n', ' ').Trim();

                TextBlock block = content as TextBlock;
                if (block != null) return (block.Text ?? "").Replace('\n', ' ').Trim();

                DependencyObject node = content as DependencyObject;
                if (node == null) return null;

                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node) && i < 8; i++)
                {
                    string child = Words(VisualTreeHelper.GetChild(node, i));
                    if (!string.IsNullOrEmpty(child)) return child;
                }

                ContentControl control = content as ContentControl;
                if (control != null) return Words(control.Content);

                Panel panel = content as Panel;
                if (panel != null)
                {
                    foreach (object child in panel.Children)
                    {
                        string found = Words(child);
                        if (!string.IsNullOrEmpty(found)) return found;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Within 3000 ms of a suite button click, the button's words name the failure. Otherwise
        /// the top suite frame does, or the generic phrase. TickCount subtraction in unchecked int
        /// arithmetic still gives the elapsed milliseconds across wrap-around.
        /// </summary>
        private static string WhatFailed(Exception ex)
        {
            string pressed = _pressed;
            if (!string.IsNullOrEmpty(pressed) && Environment.TickCount - _pressedAt < 3000)
                return pressed;
            return SuiteTopFrame(ex) ?? "A suite button";
        }

        /// <summary>
        /// Adds " · in &lt;window&gt;" only under the same 3000 ms rule as WhatFailed, and only
        /// when both words and window are known.
        /// </summary>
        private static string WindowWords()
        {
            string pressed = _pressed;
            string window = _pressedWindow;
            if (string.IsNullOrEmpty(pressed) || string.IsNullOrEmpty(window) || Environment.TickCount - _pressedAt >= 3000)
                return "";
            return " · in " + window;
        }

        /// <summary>
        /// Shows a one-line notice on the command line only on the main thread and only with an
        /// active document. The message is flattened to one line and cut to 157 characters plus an
        /// ellipsis when longer than 160.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SayKept(string what, Exception ex)
        {
            if (_mainThread != 0 && Thread.CurrentThread.ManagedThreadId != _mainThread) return;
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            string msg = (ex.Message ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (msg.Length > 160) msg = msg.Substring(0, 157) + "…";
            Brand.Say(doc.Editor, what + " failed: " + msg + " — kept in the fault log");
        }

        // ---- report.log -----------------------------------------------------

        private static void Append(string text)
        {
            string path = ReportPath;
            if (path == null || string.IsNullOrEmpty(text)) return;
            try
            {
                bool rotated = false;
                try
                {
                    FileInfo fi = new FileInfo(path);
                    if (fi.Exists && fi.Length > MaxReportBytes)
                    {
                        string older = path + ".2";
                        string old = path + ".1";
                        if (File.Exists(older)) File.Delete(older);
                        if (File.Exists(old)) File.Move(old, older);
                        File.Move(path, old);
                        rotated = true;
                    }
                }
                catch { }

                StringBuilder sb = new StringBuilder();
                if (!File.Exists(path))
                {
                    sb.Append("LANDSCAPE SUITE — FAULT LOG (").Append(Engine).Append(")\n");
                    sb.Append("Exceptions the suite caught and swallowed. Swallowing is deliberate — a palette that\nthrows kills AutoCAD — so every entry below is something that DID NOT stop the\nsession, only something that did not work.\n");
                    sb.Append("folder    ").Append(_dir ?? "?").Append("   [").Append(_dirWhy ?? "?").Append("]\n");
                    sb.Append("build     ").Append(Build).Append('\n');
                    sb.Append("machine   ").Append(Safe(Environment.MachineName)).Append('\n');
                    if (rotated)
                        sb.Append("rotated   this file passed 1 MB; the older text is in report.log.1 / .2\n");
                    sb.Append("privacy   file names, counts and states only — never geometry, text, layer\n          names or the contents of any file. Minidumps are named, never copied.\n");
                }

                // The BOM is written only together with the header, i.e. when the file is being
                // created, so appended text never puts a BOM in mid-file.
                byte[] bytes = Utf8(sb.ToString() + text, sb.Length > 0);
                using (FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite,
                                                      4096, FileOptions.WriteThrough))
                {
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush(true);
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes went-wrong-&lt;local time&gt;.txt listing this session's folds, most frequent
        /// first, and returns its path. On no folder, no folds or any exception it returns null
        /// with err set to the reason.
        /// </summary>
        public static string WriteSessionFaults(out string err)
        {
            err = null;
            try
            {
                string folder = Folder;
                if (folder == null)
                {
                    err = "nowhere on this machine is writable.";
                    return null;
                }
                List<Fold> folds;
                lock (Gate)
                {
                    if (_folds.Count == 0)
                    {
                        err = "nothing went wrong this session.";
                        return null;
                    }
                    folds = new List<Fold>(_folds.Values);
                }
                // Sorted on a copy taken under the lock, so recording can go on while the file is
                // built.
                folds.Sort((a, b) => b.Count.CompareTo(a.Count));

                StringBuilder sb = new StringBuilder();
                sb.Append("LANDSCAPE SUITE — WHAT WENT WRONG THIS SESSION\n");
                sb.Append(Now("yyyy-MM-dd HH:mm:ss")).Append("  ·  ").Append(_distinct).Append(" distinct / ").Append(_total).Append(" total\n");
                sb.Append("The full log, every earlier session and this machine's state are in\n");
                sb.Append("the report LSCRASH writes. This file is only the faults.\n");
                try { sb.Append("\nbuild    ").Append(BuildInfo.Stamp).Append('\n'); } catch { }

                int n = 0;
                foreach (Fold fold in folds)
                {
                    n++;
                    sb.Append("\n──── ").Append(n).Append(" of ").Append(folds.Count).Append("  ×").Append(fold.Count)
                      .Append(' ').Append(fold.First.ToString("HH:mm:ss"));
                    if (fold.Count > 1) sb.Append(" → ").Append(fold.Last.ToString("HH:mm:ss"));
                    sb.Append(" ────\n");
                    sb.Append("  where    ").Append(Safe(fold.Where)).Append('\n');
                    sb.Append("  type     ").Append(Tail(fold.Type)).Append('\n');
                    if (!string.IsNullOrEmpty(fold.Message))
                        sb.Append("  said     ").Append(Safe(fold.Message)).Append('\n');
                    if (!string.IsNullOrEmpty(fold.Frame))
                        sb.Append("  at       ").Append(Safe(fold.Frame)).Append('\n');
                }

                string path = Path.Combine(folder, "went-wrong-" + Now("yyyy-MM-dd-HHmmss") + ".txt");
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
                return path;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Appends a summary of every fold, most frequent first, with first and last times; with no
        /// folds it writes nothing.
        /// </summary>
        private static void RollUp(string title)
        {
            List<Fold> folds;
            lock (Gate)
            {
                if (_folds.Count == 0) return;
                folds = new List<Fold>(_folds.Values);
            }
            folds.Sort((a, b) => b.Count.CompareTo(a.Count));

            StringBuilder sb = new StringBuilder();
            sb.Append("\n──── ").Append(Now("yyyy-MM-dd HH:mm:ss")).Append("  ").Append(title).Append(" — ")
              .Append(_distinct).Append(" distinct / ").Append(_total).Append(" total ────\n");
            foreach (Fold fold in folds)
            {
                sb.Append("  ×").Append(fold.Count).Append("  ").Append(fold.Where).Append(" · ").Append(Tail(fold.Type))
                  .Append("  (").Append(fold.First.ToString("HH:mm:ss")).Append(" → ").Append(fold.Last.ToString("HH:mm:ss")).Append(")\n");
                if (!string.IsNullOrEmpty(fold.Frame))
                    sb.Append("        ").Append(Safe(fold.Frame)).Append('\n');
            }
            Append(sb.ToString());
        }

        /// <summary>
        /// Reads _dir directly rather than Folder, so a re-entered call never starts folder
        /// probing; with no resolved folder the line is dropped.
        /// </summary>
        private static void Bootstrap(string where, Exception ex)
        {
            try
            {
                string folder = _dir;
                if (folder == null) return;
                File.AppendAllText(Path.Combine(folder, "bootstrap.txt"),
                    Now("yyyy-MM-dd HH:mm:ss.fff") + "  re-entered while recording " + (where ?? "?") + " — "
                        + ex.GetType().Name + ": " + Short(ex) + "\n");
            }
            catch { }
        }

        // ---- expected.log ---------------------------------------------------

        public static int ExpectedCount { get { return _expectedCount; } }

        public static string ExpectedPath
        {
            get
            {
                string folder = Folder;
                return folder != null ? Path.Combine(folder, "expected.log") : null;
            }
        }

        /// <summary>A failure this suite expected, handled, and has no use for keeping.</summary>
        public static void Expected(string where, Exception ex, string why)
        {
            // Every call raises ExpectedCount, but only the first call per where|type|message key
            // writes a line. Messages are cut to 240 characters, the file rotates to .1 past 256
            // KiB, and a call made while recording on this thread is ignored outright.
            if (ex == null) return;
            if (_inside) return;
            _inside = true;
            try
            {
                Interlocked.Increment(ref _expectedCount);

                string msg = Safe(Short(ex));
                if (msg.Length > 240) msg = msg.Substring(0, 240) + "…";

                string key = (where ?? "?") + "|" + ex.GetType().FullName + "|" + msg;
                lock (Gate)
                {
                    if (!_expectedSaid.Add(key))
                        return;
                }

                string path = ExpectedPath;
                if (path == null) return;

                bool rotated = false;
                try
                {
                    FileInfo fi = new FileInfo(path);
                    if (fi.Exists && fi.Length > MaxExpectedBytes)
                    {
                        string old = path + ".1";
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(path, old);
                        rotated = true;
                    }
                }
                catch { }

                StringBuilder sb = new StringBuilder();
                if (!File.Exists(path))
                {
                    sb.Append("LANDSCAPE SUITE — EXPECTED FAILURES (").Append(Engine).Append(")\n")
                      .Append("Handled failures that are the designed path, one line per kind per session.\n")
                      .Append("They are not faults: report.log and the fault count never see them.\n")
                      .Append(rotated
                        ? "rotated   this file passed 256 KB; the older lines are in expected.log.1\n"
                        : "");
                }
                sb.Append(Now("yyyy-MM-dd HH:mm:ss")).Append("  ")
                  .Append(Safe(where ?? "?")).Append(" · ").Append(Tail(ex.GetType().FullName))
                  .Append(": ").Append(msg).Append(" · ").Append(Safe(why ?? ""))
                  .Append('\n');
                // Written without a BOM, unlike report.log and the breadcrumb.
                File.AppendAllText(path, sb.ToString(), new UTF8Encoding(false));
            }
            catch { }
            finally { _inside = false; }
        }

        /// <summary>
        /// Matches the exception by its full type name as a string and by message text, so no
        /// reference to the Sqlite type itself is needed; a null exception gives false.
        /// </summary>
        public static bool IsNoSettingsTableYet(Exception ex)
        {
            try
            {
                string m = ex == null ? null : ex.Message;
                return m != null
                    && ex.GetType().FullName == "Microsoft.Data.Sqlite.SqliteException"
                    && m.IndexOf("no such table: settings", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        // ---- Shared text helpers --------------------------------------------

        internal static List<string> RecentList()
        {
            List<string> acts = new List<string>();
            lock (Gate)
            {
                int count = _recentAt < RecentActs ? _recentAt : RecentActs;
                int start = _recentAt < RecentActs ? 0 : _recentAt % RecentActs;
                for (int i = 0; i < count; i++)
                {
                    string act = _recent[(start + i) % RecentActs];
                    if (act != null) acts.Add(act);
                }
            }
            if (acts.Count == 0) acts.Add("(no acts recorded)");
            return acts;
        }

        /// <summary>
        /// Same fields as the breadcrumb plus the live context, for other reports inside the suite
        /// to embed.
        /// </summary>
        internal static string Header()
        {
            StringBuilder sb = new StringBuilder();
            Field(sb, "build", Build);
            Field(sb, "machine", Safe(Environment.MachineName));
            Field(sb, "folder", (_dir ?? "?") + "   [" + (_dirWhy ?? "?") + "]");
            Field(sb, "pid", _pid.ToString() + "   started "
                + _startedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            lock (Gate)
            {
                Field(sb, "job", string.IsNullOrEmpty(_job) ? "(none)" : _job);
                Field(sb, "drawing", string.IsNullOrEmpty(_drawing) ? "(none)" : _drawing);
                Field(sb, "act", _actAt + "  " + _act);
            }
            Field(sb, "faults", _distinct.ToString() + " distinct / " + _total.ToString() + " total this session");
            foreach (string line in Context())
                sb.Append("  ").Append(line).Append('\n');
            sb.Append("  recent (oldest first)\n");
            foreach (string act in RecentList())
                sb.Append("      ").Append(act).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Encodes without a preamble, then adds the UTF-8 BOM by hand when asked, so the caller
        /// decides per write.
        /// </summary>
        private static byte[] Utf8(string text, bool withBom)
        {
            byte[] body = new UTF8Encoding(false).GetBytes(text ?? "");
            if (!withBom) return body;
            byte[] bom = Encoding.UTF8.GetPreamble();
            byte[] all = new byte[bom.Length + body.Length];
            Buffer.BlockCopy(bom, 0, all, 0, bom.Length);
            Buffer.BlockCopy(body, 0, all, bom.Length, body.Length);
            return all;
        }

        private static void Field(StringBuilder sb, string label, string value)
        {
            sb.Append("  ").Append(Pad(label)).Append(Safe(value)).Append('\n');
        }

        /// <summary>
        /// Labels shorter than 10 characters are padded to 10 ("drawing" becomes "drawing   ");
        /// longer ones get one trailing space.
        /// </summary>
        private static string Pad(string label)
        {
            return label.Length < 10 ? label.PadRight(10) : label + " ";
        }

        /// <summary>
        /// CR and LF become spaces and other control characters become '?', so every field stays on
        /// one line; null or empty gives "".
        /// </summary>
        private static string Safe(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char ch in s)
                sb.Append(ch == '\r' || ch == '\n' ? ' ' : ch < ' ' ? '?' : ch);
            return sb.ToString();
        }

        private static string Short(Exception ex)
        {
            try { return ex.Message; }
            catch { return "?"; }
        }

        /// <summary>
        /// Short type name: "System.IO.IOException" gives "IOException"; null or empty gives "?".
        /// </summary>
        private static string Tail(string typeName)
        {
            if (string.IsNullOrEmpty(typeName)) return "?";
            int dot = typeName.LastIndexOf('.');
            return dot >= 0 ? typeName.Substring(dot + 1) : typeName;
        }

        /// <summary>
        /// First stack line, trimmed; "" when there is no stack. It is part of the fold key, so the
        /// same type thrown at one site from different first frames makes separate folds.
        /// </summary>
        private static string FirstFrame(Exception ex)
        {
            try
            {
                string stack = ex.StackTrace;
                if (string.IsNullOrEmpty(stack)) return "";
                int nl = stack.IndexOf('\n');
                return (nl < 0 ? stack : stack.Substring(0, nl)).Trim();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Words for the INSUNITS codes this file knows; any other code reads "other", and an
        /// unconvertible value reads "?".
        /// </summary>
        private static string UnitName(object insunits)
        {
            try
            {
                switch (Convert.ToInt32(insunits, CultureInfo.InvariantCulture))
                {
                    case 0: return "unitless — every scale is a guess";
                    case 1: return "inches";
                    case 2: return "feet";
                    case 4: return "mm";
                    case 5: return "cm";
                    case 6: return "m";
                    default: return "other";
                }
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Local time with the invariant culture, so separators do not follow the user's regional
        /// settings.
        /// </summary>
        private static string Now(string fmt)
        {
            return DateTime.Now.ToString(fmt, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Milliseconds since 1970-01-01 UTC; 0 if the subtraction throws.
        /// </summary>
        private static long EpochMs(DateTime utc)
        {
            try { return (long)(utc - Epoch).TotalMilliseconds; }
            catch { return 0L; }
        }

        private static DateTime FromEpochMs(long ms)
        {
            try { return Epoch.AddMilliseconds(ms); }
            catch { return DateTime.MinValue; }
        }

        /// <summary>
        /// Reads the run of digits just after marker. E.g. text "(epoch-ms 12345)" with marker
        /// "(epoch-ms " gives 12345. A missing marker, or no digits after it, gives 0.
        /// </summary>
        private static long LongAfter(string text, string marker)
        {
            try
            {
                int start = text.IndexOf(marker, StringComparison.Ordinal);
                if (start < 0) return 0L;
                start += marker.Length;
                int end = start;
                while (end < text.Length && char.IsDigit(text[end])) end++;
                long value;
                return long.TryParse(text.Substring(start, end - start), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out value) ? value : 0L;
            }
            catch { return 0L; }
        }

        /// <summary>
        /// One fold per distinct where|type|frame: the message of its first occurrence, how many
        /// times it was seen and when it was first and last seen.
        /// </summary>
        private sealed class Fold
        {
            public string Where;
            public string Type;
            public string Frame;
            public string Message;
            public int Count;
            public DateTime First;
            public DateTime Last;
        }
    }
}
