using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using Lay = LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The frame a tile is drawn in, and the tile read back out of it.
    /// A frame is a rectangle, with a label and, for a half, quarter or
    /// four-way tile, a shaded part, all on its own layer and stamped
    /// under the LS_TILE application with "P:" and the part, then "ID:"
    /// and the tile's id.
    /// It is placed to the right of everything already drawn, level with
    /// the bottom of the drawing, with a gap of twice the frame's larger
    /// side. Only what lies wholly inside it is read; what crosses it is
    /// counted and left alone, and stamped entities and guide layers are
    /// not read.
    /// </summary>
    public static class DrawnTileDraw
    {
        public const string AppName = "LS_TILE";
        public const string LayerDefault = "LS-TILE-FRAME";
        public static string Layer { get { return ToolLayers.Of(ToolLayers.TileFrames); } }

        // --- The frame around the tile --------------------------------

        /// <summary>Draw the frame to the right of the design. null when the
        /// drawing cannot accept it.</summary>
        public static TileFrame Frame(Lay.DrawnTileDef d)
        {
            TileFrame f = null;
            CommandBridge.RunInDocument(delegate(Document doc, Transaction tr)
            {
                Database db = doc.Database;
                f = new TileFrame { W = d.W, H = d.H, MmPerUnit = ThumbnailService.MmPerUnitOf(db) };
                double w = f.Wu, h = f.Hu;
                // To the right of everything already drawn, level with its
                // bottom, with a gap of twice the frame's larger side; at
                // the origin in an empty drawing.
                double side = 2.0 * Math.Max(w, h);
                Point3d ext = db.Extmin, ext2 = db.Extmax;
                // Extmin and Extmax are only taken when they form a real box: a fresh or emptied
                // drawing reports Extmin above Extmax or values near 1e20, and the frame then goes
                // at the origin.
                bool named = ext2.X > ext.X && ext2.Y > ext.Y && ext2.X < 1e20;
                // Worked example: a 300 × 200 mm tile at one mm per unit has side = 600; with the
                // drawing's extents ending at X = 1250 the frame starts at X = 1850.
                f.X0 = named ? Math.Round(ext2.X + side, 3) : 0;
                f.Y0 = named ? Math.Round(ext.Y, 3) : 0;

                EnsureLayer(db, tr);
                EnsureRegApp(db, tr);
                // Model space is opened for write because every entity below is appended to it;
                // the layer and the RegApp must exist first, since Layer and Mark use them.
                BlockTableRecord mspace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                // The outline itself.
                Polyline box = Rect(f.X0, f.Y0, f.X0 + w, f.Y0 + h);
                box.Layer = Layer; box.Linetype = "ByLayer";
                mspace.AppendEntity(box);
                tr.AddNewlyCreatedDBObject(box, true);
                // Mark writes XData under AppName, and that only works once EnsureRegApp has
                // registered LS_TILE in this database.
                Mark(box, "FRAME", d);
                // The handle is kept so Read and Find can find this outline again after the user
                // moves it.
                f.Handle = box.Handle.ToString();

                // A half tile shades its left half, a quarter or four-way
                // tile its upper left quarter.
                if (d.Sym == "half" || d.Sym == "quarter" || d.Sym == "rot4")
                {
                    // For "half" cy is the frame's bottom, so the shaded rectangle spans the full
                    // height of the left half; otherwise it starts at mid-height and covers the
                    // upper left quarter.
                    double cx = f.X0 + w / 2.0, cy = d.Sym == "half"
                        ? f.Y0 : f.Y0 + h / 2.0;
                    Polyline part = Rect(f.X0, cy, cx, f.Y0 + h);
                    part.Layer = Layer;
                    mspace.AppendEntity(part);
                    tr.AddNewlyCreatedDBObject(part, true);
                    // A solid grey fill, mostly transparent.
                    Hatch fill = new Hatch();
                    fill.Layer = Layer;
                    // The hatch is appended to model space before its loop is set: AppendLoop with
                    // an ObjectId boundary needs the boundary and the hatch to be
                    // database-resident.
                    mspace.AppendEntity(fill);
                    tr.AddNewlyCreatedDBObject(fill, true);
                    fill.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                    fill.Color = Color.FromColorIndex(ColorMethod.ByAci, 8);
                    // Transparency alpha 63 out of 255 leaves the grey fill faint enough that
                    // lines drawn over it stay visible.
                    fill.Transparency = new Transparency(63);
                    fill.AppendLoop(HatchLoopTypes.Outermost,
                        new ObjectIdCollection(new ObjectId[] { part.ObjectId }));
                    // EvaluateHatch must come after the pattern and the loop, or the fill has no
                    // geometry to show.
                    fill.EvaluateHatch(true);
                    // Both the boundary and its fill are stamped, so the read skips them and
                    // EraseFrame and OldFrames treat them as parts of this frame.
                    Mark(part, "PART", d);
                    Mark(fill, "PART", d);
                }

                // The label, above the frame.
                DBText note = new DBText();
                // The label sits above the frame by 4 % of the larger side, so it is never inside
                // the frame and never read as part of the tile.
                note.Position = new Point3d(f.X0, f.Y0 + h + 0.04 * Math.Max(w, h), 0);
                note.Height = Math.Max(w, h) / 16.0;
                note.Layer = Layer;
                note.TextString = (string.IsNullOrEmpty(d.Name) ? "Your Tile" : d.Name)
                    + " · " + Num(d.W) + " × " + Num(d.H) + " · The Tile";
                mspace.AppendEntity(note);
                tr.AddNewlyCreatedDBObject(note, true);
                Mark(note, "LABEL", d);

                // Inv keeps the coordinates printed with a dot as the decimal mark, whatever the
                // user's culture is.
                doc.Editor.WriteMessage(string.Format(Inv,
                    "\n{0} The frame is drawn at {1:0.###}, {2:0.###} ({3:0.###} × {4:0.###}): draw inside it with any tool, then double-click the frame.\n",
                    Brand.LinePrefix, f.X0, f.Y0, w, h));
            });
            // Zoom runs after RunInDocument returns, once the frame is committed; f stays null
            // when the delegate did not run.
            if (f != null) Zoom(f);
            return f;
        }

        public static void Zoom(TileFrame f)
        {
            try
            {
                // The view is changed on the active document; with none, or without a frame, the
                // call does nothing.
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null || f == null) return;
                // The frame with a margin around it, a little more above
                // for the label.
                double margin = 0.35 * Math.Max(f.Wu, f.Hu);
                using (ViewTableRecord v = doc.Editor.GetCurrentView())
                {
                    // The view's CenterPoint, Width and Height are in view (DCS) coordinates, so
                    // the corners are taken from world coordinates into the view plane first;
                    // without this the zoom misses in a rotated or non-plan view.
                    Matrix3d wcsToView = Matrix3d.WorldToPlane(v.ViewDirection)
                        * Matrix3d.Displacement(v.Target.GetAsVector().Negate())
                        * Matrix3d.Rotation(v.ViewTwist, v.ViewDirection, v.Target);
                    Point3d a = new Point3d(f.X0 - margin, f.Y0 - margin, 0).TransformBy(wcsToView);
                    Point3d b = new Point3d(f.X0 + f.Wu + margin, f.Y0 + f.Hu + margin * 1.6,
                        0).TransformBy(wcsToView);
                    v.CenterPoint = new Point2d((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);
                    v.Width = Math.Abs(b.X - a.X);
                    v.Height = Math.Abs(b.Y - a.Y);
                    doc.Editor.SetCurrentView(v);
                }
            }
            catch (Exception ex)
            {
                // A failed zoom is only noted: the frame is already drawn and committed at this
                // point.
                Fault.Note("DrawnTileDraw.Zoom — the view stays where it is", ex);
            }
        }

        /// <summary>The frame of a tile already drawn, read back by its
        /// handle; the size comes from the tile itself (mm).</summary>
        public static TileFrame Find(Database db, Transaction tr, string handle, TileFrame was)
        {
            try
            {
                long n;
                // Handles are stored as hexadecimal strings, as Handle.ToString gives them;
                // anything that does not parse as hex means no frame.
                if (!long.TryParse(handle, NumberStyles.HexNumber, Inv, out n)) return null;
                ObjectId id;
                // An erased outline counts as gone, even though its handle still resolves.
                if (!db.TryGetObjectId(new Handle(n), out id) || id.IsErased) return null;
                Polyline p = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                // Anything other than a polyline with at least four vertices is not taken as a
                // frame.
                if (p == null || p.NumberOfVertices < 4) return null;
                double minx = double.MaxValue, miny = double.MaxValue;
                for (int i = 0; i < p.NumberOfVertices; i++)
                {
                    Point2d v = p.GetPoint2dAt(i);
                    minx = Math.Min(minx, v.X); miny = Math.Min(miny, v.Y);
                }
                // Only the corner comes from the outline; the size is taken from the tile passed
                // in, so a stretched outline does not change what is read.
                return new TileFrame { Handle = handle, X0 = minx, Y0 = miny,
                    W = was.W, H = was.H, MmPerUnit = ThumbnailService.MmPerUnitOf(db) };
            }
            catch (Exception ex)
            {
                Fault.Note("DrawnTileDraw.Find — the frame could not be read", ex);
                return null;
            }
        }

        // --- The read -------------------------------------------------

        public static TileRead Read(TileFrame f, bool look,
            IList<ObjectId> only = null)
        {
            TileRead r = new TileRead();
            CommandBridge.RunInDocument(delegate(Document doc, Transaction tr)
            {
                Database db = doc.Database;
                // The frame is looked up by its handle, and the corner
                // comes with it: the frame may have been moved since it
                // was drawn.
                TileFrame live = Find(db, tr, f.Handle, f);
                // With an explicit list of entities the read goes on using the frame's last known
                // corner, even when the outline is gone.
                if (live == null && only == null)
                {
                    r.Error = "The frame is not in the drawing any more: Draw the Frame again.";
                    return;
                }
                // The caller's frame is updated in place with the live corner and scale, so later
                // steps such as KeepBlock use the same place.
                if (live != null) { f.X0 = live.X0; f.Y0 = live.Y0; f.MmPerUnit = live.MmPerUnit; }
                ReadInto(r, db, tr, f, look, only);
            });
            return r;
        }

        static void ReadInto(TileRead r, Database db, Transaction tr, TileFrame f, bool look,
            IList<ObjectId> only)
        {
            IEnumerable<ObjectId> src = only;
            if (src == null)
            {
                BlockTableRecord mspace = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                List<ObjectId> all = new List<ObjectId>();
                foreach (ObjectId id in mspace) all.Add(id);
                src = all;
            }
            // Crossings are counted only when the whole of model space is scanned, not for a list
            // handed in.
            ReadList(r, db, tr, f, look, src, only == null);
        }

        /// <summary>Read the tile's drawing out of a block record. The
        /// block's coordinates are already in millimetres from its own
        /// origin, so the frame is the tile's size at zero; entities that
        /// cross it are counted.</summary>
        public static void ReadFromBlock(Transaction tr, BlockTableRecord btr, TileRead into,
            double w, double h, bool look)
        {
            if (tr == null || btr == null || into == null) return;
            // One millimetre per unit at the origin: the block's content is already in tile
            // millimetres.
            TileFrame f = new TileFrame { X0 = 0, Y0 = 0, W = w, H = h, MmPerUnit = 1 };
            List<ObjectId> ids = new List<ObjectId>();
            foreach (ObjectId id in btr) ids.Add(id);
            ReadList(into, btr.Database, tr, f, look, ids, true);
        }

        /// <summary>The read of one frame, from the entities already
        /// gathered for it; crossings are not counted.</summary>
        internal static void ReadIds(TileRead r, Database db, Transaction tr, TileFrame f,
            bool look, IEnumerable<ObjectId> ids)
        {
            ReadList(r, db, tr, f, look, ids, false);
        }

        static void ReadList(TileRead r, Database db, Transaction tr, TileFrame f, bool look,
            IEnumerable<ObjectId> ids, bool countCrossing)
        {
            // A small tolerance around the frame.
            double tol = 1e-6 * Math.Max(f.Wu, f.Hu) + 1e-9;
            double minx = f.X0 - tol, miny = f.Y0 - tol;
            double maxx = f.X0 + f.Wu + tol, maxy = f.Y0 + f.Hu + tol;
            List<Lay.LayPt[]> raw = new List<Lay.LayPt[]>();
            foreach (ObjectId id in ids)
            {
                // Ids from another database, such as those in a handed-in list, are skipped rather
                // than opened through this transaction.
                if (id.IsNull || id.IsErased || id.Database != db) continue;
                Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (e == null) continue;
                // Anything carrying LS_TILE XData belongs to the frame itself: the outline, the
                // shaded part or the label.
                if (e.GetXDataForApplication(AppName) != null) continue;
                if (Lay.DrawnTile.IsGuideLayer(e.Layer)) continue;
                Extents3d bb;
                // Entities without measurable extents, such as some empty or degenerate objects,
                // are left out without being counted.
                if (!SafeExtents.TryGet(e, out bb)) continue;
                bool inside = bb.MinPoint.X >= minx && bb.MinPoint.Y >= miny
                    && bb.MaxPoint.X <= maxx && bb.MaxPoint.Y <= maxy;
                // What crosses the frame is counted (when asked) and left
                // out; what lies outside it is not the tile's business.
                if (!inside)
                {
                    // The boxes overlap without one containing the other; touching the frame's
                    // edge counts as crossing.
                    bool crossing = bb.MaxPoint.X >= minx && bb.MaxPoint.Y >= miny
                        && bb.MinPoint.X <= maxx && bb.MinPoint.Y <= maxy;
                    if (crossing && countCrossing) r.Crossing++;
                    continue;
                }
                if (e is Hatch)
                {
                    Hatch h = (Hatch)e;
                    // A solid or gradient fill counts as a fill; any other
                    // pattern is ignored.
                    if (h.PatternName == "SOLID" || h.IsGradient) r.Fills++;
                    else r.Ignored++;
                    continue;
                }
                List<Lay.LayPt[]> segs = SegmentsOf(e, f, r);
                // A kind of entity that SegmentsOf does not handle is counted as ignored.
                if (segs == null) { r.Ignored++; continue; }
                raw.AddRange(segs);
            }
            // The segments tidied for the tile's size.
            r.Segs = Lay.DrawnTile.Tidy(raw, f.W, f.H, look);
        }

        /// <summary>An entity as straight segments in tile millimetres,
        /// or null when it is not a kind that is read: arcs, circles,
        /// arcs inside polylines, ellipses and splines are cut into a
        /// number of short lines.</summary>
        public static List<Lay.LayPt[]> SegmentsOf(Entity e, TileFrame f, TileRead count = null)
        {
            double mm = f.MmPerUnit;
            Func<Point3d, Lay.LayPt> toPt = p => Lay.DrawnTile.ToTileMm(p.X, p.Y,
                f.X0, f.Y0, mm);
            Func<Point2d, Lay.LayPt> toPt2 = p => Lay.DrawnTile.ToTileMm(p.X, p.Y,
                f.X0, f.Y0, mm);
            List<Lay.LayPt[]> segs = new List<Lay.LayPt[]>();
            Line ln = e as Line;
            if (ln != null)
            {
                segs.Add(new Lay.LayPt[] { toPt(ln.StartPoint), toPt(ln.EndPoint) });
                if (count != null) count.Straight++;
                return segs;
            }
            Polyline pl = e as Polyline;
            if (pl != null)
            {
                // An open polyline with n vertices has n-1 segments; a closed one adds the segment
                // back to its first vertex.
                int n = pl.Closed ? pl.NumberOfVertices : pl.NumberOfVertices - 1;
                bool bulged = false;
                int before = segs.Count;
                for (int i = 0; i < n; i++)
                {
                    // Segment types other than Arc and Line, such as a zero-length point segment,
                    // add nothing.
                    if (pl.GetSegmentType(i) == SegmentType.Arc)
                    {
                        CircularArc2d a = pl.GetArcSegment2dAt(i);
                        bulged = true;
                        double sa = Math.Atan2(a.StartPoint.Y - a.Center.Y, a.StartPoint.X - a.Center.X);
                        double ea = Math.Atan2(a.EndPoint.Y - a.Center.Y, a.EndPoint.X - a.Center.X);
                        double sweep = ea - sa;
                        // The sweep is signed by direction and never zero, so a segment whose
                        // start and end angles match becomes a full turn rather than nothing;
                        // clockwise gives a negative sweep.
                        if (a.IsClockWise)
                            while (sweep >= 0) sweep -= 2 * Math.PI;
                        else
                            while (sweep <= 0) sweep += 2 * Math.PI;
                        Lay.LayPt c0 = toPt2(a.Center);
                        // The radius is scaled by mm the same way the centre is, so the arc keeps
                        // its shape in tile millimetres.
                        segs.AddRange(Lay.DrawnTile.Arc(c0.X, c0.Y, a.Radius * mm, sa, sweep));
                    }
                    else if (pl.GetSegmentType(i) == SegmentType.Line)
                    {
                        LineSegment2d ls = pl.GetLineSegment2dAt(i);
                        segs.Add(new Lay.LayPt[] { toPt2(ls.StartPoint), toPt2(ls.EndPoint) });
                    }
                }
                if (count != null)
                {
                    if (bulged)
                    {
                        count.CurveObjects++;
                        count.CurveLines += segs.Count - before;
                        count.CurveWords.Add("a polyline with arcs as "
                            + (segs.Count - before) + " lines");
                    }
                    else count.Straight += segs.Count;
                }
                return segs;
            }
            Arc ar = e as Arc;
            if (ar != null)
            {
                double sw = ar.EndAngle - ar.StartAngle;
                while (sw <= 0) sw += 2 * Math.PI;
                Lay.LayPt c = toPt(ar.Center);
                segs.AddRange(Lay.DrawnTile.Arc(c.X, c.Y, ar.Radius * mm, ar.StartAngle, sw));
                if (count != null)
                {
                    count.CurveObjects++;
                    count.CurveLines += segs.Count;
                    count.CurveWords.Add("an arc as " + segs.Count + " lines");
                }
                return segs;
            }
            Circle ci = e as Circle;
            if (ci != null)
            {
                Lay.LayPt c = toPt(ci.Center);
                segs.AddRange(Lay.DrawnTile.Circle(c.X, c.Y, ci.Radius * mm));
                if (count != null)
                {
                    count.CurveObjects++;
                    count.CurveLines += segs.Count;
                    count.CurveWords.Add("a circle as " + segs.Count + " lines");
                }
                return segs;
            }
            // An ellipse or a spline is cut into short lines of equal
            // length along the curve; an old-style 2D or 3D polyline is
            // joined from parameter step to parameter step.
            Curve cu = e as Curve;
            if (cu != null && (e is Ellipse || e is Spline
                               || e is Polyline2d || e is Polyline3d))
            {
                // len is in tile millimetres and is used only for the spline's line count.
                double len = cu.GetDistanceAtParameter(cu.EndParam) * mm;
                int n;
                Ellipse el = e as Ellipse;
                if (el != null)
                {
                    double maj = el.MajorAxis.Length * mm;
                    double min = maj * el.RadiusRatio;
                    // The tightest curvature of an ellipse is b²/a at the ends of its major axis,
                    // so the chord count is sized for that radius; a degenerate ellipse falls back
                    // to the major radius.
                    double rmax = min > 0 ? min * min / maj : maj;
                    n = Math.Max(12, Lay.DrawnTile.ChordCount(rmax,
                        Math.Abs(el.EndAngle - el.StartAngle) < 1e-9
                            ? 2 * Math.PI : Math.Abs(el.EndAngle - el.StartAngle)));
                }
                else if (e is Spline) n = Math.Max(8, Math.Min(96,
                    (int)Math.Ceiling(len / 5.0)));
                else { n = 0; }  // polylines by their own vertices, below
                if (n == 0)
                {
                    // A 2D or 3D polyline joined by its own parameter steps.
                    List<Point3d> pts = new List<Point3d>();
                    // Old-style polylines have one parameter step per vertex, so stepping by one
                    // visits each vertex; the 1e-9 lets the end parameter itself be reached
                    // despite rounding.
                    for (double t = cu.StartParam; t <= cu.EndParam + 1e-9; t++)
                    {
                        pts.Add(cu.GetPointAtParameter(Math.Min(t, cu.EndParam)));
                    }
                    // A closed polyline is joined back to its first point; its end parameter may
                    // already lie there, which then gives one zero-length line.
                    if (cu.Closed && pts.Count > 1) pts.Add(pts[0]);
                    for (int i = 1; i < pts.Count; i++)
                    {
                        segs.Add(new Lay.LayPt[] { toPt(pts[i - 1]), toPt(pts[i]) });
                    }
                    if (count != null) count.Straight += segs.Count;
                    return segs;
                }
                // The distances here are in drawing units, while the count n was worked out in
                // millimetres.
                double l0 = 0, l1 = cu.GetDistanceAtParameter(cu.EndParam);
                Point3d prev = cu.StartPoint;
                for (int i = 1; i <= n; i++)
                {
                    // Math.Min keeps the last step from running past the curve's length through
                    // rounding.
                    Point3d q = cu.GetPointAtDist(Math.Min(l1, l0 + (l1 - l0) * i / n));
                    segs.Add(new Lay.LayPt[] { toPt(prev), toPt(q) });
                    prev = q;
                }
                if (count != null) { count.CurveObjects++; count.CurveLines += segs.Count;
                    count.CurveWords.Add((el != null ? "an ellipse" : "a spline") + " as "
                        + segs.Count + " lines"); }
                return segs;
            }
            return null;
        }

        // --- The kept block -------------------------------------------

        /// <summary>What lies inside the frame written as a block drawing,
        /// with the frame's corner as its zero and in millimetres, and kept
        /// in the tile library. The entities stay where they are. null,
        /// with the error, when nothing was kept.</summary>
        public static string KeepBlock(Database db, Transaction tr, TileFrame f,
            Lay.DrawnTileDef d, out string error, IList<ObjectId> only = null)
        {
            error = null;
            // A tile without a block name gets its file name.
            if (string.IsNullOrEmpty(d.BlockName)) d.BlockName = Lay.DrawnTile.TileFileName(d);
            string block = d.BlockName;
            string dir = Path.Combine(Path.GetTempPath(), "Landscape Suite Tiles", "write");
            try
            {
                Directory.CreateDirectory(dir);
                // The same inside test as the read, but without skipping guide layers, so
                // guide-layer entities inside the frame go into the block.
                ObjectIdCollection ids = new ObjectIdCollection(InsideIds(db, tr, f, only).ToArray());
                if (ids.Count == 0) { error = "nothing is drawn inside the frame"; return null; }
                // The frame's corner becomes the block's zero; the drawing
                // units are then scaled to millimetres.
                using (Database wb = db.Wblock(ids, new Point3d(f.X0, f.Y0, 0)))
                {
                    // The scaling is skipped when the drawing is already in millimetres.
                    if (Math.Abs(f.MmPerUnit - 1) > 1e-9)
                    {
                        using (Transaction t = wb.TransactionManager.StartTransaction())
                        {
                            BlockTableRecord ms = (BlockTableRecord)t.GetObject(
                                SymbolUtilityServices.GetBlockModelSpaceId(wb), OpenMode.ForRead);
                            // Scaling about the frame's corner, which is the block's base point,
                            // turns drawing units into millimetres and keeps the corner in place.
                            Matrix3d scale = Matrix3d.Scaling(f.MmPerUnit, new Point3d(f.X0, f.Y0, 0));
                            foreach (ObjectId id in ms)
                            {
                                Entity e = t.GetObject(id, OpenMode.ForWrite) as Entity;
                                if (e != null) e.TransformBy(scale);
                            }
                            t.Commit();
                        }
                    }
                    wb.Insunits = UnitsValue.Millimeters;
                    string tmp = Path.Combine(dir, block + "_lswrite.tmp.dwg");
                    // An earlier temporary file with the same name is removed before SaveAs.
                    if (File.Exists(tmp)) File.Delete(tmp);
                    // AutoCAD 2018's own drawing format: readable by everything newer.
                    wb.SaveAs(tmp, DwgVersion.AC1032);
                    // The written file is checked before it goes to the library; a bad file is
                    // removed and reported instead.
                    if (!SafeDwg.LooksLikeDwg(tmp))
                    {
                        try { File.Delete(tmp); } catch { }
                        error = "the kept block did not write as a DWG"; return null;
                    }
                }
                // The library call gets the same temporary path that was just written, and its
                // result and error are passed on.
                return LandscapeSuite.Data.Db.KeepTileFile(d,
                    Path.Combine(dir, block + "_lswrite.tmp.dwg"), out error);
            }
            catch (Exception ex)
            {
                Fault.Note("DrawnTileDraw.KeepBlock — the tile's block was not kept", ex);
                // Any failure gives null and the exception's message, never a partial result.
                error = ex.Message; return null;
            }
        }

        /// <summary>Put a tile back into its frame: the kept block's drawing
        /// exploded into the drawing, scaled from millimetres back to the
        /// drawing's units, or, when the kept drawing is missing or cannot
        /// be read, its segments drawn as lines. true when the kept drawing
        /// came back.</summary>
        public static bool PutBack(Database db, Transaction tr, TileFrame f,
            Lay.DrawnTileDef d, out string note)
        {
            note = null;
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            string block = Db.DrawnTileFile(d);
            if (block != null && File.Exists(block))
            {
                try
                {
                    using (Database kept = new Database(false, true))
                    {
                        // The kept drawing is read into a separate database with no document, so
                        // the open drawing is not touched until the insert.
                        SafeRead.Read(kept, block, FileOpenMode.OpenForReadAndAllShare, true, null);
                        // The block's drawing plus a reference to it, exploded into
                        // the drawing itself: the tile's lines come back as lines.
                        string tmp = "LS_TILE_EDIT_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                        ObjectId defId = db.Insert(tmp, kept, true);
                        // Mm per unit is inverted because the block is in millimetres; with 1000
                        // mm per unit s is 0.001. Zero or less falls back to 1.
                        double s = f.MmPerUnit > 0 ? 1 / f.MmPerUnit : 1;
                        using (BlockReference br = new BlockReference(new Point3d(f.X0, f.Y0, 0), defId))
                        {
                            br.ScaleFactors = new Scale3d(s);
                            DBObjectCollection exploded = new DBObjectCollection();
                            // Explode makes new entities that are not yet in the database; each
                            // one is appended to model space, and non-entities are disposed.
                            br.Explode(exploded);
                            foreach (DBObject o in exploded)
                            {
                                Entity e = o as Entity;
                                if (e == null) { o.Dispose(); continue; }
                                ms.AppendEntity(e);
                                tr.AddNewlyCreatedDBObject(e, true);
                            }
                        }
                        try
                        {
                            BlockTableRecord btr = tr.GetObject(defId, OpenMode.ForWrite) as BlockTableRecord;
                            // The temporary block definition is removed only when no reference to
                            // it remains, which the disposed, never-appended reference should
                            // leave true.
                            if (btr != null && btr.GetBlockReferenceIds(true, false).Count == 0)
                                btr.Erase();
                        }
                        catch (Exception gx)
                        {
                            Fault.Note("DrawnTileDraw.PutBack — the editing block stays defined, unused", gx);
                        }
                    }
                    // true even when the temporary block stays defined: the lines are already
                    // back.
                    return true;
                }
                catch (Exception ex)
                {
                    Fault.Note("DrawnTileDraw.PutBack — the kept block could not be read; the lines come back from their numbers", ex);
                    note = "the kept drawing could not be read, so its lines came back as lines";
                }
            }
            else note = "the kept drawing is not in the library, so its lines came back as lines (curves as their short lines)";
            // Despite its name this is units per millimetre; the fallback path uses the tile's own
            // stored segments, so curves come back as their short lines.
            double mmPerUnit = f.MmPerUnit > 0 ? 1.0 / f.MmPerUnit : 1;
            foreach (Lay.LayPt[] g in d.Segs)
            {
                Line ln = new Line(new Point3d(f.X0 + g[0].X * mmPerUnit, f.Y0 + g[0].Y * mmPerUnit, 0),
                    new Point3d(f.X0 + g[1].X * mmPerUnit, f.Y0 + g[1].Y * mmPerUnit, 0));
                ms.AppendEntity(ln); tr.AddNewlyCreatedDBObject(ln, true);
            }
            return false;
        }

        /// <summary>Re-lay every laid hatch in model space whose base is
        /// <paramref name="oldBase"/>. Returns how many were re-laid; the
        /// placer's notes go to <paramref name="lines"/>.</summary>
        public static int ReLayWorn(Database db, Transaction tr, string oldBase,
            List<string> lines)
        {
            int done = 0;
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            List<Hatch> worn = new List<Hatch>();
            foreach (ObjectId id in ms)
            {
                // The class's DXF name is checked before opening, so non-hatch entities are never
                // opened.
                if (id.ObjectClass.DxfName != "HATCH") continue;
                Hatch h = tr.GetObject(id, OpenMode.ForRead) as Hatch;
                LayRecord rec;
                if (h != null && LayHatch.IsLaid(h, out rec) && rec != null && rec.Spec != null
                    && string.Equals(rec.Spec.Drawn, oldBase, StringComparison.OrdinalIgnoreCase))
                    worn.Add(h);
            }
            // Hatches are gathered first and re-laid after, so model space is not iterated while
            // ReLay changes it; a hatch erased by an earlier re-lay is skipped.
            foreach (Hatch src in worn)
            {
                if (src.IsErased) continue;
                string sub;
                if (LayPlacer.ReLay(tr, db, src, out sub)) done++;
                if (!string.IsNullOrEmpty(sub)) lines.Add(sub);
            }
            return done;
        }

        /// <summary>The laid hatches of one block that are not on
        /// <paramref name="newBase"/> yet, re-laid where their variant is
        /// drawn on that base (each variant looked up once). Returns how
        /// many of those hatches lie on the new base afterwards.</summary>
        public static int ReLayToLook(Database db, Transaction tr, string blockId, string newBase,
            List<string> lines)
        {
            if (db == null || tr == null || string.IsNullOrEmpty(blockId)
                || string.IsNullOrEmpty(newBase)) return 0;
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            // The first pass only collects ids, so re-laying does not change model space while it
            // is being iterated.
            List<ObjectId> stamped = new List<ObjectId>();
            foreach (ObjectId id in ms)
            {
                if (id.ObjectClass.DxfName != "HATCH") continue;
                Hatch h = tr.GetObject(id, OpenMode.ForRead) as Hatch;
                string hid;
                int hnum;
                LayRecord rec;
                if (h != null && HatchPlacer.ReadHatchIdentity(h, out hid, out hnum)
                    && string.Equals(hid, blockId, StringComparison.OrdinalIgnoreCase)
                    && LayHatch.IsLaid(h, out rec) && rec != null && rec.Spec != null
                    && !string.Equals(rec.Spec.Drawn ?? "", newBase, StringComparison.OrdinalIgnoreCase))
                    stamped.Add(id);
            }
            if (stamped.Count == 0) return 0;

            // One lookup per variant: every hatch with the same variant key shares the answer, a
            // failed lookup included.
            Dictionary<string, bool> toLook = new Dictionary<string, bool>(StringComparer.Ordinal);
            List<ObjectId> onBase = new List<ObjectId>();
            foreach (ObjectId id in stamped)
            {
                if (id.IsErased) continue;
                Hatch h = tr.GetObject(id, OpenMode.ForRead) as Hatch;
                LayRecord rec;
                // Each hatch is read again, since an earlier re-lay in this loop may have erased
                // or changed it.
                if (h == null || !LayHatch.IsLaid(h, out rec) || rec == null || rec.Spec == null) continue;
                if (string.Equals(rec.Spec.Drawn ?? "", newBase, StringComparison.OrdinalIgnoreCase))
                {
                    onBase.Add(id);
                    continue;
                }
                // A hatch without a variant key uses the empty key.
                string variant = CountEngine.VariantKey(CountEngine.PlacementTags(h)) ?? "";
                bool goes;
                if (!toLook.TryGetValue(variant, out goes))
                {
                    try
                    {
                        Lay.LayFacts facts = Lay.LaySource.For(blockId, variant);
                        goes = facts != null && facts.Spec != null
                            && string.Equals(facts.Spec.Drawn ?? "", newBase, StringComparison.OrdinalIgnoreCase);
                    }
                    catch (Exception ex)
                    {
                        Fault.Note("DrawnTileDraw.ReLayToLook — the variant was not read; its areas stay as laid", ex);
                        goes = false;
                    }
                    toLook[variant] = goes;
                }
                if (goes)
                {
                    string sub;
                    // The id is added even when ReLay returns false; the last loop checks what
                    // each hatch actually lies on.
                    LayPlacer.ReLay(tr, db, h, out sub);
                    if (!string.IsNullOrEmpty(sub)) lines.Add(sub);
                    onBase.Add(id);
                }
            }

            int done = 0;
            // The count is taken from the hatches as they are after re-laying, so one that did not
            // move, or was erased, is left out.
            foreach (ObjectId id in onBase)
            {
                if (id.IsErased) continue;
                Hatch h = tr.GetObject(id, OpenMode.ForRead) as Hatch;
                LayRecord rec;
                if (h != null && LayHatch.IsLaid(h, out rec) && rec != null && rec.Spec != null
                    && string.Equals(rec.Spec.Drawn ?? "", newBase, StringComparison.OrdinalIgnoreCase))
                    done++;
            }
            return done;
        }

        /// <summary>Erase every part of the frame stamped with the tile's
        /// id. Returns the number erased.</summary>
        public static int EraseFrame(Database db, Transaction tr, string id)
        {
            int n = 0;
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId oid in ms)
            {
                Entity e = tr.GetObject(oid, OpenMode.ForRead) as Entity;
                ResultBuffer rb = e == null ? null : e.GetXDataForApplication(AppName);
                if (rb == null) continue;
                bool ours = false;
                foreach (TypedValue v in rb)
                {
                    // Only the "ID:" string under LS_TILE marks a frame's part; all parts of the
                    // frame, label and fill included, carry the same id.
                    if (v.TypeCode == 1000 && v.Value as string == "ID:" + id) ours = true;
                }
                if (ours)
                {
                    // Opened for read and upgraded only for the parts that match; a part on a
                    // locked layer throws here.
                    e.UpgradeOpen(); e.Erase();
                    n++;
                }
            }
            return n;
        }

        /// <summary>The unstamped entities that lie wholly inside the frame,
        /// from model space or from <paramref name="only"/>.</summary>
        public static List<ObjectId> InsideIds(Database db, Transaction tr, TileFrame f,
            IList<ObjectId> only = null)
        {
            List<ObjectId> inside = new List<ObjectId>();
            // The same inside test and tolerance as ReadList, without the guide-layer rule.
            double tol = 1e-6 * Math.Max(f.Wu, f.Hu) + 1e-9;
            IEnumerable<ObjectId> src = only;
            if (src == null)
            {
                BlockTableRecord mspace = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                List<ObjectId> all = new List<ObjectId>();
                foreach (ObjectId id in mspace) all.Add(id);
                src = all;
            }
            foreach (ObjectId id in src)
            {
                if (id.IsNull || id.IsErased || id.Database != db) continue;
                Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (e == null) continue;
                // The frame's own stamped parts are never counted as inside.
                if (e.GetXDataForApplication(AppName) != null) continue;
                Extents3d bb;
                if (!SafeExtents.TryGet(e, out bb)) continue;
                if (bb.MinPoint.X >= f.X0 - tol && bb.MinPoint.Y >= f.Y0 - tol
                    && bb.MaxPoint.X <= f.X0 + f.Wu + tol && bb.MaxPoint.Y <= f.Y0 + f.Hu + tol)
                    inside.Add(id);
            }
            return inside;
        }

        /// <summary>The frame stamped with the tile's id, read back with its
        /// size in millimetres. null when there is none.</summary>
        public static TileFrame Marked(Database db, Transaction tr,
            Lay.DrawnTileDef d)
        {
            if (d == null || string.IsNullOrEmpty(d.Id)) return null;
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                if (id.IsErased) continue;
                Polyline pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                if (pl == null || pl.NumberOfVertices < 4) continue;
                bool frame = false, same = false;
                // The XData buffer is disposed; a polyline without LS_TILE XData is skipped at
                // once.
                using (ResultBuffer rb = pl.GetXDataForApplication(AppName))
                {
                    if (rb == null) continue;
                    foreach (TypedValue v in rb)
                    {
                        string s = v.Value as string;
                        if (s == "P:FRAME") frame = true;
                        else if (s == "ID:" + d.Id) same = true;
                    }
                }
                // Both marks are needed: the outline, not the shaded part, which has the same id.
                if (!frame || !same) continue;
                double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    Point2d v = pl.GetPoint2dAt(i);
                    minx = Math.Min(minx, v.X); miny = Math.Min(miny, v.Y);
                    maxx = Math.Max(maxx, v.X); maxy = Math.Max(maxy, v.Y);
                }
                // Unlike Find, the size comes from the outline in millimetres and is rounded to
                // 0.001 mm.
                double mmPerUnit = ThumbnailService.MmPerUnitOf(db);
                return new TileFrame { Handle = pl.Handle.ToString(), X0 = minx, Y0 = miny,
                    MmPerUnit = mmPerUnit, W = Math.Round((maxx - minx) * mmPerUnit, 3),
                    H = Math.Round((maxy - miny) * mmPerUnit, 3) };
            }
            return null;
        }

        public sealed class OldFrame
        {
            public TileFrame Frame;
            public string TileId = "";
            public List<ObjectId> Parts = new List<ObjectId>();
            public List<ObjectId> Inside = new List<ObjectId>();
        }

        /// <summary>The frames already in the drawing, one per stamped tile
        /// id, each with its stamped parts, its outline and what lies wholly
        /// inside it.</summary>
        public static List<OldFrame> OldFrames(Database db, Transaction tr)
        {
            Dictionary<string, OldFrame> seen = new Dictionary<string, OldFrame>(StringComparer.Ordinal);
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            double mm = ThumbnailService.MmPerUnitOf(db);
            foreach (ObjectId id in ms)
            {
                if (id.IsErased) continue;
                Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (e == null) continue;
                string tid = null; bool frame = false;
                using (ResultBuffer rb = e.GetXDataForApplication(AppName))
                {
                    if (rb == null) continue;
                    foreach (TypedValue v in rb)
                    {
                        string s = v.Value as string;
                        if (s == "P:FRAME") frame = true;
                        else if (s != null && s.StartsWith("ID:", StringComparison.Ordinal))
                            tid = s.Substring(3);
                    }
                }
                // Stamped entities without an id are grouped together under the empty id.
                tid = tid ?? "";
                OldFrame rec;
                if (!seen.TryGetValue(tid, out rec))
                {
                    // One record per stamped tile id.
                    rec = new OldFrame { TileId = tid };
                    seen[tid] = rec;
                }
                rec.Parts.Add(id);
                Polyline p = e as Polyline;
                // The first outline found for an id is its frame; later ones are kept only as
                // parts.
                if (frame && p != null && p.NumberOfVertices >= 4 && rec.Frame == null)
                {
                    double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
                    for (int i = 0; i < p.NumberOfVertices; i++)
                    {
                        Point2d v = p.GetPoint2dAt(i);
                        minx = Math.Min(minx, v.X); miny = Math.Min(miny, v.Y);
                        maxx = Math.Max(maxx, v.X); maxy = Math.Max(maxy, v.Y);
                    }
                    rec.Frame = new TileFrame { Handle = p.Handle.ToString(), X0 = minx, Y0 = miny,
                        MmPerUnit = mm, W = Math.Round((maxx - minx) * mm, 3),
                        H = Math.Round((maxy - miny) * mm, 3) };
                }
            }
            // What lies wholly inside each frame.
            foreach (OldFrame rec in seen.Values)
                if (rec.Frame != null) rec.Inside = InsideIds(db, tr, rec.Frame);
            return new List<OldFrame>(seen.Values);
        }

        /// <summary>Whether a frame and a tile are the same size, within half
        /// a millimetre on each side. <paramref name="frameW"/> and
        /// <paramref name="frameH"/> are the frame's in millimetres.</summary>
        internal static bool SameSize(double frameW, double frameH, double tileW, double tileH)
        {
            // Worked example: 300.4 × 199.6 against 300 × 200 is the same size; 300.6 is not.
            return Math.Abs(frameW - tileW) <= 0.5 && Math.Abs(frameH - tileH) <= 0.5;
        }

        /// <summary>What to do with a frame on close: "none" when it is not
        /// ours, "erase" when its frame is not found or nothing is drawn
        /// inside it, otherwise "ask".</summary>
        internal static string OnClose(bool ours, bool found, int inside)
        {
            if (!ours) return "none";
            // An empty or missing frame is erased without asking; the order of the tests means a
            // frame that is not ours is never erased.
            if (!found || inside <= 0) return "erase";
            return "ask";
        }
        /// <summary>Erase what is drawn inside the frame. Returns the number
        /// erased; items on a <b>locked layer</b> stay and are counted in
        /// <paramref name="locked"/>.</summary>
        public static int EraseInside(Database db, Transaction tr, TileFrame f, out int locked)
        {
            int n = 0;
            locked = 0;
            foreach (ObjectId id in InsideIds(db, tr, f))
            {
                Entity e = (Entity)tr.GetObject(id, OpenMode.ForRead);
                LayerTableRecord ltr = tr.GetObject(e.LayerId, OpenMode.ForRead) as LayerTableRecord;
                // Locked-layer entities are left in place rather than upgraded, which would throw.
                if (ltr != null && ltr.IsLocked) { locked++; continue; }
                e.UpgradeOpen(); e.Erase();
                n++;
            }
            return n;
        }

        // --- building the frame entities ------------------------------

        static Polyline Rect(double x0, double y0, double x1, double y1)
        {
            // Four corners in counter-clockwise order from the lower left, closed.
            Polyline p = new Polyline(4);
            p.AddVertexAt(0, new Point2d(x0, y0), 0, 0, 0);
            p.AddVertexAt(1, new Point2d(x1, y0), 0, 0, 0);
            p.AddVertexAt(2, new Point2d(x1, y1), 0, 0, 0);
            p.AddVertexAt(3, new Point2d(x0, y1), 0, 0, 0);
            p.Closed = true;
            return p;
        }

        static void Mark(Entity e, string part, Lay.DrawnTileDef d)
        {
            // Setting XData replaces any XData this entity had.
            e.XData = new ResultBuffer(
                new TypedValue(1001, AppName),
                new TypedValue(1000, "P:" + part),
                new TypedValue(1000, "ID:" + d.Id));
        }

        // --- shared plumbing ------------------------------------------

        static void EnsureLayer(Database db, Transaction tr)
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (lt.Has(Layer))
            {
                try
                {
                    LayerTableRecord ex = (LayerTableRecord)tr.GetObject(lt[Layer], OpenMode.ForRead);
                    // A hidden, frozen or locked frame layer is turned back on and unlocked so the
                    // new frame can be seen and edited.
                    if (ex.IsLocked || ex.IsFrozen || ex.IsOff)
                    {
                        ex.UpgradeOpen();
                        ex.IsLocked = false; ex.IsFrozen = false; ex.IsOff = false;
                    }
                }
                catch (Exception lex)
                {
                    // A layer that cannot be opened up is only noted; the frame is still drawn on
                    // it.
                    Fault.Note("DrawnTileDraw.EnsureLayer — " + Layer
                        + " could not be opened up", lex);
                }
                return;
            }
            lt.UpgradeOpen();
            LayerTableRecord ltr = new LayerTableRecord
            {
                Name = Layer,
                Color = Color.FromColorIndex(ColorMethod.ByAci, 8),
                IsPlottable = false
            };
            lt.Add(ltr);
            tr.AddNewlyCreatedDBObject(ltr, true);
        }

        static void EnsureRegApp(Database db, Transaction tr)
        {
            RegAppTable rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (rat.Has(AppName)) return;
            rat.UpgradeOpen();
            RegAppTableRecord r = new RegAppTableRecord { Name = AppName };
            rat.Add(r);
            tr.AddNewlyCreatedDBObject(r, true);
        }

        /// <summary>
        /// Three decimals at most and no trailing zeros: 300.0 prints as 300, 299.4567 as 299.457.
        /// </summary>
        static string Num(double v) { return Math.Round(v, 3).ToString("0.###", Inv); }
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
