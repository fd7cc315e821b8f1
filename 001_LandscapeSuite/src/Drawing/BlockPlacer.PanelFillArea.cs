/*
 * Runs the Fill an Area prompt loop and finds the bed to fill, then links that bed back to the
 * drawing's own linework so it can be laid again. PanelFillArea repeatedly calls PickArea, which
 * gets a bed in one of three ways: from a dropped curve, from an outline the user draws, from a
 * picked closed curve, or from a click inside; any other keyword or a cancel leaves the loop. A
 * click inside goes through TraceArea, which first walks the linework and, failing that, traces
 * loops with HPGAPTOL set for the call. For a traced bed, MatchOutline looks for a drawn closed
 * curve of the same extents and area; if there is none, BoundaryLines gathers the lines lying
 * along the outline. GhostAndPlace then places the plants, and its "again" result asks for another
 * bed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Core.Types;
using LandscapeSuite.UI;

namespace LandscapeSuite.Drawing
{
    public static partial class BlockPlacer
    {
        /// <summary>Lines that trace the same bed the tracer filled: found by where the outline goes, kept
        /// only when the bed they close has the traced bed's area.</summary>
        private static List<ObjectId> BoundaryLines(Document doc, List<LayPt> traced, Point3d seed, double gapU)
        {
            try
            {
                // Fewer than three points encloses no area; null means the bed gets no Re-Lay
                // lines.
                if (traced == null || traced.Count < 3) return null;
                double bx0 = traced.Min(p => p.X), bx1 = traced.Max(p => p.X);
                double by0 = traced.Min(p => p.Y), by1 = traced.Max(p => p.Y);
                double span = Math.Max(bx1 - bx0, by1 - by0);
                // The tolerance scales with the bed: a span of 1000 units gives 0.001, and the
                // 1e-6 floor keeps tiny beds from needing an exact hit.
                double tol = Math.Max(1e-6, span * 1e-6);
                // Keyed by curve, so each curve is kept once, with the index of the first traced
                // edge it lies along.
                var ids = new Dictionary<ObjectId, int>();

                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
                    RXClass curveCls = RXObject.GetClass(typeof(Curve));
                    int k = traced.Count;

                    foreach (ObjectId id in space)
                    {
                        if (id.IsErased || id.ObjectClass == null || !id.ObjectClass.IsDerivedFrom(curveCls)) continue;
                        Curve line = tr.GetObject(id, OpenMode.ForRead) as Curve;
                        if (line == null) continue;
                        Extents3d ex;
                        // Some entities throw when asked for extents; those are skipped instead of
                        // ending the search.
                        try { ex = line.GeometricExtents; } catch { continue; }
                        // A coarse test: a curve whose extents fall outside the traced box,
                        // widened by tol, cannot lie on the outline.
                        if (ex.MaxPoint.X < bx0 - tol || ex.MinPoint.X > bx1 + tol ||
                            ex.MaxPoint.Y < by0 - tol || ex.MinPoint.Y > by1 + tol) continue;

                        for (int e = 0; e < k; e++)
                        {
                            // The modulo closes the loop: with k = 4, edge 3 runs from point 3
                            // back to point 0.
                            LayPt a = traced[e], b = traced[(e + 1) % k];
                            double len = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                            if (len <= tol) continue;
                            // A second box test per edge, so Off, which costs more, runs only on
                            // edges that overlap the curve.
                            if (Math.Max(a.X, b.X) < ex.MinPoint.X - tol || Math.Min(a.X, b.X) > ex.MaxPoint.X + tol ||
                                Math.Max(a.Y, b.Y) < ex.MinPoint.Y - tol || Math.Min(a.Y, b.Y) > ex.MaxPoint.Y + tol)
                                continue;
                            // Both ends must lie on the curve within tol. The midpoint may stray
                            // by up to 5% of the edge, so a 10-unit edge accepts 0.5, and a curve
                            // bowing slightly off the straight edge still counts.
                            if (Off(line, a.X, a.Y) > tol || Off(line, b.X, b.Y) > tol ||
                                Off(line, (a.X + b.X) / 2, (a.Y + b.Y) / 2) > Math.Max(tol, len * 0.05)) continue;
                            ids[id] = e;
                            break;
                        }
                    }

                    // Sorting by edge index puts the lines in the order the outline runs, which is
                    // the order LinesOf and BedLines.Face receive them.
                    var ordered = ids.OrderBy(kv => kv.Value).Select(kv => kv.Key).ToList();
                    if (ordered.Count == 0) { tr.Commit(); return null; }

                    var polys = new List<List<LayPt>>();
                    var openness = new List<bool>();
                    // When LinesOf reports false, no bed is rebuilt and the lines are not kept.
                    bool filled = LinesOf(tr, ordered, polys, openness);
                    // The bed is rebuilt from just these lines, closing gaps up to gapU, around
                    // the same seed the user clicked.
                    List<LayPt> sealed2 = filled ? BedLines.Face(polys, openness, gapU,
                        seed.X, seed.Y, out _) : null;
                    tr.Commit();
                    if (sealed2 == null) return null;

                    double tracedMag = Math.Abs(FillEngine.SignedArea(traced));
                    double built = Math.Abs(FillEngine.SignedArea(sealed2));
                    // The rebuilt bed must match the traced bed within 3%. For a traced area of
                    // 100, anything from 97 to 103 passes. A zero-area trace is refused.
                    if (tracedMag <= 0 || Math.Abs(built - tracedMag) > tracedMag * 0.03) return null;
                    return ordered;
                }
            }
            catch (System.Exception ex)
            {
                // A failure here costs only the Re-Lay link: null is returned and placing goes on.
                Fault.Note("FillArea — the traced bed's lines were not found (it places all the same, with no Re-Lay row)", ex);
                return null;
            }
        }

        /// <summary>How far a point is from a line, in the drawing's units. Max for whatever GetClosestPointTo cannot report on.</summary>
        private static double Off(Curve c, double x, double y)
        {
            try
            {
                // The query point is set at the curve's own Z, so the distance is measured in
                // plan. Passing false finds the nearest point on the curve itself and not on its
                // extension.
                Point3d q = c.GetClosestPointTo(new Point3d(x, y, c.StartPoint.Z), false);
                return Math.Sqrt((q.X - x) * (q.X - x) + (q.Y - y) * (q.Y - y));
            }
            catch { return double.MaxValue; }
        }

        /// <summary>The drawn closed curve the traced outline is: same extents and same area.
        /// ObjectId.Null when none matches.</summary>
        internal static ObjectId MatchOutline(Document doc, List<LayPt> traced)
        {
            try
            {
                if (traced == null || traced.Count < 3) return ObjectId.Null;
                double bx0 = traced.Min(p => p.X), bx1 = traced.Max(p => p.X);
                double by0 = traced.Min(p => p.Y), by1 = traced.Max(p => p.Y);
                double span = Math.Max(bx1 - bx0, by1 - by0);
                // Looser than BoundaryLines: extents are compared within tol*10, which is
                // span*1e-3, so a 1000-unit bed allows 1 unit on each side.
                double tol = Math.Max(1e-6, span * 1e-4);
                double mag = Math.Abs(FillEngine.SignedArea(traced));

                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
                    RXClass curveCls = RXObject.GetClass(typeof(Curve));
                    foreach (ObjectId id in space)
                    {
                        if (id.IsErased || id.ObjectClass == null || !id.ObjectClass.IsDerivedFrom(curveCls)) continue;
                        Curve c = tr.GetObject(id, OpenMode.ForRead) as Curve;
                        // Only closed curves, and circles, can be the outline itself.
                        if (c == null || !(c.Closed || c is Circle)) continue;
                        Extents3d ex;
                        try { ex = c.GeometricExtents; } catch { continue; }
                        if (Math.Abs(ex.MinPoint.X - bx0) > tol * 10 || Math.Abs(ex.MaxPoint.X - bx1) > tol * 10 ||
                            Math.Abs(ex.MinPoint.Y - by0) > tol * 10 || Math.Abs(ex.MaxPoint.Y - by1) > tol * 10) continue;
                        var flat = new List<Point2d>();
                        // The curve is flattened to points so its area can be measured the same
                        // way as the traced outline's. The areas must agree within 0.1%, and the
                        // first curve that passes is returned.
                        FlattenClosedCurve(c, flat);
                        if (Math.Abs(Math.Abs(FillEngine.SignedArea(flat.Select(p => new LayPt(p.X, p.Y)).ToList())) - mag) <=
                            Math.Max(mag, 1e-9) * 0.001)
                        { tr.Commit(); return id; }
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                Fault.Note("FillArea — the traced outline's curve was not found", ex);
            }
            return ObjectId.Null;
        }

        private static void QuietMore(KeywordCollection k)
        {
            // KwArea and KwRedo are added as hidden but enabled keywords on top of Quiet's. An Add
            // that throws is ignored.
            Quiet(k);
            foreach (string w in new[] { KwArea, KwRedo })
                try { k.Add(w, w, w, false, true); } catch { }
        }

        /// <summary>The UCS's X axis turned into an angle (east 0, north π/2). East when the UCS cannot be read.</summary>
        private static double UcsAngle(Editor ed)
        {
            try
            {
                // The UCS X axis is taken into world space. A UCS turned 90° gives (0,1), so Atan2
                // returns π/2.
                Vector3d d = Vector3d.XAxis.TransformBy(ed.CurrentUserCoordinateSystem);
                return Math.Atan2(d.Y, d.X);
            }
            catch { return 0; }
        }

        /// <summary>The line Fill an Area adds, worded for the bed given. Null while it fits.</summary>
        internal static string TooSmallBed(Document doc, FillArea area, double mPerU, double ucsAngle)
        {
            if (area == null || area.Outers.Count == 0) return null;
            // NetArea is in square drawing units, so it is scaled twice. With mPerU 0.001, an area
            // of 2,000,000 gives 2 m².
            double m2 = area.NetArea * mPerU * mPerU;
            if (!LayTooSmall.Refuses(m2)) return null;

            // mPerU*1000 gives millimetres per drawing unit, so the outline is sized in mm. Only
            // the first outer outline is measured.
            double scale = mPerU * 1000;
            List<LayPt> outline = area.Outers[0].Select(p => new LayPt(p.X * scale, p.Y * scale)).ToList();
            LayTooSmall.Size(outline, ucsAngle, out double len0, out double len1);
            return LayTooSmall.FillLine(len0, len1, m2, MadeUnits.Unit()) + FillUnitNote(doc);
        }

        /// <summary>The units-may-be-wrong note for the count line, in the drawing's own words.</summary>
        internal static string FillUnitNote(Document doc)
        {
            // If the unit note cannot be made, the result is an empty string, so the too-small
            // line still forms without it.
            try { return LayTooSmall.UnitNote(UnitLabel.Of(doc == null ? null : doc.Database),
                ThumbnailService.ProjectUnitName()); }
            catch { return ""; }
        }

        /// <summary>
        /// Values of 100 and above get one decimal and smaller ones get two: 3.14159 gives "3.14"
        /// and 150.26 gives "150.3". InvariantCulture keeps the point as the decimal mark.
        /// </summary>
        private static string M2(double m2) => m2.ToString(m2 < 100 ? "0.##" : "0.#", System.Globalization.CultureInfo.InvariantCulture);

        internal static PlacingOutcome PanelFillArea(Document doc, WayPane panel, PlacingType t,
            Prepared pr, FillValues v)
        {
            var o = new PlacingOutcome();
            panel.SetCount(0);
            v.Anchor(t.Key);
            // A kept mix for this type is restored only when the values are not already a mix.
            if (!v.IsMix) { List<MixShare> s0 = FillValues.KeptMix(t.Key); if (s0 != null) v.SetMix(s0); }

            panel.ShowFillArea();
            // Fill an Area places one type, so the members map holds just this key, compared
            // ordinally.
            var kind = new Dictionary<string, FillMember>(StringComparer.Ordinal)
                { { t.Key, new FillMember { T = t, P = pr } } };
            // The standing plants are read once and shared by every pass. The last row frame
            // carries from pass to pass by ref.
            List<Standing> standing = PlantsStanding(doc);
            RowFrame last = null;

            while (true)
            {
                string kw;
                PickedArea picked = PickArea(doc, panel, t, pr, v, out kw);

                // The Area and Redo keywords just prompt again, without leaving the command.
                if (kw == KwArea) continue;
                if (kw == KwRedo) continue;
                // Any other keyword is handed back to the caller through the outcome.
                if (kw != null) { o.Keyword = kw; return o; }
                // No pick and no keyword means Esc or a failed prompt, so the command is reported
                // as cancelled.
                if (picked == null) { o.Cancelled = true; return o; }

                if (GhostAndPlace(doc, panel, t, pr, v, picked, kind, standing, ref last, o) == "again")
                    continue;
                break;
            }

            return o;
        }

        /// <summary>
        /// What Fill an Area asks for next: an outline drawn, a closed outline picked (a polyline,
        /// circle, ellipse or spline), or a point clicked inside something closed.
        /// </summary>
        private static PickedArea PickArea(Document doc, WayPane panel, PlacingType t,
            Prepared pr, FillValues v, out string kw)
        {
            kw = null;
            Editor ed = doc.Editor;
            // The left-out note from an earlier bed is cleared before a new one is asked for.
            panel.SetLeftOut(null);

            // Drop onto Place: the bed's closed curve arrives as a seed and is taken as the outline.
            if (LandscapeSuite.Core.DropSeed.TakeCurve(out ObjectId dropped))
                return Outline(doc, dropped, panel);

            const string inside = "Click Inside the Area · Esc Ends";

            // Each branch shows the reason as highlighted when it is set; otherwise it shows its
            // usual guidance.
            string refused = null; // why the last pick was thrown out — the panel shows it
            while (true)
            {
                Focus();

                if (v.Pick == FillPick.DrawIt)
                {
                    panel.SetFoot("Draw the Outline · Enter Closes It", false);
                    panel.SetReadout("Draw It: click the bed's corners; Enter closes it. The outline is drawn with the plants, one Ctrl+Z.", false, FillExtra(t, pr));
                    List<Point3d> drawn = DrawOutline(doc, out kw);
                    // kw being set means a keyword was typed; a null outline with no kw is treated
                    // as a cancel by PanelFillArea.
                    if (kw != null || drawn == null) return null;
                    // Points only — the outline draws with the plants.
                    return new PickedArea { Area = new FillArea(drawn.Select(P)), Drawn = drawn };
                }

                if (v.Pick == FillPick.PickOutlines)
                {
                    panel.SetFoot("Pick the Closed Outline · Esc Ends", false);
                    panel.SetReadout(refused ?? "Pick Outlines: pick the bed's closed outline; every closed shape inside it is left out.", refused != null, FillExtra(t, pr));
                    var pe = new PromptEntityOptions("\n" + Brand.LinePrefix + " Fill an Area · " + pr.Disp + " — pick the closed outline (Esc ends): ");
                    pe.SetRejectMessage("\nPick a closed polyline, circle, ellipse or spline.");
                    pe.AddAllowedClass(typeof(Curve), false);
                    QuietMore(pe.Keywords);
                    PromptEntityResult er = ed.GetEntity(pe);
                    if (er.Status == PromptStatus.Keyword) { kw = er.StringResult; return null; }
                    if (er.Status != PromptStatus.OK) return null;
                    // Outline returns null when the picked curve does not make a closed bed, and
                    // then the prompt repeats with the reason.
                    PickedArea made = Outline(doc, er.ObjectId, panel);
                    if (made != null) return made;
                    refused = "That isn't a closed outline: pick a closed polyline, circle, ellipse or spline, or Click Inside.";
                    continue;
                }

                // The gap is converted from mm to metres, then to drawing units. 50 mm with MPerU
                // 0.001 gives 50 units.
                double gapU = v.GapMm / 1000 / pr.MPerU;
                panel.SetFoot(inside, false);
                panel.SetReadout(refused ?? "Click inside the bed: its outline and every island in it are found, gaps up to " + PlacingWords.Len(gapU, pr.Unit) + " closed.", refused != null, FillExtra(t, pr));

                var po = new PromptPointOptions("\n" + Brand.LinePrefix + " Fill an Area · " + pr.Disp + " — click inside the area (Esc ends): ");
                QuietMore(po.Keywords);
                PromptPointResult pr2 = ed.GetPoint(po);
                if (pr2.Status == PromptStatus.Keyword) { kw = pr2.StringResult; return null; }
                if (pr2.Status != PromptStatus.OK) return null;

                Point3d seed = pr2.Value;
                // The picked point comes in UCS coordinates and is taken into world coordinates.
                // If that fails, the raw point is used.
                try { seed = seed.TransformBy(ed.CurrentUserCoordinateSystem); } catch { }

                FillArea found = TraceArea(doc, seed, gapU, pr, out refused);
                if (found != null)
                {
                    // The drawn curve the outline is, or else the lines that bound it, so the bed can be laid again.
                    var done = new PickedArea { Area = found, OutlineId = MatchOutline(doc, found.Outers[0]) };
                    // The seed and gap are stored with the lines, so the bed can be rebuilt from
                    // them the same way later.
                    if (done.OutlineId.IsNull) { done.Lines = BoundaryLines(doc, found.Outers[0], seed, gapU); done.Seed = seed; done.GapMm = v.GapMm; }
                    return done;
                }
                // The reason goes to the command line as well as the panel, and the loop asks for
                // another click.
                ed.WriteMessage("\n" + Brand.LinePrefix + " " + refused + "\n");
            }
        }

        /// <summary>
        /// The loops round the seed, as Click Inside traces them. The sealing gap is HPGAPTOL, saved
        /// and put back also when the tracing errors; the traced curves are disposed.
        /// </summary>
        private static List<List<LayPt>> TraceLoops(Editor ed, Point3d seed, double gapU)
        {
            object saved = null;

            List<List<LayPt>> found = null;
            try
            {
                // If HPGAPTOL cannot be read, saved stays null and it is not put back in the
                // finally block.
                try { saved = Application.GetSystemVariable("HPGAPTOL"); } catch { }
                // The gap is clamped to 0..5000 before it is set.
                try { Application.SetSystemVariable("HPGAPTOL", Math.Max(0, Math.Min(5000, gapU))); } catch { }

                // Trace hands back the curves it built; they are disposed here once the loops are
                // read out.
                found = ClickInsideRead.Trace(ed, seed, out _, out List<Curve> curves);
                if (curves != null)
                    foreach (Curve c in curves)
                        try { c.Dispose(); } catch { }
            }
            finally
            {
                if (saved != null)
                    try { Application.SetSystemVariable("HPGAPTOL", saved); }
                    catch (System.Exception ex) { Fault.Note("FillArea — HPGAPTOL not restored", ex); }
            }
            // Never null, so callers can test Count directly.
            return found ?? new List<List<LayPt>>();
        }

        /// <summary>The area found from a click: the smallest outline round the point and every island
        /// inside it.</summary>
        private static FillArea TraceArea(Document doc, Point3d seed, double gapU, Prepared pr, out string why)
        {
            why = null;
            Editor ed = doc.Editor;

            // The linework round the seed is walked first; what it finds is the area, outline and islands.
            ClickInsideRead.Walked walk = ClickInsideRead.Walk(doc.Database, seed, 2000);
            // A stopped walk carries its own reason and ends the search without the fallback
            // trace.
            if (walk.Stopped) { why = walk.Why; return null; }
            if (walk.Find != null)
            {
                var ok = new FillArea(walk.Find.Outer.Pts);
                foreach (InsideLoop island in walk.Find.Holes) ok.Islands.Add(island.Pts.ToList());
                return ok;
            }
            // The loaded linework is checked before the fallback trace runs. A non-null result is
            // the reason for refusing the click.
            string leaked = ClickInside.TooMuch(ClickInsideRead.Load(ed, doc.Database));
            if (leaked != null) { why = leaked; return null; }

            List<List<LayPt>> found = TraceLoops(ed, seed, gapU);
            if (found.Count == 0)
            {
                // Nothing round the seed: tried once more with the seed taken into the UCS.
                Matrix3d ucs = Matrix3d.Identity;
                try { ucs = ed.CurrentUserCoordinateSystem; } catch { }
                // The retry runs only when the UCS is not the world, since otherwise the point
                // would not change.
                if (!ucs.IsEqualTo(Matrix3d.Identity))
                    found = TraceLoops(ed, seed.TransformBy(ucs.Inverse()), gapU);
            }
            // Fill's own rule: the smallest loop the seed is inside of.
            List<LayPt> outer = found.Where(l => FillEngine.PointIn(l, seed.X, seed.Y))
                                     .OrderBy(l => Math.Abs(FillEngine.SignedArea(l))).FirstOrDefault();

            if (outer == null)
            {
                // No loop holds the seed, so the reason offered concerns gaps at the current gap
                // size.
                why = GapWords(doc, seed, gapU, pr.Unit, pr.MPerU);
                return null;
            }
            var area = new FillArea(outer);
            // Islands are the closed loops that HolesIn finds inside the chosen outline.
            foreach (System.Collections.Generic.KeyValuePair<ObjectId, InsideLoop> h
                in ClickInsideRead.HolesIn(doc.Database, outer, seed))
                area.Islands.Add(h.Value.Pts.ToList());
            return area;
        }
    }
}
