/*
 * Imports hardscape material cards from a tab-separated file into the library under a root
 * category named Hardscape, and attaches photos to existing cards from a manifest. Run builds two
 * lookups first: the root's direct subcategories keyed by normalized name, and every existing card
 * keyed by category id plus normalized name. It then walks each data row, mapping the family to a
 * subcategory or adding one, skipping cards already present, and storing properties, sizes and a
 * copied photo. Preview is Run in dry-run mode, which only counts. Photos matches manifest rows to
 * cards by name, and Describe turns either Result into a summary text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>МАТЕРИАЛИ — импорт в каталога.
    ///
    ///   Чете TSV и добавя картите на Хардскейп.
    ///   НЕ създава допълнителен корен: семейството се картографира в
    ///   съществуващо място в дървото (Quartzites → Quartzite), а неразпознатите
    ///   стават нова подкатегория под Hardscape.
    ///
    ///   Идемпотентно: карта, която вече съществува (същият родител, същото име след
    ///   нормализиране), НЕ се пипа. Така импортът е безопасен да се пусне два пъти.</summary>
    public static class CatalogImport
    {
        /// <summary>Име на семейство → името, под което каталогът го държи. Липсващите
        /// остават, както са дошли.</summary>
        static readonly string[,] FamilyMap =
        {
            { "Quartzites",   "Quartzite" },
            { "Concrete Tiles","Concrete Paving Tiles" },
            { "Bio-Wood",     "Wood Decking" },
            { "Mexican Beach Pebbles.", "Gravels & Pebbles" },
            { "River Rocks, Gravels & Pebbles", "Gravels & Pebbles" },
            { "Lavastone",    "Basalt" },
        };

        static string MapFamily(string fam)
        {
            // A null family becomes empty, so Run rejects the row as Bad. Trimming lets "
            // Quartzites " still match a table entry.
            string f = (fam ?? "").Trim();
            // Scans the rows of the two-column table, comparing without regard to case. A family
            // with no entry comes back trimmed but otherwise unchanged, and Run treats it as a
            // possible new subcategory.
            for (int i = 0; i < FamilyMap.GetLength(0); i++)
                if (string.Equals(f, FamilyMap[i, 0], StringComparison.OrdinalIgnoreCase))
                    return FamilyMap[i, 1];
            return f;
        }

        /// <summary>Нормален ключ на име — за «има ли вече такава карта».</summary>
        static string Key(string s)
        {
            // Makes plural and singular names, and "&" versus "and", compare equal. For example,
            // "Gravels & Pebbles" becomes "gravels  and  pebbles", then "gravelsandpebbles", then
            // "gravelsandpebble". "Quartzites" and "Quartzite" both end as "quartzite". Only one
            // trailing s is removed, and only from keys longer than three characters.
            string t = (s ?? "").ToLowerInvariant().Replace("&", " and ");
            var sb = new StringBuilder();
            foreach (char c in t) if (char.IsLetterOrDigit(c)) sb.Append(c);
            string k = sb.ToString();
            if (k.Length > 3 && k.EndsWith("s")) k = k.Substring(0, k.Length - 1);
            return k;
        }

        /// <summary>
        /// Counters shared by Run and Photos. In Photos, Created counts photos attached rather than
        /// cards made. NewCats lists each new family name once, and Notes holds per-row messages
        /// for Describe.
        /// </summary>
        public class Result
        {
            public int Lines, Created, Skipped, CatsCreated, PhotosCopied, SizeRows, Bad;
            public readonly List<string> Notes = new List<string>(), NewCats = new List<string>();
        }

        public static Result Preview(string tsvPath) => Run(tsvPath, dryRun: true);

        public static Result Run(string tsvPath, bool dryRun)
        {
            var r = new Result();
            // A missing path returns a result whose only content is the note; every counter stays
            // zero.
            if (string.IsNullOrEmpty(tsvPath) || !File.Exists(tsvPath)) { r.Notes.Add("no such file: " + tsvPath); return r; }

            // Коренът е „Hardscape“ — категория без родител, търсена по име без оглед
            // на главни и малки букви.
            List<Category> all = Db.Library.Categories();
            // Only a parentless category can be the root, and the first match found wins.
            Category root = null;
            foreach (var c in all)
                if (c != null && c.ParentId == null && string.Equals(c.Name, "Hardscape", StringComparison.OrdinalIgnoreCase)) { root = c; break; }
            if (root == null) { r.Notes.Add("no Hardscape root category — nothing was imported."); return r; }

            // When two subcategories normalize to the same key, the first one seen is kept. sort
            // ends at the highest existing Sort, so added subcategories are placed after all
            // current ones.
            var byKey = new Dictionary<string, Category>(StringComparer.Ordinal);
            int sort = 0;
            foreach (var c in all)
                if (c != null && c.ParentId == root.Id)
                {
                    string k = Key(c.Name);
                    if (!byKey.ContainsKey(k)) byKey[k] = c;
                    if (c.Sort > sort) sort = c.Sort;
                }

            // Картата с това име под този родител — вече тук ⇒ не се пипа. Проверява се
            // по базата, не само по пакета.
            var have = new HashSet<string>(StringComparer.Ordinal);
            // The \x1 separator keeps the category id and the name key from running together. Run
            // also adds each card it creates to this set, so a repeated row later in the same file
            // is skipped.
            foreach (var d in Db.GetAllBlocks())
                if (d != null && d.Name != null) have.Add(d.CategoryId + "\x1" + Key(d.Name));

            string[] lines = File.ReadAllLines(tsvPath, Encoding.UTF8);
            // Row 0 is the header. Blank rows are not counted in Lines.
            for (int li = 1; li < lines.Length; li++)                    // първия ред е заглавието
            {
                string row = lines[li];
                if (string.IsNullOrWhiteSpace(row)) continue;
                r.Lines++;
                string[] f = row.Split('\t');
                // Expected columns: 0 family, 1 name, 2 colour, 3 application, 4 install notes, 5
                // unit price, 6 photo path, 7 sizes. Extra columns are ignored.
                if (f.Length < 8) { r.Bad++; continue; }

                string fam = MapFamily(f[0]), name = (f[1] ?? "").Trim();
                if (name.Length == 0 || fam.Length == 0) { r.Bad++; continue; }

                // семейство → място. Неразпознатото става нова подкатегория под кореня.
                Category parent;
                string fk = Key(fam);
                if (!byKey.TryGetValue(fk, out parent))
                {
                    // In a dry run, an unknown family is recorded once and the row is then left
                    // uncounted.
                    if (dryRun) { if (!r.NewCats.Contains(fam)) { r.NewCats.Add(fam); r.CatsCreated++; } continue; }

                    // For example, family "Travertine" gives "L-HARD-TRAVERTINE" before
                    // LayerState.SafeLayerName adjusts it.
                    string layer = LayerState.SafeLayerName("L-HARD-" + Sanitize(fam).ToUpperInvariant());
                    string nid = Db.AddCategory(root.Id, fam, ++sort, layer);
                    Db.EnsureElementCatalog();
                    // The new category is stored in byKey, so later rows of the same family reuse
                    // it instead of adding another.
                    parent = new Category { Id = nid, ParentId = root.Id, Name = fam, Sort = sort };
                    byKey[fk] = parent;
                    r.CatsCreated++;
                    if (!r.NewCats.Contains(fam)) r.NewCats.Add(fam);
                }

                if (have.Contains(parent.Id + "\x1" + Key(name))) { r.Skipped++; continue; }

                // полетата → данните на картата
                var props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // material is always the mapped family name. The other properties are set only
                // when their column is non-blank.
                props["material"] = fam;
                if (!string.IsNullOrWhiteSpace(f[2])) props["colour"] = f[2].Trim();
                if (!string.IsNullOrWhiteSpace(f[3])) props["application"] = f[3].Trim();
                if (!string.IsNullOrWhiteSpace(f[4])) props["install_notes"] = f[4].Trim();
                if (!string.IsNullOrWhiteSpace(f[5])) props["unit_price"] = f[5].Trim();

                // Размери.
                var sizes = ParseSizes(f[7]);

                // A dry run counts a photo whenever its path exists, without copying anything.
                if (dryRun) { r.Created++; r.SizeRows += sizes.Count; if (!string.IsNullOrWhiteSpace(f[6]) && File.Exists(f[6].Trim())) r.PhotosCopied++; continue; }

                string photo = null;
                string pp = (f[6] ?? "").Trim();
                if (pp.Length > 0 && File.Exists(pp))
                {
                    try
                    {
                        // Снимката се копира в библиотеката; съществуващ файл не се презаписва.
                        string dir = LibraryHome.PhotoDir("Hardscape", Path.Combine(Db.LibraryRoot, "Photos", "Hardscape", Sanitize(fam)));
                        Directory.CreateDirectory(dir);
                        string dest = Path.Combine(dir, Sanitize(name) + Path.GetExtension(pp));
                        if (!File.Exists(dest)) File.Copy(pp, dest);
                        photo = dest; r.PhotosCopied++;
                    }
                    catch (Exception e) { r.Notes.Add(name + " — photo: " + e.Message); }
                }

                try
                {
                    // A failure here counts the row as Bad. Failures in the photo list are
                    // ignored, and failures in sizes only add a note; the card still counts as
                    // Created.
                    string bid = Db.CreateDataCard(parent.Id, name, "", fam, photo, props);
                    if (photo != null) try { Db.AddBlockPhoto(bid, photo, 0); } catch { }
                    if (sizes.Count > 0)
                    {
                        try { Db.SetBlockSizes(bid, sizes); r.SizeRows += sizes.Count; }
                        catch (Exception e) { r.Notes.Add(name + " — sizes: " + e.Message); }
                    }
                    have.Add(parent.Id + "\x1" + Key(name));
                    r.Created++;
                }
                catch (Exception e) { r.Notes.Add(name + " — " + e.Message); r.Bad++; }
            }

            // The change notification is sent only after a real run that created at least one
            // card.
            if (!dryRun && r.Created > 0) Db.LibraryChanged();
            return r;
        }

        /// <summary>„етикет|L|W|Thk; …“ → редове. L|W|Thk са с инвариантен
        /// десетичен знак, празно = „няма такъв“.</summary>
        static List<BlockSize> ParseSizes(string packed)
        {
            // For example, "Large|600|400|30;Cobble|||" gives two rows. The first has L "600", W
            // "400", Thickness "30" and no label. The second has blank dimensions and the label
            // "Cobble". Parts with fewer than four pipe-separated fields are dropped. Sort numbers
            // only the kept parts, starting at 0.
            var res = new List<BlockSize>();
            if (string.IsNullOrWhiteSpace(packed)) return res;
            var inv = CultureInfo.InvariantCulture;
            int sort = 0;
            foreach (string part in packed.Split(';'))
            {
                if (string.IsNullOrWhiteSpace(part)) continue;
                string[] g = part.Split('|');
                if (g.Length < 4) continue;
                // An unparsable value leaves 0, which is then written as blank.
                double.TryParse(g[1], NumberStyles.Any, inv, out double L);
                double.TryParse(g[2], NumberStyles.Any, inv, out double W);
                double.TryParse(g[3], NumberStyles.Any, inv, out double T);
                var s = new BlockSize
                {
                    L  = L > 0 ? L.ToString(inv) : "",
                    W  = W > 0 ? W.ToString(inv) : "",
                    Thickness = T > 0 ? T.ToString(inv) : "",
                    Sort = sort++
                };
                // The label is kept only when no dimension is positive.
                if (L <= 0 && W <= 0 && T <= 0) s.Label = (g[0] ?? "").Trim();   // размерът не е число
                res.Add(s);
            }
            return res;
        }

        /// <summary>Снимки по манифест върху картите, които вече съществуват. Нищо ново
        /// не се създава; карта, която вече има снимка, не се пипа.</summary>
        public static Result Photos(string manifestPath, bool dryRun)
        {
            var r = new Result();
            if (string.IsNullOrEmpty(manifestPath) || !File.Exists(manifestPath)) { r.Notes.Add("no such file: " + manifestPath); return r; }
            // Relative file names in the manifest are resolved against the manifest's own folder.
            string dir = Path.GetDirectoryName(manifestPath);
            string[] lines = File.ReadAllLines(manifestPath, Encoding.UTF8);
            // A manifest with only a header line holds no data rows.
            if (lines.Length < 2) { r.Notes.Add("nothing in that manifest."); return r; }

            // колоните Name и File се търсят по заглавие, не по позиция
            string[] head = lines[0].Split('\t');
            // If a header name appears more than once, its last column wins.
            int ci = -1, cf = -1;
            for (int i = 0; i < head.Length; i++)
            {
                string h = (head[i] ?? "").Trim();
                if (string.Equals(h, "Name", StringComparison.OrdinalIgnoreCase)) ci = i;
                else if (string.Equals(h, "File", StringComparison.OrdinalIgnoreCase)) cf = i;
            }
            if (ci < 0 || cf < 0) { r.Notes.Add("that manifest has no Name and File columns."); return r; }

            // имена на блокове (дубликати ги пропускаме — не отгатваме коя карта е)
            var defs = new Dictionary<string, BlockDef>(StringComparer.OrdinalIgnoreCase);
            var dup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in Db.GetAllBlocks())
            {
                if (d == null || string.IsNullOrEmpty(d.Name)) continue;
                // Names are compared without regard to case. A name held by two or more cards goes
                // into dup, and the later check skips it.
                if (defs.ContainsKey(d.Name)) dup.Add(d.Name); else defs[d.Name] = d;
            }
            var cats = new Dictionary<string, Category>(StringComparer.Ordinal);
            foreach (var c in Db.Library.Categories()) if (c != null && c.Id != null) cats[c.Id] = c;

            for (int i = 1; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                r.Lines++;
                string[] f = lines[i].Split('\t');
                if (f.Length <= Math.Max(ci, cf)) { r.Bad++; continue; }
                string name = (f[ci] ?? "").Trim(), file = (f[cf] ?? "").Trim();
                if (name.Length == 0 || file.Length == 0) { r.Bad++; continue; }

                string src = Path.IsPathRooted(file) ? file : Path.Combine(dir, file);
                // A missing source file counts as Bad before the card lookup runs, even when no
                // card has that name.
                if (!File.Exists(src)) { r.Notes.Add(name + " — the manifest names a file that is not there"); r.Bad++; continue; }

                if (!defs.TryGetValue(name, out BlockDef d)) { r.Notes.Add(name + " — no card of that name in the library"); r.Skipped++; continue; }
                if (dup.Contains(name)) { r.Notes.Add(name + " — two cards share this name; left alone"); r.Skipped++; continue; }
                // Only a photo whose file still exists counts. A card whose stored path points to
                // a vanished file gets the new photo.
                if (!string.IsNullOrWhiteSpace(d.PhotoPath) && File.Exists(d.PhotoPath)) { r.Skipped++; continue; }   // вече има снимка

                if (dryRun) { r.Created++; continue; }

                try
                {
                    Category cat; cats.TryGetValue(d.CategoryId ?? "", out cat);
                    Category par = null; if (cat != null && cat.ParentId != null) cats.TryGetValue(cat.ParentId, out par);
                    // The folder is built from the parent category and the card's category. For
                    // example, a card in Quartzite under Hardscape goes to
                    // Photos/Hardscape/Quartzite. Without a parent the first level is "Misc", and
                    // Sanitize turns an empty category name into "Misc" as well.
                    string outDir = LibraryHome.PhotoDir(par != null ? par.Name : "Misc", Path.Combine(Db.LibraryRoot, "Photos", Sanitize(par != null ? par.Name : "Misc"), Sanitize(cat != null ? cat.Name : "")));
                    Directory.CreateDirectory(outDir);
                    string dest = Path.Combine(outDir, Sanitize(name) + Path.GetExtension(src));
                    if (!File.Exists(dest)) File.Copy(src, dest);
                    // The main photo is set first. Adding it to the photo list may fail silently.
                    Db.SetBlockPhoto(d.Id, dest);
                    try { Db.AddBlockPhoto(d.Id, dest, 0); } catch { }
                    r.PhotosCopied++; r.Created++;
                }
                catch (Exception e) { r.Notes.Add(name + " — " + e.Message); r.Bad++; }
            }

            if (!dryRun && r.Created > 0) Db.LibraryChanged();
            return r;
        }

        /// <summary>
        /// Replaces each character that is invalid in file names with '_', so "Sand/Gravel" becomes
        /// "Sand_Gravel". An empty or all-space result becomes "Misc", so a path segment is never
        /// empty.
        /// </summary>
        static string Sanitize(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in (s ?? "").Trim())
                sb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c);
            string t = sb.ToString().Trim();
            return t.Length > 0 ? t : "Misc";
        }

        /// <summary>
        /// Created and Lines always appear; each other figure appears only when it is above zero.
        /// Notes are capped at ten: with 13 notes, ten are listed and then "…and 3 more".
        /// </summary>
        public static string Describe(Result r, bool dryRun)
        {
            if (r == null) return "";
            var sb = new StringBuilder();
            sb.Append(dryRun ? "Would import " : "Imported ");
            sb.Append(r.Created).Append(" material(s)");
            if (r.Skipped > 0) sb.Append(" · ").Append(r.Skipped).Append(" already in the library, left alone");
            if (r.CatsCreated > 0) sb.Append(" · ").Append(r.CatsCreated).Append(" new subcategor(ies)");
            if (r.SizeRows > 0)    sb.Append(" · ").Append(r.SizeRows).Append(" size row(s)");
            if (r.PhotosCopied > 0) sb.Append(" · ").Append(r.PhotosCopied).Append(" photo(s)");
            if (r.Bad > 0)         sb.Append(" · ").Append(r.Bad).Append(" line(s) unreadable");
            sb.Append(" (from ").Append(r.Lines).Append(" line(s)).");
            if (r.NewCats.Count > 0)
                sb.Append("\n\nNew subcategories: ").Append(string.Join(", ", r.NewCats.ToArray()));
            if (r.Notes.Count > 0)
            {
                sb.Append("\n\n");
                int shown = 0;
                foreach (string n in r.Notes) { if (shown++ == 10) { sb.Append("   …and ").Append(r.Notes.Count - 10).Append(" more"); break; } sb.Append("   ").Append(n).Append('\n'); }
            }
            return sb.ToString();
        }
    }
}
