using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The seats' shared folder beside a project (job) file, and the two small files in it every
    /// seat reads: the claim (who holds the project) and the writing lease (who is writing the
    /// project file back this minute), with the log of take-overs. Everything is a plain text file
    /// written whole, so a seat reading the share sees the old text or the new, never half.
    /// </summary>
    public static class JobSeats
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        const string ClaimFile = "claim.txt";
        const string WritingFile = "writing.lease";
        const string TakeoversFile = "takeovers.txt";

        /// <summary>Who holds a project: the seat, its label, since when and its last beat (UTC,
        /// round-trip), and the beat counter.</summary>
        public sealed class Claim
        {
            public string SeatId;
            public string Label;
            public string SinceUtc;
            public string BeatUtc;
            public string N;
        }

        /// <summary>The seats' folder beside a project file ("&lt;file&gt;.seats"); null for no file.</summary>
        public static string DirOf(string jobFile)
        {
            if (string.IsNullOrWhiteSpace(jobFile)) return null;
            try
            {
                string full = Path.GetFullPath(jobFile);
                string dir = Path.GetDirectoryName(full);
                if (string.IsNullOrEmpty(dir)) return null;
                return Path.Combine(dir, Path.GetFileNameWithoutExtension(full) + ".seats");
            }
            catch { return null; }
        }

        /// <summary>The seats' folder, made where it is missing; null when it cannot be.</summary>
        public static string EnsureDir(string jobFile)
        {
            string d = DirOf(jobFile);
            if (d == null) return null;
            try { Directory.CreateDirectory(d); return d; }
            catch (Exception ex) { Fault.Note("JobSeats.EnsureDir — " + d, ex); return null; }
        }

        static string FileIn(string jobFile, string name)
        {
            string d = DirOf(jobFile);
            return d == null ? null : Path.Combine(d, name);
        }

        static Dictionary<string, string> Fields(string text)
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

        static string Clean(string s) { return (s ?? "").Replace("\r", " ").Replace("\n", " "); }

        static string Get(Dictionary<string, string> d, string k) { string v; return d.TryGetValue(k, out v) ? v : ""; }

        #region The claim

        static string Text(Claim c)
        {
            return "seat=" + Clean(c.SeatId) + "\r\nlabel=" + Clean(c.Label) + "\r\nsince=" + Clean(c.SinceUtc)
                + "\r\nbeat=" + Clean(c.BeatUtc) + "\r\nn=" + Clean(c.N) + "\r\n";
        }

        /// <summary>The project's claim; null where there is none (or it will not read).</summary>
        public static Claim ReadClaim(string jobFile)
        {
            string f = FileIn(jobFile, ClaimFile);
            if (f == null) return null;
            string text = SeatFilesIo.ReadShared(f);
            if (string.IsNullOrWhiteSpace(text)) return null;
            var d = Fields(text);
            var c = new Claim { SeatId = Get(d, "seat"), Label = Get(d, "label"), SinceUtc = Get(d, "since"), BeatUtc = Get(d, "beat"), N = Get(d, "n") };
            return string.IsNullOrEmpty(c.SeatId) ? null : c;
        }

        /// <summary>Writes the claim over whatever is there.</summary>
        public static bool WriteClaim(string jobFile, Claim c)
        {
            if (c == null || EnsureDir(jobFile) == null) return false;
            return SeatFilesIo.WriteWhole(FileIn(jobFile, ClaimFile), Text(c));
        }

        /// <summary>Writes the claim only where nobody has one: false when another seat's is there.</summary>
        public static bool TryCreateClaim(string jobFile, Claim c)
        {
            if (c == null || EnsureDir(jobFile) == null) return false;
            string f = FileIn(jobFile, ClaimFile);
            if (SeatFilesIo.CreateNew(f, Text(c))) return true;
            // A file left empty or unreadable is nobody's claim, and is taken over whole.
            if (ReadClaim(jobFile) == null) return SeatFilesIo.WriteWhole(f, Text(c));
            return false;
        }

        /// <summary>Removes the claim when it is this seat's.</summary>
        public static bool DeleteClaimIfMine(string jobFile, string seatId)
        {
            var c = ReadClaim(jobFile);
            if (c == null || string.IsNullOrEmpty(seatId) || !string.Equals(c.SeatId, seatId, StringComparison.Ordinal)) return false;
            try { File.Delete(FileIn(jobFile, ClaimFile)); return true; }
            catch (Exception ex) { Fault.Note("JobSeats.DeleteClaimIfMine", ex); return false; }
        }

        #endregion

        #region The writing lease

        /// <summary>Takes the lease to write the project file for a while; false when another seat
        /// holds a live one (writing names it, busy is set).</summary>
        public static bool TryTakeWriting(string jobFile, string seatId, string label, TimeSpan lease, out string writing, out bool busy)
        {
            writing = null; busy = false;
            if (string.IsNullOrEmpty(seatId) || EnsureDir(jobFile) == null) return false;
            string f = FileIn(jobFile, WritingFile);
            DateTime now = SeatClock.UtcNow;
            string text = "seat=" + Clean(seatId) + "\r\nlabel=" + Clean(label) + "\r\nuntil="
                + (now + lease).ToString("o", Inv) + "\r\n";
            if (SeatFilesIo.CreateNew(f, text)) return true;
            var d = Fields(SeatFilesIo.ReadShared(f));
            string holder = Get(d, "seat");
            DateTime until;
            bool live = DateTime.TryParse(Get(d, "until"), Inv, DateTimeStyles.RoundtripKind, out until) && until.ToUniversalTime() > now;
            if (holder.Length > 0 && !string.Equals(holder, seatId, StringComparison.Ordinal) && live)
            {
                busy = true;
                writing = Get(d, "label").Length > 0 ? Get(d, "label") : "another seat";
                return false;
            }
            // Ours already, or one that ran out: renewed.
            return SeatFilesIo.WriteWhole(f, text);
        }

        public static bool TryTakeWriting(string jobFile, string seatId, string label, TimeSpan lease, out string busyWho)
        {
            bool busy;
            bool ok = TryTakeWriting(jobFile, seatId, label, lease, out busyWho, out busy);
            if (!ok && busyWho == null) busyWho = "another seat";
            return ok;
        }

        /// <summary>Gives the lease back when it is this seat's.</summary>
        public static void ReleaseWriting(string jobFile, string seatId)
        {
            string f = FileIn(jobFile, WritingFile);
            if (f == null || string.IsNullOrEmpty(seatId)) return;
            var d = Fields(SeatFilesIo.ReadShared(f));
            if (!string.Equals(Get(d, "seat"), seatId, StringComparison.Ordinal)) return;
            try { File.Delete(f); } catch (Exception ex) { Fault.Note("JobSeats.ReleaseWriting", ex); }
        }

        #endregion

        #region Lines files

        public static bool Has(string jobFile, string name)
        {
            string f = FileIn(jobFile, name);
            try { return f != null && File.Exists(f); } catch { return false; }
        }

        public static List<string> ReadLines(string jobFile, string name)
        {
            string f = FileIn(jobFile, name);
            string text = f == null ? null : SeatFilesIo.ReadShared(f);
            return (text ?? "").Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();
        }

        public static bool WriteLines(string jobFile, string name, IEnumerable<string> lines)
        {
            if (EnsureDir(jobFile) == null) return false;
            var sb = new StringBuilder();
            foreach (var l in lines ?? Enumerable.Empty<string>()) sb.Append(Clean(l)).Append("\r\n");
            return SeatFilesIo.WriteWhole(FileIn(jobFile, name), sb.ToString());
        }

        /// <summary>Adds a take-over line: when (UTC), from whom, by whom.</summary>
        public static bool AddTakeover(string jobFile, string from, string by)
        {
            var lines = ReadLines(jobFile, TakeoversFile);
            lines.Add(SeatClock.UtcNow.ToString("o", Inv) + "|" + (from ?? "").Replace("|", "/") + "|" + (by ?? "").Replace("|", "/"));
            return WriteLines(jobFile, TakeoversFile, lines);
        }

        #endregion
    }
}
