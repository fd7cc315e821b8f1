using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Core = LandscapeSuite.Core;
using LandscapeSuite.Core;

namespace LandscapeSuite.Drawing
{
    /// <summary>Puts a manufacturer block — a real BlockReference — into the drawing.</summary>
    public static partial class BlockPlacer
    {
        // --- siting the dots (Set By Points) ---

        /// <summary>Removes the dot(s) a site line set down, without asking, and returns how many were removed.</summary>
        internal static int RemoveDots(Document doc, IEnumerable<ObjectId> ids)
        {
            int removed = 0;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var id in ids)
                {
                    try { if (!id.IsErased) { tr.GetObject(id, OpenMode.ForWrite).Erase(); removed++; } }
                    catch (Exception ex) { Fault.Note("PlaceAtPoints — a dot was not removed (a locked layer?)", ex); }
                }
                tr.Commit();
            }
            return removed;
        }

        /// <summary>The ghost for placing — a picture, not build drawing: the block itself at its position, rotation
        /// and size where its definition is there, a cyan circle of radius r where it is not.</summary>
        internal static Entity GhostEntity(Point3d p, double r, ObjectId btrId, double scale, ObjectId layerId,
            double rotDeg = 0)
        {
            if (!btrId.IsNull && btrId.IsValid && !btrId.IsErased)
            {
                var br = new BlockReference(p, btrId)
                {
                    ScaleFactors = new Scale3d(scale),
                    Rotation = Core.Placing.RunStations.Norm(rotDeg) * Math.PI / 180.0  // the run's turn at that station — level when nothing turns
                };
                if (!layerId.IsNull) try { br.LayerId = layerId; } catch { /* layer it on */ }
                return br;
            }
            var c = new Circle(p, Vector3d.ZAxis, r);
            c.ColorIndex = 4;     // cyan, so it reads as a picture and never looks drawn
            return c;
        }

        /// <summary>Every path the ghost is, in the drawing — the block itself, then its definition's curves as
        /// polylines put where it goes; the circle alone where there is no block.</summary>
        internal static List<Entity> GhostEntities(Point3d p, double r, ObjectId btrId, double scale, ObjectId layerId,
            double rotDeg = 0)
        {
            var ghost = new List<Entity>() { GhostEntity(p, r, btrId, scale, layerId, rotDeg) };
            if (!(ghost[0] is BlockReference)) return ghost;        // a circle is not asking to be walked into
            double t = Core.Placing.RunStations.Norm(rotDeg) * Math.PI / 180.0, cos = Math.Cos(t), sin = Math.Sin(t);
            foreach (var curve in GhostCurvesOf(btrId))
            {
                try
                {
                    var pl = new Polyline();
                    for (int i = 0; i < curve.Length; i++)
                    {
                        double x = curve[i].X * scale, y = curve[i].Y * scale;
                        pl.AddVertexAt(i, new Point2d(p.X + x * cos - y * sin, p.Y + x * sin + y * cos), 0, 0, 0);
                    }
                    pl.Elevation = p.Z + (curve.Length > 0 ? curve[0].Z * scale : 0);
                    if (!layerId.IsNull) try { pl.LayerId = layerId; } catch { /* layer it on */ }
                    ghost.Add(pl);
                }
                catch { /* one curve not taken is one curve missing */ }
            }
            return ghost;
        }

        /// <summary>Drops a definition's cached ghost curves.</summary>
        internal static void ForgetGhost(ObjectId btrId) { _ghostCurves.Remove(btrId); }

        /// <summary>Every curve a block's definition is, in DEFINITION space (per unit of scale), nested block
        /// references walked into. Cached per definition; the cache is cleared when it grows past 64.</summary>
        private static List<Vector3d[]> GhostCurvesOf(ObjectId btrId)
        {
            List<Vector3d[]> curves;
            if (_ghostCurves.TryGetValue(btrId, out curves)) return curves;
            curves = new List<Vector3d[]>();
            try
            {
                using (var tr = btrId.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    var btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                    GhostCurvesIn(tr, btr, Matrix3d.Displacement(Point3d.Origin - btr.Origin), curves, 0);
                    tr.Commit();
                }
            }
            catch (Exception ex) { Fault.Note("BlockPlacer — the ghost's curves", ex); }
            if (_ghostCurves.Count > 64) _ghostCurves.Clear();
            _ghostCurves[btrId] = curves;
            return curves;
        }

        /// <summary>Walks one definition's visible contents into DEFINITION space; nested block references are walked
        /// through their own transforms, six levels deep at most.</summary>
        private static void GhostCurvesIn(Transaction tr, BlockTableRecord btr, Matrix3d m,
            List<Vector3d[]> into, int depth)
        {
            foreach (ObjectId id in btr)
            {
                Entity e;
                try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                if (e == null || !e.Visible) continue;
                var br = e as BlockReference;
                if (br != null)
                {
                    if (depth >= 6) continue;                // nesting is walked six deep at most
                    var bd = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                    if (bd != null) GhostCurvesIn(tr, bd, m * br.BlockTransform, into, depth + 1);
                    continue;
                }
                try { StandIn(e, m, into); } catch { /* one not taken is one missing, not none */ }
            }
        }

        /// <summary>One drawn object taken in by its DXF type name (or its type when it has none): a curve walked, a
        /// hatch's loops, a raster image's frame, anything else exploded into what can be walked.</summary>
        private static void StandIn(Entity e, Matrix3d m, List<Vector3d[]> into)
        {
            string dxf = "";
            try { dxf = e.GetRXClass().DxfName; } catch { /* name not given */ }
            if (string.IsNullOrEmpty(dxf))
                dxf = e is Ellipse ? "ELLIPSE" : e is Spline ? "SPLINE" : e is Hatch ? "HATCH"
                    : e is Wipeout ? "WIPEOUT" : e is Region ? "REGION" : "";
            switch (Core.Placing.GhostStandIns.Of(dxf))
            {
                case Core.Placing.GhostStandIns.Kind.Curve:
                    var cu = e as Curve; if (cu != null) Walk(cu, m, into); break;
                case Core.Placing.GhostStandIns.Kind.Hatch:
                    var hh = e as Hatch;
                    if (hh != null) Loops(hh, m, into); else Exploded(e, m, into);
                    break;
                case Core.Placing.GhostStandIns.Kind.Frame:
                    // a raster image — not a curve: its FRAME, closed
                    var im = e as RasterImage;
                    if (im == null) break;
                    Point3dCollection vs = im.GetVertices();
                    if (vs == null || vs.Count < 2) break;
                    var fr = new Vector3d[vs.Count + 1];
                    for (int i = 0; i < vs.Count; i++) fr[i] = vs[i].TransformBy(m).GetAsVector();
                    fr[vs.Count] = fr[0];
                    into.Add(fr);
                    break;
                case Core.Placing.GhostStandIns.Kind.Explode:
                    Exploded(e, m, into);    // explode what can; nothing explodable adds nothing
                    break;
            }
        }

        private static void Walk(Curve cu, Matrix3d m, List<Vector3d[]> into)
        {
            double a = cu.StartParam, b = cu.EndParam;
            int steps = Core.Placing.GhostStandIns.Steps(b - a);
            var pts = new Vector3d[steps + 1];
            for (int i = 0; i <= steps; i++)
                pts[i] = cu.GetPointAtParameter(a + (b - a) * i / steps).TransformBy(m).GetAsVector();
            into.Add(pts);
        }

        private static void Exploded(Entity e, Matrix3d m, List<Vector3d[]> into)
        {
            var objs = new DBObjectCollection();
            try
            {
                e.Explode(objs);
                foreach (DBObject o in objs)
                {
                    var cu = o as Curve;
                    if (cu != null) { try { Walk(cu, m, into); } catch { /* one piece not taken */ } continue; }
                    var rg = o as Region;
                    if (rg != null) { try { Exploded(rg, m, into); } catch { } }
                }
            }
            finally
            {
                foreach (DBObject o in objs) { try { o.Dispose(); } catch { /* a spare */ } }  // the pieces exploding made
            }
        }

        /// <summary>A hatch's boundary loops as closed polygons: polyline loops with their bulges sampled as arcs, other
        /// loops taken edge by edge the way the hatch drew them.</summary>
        private static void Loops(Hatch h, Matrix3d m, List<Vector3d[]> into)
        {
            Matrix3d toWorld = Matrix3d.PlaneToWorld(h.Normal)
                             * Matrix3d.Displacement(new Vector3d(0, 0, h.Elevation));
            for (int l = 0; l < h.NumberOfLoops; l++)
            {
                HatchLoop hl = h.GetLoopAt(l);
                var pts = new List<Vector3d>();
                if (hl.IsPolyline)
                {
                    BulgeVertexCollection v = hl.Polyline;
                    int n = v.Count;
                    for (int i = 0; i < n; i++)
                    {
                        BulgeVertex a = v[i], b = v[(i + 1) % n];
                        if (!(Math.Abs(a.Bulge) < 1e-9) && !a.Vertex.IsEqualTo(b.Vertex))
                            foreach (Point2d p in new CircularArc2d(a.Vertex, b.Vertex, a.Bulge, false).GetSamplePoints(16))
                                pts.Add(P(p, toWorld, m));
                        else
                            pts.Add(P(a.Vertex, toWorld, m));
                    }
                }
                else
                    foreach (Curve2d c in hl.Curves)
                        foreach (Point2d p in c.GetSamplePoints(c is LineSegment2d ? 2 : 32))
                            pts.Add(P(p, toWorld, m));   // a straight run keeps its 2 ends — no polygon for a line
                if (pts.Count >= 2) { pts.Add(pts[0]); into.Add(pts.ToArray()); }   // closed
            }
        }

        private static Vector3d P(Point2d q, Matrix3d toWorld, Matrix3d m)
            => new Point3d(q.X, q.Y, 0).TransformBy(toWorld).TransformBy(m).GetAsVector();

        internal static string UnitOfDrawing(Document doc)
        {
            return DrawingUnits(doc.Database, doc.Editor);
        }

        /// <summary>The block the picker's WORD named, its unit told, and — when it is copied into the drawing —
        /// the copy in hand; null (with the notes written) when not.</summary>
        internal static Prepared Prepare(Document doc, Core.Placing.PlacingType t, string dwgU)
        {
            if (t != null && t.Generic) return PrepareGeneric(doc, t, dwgU);
            if (t == null || t.SymDef == null) return null;
            if (t.Piece != null) return PreparePiece(doc, t, dwgU);            // ONE part of a stacked block
            var ed = doc.Editor;
            var db = doc.Database;
            var def = t.SymDef.ShallowCopy();
            def.Name = "LS_P_*";
            string src = def.SymbolId;                        // SymbolId before the definition is ensured
            if (!SayLayerState(ed, db, t.Layer)) return null;
            ObjectId btr, lid;
            bool remade;
            double scale, span, mPerU;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                btr = EnsureBlockDef(db, tr, def, null, out remade);
                lid = Core.LayerState.Ensure(db, tr, t.Layer);
                tr.Commit();
            }
            if (btr.IsNull)                                      // the source is absent: say so, land nothing
            {
                ed.WriteMessage("\n" + Brand.LinePrefix + " " + SourceMissingWords(def) + "\n");
                return null;
            }
            SayDrawingsLook(ed, t.Name, remade, src, def.SymbolId);
            scale = PlacementScale(def.Units, dwgU, t.SpreadM);
            mPerU = MetersPer(dwgU);
            span = t.SpreadM > 0 ? t.SpreadM / mPerU / 2 : DefSpan(db, btr, null) * scale / 2;
            if (span <= 0) span = 0.5;
            return new Prepared()
            {
                Def = def, Disp = t.Name ?? def.Name, Btr = btr, Layer = lid,
                Scale = scale, GhostR = span, MPerU = mPerU, Unit = dwgU
            };
        }

        /// <summary>Adds every word the way pane answers to as a hidden keyword.</summary>
        internal static void Quiet(KeywordCollection k)
        {
            foreach (string w in LandscapeSuite.UI.WayPane.Keywords)
                try { k.Add(w, w, w, false, true); } catch { /* AutoCAD is retiring a spare name */ }
        }

        private static int Insert(Document doc, Prepared pr, IList<Point3d> pts)
            => Insert(doc, pr, pts, WayStart(doc.Editor, null));

        private static int Insert(Document doc, Prepared pr, IList<Point3d> pts, double rotDeg)
        {
            int placed = 0;
            var ids = new List<ObjectId>();
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var btr = (BlockTableRecord)tr.GetObject(pr.Btr, OpenMode.ForRead);
                var ms = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite, false, true);
                HatchPlacer.EnsureRegApp(doc.Database, tr);
                foreach (var p in pts)
                {
                    var br = new BlockReference(p, pr.Btr)
                    {
                        ScaleFactors = new Scale3d(pr.Scale),
                        Rotation = Core.Placing.RunStations.Norm(rotDeg) * Math.PI / 180.0  // the run's turn at that station — level when nothing turns
                    };
                    if (!pr.Layer.IsNull) br.LayerId = pr.Layer;
                    ms.AppendEntity(br);
                    tr.AddNewlyCreatedDBObject(br, true);
                    FillAttributes(tr, btr, br, pr.Def);
                    br.XData = HatchPlacer.IdentityXData(pr.Def.Id, pr.Disp, pr.Def.PlacementSize,
                        pr.Def.PlacementApp, pr.Def.PlacementPattern, pr.Def.PlacementFinish,
                        -1, pr.Def.SymbolId, HatchPlacer.VariantIdOf(pr.Def));
                    placed++;
                    ids.Add(br.ObjectId);
                }
                PieceRuns.Record(doc.Database, tr, ids, Core.Placing.PlacingType.KeyOf(pr.Def.Id, pr.Def.PlacementSize), null);
                tr.Commit();
            }
            try { doc.Editor.UpdateScreen(); } catch { /* redraw */ }
            return placed;
        }

        private static void Focus()
        {
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { /* not really up */ }
        }

        // --- Click to Place, standing up to everything already set down ---

        /// <summary>Places the block where each pick lands — counting as it goes, clash-checked against plants already
        /// set down and against this run, and turned on the way in when the pane says so.</summary>
        internal static PlacingOutcome PanelPlace(Document doc, LandscapeSuite.UI.WayPane panel,
            LandscapeSuite.Core.Placing.PlacingType t, Prepared pr)
        {
            PlacingOutcome where = PanelPlaceWhere(doc, panel, t, pr);
            if (where != null) return where;   // placed along a line / onto a surface, decided in one place
            using (var grow = new GhostGrowth(true))
                return PanelPlaceGrown(doc, panel, t, pr, grow);
        }

        private static PlacingOutcome PanelPlaceGrown(Document doc, LandscapeSuite.UI.WayPane panel,
            LandscapeSuite.Core.Placing.PlacingType t, Prepared pr, GhostGrowth grow)
        {
            panel.SetCount(0);
            panel.SetReadout(t.SpreadWhy ?? "Click in the drawing to place one; again for the next.", t.SpreadWhy != null, null);
            panel.SetFoot("Click to Place One · Esc Ends", false);
            Focus();
            var standing = BlockPlacer.PlantsStanding(doc);   // everything already set down, measured before the first click
            var clear = PlacingKeepClear.For(doc, panel, t, pr);
            using (var red = new ClashGhost(clear))
                return PanelPlaceClicks(doc, panel, t, pr, grow, standing, clear, red);
        }

        private static PlacingOutcome PanelPlaceClicks(Document doc, LandscapeSuite.UI.WayPane panel,
            LandscapeSuite.Core.Placing.PlacingType t, Prepared pr, GhostGrowth grow,
            List<BlockPlacer.Standing> standing, PlacingKeepClear clear, ClashGhost red)
        {
            var result = new PlacingOutcome();
            var ed = doc.Editor;
            double turnDeg = LandscapeSuite.Core.Placing.PlaceTurn.StartDeg(null, UcsDeg(ed));   // the way bar starts at the live UCS, a turn carries on from there
            var ask = new FarPointAsk(doc);
            PromptResult prj;
            while (true)
            {
                var phantom = new BlockReference(Point3d.Origin, pr.Btr) { ScaleFactors = new Scale3d(pr.Scale), Rotation = turnDeg * Math.PI / 180.0 };
                using (phantom)
                {
                    if (!pr.Layer.IsNull) phantom.LayerId = pr.Layer;
                    var jig = BlockPlacer.Grown(new PanelBlockJig(phantom, pr.Disp), panel, t, pr, grow, standing);
                    { var said = jig.Moved; jig.Moved = gp => { if (said != null) said(gp); red.At(gp); }; }  // the clash ghost follows the cursor
                    prj = ed.Drag(jig);
                    if (prj.Status != PromptStatus.OK) break;
                    Point3d pp = phantom.Position;
                    if (!ask.Accept(pp)) continue;       // a pick far off: not taken
                    if (LandscapeSuite.Core.Placing.PlaceTurn.PlantTurns(panel.TurnEachNow))
                    {
                        PromptResult turnRes;
                        double seedAfter = TurnAt(doc, pr, pp, turnDeg, out turnRes);
                        if (turnRes.Status == PromptStatus.Keyword)
                        {
                            if (turnRes.StringResult != "PAct")
                            {
                                result.Keyword = turnRes.StringResult;
                                return result;                 // handed up (what was placed stays)
                            }
                            result.Placed += Insert(doc, pr, new[] { pp }, seedAfter);  // it lands, then hands over
                            clear.Placed(new[] { pp });
                            result.Acted = true;
                            return result;
                        }
                        if (LandscapeSuite.Core.Placing.PlaceTurn.TurnEndsRun(turnRes.Status == PromptStatus.Cancel,
                                turnRes.Status == PromptStatus.Error))
                        {
                            result.Cancelled = result.Placed == 0;
                            return result;
                        }
                        turnDeg = seedAfter;         // the next pick's picture takes the turn this one ended on
                    }
                    result.Placed += Insert(doc, pr, new[] { pp }, turnDeg);
                    panel.SetCount(result.Placed);
                    panel.SetReadout(result.Placed + (result.Placed == 1 ? " placed" : " placed") + " in this run · one Ctrl+Z takes them all back.", false, t.SpreadWhy);
                    clear.Placed(new[] { pp });
                    if (clear.Highlighted > 0) panel.SetReadout(result.Placed + " placed in this run · one Ctrl+Z takes them all back.\n" + clear.PlaceLine(), true, t.SpreadWhy);
                }
            }
            if (prj.Status == PromptStatus.Keyword) { if (prj.StringResult == "PAct") result.Acted = true; else result.Keyword = prj.StringResult; }
            else result.Cancelled = result.Placed == 0;
            return result;
        }

        /// <summary>Lets the operator turn the block at a placed point with the mouse, starting from seedDeg; returns
        /// the turn to use.</summary>
        internal static double TurnAt(Document doc, Prepared pr, Point3d at, double seedDeg, out PromptResult res)
        {
            var ed = doc.Editor;
            var phantom = new BlockReference(at, pr.Btr) { ScaleFactors = new Scale3d(pr.Scale), Rotation = seedDeg * Math.PI / 180.0 };
            using (phantom)
            {
                if (!pr.Layer.IsNull) phantom.LayerId = pr.Layer;
                var turn = new MouseTurnJig(phantom, at, UcsBase(ed, at), pr.Disp, seedDeg);
                res = ed.Drag(turn);
                return LandscapeSuite.Core.Placing.PlaceTurn.AfterTurn(res.Status == PromptStatus.OK && turn.Clicked,
                    res.Status == PromptStatus.Keyword, turn.AngleDeg, seedDeg);
            }
        }

        /// <summary>A world point in the current UCS; the point as given when the UCS cannot be read.</summary>
        internal static Point3d UcsBase(Editor ed, Point3d wcs)
        {
            try
            {
                Matrix3d ucs = ed.CurrentUserCoordinateSystem;
                return wcs.TransformBy(ucs.Inverse());
            }
            catch { return wcs; }
        }
    }
}
