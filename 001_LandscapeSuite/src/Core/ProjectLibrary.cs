/*
 * Packs a chosen set of blocks into one SQLite file, together with their categories, embedded
 * files, properties, sizes, light variants and hatch patterns, and opens such a file back into
 * shared static state. Pack first checks that the target path is not a registered project's file,
 * deletes any old file, builds the schema and writes every row in one transaction. Open calls
 * Close first, then reads the meta, category and block rows, writes embedded files into a cache
 * folder and new patterns into the hatches folder, and only at the end publishes Items, Cats and
 * the Open* properties. Both directions collect non-fatal failures in a Losses object and log one
 * summary instead of stopping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LandscapeSuite.Data;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Core
{
    public static class ProjectLibrary
    {
        public const string Extension   = ".ls";
        /// <summary>
        /// Pack writes this as the meta "format" value; Open in this class does not read it back.
        /// </summary>
        private const  int    FormatVersion = 1;

        /// <summary>
        /// Set together with OpenName and OpenJobId at the end of a successful Open and cleared by
        /// Close; IsOpen tests only this value.
        /// </summary>
        public static string OpenPath { get; private set; }
        /// <summary>
        /// Holds the meta project_name when the file has a non-empty one, otherwise the file name
        /// without its extension.
        /// </summary>
        public static string OpenName { get; private set; }

        /// <summary>
        /// The meta project_id of the opened file, or "" when the file has none.
        /// </summary>
        public static string OpenJobId { get; private set; }

        /// <summary>
        /// Root of the per-file cache folders that Open writes embedded files into.
        /// </summary>
        public static string CacheDir
        {
            get { return ThisPc.ProjectCache; }
        }

        /// <summary>
        /// Default Timeout sets the command timeout in seconds; with pooling off, disposing the
        /// connection closes the database file, so Pack can delete or rewrite the same path on a
        /// later call.
        /// </summary>
        private static SqliteConnection OpenFile(string path)
        {
            SqliteConnection c = new SqliteConnection("Data Source=" + path + ";Default Timeout=3;Pooling=False");
            c.Open();
            return c;
        }

        /// <summary>
        /// Runs a statement with no parameters; it is used only for fixed schema text and VACUUM.
        /// </summary>
        private static void Exec(SqliteConnection c, string sql)
        {
            using (SqliteCommand q = c.CreateCommand()) { q.CommandText = sql; q.ExecuteNonQuery(); }
        }

        /// <summary>
        /// Every CREATE uses IF NOT EXISTS, so the method can run on a fresh file or an existing
        /// one. The ALTER statements throw when the column already exists, and the empty catches
        /// absorb this so that repeated runs still succeed.
        /// </summary>
        private static void CreateSchema(SqliteConnection c)
        {
            Exec(c, @"CREATE TABLE IF NOT EXISTS meta(
                        key TEXT PRIMARY KEY, value TEXT);");
            Exec(c, @"CREATE TABLE IF NOT EXISTS categories(
                        id TEXT PRIMARY KEY, parent_id TEXT, name TEXT,
                        sort INTEGER DEFAULT 0, insert_layer TEXT, code TEXT);");
            Exec(c, @"CREATE TABLE IF NOT EXISTS blocks(
                        id TEXT PRIMARY KEY, category_id TEXT, name TEXT,
                        source_name TEXT, description TEXT, tags TEXT,
                        is_dynamic INTEGER DEFAULT 0, units TEXT);");
            Exec(c, @"CREATE TABLE IF NOT EXISTS block_props(
                        block_id TEXT NOT NULL, key TEXT NOT NULL, value TEXT,
                        PRIMARY KEY(block_id, key));");
            Exec(c, @"CREATE TABLE IF NOT EXISTS files(
                        owner_id TEXT NOT NULL, kind TEXT NOT NULL, name TEXT,
                        bytes BLOB, PRIMARY KEY(owner_id, kind, name));");
            Exec(c, @"CREATE TABLE IF NOT EXISTS patterns(
                        name TEXT PRIMARY KEY, text TEXT);");
            Exec(c, @"CREATE TABLE IF NOT EXISTS block_sizes(
                        id TEXT PRIMARY KEY, block_id TEXT NOT NULL, label TEXT, l TEXT, w TEXT,
                        thickness TEXT, unit TEXT, sort INTEGER DEFAULT 0, code TEXT,
                        seat_height TEXT, weight TEXT, cad_url TEXT, datasheet_url TEXT,
                        materials TEXT, finish TEXT, fixing TEXT, capacity TEXT, diameter TEXT,
                        shape TEXT, shape_vals TEXT, seat_side TEXT,
                        install_height_m TEXT, install_spread_m TEXT, pot_size_cm TEXT, clear_stem_m TEXT);");
            // Each entry is pasted into the statement as a column definition; if an entry names a
            // column that CREATE already made, the ALTER throws and is ignored.
            foreach (string col in Db.PlantSizeColumns)
            {
                try { Exec(c, "ALTER TABLE block_sizes ADD COLUMN " + col + ";"); }
                catch { }
            }
            // PutSizes writes the construction column, so it has to exist before any size row is
            // inserted.
            try { Exec(c, "ALTER TABLE block_sizes ADD COLUMN construction TEXT;"); } catch { }
            Exec(c, @"CREATE TABLE IF NOT EXISTS light_variants(
                        id TEXT PRIMARY KEY, block_id TEXT NOT NULL, code TEXT, label TEXT,
                        wattage TEXT, lumen TEXT, cct TEXT, cri TEXT, beam TEXT, ip TEXT, ik TEXT,
                        dims TEXT, materials TEXT, finish TEXT, mounting TEXT, notes TEXT,
                        cad_url TEXT, datasheet_url TEXT, ies_url TEXT, source_url TEXT,
                        sort INTEGER DEFAULT 0, page_url TEXT,
                        height_mm REAL, width_mm REAL, depth_mm REAL);");
        }

        /// <summary>
        /// Returns null when no registered project uses this path, otherwise a label for the owner,
        /// e.g. code "P12" and name "Park" give "P12 — Park", and an empty code gives just "Park".
        /// Paths are made absolute when possible and compared without regard to case. If the
        /// registry read throws, a non-null text comes back, so Pack refuses rather than
        /// overwriting a file it could not check.
        /// </summary>
        private static string LiveProjectFileOwner(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string want;
            try { want = System.IO.Path.GetFullPath(path); }
            catch { want = path; }
            try
            {
                foreach (LandscapeSuite.Data.Project q in LandscapeSuite.Data.Db.GetProjects())
                {
                    if (q == null) continue;
                    if (string.IsNullOrEmpty(q.Id)) continue;
                    string file = LandscapeSuite.Data.Db.ProjectFileOf(q.Id);
                    if (string.IsNullOrEmpty(file)) continue;
                    string got;
                    try { got = System.IO.Path.GetFullPath(file); }
                    catch { got = file; }
                    if (string.Equals(got, want, StringComparison.OrdinalIgnoreCase))
                        return (string.IsNullOrEmpty(q.Code) ? "" : q.Code + " — ") + (q.Name ?? "a project");
                }
                return null;
            }
            catch (Exception ex)
            {
                Fault.Note("ProjectLibrary.LiveProjectFileOwner", ex);
                return "a project this check could not rule out (the registry would not read)";
            }
        }

        /// <summary>
        /// Returns either a summary of counts or a text starting "REFUSED"; a refusal is reported
        /// through the return value, not thrown. Block data comes only from Db.GetJobBlocks, and
        /// blockIds only selects which of those to include, so an id not found there is skipped
        /// without notice.
        /// </summary>
        public static string Pack(LandscapeSuite.Data.Project p, IEnumerable<string> blockIds,
                                  IEnumerable<string> patterns, string path)
        {
            // Both ownership checks have to run before the File.Delete below, because that delete
            // cannot be undone.
            string own = LiveProjectFileOwner(path);
            if (own != null)
                return "REFUSED — that path is " + own + "'s live project file. Packing would delete the"
                     + " project's paperwork. Pick another name.";
            string claim = Db.JobFileClaim(path);
            if (claim != null)
                return "REFUSED — that path is " + claim + "'s project file in the projects folder. Packing would"
                     + " delete the project's paperwork. Pick another name.";
            // Starting from a deleted file means no rows from an earlier pack survive, since the
            // INSERT OR REPLACE statements would otherwise leave old rows that are not
            // overwritten.
            if (File.Exists(path)) File.Delete(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            var blocks = new Dictionary<string, BlockDef>(StringComparer.Ordinal);
            // If this read fails, the dictionary stays empty and every requested id is skipped, so
            // the pack still holds the meta rows and patterns but no blocks.
            try
            {
                foreach (BlockDef bd in Db.GetJobBlocks())
                    if (bd != null && bd.Id != null) blocks[bd.Id] = bd;
            }
            catch (Exception ex)
            {
                Fault.Note("ProjectLibrary.Pack — the project's copies were not read; the pack carries none (never the library, PIO1)", ex);
            }
            List<Category> cf = Db.GetCategoriesFlat();
            var cats = new Dictionary<string, Category>(StringComparer.Ordinal);
            // A later category with a repeated id replaces the earlier one in the lookup.
            foreach (Category c in cf) if (c != null && c.Id != null) cats[c.Id] = c;
            int n = 0, nfiles = 0, npats = 0;
            // Collects per-item failures so they can be logged once after the commit instead of
            // stopping the pack.
            var lost = new Losses();

            using (var cn = OpenFile(path))
            {
                CreateSchema(cn);
                // If anything throws before Commit, disposing the transaction rolls the inserts
                // back, leaving only the empty schema on disk, and the exception reaches the
                // caller.
                using (var tx = cn.BeginTransaction())
                {
                    Meta(cn, "format", FormatVersion.ToString());
                    // A null project is stored as empty id, code and name values rather than
                    // having the rows left out.
                    Meta(cn, "project_id", p != null ? p.Id ?? "" : "");
                    Meta(cn, "project_code", p != null ? p.Code ?? "" : "");
                    Meta(cn, "project_name", p != null ? p.Name ?? "" : "");
                    // Local time with the invariant culture, e.g. "2024-03-05 14:07" whatever the
                    // machine's regional settings.
                    Meta(cn, "written", DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));

                    var keepCat = new HashSet<string>(StringComparer.Ordinal);
                    // A repeated id is written again over its own rows but is counted again in n.
                    foreach (string bid in blockIds)
                    {
                        BlockDef d;
                        if (!blocks.TryGetValue(bid, out d) || d == null) continue;

                        string srcOut = "";
                        // The DWG is embedded only when the source resolves to a file that exists.
                        // Otherwise srcOut stays "" and is stored as source_name, and a failure to
                        // resolve counts as a loss.
                        if (!string.IsNullOrEmpty(d.SourceRelPath) || !string.IsNullOrEmpty(d.SourceAbsPath))
                        {
                            string src = null;
                            try { src = Db.ResolveSource(d); } catch (Exception ex) { lost.Note(ex); }
                            if (!string.IsNullOrEmpty(src) && File.Exists(src))
                            {
                                srcOut = Path.GetFileName(src);
                                if (PutFile(cn, d.Id, "dwg", srcOut, src, lost)) nfiles++;
                            }
                        }
                        // The thumbnail always gets the fixed name thumb.png, and the photo keeps
                        // its own extension through Ext. PutFile returns false quietly for an
                        // empty or missing path, so an absent picture is not counted as a loss.
                        if (PutFile(cn, d.Id, "thumb", "thumb.png", d.ThumbPath, lost)) nfiles++;
                        if (PutFile(cn, d.Id, "photo", "photo" + Ext(d.PhotoPath), d.PhotoPath, lost)) nfiles++;

                        using (var cmd = cn.CreateCommand())
                        {
                            cmd.CommandText = @"INSERT OR REPLACE INTO blocks(id,category_id,name,source_name,
                                    description,tags,is_dynamic,units)
                                  VALUES($i,$c,$n,$s,$d,$t,$y,$u);";
                            cmd.Parameters.AddWithValue("$i", d.Id);
                            cmd.Parameters.AddWithValue("$c", d.CategoryId ?? "");
                            cmd.Parameters.AddWithValue("$n", d.Name ?? "");
                            cmd.Parameters.AddWithValue("$s", srcOut);
                            cmd.Parameters.AddWithValue("$d", d.Description ?? "");
                            cmd.Parameters.AddWithValue("$t", d.Tags ?? "");
                            cmd.Parameters.AddWithValue("$y", d.IsDynamic ? 1 : 0);
                            cmd.Parameters.AddWithValue("$u", d.Units ?? "");
                            cmd.ExecuteNonQuery();
                        }
                        // Unlike sizes and variants, this loop has no try, so an exception here
                        // ends the whole pack and rolls it back.
                        foreach (KeyValuePair<string, string> kv in Db.ItemProps(d.Id))
                        {
                            using (var cmd = cn.CreateCommand())
                            {
                                cmd.CommandText = @"INSERT OR REPLACE INTO
                                    block_props(block_id,key,value) VALUES($b,$k,$v);";
                                cmd.Parameters.AddWithValue("$b", d.Id);
                                cmd.Parameters.AddWithValue("$k", kv.Key ?? "");
                                cmd.Parameters.AddWithValue("$v", kv.Value ?? "");
                                cmd.ExecuteNonQuery();
                            }
                        }
                        // Each is caught on its own so that bad size or variant data on one block
                        // costs only that part, counted once in lost.
                        try { PutSizes(cn, d.Id, Db.GetBlockSizes(d.Id)); } catch (Exception ex0) { lost.Note(ex0); }
                        try { PutLightVariants(cn, d.Id, Db.GetLightVariants(d.Id)); } catch (Exception ex1) { lost.Note(ex1); }

                        // Walks from the block's category up through its parents, keeping every id
                        // on the way. Example: C has parent B, B has parent A, A has no parent,
                        // which keeps {C, B, A}; a second block in B stops at once because Add
                        // returns false for B. That same stop ends the walk on a cycle, and an id
                        // missing from cats is kept but ends the walk.
                        string cid = d.CategoryId;
                        while (!string.IsNullOrEmpty(cid) && keepCat.Add(cid))
                        {
                            Category c;
                            if (!cats.TryGetValue(cid, out c) || c == null) break;
                            cid = c.ParentId;
                        }
                        n++;
                    }
                    // Ids kept during the walk but absent from cats are skipped here, so only
                    // known categories are written.
                    foreach (string cid in keepCat)
                    {
                        Category c;
                        if (!cats.TryGetValue(cid, out c) || c == null) continue;
                        using (var cmd = cn.CreateCommand())
                        {
                            cmd.CommandText = @"INSERT OR REPLACE INTO
                                categories(id,parent_id,name,sort,insert_layer,code)
                                VALUES($i,$p,$n,$s,$l,$c);";
                            cmd.Parameters.AddWithValue("$i", c.Id);
                            cmd.Parameters.AddWithValue("$p", c.ParentId ?? "");
                            cmd.Parameters.AddWithValue("$n", c.Name ?? "");
                            cmd.Parameters.AddWithValue("$s", c.Sort);
                            cmd.Parameters.AddWithValue("$l", c.InsertLayer ?? "");
                            cmd.Parameters.AddWithValue("$c", c.Code ?? "");
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // A pattern is looked up in PatternCache first and then as name.pat in the
                    // hatches folder. A pattern found in neither place is left out without being
                    // counted as a loss.
                    foreach (string name in patterns)
                    {
                        string src = PatternCache.Find(name)
                                     ?? Path.Combine(HatchImporter.HatchesDir, name + ".pat");
                        if (!File.Exists(src)) continue;
                        try
                        {
                            using (var cmd = cn.CreateCommand())
                            {
                                cmd.CommandText = @"INSERT OR REPLACE INTO patterns(name,text) VALUES($n,$t);";
                                cmd.Parameters.AddWithValue("$n", name);
                                cmd.Parameters.AddWithValue("$t", File.ReadAllText(src));
                                cmd.ExecuteNonQuery();
                            }
                            npats++;
                        }
                        catch (Exception ex) { lost.Note(ex); }
                    }
                    // VACUUM runs after the commit because SQLite refuses it inside an open
                    // transaction. Its failure is ignored because the data is already committed.
                    tx.Commit();
                }
                try { Exec(cn, "VACUUM;"); } catch { }
            }
            lost.Say("ProjectLibrary.Pack — content missing from the sent .lsproj");
            // Example result: "3 item(s) · 5 file(s) · 2 pattern(s)", where files counts only the
            // rows PutFile actually wrote.
            return n + " item(s) · " + nfiles + " file(s) · " + npats + " pattern(s)";
        }

        /// <summary>
        /// Writes one key/value pair, replacing any earlier value for that key; null is stored as
        /// "".
        /// </summary>
        private static void Meta(SqliteConnection c, string k, string v)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = @"INSERT OR REPLACE INTO meta(key,value) VALUES($k,$v);";
                cmd.Parameters.AddWithValue("$k", k);
                cmd.Parameters.AddWithValue("$v", v ?? "");
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads the whole source into memory and stores it under the key (owner, kind, name),
        /// replacing an existing row with the same key. Returns true only when the row was written;
        /// a missing file gives false without touching lost.
        /// </summary>
        private static bool PutFile(SqliteConnection c, string owner, string kind, string name,
                                    string src, Losses lost = null)
        {
            if (string.IsNullOrEmpty(src) || !File.Exists(src)) return false;
            try
            {
                byte[] bytes = File.ReadAllBytes(src);
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = @"INSERT OR REPLACE INTO files(owner_id,kind,name,bytes)
                                        VALUES($o,$k,$n,$b);";
                    cmd.Parameters.AddWithValue("$o", owner);
                    cmd.Parameters.AddWithValue("$k", kind);
                    cmd.Parameters.AddWithValue("$n", name ?? "");
                    cmd.Parameters.AddWithValue("$b", bytes);
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception ex) { if (lost != null) lost.Note(ex); return false; }
        }

        /// <summary>
        /// The placeholders $pih, $pis, $ppc and $pcs are not bound in this method, so
        /// Db.AddPlantSizeParams has to supply them for the insert to run. Sizes with no Id are
        /// skipped. An exception leaves this loop, which drops the block's remaining sizes as one
        /// loss in Pack.
        /// </summary>
        private static void PutSizes(SqliteConnection c, string blockId, List<BlockSize> sizes)
        {
            if (sizes == null) return;
            foreach (BlockSize b in sizes)
            {
                if (b == null || string.IsNullOrEmpty(b.Id)) continue;
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = @"INSERT OR REPLACE INTO block_sizes(id,block_id,label,l,w,
                            thickness,unit,sort,code,seat_height,weight,cad_url,datasheet_url,
                            materials,finish,fixing,capacity,diameter,shape,shape_vals,seat_side,
                            install_height_m,install_spread_m,pot_size_cm,clear_stem_m,construction)
                        VALUES($i,$b,$lb,$l,$w,$t,$u,$s,$c,$sh,$wt,$cu,$du,$m,$f,$fx,$cp,$d,$shp,$shv,$sts,$pih,$pis,$ppc,$pcs,$cons);";
                    Db.AddPlantSizeParams(cmd, b);
                    cmd.Parameters.AddWithValue("$cons", b.Construction ?? "");
                    cmd.Parameters.AddWithValue("$shp", b.Shape ?? "");
                    cmd.Parameters.AddWithValue("$shv", b.ShapeVals ?? "");
                    cmd.Parameters.AddWithValue("$sts", b.SeatSide ?? "");
                    cmd.Parameters.AddWithValue("$i", b.Id);
                    cmd.Parameters.AddWithValue("$b", blockId);
                    cmd.Parameters.AddWithValue("$lb", b.Label ?? "");
                    cmd.Parameters.AddWithValue("$l", b.L ?? "");
                    cmd.Parameters.AddWithValue("$w", b.W ?? "");
                    cmd.Parameters.AddWithValue("$t", b.Thickness ?? "");
                    cmd.Parameters.AddWithValue("$u", b.Unit ?? "");
                    cmd.Parameters.AddWithValue("$s", b.Sort);
                    cmd.Parameters.AddWithValue("$c", b.Code ?? "");
                    cmd.Parameters.AddWithValue("$sh", b.SeatHeight ?? "");
                    cmd.Parameters.AddWithValue("$wt", b.Weight ?? "");
                    cmd.Parameters.AddWithValue("$cu", b.CadUrl ?? "");
                    cmd.Parameters.AddWithValue("$du", b.DatasheetUrl ?? "");
                    cmd.Parameters.AddWithValue("$m", b.Materials ?? "");
                    cmd.Parameters.AddWithValue("$f", b.Finish ?? "");
                    cmd.Parameters.AddWithValue("$fx", b.Fixing ?? "");
                    cmd.Parameters.AddWithValue("$cp", b.Capacity ?? "");
                    cmd.Parameters.AddWithValue("$d", b.Diameter ?? "");
                    cmd.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Text fields go in as "" when null, but the three millimetre sizes are stored as SQL NULL
        /// when they have no value, so a missing size stays different from a zero.
        /// </summary>
        private static void PutLightVariants(SqliteConnection c, string blockId, List<LightVariant> vars)
        {
            if (vars == null) return;
            foreach (LightVariant v in vars)
            {
                if (v == null || string.IsNullOrEmpty(v.Id)) continue;
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = @"INSERT OR REPLACE INTO light_variants(id,block_id,code,
                            label,wattage,lumen,cct,cri,beam,ip,ik,dims,materials,finish,
                            mounting,notes,cad_url,datasheet_url,ies_url,source_url,sort,
                            page_url,height_mm,width_mm,depth_mm)
                        VALUES($i,$b,$c,$lb,$wa,$lu,$cc,$cr,$be,$ip,$ik,$dm,$m,$f,$mo,$n,$cu,
                               $du,$ie,$su,$s,$pu,$h,$w,$d);";
                    cmd.Parameters.AddWithValue("$i",  v.Id);
                    cmd.Parameters.AddWithValue("$b",  blockId);
                    cmd.Parameters.AddWithValue("$c",  v.Code ?? "");
                    cmd.Parameters.AddWithValue("$lb", v.Label ?? "");
                    cmd.Parameters.AddWithValue("$wa", v.Wattage ?? "");
                    cmd.Parameters.AddWithValue("$lu", v.Lumen ?? "");
                    cmd.Parameters.AddWithValue("$cc", v.Cct ?? "");
                    cmd.Parameters.AddWithValue("$cr", v.Cri ?? "");
                    cmd.Parameters.AddWithValue("$be", v.Beam ?? "");
                    cmd.Parameters.AddWithValue("$ip", v.Ip ?? "");
                    cmd.Parameters.AddWithValue("$ik", v.Ik ?? "");
                    cmd.Parameters.AddWithValue("$dm", v.Dims ?? "");
                    cmd.Parameters.AddWithValue("$m",  v.Materials ?? "");
                    cmd.Parameters.AddWithValue("$f",  v.Finish ?? "");
                    cmd.Parameters.AddWithValue("$mo", v.Mounting ?? "");
                    cmd.Parameters.AddWithValue("$n",  v.Notes ?? "");
                    cmd.Parameters.AddWithValue("$cu", v.CadUrl ?? "");
                    cmd.Parameters.AddWithValue("$du", v.DatasheetUrl ?? "");
                    cmd.Parameters.AddWithValue("$ie", v.IesUrl ?? "");
                    cmd.Parameters.AddWithValue("$su", v.SourceUrl ?? "");
                    cmd.Parameters.AddWithValue("$s",  v.Sort);
                    cmd.Parameters.AddWithValue("$pu", v.PageUrl ?? "");
                    cmd.Parameters.AddWithValue("$h",  v.HeightMm.HasValue ? (object)v.HeightMm.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("$w",  v.WidthMm.HasValue  ? (object)v.WidthMm.Value  : DBNull.Value);
                    cmd.Parameters.AddWithValue("$d",  v.DepthMm.HasValue  ? (object)v.DepthMm.Value  : DBNull.Value);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns the extension with its dot, e.g. "p.PNG" gives ".PNG". It returns ".jpg" when
        /// the path has no extension, is null, or makes GetExtension throw.
        /// </summary>
        private static string Ext(string p)
        {
            try { string e = Path.GetExtension(p); return string.IsNullOrEmpty(e) ? ".jpg" : e; }
            catch { return ".jpg"; }
        }

        /// <summary>
        /// Close runs first, so a failure partway through leaves the cleared state rather than a
        /// mix of old and new data. Items, Cats and the Open* properties are set only after every
        /// read has finished.
        /// </summary>
        public static string Open(string path)
        {
            Close();
            List<BlockDef > items = new List<BlockDef >();
            List<Category> cats  = new List<Category>();
            string name = Path.GetFileNameWithoutExtension(path);
            string pid = "";
            // The cache folder is named from the file name, not from the project name read below.
            // Reopening the same file therefore writes into the same folder again and overwrites
            // its files.
            string dir = Path.Combine(CacheDir, Safe(name));
            Directory.CreateDirectory(dir);
            var lost = new Losses();

            using (var cn = OpenFile(path))
            {
                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = "SELECT value FROM meta WHERE key='project_name';";
                    object o = cmd.ExecuteScalar();
                    // ExecuteScalar gives null when the row is missing; a NULL or empty value also
                    // leaves the file name in place.
                    if (o != null && !string.IsNullOrEmpty(o as string)) name = (string)o;
                }
                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = "SELECT value FROM meta WHERE key='project_id';";
                    pid = (cmd.ExecuteScalar() as string) ?? "";
                }
                using (var cmd = cn.CreateCommand())
                {
                    // A NULL sort reads as 0, and NULL text columns read as "" through Str.
                    cmd.CommandText = "SELECT id,parent_id,name,sort,insert_layer,code FROM categories;";
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            cats.Add(new Category {
                                Id = Str(r, 0), ParentId = Str(r, 1), Name = Str(r, 2),
                                Sort = r.IsDBNull(3) ? 0 : r.GetInt32(3),
                                InsertLayer = Str(r, 4), Code = Str(r, 5) });
                }
                using (var cmd = cn.CreateCommand())
                {
                    // source_name is selected but not read; the block's DWG path is taken from the
                    // extracted file further down.
                    cmd.CommandText = @"SELECT id,category_id,name,source_name,description,
                                        tags,is_dynamic,units FROM blocks;";
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            items.Add(new BlockDef {
                                Id = Str(r, 0), CategoryId = Str(r, 1), Name = Str(r, 2),
                                Description = Str(r, 4), Tags = Str(r, 5),
                                IsDynamic = !r.IsDBNull(6) && r.GetInt32(6) != 0,
                                Units = Str(r, 7) });
                }
                foreach (BlockDef d in items)
                {
                    foreach (KeyValuePair<string, byte[]> f in Files(cn, d.Id))
                    {
                        // Example: id "b1" with kind "dwg" and name "Bench.dwg" gives the key
                        // "dwg_Bench.dwg" and the file "b1_dwg_Bench.dwg". When a write fails, the
                        // loss is counted and the block keeps no path for that file.
                        string outp = Path.Combine(dir, Safe(d.Id) + "_" + Safe(f.Key));
                        try { File.WriteAllBytes(outp, f.Value); }
                        catch (Exception ex) { lost.Note(ex); continue; }
                        // The key's kind prefix chooses the field; the DWG path is passed through
                        // Rel, while thumbnail and photo keep full paths.
                        if (f.Key.StartsWith("dwg", StringComparison.Ordinal))  d.SourceRelPath = Rel(outp);
                        else if (f.Key.StartsWith("thumb", StringComparison.Ordinal)) d.ThumbPath = outp;
                        else if (f.Key.StartsWith("photo", StringComparison.Ordinal)) d.PhotoPath  = outp;
                    }
                    using (var cmd = cn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT key,value FROM block_props WHERE block_id=$b;";
                        cmd.Parameters.AddWithValue("$b", d.Id);
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                                d.Attrs[Str(r, 0)] = Str(r, 1);
                    }
                }
                // Every pattern's text is kept in memory, even one whose name cannot be used as a
                // file name.
                var pats = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = "SELECT name,text FROM patterns;";
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            string pn = Str(r, 0);
                            pats[pn] = Str(r, 1);
                            if (pn.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) continue;
                            string dest = System.IO.Path.Combine(HatchImporter.HatchesDir, pn + ".pat");
                            try
                            {
                                // Names that AcadPatterns.IsAcad accepts are not written to disk.
                                // An existing .pat file is never overwritten, so a local edit of a
                                // pattern wins over the packed text.
                                if (AcadPatterns.IsAcad(pn)) continue;
                                System.IO.Directory.CreateDirectory(HatchImporter.HatchesDir);
                                if (!System.IO.File.Exists(dest)) System.IO.File.WriteAllText(dest, Str(r, 1));
                            }
                            catch (Exception ex) { lost.Note(ex); }
                        }
                }
                Patterns = pats;
            }
            lost.Say("ProjectLibrary.Open — content that did not unpack from the .lsproj");
            Items = items; Cats = cats; OpenPath = path; OpenName = name; OpenJobId = pid;
            return items.Count + " item(s) from " + name;
        }

        /// <summary>
        /// Resets only the in-memory state and properties; files already written to the cache or
        /// hatches folders stay where they are.
        /// </summary>
        public static void Close()
        {
            Items = new List<BlockDef >();
            Cats  = new List<Category>();
            Patterns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            OpenPath = null; OpenName = null; OpenJobId = null;
        }

        public static bool IsOpen { get { return !string.IsNullOrEmpty(OpenPath); } }

        /// <summary>
        /// Returns one entry per stored file, keyed by kind and name joined with "_", e.g. "thumb"
        /// and "thumb.png" give "thumb_thumb.png". Rows with NULL bytes are skipped.
        /// </summary>
        private static List<KeyValuePair<string, byte[]>> Files(SqliteConnection c, string owner)
        {
            var outp = new List<KeyValuePair<string, byte[]>>();
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT kind,name,bytes FROM files WHERE owner_id=$o;";
                cmd.Parameters.AddWithValue("$o", owner);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        if (r.IsDBNull(2)) continue;
                        byte[] b = (byte[])r.GetValue(2);
                        outp.Add(new KeyValuePair<string, byte[]>(Str(r, 0) + "_" + Str(r, 1), b));
                    }
            }
            return outp;
        }

        /// <summary>
        /// Example: with root "D:\Lib", "D:\Lib\cache\b1.dwg" becomes "cache/b1.dwg". A path
        /// outside the root, or any exception, including one from reading the root, returns the
        /// input unchanged.
        /// </summary>
        private static string Rel(string full)
        {
            try
            {
                string root = Db.LibraryRoot;
                if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    return full.Substring(root.Length).TrimStart('\\', '/').Replace('\\', '/');
            }
            catch { }
            return full;
        }

        /// <summary>
        /// Turns NULL into "" so callers never receive null from a column.
        /// </summary>
        private static string Str(SqliteDataReader r, int i) { return r.IsDBNull(i) ? "" : r.GetString(i); }

        /// <summary>
        /// Replaces each character that is invalid in a file name with '_' and trims the result,
        /// e.g. "A/B: C " gives "A_B_ C". Null or empty input gives "project".
        /// </summary>
        private static string Safe(string s)
        {
            if (string.IsNullOrEmpty(s)) return "project";
            var sb = new StringBuilder();
            foreach (char ch in s)
                sb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), ch) >= 0 ? '_' : ch);
            return sb.ToString().Trim();
        }
        /// <summary>
        /// Open and Close replace these objects rather than change them, so a caller holding an
        /// earlier reference keeps the old contents.
        /// </summary>
        public static List<BlockDef > Items = new List<BlockDef >();
        public static List<Category> Cats = new List<Category>();
        public static Dictionary<string, string> Patterns =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counts failures and keeps only the first exception. Say logs one note, and only when at
        /// least one failure was noted; the count covers any failure passed to Note, not only file
        /// failures.
        /// </summary>
        private sealed class Losses
        {
            public int Count;
            public Exception First;
            public void Note(Exception ex)
            {
                Count++;
                if (First == null) First = ex;
            }
            public void Say(string where)
            {
                if (Count > 0 && First != null)
                    Fault.Note(where + " — " + Count + " file(s) affected", First);
            }
        }
    }
}
