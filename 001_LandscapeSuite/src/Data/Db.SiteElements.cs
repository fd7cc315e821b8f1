/*
 * Moves wall, fence and channel shelves and their items under the Site Elements root, either in
 * the library or in the opened project's copy. In both cases PlanSiteMove builds a plan from the
 * shelf tree, each item's shelf and its variant words, and ApplySitePlan runs it inside a BEGIN
 * IMMEDIATE transaction. LibraryChanged and HardKind.Forget are called after each committed move.
 * The file also stores the project's bed rule as one tab-separated setting, and reads and writes
 * per-type site values in main.site_type_vals. A set of switches maps each shelf or symbol table
 * constant to its SQL.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using LandscapeSuite.Core;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        /// <summary>
        /// Applies a plan in three steps: re-parent the plan's shelves under rootId, build a
        /// name-to-shelf map of every home, then point each item at its home. It returns how many
        /// shelves and items it moved. The caller owns the connection and the transaction.
        /// </summary>
        private static int ApplySitePlan(SqliteConnection c, bool project, string rootId,
            SitePlan plan, Func<string, string> headShelf)
        {
            int done = 0;
            // A project works on its job_categories copy, and the library works on its own
            // categories table.
            string shelfTable = project ? ProjShelves : "categories";

            // the shelves first — then remember where every home now is, by name: the plan's moved
            // shelves, any shelf already under Site Elements, and the library's new shelves.
            var homeOf = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var kv in plan.MoveShelves)
            {
                // An empty word becomes NULL, so the guarded update below leaves an empty
                // hard_kind empty rather than writing ''.
                string kind = kv.Value.Word.Length == 0 ? null : kv.Value.Word;
                if (project)
                {
                    // In a project only the parent and the kind change, and the shelf's code is
                    // left as the copy has it.
                    ExecParam(c, "UPDATE proj.job_categories SET parent_id=$p WHERE id=$i;",
                        "$p", rootId, "$i", kv.Key);
                    // the word wins, but never where this copy already has one
                    ExecParam(c, "UPDATE proj.job_categories SET hard_kind=$k WHERE id=$i "
                        + "AND COALESCE(hard_kind,'')='';", "$k", kind, "$i", kv.Key);
                }
                else
                {
                    ExecParam(c, "UPDATE categories SET parent_id=$p WHERE id=$i;",
                        "$p", rootId, "$i", kv.Key);
                    ExecParam(c, "UPDATE categories SET hard_kind=$k WHERE id=$i "
                        + "AND COALESCE(hard_kind,'')='';", "$k", kind, "$i", kv.Key);
                    // Only the library fills in a missing code, and only where the row has none
                    // yet.
                    ExecParam(c, "UPDATE categories SET code=$c WHERE id=$i "
                        + "AND COALESCE(code,'')='';", "$c", kv.Value.Code, "$i", kv.Key);
                }
                // Counts one per shelf, however many UPDATEs the shelf took.
                done++;
            }
            // Where two moved shelves share a name, the first one enumerated becomes that name's
            // home.
            foreach (var kv in plan.MoveShelves)
                if (!homeOf.ContainsKey(kv.Value.Name))
                    homeOf[kv.Value.Name] = kv.Key;
            // Any shelf already directly under the root adds its head name, unless a moved shelf
            // has already claimed that name.
            foreach (Category t in SiteTreeOn(c, shelfTable))
            {
                if (t.ParentId != rootId) continue;
                var head = Core.Libraries.SiteHeadOfShelf(t);
                if (!homeOf.ContainsKey(head))
                    homeOf[head] = t.Id;
            }
            // New shelves take sort orders 10, 11, 12 and so on, one per shelf created, for
            // example two new names get 10 and 11. A name that already has a home creates nothing
            // and uses up no number.
            if (!project)
            {
                // only the library lays new shelves
                int order = 10;
                foreach (var s in plan.MakeShelves)
                {
                    if (!homeOf.ContainsKey(s.Name))
                        homeOf[s.Name] = MakeSiteShelf(c, rootId, s, order++);
                }
            }

            // each item to its home by name, else to the shelf the caller names for it
            foreach (var kv in plan.MoveItems)
            {
                // The home is looked up by head name first, and the caller's headShelf is tried
                // only when that fails. The library passes null here.
                if (!homeOf.TryGetValue(kv.Value, out string shelf) && headShelf != null)
                    shelf = headShelf(kv.Value);
                // An item with no home is left where it is and is not counted.
                if (string.IsNullOrEmpty(shelf)) continue;
                if (project)
                    ExecParam(c, "UPDATE proj.job_blocks SET category_id=$s WHERE block_id=$i;",
                        "$s", shelf, "$i", kv.Key);
                else
                    ExecParam(c, "UPDATE blocks SET category_id=$s WHERE id=$i;",
                        "$s", shelf, "$i", kv.Key);
                done++;
            }
            return done;
        }

        /// <summary>
        /// Runs the library move on its own unpooled connection with a 3-second busy timeout. A
        /// non-null onlyIds limits the move to the listed shelf and item ids.
        /// </summary>
        internal static int SiteElementsMainForTest(ICollection<string> onlyIds)
        {
            EnsureCreated();
            using (var c = new SqliteConnection("Data Source=" + DbPath + ";Default Timeout=3;Pooling=False"))
            {
                c.Open();
                // The write lock is taken before any read, so the plan is built from the same rows
                // it then changes.
                Exec(c, "BEGIN IMMEDIATE;");
                try
                {
                    var lib = SiteTreeOn(c, "categories");
                    var cats = new Dictionary<string, string>(StringComparer.Ordinal);
                    using (var gc = c.CreateCommand())
                    {
                        // Maps each library block id to its shelf id, with "" for none.
                        gc.CommandText = "SELECT id, COALESCE(category_id,'') FROM blocks;";
                        using var rd = gc.ExecuteReader();
                        while (rd.Read()) cats[rd.GetString(0)] = rd.IsDBNull(1) ? "" : rd.GetString(1);
                    }
                    Dictionary<string, List<string>> variants;
                    // When the variant table does not exist, the plan is built with no variant
                    // words. Any other error aborts the move.
                    try { variants = VariantWordsOn(c, null); }
                    catch (Exception ex)
                    {
                        if (!NoSuchThing(ex)) throw;
                        variants = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                    }
                    var plan = PlanSiteMove(lib, cats, variants);
                    if (onlyIds != null)
                    {
                        // Keys are copied with ToList so entries can be removed while looping.
                        foreach (string s in plan.MoveShelves.Keys.ToList()) if (!onlyIds.Contains(s)) plan.MoveShelves.Remove(s);
                        foreach (string b in plan.MoveItems.Keys.ToList()) if (!onlyIds.Contains(b)) plan.MoveItems.Remove(b);
                    }
                    string root = SiteRootOn(c, true);
                    // With no Site Elements root nothing is applied, but the empty transaction is
                    // still committed and 0 is returned.
                    int n = root == null ? 0 : ApplySitePlan(c, false, root, plan, null);
                    Exec(c, "COMMIT;");
                    LibraryChanged();
                    HardKind.Forget();
                    return n;
                }
                catch { try { Exec(c, "ROLLBACK;"); } catch { } throw; }
            }
        }

        // Site Elements in a project: once per project; a move that fails is tried again next open.
        internal static void SiteElementsOnce(string pid)
        {
            try
            {
                // The marker "1" means this project's move already ran, and an empty pid does
                // nothing.
                if (string.IsNullOrEmpty(pid) || ProjectMeta(pid, SiteMovedMarker) == "1")
                    return;
                int moved = MoveSiteElementsProject(pid);
                // The marker is set only when the move returned without throwing. A throw skips
                // it, so the move runs again on the next open.
                SetProjectMeta(pid, SiteMovedMarker, "1");
                if (moved > 0)
                    Fault.Act("project › " + moved + " wall, fence and channel shelf(s) and item(s) moved to Site Elements, once, every code kept; the project file was copied onto Before a Change first (SE1, v139)");
            }
            catch (Exception ex)
            {
                // Every exception is noted and swallowed, so opening the project is never stopped
                // by this move.
                Fault.Note("Db.SiteElementsOnce — the project's walls, fences and channels did not move "
                    + "to Site Elements; tried again next open (they read under Hardscape meanwhile)", ex);
            }
        }

        /// <summary>
        /// Moves the opened project's site shelves and items. It reads and plans on one connection,
        /// then rereads the trees on a second, seeds any missing homes, backs up the project file,
        /// and applies the plan on a third.
        /// </summary>
        internal static int MoveSiteElementsProject(string pid)
        {
            // Works only on the project that is currently the open scope.
            if (ScopeId().Length == 0 || !string.Equals(ScopeId(), pid, StringComparison.Ordinal))
                return 0;
            EnsureCreated();
            // A failure to lay the library's Site Elements shelves is noted and the move goes on
            // with what exists.
            try { EnsureSiteElements(); }
            catch (Exception ex) { Fault.Note("Db.MoveSiteElementsProject — the library's Site Elements shelves were not laid in first", ex); }
            try { SeedCategoriesInto(ShelvesOfCopies()); }
            catch (Exception ex) { if (!NoSuchThing(ex)) throw; }

            string root;
            SitePlan plan;
            var libShelfOfHead = new Dictionary<string, string>(StringComparer.Ordinal);
            using (var c = Open())
            {
                List<Category> copy;
                // A project with no shelf table has nothing to move.
                try { copy = SiteTreeOn(c, ProjShelves); }
                catch (Exception ex) { if (NoSuchThing(ex)) return 0; throw; }
                var lib = SiteTreeOn(c, MainShelves);
                // The root is the first top-level library shelf whose name IsSiteRoot accepts.
                root = lib.Where(t => t.ParentId == null && Core.Libraries.IsSiteRoot(t.Name))
                    .Select(t => t.Id).FirstOrDefault();
                if (root == null) return 0; // the library has no Site Elements at all — nothing to file them under
                // the copy laid over the library, and each shelf without a code takes the library's
                var sopened = Core.ProjectShelves.Overlay(lib, copy, null, null);
                foreach (var w in sopened)
                {
                    var src = lib.FirstOrDefault(x => x.Id == w.Id);
                    // A copy shelf without a code borrows the code of the library shelf with the
                    // same id, so the plan sees the library's codes.
                    if (src != null && string.IsNullOrEmpty(w.Code)) w.Code = src.Code;
                }
                var existing = new HashSet<string>(copy.Select(m => m.Id), StringComparer.Ordinal);
                var catOf = new Dictionary<string, string>(StringComparer.Ordinal);
                using (var gc = c.CreateCommand())
                {
                    gc.CommandText = "SELECT block_id, COALESCE(category_id,'') FROM proj.job_blocks;";
                    using var rd = gc.ExecuteReader();
                    while (rd.Read()) catOf[rd.GetString(0)] = rd.IsDBNull(1) ? "" : rd.GetString(1);
                }
                var variants = VariantWordsOn(c, pid);
                // Variant words are kept only for blocks that exist in this project.
                foreach (string b in variants.Keys.ToList()) if (!catOf.ContainsKey(b)) variants.Remove(b);
                plan = PlanSiteMove(sopened, catOf, variants);
                // Only shelves that already exist in the copy can be moved by UPDATE, so
                // overlay-only shelves are dropped from the plan.
                foreach (string s in plan.MoveShelves.Keys.ToList()) if (!existing.Contains(s)) plan.MoveShelves.Remove(s);
                foreach (Category m in sopened) if (m.ParentId == root) // only a FILED head may be another item's home
                    {
                        var head = Core.Libraries.SiteHeadOfShelf(m);
                        if (!libShelfOfHead.ContainsKey(head)) libShelfOfHead[head] = m.Id;
                    }
            }
            List<string> copyRootKids;
            using (var c = Open())
            {
                var copy2 = SiteTreeOn(c, ProjShelves);
                var lib2 = SiteTreeOn(c, MainShelves);
                // These are copy shelves that sit outside the root while the library shelf with
                // the same id is under it. They are read fresh after the planning connection has
                // closed.
                copyRootKids = copy2.Where(m => m.ParentId != root
                    && lib2.Any(l => l.Id == m.Id && l.ParentId == root)).Select(m => m.Id).ToList();
            }
            // With nothing to move, the method returns before any backup is made.
            if (plan.Empty && copyRootKids.Count == 0) return 0;
            // the items' homes are laid into the project first
            var park = plan.MoveItems.Values.Distinct()
                .Select(h => libShelfOfHead.TryGetValue(h, out string home) ? home : null)
                .Where(s => s != null).ToList();
            if (park.Count > 0) SeedCategoriesInto(park);
            using (var c = Open())
            {
                // The project file is copied before any change. If the copy returns null, an
                // exception is thrown and nothing moves.
                string before = CopyBeforeShelfKinds(c, "proj", ProjectWords(pid) + " Before Site Elements",
                    ProjectExt(pid));
                if (before == null)
                    throw new IOException("the project file could not be copied onto Before a Change, " +
                        "so its walls, fences and channels did not move");
                Exec(c, "BEGIN IMMEDIATE;");
                int n;
                try
                {
                    n = ApplySitePlan(c, true, root, plan,
                        h => libShelfOfHead.TryGetValue(h, out string s) ? s : null);
                    foreach (string id in copyRootKids) // a copy's shelf the library files under Site Elements follows it there
                    {
                        ExecParam(c, "UPDATE proj.job_categories SET parent_id=$p WHERE id=$i;", "$p", root, "$i", id);
                        // Each re-parented shelf adds one to the count that is returned.
                        n++;
                    }
                    Exec(c, "COMMIT;");
                }
                catch { try { Exec(c, "ROLLBACK;"); } catch { } throw; }
                LibraryChanged();
                HardKind.Forget();
                // Runs after the commit, so a failure here is noted but leaves the moved ids in
                // place.
                try { RepathSiteCopies(); }
                catch (Exception ex) { Fault.Note("Db.MoveSiteElementsProject — the moved copies' shelf paths were not rewritten (their ids are right)", ex); }
                return n;
            }
        }

        // the path is stored on the copy row and must follow the id
        private static void RepathSiteCopies()
        {
            // Every project copy row is read first and the reader is closed, and then the updates
            // run on a second connection.
            var libCats = GetCategoriesFlat();
            var rows = new List<KeyValuePair<string, string>>();
            using (var c = Open())
            using (var gc = c.CreateCommand())
            {
                gc.CommandText = "SELECT block_id, COALESCE(category_id,'') FROM proj.job_blocks;";
                using var rd = gc.ExecuteReader();
                while (rd.Read()) rows.Add(new KeyValuePair<string, string>(rd.GetString(0), rd.IsDBNull(1) ? "" : rd.GetString(1)));
            }
            using (var c = Open())
            {
                foreach (var kv in rows)
                {
                    // Skips copies with no shelf and copies whose shelf OfCategory does not place
                    // in "site".
                    if (kv.Value.Length == 0 || Core.Libraries.OfCategory(kv.Value, libCats) != "site") continue;
                    string p = CategoryPathOf(kv.Value, libCats);
                    // Rewrites the stored path from the current shelf id, and sets the domain to
                    // 'hard' only where it is empty.
                    if (!string.IsNullOrEmpty(p))
                        ExecParam(c, "UPDATE proj.job_blocks SET category_path=$p, domain=COALESCE(NULLIF(domain,''),'hard') WHERE block_id=$i;",
                            "$p", p, "$i", kv.Key); // the plan filed it under Site Elements, whose default is hard
                }
            }
        }

        // move a library item to a shelf inside Site Elements; any other shelf is refused
        public static void MoveItemToSiteShelf(string itemId, string siteShelfId)
        {
            // An empty id on either side is ignored without an error.
            if (string.IsNullOrEmpty(itemId) || string.IsNullOrEmpty(siteShelfId)) return;
            EnsureCreated();
            var lib = LibraryCategories();
            // Throws before any write when the target shelf is not inside Site Elements.
            if (Core.Libraries.OfCategory(siteShelfId, lib) != "site")
                throw new InvalidOperationException("that shelf is not one of Site Elements'");
            using (var c = Open())
                ExecParam(c, "UPDATE blocks SET category_id=$s WHERE id=$i;", "$s", siteShelfId, "$i", itemId);
            LibraryChanged();
            HardKind.Forget();
        }

        // ── the bed rule ──────────────────────────────────────────────────────────
        public static BedRule GetBedRule()
        {
            try
            {
                // The stored form is "itemId<TAB>variantKey<TAB>depthMm". For example
                // "a1<TAB><TAB>150" gives ItemId "a1", an empty VariantKey and DepthMm 150.
                string s = GetSetting(BedRuleKey);
                if (string.IsNullOrEmpty(s)) return null;
                var f = s.Split('\t');
                if (f.Length < 3 || f[0].Length == 0) return null;
                // A depth that does not parse under the invariant culture, or that is zero or
                // less, makes the whole rule null.
                if (!double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double mm) || mm <= 0)
                    return null;
                return new BedRule { ItemId = f[0], VariantKey = f[1], DepthMm = mm };
            }
            catch (Exception ex)
            {
                Fault.Note("Db.GetBedRule — the project's bed rule was not read", ex);
                // A read failure is noted and treated the same as having no rule.
                return null;
            }
        }

        public static void SetBedRule(BedRule rule)
        {
            // The rule can only be set while a project is open.
            if (ScopeId().Length == 0)
                throw new InvalidOperationException("a bed rule is the project's: open the project first");
            // A null rule, a missing item or a depth of zero or less clears the setting to "",
            // which GetBedRule reads back as no rule.
            if (rule == null || string.IsNullOrEmpty(rule.ItemId) || rule.DepthMm <= 0)
                SetSetting(BedRuleKey, "");
            else
                SetSetting(BedRuleKey, rule.ItemId + "\t" + rule.VariantKey + "\t"
                                     + rule.DepthMm.ToString("0.###", CultureInfo.InvariantCulture));
        }

        // the library's per-type values table, made where missing
        internal static void SiteTypeValsStep(SqliteConnection c) { Exec(c, SiteTypeValsDdl); }

        // the values one library type carries; none when the table cannot be read
        public static Dictionary<string, string> LibrarySiteVals(string blockId)
        {
            // An empty id returns an empty map without touching the database.
            var vals = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(blockId)) return vals;
            EnsureCreated();
            try
            {
                using (var c = Open())
                using (var gc = c.CreateCommand())
                {
                    gc.CommandText = "SELECT field, value FROM main.site_type_vals WHERE block_id=$b;";
                    gc.Parameters.AddWithValue("$b", blockId);
                    using var rd = gc.ExecuteReader();
                    while (rd.Read())
                        if (!rd.IsDBNull(0) && !rd.IsDBNull(1))
                            vals[rd.GetString(0)] = Convert.ToString(rd.GetValue(1), CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                // On an error the map is returned with whatever rows were read before it.
                Fault.Note("Db.LibrarySiteVals — the library type's rows could not be read", ex);
            }
            return vals;
        }

        // every library type's values in one read, by item id
        public static Dictionary<string, Dictionary<string, string>> LibrarySiteValsAll()
        {
            // Item ids are matched without regard to case, while field names inside each item's
            // map stay case-sensitive.
            var all = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            EnsureCreated();
            try
            {
                using (var c = Open())
                using (var gc = c.CreateCommand())
                {
                    gc.CommandText = "SELECT block_id, field, value FROM main.site_type_vals;";
                    using var rd = gc.ExecuteReader();
                    while (rd.Read())
                    {
                        // A row with any null column is skipped.
                        if (rd.IsDBNull(0) || rd.IsDBNull(1) || rd.IsDBNull(2)) continue;
                        string id = rd.GetString(0);
                        if (!all.TryGetValue(id, out var vals))
                            all[id] = vals = new Dictionary<string, string>(StringComparer.Ordinal);
                        vals[rd.GetString(1)] = Convert.ToString(rd.GetValue(2), CultureInfo.InvariantCulture);
                    }
                }
            }
            catch (Exception ex)
            {
                Fault.Note("Db.LibrarySiteValsAll — the library types' rows could not be read", ex);
            }
            return all;
        }

        // an empty value removes the field; the "from the library" citation is never stored here
        public static void SaveLibrarySiteVals(string blockId, IEnumerable<KeyValuePair<string, string>> writes)
        {
            if (string.IsNullOrEmpty(blockId))
                throw new ArgumentException("the library item has no id");
            EnsureCreated();
            using (var c = Open())
            {
                Exec(c, "BEGIN IMMEDIATE;");
                try
                {
                    // A null writes list changes nothing but still commits an empty transaction.
                    foreach (var kv in writes ?? Enumerable.Empty<KeyValuePair<string, string>>())
                    {
                        // Empty field names and the FromLibraryField citation are never written.
                        if (string.IsNullOrEmpty(kv.Key) || kv.Key == FromLibraryField) continue;
                        if (string.IsNullOrEmpty(kv.Value))
                            ExecParam(c, "DELETE FROM main.site_type_vals WHERE block_id=$b AND field=$f;",
                                "$b", blockId, "$f", kv.Key);
                        else
                            ExecParam(c, "INSERT INTO main.site_type_vals(block_id, field, value) VALUES($b,$f,$v) "
                                + "ON CONFLICT(block_id, field) DO UPDATE SET value=$v;",
                                "$b", blockId, "$f", kv.Key, "$v", kv.Value);
                    }
                    Exec(c, "COMMIT;");
                }
                catch { try { Exec(c, "ROLLBACK;"); } catch { } throw; }
            }
            // Reached only after a commit, because a failure rethrows from the catch above.
            LibraryChanged();
        }

        // a library without the table has no rows to remove
        private static void DeleteLibrarySiteValsOn(SqliteConnection c, string blockId)
        {
            // Runs on the caller's connection, so it takes part in whatever transaction the caller
            // holds.
            try
            {
                ExecParam(c, "DELETE FROM main.site_type_vals WHERE block_id=$b;", "$b", blockId);
            }
            catch (Exception ex)
            {
                // Only a missing table is tolerated, and any other error is passed on.
                if (!NoSuchThing(ex)) throw;
            }
        }

        // a library type with values and no keys of its own in the project gets its first key, and
        // the library's values travel onto it with a citation of where they came from
        internal static string TakeLibrarySiteType(string blockId, string libCategoryId)
        {
            // Needs an open project, and returns null whenever nothing was taken.
            if (string.IsNullOrEmpty(blockId) || ScopeId().Length == 0) return null;
            var vals = LibrarySiteVals(blockId);
            if (vals.Count == 0) return null;
            string head = Core.Libraries.SiteHeadOfShelf(
                LibraryCategories().FirstOrDefault(x => x != null && x.Id == libCategoryId));
            // Declared and allocated keys are counted together, so any existing key of either kind
            // stops the take.
            var keys = (GetDeclaredVariants(blockId) ?? new List<string>())
                .Concat(GetAllocatedVariants(blockId) ?? new List<string>()).ToList();
            if (keys.Count > 0) return null;
            // StartKey gets the shelf's head and an empty key list, and a null key from it means
            // nothing is added.
            string key = Core.SiteElements.SiteDoors.StartKey(head, keys);
            if (key == null) return null;
            AddBlockVariant(blockId, key);
            string variantId = VariantIdFor(blockId, key);
            // If no variant id is found after AddBlockVariant, the new key stays and no values are
            // copied onto it.
            if (string.IsNullOrEmpty(variantId)) return null;
            foreach (var kv in vals)
                if (!string.IsNullOrEmpty(kv.Value))
                    SetVariantVal(variantId, kv.Key, kv.Value);
            // The citation field stores the library block id the values came from.
            SetVariantVal(variantId, FromLibraryField, blockId);
            return key;
        }

        internal static LandscapeSuite.Core.SymbolNames.Plan PlanSymbolsOn(SqliteConnection c,
            string symTable, IList<string> catTables, string altSymTable)
        {
            // Reads the symbol rows once through SymRowsOn, and the naming plan is built from that
            // read.
            return LandscapeSuite.Core.SymbolNames.PlanSymbols(SymRowsOn(c, symTable, catTables, altSymTable));
        }

        internal static List<LandscapeSuite.Core.SymbolNames.HatchTwin> PlanHatchTwinsOn(SqliteConnection c,
            string symTable, IList<string> catTables, ICollection<string> prefer = null)
        {
            // Hatch twins are planned with no alternate source-path table.
            return LandscapeSuite.Core.SymbolNames.PlanHatchTwins(SymRowsOn(c, symTable, catTables, null), prefer);
        }

        // ── one read of each table, and the tables' own SQL ──
        private static string ShelfSql(string table)
        {
            // Only the two shelf tables are accepted, and a null name reads as "".
            switch (table)
            {
                case MainShelves: return "SELECT id, COALESCE(name,'') FROM main.categories;";
                case ProjShelves: return "SELECT id, COALESCE(name,'') FROM proj.job_categories;";
                default: throw new ArgumentException("not a shelf table: " + table);
            }
        }

        // ── the two item tables — the library's catalog and the opened project's copies of it;
        // a project copy has no creation time of its own.
        private static string SymSql(string table)
        {
            // Both branches return the same twelve columns in the same order, with defaults such
            // as kind 'block', sort 0, scale 1 and angle 0 standing in for NULL.
            switch (table)
            {
                case MainSyms:
                    return "SELECT id, COALESCE(category_id,''), COALESCE(name,''), COALESCE(source_path,''), "
                        + "COALESCE(kind,'block'), COALESCE(hatch_pattern,''), COALESCE(sort,0), COALESCE(hatch_scale,1), "
                        + "COALESCE(hatch_angle,0), COALESCE(hatch_color,''), COALESCE(thumb_path,''), COALESCE(created_utc,'') "
                        + "FROM main.category_symbols;";
                case ProjSyms:
                    return "SELECT id, COALESCE(category_id,''), COALESCE(name,''), COALESCE(source_path,''), "
                        + "COALESCE(kind,'block'), COALESCE(hatch_pattern,''), COALESCE(sort,0), COALESCE(hatch_scale,1), "
                        + "COALESCE(hatch_angle,0), COALESCE(hatch_color,''), COALESCE(thumb_path,''), '' "
                        + "FROM proj.job_symbols;";
                default:
                    throw new ArgumentException("not a symbol table: " + table);
            }
        }

        // only the library's symbol table has an alternate read of its items' source paths
        private static string AltSql(string table)
        {
            // Any table other than MainSyms throws.
            if (table == MainSyms)
                return "SELECT id, COALESCE(source_path,'') FROM main.category_symbols;";
            throw new ArgumentException("not the library's symbol table: " + table);
        }

        private static string RenameSql(string table)
        {
            // The SQL expects the parameters $n for the new name and $i for the row id.
            switch (table)
            {
                case MainSyms: return "UPDATE main.category_symbols SET name=$n WHERE id=$i;";
                case ProjSyms: return "UPDATE proj.job_symbols SET name=$n WHERE id=$i;";
                default: throw new ArgumentException("not a symbol table: " + table);
            }
        }
    }
}
