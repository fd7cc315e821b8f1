using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    // The attentive view's rule layer. The screen-measured, screen-sized drawing MATERIAL of a
    // patch: the grain (a joint every N tiles) when a tile is small, every piece when a tile is big enough to
    // see, the outline→tint→numbers step when the load is past what can be drawn — and the segments
    // themselves, drawn in SCREEN space as 1 px hairlines. What YOU draw over the patch (a pick's rails, a
    // waste overlay, the outline) is the canvas's. Nothing WPF here — a GhostView the canvas hands in, a
    // GhostPlan it reads back (the tested seam). A LayGhostGate (below) makes the single last write true, so a
    // slider can't restart stale material after a patch's run ends.

    // Restart-last-write-wins for the attentive view's drawing: a generation counter + a gate. The
    // view calls End() when a patch's run ends (so a slider-drag can't draw anything after the run for it),
    // and Reset() to begin a fresh generation. A Redraw is DISCARDED when the run it is for has ended or it is
    // no longer the newest request — kept off LayCanvas (it can't run as a unit test). Shared.
      public sealed class LayGhostGate
    {
        /// <summary>
        /// Once Dead is set it is never cleared; Reset only bumps the generation. A gate that has
        /// ended refuses all drawing for good.
        /// </summary>
        public bool Dead { get; private set; }
        public int Generation { get; private set; }

        // The run has ended: no drawing after it, and older requests are no longer current.
        public void End() { Dead = true; Generation++; }

        // A fresh generation: requests made before it are no longer current.
        public void Reset() { Generation++; }

        // Every drawing entry checks the view AND the canvas it is for, so a slider drag queued
        // on a REPLACED canvas can't draw its patch onto the new one.
        public bool MayDraw(object runCanvas, object me) => !Dead && me != null && runCanvas == me;
        /// <summary>
        /// A request captures Generation when it is made. Any later End or Reset makes it stale.
        /// </summary>
        public bool Current(int gen) => !Dead && gen == Generation;
    }

    public sealed class GhostView
    {
        /// <summary>
        /// The corners are taken as a convex loop, and ClipConvex depends on that.
        /// </summary>
        public LayPt[] Corners; // 4 job-plane corners of the view (a twisted rectangle)
        public double PxPerUnit; // screen pixels per job-plane unit — the material's measuring stick

        // A plain view; the canvas uses Screen for its zoom/pan/twist.
        public static GhostView Rect(double x0, double y0, double x1, double y1, double pxPerUnit)
            => new GhostView { Corners = new[] { new LayPt(x0, y0), new LayPt(x1, y0), new LayPt(x1, y1), new LayPt(x0, y1) }, PxPerUnit = pxPerUnit };

        // A view that fills the pane (wPx x hPx px) centred on a job-plane point, with the canvas's twist about
        // that centre, at PxPerUnit — what the canvas shows in its pane.
        public static GhostView Screen(LayPt centre, double wPx, double hPx, double pxPerUnit, double twistDeg = 0)
        {
            // Half extents in job units: a 800 px wide pane at 2 px per unit gives halfX = 200.
            double halfX = wPx / pxPerUnit / 2, halfY = hPx / pxPerUnit / 2;
            double a = twistDeg * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
            LayPt unrot(double x, double y) => new LayPt(centre.X + x * c - y * s, centre.Y + x * s + y * c);
            return new GhostView
            {
                Corners = new[] { unrot(-halfX, -halfY), unrot(halfX, -halfY), unrot(halfX, halfY), unrot(-halfX, halfY) },
                PxPerUnit = pxPerUnit
            };
        }

        // The screen area of the view in pixels², read off the view by the shoelace (which works under any
        // twist).
        public double AreaPx => Math.Abs(LayMath.Area(Corners)) * PxPerUnit * PxPerUnit;
    }

    public sealed class GhostPlan
    {
        public GhostLevel Level;
        public double TilePx;
        public List<LayPt[]> Segments = new List<LayPt[]>();
        public int GrainEvery; // 0 when level is not Grain; else a joint every N tiles
        public double Pieces; // the estimated count (large = past the count cap)
        public bool PastCountCap; // the estimate is past the count cap — the always-on count can't afford itself
        public bool Tint = true;
        public bool Numbers; // true when Outline
        public bool Capped; // true if the segment cap was hit (step down)
        public string Why; // the words it can say back
    }

    // The attentive view's rule, one place: Plan turns a slab's spec + its job-plane outline + the
    // view + a screen stick into WHAT TO DRAW (outline / grain / every piece, clipped to the outline, capped with
    // a step down to the coarser readable); the canvas reads the GhostPlan back and draws it IN SCREEN SPACE as
    // 1 px hairlines. No WPF here. Pure.
    public static class LayGhostRule
    {
        public const double EveryJointPx = 6.0; // a tile at or above this, lines running whole — every joint
        public const double EveryJointBrokenPx = 15.0; // a tile at or above this, broken-lay: every joint
        public const double GrainFromPx = 1.5; // below this a tile is too small even for the grain
        public const double GrainPx = 12.0; // the grain: a drawn joint at least this far, screen-measured
        public const int MaxSegments = 5000; // the cap — past it the level steps down
        public const int LookCap = 400; // the numbers are only drawn under this many pieces (honest absence)
        public const double StripMinPx = 3.0; // a built part's strip this narrow or narrower is drawn this wide

        // The screen size of a tile: the smaller side plus the gap, px per job unit.
        public static double TilePx(LaySpec s, double mmPerUnit, double pxPerUnit)
        {
            if (s == null || mmPerUnit <= 0) return 0;
            // Sizes in millimetres are turned into job units, then into pixels. For example, a 100
            // mm side plus a 10 mm gap at 10 mm per unit and 4 px per unit gives 44 px.
            return (System.Math.Min(s.L, s.W) + s.EffGap) / mmPerUnit * pxPerUnit;
        }
        // True when every line RUNS WHOLE: no bond, no gap, nothing drawn. Broken-lay breaks its lines, so EVERY
        // joint matters and the threshold is higher. The canvas asks this once to choose EveryJointFrom.
        public static bool LinesRunWhole(LaySpec s) => s != null
            && s.Bond == LayBond.Stack && s.EffGap <= 0 && string.IsNullOrEmpty(s.Drawn);
        /// <summary>
        /// Without whole running lines, the threshold for drawing every joint rises from 6 px to 15
        /// px.
        /// </summary>
        public static double EveryJointFrom(LaySpec s) => LinesRunWhole(s) ? EveryJointPx : EveryJointBrokenPx;

        // The grain interval: smallest N with N tiles at least GrainPx drawn, at least 1.
        public static int GrainEvery(double tilePx)
            => tilePx <= 0 ? 0 : System.Math.Max(1, (int)System.Math.Ceiling(GrainPx / tilePx));

        public static GhostLevel LevelFor(LaySpec s, double tilePx, double piecesInView)
        {
            // A tile below 1.5 px, or more than 5e6 pieces in view, always falls back to the
            // outline, whatever the bond.
            if (tilePx < GrainFromPx || piecesInView > 5e6) return GhostLevel.Outline;
            return tilePx >= EveryJointFrom(s) ? GhostLevel.Tiles : GhostLevel.Grain;
        }

        // The part's drawn strip width in pixels — its true width, floored at StripMinPx. drawnWider = the
        // true strip was under the floor ("shown wider than framed"). The same rule for the part's plan strip
        // (the canvas) and its section view.
        public static double StripPx(double trueWidthUnits, double pxPerUnit, out bool drawnWider)
        {
            double px = trueWidthUnits * pxPerUnit;
            // drawnWider is set before the floor is applied, so it reports the true width being
            // under 3 px.
            drawnWider = px < StripMinPx;
            return System.Math.Max(StripMinPx, px);
        }

        // The piece estimate the count words are measured against, from the outline's area.
        public static double PiecesAbout(LaySpec s, IList<IList<LayPt>> loops, double mmPerUnit)
        {
            if (s == null || loops == null) return 0;
            // AreaUnits is assumed to be in job units squared, so the result is scaled by
            // mmPerUnit squared to get mm² for the estimate.
            double areaMm2 = AreaUnits(loops) * mmPerUnit * mmPerUnit;
            return LayCount.EstimatePieces(s, areaMm2);
        }

        // Plan the drawing. loops = the slab/area outline (plan sections); place = the drawing's placement;
        // mmPerUnit = the frame's mm-per-unit; view carries the corners and PxPerUnit (the screen stick).
        public static GhostPlan Plan(LaySpec s, IList<IList<LayPt>> loops, LayPlace place, double mmPerUnit, GhostView view)
        {
            var g = new GhostPlan();
            if (s == null || loops == null || loops.Count == 0 || view == null || view.Corners == null || view.Corners.Length < 3 || mmPerUnit <= 0)
            {
                g.Why = "nothing to draw";
                return g;
            }
            g.TilePx = TilePx(s, mmPerUnit, view.PxPerUnit);
            g.Pieces = PiecesAbout(s, loops, mmPerUnit);
            // "Past the count cap" only changes the words; the level is decided by the pieces in view below.
            g.PastCountCap = g.Pieces > 5e6;
            double pieceMm2 = (s.L + s.EffGap) * (s.W + s.EffGap);
            double pieceUnit2 = pieceMm2 / (mmPerUnit * mmPerUnit);
            double nGuess = 0;
            if (pieceUnit2 > 0)
            {
                double areaUnits = AreaUnits(loops);
                double viewArea = System.Math.Abs(LayMath.Area(view.Corners));
                // The outline area and the view area are capped at the smaller of the two, which
                // gives a cheap upper bound on how many pieces overlap. For example, an outline of
                // 100 units² seen through a view of 25 units² counts 25.
                double overArea = System.Math.Min(areaUnits, viewArea);
                nGuess = overArea / pieceUnit2;
            }
            g.Level = LevelFor(s, g.TilePx, nGuess);

            bool atTiles = g.Level == GhostLevel.Tiles;
            if (atTiles)
            {
                bool ok = TilesInto(g, s, loops, place, mmPerUnit, view);
                // When every joint would overrun MaxSegments, the plan drops to the grain and
                // discards the partial tiles, so no half-drawn layer is shown.
                if (!ok) { g.Capped = true; g.Level = GhostLevel.Grain; g.Segments.Clear(); }
            }
            // This check comes after the tiles fallback, so a capped Tiles plan is drawn as grain
            // in the same call.
            if (g.Level == GhostLevel.Grain) GrainInto(g, s, loops, place, mmPerUnit, view);
            if (g.Level == GhostLevel.Outline) { OutlineInto(g, loops, view); g.Numbers = true; }

            g.Why = Words(g, s);
            return g;
        }

        static string Words(GhostPlan g, LaySpec s)
        {
            string tile = g.TilePx.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " px a tile";
            switch (g.Level)
            {
                case GhostLevel.Grain:
                    return (g.Capped ? "past " + MaxSegments + " segments: " : "")
                        + "the grain, a joint every " + g.GrainEvery + " tiles: " + tile;
                case GhostLevel.Tiles:
                    return "every joint: " + tile + " ≥ " + EveryJointFrom(s) + " · " + g.Segments.Count + " segments";
                default:
                    return "outline + tint + numbers: " + tile + (g.PastCountCap
                        ? " · ≈ " + System.Math.Round(g.Pieces).ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " pieces, past the count cap"
                        : "");
            }
        }

        // Every joint of the pattern over the part of the outline's bounding box that is in view (capped);
        // clip each to the view and the outline, keep the inside bits. Returns false if the cap is hit.
        static bool TilesInto(GhostPlan g, LaySpec s, IList<IList<LayPt>> loops, LayPlace place, double mmPerUnit, GhostView view)
        {
            Bounds(loops, out double bx0, out double by0, out double bx1, out double by1);
            LayMath.Bounds(view.Corners, out double vx0, out double vy0, out double vx1, out double vy1);
            double x0 = System.Math.Max(bx0, vx0), y0 = System.Math.Max(by0, vy0);
            double x1 = System.Math.Min(bx1, vx1), y1 = System.Math.Min(by1, vy1);
            // An empty overlap between the outline's box and the view draws nothing, but it is not
            // a cap.
            if (x1 <= x0 || y1 <= y0) return true;
            var fams = LayPattern.Families(s);
            List<LayPt[]> segs = LayRender.Segments(fams, x0, y0, x1, y1, place, 1.0 / mmPerUnit, MaxSegments, out bool over);
            if (over) return false;
            foreach (var seg in segs)
            {
                if (ClipConvex(seg[0], seg[1], view.Corners, out LayPt p, out LayPt q))
                    LayMath.ClipSegment(p, q, loops, g.Segments);
                // The count is checked after each clip, because one source segment can split into
                // several inside pieces.
                if (g.Segments.Count > MaxSegments) return false;
            }
            return true;
        }

        // Every coarse joint (every N tiles) spanning the view; clip to the outline.
        static void GrainInto(GhostPlan g, LaySpec s, IList<IList<LayPt>> loops, LayPlace place, double mmPerUnit, GhostView view)
        {
            g.GrainEvery = GrainEvery(g.TilePx);
            int every = g.GrainEvery;
            // The spacing is a pitch in job units, despite the Mm names. For example, a 200 mm
            // tile plus a 10 mm gap at 10 mm per unit, every 3 tiles, gives 63 units.
            double wMm = (s.L + s.EffGap) / mmPerUnit * every; // across
            double hMm = (s.W + s.EffGap) / mmPerUnit * every; // along
            if (wMm <= 0 || hMm <= 0) return;
            Bounds(loops, out double bx0, out double by0, out double bx1, out double by1);
            var outlineBox = new[] { new LayPt(bx0, by0), new LayPt(bx1, by0), new LayPt(bx1, by1), new LayPt(bx0, by1) };
            // The view is clipped to the outline's box first, so the rungs cover only where both
            // are, which keeps the loops bounded.
            List<LayPt> box = LayMath.ClipConvex(view.Corners, outlineBox);
            if (box.Count < 3) return;
            // Integer-rung index loops in local coords: each rung from the first at or after the box's low
            // side while it is still at or before its high side.
            var local = box.Select(place.ToLocal).ToList();
            double lx0m = local.Min(q => q.X), lx1X = local.Max(q => q.X);
            double lyM = local.Min(q => q.Y), ly1Y = local.Max(q => q.Y);
            // A long index avoids overflow when the extent divided by the spacing is large.
            // Ceiling starts the rungs on the first multiple at or after the low side.
            for (long iv = (long)System.Math.Ceiling(lx0m / wMm); iv * wMm <= lx1X; iv++)
            {
                AddClipped(g, place.ToWorld(new LayPt(iv * wMm, lyM)), place.ToWorld(new LayPt(iv * wMm, ly1Y)), loops, view);
                if (g.Segments.Count > MaxSegments) { g.Capped = true; return; }
            }
            for (long ih = (long)System.Math.Ceiling(lyM / hMm); ih * hMm <= ly1Y; ih++)
            {
                AddClipped(g, place.ToWorld(new LayPt(lx0m, ih * hMm)), place.ToWorld(new LayPt(lx1X, ih * hMm)), loops, view);
                if (g.Segments.Count > MaxSegments) { g.Capped = true; return; }
            }
        }

        static void OutlineInto(GhostPlan g, IList<IList<LayPt>> loops, GhostView view)
        {
            foreach (var loop in loops)
            {
                if (loop == null) continue;
                for (int i = 0; i < loop.Count; i++)
                {
                    if (ClipConvex(loop[i], loop[(i + 1) % loop.Count], view.Corners, out LayPt p, out LayPt q))
                        g.Segments.Add(new[] { p, q });
                    // The outline stops at MaxSegments with >=, while the other levels stop only
                    // past it with >.
                    if (g.Segments.Count >= MaxSegments) { g.Capped = true; return; }
                }
            }
        }

        static void AddClipped(GhostPlan g, LayPt p, LayPt q, IList<IList<LayPt>> loops, GhostView view)
        {
            if (ClipConvex(p, q, view.Corners, out LayPt a, out LayPt b))
                LayMath.ClipSegment(a, b, loops, g.Segments);
        }

        // Exact clip of a segment to a convex polygon — a parametric clip against each edge's half-plane.
        public static bool ClipConvex(LayPt p, LayPt q, IList<LayPt> poly, out LayPt a, out LayPt b)
        {
            a = p; b = q; double t0 = 0, t1 = 1;
            LayPt d = q - p;
            // The sign of the area makes the clip independent of winding. Inside is taken as the
            // left side after the sign is applied.
            double sign = LayMath.Area(poly) >= 0 ? 1 : -1; // inside is on the left of each directed edge
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                LayPt A = poly[i]; LayPt E = poly[(i + 1) % n] - A;
                double fin = sign * E.Cross(p - A), fv = sign * E.Cross(d);
                // A segment parallel to an edge is either wholly outside that half-plane, and
                // rejected, or unconstrained by it.
                if (System.Math.Abs(fv) < 1e-15) { if (fin < 0) return false; continue; }
                double tc = -fin / fv;
                // fv > 0 means the segment is entering the half-plane, which raises t0. Otherwise
                // it is leaving, which lowers t1.
                if (fv > 0) { if (tc > t0) t0 = tc; }
                else { if (tc < t1) t1 = tc; }
                if (t0 > t1) return false;
            }
            // Clips shorter than 1e-12 of the segment's parameter are dropped, so touching at a
            // single point draws nothing.
            if (t1 - t0 < 1e-12) return false;
            a = p + d * t0; b = p + d * t1; return true;
        }

        /// <summary>
        /// A negative area from reversed winding is floored to 0, so estimates never go negative.
        /// </summary>
        static double AreaUnits(IList<IList<LayPt>> loops) => System.Math.Max(0, LayCount.AreaMm2(loops));
        static void Bounds(IList<IList<LayPt>> loops, out double x0, out double y0, out double x1, out double y1)
        {
            var all = new List<LayPt>();
            foreach (var loop in loops) if (loop != null) all.AddRange(loop);
            LayMath.Bounds(all, out x0, out y0, out x1, out y1);
        }
    }
}
