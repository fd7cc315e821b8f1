using System;
using System.Collections.Generic;
using System.IO;

namespace LandscapeSuite.Core
{
    // DRAWING IDENTITY.
    //
    // One spelling per drawing: a path is trimmed, made full, stripped of a trailing slash, and a
    // mapped drive letter is replaced by the share it is connected to.  The WNetGetConnection ask is
    // cached per drive letter (an empty answer too) until ForgetDrives.  Relative paths never reach it.
    public static class DrawingPath
    {
        // the one network ask (override in tests by setting UncResolver)
        [System.Runtime.InteropServices.DllImport("mpr.dll", EntryPoint = "WNetGetConnection", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, System.Text.StringBuilder remoteName, ref int length);
        /// <summary>
        /// Replaces the Windows ask when set; its answer is cached and filtered like the real one,
        /// so a test must call ForgetDrives after changing it.
        /// </summary>
        public static Func<char, string> UncResolver; // test seam: drive -> UNC, or null

        public static string Normalize(string path)
        {
            if (path == null) return null;
            var n = path.Trim();
            if (n.Length == 0) return n;
            bool rooted;
            try { rooted = Path.IsPathRooted(n); } catch { rooted = false; }
            // Relative names are returned trimmed but otherwise as given, so two spellings of one
            // relative file stay different and no drive is asked about.
            if (!rooted) return n;              // a bare file name — nothing else is true of it
            // A path GetFullPath rejects is kept as trimmed rather than dropped, so Normalize
            // returns a string for every non-empty input.
            try { n = Path.GetFullPath(n); } catch { }       // collapse . .. and doubled \
            try { n = n.TrimEnd('\\', '/'); } catch { }      // drop a trailing slash
            try
            {
                // Only a drive-letter form is mapped; a UNC path already names its share.
                if (n.Length >= 2 && n[1] == ':' && char.IsLetter(n[0]))
                {
                    var unc = UncOf(char.ToUpperInvariant(n[0]));
                    // Example: X: connected to \\srv\proj\ turns X:\a\b.dwg into
                    // \\srv\proj\a\b.dwg, with the share's trailing slash dropped so no doubled
                    // slash appears.
                    if (!string.IsNullOrEmpty(unc)) n = unc.TrimEnd('\\') + n.Substring(2);
                }
            }
            catch { }
            return n;
        }

        public static string Key(string path)
        {
            // Null, empty and whitespace-only paths have no key, so they can never share a stored
            // setting.
            if (string.IsNullOrWhiteSpace(path)) return null;
            var n = Normalize(path);
            // Lower-casing is done after the drive letter is mapped, so X:\A.dwg and
            // \\srv\proj\a.dwg give one key.
            return string.IsNullOrEmpty(n) ? null : n.ToLowerInvariant();
        }

        public static string KeyOf(string prefix, string path)
        {
            var k = Key(path);
            return k == null ? null : prefix + k;
        }

        // the row's own spelling of the same place, or the normal spelling when the place is new
        public static string AsListed(string path, System.Collections.Generic.IEnumerable<string> listed)
        {
            if (string.IsNullOrWhiteSpace(path)) return path;
            if (listed != null)
            {
                // An exact spelling in the list is preferred over one that only normalises the
                // same, so a row's own spelling is kept when both are present.
                foreach (var l in listed) if (string.Equals(l, path, StringComparison.OrdinalIgnoreCase)) return l;
                foreach (var l in listed) if (Same(l, path))                                                 return l;
            }
            return Normalize(path);
        }

        public static System.Collections.Generic.List<string> Spellings(string path)
        {
            var spellings = new System.Collections.Generic.List<string>();
            if (string.IsNullOrWhiteSpace(path)) return spellings;  // a temporary is not a drawing.
            spellings.Add(path);
            var full = Normalize(path);
            // Drive-letter spellings are only looked for when the path normalises to a share; a
            // local path has just its given spelling.
            if (full == null || !full.StartsWith("\\\\", StringComparison.Ordinal)) return spellings;
            // Each lettered drive costs at most one Windows ask per session because UncOf caches
            // it.
            for (char c = 'A'; c <= 'Z'; c++)
            {
                string u;
                try { u = UncOf(c); } catch { u = null; }
                if (string.IsNullOrEmpty(u)) continue;
                u = u.TrimEnd('\\');
                // The next character must be a backslash so \\srv\proj does not match
                // \\srv\project\a.dwg.
                if (full.Length > u.Length && full.StartsWith(u, StringComparison.OrdinalIgnoreCase) && full[u.Length] == '\\')
                    spellings.Add(c + ":" + full.Substring(u.Length));
            }
            return spellings;
        }

        public static string Saved(string docName)
        {
            if (string.IsNullOrEmpty(docName)) return null;
            // A relative or untitled document name gives null, which callers read as not yet
            // saved.
            try { return Path.IsPathRooted(docName) ? Path.GetFullPath(docName) : null; }   // a relative name is not a drawing either.
            catch { return null; }
        }

        public static string SaveKind(string hookedName, string savedPath)
        {
            // "none" when nothing was saved, "first" for an untitled document, "same" for a save
            // to its own path, "swap" when the document now sits at another path.
            if (string.IsNullOrEmpty(savedPath)) return "none";
            if (Saved(hookedName) == null) return "first";               // untitled: AutoCAD opens Save As next
            return Same(savedPath, hookedName) ? "same" : "swap";
        }

        public static bool Same(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // The plain comparison is tried first so equal spellings never reach Normalize or a
            // network ask.
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;
            return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
        }

        public static bool AnySame(System.Collections.Generic.IEnumerable<string> paths, string path)
        {
            if (paths == null) return false;
            foreach (var p in paths) if (Same(p, path)) return true;
            return false;
        }

        private static readonly System.Collections.Generic.Dictionary<char, string> _uncCache = new System.Collections.Generic.Dictionary<char, string>();
        private static readonly object _gate = new object();

        private static string UncOf(char drive)
        {
            lock (_gate)
            {
                if (_uncCache.TryGetValue(drive, out var known)) return known;
                string u = null;
                try { u = UncResolver != null ? UncResolver(drive) : AskWindows(drive); } catch { u = null; }
                // Only a \\ answer counts as a share; anything else is stored as null and the
                // drive keeps its letter.
                if (!string.IsNullOrEmpty(u) && !u.StartsWith("\\\\", StringComparison.Ordinal)) u = null;   // C:\ or just 'C:' is not connected
                // A failed or unconnected drive is cached as null too, so it is not asked again
                // until ForgetDrives.
                _uncCache[drive] = u;                                   // EMPTY is remembered too — no second ask this session
                return u;
            }
        }
        public static void ForgetDrives() { lock (_gate) _uncCache.Clear(); }   // between drawings the suite may retry

        private static string AskWindows(char drive)
        {
            try
            {
                // 1024 characters is the size handed to WNetGetConnection; any non-zero result,
                // including a too-small buffer, is read as no share.
                var buf = new System.Text.StringBuilder(1024);
                int len = buf.Capacity;
                return WNetGetConnection(drive + ":", buf, ref len) == 0 ? buf.ToString() : null;
            }
            catch { return null; }
        }

        // ---- what a hooked path is — answers here, where they can be tested --------
        //
        // A drawing file is .dwg. Export formats (.dxf, .dwt, .dws) are never project drawings.
        // AutoCAD switches to exports and templates and drawing standard files after its Save As / Export.

        // Is this path an export / template / standard that belongs to another format?
        public static bool IsExportFormat(string path)
        {
            return ExportKind(path) != null;
        }

        // The path the suite's file row OWNS for the open drawing.
        //
        // A DXF/DWT/DWS path is not a project drawing: the document's own saved path is preferred when
        // it is rooted and not an export itself; otherwise the hooked name stays.
        public static string Own(string dbFilename, string docName)
        {
            var name = dbFilename ?? "";
            if (!IsExportFormat(name)) return name;
            var saved = docName ?? "";
            bool rooted;
            try { rooted = saved.Length > 0 && Path.IsPathRooted(saved); } catch { rooted = false; }
            // With no rooted non-export saved path, the .dwg twin is chosen without checking disk,
            // since the predicate always answers false here, so the result stays null and the
            // hooked name is kept.
            var twin = (!rooted || IsExportFormat(saved))
                ? TwinDwg(name, _ => false)
                : saved;
            return twin ?? name;
        }

        public static string ExportKind(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string ext;
            try { ext = Path.GetExtension(path) ?? ""; } catch { return null; }
            if (ext.Equals(".dxf", System.StringComparison.OrdinalIgnoreCase)) return "DXF";
            if (ext.Equals(".dwt", System.StringComparison.OrdinalIgnoreCase)) return "DWT";
            if (ext.Equals(".dws", System.StringComparison.OrdinalIgnoreCase)) return "DWS";
            return null;
        }

        // The .dwg a DXF/DWT/DWS path pairs with, or null if that drawing does not exist on disk.
        public static string TwinDwg(string path)
        {
            return TwinDwg(path, File.Exists);
        }

        public static string TwinDwg(string path, Func<string, bool> exists)
        {
            if (string.IsNullOrEmpty(path)) return null;
            try
            {
                var twin = Path.ChangeExtension(path, ".dwg");
                // ChangeExtension leaves a .dwg path as it is, so the same string coming back
                // means there is no separate twin.
                if (string.Equals(twin, path, System.StringComparison.OrdinalIgnoreCase)) return null;   // it IS a .dwg
                return (exists != null && exists(twin)) ? twin : null;
            }
            catch { return null; }
        }

        // ---- the NAMESAKE.
        // The one registered drawing with the same base name as this path but another spelling
        // (e.g. PLAN.dwg beside PLAN.dxf). Null when there is no such drawing or more than one.
        public static string RegisteredNamesake(string path, System.Collections.Generic.IEnumerable<string> registered)
        {
            if (string.IsNullOrEmpty(path) || registered == null) return null;
            string stem;
            try { stem = Path.GetFileNameWithoutExtension(path) ?? ""; } catch { return null; }
            if (stem.Length == 0) return null;
            string hit = null;
            foreach (var r in registered)
            {
                // The path's own row is skipped, so only a drawing with another spelling counts as
                // a namesake.
                if (string.IsNullOrEmpty(r) || Same(r, path)) continue;
                string rs;
                try { rs = Path.GetFileNameWithoutExtension(r) ?? ""; } catch { continue; }
                if (!string.Equals(rs, stem, StringComparison.OrdinalIgnoreCase)) continue;
                if (hit != null) return null;   // two registered namesakes: do not guess which wins
                hit = r;
            }
            return hit;
        }

        public static string SwapLine(string fromPath, string toPath, bool toIsRegistered)
        {
            var from = FileName(fromPath);
            var to = FileName(toPath);
            var export = ExportKind(toPath);
            if (toIsRegistered)
                return "back on the project's drawing " + to + ".";
            if (export != null)
                return "you are now on " + to + " — a " + export + " is never a project drawing (AutoCAD switched you onto it when you saved as " + export + "). Nothing here is counted, stamped or watched; the project's drawing is still " + from + ".";
            return "you are now on " + to + " — saved as a new file, not on the project's drawing list. Nothing here is counted or watched until it is added in Drawings; the project's drawing is still " + from + ".";
        }

        // A note when the file on disk is older than the one the suite last saw (by more than two
        // seconds), or null.
        public static string OlderNote(long fileUtcTicks, string lastSeenUtcTicks)
        {
            // A stored value that is missing or not a number means nothing was seen before, so no
            // note is given.
            if (!long.TryParse(lastSeenUtcTicks, out var seen)) return null;
            if (fileUtcTicks <= 0 || seen <= 0) return null;
            // 2 s is 20,000,000 ticks, each tick being 100 ns; a file stamp up to that much older
            // than the one last seen is not reported.
            if (fileUtcTicks >= seen - 2L * 1000 * 1000 * 10) return null;   // within 2 s — a clock tick
            try
            {
                var at = new System.DateTime(fileUtcTicks, System.DateTimeKind.Utc).ToLocalTime();
                var seenAt = new System.DateTime(seen, System.DateTimeKind.Utc).ToLocalTime();
                return "an older version was put back — the file is from " + Stamp(at) + ", the suite last saw one from " + Stamp(seenAt);
            }
            catch { return "an older version was put back"; }
        }

        // suitenote-4: time alone for today, a day as well otherwise.
        private static string Stamp(System.DateTime t)
        {
            return t.Date == System.DateTime.Today ? t.ToString("HH:mm") : t.ToString("HH:mm d MMM");
        }

        // The counted change and the older-version note as one line, or null when there is neither.
        public static string WatchLine(string countedChange, string olderNote)
        {
            bool hasChange = !string.IsNullOrEmpty(countedChange);
            bool hasOlder = !string.IsNullOrEmpty(olderNote);
            if (!hasChange && !hasOlder) return null;
            // An older-version note with no counted change still says that the schedules saw
            // nothing move.
            if (!hasChange) return olderNote + " · nothing the schedules count moved";
            if (!hasOlder) return countedChange;
            return olderNote + " · " + countedChange;
        }

        private static string FileName(string p) { try { return Path.GetFileName(p ?? "") ?? ""; } catch { return p ?? ""; } }
    }
}
