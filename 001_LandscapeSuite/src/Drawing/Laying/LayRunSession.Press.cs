/*
 * Handles left presses in the drawing while a laying run is open, and keeps the run's view of the
 * drawing in step. A press goes first to any pending ask in Waiting, then to what the canvas hit,
 * then to the run's current part, and last to picking or trying an area. Points are turned into
 * millimetres in the target's own plane, with a pick tolerance scaled from the view. Handlers
 * leave their message in _flash, which Refresh shows in the tab and says once before clearing it.
 * _clicks collects points for the asks that need several presses, and _itemNames and _looks cache
 * database lookups.
 */
namespace LandscapeSuite.Drawing.Laying;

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
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;
using LandscapeSuite.UI;

sealed partial class LayRunSession
{
    /// <summary>A left press in the document: a session's own ask (Waiting) answers it first; then a chip, the lens or an area's handle the canvas hit; then what the run's part asks; otherwise the area pressed is picked, or a new one is tried.</summary>
    void Click(Point3d wcs)
    {
        // hit stays null if the canvas throws, so a failed hit falls through to part and area
        // handling instead of ending the press.
        LayClick hit = null;
        try { hit = Canvas.Hit(wcs.X, wcs.Y, wcs.Z); Canvas.Highlight(hit); }
        catch (System.Exception ex) { Fault.Note("LayRun — the canvas hit", ex); }

        var t = Current;
        var tol = TolMm();
        // A pending ask takes every press before any chip, lens or area, so an open ask can't be
        // bypassed by clicking on the canvas.
        if (Waiting != null) { ClickWaiting(wcs, tol); return; }

        if (hit != null)
        {
            // Order matters: a chip wins over the lens, the lens over a shape, and a shape over an
            // area handle.
            if (!string.IsNullOrEmpty(hit.ChipKey)) { Chip(hit.ChipKey); return; }
            if (hit.Loupe) { Run.SetPart(LayPart.Piece); return; }
            if (hit.Shape >= 0) { Run.PickShape(hit.Shape); return; }
            // The index is range-checked against Run.Areas, pressing the current area does nothing
            // here, and in the Band part handles are ignored so the press reaches the band's own
            // hit test.
            if (hit.Area >= 0 && hit.Area < Run.Areas.Count && hit.Area != Run.Current && Run.Part != LayPart.Band)
            {
                PickArea(Run.Areas[hit.Area]);
                _flash = "this area is being set now";
                return;
            }
        }
        // Worked out before the part branches, with no tolerance so only presses inside an outline
        // count; it is used at the end only when no branch has taken the press.
        var area = AreaAt(wcs, tol, false);

        if (Run.Part == LayPart.Band)
        {
            var geo = BandGeo();
            var mm = Mm(t, wcs);
            var bandHit = LayingBand.Hit(geo, mm, tol);
            // A hit on the band's geometry toggles it and consumes the press; a miss falls through
            // to area picking.
            if (bandHit != null) { _flash = LayingBand.Toggle(Run, geo, bandHit); return; }
            // Without band geometry or a chosen band item, the press only prompts for a pick,
            // unless the run is border-only.
            if (geo == null && string.IsNullOrEmpty(Run.Band.Item) && !Run.BorderOnly) { _flash = "pick it: click the band's picture"; return; }
        }
        else if (Run.Part == LayPart.Field && t != null && LayFieldValues.PatternOf(Run.Field.Direction).Length > 0)
        {
            // Only FollowACurve needs the live follow; other pattern directions pass null to
            // ClickPattern.
            var follow = Run.Field.Direction == LayDirection.FollowACurve ? FollowNow() : null;
            // While the curve follow is still being worked out, the press is refused with a note
            // rather than clicked against no follow.
            if (follow == null && Run.Field.Direction == LayDirection.FollowACurve && _followWorking != null)
            { _flash = LayingLive.FollowWorking(Run.Field.Direction, 0) + " Click again when it shows."; return; }

            // A non-null note means the pattern click consumed the press.
            var note = LayingFollow.ClickPattern(LayingKeys.Follows(Run), follow, Mm(t, wcs), tol);
            if (note != null) { _flash = note; return; }
        }
        else if (Run.Part == LayPart.Field && t != null && Run.Field.Direction == LayDirection.FollowTheEdges)
        {
            var follow = FollowNow();
            // Same refusal as the curve case, but the note carries the ring count reached so far.
            if (follow == null && _followWorking != null)
            { _flash = LayingLive.FollowWorking(Run.Field.Direction, _followRings) + " Click again when it shows."; return; }
            var note = LayingFollow.Click(LayingKeys.Follows(Run), follow, Mm(t, wcs), tol);
            if (note != null) { _flash = note; return; }
        }
        else if (Run.Part == LayPart.Field && t != null)
        {
            // The field picked against the floor's outline.
            var nearest = FloorTarget();
            // Only the floor's outer loop is used, so holes in the floor can't receive a field
            // click.
            var nearestLoop = nearest != null && nearest.Loops != null && nearest.Loops.Count > 0
                ? LayPlacer.Outer(nearest.Loops) : null;
            var note = nearestLoop != null ? LayingKeys.FieldClick(Run, nearestLoop, Mm(t, wcs), tol, MmPerU) : null;
            if (note != null) { _flash = note; return; }
        }

        // A press inside another area of the run picks it; a press that hits no area is tried as a new one.
        if (area != null && area != Run.CurrentArea) { PickArea(area); _flash = "this area is being set now"; return; }
        // A press inside the current area ends here doing nothing; only a press outside every area
        // tries a new one.
        if (area == null) { TryNewArea(wcs, tol); }
    }

    /// <summary>Keeps the direction and angle to go back to, and reads the UCS the line's angle is measured in.</summary>
    void LineBegins()
    {
        // Saved so LineLetGo can restore the direction when the two line points coincide.
        _lineWas = Run.Field.Direction;
        _lineWasAngle = Run.Field.Angle;
        // MinValue lets the first cursor move after the line starts pass the 150 ms throttle in
        // OnLine.
        _lineLast = DateTime.MinValue;
        try
        {
            var t = Current;
            // Without a current target the UCS is read against +Z.
            LayPlacer.UcsFrame(Db, t != null ? t.Normal : new[] { 0d, 0d, 1d }, out var ang, out var sg);
            _lineUcs = ang; _lineSign = sg;
        }
        catch (System.Exception ex) { Fault.Note("LayRun — his UCS for the line", ex); _lineUcs = 0; _lineSign = 1; }
    }

    /// <summary>While the line is being set: the lay follows the cursor, at most every 150 ms, and only when the angle moves by a quarter degree or more.</summary>
    void OnLine(object s, PointMonitorEventArgs e)
    {
        try
        {
            // Follows the cursor only during a ByHand ask with exactly the first point placed.
            if (!Live || Waiting != "ByHand" || _clicks.Count != 1) return;
            var now = DateTime.UtcNow;
            if ((now - _lineLast).TotalMilliseconds < 150) return;
            // The angle runs from the first press to the cursor, both in mm; a null angle is
            // skipped, as ClickWaiting treats it as two coinciding points.
            var ang = LayingKeys.LineAngle(_clicks[0], Mm(Current, e.Context.ComputedPoint), _lineUcs, _lineSign);
            if (ang == null) return;
            // E.g. a lay at 30.1° and a cursor angle of 30.3° differ by 0.2°, so no redraw.
            if (Run.Field.Direction == LayDirection.ByHand && Math.Abs(Run.Field.Angle - ang.Value) < 0.25) return;
            // The timer resets only when the lay is actually redrawn.
            _lineLast = now;
            Run.Field.Direction = LayDirection.ByHand;
            Run.Field.Angle = ang.Value;
            Canvas.Show(Run);
        }
        catch (System.Exception ex) { Fault.Note("LayRun — the line's ghost", ex); }
    }

    /// <summary>A left press while a session's ask is out: AlongEdge turns the courses along the floor edge pressed; ByHand turns the field by a line from two presses; DrawIt adds a point of a drawn picture; DrawBand a point of a drawn band; ShapeStartPoint sets the shape's start; Join joins the area pressed to this floor.</summary>
    void ClickWaiting(Point3d wcs, double tol)
    {
        var t = Current;
        // The press is converted to mm once, in the current target's plane, for every ask.
        var mm = Mm(t, wcs);
        switch (Waiting)
        {
            case "AlongEdge":
            {
                var floor = FloorTarget();
                var outer = floor != null && floor.Loops != null && floor.Loops.Count > 0 ? LayPlacer.Outer(floor.Loops) : null;

                // Only the outer outline is offered, so hole edges can't set the direction.
                var edge = outer == null ? null : LayEdgePick.Pick(mm, new List<IList<LayPt>> { outer }, tol, 1);
                // Only an edge hit, not an inside or corner hit, closes the ask; otherwise Waiting
                // stays set so the next press can retry.
                if (edge != null && edge.Kind == EdgeHitKind.Edge) { Run.Field.DirEdge = edge.Index; Run.Field.Edge = edge.Index; Waiting = null; _flash = "the courses run along that edge"; }
                else _flash = "that is not an edge of the area: click on its outline";
                break;
            }

            case "ByHand":
                _clicks.Add(mm);
                // After the first point the ask stays open, which lets OnLine turn the lay with
                // the cursor.
                if (_clicks.Count < 2) { _lineFrom = wcs; _flash = "now the second point: the lay turns with your line"; break; }
                var note = LayingKeys.LineAngle(_clicks[0], _clicks[1], _lineUcs, _lineSign);
                if (note != null) { Run.Field.Direction = LayDirection.ByHand; Run.Field.Angle = note.Value; _flash = "the courses run along your line: " + note.Value.ToString("0.#", Inv) + "° in your UCS"; }
                else { LayingKeys.LineLetGo(Run, _lineWas, _lineWasAngle); _flash = "the two points are one: the direction is as it was"; }
                // Both points are dropped and the ask ends whether or not a line was made.
                _clicks.Clear(); Waiting = null; break;

            case "DrawIt":
                _clicks.Add(mm);
                // Waiting is left set here; DrawItClick decides when the picture is done.
                DrawItClick(wcs);
                break;

            // A band drawn point by point, in whole mm; Enter ends it.
            case "DrawBand":
                // Rounded to whole mm, e.g. (1234.6, 88.2) becomes (1235, 88); the ask stays open
                // until EndDrawn takes the points.
                _clicks.Add(new LayPt(Math.Round(mm.X), Math.Round(mm.Y)));
                _flash = _clicks.Count + (_clicks.Count == 1 ? " point" : " points") + " · Enter ends the band"; break;

            // The shape's start point.
            case "ShapeStartPoint":
                ShapePoint(mm);
                Waiting = null;
                break;

            case "Join":
                // nearToo is true, so a press on or near another area's outline also counts.
                var joinKey = AreaAt(wcs, tol, true);
                // The delegate maps an area id to its key, or an empty string when no target is
                // found.
                var joined = joinKey != null && LayingKeys.JoinFloor(Run, joinKey, delegate(string id) { var x = TargetOf(id); return x == null ? "" : LayPlacer.KeyOf(x); });
                // Each area now in this floor is dropped from SplitAreas.
                if (joined) foreach (var pid in Run.CurrentFloor) SplitAreas.Remove(pid);
                _flash = joined
                    ? "it joins this floor: one grid"
                    : "that area is not one of this run's of the same variant";
                Waiting = null;
                break;

            default:
                // An unknown ask is simply closed.
                Waiting = null;
                break;
        }
    }

    /// <summary>Opens As It Prints on the lens's spot.</summary>
    void PrintDoor()
    {
        try
        {
            // Only a LayCanvas can report a lens spot; any other canvas gives the flash below.
            var lens = Canvas as LayCanvas;
            double sx = 0, sy = 0;
            if (lens == null || !lens.LensSpot(out sx, out sy)) { _flash = "no lens to open As It Prints from"; return; }
            var doc = Application.DocumentManager.MdiActiveDocument;
            // With no active document it returns quietly, leaving no flash.
            if (doc == null) return;
            AsItPrints.Door(doc, new LayPt(sx, sy), false, null, true, true);
            _flash = "As It Prints opens the sheet that shows this spot when the lay ends";
        }
        catch (System.Exception ex) { Fault.Note("LayRun — As It Prints from the lens", ex); }
    }

    /// <summary>
    /// Fewer than two points make no band and are thrown away; the copy on the next line matters
    /// because _clicks is cleared right after.
    /// </summary>
    void EndDrawn()
    {
        if (_clicks.Count >= 2) { Run.Band.Drawn.Add(new List<LayPt>(_clicks)); _flash = "a band along your line: the field is cut round it"; }
        _clicks.Clear();
    }

    /// <summary>A chip in the drawing, its key "kind:rest": a shape to pick; the lens's steps, its print or its size; the band's rule round a curve; a corner; a seam's band turned through centred, one side, the other and none; a step end kept, stopped or undecided.</summary>
    void Chip(string chip)
    {
        var key = chip ?? "";
        // colon > 0 means a key that starts with ':' is taken whole as the kind; e.g. "shape:3"
        // gives kind "shape" and rest "3".
        var colon = key.IndexOf(':');
        var kind = colon > 0 ? key.Substring(0, colon) : key;
        var rest = colon > 0 ? key.Substring(colon + 1) : "";

        if (kind == "shape")
        {
            // A rest that is not an integer is ignored.
            if (int.TryParse(rest, NumberStyles.Integer, Inv, out var shape)) Run.PickShape(shape);
            return;
        }
        if (kind == "lens")
        {
            if (rest == "next") { Run.LensStep++; return; }
            if (rest == "prev") { Run.LensStep--; return; }
            if (rest == "print") { PrintDoor(); return; }
            // Any other lens rest only reports the current step size.
            var size = LensSeat.StepSize();
            _flash = "the lens: " + LayLens.SizeWord(size) + " (" + LayLens.PxOf(size).ToString("0", Inv) + " px)";
            return;
        }
        if (kind == "curve")
        {
            // Cycles Tapered, Whole, ByUnit, then back to Tapered; any other value goes to
            // Tapered.
            Run.Band.Curves = Run.Band.Curves == CurveRule.Tapered ? CurveRule.Whole
                : Run.Band.Curves == CurveRule.Whole ? CurveRule.ByUnit : CurveRule.Tapered;
            _flash = "round a curve: " + BorderDraft.CurveWord(Run.Band.Curves);
            return;
        }
        if (kind == "corner")
        {
            // The corner key is combined with the current area before toggling it in Swapped.
            _flash = LayEdgePick.CornerWords(LayEdgePick.ToggleCorner(Run.Band.Swapped, LayingBand.RunKey(rest, Run.CurrentArea)));
            return;
        }
        // Seam and step chips lose their prefix; other kinds keep the whole key for the geometry
        // lookups.
        if (kind == "seam" || kind == "step") key = rest;

        var geo = BandGeo();
        if (geo != null)
        {
            if (geo.FloorSeams.FirstOrDefault(x => x.Key == key) != null)
            {
                // The default state depends on the band's Where: centred when bands sit on seams,
                // otherwise none.
                var plain = Run.Band.Where == BandWhere.Seams ? "c" : "none";
                if (!Run.Band.Seams.TryGetValue(key, out var was) || string.IsNullOrEmpty(was)) was = plain;
                // Cycle: no band → "c" → "a" → "b" → "none"; e.g. a stored "a" becomes "b".
                var next = !LayBandValues.SeamHasBand(was) ? "c" : was == "c" ? "a" : was == "a" ? "b" : "none";
                // A state equal to the default is removed, so Seams holds only departures from it.
                if (next == plain) Run.Band.Seams.Remove(key);
                else Run.Band.Seams[key] = next;
                _flash = "the seam: " + (!LayBandValues.SeamHasBand(next) ? "no band" : next == "c" ? "a band centred" : "a band in one side");
                return;
            }
            if (geo.Corners.Any(c => c.Key == key))
            {
                _flash = LayEdgePick.CornerWords(LayEdgePick.ToggleCorner(Run.Band.Swapped, LayingBand.RunKey(key, Run.CurrentArea)));
                return;
            }
            // A seam key found neither among seams nor corners is checked as a step's neighbour
            // seam, which may refuse the press.
            if (kind == "seam")
            {
                var refusal = LayingBand.StepNeighbourSeam(Run, geo, key, Run.CurrentArea);
                if (refusal != null) { _flash = refusal; return; }
            }
        }
        // Seam chips never reach the step toggling below.
        if (kind == "seam") return;

        Run.Band.Steps.TryGetValue(key, out var step);
        // Cycle: missing → "keep" → "stop" → removed; any other stored value is also removed.
        var nextStep = step == null ? "keep" : step == "keep" ? "stop" : null;
        if (nextStep == null) Run.Band.Steps.Remove(key);
        else Run.Band.Steps[key] = nextStep;
        _flash = nextStep == "keep" ? "kept as intended" : nextStep == "stop" ? "a stop piece across the end of the wider band" : "undecided again";
    }

    static double OrOne(double v)
    {
        // Keeps a divisor positive: 0 or -2 becomes 1.
        return v > 0 ? v : 1;
    }

    static IList<IList<LayPt>> OuterFirst(IList<IList<LayPt>> loops)
    {
        // Null or empty input gives a new empty list.
        if (loops == null || loops.Count == 0) return new List<IList<LayPt>>();
        var outer = LayPlacer.Outer(loops);
        var list = new List<IList<LayPt>> { outer };
        // Loops are compared by reference, so the rest keep their order and only the outer
        // instance is skipped.
        foreach (var loop in loops)
            if (!ReferenceEquals(loop, outer)) list.Add(loop);
        return list;
    }

    Point3d Ocs(LayPlacer.Target t, Point3d wcs)
    {
        if (t == null || t.Normal == null) return wcs;
        var normal = new Vector3d(t.Normal[0], t.Normal[1], t.Normal[2]);
        // For a +Z normal, world and plane coordinates coincide, so no transform is needed.
        if (normal.IsParallelTo(Vector3d.ZAxis) && normal.Z > 0) return wcs;
        // Any failure in the transform falls back to the world point.
        try { return wcs.TransformBy(Matrix3d.WorldToPlane(normal)); }
        catch { return wcs; }
    }

    LayPt Mm(LayPlacer.Target t, Point3d wcs)
    {
        var ocs = Ocs(t, wcs);
        // Drawing units become mm via MmPerU: 2.5 units at 1000 mm per unit gives 2500 mm.
        return new LayPt(ocs.X * MmPerU, ocs.Y * MmPerU);
    }

    double TolMm()
    {
        try
        {
            var viewSize = Convert.ToDouble(Application.GetSystemVariable("VIEWSIZE"), Inv);
            var screen = (Point2d)Application.GetSystemVariable("SCREENSIZE");
            // About 8 pixels in mm: VIEWSIZE is the view height in drawing units and SCREENSIZE.Y
            // the viewport height in pixels, e.g. 8 × 20 / 800 × 1000 = 200 mm; a zero screen
            // height gives 1.
            return screen.Y > 0 ? 8 * viewSize / screen.Y * MmPerU : 1;
        }
        catch { return 50; }
    }

    string AreaAt(Point3d wcs, double tol, bool nearToo)
    {
        // The first target in Targets order that matches wins, and its handle text is returned.
        foreach (var t in Targets)
        {
            if (t.Loops == null) continue;
            var pick = LayEdgePick.Pick(Mm(t, wcs), t.Loops, nearToo ? tol : 0, 1);
            // With nearToo, a hit on or near an outline counts as well as one inside it.
            if (pick.Kind == EdgeHitKind.Inside || nearToo && pick.Kind != EdgeHitKind.None) return t.HandleText;
        }
        return null;
    }

    public LayPlacer.Target FloorTarget()
    {
        var lay = new LayPlacer.Lay();
        foreach (var id in Run.CurrentFloor)
        {
            var t = TargetOf(id);
            if (t != null) lay.Areas.Add(t);
        }
        // The floor is built from the current floor's ids that still resolve; with none, the
        // current target stands in.
        return lay.Areas.Count != 0 ? lay.Floor : Current;
    }

    public PlanGeo BandGeo()
    {
        if (Draft == null || Draft.Lays.Count == 0) return null;
        // The draft is synced first so the returned geometry reflects the run's band settings.
        SyncDraft();
        var at = Draft.Lays.FindIndex(l => l.Areas.Contains(Run.CurrentArea));
        // The lay holding the current area is used; if no lay holds it, lay 0 is used.
        return Draft.GeoOf(at < 0 ? 0 : at);
    }

    public void SyncDraft()
    {
        if (Draft == null) return;
        var was = Draft.Cur;
        for (int i = 0; i < Draft.Lays.Count; i++)
        {
            Draft.Cur = i;
            // Each lay is made current in turn because ApplyTo writes into the draft's current
            // lay.
            LayingBand.ApplyTo(Draft, Run);
        }
        // The earlier index is restored, clamped into range: e.g. 3 with two lays becomes 1.
        Draft.Cur = Math.Max(0, Math.Min(was, Draft.Lays.Count - 1));
    }

    bool PlaceNow(out LayPlace place)
    {
        place = default(LayPlace);
        try
        {
            var floor = FloorTarget();
            // Any missing fact, spec or outline gives false with place left at its default.
            if (floor == null || floor.Facts == null || floor.Facts.Spec == null || floor.Loops == null || floor.Loops.Count == 0) return false;
            var choice = LayRunWriter.ChoiceOf(LayingWrite.ChoiceOf(Run, MmPerU));
            // A "best" start is placed from the edge instead.
            if (choice.Start == "best") choice.Start = "edge";
            var spec = LayPlacer.Override(floor.Facts.Spec, choice);
            if (spec == null) return false;
            LayPlacer.UcsFrame(Db, floor.Normal, out var ucs, out var sign);
            place = LayPlacer.PlaceFor(floor, spec, choice, ucs, sign);
            return true;
        }
        catch (System.Exception ex) { Fault.Note("LayRun — the place now", ex); return false; }
    }

    public void Refresh(bool first)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        try { ReadFacts(); }
        catch (System.Exception ex) { Fault.Note("LayRun — the facts were not read", ex); }
        // The stopwatch keeps running, so each reading is cumulative and phases are taken as
        // differences.
        var factsMs = watch.Elapsed.TotalMilliseconds;

        // TabPanels runs before _flash is cleared below, so the tab shows this press's message.
        TabPanels();
        if (first) LayingRibbon.ShowNow(Host);
        else LayingRibbon.Show(Host);
        var tabMs = watch.Elapsed.TotalMilliseconds;

        try { Canvas.Show(Run); }
        catch (System.Exception ex) { Fault.Note("LayRun — the canvas did not show the run", ex); }
        var canvasMs = watch.Elapsed.TotalMilliseconds;

        try
        {
            var note = (Canvas as ILayCanvasNotes)?.LastNote ?? "";
            // A canvas note is said only when it changes, so repeated redraws don't repeat it.
            if (note != _canvasNote)
            {
                _canvasNote = note;
                if (note.Length > 0) LayRun.Say(Ed, note);
            }
        }
        catch (System.Exception ex) { Fault.Note("LayRun — the canvas's note was not read", ex); }

        // The flash is said once and then cleared, so the next refresh doesn't repeat it.
        if (!string.IsNullOrEmpty(_flash)) { LayRun.Say(Ed, _flash); _flash = null; }
        if (!Run.BorderOnly) SayRefusal();
        StartCount();
        if (Run.Part == LayPart.Field) StartBest();

        if (first)
        {
            Clock.Add("facts", factsMs);
            // E.g. facts 40, tab 70 and canvas 200 ms give phases of 40, 30 and 130 ms.
            Clock.Add("tab", tabMs - factsMs);
            Clock.Add("canvas", canvasMs - tabMs);
            HatchTagLog.Line(Clock.Line(Run.Areas.Count) + (string.IsNullOrEmpty(Canvas.LastRedraw) ? "" : " · " + Canvas.LastRedraw));
            return;
        }
        // After the first refresh, only presses over 150 ms in total are logged.
        if (canvasMs > 150)
            HatchTagLog.Line("laying › a press took " + LayStartClock.Ms(canvasMs) + " ms: facts " + LayStartClock.Ms(factsMs)
                + " · tab " + LayStartClock.Ms(tabMs - factsMs) + " · canvas " + LayStartClock.Ms(canvasMs - tabMs));
    }

    void TabPanels()
    {
        Host.Title = Run.BorderOnly ? LayingBorder.Title(BandCode()) : LayingTab.Title(Facts.Item);
        BorderUnit unit = null;
        var item = Items.FirstOrDefault(i => i.Key == Run.Band.Item);
        if (item != null)
            unit = new BorderUnit(item.Key, item.L, item.W, item.JointMax, item.CutToSize) { HasCornerUnit = item.HasCornerUnit };
        Host.Panels = LayingTab.Panels(Run, Facts, unit);
        var live = Host.Panels.FindIndex(p => p.Live != null);
        // The third live line shows one message in priority order: too small, then the flash, then
        // a held removal, then the canvas note; none of them show in the Shape part.
        if (!string.IsNullOrEmpty(TooSmall) && live >= 0 && Run.Part != LayPart.Shape)
        {
            Host.Panels[live].Live[2] = new LiveLine(TooSmall, LiveTone.Delta, null);
            var act = Host.Panels.LastOrDefault(p => !string.IsNullOrEmpty(p.Act));
            if (act != null)
            {
                // A rejected outline also disables the last panel that has an action.
                act.ActOff = true;
                act.ActTip = "That outline was smaller than 10 × 10 cm and was not taken: pick a bigger one";
            }
        }
        else if (!string.IsNullOrEmpty(_flash) && live >= 0 && Run.Part != LayPart.Shape)
        {
            Host.Panels[live].Live[2] = new LiveLine(_flash, LiveTone.Hint, null);
        }
        else if (HeldRemovalLive() != null && live >= 0 && Run.Part != LayPart.Shape)
        {
            Host.Panels[live].Live[2] = new LiveLine(HeldRemovalLive(), LiveTone.Delta, null);
        }
        else if (!string.IsNullOrEmpty(_canvasNote) && live >= 0 && Run.Part != LayPart.Shape)
        {
            Host.Panels[live].Live[2] = new LiveLine(_canvasNote, LiveTone.Hint, null);
        }
        Host.CancelKey = "Cancel";
    }

    void CanvasRefined()
    {
        // Does nothing once the session is no longer live.
        if (!Live) return;
        try
        {
            var note = (Canvas as ILayCanvasNotes)?.LastNote ?? "";
            // Like Refresh, it acts only on a changed note, and then rebuilds the tab and ribbon
            // without redrawing the canvas.
            if (note == _canvasNote) return;
            _canvasNote = note;
            if (note.Length > 0) LayRun.Say(Ed, note);
            TabPanels();
            LayingRibbon.Show(Host);
        }
        catch (System.Exception ex) { Fault.Note("LayRun — Live did not say what the canvas refined", ex); }
    }

    static string N(double v)
    {
        // One decimal, invariant culture: 12.36 gives "12.4" and 3.04 gives "3".
        return Math.Round(v, 1).ToString("0.#", Inv);
    }

    string ItemName(LayPlacer.Target t)
    {
        // A null BlockId is cached under "", and a missing name is cached as null so the database
        // is asked only once.
        if (_itemNames.TryGetValue(t.BlockId ?? "", out var name)) return name;
        try
        {
            var block = LandscapeSuite.Data.Db.BlockJobFirst(t.BlockId);
            name = block != null ? block.Name : null;
        }
        catch { name = null; }
        _itemNames[t.BlockId ?? ""] = name;
        return name;
    }

    int LookLines(LayPlacer.Target t, LaySpec spec)
    {
        // The "R" format keeps L and W exact, so sizes that differ only slightly don't share a
        // cache entry.
        var key = t.BlockId + "|" + spec.L.ToString("R", Inv) + "|" + spec.W.ToString("R", Inv);
        if (_looks.TryGetValue(key, out var lines)) return lines;
        try
        {
            var look = LandscapeSuite.Data.Db.DrawnLookFor(t.BlockId, spec.L, spec.W);
            // No drawn look, or a failed lookup, counts as 0 lines and is cached like any other
            // result.
            lines = look != null ? look.Segs.Count : 0;
        }
        catch { lines = 0; }
        _looks[key] = lines;
        return lines;
    }
}
