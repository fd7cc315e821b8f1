using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Laying;
using ShapeKind = LandscapeSuite.Core.Laying.ShapeKind;
using LandscapeSuite.Data;
using AcColors = Autodesk.AutoCAD.Colors;

namespace LandscapeSuite.Drawing.Laying
{
    internal sealed partial class LayRunSession
    {
        /// <summary>Tile t's plan hatches' two ROLES:
        /// a laid tile's RECORDED hatches — those are what it reads as —
        /// a new pavement's own two, and null for any other tile or a
        /// TRUE-SIZE field.</summary>
        internal List<PlanHatchLook> HatchLooksOf(LayPlacer.Target t)
        {
            if (t == null || Run == null) return null;
            try
            {
                string h = t.HandleText;
                // The tile takes its values from the first floor that contains its handle. A tile
                // on no floor is looked up alone, and the run's snapshot is used when that lookup
                // yields nothing.
                var floor = Run.Floors.FirstOrDefault(x => x.Contains(h));
                var v = Run.ValuesOf(floor ?? new List<string> { h }) ?? Run.Snapshot();
                // A TRUE-SIZE field has no hatch and no gap —
                // its tile's sheets are solid and touch.
                if (v.TrueSize) return null;
                // A new pavement is one with a NewHandle or one listed in NewAreas. It takes the
                // pavement's own allocation, not the allocation of the tile it stands on.
                if (t.NewHandle != null || NewAreas.Any(n => n.T == t))
                {
                    var alloc = AllocOf(PaveId, PaveVk);
                    return NewLooks(t, v, SlotOf(alloc, 0), SlotOf(alloc, 1));
                }
                // A tile that is not laid, or that has no record, falls through to the null
                // return.
                if (t.Laid && t.Record != null)
                {
                    var al = AllocOf(t.BlockId, t.VariantKey);
                    var a = SlotOf(al, 0);
                    var bb = SlotOf(al, 1);
                    double gRot, gScale;
                    LayPlacer.UcsFrame(Db, t.Normal, out gRot, out gScale);
                    // A zero or negative mm-per-unit value is read as 1. This keeps the division
                    // of the second hatch's origin below from dividing by zero.
                    double rm = MmPerU > 0 ? MmPerU : 1.0;
                    var y = t.Record;
                    // The tile's OWN recorded hatch by that tile's saved
                    // origin, and its item's two recipes.
                    return PlanHatchLooks.Back(
                        y.H1Pattern, y.H1Scale, y.H1Angle,
                        new LandscapeSuite.Core.Lay.LayPt(y.H1Ox, y.H1Oy),
                        a != null ? a.Pattern : null, a != null ? a.Scale : 0, a != null ? a.Angle : 0,
                        bb != null ? bb.Pattern : null, bb != null ? bb.Scale : 0, bb != null ? bb.Angle : 0,
                        bb != null ? new LandscapeSuite.Core.Lay.LayPt(bb.OriginX / rm, bb.OriginY / rm)
                                   : new LandscapeSuite.Core.Lay.LayPt(0, 0),
                        gRot);
                }
            }
            catch (Exception x) { Fault.Note("LayRun — the As a Hatch ghost's looks", x); }
            // Null is returned for a null target, a missing run, a tile that matches neither case,
            // or an exception.
            return null;
        }

        /// <summary>A new pavement's two recipes against its own floor
        /// — its HS1 and HS2, in tile space.</summary>
        internal List<PlanHatchLook> NewLooks(LayPlacer.Target t, LayFloorValues v,
            AllocatedHatch h1, AllocatedHatch h2)
        {
            double ang;
            LayPt? ori;
            // PlanLook derives both the angle and the origin from the first recipe; the second
            // recipe contributes only its pattern, scale and angle.
            PlanLook(t, v, h1, out ang, out ori);
            return PlanHatchLooks.New(
                h1 != null ? h1.Pattern : null, h1 != null ? h1.Scale : 0, h1 != null ? h1.Angle : 0,
                h2 != null ? h2.Pattern : null, h2 != null ? h2.Scale : 0, h2 != null ? h2.Angle : 0,
                v.TrueSize, ang, ori);
        }

        /// <summary>A hatch's pattern, the axis taken back out of its angle
        /// (the drawing's convention) — falling back to SOLID where the
        /// hatch won't.</summary>
        private static void PlanPattern(Database db, Hatch h, string pat, double scale, double ang)
        {
            double gRot = 0;
            double gScale = 1;
            try { LayPlacer.UcsFrame(db, new[] { h.Normal.X, h.Normal.Y, h.Normal.Z }, out gRot, out gScale); }
            catch { gRot = 0; }
            // An empty pattern name, or a SetPattern that reports failure, falls back to SOLID.
            // The angle is rotated back by the UCS frame rotation, which is given in degrees and
            // converted to radians. For example, ang 0.5 rad with gRot 90 gives 0.5 − π/2.
            if (string.IsNullOrEmpty(pat)
                || !HatchLook.SetPattern(h, pat, scale, ang - gRot * Math.PI / 180.0))
                HatchLook.SetPattern(h, "SOLID", 0d, null);
        }

        /// <summary>A new pavement's plan hatch: its recipe with the one
        /// plan origin, tied to its outline and holes.</summary>
        private ObjectId PlanHatch(Transaction tr, Database db, BlockTableRecord space,
            ObjectId outer, List<ObjectId> holes, AllocatedHatch ah, PlanHatchLook look,
            string layer, NewArea n, List<string> lines)
        {
            double ang = look.Ang;
            LayPt? ori = look.Origin;
            Hatch h = null;
            try
            {
                h = new Hatch();
                space.AppendEntity(h);
                tr.AddNewlyCreatedDBObject(h, true);
                h.SetDatabaseDefaults(db);
                if (!string.IsNullOrEmpty(layer)) try { h.Layer = layer; } catch { }
                PlanPattern(db, h, look.Pattern, look.Scale, ang);
                // The plan origin BEFORE the association (a changed pattern
                // re-evaluates on AppendLoop).
                if (ori != null)
                {
                    try { h.Origin = new Point2d(ori.Value.X, ori.Value.Y); }
                    catch { }
                }
                // Its colour and translucency: set before the
                // association — resetting either moves the pattern too.
                if (ah != null)
                {
                    var col = LandscapeSuite.Core.HatchImporter.SpecToColor(ah.Color);
                    if (col != null) try { h.Color = col; } catch { }
                    HatchPlacer.ApplyTransparency(h, ah.Transparency);
                }
                try { h.Elevation = n.Outer.Elevation; } catch { }
                try { h.HatchStyle = Autodesk.AutoCAD.DatabaseServices.HatchStyle.Normal; } catch { }
                string note = null;
                bool tied = false;
                try
                {
                    // Every boundary is opened for write before the associative loops go on; if
                    // any open throws, the catch below leaves tied false and the fallback path
                    // runs.
                    foreach (ObjectId id in new[] { outer }.Concat(holes))
                        tr.GetObject(id, OpenMode.ForWrite); // detect→bind: checked write opens first
                    h.Associative = true;
                    h.AppendLoop(HatchLoopTypes.Outermost, new ObjectIdCollection(new[] { outer }));
                    foreach (ObjectId hole in holes)
                        h.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection(new[] { hole }));
                    h.EvaluateHatch(false);
                    tied = true;
                }
                catch (Exception te)
                {
                    // S2's contingency: a hatch not tied to its edge is
                    // not allowed to stand — it is taken off and laid
                    // from the outline's points, naming the cause.
                    note = te.Message;
                    Fault.Note("LayRun — the new area's hatch was not tied to his outline (spike S2)", te);
                }
                // Fallback path: the half-built hatch is erased and a fresh one is made, so no
                // loop or association from the failed attempt can carry over. Its loops come from
                // the stored ring points, not from the outline entities.
                if (!tied)
                {
                    try { h.Erase(); } catch { }
                    h = new Hatch();
                    space.AppendEntity(h);
                    tr.AddNewlyCreatedDBObject(h, true);
                    h.SetDatabaseDefaults(db);
                    if (!string.IsNullOrEmpty(layer)) try { h.Layer = layer; } catch { }
                    PlanPattern(db, h, look.Pattern, look.Scale, ang);
                    if (ori != null)
                    {
                        try { h.Origin = new Point2d(ori.Value.X, ori.Value.Y); }
                        catch { }
                    }
                    try { h.Elevation = n.Outer.Elevation; } catch { }
                    // The fallback hatch is not associative, so it will not follow later edits to
                    // the outline or the holes.
                    h.Associative = false;
                    // Colour and transparency from the allocation are not applied on this path;
                    // only layer, pattern, origin and elevation are set again.
                    AppendExplicit(h, n.Outer, HatchLoopTypes.External);
                    foreach (NewLoop hole in n.Holes)
                        AppendExplicit(h, hole, HatchLoopTypes.Default);
                    h.EvaluateHatch(false);
                    // The failure message reaches the user's lines only when a list was passed in;
                    // when the exception had no message the log line shows "?".
                    if (lines != null) lines.Add(LayingNewArea.NotTied(note));
                }
                HatchTagLog.Line("laying › new area's plan hatch " + h.Handle.ToString()
                    + (tied ? " tied to " + outer.Handle.ToString()
                        + (holes.Count > 0 ? " + " + holes.Count + " hole(s)" : "")
                        : " NOT tied (" + (note ?? "?") + ")"));
                return h.ObjectId;
            }
            catch (Exception x)
            {
                Fault.Note("LayRun — the new area's hatch was not made", x);
                try
                {
                    if (h != null && !h.IsErased) h.Erase();
                }
                catch { }
                return ObjectId.Null;
            }
        }

        /// <summary>A ring as a hatch loop of either kind — the first
        /// point added again at the end where the two differ, the ring's
        /// bulges alongside: a rounded ring keeps its arcs.</summary>
        private static void AppendExplicit(Hatch h, NewLoop l, HatchLoopTypes type)
        {
            var pts = new Point2dCollection();
            var blg = new DoubleCollection();
            // Each vertex is read as x, y, bulge. A vertex array shorter than 3 entries throws
            // here.
            foreach (double[] v in l.Verts) { pts.Add(new Point2d(v[0], v[1])); blg.Add(v[2]); }
            // The ring is closed by repeating its first point when the first and last points are
            // more than 1e-9 apart. The added closing segment gets bulge 0, so it is straight. A
            // ring that is already closed is passed through unchanged.
            if (pts.Count >= 2 && pts[0].GetDistanceTo(pts[pts.Count - 1]) > 1e-9)
            {
                pts.Add(pts[0]);
                blg.Add(0.0);
            }
            h.AppendLoop(type, pts, blg);
        }

        /// <summary>Read the drawing's shapes into the run,
        /// ahead of its own; with no run yet they are kept aside for
        /// JoinShapes.</summary>
        internal void ReadShapes(Transaction tr)
        {
            try
            {
                List<LayShapeValues> placed = ShapeWriter.Read(tr, Db, Targets, MmPerU);
                if (Run != null)
                {
                    // Placed shapes from the drawing replace the run's earlier placed ones and go
                    // first in the list. Shapes drawn during the run keep their order after them.
                    // A picked index that is now past the end is reset to -1.
                    Run.Shapes.RemoveAll(x => x.Placed);
                    Run.Shapes.InsertRange(0, placed);
                    if (Run.ShapePicked >= Run.Shapes.Count) Run.ShapePicked = -1;
                }
                else _placedShapes = placed;
            }
            catch (Exception x)
            {
                Fault.Note("LayRun — the shapes in the drawing were not read; the run shows none", x);
            }
        }

        /// <summary>Join the shapes read aside into the run:
        /// the run's placed shapes are replaced by them. Inert
        /// with none kept aside.</summary>
        internal void JoinShapes()
        {
            if (_placedShapes == null || Run == null) return;
            Run.Shapes.RemoveAll(x => x.Placed);
            Run.Shapes.InsertRange(0, _placedShapes);
            // The held list is cleared so that a second join does nothing.
            _placedShapes = null;
            if (Run.ShapePicked >= Run.Shapes.Count) Run.ShapePicked = -1;
        }

        /// <summary>Draw a shape — by points (a circle, a rectangle or a
        /// polyline's kinks), by PICKING its own line,
        /// or as a Motif.</summary>
        private void DrawShape()
        {
            LayPlacer.Target t = Current;
            if (t == null) return;
            Run.SetPart(LayPart.Shape);
            // "Motif" names a stamp that sits loose in the field, each
            // moment its own.
            var skw = new PromptKeywordOptions("\nShape [Circle/Rectangle/Polyline/Pick/Motif] <Circle>: ")
            { AllowNone = true };
            skw.AppendKeywordsToMessage = false;
            foreach (string k in new[] { "Circle", "Rectangle", "Polyline", "Pick", "Motif" })
                skw.Keywords.Add(k);
            skw.Keywords.Default = "Circle";
            PromptResult kr = Ed.GetKeywords(skw);
            // Only a cancel or an error stops here. Enter with no keyword (None) falls through to
            // the default, Circle.
            if (kr.Status != PromptStatus.OK && kr.Status != PromptStatus.None)
            {
                _flash = "no shape: the run goes on";
                return;
            }
            string how = kr.Status == PromptStatus.None || string.IsNullOrEmpty(kr.StringResult)
                ? "Circle"
                : kr.StringResult;
            if (how == "Motif") { AskMotif(t); return; }
            List<LayPt> mm = null;
            ShapeOutline studied = ShapeOutline.Circle;
            // The arcs and the picked handle are reset before each ask, so nothing left over from
            // an earlier shape is attached to this one.
            _askArcs = new List<double[]>();
            _askPicked = null;
            try
            {
                switch (how)
                {
                    case "Rectangle":
                        studied = ShapeOutline.Rectangle;
                        mm = AskRectangle(t);
                        break;
                    case "Polyline":
                        studied = ShapeOutline.Polyline;
                        mm = AskPolyline(t);
                        break;
                    case "Pick":
                        studied = ShapeOutline.Picked;
                        mm = AskPick(t);
                        break;
                    default:
                        mm = AskCircle(t);
                        break;
                }
            }
            catch (Exception x)
            {
                Fault.Note("LayRun — a shape was not read", x);
                mm = null;
            }
            // Fewer than three points cannot form a ring. A reason already set by a failed pick is
            // kept; otherwise the generic message is shown.
            if (mm == null || mm.Count < 3)
            {
                // A pick that failed named its own reason; a cancel is silent.
                if (string.IsNullOrEmpty(_flash)) _flash = "no shape: the run goes on";
                return;
            }
            // A circle is round by its making; any other ring is round
            // when its points and its kept arcs make one.
            bool round = studied == ShapeOutline.Circle
                || LandscapeSuite.Core.Lay.ShapeRings.RoundOf(LayShapes.ToMm(mm, MmPerU), _askArcs
                    .Where(a => a != null && a.Length >= 3)
                    .Select(a => new ShapeArc(new LayPt(a[0] * MmPerU, a[1] * MmPerU), a[2] * MmPerU))) != null;
            LayShapeValues sv = LayingShapes.NewShape(Run, ShapeKind.Inlay, studied, mm, round);
            sv.Arcs = _askArcs;
            sv.PickedLine = _askPicked;
            _shapeFor = null;
            ShapePreview();
            _flash = sv.Refused != null ? sv.Name + " is not cut: " + sv.Refused
                : sv.Name + (sv.PickedLine != null ? " is your line" : " drawn") + ": "
                  + (sv.Fill == ShapeFill.None ? "pick its item (With), or Left Empty"
                     : sv.Fill == ShapeFill.Rings ? "Rings: pick each ring's item in the slide-out ▾"
                     : "a hole") + " · Lay cuts it, one Ctrl+Z";
        }

        /// <summary>A picked point through the drawing's current ucs →
        /// this tile's units.</summary>
        private LayPt Units(LayPlacer.Target t, Point3d ucs)
        {
            LayPt m = Mm(t, ucs.TransformBy(Ed.CurrentUserCoordinateSystem));
            return new LayPt(m.X / MmPerUOrOne(MmPerU), m.Y / MmPerUOrOne(MmPerU));
        }

        /// <summary>A world point → this tile's units — the entity
        /// paths' (their points stand where the drawing put them).</summary>
        private LayPt UnitsWcs(LayPlacer.Target t, Point3d wcs)
        {
            LayPt m = Mm(t, wcs);
            return new LayPt(m.X / MmPerUOrOne(MmPerU), m.Y / MmPerUOrOne(MmPerU));
        }

        /// By points: centre, then radius — the rubber circle.
        private List<LayPt> AskCircle(LayPlacer.Target t)
        {
            PromptPointResult c = Ed.GetPoint("\nShape: the circle's centre: ");
            if (c.Status != PromptStatus.OK) return null;
            PromptDistanceOptions ro = new PromptDistanceOptions("\nShape: its radius: ")
            { BasePoint = c.Value, UseBasePoint = true };
            ro.AllowNegative = false; ro.AllowZero = false;
            PromptDoubleResult r = Ed.GetDistance(ro);
            if (r.Status != PromptStatus.OK || r.Value <= 0) return null;
            LayPt at = Units(t, c.Value);
            // The circle is kept as centre plus radius. The centre is in tile units but the radius
            // is the prompt's distance, used as given.
            _askArcs.Add(new double[] { at.X, at.Y, r.Value });
            return LayShapes.ToUnits(LayShapes.Circle(at * MmPerU, r.Value * MmPerU), MmPerU);
        }

        /// By points: two opposite corners — the rubber rectangle.
        private List<LayPt> AskRectangle(LayPlacer.Target t)
        {
            PromptPointResult a = Ed.GetPoint("\nShape: the rectangle's first corner: ");
            if (a.Status != PromptStatus.OK) return null;
            PromptPointResult o = Ed.GetCorner("\nShape: the other corner: ", a.Value);
            if (o.Status != PromptStatus.OK) return null;
            Point3d p = a.Value, q = o.Value;
            // Only corners a and o come from the user; the other two corners are built from them.
            // The order a, (q.X, p.Y), q, (p.X, q.Y) walks the rectangle's edges in sequence.
            return new List<LayPt>
            {
                Units(t, p), Units(t, new Point3d(q.X, p.Y, p.Z)),
                Units(t, q), Units(t, new Point3d(p.X, q.Y, p.Z))
            };
        }

        /// By points: the same kinks a Polyline's gives — Enter closes it.
        private List<LayPt> AskPolyline(LayPlacer.Target t)
        {
            var pts = new List<Point3d>();
            for (;;)
            {
                var ro = new PromptPointOptions(pts.Count < 3
                    ? "\nShape: a point (" + pts.Count + " so far): "
                    : "\nShape: the next point, Enter closes it: ")
                { AllowNone = pts.Count >= 3 };
                // A rubber line from the last point taken.
                if (pts.Count > 0) { ro.BasePoint = pts[pts.Count - 1]; ro.UseBasePoint = true; }
                PromptPointResult r = Ed.GetPoint(ro);
                // Enter is allowed only once three points are taken (AllowNone); any other non-OK
                // status discards the whole polyline.
                if (r.Status == PromptStatus.None) break;
                if (r.Status != PromptStatus.OK) return null;
                pts.Add(r.Value);
            }
            return pts.Count >= 3 ? pts.Select(p => Units(t, p)).ToList() : null;
        }

        // A picked polyline's own bulges are the ring's arcs;
        // a circle's defining radius is kept
        // too — never re-read off its sampled chords.
        /// By PICKING its own line: the line is what
        /// the drawing says it is — a closed polyline or a circle —
        /// each vertex's or the circle's defining circle kept (a ring
        /// with arcs is a stored shape).
        private List<LayPt> AskPick(LayPlacer.Target t)
        {
            var opts = new PromptEntityOptions("\nShape: pick your closed polyline or circle inside the area: ");
            opts.SetRejectMessage("\nThat is not a closed, flat polyline or circle in the field's plane: a picked shape must be one.");
            opts.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline), true);
            opts.AddAllowedClass(typeof(Circle), true);
            PromptEntityResult pr = Ed.GetEntity(opts);
            if (pr.Status != PromptStatus.OK) return null;
            Vector3d n = t.Normal == null ? Vector3d.ZAxis
                : new Vector3d(t.Normal[0], t.Normal[1], t.Normal[2]).GetNormal();
            using (Transaction tr = Db.TransactionManager.StartTransaction())
            {
                var ring = (List<LayPt>)null;
                // A line that is already a shape's is not a new shape.
                Entity se = tr.GetObject(pr.ObjectId, OpenMode.ForRead) as Entity;
                if (ShapeWriter.IsShape(se))
                {
                    tr.Commit();
                    // A shape's mark is skipped without a word (Read's test),
                    // so the run names why the pick came back empty.
                    _flash = "that line is a shape's already: click the shape to pick it";
                    return null;
                }
                var cir = se as Circle;
                var pl = se as Autodesk.AutoCAD.DatabaseServices.Polyline;
                // A circle or polyline counts only when its normal is within about 0.08° of the
                // field's normal (dot product > 0.999999). A flipped normal (dot ≈ −1) is rejected
                // as well.
                if (cir != null && cir.Normal.GetNormal().DotProduct(n) > 0.999999)
                {
                    // A circle is ONE entity + its recorded radius (spec
                    // 055) — the defining circle, not its sampled copy.
                    var at = UnitsWcs(t, cir.Center);
                    _askArcs.Add(new[] { at.X, at.Y, cir.Radius });
                    ring = LayShapes.ToUnits(LayShapes.Circle(at * MmPerU, cir.Radius * MmPerU), MmPerU);
                }
                else if (pl != null && pl.Normal.GetNormal().DotProduct(n) > 0.999999
                         && pl.NumberOfVertices >= 2)
                {
                    var pts = new List<LayPt>();
                    var bulges = new List<double>();
                    for (int i = 0; i < pl.NumberOfVertices; i++)
                    {
                        pts.Add(UnitsWcs(t, pl.GetPoint3dAt(i)));

                        bulges.Add(pl.GetBulgeAt(i));
                    }
                    // Closed by either kind of close.
                    bool closed = pl.Closed;
                    // An open polyline whose last point repeats its first is treated as closed,
                    // and the duplicate point and its bulge are dropped. This check needs more
                    // than two points.
                    if (!closed && pts.Count > 2
                        && (pts[0] - pts[pts.Count - 1]).Length < 1e-9)
                    {
                        pts.RemoveAt(pts.Count - 1);
                        bulges.RemoveAt(bulges.Count - 1);
                        closed = true;
                    }
                    // A closed ring with only two points is accepted when at least one bulge is
                    // non-zero, since the arcs give it area.
                    if (closed
                        && (pts.Count >= 3 || bulges.Any(b => Math.Abs(b) > 1e-12)))
                    {
                        for (int i = 0; i < pts.Count; i++)
                            if (Math.Abs(bulges[i]) > 1e-12)
                            {
                                // The last vertex's arc runs back to vertex 0 through the modulo
                                // index.
                                var arc = LayShapes.ArcOf(pts[i], pts[(i + 1) % pts.Count], bulges[i]);
                                _askArcs.Add(new[] { arc.C.X, arc.C.Y, arc.R });
                            }
                        // The bulges are sampled at a 0.5 mm chord step, converted into tile
                        // units.
                        ring = LayShapes.SampleBulges(pts, bulges, 0.5 / MmPerUOrOne(MmPerU));
                    }
                }
                tr.Commit();
                if (ring == null || ring.Count < 3)
                {
                    // A rejected pick clears the arcs gathered so far, so they are not attached to
                    // the next shape.
                    _askArcs.Clear();
                    _flash = "That is not a closed, flat polyline or circle in the field's plane: a picked shape must be one.";
                    return null;
                }
                _askPicked = pr.ObjectId.Handle.ToString();
                return ring;
            }
        }

        /// <summary>Its own tile's start at a point: set when
        /// the click sits INSIDE the picked shape's loop; otherwise the
        /// run asks for a click inside it.</summary>
        internal void ShapePoint(LayPt clickMm)
        {
            LayShapeValues sv = LayingShapes.Picked(Run);
            // The click arrives in millimetres and is scaled to tile units, so it can be tested
            // against the shape's loop, which is in units.
            var u = clickMm * (1.0 / MmPerUOrOne(MmPerU));
            if (sv != null && sv.Loop.Count >= 3 && LayMath.Inside(sv.Loop, u))
            {
                LayingShapes.SetOwnStart(Run, LayStart.Point, u);
                _flash = "its own tile starts from your point";
            }
            else _flash = "that is not inside the shape: click inside it";
        }

        /// <summary>Ask: take the picked shape away from the field. One
        /// question for a shape in the drawing; a shape not yet laid is
        /// just removed.</summary>
        private void AskRemove()
        {
            LayShapeValues sv = LayingShapes.Picked(Run);
            if (sv == null) { _flash = "no shape picked: click one first"; return; }
            // Only a placed shape that is not already being removed asks for confirmation. Any
            // answer other than Yes, including Enter or a cancel, keeps the shape.
            if (sv.Placed && !sv.Removing)
            {
                var kwm = new PromptKeywordOptions("\n"
                    + (sv.HeldBy == 2 ? "Remove the shape and the band round it: its hole closes, its line, hatch and band go [Yes/No]" :
                     "Remove the shape: its hole closes, its line and hatch go [Yes/No]") + " <No>: ") { AllowNone = true };
                kwm.AppendKeywordsToMessage = false;
                kwm.Keywords.Add("Yes");
                kwm.Keywords.Add("No");
                kwm.Keywords.Default = "No";
                PromptResult kk = Ed.GetKeywords(kwm);
                if (kk.Status != PromptStatus.OK || kk.StringResult != "Yes")
                { _flash = (sv.Name ?? "the shape") + " stays"; return; }
            }
            _flash = LayingShapes.Remove(Run);
            _shapeFor = null;
        }
    }
}
