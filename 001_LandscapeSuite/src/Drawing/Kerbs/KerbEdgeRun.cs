using System;
using System.Collections.Generic;
using LandscapeSuite.Core;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing.Kerbs
{
    /// <summary>
    /// <b>Round an Edge</b> — a dedicated command: pick a paving area, then the outline's own
    /// edges are picked, highlighted and laid out as a kerb run. The area is untouched.
    ///
    /// The run follows the CHOSEN EDGES of the outline — nothing else: its ends are the chosen
    /// chain's own corners, and one Ctrl+Z takes it back.
    /// </summary>
    public static class KerbEdgeRun
    {
        public static bool IsBusy { get; private set; }

        public sealed class Ask
        {
            public BlockDef Item;
            public CategorySymbol Sym;
            public string VariantKey = "";
            public KerbSpec Spec;
            /// <summary>The offset typed in one go — millimetres PAST the outline face; 0 = the toe on it.</summary>
            public double OffsetMm;
            /// <summary>True — the run is set inside the outline, its back on it.</summary>
            public bool Inside;
            /// <summary>The picked area's handle, when the Health picker named which area the kerb goes around.</summary>
            public string AreaHandle;
            /// <summary>The run's layer override — "" keeps the layer the colour link applies.</summary>
            public string Layer = "";
        }

        /// <summary>
        /// Asks for the paving area, lets the outline's edges be clicked until Enter, then lays
        /// the runs. One Ctrl+Z takes the run back.
        /// </summary>
        public static void Pick(Ask ask, Action<int, double> onDone = null)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // With no document or nothing to lay, the caller is still told: zero runs, zero
            // length.
            if (doc == null || ask == null || ask.Item == null) { onDone?.Invoke(0, 0.0); return; }
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
            Application.DocumentManager.ExecuteInCommandContextAsync(async o =>
            {
                IsBusy = true;
                Editor ed = doc.Editor;
                Database db = doc.Database;
                int made = 0; double len = 0.0;
                // The whole pick and lay sit inside one undo group, so one Ctrl+Z removes every
                // run made.
                bool undoOpen = await UndoGroup.Open(ed);
                try
                {
                    made = PickNow(doc, ask, out len);
                }
                catch (System.Exception ex)
                {
                    Fault.Note("KerbEdgeRun.Pick", ex);
                    ed.WriteMessage("\n" + Brand.LinePrefix + " Round an Edge stopped: " + ex.Message + "\n");
                }
                finally
                {
                    // The undo group is closed and IsBusy cleared even when laying throws, so a
                    // failure never leaves the command marked busy.
                    await UndoGroup.Close(ed, undoOpen);
                    IsBusy = false;
                    try { Application.UpdateScreen(); } catch { }
                }
                // The callback runs after the command context finishes, and a fault inside it is
                // swallowed so it cannot break the command.
                if (onDone != null) { try { onDone(made, len); } catch { } }
            }, null);
        }

        /// <summary>The edge pick and the lay, on the document's rhythm.</summary>
        static int PickNow(Document doc, Ask ask, out double length)
        {
            length = 0.0;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // ---- the paving area first: its outline is what the kerb runs around
            var po = new PromptEntityOptions("\n" + Brand.LinePrefix + " Round an Edge · " + ask.Item.Name + " — select the paving area (its outline or its hatch): ");
            po.SetRejectMessage("\nPick a hatch, or a closed polyline or circle.");
            po.AddAllowedClass(typeof(Hatch), false);
            po.AddAllowedClass(typeof(Polyline), false);
            po.AddAllowedClass(typeof(Circle), false);

            ObjectId areaId = ObjectId.Null;
            if (!string.IsNullOrEmpty(ask.AreaHandle))   // the Health named which area
            {
                try
                {
                    // A handle is stored as hexadecimal text; a malformed one throws and falls
                    // back to asking for the area.
                    long h = Convert.ToInt64(ask.AreaHandle, 16);
                    // An erased area counts as gone, so the user is asked to pick again.
                    if (db.TryGetObjectId(new Autodesk.AutoCAD.DatabaseServices.Handle(h), out ObjectId fromHandle) && !fromHandle.IsErased)
                        areaId = fromHandle;
                }
                catch { areaId = ObjectId.Null; }
            }
            if (areaId.IsNull)
            {
                if (!string.IsNullOrEmpty(ask.AreaHandle)) Say(ed, "the paving Health named is gone: select the paving area.");
                var res = ed.GetEntity(po);
                if (res.Status != PromptStatus.OK) return 0;
                areaId = res.ObjectId;
            }

            List<KerbLoop> loops;
            Entity areaEnt;
            string areaName;
            string hostHandle;
            using (UndoGroup.ReadLock(doc))
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                areaEnt = tr.GetObject(areaId, OpenMode.ForRead) as Entity;
                loops = AreaBulgeLoops(areaEnt);
                areaName = AreaName(areaEnt);
                hostHandle = areaEnt.Handle.ToString();
                tr.Commit();
            }
            // At least one outline with two or more points is needed to have an edge to click.
            if (loops.Count == 0 || loops[0].Count < 2)
            {
                Say(ed, "that area has no outline to follow (a closed polyline, a circle or a hatch).");
                return 0;
            }

            // ---- clicks toggle edges, lit on a transient clone; Enter lays, Esc cancels
            var picked = new HashSet<string>(StringComparer.Ordinal);
            bool all = KerbRun.Next != null && KerbRun.Next.EdgesAll;
            var tm = Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager;
            var ints = new IntegerCollection();
            var lit = new List<DBObject>();
            Action clear = () =>
            {
                foreach (DBObject gone in lit) TransientGraveyard.EraseAndBury(tm, gone, ints);
                lit.Clear();
            };
            Action paint = () =>
            {
                try
                {
                    clear();
                    foreach (EdgeChain c in KerbEdges.Chains(loops, picked))
                    {
                        List<LayPt> cp;
                        List<double> cb;
                        KerbEdges.Polyline(loops[c.Loop], c, out cp, out cb);
                        Polyline pl = MakePolyline(cp, cb, c.Closed);
                        pl.ColorIndex = 30;
                        pl.ConstantWidth = 0.0;
                        tm.AddTransient(pl, Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode.Highlight, 128, ints);
                        lit.Add(pl);
                    }
                    Application.UpdateScreen();
                }
                catch (System.Exception ex) { Fault.Note("KerbEdgeRun — the picked edges were not lit", ex); }
            };
            double unitsPerPixel = UnitsPerPixel();
            try
            {
                // When the next run is set to take every edge, no clicks are asked for and the
                // loop is skipped.
                while (!all)
                {
                    var o = new PromptPointOptions("\n" + Brand.LinePrefix + " Click the edges the kerb runs along (a click toggles one) · Enter lays "
                        + (picked.Count > 0 ? picked.Count + (picked.Count == 1 ? " edge" : " edges") : "every edge of the outline") + " · Esc cancels: ");
                    o.AllowNone = true;
                    PromptPointResult r = ed.GetPoint(o);
                    // Enter ends picking; any other non-OK status, such as Esc, abandons the
                    // command before anything is laid.
                    if (r.Status == PromptStatus.None) break;
                    if (r.Status != PromptStatus.OK) return 0;
                    // Clicks come in the user coordinate system; the edges are in world
                    // coordinates, so the point is transformed first.
                    Point3d wpt = r.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                    // eight pixels' reach — fine on a small area, never the other edge across it
                    EdgeHit hit = KerbEdges.Pick(new LayPt(wpt.X, wpt.Y), loops, Math.Max(unitsPerPixel * 8.0, 1e-9));
                    if (hit.Kind != EdgeHitKind.Edge) Say(ed, "no edge there — click on the outline itself (within " + 8 + " px).");
                    else { KerbEdges.Toggle(picked, hit.Loop, hit.Index); paint(); }
                }
            }
            finally { clear(); }

            List<EdgeChain> chains = KerbEdges.Chains(loops, picked);
            // With nothing picked, Chains yields no chain here, so Enter on an empty pick lays
            // nothing.
            if (chains.Count == 0) return 0;                // nothing picked — cancelled, no dialog

            // ---- lay: ONE run per chain, down the side the kerb goes
            double mmPerUnit = ThumbnailService.MmPerUnitOf(db);
            // A scale that is zero, negative or NaN falls back to 1, so the division never yields
            // infinity or NaN.
            if (!(mmPerUnit > 0.0)) mmPerUnit = 1.0;
            KerbSpec spec = ask.Spec ?? KerbSpec.Of(ask.VariantKey, null);
            // the face is set off the outline by the typed offset plus the kerb's width
            double faceOff = (ask.OffsetMm + spec.W.Value) / mmPerUnit;
            int made = 0; double lenU = 0.0;
            LayerMoveFailures moves = new LayerMoveFailures();
            bool ok = CommandBridge.RunInDocument((d, tr) =>
            {
                Entity areaTr = tr.GetObject(areaId, OpenMode.ForRead) as Entity;
                string areaPrint = RunHostStamp.Print(d.Database, areaTr);
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(d.Database.CurrentSpaceId, OpenMode.ForWrite);
                LinearPlacer.PrepareRuns(d.Database, tr, ask.Layer);
                foreach (EdgeChain c in chains)
                {
                    Polyline face = FaceOf(loops, c, faceOff, ask.Inside);
                    // A chain that cannot be offset on either side is skipped with a message; the
                    // other chains are still laid.
                    if (face == null) { Say(ed, "the kerb along " + c.Edges.Count + " edge(s) could not be set off the outline — draw it Along a Path."); continue; }
                    btr.AppendEntity(face);
                    tr.AddNewlyCreatedDBObject(face, true);
                    RunHost host = RunHost.ForKerb(hostHandle, areaPrint, c.Keys, spec.W.Value, ask.OffsetMm, RunHost.KindOf(spec), ask.Inside);
                    host.Side = BackSide(face, loops, faceOff, ask.Inside);
                    // The host record is written before the pieces are laid, so the run is linked
                    // to its area even when the fallback stamp is used.
                    RunHostStamp.Write(d.Database, tr, face, host);   // so Health and Goals find this kerb's host
                    if (!KerbRun.LayNew(d.Database, tr, face, ask, host, "edge", 0))
                        LinearPlacer.StampRun(d.Database, tr, face, ask.Item, ask.Sym, ask.Layer, moves);
                    lenU += LinearPlacer.CurveLength(face);
                    made++;
                }
                return;
            });
            if (!ok) return 0;
            // Length is summed in drawing units and converted to job units once at the end.
            length = lenU * CountEngine.JobPerUnitOf(db);

            Say(ed, "Round an Edge · " + made + (made == 1 ? " kerb" : " kerbs") + " along " + areaName
                + " · " + BillUnits.Said(BillUnits.Len(length), "0.##", BillUnits.LenWord())
                + (ask.Inside ? " · inside the outline, its back on it, the paving untouched (not shrunk)"
                              : " · its back on the outline, the paving untouched")
                + " · hosted by " + areaName + " · one Ctrl+Z takes it back.");
            if (moves.Any) Say(ed, moves.Sentence("run", "runs"));
            return made;
        }

        /// <summary>
        /// Moves a Round an Edge run after its host: the host still exists and its loops still
        /// yield the NAMED edges as one chain, so the run is rewritten on the new face and laid
        /// again. False where the edges have gone or moved on — the run is left where it lies.
        /// </summary>
        internal static bool FollowHost(Database db, Transaction tr, HostedRuns.Hosted h)
        {
            Entity ent = RunHostStamp.HostOf(db, tr, h.Host.Host);
            if (ent == null) return false;
            List<KerbLoop> loops = AreaBulgeLoops(ent);
            foreach (string ek in h.Host.Edges)
            {
                int loop, edge;
                // Every stored edge key must still name a loop and edge that exist on the moved
                // host; otherwise the run stays put rather than follow the wrong edges.
                if (!KerbEdges.ParseKey(ek, out loop, out edge) || loop >= loops.Count || edge >= loops[loop].Count) return false;
            }
            List<EdgeChain> chains = KerbEdges.Chains(loops, h.Host.Edges);
            // The named edges must still join into exactly one chain; if the move split or merged
            // them, the run is not rewritten.
            if (chains.Count != 1) return false;
            double mmPerUnit = ThumbnailService.MmPerUnitOf(db);
            if (!(mmPerUnit > 0.0)) mmPerUnit = 1.0;
            // The banked offset is used as it stands, so a re-laid run keeps the distance it was
            // first laid at even if the kerb's width is later changed.
            double offU = h.Host.CentreMm / mmPerUnit;   // the laid face's own offset, banked on the host
            using (Polyline face = FaceOf(loops, chains[0], offU, h.Host.Inside))
            {
                if (face == null) return false;
                // The run itself is rewritten in place, so its ObjectId and any links to it are
                // kept.
                Polyline mine = tr.GetObject(h.Id, OpenMode.ForWrite) as Polyline;
                if (mine == null) return false;
                HostedRuns.Rewrite(mine, face);
                // the host's print as it stands now
                h.Host.Print = h.PrintNow;
                // the side of the rewritten face the run's back sits on
                h.Host.Side = BackSide(mine, loops, offU, h.Host.Inside);
                RunHostStamp.Write(db, tr, mine, h.Host);
                // lay the run's pieces again on the rewritten face
                try { KerbRun.RelayOn(db, tr, mine); }
                catch (System.Exception ex) { Fault.Note("KerbEdgeRun.FollowHost — the pieces were not laid again", ex); }
            }
            return true;
        }

        /// <summary>The kerb's face — one run along the chosen edges, offset to the side the KERB
        /// goes: the offset whose middle KerbShapeSide.FaceWanted accepts for the inside/outside
        /// choice, tried on one side and then the other.</summary>
        internal static Polyline FaceOf(IList<KerbLoop> loops, EdgeChain c, double offU, bool inside = false)
        {
            List<LayPt> pts;
            List<double> bulges;
            KerbEdges.Polyline(loops[c.Loop], c, out pts, out bulges);
            using (Polyline edge = MakePolyline(pts, bulges, c.Closed))
            {
                // The offset's sign depends on the chain's direction, so both signs are tried and
                // the first face whose middle lands on the wanted side is kept.
                foreach (double dist in new[] { offU, -offU })
                {
                    DBObjectCollection offs = null;
                    try { offs = edge.GetOffsetCurves(dist); }
                    catch { offs = null; }
                    if (offs == null) continue;
                    Polyline face = null;
                    foreach (DBObject crv in offs)
                    {
                        Polyline pl = crv as Polyline;
                        // Only the first polyline is kept; every other curve from the offset is
                        // disposed so none is leaked.
                        if (face == null && pl != null) face = pl; else crv.Dispose();
                    }
                    if (face == null) continue;
                    bool pitch;
                    try
                    {
                        Point3d mid = face.GetPointAtDist(LinearPlacer.CurveLength(face) / 2.0);
                        pitch = KerbShapeSide.FaceWanted(inside, KerbEdges.InsideArea(loops, new LayPt(mid.X, mid.Y)));
                    }
                    catch { pitch = false; }
                    if (pitch) return face;
                    // A rejected face must be disposed because it was never added to the database.
                    face.Dispose();   // dispose the rejected face — never leak a DBObject
                }
            }
            return null;
        }

        /// <summary>The side a run LAID ON the face sits — the engine's own back sense: LEFT
        /// (+1) of travel. INSIDE the side facing the OUTLINE (KerbShapeSide.EdgeBackSide, the
        /// opposite of SideToArea where its probe cannot read); OUTSIDE the side the area
        /// lies on (SideToArea).</summary>
        internal static int BackSide(Polyline face, IList<KerbLoop> loops, double offU, bool inside)
        {
            if (!inside) return SideToArea(face, loops);
            try
            {
                double total = LinearPlacer.CurveLength(face);
                Point3d pt = face.GetPointAtDist(total / 2.0);
                Vector3d d = face.GetFirstDerivative(face.GetParameterAtPoint(pt));
                int side = KerbShapeSide.EdgeBackSide(
                    p => KerbEdges.InsideArea(loops, p),
                    new LayPt(pt.X, pt.Y), new LayPt(d.X, d.Y), offU, true);
                if (side != 0) return side;
            }
            catch (System.Exception ex) { Fault.Note("KerbEdgeRun.BackSide — the inside kerb's back was not found by the probe (the paving's side is turned)", ex); }
            // When the probe gives no answer, the back is taken opposite the side the area lies
            // on.
            return -SideToArea(face, loops);   // the offset face's LEFT IS the outline — back on it
        }

        /// <summary>The side of the face the area lies on — the engine's sense (LEFT +1,
        /// RIGHT -1): a probe off the MIDDLE, widening tenfold until the two sides disagree;
        /// +1 where it cannot tell.</summary>
        internal static int SideToArea(Polyline face, IList<KerbLoop> loops)
        {
            try
            {
                double total = LinearPlacer.CurveLength(face);
                Point3d pt = face.GetPointAtDist(total / 2.0);
                Vector3d d = face.GetFirstDerivative(face.GetParameterAtPoint(pt)).GetNormal();
                // The probe starts at a ten-thousandth of the face length, at least 1e-6, and
                // grows tenfold up to six times. Example: a 100-unit face is probed at 0.01, 0.1,
                // up to 1000 units.
                double dist = Math.Max(1e-6, total * 1e-4);
                for (int k = 0; k < 6; k++)
                {
                    double d2 = dist * Math.Pow(10.0, k);
                    // Rotating the unit tangent (dx, dy) by plus and minus 90 degrees gives the
                    // left point (-dy, dx) and the right point (dy, -dx).
                    var left = new LayPt(pt.X - d.Y * d2, pt.Y + d.X * d2);
                    var right = new LayPt(pt.X + d.Y * d2, pt.Y - d.X * d2);
                    bool li = KerbEdges.InsideArea(loops, left);
                    bool ri = KerbEdges.InsideArea(loops, right);
                    // Only where one probe point is in the area and the other is not is the side
                    // known; if both agree, the probe widens.
                    if (li != ri) return li ? 1 : -1;
                }
            }
            catch { }
            // If no probe width separates the sides, or the probe throws, LEFT is assumed.
            return 1;
        }

        /// <summary>A polyline through the points, every bulge at its vertex, closed when
        /// asked.</summary>
        internal static Polyline MakePolyline(IList<LayPt> pts, IList<double> bulges, bool closed)
        {
            var pl = new Polyline();
            for (int i = 0; i < pts.Count; i++)
                pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y),
                    bulges != null && i < bulges.Count ? bulges[i] : 0.0, 0.0, 0.0);
            pl.Closed = closed;
            return pl;
        }

        /// <summary>The area's outline(s) as loops WITH their arc bulges. A polyline gives its
        /// loop; a circle gives two half-circles; a hatch gives each loop with its arcs' true
        /// bulges, the outer boundary first. A repeated closing point is dropped, and a loop
        /// under two points is skipped.</summary>
        public static List<KerbLoop> AreaBulgeLoops(Entity e)
        {
            var loops = new List<KerbLoop>();
            if (e is Polyline pl)
            {
                var l = new KerbLoop();
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    Point2d p = pl.GetPoint2dAt(i);
                    l.Pts.Add(new LayPt(p.X, p.Y));
                    l.Bulges.Add(pl.GetBulgeAt(i));
                }
                // The same repeated-closing-point rule as for hatch loops, keeping Pts and Bulges
                // paired.
                if (l.Count > 1 && (l.Pts[0] - l.Pts[l.Count - 1]).Length < 1e-9) { l.Pts.RemoveAt(l.Count - 1); l.Bulges.RemoveAt(l.Bulges.Count - 1); }
                if (l.Count >= 2) loops.Add(l);
            }
            else if (e is Circle c)
            {
                // two half-circles meeting at centre ± radius, each with bulge 1
                var l = new KerbLoop();
                // Bulge 1 on both vertices makes each segment a half-circle, so the two points
                // close into the whole circle.
                l.Pts.Add(new LayPt(c.Center.X + c.Radius, c.Center.Y)); l.Bulges.Add(1.0);
                l.Pts.Add(new LayPt(c.Center.X - c.Radius, c.Center.Y)); l.Bulges.Add(1.0);
                loops.Add(l);
            }
            else if (e is Hatch h)
            {
                try
                {
                    for (int k = 0; k < h.NumberOfLoops; k++)
                    {
                        HatchLoop hl = h.GetLoopAt(k);
                        var pts = new List<LayPt>();
                        var bul = new List<double>();
                        if (hl.IsPolyline)
                        {
                            foreach (BulgeVertex bv in hl.Polyline)
                            {
                                pts.Add(new LayPt(bv.Vertex.X, bv.Vertex.Y));
                                bul.Add(bv.Bulge);
                            }
                        }
                        else foreach (Curve2d curve in hl.Curves)
                        {
                            if (curve is LineSegment2d ln)
                            {
                                // Only the start point is kept, because each curve's end is the
                                // next curve's start.
                                pts.Add(new LayPt(ln.StartPoint.X, ln.StartPoint.Y));
                                bul.Add(0.0);
                            }
                            else if (curve is CircularArc2d ca)
                            {
                                double sweep = ca.EndAngle - ca.StartAngle;
                                // An arc that crosses angle zero has an end angle below its start;
                                // adding a full turn keeps the sweep positive.
                                if (sweep < 0) sweep += 2.0 * Math.PI;
                                // A hatch arc's bulge is the tangent of a quarter of its sweep,
                                // negative when clockwise. Example: a half-circle sweeps pi, so
                                // tan(pi/4) = 1; a quarter-circle gives tan(pi/8), about 0.414.
                                double b = Math.Tan(sweep / 4.0) * (ca.IsClockWise ? -1 : 1);
                                pts.Add(new LayPt(ca.StartPoint.X, ca.StartPoint.Y));
                                bul.Add(b);
                            }
                            else
                            {
                                // Curves that are neither lines nor arcs become straight chords
                                // through sixteen samples; the last sample is left out because it
                                // is the start of the next curve.
                                Point2d[] samples = curve.GetSamplePoints(16);
                                for (int s = 0; s + 1 < samples.Length; s++)
                                { pts.Add(new LayPt(samples[s].X, samples[s].Y)); bul.Add(0.0); }
                            }
                        }
                        var l = new KerbLoop();
                        for (int q = 0; q < pts.Count; q++) { l.Pts.Add(pts[q]); l.Bulges.Add(bul[q]); }
                        // A closing point that repeats the first vertex would make a zero-length
                        // edge, so it is dropped along with its bulge to keep the two lists the
                        // same length.
                        if (l.Count > 1 && (l.Pts[0] - l.Pts[l.Count - 1]).Length < 1e-9) { l.Pts.RemoveAt(l.Count - 1); l.Bulges.RemoveAt(l.Bulges.Count - 1); }
                        if (l.Count < 2) continue;
                        // the outer boundary FIRST, so loop 0 is the outline
                        if ((hl.LoopType & HatchLoopTypes.Outermost) != 0 || (hl.LoopType & HatchLoopTypes.External) != 0) loops.Insert(0, l);
                        else loops.Add(l);
                    }
                }
                catch (System.Exception ex) { Fault.Note("KerbEdgeRun.AreaBulgeLoops — the area's outline was not read whole", ex); }
            }
            return loops;
        }

        static string AreaName(Entity e)
        {
            try { if (CountEngine.PlantIdentity(e, out _, out string label) && !string.IsNullOrEmpty(label)) return label; }
            catch { }
            return e is Hatch ? "the area" : "the outline";
        }

        /// <summary>One screen pixel in drawing units — the engine's own pick window.</summary>
        static double UnitsPerPixel()
        {
            try
            {
                double viewSize = Convert.ToDouble(Application.GetSystemVariable("VIEWSIZE"));
                Point2d screen = (Point2d)Application.GetSystemVariable("SCREENSIZE");
                // Drawing units per pixel is the view height over the screen height in pixels; a
                // zero screen height falls back to a 1000-pixel divisor.
                return screen.Y > 0 ? viewSize / screen.Y : viewSize / 1000.0;
            }
            catch { return 1.0; }
        }

        static void Say(Editor ed, string what)
        {
            try { ed.WriteMessage("\n" + Brand.LinePrefix + " " + what + "\n"); } catch { }
        }
    }
}
