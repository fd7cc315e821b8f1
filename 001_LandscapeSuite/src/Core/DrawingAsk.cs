using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Who has a drawing, and what to do about it. Another seat may hold a drawing open to write;
    /// this seat can ask the holder for it, and the holder answers Save and Close It, later or
    /// Not Now.
    /// <para>The asks and the answers are files beside the project file (<see cref="SeatAsk"/>),
    /// named by the drawing's id. <see cref="Look"/> reads them on each circuit of the watch.</para>
    /// <para>A holder is a <b>seat</b>: see <see cref="Holder.Key"/>. A drawing answers to its
    /// listed id and to its legacy file-name id (see <see cref="WhatOf"/>/<see cref="WhatsOf"/>).</para>
    /// <para><see cref="ReadingOf"/> answers "for a drawing: held, by whom, asked, answered", and
    /// <see cref="Now"/> does so for the drawing that is open. <see cref="CardWords"/> /
    /// <see cref="PaneWords"/> are the card and the pane's status line built from that one reading.</para>
    /// <para>Switched off, <see cref="AskFor"/>/<see cref="Answer"/> say "needs Many Seats".</para>
    /// </summary>
    public static class DrawingAsk
    {
        /// <summary>The prefix of a drawing's ask subject.</summary>
        public const string Prefix = "dwg+";

        /// <summary>The words the note and the menu rows carry.</summary>
        public const string SaveAndCloseWord = "Save and Close It";
        public const string ReopenWord = "Reopen to Write";
        public const string OpenItWord = "Open It";
        public const string AskedWord = "Asked ✓";

        /// <summary>How long a freed drawing waits for an older ask from another seat before this
        /// seat's ask is told it is free.</summary>
        public static readonly TimeSpan NextAskerWaits = TimeSpan.FromMinutes(2);

        /// <summary>How a path becomes the drawing database's stable id: the open project's
        /// <c>drawings</c> row. Null when the database is not ready, there is no project, or no row.</summary>
        public static Func<string, string> ListedId = p => { try { return Db.IsReady ? Db.GetCurrentProject() is Project q ? Db.DrawingIdOf(q.Id, p) : null : null; } catch { return null; } };

        /// <summary>The drawings this seat holds open to write. Wired at startup; empty until then.</summary>
        public static Func<IEnumerable<string>> HeldHere = () => new string[0];

        /// <summary>
        /// Keys of asks this seat answered Not Now.
        /// </summary>
        private static readonly HashSet<string> _notNowGiven = new HashSet<string>(StringComparer.Ordinal);
        private static readonly object _gate = new object();
        /// <summary>
        /// Project and ask keys already raised as new.
        /// </summary>
        private static readonly HashSet<string> _said = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> _reminded = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Per project, the other seats' asks seen on the last circuit.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, SeatAsk.Ask>> _seenHeld = new Dictionary<string, Dictionary<string, SeatAsk.Ask>>(StringComparer.Ordinal);
        private static readonly HashSet<string> _toldAnswers = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Per ask of mine: when its drawing was first seen free.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _freeSince = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// Asks of mine that wait behind an older ask.
        /// </summary>
        private static readonly HashSet<string> _freeOlder = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> _holderSeen = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> _holderName = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Per ask: the holder-and-away-start already told.
        /// </summary>
        private static readonly Dictionary<string, string> _awaySaid = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Per subject: the last Not Now this seat received.
        /// </summary>
        private static readonly Dictionary<string, SeatAsk.Answer> _notNow = new Dictionary<string, SeatAsk.Answer>(StringComparer.Ordinal);

        /// <summary>
        /// The drawing's id: the listed one when the project has a row for it, else the legacy
        /// file-name id.
        /// </summary>
        public static string IdOf(string dwgPath)
        {
            if (string.IsNullOrWhiteSpace(dwgPath)) return null;
            string id = null;
            // ListedId may be replaced or may throw. Any failure, or an id that Clean rejects,
            // falls back to the legacy id.
            try { id = ListedId != null ? DrawingId.Clean(ListedId(dwgPath)) : null; } catch { id = null; }
            return id ?? LegacyIdOf(dwgPath);
        }

        /// <summary>The legacy id: the first eight bytes of the SHA-256 of the lower-cased file name, in hex.</summary>
        public static string LegacyIdOf(string dwgPath)
        {
            string name;
            try { name = Path.GetFileName((dwgPath ?? "").Trim()); }
            catch { name = dwgPath ?? ""; }
            // A path with no file name has no legacy id, and WhatsOf then carries only the listed
            // one.
            if (string.IsNullOrEmpty(name)) return null;

            using (var sha = SHA256.Create())
            {
                // Lower-casing first makes file names that differ only in case share an id. Eight
                // bytes give 16 hex characters.
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(name.ToLowerInvariant()));
                var sb = new StringBuilder(16);
                for (int i = 0; i < 8; i++)
                    sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>The ask subject for the drawing's id (see <see cref="IdOf"/>).</summary>
        public static string WhatOf(string dwgPath)
        {
            var id = IdOf(dwgPath);
            if (id != null)
                return SeatAsk.Drawing(id);
            return null;
        }

        /// <summary>
        /// The subjects an ask about this drawing may carry: its own id first, then the legacy
        /// file-name id when that differs.
        /// </summary>
        public static List<string> WhatsOf(string dwgPath)
        {
            var a = new List<string>();
            var w = WhatOf(dwgPath);
            if (w != null)
                a.Add(w);
            var legacy = LegacyIdOf(dwgPath);
            if (legacy != null)
            {
                var l = SeatAsk.Drawing(legacy);
                // When the listed id equals the legacy id, the subject appears once.
                if (!a.Contains(l))
                    a.Add(l);
            }
            return a;
        }

        /// <summary>Whether an ask subject names a drawing.</summary>
        public static bool IsDrawing(string what)
        {
            return what != null && what.StartsWith(Prefix, StringComparison.Ordinal);
        }

        public static string NameOf(string dwgPath)
        {
            try
            {
                var n = Path.GetFileNameWithoutExtension(dwgPath ?? "");
                return string.IsNullOrEmpty(n) ? "the drawing" : n;
            }
            catch { return "the drawing"; }
        }

        /// <summary>What a card calls a drawing: its title, or the file-name form.</summary>
        public static string ShortOf(string dwgPath)
        {
            try
            {
                var s = DrawingsList.SplitName(dwgPath ?? "")[0];
                if (!string.IsNullOrEmpty(s)) return s;
            }
            catch { }
            return NameOf(dwgPath);
        }

        private static string Hm(DateTime? t) { return t.HasValue ? t.Value.ToString("HH:mm", CultureInfo.InvariantCulture) : ""; }

        // ----------------------------------------------------- the holder and the ask

        /// <summary>The pen that holds a drawing: a person on a seat, or, with <see cref="SeatId"/>
        /// empty, a holder the seat could not match to a person.</summary>
        public sealed class Holder
        {
            public bool Held;
            public bool You;
            public bool Crash;
            public bool OpenHere;
            public string Name = "", First = "";
            public string SeatId;
            public DateTime? Since;

            /// <summary>Since when the holder's seat says it is away.</summary>
            public DateTime? AwaySince;
            public bool Away { get { return AwaySince.HasValue; } }

            /// <summary>This pen's identity for noticing a handover: the seat id, else the name.</summary>
            public string Key { get { return string.IsNullOrEmpty(SeatId) ? "name:" + Name : SeatId; } }
        }

        /// <summary>The Holder of <paramref name="dwgPath"/>, matched against <paramref name="people"/>
        /// when they are given.</summary>
        public static Holder HolderOf(string dwgPath, List<People.Person> people)
        {
            var h = new Holder();
            if (string.IsNullOrEmpty(dwgPath)) return h;

            var f = WhoIsIn.Read(dwgPath, people);
            h.Held = f.Held;
            h.You = f.You;
            h.Crash = f.Crash;
            h.Since = f.Since;
            h.Name = string.IsNullOrEmpty(f.Name) ? "someone" : f.Name;
            h.First = JobAskDoor.ShortOf(h.Name, people);
            // OpenHere may be unset or throw. Either reads as not open here.
            try { h.OpenHere = WhoIsIn.OpenHere != null && WhoIsIn.OpenHere(dwgPath); } catch { h.OpenHere = false; }

            if (people != null && (h.Held || h.Crash))
            {
                People.Person pen = null;
                // The pen is found by login, and also by machine when the holder record names one.
                // Among several matches the lowest Rank wins.
                if (!string.IsNullOrEmpty(f.Login))
                    foreach (var q in people)
                        if (string.Equals(q.Login, f.Login, StringComparison.OrdinalIgnoreCase)
                            && (string.IsNullOrEmpty(f.Machine)
                                || string.Equals(q.Machine, f.Machine, StringComparison.OrdinalIgnoreCase))
                            && (pen == null || Rank(q) < Rank(pen)))
                            pen = q;
                // A person the seat list is unsure of is not taken as the pen unless away or this
                // seat. The holder is then keyed by name.
                if (pen != null && pen.Unsure && !pen.Away && !pen.Mine)
                    pen = null;
                if (pen != null)
                {
                    h.SeatId = pen.SeatId;
                    // Away is set only for a held drawing on another seat. A crashed holder is
                    // never away.
                    if (h.Held && pen.Away && !pen.Mine)
                        h.AwaySince = pen.Beat;
                }
            }
            return h;
        }

        /// <summary>How near the top of the matching people a pen sits: this seat's own first, then a
        /// sure one, then an unsure one, and an away pen last.</summary>
        private static int Rank(People.Person p)
        {
            // Example ranks: this seat -1, sure 0, unsure 1, away 2.
            return p.Mine ? -1 : p.Away ? 2 : p.Unsure ? 1 : 0;
        }

        /// <summary>
        /// Ask the Holder of <paramref name="dwgPath"/> to close it. Returns the words to show.
        /// </summary>
        public static string AskFor(string pid, string dwgPath, out bool done)
        {
            done = false;
            if (!ManySeats.On) return "Ask for the drawing needs Settings ▸ The Program ▸ Many Seats on this PC.";
            if (string.IsNullOrEmpty(pid)) return "no project is open.";
            if (string.IsNullOrEmpty(dwgPath)) return "no drawing to ask for: save it first, or pick one in Drawings.";
            string file;
            try { file = Db.ProjectFileOf(pid); } catch { file = null; }
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return "the project file is not where it was.";

            var name = ShortOf(dwgPath);
            if (!File.Exists(dwgPath))
                return name + " is not where it was.";

            var who = HolderOf(dwgPath, People.ReadAll(file));
            if (who.You) return "you have " + name + " open to write already.";
            if (!who.Held) return "nobody has " + name + " now: open it to write.";

            var dwgWhat = WhatOf(dwgPath);
            var body = new Dictionary<string, string> { { "dwg", DrawingPath.Normalize(dwgPath) ?? dwgPath }, { "title", NameOf(dwgPath) }, { "holder", who.Name } };
            string note;
            // A failed write that still leaves an existing note file means this seat's ask is
            // already out. Any other failure is reported as unwritten.
            if (!SeatAsk.WriteAsk(file, dwgWhat, body, out note))
                return note != null && File.Exists(note)
                    ? "you asked " + who.First + " for " + name + " already; the note is on their screen."
                    : "the ask could not be written beside the project file.";

            // A new ask replaces any remembered Not Now for this subject, so the card shows the
            // ask instead.
            lock (_gate) _notNow.Remove(dwgWhat);
            done = true;
            return "asked " + who.Name + " for " + NameOf(dwgPath) + ". " + who.First
                + " sees AutoCAD's note within about 10 s and answers Save and Close It, In 10 Minutes or Not Now; meanwhile you read it.";
        }

        /// <summary>
        /// Take back your ask: delete your ask file for this drawing under each of its ids.
        /// </summary>
        public static string TakeBack(string pid, string dwgPath)
        {
            if (!ManySeats.On) return "Take Back My Ask needs Settings ▸ The Program ▸ Many Seats on this PC.";
            string file;
            try { file = Db.ProjectFileOf(pid); } catch { file = null; }
            if (string.IsNullOrEmpty(file)) return "no project is open.";

            var name = ShortOf(dwgPath);
            bool any = false;
            foreach (var what in WhatsOf(dwgPath))
                any |= SeatAsk.DeleteAsk(file, what);
            return any ? "your ask for " + name + " is taken back." : "you have no ask for " + name + " to take back.";
        }

        /// <summary>
        /// Leaving the project with asks still out: take all drawing asks back.
        /// </summary>
        public static int WithdrawAll(string jobFile)
        {
            if (string.IsNullOrEmpty(jobFile)) return 0;
            return SeatAsk.DeleteAsks(jobFile, IsDrawing);
        }

        /// <summary>Whether <paramref name="dwgPath"/> already has one of your asks out.</summary>
        public static bool Asked(string jobFile, string dwgPath)
        {
            foreach (var what in WhatsOf(dwgPath))
                if (SeatAsk.Asked(jobFile, what)) return true;
            return false;
        }

        /// <summary>
        /// The drawings this seat holds, by each subject they answer to, as a fresh set.
        /// </summary>
        private static Dictionary<string, string> Held()
        {
            var m = new Dictionary<string, string>(StringComparer.Ordinal);
            IEnumerable<string> hp;
            // HeldHere may be unset or throw. Either gives an empty set.
            try { hp = HeldHere != null ? HeldHere() : null; } catch { hp = null; }
            if (hp != null)
                foreach (var p in hp)
                    foreach (var w in WhatsOf(p))
                        if (!m.ContainsKey(w)) m[w] = p;
            return m;
        }

        public static string HeldPathFor(string what)
        {
            string p;
            return what != null && Held().TryGetValue(what, out p) ? p : null;
        }

        /// <summary>
        /// This drawing's ask by <paramref name="askerSeat"/>, or, when that is empty, the first ask
        /// by any other seat.
        /// </summary>
        private static SeatAsk.Ask FindAsk(string home, string what, string askerSeat)
        {
            SeatAsk.Ask got = null;
            foreach (var a in SeatAsk.Asks(home, what))
                if (string.IsNullOrEmpty(askerSeat)
                    ? !Seat.IsMe(a.SeatId)
                    : string.Equals(a.SeatId, askerSeat, StringComparison.Ordinal))
                {
                    got = a;
                    if (string.IsNullOrEmpty(askerSeat)) break;
                }
            return got;
        }

        /// <summary>
        /// The other seats' asks on the drawings this seat has open to write.
        /// </summary>
        public static List<SeatAsk.Ask> AsksForHeld(string home)
        {
            var held = Held();
            var a = new List<SeatAsk.Ask>();
            foreach (var k in SeatAsk.Asks(home, null))
                if (IsDrawing(k.What) && !Seat.IsMe(k.SeatId) && held.ContainsKey(k.What))
                    a.Add(k);
            return a;
        }

        /// <summary>Whether this seat said Not Now to that ask.</summary>
        public static bool NotNowGiven(SeatAsk.Ask a)
        {
            lock (_gate) return a != null && _notNowGiven.Contains(a.Key);
        }

        /// <summary>
        /// Answer the ask naming <paramref name="what"/>: <c>notnow</c>, or <c>later</c> with its
        /// minutes. With <paramref name="askerSeat"/> empty the answer goes to the first other
        /// seat's ask.
        /// </summary>
        public static string Answer(string pid, string what, string askerSeat, string word, int minutes, out bool done)
        {
            done = false;
            if (!ManySeats.On) return "Answering an ask needs Settings ▸ The Program ▸ Many Seats on this PC.";

            string file;
            try { file = Db.ProjectFileOf(pid); } catch { file = null; }
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return "the project file is not where it was.";

            var a = FindAsk(file, what, askerSeat);
            if (a == null) return "the ask is not there any more (they took it back, or have the drawing already).";

            var title = string.IsNullOrEmpty(a.Title) ? "the drawing" : a.Title;
            var path = HeldPathFor(what);
            if (path == null)
                return "you do not have " + title + " open to write any more.";

            var name = ShortOf(path);
            // Later with zero or negative minutes becomes 10, matching the note's "In 10 Minutes".
            if (word == "later" && minutes <= 0) minutes = 10;
            if (!SeatAsk.WriteAnswer(file, a, word, minutes))
                return "the answer could not be written beside the project file.";

            done = true;
            var who = string.IsNullOrEmpty(a.Name) ? "They" : a.Name;
            if (word == "notnow")
            {
                // Remembered so the watch neither raises this ask as new nor reports it taken
                // back.
                lock (_gate) _notNowGiven.Add(a.Key);
                return who + " is told Not Now within about 10 s; " + name + " stays open here.";
            }
            return who + " is told " + JobAskDoor.LaterWords(minutes) + " (by " + SeatClock.Now.AddMinutes(minutes).ToString("HH:mm", CultureInfo.InvariantCulture)
                + ") within about 10 s; a minute before then, your note reminds you. " + name + " stays open until you close it.";
        }

        /// <summary>
        /// Whether the drawing in front may be saved and closed for a standing ask. Null when it
        /// may, with <paramref name="ask"/> set; else the words why not.
        /// </summary>
        public static string MayClose(string pid, string dwgPath, bool readOnlyHere, out SeatAsk.Ask ask)
        {
            ask = null;
            if (!ManySeats.On) return "Save and Close It is part of Many Seats: Settings ▸ The Program ▸ Many Seats turns it on for this PC.";
            if (string.IsNullOrEmpty(dwgPath)) return "no drawing is in front.";
            var name = ShortOf(dwgPath);
            if (readOnlyHere) return name + " is read-only here: it is not yours to close for someone.";

            string file;
            try { file = Db.ProjectFileOf(pid); } catch { file = null; }
            if (string.IsNullOrEmpty(file)) return "no project is open.";

            ask = null;
            // The first subject that carries another seat's ask decides. The listed id is tried
            // before the legacy id.
            foreach (var what in WhatsOf(dwgPath))
            {
                ask = FindAsk(file, what, null);
                if (ask != null) break;
            }
            if (ask == null) return "nobody asks for " + name + " now: it stays open (close it yourself when you like).";
            return null;
        }

        /// <summary>The line shown while the drawing is saved and closed for an ask.</summary>
        public static string ClosingLine(string dwgPath, SeatAsk.Ask a)
        {
            return ShortOf(dwgPath) + ": saving, then closing — " + (a == null || string.IsNullOrEmpty(a.Name) ? "someone" : a.Name)
                + " asked" + (a != null && a.When.HasValue ? " (" + Hm(a.When) + ")" : "") + ".";
        }

        // ---------------------------------------------------- the words

        /// <summary>
        /// Why reopening <paramref name="dwgPath"/> to write is refused, or null when it is not.
        /// </summary>
        /// <param name="dwgPath">The drawing's path.</param>
        /// <param name="h">What <see cref="HolderOf"/> read for it.</param>
        public static string ReopenWhy(string dwgPath, Holder h)
        {
            var name = ShortOf(dwgPath);
            if (string.IsNullOrEmpty(dwgPath) || !File.Exists(dwgPath)) return name + " is not where it was.";

            if (h == null) return null;
            if (h.You) return "you have " + name + " open to write already.";
            if (h.Held) return h.Name + " has " + name + " now: it stays read-only here; your ask can wait for them.";
            return null;
        }

        /// <summary>The note's words: who asked, for which drawing, and when.</summary>
        public static string NoteWords(SeatAsk.Ask a, string dwgPath)
        {
            var name = !string.IsNullOrEmpty(dwgPath) ? NameOf(dwgPath) : a != null && !string.IsNullOrEmpty(a.Title) ? a.Title : "the drawing";
            return (a == null || string.IsNullOrEmpty(a.Name) ? "Someone" : a.Name) + " asks for " + name
                + (a != null && a.When.HasValue ? " (" + Hm(a.When) + ")" : "") + ".";
        }

        /// <summary>The note's second line.</summary>
        public static string NoteWords2(string dwgPath)
        {
            return "Save and Close saves " + ShortOf(dwgPath) + ", then closes it.";
        }

        /// <summary>The tab hint's words, null when nobody asks.</summary>
        public static string TabWords(IEnumerable<string> askerNames)
        {
            // Names are cut to first names and repeated askers are shown once. No askers gives
            // null and no hint.
            var names = (askerNames ?? new string[0]).Select(JobAskDoor.FirstOf).Distinct().ToList();
            if (names.Count == 0) return null;
            return string.Join(" and ", names.ToArray()) + (names.Count == 1 ? " asks" : " ask")
                + " for this drawing: Save and Close It · In 10 Minutes · Not Now are on the note.";
        }

        /// <summary>A taken-back ask's one line: who withdrew which, by the clock.</summary>
        public static string TookBackWords(string askerName, string dwgPath, DateTime when)
        {
            return JobAskDoor.FirstOf(askerName) + " took the ask for " + ShortOf(dwgPath) + " back ("
                + when.ToString("HH:mm", CultureInfo.InvariantCulture) + ").";
        }

        /// <summary>The ask button's words.</summary>
        public static string AskWord(string holderFirst, string shortName)
        {
            return "Ask " + (string.IsNullOrEmpty(holderFirst) ? "the Holder" : holderFirst) + " for "
                + (string.IsNullOrEmpty(shortName) ? "It" : shortName);
        }

        /// <summary>The free-told note's line; a crashed holder's AutoCAD closed nothing, and the
        /// line says so.</summary>
        public static string FreeNote(Told t)
        {
            var name = ShortOf(t.Path);
            // A crashed holder's name is used, because nothing was closed to report.
            if (t.Crash) return name + " is free: " + JobAskDoor.FirstOf(t.HolderName) + "'s AutoCAD closed without letting it go, and nobody has it.";
            if (string.IsNullOrEmpty(t.HolderName))
                return name + " is free" + (t.At.HasValue ? " (" + Hm(t.At) + ")" : "") + ": it is yours.";
            return JobAskDoor.FirstOf(t.HolderName)
                + " closed " + name + (t.At.HasValue ? " at " + Hm(t.At) : "") + ": it is yours.";
        }

        /// <summary>The free-told note's second line: only when the drawing is already open
        /// read-only here does it say so.</summary>
        public static string FreeNote2(Told t)
        {
            return t.ReadingHere
                ? "You have it open read-only."
                : "Your ask is taken back.";
        }

        /// <summary>The free-told button's words.</summary>
        public static string FreeLink(Told t)
        {
            return t.ReadingHere
                ? ReopenWord
                : OpenItWord;
        }

        /// <summary>The away-told note's second line.</summary>
        public static string AwayNote2(string holderName, string dwgPath)
        {
            return ShortOf(dwgPath) + " stays " + JobAskDoor.FirstOf(holderName) + "'s until they close it; your ask waits.";
        }

        /// <summary>The gone-told note's second line.</summary>
        public static string GoneNote(string dwgPath)
        {
            return ShortOf(dwgPath) + " is not where it was: your ask is taken back.";
        }

        // -------------------------------------------------------------- a reading and its card

        /// <summary>The card's words for a reading: my ask and its answer, or a Not Now.</summary>
        public static string CardWords(Reading r)
        {
            if (r == null) return "";
            var first = string.IsNullOrEmpty(r.HolderFirst) ? "the Holder" : r.HolderFirst;
            if (r.Asked)
            {
                var asked = "You asked " + first + (r.AskedAt.HasValue ? " at " + Hm(r.AskedAt) : "");
                if (r.Later != null)
                    return asked + " · " + first + " said " + JobAskDoor.LaterWords(r.Later.Minutes) + " (by " + Hm(r.Later.Until) + ")";
                if (r.Away)
                    return asked + " · " + first + " is away since " + Hm(r.AwaySince) + " · " + r.Short + " stays theirs until they close it";
                return asked + " · the note is on their screen";
            }
            if (r.NotNow != null)
                return first + " said Not Now (" + Hm(r.NotNow.When) + ")";
            return "";
        }

        /// <summary>The pane's status line for a reading, e.g. "Drawing · Read Only · Asked Sam 10:22".</summary>
        public static string PaneWords(Reading r)
        {
            if (r == null) return null;
            var head = (string.IsNullOrEmpty(r.Short) ? "Drawing" : r.Short) + " · Read Only · ";
            var first = string.IsNullOrEmpty(r.HolderFirst) ? "someone" : r.HolderFirst;
            // Order matters: away wins over Later, and Later wins over a plain ask.
            if (r.Asked && r.Away) return head + first + " is away";
            if (r.Asked && r.Later != null) return head + first + ": " + JobAskDoor.LaterWords(r.Later.Minutes);
            if (r.Asked) return head + "Asked " + first + (r.AskedAt.HasValue ? " " + Hm(r.AskedAt) : "");
            if (r.NotNow != null) return head + first + ": Not Now › Ask Again";
            return head + first + " has it › Ask";
        }

        /// <summary>A refusal's words with the ask's state, or the way to ask, added.</summary>
        public static string RefusalWithAsk(string why, Reading r)
        {
            if (r == null) return why;
            if (r.Asked) return why + "\n\n" + CardWords(r) + ".";
            // Without an ask out, the button words are added as the way to ask.
            return why + "\n\n" + r.Ask + ": " + r.HolderFirst + " sees your ask within about 10 s and can save and close it. Meanwhile you read it.";
        }

        /// <summary>The reading for the drawing that is open, in the current project; null when
        /// Many Seats is off, no project is open, or nobody else holds it.</summary>
        public static Reading Now(string dwgPath)
        {
            try
            {
                // Any failure is logged and gives no reading, so the status line stays empty
                // instead of failing.
                if (!ManySeats.On || string.IsNullOrEmpty(dwgPath)) return null;
                var pid = Db.CurrentProjectId();
                if (string.IsNullOrEmpty(pid)) return null;
                var file = Db.ProjectFileOf(pid);
                if (string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
                return ReadingOf(dwgPath, file, People.ReadAll(file), null, null);
            }
            catch (Exception ex)
            {
                Fault.Note("DrawingAsk.Now — who has the drawing was not read", ex);
                return null;
            }
        }

        /// <summary>
        /// The reading for <paramref name="dwgPath"/>: is it held, by whom, is my ask out, and is
        /// there an answer to it. <paramref name="asks"/>/<paramref name="answers"/> may be passed
        /// by a caller that reads many drawings; null reads them here. Null for a drawing nobody
        /// holds and for this seat's own drawing.
        /// </summary>
        public static Reading ReadingOf(string dwgPath, string home, List<People.Person> people,
            List<SeatAsk.Ask> asks, List<SeatAsk.Answer> answers)
        {
            var who = HolderOf(dwgPath, people);
            // Free drawings and this seat's own give no reading, so callers show no card.
            if (!who.Held || who.You) return null;

            var r = new Reading { Path = dwgPath, Short = ShortOf(dwgPath), HolderName = who.Name, HolderFirst = who.First, AwaySince = who.AwaySince };

            // My ask under the first of the drawing's ids that has one.
            var whats = WhatsOf(dwgPath);
            // With no ask of mine, the first subject is used to look up a remembered Not Now.
            var my = whats.Count > 0 ? whats[0] : null;
            SeatAsk.Ask mine = null;
            foreach (var w in whats)
            {
                // A passed list may hold many subjects, so each ask is matched to w here.
                foreach (var a in asks ?? SeatAsk.Asks(home, w))
                    if (string.Equals(a.What, w, StringComparison.Ordinal) && Seat.IsMe(a.SeatId)) mine = a;
                if (mine != null)
                {
                    my = w;
                    break;
                }
            }
            if (mine != null)
            {
                r.Asked = true;
                r.AskedAt = mine.When;
                var ans = SeatAsk.AnswerTo(answers ?? SeatAsk.Answers(home, my), mine);
                // A Later shows only when it came from the current holder's seat, or when that
                // seat is unknown.
                if (ans != null && ans.IsLater && (who.SeatId == null || string.Equals(ans.By, who.SeatId, StringComparison.Ordinal)))
                    r.Later = ans;
            }
            else
            {
                SeatAsk.Answer a;
                lock (_gate) _notNow.TryGetValue(my, out a);
                // A remembered Not Now from a different seat is not shown once the drawing changed
                // hands.
                if (a != null && (who.SeatId == null || string.Equals(a.By, who.SeatId, StringComparison.Ordinal)))
                    r.NotNow = a;
            }
            return r;
        }

        // ------------------------------------------------------------------ the watch over it

        /// <summary>Clears everything the watch remembers.</summary>
        public static void Forget()
        {
            // _notNowGiven is kept, so Not Now answers given here still hold after Forget.
            lock (_gate)
            {
                _said.Clear();
                _reminded.Clear();
                _seenHeld.Clear();
                _toldAnswers.Clear();
                _freeSince.Clear();
                _freeOlder.Clear();
                _holderSeen.Clear();
                _holderName.Clear();
                _awaySaid.Clear();
                _notNow.Clear();
            }
        }

        /// <summary>
        /// Caller holds _gate. Only per-ask memory is dropped; _said, _reminded and _toldAnswers
        /// keep their keys.
        /// </summary>
        private static void ForgetAsk(string key)
        {
            _freeSince.Remove(key);
            _freeOlder.Remove(key);
            _holderSeen.Remove(key);
            _holderName.Remove(key);
            _awaySaid.Remove(key);
        }

        /// <summary>Whether ask <paramref name="a"/> came before <paramref name="b"/>: by time, then by seat id.</summary>
        private static bool Older(SeatAsk.Ask a, SeatAsk.Ask b)
        {
            // Nullable.Compare puts a missing time before any time. Equal times are ordered by
            // seat id so two seats always agree which ask is older.
            int c = Nullable.Compare(a.When, b.When);
            return c < 0 || (c == 0 && string.CompareOrdinal(a.SeatId, b.SeatId) < 0);
        }

        /// <summary>The path an ask is about: the listed project drawing answering to its subject,
        /// else the path the ask names.</summary>
        private static string Resolve(SeatAsk.Ask a, List<string> listed)
        {
            // A listed drawing wins when any of its subjects, listed or legacy, matches, so an ask
            // made under the legacy id still finds a moved or renamed row.
            if (listed != null)
                foreach (var p in listed)
                    if (WhatsOf(p).Contains(a.What))
                        return p;
            return a.Dwg;
        }

        /// <summary>
        /// One circuit of the watch: the other seats' asks on drawings held here (new ones,
        /// reminders, taken-back ones), and what has become of this seat's own asks (free, gone,
        /// Not Now, later, away, another holder).
        /// </summary>
        internal static void Look(SeatLook.Result r)
        {
            if (r == null || string.IsNullOrEmpty(r.Home)) return;

            var asks = SeatAsk.Asks(r.Home, null).Where(x => IsDrawing(x.What)).ToList();
            var held = Held();
            // Answers on drawing subjects this seat does not hold are handed to LeaveAnswers. Held
            // was read just before, so a drawing closed since the last circuit is already counted
            // as not held.
            SeatAsk.LeaveAnswers(r.Home, x => IsDrawing(x.What) && !held.ContainsKey(x.What));
            var answers = SeatAsk.Answers(r.Home, null).Where(x => IsDrawing(x.What)).ToList();

            List<string> listed = null;
            // The project's drawing list is read only when this seat has an ask of its own,
            // because only Resolve, for this seat's asks, uses it. A failed read leaves it null,
            // and Resolve then uses the path named in the ask.
            if (asks.Any(x => Seat.IsMe(x.SeatId)))
            {
                try { listed = Db.GetProjectDrawings(r.Pid).Select(d => d.Path).ToList(); }
                catch { listed = null; }
            }

            var now = SeatClock.Now;
            // Everything the watch remembers is read and written under _gate. The file reads above
            // stay outside the lock.
            lock (_gate)
            {
                // Other seats' asks on what this seat holds.
                var seen = new Dictionary<string, SeatAsk.Ask>(StringComparer.Ordinal);
                foreach (var k in asks)
                {
                    string heldPath;
                    if (Seat.IsMe(k.SeatId) || !held.TryGetValue(k.What, out heldPath)) continue;

                    seen[k.Key] = k;
                    var given = SeatAsk.AnswerTo(answers, k);
                    // An answer counts here only when this seat wrote it. An answer left by an
                    // earlier holder of the same drawing is ignored.
                    if (given != null && !string.Equals(given.By, Seat.Id, StringComparison.Ordinal))
                        given = null;
                    var s = new Seen { Ask = k, Path = heldPath, Answer = given };
                    r.DwgWaiting.Add(s);
                    // _said is keyed by project and ask, so each ask is reported new once per
                    // project until Forget. An ask this seat already answered Not Now is not
                    // raised again.
                    if (_said.Add(r.Pid + "|" + k.Key) && !NotNowGivenLocked(k))
                        r.DwgNewAsks.Add(s);
                    if (given != null && given.IsLater)
                    {
                        r.DwgSaid.Add(s);
                        // The reminder fires from RemindBefore ahead of the Later deadline onward,
                        // and only once per answer because _reminded holds its key.
                        if (given.Until.HasValue && now >= given.Until.Value - SeatLook.RemindBefore && _reminded.Add(r.Pid + "|" + given.Key))
                            r.DwgReminders.Add(s);
                    }
                }

                Dictionary<string, SeatAsk.Ask> before;
                if (_seenHeld.TryGetValue(r.Pid, out before))
                    foreach (var p in before)
                        if (!seen.ContainsKey(p.Key) && held.ContainsKey(p.Value.What) && !NotNowGivenLocked(p.Value))
                            r.DwgTookBack.Add(new Seen { Ask = p.Value, Path = held[p.Value.What] });
                // The seen set is replaced whole each circuit, so a taken-back ask is reported
                // once.
                _seenHeld[r.Pid] = seen;

                // This seat's own asks.
                foreach (var a in asks)
                {
                    if (!Seat.IsMe(a.SeatId)) continue;

                    var key = a.Key;
                    var path = Resolve(a, listed);
                    // The drawing cannot be found: the ask is deleted and forgotten, and Gone is
                    // told. With no path at all, the ask's title stands in for the words.
                    if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    {
                        SeatAsk.DeleteAsk(r.Home, a.What);
                        ForgetAsk(key);
                        r.DwgTold.Add(new Told { Kind = Told.Gone, Ask = a, Path = string.IsNullOrEmpty(path) ? a.Title : path });
                        continue;
                    }

                    var who = HolderOf(path, r.People);
                    // This seat now holds the drawing itself, so the ask is met. It is deleted
                    // with no note.
                    if (who.You)
                    {
                        SeatAsk.DeleteAsk(r.Home, a.What);
                        ForgetAsk(key);
                        continue;
                    }

                    string lastHolder;
                    // The last holder seen by the watch is preferred. On the first circuit the
                    // holder named in the ask is used.
                    if (!_holderName.TryGetValue(key, out lastHolder) || string.IsNullOrEmpty(lastHolder))
                        lastHolder = a.Holder;

                    if (!who.Held)
                    {
                        DateTime freeSince;
                        // The free time is recorded once, so At in the Free note and the wait
                        // above both count from the first circuit that saw the drawing free, not
                        // from the current one.
                        if (!_freeSince.TryGetValue(key, out freeSince))
                        {
                            freeSince = now;
                            _freeSince[key] = now;
                            // Only the first circuit that finds the drawing free decides whether
                            // an older ask from another seat exists. "Older" compares by ask time,
                            // then by seat id. If such an ask exists, this seat's ask waits
                            // NextAskerWaits before it is told Free. Example: the drawing is found
                            // free at 10:00 and another seat asked first, so this ask stays in
                            // DwgFreeWaiting until 10:02.
                            if (asks.Any(o => o.What == a.What && !Seat.IsMe(o.SeatId) && Older(o, a)))
                                _freeOlder.Add(key);
                        }
                        // While the older asker's head start runs, the ask stays out and in
                        // memory. Otherwise, including once 2 minutes have passed, this seat is
                        // told Free and the ask file is deleted.
                        if (_freeOlder.Contains(key) && now - freeSince < NextAskerWaits)
                            r.DwgFreeWaiting.Add(a);
                        else
                        {
                            SeatAsk.DeleteAsk(r.Home, a.What);
                            ForgetAsk(key);
                            r.DwgTold.Add(new Told
                            {
                                Kind = Told.Free, Ask = a, Path = path,
                                HolderName = who.Crash ? who.Name : lastHolder,
                                At = freeSince, Crash = who.Crash, ReadingHere = who.OpenHere
                            });
                        }
                        continue;
                    }

                    // Held again, for example because the older asker took it: the free timer and
                    // the older-ask mark are cleared, so a later release starts a fresh wait.
                    _freeSince.Remove(key);
                    _freeOlder.Remove(key);
                    var answer = SeatAsk.AnswerTo(answers, a);
                    // An answer from a seat other than the current holder is ignored. When the
                    // holder has no seat id, any answer is taken.
                    if (answer != null && who.SeatId != null && !string.Equals(answer.By, who.SeatId, StringComparison.Ordinal))
                        answer = null;

                    if (answer != null && answer.IsNotNow)
                    {
                        SeatAsk.DeleteAsk(r.Home, a.What);
                        ForgetAsk(key);
                        // Not Now is kept by subject after the ask file is deleted, so the card
                        // and pane can still say "Not Now › Ask Again". AskFor removes it on the
                        // next ask.
                        _notNow[a.What] = answer;
                        r.DwgTold.Add(new Told { Kind = Told.NotNow, Ask = a, Answer = answer, Path = path, HolderName = who.Name });
                        continue;
                    }

                    // _toldAnswers holds project and answer key, so each Later is told once even
                    // though the ask stays out.
                    if (answer != null && answer.IsLater && _toldAnswers.Add(r.Pid + "|" + answer.Key))
                        r.DwgTold.Add(new Told { Kind = Told.Later, Ask = a, Answer = answer, Path = path, HolderName = who.Name });

                    if (who.Away)
                    {
                        // The away key carries the away start in ticks. The same absence is told
                        // once, and a new absence after a return is told again. Away guarantees
                        // AwaySince has a value.
                        var awayKey = who.Key + "|" + who.AwaySince.Value.Ticks.ToString(CultureInfo.InvariantCulture);
                        string saidAway;
                        _awaySaid.TryGetValue(key, out saidAway);
                        if (saidAway != awayKey)
                        {
                            _awaySaid[key] = awayKey;
                            r.DwgTold.Add(new Told { Kind = Told.Away, Ask = a, Path = path, HolderName = who.Name, AwaySince = who.AwaySince });
                        }
                    }

                    // A holder known only by name and later by seat (or the reverse) is the same holder.
                    string lastKey, lastName;
                    bool hadHolder = _holderSeen.TryGetValue(key, out lastKey);
                    // A holder first matched only by name and later by seat (or the reverse)
                    // changes Key but is the same holder. The equal name suppresses a false
                    // HolderNow.
                    bool sameByName = hadHolder
                        && (lastKey.StartsWith("name:", StringComparison.Ordinal) || who.Key.StartsWith("name:", StringComparison.Ordinal))
                        && _holderName.TryGetValue(key, out lastName)
                        && string.Equals(lastName, who.Name, StringComparison.Ordinal);
                    // HolderNow needs a holder seen on an earlier circuit, so the first sighting
                    // never reports a handover.
                    if (hadHolder && !string.Equals(lastKey, who.Key, StringComparison.Ordinal) && !sameByName)
                        r.DwgTold.Add(new Told { Kind = Told.HolderNow, Ask = a, Path = path, HolderName = who.Name });
                    _holderSeen[key] = who.Key;
                    _holderName[key] = who.Name;
                    r.DwgAsked.Add(a);
                }
            }
        }

        private static bool NotNowGivenLocked(SeatAsk.Ask a)
        {
            return a != null && _notNowGiven.Contains(a.Key);
        }

        /// <summary>What became of one of this seat's asks, as the watch tells it.</summary>
        public sealed class Told
        {
            public const string Free = "free";
            public const string NotNow = "notnow";
            public const string Later = "later";
            public const string Away = "away";
            public const string HolderNow = "holder";
            public const string Gone = "gone";

            /// <summary><c>free</c> · <c>notnow</c> · <c>later</c> · <c>away</c> ·
            /// <c>holder</c> (held by another now) · <c>gone</c>.</summary>
            public string Kind;
            public string Path;
            public SeatAsk.Ask Ask;
            public SeatAsk.Answer Answer;
            public DateTime? At;

            /// <summary><c>away</c>: since when the holder is away.</summary>
            public DateTime? AwaySince;

            /// <summary><c>free</c>: the holder's AutoCAD crashed.</summary>
            public bool Crash;

            /// <summary><c>free</c>: the drawing is open read-only here.</summary>
            public bool ReadingHere;

            public string HolderName = "";
        }

        /// <summary>One other seat's ask on one of the drawings this seat holds.</summary>
        public sealed class Seen
        {
            public SeatAsk.Ask Ask;
            public string Path;

            /// <summary>This seat's answer to that ask, when it has one.</summary>
            public SeatAsk.Answer Answer;
        }

        /// <summary>
        /// The one reading of a drawing held by someone else: who holds it, whether my ask is out,
        /// and the answer to it; the card and the pane's words are built from it.
        /// </summary>
        public sealed class Reading
        {
            public bool Asked;
            public DateTime? AskedAt;

            /// <summary>Since when the holder is away.</summary>
            public DateTime? AwaySince;
            public bool Away { get { return AwaySince.HasValue; } }

            /// <summary>The ask button's words: Ask Again after a Not Now.</summary>
            public string Ask { get { return NotNow != null && !Asked ? "Ask Again" : DrawingAsk.AskWord(HolderFirst, Short); } }

            /// <summary>Whether an ask may be made now.</summary>
            public bool Asks { get { return !Asked; } }

            public string Card { get { return CardWords(this); } }

            public string Pane { get { return PaneWords(this); } }
            public string Path = "";
            public string Short = "";

            public string HolderName = "";
            public string HolderFirst = "";

            public SeatAsk.Answer Later, NotNow;
        }
    }
}
