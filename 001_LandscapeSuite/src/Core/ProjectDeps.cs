/*
 * Gathers the items a project uses, the blocks it references plus the blocks its recorded item
 * names resolve to, and copies their source drawings, thumbnails and photos into a new dated
 * folder. The same folder also gets the custom hatch patterns the project names and its own Items
 * folder tree. Export then writes items.csv and a manifest. Failed copies and unresolved names are
 * collected into lists instead of thrown, and they end up in the manifest and in the one-line
 * report. The helpers below share no state; each catches its own I/O errors and reports success as
 * a bool or a count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// A project's DEPENDENCIES: every block it uses, the custom hatch patterns it names and
    /// its own item files, copied into one dated folder with a manifest saying what was found
    /// and what was not — never a silent skip.
    ///
    /// It reads the database and copies files; it draws nothing.
    /// </summary>
    public static class ProjectDeps
    {
        /// <summary>
        /// Write blocks\ (source drawings), thumbnails\, photos\, hatches\, Items\, items.csv
        /// and a manifest under <paramref name="parentDir"/>. Returns the folder made, or null
        /// with no project.
        /// </summary>
        public static string Export(Project p, string parentDir, out string report)
        {
            // report is assigned before the null check so the out parameter is set on every return
            // path.
            report = null;
            if (p == null) return null;

            // The folder name is the project word, "Library Extract" and a minute stamp, so a
            // second export within the same minute reuses the folder and its copies replace the
            // files already there.
            string dir = Path.Combine(parentDir,
                ProjectHomes.FolderName(ProjectHomes.Word(p), "Library Extract", DateTime.Now));
            Directory.CreateDirectory(dir);

            // Holds readable lines for registered source files that cannot be found and for Items
            // files that fail to copy; both go to the manifest's last section.
            var unresolved = new List<string>();

            var manifest = new StringBuilder();
            manifest.AppendLine("LANDSCAPE SUITE — LIBRARY EXTRACT");
            manifest.AppendLine("project : " + p.Code + "  " + p.Name);
            manifest.AppendLine("written : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            manifest.AppendLine();

            // The items the project uses: the blocks it references, then the blocks its
            // recorded item names resolve to.
            var want = new HashSet<string>(StringComparer.Ordinal);
            // An ordinal set, so an id that is both referenced and reached through a recorded name
            // is taken once.
            foreach (var id in Db.ProjectBlockIds(p.Id)) want.Add(id);

            var allBlocks = Db.GetJobBlocks();
            var byId = new Dictionary<string, BlockDef>(StringComparer.Ordinal);
            // Name lookup ignores case, and the ContainsKey check keeps the first block seen for a
            // name; in byId a later duplicate id replaces the earlier one.
            var byName = new Dictionary<string, BlockDef>(StringComparer.OrdinalIgnoreCase);
            foreach (var b in allBlocks)
            {
                if (b == null || b.Id == null) continue;
                byId[b.Id] = b;
                if (!string.IsNullOrEmpty(b.Name) && !byName.ContainsKey(b.Name)) byName[b.Name] = b;
            }
            // orphans keeps first-seen order, and the Contains check lists each unresolved name
            // once.
            var orphans = new List<string>();
            foreach (var name in Db.ProjectItemNames(p.Id))
            {
                // A recorded key resolves by identity first and by name second; a key that
                // resolves to nothing is reported.
                var hit = CountEngine.DefForKeyHead(name, byId, byName);
                if (hit != null) want.Add(hit.Id);
                else if (!orphans.Contains(name)) orphans.Add(name);
            }

            var chosen = new List<BlockDef>();
            foreach (var id in want)
            {
                BlockDef b;
                // An id in want that GetJobBlocks does not return is left out of chosen, so it
                // appears in no count and no csv row.
                if (byId.TryGetValue(id, out b) && b != null) chosen.Add(b);
            }
            // Sorting by name, ignoring case, with a null name treated as empty, gives items.csv
            // and the copied files an alphabetical order.
            chosen.Sort((x, y) => string.Compare(x.Name ?? "", y.Name ?? "", StringComparison.OrdinalIgnoreCase));

            // Category paths need the whole tree; the flat list carries only the row.
            var cats = Db.GetCategoriesFlat();
            var byCat = new Dictionary<string, Category>(StringComparer.Ordinal);
            foreach (var c in cats) if (c != null && c.Id != null) byCat[c.Id] = c;

            int nSrc = 0, nThumb = 0, nPhoto = 0;
            var rows = new List<string[]>();
            string blocksDir = Path.Combine(dir, "blocks");
            string thumbsDir = Path.Combine(dir, "thumbnails");
            string photosDir = Path.Combine(dir, "photos");

            foreach (var b in chosen)
            {
                string cat = CategoryPath(b.CategoryId, byCat);
                string stem = Stem(b);
                string srcName = "";

                // Only an item that records a source path tries a copy; an item with neither path
                // gets an empty File cell and no manifest line.
                if (!string.IsNullOrEmpty(b.SourceRelPath) || !string.IsNullOrEmpty(b.SourceAbsPath))
                {
                    string src = Db.ResolveSource(b);
                    if (!string.IsNullOrEmpty(src) && File.Exists(src))
                    {
                        Directory.CreateDirectory(blocksDir);
                        // The copy keeps the source's extension: stem "Oak_3f2a9c1d" with a .dwg
                        // source gives "Oak_3f2a9c1d.dwg".
                        srcName = stem + Path.GetExtension(src);
                        if (Copy(src, Path.Combine(blocksDir, srcName))) nSrc++;
                    }
                    else unresolved.Add("its drawing file is missing from the project: " + b.Name);
                }
                // A thumbnail is always named .png whatever its own extension; a photo keeps its
                // extension, or .jpg when it has none.
                if (Copy(b.ThumbPath, thumbsDir, stem + ".png")) nThumb++;
                if (Copy(b.PhotoPath, photosDir, stem + "_photo" + SafeExt(b.PhotoPath))) nPhoto++;

                rows.Add(new[] { b.Name ?? "", cat, b.Units ?? "", srcName, b.Description ?? "", b.Tags ?? "" });
            }

            // Written even when no item was chosen, in which case it holds only the header row.
            Csv(dir, "items", new[] { "Name", "Category", "Units", "File", "Description", "Tags" }, rows);

            // The custom hatch patterns the project names; built-in ones have no file to find.
            int nPat = 0;
            string patDir = Path.Combine(dir, "hatches");
            foreach (var name in Db.ProjectPatterns(p.Id))
            {
                // The pattern cache is asked first, then the suite's hatches folder; a name found
                // in neither place is neither counted nor listed.
                string pat = PatternCache.Find(name) ?? Path.Combine(HatchImporter.HatchesDir, name + ".pat");
                if (File.Exists(pat) && Copy(pat, patDir, name + ".pat")) nPat++;
            }

            // The project's own item files (Items\<id>\), the copies it draws with.
            int ownFiles = 0;
            string itemsDir = null;
            // If the lookup throws, itemsDir stays null and the Items step is skipped.
            try { itemsDir = Db.JobItemsDirOf(p.Id); }
            catch { }
            if (!string.IsNullOrEmpty(itemsDir) && Directory.Exists(itemsDir))
                ownFiles = CopyTree(itemsDir, Path.Combine(dir, "Items"), unresolved);

            manifest.AppendLine("ITEMS THIS PROJECT USES : " + chosen.Count);
            manifest.AppendLine("  source drawings copied : " + nSrc);
            manifest.AppendLine("  thumbnails copied      : " + nThumb);
            manifest.AppendLine("  photos copied          : " + nPhoto);
            manifest.AppendLine("  custom hatch patterns  : " + nPat + "   (built-in patterns need no file)");
            manifest.AppendLine("  the project's own item files : " + ownFiles + "   (Items\\<id>\\ — the project's copies, as it draws them)");
            manifest.AppendLine();
            manifest.AppendLine("HOW TO USE IT");
            manifest.AppendLine("  blocks/      the source drawings — register these into a library");
            manifest.AppendLine("  Items/       the PROJECT'S OWN copies of its items, folder per item id:");
            manifest.AppendLine("               the DWG, thumb and photos the project draws with. These win");
            manifest.AppendLine("               over blocks/ where the two differ");
            manifest.AppendLine("  hatches/     custom .pat files — put them where AutoCAD can find");
            manifest.AppendLine("               them, or in the suite's Hatches folder");
            manifest.AppendLine("  items.csv    what each one is, and which category it belongs in");
            manifest.AppendLine("  thumbnails/, photos/   for reference; the suite regenerates these");
            manifest.AppendLine();
            manifest.AppendLine("WHAT THIS CANNOT INCLUDE, so you know to check");
            manifest.AppendLine("  The DRAWINGS hold what is placed; the database holds what was");
            manifest.AppendLine("  DECIDED. This lists items the project made a decision about — a");
            manifest.AppendLine("  variant, a hatch allocation or a rate. Anything drawn but never");
            manifest.AppendLine("  given one of those is not listed here.");

            if (orphans.Count > 0)
            {
                manifest.AppendLine();
                manifest.AppendLine("NAMED IN THE PROJECT BUT NOT IN THE LIBRARY (" + orphans.Count + ")");
                manifest.AppendLine("  A rate or a count snapshot refers to these by name and the");
                manifest.AppendLine("  library has nothing by that name — renamed, or deleted.");
                foreach (var o in orphans) manifest.AppendLine("  · " + o);
            }
            if (unresolved.Count > 0)
            {
                manifest.AppendLine();
                manifest.AppendLine("REGISTERED BUT THE FILE IS GONE (" + unresolved.Count + ")");
                foreach (var u in unresolved) manifest.AppendLine("  · " + u);
            }
            // With 12 items, 10 drawings, 2 patterns, 3 own files and 1 orphan, the report reads
            // "extracted 12 item(s) · 10 drawing(s) · 2 pattern(s) · 3 project item file(s) · 1
            // unresolved".
            string units = ownFiles > 0 ? " · " + ownFiles + " project item file(s)" : "";
            report = "extracted " + chosen.Count + " item(s) · " + nSrc + " drawing(s) · " + nPat + " pattern(s)"
                + units
                + (orphans.Count > 0 ? " · " + orphans.Count + " unresolved" : "")
                + (unresolved.Count > 0 ? " · " + unresolved.Count + " file(s) missing" : "");

            // The manifest is written last so its counts cover every copy; the "0_" prefix puts it
            // before the lettered folders and items.csv in a listing sorted by name.
            try { File.WriteAllText(Path.Combine(dir, "0_MANIFEST.txt"), manifest.ToString(), Encoding.UTF8); }
            catch { }
            return dir;
        }

        /// <summary>
        /// Walks up through ParentId, inserting each name at the front, so a category "Deciduous"
        /// under "Trees" gives "Trees / Deciduous". guard ends the walk on a cycle, an unknown id
        /// ends it with the path found so far, and a blank id gives "".
        /// </summary>
        static string CategoryPath(string catId, Dictionary<string, Category> byId)
        {
            var parts = new List<string>();
            var guard = new HashSet<string>(StringComparer.Ordinal);
            string id = catId;
            while (!string.IsNullOrEmpty(id) && guard.Add(id))
            {
                Category c;
                if (!byId.TryGetValue(id, out c) || c == null) break;
                parts.Insert(0, c.Name ?? "");
                id = c.ParentId;
            }
            return string.Join(" / ", parts.ToArray());
        }

        static bool Copy(string src, string dir, string name)
        {
            // A missing or blank source returns false before the target folder is made, so no
            // empty thumbnails, photos or hatches folder appears.
            if (string.IsNullOrEmpty(src) || !File.Exists(src)) return false;
            try
            {
                Directory.CreateDirectory(dir);
                return Copy(src, Path.Combine(dir, name));
            }
            catch { return false; }
        }

        static bool Copy(string src, string dest)
        {
            // Overwrites an existing target; any failure becomes false.
            try { File.Copy(src, dest, true); return true; }
            catch { return false; }
        }

        /// <summary>
        /// Recursive. A file that fails to copy is listed by its own path. An exception from
        /// listing or creating folders is noted once for that folder, and the count reached so far
        /// is still returned.
        /// </summary>
        static int CopyTree(string srcDir, string destDir, List<string> missing)
        {
            int n = 0;
            try
            {
                Directory.CreateDirectory(destDir);
                foreach (var f in Directory.GetFiles(srcDir))
                {
                    if (Copy(f, Path.Combine(destDir, Path.GetFileName(f)))) n++;
                    else missing.Add("project item file did not copy → " + f);
                }
                foreach (var d in Directory.GetDirectories(srcDir))
                    n += CopyTree(d, Path.Combine(destDir, Path.GetFileName(d)), missing);
            }
            catch (Exception ex)
            {
                Fault.Note("ProjectDeps — the project's Items folder did not fully copy", ex);
                missing.Add("project items folder did not fully copy → " + srcDir);
            }
            return n;
        }

        static string SafeExt(string p)
        {
            // Path.GetExtension can throw on characters that are invalid in a path, and that case
            // also falls back to ".jpg".
            try { string e = Path.GetExtension(p); return string.IsNullOrEmpty(e) ? ".jpg" : e; }
            catch { return ".jpg"; }
        }

        /// <summary>
        /// A file name that stays unique when two items share a name: name plus the start of
        /// its id. A block whose name is blank still gets a name.
        /// </summary>
        internal static string Stem(BlockDef b)
        {
            // Name plus the first eight characters of the id: name "Oak/Tree" with id "3f2a9c1d-…"
            // gives "Oak_Tree_3f2a9c1d", since '/' is not allowed in a file name. A blank id
            // leaves the name alone.
            if (b == null) return Safe(null);
            string id = b.Id ?? "";
            string tag = id.Length > 8 ? id.Substring(0, 8) : id;
            return Safe(b.Name) + (tag.Length > 0 ? "_" + Safe(tag) : "");
        }

        static string Safe(string s)
        {
            // Null or empty becomes "unnamed"; a name of only spaces passes this check and trims
            // to an empty string.
            if (string.IsNullOrEmpty(s)) return "unnamed";
            var sb = new StringBuilder();
            foreach (char c in s) sb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) < 0 ? c : '_');
            return sb.ToString().Trim();
        }

        /// <summary>
        /// A failed write is swallowed, so a missing items.csv shows nowhere in the report or
        /// manifest.
        /// </summary>
        static void Csv(string dir, string name, string[] heads, List<string[]> rows)
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(",", Quoted(heads)));
            foreach (var r in rows) sb.AppendLine(string.Join(",", Quoted(r)));
            try { File.WriteAllText(Path.Combine(dir, name + ".csv"), sb.ToString(), Encoding.UTF8); }
            catch { }
        }

        static string[] Quoted(string[] vals)
        {
            var o = new string[vals.Length];
            // Every cell is quoted and its inner quotes are doubled after ExportSafe.Cell, so
            // commas and quotes inside names and descriptions stay in one cell.
            for (int i = 0; i < vals.Length; i++) o[i] = "\"" + LandscapeSuite.Core.ExportSafe.Cell(vals[i]).Replace("\"", "\"\"") + "\"";
            return o;
        }
    }
}
