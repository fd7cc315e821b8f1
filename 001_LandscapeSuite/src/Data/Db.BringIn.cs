/*
 * Turns the differences between one block's rows in the open project and in another database file
 * into rows of plain words, and copies that file's pictures into a temporary folder so they can be
 * shown. NameTheDifferences reads each listed table for the block from both connections, reaching
 * the project's tables through the attached schema "proj". It pairs rows by the key columns
 * KeyColsOf finds, then words each differing column through ColWord, Pair, Resolve and NoId so
 * that an internal id is not shown. BringInPictures opens the other file read-only and fills
 * picture paths per BringRow through TheirPictureOf and TheirFileOf. CarriedOf gathers a block's
 * variant, code or size rows, and the last methods find a placed item in the library, copy it into
 * the project, and keep its name and id matches as project settings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using LandscapeSuite.Core;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        /// <summary>
        /// Gives the prefix put before a table's facts. An empty result marks the block's own
        /// tables, whose facts are named by column alone. Any other table drops a leading "job_"
        /// and goes through WordsOf, so "job_plant_specs" becomes the title-cased "plant specs".
        /// </summary>
        private static string TableWord(string t)
        {
            switch ((t ?? "").ToLowerInvariant())
            {
                case "job_blocks": return "";
                case "job_block_attrs": return "Attribute";
                case "job_block_photos": return "Photo";
                case "job_block_sizes": return "Size";
                case "job_light_variants": return "Article Code";
                case "job_block_hatches": return "Hatch";
                case "project_hatches": return "Hatch";
                case "project_items": return "";
                case "block_variants": return "Variant";
                case "variant_layers": return "Variant Layer";
                case "block_build_ups": return "Build-Up";
                default:
                    return WordsOf(t.StartsWith("job_", StringComparison.OrdinalIgnoreCase) ? t.Substring(4) : t);
            }
        }
        /// <summary>
        /// Gives a column's display name, matched without regard to case. Known columns get fixed
        /// words and units; any other goes through WordsOf, so "pot_colour" becomes the title-cased
        /// "pot colour".
        /// </summary>
        internal static string ColWord(string col)
        {
            switch ((col ?? "").ToLowerInvariant())
            {
                case "thumb_path": return "Picture";
                case "photo_path": return "Photo";
                case "source_path": return "Block Drawing";
                case "category_path": return "Shelf";
                case "category_id": return "Shelf";
                case "lib_symbol_id": return "Default Symbol";
                case "symbol_id": return "Symbol";
                case "is_dynamic": return "Dynamic";
                case "domain": return "Library";
                case "cct": return "CCT";
                case "cri": return "CRI";
                case "ip": return "IP";
                case "ik": return "IK";
                case "ies_url": return "IES Link";
                case "cad_url": return "CAD Link";
                case "datasheet_url": return "Datasheet Link";
                case "page_url": return "Page Link";
                case "source_url": return "Source Link";
                case "l": return "Length";
                case "w": return "Width";
                case "height_mm": return "Height (mm)";
                case "width_mm": return "Width (mm)";
                case "depth_mm": return "Depth (mm)";
                case "install_height_m": return "Install Height (m)";
                case "install_spread_m": return "Install Spread (m)";
                case "pot_size_cm": return "Pot Size (cm)";
                case "clear_stem_m": return "Clear Stem (m)";
                default: return WordsOf(col);
            }
        }
        private static string WordsOf(string s)
        {
            // Underscores become spaces and the ends are trimmed before TitleCase.Of sees the
            // text.
            return LandscapeSuite.Core.TitleCase.Of((s ?? "").Replace('_', ' ').Trim());
        }
        private static string VariantWords(string key)
        {
            if (string.IsNullOrEmpty(key)) return "the item";
            string size, cct, ip, ik;
            LandscapeSuite.Core.CountEngine.SplitVariantKey(key, out size, out cct, out ip, out ik);
            List<string> parts = new List<string>();
            foreach (string v in new[] { size, cct, ip, ik })
                if (!string.IsNullOrWhiteSpace(v)) parts.Add(v.Trim());
            return parts.Count > 0 ? string.Join(" · ", parts.ToArray()) : key.Replace('\u0001', ' ').Trim();
        }
        // The table's primary-key columns, in key order, with block_id and any project_id left out.
        private static List<string> KeyColsOf(SqliteConnection c, string schema, string table)
        {
            // Keyed by the pk position so the values come out in key order, whatever order the
            // columns were declared in.
            SortedList<int, string> order = new SortedList<int, string>();
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = "PRAGMA " + (string.IsNullOrEmpty(schema) ? "" : schema + ".") +
                    "table_info(" + Quote(table) + ");";
                using (SqliteDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        // Column 5 of table_info is the column's 1-based place in the primary key,
                        // or 0 when it is not part of it, and column 1 is its name. For PRIMARY
                        // KEY(block_id, slot), block_id has pk 1 and slot has pk 2, so only "slot"
                        // is kept.
                        int pk = Convert.ToInt32(r.GetValue(5), System.Globalization.CultureInfo.InvariantCulture);
                        string name = r.GetString(1);
                        if (pk > 0 && !string.Equals(name, "block_id", StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(name, "project_id", StringComparison.OrdinalIgnoreCase)) order[pk] = name;
                    }
            }
            // Empty when the table has no primary key, or when its key is only block_id and
            // project_id; NameTheDifferences then treats the table as one row per block.
            return new List<string>(order.Values);
        }
        private static string Txt(Dictionary<string, object> r, string col)
        {
            object v;
            // A missing row, a missing column and a NULL all read as "", so a NULL and an empty
            // string compare equal everywhere this is used.
            if (r == null || !r.TryGetValue(col, out v) || v == null) return "";
            return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }
        // What a row is to a person: its identifying columns, joined; an id is never shown.
        private static string RowLabel(Dictionary<string, object> r, List<string> keys)
        {
            List<string> parts = new List<string>(keys.Count);
            foreach (string k in keys)
            {
                string lc = k.ToLowerInvariant();
                // An "id" key is never shown. The first non-empty code, label, name or kind stands
                // in its place, and "(Unnamed)" when all four are empty.
                if (lc == "id")
                {
                    string name = null;
                    foreach (string n in new[] { "code", "label", "name", "kind" })
                    {
                        string v = Txt(r, n);
                        if (v.Length > 0) { name = v; break; }
                    }
                    parts.Add(name ?? "(Unnamed)");
                }
                else if (lc == "variant_key") parts.Add(VariantWords(Txt(r, k)));
                else if (lc == "path") parts.Add(Path.GetFileName(Txt(r, k).Replace('/', '\\')));
                else if (lc == "slot") parts.Add("Slot " + Txt(r, k));
                else parts.Add(Txt(r, k));
            }
            // Parts follow key order; keys ["slot"] on a row with slot 3 give "Slot 3", and a
            // "path" key gives only the file name.
            return string.Join(" · ", parts.ToArray());
        }
        /// <summary>
        /// An empty value shows as an em dash.
        /// </summary>
        private static string Shown(string v) { return string.IsNullOrEmpty(v) ? "—" : v; }
        // A value that is, alone, an internal id becomes words; one met in the middle of a sentence is
        // replaced there by an ellipsis.
        internal static string NoId(string v, string whole)
        {
            // IdLike is matched against the trimmed value. A match covering all of it returns the
            // fallback text "whole". A partial match has each match in the untrimmed value
            // replaced by an ellipsis. No match returns v unchanged.
            if (string.IsNullOrEmpty(v)) return v;
            string t = v.Trim();
            Match m = IdLike.Match(t);
            if (!m.Success) return v;
            if (m.Index == 0 && m.Length == t.Length) return whole;
            return IdLike.Replace(v, "…");
        }
        internal static void NoIdsIn(List<string[]> facts)
        {
            // Rewrites the arrays in place and skips null or empty ones. A two-entry fact is a
            // label and one value; a longer one is a label followed by our value and then theirs,
            // each with its own fallback.
            if (facts == null) return;
            foreach (string[] f in facts)
            {
                if (f == null || f.Length == 0) continue;
                f[0] = NoId(f[0], "Its Id");
                if (f.Length == 2) f[1] = NoId(f[1], "one of theirs");
                else { if (f.Length > 1) f[1] = NoId(f[1], OursOne); if (f.Length > 2) f[2] = NoId(f[2], TheirsOne); }
            }
        }
        /// <summary>
        /// Expects a lower-cased name; "id" itself and any name ending "_id" count as id columns.
        /// </summary>
        private static bool IsIdCol(string lc) { return lc == "id" || lc.EndsWith("_id", StringComparison.Ordinal); }
        private static bool Resolvable(string lc)
        {
            // Names ending in symbol_id or hatch_id, so lib_symbol_id too, plus four exact names
            // are the ids Resolve can turn into words.
            return lc.EndsWith("symbol_id", StringComparison.Ordinal) || lc.EndsWith("hatch_id", StringComparison.Ordinal) ||
                   lc == "category_id" || lc == "build_up_id" || lc == "material_id" || lc == "variant_id";
        }
        private static string NameIn(SqliteConnection c, string qual, string id)
        {
            try
            {
                // The table name is joined into the SQL as given, so the caller passes it already
                // qualified; the id is bound as $k. A failed query, such as one on a missing
                // table, gives null, and so does a blank name.
                string v = ScalarTextParam(c, "SELECT name FROM " + qual + " WHERE id=$k;", "$k", id);
                return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
            }
            catch { return null; }
        }
        // The name an id stands for: its own file's table first, else the library's.
        private static string Resolve(string lc, Dictionary<string, object> row, string v,
                                      SqliteConnection c, string schema, SqliteConnection lib)
        {
            // A non-empty schema becomes a "schema." prefix on the table names below.
            string s = string.IsNullOrEmpty(schema) ? "" : schema + ".";
            if (lc.EndsWith("symbol_id", StringComparison.Ordinal) || lc.EndsWith("hatch_id", StringComparison.Ordinal))
            {
                // Symbols and hatches are both looked up in the file's job_symbols first, then in
                // the library through GetCategorySymbol; a failed library lookup counts as no
                // name.
                string nm = NameIn(c, s + "job_symbols", v);
                if (nm != null) return nm;
                try
                {
                    CategorySymbol cs = GetCategorySymbol(v);
                    if (cs != null && !string.IsNullOrWhiteSpace(cs.Name)) return cs.Name.Trim();
                }
                catch { }
                return null;
            }
            if (lc == "category_id")
            {
                // The row's own category_path is preferred over looking the id up. Either way " /
                // " is shown as " ▸ ".
                string path = Txt(row, "category_path");
                if (path.Length > 0) return path.Replace(" / ", " ▸ ");
                try
                {
                    List<Category> cats = GetCategoriesFlat();
                    string p = CategoryPathOf(v, cats);
                    if (!string.IsNullOrEmpty(p)) return p.Replace(" / ", " ▸ ");
                }
                catch { }
                return null;
            }
            // The given connection's table is tried first, then the library connection's main
            // table. Pair passes the project connection as the library for both sides.
            if (lc == "build_up_id") return NameIn(c, s + "build_ups", v) ?? NameIn(lib, "main.build_ups", v);
            if (lc == "material_id") return NameIn(c, s + "build_up_materials", v) ?? NameIn(lib, "main.build_up_materials", v);
            if (lc == "variant_id")
            {
                // A variant id is named from the same row's variant_key rather than looked up;
                // without a key it stays unresolved.
                string key = Txt(row, "variant_key");
                return key.Length > 0 ? VariantWords(key) : null;
            }
            return null;
        }
        // One detail, both sides turned to words. A missing column or a NULL on either side reads "—";
        // pictures and drawings are only named, and an id is resolved to the name it stands for.
        private static string[] Pair(string col, Dictionary<string, object> a, Dictionary<string, object> b,
                                     SqliteConnection mine, SqliteConnection theirs)
        {
            string va = Txt(a, col), vb = Txt(b, col);
            string lc = (col ?? "").ToLowerInvariant();
            // Picture and drawing paths are never shown; each side says only whether it has one.
            if (lc == "thumb_path" || lc == "photo_path")
                return new[] { va.Length == 0 ? "—" : "this project's picture", vb.Length == 0 ? "—" : "a different picture" };
            if (lc == "source_path")
                return new[] { va.Length == 0 ? "—" : "this project's drawing", vb.Length == 0 ? "—" : "a different drawing" };
            if (IsIdCol(lc))
            {
                // Ids that cannot be named show only the generic OursOne and TheirsOne words, or a
                // dash when that side is empty.
                if (!Resolvable(lc)) return new[] { va.Length == 0 ? "—" : OursOne, vb.Length == 0 ? "—" : TheirsOne };
                // Our id is resolved in the attached "proj" schema. Theirs is resolved in the
                // other file's main schema, with the project connection standing in as the library
                // for both. An id that resolves to nothing reads "(not in this project)" or "(not
                // in theirs)".
                string ra = va.Length == 0 ? null : (Resolve(lc, a, va, mine, "proj", mine) ?? "(not in this project)");
                string rb = vb.Length == 0 ? null : (Resolve(lc, b, vb, theirs, null, mine) ?? "(not in theirs)");
                string decA = ra == null ? "—" : ra, decB = rb == null ? "—" : rb;
                // Two different ids can resolve to the same words, for example two hatches both
                // named "Stone". Then the generic words are shown so the fact still reads as two
                // different items.
                if (decA == decB) return new[] { OursOne, TheirsOne };
                // NoId is applied again in case a resolved name itself looks like an id.
                return new[] { NoId(decA, OursOne), NoId(decB, TheirsOne) };
            }
            // Any other column shows its text, with a dash for empty and NoId hiding an id-like
            // value.
            return new[] { NoId(Shown(va), OursOne), NoId(Shown(vb), TheirsOne) };
        }
        /// <summary>
        /// For block "id", adds a fact to row.Facts for each difference in the listed tables. Each
        /// fact is a label, our side and their side.
        /// </summary>
        private static void NameTheDifferences(BringRow row, SqliteConnection mine, SqliteConnection theirs, string id, List<string> tables)
        {
            foreach (string t in tables)
            {
                // A block's properties are not compared here.
                if (string.Equals(t, "job_block_props", StringComparison.OrdinalIgnoreCase)) continue;
                // Our rows come from the attached project schema and theirs from the other file's
                // main schema, both filtered on block_id.
                List<Dictionary<string, object>> mineRows = RowsWhere(mine, "proj." + Quote(t), "block_id", id);
                List<Dictionary<string, object>> theirRows = RowsWhere(theirs, Quote(t), "block_id", id);
                // Tables whose TableSignature agrees on both sides are passed over without reading
                // their columns.
                if (TableSignature(mineRows) == TableSignature(theirRows)) continue;
                // The key columns are read from the other file's table.
                List<string> keys = KeyColsOf(theirs, null, t);
                string tw = TableWord(t);
                if (keys.Count == 0)
                {
                    // No key of its own: one row per block, compared column by column.
                    Dictionary<string, object> fm = mineRows.Count > 0 ? mineRows[0] : null;
                    Dictionary<string, object> ft = theirRows.Count > 0 ? theirRows[0] : null;
                    // When only one side has the row, a single fact says who has it. The label
                    // falls back to "Symbol" for project_items and "The Item" for job_blocks.
                    if (fm == null || ft == null) { row.Facts.Add(new[] { tw.Length > 0 ? tw : (string.Equals(t, "project_items", StringComparison.OrdinalIgnoreCase) ? "Symbol" : "The Item"), fm == null ? "—" : "this project has it", ft == null ? "—" : "theirs has it" }); continue; }
                    // Uses the union of both rows' column names, compared without case and sorted,
                    // so a column present on one side only is still compared, against "".
                    SortedSet<string> cols = new SortedSet<string>(fm.Keys, StringComparer.OrdinalIgnoreCase);
                    foreach (string k in ft.Keys) cols.Add(k);
                    foreach (string col in cols)
                    {
                        // Columns that SignatureSkips names, and block_id, are never reported.
                        if (SignatureSkips(col) || string.Equals(col, "block_id", StringComparison.OrdinalIgnoreCase)) continue;
                        // The block's own name is not reported as a difference.
                        if (string.Equals(t, "job_blocks", StringComparison.OrdinalIgnoreCase) && string.Equals(col, "name", StringComparison.OrdinalIgnoreCase)) continue;
                        string va = Txt(fm, col), vb = Txt(ft, col);
                        // Values are compared as invariant text, so a NULL and an empty string
                        // count as equal.
                        if (va == vb) continue;
                        if (ShelfIdBesidePath(col, cols)) continue;
                        string[] pair = Pair(col, fm, ft, mine, theirs);
                        // For job_blocks the label is the column word alone; for other keyless
                        // tables it is the table word, " · ", then the column word.
                        row.Facts.Add(new[] { tw.Length == 0 ? ColWord(col) : tw + " · " + ColWord(col), pair[0], pair[1] });
                    }
                }
                else
                {
                    // Keyed rows are paired by their key columns and named in words, an Id never shown.
                    Dictionary<string, Dictionary<string, object>> mp = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
                    Dictionary<string, Dictionary<string, object>> tp = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
                    Func<Dictionary<string, object>, string> keyOf = delegate(Dictionary<string, object> r)
                    {
                        StringBuilder sb = new StringBuilder();
                        foreach (string k in keys) sb.Append(Txt(r, k)).Append('\u0001');
                        return sb.ToString();
                    };
                    foreach (Dictionary<string, object> r in mineRows) mp[keyOf(r)] = r;
                    foreach (Dictionary<string, object> r in theirRows) tp[keyOf(r)] = r;
                    // The union of keys is sorted ordinally, so facts come out in the same order
                    // whichever side a row is on.
                    List<string> all = new List<string>(mp.Keys);
                    foreach (string k in tp.Keys) if (!mp.ContainsKey(k)) all.Add(k);
                    all.Sort(StringComparer.Ordinal);
                    foreach (string k in all)
                    {
                        Dictionary<string, object> fm; mp.TryGetValue(k, out fm);
                        Dictionary<string, object> ft; tp.TryGetValue(k, out ft);
                        // The label is built from their row when it exists, else ours.
                        string label = tw + " " + RowLabel(ft ?? fm, keys);
                        if (fm == null) { row.Facts.Add(new[] { label, "—", "theirs has it" }); continue; }
                        if (ft == null) { row.Facts.Add(new[] { label, "this project has it", "—" }); continue; }
                        SortedSet<string> cols = new SortedSet<string>(fm.Keys, StringComparer.OrdinalIgnoreCase);
                        foreach (string col in ft.Keys) cols.Add(col);
                        foreach (string col in cols)
                        {
                            // Key columns are skipped because paired rows agree on them by
                            // construction.
                            if (SignatureSkips(col) || string.Equals(col, "block_id", StringComparison.OrdinalIgnoreCase) ||
                                keys.Contains(col)) continue;
                            string va = Txt(fm, col), vb = Txt(ft, col);
                            if (va == vb) continue;
                            string[] pair = Pair(col, fm, ft, mine, theirs);
                            row.Facts.Add(new[] { label + " · " + ColWord(col), pair[0], pair[1] });
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Copies each block's own picture, and the symbol pictures of its codes, out of the other file
        /// into a scratch folder, and records the file each should be shown from. Nothing else of the
        /// other file is brought across.
        /// </summary>
        public static void BringInPictures(string otherFile, IList<BringRow> rows)
        {
            // Does nothing without rows or a file name.
            if (rows == null || rows.Count == 0 || string.IsNullOrEmpty(otherFile)) return;
            string cache;
            try
            {
                // FNV-1a over "fullpath|ticks": a file written since gets a fresh scratch folder.
                string full = Path.GetFullPath(otherFile);
                // The last-write time goes into the hash. The path is lower-cased first, so the
                // same file named with different casing maps to one folder.
                string stamp = File.GetLastWriteTimeUtc(full).Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
                uint h = 2166136261;
                foreach (char ch in (full.ToLowerInvariant() + "|" + stamp)) { h ^= ch; h *= 16777619; }
                // The folder is the hash as eight hex digits under the temp path's
                // LandscapeSuite\BringIn; an unchanged file keeps the same folder, so earlier
                // copies are reused.
                cache = Path.Combine(Path.GetTempPath(), "LandscapeSuite", "BringIn", h.ToString("x8"));
            }
            catch (Exception ex) { Fault.Note("Db.BringInPictures — no scratch folder; their pictures are not shown", ex); return; }
            // Opened read-only with pooling off, so the other file is not held open once this
            // block ends. An Open failure is not caught here and reaches the caller.
            using (SqliteConnection theirs = new SqliteConnection("Data Source=" + otherFile + ";Mode=ReadOnly;Default Timeout=5;Pooling=False"))
            {
                theirs.Open();
                // The other file's table names, matched without case, decide which optional tables
                // are queried.
                HashSet<string> have = new HashSet<string>(TablesOf(theirs, null), StringComparer.OrdinalIgnoreCase);
                foreach (BringRow row in rows)
                {
                    if (row == null || string.IsNullOrEmpty(row.Id)) continue;
                    // A failure for one row is noted, and the remaining rows and codes still get
                    // their pictures.
                    try { row.TheirPicture = TheirPictureOf(theirs, have, otherFile, cache, row.Id); }
                    catch (Exception ex) { Fault.Note("Db.BringInPictures — " + row.Name + "'s picture was not read", ex); }
                    // The mark a code row is drawn with: that row's symbol, then that symbol's picture.
                    foreach (Carried k in row.TheirsCarry)
                    {
                        // Only carried rows of kind "code" get a picture, taken from their
                        // symbol_id's thumbnail.
                        if (k == null || k.Kind != "code") continue;
                        string sid; k.F.TryGetValue("symbol_id", out sid);
                        if (string.IsNullOrEmpty(sid)) continue;
                        try { k.Picture = TheirFileOf(theirs, have, otherFile, cache, new List<string> { TheirSymbolThumb(theirs, have, sid) }); }
                        catch (Exception ex) { Fault.Note("Db.BringInPictures — a code's mark of " + row.Name + " was not read", ex); }
                    }
                }
            }
        }
        // The thumbnail path of a symbol of the other file: from that file's own job_symbols table, else
        // from the library's symbol of that id.
        private static string TheirSymbolThumb(SqliteConnection theirs, HashSet<string> have, string sym)
        {
            // Only the first job_symbols row with that id is used. An empty or missing thumb falls
            // back to the library. The result is null or empty when neither has one.
            string got = null;
            if (have.Contains("job_symbols"))
                foreach (Dictionary<string, object> r in RowsWhere(theirs, "job_symbols", "id", sym)) { got = Txt(r, "thumb_path"); break; }
            if (string.IsNullOrEmpty(got))
                try { CategorySymbol cx = GetCategorySymbol(sym); if (cx != null) got = cx.ThumbPath; }
                catch { }
            return got;
        }
        // The file a block's picture can be read from in the other file: its symbol's thumbnail, then its
        // own thumb and photo, then its photos in their sort order; the first that can be found wins.
        private static string TheirPictureOf(SqliteConnection theirs, HashSet<string> have, string otherFile, string cache, string id)
        {
            // The block's row is read from job_blocks without checking the table is present; a
            // failure here goes to BringInPictures' handler.
            List<Dictionary<string, object>> bl = RowsWhere(theirs, "job_blocks", "block_id", id);
            Dictionary<string, object> block = bl.Count > 0 ? bl[0] : null;
            List<string> order = new List<string>();
            string symbol = null;
            // The first project_items row carrying a symbol wins; failing that, the block's
            // lib_symbol_id is used.
            if (have.Contains("project_items"))
                foreach (Dictionary<string, object> r in RowsWhere(theirs, "project_items", "block_id", id))
                { string sy = Txt(r, "symbol_id"); if (sy.Length > 0) { symbol = sy; break; } }
            if (symbol == null && block != null)
            { string ls = Txt(block, "lib_symbol_id"); if (ls.Length > 0) symbol = ls; }
            if (symbol != null)
            {
                string st = TheirSymbolThumb(theirs, have, symbol);
                if (!string.IsNullOrEmpty(st)) order.Add(st);
            }
            // Empty thumb or photo paths may be added here; TheirFileOf skips empty candidates.
            if (block != null) { order.Add(Txt(block, "thumb_path")); order.Add(Txt(block, "photo_path")); }
            if (have.Contains("job_block_photos"))
            {
                List<Dictionary<string, object>> ph = RowsWhere(theirs, "job_block_photos", "block_id", id);
                // Sort values are left-padded with zeros to six characters and compared as text,
                // so "2" ("000002") comes before "10" ("000010").
                ph.Sort(delegate(Dictionary<string, object> x, Dictionary<string, object> y)
                { return string.CompareOrdinal(Txt(x, "sort").PadLeft(6, '0'), Txt(y, "sort").PadLeft(6, '0')); });
                foreach (Dictionary<string, object> r in ph) order.Add(Txt(r, "path"));
            }
            return TheirFileOf(theirs, have, otherFile, cache, order);
        }
        // The first stored path whose file can be found: an items path is read from the other file's
        // job_files into the scratch folder, any other is resolved here; null when none is found.
        private static string TheirFileOf(SqliteConnection theirs, HashSet<string> have, string otherFile, string cache, List<string> stored)
        {
            // Candidates are tried in order, and the first that yields a file is returned.
            foreach (string src in stored)
                if (!string.IsNullOrEmpty(src))
                {
                    if (IsItemsPath(src))
                    {
                        byte[] bs = TheirFileBytes(theirs, have, otherFile, src);
                        // A path with no stored bytes, or with empty ones, moves on to the next
                        // candidate.
                        if (bs == null || bs.Length == 0) continue;
                        string root = Path.GetFullPath(cache).TrimEnd('\\') + "\\";
                        // Forward slashes become backslashes, and GetFullPath folds any ".."
                        // segments before the check below.
                        string dest = Path.GetFullPath(Path.Combine(root, src.Replace('/', '\\')));
                        // Keeps every written file inside the scratch folder. A stored path whose
                        // ".." segments climb above it resolves outside root and is passed over.
                        if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                        // An existing copy is reused without rewriting. The folder name already
                        // changes when the other file is written, so the copy matches that
                        // version.
                        if (!File.Exists(dest)) { Directory.CreateDirectory(Path.GetDirectoryName(dest)); File.WriteAllBytes(dest, bs); }
                        return dest;
                    }
                    else
                    {
                        // Paths that are not items paths go through ResolvePicture, and only a
                        // file that exists is returned.
                        string abs = ResolvePicture(src);
                        if (!string.IsNullOrEmpty(abs) && File.Exists(abs)) return abs;
                    }
                }
            return null;
        }

        // ════════════════════════════════════════════════════════════════════
        //  What a block carries of its own: hardscape variants, lighting
        //  article codes, or sizes for everything else.
        // ════════════════════════════════════════════════════════════════════

        internal static string CarryKindOf(string root)
        {
            // "hard" gives variants and "light" gives article codes; every other domain, including
            // an unknown one, gives sizes.
            string domain = LandscapeSuite.Core.Domain.FromRoot(root);
            if (domain == "hard") return "variant";
            if (domain == "light") return "code";
            return "size";
        }
        // A block's carried rows of one kind, each row's columns as text; variants are kept once per key
        // and sorted by it, the others by their sort value and then in the order read.
        internal static List<Carried> CarriedOf(SqliteConnection c, string schema, string id, string kind)
        {
            List<Carried> list = new List<Carried>();
            string s = string.IsNullOrEmpty(schema) ? "" : schema + ".";
            // Any kind other than "variant" or "code" reads job_block_sizes.
            string table = kind == "variant" ? "block_variants" : kind == "code" ? "job_light_variants" : "job_block_sizes";
            List<Dictionary<string, object>> rows;
            // A failed query, for example on a table the file lacks, gives an empty list.
            try { rows = RowsWhere(c, s + Quote(table), "block_id", id); }
            catch { return list; }
            HashSet<string> seenKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (Dictionary<string, object> r in rows)
            {
                Carried k = new Carried { Kind = kind };
                foreach (KeyValuePair<string, object> f in r)
                {
                    if (SignatureSkips(f.Key) || string.Equals(f.Key, "block_id", StringComparison.OrdinalIgnoreCase)) continue;
                    // NULL becomes "", and every other value is invariant text.
                    k.F[f.Key] = f.Value == null ? "" : Convert.ToString(f.Value, CultureInfo.InvariantCulture);
                }
                if (kind == "variant")
                {
                    string vk = Txt(r, "variant_key");
                    string vid = Txt(r, "variant_id");
                    // The Key prefers the variant_id ("v:" plus the id) and falls back to the
                    // variant_key ("k:" plus the key).
                    k.Key = vid.Length > 0 ? "v:" + vid : "k:" + vk;
                    // Duplicates are found by variant_key, not by the Key above: the first row
                    // read for a key is kept and later ones are dropped.
                    if (!seenKeys.Add(vk)) continue;
                }
                else k.Key = Txt(r, "id");
                list.Add(k);
            }
            Func<Carried, string> sortOf = delegate(Carried x)
            {
                string v; x.F.TryGetValue("sort", out v);
                double d;
                // The sort value is parsed as a number and written as "000000.###", so 2 gives
                // "000002", 2.5 gives "000002.5" and 10 gives "000010". A missing or unparsable
                // value gives "999999" and goes last.
                return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d)
                    ? d.ToString("000000.###", CultureInfo.InvariantCulture) : "999999";
            };
            if (kind == "variant")
                list.Sort(delegate(Carried p, Carried q) { return string.CompareOrdinal(Txt(p, "variant_key"), Txt(q, "variant_key")); });
            else
                list = list.OrderBy(x => sortOf(x), StringComparer.Ordinal).ToList();
            return list;
        }
        private static string Txt(Carried c, string k)
        {
            string v;
            // A missing field and a null value both read as "".
            return c.F.TryGetValue(k, out v) ? v ?? "" : "";
        }
        // A stored file's bytes from the other file's job_files table; null when it has none.
        private static byte[] TheirFileBytes(SqliteConnection theirs, HashSet<string> have, string otherFile, string logical)
        {
            // The logical path is looked up in backslash form, compared without case, and only the
            // first match is taken.
            string path = logical.Replace('/', '\\');
            if (have.Contains("job_files"))
                using (SqliteCommand cmd = theirs.CreateCommand())
                {
                    cmd.CommandText = "SELECT data FROM job_files WHERE path=$p COLLATE NOCASE LIMIT 1;";
                    cmd.Parameters.AddWithValue("$p", path);
                    // No row, or a data value that is not a blob, gives null.
                    byte[] bytes = cmd.ExecuteScalar() as byte[];
                    if (bytes != null) return bytes;
                }
            return null;
        }

        // The library's item for a placed one: by its id, else by its name.
        public static BlockDef PlacedItemInLibrary(string stampId, string name)
        {
            try
            {
                // An empty stamp id skips the id lookup. Otherwise the library item of that id is
                // tried before any name lookup.
                BlockDef b = string.IsNullOrEmpty(stampId) ? null : LibraryItem(stampId);
                if (b != null) return b;
                string nm = (name ?? "").Trim();
                if (nm.Length == 0) return null;
                // The first library block whose trimmed name matches, ignoring case, is returned.
                // A failure anywhere is noted and gives null.
                foreach (BlockDef d in GetAllBlocks())
                    if (d != null && string.Equals((d.Name ?? "").Trim(), nm, StringComparison.OrdinalIgnoreCase)) return d;
            }
            catch (Exception ex) { Fault.Note("Db.PlacedItemInLibrary — the library was not read", ex); }
            return null;
        }
        // Brings the library's item for a placed one into the open project and, when its id differs from
        // the placed one's, records the match so the project finds it again. Given back is the project's
        // copy of the item; null, with a reason, when there is none.
        public static BlockDef BringPlacedIntoProject(string stampId, string name, out string why)
        {
            why = null;
            // An empty ScopeId means no project is open.
            if (ScopeId().Length == 0) { why = "no project is open"; return null; }
            BlockDef found = PlacedItemInLibrary(stampId, name);
            if (found == null) { why = "the library has no " + (string.IsNullOrEmpty(name) ? "item of that id" : name.Trim()) + " either"; return null; }
            // The library item is added to the project under the library's own id.
            AddJobItem(found.Id);
            // A match is recorded only when the item was found under a different id, or by name
            // alone.
            if (!string.Equals(found.Id, stampId ?? "", StringComparison.OrdinalIgnoreCase))
                RecordNameMatch(stampId, name, found.Id);
            // The project's copy is read back after the add; null there is reported through why.
            BlockDef copy = BlockJobFirst(found.Id);
            if (copy == null) why = "its copy was not taken from the library";
            return copy;
        }
        // The project's setting keys for a match: by the placed item's name and by its id.
        private static string MatchNameKey(string name) { return MatchNamePrefix + (name ?? "").Trim().ToLowerInvariant(); }
        /// <summary>
        /// Names and ids are trimmed and lower-cased, so " Bench " and "bench" share one setting.
        /// </summary>
        private static string MatchIdKey(string id) { return MatchIdPrefix + (id ?? "").Trim().ToLowerInvariant(); }
        /// <summary>Remembers, for this project, that the item <paramref name="itemId"/> stands for a placed
        /// one called <paramref name="name"/> and, when it differs, for the placed one's id.</summary>
        public static void RecordNameMatch(string stampId, string name, string itemId)
        {
            // Nothing is recorded without an item id or an open project, and a failed write is
            // only noted.
            if (string.IsNullOrEmpty(itemId) || ScopeId().Length == 0) return;
            try
            {
                // Each value is the item id, a tab, then the trimmed name or id; ItemOfMatch takes
                // back the part before the tab.
                if (!string.IsNullOrWhiteSpace(name)) SetSetting(MatchNameKey(name), itemId + "\t" + name.Trim());
                if (!string.IsNullOrWhiteSpace(stampId) && !string.Equals(stampId, itemId, StringComparison.OrdinalIgnoreCase))
                    SetSetting(MatchIdKey(stampId), itemId + "\t" + stampId.Trim());
            }
            catch (Exception ex) { Fault.Note("Db.RecordNameMatch — the project's match was not written", ex); }
        }
        /// <summary>The project's item for a placed one whose own is not in this project: the Id recorded
        /// against that exact id if there is one, else the name — never guessed.</summary>
        public static string ProjectMatchFor(string stampId, string name)
        {
            // The id's match is read first; the name's is tried only when the id has none.
            if (string.IsNullOrEmpty(stampId) && string.IsNullOrWhiteSpace(name)) return null;
            string scope = ScopeId();
            if (scope.Length == 0) return null;
            try
            {
                string v = null;
                // The project's settings map is read under SettingsLock; the item id is cut out
                // after the lock is released.
                lock (SettingsLock)
                {
                    Dictionary<string, string> m = ProjSet(scope);
                    if (m == null) return null;
                    if (!string.IsNullOrEmpty(stampId)) m.TryGetValue(MatchIdKey(stampId), out v);
                    if (string.IsNullOrEmpty(v) && !string.IsNullOrWhiteSpace(name)) m.TryGetValue(MatchNameKey(name), out v);
                }
                if (!string.IsNullOrEmpty(v)) return ItemOfMatch(v);
            }
            catch { }
            return null;
        }
        /// <summary>
        /// A value without a tab is taken whole as the item id.
        /// </summary>
        private static string ItemOfMatch(string v) { int t = v.IndexOf('\t'); return t < 0 ? v : v.Substring(0, t); }
    }
}
