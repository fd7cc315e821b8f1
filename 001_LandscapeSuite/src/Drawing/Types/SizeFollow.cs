/*
 * Finds the furniture block definitions whose size look, and the light definitions whose beam
 * cone, no longer match the library, and acts on them. Read walks the block table once and builds
 * a Reading: the stale groups with their placed counts, the definitions behind each group key, and
 * the cones already looked up. Follow, Keep and Show each call Read in their own transaction and
 * pick groups with Wanted. Follow redraws one definition per group, merges the others into it,
 * restamps every piece and stores each moved piece with its old outline in a project setting keyed
 * by the drawing path, which NowClashes and Leave later read. AfterUpdate follows the active
 * drawing at once and queues item ids for the other open drawings in _pending, which TakePending
 * hands out once per path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using static LandscapeSuite.Core.PlacementDefs;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Core.Lighting;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing.Types {
  /// <summary>Furniture pieces whose size look, and light pieces whose beam cone, changed in the library: reading them, following them (LSSIZEFOLLOW), keeping their look (LSSIZEKEEP), showing them, and what the followed pieces now come too close to.</summary>
  internal static class SizeFollow {
    /// <summary>
    /// Stale holds shared entries, so placed counts add up across definitions with the same key.
    /// Defs keys are "item|size" for furniture and "item|code" for code pieces. ConeNow caches each
    /// item and code pair, null included, so each pair is asked of the library only once per
    /// reading.
    /// </summary>
    internal sealed class Reading { public string Path = ""; public List<TypeFollow.Stale> Stale = new List<TypeFollow.Stale>(); public Dictionary<string, List<ObjectId>> Defs = new Dictionary<string,List<ObjectId>>(StringComparer.OrdinalIgnoreCase); public Dictionary<string, double[]> ConeNow = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase); }

    /// <summary>
    /// Only named, live, local definitions are judged: erased, layout, external reference,
    /// dependent and anonymous blocks are passed over.
    /// </summary>
    private static bool Plain(BlockTableRecord b) { return b != null && !b.IsErased && !b.IsLayout && !b.IsFromExternalReference && !b.IsDependent && !b.IsAnonymous; }

    /// <summary>
    /// The result keys the followed-piece setting and _pending, so every caller must derive it the
    /// same way; the document name is used when the lookup throws or returns null.
    /// </summary>
    private static string Saved(Autodesk.AutoCAD.ApplicationServices.Document doc) { try { return DrawingPath.Saved(doc.Name) ?? doc.Name; } catch { return doc.Name; } }

    /// <summary>
    /// The first live reference that carries a plant id decides: its item id is returned and its
    /// variant id goes out through vid. The result is null when no reference carries one or the
    /// reading throws.
    /// </summary>
    private static string ItemOfRefs(Transaction tr, BlockTableRecord b, out string vid) { vid = null; try { foreach (ObjectId oid in b.GetBlockReferenceIds(true, false)) { Entity br = tr.GetObject(oid, OpenMode.ForRead) as Entity; if (br == null || br.IsErased) { continue; } string id = BlockPlacer.PlantIdOfEntity(br); if (!string.IsNullOrEmpty(id)) { vid = HatchPlacer.ReadVariantId(br); return id; } } } catch { } return null; }

    /// <summary>The beam cone (degrees, throw) the library now gives a light variant; zeros when beams are not drawn.</summary>
    internal static double[] ConeOf(string itemId, string vid) { try { List<LightVariant> lvs = Db.GetLightVariants(itemId) ?? new List<LightVariant>(); LightVariant lv = lvs.FirstOrDefault(x => string.Equals(x.Id, vid, StringComparison.OrdinalIgnoreCase)); if (lv == null) { return null; } double beam = Db.GetBeamAngle(vid), throwM = Db.GetBeamThrow(vid); double deg = beam > 0 ? beam : TypeFollow.PublishedDeg(lv.Beam); bool draw = true; try { draw = BeamLayers.DrawOn; } catch { draw = true; } return draw && deg > 0 && throwM > 0 ? new double[] { deg, throwM } : new double[2]; } catch (Exception ex) { Fault.Note("SizeFollow.ConeOf — " + vid, ex); return null; } }

    /// <summary>One drawing unit in millimetres.</summary>
    private static double MmPerUnitOf(Database db) { try { double r = ThumbnailService.MmPerUnitOf(db); return r > 0 ? r : 1.0; } catch { return 1.0; } }

    /// <summary>
    /// The variant's code text serves as SizeWords for a code group; it is empty when the variant
    /// is missing or the lookup fails.
    /// </summary>
    private static string CodeWords(string itemId, string vid) { try { LightVariant lv = (Db.GetLightVariants(itemId) ?? new List<LightVariant>()) .FirstOrDefault(x => string.Equals(x.Id, vid, StringComparison.OrdinalIgnoreCase)); return lv == null ? "" : lv.Code ?? ""; } catch { return ""; } }

    /// <summary>Every furniture definition here whose EXPECTED look is out of step with the library.</summary>
    internal static Reading Read(Database db, Transaction tr, string path) {
      // One SizeBook serves the whole pass, both for the sizes judged and for the item names
      // reported.
      Reading r = new Reading { Path = path ?? "" }; SizePieces.SizeBook sizes = new SizePieces.SizeBook();
      BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
      // Keyed like Defs, except that code groups carry a "code|" prefix, so a code group never
      // shares an entry with a size group of the same item and id.
      Dictionary<string, TypeFollow.Stale> stale = new Dictionary<string, TypeFollow.Stale>(StringComparer.OrdinalIgnoreCase);
      foreach (ObjectId bid in bt) {
        BlockTableRecord b; try { b = tr.GetObject(bid, OpenMode.ForRead) as BlockTableRecord; } catch { continue; }
        if (!Plain(b)) { continue; }
        Mark m = null; try { m = Mark.Parse(b.Comments); } catch { m = null; }
        bool code = m != null && (m.Look ?? "").StartsWith("code:", StringComparison.Ordinal);
        // Because && binds before ||, this is true for a mark with a size look, or for an unmarked
        // definition with a legacy name.
        bool sized = m != null && SizeBlocks.IsSizeLook(m.Look) || (m == null && SizeBlocks.IsLegacyName(b.Name));
        if (!code && !sized) { continue; }
        // A definition with no references is never reported stale. A sized definition still lands
        // in Defs, though (see the Add before the Judge check), so Follow merges unplaced siblings
        // too.
        int refs = 0; try { refs = b.GetBlockReferenceIds(true, false).Count; } catch { refs = 0; }
        if (m != null && (m.Look ?? "").StartsWith("code:", StringComparison.Ordinal)) {
          // A code definition with no recorded cone, or with no pieces, is skipped before it
          // reaches Defs.
          if (string.IsNullOrEmpty(m.Cone) || refs == 0) { continue; }
          // Substring(5) drops the "code:" prefix. For example, look "code:X1" on item P gives the
          // key "P|X1".
          string code2 = m.Look.Substring(5); string ck = m.Item + "|" + code2;
          double[] born; if (!r.ConeNow.TryGetValue(ck, out born)) { born = ConeOf(m.Item, code2); r.ConeNow[ck] = born; }
          // The definition is up to date when the library has no such variant (null), when the
          // recorded cone matches the current one, or when a kept "cone@" cone (written by Keep)
          // matches it. Both comparisons use the drawing's millimetres per unit.
          if (born == null || LightScale.ConeSame(m.Cone, born[0], born[1], MmPerUnitOf(db)) || (!string.IsNullOrEmpty(m.Keep) && m.Keep.StartsWith("cone@", StringComparison.Ordinal) && LightScale.ConeSame(m.Keep.Substring(5), born[0], born[1], MmPerUnitOf(db)))) { continue; }
          // The first definition for a key creates the group; later ones only add their pieces to
          // Placed.
          TypeFollow.Stale cs; if (!stale.TryGetValue("code|" + ck, out cs)) { cs = new TypeFollow.Stale { ItemId = m.Item, ItemName = sizes.NameOf(m.Item), SizeId = code2, SizeWords = CodeWords(m.Item, code2), Path = r.Path, Code = true }; stale["code|" + ck] = cs; r.Stale.Add(cs); }
          cs.Placed += refs; Add(r.Defs, ck, bid); continue;
        }
        // These four values are filled from either a mark or a legacy name, so that both kinds are
        // judged by the same Judge call below.
        string itm = null, sizeId = null, ver = null, keep = null;
        if (m != null && SizeBlocks.IsSizeLook(m.Look)) { itm = m.Item; sizeId = SizeBlocks.SizeIdOf(m.Look); ver = m.Ver; keep = m.Keep; }
        else if (m == null && SizeBlocks.IsLegacyName(b.Name)) {
          // An unmarked legacy definition gets its item from its placed pieces, so one with no
          // identifiable piece is dropped.
          string vid; itm = ItemOfRefs(tr, b, out vid); if (string.IsNullOrEmpty(itm)) { continue; }
          List<BlockSize> all = sizes.Of(itm);
          // A variant id on the piece pins the size when it is one of the item's sizes; otherwise
          // the size is deduced from the block name.
          BlockSize pinned = SizeStamp.IsSizeId(all, vid) ? all.First(x => string.Equals(x.Id, vid, StringComparison.OrdinalIgnoreCase)) : SizeBlocks.SizeOfLegacy(b.Name, all);
          if (pinned == null) { continue; }
          sizeId = pinned.Id;
          // Only the suffix code of the legacy name is used, as the version; the item part is not.
          string item2, sufCode; SizeBlocks.LegacyParts(b.Name, out item2, out sufCode); ver = sufCode;
        } else { continue; }
        if (string.IsNullOrEmpty(itm) || string.IsNullOrEmpty(sizeId)) { continue; }
        string k = itm + "|" + sizeId;
      Add(r.Defs, k, bid);
      BlockSize cur = sizes.Of(itm).FirstOrDefault(x => string.Equals(x.Id, sizeId, StringComparison.OrdinalIgnoreCase));
      // A mark is built for the judgment so that legacy and marked definitions are compared alike.
      // cur is null when the project no longer has the size, and Judge decides what that means.
      SizeBlocks.State st = SizeBlocks.Judge(new Mark { Item = itm, Look = SizeBlocks.LookOf(sizeId), Ver = ver ?? "", Keep = keep ?? "" }, cur);
      // Only Changed definitions with at least one piece are reported. Unplaced ones still stay in
      // Defs from above.
      if (st != SizeBlocks.State.Changed || refs == 0) { continue; }
      TypeFollow.Stale s; if (!stale.TryGetValue(k, out s)) { s = new TypeFollow.Stale { ItemId = itm, ItemName = sizes.NameOf(itm), SizeId = sizeId, SizeWords = FurnitureSizes.LabelOf(cur), Path = r.Path }; stale[k] = s; r.Stale.Add(s); }
      s.Placed += refs; } return r; }

    /// <summary>
    /// Keeps one list per key and ignores duplicate ids, so the same definition is never merged or
    /// rewritten twice.
    /// </summary>
    private static void Add(Dictionary<string, List<ObjectId>> map, string k, ObjectId id) { List<ObjectId> l; if (!map.TryGetValue(k, out l)) { map[k] = l = new List<ObjectId>(); } if (!l.Contains(id)) { l.Add(id); } }
    /// <summary>
    /// An empty argument takes every group; otherwise it must equal "item|size",
    /// case-insensitively. For a code group SizeId holds the code, so its argument is "item|code".
    /// </summary>
    private static bool Wanted(string arg, TypeFollow.Stale s) { return string.IsNullOrEmpty(arg) || string.Equals(arg, s.ItemId + "|" + s.SizeId, StringComparison.OrdinalIgnoreCase); }

    // ---- the pieces each drawing holds, kept between openings ----

    /// <summary>The pieces followed in a drawing, kept in the project between openings.</summary>
    internal static List<TypeFollow.Followed> FollowedIn(string path) { try { return TypeFollow.ReadFollowed(Db.GetSetting(TypeFollow.FollowedKey(path))); } catch { return new List<TypeFollow.Followed>(); } }
    /// <summary>Changes whenever a drawing's followed pieces change.</summary>
    internal static long Stamp { get { return System.Threading.Interlocked.Read(ref _stamp); } }
    /// <summary>
    /// Bumped with Interlocked whenever the stored followed pieces are written, so readers on other
    /// threads can compare values to notice a change.
    /// </summary>
    private static long _stamp;

    private static void KeepFollowed(string path, List<TypeFollow.Followed> l) {
      // An empty or null list removes the setting, only when one exists, instead of writing an
      // empty one. A failure is noted and never thrown to the caller.
      try { string key = TypeFollow.FollowedKey(path); if (l == null || l.Count == 0) { if (Db.GetSetting(key) != null) { Db.DropSetting(key); } } else { Db.SetSettingIfChanged(key, TypeFollow.WriteFollowed(l)); } }
      catch (Exception ex) { Fault.Note("SizeFollow — the followed pieces were not kept in the project", ex); } }

    /// <summary>Drops the named pieces from the drawing's followed pieces, so Now Clashes no longer names them.</summary>
    internal static void Leave(Autodesk.AutoCAD.ApplicationServices.Document doc, IEnumerable<string> handles) {
      if (doc == null) { return; }
      string path = Saved(doc);
      // Materialised once so that the drop and the message count see the same handles.
      List<string> asked = (handles ?? Enumerable.Empty<string>()).ToList();
      KeepFollowed(path, TypeFollow.Drop(FollowedIn(path), asked));
      // The count is of the handles asked, whether or not each was in the stored list.
      SizePieces.Say(doc, asked.Count.ToString() + (asked.Count == 1 ? " piece is" : " pieces are") + " left as drawn: Type Changed, Now Clashes no longer names " + (asked.Count == 1 ? "it." : "them."));
      System.Threading.Interlocked.Increment(ref _stamp); }

    // ---- the ground a piece stands in ----

    /// <summary>A piece's ground in drawing coordinates: its definition's outline, read once per definition when a cache is given.</summary>
    internal static List<double[]> Outline(Transaction tr, BlockReference br, Dictionary<ObjectId, List<double[]>> cache = null) { List<double[]> r = new List<double[]>(); if (br == null) { return r; } try { ObjectId defId = br.BlockTableRecord; List<double[]> local; if (cache == null || !cache.TryGetValue(defId, out local)) { local = DefOutline(tr, defId); if (cache != null) { cache[defId] = local; } } Matrix3d x = br.BlockTransform; foreach (double[] p in local) { Point3d q = new Point3d(p[0], p[1], 0).TransformBy(x); r.Add(new double[] { q.X, q.Y }); } } catch { /* unplaceable */ } return r; }

    /// <summary>The outline of the ground a block definition stands on: its largest closed area, else the square around what is drawn. On a keyed definition the L-FURN- layers are not ground.</summary>
    private static List<double[]> DefOutline(Transaction tr, ObjectId defId) {
      BlockTableRecord def = tr.GetObject(defId, OpenMode.ForRead) as BlockTableRecord;
      List<double[]> best = new List<double[]>();
      if (def == null) { return best; }
      // The bounds start inverted, so the first entity with extents sets them; bx < ax afterwards
      // means no entity had extents.
      double bestArea = 0; double ax = double.MaxValue, ay = double.MaxValue, bx = double.MinValue, by = double.MinValue;
      Mark key = Mark.Parse(def.Comments);
      // A definition counts as keyed when its mark carries a non-empty Lvl.
      bool km = key != null && !string.IsNullOrEmpty(key.Lvl);
      foreach (ObjectId eid in def) {
        try {
          Entity e = tr.GetObject(eid, OpenMode.ForRead) as Entity;
          if (e == null || e.IsErased) { continue; }
          // A keyed definition's own L-FURN- entities are not its ground.
          if (km && (e.Layer ?? "").StartsWith("L-FURN-", StringComparison.OrdinalIgnoreCase)) { continue; }
          Extents3d xt;
          // The bounds take in every entity that passes the layer test, including the shapes
          // compared as areas below.
          if (SafeExtents.TryGet(e, out xt)) { ax = Math.Min(ax, xt.MinPoint.X); ay = Math.Min(ay, xt.MinPoint.Y); bx = Math.Max(bx, xt.MaxPoint.X); by = Math.Max(by, xt.MaxPoint.Y); }
          List<double[]> path = null;
          Polyline pl = e as Polyline;
          // Closed polylines with at least three vertices pass their bulges along, so arcs are
          // shaped by TypeFollow.Polygon rather than cut straight.
          if (pl != null && pl.Closed && pl.NumberOfVertices >= 3) { List<double[]> vv = new List<double[]>(); for (int i = 0; i < pl.NumberOfVertices; i++) { Point2d p = pl.GetPoint2dAt(i); vv.Add(new double[] { p.X, p.Y, pl.GetBulgeAt(i) }); } path = TypeFollow.Polygon(vv, true); }
          Circle c = e as Circle;
          // A circle becomes 24 points, 15 degrees apart.
          if (c != null && c.Radius > 0) { path = new List<double[]>(); for (int i = 0; i < 24; i++) { double t = Math.PI * 2 * i / 24.0; path.Add(new double[] { c.Center.X + c.Radius * Math.Cos(t), c.Center.Y + c.Radius * Math.Sin(t) }); } }
          if (path == null || path.Count < 3) { continue; }
          // The absolute area is used, so a shape drawn clockwise still competes.
          double ar = Math.Abs(TypeFollow.Area(path));
          // Strictly greater, so of equal areas the first one met is kept.
          if (ar > bestArea) { bestArea = ar; best = path; }
        } catch { }
      }
      // No area drawn, or the largest area covers less than half of what is drawn: the square around everything; nothing drawn, no ground.
      double box = bx < ax ? 0 : (bx - ax) * (by - ay);
      // For example, with drawn bounds of 2 by 1 (box 2) and a largest closed area of 0.8, 0.8 is
      // under 1.0, so the bounding square is used instead.
      if (best.Count < 3 || (box > 0 && bestArea < 0.5 * box)) {
        // With nothing drawn the outline is empty, and NowClashes and Others skip outlines of
        // fewer than two points.
        if (bx < ax) { return new List<double[]>(); }
        List<double[]> ground = new List<double[]>(); ground.Add(new double[] { ax, ay }); ground.Add(new double[] { bx, ay }); ground.Add(new double[] { bx, by }); ground.Add(new double[] { ax, by }); return ground;
      }
      return best;
    }

    // ---- LSSIZEFOLLOW: every changed piece ----

    internal static int Follow(Autodesk.AutoCAD.ApplicationServices.Document doc, string arg) {
      if (doc == null) { return 0; }
      // n counts the groups acted on and made counts the pieces. These lists are filled inside the
      // document call and read after it, when the code groups and the clash check run.
      int n = 0, made = 0; List<string> notes = new List<string>(); List<TypeFollow.Followed> followed = new List<TypeFollow.Followed>(); List<TypeFollow.Stale> codes = new List<TypeFollow.Stale>(); string path = Saved(doc);
      // A false result returns 0 with nothing said to the user.
      bool ok = LandscapeSuite.Core.CommandBridge.RunInDocument((d, tr) => {
        Database db = d.Database;
        BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        Reading r = Read(db, tr, path); SizePieces.SizeBook sizes = new SizePieces.SizeBook();
        foreach (TypeFollow.Stale s in r.Stale) {
          if (!Wanted(arg, s)) { continue; }
          // Code groups are only collected here; their beams are retrofitted after the
          // transaction, by piece code.
          if (s.Code) { codes.Add(s); continue; }
          BlockSize sz = sizes.Of(s.ItemId).FirstOrDefault(x => string.Equals(x.Id, s.SizeId, StringComparison.OrdinalIgnoreCase));
          // A size that the project no longer has is reported in the notes, and its pieces are
          // left untouched.
          if (sz == null) { notes.Add(s.ItemName + " " + s.SizeWords + ": the size is no longer the project's"); continue; }
          List<ObjectId> ids;
          if (!r.Defs.TryGetValue(s.ItemId + "|" + s.SizeId, out ids) || ids.Count == 0) { continue; }
          // The definition that is kept is the first one: marked before unmarked, then the one
          // with most pieces, then by ordinal name, so the choice is repeatable.
          var defs = ids.Select(id => (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead)).Select(b => new { Id = b.ObjectId, B = b, Marked = Mark.Parse(b.Comments) != null, Refs = SafeRefs(b) }).OrderByDescending(x => x.Marked).ThenByDescending(x => x.Refs).ThenBy(x => x.B.Name, StringComparer.Ordinal).ToList();
          var keep = defs[0];
          string[] fam = PlacingKinds.Of(s.ItemId);
          // keepBefore maps each reference to its outline before the redraw. defOutlines caches
          // those outlines per definition.
          Dictionary<ObjectId, List<double[]>> keepBefore = new Dictionary<ObjectId, List<double[]>>(), defOutlines = new Dictionary<ObjectId, List<double[]>>();
          // Each piece's ground before the redraw, by reference.
          foreach (var cand in defs) { foreach (ObjectId rid in cand.B.GetBlockReferenceIds(true, false)) { try { BlockReference br = (BlockReference)tr.GetObject(rid, OpenMode.ForRead); keepBefore[rid] = Outline(tr, br, defOutlines); } catch { /* unreadable */ } } }
          ObjectId keepId = keep.Id;
          string keepName = keep.B.Name;
          // An unmarked kept definition is tidied into the size's look first; keepName is passed
          // by ref because tidying may rename it.
          if (!keep.Marked) { SizeBlockDefs.TidyOne(tr, bt, s.ItemId, SizeBlocks.LookOf(s.SizeId), keepId, ref keepName); }
          // When the redraw fails, the group is noted and skipped before any merge, so its sibling
          // definitions stay as they were.
          if (!SizeBlockDefs.Redraw(db, tr, keepId, s.ItemId, sz, out string err)) { notes.Add(s.ItemName + " " + s.SizeWords + ": " + err); continue; }
          int merged = 0;
          // Siblings are merged only after a successful redraw, so their pieces end up wearing the
          // new look.
          foreach (var b2 in defs.Skip(1)) { PlacementDefinitions.MergeInto(tr, bt, b2.Id, keepId, keepName, ref merged); }
          n++;
          // Every piece wearing the kept definition — the merged siblings and any the purge left standing — follows the new look.
          foreach (ObjectId kid in PlacementDefinitions.RefsWearing(tr, db, keepId)) {
            BlockReference br; try { br = tr.GetObject(kid, OpenMode.ForRead) as BlockReference; } catch { continue; }
            if (br == null || br.IsErased) { continue; }
            PlacedPiece pp = SizePieces.Read(tr, br, sizes);
            // A piece that reads as a different size is set to the followed size, and one that
            // reads no size gets it. Clearing Stamped makes the stamp below rewrite it.
            if (pp != null && pp.Size != null && !string.Equals(pp.Size.Id, sz.Id, StringComparison.OrdinalIgnoreCase)) { pp.Size = sz; }
            if (pp != null) {
              if (pp.Size == null) { pp.Size = sz; }
              pp.Stamped = false;
              SizePieces.Stamp(db, tr, pp); }
            // Every live piece is counted and recorded, even one that SizePieces.Read cannot read.
            // Before is its pre-redraw outline when one was captured, else empty. fam[1] and
            // fam[2] fill Lib and Shelf.
            made++; List<double[]> b4; keepBefore.TryGetValue(kid, out b4); followed.Add(new TypeFollow.Followed { Handle = br.Handle.ToString(), ItemId = s.ItemId, ItemName = s.ItemName, SizeWords = FurnitureSizes.LabelOf(sz), Lib = fam[1], Shelf = fam[2], Before = b4 ?? new List<double[]>() }); }
        }
      });
      if (!ok) { return 0; }
      // A code piece changes the beam cone it carries: its beams are re-drawn at the cone the library now reads, on the beam layer of the piece's own category.
      foreach (TypeFollow.Stale s in codes) {
        // A variant the library no longer has gives a zero cone.
        double[] cone = ConeOf(s.ItemId, s.SizeId) ?? new double[2];
        string layer = null;
        // The beam layer follows the item's category name, or an empty name when the category is
        // not found; any failure leaves the layer null.
        try { BlockDef it = Db.BlockJobFirst(s.ItemId); Category cat = it == null ? null : (Db.GetCategoriesFlat() ?? new List<Category>()).FirstOrDefault(x => x.Id == it.CategoryId); layer = BeamLayers.NameFor(cat == null ? "" : cat.Name); } catch { layer = null; }
        // The pieces RetrofitBeams reports are added to made. A failure becomes a note and the
        // other code groups go on.
        try { made += LightPlacer.RetrofitBeams(s.SizeId, cone[0], cone[1], layer, null); n++; }
        catch (Exception ex) { notes.Add(s.ItemName + " " + s.SizeWords + ": " + ex.Message); } }
      // The new pieces are merged into the stored list, and the stamp moves so that watchers
      // reread it.
      if (followed.Count > 0) { KeepFollowed(path, TypeFollow.Merge(FollowedIn(path), followed)); System.Threading.Interlocked.Increment(ref _stamp); }
      // What the followed pieces now come too close to.
      int now = 0;
      // A failed clash check is noted and reported as zero clashes; the follow itself stands.
      try { now = NowClashes(doc).Count; } catch (Exception ex) { Fault.Note("SizeFollow — what now comes too close was not judged", ex); }
      SizePieces.Say(doc, TypeFollow.FollowLine(made, n, now, notes)); try { doc.Editor.Regen(); } catch { }
      return made; }

    /// <summary>
    /// Counts the pieces of a definition for ranking, with 0 when the ids cannot be read.
    /// </summary>
    private static int SafeRefs(BlockTableRecord b) { try { return b.GetBlockReferenceIds(true, false).Count; } catch { return 0; } }

    // ---- LSSIZEKEEP: pin a changed piece's CURRENT look ----

    /// <summary>Writes the library's current look as the kept look on each changed definition, so the check passes it until the library changes again.</summary>
    internal static int Keep(Autodesk.AutoCAD.ApplicationServices.Document doc, string arg) {
      if (doc == null) { return 0; }
      int n = 0;
      string path = Saved(doc);
      // Read runs again here, so only the groups stale at this moment are kept.
      bool hostOk = LandscapeSuite.Core.CommandBridge.RunInDocument((d, tr) => {
      Reading r = Read(d.Database, tr, path); SizePieces.SizeBook sizes = new SizePieces.SizeBook();
        foreach (TypeFollow.Stale s in r.Stale) {
          if (!Wanted(arg, s)) { continue; }
          List<ObjectId> ids;
          if (!r.Defs.TryGetValue(s.ItemId + "|" + s.SizeId, out ids)) { continue; }
          string keep;
          // A code group keeps "cone@" and the current cone, the form that Read compares against
          // the library.
          if (s.Code) { double[] cone = ConeOf(s.ItemId, s.SizeId) ?? new double[2]; keep = "cone@" + TypeFollow.ConeStamp(cone[0], cone[1]); }
          else { keep = SizeBlocks.KeepOf(SizeBlocks.VerOf(sizes.Of(s.ItemId).FirstOrDefault(x => string.Equals(x.Id, s.SizeId, StringComparison.OrdinalIgnoreCase)))); }
          foreach (ObjectId bid in ids) {
            // Each definition behind the group is opened for write so that its mark can be
            // replaced.
            BlockTableRecord bt = (BlockTableRecord)tr.GetObject(bid, OpenMode.ForWrite);
            Mark m = Mark.Parse(bt.Comments);
            // An unmarked legacy definition gets a new mark, built from the group, the legacy
            // suffix code and its geometry signature, so the kept look has somewhere to live.
            if (m == null) { string legItem, legCode; SizeBlocks.LegacyParts(bt.Name, out legItem, out legCode); m = SizeBlocks.MarkFor(s.ItemId, s.SizeId, legCode); m.Geo = PlacementDefinitions.GeoSignature(tr, bt); }
            m.Keep = keep; bt.Comments = m.Format(); }
          // n counts placed pieces, not definitions.
          n += s.Placed; }
      }); if (!hostOk) { return 0; }
      SizePieces.Say(doc,"LSSIZEKEEP: "+(n==1 ? "the piece keeps" : n.ToString()+" pieces keep")+" the old look; Health speaks again when it changes again — one Ctrl+Z.");
      return n; }

    // ---- LSSIZESHOW: the piece names in view ----

    internal static void Show(Autodesk.AutoCAD.ApplicationServices.Document doc, string arg) {
      if (doc == null) { return; }
      // found and at are filled in step, one position per piece. name ends as the last wanted
      // group's name, which the message and chip show.
      List<ObjectId> found = new List<ObjectId>(); List<Point3d> at = new List<Point3d>(); string name = "";
      try {
        // Read under the document's read lock.
        using (LandscapeSuite.Core.UndoGroup.ReadLock(doc)) {
        using (Transaction tr = doc.Database.TransactionManager.StartTransaction()) {
        Reading r = Read(doc.Database, tr, Saved(doc));
        // Only pieces in the current space are lit.
        ObjectId space = doc.Database.CurrentSpaceId;
        foreach (TypeFollow.Stale s in r.Stale) {
          if (!Wanted(arg, s)) { continue; }
          name = s.ItemName + " " + s.SizeWords;
          List<ObjectId> ids;
          if (!r.Defs.TryGetValue(s.ItemId + "|" + s.SizeId, out ids)) { continue; }
          foreach (ObjectId did in ids) {
            // Every piece wearing each definition is gathered, merged ones included.
            foreach (ObjectId bid in PlacementDefinitions.RefsWearing(tr, doc.Database, did)) {
              BlockReference br = tr.GetObject(bid, OpenMode.ForRead) as BlockReference;
              if (br == null || br.IsErased || br.OwnerId != space) { continue; }
              found.Add(bid); at.Add(br.Position);
            }
          }
        }
        // A failure is noted, and whatever was found before it is still lit.
        tr.Commit(); } } } catch (Exception ex) { Fault.Note("SizeFollow.Show", ex); }
      Light(doc, found, at, name); }

    /// <summary>Lights the pieces found, or says that none stands in this space.</summary>
    internal static void Light(Autodesk.AutoCAD.ApplicationServices.Document doc, List<ObjectId> ids, List<Point3d> pts, string name) {
      // Nothing found gives a message instead of an empty highlight.
      if (ids.Count == 0) { SizePieces.Say(doc, "Nothing of " + (string.IsNullOrEmpty(name) ? "it" : name) + " stands in this space."); return; }
      try { Lights.Show(doc, ids, LandscapeSuite.Core.LightCase.HealthShow, LandscapeSuite.Core.LightLook.ShowChip(name, ids.Count), null); } catch (Exception ex) { Fault.Note("SizeFollow.Light — nothing is lit", ex); }
    }

    // ---- the drawing's words about what now comes too close ----

    internal static List<ObjectId> ByHandles(Database db, IEnumerable<string> handles) {
      List<ObjectId> r = new List<ObjectId>();
      foreach (string h in handles ?? Enumerable.Empty<string>()) {
        // Handles are hexadecimal text: "2A" becomes 42. Bad, unknown or erased handles are passed
        // over silently.
        try { long v = Convert.ToInt64(h, 16); ObjectId id; if (db.TryGetObjectId(new Handle(v), out id) && !id.IsNull && !id.IsErased) { r.Add(id); } } catch { }
      }
      return r; }

    /// <summary>The placed pieces in model space within ten metres of the followed pieces' ground.</summary>
    private static List<TypeFollow.Other> Others(Database db, Transaction tr, IList<TypeFollow.Followed> near, double mmPerU) {
      List<TypeFollow.Other> r = new List<TypeFollow.Other>();
      if (near == null || near.Count == 0) { return r; }
      // The margin is ten metres in drawing units: 10000 with millimetre units, 10 with metre
      // units (1000 mm per unit).
      double pad = 10000.0 / (mmPerU > 0 ? mmPerU : 1.0);
      double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
      // One box around all followed outlines, widened by the margin, is the coarse filter for
      // every candidate.
      foreach (TypeFollow.Followed f in near) { foreach (double[] p in f.Now) { x0 = Math.Min(x0, p[0]); y0 = Math.Min(y0, p[1]); x1 = Math.Max(x1, p[0]); y1 = Math.Max(y1, p[1]); } }
      x0 -= pad; y0 -= pad; x1 += pad; y1 += pad;
      Dictionary<ObjectId, List<double[]>> cache = new Dictionary<ObjectId, List<double[]>>();
      BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
      foreach (ObjectId id in ms) {
        try {
          // The class is checked on the id before opening, so other entities cost no read.
          if (!id.ObjectClass.IsDerivedFrom(RXClassOf.BlockRef)) { continue; }
          BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
          if (br == null || br.IsErased) { continue; }
          // Only references that carry a block id, meaning placed pieces, are candidates.
          string itemId; if (!HatchPlacer.TryReadBlockId(br, out itemId) || string.IsNullOrEmpty(itemId)) { continue; }
          Extents3d xt; if (!SafeExtents.TryGet(br, out xt)) { continue; }
          // A candidate is kept when its extents overlap the padded box. The closeness itself is
          // judged later, from the outlines, by TypeFollow.NewClashes.
          if (xt.MinPoint.X > x1 || xt.MaxPoint.X < x0 || xt.MinPoint.Y > y1 || xt.MaxPoint.Y < y0) { continue; }
          string[] kind = PlacingKinds.Of(itemId);
          List<double[]> o = Outline(tr, br, cache);
          if (o.Count < 2) { continue; }
          // kind[0] gives the piece its name, and kind[1] and kind[2] give its library and shelf.
          r.Add(new TypeFollow.Other { Handle = br.Handle.ToString(), Name = kind[0], Lib = kind[1], Shelf = kind[2], Outline = o });
        } catch { }
      }
      return r; }

    /// <summary>What the followed pieces of this drawing now come too close to, under the common keep-clear rule.</summary>
    internal static List<TypeFollow.NowClash> NowClashes(Autodesk.AutoCAD.ApplicationServices.Document doc) {
      // The stored list is read afresh each time, so setting Now below does not change what is
      // stored.
      List<TypeFollow.Followed> all = FollowedIn(Saved(doc));
      if (all.Count == 0) { return new List<TypeFollow.NowClash>(); }
      using (Transaction tr = doc.Database.TransactionManager.StartTransaction()) {
        Database db = doc.Database;
        double mmPerU = ThumbnailService.MmPerUnitOf(db);
        Dictionary<ObjectId, List<double[]>> cache = new Dictionary<ObjectId, List<double[]>>();
        List<TypeFollow.Followed> near = new List<TypeFollow.Followed>();
        foreach (TypeFollow.Followed f in all) {
          // Each stored handle is resolved alone, and a piece that is gone is left out.
          List<ObjectId> ids = ByHandles(db, new string[] { f.Handle });
          if (ids.Count == 0) { continue; }
          BlockReference br = tr.GetObject(ids[0], OpenMode.ForRead) as BlockReference;
          if (br == null || br.IsErased) { continue; }
          f.Now = Outline(tr, br, cache);
          // Only pieces with an outline of at least two points are judged, yet they stay in the
          // stored list.
          if (f.Now.Count >= 2) { near.Add(f); }
        }
        List<TypeFollow.Other> others = Others(db, tr, near, mmPerU);
        tr.Commit();
        // The keep-clear rule and the unit scale go to TypeFollow.NewClashes along with both sets
        // of outlines.
        return TypeFollow.NewClashes(near, others, PlacingKeepClear.ListRule(), mmPerU);
      } }

    // ---- after a library update ----

    /// <summary>The other open drawings note the items for later; the active drawing follows them now.</summary>
    internal static void AfterUpdate(IEnumerable<string> itemIds) {
      // A case-insensitive set, so repeated or differently cased ids are followed once.
      HashSet<string> items = new HashSet<string>(itemIds ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
      if (items.Count == 0) { return; }
      try {
        Autodesk.AutoCAD.ApplicationServices.Document active = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        foreach (Autodesk.AutoCAD.ApplicationServices.Document d in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager) {
          // The active drawing is skipped here and followed below.
          if (d == null || object.ReferenceEquals(d, active)) { continue; }
          string p = Saved(d);
          // Drawings without a path cannot be queued, because TakePending looks them up by path.
          if (string.IsNullOrEmpty(p)) { continue; }
          // Locked because the queue is shared with TakePending; items add to what is already
          // queued for the path.
          lock (_pending) { HashSet<string> h; if (!_pending.TryGetValue(p, out h)) { _pending[p] = h = new HashSet<string>(StringComparer.OrdinalIgnoreCase); } h.UnionWith(items); }
        }
        if (active != null) {
          // The active document is looked up again when the action runs, not taken from the one
          // captured above.
          ActCommands.Run("LSSIZEFOLLOW", new Action(() => { foreach (string id in items) { FollowItem(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, id); } }));
        }
      } catch (Exception ex) { Fault.Note("SizeFollow.AfterUpdate", ex); } }

    internal static int FollowItem(Autodesk.AutoCAD.ApplicationServices.Document doc, string itemId) {
      if (doc == null || string.IsNullOrEmpty(itemId)) { return 0; }
      List<string> keys;
      using (Transaction tr = doc.Database.TransactionManager.StartTransaction()) {
        // Only this item's groups are read, and the transaction is committed before each Follow
        // opens its own.
        keys = Read(doc.Database, tr, Saved(doc)).Stale.Where(s => string.Equals(s.ItemId, itemId, StringComparison.OrdinalIgnoreCase)).Select(s => s.ItemId + "|" + s.SizeId).ToList();
        tr.Commit(); }
      int n = 0;
      // Each group is followed by its own key, so each call reads afresh and reports its own
      // message.
      foreach (string k in keys) { n += Follow(doc, k); }
      return n; }

    /// <summary>The items noted for a drawing while it was not the active one, taken once.</summary>
    internal static List<string> TakePending(string path) {
      lock (_pending) {
        HashSet<string> h;
        // A missing path or one with nothing queued gives an empty list.
        if (string.IsNullOrEmpty(path) || !_pending.TryGetValue(path, out h)) { return new List<string>(); }
        // Removed as it is read, so each queued item is handed out once.
        _pending.Remove(path);
        return h.ToList(); } }

    /// <summary>
    /// Item ids queued per drawing path, case-insensitive; guarded by locking on itself.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> _pending = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

    // ---- pieces in OTHER drawings ----

    /// <summary>The furniture sizes whose look the library changed, with where each stands.</summary>
    internal static Changes LibraryChanges(string itemId, string itemName) {
      Changes r = new Changes();
      try {
        // Only items of the "furn" domain are compared; all others give an empty result.
        if (Domain.Of(Db.BlockJobFirst(itemId)) != "furn") { return r; }
        List<BlockSize> here = Db.GetBlockSizes(itemId);
        if (here == null) { here = new List<BlockSize>(); }
        List<BlockSize> lib = Db.Library.Sizes(itemId) ?? new List<BlockSize>();
        bool asks = AutoFix.Asks("sizefollow");
        foreach (BlockSize p in here) {
          // A project size is compared to the library size with the same id; sizes the library
          // lacks are skipped.
          BlockSize g = lib.FirstOrDefault(x => string.Equals(x.Id, p.Id, StringComparison.OrdinalIgnoreCase));
          if (g == null) { continue; }
          string was = SizeBlocks.VerOf(p), now = SizeBlocks.VerOf(g);
          // A change needs both versions set and different: an empty version on either side counts
          // as no change.
          if (string.IsNullOrEmpty(was) || string.IsNullOrEmpty(now) || string.Equals(was, now, StringComparison.OrdinalIgnoreCase)) { continue; }
          r.Any = true;
          // Where each changed size stands across drawings, and how many; the counts add to
          // Pieces.
          List<TypeFollow.Where> where = PlacedOf(itemId, itemName, new BlockSize[] { p });
          r.Pieces += where.Sum(w => w.Count);
          // The library size gives the new dimensions, and the project size gives the label.
          string line = TypeFollow.MovesLine(FurnitureSizes.LabelOf(p), FurnitureSizes.DimsWords(g), where, asks);
          if (line.Length > 0) { r.Lines.Add(line); }
        }
      } catch (Exception ex) { Fault.Note("SizeFollow.LibraryChanges — " + itemId, ex); }
      return r; }

    internal static List<TypeFollow.Where> PlacedOf(string itemId, string itemName, IEnumerable<BlockSize> sizes) {
      List<TypeFollow.Where> r = new List<TypeFollow.Where>();
      // The keys of the sizes asked; a null key becomes an empty string.
      HashSet<string> keys = new HashSet<string>((sizes ?? Enumerable.Empty<BlockSize>()).Select(s => FurnitureSizes.KeyOf(s) ?? ""), StringComparer.OrdinalIgnoreCase);
      if (keys.Count == 0) { return r; }
      // An empty file name means the current drawing, and a zero or negative quantity is skipped.
      // Quantities are rounded, so 2.6 counts as 3.
      try { foreach (JobCount.PlacedFile p in JobCount.WherePlaced(itemName, itemId, vk => keys.Contains(vk ?? ""))) { if (p == null || p.Qty <= 0) { continue; } r.Add(new TypeFollow.Where { File = string.IsNullOrEmpty(p.File) ? "this drawing" : Path.GetFileNameWithoutExtension(p.File), Count = (int)Math.Round(p.Qty), IsOpen = p.IsOpen }); } }
      catch (Exception ex) { Fault.Note("SizeFollow.PlacedOf — " + itemId, ex); }
      return r; }
    /// <summary>What the library would change to, boiled into words.</summary>
    internal sealed class Changes { public int Pieces; public bool Any; public List<string> Lines = new List<string>(); }
    }
}
