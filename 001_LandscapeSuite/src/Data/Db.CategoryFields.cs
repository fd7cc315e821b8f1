using System;
using System.Collections.Generic;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        // ── category symbols ───────────────────────────────────────────────────

        /// <summary>
        /// Duplicates a symbol to the end of its category, unchecked.  The copy's
        /// id is returned so the caller can point to it once the list rebuilds.
        /// </summary>
        public static string DuplicateCategorySymbol(string symbolId, string newName)
        {
            // An unknown symbol id returns null and inserts nothing.
            var s = GetCategorySymbol(symbolId);
            if (s == null) return null;
            EnsureCreated();
            string newId = Guid.NewGuid().ToString();
            using (var c = Open())
            {
                int max = 0;
                using (var ccmd = c.CreateCommand())
                {
                    ccmd.CommandText = "SELECT COUNT(*) FROM category_symbols WHERE category_id=$c;";
                    // A null category is bound as "", so the count still runs and simply finds no
                    // rows.
                    ccmd.Parameters.AddWithValue("$c", s.CategoryId ?? "");
                    // The current count becomes the copy's sort, placing it after the existing
                    // ones. With sorts 0, 1 and 2 the copy gets 3; in an empty category it gets 0.
                    // If the count can't be parsed, max stays 0.
                    int.TryParse(Convert.ToString(ccmd.ExecuteScalar()), out max);
                }
                using (var cmd = c.CreateCommand())
                {
                    // thumb_path is NULL and is_default is 0, so the copy never takes over as
                    // default and has no picture until one is stored for it.
                    cmd.CommandText =
                        @"INSERT INTO category_symbols
                        (id,category_id,name,source_path,units,is_dynamic,thumb_path,
                         is_default,sort,created_utc,kind,hatch_pattern,hatch_scale,
                         hatch_angle,hatch_color)
                        VALUES($id,$c,$n,$s,$u,$dy,NULL,0,$sort,$ts,$k,$p,$sc,$an,$col);";
                    cmd.Parameters.AddWithValue("$id", newId);
                    cmd.Parameters.AddWithValue("$c", s.CategoryId);
                    cmd.Parameters.AddWithValue("$n", newName);
                    cmd.Parameters.AddWithValue("$s", (object)s.SourceRelPath ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("$u", (object)s.Units ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("$dy", s.IsDynamic ? 1 : 0);
                    cmd.Parameters.AddWithValue("$sort", max);
                    cmd.Parameters.AddWithValue("$ts", DateTime.UtcNow.ToString("o"));
                    cmd.Parameters.AddWithValue("$k", s.Kind ?? "block");
                    cmd.Parameters.AddWithValue("$p", (object)s.HatchPattern ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("$sc", s.HatchScale);
                    cmd.Parameters.AddWithValue("$an", s.HatchAngle);
                    cmd.Parameters.AddWithValue("$col", (object)s.HatchColor ?? DBNull.Value);
                    cmd.ExecuteNonQuery();
                }
            }
            return newId;
        }

        /// <summary>Renames a symbol and repoints it at a new source file.</summary>
        public static void RenameCategorySymbol(string symbolId, string name, string sourceRelPath)
        {
            EnsureCreated();
            using (var c = Open()) ExecParam(c,
                "UPDATE category_symbols SET name=$n, source_path=$s WHERE id=$i;",
                new[] { "$i", symbolId, "$n", name, "$s", sourceRelPath });
        }

        /// <summary>How many symbols currently point at this source file.</summary>
        public static int CountSymbolsUsingSource(string sourceRelPath)
        {
            EnsureCreated();
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText =
                    "SELECT COUNT(*) FROM category_symbols WHERE source_path=$s;";
                cmd.Parameters.AddWithValue("$s", sourceRelPath);
                int n = 0;
                int.TryParse(Convert.ToString(cmd.ExecuteScalar()), out n);
                return n;
            }
        }

        /// <summary>
        /// Items USING a symbol — what a bare delete would otherwise strand.
        /// Empty when nothing references it, which is the only safe time to remove.
        /// </summary>
        public static List<BlockDef> GetSymbolUsers(string symbolId)
        {
            EnsureCreated();
            var list = new List<BlockDef>();
            string cur = GetSetting(CurrentProjectKey) ?? "";
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                // The current project's own symbol choice wins over the library item's. A missing
                // or blank project row falls back to b.symbol_id. So an item this project
                // re-pointed elsewhere is not listed, and one it re-pointed to this symbol is.
                // Other projects' choices are not considered.
                cmd.CommandText =
                    @"SELECT b.id, b.name, b.category_id
                      FROM blocks b
                      LEFT JOIN project_items pi
                        ON pi.block_id = b.id AND pi.project_id = $p
                      WHERE COALESCE(NULLIF(pi.symbol_id,''), b.symbol_id) = $s
                      ORDER BY b.name;";
                cmd.Parameters.AddWithValue("$s", symbolId);
                cmd.Parameters.AddWithValue("$p", cur);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        list.Add(new BlockDef
                        {
                            Id = r.GetString(0),
                            Name = r.GetString(1),
                            CategoryId = r.GetString(2)
                        });
            }
            return list;
        }

        /// <summary>Stores the path of the symbol's own picture.</summary>
        public static void SetCategorySymbolThumb(string symbolId, string thumbPath)
        {
            EnsureCreated();
            // The path is converted to its stored form here; GetAllSymbolThumbPaths turns it back
            // into an absolute path through ResolvePicture.
            using (var c = Open()) ExecParam(c,
                "UPDATE category_symbols SET thumb_path=$v WHERE id=$i;",
                new[] { "$i", symbolId, "$v", LandscapeSuite.Core.LibraryHome.ToStored(thumbPath) });
        }

        /// <summary>
        /// Every library symbol's stored thumb path, resolved absolute.
        /// </summary>
        public static List<string> GetAllSymbolThumbPaths()
        {
            EnsureCreated();
            var list = new List<string>();
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText =
                    "SELECT thumb_path FROM category_symbols WHERE thumb_path IS NOT NULL;";
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        if (!r.IsDBNull(0)) list.Add(ResolvePicture(r.GetString(0)));
            }
            return list;
        }

        public static void SetDefaultCategorySymbol(string categoryId, string symbolId)
        {
            EnsureCreated();
            using (var c = Open())
            {
                // This clears every flag in the category before one is set. Swapping the two
                // statements would wipe the flag just written.
                ExecParam(c, "UPDATE category_symbols SET is_default=0 WHERE category_id=$c;",
                     new[] { "$c", categoryId });
                ExecParam(c, "UPDATE category_symbols SET is_default=1 WHERE id=$i;",
                     new[] { "$i", symbolId });
            }
        }

        public static void RemoveCategorySymbol(string symbolId,
            out string src, out string thumb)
        {
            // Both out values stay null when the id is not found; the caller gets the source path
            // as stored and the thumb path resolved absolute.
            LibraryChanged();
            EnsureCreated();
            src = null;
            thumb = null;
            using (var c = Open())
            {
                string catId;
                bool wasDefault;
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = @"SELECT category_id,source_path,thumb_path,is_default
                                        FROM category_symbols WHERE id=$i;";
                    cmd.Parameters.AddWithValue("$i", symbolId);
                    using (var r = cmd.ExecuteReader())
                    {
                        // An unknown id returns here with nothing deleted.
                        if (!r.Read()) return;
                        catId = r.GetString(0);
                        src = r.IsDBNull(1) ? null : r.GetString(1);
                        thumb = ResolvePicture(r.IsDBNull(2) ? null : r.GetString(2));
                        wasDefault = !r.IsDBNull(3) && r.GetInt32(3) == 1;
                    }
                }
                // The symbol row is deleted before a successor is looked up, so the removed symbol
                // can never be promoted back.
                ExecParam(c, "DELETE FROM category_symbols WHERE id=$i;", new[] { "$i", symbolId });
                // Anything that pointed at it is cleared.
                ExecParam(c, "UPDATE blocks SET symbol_id=NULL WHERE symbol_id=$i;", new[] { "$i", symbolId });

                // Never strand a category without a default — promote what's left.
                if (wasDefault)
                {
                    string next;
                    using (var ncmd = c.CreateCommand())
                    {
                        ncmd.CommandText =
                            "SELECT id FROM category_symbols WHERE category_id=$c ORDER BY sort, name LIMIT 1;";
                        ncmd.Parameters.AddWithValue("$c", catId ?? "");
                        object o = ncmd.ExecuteScalar();
                        next = o == null || o == DBNull.Value ? null : Convert.ToString(o);
                    }
                    // When the category is now empty there is no successor, and it is left with no
                    // default.
                    if (next != null)
                        ExecParam(c, "UPDATE category_symbols SET is_default=1 WHERE id=$i;",
                             new[] { "$i", next });
                }
            }
        }

        private static string EscSym(string s) { return (s ?? "").Replace("'", "''"); }
// Items / attributes ───────────────────────────────────────────────────────

        /// <summary>
        /// Deletes a library item together with its attributes, properties, photos,
        /// sizes, hatches, lighting codes, site values and the settings keyed by its id.
        /// Returns null, or a note naming what could not be removed.
        /// </summary>
        public static string DeleteBlock(string id)
        {
            // LibraryChanged fires even for an empty id, which then returns null as though it had
            // succeeded.
            LibraryChanged();
            EnsureCreated();
            if (string.IsNullOrEmpty(id)) return null;

            var unclean = new List<string>();
            using (var c = Open())
            {
                ExecParam(c, "DELETE FROM block_attrs WHERE block_id=$k;", new[] { "$k", id });
                ExecParam(c, "DELETE FROM block_props WHERE block_id=$k;", new[] { "$k", id });
                ExecParam(c, "DELETE FROM block_photos WHERE block_id=$k;", new[] { "$k", id });

                // The sizes and hatches keyed to this block go too.
                ExecParam(c, "DELETE FROM block_sizes WHERE block_id=$k;", new[] { "$k", id });
                ExecParam(c, "DELETE FROM block_hatches WHERE block_id=$k;", new[] { "$k", id });

                // … and the light fixture's codes, where that table exists.
                try { ExecParam(c, "DELETE FROM light_variants WHERE block_id=$k;", new[] { "$k", id }); }
                catch (Exception ex)
                {
                    // A missing light_variants table is not a failure. Any other error is reported
                    // in the returned note instead of aborting the delete.
                    if (!NoSuchThing(ex)) unclean.Add("its lighting article codes");
                }
                DeleteLibrarySiteValsOn(c, id);

                // The item row goes only after its attached rows. The settings delete below
                // escapes '_' with a backslash, because '_' is a LIKE wildcard. For id "abc" it
                // removes keys matching codeov\_abc% and any ovl\_ key containing abc anywhere.
                ExecParam(c, "DELETE FROM blocks WHERE id=$k;", new[] { "$k", id });

                // … and the settings keyed off it by id.
                ExecParam(c, "DELETE FROM settings\r\n                               WHERE key LIKE $c ESCAPE '\\' OR key LIKE $o ESCAPE '\\';",
                     new[] { "$c", "codeov\\_" + id + "%", "$o", "ovl\\_%" + id + "%" });

                // The favourites hold a run of ids, one "\n" apart — drop this one
                // from each list.
                var favRows = new List<KeyValuePair<string, string>>();
                // Favourite rows are collected into a list first, so the updates below run only
                // after the reader is disposed.
                using (var fcmd = c.CreateCommand())
                {
                    fcmd.CommandText = "SELECT key,value FROM settings WHERE key LIKE 'fav\\_%' ESCAPE '\\';";
                    using (var r = fcmd.ExecuteReader())
                        while (r.Read()) favRows.Add(new KeyValuePair<string, string>(
                            r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1)));
                }
                foreach (var pair in favRows)
                {
                    // The substring test only skips lists that cannot mention the id. Removal is
                    // by exact line, so removing "a1" from "a1\na12" keeps "a12". A list that is
                    // rewritten also loses its blank lines and surrounding whitespace.
                    if (pair.Value.IndexOf(id, StringComparison.Ordinal) < 0) continue;
                    var keep = new List<string>();
                    foreach (string l in pair.Value.Split('\n'))
                    {
                        string s = l.Trim();
                        if (s.Length > 0 && !string.Equals(s, id, StringComparison.Ordinal)) keep.Add(s);
                    }
                    ExecParam(c, "UPDATE settings SET value=$v WHERE key=$k;",
                        new[] { "$v", string.Join("\n", keep.ToArray()), "$k", pair.Key });
                    // The in-memory settings copy gets the same joined value, but only when that
                    // cache has been loaded.
                    lock (SettingsLock)
                        if (_settings != null) _settings[pair.Key] = string.Join("\n", keep.ToArray());
                }
            }
            // The cached prop sets must not hydrate a recreated item under the same id.
            InvalidateBlockProps();
            InvalidateJobCopies();
            // The item itself is always gone by this point; the note only names attached rows that
            // remained.
            return unclean.Count == 0 ? null
                : "The item was removed from the library, but "
                  + string.Join(", ", unclean.ToArray()) + " could not be.";
        }

        /// <summary>
        /// Merges one library card into another.  The keeper is the
        /// one that stays; the duplicate's photos, its unit row and any property
        /// or benefit it alone carried are moved across before it is deleted, so a
        /// merge recovers what went in as well as removing the duplicate.  Anything
        /// the keeper already has a value for is left alone.  Project items are not
        /// merged: a project that referenced the duplicate still references it.
        /// </summary>
        public static string MergeBlocks(string keepId, string dropId)
        {
            EnsureCreated();
            // A card cannot be merged into itself, because the final DeleteBlock(dropId) would
            // delete the keeper. Empty ids are refused the same way, with nothing touched.
            if (string.IsNullOrEmpty(keepId) || string.IsNullOrEmpty(dropId)
                || string.Equals(keepId, dropId, StringComparison.Ordinal))
                return "nothing to merge.";

            // The duplicate's photos are appended after the keeper's: each sort is shifted by the
            // keeper's highest sort plus one, or by 0 when the keeper has none. With keeper sorts
            // 0 to 2 and dropped sorts 0 and 1, the moved photos become 3 and 4. Rows a constraint
            // rejects are skipped. The listed columns are then copied only where the keeper's
            // value is NULL or ''. Source and dynamic flag are copied only when the keeper has no
            // source and the duplicate has one.
            using (var c = Open())
            {
                // photos first — they hang off the duplicate's own id
                ExecParam(c, @"INSERT OR IGNORE INTO block_photos(block_id, path, sort)
                               SELECT $k, p.path,
                                      p.sort + 1 + (SELECT COALESCE(MAX(x.sort), -1)
                                                    FROM block_photos x WHERE x.block_id=$k)
                               FROM block_photos p WHERE p.block_id=$d;", new[] { "$k", keepId, "$d", dropId });

                // scalar columns, non-destructively: fill only where the keeper is empty
                foreach (var col in new[] { "description", "tags", "photo_path", "thumb_path",
                                            "symbol_id", "units" })
                    ExecParam(c, "UPDATE blocks SET " + col + " = (SELECT " + col + " FROM blocks WHERE id=$d) "
                          + "WHERE id=$k AND (" + col + " IS NULL OR " + col + "='');",
                         new[] { "$k", keepId, "$d", dropId });

                // Source AND its dynamic flag travel together, in one statement,
                // so they can't part company.
                ExecParam(c, @"UPDATE blocks SET
                                 source_path = (SELECT source_path FROM blocks WHERE id=$d),
                                 is_dynamic  = (SELECT is_dynamic  FROM blocks WHERE id=$d)
                               WHERE id=$k AND COALESCE(source_path,'')=''
                                 AND COALESCE((SELECT source_path FROM blocks WHERE id=$d),'')<>'';",
                     new[] { "$k", keepId, "$d", dropId });

                // property and benefit rows, again non-destructively
                foreach (var table in new[] { "block_props", "block_attrs" })
                {
                    // The INSERT adds fields only the duplicate has; conflicting rows are ignored.
                    // The UPDATE then fills keeper rows that exist but are blank. Both steps are
                    // needed, because the INSERT alone leaves those blank rows untouched. Blank
                    // values on the duplicate are never copied.
                    ExecParam(c, "INSERT OR IGNORE INTO " + table + "(block_id, field, value)\r\n                                  SELECT $k, p.field, p.value FROM " + table + " p\r\n                                  WHERE p.block_id=$d AND COALESCE(p.value,'')<>'';",
                         new[] { "$k", keepId, "$d", dropId });
                    ExecParam(c, "UPDATE " + table + " SET value =\r\n                                    (SELECT p.value FROM " + table + " p\r\n                                     WHERE p.block_id=$d AND p.field=" + table + ".field)\r\n                                  WHERE block_id=$k AND COALESCE(value,'')=''\r\n                                    AND COALESCE((SELECT p.value FROM " + table + " p\r\n                                         WHERE p.block_id=$d AND p.field=" + table + ".field),'')<>'';",
                         new[] { "$k", keepId, "$d", dropId });
                }
            }
            InvalidateBlockProps();   // the merge filled the keeper with the dropped card's values
            // This must run last, since DeleteBlock removes every row still attached to dropId.
            // Its null or note becomes the merge's result.
            return DeleteBlock(dropId);
        }

        /// <summary>True when the library holds at least one product.</summary>
        public static bool HasBlocks()
        {
            EnsureCreated();
            using (var c = Open())
                return ScalarText(c, "SELECT id FROM blocks LIMIT 1;") != null;
        }
// Categories ──────────────────────────────────────────────────────────────

        // The seeded planting fields — see PlantFields.Seed.
        private static string[,] PlantFields { get { return LandscapeSuite.Core.PlantFields.Seed(); } }

        /// <summary>
        /// Adds the seeded fields to every planting subcategory — and keeps their
        /// LABELS in step with the seed, so renaming a planting field is a one-line
        /// change instead of an edit to a live library.  The key is the stable half
        /// (every project row is keyed by it and cell bindings read it back), so it
        /// is never rewritten: relabelling only catches up categories seeded before
        /// the seed changed.
        /// </summary>
        public static string EnsureSoftscapeCatalog()
        {
            EnsureCreated();

            var cats = LibraryCategories();
            Category softscape = RootNamedIn(cats, "Softscape");
            // Only the direct children of the Softscape root are seeded, not deeper levels.
            if (softscape == null) return null;   // no Softscape root → nothing to seed

            // Seed EVERY subcategory under Softscape (not one hard-coded name).
            // Categories that don't want a given field simply have no row for it —
            // readers treat "no field" as absent.
            var subs = new List<Category>();
            int nextSort = 0;
            foreach (var c in cats)
                if (c.ParentId == softscape.Id) { subs.Add(c); if (c.Sort > nextSort) nextSort = c.Sort; }

            int changed = 0;
            using (var c = Open())
            {
                foreach (var sub in subs)
                {
                    // Each seed row holds the key at [i,0] and the label at [i,1]. A conflict on
                    // (category_id,key) rewrites only label and sort, so existing keys and any
                    // values stored under them survive.
                    for (int i = 0; i < PlantFields.GetLength(0); i++)
                    {
                        using (var cmd = c.CreateCommand())
                        {
                            // INSERT … ON CONFLICT DO UPDATE still reports a row as
                            // changed even when the relabel wrote the SAME bytes, so
                            // it is not counted as an added subcategory.
                            cmd.CommandText =
                                @"INSERT INTO category_fields(category_id,key,label,sort)
                                  VALUES($c,$k,$l,$s)
                                  ON CONFLICT(category_id,key) DO UPDATE SET label=$l, sort=$s;";
                            cmd.Parameters.AddWithValue("$c", sub.Id);
                            cmd.Parameters.AddWithValue("$k", PlantFields[i, 0]);
                            cmd.Parameters.AddWithValue("$l", PlantFields[i, 1]);
                            // Sort follows the seed's order, 1-based: the third seed row gets sort
                            // 3.
                            cmd.Parameters.AddWithValue("$s", (i + 1));
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            if (changed <= 0) return null;
            return changed + " planting subcategor" + (changed == 1 ? "y" : "ies") + " added (1E)";
        }
        // ── custom category attributes ──

        /// <summary>The value-side key of a project's copy of a template property.</summary>
        public static string JobFieldKey(string projectId, string baseKey)
        {
            // With project "p7" and key "height", the result is JobFieldPrefix + "p7:height". An
            // empty project id returns the base key unchanged.
            return string.IsNullOrEmpty(projectId) ? baseKey : JobFieldPrefix + projectId + ":" + baseKey;
        }

        /// <summary>True for a per-project copy of a template property.</summary>
        public static bool IsJobFieldKey(string key)
        {
            // At least one character must come between the prefix and the first colon after it, so
            // a key whose project part is empty is not a per-project key.
            return !string.IsNullOrEmpty(key) && key.StartsWith(JobFieldPrefix, StringComparison.Ordinal)
                   && key.IndexOf(':', JobFieldPrefix.Length) > JobFieldPrefix.Length;
        }

        /// <summary>The project a per-project copy belongs to, or "" for a base key.</summary>
        public static string JobFieldOwner(string key)
        {
            if (!IsJobFieldKey(key)) return "";
            int colon = key.IndexOf(':', JobFieldPrefix.Length);
            // The owner is the text up to the FIRST colon, so a base key that itself contains
            // colons stays whole in BaseFieldKey.
            return key.Substring(JobFieldPrefix.Length, colon - JobFieldPrefix.Length);
        }

        /// <summary>The template key behind a per-project copy's compound value key.</summary>
        public static string BaseFieldKey(string key)
        {
            // A non-project key comes back as is; null becomes "".
            if (!IsJobFieldKey(key)) return key ?? "";
            return key.Substring(key.IndexOf(':', JobFieldPrefix.Length) + 1);
        }

        /// <summary>The project the calling context refers to — "" when there is none.</summary>
        public static string CurrentProjectId()
        {
            // An absent setting yields "", which every reader here treats as the shared template.
            return GetSetting(CurrentProjectKey) ?? "";
        }

        /// <summary>Template add: a definition only, no values anywhere.</summary>
        public static string AddCategoryField(string categoryId, string key, string label, int sort)
        {
            return AddCategoryField(categoryId, key, label, sort, "");
        }

        /// <summary>
        /// Adds an attribute to a category, owned by the given project
        /// ("" for the shared template).
        /// </summary>
        public static string AddCategoryField(string categoryId, string key, string label, int sort, string projectId)
        {
            EnsureCreated();
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                // UPSERT BY KEY — never by (category_id, label): a conflict only
                // updates the label and position, never the owning project.
                cmd.CommandText =
                    @"INSERT INTO category_fields(category_id,key,label,sort,project_id)
                      VALUES($c,$k,$l,$s,$p)
                      ON CONFLICT(category_id,key) DO UPDATE SET label=$l, sort=$s;";
                cmd.Parameters.AddWithValue("$c", categoryId);
                cmd.Parameters.AddWithValue("$k", key);
                cmd.Parameters.AddWithValue("$l", label);
                cmd.Parameters.AddWithValue("$s", sort);
                // A null project is stored as "", making the field part of the shared template. On
                // conflict the existing owner is kept.
                cmd.Parameters.AddWithValue("$p", projectId ?? "");
                cmd.ExecuteNonQuery();
            }
            return key;
        }

        public static void RelabelField(string categoryId, string key, string label)
        {
            EnsureCreated();
            using (var c = Open()) ExecParam(c,
                "UPDATE category_fields SET label=$l WHERE category_id=$c AND key=$k;",
                new[] { "$l", label, "$c", categoryId, "$k", key });
        }

        /// <summary>
        /// Remove a SUBcategory (top-level ones are refused) with its fields and
        /// symbols.  Refused while it still has subcategories or items.
        /// </summary>
        public static string RemoveCategory(string categoryId)
        {
            EnsureCreated();
            using (var c = Open())
            {
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT parent_id FROM categories WHERE id=$k;";
                    cmd.Parameters.AddWithValue("$k", categoryId);
                    object r = cmd.ExecuteScalar();
                    // A missing row gives null too, so an unknown id gets the same top-level
                    // refusal.
                    if (r == null || r == DBNull.Value) return "This is a top-level category — it can't be removed here.";
                }
                long kids;
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM categories WHERE parent_id=$k;";
                    cmd.Parameters.AddWithValue("$k", categoryId);
                    kids = Convert.ToInt64(cmd.ExecuteScalar());
                }
                if (kids > 0) return "Remove its subcategories first.";
                long items;
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM blocks WHERE category_id=$k;";
                    cmd.Parameters.AddWithValue("$k", categoryId);
                    items = Convert.ToInt64(cmd.ExecuteScalar());
                }
                // Only items filed directly in this category are counted; the subcategory check
                // above covers deeper levels.
                if (items > 0) return items + " item(s) are still in this category — move or delete them first.";
                // All three DELETEs or none, so a failure part-way never leaves
                // fields or symbols behind without their category.
                bool open = false;
                try
                {
                    // BEGIN IMMEDIATE takes the write lock before the first delete, so another
                    // writer cannot slip in between the three deletes.
                    Exec(c, "BEGIN IMMEDIATE;");
                    open = true;
                    ExecParam(c, "DELETE FROM categories WHERE id=$k;", new[] { "$k", categoryId });
                    ExecParam(c, "DELETE FROM category_fields WHERE category_id=$k;", new[] { "$k", categoryId });
                    // Its symbols too — otherwise they'd show forever in the
                    // library's flat All Symbols list, owned by a row that's gone.
                    try { ExecParam(c, "DELETE FROM category_symbols WHERE category_id=$k;", new[] { "$k", categoryId }); }
                    catch (Exception ex) { if (!NoSuchThing(ex)) throw; }
                    Exec(c, "COMMIT;");
                    open = false;
                }
                catch (Exception ex)
                {
                    // Rollback is attempted only if BEGIN succeeded. A failing rollback is
                    // swallowed so the refusal message still reaches the caller.
                    if (open) { try { Exec(c, "ROLLBACK;"); } catch { } }
                    LandscapeSuite.Core.Fault.Note(
                        "Db.RemoveCategory — refused: the category, its fields and its symbols could not all go, so none of them did", ex);
                    return "couldn't remove the category and its symbols together ("
                        + ex.Message + ") — nothing was removed.";
                }
            }
            return null;
        }

        /// <summary>
        /// Remove a property's definition from a category.  Shared template
        /// properties are refused.  Returns null, or why nothing was deleted.
        /// </summary>
        public static string RemoveCategoryField(string categoryId, string key)
        {
            EnsureCreated();
            using (var c = Open())
            {
                // A job may only delete ITS OWN additions — the difference is
                // project_id, not the key in hand.
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = @"SELECT COALESCE(project_id,'') FROM category_fields
                                        WHERE category_id=$c AND key=$k;";
                    cmd.Parameters.AddWithValue("$c", categoryId);
                    cmd.Parameters.AddWithValue("$k", key);
                    object oid = null;
                    try { oid = cmd.ExecuteScalar(); }
                    catch (SqliteException pex)
                    {
                        // An older schema without the column passes through;
                        // anything else SAYS so and touches nothing.
                        if (pex.Message.IndexOf("no such column", StringComparison.OrdinalIgnoreCase) < 0)
                            return "couldn't check whether \"" + key
                                + "\" is a shared template property (" + pex.Message + ") — nothing deleted.";
                        // Without the column, ownership cannot be checked and the delete goes
                        // ahead.
                        oid = null;
                    }
                    // A key with no row skips the check; the delete that follows then removes
                    // nothing. A field with an empty owner is refused unless its key is a
                    // per-project key.
                    if (oid != null && oid != DBNull.Value)
                    {
                        string pid = oid.ToString() ?? "";
                        // a TEMPLATE property is shared by every project
                        if (pid.Length == 0 && !IsJobFieldKey(key))
                            return "\"" + key + "\" is a template property, shared by every project — it can't be deleted here.";
                    }
                }
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM category_fields WHERE category_id=$c AND key=$k;";
                    cmd.Parameters.AddWithValue("$c", categoryId);
                    cmd.Parameters.AddWithValue("$k", key);
                    cmd.ExecuteNonQuery();
                }
            }
            return null;
        }

        /// <summary>Persist one property's position.</summary>
        public static void SetCategoryFieldSort(string categoryId, string key, int sort)
        {
            EnsureCreated();
            using (var c = Open())
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "UPDATE category_fields SET sort=$s WHERE category_id=$c AND key=$k;";
                cmd.Parameters.AddWithValue("$c", categoryId);
                cmd.Parameters.AddWithValue("$k", key);
                cmd.Parameters.AddWithValue("$s", sort);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>A category and every subcategory beneath it — so a category's full column set can be read.</summary>
        public static List<string> DescendantCategoryIds(string rootId)
        {
            var ids = new List<string>();
            if (string.IsNullOrEmpty(rootId)) return ids;
            var all = GetCategoriesFlat();
            ids.Add(rootId);
            bool grew = true;
            // Passes repeat until one adds nothing, so any depth and any list order is handled.
            // The Contains checks keep a parent cycle from looping. The root id is returned even
            // when no such category exists.
            while (grew)
            {
                grew = false;
                foreach (var c in all)
                    if (c.ParentId != null && ids.Contains(c.ParentId) && !ids.Contains(c.Id))
                    {
                        ids.Add(c.Id); grew = true;
                    }
            }
            return ids;
        }

        /// <summary>
        /// A stable key from a label — the key must never change when the label
        /// is edited and must be collision-safe.
        /// </summary>
        public static string MakeFieldKey(string categoryId, string label)
        {
            return MakeFieldKey(categoryId, label, "");
        }

        /// <summary>
        /// Project-aware key minting — the suffix loop checks the value key
        /// JobFieldKey would actually store into, not just the base names.
        /// </summary>
        public static string MakeFieldKey(string categoryId, string label, string projectId)
        {
            var sb = new System.Text.StringBuilder();
            string label2 = (label ?? "").Trim().ToLowerInvariant();
            // Letters and digits are kept; each run of other characters becomes a single '_', and
            // a leading one is never written. "Mature Height (m)" gives "mature_height_m".
            // char.IsLetterOrDigit also keeps non-ASCII letters.
            for (int i = 0; i < label2.Length; i++)
            {
                char ch = label2[i];
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);
                else if (sb.Length > 0 && sb[sb.Length - 1] != '_') sb.Append('_');
            }
            string baseKey = sb.ToString().Trim('_');
            // A label with no letters or digits, such as "---", falls back to "field".
            if (baseKey.Length == 0) baseKey = "field";
            var reserved = new System.Collections.Generic.HashSet<string>(
                new[] { "image", "code", "symbol", "name", "desc", "qty" });
            var taken = new HashSet<string>();
            foreach (var f in GetCategoryFields(categoryId, projectId)) taken.Add(f.Key);
            string candidate = baseKey; int n = 2;
            // A key may be neither reserved nor already taken under the value
            // key this project would write.
            while (reserved.Contains(candidate) || taken.Contains(JobFieldKey(projectId, candidate)))
                candidate = baseKey + "_" + (n++);
            return candidate;
        }

        public static List<CategoryField> GetCategoryFields(string categoryId)
        {
            return GetCategoryFields(categoryId, CurrentProjectId());
        }

        /// <summary>
        /// The template's fields, and the given project's own additions — never
        /// another project's.
        /// </summary>
        public static List<CategoryField> GetCategoryFields(string categoryId, string projectId)
        {
            EnsureCreated();
            var list = new List<CategoryField>();
            using (var c = Open())
            {
                // Any failure of the scoped read triggers the unscoped one. Rows read before the
                // failure are cleared first so none appear twice. If the fallback also fails, the
                // list comes back empty.
                try { ReadCategoryFields(c, list, categoryId, projectId ?? "", true); }
                catch
                {
                    // A schema without project_id: every field, unscoped.
                    list.Clear();
                    try { ReadCategoryFields(c, list, categoryId, "", false); }
                    catch (Exception ex)
                    {
                        LandscapeSuite.Core.Fault.Note("Db.GetCategoryFields — the fallback read failed; every card in this category renders with NO properties", ex);
                    }
                }
            }
            return list;
        }

        /// <summary>The fields with their owning project, scoped or not.</summary>
        private static void ReadCategoryFields(SqliteConnection c, List<CategoryField> list, string categoryId, string projectId, bool scoped)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = scoped
                    ? @"SELECT key,label,sort,project_id FROM category_fields
                        WHERE category_id=$c AND (project_id='' OR project_id=$p)
                        ORDER BY sort;"
                    : @"SELECT key,label,sort,'' FROM category_fields
                        WHERE category_id=$c ORDER BY sort;";
                cmd.Parameters.AddWithValue("$c", categoryId);
                if (scoped) cmd.Parameters.AddWithValue("$p", projectId ?? "");
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        list.Add(new CategoryField
                        {
                            Key = r.GetString(0),
                            Label = r.GetString(1),
                            Sort = r.IsDBNull(2) ? 0 : r.GetInt32(2),
                            ProjectId = r.IsDBNull(3) ? "" : r.GetString(3)
                        });
            }
        }

        /// <summary>How many non-blank values in the library carry this property —
        /// the count a delete claims before it touches a single row.</summary>
        public static int CountFieldValues(string key)
        {
            EnsureCreated();
            // A null or empty key counts 0 without touching the database.
            if (string.IsNullOrEmpty(key)) return 0;
            try
            {
                using (var c = Open())
                using (var cmd = c.CreateCommand())
                {
                    // Every item in the library with a non-blank value under this key is counted,
                    // whatever its category. Values that are NULL or '' are not counted.
                    cmd.CommandText = @"SELECT COUNT(*) FROM block_props
                                        WHERE field=$f AND COALESCE(value,'')<>'';";
                    cmd.Parameters.AddWithValue("$f", key);
                    object v = cmd.ExecuteScalar();
                    return v == null ? 0 : Convert.ToInt32(v);
                }
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("Db.CountFieldValues — a delete is about to be confirmed against a count of 0 that was never actually taken", ex); return 0; }
        }
    }
}
