using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using Handle = Autodesk.AutoCAD.DatabaseServices.Handle;
using ObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;
using Point3d = Autodesk.AutoCAD.Geometry.Point3d;

namespace LandscapeSuite.Core
{
    /// The pulse. Every so often it looks at the current project's drawings
    /// that nobody has open here. It re-reads, off to the side, each one whose
    /// file has changed since its last read. What was added, removed or moved
    /// is kept per drawing until somebody looks.
    ///
    /// The interval is a setting in minutes, five by default, and 0 turns the
    /// pulse off. Between pulses the project's folders are watched, and a save
    /// to one of its drawings brings the next pulse forward.
    public static class WatchPulse
    {
        const string MinKey = "watch_minutes";
        const int DefaultMinutes = 5;
        public const string LogName = "watch.log";

        static DispatcherTimer _timer;
        static Func<List<BlockDef>> _blocks;
        static Func<List<Category>> _cats;
        static Action<string> _log;
        static Action _refresh;
        static bool _idleHooked;
        static Queue<ProjectDrawing> _toRead;

        /// last recorded change per drawing, until it is shown or acknowledged
        static readonly Dictionary<string, Change> _changes =
            new Dictionary<string, Change>(StringComparer.OrdinalIgnoreCase);

        /// when the pulse last finished a pass
        public static DateTime? LastCheck { get; private set; }

        /// the changes currently on file, newest first
        public static List<Change> Changes
        {
            get
            {
                var a = new List<Change>(_changes.Values);
                a.Sort((x, y) => y.When.CompareTo(x.When));
                return a;
            }
        }

        /// minutes between checks. 0 is off. Reads the setting each time,
        /// so a new value here is the next interval, not the one after.
        public static int Minutes
        {
            get
            {
                int m;
                // A missing, unreadable or negative setting falls back to five minutes.
                if (!int.TryParse(Db.GetSetting(MinKey), out m) || m < 0) m = DefaultMinutes;
                return m;
            }
            set
            {
                // Negative values are stored as 0, turning the pulse off.
                Db.SetSetting(MinKey, Math.Max(0, value).ToString());
                Retime();
            }
        }

        /// a stored handle is "HANDLE" or "HANDLE@x,y[,r]"; the position, when
        /// there is one, is where a removal or a move is shown
        static string ParseHandle(string s, out double x, out double y, out double r, out bool hasPos)
        {
            x = y = r = 0;
            hasPos = false;
            // A null or empty value comes back as it is, with no position.
            if (string.IsNullOrEmpty(s)) return s;
            int at = s.IndexOf('@');
            if (at < 0) return s;
            var handle = s.Substring(0, at);
            var parts = s.Substring(at + 1).Split(',');
            var inv = CultureInfo.InvariantCulture;
            if (parts.Length >= 2
                && double.TryParse(parts[0], NumberStyles.Any, inv, out x)
                && double.TryParse(parts[1], NumberStyles.Any, inv, out y))
            {
                // A position needs both x and y to parse; a radius that does not parse stays 0.
                hasPos = true;
                if (parts.Length >= 3) double.TryParse(parts[2], NumberStyles.Any, inv, out r);
            }
            return handle;
        }

        /// `refresh` is the single spot that asks every caching view to drop
        /// what it prepared
        public static void Start(Func<List<BlockDef>> blocks, Func<List<Category>> cats,
            Action<string> log, Action refresh)
        {
            _blocks = blocks;
            _cats = cats;
            _log = log;
            _refresh = refresh;
            _disp = Dispatcher.CurrentDispatcher;
            if (_timer == null)
            {
                // The timer is made only once, so calling Start again does not add a second Tick
                // handler.
                _timer = new DispatcherTimer();
                _timer.Tick += (s, e) => Due();
            }
            Retime();
            RebindWatchers();
            // the project's folders are re-read whenever the project changes
            if (!_projectHooked)
            {
                _projectHooked = true;
                try { Db.ProjectChanged += RebindLater; }
                catch (Exception ex) { _projectHooked = false;
                    Fault.Note("WatchPulse.Start - the project's folders will wait for the pulse", ex); }
            }
        }

        static bool _projectHooked;

        /// the dispatcher Start ran on; file events are posted back to it
        static System.Windows.Threading.Dispatcher _disp;

        public static void RebindLater()
        {
            var d = _disp;
            if (d == null) return;
            // Rebinding is posted at background priority on the Start dispatcher, so
            // ProjectChanged may be raised from any thread.
            try { d.BeginInvoke(new Action(RebindWatchers),
                System.Windows.Threading.DispatcherPriority.Background); }
            catch {}
        }

        /// a burst of file events settles for 2.5 seconds before the pulse is
        /// called, and a second call follows ten seconds later
        static System.Windows.Threading.DispatcherTimer _fswDebounce;
        static System.Windows.Threading.DispatcherTimer _fswRetry;
        static readonly List<FileSystemWatcher> _fsw = new List<FileSystemWatcher>();

        public static void RebindWatchers()
        {
            try
            {
                var hosts = WatchFolders(WatchedNow(), Directory.Exists);
                var key = string.Join("|", new List<string>(hosts).ToArray());
                // The key is the sorted folder list, so an unchanged set of folders keeps the
                // current watchers and their events.
                if (key == _fswKey) return;  // nothing about where the project lives has changed
                _fswKey = key;
                Say("watching " + hosts.Count + " folder(s)" + (hosts.Count == 0 ? "" : ": " + key));
                // Old watchers are stopped and disposed before new ones are made, so one save
                // never reaches two sets of watchers.
                foreach (var old in _fsw)
                    try { old.EnableRaisingEvents = false; old.Dispose(); } catch {}
                _fsw.Clear();
                foreach (var host in hosts)
                    try
                    {
                        var fsw = new FileSystemWatcher(host, "*.dwg");
                        fsw.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
                        FileSystemEventHandler h = (s, ev) => OnFsEvent(ev.FullPath, null);
                        fsw.Changed += h; fsw.Created += h; fsw.Deleted += h;
                        fsw.Renamed += (s, ev) => OnFsEvent(ev.FullPath, ev.OldFullPath);
                        fsw.EnableRaisingEvents = true;
                        _fsw.Add(fsw);
                    }
                    catch {}
            }
            catch {}
        }

        // is any path in this burst one of the project's files? A burst that
        // overflowed is taken as a hit.
        public static bool BurstHits(IEnumerable<string> watched, IEnumerable<string> burst, bool full)
        {
            if (full) return true;
            if (burst == null) return false;
            // A watched set that is already a collection is used as is; any other set is copied
            // once, so each path is checked against the same list.
            var w = watched as ICollection<string> ?? new List<string>(watched ?? new string[0]);
            foreach (var p in burst)
            {
                if (string.IsNullOrEmpty(p)) continue;
                if (RegisteredMatch(w, p)) return true;
            }
            return false;
        }

        static readonly object _burstGate = new object();
        static readonly List<string> _burst = new List<string>();
        static bool _burstFull;
        // a burst holds at most this many paths; past it, the burst counts as full
        internal const int BurstCap = 256;
        static int  _fsPending;   // a flag - a burst of events posts once

        static void OnFsEvent(string fullPath, string oldPath)
        {
            var d = _disp;    // the dispatcher armed at Start — not before it
            if (d == null) return;
            lock (_burstGate)
                foreach (var p in new[] { fullPath, oldPath })
                {
                    if (string.IsNullOrEmpty(p)) continue;
                    // Past the cap no further paths are kept, and the full flag makes BurstHits
                    // answer true without looking at the paths at all.
                    if (_burst.Count >= BurstCap) { _burstFull = true; break; }
                    _burst.Add(p);
                }
            // Only the first event of a burst posts to the dispatcher; later events just add their
            // paths to the shared list, and the posted call takes all of them at once.
            if (Interlocked.Exchange(ref _fsPending, 1) == 1) return;
            try { d.BeginInvoke((Action)(() =>
            {
                // The flag is cleared before the paths are taken, so an event arriving during the
                // work below posts again rather than being lost.
                Interlocked.Exchange(ref _fsPending, 0);
                List<string> mine; bool full;
                // The list is copied and emptied under the lock, so file-system threads can keep
                // adding while this burst is judged on the dispatcher.
                lock (_burstGate) { mine = new List<string>(_burst); full = _burstFull; _burst.Clear(); _burstFull = false; }
                try
                {
                    // only what the drawings in the current project use matters; an
                    // event with nothing to say about US is one compare and a return
                    if (Db.GetCurrentProject() == null) return;
                    if (!BurstHits(WatchedNow(), mine, full)) return;
                    if (_fswDebounce == null)
                    {
                        _fswDebounce = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
                        _fswDebounce.Tick += (s, e) => { _fswDebounce.Stop(); SayFilesSeen(); Due();
                            // a second look catches a file that was still being written
                            if (_fswRetry == null)
                            {
                                _fswRetry = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
                                _fswRetry.Tick += (s2, e2) => { _fswRetry.Stop(); Due(); };
                            }
                            // The ten-second retry is restarted on every debounce tick, so only
                            // the last burst's retry fires.
                            _fswRetry.Stop(); _fswRetry.Start(); };
                    }
                    // Each hit restarts the 2.5 second wait, so a save that writes in several
                    // steps brings one pulse, not one per event.
                    _fswDebounce.Stop(); _fswDebounce.Start();
                }
                catch { }
            })); }
            catch { Interlocked.Exchange(ref _fsPending, 0); }
        }

        static void Retime()
        {
            if (_timer == null) return;
            int m = Minutes;
            // Stopping first means a new interval counts from now; with 0 the timer simply stays
            // stopped.
            _timer.Stop();
            if (m > 0)
            {
                _timer.Interval = TimeSpan.FromMinutes(m);
                _timer.Start();
            }
        }

        /// the pulse is due; the reading itself waits for AutoCAD to be idle
        static void Due()
        {
            // While a pass is hooked to Idle, a further Due is ignored, so a pass is never
            // restarted midway and its queue is never rebuilt.
            if (_idleHooked) return;
            // A null queue tells the first idle to build a fresh list of drawings, so each pass
            // re-checks files against their last read.
            _toRead = null;
            _idleHooked = true;
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle; }
            catch { _idleHooked = false; }
        }

        /// true when changedPath is one of the registered files, compared as
        /// given or by normalized path, both case-insensitively
        public static bool RegisteredMatch(IEnumerable<string> registered, string changedPath)
        {
            if (registered == null || string.IsNullOrEmpty(changedPath)) return false;
            string cn;
            try { cn = DrawingPath.Normalize(changedPath) ?? changedPath; }
            catch { cn = changedPath; }
            foreach (var r in registered)
            {
                if (string.IsNullOrEmpty(r)) continue;
                try
                {
                    if (string.Equals(r, changedPath, StringComparison.OrdinalIgnoreCase)) return true;
                    // the portable key — a path written on another machine may be
                    // spelt differently from the one the event reports
                    if (string.Equals(DrawingPath.Normalize(r), cn, StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch {}
            }
            return false;
        }

        // the folders containing this project's own files. A watched FOLDER,
        // never a watched file: a save writes a fresh file over a fixed name,
        // and a watcher on the file would go with it.
        static string _fswKey = "";
        public static SortedSet<string> WatchFolders(IEnumerable<string> files, Func<string, bool> dirExists)
        {
            var hosts = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            if (files == null) return hosts;
            foreach (var f in files)
            {
                if (string.IsNullOrWhiteSpace(f)) continue;
                try
                {
                    // The folder comes from the full path, so relative names are resolved before
                    // the sorted set removes duplicates.
                    var host = Path.GetDirectoryName(Path.GetFullPath(f));
                    if (string.IsNullOrEmpty(host)) continue;
                    if (dirExists == null || dirExists(host)) hosts.Add(host);
                }
                catch {}
            }
            return hosts;
        }

        /// the current project's drawings and sheet files
        internal static List<string> WatchedNow()
        {
            var p = Db.GetCurrentProject();
            if (p == null) return new List<string>();
            var drawings = new List<string>();
            var sheets = new List<string>();
            try { foreach (var d in Db.GetProjectDrawings(p.Id)) if (d != null) drawings.Add(d.Path); }
            catch (Exception ex) { Fault.Note("WatchPulse - the Drawings list was not read", ex); }
            try { foreach (var s in Db.GetSheetsAll(p.Id)) if (s != null) sheets.Add(s.Path); }
            catch (Exception ex) { Fault.Note("WatchPulse - the sheets' files were not read", ex); }
            return WatchedPaths(drawings, sheets);
        }

        /// the files this project's own facts live in — drawings first, then
        /// sheets, in order, de-duplicated. A stored name is passed through as
        /// it stands.
        public static List<string> WatchedPaths(IEnumerable<string> drawings, IEnumerable<string> sheetFiles)
        {
            // The set keys on DrawingKey, so two spellings of one drawing keep only the first
            // spelling seen, drawings before sheets.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var order = new List<string>();
            foreach (var one in new[] { drawings, sheetFiles })
            {
                if (one == null) continue;
                foreach (var p in one)
                {
                    if (string.IsNullOrWhiteSpace(p)) continue;
                    var key = DrawingKey(p);
                    if (seen.Add(key)) order.Add(p);
                }
            }
            return order;
        }

        /// the drawing's canonical key, or the lower-cased path where there is none
        static string DrawingKey(string path) { try { return DrawingPath.Key(path) ?? path.ToLowerInvariant(); } catch { return path.ToLowerInvariant(); } }

        /// appends a timestamped line to this machine's watch log
        public static void Say(string line)
        {
            try
            {
                var f = ThisPc.Log(LogName);
                var dir = Path.GetDirectoryName(f);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.AppendAllText(f, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")
                    + "  " + line + Environment.NewLine);
            }
            catch {}
        }

        static void SayFilesSeen()
        {
            var h = FilesSeen;
            if (h == null) return;
            // Each handler runs on its own, so one window that throws does not stop the others
            // from being told.
            foreach (Action a in h.GetInvocationList())
                try { a(); }
                catch (Exception ex) { Fault.Note("WatchPulse.FilesSeen — a window did not follow the disk", ex); }
        }

        // raised after a burst of file events on the project's files, and at
        // the end of each pulse
        public static event Action FilesSeen;

        static void Unhook()
        {
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle; }
            catch (Exception ex) { Fault.Note("WatchPulse.Unhook", ex); }
            _idleHooked = false;
        }

        // when the queue is empty, or the project may not be written, the hooks
        // come off, the check is noted and the windows are told
        static void EndPulse()
        {
            Unhook();
            LastCheck = DateTime.Now;
            // Watchers are rebound at the end of every pass, so folders that appeared since are
            // picked up even without a project change.
            RebindWatchers();
            SayFilesSeen();
            if (_refresh != null) try { _refresh(); } catch { }
        }

        // the first idle builds the queue of closed drawings whose file differs
        // from its last read; every idle after it reads one
        static void OnIdle(object sender, EventArgs e)
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                    try { if (!doc.Editor.IsQuiescent) return; } catch {}
                if (_toRead == null)
                {
                    _toRead = new Queue<ProjectDrawing>();
                    var p = Db.GetCurrentProject();
                    if (p == null) { Unhook(); return; }
                    // Without permission to write the project, the pass still ends normally, so
                    // LastCheck moves and the windows are told.
                    if (!Db.MayWriteProject("the closed-drawing pulse")) { EndPulse(); return; }
                    var open = DrawingScanner.OpenDocPaths();
                    var scans = new Dictionary<string, DrawingScanInfo>(StringComparer.OrdinalIgnoreCase);
                    foreach (var s in Db.GetDrawingScans()) scans[s.Path] = s;
                    foreach (var d in Db.GetProjectDrawings(p.Id))
                    {
                        if (string.IsNullOrEmpty(d.Path) || !File.Exists(d.Path)) continue;
                        string full;
                        try { full = Path.GetFullPath(d.Path); } catch { full = d.Path; }
                        // A drawing open in this session is skipped, whether the open list holds
                        // it by full path or by normalized path.
                        if (open.Contains(full) || open.Contains(DrawingPath.Normalize(d.Path))) continue;
                        try
                        {
                            var fi = new FileInfo(d.Path);
                            DrawingScanInfo scan;
                            // A drawing is re-read unless its last read succeeded and both the
                            // write time (in UTC ticks, as text) and the size still match; for
                            // example a file touched but the same length is still re-read.
                            if (scans.TryGetValue(d.Path, out scan) && scan.Ok
                                && scan.Mtime == fi.LastWriteTimeUtc.Ticks.ToString() && scan.Size == fi.Length)
                                continue;
                        }
                        catch { continue; }
                        _toRead.Enqueue(d);
                    }
                    // With nothing to read, the pass ends on the same idle that built the queue.
                    if (_toRead.Count == 0) EndPulse();
                    return;
                }
                if (_toRead.Count == 0) { EndPulse(); return; }
                // Only one drawing is read per idle, so AutoCAD stays responsive between reads.
                ReadOne(_toRead.Dequeue());
                if (_toRead.Count == 0) EndPulse();
            }
            catch { Unhook(); }
        }

        // reads one closed drawing, saves what it holds, and records the change
        // where the drawing had been read before
        static void ReadOne(ProjectDrawing d)
        {
            try
            {
                var blocks = _blocks != null ? _blocks() : Db.BlocksJobFirst();
                var cats = _cats != null ? _cats() : Db.GetCategoriesFlat();
                var before = Db.GetDrawingCounts(d.Path);
                // A drawing counts as known when it has stored counts or any earlier scan record;
                // only a known drawing records a change, so a first read never shows everything as
                // added.
                bool known = before.Count > 0 || ScanExists(d.Path);
                var fi = new FileInfo(d.Path);
                string mtime = fi.LastWriteTimeUtc.Ticks.ToString();
                long size = fi.Length;
                string note = null;
                try
                {
                    foreach (var s in Db.GetDrawingScans())
                        if (DrawingPath.Same(s.Path, d.Path))
                        {
                            // The note is taken from the first stored scan of the same drawing,
                            // compared against the file's current write time.
                            note = DrawingPath.OlderNote(fi.LastWriteTimeUtc.Ticks, s.Mtime);
                            break;
                        }
                }
                catch { note = null; }
                var handles = new Dictionary<string, List<string>>();
                var styles = new Dictionary<string, Dictionary<string, int>>();
                List<CountRow> rows;
                using (Perf.Watch("closed file read · " + Path.GetFileName(d.Path) + " · " + (size / 1024) + " KB"))
                    rows = DrawingScanner.ScanFile(d.Path, blocks, cats, handles, styles);
                // The scan is saved before the change is recorded, so the stored counts are the
                // new ones even if recording fails.
                Db.SaveDrawingScan(d.Path, mtime, size, DrawingScanner.ToSnapshotRows(d.Path, rows, handles),
                    DrawingScanner.ToStyleRows(d.Path, styles));
                if (known) RecordChange(d, before, rows, handles, note);
                Notify(null);
            }
            catch (Exception ex)
            {
                // A read that throws leaves a mark on the drawing's scan record instead of a
                // change.
                try { Db.MarkDrawingScan(d.Path, "unreadable: " + ex.Message); } catch {}
            }
        }

        internal static void RecordChange(ProjectDrawing d, List<DrawingCountRow> before, List<CountRow> rows,
            Dictionary<string, List<string>> handles)
        {
            RecordChange(d, before, rows, handles, null);
        }

        internal static void RecordChange(ProjectDrawing d, List<DrawingCountRow> before, List<CountRow> rows,
            Dictionary<string, List<string>> handles, string note)
        {
            try
            {
                // a change not yet looked at keeps its baseline, so the summary is
                // measured from what was last seen
                var baseline = before;
                Change old;
                if (_changes.TryGetValue(d.Path, out old) && old.Baseline != null) baseline = old.Baseline;
                var ch = Diff(d, baseline, rows, handles);
                var summary = DrawingPath.WatchLine(ch != null ? ch.Summary : null, note);
                // When WatchLine gives nothing, any earlier unseen change for this drawing is
                // dropped, since it no longer differs from its baseline.
                if (summary == null)
                {
                    _changes.Remove(d.Path);
                    Notify(null);
                    return;
                }
                // A note with no counted difference still needs a Change to carry it.
                if (ch == null) ch = new Change { Path = d.Path, FileName = d.FileName, When = DateTime.Now };
                ch.Baseline = baseline;
                ch.Summary = summary;
                var line = ch.FileName + " changed " + ch.When.ToString("HH:mm") + " — " + ch.Summary;
                _changes[d.Path] = ch;
                if (_log != null) _log("watch › " + line);
                Notify(ch);
            }
            catch {}
        }

        public static bool HasPending(string path)
        {
            return !string.IsNullOrEmpty(path) && _changes.ContainsKey(path);
        }

        static bool ScanExists(string path)
        {
            foreach (var s in Db.GetDrawingScans())
                if (DrawingPath.Same(s.Path, path)) return true;
            return false;
        }

        static void Notify(Change ch)
        {
            if (_refresh != null) try { _refresh(); } catch { }
        }

        // what changed between the stored counts and a fresh read: at most four
        // items are named, the rest are counted
        static Change Diff(ProjectDrawing d, List<DrawingCountRow> before, List<CountRow> now,
            Dictionary<string, List<string>> nowHandles)
        {
            var was = new Dictionary<string, DrawingCountRow>(StringComparer.Ordinal);
            foreach (var r in before)
                was[(string.IsNullOrEmpty(r.ItemId) ? CountEngine.KeyForStoredName(r.Name) : r.ItemId) + r.VariantKey] = r;
            var parts = new List<string>();
            int more = 0;
            var ch = new Change { Path = d.Path, FileName = d.FileName, When = DateTime.Now };
            // Only the first four items are named; each further one adds to the "+N more" tail.
            Action<string> add = s => { if (parts.Count < 4) parts.Add(s); else more++; };
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var inv = CultureInfo.InvariantCulture;
            int movedCount = 0;
            Action<string, DrawingCountRow, string> compareHandles = (key, old, name) =>
            {
                var then = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
                if (old != null && !string.IsNullOrEmpty(old.Handles))
                    foreach (var token in old.Handles.Split(' '))
                    {
                        double x, y, r; bool hasPos;
                        var h = ParseHandle(token, out x, out y, out r, out hasPos);
                        // A handle stored without a position is still known, so it is never
                        // reported as added, but it can be neither moved nor removed.
                        if (h.Length > 0) then[h] = hasPos ? new[] { x, y, r } : null;
                    }
                var still = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                List<string> list;
                if (nowHandles.TryGetValue(key, out list))
                    foreach (var token in list)
                    {
                        double x, y, r; bool hasPos;
                        var h = ParseHandle(token, out x, out y, out r, out hasPos);
                        if (h.Length == 0) continue;
                        still.Add(h);
                        double[] at;
                        if (!then.TryGetValue(h, out at)) ch.AddedHandles.Add(h);
                        else if (at != null && hasPos)
                        {
                            // The move tolerance is one percent of the stored radius, at least
                            // 0.001; with radius 2, a shift up to 0.02 in x or y does not count as
                            // a move.
                            double tol = Math.Max(0.001, at[2] * 0.01);
                            if (Math.Abs(x - at[0]) > tol || Math.Abs(y - at[1]) > tol)
                            {
                                ch.Moved.Add(new Move { Handle = h, X0 = at[0], Y0 = at[1] });
                                movedCount++;
                            }
                        }
                    }
                foreach (var kv in then)
                    if (!still.Contains(kv.Key) && kv.Value != null)
                        ch.Removed.Add(new Mark { X = kv.Value[0], Y = kv.Value[1], R = kv.Value[2], Name = name });
            };
            foreach (var row in now)
            {
                var key = CountEngine.RowKeyOf(row);
                seen.Add(key);
                DrawingCountRow old;
                was.TryGetValue(key, out old);
                double dq = row.Qty - (old == null ? 0 : old.Qty);
                double da = row.AreaM2 - (old == null ? 0 : old.AreaM2);
                double dl = row.LengthM - (old == null ? 0 : old.LenM);
                // Quantities must match exactly; area and length differ only past 0.005.
                bool changed = dq != 0 || Math.Abs(da) > 0.005 || Math.Abs(dl) > 0.005;
                compareHandles(key, old, row.Name);
                if (changed)
                {
                    string delta;
                    // A row is shown as an area or a length when it is one now or its old row had
                    // any; otherwise it is shown as a whole-number count.
                    if (row.IsArea || old != null && old.AreaM2 > 0)
                        delta = BillUnits.AreaTextIn(da, BillUnits.UnitOfPath(d.Path), "0.00", true);
                    else if (row.IsLinear || old != null && old.LenM > 0)
                        delta = BillUnits.LenTextIn(dl, BillUnits.UnitOfPath(d.Path), "0.00", true);
                    else
                        delta = (dq >= 0 ? "+" : "−") + Math.Abs(dq).ToString("0", inv);
                    add(row.Name + " " + delta + (old == null ? " (new)" : ""));
                }
            }
            foreach (var kv in was)
            {
                if (seen.Contains(kv.Key)) continue;
                // A stored row whose amounts were all zero is not reported as gone, but its
                // handles are still compared.
                if (kv.Value.Qty != 0 || kv.Value.AreaM2 > 0.005 || kv.Value.LenM > 0.005)
                    add(kv.Value.Name + " gone");
                compareHandles(kv.Key, kv.Value, kv.Value.Name);
            }
            // Moves are added last, so when more than four items changed the moved count is likely
            // to fall into "+N more".
            if (movedCount > 0) add(movedCount + " moved");
            if (parts.Count == 0) return null;
            var sb = new StringBuilder(string.Join(" · ", parts.ToArray()));
            if (more > 0) sb.Append(" · +").Append(more).Append(" more");
            ch.Summary = sb.ToString();
            return ch;
        }

        /// shows the recorded change in the active drawing, when it is the
        /// drawing at `path`; the change counts as seen from then on
        public static int HighlightChangesIn(string path)
        {
            Change ch;
            if (string.IsNullOrEmpty(path) || !_changes.TryGetValue(path, out ch)) return 0;
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return 0;
                var saved = DrawingPath.Saved(doc.Name) ?? "";
                string full;
                try { full = Path.GetFullPath(path); } catch { full = path; }
                // The change is only shown in the drawing it belongs to; compared by full saved
                // path, case-insensitively.
                if (!string.Equals(saved, full, StringComparison.OrdinalIgnoreCase)) return 0;
                // The change is removed before anything is drawn, so it counts as seen even if no
                // handle is found or drawing fails.
                _changes.Remove(path);
                if (ch.AddedHandles.Count == 0 && ch.Removed.Count == 0 && ch.Moved.Count == 0) return 0;
                var db = doc.Database;
                Func<string, ObjectId> find = hs =>
                {
                    try
                    {
                        ObjectId id;
                        // Stored handles are hexadecimal; a handle that is not found or has been
                        // erased is skipped.
                        if (db.TryGetObjectId(new Handle(Convert.ToInt64(hs, 16)), out id) && !id.IsNull && !id.IsErased)
                            return id;
                    }
                    catch {}
                    return ObjectId.Null;
                };
                var added = new List<ObjectId>();
                foreach (var h in ch.AddedHandles)
                {
                    var id = find(h);
                    if (!id.IsNull) added.Add(id);
                }
                var gone = new List<Lights.Spot>();
                foreach (var m in ch.Removed)
                    gone.Add(new Lights.Spot { At = new Point3d(m.X, m.Y, 0), R = m.R > 1e-6 ? m.R : 1,
                        Word = LightLook.SinceWord("Went", m.Name) });
                var moved = new List<KeyValuePair<ObjectId, Point3d>>();
                foreach (var mv in ch.Moved)
                {
                    var id = find(mv.Handle);
                    if (!id.IsNull) moved.Add(new KeyValuePair<ObjectId, Point3d>(id, new Point3d(mv.X0, mv.Y0, 0)));
                }
                return Lights.SinceYouLooked(doc, added, gone, moved);
            }
            catch { return 0; }
        }

        public static void Acknowledge(string path)
        {
            if (!string.IsNullOrEmpty(path)) _changes.Remove(path);
        }

        /// where something was removed
        public class Mark
        {
            public double X;
            public double Y;
            public double R;
            public string Name;
        }

        /// something that moved, and where it was before
        public class Move
        {
            public string Handle;
            public double X0;
            public double Y0;
        }

        /// a drawing's change since it was last looked at
        public class Change
        {
            public string Path;
            public string FileName;
            public DateTime When;
            public string Summary;
            internal List<DrawingCountRow> Baseline;
            public readonly List<string> AddedHandles = new List<string>();
            public readonly List<Mark> Removed = new List<Mark>();
            public readonly List<Move> Moved = new List<Move>();
        }
    }
}
