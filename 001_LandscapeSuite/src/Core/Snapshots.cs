using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    // Backups and history of the DRAWINGS — a snapshot is the set of drawings
    // that one Act touched, copied into the project's snapshots folder, each one
    // the exact bytes on disk at the moment it was copied, and the item counts
    // those drawings carried at that moment beside them in a snapshot.json — so a
    // drawing can be checked against any earlier moment, which is the whole of
    // what a snapshot is for. Nothing here makes a claim about the drawing once
    // the copy is taken — the copy IS the history.
    //
    // ------------------------------- what it never does ------------------------
    //  • It never writes to a drawing. It only reads one, and copies the bytes.
    //    There is no code in this class that opens a drawing for write.
    //  • A copy is never overwritten in place: every file's name is checked
    //    against the files already there before it is copied over.
    //  • A drawing that is missing, or that does not read as a drawing, fails
    //    the whole snapshot and its folder is removed — never half a set.
    public static class Snapshots
    {
        // Where the snapshots live (ProjectHomes).
        public const string FolderName = "Snapshots";
        public const string JsonName   = "snapshot.json";

        public static string RootOf(string projectFile) { return ProjectHomes.SnapshotsOf(projectFile); }
        public static string OldRootOf(string projectFile)
        {
            // The old root is derived from the project file's folder. Any path error gives null,
            // which callers skip.
            try { return string.IsNullOrEmpty(projectFile) ? null : ProjectHomes.OldSnapshotsOf(Path.GetDirectoryName(Path.GetFullPath(projectFile))); }
            catch { return null; }
        }

        // The project file of the project open right now.
        public static string CurrentProjectFile()
        {
            return ProjectHomes.CurrentProjectFile();
        }

        // ----------------------------------------------------------------- take

        public sealed class Request
        {
            public string ProjectFile;            // whose history this is
            public string ProjectFolder;          // the project's own drawings folder (derived when empty)
            public string ProjectId;              // this project's id (for id-follows)
            public string ProjectFileFrom;        // the project file's own path, copied alongside (optional)
            public string ProjectFileName;        // ...under this name
            public string Reason;
            public bool Automatic;                // made by Act, not by the person
            public string Act;                    // which Act kind, when Automatic
            public bool WholeSet;
            public string DateForm;
            public string By;
            public List<string> Drawings = new List<string>();   // full paths, the ones to copy
            public Dictionary<string, string> TakenAs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // path → closed|edited
            // The id each drawing was filed under when the snapshot is taken, so a
            // moved drawing's history still knows what it was. path → id, empty when unknown.
            public Func<string, string> IdOf;
            // A test seam — leave it empty and the real database is asked, which is
            // the whole point: a snapshot's counts are the database's own numbers.
            public Func<string, List<DrawingCountRow>> CountsOf;
            public DateTime When = DateTime.Now;
        }

        public sealed class Item
        {
            public string Original;               // where the drawing was when the snapshot was taken
            public string Drawing = "";           // the drawing's id at that moment
            public string Rel;                    // where it sits inside the snapshot folder
            public long   Bytes;
            public string Sha256;
            public string SavedLocal;             // the drawing's own Last-saved-time, when read
            public string TakenAs;                // closed (read as it stands) | edited (…and changed after)
            public bool   ProjectFile;            // this row is the project file, not a drawing
            public List<DrawingCountRow> Counts = new List<DrawingCountRow>();
        }

        public sealed class Snap
        {
            public string Folder;                 // the snapshot's folder on disk
            public string Name;                   // its folder's name
            public string Reason;
            public DateTime TakenUtc = DateTime.MinValue;
            public string By;
            public bool   Automatic;
            public string Act;
            public bool   WholeSet;
            public string ProjectId;              // whose history this is, for follow-the-id
            public bool   Old;                    // came from the old visible Snapshots folder
            // The folder of the snapshot, shown from its parent folder's name up, so
            // a forked project's snapshot is never mistaken for this project's own history.
            public string Shown
            {
                get
                {
                    string parent = null;
                    try { parent = Path.GetFileName(Path.GetDirectoryName(Folder ?? "")); } catch { parent = null; }
                    // When Folder has no parent name, the text falls back to the FolderName
                    // constant.
                    return (string.IsNullOrEmpty(parent) ? Snapshots.FolderName : parent) + "\\" + Name;
                }
            }
            /// <summary>
            /// The total includes the copied project file, when the snapshot has one.
            /// </summary>
            public long Bytes { get { long b = 0; foreach (Item i in Items) b += i.Bytes; return b; } }
            public List<Item> Items = new List<Item>();
            public bool HasProjectFile { get { foreach (Item i in Items) if (i.ProjectFile) return true; return false; } }
            /// <summary>
            /// The project file's row is never matched here, even when its path equals the one
            /// asked for.
            /// </summary>
            public Item ItemFor(string original) { foreach (Item i in Items) if (!i.ProjectFile && Snapshots.SamePath(i.Original, original)) return i; return null; }
        }

        public static Snap Take(Request q, out string error)
        {
            error = null;
            string root = q == null ? null : RootOf(q.ProjectFile);
            if (root == null) { error = "no project file — open a project that has its file (Projects ▸ Load a Project File)"; return null; }
            if (string.IsNullOrEmpty(q.ProjectFolder))
            {
                // When ProjectFolder is not given, it is set to the project file's own folder.
                // Relative names inside the snapshot are taken from that folder.
                try { q.ProjectFolder = Path.GetDirectoryName(Path.GetFullPath(q.ProjectFile)); }
                catch { q.ProjectFolder = null; }
            }

            // FolderName returns null when there is no usable reason, and no folder is created in
            // that case.
            string folderName = SnapshotNames.FolderName(q.When, q.DateForm, q.Reason);
            if (folderName == null) { error = "a snapshot needs a reason"; return null; }

            // Nothing to copy and the project file not given either — there is no
            // snapshot worth taking.
            if ((q.Drawings == null || q.Drawings.Count == 0) && string.IsNullOrEmpty(q.ProjectFileFrom))
            { error = "nothing to take"; return null; }

            string folder = null;
            try
            {
                Directory.CreateDirectory(root);
                // FreeFolder picks a name that is not yet in use under the root, so two snapshots
                // with the same reason and time do not collide.
                folder = SnapshotNames.FreeFolder(root, folderName);
                Directory.CreateDirectory(folder);

                Snap snap = new Snap
                {
                    Folder      = folder,
                    Name        = Path.GetFileName(folder),
                    Reason      = SnapshotNames.CleanReason(q.Reason),
                    TakenUtc    = q.When.ToUniversalTime(),
                    By          = string.IsNullOrEmpty(q.By) ? SafeUser() : q.By,
                    Automatic   = q.Automatic,
                    Act         = q.Act,
                    WholeSet    = q.WholeSet,
                    ProjectId   = q.ProjectId
                };

                // Several drawings may carry one name (a set that shares one).
                HashSet<string> usedRels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                HashSet<string> already  = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string src in q.Drawings ?? new List<string>())
                {
                    if (string.IsNullOrWhiteSpace(src)) continue;
                    string full; try { full = Path.GetFullPath(src); } catch { full = src; }
                    // Paths are compared after GetFullPath and without regard to case, so the same
                    // drawing named twice, even spelled differently, is copied and counted only
                    // once. Later repeats are skipped without any error.
                    if (!already.Add(full)) continue;
                    // A missing drawing throws rather than being skipped, so the catch below
                    // removes the whole folder and no snapshot with a partial set is ever left
                    // behind.
                    if (!File.Exists(full)) throw new IOException(Path.GetFileName(full) + " is not at " + full);
                    // A drawing that is not one never gets copied — the whole
                    // snapshot is said no, not a corrupted half of it.
                    if (!SafeDwg.LooksLikeDrawing(full)) throw new IOException(Path.GetFileName(full) + " does not read as a drawing — not copied");

                    string rel = SnapshotNames.RelativeIn(q.ProjectFolder, full, usedRels);
                    Item item = new Item { Original = full, Rel = rel };
                    // A null id, or any exception while looking it up, is stored as an empty
                    // string. FollowIds then skips that item, because it has no id to follow.
                    try { item.Drawing = q.IdOf != null ? q.IdOf(full) : Db.DrawingIdOf(q.ProjectId, full); if (item.Drawing == null) item.Drawing = ""; }
                    catch { item.Drawing = ""; }
                    string how;
                    // A drawing missing from TakenAs is recorded as "closed".
                    item.TakenAs = q.TakenAs != null && q.TakenAs.TryGetValue(full, out how) ? how : "closed";
                    CopyInto(full, Path.Combine(folder, rel), item);
                    // A failure to read counts is only noted. The drawing's bytes are already
                    // copied, so the snapshot is still kept, with an empty count list for that
                    // drawing.
                    try { item.Counts = q.CountsOf == null ? Db.GetDrawingCounts(full) : (q.CountsOf(full) ?? new List<DrawingCountRow>()); }
                    catch (Exception e)
                    {
                        Fault.Note("Snapshots.Take — the counts of " + Path.GetFileName(full) + " were not kept (Compare With Now will say so)", e);
                        item.Counts = new List<DrawingCountRow>();
                    }
                    snap.Items.Add(item);
                }

                if (!string.IsNullOrEmpty(q.ProjectFileFrom))
                {
                    // A project file that is named but missing fails the whole snapshot, just as a
                    // missing drawing does.
                    if (!File.Exists(q.ProjectFileFrom)) throw new IOException("the project file is not at " + q.ProjectFileFrom);
                    string name = string.IsNullOrEmpty(q.ProjectFileName) ? Path.GetFileName(q.ProjectFileFrom) : q.ProjectFileName;
                    // The project file is never checked with LooksLikeDrawing and never gets
                    // counts. Its row is marked ProjectFile, so ItemFor, PruneAutomatic and
                    // FollowIds all pass over it.
                    Item pf = new Item { Original = q.ProjectFileFrom, Rel = name, ProjectFile = true, TakenAs = "the project as it stands" };
                    CopyInto(q.ProjectFileFrom, Path.Combine(folder, name), pf);
                    snap.Items.Add(pf);
                }

                // snapshot.json is written last, after every copy has succeeded. ListInto skips
                // any folder without it, so a folder left behind by an interrupted Take never
                // appears in the list.
                File.WriteAllText(Path.Combine(folder, JsonName), ToJson(snap), new UTF8Encoding(false));
                return snap;
            }
            catch (Exception e)
            {
                error = e.Message;
                Fault.Note("Snapshots.Take", e);
                // Take cleans up only the folder it created in this call. The snapshots root
                // stays, even if this call created it.
                if (folder != null) { try { Directory.Delete(folder, true); } catch { } }
                return null;
            }
        }

        // The bytes are hashed as they go — one read, the file the hash is of.
        // CreateNew throws if the name is already there, which is the whole of
        // 'never overwrites one in place'.
        internal static void CopyInto(string from, string to, Item it)
        {
            string sub = Path.GetDirectoryName(to);
            if (!string.IsNullOrEmpty(sub)) Directory.CreateDirectory(sub);
            // The explicit check gives a readable message, and FileMode.CreateNew below still
            // throws if the name appears between the check and the open.
            if (File.Exists(to)) throw new IOException(Path.GetFileName(to) + " is already in the snapshot — not copied over");

            // FileShare.Write and FileShare.Delete let a drawing be copied while another process
            // still holds it open for writing. The hash is taken over the same bytes that reach
            // the copy, so the fingerprint always matches the copy, whatever the original does
            // afterwards.
            using (FileStream src = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (FileStream dst = new FileStream(to, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (SHA256 sha = SHA256.Create())
            {
                // The copy reads in blocks of 1 MiB (1 << 20 bytes).
                byte[] buf = new byte[1 << 20];
                int n; long total = 0;
                while ((n = src.Read(buf, 0, buf.Length)) > 0)
                {
                    dst.Write(buf, 0, n);
                    sha.TransformBlock(buf, 0, n, null, 0);
                    total += n;
                }
                // The empty final block completes the hash; sha.Hash is not available until this
                // call.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                it.Bytes  = total;
                it.Sha256 = Hex(sha.Hash);
            }
            // This is the original's local last-write time, to the minute, kept as text for
            // display. It is not part of the fingerprint.
            try { it.SavedLocal = File.GetLastWriteTime(from).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture); }
            catch { it.SavedLocal = ""; }
        }

        // The SHA256 of a file, for telling two snapshots' copies apart.
        public static string Fingerprint(string path)
        {
            try
            {
                using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(f));
            }
            catch { return null; }
        }

        private static string Hex(byte[] h)
        {
            StringBuilder sb = new StringBuilder(h.Length * 2);
            foreach (byte b in h) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        internal static string SafeUser()
        {
            // An unreadable user name is stored as an empty string.
            try { return Environment.UserName ?? ""; } catch { return ""; }
        }

        // A path's own comparison — Windows does not care which way the slashes go.
        public static bool SamePath(string a, string b) { return XrefPaths.SamePath(a, b); }

        // -------------------------------------------------------- json in/out

        // Hand-written, careful both ways: what this writes this reads back, and a
        // snapshot a record cannot be read from is one that simply does not appear
        // in the list — never a crash.
        internal static string ToJson(Snap s)
        {
            StringBuilder b = new StringBuilder();
            b.Append("{\n");
            Json.Prop(b, "kind",    "landscape-suite-snapshot", true); b.Append('\n');
            Json.PropNum(b, "version", 1, true); b.Append('\n');
            Json.Prop(b, "name",    s.Name, true); b.Append('\n');
            Json.Prop(b, "reason",  s.Reason, true); b.Append('\n');
            // The trailing Z marks the time as UTC. FromJson parses exactly this pattern back.
            Json.Prop(b, "taken_utc", s.TakenUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture), true); b.Append('\n');
            Json.Prop(b, "by",      s.By, true); b.Append('\n');
            // Flags are written as the strings "1" and "0". When reading, only "1" means true, so
            // a missing flag reads as false.
            Json.Prop(b, "automatic", s.Automatic ? "1" : "0", true); b.Append('\n');
            Json.Prop(b, "act",     s.Act ?? "", true); b.Append('\n');
            Json.Prop(b, "whole_set", s.WholeSet ? "1" : "0", true); b.Append('\n');
            Json.Prop(b, "project_id", s.ProjectId ?? "", true); b.Append('\n');
            Json.Str (b, "files");
            b.Append(":[\n");
            for (int i = 0; i < s.Items.Count; i++)
            {
                Item it = s.Items[i];
                b.Append(" {");
                Json.Prop(b, "original", it.Original, true);
                Json.Prop(b, "drawing",  it.Drawing ?? "", true);
                Json.Prop(b, "rel",      it.Rel, true);
                Json.PropNum(b, "bytes", it.Bytes, true);
                Json.Prop(b, "sha256",   it.Sha256, true);
                Json.Prop(b, "saved",    it.SavedLocal ?? "", true);
                Json.Prop(b, "taken_as", it.TakenAs ?? "", true);
                Json.Prop(b, "project_file", it.ProjectFile ? "1" : "0", true);
                Json.Str (b, "counts");
                b.Append(":[");
                for (int k = 0; k < it.Counts.Count; k++)
                {
                    DrawingCountRow c = it.Counts[k];
                    b.Append("\n  {");
                    Json.Prop(b, "item_key",    c.ItemKey ?? "", true);
                    Json.Prop(b, "item_id",     c.ItemId ?? "", true);
                    Json.Prop(b, "name",        c.Name ?? "", true);
                    Json.Prop(b, "variant_key", c.VariantKey ?? "", true);
                    Json.Prop(b, "category",    c.Category ?? "", true);
                    Json.Prop(b, "units",       c.Units ?? "", true);
                    Json.PropNum(b, "qty",      c.Qty, true);
                    // The "R" format round-trips the double, and it is stored as a string. Dbl
                    // parses it back and gives 0 for anything it cannot parse.
                    Json.Prop(b, "area_m2",     c.AreaM2.ToString("R", CultureInfo.InvariantCulture), true);
                    Json.Prop(b, "len_m",       c.LenM.ToString("R", CultureInfo.InvariantCulture), true);
                    // This is the only property here passed false, as the last one before the
                    // object's closing brace.
                    Json.Prop(b, "handles",     c.Handles ?? "", false);
                    b.Append('}');
                    if (k < it.Counts.Count - 1) b.Append(',');
                }
                b.Append("]}");
                if (i < s.Items.Count - 1) b.Append(',');
                b.Append('\n');
            }
            b.Append("]\n}\n");
            return b.ToString();
        }

        internal static Snap FromJson(string folder, string text)
        {
            Json.Node root = Json.Parse(text);
            if (root == null || root.Kind != Json.Kind.Obj) return null;
            // Any JSON not marked with this kind is treated as unreadable, and the folder is left
            // out of the list.
            if (Str(root["kind"]) != "landscape-suite-snapshot") return null;

            Snap s = new Snap
            {
                Folder    = folder,
                Name      = Str(root["name"]) ?? Path.GetFileName(folder),
                Reason    = Str(root["reason"]) ?? "",
                By        = Str(root["by"]) ?? "",
                Automatic = Str(root["automatic"]) == "1",
                Act       = Str(root["act"]) ?? "",
                WholeSet  = Str(root["whole_set"]) == "1",
                ProjectId = Str(root["project_id"]) ?? ""
            };
            DateTime rt;
            // The time is read as UTC. When it is missing or malformed, the folder's creation time
            // is used, and DateTime.MinValue if even that fails.
            if (DateTime.TryParseExact(Str(root["taken_utc"]) ?? "", "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out rt))
                s.TakenUtc = rt;
            else
                try { s.TakenUtc = Directory.GetCreationTimeUtc(folder); } catch { s.TakenUtc = DateTime.MinValue; }

            Json.Node files = root["files"];
            if (files != null && files.Items != null)
                foreach (Json.Node n in files.Items)
                {
                    if (n == null || n.Kind != Json.Kind.Obj) continue;
                    Item it = new Item
                    {
                        Original    = Str(n["original"]) ?? "",
                        Drawing     = Str(n["drawing"]) ?? "",
                        Rel         = Str(n["rel"]) ?? "",
                        Bytes       = n["bytes"] == null ? 0 : n["bytes"].AsLong,
                        Sha256      = Str(n["sha256"]) ?? "",
                        SavedLocal  = Str(n["saved"]) ?? "",
                        TakenAs     = Str(n["taken_as"]) ?? "",
                        ProjectFile = Str(n["project_file"]) == "1"
                    };
                    Json.Node cs = n["counts"];
                    if (cs != null && cs.Items != null)
                        foreach (Json.Node c in cs.Items)
                        {
                            if (c == null || c.Kind != Json.Kind.Obj) continue;
                            it.Counts.Add(new DrawingCountRow
                            {
                                Path       = it.Original,           // the drawing the row is of
                                ItemKey    = Str(c["item_key"]) ?? "",
                                ItemId     = Str(c["item_id"]) ?? "",
                                Name       = Str(c["name"]) ?? "",
                                VariantKey = Str(c["variant_key"]) ?? "",
                                Category   = Str(c["category"]) ?? "",
                                Units      = Str(c["units"]) ?? "",
                                Qty        = (int)(c["qty"] == null ? 0 : c["qty"].AsLong),
                                AreaM2     = Dbl(Str(c["area_m2"])),
                                LenM       = Dbl(Str(c["len_m"])),
                                Handles    = Str(c["handles"]) ?? ""
                            });
                        }
                    s.Items.Add(it);
                }
            return s;
        }

        private static string Str(Json.Node n) { return n != null ? n.AsString : null; }
        private static double Dbl(string s) { double d; return double.TryParse(s ?? "", NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0; }

        // WHERE NOW — a drawing's current path, asked of the database by id. Kept
        // as a seam so the comparison is testable on its own.
        public static Func<string, string, string> WhereNow = (pid, id) =>
        {
            try
            {
                if (!Db.IsReady) return null;
                ProjectDrawing found = Db.DrawingWithId(pid, id);
                return found == null ? null : found.Path;
            }
            catch { return null; }
        };

        public static void FollowIds(Snap s)
        {
            // Without the snapshot's ProjectId there is nothing to look up ids against, so
            // Original is left unchanged.
            if (s == null || WhereNow == null || string.IsNullOrEmpty(s.ProjectId)) return;
            foreach (Item it in s.Items)
            {
                if (it == null || it.ProjectFile || DrawingId.Clean(it.Drawing) == null) continue;
                string now = null; try { now = WhereNow(s.ProjectId, it.Drawing); } catch { now = null; }
                // Only the in-memory Original is rewritten to the drawing's current path.
                // snapshot.json keeps the path as it was when the copy was taken.
                if (!string.IsNullOrEmpty(now) && !DrawingPath.Same(now, it.Original)) it.Original = now;
            }
        }

        // ------------------------------------------------------------- listing

        // Every snapshot of a project, newest first. A record that cannot be read
        // is skipped, not shown broken — the list is advisory, the folders are the data.
        public static List<Snap> List(string projectFile)
        {
            List<Snap> all = new List<Snap>();
            ListInto(all, RootOf(projectFile), false);
            string oldRoot = OldRootOf(projectFile);
            // The old root is listed only when it differs from the current root, so the same
            // folders are never listed twice.
            if (oldRoot != null && !SamePath(oldRoot, RootOf(projectFile) ?? "")) ListInto(all, oldRoot, true);
            // Snapshots are sorted newest first. A snapshot whose time could not be read has
            // DateTime.MinValue and falls to the end.
            all.Sort(delegate(Snap a, Snap b) { return b.TakenUtc.CompareTo(a.TakenUtc); });
            return all;
        }

        private static void ListInto(List<Snap> o, string root, bool old)
        {
            if (root == null || !Directory.Exists(root)) return;
            string[] dirs;
            try { dirs = Directory.GetDirectories(root); }
            catch (Exception e) { Fault.Note("Snapshots.List", e); return; }
            foreach (string d in dirs)
            {
                try
                {
                    string file = Path.Combine(d, JsonName);
                    if (!File.Exists(file)) continue;
                    Snap snap = FromJson(d, File.ReadAllText(file));
                    if (snap != null) { snap.Old = old; FollowIds(snap); o.Add(snap); }
                }
                catch (Exception e) { Fault.Note("Snapshots.List — " + Path.GetFileName(d) + " is not read", e); }
            }
        }

        // Every snapshot of one drawing, newest first — the drawing's own timeline.
        public static List<Snap> Timeline(List<Snap> all, string drawing)
        {
            List<Snap> o = new List<Snap>();
            if (all == null) return o;
            foreach (Snap s in all) if (s.ItemFor(drawing) != null) o.Add(s);
            return o;
        }

        // True when a path is inside a snapshot — the drawings copied there must
        // never be treated as the project's own.
        public static bool IsInsideSnapshot(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                for (string d = Path.GetDirectoryName(Path.GetFullPath(path)); !string.IsNullOrEmpty(d); d = Path.GetDirectoryName(d))
                    if (File.Exists(Path.Combine(d, JsonName)) && ProjectHomes.IsSnapshotsFolderName(Path.GetFileName(Path.GetDirectoryName(d) ?? "")))
                        return true;
            }
            catch { }
            return false;
        }

        public static Snap SnapOf(string path)
        {
            try
            {
                for (string d = Path.GetDirectoryName(Path.GetFullPath(path)); !string.IsNullOrEmpty(d); d = Path.GetDirectoryName(d))
                {
                    string file = Path.Combine(d, JsonName);
                    // This returns the nearest snapshot.json above the path without checking the
                    // parent's name, unlike IsInsideSnapshot. It returns null when nothing is
                    // found or the file cannot be read.
                    if (File.Exists(file)) return FromJson(d, File.ReadAllText(file));
                }
            }
            catch { }
            return null;
        }

        // The automatic snapshots over a set, the newest ten per drawing kept —
        // what SnapshotNames.Prune picks out is removed. Snapshots from the old
        // folder are never pruned here.
        public static int PruneAutomatic(string projectFile)
        {
            List<Snap> all = List(projectFile);
            List<SnapshotNames.Kept> kept = new List<SnapshotNames.Kept>();
            foreach (Snap s in all)
            {
                // Snapshots from the old folder are never handed to Prune, so they are never
                // removed here.
                if (s.Old) continue;
                SnapshotNames.Kept k = new SnapshotNames.Kept { Folder = s.Folder, Automatic = s.Automatic, TakenUtc = s.TakenUtc };
                foreach (Item it in s.Items) if (!it.ProjectFile) k.Drawings.Add(it.Original);
                kept.Add(k);
            }
            int removed = 0;
            foreach (SnapshotNames.Kept k in SnapshotNames.Prune(kept))
            {
                // One folder that fails to delete is noted and skipped, and the rest are still
                // removed. The count returned includes only folders that were actually deleted.
                try { Directory.Delete(k.Folder, true); removed++; }
                catch (Exception e) { Fault.Note("Snapshots.PruneAutomatic — " + Path.GetFileName(k.Folder) + " was not removed", e); }
            }
            if (removed > 0) Fault.Act("snapshots › pruned " + removed + " automatic snapshot(s), the newest 10 per drawing kept (Q27)");
            return removed;
        }

        // ---------------------------------------------------------- removal

        // Removes a snapshot's own folder — and only after proving the folder is
        // one of THIS project's snapshots, so a bad path can never delete something else.
        public static bool Remove(Snap s, string projectFile, out string error)
        {
            error = null;
            try
            {
                string full = Path.GetFullPath(s.Folder);
                bool inside = false;
                foreach (string root in new string[] { RootOf(projectFile), OldRootOf(projectFile) })
                {
                    if (string.IsNullOrEmpty(root)) continue;
                    // Both sides are trimmed of a trailing backslash, so a root given with or
                    // without one compares the same.
                    string rootFull = Path.GetFullPath(root).TrimEnd('\\');
                    // Only a direct child of a root counts. A folder nested deeper, or the root
                    // folder itself, is refused.
                    if (string.Equals(Path.GetDirectoryName(full.TrimEnd('\\')), rootFull, StringComparison.OrdinalIgnoreCase)) inside = true;
                }
                // The folder must also hold snapshot.json before anything is deleted recursively.
                if (!inside || !File.Exists(Path.Combine(full, JsonName))) { error = "not a snapshot of this project"; return false; }
                Directory.Delete(full, true);
                return true;
            }
            catch (Exception e) { error = e.Message; return false; }
        }

        // ------------------------------------------------------------ compare
        // One difference between two rounds of counts, kept as plain words so a
        // test can hold them down.
        public sealed class Delta
        {
            public string Kind;                   // Came | Went | Changed | Moved
            public string Name;
            public string Words;
        }

        // Compares two rounds of counts, item by item.
        public static List<Delta> Compare(List<DrawingCountRow> then, List<DrawingCountRow> now, out int same)
        {
            return Compare(then, now, out same, null);
        }

        // Compares two rounds of counts, item by item — each figure in the SAME
        // unit: the caller's unit (the open drawing's own) when given, otherwise
        // the presentation settings BillUnits reads.
        public static List<Delta> Compare(List<DrawingCountRow> then, List<DrawingCountRow> now, out int same, string drawingUnit)
        {
            // When a drawing unit is given, the metric figures are scaled by that unit's factor.
            // Otherwise BillUnits applies the presentation settings. Both rounds go through the
            // same function, so they are compared in one unit.
            Func<double, double> area = delegate(double v) { return drawingUnit == null ? BillUnits.Area(v) : v * BillUnits.AreaFactorIn(drawingUnit); };
            Func<double, double> len = delegate(double v) { return drawingUnit == null ? BillUnits.Len(v) : v * BillUnits.LenFactorIn(drawingUnit); };
            // When the unit cannot be read, the earlier figure is shown as "—" instead of a number
            // that might be wrong.
            bool unreadOne = drawingUnit == null ? BillUnits.Unread() : BillUnits.UnreadIn(drawingUnit);
            same = 0;
            List<Delta> o = new List<Delta>();
            Dictionary<string, DrawingCountRow> a = Index(then), b = Index(now);
            List<string> keys = new List<string>(a.Keys);
            foreach (string k in b.Keys) if (!a.ContainsKey(k)) keys.Add(k);
            foreach (string key in keys)
            {
                DrawingCountRow t, n;
                a.TryGetValue(key, out t); b.TryGetValue(key, out n);
                string name = (n ?? t).Name ?? key;
                bool changed = false;

                // Area takes priority over length, and length over quantity. A row is judged by
                // area as soon as either side has more than 0.005 m², so its quantity is never
                // compared in that case.
                if (t != null && n != null && (t.AreaM2 > 0.005 || n.AreaM2 > 0.005))
                {
                    // The 0.05 threshold applies after conversion to the display unit. For
                    // example, 12.30 against 12.34 differs by 0.04, so it counts as unchanged.
                    if (Math.Abs(area(t.AreaM2) - area(n.AreaM2)) > 0.05)
                    { o.Add(new Delta { Kind = "Changed", Name = name, Words = (unreadOne ? "—" : area(t.AreaM2).ToString("0.#", CultureInfo.InvariantCulture)) + " → " + BillUnits.AreaTextIn(n.AreaM2, drawingUnit, "0.#", false) }); changed = true; }
                }
                else if (t != null && n != null && (t.LenM > 0.005 || n.LenM > 0.005))
                {
                    if (Math.Abs(len(t.LenM) - len(n.LenM)) > 0.05)
                    { o.Add(new Delta { Kind = "Changed", Name = name, Words = (unreadOne ? "—" : len(t.LenM).ToString("0.#", CultureInfo.InvariantCulture)) + " → " + BillUnits.LenTextIn(n.LenM, drawingUnit, "0.#", false) }); changed = true; }
                }
                else
                {
                    // A missing side counts as a quantity of 0. Then 3 and now 5 gives Came "+2";
                    // an item present only in the earlier round shows as Went with its full
                    // quantity.
                    int d = (n == null ? 0 : n.Qty) - (t == null ? 0 : t.Qty);
                    if (d > 0) { o.Add(new Delta { Kind = "Came", Name = name, Words = "+" + d }); changed = true; }
                    else if (d < 0) { o.Add(new Delta { Kind = "Went", Name = name, Words = "−" + (-d) }); changed = true; }
                }

                int moved, of;
                MovedCount(t, n, out moved, out of);
                // Moved is reported on top of any Came, Went or Changed entry for the same item.
                // Such an item is still counted only once, and not as the same.
                if (moved > 0) { o.Add(new Delta { Kind = "Moved", Name = name, Words = moved + " of " + of }); changed = true; }
                if (!changed) same++;
            }
            // Entries are ordered Came, Went, Changed, then Moved, and by name without regard to
            // case within each kind.
            o.Sort(delegate(Delta x, Delta y)
            {
                int ki = Kind(x.Kind).CompareTo(Kind(y.Kind));
                return ki != 0 ? ki : string.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase);
            });
            return o;
        }

        private static Dictionary<string, DrawingCountRow> Index(List<DrawingCountRow> rows)
        {
            Dictionary<string, DrawingCountRow> o = new Dictionary<string, DrawingCountRow>(StringComparer.Ordinal);
            if (rows == null) return o;
            foreach (DrawingCountRow r in rows)
                if (r != null) o[(!string.IsNullOrEmpty(r.ItemId) ? r.ItemId : (r.ItemKey ?? r.Name ?? "")) + "|" + r.VariantKey] = r;
            return o;
        }

        internal static void MovedCount(DrawingCountRow then, DrawingCountRow now, out int moved, out int of)
        {
            moved = 0; of = 0;
            if (then == null || now == null) return;
            Dictionary<string, double[]> a = Positions(then.Handles), b = Positions(now.Handles);
            foreach (KeyValuePair<string, double[]> kv in a)
            {
                double[] at;
                if (!b.TryGetValue(kv.Key, out at)) continue;
                // "of" counts every handle present in both rounds, including handles that have no
                // position. Those are never counted as moved.
                of++;
                if (kv.Value == null || at == null) continue;
                // The tolerance is 1% of the stored size, with a floor of 0.001. For example, a
                // size of 2 allows a shift of 0.02 in x or y before the item counts as moved.
                double tol = Math.Max(0.001, kv.Value[2] * 0.01);
                if (Math.Abs(kv.Value[0] - at[0]) > tol || Math.Abs(kv.Value[1] - at[1]) > tol) moved++;
            }
        }

        // Each stored count's positions, by their own handle. Handle → [x, y, size].
        public static Dictionary<string, double[]> Positions(string handles) { return XrefPaths.Positions(handles); }

        internal static int Kind(string kd)
        {
            // Any kind not listed here sorts together with Moved.
            switch (kd) { case "Came": return 0; case "Went": return 1; case "Changed": return 2; default: return 3; }
        }
    }
}
