using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The last health read of a drawing that is closed — the rows its checks gave the last time its file
    /// was saved or read. Kept per drawing, in the project catalogue, never in the drawing.
    ///
    /// A record says which file state its rows describe (size + last-write time, both together), so its rows
    /// are shown as current only while the file still matches, and as not checked since when it changed.
    /// </summary>
    public static class ClosedRows
    {
        /// <summary>
        /// One closed drawing's rows, by check, and the checks that could not run without the drawing open.
        /// </summary>
        public sealed class Record
        {
            public string Key = "";   // FrontRows.KeyOf(path) — the drawing's name, case-insensitive.
            /// <summary>
            /// For example, "638400000000000000" is the LastWriteTimeUtc.Ticks of the file, written
            /// with the invariant culture so it compares as plain text.
            /// </summary>
            public string Mtime = ""; // the file's last-write time, UTC ticks, as text.
            public long Size;         // the file's byte length.
            public DateTime At;       // when the save (or the read) ran; shown only as how long ago.
            public string Source = SaveSource;
            public Dictionary<string, List<Problem>> Rows = new Dictionary<string, List<Problem>>(StringComparer.Ordinal);
            public List<string> Cannot = new List<string>();
        }

        /// <summary>A file's identity: its last-write time and byte length.</summary>
        public sealed class FileStamp
        {
            public string Mtime = "";
            public long Size;
            /// <summary>
            /// A record is current only if both the mtime text and the size match. A rewrite that
            /// keeps the same length still counts as a change through its mtime.
            /// </summary>
            public bool Same(Record r) { return r != null && r.Mtime == Mtime && r.Size == Size; }
            public bool Same(FileStamp o) { return o != null && o.Mtime == Mtime && o.Size == Size; }
        }

        /// <summary>What the catalogue holds for a project (see Db.FrontRecords).</summary>
        public interface IStore
        {
            List<Record> All(string projectId);
            bool Put(string projectId, Record r);
        }
        private sealed class DbStore : IStore
        {
            public List<Record> All(string projectId)
            {
                var output = new List<Record>();
                foreach (var row in LandscapeSuite.Data.Db.FrontRecords())
                {
                    var rec = new Record { Key = row.Path ?? "", Mtime = row.Mtime ?? "", Size = row.Size,
                        Source = string.IsNullOrEmpty(row.Source) ? SaveSource : row.Source };
                    DateTime at;
                    // The stored time is round-trip ("o") text. An unparseable value leaves At at
                    // its default, which When shows as "its last save".
                    if (DateTime.TryParse(row.At ?? "", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out at))
                        rec.At = at;
                    rec.Rows = Unpack(row.Rows);
                    // Cannot is stored newline-joined, so empty entries vanish on reading.
                    rec.Cannot = new List<string>(((row.Cannot ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)));
                    output.Add(rec);
                }
                return output;
            }
            public bool Put(string projectId, Record r)
            {
                return LandscapeSuite.Data.Db.FrontRecordPut(new LandscapeSuite.Data.FrontRecordRow
                {
                    Path = r.Key, Mtime = r.Mtime, Size = r.Size,
                    At = r.At.ToString("o", CultureInfo.InvariantCulture),
                    Source = r.Source,
                    Rows = Pack(r.Rows),
                    Cannot = string.Join("\n", r.Cannot.ToArray())
                });
            }
        }
        public static IStore Store = new DbStore();

        private static FileStamp DefaultStat(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return null;
                var fi = new FileInfo(path);
                if (!fi.Exists) return null;
                return new FileStamp { Mtime = fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture), Size = fi.Length };
            }
            catch { return null; }
        }
        public static Func<string, FileStamp> Stat = DefaultStat;

        private static readonly object _gate = new object();

        // The file-stat cache: one stat per file serves every caller for two seconds; a caller that needs a
        // write that just landed asks fresh.
        private static readonly Dictionary<string, KeyValuePair<DateTime, FileStamp>> _stats = new Dictionary<string, KeyValuePair<DateTime, FileStamp>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Drop the cache — tests that fake Stat, and a new project.</summary>
        public static void Forget()
        {
            // Known families are kept across Forget, because they are cumulative by design.
            lock (_gate) { _cacheFor = null; _cache = null; _saved.Clear(); _beforeSave.Clear(); _stats.Clear(); }
        }

        /// <summary>
        /// Release the file stats the cache holds. Records, save brackets and known families stay.
        /// </summary>
        public static void ForgetStats() { lock (_gate) _stats.Clear(); }

        private static string _cacheFor;
        private static Dictionary<string, Record> _cache;

        // One project's catalogue rows, read once; a different project id reads them again.
        private static Dictionary<string, Record> Records(string pid)
        {
            lock (_gate)
            {
                // A null project id shares the cache slot of the empty id. Both give an empty
                // record set that is never read from the store.
                if (_cache != null && string.Equals(_cacheFor, pid ?? "", StringComparison.Ordinal)) return _cache;
                var fresh = new Dictionary<string, Record>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrEmpty(pid))
                    try { foreach (var r in Store.All(pid)) if (r != null && !string.IsNullOrEmpty(r.Key)) fresh[r.Key] = r; }
                    catch (Exception ex) { Fault.Note("ClosedRows — the records were not read", ex); }
                // Each switch of project id discards the other project's records and rereads the
                // store.
                _cacheFor = pid ?? ""; _cache = fresh;
                return fresh;
            }
        }

        /// <summary>The record a drawing has filed, or null. Read once; the database is not asked afterwards.</summary>
        public static Record RecordOf(string pid, string path)
        {
            string key = FrontRows.KeyOf(path);
            Record r;
            lock (_gate) { Records(pid).TryGetValue(key, out r); }
            return r;
        }

        private static bool Put(string pid, Record r)
        {
            bool wrote;
            try { wrote = Store.Put(pid, r); }
            catch (Exception ex) { Fault.Note("ClosedRows — the record was not written: " + r.Key, ex); wrote = false; }
            // The cache changes only when the store reports the write, so the cache never shows a
            // record the catalogue lacks.
            if (wrote) lock (_gate) Records(pid)[r.Key] = r;
            return wrote;
        }

        /// <summary>
        /// The drawing's current file identity — at most two seconds old. Callers that know the file just
        /// changed pass fresh = true.
        /// </summary>
        private static FileStamp StatNow(string path, bool fresh)
        {
            DateTime now = DateTime.UtcNow;
            lock (_gate)
            {
                if (!fresh)
                {
                    KeyValuePair<DateTime, FileStamp> at;
                    // Entries younger than two seconds are reused, including a null stamp, so a
                    // file found missing stays missing for up to two seconds.
                    if (_stats.TryGetValue(path ?? "", out at) && (now - at.Key).TotalSeconds < 2) return at.Value;
                }
            }
            // Stat runs outside the lock so that slow disk access does not block other callers.
            // Two callers may both stat the same path, and the later result wins.
            FileStamp s = Stat(path);
            lock (_gate) _stats[path ?? ""] = new KeyValuePair<DateTime, FileStamp>(now, s);
            return s;
        }

        /// <summary>
        /// Every check family seen so far. Deliberately cumulative: a later save that names nothing removes nothing.
        /// </summary>
        private static readonly HashSet<string> _families = new HashSet<string>(StringComparer.Ordinal);
        public static void Know(string check)
        {
            if (string.IsNullOrEmpty(check)) return;
            lock (_gate) _families.Add(check);
        }
        public static List<string> Families()
        {
            // The list is returned sorted as a copy, so callers never see the set change under
            // them.
            lock (_gate) return _families.OrderBy(x => x, StringComparer.Ordinal).ToList();
        }

        // The change number a drawing carried before its save, keyed case-insensitively by the drawing's key.
        private static readonly Dictionary<string, long> _beforeSave = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Notes a drawing's change number before its save.</summary>
        public static void BeforeSave(string drawingKey, long change)
        {
            if (string.IsNullOrEmpty(drawingKey)) return;
            lock (_gate) _beforeSave[drawingKey] = change;
        }
        /// <summary>The pre-save change number for a drawing, or 0 when none was told.</summary>
        public static long ChangeAtBeginSave(string drawingKey)
        {
            // Zero is returned when nothing was told, and Saved treats zero as no change number.
            lock (_gate) { long c; return _beforeSave.TryGetValue(drawingKey ?? "", out c) ? c : 0; }
        }

        // The bracket of the last save filed per drawing: the pre- and post-save change numbers, the file
        // as the save left it, and the path the save wrote.
        private sealed class SavedAt
        {
            public long Before, After;
            public FileStamp File;
            public string Path;
        }
        private static readonly Dictionary<string, SavedAt> _saved = new Dictionary<string, SavedAt>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A drawing was saved and is still open — files the rows held at its pre-save (<paramref name="before"/>)
        /// and post-save (<paramref name="after"/>) change numbers as its record, stamped with the saved file.
        /// Reports whether the record was written.
        /// </summary>
        public static bool Saved(string pid, string path, long before, long after, DateTime now)
        {
            if (string.IsNullOrEmpty(pid) || string.IsNullOrEmpty(path)) return false;
            string key = FrontRows.KeyOf(path);
            // This asks for a fresh stat because the save has just rewritten the file and a cached
            // stamp would be the pre-save one.
            FileStamp file = StatNow(path, true);
            if (file == null) return false;
            // The rows held at the pre-save change first; the post-save change adds only checks not yet named.
            var rows = before != 0 ? FrontRows.HeldAt(pid, key, before) : new Dictionary<string, List<Problem>>(StringComparer.Ordinal);
            if (after != 0 && after != before)
                foreach (var kv in FrontRows.HeldAt(pid, key, after))
                    if (!rows.ContainsKey(kv.Key)) rows[kv.Key] = kv.Value;
            var rec = new Record { Key = key, Mtime = file.Mtime, Size = file.Size, At = now, Source = SaveSource };
            foreach (var kv in rows) rec.Rows[kv.Key] = Own(kv.Value, key);
            // The bracket is kept even if Put then fails, so AfterKeep still needs the record in
            // the catalogue to match before it acts.
            lock (_gate) _saved[key] = new SavedAt { Before = before, After = after, File = file, Path = path };
            return Put(pid, rec);
        }

        /// <summary>
        /// Rows kept for a drawing at a change number its last filed save bracketed replace that check's rows in
        /// its record — only while the record and the file are still what that save left. Reports whether the
        /// record changed.
        /// </summary>
        public static bool AfterKeep(string check, string pid, string drawingKey, long change, IEnumerable<Problem> rows)
        {
            // Every condition here guards the same rule: a late-kept row may only amend a record
            // that still describes the exact file its save left. A zero change number never
            // matches a bracket, so it is refused up front.
            if (string.IsNullOrEmpty(check) || string.IsNullOrEmpty(pid) || string.IsNullOrEmpty(drawingKey) || change == 0) return false;
            SavedAt at;
            lock (_gate) { if (!_saved.TryGetValue(drawingKey, out at)) return false; } // only saves filed here
            // Rows kept at any other change belong to edits made after or outside the filed save.
            // They would describe a drawing state the file does not hold.
            if (change != at.Before && change != at.After) return false; // another save's change
            Record disk;
            lock (_gate) Records(pid).TryGetValue(drawingKey, out disk);
            // Size and mtime must both match the stamp the save took. A later bulk read or save
            // that refiled the record makes this fail, so it is not overwritten.
            if (disk == null || !at.File.Same(disk)) return false; // the record is a different file reading
            // Uses the two-second stat cache rather than a fresh stat. A write within that window
            // can go unseen until the cached stamp expires.
            if (!at.File.Same(StatNow(at.Path, false))) return false; // the file is not what the save left
            List<Problem> mine = Own(rows, drawingKey);
            List<Problem> prev;
            // The packed forms are compared so that equal rows cause no catalogue write. PackRows
            // writes fields in a fixed order and skips empty ones, so equal rows give equal text.
            if (disk.Rows.TryGetValue(check, out prev) && PackRows(prev) == PackRows(mine)) return false;
            // The record is cloned, not edited, so the cached record changes only once Put reports
            // the write landed. The clone shares the other checks' row lists; they are replaced,
            // never mutated, here.
            Record rec = Clone(disk);
            rec.Rows[check] = mine;
            // The check now has rows, so it no longer waits for the drawing to be opened.
            rec.Cannot.Remove(check);
            return Put(pid, rec);
        }

        private static List<Problem> Own(IEnumerable<Problem> rows, string key)
        {
            var output = new List<Problem>();
            // Rows that could not run are never filed, and rows that do not name this drawing are
            // dropped. Each kept row is copied so that later changes to the caller's objects do
            // not reach the record.
            if (rows != null) foreach (var r in rows) if (r != null && !r.CouldNotRun && FrontRows.Names(r, key)) output.Add(r.Copy());
            return output;
        }
        private static Record Clone(Record r)
        {
            var rec = new Record { Key = r.Key, Mtime = r.Mtime, Size = r.Size, At = r.At, Source = r.Source, Cannot = new List<string>(r.Cannot) };
            foreach (var kv in r.Rows) rec.Rows[kv.Key] = kv.Value;
            return rec;
        }

        /// <summary>The verdict on one record against one file. The caller states the file — never this method.</summary>
        public enum State { None, Fresh, Changed, Missing }
        public static State Judge(Record r, FileStamp now)
        {
            if (r == null) return State.None;
            if (now == null) return State.Missing;
            return now.Same(r) ? State.Fresh : State.Changed;
        }

        /// <summary>
        /// The rows of a check from the records of closed drawings. A drawing already said, without a record, or
        /// whose file is missing says nothing; a drawing whose file changed since its record is marked not checked since.
        /// </summary>
        public static List<Problem> For(string check, string pid, IEnumerable<string> closed, ICollection<string> said, Func<string, bool> isDeltaDoor, DateTime now)
        {
            var output = new List<Problem>();
            if (string.IsNullOrEmpty(check) || string.IsNullOrEmpty(pid) || closed == null) return output;
            var records = Records(pid);
            foreach (string path in closed)
            {
                string key = FrontRows.KeyOf(path);
                // Drawings already reported by another source are skipped, so one drawing never
                // gives rows twice.
                if (key.Length == 0 || (said != null && said.Contains(key))) continue;
                Record r;
                lock (_gate) { if (!records.TryGetValue(key, out r)) continue; }
                List<Problem> rows;
                if (!r.Rows.TryGetValue(check, out rows) || rows.Count == 0) continue;
                State state = Judge(r, StatNow(path, false));
                // A missing file or a drawing with no record gives no rows. A changed file still
                // shows its rows, marked as not checked since.
                if (state != State.Fresh && state != State.Changed) continue;
                foreach (var row in rows) output.Add(ClosedCopy(row, path, key, r, state == State.Changed, isDeltaDoor, now));
            }
            return output;
        }

        public static Problem ClosedCopy(Problem r, string path, string key, Record rec, bool changed, Func<string, bool> isDeltaDoor, DateTime now)
        {
            // OpenFirst runs before the path rewrite, so doors are wrapped with the caller's
            // actual path.
            Problem c = OpenFirst(r, path, isDeltaDoor);
            // Entries naming this drawing's key are replaced by the caller's path, and
            // case-insensitive duplicates are dropped. A stored row may carry a differently cased
            // or differently spelled path to the same drawing.
            if (c.Paths != null) c.Paths = c.Paths.Select(p => FrontRows.KeyOf(p) == key ? path : p).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            c.AsOf = rec.At;
            if (changed)
            {
                c.NotCheckedSince = When(rec.At, now);
                c.SubLine = "Not checked since " + c.NotCheckedSince + " — its file changed on disk since; Read All Drawings Again reads it";
            }
            else
            {
                string age = HealthPlan.AgeWords(rec.At, now);
                // Only the "From its last save" wording is swapped. An age text without that
                // phrase shows unchanged for read-sourced records.
                c.SubLine = rec.Source == ReadSource ? age.Replace("From its last save", "From its last read") : age;
            }
            return c;
        }

        /// <summary>A closed drawing's row: its doors open the drawing first, and their words say so.</summary>
        public static Problem OpenFirst(Problem r, string path, Func<string, bool> isDeltaDoor)
        {
            Problem c = r.Copy();
            c.Path = path;
            Func<string, bool> open = isDeltaDoor ?? (d => false);
            // A door that is empty, that the caller says works without opening, or that is already
            // wrapped stays as it is. A stored row that passes through twice is therefore not
            // wrapped twice.
            Func<string, string> opens = d => string.IsNullOrEmpty(d) || open(d) || d.StartsWith("dopenthen:", StringComparison.Ordinal) ? d : "dopenthen:" + path + "|" + d;
            // Words are computed from the original door before the door is rewritten. Reversing
            // the order would test open() against the wrapped "dopenthen:" door.
            Func<string, string, string> words = (w, d) => string.IsNullOrEmpty(w) || string.IsNullOrEmpty(d) || open(d) ? w : HealthPlan.OpenWord(w);
            c.Go = words(c.Go, c.Door); c.Door = opens(c.Door);
            c.Fix = words(c.Fix, c.FixDoor); c.FixWord = words(c.FixWord, c.FixDoor); c.FixDoor = opens(c.FixDoor);
            c.Fix2Word = words(c.Fix2Word, c.Fix2Door); c.Fix2Door = opens(c.Fix2Door);
            if (c.Lines != null)
                foreach (var l in c.Lines)
                {
                    if (l == null) continue;
                    l.Word = words(l.Word, l.Door); l.Door = opens(l.Door);
                    l.Word2 = words(l.Word2, l.Door2); l.Door2 = opens(l.Door2);
                    l.Word3 = words(l.Word3, l.Door3); l.Door3 = opens(l.Door3);
                }
            return c;
        }

        /// <summary>The time when a drawing was read — today as a clock time, another day as its date.</summary>
        public static string When(DateTime at, DateTime now)
        {
            // A record never given a time, such as one whose stored time failed to parse, reads as
            // "its last save".
            if (at == default(DateTime)) return "its last save";
            // The comparison is by calendar date of both values, so at and now must be in the same
            // kind (both UTC or both local) for "today" to hold.
            return at.Date == now.Date ? at.ToString("HH:mm", CultureInfo.InvariantCulture) : at.ToString("d MMM HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One row for each closed drawing whose record lists checks that could not run without the drawing open,
        /// while its file still matches its record.
        /// </summary>
        public static List<Problem> CannotRows(string pid, IEnumerable<string> closed, DateTime now)
        {
            var output = new List<Problem>();
            if (string.IsNullOrEmpty(pid) || closed == null) return output;
            var records = Records(pid);
            foreach (string path in closed)
            {
                string key = FrontRows.KeyOf(path); Record r;
                lock (_gate) { if (key.Length == 0 || !records.TryGetValue(key, out r)) continue; }
                // Only records whose file still matches are shown. After a change, the waiting
                // checks are unknown until the next read.
                if (r.Cannot == null || r.Cannot.Count == 0 || Judge(r, StatNow(path, false)) != State.Fresh) continue;
                string name = Path.GetFileNameWithoutExtension(path); int n = r.Cannot.Count;
                output.Add(new Problem { Producer = Producer, Key = "closedrows:cannot:" + key, Path = path,
                    Sev = Severity.Know, Rank = 98, Icon = "·", Locates = Locates.File, NoLeave = true, AsOf = r.At,
                    Text = OpenOnlyLine,
                    Tip = n.ToString() + (n == 1 ? " check waits" : " checks wait") + " until " + name + " is opened; the rest are from its last read",
                    SubLine = "Read from its file " + When(r.At, now) + "; the other checks' rows are from that read" });
            }
            return output;
        }

        public const string OpenOnlyLine = "Some checks run only when the drawing is open";
        public const string StoppingLine = "Stopping after this drawing — every drawing read so far is kept";
        public const string CancelTip = "Esc too — stops after the drawing being read; every drawing read so far is kept";

        public const string Producer = "closedrows";
        public const string SaveSource = "save";
        public const string ReadSource = "read";

        /// <summary>
        /// The paths a bulk read must read: every drawing listed, unless its file and record already agree,
        /// minus every open drawing and any name seen twice. `every` reads them all.
        /// </summary>
        public static List<string> ToRead(string pid, IEnumerable<string> listed, ICollection<string> openKeys, bool every)
        {
            var output = new List<string>();
            if (string.IsNullOrEmpty(pid) || listed == null) return output;
            var records = Records(pid);
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in listed)
            {
                string key = FrontRows.KeyOf(path);
                // Duplicates are dropped by key before the open-drawing test, so the first
                // spelling of a drawing decides, even when it is open.
                if (key.Length == 0 || !taken.Add(key)) continue;
                if (openKeys != null && openKeys.Contains(key)) continue;
                // A fresh stat is used so a drawing saved moments ago is compared by its new
                // stamp.
                FileStamp file = StatNow(path, true);
                if (file == null) continue;
                Record r; lock (_gate) records.TryGetValue(key, out r);
                // For example, with a record holding size 1200 and the file now at size 1250, the
                // path is read. With an equal size and mtime, it is read only when every is true.
                if (every || r == null || !file.Same(r)) output.Add(path);
            }
            return output;
        }

        /// <summary>The progress line for a bulk read: how many of how many, which drawing, the rows so far.</summary>
        public static string ReadLine(int reading, int total, string file, int rows)
        {
            total = Math.Max(0, total);
            // A reading of zero or less is the opening line before any drawing. For example,
            // ReadLine(0, 1, …) gives "Reading 1 closed drawing…".
            if (reading <= 0) return "Reading " + total + " closed drawing" + (total == 1 ? "" : "s") + "…";
            string name = string.IsNullOrEmpty(file) ? "" : Path.GetFileNameWithoutExtension(file);
            // For example, ReadLine(3, 10, @"C:\p\Plan.dwg", 1) gives "Reading 3 of 10 · Plan · 1
            // row so far". A reading above the total is shown as the total.
            return "Reading " + Math.Min(reading, total) + " of " + total + (name.Length > 0 ? " · " + name : "")
                + " · " + Math.Max(0, rows) + (rows == 1 ? " row" : " rows") + " so far";
        }

        /// <summary>Merge one drawing's read into its record: the rows that hold, the checks that could not run.</summary>
        public static Record Merge(Record old, string key, FileStamp file, ReadResult read, DateTime now)
        {
            var rec = new Record { Key = key, Mtime = file.Mtime, Size = file.Size, At = now, Source = ReadSource };
            // Rows named by the read always replace the old ones. Checks the read could not run
            // keep their old rows only when the old record describes this same file. Otherwise
            // they are listed as waiting for the drawing to open.
            foreach (var kv in read.Rows) rec.Rows[kv.Key] = Own(kv.Value, key);
            bool same = old != null && file.Same(old);
            foreach (string check in read.Cannot)
            {
                // A check that both gave rows and could not run counts as read. It is not listed
                // under Cannot.
                if (rec.Rows.ContainsKey(check)) continue;
                List<Problem> kept;
                if (same && old.Rows.TryGetValue(check, out kept)) { rec.Rows[check] = kept; continue; }
                if (!rec.Cannot.Contains(check)) rec.Cannot.Add(check);
            }
            return rec;
        }

        /// <summary>What one drawing's read returned: its rows by check, and the checks whose open-only half could not run.</summary>
        public sealed class ReadResult
        {
            public Dictionary<string, List<Problem>> Rows = new Dictionary<string, List<Problem>>(StringComparer.Ordinal);
            public List<string> Cannot = new List<string>();
            public string Error;
        }

        /// <summary>
        /// A bulk read of closed drawings: <see cref="Step"/> reads exactly one drawing per call and files what it
        /// read, unless the file changed while it was read.
        /// </summary>
        public sealed class ReadRun
        {
            private readonly string _pid;
            private readonly List<string> _todo;
            private readonly Func<string, ReadResult> _judge;
            private int _next;
            private bool _cancel;
            public int Read, Failed, Rows;
            public readonly List<string> Notes = new List<string>();
            public ReadRun(string pid, IEnumerable<string> paths, Func<string, ReadResult> judge)
            {
                _pid = pid ?? "";
                _todo = paths == null ? new List<string>() : new List<string>(paths);
                _judge = judge;
            }
            public int Total { get { return _todo.Count; } }
            public int Done { get { return _next; } }
            public bool Cancelled { get { return _cancel; } }
            public bool Finished { get { return _cancel || _next >= _todo.Count; } }
            public void Cancel() { _cancel = true; }
            public string NextPath { get { return Finished ? null : _todo[_next]; } }
            public bool Step(DateTime now)
            {
                if (Finished || _judge == null) return false;
                // The index advances before any work, so a read that throws is counted as failed
                // and is not retried by the next Step.
                string path = _todo[_next++];
                string key = FrontRows.KeyOf(path);
                try
                {
                    // The file is stamped before and after the read. A size or mtime difference
                    // means the rows may mix two file states, so nothing is filed.
                    FileStamp before = StatNow(path, true);
                    if (before == null) { Failed++; Notes.Add(Path.GetFileName(path) + " — missing"); return !Finished; }
                    ReadResult read = _judge(path);
                    if (read == null || !string.IsNullOrEmpty(read.Error)) { Failed++; Notes.Add(Path.GetFileName(path) + " — " + (read == null ? "not read" : read.Error)); return !Finished; }
                    FileStamp after = StatNow(path, true);
                    if (!before.Same(after)) { Failed++; Notes.Add(Path.GetFileName(path) + " — it changed while it was read; read it again"); return !Finished; }
                    Record old; lock (_gate) ClosedRows.Records(_pid).TryGetValue(key, out old);
                    // The stamp filed is the after-read one, which equals the before-read one by
                    // now.
                    Record merged = Merge(old, key, after, read, now);
                    if (Put(_pid, merged))
                    {
                        // Counts only rows that name this drawing and could run, the same rows
                        // Merge files.
                        Read++; foreach (var kv in read.Rows) Rows += ClosedRows.Own(kv.Value, key).Count;
                    }
                    else Failed++;
                }
                catch (Exception ex) { Failed++; Notes.Add(Path.GetFileName(path) + " — " + ex.Message); Fault.Note("ClosedRows.ReadRun — " + path, ex); }
                // Returns whether another Step is due. Cancel takes effect at the next call, after
                // the current drawing is filed.
                return !Finished;
            }
        }

        // ---- the stored form ----
        public static string Pack(Dictionary<string, List<Problem>> rows)
        {
            var sb = new StringBuilder("{");
            bool firstCheck = true;
            if (rows != null)
                foreach (var kv in rows.OrderBy(k => k.Key, StringComparer.Ordinal))
                {
                    if (!firstCheck) sb.Append(',');
                    firstCheck = false;
                    Json.Str(sb, kv.Key); sb.Append(':');
                    Rows(sb, kv.Value);
                }
            return sb.Append('}').ToString();
        }
        private static string PackRows(List<Problem> rows)
        {
            var sb = new StringBuilder();
            Rows(sb, rows);
            return sb.ToString();
        }
        private static void Rows(StringBuilder sb, List<Problem> rows)
        {
            sb.Append('[');
            bool first = true;
            if (rows != null)
                foreach (var r in rows)
                {
                    if (r == null) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    Row(sb, r);
                }
            sb.Append(']');
        }
        private static Problem RowOf(Json.Node n)
        {
            if (n == null || n.Kind != Json.Kind.Obj) return null;
            var r = new Problem
            {
                Producer = Gs(n, "pr"), Key = Gs(n, "k"), Sev = (Severity)(int)Gn(n, "sev"), Rank = (int)Gn(n, "rank"), Icon = Gs(n, "ic"),
                Text = Gs(n, "t"), Tip = Gs(n, "tip"), Go = Gs(n, "go"), Door = Gs(n, "door"), Fix = Gs(n, "fix"),
                FixDoor = Gs(n, "fixd"), FixWord = Gs(n, "fixw"), NoteAct = Gb(n, "na"), Fix2Word = Gs(n, "f2w"),
                Fix2Tip = Gs(n, "f2t"), Fix2Door = Gs(n, "f2d"), ReLayWord = Gs(n, "rlw"), ReLayTip = Gs(n, "rlt"),
                Subject = Gs(n, "subj"), What = Gs(n, "what"), Locates = (Locates)(int)Gn(n, "loc"),
                Path = Gs(n, "path"), Paths = Gl(n, "paths"), BlocksIssue = Gb(n, "bi"), Family = Gs(n, "fam"), ItemId = Gs(n, "item"),
                VariantKey = Gs(n, "vk"), Kind = Gs(n, "kind"), ItemIds = Gl(n, "items"), Consequence = Gs(n, "cons"),
                DataOnly = Gb(n, "data"), Undone = Gs(n, "undone"), Times = (int)Gn(n, "times"), Sheet = Gs(n, "sheet"),
                SubLine = Gs(n, "sub"), NoLeave = Gb(n, "nl"), StandLines = Gb(n, "sl")
            };
            var det = n["det"];
            if (det != null && det.Kind == Json.Kind.Arr)
                r.Detail = (det.Items ?? new List<Json.Node>()).Select(a => (a.Items ?? new List<Json.Node>()).Select(x => x.AsString).ToArray()).ToList();
            var lines = n["lines"];
            if (lines != null && lines.Kind == Json.Kind.Arr)
            {
                r.Lines = new List<ProblemLine>();
                foreach (var l in lines.Items ?? new List<Json.Node>())
                    if (l != null && l.Kind == Json.Kind.Obj)
                        r.Lines.Add(new ProblemLine
                        {
                            Text = Gs(l, "t"), Detail = Gs(l, "det"), Word = Gs(l, "w"), Door = Gs(l, "d"), Tip = Gs(l, "tip"),
                            Enabled = !Gb(l, "off"), Word2 = Gs(l, "w2"), Door2 = Gs(l, "d2"), Tip2 = Gs(l, "tip2"),
                            Word3 = Gs(l, "w3"), Door3 = Gs(l, "d3"), Tip3 = Gs(l, "tip3"), Disc = (int)Gn(l, "disc"),
                            DiscRed = Gb(l, "red"), Bold = Gs(l, "bold"), Path = Gs(l, "path"), Where = Gs(l, "where")
                        });
            }
            var parts = n["parts"];
            if (parts != null && parts.Kind == Json.Kind.Arr) r.Parts = RowsOf(parts);
            return r;
        }

        /// <summary>
        /// Null strings, zero numbers and false flags are left out. Reading them back yields null,
        /// 0 and false, so a round trip gives the same row.
        /// </summary>
        private static void S(StringBuilder sb, string k, string v) { if (v != null) { Json.Str(sb, k); sb.Append(':'); Json.Str(sb, v); sb.Append(','); } }
        private static void N(StringBuilder sb, string k, long v) { if (v != 0) { Json.Str(sb, k); sb.Append(':').Append(v.ToString(CultureInfo.InvariantCulture)).Append(','); } }
        private static void B(StringBuilder sb, string k, bool v) { if (v) { Json.Str(sb, k); sb.Append(":true,"); } }
        private static void L(StringBuilder sb, string k, IEnumerable<string> v)
        {
            if (v == null) return;
            Json.Str(sb, k); sb.Append(":[");
            bool first = true;
            foreach (var x in v) { if (!first) sb.Append(','); first = false; Json.Str(sb, x); }
            sb.Append("],");
        }
        /// <summary>
        /// Every field writer ends with a comma, so only the last one is trimmed. A row with no
        /// fields becomes "{}".
        /// </summary>
        private static void End(StringBuilder sb) { if (sb[sb.Length - 1] == ',') sb.Length--; sb.Append('}'); }
        private static void Row(StringBuilder sb, Problem r)
        {
            sb.Append('{');
            S(sb, "pr", r.Producer); S(sb, "k", r.Key); N(sb, "sev", (int)r.Sev); N(sb, "rank", r.Rank);
            S(sb, "ic", r.Icon); S(sb, "t", r.Text); S(sb, "tip", r.Tip);
            if (r.Detail != null)
            {
                Json.Str(sb, "det"); sb.Append(":[");
                bool first = true;
                foreach (var a in r.Detail)
                {
                    if (!first) sb.Append(','); first = false; sb.Append('[');
                    bool firstItem = true;
                    // A null inner detail array is written as [], and it reads back as an empty
                    // array, not null.
                    if (a != null) foreach (var x in a) { if (!firstItem) sb.Append(','); firstItem = false; Json.Str(sb, x); }
                    sb.Append(']');
                }
                sb.Append("],");
            }
            S(sb, "go", r.Go); S(sb, "door", r.Door); S(sb, "fix", r.Fix); S(sb, "fixd", r.FixDoor); S(sb, "fixw", r.FixWord);
            B(sb, "na", r.NoteAct); S(sb, "f2w", r.Fix2Word); S(sb, "f2t", r.Fix2Tip); S(sb, "f2d", r.Fix2Door);
            S(sb, "rlw", r.ReLayWord); S(sb, "rlt", r.ReLayTip); S(sb, "subj", r.Subject); S(sb, "what", r.What);
            N(sb, "loc", (int)r.Locates); S(sb, "path", r.Path); L(sb, "paths", r.Paths); B(sb, "bi", r.BlocksIssue);
            S(sb, "fam", r.Family); S(sb, "item", r.ItemId); S(sb, "vk", r.VariantKey); S(sb, "kind", r.Kind); L(sb, "items", r.ItemIds);
            S(sb, "cons", r.Consequence); B(sb, "data", r.DataOnly); S(sb, "undone", r.Undone); N(sb, "times", r.Times);
            S(sb, "sheet", r.Sheet); S(sb, "sub", r.SubLine); B(sb, "nl", r.NoLeave); B(sb, "sl", r.StandLines);
            if (r.Lines != null)
            {
                Json.Str(sb, "lines"); sb.Append(":[");
                bool first = true;
                foreach (var l in r.Lines)
                {
                    if (l == null) continue;
                    if (!first) sb.Append(','); first = false; sb.Append('{');
                    S(sb, "t", l.Text); S(sb, "det", l.Detail); S(sb, "w", l.Word); S(sb, "d", l.Door); S(sb, "tip", l.Tip);
                    // Enabled is stored inverted, so the common enabled line writes nothing and an
                    // absent key reads back as enabled.
                    B(sb, "off", !l.Enabled); S(sb, "w2", l.Word2); S(sb, "d2", l.Door2); S(sb, "tip2", l.Tip2);
                    S(sb, "w3", l.Word3); S(sb, "d3", l.Door3); S(sb, "tip3", l.Tip3); N(sb, "disc", l.Disc); B(sb, "red", l.DiscRed);
                    S(sb, "bold", l.Bold); S(sb, "path", l.Path); S(sb, "where", l.Where);
                    End(sb);
                }
                sb.Append("],");
            }
            // Parts are nested rows packed by the same writer, and RowOf reads them back through
            // RowsOf.
            if (r.Parts != null) { Json.Str(sb, "parts"); sb.Append(':'); Rows(sb, r.Parts); sb.Append(','); }
            End(sb);
        }

        public static Dictionary<string, List<Problem>> Unpack(string text)
        {
            var output = new Dictionary<string, List<Problem>>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(text)) return output;
            Json.Node n;
            // Unparseable text gives no rows rather than an error, so one damaged record does not
            // stop the catalogue from loading.
            try { n = Json.Parse(text); } catch { return output; }
            if (n == null || n.Kind != Json.Kind.Obj || n.Props == null) return output;
            foreach (var kv in n.Props) output[kv.Key] = RowsOf(kv.Value);
            return output;
        }
        private static List<Problem> RowsOf(Json.Node a)
        {
            var output = new List<Problem>();
            if (a == null || a.Kind != Json.Kind.Arr || a.Items == null) return output;
            foreach (var n in a.Items) { var r = RowOf(n); if (r != null) output.Add(r); }
            return output;
        }
        private static string Gs(Json.Node n, string k) { var v = n[k]; return v == null ? null : v.AsString; }
        /// <summary>
        /// Only a JSON boolean true counts. A string "true" or the number 1 reads as false.
        /// </summary>
        private static bool Gb(Json.Node n, string k) { var v = n[k]; return v != null && v.Kind == Json.Kind.Bool && v.Text == "true"; }
        private static long Gn(Json.Node n, string k) { var v = n[k]; return v == null ? 0 : v.AsLong; }
        private static List<string> Gl(Json.Node n, string k) { var v = n[k]; return v == null || v.Kind != Json.Kind.Arr ? null : (v.Items ?? new List<Json.Node>()).Select(x => x.AsString).ToList(); }
    }
}
