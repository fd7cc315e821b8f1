/*
 * Redraws the presentation ground in Model space. It first erases every entity carrying the
 * LS_PRES_GR XData. For each scene area it then either fills or outlines a bed on the tone layer
 * or scatters lawn marks on a staggered grid. When the record's small-planting style is "circles",
 * it also drops a circle at each ground-cover instance that stands inside a drawn bed. Scene loops
 * are in mm and are scaled by k into drawing units. Every new entity passes through Add and Tag,
 * which write the signature that SigOf later reads back for Any, SignatureDiffers and EraseOurs.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Presentation;

namespace LandscapeSuite.Drawing.Presentation
{
    /// <summary>
    /// The ground under the planting: each bed poured on the tone layer, each lawn given the hand's
    /// texture (dots or tufts), and the small planting standing in the beds marked with its
    /// species' token. Everything drawn carries LS_PRES_GR with the hand's ground signature, so a
    /// Look can tell a ground drawn by another hand.
    /// </summary>
    public static class PresGround
    {
        /// <summary>
        /// Tag writes this application name and SigOf reads it, so both must keep the same value
        /// for earlier ground to be found again.
        /// </summary>
        public const string App = "LS_PRES_GR";

        /// <summary>The lawn texture's pitch, in mm.</summary>
        public const double LawnPitchMm = 400;
        /// <summary>At most this many texture marks in one redraw.</summary>
        public const int MarksMax = 20000;

        /// <summary>Whether any ground is drawn in Model.</summary>
        public static bool Any(Transaction tr, Database db)
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
                if (!id.IsErased && SigOf(tr.GetObject(id, OpenMode.ForRead)) != null) return true;
            return false;
        }

        /// <summary>Whether the ground drawn was drawn by another hand than <paramref name="record"/>.</summary>
        public static bool SignatureDiffers(Transaction tr, Database db, PresRecord record)
        {
            string now = Signature(record);
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                if (id.IsErased) continue;
                string s = SigOf(tr.GetObject(id, OpenMode.ForRead));
                // Signature always starts with "gr1|", so a piece with no signature word ("")
                // always counts as drawn by another hand.
                if (s != null && s != now) return true;
            }
            return false;
        }

        /// <summary>Every piece of the ground in the space given (open for write); the number erased.</summary>
        public static int EraseOurs(Transaction tr, BlockTableRecord space)
        {
            int n = 0;
            var ids = new List<ObjectId>();
            // The ids are gathered before any is erased, so the space is not modified while it is
            // being enumerated.
            foreach (ObjectId id in space) if (!id.IsErased) ids.Add(id);
            foreach (ObjectId id in ids)
            {
                DBObject o = tr.GetObject(id, OpenMode.ForRead);
                if (SigOf(o) == null) continue;
                // A piece that cannot be opened for write is left in place and is not counted.
                try { o.UpgradeOpen(); o.Erase(); n++; }
                catch (Exception ex) { Fault.Note("PresGround.EraseOurs — unlock the LS-PRES layers", ex); }
            }
            return n;
        }

        /// <summary>The ground drawn again for the scene in <paramref name="record"/>'s hand.</summary>
        public static PresGroundReport Redraw(Database db, Transaction tr, PresScene scene, PresRecord record, PresPalette palette)
        {
            var rep = new PresGroundReport();
            record = record ?? PresRecord.ShippedByKey("pencil");
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            // Erasing happens before the null-scene check, so a null scene still clears the old
            // ground.
            rep.Erased = EraseOurs(tr, ms);
            if (scene == null) return rep;
            string sig = Signature(record);
            // For example, MetresPerUnit 0.001 (a drawing in mm) gives k = 1, and MetresPerUnit 1
            // gives k = 0.001. A zero or negative value is clamped, giving k = 1e9.
            double k = 1.0 / Math.Max(1e-9, scene.MetresPerUnit * 1000.0);   // drawing units per mm
            LayerState.Ensure(db, tr, PresLayers.Tone, 0);
            // One mark budget is shared by all lawns: each call gets MarksMax minus the marks
            // already made, so once 20000 is reached, later lawns get no marks.
            int marks = 0;
            var beds = new List<PresScene.Area>();
            foreach (PresScene.Area a in scene.Areas)
            {
                if (a == null || a.LoopsMm == null || a.LoopsMm.Count == 0) continue;
                try
                {
                    if (a.Lawn) marks += Lawn(db, tr, ms, a, record, sig, k, MarksMax - marks);
                    else
                    {
                        Tone(db, tr, ms, a, record, sig, k);
                        // A bed is kept for the planting pass even when its tone is "none" and
                        // nothing was drawn for it.
                        beds.Add(a);
                    }
                    // Only areas drawn without an exception are counted.
                    rep.Areas++;
                }
                catch (Exception ex) { Fault.Note("PresGround — " + (a.ItemName ?? "an area") + "'s ground was not drawn", ex); }
            }
            // The small planting in the beds: each one's token, on its species' own layer.
            if (record.Small == "circles" && beds.Count > 0)
                foreach (PresSceneSpecies g in scene.Species)
                {
                    // Only species with a code and the form "gc" get tokens.
                    if (g == null || g.Species == null || string.IsNullOrEmpty(g.Species.Code) || g.Species.Form != "gc") continue;
                    string layer = PresLayers.GcDisc(g.Species.Code);
                    bool made = false;
                    // The radius is half the supply size in drawing units, at least 0.05 m. For
                    // example, SupplyM 0.3 with k = 1 gives 0.3 × 1000 × 1 / 2 = 150.
                    double r = Math.Max(0.05, g.Species.SupplyM) * 1000.0 * k / 2;
                    foreach (PresInstance ins in g.Instances)
                    {
                        var br = tr.GetObject(ins.Id, OpenMode.ForRead) as BlockReference;
                        if (br == null || br.IsErased) continue;
                        // Dividing by k takes the block position back to mm, matching the beds'
                        // loops.
                        var at = new LayPt(br.Position.X / k, br.Position.Y / k);
                        if (!beds.Exists(b => Holds(b.LoopsMm, at))) continue;
                        // The species layer is made only once, and only if at least one of its
                        // plants stands in a bed.
                        if (!made) { LayerState.Ensure(db, tr, layer, 0); made = true; }
                        var c = new Circle(br.Position, Vector3d.ZAxis, r);
                        c.SetDatabaseDefaults(db);
                        c.Layer = layer;
                        Add(db, tr, ms, c, sig, "plant");
                        rep.Plants++;
                    }
                }
            return rep;
        }

        /// <summary>The hand's ground signature: what the ground is drawn from.</summary>
        public static string Signature(PresRecord r)
        {
            if (r == null) return "gr1|";
            // For example, Key "pencil", BedTone "stroke", LawnTex "dots" and Small "circles" give
            // "gr1|pencil|stroke|dots|circles". A change in any of the four parts changes the
            // signature.
            return "gr1|" + (r.Key ?? "") + "|" + (r.BedTone ?? "") + "|" + (r.LawnTex ?? "") + "|" + (r.Small ?? "");
        }

        // ---------------------------------------------------------------- drawing

        private static void Tone(Database db, Transaction tr, BlockTableRecord ms, PresScene.Area a, PresRecord r, string sig, double k)
        {
            // "none" draws nothing, "stroke" outlines each loop, and any other value gives a solid
            // fill.
            if (r.BedTone == "none") return;
            if (r.BedTone == "stroke")
            {
                foreach (IList<LayPt> loop in a.LoopsMm) Outline(db, tr, ms, loop, a.Elevation, k, PresLayers.Tone, sig);
                return;
            }
            var h = new Hatch();
            h.SetDatabaseDefaults(db);
            h.Layer = PresLayers.Tone;
            h.Elevation = a.Elevation;
            ms.AppendEntity(h);
            tr.AddNewlyCreatedDBObject(h, true);
            h.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
            for (int i = 0; i < a.LoopsMm.Count; i++)
            {
                IList<LayPt> mm = a.LoopsMm[i];
                if (mm.Count < 3) continue;
                // The first loop in the list is External and every later one is Outermost. This
                // holds even when loop 0 was skipped for having under three points.
                var l = new HatchLoop(i == 0 ? HatchLoopTypes.External : HatchLoopTypes.Outermost);
                foreach (LayPt p in mm) l.Polyline.Add(new BulgeVertex(new Point2d(p.X * k, p.Y * k), 0));
                // The first vertex is repeated to close the hatch loop.
                l.Polyline.Add(new BulgeVertex(new Point2d(mm[0].X * k, mm[0].Y * k), 0));
                h.AppendLoop(l);
            }
            h.EvaluateHatch(true);
            Tag(db, tr, h, sig, "bed");
        }

        /// <summary>The lawn's texture on a staggered grid inside the lawn; the number of marks made.</summary>
        private static int Lawn(Database db, Transaction tr, BlockTableRecord ms, PresScene.Area a, PresRecord r, string sig, double k, int room)
        {
            // When the budget is spent or the texture is neither "dots" nor "tufts", nothing is
            // drawn and no layer is made.
            if (room <= 0 || (r.LawnTex != "dots" && r.LawnTex != "tufts")) return 0;
            string layer = r.LawnTex == "dots" ? PresLayers.LawnDot : PresLayers.LawnTuft;
            LayerState.Ensure(db, tr, layer, 0);
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            // The grid is bounded by the outer loop (index 0) only. Holes are excluded later by
            // Holds.
            foreach (LayPt p in a.LoopsMm[0]) { x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); }
            int n = 0, row = 0;
            // With a 400 mm pitch, tuft is 72 mm.
            double s = LawnPitchMm, tuft = LawnPitchMm * 0.18;
            // Rows are 0.866 × 400 ≈ 346.4 mm apart, and odd rows shift by half a pitch to form a
            // triangular grid. For an x-range 0 to 2000, row 0 places marks at 200, 600, 1000,
            // 1400 and 1800. Row 1 places them at 600, 1000, 1400 and 1800, since x must stay
            // below 2000.
            for (double y = y0 + s / 2; y < y1 && n < room; y += s * 0.866, row++)
                for (double x = x0 + s / 2 + (row % 2 == 1 ? s / 2 : 0); x < x1 && n < room; x += s)
                {
                    var at = new LayPt(x, y);
                    // Holds tests all loops, so points inside holes get no mark.
                    if (!Holds(a.LoopsMm, at)) continue;
                    Entity e;
                    // A dot's radius is a quarter of the tuft size, 18 mm.
                    if (r.LawnTex == "dots")
                        e = new Circle(new Point3d(x * k, y * k, a.Elevation), Vector3d.ZAxis, tuft * 0.25 * k);
                    else
                    {
                        // A tuft: two short strokes out of one point.
                        var pl = new Polyline(3);
                        // The tuft is a V: both arms rise 72 mm above the point and spread 36 mm
                        // to each side.
                        pl.AddVertexAt(0, new Point2d((x - tuft / 2) * k, (y + tuft) * k), 0, 0, 0);
                        pl.AddVertexAt(1, new Point2d(x * k, y * k), 0, 0, 0);
                        pl.AddVertexAt(2, new Point2d((x + tuft / 2) * k, (y + tuft) * k), 0, 0, 0);
                        pl.Elevation = a.Elevation;
                        e = pl;
                    }
                    e.SetDatabaseDefaults(db);
                    e.Layer = layer;
                    Add(db, tr, ms, e, sig, "lawn");
                    n++;
                }
            return n;
        }

        private static void Outline(Database db, Transaction tr, BlockTableRecord ms, IList<LayPt> mm, double z, double k, string layer, string sig)
        {
            if (mm == null || mm.Count < 3) return;
            var pl = new Polyline(mm.Count);
            pl.SetDatabaseDefaults(db);
            for (int i = 0; i < mm.Count; i++) pl.AddVertexAt(i, new Point2d(mm[i].X * k, mm[i].Y * k), 0, 0, 0);
            // Closed is set, so unlike a hatch loop the first vertex is not repeated.
            pl.Closed = true;
            pl.Elevation = z;
            pl.Layer = layer;
            Add(db, tr, ms, pl, sig, "bed");
        }

        private static void Add(Database db, Transaction tr, BlockTableRecord ms, Entity e, string sig, string kind)
        {
            ms.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
            Tag(db, tr, e, sig, kind);
        }

        private static void Tag(Database db, Transaction tr, Entity e, string sig, string kind)
        {
            // SigOf reads back the "S:" word written here.
            SetOut.SetOutStore.SetWords(db, tr, e, App, new[] { "S:" + sig, "K:" + kind }, "the ground's look");
        }

        /// <summary>The ground signature an entity carries, or null when it is not the ground's.</summary>
        private static string SigOf(DBObject o)
        {
            try
            {
                using (ResultBuffer rb = o.GetXDataForApplication(App))
                {
                    // No XData means the entity is not ground. XData without an "S:" word returns
                    // "", which is still ground.
                    if (rb == null) return null;
                    foreach (TypedValue tv in rb)
                    {
                        string s = tv.Value as string;
                        if (s != null && s.StartsWith("S:", StringComparison.Ordinal)) return s.Substring(2);
                    }
                    return "";
                }
            }
            catch { return null; }
        }

        /// <summary>Inside the outer loop and in none of the holes (even-odd over all loops).</summary>
        private static bool Holds(List<IList<LayPt>> loops, LayPt p)
        {
            // This is even-odd ray casting: each edge that crosses the horizontal line through p,
            // to the right of p, toggles the result. A hole's edges toggle it back, so a point in
            // a hole is outside. The crossing test guarantees that the two Y values differ, so the
            // division never divides by zero.
            bool inside = false;
            foreach (IList<LayPt> l in loops)
                for (int i = 0, j = l.Count - 1; i < l.Count; j = i++)
                    if ((l[i].Y > p.Y) != (l[j].Y > p.Y)
                        && p.X < (l[j].X - l[i].X) * (p.Y - l[i].Y) / (l[j].Y - l[i].Y) + l[i].X)
                        inside = !inside;
            return inside;
        }
    }
}
