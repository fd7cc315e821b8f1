using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// WHO IS WORKING IN THIS JOB — from more than one machine.
    ///
    /// Each person writes ONE small line beside the project file, named for their seat:
    ///     <folder>\people\&lt;seat id&gt;.txt
    /// That is their whole statement — their name, the drawing they are in, when they
    /// looked. They never write each other's file: one writer per file, so a shared
    /// drive with no lock manager can never lose anyone's word.
    ///
    /// A person is just a file that KEEPS CHANGING, and this machine's own clock is the
    /// judge: on each look, remember the time we saw the file change; if it changed a
    /// moment ago they were just here, if it never moves they read as away. Every person
    /// who quits writes one more line saying so, and that is the only way they are
    /// marked as left.
    /// </summary>
    public static class People
    {
        /// <summary>Subfolder of a job folder holding one line per seat.</summary>
        public const string Folder = "people";

        /// <summary>How often an open project restates its own line.</summary>
        public static readonly TimeSpan Beat = TimeSpan.FromMinutes(2);

        /// <summary>With no change to a person's line for this long they read as away.
        /// This is a remark, never a reason to leave anyone out: only a person's own
        /// `role=left` line marks them as left.</summary>
        public static readonly TimeSpan AwayAfter = TimeSpan.FromMinutes(4.5);

        /// <summary>How long a person must be gone before someone may take over the
        /// drawing they left claimed.</summary>
        public static readonly TimeSpan TakeOverAfter = TimeSpan.FromMinutes(15);

        // ---- watching ---------------------------------------------------------------

        /// <summary>When each one's line last changed, on this machine's monotonic
        /// clock, keyed by what is being kept (a person seat like "p|<seat>", or
        /// anything else the caller names with a prefix).</summary>
        private sealed class Seen
        {
            // The content we last saw and the time we first saw it. Time advances ONLY
            // when the content CHANGES, from OUR clock — never from the token's number.
            public string Token;
            public TimeSpan At;
            // Set once a change of content has been observed.
            public bool Changed;
        }
        private static readonly Dictionary<string, Seen> _seen =
            new Dictionary<string, Seen>(StringComparer.Ordinal);
        // Only ever interlocked.
        private static long _counter = (Guid.NewGuid().GetHashCode() & 0x3fffffff) + 1;
        // What we last wrote, so an identical line is not restated every sweep —
        // restating an unchanged line is not news.
        private static string _lastText;
        private static string _lastFile;
        private static DateTime _lastWrite = DateTime.MinValue;

        // Since when the job folder has been unreachable; quiet time stops counting there.
        private static TimeSpan? _downSince;

        internal static TimeSpan Watched(string key, string token, TimeSpan mono)
        {
            bool ignored;
            return Watched(key, token, mono, out ignored);
        }

        // The same, also saying whether the line has been seen to change since it was
        // first seen.
        internal static TimeSpan Watched(string key, string token, TimeSpan mono, out bool changed)
        {
            lock (_seen)
            {
                Seen s;
                if (!_seen.TryGetValue(key, out s))
                {
                    // First sight stamps "now", so a person first seen reads as quiet 0 and Unsure
                    // until the line moves.
                    s = new Seen { Token = token, At = mono };
                    _seen[key] = s;
                }
                else if (!string.Equals(s.Token, token, StringComparison.Ordinal))
                {
                    // Advance time ONLY when the content really changed, from our own
                    // clock.
                    s.Token = token;
                    // Restamped with our clock when the token differs, so a remote seat's clock
                    // skew never moves anyone's time.
                    s.At = mono;
                    s.Changed = true;
                }
                changed = s.Changed;
                var quiet = mono - s.At;
                // While the folder is down, the stretch since it went down is taken off, so
                // nobody's quiet time grows during an outage; it is floored at zero.
                if (_downSince.HasValue && _downSince.Value < mono) quiet -= mono - _downSince.Value;
                return quiet < TimeSpan.Zero ? TimeSpan.Zero : quiet;
            }
        }

        /// <summary>
        /// Whether the job folder is reachable from this seat. False means the drive is
        /// down, so quiet time is paused rather than counted against anyone.
        /// </summary>
        public static bool Reach(string jobFile)
        {
            if (string.IsNullOrEmpty(jobFile)) return false;
            bool up;
            try { var d = Path.GetDirectoryName(Path.GetFullPath(jobFile)); up = !string.IsNullOrEmpty(d) && Directory.Exists(d); }
            catch { up = false; }
            Paused(!up, SeatClock.Mono);
            return up;
        }

        /// <summary>
        /// While the job folder is unreachable the quiet time stops counting; when it is
        /// back, every seen time moves forward by the stretch it was down, so that
        /// stretch counts against nobody.
        /// </summary>
        internal static void Paused(bool down, TimeSpan mono)
        {
            lock (_seen)
            {
                if (down)
                {
                    // Only the first report of "down" is kept; repeated down reports must not move
                    // the start of the outage.
                    if (!_downSince.HasValue) _downSince = mono;
                }
                else if (_downSince.HasValue)
                {
                    var inter = mono - _downSince.Value;
                    // Shifting every At forward by the outage keeps quiet times as they were when
                    // it began. Example: down at 10:00, back at 10:06, a line last changed at 9:58
                    // now counts from 10:04.
                    if (inter > TimeSpan.Zero) foreach (var s in _seen.Values) s.At += inter;
                    _downSince = null;
                }
            }
        }

        internal static void ForgetWatching()
        {
            lock (_seen) { _seen.Clear(); _downSince = null; }
        }

        internal static long NextCount() { return Interlocked.Increment(ref _counter); }

        public static string FullName
        {
            get
            {
                // Cached for the life of the process after the first look; UseFullName replaces it
                // or clears it for another look.
                if (_full != null) return _full;
                // Three sources, best first: the display name, the local account's full
                // name, and only then the login.
                string name = null;
                try { name = DisplayName(); } catch { name = null; }
                if (string.IsNullOrWhiteSpace(name))
                    try { name = LocalFullName(); } catch { name = null; }
                if (string.IsNullOrWhiteSpace(name)) name = Login;
                _full = name.Trim();
                return _full;
            }
        }

        /// <summary>Given by what the host already knows of this seat, threaded in by the
        /// caller rather than read here, so People stays free of that layer.</summary>
        internal static void UseFullName(string name) { _full = string.IsNullOrWhiteSpace(name) ? null : name; }
        private static string _full;

        /// <summary>The part of the seat's label before '@', else the Windows user name.</summary>
        public static string Login
        {
            get
            {
                var l = Seat.Label ?? "";
                var at = l.IndexOf('@');
                // An "@" at position 0 gives no login part, so the Windows user name is used
                // instead.
                if (at > 0) return l.Substring(0, at);
                try { return Environment.UserName ?? "user"; } catch { return "user"; }
            }
        }
        public static string Machine
        {
            get
            {
                var l = Seat.Label ?? "";
                var at = l.IndexOf('@');
                // An "@" at either end of the label does not count as a machine part, and the
                // Windows machine name is used instead.
                if (at > 0 && at < l.Length - 1) return l.Substring(at + 1);
                try { return Environment.MachineName ?? "machine"; } catch { return "machine"; }
            }
        }

        [System.Runtime.InteropServices.DllImport("secur32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern bool GetUserNameEx(int format, System.Text.StringBuilder name, ref uint size);

        private static string DisplayName()
        {
            uint size = 256;
            var sb = new System.Text.StringBuilder((int)size);
            // 3 = NameDisplay — the "First Last" the directory holds for this account.
            if (!GetUserNameEx(3, sb, ref size)) return null;
            return sb.ToString();
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct UserInfo10
        {
            public string Name, Comment, UsrComment, FullName;
        }

        [System.Runtime.InteropServices.DllImport("netapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int NetUserGetInfo(string server, string user, int level, out IntPtr buf);

        [System.Runtime.InteropServices.DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buf);

        private static string LocalFullName()
        {
            IntPtr buf;
            string user;
            try { user = Environment.UserName; } catch { return null; }
            if (NetUserGetInfo(null, user, 10, out buf) != 0 || buf == IntPtr.Zero) return null;
            // The buffer returned by NetUserGetInfo is always freed, even if marshalling throws.
            try { return ((UserInfo10)System.Runtime.InteropServices.Marshal.PtrToStructure(buf, typeof(UserInfo10))).FullName; }
            finally { NetApiBufferFree(buf); }
        }

        /// <summary>The people folder beside a job file, or null if it has no home to live
        /// beside. This just names it.</summary>
        public static string DirOf(string jobFile)
        {
            var home = JobSeats.DirOf(jobFile);
            return home == null ? null : Path.Combine(home, Folder);
        }

        // ---- writing ---------------------------------------------------------------

        /// <summary>What this seat is doing right now. The caller supplies it; People
        /// only stamps and writes it, so it never has to know "the drawing".</summary>
        public sealed class Mine
        {
            public string Role = "reads";     // "reads" or "works"
            public string Dwg = "";           // the drawing file's name, no extension
            // When this seat's current drawing became its current drawing.
            public DateTime? DwgSince;
        }

        /// <summary>
        /// Write this seat's one line. Returns true when a new line was actually written.
        /// </summary>
        public static bool WriteMine(string jobFile, Mine m)
        {
            if (string.IsNullOrEmpty(jobFile) || m == null) return false;
            try { if (!File.Exists(jobFile)) return false; } catch { return false; }

            var text =
                "seat="    + Seat.Id + "\r\n" +
                "name="    + Clean(FullName) + "\r\n" +
                "login="   + Clean(Login) + "\r\n" +
                "machine=" + Clean(Machine) + "\r\n" +
                "label="   + Clean(Seat.Label) + "\r\n" +
                "build="   + Clean(BuildMark.This) + "\r\n" +
                "role="    + Clean(m.Role) + "\r\n" +
                "dwg="     + Clean(m.Dwg) + "\r\n" +
                "dwgsince=" + Stamp(m.DwgSince) + "\r\n";

            var now = SeatClock.UtcNow;
            // Unchanged and recent: leaving the line as it is tells everyone else we are
            // still here, and writes nothing.
            if (string.Equals(text, _lastText, StringComparison.Ordinal) &&
                string.Equals(jobFile, _lastFile, StringComparison.OrdinalIgnoreCase) &&
                now - _lastWrite < Beat - TimeSpan.FromSeconds(5))
                return false;

            // A seat that stands aside at this job writes nothing, not even its line.
            if (ProjectClaim.StandsAsideAt(jobFile)) return false;

            var dir = DirOf(jobFile);
            if (dir == null || JobSeats.EnsureDir(jobFile) == null) return false;
            try
            {
                Directory.CreateDirectory(dir);
                // The stamp goes on the line itself rather than relying on the file's own
                // timestamp.
                var line = text + "n=" + NextCount().ToString(CultureInfo.InvariantCulture)
                    + "\r\nbeat=" + now.ToString("o", CultureInfo.InvariantCulture) + "\r\n";
                if (!SeatFilesIo.WriteWhole(Path.Combine(dir, Seat.Id + ".txt"), line)) return false;
                // These are set only after a successful write, so a failed write is retried on the
                // next sweep.
                _lastText = text; _lastFile = jobFile; _lastWrite = now;
                return true;
            }
            catch (Exception ex) { Fault.Note("People.WriteMine — this seat's people line was not written beside the project file", ex); return false; }
        }

        /// <summary>Say that this seat has left the job. Writes nothing if this seat has
        /// no line in the job.</summary>
        public static void Leave(string jobFile)
        {
            if (string.IsNullOrEmpty(jobFile)) return;
            var dir = DirOf(jobFile);
            try { if (dir == null || !Directory.Exists(dir) || !File.Exists(Path.Combine(dir, Seat.Id + ".txt"))) return; }
            catch { return; }
            // Clearing the last text and time forces the "left" line out, even when an identical
            // line was written a moment ago.
            _lastText = null; _lastWrite = DateTime.MinValue;
            WriteMine(jobFile, new Mine { Role = "left" });
            // Forget which job this seat stood at.
            Forget();
        }

        /// <summary>The job this seat most recently wrote its line to, or null.</summary>
        public static string LastJob { get { return _lastFile; } }

        /// <summary>Forget where this seat stands, without writing anything.</summary>
        public static void Forget() { _lastText = null; _lastFile = null; _lastWrite = DateTime.MinValue; }

        /// <summary>Mark the job this seat was standing at as left — or do nothing, if
        /// this seat never stood at one.</summary>
        public static bool LeaveLast()
        {
            var j = _lastFile;
            if (string.IsNullOrEmpty(j)) return false;
            Leave(j);
            return true;
        }

        /// <summary>
        /// Mark this seat as left beside every given job where it has a line that is not
        /// already marked left. Returns how many were marked.
        /// </summary>
        public static int LeaveBeside(IEnumerable<string> jobs)
        {
            int was = 0;
            if (jobs == null) return 0;
            foreach (var j in jobs)
            {
                try
                {
                    var dir = DirOf(j);
                    if (dir == null || !Directory.Exists(dir)) continue;
                    var mine = SeatFilesIo.ReadShared(Path.Combine(dir, Seat.Id + ".txt"));
                    if (mine == null) continue;
                    // Newlines are wrapped around the text so "role=left" matches only as a whole
                    // line, whatever line endings were used.
                    if (("\n" + mine.Replace("\r", "") + "\n").Contains("\nrole=left\n")) continue;
                    Leave(j);
                    was++;
                }
                catch (Exception ex) { Fault.Note("People.LeaveBeside — this seat's people line was not marked left beside " + j, ex); }
            }
            return was;
        }

        // ---- reading ---------------------------------------------------------------

        public sealed class Person
        {
            public string SeatId = "";
            public string Name = "";
            public string Login = "";
            public string Machine = "";
            public string Label = "";
            public string Build = "";
            public string Role = "";
            public string Dwg = "";
            public DateTime? DwgSince;
            public DateTime? Beat;            // when their line was last known to have changed
            public TimeSpan Quiet;
            public bool Unsure;               // the line has not yet been seen to change
            public bool Away;                 // present, but the line has not moved for a while
            public bool Left;
            public string Token = "";

            /// <summary>Whether this entry is THIS seat.</summary>
            public bool Mine { get { return Seat.IsMe(SeatId); } }

            /// <summary>The shortest form that tells people apart — the first name, with
            /// the surname's initial when another person shares that first name.</summary>
            public string First { get { return Short(Name); } }
        }

        /// <summary>Everyone with a line beside this job, who is working and who has gone
        /// home. Also notes, in passing, when each one's line changed.
        /// TIMING IS DECIDED LOCALLY, never by a number read from the file: what is
        /// stamped is the time this machine FIRST saw the current content, on its own
        /// monotonic clock.
        /// </summary>
        public static List<Person> ReadAll(string jobFile)
        {
            var list = new List<Person>();
            var dir = DirOf(jobFile);
            if (dir == null) return list;
            // When the job folder is not reachable, this seat cannot tell "nobody here"
            // from "I cannot see them".
            if (!Reach(jobFile)) return list;
            string[] files;
            try { if (!Directory.Exists(dir)) return list; files = Directory.GetFiles(dir, "*.txt"); }
            catch (Exception ex) { Fault.Note("People.ReadAll — the people beside the project file were not listed", ex); return list; }

            var mono = SeatClock.Mono;
            var now = SeatClock.Now;
            foreach (var path in files)
            {
                var txt = SeatFilesIo.ReadShared(path);
                if (txt == null) continue;
                {
                    var p = new Person();
                    string n = null, beatRaw = null;
                    foreach (var raw in txt.Split('\n'))
                    {
                        var ln = raw.TrimEnd('\r');
                        var eq = ln.IndexOf('=');
                        if (eq <= 0) continue;
                        var k = ln.Substring(0, eq); var v = ln.Substring(eq + 1);
                        switch (k)
                        {
                            case "seat": p.SeatId = v; break;
                            case "name": p.Name = v; break;
                            case "login": p.Login = v; break;
                            case "machine": p.Machine = v; break;
                            case "label": p.Label = v; break;
                            case "build": p.Build = v; break;
                            case "role": p.Role = v; break;
                            case "dwg": p.Dwg = v; break;
                            case "dwgsince": p.DwgSince = ParseUtc(v); break;
                            case "n": n = v; break;
                            case "beat": beatRaw = v; break;
                        }
                    }
                    if (string.IsNullOrEmpty(p.SeatId)) continue;
                    // A line with no name falls back to the login, then to the label as said with
                    // no one looked up.
                    if (string.IsNullOrEmpty(p.Name)) p.Name = string.IsNullOrEmpty(p.Login) ? Say(p.Label, null) : p.Login;
                    p.Left = string.Equals(p.Role, "left", StringComparison.Ordinal);
                    // The token prefers the counter "n" over the beat text; "n" or "t" keeps the
                    // two kinds from ever comparing equal. With neither, the person is never timed
                    // and reads as away.
                    p.Token = !string.IsNullOrEmpty(n) ? "n" + n : (!string.IsNullOrEmpty(beatRaw) ? "t" + beatRaw : "");
                    if (p.Token.Length > 0)
                    {
                        bool seen;
                        // The "p|" prefix keeps person keys apart from other things kept in the
                        // same table.
                        p.Quiet = Watched("p|" + p.SeatId, p.Token, mono, out seen);
                        // Beat is derived from local quiet time, not from the beat text in the
                        // file.
                        p.Beat = now - p.Quiet;
                        p.Unsure = !seen;
                    }
                    // A line with no token has Quiet of zero, so it must be treated as away
                    // explicitly here.
                    p.Away = p.Left || p.Token.Length == 0 || p.Quiet > AwayAfter;
                    list.Add(p);
                }
            }
            // Most recently seen first; anyone we have never timed sorts last.
            list.Sort((a, b) => Nullable.Compare(b.Beat, a.Beat));
            return list;
        }

        /// <summary>The name to show for a login that may or may not have a line here.
        /// When several seats share that login, one line stands for them — the one whose
        /// machine matches, or failing that the first found.</summary>
        public static string NameFor(List<Person> people, string login, string machine)
        {
            if (string.IsNullOrWhiteSpace(login)) return null;
            Person any = null;
            if (people != null) foreach (var p in people)
            {
                if (!string.Equals(p.Login, login, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.IsNullOrEmpty(machine) && string.Equals(p.Machine, machine, StringComparison.OrdinalIgnoreCase)) { any = p; break; }
                if (any == null) any = p;
            }
            return any != null && !string.IsNullOrWhiteSpace(any.Name) ? any.Name : login;
        }

        /// <summary>One person's line by seat id, or null when this job has no line from
        /// that seat.</summary>
        public static Person Of(List<Person> people, string seatId)
        {
            if (people == null || string.IsNullOrEmpty(seatId)) return null;
            foreach (var p in people)
                if (string.Equals(p.SeatId, seatId, StringComparison.Ordinal)) return p;
            return null;
        }

        // ---- saying a name ----------------------------------------------------------

        /// <summary>A build mark in person words — "build 24 Jul" from "20260724-1342".
        /// "build unknown" for a mark that gives no date.</summary>
        public static string BuildWords(string mark)
        {
            DateTime day;
            if (!string.IsNullOrEmpty(mark) && mark.Length >= 8 &&
                DateTime.TryParseExact(mark.Substring(0, 8), "yyyyMMdd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
                    return "build " + day.ToString("d MMM", CultureInfo.InvariantCulture);
            return "build unknown";
        }

        /// <summary>The people used to say names, read at most once every five seconds.</summary>
        private static List<Person> _sayPeople;
        private static DateTime _sayRead = DateTime.MinValue;

        private static List<Person> PeopleForSay()
        {
            var now = DateTime.UtcNow;
            // Say and Short may be called many times per redraw; reading people at most every five
            // seconds keeps file reads down.
            if (_sayPeople != null && now - _sayRead < TimeSpan.FromSeconds(5)) return _sayPeople;
            List<Person> read = null;
            try { var f = SafeDwg.PeopleNow; read = f == null ? null : f(); }
            catch { read = null; }
            _sayPeople = read ?? new List<Person>();
            _sayRead = now;
            return _sayPeople;
        }

        /// <summary>How a name is said to someone reading it: the person's name from
        /// their line when one can be found, else the part before '@'.</summary>
        /// <param name="who">"Name · machine", "login@MACHINE", or a login.</param>
        public static string Say(string who) { return Say(who, PeopleForSay()); }

        /// <summary>The same, against a list of people the caller already holds.</summary>
        /// <param name="people">null is allowed and looks nobody up — the part before
        /// its '@' is said then.</param>
        /// <remarks>A label match wins; an exact login and machine match wins; with no
        /// machine given, the first seat of that login is accepted.</remarks>
        public static string Say(string who, IList<Person> people)
        {
            var w = (who ?? "").Trim();
            if (w.Length == 0) return "";
            // "Name · machine" is read as "Name@machine".
            var stop0 = w.IndexOf(" · ", StringComparison.Ordinal);
            if (stop0 > 0)
            {
                var parts = w.Split(new[] { " · " }, StringSplitOptions.RemoveEmptyEntries);
                // When the first part already holds "@", the machine after " · " is dropped.
                w = parts.Length > 1 && parts[0].IndexOf('@') < 0
                    ? parts[0].Trim() + "@" + parts[1].Trim()
                    : parts[0].Trim();
            }
            var at = w.IndexOf('@');
            var s = at > 0 ? w.Substring(0, at).Trim() : w;
            var mach = at > 0 && at < w.Length - 1 ? w.Substring(at + 1).Trim() : "";
            if (people != null)
            {
                Person any = null;
                foreach (var p in people)
                {
                    if (p == null || string.IsNullOrWhiteSpace(p.Name)) continue;
                    if (at > 0 && string.Equals(p.Label, w, StringComparison.OrdinalIgnoreCase)) return NameOnly(p.Name);
                    if (!string.Equals(p.Login, s, StringComparison.OrdinalIgnoreCase)) continue;
                    if (mach.Length > 0 && string.Equals(p.Machine, mach, StringComparison.OrdinalIgnoreCase)) return NameOnly(p.Name);
                    if (any == null) any = p;
                }
                if (any != null && mach.Length == 0) return NameOnly(any.Name);
            }
            // For a bare "@machine", s is empty and the text after '@' is said instead.
            return s.Length > 0 ? s : w.Substring(at + 1);
        }

        /// <summary>The part of a name before '@', or the whole name when it has none
        /// (or starts with one).</summary>
        private static string NameOnly(string n)
        {
            var s = (n ?? "").Trim();
            var at = s.IndexOf('@');
            return at > 0 ? s.Substring(0, at).Trim() : s;
        }

        /// <summary>The FIRST NAME, and the initial of the SURNAME only when someone else
        /// has that first name; the whole name when even the initial is shared.</summary>
        public static string Short(string who) { var ps = PeopleForSay(); return Short(Say(who, ps), Names(ps)); }
        public static string Short(string name, IEnumerable<string> others)
        {
            var s = Say(name, null);
            if (s.Length == 0) return "";
            var t = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var first = t[0];
            if (t.Length < 2) return first;      // no surname — nothing to abbreviate
            bool collides = false, sameInitial = false; var last = t[t.Length - 1]; var lastInit = last.Substring(0, 1);
            if (others != null) foreach (var o in others)
            {
                var os = Say(o, null);
                // The name itself, or an entry equal to it, is skipped, so a person never collides
                // with their own line.
                if (os.Length == 0 || string.Equals(os, s, StringComparison.OrdinalIgnoreCase)) continue;
                var ot = os.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (!string.Equals(ot[0], first, StringComparison.OrdinalIgnoreCase)) continue;
                collides = true;
                if (ot.Length > 1 && ot[ot.Length - 1].StartsWith(lastInit, StringComparison.OrdinalIgnoreCase)) sameInitial = true;
            }
            if (!collides) return first;
            // A one-letter surname gives nothing shorter, so the whole name is used.
            if (sameInitial || last.Length == 1) return s;
            return first + " " + lastInit.ToUpperInvariant() + ".";
        }

        /// <summary>Plain display names, one per person.</summary>
        private static List<string> Names(IEnumerable<Person> ps)
        {
            var o = new List<string>();
            if (ps != null) foreach (var p in ps) if (p != null && !string.IsNullOrWhiteSpace(p.Name)) o.Add(p.Name);
            return o;
        }

        private static string Stamp(DateTime? t)
        {
            return t.HasValue ? t.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) : "";
        }

        private static DateTime? ParseUtc(string s)
        {
            DateTime t;
            // RoundtripKind keeps the UTC mark written by Stamp, so ToLocalTime converts it
            // correctly.
            return !string.IsNullOrWhiteSpace(s) && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t)
                ? (DateTime?)t.ToLocalTime() : null;
        }

        /// <summary>
        /// Newlines inside a value would split it into extra key lines, so each is replaced with a
        /// space.
        /// </summary>
        private static string Clean(string s) { return (s ?? "").Replace('\r', ' ').Replace('\n', ' '); }
    }

    /// <summary>Shrinks site photos as they are copied in.</summary>
    public static class PhotoShrink
    {
        /// <summary>The long edge a site photo is kept to.</summary>
        public const int MaxEdge = 1280;

        /// <summary>JPEG quality used when a photo is re-encoded.</summary>
        public const int JpegQuality = 82;

        /// <summary>A picture no longer than MaxEdge and no bigger than this is stored
        /// exactly as it was taken.</summary>
        public const long TouchOver = 256000;

        public static bool IsPicture(string path)
        {
            var ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            return ext == ".jpg" || ext == ".jpeg" || ext == ".png";
        }

        /// <summary>The bytes that replace a picture's as it is copied in — the original
        /// bytes when the picture should not or could not be shrunk, or when shrinking
        /// would not make it smaller.</summary>
        public static byte[] Shrink(string path, byte[] bytes)
        {
            if (bytes == null || !IsPicture(path)) return bytes;
            try
            {
                BitmapFrame frame;
                using (var src = new System.IO.MemoryStream(bytes))
                    frame = BitmapDecoder.Create(src, BitmapCreateOptions.PreservePixelFormat,
                        BitmapCacheOption.OnLoad).Frames[0];
                var w = frame.PixelWidth; var h = frame.PixelHeight;
                var edge = Math.Max(w, h);
                // A small picture within the edge limit is left exactly as it came, with no
                // re-encode.
                if (edge <= MaxEdge && bytes.Length <= TouchOver) return bytes;

                BitmapSource shrunk = frame;
                if (edge > MaxEdge)
                {
                    // Scaling by k keeps the aspect ratio. Example: 4000×3000 gives k 0.32 and
                    // 1280×960.
                    var k = (double)MaxEdge / edge;
                    shrunk = new TransformedBitmap(frame, new ScaleTransform(k, k));
                }
                BitmapEncoder encoder;
                // Any extension other than .png, that is .jpg or .jpeg, is re-encoded as JPEG.
                if (!(Path.GetExtension(path) ?? "").Equals(".png", StringComparison.OrdinalIgnoreCase))
                    encoder = new JpegBitmapEncoder { QualityLevel = JpegQuality };
                else
                    encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(shrunk));
                using (var dst = new System.IO.MemoryStream())
                {
                    encoder.Save(dst);
                    var outBytes = dst.ToArray();
                    // A re-encode that comes out larger, as can happen with PNG, is dropped in
                    // favour of the original bytes.
                    return outBytes.Length < bytes.Length ? outBytes : bytes;
                }
            }
            catch (Exception ex)
            {
                Fault.Note("PhotoShrink — " + Path.GetFileName(path) + " went in as it came", ex);
                return bytes;
            }
        }
    }
}
