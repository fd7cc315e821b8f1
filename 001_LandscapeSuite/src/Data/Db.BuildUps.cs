/*
 * Reads and writes the library's build-ups and their layer stacks, finishes, layer names and block
 * size rows in SQLite, plus the per-job map that says which build-up a block variant uses. Most
 * public methods call EnsureCreated first and open their own connection for each call, so no state
 * is shared between calls except the database itself. Finishes returned to callers are the
 * library's rows with the open job's own finishes appended after them by name. Block sizes are
 * read either from the library table or from the schema-qualified proj.job_block_sizes table,
 * depending on whether the block is a job copy and whether a scope is set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data {
  public static partial class Db {
    /// <summary>Removes repeats of a name, keeping one row: the one with a
    /// picture if any of them has one, else the oldest. Cleans up libraries
    /// that collected several rows under one name before the create and pull
    /// flows stopped adding duplicates.</summary>
    static void OneRowPerName(SqliteConnection c, string table) {
      try {
        // For each row the inner SELECT picks one id per trimmed, case-folded name: rows with a
        // non-empty thumb_path sort first because the boolean is 0 for them, then lowest sort,
        // then lowest id. Every id not picked is deleted. Example: "Oak" (sort 3, thumb set) and
        // "oak " (sort 1, no thumb) share a key, and the sort-3 row is kept because it has a
        // picture.
        Exec(c, "DELETE FROM " + table + @" WHERE id NOT IN (
          SELECT (SELECT f2.id FROM " + table + @" f2
           WHERE LOWER(TRIM(f2.name))=LOWER(TRIM(f1.name))
           ORDER BY (f2.thumb_path IS NULL OR f2.thumb_path=''), f2.sort, f2.id
           LIMIT 1) FROM " + table + " f1);");
      } catch (Exception ex) {
        // Duplicates survive this time; this is noted rather than swallowed.
        Core.Fault.Note("Db.OneRowPerName — " + table
          + " keeps its duplicates this time", ex);
      }
    }

    // Job material lists — a job's own names come home with the
    // library's, so the combos offer them and the headers find them the
    // moment they are saved. A name both carry keeps the library's row.
    static void AppendOwn<T>(List<T> list, IEnumerable<T> own,
                             Func<T, string> nameOf) {
      // Names compare trimmed and case-insensitive. Library rows are kept in their order with
      // later repeats dropped, then own rows are added only for names not yet seen. Blank names
      // are always kept. Example: list [Oak, oak, ""] with own [OAK, Slate] gives [Oak, "",
      // Slate].
      var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      var kept = new List<T>();
      foreach (var x in list) {
        var k = (nameOf(x) ?? "").Trim();
        if (k.Length == 0 || seen.Add(k)) kept.Add(x);
      }
      // The list is refilled in place so the caller's reference sees the de-duplicated result.
      list.Clear();
      list.AddRange(kept);
      // A null own sequence just leaves the de-duplicated library list.
      foreach (var x in own ?? new List<T>()) {
        var k = (nameOf(x) ?? "").Trim();
        if (k.Length == 0 || seen.Add(k)) list.Add(x);
      }
    }

    /// <summary>
    /// Folds repeated finish names first, then inserts each standard finish whose name is absent,
    /// ignoring case but not surrounding spaces.
    /// </summary>
    public static void EnsureFinishes() {
      EnsureCreated();
      using (var c = Open()) {
        // glass16 v0.38: a library that built up repeat names before the
        // create/edit guards folds back to one row of each - which survives,
        // and which of several rows carries a picture, is in OneRowPerName.
        OneRowPerName(c, "finishes");
        // The set is read after the fold so a name held by several rows counts once.
        var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = c.CreateCommand()) {
          cmd.CommandText = "SELECT name FROM finishes;";
          using (var r = cmd.ExecuteReader())
            while (r.Read()) if (!r.IsDBNull(0)) have.Add(r.GetString(0));
        }
        // New standard rows get sort numbers starting from the count of names already held. With 4
        // names present, the first missing standard gets sort 4 and the next gets 5.
        int sort = have.Count;
        for (int i = 0; i < StandardFinishes.Length; i++) {
          if (have.Contains(StandardFinishes[i])) continue;
          using (var cmd = c.CreateCommand()) {
            cmd.CommandText = @"INSERT INTO finishes(id,name,thumb_path,sort)
                                            VALUES($id,$n,NULL,$s);";
            // Default GUID format with hyphens, unlike the 32-digit "N" ids used for build-ups and
            // layers.
            cmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
            cmd.Parameters.AddWithValue("$n", StandardFinishes[i]);
            cmd.Parameters.AddWithValue("$s", sort++);
            cmd.ExecuteNonQuery();
          }
        }
      }
    }

    /// <summary>
    /// Builds every build-up with its layers in two queries and no per-build-up round trip. The
    /// first query fills the list, and byId lets the second attach each layer to its owner.
    /// </summary>
    public static List<BuildUp> GetBuildUps() {
      EnsureCreated();
      var list = new List<BuildUp>();
      var byId = new Dictionary<string, BuildUp>(StringComparer.Ordinal);
      using (var c = Open()) {
        using (var cmd = c.CreateCommand()) {
          // The list order is sort, then name.
          cmd.CommandText = "SELECT id,name,notes,sort FROM build_ups ORDER BY sort,name;";
          using (var r = cmd.ExecuteReader())
            while (r.Read()) {
              var u = new BuildUp {
                Id = r.GetString(0),
                Name = r.IsDBNull(1) ? "" : r.GetString(1),
                Notes = r.IsDBNull(2) ? null : r.GetString(2),
                Sort = r.IsDBNull(3) ? 0 : r.GetInt32(3)
              };
              list.Add(u);
              byId[u.Id] = u;
            }
        }
        using (var cmd = c.CreateCommand()) {
          // Ordering by build_up_id, then sort, means each owner's Layers list fills in stack
          // order.
          cmd.CommandText = @"SELECT id,build_up_id,sort,kind,name,function,
                                               thickness_mm,pattern,scale,angle,color,
                                               linetype,global_width,description,shapes
                                        FROM build_up_layers ORDER BY build_up_id,sort;";
          using (var r = cmd.ExecuteReader())
            while (r.Read()) {
              // Null columns fall back to defaults: kind "band", scale 1.0, and 0 for numbers.
              // Text fields fall back to "" or null as written.
              var l = new BuildUpLayer {
                Id = r.GetString(0),
                BuildUpId = r.IsDBNull(1) ? "" : r.GetString(1),
                Sort = r.IsDBNull(2) ? 0 : r.GetInt32(2),
                Kind = r.IsDBNull(3) ? "band" : r.GetString(3),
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
                Shapes = r.IsDBNull(14) ? 0.0 : r.GetDouble(14)
              };
              BuildUp owner;
              // A layer whose build_up_id matches no loaded build-up is read but not returned.
              if (byId.TryGetValue(l.BuildUpId, out owner)) owner.Layers.Add(l);
            }
        }
      }
      return list;
    }

    public static string AddBuildUp(string name) {
      EnsureCreated();
      // Returns the new id so the caller can select or edit the row at once.
      string id = Guid.NewGuid().ToString("N");
      using (var c = Open())
        ExecParam(c, @"INSERT INTO build_ups(id,name,notes,sort)
                               VALUES($i,$n,'',
                                 COALESCE((SELECT MAX(sort)+1 FROM build_ups),0));",
                  "$i", id, "$n", name ?? "");
      return id;
    }

    public static void RenameBuildUp(string id, string name) {
      // A null or empty id does nothing.
      if (string.IsNullOrEmpty(id)) return;
      using (var c = Open()) ExecParam(c, "UPDATE build_ups SET name=$n WHERE id=$i;",
        "$n", name ?? "", "$i", id);
    }

    public static void DeleteBuildUp(string id) {
      if (string.IsNullOrEmpty(id)) return;
      using (var c = Open()) {
        // The build-up and its layers go together - no dangling layers.
        ExecParam(c,
          "DELETE FROM build_up_layers WHERE build_up_id=$i;", "$i", id);
        // The layers are removed before their parent row by the same id, so no layer is left
        // pointing at the deleted build-up.
        ExecParam(c, "DELETE FROM build_ups WHERE id=$i;", "$i", id);
      }
    }

    /// <summary>Replaces a build-up's layer stack with the grid as it stands.</summary>
    public static void SaveBuildUpLayers(string buildUpId,
                                         List<BuildUpLayer> layers) {
      // Save is delete-then-insert. Whatever rows the build-up had are replaced by exactly the
      // non-null entries of layers.
      if (string.IsNullOrEmpty(buildUpId)) return;
      using (var c = Open()) {
        ExecParam(c, "DELETE FROM build_up_layers WHERE build_up_id=$i;",
                  "$i", buildUpId);
        // Passing null clears the stack and stores nothing.
        if (layers == null) return;
        for (int i = 0; i < layers.Count; i++) {
          var x = layers[i];
          // Null entries are skipped but still use an index, so [a, null, b] stores sort values 0
          // and 2.
          if (x == null) continue;
          ExecParam(c, @"INSERT INTO build_up_layers(id,build_up_id,sort,kind,name,
                                       function,thickness_mm,pattern,scale,angle,color,
                                       linetype,global_width,description,shapes)
                                   VALUES($id,$b,$s,$k,$n,$f,$t,$p,$sc,$a,$col,$lt,$gw,$d,$sh);",
            "$id", string.IsNullOrEmpty(x.Id) ? Guid.NewGuid().ToString("N") : x.Id,
            "$b", buildUpId, "$s", i.ToString(CultureInfo.InvariantCulture),
            "$k", x.Kind ?? "band", "$n", x.Name ?? "", "$f", x.Function ?? "",
            "$t", x.IsMembrane ? "0" : Num(x.ThicknessMm), "$p", x.Pattern ?? "",
            "$sc", Num(x.Scale <= 0 ? 1 : x.Scale), "$a", Num(x.Angle),
            "$col", x.Color ?? "",
            "$lt", x.Linetype ?? "", "$gw", Num(x.GlobalWidth),
            "$d", x.Description ?? "", "$sh", Num(x.Shapes));
        }
      }
    }

    // ----- which make-up each block uses (glass5) -----
    static string Num(double v) {
      // The "R" round-trip format with the invariant culture always writes a '.' decimal point and
      // enough digits to read the same double back, for example 12.5 becomes "12.5" on any locale.
      return v.ToString("R", CultureInfo.InvariantCulture);
    }

    public static int CountVariantLayers(string blockId, string variantKey) {
      // Returns the length of the list GetVariantLayers gives for this block and variant key.
      return GetVariantLayers(blockId, variantKey).Count;
    }

    /// <summary>The open job's id, WITHOUT recording it. The
    /// make-up map is the job's own decisions, not a library setting, so its
    /// lookups are filed under the job that is open and nowhere else.</summary>
    static string CurProjectId() {
      // With no open project the id is "". Block build-up assignments made then are filed under
      // the empty project id.
      try { var p = GetCurrentProject(); return p == null ? "" : p.Id; }
      // Filed under no project: the set lands where the viewer will not look.
      catch (Exception ex) {
        // A failed lookup is recorded and also yields "", so reads and writes go to the
        // empty-project rows rather than failing.
        Core.Fault.Note("Db.CurProjectId — this build-up decision is about to be "
          + "filed under NO project instead of the open project", ex);
        return "";
      }
    }

    /// <summary>The build-up id this block should use, if set.</summary>
    public static string GetBuildUpFor(string blockId, string variantKey) {
      // A null or empty block id returns null without touching the database.
      if (string.IsNullOrEmpty(blockId)) return null;
      EnsureCreated();
      string pid = CurProjectId();
      // The lookup is keyed by block, variant and the open job's id, so the same block can map to
      // different build-ups in different jobs. A null variant key matches rows stored with "".
      using (var c = Open()) using (var cmd = c.CreateCommand()) {
        cmd.CommandText = @"SELECT build_up_id FROM block_build_ups
                                    WHERE block_id=$b AND variant_key=$v AND project_id=$p;";
        cmd.Parameters.AddWithValue("$b", blockId);
        cmd.Parameters.AddWithValue("$v", variantKey ?? "");
        cmd.Parameters.AddWithValue("$p", pid);
        object o = cmd.ExecuteScalar();
        // Both a missing row and an empty stored id come back as null, so callers test one value
        // for "not set".
        string s = (o == null || o == DBNull.Value) ? null : o.ToString();
        return string.IsNullOrEmpty(s) ? null : s;
      }
    }

    /// <summary>Assign a build-up to a block, or clear it (null/empty).</summary>
    public static void SetBuildUpFor(string blockId, string variantKey,
                                     string buildUpId) {
      // A null or empty block id does nothing.
      if (string.IsNullOrEmpty(blockId)) return;
      EnsureCreated();
      string pid = CurProjectId();
      using (var c = Open()) {
        // An empty or null build-up id means clear: the row for this block, variant and job is
        // deleted.
        if (string.IsNullOrEmpty(buildUpId)) {
          ExecParam(c, @"DELETE FROM block_build_ups
                                   WHERE block_id=$b AND variant_key=$v AND project_id=$p;",
                    "$b", blockId, "$v", variantKey ?? "", "$p", pid);
          return;
        }
        // INSERT OR REPLACE deletes any row that clashes on a uniqueness constraint before
        // inserting. That is how a reassignment overwrites the previous choice rather than adding
        // a second one.
        ExecParam(c, @"INSERT OR REPLACE INTO block_build_ups
                                     (block_id,variant_key,project_id,build_up_id)
                                   VALUES($b,$v,$p,$u);",
                  "$b", blockId, "$v", variantKey ?? "", "$p", pid,
                  "$u", buildUpId);
      }
    }

    /// <summary>Wall / panel BODY depth for a variant, from its library size
    /// - the "depth" shown in the Measure(A) expander. 0 when the size row
    /// isn't there.</summary>
    public static double ThicknessOfVariant(string blockId, string variantKey) {
      try {
        string size, f, c, m;
        // Only the size part of the variant key is used. The other parts are split out and
        // ignored.
        Core.CountEngine.SplitVariantKey(variantKey, out size, out f, out c, out m);
        if (string.IsNullOrWhiteSpace(size)) return 0;
        // The first size row whose trimmed label matches, ignoring case, decides the result. If
        // its Thickness does not parse, the result is 0 and later rows are not tried.
        foreach (var s in GetBlockSizes(blockId)) {
          if (!string.Equals((s.Label ?? "").Trim(), size.Trim(),
                             StringComparison.OrdinalIgnoreCase)) continue;
          double d;
          // NumberStyles.Any accepts group separators and signs, so "1,200" gives 1200, while
          // "100mm" fails and gives 0.
          if (double.TryParse((s.Thickness ?? "").Trim(),
                              NumberStyles.Any, CultureInfo.InvariantCulture, out d))
            return d;
          return 0;
        }
      } catch {}
      return 0;
    }


    public static List<string> GetLayerNames() {
      EnsureCreated();
      var list = new List<string>();
      using (var c = Open())
      using (var cmd = c.CreateCommand()) {
        // Ordered by sort, then name. Null names are skipped.
        cmd.CommandText = "SELECT name FROM layer_names ORDER BY sort,name;";
        using (var r = cmd.ExecuteReader())
          while (r.Read()) if (!r.IsDBNull(0)) list.Add(r.GetString(0));
      }
      return list;
    }

    /// <summary>Adds a layer name unless one already exists (ignoring case);
    /// returns the name as stored.</summary>
    public static string AddLayerName(string name) {
      // Blank or null input returns null and writes nothing.
      string t = (name ?? "").Trim();
      if (t.Length == 0) return null;
      EnsureCreated();
      // A case-insensitive match returns the stored spelling, so adding "hardscape" when
      // "Hardscape" exists returns "Hardscape" and inserts nothing.
      foreach (var n in GetLayerNames())
        if (string.Equals(n, t, StringComparison.OrdinalIgnoreCase)) return n;
      // The check and the insert use separate connections, one inside GetLayerNames and one here.
      using (var c = Open())
        ExecParam(c, @"INSERT INTO layer_names(id,name,sort)
                               VALUES($i,$n,
                                 COALESCE((SELECT MAX(sort)+1 FROM layer_names),0));",
                  "$i", Guid.NewGuid().ToString("N"), "$n", t);
      return t;
    }

    /// <summary>
    /// Library finishes come first in sort order, and stored picture paths pass through
    /// ResolvePicture before they are returned.
    /// </summary>
    public static List<Finish> GetFinishes() {
      EnsureCreated();
      var list = new List<Finish>();
      using (var c = Open())
      using (var cmd = c.CreateCommand()) {
        cmd.CommandText = "SELECT id,name,thumb_path,sort FROM finishes ORDER BY sort;";
        using (var r = cmd.ExecuteReader())
          while (r.Read())
            list.Add(new Finish {
              Id = r.GetString(0), Name = r.IsDBNull(1) ? "" : r.GetString(1),
              ThumbPath = ResolvePicture(r.IsDBNull(2) ? null : r.GetString(2)),
              Sort = r.IsDBNull(3) ? 0 : r.GetInt32(3)
            });
      }
      // The job's own make-ups are offered with the library's, so a colour
      // chosen on this job is picked again without writing it to the library.
      AppendOwn(list, JobFinishes(), f => f.Name);
      // The result also holds the job's finishes whose names the library lacks. Their ids need not
      // exist in the finishes table.
      return list;
    }

    public static string AddFinish(string name) {
      EnsureCreated();
      // Default GUID format, matching the ids EnsureFinishes creates.
      string id = Guid.NewGuid().ToString();
      using (var c = Open())
      using (var cmd = c.CreateCommand()) {
        cmd.CommandText = @"INSERT INTO finishes(id,name,thumb_path,sort)
                    VALUES($id,$n,NULL,(SELECT COALESCE(MAX(sort),-1)+1 FROM finishes));";
        cmd.Parameters.AddWithValue("$id", id);
        // A null name is stored as "Finish". Other names are trimmed.
        cmd.Parameters.AddWithValue("$n", (name ?? "Finish").Trim());
        cmd.ExecuteNonQuery();
      }
      return id;
    }

    public static void SetFinishThumb(string id, string thumbPath) {
      EnsureCreated();
      // The path is stored in the form LibraryHome.ToStored gives. Readers pass it back through
      // ResolvePicture.
      using (var c = Open()) ExecParam(c,
        "UPDATE finishes SET thumb_path=$v WHERE id=$k;", "$k", id,
        "$v", Core.LibraryHome.ToStored(thumbPath));
    }

    public static void RemoveFinish(string id) {
      EnsureCreated();
      // Only the finishes row is removed. The picture file at thumb_path is not touched here.
      using (var c = Open()) ExecParam(c, "DELETE FROM finishes WHERE id=$k;", "$k", id);
    }

    public static List<string> GetAllFinishThumbPaths() {
      EnsureCreated();
      var list = new List<string>();
      using (var c = Open())
      using (var cmd = c.CreateCommand()) {
        // Each stored path is resolved the same way GetFinishes resolves it.
        cmd.CommandText = "SELECT thumb_path FROM finishes WHERE thumb_path IS NOT NULL;";
        using (var r = cmd.ExecuteReader())
          while (r.Read()) if (!r.IsDBNull(0)) list.Add(ResolvePicture(r.GetString(0)));
      }
      return list;
    }
    /// <summary>A block's size rows. A job copy carries its own; the library's
    /// rows are NOT offered underneath it - a measurement built on a different
    /// variant list is the wrong set filed under the job's key.</summary>
    public static List<BlockSize> GetBlockSizes(string blockId) {
      // A job copy reads its own rows from the proj schema. A library block asked for while a
      // scope is set gets an empty list, not the library rows.
      bool job = IsJobCopy(blockId);
      if (!job && ScopeId().Length > 0) return new List<BlockSize>();
      // With no scope set, a library block reads the library table.
      return ReadBlockSizes(blockId, job);
    }

    /// <summary>The LIBRARY's own rows, ignoring any job copy - for refreshing
    /// a job's summary from the library at scheduling time.</summary>
    public static List<BlockSize> LibraryBlockSizes(string blockId) {
      // Skips the job-copy and scope checks in GetBlockSizes and always reads block_sizes.
      return ReadBlockSizes(blockId, false);
    }

    static List<BlockSize> ReadBlockSizes(string blockId, bool job) {
      EnsureCreated();
      var list = new List<BlockSize>();
      using (var c = Open())
      using (var cmd = c.CreateCommand()) {
        // The four plant columns are selected only when the table has them, and each plant field
        // is "" otherwise, so older tables still read.
        bool plants = SizeTableHasPlantColumns(c,
          job ? "proj.job_block_sizes" : "block_sizes");
        // Columns 0 to 19 are fixed, and the plant columns, when present, are 20 to 23. The reader
        // indexes below depend on this order.
        cmd.CommandText = @"SELECT id,label,l,w,thickness,unit,sort,
                                           code,seat_height,weight,cad_url,datasheet_url,
                                           materials,finish,fixing,capacity,diameter,
                                           shape,shape_vals,seat_side"
          + (plants ? ",install_height_m,install_spread_m,pot_size_cm,clear_stem_m" : "")
          + @"
                                    FROM " + (job ? "proj.job_block_sizes" : "block_sizes")
          + " WHERE block_id=$b ORDER BY sort;";
        // Rows come in sort order for the one block id.
        cmd.Parameters.AddWithValue("$b", blockId);
        using (var r = cmd.ExecuteReader())
          while (r.Read())
            list.Add(new BlockSize {
              Id = r.GetString(0), Label = r.IsDBNull(1) ? "" : r.GetString(1),
              L = r.IsDBNull(2) ? "" : r.GetString(2), W = r.IsDBNull(3) ? "" : r.GetString(3),
              Thickness = r.IsDBNull(4) ? "" : r.GetString(4),
              Unit = r.IsDBNull(5) ? "" : r.GetString(5), Sort = r.IsDBNull(6) ? 0 : r.GetInt32(6),
              Code = r.IsDBNull(7) ? "" : r.GetString(7),
              SeatHeight = r.IsDBNull(8) ? "" : r.GetString(8),
              Weight = r.IsDBNull(9) ? "" : r.GetString(9),
              CadUrl = r.IsDBNull(10) ? "" : r.GetString(10),
              DatasheetUrl = r.IsDBNull(11) ? "" : r.GetString(11),
              Materials = r.IsDBNull(12) ? "" : r.GetString(12),
              Finish = r.IsDBNull(13) ? "" : r.GetString(13),
              Fixing = r.IsDBNull(14) ? "" : r.GetString(14),
              Capacity = r.IsDBNull(15) ? "" : r.GetString(15),
              Diameter = r.IsDBNull(16) ? "" : r.GetString(16),
              Shape = r.IsDBNull(17) ? "" : r.GetString(17),
              ShapeVals = r.IsDBNull(18) ? "" : r.GetString(18),
              SeatSide = r.IsDBNull(19) ? "" : r.GetString(19),
              InstallHeightM = plants && !r.IsDBNull(20) ? r.GetValue(20).ToString() : "",
              InstallSpreadM = plants && !r.IsDBNull(21) ? r.GetValue(21).ToString() : "",
              PotSizeCm = plants && !r.IsDBNull(22) ? r.GetValue(22).ToString() : "",
              ClearStemM = plants && !r.IsDBNull(23) ? r.GetValue(23).ToString() : ""
            });
        // glass15: construction notes, one id per row or per measurement.
        FillConstructions(c, job ? "proj.job_block_sizes" : "block_sizes",
                          blockId, list);
      }
      return list;
    }

    /// <summary>Sizes for several blocks at once, keyed by block id - what the
    /// Measurement Summary (the orange subtotal card) needs without a round
    /// trip per block.</summary>
    public static Dictionary<string, List<BlockSize>> AllBlockSizesByCard() {
      // Null categories mean every block's library sizes.
      return BlockSizesByCard(null);
    }

    /// <summary>Only the cards in the chosen categories - the scope a
    /// Measurement Set is built over, so a hundred-block library is not read
    /// to file one.</summary>
    public static Dictionary<string, List<BlockSize>> BlockSizesByCardIn(
        ICollection<string> categoryIds) {
      // An empty or null category set returns an empty map. Passing it through would mean "all
      // blocks" in BlockSizesByCard.
      if (categoryIds == null || categoryIds.Count == 0)
        return new Dictionary<string, List<BlockSize>>(StringComparer.OrdinalIgnoreCase);
      return BlockSizesByCard(categoryIds);
    }

    /// <summary>
    /// Reads only the library table block_sizes, never job copies, and never the plant columns,
    /// then groups the rows by block id.
    /// </summary>
    static Dictionary<string, List<BlockSize>> BlockSizesByCard(
        ICollection<string> categoryIds) {
      EnsureCreated();
      var map = new Dictionary<string, List<BlockSize>>(StringComparer.OrdinalIgnoreCase);
      using (var c = Open())
      using (var cmd = c.CreateCommand()) {
        if (categoryIds == null) {
          cmd.CommandText = @"SELECT block_id,id,label,l,w,thickness,unit,sort,
                                           code,seat_height,weight,cad_url,datasheet_url,
                                           materials,finish,fixing,capacity,diameter,
                                           shape,shape_vals,seat_side
                                    FROM block_sizes ORDER BY block_id, sort;";
        } else {
          // The category ids travel as one JSON parameter, read by json_each.
          cmd.CommandText = @"SELECT block_id,id,label,l,w,thickness,unit,sort,
                                           code,seat_height,weight,cad_url,datasheet_url,
                                           materials,finish,fixing,capacity,diameter,
                                           shape,shape_vals,seat_side
                                    FROM block_sizes
                                    WHERE block_id IN (SELECT id FROM blocks WHERE category_id IN (SELECT value FROM json_each($ids)))
                                    ORDER BY block_id, sort;";
          // IdsJson turns the ids into one JSON array bound as a single parameter. json_each
          // expands it, so any number of ids uses one placeholder.
          cmd.Parameters.AddWithValue("$ids", IdsJson(categoryIds));
        }
        using (var r = cmd.ExecuteReader())
          while (r.Read()) {
            // Keys compare case-insensitively. A null block_id is grouped under "".
            string bid = r.IsDBNull(0) ? "" : r.GetString(0);
            List<BlockSize> list;
            // Rows arrive ordered by block_id, then sort, so each block's list is in sort order.
            if (!map.TryGetValue(bid, out list)) map[bid] = list = new List<BlockSize>();
            list.Add(new BlockSize {
              Id = r.GetString(1), Label = r.IsDBNull(2) ? "" : r.GetString(2),
              L = r.IsDBNull(3) ? "" : r.GetString(3), W = r.IsDBNull(4) ? "" : r.GetString(4),
              Thickness = r.IsDBNull(5) ? "" : r.GetString(5),
              Unit = r.IsDBNull(6) ? "" : r.GetString(6), Sort = r.IsDBNull(7) ? 0 : r.GetInt32(7),
              Code = r.IsDBNull(8) ? "" : r.GetString(8),
              SeatHeight = r.IsDBNull(9) ? "" : r.GetString(9),
              Weight = r.IsDBNull(10) ? "" : r.GetString(10),
              CadUrl = r.IsDBNull(11) ? "" : r.GetString(11),
              DatasheetUrl = r.IsDBNull(12) ? "" : r.GetString(12),
              Materials = r.IsDBNull(13) ? "" : r.GetString(13),
              Finish = r.IsDBNull(14) ? "" : r.GetString(14),
              Fixing = r.IsDBNull(15) ? "" : r.GetString(15),
              Capacity = r.IsDBNull(16) ? "" : r.GetString(16),
              Diameter = r.IsDBNull(17) ? "" : r.GetString(17),
              Shape = r.IsDBNull(18) ? "" : r.GetString(18),
              ShapeVals = r.IsDBNull(19) ? "" : r.GetString(19),
              SeatSide = r.IsDBNull(20) ? "" : r.GetString(20)
            });
          }
        // One lookup of construction notes for all library size rows, keyed by size id. A size
        // without a note gets "".
        var cons = ConstructionsOf(c, "block_sizes", null);
        foreach (var list in map.Values)
          foreach (var s in list) {
            string por;
            s.Construction = cons.TryGetValue(s.Id ?? "", out por) ? por : "";
          }
      }
      return map;
    }
  }
}
