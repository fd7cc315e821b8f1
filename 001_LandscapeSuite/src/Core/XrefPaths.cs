/*
 * Helpers for attaching external reference drawings and measuring what a viewport shows. Find,
 * Relative and SamePath resolve a saved xref path on disk, turn a target into a host-relative
 * saved path and compare paths. HowToAttach chooses between the file itself and a copy, and
 * ReadCopy makes that copy past another writer's lock. FrameOf turns a plan viewport's parameters
 * into a model-space quadrilateral. CutRows then uses Positions and each frame's containment test
 * to keep only the counted handles inside a frame, scaling quantities by the share kept.
 * NotStanding reports requested files that no given xref name matches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    // Where an xref lives, how its path is saved back into the host, and
    // which counted rows fall inside a viewport.
    public static class XrefPaths
    {
        public enum AttachFrom { TheFile = 0, ACopy = 1, ACopyUnderAnotherName = 2 }

        // A drive letter with a slash, or a UNC share.
        public static bool IsFull(string saved)
        {
            string s = (saved ?? "").Trim();
            if (s.Length == 0) return false;
            if (s.StartsWith("\\\\", StringComparison.Ordinal)) return true;
            // At least three characters are needed, so "C:" and drive-relative forms like "C:x"
            // are not full. A forward slash after the colon is accepted.
            return s.Length >= 3 && char.IsLetter(s[0]) && s[1] == ':' && (s[2] == '\\' || s[2] == '/');
        }

        // The saved path as it stands, then beside the host, then by its
        // name alone in the host's folder.
        public static string Find(string hostPath, string saved)
        {
            string s = (saved ?? "").Trim();
            if (s.Length == 0) return null;
            string dir = null;
            // A host path that cannot be resolved only disables the folder-based tries; it does
            // not fail the lookup.
            try { dir = string.IsNullOrEmpty(hostPath) ? null : Path.GetDirectoryName(Path.GetFullPath(hostPath)); }
            catch { dir = null; }
            try
            {
                // A full path is tried only as it stands. A relative one is tried against the
                // host's folder; e.g. host C:\p\site.dwg with saved ..\x\a.dwg tries C:\x\a.dwg.
                if (IsFull(s))
                {
                    if (File.Exists(s)) return Path.GetFullPath(s);
                }
                else if (dir != null)
                {
                    string beside = Path.GetFullPath(Path.Combine(dir, s));
                    if (File.Exists(beside)) return beside;
                }
                // The last try for both kinds is the bare file name in the host's folder. A full
                // path that no longer exists still resolves if a file of that name sits beside the
                // host.
                if (dir != null)
                {
                    string byName = Path.Combine(dir, Path.GetFileName(s));
                    if (File.Exists(byName)) return Path.GetFullPath(byName);
                }
            }
            catch { }
            // Any exception, such as an invalid path character, ends here the same as a miss.
            return null;
        }

        // The target as seen from the host's folder, or null across drives.
        public static string Relative(string hostPath, string target)
        {
            try
            {
                string from = Path.GetDirectoryName(Path.GetFullPath(hostPath));
                string to = Path.GetFullPath(target);
                if (from == null) return null;
                // Different roots (drives or shares) cannot be expressed relatively, so null is
                // returned and SavedPath falls back to the full target.
                if (!string.Equals(Path.GetPathRoot(from), Path.GetPathRoot(to), StringComparison.OrdinalIgnoreCase)) return null;
                string[] fromParts = from.TrimEnd('\\', '/').Split('\\', '/');
                string[] toParts = to.Split('\\', '/');
                int same = 0;
                // The loop stops one part short of the target's end, so its file name is never
                // taken as a shared folder. The comparison ignores case.
                while (same < fromParts.Length && same < toParts.Length - 1
                       && string.Equals(fromParts[same], toParts[same], StringComparison.OrdinalIgnoreCase))
                    same++;
                var parts = new List<string>();
                // Each unmatched host folder adds "..". E.g. from C:\p\a to C:\p\b\x.dwg, two
                // parts are shared, giving ..\b\x.dwg. To C:\p\a\x.dwg gives x.dwg, which is then
                // prefixed to .\x.dwg.
                for (int i = same; i < fromParts.Length; i++) parts.Add("..");
                for (int i = same; i < toParts.Length; i++) parts.Add(toParts[i]);
                string rel = string.Join("\\", parts.ToArray());
                if (!rel.StartsWith("..", StringComparison.Ordinal)) rel = ".\\" + rel;
                return rel;
            }
            catch { return null; }
        }

        // The corners of a top-down viewport in model space; null for any
        // other view direction or a frame without size.
        public static ViewFrame FrameOf(double viewCx, double viewCy, double targetX, double targetY,
                                        double dirX, double dirY, double dirZ, double twist,
                                        double paperW, double paperH, double scale)
        {
            // Written as !(x > …) so that NaN is rejected as well as zero and negatives.
            if (!(scale > 1e-12) || !(paperW > 0) || !(paperH > 0)) return null;
            double len = Math.Sqrt(dirX * dirX + dirY * dirY + dirZ * dirZ);
            // Only views looking almost straight down +Z pass: the direction's normalised Z must
            // be at least 0.9999, so tilted or reversed views give null.
            if (len < 1e-12 || dirZ / len < 0.9999) return null;
            // Paper size over scale gives the model extent; e.g. paper 400 wide at scale 0.5
            // covers 800 model units, so halfW is 400.
            double halfW = paperW / 2 / scale;
            double halfH = paperH / 2 / scale;
            double cos = Math.Cos(twist);
            double sin = Math.Sin(twist);
            var frame = new ViewFrame { Scale = scale, PaperArea = paperW * paperH };
            double[] dx = { -halfW, halfW, halfW, -halfW };
            double[] dy = { -halfH, -halfH, halfH, halfH };
            // Corners go counter-clockwise around the view centre, then are rotated by the twist
            // and moved to the target: x' = tx + x·cos + y·sin, y' = ty − x·sin + y·cos. With
            // twist 0, each corner is just target plus centre plus the half-extents.
            for (int i = 0; i < 4; i++)
            {
                double x = viewCx + dx[i];
                double y = viewCy + dy[i];
                frame.Xs[i] = targetX + x * cos + y * sin;
                frame.Ys[i] = targetY - x * sin + y * cos;
            }
            return frame;
        }

        // Inside a convex polygon, the edge counting as inside.
        public static bool InQuad(double[] xs, double[] ys, double x, double y)
        {
            // Null arrays or fewer than three points count as outside. ys is read at the same
            // indices as xs.
            if (xs == null || ys == null || xs.Length < 3) return false;
            int n = xs.Length;
            int side = 0;
            for (int i = 0; i < n; i++)
            {
                int next = (i + 1) % n;
                // The cross product's sign says which side of edge i→next the point is on. All
                // nonzero signs must agree, whichever way the polygon winds. Near-zero values (the
                // point on an edge's line) are skipped, which is what makes edges count as inside.
                double cross = (xs[next] - xs[i]) * (y - ys[i]) - (ys[next] - ys[i]) * (x - xs[i]);
                if (Math.Abs(cross) < 1e-09) continue;
                int s = cross > 0 ? 1 : -1;
                if (side == 0) side = s;
                else if (s != side) return false;
            }
            return true;
        }

        // The rows cut down to the handles that stand inside a frame, their
        // quantities scaled by the share kept. Handles without a position
        // are counted as unplaced.
        public static List<DrawingCountRow> CutRows(List<DrawingCountRow> rows, IList<ViewFrame> frames, XrefFact via, out int unplaced)
        {
            unplaced = 0;
            var cut = new List<DrawingCountRow>();
            // With no frames nothing can be inside, so an empty list comes back with unplaced
            // still 0.
            if (rows == null || frames == null || frames.Count == 0) return cut;
            foreach (var row in rows)
            {
                if (row == null) continue;
                // total counts the distinct handles in the position map, including those mapped to
                // null. The share below is therefore taken over every listed handle.
                var positions = Positions(row.Handles);
                int total = positions.Count;
                int inside = 0;
                var kept = new List<string>();
                foreach (string handle in (row.Handles ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int at = handle.IndexOf('@');
                    // The part before '@' is the lookup key, as in Positions. A bare handle finds
                    // null there and is counted as unplaced.
                    string key = at < 0 ? handle : handle.Substring(0, at);
                    double[] xy;
                    positions.TryGetValue(key, out xy);
                    if (xy == null) { unplaced++; continue; }
                    double x = xy[0];
                    double y = xy[1];
                    // When via is given, its ToHost converts the position before the frame test;
                    // otherwise the raw x, y are used.
                    if (via != null) via.ToHost(xy[0], xy[1], out x, out y);
                    bool inFrame = false;
                    foreach (var frame in frames)
                    {
                        if (frame != null && frame.Contains(x, y)) { inFrame = true; break; }
                    }
                    if (inFrame) { inside++; kept.Add(handle); }
                }
                // Rows with no handle inside any frame are dropped entirely.
                if (inside == 0) continue;
                double share = total > 0 ? (double)inside / total : 0;
                // Counted items (positive Qty with no area or length) take the number of kept
                // handles; otherwise Qty, area and length scale by the share. E.g. 10 handles with
                // 4 inside: a 10 m² row becomes 4 m², and a pure count row gets Qty 4.
                cut.Add(new DrawingCountRow
                {
                    Path = row.Path,
                    ItemKey = row.ItemKey,
                    ItemId = row.ItemId,
                    Name = row.Name,
                    VariantKey = row.VariantKey,
                    Category = row.Category,
                    Units = row.Units,
                    Registered = row.Registered,
                    Qty = row.Qty > 0 && row.AreaM2 <= 0 && row.LenM <= 0 ? inside : (int)Math.Round(row.Qty * share),
                    AreaM2 = row.AreaM2 * share,
                    LenM = row.LenM * share,
                    Handles = string.Join(" ", kept.ToArray())
                });
            }
            return cut;
        }

        /// <summary>
        /// The same as the three-argument form with no name clash.
        /// </summary>
        public static AttachFrom HowToAttach(bool openHere, bool heldOnDisk)
        {
            return HowToAttach(openHere, heldOnDisk, false);
        }

        public static AttachFrom HowToAttach(bool openHere, bool heldOnDisk, bool namedAsInFront)
        {
            // A name clash with the drawing in front comes first. Otherwise a file open here or
            // held on disk is attached from a copy, and only a free file is attached directly.
            if (namedAsInFront) return AttachFrom.ACopyUnderAnotherName;
            if (!(openHere | heldOnDisk)) return AttachFrom.TheFile;
            return AttachFrom.ACopy;
        }

        // Same file name, extension aside, as the drawing in front.
        public static bool NamedAsInFront(string target, string inFront)
        {
            if (string.IsNullOrEmpty(target) || string.IsNullOrEmpty(inFront)) return false;
            string targetName, frontName;
            try
            {
                targetName = Path.GetFileNameWithoutExtension(target);
                frontName = Path.GetFileNameWithoutExtension(inFront);
            }
            catch { return false; }
            // An empty base name, as for ".dwg" or a path ending in a backslash, never matches.
            if (targetName.Length > 0) return string.Equals(targetName, frontName, StringComparison.OrdinalIgnoreCase);
            return false;
        }

        /// <summary>
        /// Appends the fixed suffix that NotStanding also accepts as a match for the bare name.
        /// </summary>
        public static string StandInName(string name) { return name + "_LSMAKE"; }

        public static bool RetryFromCopy(string errorStatus)
        {
            // True only for these five status strings, matched exactly and case-sensitively after
            // trimming. Anything else, including null, gives false.
            string s = (errorStatus ?? "").Trim();
            return s == "FileAccessErr" || s == "eFileAccessErr" || s == "FileSharingViolation"
                || s == "eFileSharingViolation" || s == "FileLockedByACAD";
        }

        public static string SavedPath(string hostPath, string target)
        {
            // Uses a relative path when one exists, else the target exactly as given.
            return Relative(hostPath, target) ?? target;
        }

        // Someone else has the file open for writing.
        public static bool HeldForWrite(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            try
            {
                // Opening for read while allowing only other readers throws IOException if another
                // handle has the file open for writing. Other failures, such as
                // UnauthorizedAccessException, are not read as held.
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) { }
                return false;
            }
            catch (IOException) { return true; }
            catch { return false; }
        }

        public static string ReadCopy(string path, string cacheDir, out string why)
        {
            // Copies under the source's own file name.
            return ReadCopy(path, cacheDir, null, out why);
        }

        // A copy in a folder of its own under the cache, read past a writer's
        // lock; null and the reason when it cannot be made.
        public static string ReadCopy(string path, string cacheDir, string asName, out string why)
        {
            why = null;
            try
            {
                // A fresh GUID-named folder for each call keeps copies apart, so CreateNew below
                // does not hit an earlier copy.
                string folder = Path.Combine(cacheDir, Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                // asName replaces only the base name and the source's extension is kept; e.g.
                // asName "site" for a.dwg gives site.dwg.
                string copy = Path.Combine(folder, string.IsNullOrEmpty(asName) ? Path.GetFileName(path) : asName + Path.GetExtension(path));
                // Sharing read, write and delete lets the source open even while another process
                // has it open for writing.
                using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                using (var dest = new FileStream(copy, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    source.CopyTo(dest);
                return copy;
            }
            catch (Exception ex)
            {
                // Any failure gives null, with the exception's message as the reason.
                why = ex.Message;
                return null;
            }
        }

        public static bool SamePath(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            string fullA, fullB;
            // A path that cannot be normalised is compared as written. Trailing backslashes and
            // case are ignored, so C:\a\ equals c:\A.
            try { fullA = Path.GetFullPath(a); } catch { fullA = a; }
            try { fullB = Path.GetFullPath(b); } catch { fullB = b; }
            return string.Equals(fullA.TrimEnd('\\'), fullB.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }

        // "handle@x,y[,z]" entries by handle; a handle without a readable
        // position maps to null.
        public static Dictionary<string, double[]> Positions(string handles)
        {
            var positions = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(handles)) return positions;
            var inv = CultureInfo.InvariantCulture;
            foreach (string entry in handles.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int at = entry.IndexOf('@');
                // A bare handle is kept with null, so it still counts in callers' totals.
                if (at < 0) { positions[entry] = null; continue; }
                string[] parts = entry.Substring(at + 1).Split(',');
                double x, y;
                double z = 0;
                if (parts.Length >= 2 && double.TryParse(parts[0], NumberStyles.Any, inv, out x)
                    && double.TryParse(parts[1], NumberStyles.Any, inv, out y))
                {
                    if (parts.Length >= 3) double.TryParse(parts[2], NumberStyles.Any, inv, out z);
                    // Keys ignore case, and a repeated handle keeps the last entry's position.
                    positions[entry.Substring(0, at)] = new[] { x, y, z };
                }
                else
                    positions[entry.Substring(0, at)] = null;
            }
            return positions;
        }

        public static string ScaleWords(double scale, double mmPerUnit)
        {
            if (!(scale > 0) || !(mmPerUnit > 0)) return "";
            // Divides mmPerUnit by scale and rounds; e.g. 1000 mm per unit at scale 2 gives
            // "1:500". Non-positive or NaN inputs give "".
            double ratio = mmPerUnit / scale;
            return "1:" + Math.Round(ratio).ToString("0", CultureInfo.InvariantCulture);
        }

        // The file names asked for that no standing xref answers to, by its
        // own name, its stand-in name or "name (…)".
        public static List<string> NotStanding(IEnumerable<string> asked, IEnumerable<string> standing)
        {
            var missing = new List<string>();
            var names = new List<string>();
            foreach (string s in standing ?? new string[0])
                if (!string.IsNullOrEmpty(s)) names.Add(s);
            foreach (string path in asked ?? new string[0])
            {
                if (string.IsNullOrEmpty(path)) continue;
                string bare = Path.GetFileNameWithoutExtension(path);
                bool found = false;
                foreach (string name in names)
                {
                    // A name matches the bare file name, that name with StandInName's suffix, or
                    // that name followed by " (" and ending in ")". E.g. a request for
                    // C:\x\Base.dwg is met by "base" or "Base (2)".
                    if (string.Equals(name, bare, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(name, StandInName(bare), StringComparison.OrdinalIgnoreCase)
                        || name.StartsWith(bare + " (", StringComparison.OrdinalIgnoreCase) && name.EndsWith(")", StringComparison.Ordinal))
                    {
                        found = true;
                        break;
                    }
                }
                // Missing entries are file names with extension. Each is listed once, compared
                // case-sensitively, even if asked for several times.
                if (!found && !missing.Contains(Path.GetFileName(path)))
                    missing.Add(Path.GetFileName(path));
            }
            return missing;
        }
    }
}
