/*
 * Keeps the canvas's drawing state and sends every finished picture to an ILayInk. Redraw plans a
 * ghost picture for the scene and view, PlanLens lays the lens picture over it into _base, and
 * Push adds the selection marks through WithHit and shows the result. MoveCursor only replans the
 * lens, and Highlight only re-pushes, so both reuse the last ghost. HitIn resolves a point by
 * priority: chips, then the loupe, edges and corners, shapes, and finally area interiors. Clear
 * drops every picture and takes the ink down once.
 */
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Laying
{
    public sealed class LayCanvasCore
    {
        readonly ILayInk _ink;
        LayCanvasScene _scene;      // the last scene SetScene was handed
        LayViewNow _view;           // the pan/zoom the canvas last drew at
        LayPicture _base;           // the ghost with the lens laid over it
        LayPicture _last;           // what was actually handed to the ink -- the base with the hit marks added
        LayClick _hit;              // the selection the _last picture draws the marks of
        LayPicture _ghost;                  // the last laid ghost, without the lens -- both the cursor move and a redraw replan the lens over it
        LayPicture _lens;                   // the last planned lens picture (null off)
        /// <summary>
        /// Point budget handed to LayPicturePlanner.Thin for hit outlines. For a whole field it is
        /// shared among the loops in proportion to their sizes.
        /// </summary>
        public const int HitCap = 200;

        /// <summary>
        /// Summary text that Redraw builds and LastRedraw exposes.
        /// </summary>
        string _last_words = "";
        /// <summary>
        /// Shared with both planners, and it carries the cursor that MoveCursor updates.
        /// </summary>
        public readonly LensState Lens = new LensState();

        public LayCanvasCore(ILayInk ink) { _ink = ink; }

        public LayCanvasScene Scene { get { return _scene; } }
        public LayViewNow View { get { return _view; } }
        public LayPicture Picture { get { return _last; } }
        public bool Shown { get; private set; }     // whether the ink is lit

        public int Clears { get; private set; }     // how many times the ink has been taken down

        public string LastRedraw { get { return _last_words; } }
        public double LastMs { get; private set; }

        /// <summary>
        /// Redraws only if a view has already been drawn, so a scene set before the first Redraw is
        /// just stored.
        /// </summary>
        public void SetScene(LayCanvasScene sc, bool redraw = true)
        {
            _scene = sc;
            if (redraw && _view != null) Redraw(_view);
        }

        /// <summary>
        /// A null view returns the previous picture untouched. A missing scene keeps the new view
        /// but still returns the previous picture. LastMs covers ghost planning, lens planning and
        /// the push.
        /// </summary>
        public LayPicture Redraw(LayViewNow v)
        {
            if (v == null) return _last;
            _view = v;
            if (_scene == null) return _last;
            Stopwatch sw = Stopwatch.StartNew();
            _ghost = LayPicturePlanner.Plan(_scene, v, Lens, false);
            PlanLens();
            Push();
            LastMs = sw.Elapsed.TotalMilliseconds;
            LayPicture b = _last;
            // For example, a grain level with GrainEvery 4 reads "the grain, a joint every 4 tiles
            // · tile 12.5 px · …".
            _last_words = (b.Level == GhostLevel.Tiles ? "every joint"
                         : b.Level == GhostLevel.Grain ? ("the grain, a joint every " + b.GrainEvery + " tiles")
                                                      : "outline + tint + numbers")
                + " · tile " + b.TilePx.ToString("0.##", CultureInfo.InvariantCulture) + " px"
                + " · " + b.Segments + " segments" + (b.Capped ? " (capped)" : "")
                + (b.StripsWidened > 0 ? " · " + b.StripsWidened + " strips widened to 3 px" : "")
                + " · " + LastMs.ToString("0.0", CultureInfo.InvariantCulture) + " ms";
            return b;
        }

        /// <summary>
        /// A lens planner exception is swallowed and the lens is simply off for that draw. A fresh
        /// picture copies the ghost's header fields and overlays the ghost, then the lens, so the
        /// lens lands on top.
        /// </summary>
        void PlanLens()
        {
            if (_ghost == null) return;
            Stopwatch sw = Stopwatch.StartNew();
            try { _lens = (_scene != null && _scene.Loupe) ? LayLensPlanner.Plan(_scene, _view, Lens, _ghost.Level) : null; }
            catch { _lens = null; }
            if (_lens != null && _lens.LoupeRadius > 0) Lens.Timed(sw.Elapsed.TotalMilliseconds);
            LayPicture whole = new LayPicture
            {
                Level = _ghost.Level, TilePx = _ghost.TilePx, GrainEvery = _ghost.GrainEvery,
                Why = _ghost.Why, Capped = _ghost.Capped, StripsWidened = _ghost.StripsWidened
            };
            whole.Over(_ghost);
            whole.Over(_lens);
            _base = whole;
        }

        /// <summary>
        /// When nothing is ready yet or the loupe is off, the cursor is still recorded so the next
        /// Redraw uses it. Moves where both the old and new points are outside what Pick reports
        /// for the current area, or where the point moves less than half a device pixel, do no work
        /// and return false. For example, a 0.01-unit move at 20 PxPerUnit is 0.2 px, so it is
        /// skipped.
        /// </summary>
        public bool MoveCursor(LayPt? at)
        {
            if (_ghost == null || _scene == null || _view == null || !_scene.Loupe) { Lens.Cursor = at; return false; }
            LayPt? was = Lens.Cursor;
            Lens.Cursor = at;
            bool here = OnArea(at), passed = OnArea(was);
            if (!here && !passed) return false;
            if (here && passed && was.HasValue && at.HasValue
                && (at.Value - was.Value).Length * _view.PxPerUnit < 0.5) return false;
            PlanLens();
            Push();
            return true;
        }

        /// <summary>
        /// Gives false for a null point or with no current area or view. Otherwise it gives true
        /// whenever Pick reports any kind other than None.
        /// </summary>
        bool OnArea(LayPt? p)
        {
            LayCanvasArea cur = _scene == null ? null : _scene.CurrentArea;
            if (!p.HasValue || cur == null || _view == null) return false;
            return LayEdgePick.Pick(p.Value, cur.Outline, _view.UnitsPerPx, 8.0).Kind != EdgeHitKind.None;
        }

        /// <summary>
        /// _last is always rebuilt from the unmarked _base plus the current hit. If Show throws,
        /// Shown follows whether the ink still reports Live &gt; 0.
        /// </summary>
        void Push()
        {
            if (_base == null) return;
            _last = WithHit(_base, _hit, _scene, _view);
            try { _ink.Show(_last); Shown = true; }
            catch { Shown = _ink.Live > 0; }
        }

        /// <summary>
        /// The selection is always stored but only re-pushed while something is lit. A hit set
        /// earlier appears on the next Push.
        /// </summary>
        public void Highlight(LayClick hit)
        {
            _hit = hit;
            if (_base != null && Shown) Push();
        }

        /// <summary>
        /// The pictures are dropped even when nothing is shown. Clears counts only shown-to-cleared
        /// transitions, and an ink Clear failure is ignored.
        /// </summary>
        public void Clear()
        {
            _hit = null;
            _base = null; _last = null; _ghost = null; _lens = null;
            if (!Shown) return;
            Shown = false;
            ++Clears;
            try { _ink.Clear(); }
            catch { }
        }

        /// <summary>
        /// Prefers the picture last shown, with its marks, and falls back to the base.
        /// </summary>
        public LayClick Hit(LayPt p) { return HitIn(_scene, _last ?? _base, _view, p); }

        /// <summary>
        /// With no scene or view, or a scale that is not positive, the result is an empty LayClick.
        /// The tolerance is 8 times UnitsPerPx, so 0.025 UnitsPerPx gives 0.2 units.
        /// </summary>
        public static LayClick HitIn(LayCanvasScene sc, LayPicture pic, LayViewNow v, LayPt p)
        {
            LayClick w = new LayClick();
            if (sc == null || v == null || v.PxPerUnit <= 0) return w;
            double upp = v.UnitsPerPx, tol = 8.0 * upp;         // 8 device pixels
            LayCanvasArea a0 = sc.CurrentArea;
            int areaIdx = a0 != null ? a0.RunIndex : -1;

            if (pic != null)
            {
                // Chips come first, and the first chip whose quad contains the point wins. A
                // corner chip also records the outline corner under the point when Pick finds one.
                foreach (LayChipBox c in pic.Chips)
                {
                    if (c.Quad != null && LayMath.Inside(c.Quad, p))
                    {
                        w.ChipKey = c.Key;
                        w.Area = areaIdx;
                        int shp = LayChips.ShapeIndex(c.Key);
                        if (shp >= 0) w.Shape = shp;
                        string inner;
                        if (LayChips.Parse(c.Key, out inner) == LayChipKind.Corner && a0 != null && a0.Outline.Count > 0)
                        {
                            EdgeHit corner = LayEdgePick.Pick(p, a0.Outline, upp, 8.0);
                            if (corner.Kind == EdgeHitKind.Corner) w.Edge = corner;
                        }
                        return w;
                    }
                }
            }
            // The loupe disc is tested before the geometry, so clicks inside it never reach the
            // edges or shapes drawn beneath it.
            if (pic != null && pic.LoupeRadius > 0)
            {
                LayPt lc = p - pic.LoupeCentre;
                if (lc.Length <= pic.LoupeRadius) { w.Loupe = true; w.Area = areaIdx; return w; }
            }
            // Edges and corners are tested with the current area first.
            foreach (LayCanvasArea a in Order(sc))
            {
                EdgeHit eh = LayEdgePick.Pick(p, a.Outline, upp, 8.0);
                if (eh.Kind == EdgeHitKind.Corner || eh.Kind == EdgeHitKind.Edge)
                { w.Edge = eh; w.Area = a.RunIndex; return w; }
            }
            foreach (LayCanvasShape s in sc.Shapes)
            {
                if (s.Loop == null || s.Loop.Count < 2) continue;
                // A loop of three or more points hits when it contains the point. Otherwise the
                // point counts if it lies within tolerance of any side, including the closing
                // side, which is the only test a two-point loop gets.
                bool hit = s.Loop.Count >= 3 && LayMath.Inside(s.Loop, p);
                if (!hit) for (int i = 0; i < s.Loop.Count && !hit; ++i)
                    hit = SegDist(p, s.Loop[i], s.Loop[(i + 1) % s.Loop.Count]) <= tol;
                if (hit) { w.Shape = s.Index; w.Area = areaIdx; return w; }
            }
            // Interiors come last so that edges and shapes lying over an area take priority.
            foreach (LayCanvasArea a in Order(sc))
            {
                EdgeHit eh = LayEdgePick.Pick(p, a.Outline, upp, 8.0);
                if (eh.Kind == EdgeHitKind.Inside)
                { w.Field = true; w.Edge = eh; w.Area = a.RunIndex; return w; }
            }
            // A miss still carries an explicit None edge.
            w.Edge = new EdgeHit { Kind = EdgeHitKind.None };
            return w;
        }

        /// <summary>
        /// Yields the current area first, then the others, skipping it by reference so it is not
        /// visited twice.
        /// </summary>
        static IEnumerable<LayCanvasArea> Order(LayCanvasScene sc)
        {
            LayCanvasArea cur = sc.CurrentArea;
            if (cur != null) yield return cur;
            foreach (LayCanvasArea a in sc.Areas) if (!ReferenceEquals(a, cur)) yield return a;
        }

        /// <summary>
        /// Projects p onto ab with t clamped to [0,1]. A segment with a squared length of 1e-18 or
        /// less measures from a. For example, with a(0,0), b(10,0) and p(12,3), t = 1.2 clamps to
        /// 1, so the distance is √13 ≈ 3.61.
        /// </summary>
        static double SegDist(LayPt p, LayPt a, LayPt b)
        {
            LayPt ab = b - a; double d = ab.Dot(ab);
            double t = d <= 1e-18 ? 0 : Math.Max(0, Math.Min(1, (p - a).Dot(ab) / d));
            return (a + ab * t - p).Length;
        }

        /// <summary>
        /// With nothing to mark, b itself is returned. Otherwise the header fields, strokes, labels
        /// and chips are copied into a new picture so the base stays unmarked. Exactly one branch
        /// adds marks, in this priority: chip, loupe, followed band edge, corner, edge, shape,
        /// field.
        /// </summary>
        public static LayPicture WithHit(LayPicture b, LayClick hit, LayCanvasScene sc, LayViewNow v)
        {
            if (b == null || hit == null || hit.Nothing || sc == null || v == null || v.PxPerUnit <= 0) return b;
            LayPicture w = new LayPicture
            {
                LoupeCentre = b.LoupeCentre, LoupeRadius = b.LoupeRadius, LensAt = b.LensAt,
                LensMag = b.LensMag, LensWhy = b.LensWhy, LensKind = b.LensKind,
                Level = b.Level, TilePx = b.TilePx, GrainEvery = b.GrainEvery,
                Why = b.Why, Capped = b.Capped, StripsWidened = b.StripsWidened
            };
            foreach (LayStroke s in b.Strokes) w.Add(s);
            foreach (LayLabel lb in b.Labels) w.Label(lb);
            w.Chips.AddRange(b.Chips);
            double upp = v.UnitsPerPx;
            // Falls back to the current area when no area has the hit's RunIndex.
            LayCanvasArea area = sc.Areas.FirstOrDefault(a => a.RunIndex == hit.Area) ?? sc.CurrentArea;

            if (hit.ChipKey.Length > 0)
            {
                LayChipBox box = b.Chips.FirstOrDefault(x => x.Key == hit.ChipKey);
                if (box != null) Brackets(w, box.Quad, upp);
            }
            else if (hit.Loupe)
            {
                // Draws a 48-segment ring 2 px outside the loupe.
                if (b.LoupeRadius > 0) w.Poly(LayInk.Hit, LayPicturePlanner.Circle(b.LoupeCentre, b.LoupeRadius + 2.0 * upp, 48), true, false);
            }
            else if (hit.Edge != null && (hit.Edge.Kind == EdgeHitKind.Corner || hit.Edge.Kind == EdgeHitKind.Edge)
                     && area != null && area.FollowEdges != null && sc.Part == LayPart.Band
                     && FollowLit(w, area, hit.Edge.At, 8.0 * upp)) { }
            else if (hit.Edge != null && hit.Edge.Kind == EdgeHitKind.Corner)
            {
                // Reached when the band-follow branch did not apply or FollowLit found nothing in
                // tolerance, since that branch draws its mark inside its own condition.
                Brackets(w, Square(hit.Edge.At, 6.0 * upp), upp);
            }
            else if (hit.Edge != null && hit.Edge.Kind == EdgeHitKind.Edge && area != null
                     && hit.Edge.Loop >= 0 && hit.Edge.Loop < area.Outline.Count)
            {
                IList<LayPt> loop = area.Outline[hit.Edge.Loop];
                if (loop != null && loop.Count > 1)
                {
                    // Edge i runs from point i to point i+1, wrapping to point 0 for the last
                    // edge.
                    LayPt p = loop[hit.Edge.Index], q = loop[(hit.Edge.Index + 1) % loop.Count];
                    // Band takes a half-width, so this gives a 7 px key bar under a 3.5 px fill.
                    w.Poly(LayInk.HitKey, Band(p, q, 3.5 * upp), true, true);
                    w.Poly(LayInk.HitFill, Band(p, q, 1.75 * upp), true, true);
                }
            }
            else if (hit.Shape >= 0)
            {
                LayCanvasShape s = sc.Shapes.FirstOrDefault(x => x.Index == hit.Shape);
                if (s != null) w.Poly(LayInk.Hit, LayPicturePlanner.Thin(s.Loop, HitCap, upp, true), true, false);
            }
            else if (hit.Field && area != null)
            {
                // For example, with 300 points in total, a 30-point loop gets 200·30/300 = 20
                // points. A loop never gets fewer than 8.
                int total = area.Outline.Sum(l => l == null ? 0 : l.Count);
                foreach (IList<LayPt> loop in area.Outline)
                    if (loop != null) w.Poly(LayInk.Hit, LayPicturePlanner.Thin(loop,
                        Math.Max(8, HitCap * loop.Count / Math.Max(1, total)), upp, true), true, false);
            }
            return w;
        }

        /// <summary>
        /// The first follow corner within tolerance gets brackets. Otherwise the polyline with the
        /// nearest segment within tolerance is drawn, and a later equal distance replaces an
        /// earlier one. The pixel size is recovered as tol / 8 because the callers pass 8 px.
        /// </summary>
        static bool FollowLit(LayPicture p, LayCanvasArea area, LayPt at, double tol)
        {
            if (area.FollowCorners != null)
                foreach (LayPt c in area.FollowCorners)
                    if ((c - at).Length <= tol) { Brackets(p, Square(c, 6.0 * (tol / 8.0)), tol / 8.0); return true; }
            LayPt[] best = null; double bd = tol;
            foreach (KeyValuePair<LayPt[], bool> kv in area.FollowEdges)
                for (int i = 0; kv.Key != null && i + 1 < kv.Key.Length; i++)
                { double dd = SegDist(at, kv.Key[i], kv.Key[i + 1]); if (dd <= bd) { bd = dd; best = kv.Key; } }
            if (best == null) return false;
            p.Poly(LayInk.Hit, LayPicturePlanner.Thin(best, HitCap, tol / 8.0, false), false, false);
            return true;
        }

        /// <summary>
        /// The corners go round an axis-aligned square of half-size half.
        /// </summary>
        public static LayPt[] Square(LayPt c, double half)
        {
            return new[] { new LayPt(c.X - half, c.Y - half), new LayPt(c.X + half, c.Y - half),
                           new LayPt(c.X + half, c.Y + half), new LayPt(c.X - half, c.Y + half) };
        }

        /// <summary>
        /// Corner brackets around a quad; each arm reaches a quarter of the shortest side, between 4 and 8 px.
        /// </summary>
        public static void Brackets(LayPicture p, IList<LayPt> quad, double upp)
        {
            if (p == null || quad == null || quad.Count < 3 || !(upp > 0)) return;
            int n = quad.Count;
            double mx = 0, my = 0;
            foreach (LayPt q in quad) { mx += q.X; my += q.Y; }
            mx /= n; my /= n;
            LayPt centre = new LayPt(mx, my);
            LayPt[] mid = new LayPt[n];                         // each corner pushed a little out from the centre
            // A diagonal push of 4√2 px moves a square's corner 4 px along each axis.
            double push = 4.0 * upp * Math.Sqrt(2);
            for (int i = 0; i < n; ++i)
            {
                LayPt d = quad[i] - centre;
                double L = d.Length;
                mid[i] = L < 1e-12 ? quad[i] : quad[i] + d * (push / L);
            }
            double shortest = double.MaxValue;
            for (int i = 0; i < n; ++i) shortest = Math.Min(shortest, (mid[(i + 1) % n] - mid[i]).Length);
            // The arm length is measured between the pushed corners. For example, a 20 px side
            // gives 5 px, 100 px is capped at 8 px, and 8 px is raised to 4 px.
            double reach = Math.Max(4.0 * upp, Math.Min(8.0 * upp, shortest / 4.0));
            List<LayPt[]> bands = new List<LayPt[]>();
            for (int i = 0; i < n; ++i)
            {
                LayPt s = mid[i];
                LayPt prev = mid[(i + n - 1) % n], next = mid[(i + 1) % n];
                LayPt a = prev - s, b = next - s;
                if (a.Length > 1e-12) bands.Add(new[] { s + a * (reach / a.Length), s });
                if (b.Length > 1e-12) bands.Add(new[] { s, s + b * (reach / b.Length) });
            }
            // All keys are drawn before any fill, so every fill lies over every key stroke.
            foreach (LayPt[] bd in bands) p.Poly(LayInk.HitKey, Band(bd[0], bd[1], 2.0 * upp), true, true);
            foreach (LayPt[] bd in bands) p.Poly(LayInk.HitFill, Band(bd[0], bd[1], 1.0 * upp), true, true);
        }

        /// <summary>
        /// Builds a rectangle of half-width h around the segment, using ab turned 90° as the
        /// offset. For example, a(0,0), b(10,0) and h 1 give (0,1), (10,1), (10,-1), (0,-1). A
        /// zero-length segment returns its two points.
        /// </summary>
        public static LayPt[] Band(LayPt a, LayPt b, double h)
        {
            LayPt ab = b - a;
            double L = ab.Length;
            if (L < 1e-12) return new[] { a, b };
            LayPt n = new LayPt(-ab.Y / L * h, ab.X / L * h);
            return new[] { a + n, b + n, b - n, a - n };
        }
    }
}
