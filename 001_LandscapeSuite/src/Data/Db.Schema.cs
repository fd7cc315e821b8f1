namespace LandscapeSuite.Data
{
    /// <summary>
    /// The tables Db's later parts create: in the library (main.*) by Migrate, and in a project's
    /// file on its own connection by EnsureFileSchema and the steps it calls. Every statement can
    /// run again harmlessly; a column a later version adds comes by ALTER where it is added.
    /// </summary>
    public static partial class Db
    {
        /// <summary>The library's final version: the last step of Migrate is stamped with it.</summary>
        public const int SchemaVersion = 143;
        /// <summary>The step that makes the Site Elements type values table.</summary>
        private const int BubblesMigration = 141;
        /// <summary>The step that gives a hatch its spacing on paper.</summary>
        private const int LightThrowMigration = 142;

        // ---------------- the library ----------------

        /// <summary>The office's annotation standard (width and annotative come by ALTER).</summary>
        private const string AnnoStandardDdl = @"
CREATE TABLE IF NOT EXISTS main.anno_standard(
  id TEXT PRIMARY KEY, family TEXT NOT NULL DEFAULT 'Text', name TEXT NOT NULL DEFAULT '',
  office_name TEXT, font TEXT, paper_mm REAL DEFAULT 0, bold INTEGER DEFAULT 0, text_style TEXT,
  linetype TEXT, weight TEXT, arrow REAL DEFAULT 0, used_for TEXT, sort INTEGER DEFAULT 0);";

        /// <summary>The library's usages, in pools (hs, ss, sf, lt, mk).</summary>
        private const string UsagesDdl = @"
CREATE TABLE IF NOT EXISTS main.usages(
  id TEXT PRIMARY KEY, pool TEXT NOT NULL, code TEXT, name TEXT NOT NULL, colour TEXT,
  offered TEXT, words TEXT, note TEXT, source TEXT, sort INTEGER DEFAULT 0, builtin INTEGER DEFAULT 0);";

        /// <summary>The one build-up catalogue the named build-ups' layers point at (lets_water comes by ALTER).</summary>
        private const string BuildUpMaterialsDdl = @"
CREATE TABLE IF NOT EXISTS main.build_up_materials(
  id TEXT PRIMARY KEY, name TEXT NOT NULL, kind TEXT NOT NULL DEFAULT 'band', pattern TEXT,
  scale REAL DEFAULT 1, angle REAL DEFAULT 0, usual_mm REAL DEFAULT 0, linetype TEXT,
  paper_mm REAL DEFAULT 0, words TEXT, sort INTEGER DEFAULT 0);";

        /// <summary>The title blocks the office keeps; one may be the office's own.</summary>
        private const string TbShelfDdl = @"
CREATE TABLE IF NOT EXISTS main.title_block_shelf(
  id TEXT PRIMARY KEY, name TEXT, body TEXT, office INTEGER DEFAULT 0, updated_utc TEXT);";

        /// <summary>The office layer standard: the current import (kept=0) and the one before (kept=1).</summary>
        private const string LayerStandardDdl = @"
CREATE TABLE IF NOT EXISTS main.layer_standard(
  id TEXT PRIMARY KEY, kept INTEGER NOT NULL DEFAULT 0, name TEXT NOT NULL, description TEXT,
  color TEXT, linetype TEXT, lineweight TEXT, plot INTEGER DEFAULT 1, locked INTEGER DEFAULT 0,
  frozen INTEGER DEFAULT 0, off INTEGER DEFAULT 0, transparency INTEGER DEFAULT 0, sort INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS main.layer_standard_info(
  kept INTEGER PRIMARY KEY, source TEXT, imported TEXT, insunits INTEGER, measurement INTEGER,
  clayer TEXT, faults TEXT);";

        /// <summary>The office's layer for each kind of thing drawn.</summary>
        private const string LayerKindsDdl = @"
CREATE TABLE IF NOT EXISTS main.layer_kinds(
  id TEXT PRIMARY KEY, domain TEXT NOT NULL, kind TEXT NOT NULL, context TEXT, layer TEXT);";

        /// <summary>A Site Elements type's own values, by field.</summary>
        private const string SiteTypeValsDdl = @"
CREATE TABLE IF NOT EXISTS main.site_type_vals(
  block_id TEXT NOT NULL, field TEXT NOT NULL, value TEXT,
  PRIMARY KEY(block_id, field));";

        /// <summary>A sheet's title follows the pattern unless its title was typed.</summary>
        private const string TitlePatternSeedSql =
            "UPDATE project_sheets SET title_pattern = CASE WHEN COALESCE(title_own,0)=1 THEN 0 ELSE 1 END;";

        // ---------------- a project's file (its own connection) ----------------

        private const string JobCategoriesDdl = @"
CREATE TABLE IF NOT EXISTS job_categories(
  id TEXT PRIMARY KEY, parent_id TEXT, name TEXT NOT NULL DEFAULT '', sort INTEGER DEFAULT 0,
  insert_color TEXT, insert_linetype TEXT, insert_lineweight TEXT, copied_utc TEXT, hard_kind TEXT);";

        private const string JobDrawnDdl = @"
CREATE TABLE IF NOT EXISTS job_drawn_tiles(
  id TEXT PRIMARY KEY, kind TEXT NOT NULL, name TEXT, block_id TEXT, size_word TEXT, pattern_id TEXT,
  w REAL NOT NULL, h REAL NOT NULL, sym TEXT, rule TEXT, latt TEXT, segs TEXT, block_name TEXT,
  pat_base TEXT, updated TEXT);";

        /// <summary>The project's car parks and its bay, island and walkway types (par and stops come by ALTER on older files).</summary>
        private const string CarParkJobDdl = @"
CREATE TABLE IF NOT EXISTS job_carparks(
  id TEXT PRIMARY KEY, name TEXT, drawing_path TEXT, profile_id TEXT, layout TEXT,
  bays INTEGER DEFAULT 0, acc INTEGER DEFAULT 0, ev INTEGER DEFAULT 0, fam INTEGER DEFAULT 0,
  islands INTEGER DEFAULT 0, line_mm REAL DEFAULT 0, updated_utc TEXT, by_seat TEXT);
CREATE TABLE IF NOT EXISTS job_carpark_types(
  id TEXT PRIMARY KEY, kind TEXT NOT NULL DEFAULT 'bay', name TEXT, json TEXT,
  sort INTEGER DEFAULT 0, builtin INTEGER DEFAULT 0);";

        /// <summary>The project's own usages laid over the library's: added, changed or hidden.</summary>
        private const string UsagesJobDdl = @"
CREATE TABLE IF NOT EXISTS job_usages(
  id TEXT PRIMARY KEY, pool TEXT NOT NULL, code TEXT, name TEXT NOT NULL, colour TEXT,
  offered TEXT, words TEXT, note TEXT, source TEXT, sort INTEGER DEFAULT 0,
  origin TEXT NOT NULL DEFAULT 'project', hidden INTEGER DEFAULT 0);";

        /// <summary>The automatic repairs' log.</summary>
        private const string HealedDdl = @"
CREATE TABLE IF NOT EXISTS job_healed(
  id TEXT PRIMARY KEY, at TEXT NOT NULL, who TEXT, path TEXT, rule TEXT, what TEXT,
  handles TEXT, state TEXT);";

        private const string CodeHistCols = @"(
  id TEXT PRIMARY KEY, project_id TEXT NOT NULL DEFAULT '', block_id TEXT, variant_key TEXT,
  item_name TEXT, kind TEXT NOT NULL, old_code TEXT, new_code TEXT, rev TEXT, at_utc TEXT, by_seat TEXT);";
        /// <summary>Every move of an item's code, on the project's own connection.</summary>
        private const string CodeHistDdl = "CREATE TABLE IF NOT EXISTS job_code_history" + CodeHistCols;
        /// <summary>The same, made through a connection the project is attached to.</summary>
        private const string CodeHistDdlProj = "CREATE TABLE IF NOT EXISTS proj.job_code_history" + CodeHistCols;

        /// <summary>The project's title blocks; one is current.</summary>
        private const string TbJobDdl = @"
CREATE TABLE IF NOT EXISTS job_title_blocks(
  id TEXT PRIMARY KEY, name TEXT, body TEXT, shelf_id TEXT, shelf_name TEXT, shelf_sig TEXT,
  shelf_body TEXT, is_current INTEGER DEFAULT 0, updated_utc TEXT);";

        /// <summary>Each drawing's layers as last read (reads and styles come by ALTER on older files).</summary>
        private const string LayerFactsDdl = @"
CREATE TABLE IF NOT EXISTS job_layer_facts(
  path TEXT NOT NULL COLLATE NOCASE, name TEXT NOT NULL, color TEXT, linetype TEXT, weight TEXT,
  description TEXT, plot INTEGER DEFAULT 1, off INTEGER DEFAULT 0, frozen INTEGER DEFAULT 0,
  locked INTEGER DEFAULT 0, xref INTEGER DEFAULT 0, things INTEGER DEFAULT 0, tags INTEGER DEFAULT 0,
  items TEXT, kinds TEXT, current INTEGER DEFAULT 0, read_utc TEXT,
  PRIMARY KEY(path, name));";

        /// <summary>Each drawing's layouts as last read.</summary>
        private const string LayoutFactsDdl = @"
CREATE TABLE IF NOT EXISTS job_layout_facts(
  path TEXT NOT NULL COLLATE NOCASE, name TEXT NOT NULL, style_sheet TEXT,
  plot_styles INTEGER DEFAULT 0, transparency INTEGER DEFAULT 0,
  PRIMARY KEY(path, name));";

        private const string LayerFactsCols =
            "SELECT path,name,color,linetype,weight,description,plot,off,frozen,locked,xref,things,tags,items,kinds,current,reads,styles FROM proj.job_layer_facts";
        /// <summary>Every drawing's layers (the columns GetLayerFacts reads by place).</summary>
        private const string LayerFactsAllSql = LayerFactsCols + " ORDER BY path, name;";
        /// <summary>One drawing's layers ($p).</summary>
        private const string LayerFactsOneSql = LayerFactsCols + " WHERE path=$p COLLATE NOCASE ORDER BY name;";
        /// <summary>One drawing's stored layer rows in FactRows.LayerColumns order ($p).</summary>
        private const string StoredLayerFactsSql =
            "SELECT name,color,linetype,weight,description,plot,off,frozen,locked,xref,things,tags,items,kinds,current,reads,styles FROM proj.job_layer_facts WHERE path=$p COLLATE NOCASE ORDER BY name;";
        /// <summary>One drawing's stored layout rows in FactRows.LayoutColumns order ($p).</summary>
        private const string StoredLayoutFactsSql =
            "SELECT name,style_sheet,plot_styles,transparency FROM proj.job_layout_facts WHERE path=$p COLLATE NOCASE ORDER BY name;";
    }
}
