using System;
using System.Collections.Generic;
using System.IO;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The ONE folder that belongs to this computer and to nothing else: the library pointer,
    /// the hidden patterns copy, the caches, the logs and the offline window.
    ///
    /// Machine state only: every path here is built from UserFolders.LocalAppData, the inbox
    /// from UserFolders.Documents.
    ///
    /// The folder has had other names under older builds, so Root is chosen once, at load,
    /// after the old folders have been moved — see MoveAtLoad.
    /// </summary>
    public static class ThisPc
    {
        /// <summary>The folder's name in every donor brand — a read-only fallback, never the folder
        /// this build creates.</summary>
        public const string OldFolderName = "LandscapeSuite";

        /// <summary>The name this computer's own folder had under the Verdra build before the
        /// product was renamed. Read back like the name before it.</summary>
        public const string PreVerdraFolderName = "Landscape Suite";

        /// <summary>That folder's old inbox — renamed together with the folder.</summary>
        public const string PreVerdraInboxName = "Landscape Suite Inbox";

        /// <summary>This computer's own folder under the Suite.</summary>
        public static string FolderName { get { return Brand.ThisPcFolder; } }

        /// <summary>The inbox's name under the Suite.</summary>
        public static string InboxName { get { return Brand.InboxFolder; } }

        /// <summary>The file at the FOLDER'S top level: this computer's library pointer.</summary>
        public const string PointerName = @"Library.txt";

        /// <summary>The pointer's old name — still read back, and renamed when the folder is moved.</summary>
        public const string OldPointerName = @"dbroot.txt";

        /// <summary>This computer's own hidden copy of the library's patterns.</summary>
        public const string PatternsName = @"Patterns";
        public const string CacheName = @"Cache";         // every prebuilt index the Suite may delete
        public const string LogsName = @"Logs";           // the rolling log AND the crash reports
        public const string CrashReportsName = @"Crash Reports";
        public const string SendReportsName = @"Send Reports"; // kept inside Logs
        public const string NotAutoCadSuffix = @" (Not AutoCAD)";

        /// <summary>Every prebuilt image cache, one folder each under the Suite cache.</summary>
        public const string ProjectCacheName = @"Project Cache";
        /// <summary>The old name of the crash-report folder; such a folder is moved into Logs.</summary>
        public const string OldCrashName = @"CRASH REPORT";
        /// <summary>The table-crop store under the Suite cache.</summary>
        public const string TableCropsName = @"Table Crops";

        /// <summary>Best-effort directory move only — a folder that will not move at all is rare and
        /// is taken as it is rather than blocked on.</summary>
        public const int RenameAttempts = 3;
        public const int RenamePauseMs = 250;

        /// <summary>The old folder read back when it could not be renamed onto the preferred one;
        /// null when the preferred folder holds it.</summary>
        private static volatile string _fallback;
        private static volatile string _inboxFallback;

        /// <summary>True while this session is still using an old folder name.</summary>
        public static bool OnOldFolder { get { return _fallback != null; } }

        private static string Base()
        {
            // THIS computer's own folder — machine state, never roaming.
            return UserFolders.LocalAppData;
        }

        /// <summary>The preferred root — this build's own.</summary>
        public static string NewRoot { get { return Path.Combine(Base(), FolderName); } }
        /// <summary>The folder's name as a donor keeps it.</summary>
        public static string OldRoot { get { return Path.Combine(Base(), OldFolderName); } }
        /// <summary>The Verdra build's folder before the product was renamed.</summary>
        public static string PreVerdraRoot { get { return Path.Combine(Base(), PreVerdraFolderName); } }
        /// <summary>THE root. Read it only AFTER MoveAtLoad has run: before the move it may still
        /// be an old name.</summary>
        public static string Root { get { return _fallback ?? NewRoot; } }

        /// <summary>Every name this computer's folder has had, in PREFERENCE order — the product's
        /// own name first, then the pre-Verdra name, then the donor's name. Each appears at most once.</summary>
        public static List<string> KnownRoots()
        {
            var all = new List<string>();
            foreach (var r in new[] { NewRoot, PreVerdraRoot, OldRoot })
            {
                // Deduplicated because FolderName can equal a legacy name under some brands, and
                // two equal roots would make the moves pointless.
                if (!all.Exists(x => SameDir(x, r))) all.Add(r);
            }
            return all;
        }
        public static string LibraryPointer { get { return Path.Combine(Root, PointerName); } }

        /// <summary>The window open at the last exit. Machine state, like the pointer.</summary>
        public static string Open { get { return Path.Combine(Root, OpenName); } }
        public const string OpenName = @"Open";

        /// <summary>The windows closed while the library was unreachable, until they have been sent.</summary>
        public static string Unsent { get { return Path.Combine(Root, UnsentName); } }
        public const string UnsentName = @"Unsent";

        /// <summary>This machine's local patterns copy.</summary>
        public static string Patterns { get { return Path.Combine(Root, PatternsName); } }

        /// <summary>Where a donor copy kept its patterns.</summary>
        public static string OldPatterns { get { return Path.Combine(OldRoot, PatternsName); } }

        public static string Cache(string name) { return Path.Combine(Path.Combine(Root, CacheName), name); }

        /// <summary>Where the prebuilt project caches live, one folder each.</summary>
        public static string ProjectCache { get { return Cache(ProjectCacheName); } }
        /// <summary>The table-crop store.</summary>
        public static string TableCrops { get { return Cache(TableCropsName); } }

        // ---- the incoming inbox ----

        /// <summary>THIS PRODUCT's inbox: the product's own folder in the user's Documents, or the
        /// pre-Verdra inbox while that one is still read back.</summary>
        public static string Inbox { get { return _inboxFallback ?? Path.Combine(UserFolders.Documents, InboxName); } }

        /// <summary>The inbox the shipped build used.</summary>
        public static string PreVerdraInbox { get { return Path.Combine(UserFolders.Documents, PreVerdraInboxName); } }

        /// <summary>Find something inside the inbox: the agreed one first, then the pre-Verdra inbox,
        /// then the library's import folders (also at the library's previous place). Falls back
        /// to the path in the agreed inbox.</summary>
        public static string InboxFind(string libraryRoot, params string[] parts)
        {
            string rest = parts == null || parts.Length == 0 ? "" : Path.Combine(parts);
            string primary = rest.Length == 0 ? Inbox : Path.Combine(Inbox, rest);
            try
            {
                if (File.Exists(primary) || Directory.Exists(primary))
                    return primary;
                string preV = rest.Length == 0 ? PreVerdraInbox : Path.Combine(PreVerdraInbox, rest);
                // When the two inbox names resolve to the same folder, the check is skipped
                // because the primary path already failed.
                if (!SameDir(preV, primary) && (File.Exists(preV) || Directory.Exists(preV)))
                    return preV;
                // The library's previous location is looked up only when a library root is given;
                // both the Blocks\Imports and Imports folders are tried under each.
                foreach (string moved in new[] { libraryRoot, string.IsNullOrEmpty(libraryRoot) ? null : LibraryHome.MovedFrom(libraryRoot) })
                {
                    if (string.IsNullOrEmpty(moved)) continue;
                    foreach (var sub in new[] { Path.Combine(Path.Combine(moved, "Blocks"), "Imports"), Path.Combine(moved, "Imports") })
                    {
                        var alt = rest.Length == 0 ? sub : Path.Combine(sub, rest);
                        if (File.Exists(alt) || Directory.Exists(alt)) return alt;
                    }
                }
            }
            catch { }
            // Any I/O failure during the search also falls back to the agreed path, which may not
            // exist.
            return primary;
        }

        /// <summary>This computer's diagnostics: the rolling log and, a folder down, the crash reports.</summary>
        public static string Logs { get { return Path.Combine(Root, LogsName); } }
        public static string Log(string file) { return Path.Combine(Logs, file); }
        public static string CrashReports { get { return Path.Combine(Logs, CrashReportsName); } }
        /// <summary>The Send button answers, kept under Logs.</summary>
        public static string SendReports { get { return Path.Combine(Logs, SendReportsName); } }

        /// <summary>Every place a pointer might sit: this machine's root FIRST, then every known
        /// root. Both pointer NAMES, per root.</summary>
        public static List<string> PointerCandidates()
        {
            var all = new List<string>();
            // Root comes first so a session on a fallback folder reads its own pointer before the
            // preferred one; the duplicate check drops the repeat.
            var roots = new List<string> { Root };
            roots.AddRange(KnownRoots());
            foreach (var r in roots)
            {
                foreach (var name in new[] { PointerName, OldPointerName })
                {
                    var p = Path.Combine(r, name);
                    // Compared as full file paths without trimming, unlike SameDir, because these
                    // are file names.
                    if (!all.Exists(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase))) all.Add(p);
                }
            }
            return all;
        }

        /// <summary>The first pointer candidate that exists. null = no readable pointer.</summary>
        public static string PointerToRead()
        {
            foreach (var cand in PointerCandidates())
            {
                try { if (File.Exists(cand)) return cand; } catch { }
            }
            return null;
        }

        /// <summary>
        /// Ensure the folder exists AND is hidden; null if it can't be created.
        /// Refreshes the ATTRIBUTE — never the times.
        /// </summary>
        public static string EnsurePatterns()
        {
            var p = Patterns;
            try { System.IO.Directory.CreateDirectory(p); }
            catch (Exception ex)
            {
                // A failure is logged, and null tells callers there is no local patterns copy this
                // session.
                Fault.Note(@"ThisPc.EnsurePatterns — the hidden patterns folder", ex);
                return null;
            }
            Hide(p);
            return p;
        }

        /// <summary>Sets the hidden attribute on an existing folder; false when it is missing or
        /// the attribute cannot be set.</summary>
        public static bool Hide(string dir)
        {
            try
            {
                var info = new DirectoryInfo(dir);
                if (!info.Exists) return false;
                // The attribute is written only when missing, which leaves the folder times as
                // they are.
                if ((info.Attributes & FileAttributes.Hidden) == 0) info.Attributes |= FileAttributes.Hidden;
                return true;
            }
            catch { return false; }
        }

        /// <summary>A stored path that no longer exists, re-anchored under another known root where
        /// the same relative path does exist; otherwise the stored path as it was.</summary>
        public static string Rebase(string stored) { return Rebase(stored, KnownRoots()); }

        public static string Rebase(string stored, string oldRoot, string newRoot)
        {
            return Rebase(stored, new List<string> { oldRoot, newRoot });
        }

        public static string Rebase(string stored, IList<string> roots)
        {
            if (string.IsNullOrEmpty(stored) || roots == null) return stored;
            try
            {
                // A path that still exists is returned unchanged, even when it sits under an old
                // root.
                if (File.Exists(stored) || Directory.Exists(stored)) return stored;
                foreach (var from in roots)
                {
                    if (string.IsNullOrEmpty(from)) continue;
                    var prefix = from.TrimEnd('\\') + "\\";
                    // The trailing backslash in the prefix keeps C:\A from matching C:\AB\x.
                    if (!stored.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (var to in roots)
                    {
                        // For each matching root, every other root is tried in list order, and the
                        // first one where the same relative path exists wins.
                        if (string.IsNullOrEmpty(to) || SameDir(from, to)) continue;
                        var moved = Path.Combine(to, stored.Substring(prefix.Length));
                        if (File.Exists(moved) || Directory.Exists(moved)) return moved;
                    }
                }
            }
            catch { }
            return stored;
        }

        /// <summary>Folder comparison that ignores trailing backslashes and casing.</summary>
        private static bool SameDir(string a, string b)
        {
            if (a == null || b == null) return false;
            return string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }

        // ---- rebasing a stored SUPPORT list after the rename ----

        /// <summary>Rebase a stored SUPPORT path across the rename: swap an entry naming the old
        /// patterns folder onto the new one (or drop it when the new one is already listed), and
        /// make sure every entry in wants lands in it. Order kept, duplicates are never added, and
        /// the original string is returned when nothing had to change.</summary>
        public static string SupportPathWith(string sp, IList<string> wants, string oldPatterns, string newPatterns)
        {
            // Empty entries from ";;" or a trailing ";" are kept, so their places are preserved in
            // the output.
            var parts = new List<string>((sp ?? "").Split(';'));

            // The entry keeps its place when swapped; matched case-insensitively.
            if (!string.IsNullOrEmpty(oldPatterns) && !string.IsNullOrEmpty(newPatterns) && !SameDir(oldPatterns, newPatterns))
            {
                bool newAlready = parts.Exists(p => SameDir(p, newPatterns));
                for (int i = parts.Count - 1; i >= 0; i--)
                {
                    if (!SameDir(parts[i], oldPatterns)) continue;
                    // The loop runs backwards so RemoveAt does not shift entries not yet visited;
                    // the first old entry from the end is swapped and any more are dropped.
                    if (newAlready) parts.RemoveAt(i);
                    else { parts[i] = newPatterns.TrimEnd('\\'); newAlready = true; }
                }
            }

            if (wants != null)
                foreach (var w in wants)
                    if (!string.IsNullOrEmpty(w) && !parts.Exists(p => SameDir(p, w))) parts.Add(w.TrimEnd('\\'));

            var outcome = string.Join(";", parts.ToArray());
            // The original instance is returned when nothing changed, so callers can compare
            // references to skip writing the setting back.
            return string.Equals(outcome, sp ?? "", StringComparison.Ordinal) ? sp : outcome;
        }

        public static string SupportPathAfterVerdra(string sp)
        {
            // Every DONOR brand is untouched.
            if (!Brand.Verdra) return sp;
            return SupportPathWith(sp, null, System.IO.Path.Combine(PreVerdraRoot, PatternsName), Patterns);
        }

        // ------------------------------------------------------------------- renaming the folder

        /// <summary>What one pass of the move tried to do to this computer's folder.</summary>
        public sealed class MoveOutcome
        {
            public bool Renamed;                  // the whole directory became the new one
            public bool Merged;                   // it was already there; piece by piece
            public bool Failed;                   // the folder could not be moved at all
            public int Moved;                     // per-item moves done
            public string Why;                    // the first reason, or null
            public readonly List<string> Kept = new List<string>(); // left behind
            public string From, To;               // for the note in the log
        }

        /// <summary>
        /// Moves the folders this computer was using over to the name it should have, and decides
        /// where this session works from. Under the Verdra brand the pre-Verdra folder and inbox are
        /// moved first; then the donor folder is moved onto whichever root is in use. On a failure
        /// nothing already there is deleted or overwritten, the old folder is used for this session,
        /// and the move is tried again at the next load.
        /// </summary>
        public static MoveOutcome MoveAtLoad()
        {
            string fallback = null;             // the old folder, while the rename still owes an attempt
            string inboxFallback = null;        // the pre-Verdra inbox, read back
            MoveOutcome verdra = null;          // the product rename
            if (Brand.Verdra)
            {
                try { verdra = RenameForVerdra(PreVerdraRoot, NewRoot, PreVerdraInbox, Path.Combine(UserFolders.Documents, InboxName), out inboxFallback); }
                catch (Exception ex) { verdra = new MoveOutcome { Failed = true, From = PreVerdraRoot, To = NewRoot, Why = ex.GetType().Name + ": " + ex.Message }; }
                // The pre-Verdra folder is used this session only when its rename failed outright;
                // a merge that kept some items still works from the new root.
                if (verdra.Failed) fallback = PreVerdraRoot;
            }
            // The donor folder is moved onto whichever root this session uses, so a failed Verdra
            // rename sends donor content into the pre-Verdra folder.
            var root = fallback ?? NewRoot;
            MoveOutcome o;
            try { o = Move(OldRoot, root); }
            catch (Exception ex) { o = new MoveOutcome { Failed = true, From = OldRoot, To = root, Why = ex.GetType().Name + ": " + ex.Message }; }
            // A failed donor move changes the root only when the Verdra step did not already pick
            // a fallback; the first fallback wins.
            if (o.Failed && fallback == null) fallback = OldRoot;
            // Both fields are volatile and set together only after every move, so Root and Inbox
            // keep their preferred values until MoveAtLoad finishes.
            _fallback = fallback;
            _inboxFallback = inboxFallback;
            return Join(verdra, o);
        }

        /// <summary>
        /// The Verdra folder rename, with the INBOX moved alongside it. Returns the outcome of the
        /// folder move with the inbox move's counts, kept items and reason added. While the old
        /// inbox still exists and the new one does not, the old inbox is handed back as the inbox
        /// to read.
        /// </summary>
        public static MoveOutcome RenameForVerdra(string preRoot, string verdraRoot, string preInbox, string verdraInbox, out string inboxFallback)
        {
            inboxFallback = null;
            var folders = Move(preRoot, verdraRoot);
            var mail = MoveInbox(preInbox, verdraInbox);
            folders.Moved += mail.Moved;
            folders.Kept.AddRange(mail.Kept);
            if (folders.Why == null) folders.Why = mail.Why;
            try
            {
                // Read back only while the old inbox exists and the new one does not, which means
                // the whole rename failed; after a partial merge the new inbox is used.
                if (!string.IsNullOrEmpty(preInbox) && Directory.Exists(preInbox) && !Directory.Exists(verdraInbox ?? ""))
                    inboxFallback = preInbox;
            }
            catch { inboxFallback = null; }
            return folders;
        }

        /// <summary>
        /// Move the INBOX: renamed whole when the new path does not exist yet, otherwise merged
        /// entry by entry without overwriting; empty folders left at the old path are removed.
        /// </summary>
        public static MoveOutcome MoveInbox(string oldDir, string newDir)
        {
            var o = new MoveOutcome { From = oldDir, To = newDir };
            if (string.IsNullOrEmpty(oldDir) || string.IsNullOrEmpty(newDir) || SameDir(oldDir, newDir)) return o;
            if (!Directory.Exists(oldDir))
            {
                // Nothing to carry: the old folder is already gone.
                return o;
            }
            if (!Directory.Exists(newDir))
            {
                MoveEntry(oldDir, newDir, o);
                // Directory.Move either moves the whole folder or throws into MoveEntry's catch;
                // when it failed and no destination was made, the move is marked as failed.
                o.Renamed = !Directory.Exists(oldDir);
                if (!o.Renamed && !Directory.Exists(newDir)) o.Failed = true;
                if (Directory.Exists(oldDir)) RemoveEmpty(oldDir);
                return o;
            }
            o.Merged = true;
            foreach (var e in Entries(oldDir)) MoveEntry(e, Path.Combine(newDir, Path.GetFileName(e)), o);
            RemoveEmpty(oldDir);
            return o;
        }

        private static MoveOutcome Join(MoveOutcome v, MoveOutcome o)
        {
            if (v == null) return o;
            // When the Verdra rename left something behind, the note names ITS folders.
            bool dangling = v.Failed || v.Why != null || v.Kept.Count > 0;
            // The counts and kept lists of both steps are added together; the first reason comes
            // from the Verdra step.
            var j = new MoveOutcome
            {
                Renamed = v.Renamed || o.Renamed,
                Merged = v.Merged || o.Merged,
                Failed = v.Failed || o.Failed,
                Moved = v.Moved + o.Moved,
                Why = v.Why ?? o.Why,
                From = dangling ? v.From : o.From, To = dangling ? v.To : o.To
            };
            j.Kept.AddRange(v.Kept);
            j.Kept.AddRange(o.Kept);
            return j;
        }

        // ----------

        /// <summary>The diagnostics line to write for one move, or null when there is nothing to say.</summary>
        public static string NoteFor(MoveOutcome o)
        {
            // A clean move, even one that renamed or merged items, writes nothing to the log.
            if (o == null || (o.Why == null && o.Kept.Count == 0)) return null;
            var oldR = o.From ?? OldRoot;
            var newR = o.To ?? NewRoot;
            if (o.Failed)
                return "ThisPc.MoveAtLoad — " + oldR + " was not moved to " + newR +
                       "; this session keeps the old folder, nothing deleted, tried again at the next load (" + o.Why + ")";
            return "ThisPc.MoveAtLoad — " + newR + " is in use; " + o.Kept.Count +
                   " thing(s) of the old folder could not be put in their place and stayed where they were, whole; tried again at the next load (" +
                   (o.Why ?? "the same name stands in the new folder: " + o.Kept[0]) + ")";
        }

        /// <summary>
        /// Moves this computer's folder from an old name to a new one.
        ///
        /// Robust means:
        /// <list type="bullet">
        /// <item>Best-effort only, and the open database handles are released first
        /// (<see cref="Db.LetGoOwnerLocks"/>) and re-taken once the move is done, whatever it said.</item>
        /// <item>Never deletes anything already at the destination.</item>
        /// <item>Merges when the destination exists: each entry the old folder holds is moved
        /// in, and an occupied destination is never overwritten — the thing at the old path is
        /// left there and noted.</item>
        /// <item>Any entry in the new folder that is not where it belongs is moved into place.</item>
        /// </list>
        /// </summary>
        public static MoveOutcome Move(string oldRoot, string newRoot)
        {
            // NTFS refuses to move a folder while any handle in it is open.
            var released = Db.LetGoOwnerLocks();
            try { return MoveCore(oldRoot, newRoot); }
            finally { Db.RetakeOwnerLocks(released, oldRoot, newRoot); }
        }

        private static MoveOutcome MoveCore(string oldRoot, string newRoot)
        {
            var o = new MoveOutcome { From = oldRoot, To = newRoot };
            if (string.IsNullOrEmpty(oldRoot) || string.IsNullOrEmpty(newRoot) || SameDir(oldRoot, newRoot)) return o;

            if (Directory.Exists(oldRoot))
            {
                if (!Directory.Exists(newRoot))
                {
                    // The rename becomes a failure only after the last attempt.
                    Exception last = null;
                    for (int i = 0; i < RenameAttempts && !o.Renamed; i++)
                    {
                        if (i > 0) System.Threading.Thread.Sleep(RenamePauseMs);
                        try
                        {
                            var parent = Path.GetDirectoryName(newRoot.TrimEnd('\\'));
                            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                            // Something created the destination between attempts; stop renaming
                            // and fall through to the merge, since the old folder still exists.
                            if (Directory.Exists(newRoot)) break;
                            Directory.Move(oldRoot, newRoot);
                            o.Renamed = true;
                        }
                        catch (Exception ex) { last = ex; }
                    }
                    // A destination that appeared during the retries is not a failure: the old
                    // folder is then merged into it below.
                    if (!o.Renamed && !Directory.Exists(newRoot))
                    {
                        o.Failed = true;
                        o.Why = last == null ? "the rename was refused" : last.GetType().Name + ": " + last.Message;
                        return o;
                    }
                }

                if (!o.Renamed && Directory.Exists(oldRoot))
                {
                    o.Merged = true;
                    // Each entry goes to its place in the new folder, never over an occupied one.
                    var o2 = new MoveOutcome();
                    // Entries are routed through HomeOf, so an old dbroot.txt lands as Library.txt
                    // and stray .log and .txt files land in Logs while they cross over.
                    foreach (var e in Entries(oldRoot)) MoveEntry(e, HomeOf(newRoot, Path.GetFileName(e), Directory.Exists(e)), o2);
                    o.Moved += o2.Moved;
                    o.Kept.AddRange(o2.Kept);
                    if (o2.Why != null) o.Why = o2.Why;
                    RemoveEmpty(oldRoot);
                }
            }

            // Runs even when nothing was moved, so a folder left in an earlier shape is brought to
            // the current layout at every load.
            if (Directory.Exists(newRoot))
            {
                // Sweep the NEW folder once more, against the build's current shape.
                var o3 = new MoveOutcome();
                foreach (var e in Entries(newRoot))
                {
                    var home = HomeOf(newRoot, Path.GetFileName(e), Directory.Exists(e));
                    // For example Root\CRASH REPORT becomes Root\Logs\Crash Reports, and
                    // Root\dbroot.txt becomes Root\Library.txt.
                    if (!SameDir(home, e)) MoveEntry(e, home, o3);
                }
                o.Moved += o3.Moved;
                o.Kept.AddRange(o3.Kept);
                if (o3.Why != null && o.Why == null) o.Why = o3.Why;

                // Patterns stays hidden under the new name too.
                var p = System.IO.Path.Combine(newRoot, PatternsName);
                // Directory.Move and merges may not carry the hidden attribute onto a freshly
                // created Patterns folder, so it is set again here.
                if (System.IO.Directory.Exists(p)) Hide(p);
            }

            return o;
        }

        private static List<string> Entries(string dir)
        {
            try { return new List<string>(Directory.GetFileSystemEntries(dir)); }
            catch { return new List<string>(); }
        }

        /// <summary>Where one entry of this computer's folder belongs: the pointer under its current
        /// name, .log and .txt files in Logs, and an old crash-report folder as a Crash Reports
        /// folder inside Logs.</summary>
        public static string HomeOf(string root, string name, bool isDir)
        {
            if (!isDir)
            {
                if (string.Equals(name, OldPointerName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, PointerName, StringComparison.OrdinalIgnoreCase))
                    return Path.Combine(root, PointerName);
                var ext0 = (Path.GetExtension(name) ?? "").ToLowerInvariant();
                // Any .txt file other than a pointer is treated as a log.
                if (ext0 == ".log" || ext0 == ".txt") return Path.Combine(Path.Combine(root, LogsName), name);
                return Path.Combine(root, name);
            }
            // "CRASH REPORT (not AutoCAD)" keeps its suffix in the new spelling.
            if (name.StartsWith(OldCrashName, StringComparison.OrdinalIgnoreCase))
            {
                var suffix = name.Substring(OldCrashName.Length);
                // The suffix is matched after trimming and ignoring case, then written in the
                // current spelling; any other suffix is kept verbatim.
                if (string.Equals(suffix.Trim(), "(not AutoCAD)", StringComparison.OrdinalIgnoreCase)) suffix = NotAutoCadSuffix;
                return Path.Combine(Path.Combine(root, LogsName), CrashReportsName + suffix);
            }
            return Path.Combine(root, name);
        }

        /// <summary>
        /// One entry from the old place to its new one. An occupied destination is never
        /// overwritten, except by a newer pointer file; a log file that collides gets a free
        /// numbered name.
        /// </summary>
        private static void MoveEntry(string src, string dst, MoveOutcome o)
        {
            if (SameDir(src, dst)) return;
            try
            {
                var parent = Path.GetDirectoryName(dst);

                // The WHOLE FOLDER is tried first; otherwise it is merged entry by entry.
                if (Directory.Exists(src))
                {
                    if (!Directory.Exists(dst) && !File.Exists(dst))
                    {
                        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                        // A folder move across volumes or onto a locked path throws; the empty
                        // destination is then created so the loop below carries the content over
                        // entry by entry.
                        try { Directory.Move(src, dst); o.Moved++; return; }
                        catch (IOException) { Directory.CreateDirectory(dst); }          // different volume
                        catch (UnauthorizedAccessException) { Directory.CreateDirectory(dst); }
                    }
                    if (Directory.Exists(dst))
                    {
                        foreach (var e in Entries(src)) MoveEntry(e, Path.Combine(dst, Path.GetFileName(e)), o);
                        TryRemoveEmpty(src);
                        return;
                    }
                    // The destination is a file with the folder's name, so the folder cannot go
                    // there and stays whole at its old path.
                    o.Kept.Add(src);
                    return;
                }
                if (!File.Exists(src)) return;

                if (!File.Exists(dst) && !Directory.Exists(dst))
                {
                    if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                    File.Move(src, dst);
                    // The pointer name never reaches here while the destination exists, so a file
                    // moved here lands at the new name before any older copy is compared.
                    o.Moved++;
                    return;
                }

                // A pointer with the newer write time replaces the one in the new folder.
                if (string.Equals(Path.GetFileName(dst), PointerName, StringComparison.OrdinalIgnoreCase) && File.Exists(dst)
                    && File.GetLastWriteTimeUtc(src) > File.GetLastWriteTimeUtc(dst))
                {
                    // Copy-then-delete rather than Move, because File.Move refuses an existing
                    // destination; if the delete fails, the catch records the source as kept while
                    // the destination already holds its content.
                    File.Copy(src, dst, true);
                    File.Delete(src);
                    o.Moved++;
                    return;
                }

                // Only files bound for a Logs folder get a numbered name; FreeName returns null
                // after " (99)", and the file then stays behind like any other collision.
                if (InLogs(dst)) { var alt = FreeName(dst); if (alt != null) { File.Move(src, alt); o.Moved++; return; } }
                o.Kept.Add(src);        // the thing in the new folder wins
            }
            catch (Exception ex)
            {
                if (o.Why == null) o.Why = src + ": " + ex.GetType().Name + ": " + ex.Message;
                o.Kept.Add(src);
            }
        }

        /// <summary>Is a file path inside a Logs folder (up to three levels above it)?</summary>
        private static bool InLogs(string path)
        {
            try
            {
                var dir = Path.GetDirectoryName(path);
                // Looks at the parent, grandparent and great-grandparent folders, which covers
                // Logs\Crash Reports\<report>\file.
                for (int i = 0; i < 3 && !string.IsNullOrEmpty(dir); i++, dir = Path.GetDirectoryName(dir))
                    if (string.Equals(Path.GetFileName(dir), LogsName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>First " (2)", " (3)", … name that exists in neither form.</summary>
        public static string FreeName(string path)
        {
            var dir = Path.GetDirectoryName(path) ?? "";
            var baseName = Path.GetFileNameWithoutExtension(path);
            var ext = Path.GetExtension(path);
            // Numbers from 2 to 99; null means all of them are taken.
            for (int i = 2; i < 100; i++)
            {
                var alt = Path.Combine(dir, baseName + " (" + i + ")" + ext);
                if (!File.Exists(alt) && !Directory.Exists(alt)) return alt;
            }
            return null;
        }

        private static void TryRemoveEmpty(string dir)
        {
            // Deletes only a folder that is empty at that moment, without recursion, so content
            // that appears is never removed.
            try { if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir, false); }
            catch { }
        }

        private static void RemoveEmpty(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return;
                // Children first, so a tree of empty folders is removed from the bottom up; any
                // folder holding a file survives with its parents.
                foreach (var d in Directory.GetDirectories(dir)) RemoveEmpty(d);
                TryRemoveEmpty(dir);
            }
            catch { }
        }
    }
}
