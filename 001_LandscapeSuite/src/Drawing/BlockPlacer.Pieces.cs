/*
 * Places landscape symbols as block references in the drawing's current space and reads back the
 * ones already there. PreparePiece resolves a piece's block definition, layer, scale and ghost
 * radius into a Prepared. PanelPiece picks a placing routine from the panel's way and switches,
 * and those routines hand that Prepared to InsertSpots, which opens one transaction and lets
 * InsertIn write each block's attributes, identity XData, run tag and stamp. PlantsStanding
 * supplies the list that Grown and Reach use to turn the ghost's distance from existing plants
 * into readout text. SwapGenerics puts a prepared real symbol in place of generic plant blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.UI;

namespace LandscapeSuite.Drawing
{
    /// Placing plants, pieces and lights in the drawing: preparing the symbol,
    /// dragging it into place and recording each placement on the block it put down.
    public static partial class BlockPlacer
    {
        /// Replaces every generic plant carrying this item id with the real
        /// symbol, at the same spot and rotation. Returns how many were put in.
        internal static int SwapGenerics(Document doc, string itemId, Prepared real)
        {
            // Missing input is not an error here: the caller simply gets zero swaps.
            if (doc == null || real == null || string.IsNullOrEmpty(itemId)) return 0;
            var db = doc.Database;
            var inserted = 0;
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    // With no generic definition in the drawing no reference can point at it, so
                    // the transaction is committed empty.
                    if (!bt.Has("LS_PLANT_GENERIC")) { tr.Commit(); return 0; }
                    var wear = bt["LS_PLANT_GENERIC"];
                    var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId,
                        OpenMode.ForRead);

                    // Matches are collected first and changed only in the second loop, so the
                    // space is not modified while it is being enumerated.
                    var put = new List<KeyValuePair<ObjectId, Point3d>>();
                    var ang = new Dictionary<ObjectId, double>();
                    foreach (ObjectId id in space)
                    {
                        // The class test on the ObjectId skips non-block entities without opening
                        // them.
                        if (id.ObjectClass == null || !id.ObjectClass.IsDerivedFrom(
                            RXObject.GetClass(typeof(BlockReference)))) continue;
                        var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (br == null || br.BlockTableRecord != wear) continue;
                        string bid;
                        // Only generics whose identity XData names this item id (case-insensitive)
                        // are swapped; generics of other plants stay.
                        if (!HatchPlacer.TryReadBlockId(br, out bid)
                            || !string.Equals(bid, itemId, StringComparison.OrdinalIgnoreCase))
                            continue;
                        put.Add(new KeyValuePair<ObjectId, Point3d>(id, br.Position));
                        // The rotation is stored in degrees, the form passed to InsertKeep below.
                        ang[id] = br.Rotation * 180.0 / Math.PI;
                    }
                    foreach (var w in put)
                    {
                        // Each generic is erased and its replacement inserted in the same
                        // transaction, so committing once keeps both changes together.
                        tr.GetObject(w.Key, OpenMode.ForWrite).Erase();
                        inserted += InsertKeep(tr, db, real,
                            new[] { w.Value }, null, ang[w.Key]);
                    }
                    tr.Commit();
                }
                if (inserted > 0)
                    doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " {0} generic plant(s) of {1} now wear the symbol picked.\n",
                        inserted, real.Disp);
            }
            catch (System.Exception ex)
            {
                // An exception skips the Commit; the disposed transaction rolls back, which is why
                // the note says the generics kept their circle.
                Fault.Note("BlockPlacer.SwapGenerics — the generic plants kept their circle", ex);
            }
            return inserted;
        }

        /// The plants standing: where each sits and how far it reaches, read
        /// off its own extents, with the name its plant data carries.
        internal static List<Standing> PlantsStanding(Document doc)
        {
            // On failure the method still returns whatever was collected before the fault,
            // possibly an empty list.
            var got = new List<Standing>();
            try
            {
                var db = doc.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId,
                        OpenMode.ForRead);
                    var brCls = RXObject.GetClass(typeof(BlockReference));
                    foreach (ObjectId id in space)
                    {
                        if (id.ObjectClass == null || !id.ObjectClass.IsDerivedFrom(brCls)) continue;
                        var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        string bid;
                        // Any block reference whose identity XData can be read counts as standing,
                        // not only references of one particular definition.
                        if (br == null || !HatchPlacer.TryReadBlockId(br, out bid)) continue;
                        double r = 0;
                        try
                        {
                            // Reach is half the larger side of the extents: a reference 3 by 2
                            // units across gets R = 1.5. When extents cannot be computed, the
                            // empty catch leaves R at 0.
                            var ext = br.GeometricExtents;
                            r = Math.Max(ext.MaxPoint.X - ext.MinPoint.X,
                                         ext.MaxPoint.Y - ext.MinPoint.Y) / 2.0;
                        }
                        catch { }
                        string nm = null;
                        try
                        {
                            // The name is the third value in the reference's LS_PLANT XData; fewer
                            // than three values, or a non-string there, leaves it null.
                            var xd = br.GetXDataForApplication("LS_PLANT");
                            if (xd != null)
                            {
                                var tv = xd.AsArray();
                                if (tv.Length > 2) nm = tv[2].Value as string;
                            }
                        }
                        catch { }
                        got.Add(new Standing { At = br.Position, R = r, ItemId = bid, Name = nm });
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                Fault.Note("BlockPlacer.PlantsStanding — the plants drawn were not read", ex);
            }
            return got;
        }

        /// <summary>
        /// Drops Z when passing a drawing point to the layout types.
        /// </summary>
        internal static LayPt P(Point3d p) { return new LayPt(p.X, p.Y); }

        /// <summary>
        /// Goes the other way and lays the point at Z = 0.
        /// </summary>
        internal static Point3d P3(LayPt p) { return new Point3d(p.X, p.Y, 0); }

        /// Hooks growth into the jig: the ghost's scale follows the growth
        /// factor, and the panel shows the growth words and the reach line
        /// whenever they change.
        internal static PanelBlockJig Grown(PanelBlockJig jig, WayPane panel,
            PlacingType t, Prepared pr, GhostGrowth grow, List<Standing> standing)
        {
            // The delegate is evaluated each time the jig asks, so the ghost's scale follows the
            // growth factor as it changes during the drag.
            jig.Grow = delegate { return grow.Factor(t); };
            jig.BaseScale = pr.Scale;
            // Captured by the closure below; holds the last text sent to the panel so unchanged
            // moves cost no panel update.
            string last = null;
            System.Action<Point3d> note = delegate(Point3d at)
            {
                // Reach is computed on every move because it depends on the spot; the growth words
                // depend only on the type and unit.
                string reach = Reach(t, pr, at, standing);
                string words = grow.Words(t, pr.Unit);
                if (reach != null) words = (words == null ? "" : words + "\n") + reach;
                string line = words ?? "";
                if (line == last) return;                       // nothing changed since
                last = line;
                int n = panel.Count;
                // Once something has been placed in this run, the hint reports the count; before
                // that it shows the type's SpreadWhy or the default click prompt.
                string hint = n > 0
                    ? n + " placed in this run · one Ctrl+Z takes them all back."
                    : (t.SpreadWhy ?? "Click in the drawing to place one; again for the next.");
                // The readout is flagged when there is a reach line, or when nothing is placed yet
                // and the type gives a SpreadWhy.
                panel.SetReadout(hint, reach != null
                    || (n == 0 && t.SpreadWhy != null), words);
            };
            jig.Moved = note;
            grow.Stepped = delegate
            {
                // Clearing the cache forces the next Moved call to rewrite the panel even if the
                // text for the spot would otherwise be judged unchanged.
                last = null;                // the words changed though the spot stayed
            };
            return jig;
        }

        /// The reach line: the earliest year this spot's spread meets a plant
        /// already standing, naming it; null when nothing stands near.
        private static string Reach(PlacingType t, Prepared pr, Point3d at, List<Standing> standing)
        {
            // No spread, or nothing standing, means no reach line at all.
            if (t == null || !(t.SpreadM > 0) || standing == null || standing.Count == 0) return null;
            // Drawing distances are converted to millimetres. With MPerU = 1 (metre units) one
            // unit becomes 1000 mm.
            double mmPerU = pr.MPerU * 1000.0;
            double halfSpreadMm = t.SpreadM * 1000.0 / 2.0;
            int year = int.MaxValue;
            string who = null;
            foreach (var s in standing)
            {
                double dx = s.At.X - at.X, dy = s.At.Y - at.Y;
                double distMm = Math.Sqrt(dx * dx + dy * dy) * mmPerU;
                double rMm = s.R * mmPerU;
                // A plant is ignored when its edge is beyond half the spread, or when it sits on
                // the very spot. Example: spread 4 m gives 2000 mm; a plant 2.5 m away with R 0.4
                // m has 2500 − 400 = 2100 > 2000, so it is skipped.
                if (distMm - rMm > halfSpreadMm || distMm < 1e-6) continue;
                int y = GhostAges.YearReaches(t, distMm, rMm);
                // Only non-negative years from YearReaches are counted; the lowest wins, so the
                // line names the plant reached first.
                if (y >= 0 && y < year)
                {
                    year = y;
                    // A plant with no name read from its XData is called "a plant".
                    who = s.Name ?? "a plant";
                }
            }
            return year != int.MaxValue ? GhostAges.ReachWords(year, who) : null;
        }

        /// Readies a piece's symbol for placing: its definition in the drawing,
        /// its layer, its scale to the drawing units and the ghost's radius.
        /// Null when the layer cannot be used or the source is missing.
        internal static Prepared PreparePiece(Document doc, PlacingType t, string dwgU)
        {
            var facts = t.Piece;
            var ed = doc.Editor;
            var db = doc.Database;
            // The rename below is made on the copy returned by ShallowCopy, not on the type's
            // SymDef object itself.
            var def = t.SymDef.ShallowCopy();
            if (!facts.KeepName) def.Name = "LS_P_*";
            double scale = 1.0;
            // Lights keep scale 1.0; only other pieces are scaled to the drawing.
            if (!facts.IsLight)
            {
                // Units come from the made block when there is one, else from the definition;
                // "unitless" means no unit conversion.
                string units = def.MadeBlock != null ? def.MadeBlock.Units : def.Units;
                if (units != null && units != "unitless")
                    scale = UnitScale.Factor(units, dwgU);
                if (facts.SpanM > 0)
                {
                    // The span divides by metres per unit of the symbol's units, or of the drawing
                    // when the symbol is unitless. Example: a unitless symbol in a drawing where
                    // MetersPer gives 1, with SpanM 1.8, ends at scale 1.8.
                    double metersPer = units != null && units != "unitless"
                        ? MetersPer(units) : MetersPer(dwgU);
                    scale *= facts.SpanM / metersPer;
                }
            }
            // The layer check runs before the transaction; a false result ends preparation with
            // null and nothing is written.
            if (!SayLayerState(ed, db, t.Layer)) return null;
            ObjectId btr, layer;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                bool made;
                // made reports whether EnsureBlockDef created the definition in this call; the
                // light branch below depends on it.
                btr = EnsureBlockDef(db, tr, def, (string)null, out made);
                layer = LayerState.Ensure(db, tr, t.Layer, 0);
                // A light with its cone on has the beam baked into the definition on a beam layer,
                // using the type's beam angle and throw.
                if (!btr.IsNull && facts.IsLight && facts.ConeOn)
                {
                    var beamLayer = LayerState.Ensure(db, tr, facts.BeamLayer ?? BeamLayers.Prefix, 8);
                    LightPlacer.BakeBeamIntoDefinition(tr, btr, beamLayer, facts.BeamDeg, facts.ThrowMm);
                }
                else if (!btr.IsNull && facts.IsLight && made)
                {
                    // A light with the cone off gets the bake call with a null layer and zero
                    // angle and throw, but only when its definition was just made.
                    LightPlacer.BakeBeamIntoDefinition(tr, btr, ObjectId.Null, 0, 0);
                }
                tr.Commit();
            }
            // A null definition id means the symbol's source could not be found; the user is told
            // why and null is returned.
            if (btr.IsNull)
            {
                ed.WriteMessage("\n" + Brand.LinePrefix + " " + SourceMissingWords(def) + "\n");
                return null;
            }
            double mPerU = MetersPer(dwgU);
            double ghostR = DefSpan(db, btr, null) * scale / 2.0;
            // When the definition reads no span, the ghost radius falls back to half a metre in
            // drawing units: with mPerU = 0.001 that is 500 units. Math.Max keeps a zero mPerU
            // from dividing by zero.
            if (ghostR <= 0) ghostR = 0.5 / Math.Max(1e-9, mPerU);
            return new Prepared
            {
                Def = def,
                Disp = t.Name ?? def.Name,
                Btr = btr,
                Layer = layer,
                Scale = scale,
                GhostR = ghostR,
                MPerU = mPerU,
                Unit = dwgU
            };
        }

        /// The current UCS's X axis in degrees; 0 when it cannot be read.
        internal static double UcsDeg(Editor ed)
        {
            try
            {
                // Maps the world X axis through the UCS matrix; its angle in the XY plane is the
                // UCS rotation. A UCS turned 30° gives 30, and Atan2 returns values from −180 to
                // 180.
                var ax = Vector3d.XAxis.TransformBy(ed.CurrentUserCoordinateSystem);
                return Math.Atan2(ax.Y, ax.X) * 180.0 / Math.PI;
            }
            catch { return 0; }
        }

        /// The starting turn for a way of placing, taken against the current
        /// UCS; 0 when it cannot be read.
        internal static double WayStart(Editor ed, string wayId)
        {
            try
            {
                var ax = Vector3d.XAxis.TransformBy(ed.CurrentUserCoordinateSystem);
                // The UCS X direction is passed to SquareToUcs before WayStartDeg works out the
                // start turn for the way id.
                return PlaceTurn.WayStartDeg(wayId, PlaceTurn.SquareToUcs(ax.X, ax.Y));
            }
            catch { return 0; }
        }

        /// Whether the symbol faces +X (also when the type carries no piece facts).
        internal static bool FrontPlusX(PlacingType t)
        {
            // A type with no piece facts is treated as facing +X.
            return t.Piece == null || t.Piece.FrontIsPlusX;
        }

        /// Inserts the spots in one transaction, wiring them in a chain when
        /// asked and handing the new handles to the optional record step.
        internal static int InsertSpots(Document doc, Prepared pr, PlacingType t,
            IList<PieceSpot> spots, string runId, WireKind wire,
            Action<Database, Transaction, List<string>> also = null)
        {
            var n = 0;
            var db = doc.Database;
            var handles = new List<string>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The space is opened for write with the locked-layer override set, so appending
                // works even when its layer is locked.
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite, false, true);
                n = InsertIn(db, tr, space, pr, t, spots, runId, handles);
                // Wiring needs at least two spots; it chains them in the order given, and Lazy is
                // passed as a flag to Chain.
                if (wire != WireKind.Off && spots.Count >= 2)
                {
                    WireRun.Chain(db, tr, space, spots.Select(s => s.P).ToList(),
                        wire == WireKind.Lazy);
                }
                if (also != null)
                {
                    // A failing record step is noted but not rethrown, so the blocks already
                    // inserted are still committed.
                    try { also(db, tr, handles); }
                    catch (System.Exception ex) { Fault.Note("InsertSpots — the run's record", ex); }
                }
                tr.Commit();
            }
            // The screen refresh happens after commit; a failure there is ignored because the
            // blocks are already saved.
            try { doc.Editor.UpdateScreen(); } catch { }
            return n;
        }

        /// Puts one block per spot into the space, with its attributes, its
        /// identity data, its run tag and its own stamp.
        internal static int InsertIn(Database db, Transaction tr, BlockTableRecord space,
            Prepared pr, PlacingType t, IList<PieceSpot> spots, string runId, List<string> handles)
        {
            var n = 0;
            // With no prepared symbol or no spots, nothing is inserted and zero is returned.
            if (pr == null || spots == null) return 0;
            // The facing rule is read once for the whole batch; RotationFor uses it to turn each
            // spot's facing into the block rotation.
            bool plusX = FrontPlusX(t);
            var def = (BlockTableRecord)tr.GetObject(pr.Btr, OpenMode.ForRead);
            // The registered application must exist before the identity XData is attached below.
            HatchPlacer.EnsureRegApp(db, tr);
            foreach (var s in spots)
            {
                var br = new BlockReference(s.P, pr.Btr)
                {
                    ScaleFactors = new Scale3d(pr.Scale),
                    Rotation = RunStations.RotationFor(s.FacingDeg, plusX) * Math.PI / 180.0
                };
                if (!pr.Layer.IsNull) br.LayerId = pr.Layer;
                space.AppendEntity(br);
                tr.AddNewlyCreatedDBObject(br, true);
                // Attributes are filled only after the reference is appended and added to the
                // transaction, so they belong to a reference already in the database.
                FillAttributes(tr, def, br, pr.Def, null);
                br.XData = HatchPlacer.IdentityXData(pr.Def.Id, pr.Disp, pr.Def.PlacementSize,
                    pr.Def.PlacementApp, pr.Def.PlacementPattern, pr.Def.PlacementFinish, -1,
                    pr.Def.SymbolId, HatchPlacer.VariantIdOf(pr.Def), null);
                PieceTag.Write(tr, db, br, new PieceTag.Record
                {
                    RunId = runId,
                    FacingDeg = s.FacingDeg,
                    HostHandle = s.HostHandle ?? "",
                    HostMm = s.HostMm
                });
                StampOwn(db, tr, br, s);
                // The handle is taken after the reference is appended, when the database has
                // assigned it.
                if (handles != null) handles.Add(br.Handle.ToString());
                n++;
            }
            return n;
        }

        /// How far the bin sits from the bench: the bench's right edge, the
        /// gap and the bin's left edge. Zero when either definition reads no
        /// extents.
        internal static double BinReachU(Prepared bench, Prepared bin, double gapU)
        {
            if (bench == null || bin == null) return 0;
            Extents3d be, bd;
            // Both extents are in each definition's own coordinates, so they are multiplied by
            // that piece's scale.
            if (!SafeExtents.DefinitionLocal(bench.Btr, out be)
                || !SafeExtents.DefinitionLocal(bin.Btr, out bd)) return 0;
            // The bench contributes its right edge and the bin the distance from its insertion
            // point to its left edge. Example: bench max X 0.9, gap 0.3 and bin min X −0.25, all
            // at scale 1, pass 0.9, 0.3 and 0.25 to RunBins.Reach.
            return RunBins.Reach(be.MaxPoint.X * bench.Scale, gapU,
                -bd.MinPoint.X * bin.Scale);
        }

        /// Places a piece the way picked in the panel; the panel keeps its
        /// piece values whatever the outcome.
        internal static PlacingOutcome PanelPiece(Document doc, WayPane panel, string wayId,
            PlacingType t, Prepared pr)
        {
            try
            {
                // The edge way is checked before the piece-facts test, so it is tried even for a
                // type with no piece facts.
                if (wayId == "edge") return PanelEdge(doc, panel, t, pr);
                if (t.Piece == null) return null;
                if (wayId == "path") return PanelPieceAlong(doc, panel, t, pr);
                if (wayId == "fill") return PanelPieceNoFill(doc, panel, t);
                // The order matters: lights at trees and tree-hosted grilles are chosen before the
                // from-point and single-click ways.
                if (t.Piece.IsLight && panel.PieceV.AtTrees) return PanelTrees(doc, panel, t, pr);
                if (!t.Piece.IsLight && t.Piece.TreeHosted && panel.PieceV.RoundTrees && wayId == "place")
                    return PanelGrilles(doc, panel, t, pr);
                if (wayId == "place" && panel.FromPointNow) return PlaceFromPoint(doc, panel, t, pr);
                return PanelPieceOne(doc, panel, t, pr);
            }
            finally
            {
                // Runs whether the routine returned, returned null or threw; a failure while
                // keeping the values is swallowed so it cannot hide the real outcome.
                try { panel.KeepPieceValues(); } catch { }
            }
        }

        /// Pieces are never filled into an area: says so and waits for
        /// another way to be picked.
        private static PlacingOutcome PanelPieceNoFill(Document doc, WayPane panel, PlacingType t)
        {
            var outcome = new PlacingOutcome();
            panel.SetCount(0);
            panel.SetReadout((t.Piece.IsLight ? "A fitting" : "A piece")
                + " is placed at a point, along a path or round an edge, never filled into an area.", true, null);
            panel.SetFoot("Pick Another Way · Esc Ends", true);
            var opts = new PromptKeywordOptions("\n" + Brand.LinePrefix + " Fill an Area does not place "
                + (t.Name ?? "this") + ": pick another way in the panel (Esc ends): ");
            opts.AllowNone = false;
            Quiet(opts.Keywords);
            opts.AppendKeywordsToMessage = false;
            var res = doc.Editor.GetKeywords(opts);
            // The PAct keyword and any non-OK status both end the loop as cancelled; any other
            // keyword is handed back as the next way.
            if (res.Status == PromptStatus.OK && res.StringResult != "PAct")
                outcome.Keyword = res.StringResult;
            else
                outcome.Cancelled = true;
            return outcome;
        }

        /// Places one piece per click until Esc; a light that turns is aimed
        /// with the mouse after its click.
        private static PlacingOutcome PanelPieceOne(Document doc, WayPane panel, PlacingType t, Prepared pr)
        {
            // Non-light pieces with a front whose facing is not fixed are handled by the faced
            // routine instead.
            if (!t.Piece.IsLight && t.Piece.HasFront && panel.PieceV.Faces != PieceFaces.Fixed)
                return PanelPieceFaced(doc, panel, t, pr);

            var outcome = new PlacingOutcome();
            var ed = doc.Editor;
            var facts = t.Piece;
            // Every piece placed in this loop shares one run id, although each click inserts in
            // its own transaction.
            string runId = PieceTag.NewRunId();
            // The first ghost is square to the current UCS; after that each click keeps the
            // previous turn.
            double rotDeg = RunStations.Norm(UcsDeg(ed));
            panel.SetCount(0);
            // Whether a light is aimed after its click depends on its beam angle and the panel's
            // Turn Each switch.
            bool aims = facts.IsLight && PlaceTurn.LightTurns(facts.BeamDeg, panel.TurnEachNow);
            string first;
            if (facts.IsLight)
                first = aims
                    ? "Click where it stands, then turn it with the mouse (Enter keeps it as drawn)."
                    : PlaceTurn.LightTurns(facts.BeamDeg)
                        ? "Click where it stands: one click each, aimed as the last one (Turn Each is off)."
                        : "Click where it stands: " + facts.FrontWhy + ", it lands square.";
            else
                first = facts.HasFront
                    ? "Click to place one. Space turns it 90°, Tab flips it."
                    : "Click to place one: " + facts.FrontWhy + ".";
            panel.SetReadout(first, false, facts.IsLight ? facts.BeamWords(pr.Unit) : null);
            panel.SetFoot("Click to Place One · Esc Ends", false);
            Focus();
            var keepClear = PlacingKeepClear.For(doc, panel, t, pr);

            while (true)
            {
                PromptResult res;
                Point3d at;
                double turnedDeg;
                // The ghost, zone and clash ghost are made fresh for each click and disposed once
                // the drag ends.
                using (var zone = SiteUse.ZoneGhost.For(t, pr.MPerU * 1000.0))
                using (var red = new ClashGhost(keepClear))
                using (var ghost = new BlockReference(Point3d.Origin, pr.Btr)
                {
                    ScaleFactors = new Scale3d(pr.Scale),
                    Rotation = rotDeg * Math.PI / 180.0
                })
                {
                    if (!pr.Layer.IsNull) ghost.LayerId = pr.Layer;
                    var jig = new TurnJig(ghost, pr.Disp, rotDeg, !facts.IsLight && facts.HasFront);
                    jig.Moved = moved =>
                    {
                        if (zone != null) zone.At(moved);
                        // On each move the zone ghost, when there is one, and the clash ghost
                        // follow the dragged reference.
                        red.At(moved.Position);
                    };
                    Action<double> onTurn = deg =>
                    {
                        // Turns asked from the panel apply only to non-light pieces with a front,
                        // matching the keys enabled below.
                        if (!facts.IsLight && facts.HasFront)
                        {
                            jig.Turn(deg);
                            GhostGrowth.Nudge();
                        }
                    };
                    panel.TurnAsked += onTurn;
                    try
                    {
                        using (new TurnKeys(panel, () => jig.Turn(180.0), () => jig.Turn(90.0),
                            !facts.IsLight && facts.HasFront))
                        {
                            res = ed.Drag(jig);
                        }
                    }
                    finally
                    {
                        // The handler is removed in finally so a dead jig is not turned by later
                        // panel events.
                        panel.TurnAsked -= onTurn;
                    }
                    // Position and turn are read before the using block disposes the ghost.
                    at = ghost.Position;
                    turnedDeg = jig.RotDeg;
                }

                if (res.Status == PromptStatus.Keyword)
                {
                    if (res.StringResult == "PAct")
                    {
                        outcome.Acted = true;
                        return outcome;
                    }
                    outcome.Keyword = res.StringResult;
                    return outcome;
                }
                if (res.Status != PromptStatus.OK)
                {
                    // Esc counts as a cancel only when nothing has been placed yet; otherwise the
                    // run ends with its count.
                    outcome.Cancelled = outcome.Placed == 0;
                    return outcome;
                }

                rotDeg = turnedDeg;
                // Re-read after the click because the Turn Each switch may have changed during the
                // drag.
                aims = facts.IsLight && PlaceTurn.LightTurns(facts.BeamDeg, panel.TurnEachNow);
                if (aims)
                {
                    using (var aimed = new BlockReference(at, pr.Btr)
                    {
                        ScaleFactors = new Scale3d(pr.Scale),
                        Rotation = rotDeg * Math.PI / 180.0
                    })
                    {
                        if (!pr.Layer.IsNull) aimed.LayerId = pr.Layer;
                        var aim = new PanelAimJig(aimed, at, UcsBase(ed, at), pr.Disp, rotDeg * Math.PI / 180.0);
                        var aimRes = ed.Drag(aim);
                        if (aimRes.Status == PromptStatus.Keyword)
                        {
                            if (aimRes.StringResult != "PAct")
                            {
                                outcome.Keyword = aimRes.StringResult;
                                return outcome;
                            }
                            outcome.Placed += InsertSpots(doc, pr, t,
                                new[] { Spot(at, PlaceTurn.AfterTurn(false, true, aim.Rotation * 180.0 / Math.PI, rotDeg), facts) },
                                runId, WireKind.Off);
                            keepClear.Placed(new[] { at });
                            outcome.Acted = true;
                            return outcome;
                        }
                        if (aimRes.Status == PromptStatus.Cancel)
                        {
                            outcome.Cancelled = outcome.Placed == 0;
                            return outcome;
                        }
                        // Only an OK drag changes the turn; any other status, such as Enter, keeps
                        // the rotation it was drawn at.
                        if (aimRes.Status == PromptStatus.OK)
                            rotDeg = aim.Rotation * 180.0 / Math.PI;
                    }
                }

                // Each click goes into its own InsertSpots call with wiring off.
                outcome.Placed += InsertSpots(doc, pr, t, new[] { Spot(at, rotDeg, facts) }, runId, WireKind.Off);
                panel.SetCount(outcome.Placed);
                panel.SetReadout(outcome.Placed + " placed in this run · one Ctrl+Z takes them all back.",
                    false, facts.IsLight ? facts.BeamWords(pr.Unit) : null);
                keepClear.Placed(new[] { at });
                // When the keep-clear check reports highlights, the readout is rewritten to add
                // its line and is flagged.
                if (keepClear.Highlighted > 0)
                    panel.SetReadout(outcome.Placed + " placed in this run · one Ctrl+Z takes them all back.\n"
                        + keepClear.PlaceLine(), true, facts.IsLight ? facts.BeamWords(pr.Unit) : null);
            }
        }

        /// A spot facing the way the symbol was turned, allowing for a
        /// symbol drawn facing sideways.
        private static PieceSpot Spot(Point3d at, double rotDeg, PieceFacts f)
        {
            // A symbol drawn facing +Y faces 90° less than its rotation. Example: rotation 30
            // gives −60, which RunStations.Norm then normalizes.
            double facing = f.FrontIsPlusX ? rotDeg : rotDeg - 90.0;
            return new PieceSpot { P = at, FacingDeg = RunStations.Norm(facing) };
        }
    }
}
