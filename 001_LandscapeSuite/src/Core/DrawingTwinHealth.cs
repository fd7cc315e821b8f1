using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Two or more files that carry one drawing id.  The sheet row asks, per
    /// drawing id, whether to Keep Both as Copies or to take one file as the
    /// real drawing; the answer is kept in a "pj_dwgtwin_" setting.
    /// DataOnly producer (Locates.Nowhere); "dwgtwin:" is its own key.
    /// </summary>
    public static class DrawingTwinHealth
    {
        public const string Producer = "dwgtwin";
        public const string KeyPrefix = "dwgtwin:";
        public const string BothDoor = "dwgtwin:both:";   // + drawingId
        /// <summary>
        /// The suffix is the 1-based position among the asked files only, not among all twin
        /// entries; ":0" always means keep both.
        /// </summary>
        public const string RealDoor = "dwgtwin:real:";   // + drawingId + ":0" keep both | ":N" the Nth "ask" file real
        public const string ShowDoor = "dwgtwin:show:";   // + drawingId
        public const string BothWord = "Keep Both as Copies";
        public const string RealWord = "This One Is the Real One";
        public const string ShowWord = "Show Both";
        public const string BothTip =
            "Every file not on the drawing list takes its own drawing id the next time it is in front; it can then be added as a new drawing.";
        public const string RealTip =
            "This file is the drawing: the drawing list and everything the project knows of it follow this file; the other becomes a copy.";
        public const string ShowTip = "Opens each file in Explorer. Nothing changes.";

        // The setting families that describe a drawing by its path; CopyFacts
        // carries them from one path to another.
        public static readonly string[] DescribingFamilies = new[]
        {
            "pj_dwgrole_", "pj_dwgrole_asked_", "pj_dwgkind_", "pj_dwgscale_",
            "pj_plotden_", "pj_dwgsite_"
        };

        private static string Stem(string p)
        {
            // GetFileNameWithoutExtension throws on illegal path characters under .NET Framework;
            // the raw text is then shown rather than failing the whole row.
            try { return Path.GetFileNameWithoutExtension(p ?? "") ?? ""; }
            catch { return p ?? ""; }
        }

        /// <summary>"Plans\site - Copy.dwg · on the drawing list · saved 13 Jul 09:41".</summary>
        public static string FileLine(string path, bool listed, DateTime? savedLocal, string projectFolder)
        {
            string folder;
            try
            {
                // Only a result ending in a backslash is used as a folder prefix; anything else,
                // or a failure, shows the bare file name.
                folder = DrawingRecognise.Where(path, projectFolder);
            }
            catch
            {
                folder = "";
            }
            string name = Path.GetFileName(path ?? "");
            return (folder.EndsWith("\\", StringComparison.Ordinal) ? folder + name : name)
                + (listed ? " · on the drawing list" : "")
                + (savedLocal.HasValue
                    ? " · saved " + savedLocal.Value.ToString("d MMM HH:mm", CultureInfo.InvariantCulture)
                    : " · not found");
        }

        /// <summary>One row for one drawing id.  Null when there is nothing to ask
        /// about: no file asked about, or no listed path.</summary>
        public static Problem Row(string drawingId, string listedPath, IList<DrawingMoves.TwinFile> files,
            Func<string, DateTime?> saved, string projectFolder)
        {
            // Only entries still in the "ask" state count; "copy" entries are settled and never
            // make a row.
            var asked = (files ?? new List<DrawingMoves.TwinFile>())
                .Where(f => f != null && f.State == "ask" && !string.IsNullOrEmpty(f.Path)).ToList();
            if (asked.Count == 0 || string.IsNullOrEmpty(listedPath)) return null;
            if (saved == null) saved = _ => null;
            string name = Stem(listedPath);

            var lines = new List<ProblemLine>
            {
                new ProblemLine
                {
                    // The listed file is always the first line and takes ":0", so choosing it
                    // means keep both.
                    Text = FileLine(listedPath, true, saved(listedPath), projectFolder),
                    Word = RealWord, Door = RealDoor + drawingId + ":0", Tip = RealTip, Path = listedPath,
                }
            };
            // The numbering here must match RealOne and RealDoorFor, which count the asked files
            // in the same order.
            for (int i = 0; i < asked.Count; i++)
                lines.Add(new ProblemLine
                {
                    Text = FileLine(asked[i].Path, false, saved(asked[i].Path), projectFolder),
                    Word = RealWord, Door = RealDoor + drawingId + ":" + (i + 1), Tip = RealTip, Path = asked[i].Path,
                });

            return new Problem
            {
                Producer = Producer, Family = "setup", Key = KeyPrefix + drawingId,
                Sev = Severity.Decide, Rank = 57, Icon = "◐",
                Subject = "Two Files Say They Are " + name, What = name,
                Fix = BothWord, FixWord = BothWord, FixDoor = BothDoor + drawingId,
                Fix2Word = ShowWord, Fix2Door = ShowDoor + drawingId, Fix2Tip = ShowTip,
                Locates = Locates.Nowhere, DataOnly = true, Tip = BothTip, Lines = lines,
                Text = (asked.Count == 1 ? "Two files carry " : (asked.Count + 1) + " files carry ") + name
                    + "'s drawing id and the suite did not see a Save As, so it cannot tell the drawing from a copy. Until you say, the one on the drawing list counts and the other is locked. "
                    + "Keep Both as Copies: the other takes its own id the next time it is in front. "
                    + "This One Is the Real One: the project follows that file."
            };
        }

        public static void Problems(ProblemList list)
        {
            if (list == null || !Db.IsReady) return;
            Project cur = Db.GetCurrentProject();
            if (cur == null) return;
            string projectFolder = null;
            try
            {
                string pf = Db.ProjectFileOf(cur.Id);
                projectFolder = string.IsNullOrEmpty(pf) ? null : Path.GetDirectoryName(pf);
            }
            catch { }
            // Each setting is pruned before it is shown: a gone listed drawing, or no live asked
            // file, drops the whole setting.
            foreach (string k in Db.SettingKeysWithPrefix("pj_dwgtwin_"))
            {
                string drawingId = k.Substring("pj_dwgtwin_".Length);
                ProjectDrawing listed = Db.DrawingWithId(cur.Id, drawingId);
                var all = DrawingMoves.ParseTwins(Db.GetSetting(k));
                // A twin entry that now points at the listed path itself is left out, so the
                // listed file is never offered as its own twin.
                var asked = all.Where(t => File.Exists(t.Path)
                    && (listed == null || !DrawingPath.Same(t.Path, listed.Path))).ToList();
                if (listed == null || asked.Count == 0)
                {
                    Db.DropSetting(k);
                    continue;
                }
                // Writing back only when something was removed avoids rewriting the setting on
                // every pass.
                if (asked.Count != all.Count)
                    Db.SetSetting(k, DrawingMoves.WriteTwins(asked));
                Problem row = Row(drawingId, listed.Path, asked, Saved, projectFolder);
                if (row != null) list.Add(row);
            }
        }

        /// <summary>
        /// Local time, to match the "saved" text in FileLine; any I/O failure reads as "not found".
        /// </summary>
        private static DateTime? Saved(string path)
        {
            try { return File.Exists(path) ? (DateTime?)File.GetLastWriteTime(path) : null; }
            catch { return null; }
        }

        /// <summary>Parses a door target of the row: "dwgtwin:real:&lt;id&gt;:&lt;Nth&gt;".</summary>
        public static bool ParseRealDoor(string door, out string id, out int index)
        {
            id = null;
            index = -1;
            if (door == null || !door.StartsWith(RealDoor, StringComparison.Ordinal)) return false;
            string rest = door.Substring(RealDoor.Length);
            // The last colon splits the index off, so an id that holds colons still parses; a
            // colon at position 0 means an empty id and fails.
            int colon = rest.LastIndexOf(':');
            if (colon <= 0) return false;
            id = rest.Substring(0, colon);
            // A negative index is refused, so callers only ever see 0 (keep both) or N≥1.
            return int.TryParse(rest.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out index)
                && index >= 0;
        }

        /// <summary>The door a given file's "This One Is the Real One" word goes
        /// through, or null when the file is not one of the asked ones.
        /// n>0 deals with the nth asked file of the row's list.</summary>
        public static string RealDoorFor(string drawingId, IList<DrawingMoves.TwinFile> files, string path)
        {
            string id = DrawingId.Clean(drawingId);
            if (id == null || files == null || string.IsNullOrEmpty(path)) return null;
            // Unlike Row, this does not skip entries with empty paths, so the numbering can differ
            // from the row's when such entries exist.
            var asked = files.Where(f => f != null && f.State == "ask").ToList();
            for (int i = 0; i < asked.Count; i++)
                if (DrawingPath.Same(asked[i].Path, path))
                    return RealDoor + id + ":" + (i + 1).ToString(CultureInfo.InvariantCulture);
            return null;
        }

        /// <summary>Every asked file becomes a copy.  Returns how many changed.</summary>
        public static int KeepBoth(string pid, string drawingId)
        {
            string key = "pj_dwgtwin_" + DrawingId.Clean(drawingId);
            var all = DrawingMoves.ParseTwins(Db.GetSetting(key));
            int n = 0;
            foreach (var t in all)
                if (t.State == "ask") { t.State = "copy"; n++; }
            Db.SetSetting(key, DrawingMoves.WriteTwins(all));
            return n;
        }

        /// <summary>Makes the named file the drawing for this id: the list row is
        /// pointed at it, its facts follow, the old drawing becomes the copy.
        /// index 0 is KeepBoth.  Returns the line that talks about what happened.</summary>
        public static string RealOne(string pid, string drawingId, int index)
        {
            string id = DrawingId.Clean(drawingId);
            ProjectDrawing listed = Db.DrawingWithId(pid, id);
            if (listed == null) return "that drawing is no longer on the drawing list.";
            string key = "pj_dwgtwin_" + id;
            // The list is read before RePath so the index refers to the files the row showed.
            var asked = DrawingMoves.ParseTwins(Db.GetSetting(key))
                .Where(t => t.State == "ask").ToList();
            if (index == 0)
            {
                int n = KeepBoth(pid, id);
                return Path.GetFileName(listed.Path) + " stays the project's drawing; "
                    + (n == 1 ? "the other file takes" : n + " other files take") + " its own id the next time it is in front.";
            }
            // The index can point past the list when the setting shrank since the row was built,
            // for example after pruning.
            if (index - 1 >= asked.Count) return "that file is no longer asked about.";
            string real = asked[index - 1].Path;
            if (!File.Exists(real)) return Path.GetFileName(real) + " is not there any more.";
            string old = listed.Path;
            int rowHealed;
            string why;
            // RePath comes first; the twin setting is only rewritten once the list row really
            // points at the new file, so a failure leaves both untouched.
            if (!Db.RePath(pid, old, real, out rowHealed, out why))
                return Path.GetFileName(real) + " was not made the drawing (" + why + "); nothing changed.";
            // The chosen file is the drawing, what it stood in for waits as a
            // copy, every other asked file stays asked.
            var rest = DrawingMoves.ParseTwins(Db.GetSetting(key))
                .Where(t => !DrawingPath.Same(t.Path, real)).ToList();
            // The former drawing is recorded as a copy only while its file still exists; a missing
            // one just drops out of the setting.
            if (File.Exists(old)) rest.Add(new DrawingMoves.TwinFile { State = "copy", Path = DrawingPath.Normalize(old) ?? old });
            Db.SetSetting(key, DrawingMoves.WriteTwins(rest));
            return Stem(old) + " is now " + Path.GetFileName(real) + " — its counts, role, scale and issues came with it; "
                + Path.GetFileName(old) + " takes its own id the next time it is in front.";
        }

        /// <summary>Whether this path is already kept as a copy of the drawing id.</summary>
        public static bool LeftAsCopy(string drawingId, string path)
        {
            string id = DrawingId.Clean(drawingId);
            if (id == null) return false;
            return DrawingMoves.ParseTwins(Db.GetSetting("pj_dwgtwin_" + id))
                .Any(t => t.State == "copy" && DrawingPath.Same(t.Path, path));
        }

        public static void Forget(string drawingId, string path)
        {
            string id = DrawingId.Clean(drawingId);
            if (id == null) return;
            string key = "pj_dwgtwin_" + id;
            var rest = DrawingMoves.ParseTwins(Db.GetSetting(key))
                .Where(t => !DrawingPath.Same(t.Path, path)).ToList();
            // An empty list drops the setting, so Problems never meets a key with no entries.
            if (rest.Count == 0) { Db.DropSetting(key); return; }
            Db.SetSetting(key, DrawingMoves.WriteTwins(rest));
        }

        /// <summary>Copies every describing fact keyed to <paramref name="fromPath"/>
        /// onto <paramref name="toPath"/>, where the target has no fact of its own
        /// (a remembered choice on the target is kept, not overwritten). Returns
        /// the count of facts copied.</summary>
        public static int CopyFacts(string fromPath, string toPath)
        {
            int n = 0;
            foreach (string fam in DescribingFamilies)
            {
                string fromKey = DrawingPath.KeyOf(fam, fromPath);
                string toKey = DrawingPath.KeyOf(fam, toPath);
                if (fromKey == null || toKey == null) continue;
                string value = Db.GetSetting(fromKey);
                if (value == null) continue;
                // An existing fact on the target wins, so running this twice copies nothing the
                // second time.
                if (Db.GetSetting(toKey) != null) continue;
                Db.SetSetting(toKey, value);
                n++;
            }
            return n;
        }

        /// <summary>"site - Copy added to P-100 as a new drawing: it takes
        /// site's role, kind and scale; its counts start now; site keeps
        /// its issues."</summary>
        public static string AddedAsNewLine(string copyPath, string originalPath, string code)
        {
            return Stem(copyPath) + " added to " + code + " as a new drawing: it takes "
                + Stem(originalPath) + "'s role, kind and scale; its counts start now; "
                + Stem(originalPath) + " keeps its issues.";
        }
    }
}
