using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Data;
using LandscapeSuite.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Drawing
{
    /// <summary>Places a database block where the user says, with a preview and one Ctrl+Z.</summary>
    public static partial class BlockPlacer
    {
        /// <summary>
        /// FROM A POINT: place the piece by clicking a point. A live ghost follows the cursor and each
        /// click drops one, measured from the point read as the thing it is.
        /// </summary>
        internal static PlacingOutcome PlaceFromPoint(Document doc, WayPane panel, PlacingType t,
                                                       Prepared pr)
        {
            var o = new PlacingOutcome();
            Editor ed = doc.Editor;
            var v = panel.PlaceV;
            PieceFacts f = t.Piece;
            bool piece = f != null;
            // Scale of the drawing — mm across one drawing unit. A millimetre drawing → 1; a metre one → 1000.
            double mmPerU = pr.MPerU * 1000.0;
            // The negated test also catches NaN. A zero, negative or NaN scale falls back to 1 mm
            // per unit, so later multiplications never divide the plan into nothing.
            if (!(mmPerU > 0)) mmPerU = 1.0;             // guard
            double ucs = UcsDeg(ed);
            Matrix3d plusZ = Matrix3d.Identity;
            // With no current UCS readable, the identity matrix stands, so UCS and WCS are treated
            // as the same.
            try { plusZ = ed.CurrentUserCoordinateSystem; } catch { /* none → WCS */ }
            // The inverse takes WCS points into the UCS. GetPoint's base point must be given in
            // UCS.
            Matrix3d toUcs = plusZ.Inverse();
            // THE PIECE'S FOOTPRINT IN MILLIMETRES — the thing the gap is kept FROM.
            // Zero when unread → the gap is kept from the CENTRE.
            double footprintMm = piece ? FootprintMm(doc, f, pr) : 0d;
            double placedMm = FromPoint.PlacedSizeMm(t, footprintMm);
            bool placedKnown = placedMm > 0;
            // ONE BATCH — ONE «Undo» STEP.
            string batch = piece ? PieceTag.NewRunId() : null;
            panel.SetCount(0);
            panel.SetFoot("Click the Point · Esc Ends", false);
            panel.SetReadout("From a Point: click the point (a manhole, a tree, a corner).", false, null);
            Focus();
            PointBase B = PickPoint(doc, "\n" + Brand.LinePrefix + " Place From a Point · "
                + pr.Disp + " — click the point (a manhole, a tree, a corner): ", mmPerU, pr.Unit, out string kw);
            if (!string.IsNullOrEmpty(kw)) { if (kw == "PAct") o.Acted = true; else o.Keyword = kw; return o; }
            if (B == null) { o.Cancelled = true; return o; }
            var clear = PlacingKeepClear.For(doc, panel, t, pr);
            var gh = new RunGhost { RotDeg = PlaceTurn.WayStartDeg("place", ucs) };
            PieceGhost pg = piece ? new PieceGhost(pr, t) { Clearance = clear } : null;
            var grow = piece ? null : new GhostGrowth(true);           // a PLANT's ghost grows
            Point3d cp = new Point3d(B.X, B.Y, B.Z);
            double dir = ucs, turn = 0;
            Point3d at = cp;
            PieceSpot spot = null;
            string shownKey = null, saidKey = null;
            bool picking = false;                       // a reference sits under the cursor — the ghost hides
            // This dereferences f without a check. It is only called when piece is true, so f is
            // non-null there.
            Func<Point3d, double, PieceSpot> spotOf = (p, d) => {
                double plain = f.FrontIsPlusX ? ucs : ucs - 90;
                // A PIECE with a front keeps the user's turn on top of its facing.
                double face = f.HasFront ? FromPoint.FacingDeg(v.Facing, d, plain) + turn : plain;
                return new PieceSpot { P = p, FacingDeg = RunStations.Norm(face) };
            };
            Action<bool> show = force => {
                // While a new reference is being picked the ghost stays hidden, even if a value
                // change or turn asks for a redraw.
                if (picking) return;
                // The returned direction is fed back in on the next call, so the facing carries
                // over between cursor moves.
                dir = FromPoint.Lay(B, v, cp.X, cp.Y, ucs, dir,
                    placedMm, mmPerU,
                    out double px, out double py);
                at = new Point3d(px, py, B.Z);
                if (piece) spot = spotOf(at, dir);
                // A PLANT's size alone can move instead → its growth stage is part of the key.
                string key = px.ToString("R") + "|" + py.ToString("R") + "|" + (spot != null ? spot.FacingDeg.ToString("R") : "")
                    + "|" + (grow != null ? grow.Stage : 0);
                // Forced calls redraw even when the key is unchanged. They come after a value
                // change, a turn, a new base or a placement.
                if (force || key != shownKey) {
                    shownKey = key;
                    // The force flag is passed through so the piece ghost redraws itself, not only
                    // when the spot changed.
                    if (piece) pg.Draw(new List<PieceSpot> { spot }, null, WireKind.Off, force, 0);
                    else {
                        var one = new RunResult();
                        // Z is the REFERENCE Z (plan).
                        one.Pieces.Add(new RunPiece { X = px, Y = py });
                        gh.Show(one, B.Z,
                            n => pr, null, clear.Rings(new[] { at }, 0), n => grow.Factor(t), 0);
                        // Only a forced change asks the run ghost to redraw the screen; cursor
                        // moves rely on the ghost's own update.
                        if (force) gh.Redraw();
                    }
                }
                double live = FromPoint.UcsAngle(dir, ucs);
                panel.SetPointLive(live);
                // The STATUS and the LIVE line — which MEASURE is on and what that MEASURE IS, in words.
                string words = FromPoint.StatusLine(v.DistanceMm, v.Measure, live, o.Placed, pr.Unit) + "\n"
                    + FromPoint.LiveLine(v.DistanceMm, v.Measure, B, live, o.Placed, pr.Unit);
                // THE GAP LINE — live, NAMED here, never silent.
                string gapLine = FromPoint.GapLine(v.DistanceMm, v.Measure, B.SizeMm, placedMm,
                    placedKnown, pr.Unit);
                // A PLANT measured by clear gap says why its spread is what it is.
                string spreadLine = !piece && !string.IsNullOrEmpty(t.SpreadWhy)
                    && v.Measure == PointMeasure.ClearGap ? t.SpreadWhy : null;
                string all = words + (gapLine != null ? "\n" + gapLine : "")
                    + (spreadLine != null ? "\n" + spreadLine : "");
                string said = grow != null ? grow.Words(t, pr.Unit)
                    : f.IsLight ? f.BeamWords(pr.Unit) : null;
                // The readout is pushed to the panel only when its text or the spoken words
                // change. This keeps cursor moves from rewriting the panel on every point-monitor
                // event.
                string boxed = all + "|" + said;
                if (boxed != saidKey) { saidKey = boxed; panel.SetReadout(all, spreadLine != null, said); }
            };
            PointMonitorEventHandler monitor = null;
            Action<string> reshape = null;
            Action<double> onTurn = null;
            TurnKeys turnKeys = null;
            // Turning needs a piece with a front that is not a light. Plants and lights only take
            // the Facing value.
            bool turns = piece && !f.IsLight && f.HasFront;        // a tree stands still — a Facing only
            try
            {
                // Handlers that run from events swallow and note their faults, so a failed redraw
                // never throws into the panel or the editor.
                if (grow != null) grow.Stepped = () => { try { show(true); } catch (System.Exception ex) { Fault.Note("PlaceFromPoint — the ghost did not grow", ex); } };
                reshape = what => { try { show(true); } catch (System.Exception ex) { Fault.Note("PlaceFromPoint — the value did not reach the ghost", ex); } };
                v.Changed += reshape;
                if (turns)
                {
                    // The turn accumulates on top of the facing. Ctrl keys add 180 or 90 degrees
                    // through the same path.
                    onTurn = deg => { turn += deg; try { show(true); } catch { } };
                    panel.TurnAsked += onTurn;
                    turnKeys = new TurnKeys(panel, () => onTurn(180), () => onTurn(90), true);
                }
                // THE RUBBER-BAND GHOST: preview follows the cursor (typed keystrokes also pass through here).
                monitor = (s, e) => { try { cp = e.Context.ComputedPoint; show(false); } catch { } };
                // The ghost is drawn once before the monitor is attached, so it shows even before
                // the cursor moves.
                show(true);
                ed.PointMonitor += monitor;
                while (true)
                {
                    panel.SetFoot("Click to Place One · Point: New Point", false);
                    var opt = new PromptPointOptions("");
                    opt.SetMessageAndKeywords("\n" + Brand.LinePrefix + " " + FromPoint.Prompt(
                        v.DistanceMm, v.Measure, B, pr.Unit, null), "Point");
                    opt.UseBasePoint = true;
                    // B is held in WCS and is converted here. Without this, the dashed rubber line
                    // would start from the wrong place under a rotated UCS.
                    opt.BasePoint = new Point3d(B.X, B.Y, B.Z).TransformBy(toUcs);   // the base point is given in UCS
                    opt.UseDashedLine = true;
                    Quiet(opt.Keywords);
                    var pr2 = ed.GetPoint(opt);
                    if (pr2.Status == PromptStatus.Keyword && pr2.StringResult == "Point")
                    {
                        // The REFERENCE is replaced — «the point is replaced».
                        ed.PointMonitor -= monitor;
                        if (piece) pg.Clear(); else gh.Clear();
                        panel.SetFoot("Click the Point · Esc Ends", false);
                        picking = true;
                        PointBase again;
                        string againKw;
                        // The finally resets picking, so an exception in the pick cannot leave the
                        // ghost hidden for good.
                        try { again = PickPoint(doc, "\n" + Brand.LinePrefix + " Click the point: ", mmPerU, pr.Unit, out againKw); }
                        finally { picking = false; }
                        if (!string.IsNullOrEmpty(againKw))
                        {
                            if (againKw == "PAct") o.Acted = true; else o.Keyword = againKw;
                            return o;
                        }
                        // A cancelled re-pick returns null, and the old base is kept.
                        if (again != null) B = again;
                        ed.PointMonitor += monitor;
                        show(true);
                        continue;
                    }
                    if (pr2.Status == PromptStatus.Keyword && pr2.StringResult == "PAct") { o.Acted = true; return o; }
                    if (pr2.Status == PromptStatus.Keyword) { o.Keyword = pr2.StringResult; return o; }
                    // Escape or Enter counts as a cancel only when nothing was placed in this run.
                    if (pr2.Status != PromptStatus.OK) { o.Cancelled = o.Placed == 0; return o; }

                    Point3d w = pr2.Value;                              // continuous pick
                    // GetPoint returns UCS coordinates. The ghost and inserts work in WCS, so the
                    // pick is moved back before the spot is laid.
                    cp = w.TransformBy(plusZ);
                    // The spot is laid again from the exact clicked point, so the insert matches
                    // the click rather than the last monitor position.
                    show(false);
                    // The ghost is cleared before inserting so it does not sit over the new
                    // entity. Every piece insert shares the batch id, which is what makes one
                    // Ctrl+Z undo them all.
                    if (piece) { pg.Clear(); o.Placed += InsertSpots(doc, pr, t, new[] { spot }, batch, WireKind.Off, null); }
                    else { gh.Clear(); o.Placed += Insert(doc, pr, new[] { at }, gh.RotDeg); }
                    panel.SetCount(o.Placed);
                    clear.Placed(new[] { at });                 // KEEP CLEAR: this one is no longer ghost, it is a neighbour
                    // The base may move to the placed item depending on BaseFollows. The placed
                    // size lets the next gap be measured from its edge.
                    B = FromPoint.After(B, v.BaseFollows, at.X, at.Y, at.Z, placedMm, pr.Disp, !piece);
                    saidKey = null;                             // a new base is ALWAYS spoken of
                    show(true);
                }
            }
            finally
            {
                // Every subscription is undone on each exit path. Keyword returns and cancels
                // leave through here as well.
                if (reshape != null) v.Changed -= reshape;
                if (monitor != null) { try { ed.PointMonitor -= monitor; } catch { } }
                if (onTurn != null) { try { panel.TurnAsked -= onTurn; } catch { } }
                if (turnKeys != null) turnKeys.Dispose();
                try { if (piece) pg.Clear(); else gh.Clear(); } catch { }
                // Called even when no piece was placed.
                clear.Done();               // on every exit — Escape / Enter included
                if (grow != null) grow.Dispose();
                // The closing summary is written only when something was placed.
                if (o.Placed > 0)
                    try { ed.WriteMessage("\n" + Brand.LinePrefix + " Place From a Point · {0} × {1} · one Ctrl+Z takes them all back.\n",
                        o.Placed, pr.Disp); }
                    catch { }
            }
        }

        /// <summary>
        /// THE POINT READ AS THE THING IT IS. The pick reads what lies under the cursor — a circle or a
        /// block — for its exact points, its centre and its SIZE; a plain point otherwise.
        /// </summary>
        static PointBase PickPoint(Document doc, string message, double mmPerU, string unit, out string kw)
        {
            kw = null;
            Editor ed = doc.Editor;
            var ask = new FarPointAsk(doc);
            PromptPointResult pr;
            Point3d got;
            do
            {
                var opt = new PromptPointOptions(message);
                Quiet(opt.Keywords);
                pr = ed.GetPoint(opt);
                if (pr.Status == PromptStatus.Keyword) { kw = pr.StringResult; return null; }
                if (pr.Status != PromptStatus.OK) return null;
                got = pr.Value;
                // THE POINT ASKED FOR, in WCS.
                try { got = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem); } catch { }
            } while (!ask.Accept(got));
            PointThing thing = null;
            // A failed read of the drawing falls back to a plain point instead of ending the
            // command.
            try { thing = ThingAt(doc, got, PickTol()); } catch (System.Exception ex) {
                Fault.Note("PlaceFromPoint — what lies under the click was not read (a plain point)", ex); }   // BASE, never CRASH
            PointBase B = FromPoint.BaseOf(thing, got.X, got.Y, got.Z, mmPerU);
            try { ed.WriteMessage("\n" + Brand.LinePrefix + " From " + B.Words(unit) + ".\n"); } catch { }
            return B;
        }

        /// <summary>How close to a thing's piece counts as a click ON it — the pick box, in drawing units.</summary>
        static double PickTol()
        {
            try
            {
                double viewH = Convert.ToDouble(Application.GetSystemVariable("VIEWSIZE"));
                Point2d screen = (Point2d)Application.GetSystemVariable("SCREENSIZE");   // pixel w×h
                int pick = Convert.ToInt32(Application.GetSystemVariable("PICKBOX"));    // PIXELS
                // The pick box in pixels is scaled by drawing units per pixel and never goes below
                // 3 px. For example, a view 100 units high on 1000 px with PICKBOX 5 gives 5 × 100
                // / 1000 = 0.5 units.
                if (screen.Y > 0 && viewH > 0) return Math.Max(3, pick) * viewH / screen.Y;
            }
            catch { /* the pick aperture not read → a bare tolerance */ }
            // When the system variables cannot be read, a near-zero tolerance means only a click
            // exactly on a thing counts.
            return 1e-6;
        }

        /// <summary>The database's own thing under a pick — its exact points, centre and SIZE.</summary>
        static PointThing ThingAt(Document doc, Point3d w, double tol)
        {
            var hits = new List<PointThing>();
            var nameOf = new Dictionary<PointThing, string>();   // the Suite block's id — what Classify asks for
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
                RXClass circleClass = RXObject.GetClass(typeof(Circle));
                RXClass reflClass = RXObject.GetClass(typeof(BlockReference));
                foreach (ObjectId id in ms)
                {
                    try
                    {
                        // An id whose class cannot be read is skipped rather than treated as a
                        // hit.
                        if (id.ObjectClass == null) continue;
                        if (id.ObjectClass.IsDerivedFrom(circleClass))
                        {
                            // THE CIRCLE'S DIAMETER IS ITS OWN SIZE; ITS CENTRE IS ITS POINT.
                            var c = tr.GetObject(id, OpenMode.ForRead) as Circle; if (c == null) continue;
                            // A click inside the disc, or within tol of its rim, counts as a hit
                            // on the circle.
                            if (Math.Sqrt((c.Center.X - w.X) * (c.Center.X - w.X) + (c.Center.Y - w.Y) * (c.Center.Y - w.Y)) > c.Radius + tol) continue;
                            hits.Add(new PointThing { X = c.Center.X, Y = c.Center.Y, Z = c.Center.Z, MidX = c.Center.X, MidY = c.Center.Y, SizeU = 2.0 * c.Radius, IsCircle = true });
                        }
                        else if (id.ObjectClass.IsDerivedFrom(reflClass))
                        {
                            var r = tr.GetObject(id, OpenMode.ForRead) as BlockReference; if (r == null) continue;
                            Extents3d ext; double blockSize = 0; double cx = r.Position.X, cy = r.Position.Y;
                            if (LandscapeSuite.Core.SafeExtents.TryGet(r, out ext))
                            {
                                // A click outside the padded extents still hits the block when it
                                // lies within tol of the insertion point.
                                if (w.X < ext.MinPoint.X - tol || w.X > ext.MaxPoint.X + tol || w.Y < ext.MinPoint.Y - tol || w.Y > ext.MaxPoint.Y + tol)
                                    if (Math.Sqrt((r.Position.X - w.X) * (r.Position.X - w.X) + (r.Position.Y - w.Y) * (r.Position.Y - w.Y)) > tol) continue;
                                // The size is the larger of width and height, so a long block
                                // reads as its long side.
                                blockSize = Math.Max(ext.MaxPoint.X - ext.MinPoint.X, ext.MaxPoint.Y - ext.MinPoint.Y);
                                cx = (ext.MinPoint.X + ext.MaxPoint.X) / 2.0; cy = (ext.MinPoint.Y + ext.MaxPoint.Y) / 2.0;
                            }
                            // X/Y is the insertion point and MidX/MidY is the extents centre.
                            // Without readable extents both fall back to the insertion point with
                            // size 0.
                            var thing = new PointThing { X = r.Position.X, Y = r.Position.Y, Z = r.Position.Z, MidX = cx, MidY = cy, SizeU = blockSize };
                            // Block ids are kept aside and classified only for the one chosen hit,
                            // not for every block under the click.
                            if (HatchPlacer.TryReadBlockId(r, out string likelyId) && !string.IsNullOrEmpty(likelyId))
                            {
                                // The Suite's OWN block NAMES ITSELF — its id is classified after the hit is chosen.
                                nameOf[thing] = likelyId;
                                thing.Suite = true;
                                // A PLANT BLOCK CARRIES ITS REAL NAME on LS_PLANT.
                                try
                                {
                                    var xd = r.GetXDataForApplication("LS_PLANT");
                                    // The plant name is the third XData value, and is only read
                                    // when at least three values are present.
                                    if (xd != null) { var va = xd.AsArray(); if (va.Length > 2) thing.Name = va[2].Value as string; }
                                }
                                catch { /* a block that carries none keeps no name */ }
                            }
                            else
                            {
                                // NOT Suite: a block pointed at is named by its own block definition.
                                try { thing.Name = ((BlockTableRecord)tr.GetObject(r.DynamicBlockTableRecord, OpenMode.ForRead)).Name; }
                                catch { thing.Name = "block"; }
                            }
                            hits.Add(thing);
                        }
                    }
                    catch { /* an erased pick target → not a thing */ }
                }
                // The transaction is only read from. Committing ends it normally.
                tr.Commit();
            }
            var hit = FromPoint.Hit(w.X, w.Y, hits, tol);
            // The classified id marks the hit as a plant when its second part is "ss". An empty
            // name falls back to the class name, or to a generic label.
            if (hit != null && nameOf.TryGetValue(hit, out string blockId)) { var q = PlacingKinds.Of(blockId); hit.Plant = q[1] == "ss"; if (string.IsNullOrWhiteSpace(hit.Name)) hit.Name = string.IsNullOrWhiteSpace(q[0]) ? "the Suite item" : q[0]; }
            return hit;
        }

        /// <summary>
        /// THE PIECE'S FOOTPRINT IN MILLIMETRES — the ONE figure the gap is kept from.
        /// </summary>
        static double FootprintMm(Document doc, PieceFacts f, Prepared pr)
        {
            try
            {
                double mmPerU0 = pr.MPerU * 1000.0;
                // A piece's own span comes first, when it has one.
                if (!f.IsLight && f.SpanM > 0) return f.SpanM * 1000.0;
                double del = 0;
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord bd = (BlockTableRecord)tr.GetObject(pr.Btr, OpenMode.ForRead);
                    Extents3d bx = new Extents3d(); bool any = false;
                    foreach (ObjectId id in bd)
                    {
                        Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (e == null) continue;
                        // A LIGHT'S BEAM LAYERS ARE NOT ITS FOOTPRINT.
                        if (f.IsLight && BeamLayers.IsBeamLayer(e.Layer)) continue;
                        // The extents start from the first readable entity, so an empty default
                        // extents never enters the union.
                        if (SafeExtents.TryGet(e, out Extents3d eb)) { if (any) bx.AddExtents(eb); else bx = eb; any = true; }
                    }
                    tr.Commit();
                    if (any) del = Math.Max(bx.MaxPoint.X - bx.MinPoint.X, bx.MaxPoint.Y - bx.MinPoint.Y);
                }
                // Block-definition units times insert scale times mm per unit. For example, 0.5
                // units × scale 2 × 1000 gives 1000 mm. An empty definition gives 0, which means
                // measuring from the centre.
                return del > 0 ? del * pr.Scale * mmPerU0 : 0;
            }
            catch (System.Exception ex) { Fault.Note("PlaceFromPoint — the piece's footprint was not read (measured from its centre)", ex); return 0; }
        }

        /// <summary>The shared generic block — a unit construction ring. One block, many inserts.</summary>
        internal static ObjectId EnsureGenericBlock(Database db, Transaction tr)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (bt.Has("LS_PLANT_GENERIC"))
            {
                ObjectId bid = bt["LS_PLANT_GENERIC"];
                // An erased record of the same name is not reused; a fresh one is added.
                if (!bid.IsErased) return bid;
            }
            bt.UpgradeOpen();
            var btr = new BlockTableRecord { Name = "LS_PLANT_GENERIC", Origin = Point3d.Origin };
            ObjectId newId = bt.Add(btr);
            tr.AddNewlyCreatedDBObject(btr, true);
            // A radius of 0.5 gives a diameter of 1, so the insert scale equals the drawn diameter
            // in drawing units.
            var ring = new Circle(Point3d.Origin, Vector3d.ZAxis, 0.5);   // unit ring; scale on insert
            ring.SetDatabaseDefaults(db);
            ring.Layer = "0";
            // Colour ByBlock on layer 0 lets each insert take its colour and layer from the
            // reference.
            ring.ColorIndex = 0;   // ByBlock
            btr.AppendEntity(ring);
            tr.AddNewlyCreatedDBObject(ring, true);
            return newId;
        }

        internal static Prepared PrepareGeneric(Document doc, PlacingType t, string dwgU)
        {
            if (t == null) return null;
            Editor ed = doc.Editor; Database db = doc.Database;
            // When the layer state check fails, nothing is prepared and the caller gets null.
            if (!SayLayerState(ed, db, t.Layer)) return null;
            double mpu = MetersPer(dwgU);
            // Symbol scale = spread diameter in drawing units: spread m → mm → ÷ (mm per unit).
            double spacingMm = t.DensityPerM2 > 0 ? PlantDensity.SpacingMetresFor(t.DensityPerM2) * 1000.0 : 0;
            double baseDia = DrawAs.GenericSpreadMm(t.SpreadM, spacingMm, out string genericWhy);
            // A reason already on the type is never overwritten.
            if (genericWhy != null && string.IsNullOrEmpty(t.SpreadWhy)) t.SpreadWhy = genericWhy;
            ObjectId bid; ObjectId layerId; double symScale;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                bid = EnsureGenericBlock(db, tr);
                layerId = LayerState.Ensure(db, tr, t.Layer, 0);
                tr.Commit();
            }
            // mm → m → drawing units. For example, a 600 mm spread in a millimetre drawing (0.001
            // m per unit) gives a scale of 600.
            symScale = (baseDia / 1000.0) / mpu;      // unit diameter 1 → drawing units
            var def = new BlockDef { Id = t.ItemId, Name = "LS_PLANT_GENERIC", PlacementSize = string.IsNullOrEmpty(t.Size) ? null : t.Size, SymbolId = null };
            return new Prepared { Def = def, Disp = t.Name ?? "", Btr = bid, Layer = layerId,
                                  Scale = symScale, GhostR = (symScale / 2.0), MPerU = mpu, Unit = dwgU };
        }

        /// <summary>Insert the generic block at each point, each with its identity XData.</summary>
        internal static int InsertKeep(Transaction tr, Database db, Prepared pr,
                                       IList<Point3d> pts, List<ObjectId> ids, double rotDeg = 0)
        {
            int n = 0;
            var btr = (BlockTableRecord)tr.GetObject(pr.Btr, OpenMode.ForRead);
            // Opened for write even on a locked layer, and refused if the space is erased.
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite, false, true);
            HatchPlacer.EnsureRegApp(db, tr);
            foreach (Point3d p in pts)
            {
                var br = new BlockReference(p, pr.Btr)
                {
                    ScaleFactors = new Scale3d(pr.Scale),       // Diameter = spread: diameter follows spread
                    Rotation = RunStations.Norm(rotDeg) * Math.PI / 180.0
                };
                if (!pr.Layer.IsNull) br.LayerId = pr.Layer;
                space.AppendEntity(br);
                tr.AddNewlyCreatedDBObject(br, true);
                // Attributes are filled only after the reference is in the database and the
                // transaction.
                FillAttributes(tr, btr, br, pr.Def, null);
                // IDENTITY XData
                br.XData = HatchPlacer.IdentityXData(pr.Def.Id, pr.Disp, pr.Def.PlacementSize,
                    pr.Def.PlacementApp, pr.Def.PlacementPattern, pr.Def.PlacementFinish,
                    -1, pr.Def.SymbolId, HatchPlacer.VariantIdOf(pr.Def), null);
                // The id is valid here because the reference was appended above.
                if (ids != null) ids.Add(br.ObjectId);
                n++;
            }
            return n;
        }
    }
}
