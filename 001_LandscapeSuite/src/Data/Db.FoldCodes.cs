/*
 * Reconciles a local project database with a newer server copy and keeps several per-project lists
 * in the same SQLite store. Rebase copies the server file to a side file beside the local one,
 * prepares that copy, runs Fold against the base and local files, and on success copies the folded
 * side file over the base. FoldCodes runs inside that fold with the server copy attached as schema
 * "t". When two items in one project share a code, it renumbers the local one through
 * NextFreeCode. The rest reads and writes drawing front records, furniture size lists and block
 * hatches, with the proj schema used for project scope.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using LandscapeSuite.Core;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        /// <summary>
        /// Needs the server copy attached as "t" when theirsHasCodes is set. Renamed rows are
        /// written straight to main.project_codes, and each renaming is logged in o.Recoded.
        /// </summary>
        private static void FoldCodes(SqliteConnection c, bool theirsHasCodes, FoldOutcome o)
        {
            // Keys join project, block and variant with the U+001F separator, so that "a"+"bc" and
            // "ab"+"c" cannot collide. When the server has no codes table, this stays empty and no
            // local row counts as the server's.
            var byKey = new Dictionary<string, string>(StringComparer.Ordinal);
            if (theirsHasCodes)
                using (var th = c.CreateCommand())
                {
                    th.CommandText = "SELECT project_id, block_id, variant_key, code FROM t.project_codes;";
                    using (var r = th.ExecuteReader())
                        while (r.Read()) byKey[Str(r, 0) + "\u001F" + Str(r, 1) + "\u001F" + Str(r, 2)] = Str(r, 3).Trim();
                }
            var mine = new List<FoldCodeRow>();
            using (var mc = c.CreateCommand())
            {
                mc.CommandText = "SELECT project_id, block_id, variant_key, code, item_name, assigned_utc FROM main.project_codes;";
                using (var r = mc.ExecuteReader())
                    while (r.Read())
                    {
                        var f = new FoldCodeRow { Pid = Str(r, 0), Block = Str(r, 1), Vk = Str(r, 2), Code = Str(r, 3).Trim(), Name = Str(r, 4), At = Str(r, 5) };
                        // Rows with a blank code are left out entirely, so they are never grouped
                        // or renumbered.
                        if (f.Code.Length == 0) continue;
                        string th;
                        // Theirs is true only if the server holds the same project, block and
                        // variant with the same code, ignoring case. For example, local "tr-03"
                        // against server "TR-03" counts as theirs.
                        f.Theirs = byKey.TryGetValue(f.Pid + "\u001F" + f.Block + "\u001F" + f.Vk, out th) && string.Equals(th, f.Code, StringComparison.OrdinalIgnoreCase);
                        mine.Add(f);
                    }
            }
            // Groups by project plus code, ignoring case, so "TR-03" and "tr-03" in one project
            // land in the same group.
            var groups = new Dictionary<string, List<FoldCodeRow>>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in mine)
            {
                List<FoldCodeRow> g;
                string gk = f.Pid + "\u001F" + f.Code;
                if (!groups.TryGetValue(gk, out g)) groups[gk] = g = new List<FoldCodeRow>();
                g.Add(f);
            }
            List<string> home = null;
            foreach (var g in groups.Values)
            {
                // A code used once in its project needs no change.
                if (g.Count < 2) continue;
                // Server-held rows sort first, then the earliest assigned_utc, then block and
                // variant. The order is ordinal, so the result is repeatable and g[0] is the row
                // that keeps the code.
                g.Sort((a, b) =>
                {
                    if (a.Theirs != b.Theirs) return a.Theirs ? -1 : 1;
                    int cp = string.CompareOrdinal(a.At, b.At);
                    if (cp != 0) return cp;
                    cp = string.CompareOrdinal(a.Block, b.Block);
                    return cp != 0 ? cp : string.CompareOrdinal(a.Vk, b.Vk);
                });
                // Starting at 1 keeps g[0]. Every later local row in the group is renumbered, but
                // a later row that the server also holds is left as it is.
                for (int w = 1; w < g.Count; w++)
                {
                    var f = g[w];
                    if (f.Theirs) continue;
                    // The reserved codes from settings are read once per call, and only when the
                    // first renumber is actually needed.
                    if (home == null)
                    {
                        home = new List<string>();
                        using (var ss = c.CreateCommand())
                        {
                            // substr(key,1,7) takes the first seven characters, so this matches
                            // every settings key beginning with "codeov_".
                            ss.CommandText = "SELECT value FROM main.settings WHERE substr(key,1,7)='codeov_';";
                            using (var r = ss.ExecuteReader())
                                while (r.Read()) { string v = Str(r, 0).Trim(); if (v.Length > 0) home.Add(v); }
                        }
                    }
                    var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var other in mine) if (other.Pid == f.Pid) taken.Add(other.Code);
                    foreach (string v in home) taken.Add(v);
                    // For example, if "TR-03" is taken twice and "TR-07" is also used, the second
                    // holder becomes "TR-08". This assumes SplitCode splits "TR-03" into TR and 3.
                    string next = NextFreeCode(f.Code, taken);
                    using (var u = c.CreateCommand())
                    {
                        u.CommandText = "UPDATE main.project_codes SET code=$c, assigned_utc=$u WHERE project_id=$p AND block_id=$b AND variant_key=$v;";
                        u.Parameters.AddWithValue("$c", next);
                        // The assignment time is reset to now in round-trip "o" format, so this
                        // row sorts as the newest holder of its new code.
                        u.Parameters.AddWithValue("$u", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                        u.Parameters.AddWithValue("$p", f.Pid);
                        u.Parameters.AddWithValue("$b", f.Block);
                        u.Parameters.AddWithValue("$v", f.Vk);
                        u.ExecuteNonQuery();
                    }
                    o.Recoded.Add(f.Code + " → " + next + " on " + (string.IsNullOrEmpty(f.Name) ? f.Block : f.Name));
                    // Without this, later rows in the same project would not see the new code as
                    // taken and could be handed the same number.
                    f.Code = next;
                }
            }
        }
        /// <summary>
        /// Returns a code that is not in taken, ignoring case when the caller's set ignores case.
        /// </summary>
        internal static string NextFreeCode(string code, HashSet<string> taken)
        {
            string pre; int n;
            if (LandscapeSuite.Core.CodeLock.SplitCode(code, out pre, out n))
            {
                // pad is the length of the text after the last '-'; for "TR-003" it is 3. If there
                // is no '-', LastIndexOf gives -1 and pad becomes the whole code's length.
                int pad = code.Length - code.LastIndexOf('-') - 1;
                // Starting from the code's own number makes the result at least n+1, even if taken
                // holds nothing higher.
                int best = n;
                foreach (var x in taken)
                {
                    string xp; int xn;
                    if (LandscapeSuite.Core.CodeLock.SplitCode(x, out xp, out xn)
                        && string.Equals(xp, pre, StringComparison.OrdinalIgnoreCase) && xn > best) best = xn;
                }
                // The "0"-repeat format pads to pad digits but never cuts a longer number. With
                // pad 2, 8 gives "08" and 100 gives "100".
                return pre + "-" + (best + 1).ToString(new string('0', Math.Max(1, pad)), CultureInfo.InvariantCulture);
            }
            // This runs for codes SplitCode cannot split. It tries code-2, code-3 and so on until
            // a candidate is free, and it ends because taken is finite.
            for (int i = 2; ; i++)
            {
                string cand = code + "-" + i.ToString(CultureInfo.InvariantCulture);
                if (!taken.Contains(cand)) return cand;
            }
        }
        /// <summary>
        /// Returns null on any failure or missing file, leaving the local work untouched. keptAt is
        /// set only when a whole-copy keep-aside was made.
        /// </summary>
        internal static FoldOutcome Rebase(string home, string local, string code, out string keptAt)
        {
            keptAt = null;
            string baseFile = BaseOf(local);
            if (baseFile == null || !File.Exists(baseFile) || string.IsNullOrEmpty(local) || !File.Exists(local)
                || string.IsNullOrEmpty(home) || !File.Exists(home)) return null;
            // The server copy is worked on in a side file next to local, so the home file is only
            // read.
            string theirs = local + ".theirs";
            try
            {
                CopyDbWhole(home, theirs);
                long obs = FileVersion(theirs);
                // Failures in these two preparation steps are noted but do not stop the fold.
                try { EnsureFileSchema(theirs); }
                catch (Exception ex) { Fault.Note("Db.Rebase — the server copy's schema", ex); }
                // Drawing paths in the copy are re-rooted to the folder of the home file.
                try { RerootDrawingPaths(theirs, Path.GetDirectoryName(Path.GetFullPath(home))); }
                catch (Exception ex) { Fault.Note("Db.Rebase — the server copy's drawing paths", ex); }
                // The first pass runs without keep-aside. If it reports NeedsKeep, the local file
                // is kept aside under the code and the fold is rerun with keeping allowed; if the
                // keep-aside fails, nothing is folded.
                var o = Fold(baseFile, local, theirs, false);
                if (o.NeedsKeep)
                {
                    keptAt = KeepAside(local, code);
                    if (keptAt == null) return null;
                    o = Fold(baseFile, local, theirs, true);
                }
                if (o.Error != null || o.NeedsKeep) return null;
                // The folded server copy becomes the new base, so the next Rebase compares against
                // what was just merged.
                CopyDbWhole(theirs, baseFile);
                o.HomeVersion = obs < 0 ? 0 : obs;
                return o;
            }
            catch (Exception ex)
            {
                Fault.Note("Db.Rebase — the fold was not made; the work is kept as before", ex);
                return null;
            }
            finally
            {
                // This runs on success too, so the side file and its SQLite rollback journal never
                // outlive the call. Delete errors are ignored.
                try { if (File.Exists(theirs)) File.Delete(theirs); } catch { }
                try { if (File.Exists(theirs + "-journal")) File.Delete(theirs + "-journal"); } catch { }
            }
        }
        /// <summary>
        /// Builds the user message from the outcome. For example, Brought 2 with nothing on both
        /// sides and nothing renumbered gives "... Their 2 changes were folded into your work."
        /// </summary>
        internal static string FoldSentence(string code, FoldOutcome o, string by, string keptAt)
        {
            var s = new StringBuilder();
            s.Append(code).Append(" was newer on the server: ").Append(string.IsNullOrEmpty(by) ? "another seat" : by)
             .Append(" wrote it back meanwhile. Their ").Append(o.Brought).Append(o.Brought == 1 ? " change was" : " changes were")
             .Append(" folded into your work");
            // At most three of the items changed on both sides are named. A null keptAt reads as
            // "this PC".
            if (o.Both.Count > 0)
                s.Append("; ").Append(o.Both.Count).Append(o.Both.Count == 1 ? " thing was" : " things were")
                 .Append(" changed on both PCs (").Append(string.Join(", ", o.Both.GetRange(0, Math.Min(3, o.Both.Count)).ToArray()))
                 .Append("): theirs is kept, and your whole copy is kept at ").Append(keptAt ?? "this PC");
            // Like Both, the renumber list is cut to its first three entries, each formatted as
            // "old → new on name".
            if (o.Recoded.Count > 0)
                s.Append("; ").Append(o.Recoded.Count).Append(o.Recoded.Count == 1 ? " code you gave was" : " codes you gave were")
                 .Append(" given to another item meanwhile, so yours took the next free number (")
                 .Append(string.Join(", ", o.Recoded.GetRange(0, Math.Min(3, o.Recoded.Count)).ToArray())).Append(")");
            s.Append('.');
            return s.ToString();
        }
        /// <summary>
        /// Creates the table in the connection's main schema, with the same columns as the proj
        /// version below. Path is the key, so there is one record per drawing path.
        /// </summary>
        internal static void EnsureFrontRecordTable(SqliteConnection fileConn)
        {
            using (var cmd = fileConn.CreateCommand())
            {
                cmd.CommandText =
                    "CREATE TABLE IF NOT EXISTS drawing_front_rows(\r\n" +
                    "  path TEXT PRIMARY KEY,\r\n" +
                    "  file_mtime TEXT NOT NULL DEFAULT '',\r\n" +
                    "  file_size INTEGER NOT NULL DEFAULT 0,\r\n" +
                    "  judged_at TEXT NOT NULL DEFAULT '',\r\n" +
                    "  source TEXT NOT NULL DEFAULT '',\r\n" +
                    "  rows TEXT NOT NULL DEFAULT '',\r\n" +
                    "  cannot TEXT NOT NULL DEFAULT '');";
                cmd.ExecuteNonQuery();
            }
        }
        private static void FrontRecordEnsure(SqliteConnection c, string pid)
        {
            // _frontMadeFor remembers the last project whose table was ensured. Repeat calls for
            // the same project skip the CREATE, and switching project runs it again.
            if (string.Equals(_frontMadeFor, pid, StringComparison.Ordinal)) return;
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText =
                    "CREATE TABLE IF NOT EXISTS proj.drawing_front_rows(\r\n" +
                    "  path TEXT PRIMARY KEY,\r\n" +
                    "  file_mtime TEXT NOT NULL DEFAULT '',\r\n" +
                    "  file_size INTEGER NOT NULL DEFAULT 0,\r\n" +
                    "  judged_at TEXT NOT NULL DEFAULT '',\r\n" +
                    "  source TEXT NOT NULL DEFAULT '',\r\n" +
                    "  rows TEXT NOT NULL DEFAULT '',\r\n" +
                    "  cannot TEXT NOT NULL DEFAULT '');";
                cmd.ExecuteNonQuery();
            }
            _frontMadeFor = pid;
        }
        /// <summary>
        /// Returns an empty list when there is no project scope or the read fails, so callers
        /// cannot tell "none recorded" from "not readable".
        /// </summary>
        public static List<FrontRecordRow> FrontRecords()
        {
            var list = new List<FrontRecordRow>();
            string pid = ScopeId();
            if (string.IsNullOrEmpty(pid)) return list;
            try
            {
                EnsureCreated();
                using (var c = Open())
                {
                    FrontRecordEnsure(c, pid);
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "SELECT path,file_mtime,file_size,judged_at,source,rows,cannot FROM proj.drawing_front_rows;";
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                                list.Add(new FrontRecordRow
                                {
                                    Path = S(r, 0), Mtime = S(r, 1), Size = r.IsDBNull(2) ? 0L : r.GetInt64(2),
                                    At = S(r, 3), Source = S(r, 4), Rows = S(r, 5), Cannot = S(r, 6)
                                });
                    }
                }
            }
            catch (Exception ex)
            {
                Fault.Note("Db.FrontRecords — the closed drawings' recorded rows could not be read", ex);
            }
            return list;
        }
        /// <summary>
        /// Returns false for a null row, an empty path, no project scope or any failure. GuardWrite
        /// runs before the write, and any exception it raises is caught here.
        /// </summary>
        public static bool FrontRecordPut(FrontRecordRow row)
        {
            if (row == null || string.IsNullOrEmpty(row.Path)) return false;
            string pid = ScopeId();
            if (string.IsNullOrEmpty(pid)) return false;
            try
            {
                EnsureCreated();
                using (var c = Open())
                {
                    FrontRecordEnsure(c, pid);
                    GuardWrite();
                    using (var cmd = c.CreateCommand())
                    {
                        // INSERT OR REPLACE on the path key replaces the whole earlier record for
                        // that path. Null fields are stored as "" to meet the NOT NULL columns.
                        cmd.CommandText =
                            "INSERT OR REPLACE INTO proj.drawing_front_rows" +
                            "(path,file_mtime,file_size,judged_at,source,rows,cannot) " +
                            "VALUES($p,$m,$s,$a,$o,$r,$c);";
                        cmd.Parameters.AddWithValue("$p", row.Path);
                        cmd.Parameters.AddWithValue("$m", row.Mtime ?? "");
                        cmd.Parameters.AddWithValue("$s", row.Size);
                        cmd.Parameters.AddWithValue("$a", row.At ?? "");
                        cmd.Parameters.AddWithValue("$o", row.Source ?? "");
                        cmd.Parameters.AddWithValue("$r", row.Rows ?? "");
                        cmd.Parameters.AddWithValue("$c", row.Cannot ?? "");
                        cmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Fault.Note("Db.FrontRecordPut — the drawing's rows were not recorded: " + row.Path, ex);
                return false;
            }
        }
        /// <summary>
        /// Returns true only when a record for the path existed and was removed.
        /// </summary>
        public static bool FrontRecordDrop(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string pid = ScopeId();
            if (string.IsNullOrEmpty(pid)) return false;
            try
            {
                EnsureCreated();
                using (var c = Open())
                {
                    FrontRecordEnsure(c, pid);
                    GuardWrite();
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "DELETE FROM proj.drawing_front_rows WHERE path=$p;";
                        cmd.Parameters.AddWithValue("$p", path);
                        return cmd.ExecuteNonQuery() > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                Fault.Note("Db.FrontRecordDrop — " + path, ex);
                return false;
            }
        }
        /// <summary>
        /// Parses a tab-separated id list from one setting. Empty pieces are skipped, so "a\t\tb"
        /// gives {a, b}.
        /// </summary>
        private static HashSet<string> IdSet(string key)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            string v = GetSetting(key);
            if (string.IsNullOrEmpty(v)) return set;
            foreach (string id in v.Split('\t')) if (!string.IsNullOrEmpty(id)) set.Add(id);
            return set;
        }
        private static void WriteIdSet(string key, HashSet<string> ids)
        {
            // Sorting ordinally makes the same set always write the same string. An empty set is
            // stored as "".
            var list = ids.OrderBy(x => x, StringComparer.Ordinal).ToArray();
            SetSetting(key, list.Length == 0 ? "" : string.Join("\t", list));
        }
        public static HashSet<string> FurnitureSizesOff(string blockId)
        {
            if (string.IsNullOrEmpty(blockId)) return new HashSet<string>(StringComparer.Ordinal);
            // Sizes taken off are stored per block under "pj_fzoff_" plus the block id.
            try { return IdSet("pj_fzoff_" + blockId); }
            catch (Exception ex)
            {
                Fault.Note("Db.FurnitureSizesOff — the sizes taken off are not read, so every size is listed", ex);
                return new HashSet<string>(StringComparer.Ordinal);
            }
        }
        public static HashSet<string> FurnitureSizesHidden(string blockId)
        {
            if (string.IsNullOrEmpty(blockId)) return new HashSet<string>(StringComparer.Ordinal);
            try { return IdSet("pj_fzhide_" + blockId); }
            catch (Exception ex)
            {
                Fault.Note("Db.FurnitureSizesHidden — the hidden sizes are not read, so every size is shown", ex);
                return new HashSet<string>(StringComparer.Ordinal);
            }
        }
        /// <summary>
        /// Turning sizes off also removes them from the hidden list, so a size is never both.
        /// Turning them back on leaves the hidden list as it is.
        /// </summary>
        public static void SetFurnitureSizesOff(string blockId, IEnumerable<string> sizeIds, bool off)
        {
            if (string.IsNullOrEmpty(blockId) || sizeIds == null) return;
            var cur = FurnitureSizesOff(blockId);
            var hid = FurnitureSizesHidden(blockId);
            bool changed = false, dropped = false;
            foreach (string id in sizeIds) if (!string.IsNullOrEmpty(id))
                {
                    // HashSet Add and Remove report whether anything changed, so each setting is
                    // written only if its set actually changed.
                    changed |= off ? cur.Add(id) : cur.Remove(id);
                    if (off) dropped |= hid.Remove(id);
                }
            if (changed) WriteIdSet("pj_fzoff_" + blockId, cur);
            if (dropped) WriteIdSet("pj_fzhide_" + blockId, hid);
        }
        /// <summary>
        /// Hiding skips any size that is already off, which keeps the off and hidden lists apart.
        /// Unhiding removes the id either way.
        /// </summary>
        public static void SetFurnitureSizesHidden(string blockId, IEnumerable<string> sizeIds, bool hidden)
        {
            if (string.IsNullOrEmpty(blockId) || sizeIds == null) return;
            var cur = FurnitureSizesHidden(blockId);
            var off = FurnitureSizesOff(blockId);
            bool changed = false;
            foreach (string id in sizeIds) if (!string.IsNullOrEmpty(id))
                    if (!hidden || !off.Contains(id)) changed |= hidden ? cur.Add(id) : cur.Remove(id);
            if (changed) WriteIdSet("pj_fzhide_" + blockId, cur);
        }

        /// <summary>
        /// Notes are stored as one serialized setting per block under "pj_fzback_". A read error
        /// gives an empty list.
        /// </summary>
        public static List<LandscapeSuite.Core.FurnitureList.BackNote> FurnitureBackNotes(string blockId)
        {
            if (string.IsNullOrEmpty(blockId)) return new List<LandscapeSuite.Core.FurnitureList.BackNote>();
            try { return LandscapeSuite.Core.FurnitureList.ReadNotes(GetSetting("pj_fzback_" + blockId)); }
            catch (Exception ex)
            {
                Fault.Note("Db.FurnitureBackNotes — what came back is not read", ex);
                return new List<LandscapeSuite.Core.FurnitureList.BackNote>();
            }
        }

        public static void SetFurnitureBackNotes(string blockId, List<LandscapeSuite.Core.FurnitureList.BackNote> notes)
        {
            if (string.IsNullOrEmpty(blockId)) return;
            SetSetting("pj_fzback_" + blockId, LandscapeSuite.Core.FurnitureList.WriteNotes(notes));
        }

        /// <summary>
        /// Maps each block id, ignoring case, to a two-slot array of brand and finish. A field
        /// missing for a block stays "".
        /// </summary>
        public static Dictionary<string, string[]> PieceMakerFacts()
        {
            // There is no catch here, so a read error reaches the caller.
            EnsureCreated();
            var map = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT block_id, field, value FROM block_props WHERE field IN ('brand','finish');";
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        string id = r.GetString(0);
                        string[] pair;
                        if (!map.TryGetValue(id, out pair)) map[id] = pair = new[] { "", "" };
                        string v = r.IsDBNull(2) ? "" : r.GetString(2);
                        // Any selected field that is not "brand" fills the finish slot.
                        if (string.Equals(r.GetString(1), "brand", StringComparison.OrdinalIgnoreCase)) pair[0] = v; else pair[1] = v;
                    }
            }
            return map;
        }

        /// <summary>
        /// Puts back on the list any off or hidden sizes that FurnitureList.Comebacks finds among
        /// the placed counts, and leaves a dated note for each one.
        /// </summary>
        public static List<LandscapeSuite.Core.FurnitureList.Comeback> BringBackDrawnSizes(
            string blockId, IDictionary<string, double> placedByKey, DateTime now)
        {
            var brought = new List<LandscapeSuite.Core.FurnitureList.Comeback>();
            if (string.IsNullOrEmpty(blockId) || placedByKey == null || placedByKey.Count == 0) return brought;
            try
            {
                var off = FurnitureSizesOff(blockId);
                var hide = FurnitureSizesHidden(blockId);
                // With nothing off or hidden there is nothing to bring back, so no further reads
                // are made.
                if (off.Count == 0 && hide.Count == 0) return brought;

                brought = LandscapeSuite.Core.FurnitureList.Comebacks(GetBlockSizes(blockId), off, hide, placedByKey);
                if (brought.Count == 0) return brought;

                var ids = brought.Select(c => c.SizeId).ToList();
                // Both lists are cleared for these ids. Clearing off leaves hidden untouched,
                // which is why hidden is cleared separately.
                SetFurnitureSizesOff(blockId, ids, false);
                SetFurnitureSizesHidden(blockId, ids, false);

                var notes = FurnitureBackNotes(blockId);
                foreach (var c in brought)
                {
                    // Any earlier note for the same size is replaced, so each size keeps one note
                    // stamped with now.
                    notes.RemoveAll(n => n.SizeId == c.SizeId);
                    notes.Add(new LandscapeSuite.Core.FurnitureList.BackNote
                    { SizeId = c.SizeId, WasOff = c.WasOff, Placed = c.Placed, At = now });
                }
                SetFurnitureBackNotes(blockId, notes);
            }
            catch (Exception ex)
            {
                Fault.Note("Db.BringBackDrawnSizes — a drawn size was not put back on the list", ex);
            }
            return brought;
        }

        /// <summary>
        /// True when the block's default hatch set has a slot 0 with a pattern. Any error counts as
        /// false.
        /// </summary>
        public static bool HasBaseHatch(string blockId)
        {
            try
            {
                var hs = GetBlockHatches(blockId, "");
                foreach (var h in hs ?? new List<AllocatedHatch>())
                    if (h != null && h.Slot == 0 && !string.IsNullOrEmpty(h.Pattern)) return true;
            }
            catch { }
            return false;
        }

        public static List<AllocatedHatch> GetBlockHatches(string blockId, string variantKey)
        {
            EnsureCreated();
            var list = new List<AllocatedHatch>();
            using (var c = Open())
            using (c.CreateCommand())
            {
                string pid = ScopeId();
                // With a variant, only that tier is read: the project tier when there is a scope,
                // otherwise the tier read with a null project.
                if (!string.IsNullOrEmpty(variantKey))
                {
                    ReadHatchTier(c, pid.Length > 0 ? pid : null, blockId, variantKey, list);
                }
                else
                {
                    // Without a variant, the project tier is read first. If it is empty, a
                    // job-copy block falls back to the proj job table, and with no scope the
                    // global tier is read. A project-scoped block that is not a job copy and has
                    // no project rows returns empty.
                    if (pid.Length > 0) ReadHatchTier(c, pid, blockId, "", list);
                    if (list.Count == 0)
                    {
                        if (pid.Length > 0 && IsJobCopy(blockId))
                            ReadJobCopyHatchTier(c, blockId, "", list);
                        else if (pid.Length == 0)
                            ReadHatchTier(c, null, blockId, "", list);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Reads one variant of a job-copy block's hatches from the proj schema, in slot order.
        /// NULL columns default to scale 1 and 0 elsewhere, with a null pattern and color.
        /// </summary>
        private static void ReadJobCopyHatchTier(SqliteConnection c, string blockId, string variantKey,
            List<AllocatedHatch> list)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText =
                    "SELECT slot,pattern,scale,angle,color,transparency,origin_x,origin_y\r\n" +
                    "                                    FROM proj.job_block_hatches\r\n" +
                    "                                    WHERE block_id=$b AND variant_key=$vk ORDER BY slot;";
                cmd.Parameters.AddWithValue("$b", blockId);
                cmd.Parameters.AddWithValue("$vk", variantKey ?? "");
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        list.Add(new AllocatedHatch
                        {
                            Slot = r.GetInt32(0),
                            Pattern = r.IsDBNull(1) ? null : r.GetString(1),
                            Scale = r.IsDBNull(2) ? 1 : r.GetDouble(2),
                            Angle = r.IsDBNull(3) ? 0 : r.GetDouble(3),
                            Color = r.IsDBNull(4) ? null : r.GetString(4),
                            Transparency = r.IsDBNull(5) ? 0 : r.GetInt32(5),
                            OriginX = r.IsDBNull(6) ? 0 : r.GetDouble(6),
                            OriginY = r.IsDBNull(7) ? 0 : r.GetDouble(7)
                        });
            }
        }

        /// <summary>
        /// Copies every base-variant hatch slot of a block into the project's tier, from the job
        /// table for job copies or the global table otherwise, so the project tier holds the full
        /// layer set.
        /// </summary>
        private static void SeedJobHatchCopy(SqliteConnection c, string pid, string blockId)
        {
            try
            {
                using (var chk = c.CreateCommand())
                {
                    chk.CommandText =
                        "SELECT 1 FROM project_hatches\r\n" +
                        "                                        WHERE project_id=$p AND block_id=$b AND variant_key=''\r\n" +
                        "                                        LIMIT 1;";
                    chk.Parameters.AddWithValue("$p", pid);
                    chk.Parameters.AddWithValue("$b", blockId);
                    // If the project already has any base-variant hatch for the block, nothing is
                    // copied, so project edits are never overwritten.
                    if (chk.ExecuteScalar() != null) return;
                }
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText =
                        "INSERT INTO project_hatches\r\n" +
                        "                                         (project_id, block_id, variant_key, slot, pattern,\r\n" +
                        "                                          scale, angle, color, transparency, origin_x, origin_y)\r\n" +
                        "                                       SELECT $p, block_id, variant_key, slot, pattern,\r\n" +
                        "                                              scale, angle, color, transparency,\r\n" +
                        "                                              origin_x, origin_y\r\n" +
                        "                                       FROM " +
                        (IsJobCopy(blockId) ? "proj.job_block_hatches" : "block_hatches") +
                        " WHERE block_id=$b AND variant_key='';";
                    cmd.Parameters.AddWithValue("$p", pid);
                    cmd.Parameters.AddWithValue("$b", blockId);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // Seeding failures are noted and swallowed, so the caller goes on without a
                // project copy.
                Fault.Note("Db.SeedJobHatchCopy — the project copy was not seeded; the next write may drop this material's other hatch layers", ex);
            }
        }
    }
}
