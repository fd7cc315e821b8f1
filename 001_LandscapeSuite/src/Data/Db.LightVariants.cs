using System;
using System.Collections.Generic;
using System.Globalization;
using LandscapeSuite.Core;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data
{
    /// <summary>
    /// Light specification variants: the project's own additions and overrides to the
    /// library's variants, the light_variants table, and per-variant beam and mark settings.
    /// </summary>
    public static partial class Db
    {
        // ---- additions -----------------------------------------------------
        // Settings-backed: job-added rows are kept per library block id, and each
        // variant's override document is kept under JobEditKey + its id.

        /// <summary>
        /// Apply one variant's override document onto its fields. A field the document
        /// does not carry keeps its current value.
        /// </summary>
        internal static void ApplyJobEditFrom(LightVariant v, string raw)
        {
            if (v == null || string.IsNullOrEmpty(raw))
            {
                return;
            }
            Json.Node j = Json.Parse(raw);
            if (j == null)
            {
                return;
            }
            string s;
            // A null from J leaves the field as it is, so a document holding only "beam" changes
            // only Beam.
            if ((s = J(j, "code")) != null) v.Code = s;
            if ((s = J(j, "label")) != null) v.Label = s;
            if ((s = J(j, "wattage")) != null) v.Wattage = s;
            if ((s = J(j, "lumen")) != null) v.Lumen = s;
            if ((s = J(j, "cct")) != null) v.Cct = s;
            if ((s = J(j, "cri")) != null) v.Cri = s;
            if ((s = J(j, "beam")) != null) v.Beam = s;
            if ((s = J(j, "ip")) != null) v.Ip = s;
            if ((s = J(j, "ik")) != null) v.Ik = s;
            if ((s = J(j, "dims")) != null) v.Dims = s;
            if ((s = J(j, "materials")) != null) v.Materials = s;
            if ((s = J(j, "finish")) != null) v.Finish = s;
            if ((s = J(j, "mounting")) != null) v.Mounting = s;
            if ((s = J(j, "notes")) != null) v.Notes = s;
        }

        /// <summary>
        /// Is this a row the project added to the block? Kept as a function so the answer
        /// has one definition however many callers ask for it.
        /// </summary>
        public static bool IsJobLightVariant(string blockId, string id)
        {
            try
            {
                // An empty id never matches a job row, so it is reported as a library row.
                if (string.IsNullOrEmpty(id))
                {
                    return false;
                }
                foreach (LightVariant a in ReadJobAdds(blockId))
                {
                    if (string.Equals(a.Id, id, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex) { Fault.Note("Db.IsJobLightVariant — treated as a library code, which is the safe answer", ex); }
            return false;
        }

        /// <summary>Does this variant carry an override in this job? Cheap — it is the existence of its key.</summary>
        public static bool HasJobLightEdit(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return false;
            }
            // An empty value counts as no override, which is exactly what ClearJobLightEdit and a
            // no-difference save leave behind.
            return !string.IsNullOrEmpty(GetSetting(JobEditKey + id));
        }

        /// <summary>
        /// Add a variant to a library family, in this job. Returns the row's id, which is
        /// generated here when the row has none.
        /// </summary>
        public static string AddJobLightVariant(LightVariant lv)
        {
            if (lv == null || string.IsNullOrEmpty(lv.BlockId))
            {
                return null;
            }
            if (string.IsNullOrEmpty(lv.Id))
            {
                // The id is set on lv before the write, so the returned id, the stored row and the
                // caller's object all agree.
                lv.Id = Guid.NewGuid().ToString();
            }

            List<LightVariant> all = ReadJobAdds(lv.BlockId);
            all.Add(lv);
            WriteJobAdds(lv.BlockId, all);
            return lv.Id;
        }

        /// <summary>
        /// Write one variant's fields into this job. A job-added row is replaced in the
        /// job's list; for a library row only the fields that differ from the library's
        /// value are stored, so the override records only genuine deviations.
        /// </summary>
        public static void SaveJobLightVariant(LightVariant lv)
        {
            if (lv == null || string.IsNullOrEmpty(lv.Id))
            {
                return;
            }
            // A job-added row lives in the job's own list.
            List<LightVariant> adds = ReadJobAdds(lv.BlockId);
            // A job-added row is replaced whole, with no diffing, because it has no library row to
            // differ from.
            for (int i = 0; i < adds.Count; i++)
            {
                if (string.Equals(adds[i].Id, lv.Id, StringComparison.Ordinal))
                {
                    adds[i] = lv;
                    WriteJobAdds(lv.BlockId, adds);
                    return;
                }
            }

            // When no library row has this id, baseV stays null and every non-empty field is
            // written as an override.
            LightVariant baseV = null;
            foreach (LightVariant b in GetLibraryLightVariants(lv.BlockId))
            {
                if (string.Equals(b.Id, lv.Id, StringComparison.Ordinal))
                {
                    baseV = b;
                    break;
                }
            }

            var sb = new System.Text.StringBuilder();
            sb.Append('{');
            Action<string, string, string> put = delegate (string key, string mine, string theirs)
            {
                // Null and "" compare equal here, so a field the library leaves null and the job
                // leaves empty is not recorded as an override.
                if (!string.Equals(mine ?? "", theirs ?? "", StringComparison.Ordinal))
                {
                    // A field cleared in the job is stored as "", and ApplyJobEditFrom then
                    // applies that empty string over the library's value.
                    Json.Prop(sb, key, mine ?? "", true);
                }
            };
            put("code",      lv.Code,      baseV == null ? null : baseV.Code);
            put("label",     lv.Label,     baseV == null ? null : baseV.Label);
            put("wattage",   lv.Wattage,   baseV == null ? null : baseV.Wattage);
            put("lumen",     lv.Lumen,     baseV == null ? null : baseV.Lumen);
            put("cct",       lv.Cct,       baseV == null ? null : baseV.Cct);
            put("cri",       lv.Cri,       baseV == null ? null : baseV.Cri);
            put("beam",      lv.Beam,      baseV == null ? null : baseV.Beam);
            put("ip",        lv.Ip,        baseV == null ? null : baseV.Ip);
            put("ik",        lv.Ik,        baseV == null ? null : baseV.Ik);
            put("dims",      lv.Dims,      baseV == null ? null : baseV.Dims);
            put("materials", lv.Materials, baseV == null ? null : baseV.Materials);
            put("finish",    lv.Finish,    baseV == null ? null : baseV.Finish);
            put("mounting",  lv.Mounting,  baseV == null ? null : baseV.Mounting);
            put("notes",     lv.Notes,     baseV == null ? null : baseV.Notes);
            // If the last property written left a trailing comma, it is dropped so the document
            // parses as JSON.
            if (sb.Length > 1 && sb[sb.Length - 1] == ',')
            {
                sb.Length--;
            }
            sb.Append('}');

            // An override with no differing fields serialises to "{}" (length 2). That is stored
            // as "", so HasJobLightEdit reports false once every field matches the library again.
            SetSetting(JobEditKey + lv.Id, sb.Length <= 2 ? "" : sb.ToString());
        }

        /// <summary>Drop one variant's override, returning its fields to the library's.</summary>
        public static void ClearJobLightEdit(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                SetSetting(JobEditKey + id, "");
            }
        }

        /// <summary>
        /// Remove a row the job added, together with its per-variant settings.
        /// Returns false when the id is not one of the job's rows.
        /// </summary>
        public static bool RemoveJobLightVariant(string blockId, string id)
        {
            List<LightVariant> all = ReadJobAdds(blockId);
            for (int i = 0; i < all.Count; i++)
            {
                if (string.Equals(all[i].Id, id, StringComparison.Ordinal))
                {
                    all.RemoveAt(i);
                    WriteJobAdds(blockId, all);
                    // The row's settings do not outlive the row they decorate.
                    try
                    {
                        // These four keys are the per-variant settings this file defines: mark
                        // symbol, beam angle, beam throw and override document.
                        SetSetting(VarSymKey + id, "");
                        SetSetting("pj_beamdeg_" + id, "");
                        SetSetting(BeamThrowPrefix + id, "");
                        SetSetting(JobEditKey + id, "");
                    }
                    catch { /* the row is gone; the residue waits for the next remove */ }
                    return true;
                }
            }
            return false;
        }

        /// <summary>How many variants this block has, without reading the rows.</summary>
        public static int CountLightVariants(string blockId)
        {
            EnsureCreated();
            if (string.IsNullOrEmpty(blockId)) return 0;
            using (SqliteConnection con = Open())
            using (SqliteCommand cmd = con.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM light_variants WHERE block_id=$b;";
                cmd.Parameters.AddWithValue("$b", blockId);
                object o = cmd.ExecuteScalar();
                // The NULL and DBNull guards turn any empty scalar result into 0.
                return o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o);
            }
        }

        /// <summary>Append one variant to a block. BlockId must be set; a missing Id is generated.</summary>
        public static void AddLightVariant(LightVariant lv)
        {
            EnsureCreated();
            if (lv == null || string.IsNullOrEmpty(lv.BlockId)) return;
            using (SqliteConnection con = Open())
            using (SqliteCommand cmd = con.CreateCommand())
            {
                cmd.CommandText =
                    @"INSERT INTO light_variants
                    (id,block_id,code,label,wattage,lumen,cct,cri,beam,ip,ik,dims,
                     materials,finish,mounting,notes,cad_url,datasheet_url,ies_url,
                     source_url,page_url,sort,height_mm,width_mm,depth_mm)
                    VALUES($id,$b,$co,$la,$w,$lm,$cct,$cri,$be,$ip,$ik,$di,
                           $ma,$fi,$mo,$no,$cad,$ds,$ies,$src,$pg,$s,$hm,$wm,$dm);";
                // The generated id goes only into the row. It is not written back to lv, so the
                // caller does not learn it.
                cmd.Parameters.AddWithValue("$id",  string.IsNullOrEmpty(lv.Id) ? Guid.NewGuid().ToString() : lv.Id);
                cmd.Parameters.AddWithValue("$b",   lv.BlockId);
                cmd.Parameters.AddWithValue("$co",  (object)lv.Code      ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$la",  (object)lv.Label     ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$w",   (object)lv.Wattage   ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$lm",  (object)lv.Lumen     ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$cct", (object)lv.Cct       ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$cri", (object)lv.Cri       ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$be",  (object)lv.Beam      ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$ip",  (object)lv.Ip        ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$ik",  (object)lv.Ik        ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$di",  (object)lv.Dims      ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$ma",  (object)lv.Materials ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$fi",  (object)lv.Finish    ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$mo",  (object)lv.Mounting  ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$no",  (object)lv.Notes     ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$cad", (object)lv.CadUrl    ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$ds",  (object)lv.DatasheetUrl ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$ies", (object)lv.IesUrl    ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$src", (object)lv.SourceUrl ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$pg",  (object)lv.PageUrl   ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$s",   lv.Sort);
                BindDims(cmd, lv);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Append many variants in one transaction: all rows are written, or none.</summary>
        public static void AddLightVariants(IEnumerable<LightVariant> rows)
        {
            EnsureCreated();
            if (rows == null) return;
            using (SqliteConnection con = Open())
            {
                // IMMEDIATE takes the write lock before the first insert, so no other writer can
                // get in partway through the batch. The batch is then committed once.
                Exec(con, "BEGIN IMMEDIATE;");
                try
                {
                    foreach (LightVariant lv in rows)
                    {
                        // Rows without a BlockId are skipped rather than failing the batch, so the
                        // remaining rows are still written.
                        if (lv == null || string.IsNullOrEmpty(lv.BlockId)) continue;
                        using (SqliteCommand cmd = con.CreateCommand())
                        {
                            cmd.CommandText =
                                @"INSERT INTO light_variants
                                (id,block_id,code,label,wattage,lumen,cct,cri,beam,ip,ik,dims,
                                 materials,finish,mounting,notes,cad_url,datasheet_url,ies_url,
                                 source_url,page_url,sort,height_mm,width_mm,depth_mm)
                                VALUES($id,$b,$co,$la,$w,$lm,$cct,$cri,$be,$ip,$ik,$di,
                                       $ma,$fi,$mo,$no,$cad,$ds,$ies,$src,$pg,$s,$hm,$wm,$dm);";
                            cmd.Parameters.AddWithValue("$id",  string.IsNullOrEmpty(lv.Id) ? Guid.NewGuid().ToString() : lv.Id);
                            cmd.Parameters.AddWithValue("$b",   lv.BlockId);
                            cmd.Parameters.AddWithValue("$co",  (object)lv.Code      ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("$la",  (object)lv.Label     ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("$w",   (object)lv.Wattage   ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("$lm",  (object)lv.Lumen     ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("$cct", (object)lv.Cct       ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("$cri", (object)lv.Cri       ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("$be",  (object)lv.Beam      ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("$ip",  (object)lv.Ip        ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("$ik",  (object)lv.Ik        ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("$di",  (object)lv.Dims      ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("$ma",  (object)lv.Materials ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("$fi",  (object)lv.Finish    ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("$mo",  (object)lv.Mounting  ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("$no",  (object)lv.Notes     ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("$cad", (object)lv.CadUrl    ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("$ds",  (object)lv.DatasheetUrl ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("$ies", (object)lv.IesUrl    ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("$src", (object)lv.SourceUrl ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("$pg",  (object)lv.PageUrl   ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("$s",   lv.Sort);
                            BindDims(cmd, lv);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    Exec(con, "COMMIT;");
                }
                catch
                {
                    // The rollback's own failure is swallowed so that the rethrown exception is
                    // the insert's.
                    try { Exec(con, "ROLLBACK;"); } catch { /* the failure that matters is the first */ }
                    throw;
                }
            }
        }

        /// <summary>
        /// Set the manufacturer links on a block's rows with the given code. Only rows whose
        /// links differ are written. Returns true when any row changed.
        /// </summary>
        public static bool SetLightVariantLinks(string blockId, string code,
            string cadUrl, string datasheetUrl, string iesUrl, string sourceUrl, string pageUrl)
        {
            EnsureCreated();
            if (string.IsNullOrEmpty(blockId) || string.IsNullOrEmpty(code)) return false;
            using (SqliteConnection con = Open())
            using (SqliteCommand cmd = con.CreateCommand())
            {
                cmd.CommandText =
                    @"UPDATE light_variants
                                       SET cad_url=$cad, datasheet_url=$ds,
                                           ies_url=$ies, source_url=$src, page_url=$pg
                                     WHERE block_id=$b AND code=$co
                                       AND (IFNULL(cad_url,'')       <> $cad
                                         OR IFNULL(datasheet_url,'') <> $ds
                                         OR IFNULL(ies_url,'')       <> $ies
                                         OR IFNULL(source_url,'')    <> $src
                                         OR IFNULL(page_url,'')      <> $pg);";
                cmd.Parameters.AddWithValue("$b", blockId);
                cmd.Parameters.AddWithValue("$co", code);
                cmd.Parameters.AddWithValue("$cad", cadUrl ?? "");
                cmd.Parameters.AddWithValue("$ds", datasheetUrl ?? "");
                cmd.Parameters.AddWithValue("$ies", iesUrl ?? "");
                cmd.Parameters.AddWithValue("$src", sourceUrl ?? "");
                cmd.Parameters.AddWithValue("$pg", pageUrl ?? "");
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Fill one column on the rows with each code, without overwriting any value a row
        /// already holds. Returns the number of rows written.
        /// </summary>
        public static int FillLightVariantBlanks(string field, IEnumerable<KeyValuePair<string, string>> byCode)
        {
            EnsureCreated();
            if (byCode == null) return 0;
            // The column is checked against a fixed list, never taken unchecked from the caller.
            if (!string.Equals(field, "finish", StringComparison.Ordinal)
             && !string.Equals(field, "cct", StringComparison.Ordinal)
             && !string.Equals(field, "cri", StringComparison.Ordinal)
             && !string.Equals(field, "materials", StringComparison.Ordinal))
            {
                throw new ArgumentException("not a fillable column: " + field, "field");
            }
            int n = 0;
            using (SqliteConnection con = Open())
            using (SqliteTransaction tx = con.BeginTransaction())
            {
                // The updates match on code alone, across every block, and all of them commit
                // together in one transaction.
                foreach (KeyValuePair<string, string> kv in byCode)
                {
                    // A whitespace-only value is skipped so that a fill never writes a blank into
                    // a row it treats as empty.
                    if (string.IsNullOrEmpty(kv.Key) || string.IsNullOrWhiteSpace(kv.Value)) continue;
                    using (SqliteCommand cmd = con.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = "UPDATE light_variants SET " + field +
                            "=$v " +
                            " WHERE code=$c AND TRIM(COALESCE(" + field + ",'')) = '';";
                        cmd.Parameters.AddWithValue("$v", kv.Value.Trim());
                        cmd.Parameters.AddWithValue("$c", kv.Key.Trim());
                        n += cmd.ExecuteNonQuery();
                    }
                }
                // If an update throws, disposing the transaction without this commit rolls back
                // every write made so far.
                tx.Commit();
            }
            return n;
        }

        /// <summary>
        /// Overwrite one column on the rows with each code where it holds another value.
        /// Returns the number of rows that changed.
        /// </summary>
        public static int CorrectLightVariants(string field, IEnumerable<KeyValuePair<string, string>> byCode)
        {
            EnsureCreated();
            if (byCode == null) return 0;
            if (!string.Equals(field, "finish", StringComparison.Ordinal)
             && !string.Equals(field, "cct", StringComparison.Ordinal)
             && !string.Equals(field, "cri", StringComparison.Ordinal)
             && !string.Equals(field, "materials", StringComparison.Ordinal))
            {
                throw new ArgumentException("not a correctable column: " + field, "field");
            }
            int n = 0;
            using (SqliteConnection con = Open())
            using (SqliteTransaction tx = con.BeginTransaction())
            {
                foreach (KeyValuePair<string, string> kv in byCode)
                {
                    if (string.IsNullOrEmpty(kv.Key) || string.IsNullOrWhiteSpace(kv.Value)) continue;
                    using (SqliteCommand cmd = con.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // "Already right" is as much a no-op as a guarded write — count only the rows it moves.
                        cmd.CommandText = "UPDATE light_variants SET " + field +
                            "=$v " +
                            " WHERE code=$c AND TRIM(COALESCE(" + field + ",'')) <> $v;";
                        cmd.Parameters.AddWithValue("$v", kv.Value.Trim());
                        cmd.Parameters.AddWithValue("$c", kv.Key.Trim());
                        n += cmd.ExecuteNonQuery();
                    }
                }
                tx.Commit();
            }
            return n;
        }

        /// <summary>
        /// Like <see cref="FillLightVariantBlanks"/>, but keyed by the rows' page or source
        /// URL rather than by their code.
        /// </summary>
        public static int FillLightVariantBlanksByPage(string field, IEnumerable<KeyValuePair<string, string>> byPage)
        {
            EnsureCreated();
            if (byPage == null) return 0;
            if (!string.Equals(field, "finish", StringComparison.Ordinal)
             && !string.Equals(field, "cct", StringComparison.Ordinal)
             && !string.Equals(field, "cri", StringComparison.Ordinal)
             && !string.Equals(field, "materials", StringComparison.Ordinal))
            {
                throw new ArgumentException("not a fillable column: " + field, "field");
            }
            int n = 0;
            using (SqliteConnection con = Open())
            using (SqliteTransaction tx = con.BeginTransaction())
            {
                foreach (KeyValuePair<string, string> kv in byPage)
                {
                    if (string.IsNullOrEmpty(kv.Key) || string.IsNullOrWhiteSpace(kv.Value)) continue;
                    using (SqliteCommand cmd = con.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText =
                            "UPDATE light_variants SET " + field + "=$v " +
                            " WHERE (TRIM(COALESCE(page_url,''))=$u OR TRIM(COALESCE(source_url,''))=$u) " +
                            "   AND TRIM(COALESCE(" + field + ",'')) = '';";
                        cmd.Parameters.AddWithValue("$v", kv.Value.Trim());
                        cmd.Parameters.AddWithValue("$u", kv.Key.Trim());
                        n += cmd.ExecuteNonQuery();
                    }
                }
                tx.Commit();
            }
            return n;
        }

        /// <summary>
        /// Store the datasheet URL for every row of a block with the given product code.
        /// A null URL clears the link.
        /// </summary>
        public static void SetLightVariantDatasheet(string blockId, string code, string url)
        {
            EnsureCreated();
            if (string.IsNullOrEmpty(blockId) || string.IsNullOrEmpty(code)) return;
            using (SqliteConnection con = Open())
            using (SqliteCommand cmd = con.CreateCommand())
            {
                cmd.CommandText =
                    @"UPDATE light_variants SET datasheet_url=$ds
                                     WHERE block_id=$b AND code=$co;";
                cmd.Parameters.AddWithValue("$b", blockId);
                cmd.Parameters.AddWithValue("$co", code);
                // A null URL is bound as "", not NULL, so a cleared link reads back as an empty
                // string.
                cmd.Parameters.AddWithValue("$ds", url ?? "");
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>How far a light's beam reaches. Zero means no value has been recorded.</summary>
        public static double GetBeamThrow(string variantId)
        {
            if (string.IsNullOrEmpty(variantId)) return 0;
            double v;
            string raw = GetSetting(BeamThrowPrefix + variantId);
            // An unparsable, zero or negative value all read back as 0, the "not recorded" answer.
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0)
            {
                return v;
            }
            return 0;
        }

        /// <summary>Record a light's beam throw. Zero or less clears it.</summary>
        public static void SetBeamThrow(string variantId, double mm)
        {
            if (string.IsNullOrEmpty(variantId)) return;
            string key = BeamThrowPrefix + variantId;
            if (mm > 0)
            {
                // Invariant culture: "2700.5" read as 27005 would draw a beam 26 metres long.
                SetSetting(key, mm.ToString("0.###", CultureInfo.InvariantCulture));
            }
            else
            {
                SetSetting(key, "");
            }
        }

        /// <summary>
        /// How wide a light's beam is, in degrees. Zero means no value has been recorded
        /// (or the stored one is outside 0–360).
        /// </summary>
        public static double GetBeamAngle(string variantId)
        {
            if (string.IsNullOrEmpty(variantId)) return 0;
            double v;
            string raw = GetSetting("pj_beamdeg_" + variantId);
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                && v > 0 && v <= 360)
            {
                return v;
            }
            return 0;
        }

        /// <summary>Record a light's beam angle. 0 clears it.</summary>
        public static void SetBeamAngle(string variantId, double degrees)
        {
            if (string.IsNullOrEmpty(variantId)) return;
            // Invariant culture: "90,5" read as 905 would draw a 905-degree beam.
            SetSetting("pj_beamdeg_" + variantId,
                degrees > 0 ? degrees.ToString("0.###", CultureInfo.InvariantCulture) : "");
        }

        /// <summary>Has this light already been asked what its beam is?</summary>
        public static bool BeamAngleAsked(string variantId)
        {
            if (string.IsNullOrEmpty(variantId)) return false;
            // Any non-empty value counts as asked. MarkBeamAngleAsked writes "1".
            return !string.IsNullOrEmpty(GetSetting("pj_beamasked_" + variantId));
        }

        /// <summary>Record that this light HAS been asked, whatever the answer was.</summary>
        public static void MarkBeamAngleAsked(string variantId)
        {
            if (string.IsNullOrEmpty(variantId)) return;
            SetSetting("pj_beamasked_" + variantId, "1");
        }

        // ---- light variants — per-variant mark symbol ----------------------
        //
        // Stored per variant id in the project settings.

        public static string GetVariantMark(string variantId)
        {
            if (string.IsNullOrEmpty(variantId)) return null;
            string raw = GetSetting(VarSymKey + variantId);
            // An empty setting becomes null, so callers see a single "unset" value.
            if (!string.IsNullOrEmpty(raw)) return raw;
            return null;
        }

        /// <summary>Set a variant's mark symbol and copy that symbol into the job.</summary>
        public static void SetVariantMark(string variantId, string symbolId)
        {
            if (string.IsNullOrEmpty(variantId)) return;
            // A null symbol is stored as "", which GetVariantMark then reads back as no mark.
            SetSetting(VarSymKey + variantId, symbolId ?? "");
            CopyMarkSymbolIntoJob(variantId, symbolId);
        }

        /// <summary>Which mark this light carries.</summary>
        public static string LightMarkOf(string variantId)
        {
            return GetVariantMark(variantId);
        }

        /// <summary>
        /// A mark's symbol from this database. When it is missing and a project is open,
        /// it is copied into the job once and read again.
        /// </summary>
        public static CategorySymbol LightMarkSymbol(string symbolId)
        {
            if (string.IsNullOrEmpty(symbolId)) return null;
            CategorySymbol db = GetCategorySymbol(symbolId);
            // The copy is tried only when a project is open, and at most once per call. If it
            // fails, the result stays null.
            if (db == null && ScopeId().Length > 0)
            {
                try { if (CopySymbolIntoJob(symbolId, false)) db = GetCategorySymbol(symbolId); }
                catch (Exception ex) { Fault.Note("Db.LightMarkSymbol — the mark's symbol was not copied into the project", ex); }
            }
            return db;
        }

        /// <summary>True once the mark question has been asked for this variant — asked at most once.</summary>
        public static bool VariantMarkAsked(string variantId)
        {
            if (string.IsNullOrEmpty(variantId)) return false;
            // This uses its own key, separate from pj_beamasked_, so the mark question and the
            // beam question are tracked independently.
            return !string.IsNullOrEmpty(GetSetting("pj_varsymasked_" + variantId));
        }

        /// <summary>Record that the question has been asked for this variant.</summary>
        public static void MarkVariantMarkAsked(string variantId)
        {
            if (string.IsNullOrEmpty(variantId)) return;
            SetSetting("pj_varsymasked_" + variantId, "1");
        }
    }
}
