using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.SetOut;

namespace LandscapeSuite.Drawing.SetOut
{
    // Drawing half of the curve setting-out; the pure half is
    // SetOutCurves and RunPoints. A balloon on a polyline names a
    // segment of it, and the vertices of a planted run carry their own
    // numbered points.

    public static class SetOutCurvesDraw
    {
        /// <summary>
        /// Every arc an entity really has — each bulged segment of a
        /// polyline, a real ARC, or a whole circle. Keyed by the
        /// segment (or vertex) that owns it.
        /// </summary>
        internal static List<KeyValuePair<int, ArcPiece>> ArcsOf(Entity e)
        {
            var list = new List<KeyValuePair<int, ArcPiece>>();
            var p = e as Polyline;
            if (p != null)
            {
                int n = p.NumberOfVertices;
                // An open polyline has one segment fewer than it has vertices; a closed one also
                // has the segment from the last vertex back to vertex 0, so the key of each arc is
                // the index of its starting vertex.
                int last = p.Closed ? n : n - 1;
                for (int i = 0; i < last; i++)
                {
                    var a = p.GetPoint2dAt(i);
                    // The modulo wraps only the closing segment of a closed polyline back to
                    // vertex 0.
                    var b = p.GetPoint2dAt((i + 1) % n);
                    ArcPiece arc;
                    if (SetOutCurves.ArcOfBulge(a.X, a.Y, b.X, b.Y, p.GetBulgeAt(i), out arc))
                        list.Add(new KeyValuePair<int, ArcPiece>(i, arc));
                }
                return list;
            }
            var arc2 = e as Arc;
            if (arc2 != null)
            {
                double sweep = arc2.EndAngle - arc2.StartAngle;
                // AutoCAD angles are not normalised, so an arc that crosses angle zero has an end
                // angle below its start; adding a full turn gives the true sweep. Equal angles are
                // read as a full turn.
                if (sweep <= 0) sweep += 2 * Math.PI;
                // The dimension is placed through the middle of the sweep, so the leader always
                // meets the arc itself and not its missing part.
                double mid = arc2.StartAngle + sweep / 2;
                list.Add(new KeyValuePair<int, ArcPiece>(0, new ArcPiece
                {
                    Cx = arc2.Center.X, Cy = arc2.Center.Y, R = arc2.Radius,
                    X0 = arc2.StartPoint.X, Y0 = arc2.StartPoint.Y,
                    X1 = arc2.EndPoint.X,   Y1 = arc2.EndPoint.Y,
                    Mx = arc2.Center.X + arc2.Radius * Math.Cos(mid),
                    My = arc2.Center.Y + arc2.Radius * Math.Sin(mid),
                    Sweep = sweep
                }));
                return list;
            }
            var circle = e as Circle;
            if (circle != null)
                // ONE piece — a circle is not split into arcs.
                list.Add(new KeyValuePair<int, ArcPiece>(0, new ArcPiece
                {
                    Cx = circle.Center.X, Cy = circle.Center.Y, R = circle.Radius,
                    Mx = circle.Center.X + circle.Radius * Math.Cos(Math.PI / 4),
                    My = circle.Center.Y + circle.Radius * Math.Sin(Math.PI / 4),
                    Sweep = 2 * Math.PI
                }));
            return list;
        }

        // ---- WRITE: the radius, the offsets, the chord ------------

        /// <summary>
        /// The words stored on a setting-out dimension or chord: its
        /// kind, the curve it belongs to, what it measures and, where
        /// given, the segment.
        /// </summary>
        private static List<string> Words(char kind, string of, string what, int seg)
        {
            var w = new List<string> { "K:" + kind, "OF:" + of };
            if (!string.IsNullOrEmpty(what)) w.Add("DK:" + what);
            if (seg >= 0) w.Add(SetOutCurves.SegWord(seg));
            return w;
        }

        /// <summary>
        /// The radius of the arc on a curve — a real radial dimension
        /// from the centre through the arc's middle.
        /// </summary>
        private static void Radius(Database db, Transaction tr, string curve,
                                   int seg, ArcPiece a)
        {
            var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            var st = SetOutDimsDraw.EnsureStyle(db, tr);
            var d = new RadialDimension(new Point3d(a.Cx, a.Cy, 0), new Point3d(a.Mx, a.My, 0), 0, "", st);
            d.SetDatabaseDefaults(db);
            d.DimensionStyle = st;
            d.LayerId = LayerState.Ensure(db, tr, CoordFormat.Layer, 0);
            space.AppendEntity(d);
            tr.AddNewlyCreatedDBObject(d, true);
            SetOutStore.SetWords(db, tr, d, "LS_SETOUT", Words('D', curve, "radius", seg), "a setting-out radius");
        }

        // ---- WRITE ------------------------------------------------------

        /// <summary>Puts the setting-out on the picked curves: a radius
        /// and a centre balloon on every arc, offsets and a chord on a
        /// spline, and numbered points on the vertices of a planted
        /// run. Returns the line that reports what was drawn.</summary>
        internal static string Write(Database db, Transaction tr,
                                     IList<ObjectId> curves, double spacing,
                                     double turn)
        {
            // A plan that shows nothing yet is switched to show both, or the setting-out just
            // drawn would stay hidden.
            if (SetOutStore.ShowsOf(db, tr) == SetOutShows.None)
                SetOutStore.SetShows(db, tr, SetOutShows.Both);

            // The high-water mark and the numbers in use are read once,
            // not once per curve.
            var r = SetOutRead.Read(db, tr);
            // With no show table, balloons are hidden by layer rather than each on its own.
            bool byLayer = !Shows.HasTable(r.Shows);
            int hw = r.HighWater;
            var inUse = r.Numbers();
            int drawnA = 0, drawnO = 0, drawnC = 0, off = 0, splines = 0, rp = 0;
            var runs = new List<string>();
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            var layer = LayerState.Ensure(db, tr, CoordFormat.Layer, 0);

            foreach (var id in curves)
            {
                if (id.IsNull || id.IsErased) continue;
                var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                string h = e.Handle.ToString();

                // ---- the dimensions and chord already on it are erased and redrawn ---
                foreach (var m in MarksOf(db, tr, h)) ((Entity)tr.GetObject(m, OpenMode.ForWrite)).Erase();

                // ---- the balloons the plan ALREADY has on it ---
                var existing = Enumerable.ToList(Enumerable.Where(r.Markers,
                    m => m.Mark.Kind == 'C' && string.Equals(m.Mark.Of, h, StringComparison.OrdinalIgnoreCase)));

                if (e is Spline)
                {
                    // Across the chord — the offsets read off the fit.
                    var sp = (Spline)e;
                    var fit = new List<LayPt>();
                    double len = sp.GetDistanceAtParameter(sp.EndParam);
                    // Samples per spline are one per twentieth of the spacing, held between 64 and
                    // 4000; a 30 m spline at 1 m spacing gives 600 samples. The 1e-9 floor keeps a
                    // zero spacing from dividing by zero and hitting the 4000 cap instead.
                    int n = Math.Max(64, Math.Min(4000, (int)(len / Math.Max(1e-9, spacing / 20))));
                    for (int i = 0; i <= n; i++)
                    {
                        var pt = sp.GetPointAtDist(len * i / n);
                        fit.Add(new LayPt(pt.X, pt.Y));
                    }
                    var offsets = SetOutCurves.Offsets(fit, spacing);

                    var chord = new Line(new Point3d(fit[0].X, fit[0].Y, 0),
                                 new Point3d(fit[fit.Count - 1].X, fit[fit.Count - 1].Y, 0));
                    chord.LayerId = layer;
                    ms.AppendEntity(chord); tr.AddNewlyCreatedDBObject(chord, true);
                    SetOutStore.SetWords(db, tr, chord, "LS_SETOUT",
                                         Words('H', h, "chord", -1), "a setting-out chord");

                    var osSty = SetOutDimsDraw.EnsureStyle(db, tr);
                    // Offsets are measured square to the chord, a quarter turn from the chord's
                    // own direction.
                    double dimAng = Math.Atan2(fit[fit.Count - 1].Y - fit[0].Y,
                                               fit[fit.Count - 1].X - fit[0].X) + Math.PI / 2;
                    foreach (var o in offsets)
                    {
                        // A point lying on the chord has no offset to dimension, so it is skipped
                        // and not counted.
                        if (Math.Abs(o.Offset) < 1e-9) continue;
                        var dim = new RotatedDimension(dimAng,
                            new Point3d(o.FootX, o.FootY, 0), new Point3d(o.X, o.Y, 0),
                            new Point3d((o.FootX + o.X) / 2, (o.FootY + o.Y) / 2, 0), "", osSty);
                        dim.SetDatabaseDefaults(db);
                        dim.DimensionStyle = osSty; dim.LayerId = layer;
                        ms.AppendEntity(dim); tr.AddNewlyCreatedDBObject(dim, true);
                        SetOutStore.SetWords(db, tr, dim, "LS_SETOUT", Words('D', h, "offset", -1), "a setting-out offset");
                        off++;
                    }
                    splines++;
                }
                else
                {
                    // ---- a radius and a balloon on EACH ARC ---
                    foreach (var kv in ArcsOf(e))
                    {
                        Radius(db, tr, h, kv.Key, kv.Value);
                        if (e is Circle) drawnC++; else drawnA++;

                        // A balloon belongs to an arc by its segment number, so it still matches
                        // after that arc's centre has moved.
                        var own = Enumerable.FirstOrDefault(existing,
                            m => SetOutCurves.SegOf(m.Mark.Words()) == kv.Key);
                        if (own != null)
                        {
                            // The arc's own balloon moves to where its centre now is.
                            SetOutMarks.MoveTo((BlockReference)tr.GetObject(own.Id, OpenMode.ForWrite), kv.Value.Cx, kv.Value.Cy);
                            existing.Remove(own);
                        }
                        else
                        {
                            // Only an arc the plan has no balloon for gets a new one.
                            int tn2 = SpNumbers.Next(hw, inUse); hw = tn2; inUse.Add(tn2);
                            var mk = new SetOutMark { Kind = 'C', Number = tn2, Of = h,
                                                                  Seg = kv.Key };
                            SetOutMarks.Draw(db, tr, kv.Value.Cx, kv.Value.Cy, turn,
                                             SetOutMarks.Num(tn2), byLayer, mk);
                            drawnO++;
                        }
                    }

                    // Balloons of arcs that are no longer there go with them.
                    foreach (var m in existing) ((Entity)tr.GetObject(m.Id, OpenMode.ForWrite)).Erase();

                    // Only a polyline, line or arc that has a plant identity also gets vertex
                    // points. A run that is also an arc gets both a centre balloon and end points.
                    if (IsRun(e))
                    {
                        var rps2 = RunPointsOf(e);
                        // The high-water mark is passed by reference, so the run's points carry on
                        // the curve's numbering rather than starting over.
                        int m = RunPointsWrite(db, tr, r, h, rps2, turn, byLayer, ref hw, inUse);
                        drawnO += m; rp += m;
                        if (rps2.Count > 0) runs.Add(RunPoints.Words(rps2));
                    }
                }
            }

            // The stored high-water mark is only raised, never lowered, so a number given out once
            // is not given out again.
            if (hw > SetOutStore.HighWater(db, tr)) SetOutStore.SetHighWater(db, tr, hw);

            string text = SetOutCurves.Line(drawnA, drawnC, splines, off, drawnO);
            if (runs.Count > 0)
                text = (drawnA + drawnC + splines > 0
                          ? text.Replace(" — one Ctrl+Z takes it back.", "") + " · "
                          : "")
                     + "the run" + (runs.Count == 1 ? "" : "s") + ": "
                     + string.Join(" · ", runs.ToArray())
                     + " — one Ctrl+Z takes it back.";
            return text;
        }

        /// <summary>Is this a planted run: a polyline, line or arc that carries a plant identity?</summary>
        internal static bool IsRun(Entity e)
        {
            if (!(e is Polyline || e is Line || e is Arc)) return false;
            try {
                string k, n;
                // Any failure while reading the identity is treated as not a run, so one bad
                // entity does not stop the whole write.
                return CountEngine.PlantIdentity(e, out k, out n) && !string.IsNullOrEmpty(k);
            } catch { return false; }
        }

        // ---- THE RUN'S VERTICES ARE THE PLANT'S OWN POINTS -------

        /// <summary>Every vertex of the run, as it is RIGHT NOW.</summary>
        internal static List<RunPoint> RunPointsOf(Entity e)
        {
            var pts = new List<LayPt>();
            var bul = new List<double>();
            bool closed = false;
            var pl = e as Polyline;
            if (pl != null)
            {
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    var p = pl.GetPoint2dAt(i);
                    pts.Add(new LayPt(p.X, p.Y)); bul.Add(pl.GetBulgeAt(i));
                }
                closed = pl.Closed;
            }
            else
            {
                // A LINE OR AN ARC: its two ends.
                var c = e as Curve;
                if (c == null) return new List<RunPoint>();
                pts.Add(new LayPt(c.StartPoint.X, c.StartPoint.Y));
                pts.Add(new LayPt(c.EndPoint.X, c.EndPoint.Y));
                // A line or an arc gives just its two ends with zero bulge, so the run points of
                // an arc ignore its curve.
                bul.Add(0); bul.Add(0);
            }
            return RunPoints.Of(pts, bul, closed);
        }

        /// <summary>Put the run's vertex points on the drawing: an 'R' marker on each
        /// vertex that has none, and an existing one moved onto its vertex.
        /// `hw`/`inUse` are the shared numbering so a run's points
        /// and its curve's points never take the same one.</summary>
        internal static int RunPointsWrite(Database db, Transaction tr, SetOutReading r,
                                           string runHandle, IList<RunPoint> rps,
                                           double turn, bool hidden, ref int hw,
                                           List<int> inUse)
        {
            int drawn = 0;
            var have = Enumerable.ToList(Enumerable.Where(r.Markers,
                m => m.Mark.Kind == 'R' && string.Equals(m.Mark.Of, runHandle, StringComparison.OrdinalIgnoreCase)));
            foreach (var rp in rps)
            {
                // EXACTLY ONE balloon per vertex.
                var mine = Enumerable.FirstOrDefault(have, m => string.Equals(m.Mark.Point, rp.Label, StringComparison.Ordinal));
                if (mine != null)
                {
                    // A VERTEX MOVED — the balloon moves with it.
                    SetOutMarks.MoveTo((BlockReference)tr.GetObject(mine.Id, OpenMode.ForWrite), rp.X, rp.Y);
                    have.Remove(mine);
                    continue;
                }
                int tn = SpNumbers.Next(hw, inUse); hw = tn; inUse.Add(tn);
                var mk = new SetOutMark { Kind = 'R', Number = tn, Of = runHandle,
                                                      Seg = rp.Vertex, Point = rp.Label };
                SetOutMarks.Draw(db, tr, rp.X, rp.Y, turn, SetOutMarks.Num(tn), hidden, mk);
                drawn++;
            }
            // A VERTEX WAS DELETED — its balloon goes with it.
            foreach (var m in have) ((Entity)tr.GetObject(m.Id, OpenMode.ForWrite)).Erase();
            return drawn;
        }

        /// <summary>Read every R balloon on the run: where it
        /// now is against the vertex it names. A point whose vertex is gone is
        /// listed to be removed; one off its vertex is listed to be moved.</summary>
        internal static void PlanRunPoints(Database db, Transaction tr, SetOutReading r,
                                           FollowPlan p, double tol)
        {
            var runs = new Dictionary<string, List<RunPoint>>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in Enumerable.Where(r.Markers, x => x.Mark.Kind == 'R'))
            {
                List<RunPoint> rps;
                // Each run is opened and read only once, however many balloons it has. A missing
                // handle is cached as null, so every balloon on it is listed as gone.
                if (!runs.TryGetValue(m.Mark.Of ?? "", out rps))
                {
                    var o = SetOutActs.OpenAny(db, tr, m.Mark.Of, OpenMode.ForRead) as Entity;
                    rps = o == null ? null : RunPointsOf(o);
                    runs[m.Mark.Of ?? ""] = rps;
                }
                var rp = rps == null ? null : Enumerable.FirstOrDefault(rps, q => string.Equals(q.Label, m.Mark.Point, StringComparison.Ordinal));
                if (rp == null) { p.RunPointGone.Add(m); continue; }
                // A balloon is moved only when it is off its vertex by more than the tolerance on
                // either axis.
                if (Math.Abs(rp.X - m.X) > tol || Math.Abs(rp.Y - m.Y) > tol)
                    p.RunPointMoves.Add(new KeyValuePair<SetOutMarker, LayPt>(m, new LayPt(rp.X, rp.Y)));
            }
        }

        internal static void ApplyRunPoints(Database db, Transaction tr, FollowPlan p)
        {
            foreach (var kv in p.RunPointMoves)
            {
                var m = (BlockReference)tr.GetObject(kv.Key.Id, OpenMode.ForWrite);
                SetOutMarks.MoveTo(m, kv.Value.X, kv.Value.Y);
            }
            foreach (var m in p.RunPointGone)
            {
                var e = tr.GetObject(m.Id, OpenMode.ForWrite) as Entity;
                // A marker may already have been erased earlier in this transaction, so it is
                // checked before it is erased again.
                if (e != null && !e.IsErased) e.Erase();
            }
        }

        /// <summary>Every setting-out dimension or chord on a picked curve:
        /// the radius, the offsets and the chord.</summary>
        internal static List<ObjectId> MarksOf(Database db, Transaction tr, string curve)
        {
            var ids = new List<ObjectId>();
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            {
                string typ;
                // An id whose class cannot be read is skipped and does not stop the scan.
                try { typ = id.ObjectClass.DxfName; } catch { continue; }
                if (typ != "DIMENSION" && typ != "LINE") continue;
                var ws = SetOutStore.Words(tr.GetObject(id, OpenMode.ForRead), "LS_SETOUT");
                // The handle is compared without regard to case, in the same way the balloon
                // lookups compare it.
                if (ws.Count == 0 || !(Enumerable.Contains(ws, "OF:" + curve, StringComparer.OrdinalIgnoreCase))) continue;
                // Whole words only — "chord" must not be mistaken for an offset.
                if (ws.Contains("DK:radius") || ws.Contains("DK:offset") || ws.Contains("DK:chord"))
                    ids.Add(id);
            }
            return ids;
        }

        /// <summary>Are a curve's balloons where it is now? `seg` names which arc,
        /// and no arc at that seg any more means the balloon is gone.</summary>
        internal static void PlanCentres(Database db, Transaction tr, SetOutReading r,
                                         FollowPlan p, double tol)
        {
            foreach (var m in Enumerable.Where(r.Markers, x => x.Mark.Kind == 'C'))
            {
                var o = SetOutActs.OpenAny(db, tr, m.Mark.Of, OpenMode.ForRead) as Entity;
                int seg = m.Mark.Seg;
                // The cast to a nullable value makes "no arc at this segment" come back as null
                // and not as a zeroed ArcPiece.
                ArcPiece? arc = o == null ? null : Enumerable.FirstOrDefault(Enumerable.Select(Enumerable.Where(ArcsOf(o), kv => kv.Key == seg), kv => (ArcPiece?)kv.Value));
                if (!arc.HasValue) p.CentreGone.Add(m);
                else if (Math.Abs(arc.Value.Cx - m.X) > tol || Math.Abs(arc.Value.Cy - m.Y) > tol)
                    p.CentreMoves.Add(new KeyValuePair<SetOutMarker, ArcPiece>(m, arc.Value));
            }
        }

        internal static void ApplyCentres(Database db, Transaction tr, FollowPlan p)
        {
            foreach (var kv in p.CentreMoves)
            {
                var d = (BlockReference)tr.GetObject(kv.Key.Id, OpenMode.ForWrite);
                SetOutMarks.MoveTo(d, kv.Value.Cx, kv.Value.Cy);
                // When a centre moves, its radius dimension is redrawn through the arc's new
                // middle, because a RadialDimension does not follow the geometry by itself.
                RedrawRadius(db, tr, kv.Key.Mark.Of, kv.Key.Mark.Seg, kv.Value);
            }
            foreach (var m in p.CentreGone)
            {
                var e = tr.GetObject(m.Id, OpenMode.ForWrite) as Entity;
                if (e != null && !e.IsErased) e.Erase();
                // Passing null takes the radius dimension away and does not draw it again.
                RedrawRadius(db, tr, m.Mark.Of, m.Mark.Seg, null);
            }
        }

        /// <summary>Take a curve's radius dimension for one arc away and,
        /// where the arc is still there, draw it again.</summary>
        private static void RedrawRadius(Database db, Transaction tr, string curve,
                                         int seg, ArcPiece? arc)
        {
            foreach (var id in MarksOf(db, tr, curve))
            {
                var e = tr.GetObject(id, OpenMode.ForRead);
                var ws = SetOutStore.Words(e, "LS_SETOUT");
                // Only the radius for this one segment is taken away; the radii of the curve's
                // other arcs stay as they are.
                if (!ws.Contains("DK:radius") || SetOutCurves.SegOf(ws) != seg) continue;
                e.UpgradeOpen(); e.Erase();
            }
            if (arc.HasValue) Radius(db, tr, curve, seg, arc.Value);
        }

        // ---- CARRIER READ ---------------------------------------------------

        /// <summary>The radius the marked arc has now, or NaN when it is gone.</summary>
        internal static double RadiusNow(Database db, Transaction tr, SetOutMark mk)
        {
            var o = SetOutActs.OpenAny(db, tr, mk.Of, OpenMode.ForRead) as Entity;
            if (o == null) return double.NaN;
            // NaN means the curve has gone, or it no longer has an arc at that segment.
            foreach (var kv in ArcsOf(o)) if (kv.Key == mk.Seg) return kv.Value.R;
            return double.NaN;
        }

        /// <summary>The handles of every curve that has a setting-out chord on the plan.</summary>
        internal static List<string> FreeForm(Database db, Transaction tr)
        {
            var held = new List<string>();
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            {
                string typ;
                try { typ = id.ObjectClass.DxfName; } catch { continue; }
                if (typ != "LINE") continue;
                var ws = SetOutStore.Words(tr.GetObject(id, OpenMode.ForRead), "LS_SETOUT");
                if (!Enumerable.Contains(ws, "DK:chord")) continue;
                // The text after the "OF:" prefix is the curve's handle.
                var of = Enumerable.FirstOrDefault(ws, x => x.StartsWith("OF:", StringComparison.Ordinal)); if (of != null) held.Add(of.Substring(3));
            }
            // A curve is listed once, even if it carries more than one chord.
            return Enumerable.ToList(Enumerable.Distinct(held, StringComparer.OrdinalIgnoreCase));
        }
    }
}
