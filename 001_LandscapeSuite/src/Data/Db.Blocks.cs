using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.Sqlite;
using LandscapeSuite.Core;

namespace LandscapeSuite.Data {
  public static partial class Db {

    /// <summary>Seed the Furniture branch (bins, bollards, cycle parking, shade,
    /// grilles, tables). Add-only: existing shelves are left as they are.</summary>
    internal static bool AddFurnitureShelves(SqliteConnection c) {
      // Null when no row matches, which the check below treats as missing.
      string furn = ScalarText(c,
        @"SELECT id FROM categories WHERE parent_id IS NULL AND name='Furniture'
          LIMIT 1;");
      // Returns false when no top-level Furniture category exists, and nothing is added.
      if (string.IsNullOrEmpty(furn)) return false;
      // next free sort number under Furniture, so existing shelves stay put
      int next = 0;
      using (var cmd = c.CreateCommand()) {
        // COALESCE gives 0 when Furniture has no children, so the first new shelf gets sort 1;
        // with existing sorts up to 4, new ones get 5, 6 and so on.
        cmd.CommandText = "SELECT COALESCE(MAX(sort),0) FROM categories WHERE parent_id=$p;";
        cmd.Parameters.AddWithValue("$p", furn);
        var o = cmd.ExecuteScalar();
        if (o != null && o != DBNull.Value) int.TryParse(o.ToString(), out next);
      }
      var shelves = new[] { "Bins", "Bollards", "Cycle parking",
        "Shade & shelters", "Tree grilles", "Tables & picnic" };
      foreach (var nm in shelves) {
        string existing = null;
        using (var cmd = c.CreateCommand()) {
          cmd.CommandText = "SELECT id FROM categories WHERE parent_id=$p AND name=$n LIMIT 1;";
          cmd.Parameters.AddWithValue("$p", furn);
          cmd.Parameters.AddWithValue("$n", nm);
          var o = cmd.ExecuteScalar();
          if (o != null && o != DBNull.Value) existing = o.ToString();
        }
        // Sort numbers advance only for shelves actually inserted, so skipped existing shelves
        // leave no gaps.
        if (string.IsNullOrEmpty(existing))
          ExecParam(c, @"INSERT INTO categories(id,parent_id,name,sort,insert_layer)
                               VALUES($id,$p,$n,$s,'L-FURN');",
            "$id", Guid.NewGuid().ToString(), "$p", furn, "$n", nm,
            "$s", (++next).ToString());
        // existing shelf in the original seed is undisturbed
      }
      return true;
    }

    public static string AddCategory(string parentId, string name, int sort, string insertLayer) {
      EnsureCreated();
      string id = Guid.NewGuid().ToString();
      using (var c = Open()) {
        using (var cmd = c.CreateCommand()) {
          cmd.CommandText = @"INSERT INTO categories(id,parent_id,name,sort,insert_layer)
                                    VALUES($id,$p,$n,$s,$l);";
          cmd.Parameters.AddWithValue("$id", id);
          // A null parent stores NULL, which makes a top-level category like Furniture.
          cmd.Parameters.AddWithValue("$p", (object)parentId ?? DBNull.Value);
          cmd.Parameters.AddWithValue("$n", name);
          cmd.Parameters.AddWithValue("$s", sort);
          cmd.Parameters.AddWithValue("$l", (object)insertLayer ?? DBNull.Value);
          cmd.ExecuteNonQuery();
        }
      }
      return id;
    }

    public static void SetCategoryLayer(string categoryId, string layer) {
      SetCategoryLayer(categoryId, layer, null, null, null);
    }

    /// <summary>Set or repoint a category's insert layer, and write the
    /// category's colour, linetype and weight alongside its name — so an added
    /// block lands on the category's layer with a look, instead of inheriting
    /// whatever happened to be on screen when it was made. Pass null for any of
    /// the three looks to leave that one unchanged.</summary>
    public static void SetCategoryLayer(string categoryId, string layer,
        string color, string linetype, string lineweight) {
      // An empty id returns before any write and raises no change notice.
      if (string.IsNullOrEmpty(categoryId)) return;
      EnsureCreated();
      using (var c = Open()) {
        // The layer is always written, even when only looks change: a null layer clears it to an
        // empty string.
        ExecParam(c, "UPDATE categories SET insert_layer=$l WHERE id=$id;",
             "$l", (layer ?? "").Trim(), "$id", categoryId);
        // Each look is written only when non-null, so an empty string clears a look while null
        // leaves it unchanged.
        if (color != null)
          ExecParam(c, "UPDATE categories SET insert_color=$k WHERE id=$id;", "$k", color.Trim(), "$id", categoryId);
        if (linetype != null)
          ExecParam(c, "UPDATE categories SET insert_linetype=$t WHERE id=$id;", "$t", linetype.Trim(), "$id", categoryId);
        if (lineweight != null)
          ExecParam(c, "UPDATE categories SET insert_lineweight=$w WHERE id=$id;", "$w", lineweight.Trim(), "$id", categoryId);
      }
      LibraryChanged();
    }

    /// <summary>Every looked layer name -> the look it is ordered to carry: the
    /// insert categories reused for components, plus the four T-01 tag layers.
    /// A layer whose look is wholly empty is left out. It fails raised, so a
    /// partial map is never handed out.</summary>
    public static Dictionary<string, LayerLook> GetLayerLooks() {
      // Keys compare case-insensitively, so "L-FURN" and "l-furn" are one layer; the later entry
      // wins.
      var byName = new Dictionary<string, LayerLook>(StringComparer.OrdinalIgnoreCase);
      try {
        foreach (var cat in GetCategoriesFlat()) {
          if (cat == null) continue;
          string name = (cat.InsertLayer ?? "").Trim();
          if (name.Length == 0) continue;
          var single = new LayerLook {
            Color = (cat.InsertColor ?? "").Trim(),
            Linetype = (cat.InsertLinetype ?? "").Trim(),
            Lineweight = (cat.InsertLineweight ?? "").Trim()
          };
          // A layer with all three looks blank is left out, so it is absent from the map rather
          // than mapped to nothing.
          if (single.Empty) continue;
          byName[name] = single;
        }
      } catch (Exception e) {
        // Never swallowed: a categories read that throws mid-loop would return
        // a map missing exactly the layers whose identities this check proves,
        // and a drawing could PASS against nothing.
        throw new InvalidOperationException(
          "The layer standard could not be read in full (the category mapping), so " +
          "no part of it is being handed out — layers created from a partial map " +
          "come out bare, and bare is a pen weight.", e);
      }
      // Tag layers are read after categories, so a tag layer sharing a name with a category layer
      // takes the tag look.
      try {
        foreach (string domain in TagLayers.Domains) {
          string name = (GetSetting(TagLayers.LayerKey(domain)) ?? "").Trim();
          if (name.Length == 0) continue;
          // These four, read exactly as the writer reads them. Without this a
          // drawing with its own titleblocks could pass the check while the
          // audit above simply never knew those layers had a look.
          var tag = new LayerLook {
            Color = (GetSetting(TagLayers.ColorKey(domain)) ?? "").Trim(),
            Linetype = (GetSetting(TagLayers.LinetypeKey(domain)) ?? "").Trim(),
            Lineweight = (GetSetting(TagLayers.WeightKey(domain)) ?? "").Trim()
          };
          if (tag.Empty) continue;
          byName[name] = tag;
        }
      } catch (Exception e) {
        // Never swallowed: without the four tag layers every titleblock and
        // every plan label under them reads as "a wrong pen weight" and the
        // whole library fails for a reason nobody got wrong.
        throw new InvalidOperationException(
          "The layer standard could not be read in full (the four tag layers), so " +
          "no part of it is being handed out.", e);
      }
      return byName;
    }

    public static bool HasCategories() {
      EnsureCreated();
      using (var c = Open())
        return ScalarText(c, "SELECT id FROM categories LIMIT 1;") != null;
    }

    public static bool BlockIdExists(string id) {
      if (string.IsNullOrEmpty(id)) return false;
      EnsureCreated();
      // Not proven absent -> treated as present. This is only ever asked to
      // REJECT an explicit id; a wrong "yes" refuses a re-save the person can
      // force with Replace instead, where a wrong "no" used to admit two block
      // definitions carrying one identity.
      try {
        using (var c = Open())
        using (var cmd = c.CreateCommand()) {
          cmd.CommandText = "SELECT 1 FROM blocks WHERE id=$i LIMIT 1;";
          cmd.Parameters.AddWithValue("$i", id);
          return cmd.ExecuteScalar() != null;
        }
      } catch (Exception e) {
        Fault.Note("Db.BlockIdExists", e);
        // Any failure answers "exists", so RegisterBlock falls back to a fresh Guid rather than
        // risking a duplicate id.
        return true;
      }
    }

    /// <summary>Register a placed block definition and its attributes.</summary>
    public static string RegisterBlock(string categoryId, string name, string sourceRelPath,
                                       string thumbPath, string description, string tags,
                                       bool isDynamic, Dictionary<string, string> attrs,
                                       string units, string useId = null) {
      EnsureCreated();
      string id = Guid.NewGuid().ToString();
      // account mode: re-save the SAME Save As as one item (identity = content)
      string wantId = (useId ?? "").Trim();
      // An explicit id is used only when it is not already in blocks; otherwise the block silently
      // gets the new Guid, so callers must use the returned id, not the one they passed.
      if (wantId.Length > 0 && !BlockIdExists(wantId)) id = wantId;
      using (var c = Open()) {
        using (var cmd = c.CreateCommand()) {
          cmd.CommandText = @"INSERT INTO blocks(id,category_id,name,source_path,thumb_path,
                          description,tags,is_dynamic,created_utc,units)
                          VALUES($id,$cat,$n,$src,$th,$d,$t,$dy,$ts,$u);";
          cmd.Parameters.AddWithValue("$id", id);
          cmd.Parameters.AddWithValue("$cat", categoryId);
          cmd.Parameters.AddWithValue("$n", name);
          cmd.Parameters.AddWithValue("$src", (object)sourceRelPath ?? DBNull.Value);
          // The thumbnail path is stored through LibraryHome.ToStored and read back through
          // ResolvePicture, so the two must stay paired.
          cmd.Parameters.AddWithValue("$th", (object)LibraryHome.ToStored(thumbPath) ?? DBNull.Value);
          cmd.Parameters.AddWithValue("$d", (object)description ?? DBNull.Value);
          cmd.Parameters.AddWithValue("$t", (object)tags ?? DBNull.Value);
          cmd.Parameters.AddWithValue("$dy", isDynamic ? 1 : 0);
          // Stored as round-trip ISO text in UTC.
          cmd.Parameters.AddWithValue("$ts", DateTime.UtcNow.ToString("o"));
          cmd.Parameters.AddWithValue("$u", (object)units ?? DBNull.Value);
          cmd.ExecuteNonQuery();
        }
        if (attrs != null)
          foreach (var kv in attrs)
            using (var cmd = c.CreateCommand()) {
              // The upsert means a duplicate field in attrs keeps the last value instead of
              // failing on the unique key.
              cmd.CommandText = @"INSERT INTO block_attrs(block_id,field,value) VALUES($b,$f,$v)
                                  ON CONFLICT(block_id,field) DO UPDATE SET value=$v;";
              cmd.Parameters.AddWithValue("$b", id);
              cmd.Parameters.AddWithValue("$f", kv.Key);
              cmd.Parameters.AddWithValue("$v", (object)kv.Value ?? DBNull.Value);
              cmd.ExecuteNonQuery();
            }
      }
      LibraryChanged();
      return id;
    }

    public static List<BlockDef> GetAllBlocks() { return ReadBlocks(null); }

    /// <summary>Blocks in the given categories only. An empty or missing set
    /// comes back empty.</summary>
    public static List<BlockDef> GetBlocksIn(ICollection<string> categoryIds) {
      // Returns empty rather than calling ReadBlocks, because a null set there means every block.
      if (categoryIds == null || categoryIds.Count == 0)
        return new List<BlockDef>();
      return ReadBlocks(categoryIds);
    }

    internal static string IdsJson(ICollection<string> ids) {
      var sb = new System.Text.StringBuilder("[");
      bool first = true;
      if (ids != null) foreach (var i in ids) {
        if (!first) sb.Append(',');
        first = false;
        // Backslash is escaped before quote; the other order would double the backslashes added
        // for quotes. A null id becomes an empty string entry.
        sb.Append('"').Append((i ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
      }
      return sb.Append(']').ToString();
    }

    static List<BlockDef> ReadBlocks(ICollection<string> categoryIds) {
      EnsureCreated();
      var list = new List<BlockDef>();
      var byId = new Dictionary<string, BlockDef>();
      using (var c = Open()) {
        using (var cmd = c.CreateCommand()) {
          if (categoryIds == null)
            cmd.CommandText = @"SELECT id,category_id,name,source_path,thumb_path,
                                        description,tags,is_dynamic,units,photo_path,symbol_id
                                        FROM blocks ORDER BY name;";
          else {
            cmd.CommandText = @"SELECT id,category_id,name,source_path,thumb_path,
                                        description,tags,is_dynamic,units,photo_path,symbol_id
                                        FROM blocks WHERE category_id IN (SELECT value FROM json_each($ids)) ORDER BY name;";
            cmd.Parameters.AddWithValue("$ids", IdsJson(categoryIds));
          }
          using (var r = cmd.ExecuteReader())
            while (r.Read()) {
              var b = new BlockDef {
                Id = r.GetString(0),
                CategoryId = r.GetString(1),
                Name = r.GetString(2),
                SourceRelPath = r.IsDBNull(3) ? null : r.GetString(3),
                ThumbPath = ResolvePicture(r.IsDBNull(4) ? null : r.GetString(4)),
                Description = r.IsDBNull(5) ? "" : r.GetString(5),
                Tags = r.IsDBNull(6) ? "" : r.GetString(6),
                IsDynamic = !r.IsDBNull(7) && r.GetInt32(7) == 1,
                Units = r.IsDBNull(8) ? null : r.GetString(8),
                PhotoPath = ResolvePicture(r.IsDBNull(9) ? null : r.GetString(9)),
                SymbolId = r.IsDBNull(10) ? null : r.GetString(10)
              };
              list.Add(b);
              byId[b.Id] = b;
            }
        }
        using (var cmd = c.CreateCommand()) {
          if (categoryIds == null)
            cmd.CommandText = "SELECT block_id,field,value FROM block_attrs;";
          else {
            cmd.CommandText = @"SELECT block_id,field,value FROM block_attrs WHERE block_id IN
                                        (SELECT id FROM blocks WHERE category_id IN
                                        (SELECT value FROM json_each($ids)));";
            cmd.Parameters.AddWithValue("$ids", IdsJson(categoryIds));
          }
          using (var r = cmd.ExecuteReader())
            while (r.Read()) {
              BlockDef b;
              // Attribute rows are matched by id to blocks already read, so the two queries must
              // cover the same category filter or attributes land on nothing.
              if (byId.TryGetValue(r.GetString(0), out b))
                b.Attrs[r.GetString(1)] = r.IsDBNull(2) ? "" : r.GetString(2);
            }
        }
        // Per-project symbol choices overlay the library value. A block with no
        // row (no project open, or not chosen here) keeps its own symbol_id.
        string sc = ScopeId();
        if (sc.Length > 0) {
          using (var cmd = c.CreateCommand()) {
            cmd.CommandText = @"SELECT block_id,symbol_id FROM project_items
                                            WHERE project_id=$p;";
            cmd.Parameters.AddWithValue("$p", sc);
            using (var r = cmd.ExecuteReader())
              while (r.Read()) {
                BlockDef b;
                // Override rows whose block is not in this result, such as one outside the
                // requested categories, are skipped, and a null symbol_id in an override row does
                // not clear the library value.
                if (byId.TryGetValue(r.GetString(0), out b) && !r.IsDBNull(1))
                  b.SymbolId = r.GetString(1);
              }
          }
        }
      }
      return list;
    }

    /// <summary>
    /// Null and blank names both give the bare key "bkrn_", so IdForOldName screens out empty names
    /// before calling this.
    /// </summary>
    internal static string RenamedKey(string oldName) {
      // One lookup entry per name ever held by an item, so a later rename can
      // still be traced back to the symbol the drawing points at.
      return "bkrn_" + (oldName ?? "").Trim().ToLowerInvariant();
    }

    internal static string IdForOldName(string oldName) {
      if (string.IsNullOrEmpty(oldName)) return null;
      try {
        string v = GetSetting(RenamedKey(oldName));
        return string.IsNullOrEmpty(v) ? null : v;
      } catch { return null; }
    }

    // Update an EXISTING block row (inspector overrides): category, name, PNG
    // source, description, units. Keeps id / thumb / dynamic flag.
    public static void UpdateBlock(string id, string categoryId, string name,
                                   string sourceRelPath, string description, string units,
                                   bool isDynamic) {
      // Raised before anything is written, so listeners are notified even if the update below then
      // fails.
      LibraryChanged();
      EnsureCreated();
      // Keep renamed symbols reachable. This old-name map is what lets a name
      // baked into a drawing file still find the item afterwards.
      // Written only from an EXISTING id, so a new symbol can never inherit a
      // stale mapping.
      try {
        string before = null;
        using (var rc = Open())
        using (var rq = rc.CreateCommand()) {
          rq.CommandText = "SELECT name FROM blocks WHERE id=$k;";
          rq.Parameters.AddWithValue("$k", id);
          var rv = rq.ExecuteScalar();
          // The old name is read before the UPDATE below; reversing the order would read the new
          // name and no rename would ever be recorded.
          before = rv == null || rv == DBNull.Value ? null : rv.ToString();
        }
        if (!string.IsNullOrEmpty(before)
            && !string.Equals(before, name ?? "", StringComparison.OrdinalIgnoreCase)) {
          // The old name, trimmed and lower-cased, maps to this id, so "Old Bench " becomes the
          // key "bkrn_old bench". A later item renamed away from the same name overwrites this
          // entry.
          SetSetting(RenamedKey(before), id);
          NamesChanged();
          MoveItemAncillary(id, before, name ?? "");  // photo / catalogue follow
        }
      } catch { /* older library without settings: identity holds regardless */ }
      using (var c = Open()) {
        using (var cmd = c.CreateCommand()) {
          cmd.CommandText = @"UPDATE blocks SET category_id=$c, name=$n,
                    source_path=$s, description=$d, units=$u, is_dynamic=$dy
                    WHERE id=$id;";
          cmd.Parameters.AddWithValue("$c", categoryId);
          cmd.Parameters.AddWithValue("$n", name);
          cmd.Parameters.AddWithValue("$s", (object)sourceRelPath ?? DBNull.Value);
          cmd.Parameters.AddWithValue("$d", (object)description ?? DBNull.Value);
          cmd.Parameters.AddWithValue("$u", (object)units ?? DBNull.Value);
          cmd.Parameters.AddWithValue("$dy", isDynamic ? 1 : 0);
          cmd.Parameters.AddWithValue("$id", id);
          cmd.ExecuteNonQuery();
        }
      }
    }

    /// <summary>Replace a block's attribute rows wholesale (overrides set in the
    /// inspector become the authoritative attribute set).</summary>
    public static void SetBlockAttrs(string id, Dictionary<string, string> attrs) {
      EnsureCreated();
      using (var c = Open()) {
        // Delete then insert replaces the whole set; a null or empty attrs leaves the block with
        // no attributes at all. The plain INSERT means attrs must not carry the same field twice.
        ExecParam(c, "DELETE FROM block_attrs WHERE block_id=$k;", "$k", id);
        if (attrs != null)
          foreach (var kv in attrs)
            using (var cmd = c.CreateCommand()) {
              cmd.CommandText = "INSERT INTO block_attrs(block_id,field,value) VALUES($b,$f,$v);";
              cmd.Parameters.AddWithValue("$b", id);
              cmd.Parameters.AddWithValue("$f", kv.Key);
              cmd.Parameters.AddWithValue("$v", (object)kv.Value ?? DBNull.Value);
              cmd.ExecuteNonQuery();
            }
      }
    }

    public static void SetBlockThumb(string id, string thumbPath) {
      EnsureCreated();
      using (var c = Open())
        ExecParam(c, "UPDATE blocks SET thumb_path=$v WHERE id=$k;",
             "$k", id, "$v", LibraryHome.ToStored(thumbPath));
    }

    /// <summary>Point a block at its show symbol (a 2D picture or a 3D model).
    /// Pass null to clear.</summary>
    public static void SetBlockSymbol(string blockId, string symbolId) {
      EnsureCreated();
      // This call always IS a save, so the look cache is told to rebuild
      // rather than keep inserting the picture it had cached.
      LibraryChanged();
      // PER PROJECT: the choice lands on this drawing's copy, never the shared
      // library row.
      string sc = ScopeId();
      using (var c = Open()) {
        // With no scope the symbol is written on the library row itself, and the method returns
        // before the job copy step at the end.
        if (sc.Length == 0) {       // no drawing open: library is the default
          ExecParam(c, "UPDATE blocks SET symbol_id=$v WHERE id=$k;", "$k", blockId, "$v", symbolId);
          return;
        }
        if (string.IsNullOrEmpty(symbolId)) {
          // Removing the symbol restores what the item would otherwise carry,
          // which is what a removal is supposed to mean.
          ExecParam(c, @"DELETE FROM project_items
                               WHERE project_id=$p AND block_id=$b;", "$p", sc, "$b", blockId);
          // Deleting the override row makes ReadBlocks fall back to the library symbol_id for this
          // project.
          MarkClearedOnPurpose(c);
          return;
        }
        // One override row per project and block; choosing again updates the symbol and time in
        // place.
        ExecParam(c, @"INSERT INTO project_items(project_id,block_id,symbol_id,updated)
                               VALUES($p,$b,$v,$t)
                               ON CONFLICT(project_id,block_id)
                               DO UPDATE SET symbol_id=$v, updated=$t;",
             "$p", sc, "$b", blockId, "$v", symbolId,
             "$t", Iso.Second(DateTime.UtcNow));
      }
      // A job's symbol is always the JOB's copy.
      if (IsJobCopy(blockId)) CopySymbolIntoJob(symbolId, false);
    }

    static CalloutBlock ReadCallout(SqliteDataReader r) {
      return new CalloutBlock {
        Id = r.GetString(0),
        Name = r.GetString(1),
        SourceRelPath = r.IsDBNull(2) ? null : r.GetString(2),
        ThumbPath = ResolvePicture(r.IsDBNull(3) ? null : r.GetString(3)),
        IsDefault = !r.IsDBNull(4) && r.GetInt32(4) == 1,
        Sort = r.IsDBNull(5) ? 0 : r.GetInt32(5),
        CodeAttr = r.IsDBNull(6) ? null : r.GetString(6),
        QtyAttr = OneRole(r.IsDBNull(6) ? null : r.GetString(6),
                          r.IsDBNull(7) ? null : r.GetString(7)),
        EastAttr = r.FieldCount > 8 && !r.IsDBNull(8) ? r.GetString(8) : null,
        NorthAttr = r.FieldCount > 9 && !r.IsDBNull(9) ? r.GetString(9) : null
      };
    }

    /// <summary>
    /// Returns qtyAttr unchanged when either side is empty, so a quantity attribute with no code
    /// attribute is kept. Only an exact case-insensitive match, such as code "MARK" with qty
    /// "mark", is cleared to null.
    /// </summary>
    static string OneRole(string codeAttr, string qtyAttr) {
      // One header fed into both boxes would count the MARK, twice, while the
      // table totalled nothing. The table column and the counted symbol are
      // one role, so the second box is cleared rather than allowed to repeat
      // the first.
      if (string.IsNullOrEmpty(codeAttr) || string.IsNullOrEmpty(qtyAttr))
        return qtyAttr;
      return string.Equals(codeAttr, qtyAttr, StringComparison.OrdinalIgnoreCase)
        ? null : qtyAttr;
    }

    /// <summary>Callout / balloon bound table.</summary>
    public static List<CalloutBlock> GetCalloutBlocks() {
      EnsureCreated();
      var list = new List<CalloutBlock>();
      using (var c = Open())
      using (var cmd = c.CreateCommand()) {
        cmd.CommandText = @"SELECT id,name,source_path,thumb_path,is_default,sort,code_attr,qty_attr,east_attr,north_attr
                            FROM callout_blocks ORDER BY is_default DESC, sort, name;";
        using (var r = cmd.ExecuteReader())
          while (r.Read()) list.Add(ReadCallout(r));
      }
      return list;
    }

    /// <summary>One balloon symbol by id, or null.</summary>
    public static CalloutBlock GetCalloutBlock(string id) {
      if (string.IsNullOrEmpty(id)) return null;
      EnsureCreated();
      using (var c = Open())
      using (var cmd = c.CreateCommand()) {
        cmd.CommandText = @"SELECT id,name,source_path,thumb_path,is_default,sort,code_attr,qty_attr,east_attr,north_attr
                            FROM callout_blocks WHERE id=$i;";
        cmd.Parameters.AddWithValue("$i", id);
        using (var r = cmd.ExecuteReader())
          if (r.Read()) return ReadCallout(r);
      }
      return null;
    }

    /// <summary>Where a balloon's NUMBER comes from. The qty box holds
    /// one attribute to count per table row, not many; a qty attribute equal to
    /// the code attribute is cleared.</summary>
    public static void SetCalloutBlockAttrs(string id, string codeAttr, string qtyAttr) {
      EnsureCreated();
      // Cleared before writing, so a stored row never holds the same attribute in both roles;
      // ReadCallout applies the same rule on read for rows written before this.
      qtyAttr = OneRole(codeAttr, qtyAttr);
      using (var c = Open())
      using (var cmd = c.CreateCommand()) {
        cmd.CommandText = "UPDATE callout_blocks SET code_attr=$c, qty_attr=$q WHERE id=$i;";
        cmd.Parameters.AddWithValue("$c", (object)codeAttr ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$q", (object)qtyAttr ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$i", id);
        cmd.ExecuteNonQuery();
      }
    }

    /// <summary>Register an Insert Balloon symbol. The first row becomes default.</summary>
    public static string AddCalloutBlock(string name, string sourceRelPath, string thumbPath) {
      EnsureCreated();
      string id = Guid.NewGuid().ToString();
      using (var c = Open()) {
        int isDefault = 0;
        // The count of existing balloon rows does double duty: 0 makes this row the default, and
        // any count becomes its sort, so the first symbol gets default with sort 0 and the third
        // added gets sort 2. A failed parse leaves 0, which would mark this row default too.
        int.TryParse(ScalarText(c, "SELECT COUNT(*) FROM callout_blocks;"), out isDefault);
        using (var cmd = c.CreateCommand()) {
          cmd.CommandText = @"INSERT INTO callout_blocks
                        (id,name,source_path,thumb_path,is_default,sort,created_utc)
                        VALUES($id,$n,$s,$th,$def,$sort,$ts);";
          cmd.Parameters.AddWithValue("$id", id);
          cmd.Parameters.AddWithValue("$n", name);
          cmd.Parameters.AddWithValue("$s", (object)sourceRelPath ?? DBNull.Value);
          cmd.Parameters.AddWithValue("$th", (object)LibraryHome.ToStored(thumbPath) ?? DBNull.Value);
          // Only an empty table yields a default here; later rows are never promoted even if the
          // default one is later removed.
          cmd.Parameters.AddWithValue("$def", isDefault == 0 ? 1 : 0);
          cmd.Parameters.AddWithValue("$sort", isDefault);
          cmd.Parameters.AddWithValue("$ts", DateTime.UtcNow.ToString("o"));
          cmd.ExecuteNonQuery();
        }
      }
      return id;
    }
  }
}
