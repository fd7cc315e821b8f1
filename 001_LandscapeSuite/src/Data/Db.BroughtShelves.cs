using System.IO;
using Microsoft.Data.Sqlite;
using SQLitePCL;
using LandscapeSuite.Drawing;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using LandscapeSuite.Core;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        /// The project ledger, read out (empty when there is none).
        public static List<NameMatch> ProjectNameMatches() {
            List<NameMatch> all = new List<NameMatch>();
            string sid = ScopeId();
            // No project in scope means no ledger; an empty list is returned without touching the
            // database.
            if (sid.Length == 0) return all;
            try {
                foreach (KeyValuePair<string, string> kv in ProjectFileSettings(sid)) {
                    string key = kv.Key ?? "";
                    bool byN = key.StartsWith(MatchNamePrefix, StringComparison.Ordinal);
                    bool byI = key.StartsWith(MatchIdPrefix, StringComparison.Ordinal);
                    if (!byN && !byI) continue;
                    // Keys with an empty value record nothing to match and are skipped.
                    if (string.IsNullOrEmpty(kv.Value)) continue;
                    int tab = kv.Value.IndexOf('\t');
                    // A value with a tab carries both halves, the item id before the tab and the
                    // placed name after it. Without a tab the placed name is taken from the key
                    // after its prefix, so "prefix+Oak" with value "17" gives Placed "Oak", ItemId
                    // "17".
                    string val = tab < 0 ? kv.Value : kv.Value.Substring(0, tab);
                    all.Add(new NameMatch { ItemId = val,
                        Placed = tab < 0 ? key.Substring((byN ? MatchNamePrefix : MatchIdPrefix).Length)
                                         : kv.Value.Substring(tab + 1), ById = byI });
                }
            } catch (Exception ex) { Fault.Note("Db.ProjectNameMatches — the project's matches were not read", ex); }
            // name matches first, then id matches, each ordered by the name placed under
            all.Sort(delegate(NameMatch a, NameMatch b) {
                // false sorts before true, so name matches (ById false) come first.
                return a.ById != b.ById ? a.ById.CompareTo(b.ById) : string.Compare(a.Placed, b.Placed, StringComparison.OrdinalIgnoreCase);
            });
            return all;
        }

        /// <summary>The joined shelf tree: the standard's own shelves (main) overlaid with the
        /// project's copies (ProjectShelves.Overlay). A project that predates job_categories
        /// reads the standard's tree as it was.</summary>
        private static List<Category> TreeOn(SqliteConnection c) {
            List<Category> std = CategoriesOn(c, "main.categories");
            List<Category> proj;
            try { proj = CategoriesOn(c, "proj.job_categories"); }
            catch (Exception ex) { if (!NoSuchThing(ex)) throw; proj = new List<Category>(); }
            return ProjectShelves.Overlay(std, proj, null, null);
        }

        /// <summary>Every shelf row of a project file's own table, keyed by id (empty when it
        /// has none — a file that predates job_categories): the other end's shelf tree for
        /// PlanShelves to decide what must come along.</summary>
        private static Dictionary<string, Category> TheirShelves(SqliteConnection theirs) {
            Dictionary<string, Category> by = new Dictionary<string, Category>(StringComparer.Ordinal);
            // A file without job_categories gives an empty map rather than an error, so
            // PlanShelves then works from paths alone.
            if (!TablesOf(theirs, null).Contains("job_categories")) return by;
            using (SqliteCommand g = theirs.CreateCommand()) {
                g.CommandText = "SELECT * FROM job_categories;";
                using (SqliteDataReader r = g.ExecuteReader()) {
                    Dictionary<string, int> col = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < r.FieldCount; i++) col[r.GetName(i)] = i;
                    while (r.Read()) {
                        Func<string, string> B = delegate(string n) {
                            int k;
                            // Columns are looked up by name, case-insensitively, so a file with
                            // fewer or reordered columns still reads; a missing column or NULL
                            // reads as "".
                            return col.TryGetValue(n, out k) && !r.IsDBNull(k) ? Convert.ToString(r.GetValue(k)) : "";
                        };
                        string id = B("id");
                        // Rows without an id cannot be keyed and are dropped.
                        if (id.Length == 0) continue;
                        // A missing or non-numeric sort parses to 0.
                        int so; int.TryParse(B("sort"), out so);
                        // Blank optional fields become null, so an empty string never counts as a
                        // set colour, linetype, lineweight or kind.
                        Func<string, string> That = delegate(string n) { string t = B(n); return t.Length == 0 ? null : t; };
                        by[id] = new Category { Id = id, ParentId = That("parent_id"), Name = B("name"),
                            Sort = so, InsertColor = That("insert_color"), InsertLinetype = That("insert_linetype"),
                            InsertLineweight = That("insert_lineweight"), Kind = That("hard_kind") };
                    }
                }
            }
            return by;
        }

        private static string TheirSetting(SqliteConnection theirs, string key) {
            // Any failure, including a file with no settings table, reads as null, which the
            // caller takes as "no setting".
            try { return ScalarTextParam(theirs, "SELECT value FROM settings WHERE key=$k;", "$k", key); }
            catch { return null; }
        }

        /// <summary>Write a bring-in PLAN into the OPEN file: its new proj.job_categories rows
        /// (INSERT OR IGNORE — a row already wearing that id is never overwritten), and each
        /// placed leaf re-pointed at the id ADOPTED for it.</summary>
        private static void WriteShelfPlan(SqliteConnection c, ProjectShelves.ShelfPlan plan,
                                           IDictionary<string, string> itemOfLeaf) {
            // One timestamp is taken for the whole plan, so every row of one bring-in carries the
            // same copied_utc.
            string copiedUtc = DateTime.UtcNow.ToString("o");
            foreach (Category m in plan.NewRows) {
                using (SqliteCommand ins = c.CreateCommand()) {
                    // INSERT OR IGNORE keeps an existing row with the same id untouched, so
                    // NewRows.Count can exceed the rows actually added. FinishBroughtShelves reads
                    // the count back for that reason.
                    ins.CommandText = @"INSERT OR IGNORE INTO proj.job_categories(id,parent_id,name,sort,insert_color,insert_linetype,insert_lineweight,copied_utc,hard_kind)
                                        VALUES($i,$p,$n,$s,$c,$t,$w,$u,$k);";
                    ins.Parameters.AddWithValue("$i", m.Id);
                    ins.Parameters.AddWithValue("$p", (object)m.ParentId ?? DBNull.Value);
                    ins.Parameters.AddWithValue("$n", m.Name ?? "");
                    ins.Parameters.AddWithValue("$s", m.Sort);
                    ins.Parameters.AddWithValue("$c", (object)m.InsertColor ?? DBNull.Value);
                    ins.Parameters.AddWithValue("$t", (object)m.InsertLinetype ?? DBNull.Value);
                    ins.Parameters.AddWithValue("$w", (object)m.InsertLineweight ?? DBNull.Value);
                    ins.Parameters.AddWithValue("$u", copiedUtc);
                    // An empty Kind is stored as NULL, the same as a missing one, so TheirShelves'
                    // That() reads both back as null.
                    ins.Parameters.AddWithValue("$k", (object)(string.IsNullOrEmpty(m.Kind) ? null : m.Kind) ?? DBNull.Value);
                    ins.ExecuteNonQuery();
                }
            }
            foreach (KeyValuePair<string, string> pl in itemOfLeaf) {
                string leafKey = pl.Key, itemId = pl.Value;
                string adopted;
                // Leaves the plan gave no id (absent or blank) are skipped and their items keep
                // their current category_id and path.
                if (!plan.LeafId.TryGetValue(leafKey, out adopted) || string.IsNullOrEmpty(adopted)) continue;
                string path;
                plan.LeafPath.TryGetValue(leafKey, out path);
                ExecParam(c, "UPDATE proj.job_blocks SET category_id=$c, category_path=$p WHERE block_id=$b;",
                    "$c", adopted, "$p", path, "$b", itemId);
            }
        }

        /// <summary>The shelf half of a bring-in: read each picked item's shelf (its id when it
        /// carries one plus its path), let ProjectShelves plan the shelves the open file needs,
        /// write that plan into the open file, and collect the adopted ids plus the prefix and
        /// layer settings the other file holds for the shelves it supplied. Empty when the
        /// picked items brought no shelf at all.</summary>
        private static ShelfCarry BringShelvesIn(SqliteConnection mine, SqliteConnection theirs,
                                                 IEnumerable<BringRow> picked) {
            ShelfCarry carry = new ShelfCarry();
            Dictionary<string, Category> theirs_ = TheirShelves(theirs);
            // The leaves: the picked items that brought a shelf, keyed by the row's id
            List<ProjectShelves.ShelfLeaf> leaves = new List<ProjectShelves.ShelfLeaf>();
            Dictionary<string, string> itemOfLeaf = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (BringRow b in picked) {
                string theirsId = null; string path = b.Category;
                List<Dictionary<string, object>> brows = RowsWhere(theirs, "job_blocks", "block_id", b.Id);
                foreach (Dictionary<string, object> br in brows) {
                    object v;
                    // If the other file holds several rows for one block_id, the last non-null
                    // category_id and the last non-empty path win. The path falls back to the
                    // picked row's Category when no row gives one.
                    if (br.TryGetValue("category_id", out v) && v != null) theirsId = Convert.ToString(v);
                    if (br.TryGetValue("category_path", out v) && v != null && Convert.ToString(v).Length > 0)
                        path = Convert.ToString(v);
                }
                if (!string.IsNullOrEmpty(theirsId) || !string.IsNullOrEmpty(path)) {
                    leaves.Add(new ProjectShelves.ShelfLeaf { Key = b.Id,
                        Id = theirsId, Path = path });
                    // Leaf key and item id are both the block id here, so WriteShelfPlan re-points
                    // the same block the leaf came from.
                    itemOfLeaf[b.Id] = b.Id;
                }
            }
            // Nothing is planned or written when no picked item names a shelf; the empty carry
            // makes FinishBroughtShelves add nothing and only seed nothing.
            if (leaves.Count == 0) return carry;  // this file's items brought nothing that named a shelf
            ProjectShelves.ShelfPlan plan = ProjectShelves.PlanShelves(leaves, theirs_, TreeOn(mine),
                delegate { return Guid.NewGuid().ToString(); });
            WriteShelfPlan(mine, plan, itemOfLeaf);
            carry.Laid = plan.NewRows.Count;
            foreach (string sid in plan.LeafId.Values) if (!string.IsNullOrEmpty(sid)) carry.Shelves.Add(sid);
            // Keys of FromTheirs are ids in the open file and values are the ids the other file
            // used, so the settings are looked up under the other file's id and stored under the
            // open file's id.
            foreach (KeyValuePair<string, string> fo in plan.FromTheirs) {
                carry.Shelves.Add(fo.Key);
                string pre = TheirSetting(theirs, CatCodeKey + fo.Value);
                if (pre != null) carry.Prefix[fo.Key] = pre;
                string lay = TheirSetting(theirs, CatLayerKey + fo.Value);
                if (lay != null) carry.Layer[fo.Key] = lay;
            }
            return carry;
        }

        /// <summary>The open file's half of a brought shelf tree: prefixes the file did not
        /// already know, layer settings the same way, then each brought shelf seeded.
        /// rowsBefore is this file's shelf-row count BEFORE the pass. Returns how many shelf
        /// rows the pass added (the plan's count when the read-back fails).</summary>
        private static int FinishBroughtShelves(ShelfCarry carry, int rowsBefore) {
            if (carry == null) return 0;
            try {
                Dictionary<string, string> fresh = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, string> kv in carry.Prefix)
                    if (ProjectCategoryCode(kv.Key) == null) fresh[kv.Key] = kv.Value;
                if (fresh.Count > 0) SetProjectCategoryCodes(fresh);
                foreach (KeyValuePair<string, string> kv in carry.Layer)
                    if (ProjectCategoryLayer(kv.Key, out _)) { /* the file already knows this id */ }
                    else SetSetting(CatLayerKey + kv.Key, (kv.Value ?? "").Trim());
            } catch (Exception ex) {
                Fault.Note("Db.BringInApply — the shelves came, their prefixes or layers did not; the Codes window and The Standard set them", ex);
            }
            // Seeding and the change notices run even when the prefix or layer step failed, so the
            // shelves still appear without their codes.
            foreach (string id in carry.Shelves) SeedShelfOf(id);
            LibraryChanged();
            InvalidateJobCopies();
            // The count is read back after the writes rather than taken from the plan, because
            // ignored inserts add no row. Math.Max keeps it from going negative if rows were
            // removed in the meantime; if the read-back throws, the plan's count is returned.
            try { return Math.Max(0, ProjectShelfRowCount() - rowsBefore); }
            catch { return carry.Laid; }
        }

        /// <summary>How many shelf ROWS this project holds, read back for FinishBroughtShelves's
        /// count. Read-only; a file that predates job_categories counts 0.</summary>
        private static int ProjectShelfRowCount() {
            if (ScopeId().Length == 0) return 0;
            using (SqliteConnection c = Open()) {
                try { return Convert.ToInt32(ScalarText(c, "SELECT COUNT(*) FROM proj.job_categories;") ?? "0"); }
                catch (Exception ex) { if (NoSuchThing(ex)) return 0; throw; }
            }
        }

        /// <summary>Once per project: rebuild the shelves of items whose shelf the project does
        /// not hold from the path each item carries, then record the marker so the pass is not
        /// repeated. A failure is noted and the pass is tried again on the next open.</summary>
        internal static void ShelvesByPathOnce(string pid) {
            try {
                if (string.IsNullOrEmpty(pid) || ProjectMeta(pid, ShelvesByPathMarker) == "1") return;
                int rebuilt = RebuildShelvesByPath(pid);
                // The marker is written before the note and whatever the count, so a project with
                // nothing to rebuild is never scanned again. The marker is skipped only when
                // something above throws, which leaves the pass to run on the next open.
                SetProjectMeta(pid, ShelvesByPathMarker, "1");   // recorded even at 0 — the question is asked once, not on every open
                if (rebuilt > 0)
                    Fault.Act("project › " + rebuilt + " shelf(s) its items sat on without the project holding them rebuilt from the path each item carries, once; the project file was copied onto Before a Change first (robot session 14, Change 1)");
            } catch (Exception ex) {
                Fault.Note("Db.ShelvesByPathOnce — the shelves of items brought in earlier were not rebuilt; tried again next open (those items read under Not on This Project's Shelves meanwhile)", ex);
            }
        }

        internal static int RebuildShelvesByPath(string pid) {
            // ScopeId is compared ordinally with pid, so the rebuild only touches the project
            // currently in scope; a call for any other project returns 0 without opening a file.
            if (ScopeId().Length == 0 || !string.Equals(ScopeId(), pid, StringComparison.Ordinal)) return 0;
            EnsureCreated();
            ProjectShelves.ShelfPlan plan;
            Dictionary<string, string> itemOfLeaf = new Dictionary<string, string>(StringComparer.Ordinal);
            using (SqliteConnection c = Open()) {
                List<Category> tree;
                try { tree = TreeOn(c); }
                catch (Exception ex) { if (NoSuchThing(ex)) return 0; throw; }
                HashSet<string> ids = new HashSet<string>(System.Linq.Enumerable.Select(tree, t => t.Id), StringComparer.Ordinal);
                List<ProjectShelves.ShelfLeaf> leaves = new List<ProjectShelves.ShelfLeaf>();
                // While the depth is above zero the project's rows are read as stored, so an item
                // whose shelf id does not resolve in the joined tree is still seen here. The
                // finally block always restores the depth, even when the read throws.
                _jobCopyDepth++;  // read the project's rows raw
                try {
                    using (SqliteCommand g = c.CreateCommand()) {
                        g.CommandText = "SELECT block_id, COALESCE(category_id,''), COALESCE(category_path,'') FROM proj.job_blocks;";
                        using (SqliteDataReader r = g.ExecuteReader()) {
                            while (r.Read()) {
                                string cid = r.GetString(1), path = r.GetString(2);
                                // An item whose id is found in the joined tree (standard plus
                                // project copies) needs nothing. A blank id or an id the tree
                                // lacks falls through to the path check, and a non-blank
                                // unresolved id is still handed to the plan.
                                if (cid.Length > 0 && ids.Contains(cid)) continue;  // the shelf the item sits on resolves
                                if (path.Trim().Length == 0) continue;              // nothing to name a shelf from
                                leaves.Add(new ProjectShelves.ShelfLeaf { Key = r.GetString(0), Id = cid.Length == 0 ? null : cid, Path = path });
                                itemOfLeaf[r.GetString(0)] = r.GetString(0);
                            }
                        }
                    }
                } finally { _jobCopyDepth--; }
                if (leaves.Count == 0) return 0;
                plan = ProjectShelves.PlanShelves(leaves, null, tree,
                    delegate { return Guid.NewGuid().ToString(); });
                // The file is copied before any write, and a failed copy throws before BEGIN, so
                // no shelf row is ever added without the copy in place. The throw lands in
                // ShelvesByPathOnce, which then leaves the marker unwritten.
                if (CopyBeforeShelfKinds(c, "proj", ProjectWords(pid) + " Before Shelves", ProjectExt(pid)) == null)
                    throw new IOException("the project file could not be copied onto Before a Change, so its shelves were not rebuilt");
                // BEGIN IMMEDIATE takes the write lock up front, so the inserts and the
                // re-pointing of items commit together or roll back together. A failed rollback is
                // swallowed so the original exception is the one rethrown.
                Exec(c, "BEGIN IMMEDIATE;");
                try { WriteShelfPlan(c, plan, itemOfLeaf); Exec(c, "COMMIT;"); }
                catch { try { Exec(c, "ROLLBACK;"); } catch { } throw; }
            }
            // Several items can be adopted onto one shelf, so ids are made distinct and each shelf
            // is seeded once. Seeding happens only after the connection is closed and the write
            // committed.
            foreach (string sid in System.Linq.Enumerable.Distinct(plan.LeafId.Values, StringComparer.Ordinal))
                if (!string.IsNullOrEmpty(sid)) SeedShelfOf(sid);
            LibraryChanged();
            InvalidateJobCopies();
            return plan.NewRows.Count;
        }

        public static string HomeBuildMark(string pid) {
            string path;
            try { path = ProjectFileOf(pid); } catch { return null; }
            return BuildMarkOfFile(path);
        }

        // The build mark is cached by exact (path, LastWriteTimeUtc ticks, length), so a
        // changed file is read again; HomeMarkGate guards both halves.
        public static string BuildMarkOfFile(string path) {
            if (string.IsNullOrEmpty(path)) return null;
            try {
                FileInfo fi = new FileInfo(path);
                if (!fi.Exists) return null;
                // A file held open elsewhere gives no answer, cached or fresh.
                if (HeldOnDisk(path)) return null;
                // Time and length are taken before the lock and the read, so a file that changes
                // during the read is cached under its older stamp and is read again on the next
                // call.
                long ticks = fi.LastWriteTimeUtc.Ticks, sz = fi.Length;
                lock (HomeMarkGate)
                    if (string.Equals(_homeMarkPath, path, StringComparison.OrdinalIgnoreCase) && _homeMarkTicks == ticks && _homeMarkSize == sz)
                        return _homeMark;
                // A missing build_mark is cached as "", so a readable file without a mark answers
                // "" while an unreadable one answers null.
                String v = MetaByPath(path, "build_mark") ?? "";
                lock (HomeMarkGate) { _homeMarkPath = path; _homeMarkTicks = ticks; _homeMarkSize = sz; _homeMark = v; }
                return v;
            } catch { return null; }
        }

        // SayLine — passes a line to Db's Say path; warn picks the tone.
        public static void SayLine(string text, bool warn) { Say(text, warn); }

        /// <summary>Says ReadingRefusal at most once a minute, and only when ManySeats is on.</summary>
        internal static void SayReadingRefused() {
            try {
                if (!ManySeats.On) return;
                DateTime now = DateTime.UtcNow;
                // The check and the stamp are set under one lock, so two threads cannot both pass
                // within the same minute.
                lock (HomeMarkGate) { if ((now - _readingSaidAt).TotalSeconds < 60) return; _readingSaidAt = now; }
                Say(ReadingRefusal, false);
            } catch { }
        }

        // Numbers written as invariant round-trip text.
        private static string Inv(double v) { return v.ToString("R", System.Globalization.CultureInfo.InvariantCulture); }

        // ---- Variant build-ups ----
        // One variant's own ordered, named build-up layers, stored in variant_layers per
        // block, variant and project, grouped into build-ups by stack.

        /// <summary>A variant's build-up layers in order (by stack, then sort). Empty list when
        /// there are none. GetVariantBuildUps groups them by build-up.</summary>
        public static List<BuildUpLayer> GetVariantLayers(string blockId, string variantKey) {
            List<BuildUpLayer> list = new List<BuildUpLayer>();
            if (string.IsNullOrEmpty(blockId)) return list;
            EnsureCreated();
            string pid = CurProjectId();
            using (SqliteConnection c = Open())
                ReadLayers(c, blockId, variantKey, pid, list);
            return list;
        }

        /// <summary>Read the rows of one variant for the given project id.</summary>
        internal static void ReadLayers(SqliteConnection c, string blockId, string variantKey,
                                        string pid, List<BuildUpLayer> list) {
            using (SqliteCommand g = c.CreateCommand()) {
                g.CommandText = @"SELECT id,sort,kind,is_item,name,function,thickness_mm,
                                           pattern,scale,angle,color,linetype,global_width,
                                           description,shapes,origin_x,origin_y,
                                           stack,stack_name,material_id,paper_mm
                                    FROM variant_layers
                                    WHERE block_id=$b AND variant_key=$v AND project_id=$p
                                    ORDER BY COALESCE(stack,0), sort;";
                g.Parameters.AddWithValue("$b", blockId);
                // A null variant key or project id is matched as "", the same value the save
                // writes for them.
                g.Parameters.AddWithValue("$v", variantKey ?? "");
                g.Parameters.AddWithValue("$p", pid ?? "");
                using (SqliteDataReader r = g.ExecuteReader()) {
                    while (r.Read()) {
                        BuildUpLayer l = new BuildUpLayer {
                            Id = r.GetString(0),
                            Sort = r.IsDBNull(1) ? 0 : r.GetInt32(1),
                            Kind = r.IsDBNull(2) ? "band" : r.GetString(2),
                            IsItem = !r.IsDBNull(3) && r.GetInt32(3) != 0,
                            Name = r.IsDBNull(4) ? "" : r.GetString(4),
                            Function = r.IsDBNull(5) ? null : r.GetString(5),
                            ThicknessMm = r.IsDBNull(6) ? 0.0 : r.GetDouble(6),
                            Pattern = r.IsDBNull(7) ? null : r.GetString(7),
                            Scale = r.IsDBNull(8) ? 1.0 : r.GetDouble(8),
                            Angle = r.IsDBNull(9) ? 0.0 : r.GetDouble(9),
                            Color = r.IsDBNull(10) ? null : r.GetString(10),
                            Linetype = r.IsDBNull(11) ? null : r.GetString(11),
                            GlobalWidth = r.IsDBNull(12) ? 0.0 : r.GetDouble(12),
                            Description = r.IsDBNull(13) ? null : r.GetString(13),
                            Shapes = r.IsDBNull(14) ? 0.0 : r.GetDouble(14),
                            OriginX = r.IsDBNull(15) ? 0.0 : r.GetDouble(15),
                            OriginY = r.IsDBNull(16) ? 0.0 : r.GetDouble(16),
                            Stack = r.IsDBNull(17) ? 0 : r.GetInt32(17),
                            StackName = r.IsDBNull(18) ? "" : r.GetString(18),
                            MaterialId = r.IsDBNull(19) ? null : r.GetString(19),
                            PaperMm = r.IsDBNull(20) ? 0.0 : r.GetDouble(20) };
                        // Empty strings from storage are folded into null for these three fields,
                        // since the save writes null values as "".
                        if (string.IsNullOrEmpty(l.Pattern)) l.Pattern = null;
                        if (string.IsNullOrEmpty(l.Linetype)) l.Linetype = null;
                        if (string.IsNullOrEmpty(l.MaterialId)) l.MaterialId = null;
                        list.Add(l);
                    }
                }
            }
        }

        /// <summary>A variant's build-up layers GROUPED by stack.</summary>
        public static List<VariantBuildUp> GetVariantBuildUps(string blockId, string variantKey) {
            return GroupBuildUps(GetVariantLayers(blockId, variantKey));
        }

        public static List<VariantBuildUp> GetVariantBuildUpsOf(string projectId, string blockId, string variantKey) {
            List<BuildUpLayer> layers = new List<BuildUpLayer>();
            if (string.IsNullOrEmpty(blockId)) return new List<VariantBuildUp>();
            EnsureCreated();
            // A null project id reads the rows saved with an empty project id, through that
            // project's own connection.
            string pid = projectId ?? "";
            using (SqliteConnection c = OpenForProject(pid))
                ReadLayers(c, blockId, variantKey, pid, layers);
            return GroupBuildUps(layers);
        }

        /// <summary>Layers grouped into build-ups by stack — a pure function. Build-ups are
        /// renumbered from 0; one with no recorded name is called "On Grade" when first,
        /// "Build-Up 2", "Build-Up 3" beyond.</summary>
        public static List<VariantBuildUp> GroupBuildUps(IEnumerable<BuildUpLayer> layers) {
            SortedDictionary<int, VariantBuildUp> byStack = new SortedDictionary<int, VariantBuildUp>();
            if (layers != null) {
                foreach (BuildUpLayer l in layers) {
                    if (l == null) continue;
                    VariantBuildUp bu;
                    if (!byStack.TryGetValue(l.Stack, out bu)) {
                        bu = new VariantBuildUp { Index = l.Stack, Name = l.StackName };
                        byStack[l.Stack] = bu;
                    }
                    // The first layer seen may carry no stack name while a later layer of the same
                    // stack does; the first non-blank name wins, so one named row is enough to
                    // name the whole build-up.
                    if (string.IsNullOrWhiteSpace(bu.Name) && !string.IsNullOrWhiteSpace(l.StackName)) bu.Name = l.StackName;
                    bu.Layers.Add(l);
                }
            }
            List<VariantBuildUp> list = new List<VariantBuildUp>(byStack.Values);
            for (int i = 0; i < list.Count; i++) {
                // Stacks arrive sorted by the SortedDictionary, so renumbering keeps their
                // relative order but closes any gaps. An unnamed second group therefore becomes
                // "Build-Up 2" whatever stack number it had on disk.
                list[i].Index = i;
                if (string.IsNullOrWhiteSpace(list[i].Name))
                    list[i].Name = i == 0 ? "On Grade" : "Build-Up " + (i + 1);
                // The layers are rewritten to the renumbered index and final name, so a caller
                // that saves the groups back stores contiguous stacks. For example, stacks 0, 2
                // and 5 come out as 0, 1 and 2.
                foreach (BuildUpLayer l in list[i].Layers) { l.Stack = i; l.StackName = list[i].Name; }
            }
            return list;
        }

        /// <summary>Save a variant's whole build-up list in one transaction (full replace of the
        /// variant's rows). Order in the list = build-up order; each build-up's layers keep
        /// theirs. At most 3 build-ups, each with a distinct name.</summary>
        public static void SaveVariantBuildUps(string blockId, string variantKey, List<VariantBuildUp> buildUps) {
            List<BuildUpLayer> flat = new List<BuildUpLayer>();
            if (buildUps != null) {
                // The limit is checked before any name, so an oversized list is refused without
                // touching the database. Null entries still count toward the three.
                if (buildUps.Count > 3)
                    throw new ArgumentException("A variant holds at most 3 build-ups; " + buildUps.Count + " were given.");
                HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < buildUps.Count; i++) {
                    VariantBuildUp bu = buildUps[i]; if (bu == null) continue;
                    // A blank name gets the same default GroupBuildUps gives by position, so two
                    // unnamed entries are "On Grade" and "Build-Up 2" and do not collide; names
                    // are compared ignoring case.
                    string nm = string.IsNullOrWhiteSpace(bu.Name)
                        ? (i == 0 ? "On Grade" : "Build-Up " + (i + 1)) : bu.Name.Trim();
                    if (!names.Add(nm)) throw new ArgumentException("Two build-ups are both called " + nm + ".");
                    // Stack is set from the list position, including skipped nulls, so a null at
                    // position 1 leaves a gap that a later read renumbers away.
                    foreach (BuildUpLayer l in bu.Layers) { if (l == null) continue; l.Stack = i; l.StackName = nm; flat.Add(l); }
                }
            }
            SaveVariantLayers(blockId, variantKey, flat);
        }

        /// <summary>Flat save — every layer keeps its own Stack number (or stack 0 when
        /// unset).</summary>
        public static void SaveVariantLayers(string blockId, string variantKey, List<BuildUpLayer> layers) {
            if (string.IsNullOrEmpty(blockId)) return;
            EnsureCreated();
            string pid = CurProjectId();
            using (SqliteConnection c = Open()) {
                Exec(c, "BEGIN IMMEDIATE;");
                try {
                    SaveVariantLayersOn(c, blockId, variantKey, pid, layers);
                    Exec(c, "COMMIT;");
                } catch { try { Exec(c, "ROLLBACK;"); } catch { } throw; }
            }
        }

        /// <summary>Replace the variant's rows using an EXISTING connection/transaction —
        /// callers own the BEGIN/COMMIT around this. Nothing here reads the current-project
        /// scope — pid is the caller's.</summary>
        private static void SaveVariantLayersOn(SqliteConnection c, string blockId, string variantKey,
                                                string proj, List<BuildUpLayer> layers) {
            // The delete comes first, so a save is a full replace: layers absent from the list are
            // removed, and a null list clears the variant.
            ExecParam(c, @"DELETE FROM variant_layers
                           WHERE block_id=$b AND variant_key=$v AND project_id=$p;",
                "$b", blockId, "$v", variantKey ?? "", "$p", proj);
            if (layers == null) return;
            HashSet<int> used = new HashSet<int>();
            foreach (BuildUpLayer l in layers)
                if (l != null) used.Add(l.Stack < 0 ? 0 : l.Stack);
            // This check runs after the delete; it only leaves rows untouched when the caller
            // rolls back, which SaveVariantLayers does on the rethrow.
            if (used.Count > 3)
                throw new ArgumentException("A variant holds at most 3 build-ups.");
            Dictionary<int, int> sort = new Dictionary<int, int>();
            foreach (BuildUpLayer l in layers) {
                if (l == null) continue;
                int stack = l.Stack < 0 ? 0 : l.Stack;
                // The counter restarts at 0 for each stack, so a list whose layers run stack 0, 1,
                // 0, 1 is written with sorts 0, 0, 1, 1: each build-up keeps its own order and the
                // caller's interleaving does not matter.
                int so = sort.TryGetValue(stack, out so) ? so + 1 : 0;
                sort[stack] = so;
                string stackName = string.IsNullOrWhiteSpace(l.StackName)
                    ? (stack == 0 ? "On Grade" : "") : l.StackName.Trim();
                ExecParam(c, @"INSERT INTO variant_layers
                                 (id,block_id,variant_key,project_id,sort,kind,is_item,name,
                                  function,thickness_mm,pattern,scale,angle,color,linetype,
                                  global_width,description,shapes,origin_x,origin_y,
                                  stack,stack_name,material_id,paper_mm)
                               VALUES($id,$b,$v,$p,$s,$k,$it,$n,$f,$t,$pa,$sc,$a,$col,$lt,
                                      $gw,$d,$sh,$ox,$oy,$st,$sn,$m,$pm);",
                    "$id", string.IsNullOrEmpty(l.Id) ? Guid.NewGuid().ToString("N") : l.Id,
                    "$b", blockId, "$v", variantKey ?? "", "$p", proj,
                    "$s", so.ToString(CultureInfo.InvariantCulture),
                    "$k", l.Kind ?? "band", "$it", l.IsItem ? "1" : "0", "$n", l.Name ?? "",
                    "$f", l.Function ?? "",
                    "$t", l.IsMembrane ? "0" : Inv(l.ThicknessMm),
                    "$pa", l.Pattern ?? "", "$sc", Inv(l.Scale <= 0 ? 1.0 : l.Scale),
                    "$a", Inv(l.Angle), "$col", l.Color ?? "", "$lt", l.Linetype ?? "",
                    "$gw", Inv(l.GlobalWidth), "$d", l.Description ?? "",
                    "$sh", Inv(l.Shapes), "$ox", Inv(l.OriginX), "$oy", Inv(l.OriginY),
                    "$st", stack.ToString(CultureInfo.InvariantCulture),
                    "$sn", stackName, "$m", l.MaterialId ?? "", "$pm", Inv(l.PaperMm < 0 ? 0.0 : l.PaperMm));
            }
        }
    }
}
