using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.UI;
using Exception = System.Exception;
using TransientManager = Autodesk.AutoCAD.GraphicsInterface.TransientManager;
using TransientDrawingMode = Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// POLYDIV — cut one drawn (closed) shape into several closed polylines.
    ///
    /// Three ways to take the cut, offered as keywords on every prompt [Equal/Cut/Line] and as a
    /// switch on the panel:
    ///   · Equal — the shape is cut into N parts of equal area, along the longest edge or, when the
    ///     panel says so, across the direction the pointer shows.
    ///   · Cut — two clicked points define the cut line.
    ///   · Line — a line or curve already in the drawing is the cut.
    /// The split is shown as a ghost before it is taken. Esc and Cancel leave the drawing as it was.
    /// </summary>
    public static class PolyDivider
    {
        public static void Run()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog("Open a drawing first."); return; }
            Editor    ed = doc.Editor;
            Database  db = doc.Database;
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch {}

            ObjectId srcId   = ObjectId.Null;
            // PICK FIRST, THEN TAKE THE COMMAND: a single curve already selected is the shape to divide.
            try
            {
                PromptSelectionResult ssr = ed.SelectImplied();
                // Only a pre-selection of exactly one curve is used. Anything else is ignored and
                // the user is prompted.
                if (ssr.Status == PromptStatus.OK && ssr.Value != null && ssr.Value.Count == 1)
                {
                    ObjectId id = ssr.Value.GetObjectIds()[0];
                    if (id.ObjectClass != null && id.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(Curve))))
                        srcId = id;
                }
            }
            catch (Exception ex)
            {
                // A failed read of the pre-selection is not fatal; the command falls back to
                // asking for the shape.
                Fault.Note("PolyDivider — the selection was not read; asking", ex);
            }
            if (srcId == ObjectId.Null)
            {
                PromptEntityOptions peo = new PromptEntityOptions(
                    "\n" + Brand.LinePrefix + " Select the closed shape to divide (polyline, circle or ellipse): ");
                peo.SetRejectMessage("\nPick a closed polyline, circle or ellipse.");
                peo.AddAllowedClass(typeof(Curve), false);
                PromptEntityResult per = ed.GetEntity(peo);
                if (per.Status != PromptStatus.OK) return;
                srcId = per.ObjectId;
            }

            List<Point2d> boundary = null;
            string layer = "0", why = null;
            double mPerU = MPerU(db);
            Color sourceColor = null;
            try
            {
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Curve src = tr.GetObject(srcId, OpenMode.ForRead) as Curve;
                    // A circle passes even without its Closed flag. Any other curve must report
                    // itself closed.
                    if (src == null || (!src.Closed && !(src is Circle)))
                    { ed.WriteMessage("\n" + Brand.LinePrefix + " That shape is not closed.\n"); tr.Commit(); return; }
                    layer = src.Layer;
                    // INHERIT THE SOURCE COLOUR — the pieces are drawn in the colour of the shape they replace.
                    try { sourceColor = src.Color; } catch { }
                    boundary = Flatten(src, out why);
                    tr.Commit();
                }
            }
            catch (Exception ex)
            { ed.WriteMessage("\n" + Brand.LinePrefix + " Divide failed: {0}\n", ex.Message); return; }
            // A null result carries its reason in why. The message adds that reason in brackets
            // only when one was given.
            if (boundary == null || boundary.Count < 3)
            {
                // A SHAPE WE COULD NOT READ IN FULL MUST NOT BE CUT: the divide stops, says what it
                // could not read, and changes nothing.
                ed.WriteMessage("\n" + Brand.LinePrefix +
                    " That shape could NOT be read in full{0}, so it was NOT divided — cutting a shape the suite has only half read would give " +
                    "the wrong pieces and erase the original. Your shape is untouched.\n",
                    string.IsNullOrEmpty(why) ? "" : " (" + why + ")");
                return;
            }

            // ONE NON-MODAL PANEL, READ LIVE DURING THE prompt.
            double totalArea = Math.Abs(SignedArea(boundary)) * mPerU * mPerU;
            LiveDivide live = new LiveDivide(boundary, mPerU);
            PolyDivideWindow div = null;
            PointMonitorEventHandler pm = null;
            List<List<Point2d>> parts = null;
            try
            {
                // Built ONCE, shown FIRST, left open through every prompt.
                try
                {
                    // If the panel fails to open, div stays null, the ghost has no panel, and
                    // Equal falls back to two parts along the longest edge.
                    div = new PolyDivideWindow(totalArea, null);
                    live.Panel = div;
                    div.Changed = () => live.Redraw();
                    // The panel's switch sends the same word the prompt's keyword takes.
                    div.ModeRequested = (PolyDivideWindow.DivMode m) =>
                    {
                        string want = m == PolyDivideWindow.DivMode.Manual       ? "Cut"
                                    : m == PolyDivideWindow.DivMode.Referenced   ? "Line" : "Equal";
                        try
                        {
                            // The panel's choice is typed into the pending prompt as its keyword,
                            // followed by a space to end the input. The prompt then returns
                            // Keyword and the loop switches mode exactly as if the word had been
                            // typed.
                            QueuedCommand.Mark();
                            doc.SendStringToExecute(want + " ", true, false, false);
                        }
                        catch (Exception ex) { Fault.Note("PolyDivider — the way did not reach the prompt", ex); }
                    };
                    div.Show();
                }
                catch (Exception ex)
                { Fault.Note("PolyDivider — the panel did not open; the divide goes on with 2 parts", ex); }

                // The ghost is drawn from the pointer's WORLD position — see LiveDivide.Cursor.
                pm = (s, e) =>
                {
                    // Pointer events must not throw into the editor, so any fault in the preview
                    // is dropped.
                    try { live.Cursor(e.Context.ComputedPoint, e.Context); } catch { }
                };
                ed.PointMonitor += pm;

                PolyDivideWindow.DivMode mode = PolyDivideWindow.DivMode.Equal;
                // A keyword takes effect at the top of the next pass. It is then cleared, so the
                // chosen mode stays until another keyword arrives.
                string askWas = null;   // which WAY the dasher asked for — set only by the keyword
                while (true)
                {
                    if (askWas == "Cut") mode = PolyDivideWindow.DivMode.Manual;
                    else if (askWas == "Line") mode = PolyDivideWindow.DivMode.Referenced;
                    else if (askWas == "Equal") mode = PolyDivideWindow.DivMode.Equal;
                    askWas = null;

                    live.Mode = mode;
                    // The ghost is redrawn for the new mode before its prompt appears, so the
                    // panel readout matches what is being asked.
                    live.Redraw();
                    try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }

                    if (mode == PolyDivideWindow.DivMode.Equal)
                    {
                        PromptPointOptions ppo = new PromptPointOptions("");
                        ppo.SetMessageAndKeywords(
                            "\n" + Brand.LinePrefix + " Click to divide into the parts shown [Cut/Line] (Esc leaves it as it is): ",
                            "Equal Cut Line");
                        PromptPointResult ppr = ed.GetPoint(ppo);
                        if (ppr.Status == PromptStatus.Keyword) { askWas = ppr.StringResult; continue; }
                        // Esc or any status other than OK or Keyword leaves parts null. The report
                        // after the loop then says nothing changed.
                        if (ppr.Status != PromptStatus.OK) break;           // Esc leaves it as it is
                        // The pieces taken are exactly those the ghost showed at the moment of the
                        // click, not a fresh computation.
                        parts = live.Pieces;
                        break;
                    }

                    if (mode == PolyDivideWindow.DivMode.Manual)
                    {
                        PromptPointOptions ppo = new PromptPointOptions("");
                        ppo.SetMessageAndKeywords(
                            "\n" + Brand.LinePrefix + " The first point of the cut [Equal/Line]: ",
                            "Equal Cut Line");
                        PromptPointResult ppr = ed.GetPoint(ppo);
                        if (ppr.Status == PromptStatus.Keyword) { askWas = ppr.StringResult; continue; }
                        if (ppr.Status != PromptStatus.OK) break;

                        // GetPoint returns user-coordinate points, while the boundary is in world
                        // x/y. Both clicks are moved into world coordinates before any cut is
                        // worked out.
                        Matrix3d ua = ed.CurrentUserCoordinateSystem;
                        Point3d a3 = ppr.Value.TransformBy(ua);
                        live.CutStart = new Point2d(a3.X, a3.Y);
                        live.Redraw();
                        PromptPointOptions ppo2 = new PromptPointOptions("");
                        ppo2.SetMessageAndKeywords(
                            "\n" + Brand.LinePrefix + " The second point: click to divide [Equal/Line]: ",
                            "Equal Cut Line");
                        ppo2.UseBasePoint   = true;
                        // The rubber-band base point stays in user coordinates, because the prompt
                        // itself expects user coordinates.
                        ppo2.BasePoint      = ppr.Value;
                        ppo2.UseDashedLine  = true;
                        PromptPointResult ppr2 = ed.GetPoint(ppo2);
                        // The start point is cleared before the status is checked, so a keyword,
                        // Esc or a second click all leave the ghost without a half-drawn cut.
                        live.CutStart = null;                   // the live.Redraw() at the loop's top repaints
                        if (ppr2.Status == PromptStatus.Keyword) { askWas = ppr2.StringResult; continue; }
                        if (ppr2.Status != PromptStatus.OK) break;
                        Point3d a4 = ppr2.Value.TransformBy(ua);
                        Vector2d ad = new Vector2d(a4.X - a3.X, a4.Y - a3.Y);
                        // Two clicks on one spot give no direction. The loop comes back to Manual
                        // and asks for the first point again.
                        if (ad.Length < 1e-9) continue;     // both points on one spot: no cut line yet
                        // The cut line's direction is normalised and passed from the first click.
                        // The line is infinite, so points beyond the shape still cut it.
                        parts = SplitByLine(boundary, new Point2d(a3.X, a3.Y), ad.GetNormal());
                        break;   // the cut
                    }

                    // REFERENCED — the cut runs along a line or curve already in the drawing.
                    PromptEntityOptions peo = new PromptEntityOptions("");
                    peo.SetMessageAndKeywords(
                        "\n" + Brand.LinePrefix + " Click the line that cuts it to divide [Equal/Cut]: ",
                        "Equal Cut Line");
                    peo.SetRejectMessage("\nPick a line, polyline, xline or ray.");
                    peo.AddAllowedClass(typeof(Curve), false);
                    PromptEntityResult pcr = ed.GetEntity(peo);
                    if (pcr.Status == PromptStatus.Keyword) { askWas = pcr.StringResult; continue; }
                    if (pcr.Status != PromptStatus.OK) break;

                    // The cutter is stretched by four boundary diagonals plus one unit, so its
                    // ends reach past any part of the shape. A 50-unit diagonal gives 201.
                    List<Point2d> cutter = ReadCutter(doc, pcr.ObjectId, BoundaryDiagonal(boundary) * 4 + 1);
                    if (cutter == null || cutter.Count < 2)
                    {
                        // Only the panel footer reports this. The loop stays in Referenced mode
                        // and asks again.
                        live.Say("That line could not be read: pick another.", true);
                        continue;
                    }
                    // A two-point cutter is treated as an infinite straight line. A longer path is
                    // followed vertex by vertex, and its bends become edges of both pieces.
                    parts = cutter.Count == 2
                        ? SplitByLine(boundary, cutter[0], (cutter[1] - cutter[0]).GetNormal())
                        : SplitByPath(boundary, cutter);
                    break;   // the cut
                }
            }
            catch (Exception ex) { ed.WriteMessage("\n" + Brand.LinePrefix + " Divide failed: {0}\n", ex.Message); parts = null; }
            finally
            {
                // The pointer monitor is removed before the ghost is cleared, so no late pointer
                // event can draw a new ghost after the clear.
                if (pm != null) { try { ed.PointMonitor -= pm; } catch { } }
                try { live.Clear(); } catch { }
                if (div != null) { try { div.Close(); } catch { } }
            }

            // A null here covers Esc, a missed cut and any failure inside the loop. The drawing
            // has not been touched at this point.
            if (parts == null) { ed.WriteMessage("\n" + Brand.LinePrefix + " Divide · nothing changed; the shape is as it was.\n"); return; }
            // A split always returns two pieces or null. Fewer than two can only come from a
            // preview that produced a single piece.
            if (parts.Count < 2)
            {
                ed.WriteMessage("\n" + Brand.LinePrefix + " The cut has to cross the shape edge in exactly two places. Try a single straight slice right across it.\n");
                return;
            }

            Commit(doc, ed, srcId, layer, sourceColor, parts);
        }

        /// <summary>
        /// Writes the divided pieces and erases the original, in ONE transaction. Everything is
        /// computed before this is called. A cut that yields fewer than two usable pieces changes
        /// nothing.
        /// </summary>
        private static void Commit(Document doc, Editor ed, ObjectId srcId, string layer,
            Color sourceColor, List<List<Point2d>> pieces)
        {
            int made = 0;

            // THE ORIGINAL IS ERASED INSIDE THE SAME TRANSACTION that creates the divided pieces, and
            // the outcome is reported instead of swallowed.
            bool originalGone = false;
            bool committed;
            bool scrapped = false;   // the cut turned out to be none, and the original stands
            Exception eraseEx = null;
            try
            {
                committed = CommandBridge.RunInDocument((d2, tr) =>
                {
                    BlockTableRecord space = (BlockTableRecord)tr.GetObject(
                        d2.Database.CurrentSpaceId, OpenMode.ForWrite);
                    List<ObjectId> created = new List<ObjectId>();
                    foreach (List<Point2d> ptsP in pieces)
                    {
                        // Pieces with fewer than three points or a near-zero area are skipped and
                        // do not count towards made.
                        if (ptsP == null || ptsP.Count < 3 || Math.Abs(SignedArea(ptsP)) < 1e-9) continue;
                        Polyline p = new Polyline();
                        int i = 0;
                        foreach (Point2d v in ptsP) p.AddVertexAt(i++, v, 0, 0, 0);
                        p.Closed = true;
                        p.Layer  = layer;
                        // INHERIT THE SOURCE COLOUR — see the read transaction above.
                        if (sourceColor != null) { try { p.Color = sourceColor; } catch { } }
                        space.AppendEntity(p);
                        tr.AddNewlyCreatedDBObject(p, true);
                        created.Add(p.ObjectId);
                        made++;
                    }
                    // FEWER THAN TWO USABLE PIECES IS NO CUT: the pieces are thrown away and the
                    // original is left exactly as it was.
                    if (made < 2)
                    {
                        // The pieces just appended are erased inside the same transaction, so the
                        // scrapped outcome adds nothing to the drawing.
                        foreach (ObjectId id in created)
                        {
                            try { ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Erase(); }
                            catch { }
                        }
                        scrapped = true;
                        // Returning here means the original is never opened for write.
                        return;
                    }

                    // THE ORIGINAL IS DELETED INSIDE THIS SAME TRANSACTION, so the delete and the
                    // divided pieces land together or not at all.
                    try
                    {
                        DBObject oldObj = tr.GetObject(srcId, OpenMode.ForWrite);
                        // An original that is already erased, or is not an entity, counts as gone,
                        // so the report does not ask the user to delete it.
                        if (!(oldObj is Entity) || oldObj.IsErased) { originalGone = true; }
                        else { oldObj.Erase(); originalGone = true; }
                    }
                    catch (Exception ex) { eraseEx = ex; }
                });
                Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen();
            }
            catch (Exception ex) { ed.WriteMessage("\n" + Brand.LinePrefix + " Divide commit failed: {0}\n", ex.Message); return; }

            // committed is assigned only by RunInDocument. A thrown exception goes to the catch
            // above, which returns before this check.
            if (!committed)
            {
                ed.WriteMessage("\n" + Brand.LinePrefix +
                    " The divide could NOT be committed — nothing was changed and your original shape is untouched.\n");
                return;
            }

            // made is reported as it stood when the pieces were discarded, which is the number of
            // usable pieces the cut gave.
            if (scrapped)
            {
                ed.WriteMessage("\n" + Brand.LinePrefix +
                    " That cut produced only {0} usable piece(s), so NOTHING was changed — the original shape is exactly as it was. Try a single straight slice right across it.\n", made);
                return;
            }

            if (!originalGone)
            {
                // The pieces are real even now, so the method reports honestly instead of claiming
                // a clean divide it did not make.
                Fault.Note("PolyDivider — the original shape was NOT erased; the pieces are sitting on top of it", eraseEx);
                ed.WriteMessage("\n" + Brand.LinePrefix +
                    " Divided into {0} closed polyline(s) — BUT THE ORIGINAL SHAPE COULD NOT BE ERASED and is still underneath them{1}. Delete it by hand, or its area is counted twice from here on.\n",
                    made, eraseEx == null ? "" : " (" + eraseEx.Message + ")");
                return;
            }
            ed.WriteMessage("\n" + Brand.LinePrefix + " Divided into {0} closed polyline(s).\n", made);
        }

        // ------------------------------------------------------------------ polygon reading

        /// <summary>
        /// Polyline vertices, with arc segments flattened to ten steps, or 180 straight steps over the
        /// parameter range for any other curve, returned as an OPEN ring (no repeated last point),
        /// wound counter-clockwise. Returns null when the shape could not be read in full, and sets
        /// <paramref name="why"/> so the report can say what went wrong.
        /// </summary>
        private static List<Point2d> Flatten(Curve crv, out string why)
        {
            why = null;
            // Points are taken as world x/y with z dropped. Every later cut, preview and new
            // polyline works in this plane.
            List<Point2d> pts = new List<Point2d>();
            try
            {
                Polyline pl = crv as Polyline;
                if (pl != null)
                {
                    int n = pl.NumberOfVertices;
                    // For a closed polyline all n segments are walked, including the closing one
                    // from the last vertex back to the first. The open count of n - 1 never runs
                    // for a source that reached here through the closed check in Run.
                    int count = pl.Closed ? n : n - 1;
                    for (int i = 0; i < count; i++)
                    {
                        // The i % n keeps the index inside the vertex list. Only the start vertex
                        // of each segment is added, so the ring never repeats its first point.
                        Point3d v = pl.GetPoint3dAt(i % n);
                        pts.Add(new Point2d(v.X, v.Y));
                        if (pl.GetSegmentType(i) == SegmentType.Arc)
                        {
                            for (int k = 1; k < 10; k++)
                            {
                                // Parameter i + k/10 runs along segment i. With k = 1..9 this adds
                                // nine interior points, so the vertex plus these give ten straight
                                // steps per arc.
                                Point3d q = pl.GetPointAtParameter(i + k / 10.0);
                                pts.Add(new Point2d(q.X, q.Y));
                            }
                        }
                    }
                }
                else
                {
                    // Any curved/elliptical shape: step the parameter range in 180 straight segments.
                    double t0 = crv.StartParam, t1 = crv.EndParam;
                    const int     n     = 180;
                    for (int i = 0; i < n; i++)
                    {
                        // Since i stops at n - 1, the end parameter is never sampled, which keeps
                        // the ring open. For a circle running 0..2π, each step is 2π/180, which is
                        // 2 degrees.
                        Point3d p = crv.GetPointAtParameter(t0 + (t1 - t0) * i / n);
                        pts.Add(new Point2d(p.X, p.Y));
                    }
                }
            }
            catch (Exception ex) { Fault.Note("PolyDivider.Flatten — the outline was not read in full; the divide was refused rather than run on part of it", ex); why = ex.Message; return null; }
            // Coincident neighbours and a repeated closing point are removed before the count
            // check, so a polyline whose vertices all sit on one spot ends up with fewer than
            // three points and is refused.
            Dedup(pts);
            if (pts.Count < 3) { why = "it flattened to " + pts.Count + " point(s)"; return null; }
            // Shoelace area is positive for a counter-clockwise ring, so a negative area means
            // clockwise and the list is reversed. Every caller downstream can then assume one
            // winding.
            if (SignedArea(pts) < 0) pts.Reverse();
            return pts;
        }

        // ------------------------------------------------------------------ cutting by line

        /// Single-line cut: the infinite line through P along D must cross the boundary exactly twice.
        /// Returns both pieces, or null on a miss.
        private static List<List<Point2d>> SplitByLine(List<Point2d> b, Point2d P, Vector2d D)
        {
            // Each boundary edge runs from b[i] to b[(i+1)%n], so the closing edge from the last
            // point to the first is tested as well.
            int n = b.Count;
            List<Hit> hits = new List<Hit>();
            for (int i=0;i<n;i++)
            {
                double t,u; Point2d pt;
                // u is the distance along the cut line in units of D, unbounded because the line
                // is infinite. t is the position on the edge, accepted only between 0 and 1 with a
                // 1e-9 margin.
                if (LineSeg(P,D,b[i],b[(i+1)%n],out t,out u,out pt))
                    hits.Add(new Hit { key=u, edge=i, pt=pt });
            }
            // A cut passing exactly through a vertex is found on both edges that meet there.
            // Merging these leaves one crossing, so a clean vertex cut still counts as two.
            hits = DedupHits(hits, BoundaryDiagonal(b));

            // A cut that touches once or misses gives fewer than two crossings, and a cut through
            // a concave notch gives more. Both are refused with null.
            if (hits.Count != 2) return null;
            return BuildTwoPieces(b, hits[0], hits[1], null);
        }

        /// Cut along a path: each crossing of the path with the boundary, keyed by its distance along
        /// the path. Same split construction as the line cutter.
        private static List<List<Point2d>> SplitByPath(List<Point2d> b, List<Point2d> cutter)
        {
            int n = b.Count;
            List<Hit> hits = new List<Hit>();

            // Walk the cut path, recording every edge it crosses (Hit.key = distance along the path).
            double acc = 0;
            // The path is walked segment by segment. acc is the length covered before the current
            // segment, so a crossing's key is its distance from the path's start.
            for (int i=0;i<cutter.Count-1;i++)
            {
                Point2d p1 = cutter[i], p2 = cutter[i+1];
                double segLen = (p2 - p1).Length;
                for (int e=0;e<n;e++)
                {
                    Point2d ip; double t,u;
                    if (SegSeg(p1,p2,b[e],b[(e+1)%n], out ip,out t,out u))
                        hits.Add(new Hit { key=acc + t*segLen, edge=e, pt=ip });
                }
                acc += segLen;
            }

            hits = DedupHits(hits, BoundaryDiagonal(b));

            // After sorting, h0 is the crossing met first along the path and h1 the one met later.
            if (hits.Count != 2) return null;

            // The path's own vertices BETWEEN the two crossings, in order along the path.
            Hit h0 = hits[0], h1 = hits[1];
            List<Point2d> conn = new List<Point2d>();
            double running = 0.0;
            for (int i = 0; i < cutter.Count; i++)
            {
                if (i > 0) running += (cutter[i] - cutter[i - 1]).Length;
                // Path vertices strictly between the two crossing distances are kept, with a 1e-9
                // margin. This excludes path points that sit on a crossing itself.
                if (running > h0.key + 1e-9 && running < h1.key - 1e-9) conn.Add(cutter[i]);
            }

            return BuildTwoPieces(b, h0, h1, conn);
        }

        /// The cut crosses the boundary at h0 and h1. `connector`, if non-null, holds the cut path's
        /// own vertices from h0 to h1 (null for the line cutter, which walks straight across).
        /// Returns the two pieces.
        private static List<List<Point2d>> BuildTwoPieces(List<Point2d> b, Hit h0, Hit h1, List<Point2d> connector)
        {
            int n = b.Count;
            List<Point2d> pieceA = new List<Point2d>();
            pieceA.Add(h0.pt);
            // When both crossings lie on one edge, piece A has no boundary vertices: it runs
            // straight from h0 to h1 and back along the cut.
            if (h0.edge != h1.edge)
            {
                // Piece A walks forward from the vertex after h0's edge up to and including the
                // start vertex of h1's edge. The n + 1 cap bounds the walk even if h1.edge is
                // never reached.
                int i = (h0.edge + 1) % n;
                for (int g = 0; g < n + 1; g++)
                {
                    pieceA.Add(b[i]);
                    if (i == h1.edge) break;
                    i = (i + 1) % n;
                }
            }
            pieceA.Add(h1.pt);
            // Piece A ends at h1, so the path's own vertices are added in reverse to lead back to
            // h0 and close the ring.
            if (connector != null) for (int k = connector.Count - 1; k >= 0; k--) pieceA.Add(connector[k]);

            List<Point2d> pieceB = new List<Point2d>();
            pieceB.Add(h1.pt);
            // Piece B walks the other way round the ring, from after h1's edge up to h0's edge.
            // Between them, the two pieces use every boundary vertex exactly once.
            int j2 = (h1.edge + 1) % n;
            for (int g = 0; g < n + 1; g++)
            {
                pieceB.Add(b[j2]);
                if (j2 == h0.edge) break;
                j2 = (j2 + 1) % n;
            }
            pieceB.Add(h0.pt);
            // Piece B ends at h0, so the path's vertices are added in their own order to reach h1.
            if (connector != null) for (int k = 0; k < connector.Count; k++) pieceB.Add(connector[k]);

            return new List<List<Point2d>> { pieceA, pieceB };
        }

        // ------------------------------------------------------------------ cut directions

        /// <summary>
        /// <c>n</c> pieces of EQUAL area, cut parallel to <paramref name="cutDir"/>: each cut is found by
        /// bisecting for the position where the low-side piece holds 1/n of the total area.
        /// </summary>
        private static List<List<Point2d>> EqualArea(List<Point2d> boundary, int n, Vector2d cutDir)
        {
            List<List<Point2d>> pcs = new List<List<Point2d>>();
            // Every piece's target area is the whole area over n. The last piece takes whatever is
            // left over.
            double target = Math.Abs(SignedArea(boundary)) / n;
            // along is the cut direction turned a quarter turn, which is the axis the cut position
            // is measured on.
            Vector2d along = new Vector2d(-cutDir.Y, cutDir.X).GetNormal();
            List<Point2d> rem = boundary;

            // Each pass cuts one piece off the low side of what remains, so n - 1 cuts give n
            // pieces.
            for (int k = 0; k < n - 1; k++)
            {
                double lo0 = double.MaxValue, hi0 = double.MinValue;
                foreach (Point2d p in rem)
                {
                    double a = p.X*along.X + p.Y*along.Y;
                    if (a < lo0) lo0 = a;
                    if (a > hi0) hi0 = a;
                }
                // The search range is the remaining shape's extent along the axis. Any cut outside
                // it misses the shape.
                double lo = lo0, hi = hi0, part = (lo0 + hi0) / 2;
                // Forty-two halvings shrink the range by 2^42. A 100-unit extent ends up about
                // 2.3e-11 units wide.
                for (int it = 0; it < 42; it++)
                {
                    double mid = (lo + hi) / 2;
                    part = mid;
                    // Since along is unit length, this point projects to exactly mid on the axis,
                    // so the cut line lies at that position.
                    Point2d origin = new Point2d(along.X * mid, along.Y * mid);
                    List<List<Point2d>> t = SplitByLine(rem, origin, cutDir);
                    // A miss is resolved by which side of the vertex average mid falls on, so the
                    // search is pushed back towards the shape.
                    if (t == null) { if (CentroidProj(rem, along) < mid) hi = mid; else lo = mid; continue; }

                    // The low piece is whichever split piece has its vertex average below mid. If
                    // its area is below target the cut moves up, otherwise down.
                    double aLow = Math.Abs(SignedArea(CentroidProj(t[0], along) < mid ? t[0] : t[1]));
                    if (aLow < target) lo = mid; else hi = mid;
                }
                Point2d o2 = new Point2d(along.X * part, along.Y * part);
                List<List<Point2d>> split = SplitByLine(rem, o2, cutDir);
                // If the final cut misses, the loop stops early and fewer than n pieces are
                // returned, the last one holding the rest of the shape.
                if (split == null) break;
                List<Point2d> lowPiece = CentroidProj(split[0], along) < part ? split[0] : split[1];
                // Reference comparison chooses whichever list object was not taken as the low
                // piece. Point-by-point equality plays no part in this.
                List<Point2d> rest = (object)lowPiece == (object)split[0] ? split[1] : split[0];
                pcs.Add(lowPiece);
                rem = rest;
            }
            pcs.Add(rem);
            return pcs;
        }

        // ------------------------------------------------------------------ maths

        private static bool LineSeg(Point2d P, Vector2d D, Point2d a, Point2d c, out double t, out double u, out Point2d ip)
        {
            t=0; u=0; ip=default(Point2d);
            Vector2d A = c - a;
            // This is the cross product of the cut direction and the edge. A value near zero means
            // they are parallel, and no crossing is reported.
            double denom = D.X*(-A.Y) - (-A.X)*D.Y;
            if (Math.Abs(denom) < 1e-12) return false;
            Vector2d diff = a - P;
            u = (diff.X*(-A.Y) - (-A.X)*diff.Y)/denom;
            t = (D.X*diff.Y - D.Y*diff.X)/denom;
            // Only t, the position on the edge, is bounded. u is left free because the cut line
            // runs both ways without end.
            if (t < -1e-9 || t > 1.0+1e-9) return false;
            ip = new Point2d(a.X + t*A.X, a.Y + t*A.Y);
            return true;
        }

        private static bool SegSeg(Point2d p1, Point2d p2, Point2d p3, Point2d p4,
                                   out Point2d ip, out double t, out double u)
        {
            ip = default(Point2d);
            t = 0; u = 0;
            double denom = (p2.X - p1.X)*(p4.Y - p3.Y) - (p2.Y - p1.Y)*(p4.X - p3.X);
            // Parallel or overlapping segments give no crossing at all.
            if (Math.Abs(denom) < 1e-12) return false;
            t = ((p3.X - p1.X)*(p4.Y - p3.Y) - (p3.Y - p1.Y)*(p4.X - p3.X))/denom;
            u = ((p3.X - p1.X)*(p2.Y - p1.Y) - (p3.Y - p1.Y)*(p2.X - p1.X))/denom;
            // Both parameters must lie in 0..1, with a 1e-9 margin, so that a crossing at a
            // segment end still counts.
            if (t < -1e-9 || t > 1.0 + 1e-9 || u < -1e-9 || u > 1.0 + 1e-9) return false;
            ip = new Point2d(p1.X + t*(p2.X - p1.X), p1.Y + t*(p2.Y - p1.Y));
            return true;
        }

        /// <summary>
        /// Shoelace sum over the ring, closing from the last point to the first. The unit square
        /// (0,0),(1,0),(1,1),(0,1) gives +1.
        /// </summary>
        private static double SignedArea(List<Point2d> p)
        {
            double s = 0; int n=p.Count;
            for (int i=0;i<n;i++){ Point2d a=p[i], b=p[(i+1)%n]; s+= a.X*b.Y - b.X*a.Y; }
            return s/2;
        }

        /// <summary>
        /// This is the plain average of the vertices projected on dir, not the area centroid. It is
        /// used only to tell which side of a cut a piece lies on.
        /// </summary>
        private static double CentroidProj(List<Point2d> p, Vector2d dir)
        {
            double s=0; foreach(var q in p) s+= q.X*dir.X + q.Y*dir.Y;
            // An empty list gives 0 rather than dividing by zero.
            return p.Count>0? s/p.Count : 0;
        }

        /// Diagonal of the boundary's bounding box.
        private static double BoundaryDiagonal(List<Point2d> p)
        {
            double minX=double.MaxValue, minY=double.MaxValue, maxX=double.MinValue, maxY=double.MinValue;
            foreach (Point2d q in p)
            {
                if (q.X<minX) minX=q.X; if (q.Y<minY) minY=q.Y;
                if (q.X>maxX) maxX=q.X; if (q.Y>maxY) maxY=q.Y;
            }
            double dx = maxX-minX, dy = maxY-minY;
            return Math.Sqrt(dx*dx + dy*dy);
        }

        /// Remove a repeated closing vertex and any coincident steps in the boundary.
        private static void Dedup(List<Point2d> p)
        {
            // The walk runs backwards so that RemoveAt does not shift indexes still to be checked.
            for (int i = p.Count - 1; i > 0; i--)
                if (p[i].GetDistanceTo(p[i - 1]) < 1e-9) p.RemoveAt(i);
            // The closing point is removed after the step pass, so a ring drawn with its start
            // repeated at the end becomes open.
            if (p.Count > 1 && p[0].GetDistanceTo(p[p.Count - 1]) < 1e-9) p.RemoveAt(p.Count - 1);
        }

        /// A crossing exactly on a vertex is taken by both edges it touches, so the same point comes
        /// back twice; hits are sorted by key and duplicates within a tolerance are dropped.
        private static List<Hit> DedupHits(List<Hit> hits, double diag)
        {
            hits.Sort((x, y) => x.key.CompareTo(y.key));
            // Tolerance is a millionth of the diagonal, never below 1e-7. A 1000-unit shape merges
            // crossings closer than 0.001.
            double tol = Math.Max(1e-7, diag * 1e-6);
            List<Hit> kept = new List<Hit>();
            foreach (Hit h in hits)
            {
                bool seen = false;
                foreach (Hit k in kept)
                    if (h.pt.GetDistanceTo(k.pt) < tol) { seen = true; break; }
                if (!seen) kept.Add(h);
            }
            return kept;
        }

        /// <summary>
        /// The cutting line or curve as points: a polyline's vertices, or 32 steps over any other
        /// curve's parameter range, with both free ends extended by <paramref name="big"/> so the cut
        /// reaches past the shape. A curve without a finite parameter range (an xline) is read as a
        /// straight segment of ±<paramref name="big"/> through its start point.
        /// </summary>
        private static List<Point2d> ReadCutter(Document doc, ObjectId cutterId, double big)
        {
            List<Point2d> pts = new List<Point2d>();
            using (UndoGroup.ReadLock(doc))
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                Curve cv = tr.GetObject(cutterId, OpenMode.ForRead) as Curve;
                if (cv != null)
                {
                    Polyline pl = cv as Polyline;
                    if (pl != null)
                    {
                        int n = pl.NumberOfVertices, count = pl.Closed ? n : n - 1;
                        // The loop runs to count inclusive. A closed polyline repeats its first
                        // vertex at the end, and an open one gives all n vertices.
                        for (int i = 0; i <= count; i++)
                        {
                            Point3d p3 = pl.GetPoint3dAt(i % n);
                            pts.Add(new Point2d(p3.X, p3.Y));
                        }
                    }
                    else
                    {
                        double t0 = cv.StartParam, t1 = cv.EndParam;
                        // An endless curve, or an empty or reversed parameter range, cannot be
                        // sampled. It becomes a straight cutter through its start point instead.
                        if (double.IsInfinity(t0) || double.IsInfinity(t1) || t1 <= t0)
                        {
                            Point3d p0 = cv.StartPoint;
                            Vector3d d0;
                            // If no derivative can be read, the cutter runs along the x axis.
                            try { d0 = cv.GetFirstDerivative(0.0); } catch { d0 = new Vector3d(1, 0, 0); }
                            Vector2d dir0 = new Vector2d(d0.X, d0.Y);
                            dir0 = dir0.Length < 1e-9 ? new Vector2d(1, 0) : dir0.GetNormal();
                            pts.Add(new Point2d(p0.X - dir0.X * big, p0.Y - dir0.Y * big));
                            pts.Add(new Point2d(p0.X + dir0.X * big, p0.Y + dir0.Y * big));
                            tr.Commit();
                            return pts;
                        }
                        const int n = 32;
                        // Thirty-two steps with both ends sampled give 33 points.
                        for (int i = 0; i <= n; i++)
                        {
                            Point3d p = cv.GetPointAtParameter(t0 + (t1 - t0) * i / n);
                            pts.Add(new Point2d(p.X, p.Y));
                        }
                    }
                }
                tr.Commit();   // read-only transaction — committing it releases it
            }
            // Fewer than two points cannot be extended, and the caller rejects them.
            if (pts.Count < 2) return pts;

            // EXTEND BOTH ENDS along the drawn direction.
            Vector2d startDir = pts[0] - pts[1];
            Vector2d endDir   = pts[pts.Count - 1] - pts[pts.Count - 2];
            // The start is inserted first. pts[pts.Count - 2] was already read into endDir, so the
            // end extension is unaffected.
            if (startDir.Length > 1e-12) pts.Insert(0, pts[0] + startDir.GetNormal() * big);
            if (endDir.Length   > 1e-12) pts.Add(pts[pts.Count - 1] + endDir.GetNormal() * big);
            return pts;
        }

        // ------------------------------------------------------------------ cut direction ask

        private static Vector2d PickDirection(Editor ed, List<Point2d> boundary)
        {
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
            PromptPointOptions peo = new PromptPointOptions(
                "\n" + Brand.LinePrefix + " Cut DIRECTION — first point [Enter = automatic]: ") { AllowNone = true };
            PromptPointResult p1 = ed.GetPoint(peo);
            // Enter, Esc or a keyword falls back to the longest edge.
            if (p1.Status != PromptStatus.OK) return LongestEdgeDir(boundary);

            PromptPointOptions peo2 = new PromptPointOptions(
                "\n" + Brand.LinePrefix + " Cut DIRECTION — second point: ")
            { UseBasePoint = true, BasePoint = p1.Value, UseDashedLine = true };
            PromptPointResult p2 = ed.GetPoint(peo2);
            if (p2.Status != PromptStatus.OK) return LongestEdgeDir(boundary);

            Matrix3d ucs = ed.CurrentUserCoordinateSystem;
            Point3d a = p1.Value.TransformBy(ucs), b = p2.Value.TransformBy(ucs);
            Vector2d d = new Vector2d(b.X - a.X, b.Y - a.Y);
            // Both points are taken into world coordinates first. Two points on one spot also fall
            // back to the longest edge.
            return d.Length < 1e-9 ? LongestEdgeDir(boundary) : d.GetNormal();
        }

        private static Vector2d LongestEdgeDir(List<Point2d> b)
        {
            Vector2d best = new Vector2d(1, 0);
            double bl = -1;
            for (int i = 0; i < b.Count; i++)
            {
                Vector2d e = b[(i + 1) % b.Count] - b[i];
                // Strict greater-than keeps the first of several equal longest edges.
                if (e.Length > bl) { bl = e.Length; best = e; }
            }
            // A ring whose edges are all of zero length falls back to the x axis.
            return best.Length < 1e-9 ? new Vector2d(1, 0) : best.GetNormal();
        }
        // ------------------------------------------------------------------ ground unit

        /// <summary>
        /// The drawing's unit, in metres — 0.001 for mm, 1 for a metre drawing; 1 when it cannot be read.
        /// </summary>
        private static double MPerU(Database db)
        {
            // The helper's result is taken as millimetres per unit. Any failure reads the drawing
            // as metres.
            try { return ThumbnailService.MmPerUnitOf(db) / 1000.0; } catch { return 1.0; }
        }

        // ------------------------------------------------------------------ live ghost

        /// <summary>
        /// The split, <b>shown before it is taken</b>: the pieces are drawn as transient ghosts in
        /// WORLD coordinates and their areas are written to the panel.
        /// </summary>
        private sealed class LiveDivide
        {
            private readonly List<Point2d> _b;
            private readonly double _mPerU;
            private readonly Point2d _centre;

            /// <summary>The pointer, in drawing units (world x/y) — never pixels.</summary>
            private Point2d? _cursor;

            private Vector2d _lastDir;
            private List<Point2d> _hoverCutter;

            public PolyDivideWindow Panel;
            public PolyDivideWindow.DivMode Mode;
            /// <summary>
            /// The first point of the manual cut, in WCS (null until it is picked). Before that the
            /// shape is shown whole.
            /// </summary>
            public Point2d? CutStart;
            /// <summary>The pieces the ghost is showing right now — exactly what would be cut.</summary>
            public List<List<Point2d>> Pieces { get; private set; }

            private readonly List<Entity> _ghost = new List<Entity>();
            private int _lastN = -1;
            private ObjectId _hoverId = ObjectId.Null;

            public LiveDivide(List<Point2d> boundary, double mPerU)
            {
                _b = boundary;
                // A non-positive scale is replaced by 1, so the area readouts never come out as
                // zero or negative.
                _mPerU = mPerU > 0 ? mPerU : 1.0;
                double sx = 0, sy = 0;
                foreach (Point2d p in boundary) { sx += p.X; sy += p.Y; }
                // The vertex average is the pivot for pointer-driven cuts. Its distance from the
                // pointer sets the cut direction.
                _centre = new Point2d(sx / boundary.Count, sy / boundary.Count);
            }

            public void Cursor(Point3d world, InputPointContext ctx)
            {
                _cursor = new Point2d(world.X, world.Y);
                // The ghost follows the pointer only where the pointer decides the cut.
                bool onZero = Mode == PolyDivideWindow.DivMode.Manual && CutStart != null
                           || Mode == PolyDivideWindow.DivMode.Equal && Panel != null && Panel.AlongCursor
                           || Mode == PolyDivideWindow.DivMode.Referenced;
                // In Referenced mode the curve under the pointer is read first, so the redraw cuts
                // with it.
                if (Mode == PolyDivideWindow.DivMode.Referenced) Hover(ctx);
                if (onZero) Redraw();
            }

            private void Hover(InputPointContext ctx)
            {
                ObjectId id = ObjectId.Null;
                try
                {
                    FullSubentityPath[] paths = ctx == null ? null : ctx.GetPickedEntities();
                    if (paths != null && paths.Length > 0)
                    {
                        ObjectId[] ids = paths[0].GetObjectIds();
                        // The last id in the path is taken as the entity under the pointer.
                        if (ids != null && ids.Length > 0) id = ids[ids.Length - 1];
                    }
                }
                catch { id = ObjectId.Null; }
                // While the pointer stays over the same entity, the cutter is not read again.
                if (id == _hoverId) return;
                _hoverId   = id;
                // The cutter is cleared before reading, so a failed read does not leave the
                // previous curve cutting.
                _hoverCutter = null;
                if (id.IsNull) return;
                try
                {
                    Document aDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (aDoc != null)
                        _hoverCutter = PolyDivider.ReadCutter(
                            aDoc, id, PolyDivider.BoundaryDiagonal(_b) * 4 + 1);
                }
                catch { _hoverCutter = null; }
            }

            public void Say(string text, bool amber)
            { if (Panel != null) Panel.SetFoot(text, amber); }

            private static double Area(List<Point2d> p)
            {
                double s = 0;
                for (int i = 0; i < p.Count; i++)
                {
                    Point2d a = p[i], b = p[(i + 1) % p.Count];
                    s += a.X * b.Y - b.X * a.Y;
                }
                return Math.Abs(s) / 2;
            }

            public void Redraw()
            {
                string lineVal = "";
                try
                {
                    if (Mode == PolyDivideWindow.DivMode.Equal)
                    {
                        // The panel's count is raised to at least two. Without a panel, two parts
                        // are used.
                        int n = Panel == null ? 2 : Math.Max(2, Panel.Parts);
                        // ALONG the pointer when the panel says so, else along the longest edge.
                        bool along = Panel != null && Panel.AlongCursor && _cursor != null
                                     && (_cursor.Value - _centre).Length > 1e-9;
                        Vector2d cutDir = along ? (_cursor.Value - _centre).GetNormal()
                                                : PolyDivider.LongestEdgeDir(_b);
                        // The equal split is recomputed only when the count changes or the
                        // direction turns by half a degree or more. Smaller pointer movements
                        // reuse the last pieces.
                        bool same = n == this._lastN && Pieces != null
                                    && Math.Abs(cutDir.GetAngleTo(_lastDir)) < 0.5 * Math.PI / 180;
                        if (!same)
                        {
                            Pieces = PolyDivider.EqualArea(_b, n, cutDir);
                            _lastN  = n;
                            _lastDir = cutDir;
                        }
                        double longest = 0;
                        for (int i = 0; i < _b.Count; i++)
                            longest = Math.Max(longest,
                                (_b[(i + 1) % _b.Count] - _b[i]).Length);
                        lineVal = (Panel != null ? Panel.EachLine() : n + " parts")
                            + "\n" + (along ? "Cuts where you point" : "Cuts along the longest edge · " + (longest * _mPerU).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " m");
                    }
                    else if (Mode == PolyDivideWindow.DivMode.Manual)
                    {
                        // Clearing _lastN forces Equal to recompute when that mode comes back.
                        Pieces = null; _lastN = -1;
                        if (CutStart != null && _cursor != null && (_cursor.Value - CutStart.Value).Length > 1e-9)
                            Pieces = PolyDivider.SplitByLine(_b, CutStart.Value, (_cursor.Value - CutStart.Value).GetNormal());
                        lineVal = CutStart == null
                            ? "Click where the cut starts."
                            : PiecesLine();
                    }
                    else   // Referenced
                    {
                        Pieces = null; _lastN = -1;
                        if (_hoverCutter != null && _hoverCutter.Count >= 2)
                            Pieces = _hoverCutter.Count == 2
                                ? PolyDivider.SplitByLine(_b, _hoverCutter[0], (_hoverCutter[1] - _hoverCutter[0]).GetNormal())
                                : PolyDivider.SplitByPath(_b, _hoverCutter);
                        lineVal = _hoverCutter == null
                            ? "Move over the line that cuts it."
                            : PiecesLine();
                    }
                }
                catch (Exception ex)
                { Pieces = null; Fault.Note("PolyDivider — the ghost could not be worked out", ex); }

                if (Panel != null) Panel.SetReadout(lineVal);
                Draw();
            }

            private string PiecesLine()
            {
                // This readout also covers a cutter that produced no split.
                if (Pieces == null || Pieces.Count < 2)
                    return "This cut does not cross the shape twice: it would not divide it.";
                var parts = new List<string>();
                foreach (List<Point2d> p in Pieces)
                    parts.Add((Area(p) * _mPerU * _mPerU).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                return Pieces.Count + " parts · " + string.Join(" + ", parts.ToArray()) + " m²";
            }

            private void Draw()
            {
                // Earlier ghosts are removed without a repaint. Only the single UpdateScreen at
                // the end repaints.
                Clear(repaint: false);
                if (Pieces == null) return;
                TransientManager tm = TransientManager.CurrentTransientManager;
                IntegerCollection jigCtx = new IntegerCollection();
                foreach (List<Point2d> ptsP in Pieces)
                {
                    // Pieces with fewer than three points are not drawn, but they stay in Pieces.
                    if (ptsP == null || ptsP.Count < 3) continue;
                    try
                    {
                        Polyline p = new Polyline();
                        int i = 0;
                        foreach (Point2d v in ptsP) p.AddVertexAt(i++, v, 0, 0, 0);
                        p.Closed = true;
                        p.ColorIndex = 2;
                        tm.AddTransient(p, TransientDrawingMode.DirectShortTerm, 128, jigCtx);
                        // Every drawn ghost is kept in the list, so Clear can remove it again.
                        _ghost.Add(p);
                    }
                    catch { }
                }
                try { Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen(); } catch { }
            }

            /// <summary>
            /// The public clear repaints, so the last ghost disappears from the screen when the
            /// command ends.
            /// </summary>
            public void Clear() { Clear(true); }

            private void Clear(bool repaint)
            {
                TransientManager tm = TransientManager.CurrentTransientManager;
                IntegerCollection jigCtx = new IntegerCollection();
                foreach (Entity g in _ghost)
                {
                    TransientGraveyard.EraseAndBury(tm, g, jigCtx);
                }
                _ghost.Clear();
                if (repaint)
                {
                    try { Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen(); } catch { }
                }
            }
        }

        private struct Hit
        {
            /// <summary>
            /// For a line cut, key is the position along the line. For a path cut, it is the
            /// distance along the path. Crossings are sorted by it.
            /// </summary>
            public double key;
            /// <summary>
            /// edge is the index of the boundary edge starting at b[edge].
            /// </summary>
            public int edge;
            public Point2d pt;
        }
    }
}
