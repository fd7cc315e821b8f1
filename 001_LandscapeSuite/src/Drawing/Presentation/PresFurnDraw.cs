/*
 * Draws presentation-page graphics for placed furniture. Redraw first erases every hatch and
 * lightweight polyline in a layout that carries xdata under App. It then walks the marked size
 * block definitions in the "furn" domain and builds a look for each from its stored shape. It
 * stamps a shadow, fills and edges over each eligible reference, and every entity is tagged under
 * App so that the next EraseAll finds it again. Count applies the same definition filter to total
 * the references without drawing anything, and Layers lists the layers PresFurniture claims.
 * PresGroundReport at the end is a small tally whose Line method formats a summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Parts;
using LandscapeSuite.Core.Presentation;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing.Presentation
{
    // ============================================================
    // PresFurnDraw — draws the furniture the designer placed, cased
    // from its own shape, on the presentation page.
    // ============================================================
    public static class PresFurnDraw
    {
        // LS_PRES_FN names the pieces a redraw puts there.
        public const string App = "LS_PRES_FN";

        // The number of furniture pieces the redraw would put on
        // the page, for the action's reports.
        public static int Count(Database db, Transaction tr)
        {
            // The total sums each definition's Refs rather than counting definitions. For example,
            // two furn definitions with 3 and 2 references give 5. Unlike Redraw, it does not test
            // each reference's owner or normal.
            int n = 0;
            // Any failure is noted and returns the tally reached so far, not an error.
            try
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                var books = new LandscapeSuite.Drawing.Types.SizePieces.SizeBook();
                foreach (var kv in LandscapeSuite.Drawing.Types.SizeBlockDefs.MarkedOf(
                    tr, bt, null, null))
                {
                    // This filter matches the one in Redraw, so the count and the drawing agree on
                    // which definitions are furniture.
                    if (kv.Value.Refs <= 0
                        || kv.Value.Mark == null
                        || books.DomainOf(kv.Value.Mark.Item) != "furn") continue;
                    n += kv.Value.Refs;
                }
            }
            catch (Exception ex)
            {
                Fault.Note("PresFurnDraw.Count — the furniture was not counted", ex);
            }
            return n;
        }

        // ============================================================
        // Redraw — every piece from its own look; returns a report.
        // ============================================================
        public static PresFurnReport Redraw(Database db, Transaction tr,
            int hour, PresPalette pal)
        {
            var rep = new PresFurnReport();
            // Erasing comes first, so a redraw replaces earlier graphics instead of stacking on
            // them. It also means a later failure leaves the page cleared.
            EraseAll(db, tr);

            double drawing;
            // A plot scale that cannot be read becomes 0 instead of stopping the redraw, and
            // FurnLevel.Of receives that 0.
            try { string _dl; drawing = Ink.PlotDenominatorOf(db, out _dl); }
            catch { drawing = 0; }
            var level = FurnLevel.Of(drawing);

            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            var books = new LandscapeSuite.Drawing.Types.SizePieces.SizeBook();

            // Each category's own shelf, read once — a piece's category
            // says whether it is a canopy.
            var catShelf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // If the categories cannot be read, the map stays empty and OnShadeShelf looks up a
            // null category name.
            try
            {
                foreach (var c in Db.GetCategoriesFlat())
                    if (c != null && !string.IsNullOrEmpty(c.Id))
                        catShelf[c.Id] = c.Name ?? "";
            }
            catch (Exception exCat)
            {
                Fault.Note("PresFurnDraw — the categories were not read (no piece is taken for a canopy by its shelf)",
                    exCat);
            }

            // One set of layer names is shared by every piece in this redraw and passed to each
            // EnsureLayer call.
            var made = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in LandscapeSuite.Drawing.Types.SizeBlockDefs.MarkedOf(tr, bt, null, null))
            {
                // The try is per definition, so one failing size skips only that size and the loop
                // carries on.
                try
                {
                    var m = kv.Value;
                    if (m.Refs <= 0 || m.Mark == null
                        || books.DomainOf(m.Mark.Item) != "furn") continue;

                    // The size id is taken from the mark's look and matched case-insensitively
                    // among the item's sizes. With no match, the definition is passed over.
                    string sizeId = LandscapeSuite.Core.Types.SizeBlocks.SizeIdOf(m.Mark.Look);
                    var size = books.Of(m.Mark.Item).FirstOrDefault(s =>
                        string.Equals(s.Id, sizeId, StringComparison.OrdinalIgnoreCase));
                    if (size == null) continue;

                    string why;
                    var geom = FurnitureShapes.MadeFor(size, out why);
                    // Geometry must already have been made for the size; this does not create it.
                    if (geom == null) continue; // make it first

                    var look = PresFurniture.Plan(geom.Geom, geom.Parts,
                        level, MaterialOf(size), OnShadeShelf(m.Mark.Item, geom.Parts, catShelf),
                        FurnitureSizes.Mm(size.Thickness), pal);

                    // A look with no fills draws nothing for any reference, not even a shadow.
                    if (look.Fills.Count == 0) continue;
                    var btr = (BlockTableRecord)tr.GetObject(kv.Key, OpenMode.ForRead);
                    int onThis = 0;
                    // Only references inserted directly are listed (directOnly true), and their
                    // validity is not forced.
                    foreach (ObjectId id in btr.GetBlockReferenceIds(true, false))
                    {
                        var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (br == null || br.IsErased) continue;
                        var host = tr.GetObject(br.OwnerId, OpenMode.ForRead)
                            as BlockTableRecord;
                        // A reference nested inside another block definition, or with a normal not
                        // parallel to the Z axis, is counted as Skipped instead of drawn.
                        if (host == null || !host.IsLayout
                            || !br.Normal.IsParallelTo(Vector3d.ZAxis))
                        {
                            rep.Skipped++;
                            continue;
                        }
                        if (DrawPiece(db, tr, host, br, look, hour, made)) { onThis++; rep.Pieces++; if (look.FromParts) rep.FromParts++; }
                    }
                    // Sizes counts definitions that produced at least one piece, not references.
                    if (onThis > 0) rep.Sizes++;
                }
                catch (Exception ex)
                {
                    Fault.Note("PresFurnDraw — a furniture size's look was not drawn", ex);
                }
            }
            return rep;
        }

        private static string MaterialOf(
            LandscapeSuite.Data.BlockSize s)
        {
            // Blank or whitespace-only Materials falls through to Finish, and a null Finish gives
            // an empty string.
            if (!string.IsNullOrWhiteSpace(s.Materials)) return s.Materials;
            return s.Finish ?? "";
        }

        // Whether a piece is a shade — its own category's shelf.
        private static bool OnShadeShelf(string itemId, PartLayout parts,
            Dictionary<string, string> cats)
        {
            try
            {
                // Taken from the shape itself when the pieces say so
                if (parts != null && parts.Cons != null
                    && !string.IsNullOrEmpty(parts.Cons.Shelf))
                {
                    // Any non-empty shelf on the parts decides the result outright, so a shelf
                    // other than "shade" returns false without looking at the category.
                    return string.Equals(parts.Cons.Shelf, "shade",
                        StringComparison.OrdinalIgnoreCase);
                }
                // Otherwise the item's category id is turned into a name through the map built in
                // Redraw. When no name is found, null goes to ForCategory. Any exception answers
                // false.
                var def = Db.BlockJobFirst(itemId);
                string catName = null;
                if (def != null && !string.IsNullOrEmpty(def.CategoryId))
                    cats.TryGetValue(def.CategoryId, out catName);
                var shelf = LandscapeSuite.Core.Parts.PartCatalog.ForCategory(catName);
                return shelf != null && string.Equals(
                    shelf.Id, "shade", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static bool DrawPiece(Database db, Transaction tr,
            BlockTableRecord space, BlockReference br,
            FurnLook look, int hour, HashSet<string> ensured)
        {
            // BlockTransform carries definition coordinates into the host space. Every entity for
            // this piece uses the insertion point's Z as its elevation.
            var xf = br.BlockTransform;
            double z = br.Position.Z;
            // The reference's handle goes into every tag, which ties each drawn entity to its
            // piece.
            string handle = br.Handle.ToString();

            // The space is opened for write once here because Solid and Edge both append to it.
            if (!space.IsWriteEnabled) space.UpgradeOpen();

            // How tall the piece is once the block's own scale is
            // applied to it.
            double ht = Math.Abs(br.ScaleFactors.X);

            var shift = PresFurniture.ShadowShift(look.Height * ht, hour);
            var outer = Carry(look.Outline, xf);
            // A shadow is drawn only when the hour gives a non-zero shift and the carried outline
            // still has at least three points.
            if ((shift.X != 0 || shift.Y != 0) && outer.Count >= 3)
            {
                PresPavingDraw.EnsureLayer(db, tr, ensured,
                    "LS-PRES-FURN-SHADOW", null);
                var full = PresFurniture.ShadowLoop(outer, shift);
                Solid(db, tr, space, full, null, z, "LS-PRES-FURN-SHADOW",
                    handle, "shadow");
            }

            // Fills, each on its own material or canopy layer.
            foreach (var f in look.Fills)
            {
                var o = Carry(f.Pts, xf);
                if (o.Count < 3) continue;
                // Holes left with fewer than three points are dropped, so they never reach the
                // hatch.
                var holes = f.Holes.Select(h => Carry(h, xf))
                    .Where(h => h.Count >= 3).ToList();
                string lyr = f.Canopy
                    ? PresFurniture.CanopyLayer(f.Mat)
                    : PresFurniture.FillLayer(f.Mat);
                PresPavingDraw.EnsureLayer(db, tr, ensured, lyr,
                    PresFurniture.Desc(f.Canopy, f.Hex));
                Solid(db, tr, space, o, holes, z, lyr,
                    handle, f.Canopy ? "canopy" : "fill");
            }

            // The drawing's own lines, the outline and what is
            // under it, drawn over the fills so the make is read.
            PresPavingDraw.EnsureLayer(db, tr, ensured,
                "LS-PRES-FURN-EDGE", null);
            // Edges are drawn for each fill's outer loop and each hole. Edge itself rejects any
            // loop under three points.
            foreach (var f in look.Fills)
            {
                Edge(db, tr, space, Carry(f.Pts, xf), z, handle);
                foreach (var h in f.Holes)
                    Edge(db, tr, space, Carry(h, xf), z, handle);
            }
            return true;
        }

        private static List<ShapePt> Carry(List<ShapePt> pts, Matrix3d xf)
        {
            var o = new List<ShapePt>();
            if (pts == null) return o;
            foreach (var p in pts)
            {
                // Points are lifted at Z 0, transformed, and then flattened back to X and Y. The
                // height on the page comes from Elevation instead.
                var w = new Point3d(p.X, p.Y, 0).TransformBy(xf);
                o.Add(new ShapePt(w.X, w.Y));
            }
            return o;
        }

        private static void Solid(Database db, Transaction tr,
            BlockTableRecord space, List<ShapePt> outer,
            List<List<ShapePt>> holes, double z, string layer,
            string handle, string kind)
        {
            // With fewer than three points, no hatch is created at all.
            if (outer == null || outer.Count < 3) return;
            var h = new Hatch();
            h.SetDatabaseDefaults(db);
            h.Layer = layer;
            h.Normal = Vector3d.ZAxis;
            h.Elevation = z;
            // The hatch is appended to the space and registered with the transaction before its
            // pattern and loops are set.
            space.AppendEntity(h);
            tr.AddNewlyCreatedDBObject(h, true);
            h.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
            h.AppendLoop(Loop(outer, HatchLoopTypes.External));
            if (holes != null)
                foreach (var hole in holes)
                    h.AppendLoop(Loop(hole, HatchLoopTypes.Outermost));
            h.EvaluateHatch(true);
            Tag(db, tr, h, handle, kind);
        }

        private static HatchLoop Loop(List<ShapePt> pts, HatchLoopTypes t)
        {
            var l = new HatchLoop(t);
            foreach (var p in pts)
                l.Polyline.Add(new BulgeVertex(new Point2d(p.X, p.Y), 0));
            // The first vertex is repeated to close the boundary, so a square of four points gives
            // five vertices. The callers guarantee at least three points.
            l.Polyline.Add(new BulgeVertex(new Point2d(pts[0].X,
                pts[0].Y), 0));
            return l;
        }

        private static void Edge(Database db, Transaction tr,
            BlockTableRecord space, List<ShapePt> pts, double z,
            string handle)
        {
            if (pts == null || pts.Count < 3) return;
            // The polyline is closed through its Closed flag instead of a repeated vertex. Every
            // segment is straight, with zero width.
            var pl = new Polyline(pts.Count);
            pl.SetDatabaseDefaults(db);
            for (int i = 0; i < pts.Count; i++)
                pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y),
                    0, 0, 0);
            pl.Closed = true;
            pl.Elevation = z;
            pl.Layer = "LS-PRES-FURN-EDGE";
            space.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
            Tag(db, tr, pl, handle, "edge");
        }

        private static void Tag(Database db, Transaction tr, Entity e,
            string handle, string kind)
        {
            // EraseAll checks only that xdata under App is present, not these words. The words
            // record the owning reference, the entity kind and a fixed version marker.
            SetOut.SetOutStore.SetWords(db, tr, e, App, new[]
            {
                "P:" + handle, "K:" + kind, "V:fn1",
            }, "a furniture piece's look");
        }

        public static int EraseAll(Database db, Transaction tr)
        {
            int n = 0;
            var bt = (BlockTable)tr.GetObject(db.BlockTableId,
                OpenMode.ForRead);
            // Only layout spaces are searched, so block definitions, including the furniture's
            // own, are left untouched.
            foreach (ObjectId btrId in bt)
            {
                BlockTableRecord space;
                try
                {
                    space = (BlockTableRecord)tr.GetObject(btrId,
                        OpenMode.ForRead);
                }
                catch { continue; }
                if (!space.IsLayout) continue;
                foreach (ObjectId id in space)
                {
                    if (id.IsErased) continue;
                    string cls;
                    try { cls = id.ObjectClass.DxfName; }
                    catch { continue; }
                    // The DXF class name is read before opening, which cheaply skips everything
                    // but hatches and lightweight polylines.
                    if (cls != "HATCH" && cls != "LWPOLYLINE") continue;
                    var obj = tr.GetObject(id, OpenMode.ForRead);
                    try
                    {
                        // The result buffer is disposed at once. An entity without xdata under App
                        // is kept.
                        using (var x = obj.GetXDataForApplication(App))
                        {
                            if (x == null) continue;
                        }
                    }
                    catch { continue; }
                    try
                    {
                        // An erase can fail, for example on a locked layer; the failure is noted
                        // and the scan goes on. n counts only successful erases.
                        obj.UpgradeOpen();
                        obj.Erase();
                        n++;
                    }
                    catch (Exception ex)
                    {
                        Fault.Note("PresFurnDraw.EraseAll — unlock the " +
                            "LS-PRES-FURN layers", ex);
                    }
                }
            }
            return n;
        }

        public static List<KeyValuePair<string, string>> Layers(
            Database db, Transaction tr)
        {
            // Unreadable layer records are skipped silently. The result holds the name and
            // description of each layer IsOurs accepts.
            var o = new List<KeyValuePair<string, string>>();
            var lt = (LayerTable)tr.GetObject(db.LayerTableId,
                OpenMode.ForRead);
            foreach (ObjectId id in lt)
            {
                try
                {
                    var l = (LayerTableRecord)tr.GetObject(id,
                        OpenMode.ForRead);
                    if (PresFurniture.IsOurs(l.Name))
                        o.Add(new KeyValuePair<string, string>(l.Name,
                            l.Description ?? ""));
                }
                catch { }
            }
            return o;
        }
    }

    // What a ground redraw did, for the user — the areas and the
    // bed plants it drew.
    public sealed class PresGroundReport
    {
        public int Areas;
        public int Plants;
        /// <summary>
        /// Erased plays no part in Line.
        /// </summary>
        public int Erased;
        public string Line()
        {
            // Areas 1 with Plants 0 gives "1 area". Areas 3 with Plants 12 gives "3 areas · 12 bed
            // plants".
            return Areas + " area" + (Areas == 1 ? "" : "s")
                + (Plants > 0 ? " · " + Plants + " bed plants" : "");
        }
    }
}
