using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcGi = Autodesk.AutoCAD.GraphicsInterface;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;

namespace LandscapeSuite.Drawing {

/// <summary>Place In Area's working state: the points in the polygon at the chosen cover and the
/// ghost of every plant drawn as transient graphics.</summary>
internal class FillAreaSession {
    public List<Point3d> Points { get; } = new List<Point3d>();    // world plan points, one per plant
    // Every containment and canopy test runs in the UCS plane: the outline is carried into UCS
    // once (<see cref="_poly"/>) and the lattice generated there, then mapped back out — so
    // `Points` always comes back as WORLD plan points. Under an automatic plan UCS this is World,
    // so the carry collapses to an identity.
    private readonly List<Point2d> _poly;      // outline, UCS plane
    private readonly double _ghostR;
    private readonly double _mPerU;
    private readonly double _minx, _miny, _maxx, _maxy;
    // UCS rotation (sine) and origin in plan.
    private readonly double _usin, _uox, _uoy;
    // Per-edge bounds so the canopy-clears walk can reject a whole edge without measuring anything.
    private readonly double _ucos = 1;
    private readonly double[] _eminx, _eminy, _emaxx, _emaxy;
    private double _spacing;          // measured ALONG the row, UCS plane
    private double _spacingBeforeTouch;
    private readonly List<DBObject> _ghost = new List<DBObject>();
    /// <summary>The ghost dots drawn for the points the full ghost does not cover.</summary>
    private readonly GhostDotLayer _dots = new GhostDotLayer();
    private ObjectId _ghostBtr = ObjectId.Null, _ghostLayer = ObjectId.Null;
    private double _ghostScale = 1;
    private const int GhostLimit = 5000;   // the transient add itself costs; 5000 of these is enough
    private int _ghostShown;               // how many points the full ghost actually drew
    /// <summary>What to draw at a point — the face-size plant, or its density dot.</summary>
    public Func<Point3d, System.Collections.Generic.IList<Entity>> GhostsAt;
    /// <summary>Receives the readout text and whether it carries a warning.</summary>
    public Action<string, bool> Readout;
    public double SpacingMeters => _spacing * _mPerU;
    /// <summary>Real measured area of what you drew, m².</summary>
    public double AreaM2 { get; private set; }
    /// <summary>The chosen cover, plants per m² (0 = none chosen).</summary>
    public double DensityPerM2 { get; private set; }
    /// <summary>The shape the fill lays them in.</summary>
    public PlantDensity.Lattice Lattice { get; private set; }
    /// <summary>True when the operator chose to let canopies cross the bed's edge.</summary>
    public bool Overhang { get; private set; }
    /// <summary>True while the fill is laid so the canopies TOUCH — the canopy then decides the spacing.</summary>
    public bool Touching { get; private set; }
    /// <summary>The cover the survey will report once this fill is in the ground.</summary>
    public double EffectiveDensityPerM2 =>
        Touching ? PlantDensity.DensityPerM2For(SpacingMeters, Lattice) : DensityPerM2;
    public int BoundDropped { get; private set; }
    /// <summary>True only when the fill would place NOTHING and it is the edge that did it:
    /// a bed narrower than the canopy, with crossing off. Not the same as "no density
    /// chosen" or "spacing too wide" — those also see zero points.</summary>
    public bool BoundBlocked => !Overhang && Points.Count == 0 && BoundDropped > 0;

    public long TargetCount => PlantDensity.CountFor(AreaM2, EffectiveDensityPerM2);
    public bool Truncated { get; private set; }                 // stopped at the point cap
    public bool UcsTilted { get; private set; }

    /// <summary>True when the session's rows run along a UCS x-axis that is not the WCS X — a rotated
    /// UCS, which an automatic plan UCS never is.</summary>
    public bool Rotated { get; private set; }

    // Carry between the two planes: a rotation about the UCS origin projected to plan.
    private void ToWcs(double ux, double uy, out double wx, out double wy)
    {
        // Rotates by the UCS angle and then shifts by the UCS origin. This is the exact inverse of
        // ToUcs, so a point carried in and back out returns unchanged.
        wx = _uox + ux * _ucos - uy * _usin;
        wy = _uoy + ux * _usin + uy * _ucos;
    }

    private void ToUcs(double wx, double wy, out double ux, out double uy)
    {
        double dx = wx - _uox, dy = wy - _uoy;
        // Shifts by the origin and then rotates by the transpose. For a 90° UCS (cos 0, sin 1),
        // WCS (0,1) with origin 0 becomes UCS (1,0).
        ux = dx * _ucos + dy * _usin;
        uy = -dx * _usin + dy * _ucos;
    }

    public FillAreaSession(List<Point2d> poly, double spacing, double ghostR, double metersPerUnit)
        : this(poly, spacing, ghostR, metersPerUnit, 0) { }
    public FillAreaSession(List<Point2d> poly, double spacing, double ghostR,
                           double metersPerUnit, double densityPerM2)
        : this(poly, spacing, ghostR, metersPerUnit, densityPerM2, PlantDensity.Lattice.Staggered,
               false) { }
    public FillAreaSession(List<Point2d> poly, double spacing, double ghostR,
                           double metersPerUnit, double densityPerM2,
                           PlantDensity.Lattice lattice, bool overhang)
        : this(poly, spacing, ghostR, metersPerUnit, densityPerM2, lattice, overhang, false, null) { }

    /// <summary>The live state from the start: the cover, the shape that lays the points, whether a
    /// canopy may cross the edge, and the drawing's real scale. <paramref name="ucs"/> is the drawing
    /// plane — a null matrix is an automatic plan UCS and every carry collapses to an identity.
    /// <paramref name="touching"/> pins the spacing to the ghost's own width, so the canopies touch.</summary>
    public FillAreaSession(List<Point2d> poly, double spacing, double ghostR,
                           double metersPerUnit, double densityPerM2,
                           PlantDensity.Lattice lattice, bool overhang,
                           bool touching, Matrix3d? ucs)
    {
        // A negative cover reads as "none chosen" (0), and everything downstream tests only > 0.
        DensityPerM2 = densityPerM2 > 0 ? densityPerM2 : 0;
        Lattice = lattice;
        Overhang = overhang;
        // The floor keeps the lattice step positive, so the row loops in Recompute always advance.
        _spacing = Math.Max(1e-4, spacing);
        // A zero or negative scale would zero every m² figure, so it falls back to one metre per
        // unit.
        _ghostR = ghostR; _mPerU = metersPerUnit > 0 ? metersPerUnit : 1.0;
        // Carry the bed INTO the UCS plane and lay the rows along ITS axes. Under a plan UCS this is
        // an identity.
        UcsTilted = false;
        if (ucs.HasValue)
        {
            try
            {
                Matrix3d m = ucs.Value;
                var origin = Point3d.Origin.TransformBy(m);
                var xaxis = Vector3d.XAxis.TransformBy(m);
                var zAxis = Vector3d.ZAxis.TransformBy(m);
                // This is the length of the UCS x-axis seen in plan. It is zero when that axis
                // points straight up, and then no row direction can be taken from it.
                double lenXY = Math.Sqrt(xaxis.X * xaxis.X + xaxis.Y * xaxis.Y);
                // Tilt test against a scale-invariant ratio, not an absolute tolerance.
                double zLen = zAxis.Length;
                // Measures the horizontal share of the UCS normal. For example, Z = (0,0,2) gives
                // 0 and counts as flat. The ratio ignores how the matrix is scaled.
                bool flat = zLen > 1e-9 && Math.Sqrt(zAxis.X * zAxis.X + zAxis.Y * zAxis.Y) / zLen < 1e-6;
                // Only a flat UCS with a usable x-axis sets the carry. A flat one with a
                // degenerate axis keeps the identity without being flagged tilted.
                if (lenXY > 1e-9 && flat)
                {
                    _ucos = xaxis.X / lenXY; _usin = xaxis.Y / lenXY;
                    _uox = origin.X; _uoy = origin.Y;
                }
                else if (!flat) UcsTilted = true;
            }
            catch (System.Exception ex) { Fault.Note("FillAreaSession/ucs", ex); }
        }
        // A UCS turned 180° has a sine near 0 but a cosine of -1, so the cosine test catches it as
        // rotated.
        Rotated = Math.Abs(_usin) > 1e-12 || _ucos < 0.999999999;
        int n = poly.Count;
        // Carry the outline into UCS once so the containment, the canopy-clears walk and the
        // per-edge bound cache all run in the plane the rows are laid in.
        _poly = new List<Point2d>(n);
        for (int k = 0; k < n; k++)
        {
            ToUcs(poly[k].X, poly[k].Y, out double ux, out double uy);
            _poly.Add(new Point2d(ux, uy));
        }
        // With an empty outline the extremes stay inverted, so Recompute's row loop never runs and
        // no points result.
        _minx = double.MaxValue; _miny = double.MaxValue;
        _maxx = double.MinValue; _maxy = double.MinValue;
        foreach (var pt in _poly)
        {
            if (pt.X < _minx) _minx = pt.X; if (pt.X > _maxx) _maxx = pt.X;
            if (pt.Y < _miny) _miny = pt.Y; if (pt.Y > _maxy) _maxy = pt.Y;
        }
        // Per-edge bounds, so the canopy-clears walk rejects a whole edge without measuring it.
        _eminx = new double[n]; _eminy = new double[n];
        _emaxx = new double[n]; _emaxy = new double[n];
        // Edge i joins vertex i to the vertex before it; i = 0 pairs with the last vertex.
        // CanopyClears reads the same pairing, so the bounds line up with their edges.
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            var a = _poly[i]; var b = _poly[j];
            _eminx[i] = Math.Min(a.X, b.X); _emaxx[i] = Math.Max(a.X, b.X);
            _eminy[i] = Math.Min(a.Y, b.Y); _emaxy[i] = Math.Max(a.Y, b.Y);
        }
        // Signed -> abs so a clockwise ring reports correct positive m².
        AreaM2 = Math.Abs(ShoelaceArea(_poly)) * _mPerU * _mPerU;
        // Touching is applied before the first Recompute, so the opening lattice already uses the
        // canopy width.
        if (touching) ApplyTouching(true);
        Recompute();
        Refresh(false);
    }

    /// <summary>Switch the canopy-touching layout on or off. Off restores the spacing the
    /// operator was last laying at; on remembers it and pins the spacing to the canopy.
    /// Returns the spacing afterwards, in metres, or zero when nothing changed.</summary>
    public double SetTouching(bool on)
    {
        // Zero tells the caller nothing moved. No redraw or readout happens in that case.
        if (on == Touching) return 0;
        ApplyTouching(on);
        Recompute(); Refresh(true); PushReadout();
        return SpacingMeters;
    }

    /// <summary>Carry the touching change out on the spacing alone; the caller redraws.</summary>
    private void ApplyTouching(bool on)
    {
        if (on) {
            // The row step becomes the canopy Ø; the spacing before it is remembered.
            _spacingBeforeTouch = _spacing;
            double diameter = _ghostR * 2.0;
            // A zero-width ghost cannot set the spacing. Touching still turns on, and the current
            // spacing stays in force.
            if (diameter > 1e-6) _spacing = diameter;
            Touching = true;
            return;
        }
        Touching = false;
        // The remembered spacing wins. Without one, the spacing is rebuilt from the cover through
        // the current lattice.
        if (_spacingBeforeTouch > 1e-6) _spacing = _spacingBeforeTouch;
        else if (DensityPerM2 > 0)
            _spacing = Math.Max(1e-4,
                PlantDensity.SpacingMetresFor(DensityPerM2, Lattice) / _mPerU);
    }

    /// <summary>Lay the fill along a <paramref name="metres"/> row step. Ignored while Touching owns
    /// the spacing (<see cref="_ghostR"/> * 2).</summary>
    public void SetSpacingMeters(double metres)
    {
        // Touching owns the spacing, so an edit here would be overwritten. A zero or negative
        // length is ignored as well.
        if (Touching || metres <= 0) return;
        _spacing = Math.Max(1e-4, metres / _mPerU);
        Recompute(); Refresh(true); PushReadout();
    }

    /// <summary>Switch the shape the fill lays its points in. Under a density the spacing is rebound
    /// through that lattice's own spacing↔density map, so the cover holds and only the drawn gaps
    /// change. Returns the rebound spacing in metres (0 when no cover sets it).</summary>
    public double SetLattice(PlantDensity.Lattice lat)
    {
        if (lat == Lattice) return 0;
        Lattice = lat;
        double rebound = 0;
        // While touching, the canopy width stays the spacing; only the row pattern changes, and no
        // rebound is reported.
        if (Touching) { Recompute(); Refresh(true); PushReadout(); return 0; }
        if (DensityPerM2 > 0)
        {
            double want = PlantDensity.SpacingMetresFor(DensityPerM2, lat) / _mPerU;
            // If the lattice map yields no spacing, the old spacing is kept and 0 is returned.
            if (want > 0) { _spacing = Math.Max(1e-4, want); rebound = SpacingMeters; }
        }
        Recompute(); Refresh(true); PushReadout();
        return rebound;
    }

    /// <summary>Switch whether plants may stand so their canopy crosses the bed's edge. Off bounds
    /// the CANOPY: a centre is kept only when its whole spread is inside the drawn boundary.</summary>
    public void SetOverhang(bool allow)
    {
        if (allow == Overhang) return;
        Overhang = allow;
        Recompute(); Refresh(true); PushReadout();
    }

    private void Recompute()
    {
        // Every count is rebuilt from scratch, so the readout never mixes an old pass with a new
        // one.
        Points.Clear(); Truncated = false; BoundDropped = 0;
        double w = _spacing;
        bool stag = Lattice != PlantDensity.Lattice.Square;
        // Staggered rows sit s·√3/2 apart, so neighbours form equilateral triangles.
        double dy = stag ? w * 0.86602540378 : w;
        if (w < 1e-6 || dy < 1e-6) return;
        double x0 = _minx, y0 = _miny;
        // Starting one radius in from the lower-left bounds means the first touching canopy does
        // not begin outside the bed.
        if (Touching && !Overhang) { x0 += _ghostR; y0 += _ghostR; }   // keep canopies on the bed
        int steps = 0, row = 0;
        // The 1e-9 slack keeps a row or column that lands exactly on the far bound.
        for (double y = y0; y <= _maxy + 1e-9; y += dy, row++)
        {
            // Staggered offsets alternate rows by half the spacing (quincunx).
            double xOff = (stag && (row & 1) == 1) ? w * 0.5 : 0;
            for (double x = x0 + xOff; x <= _maxx + 1e-9; x += w)
            {
                if (PointIn(x, y))
                {
                    // Overhang on: every centre inside the boundary stands. Off: a centre whose
                    // canopy would cross an edge is dropped.
                    if (Overhang || CanopyClears(x, y)) { ToWcs(x, y, out double wx, out double wy); Points.Add(new Point3d(wx, wy, 0)); }
                    else BoundDropped++;
                }
                // The cap counts lattice positions tested, not plants kept. A huge bounding box
                // with a thin bed can therefore stop early and report Truncated.
                if (++steps > 200000) { Truncated = true; return; }    // safety: never hang the drawing
            }
        }
    }

    public void PushReadout()
    {
        if (Readout == null) return;
        // Each condition appends only while true, so a state that no longer applies simply
        // stops appearing.
        var sb = new System.Text.StringBuilder();
        if (Touching)
        {
            sb.Append("CANOPIES TOUCHING — spacing is the canopy Ø\n")
                .Append("density becomes ").Append(PlantDensity.Fmt(EffectiveDensityPerM2)).Append(" /m²");
            if (DensityPerM2 > 0)
                sb.Append("  (the card's ").Append(PlantDensity.Fmt(DensityPerM2)).Append(" /m² is not used)");
            sb.Append("\narea ").Append(AreaM2.ToString("0.#")).Append(" m² of outline\ntarget ").Append(TargetCount).Append("  ·  ghost ").Append(Points.Count);
        }
        else if (DensityPerM2 > 0)
            sb.Append("density ").Append(PlantDensity.Fmt(DensityPerM2)).Append(" /m²  ·  area ").Append(AreaM2.ToString("0.#")).Append(" m² of outline\ntarget ").Append(TargetCount).Append("  ·  ghost ").Append(Points.Count);
        else
            sb.Append("area ").Append(AreaM2.ToString("0.#")).Append(" m² of outline  ·  ghost ").Append(Points.Count)
                .Append("\nno plants-per-m² on the card — spacing is its full spread");
        sb.Append("\nspacing ").Append(Len(_spacing)).Append(" (").Append(PlantDensity.LatticeName(Lattice)).Append(")  ·  ≈")
            .Append((AreaM2 > 0 ? Points.Count / AreaM2 : 0).ToString("0.##")).Append(" /m² as drawn");
        // The operator is told WHICH kind of UCS is in force so the rows' direction is not
        // a surprise.
        if (UcsTilted) sb.Append("\nthe current UCS is tilted out of the drawing plane — the rows follow the WCS axes");
        else if (Rotated) sb.Append("\nrows follow the current UCS");
        // A warning is raised for a truncated fill, for no cover while spacing is free, or for a
        // tilted UCS. The checks below can add to it.
        bool warn = Truncated || ((!Touching && DensityPerM2 <= 0) || UcsTilted);
        if (!Overhang && BoundDropped > 0) {
            sb.Append("\n").Append(BoundDropped).Append(BoundDropped == 1 ? " plant" : " plants").Append(" dropped — bound to the bed edge (its canopy crossed it)");
            warn = true;
        }
        if (BoundBlocked) {
            // The advice names the checkbox when no drawing unit is set, and the Edge setting
            // otherwise.
            sb.Append("\nNOTHING FITS: the bed is narrower than the canopy (").Append(Len(_ghostR * 2.0)).Append(" across). " + (string.IsNullOrEmpty(Unit) ? "Tick \"canopies may cross the edge\"" : "Set Edge to May Cross") + ", or fill it by hand.");
            warn = true;
        }
        string note = GhostDots.Say(_ghostShown, _dots.Shown, Points.Count);
        // The note alone is informational. It only warns when ghosts and dots together still leave
        // points undrawn.
        if (note.Length > 0) { sb.Append('\n').Append(note); if (_ghostShown + _dots.Shown < Points.Count) warn = true; }
        if (Truncated) sb.Append("\nSTOPPED at 200,000 points — this fill would be INCOMPLETE");
        // A failing readout sink must not break the fill, so its exceptions are dropped.
        try { Readout(sb.ToString(), warn); }
        catch { }
    }

    /// <summary>A length in the drawing's own units, so it reads in feet and inches on a
    /// Standard drawing.</summary>
    private string Len(double drawingUnits)
    {
        if (!string.IsNullOrEmpty(Unit))
            return PlacingWords.Len(drawingUnits, Unit);
        // Invariant culture keeps the decimal point a dot whatever the machine's locale.
        return (drawingUnits * _mPerU).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " m";
    }

    /// <summary>The drawing's own length unit, so the readout agrees with the plants.</summary>
    public string Unit { get; set; }

    /// <summary>The ghost uses the catalogue full-size block at <paramref name="scale"/> on the
    /// given layer.</summary>
    public void GhostBlock(ObjectId btrId, double scale, ObjectId layerId)
    {
        _ghostBtr = btrId; _ghostScale = scale;
        _ghostLayer = layerId;
        Refresh(true);
    }

    // ---- Point-in-polygon by even-odd ray casting. ----
    private bool PointIn(double x, double y)
    {
        bool inside = false;
        int n = _poly.Count;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            var pi = _poly[i]; var pj = _poly[j];
            // The half-open test counts a vertex on the ray only once. It also guarantees pj.Y ≠
            // pi.Y before the division.
            if ((pi.Y > y) != (pj.Y > y) &&
                x < (pj.X - pi.X) * (y - pi.Y) / (pj.Y - pi.Y) + pi.X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>True when a canopy of radius _ghostR centred at (x, y) keeps clear of every edge.
    /// Distance to EVERY segment, not just the nearest one. Each edge is prefiltered by its bounds
    /// expanded by the radius, with an early out on the first crossing.</summary>
    private bool CanopyClears(double x, double y)
    {
        // A zero or negative radius has no canopy to test, so every centre passes.
        double r = _ghostR; if (r <= 0) return true;
        double r2 = r * r;
        int n = _poly.Count;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            // An edge whose bounds, grown by the radius, miss the canopy's box cannot come within
            // r, so it is skipped unmeasured.
            if (x + r < _eminx[i] || x - r > _emaxx[i] ||
                y + r < _eminy[i] || y - r > _emaxy[i])
                continue;
            // The strict < lets a canopy that just touches an edge stand, which is the case for a
            // touching fill laid one radius in.
            if (DistSqToSeg(x, y, _poly[i], _poly[j]) < r2) return false;
        }
        return true;
    }

    private static double DistSqToSeg(double px, double py, Point2d a, Point2d b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        double len2 = dx * dx + dy * dy;
        // For a zero-length edge the parameter is 0, which measures to its single point.
        double t = len2 <= 1e-18 ? 0 : ((px - a.X) * dx + (py - a.Y) * dy) / len2;
        // Clamping t to 0–1 measures to the nearest endpoint when the foot of the perpendicular
        // falls outside the segment.
        if (t < 0) t = 0; else if (t > 1) t = 1;
        double ex = px - (a.X + t * dx);
        double ey = py - (a.Y + t * dy);
        return ex * ex + ey * ey;
    }

    /// <summary>Signed shoelace area of a ring (CCW +, CW −).</summary>
    private static double ShoelaceArea(List<Point2d> p)
    {
        double a = 0;
        int n = p.Count;
        for (int i = 0; i < n; i++)
        {
            // The modulo closes the ring, so the last vertex pairs with the first.
            var c = p[i]; var d = p[(i + 1) % n];
            a += c.X * d.Y - d.X * c.Y;
        }
        return a / 2.0;
    }

    private void Refresh(bool forceRedraw)
    {
        // Old graphics go first; otherwise every recompute would stack a fresh ghost over the
        // last.
        ClearGhostGraphics();
        var tm = AcGi.TransientManager.CurrentTransientManager;
        var ints = new IntegerCollection();
        _ghostShown = 0;
        int n = 0;
        foreach (var c in Points)
        {
            if (_ghostShown >= GhostLimit) break;   // past this the rest are drawn as dots
            n++;
            try
            {
                // A caller-supplied GhostsAt takes precedence; the catalogue block ghost is used
                // only when it returns null.
                var ents = GhostsAt != null ? GhostsAt(c) : null;
                if (ents != null)
                {
                    foreach (Entity ent in ents) { tm.AddTransient(ent, AcGi.TransientDrawingMode.DirectShortTerm, 128, ints); _ghost.Add(ent); }
                    _ghostShown++;
                    continue;
                }
                foreach (Entity ent in BlockPlacer.GhostEntities(c, _ghostR, _ghostBtr, _ghostScale, _ghostLayer, 0.0))
                { tm.AddTransient(ent, AcGi.TransientDrawingMode.DirectShortTerm, 128, ints); _ghost.Add(ent); }
                _ghostShown++;
            }
            catch { }
        }
        // Whatever the ghost did not draw is drawn as dots.
        if (Points.Count > n) _dots.Draw(Points.GetRange(n, Points.Count - n), 0, _spacing);
        if (forceRedraw) { try { Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen(); } catch { } }
    }

    /// <summary>Erase the transient ghost graphics and dots.</summary>
    private void ClearGhostGraphics()
    {
        var tm = AcGi.TransientManager.CurrentTransientManager;
        var ints = new IntegerCollection();
        foreach (var d in _ghost)
            TransientGraveyard.EraseAndBury(tm, d, ints);
        _ghost.Clear();
        _dots.Clear();
    }

    public void ClearGhost() { ClearGhostGraphics(); try { Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen(); } catch { } }
}

}
