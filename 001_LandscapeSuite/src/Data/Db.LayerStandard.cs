/*
 * Records and reads what a review found in each drawing: its layers, layouts and current layer,
 * filed per drawing path under the open job in the project database. It also keeps the office
 * tables behind the layer standard: which layer each kind of thing goes on, and the imported
 * standard with one earlier copy held back. Each write runs in one transaction, so either all its
 * rows land or none do. Reads log their failures and return empty or partial results, and do not
 * throw. The kind-to-layer lookup is cached until LibraryStamp changes, and the two library
 * writers here call LibraryChanged after committing. Picture paths are resolved against this
 * machine's library and remembered in a map guarded by PicLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using LandscapeSuite.Core;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        /// <summary>Keeps what REVIEW found in each open drawing (the layers with their settings, what is on them and which is current, and the layouts with their styles). It does not change anything in the drawing.</summary>
        public static void SaveLayerFacts(DrawingLayers d)
        {
            // A null drawing or one with no path returns before the database is touched, so
            // nothing is created for it.
            if (d == null || string.IsNullOrEmpty(d.Path)) return;
            EnsureCreated();
            // No job open → nothing to file the record under, and nothing is created.
            if (!HealedHasJob()) return;
            // When MayWriteProject refuses, the method returns and no rows change.
            if (!MayWriteProject("a drawing's layer facts (job_layer_facts)")) return;
            // The read time is stamped per path before the transaction opens. It is kept even when
            // the compare below finds nothing changed and returns early.
            lock (_layerFactsReadAt) _layerFactsReadAt[d.Path] = DateTime.UtcNow;
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // No cost when nothing has moved: the saved rows are read back and
                // COMPARED with what is now in hand. Failing to compare records as
                // before: recording what a drawing holds must never fail because the
                // COMPARISON had nothing to say.
                try { if (FactRows.Same(StoredRows(c, tx, StoredLayerFactsSql, FactRows.LayerColumns, d.Path), LayerRowsOf(d), FactRows.LayerColumns)
                        && FactRows.Same(StoredRows(c, tx, StoredLayoutFactsSql, FactRows.LayoutColumns, d.Path), LayoutRowsOf(d), FactRows.LayoutColumns)) return; }
                catch (Exception x) { Fault.Note("Db.SaveLayerFacts — the compare failed, the facts are written as before", x); }
                // All earlier rows for this drawing are deleted first, matching the path in any
                // letter case, so a layer removed from the drawing also leaves the record. If the
                // compare above returned instead, the transaction is disposed uncommitted and
                // nothing was written.
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "DELETE FROM proj.job_layer_facts WHERE path=$p COLLATE NOCASE;";
                    cmd.Parameters.AddWithValue("$p", d.Path);
                    cmd.ExecuteNonQuery();
                }
                // One timestamp, taken once, is shared by every row of this save.
                string second = Iso.Second(DateTime.UtcNow);
                foreach (var l in d.Layers)
                {
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // INSERT OR REPLACE makes a later row overwrite an earlier one that
                        // clashes on a unique constraint, instead of failing the whole
                        // transaction.
                        cmd.CommandText =
                            @"INSERT OR REPLACE INTO proj.job_layer_facts(path,name,color,linetype,weight,description,plot,off,frozen,locked,
                                              xref,things,tags,items,kinds,current,read_utc,reads,styles)
                                            VALUES($p,$n,$c,$lt,$w,$d,$pl,$of,$fz,$lk,$x,$th,$tg,$it,$k,$cu,$at,$rd,$st);";
                        cmd.Parameters.AddWithValue("$p", d.Path);
                        // Null text is stored as "". That is what GetLayerFacts hands back, and it
                        // keeps the stored rows comparable with fresh ones.
                        cmd.Parameters.AddWithValue("$n", l.Name ?? "");
                        cmd.Parameters.AddWithValue("$c", l.Color ?? "");
                        cmd.Parameters.AddWithValue("$lt", l.Linetype ?? "");
                        cmd.Parameters.AddWithValue("$w", l.Weight ?? "");
                        cmd.Parameters.AddWithValue("$d", l.Description ?? "");
                        // Flags are stored as 0 or 1. GetLayerFacts reads any nonzero value as
                        // true.
                        cmd.Parameters.AddWithValue("$pl", l.Plot ? 1 : 0);
                        cmd.Parameters.AddWithValue("$of", l.Off ? 1 : 0);
                        cmd.Parameters.AddWithValue("$fz", l.Frozen ? 1 : 0);
                        cmd.Parameters.AddWithValue("$lk", l.Locked ? 1 : 0);
                        cmd.Parameters.AddWithValue("$x", l.Xref ? 1 : 0);
                        cmd.Parameters.AddWithValue("$th", l.Things);
                        cmd.Parameters.AddWithValue("$tg", l.Tags);
                        // Each item is stored with the kind it was found as, joined to its
                        // name by a unit separator.
                        var spelledItems = new Dictionary<string, int>(StringComparer.Ordinal);
                        foreach (var it in l.Items)
                        {
                            // When an item has no recorded kind, k is null and the key ends in the
                            // bare separator. For example, item Tree with kind Block and count 3
                            // is stored as "Tree\x1FBlock" → 3, and Tree with no kind as
                            // "Tree\x1F" → 3. On reading back, that second form gives Tree the
                            // kind "".
                            l.ItemKind.TryGetValue(it.Key, out string k);
                            spelledItems[it.Key + "\x1F" + k] = it.Value;
                        }
                        cmd.Parameters.AddWithValue("$it", Pack(spelledItems));
                        cmd.Parameters.AddWithValue("$k", Pack(l.ByKind));
                        // The current layer is marked by a case-insensitive match against
                        // d.Current. GetLayerFacts turns the marked row back into d.Current.
                        cmd.Parameters.AddWithValue("$cu", string.Equals(l.Name, d.Current, StringComparison.OrdinalIgnoreCase) ? 1 : 0);
                        cmd.Parameters.AddWithValue("$at", second);
                        // This value goes into the reads column, which GetLayerFacts hands to
                        // ReadsInto. The two must stay in step.
                        cmd.Parameters.AddWithValue("$rd", ReadsOf(l, d));
                        cmd.Parameters.AddWithValue("$st", Pack(l.Styles));
                        cmd.ExecuteNonQuery();
                    }
                }
                // Layouts get the same delete-then-insert treatment in the same transaction. A
                // drawing's layer and layout rows are therefore never left from two different
                // saves.
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "DELETE FROM proj.job_layout_facts WHERE path=$p COLLATE NOCASE;";
                    cmd.Parameters.AddWithValue("$p", d.Path);
                    cmd.ExecuteNonQuery();
                }
                foreach (var y in d.Layouts)
                {
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = "INSERT OR REPLACE INTO proj.job_layout_facts(path,name,style_sheet,plot_styles,transparency) VALUES($p,$n,$s,$ps,$t);";
                        cmd.Parameters.AddWithValue("$p", d.Path);
                        cmd.Parameters.AddWithValue("$n", y.Name ?? "");
                        cmd.Parameters.AddWithValue("$s", y.StyleSheet ?? "");
                        cmd.Parameters.AddWithValue("$ps", y.PlotStyles ? 1 : 0);
                        cmd.Parameters.AddWithValue("$t", y.Transparency ? 1 : 0);
                        cmd.ExecuteNonQuery();
                    }
                }
                // Nothing is visible to other connections until this commit. An exception before
                // it leaves the transaction uncommitted, and disposing it rolls the deletes and
                // inserts back.
                tx.Commit();
            }
        }

        /// <summary>
        /// Loads the facts REVIEW filed: the drawings, their layers and what each
        /// layer is used for, and the layouts — or one drawing, when the path is given.
        /// Reads only what was recorded: a drawing that has not been reviewed is simply
        /// not listed, and nothing is opened or edited to fill the gap.
        /// </summary>
        public static List<DrawingLayers> GetLayerFacts(string path = null)
        {
            // Drawings are keyed by path, ignoring case, so rows whose path differs only in case
            // collect into one DrawingLayers.
            var byPath = new Dictionary<string, DrawingLayers>(StringComparer.OrdinalIgnoreCase);
            try
            {
                EnsureCreated();
                // With no job open there is nowhere to read from, so an empty list is returned.
                if (!HealedHasJob()) return new List<DrawingLayers>();
                using (var c = Open())
                using (var cmd = c.CreateCommand())
                {
                    // The column positions read below must match both queries: path at 0, layer
                    // settings 1 to 12, items 13, kinds 14, current flag 15, reads 16, styles 17.
                    cmd.CommandText = path == null ? LayerFactsAllSql : LayerFactsOneSql;
                    if (path != null) cmd.Parameters.AddWithValue("$p", path);
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // These helpers turn NULL into "" or 0, so a missing column value
                            // never throws.
                            Func<int, string> s = i => r.IsDBNull(i) ? "" : r.GetString(i);
                            Func<int, long> n = i => r.IsDBNull(i) ? 0L : r.GetInt64(i);
                            string p = s(0);
                            if (!byPath.TryGetValue(p, out DrawingLayers d))
                            {
                                d = new DrawingLayers { Path = p };
                                byPath[p] = d;
                            }
                            var l = new LayerFact
                            {
                                Name = s(1), Color = s(2), Linetype = s(3), Weight = s(4), Description = s(5),
                                Plot = n(6) != 0, Off = n(7) != 0, Frozen = n(8) != 0, Locked = n(9) != 0, Xref = n(10) != 0,
                                Things = (int)n(11), Tags = (int)n(12)
                            };
                            foreach (var it in Unpack(s(13)))
                            {
                                // The key is split back into name and kind at the unit separator.
                                // A key with no separator yields a name with no kind entry.
                                string[] parts = it.Key.Split('\x1F');
                                l.Items[parts[0]] = it.Value;
                                if (parts.Length > 1) l.ItemKind[parts[0]] = parts[1];
                            }
                            l.ByKind = Unpack(s(14));
                            // If more than one row of a drawing is marked current, the last one
                            // read wins.
                            if (n(15) != 0) d.Current = l.Name;
                            ReadsInto(s(16), l, d);
                            // A NULL styles column leaves Styles as it was built. StylesRead
                            // becomes true as soon as any one layer of the drawing has stored
                            // styles.
                            if (!r.IsDBNull(17))
                            {
                                l.Styles = Unpack(r.GetString(17));
                                d.StylesRead = true;
                            }
                            d.Layers.Add(l);
                        }
                    }
                }
                // Layouts are attached only to drawings that already came back with at least one
                // layer row. Layout rows for a drawing with no layer rows are dropped here.
                using (var c = Open())
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT path,name,style_sheet,plot_styles,transparency FROM proj.job_layout_facts"
                        + (path == null ? "" : " WHERE path=$p COLLATE NOCASE") + " ORDER BY path, name;";
                    if (path != null) cmd.Parameters.AddWithValue("$p", path);
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            string p = r.IsDBNull(0) ? "" : r.GetString(0);
                            if (byPath.TryGetValue(p, out DrawingLayers d))
                            {
                                d.Layouts.Add(new LayoutFact
                                {
                                    Name = r.IsDBNull(1) ? "" : r.GetString(1),
                                    StyleSheet = r.IsDBNull(2) ? "" : r.GetString(2),
                                    PlotStyles = !r.IsDBNull(3) && r.GetInt64(3) != 0,
                                    Transparency = !r.IsDBNull(4) && r.GetInt64(4) != 0
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception x)
            {
                // Errors that NoSuchThing recognises pass silently. Either way, the drawings
                // gathered before the failure are still returned.
                if (!NoSuchThing(x)) Fault.Note("Db.GetLayerFacts — the drawings' layers were not read", x);
            }
            return new List<DrawingLayers>(byPath.Values);
        }

        /// <summary>
        /// Runs LayerKindsDdl on the given connection.
        /// </summary>
        private static void CreateLayerKinds(SqliteConnection c)
        {
            Exec(c, LayerKindsDdl);
        }

        /// <summary>
        /// Builds a normalised lookup key in which parts are trimmed and lower-cased and a null
        /// context counts as Plan. For example, (" Planting ", "Tree", null) gives
        /// "planting|tree|plan".
        /// </summary>
        private static string KindKey(string domain, string kind, string context)
        {
            return (domain ?? "").Trim().ToLowerInvariant() + "|" + (kind ?? "").Trim().ToLowerInvariant() + "|" + (context ?? "Plan").Trim().ToLowerInvariant();
        }

        /// <summary>The office's table of which layer each kind of thing goes on, per context.</summary>
        public static List<LayerKindRow> GetLayerKinds()
        {
            // On any failure the list is cleared, so callers get all rows or none, never a partial
            // table.
            var rows = new List<LayerKindRow>();
            try
            {
                EnsureCreated();
                using (var c = Open())
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT domain, kind, context, layer FROM main.layer_kinds ORDER BY domain, kind, context;";
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            rows.Add(new LayerKindRow
                            {
                                Domain = r.IsDBNull(0) ? "" : r.GetString(0),
                                Kind = r.IsDBNull(1) ? "" : r.GetString(1),
                                Context = r.IsDBNull(2) ? "Plan" : r.GetString(2),
                                Layer = r.IsDBNull(3) ? "" : r.GetString(3)
                            });
                        }
                    }
                }
            }
            catch (Exception x)
            {
                if (!NoSuchThing(x)) Fault.Note("Db.GetLayerKinds — the office's kind table was not read", x);
                rows.Clear();
            }
            return rows;
        }

        /// <summary>The office's layer for a kind, or "" when it is not routed. Cached until the library changes.</summary>
        public static string LayerKindOffice(string domain, string kind, string context)
        {
            Dictionary<string, string> map;
            lock (KindsLock)
            {
                // The map is rebuilt only when LibraryStamp differs from the stamp recorded at the
                // last build. A change committed elsewhere is seen only once that stamp moves.
                if (_kinds == null || _kindsAt != LibraryStamp)
                {
                    // A new dictionary is filled and then swapped in, not changed in place. Keys
                    // are already lower-case, so ordinal comparison is enough. Where rows
                    // normalise to the same key, the later row wins.
                    var fresh = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (var row in GetLayerKinds())
                        fresh[KindKey(row.Domain, row.Kind, row.Context)] = row.Layer ?? "";
                    _kinds = fresh;
                    _kindsAt = LibraryStamp;
                }
                // The map reference is taken under the lock and used outside it. That is sound
                // because a rebuild replaces _kinds rather than altering the map already handed
                // out.
                map = _kinds;
            }
            // A context that is neither Plan nor Detail builds a key that SetLayerKindOffice never
            // writes, so it returns "".
            return map.TryGetValue(KindKey(domain, kind, context), out string layer) ? layer : "";
        }

        /// <summary>Sets (or, with an empty layer, clears) the office's layer for a kind.</summary>
        public static void SetLayerKindOffice(string domain, string kind, string context, string layer)
        {
            // The library tables are created if absent and GuardWrite runs before any connection
            // opens. Unlike the read methods, this one lets failures reach the caller.
            EnsureCreated();
            GuardWrite();
            string target = (layer ?? "").Trim();
            // Context collapses to two values: any casing of "Detail", with spaces trimmed, stays
            // Detail, and anything else, such as "Elevation" or null, becomes Plan.
            string ctx = string.Equals((context ?? "").Trim(), "Detail", StringComparison.OrdinalIgnoreCase) ? "Detail" : "Plan";
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // The existing entry for this domain, kind and context is deleted in any letter
                // case. That keeps one row per triple and is what lets an empty layer act as a
                // clear.
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "DELETE FROM main.layer_kinds WHERE domain=$d COLLATE NOCASE AND kind=$k COLLATE NOCASE AND context=$c COLLATE NOCASE;";
                    cmd.Parameters.AddWithValue("$d", (domain ?? "").Trim());
                    cmd.Parameters.AddWithValue("$k", (kind ?? "").Trim());
                    cmd.Parameters.AddWithValue("$c", ctx);
                    cmd.ExecuteNonQuery();
                }
                if (target.Length > 0)
                {
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = "INSERT INTO main.layer_kinds(id, domain, kind, context, layer) VALUES($id, $d, $k, $c, $l);";
                        // Every insert gets a fresh GUID id, so setting the same kind again
                        // replaces the row's id as well as its layer.
                        cmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
                        cmd.Parameters.AddWithValue("$d", (domain ?? "").Trim());
                        cmd.Parameters.AddWithValue("$k", (kind ?? "").Trim());
                        cmd.Parameters.AddWithValue("$c", ctx);
                        cmd.Parameters.AddWithValue("$l", target);
                        cmd.ExecuteNonQuery();
                    }
                }
                tx.Commit();
            }
            // Called after the commit so the cached kind map in LayerKindOffice is rebuilt from
            // committed rows.
            LibraryChanged();
        }

        /// <summary>
        /// Runs LayerStandardDdl on the given connection.
        /// </summary>
        private static void CreateLayerStandard(SqliteConnection c)
        {
            Exec(c, LayerStandardDdl);
        }

        /// <summary>The office layer standard — the current import, or the copy kept from the one before.</summary>
        public static List<StandardLayer> GetLayerStandard(bool lastCopy = false)
        {
            var layers = new List<StandardLayer>();
            try
            {
                EnsureCreated();
                using (var c = Open())
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText =
                        @"SELECT name, description, color, linetype, lineweight, plot, locked, frozen, off,
                                               transparency, sort
                                        FROM main.layer_standard WHERE kept=$k ORDER BY sort, name COLLATE NOCASE;";
                    // kept=0 selects the current import and kept=1 the copy kept from the one
                    // before. Rows come back in import order (sort), then by name.
                    cmd.Parameters.AddWithValue("$k", lastCopy ? 1 : 0);
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            Func<int, string> s = i => r.IsDBNull(i) ? "" : r.GetString(i);
                            Func<int, long> n = i => r.IsDBNull(i) ? 0L : r.GetInt64(i);
                            layers.Add(new StandardLayer
                            {
                                Name = s(0), Description = s(1), Color = s(2), Linetype = s(3), Lineweight = s(4),
                                Plot = n(5) != 0, Locked = n(6) != 0, Frozen = n(7) != 0, Off = n(8) != 0,
                                Transparency = (int)n(9), Sort = (int)n(10)
                            });
                        }
                    }
                }
            }
            catch (Exception x)
            {
                // As with the kind table, a failure returns an empty list rather than part of the
                // standard.
                if (!NoSuchThing(x)) Fault.Note("Db.GetLayerStandard — the office standard was not read", x);
                layers.Clear();
            }
            return layers;
        }

        /// <summary>Where the office standard came from, with its layer counts; null when none was imported.</summary>
        public static LayerStandardInfo GetLayerStandardInfo(bool lastCopy = false)
        {
            try
            {
                EnsureCreated();
                using (var c = Open())
                {
                    LayerStandardInfo info = null;
                    using (var cmd = c.CreateCommand())
                    {
                        // At most one info row per kept value is expected. Only the first row read
                        // is used.
                        cmd.CommandText = "SELECT source, imported, insunits, measurement, clayer, faults FROM main.layer_standard_info WHERE kept=$k;";
                        cmd.Parameters.AddWithValue("$k", lastCopy ? 1 : 0);
                        using (var r = cmd.ExecuteReader())
                        {
                            if (r.Read())
                            {
                                Func<int, string> s = i => r.IsDBNull(i) ? "" : r.GetString(i);
                                info = new LayerStandardInfo
                                {
                                    Source = s(0),
                                    Imported = s(1),
                                    Insunits = r.IsDBNull(2) ? -1 : (int)r.GetInt64(2),
                                    Measurement = r.IsDBNull(3) ? -1 : (int)r.GetInt64(3),
                                    CurrentLayer = s(4)
                                };
                                // Faults are stored as newline-separated text. Blank lines are
                                // dropped and each line is trimmed on the way back.
                                foreach (string line in s(5).Split('\n'))
                                    if (line.Trim().Length > 0) info.Faults.Add(line.Trim());
                            }
                        }
                    }
                    // Without an info row the result is null, even if layer rows exist for that
                    // copy.
                    if (info == null) return null;
                    using (var cmd = c.CreateCommand())
                    {
                        // Described counts the layers whose description is not blank after
                        // trimming. SUM gives NULL when there are no rows, and the check below
                        // turns that into 0.
                        cmd.CommandText =
                            @"SELECT COUNT(*), SUM(CASE WHEN TRIM(COALESCE(description,''))<>'' THEN 1 ELSE 0 END)
                                            FROM main.layer_standard WHERE kept=$k;";
                        cmd.Parameters.AddWithValue("$k", lastCopy ? 1 : 0);
                        using (var r = cmd.ExecuteReader())
                        {
                            if (r.Read())
                            {
                                info.Layers = r.IsDBNull(0) ? 0 : (int)r.GetInt64(0);
                                info.Described = r.IsDBNull(1) ? 0 : (int)r.GetInt64(1);
                            }
                        }
                    }
                    return info;
                }
            }
            catch (Exception x)
            {
                if (!NoSuchThing(x)) Fault.Note("Db.GetLayerStandardInfo — where the office standard came from was not read", x);
                return null;
            }
        }

        /// <summary>Replaces the office standard with the given layers; the one before is kept as the last copy. Returns how many layers were stored.</summary>
        public static int ImportLayerStandard(List<StandardLayer> layers, LayerStandardInfo info)
        {
            // A null list is rejected before anything is created or written. A null info is
            // replaced by an empty one.
            if (layers == null) throw new ArgumentNullException(nameof(layers));
            if (info == null) info = new LayerStandardInfo();
            EnsureCreated();
            GuardWrite();
            int stored = 0;
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // The helper takes alternating parameter names and values, so a trailing unpaired
                // name is ignored and a null value is bound as DBNull.
                Action<string, string[]> run = (sql, kv) =>
                {
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = sql;
                        for (int i = 0; i + 1 < kv.Length; i += 2)
                            cmd.Parameters.AddWithValue(kv[i], (object)kv[i + 1] ?? DBNull.Value);
                        cmd.ExecuteNonQuery();
                    }
                };
                // The order matters. The old kept copy is dropped first, then the current rows are
                // demoted to kept, then the new rows go in as kept=0. Reversed, the demotion would
                // collide with or wipe the copy being kept. All of it is one transaction, so a
                // failure leaves the previous standard and copy untouched.
                run("DELETE FROM main.layer_standard WHERE kept=1;", new string[0]);
                run("DELETE FROM main.layer_standard_info WHERE kept=1;", new string[0]);
                run("UPDATE main.layer_standard SET kept=1 WHERE kept=0;", new string[0]);
                run("UPDATE main.layer_standard_info SET kept=1 WHERE kept=0;", new string[0]);
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int sort = 0;
                foreach (var g in layers)
                {
                    // Null entries and blank names are skipped. A name repeated in any letter case
                    // keeps only its first occurrence, and later ones are not counted in stored.
                    string name = (g != null ? g.Name ?? "" : "").Trim();
                    if (name.Length == 0 || !seen.Add(name)) continue;
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText =
                            @"INSERT INTO main.layer_standard(id, kept, name, description, color, linetype, lineweight,
                                                plot, locked, frozen, off, transparency, sort)
                                            VALUES($id, 0, $n, $d, $c, $lt, $lw, $p, $lk, $fz, $of, $tr, $s);";
                        cmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
                        cmd.Parameters.AddWithValue("$n", name);
                        cmd.Parameters.AddWithValue("$d", (g.Description ?? "").Trim());
                        cmd.Parameters.AddWithValue("$c", (g.Color ?? "").Trim());
                        cmd.Parameters.AddWithValue("$lt", (g.Linetype ?? "").Trim());
                        cmd.Parameters.AddWithValue("$lw", (g.Lineweight ?? "").Trim());
                        cmd.Parameters.AddWithValue("$p", g.Plot ? 1 : 0);
                        cmd.Parameters.AddWithValue("$lk", g.Locked ? 1 : 0);
                        cmd.Parameters.AddWithValue("$fz", g.Frozen ? 1 : 0);
                        cmd.Parameters.AddWithValue("$of", g.Off ? 1 : 0);
                        // Transparency is clamped to 0–90. For example, 120 is stored as 90 and -5
                        // as 0.
                        cmd.Parameters.AddWithValue("$tr", Math.Max(0, Math.Min(90, g.Transparency)));
                        // sort only advances for layers actually inserted, so stored rows are
                        // numbered 0 to stored-1 in the order given.
                        cmd.Parameters.AddWithValue("$s", sort++);
                        cmd.ExecuteNonQuery();
                    }
                    stored++;
                }
                run(@"INSERT INTO main.layer_standard_info(kept, source, imported, insunits, measurement, clayer, faults)
                      VALUES(0, $s, $i, $u, $m, $cl, $f);", new[]
                {
                    "$s", info.Source ?? "",
                    "$i", string.IsNullOrEmpty(info.Imported) ? DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : info.Imported,
                    "$u", info.Insunits.ToString(CultureInfo.InvariantCulture),
                    "$m", info.Measurement.ToString(CultureInfo.InvariantCulture),
                    "$cl", info.CurrentLayer ?? "",
                    "$f", string.Join("\n", (info.Faults ?? new List<string>()).ToArray())
                });
                tx.Commit();
            }
            // Runs after the commit so cached kind lookups rebuild from committed data. The return
            // value counts only rows inserted in this import.
            LibraryChanged();
            return stored;
        }

        /// <summary>
        /// The setting holds one name per line; see KeptNames.
        /// </summary>
        public static List<string> GetOfficeDimStyles()
        {
            return KeptNames(GetSetting(OfficeDimStylesKey));
        }

        public static List<string> GetOfficeScales()
        {
            return KeptNames(GetSetting(OfficeScalesKey));
        }

        /// <summary>Keeps the office's dimension style and scale names; a null list leaves that setting alone.</summary>
        public static void KeepOfficeDimsAndScales(IList<string> dimStyles, IList<string> scales)
        {
            // An empty, non-null list is written as "" and reads back as an empty list, which
            // clears the setting's names.
            if (dimStyles != null) SetSetting(OfficeDimStylesKey, KeptText(dimStyles));
            if (scales != null) SetSetting(OfficeScalesKey, KeptText(scales));
        }

        /// <summary>
        /// Line breaks inside a name become spaces, so each name stays on one stored line. Names
        /// are trimmed, and case-insensitive duplicates keep the first spelling. For example, [" A
        /// ", "a", "B\nC"] becomes "A\nB C".
        /// </summary>
        internal static string KeptText(IEnumerable<string> names)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var kept = new List<string>();
            foreach (string name in names ?? new string[0])
            {
                string clean = (name ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
                if (clean.Length > 0 && seen.Add(clean)) kept.Add(clean);
            }
            return string.Join("\n", kept.ToArray());
        }

        /// <summary>
        /// Does the reverse of KeptText: splits on newlines, trims each line and drops blank ones.
        /// Null text gives an empty list.
        /// </summary>
        internal static List<string> KeptNames(string text)
        {
            var names = new List<string>();
            foreach (string line in (text ?? "").Split('\n'))
                if (line.Trim().Length > 0) names.Add(line.Trim());
            return names;
        }

        /// <summary>Set once when pictures are found in this machine's library instead of at their recorded paths.</summary>
        public static string PicturesRerooted { get; private set; }

        /// <summary>Where a stored picture path is found on this machine. The recorded path is never rewritten.</summary>
        public static string ResolvePicture(string stored)
        {
            // Null or empty input is returned unchanged and not cached.
            if (string.IsNullOrEmpty(stored)) return stored;
            lock (PicLock)
            {
                // A cached answer is returned as is, including a fallback to the stored path, so
                // the disk is not checked again for that path.
                if (_picMap.TryGetValue(stored, out string known)) return known;
            }
            string found = stored;
            string note = null;
            try
            {
                // A relative path is taken as relative to the library and resolved by
                // LibraryHome.Full, without checking that the file exists.
                if (!Path.IsPathRooted(stored))
                {
                    string full = LibraryHome.Full(stored);
                    lock (PicLock) _picMap[stored] = full;
                    return full;
                }
                // Only a rooted path whose file is missing is re-rooted. LibraryHome first finds
                // its tail, then checks whether that tail has moved under LibraryRoot.
                if (!File.Exists(stored))
                {
                    string tail = LibraryHome.TailOf(stored);
                    string moved = tail == null ? null : LibraryHome.MovedTo(LibraryRoot, tail);
                    // A moved location is turned into backslash form before being combined with
                    // LibraryRoot.
                    if (moved != null) tail = moved.Replace('/', '\\');
                    if (tail != null)
                    {
                        string local = Path.Combine(LibraryRoot, tail);
                        // The local candidate is used only if it differs from the stored path and
                        // the file is actually there. Otherwise the stored path stands.
                        if (!string.Equals(local, stored, StringComparison.OrdinalIgnoreCase) && File.Exists(local))
                        {
                            found = local;
                            note = "Pictures in this database were saved with another PC's paths (the first was \"" + stored + "\"). They are being read from this machine's library instead — " + LibraryRoot + ". Nothing has been rewritten; the recorded paths are left alone so the original library still works where it lives.";
                        }
                    }
                }
            }
            catch
            {
                // Any exception while probing falls back to the stored path. That fallback is
                // cached below like any other answer.
                found = stored;
            }
            bool say = false;
            lock (PicLock)
            {
                // Every result is cached, including a miss, so a file that appears later is not
                // found until ClearPictureCache runs.
                _picMap[stored] = found;
                // Only the first re-rooted picture sets the note. Later ones resolve the same way
                // but leave PicturesRerooted and the log alone.
                if (note != null && !_picSaid)
                {
                    _picSaid = true;
                    PicturesRerooted = note;
                    say = true;
                }
            }
            // The log line is written outside the lock, and a failure while logging is swallowed
            // so the lookup still returns.
            if (say)
            {
                try { LandscapeSuite.Drawing.HatchTagLog.Line("Db.ResolvePicture › " + note); }
                catch { }
                PicturesRerooted = note;
            }
            return found;
        }

        /// <summary>
        /// Forces later lookups to check the disk again. _picSaid is not reset, so the re-rooting
        /// note is not raised a second time.
        /// </summary>
        public static void ClearPictureCache()
        {
            lock (PicLock) _picMap.Clear();
        }
    }
}
