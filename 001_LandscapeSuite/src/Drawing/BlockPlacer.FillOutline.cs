using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Data;
using LandscapeSuite.UI;
using TransientManager = Autodesk.AutoCAD.GraphicsInterface.TransientManager;
using TransientDrawingMode = Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode;

namespace LandscapeSuite.Drawing
{
// Fill an area: reading the outline it is standing on (picked, clicked or drawn), the line
//   the rows run along, and the loop that ghosts and places the fill.
public static partial class BlockPlacer
{
    // How wide the open ground really is at the spot, in the drawing's own units, so that
    // a NO PICK tells the builder HOW NEAR it was and what Gaps Closed would need to be.
    private static string GapWords(Document doc, Point3d seed, double gapU, string unit, double mPerU)
    {
        // narrow stays at MaxValue when no gap wider than Gaps Closed is found, and the message
        // then names no gap at all.
        double narrow = double.MaxValue;
        try
        {
            double vh = Convert.ToDouble(Application.GetSystemVariable("VIEWSIZE"));
            Point2d sc = (Point2d)Application.GetSystemVariable("SCREENSIZE");
            // The view's width is its height times the screen's aspect; a screen reporting zero
            // height falls back to a 1.5 ratio.
            double vw = vh * (sc.Y > 0 ? sc.X / sc.Y : 1.5);
            double half = Math.Max(vh, vw) / 2.0; // half the wider side of the drawn view
            // The ends of the open curves near the pick, capped, each paired with its curve's number.
            List<KeyValuePair<int, Point3d>> nearby = new List<KeyValuePair<int, Point3d>>();
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                BlockTableRecord space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
                int curveIndex = 0;
                foreach (ObjectId id in space)
                {
                    // The cap bounds the pairwise search below, which compares every end with
                    // every other end and so grows with the square of the count.
                    if (nearby.Count > 4000) break;
                    // Circles are skipped as well as closed curves, since a circle has no open
                    // ends to leave a gap.
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Curve c) || c.Closed || c is Circle) continue;
                    Point3d from, to;
                    // Some curves throw when asked for their ends; such a curve is passed over
                    // rather than ending the whole measurement.
                    try { from = c.StartPoint; to = c.EndPoint; } catch { continue; }
                    if (from.DistanceTo(to) < 1e-9) continue; // a zero-length curve has no gap to name
                    // An end counts as near when it lies inside a square of half the view's wider
                    // side round the pick; both ends are kept if either one is near.
                    if (Math.Abs(from.X - seed.X) < half && Math.Abs(from.Y - seed.Y) < half
                        || Math.Abs(to.X - seed.X) < half && Math.Abs(to.Y - seed.Y) < half)
                    {
                        nearby.Add(new KeyValuePair<int, Point3d>(curveIndex, from));
                        nearby.Add(new KeyValuePair<int, Point3d>(curveIndex, to));
                        curveIndex++;
                    }
                }
                tr.Commit();
            }

            // For each end, the distance to the nearest other end is taken, including the other
            // end of its own curve, so a short open curve can give its own length as the gap.
            for (int i = 0; i < nearby.Count; i++)
            {
                double d = double.MaxValue;
                for (int j = 0; j < nearby.Count; j++)
                {
                    if (i == j) continue;
                    double distance = new Point2d(nearby[i].Value.X, nearby[i].Value.Y)
                        .GetDistanceTo(new Point2d(nearby[j].Value.X, nearby[j].Value.Y));
                    d = Math.Min(d, distance);
                }
                // ~0, none, or a gap Gaps Closed already reaches is no gap to name.
                if (d < 1e-6 || d == double.MaxValue || d <= gapU + 1e-9) continue;
                // The smallest distance left is the narrowest gap that Gaps Closed does not
                // already close.
                narrow = Math.Min(narrow, d);
            }
        }
        catch (Exception ex) { Fault.Note("FillArea — the gap was not measured", ex); }
        string u = string.IsNullOrEmpty(unit) ? "mm" : unit;
        if (narrow == double.MaxValue)
            return "No closed area holds that point: click inside a closed outline, or Pick Outlines / Draw It.";
        return "No closed area holds that point: the nearest gap is " + PlacingWords.Len(narrow, u)
            + ", " + PlacingWords.Len(narrow - gapU, u) + " wider than Gaps Closed ("
            + PlacingWords.Len(gapU, u) + "). Raise Gaps Closed to "
            + PlacingWords.Len(Math.Ceiling(narrow * mPerU * 100 - 1e-9) / 100 / mPerU, u)
            + ", or close it.";
    }

    // --- the door and the ways round it ---
    // A chosen OBJECT as the outline to fill: a closed polyline, circle, ellipse or spline.
    // Anything else is told to the builder, and nothing is returned.
    private static PickedArea Outline(Document doc, ObjectId id, WayPane panel)
    {
        using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
        {
            // The transaction is committed before returning, so nothing read here is kept open
            // with it.
            FillArea a = AreaOf(doc.Database, tr, id);
            tr.Commit();
            if (a != null) return new PickedArea { Area = a, OutlineId = id };
        }
        doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " That isn't a closed outline.\n");
        panel.SetReadout("That isn't a closed outline: pick a closed polyline, circle, ellipse or spline, or Click Inside.", true);
        return null;
    }

    // Or Draw It, clicked straight into the drawing: corner by corner, with Undo, closed by
    // Close or Enter once there are three corners. Esc gives nothing; any other keyword rides
    // home in kw.
    private static List<Point3d> DrawOutline(Document doc, out string kw)
    {
        kw = null;
        Editor ed = doc.Editor;
        List<Point3d> pts = new List<Point3d>();
        // Points from GetPoint come in the current UCS; this matrix takes them to WCS, and
        // identity is kept if the UCS cannot be read.
        Matrix3d ucs = Matrix3d.Identity; // UCS -> WCS, in a drawing in a UCS
        try { ucs = ed.CurrentUserCoordinateSystem; } catch { }
        // the ghost is a transient Polyline, erased and drawn again on every change.
        List<DBObject> ghost = new List<DBObject>();
        // ONE shared redraw: pick a point, or undo, and what is in hand is drawn again from the end.
        Action showGhost = () =>
        {
            TransientManager tm = TransientManager.CurrentTransientManager;
            IntegerCollection erased = new IntegerCollection();
            // Every change clears the whole ghost before drawing the corners again, so Undo never
            // leaves a stale leg on screen.
            foreach (DBObject d in ghost) TransientGraveyard.EraseAndBury(tm, d, erased);
            ghost.Clear();
            if (pts.Count < 2) return; // one point is no outline yet
            Polyline ghostPline = new Polyline();
            for (int i = 0; i < pts.Count; i++)
                ghostPline.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
            ghostPline.ColorIndex = 4; // cyan
            // The ghost is added to the list only once AddTransient has succeeded, so the clean-up
            // never erases a transient that was never shown.
            try { tm.AddTransient(ghostPline, TransientDrawingMode.DirectShortTerm, 128, erased); ghost.Add(ghostPline); }
            catch { } // no ghost shown; the outline is still drawn
        };
        try
        {
        for (;;)
        {
            PromptPointOptions ppo = new PromptPointOptions(pts.Count == 0
                ? "\n" + Brand.LinePrefix + " Draw It — the bed's first corner (Esc ends): "
                : "\n" + Brand.LinePrefix + " Next corner, or [Close/Undo] (Enter closes): ");
            ppo.AppendKeywordsToMessage = false;
            if (pts.Count > 0)
            {
                // Start each leg where the last one ended: the builder drags the NEXT point,
                // and the corners already in hand are the ghost outline under the rubber band.
                ppo.UseBasePoint = true;
                // The base point must be given in UCS, like the prompt's own input, so the stored
                // WCS corner is taken back through the inverse.
                ppo.BasePoint = pts[pts.Count - 1].TransformBy(ucs.Inverse());
                ppo.Keywords.Add("Close");
                ppo.Keywords.Add("Undo");
                ppo.AllowNone = true; // Enter ends the outline, as a polyline's own point-picking does
            }
            // QuietMore adds the shared keywords, so any keyword other than Close or Undo is
            // passed on to the caller through kw.
            QuietMore(ppo.Keywords);
            PromptPointResult pr = ed.GetPoint(ppo);
            if (pr.Status == PromptStatus.Keyword)
            {
                if (pr.StringResult == "Undo")
                {
                    if (pts.Count > 0) pts.RemoveAt(pts.Count - 1);
                    showGhost();
                    continue;
                }
                if (pr.StringResult == "Close")
                {
                    // Close with fewer than three corners is ignored and the prompt comes back;
                    // two points bound no area.
                    if (pts.Count < 3) continue;
                    return pts; // three corners; the outline closes itself on the way back down
                }
                kw = pr.StringResult; // the keyword rides home to the caller
                return null;
            }
            if (pr.Status == PromptStatus.None)
            {
                // Enter also needs three corners; with fewer, it simply asks again.
                if (pts.Count < 3) continue;
                return pts; // Enter closes the polygon
            }
            if (pr.Status != PromptStatus.OK) return null; // Esc: the usual cancel
            pts.Add(pr.Value.TransformBy(ucs));
            showGhost();
        }
        }
        finally
        {
            // ALL EXITS — a pick, Close, a keyword, Esc: the ghost goes.
            TransientManager tm = TransientManager.CurrentTransientManager;
            IntegerCollection erased = new IntegerCollection();
            foreach (DBObject d in ghost) TransientGraveyard.EraseAndBury(tm, d, erased);
        }
    }

    // The line the rows run along: a click on a curve, read at the point clicked.
    // Esc keeps the long edge (null); a keyword rides home in kw.
    private static LandscapeSuite.Core.Placing.RowFrame AskLine(Document doc, FillArea area, out string kw)
    {
        kw = null;
        Editor ed = doc.Editor;
        PromptEntityOptions o = new PromptEntityOptions("\n" + Brand.LinePrefix
            + " A Line — click the line the rows run along (Esc keeps the long edge): ");
        o.SetRejectMessage("\nPick a line, polyline or arc.");
        o.AddAllowedClass(typeof(Curve), false);
        QuietMore(o.Keywords);
        PromptEntityResult r = ed.GetEntity(o);
        if (r.Status == PromptStatus.Keyword) { kw = r.StringResult; return null; }
        if (r.Status != PromptStatus.OK) return null;
        using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
        {
            Curve c = tr.GetObject(r.ObjectId, OpenMode.ForRead) as Curve;
            LandscapeSuite.Core.Placing.RowFrame line = null;
            if (c != null)
            {
                try
                {
                    // The pick, in WCS.
                    Point3d p = c.GetClosestPointTo(r.PickedPoint.TransformBy(ed.CurrentUserCoordinateSystem), false);
                    // The tangent at the snapped point gives the rows' direction; a zero-length
                    // tangent leaves line null and the long edge is used.
                    Vector3d d = c.GetFirstDerivative(c.GetParameterAtPoint(p));
                    if (d.Length > 1e-12)
                        line = FillEngine.AlongLine(new LayPt(p.X, p.Y), new LayPt(p.X + d.X, p.Y + d.Y), area);
                }
                catch (Exception ex) { Fault.Note("FillArea — the line's direction", ex); }
            }
            tr.Commit();
            return line; // null: no direction was read there — the long edge
        }
    }

    // Ghost and place, until the work is done or the builder changes the mark.
    private static string GhostAndPlace(Document doc, WayPane panel, PlacingType t, Prepared pr,
        FillValues v, PickedArea picked, Dictionary<string, FillMember> members,
        List<Standing> standing, ref LandscapeSuite.Core.Placing.RowFrame line, PlacingOutcome o)
    {
        Editor ed = doc.Editor;
        FillArea area = picked.Area;
        double mPerU = pr.MPerU;
        double ucsAngle = UcsAngle(ed); // the drawing's own turn
        // Areas are in square drawing units, so both factors of mPerU turn them into square
        // metres.
        double net = area.GrossArea * mPerU * mPerU - area.IslandArea * mPerU * mPerU;
        double holesM2 = area.IslandArea * mPerU * mPerU;
        string tooSmall = TooSmallBed(doc, area, mPerU, ucsAngle);
        // "again" tells the caller to ask for a new area.
        if (tooSmall != null) { ed.WriteMessage("\n" + Brand.LinePrefix + " " + tooSmall + "\n"); return "again"; }
        panel.SetFillNet(net);
        panel.SetLeftOut(FillHoles.Words(area.Islands.Count, holesM2));
        // The water zone of each plant already standing inside the land (-1: none known),
        // read once here.
        List<double> standingWater = new List<double>();
        Dictionary<string, double> waterCache = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (Standing s in standing)
        {
            // Only plants standing inside one of the outer rings are counted; islands are not
            // tested here.
            bool inLand = area.Outers.Any(r => FillEngine.PointIn(r, s.At.X, s.At.Y));
            if (!inLand) continue;
            standingWater.Add(WaterOf(s.ItemId, waterCache));
        }

        for (;;)
        {
            // A member added by a filter is an arriving PlacingType, prepared on first use.
            foreach (MixShare m in v.Mix)
                if (!members.ContainsKey(m.Id)) members[m.Id] = PrepareMember(doc, m.Id, pr.Unit);
            if (v.Rows == FillRows.Line && line == null)
            {
                panel.SetFoot("Click the Rows' Line · Esc: Long Edge");
                string kwL;
                line = AskLine(doc, area, out kwL);
                if (kwL == KwArea) return "again"; // a new area is marked
                if (kwL == KwRedo) continue;       // settings changed: round again
                if (kwL != null) { o.Keyword = kwL; return null; }
                // Esc switches the rows to the long edge, so the next round does not ask for the
                // line again.
                if (line == null) v.SetRows(FillRows.LongEdge); // Esc: the long edge, as said
            }
            FillState run = new FillState(doc, panel, t, pr, v, area, members,
                ucsAngle, line, standingWater, waterCache);
            string kw = run.Run(o, picked);
            // On a redo the line is kept only while rows still follow a line; any other row mode
            // drops it so that a later switch back asks again.
            if (kw == KwRedo) { if (v.Rows != FillRows.Line) line = null; continue; }
            if (kw == "rows") { line = null; continue; } // click the rows' line again
            return kw == KwArea ? "again" : null;
        }
    }

    // The water zone of a placed species's item (-1: none).
    private static double WaterOf(string itemId, Dictionary<string, double> cache)
    {
        if (string.IsNullOrEmpty(itemId)) { return -1; }
        double w;
        // The cache keeps a failed or missing read as -1 too, so an item is read from the database
        // at most once.
        if (cache.TryGetValue(itemId, out w)) return w;
        w = -1;
        try
        {
            string cat;
            var p = Db.ItemProps(itemId);
            if (p != null && p.TryGetValue("water_category", out cat)) w = WaterZones.Step(cat);
        }
        catch (Exception ex) { Fault.Note("FillArea — a plant's water was not read", ex); }
        cache[itemId] = w;
        return w;
    }

    // Read one plant member's type once; a member that cannot be drawn carries the words
    // that say why it is left out of the fill.
    private static FillMember PrepareMember(Document doc, string key, string unit)
    {
        FillMember fm = new FillMember();
        // A key is an item id, optionally followed by '|' and a size; a null key is read as having
        // no bar, so ItemId stays null.
        int bar = (key ?? "").IndexOf('|');
        PlacingType src = new PlacingType
        {
            ItemId = bar < 0 ? key : key.Substring(0, bar),
            Size = bar < 0 ? "" : key.Substring(bar + 1),
            Domain = "soft",
        };
        try
        {
            if (PlacingRun.Types != null)
            {
                PlacingType listed = PlacingRun.Types().FirstOrDefault(x => x.Key == key);
                if (listed != null) { src.Name = listed.Name; src.Code = listed.Code; src.Placed = listed.Placed; }
            }
            // A null from Resolve keeps the type built so far.
            if (PlacingRun.Resolve != null) src = PlacingRun.Resolve(src) ?? src;
        }
        catch (Exception ex) { Fault.Note("FillArea — a plant of the mix was not resolved", ex); }
        fm.T = src;
        // A member that needs a symbol, or that has no symbol definition and is not generic, is
        // returned with Why set and P left null.
        if (src.NeedsSymbol || (src.SymDef == null && !src.Generic))
        {
            fm.Why = (src.Name ?? key) + (src.IsHatch && !src.Generic
                ? " is drawn as an area (Draw As on its card)" : " has no symbol yet") + ": left out of the fill.";
            return fm;
        }
        // A failure in Prepare leaves P null, and the member is then left out with a reason
        // instead of stopping the fill.
        try { fm.P = Prepare(doc, src, unit); } catch (Exception ex) { Fault.Note("FillArea — a plant of the mix was not prepared", ex); }
        if (fm.P == null)
        {
            fm.Why = (src.Name ?? key) + " could not be drawn (its symbol's file): left out of the fill.";
            return fm;
        }
        return fm;
    }
}
}
