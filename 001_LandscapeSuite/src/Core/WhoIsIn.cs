using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// WHO IS IN THIS DWG — says whether a drawing is held, by whom and since when, and which of
    /// the seats we can read.
    ///
    /// Reads are side-effect free and never raise: a thrown exception on these paths would take
    /// the host down. The .dwl2 is read with a shared read (SeatFilesIo.ReadShared).
    /// </summary>
    public static class WhoIsIn
    {
        /// <summary>What was said last time, per drawing — so the same silence is not turned
        /// into the same sentence again.</summary>
        static readonly Dictionary<string, bool> _last =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The editor has a document that would hold this path — set by the wiring,
        /// defaulted to false.</summary>
        public static Func<string, bool> OpenHere = _ => false;

        /// <summary>...and the SAME document has it read-write.</summary>
        public static Func<string, bool> HoldsHere = _ => false;

        /// <summary>Who has a drawing open.</summary>
        public sealed class Fact
        {
            public bool Lock;          // a .dwl2 exists
            public bool Held;          // somebody HOLDS it (its byte-range lock is taken)
            public string Login = "";  // first line of the .dwl2, trimmed "" when unreadable
            public string Machine = "";// second line
            public string Name = "";   // the People book name, else the login
            public bool You;           // that seat is US and THIS document holds it
            public bool Reading;       // ANOTHER seat has it, and THIS document is open
            public DateTime? Since;    // the .dwl2 file time, local
            public bool Crash => Lock && !Held;
        }

        /// <summary>One of the seats we can read — People.ReadAll's row, kept small.</summary>
        public sealed class Row
        {
            public string SeatId = "";
            public string Name = "";
            public bool You;
            public bool Away;
            public bool Holds;          // the seat on the job claim — sorted to the top
            public string Doing = "";   // holds MK-21 · reads · away
            public string Where = "";   // in 12122 MP
            public string Build = "";   // 1181
            public bool OlderBuild;     // a build older than another seat's — said as a FACT
            public string When = "";    // since 09:14 · last seen 12:00 · never seen · you

            public override string ToString()
            {
                return Name + " · " + Doing + (Where.Length > 0 ? " · " + Where : "") + " · " + Build
                    + (When.Length > 0 ? " · " + When : "");
            }
        }

        /// <summary>Read who holds <paramref name="dwgPath"/>. A thrown probe means we cannot
        /// say — the caller keeps the NAMELESS line, never a guessed name.</summary>
        public static Fact Read(string dwgPath, List<People.Person> people)
        {
            // An empty path returns a Fact with Lock false, which Words turns into null, so
            // nothing is said.
            var f = new Fact();
            if (string.IsNullOrEmpty(dwgPath)) return f;

            string lock2;
            try
            {
                // Any throw from the probe returns the blank Fact rather than a name; only a clean
                // null means there is no .dwl2.
                lock2 = SafeDwg.LockFileOnDisk(dwgPath);
                if (lock2 == null) return NoDwl(dwgPath, people, f);   // no .dwl2 — we cannot read who
            }
            catch { return f; }                      // unknown stays unknown, never a guess

            f.Lock = true;
            // A failed lock probe counts as held, so the sentence names the .dwl2's holder and
            // never reports a crash that may not have happened.
            try { f.Held = SafeDwg.HeldElsewhere(dwgPath); }
            catch { f.Held = true; }              // cannot probe the lock — treat as held

            // A .dwl2 whose lock is free while the drawing file itself is held is stale, so its
            // names are not used; the holder comes from the seat files on a fresh Fact.
            if (!f.Held && DwgHeld(dwgPath)) return Unnamed(dwgPath, people, new Fact());

            try { f.Since = File.GetLastWriteTimeUtc(lock2).ToLocalTime(); } catch { f.Since = null; }

            var text = SeatFilesIo.ReadShared(lock2) ?? "";
            var lines = new List<string>();
            // Blank or control-only lines are dropped before counting, so login and machine are
            // the first two lines with printable text.
            foreach (var raw in text.Split('\n'))
            {
                var pln = Printable(raw);
                if (pln.Length > 0) lines.Add(pln);
                if (lines.Count >= 3) break;
            }
            if (lines.Count > 0) f.Login = lines[0];
            if (lines.Count > 1) f.Machine = lines[1];

            // The login and machine matching ours is not enough; this document must also hold the
            // drawing read-write, or another session of ours would read as "open by you".
            f.You = string.Equals(f.Login, People.Login, StringComparison.OrdinalIgnoreCase)
                 && string.Equals(f.Machine, People.Machine, StringComparison.OrdinalIgnoreCase)
                 && Ask(HoldsHere, dwgPath);
            // The name falls back to the People book, then the raw login, then "someone", so it is
            // never empty.
            f.Name = People.NameFor(people, f.Login, f.Machine) ?? (f.Login.Length > 0 ? f.Login : "someone");
            // reading: held, not by us, and this document is open in this editor
            f.Reading = f.Held && !f.You && Ask(OpenHere, dwgPath);
            // Marks this drawing as having had someone in it, which keeps the next silent read in
            // NoDwl from being skipped as an exit burst.
            Remember(dwgPath, true);
            return f;
        }

        /// <summary>No .dwl2 — but a seat can still be IN the drawing. When the drawing file
        /// itself is held, the seat files name who has it.</summary>
        static Fact NoDwl(string dwgPath, List<People.Person> people, Fact f)
        {
            SeatLines(dwgPath, people, out var inIt, out var other);
            var here = Ask(OpenHere, dwgPath);
            var holds = Ask(HoldsHere, dwgPath);
            var seen = Last(dwgPath);
            // Silence heard once before with nothing since is answered with the blank Fact, which
            // stops one close from being announced again and again.
            if (seen == false && inIt == null && other == null && !here && !holds) return f;  // exit burst
            // Recording false here is what lets the silence check above short-circuit on the next
            // call.
            if (!DwgHeld(dwgPath)) { Remember(dwgPath, false); return f; }                    // closed
            return Held(dwgPath, f, inIt, other, here, holds);
        }

        /// <summary>The .dwl2 is there but its lock is not held, while the drawing file itself
        /// is — name the holder from the seat files.</summary>
        static Fact Unnamed(string dwgPath, List<People.Person> people, Fact f)
        {
            SeatLines(dwgPath, people, out var inIt, out var other);
            return Held(dwgPath, f, inIt, other, Ask(OpenHere, dwgPath), Ask(HoldsHere, dwgPath));
        }

        /// <summary>The open seats whose drawing has this file name — "inIt" the first of mine,
        /// "other" the first peer seat.</summary>
        static void SeatLines(string dwgPath, List<People.Person> people, out People.Person inIt, out People.Person other)
        {
            inIt = null;
            other = null;
            if (people == null) return;
            foreach (var p in people)
            {
                if (p.Away || string.IsNullOrEmpty(p.Dwg)) continue;
                bool same;
                // Only file names are compared, so seats on the same name in different folders
                // count as the same drawing; a bad path counts as no match.
                try { same = string.Equals(Path.GetFileName(p.Dwg), Path.GetFileName(dwgPath), StringComparison.OrdinalIgnoreCase); }
                catch { same = false; }
                if (!same) continue;
                // The first matching seat in each group wins; later ones are ignored.
                if (p.Mine) inIt = inIt ?? p;
                else if (other == null) other = p;
            }
        }

        static Fact Held(string dwgPath, Fact f, People.Person inIt, People.Person other, bool here, bool holds)
        {
            Remember(dwgPath, true);
            f.Lock = true;
            f.Held = true;
            // Our own hold takes precedence over any peer seat, and the time comes only from our
            // seat's entry.
            if (holds) { f.You = true; f.Name = People.FullName; if (inIt != null) f.Since = inIt.DwgSince; return f; }
            if (other != null && other.Unsure) other = null;   // an unsure seat is not named
            if (other != null)
            {
                f.Name = string.IsNullOrEmpty(other.Name) ? other.Login : other.Name;
                f.Login = other.Login;
                f.Machine = other.Machine;
                f.Since = other.DwgSince;
            }
            else f.Name = "someone";
            f.Reading = here;
            return f;
        }

        /// <summary>Per-drawing memory: the same silence heard twice with nothing changed between
        /// is not re-worded.</summary>
        static string Key(string dwgPath) { try { return Path.GetFullPath(dwgPath); } catch { return dwgPath ?? ""; } }

        static bool? Last(string dwgPath) { lock (_last) { if (_last.TryGetValue(Key(dwgPath), out var v)) return v; return null; } }

        static void Remember(string dwgPath, bool someone) { lock (_last) _last[Key(dwgPath)] = someone; }

        public static void Forget() { lock (_last) _last.Clear(); }

        /// <summary>
        /// Wiring hooks may be null or throw, and both count as false so a read never raises.
        /// </summary>
        static bool Ask(Func<string, bool> q, string dwgPath)
        {
            try { return q != null && q(dwgPath); } catch { return false; }
        }

        /// <summary>Is the drawing file itself held — a shared read open fails with IOException
        /// while another handle keeps it. Any other failure counts as not held.</summary>
        static bool DwgHeld(string dwgPath)
        {
            try
            {
                if (!File.Exists(dwgPath)) return false;
                // Opening with FileShare.Read fails when another handle has write access, and that
                // IOException is the only sign of a hold.
                using (new FileStream(dwgPath, FileMode.Open, FileAccess.Read, FileShare.Read)) { }
                return false;
            }
            catch (IOException) { return true; }
            catch { return false; }
        }

        static string Printable(string s)
        {
            var sb = new StringBuilder();
            var raw = s ?? "";
            for (int i = 0; i < raw.Length; i++)
            {
                var c = raw[i];
                // Control characters and '|' are dropped, so a damaged .dwl2 cannot inject line
                // breaks or separators into the sentence.
                if (c >= 32 && c != '|') sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        static string Time(DateTime? t)
        {
            if (!t.HasValue) return "";
            var dt = t.Value;
            // Today shows only the time, e.g. "09:14"; other days add the date, e.g. "3 Mar
            // 09:14".
            return dt.Date == SeatClock.Now.Date
                ? dt.ToString("HH:mm", CultureInfo.InvariantCulture)
                : dt.ToString("d MMM HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>The lock-state sentence: open by you, left open by a crash, or who has it
        /// (and whether you are reading). Null when there is no lock.</summary>
        public static string Words(Fact f)
        {
            if (f == null || !f.Lock) return null;
            if (f.You) return "open by you";
            var when = Time(f.Since);
            // A crash is a .dwl2 with no lock held on it; the first name alone is used, e.g. "Left
            // open by Ann's crash at 09:14 · nobody has it".
            if (f.Crash)
                return "Left open by " + First(f.Name) + "'s crash" + (when.Length > 0 ? " at " + when : "") + " · nobody has it";
            return OpenBy(f.Name, f.Since) + (f.Reading ? " · you are reading" : "");
        }

        /// <summary>One sentence for the desk strip and the CLAIM view: "Open by … · since 09:14".
        /// Null/empty name falls to "Someone"; a missing time simply drops the "since" part.
        /// <see cref="Words"/> is the lock-state logic ON TOP of this.</summary>
        public static string OpenBy(string name, DateTime? since)
        {
            var who = (name ?? "").Trim();
            var when = Time(since);
            return "Open by " + (who.Length > 0 ? who : "Someone") + (when.Length > 0 ? " · since " + when : "");
        }

        /// <summary>Who is HOLDING a drawing — by the lock file's names when it can be read,
        /// otherwise by <paramref name="readHolder"/> ("login · machine"); the lock file's time
        /// is the since. Null when reading fails.</summary>
        public static string Holder(string dwgPath, string readHolder,
            System.Collections.Generic.List<People.Person> people, out DateTime? since)
        {
            since = null;
            try
            {
                if (SafeDwg.LockFileNames(dwgPath, out var login, out var machine))
                {
                    try
                    {
                        var lockFile = SafeDwg.LockFileOnDisk(dwgPath);
                        if (lockFile != null)
                        {
                            var at = File.GetLastWriteTimeUtc(lockFile);
                            since = at.ToLocalTime();
                        }
                    }
                    catch { since = null; }
                }
                else
                {
                    // The fallback expects "login · machine"; a string without the separator
                    // becomes the login with an empty machine.
                    var parts = (readHolder ?? "").Split(new[] { " · " }, StringSplitOptions.None);
                    login   = parts[0].Trim();
                    machine = parts.Length > 1 ? parts[1].Trim() : "";
                }
                return People.NameFor(people, login, machine);
            }
            catch { since = null; return null; }
        }

        /// <summary>One line for a drawing opened read-only while another holds it, or null
        /// when nobody else holds it.</summary>
        public static string OpenedLine(string drawingName, Fact f)
        {
            if (f == null || !f.Held || f.You) return null;
            var when = Time(f.Since);
            return drawingName + ": " + f.Name + " has it"
                + (when.Length > 0 ? " since " + when : "")
                + " (you opened it read-only).";
        }

        /// <summary>First name of a seat, or "someone".</summary>
        static string First(string name)
        {
            var n = People.Short(name);
            return n.Length > 0 ? n : "someone";
        }

        /// <summary>Everyone the job file can name, holder first, away last.</summary>
        public static List<Row> OnNow(string jobFile, string jobCode)
        {
            var rows = new List<Row>();
            if (string.IsNullOrEmpty(jobFile)) return rows;
            var people = People.ReadAll(jobFile);
            var claim = JobSeats.ReadClaim(jobFile);
            var holderId = claim != null ? claim.SeatId : null;
            // the LATEST build among the seats that are not away
            var latest = "";
            // Away seats are ignored, so an old build on a departed seat never marks anyone else
            // as older; "" is the starting floor.
            foreach (var q in people) if (!q.Away && BuildMark.Newer(q.Build, latest)) latest = q.Build;
            foreach (var p in people)
            {
                var r = new Row
                {
                    SeatId = p.SeatId,
                    Name = string.IsNullOrEmpty(p.Name) ? p.Login : p.Name,
                    You = p.Mine,
                    Away = p.Away,
                };
                // An away seat never holds, even when the claim names it.
                r.Holds = !p.Away && string.Equals(p.SeatId, holderId, StringComparison.Ordinal);
                r.Doing = p.Away ? "away" : r.Holds ? "holds " + (jobCode ?? "the project") : "reads";
                if (!p.Away && !string.IsNullOrEmpty(p.Dwg))
                    r.Where = "in " + Path.GetFileNameWithoutExtension(p.Dwg);
                r.Build = People.BuildWords(p.Build);
                r.OlderBuild = !string.IsNullOrEmpty(latest) && BuildMark.Newer(latest, p.Build);
                if (r.OlderBuild) r.Build += " · older";   // a fact, never grammar ("1181 · older")
                // Away rows show when they were last seen, our row shows "you", and a live peer
                // shows a time only while in a drawing.
                if (p.Away) r.When = p.Beat.HasValue ? "last seen " + LastSeen(p.Beat.Value) : "never seen";
                else if (p.Mine) r.When = "you";
                else if (p.DwgSince.HasValue && !string.IsNullOrEmpty(p.Dwg))
                    r.When = "since " + Time(p.DwgSince);
                rows.Add(r);
            }
            // holder first, then live, then away — a stable spine, never the order written
            rows.Sort((a, b) =>
            {
                // Rank 0 is the holder, 1 live, 2 away, with ties by name case-insensitively, so
                // the list order does not depend on the job file's order.
                int ra = a.Holds ? 0 : a.Away ? 2 : 1, rb = b.Holds ? 0 : b.Away ? 2 : 1;
                return ra != rb ? ra.CompareTo(rb) : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            return rows;
        }

        static string LastSeen(DateTime t)
        {
            var now = SeatClock.Now;
            if (t.Date == now.Date) return t.ToString("HH:mm", CultureInfo.InvariantCulture);
            // Under a week shows the weekday, e.g. "Tue"; older shows the date, e.g. "3 Mar".
            return (now.Date - t.Date).TotalDays < 7
                ? t.ToString("ddd", CultureInfo.InvariantCulture)
                : t.ToString("d MMM", CultureInfo.InvariantCulture);
        }
    }
}
