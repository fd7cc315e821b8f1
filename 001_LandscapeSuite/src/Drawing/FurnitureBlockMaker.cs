using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Parts;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// One outline shape as a block: one polyline per loop (a
    /// loop's bulges kept), the joints and seat, a small cross at the
    /// origin and, where given, the parts' plan. No attributes. Pure DB
    /// work: the transaction belongs to the caller.
    /// </summary>
    internal static class FurnitureBlockMaker
    {
        internal const string BelowLinetype = "HIDDEN";

        /// <summary>
        /// The block's id, making it (in millimetre drawing units) if
        /// its name is new; null where blank/absent.
        /// </summary>
        internal static ObjectId Make(Database db, Transaction tr, string name,
            ShapeGeom g, string comments, PartLayout parts = null,
            PartLevel level = PartLevel.Medium)
        {
            // A null or empty shape or a blank name makes nothing and returns a null id.
            if (g == null || g.Empty || string.IsNullOrEmpty(name))
            {
                return ObjectId.Null;
            }
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (bt.Has(name))
            {
                // An existing block of that name is returned as is, without being redrawn from the
                // given shape.
                return bt[name];
            }
            bt.UpgradeOpen();
            var btr = new BlockTableRecord
            {
                Name = name,
                Origin = Point3d.Origin,
                Units = UnitsValue.Millimeters,
                BlockScaling = BlockScaling.Uniform,
                Comments = comments ?? "Landscape Suite: made from its size's numbers (SF12)"
            };
            ObjectId id = bt.Add(btr);
            tr.AddNewlyCreatedDBObject(btr, true);
            Draw(db, tr, btr, g, parts, level);
            return id;
        }

        /// <summary>
        /// Erase a definition's entities and rebuild them from the given
        /// shape ("Edit outline..."). Units/BlockScaling are re-set too.
        /// </summary>
        internal static void Redraw(Database db, Transaction tr,
            BlockTableRecord btr, ShapeGeom g, PartLayout parts = null,
            PartLevel level = PartLevel.Medium)
        {
            if (btr == null || g == null || g.Empty)
            {
                return;
            }
            // Erase what's there — an imported drawing's block body may
            // carry more than one polyline per loop.
            foreach (ObjectId id in btr)
            {
                // Opened with erased objects allowed so an already-erased entity can be skipped
                // rather than failing the open.
                var e = tr.GetObject(id, OpenMode.ForWrite, true) as Entity;
                if (e != null && !e.IsErased)
                {
                    e.Erase();
                }
            }
            try
            {
                // Failures here are swallowed so the rebuild still happens when the definition
                // refuses the setting.
                btr.Units = UnitsValue.Millimeters;
            }
            catch
            {
            }
            try
            {
                btr.BlockScaling = BlockScaling.Uniform;
            }
            catch
            {
            }
            Draw(db, tr, btr, g, parts, level);
        }

        /// <summary>
        /// One shape's entities into a definition: the outer loop,
        /// holes, kids, joints and seat, and the origin cross.
        /// </summary>
        internal static void Draw(Database db, Transaction tr,
            BlockTableRecord btr, ShapeGeom g, PartLayout parts = null,
            PartLevel level = PartLevel.Medium)
        {
            // The smaller side sets the sizes below: a 600 x 400 shape gives seat width 20 and
            // cross arm 24.
            double small = Math.Min(g.W, g.H);
            Add(btr, tr, db, Poly(g.Outline, 0));
            foreach (ShapeLoop l in g.Holes)
            {
                Add(btr, tr, db, Poly(l, 0));
            }
            foreach (ShapeLoop l in g.Kids)
            {
                Add(btr, tr, db, Poly(l, 0));
            }
            if (level != PartLevel.Lowest)
            {
                foreach (ShapePt[] j in g.Joints)
                {
                    Add(btr, tr, db, new Line(new Point3d(j[0].X, j[0].Y, 0), new Point3d(j[1].X, j[1].Y, 0)));
                }
                // Seat polylines get a width of 5% of the smaller side, held between 15 and 50.
                double lw = Clamp(small * 0.05, 15, 50);
                foreach (ShapeLoop l in g.Seat)
                {
                    Add(btr, tr, db, Poly(l, lw));
                }
            }
            // A small cross at the insertion point.
            double sp = Clamp(small * 0.06, 15, 60);
            Add(btr, tr, db, new Line(new Point3d(-sp, 0, 0), new Point3d(sp, 0, 0)));
            Add(btr, tr, db, new Line(new Point3d(0, -sp, 0), new Point3d(0, sp, 0)));
            // The parts' plan, where a layout is given; the lowest level
            // draws none.
            if (parts != null && level != PartLevel.Lowest)
            {
                DrawParts(db, tr, btr, parts, level);
            }
        }

        /// <summary>
        /// The parts' flat plan into the block definition, each stroke
        /// on its own sublayer (L-FURN-PART where it names none).
        /// </summary>
        private static void DrawParts(Database db, Transaction tr,
            BlockTableRecord btr, PartLayout parts, PartLevel level)
        {
            List<PartStroke> strokes;
            try
            {
                strokes = PartViews.Draw(parts, PartView.Plan, level);
            }
            catch (System.Exception ex)
            {
                // A parts failure is noted and the outline already added stays in the block.
                Fault.Note("FurnitureBlockMaker — the size's parts were not drawn (its outline stands)", ex);
                return;
            }
            double upm = 1;
            try
            {
                upm = ThumbnailService.MmPerUnitOf(db);
            }
            catch
            {
                upm = 1;   // optional polish: linetype scales 1:1, the part still lands
            }
            // Also catches zero, negative and NaN, which would otherwise become the linetype
            // scale.
            if (!(upm > 0))
            {
                upm = 1;
            }
            // Layers are looked up once per name per call, case-insensitively, matching how the
            // layer table compares names.
            var made = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
            ObjectId hidden = ObjectId.Null;
            bool hiddenTried = false;
            foreach (PartStroke s in strokes)
            {
                if (!InBlock(s))
                {
                    continue;
                }
                var pl = new Polyline(s.Pts.Count);
                for (int i = 0; i < s.Pts.Count; i++)
                {
                    // An open stroke's last vertex carries no bulge.
                    double b = (!s.Closed && i == s.Pts.Count - 1) ? 0 : s.Pts[i].B;
                    pl.AddVertexAt(i, new Point2d(s.Pts[i].X, s.Pts[i].Y), b, 0, 0);
                }
                // A closed flag on a two-point stroke is not honoured; it stays an open polyline.
                pl.Closed = s.Closed && s.Pts.Count >= 3;
                pl.SetDatabaseDefaults(db);
                // A stroke with its own layer name lands on that layer,
                // made on demand; a blank one lands on L-FURN-PART.
                string sub = SublayerOf(s);
                ObjectId lid;
                if (!made.TryGetValue(sub, out lid))
                {
                    lid = EnsureLayer(db, tr, sub);
                    made[sub] = lid;
                }
                // When the layer could not be made, the stroke falls back to layer 0.
                pl.LayerId = lid.IsNull ? db.LayerZero : lid;
                // Colour, linetype and lineweight ByBlock so each insert's own properties show
                // through.
                pl.ColorIndex = 0;
                pl.LineWeight = LineWeight.ByBlock;
                pl.Linetype = "ByBlock";
                if (s.Dashed)
                {
                    // The linetype lookup runs once per call even when it fails, so a missing
                    // HIDDEN is not retried for every dashed stroke.
                    if (!hiddenTried)
                    {
                        // "HIDDEN" draws the below-surface pieces broken.
                        hidden = LayerState.EnsureLinetype(db, tr, BelowLinetype);
                        hiddenTried = true;
                    }
                    if (!hidden.IsNull)
                    {
                        pl.LinetypeId = hidden;
                        // Scaled by millimetres per drawing unit so the dashes keep their length
                        // in the drawing's units.
                        pl.LinetypeScale = upm;
                    }
                }
                btr.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
            }
        }

        /// <summary>
        /// Strokes that become block-body geometry: at least two points,
        /// not an outline, not screen-only, and not in the "kids" slot.
        /// </summary>
        internal static bool InBlock(PartStroke s)
        {
            if (s == null || s.Pts == null || s.Pts.Count < 2)
            {
                return false;
            }
            if (s.Outline || s.ScreenOnly)
            {
                return false;
            }
            // Strokes in the "kids" slot are left out; the shape's kids are drawn from the outline
            // shape itself.
            if (string.Equals(s.Slot, "kids", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The layer a part's stroke lands on: its own layer, or
        /// L-FURN-PART when it has none or names L-FURN.
        /// </summary>
        internal static string SublayerOf(PartStroke s)
        {
            string l = s == null ? null : s.Layer;
            if (string.IsNullOrWhiteSpace(l) ||
                string.Equals(l, "L-FURN", StringComparison.OrdinalIgnoreCase))
            {
                return "L-FURN-PART";
            }
            // A named layer is trimmed, so " X " and "X" share one layer.
            return l.Trim();
        }

        private static ObjectId EnsureLayer(Database db, Transaction tr, string name)
        {
            try
            {
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                if (lt.Has(name))
                {
                    return lt[name];
                }
                lt.UpgradeOpen();
                var layer = new LayerTableRecord { Name = name };
                ObjectId id = lt.Add(layer);
                tr.AddNewlyCreatedDBObject(layer, true);
                return id;
            }
            catch (System.Exception ex)
            {
                // Failure is noted and a null id returned; the caller then puts the stroke on
                // layer 0.
                Fault.Note("FurnitureBlockMaker — the sublayer " + name + " was not made (its part is on layer 0)", ex);
                return ObjectId.Null;
            }
        }

        private static double Clamp(double v, double lo, double hi)
        {
            return Math.Max(lo, Math.Min(hi, v));
        }

        private static Polyline Poly(ShapeLoop l, double width)
        {
            var p = new Polyline(l.Pts.Count);
            for (int i = 0; i < l.Pts.Count; i++)
            {
                // An open loop's last vertex carries no bulge.
                double b = (!l.Closed && i == l.Pts.Count - 1) ? 0 : l.Pts[i].B;
                p.AddVertexAt(i, new Point2d(l.Pts[i].X, l.Pts[i].Y), b, width, width);
            }
            p.Closed = l.Closed;
            return p;
        }

        private static void Add(BlockTableRecord btr, Transaction tr, Database db, Entity e)
        {
            e.SetDatabaseDefaults(db);
            // Shape entities go on layer 0 with ByBlock properties so the block takes the layer
            // and look of each insert.
            e.LayerId = db.LayerZero;
            e.ColorIndex = 0;
            e.Linetype = "ByBlock";
            e.LineWeight = LineWeight.ByBlock;
            btr.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
        }
    }
}
