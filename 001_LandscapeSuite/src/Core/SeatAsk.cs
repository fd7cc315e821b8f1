/*
 * Keeps a file-based exchange of asks and answers between seats, in an "asks" folder beside a
 * project's seat folder. Each ask is a small key=value file named thing+seat.ask; each answer is
 * thing+asker.answer, so the file name carries the asking seat, not the one that answered.
 * WriteAsk and WriteAnswer build those files from this seat's id, name and clock. Asks and Answers
 * read them back through Split, Lines and Local. AnswerTo and TidyAnswers pair an answer with its
 * ask by thing, asker and the ask's own UTC stamp, and a static set records which project files
 * this PC has written beside.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace LandscapeSuite.Core
{
    public static class SeatAsk
    {
        public const string Folder = "asks";
        public const string Job = "job";
        public const string Later = "later";
        public const string NotNow = "notnow";

        /// <summary>
        /// The result holds a '+' of its own, which is why Split looks for the last '+' in a name.
        /// </summary>
        public static string Drawing(string drawingId) { return "dwg+" + drawingId; }

        /// <summary>The project files this PC has written asks or answers beside.</summary>
        private static readonly System.Collections.Generic.HashSet<string> _beside = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns null when JobSeats gives no seat folder, and every path helper below passes that
        /// null on.
        /// </summary>
        public static string DirOf(string jobFile)
        {
            string dir = JobSeats.DirOf(jobFile);
            return dir == null ? null : Path.Combine(dir, Folder);
        }

        public static string AskFile(string jobFile, string what, string seat)
        {
            string dir = DirOf(jobFile);
            return dir == null ? null : Path.Combine(dir, what + "+" + seat + ".ask");
        }

        /// <summary>
        /// Keyed by the asker, so answers from different seats to the same ask all use this one
        /// path.
        /// </summary>
        public static string AnswerFile(string jobFile, string what, string asker)
        {
            string dir = DirOf(jobFile);
            return dir == null ? null : Path.Combine(dir, what + "+" + asker + ".answer");
        }

        /// <summary>A file name into the thing it is about and the seat it is from.</summary>
        public static bool Split(string fileName, out string what, out string seat)
        {
            // Worked example: "dwg+A12+PC7.ask" splits at the last '+' into what "dwg+A12" and
            // seat "PC7". A name with no '+', or with '+' first or last, returns false with both
            // outputs null.
            what = seat = null;
            string name = Path.GetFileNameWithoutExtension(fileName ?? "");
            int plus = name.LastIndexOf('+');
            if (plus <= 0 || plus >= name.Length - 1) return false;
            what = name.Substring(0, plus);
            seat = name.Substring(plus + 1);
            return true;
        }

        /// <summary>
        /// Splits at the first '=', so a value may hold '=' of its own. Lines with no '=', or with
        /// '=' first, are skipped, and a repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, string> Lines(string text)
        {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                int eq = line.IndexOf('=');
                if (eq > 0) d[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            return d;
        }

        /// <summary>
        /// RoundtripKind keeps the "o" stamps written below as UTC before they are turned into
        /// local time. An empty or unparsable stamp gives null.
        /// </summary>
        private static DateTime? Local(string utc)
        {
            DateTime t;
            return !string.IsNullOrEmpty(utc)
                && DateTime.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t)
                ? (DateTime?)t.ToLocalTime() : null;
        }

        /// <summary>
        /// A missing key reads as "", so the fields of Ask and Answer are never null when filled
        /// from a file.
        /// </summary>
        private static string V(Dictionary<string, string> d, string k)
        { string v; return d.TryGetValue(k, out v) ? v : ""; }

        private static string[] Files(string jobFile, string pattern)
        {
            string dir = DirOf(jobFile);
            // A missing folder gives an empty list. A listing failure is noted and also gives an
            // empty list, so callers treat it as there being no asks.
            try { return dir == null || !Directory.Exists(dir) ? new string[0] : Directory.GetFiles(dir, pattern); }
            catch (Exception ex) { Fault.Note("SeatAsk — the asks beside the project file were not listed", ex); return new string[0]; }
        }

        public sealed class Ask
        {
            public string What = "", SeatId = "", Name = "", Label = "", File = "";
            public string Dwg = "", Title = "", Holder = "";
            public string Utc = "";
            public DateTime? When;
            /// <summary>
            /// Includes the ask's stamp, so the same seat asking again for the same thing makes a
            /// new key.
            /// </summary>
            public string Key { get { return What + "|" + SeatId + "|" + Utc; } }
        }

        public sealed class Answer
        {
            public string What = "", Asker = "", File = "";
            public string Word = "", AskUtc = "", By = "", ByName = "", Utc = "";
            public int Minutes;
            public DateTime? When, Until;
            public bool IsLater { get { return Word == Later; } }
            public bool IsNotNow { get { return Word == NotNow; } }
            public string Key { get { return What + "|" + Asker + "|" + AskUtc + "|" + Word + "|" + Utc; } }
        }

        /// <summary>
        /// A null what lists asks for every thing. Files that cannot be read are skipped.
        /// </summary>
        public static List<Ask> Asks(string jobFile, string what)
        {
            var list = new List<Ask>();
            foreach (string file in Files(jobFile, "*.ask"))
            {
                string w, s;
                if (!Split(file, out w, out s)) continue;
                if (what != null && !string.Equals(w, what, StringComparison.Ordinal)) continue;
                string text = SeatFilesIo.ReadShared(file);
                if (text == null) continue;
                var d = Lines(text);
                var a = new Ask
                {
                    What = w, File = file, SeatId = V(d, "seat"),
                    Name = V(d, "name"), Label = V(d, "label"), Utc = V(d, "utc"),
                    Dwg = V(d, "dwg"), Title = V(d, "title"), Holder = V(d, "holder"),
                };
                a.When = Local(a.Utc);
                // The seat written inside the file wins; the seat from the file name is only a
                // fallback.
                if (string.IsNullOrEmpty(a.SeatId)) a.SeatId = s;
                list.Add(a);
            }
            // Oldest first. Nullable.Compare puts asks with no readable stamp ahead of all others,
            // and ties fall back to seat id in ordinal order.
            list.Sort(delegate(Ask x, Ask y)
            {
                int c = Nullable.Compare(x.When, y.When);
                return c != 0 ? c : string.CompareOrdinal(x.SeatId, y.SeatId);
            });
            return list;
        }

        public static List<Answer> Answers(string jobFile, string what)
        {
            var list = new List<Answer>();
            foreach (string file in Files(jobFile, "*.answer"))
            {
                string w, s;
                if (!Split(file, out w, out s)) continue;
                if (what != null && !string.Equals(w, what, StringComparison.Ordinal)) continue;
                string text = SeatFilesIo.ReadShared(file);
                if (text == null) continue;
                var d = Lines(text);
                // A missing or non-numeric minutes value leaves n at 0.
                int n; int.TryParse(V(d, "minutes"), NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
                var a = new Answer
                {
                    What = w, Asker = s, File = file, Word = V(d, "answer"),
                    Minutes = n, AskUtc = V(d, "ask"), By = V(d, "by"), ByName = V(d, "name"),
                    Utc = V(d, "utc"),
                };
                a.When = Local(a.Utc);
                a.Until = Local(V(d, "until"));
                // Only "later" and "notnow" answers are returned, so a file with any other word is
                // invisible to every method that goes through Answers.
                if (a.IsLater || a.IsNotNow) list.Add(a);
            }
            return list;
        }

        /// <summary>
        /// Returns the first answer whose thing, asker and ask stamp all match. An answer to an
        /// earlier ask by the same seat does not count once that seat has asked again with a new
        /// stamp.
        /// </summary>
        public static Answer AnswerTo(IEnumerable<Answer> answers, Ask a)
        {
            if (answers == null || a == null) return null;
            foreach (var x in answers)
                if (x != null && string.Equals(x.What, a.What, StringComparison.Ordinal)
                    && string.Equals(x.Asker, a.SeatId, StringComparison.Ordinal)
                    && string.Equals(x.AskUtc, a.Utc, StringComparison.Ordinal)) return x;
            return null;
        }

        public static bool WriteAsk(string jobFile, string what, out string file)
        { return WriteAsk(jobFile, what, null, out file); }

        /// <summary>One ask; extra key values beside it (encoded by the caller).</summary>
        public static bool WriteAsk(string jobFile, string what, IDictionary<string, string> extra, out string file)
        {
            // The file is named from this seat's id, so a seat can only write its own ask for a
            // thing.
            file = AskFile(jobFile, what, Seat.Id);
            if (file == null || JobSeats.EnsureDir(jobFile) == null) return false;
            string text = "seat=" + Seat.Id + "\r\n"
                        + "name=" + Clean(People.FullName) + "\r\n"
                        + "label=" + Clean(Seat.Label) + "\r\n"
                        + "what=" + what + "\r\n"
                        + "utc=" + SeatClock.UtcNow.ToString("o", CultureInfo.InvariantCulture) + "\r\n";
            // Keys that are empty or contain '=' are dropped, because Lines would split them at
            // the wrong place. Values go through Clean so that one value cannot become extra
            // lines.
            if (extra != null)
                foreach (var e in extra)
                    if (!string.IsNullOrEmpty(e.Key) && e.Key.IndexOf('=') < 0)
                        text += e.Key + "=" + Clean(e.Value) + "\r\n";
            // Recorded before the write, so the project file is remembered even when CreateNew
            // returns false.
            Beside(jobFile);
            return SeatFilesIo.CreateNew(file, text);
        }

        /// <summary>Remembers a project file this PC has written beside.</summary>
        private static void Beside(string jobFile)
        { if (!string.IsNullOrEmpty(jobFile)) lock (_beside) _beside.Add(jobFile); }
        public static void Remember(string jobFile) { Beside(jobFile); }
        /// <summary>
        /// Returns a copy taken under the lock, so a caller can loop over it while others keep
        /// adding.
        /// </summary>
        public static List<string> WroteBeside() { lock (_beside) return new List<string>(_beside); }

        public static bool WriteAnswer(string jobFile, Ask a, string word, int minutes)
        {
            // Only the two exact words are accepted; anything else writes nothing and returns
            // false.
            if (a == null || (word != Later && word != NotNow)) return false;
            string file = AnswerFile(jobFile, a.What, a.SeatId);
            if (file == null || JobSeats.EnsureDir(jobFile) == null) return false;
            var now = SeatClock.UtcNow;
            // For a later answer of 15 minutes given at 10:00Z, the file says minutes=15 and
            // until=10:15Z. A not-now answer writes minutes=0 and no until line. The ask= line
            // copies the ask's stamp, which is what ties this answer to that one ask.
            string text = "by=" + Seat.Id + "\r\n"
                        + "name=" + Clean(People.FullName) + "\r\n"
                        + "answer=" + word + "\r\n"
                        + "minutes=" + (word == Later ? minutes : 0).ToString(CultureInfo.InvariantCulture) + "\r\n"
                        + "ask=" + a.Utc + "\r\n"
                        + "utc=" + now.ToString("o", CultureInfo.InvariantCulture) + "\r\n"
                        + (word == Later ? "until=" + now.AddMinutes(minutes).ToString("o", CultureInfo.InvariantCulture) + "\r\n" : "");
            // Errors are swallowed here; EnsureDir has already made the folder, and any remaining
            // problem shows up as WriteWhole's result.
            try { Directory.CreateDirectory(Path.GetDirectoryName(file)); } catch { }
            Beside(jobFile);
            return SeatFilesIo.WriteWhole(file, text);
        }

        /// <summary>
        /// Turns CR and LF into spaces, so a name or value always stays on its own key=value line.
        /// </summary>
        private static string Clean(string s)
        { return (s ?? "").Replace('\r', ' ').Replace('\n', ' '); }

        /// <summary>This seat taking its own ask back.</summary>
        public static bool DeleteAsk(string jobFile, string what)
        {
            string file = AskFile(jobFile, what, Seat.Id);
            // Returns false both when there is no ask to take back and when deleting fails; the
            // failure is also noted.
            try { if (file == null || !File.Exists(file)) return false; File.Delete(file); return true; }
            catch (Exception ex) { Fault.Note("SeatAsk — this seat's ask was not taken back", ex); return false; }
        }

        /// <summary>Takes back the asks this seat holds that match.</summary>
        public static int DeleteAsks(string jobFile, Func<string, bool> which)
        {
            int n = 0;
            foreach (string file in Files(jobFile, "*.ask"))
            {
                string w, seat;
                // The seat is taken from the file name, not the contents. A null filter takes back
                // every ask of this seat, and the count is of files actually deleted.
                if (!Split(file, out w, out seat)
                    || !string.Equals(seat, Seat.Id, StringComparison.Ordinal)) continue;
                if (which != null && !which(w)) continue;
                try { if (File.Exists(file)) { File.Delete(file); n++; } }
                catch (Exception ex) { Fault.Note("SeatAsk — an ask of this seat was not taken back", ex); }
            }
            return n;
        }

        /// <summary>Lets go of the answers this seat itself left that match.</summary>
        public static int LeaveAnswers(string jobFile, Func<Answer, bool> which)
        {
            int n = 0;
            foreach (var a in Answers(jobFile, null))
            {
                // Matches on the by= line, which names the seat that answered, not the asker in
                // the file name.
                if (!string.Equals(a.By, Seat.Id, StringComparison.Ordinal)) continue;
                if (which != null && !which(a)) continue;
                try { if (File.Exists(a.File)) { File.Delete(a.File); n++; } }
                catch (Exception ex) { Fault.Note("SeatAsk — an answer of this seat was not let go", ex); }
            }
            return n;
        }

        /// <summary>This seat has its own ask on disk.</summary>
        public static bool Asked(string jobFile, string what)
        {
            string file = AskFile(jobFile, what, Seat.Id);
            // Any error in checking the file counts as not asked.
            try { return file != null && File.Exists(file); } catch { return false; }
        }

        /// <summary>
        /// Tidies the answers this seat has left: every answer by this seat
        /// whose ask is still standing stays; any other is deleted. With
        /// <paramref name="all"/> set, every answer of its own goes.
        /// </summary>
        /// <param name="asks">The current asks of the project.</param>
        public static int TidyAnswers(string jobFile, IList<Ask> asks, bool all)
        {
            int n = 0;
            foreach (var a in Answers(jobFile, null))
            {
                if (!string.Equals(a.By, Seat.Id, StringComparison.Ordinal)) continue;
                bool keep = false;
                // When asks is null and all is false, nothing can match, so every later or not-now
                // answer by this seat is deleted. The pairing rule is the same three-field match
                // as AnswerTo.
                if (!all && asks != null)
                    foreach (var x in asks)
                        if (string.Equals(x.What, a.What, StringComparison.Ordinal)
                            && string.Equals(x.SeatId, a.Asker, StringComparison.Ordinal)
                            && string.Equals(x.Utc, a.AskUtc, StringComparison.Ordinal)) { keep = true; break; }
                if (keep) continue;
                try { if (File.Exists(a.File)) { File.Delete(a.File); n++; } }
                catch (Exception ex) { Fault.Note("SeatAsk — an answer of this seat was not tidied", ex); }
            }
            return n;
        }
    }
}
