using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using LandscapeSuite.Core;

namespace LandscapeSuite.Data
{
 /// <summary>The library database: callout blocks and category symbols.</summary>
 public static partial class Db
 {
   public static string AddCalloutBlockAs(string id, string name,
     string sourceRelPath, string thumbPath)
   {
     // With no id given, the plain add path is used, which makes its own id.
     if (string.IsNullOrEmpty(id)) return AddCalloutBlock(name, sourceRelPath, thumbPath);
     EnsureCreated();
     using (SqliteConnection c = Open()) {
       // Row count read before the insert drives both the default flag and the sort slot: the
       // first block (count 0) becomes default with sort 0, a fourth gets sort 3.
       int count = 0; int.TryParse(ScalarText(c, "SELECT COUNT(*) FROM callout_blocks;"), out count);
       using (SqliteCommand cmd = c.CreateCommand()) {
         cmd.CommandText = @"INSERT INTO callout_blocks
                        (id,name,source_path,thumb_path,is_default,sort,created_utc)
                        VALUES($id,$n,$s,$th,$def,$sort,$ts);";
         cmd.Parameters.AddWithValue("$id", id);
         cmd.Parameters.AddWithValue("$n", name);
         cmd.Parameters.AddWithValue("$s", sourceRelPath ?? (object)DBNull.Value);
         cmd.Parameters.AddWithValue("$th", LibraryHome.ToStored(thumbPath) ?? (object)DBNull.Value);
         // The default flag is set only on the very first block; later additions never take it
         // over.
         cmd.Parameters.AddWithValue("$def", count == 0 ? 1 : 0);
         cmd.Parameters.AddWithValue("$sort", count);
         cmd.Parameters.AddWithValue("$ts", DateTime.UtcNow.ToString("o"));
         cmd.ExecuteNonQuery();
       }
     }
     return id;
   }

   /// <summary>Set or replace a block's preview picture - after a block has been added, when its DWG turns out to
   /// contain a PNG.</summary>
   public static void SetCalloutBlockThumb(string id, string thumbPath)
   {
     EnsureCreated();
     using (SqliteConnection c = Open())
     using (SqliteCommand cmd = c.CreateCommand()) {
       cmd.CommandText = "UPDATE callout_blocks SET thumb_path=$t WHERE id=$i;";
       cmd.Parameters.AddWithValue("$t", LibraryHome.ToStored(thumbPath) ?? (object)DBNull.Value);
       cmd.Parameters.AddWithValue("$i", id); cmd.ExecuteNonQuery();
     }
   }

   /// <summary>The callout bubble in use: the saved choice, else the default.  Null only when the library
   /// holds no block at all.</summary>
   public static CalloutBlock ChosenCalloutBlock()
   {
     List<CalloutBlock> blocks;
     try { blocks = TagBubbles(); } catch { return null; }
     if (blocks == null || blocks.Count == 0) return null;
     // A failing settings read falls back to the default pick rather than failing the whole
     // lookup.
     string want = null; try { want = GetSetting("callout_bubble"); } catch { }
     return DefaultOf(blocks, want);
   }

   /// <summary>The default choice over a block list.</summary>
   public static CalloutBlock DefaultOf(IList<CalloutBlock> list, string want)
   {
     if (list == null || list.Count == 0) return null;
     // A saved id wins even when that block is a coordinate bubble; the fallbacks below skip
     // coordinate bubbles.
     if (!string.IsNullOrEmpty(want))
       foreach (CalloutBlock b in list)
         if (b != null && string.Equals(b.Id, want, StringComparison.Ordinal)) return b;
     // Order of fallback: the saved id, then the flagged default that is not a coordinate bubble,
     // then the first non-coordinate bubble; null when every block is a coordinate bubble.
     foreach (CalloutBlock b in list)
       if (b != null && b.IsDefault && !b.IsCoordBubble) return b;
     foreach (CalloutBlock b in list)
       if (b != null && !b.IsCoordBubble) return b;
     return null;
   }

   /// <summary>The callout bubble for one tag kind.</summary>
   public static CalloutBlock ChosenCalloutBlock(string kind)
   {
     BubbleKinds.Choice c = ChosenBubble(kind);
     return c == null ? null : c.Block;
   }

   /// <summary>The full pick for one kind - whether that kind reads the mini block too.</summary>
   public static BubbleKinds.Choice ChosenBubble(string kind)
   {
     List<CalloutBlock> blocks;
     // A failed read passes an empty list so BubbleKinds still makes its pick rather than this
     // returning null.
     try { blocks = TagBubbles(); } catch { blocks = new List<CalloutBlock>(); }
     return BubbleKinds.Pick(kind, blocks, GetSetting);
   }

   /// <summary>Every kind's pick at once.</summary>
   public static Dictionary<string, BubbleKinds.Choice> ChosenBubblesByKind()
   {
     List<CalloutBlock> blocks;
     try { blocks = TagBubbles(); } catch { blocks = new List<CalloutBlock>(); }
     return BubbleKinds.PickAll(blocks, GetSetting);
   }

   /// <summary>The kind's own saved bubble - may name the mini bubble.</summary>
   public static string KindBubbleChoice(string kind)
   {
     if (!BubbleKinds.IsKind(kind)) return "";
     try { return (GetSetting(BubbleKinds.Key(kind)) ?? "").Trim(); }
     catch { return ""; }
   }

   /// <summary>Chosen for ONE kind only, and only inside a scope.  The Call Out tag's choice may still stand in
   /// when a kind has none.</summary>
   public static bool ChooseKindBubble(string kind, string choice)
   {
     if (!BubbleKinds.IsKind(kind)) return false;
     // Without a scope, a per-kind choice is refused and false returned; nothing is written.
     if ((ScopeId() ?? "").Length == 0) return false;
     SetSetting(BubbleKinds.Key(kind), (choice ?? "").Trim());
     return true;
   }

   /// <summary>The chosen coordinate-callout type (id = "plain" or a block id).</summary>
   public static CalloutBlock ChosenCoordBubble()
   {
     List<CalloutBlock> blocks;
     try { blocks = TagBubbles(); } catch { return null; }
     if (blocks == null || blocks.Count == 0) return null;
     string want = null; try { want = GetSetting("pj_coord_bubble"); } catch { want = null; }
     return CoordOf(blocks, want);
   }

   /// <summary>Pin which coordinate type is in use ("plain" or a block id).</summary>
   public static void ChooseCoordBubble(string id)
   {
     // Null or empty stores "plain", so a cleared choice always reads back as the plain coordinate
     // type.
     SetSetting("pj_coord_bubble", string.IsNullOrEmpty(id) ? "plain" : id);
   }

   /// <summary>Record which attribute tags carry a coordinate callout's East and North numbers - null where a tag
   /// is empty.  East and North cannot share a tag: a block has one ATTDEF per tag.</summary>
   public static void SetCalloutBlockCoordAttrs(string id, string eastAttr, string northAttr)
   {
     EnsureCreated();
     // When both name the same tag ignoring case, East keeps it and North is cleared.
     if (!string.IsNullOrEmpty(eastAttr) && string.Equals(eastAttr, northAttr, StringComparison.OrdinalIgnoreCase))
       northAttr = null;                                // a block cannot have one tag twice
     using (SqliteConnection c = Open())
     using (SqliteCommand cmd = c.CreateCommand()) {
       cmd.CommandText = "UPDATE callout_blocks SET east_attr=$e, north_attr=$n WHERE id=$i;";
       cmd.Parameters.AddWithValue("$e", string.IsNullOrEmpty(eastAttr) ? (object)DBNull.Value : eastAttr);
       cmd.Parameters.AddWithValue("$n", string.IsNullOrEmpty(northAttr) ? (object)DBNull.Value : northAttr);
       cmd.Parameters.AddWithValue("$i", id); cmd.ExecuteNonQuery();
     }
   }

   /// <summary>Choose the main callout bubble: inside a scope it is saved as that scope's setting, otherwise it
   /// becomes the library's default.</summary>
   public static void ChooseCalloutBlock(string id)
   {
     string scope = ""; try { scope = ScopeId() ?? ""; } catch { }
     // Inside a scope only the scope's setting changes; the library-wide default flag is left
     // alone.
     if (scope.Length > 0) { SetSetting("callout_bubble", id ?? ""); return; }
     SetDefaultCalloutBlock(id);
   }

   /// <summary>Make one of the shared blocks the default one - the callout bubble every tool uses.  It replaces
   /// the previous default.</summary>
   public static void SetDefaultCalloutBlock(string id)
   {
     EnsureCreated();
     using (SqliteConnection c = Open()) {
       // Clearing every flag first keeps at most one default; an id that matches no row leaves no
       // default at all.
       Exec(c, "UPDATE callout_blocks SET is_default=0;");
       using (SqliteCommand cmd = c.CreateCommand()) {
         cmd.CommandText = "UPDATE callout_blocks SET is_default=1 WHERE id=$i;";
         cmd.Parameters.AddWithValue("$i", id); cmd.ExecuteNonQuery();
       }
     }
   }

   /// <summary>Rename a block in the library AND its source .dwg, so the name and the saved file keep
   /// agreeing.  Returns a reason string on failure (nothing changed), or null on success.</summary>
   public static string RenameCalloutBlock(string id, string newName)
   {
     EnsureCreated();
     CalloutBlock cur = GetCalloutBlock(id);
     if (cur == null) return "that bubble is no longer in the library.";
     newName = (newName ?? "").Trim();
     if (newName.Length == 0) return "a bubble needs a name.";
     // Only an exact, case-sensitive match counts as no change; a case-only rename still goes on
     // to move the file.
     if (string.Equals(newName, cur.Name, StringComparison.Ordinal)) return null;

     // The name becomes the file name, so characters Windows rejects in file names are refused up
     // front.
     foreach (char ch in Path.GetInvalidFileNameChars())
       if (newName.IndexOf(ch) >= 0) return "a name cannot contain " + ch + " — it is also the file's name.";
     foreach (CalloutBlock b in GetCalloutBlocks()) {
       if (b == null || b.Id == id) continue;
       // Names must be unique ignoring case, matching how Windows compares file names in one
       // folder.
       if (string.Equals(b.Name, newName, StringComparison.OrdinalIgnoreCase))
         return "there is already a bubble called \"" + newName + "\".";
     }

     string oldRel = cur.SourceRelPath ?? "";
     string newRel = oldRel;
     // Code files have no DWG on disk to move, so their stored path stays as it is.
     if (oldRel.Length > 0 && !SymbolNames.IsCodeFile(oldRel)) {
       string oldFull = Path.Combine(LibraryRoot, oldRel.Replace('/', '\\'));
       string dir = Path.GetDirectoryName(oldFull) ?? "";
       string ext = Path.GetExtension(oldFull);
       string newFull = Path.Combine(dir, newName + ext);
       // The move is skipped when the old file is gone or the new path equals the old one ignoring
       // case; the stored path is still rebuilt from the new name either way.
       if (File.Exists(oldFull) && !string.Equals(oldFull, newFull, StringComparison.OrdinalIgnoreCase)) {
         // Refuse rather than overwrite another DWG; nothing has changed yet, so the caller can
         // retry with another name.
         if (File.Exists(newFull)) return "a file called \"" + newName + ext + "\" is already there.";
         // The file moves before the row is updated; if the move throws, the row keeps the old
         // name and path and the reason is returned.
         try { File.Move(oldFull, newFull); }
         catch (Exception ex) { Fault.Note("Db.RenameCalloutBlock - the DWG did not move", ex);
           return "the file could not be renamed: " + ex.Message; }
       }
       // Stored path is rebuilt relative to the library root, e.g. "Bubbles/Old.dwg" renamed to
       // "New" becomes the relative form of "Bubbles\New.dwg".
       newRel = LibraryHome.Rel(LibraryRoot, newFull);
     }

     using (SqliteConnection c = Open())
     using (SqliteCommand cmd = c.CreateCommand()) {
       cmd.CommandText = "UPDATE callout_blocks SET name=$n, source_path=$r WHERE id=$i;";
       cmd.Parameters.AddWithValue("$n", newName);
       cmd.Parameters.AddWithValue("$r", newRel);
       cmd.Parameters.AddWithValue("$i", id);
       cmd.ExecuteNonQuery();
     }
     return null;
   }

   /// <summary>Remove a callout symbol from the library.</summary>
   /// <param name="deleteFile">also delete the DWG file on disk.</param>
   public static void RemoveCalloutBlock(string id, bool deleteFile)
   {
     EnsureCreated();
     CalloutBlock b = GetCalloutBlock(id);
     using (SqliteConnection c = Open())
     using (SqliteCommand cmd = c.CreateCommand()) {
       cmd.CommandText = "DELETE FROM callout_blocks WHERE id=$i;";
       cmd.Parameters.AddWithValue("$i", id); cmd.ExecuteNonQuery();
     }
     // The row is deleted before any file; b was read first so its paths are still known here.
     if (b != null) {
       // A thumbnail that cannot be deleted is ignored; the row is already gone either way.
       try { if (!string.IsNullOrEmpty(b.ThumbPath) && File.Exists(b.ThumbPath)) File.Delete(b.ThumbPath); }
       catch { }
       if (deleteFile && !string.IsNullOrEmpty(b.SourceRelPath)) {
         try {
           string full = Path.Combine(LibraryRoot, b.SourceRelPath.Replace('/', '\\'));
           if (File.Exists(full)) File.Delete(full);
         } catch (Exception ex) {
           // the row is already gone; the file stays on disk
           Fault.Note("Db.RemoveCalloutBlock - the source DWG could not be deleted; the file remains in the library", ex);
         }
       }
     }
   }

   // =================== global category symbols ===================

   private static int CategorySymbolCount(SqliteConnection c, string categoryId)
   {
     using (SqliteCommand cmd = c.CreateCommand()) {
       cmd.CommandText = "SELECT COUNT(*) FROM category_symbols WHERE category_id=$c;";
       // A null category counts rows under the empty id.
       cmd.Parameters.AddWithValue("$c", categoryId ?? "");
       object v = cmd.ExecuteScalar();
       return v == null || v is DBNull ? 0 : Convert.ToInt32(v);
     }
   }

   /// <summary>Record a symbol under a category. <paramref name="isDynamic"/> = block has visibility states
   /// (only "Unit" offered). <paramref name="units"/> applies only to static blocks; pass null for dynamic.</summary>
   public static string AddCategorySymbol(string categoryId, string name, string sourceRelPath,
     string units, bool isDynamic, string thumbPath)
   {
     EnsureCreated();
     string id = Guid.NewGuid().ToString();
     using (SqliteConnection c = Open()) {
       // Count is per category, so each category gets its own first default and sort sequence
       // starting at 0.
       int count = CategorySymbolCount(c, categoryId);
       using (SqliteCommand cmd = c.CreateCommand()) {
         cmd.CommandText = @"INSERT INTO category_symbols
                        (id,category_id,name,source_path,units,is_dynamic,thumb_path,
                         is_default,sort,created_utc)
                        VALUES($id,$c,$n,$s,$u,$dy,$th,$def,$sort,$ts);";
         cmd.Parameters.AddWithValue("$id", id);
         cmd.Parameters.AddWithValue("$c", categoryId);
         cmd.Parameters.AddWithValue("$n", name);
         cmd.Parameters.AddWithValue("$s", sourceRelPath ?? (object)DBNull.Value);
         cmd.Parameters.AddWithValue("$u", units ?? (object)DBNull.Value);
         cmd.Parameters.AddWithValue("$dy", isDynamic ? 1 : 0);
         cmd.Parameters.AddWithValue("$th", LibraryHome.ToStored(thumbPath) ?? (object)DBNull.Value);
         // Only the first symbol in a category becomes its default, so a category's list keeps one
         // default at its head.
         cmd.Parameters.AddWithValue("$def", count == 0 ? 1 : 0);
         cmd.Parameters.AddWithValue("$sort", count);
         cmd.Parameters.AddWithValue("$ts", DateTime.UtcNow.ToString("o"));
         cmd.ExecuteNonQuery();
       }
     }
     return id;
   }

   private static CategorySymbol ReadSymbol(SqliteDataReader r) { return ReadSymbol(r, true); }
   private static CategorySymbol ReadSymbol(SqliteDataReader r, bool reroot)
   {
     // thumb_path is stored library-relative - rejoin it so callers get a true file path,
     // unless reroot is off, which returns it as stored.
     string thumbRaw = r.IsDBNull(6) ? null : r.GetString(6);
     return new CategorySymbol {
       Id = r.GetString(0), CategoryId = r.GetString(1), Name = r.GetString(2),
       SourceRelPath = r.IsDBNull(3) ? null : r.GetString(3),
       Units = r.IsDBNull(4) ? null : r.GetString(4),
       IsDynamic = !r.IsDBNull(5) && r.GetInt32(5) == 1,
       ThumbPath = reroot ? ResolvePicture(thumbRaw) : thumbRaw,
       IsDefault = !r.IsDBNull(7) && r.GetInt32(7) == 1,
       Sort = r.IsDBNull(8) ? 0 : r.GetInt32(8),
       Kind = r.IsDBNull(9) || r.GetString(9).Length == 0 ? "block" : r.GetString(9),
       HatchPattern = r.IsDBNull(10) ? null : r.GetString(10),
       HatchScale = r.IsDBNull(11) ? 1 : r.GetDouble(11),
       HatchAngle = r.IsDBNull(12) ? 0 : r.GetDouble(12),
       HatchColor = r.IsDBNull(13) ? null : r.GetString(13),
       LinearLinetype = r.IsDBNull(14) ? null : r.GetString(14),
       LinearWidth = r.IsDBNull(15) ? 0 : r.GetDouble(15),
       LinearColor = r.IsDBNull(16) ? null : r.GetString(16),
       LinearLtScale = r.IsDBNull(17) ? 1 : r.GetDouble(17),
     };
   }

   /// <summary>All symbols recorded under a category - default first, then by sort order and name.</summary>
   public static List<CategorySymbol> GetCategorySymbols(string categoryId)
   {
     EnsureCreated();
     List<CategorySymbol> list = new List<CategorySymbol>();
     using (SqliteConnection c = Open())
     using (SqliteCommand cmd = c.CreateCommand()) {
       cmd.CommandText = @"SELECT id,category_id,name,source_path,units,
                    is_dynamic,thumb_path,is_default,sort,kind,hatch_pattern,
                    hatch_scale,hatch_angle,hatch_color,
                    linear_linetype,linear_width,linear_color,linear_ltscale FROM category_symbols
                    WHERE category_id=$c ORDER BY is_default DESC, sort, name;";
       cmd.Parameters.AddWithValue("$c", categoryId);
       using (SqliteDataReader r = cmd.ExecuteReader())
         while (r.Read()) list.Add(ReadSymbol(r));
     }
     return list;
   }

   /// <summary>
   /// Hatches come back as one flat list - they are not filed under any category any more, so
   /// there is nothing per-category to ask for.  Deduped by their properties rather than by what
   /// they are called or where they live: two library rows can describe the same hatch.
   /// </summary>
   public static List<CategorySymbol> GetAllHatchSymbols()
   {
     EnsureCreated();
     List<CategorySymbol> list = new List<CategorySymbol>();
     HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
     using (SqliteConnection c = Open()) using (SqliteCommand cmd = c.CreateCommand()) {
       cmd.CommandText = @"SELECT id,category_id,name,source_path,units,
                    is_dynamic,thumb_path,is_default,sort,kind,hatch_pattern,
                    hatch_scale,hatch_angle,hatch_color,
                    linear_linetype,linear_width,linear_color,linear_ltscale FROM category_symbols
                    WHERE kind='hatch' ORDER BY name;";
       using (SqliteDataReader r = cmd.ExecuteReader())
         while (r.Read()) {
           CategorySymbol h = ReadSymbol(r);
           // Dedupe key is pattern, scale, angle and color only; name, category and pat path are
           // ignored, so two rows differing only in name collapse to the first by name order.
           string sig = h.HatchPattern + "|" + h.HatchScale + "|" + h.HatchAngle
             + "|" + h.HatchColor;
           // HashSet.Add returns false for a signature already seen, so only the first row of each
           // signature is kept; the ignore-case comparer also merges patterns or colors that
           // differ only in letter case.
           if (seen.Add(sig)) list.Add(h);
         }
     }
     return list;
   }

   /// <summary>One symbol by id - the current job's own copy first, else the library's, so a tool can find the
   /// symbol a saved pick names without knowing which category it is filed under.</summary>
   public static CategorySymbol GetCategorySymbol(string symbolId)
   {
     if (string.IsNullOrEmpty(symbolId)) return null;
     EnsureCreated();
     // A current job's own override wins.
     CategorySymbol job = JobSymbol(symbolId);
     if (job != null) return job;
     // A hatch's line derivative is not a library record - read it as the hatch entry it stands for.
     string twin = HatchTwinOf(symbolId);
     if (twin != null) return GetCategorySymbol(twin);
     // Inside a job, a symbol the job does not hold is noted as a miss.
     if (ScopeId().Length > 0) {
       NoteMissingSymbol(symbolId);
       return null;
     }
     return Db.Library.Symbol(symbolId);
   }

   /// <summary>The library's own row for one id, or null.  A hatch's line twin reads as the hatch it stands
   /// for.</summary>
   private static CategorySymbol LibrarySymbolRow(string symbolId)
   {
     if (string.IsNullOrEmpty(symbolId)) return null;
     EnsureCreated();
     using (SqliteConnection c = Open())
     using (SqliteCommand cmd = c.CreateCommand()) {
       cmd.CommandText = @"SELECT id,category_id,name,source_path,units,
                    is_dynamic,thumb_path,is_default,sort,kind,hatch_pattern,
                    hatch_scale,hatch_angle,hatch_color,
                    linear_linetype,linear_width,linear_color,linear_ltscale FROM category_symbols WHERE id=$i;";
       cmd.Parameters.AddWithValue("$i", symbolId);
       using (SqliteDataReader r = cmd.ExecuteReader())
         if (r.Read()) return ReadSymbol(r);
     }
     // a hatch linear's re-read copy is no library row - find the hatch it stands for
     string h = HatchTwinOf(symbolId);
     // Recursion stops once HatchTwinOf returns null for an id.
     return h == null ? null : LibrarySymbolRow(h);
   }

   /// <summary>Record a hatch under a category. The library holds the pattern name (and optionally a .pat
   /// file); the pattern's lines are never copied.</summary>
   public static string AddCategoryHatch(string categoryId, string name, string patRelPath,
     string pattern, double scale, double angleDeg, string color, string thumbPath)
   {
     EnsureCreated();
     string id = Guid.NewGuid().ToString();
     using (SqliteConnection c = Open()) {
       int count = CategorySymbolCount(c, categoryId);
       using (SqliteCommand cmd = c.CreateCommand()) {
         cmd.CommandText = @"INSERT INTO category_symbols
                        (id,category_id,name,source_path,units,is_dynamic,thumb_path,
                         is_default,sort,created_utc,kind,hatch_pattern,hatch_scale,
                         hatch_angle,hatch_color)
                        VALUES($id,$c,$n,$s,NULL,0,$th,$def,$sort,$ts,'hatch',$p,$sc,$an,$col);";
         cmd.Parameters.AddWithValue("$id", id);
         cmd.Parameters.AddWithValue("$c", categoryId);
         cmd.Parameters.AddWithValue("$n", name);
         cmd.Parameters.AddWithValue("$s", patRelPath ?? (object)DBNull.Value);
         cmd.Parameters.AddWithValue("$th", LibraryHome.ToStored(thumbPath) ?? (object)DBNull.Value);
         cmd.Parameters.AddWithValue("$def", count == 0 ? 1 : 0);
         cmd.Parameters.AddWithValue("$sort", count);
         cmd.Parameters.AddWithValue("$ts", DateTime.UtcNow.ToString("o"));
         cmd.Parameters.AddWithValue("$p", pattern ?? (object)DBNull.Value);
         cmd.Parameters.AddWithValue("$sc", scale);
         cmd.Parameters.AddWithValue("$an", angleDeg);
         cmd.Parameters.AddWithValue("$col", color ?? (object)DBNull.Value);
         cmd.ExecuteNonQuery();
       }
     }
     return id;
   }

   /// <summary>Record a linetype symbol under a category. kind='linear' symbols carry the linetype, width and
   /// color directly. ltScale is the LTSCALE this linetype is calibrated for; 0 or less stores 1.</summary>
   public static string AddCategoryLinear(string categoryId, string name, string linetype,
     double width, string color, double ltScale, string thumbPath)
   {
     EnsureCreated();
     string id = Guid.NewGuid().ToString();
     using (SqliteConnection c = Open()) {
       int count = CategorySymbolCount(c, categoryId);
       using (SqliteCommand cmd = c.CreateCommand()) {
         cmd.CommandText = @"INSERT INTO category_symbols
                        (id,category_id,name,source_path,units,is_dynamic,thumb_path,
                         is_default,sort,created_utc,kind,
                         linear_linetype,linear_width,linear_color,linear_ltscale)
                        VALUES($id,$c,$n,NULL,NULL,0,$th,$def,$sort,$ts,'linear',
                               $lt,$w,$col,$ls);";
         cmd.Parameters.AddWithValue("$id", id);
         cmd.Parameters.AddWithValue("$c", categoryId);
         cmd.Parameters.AddWithValue("$n", name);
         cmd.Parameters.AddWithValue("$th", LibraryHome.ToStored(thumbPath) ?? (object)DBNull.Value);
         cmd.Parameters.AddWithValue("$def", count == 0 ? 1 : 0);
         cmd.Parameters.AddWithValue("$sort", count);
         cmd.Parameters.AddWithValue("$ts", DateTime.UtcNow.ToString("o"));
         cmd.Parameters.AddWithValue("$lt", linetype ?? (object)DBNull.Value);
         cmd.Parameters.AddWithValue("$w", width);
         cmd.Parameters.AddWithValue("$col", color ?? (object)DBNull.Value);
         // A non-positive LTSCALE would make the calibration meaningless, so 0 or less is stored
         // as 1; e.g. -2 stores 1, 0.5 stores 0.5.
         cmd.Parameters.AddWithValue("$ls", ltScale <= 0d ? 1d : ltScale);
         cmd.ExecuteNonQuery();
       }
     }
     return id;
   }

   /// <summary>Update a linetype symbol's name, linetype, width, color and calibration LTSCALE
   /// (0 or less stores 1).</summary>
   public static void SetCategoryLinear(string symbolId, string name, string linetype,
     double width, string color, double ltScale)
   {
     EnsureCreated();
     using (SqliteConnection c = Open())
     using (SqliteCommand cmd = c.CreateCommand()) {
       cmd.CommandText = @"UPDATE category_symbols SET name=$n,
                    linear_linetype=$lt, linear_width=$w, linear_color=$col,
                    linear_ltscale=$ls WHERE id=$i;";
       cmd.Parameters.AddWithValue("$i", symbolId);
       // A null name is saved as the empty string, not as NULL.
       cmd.Parameters.AddWithValue("$n", name ?? "");
       cmd.Parameters.AddWithValue("$lt", linetype ?? (object)DBNull.Value);
       cmd.Parameters.AddWithValue("$w", width);
       cmd.Parameters.AddWithValue("$col", color ?? (object)DBNull.Value);
       // Same rule as on add: 0 or less stores 1.
       cmd.Parameters.AddWithValue("$ls", ltScale <= 0d ? 1d : ltScale);
       cmd.ExecuteNonQuery();
     }
   }

   /// <summary>
   /// Hatches are global - one copy serving every category.  Move any stragglers left filed
   /// under something else into Softscape.
   /// </summary>
   public static void EnsureGlobalHatches()
   {
     EnsureCreated();
     Category soft = RootNamedIn(LibraryCategories(), "Softscape");
     // With no Softscape root category nothing moves; hatches stay where they are until one
     // exists.
     if (soft == null || string.IsNullOrEmpty(soft.Id)) return;   // no Softscape category yet
     string target = soft.Id;
     using (SqliteConnection c = Open())
       ExecParam(c, @"UPDATE category_symbols SET category_id=$r
                    WHERE kind='hatch' AND category_id<>$r;", "$r", target);
   }

   /// <summary>Update the overridable hatch props on an existing hatch symbol; unchanged values are
   /// saved back unchanged. (The library holds the PATTERN — never its lines.)</summary>
   public static void SetHatchProps(string symbolId, double scale, double angleDeg, string color)
   {
     EnsureCreated();
     using (SqliteConnection c = Open())
     using (SqliteCommand cmd = c.CreateCommand()) {
       cmd.CommandText = @"UPDATE category_symbols SET hatch_scale=$sc,
                    hatch_angle=$an, hatch_color=$col WHERE id=$i;";
       cmd.Parameters.AddWithValue("$i", symbolId);
       cmd.Parameters.AddWithValue("$sc", scale);
       cmd.Parameters.AddWithValue("$an", angleDeg);
       cmd.Parameters.AddWithValue("$col", color ?? (object)DBNull.Value);
       cmd.ExecuteNonQuery();
     }
   }
 }
}
