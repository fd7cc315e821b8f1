/*
 * Draws each tile of a laid hardscape hatch as its own closed polyline and numbers the cut tiles,
 * or erases those pieces again. Both commands end in Run, which resolves the chosen hatches in one
 * transaction and calls Explode or Remove for each. Explode checks the hatch, erases its old
 * pieces, and draws full tiles as they are. It clips each cut tile against a region built from the
 * hatch's loops, then numbers the cut tiles in reading order. Every piece and number carries xdata
 * under AppName with the hatch handle, a kind and a number. Remove and Read find and undo that
 * xdata.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Drawing
{
    // LSLAYPIECES — draws every laid hardscape tile as its own closed polyline
    // and numbers the cut pieces in reading order, or removes those pieces again.
    //
    //   Select the hardscape areas and press Enter. The pieces and their numbers
    //   go on a layer of their own — <layer>-PIECES — and nothing the designer
    //   drew is erased. An area laid with a drawn laying pattern is named and
    //   left out: its pieces are not rectangles.
    public static class LayPieces
    {
        /// <summary>
        /// Invariant culture, so counts and numbers are formatted the same on every machine.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// The registered application name for the xdata. Append writes it, Read reads it back, and
        /// Remove matches on it, so all three must agree.
        /// </summary>
        public const string AppName = "LS_LAYPIECE";

        // Past this many pieces no polylines are drawn; the pieces stay counted
        // in the schedule.
        public const int MaxPieces = 20000;

        /// <summary>
        /// Entry point of the typed command: pick the areas, ask Explode or Remove, then hand off
        /// to Run.
        /// </summary>
        public static void Typed()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }
            Editor ed = doc.Editor;
            if (DrawingLock.Refuse("LSLAYPIECES"))
            {
                return;
            }

            List<ObjectId> hatches = LayPlacer.Pick(ed, "\nSelect the hardscape areas to lay: ");
            if (hatches.Count == 0)
            {
                return;
            }

            PromptKeywordOptions kw = new PromptKeywordOptions("\nPieces [Explode/Remove] <Explode>: ");
            kw.AppendKeywordsToMessage = false;
            kw.Keywords.Add("Explode");
            kw.Keywords.Add("Remove");
            kw.Keywords.Default = "Explode";
            // With AllowNone, a bare Enter returns None, which counts as the Explode default. Any
            // other status, such as Esc, ends the command.
            kw.AllowNone = true;
            PromptResult mode = ed.GetKeywords(kw);
            if (mode.Status != PromptStatus.OK && mode.Status != PromptStatus.None)
            {
                return;
            }
            // Remove is chosen only by an explicit keyword. None also leaves this false.
            bool remove = mode.Status == PromptStatus.OK && mode.StringResult == "Remove";

            Run(doc, hatches, remove);
        }

        // The seam with LSLAY: lay a hardscape and ask to see its pieces.
        public static void ExplodeThese(IList<ObjectId> ids)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || ids == null || ids.Count == 0)
            {
                return;
            }
            if (DrawingLock.Refuse("LSLAYPIECES"))
            {
                return;
            }
            // The ids are copied into a new list, so Run never holds the caller's collection.
            Run(doc, new List<ObjectId>(ids), false);
        }

        /// <summary>
        /// All the hatches are handled in one transaction, committed once at the end. Report lines
        /// are gathered and printed only after the commit.
        /// </summary>
        private static void Run(Document doc, List<ObjectId> ids, bool remove)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;

            List<string> report = new List<string>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                double mmPerU = ThumbnailService.MmPerUnitOf(db);
                foreach (LayPlacer.Target t in LayPlacer.Resolve(tr, db, ids, mmPerU, report))
                {
                    Hatch h = (Hatch)tr.GetObject(t.Id, OpenMode.ForWrite);
                    string name = t.Name ?? "the area";
                    if (remove)
                    {
                        int n = Remove(tr, h);
                        // The piece count drops the plural only at exactly one, as in "1 piece and
                        // their numbers removed."
                        report.Add(name + ": " + (n == 0 ? "no pieces to remove." : string.Format(Inv, "{0:N0} piece{1} and their numbers removed.", n, n == 1 ? "" : "s")));
                        continue;
                    }
                    string why;
                    Result r = Explode(tr, db, h, out why);
                    // A null Result means Explode refused, and its reason is reported as it is.
                    // For example, 40 full and 3 cut tiles read "43 pieces drawn on PAVING-PIECES
                    // — 40 full, 3 cut (numbered 1–3)."
                    report.Add(r == null
                        ? name + ": " + why
                        : string.Format(Inv, "{0}: {1:N0} pieces drawn on {2} — {3:N0} full, {4:N0} cut{5}.",
                            name, r.Full + r.Cut, r.Layer, r.Full, r.Cut,
                            r.Cut > 0 ? " (numbered 1–" + r.Cut.ToString(Inv) + ")" : ""));
                }
                // The commit sits after the loop, so every hatch's erasures and new pieces land
                // together.
                tr.Commit();
            }

            foreach (string line in report)
            {
                // A failing message write is swallowed, so the remaining report lines still print.
                try { ed.WriteMessage("\n" + Brand.LinePrefix + " LSLAYPIECES › " + line); }
                catch { }
            }
        }

        // The piece layer of an area on `areaLayer`.
        public static string PiecesLayer(string areaLayer)
        {
            // For example, "PAVING" gives "PAVING-PIECES", and an empty layer name gives
            // "0-PIECES".
            return (string.IsNullOrEmpty(areaLayer) ? "0" : areaLayer) + "-PIECES";
        }

        // ----- the work ------------------------------------------------------

        // Draws one hatch's pieces. The hatch must be laid at true size (LayHatch);
        // every piece is a closed polyline on the piece layer of the area's layer,
        // carrying the hatch's handle, and the cut ones a number too.
        public static Result Explode(Transaction tr, Database db, Hatch h, out string why)
        {
            // Every refusal returns null with why set. A non-null result means pieces were drawn.
            why = null;
            LayRecord rec;
            if (!LayHatch.IsLaid(h, out rec))
            {
                why = "not laid at true size — lay it first (LSLAY).";
                return null;
            }
            double mmPerU = ThumbnailService.MmPerUnitOf(db);
            // The loops come back in millimetres, because LayHatch.Loops is given mmPerU.
            List<IList<LayPt>> loops = LayHatch.Loops(h, mmPerU, null);
            if (loops == null || loops.Count == 0)
            {
                why = "its boundary could not be read whole — nothing drawn.";
                return null;
            }

            // What it will cost, before anything is erased.
            double area = 0.0;
            // The hatch area is in square drawing units, so it is scaled by mmPerU twice. If that
            // read throws, the absolute areas of the loops are summed instead.
            try { area = h.Area * mmPerU * mmPerU; }
            catch
            {
                foreach (IList<LayPt> lp in loops)
                {
                    area += Math.Abs(LayMath.Area(lp));
                }
            }
            // A drawn pattern's pieces are any shape, so nothing is drawn and
            // nothing is erased.
            if (LayCount.CountsFromArea(rec.Spec))
            {
                why = "laid with a drawn laying pattern — its pieces are any shape, and Explode to Pieces draws rectangular tiles only. They stay counted in the schedule (≈, from the area).";
                return null;
            }
            // Example: an estimate of 25,000 is past MaxPieces of 20,000. Explode returns here,
            // before Remove, so any existing pieces stay.
            double est = LayCount.EstimatePieces(rec.Spec, area);
            if (est > MaxPieces)
            {
                why = string.Format(Inv, "about {0:N0} pieces — past {1:N0}, one polyline per piece is not drawn. They stay counted in the schedule.", est, MaxPieces);
                return null;
            }

            LayPlacer.Crumb?.Invoke("pieces remove");
            // Old pieces of this hatch are erased before drawing, so running again replaces them
            // rather than doubling them.
            Remove(tr, h);

            // The pattern origin goes to millimetres and the pattern angle from radians to
            // degrees, so Classify works in the same units as the loops.
            LayPlace place = new LayPlace(new LayPt(h.Origin.X * mmPerU, h.Origin.Y * mmPerU), h.PatternAngle * 180.0 / Math.PI);
            List<LayCount.Piece> pieces = LayCount.Classify(loops, rec.Spec, place);
            LayPlacer.Crumb?.Invoke("pieces classified " + pieces.Count);

            Result res = new Result();
            res.Layer = PiecesLayer(h.Layer);
            LayerState.Ensure(db, tr, res.Layer, 0);
            // The application name must be in the RegApp table before Append sets xdata that names
            // it.
            EnsureRegApp(db, tr);
            // Pieces go into the block that owns the hatch, which is the same space the hatch is
            // in.
            BlockTableRecord space = (BlockTableRecord)tr.GetObject(h.OwnerId, OpenMode.ForWrite);
            // The hatch handle is stored in each piece's xdata. Remove compares against it to find
            // a hatch's own pieces.
            string src = h.Handle.ToString();

            // A full tile is drawn as it is. A cut tile is clipped against the
            // area's region, which is made once, at the first cut tile, and kept.
            double tol = Math.Max(1e-9, Math.Min(rec.Spec.L, rec.Spec.W) / mmPerU * 1e-6);
            // cutLoops and centres are filled together, so index i in each refers to the same cut
            // tile. ReadingOrder's indices rely on that.
            List<List<List<Point2d>>> cutLoops = new List<List<List<Point2d>>>();
            List<LayPt> centres = new List<LayPt>();
            // The area region is built only when a cut tile appears. While it stays null, every
            // cut tile is skipped. The finally block disposes it.
            Region area2 = null;
            try
            {
                foreach (LayCount.Piece p in pieces)
                {
                    if (p.Kind == LayCount.PieceKind.Full)
                    {
                        Polyline pl = Poly(p.Tile, mmPerU);
                        OnHatchPlane(pl, h);
                        // A full tile carries number 0 in its xdata.
                        Append(tr, space, pl, res.Layer, src, "full", 0); res.Full++;
                        res.Outlines++;
                        res.AreaMm2 += Math.Abs(LayMath.Area(p.Tile));
                        continue;
                    }
                    if (area2 == null)
                    {
                        area2 = AreaRegion(loops, mmPerU);
                    }
                    LayPlacer.Crumb?.Invoke("pieces clip");
                    double au = 0;
                    // au comes back in square drawing units and is converted to mm² below.
                    List<List<Point2d>> cut = area2 == null ? null : Clip(area2, p.Tile, mmPerU, tol, out au);
                    if (cut == null || cut.Count == 0)
                    {
                        continue;     // the boolean left nothing at this size
                    }
                    res.AreaMm2 += au * mmPerU * mmPerU;   // what is left to place
                    cutLoops.Add(cut);
                    // The number sits in the biggest piece of what is left: the left
                    // strip of a brick-bonded edge is two pieces, the bigger gets it.
                    List<Point2d> biggest = null;
                    double bestArea = -1.0;
                    foreach (List<Point2d> lp in cut)
                    {
                        // Each loop from Clip has at least three points and cut is not empty, so
                        // biggest is always set after this loop.
                        double a = Math.Abs(Area2d(lp));
                        if (a > bestArea) { bestArea = a; biggest = lp; }
                    }
                    List<LayPt> mm = new List<LayPt>();
                    foreach (Point2d q in biggest)
                    {
                        mm.Add(new LayPt(q.X * mmPerU, q.Y * mmPerU));
                    }
                    // The centroid is kept in millimetres. It is used both for ordering and for
                    // placing the number.
                    centres.Add(LayMath.Centroid(mm));
                }
            }
            finally
            {
                area2?.Dispose();
            }
            LayPlacer.Crumb?.Invoke("pieces number " + centres.Count);

            // Half the tile's short side is passed to ReadingOrder along with the centres.
            int[] order = LayMath.ReadingOrder(centres, Math.Min(rec.Spec.L, rec.Spec.W) / 2.0);
            // The text height is 30% of the tile's short side, at least 0.001 mm, converted to
            // drawing units. A 100 mm side with mmPerU 1 gives 30 units.
            double th = Math.Max(Math.Min(rec.Spec.L, rec.Spec.W) * 0.3, 0.001) / mmPerU;
            for (int rank0 = 0; rank0 < order.Length; rank0++)
            {
                int i = order[rank0];
                // Numbers run from 1 in reading order. Every loop of one cut tile gets the same
                // number.
                int no = rank0 + 1;
                foreach (List<Point2d> cut in cutLoops[i])
                {
                    Polyline pl = new Polyline();
                    for (int j = 0; j < cut.Count; j++)
                    {
                        pl.AddVertexAt(j, cut[j], 0.0, 0.0, 0.0);
                    }
                    pl.Closed = true;
                    OnHatchPlane(pl, h);
                    Append(tr, space, pl, res.Layer, src, "cut", no);
                    res.Outlines++;
                }
                LayPt c = centres[i];
                // The centre is converted to drawing units at the hatch elevation, then taken from
                // the hatch plane into world coordinates.
                Point3d at = new Point3d(c.X / mmPerU, c.Y / mmPerU, h.Elevation).TransformBy(Matrix3d.PlaneToWorld(h.Normal));
                DBText t = new DBText();
                t.Normal = h.Normal;
                t.Rotation = UcsPlace.RotationOfUcsX(UcsPlace.Ucs(db), h.Normal);
                t.TextString = no.ToString(Inv);
                t.Height = th;
                // Centred, middle-aligned text places itself by AlignmentPoint. Position is set to
                // the same point as well.
                t.HorizontalMode = TextHorizontalMode.TextCenter;
                t.VerticalMode = TextVerticalMode.TextVerticalMid;
                t.Position = at;
                t.AlignmentPoint = at;
                Append(tr, space, t, res.Layer, src, "no", no);
                // AdjustAlignment runs after the text is in the database. If it fails, the text
                // keeps the position given above.
                try { t.AdjustAlignment(db); } catch { }
                // Cut counts numbered tiles, not loops. A tile split in two still counts once.
                res.Cut++;
            }
            return res;
        }

        /// <summary>
        /// Scans the whole owning space for entities whose xdata names this hatch's handle. For
        /// example, 20 full tiles, 5 single-loop cut tiles and 5 numbers are all erased, and 25 is
        /// returned.
        /// </summary>
        public static int Remove(Transaction tr, Hatch h)
        {
            int removed = 0;
            string src = h.Handle.ToString();
            BlockTableRecord space = (BlockTableRecord)tr.GetObject(h.OwnerId, OpenMode.ForRead);
            foreach (ObjectId id in space)
            {
                if (id.IsErased)
                {
                    continue;
                }
                // The DXF class name is read from the ObjectId, so most entities are skipped
                // without being opened.
                string kind = id.ObjectClass.DxfName;
                // Only closed polyline and text carry this record; the loop picks
                // up nothing else, and reads before it erases.
                if (kind != "LWPOLYLINE" && kind != "TEXT")
                {
                    continue;
                }
                Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                string s, k;
                int no;
                if (e == null || !Read(e, out s, out k, out no) || s != src)
                {
                    continue;
                }
                // The entity is opened for read first and upgraded only when it belongs to this
                // hatch.
                e.UpgradeOpen();
                e.Erase();
                if (k != "no")
                {
                    removed++;           // a piece erased is a piece gone;
                }                        // a number erased is not
            }
            return removed;
        }

        // ----- reading back --------------------------------------------------

        public static bool Read(DBObject o, out string source, out string kind, out int number)
        {
            source = null; kind = null; number = 0;
            try
            {
                ResultBuffer rb = o.GetXDataForApplication(AppName);
                if (rb == null)
                {
                    return false;
                }
                int strings = 0;
                foreach (TypedValue tv in rb)
                {
                    if (tv.TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                    {
                        if (strings == 0) source = tv.Value as string;
                        else if (strings == 1) kind = tv.Value as string;
                        strings++;
                    }
                    else if (tv.TypeCode == (int)DxfCode.ExtendedDataInteger32)
                    {
                        number = (int)tv.Value;
                    }
                }
                // A record counts only when it has a source string. The kind may still be null.
                return source != null;
            }
            catch { return false; }
        }

        // ----- internals -----------------------------------------------------

        private static void Append(Transaction tr, BlockTableRecord space, Entity e, string layer, string src, string kind, int no)
        {
            e.Layer = layer;
            space.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
            // The xdata is set after the entity is added to the database and transaction. Its
            // layout of name, source, kind and number is the one Read expects.
            e.XData = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, AppName),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, src),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, kind),
                new TypedValue((int)DxfCode.ExtendedDataInteger32, no));
        }

        /// <summary>
        /// The table is opened for read and upgraded only when AppName is missing, so a second call
        /// changes nothing.
        /// </summary>
        private static void EnsureRegApp(Database db, Transaction tr)
        {
            RegAppTable t = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (t.Has(AppName))
            {
                return;
            }
            t.UpgradeOpen();
            RegAppTableRecord r = new RegAppTableRecord { Name = AppName };
            t.Add(r);
            tr.AddNewlyCreatedDBObject(r, true);
        }

        // Builds the polyline for a tile; the caller puts it on the plane.
        private static Polyline Poly(IList<LayPt> mm, double mmPerU)
        {
            // Vertices go from millimetres to drawing units, with no bulges or widths.
            Polyline p = new Polyline();
            for (int j = 0; j < mm.Count; j++)
            {
                p.AddVertexAt(j, new Point2d(mm[j].X / mmPerU, mm[j].Y / mmPerU), 0.0, 0.0, 0.0);
            }
            p.Closed = true;
            return p;
        }

        /// <summary>
        /// Puts the polyline in the hatch's plane. If setting the normal or elevation throws, the
        /// polyline keeps its default plane.
        /// </summary>
        private static void OnHatchPlane(Polyline pl, Hatch h)
        {
            try
            {
                pl.Normal = h.Normal;
                pl.Elevation = h.Elevation;
            }
            catch { }
        }

        // A closed loop as a flat region. Null when the geometry will not close.
        private static Region RegionOf(IList<LayPt> mm, double mmPerU)
        {
            // The temporary polyline is never added to the database, so the using block disposes
            // it.
            using (Polyline line = Poly(mm, mmPerU))
            {
                DBObjectCollection curves = new DBObjectCollection();
                curves.Add(line);
                DBObjectCollection regions = Region.CreateFromCurves(curves);
                if (regions == null || regions.Count == 0)
                {
                    return null;
                }
                // Only the first region is kept. Any others are disposed so they do not leak.
                Region r = (Region)regions[0];
                for (int i = 1; i < regions.Count; i++)
                {
                    regions[i].Dispose();
                }
                return r;
            }
        }

        // The area as one region: its outer boundaries united, with the loops
        // nested inside an odd number of others taken out as islands.
        private static Region AreaRegion(IList<IList<LayPt>> loops, double mmPerU)
        {
            List<IList<LayPt>> usable = new List<IList<LayPt>>();
            foreach (IList<LayPt> lp in loops)
            {
                // Loops with fewer than three points cannot make a region and are dropped.
                if (lp != null && lp.Count >= 3)
                {
                    usable.Add(lp);
                }
            }
            Region result = null;
            List<IList<LayPt>> islands = new List<IList<LayPt>>();
            for (int i = 0; i < usable.Count; i++)
            {
                int deep = 0;
                for (int j = 0; j < usable.Count; j++)
                {
                    if (j != i && LayMath.Inside(usable[j], usable[i][0]))
                    {
                        deep++;
                    }
                }
                if ((deep & 1) == 1)
                {
                    islands.Add(usable[i]);
                    continue;
                }
                Region r = RegionOf(usable[i], mmPerU);
                if (r == null)
                {
                    continue;
                }
                if (result == null)
                {
                    result = r;
                }
                else
                {
                    result.BooleanOperation(BooleanOperationType.BoolUnite, r);
                    r.Dispose();
                }
            }
            // Null when no outer loop formed a region. Explode then skips every cut tile.
            if (result == null)
            {
                return null;
            }
            foreach (IList<LayPt> hole in islands)
            {
                Region r = RegionOf(hole, mmPerU);
                if (r == null)
                {
                    continue;
                }
                result.BooleanOperation(BooleanOperationType.BoolSubtract, r);
                r.Dispose();
            }
            return result;
        }

        // The tile's part that is inside the area, as closed vertex lists of at
        // least three points each. Empty when nothing is left.
        private static List<List<Point2d>> Clip(Region area, LayPt[] tile, double mmPerU, double tol, out double areaU2)
        {
            areaU2 = 0.0;
            List<List<Point2d>> done = new List<List<Point2d>>();
            Region cut = RegionOf(tile, mmPerU);
            if (cut == null)
            {
                return done;
            }
            // A clone is intersected because the boolean empties the region it is given. That
            // keeps the shared area region whole for the next tile.
            Region inter = (Region)area.Clone();
            try
            {
                cut.BooleanOperation(BooleanOperationType.BoolIntersect, inter);
                areaU2 = cut.Area;
                // A remainder no bigger than tol squared counts as nothing. An empty list is
                // returned, and Explode skips the tile.
                if (areaU2 <= tol * tol)
                {
                    return done;
                }

                // The boundary is taken segment by segment and chained back into
                // loops.
                List<Point2d[]> segs = new List<Point2d[]>();
                Segments(cut, segs);
                Chain(segs, tol, done);
            }
            finally
            {
                inter.Dispose();
                cut.Dispose();
            }
            return done;
        }

        // A region, reduced to the start–end segments of its boundary curves in plan.
        private static void Segments(Entity e, List<Point2d[]> into)
        {
            DBObjectCollection parts = new DBObjectCollection();
            e.Explode(parts);
            foreach (DBObject o in parts)
            {
                try
                {
                    Region r = o as Region;
                    if (r != null)
                    {
                        Segments(r, into);
                        continue;
                    }
                    Curve c = o as Curve;
                    if (c == null)
                    {
                        continue;
                    }
                    Point3d a = c.StartPoint, b = c.EndPoint;
                    into.Add(new Point2d[] { new Point2d(a.X, a.Y), new Point2d(b.X, b.Y) });
                }
                finally { o.Dispose(); }
            }
        }

        // Joins segments end to end into closed loops, snapping inside the gap.
        // An open chain is dropped rather than guessed at.
        private static void Chain(List<Point2d[]> segs, double tol, List<List<Point2d>> into)
        {
            List<Point2d[]> left = new List<Point2d[]>(segs);
            while (left.Count > 0)
            {
                Point2d[] first = left[0];
                left.RemoveAt(0);
                List<Point2d> loop = new List<Point2d> { first[0], first[1] };
                bool grew = true;
                while (grew && loop[0].GetDistanceTo(loop[loop.Count - 1]) > tol)
                {
                    grew = false;
                    Point2d at = loop[loop.Count - 1];
                    for (int i = 0; i < left.Count; i++)
                    {
                        Point2d[] s = left[i];
                        if (s[0].GetDistanceTo(at) <= tol)
                        {
                            // A segment may join at either end, so the winding the pieces came in
                            // does not matter.
                            loop.Add(s[1]); left.RemoveAt(i); grew = true; break;
                        }
                        if (s[1].GetDistanceTo(at) <= tol)
                        {
                            loop.Add(s[0]); left.RemoveAt(i); grew = true; break;
                        }
                    }
                }
                if (loop.Count > 1 && loop[0].GetDistanceTo(loop[loop.Count - 1]) <= tol)
                {
                    // The closing point duplicates the first one and is dropped, because the
                    // polyline is drawn with Closed set.
                    loop.RemoveAt(loop.Count - 1);
                }
                // Chains left with fewer than three points are discarded.
                if (loop.Count >= 3)
                {
                    into.Add(loop);
                }
            }
        }

        /// <summary>
        /// Shoelace formula. The sign follows the winding, so callers take the absolute value.
        /// </summary>
        private static double Area2d(IList<Point2d> p)
        {
            double s = 0.0;
            for (int i = 0; i < p.Count; i++)
            {
                Point2d a = p[i], b = p[(i + 1) % p.Count];
                s += a.X * b.Y - b.X * a.Y;
            }
            return s / 2.0;
        }

        /// <summary>
        /// Counts for the report. Full and Cut count tiles, while AreaMm2 sums full tile areas and
        /// the clipped remainders in mm².
        /// </summary>
        public sealed class Result
        {
            public int Full;
            public int Cut;
            public int Outlines;     // polylines written, fulls and cut loops both
            public string Layer;
            public double AreaMm2;
        }

    }
}
