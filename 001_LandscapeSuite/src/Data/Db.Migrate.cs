/*
 * Brings an SQLite library book up to the current schema. It reads the version stamped in settings
 * and runs, in ascending order, every numbered step above that stamp. Plain steps create tables or
 * add columns, and they tolerate objects that already exist. Steps run through MigAtomic stop the
 * whole run when they fail: MigStop records the step, and Migrate returns before StampSchema, so
 * the next launch starts again from the stamped version. After the numbered steps come one-time
 * passes keyed by their own settings flags, then a sweep of stale project-file settings, the new
 * stamp, and clearing of any stop recorded by the previous run.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using LandscapeSuite.Core;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        /// <summary>Apply additive schema with version guard.</summary>
        static void Migrate(SqliteConnection c)
        {
            // A missing settings row or a value that does not parse leaves current at 0, because
            // TryParse writes 0 when it fails. So a new or unstamped book runs every step from the
            // first.
            int current = 0;
            int.TryParse(ScalarText(c, "SELECT value FROM settings WHERE key='schema_version';"), out current);

            // where the last run stopped
            MigrationStoppedAt = 0; MigrationStoppedWhy = null;
            // The two properties are cleared first, so a run that finds no recorded stop does not
            // report an old one. gotAt is kept so the end of Migrate knows whether there are stop
            // rows to delete once every step has passed.
            int gotAt = 0;
            int.TryParse(ScalarText(c, "SELECT value FROM settings WHERE key='migrate_stopped_at';"), out gotAt);
            // The reason text is read only when a stop number above zero was recorded. A zero or
            // unparsable number leaves both properties cleared.
            if (gotAt > 0) { MigrationStoppedAt = gotAt; MigrationStoppedWhy = ScalarText(c, "SELECT value FROM settings WHERE key='migrate_stopped_why';"); }

            // A book written by newer software is remembered; this version's own steps still run.
            SchemaAhead = current > SchemaVersion ? current : 0;

            // Each block tests current against its own step number, so a book stamped 12 skips
            // every block up to < 12 and runs from < 13 onward. The numbers are not contiguous: a
            // stamp that falls in a gap, such as 6, runs the next block (< 7) and everything after
            // it.
            if (current < 1)
            {
                // CREATE TABLE IF NOT EXISTS lets this step pass on a book that already has the
                // table but carries no version stamp.
                Exec(c, @"CREATE TABLE IF NOT EXISTS projects(
                    id TEXT PRIMARY KEY, code TEXT NOT NULL, name TEXT, client TEXT,
                    location TEXT, status TEXT DEFAULT 'Active', created_utc TEXT);");
            }
            if (current < 2)
            {
                // Root categories are the rows with a NULL parent_id. Later steps find the
                // top-level groups (Hardscape, Lighting, Furniture, Softscape) by that test plus
                // the name.
                Exec(c, @"CREATE TABLE IF NOT EXISTS categories(
                    id TEXT PRIMARY KEY, parent_id TEXT, name TEXT NOT NULL,
                    sort INTEGER DEFAULT 0, insert_layer TEXT);");
                Exec(c, @"CREATE TABLE IF NOT EXISTS blocks(
                    id TEXT PRIMARY KEY, category_id TEXT NOT NULL, name TEXT NOT NULL,
                    source_path TEXT, thumb_path TEXT, description TEXT, tags TEXT,
                    is_dynamic INTEGER DEFAULT 0, created_utc TEXT);");
                // The composite key allows one value per field per block. Writing the same field
                // again for a block conflicts instead of adding a second row.
                Exec(c, @"CREATE TABLE IF NOT EXISTS block_attrs(
                    block_id TEXT NOT NULL, field TEXT NOT NULL, value TEXT,
                    PRIMARY KEY(block_id, field));");
            }
            if (current < 3)
            {
                // SQLite rejects ADD COLUMN for a column that already exists. The empty catch
                // turns that into a no-op, so a book that already has units passes. Any other
                // error from this statement is swallowed too, and the migration carries on.
                try { Exec(c, "ALTER TABLE blocks ADD COLUMN units TEXT;"); } catch { /* exists */ }
            }
            if (current < 4)
            {
                // Furniture becomes a top-level category of its own. The old category keeps its Id
                // and is renamed Hardscape; the furniture subgroups move under the new one.
                string oldHs = ScalarText(c,
                    "SELECT id FROM categories WHERE parent_id IS NULL AND name='Hardscape & Furniture' LIMIT 1;");
                // With no such root, the whole step does nothing and later steps still run, so the
                // stamp moves past 4 without a Furniture root being created here.
                if (oldHs != null)
                {
                    // ExecParam takes its parameters as one flat array of alternating names and
                    // values. Here "$k" is bound to the old root's id.
                    ExecParam(c, "UPDATE categories SET name='Hardscape' WHERE id=$k;", new[] { "$k", oldHs });
                    // The new root's id is a fresh Guid in the default hyphenated string form.
                    Guid nid = Guid.NewGuid();
                    string newId = nid.ToString();
                    using (var cmd = c.CreateCommand())
                    {
                        // INSERT … SELECT copies the old root's sort value, so Furniture sorts in
                        // the same place as Hardscape. Because id is the primary key, matching on
                        // $h inserts exactly one row. The new root gets the fixed insert layer
                        // 'L-FURN'.
                        cmd.CommandText = @"INSERT INTO categories
                            (id,parent_id,name,sort,insert_layer)
                            SELECT $id, NULL, 'Furniture', sort, 'L-FURN'
                            FROM categories WHERE id=$h;";
                        cmd.Parameters.AddWithValue("$id", newId);
                        cmd.Parameters.AddWithValue("$h", oldHs);
                        cmd.ExecuteNonQuery();
                    }
                    // Only direct children of the old root with exactly these five names move
                    // under the new root. Any other child stays under Hardscape, and a name with
                    // no matching row updates nothing.
                    foreach (string sub in new[] { "Seating", "Bins & Bollards", "Play Equipment", "Planters", "Signage" })
                    {
                        // Each pass builds a fresh command, so the three parameters are bound anew
                        // for every subgroup name.
                        using (var cmd = c.CreateCommand())
                        {
                            cmd.CommandText = @"UPDATE categories SET parent_id=$f
                                WHERE parent_id=$h AND name=$n;";
                            cmd.Parameters.AddWithValue("$f", newId);
                            cmd.Parameters.AddWithValue("$h", oldHs);
                            cmd.Parameters.AddWithValue("$n", sub);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            if (current < 5)
            {
                // Field definitions are keyed by category and key, so each category holds a key at
                // most once. Step 38 later adds project_id, with '' meaning library-wide.
                Exec(c, @"CREATE TABLE IF NOT EXISTS category_fields(
                    category_id TEXT NOT NULL, key TEXT NOT NULL, label TEXT NOT NULL,
                    sort INTEGER DEFAULT 0, PRIMARY KEY(category_id, key));");
                // block_props holds one value per block and field. Steps 16, 58, 65, 68 and 70
                // rewrite or prune rows in this table.
                Exec(c, @"CREATE TABLE IF NOT EXISTS block_props(
                    block_id TEXT NOT NULL, field TEXT NOT NULL, value TEXT,
                    PRIMARY KEY(block_id, field));");
                // A block can list several photos. The (block_id, path) key stops the same path
                // being listed twice for one block.
                Exec(c, @"CREATE TABLE IF NOT EXISTS block_photos(
                    block_id TEXT NOT NULL, path TEXT NOT NULL, sort INTEGER DEFAULT 0,
                    PRIMARY KEY(block_id, path));");
                // Same tolerant ADD COLUMN pattern as step 3: an existing photo_path makes the
                // ALTER fail and the catch skips it.
                try { Exec(c, "ALTER TABLE blocks ADD COLUMN photo_path TEXT;"); } catch { /* exists */ }
            }
            if (current < 7)
            {
                // The symbol table is keyed by its own id. Several symbols can share a category,
                // and is_default and sort tell them apart.
                Exec(c, @"CREATE TABLE IF NOT EXISTS category_symbols(
                    id TEXT PRIMARY KEY, category_id TEXT NOT NULL, name TEXT NOT NULL,
                    source_path TEXT, units TEXT, is_dynamic INTEGER DEFAULT 0,
                    thumb_path TEXT, is_default INTEGER DEFAULT 0,
                    sort INTEGER DEFAULT 0, created_utc TEXT);");
                // Unlike steps 3 and 5, this step checks ColumnExists before each ALTER instead of
                // catching the error. Any error the ALTER raises here is not caught inside
                // Migrate.
                if (!ColumnExists(c, "blocks", "symbol_id"))
                    Exec(c, "ALTER TABLE blocks ADD COLUMN symbol_id TEXT;");
                if (!ColumnExists(c, "categories", "code"))
                    Exec(c, "ALTER TABLE categories ADD COLUMN code TEXT;");
                // SeedCategoryCodes runs only after the code column exists. Running it before the
                // ALTER above would target a column that is not yet there.
                SeedCategoryCodes(c);
            }
            if (current < 8)
            {
                // The 'block' default means every symbol that existed before this step reads as a
                // block symbol. The hatch columns below start NULL, or 1 for scale and 0 for
                // angle.
                if (!ColumnExists(c, "category_symbols", "kind"))
                    Exec(c, "ALTER TABLE category_symbols ADD COLUMN kind TEXT DEFAULT 'block';");
                if (!ColumnExists(c, "category_symbols", "hatch_pattern"))
                    Exec(c, "ALTER TABLE category_symbols ADD COLUMN hatch_pattern TEXT;");
                if (!ColumnExists(c, "category_symbols", "hatch_scale"))
                    Exec(c, "ALTER TABLE category_symbols ADD COLUMN hatch_scale REAL DEFAULT 1;");
                if (!ColumnExists(c, "category_symbols", "hatch_angle"))
                    Exec(c, "ALTER TABLE category_symbols ADD COLUMN hatch_angle REAL DEFAULT 0;");
                if (!ColumnExists(c, "category_symbols", "hatch_color"))
                    Exec(c, "ALTER TABLE category_symbols ADD COLUMN hatch_color TEXT;");
            }
            if (current < 9)
            {
                // Callout blocks are a separate list, not tied to any category. is_default and
                // sort mark which entry is preferred and set the order.
                Exec(c, @"CREATE TABLE IF NOT EXISTS callout_blocks(
                            id TEXT PRIMARY KEY, name TEXT NOT NULL,
                            source_path TEXT, thumb_path TEXT,
                            is_default INTEGER DEFAULT 0, sort INTEGER DEFAULT 0,
                            created_utc TEXT);");
            }
            if (current < 10)
            {
                if (!ColumnExists(c, "callout_blocks", "code_attr"))
                    Exec(c, "ALTER TABLE callout_blocks ADD COLUMN code_attr TEXT;");
                if (!ColumnExists(c, "callout_blocks", "qty_attr"))
                    Exec(c, "ALTER TABLE callout_blocks ADD COLUMN qty_attr TEXT;");
            }
            if (current < 11)
            {
                // The linear-symbol settings default to width 0 and line-type scale 1. Existing
                // symbols therefore read as unscaled, zero-width lines until edited.
                if (!ColumnExists(c, "category_symbols", "linear_linetype"))
                    Exec(c, "ALTER TABLE category_symbols ADD COLUMN linear_linetype TEXT;");
                if (!ColumnExists(c, "category_symbols", "linear_width"))
                    Exec(c, "ALTER TABLE category_symbols ADD COLUMN linear_width REAL DEFAULT 0;");
                if (!ColumnExists(c, "category_symbols", "linear_color"))
                    Exec(c, "ALTER TABLE category_symbols ADD COLUMN linear_color TEXT;");
                if (!ColumnExists(c, "category_symbols", "linear_ltscale"))
                    Exec(c, "ALTER TABLE category_symbols ADD COLUMN linear_ltscale REAL DEFAULT 1;");
            }
            if (current < 12)
            {
                // Sizes are text fields (dimensions, price) rather than numbers, so values such as
                // ranges or units can be stored as typed. Steps 63, 64, 67, 78 and 118 add more
                // columns.
                Exec(c, @"CREATE TABLE IF NOT EXISTS block_sizes(
                            id TEXT PRIMARY KEY,
                            block_id TEXT NOT NULL,
                            label TEXT, l TEXT, w TEXT, thickness TEXT,
                            unit TEXT, price TEXT, sort INTEGER);");
                // The index on block_id serves loading all sizes of one block. IF NOT EXISTS keeps
                // it from failing on a book that already has it.
                Exec(c, "CREATE INDEX IF NOT EXISTS ix_block_sizes_block ON block_sizes(block_id);");
            }
            if (current < 13)
            {
                // Laying patterns get their own list with a thumbnail and sort. Step 57 later
                // removes duplicates by name, and step 75 adds bond columns.
                Exec(c, @"CREATE TABLE IF NOT EXISTS laying_patterns(
                            id TEXT PRIMARY KEY, name TEXT NOT NULL,
                            thumb_path TEXT, sort INTEGER);");
            }
            if (current < 14)
            {
                // A snapshot header records project, drawing, label and creation text. Its rows
                // are stored separately in rev_snapshot_rows, linked by snapshot_id.
                Exec(c, @"CREATE TABLE IF NOT EXISTS rev_snapshots(
                            id TEXT PRIMARY KEY, project_id TEXT, drawing TEXT,
                            label TEXT NOT NULL, created TEXT NOT NULL);");
                // No primary key is declared, so nothing here stops the same name appearing twice
                // under one snapshot.
                Exec(c, @"CREATE TABLE IF NOT EXISTS rev_snapshot_rows(
                            snapshot_id TEXT NOT NULL, name TEXT NOT NULL,
                            category TEXT, unit TEXT, qty REAL);");
            }
            if (current < 15)
            {
                // Finishes follow the same shape as laying_patterns, which lets step 57
                // deduplicate both with one statement built per table name.
                Exec(c, @"CREATE TABLE IF NOT EXISTS finishes(
                            id TEXT PRIMARY KEY, name TEXT NOT NULL,
                            thumb_path TEXT, sort INTEGER);");
            }
            if (current < 16)
            {
                // Removes these two fields from every block, whatever its category.
                // InvalidateBlockProps is called right after the rows are deleted, in that order.
                Exec(c, "DELETE FROM block_props WHERE field IN ('dimensions','application');");
                InvalidateBlockProps();
            }
            if (current < 17)
            {
                // Hatches are keyed by block and slot number, one row per slot. Step 23 later
                // rebuilds this table to add variant_key to the key.
                Exec(c, @"CREATE TABLE IF NOT EXISTS block_hatches(
                            block_id TEXT NOT NULL, slot INTEGER NOT NULL,
                            pattern TEXT, scale REAL, angle REAL, color TEXT,
                            PRIMARY KEY(block_id, slot));");
            }
            if (current < 18)
            {
                // transparency defaults to 0. Step 23 also COALESCEs it to 0 when copying rows.
                try { Exec(c, "ALTER TABLE block_hatches ADD COLUMN transparency INTEGER DEFAULT 0;"); }
                catch { }
            }
            if (current < 19)
            {
                // The CREATE already declares region and city. On a book where this statement
                // creates prices, the two ALTERs that follow fail and are skipped. They add the
                // columns only where a prices table without them already existed.
                Exec(c, @"CREATE TABLE IF NOT EXISTS prices(
                            id TEXT PRIMARY KEY,
                            block_id TEXT,          -- library item (or material later)
                            value REAL,
                            currency TEXT,
                            unit TEXT,
                            price_date TEXT,        -- ISO yyyy-MM-dd
                            region TEXT,
                            city TEXT,
                            source TEXT,
                            note TEXT);");
                try { Exec(c, "ALTER TABLE prices ADD COLUMN region TEXT;"); } catch { }
                try { Exec(c, "ALTER TABLE prices ADD COLUMN city TEXT;"); } catch { }
                // Each blocks column gets its own try, so a column that already exists does not
                // stop the ALTERs after it.
                try { Exec(c, "ALTER TABLE blocks ADD COLUMN planting_spacing REAL;"); } catch { }
                try { Exec(c, "ALTER TABLE blocks ADD COLUMN unit_length REAL;"); } catch { }
                try { Exec(c, "ALTER TABLE blocks ADD COLUMN unit_width REAL;"); } catch { }
                try { Exec(c, "ALTER TABLE blocks ADD COLUMN unit_thickness REAL;"); } catch { }
                try { Exec(c, "ALTER TABLE blocks ADD COLUMN unit_type TEXT;"); } catch { }
                try { Exec(c, "ALTER TABLE blocks ADD COLUMN heat_zone TEXT;"); } catch { }
                try { Exec(c, "ALTER TABLE blocks ADD COLUMN salinity_tolerance TEXT;"); } catch { }
                try { Exec(c, "ALTER TABLE blocks ADD COLUMN water_demand TEXT;"); } catch { }
                try { Exec(c, "ALTER TABLE blocks ADD COLUMN wind_tolerance TEXT;"); } catch { }
                try { Exec(c, "ALTER TABLE blocks ADD COLUMN sun_exposure TEXT;"); } catch { }
                try { Exec(c, "ALTER TABLE blocks ADD COLUMN mature_height REAL;"); } catch { }
                try { Exec(c, "ALTER TABLE blocks ADD COLUMN elevation_block TEXT;"); } catch { }
                try { Exec(c, "ALTER TABLE blocks ADD COLUMN section_width REAL;"); } catch { }
            }
            if (current < 20)
            {
                // Two tolerant ALTERs add the geometry file and UCS fields to existing snapshot
                // headers. Older snapshots read NULL for both.
                try { Exec(c, "ALTER TABLE rev_snapshots ADD COLUMN geo_file TEXT;"); } catch { }
                try { Exec(c, "ALTER TABLE rev_snapshots ADD COLUMN ucs TEXT;"); }
                catch { }
            }
            if (current < 21)
            {
                // A cleaner profile stores its mappings and options as single text values, keyed
                // by a text id.
                Exec(c, @"CREATE TABLE IF NOT EXISTS cleaner_profiles(
                            id TEXT PRIMARY KEY, name TEXT NOT NULL,
                            consultant TEXT, mappings TEXT, options TEXT,
                            last_used TEXT);");
            }
            if (current < 22)
            {
                // A plain tolerant ALTER. Failure never stops the run, unlike the MigAtomic steps
                // that begin below.
                try { Exec(c, "ALTER TABLE rev_snapshots ADD COLUMN alloc TEXT;"); }
                catch { }
            }
            if (current < 23 && !MigAtomic(23, "the block_hatches rebuild (DROP then RENAME)", c, () =>
            {
                if (ScalarText(c,
                        "SELECT 1 FROM pragma_table_info('block_hatches') WHERE name='variant_key' LIMIT 1;")
                    == null)
                {
                    // SQLite cannot change a table's primary key in place. So a new table keyed by
                    // (block_id, variant_key, slot) is built, filled and swapped in. The copy must
                    // run before the DROP; reversing them would lose every hatch row.
                    Exec(c, @"CREATE TABLE IF NOT EXISTS block_hatches_v23(
                                    block_id TEXT NOT NULL,
                                    variant_key TEXT NOT NULL DEFAULT '',
                                    slot INTEGER NOT NULL,
                                    pattern TEXT, scale REAL, angle REAL, color TEXT,
                                    transparency INTEGER DEFAULT 0,
                                    PRIMARY KEY(block_id, variant_key, slot));");
                    // Every carried row gets an empty variant_key, and a NULL transparency becomes
                    // 0. OR REPLACE means a row already in block_hatches_v23 with the same key,
                    // from a previous attempt, is overwritten rather than causing a conflict.
                    Exec(c, @"INSERT OR REPLACE INTO block_hatches_v23
                                    (block_id,variant_key,slot,pattern,scale,angle,color,transparency)
                                  SELECT block_id,'',slot,pattern,scale,angle,color,
                                         COALESCE(transparency,0)
                                  FROM block_hatches;");
                    // DROP then RENAME leaves the book with one block_hatches table under the new
                    // key. Both run inside the same MigAtomic call as the copy above.
                    Exec(c, "DROP TABLE block_hatches;");
                    Exec(c, "ALTER TABLE block_hatches_v23 RENAME TO block_hatches;");
                }
            })) { MigStop(c, 23, "the block_hatches rebuild (DROP then RENAME)"); return; }
            if (current < 24 && !MigAtomic(24, "clearing the pre-variant allocations", c, () =>
            {
                // Removes every hatch row whose variant_key is empty. Step 23 gives every carried
                // row an empty key, so a book that runs 23 and 24 in one launch keeps only rows
                // that already had a non-empty key.
                Exec(c, "DELETE FROM block_hatches WHERE variant_key='';");
            })) { MigStop(c, 24, "clearing the pre-variant allocations"); return; }
            if (current < 25 && !MigAtomic(25, "creating block_variants (＋ Add variant has nowhere to write)", c, () =>
            {
                // The variant list is keyed by block and variant key, one row per variant of a
                // block.
                Exec(c, @"CREATE TABLE IF NOT EXISTS block_variants(
                                block_id TEXT NOT NULL,
                                variant_key TEXT NOT NULL,
                                created TEXT,
                                PRIMARY KEY(block_id, variant_key));");

                // Backfill the variant list from the allocations already made.
                Exec(c,
                    @"INSERT OR IGNORE INTO block_variants(block_id,variant_key,created)
                              SELECT DISTINCT block_id, variant_key, ''
                              FROM block_hatches WHERE variant_key <> '';");
            })) { MigStop(c, 25, "creating block_variants (＋ Add variant has nowhere to write)"); return; }
            if (current < 26 && !MigAtomic(26, "creating project_hatches and moving variants onto the project", c, () =>
            {
                // The project copy of the hatch table has the same columns as block_hatches, with
                // project_id leading the primary key. The same slot can therefore differ per
                // project.
                Exec(c, @"CREATE TABLE IF NOT EXISTS project_hatches(
                                project_id TEXT NOT NULL,
                                block_id TEXT NOT NULL,
                                variant_key TEXT NOT NULL DEFAULT '',
                                slot INTEGER NOT NULL,
                                pattern TEXT, scale REAL, angle REAL, color TEXT,
                                transparency INTEGER DEFAULT 0,
                                PRIMARY KEY(project_id, block_id, variant_key, slot));");

                // The '' default means every existing variant starts without a project. The UPDATE
                // below then picks those rows out with COALESCE(project_id,'')=''.
                try { Exec(c, @"ALTER TABLE block_variants ADD COLUMN project_id TEXT DEFAULT '';"); }
                catch { }

                // Move the current project's variants and hatches onto it.
                string cur = ScalarText(c, "SELECT value FROM settings WHERE key='current_project';");
                // With no current project in settings, the table and column exist but nothing
                // moves. Variants keep project_id '' and project_hatches stays empty.
                if (!string.IsNullOrWhiteSpace(cur))
                {
                    // Only variants with a real key that are not yet on a project are assigned. A
                    // variant already on another project is left as it is.
                    ExecParam(c, @"UPDATE block_variants SET project_id=$p
                                       WHERE variant_key<>'' AND COALESCE(project_id,'')='';",
                        new[] { "$p", cur });
                    // Every keyed hatch row is copied onto the current project. The block_hatches
                    // rows themselves stay. OR IGNORE keeps any project_hatches row that already
                    // has the same key.
                    ExecParam(c, @"INSERT OR IGNORE INTO project_hatches
                                         (project_id,block_id,variant_key,slot,pattern,scale,
                                          angle,color,transparency)
                                       SELECT $p,block_id,variant_key,slot,pattern,scale,
                                              angle,color,transparency
                                       FROM block_hatches WHERE variant_key<>'';",
                        new[] { "$p", cur });
                }
            })) { MigStop(c, 26, "creating project_hatches and moving variants onto the project"); return; }
            if (current < 27)
            {
                // These plain ALTERs run before the MigAtomic part. A column that already exists
                // is skipped, and the drawing register below is still attempted.
                foreach (string q in new[] { "consultant TEXT", "contact TEXT", "type TEXT",
                                             "started TEXT", "target_issue TEXT",
                                             "notes TEXT", "number_pattern TEXT" })
                    try { Exec(c, "ALTER TABLE projects ADD COLUMN " + q + ";"); }
                    catch { }

                // Nested inside the plain block, this MigAtomic call still stops the whole run and
                // returns when it fails.
                if (!MigAtomic(27, "creating project_drawings (the drawing register)", c, () =>
                {
                    Exec(c, @"CREATE TABLE IF NOT EXISTS project_drawings(
                                project_id TEXT NOT NULL,
                                path TEXT NOT NULL,
                                title TEXT, added TEXT,
                                PRIMARY KEY(project_id, path));");
                })) { MigStop(c, 27, "creating project_drawings (the drawing register)"); return; }
            }
            // The test is written the other way round here. When MigAtomic succeeds the empty
            // block runs; the else branch is reached only when current < 28 and MigAtomic returned
            // false. When current is 28 or more, short-circuiting skips MigAtomic and the else
            // condition is false as well. The effect matches the !MigAtomic … MigStop form above.
            if (current < 28 && MigAtomic(28, "creating project_stages / project_revisions / project_sheets", c, () =>
            {
                Exec(c, @"CREATE TABLE IF NOT EXISTS project_stages(
                                project_id TEXT NOT NULL,
                                stage TEXT NOT NULL,
                                sort INTEGER DEFAULT 0,
                                started TEXT, completed TEXT, note TEXT,
                                PRIMARY KEY(project_id, stage));");

                // Revisions have their own text id, so one project can hold any number of them.
                // Step 31 adds issue-tracking columns with '' defaults.
                Exec(c, @"CREATE TABLE IF NOT EXISTS project_revisions(
                                id TEXT PRIMARY KEY,
                                project_id TEXT NOT NULL,
                                rev TEXT NOT NULL,
                                date TEXT, description TEXT, by_who TEXT, stage TEXT);");

                // A sheet is one layout in one drawing file (path plus layout). Both are required,
                // while number, title, revision and status may be NULL.
                Exec(c, @"CREATE TABLE IF NOT EXISTS project_sheets(
                                id TEXT PRIMARY KEY,
                                project_id TEXT NOT NULL,
                                path TEXT NOT NULL, layout TEXT NOT NULL,
                                number TEXT, title TEXT, discipline TEXT, scale TEXT,
                                rev TEXT, status TEXT, issued TEXT, sort INTEGER DEFAULT 0);");
            })) { }
            else if (current < 28) { MigStop(c, 28, "creating project_stages / project_revisions / project_sheets"); return; }
            if (current < 29)
            {
                // The category column defaults to '', so drawings registered before this step read
                // as uncategorised rather than NULL.
                try { Exec(c, "ALTER TABLE project_drawings ADD COLUMN category TEXT DEFAULT '';"); }
                catch { }
            }
            if (current < 30)
            {
                // RFIs and transmittals; 'kind' tells them apart.
                Exec(c, @"CREATE TABLE IF NOT EXISTS project_docs(
                            id         TEXT PRIMARY KEY,
                            project_id TEXT NOT NULL,
                            kind       TEXT NOT NULL,      -- 'RFI' | 'TRN'
                            number     TEXT,
                            date       TEXT,
                            subject    TEXT,
                            party      TEXT,               -- to whom
                            refs       TEXT,               -- sheets / drawings it concerns
                            status     TEXT,
                            body       TEXT,
                            due        TEXT,
                            closed     TEXT);");
                // The index leads with project_id, so it serves lookups by project alone as well
                // as by project and kind together.
                Exec(c, @"CREATE INDEX IF NOT EXISTS ix_docs_proj
                          ON project_docs(project_id, kind);");

                // qc_log records one QC comment per row with its fix, lesson and status, indexed
                // by project below.
                Exec(c, @"CREATE TABLE IF NOT EXISTS qc_log(
                            id         TEXT PRIMARY KEY,
                            project_id TEXT NOT NULL,
                            date       TEXT,
                            sheet      TEXT,
                            category   TEXT,
                            comment    TEXT,
                            fix        TEXT,
                            lesson     TEXT,
                            status     TEXT);");
                // Per-project index. IF NOT EXISTS keeps a rerun from failing.
                Exec(c, @"CREATE INDEX IF NOT EXISTS ix_qc_proj ON qc_log(project_id);");

                // One rate per item key per project. The key combines name and variant key, as the
                // column comment says.
                Exec(c, @"CREATE TABLE IF NOT EXISTS boq_rates(
                            project_id TEXT NOT NULL,
                            item_key   TEXT NOT NULL,      -- name + variant key
                            rate       REAL NOT NULL DEFAULT 0,
                            unit       TEXT,
                            note       TEXT,
                            updated    TEXT,
                            PRIMARY KEY(project_id, item_key));");
            }
            if (current < 31)
            {
                // The '' and 'full' defaults mean existing revisions read empty strings and kind
                // 'full' rather than NULL. Each ALTER has its own try, so an existing column does
                // not block the next one.
                foreach (string s in new[] { "kind TEXT DEFAULT 'full'", "purpose TEXT DEFAULT ''",
                                             "response_due TEXT DEFAULT ''",
                                             "response_received TEXT DEFAULT ''",
                                             "outcome TEXT DEFAULT ''" })
                    try { Exec(c, "ALTER TABLE project_revisions ADD COLUMN " + s + ";"); }
                    catch { }

                // issue_to defaults to 0, so contacts that existed before this step are not on the
                // issue list until changed.
                Exec(c, @"CREATE TABLE IF NOT EXISTS project_contacts(
                            id         TEXT PRIMARY KEY,
                            project_id TEXT NOT NULL,
                            name       TEXT, org TEXT, role TEXT,
                            phone      TEXT, email TEXT,
                            issue_to   INTEGER DEFAULT 0);");
                Exec(c, @"CREATE INDEX IF NOT EXISTS ix_contact_proj
                          ON project_contacts(project_id);");

                // done defaults to '', so a new milestone reads as not done.
                Exec(c, @"CREATE TABLE IF NOT EXISTS project_milestones(
                            id         TEXT PRIMARY KEY,
                            project_id TEXT NOT NULL,
                            date       TEXT, label TEXT,
                            done       TEXT DEFAULT '');");
                Exec(c, @"CREATE INDEX IF NOT EXISTS ix_ms_proj
                          ON project_milestones(project_id);");

                // The journal holds dated entries of a kind and text per project, indexed by
                // project below.
                Exec(c, @"CREATE TABLE IF NOT EXISTS project_journal(
                            id         TEXT PRIMARY KEY,
                            project_id TEXT NOT NULL,
                            date       TEXT, kind TEXT, text TEXT);");
                Exec(c, @"CREATE INDEX IF NOT EXISTS ix_jrn_proj
                          ON project_journal(project_id);");

                // One quantity per item per revision. Step 37 adds block, variant, code and rate
                // columns to these rows.
                Exec(c, @"CREATE TABLE IF NOT EXISTS issue_snapshots(
                            revision_id TEXT NOT NULL,
                            item_key    TEXT NOT NULL,
                            label       TEXT,
                            qty         REAL NOT NULL DEFAULT 0,
                            unit        TEXT,
                            PRIMARY KEY(revision_id, item_key));");
            }
            // Same inverted MigAtomic test as step 28. project_items keeps one symbol choice per
            // block per project.
            if (current < 32 && MigAtomic(32, "creating project_items (per-project symbol choices)", c, () =>
            {
                Exec(c, @"CREATE TABLE IF NOT EXISTS project_items(
                                project_id TEXT NOT NULL,
                                block_id   TEXT NOT NULL,
                                symbol_id  TEXT,
                                updated    TEXT,
                                PRIMARY KEY(project_id, block_id));");
            })) { }
            else if (current < 32) { MigStop(c, 32, "creating project_items (per-project symbol choices)"); return; }
            // Rows whose symbol_id is NULL or empty are deleted. COALESCE makes both cases compare
            // equal to ''.
            if (current < 33 && MigAtomic(33, "sweeping the ghost project_items rows", c, () =>
            {
                // Rows without a symbol choose nothing and are removed.
                Exec(c, @"DELETE FROM project_items
                              WHERE COALESCE(symbol_id,'')='';");
            })) { }
            else if (current < 33) { MigStop(c, 33, "sweeping the ghost project_items rows"); return; }
            if (current < 34 && MigAtomic(34, "dropping the retired hs_auto_reseq / hs_cat_order settings", c, () =>
            {
                // For each retired name, the global row and every per-project copy are deleted.
                // For example, "p:42:hs_cat_order" matches "p:%:hs_cat_order". The underscores in
                // the names are LIKE wildcards too, so each matches any single character in that
                // position.
                foreach (string dv in new[] { "hs_auto_reseq", "hs_cat_order" })
                {
                    ExecParam(c, "DELETE FROM settings WHERE key=$k;", new[] { "$k", dv });
                    ExecParam(c, "DELETE FROM settings WHERE key LIKE $p;", new[] { "$p", "p:%:" + dv });
                }
            })) { }
            else if (current < 34) { MigStop(c, 34, "dropping the retired hs_auto_reseq / hs_cat_order settings"); return; }
            // Same inverted MigAtomic test. The tolerant ALTER adds variant_id, then
            // BackfillVariantIds runs with null as its second argument, in the same MigAtomic
            // call.
            if (current < 36 && MigAtomic(36, "giving main's legacy variants their identities", c, () =>
            {
                try { Exec(c, "ALTER TABLE block_variants ADD COLUMN variant_id TEXT;"); }
                catch { }
                BackfillVariantIds(c, null);
            })) { }
            else if (current < 36) { MigStop(c, 36, "giving main's legacy variants their identities"); return; }
            if (current < 37)
            {
                // Four columns are added to issue snapshot rows, each in its own try, so an
                // existing column is skipped.
                foreach (string s in new[] { "block_id TEXT", "variant_id TEXT", "code TEXT", "rate REAL" })
                    try { Exec(c, "ALTER TABLE issue_snapshots ADD COLUMN " + s + ";"); }
                    catch { }
            }
            if (current < 38)
            {
                // SQLite only accepts ADD COLUMN … NOT NULL with a non-null default, hence DEFAULT
                // ''. Every existing field row reads project_id '', which is the library-wide
                // value step 69 filters on.
                try { Exec(c, "ALTER TABLE category_fields ADD COLUMN project_id TEXT NOT NULL DEFAULT '';"); }
                catch { }
            }
            if (current < 39)
            {
                // build_ups names a reusable stack. Its layers live in build_up_layers, linked by
                // build_up_id, ordered by sort, and typed by kind, which defaults to 'band'.
                Exec(c, @"CREATE TABLE IF NOT EXISTS build_ups(
                            id TEXT PRIMARY KEY, name TEXT NOT NULL,
                            notes TEXT, sort INTEGER);");
                Exec(c, @"CREATE TABLE IF NOT EXISTS build_up_layers(
                            id TEXT PRIMARY KEY, build_up_id TEXT NOT NULL,
                            sort INTEGER NOT NULL,
                            kind TEXT NOT NULL DEFAULT 'band',
                            name TEXT, function TEXT,
                            thickness_mm REAL,
                            pattern TEXT, scale REAL, angle REAL, color TEXT,
                            linetype TEXT, global_width REAL);");
                // After the table, 13 starter names are inserted, each with a fresh id in the
                // 32-hex-digit "N" Guid form and sort 0. OR IGNORE only skips a row whose id
                // already exists.
                Exec(c, @"CREATE TABLE IF NOT EXISTS layer_names(
                            id TEXT PRIMARY KEY, name TEXT NOT NULL, sort INTEGER);");

                // A starter set of layer names.
                foreach (string n in new[] { "Mortar bed", "Sharp sand", "Bedding sand", "Sub-base",
                    "Base course", "Screed", "Compacted subgrade", "Concrete slab", "DPM",
                    "Waterproofing", "Geotextile", "Protection board", "Drainage layer" })
                    ExecParam(c, @"INSERT OR IGNORE INTO layer_names(id,name,sort)
                                   VALUES($i,$n,0);", new[] { "$i", Guid.NewGuid().ToString("N"), "$n", n });
            }
            // Without braces, the if governs just the try/catch statement. A book that already has
            // description skips the ALTER silently.
            if (current < 40)
                try { Exec(c, "ALTER TABLE build_up_layers ADD COLUMN description TEXT;"); }
                catch { }
            if (current < 41)
            {
                // One build-up per block and variant key. Step 43 rebuilds this table to add
                // project_id to the key.
                Exec(c, @"CREATE TABLE IF NOT EXISTS block_build_ups(
                            block_id TEXT NOT NULL,
                            variant_key TEXT NOT NULL DEFAULT '',
                            build_up_id TEXT NOT NULL,
                            PRIMARY KEY(block_id, variant_key));");
            }
            // shapes defaults to 0 on every existing layer. Step 44 copies it into variant_layers.
            if (current < 42)
                try { Exec(c, "ALTER TABLE build_up_layers ADD COLUMN shapes REAL DEFAULT 0;"); }
                catch { }
            // The current project is read from settings, or '' when none is set. That value
            // becomes project_id on every carried assignment.
            if (current < 43 && !MigAtomic(43, "the block_build_ups rebuild (DROP then RENAME)", c, () =>
            {
                // Existing assignments are carried onto the current project.
                string kr = ScalarText(c,
                    "SELECT value FROM settings WHERE key='current_project';") ?? "";
                // A rebuild as in step 23, because the primary key grows to include project_id.
                Exec(c, @"CREATE TABLE IF NOT EXISTS block_build_ups_v43(
                                block_id TEXT NOT NULL,
                                variant_key TEXT NOT NULL DEFAULT '',
                                project_id TEXT NOT NULL DEFAULT '',
                                build_up_id TEXT NOT NULL,
                                PRIMARY KEY(block_id, variant_key, project_id));");
                // Every old row gets the same project value. Its old key (block_id, variant_key)
                // was unique, so the copied rows cannot clash with each other. OR REPLACE only
                // matters for rows left in the _v43 table from a previous attempt.
                ExecParam(c, @"INSERT OR REPLACE INTO block_build_ups_v43
                                     (block_id,variant_key,project_id,build_up_id)
                                   SELECT block_id, variant_key, $p, build_up_id
                                   FROM block_build_ups;", new[] { "$p", kr });
                // The copy above must run before this DROP. The RENAME then gives the new table
                // the old name.
                Exec(c, "DROP TABLE block_build_ups;");
                Exec(c, "ALTER TABLE block_build_ups_v43 RENAME TO block_build_ups;");
            })) { MigStop(c, 43, "the block_build_ups rebuild (DROP then RENAME)"); return; }
            // The layers of every assigned build-up are copied into variant_layers.
            if (current < 44 && !MigAtomic(44, "carrying the assigned build-ups into variant_layers (every build-up assigned before today would read as an empty stack)", c, () =>
            {
                // Each assigned build-up gets its own copy of its layers per block, variant and
                // project, so later edits to a copy leave the shared build-up untouched.
                Exec(c, @"CREATE TABLE IF NOT EXISTS variant_layers(
                                id TEXT PRIMARY KEY,
                                block_id TEXT NOT NULL,
                                variant_key TEXT NOT NULL DEFAULT '',
                                project_id TEXT NOT NULL DEFAULT '',
                                sort INTEGER NOT NULL,
                                kind TEXT NOT NULL DEFAULT 'band',
                                is_item INTEGER DEFAULT 0,
                                name TEXT, function TEXT,
                                thickness_mm REAL,
                                pattern TEXT, scale REAL, angle REAL, color TEXT,
                                linetype TEXT, global_width REAL,
                                description TEXT, shapes REAL DEFAULT 0);");
                // The join yields one row per layer per assignment. For example, two assignments
                // of a build-up with 3 layers give 6 rows. Each row gets a new 32-character
                // lowercase hex id from randomblob(16) and is_item 0. An assignment whose build-up
                // has no layers gives no rows.
                Exec(c, @"INSERT OR IGNORE INTO variant_layers
                                (id,block_id,variant_key,project_id,sort,kind,is_item,name,
                                 function,thickness_mm,pattern,scale,angle,color,linetype,
                                 global_width,description,shapes)
                              SELECT lower(hex(randomblob(16))), a.block_id, a.variant_key,
                                     a.project_id, l.sort, l.kind, 0, l.name, l.function,
                                     l.thickness_mm, l.pattern, l.scale, l.angle, l.color,
                                     l.linetype, l.global_width, l.description, l.shapes
                              FROM block_build_ups a
                              JOIN build_up_layers l ON l.build_up_id = a.build_up_id;");
            })) { MigStop(c, 44, "carrying the assigned build-ups into variant_layers (every build-up assigned before today would read as an empty stack)"); return; }
            if (current < 45)
            {
                // origin_x and origin_y start at 0 on every existing layer. Each ALTER is tolerant
                // on its own.
                try { Exec(c, "ALTER TABLE variant_layers ADD COLUMN origin_x REAL DEFAULT 0;"); }
                catch { }
                try { Exec(c, "ALTER TABLE variant_layers ADD COLUMN origin_y REAL DEFAULT 0;"); }
                catch { }
            }
            if (current < 46)
            {
                // The same two origin columns are added to both hatch tables. Each ALTER has its
                // own try, so one existing column does not skip the rest.
                foreach (string ht in new[] { "block_hatches", "project_hatches" })
                {
                    try { Exec(c, "ALTER TABLE " + ht + " ADD COLUMN origin_x REAL DEFAULT 0;"); }
                    catch { }
                    try { Exec(c, "ALTER TABLE " + ht + " ADD COLUMN origin_y REAL DEFAULT 0;"); }
                    catch { }
                }
            }
            if (current < 47)
            {
                // The previous revision, status and issue date sit beside the current ones on each
                // sheet, all as TEXT.
                foreach (string s in new[] { "prev_rev", "prev_status", "prev_issued" })
                    try { Exec(c, "ALTER TABLE project_sheets ADD COLUMN " + s + " TEXT;"); }
                    catch { }
            }
            if (current < 48)
            {
                // The three insert overrides are TEXT columns on categories, NULL until set.
                foreach (string s in new[] { "insert_color", "insert_linetype", "insert_lineweight" })
                    try { Exec(c, "ALTER TABLE categories ADD COLUMN " + s + " TEXT;"); }
                    catch { }
            }
            if (current < 49)
            {
                // One row per lighting article variant of a block. Its sort is NOT NULL with a 0
                // default, and the URLs are plain text columns.
                Exec(c, @"CREATE TABLE IF NOT EXISTS light_variants(
                            id            TEXT PRIMARY KEY,
                            block_id      TEXT NOT NULL,
                            code          TEXT,
                            label         TEXT,
                            wattage       TEXT,
                            lumen         TEXT,
                            cct           TEXT,
                            cri           TEXT,
                            beam          TEXT,
                            ip            TEXT,
                            ik            TEXT,
                            dims          TEXT,
                            materials     TEXT,
                            finish        TEXT,
                            mounting      TEXT,
                            notes         TEXT,
                            cad_url       TEXT,
                            datasheet_url TEXT,
                            ies_url       TEXT,
                            source_url    TEXT,
                            sort          INTEGER NOT NULL DEFAULT 0);");
                // The block_id index serves loading all variants of a block.
                Exec(c, @"CREATE INDEX IF NOT EXISTS ix_lightvar_block
                            ON light_variants(block_id);");
            }
            if (current < 50)
            {
                // Rows still pointing at the old datasheet host get the manufacturer's current link.
                try
                {
                    // Only rows with a non-empty code and a datasheet link on the old host are
                    // rewritten. The new link is built from the code with every space removed, so
                    // code "12 345" contributes "12345".
                    Exec(c, @"UPDATE light_variants
                                 SET datasheet_url =
                                     'https://cdn.bega.com/bega/products/' ||
                                     REPLACE(code, ' ', '') ||
                                     '/current/documents/data-sheets/en'
                               WHERE code IS NOT NULL AND code <> ''
                                 AND datasheet_url LIKE '%prediger.de%';");
                }
                catch { }
            }
            if (current < 51)
            {
                try
                {
                    // SQLite's LIKE ignores ASCII case by default, so a lowercase "d:" also
                    // selects a row, but REPLACE only changes the uppercase "D:". NOT LIKE
                    // '%Depth:%' skips rows that already carry the long label.
                    Exec(c, @"UPDATE light_variants
                                 SET dims = REPLACE(dims, 'D:', 'Depth:')
                               WHERE dims LIKE '%D:%' AND dims NOT LIKE '%Depth:%';");
                }
                catch { }
            }
            if (current < 52)
            {
                // Component names in the dimensions are translated to English.
                try
                {
                    // Four nested REPLACE calls rewrite the four labels in one pass, the innermost
                    // first. Rows with NULL or empty dims are skipped.
                    Exec(c, @"UPDATE light_variants SET dims =
                                REPLACE(REPLACE(REPLACE(REPLACE(
                                    dims, '(Schirm)', '(shade)'),
                                          '(Kopf)',   '(head)'),
                                          '(Baldachin)', '(canopy)'),
                                          'Pendell.:', 'Suspension:')
                              WHERE dims IS NOT NULL AND dims <> '';");
                    // Replaces the text from "(Fu" through the first ")" after it with "(base)".
                    // If dims holds "H 40 (Fuabc)", INSTR finds "(Fu", the inner INSTR finds ")"
                    // at position 7 of "(Fuabc)", and SUBSTR takes those 7 characters. Rows
                    // already holding "(base)" are skipped.
                    Exec(c, @"UPDATE light_variants
                                 SET dims = REPLACE(dims,
                                       SUBSTR(dims, INSTR(dims, '(Fu'),
                                              INSTR(SUBSTR(dims, INSTR(dims, '(Fu')), ')')),
                                       '(base)')
                               WHERE dims LIKE '%(Fu%' AND dims NOT LIKE '%(base)%';");
                }
                catch { }
            }
            if (current < 53)
            {
                // Tolerant ALTER. The UPDATE in the next try fills page_url from source_url only
                // where page_url is still empty and the source is not on the old host.
                try { Exec(c, "ALTER TABLE light_variants ADD COLUMN page_url TEXT;"); }
                catch { }
                try
                {
                    Exec(c, @"UPDATE light_variants SET page_url = source_url
                               WHERE IFNULL(page_url,'') = ''
                                 AND IFNULL(source_url,'') <> ''
                                 AND source_url NOT LIKE '%prediger%';");
                }
                catch { }
            }
            if (current < 54)
            {
                // Lighting items lose their symbol bindings.
                try
                {
                    // Clears symbol bindings for blocks in the Lighting root and its direct child
                    // categories, one level only. Step 58 walks the tree recursively instead.
                    Exec(c, @"UPDATE blocks SET symbol_id = NULL
                               WHERE symbol_id IS NOT NULL
                                 AND category_id IN (
                                   SELECT id FROM categories WHERE parent_id IN (
                                     SELECT id FROM categories
                                      WHERE parent_id IS NULL AND name = 'Lighting')
                                   UNION SELECT id FROM categories
                                     WHERE parent_id IS NULL AND name = 'Lighting');");
                }
                catch { }
            }
            if (current < 55)
            {
                // Lighting variants get their own symbol_id after step 54 cleared the block-level
                // bindings.
                try { Exec(c, "ALTER TABLE light_variants ADD COLUMN symbol_id TEXT;"); }
                catch { }
            }
            if (current < 56)
            {
                // Three numeric dimension columns are added. BackfillArticleDims then fills them.
                // If it throws, Fault.Note records it and the migration carries on to later steps.
                foreach (string col in new[] { "height_mm", "width_mm", "depth_mm" })
                    try { Exec(c, "ALTER TABLE light_variants ADD COLUMN " + col + " REAL;"); }
                    catch { }
                try { BackfillArticleDims(c); }
                catch (Exception x)
                { Fault.Note("Db.Migrate v56 — the article dimensions were not parsed", x); }
            }
            if (current < 57)
            {
                // Junk layer names are removed unless a build-up layer still uses them.
                foreach (string junk in new[] { "hobart", "Gaer", "Gra", "Brin", "agrea" })
                    try
                    {
                        // A name matches ignoring case and surrounding spaces. It is deleted only
                        // when no build_up_layers row uses the same name under the same
                        // comparison.
                        ExecParam(c, @"DELETE FROM layer_names
                                       WHERE LOWER(TRIM(name))=LOWER(TRIM($n))
                                         AND NOT EXISTS (SELECT 1 FROM build_up_layers b
                                                         WHERE LOWER(TRIM(b.name))
                                                             = LOWER(TRIM($n)));", new[] { "$n", junk });
                    }
                    catch (Exception x)
                    { Fault.Note("Db.Migrate v57 — junk layer name '" + junk + "' stays", x); }

                // Duplicate finishes and patterns: the first of each name is kept,
                // preferring one with a thumbnail.
                foreach (string t in new[] { "finishes", "laying_patterns" })
                    try
                    {
                        // For each row, the correlated subquery picks the keeper of its name. Rows
                        // with a thumbnail sort first, because the test is 0 for them, then lower
                        // sort, then lower id. Every row that is no keeper is deleted. For
                        // example, with " Stone" (sort 0, no thumbnail) and "stone" (sort 5, with
                        // thumbnail), "stone" stays.
                        Exec(c, @"DELETE FROM " + t + @" WHERE id NOT IN (
                  SELECT (SELECT f2.id FROM " + t + @" f2
                          WHERE LOWER(TRIM(f2.name))=LOWER(TRIM(f1.name))
                          ORDER BY (f2.thumb_path IS NULL
                                    OR f2.thumb_path=''), f2.sort, f2.id
                          LIMIT 1) FROM " + t + " f1);");
                    }
                    catch (Exception x)
                    { Fault.Note("Db.Migrate v57 — " + t + " keeps its duplicates", x); }
            }
            if (current < 58)
            {
                // Lighting: 'manufacturer' becomes 'brand', and a 'family' field is added
                // after it in every category that has a brand.
                try
                {
                    // The recursive CTE collects the Lighting root, matched by trimmed lowercase
                    // name with a NULL or '' parent, and all its descendants at any depth. OR
                    // IGNORE skips a row whose rename to 'brand' would clash with an existing
                    // brand key in the same category.
                    Exec(c, @"UPDATE OR IGNORE category_fields SET key='brand', label='Brand'
                               WHERE key='manufacturer'
                                 AND category_id IN (WITH RECURSIVE lc(id) AS (
                                   SELECT id FROM categories WHERE (parent_id IS NULL OR parent_id='')
                                         AND LOWER(TRIM(name))='lighting'
                                   UNION ALL SELECT c.id FROM categories c JOIN lc ON c.parent_id=lc.id)
                                 SELECT id FROM lc);");
                    // Removes the manufacturer rows left behind because their category already had
                    // a brand. After this, no category in the Lighting tree keeps the key.
                    Exec(c, @"DELETE FROM category_fields WHERE key='manufacturer'
                               AND category_id IN (WITH RECURSIVE lc(id) AS (
                                   SELECT id FROM categories WHERE (parent_id IS NULL OR parent_id='')
                                         AND LOWER(TRIM(name))='lighting'
                                   UNION ALL SELECT c.id FROM categories c JOIN lc ON c.parent_id=lc.id)
                                 SELECT id FROM lc);");
                    // One 'family' field is added per category that has a brand, with sort one
                    // above that category's current maximum. For example, max 4 gives 5. GROUP BY
                    // yields one row per category, and OR IGNORE keeps an existing family field.
                    Exec(c, @"INSERT OR IGNORE INTO category_fields(category_id, key, label, sort)
                               SELECT category_id, 'family', 'Family / model no.',
                                      COALESCE((SELECT MAX(sort) FROM category_fields f2
                                                WHERE f2.category_id=cf.category_id), 0) + 1
                                 FROM category_fields cf
                                WHERE key='brand'
                                  AND category_id IN (WITH RECURSIVE lc(id) AS (
                                   SELECT id FROM categories WHERE (parent_id IS NULL OR parent_id='')
                                         AND LOWER(TRIM(name))='lighting'
                                   UNION ALL SELECT c.id FROM categories c JOIN lc ON c.parent_id=lc.id)
                                 SELECT id FROM lc)
                                GROUP BY category_id;");
                    // Same rename for stored values on blocks in the Lighting tree. A block that
                    // already has a brand value keeps it, and its manufacturer row is left for the
                    // DELETE below.
                    Exec(c, @"UPDATE OR IGNORE block_props SET field='brand' WHERE field='manufacturer'
                               AND block_id IN (SELECT id FROM blocks WHERE category_id IN (
                                   WITH RECURSIVE lc(id) AS (
                                   SELECT id FROM categories WHERE (parent_id IS NULL OR parent_id='')
                                         AND LOWER(TRIM(name))='lighting'
                                   UNION ALL SELECT c.id FROM categories c JOIN lc ON c.parent_id=lc.id)
                                 SELECT id FROM lc));");
                    // Deletes the leftover manufacturer values on Lighting blocks, so a brand
                    // value already stored wins over the old one.
                    Exec(c, @"DELETE FROM block_props WHERE field='manufacturer'
                               AND block_id IN (SELECT id FROM blocks WHERE category_id IN (
                                   WITH RECURSIVE lc(id) AS (
                                   SELECT id FROM categories WHERE (parent_id IS NULL OR parent_id='')
                                         AND LOWER(TRIM(name))='lighting'
                                   UNION ALL SELECT c.id FROM categories c JOIN lc ON c.parent_id=lc.id)
                                 SELECT id FROM lc));");
                }
                catch (Exception x)
                { Fault.Note("Db.Migrate v58 — lighting brand/family", x); }
            }
            if (current < 59)
            {
                try
                {
                    // Unlike step 53, the source must start with "http", ignoring ASCII case under
                    // LIKE. So a source such as a bare code is not copied into page_url.
                    Exec(c, @"UPDATE light_variants SET page_url = source_url
                               WHERE IFNULL(page_url,'') = ''
                                 AND IFNULL(source_url,'') LIKE 'http%'
                                 AND source_url NOT LIKE '%prediger%';");
                }
                catch (Exception x)
                { Fault.Note("Db.Migrate v59 — page_url from source_url", x); }
            }
            if (current < 60)
            {
                // Runs BackfillArticleDims again over all lighting variants. A failure is noted
                // and the stamp still advances past 60.
                try { BackfillArticleDims(c); }
                catch (Exception x)
                { Fault.Note("Db.Migrate v60 — article sizes not re-read", x); }
            }
            if (current < 61)
            {
                // BackfillCardPage is guarded like the other backfills: a failure is noted and the
                // run continues.
                try { BackfillCardPage(c); }
                catch (Exception x)
                { Fault.Note("Db.Migrate v61 — the cards' product pages", x); }
            }
            if (current < 62)
            {
                // AddFurnitureShelves runs after the Furniture root from step 4 exists in books
                // that had the old root. A failure is only noted.
                try { AddFurnitureShelves(c); }
                catch (Exception x)
                { Fault.Note("Db.Migrate v62 — the furniture shelves", x); }
            }
            if (current < 63)
            {
                // Five TEXT columns on sizes, each added in its own try.
                foreach (string col in new[] { "code", "seat_height", "weight",
                                               "cad_url", "datasheet_url" })
                    try { Exec(c, "ALTER TABLE block_sizes ADD COLUMN " + col + " TEXT;"); }
                    catch { }
            }
            if (current < 64)
            {
                foreach (string col in new[] { "materials", "finish", "fixing", "capacity" })
                    try { Exec(c, "ALTER TABLE block_sizes ADD COLUMN " + col + " TEXT;"); }
                    catch { }
            }
            if (current < 65)
            {
                // Furniture fields that no item fills are removed.
                try
                {
                    // Targets the Furniture root and its direct children. The NOT EXISTS uses the
                    // outer row's key and category, so a field stays when any block in that same
                    // category has a non-blank value for it.
                    Exec(c, @"DELETE FROM category_fields
                               WHERE key IN ('colour','laying_pattern','application','unit_price')
                                 AND category_id IN (
                                     SELECT c.id FROM categories c
                                      JOIN categories r ON r.id = c.parent_id
                                      WHERE r.name = 'Furniture'
                                      UNION ALL
                                     SELECT id FROM categories
                                      WHERE parent_id IS NULL AND name = 'Furniture')
                                 AND NOT EXISTS (
                                     SELECT 1 FROM block_props p
                                      JOIN blocks b ON b.id = p.block_id
                                      WHERE p.field = category_fields.key
                                        AND b.category_id = category_fields.category_id
                                        AND TRIM(COALESCE(p.value,'')) <> '');");
                }
                catch (Exception x)
                { Fault.Note("Db.Migrate v65 — furniture's own field set", x); }
            }
            if (current < 66)
            {
                // Furniture shelf items are tagged 'catalogue', and their empty size fields are removed.
                try
                {
                    // The spaces padded on both sides make the check match "catalogue" only as a
                    // whole word. For example, "furn:bench" becomes "furn:bench catalogue". A
                    // second run sees " furn:bench catalogue " match '% catalogue %' and leaves
                    // it.
                    Exec(c, @"UPDATE blocks SET tags = TRIM(COALESCE(tags,'') || ' catalogue')
                               WHERE tags LIKE 'furn:%'
                                 AND (' ' || COALESCE(tags,'') || ' ') NOT LIKE '% catalogue %';");
                    // Unlike step 65, only the children of Furniture are checked, not the root.
                    // The same NOT EXISTS keeps any field that some block in the category has
                    // filled.
                    Exec(c, @"DELETE FROM category_fields
                               WHERE key IN ('dimensions','weight','seat_height','mounting')
                                 AND category_id IN (
                                     SELECT c.id FROM categories c
                                      JOIN categories r ON r.id = c.parent_id
                                      WHERE r.name = 'Furniture')
                                 AND NOT EXISTS (
                                     SELECT 1 FROM block_props p
                                      JOIN blocks b ON b.id = p.block_id
                                      WHERE p.field = category_fields.key
                                        AND b.category_id = category_fields.category_id
                                        AND TRIM(COALESCE(p.value,'')) <> '');");
                }
                catch (Exception x)
                { Fault.Note("Db.Migrate v66 — the furniture way", x); }
            }
            if (current < 67)
            {
                // A tolerant ALTER adds diameter as TEXT, like the other size columns.
                try { Exec(c, "ALTER TABLE block_sizes ADD COLUMN diameter TEXT;"); }
                catch { }
            }
            if (current < 68)
            {
                // Softscape items without a region get the local one; a typed region stays.
                try
                {
                    // Only blocks whose category's parent is the Softscape root are covered;
                    // blocks placed directly in the root are not. A block already holding a
                    // non-blank region is skipped.
                    Exec(c, @"INSERT INTO block_props(block_id, field, value)
                              SELECT b.id, 'region', 'Local (Egypt)'
                                FROM blocks b
                                JOIN categories k ON k.id = b.category_id
                                JOIN categories r ON r.id = k.parent_id
                               WHERE r.name = 'Softscape'
                                 AND NOT EXISTS (SELECT 1 FROM block_props p
                                                  WHERE p.block_id = b.id AND p.field = 'region'
                                                    AND TRIM(COALESCE(p.value,'')) <> '');");
                }
                catch (Exception x)
                { Fault.Note("Db.Migrate v68 — the plants' region", x); }
            }
            if (current < 69)
            {
                // Softscape fields outside the seeded set are removed.
                try
                {
                    // Only library-wide rows (project_id '') under Softscape's child categories
                    // are pruned. The IN list comes from PlantFields.SeedKeysSql, and
                    // project-specific fields stay.
                    Exec(c, @"DELETE FROM category_fields
                               WHERE project_id = ''
                                 AND category_id IN (SELECT k.id FROM categories k
                                                       JOIN categories r ON r.id = k.parent_id
                                                      WHERE r.name = 'Softscape')
                                 AND key NOT IN (" + Core.PlantFields.SeedKeysSql() + @");");
                }
                catch (Exception x)
                { Fault.Note("Db.Migrate v69 — the plant fields", x); }
            }
            if (current < 70)
            {
                // Install sizes move to the mature minimums; a mature value already stored wins.
                try
                {
                    // For each pair, a non-blank install value is written to the mature field. ON
                    // CONFLICT updates an existing mature row only when it is blank. For example,
                    // install "1.5" fills a missing or blank mature row with "1.5", while a stored
                    // mature "3" stays "3".
                    foreach (string[] mv in new[] { new[] { "install_height_m", "mature_height_min_m" },
                                                    new[] { "install_spread_m", "mature_spread_min_m" } })
                    {
                        // ON CONFLICT fills a blank mature row and keeps a mature value that is
                        // already stored. The install field is blanked afterwards.
                        ExecParam(c, @"INSERT INTO block_props(block_id, field, value)
                                       SELECT p.block_id, $to, p.value
                                         FROM block_props p
                                         JOIN blocks b   ON b.id = p.block_id
                                         JOIN categories k ON k.id = b.category_id
                                         JOIN categories r ON r.id = k.parent_id
                                        WHERE p.field = $from
                                          AND r.name = 'Softscape'
                                          AND COALESCE(TRIM(p.value),'') <> ''
                                       ON CONFLICT(block_id, field) DO UPDATE SET value = excluded.value
                                        WHERE COALESCE(TRIM(block_props.value),'') = '';",
                            new[] { "$to", mv[1], "$from", mv[0] });
                        // The install field is blanked on every Softscape block, including those
                        // whose mature value was kept. It runs after the upsert above, so the
                        // value is copied before it is cleared.
                        ExecParam(c, @"UPDATE block_props SET value = ''
                                        WHERE field = $from
                                          AND block_id IN (SELECT b.id FROM blocks b
                                                             JOIN categories k ON k.id = b.category_id
                                                             JOIN categories r ON r.id = k.parent_id
                                                            WHERE r.name = 'Softscape');",
                            new[] { "$from", mv[0] });
                    }
                }
                catch (Exception x)
                { Fault.Note("Db.Migrate v70 — the plant size ranges", x); }
            }
            if (current < 71)
            {
                // Each sheet column is added in its own try. cut and title_own default to 0 on
                // existing sheets.
                foreach (string col in new[] { "cut INTEGER DEFAULT 0",
                                               "title_own INTEGER DEFAULT 0",
                                               "issued_number TEXT", "issued_title TEXT" })
                {
                    try { Exec(c, "ALTER TABLE project_sheets ADD COLUMN " + col + ";"); }
                    catch { /* already there */ }
                }
                // reply_dir goes on revisions, separately from the sheet columns above.
                try { Exec(c, "ALTER TABLE project_revisions ADD COLUMN reply_dir TEXT;"); }
                catch { }
            }
            if (current < 72)
            {
                // level is a TEXT column on sheets, NULL until set.
                try { Exec(c, "ALTER TABLE project_sheets ADD COLUMN level TEXT;"); }
                catch { }
            }
            if (current < 73)
            {
                // Once the projects are split into files, the per-project tables go from
                // the library, with their stored schemas and indexes.
                bool split = ScalarText(c,
                    "SELECT value FROM settings WHERE key='projsplit_done';") == "1";
                // Cut tables are dropped only when the split flag reads "1". Their stored schema
                // rows projschema_<table> are deleted either way.
                foreach (string t in CutTables)
                {
                    if (split)
                    {
                        try { Exec(c, "DROP TABLE IF EXISTS " + t + ";"); }
                        catch { }
                    }
                    try { ExecParam(c, "DELETE FROM settings WHERE key=$k;",
                        new[] { "$k", "projschema_" + t }); }
                    catch { }
                }
                try
                {
                    // projschema_ix holds index statements separated by the U+0007 character. Only
                    // entries that index a cut table are removed.
                    string ix = ScalarText(c,
                        "SELECT value FROM settings WHERE key='projschema_ix';");
                    if (!string.IsNullOrEmpty(ix))
                    {
                        var parts = new List<string>();
                        // Each separated part is one statement. Empty or whitespace parts, such as
                        // those from a trailing separator, are skipped.
                        foreach (string part in ix.Split('\u0007'))
                        {
                            if (string.IsNullOrWhiteSpace(part)) continue;
                            bool on = false;
                            // A part is dropped when it mentions " ON t(" or " ON t " for any cut
                            // table t, ignoring case. If CutTables holds foo, "CREATE INDEX ix ON
                            // foo(a)" is dropped and "… ON foobar(a)" is kept.
                            foreach (string t in CutTables)
                                if (part.IndexOf(" ON " + t + "(", StringComparison.OrdinalIgnoreCase) >= 0
                                    || part.IndexOf(" ON " + t + " ", StringComparison.OrdinalIgnoreCase) >= 0)
                                { on = true; break; }
                            if (!on) parts.Add(part);
                        }
                        // The surviving parts are joined back with the same separator. If every
                        // part was removed, the setting becomes an empty string.
                        ExecParam(c, "UPDATE settings SET value=$v WHERE key='projschema_ix';",
                            new[] { "$v", string.Join("\u0007", parts.ToArray()) });
                    }
                }
                catch { }
            }
            if (current < 74)
            {
                // The same ALTERs as step 27 run again. A book that already has a column fails
                // that ALTER and skips it, so only missing columns are added.
                foreach (string q in new[] { "contact TEXT", "target_issue TEXT",
                                             "number_pattern TEXT" })
                    try { Exec(c, "ALTER TABLE projects ADD COLUMN " + q + ";"); }
                    catch { }
            }
            if (current < 75)
            {
                // The outer loop holds one table. bond defaults to NULL and bond_angle to 0.
                foreach (string t in new[] { "laying_patterns" })
                    foreach (string col in new[] { "bond TEXT", "bond_angle REAL DEFAULT 0" })
                        try { Exec(c, "ALTER TABLE " + t + " ADD COLUMN " + col + ";"); }
                        catch { }
                // Both hatch tables get the joint and gap columns, each ALTER tolerated on its
                // own.
                foreach (string t in new[] { "block_hatches", "project_hatches" })
                    foreach (string col in new[] { "lay_joint TEXT", "lay_gap REAL" })
                        try { Exec(c, "ALTER TABLE " + t + " ADD COLUMN " + col + ";"); }
                        catch { }
                // If FillStandardBonds throws, the note records that the seeded patterns lack a
                // bond, and the migration carries on.
                try { FillStandardBonds(c); }
                catch (Exception x)
                {
                    Fault.Note("Db.Migrate v75 — the seeded laying patterns have "
                        + "no bond yet; EnsureLayingPatterns fills them next launch", x);
                }
            }
            if (current < 76)
            {
                // Tolerant ALTER, so a book that already has code_seeded skips it.
                try { Exec(c, "ALTER TABLE categories ADD COLUMN code_seeded INTEGER DEFAULT 0;"); }
                catch { } // the book already carries the column

                // Every category that exists at this point is marked as seeded. If the UPDATE
                // fails, the note records that a blank prefix may be refilled.
                try { Exec(c, "UPDATE categories SET code_seeded=1;"); }
                catch (Exception x)
                {
                    Fault.Note("Db.Migrate v76 — the categories were not marked "
                        + "as seeded; a blank prefix may be refilled once more", x);
                }
            }
            if (current < 77)
            {
                // joint_max goes on laying_patterns. The two flags below go on both hatch tables
                // with 0 defaults.
                try { Exec(c, "ALTER TABLE laying_patterns ADD COLUMN joint_max REAL;"); }
                catch { } // the book already carries it
                foreach (string t in new[] { "block_hatches", "project_hatches" })
                    foreach (string col in new[] { "cut_to_size INTEGER DEFAULT 0",
                                                   "corner_unit INTEGER DEFAULT 0" })
                        try { Exec(c, "ALTER TABLE " + t + " ADD COLUMN " + col + ";"); }
                        catch { }
            }
            if (current < 78)
            {
                // Three TEXT columns on sizes, each tolerated if already present.
                foreach (string col in new[] { "shape TEXT", "shape_vals TEXT", "seat_side TEXT" })
                    try { Exec(c, "ALTER TABLE block_sizes ADD COLUMN " + col + ";"); }
                    catch { } // the book already carries them
            }
            // Same inverted MigAtomic test. CreateCodeProfiles runs in one MigAtomic call, and a
            // failure stops the run here.
            if (current < 79 && MigAtomic(79, "the code_profiles table and its three seeds", c, () =>
            {
                CreateCodeProfiles(c);
            })) { }
            else if (current < 79) { MigStop(c, 79, "the code_profiles table and its three seeds"); return; }
            // OneDefaultProfile runs as its own step after step 79, so the profiles table exists
            // first.
            if (current < 80 && MigAtomic(80, "one Code Profile, Default, no country", c, () =>
            {
                OneDefaultProfile(c);
            })) { }
            else if (current < 80) { MigStop(c, 80, "one Code Profile, Default, no country"); return; }
            if (current < 85)
            {
                // The project files' layer names are read before, and outside, the MigAtomic call.
                // If reading throws, fileNames stays null, the failure is noted, and the step
                // still runs.
                System.Collections.Generic.List<OldLayerName> fileNames = null;
                try { fileNames = OldLayerNamesInFiles(c); }
                catch (Exception x) { Fault.Note(
                    "Db.Migrate v85 — the project files' layer names were not read (they link by name)", x); }
                // CreateBuildUpMaterials gets the list, or null, from the read above. A false
                // result stops the run here.
                if (MigAtomic(85, "the Build-Up Materials list and the named build-ups", c,
                    () => CreateBuildUpMaterials(c, fileNames))) { }
                else { MigStop(c, 85, "the Build-Up Materials list and the named build-ups"); return; }
                // Linking runs after the MigAtomic call. A failure is only noted, and later steps
                // still run.
                try { LinkLayersToMaterials(c); }
                catch (Exception x) { Fault.Note(
                    "Db.Migrate v85 — the layers were not linked to the list (they link by name)", x); }
            }

            // A book stamped past a step whose tables or columns are missing is pulled back
            // to just before that step, so the step runs again.
            if (current >= 88 && (!TableExistsOn(c, "usages")
                || !ColumnExists(c, "build_up_materials", "lets_water"))) current = 87;
            // These checks can only lower current, and they run from the lowest step up. For
            // example, a book stamped 95 without drawn_tiles drops to 92, so steps 93 onward run
            // again. Each of those re-runnable steps tolerates objects that already exist.
            if (current >= 89 && !TableExistsOn(c, "hardscape_materials")) current = 88;
            if (current >= 90 && !ColumnExists(c, "block_hatches", "prints_as")) current = 89;
            if (current >= 93 && !TableExistsOn(c, "drawn_tiles")) current = 92;
            if (current >= 98 && !TableExistsOn(c, "layer_standard")) current = 97;
            if (current >= 110 && !TableExistsOn(c, "layer_kinds")) current = 109;
            // If usages is missing, the 88 check has already lowered current to 87, so this test
            // is skipped and the missing table is never queried. COUNT(*) comes back as the text
            // "0" when the pool has no 'mk' rows.
            if (current >= 112 && ScalarText(c,
                "SELECT COUNT(*) FROM main.usages WHERE pool='mk';") == "0") current = 111;

            // The usage pools, the materials DDL and the lets_water column run in one MigAtomic
            // call. The ALTER's catch covers a build_up_materials table that already has the
            // column.
            if (current < 88 && MigAtomic(88, "the usage pools and the Lets Water Through tick", c, () =>
            {
                CreateUsages(c);
                Exec(c, BuildUpMaterialsDdl);
                try { Exec(c, "ALTER TABLE main.build_up_materials ADD COLUMN lets_water INTEGER DEFAULT 0;"); }
                catch { }
            })) { }
            else if (current < 88) { MigStop(c, 88, "the usage pools and the Lets Water Through tick"); return; }

            if (current < 89)
            {
                // As in step 85, the typed materials are read outside the MigAtomic call. A null
                // list after a failed read is passed on, and the failure is noted.
                System.Collections.Generic.List<string> typed89 = null;
                try { typed89 = TypedMaterialsInFiles(c); }
                catch (Exception x) { Fault.Note(
                    "Db.Migrate v89 — the project files' materials were not read (their items keep them)", x); }
                if (MigAtomic(89, "the Hardscape Materials list, from the materials typed before it", c,
                    () => CreateHardscapeMaterials(c, typed89))) { }
                else { MigStop(c, 89, "the Hardscape Materials list, from the materials typed before it"); return; }
            }

            if (current < 90)
            {
                // prints_as is added to both hatch tables. Step 90's pull-back check tests only
                // block_hatches for it.
                foreach (string t in new[] { "block_hatches", "project_hatches" })
                    try { Exec(c, "ALTER TABLE " + t + " ADD COLUMN prints_as TEXT;"); }
                    catch { }
            }

            // Same inverted MigAtomic test. CreateDrawnTiles is the step that the drawn_tiles
            // pull-back check reruns.
            if (current < 93 && MigAtomic(93, "the drawn_tiles table", c, () =>
            {
                CreateDrawnTiles(c);
            })) { }
            else if (current < 93) { MigStop(c, 93, "the drawn_tiles table"); return; }

            if (current < 96)
            {
                // ColumnExists guards each ALTER, so a rerun after a pull-back to 92 adds nothing
                // twice.
                if (!ColumnExists(c, "callout_blocks", "east_attr"))
                    Exec(c, "ALTER TABLE callout_blocks ADD COLUMN east_attr TEXT;");
                if (!ColumnExists(c, "callout_blocks", "north_attr"))
                    Exec(c, "ALTER TABLE callout_blocks ADD COLUMN north_attr TEXT;");
            }

            // CreateLayerStandard is the step that the layer_standard pull-back check reruns.
            if (current < 98 && MigAtomic(98, "the office layer standard tables", c, () =>
            {
                CreateLayerStandard(c);
            })) { }
            else if (current < 98) { MigStop(c, 98, "the office layer standard tables"); return; }

            if (current < 99)
                try
                {
                    // The seed runs only when this ALTER succeeds in the same try. On a book that
                    // already has title_pattern, the ALTER throws and TitlePatternSeedSql is
                    // skipped as well.
                    Exec(c, "ALTER TABLE project_sheets ADD COLUMN title_pattern INTEGER DEFAULT 1;");
                    Exec(c, TitlePatternSeedSql);
                }
                catch { }

            // CreateLayerKinds is the step that the layer_kinds pull-back check reruns.
            if (current < 110 && MigAtomic(110, "the office's layer kind table", c, () =>
            {
                CreateLayerKinds(c);
            })) { }
            else if (current < 110) { MigStop(c, 110, "the office's layer kind table"); return; }

            // CreateMarkerUsages is the step that the 'mk' pool pull-back check reruns.
            if (current < 112 && MigAtomic(112, "the markers' pool", c, () =>
            {
                CreateMarkerUsages(c);
            })) { }
            else if (current < 112) { MigStop(c, 112, "the markers' pool"); return; }

            // TbShelfDdl runs as a single statement inside MigAtomic.
            if (current < 115 && MigAtomic(115, "the title block shelf", c, () =>
            {
                Exec(c, TbShelfDdl);
            })) { }
            else if (current < 115) { MigStop(c, 115, "the title block shelf"); return; }

            if (current < 117)
            {
                // Empty price fields are dropped inside MigAtomic, and a failure stops the run.
                // Moving prices to the BOQ runs afterwards, and its failure is only noted.
                if (!MigAtomic(117, "prices to the BOQ", c, () => Sc2DropEmptyPriceFields(c))) { MigStop(c, 117, "prices to the BOQ"); return; }
                // Outside the migration transaction.
                try { Sc2MovePricesToBoq(c); }
                catch (Exception x) { Fault.Note(
                    "Db v117 — the cards' prices were not moved to the BOQ "
                    + "(they stay on the cards' rows)", x); }
            }
            if (current < 118)
            {
                // AddPlantSizeColumns runs in its own MigAtomic call, and a failure stops the run.
                if (!MigAtomic(118, "a plant's supply sizes", c, () => AddPlantSizeColumns(c))) { MigStop(c, 118, "a plant's supply sizes"); return; }
            }
            if (current < 125)
            {
                // AddConstructionColumn runs in its own MigAtomic call, and a failure stops the
                // run.
                if (!MigAtomic(125, "a size's construction", c, () => AddConstructionColumn(c))) { MigStop(c, 125, "a size's construction"); return; }
            }
            // The library is copied aside first when it holds variants.
            if (current < 128)
            {
                // had128 is taken before anything changes. It decides whether a copy is needed and
                // is passed to MoveShelfKindsMain, so the move sees the library as it was.
                var had128 = LibraryHasVariants(c);
                // A null result from the copy means no copy exists. The step is then recorded as
                // failed and stopped before any change is made.
                if (had128 && CopyBeforeShelfKinds(c, "main", "Library Before Shelf Kinds", ".db") == null)
                {
                    MigFail(128, "the shelves' kinds (the library could not be copied onto Before a Change first)",
                        new System.IO.IOException("no copy before the change"));
                    MigStop(c, 128, "the shelves' kinds"); return;
                }
                // The shelf-kind column is added before the kinds are moved, both in one MigAtomic
                // call.
                if (!MigAtomic(128, "the shelves' kinds", c, () => { AddShelfKindColumn(c); MoveShelfKindsMain(c, had128); })) { MigStop(c, 128, "the shelves' kinds"); return; }
            }

            // CreateAnnoStandard runs in one MigAtomic call, and a failure stops the run.
            if (current < 132 && MigAtomic(132, "the office annotation standard", c, () =>
            {
                CreateAnnoStandard(c);
            })) { }
            else if (current < 132) { MigStop(c, 132, "the office annotation standard"); return; }
            if (current < 137)
            {
                // AddAnnoWidthColumns adds the width and annotative columns after step 132 has
                // created the standard.
                if (!MigAtomic(137, "a style's width and annotative", c, () => AddAnnoWidthColumns(c))) { MigStop(c, 137, "a style's width and annotative"); return; }
            }
            if (current < 138)
            {
                // The library is copied aside only when LibraryHasSiteWork reports site work to
                // move. A failed copy stops the step before the move.
                if (LibraryHasSiteWork(c) && CopyBeforeShelfKinds(c, "main", "Library Before Site Elements", ".db") == null)
                {
                    MigFail(138, "Site Elements, the fifth library (the library could not be copied onto Before a Change first)",
                        new System.IO.IOException("no copy before the change"));
                    MigStop(c, 138, "Site Elements, the fifth library"); return;
                }
                if (!MigAtomic(138, "Site Elements, the fifth library", c, () => MoveSiteElementsMain(c))) { MigStop(c, 138, "Site Elements, the fifth library"); return; }
            }
            // v140: the library's symbols and bubbles are renamed and duplicated hatches merged;
            // the library is copied aside first when anything changes.
            if (current < 140)
            {
                // The three plans are built before anything is written, so the copy decision below
                // can depend on whether they would change anything.
                List<SymbolNames.HatchTwin> twins140;
                List<SymbolNames.CobChange> cobs140;
                SymbolNames.Plan cp;
                try
                {
                    // A read failure in any of the three plan calls stops step 140 through MigFail
                    // and MigStop, with nothing changed.
                    twins140 = PlanHatchTwinsOn(c, MainSyms, new[] { MainShelves }, null);
                    cp = PlanSymbolsOn(c, MainSyms, new[] { MainShelves }, null);
                    cobs140 = PlanCalloutsOn(c, MigLibraryRoot(c));
                }
                catch (Exception x)
                {
                    MigFail(140, "the symbols' and bubbles' names, the duplicated hatches (the library's names could not be read)", x);
                    MigStop(c, 140, "the symbols' and bubbles' names, the duplicated hatches"); return;
                }
                // A copy is made only when there is a twin to merge, a symbol rename, or a callout
                // marked Renamed. A failed copy stops the step before any change.
                if ((twins140.Count > 0 || cp.Renames.Count > 0
                     || cobs140.Exists((System.Predicate<SymbolNames.CobChange>)
                            ((SymbolNames.CobChange x) => { return x.Renamed; })))
                    && CopyBeforeShelfKinds(c, "main", "Library Before Symbol Names", ".db") == null)
                {
                    MigFail(140, "the symbols' and bubbles' names, the duplicated hatches (the library could not be copied onto Before a Change first)",
                        new System.IO.IOException("no copy before the change"));
                    MigStop(c, 140, "the symbols' and bubbles' names, the duplicated hatches"); return;
                }
                // LibraryNamesStep's return value is captured from inside the lambda. It is
                // reported through Fault.Act only after the step has succeeded.
                string said140 = null;
                if (!MigAtomic(140, "the symbols' and bubbles' names, the duplicated hatches", c,
                    () => { said140 = LibraryNamesStep(c, twins140, cobs140); }))
                { MigStop(c, 140, "the symbols' and bubbles' names, the duplicated hatches"); return; }
                // The removed twins' thumbnails are deleted where nothing else uses them.
                if (twins140.Count > 0)
                {
                    // The thumbnails of the merged twins are gathered after the MigAtomic call,
                    // and DeleteOrphanThumbs then removes those that nothing else uses.
                    var of = new List<string>();
                    foreach (var t in twins140) of.Add(t.DupThumb);
                    DeleteOrphanThumbs(c, MigLibraryRoot(c), of);
                }
                // An empty or null summary from LibraryNamesStep means nothing is reported.
                if (!string.IsNullOrEmpty(said140))
                    Fault.Act("library › " + said140 + " (v140; the library was copied onto Before a Change first)");
            }
            // BubblesMigration and LightThrowMigration are named step numbers rather than
            // literals. They use the same inverted MigAtomic test.
            if (current < BubblesMigration && MigAtomic(BubblesMigration, "a Site Elements type's rows in the library", c, () => SiteTypeValsStep(c))) { }
            else if (current < BubblesMigration) { MigStop(c, BubblesMigration, "a Site Elements type's rows in the library"); return; }

            if (current < LightThrowMigration && MigAtomic(LightThrowMigration, "a hatch's spacing on paper", c, () => HatchPaperStep(c))) { }
            else if (current < LightThrowMigration) { MigStop(c, LightThrowMigration, "a hatch's spacing on paper"); return; }
            // The last numbered step is keyed to SchemaVersion itself, so a book stamped one below
            // it runs only HatchPaperTypedStep.
            if (current < SchemaVersion && MigAtomic(SchemaVersion, "a hatch's paper size typed, else Auto", c, () => HatchPaperTypedStep(c))) { }
            else if (current < SchemaVersion) { MigStop(c, SchemaVersion, "a hatch's paper size typed, else Auto"); return; }

            // One-time passes outside the migration transaction; each retries next launch
            // until its setting says it is done.
            CalloutFilesByCodeOnce(c);
            // The project split runs until projsplit_done reads "1". A failure stores its message
            // in projsplit_error through the upsert. Any failure of that write is swallowed, and
            // the next launch tries again.
            if (ScalarText(c, "SELECT value FROM settings WHERE key='projsplit_done';") != "1")
                try { SplitProjectsIntoFiles(c); }
                catch (Exception x) { try { ExecParam(c,
                    "INSERT INTO settings(key,value) VALUES($k,$v)\r\n                                       ON CONFLICT(key) DO UPDATE SET value=$v;", new[] { "$k", "projsplit_error", "$v", x.Message }); }
                    catch { } }
            // The build-up split waits until the project split has finished, so in a launch where
            // the project split fails it is not attempted.
            if (ScalarText(c, "SELECT value FROM settings WHERE key='projsplit_done';") == "1"
                && ScalarText(c, "SELECT value FROM settings WHERE key='busplit_done';") != "1")
                try { SplitBuildUpsIntoFiles(c); }
                catch (Exception x) { try { ExecParam(c,
                    "INSERT INTO settings(key,value) VALUES($k,$v)\r\n                                       ON CONFLICT(key) DO UPDATE SET value=$v;", new[] { "$k", "busplit_error", "$v", x.Message }); }
                    catch { } }

            // While codeprefix_done is not "1", each launch retries. On failure, the message is
            // both noted and stored in codeprefix_error.
            if (ScalarText(c, "SELECT value FROM settings WHERE key='codeprefix_done';") != "1")
                try { CodePrefixesOnce(c); }
                catch (Exception x) { Fault.Note(
                    "Db.Migrate — the projects' own prefixes were not all written; the library "
                    + "defaults are NOT renamed yet, and the next launch retries", x);
                    try { ExecParam(c,
                        "INSERT INTO settings(key,value) VALUES($k,$v)\r\n                                       ON CONFLICT(key) DO UPDATE SET value=$v;", new[] { "$k", "codeprefix_error", "$v", x.Message }); }
                    catch { } }

            // plantspell.v1 and plantspell.v2 gate two separate passes. One failing does not block
            // the other.
            if (ScalarText(c, "SELECT value FROM settings WHERE key='plantspell.v1';") != "1")
                try { PlantSpellingOnce(c); }
                catch (Exception x) { Fault.Note(
                    "Db.Migrate — the two plant spellings were not corrected; the next launch retries", x); }
            if (ScalarText(c, "SELECT value FROM settings WHERE key='plantspell.v2';") != "1")
                try { PlantSpellingFieldsOnce(c); }
                catch (Exception x) { Fault.Note(
                    "Db.Migrate — the plant spellings in the cards' fields were not corrected; "
                    + "the next launch retries", x); }
            // The usage-words pass is gated by its own flag. A failure is noted, and the pass
            // retries on the next launch.
            if (ScalarText(c, "SELECT value FROM settings WHERE key='mx1_usagewords_q3';") != "1")
                try { UsageWordsLibraryOnce(c); }
                catch (Exception x) { Fault.Note(
                    "Db.Migrate — the shipped usages kept their old Offered To words; "
                    + "the next launch retries (they still match by their sort)", x); }
            // Project-file settings whose project no longer exists are removed; files still
            // on disk are left there and reported.
            try
            {
                // Project ids are compared ordinally, so "Abc" and "abc" count as different
                // projects.
                var ids = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
                using (var q = c.CreateCommand())
                {
                    q.CommandText = "SELECT id FROM projects;";
                    using (var r = q.ExecuteReader())
                    {
                        while (r.Read()) ids.Add(r.GetString(0));
                    }
                }
                var dangling = new System.Collections.Generic.List<
                    System.Collections.Generic.KeyValuePair<string, string>>();
                using (var q = c.CreateCommand())
                {
                    // LIKE needs at least the nine characters of "projfile_" (the trailing _
                    // matches any one character), so the Substring below never runs past the key's
                    // end. A key of exactly nine characters gives an empty suffix.
                    q.CommandText = "SELECT key, value FROM settings WHERE key LIKE 'projfile_%';";
                    using (var r = q.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // For key "projfile_abc" the suffix is "abc". The row counts as
                            // dangling when no project has that id.
                            var suffix = r.GetString(0).Substring("projfile_".Length);
                            if (!ids.Contains(suffix))
                                dangling.Add(new System.Collections.Generic.KeyValuePair<string, string>(
                                    r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1)));
                        }
                    }
                }
                int onDisk = 0;
                foreach (var d in dangling)
                {
                    // Each dangling setting is deleted whether or not its file exists. Only files
                    // still on disk are counted, and they are never deleted here.
                    ExecParam(c, "DELETE FROM settings WHERE key=$k;", new[] { "$k", d.Key });
                    try { if (!string.IsNullOrEmpty(d.Value) && System.IO.File.Exists(d.Value)) onDisk++; }
                    catch { }
                }
                // The note reports the count of files left on disk. Any error in this whole sweep
                // is swallowed by the outer catch.
                if (onDisk > 0)
                    Fault.Note("Db.Migrate orphan project files", new Exception(
                        onDisk + " project file(s) are no longer mapped to a project and were "
                        + "LEFT ON DISK deliberately. If a project has gone missing, its .lsproj is "
                        + "still in Documents\\LandscapeSuite\\Projects."));
            }
            catch { }

            // This line is reached only when no numbered step returned early, so the stamp moves
            // to SchemaVersion only after every step has passed.
            StampSchema(c, SchemaVersion);

            // The stop rows are deleted only when a previous stop was loaded at the start. The
            // properties are then cleared to match the settings.
            if (gotAt > 0)
            {
                try { Exec(c, "DELETE FROM settings WHERE key='migrate_stopped_at';");
                      Exec(c, "DELETE FROM settings WHERE key='migrate_stopped_why';"); }
                catch { }
                MigrationStoppedAt = 0; MigrationStoppedWhy = null;
            }
        }
    }
}
