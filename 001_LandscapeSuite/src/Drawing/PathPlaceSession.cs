using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;

namespace LandscapeSuite.Drawing
{
    internal class PathPlaceSession
    {
        readonly Curve _guide;
        readonly double _len;
        readonly double _anchor;
        readonly double _ghostR;
        readonly double _mPerU;     // metres per drawing unit
        readonly bool _drawGuide;
        readonly bool _skipAnchor;  // acquired copies: the pick supplies the anchor
        double _spacing;            // target, drawing units
        public List<Point3d> Points { get; } = new List<Point3d>();
        public double SpacingMeters  { get { return _spacing * _mPerU; } }
        public double ActualSpacingMeters { get { return (_actual > 0 ? _actual : _spacing) * _mPerU; } }
        public bool Even { get { return _even; } }

        public PathPlaceSession(Curve guide, double anchorDist, double spacing, double ghostR,
            bool drawGuide, double metersPerUnit, bool skipAnchor = false)
            : this(guide, anchorDist, spacing, ghostR, drawGuide, metersPerUnit, skipAnchor, null, false) { }

        readonly List<DBObject> _ghost = new List<DBObject>();     // transients drawn this pass
        readonly GhostDotLayer _dots = new GhostDotLayer();          // one dot per point past the marker limit
        ObjectId _ghostBtr = ObjectId.Null;
        double _ghostScale = 1;
        ObjectId _ghostLayer = ObjectId.Null;
        public void GhostBlock(ObjectId btrId, double scale, ObjectId layerId)
        {
            _ghostBtr = btrId; _ghostScale = scale; _ghostLayer = layerId;
            Refresh(true);
        }
        public double SpacingUnits { get { return _spacing; } }
        public double ActualUnits { get { return _actual > 0 ? _actual : _spacing; } }
        public bool HasCursor { get { return _hasCursor; } }
        public PathPlaceSession(Curve guide, double anchorDist, double spacing, double ghostR, bool drawGuide,
            double metersPerUnit, bool skipAnchor, Editor ed, bool even)
        {
            // The floor of 0.0001 keeps every division by the spacing finite and stops the
            // stepping loops from running forever on a zero or negative value.
            _guide = guide; _anchor = anchorDist; _spacing = Math.Max(0.0001, spacing);
            _ghostR = ghostR; _drawGuide = drawGuide; _skipAnchor = skipAnchor;
            // A non-positive scale falls back to one metre per unit, so metre conversions never
            // collapse to zero.
            _mPerU = metersPerUnit > 0 ? metersPerUnit : 1.0;
            _ed = ed; _even = even; _noun = skipAnchor ? "copies" : "plants";
            double s = 0, e = 0;
            try { s = guide.GetDistanceAtParameter(guide.StartParam); } catch { }
            try { e = guide.GetDistanceAtParameter(guide.EndParam); } catch { }
            // Abs keeps the length non-negative even if the end distance reads below the start.
            _len = Math.Abs(e - s);
            // Some polylines end where they start without the Closed flag, so count those as loops
            // too; degenerate zero-length ones do not read as closed.
            bool closed = false;
            try { closed = guide.Closed; } catch { }
            if (!closed && _len > 1e-9)
                try { closed = guide.StartPoint.DistanceTo(guide.EndPoint) < 1e-6; } catch { }
            _closed = closed;
            _cursor = SafePoint(_anchor);
            Recompute();
            Refresh(false);
        }
        readonly Editor _ed;
        readonly string _noun;
        readonly bool _closed;   // the path is a loop
        bool _even;              // spread so the span divides into equal gaps
        double _span;
        double _actual;
        double _remainder;
        string _warn;
        int _ghostShown;         // markers actually drawn (small spacing over a long path)
        const int GhostLimit = 500;
        double _viewH = 0;       // current view height
        public Action<string, bool> Readout;   // bool: something to heed (two-gap mismatch, end gap)

        public void SetSpacingMeters(double metres)
        {
            // Zero or negative input is ignored, so the spacing never drops below its floor.
            if (metres <= 0) return;
            _spacing = Math.Max(0.0001, metres / _mPerU);
            Recompute(); Refresh(true); PushReadout();
        }
        public void SetEven(bool even)
        {
            _even = even;
            Recompute(); Refresh(true); PushReadout();
        }
        // Even mode only: steps the spacing by one in the count shown, rather than by a metre amount.
        public double NudgeCount(int delta)
        {
            // Outside even mode, or with no run, there is no count to step, so the spacing is left
            // as it is.
            if (_span <= 1e-9 || !_even) return SpacingMeters;
            // the count currently shown, then one up or down of that
            int n = Math.Max(1, (int)Math.Floor(_span / _spacing + 0.5));
            n += delta;
            if (n < 1) n = 1;
            _spacing = Math.Max(0.0001, _span / n);
            Recompute(); Refresh(true); PushReadout();
            return SpacingMeters;
        }
        /// <summary>
        /// Nearest whole number of gaps, never below one. L 10, spacing 4 gives 10/4+0.5 = 3, floor
        /// 3; L 1, spacing 4 gives 0, raised to 1, so a short run still has one gap.
        /// </summary>
        int Div(double L) { int n = (int)Math.Floor(L / _spacing + 0.5); return n >= 1 ? n : 1; }
        void DropSeam()    // a closed path's last point stamps on top of the first
        {
            if (Points.Count >= 2 &&
                Points[0].DistanceTo(Points[Points.Count - 1]) < 1e-6)
                Points.RemoveAt(Points.Count - 1);
        }

        // Lengths for the readout: in the set unit when there is one, else metres.
        string M(double drawingUnits)
        {
            if (!string.IsNullOrEmpty(Unit)) return PlacingWords.Len(drawingUnits, Unit);
            return (drawingUnits * _mPerU).ToString("0.##", CultureInfo.InvariantCulture) + " m";
        }

        // Name of one drawing unit for the readout; null shows metres.
        public string Unit { get; set; }
        // Fills the whole path from the anchor in both directions, regardless of the cursor.
        public void FillFull()
        {
            Points.Clear(); _warn = null; _actual = _spacing; _remainder = 0; _span = _len;
            // A zero-length path still yields one point, so callers always get something to place.
            if (_len < 1e-6) { Points.Add(SafePoint(_anchor)); _warn = "path has no length | 1 placed"; return; }
            if (_even)
            {
                if (_closed)                              // every gap identical, back where it started
                {
                    // A closed loop has one gap size for the whole length, so the readout's single
                    // actual value holds.
                    int n = Div(_len); double a = _len / n; _actual = a;
                    for (int i = _skipAnchor ? 1 : 0; i < n; i++)
                    {
                        double d = _anchor + a * i;
                        while (d >= _len) d -= _len;
                        Points.Add(SafePoint(d));
                    }
                    return;
                }
                // Open path: each side of the anchor is divided evenly on its own; when the two gaps
                // differ, we say so rather than quietly hand over two numbers.
                double fwd = _len - _anchor;
                if (fwd > 1e-9)
                {
                    int m = Div(fwd); double a = fwd / m; _actual = a;
                    // Includes i = m, so the far end of the path gets a point; with skipAnchor the
                    // anchor itself is left to the pick.
                    for (int i = _skipAnchor ? 1 : 0; i <= m; i++) Add(_anchor + a * i);
                }
                if (_anchor > 1e-6)
                {
                    int m = Div(_anchor); double a = _anchor / m;
                    // Starts at 1 when the anchor was already added by the forward loop, or is
                    // supplied by the pick; otherwise at 0 so the anchor is placed here.
                    for (int i = fwd > 1e-9 || _skipAnchor ? 1 : 0; i <= m; i++) Add(_anchor - a * i);
                    // Do not show a second actual number that is only floating roundoff.
                    if (Math.Abs(a - _actual) > _actual * 0.01)
                        _warn = "two sides: " + M(_actual) + " fwd | " + M(a) + " back";
                }
                return;
            }
            double start = _skipAnchor ? _anchor + _spacing : _anchor;  // the pick is plant one
            // The 1e-6 tolerance lets a point that lands on the path end by accumulated roundoff
            // still be placed.
            for (double d = start; d <= _len + 1e-6; d += _spacing) Add(d);
            int fwdCount = Points.Count;
            if (_anchor > 1e-6)
                for (double d = _anchor - _spacing; d >= -1e-6; d -= _spacing) Add(d);
            if (_closed && fwdCount > 0 && Points.Count > fwdCount &&
                Points[fwdCount - 1].DistanceTo(Points[Points.Count - 1]) < 1e-6)
                Points.RemoveAt(Points.Count - 1);
            // A run too short for any step still leaves the anchor point, so the count is never
            // zero unless the pick supplies it.
            if (!_skipAnchor && Points.Count == 0) Points.Add(SafePoint(_anchor));
            // On a loop, a point at length 0 and one at the full length are the same spot, so the
            // duplicate is dropped.
            if (_closed) DropSeam();
            // The sliver the spacing cannot fill is surfaced in the readout, not thrown away.
            double fwdLeft = _len - _anchor;
            // Leftover past the last whole gap on the forward side only. Length 10, anchor 2,
            // spacing 3: fwdLeft 8, floor(8/3)=2, remainder 8-6 = 2. The 1e-9 keeps an exact fit
            // such as 9/3 from flooring to 2 and reporting a full spacing as leftover.
            _remainder = fwdLeft - Math.Floor(fwdLeft / _spacing + 1e-9) * _spacing;
        }
        void Recompute()
        {
            Points.Clear(); _warn = null; _actual = _spacing; _remainder = 0;
            // Falls back to the anchor when the closest point cannot be found, which gives a zero
            // span and only the anchor point.
            double travel = _anchor;
            try
            {
                Point3d closest = _guide.GetClosestPointTo(_cursor, false);
                travel = _guide.GetDistanceAtParameter(_guide.GetParameterAtPoint(closest));
            }
            catch { }
            _span = Math.Abs(travel - _anchor);
            // Direction of travel along the path, so the run can go back toward the start as well
            // as forward.
            int sign = travel >= _anchor ? 1 : -1;
            if (_even && _span > 1e-9)
            {
                // Even: divide the span into a whole number of equal gaps, so [ and ] step cleanly
                // with no leftover sliver.
                int n = Div(_span);
                double a = _span / n; _actual = a;
                for (int i = _skipAnchor ? 1 : 0; i <= n; i++) Add(_anchor + sign * a * i);
                // The last point is pinned to the exact end of the span, so a total built from
                // summed gaps that drifts by roundoff cannot leave the final marker short of or
                // past the cursor.
                if (Points.Count > 0) Points[Points.Count - 1] = SafePoint(Clamp(_anchor + sign * _span));
                if (_span < _spacing - 1e-9)
                    _warn = "run " + M(_span) + " is shorter than one spacing | " + Points.Count + " at the ends";
                // Only once the run covers the whole loop can the last point meet the first.
                if (_closed && _span >= _len - 1e-6) DropSeam();
                return;
            }
            double first = _skipAnchor
                ? (travel >= _anchor ? _anchor + _spacing : _anchor - _spacing)   // pick is plant one
                : _anchor;
            if (travel >= _anchor) { for (double d = first; d <= travel + 1e-6; d += _spacing) Add(d); }
            else { for (double d = first; d >= travel - 1e-6; d -= _spacing) Add(d); }
            if (!_skipAnchor && Points.Count == 0) Points.Add(SafePoint(_anchor));
            if (_closed && _span >= _len - 1e-6) DropSeam();  // once it has gone all round
            // Same leftover rule for the cursor run: span 7, spacing 2 gives 3 whole gaps and 1
            // left over.
            _remainder = _span - Math.Floor(_span / _spacing + 1e-9) * _spacing;
        }
        double Clamp(double d)
        {
            if (d < 0) return 0;
            if (d > _len) return _len;
            return d;
        }
        public void PushReadout()
        {
            Action<string, bool> cb = Readout; if (cb == null) return;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(Points.Count).Append(' ').Append(_noun).Append("  ·  ")
              .Append(M(_actual)).Append(" actual");
            sb.Append("\nrun ").Append(M(_span)).Append("  ·  target ").Append(M(_spacing))
              .Append("  ·  ").Append(_even ? "even" : "exact");
            // Slivers under 1% of the spacing are roundoff, not real leftover, so they are not
            // shown.
            if (!_even && _remainder > _spacing * 0.01)
                sb.Append("\n").Append(M(_remainder)).Append(" left over at the end");
            bool warn = _warn != null;
            string hidden = GhostDots.Say(_ghostShown, _dots.Shown, Points.Count);
            if (hidden.Length > 0)
            {
                sb.Append('\n').Append(hidden);
                // Points with neither a marker nor a dot are left out of the view, so the readout
                // is flagged.
                if (_ghostShown + _dots.Shown < Points.Count) warn = true;
            }
            if (_warn != null) sb.Append('\n').Append(_warn);
            // A failing readout callback is swallowed so the pick session carries on.
            try { cb(sb.ToString(), warn); } catch { }
        }
        void Add(double d)
        {
            // Keeps every distance on the path, so GetPointAtDist is not asked for a point beyond
            // either end.
            if (d < 0) d = 0; else if (d > _len) d = _len;
            Points.Add(SafePoint(d));
        }
        public Func<Point3d, IList<Entity>> GhostsAt;   // per-point ghost graphics; null uses the block ghost
        public void ClearGhost()
        {
            ClearGhostGraphics();
            try { Application.UpdateScreen(); } catch { }
        }
        Point3d SafePoint(double d)
        {
            // A failed lookup yields the cursor, so a point is still added and the count stays
            // consistent.
            try { return _guide.GetPointAtDist(d); } catch { return _cursor; }
        }

        void Refresh(bool forceRedraw)
        {
            ClearGhostGraphics();
            TransientManager tm = TransientManager.CurrentTransientManager;
            IntegerCollection ints = new IntegerCollection();
            if (_drawGuide)
            {
                try
                {
                    Entity g = _guide.Clone() as Entity;
                    if (g != null)
                    {
                        g.ColorIndex = 8;
                        tm.AddTransient(g, TransientDrawingMode.DirectShortTerm, 128, ints);
                        _ghost.Add(g);
                    }
                }                catch { }
            }
            // Every point gets a marker up to GhostLimit. Past it, markers stop but the points do not:
            // a fine spacing over a long path must not flood AutoCAD with transients.
            // one marker per point, as far as the limit; beyond it, ONE DOT per point
            _ghostShown = 0;
            int done = 0;
            foreach (Point3d p in Points)
            {
                // Stops drawing full markers at the limit; done records where the dots take over.
                if (_ghostShown >= GhostLimit) break;
                done++;
                try
                {
                    IList<Entity> bubbles = GhostsAt != null ? GhostsAt(p) : null;
                    if (bubbles != null)
                    {
                        // Each bubble is its own transient and its own record in _ghost,
                        // so each is erased on its own.
                        foreach (Entity bub in bubbles)
                        {
                            tm.AddTransient(bub, TransientDrawingMode.DirectShortTerm, 128, ints);
                            _ghost.Add(bub);
                        }
                        _ghostShown++;
                        continue;
                    }
                    foreach (Entity e in BlockPlacer.GhostEntities(p, _ghostR, _ghostBtr, _ghostScale, _ghostLayer, 0))
                    {
                        tm.AddTransient(e, TransientDrawingMode.DirectShortTerm, 128, ints);
                        _ghost.Add(e);
                    }
                    _ghostShown++;
                }
                catch { }
            }
            // Remaining points beyond the marker limit are drawn as dots, starting right after the
            // last marker.
            if (Points.Count > done) _dots.Draw(Points.GetRange(done, Points.Count - done), 0, _spacing);
            DrawHud(tm, ints);
            // Only a forced redraw updates the screen; cursor moves skip the update to keep
            // tracking cheap.
            if (forceRedraw) { try { Application.UpdateScreen(); } catch { } }
        }
        // Draws a short readout of this run beside the cursor, aligned with the current UCS.
        void DrawHud(TransientManager tm, IntegerCollection ints)
        {
            // Without an editor or a known cursor there is no place to anchor the text.
            if (_ed == null || !_hasCursor) return;
            try
            {
                // Scale the text to the view; the last known view height is kept when it can't be read.
                double h = 0;
                try
                {
                    using (ViewTableRecord v = _ed.GetCurrentView())
                        if (v != null && v.Height > 0) _viewH = v.Height;
                }
                catch { }
                if (_viewH > 0) h = _viewH * 0.016;
                // Falls back to a size from the ghost radius when no view height is known; with
                // neither, no text is drawn.
                if (h <= 0) h = _ghostR * 0.6; if (h <= 0) return;
                Matrix3d m = _ed.CurrentUserCoordinateSystem;
                CoordinateSystem3d c = m.CoordinateSystem3d;
                Vector3d x = c.Xaxis, y = c.Yaxis, z = c.Zaxis;
                // A degenerate UCS falls back to the world axes so the text can still be placed.
                if (x.Length < 1e-9) { x = Vector3d.XAxis; y = Vector3d.YAxis; z = Vector3d.ZAxis; }
                double rot = Math.Atan2(x.Y, x.X);
                string line = Points.Count + " " + _noun + "  |  " + M(_actual);
                string scale = "run " + M(_span) + "  |  target " + M(_spacing) + "  |  " + (_even ? "even" : "exact");
                if (!_even && _remainder > _spacing * 0.01) scale += "  |  " + M(_remainder) + " over";
                string close = _warn;
                string hidden = GhostDots.Say(_ghostShown, _dots.Shown, Points.Count).Replace(" · ", " | ");
                if (hidden.Length > 0) close = hidden + (close != null ? " | " + close : "");
                // Colour 30 marks something to heed, and 4 is the ordinary readout colour.
                int colour = close != null ? 30 : 4;
                // Below and to the right of the cursor. These are transients (they drag with the
                // cursor), never committed geometry.
                Point3d at = _cursor + x * (h * 0.8) - y * (h * 1.4);
                AddText(tm, ints, line, at, h, rot, z, colour);
                AddText(tm, ints, scale, at - y * (h * 1.35), h * 0.7, rot, z, colour);
                if (close != null) AddText(tm, ints, close, at - y * (h * 2.4), h * 0.7, rot, z, 30);
            }
            catch { /* text is a nicety; never block the pick session */ }
        }
        void AddText(TransientManager tm, IntegerCollection ints, string s, Point3d pos, double h,
                     double rot, Vector3d normal, int colour)
        {
            try
            {
                DBText t = new DBText();
                try { t.Normal = normal; } catch { }
                t.TextString = s; t.Position = pos; t.Height = h; t.Rotation = rot;
                t.ColorIndex = colour;
                tm.AddTransient(t, TransientDrawingMode.DirectShortTerm, 128, ints);
                _ghost.Add(t);
            }
            catch { }
        }
        void ClearGhostGraphics()
        {
            TransientManager tm = TransientManager.CurrentTransientManager;
            IntegerCollection ints = new IntegerCollection();
            // Every transient recorded this pass is erased before a redraw, so ghosts never pile
            // up between cursor moves.
            foreach (DBObject o in _ghost)
                TransientGraveyard.EraseAndBury(tm, o, ints);
            _ghost.Clear();
            _dots.Clear();
        }
        Point3d _cursor;   // cursor track is separate from placed points
        bool _hasCursor;
        /// <summary>
        /// An unchanged cursor position returns early and skips a full recompute and redraw.
        /// </summary>
        public void UpdateCursor(Point3d p) { if (_hasCursor && p.IsEqualTo(_cursor)) return; _cursor = p; _hasCursor = true; Recompute(); Refresh(false); PushReadout(); }
    }
}
