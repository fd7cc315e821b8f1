using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The switch from the old library's folders to the new one's.
    ///
    /// A library still in the old shape, with a database, is COPIED into the new layout. The
    /// files are read and hashed, and the new library is built beside the old one. Only then is
    /// the suite pointed at it. The old library is never written, so half a copy cannot hurt
    /// it, and <see cref="SwitchTo"/> takes the old one back if the switch goes wrong. What is
    /// already copied stays on disk, and the next try skips every file that has already arrived.
    ///
    /// <para><b>The names keep what they said.</b> A photo or block that a work records is named
    /// by that work's code, and a symbol by its own. Every other file keeps its name under its
    /// kind's new folder.</para>
    /// </summary>
    public static class LibraryMove
    {
        public const string DefaultName = "Office Library";

        /// <summary>Hidden note written INTO the new library while it is being copied. It names
        /// the old library being moved from. <see cref="IsOurUnfinished"/> reads it, so a second
        /// press resumes this copy instead of starting a new folder alongside.</summary>
        public const string JournalName = "library.moving";

        /// <summary>The settings key under which the suite last OFFERED the move. A press of [No]
        /// therefore keeps the offer from coming back at every start.</summary>
        public const string OfferedKey = "library_tidy_offered";

        // =====================================================================
        //  Where the new one goes
        // =====================================================================

        /// <summary>A folder beside the old library named <see cref="DefaultName"/>. It is
        /// numbered on while that name is taken by a folder that is neither empty nor an
        /// unfinished copy of this library.</summary>
        public static string DefaultTarget(string oldRoot)
        {
            // The trailing backslash is trimmed first, so the parent of "D:\Lib\" is "D:\" and not
            // "D:\Lib".
            string parent = Path.GetDirectoryName((oldRoot ?? "").TrimEnd('\\'));
            // A drive root has no parent; the new folder is then made inside it.
            if (string.IsNullOrEmpty(parent)) parent = oldRoot ?? "";
            string candidate = Path.Combine(parent, DefaultName);
            for (int i = 2; i < 100; i++)
            {
                // A name is taken only while it is a non-empty folder that is not this library's
                // own unfinished copy. A half-done copy is therefore reused, not numbered around.
                if (!Directory.Exists(candidate) || IsOurUnfinished(candidate, oldRoot) || IsEmptyDir(candidate)) break;
                candidate = Path.Combine(parent, DefaultName + " " + i.ToString(CultureInfo.InvariantCulture));
            }
            return candidate;
        }

        static bool IsEmptyDir(string d)
        {
            // A folder that cannot be listed counts as not empty, so it is never picked or
            // accepted as a target.
            try { return Directory.Exists(d) && Directory.GetFileSystemEntries(d).Length == 0; }
            catch { return false; }
        }

        /// <summary>True when the folder holds an UNFINISHED copy of this old library, that is,
        /// when the note it was started under names this one. A finished copy deletes the note,
        /// so it is never mistaken for one to resume.</summary>
        public static bool IsOurUnfinished(string newRoot, string oldRoot)
        {
            try
            {
                string note = Path.Combine(newRoot, JournalName);
                if (!File.Exists(note)) return false;
                // The note is trimmed of the line end and trailing backslash on both sides and
                // compared case-insensitively, since Windows paths are.
                return string.Equals((File.ReadAllText(note, Encoding.UTF8) ?? "").Trim().TrimEnd('\\'),
                                     (oldRoot ?? "").TrimEnd('\\'),
                                     StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>True when this path is one Windows would accept as a folder. Only the drive
        /// may keep a colon, no part may hold a bad name character, and no part may end in a dot
        /// or a space, which Windows strips.</summary>
        internal static bool IsWindowsFolderName(string path)
        {
            if (string.IsNullOrWhiteSpace(path)
                || LibraryLayout.HasBadPathChars(path)) return false;
            for (int i = 0; i < path.Length; i++)
                if (path[i] == ':' && !(i == 1 && char.IsLetter(path[0]))) return false;   // only the drive keeps a colon
            string[] parts = path.Split(new[] { '\\', '/' });
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i];
                if (p.Length == 0) continue;                            // the \\ of a path's start
                if (p == "." || p == "..") continue;                     // Windows resolves these
                if (i == 0 && p.Length == 2 && p[1] == ':') continue;  // the drive itself
                if (p.IndexOfAny(LibraryLayout.BadNameChars) >= 0) return false;
                if (p.EndsWith(".", StringComparison.Ordinal) || p.EndsWith(" ", StringComparison.Ordinal)) return false;   // Windows strips a trailing . or space
            }
            return true;
        }

        /// <summary>What is wrong with the place a new library was asked to go, or null when
        /// nothing is. The following are refused: a name Windows cannot take, the library's own
        /// folder, a folder inside the library or holding it, a file, and a folder that already
        /// holds something other than an unfinished copy of this library.</summary>
        public static string TargetProblem(string oldRoot, string newRoot)
        {
            if (string.IsNullOrWhiteSpace(newRoot)) return "Name the new library's folder.";
            if (!IsWindowsFolderName(newRoot.Trim()))
                return "That is not a folder name Windows accepts.";
            string full;
            try { full = Path.GetFullPath(newRoot.Trim()); }
            catch { return "That is not a folder name Windows accepts."; }
            // Both paths end in one backslash before comparing, so "D:\Lib" is not taken to hold
            // "D:\Library".
            string old = (oldRoot ?? "").TrimEnd('\\') + "\\";
            string now = full.TrimEnd('\\') + "\\";
            if (string.Equals(old, now, StringComparison.OrdinalIgnoreCase))
                return "That is the library itself; pick a new folder beside it.";
            if (now.StartsWith(old, StringComparison.OrdinalIgnoreCase))
                return "The new library cannot sit inside the old one.";
            // Refusing a target that contains the old root keeps the new library's own files from
            // being swept into the copy.
            if (old.StartsWith(now, StringComparison.OrdinalIgnoreCase))
                return "The new library cannot hold the old one.";
            if (File.Exists(full)) return "A file of that name is there.";
            // An unfinished copy of this same library is accepted, so a stopped move can be
            // resumed into its own folder.
            if (Directory.Exists(full) && !IsEmptyDir(full) && !IsOurUnfinished(full, oldRoot))
                return "That folder is not empty; pick a new or empty one.";
            return null;
        }

        // =====================================================================
        //  Who is asked
        // =====================================================================

        /// <summary>True when the library is still in the old shape and holds a database worth
        /// moving. A library already in the new layout, one without a database, and one that
        /// already names where it moved to are not asked.</summary>
        public static bool NeedsMove(string root)
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return false;
            if (LibraryHome.IsNewLayout(root)) return false;
            if (!File.Exists(Path.Combine(root, "landscape_suite.db"))) return false;
            // Another seat got there first: a folder that already points at its new library is
            // not asked a second time.
            if (!string.IsNullOrEmpty(LibraryHome.MovedToFolder(root))) return false;
            return true;
        }

        /// <summary>True when the library in use should be asked about now.</summary>
        public static bool ShouldOfferNow()
        {
            // A test rig holds its libraries on purpose, and none of them is ever asked whether
            // to move.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LANDSCAPESUITE_TEST_ROOT"))) return false;
            return ShouldOffer(Db.LibraryRoot, Db.GetSetting(OfferedKey));
        }

        /// <summary>ShouldOfferNow's rule without the Db to read. It takes an old-shape library
        /// that needs the move, and it asks EXACTLY ONCE: once the offer is recorded, it is not
        /// made again.</summary>
        public static bool ShouldOffer(string root, string offeredSetting)
        {
            // The offer is made only while no time is recorded under OfferedKey, whatever the
            // answer was.
            return NeedsMove(root)
                && string.IsNullOrEmpty(offeredSetting);
        }

        public static void MarkOffered()
        {
            // A failure to record is only noted, so the worst case is the same offer at the next
            // start.
            try { Db.SetSetting(OfferedKey, DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)); }
            catch (Exception ex) { Fault.Note("LibraryMove.MarkOffered — the offer may be made again at the next start", ex); }
        }

        // =====================================================================
        //  What to copy
        // =====================================================================

        /// <summary>Where a stored path stands in the OLD library, as a relative path with /.
        /// Returns null when the path lives outside. A relative value is taken as it is. For an
        /// absolute value, the old library's own prefix is stripped FIRST. Only when that does
        /// not match is the path's tail under a library tree asked for.</summary>
        internal static string OldRelOf(string oldRoot, string stored)
        {
            if (string.IsNullOrEmpty(stored)) return null;
            if (LibraryLayout.HasBadPathChars(stored)) return null;
            // Forward slashes are turned into backslashes first, so the rooted test and the prefix
            // match see one form.
            string s = stored.Trim().Replace('/', '\\');
            if (!Path.IsPathRooted(s))
                return s.TrimStart('\\').Replace('\\', '/');
            string prefix = (oldRoot ?? "").TrimEnd('\\') + "\\";
            // The library's own prefix wins. The tail search below is used only for absolute paths
            // that were stored under some other drive letter or share.
            if (s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return s.Substring(prefix.Length).Replace('\\', '/');
            string tail = LibraryHome.TailOf(s);
            return tail == null ? null : tail.Replace('\\', '/');
        }

        /// <summary>The plan for a copy. It lists every file of the old trees with its place in
        /// the new layout, what is left behind, and how many stored paths change.</summary>
        public static Plan Build(string oldRoot, string newRoot)
        {
            var p = new Plan { OldRoot = (oldRoot ?? "").TrimEnd('\\'), NewRoot = (newRoot ?? "").TrimEnd('\\') };
            if (!NeedsMove(p.OldRoot))
            {
                p.Refused = "this library is already in the new layout, or holds no database";
                return p;
            }
            p.OldDb = Path.Combine(p.OldRoot, "landscape_suite.db");

            // =================================================================
            //  The old library, as files — every tree, every depth, in full.
            // =================================================================
            var known = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var tree in OldTrees)
            {
                string treePath = Path.Combine(p.OldRoot, tree);
                if (!Directory.Exists(treePath)) continue;
                foreach (var fi in SafeFiles(treePath))
                {
                    // The relative path comes from cutting the old root plus one separator off the
                    // full name. This relies on OldRoot having been trimmed of its trailing
                    // backslash above.
                    string rel = fi.FullName.Substring(p.OldRoot.Length + 1).Replace('\\', '/');
                    known[rel] = fi;
                }
            }

            // =================================================================
            //  What the database says about them.
            // =================================================================
            LandscapeSuite.Data.Db.MoveRefs refs = Db.ReadMoveRefs(p.OldDb);
            var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in refs.Values)
            {
                var rel = OldRelOf(p.OldRoot, kv.Key);
                if (rel == null) continue;
                // A stored path that finds a file on disk marks that file as referenced. Photos,
                // symbols and blocks need that mark to be carried over at all.
                if (known.ContainsKey(rel)) { referenced.Add(rel); continue; }
                if (!IsUnderTree(rel)) continue;                     // outside the library's trees
                // Dangling is counted in rows, not distinct paths, because each value carries the
                // number of rows that store it.
                p.Dangling += kv.Value;                              // a file the library recorded but never kept
            }
            var cats = new Dictionary<string, Category>(StringComparer.Ordinal);
            foreach (var c in refs.Categories) cats[c.Id] = c;
            var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<string, string> Claim = (oldRel, newRel) =>
            {
                // Claims are made in order: works' photos and blocks, then symbols, then
                // everything else by folder. A file reached a second time keeps the name its first
                // claim gave it.
                if (p.Map.ContainsKey(oldRel)) return;               // a file is copied at most once — whichever row asked first names it
                // Two old files that would land on one new name are told apart here. If
                // "Photos/A/x.jpg" is already claimed, the next becomes "Photos/A/x (2).jpg".
                string paired = FreeRel(LibraryLayout.SafeRel(newRel), claimed);
                claimed.Add(paired);
                p.Map[oldRel] = paired;
            };
            // A photo or block that a work records is named by that work's code. The codes are
            // numbered per domain and kind, so they are counted here.
            var codeNext = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var kv in refs.Items)
            {
                if (!refs.ItemFiles.TryGetValue(kv.Key, out var its) || its.Count == 0) continue;
                // A code is taken only when the first qualifying file of the work turns up, so a
                // work with no photo or block on disk uses no number.
                string code = null, tag = null;                      // the work wears one code across all its files
                int idx = 0;
                foreach (var itOld in its)
                {
                    var rel = OldRelOf(p.OldRoot, itOld);
                    if (rel == null) continue;
                    if (!known.ContainsKey(rel) || p.Map.ContainsKey(rel)) continue;   // no file here, or already spoken for
                    bool isPhoto = rel.StartsWith("Photos/", StringComparison.OrdinalIgnoreCase)
                                   && !rel.StartsWith("Photos/Brands/", StringComparison.OrdinalIgnoreCase);
                    bool isBlock = rel.StartsWith("Blocks/", StringComparison.OrdinalIgnoreCase);
                    if (!isPhoto && !isBlock) continue;             // only photos and blocks are named by their work
                    if (code == null)
                    {
                        string dom, kind;
                        tag = DomainOf(kv.Value, cats, out dom, out kind);
                        // The counter is kept per domain and kind. The first work counted in a
                        // pair gets 1, the next gets 2, and so on, whatever order the other pairs
                        // come in.
                        codeNext.TryGetValue(dom + "-" + kind, out var n); n++; codeNext[dom + "-" + kind] = n;
                        code = LibraryLayout.Code(dom, kind, n);
                    }
                    var ext0 = System.IO.Path.GetExtension(rel).ToLowerInvariant();
                    if (isBlock) Claim(rel, "Drawn/Blocks/" + tag + "/" + code + ext0);
                    else         Claim(rel, "Photos/" + tag + "/" + code + "-" + (++idx) + ext0);   // the work's photos are numbered 1, 2, …
                }
            }
            var symCodeNext = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var kv in refs.Symbols)
            {
                var rel = OldRelOf(p.OldRoot, kv.Value);
                if (rel == null) continue;
                if (!known.ContainsKey(rel) || p.Map.ContainsKey(rel)) continue;
                if (!rel.StartsWith("Symbols/", StringComparison.OrdinalIgnoreCase)) continue;
                string dom, kind;
                string tag = DomainOf(kv.Key, cats, out dom, out kind);
                // Symbols are numbered with their own counter, apart from works, so a symbol's
                // number never depends on how many photos or blocks came first.
                symCodeNext.TryGetValue(dom + "-" + kind, out var n); n++; symCodeNext[dom + "-" + kind] = n;
                Claim(rel, "Drawn/Symbols/" + tag + "/" + LibraryLayout.Code(dom, kind, n) + System.IO.Path.GetExtension(rel).ToLowerInvariant());
            }
            foreach (var f in known)
            {
                string rel = f.Key;
                if (p.Map.ContainsKey(rel)) continue;
                string dest = NewRelByFolder(rel, referenced.Contains(rel));
                if (dest == null) { p.LeftFiles++; p.LeftBytes += f.Value.Length; continue; }
                Claim(rel, dest);
            }
            foreach (var f in p.Map)
            {
                // Every key of Map came from known, so this lookup only guards against a claim for
                // a file no longer listed.
                if (!known.TryGetValue(f.Key, out var fi)) continue;
                p.Files.Add(new FileMove { From = fi.FullName, To = f.Value.Replace('/', '\\'),
                                           Bytes = fi.Length, WrittenUtc = fi.LastWriteTimeUtc });
                p.Bytes += fi.Length;
            }
            // The files are ordered by destination, so the copy and the dry-run listing walk the
            // new layout folder by folder.
            p.Files.Sort((a, b) => string.Compare(a.To, b.To, StringComparison.OrdinalIgnoreCase));

            // =================================================================
            //  What changes in the database when this copy lands.
            // =================================================================
            foreach (var kv in refs.Values)
            {
                var rel = OldRelOf(p.OldRoot, kv.Key);
                // A row counts as rewritten only when its new path differs from what is stored, so
                // a value already equal to its new relative path adds nothing.
                if (rel != null && p.Map.TryGetValue(rel, out var paired) && !string.Equals(paired, kv.Key, StringComparison.Ordinal))
                {
                    p.PathRows += kv.Value;
                    if (Path.IsPathRooted(kv.Key)) p.AbsoluteRows += kv.Value;   // an absolute path, made relative
                }
            }
            if (p.Dangling > 0)
                p.Notes.Add(p.Dangling + " stored path(s) name a library file that is not on disk; they are left as they are.");
            return p;
        }

        static bool IsUnderTree(string rel)
        {
            foreach (var tree in OldTrees)
                if (rel.StartsWith(tree + "/", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        static string FreeRel(string rel, HashSet<string> taken)
        {
            // If the name is not taken it is returned unchanged, so most files keep exactly the
            // name Claim proposed.
            if (!taken.Contains(rel)) return rel;
            string dir = rel.LastIndexOf('/') < 0 ? "" : rel.Substring(0, rel.LastIndexOf('/') + 1);
            string f = rel.Substring(dir.Length);
            string stem = Path.GetFileNameWithoutExtension(f), ext = Path.GetExtension(f);
            for (int i = 2; i < 10000; i++)
            {
                string cand = dir + stem + " (" + i.ToString(CultureInfo.InvariantCulture) + ")" + ext;
                if (!taken.Contains(cand)) return cand;
            }
            // After "(2)" to "(9999)" are all taken, six characters of a new Guid make the name
            // distinct instead.
            return dir + stem + " " + Guid.NewGuid().ToString("N").Substring(0, 6) + ext;
        }

        /// <summary>The domain and kind codes of a work's category. The top category gives the
        /// domain, and the work's own category gives the kind. The domain's folder is
        /// returned.</summary>
        static string DomainOf(string categoryId, Dictionary<string, Category> cats, out string dom, out string kind)
        {
            Category c = null;
            if (categoryId != null) cats.TryGetValue(categoryId, out c);
            Category top = c; int guard = 0;
            // The guard stops the walk after 20 parents, so a category chain that loops back on
            // itself cannot hang the plan.
            while (top != null && top.ParentId != null && guard++ < 20)
            {
                if (!cats.TryGetValue(top.ParentId, out var parent)) break;
                top = parent;
            }
            // An unknown category gives empty names to the code functions rather than null.
            dom = LibraryLayout.DomainCode(top == null ? "" : top.Name);
            kind = LibraryLayout.KindCode(c == null ? "" : c.Name);
            return LibraryHome.DomainFolder(top == null ? null : top.Name);
        }

        /// <summary>One file to copy: where it is, where it goes, and its size and last write
        /// before the copy.</summary>
        public sealed class FileMove
        {
            public string From, To;
            public long   Bytes;
            /// <summary>The file's own last write, before the copy. A file already in place
            /// with the same size and stamp is not copied again.</summary>
            public DateTime WrittenUtc;
        }

        public sealed class Plan
        {
            public string OldRoot, NewRoot, OldDb;
            public long Bytes;
            public int PathRows, AbsoluteRows, Dangling, LeftFiles;
            public long LeftBytes;
            public string Refused;
            public readonly List<FileMove> Files = new List<FileMove>();
            public readonly Dictionary<string, string> Map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public readonly List<string> Notes = new List<string>();
        }

        /// <summary>Where a file sitting in one old folder belongs in the new layout, or null
        /// when it is left behind.</summary>
        internal static string NewRelByFolder(string rel, bool referenced)
        {
            var parts = rel.Split('/');
            string top = parts[0];
            // sub is the path below the top folder. For "Hatches/Wood/oak.pat" it is
            // "Wood/oak.pat", so subfolders are kept under the new place.
            string sub = parts.Length > 1 ? rel.Substring(top.Length + 1) : "";
            string name = parts[parts.Length - 1];
            string ext = (Path.GetExtension(name) ?? "").ToLowerInvariant();
            switch (top.ToLowerInvariant())
            {
                case "hatches":
                {
                    // Old band patterns and LSB_ files are not carried over.
                    if (parts.Length > 2 && string.Equals(parts[1], "Old Band Patterns", StringComparison.OrdinalIgnoreCase)) return null;
                    if (name.StartsWith("LSB_", StringComparison.OrdinalIgnoreCase)) return null;
                    // A generated pattern or a factory pattern that nothing points at stays behind.
                    if (!referenced && ext == ".pat" && Lay.TrueSizeLook.IsGeneratedPattern(Path.GetFileNameWithoutExtension(name))) return null;
                    if (!referenced && ext == ".pat" && AcadPatterns.IsAcad(Path.GetFileNameWithoutExtension(name))) return null;
                    return "Drawn/Hatches/" + sub;
                }
                case "linetypes": return "Drawn/Linetypes/" + sub;
                case "tiles":     return "Drawn/Tiles/" + sub;
                case "callouts":  return "Drawn/Callouts/" + sub;
                case "plot styles": return "Drawn/Plot Styles/" + sub;
                case "presentation": return "Presentation/" + sub;
                case "fromprojects": return "From Projects/" + sub;
                case "thumbs":
                    // Logs and text notes about the cache are not part of the library.
                    if (ext == ".log" || ext == ".txt") return null;
                    // A thumbnail sitting directly in Thumbs is sorted by its own name. One in a
                    // subfolder is sorted by that subfolder.
                    if (parts.Length == 2) return "Thumbnails/" + LibraryHome.ThumbKindOf(name) + "/" + name;
                    return "Thumbnails/" + LibraryHome.ThumbSubNew(parts[1]).Replace('\\', '/') + "/"
                           + rel.Substring(top.Length + parts[1].Length + 2);
                case "photos":
                    // Brand photos keep their place; other photos go only when something points at them.
                    if (parts.Length > 2 && string.Equals(parts[1], "Brands", StringComparison.OrdinalIgnoreCase))
                        return "Photos/" + sub;
                    if (!referenced) return null;
                    if (ext == ".txt") return null;
                    return "Photos/" + sub;
                case "symbols":
                    if (!referenced) return null;                    // nothing points at it
                    // Symbols and blocks that no work or symbol row named are handled here. They
                    // land flat under Other with their own file name.
                    return "Drawn/Symbols/Other/" + name;
                case "blocks":
                    if (!referenced) return null;                    // nothing points at it
                    return "Drawn/Blocks/Other/" + name;
                default:          return null;                       // not one of the library's trees
            }
        }

        // The old library's trees. Whatever else sits beside them stays where it is.
        static readonly string[] OldTrees = new[] { "Symbols", "Blocks", "Callouts", "Tiles",
                                                    "Hatches", "Linetypes", "Plot Styles",
                                                    "Photos", "Thumbs", "Presentation", "FromProjects" };

        /// <summary>Every file under a folder, at every depth. A folder that cannot be read
        /// whole is noted, and what was read is kept.</summary>
        static List<FileInfo> SafeFiles(string dir)
        {
            var acc = new List<FileInfo>();
            try { foreach (var f in new DirectoryInfo(dir).GetFiles("*", SearchOption.AllDirectories)) acc.Add(f); }
            catch (Exception ex) { Fault.Note("LibraryMove — " + dir + " could not be read whole", ex); }
            return acc;
        }

        public static string Mb(long bytes)
        {
            double mb = bytes / 1048576.0;
            // Below 10 MB one decimal is shown, e.g. "3.4 MB". Above it whole megabytes, e.g.
            // "1,250 MB".
            return mb.ToString(bytes < 10L * 1048576 ? "#,##0.0" : "#,##0", CultureInfo.InvariantCulture) + " MB";
        }

        /// <summary>One line for the box the suite shows before a long copy. It tells how much
        /// is to move and where to, and how many stored paths are rewritten. The time is reckoned
        /// at about 10 MB a second and is never counted below a minute.</summary>
        public static string Numbers(Plan p)
        {
            var ci = CultureInfo.InvariantCulture;
            // At 10 MB a second, 3,000 MB is 300 seconds, which gives 5 minutes. 100 MB is 10
            // seconds, which rounds up to the minimum of 1.
            int est = Math.Max(1, (int)Math.Ceiling((p.Bytes / 1048576.0) / 10.0 / 60.0));
            return Mb(p.Bytes) + " copied to " + p.NewRoot
                + " · " + p.Files.Count.ToString("#,##0", ci) + " files checked"
                + " · " + p.PathRows.ToString("#,##0", ci) + " stored paths rewritten ("
                + p.AbsoluteRows.ToString("#,##0", ci) + " made relative)"
                + " · a copy of the database first · the old folder is kept until you remove it."
                + " About " + est.ToString(ci) + " minute" + (est == 1 ? "" : "s") + ".";
        }

        /// <summary>The text shown before the suite is held for a copy. It uses the same
        /// arithmetic as <see cref="Numbers"/>.</summary>
        public static string HoldWords(Plan p)
        {
            var ci = CultureInfo.InvariantCulture;
            long bytes = p == null ? 0 : p.Bytes;
            // HoldWords takes a null plan as 0 bytes, which still reads as about 1 minute.
            int est = Math.Max(1, (int)Math.Ceiling((bytes / 1048576.0) / 10.0 / 60.0));
            return "Before you press: other seats sharing this library should not be working in it while it moves; "
                 + "afterwards they follow its note to the new library by themselves. "
                 + "The suite is held while the copy runs: " + Mb(bytes) + " to copy, about "
                 + est.ToString(ci) + " minute" + (est == 1 ? "" : "s") + " on this PC's disk, longer on a server.";
        }

        /// <summary>The dry run's listing. It gives every file, old position first, and an
        /// account of what would be refused or left behind.</summary>
        public static string Report(Plan p)
        {
            var sb = new StringBuilder();
            sb.Append("THE LIBRARY'S MOVE — DRY RUN (nothing copied)\r\n");
            sb.Append("from ").Append(p.OldRoot).Append("\r\nto   ").Append(p.NewRoot).Append("\r\n");
            if (p.Refused != null) { sb.Append("REFUSED: ").Append(p.Refused).Append("\r\n"); return sb.ToString(); }
            sb.Append(Numbers(p)).Append("\r\n");
            sb.Append("left in the old library (nothing points at them, or generated): ")
              .Append(p.LeftFiles).Append(" files, ").Append(Mb(p.LeftBytes)).Append("\r\n");
            foreach (var n in p.Notes) sb.Append("note: ").Append(n).Append("\r\n");
            sb.Append("\r\n");
            var oldOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // This reverses Map into backslash form so each destination in Files can be matched
            // back to its old relative path.
            foreach (var kv in p.Map) oldOf[kv.Value.Replace('/', '\\')] = kv.Key;
            foreach (var f in p.Files)
            {
                oldOf.TryGetValue(f.To, out var oldRel);
                sb.Append(oldRel ?? f.From).Append("  →  ").Append(f.To).Append("\r\n");
            }
            return sb.ToString();
        }

        // =====================================================================
        //  Copying
        // =====================================================================

        public sealed class Progress
        {
            public string Step;
            public int Done, Total;
            public long Bytes, TotalBytes;
        }

        public sealed class Outcome
        {
            public bool Done, Cancelled;
            public string Why;
            public int Copied, AlreadyThere;
            public long Bytes;
            public int PathRows, MadeRelative;
            public string BeforeCopy;
            public TimeSpan Took;
        }

        /// <summary>Copies the library into its new place and builds the new database there.
        /// The old library is never touched, so it, and every seat still reading it, keeps
        /// working while the copy runs. Files already in place are skipped. The database is
        /// copied again and checked before it is put in place, so a failed earlier copy is
        /// simply replaced. Runs off the UI thread.</summary>
        public static LibraryMove.Outcome Execute(Plan p, Action<Progress> report, CancellationToken stop)
        {
            var o = new LibraryMove.Outcome();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var pr = new LibraryMove.Progress { Total = p.Files.Count, TotalBytes = p.Bytes };
            // A failure inside the progress callback is swallowed, so a broken display never stops
            // the copy.
            Action<string> step = s => { pr.Step = s; if (report != null) try { report(pr); } catch { } };
            try
            {
                // The plan's checks are run again at run time, because the target folder may have
                // filled up or changed since the plan was built.
                if (p.Refused != null) throw new InvalidOperationException(p.Refused);
                string self = TargetProblem(p.OldRoot, p.NewRoot);
                if (self != null) throw new InvalidOperationException(self);
                CheckSpace(p);
                Directory.CreateDirectory(p.NewRoot);
                // A hidden note naming the library this is a copy OF, so a second try takes the
                // same folder again.
                string journal = Path.Combine(p.NewRoot, JournalName);
                // The attributes are cleared first because File.WriteAllText refuses to overwrite
                // a hidden file.
                if (File.Exists(journal)) File.SetAttributes(journal, FileAttributes.Normal);
                File.WriteAllText(journal, p.OldRoot, Encoding.UTF8);
                // The note is hidden only as a courtesy. A failure here does not stop the copy.
                try { File.SetAttributes(journal, File.GetAttributes(journal) | FileAttributes.Hidden); } catch { }

                foreach (var f in p.Files)
                {
                    stop.ThrowIfCancellationRequested();
                    string dst = Path.Combine(p.NewRoot, f.To);
                    if (CopyChecked(f, dst)) o.Copied++; else o.AlreadyThere++;
                    o.Bytes += f.Bytes;
                    pr.Done++; pr.Bytes = o.Bytes;
                    // Progress is reported every 25 files and on the last one, not for every file.
                    if (pr.Done % 25 == 0 || pr.Done == pr.Total) step("Copying");
                }
                // The new library's folders, so every shelf exists even where no file landed.
                foreach (var d in LibraryHome.Seven) Directory.CreateDirectory(Path.Combine(p.NewRoot, d));
                foreach (var k in LibraryHome.DrawnKinds) Directory.CreateDirectory(Path.Combine(Path.Combine(p.NewRoot, "Drawn"), k));
                foreach (var s in BackupShelves.ShelfNames) Directory.CreateDirectory(Path.Combine(BackupShelves.Root(p.NewRoot), s));
                // This is the last point to stop before the database work begins. Everything
                // copied so far stays and is skipped next time.
                stop.ThrowIfCancellationRequested();

                // The new library's database: first a snapshot of the old one, kept on the
                // backup shelf. Then the copy has every stored path lead to where its file
                // just landed.
                step("Copying the database");
                string before = BackupShelves.CopyPath(BackupShelves.BeforeAChange(p.NewRoot), "Library Before the Move", DateTime.Now, ".db");
                // The snapshot is taken from the old database and kept on the backup shelf. The
                // staged copy is made from this snapshot, never from the live file.
                LandscapeSuite.Data.Db.SnapshotDbFile(p.OldDb, before);
                o.BeforeCopy = before;

                // Built and verified under a name no seat reads, and put in place last.
                string staged = Path.Combine(p.NewRoot, "library.db.partial");
                // A .partial left by an earlier failed run is thrown away, so each run rebuilds
                // the database from a fresh snapshot.
                if (File.Exists(staged)) File.Delete(staged);
                File.Copy(before, staged);
                step("Rewriting the stored paths");
                string oldRootNow = p.OldRoot;
                var relMap = p.Map;
                // The rewrite returns null for any value that leads to no moved file. Such values
                // are left as they are.
                var rew = Db.RewriteDbPaths(staged, v =>
                {
                    var rel = OldRelOf(oldRootNow, v);
                    return rel != null && relMap.TryGetValue(rel, out var np) ? np : null;
                });
                o.PathRows = rew.Rows; o.MadeRelative = rew.WereAbsolute;

                step("Checking the database");
                // Row counts per table must match the snapshot exactly. A rewrite that dropped or
                // added rows stops the move before anything is put in place.
                var before2 = Db.TableCounts(before);
                var now = Db.TableCounts(staged);
                foreach (var t in before2)
                    if (!now.TryGetValue(t.Key, out var after) || after != t.Value)
                        throw new IOException("the copied database lost rows in " + t.Key + " (" + t.Value + " → " + after + ")");
                string check = Db.QuickCheck(staged);
                if (!string.Equals(check, "ok", StringComparison.OrdinalIgnoreCase))
                    throw new IOException("the copied database is not sound: " + check);
                // Every rewritten value must find its file in the new library. Otherwise the
                // database would point at nothing.
                foreach (var v in rew.NewValues)
                    if (!File.Exists(Path.Combine(p.NewRoot, v.Replace('/', '\\'))))
                        throw new IOException("a rewritten path does not find its file: " + v);

                WriteIdentity(p);
                WriteMap(p);

                stop.ThrowIfCancellationRequested();
                // library.db appears only here, after every check, and SwitchTo accepts the new
                // library only when this file exists.
                File.Move(staged, Path.Combine(p.NewRoot, "library.db"));
                // The copy is finished; the new library's own note (library.json) is what a seat
                // trusts from here on.
                try { File.Delete(journal); } catch { }
                LibraryHome.Forget();
                o.Done = true;
                step("Done");
            }
            catch (OperationCanceledException)
            {
                o.Cancelled = true;
                // Cancellation leaves the copied files and the note in place. The next run finds
                // them and goes on from there.
                o.Why = "stopped; the old library is in use, untouched, and a second try goes on where this one stopped";
            }
            catch (Exception ex)
            {
                o.Why = ex.Message;
                Fault.Note("LibraryMove.Execute — the library was not moved; the old one is in use, untouched", ex);
            }
            o.Took = clock.Elapsed;
            return o;
        }

        /// <summary>Room on the new library's drive for the copy and a few database snapshots.
        /// A network path, or a drive that cannot be asked, is not checked.</summary>
        static void CheckSpace(Plan p)
        {
            try
            {
                string root = Path.GetPathRoot(Path.GetFullPath(p.NewRoot));
                if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal)) return;
                long free = new DriveInfo(root).AvailableFreeSpace;
                // The need is the files plus a tenth plus three times the database. For 1,000 MB
                // of files and a 50 MB database that is 1,000 + 100 + 150 = 1,250 MB.
                long need = p.Bytes + p.Bytes / 10 + 3 * new FileInfo(p.OldDb).Length;
                if (free < need)
                    throw new IOException("there is not enough room on " + root + " (" + Mb(free) + " free, " + Mb(need) + " needed)");
            }
            catch (IOException) { throw; }
            catch { /* unknowable — the copy then meets the disk as it actually is */ }
        }

        static bool CopyChecked(FileMove f, string dst)
        {
            if (File.Exists(dst))
            {
                var fi = new FileInfo(dst);
                // Size and last write must both match for a file to count as already there. It is
                // not hashed again, which keeps a resumed run fast.
                if (fi.Length == f.Bytes && fi.LastWriteTimeUtc == f.WrittenUtc) return false;
            }
            string dir = Path.GetDirectoryName(dst);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The copy is written under a .partial name first, so a stopped run never leaves a
            // half-written file under its final name.
            string staged = dst + ".partial";
            byte[] srcHash; long n = 0;
            // The source is opened with Write and Delete sharing as well as Read, so a seat still
            // working in the old library neither blocks this copy nor is blocked by it.
            using (var src = new FileStream(f.From, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var dstFs = new FileStream(staged, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var sha = SHA256.Create())
            {
                var buf = new byte[1 << 16];
                int r;
                while ((r = src.Read(buf, 0, buf.Length)) > 0) { sha.TransformBlock(buf, 0, r, null, 0); dstFs.Write(buf, 0, r); n += r; }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                srcHash = sha.Hash;
            }
            byte[] dstHash;
            using (var check = new FileStream(staged, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create())
                dstHash = sha.ComputeHash(check);
            // The hash taken while writing is compared with a fresh read of the staged file, so a
            // write that the disk or the network altered is caught before the file takes its final
            // name. The length check also catches a short write.
            if (!Same(srcHash, dstHash) || new FileInfo(staged).Length != n)
            {
                try { File.Delete(staged); } catch { }
                throw new IOException(Path.GetFileName(f.From) + " did not arrive whole");
            }
            // A file already at the destination that differs in size or stamp is replaced. Only a
            // whole, checked copy ever takes the final name.
            if (File.Exists(dst)) File.Delete(dst);
            File.Move(staged, dst);
            // The new file gets the source's own last write time. The size-and-stamp test at the
            // top of this method then recognises it on a second try and skips it.
            File.SetLastWriteTimeUtc(dst, File.GetLastWriteTimeUtc(f.From));
            return true;
        }

        static bool Same(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        // The new library's identity note, library.json. The map of old to new paths is written
        // beside it.
        static void WriteIdentity(Plan p)
        {
            // The id and the creation date follow the library, not the folder. If the old one
            // has them, they are kept; otherwise new ones are made. moved_utc is always new.
            string name = null, created = null;
            var old = LibraryHome.ReadJson(p.OldRoot);
            // The id and created_utc are carried over from the old library's note when present, so
            // the library keeps its identity across the move.
            if (old != null) { var id = old["id"]; name = id == null ? null : id.AsString;
                               var cr = old["created_utc"]; created = cr == null ? null : cr.AsString; }
            if (string.IsNullOrEmpty(name)) name = Guid.NewGuid().ToString("N");
            if (string.IsNullOrEmpty(created)) created = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            var sb = new StringBuilder("{");
            Json.PropNum(sb, "format", 1, true);
            Json.Prop(sb, "id", name, true);
            Json.Prop(sb, "name", new DirectoryInfo(p.NewRoot).Name, true);
            Json.Prop(sb, "created_utc", created, true);
            Json.PropNum(sb, "layout", 2, true);
            Json.Prop(sb, "moved_from", p.OldRoot, true);
            Json.Prop(sb, "moved_utc", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), false);
            sb.Append('}');
            File.WriteAllText(Path.Combine(p.NewRoot, "library.json"), sb.ToString(), Encoding.UTF8);
        }

        /// <summary>The hidden <c>library.moves.tsv</c> in the new root. Each line holds an old
        /// relative path, a tab, and the new relative path.</summary>
        static void WriteMap(Plan p)
        {
            string path = Path.Combine(p.NewRoot, "library.moves.tsv");
            // The attribute is cleared so an earlier hidden map can be overwritten.
            if (File.Exists(path)) File.SetAttributes(path, FileAttributes.Normal);
            var sb = new StringBuilder();
            foreach (var kv in p.Map) sb.Append(kv.Key).Append('\t').Append(kv.Value).Append("\r\n");
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            try { File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden); } catch { }
        }

        // =====================================================================
        //  The switch, and the old folder after it
        // =====================================================================

        /// <summary>Points the suite at the new library. If the switch fails for any reason,
        /// the old library is switched back, so the seat is never left holding nothing. A note
        /// is then left in the old library. Called once the copy is done and verified.</summary>
        /// <returns>What the library switch returned for the library just left.</returns>
        public static string SwitchTo(Plan p)
        {
            if (p == null || !File.Exists(Path.Combine(p.NewRoot, "library.db")))
                throw new InvalidOperationException("the new library is not whole; the old one stays in use");
            string previous;
            try { previous = Db.SwitchLibrary(p.NewRoot, false); }
            catch (Exception ex)
            {
                // A failed switch is followed by switching back to the old library, so the seat is
                // not left without one. A failure of that too is only noted.
                try { Db.SwitchLibrary(p.OldRoot, false); }
                catch (Exception back) { Fault.Note("LibraryMove.SwitchTo — the old library was not taken back either", back); }
                throw new InvalidOperationException("the suite could not switch to the new library (" + ex.Message + "); the old one stays in use", ex);
            }
            // The OLD library is told where the new one is. A note is left beside it and nothing
            // is renamed, so a seat that has not moved yet keeps working.
            try { LeaveNote(p.OldRoot, p.NewRoot); }
            catch (Exception ex) { Fault.Note("LibraryMove.SwitchTo — the note was not left in the old library; another seat keeps the old one until pointed at the new", ex); }
            try { ImageCache.Clear(); } catch { }
            return previous;
        }

        /// <summary>A note in an old library that has been copied into the new layout. It is
        /// plain UTF-8 with the new root on its first line, so a person opening the old folder
        /// reads where the library went. Nothing of the old library is renamed or
        /// deleted.</summary>
        public static void LeaveNote(string oldRoot, string newRoot)
        {
            var sb = new StringBuilder();
            // The new root stands alone on the first line, so it can be read from the note without
            // parsing the sentences.
            sb.Append(newRoot).Append("\r\n\r\n");
            sb.Append("This library was copied into its new layout on ")
              .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))
              .Append(" and the " + Brand.Product + " uses the copy now:\r\n  ").Append(newRoot).Append("\r\n\r\n");
            sb.Append("Nothing here was deleted. Settings > Library > Leftovers lists what this folder still holds; only your tick removes it.\r\n");
            File.WriteAllText(Path.Combine(oldRoot, "This Library Moved.txt"), sb.ToString(), Encoding.UTF8);
        }
    }
}
