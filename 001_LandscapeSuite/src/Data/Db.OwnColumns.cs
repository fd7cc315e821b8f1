using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;
using LandscapeSuite.Core;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        // ====================================================================
        //  NAMED UCS — per project, like every comparison value
        // ====================================================================
        /// <summary>Delete a named UCS. FALSE when there is no project scope or id,
        /// or when the delete failed.</summary>
        public static bool NamedUcsRemove(string id)
        {
            string sid = ScopeId();
            // With no project scope, nothing can be removed; this returns false rather than
            // touching another project's table.
            if (string.IsNullOrEmpty(sid) || string.IsNullOrEmpty(id)) return false;
            try
            {
                using (var c = Open())
                {
                    // The project's UCS table is made sure to exist before the delete, so a
                    // project that never saved a UCS does not throw here.
                    NamedUcsEnsure(c, sid);
                    ExecParam(c, "DELETE FROM proj.job_ucs WHERE id=$i;",
                        new[] { "$i", id });
                }
                // True means the delete ran without error, not that a row matched; an unknown id
                // still returns true.
                return true;
            }
            catch (Exception ex)
            {
                Fault.Note("Db.NamedUcsRemove", ex);
                return false;
            }
        }

        /// <summary>True when <paramref name="key"/> names one of this plugin's own
        /// columns — an "own_…" key, the one shape the built-in fields never take.</summary>
        public static bool IsOwnColumn(string key)
        {
            return !string.IsNullOrEmpty(key)
                && key.StartsWith(OwnColPrefix, StringComparison.Ordinal);
        }

        /// <summary>Rebuild the in-memory copy from the libraries next time it is asked for.
        /// Called after a local edit, and at the top of every import — because the copy
        /// is read ONCE per drawing while a save finishes in ANOTHER process, so without
        /// this a column added there was silently erased by the next save here.</summary>
        public static void InvalidateOwnColumns()
        {
            lock (OwnLock)
            {
                _ownColsCache = null;
                _ownValsCache = null;
            }
            // The per-drawing schedule READ CACHE is a SECOND in-process copy of the same
            // lists: clearing this one but not that left the badges and comparisons reading
            // from a cache that still held the row as it was BEFORE the column was added —
            // the column would not continue the table, and its value would not carry, until
            // an unrelated value change happened to re-read.
            try { Core.ScheduleBuilder.ClearColumnCache(); } catch { }
        }

        // Inner reads; the caller holds OwnLock.
        private static List<OwnColumn> ColsLocked()
        {
            if (_ownColsCache != null) return _ownColsCache;
            var all = new List<OwnColumn>();
            try
            {
                string raw = GetSetting(OwnColsKey);
                if (!string.IsNullOrEmpty(raw))
                {
                    foreach (string line in raw.Split('\n'))
                    {
                        if (line.Length == 0) continue;
                        var p = line.Split('\t');
                        // A line with fewer than four fields is skipped; a missing fifth field
                        // leaves the column at sort 0.
                        if (p.Length >= 4)
                        {
                            int sort = 0;
                            if (p.Length > 4)
                                int.TryParse(p[4], System.Globalization.NumberStyles.Integer,
                                    System.Globalization.CultureInfo.InvariantCulture, out sort);
                            all.Add(new OwnColumn
                            {
                                Domain = p[0].Trim(),
                                Key    = p[1].Trim(),
                                Label  = Unescape(p[2]),
                                Unit   = Unescape(p[3]),
                                Sort   = sort
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // NOT cached on a failure (ValsLocked's rule): a first read that threw
                // would otherwise be treated as "this project has no own columns" for
                // the rest of the session — and a column reported as not there is one a
                // user re-adds, which overwrites the key and erases its values.
                Fault.Note("Db.OwnColumns — this project's own columns are not read", ex);
                return all;
            }
            _ownColsCache = all;
            return all;
        }

        private static Dictionary<string, Dictionary<string, string>> ValsLocked()
        {
            if (_ownValsCache != null) return _ownValsCache;
            var all = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string raw = GetSetting(OwnValsKey);
                if (!string.IsNullOrEmpty(raw))
                {
                    foreach (string line in raw.Split('\n'))
                    {
                        if (line.Length == 0) continue;
                        var p = line.Split('\t');
                        if (p.Length >= 3)
                        {
                            string owner = p[0].Trim();
                            if (owner.Length == 0) continue;
                            Dictionary<string, string> row;
                            if (!all.TryGetValue(owner, out row))
                            {
                                row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                all[owner] = row;
                            }
                            // For the same owner and key, a later line overwrites an earlier one.
                            row[p[1].Trim()] = Unescape(p[2]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // NOT cached on a failure: a first read that threw would otherwise come
                // back as an EMPTY lookup for the whole session and permanently blank
                // every own column's value in this process — silent wrong data.
                Fault.Note("Db.OwnColumns — this project's own values are not read", ex);
                return all;
            }
            _ownValsCache = all;
            return all;
        }

        // The settings store is tab/line delimited (own-column labels are the user's
        // own words) — one field carrying either character would ship a corrupted
        // table that parses as a DIFFERENT set of columns.
        private static string Esc(string s)
        {
            // Backslashes are left as they are, so a label that already has the text "\t" in it
            // comes back with a real tab after Unescape.
            return (s ?? "").Replace("\t", "\\t").Replace("\n", "\\n");
        }

        private static string Unescape(string s)
        {
            return (s ?? "").Replace("\\t", "\t").Replace("\\n", "\n");
        }

        /// <summary>The own columns of ONE schedule domain, left to right.</summary>
        public static List<OwnColumn> OwnColumns(string domain)
        {
            var outp = new List<OwnColumn>();
            if (string.IsNullOrEmpty(domain)) return outp;
            lock (OwnLock)
            {
                foreach (var c in ColsLocked())
                    if (string.Equals(c.Domain, domain, StringComparison.Ordinal))
                        outp.Add(new OwnColumn { Domain = c.Domain, Key = c.Key, Label = c.Label,
                                                 Unit = c.Unit, Sort = c.Sort });
            }
            // The sort runs on copies taken outside the lock, so callers never reorder or change
            // the cached list.
            outp.Sort((a, b) => a.Sort.CompareTo(b.Sort));
            return outp;
        }

        public static OwnColumn OwnColumnByKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            lock (OwnLock)
                foreach (var c in ColsLocked())
                    if (string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase))
                        return new OwnColumn { Domain = c.Domain, Key = c.Key, Label = c.Label,
                                               Unit = c.Unit, Sort = c.Sort };
            return null;
        }

        /// <summary>Column key from a label. Must be stable across languages and safe as
        /// a settings key, and must NEVER collide with a built-in key — the prefix is the
        /// thing that makes that impossible.</summary>
        private static string KeyFor(string label)
        {
            // The key starts with the prefix, so IsOwnColumn knows it; a run of non-alphanumerics
            // becomes one underscore, and leading ones are dropped because lastSep starts true.
            // "Soil depth (mm)" gives "own_soil_depth_mm".
            var sb = new StringBuilder(OwnColPrefix);
            var lastSep = true;
            // ToLowerInvariant, NOT ToLower(): under a Turkish (TR) current culture
            // ToLower() maps "I" to the dotless "ı", and char.IsLetterOrDigit("ı")
            // is FALSE — so every "I" in a label silently became an underscore and
            // two different labels could share one generated key.
            string low = (label ?? "").ToLowerInvariant();
            foreach (char ch in low)
            {
                if (char.IsLetterOrDigit(ch)) { sb.Append(ch); lastSep = false; }
                else if (!lastSep)            { sb.Append('_'); lastSep = true;  }
            }
            string key = sb.ToString().TrimEnd('_');
            // A label with no letters or digits collapses to the bare prefix "own_"
            // itself, which would name no column at all.
            if (key.Length <= OwnColPrefix.Length) key = "own_col";
            return key;
        }

        /// <summary>Creates a column in the named schedule's domain. Returns the error text,
        /// or null on success. An empty domain is refused rather than inventing one: that is
        /// what used to leave a user's columns parked where no schedule would ever draw them.</summary>
        public static string AddOwnColumn(string domain, string label, string unit)
        {
            label = (label ?? "").Trim();
            unit  = (unit  ?? "").Trim();
            if (string.IsNullOrEmpty(domain))
                return "There is no schedule to add it to.";
            if (label.Length == 0) return "Give the column a name.";
            try
            {
                lock (OwnLock)
                {
                    var all = ColsLocked();
                    string key = KeyFor(label);
                    int sort = 0;
                    foreach (var c in all)
                    {
                        if (!string.Equals(c.Domain, domain, StringComparison.Ordinal)) continue;
                        // Key and label are both checked, because two labels can build one key:
                        // "Soil-depth" and "Soil depth" both give "own_soil_depth".
                        if (string.Equals(c.Key,   key,   StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(c.Label, label, StringComparison.OrdinalIgnoreCase))
                            return label + " is already a column.";
                        // The new column takes one past the highest sort in its domain, so it
                        // lands at the far right even when earlier sorts have gaps.
                        if (c.Sort >= sort) sort = c.Sort + 1;
                    }
                    all.Add(new OwnColumn { Domain = domain, Key = key, Label = label,
                                            Unit = unit, Sort = sort });
                    WriteColsLocked(all);
                }
            }
            catch (Exception ex)
            {
                Fault.Note("Db.AddOwnColumn — the column was not added", ex);
                return "The column was not added — " + ex.Message;
            }
            // The cache is cleared even though WriteColsLocked just refreshed it, so the schedule
            // builder's own column cache is dropped too.
            InvalidateOwnColumns();
            return null;
        }

        public static void RemoveOwnColumn(string domain, string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            try
            {
                // The block-to-domain map is built only when another domain uses the same key, and
                // it is built outside OwnLock, because collecting every block reads well beyond
                // the own-column store.
                Dictionary<string, string> itemDomains = OwnKeyShared(domain, key)
                    ? OwnItemDomains() : null;
                lock (OwnLock)
                {
                    var all = ColsLocked();
                    for (int i = all.Count - 1; i >= 0; i--)
                        // The key names ONE domain's column; where the very same key sits in
                        // another domain, only the one drawn here goes.
                        if (string.Equals(all[i].Key, key, StringComparison.OrdinalIgnoreCase) &&
                            (string.IsNullOrEmpty(domain) ||
                             string.Equals(all[i].Domain, domain, StringComparison.Ordinal)))
                            all.RemoveAt(i);
                    WriteColsLocked(all);
                    // And its values, or re-using the key later resurrects them.
                    var vals = ValsLocked();
                    var drop = new List<string>();
                    foreach (var pair in vals)
                    {
                        // A block's value is ONE thing the user entered — but only in the
                        // domain it was entered in. When the key is not shared with another
                        // domain, every value under it goes.
                        if (itemDomains != null && !OwnOwnerIn(pair.Key, domain, itemDomains))
                            continue;
                        pair.Value.Remove(key);
                        // An owner left with no values is dropped, so the store never keeps empty
                        // rows.
                        if (pair.Value.Count == 0) drop.Add(pair.Key);
                    }
                    foreach (var d in drop) vals.Remove(d);
                    WriteValsLocked(vals);
                }
            }
            catch (Exception ex)
            {
                Fault.Note("Db.RemoveOwnColumn — the column was not removed", ex);
            }
            InvalidateOwnColumns();
        }

        private static void WriteColsLocked(List<OwnColumn> all)
        {
            var sb = new StringBuilder();
            foreach (var c in all)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(c.Domain).Append('\t').Append(c.Key).Append('\t')
                  .Append(Esc(c.Label)).Append('\t').Append(Esc(c.Unit)).Append('\t')
                  .Append(c.Sort.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            SetSetting(OwnColsKey, sb.ToString());
            // Refresh, rather than null: a null cache makes every next read reload —
            // and a reload that fails hands back the "no columns" answer for the rest
            // of the session. Our edit is in `all` and what we just persisted, so
            // that is the truth.
            _ownColsCache = all;
        }

        /// <summary>The key under which one row (block + optional variant) owns own-column values.</summary>
        public static string OwnOwner(string blockId, string variantKey)
        {
            // An empty block id gives an empty owner, which ValsLocked skips as it loads, so such
            // a value is never read back.
            if (string.IsNullOrEmpty(blockId)) return "";
            // "B1" with variant "Red" owns values under "B1|Red"; the bar is what
            // OwnRowValueCount, OwnExceptions and OwnOwnerIn look for.
            if (!string.IsNullOrEmpty(variantKey)) return blockId + "|" + variantKey;
            return blockId;
        }

        public static string OwnValue(string blockId, string variantKey, string key)
        {
            if (string.IsNullOrEmpty(blockId) || string.IsNullOrEmpty(key)) return "";
            lock (OwnLock)
            {
                Dictionary<string, string> row;
                if (!ValsLocked().TryGetValue(OwnOwner(blockId, variantKey), out row)) return "";
                string v;
                return row.TryGetValue(key, out v) ? (v ?? "") : "";
            }
        }

        /// <summary>The value a column prints for a row — the variant's own answer,
        /// inheriting the block's when the variant has written nothing.</summary>
        public static string OwnEffective(string blockId, string variantKey, string key)
        {
            string own = OwnValue(blockId, variantKey, key);
            // A variant whose own value is blank falls back to its block's value; a block with no
            // variant returns its own value as it is.
            if (own.Length > 0 || string.IsNullOrEmpty(variantKey)) return own;
            return OwnValue(blockId, null, key);
        }

        /// <summary>How many ROW (variant) own-column values this project has — the cheap
        /// gate that lets an exporter skip whole-library row-value enumerations for the
        /// overwhelmingly common rowless project.</summary>
        public static int OwnRowValueCount()
        {
            int n = 0;
            lock (OwnLock)
                foreach (var kv in ValsLocked())
                    if (kv.Key != null && kv.Key.IndexOf('|') >= 0) n += kv.Value.Count;
            return n;
        }

        public static void SetOwnValue(string blockId, string variantKey, string key, string value)
        {
            if (string.IsNullOrEmpty(blockId) || string.IsNullOrEmpty(key)) return;
            try
            {
                string owner = OwnOwner(blockId, variantKey);
                string v = (value ?? "").Trim();
                lock (OwnLock)
                {
                    var vals = ValsLocked();
                    Dictionary<string, string> row;
                    if (!vals.TryGetValue(owner, out row))
                    {
                        // Clearing a value on an owner that has none writes nothing, so no empty
                        // row is created.
                        if (v.Length == 0) return;
                        row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        vals[owner] = row;
                    }
                    if (v.Length == 0) row.Remove(key);
                    else row[key] = v;
                    // Removing the last value removes the owner too, matching the no-empty-rows
                    // rule.
                    if (row.Count == 0) vals.Remove(owner);
                    WriteValsLocked(vals);
                }
            }
            catch (Exception ex)
            {
                Fault.Note("Db.SetOwnValue — the value was not written", ex);
            }
        }

        /// <summary>Every OVERRIDE variant's value for (block, key), as (variant key, value)
        /// in the order stored. The "reset all" affordance needs to KNOW which variants it
        /// would wipe before it asks — the inline editor always edited one variant at a
        /// time, so a variant's value was invisible from anywhere else.</summary>
        public static List<KeyValuePair<string,string>> OwnExceptions(string blockId, string key)
        {
            var outp = new List<KeyValuePair<string,string>>();
            if (string.IsNullOrEmpty(blockId) || string.IsNullOrEmpty(key)) return outp;
            string prefix = blockId + "|";
            lock (OwnLock)
            {
                foreach (var kv in ValsLocked())
                {
                    string v;
                    // The prefix ends with the bar, so block "B1" does not also match the variants
                    // of "B10".
                    if (kv.Key != null && kv.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                        && kv.Value.TryGetValue(key, out v) && !string.IsNullOrEmpty(v))
                        outp.Add(new KeyValuePair<string,string>(kv.Key.Substring(prefix.Length), v));
                }
            }
            return outp;
        }

        /// <summary>A VARIANT's values move with it when the variant is RENAMED — the owner
        /// key carries the variant's name, so a rename leaves the old key holding the
        /// values under a name nothing loads again, while the renamed row reads BLANK
        /// where it had a value. The TARGET's existing values win; the old owner's
        /// values are kept only when <paramref name="keepOld"/> asks for it.</summary>
        public static void MoveOwnValues(string blockId, string oldKey, string newKey, bool keepOld)
        {
            if (string.IsNullOrEmpty(blockId)) return;
            try
            {
                string from = OwnOwner(blockId, oldKey);
                string to = OwnOwner(blockId, newKey);
                // A rename to the same owner key is a no-op; without this check the old owner
                // would be removed just after being merged into itself.
                if (string.Equals(from, to, StringComparison.Ordinal)) return;
                lock (OwnLock)
                {
                    var vals = ValsLocked();
                    Dictionary<string, string> row;
                    if (!vals.TryGetValue(from, out row) || row.Count == 0) return;
                    Dictionary<string, string> dest;
                    if (!vals.TryGetValue(to, out dest))
                    {
                        dest = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        vals[to] = dest;
                    }
                    foreach (var kv in row)
                        if (!dest.ContainsKey(kv.Key)) dest[kv.Key] = kv.Value;
                    if (!keepOld) vals.Remove(from);
                    WriteValsLocked(vals);
                }
            }
            catch (Exception ex)
            {
                // A dropped move is a VISIBLE loss (the renamed row reads blank), so it
                // goes to the ledger.
                Fault.Note("Db.MoveOwnValues — this project's own columns did not follow the rename; the renamed row prints blank where it had a value", ex);
            }
        }

        /// <summary>How many blocks/variants carry a value for THIS key — so the delete
        /// prompt can say what you are about to destroy.</summary>
        public static int OwnValueCount(string key)
        {
            if (string.IsNullOrEmpty(key)) return 0;
            int n = 0;
            lock (OwnLock)
                foreach (var pair in ValsLocked())
                    if (pair.Value.ContainsKey(key)) n++;
            return n;
        }

        /// <summary>Per-domain variant of OwnValueCount. The same key can name a block's
        /// own value in one domain and a variant's in another; delete-one-schedule's prompt
        /// must count only the domain actually being removed.</summary>
        public static int OwnValueCount(string domain, string key)
        {
            if (string.IsNullOrEmpty(key)) return 0;
            var itemDomains = OwnKeyShared(domain, key) ? OwnItemDomains() : null;
            int n = 0;
            lock (OwnLock)
                foreach (var pair in ValsLocked())
                    if (pair.Value.ContainsKey(key))
                        if (itemDomains == null || OwnOwnerIn(pair.Key, domain, itemDomains))
                            n++;
            return n;
        }

        private static bool OwnKeyShared(string domain, string key)
        {
            if (string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(key)) return false;
            lock (OwnLock)
                foreach (var c in ColsLocked())
                    if (string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(c.Domain, domain, StringComparison.Ordinal))
                        return true;
            return false;
        }

        private static Dictionary<string, string> OwnItemDomains()
        {
            // A block's own value lives on the block; a variant's lives on its BLOCK — so
            // mapping every block ID to its domain covers both owner-key shapes.
            var dom = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var cats = GetCategoriesFlat();
            foreach (var b in BlocksJobFirst())
                if (b != null && !string.IsNullOrEmpty(b.Id) && !dom.ContainsKey(b.Id))
                    dom[b.Id] = Domain.Of(b, cats);
            return dom;
        }

        private static bool OwnOwnerIn(string owner, string domain, Dictionary<string, string> itemDomains)
        {
            string id = owner ?? "";
            // The text before the bar is the block id; an owner with no bar is already a block id.
            int bar = id.IndexOf('|');
            if (bar >= 0) id = id.Substring(0, bar);
            string d;
            return itemDomains.TryGetValue(id, out d)
                && string.Equals(d, domain, StringComparison.Ordinal);
        }

        public static Dictionary<string, Dictionary<string, string>> AllOwnValues()
        {
            var copy = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            lock (OwnLock)
                foreach (var outer in ValsLocked())
                {
                    var inner = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var p in outer.Value) inner[p.Key] = p.Value;
                    copy[outer.Key] = inner;
                }
            return copy;
        }

        private static void WriteValsLocked(Dictionary<string, Dictionary<string, string>> all)
        {
            var sb = new StringBuilder();
            foreach (var owner in all)
                foreach (var p in owner.Value)
                {
                    if (sb.Length > 0) sb.Append('\n');
                    sb.Append(owner.Key).Append('\t').Append(p.Key).Append('\t')
                      .Append(Esc(p.Value));
                }
            SetSetting(OwnValsKey, sb.ToString());
            // The cache takes the dictionary just written, which is the same object callers hold
            // under the lock, so store and cache stay the same.
            _ownValsCache = all;
        }

        /// <summary>Keys the project has written a per-project settings value under —
        /// its geometry overrides — from its own file and from the global library.</summary>
        public static List<string> GetProjectOverrides(string projectId)
        {
            var keys = new List<string>();
            if (string.IsNullOrEmpty(projectId)) return keys;
            // "pj_"-PREFIXED rows are NEVER listed: they are schedule/exception saves
            // that share this project's key space, and one of those keys is not a
            // geometry override — clearing by that name would destroy it.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // The project file's keys are listed first; the seen set then stops the same key,
            // found again under the global "job field" prefix, from showing up twice.
            foreach (var kv in ProjectFileSettings(projectId))
                if (!kv.Key.StartsWith("pj_", StringComparison.Ordinal) && seen.Add(kv.Key))
                    keys.Add(kv.Key);
            string pfx = JobFieldPrefix + projectId + ":";
            lock (SettingsLock)
                foreach (var kv in SettingsLocked())
                    if (kv.Key != null && kv.Key.StartsWith(pfx, StringComparison.Ordinal))
                    {
                        string s = kv.Key.Substring(pfx.Length);
                        if (!s.StartsWith("pj_", StringComparison.Ordinal) && seen.Add(s)) keys.Add(s);
                    }
            keys.Sort(StringComparer.OrdinalIgnoreCase);
            return keys;
        }

        /// <summary>Delete every per-project override. Returns how many were cleared.</summary>
        public static int ClearAllProjectOverrides(string projectId)
        {
            if (string.IsNullOrEmpty(projectId)) return 0;
            int cleared = 0;
            EnsureCreated();
            var keys = GetProjectOverrides(projectId);
            // FIRST from the table this project actually reads and writes. KEY EXCLUSION:
            // the schedule's own per-project saves live under "pj_"-prefixed keys in the
            // SAME tables — a clear that met one leaves it, so it deletes the override
            // state, never the user's schedule.
            using (var c = OpenSettingsFor(projectId))
            {
                string halt = SettingsTableOn(c);
                // The "pj_" test repeats the filter already applied in GetProjectOverrides, so
                // this delete can never reach a schedule save even if that listing changes.
                foreach (var key in keys)
                    if (!key.StartsWith("pj_", StringComparison.Ordinal))
                    { ExecParam(c, "DELETE FROM " + halt + " WHERE key=$k;", new[] { "$k", key }); cleared++; }
            }
            // Then the library's global copies.
            using (var c = Open())
                foreach (var key in keys)
                    if (!key.StartsWith("pj_", StringComparison.Ordinal))
                    {
                        string full = JobFieldPrefix + projectId + ":" + key;
                        ExecParam(c, "DELETE FROM settings WHERE key=$k;", new[] { "$k", full });
                        // The in-memory settings entry is removed together with its row, so a read
                        // straight after the clear does not bring the override back from cache.
                        lock (SettingsLock) { if (_settings != null) _settings.Remove(full); }
                    }
            // Only when the cleared project is the one open is the open-project settings cache
            // dropped; any other project's cache is left as it is.
            if (string.Equals(projectId, GetSetting(CurrentProjectKey) ?? "", StringComparison.Ordinal))
                DropProjSet();   // overrides are in the open store — the cache is stale
            return cleared;
        }

        /// <summary>The project's OWN tables. Returns what could NOT be removed — a table
        /// that is still there with rows is a project with legs missing.</summary>
        private static void DeleteProjectRowsOn(Microsoft.Data.Sqlite.SqliteConnection c,
                                        string projectId, out List<string> failed)
        {
            failed = new List<string>();
            // Snapshot child rows are deleted before their parents in the loop below: once
            // project_revisions and rev_snapshots lose this project's rows, the sub-selects find
            // no ids and these children could no longer be reached.
            try { ExecParam(c,
                "DELETE FROM issue_snapshots WHERE revision_id IN\r\n" +
                "                               (SELECT id FROM project_revisions WHERE project_id=$p);",
                new[] { "$p", projectId }); }
            catch (Exception ex) { if (!NoSuchThing(ex)) failed.Add("issue_snapshots"); }
            try { ExecParam(c,
                "DELETE FROM rev_snapshot_rows WHERE snapshot_id IN\r\n" +
                "                               (SELECT id FROM rev_snapshots WHERE project_id=$p);",
                new[] { "$p", projectId }); }
            catch (Exception ex) { if (!NoSuchThing(ex)) failed.Add("rev_snapshot_rows"); }
            foreach (var table in new[] {
                "project_revisions", "project_sheets", "project_drawings", "project_stages",
                "boq_rates", "project_hatches", "block_variants", "project_items", "rev_snapshots",
                // The per-project tables the library grew later.
                "project_codes", "variant_layers", "block_build_ups" })
            {
                try { ExecParam(c, "DELETE FROM " + table + " WHERE project_id=$p;",
                                new[] { "$p", projectId }); }
                catch (Exception ex) { if (!NoSuchThing(ex)) failed.Add(table); }
            }
        }

        /// <summary>
        /// Only "no such table" and "no such column" count as harmless, so an older schema that
        /// never had a table is not reported as a failed leg.
        /// </summary>
        private static bool NoSuchThing(Exception ex)
        {
            string m = ex == null ? "" : (ex.Message ?? "");
            return m.IndexOf("no such table", StringComparison.OrdinalIgnoreCase) >= 0
                || m.IndexOf("no such column", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static void DeleteProject(string projectId)
        {
            if (string.IsNullOrEmpty(projectId)) return;
            EnsureCreated();

            // The global library rows ALWAYS go (the project's record and whatever it
            // saved before its file existed) — and this block is one TRANSACTION, so a
            // failure between the card properties and the registry row cannot leave
            // the project VISIBLE and its schedule saves GONE.
            using (var c = Open())
            {
                bool opened = false;
                try
                {
                    // BEGIN IMMEDIATE takes the write lock at once, so another writer cannot slip
                    // in between the card-property, settings and registry deletes.
                    Exec(c, "BEGIN IMMEDIATE;");
                    opened = true;
                    // A library from before the screen vocabulary simply has none of these tables.
                    try
                    {
                        ExecParam(c, "DELETE FROM category_fields WHERE project_id=$p;",
                                      new[] { "$p", projectId });
                        ExecParam(c, "DELETE FROM block_props WHERE field LIKE $f;",
                                      new[] { "$f", JobFieldPrefix + projectId + ":%" });
                    }
                    catch (Exception ex) { if (!NoSuchThing(ex)) throw; }
                    ExecParam(c, "DELETE FROM settings WHERE key LIKE $k;",
                                  new[] { "$k", JobFieldPrefix + projectId + ":%" });
                    ExecParam(c, "DELETE FROM settings WHERE key=$k;",
                                  new[] { "$k", "fav_" + projectId });
                    ExecParam(c, "DELETE FROM projects WHERE id=$p;",
                                  new[] { "$p", projectId });
                    Exec(c, "COMMIT;");
                    opened = false;
                }
                catch (Exception ex)
                {
                    // ROLLBACK is sent only once BEGIN succeeded; a failure before that has no
                    // transaction to undo.
                    if (opened) { try { Exec(c, "ROLLBACK;"); } catch { } }
                    // A PARTLY-forgotten project is the exact hazard a project delete
                    // must never create: its card still carries its own trade / zone /
                    // property fields, so it would come back as a project that only
                    // knows half of itself, and its settings are the session ones.
                    // REFUSE instead — the caller shows the message, and nothing has
                    // been removed.
                    Fault.Note("Db.DeleteProject — REFUSED: the project's own card properties, scoped settings and registry row could not all be removed, so nothing was deleted", ex);
                    throw new InvalidOperationException(
                        "The project was NOT deleted. Its card properties, scoped settings and registry row live in the library database and have to go together — they could not, so nothing was removed and the project is exactly as it was. (" + ex.Message + ")", ex);
                }
            }
            // The COMMITTED state every other reader consults goes first.
            InvalidateBlockProps();
            InvalidateSettings();
            // ... then the project's OWN rows, which live in ITS file. The open project's
            // rows are removed through the working connection; any other project's file
            // is opened on its own.
            string curV = GetSetting(CurrentProjectKey) ?? "";
            var failed = new List<string>();
            // The open project's rows go through the working connection; any other project is
            // reached by opening its own file directly, with pooling off so no handle outlives the
            // using block.
            if (string.Equals(projectId, curV, StringComparison.Ordinal))
                using (var c = Open()) DeleteProjectRowsOn(c, projectId, out failed);
            else
            {
                string ownPath = ProjectFileOf(projectId);
                if (!string.IsNullOrEmpty(ownPath) && File.Exists(ownPath))
                {
                    // The connection RELEASED before the file goes: SQLite holds the
                    // file open, and deleting it under a handle does not remove the
                    // file at all.
                    try
                    {
                        using (var c = new Microsoft.Data.Sqlite.SqliteConnection(
                            "Data Source=" + ownPath + ";Default Timeout=3;Pooling=False"))
                        { c.Open(); DeleteProjectRowsOn(c, projectId, out failed); }
                    }
                    catch (Exception ofe)
                    { failed.Add("(the whole file: " + ofe.Message + ")"); }
                }
            }
            // The file reference is read before it is blanked, because the file is deleted further
            // down and this is the only place its path is still known.
            string refPath = GetSetting("projfile_" + projectId);
            SetSetting("projfile_" + projectId, "");
            InvalidateSettings();   // the cache CAN be cleared — it tracks the save just above
            // The open project is cleared from the session only when it is the one being deleted;
            // another project stays open untouched.
            if (GetSetting(CurrentProjectKey) == projectId)
                SetSessionProject("", true);

            // The PROJECT's own file goes, now that nothing points at it — otherwise
            // the project is still sitting on disk with all its schedule and revision
            // data, waiting to reopen itself.
            bool ownGone = true;
            if (!string.IsNullOrEmpty(refPath))
            {
                try { Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools(); } catch { }
                try
                {
                    // Open-and-close FIRST: ANY connection that still has the file open
                    // would make Delete throw a sharing violation — and the project would
                    // keep its file while reporting deleted.
                    using (Open()) { }
                    if (File.Exists(refPath)) File.Delete(refPath);
                }
                catch (Exception fde)
                {
                    // Still logged (the ledger) — but the file is NOT left lying where
                    // the next open would adopt it as the project's own. It is marked
                    // deleted, so adopting it cannot bring the whole deleted project back.
                    ownGone = false;
                    try { MarkJobFileDeleted(refPath); } catch { }
                    Fault.Note("Db.DeleteProject — the project's file could not be deleted (it is marked deleted, so the project will not come back): " + refPath, fde);
                }
            }
            // A failed leg goes to the ledger.
            if (failed.Count > 0)
                Fault.Note("Db.DeleteProject — what the project's own file would not give up",
                    new InvalidOperationException(string.Join(", ", failed.ToArray())
                        + (ownGone ? " (the file itself was deleted, so they went with it)"
                                   : " — AND THE FILE IS STILL THERE")));
        }

        
        // ====================================================================
        //  BOQ rates
        // ====================================================================

        public static Dictionary<string, BoqRate> GetRates(string projectId)
        {
            var outp = new Dictionary<string, BoqRate>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(projectId)) return outp;
            EnsureCreated();
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT item_key,rate,unit,note,updated\r\n" +
                                  "                                    FROM boq_rates WHERE project_id=$p;";
                cmd.Parameters.AddWithValue("$p", projectId);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        double v = r.IsDBNull(1) ? 0 : r.GetDouble(1);
                        // A stored NaN or infinite rate is read as 0, so one bad row cannot poison
                        // a bill total.
                        if (double.IsNaN(v) || double.IsInfinity(v)) v = 0;   // NaN slipped through SetRate before this guard
                        // Each stored key is mapped to the item's current key, so two old
                        // spellings of one item can arrive here as the same key.
                        string key = CountEngine.CurrentItemKey(r.GetString(0));
                        var rate = new BoqRate
                        {
                            ItemKey = key,
                            Rate    = v,
                            Unit    = S(r, 2),
                            Note    = S(r, 3),
                            Updated = S(r, 4)
                        };
                        // TWO STORED KEYS, ONE ITEM: when two of them resolve to the same
                        // key the NEWER one wins; with equal stamps the later row wins.
                        BoqRate have;
                        // The stamps are compared as ordinal strings, which puts dates in order
                        // only while every stamp keeps the same fixed-width ISO shape.
                        if (outp.TryGetValue(key, out have)
                            && string.CompareOrdinal(rate.Updated ?? "", have.Updated ?? "") < 0)
                            continue;
                        outp[key] = rate;
                    }
            }
            return outp;
        }

        public static void SetRate(string projectId, string itemKey,
                                   double rate, string unit, string note)
        {
            if (string.IsNullOrEmpty(projectId) || string.IsNullOrEmpty(itemKey)) return;
            // A NaN/infinite rate reads back as 0 everywhere (the NULL guard). Refuse at
            // the seam rather than store a number nobody meant.
            if (double.IsNaN(rate) || double.IsInfinity(rate) || Math.Abs(rate) > 1e300)
                throw new InvalidOperationException("The rate " + rate + " for \"" + itemKey + "\" is not a number a bill can carry; it was not stored.");
            EnsureCreated();
            using (var c = Open())
            {
                // The upsert keeps one row per (project, item): a second save overwrites rate,
                // unit, note and stamp instead of adding a duplicate.
                ExecParam(c,
                    "INSERT INTO boq_rates(project_id,item_key,rate,unit,note,updated)\r\n" +
                    "                               VALUES($p,$k,$r,$u,$n,$t)\r\n" +
                    "                               ON CONFLICT(project_id,item_key) DO UPDATE SET\r\n" +
                    "                                 rate=$r, unit=$u, note=$n, updated=$t;",
                    new[] {
                        "$p", projectId, "$k", itemKey,
                        "$r", rate.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        "$u", unit ?? "", "$n", note ?? "",
                        "$t", Iso.Today()
                    });
            }
        }
        // ====================================================================
        //  CROSS-PROJECT HISTORY — what did I pay for this item LAST time I
        //  worked it out, in any of my jobs.
        // ====================================================================

        /// <summary>The last rate stored for this item in any project, and when it
        /// was stored.</summary>
        public static double LastRateAnywhere(string itemKey,
                                              out string fromWhen)
        {
            string p;
            return LastRateAnywhere(itemKey, out fromWhen, out p);
        }


    }
}
