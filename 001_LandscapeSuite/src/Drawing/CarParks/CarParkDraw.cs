/*
 * Draws a car park layout into an AutoCAD database and reads it back. Layout geometry arrives in
 * millimetres and is divided by mmPerU into drawing units. Paved rings and line pieces become
 * plain polylines. Islands, bays and zones become references to blocks authored in millimetres;
 * each block is named by its shape and look, and its comment records the look so a changed one can
 * be rebuilt in place. Every entity carries CarParkIdentity XData, which Read and ReadOne use to
 * recover typed pieces. All calls run inside the caller's open transaction, and Draw and Dress
 * first ensure the layers, the XData application and the standard blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Drawing.CarParks
{
    public static class CarParkDraw
    {
        /// <summary>
        /// Entities are drawn on these names, but EnsureLayers creates layers from the literals in
        /// Layers below, so a renamed constant needs its matching Layers row renamed too.
        /// </summary>
        public const string Bay = "L-PARK-BAY";
        public const string Pave = "L-PARK-PAVE";
        public const string Aisle = "L-PARK-AISLE";
        public const string Island = "L-PARK-ISLAND";
        public const string Kerb = "L-PARK-KERB";
        public const string Entry = "L-PARK-ENTRY";
        public const string Sight = "L-PARK-SIGHT";
        public const string Zone = "L-PARK-ZONE";
        public const string FrameLayer = "L-PARK-FRAME";
        public const string Walk = "L-PARK-WALK";
        /// <summary>
        /// Loaded on demand by WalkLinetypeId and applied only to the walkway layer when that layer
        /// is first created.
        /// </summary>
        public const string WalkLinetype = "DASHED";
        public const string ArrowBlock = "SS-PK-Arrow";
        public const string AccessBlock = "SS-PK-Access";
        public const string StopBlock = "SS-PK-Stop";
        /// <summary>
        /// ZoneBlockId puts this prefix before the shape part of each shared paired-zone block
        /// name.
        /// </summary>
        public const string ZonePrefix = "SS-PK-Zone-";

        /// <summary>
        /// Each row holds a layer name, an ACI colour boxed as short and a plottable flag.
        /// EnsureLayers unboxes them with (short) and (bool) casts, so a row written with a plain
        /// int colour would throw an InvalidCastException when it is unboxed.
        /// </summary>
        public static readonly object[][] Layers =
        {
            new object[] { "L-PARK-BAY",    (short)7,   true },   // paint
            new object[] { "L-PARK-PAVE",   (short)8,   true },   // the hard area
            new object[] { "L-PARK-AISLE",  (short)8,   true },
            new object[] { "L-PARK-ISLAND", (short)3,   true },   // kerbed islands
            new object[] { "L-PARK-KERB",   (short)9,   true },   // the island's own kerb line
            new object[] { "L-PARK-ENTRY",  (short)4,   true },   // set-down entry aprons
            new object[] { "L-PARK-SIGHT",  (short)4,   false },  // sight-line markers — a guide, non plotting
            new object[] { "L-PARK-ZONE",   (short)6,   false },  // a guide, non plotting
            new object[] { "L-PARK-FRAME",  (short)30,  false },  // the site boundary — a guide, non plotting
            new object[] { "L-PARK-WALK",   (short)2,   false },  // walkways, dashed
        };

        /// <summary>
        /// The world Z normal handed to LayHatch.OcsUcs and LayHatch.Apply, so hatches are set up
        /// in a plan frame.
        /// </summary>
        private static readonly double[] Up = { 0, 0, 1 };

        /// <summary>
        /// Maps a piece or dressing role to the layer it is drawn on. Several paint roles ("gore",
        /// "midline", "paintstrip" and the bay roles) share the bay layer. Any role not listed,
        /// including "turn" and a null role, falls to the aisle layer.
        /// </summary>
        public static string LayerOf(string role)
        {
            switch (role)
            {
                case "bay": case "acc": case "fam": case "par": case "zone": case "stop": case "word": case "ev": case "arrow": case "symbol":
                    return Bay;
                case "end": case "tree": case "fill": case "offer": case "island": return Island;
                case "kerb": case "kerbstrip": case "divider": return Kerb;
                case "gore": case "midline": case "paintstrip": return Bay;
                case "border": case "surface": return Pave;              // a run's border and its tile
                case "walkway": return Walk;
                case "entry": return Entry;
                default: return Aisle;                                    // the hard area's edges
            }
        }

        /// <summary>
        /// Creates each missing layer from Layers with its colour and plot flag. A layer that
        /// already exists keeps its own colour, plot flag and linetype; the only change made to it
        /// is clearing its lock. The layer table is upgraded to write only when at least one layer
        /// has to be added.
        /// </summary>
        public static void EnsureLayers(Database db, Transaction tr)
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            foreach (object[] l in Layers)
            {
                string nm = (string)l[0];
                LayerTableRecord ltr;
                if (lt.Has(nm))
                {
                    // a locked layer would swallow what is drawn on it: unlock this drawing's own layers
                    try
                    {
                        // An unlock failure is noted, and the loop still skips creation because
                        // the layer already exists.
                        var existing = (LayerTableRecord)tr.GetObject(lt[nm], OpenMode.ForRead);
                        if (existing.IsLocked) { existing.UpgradeOpen(); existing.IsLocked = false; }
                    }
                    catch (System.Exception ex) { Fault.Note("CarParkDraw.EnsureLayers — " + nm + " could not be unlocked", ex); }
                    continue;
                }
                if (!lt.IsWriteEnabled) lt.UpgradeOpen();
                ltr = new LayerTableRecord
                {
                    Name = nm,
                    Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, (short)l[1]),
                    IsPlottable = (bool)l[2],
                };
                // The walkway layer gets the dashed linetype only if it could be found or loaded;
                // otherwise it keeps the database default.
                if (nm == Walk)
                {
                    ObjectId lt2 = CarParkDraw.WalkLinetypeId(db, tr);
                    if (!lt2.IsNull) ltr.LinetypeObjectId = lt2;
                }
                lt.Add(ltr); tr.AddNewlyCreatedDBObject(ltr, true);
            }
        }

        /// The walkway's linetype, loading DASHED from acad's own files the first time.
        public static ObjectId WalkLinetypeId(Database db, Transaction tr)
        {
            LinetypeTable lt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
            if (!lt.Has(WalkLinetype))
            {
                try { db.LoadLineTypeFile(WalkLinetype, "acadiso.lin"); }
                catch { try { db.LoadLineTypeFile(WalkLinetype, "acad.lin"); } catch { } }
            }
            return lt.Has(WalkLinetype) ? lt[WalkLinetype] : ObjectId.Null;
        }

        /// A linetype's mark lengths are in model units and follow the drawing's own units. The
        /// walkway's pattern is scaled to read the same whatever the drawing's units are.
        public static double WalkLinetypeScale(Database db, Transaction tr, double mmPerU)
        {
            try
            {
                ObjectId id = WalkLinetypeId(db, tr);
                if (id.IsNull) return 1;
                double pattern = ((LinetypeTableRecord)tr.GetObject(id, OpenMode.ForRead)).PatternLength;
                // A zero or negative global linetype scale is treated as 1 so the division stays
                // finite.
                double g = db.Ltscale > 0 ? db.Ltscale : 1;   // the drawing's own global linetype scale
                return pattern > 0 && mmPerU > 0 ? (1000.0 / mmPerU) / pattern / g : 1;
            }
            catch { return 1; }
        }

        /// The two standard blocks, drawn once: the direction arrow (drawn along local +X) and the
        /// on-bay symbol.
        public static void EnsureBlocks(Database db, Transaction tr, out ObjectId arrow, out ObjectId access)
        {
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            arrow = bt.Has(ArrowBlock) ? bt[ArrowBlock] : Make(db, tr, bt, ArrowBlock, btr =>
            {
                // The arrow is a closed seven-vertex outline from x -2000 to a tip at x 2000. The
                // shaft is 300 mm wide and the head widens to 900 mm from x 600.
                Add(tr, btr, Pl(new[] { P(-2000, -150), P(600, -150), P(600, -450), P(2000, 0), P(600, 450), P(600, 150), P(-2000, 150) }, true, 1));
            });
            access = bt.Has(AccessBlock) ? bt[AccessBlock] : Make(db, tr, bt, AccessBlock, btr =>
            {
                // The on-bay symbol is a 1500 mm square frame holding two circles and an open
                // polyline, centred on the block origin.
                Add(tr, btr, Pl(new[] { P(-750, -750), P(750, -750), P(750, 750), P(-750, 750) }, true, 1));
                Add(tr, btr, new Circle(new Point3d(-50, -230, 0), Vector3d.ZAxis, 330));
                Add(tr, btr, Pl(new[] { P(-150, 380), P(-150, -60), P(300, -60), P(420, -480) }, false, 1));
                Add(tr, btr, new Circle(new Point3d(-150, 540, 0), Vector3d.ZAxis, 110));           // the head
            });
        }

        // A wheel stop, centred on its own origin, length along local +X.
        public static ObjectId StopBlockId(Database db, Transaction tr)
        {
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (bt.Has(StopBlock)) return bt[StopBlock];
            const double len = 900, hei = 75;
            return Make(db, tr, bt, StopBlock, btr =>
            {
                Add(tr, btr, Pl(new[] { P(-len, -hei), P(len, -hei), P(len, hei), P(-len, hei) }, true, 1));
            });
        }

        /// <summary>
        /// Adds the new block record to the table and the transaction before body runs, so body
        /// appends into a record that is already in the database. Blocks are given millimetre units
        /// and a world-origin base point.
        /// </summary>
        private static ObjectId Make(Database db, Transaction tr, BlockTable bt, string name, Action<BlockTableRecord> body)
        {
            if (!bt.IsWriteEnabled) bt.UpgradeOpen();
            var ntr = new BlockTableRecord { Name = name, Origin = Point3d.Origin, Units = UnitsValue.Millimeters };
            ObjectId id = bt.Add(ntr); tr.AddNewlyCreatedDBObject(ntr, true);
            body(ntr);
            return id;
        }

        /// <summary>
        /// Block contents go on layer 0 with colour 0 (ByBlock), so each piece takes the layer and
        /// colour of the reference that inserts it. Bay line colour relies on this.
        /// </summary>
        private static void Add(Transaction tr, BlockTableRecord btr, Entity e) { e.Layer = "0"; e.ColorIndex = 0; btr.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); }
        private static LayPt P(double x, double y) { return new LayPt(x, y); }

        /// <summary>
        /// Copies points into a polyline with zero bulges and widths, multiplying each coordinate
        /// by k. Block contents use k = 1 (millimetres), and world pieces use k = 1 / mmPerU.
        /// </summary>
        private static Polyline Pl(IList<LayPt> pts, bool closed, double k)
        {
            var pl = new Polyline();
            for (int i = 0; i < pts.Count; i++) pl.AddVertexAt(i, new Point2d(pts[i].X * k, pts[i].Y * k), 0, 0, 0);
            pl.Closed = closed;
            return pl;
        }

        // ---- frame ----
        // The site boundary the layout is fitted to, drawn as a reference polyline on a non-plotting layer.
        public static ObjectId Frame(Database db, Transaction tr, Polyline outline, string carParkId, string jobId)
        {
            return FrameIn(db, tr, outline.OwnerId, outline, carParkId, jobId);
        }

        /// The site boundary, drawn in the given owner.
        public static ObjectId FrameIn(Database db, Transaction tr, ObjectId ownerId, Polyline outline, string carParkId, string jobId)
        {
            // a boundary can carry a duplicated closing vertex: drop it
            var poly = new Polyline();
            int n = outline.NumberOfVertices;
            if (!outline.Closed && n > 2)
            {
                var a = outline.GetPoint2dAt(0);
                var z = outline.GetPoint2dAt(n - 1);
                if (a.GetDistanceTo(z) < 1e-9) n -= 1;     // drop the duplicate
            }
            for (int i = 0; i < n; i++) poly.AddVertexAt(i, outline.GetPoint2dAt(i), outline.GetBulgeAt(i), 0.0, 0.0);
            poly.Normal = outline.Normal;
            poly.Elevation = outline.Elevation;
            poly.Layer = FrameLayer;
            poly.Closed = true;
            // Colour 256 is ByLayer, so the frame shows in its layer's colour 30.
            poly.ColorIndex = 256;                  // ByLayer
            BlockTableRecord owner = (BlockTableRecord)tr.GetObject(ownerId, OpenMode.ForWrite);
            ObjectId id = owner.AppendEntity(poly);
            tr.AddNewlyCreatedDBObject(poly, true);
            // XData is attached after the entity has joined the owner and the transaction, the
            // same order Put uses.
            poly.XData = CarParkIdentity.XData(new CarParkIdentity.Tag { CarParkId = carParkId, Role = "frame", JobId = jobId });
            return id;
        }

        // ---- the drawing pass ----
        // pave → line pieces → islands, bays and zones (blocks) → direction arrows.
        public static List<ObjectId> Draw(Database db, Transaction tr, ObjectId ownerId, CarParkLayout L, double mmPerU, double elevation, string carParkId, string jobId, CarParkProfile profile = null)
        {
            CarParkDress dress = DressFor(db, tr, carParkId, string.IsNullOrEmpty(L.IslandKind) ? "Planting" : L.IslandKind, profile);
            return Draw(db, tr, ownerId, L, mmPerU, elevation, carParkId, jobId, dress);
        }
        // the dress this pass and any refresh must agree on: the given or resolved profile over the
        // types the project holds.
        public static CarParkDress DressFor(Database db, Transaction tr, string carParkId, string islandKind, CarParkProfile profile = null)
        {
            try
            {
                string ik = string.IsNullOrEmpty(islandKind) ? "Planting" : islandKind;
                double crown = 10000;
                CarParkProfile prof = profile;
                // A single guarded block covers both resolving the profile and reading its crown;
                // a throw at either point leaves crown at 10000, and a failed Resolve also leaves
                // prof null.
                try { if (prof == null) prof = CarParkProfile.Resolve(out string w); crown = prof["crown"]; } catch { }
                var dress = CarParkDress.ForJob(ik, CarParkTypeApply.ReadMap(db, tr, carParkId), crown);
                if (prof != null && prof["island_fillet"] >= 0) dress.FilletMm = prof["island_fillet"];
                if (prof != null) dress.Profile = prof;
                return dress;
            }
            catch (System.Exception ex) { Fault.Note("CarParkDraw.DressFor — the project's types were not read; the seeds draw", ex); return new CarParkDress(); }
        }
        /// <summary>
        /// The full pass. It ensures layers, the XData application and standard blocks, then draws
        /// in order: pave rings, line pieces, typed pieces through Dress, and direction arrows.
        /// Each new entity's id is collected and returned.
        /// </summary>
        public static List<ObjectId> Draw(Database db, Transaction tr, ObjectId ownerId, CarParkLayout L, double mmPerU, double elevation, string carParkId, string jobId, CarParkDress dress)
        {
            EnsureLayers(db, tr);
            CarParkIdentity.EnsureApp(db, tr);
            ObjectId arrow, access;
            EnsureBlocks(db, tr, out arrow, out access);
            BlockTableRecord owner = (BlockTableRecord)tr.GetObject(ownerId, OpenMode.ForWrite);
            var ids = new List<ObjectId>();
            // k turns layout millimetres into drawing units; with mmPerU 1000 (a metre drawing),
            // 5000 mm becomes 5.
            double k = 1.0 / mmPerU;

            // ---- 0) the paved area: its outer ring and each hole ring, one drawn piece each ----
            foreach (CarParkShape sh in CarParkPreview.Shapes(L, dress != null ? dress.FilletMm : 1000)
                .Where(x => x.Role == "pave"))
            {
                // The outer ring comes first, so index 0 is tagged "pave" and every later ring
                // "pavehole". Each ring is its own closed polyline, not a hatch.
                var rings = new List<CarParkIslandBlock.Rounded> { sh.Outline };
                rings.AddRange(sh.Holes);
                for (int ri = 0; ri < rings.Count; ri++)
                {
                    var pl = PlR(rings[ri], k); pl.Layer = Aisle; pl.ColorIndex = 256;
                    pl.Elevation = elevation;
                    ids.Add(Put(owner, tr, pl, new CarParkIdentity.Tag { CarParkId = carParkId, Role = ri == 0 ? "pave" : "pavehole", JobId = jobId }));
                }
            }

            // line pieces: turn, kerb strip, paint strip, divider, midline, gore
            foreach (string fr in new string[] { "turn", "kerbstrip", "paintstrip", "divider", "midline", "gore" })
                foreach (var pc in L.Pieces)
                {
                    if (pc.Role != fr || pc.Q == null || pc.Q.Count < 2) continue;
                    // A midline is an open polyline in its own order. An open four-point piece is
                    // redrawn as Q0, Q3, Q2, Q1 and left open, which leaves out its Q1 to Q0 side.
                    // Every other piece is closed as given.
                    Polyline pl = fr == "midline" ? Pl(pc.Q, false, k) : (pc.Open && pc.Q.Count == 4 ? Pl(new[] { pc.Q[0], pc.Q[3], pc.Q[2], pc.Q[1] }, false, k) : Pl(pc.Q, true, k));
                    pl.Layer = LayerOf(pc.Role); pl.ColorIndex = 256;
                    pl.Elevation = elevation;
                    ids.Add(Put(owner, tr, pl, new CarParkIdentity.Tag { CarParkId = carParkId, Role = pc.Role, BayId = pc.Id, JobId = jobId }));
                }

            // ---- 1) the typed pieces: islands, end plots, bays, zones ----
            var pieces = new List<TypedPiece>();
            int pn = 0, island = 0;
            foreach (string fr in new[] { "end", "island", "offer", "bay", "par", "ev", "fam", "acc", "zone" })
                foreach (var pc in L.Pieces)
                {
                    if (pc.Role != fr) continue;
                    string id = pc.Id;
                    // Missing ids are numbered in collection order. End plots count E-1, E-2 on
                    // their own counter, while islands, bays and zones share one counter. For
                    // example, an unnamed island, then an unnamed bay, then an unnamed zone become
                    // I-1, I-2 and Z-3.
                    if (string.IsNullOrEmpty(id)) id = fr == "end" ? "E-" + (++pn) : (fr == "zone" ? "Z-" + (++island) : "I-" + (++island));
                    pieces.Add(new TypedPiece { Role = pc.Role == "offer" ? "island" : pc.Role, Id = id, Q = pc.Q, Elevation = elevation, Zones = pc.Zones });
                }
            // A caller's dress is changed in place here: its InSite is set from the layout before
            // Dress uses it to fit islands.
            dress = dress ?? new CarParkDress();
            dress.InSite = CarParkPreview.InSite(L);
            // Passing null for linesFor makes Dress place a reference for every island, bay and
            // zone.
            ids.AddRange(Dress(db, tr, owner, pieces, null, dress, mmPerU, carParkId, jobId));

            // ---- 2) direction arrows ----
            foreach (CarParkArrow a in L.Arrows)
            {
                var br = new BlockReference(new Point3d(a.At.X * k, a.At.Y * k, elevation), arrow);
                // The arrow is authored in millimetres, so scale k maps its 4000 mm length to 4000
                // / mmPerU drawing units.
                br.ScaleFactors = new Scale3d(k);         // blocks are authored in mm
                br.Rotation = a.AngleRad;
                br.Layer = Bay; br.ColorIndex = 256;
                ids.Add(Put(owner, tr, br, new CarParkIdentity.Tag { CarParkId = carParkId, Role = "arrow", JobId = jobId }));
            }

            return ids;
        }

        /// <summary>
        /// Appends the entity, registers it with the transaction, then writes its identity XData,
        /// which needs the entity to be in the database first.
        /// </summary>
        private static ObjectId Put(BlockTableRecord owner, Transaction tr, Entity e, CarParkIdentity.Tag tag)
        {
            ObjectId id = owner.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
            e.XData = CarParkIdentity.XData(tag);
            return id;
        }

        /// <summary>Dress typed island/bay/zone pieces with their block references, and note what
        /// the project's types leave undrawn.</summary>
        public static List<ObjectId> Dress(Database db, Transaction tr, BlockTableRecord owner, List<TypedPiece> pieces, ICollection<TypedPiece> linesFor, CarParkDress dress, double mmPerU, string carParkId, string jobId)
        {
            EnsureLayers(db, tr);
            CarParkIdentity.EnsureApp(db, tr);
            ObjectId arrow, access;
            EnsureBlocks(db, tr, out arrow, out access);
            var ids = new List<ObjectId>();
            // A non-positive unit size is taken as millimetres rather than dividing by zero.
            if (mmPerU <= 0) mmPerU = 1.0;
            double k = 1.0 / mmPerU;
            Func<string, string, string, CarParkIdentity.Tag> tag = (role, bay, type) =>
                new CarParkIdentity.Tag { CarParkId = carParkId, Role = role, BayId = bay, TypeId = type, JobId = jobId };

            // Types are filled only where missing. Later steps read the type of every island and
            // bay without a null check, so TypeOf has to give one for each of them.
            foreach (TypedPiece pb in pieces) if (pb.Type == null) pb.Type = dress.TypeOf(pb.Id, pb.TagType, pb.Role);

            // Bays with three or more points are obstacles an island is fitted against. Zones and
            // islands are keep-outs.
            var obstacles = pieces.Where(x => CarParkTypes.IsBay(x.Role) && x.Q != null && x.Q.Count >= 3).Select(x => x.Q).ToList();
            var keepouts = pieces.Where(x => x.Q != null && x.Q.Count >= 3 && (x.Role == "zone" || CarParkTypes.IsIsland(x.Role))).Select(x => x.Q).ToList();
            // each kerbed island's own shape first — the bays' line runs break around them
            var outlines = new List<CarParkIslandBlock.Rounded>();
            // Maps each island to its fitted shape and per-corner fillet radii. Outlines keeps the
            // same islands rounded and in world millimetres for line planning.
            var isl = new Dictionary<TypedPiece, KeyValuePair<CarParkIslandBlock.Shape, double[]>>();
            foreach (TypedPiece p in pieces.Where(x => CarParkTypes.IsIsland(x.Role) && x.Q != null && x.Q.Count >= 3))
            {
                CarParkIslandBlock.Shape shp; double[] fr;
                CarParkPreview.Island(p.Q, obstacles, dress != null ? dress.FilletMm : 1000, dress != null ? dress.InSite : null,
                    keepouts, out shp, out fr);
                // An island that yields no shape gets no block and no outline, so bay lines run
                // through where it would be.
                if (shp != null)
                {
                    isl[p] = new KeyValuePair<CarParkIslandBlock.Shape, double[]>(shp, fr);
                    outlines.Add(CarParkArcs.World(CarParkArcFillet.Fillet(shp.Pts, fr, shp.Bulges), shp.Origin, shp.Rot));
                }
            }

            // ---- 1a) the islands' blocks ----
            foreach (TypedPiece u in pieces.Where(x => CarParkTypes.IsIsland(x.Role)))
            {
                CarParkType t = u.Type;
                // The reference depends on linesFor, but the missing-paving note below is checked
                // for every island either way.
                if (linesFor == null || linesFor.Contains(u))
                {
                    KeyValuePair<CarParkIslandBlock.Shape, double[]> sf;
                    CarParkIslandBlock.Shape shp = isl.TryGetValue(u, out sf) ? sf.Key : null;
                    if (shp != null)
                    {
                        ObjectId iid = IslandBlockId(db, tr, t, shp.Pts, dress, mmPerU, sf.Value, shp.Bulges);
                        var ir = new BlockReference(new Point3d(shp.Origin.X * k, shp.Origin.Y * k, u.Elevation), iid);
                        ir.ScaleFactors = new Scale3d(k); ir.Rotation = shp.Rot;
                        ir.Layer = Island; ir.ColorIndex = 256;
                        ids.Add(Put(owner, tr, ir, tag(u.Role, u.Id, t.Id)));
                    }
                }
                // Raised once per type name: the StartsWith check stops the same island type being
                // noted twice in the dress's notes.
                if (t.Fill == "Paving" && dress.Item(t.Surface) == null && !dress.Notes.Any(nt => nt.StartsWith(t.Name + " islands: ", StringComparison.Ordinal)))
                    dress.Notes.Add(t.Name + " islands: " + (string.IsNullOrEmpty(t.Surface) ? "no paving chosen" : "its paving " + t.SurfaceName + " is not on the project") + " — drawn without it.");
            }

            // ---- 1b) the bays: their line rows planned around the islands ----
            var bays = pieces.Where(x => CarParkTypes.IsBay(x.Role) && x.Q != null && x.Q.Count >= 4).ToList();
            var bi = bays.Select(b => new CarParkLineBay { Id = b.Id ?? "", Q = b.Q,
                Base = CarParkLines.BaseOf(b.Type != null && b.Type.LineClosed, CarParkBayBlock.OpenBack(b.Type)) }).ToList();
            // Plans the painted line runs of all bays together, broken where they meet island
            // outlines.
            var runs = CarParkLines.Plan(bi, outlines);
            var bandRuns = BandRuns(bays, dress);
            for (int bi2 = 0; bi2 < bays.Count; bi2++)
            {
                TypedPiece pb = bays[bi2];
                CarParkType t = pb.Type;
                // Skipped after the index is fixed, so the runs stay aligned with the bays.
                if (linesFor != null && !linesFor.Contains(pb)) continue;
                // A quad that cannot be put in canonical form is silently left without a
                // reference.
                CarParkBayBlock.Shape shp = CarParkBayBlock.Canon(pb.Q);
                if (shp == null) continue;
                bool openBack = CarParkBayBlock.OpenBack(t);
                List<double[]> zoneList = null;
                // Each zone's two world points become a span along the bay's local X, sorted and
                // rounded to whole millimetres. For example, local X 2400.4 and 0.2 give [0,
                // 2400]. Rounding keeps the block name unchanged across sub-millimetre drift.
                if (pb.Zones != null && pb.Zones.Count > 0)
                {
                    zoneList = new List<double[]>();
                    foreach (var zq in pb.Zones)
                    {
                        double a = CarParkZone.Local(shp.Origin, shp.Rot, zq[0]).X;
                        double b = CarParkZone.Local(shp.Origin, shp.Rot, zq[1]).X;
                        zoneList.Add(new[] { System.Math.Round(System.Math.Min(a, b)), System.Math.Round(System.Math.Max(a, b)) });
                    }
                }
                bool[] le, ee; List<double[]>[] lp;
                // Converts the bay's share of the planned runs into per-edge line flags, end flags
                // and part lists in block-local terms, accounting for a flipped bay.
                CarParkLines.ToBlock(shp.Flip, runs[bi2], out le, out ee, out lp);
                // The run stays null when the bay's type has no planned band run, and the block
                // then plans its band on its own.
                bandRuns.TryGetValue(pb, out BayBandRun run);
                ObjectId bid = BayBlockId(db, tr, t, shp.Abcd, openBack, access, dress, mmPerU, zoneList, le, ee, run == null ? null : run.Local(shp), lp);
                var br = new BlockReference(new Point3d(shp.Origin.X * k, shp.Origin.Y * k, pb.Elevation), bid);
                br.ScaleFactors = new Scale3d(k); br.Rotation = shp.Rot;
                // The block's lines are ByBlock, so this colour paints them: yellow gives 2, blue
                // gives 5, and any other word gives ByLayer.
                br.Layer = Bay; br.ColorIndex = (int)ColourOf(t.LineColour);
                // The flip is stored in the tag because ReadOne needs it to rebuild the bay's quad
                // from the reference.
                var bt2 = tag(pb.Role, pb.Id, t.Id); bt2.Flip = shp.Flip;
                ids.Add(Put(owner, tr, br, bt2));
            }

            // ---- 1c) paired zones, drawn with the accessible bay type's zone marking ----
            foreach (TypedPiece z in pieces.Where(x => x.Role == "zone" && x.Q != null && x.Q.Count >= 4))
            {
                if (linesFor != null && !linesFor.Contains(z)) continue;
                CarParkType zt = dress.TypeOf(null, "cpt-bay-accessible", "acc");
                CarParkBayBlock.Shape shp = CarParkBayBlock.Canon(z.Q);
                if (zt == null || shp == null) continue;
                ObjectId zid = ZoneBlockId(db, tr, zt, shp.Abcd);
                var zb = new BlockReference(new Point3d(shp.Origin.X * k, shp.Origin.Y * k, z.Elevation), zid);
                zb.ScaleFactors = new Scale3d(k); zb.Rotation = shp.Rot;
                zb.Layer = Bay; zb.ColorIndex = (int)ColourOf(zt.ZonePaint);
                var ztag = tag("zone", z.Id, zt.Id); ztag.Flip = shp.Flip;
                ids.Add(Put(owner, tr, zb, ztag));
            }

            // ---- 2) per type: the borders' tally, then the stop and surface notes ----
            foreach (System.Linq.IGrouping<CarParkType, TypedPiece> rg in bays.GroupBy(b => b.Type))
            {
                CarParkType t = rg.Key;
                var group = rg.ToList();
                if (t.Border == "Head" || t.Border == "Around")
                {
                    BorderItem band = dress.Item(t.BorderItem);
                    if (CarParkBorderPlan.SpecOf(band, t) == null)
                    {
                        dress.Notes.Add(t.Name + ": its border's paving " + (string.IsNullOrEmpty(t.BorderItem) ? "is not chosen" : (t.BorderName + " is not on the project, or has no size")) + " — no border drawn.");
                    }
                    else
                    {
                        double band_run = 0, band_area = 0;
                        int band_n = 0;
                        // Bays of the same shape share one inside plan, keyed by the shape part of
                        // the block comment, so each distinct shape is planned once per type.
                        var banded = new Dictionary<string, BayInsidePlan>(StringComparer.Ordinal);
                        foreach (TypedPiece b in group)
                        {
                            CarParkBayBlock.Shape bs = CarParkBayBlock.Canon(b.Q);
                            if (bs == null) continue;
                            string key = CarParkBayBlock.Comment(bs.Abcd, "");
                            BayInsidePlan bp;
                            if (!banded.TryGetValue(key, out bp))
                                banded[key] = bp = CarParkBayInside.Plan(bs.Abcd, t, null, band, null, null);
                            // A bay whose plan gives a reason for no border is noted by id and
                            // left out of the tally.
                            if (bp.BandWhy != "") { dress.Notes.Add(t.Name + " " + b.Id + ": no border — " + bp.BandWhy + "."); continue; }
                            band_run += bp.BandRunMm; band_area += bp.BandAreaMm2; band_n++;
                        }
                        // The totals are in millimetres and printed in metres with invariant
                        // culture. For example, three bays each with a 5000 mm run and 2.5e6 mm²
                        // give "15.00 m run, 7.50 m²".
                        if (band_n > 0)
                            dress.Notes.Add(t.Name + ": border " + band.Name + " " + band.Variant + (t.TrueSize ? " laid at true size (its real units) by the Borders engine" : " as one hatched band") +
                                " inside " + band_n + " bay" + (band_n == 1 ? "" : "s") + " — " + (band_run / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " m run, " +
                                (band_area / 1e6).ToString("0.00", CultureInfo.InvariantCulture) + " m² counted under its own item.");
                    }
                }
                // Noted once per type name across the dress's notes.
                if (t.Stop && string.IsNullOrEmpty(t.StopItem) && !dress.Notes.Any(nt => nt.StartsWith(t.Name + ": its wheel stops", StringComparison.Ordinal)))
                    dress.Notes.Add(t.Name + ": its wheel stops have no item — drawn at the Code Profile's size and counted as Wheel Stop (no item); pick one in Edit Type.");
                // The true-size note follows an else, so it appears only when the surface item is
                // on the project.
                if (!string.IsNullOrEmpty(t.Surface) && dress.Item(t.Surface) == null)
                    dress.Notes.Add(t.Name + ": its surface " + t.SurfaceName + " is not on the project — the bays are drawn without it.");
                else if (!string.IsNullOrEmpty(t.Surface) && t.TrueSize)
                    dress.Notes.Add(t.Name + ": its surface " + t.SurfaceName + " is laid at true size inside each bay, square to its head (along the long sides in an angled bay).");
            }
            return ids;
        }

        /// Each bordered type's band runs, by bay.
        private static Dictionary<TypedPiece, BayBandRun> BandRuns(List<TypedPiece> bays, CarParkDress dress)
        {
            var map = new Dictionary<TypedPiece, BayBandRun>();
            if (dress == null) return map;
            foreach (var g in bays.Where(b => b.Type != null && (b.Type.Border == "Head" || b.Type.Border == "Around")).GroupBy(b => b.Type))
            {
                CarParkType t = g.Key;
                var items = g.ToList();
                var spec = CarParkBorderPlan.SpecOf(dress.Item(t.BorderItem), t);
                if (spec == null) continue;
                try
                {
                    foreach (System.Collections.Generic.KeyValuePair<int, BayBandRun> kv in CarParkBorderPlan.RunsOf(
                        items.Select(b => (IList<LandscapeSuite.Core.Lay.LayPt>)b.Q).ToList(), spec, t.Border == "Head", t.TrueSize, t.BorderShared))
                        map[items[kv.Key]] = kv.Value;
                }
                catch (System.Exception ex) { Fault.Note("CarParkDraw — a run's band was not planned; its bays draw their own", ex); }
            }
            return map;
        }

        /// <summary>The colour index for a table colour word.</summary>
        public static short ColourOf(string colour)
        {
            switch ((colour ?? "").ToLowerInvariant())
            {
                case "yellow": return 2;
                case "blue": return 5;
                default: return 256;   // ByLayer
            }
        }

        /// One bay block per distinct shape and look: the type's marking lines, mark, stop, surface and
        /// border in the block's local frame. The block's comment records what its geometry was built
        /// for; a stale one is emptied and rebuilt.
        internal static ObjectId BayBlockId(Database db, Transaction tr, CarParkType t, IList<LayPt> abcd, bool openBack, ObjectId access, CarParkDress dress = null, double mmPerU = 1.0, IList<double[]> zones = null, bool[] lineEdges = null, bool[] lineEnds = null, BayBandRun bandRun = null, List<double[]>[] lineParts = null)
        {
            string name = CarParkBayBlock.Name(t.Name, abcd, openBack);
            string zw = ZonesWord(zones, t);
            if (zw.Length > 0) name += "-Z" + CarParkBayBlock.ShortHash(zw);
            // Lines and ends default to the type's base edges with no end marks, and the line word
            // is measured against that base.
            bool[] baseEdges = CarParkLines.BaseOf(t.LineClosed, openBack);
            if (lineEdges == null) lineEdges = baseEdges;
            if (lineEnds == null) lineEnds = new bool[4];
            string lw = CarParkLines.Word(lineEdges, lineEnds, lineParts, baseEdges);
            if (lw.Length > 0) name += "-" + lw;
            // A band run changes the geometry only when the type is bordered and its border item
            // is on the project, so only then is the run's word part of the name.
            bool rUsed = (t.Border == "Head" || t.Border == "Around") && dress != null && dress.Item(t.BorderItem) != null;
            string run = bandRun != null && rUsed ? bandRun.Word() : "";     // a run's band geometry is its own block's
            if (run.Length > 0) name += "-R" + CarParkBayBlock.ShortHash(run);
            BorderItem surf = dress != null ? dress.Item(t.Surface) : null;
            bool headOrAround = t.Border == "Head" || t.Border == "Around";
            BorderItem band = (dress != null && headOrAround) ? dress.Item(t.BorderItem) : null;
            // A stop type without a dress falls back to CarParkTypes.StopSizeOf(null, 0, 0); a
            // type without a stop has no stop size.
            CarParkStopSize stopSz = t.Stop ? (dress != null ? dress.StopSize(t) : CarParkTypes.StopSizeOf(null, 0, 0)) : null;
            var inv = CultureInfo.InvariantCulture;
            // the look the block was cut to: hatch scales, band size, stop size, zones, lines and run
            var parts = new List<string>();
            // The "R" round-trip format with invariant culture gives a stable text for each scale,
            // so an unchanged look compares equal.
            if (surf != null) parts.Add("h=" + surf.Hatch + "@" + CarParkBayInside.ScaleOf(surf).ToString("R", inv));
            if (band != null) parts.Add("bh=" + band.Hatch + "@" + CarParkBayInside.ScaleOf(band).ToString("R", inv) + "/" + band.L.ToString("R", inv) + "x" + band.W.ToString("R", inv));
            if (stopSz != null) parts.Add("ss=" + stopSz.L.ToString("R", inv) + "x" + stopSz.W.ToString("R", inv));
            parts.Add("pk=0");
            if (zw.Length > 0) parts.Add("zn=" + zw);
            if (lw.Length > 0) parts.Add("ln=" + lw);
            if (run.Length > 0) parts.Add("rn=" + run);
            string look = string.Join(",", parts);
            // When the project lacks the type's surface, the look is described from a copy with no
            // surface, matching the block that is drawn without it.
            CarParkType lt = surf == null && !string.IsNullOrEmpty(t.Surface) ? CarParkDraw.StripSurface(t) : t;
            string comment = CarParkBayBlock.Comment(abcd, CarParkBayBlock.Look(lt, openBack, look));
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            BlockTableRecord btr; ObjectId bid;
            if (bt.Has(name))
            {
                bid = bt[name];
                btr = (BlockTableRecord)tr.GetObject(bid, OpenMode.ForRead);
                // An identical comment means the contents already match, so the block is returned
                // untouched.
                if (btr.Comments == comment) return bid;
                btr.UpgradeOpen();
                // Old contents are erased one by one; a piece that cannot be erased is noted and
                // stays in the block.
                foreach (ObjectId oid in btr) { try { tr.GetObject(oid, OpenMode.ForWrite).Erase(); } catch (Exception ex) { Fault.Note("CarParkDraw — a bay block's old piece stayed", ex); } }
            }
            else
            {
                if (!bt.IsWriteEnabled) bt.UpgradeOpen();
                var ntr = new BlockTableRecord { Name = name, Origin = Point3d.Origin, Units = UnitsValue.Millimeters };
                bid = bt.Add(ntr); tr.AddNewlyCreatedDBObject(ntr, true);
                btr = ntr;
            }
            btr.Comments = comment;
            // The inside plan gets the band run only when the run's word went into the name, so
            // the name and the contents agree.
            BayInsidePlan plan = CarParkBayInside.Plan(abcd, t, surf, band, stopSz, run.Length > 0 ? bandRun : null);
            BayBlockBody(db, tr, btr, t, abcd, openBack, access, plan, dress != null ? dress.Notes : null, zones, lineEdges, lineEnds, lineParts);
            return bid;
        }

        /// A type as its block is built when the project does not hold its surface: everything else intact.
        private static CarParkType StripSurface(CarParkType t)
        {
            CarParkType c = t.Copy(); c.Surface = ""; c.SurfaceName = ""; return c;
        }

        /// The tile inside a block laid at true size on its hatch. A tile that cannot be laid is
        /// noted, and the surface stays its hatch.
        private static void TrueSizeInside(Database db, Transaction tr, Hatch h, CarParkType t, Func<double, LayPlace> place, BorderItem it, List<string> notes)
        {
            try
            {
                LayFacts facts = LaySource.For(it.BlockId, it.VariantKey);
                LaySpec spec = facts == null || facts.Spec == null ? null : LayPlacer.Override(facts.Spec, new LayPlacer.Choice());
                if (spec == null)
                {
                    if (notes != null) notes.Add(t.Name + ": " + it.Name + " cannot be laid at true size — " + (facts != null && !string.IsNullOrEmpty(facts.Refusal) ? facts.Refusal : "the variant has no tile") + " It is drawn as its hatch.");
                    return;
                }
                var rec = new LayRecord { Spec = spec, Dir = "edge", Start = "edge", StartEdge = 3, UcsDeg = 0, UcsSign = 1 };
                LayHatch.Apply(tr, db, h, rec, place(facts.BondAngle), 1, Up);
            }
            catch (System.Exception ex) { Fault.Note("CarParkDraw — a bay's surface was not laid at true size (it stays its hatch)", ex); if (notes != null) notes.Add(t.Name + ": the surface could not be laid at true size — it is drawn as its hatch."); }
        }

        /// <summary>
        /// Draws a bay block's contents in block-local millimetres, in this order: surface and
        /// border hatches, the band's edge lines, the stop outline, line chains, zones and then the
        /// mark. The zones are drawn before the mark because they move it.
        /// </summary>
        private static void BayBlockBody(Database db, Transaction tr, BlockTableRecord btr, CarParkType t, IList<LayPt> abcd, bool openBack, ObjectId access, BayInsidePlan plan, List<string> notes,
            IList<double[]> zones = null, bool[] lineEdges = null, bool[] lineEnds = null, List<double[]>[] lineParts = null)
        {
            // the surface and the border are hatches inside the bay block
            foreach (BayInsideHatch ih in plan.Hatches.Where(x => x.Role == "surface" || x.Role == "border"))
            {
                try
                {
                    // A band laid as units is tried first; if that gives no hatch, the item's own
                    // hatch at its absolute scale is used instead.
                    Hatch h = ih.UnitsPattern != null ? BandUnitsHatch(db, tr, btr, ih) : null;
                    if (h == null)
                        h = CarParkDraw.ItemHatch(db, tr, btr, ih.Loops, ih.Item, CarParkDraw.Pave, 1, 0, ih.AngleRad, ih.Origin, 1, ih.Scale);
                    if (h == null) continue;
                    CarParkDraw.Ident(tr, db, h, ih.Item);
                    // Only border hatches are marked as band pieces, under the bay type's
                    // block-style name.
                    if (ih.Role == "border") CarParkBorder.MarkBand(tr, db, h, "SS-PK-Bay-" + t.Name);
                    // True-size tiling is applied to the surface only, never to the border.
                    if (ih.Role != "border" && t.TrueSize)
                        TrueSizeInside(db, tr, h, t, bond => CarParkBaySurface.TilePlace(abcd, bond), ih.Item, notes);
                }
                catch (Exception ex) { Fault.Note("CarParkDraw — a bay's " + ih.Role + " was not drawn inside its block", ex); }
            }
            // Band edges with fewer than two points are left out.
            if (plan.BandEdge != null && plan.BandEdge.Count >= 2)
                Add(tr, btr, Pl(plan.BandEdge, plan.BandEdgeClosed, 1));
            if (plan.MoreEdges != null)
                foreach (var e in plan.MoreEdges)
                    if (e != null && e.Count >= 2) Add(tr, btr, Pl(e, false, 1));
            if (plan.Stop != null) Add(tr, btr, Pl(plan.Stop, true, 1));

            // line rows
            foreach (System.Collections.Generic.KeyValuePair<System.Collections.Generic.List<LayPt>, bool> ch in CarParkLines.Chains(
                abcd, lineEdges ?? CarParkLines.BaseOf(t.LineClosed, openBack), lineEnds ?? new bool[] { false, false, false, false }, lineParts))
            {
                Polyline lp = Pl(ch.Key, ch.Value, 1);
                if (t.LineMm > 0) lp.ConstantWidth = t.LineMm;
                Add(tr, btr, lp);
            }
            // its own zones, drawn in the block
            var bayX = new double[] { abcd[0].X, abcd[1].X };
            if (zones != null) foreach (double[] zr in zones) DrawZoneInside(tr, btr, t, abcd, zr[0], zr[1], ref bayX);

            // With zones, the mark sits at the middle of the remaining X span, shifted by half of
            // the a to d X offset, at Y (d.Y + c.Y) / 4. For example, a 2400 by 4800 bay with a at
            // the origin and a zone [0, 1200] narrows the span to [1200, 2400] and puts the mark
            // at (1800, 2400). Without zones, it sits at the quad's centroid.
            LayPt c = zones != null && zones.Count > 0
                ? new LayPt((bayX[0] + bayX[1]) / 2 + (abcd[3].X - abcd[0].X) / 2, (abcd[3].Y + abcd[2].Y) / 4)
                : CarParkGeom.Centroid(abcd);
            // A symbol needs the access block; a word needs non-blank text. A Mark of any other
            // value draws nothing.
            if (t.Mark == "Symbol" && !access.IsNull)
            {
                var sy = new BlockReference(new Point3d(c.X, c.Y, 0), access);
                Add(tr, btr, sy);
            }
            else if (t.Mark == "Word" && !string.IsNullOrWhiteSpace(t.Word))
            {
                try
                {
                    var pos = new Point3d(c.X, c.Y, 0);
                    var txt = new DBText();
                    txt.SetDatabaseDefaults(db);
                    txt.TextString = t.Word.Trim();
                    // The text is 600 units high in block millimetres, so it scales with the
                    // reference like the rest.
                    txt.Height = 600;          // mm
                    txt.Rotation = 0;
                    txt.Position = pos;
                    txt.HorizontalMode = TextHorizontalMode.TextCenter;
                    txt.VerticalMode = TextVerticalMode.TextVerticalMid;
                    txt.AlignmentPoint = pos;
                    Add(tr, btr, txt);
                    // The alignment is adjusted after the text is appended, since it reads from
                    // the database; a failure leaves the text unadjusted.
                    try { txt.AdjustAlignment(db); } catch { }
                }
                catch (Exception ex) { Fault.Note("CarParkDraw — a bay's word was not painted", ex); }
            }
        }

        // ---- the bays' zone striping ----
        // a zone sits inside the bay on its own X span of the bay's two long sides, drawn in the
        // bay's block; one bay may hold any number of them.

        /// The zones' X spans (block local, mm) and the zone's look, as a word for the block's name.
        private static string ZonesWord(IList<double[]> zones, CarParkType t)
        {
            if (zones == null || zones.Count == 0 || t == null) return "";
            var inv = CultureInfo.InvariantCulture;
            return string.Join(";", zones.Select(z => Math.Round(z[0]).ToString(inv) + ":" + Math.Round(z[1]).ToString(inv))) + "|" + ZoneLook(t);
        }

        /// The zone's mark, paint, stripe width, spacing and angle.
        private static string ZoneLook(CarParkType t)
        {
            var inv = CultureInfo.InvariantCulture;
            return (t.ZoneMark ?? "Stripes") + "/" + (t.ZonePaint ?? "White") + "/" + t.StripeMm.ToString("R", inv) + "/" + t.StripeEvery.ToString("R", inv) + "/" + t.StripeDeg.ToString("R", inv);
        }

        /// <summary>
        /// Draws one zone spanning local X x0 to x1 across the bay. Nf and Sf interpolate linearly
        /// along edges a–b and d–c. For example, with a at (0, 0) and b at (2400, 100), Nf(1200) is
        /// (1200, 50). A bay narrower than 1 mm is skipped.
        /// </summary>
        private static void DrawZoneInside(Transaction tr, BlockTableRecord btr, CarParkType t, IList<LayPt> abcd, double x0, double x1, ref double[] bayX)
        {
            double W = abcd[1].X - abcd[0].X;
            if (W < 1) return;
            // the two long sides of the bay, in the block's local frame
            Func<double, LayPt> Nf = x => new LayPt(x, abcd[0].Y + (abcd[1].Y - abcd[0].Y) * (x - abcd[0].X) / W);
            Func<double, LayPt> Sf = x => abcd[3] + (abcd[2] - abcd[3]) * ((x - abcd[0].X) / W);
            var q = new List<LayPt> { Nf(x0), Nf(x1), Sf(x1), Sf(x0) };
            // an end inside the bay gets its own line, and the bay's mark moves clear of the zone
            if (x0 > abcd[0].X + 1) { var ls = Pl(new[] { Nf(x0), Sf(x0) }, false, 1); if (t.LineMm > 0) ls.ConstantWidth = t.LineMm; Add(tr, btr, ls); bayX[1] = Math.Min(bayX[1], x0); }
            // An end within 1 mm of the bay's own side needs no extra line. When a zone ends
            // inside the bay, the mark's left bound moves right to x1.
            if (x1 < abcd[1].X - 1) { var ls = Pl(new[] { Nf(x1), Sf(x1) }, false, 1); if (t.LineMm > 0) ls.ConstantWidth = t.LineMm; Add(tr, btr, ls); bayX[0] = Math.Max(bayX[0], x1); }
            // Stripes fill the zone; Outline draws only its d–c side. Any other mark leaves just
            // the end lines drawn above.
            if (t.ZoneMark == "Stripes") ZoneStripes(tr, btr, t, q);
            else if (t.ZoneMark == "Outline") Add(tr, btr, Pl(new[] { q[3], q[2] }, false, 1));
        }
        /// <summary>A zone's own diagonal stripes.</summary>
        private static void ZoneStripes(Transaction tr, BlockTableRecord btr, CarParkType t, IList<LayPt> q)
        {
            // Spacing is StripeEvery when above 1, otherwise 500. Each stripe gets its own colour
            // after it is appended, which overrides the ByBlock colour Add gives it.
            foreach (LayPt[] bit in CarParkZone.Stripes(q, t.StripeEvery > 1 ? t.StripeEvery : 500, t.StripeDeg))
            {
                Polyline lp = Pl(bit, false, 1);
                if (t.StripeMm > 0) lp.ConstantWidth = t.StripeMm;
                Add(tr, btr, lp);
                lp.ColorIndex = (int)ColourOf(t.ZonePaint);
            }
        }

        /// A shared paired zone: its stripes and its closing line when the zone is marked.
        internal static ObjectId ZoneBlockId(Database db, Transaction tr, CarParkType t, IList<LayPt> abcd)
        {
            string name = CarParkBayBlock.Name("Zone", abcd, false).Substring("SS-PK-Bay-".Length + "Zone-".Length);
            name = CarParkDraw.ZonePrefix + name + "-" + CarParkBayBlock.TypeWord(t.ZoneMark ?? "Stripes") + "-" + CarParkBayBlock.TypeWord(t.ZonePaint ?? "White");
            string comment = CarParkBayBlock.Comment(abcd, "zone=" + ZoneLook(t));
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            ObjectId bid; BlockTableRecord btr;
            if (bt.Has(name))
            {
                bid = bt[name];
                btr = (BlockTableRecord)tr.GetObject(bid, OpenMode.ForRead);
                if (btr.Comments == comment) return bid;
                btr.UpgradeOpen();
                foreach (ObjectId oid in btr) { try { tr.GetObject(oid, OpenMode.ForWrite).Erase(); } catch (Exception ex) { Fault.Note("CarParkDraw — a zone block's old piece stayed", ex); } }
            }
            else
            {
                if (!bt.IsWriteEnabled) bt.UpgradeOpen();
                var ntr = new BlockTableRecord { Name = name, Origin = Point3d.Origin, Units = UnitsValue.Millimeters };
                bid = bt.Add(ntr); tr.AddNewlyCreatedDBObject(ntr, true); btr = ntr;
            }
            btr.Comments = comment;
            if (t.ZoneMark == "Stripes") ZoneStripes(tr, btr, t, abcd); // polylines in the block
            if (t.ZoneMark == "Stripes" || t.ZoneMark == "Outline") Add(tr, btr, Pl(new[] { abcd[3], abcd[2] }, false, 1));
            return bid;
        }

        /// An island's block, keyed by its shape, corners, kerb and paving — drawn in its own frame.
        internal static ObjectId IslandBlockId(Database db, Transaction tr, CarParkType t, IList<LayPt> pts, CarParkDress dress, double mmPerU, IList<double> radii = null, IList<double> bulges = null)
        {
            if (mmPerU <= 0) mmPerU = 1.0;
            double fillet = dress != null ? dress.FilletMm : 1000;
            if (radii == null || radii.Count != pts.Count)
            {
                var p = new double[pts.Count];
                for (int i = 0; i < p.Length; i++) p[i] = fillet;
                radii = p;
            }
            string ring = CarParkIslandBlock.Mask(radii);
            BorderItem paving = dress != null && t.Fill == "Paving" ? dress.Item(t.Surface) : null;
            string surfLook = (paving == null ? "" : "h=" + paving.Hatch + "@" + CarParkBayInside.ScaleOf(paving).ToString("R", CultureInfo.InvariantCulture) + (t.TrueSize ? "/ts=1" : "") + "/") + "pk=0";   // the scale, and whether the tile is laid true
            string name = CarParkIslandBlock.Name(t.Name, pts, radii, bulges);
            string comment = CarParkIslandBlock.Comment(pts, CarParkIslandBlock.Look(t, fillet, surfLook) + ";ka=2" + (ring.Length > 0 ? ";r=" + ring : ""), bulges);
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            BlockTableRecord btr; ObjectId bid;
            if (bt.Has(name))
            {
                bid = bt[name];
                btr = (BlockTableRecord)tr.GetObject(bid, OpenMode.ForRead);
                if (btr.Comments == comment) return bid;
                btr.UpgradeOpen();
                foreach (ObjectId oid in btr) { try { tr.GetObject(oid, OpenMode.ForWrite).Erase(); } catch (Exception ex) { Fault.Note("CarParkDraw — an island block's old piece stayed", ex); } }
            }
            else
            {
                if (!bt.IsWriteEnabled) bt.UpgradeOpen();
                var ntr = new BlockTableRecord { Name = name, Origin = Point3d.Origin, Units = UnitsValue.Millimeters };
                bid = bt.Add(ntr); tr.AddNewlyCreatedDBObject(ntr, true);
                btr = ntr;
            }
            btr.Comments = comment;
            IslandBlockBody(db, tr, btr, t, pts, radii, paving, mmPerU, dress != null ? dress.Notes : null, bulges);
            return bid;
        }

        /// The island block's own geometry in its own frame: the rounded deck, its kerb rings and its fill.
        private static void IslandBlockBody(Database db, Transaction tr, BlockTableRecord btr, CarParkType t, IList<LayPt> pts, IList<double> radii, BorderItem paving, double mmPerU, List<string> notes, IList<double> bulges = null)
        {
            // one rule for the deck: the rounded outline, and the kerb lines inset from it
            CarParkIslandBlock.Rounded deck = CarParkArcFillet.Fillet(pts, radii, bulges);
            Add(tr, btr, RoundedPl(deck));
            var rings = new List<CarParkIslandBlock.Rounded>();
            if (t.Kerb == "Upstand" || t.Kerb == "Flush")
            {
                // Kerb lines are inset 150 mm from the rounded deck. An island too narrow for them
                // yields no ring, and that is noted once per type name.
                rings = CarParkIslandBlock.KerbLines(deck, 150);
                foreach (var ring in rings)
                {
                    Polyline kl = RoundedPl(ring); kl.Layer = CarParkDraw.Kerb; kl.ColorIndex = 256;
                    btr.AppendEntity(kl); tr.AddNewlyCreatedDBObject(kl, true);
                }
                if (rings.Count == 0 && notes != null && !notes.Any(n => n.StartsWith(t.Name + " islands: one too narrow", StringComparison.Ordinal)))
                    notes.Add(t.Name + " islands: one too narrow for its kerb is drawn without the kerb's inner line.");
            }
            // Rings are sampled into point loops so the hatch boundary follows their arcs.
            List<List<LayPt>> shapes = rings.Count > 0 ? rings.Select(k => CarParkIslandBlock.SampleFine(k, 1)).ToList() : new List<List<LayPt>> { CarParkIslandBlock.SampleFine(deck, 1) };
            double absScale = paving == null ? 1 : CarParkBayInside.ScaleOf(paving);
            if (t.Fill == "Paving" && paving != null)
            {
                Hatch h = CarParkDraw.ItemHatch(db, tr, btr, shapes, paving, CarParkDraw.Pave, 1, 0, 0, null, 1, absScale);
                if (h != null) CarParkDraw.Ident(tr, db, h, paving);
                if (h != null && t.TrueSize)
                    TrueSizeInside(db, tr, h, t, bond => CarParkIslandBlock.TilePlace(pts, bond), paving, notes);
            }
            else if (t.Fill == "Painted")
            {
                // Painted islands use ANSI31 at 4800 / 25.4 (about 189) on layer 0, with colour
                // set to ByBlock after creation.
                Hatch h = CarParkDraw.PlainHatch(db, tr, btr, shapes, "ANSI31", 4800 / 25.4, "0", 0, 1);
                if (h != null) h.ColorIndex = 0;   // ByBlock
            }
        }

        /// <summary>A rounded ring as a closed polyline with its bulges, scaled by k.</summary>
        private static Polyline PlR(CarParkIslandBlock.Rounded r, double k)
        {
            var pl = new Polyline();
            for (int i = 0; i < r.Pts.Count; i++) pl.AddVertexAt(i, new Point2d(r.Pts[i].X * k, r.Pts[i].Y * k), r.Bulges[i], 0, 0);
            pl.Closed = true;
            return pl;
        }

        /// <summary>A rounded ring as a closed polyline with its bulges, unscaled.</summary>
        private static Polyline RoundedPl(CarParkIslandBlock.Rounded r)
        {
            var pl = new Polyline();
            for (int i = 0; i < r.Pts.Count; i++) pl.AddVertexAt(i, new Point2d(r.Pts[i].X, r.Pts[i].Y), r.Bulges[i], 0, 0);
            pl.Closed = true;
            return pl;
        }

        private static void AppendRounded(Hatch h, CarParkIslandBlock.Rounded r)
        {
            var pts = new Point2dCollection();
            var bul = new DoubleCollection();
            for (int i = 0; i < r.Pts.Count; i++) { pts.Add(new Point2d(r.Pts[i].X, r.Pts[i].Y)); bul.Add(r.Bulges[i]); }
            pts.Add(new Point2d(r.Pts[0].X, r.Pts[0].Y)); bul.Add(0);     // close the loop
            h.AppendLoop((int)HatchLoopTypes.External, pts, bul);
        }
        // ---- hatches ----
        /// <summary>An item's hatch: the item's own look where the library applies one, otherwise its
        /// hatch pattern by name; then its scale, angle, origin and loops.</summary>
        internal static Hatch ItemHatch(Database db, Transaction tr, BlockTableRecord owner, IList<List<LayPt>> loops, BorderItem it, string layer, double mmPerU, double elevation, double angleRad, LayPt? origin = null, double scaleBy = 1.0, double absScale = 0.0, IList<List<double>> loopBulges = null)
        {
            Hatch h = null;
            try
            {
                h = CarParkDraw.Fresh(db, tr, owner, layer, elevation);
                using (LayHatch.OcsUcs(db, Up))
                {
                    string compliant = null;
                    try { compliant = HatchPlacer.ApplyAllocationLook(tr, db, h, it.BlockId, it.VariantKey, false); }
                    catch (System.Exception ex) { Fault.Note("CarParkDraw — an item's look was not applied", ex); }
                    if (compliant == null)
                    {
                        LandscapeSuite.Core.JobPatternReach.Ensure(it.Hatch);
                        try { h.SetHatchPattern(HatchPatternType.PreDefined, string.IsNullOrEmpty(it.Hatch) ? "ANSI31" : it.Hatch); }
                        catch { h.SetHatchPattern(HatchPatternType.PreDefined, "ANSI31"); }
                    }
                    // An absolute scale wins over scaleBy. scaleBy multiplies the current scale,
                    // or the line spacing of a user-defined pattern, and is ignored when it is 1.
                    if (absScale > 0) {
                        // after the pattern: setting a predefined pattern resets its scale
                        try { h.PatternScale = absScale; h.SetHatchPattern(h.PatternType, h.PatternName); h.PatternScale = absScale; }
                        catch (System.Exception ex) { Fault.Note("CarParkDraw — a hatch's scale inside its block was not set", ex); }
                    } else if (scaleBy > 0 && System.Math.Abs(scaleBy - 1.0) > 1e-9) {
                        try
                        {
                            if (h.PatternType == HatchPatternType.UserDefined) h.PatternSpace = h.PatternSpace * scaleBy;     // line spacing scales
                            else { double sc = h.PatternScale * scaleBy; h.PatternScale = sc; h.SetHatchPattern(h.PatternType, h.PatternName); h.PatternScale = sc; }
                        }
                        catch (System.Exception ex) { Fault.Note("CarParkDraw — a surface's scale inside its block was not set", ex); }
                    }
                    // The angle is folded into [0, π) because a hatch repeats every half turn;
                    // -π/4 becomes 3π/4. It is also written whenever an origin is given.
                    if (angleRad != 0 || origin.HasValue) h.PatternAngle = ((angleRad % Math.PI) + Math.PI) % Math.PI;
                    // The origin is given in millimetres and divided into drawing units; inside
                    // blocks mmPerU is 1.
                    if (origin.HasValue && mmPerU > 0) { try { h.Origin = new Point2d(origin.Value.X / mmPerU, origin.Value.Y / mmPerU); } catch (System.Exception ex) { Fault.Note("CarParkDraw — a surface's origin was not set", ex); } }
                    int set = 0;
                    // Loop i takes bulges from loopBulges[i] when present; loops without an entry
                    // are straight-sided.
                    for (int li = 0; li < loops.Count; li++) if (CarParkDraw.Loop(h, loops[li], mmPerU, loopBulges != null && li < loopBulges.Count ? loopBulges[li] : null)) set++;
                    if (set == 0) { h.Erase(); return null; }
                    try { h.EvaluateHatch(true); } catch (System.Exception ex) { Fault.Note("CarParkDraw — a hatch did not evaluate", ex); }
                }
                return h;
            }
            catch (System.Exception ex)
            {
                Fault.Note("CarParkDraw — a hatch was not drawn", ex);
                try { if (h != null && !h.IsErased) h.Erase(); } catch { }
                return null;
            }
        }

        /// <summary>A predefined pattern at a fixed scale and angle 0.</summary>
        private static Hatch PlainHatch(Database db, Transaction tr, BlockTableRecord owner, IList<List<LayPt>> loops, string pattern, double scale, string layer, double elevation, double mmPerU)
        {
            Hatch h = null;
            try
            {
                h = CarParkDraw.Fresh(db, tr, owner, layer, elevation);
                using (LayHatch.OcsUcs(db, Up))
                {
                    h.PatternScale = scale > 0 ? scale : 1;
                    LandscapeSuite.Core.JobPatternReach.Ensure(pattern);
                    h.SetHatchPattern(HatchPatternType.PreDefined, pattern);                 // the pattern resets the scale
                    h.PatternScale = scale > 0 ? scale : 1;
                    h.PatternAngle = 0;
                    int set = 0;
                    foreach (List<LayPt> l in loops) if (CarParkDraw.Loop(h, l, mmPerU)) set++;
                    if (set == 0) { h.Erase(); return null; }
                    try { h.EvaluateHatch(true); } catch (System.Exception ex) { Fault.Note("CarParkDraw — a painted island did not evaluate", ex); }
                }
                return h;
            }
            catch (System.Exception ex)
            {
                Fault.Note("CarParkDraw — a painted island was not hatched", ex);
                try { if (h != null && !h.IsErased) h.Erase(); } catch { }
                return null;
            }
        }

        /// <summary>
        /// A band item's tile laid at true size as a custom pattern at scale 1, angle 0 and origin 0,0.
        /// </summary>
        private static Hatch BandUnitsHatch(Database db, Transaction tr, BlockTableRecord btr, BayInsideHatch ih)
        {
            Hatch h = null;
            try
            {
                if (!LandscapeSuite.Core.PatternCache.Band(ih.UnitsPattern, ih.UnitsText))
                    return null;
                h = CarParkDraw.Fresh(db, tr, btr, CarParkDraw.Pave, 0);
                using (LayHatch.OcsUcs(db, Up))
                {
                    h.PatternScale = 1;
                    h.SetHatchPattern(HatchPatternType.CustomDefined, ih.UnitsPattern);
                    h.PatternScale = 1;
                    h.PatternAngle = 0;
                    h.Origin = new Point2d(0, 0);
                    int set = 0;
                    foreach (List<LayPt> l in ih.Loops) if (CarParkDraw.Loop(h, l, 1.0)) set++;
                    if (set == 0) { h.Erase(); return null; }
                    try { h.EvaluateHatch(true); } catch (System.Exception ex) { Fault.Note("CarParkDraw — a band's units did not evaluate", ex); }
                }
                return h;
            }
            catch (System.Exception ex)
            {
                Fault.Note("CarParkDraw — a band was not laid at true size (drawn as its hatch)", ex);
                try { if (h != null && !h.IsErased) h.Erase(); } catch { }
                return null;
            }
        }

        /// <summary>
        /// A new, non-associative hatch in the owner, on the given layer and elevation.
        /// </summary>
        internal static Hatch Fresh(Database db, Transaction tr, BlockTableRecord owner, string layer, double elevation)
        {
            var h = new Hatch();
            h.SetDatabaseDefaults(db);
            owner.AppendEntity(h); tr.AddNewlyCreatedDBObject(h, true);
            h.Normal = Vector3d.ZAxis;
            h.Elevation = elevation;
            try { h.Layer = layer; } catch { }
            h.ColorIndex = 256;                  // ByLayer
            h.Associative = false;               // not associative: the item references nothing
            return h;
        }

        internal static bool Loop(Hatch h, IList<LayPt> l, double mmPerU)
        {
            return Loop(h, l, mmPerU, null);
        }

        /// <summary>
        /// One external loop; a loop with under three points or no area is left out.
        /// </summary>
        internal static bool Loop(Hatch h, IList<LayPt> l, double mmPerU, IList<double> bulges)
        {
            // Skips null loops, loops with fewer than three points, and loops under 1 square unit
            // of area in the input units.
            if (l == null || l.Count < 3 || CarParkGeom.Area(l) < 1.0) return false;
            try
            {
                // the vertices and their bulges must stay index-aligned
                var pts = new Point2dCollection();
                var bul = new DoubleCollection();
                for (int i = 0; i < l.Count; i++) { pts.Add(new Point2d(l[i].X / mmPerU, l[i].Y / mmPerU)); bul.Add(bulges != null && i < bulges.Count ? bulges[i] : 0); }
                // The first point is repeated with a zero bulge to close the loop, so a four-point
                // loop is sent as five vertices.
                pts.Add(new Point2d(l[0].X / mmPerU, l[0].Y / mmPerU)); bul.Add(0);
                h.AppendLoop((int)HatchLoopTypes.External, pts, bul);
                return true;
            }
            catch (System.Exception ex) { Fault.Note("CarParkDraw — a loop was left out", ex); return false; }
        }

        /// <summary>
        /// Tags a hatch with its item's identity so it is counted.
        /// </summary>
        internal static void Ident(Transaction tr, Database db, Hatch h, BorderItem it)
        {
            if (h == null || it == null || string.IsNullOrEmpty(it.BlockId)) return;
            try
            {
                HatchPlacer.EnsureRegApp(db, tr);
                string head, flav, look, g;
                LandscapeSuite.Core.CountEngine.SplitVariantKey(it.VariantKey, out head, out flav, out look, out g);
                string vid = null;
                try { vid = LandscapeSuite.Data.Db.VariantIdFor(it.BlockId, it.VariantKey); } catch { }
                ((DBObject)h).XData = HatchPlacer.IdentityXData(it.BlockId, it.Name, head, flav, look, g, 0, null, vid, null);
            }
            catch (System.Exception ex) { Fault.Note("CarParkDraw — a surface was not given its item (it is not counted)", ex); }
        }

        // ---- reading a job's own pieces back ----

        /// <summary>
        /// A bay block's zones, read from its comment and placed in world mm.
        /// </summary>
        private static List<List<LayPt>> ZonesOf(Transaction tr, BlockReference br, double mmPerU)
        {
            try
            {
                var bt = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                string look = bt == null ? "" : CarParkBayBlock.LookOf(bt.Comments);
                int at = look.IndexOf("zn=", StringComparison.Ordinal);
                if (at < 0) return null;
                var abcd = CarParkBayBlock.ParseQuad(bt.Comments);
                if (abcd == null) return null;
                string words = look.Substring(at + 3);
                int cut = words.IndexOf('|');
                if (cut >= 0) words = words.Substring(0, cut);
                double W = abcd[1].X - abcd[0].X;
                if (W < 1) return null;
                if (mmPerU <= 0) mmPerU = 1;
                var m = br.BlockTransform;
                var zones = new List<List<LayPt>>();
                Func<LayPt, LayPt> wp = p => { var w = new Point3d(p.X, p.Y, 0).TransformBy(m); return new LayPt(w.X * mmPerU, w.Y * mmPerU); };
                foreach (string word in words.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] p = word.Split(':');
                    double a, b;
                    if (p.Length != 2 || !double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out a) || !double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out b)) continue;
                    Func<double, LayPt> Nf = x => new LayPt(x, abcd[0].Y + (abcd[1].Y - abcd[0].Y) * (x - abcd[0].X) / W);
                    Func<double, LayPt> Sf = x => abcd[3] + (abcd[2] - abcd[3]) * ((x - abcd[0].X) / W);
                    zones.Add(new List<LayPt> { wp(Nf(a)), wp(Nf(b)), wp(Sf(b)), wp(Sf(a)) });
                }
                return zones.Count > 0 ? zones : null;
            }
            catch (System.Exception ex) { Fault.Note("CarParkDraw.ZonesOf", ex); return null; }
        }

        /// <summary>
        /// The car park's own drawn pieces in the owner, read back.
        /// </summary>
        public static Drawn Read(Transaction tr, BlockTableRecord owner, string carParkId, double mmPerU)
        {
            var o = new Drawn();
            foreach (ObjectId id in owner)
            {
                Entity e;
                try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                if (e == null) continue;
                var t = CarParkIdentity.Read(e);
                if (t == null || t.CarParkId != carParkId) continue;
                ReadOne(tr, id, e, t, mmPerU, o, true);
            }
            return o;
        }

        /// <summary>
        /// Entities with these roles are kept only as ids in Dressing, to be cleared or replaced,
        /// and are never rebuilt into pieces.
        /// </summary>
        public static readonly System.Collections.Generic.HashSet<string> DressRoles = new System.Collections.Generic.HashSet<string>
        {
            "surface", "border", "stop", "symbol", "word", "kerb", "tree", "fill"
        };

        /// <summary>
        /// Turns one tagged entity into a typed piece in millimetres. Zones and bays are rebuilt
        /// from their block references using the tag's flip, and islands from their block's
        /// outline. Older polyline pieces need at least four points for a bay or three for an
        /// island, and are marked Legacy. Pave, line and arrow roles are ignored. The zones flag
        /// decides whether a bay's own zones are read back from its block.
        /// </summary>
        public static void ReadOne(Transaction tr, ObjectId id, Entity e, CarParkIdentity.Tag t, double mmPerU, Drawn o, bool zones)
        {
            if (DressRoles.Contains(t.Role)) { o.Dressing.Add(id); return; }
            bool bay = CarParkTypes.IsBay(t.Role), island = CarParkTypes.IsIsland(t.Role);
            if (t.Role == "zone")
            {
                var zr = e as BlockReference;
                var zq = zr == null ? null : CarParkBayBlock.QuadOf(tr, zr, mmPerU, t.Flip);
                if (zq != null) o.Pieces.Add(new TypedPiece { Role = "zone", Id = t.BayId, TagType = t.TypeId, Q = zq, Elevation = zr.Position.Z, Old = id });
                return;
            }
            if (!bay && !island) return;
            var br = e as BlockReference;
            if (br != null)
            {
                if (!bay)
                {
                    var q = CarParkIslandBlock.OutlineOf(tr, br, mmPerU);
                    if (q != null) o.Pieces.Add(new TypedPiece { Role = t.Role, Id = t.BayId, TagType = t.TypeId, Q = q, Elevation = br.Position.Z, Old = id });
                    return;
                }
                var q2 = CarParkBayBlock.QuadOf(tr, br, mmPerU, t.Flip);
                if (q2 == null) return;
                o.Pieces.Add(new TypedPiece { Role = t.Role, Id = t.BayId, TagType = t.TypeId, Q = q2, Elevation = br.Position.Z, Old = id, Zones = zones ? ZonesOf(tr, br, mmPerU) : null });
                return;
            }
            var pl = e as Polyline;
            if (pl == null || pl.NumberOfVertices < (bay ? 4 : 3)) return;
            var q3 = new List<LayPt>();
            for (int i = 0; i < pl.NumberOfVertices; i++) { Point2d v = pl.GetPoint2dAt(i); q3.Add(new LayPt(v.X * mmPerU, v.Y * mmPerU)); }
            List<LayPt> od;
            if (!bay) od = q3;
            else { od = new List<LayPt> { q3[0], q3[3], q3[2], q3[1] }; }
            if (bay && !pl.Closed)
            {
                // An open parallel bay, found by role or type id, starts one corner later instead:
                // p1, p2, p3, p0.
                if (t.Role == "par" || t.TypeId == "cpt-bay-parallel")
                    od = new List<LayPt> { q3[1], q3[2], q3[3], q3[0] };
            }
            o.Pieces.Add(new TypedPiece { Role = t.Role, Id = t.BayId, TagType = t.TypeId, Q = od, Elevation = pl.Elevation, Old = id, Legacy = true });
        }

        /// <summary>
        /// A piece to draw or one read back. Old holds the entity it came from, Legacy marks one
        /// read from a plain polyline, Type is filled in by Dress, and Zones holds the bay's own
        /// zone quads.
        /// </summary>
        public sealed class TypedPiece { public string Role = "", Id = "", TagType = ""; public List<LayPt> Q; public double Elevation; public ObjectId Old = ObjectId.Null; public bool Legacy; public CarParkType Type; public List<List<LayPt>> Zones; }
        /// <summary>
        /// The result of reading: pieces to redraw, and the ids of the dressing entities that go
        /// with them.
        /// </summary>
        public sealed class Drawn
        {
            public List<TypedPiece> Pieces = new List<TypedPiece>();
            public List<ObjectId> Dressing = new List<ObjectId>();
        }
    }
}
