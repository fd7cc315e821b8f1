using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        // The library's own shelves take the kinds their variants add up to; only shelves without a kind yet are written. A library that had variants but no applications list gets the old default one. Returns the shelves that took a kind, Surfaces aside. No transaction of its own.
        static int MoveShelfKindsMain(SqliteConnection c, bool hadVariants)
        {
            var cats = CategoriesOn(c, "categories");
            var itemShelf = new Dictionary<string, string>(StringComparer.Ordinal);
            using (var cmd = c.CreateCommand())
            {
                // A block with no shelf is kept under "" so a later lookup by its id always finds
                // an entry.
                cmd.CommandText = "SELECT id, COALESCE(category_id,'') FROM blocks;";
                using (var r = cmd.ExecuteReader()) while (r.Read()) itemShelf[r.GetString(0)] = r.IsDBNull(1) ? "" : r.GetString(1);
            }
            var variants = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            // A library without a block_variants table is read as having no variants rather than
            // failing; other errors still throw.
            try
            {
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT DISTINCT block_id, variant_key FROM block_variants;";
                    using (var r = cmd.ExecuteReader()) while (r.Read())
                    {
                        if (r.IsDBNull(0) || r.IsDBNull(1)) continue;
                        List<string> have; if (!variants.TryGetValue(r.GetString(0), out have)) variants[r.GetString(0)] = have = new List<string>();
                        have.Add(r.GetString(1));
                    }
                }
            }
            catch (Exception e) { if (!NoSuchThing(e)) throw; }
            var mixed = new List<MixedVariant>();
            var kinds = DecideShelfKinds(cats, itemShelf, variants, mixed);
            // The COALESCE guard means a shelf that already has a kind is never overwritten, so
            // running this again changes nothing already set.
            foreach (var k in kinds) ExecParam(c, "UPDATE categories SET hard_kind=$k WHERE id=$i AND COALESCE(hard_kind,'')='';", "$k", k.Value, "$i", k.Key);
            if (mixed.Count > 0) ExecParam(c, "INSERT INTO settings(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v;", "$k", MixedShelfKey, "$v", MixedText(mixed));
            // The default applications list is written only when none is stored (null, empty or
            // blank), so a list already chosen is kept.
            if (hadVariants && string.IsNullOrWhiteSpace(ScalarText(c, "SELECT value FROM settings WHERE key='catalog_applications';")))
                ExecParam(c, "INSERT INTO settings(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v;", "$k", "catalog_applications", "$v", string.Join("\n", OldDefaultApplications));
            return kinds.Count(k => k.Value != "Surfaces");
        }

        // Once per project: its own shelves take their kinds from their variants. Nothing if it is already done.
        internal static void ShelfKindsOnce(string pid)
        {
            try
            {
                // The marker is checked first so a project that has already been done never gets
                // copied onto Before a Change again.
                if (string.IsNullOrEmpty(pid) || ProjectMeta(pid, ShelfKindsMarker) == "1") return;
                int n = MoveShelfKindsProject(pid);
                // The marker is set only after the move returns; an exception skips it, so the
                // next open runs the whole move again.
                SetProjectMeta(pid, ShelfKindsMarker, "1");
                if (n > 0)
                    Core.Fault.Act("project › " + n + " shelf(s) took their kind (Runs · Flights) from their own variants, once; the project file was copied onto Before a Change first (EK1, v129)");
            }
            // A check that never ran is a check that still has work to do; say which went wrong, and let it try again next time.
            catch (Exception e) { Core.Fault.Note("Db.ShelfKindsOnce — the project's shelves did not take their kinds; tried again next open (they read by their Placed As words meanwhile)", e); }
        }

        // Gives the project's own shelves the kinds their variants add up to. Returns the shelves that took a kind, Surfaces aside. Opens the file itself; a project that keeps no shelves of its own is unchanged.
        internal static int MoveShelfKindsProject(string pid)
        {
            // ScopeId() must be the open project's id; any other scope (or none) means the open
            // database is not the project's, so nothing is moved and 0 is returned.
            if (ScopeId().Length == 0 || !string.Equals(ScopeId(), pid, StringComparison.Ordinal)) return 0; // its own database was not the project's, so the copies would be the library's — a notice a stand-alone session could get wrong
            EnsureCreated();
            // Missing tables are tolerated here so a project without copies still reaches the
            // check below; any other failure stops the move before anything is written.
            try { SeedCategoriesInto(ShelvesOfCopies()); } catch (Exception e) { if (!NoSuchThing(e)) throw; }
            using (var c = Open())
            {
                List<Category> mine;
                try { mine = CategoriesOn(c, ProjShelves); }
                catch (Exception e) { if (NoSuchThing(e)) return 0; throw; }
                if (mine.Count == 0) return 0;
                // The shelves the project shows — and the ones that are *this* project's: only those are written to.
                var shown = Core.ProjectShelves.Overlay(CategoriesOn(c, MainShelves), mine, null, null);
                var mineIds = new HashSet<string>(mine.ConvertAll(m => m.Id), StringComparer.Ordinal);
                var itemShelf = new Dictionary<string, string>(StringComparer.Ordinal);
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT block_id, COALESCE(category_id,'') FROM proj.job_blocks;";
                    using (var r = cmd.ExecuteReader()) while (r.Read()) itemShelf[r.GetString(0)] = r.IsDBNull(1) ? "" : r.GetString(1);
                }
                var variants = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                using (var cmd = c.CreateCommand())
                {
                    // Rows with no project_id belong to every project, so they count alongside the
                    // ones tagged with this project.
                    cmd.CommandText = "SELECT DISTINCT block_id, variant_key FROM block_variants WHERE COALESCE(project_id,'')=$p OR COALESCE(project_id,'')='';";
                    cmd.Parameters.AddWithValue("$p", pid);
                    using (var r = cmd.ExecuteReader()) while (r.Read())
                    {
                        // Only items on the project's own job_blocks are counted, so itemShelf[k]
                        // below always has the key.
                        if (r.IsDBNull(0) || r.IsDBNull(1) || !itemShelf.ContainsKey(r.GetString(0))) continue;
                        List<string> have; if (!variants.TryGetValue(r.GetString(0), out have)) variants[r.GetString(0)] = have = new List<string>();
                        have.Add(r.GetString(1));
                    }
                }
                var withVariants = new HashSet<string>(variants.Keys.Select(k => itemShelf[k]), StringComparer.Ordinal);
                // A project shelf that holds items with variants has its kind blanked so
                // DecideShelfKinds works it out afresh; every other shelf keeps the kind it
                // already has and only steers the decision.
                var list = shown.ConvertAll(t => new Category { Id = t.Id, ParentId = t.ParentId, Name = t.Name, Kind = mineIds.Contains(t.Id) && withVariants.Contains(t.Id) ? "" : t.Kind });
                var mixed = new List<MixedVariant>();
                var toGive = DecideShelfKinds(list, itemShelf, variants, mixed).Where(k => mineIds.Contains(k.Key)).ToList();
                // Nothing to give and nothing mixed means the file is neither copied nor touched.
                if (toGive.Count == 0 && mixed.Count == 0) return 0;
                // The file onto Before a Change first.
                if (CopyBeforeShelfKinds(c, "proj", ProjectWords(pid) + " Before Shelf Kinds", ProjectExt(pid)) == null)
                    throw new System.IO.IOException("the project file could not be copied onto Before a Change, so its shelves did not move");
                // The kinds and the Mixture notice are written in one transaction so a failure
                // leaves neither half applied; ROLLBACK errors are swallowed so the first
                // exception is the one rethrown.
                Exec(c, "BEGIN IMMEDIATE;");
                try
                {
                    // Unlike the library's update, this one overwrites any kind already on the
                    // shelf, since those shelves were blanked in the list above.
                    foreach (var k in toGive) ExecParam(c, "UPDATE proj.job_categories SET hard_kind=$k WHERE id=$i;", "$k", k.Value, "$i", k.Key);
                    if (mixed.Count > 0) ExecParam(c, "INSERT INTO proj.meta(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v;", "$k", MixedShelfKey, "$v", MixedText(mixed));
                    Exec(c, "COMMIT;");
                }
                catch { try { Exec(c, "ROLLBACK;"); } catch { } throw; }
                // Caches are cleared only after COMMIT, so a rolled-back move never refreshes
                // readers.
                LibraryChanged();
                Core.HardKind.Forget();
                // The count leaves out Surfaces, so a move that only set Surfaces returns 0 and
                // raises no notice.
                return toGive.Count(k => k.Value != "Surfaces");
            }
        }

        // The kind of each variant row that has one. Rows without a kind are not listed; an unreadable or missing value is an empty list.
        public static List<VariantKindNote> VariantKindNotes()
        {
            string text = null;
            try
            {
                var pid = ScopeId();
                text = pid.Length > 0 ? ProjectMeta(pid, VariantKindsKey) : GetSetting(VariantKindsKey);
            }
            catch (Exception e) { Core.Fault.Note("Db.VariantKindNotes — the variants' own kinds were not read", e); }
            return ParseVariantKinds(text);
        }
        internal static List<VariantKindNote> ParseVariantKinds(string text)
        {
            var list = new List<VariantKindNote>();
            if (string.IsNullOrEmpty(text)) return list;
            foreach (var line in text.Split('\n'))
            {
                // Each line is item, variant key and kind, split by tabs; a trailing \r from
                // Windows line ends is dropped so the kind still normalises.
                var p = line.TrimEnd('\r').Split('\t');
                if (p.Length < 3 || p[0].Length == 0) continue;
                // A kind that normalises to empty is dropped, so the list holds only rows with a
                // real kind.
                var k = Core.HardKind.Norm(p[2]);
                if (k.Length > 0) list.Add(new VariantKindNote { ItemId = p[0], VariantKey = p[1], Kind = k });
            }
            return list;
        }
        internal static string VariantKindsText(IEnumerable<VariantKindNote> notes)
        {
            var sb = new StringBuilder();
            foreach (var p in notes) sb.Append(p.ItemId).Append('\t').Append(p.VariantKey).Append('\t').Append(p.Kind).Append('\n');
            return sb.ToString();
        }

        // The Mixture notice and the variants' own kinds, kept straight: the shelf's own mixed variants (all of them when no shelf is named) become kind notes, Runs or Flights, over any earlier note for the same variant; the rest of the notice is kept.
        internal static List<VariantKindNote> DecideVariantKinds(IList<MixedVariant> mixed, IList<VariantKindNote> had, string shelfId, out List<MixedVariant> kept)
        {
            kept = new List<MixedVariant>();
            var lists = new List<VariantKindNote>();
            var idx = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var n in had ?? new List<VariantKindNote>())
            {
                var key = n.ItemId + "\u0001" + n.VariantKey;
                // When earlier notes repeat a pair, the first one is kept.
                if (!idx.ContainsKey(key)) { idx[key] = lists.Count; lists.Add(n); }
            }
            foreach (var m in mixed ?? new List<MixedVariant>())
            {
                if (m == null) continue;
                // When a shelf is named, mixed variants on other shelves stay on the notice
                // unchanged.
                if (!string.IsNullOrEmpty(shelfId) && !string.Equals(m.ShelfId, shelfId, StringComparison.Ordinal)) { kept.Add(m); continue; }
                var w = Core.HardKind.KeyWord(m.VariantKey);
                var kind = Core.HardKind.IsRunWord(w) ? "Runs" : Core.HardKind.IsFlightWord(w) ? "Flights" : "";
                // A variant whose key word is neither a run nor a flight word gets no note and is
                // also dropped from the notice, as it was not added to kept.
                if (kind.Length == 0) continue;
                var it = new VariantKindNote { ItemId = m.ItemId ?? "", VariantKey = m.VariantKey ?? "", Kind = kind };
                var key = it.ItemId + "\u0001" + it.VariantKey;
                // A new note replaces the earlier one in its place, so the order of the list stays
                // stable.
                int at; if (idx.TryGetValue(key, out at)) lists[at] = it; else { idx[key] = lists.Count; lists.Add(it); }
            }
            return lists;
        }

        // Gives the variants under the shelf their kinds and takes them off the Mixture notice; returns how many did. Written to the project's meta when a project is open, else to the library's settings.
        public static int GiveVariantsTheirKinds(string shelfId)
        {
            EnsureCreated();
            var pid = ScopeId();
            var mixed = MixedShelfNotes();
            List<MixedVariant> keep;
            var lists = DecideVariantKinds(mixed, VariantKindNotes(), shelfId, out keep);
            // Done counts every entry removed from the notice, including any dropped for having no
            // kind word or being null; for example 5 mixed with 2 kept gives 3.
            var done = mixed.Count - keep.Count;
            if (done <= 0) return 0;
            // The file, onto Before a Change, before these move.
            using (var c = Open())
            if ((pid.Length > 0 ? CopyBeforeShelfKinds(c, "proj", ProjectWords(pid) + " Before Variant Kinds", ProjectExt(pid)) : CopyBeforeShelfKinds(c, "main", "Library Before Variant Kinds", ".db")) == null)
            throw new System.IO.IOException("no copy could be made onto Before a Change, so the variants did not take their kinds");
            // The two values are written one after the other with no transaction spanning them.
            if (pid.Length > 0) { SetProjectMeta(pid, VariantKindsKey, VariantKindsText(lists)); SetProjectMeta(pid, MixedShelfKey, MixedText(keep)); }
            else { SetSetting(VariantKindsKey, VariantKindsText(lists)); SetSetting(MixedShelfKey, MixedText(keep)); }
            LibraryChanged(); Core.HardKind.Forget();
            return done;
        }

        static string ProjectWords(string pid)
        {
            try
            {
                foreach (var p in GetProjects())
                    if (p != null && p.Id == pid) return string.IsNullOrWhiteSpace(p.Code) ? "Project" : p.Code.Trim();
            }
            catch { }
            return "Project";
        }
        static string ProjectExt(string pid)
        {
            // Any failure, or a file with no extension, falls back to ProjExt.
            try { string e = System.IO.Path.GetExtension(ProjectFileOf(pid) ?? ""); return string.IsNullOrEmpty(e) ? ProjExt : e; } catch { return ProjExt; }
        }

        // What change each of the library's shelves takes: shelves that move to a site shelf, items that move on their own, and the site shelves to make for them.
        internal static SitePlan PlanSiteMove(IList<Category> cats, IDictionary<string, string> itemShelf, IDictionary<string, List<string>> itemWords)
        {
            var p = new SitePlan();
            if (cats == null) return p;
            var byId = new Dictionary<string, Category>(StringComparer.Ordinal);
            foreach (var c in cats) if (c != null && !string.IsNullOrEmpty(c.Id) && !byId.ContainsKey(c.Id)) byId[c.Id] = c;
            // Every site shelf name that is already there or is being made by a shelf's move.
            var destHeads = new HashSet<string>(StringComparer.Ordinal);
            // The names of site shelves that already exist are collected first, so a site shelf is
            // never made twice.
            foreach (var c in cats) if (c != null && !string.IsNullOrEmpty(c.ParentId) && Core.Libraries.OfCategory(c.Id, cats) == "site") destHeads.Add(Core.Libraries.SiteHeadOfShelf(c));
            foreach (var c in cats)
            {
                if (c == null || string.IsNullOrEmpty(c.ParentId)) continue;
                if (Core.Libraries.OfCategory(c.Id, cats) != "hard") continue;
                var t = Core.Libraries.ShelfMovesTo(c, Core.HardKind.Of(c.Id, cats));
                if (t == null) continue;
                // A shelf under a moving shelf goes with its parent, so it gets no move of its
                // own.
                if (AncestorMoves(c, byId, p)) continue;
                p.MoveShelves[c.Id] = t; destHeads.Add(t.Name);
            }
            if (itemShelf != null && itemWords != null)
                foreach (var kv in itemShelf)
                {
                    if (string.IsNullOrEmpty(kv.Value)) continue;
                    if (Core.Libraries.OfCategory(kv.Value, cats) != "hard") continue;
                    // Items on a shelf that moves, or under one, go with it and are not moved
                    // alone.
                    if (ShelfOrAncestorMoves(kv.Value, byId, p)) continue;
                    List<string> words;
                    if (!itemWords.TryGetValue(kv.Key, out words)) continue;
                    var t = Core.Libraries.ItemMovesTo(words);
                    if (t != null) p.MoveItems[kv.Key] = t.Name;
                }
            // A site shelf is made only when some item moves there on its own and no shelf of that
            // name exists or arrives by a shelf move.
            foreach (var s in Core.Libraries.SiteShelves) if (!destHeads.Contains(s.Name) && p.MoveItems.Values.Contains(s.Name)) p.MakeShelves.Add(s);
            return p;
        }
        static bool AncestorMoves(Category c, Dictionary<string, Category> byId, SitePlan plan)
        {
            // The guard stops after 64 steps so a parent loop in the data cannot hang the walk; a
            // parent id with no shelf ends it too.
            int guard = 0;
            var up = c;
            while (up != null && !string.IsNullOrEmpty(up.ParentId) && guard++ < 64)
            {
                if (plan.MoveShelves.ContainsKey(up.ParentId)) return true;
                Category pcat; if (!byId.TryGetValue(up.ParentId, out pcat)) break;
                up = pcat;
            }
            return false;
        }
        static bool ShelfOrAncestorMoves(string shelfId, Dictionary<string, Category> byId, SitePlan plan)
        {
            if (plan.MoveShelves.ContainsKey(shelfId)) return true;
            Category c; return byId.TryGetValue(shelfId, out c) && AncestorMoves(c, byId, plan);
        }

        // The shelf-tree of the project's copies, the library's main table, or the connection's own categories, read in one pass; and each item's variant words.
        static List<Category> SiteTreeOn(SqliteConnection c, string table)
        {
            var list = new List<Category>();
            using (var cmd = c.CreateCommand())
            {
                // Project shelves have no code column, so '' stands in its place and the fifth
                // column reads the same for all three tables.
                if (table == ProjShelves) cmd.CommandText = "SELECT id, parent_id, name, COALESCE(sort,0), '', COALESCE(hard_kind,'') FROM proj.job_categories;";
                else if (table == MainShelves) cmd.CommandText = "SELECT id, parent_id, name, COALESCE(sort,0), COALESCE(code,''), COALESCE(hard_kind,'') FROM main.categories;";
                else cmd.CommandText = "SELECT id, parent_id, name, COALESCE(sort,0), COALESCE(code,''), COALESCE(hard_kind,'') FROM categories;";
                using (var r = cmd.ExecuteReader()) while (r.Read())
                {
                    // An empty parent id reads as null, so top shelves test alike whether they
                    // were stored as NULL or "".
                    list.Add(new Category { Id = r.GetString(0), ParentId = r.IsDBNull(1) || r.GetString(1).Length == 0 ? null : r.GetString(1), Name = r.IsDBNull(2) ? "" : r.GetString(2), Sort = r.IsDBNull(3) ? 0 : Convert.ToInt32(r.GetValue(3)), Code = r.IsDBNull(4) ? "" : r.GetString(4), Kind = r.IsDBNull(5) ? "" : r.GetString(5) });
                }
            }
            return list;
        }
        static Dictionary<string, List<string>> VariantWordsOn(SqliteConnection c, string pid)
        {
            var v = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            using (var cmd = c.CreateCommand())
            {
                if (pid == null) cmd.CommandText = "SELECT DISTINCT block_id, variant_key FROM block_variants;";
                else { cmd.CommandText = "SELECT DISTINCT block_id, variant_key FROM block_variants WHERE COALESCE(project_id,'')=$p OR COALESCE(project_id,'')='';"; cmd.Parameters.AddWithValue("$p", pid); }
                using (var r = cmd.ExecuteReader()) while (r.Read())
                {
                    if (r.IsDBNull(0) || r.IsDBNull(1)) continue;
                    List<string> have; if (!v.TryGetValue(r.GetString(0), out have)) v[r.GetString(0)] = have = new List<string>();
                    // Only each variant's key word is kept, which is all that ItemMovesTo reads.
                    have.Add(Core.HardKind.KeyWord(r.GetString(1)));
                }
            }
            return v;
        }

        // The site's root shelf in the library: the top shelf with a site root's name, else — when asked to make one and the library is not empty — a new Site Elements shelf.
        static string SiteRootOn(SqliteConnection c, bool make)
        {
            foreach (var t in SiteTreeOn(c, "categories")) if (t.ParentId == null && Core.Libraries.IsSiteRoot(t.Name)) return t.Id;
            if (!make) return null;
            // A library with no top shelf gets no site root, so seeding waits until the library
            // has content.
            if ((ScalarText(c, "SELECT COUNT(*) FROM categories WHERE parent_id IS NULL;") ?? "0") == "0") return null; // an empty library — nothing to put anything into
            var id = Guid.NewGuid().ToString();
            ExecParam(c, "INSERT INTO categories(id,parent_id,name,sort,insert_layer,code_seeded) VALUES($i,NULL,$n,'2',$l,'1');", "$i", id, "$n", "Site Elements", "$l", SiteLayer);
            return id;
        }
        static string MakeSiteShelf(SqliteConnection c, string rootId, Core.Libraries.SiteShelf s, int sort)
        {
            var id = Guid.NewGuid().ToString();
            // A site shelf with no word is stored with a NULL kind, not an empty one.
            ExecParam(c, "INSERT INTO categories(id,parent_id,name,sort,insert_layer,code,code_seeded,hard_kind) VALUES($i,$p,$n,$s,$l,$c,'1',$k);", "$i", id, "$p", rootId, "$n", s.Name, "$s", sort.ToString(System.Globalization.CultureInfo.InvariantCulture), "$l", SiteLayer, "$c", s.Code, "$k", s.Word.Length == 0 ? null : s.Word);
            return id;
        }

        // Put the site's own shelves into the library's shelf-tree — once; anything missing is made.
        public static void EnsureSiteElements()
        {
            EnsureCreated();
            // The setting marker stops reseeding; it is set again after commit because
            // FillSiteElements wrote it inside the transaction.
            if (GetSetting(SiteSeededMarker) == "1") return;
            bool seeded = false;
            using (var c = Open())
            {
                Exec(c, "BEGIN IMMEDIATE;");
                try { seeded = FillSiteElements(c); Exec(c, "COMMIT;"); }
                catch { try { Exec(c, "ROLLBACK;"); } catch { } throw; }
            }
            // When the library is empty nothing was seeded, so the marker stays unset and the next
            // call tries again.
            if (seeded) { SetSetting(SiteSeededMarker, "1"); LibraryChanged(); Core.HardKind.Forget(); }
        }
        // The site root and the site shelves the library is missing — no transaction of its own.
        static bool FillSiteElements(SqliteConnection c)
        {
            var root = SiteRootOn(c, true); if (root == null) return false;
            var all = SiteTreeOn(c, "categories");
            var has = new HashSet<string>(StringComparer.Ordinal);
            foreach (var c2 in all) if (c2.ParentId != null && Core.Libraries.OfCategory(c2.Id, all) == "site") has.Add(Core.Libraries.SiteHeadOfShelf(c2));
            int sort = 0;
            // Sort follows each shelf's place in SiteShelves, counting from 1, even for shelves
            // that already exist and so are skipped.
            foreach (var s in Core.Libraries.SiteShelves) { sort++; if (!has.Contains(s.Name)) MakeSiteShelf(c, root, s, sort); }
            ExecParam(c, "INSERT INTO settings(key,value) VALUES($k,'1') ON CONFLICT(key) DO UPDATE SET value='1';", "$k", SiteSeededMarker);
            return true;
        }
        static bool LibraryHasSiteWork(SqliteConnection c){ return LibraryHasVariants(c); }

        static int MoveSiteElementsMain(SqliteConnection c)
        {
            var cats = SiteTreeOn(c, "categories");
            // The empty check comes before SiteRootOn, which would otherwise be asked to make a
            // root.
            if (!cats.Any(t => t.ParentId == null)) return 0; // an empty library — nothing to put into, nothing of the site's is there yet
            var itemShelf = new Dictionary<string, string>(StringComparer.Ordinal);
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT id, COALESCE(category_id,'') FROM blocks;";
                using (var r = cmd.ExecuteReader()) while (r.Read()) itemShelf[r.GetString(0)] = r.IsDBNull(1) ? "" : r.GetString(1);
            }
            Dictionary<string, List<string>> itemWords;
            try { itemWords = VariantWordsOn(c, null); } catch (Exception e) { if (!NoSuchThing(e)) throw; itemWords = new Dictionary<string, List<string>>(StringComparer.Ordinal); }
            var p = PlanSiteMove(cats, itemShelf, itemWords);
            // The plan is made before a root is made, so a new root cannot change how shelves are
            // classed.
            var root = SiteRootOn(c, true);
            if (root == null) return 0;
            return ApplySitePlan(c, false, root, p, null);
        }
    }
}
