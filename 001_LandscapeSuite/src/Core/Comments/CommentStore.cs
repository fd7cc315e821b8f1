using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace LandscapeSuite.Core.Comments
{
    /// <summary>The job's comments, beside the project file, shared by whoever opens the job.</summary>
    /// <remarks>
    /// One "C-" folder per comment, holding one small line per event.
    /// A seat writes only NEW files (its own claim on a number, its own event files): two
    /// seats never share a file that is being written, so they can never collide over it,
    /// and nothing here edits a line that is already there.
    /// The store reads every line it can read and folds them in order.
    /// </remarks>
    public static class CommentStore
    {
        /// <summary>"comments" — one folder per comment, beside the project file.</summary>
        public const string CommentsFolder = "comments";
        /// <summary>"numbers" — one claim file per number already taken, all seats.</summary>
        public const string NumbersFolder = "numbers";
        /// <summary>Most photos one comment keeps beside itself.</summary>
        public const int MaxPhotos = 3;

        /// <summary>
        /// The comments folder under the job's shared seat folder; null when JobSeats gives no
        /// folder for this job file.
        /// </summary>
        public static string DirOf(string jobFile)
        {
            var s = JobSeats.DirOf(jobFile);
            return s == null ? null : Path.Combine(s, CommentsFolder);
        }

        /// <summary>The folder one comment's lines are in — made up in memory, written only when asking.</summary>
        public static string FolderOf(string jobFile, int number)
        {
            string d = DirOf(jobFile);
            return d == null ? null : Path.Combine(d, Comment.Words(number));
        }

        /// <summary>
        /// A folder's comment number from its "C-" name, or 0 for anything else. NumberStyles.None
        /// refuses signs, spaces and separators, so "C-+5" or "C- 5" is 0, and so is "C-0".
        /// </summary>
        static int NumberOf(string folderName)
        {
            if (folderName == null || !folderName.StartsWith("C-", StringComparison.Ordinal)) return 0;
            return int.TryParse(folderName.Substring(2), NumberStyles.None,
                                CultureInfo.InvariantCulture, out int n) && n > 0 ? n : 0;
        }

        /// <summary>Claims the next comment number, alone, across every seat on the job.</summary>
        /// <remarks>
        /// A claim is a new file named by its number, holding the seat and the time.
        /// Two seats writing at once compete only over WHICH NEW FILE IS FREE — the loser
        /// of a race moves on and tries the next. Nobody's file is ever written twice.
        /// The comments' folders are also scanned for numbers already in use, so a number
        /// taken before any claim was written is never claimed again.
        /// </remarks>
        public static int ClaimNumber(string jobFile)
        {
            // EnsureDir makes the shared folder when needed; 0 is the only failure value callers
            // check for.
            string dir = JobSeats.EnsureDir(jobFile);
            if (dir == null) return 0;
            string claims = Path.Combine(dir, NumbersFolder);
            int highest = 0;
            try
            {
                Directory.CreateDirectory(claims);
                // Highest number among the claims already written by any seat; names that do not
                // parse, such as a stray "x.claim", are passed over.
                foreach (string f in Directory.GetFiles(claims, "*.claim"))
                {
                    if (int.TryParse(Path.GetFileNameWithoutExtension(f),
                            NumberStyles.None, CultureInfo.InvariantCulture, out int c) && c > highest) highest = c;
                }
                // The comments themselves: folders made before this store claimed a number.
                string comments = DirOf(jobFile);
                // Folders made before any claim existed also count, so "C-12" with no "12.claim"
                // still moves the first candidate to 13.
                if (Directory.Exists(comments))
                    foreach (string d in Directory.GetDirectories(comments))
                    {
                        int n = NumberOf(Path.GetFileName(d));
                        if (n > highest) highest = n;
                    }
            }
            catch (Exception e) { Fault.Note("CommentStore.ClaimNumber — the numbers beside the project file were not listed", e); return 0; }

            // The claim body records who claimed and when; only the file's existence decides the
            // number.
            var body = Seat.Id + "|" + SeatClock.UtcNow.ToString("o", CultureInfo.InvariantCulture) + "\r\n";
            // CreateNew fails when another seat made that file first, so the loop moves on to the
            // next number. The loop tries at most 199 numbers: with highest at 40 it tries 41 to
            // 239, then gives up with 0.
            for (int n = highest + 1; n < highest + 200; n++)
                if (SeatFilesIo.CreateNew(Path.Combine(claims, n.ToString(CultureInfo.InvariantCulture) + Claim), body))
                    return n;
            return 0;
        }
        /// <summary>"claim" — the claim file's extension, named apart so nothing reads one as a comment line.</summary>
        const string Claim = ".claim";

        /// <summary>
        /// Shared by every thread of this seat; Interlocked keeps two lines named in the same tick
        /// apart.
        /// </summary>
        static int _lineSeq;

        /// <summary>The name one comment line is written under: UTC time, seat, what, this seat's counter — sorted by "ordinal", that is oldest first.</summary>
        /// <remarks>
        /// The name's time is the line's own time, to the tick, so an ordinal sort of the
        /// names is the order of the instants; the seat and this seat's counter keep two
        /// lines written in the same tick apart.
        /// </remarks>
        public static string LineName(CommentLine l)
        {
            // A Utc that does not parse falls back to now, so the line still gets a name that
            // sorts.
            if (!DateTime.TryParse(l.Utc, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var when)) when = SeatClock.UtcNow;
            // The seat part is cut to 8 characters to keep names short; the counter that follows
            // keeps them apart.
            string seat = l.Seat ?? "seat"; if (seat.Length > 8) seat = seat.Substring(0, 8);
            int n = Interlocked.Increment(ref _lineSeq);
            // The fixed-width "yyyyMMddHHmmssfffffff" stamp, 21 digits, makes ordinal order the
            // same as time order, for example "20240101093000…" sorts before "20240101093001…".
            return when.ToUniversalTime().ToString("yyyyMMddHHmmssfffffff", CultureInfo.InvariantCulture)
                 + "-" + seat + "-" + l.Act + "-" + n.ToString(CultureInfo.InvariantCulture) + ".json";
        }

        /// <summary>A fresh line for this seat and this moment.</summary>
        public static CommentLine NewLine(string act) => new CommentLine
        {
            Act = act, Seat = Seat.Id, Name = People.FullName,
            Utc = SeatClock.UtcNow.ToString("o", CultureInfo.InvariantCulture)
        };

        /// <summary>Claims a number and writes the first line; null if it cannot be done.</summary>
        public static Comment Create(string jobFile, CommentLine snap,
            IList<byte[]> spotPictures, IList<byte[]> photos, out string why)
        {
            why = null;
            // Only a "snap" line may start a comment; Fold reads the first line as the create.
            if (snap == null || snap.Act != "snap") { why = "not a new comment."; return null; }
            if (string.IsNullOrEmpty(jobFile) || !File.Exists(jobFile))
            { why = "the project's file is not where it was."; return null; }
            // The number is claimed before anything is written, so a failure later leaves a
            // claimed number with no folder or with an empty folder, never a shared one.
            int number = ClaimNumber(jobFile);
            if (number <= 0)
            { why = "the folder beside the project file cannot be written (" + JobSeats.DirOf(jobFile) + ")."; return null; }
            string folder = FolderOf(jobFile, number);
            try { Directory.CreateDirectory(folder); }
            catch (Exception e)
            { why = "the comment's folder could not be made: " + e.Message; Fault.Note("CommentStore.Create", e); return null; }

            // Pictures pair with spots by index. Extra pictures, or null and empty ones, are
            // dropped, and their spot keeps no Picture.
            if (spotPictures != null)
                for (int i = 0; i < spotPictures.Count && i < snap.Spots.Count; i++)
                    if (spotPictures[i] != null && spotPictures[i].Length > 0)
                    {
                        var n = "snap-" + (i + 1).ToString(CultureInfo.InvariantCulture) + ".jpg";
                        if (WriteBytes(Path.Combine(folder, n), spotPictures[i])) snap.Spots[i].Picture = n;
                    }
            // Photo names come only from files actually written here, numbered photo-1 to photo-3
            // in order of success.
            snap.Photos.Clear();
            if (photos != null)
                for (int i = 0; i < photos.Count && snap.Photos.Count < MaxPhotos; i++)
                    if (photos[i] != null && photos[i].Length > 0)
                    {
                        var n = "photo-" + (snap.Photos.Count + 1).ToString(CultureInfo.InvariantCulture) + ".jpg";
                        if (WriteBytes(Path.Combine(folder, n), photos[i])) snap.Photos.Add(n);
                    }

            // Without this first line the folder reads as not existing, and ReadAll skips it.
            if (!WriteLine(folder, snap))
            { why = "its first line could not be written beside the project file."; return null; }

            // Read back, exactly as another seat will find it.
            return Read(jobFile, number);
        }

        /// <summary>Writes one event line to an existing comment's folder.</summary>
        /// <param name="spotPictures">One image per Spot the line shows, or null.</param>
        /// <param name="photos">Pictures of the part, added the same way (three at most on the comment).</param>
        public static string Add(string jobFile, int number, CommentLine line,
            IList<byte[]> spotPictures = null, IList<byte[]> photos = null)
        {
            if (line == null) return "nothing to write.";
            var folder = FolderOf(jobFile, number);
            if (folder == null || !Directory.Exists(folder))
                return Comment.Words(number) + " is not beside the project file.";
            // Refuse judges the act against the comment as folded now; another seat's line written
            // after this read is not seen.
            var c = Read(jobFile, number);
            var refused = c.Refuse(line.Act, line.Seat);
            if (refused != null) return refused;
            if (spotPictures != null)
            {
                // A count-based index alone could match what another seat picks at the same
                // moment; the random suffix keeps the two names apart.
                int next = 1;                                     // a name no other seat's may take
                // If listing fails the count starts at 1; the suffix still keeps the names apart.
                try { next = Directory.GetFiles(folder, "snap-*.jpg").Length + 1; } catch { }
                for (int i = 0; i < spotPictures.Count && i < line.Spots.Count; i++)
                    if (spotPictures[i] != null && spotPictures[i].Length > 0)
                    {
                        var n = "snap-" + (next + i).ToString(CultureInfo.InvariantCulture) + "-"
                            + Guid.NewGuid().ToString("N").Substring(0, 4) + ".jpg";
                        if (WriteBytes(Path.Combine(folder, n), spotPictures[i])) line.Spots[i].Picture = n;
                    }
            }
            if (photos != null)
            {
                // The three-photo cap counts the photos already on the comment; pictures over the
                // cap are dropped without an error.
                int free = MaxPhotos - c.Photos.Count;
                for (int i = 0; i < photos.Count && free > 0; i++)
                    if (photos[i] != null && photos[i].Length > 0)
                    {
                        var n = "photo-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".jpg";
                        if (WriteBytes(Path.Combine(folder, n), photos[i])) { line.Photos.Add(n); free--; }
                    }
            }
            // null means written; any other value is the reason to show.
            return WriteLine(folder, line) ? null : "the change could not be written beside the project file.";
        }

        /// <summary>Writes bytes to a new file; false simply means the line carries no picture.</summary>
        /// <remarks>Logged, so a comment that carried on without its picture says why.</remarks>
        static bool WriteBytes(string path, byte[] b)
        {
            try { File.WriteAllBytes(path, b); return true; }
            catch (Exception e) { Fault.Note("CommentStore — a picture was not kept: " + path, e); return false; }
        }

        /// <summary>Writes the line with its id set to the file's own name, re-naming it if that name is taken.</summary>
        /// <remarks>
        /// A retry that found the file existing must never replace another line,
        /// so the line is written by CreateNew only.
        /// </remarks>
        internal static bool WriteLine(string folder, CommentLine l)
        {
            // Each try makes a new name with a new counter, so a name collision is retried.
            // CreateNew never overwrites, so another line is never replaced.
            for (int tries = 0; tries < 3; tries++)
            {
                string name = LineName(l);
                // Id matches the file name, the same value ReadFolder sets on read.
                l.Id = name;
                if (SeatFilesIo.CreateNew(Path.Combine(folder, name), ToJson(l))) return true;
            }
            return false;
        }

        /// <summary>The comment with this number, folded from every line writing it down.</summary>
        public static Comment Read(string jobFile, int number) =>
            ReadFolder(FolderOf(jobFile, number), number, false);

        /// <summary>
        /// A comment's lines, folded; with the cache the fold is kept per folder until
        /// its file count or its last file changes.
        /// </summary>
        private static Comment ReadFolder(string folder, int number, bool useCache)
        {
            string[] files;
            try { files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json") : new string[0]; }
            catch (Exception e) { Fault.Note("CommentStore.Read — " + folder, e); files = new string[0]; }
            // Ordinal sort of the names is time order, so Fold sees the lines oldest first.
            Array.Sort(files, StringComparer.Ordinal);
            // The cache key: file count plus the newest name. For example
            // "5|2024…-seat-fix-9.json". A new line changes it; an edited file does not.
            string sig = files.Length.ToString(CultureInfo.InvariantCulture) + "|"
                + (files.Length > 0 ? Path.GetFileName(files[files.Length - 1]) : "");
            if (useCache)
            {
                lock (Gate)
                    if (_cache.TryGetValue(folder, out var hit) && hit.Sig == sig) return hit.C;
            }
            var lines = new List<CommentLine>();
            bool skipped = false;
            foreach (var f in files)
            {
                var text = SeatFilesIo.ReadShared(f);
                // Unreadable, empty or non-JSON files are skipped, so a line half written by
                // another seat drops out until a later read.
                if (string.IsNullOrEmpty(text)) { skipped = true; continue; }
                var one = FromJson(text);
                if (one == null) { skipped = true; continue; }
                // The file name wins over any id inside the text.
                one.Id = Path.GetFileName(f);                     // the line names itself
                lines.Add(one);
            }
            var c = Comment.Fold(number, lines);
            if (useCache && !skipped)
                lock (Gate) _cache[folder] = new Cached { Sig = sig, C = c };
            return c;
        }

        /// <summary>Every comment beside the project file, lowest number first; folders that are not comments are skipped.</summary>
        public static List<Comment> ReadAll(string jobFile)
        {
            var all = new List<Comment>();
            string root = DirOf(jobFile);
            if (root == null) return all;
            string[] dirs;
            try
            {
                if (!Directory.Exists(root)) return all;
                dirs = Directory.GetDirectories(root);
            }
            catch (Exception e)
            { Fault.Note("CommentStore.ReadAll — the comments beside the project file were not listed", e); return all; }
            foreach (var d in dirs)
            {
                int n = NumberOf(Path.GetFileName(d));
                if (n <= 0) continue;
                // Cached reads serve the whole-list view; Read of one comment always reads fresh.
                var c = ReadFolder(d, n, true);                   // the shared cache
                // A folder with no line that says create is nothing.
                if (c.Exists) all.Add(c);
            }
            // Directory order is not numeric ("C-10" can come before "C-9"), so the list is sorted
            // by number.
            all.Sort((a, b) => a.Number.CompareTo(b.Number));
            return all;
        }

        /// <summary>A saved picture's full path — null when the comment kept none (or it is gone).</summary>
        public static string PicturePath(string jobFile, int number, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // A null folder becomes "", which leaves a path relative to the working directory; a
            // missing file still returns null.
            string p = Path.Combine(FolderOf(jobFile, number) ?? "", name);
            try { return File.Exists(p) ? p : null; }
            catch { return null; }
        }

        /// <summary>Whether the comment is waiting on someone to fix, and on this person.</summary>
        public static bool ForYouToFix(Comment c, string me) =>
            c.State == CommentState.ToFix && string.Equals(c.For, me, StringComparison.Ordinal);

        /// <summary>Whether the comment is waiting on its writer to check a Fixed, and on this person.</summary>
        public static bool ForYouToCheck(Comment c, string me) =>
            c.State == CommentState.ToCheck && string.Equals(c.Writer, me, StringComparison.Ordinal);

        /// <summary>
        /// True when the comment waits on this person, either to fix it or to check a Fixed.
        /// </summary>
        public static bool ForYou(Comment c, string me) => ForYouToFix(c, me) || ForYouToCheck(c, me);

        // One comment's lines as the suite keeps them: one small JSON object per line.
        // The reader below reads what the writer wrote, and ignores what it is not.

        static void P(StringBuilder sb, string k, string v)
        {
            // Empty strings are left out of the JSON; FromJson reads an absent key back as "".
            if (!string.IsNullOrEmpty(v)) Json.Prop(sb, k, v);
        }

        /// <summary>
        /// The "R" format round-trips doubles exactly, so a spot's view reopens in the same place.
        /// The trailing comma follows what Json.Prop writes; the closing "v" is written with false.
        /// </summary>
        static void N(StringBuilder sb, string k, double v)
        { Json.Str(sb, k); sb.Append(':').Append(v.ToString("R", CultureInfo.InvariantCulture)).Append(','); }

        public static string ToJson(CommentLine l)
        {
            var sb = new StringBuilder();
            sb.Append('{');
            Json.Prop(sb, "act", l.Act ?? "");
            Json.Prop(sb, "seat", l.Seat ?? "");
            Json.Prop(sb, "name", l.Name ?? "");
            Json.Prop(sb, "utc", l.Utc ?? "");
            P(sb, "words", l.Words);
            // An empty For with a ForName is still written, which keeps an "anyone" hand-over
            // apart from no hand-over at all.
            if (l.For != null && (l.For.Length > 0 || !string.IsNullOrEmpty(l.ForName)))
            { Json.Prop(sb, "for", l.For); Json.Prop(sb, "forName", l.ForName ?? ""); }
            P(sb, "from", l.From);
            P(sb, "reply", l.Reply);
            P(sb, "row", l.Row);
            P(sb, "rowIn", l.RowIn);
            // A tri-state value: absent means unset, and "1" or "0" means true or false.
            if (l.BeforeIssue.HasValue) Json.Prop(sb, "beforeIssue", l.BeforeIssue.Value ? "1" : "0");
            P(sb, "bindDrawing", l.BindDrawing);
            P(sb, "bindHandles", l.BindHandles);
            P(sb, "bindLetter", l.BindLetter);
            // Photo names are joined with '|'. The names made here never hold '|'.
            if (l.Photos.Count > 0) Json.Prop(sb, "photos", string.Join("|", l.Photos.ToArray()));
            Json.Str(sb, "spots"); sb.Append(":[");
            for (int i = 0; i < l.Spots.Count; i++)
            {
                var s = l.Spots[i];
                if (i > 0) sb.Append(',');
                sb.Append('{');
                Json.Prop(sb, "drawing", s.Drawing ?? "");
                // A missing space becomes "Model", and FromJson uses the same default.
                Json.Prop(sb, "space", s.Space ?? "Model");
                N(sb, "x0", s.X0); N(sb, "y0", s.Y0); N(sb, "x1", s.X1); N(sb, "y1", s.Y1);
                N(sb, "vcx", s.ViewCx); N(sb, "vcy", s.ViewCy); N(sb, "vh", s.ViewH); N(sb, "vw", s.ViewW);
                N(sb, "twist", s.Twist);
                N(sb, "tx", s.TargetX); N(sb, "ty", s.TargetY); N(sb, "tz", s.TargetZ);
                N(sb, "dx", s.DirX); N(sb, "dy", s.DirY); N(sb, "dz", s.DirZ);
                N(sb, "plot", s.PlotScale);
                P(sb, "corners", s.Corners);
                P(sb, "ucs", s.Ucs); P(sb, "ucsName", s.UcsName); P(sb, "layers", s.Layers);
                P(sb, "things", s.Things);
                P(sb, "picture", s.Picture);
                P(sb, "foundBy", s.FoundBy);
                P(sb, "judge", s.Judge);
                // The version marker goes last in each object so that it ends without a trailing
                // comma.
                Json.Prop(sb, "v", "1", false);
                sb.Append('}');
            }
            sb.Append("],");
            Json.Prop(sb, "v", "1", false);
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// A missing key or a non-string value reads as "", never null.
        /// </summary>
        static string S(Json.Node n, string k) { var m = n[k]; return m == null ? "" : m.AsString ?? ""; }

        /// <summary>
        /// A missing or unreadable number reads as 0.
        /// </summary>
        static double D(Json.Node n, string k)
        { var m = n[k]; return m == null ? 0 : double.TryParse(m.Text ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0; }

        public static CommentLine FromJson(string text)
        {
            Json.Node root;
            // A line that does not parse reads as null, and the caller skips it.
            try { root = Json.Parse(text); } catch { return null; }
            if (root == null || root.Kind != Json.Kind.Obj) return null;
            var l = new CommentLine
            {
                Act = S(root, "act"), Seat = S(root, "seat"), Name = S(root, "name"), Utc = S(root, "utc"),
                Words = S(root, "words"), For = S(root, "for"), ForName = S(root, "forName"),
                From = S(root, "from"), Reply = S(root, "reply"),
                BindDrawing = S(root, "bindDrawing"), BindHandles = S(root, "bindHandles"), BindLetter = S(root, "bindLetter"),
                Row = S(root, "row"), RowIn = S(root, "rowIn")
            };
            // A line with no act is not an event, so it is dropped.
            if (string.IsNullOrEmpty(l.Act)) return null;
            var bi = root["beforeIssue"];
            // Only "1" reads as true; any other value present reads as false.
            if (bi != null) l.BeforeIssue = (bi.AsString ?? "") == "1";
            var ph = S(root, "photos");
            if (ph.Length > 0)
                l.Photos.AddRange(ph.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
            var spots = root["spots"];
            if (spots != null && spots.Items != null)
                foreach (var sn in spots.Items)
                {
                    if (sn == null || sn.Kind != Json.Kind.Obj) continue;
                    l.Spots.Add(new CommentSpot
                    {
                        Drawing = S(sn, "drawing"), Space = S(sn, "space").Length > 0 ? S(sn, "space") : "Model",
                        X0 = D(sn, "x0"), Y0 = D(sn, "y0"), X1 = D(sn, "x1"), Y1 = D(sn, "y1"),
                        ViewCx = D(sn, "vcx"), ViewCy = D(sn, "vcy"), ViewH = D(sn, "vh"), ViewW = D(sn, "vw"),
                        Twist = D(sn, "twist"),
                        TargetX = D(sn, "tx"), TargetY = D(sn, "ty"), TargetZ = D(sn, "tz"),
                        DirX = D(sn, "dx"), DirY = D(sn, "dy"), DirZ = sn["dz"] == null ? 1 : D(sn, "dz"),
                        PlotScale = D(sn, "plot"),
                        Ucs = S(sn, "ucs"), UcsName = S(sn, "ucsName"), Layers = S(sn, "layers"),
                        Things = S(sn, "things"), Picture = S(sn, "picture"),
                        FoundBy = S(sn, "foundBy"), Judge = S(sn, "judge"),
                        Corners = S(sn, "corners")
                    });
                }
            return l;
        }
        /// <summary>One comment's lines, read once until the folder changes (signature: file count + last file).</summary>
        static readonly Dictionary<string, Cached> _cache =
            new Dictionary<string, Cached>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _cache, since ReadAll may run on more than one thread.
        /// </summary>
        static readonly object Gate = new object();
        sealed class Cached { public string Sig; public Comment C; }
    }
}
