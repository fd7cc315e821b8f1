/*
 * Keeps a project's (job's) list of block items and each item's per-field values, stores the
 * project's pattern catalogue and tracks which drawings use which patterns, and reads or writes
 * other job files straight by path. Block ids live in two newline-separated settings: the job list
 * and a sticky dismissed list. AddJobItem, RemoveJobItem and AdoptJobItems update both lists
 * before making or removing job copies. Field values of job copies are reset from their library
 * source, while other blocks keep theirs in a tab-separated override setting. That setting is read
 * through OverLocked and written by WriteOverLocked, always under OverLock. Pattern bodies sit in
 * proj.job_patterns, and RecordPatternUse deletes any pattern left with no drawing path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        /// <summary>
        /// Removes one field's job-level value from a block. Any failure on either path is noted
        /// and swallowed, so the caller gets no sign that nothing changed.
        /// </summary>
        public static void ClearJobItemProp(string blockId, string field)
        {
            // An empty id or field name does nothing at all.
            if (string.IsNullOrEmpty(blockId) || string.IsNullOrEmpty(field)) return;
            try
            {
                // For a job copy the field is reset toward the library block rather than looked up
                // in the override map.
                if (IsJobCopy(blockId))
                {
                    bool libHasDesc;
                    // libHasDesc gates both branches below: when it is false the description
                    // becomes "" and any other field is deleted from the copy instead of reset.
                    string libDesc = LibraryDescription(blockId, out libHasDesc);
                    // The description field is matched ignoring letter case and is rewritten,
                    // never deleted.
                    if (string.Equals(field, JobDescField, StringComparison.OrdinalIgnoreCase))
                    {
                        // A copy always carries its description.
                        WriteJobCopyProps(blockId, null, libHasDesc ? libDesc : "", true);
                        return;
                    }

                    // libValue stays null when libHasDesc is false or the library block's props
                    // have no such field, and that null picks the delete branch.
                    string libValue = null;
                    if (libHasDesc) GetBlockProps(blockId).TryGetValue(field, out libValue);
                    if (libValue == null)
                    {
                        DeleteJobCopyProp(blockId, field);
                    }
                    else
                    {
                        // Only this one field is written back with the library's value; the
                        // description argument is null here, whereas the description path passes
                        // text and true.
                        var props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        props[field] = libValue;
                        WriteJobCopyProps(blockId, props, null, false);
                    }
                    return;
                }

                // Blocks that are not copies keep their values in the shared override map, changed
                // read-modify-write under OverLock so concurrent callers cannot lose each other's
                // edits.
                lock (OverLock)
                {
                    var all = OverLocked();
                    Dictionary<string, string> props;
                    // A block with no entry, or an entry without this field, returns before
                    // anything is written.
                    if (!all.TryGetValue(blockId, out props)) return;
                    if (!props.Remove(field)) return;
                    // A block whose last field was removed is dropped, so the map keeps no empty
                    // per-block dictionaries.
                    if (props.Count == 0) all.Remove(blockId);
                    WriteOverLocked(all);
                }
            }
            catch (Exception ex)
            {
                Core.Fault.Note("Db.ClearJobItemProp", ex);
            }
        }

        /// <summary>
        /// Builds a map from block id to its field values, ignoring letter case in ids and field
        /// names. Copies' differences are gathered first, and override entries are added only for
        /// ids not already present, so a copy's differences win. Example: copy A differs in Colour
        /// and the override map holds A:Size and B:Size; the result is A:{Colour}, B:{Size}.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> AllJobItemProps()
        {
            var all = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            // Every copy's differences from its source block.
            try
            {
                // With no scope id, no copies are examined and only the override map contributes.
                if (ScopeId().Length > 0)
                    foreach (string id in new List<string>(CopyIds()))
                    {
                        var over = GetJobItemProps(id);
                        // Copies that match their source exactly are left out.
                        if (over.Count > 0) all[id] = over;
                    }
            }
            catch (Exception ex)
            {
                // A failure here still lets the override entries below be added, so the result can
                // be partial.
                Core.Fault.Note("Db.AllJobItemProps — the copies' differences were not computed", ex);
            }
            lock (OverLock)
                foreach (KeyValuePair<string, Dictionary<string, string>> kv in OverLocked())
                    if (!all.ContainsKey(kv.Key))
                    {
                        // Fresh dictionaries are handed out, so a caller changing the result does
                        // not alter the dictionaries OverLocked returned.
                        var copy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (KeyValuePair<string, string> p in kv.Value) copy[p.Key] = p.Value;
                        all[kv.Key] = copy;
                    }
            return all;
        }

        /// <summary>
        /// Serialises the whole map as one line per block and field: id, TAB, field, TAB, value,
        /// with lines joined by '\n'. Called here only while OverLock is held.
        /// </summary>
        private static void WriteOverLocked(Dictionary<string, Dictionary<string, string>> all)
        {
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, Dictionary<string, string>> kv in all)
                foreach (KeyValuePair<string, string> p in kv.Value)
                {
                    // Separators go between lines only, so an empty map produces "" and no
                    // trailing newline.
                    if (sb.Length > 0) sb.Append('\n');
                    // Tabs and newlines inside a value are escaped as the two-character \t and \n,
                    // and a null value is stored as "". Example: B1 with Size "2\n3" is written as
                    // B1, TAB, Size, TAB, 2\n3 on one line.
                    sb.Append(kv.Key).Append('\t').Append(p.Key).Append('\t')
                      .Append((p.Value ?? "").Replace("\t", "\\t").Replace("\n", "\\n"));
                }
            SetSetting(JobItemOverKey, sb.ToString());
            // The passed dictionary itself becomes the in-memory map, so it must not be changed
            // afterwards outside OverLock.
            _overCache = all;
        }

        /// <summary>
        /// A dismissed client block's Id — sticky, so adopting cannot put back one the
        /// bill removed once (a wanted one is added again by hand and is stored then).
        /// </summary>
        private static HashSet<string> JobItemsOff()
        {
            // The set ignores letter case, so ids differing only in case count as one.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string raw = GetSetting(JobItemsOffKey);
                // A missing or blank setting means nothing is dismissed.
                if (string.IsNullOrWhiteSpace(raw)) return ids;
                foreach (string line in raw.Split('\n'))
                {
                    string id = line.Trim();
                    if (id.Length > 0) ids.Add(id);
                }
            }
            catch (Exception ex)
            {
                // A read failure returns the empty set, so nothing counts as dismissed.
                Core.Fault.Note("Db.JobItemsOff — the dismissed list is not read", ex);
            }
            return ids;
        }

        private static void SetJobItemsOff(IEnumerable<string> ids)
        {
            // Keeps first-seen order and drops blank ids and repeats already in the list.
            var list = new List<string>();
            foreach (string id in ids)
                if (!string.IsNullOrWhiteSpace(id) && !list.Contains(id)) list.Add(id);
            // An empty list is stored as "" rather than left unwritten.
            SetSetting(JobItemsOffKey, list.Count == 0 ? "" : string.Join("\n", list.ToArray()));
        }

        public static HashSet<string> GetJobItems()
        {
            // Same format as the dismissed list: one id per line, trimmed, blank lines skipped,
            // letter case ignored.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string raw = GetSetting(JobItemsKey);
                if (string.IsNullOrWhiteSpace(raw)) return ids;
                foreach (string line in raw.Split('\n'))
                {
                    string id = line.Trim();
                    if (id.Length > 0) ids.Add(id);
                }
            }
            catch (Exception ex)
            {
                // A read failure returns the empty set, as if the project listed no items.
                Core.Fault.Note("Db.GetJobItems — the project's item list is not read", ex);
            }
            return ids;
        }

        public static bool IsJobItem(string blockId)
        {
            // Re-reads and parses the setting on every call.
            return !string.IsNullOrEmpty(blockId) && GetJobItems().Contains(blockId);
        }

        public static void SetJobItems(IEnumerable<string> ids)
        {
            var list = new List<string>();
            foreach (string id in ids)
                if (!string.IsNullOrWhiteSpace(id) && !list.Contains(id)) list.Add(id);
            // An empty list is still written, as "", so the setting is replaced even when every
            // item was removed.
            SetSetting(JobItemsKey, list.Count == 0 ? "" : string.Join("\n", list.ToArray()));
        }

        /// <summary>
        /// Order matters: the dismissal is lifted first so a later AdoptJobItems does not skip the
        /// block, then the id is listed, then a job copy is made unless the id already is one.
        /// </summary>
        public static void AddJobItem(string blockId)
        {
            if (string.IsNullOrEmpty(blockId)) return;
            HashSet<string> off = JobItemsOff();
            // The dismissed setting is rewritten only when it actually held this id.
            if (off.Remove(blockId)) SetJobItemsOff(off);
            HashSet<string> ids = GetJobItems();
            if (ids.Add(blockId)) SetJobItems(ids);
            if (!IsJobCopy(blockId)) CopyItemIntoJob(blockId, false);
        }

        /// <summary>
        /// The reverse of AddJobItem: the id becomes dismissed, so adoption will not bring it back,
        /// then it is unlisted and its job copy removed.
        /// </summary>
        public static void RemoveJobItem(string blockId)
        {
            if (string.IsNullOrEmpty(blockId)) return;
            HashSet<string> off = JobItemsOff();
            if (off.Add(blockId)) SetJobItemsOff(off);
            HashSet<string> ids = GetJobItems();
            if (ids.Remove(blockId)) SetJobItems(ids);
            // The copy is removed even when the id was not in the job list.
            RemoveJobCopy(blockId);
        }

        public static bool JobItemsInitialised()
        {
            // True once the job list setting has been read back as non-null; a read failure counts
            // as a new, uninitialised job.
            try { return GetSetting(JobItemsKey) != null; }
            catch (Exception ex) { Core.Fault.Note("Db.JobItemsInitialised — treated as new", ex); return false; }
        }

        /// <summary>
        /// True when a registered bill row refers to the block. A row with a Key matches only by
        /// id; a row without one matches by the block's name, ignoring case. Example: a row with an
        /// empty Key named "bench" matches a block named "Bench".
        /// </summary>
        public static bool IsDrawnOnJob(string blockId)
        {
            if (string.IsNullOrEmpty(blockId)) return false;
            try
            {
                string name = null;
                BlockDef b = BlockJobFirst(blockId);
                if (b != null) name = b.Name;
                // A block with no name answers false, even if a keyed row carries its id.
                if (string.IsNullOrEmpty(name)) return false;
                foreach (Core.CountRow r in Core.JobCount.BillRows())
                {
                    if (r == null || !r.Registered) continue;
                    if (!string.IsNullOrEmpty(r.Key))
                    {
                        // A keyed row for another block is skipped outright and never falls
                        // through to the name comparison.
                        if (!string.Equals(r.Key, blockId, StringComparison.OrdinalIgnoreCase)) continue;
                        return true;
                    }
                    if (string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch (Exception ex)
            {
                // A failure answers true, so callers act as though the block were drawn.
                Core.Fault.Note("Db.IsDrawnOnJob — treated as drawn", ex);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Merges three sources into the job list: blocks drawn on the bill, blocks named by
        /// block_variants rows, and the current project's lighting palette. It then saves the list,
        /// makes job copies for every listed non-copy, and returns how many ids were added, since
        /// the set only grows.
        /// </summary>
        public static int AdoptJobItems()
        {
            HashSet<string> ids = GetJobItems();
            HashSet<string> off = JobItemsOff();
            int before = ids.Count;
            var drawn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var libIdByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                List<BlockDef> libraryBlocks = BlocksJobFirst();
                // Walking backwards lets the earliest block in the list win when names repeat.
                // Example: [Tree id J, Tree id L] sets L first, then J overwrites it, so "Tree"
                // maps to J.
                for (int i = libraryBlocks.Count - 1; i >= 0; i--)
                {
                    BlockDef l = libraryBlocks[i];
                    if (l == null || string.IsNullOrEmpty(l.Name)) continue;
                    libIdByName[l.Name] = l.Id;
                }
                foreach (Core.CountRow r in Core.JobCount.BillRows())
                {
                    if (r == null || !r.Registered) continue;
                    // A keyed row gives its id directly; a name-only row resolves through the name
                    // map, and names found nowhere are ignored.
                    if (!string.IsNullOrEmpty(r.Key))
                    {
                        drawn.Add(r.Key);
                        continue;
                    }
                    string bid;
                    if (!string.IsNullOrEmpty(r.Name) && libIdByName.TryGetValue(r.Name, out bid)) drawn.Add(bid);
                }
            }
            catch (Exception ex)
            {
                // A failure leaves drawn partly filled, and adoption carries on with whatever was
                // found.
                Core.Fault.Note("Db.AdoptJobItems — what is already drawn was not adopted", ex);
            }
            // Drawn blocks are added even when dismissed, and their dismissal is lifted; the
            // dismissed setting is rewritten once per lifted id.
            foreach (string bid in drawn)
            {
                ids.Add(bid);
                if (off.Remove(bid)) SetJobItemsOff(off);
            }
            // The blocks the job's own block-state records refer to.
            try
            {
                EnsureCreated();
                string scope = ScopeId();
                using (var conn = Open())
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    // Rows for this scope and rows with no project, NULL or '', are both taken.
                    cmd.CommandText = @"SELECT DISTINCT block_id FROM block_variants
                          WHERE COALESCE(project_id,'')=$p OR COALESCE(project_id,'')='';";
                    cmd.Parameters.AddWithValue("$p", scope);
                    using (SqliteDataReader rd = cmd.ExecuteReader())
                        while (rd.Read())
                            if (!rd.IsDBNull(0))
                            {
                                string bid = rd.GetString(0);
                                // Only a NEW link is restored — one already unlinked stays unlinked.
                                if (!off.Contains(bid)) ids.Add(bid);
                            }
                }
            }
            catch (Exception ex)
            {
                Core.Fault.Note("Db.AdoptJobItems — nothing was adopted", ex);
            }
            try
            {
                // The palette lives in the setting "pj_lightpal_" plus the current project value,
                // one id per line.
                string cur = GetSetting(CurrentProjectKey);
                if (!string.IsNullOrEmpty(cur))
                {
                    string raw = GetSetting("pj_lightpal_" + cur);
                    if (!string.IsNullOrWhiteSpace(raw))
                        foreach (string line in raw.Split('\n'))
                        {
                            string id = line.Trim();
                            // Unlike drawn blocks, palette and block_variants ids never override a
                            // dismissal.
                            if (id.Length > 0 && !off.Contains(id)) ids.Add(id);
                        }
                }
            }
            catch (Exception ex)
            {
                Core.Fault.Note("Db.AdoptJobItems — the lighting palette was not folded in", ex);
            }
            // The list is written even when nothing was added.
            SetJobItems(ids);
            // Copies are made for every listed id that is not yet a copy, including ids listed
            // before this call.
            foreach (string bid in ids)
                if (!IsJobCopy(bid)) CopyItemIntoJob(bid, false);
            return ids.Count - before;
        }

        // ---- Job pattern catalogue -------------------------------------------------
        // The project's own copy of every pattern it uses.

        public static bool AddJobPattern(string name, string body, string kind)
        {
            // Returns false without writing for an empty name or body, for no scope, for a scope
            // that denies job writes, or when the insert throws.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(body)) return false;
            EnsureCreated();
            string scope = ScopeId();
            if (scope.Length == 0 || DeniesJobWrites(scope)) return false;
            try
            {
                using (var conn = Open())
                {
                    ExecParam(conn, @"INSERT INTO proj.job_patterns(name,body,kind,made_utc) VALUES($n,$b,$k,$t)
                                   ON CONFLICT(name) DO UPDATE SET body=$b;",
                        new[] { "$n", name, "$b", body, "$k", kind ?? "", "$t", DateTime.UtcNow.ToString("o") });
                }
                return true;
            }
            catch (Exception ex)
            {
                Core.Fault.Note("Db.AddJobPattern — " + name + " stays in this PC's pattern folder only", ex);
                return false;
            }
        }

        /// <summary>
        /// The pattern names recorded with this project.
        /// </summary>
        public static HashSet<string> JobPatternNames()
        {
            // Names are gathered into a set that ignores letter case; with no scope the set is
            // empty.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (ScopeId().Length == 0) return names;
            try
            {
                using (var conn = Open())
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT name FROM proj.job_patterns;";
                    using (SqliteDataReader rd = cmd.ExecuteReader())
                        while (rd.Read()) names.Add(rd.GetString(0));
                }
            }
            catch (Exception ex) { Core.Fault.Note("Db.JobPatternNames", ex); }
            return names;
        }

        /// <summary>
        /// Looks a pattern up ignoring letter case, returning null for an empty name, no scope, no
        /// row, a NULL body, or a failure.
        /// </summary>
        public static string JobPatternBody(string name)
        {
            if (string.IsNullOrEmpty(name) || ScopeId().Length == 0) return null;
            try
            {
                using (var conn = Open())
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT body FROM proj.job_patterns WHERE name=$n COLLATE NOCASE LIMIT 1;";
                    cmd.Parameters.AddWithValue("$n", name);
                    object o = cmd.ExecuteScalar();
                    return o == null || o is DBNull ? null : (string)o;
                }
            }
            catch (Exception ex) { Core.Fault.Note("Db.JobPatternBody — " + name, ex); return null; }
        }

        /// <summary>
        /// Writes the project's pattern catalogue into this PC's hidden pattern folder,
        /// each one compared against what the disk holds (see PatUnpack).  Returns the
        /// number actually written.
        /// </summary>
        public static int UnpackJobPatterns(string pid)
        {
            // Unpacks into PatternsDir.
            return UnpackJobPatterns(pid, PatternsDir);
        }

        /// <summary>
        /// Reads the project's live file on its own read-only, unpooled connection with a 5 second
        /// timeout. For each pattern it decides whether the folder's copy must be written, writes
        /// it, and records what landed in the folder's index.
        /// </summary>
        internal static int UnpackJobPatterns(string pid, string dir)
        {
            string file = LiveFileOf(pid);
            // A missing live file or an empty folder path returns 0 without touching disk.
            if (string.IsNullOrEmpty(file) || !File.Exists(file) || string.IsNullOrEmpty(dir)) return 0;
            // read counts every catalogue row, suspect counts rows NeedsWrite flagged, and wrote
            // counts rows Ensure reported written.
            int wrote = 0, read = 0, suspect = 0;
            // The reads are done on their own first and the writes after, so the timing on
            // disk separates the two and a slow drive can be seen for what it is.
            var rows = new List<KeyValuePair<string, string>>();
            try
            {
                using (Core.SwitchLog.Time("the patterns read from the project file"))
                using (var conn = new SqliteConnection("Data Source=" + file + ";Mode=ReadOnly;Default Timeout=5;Pooling=False"))
                {
                    conn.Open();
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        // A file without a job_patterns table returns 0 here instead of failing on
                        // the SELECT below.
                        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='job_patterns';";
                        if (Convert.ToInt64(cmd.ExecuteScalar()) == 0) return 0;
                        cmd.CommandText = "SELECT name, body FROM job_patterns;";
                        using (SqliteDataReader rd = cmd.ExecuteReader())
                            while (rd.Read())
                                if (!rd.IsDBNull(0) && !rd.IsDBNull(1))
                                    rows.Add(new KeyValuePair<string, string>(rd.GetString(0), rd.GetString(1)));
                    }
                }
                using (Core.SwitchLog.Time("the patterns checked against the hidden folder"))
                {
                    // One listing and one side-file read for the whole catalogue, rather than
                    // a metadata read per pattern on the same share.
                    var disk = Core.PatUnpack.ListFolder(dir);
                    var seen = Core.PatUnpack.ReadIndex(dir);
                    bool indexChanged = false;
                    foreach (KeyValuePair<string, string> kv in rows)
                    {
                        read++;
                        try
                        {
                            // Patterns IsAcad matches are counted as read but never written.
                            if (Core.AcadPatterns.IsAcad(kv.Key)) continue;
                            string hash = Core.PatUnpack.Hash(kv.Value);
                            Core.PatUnpack.OnDisk meta;
                            disk.TryGetValue(kv.Key, out meta);
                            Core.PatUnpack.Seen note;
                            seen.TryGetValue(kv.Key, out note);
                            // meta and note stay null when the folder or index has nothing under
                            // the name, and NeedsWrite decides with all four pieces.
                            if (!Core.PatUnpack.NeedsWrite(kv.Value, hash, meta, note)) continue;
                            suspect++;
                            // The index note below is recorded whatever Ensure returned, as long
                            // as the file's length then matches.
                            if (Core.Lay.LayPatFile.Ensure(kv.Key, kv.Value, dir)) wrote++;
                            // Record what is on disk now, so the next run skips it — but only
                            // when what was written is the catalogue's body.  If the file
                            // changed in the gap, recording the new size against the old hash
                            // would make every later run trust a file that is wrong.
                            var after = Core.PatUnpack.Stat(dir, kv.Key);
                            if (after != null && after.Length == kv.Value.Length)
                            {
                                seen[kv.Key] = new Core.PatUnpack.Seen { Length = after.Length, WriteTicks = after.WriteTicks, Hash = hash };
                                indexChanged = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one pattern is noted and the loop carries on with the
                            // next.
                            Core.Fault.Note("Db.UnpackJobPatterns — " + kv.Key, ex);
                        }
                    }
                    // The index is written once, at the end, and only if some entry changed.
                    if (indexChanged) Core.PatUnpack.WriteIndex(dir, seen);
                }
                // Example note: "120 patterns · 3 read back and compared · 2 written".
                Core.SwitchLog.Note(read + " patterns · " + suspect + " read back and compared · " + wrote + " written");
            }
            catch (Exception ex)
            {
                Core.Fault.Note("Db.UnpackJobPatterns", ex);
            }
            return wrote;
        }

        /// <summary>
        /// Records which pattern names a saved drawing actually uses, and drops any
        /// pattern no saved drawing of the project references any more.
        ///
        /// Returns the pattern names removed from the warehouse.
        /// </summary>
        public static List<string> RecordPatternUse(string drawingPath, IEnumerable<string> names)
        {
            var dropped = new List<string>();
            string scope = ScopeId();
            // With no scope, no path, a scope that denies job writes, or writes refused, nothing
            // is recorded or dropped.
            if (scope.Length == 0 || string.IsNullOrEmpty(drawingPath)
                || DeniesJobWrites(scope) || WritesRefused) return dropped;

            // Names not in the catalogue are ignored; a null names list records the drawing as
            // using nothing, so every pattern it used before becomes a candidate for removal.
            var known = JobPatternNames();
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (names != null)
                foreach (string n in names)
                    if (known.Contains(n)) used.Add(n);

            // One transaction covers the replacement and the drops, so they commit together. An
            // exception leaves it uncommitted, and disposing it rolls back; the exception reaches
            // the caller, because nothing here catches it.
            using (SqliteConnection conn = Open())
            using (SqliteTransaction tx = conn.BeginTransaction())
            {
                // The drawing's previous uses are read before its rows are replaced, so the
                // patterns it stopped using can be found.
                var before = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "SELECT name FROM proj.job_pattern_use WHERE path=$p COLLATE NOCASE;";
                    cmd.Parameters.AddWithValue("$p", drawingPath);
                    using (SqliteDataReader rd = cmd.ExecuteReader())
                        while (rd.Read()) before.Add(rd.GetString(0));
                }

                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Deleting and re-inserting replaces this drawing's set of uses as a whole.
                    cmd.CommandText = "DELETE FROM proj.job_pattern_use WHERE path=$p COLLATE NOCASE;";
                    cmd.Parameters.AddWithValue("$p", drawingPath);
                    cmd.ExecuteNonQuery();
                }
                foreach (string n in used)
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = "INSERT OR IGNORE INTO proj.job_pattern_use(path,name) VALUES($p,$n);";
                        cmd.Parameters.AddWithValue("$p", drawingPath);
                        cmd.Parameters.AddWithValue("$n", n);
                        cmd.ExecuteNonQuery();
                    }

                // Only patterns this drawing stopped using are checked. Example: the drawing used
                // Brick and Gravel and now uses only Brick, so Gravel is dropped when no other
                // path still uses it.
                foreach (string n in before)
                {
                    if (used.Contains(n)) continue;
                    long left;
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // Counts every path, ignoring letter case, after this drawing's rows were
                        // replaced above, so the drawing's own new uses are included.
                        cmd.CommandText = "SELECT COUNT(*) FROM proj.job_pattern_use WHERE name=$n COLLATE NOCASE;";
                        cmd.Parameters.AddWithValue("$n", n);
                        left = Convert.ToInt64(cmd.ExecuteScalar());
                    }
                    // A pattern still used by any drawing is kept.
                    if (left > 0) continue;
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = "DELETE FROM proj.job_patterns WHERE name=$n;";
                        cmd.Parameters.AddWithValue("$n", n);
                        cmd.ExecuteNonQuery();
                    }
                    dropped.Add(n);
                }
                tx.Commit();
            }
            return dropped;
        }
        // ---- Multi-job mode --------------------------------------------------------
        // The jobs folder is the jobs_dir setting, or else the root's Projects sub-folder.

        public static string JobsFolder
        {
            get
            {
                try
                {
                    // A jobs_dir setting holding only spaces counts as unset.
                    string d = (GetSetting("jobs_dir") ?? "").Trim();
                    if (d.Length > 0) return d;
                }
                catch { }
                // Reached too when reading the setting throws.
                return global::System.IO.Path.Combine(RootDir, "Projects");
            }
        }

        /// <summary>
        /// Opens a connection straight to a file path with a 3 second busy timeout and no pooling;
        /// the caller owns the open connection and must dispose it.
        /// </summary>
        private static SqliteConnection ByPath(string path, bool readOnly)
        {
            var conn = new SqliteConnection("Data Source=" + path + (readOnly ? ";Mode=ReadOnly" : "")
                + ";Default Timeout=3;Pooling=False");
            conn.Open();
            return conn;
        }

        /// <summary>
        /// A settings value read on its own connection — used while enumerating a
        /// whole folder, where switching the open store for every file would be wasteful.
        /// </summary>
        private static string ScanGetSetting(string dbPath, string key)
        {
            try
            {
                // Any failure, including a missing file or settings table, returns null, the same
                // as a missing key.
                using (var conn = ByPath(dbPath, true))
                    return ScalarTextParam(conn, "SELECT value FROM settings WHERE key=$k;", "$k", key);
            }
            catch { return null; }
        }

        /// <summary>
        /// Runs a write and retries when a <see cref="SqliteException"/> marked busy or
        /// locked comes back.  Anything that is not busy is rethrown at once.
        /// </summary>
        private const int MaxBusyRetries = 6;
        /// <summary>
        /// Re-runs write from the start after each busy or locked error, so the action must be safe
        /// to repeat. Sleeps are 100, 200, 400, 800, 1600 and 3200 ms, 6.3 s in all; a seventh
        /// failure propagates.
        /// </summary>
        internal static void Busy(Action write)
        {
            for (int tried = 0; ; tried++)
            {
                try
                {
                    write();
                    return;
                }
                catch (SqliteException ex) when (tried < MaxBusyRetries && IsBusy(ex))
                {
                    // 0.1s growing to about 3s.
                    global::System.Threading.Thread.Sleep(100 * (1 << tried));
                }
            }
        }

        internal static bool IsBusy(SqliteException ex)
        {
            // 5 = SQLITE_BUSY, 6 = SQLITE_LOCKED
            return ex != null && (ex.SqliteErrorCode == 5 || ex.SqliteErrorCode == 6);
        }

        /// <summary>
        /// Writes one settings value in another job file directly.
        /// </summary>
        private static void ScanSetSetting(string dbPath, string key, string value)
        {
            // Each attempt opens a fresh writable connection and upserts the key, storing a null
            // value as "".
            Busy(() =>
            {
                using (var conn = ByPath(dbPath, false))
                    ExecParam(conn, @"INSERT INTO settings(key,value) VALUES($k,$v)
                                   ON CONFLICT(key) DO UPDATE SET value=$v;",
                        new[] { "$k", key, "$v", value ?? "" });
            });
        }

        private static List<Project> ScanGetProjects(string dbPath)
        {
            // NULL columns become "", and Status is always "Active" whatever the file holds.
            var list = new List<Project>();
            try
            {
                using (var conn = ByPath(dbPath, true))
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT id,code,name,client FROM projects;";
                    using (SqliteDataReader rd = cmd.ExecuteReader())
                        while (rd.Read())
                            list.Add(new Project
                            {
                                Id = rd.IsDBNull(0) ? "" : rd.GetString(0),
                                Code = rd.IsDBNull(1) ? "" : rd.GetString(1),
                                Name = rd.IsDBNull(2) ? "" : rd.GetString(2),
                                Client = rd.IsDBNull(3) ? "" : rd.GetString(3),
                                Status = "Active",
                            });
                }
            }
            catch (Exception ex)
            {
                Core.Fault.Note("Db.ScanGetProjects — the project table was not read", ex);
                return null; // unreadable file: not the same as confirmed empty
            }
            return list;
        }

        /// <summary>
        /// Counts settings keys matched by the pattern 'projfile_%'; -1 marks an unreadable file,
        /// so callers can tell it from zero.
        /// </summary>
        private static int ScanCountMappings(string dbPath)
        {
            try
            {
                using (var conn = ByPath(dbPath, true))
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT count(*) FROM settings WHERE key LIKE 'projfile_%';";
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                }
            }
            catch { return -1; }
        }

        /// <summary>
        /// Compares full paths ignoring case; a path that cannot be resolved compares unequal.
        /// Example: C:\Jobs\a.db and c:\jobs\..\jobs\A.db are the same.
        /// </summary>
        private static bool SamePath(string a, string b)
        {
            try
            {
                return string.Equals(global::System.IO.Path.GetFullPath(a),
                    global::System.IO.Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// The project id held by a job FILE, or null when the file is
        /// not a project file / cannot be read.
        /// </summary>
        internal static string PeekJobFileId(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                // Any failure, including from ReadJobFile, returns null.
                Project p = Db.ReadJobFile(path);
                return p == null ? null : p.Id;
            }
            catch { return null; }
        }

        /// <summary>
        /// Which project a FILE claims to belong to, read straight off the file, so it
        /// reflects what is actually on the share.  Returns null when the path is not
        /// under the jobs folder, unreadable, or not a project file.
        /// </summary>
        internal static string JobFileClaim(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return null;
                string p = global::System.IO.Path.GetFullPath(path);
                if (!File.Exists(p)) return null;
                // The trailing separator stops a neighbour such as C:\Jobs2\x from passing as
                // inside C:\Jobs.
                string folder = global::System.IO.Path.GetFullPath(JobsFolder).TrimEnd('\\', '/') + "\\";
                if (!p.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) return null;
                Project q = Db.ReadJobFile(p);
                if (q == null) return null;
                // The claim is returned as "code — name" text, not as the id.
                return q.Code + " — " + q.Name;
            }
            catch { return null; }
        }

        public static void StampJobFile(Project p)
        {
            // A null project or one without an id writes nothing.
            if (p == null || string.IsNullOrEmpty(p.Id)) return;
            try
            {
                // Null code, name or client are stored as "", and a failure is only noted.
                SetProjectMetaMany(p.Id, new[] { new KeyValuePair<string, string>("project_id", p.Id),
                    new KeyValuePair<string, string>("project_code", p.Code ?? ""), new KeyValuePair<string, string>("project_name", p.Name ?? ""),
                    new KeyValuePair<string, string>("project_client", p.Client ?? "") });
            }
            catch (Exception ex)
            {
                Core.Fault.Note("Db.StampJobFile — the project file was not stamped", ex);
            }
        }

        /// <summary>
        /// Writes the same four meta keys straight into the file at path. Returns false for missing
        /// arguments, a file without a meta table, or any failure.
        /// </summary>
        private static bool StampJobFileByPath(string path, Project p)
        {
            if (string.IsNullOrEmpty(path) || p == null || string.IsNullOrEmpty(p.Id)) return false;
            try
            {
                using (var conn = ByPath(path, false))
                {
                    // A project FILE carries a meta table; a file without one would make the
                    // INSERT INTO meta below throw.  Stamp only the files that have the table.
                    using (SqliteCommand have = conn.CreateCommand())
                    {
                        have.CommandText = "SELECT EXISTS(SELECT 1 FROM sqlite_master WHERE type='table' AND name='meta');";
                        if (Convert.ToInt64(have.ExecuteScalar() ?? 0L) == 0L) return false; // not a project file
                    }
                    // Each key is upserted by its own statement, outside any transaction.
                    ExecParam(conn, @"INSERT INTO meta(key,value) VALUES($k,$v)
                                   ON CONFLICT(key) DO UPDATE SET value=$v;", new[] { "$k", "project_id", "$v", p.Id });
                    ExecParam(conn, @"INSERT INTO meta(key,value) VALUES($k,$v)
                                   ON CONFLICT(key) DO UPDATE SET value=$v;", new[] { "$k", "project_code", "$v", p.Code ?? "" });
                    ExecParam(conn, @"INSERT INTO meta(key,value) VALUES($k,$v)
                                   ON CONFLICT(key) DO UPDATE SET value=$v;", new[] { "$k", "project_name", "$v", p.Name ?? "" });
                    ExecParam(conn, @"INSERT INTO meta(key,value) VALUES($k,$v)
                                   ON CONFLICT(key) DO UPDATE SET value=$v;", new[] { "$k", "project_client", "$v", p.Client ?? "" });
                }
                return true;
            }
            catch (Exception ex)
            {
                Core.Fault.Note("Db.StampJobFileByPath — " + global::System.IO.Path.GetFileName(path), ex);
                return false;
            }
        }

        // The project id read off a job file, or null when none is read.
        internal static string PeekJobFileIdForScan(string path)
        {
            // Unlike PeekJobFileId, there is no existence check or catch here, so anything
            // ReadJobFile throws reaches the caller.
            Project p = ReadJobFile(path);
            if (p != null) return p.Id;
            return null;
        }
    }
}
