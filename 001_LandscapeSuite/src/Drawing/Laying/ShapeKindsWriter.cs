using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Placing = LandscapeSuite.Core.Placing;
using Borders = LandscapeSuite.Core.Borders;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Laying;
using ShapeKind = LandscapeSuite.Core.Laying.ShapeKind;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Drawing.Laying
{
    /// <summary>
    /// Writes the two shape kinds that go beyond a plain fill into the drawing.
    /// A motif is one block reference per shape. It is found again by the handle
    /// that its outline rows carry, and its block's map counts its pieces as stones.
    /// A bed is plants or a hatch per shape, kept as one <see cref="FillRecord"/>
    /// per shape.
    /// </summary>
    internal static class ShapeKindsWriter
    {
        /// <summary>The dictionary a block's motif map hangs on (above).</summary>
        public const string MotifKey = "LS_MOTIF";

        /// <summary>
        /// Whether an entity is a closed outline that can count as a motif piece:
        /// a closed polyline (or one whose ends meet), a circle, or a full ellipse.
        /// </summary>
        internal static bool IsPiece(Entity e)
        {
            if (e is Polyline pl)
            {
                int n = pl.NumberOfVertices;
                // A polyline counts as closed either by its flag or when its last vertex lies
                // within 1e-9 of its first; it needs more than two vertices for the second test.
                bool closed = pl.Closed || (n > 2 && pl.GetPoint2dAt(0).GetDistanceTo(pl.GetPoint2dAt(n - 1)) < 1e-9);
                if (!closed) return false;
                // When the ends only meet, the repeated last vertex is not its own corner. Four
                // vertices with the first and last coinciding make three corners.
                int corners = !pl.Closed && n > 2 ? n - 1 : n;
                bool arcs = false;
                for (int i = 0; i < n; i++)
                    if (Math.Abs(pl.GetBulgeAt(i)) > 1e-12) { arcs = true; break; }
                // Two corners enclose an area only when a bulge bows a side out, as in a lens or a
                // round-ended slot. Three straight corners are the least a polygon needs.
                return corners >= 3 || (corners >= 2 && arcs);
            }
            if (e is Circle) return true;
            var el = e as Ellipse;
            // Only a full sweep of 2π counts. An elliptical arc is open, so it is not a piece.
            return el != null && Math.Abs(Math.Abs(el.EndParam - el.StartParam) - 2 * Math.PI) < 1e-9;
        }

        /// <summary>A piece's outline as world points, arcs sampled finely enough for mm work.</summary>
        static List<Point3d> Sample(Entity e, double mmPerUnit)
        {
            // A non-positive scale falls back to 1, so the sample tolerance below stays finite.
            double k = mmPerUnit > 0 ? mmPerUnit : 1;
            var pts = new List<Point3d>();
            if (e is Polyline pl)
            {
                var v = new List<LayPt>();
                var bulges = new List<double>();
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    var p = pl.GetPoint2dAt(i);
                    v.Add(new LayPt(p.X, p.Y));
                    bulges.Add(pl.GetBulgeAt(i));
                }
                // A closing vertex that repeats the first is dropped, along with its bulge, so the
                // sampled ring does not carry a zero-length edge.
                if (!pl.Closed && v.Count > 2 && (v[0] - v[v.Count - 1]).Length < 1e-9)
                {
                    v.RemoveAt(v.Count - 1); bulges.RemoveAt(bulges.Count - 1);
                }
                // Polyline vertices are in the polyline's own plane (OCS). They are lifted by its
                // elevation and mapped to world, so a tilted outline still comes out right.
                var toWorld = Matrix3d.PlaneToWorld(pl.Normal);
                // The tolerance is 0.5 mm expressed in drawing units. With metres (k = 1000) that
                // is 0.0005 units.
                foreach (var p in LayShapes.SampleBulges(v, bulges, 0.5 / k))
                    pts.Add(new Point3d(p.X, p.Y, pl.Elevation).TransformBy(toWorld));
                return pts;
            }
            if (e is Circle c)
            {
                var toWorld = Matrix3d.PlaneToWorld(c.Normal);
                var ax = Vector3d.XAxis.TransformBy(toWorld);
                var ay = Vector3d.YAxis.TransformBy(toWorld);
                // The circle is sampled at mm scale around the origin, then divided back by k and
                // laid on the circle's own plane axes about its centre.
                foreach (var p in LayShapes.Circle(new LayPt(0, 0), c.Radius * k))
                    pts.Add(c.Center + ax * (p.X / k) + ay * (p.Y / k));
                return pts;
            }
            if (e is Ellipse el)
            {
                // There is roughly one sample per 25 mm of major radius, kept between 48 and 720.
                // A 2 m radius in mm gives 80 samples.
                int n = Math.Max(48, Math.Min(720, (int)Math.Ceiling(el.MajorRadius * k / 25)));
                for (int i = 0; i < n; i++)
                    pts.Add(el.GetPointAtParameter(el.StartParam + (el.EndParam - el.StartParam) * i / n));
            }
            return pts;
        }

        /// <summary>
        /// A block's pieces, each on its own layer, taken through <paramref name="toWcs"/>
        /// and then <paramref name="toMm"/>; nested block references are only counted.
        /// </summary>
        internal static List<MotifPiece> Pieces(Transaction tr, BlockTableRecord btr, Matrix3d toWcs,
            Func<Point3d, LayPt> toMm, double mmPerUnit, out int nested)
        {
            nested = 0;
            var pieces = new List<MotifPiece>();
            foreach (ObjectId id in btr)
            {
                Entity e;
                // Entities that cannot be opened are skipped rather than failing the whole block.
                try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; }
                catch { continue; }
                if (e == null) continue;
                // Nested block references are counted but never taken apart, so their pieces do
                // not reach the stone count.
                if (e is BlockReference) nested++;
                else if (IsPiece(e))
                {
                    var pts = Sample(e, mmPerUnit);
                    // An outline that yields fewer than three points has no area and is dropped.
                    if (pts.Count >= 3) pieces.Add(new MotifPiece(e.Layer, pts.Select(p => toMm(p.TransformBy(toWcs)))));
                }
            }
            return pieces;
        }

        /// <summary>The units a drawing is drawn in: its own short unit name first, else INSUNITS.</summary>
        internal static UnitsValue ReadIn(Database db)
        {
            try
            {
                var u = Core.ThumbnailService.UnitShortOf(db);
                // The short unit name is used only when it is known and not flagged with a leading
                // '!'. Otherwise INSUNITS decides.
                if (!string.IsNullOrEmpty(u) && u != "unitless" && !u.StartsWith("!"))
                    return BlockHarvester.UnitsFromShort(u);
            }
            catch { }
            try { return db.Insunits; }
            catch { return UnitsValue.Undefined; }
        }

        /// <summary>The factor from one unit to another; 1 when either is unknown.</summary>
        internal static double UnitFactor(UnitsValue from, UnitsValue to)
        {
            // An unknown unit on either side gives a factor of 1, so nothing is scaled by a guess.
            if (from == UnitsValue.Undefined || to == UnitsValue.Undefined) return 1;
            try
            {
                double f = UnitsConverter.GetConversionFactor(from, to);
                // A non-positive factor from the converter is also treated as 1.
                return f > 0 ? f : 1;
            }
            catch { return 1; }
        }

        /// <summary>The definition a reference stands for (the dynamic block's own, for a dynamic one).</summary>
        internal static ObjectId DefOf(BlockReference br)
        {
            // A dynamic block's reference points at an anonymous definition. The map lives on the
            // dynamic block's own definition.
            return br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
        }

        /// <summary>
        /// A block's OWN map, if it has one; an empty map otherwise.
        /// </summary>
        internal static MotifMap MapOf(Transaction tr, BlockTableRecord btr)
        {
            try
            {
                var t = ReadText(tr, btr);
                // The same key also carries the outline stamp, which has an "|R:" part. Only text
                // starting with "V:" and lacking "|R:" is a block's map.
                return (t != null && t.StartsWith("V:", StringComparison.Ordinal) && t.IndexOf("|R:", StringComparison.Ordinal) < 0)
                    ? MotifMap.Parse(t) : new MotifMap();
            }
            catch (Exception ex) { Fault.Note("ShapeKindsWriter — a motif's stones were not read off its block", ex); return new MotifMap(); }
        }

        static void WriteMap(Transaction tr, BlockTableRecord btr, MotifMap m)
        {
            // An empty map writes nothing, so it never wipes a stored one.
            if (m == null || m.Count == 0) return;
            // The new layers are merged over what the block already holds. Layers the incoming map
            // does not name keep their stones.
            var have = MapOf(tr, btr);
            foreach (var l in m.Layers) have.Set(l, m.With(l), m.Name(l));
            WriteText(tr, btr, have.ToText());
        }

        /// <summary>
        /// Whether a placed block reference carries the LS_SHAPE xdata.
        /// </summary>
        internal static bool IsMotifRef(BlockReference br)
        {
            // Any failure to read the xdata counts as no xdata.
            try { using (var xd = br == null ? null : br.GetXDataForApplication("LS_SHAPE")) return xd != null; }
            catch { return false; }
        }

        /// <summary>
        /// The stones one placed motif reference answers in the checklist: its
        /// block's pieces counted by its own definition's map.
        /// null when the reference carries no shape xdata, or the read fails -- the
        /// caller falls back to what the reference's own row says.
        /// </summary>
        internal static string MotifStonesOf(BlockReference br, Transaction tr)
        {
            if (br == null || tr == null || !IsMotifRef(br)) return null;
            try
            {
                // The pieces come from the reference's own (possibly anonymous) definition, while
                // the map comes from the dynamic block's definition.
                var btr = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                if (btr == null) return null;
                var own = br.IsDynamicBlock
                    ? tr.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead) as BlockTableRecord : btr;
                int nested;
                // The count runs in block coordinates with no scaling, since only pieces are
                // counted, not their sizes.
                var ss = LayMotif.Stones(Pieces(tr, btr, Matrix3d.Identity, p => new LayPt(p.X, p.Y), 1, out nested),
                    MapOf(tr, own ?? btr));
                var txt = LayMotif.StonesText(ss);
                // An empty count returns null, so the caller uses the row's own value.
                return txt.Length > 0 ? txt : null;
            }
            catch (Exception ex) { Fault.Note("ShapeKindsWriter — a motif's stones were not counted", ex); return null; }
        }

        /// <summary>
        /// Reads a shape's motif or bed off the drawing onto a
        /// <see cref="LayShapeValues"/>. <paramref name="normal"/> is the outline's
        /// own plane, <paramref name="mmPerU"/> what one drawing unit is in mm.
        /// </summary>
        internal static void ReadInto(Transaction tr, Database db, LayShapeValues s, ShapeRecord rec,
            Vector3d normal, double mmPerU)
        {
            if (s == null || rec == null) return;
            try
            {
                if (rec.Fill == "motif")
                {
                    s.Kind = ShapeKind.Motif;
                    s.Fill = ShapeFill.LeftEmpty;
                    string h = null; bool his = false;
                    // The first outline row that carries a handle wins. Later rows are not read.
                    foreach (var id in s.Lines)
                    {
                        var line = Obj(tr, db, id);
                        if (line == null) continue;
                        var t = ReadText(tr, line);
                        if (string.IsNullOrEmpty(t)) continue;
                        foreach (var part in t.Split('|'))
                        {
                            if (part.StartsWith("R:", StringComparison.Ordinal)) h = LayMotif.Unesc(part.Substring(2));
                            else if (part.StartsWith("H:", StringComparison.Ordinal)) his = part.Substring(2) == "1";
                        }
                        // Stop at the first row that names a reference. The H flag seen with it
                        // stays.
                        if (h != null) break;
                    }
                    var m = new MotifRun { His = his, Ref = h ?? "", Block = s.Name ?? "" };
                    // The map is read off the definition this reference points at,
                    // whether the block is the user's own or not.
                    var brm = (h != null ? Obj(tr, db, h) : null) as BlockReference;
                    if (brm != null)
                    {
                        var bd = (BlockTableRecord)tr.GetObject(brm.BlockTableRecord, OpenMode.ForRead);
                        var def = (BlockTableRecord)tr.GetObject(DefOf(brm), OpenMode.ForRead);
                        m.Block = def.Name;
                        // The piece sampling scale is the block's X scale times mm per unit. A
                        // reference at scale 2 in a metre drawing samples as if 2000 mm per unit.
                        double mm = mmPerU > 0 ? mmPerU : 1, f = BlockMm(brm, mm);
                        var w2p = Frame(normal);
                        int nested;
                        // Each piece goes block to world through the insert transform, then into
                        // the outline's plane, then to mm.
                        m.Pieces = Pieces(tr, bd, brm.BlockTransform, p =>
                        {
                            var w = p.TransformBy(w2p); return new LayPt(w.X * mm, w.Y * mm);
                        }, f, out nested);
                        m.Layers = MotifRun.LayersOf(m.Pieces);
                        m.Map = MapOf(tr, def);
                    }
                    s.Motif = m;
                }
                else if (rec.Fill == "planting")
                {
                    // A stored hatch handle means the bed is drawn as an area. Otherwise a bed
                    // record means plants, and neither means nothing is drawn yet.
                    s.PlantDraws = !string.IsNullOrEmpty(rec.FillHatch) ? "area"
                        : BedOf(tr, db, s.Id) != null ? "plants" : "";
                }
                else if (rec.Fill == "rings" && rec.Middle == "planting")
                {
                    // In rings, the plant record is checked first. The area answer relies on a
                    // plant being picked.
                    s.PlantDraws = BedOf(tr, db, s.Id) != null ? "plants" : (!string.IsNullOrEmpty(rec.With) ? "area" : "");
                }
            }
            catch (Exception ex) { Fault.Note("ShapeKindsWriter — a motif or a bed was not read back; the shape reads as a plain one", ex); }
        }

        static double BlockMm(BlockReference br, double mmPerU)
        {
            double f = 1; try { f = Math.Abs(br.ScaleFactors.X); } catch { }
            return (f > 0 ? f : 1) * (mmPerU > 0 ? mmPerU : 1);
        }

        /// <summary>
        /// The outline's own world into this drawing's z=0 map; the identity
        /// when the normal is the usual one.
        /// </summary>
        static Matrix3d Frame(Vector3d normal)
        {
            // For the usual +Z normal the frame is the identity. For -Z it is not, because the
            // plane flips.
            if (normal.IsParallelTo(Vector3d.ZAxis) && normal.Z > 0) return Matrix3d.Identity;
            try { return Matrix3d.WorldToPlane(normal); } catch { return Matrix3d.Identity; }
        }

        /// <summary>
        /// A placed block: the reference the motif already points at, or a new
        /// one at its stored "at" spot (the block taken from this drawing or from
        /// its file). "V:1|R:&lt;handle&gt;|H:1/0" is stamped on every one of
        /// this shape's outline rows afterwards, so a re-run finds this same
        /// reference again rather than placing a second copy.
        /// </summary>
        internal static string Motif(Transaction tr, Database db, Hatch owner, LayShapeValues sv, ShapeRecord rec,
            IList<ObjectId> lines)
        {
            var m = sv.Motif;
            if (m == null) return "a motif with no block: a hole for now";
            var id = ShapeWriter.IdOf(db, m.Ref);
            string how = null;
            // A handle that no longer resolves means the reference must be placed again.
            if (id.IsNull)
            {
                // A user's own block is never recreated. Only the hole remains.
                if (m.His)
                    return (m.Block ?? "the motif") + ": your block is no longer in the drawing — its hole is cut, nothing counted";
                // The stored spot needs x, y and z.
                if (m.At == null || m.At.Length < 3)
                    return (m.Block ?? "the motif") + ": nowhere to place it — its hole is cut, nothing counted";
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                ObjectId defId;
                BlockTableRecord bd;
                if (bt.Has(m.Block))
                {
                    defId = bt[m.Block]; how = "the drawing's own " + m.Block;
                }
                else
                {
                    if (string.IsNullOrEmpty(m.File) || !System.IO.File.Exists(m.File))
                        return (m.Block ?? "the motif") + ": its drawing file is gone — its hole is cut, nothing placed";
                    // The source file is read with its own database, closed for input, then its
                    // block definition is copied in under the motif's name.
                    using (var src = new Database(false, true))
                    {
                        SafeRead.Read(src, m.File, FileOpenMode.OpenForReadAndAllShare, true, "");
                        src.CloseInput(true);
                        defId = db.Insert(m.Block, src, true);
                    }
                    how = "from " + System.IO.Path.GetFileName(m.File);
                }
                // The new reference goes into the same space as the owning hatch.
                bd = (BlockTableRecord)tr.GetObject(owner.OwnerId, OpenMode.ForWrite);
                var br = new BlockReference(new Point3d(m.At[0], m.At[1], m.At[2]), defId)
                {
                    Rotation = m.Turn, ScaleFactors = new Scale3d(m.Factor > 0 ? m.Factor : 1)
                };
                br.SetDatabaseDefaults(db);
                // A layer that cannot be set leaves the database default in place.
                try { br.Layer = owner.Layer; } catch { }
                bd.AppendEntity(br);
                tr.AddNewlyCreatedDBObject(br, true);
                id = br.ObjectId;
            }
            var reference = (BlockReference)tr.GetObject(id, OpenMode.ForWrite);
            // Existing and new references alike are tagged with the shape's id, so later runs can
            // find and count them.
            ShapeWriter.Tag(tr, db, reference, rec.Id, null);
            // The operator's map, written back to its block's own definition
            // after any placement, so every re-run starts from it.
            try
            {
                var bdef = (BlockTableRecord)tr.GetObject(DefOf(reference), OpenMode.ForWrite);
                WriteMap(tr, bdef, m.Map);
            }
            catch (Exception ex) { Fault.Note("ShapeKindsWriter — a motif's stones were not kept on its block", ex); }
            // Every outline row gets the same stamp, so ReadInto can find the reference from any
            // of them.
            string stamp = "V:1|R:" + LayMotif.Esc(reference.Handle.ToString()) + "|H:" + (m.His ? "1" : "0");
            foreach (var id2 in lines) WriteText(tr, tr.GetObject(id2, OpenMode.ForWrite), stamp);
            var ss = LayMotif.Stones(m.Pieces, m.Map);
            var later = m.Unmapped;
            return (m.Block ?? "the motif") + (m.His ? " (your block)" : " placed") + (how != null ? ", " + how : "") + ": "
                + LayMotif.PieceCount(ss).ToString(Inv) + " pieces — " + LayMotif.StonesWords(ss)
                + (later.Count > 0 ? " · " + later.Count.ToString(Inv) + (later.Count == 1 ? " layer has" : " layers have") + " no stone yet: listed by its layer's name" : "")
                + " · one row, its stones under it";
        }

        /// <summary>
        /// A planted shape: its plants, or for a plant drawn as an area one
        /// associative hatch over <paramref name="lines"/>, whose handle is
        /// kept on the record.
        /// </summary>
        internal static string Plant(Transaction tr, Database db, Hatch owner, LayShapeValues sv, ShapeRecord rec,
            ShapeCut sc, IList<ObjectId> lines, double mmPerU)
        {
            Hatch h;
            string detail = PlantOn(tr, db, owner, sv, rec, sc.Outline, sc.AreaMm2, null, lines, mmPerU, out h);
            if (h != null) rec.FillHatch = h.ObjectId.Handle.ToString();
            return detail;
        }

        /// <summary>
        /// The shared pipeline for <see cref="Plant"/> and rings' middle: resolve
        /// the plant type, place one count over one area, write
        /// a <see cref="FillRecord"/> ("from"="shape", "shape"=rec.Id).
        /// <paramref name="loopsMm"/> are the area's loops, mm; the frame
        /// follows the biggest outer one.
        /// <paramref name="hatchLoops"/> when non-null replaces the associative
        /// loops over lines: one polyline loop per entry, External for the first,
        /// Default for the rest.
        /// </summary>
        internal static string PlantOn(Transaction tr, Database db, Hatch owner, LayShapeValues sv, ShapeRecord rec,
            IEnumerable<List<LayPt>> loopsMm, double areaMm2,
            IList<KeyValuePair<List<LayPt>, List<double>>> hatchLoops,
            IList<ObjectId> lines, double mmPerU, out Hatch bed)
        {
            bed = null;
            rec.With = sv.With ?? "";
            rec.WithName = sv.WithName ?? "";
            if (string.IsNullOrEmpty(sv.With)) return "no plant picked: a hole for now";
            string key, size;
            ShapeWriter.SplitWith(sv.With, out key, out size);
            var type = new Placing.PlacingType { ItemId = key, Size = size ?? "", Domain = "soft", Name = sv.WithName };
            try { if (BedConvert.Resolve != null) type = BedConvert.Resolve(type) ?? type; } catch (Exception ex) { Fault.Note("ShapeKindsWriter — the shape's plant was not read", ex); }
            string name = type.Name ?? sv.WithName ?? "the plant";
            // The area goes from mm² to m². For example, 2,500,000 mm² is 2.50 m².
            double f = areaMm2 / 1e6;
            if (type.IsHatch)
            {
                var bh = BedHatch(tr, db, owner, type, key, size, lines, hatchLoops);
                if (bh == null) return name + " has no hatch to draw its bed with: a hole for now (give it one on its card)";
                ShapeWriter.Tag(tr, db, bh, rec.Id, null);
                bed = bh;
                return name + " planted: a bed of " + f.ToString("0.00", Inv) + " m², drawn as an area (its card's Draw As)";
            }
            if (type.SymDef == null && !type.Generic) return name + " has nothing to draw its plants with: a hole for now (pick its symbol on its card)";
            // g is metres per drawing unit. In mm (k = 1) it is 0.001, so a spacing of 0.3 m is
            // 300 units.
            double k = mmPerU > 0 ? mmPerU : 1, g = k / 1000.0;
            // The loops come in as mm and are turned into drawing units. Nesting then sorts them
            // into outers and islands.
            var area = BedConvert.ByNesting(new List<List<LayPt>>(
                (loopsMm ?? Enumerable.Empty<List<LayPt>>())
                .Where(l => l != null && l.Count >= 3)            // a degenerate loop has no area to hold
                .Select(l => new List<LayPt>(l.Select(p => p * (1.0 / k))))));
            if (area.Outers.Count == 0) return name + ": the shape has no inside to plant";
            // A positive touching-crown pitch takes over from the per-m² density.
            double pitch = BedConvert.TouchingCrown(key);
            double pm2 = type.DensityPerM2 > 0 ? type.DensityPerM2 : sv.PlantPerM2;
            // Without a pitch or a density there is no count to plant.
            if (!(pitch > 0) && !(pm2 > 0)) return "no plants per m² on " + name + "'s card: the bed's count is not known, a hole for now (pick the plant again: With asks once)";
            var doc = DocOf(db);
            string unit = null; try { unit = Core.ThumbnailService.UnitShortOf(db); } catch { }
            if (string.IsNullOrEmpty(unit)) unit = UnitOf(k);
            // The placer needs an open document. The unit is resolved before this check and goes
            // unused if it returns.
            if (doc == null) return name + ": the drawing is not open — a hole for now";
            var prep = BlockPlacer.Prepare(doc, type, unit);
            if (prep == null) return name + "'s symbol could not be brought into the drawing: a hole for now";
            // The frame follows the largest outer loop by absolute area, whatever its winding.
            var outer = area.Outers.OrderByDescending(l => Math.Abs(Placing.FillEngine.SignedArea(l))).First();
            double turn = 0;
            // The frame starts from the current UCS's X direction, so the rows line up with what
            // the user sees.
            try { var x = Vector3d.XAxis.TransformBy(doc.Editor.CurrentUserCoordinateSystem); turn = Math.Atan2(x.Y, x.X); } catch { }
            var frame = Placing.FillEngine.LongEdge(outer, turn);
            // When the long-edge frame is unclear, the UCS angle over the whole area is used
            // instead.
            if (!frame.Clear) frame = Placing.FillEngine.Ucs(turn, area);
            bool overEdge = false; int count; List<LayPt> spot;
            if (pitch > 0)
            {
                spot = Placing.FillTouch.Bed(area, pitch / g, frame, out overEdge); count = spot.Count;
            }
            else
            {
                count = Placing.DrawAs.BedCount(f, pm2);
                spot = count > 0 ? Placing.FillSpread.Spread(area, count, PlantDensity.SpacingMetresFor(pm2) / g, frame)
                                 : new List<LayPt>();
            }
            // An empty spot list ends here, before any record is written, so no empty bed is
            // stored.
            if (spot.Count == 0) return name + ": the bed holds no plant at its density — a hole for now";
            var fill = new FillRecord();
            var done = BlockPlacer.InsertKeep(tr, db, prep, spot.Select(BlockPlacer.P3).ToList(), fill.Plants, 0);
            fill["kind"] = "bed"; fill["type"] = type.Key; fill["from"] = "shape"; fill["shape"] = rec.Id;
            if (overEdge) fill["over_edge"] = "1";
            // Touching beds store a density of 0, since their count comes from the pitch.
            fill["count"] = done.ToString(Inv); fill["density"] = FillRecord.Num(pitch > 0 ? 0 : pm2); fill["area_m2"] = FillRecord.Num(f);
            fill.Outers.AddRange(area.Outers); fill.Islands.AddRange(area.Islands);
            fill.Write(db, tr);
            return name + " planted: " + done.ToString(Inv) + " plants over " + f.ToString("0.00", Inv) + " m²" + (pitch > 0 ? " (Touching: crowns just meeting)" : " (" + PlantDensity.Fmt(pm2) + " /m²)") + (spot.Count < count ? " — only " + spot.Count.ToString() + " of " + count.ToString() + " fit its outline" : "")
                   + (overEdge ? " — narrower than a crown: drawn anyway, Health lists it" : "");
        }

        /// <summary>
        /// A plant drawn as an area: one hatch in the plant's look, on its layer,
        /// associative over <paramref name="lines"/> when given, else one polyline
        /// loop per entry of <paramref name="loops"/> (External first, Default
        /// after), carrying the plant's identity xdata.
        /// </summary>
        static Hatch BedHatch(Transaction tr, Database db, Hatch owner, Placing.PlacingType t, string itemId, string size, IList<ObjectId> lines,
            IList<KeyValuePair<List<LayPt>, List<double>>> loops = null)
        {
            var bd = (BlockTableRecord)tr.GetObject(owner.OwnerId, OpenMode.ForWrite);
            // The hatch is added to the database before its look and loops are set.
            var h = new Hatch(); h.SetDatabaseDefaults(db); bd.AppendEntity(h); tr.AddNewlyCreatedDBObject(h, true);
            h.Normal = owner.Normal; h.Elevation = owner.Elevation;
            string layer = !string.IsNullOrEmpty(t.Layer) ? t.Layer : owner.Layer;
            try { if (!string.IsNullOrEmpty(t.Layer)) LayerState.Ensure(db, tr, t.Layer, 0); h.Layer = layer; } catch { }
            // A plant with no hatch look leaves no hatch behind. The new one is erased.
            if (!BedConvert.PlantLook(tr, db, h, itemId, size)) { h.Erase(); return null; }
            using (HatchLook.Site(h))
            {
                if (lines != null)
                {
                    // Associative, so the hatch follows the outline through
                    // boundary edits.
                    h.Associative = true;
                    foreach (var id in lines)
                    {
                        // Each boundary is opened for write so the associative link can be made on
                        // it.
                        tr.GetObject(id, OpenMode.ForWrite);                       // open it for write where we draw it
                        h.AppendLoop(HatchLoopTypes.Outermost, new ObjectIdCollection(new[] { id }));
                    }
                }
                else
                {
                    // Plain polyline loops, never associative.
                    h.Associative = false;
                    for (int li = 0; loops != null && li < loops.Count; li++)
                    {
                        var d = loops[li].Key; var bulges = loops[li].Value;
                        if (d == null || d.Count < 2) continue;
                        var pc = new Point2dCollection(); var bl = new Autodesk.AutoCAD.Geometry.DoubleCollection();
                        for (int i = 0; i < d.Count; i++) { pc.Add(new Point2d(d[i].X, d[i].Y)); bl.Add(bulges != null && i < bulges.Count ? bulges[i] : 0.0); }
                        // The first point is repeated with a zero bulge to close the loop.
                        pc.Add(new Point2d(d[0].X, d[0].Y)); bl.Add(0.0);
                        // Only the first loop is External. The loops are assumed to be given outer
                        // first.
                        h.AppendLoop(li == 0 ? HatchLoopTypes.External : HatchLoopTypes.Default, pc, bl);
                    }
                }
                try { h.EvaluateHatch(true); } catch (Exception ex) { Fault.Note("ShapeKindsWriter — a planted shape's hatch did not evaluate", ex); }
            }
            HatchPlacer.EnsureRegApp(db, tr);
            h.XData = HatchPlacer.IdentityXData(itemId, t.Name, size, null, null, null, -1, null, null, null);
            return h;
        }

        /// <summary>
        /// Erases what a shape's record says once belonged to it: its bed's
        /// plants and their record, and, when the shape is being removed, its
        /// motif's block reference. A block that is the user's own is kept; only
        /// its shape xdata is cleared.
        /// </summary>
        internal static void Out(Transaction tr, Database db, LayShapeValues sh)
        {
            if (sh == null) return;
            try
            {
                var bed = BedOf(tr, db, sh.Id);
                if (bed != null)
                {
                    // The handles of erased plants are gathered so their tags can be dropped in
                    // one call.
                    var erased = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var id in bed.Plants)
                    {
                        if (id.IsNull || id.IsErased) continue;
                        // Erased objects are opened too, but only live entities are erased.
                        if (tr.GetObject(id, OpenMode.ForWrite, true) is Entity e && !e.IsErased)
                        {
                            erased.Add(e.Handle.ToString()); e.Erase();
                        }
                    }
                    if (erased.Count > 0) BedConvert.TagsGo(db, tr, erased);
                    FillRecord.Remove(db, tr, bed.Name);
                }
                // The motif's reference is touched only when the shape itself is being removed. A
                // plain rewrite keeps it.
                if (LayingMotifs.IsMotif(sh) && sh.Removing)
                {
                    var br = Obj(tr, db, sh.Motif.Ref) as BlockReference;
                    if (br != null)
                    {
                        br.UpgradeOpen();
                        if (sh.Motif.His)
                            br.XData = new ResultBuffer(new TypedValue(1001, "LS_SHAPE"));
                        else br.Erase();
                    }
                }
            }
            catch (Exception ex) { Fault.Note("ShapeKindsWriter — a motif's block or a bed's plants were not taken out", ex); }
        }

        static FillRecord BedOf(Transaction tr, Database db, string shapeId)
        {
            if (string.IsNullOrEmpty(shapeId)) return null;
            // A shape has at most one bed record that is looked for. The first match is the one
            // used.
            return FillRecord.All(db, tr).FirstOrDefault(r => r["from"] == "shape" && r["shape"] == shapeId);
        }

        static DBObject Obj(Transaction tr, Database db, string handle)
        {
            var id = ShapeWriter.IdOf(db, handle); if (id.IsNull) return null;
            try { return tr.GetObject(id, OpenMode.ForRead); } catch { return null; }
        }

        /// <summary>The open drawing this database belongs to -- BlockPlacer needs a document.</summary>
        static Autodesk.AutoCAD.ApplicationServices.Document DocOf(Database db)
        {
            try
            {
                foreach (Autodesk.AutoCAD.ApplicationServices.Document d in AcApp.DocumentManager)
                    if (SameDrawing.Is(d.Database, db)) return d;
            }
            catch { }
            return null;
        }

        static string UnitOf(double mmPerU)
        {
            // Only exact m, cm, in and ft scales are named. Anything else is reported as mm.
            if (Math.Abs(mmPerU - 1000) < 1e-6) return "m";
            if (Math.Abs(mmPerU - 10) < 1e-6) return "cm";
            if (Math.Abs(mmPerU - 25.4) < 1e-6) return "in";
            if (Math.Abs(mmPerU - 304.8) < 1e-6) return "ft";
            return "mm";
        }

        static string ReadText(Transaction tr, DBObject o)
        {
            if (o == null || o.ExtensionDictionary.IsNull) return null;
            var d = tr.GetObject(o.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
            if (d == null || !d.Contains(MotifKey)) return null;
            var xr = tr.GetObject(d.GetAt(MotifKey), OpenMode.ForRead) as Xrecord;
            if (xr == null || xr.Data == null) return null;
            var sb = new StringBuilder();
            // The text is stored in chunks, so every text value is joined back in order.
            foreach (TypedValue tv in xr.Data) if (tv.TypeCode == (int)DxfCode.Text) sb.Append(tv.Value as string);
            return sb.ToString();
        }

        static void WriteText(Transaction tr, DBObject o, string text)
        {
            if (!o.IsWriteEnabled) o.UpgradeOpen();
            if (o.ExtensionDictionary.IsNull) o.CreateExtensionDictionary();
            var d = (DBDictionary)tr.GetObject(o.ExtensionDictionary, OpenMode.ForWrite);
            Xrecord xr;
            if (d.Contains(MotifKey)) xr = (Xrecord)tr.GetObject(d.GetAt(MotifKey), OpenMode.ForWrite);
            else { xr = new Xrecord(); d.SetAt(MotifKey, xr); tr.AddNewlyCreatedDBObject(xr, true); }
            // The text is split into chunks of at most 1000 characters, each stored as its own
            // text value.
            xr.Data = new ResultBuffer(Borders.BorderRecord.Chunks(text, 1000).Select(ch => new TypedValue((int)DxfCode.Text, ch)).ToArray());
        }

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
