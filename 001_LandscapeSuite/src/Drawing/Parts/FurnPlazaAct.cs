using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Parts;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.Types;
using static LandscapeSuite.Drawing.Types.SizePieces;

namespace LandscapeSuite.Drawing.Parts
{
    /// <summary>
    /// The plaza act layer: read the furniture pieces (each stood up at its size, its parts laid
    /// out, its seat read) and the trees of the drawing for the plaza checks (PlazaChecks: the mix
    /// of seats, furniture too close to a trunk, parts outside their range), and move the pieces
    /// a trunk row offers to move. The checks are Core's; this class only reads and writes the
    /// database.
    /// </summary>
    internal static class FurnPlazaAct
    {
        /// <summary>The read: every furniture piece placed in a layout, and every tree.</summary>
        internal sealed class Reading
        {
            public List<PlazaPiece> Pieces = new List<PlazaPiece>();
            public List<PlazaTree> Trees = new List<PlazaTree>();
        }

        internal static Reading Read(Database db, Transaction tr)
        {
            var r = new Reading();
            SizeBook book = new SizeBook();
            Dictionary<string, string> shelfOf = ShelvesOf();
            var shelfOfItem = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Func<string, string> shelf = itemId =>
            {
                string s;
                if (shelfOfItem.TryGetValue(itemId ?? "", out s)) return s;
                s = "";
                try
                {
                    BlockDef def = Db.BlockJobFirst(itemId);
                    string n;
                    if (def != null && !string.IsNullOrEmpty(def.CategoryId) && shelfOf.TryGetValue(def.CategoryId, out n)) s = n ?? "";
                }
                catch { }
                shelfOfItem[itemId ?? ""] = s;
                return s;
            };
            // Each size's shape, parts and seat are read once.
            var bySize = new Dictionary<string, PlazaPiece>(StringComparer.OrdinalIgnoreCase);
            foreach (PlacedPiece p in SizePieces.All(db, tr, book))
            {
                try
                {
                    var br = tr.GetObject(p.Id, OpenMode.ForRead) as BlockReference;
                    if (br == null || br.IsErased) continue;
                    string dom = book.DomainOf(p.ItemId);
                    if (dom == Domain.Soft)
                    {
                        string sh = shelf(p.ItemId).ToLowerInvariant();
                        // A tree or a palm stands on a trunk.
                        if (sh.Contains("tree") || sh.Contains("palm"))
                            r.Trees.Add(new PlazaTree { Handle = p.Handle, At = new LayPt(br.Position.X, br.Position.Y), Name = p.ItemName });
                        continue;
                    }
                    if (dom != Domain.Furn || p.Size == null) continue;
                    PlazaPiece sized;
                    if (!bySize.TryGetValue(p.ItemId + "|" + p.Size.Id, out sized))
                        bySize[p.ItemId + "|" + p.Size.Id] = sized = SizeOf(p.Size);
                    double rot = br.Rotation;
                    var piece = new PlazaPiece
                    {
                        Handle = p.Handle, ItemId = p.ItemId, ItemName = p.ItemName,
                        SizeId = p.Size.Id ?? "", SizeWords = sized.SizeWords,
                        Shelf = shelf(p.ItemId), Tags = p.Tags ?? new List<string>(),
                        Outline = WorldOutline(sized.Outline, br),
                        Axis = new LayPt(Math.Cos(rot), Math.Sin(rot)),
                        Lay = sized.Lay, Seat = sized.Seat, SeatNoParts = sized.SeatNoParts, SeatHeightMm = sized.SeatHeightMm,
                        Fix = FixOf(p),
                    };
                    r.Pieces.Add(piece);
                }
                catch (Exception ex) { Fault.Note("FurnPlazaAct — a piece was not read for the plaza checks", ex); }
            }
            return r;
        }

        /// <summary>The outline a size's shape stands on, in the block's own units (centred on zero,
        /// as the made block draws it).</summary>
        internal static List<LayPt> LocalOutline(ShapeSpec spec)
        {
            var o = new List<LayPt>();
            if (spec == null) return o;
            ShapeGeom g = FurnitureShapes.Geometry(spec);
            if (g == null || g.Empty) return o;
            foreach (ShapePt p in g.Outline.Pts) o.Add(new LayPt(p.X, p.Y));
            return o;
        }

        /// <summary>A local outline laid where the reference stands: its position, turn and scale.</summary>
        internal static List<LayPt> WorldOutline(List<LayPt> local, BlockReference br)
        {
            var o = new List<LayPt>();
            if (local == null || br == null) return o;
            Matrix3d xf = br.BlockTransform;
            foreach (LayPt p in local)
            {
                Point3d w = new Point3d(p.X, p.Y, 0).TransformBy(xf);
                o.Add(new LayPt(w.X, w.Y));
            }
            return o;
        }

        /// <summary>The trunk row's moves (handle=x;y|…, in drawing units) made, as one undo.</summary>
        internal static int Move(Document doc, string arg)
        {
            if (doc == null) return 0;
            Dictionary<string, LayPt> moves = PlazaChecks.ParseMoves(arg);
            if (moves.Count == 0) { SizePieces.Say(doc, "No piece has a move that clears its trunk."); return 0; }
            int n = 0;
            CommandBridge.RunInDocument((d, tr) =>
            {
                foreach (var kv in moves)
                {
                    foreach (ObjectId id in SizeFollow.ByHandles(d.Database, new[] { kv.Key }))
                    {
                        var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (br == null || br.IsErased) continue;
                        try
                        {
                            br.UpgradeOpen();
                            br.TransformBy(Matrix3d.Displacement(new Vector3d(kv.Value.X, kv.Value.Y, 0)));
                            n++;
                        }
                        catch (Exception ex) { Fault.Note("FurnPlazaAct.Move — a piece was not moved (its layer may be locked)", ex); }
                    }
                }
            });
            SizePieces.Say(doc, n == 0 ? "No piece was moved off its trunk."
                : n + (n == 1 ? " piece moved" : " pieces moved") + " along itself, clear of the trunk — Ctrl+Z puts " + (n == 1 ? "it" : "them") + " back.");
            return n;
        }

        /// <summary>A size's reading, shared by its pieces: outline (local), words, parts and seat.</summary>
        private static PlazaPiece SizeOf(BlockSize s)
        {
            var x = new PlazaPiece { SizeId = s.Id ?? "" };
            try
            {
                x.SizeWords = FurnitureSizes.Title(s) ?? "";
                ShapeSpec spec = FurnitureShapes.ReadSpec(s);
                x.Outline = LocalOutline(spec);
                double h = FurnitureSizes.Mm(s.Thickness), sh = FurnitureSizes.Mm(s.SeatHeight);
                x.SeatHeightMm = sh;
                Construction c = string.IsNullOrEmpty(s.Construction) ? null : Construction.Parse(s.Construction);
                if (c != null && !c.IsEmpty)
                {
                    if (spec != null) x.Lay = PartRoles.Layout(c, spec, h, sh);
                    x.Seat = SeatCount.Of(c, spec, h, sh);
                }
                // A seat with no parts yet is only counted.
                x.SeatNoParts = x.Seat == null && FurnitureShapes.SeatsOf(s) > 0;
            }
            catch (Exception ex) { Fault.Note("FurnPlazaAct — a size's shape and parts were not read", ex); }
            return x;
        }

        /// <summary>The piece's ground fixing: its FX: choice in the fixing slot, else the slot's
        /// own kind; null when the size has no fixing slot.</summary>
        private static FixWay? FixOf(PlacedPiece p)
        {
            try
            {
                if (p.Size == null || string.IsNullOrEmpty(p.Size.Construction)) return null;
                Construction c = Construction.Parse(p.Size.Construction);
                if (c == null || c.IsEmpty) return null;
                PartSlot slot = Footings.FixSlotOf(c);
                if (slot == null) return null;
                string own = SizeStamp.TagOf(p.Tags, "FX:");
                PartKind k = string.IsNullOrEmpty(own) ? c.KindOf(slot.Id)
                    : slot.Kinds.FirstOrDefault(x => string.Equals(x.Id, own, StringComparison.OrdinalIgnoreCase));
                return k == null ? (FixWay?)null : Footings.WayOf(k);
            }
            catch { return null; }
        }

        /// <summary>Each category's name by its id.</summary>
        private static Dictionary<string, string> ShelvesOf()
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (Category c in Db.GetCategoriesFlat())
                    if (c != null && !string.IsNullOrEmpty(c.Id)) d[c.Id] = c.Name ?? "";
            }
            catch (Exception ex) { Fault.Note("FurnPlazaAct — the shelves were not read", ex); }
            return d;
        }
    }
}
