using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using LandscapeSuite.Core;

namespace LandscapeSuite.Data
{
    /// <summary>The Suite's one data library — shared by layout, planner and the extension.</summary>
    public static partial class Db
    {
        // ---------------- project snapshots / rename compensation ----------------

        /// <summary>Snapshot a RENAMED variant's saved rates for a rename compensation, with the
        /// copy-depth guard raised while the rates are taken.</summary>
        public static JobSnapshot SnapshotVariantForRename(string blockId, string variantKey)
        {
            var snap = SnapshotVariant(blockId, variantKey);
            // The guard is raised only while the rates are taken, after the variant itself has
            // been snapshotted, and the finally brings it back down even when the read throws.
            _jobCopyDepth++;
            // The rate rows are keyed by the block id joined directly to the variant key, with no
            // separator between them.
            try { using (var c = Open()) KeepRows(c, snap, "boq_rates", "project_id=$p AND item_key=$k", "$p", snap.ProjectId, "$k", blockId + variantKey); }
            finally { _jobCopyDepth--; }
            return snap;
        }

        // ---------------- the project's own COUNTING state ----------------

        /// <summary>Is a settings key one of the project's own counting rules? The catcode_ /
        /// hs_appcode_ families + the named keys.</summary>
        public static bool IsCodeRuleKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (key.StartsWith(CatCodeKey, StringComparison.Ordinal)
                || key.StartsWith("hs_appcode_", StringComparison.Ordinal)) return true;
            foreach (var k in CodeRuleKeys())
                if (string.Equals(k, key, StringComparison.Ordinal)) return true;
            return false;
        }

        private static IEnumerable<string> CodeRuleKeys()
        {
            yield return "hs_code_mode"; yield return "ss_code_mode"; yield return "lt_code_mode";
            yield return "fn_code_mode"; yield return "sched_group"; yield return "hs_variant_code_pattern";
            // each domain's own letters / rule / case
            foreach (var d in new[] { "hard", "soft", "light", "furn" })
            { yield return PlantCode.LettersKey(d); yield return PlantCode.IncCatKey(d); yield return PlantCode.CaseKey(d); }
        }

        /// <summary>The project's own counting rules and codes, as they were, for a rename undo.
        /// Only the counting-rule keys and the project's code rows.</summary>
        public static JobSnapshot SnapshotCodeState()
        {
            EnsureCreated();
            string pid = ScopeId();
            if (pid.Length == 0) throw new InvalidOperationException("No project is open.");
            var snap = new JobSnapshot { ProjectId = pid, BlockId = "", VariantKey = "" };
            using (var c = Open())
            {
                KeepRows(c, snap, "project_codes", "project_id=$p", "$p", pid);
                var keys = new List<string>(CodeRuleKeys());
                // The prefix families are matched with substr and length instead of LIKE, so an
                // underscore in a prefix is not treated as a wildcard.
                var where = new System.Text.StringBuilder("substr(key,1,length($cat))=$cat OR substr(key,1,length($app))=$app");
                var ps = new List<string> { "$cat", CatCodeKey, "$app", "hs_appcode_" };
                // Each named key gets its own numbered parameter ($k0, $k1 …), and the name and
                // value pairs are appended in the order KeepRows receives them.
                for (int i = 0; i < keys.Count; i++) { where.Append(" OR key=$k").Append(i); ps.Add("$k" + i); ps.Add(keys[i]); }
                KeepRows(c, snap, "proj.settings", where.ToString(), ps.ToArray());
            }
            return snap;
        }

        public static void RestoreCodeState(JobSnapshot s)
        {
            if (s == null) throw new ArgumentNullException(nameof(s));
            EnsureCreated();
            // A snapshot restores only onto the project it was taken from; the ordinal comparison
            // also refuses when no project is open.
            if (!string.Equals(ScopeId(), s.ProjectId, StringComparison.Ordinal))
                throw new InvalidOperationException("Another project is open now — the codes go back only on the project they were saved on.");
            GuardWrite();
            try
            {
                using (var c = Open())
                {
                    // BEGIN IMMEDIATE takes the write lock before the first row, so the restore
                    // lands whole or, after the rollback, not at all.
                    Exec(c, "BEGIN IMMEDIATE;");
                    try { foreach (var r in s.Rows) PutRows(c, r); Exec(c, "COMMIT;"); }
                    catch { try { Exec(c, "ROLLBACK;"); } catch { } throw; }
                }
            }
            finally { DropProjSet(); LibraryChanged(); CountEngine.VariantMapChanged(); }
        }

        /// <summary>The office's annotation standard register: one table, seeded ONCE with the
        /// suite's own defaults. Re-runnable.</summary>
        internal static void CreateAnnoStandard(SqliteConnection c) {
            Exec(c, AnnoStandardDdl);
            long n = 0;
            // The standard is seeded only when the table is empty, so an office that has edited
            // its own standard is never overwritten on a re-run.
            using (var cmd = c.CreateCommand()) { cmd.CommandText = "SELECT COUNT(*) FROM main.anno_standard;"; object s = cmd.ExecuteScalar(); if (s != null && s != DBNull.Value) n = Convert.ToInt64(s, System.Globalization.CultureInfo.InvariantCulture); }
            if (n == 0) WriteAnnoRows(c, AnnoStandard.Defaults());
        }

        /// <summary>The two columns added to the standard's table
        /// (<see cref="AnnoStyle.Width"/>, <see cref="AnnoStyle.Annotative"/>).</summary>
        internal static void AddAnnoWidthColumns(SqliteConnection c) {
            Exec(c, AnnoStandardDdl);
            if (!ColumnExists(c, "anno_standard", "width"))
                Exec(c, "ALTER TABLE main.anno_standard ADD COLUMN width REAL NOT NULL DEFAULT 1;");
            if (!ColumnExists(c, "anno_standard", "annotative"))
                Exec(c, "ALTER TABLE main.anno_standard ADD COLUMN annotative INTEGER NOT NULL DEFAULT -1;");
        }

        /// <summary>Whether a table carries the width and annotative columns — a database that has not been opened on
        /// this version has not.</summary>
        private static bool AnnoHasWidth(SqliteConnection c) {
            // Any fault in the column check reads as the narrow layout, so reads and writes fall
            // back to the thirteen original columns.
            try { return ColumnExists(c, "anno_standard", "width") && ColumnExists(c, "anno_standard", "annotative"); }
            catch { return false; }
        }

        /// <summary>Write standard rows (new id per row). The CALLER owns the transaction.</summary>
        private static void WriteAnnoRows(SqliteConnection c, IList<AnnoStyle> std) {
            // The insert is chosen from the columns the table holds, so rows can still be written
            // to a database that has not been widened.
            bool wide = AnnoHasWidth(c);
            foreach (var a in std) {
                using (var i = c.CreateCommand()) {
                    i.CommandText = wide
                        ? "INSERT INTO main.anno_standard(id,family,name,office_name,font,paper_mm,bold,text_style,linetype,weight,arrow,used_for,sort,width,annotative)\r\n                            VALUES($i,$f,$n,$o,$t,$p,$b,$s,$l,$w,$a,$u,$r,$wd,$an);"
                        : "INSERT INTO main.anno_standard(id,family,name,office_name,font,paper_mm,bold,text_style,linetype,weight,arrow,used_for,sort)\r\n                            VALUES($i,$f,$n,$o,$t,$p,$b,$s,$l,$w,$a,$u,$r);";
                    i.Parameters.AddWithValue("$i", Guid.NewGuid().ToString());
                    i.Parameters.AddWithValue("$f", a.Family ?? "Text");
                    i.Parameters.AddWithValue("$n", (a.Name ?? "").Trim());
                    i.Parameters.AddWithValue("$o", (a.OfficeName ?? "").Trim());
                    i.Parameters.AddWithValue("$t", a.Font ?? "");
                    i.Parameters.AddWithValue("$p", a.PaperMm);
                    i.Parameters.AddWithValue("$b", a.Bold ? 1 : 0);
                    i.Parameters.AddWithValue("$s", a.TextStyle ?? "");
                    i.Parameters.AddWithValue("$l", a.Linetype ?? "");
                    i.Parameters.AddWithValue("$w", a.Weight ?? "");
                    i.Parameters.AddWithValue("$a", a.Arrow);
                    i.Parameters.AddWithValue("$u", a.UsedFor ?? "");
                    i.Parameters.AddWithValue("$r", a.Sort);
                    if (wide) { i.Parameters.AddWithValue("$wd", AnnoStyle.WidthOr1(a.Width)); i.Parameters.AddWithValue("$an", a.Annotative); }
                    i.ExecuteNonQuery();
                }
            }
        }

        /// <summary>The OFFICE's own annotation standard, in its own register order. An empty or absent
        /// table reads as the suite's own defaults.</summary>
        public static List<AnnoStyle> GetAnnoStandardOffice() {
            var s = new List<AnnoStyle>();
            try {
                EnsureCreated();
                using (var c = Open()) {
                    bool wide = AnnoHasWidth(c);
                    using (var q = c.CreateCommand()) {
                        q.CommandText = wide
                            ? "SELECT family,name,office_name,font,paper_mm,bold,text_style,linetype,weight,arrow,used_for,sort,width,annotative\r\n                                        FROM main.anno_standard ORDER BY sort, family, name COLLATE NOCASE;"
                            : "SELECT family,name,office_name,font,paper_mm,bold,text_style,linetype,weight,arrow,used_for,sort\r\n                                        FROM main.anno_standard ORDER BY sort, family, name COLLATE NOCASE;";
                        using (var r = q.ExecuteReader()) while (r.Read()) {
                            Func<int, string> str = i => r.IsDBNull(i) ? "" : r.GetString(i);
                            Func<int, double> real = i => r.IsDBNull(i) ? 0.0 : r.GetDouble(i);
                            s.Add(new AnnoStyle {
                                Family = str(0), Name = str(1), OfficeName = str(2), Font = str(3),
                                PaperMm = real(4), Bold = !r.IsDBNull(5) && r.GetInt64(5)!=0, TextStyle = str(6),
                                Linetype = str(7), Weight = str(8), Arrow = real(9), UsedFor = str(10),
                                Sort = r.IsDBNull(11) ? 0 : (int)r.GetInt64(11),
                                Width = wide && !r.IsDBNull(12) && r.GetDouble(12) > 0 ? r.GetDouble(12) : 1.0,
                                Annotative = wide && !r.IsDBNull(13) ? (int)r.GetInt64(13) : -1 }); }
                    }
                }
            } catch (Exception ex) { if (!NoSuchThing(ex)) Fault.Note("Db.GetAnnoStandardOffice — the office's annotation standard was not read (the suite's own stands)", ex); }
            // An empty table, or one that could not be read, gives the suite's own defaults, so a
            // caller never gets an empty standard.
            return s.Count > 0 ? s : AnnoStandard.Defaults();
        }

        /// <summary>SAVE the office's own standard in one transaction — false + the first fault on a
        /// fault.</summary>
        public static bool SaveAnnoStandardOffice(IList<AnnoStyle> std, out string error) {
            error = null;
            var faults = AnnoStandard.Faults(std);
            // The standard is checked before the database is touched, and the first fault found is
            // the one reported.
            if (faults.Count > 0) { error = faults[0]; return false; }
            try {
                EnsureCreated();
                using (var c = Open()) { using (var t = c.BeginTransaction()) { Exec(c, AnnoStandardDdl);
                    // The whole register is replaced inside a single transaction, so a failed
                    // write leaves the old rows in place.
                    Exec(c, "DELETE FROM main.anno_standard;"); WriteAnnoRows(c, std); t.Commit(); } }
                LibraryChanged(); return true;
            } catch (Exception ex) { Fault.Note("Db.SaveAnnoStandardOffice", ex); error = ex.Message; return false; }
        }

        /// <summary>THIS project's own copy of the standard, or null when the job is not carrying one.</summary>
        public static List<AnnoStyle> GetAnnoStandardProject() {
            if (ScopeId().Length == 0 || !IsProjectOverride(AnnoProjectKey)) return null;
            var s = AnnoStandard.Unpack(GetSetting(AnnoProjectKey));
            // A stored copy that unpacks to nothing counts as no copy, so the office's standard
            // applies instead.
            return s.Count > 0 ? s : null;
        }

        /// <summary>The standard in force — the project's own copy, else the office's.</summary>
        public static List<AnnoStyle> GetAnnoStandard() { return GetAnnoStandardProject() ?? GetAnnoStandardOffice(); }

        /// <summary>Save a job-only standard — it reaches the office nowhere.</summary>
        public static bool SaveAnnoStandardProject(IList<AnnoStyle> std, out string error) {
            error = null;
            if (ScopeId().Length == 0) { error = "No project is open — the project's copy is a project's own."; return false; }
            var faults = AnnoStandard.Faults(std);
            if (faults.Count > 0) { error = faults[0]; return false; }
            SetSetting(AnnoProjectKey, AnnoStandard.Pack(std));
            return true;
        }

        /// <summary>Take the office's standard into the open project.</summary>
        public static void TakeOfficeAnnoStandard() {
            if (ScopeId().Length == 0) return;
            SetSetting(AnnoProjectKey, AnnoStandard.Pack(GetAnnoStandardOffice()));
        }

        /// <summary>The one-time fold of the office's standard into a project — a missed moment
        /// folds again on the next call (idempotent).</summary>
        internal static void AnnoStandardOnce(string pid) {
            try {
                // The marker is checked first, so the fold runs at most once for each project.
                if (string.IsNullOrEmpty(pid) || ProjectMeta(pid, AnnoStandardMarker) == "1") return;
                bool took = false;
                // The office's standard is copied only when the project asked for is the one open
                // and the project does not already carry its own copy.
                if (ScopeId().Length > 0 && string.Equals(ScopeId(), pid, StringComparison.Ordinal) && !IsProjectOverride(AnnoProjectKey)) {
                    SetSetting(AnnoProjectKey, AnnoStandard.Pack(GetAnnoStandardOffice()));
                    took = true;
                }
                // The marker is set even when nothing was copied, such as when the project already
                // had a copy, so the fold is not attempted again; a throw before this line leaves
                // the marker unset and the fold is retried on the next open.
                SetProjectMeta(pid, AnnoStandardMarker, "1");
                if (took) Fault.Act("project › the office's annotation standard taken into the project once, so the office no longer reaches it (AN1, v133)");
            } catch (Exception ex) { Fault.Note("Db.AnnoStandardOnce — the annotation standard was not laid into the project; tried again next open (the office's stands meanwhile)", ex); }
        }

        // ===================================================================================
        // PLANT IDENTIFICATION — a block the user already has in the drawing
        // ===================================================================================

        private static double ToMm(double n, string unit)
        {
            switch ((unit ?? "").Trim().ToLowerInvariant())
            {
                case "m": return n * 1000.0;
                case "cm": return n * 10.0;
                case "mm": return n;
                // An unknown or empty unit falls through unscaled, so "120" and "120 mm" both give
                // 120.
                default: return n;   // a bare number needs context; assume mm
            }
        }

        /// <summary>
        /// The plausible range is 10 mm to 12 m inclusive; anything outside reads as no value
        /// rather than a wrong size, so "0.5 cm" (5 mm) is dropped.
        /// </summary>
        private static double? Sane(double mm) => mm >= 10 && mm <= 12000 ? (double?)mm : null;

        /// <summary>
        /// Read a block's own authored dimension label into millimetres. ACCEPTS —
        ///   "Height 120mm Width 90 Depth 60", "H:120 W:90 D:60 cm", "120x90x60", "80x160x80 cm",
        ///   "Ø45 x60 cm", "Height 160cm Dia 45cm",
        /// in mm / cm / m (bare numbers taken as mm). A value outside the plausible range is left null.
        /// </summary>
        public static ArticleDims ParseArticleDims(string text)
        {
            var d = new ArticleDims();
            if (string.IsNullOrWhiteSpace(text)) return d;
            double? h = null, w = null, dp = null, ln = null, dia = null;

            foreach (System.Text.RegularExpressions.Match m in DimLabelled.Matches(text))
            {
                double n;
                // A decimal comma is turned into a point and the number is parsed with the
                // invariant culture, so "1,2 m" gives 1200 mm whatever the machine's locale is.
                if (!double.TryParse(m.Groups["n"].Value.Replace(',', '.'),
                        System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out n)) continue;
                var v = Sane(ToMm(n, m.Groups["u"].Value));
                if (v == null) continue;
                string k = m.Groups["k"].Value.Trim().ToLowerInvariant();
                // Only the first plausible value of each kind is kept; a later repeat of the same
                // label is ignored.
                if (k == "height" || k == "h") { if (h == null) h = v; }
                else if (k == "width" || k == "w") { if (w == null) w = v; }
                else if (k == "depth" || k == "d" || k == "thickness" || k == "t") { if (dp == null) dp = v; }
                else if (k == "length" || k == "l") { if (ln == null) ln = v; }
                else if (k.StartsWith("dia") || k == "ø") { if (dia == null) dia = v; }
            }
            d.HeightMm = h; d.WidthMm = w; d.DepthMm = dp;
            // A length fills the width first and the depth only when a width was already labelled,
            // so "Length 200 Width 90" gives width 90 and depth 200.
            if (ln != null) { if (d.WidthMm == null) d.WidthMm = ln; else if (d.DepthMm == null) d.DepthMm = ln; }
            // A diameter stands for both plan sides, so "Dia 45cm" with no width or depth gives
            // width 450 and depth 450 mm; a labelled width or depth is kept.
            if (dia != null) { if (d.WidthMm == null) d.WidthMm = dia; if (d.DepthMm == null) d.DepthMm = dia; }
            // The unlabelled "AxBxC" form is tried only when no labelled value survived, so a
            // label that mixes both forms keeps its labelled values and ignores the triple.
            if (d.Any) return d;

            var t = DimTriple.Match(text);
            if (t.Success)
            {
                string u = t.Groups["u"].Value;
                double a, b, c;
                if (double.TryParse(t.Groups["a"].Value.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out a)
                 && double.TryParse(t.Groups["b"].Value.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out b)
                 && double.TryParse(t.Groups["c"].Value.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out c))
                { d.WidthMm = Sane(ToMm(a, u)); d.DepthMm = Sane(ToMm(b, u)); d.HeightMm = Sane(ToMm(c, u)); }
            }
            return d;
        }

        /// <summary>
        /// Read each stored article's <c>dims</c> text into the three dimension columns for the
        /// rows that hold none. Never overwrites a value already held; idempotent.
        /// </summary>
        internal static void BackfillArticleDims(SqliteConnection c)
        {
            var rows = new List<KeyValuePair<string, string>>();
            using (var q = c.CreateCommand())
            {
                // Only rows with a non-blank dims text and all three size columns null are read,
                // so a row with even one size already set is never overwritten and a second run
                // finds nothing left to do.
                q.CommandText = "SELECT id, dims FROM light_variants WHERE dims IS NOT NULL AND TRIM(dims) <> ''   AND height_mm IS NULL AND width_mm IS NULL AND depth_mm IS NULL;";
                using (var r = q.ExecuteReader())
                    while (r.Read()) rows.Add(new KeyValuePair<string, string>(r.IsDBNull(0) ? null : r.GetString(0), r.IsDBNull(1) ? null : r.GetString(1)));
            }
            int filled = 0;
            using (var tx = c.BeginTransaction())
            {
                foreach (var row in rows)
                {
                    // A row without an id cannot be addressed by the UPDATE, so it is skipped.
                    if (string.IsNullOrEmpty(row.Key)) continue;
                    ArticleDims d = ParseArticleDims(row.Value);
                    if (!d.Any) continue;
                    using (var u = c.CreateCommand())
                    {
                        u.Transaction = tx;
                        u.CommandText = "UPDATE light_variants SET height_mm=$h, width_mm=$w, depth_mm=$d WHERE id=$k;";
                        u.Parameters.AddWithValue("$h", (object)d.HeightMm ?? DBNull.Value);
                        u.Parameters.AddWithValue("$w", (object)d.WidthMm ?? DBNull.Value);
                        u.Parameters.AddWithValue("$d", (object)d.DepthMm ?? DBNull.Value);
                        u.Parameters.AddWithValue("$k", row.Key);
                        u.ExecuteNonQuery();
                    }
                    // Only rows that the parser could read are counted, so the note can show fewer
                    // filled rows than were read.
                    filled++;
                }
                tx.Commit();
            }
            // The count is written after the commit, as a plain note such as "12 of 15"; a failure
            // to write it is swallowed and leaves the filled sizes in place.
            try { ExecParam(c, "INSERT INTO settings(key,value) VALUES($k,$v)\r\n                               ON CONFLICT(key) DO UPDATE SET value=$v;", "$k", "artdims_read", "$v", filled + " of " + rows.Count); } catch { }
        }

        // ---------------- symbols ----------------

        /// <summary>The asset folder for a symbol's figure — one folder per symbol, beside the job at
        /// <c>Items\Symbols\&lt;symbol-id&gt;\</c>.</summary>
        public static string JobSymbolFolderRel(string symbolId) => $"Items\\Symbols\\{SafeName(symbolId)}";

        public static string JobSymbolFolderAbs(string symbolId)
        {
            string items = JobItemsDir(); if (items == null || string.IsNullOrEmpty(symbolId)) return null;
            string f = System.IO.Path.Combine(items, ItemsSymbolsFolder, SafeName(symbolId));
            // The folder is created on every call, so a caller can always write into the path it
            // gets back.
            Directory.CreateDirectory(f);
            return f;
        }

        /// <summary>
        /// File a JOB-ONLY symbol into the project's own copy — a symbol a project fixes a shared
        /// one into, or a build-new with its figure already filed in <c>Items\Symbols\</c>.
        /// True on success.
        /// </summary>
        public static bool AddJobOnlySymbol(CategorySymbol sym)
        {
            if (sym == null || string.IsNullOrEmpty(sym.Id)) return false;
            EnsureCreated();
            if (ScopeId().Length == 0) return false;
            // The copy-depth guard is raised for the duration of the write and lowered in the
            // finally, even on a failure.
            _jobCopyDepth++;
            try
            {
                using (var c = Open())
                {
                    Exec(c, "BEGIN IMMEDIATE;");
                    try { WriteJobSymbolOn(c, sym, true); Exec(c, "COMMIT;"); }
                    catch { try { Exec(c, "ROLLBACK;"); } catch { } throw; }
                }
                // The cached job copies are cleared only after the commit succeeds.
                InvalidateJobCopies();
                return true;
            }
            catch (Exception ex) { Fault.Note($"Db.AddJobOnlySymbol({sym.Id}) — the project did not file its own symbol", ex); return false; }
            finally { _jobCopyDepth--; }
        }

        /// <summary>
        /// Every symbol filed ONLY in the project's OWN copy, sorted by name. Empty when no
        /// project is open; never the office's own symbols.
        /// </summary>
        public static List<CategorySymbol> GetJobOnlySymbols()
        {
            var list = new List<CategorySymbol>();
            try
            {
                EnsureCreated();
                if (ScopeId().Length == 0) return list;
                var own = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var c = Open())
                using (var q = c.CreateCommand())
                {
                    q.CommandText = "SELECT id FROM category_symbols;";
                    using (var r = q.ExecuteReader()) while (r.Read()) if (!r.IsDBNull(0)) own.Add(r.GetString(0));
                }
                foreach (var kv in CopySymbols())
                {
                    // A symbol whose id is also in the office's table is the office's own and is
                    // left out, with case ignored, to match the set comparer.
                    if (own.Contains(kv.Key)) continue;
                    CategorySymbol s = JobSymbol(kv.Key);
                    if (s != null) list.Add(s);
                }
                list.Sort((a, b) => string.Compare(a.Name ?? "", b.Name ?? "", StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex) { Fault.Note("Db.GetJobOnlySymbols — this project's own symbols are not listed", ex); }
            return list;
        }

        /// <summary>The id of a project-own block symbol in a category whose NAME matches, so a
        /// re-pick finds the same figure instead of stacking a duplicate. Null when the project
        /// holds none of that name.</summary>
        public static string JobOnlySymbolNamed(string categoryId, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (var s in GetJobOnlySymbols())
                if (s != null && !s.IsHatch && !s.IsLinear
                    && string.Equals(s.CategoryId ?? "", categoryId ?? "", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
                    return s.Id;
            return null;
        }

        /// <summary>Is this symbol filed in the project's OWN copy only — i.e. no symbol with the same
        /// id lives in the office's own symbol table? Fails SAFE: any read trouble reads as
        /// not-job-only.</summary>
        public static bool IsJobOnlySymbol(string symbolId)
        {
            if (string.IsNullOrEmpty(symbolId)) return false;
            try
            {
                EnsureCreated();
                if (ScopeId().Length == 0 || JobSymbol(symbolId) == null) return false;
                using (var c = Open()) using (var q = c.CreateCommand())
                {
                    q.CommandText = "SELECT 1 FROM category_symbols WHERE id=$i LIMIT 1;";
                    q.Parameters.AddWithValue("$i", symbolId);
                    // No office row with this id means the symbol exists only in the project's
                    // copy.
                    return q.ExecuteScalar() == null;   // no office row → its copy is the project's own
                }
            }
            catch (Exception ex) { Fault.Note("Db.IsJobOnlySymbol", ex); return false; }
        }

        /// <summary>The suite's own HIDDEN pattern folder — where a crosshatch pattern's
        /// own .pat/.lin land when they must be files AutoCAD reads. Creates it on demand when asked;
        /// null when no project is open.</summary>
        public static string JobPatternsDir(bool create)
        {
            try
            {
                if (ScopeId().Length == 0) return null;
                // When asked to create the folder and that fails, null is returned instead of a
                // path that does not exist.
                if (create && ThisPc.EnsurePatterns() == null) return null;
                return PatternsDir;
            }
            catch (Exception ex) { Fault.Note("Db.JobPatternsDir — the hidden pattern folder", ex); return null; }
        }

        /// <summary>The block bound to an article size, or null when the size is unbound or no
        /// project is open. The key lives in the project's own settings.</summary>
        public static string SizeBlockOf(string sizeId)
        {
            if (string.IsNullOrEmpty(sizeId)) return null;
            try
            {
                if (ScopeId().Length == 0) return null;
                string v = GetSetting(SizeBlockPrefix + sizeId);
                return string.IsNullOrEmpty(v) ? null : v;
            }
            catch (Exception ex) { Fault.Note("Db.SizeBlockOf", ex); return null; }
        }

        /// <summary>
        /// Bind (or, with a null <paramref name="symbolId"/>, unbind) an article size to a block
        /// symbol in the project's OWN settings ONLY. No open project: nothing.
        /// </summary>
        public static void SetSizeBlock(string sizeId, string symbolId)
        {
            if (string.IsNullOrEmpty(sizeId) || ScopeId().Length == 0) return;
            if (string.IsNullOrEmpty(symbolId)) DropSetting(SizeBlockPrefix + sizeId);
            else SetSetting(SizeBlockPrefix + sizeId, symbolId);
        }

        // ---------------- block → article ASSIGNMENT (φ8) ----------------

        /// <summary>The block bound to the article size a variant key names — what the swap's
        /// resolver uses to recognise "this block is bound". Null when the key is not on any of the
        /// article's own sizes.</summary>
        public static string SizeBlockForKey(string itemId, string variantKey)
        {
            if (string.IsNullOrEmpty(itemId) || string.IsNullOrEmpty(variantKey)) return null;
            try
            {
                string baseLabel, dims, wood, finish;
                CountEngine.SplitVariantKey(variantKey, out baseLabel, out dims, out wood, out finish);
                foreach (var s in GetBlockSizes(itemId) ?? new List<BlockSize>())
                {
                    if (s == null) continue;
                    // An exact match on the size's own key wins straight away; otherwise the base
                    // label and finish decide.
                    if (!string.Equals(FurnitureSizes.KeyOf(s), variantKey, StringComparison.OrdinalIgnoreCase))
                    {   // the wood/base-split variants the swap builds count too (026707): a block
                        // picked out of a dims+wood variant resolves with its wood sides; the base
                        // + finish belonging to THIS size's own row are enough to recognise it
                        if (string.IsNullOrEmpty(baseLabel) || !string.Equals(FurnitureSizes.LabelOf(s), baseLabel, StringComparison.OrdinalIgnoreCase)) continue;
                        if (!string.Equals((s.Finish ?? "").Trim(), (finish ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                    }
                    // The first size that matches is the one whose block is returned, so the order
                    // of the sizes decides between near matches.
                    return SizeBlockOf(s.Id);
                }
            }
            catch (Exception ex) { Fault.Note("Db.SizeBlockForKey", ex); }
            return null;
        }

        /// <summary>The project's OWN settings key for a block NAME — upper-cased and trimmed, so the
        /// swap, the panel and the creator agree on one key.</summary>
        public static string AssignNameKey(string blockName)
            => AssignNamePrefix + (blockName ?? "").Trim().ToUpperInvariant();

        /// <summary>The project's own ASSIGNED article for a block NAME, or null when the block has
        /// no assignment in the project's OWN copy.</summary>
        public static string AssignedItemForName(string blockName)
        {
            if (string.IsNullOrEmpty(blockName)) return null;
            try
            {
                if (ScopeId().Length == 0) return null;
                string v = GetSetting(AssignNameKey(blockName));
                return string.IsNullOrEmpty(v) ? null : v;
            }
            catch (Exception ex) { Fault.Note("Db.AssignedItemForName", ex); return null; }
        }

        /// <summary>Remember (or, with a null/empty <paramref name="itemId"/>, forget) a block-NAME →
        /// article assignment in the project's OWN settings.</summary>
        public static void RememberAssignedName(string blockName, string itemId)
        {
            if (string.IsNullOrEmpty(blockName) || ScopeId().Length == 0) return;
            string key = AssignNameKey(blockName);
            if (string.IsNullOrEmpty(itemId)) DropSetting(key);
            else SetSetting(key, itemId);
        }

        /// <summary>The HATCH-PATTERN → article settings key — the hatch's
        /// own pattern key, upper-cased and trimmed.</summary>
        public static string AssignHatchKey(string hatchKey)
            => AssignHatchPrefix + (hatchKey ?? "").Trim().ToUpperInvariant();

        /// <summary>The project's own ASSIGNED article for a hatch — a proposer, never a replacer:
        /// the swap's list puts it first, the artist still picks.</summary>
        public static string AssignedItemForHatch(string hatchKey, out string variantKey)
        {
            variantKey = "";
            if (string.IsNullOrEmpty(hatchKey)) return null;
            try
            {
                if (ScopeId().Length == 0) return null;
                string id;
                LandscapeSuite.Core.AssignRules.SplitRemembered(GetSetting(AssignHatchKey(hatchKey)), out id, out variantKey);
                return id;
            }
            catch (Exception ex) { Fault.Note("Db.AssignedItemForHatch", ex); return null; }
        }

        /// <summary>Remember (or, with a null/empty id, forget) a hatch-pattern → article assignment
        /// in the project's OWN settings.</summary>
        public static void RememberAssignedHatch(string hatchKey, string itemId, string variantKey)
        {
            if (string.IsNullOrEmpty(hatchKey) || ScopeId().Length == 0) return;
            string key = AssignHatchKey(hatchKey);
            string val = LandscapeSuite.Core.AssignRules.RememberedValue(itemId, variantKey);
            // When the stored value comes out empty the key is removed rather than stored blank.
            if (string.IsNullOrEmpty(val)) DropSetting(key); else SetSetting(key, val);
        }

        /// <summary>Every hatch-pattern assignment the project holds, read ONCE (pattern key →
        /// remembered value). Case-insensitive keys.</summary>
        public static Dictionary<string, string> AssignedHatches()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string pid = ScopeId();
                if (pid.Length == 0) return map;
                // The project's settings are read under the settings lock, so a concurrent write
                // cannot change the map while it is being walked.
                lock (SettingsLock)
                    foreach (var kv in ProjSet(pid))
                        if (kv.Key != null && kv.Key.StartsWith(AssignHatchPrefix, StringComparison.Ordinal) && !string.IsNullOrEmpty(kv.Value))
                            map[kv.Key.Substring(AssignHatchPrefix.Length)] = kv.Value;
            }
            catch (Exception ex) { Fault.Note("Db.AssignedHatches", ex); }
            return map;
        }
    }
}
