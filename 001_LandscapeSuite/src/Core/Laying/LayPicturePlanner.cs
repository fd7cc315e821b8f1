using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>
    /// Turns the scene into a picture, in FRAME units, and leaves the
    /// drawing to whoever has the pen. What is kept, what is cut and
    /// where it goes out of view are decisions, so they live here, not
    /// under a brush.
    /// </summary>
    public static class LayPicturePlanner
    {
        /// <summary>The whole sketch, never more than this.</summary>
        public const int Cap = 5000;
        public const int Reserve = 240;
        /// <summary>What the outlines may spend between them.</summary>
        public const int OutlineCap = 1500;
        /// <summary>What the chips may spend between them.</summary>
        public const int ChipCap = 600;
        /// <summary>What the band's marks may spend between them.</summary>
        public const int MarkCap = 40;
        /// <summary>What the band's going ground, pieces and inner
        /// lines may spend between them.</summary>
        public const int BandCap = 1200;
        /// <summary>What the imported shapes' outlines may spend.</summary>
        public const int ShapeCap = 600;
        /// <summary>What the magnifier may spend.</summary>
        public const int LoupeCap = 700;
        /// <summary>What the colour wash may spend.</summary>
        public const int TintCap = 800;
        /// <summary>What the cut and sliver strips may spend.</summary>
        public const int StripCap = 1200;
        /// <summary>What the imported shapes' courses may spend.</summary>
        public const int ShapeFillCap = 1800;
        public const double LoupeGapLinesPx = 2;
        /// <summary>The chip's hit box height, pixels.</summary>
        public const double ChipHeightPx = 18;
        /// <summary>The chip letter's advance at the 10 px text height.</summary>
        public const double ChipLetterPx = 6.1;
        public const double ChipPadPx = 14;
        /// <summary>The bare corner chip's dot.</summary>
        public const double CornerRingPx = 5;
        /// <summary>A band's mark.</summary>
        public const double MarkPx = 8;
        /// <summary>The chip and area text heights.</summary>
        public const double TextPx = 10.0;
        public const double NumbersPx = 13.0;
        public const int FieldFloor = 800;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        [ThreadStatic]
        private static bool _quietField;

        /// <summary>The magnifier lens's radius, frame units.</summary>
        public static double LoupeRadiusPx { get { return LayLens.RadiusPx; } }

        /// <summary>The picture of a scene seen through a view: frame
        /// units. A missing view is nothing to draw.</summary>
        public static LayPicture Plan(LayCanvasScene sc, LayViewNow v)
        {
            return Plan(sc, v, null, true);
        }

        /// <summary>
        /// The picture, with the lens state pinned; the lens is painted
        /// only when asked for.
        /// </summary>
        public static LayPicture Plan(LayCanvasScene sc, LayViewNow v,
            LensState lens, bool withLens)
        {
            var p = new LayPicture();
            if (sc == null || v == null || v.Corners == null
                || v.PxPerUnit <= 0)
            {
                p.Why = "nothing to draw";
                return p;
            }
            var u = v.UnitsPerPx;
            var field = sc.Part == LayPart.Field;
            var band = sc.Part == LayPart.Band;
            // Thread-static, so two planners on different threads don't dim each other's field;
            // Field and Followed read it in place of a part argument.
            _quietField = !field;

            // Every area outline, thinned in proportion once together
            // they pass their share of the cap.
            var cur = sc.CurrentArea;
            var edgeSum = sc.Areas.Sum(a => a.Outline.Sum(l => l == null ? 0 : l.Count));
            // The thinning ratio is taken over every outline together, so each loop keeps the same
            // share: 3000 points in all gives 0.5, and a 400-point loop is thinned to about 200.
            var scale = edgeSum > OutlineCap ? 1500.0 / edgeSum : 1.0;
            foreach (var a in sc.Areas)
            foreach (var l in a.Outline)
            {
                if (l == null) continue;
                p.Poly(a == cur ? LayInk.OutlineLit : LayInk.OutlineDim,
                    Thin(l, Math.Max(8, (int)(l.Count * scale)), u), true);
            }

            // The chips in their quads, so a point in a quad is the press.
            Chips(p, sc, v);

            // The band's marks: a ring each, a tick through a dug one and
            // a cross through one still open.
            if (sc.Band != null && sc.Part == LayPart.Band)
            {
                var gotten = 0;
                foreach (var m in sc.Band.Marks)
                {
                    // Each mark may spend sixteen: a twelve-point ring and its tick or its
                    // two-line cross.
                    if (++gotten > MarkCap || !Fits(p, 16)) { p.Capped = true; break; }
                    var ring = Circle(m.Key, 8 * u, 12);
                    p.Poly(m.Value ? LayInk.SliverCross : LayInk.ShapeLit, ring, true, m.Value);
                    if (m.Value)
                    {
                        // Offsets are in pixels from the mark's centre, so the tick stays the same
                        // size at any zoom.
                        p.Poly(LayInk.ChipText, new[]{ v.Offset(m.Key, -3.5, 0),
                            v.Offset(m.Key, -1, -2.6), v.Offset(m.Key, 3.5, 2.4) }, false);
                    }
                    else
                    {
                        p.Line(LayInk.ChipText, v.Offset(m.Key, -3.5, 0), v.Offset(m.Key, 3.5, 0));
                        p.Line(LayInk.ChipText, v.Offset(m.Key, 0, -3.5), v.Offset(m.Key, 0, 3.5));
                    }
                }
            }
            if (sc.Band != null)
            {
                // The going ground, the band's pieces by kind (cut,
                // sliver or plain) and its inner lines, all under the
                // band's cap.
                LayInk sliv(int kind) { return kind == 2 ? LayInk.Sliver : kind == 1 ? LayInk.Cut : LayInk.Band; }
                var got = 0;
                foreach (var g in sc.Band.Going)
                {
                    if (g == null || g.Length < 3 || !Touches(g, v.Corners)) continue;
                    // Two is added for the cross lines drawn over each ground.
                    if (got + g.Length + 2 > BandCap || !Fits(p, g.Length + 2))
                    { p.Capped = true; break; }
                    p.Poly(LayInk.BandGoing, g, true);
                    // A line from the first corner to the opposite one, and for a four-cornered
                    // ground the other diagonal, crosses the going ground out.
                    p.Line(LayInk.BandGoing, g[0], g[g.Length / 2]);
                    if (g.Length == 4) p.Line(LayInk.BandGoing, g[1], g[3]);
                    got += g.Length + 2;
                }
                for (var i = 0; i < sc.Band.Pieces.Count; i++)
                {
                    var pc = sc.Band.Pieces[i];
                    if (pc == null || pc.Length < 3 || !Touches(pc, v.Corners)) continue;
                    var kind = i < sc.Band.Kinds.Count ? sc.Band.Kinds[i] : 0;
                    double x0, y0, x1, y1;
                    LayMath.Bounds(pc, out x0, out y0, out x1, out y1);
                    // A piece too thin for it keeps its ground and its
                    // cross rather than paying for a rim that could not
                    // be seen.
                    var rimmed = band && Math.Min(x1 - x0, y1 - y0) * v.PxPerUnit >= 6;
                    // A rimmed piece pays for its ground and its rim, and a sliver's cross adds
                    // two lines.
                    var cost = pc.Length * (rimmed ? 2 : 1)
                        + (kind == 2 && band ? 2 : 0);
                    if (got + cost > BandCap || !Fits(p, cost)) { p.Capped = true; break; }
                    p.Poly(band ? sliv(kind) : LayInk.BandDim, pc, true, true);
                    if (rimmed) p.Poly(LayInk.BandEdge, pc, true);
                    if (kind == 2 && band)
                    {
                        p.Line(LayInk.SliverCross, pc[0], pc[pc.Length / 2]);
                        if (pc.Length == 4) p.Line(LayInk.SliverCross, pc[1], pc[3]);
                    }
                    got += cost;
                }
                foreach (var voice in sc.Band.Inner)
                {
                    // An inner line that does not fit is skipped, not ended on, so smaller ones
                    // after it may still be drawn.
                    if (voice == null || got + voice.Count > BandCap || !Fits(p, voice.Count)) continue;
                    p.Poly(band ? LayInk.BandInner : LayInk.BandDim, voice, true);
                    got += voice.Count;
                }
            }

            // The imported shapes: every shape's loop, then its pieces,
            // rings, ring courses and its own courses across its interior.
            {
                var got = 0;
            foreach (var s in sc.Shapes)
            {
                if (s.Loop != null && s.Loop.Count >= 2)
                {
                    if (got + s.Loop.Count > ShapeCap || !Fits(p, s.Loop.Count))
                    { p.Capped = true; break; }
                    p.Poly(s.Going ? LayInk.TintLit
                        : s.Index == sc.ShapePicked ? LayInk.ShapeLit
                        : LayInk.Shape, s.Loop, true);
                    got += s.Loop.Count;
                }
            }
            var filling = sc.Part == LayPart.Shape;
            var gotFill = 0;
            // While a shape is being worked on its courses have no cap of their own and are held
            // only by the shared 3960 ceiling.
            var fillCap = filling ? int.MaxValue : ShapeFillCap;
            foreach (var s in sc.Shapes)
            {
                if (s.Going || s.Loop == null || s.Loop.Count < 3) continue;
                // The shape's own stones, when they are big enough to see.
                if (s.Pieces.Count > 0 && StonePx(s.Pieces, v.PxPerUnit) >= 1.5)
                {
                    foreach (var pc in s.Pieces)
                    {
                        if (pc == null || pc.Count < 3 || !Touches(pc, v.Corners)) continue;
                        if (gotFill + pc.Count > fillCap || !Fits(p, pc.Count))
                        { p.Capped = true; break; }
                        p.Poly(filling ? LayInk.Joint : LayInk.JointDim, pc, true);
                        gotFill += pc.Count;
                    }
                }
                foreach (var ring in s.Rings)
                {
                    foreach (var line in ring.Lines)
                    {
                        if (line == null || line.Count < 3) continue;
                        if (gotFill + line.Count > fillCap || !Fits(p, line.Count))
                        { p.Capped = true; break; }
                        p.Poly(filling ? LayInk.Joint : LayInk.JointDim, line, true);
                        gotFill += line.Count;
                    }
                    var spend = Math.Min(
                        fillCap == int.MaxValue ? int.MaxValue : fillCap - gotFill,
                        3960 - p.Segments);
                    if (spend <= 0)
                    { if (ring.Joints.Count > 0) p.Capped = true; continue; }
                    gotFill += Courses(p, ring.Joints, ring.Spec, s.MmPerUnit, v, spend,
                        filling);
                }
                // The shape's own courses across its interior, off its
                // fill loops or, with none, its loop.
                if (s.Spec == null) continue;
                var shapeLoops = s.FillLoops != null && s.FillLoops.Count > 0
                    ? s.FillLoops : new List<IList<LayPt>> { s.Loop };
                // Sixteen lines is the least worth asking the ghost rule for; with less room the
                // shape's courses are dropped and marked capped.
                if (fillCap - gotFill <= 16 || !Fits(p, 16))
                {
                    p.Capped = true;
                    continue;
                }
                var plan = LayGhostRule.Plan(s.Spec, shapeLoops, s.Place,
                    s.MmPerUnit, v.Ghost());
                if (plan == null || plan.Level == GhostLevel.Outline) continue;
                foreach (var e in plan.Segments)
                {
                    if (gotFill >= fillCap || !Fits(p, 1)) { p.Capped = true; break; }
                    p.Line(filling ? LayInk.Joint : LayInk.JointDim, e[0], e[1]);
                    gotFill++;
                }
            }
            }

            // The current area's start edge, while its field is laid
            // plainly.
            var dng = cur != null && cur.Spec != null && cur.TrueSize;
            // The start edge is drawn only when its index is a real vertex of the outer field
            // loop; the modulo takes the last vertex back to the first.
            if (dng && cur.StartEdge >= 0 && cur.Field.Count > 0
                && cur.Field[0] != null && cur.Field[0].Count > cur.StartEdge
                && sc.Part == LayPart.Field && cur.Followed == null)
            {
                var field0 = cur.Field[0];
                p.Line(LayInk.StartEdge, field0[cur.StartEdge],
                    field0[(cur.StartEdge + 1) % field0.Count]);
            }

            var jointsLit = dng && sc.Loupe;
            var loupeCap = jointsLit ? LoupeCap : 0;
            {
                // The colour wash, one share of its cap per area, the
                // current area first. An area whose wash would not fit
                // is left out whole.
                var got = 0;
                // The current area goes first, so its wash is the last to be left out when the cap
                // runs short.
                var stack = sc.Areas.Where(a => a == cur)
                    .Concat(sc.Areas.Where(a => a != cur)).ToList();
                for (var i = 0; i < stack.Count; i++)
                {
                    var a = stack[i];
                    var own = a == cur;
                    var tintable = !a.TrueSize
                        ? (a.Hatch != null && a.Hatch.Solid && a.Hatch.Lines.Count == 0)
                        : (!own || dng);
                    if (!tintable) continue;
                    var loops = a.Field.Count > 0 ? a.Field : a.Outline;
                    if (loops.Count == 0 || loops[0] == null || loops[0].Count < 3) continue;
                    // Each area's share is what is left of the tint cap split evenly over the
                    // areas not yet washed, held between 48 and 600: with 800 left over 4 areas,
                    // each gets 200.
                    var share = Math.Max(48, Math.Min(600, (TintCap - got) / Math.Max(1, stack.Count - i)));
                    var surfaces = LayLoops.Tint(loops,
                        Math.Min(share, Math.Max(0, 3960 - p.Segments)), u);
                    if (surfaces == null) { p.Capped = true; continue; }
                    var cost = LayLoops.Cost(surfaces);
                    // A wash that does not fit is left out whole rather than part-drawn.
                    if (got + cost > TintCap || !Fits(p, cost))
                    {
                        p.Capped = true;
                    }
                    else
                    {
                        foreach (var s in surfaces)
                            p.Poly(own && field ? LayInk.TintLit : LayInk.TintDim, s, true, true);
                        got += cost;
                    }
                }
                if (dng && field && cur.Strips != null && cur.Followed == null)
                    Strips(p, cur, v);

                // The current area's ghost: its followed joints, its
                // field, its hatch or only its outline.
                var held = 248 + loupeCap;
                if (dng && cur.Followed != null)
                {
                    if (cur.FollowEdges != null && sc.Part == LayPart.Field)
                    {
                        foreach (var kv in cur.FollowEdges)
                        {
                            if (kv.Value && Fits(p, kv.Key.Length))
                                p.Poly(LayInk.StartEdge, kv.Key, false);
                        }
                    }
                    // Cap minus what is drawn minus what is held can be zero or less; Followed
                    // then falls to the grain with no room and draws nothing.
                    Followed(p, cur, v, Cap - p.Segments - held);
                }
                else if (dng)
                {
                    // Field treats a budget of zero or less as capped and draws nothing.
                    Field(p, cur, v, Cap - p.Segments - held, true);
                }
                else if (cur != null && !cur.TrueSize && cur.Hatch != null)
                {
                    Hatches(p, sc, cur, v, Cap - p.Segments - held, field);
                }
                else if (cur != null)
                {
                    p.Why = cur.Spec != null ? "As a Hatch: the outline" : cur.Refusal ?? "the area cannot be laid";
                }
                // The area's number, drawn above the loupe, which its
                // well would otherwise hide.
                if (dng && p.Level == GhostLevel.Outline && cur.Followed == null)
                    Number(p, cur, v);
                if (jointsLit && withLens)
                {
                    LayLensPlanner.Paint(p, sc, v, lens ?? new LensState(), p.Level);
                }

                if (p.StripsWidened > 0)
                    p.Notes.Add("cut and sliver strips under 3 px are drawn 3 px wide to be seen");
                if (p.Capped) p.Notes.Add("part of the ghost was left out to keep it under " + Cap.ToString("N0", Inv) + " lines");
                return p;
            }
        }

        /// <summary>An area picked for the hatch: its generated lines
        /// clipped to the view, under the given budget, and every other
        /// hatched area's lines dimmed after it.</summary>
        private static void Hatches(LayPicture p, LayCanvasScene sc, LayCanvasArea cur, LayViewNow v, int budget, bool field)
        {
            var hp = cur.Hatch;
            if (hp.TooDense) { p.Why = "As a Hatch: too dense to preview"; return; }
            p.Why = hp.Solid && hp.Lines.Count == 0 ? "As a Hatch: SOLID, the tint"
                : "As a Hatch: " + hp.Pattern;
            // Only the lines that reach the view.
            double x0, y0, x1, y1;
            LayMath.Bounds(v.Corners, out x0, out y0, out x1, out y1);
            var mine = InView(hp.Lines, x0, y0, x1, y1);
            if (mine.Count > budget)
            {
                // The whole fill is left out rather than cut short; the
                // outline and the tint stay.
                p.Capped = true;
                p.Why = "As a Hatch: too dense to preview at this zoom";
                p.Notes.Add(hp.Pattern + " is too dense to preview at this zoom: zoom in");
                return;
            }
            var ink = field ? LayInk.Joint : LayInk.JointDim;
            foreach (var s in mine) p.Line(ink, s[0], s[1]);
            var ink2 = budget - mine.Count;
            // Every other hatched area, first come first served off what
            // is left.
            foreach (var a in sc.Areas)
            {
                if (a == cur || a.TrueSize || a.Hatch == null
                    || a.Hatch.TooDense || a.Hatch.Lines.Count == 0) continue;
                var seen = InView(a.Hatch.Lines, x0, y0, x1, y1);
                if (seen.Count > ink2) { p.Capped = true; continue; }
                foreach (var s in seen) p.Line(LayInk.JointDim, s[0], s[1]);
                ink2 -= seen.Count;
            }
        }

        /// <summary>The hatch lines whose box reaches the view box.</summary>
        private static List<LayPt[]> InView(List<LayPt[]> lines, double x0, double y0, double x1, double y1)
        {
            var seen = new List<LayPt[]>();
            foreach (var l in lines)
            {
                if (l == null || l.Length < 2) continue;
                var ax = Math.Min(l[0].X, l[1].X); var bx = Math.Max(l[0].X, l[1].X);
                var ay = Math.Min(l[0].Y, l[1].Y); var by = Math.Max(l[0].Y, l[1].Y);
                if (bx < x0 || ax > x1 || by < y0 || ay > y1) continue;
                seen.Add(l);
            }
            return seen;
        }

        /// <summary>
        /// 3960 is Cap less a held-back margin; every section checks against it, so the loupe, the
        /// number and the area ghost's own Cap-minus-held budgets still find room after the other
        /// layers.
        /// </summary>
        static bool Fits(LayPicture p, int cost) { return p.Segments + cost <= 3960; }

        /// <summary>The ghost an area's field gets under a view, or null:
        /// only for true-size areas with a spec and a field. Past the
        /// budget the plan is coarsened step by step; null when even the
        /// coarsest does not fit.</summary>
        public static GhostPlan FieldPlan(LayCanvasArea a, LayViewNow v,
            int budget, out bool coarsened)
        {
            coarsened = false;
            if (a == null || a.Spec == null || a.Field.Count == 0 || !a.TrueSize)
                return null;
            var view = v.Ghost();
            var plan = LayGhostRule.Plan(a.Spec, a.Field, a.Place, a.MmPerUnit, view);
            // The first plan is kept when it already fits or only draws the outline.
            if (plan.Level == GhostLevel.Outline || plan.Segments.Count <= budget)
                return plan;
            coarsened = true;
            var small = LayGhostRule.TilePx(a.Spec, a.MmPerUnit, view.PxPerUnit);
            // Two coarser tile sizes are tried in turn: just under the size where every joint
            // shows, then the one that gives grain cells about 12 px across.
            var ratios = new[]{ LayGhostRule.EveryJointFrom(a.Spec) * 0.99,
                12.0 / (2 * Math.Max(1, LayGhostRule.GrainEvery(Math.Min(small,
                    LayGhostRule.EveryJointFrom(a.Spec) * 0.99)))) };
            foreach (var r in ratios)
            {
                // A ratio is used only when it is smaller than the real tile size, so the plan is
                // only ever made coarser.
                if (small <= 0 || r >= small) continue;
                plan = LayGhostRule.Plan(a.Spec, a.Field, a.Place, a.MmPerUnit,
                    new GhostView { Corners = view.Corners, PxPerUnit = view.PxPerUnit * r / small });
                if (plan.Level == GhostLevel.Outline || plan.Segments.Count <= budget)
                    return plan;
            }
            return null;
        }

        /// <summary>The ghost of the current area's field, within the
        /// budget.</summary>
        private static void Field(LayPicture p, LayCanvasArea a, LayViewNow v, int budget, bool lit)
        {
            if (budget <= 0) { p.Capped = true; return; }
            bool coarsened;
            var plan = FieldPlan(a, v, budget, out coarsened);
            if (lit)
            {
                if (plan != null)
                {
                    p.Level = plan.Level;
                    p.TilePx = plan.TilePx;
                    p.GrainEvery = plan.GrainEvery;
                    p.Why = (coarsened ? "coarsened to fit the cap: " : "") + plan.Why;
                }
                else
                {
                    p.Why = a.Spec != null ? (!a.TrueSize ? "As a Hatch: the outline and the tint" : "outline") : a.Refusal ?? "the area cannot be laid";
                }
                if (coarsened) p.Capped = true;
            }
            if (plan == null || plan.Level == GhostLevel.Outline) return;
            // Outside the field part the lines render faintly.
            var ink = _quietField ? LayInk.JointDim
                : !lit ? LayInk.Grain
                : plan.Level == GhostLevel.Tiles ? LayInk.Joint : LayInk.Grain;
            // Unlit, the plan is left out whole when it is over budget, rather than cut short.
            if (!lit && plan.Segments.Count > budget) { p.Capped = true; return; }
            foreach (var s in plan.Segments) p.Line(ink, s[0], s[1]);
        }

        /// <summary>The cut and sliver strips: each strip's surface where
        /// it is simple, a cross over a four-cornered sliver, and
        /// otherwise its tile's edges clipped to the field.</summary>
        private static void Strips(LayPicture p, LayCanvasArea a, LayViewNow v)
        {
            // Strips under three pixels across are widened to three pixels.
            var floor = v.UnitsPerPx * 3;
            var got = 0;
            foreach (var st in a.Strips)
            {
                if (st.Tile == null || st.Tile.Length < 3 || !Touches(st.Tile, v.Corners)) continue;
                // Eight is the most a simple strip spends: a four-cornered surface and its two
                // cross lines.
                if (got + 8 > StripCap || !Fits(p, 8))
                { p.Capped = true; return; }
                bool widened, simple;
                var shape = StripShape(st.Tile, a.Field, a.Place,
                    floor, out widened, out simple);
                if (widened) p.StripsWidened++;
                if (simple && shape != null && shape.Count >= 3)
                {
                    p.Poly(st.Sliver ? LayInk.Sliver : LayInk.Cut, shape, true, true);
                    got += shape.Count;
                    if (st.Sliver && shape.Count == 4)
                    {
                        p.Line(LayInk.SliverCross, shape[0], shape[2]);
                        p.Line(LayInk.SliverCross, shape[1], shape[3]);
                        got += 2;
                    }
                }
                else
                {
                    // The strip's tile edges clipped to the field.
                    var lines = new List<LayPt[]>();
                    for (var ti = 0; ti < st.Tile.Length; ti++)
                        LayMath.ClipSegment(st.Tile[ti], st.Tile[(ti + 1) % st.Tile.Length],
                            a.Field, lines);
                    foreach (var e in lines)
                        p.Line(st.Sliver ? LayInk.Sliver : LayInk.Cut, e[0], e[1]);
                    got += lines.Count;
                }
            }
        }

        /// <summary>One cut or sliver strip's surface in frame units: the
        /// tile clipped to the field's outer loop. A surface narrower than
        /// minUnits along a local axis is grown to minUnits within the
        /// tile's extent and returned as a rectangle. Not simple (null)
        /// when a cutout's box reaches the tile or the clip is empty.</summary>
        public static List<LayPt> StripShape(IList<LayPt> tile, IList<IList<LayPt>> field,
            LayPlace place, double minUnits, out bool widened, out bool simple)
        {
            widened = false; simple = true;
            if (tile == null || tile.Count < 3 || field == null || field.Count == 0 || field[0] == null)
            {
                simple = false;
                return null;
            }
            double tx0, ty0, tx1, ty1;
            LayMath.Bounds(tile, out tx0, out ty0, out tx1, out ty1);
            // Field rings past the first are cutouts; when one's box reaches the tile, the clip
            // against the outer loop alone could be wrong, so the strip is drawn by its edges.
            for (var i = 1; i < field.Count; i++)
            {
                var ring = field[i];
                if (ring == null || ring.Count < 3) continue;
                double h0, k0, h1, k1;
                LayMath.Bounds(ring, out h0, out k0, out h1, out k1);
                if (h1 >= tx0 && h0 <= tx1 && k1 >= ty0 && k0 <= ty1)
                { simple = false; return null; }
            }
            var cut = LayMath.ClipConvex(field[0], tile);
            if (cut.Count < 3) { simple = false; return null; }
            // The clip's extent is measured in the laying's local axes, so the width is taken
            // across the course and not along the screen.
            double cx0 = double.MaxValue, cy0 = double.MaxValue, cx1 = double.MinValue, cy1 = double.MinValue;
            foreach (var q in cut)
            {
                var lq = place.ToLocal(q);
                cx0 = Math.Min(cx0, lq.X); cy0 = Math.Min(cy0, lq.Y);
                cx1 = Math.Max(cx1, lq.X); cy1 = Math.Max(cy1, lq.Y);
            }
            double tx = double.MaxValue, ty = double.MaxValue, sx = double.MinValue, sy = double.MinValue;
            foreach (var q in tile)
            {
                var lq = place.ToLocal(q);
                tx = Math.Min(tx, lq.X); ty = Math.Min(ty, lq.Y);
                sx = Math.Max(sx, lq.X); sy = Math.Max(sy, lq.Y);
            }
            var w = cx1 - cx0;
            var h = cy1 - cy0;
            // Unless it must be widened, the clipped surface is returned as it is.
            if (Math.Min(w, h) >= minUnits) return cut;
            widened = true;
            if (w < minUnits) Grow(ref cx0, ref cx1, tx, sx, minUnits);
            if (h < minUnits) Grow(ref cy0, ref cy1, ty, sy, minUnits);
            return new List<LayPt> {
                place.ToWorld(new LayPt(cx0, cy0)),
                place.ToWorld(new LayPt(cx1, cy0)),
                place.ToWorld(new LayPt(cx1, cy1)),
                place.ToWorld(new LayPt(cx0, cy1)) };
        }

        /// <summary>Grow the span s0..s1 to the width w from the end
        /// nearer the middle of A..B, held inside A..B when it has room.</summary>
        static void Grow(ref double s0, ref double s1, double A, double B, double w)
        {
            var mid = (A + B) / 2;
            // The span grows away from the tile's nearer edge. Within A=0..B=10, the span 1..1.5
            // widened to 3 becomes 1..4; the span 9..9.5 becomes 6.5..9.5.
            if ((s0 + s1) / 2 <= mid)
            {
                s1 = s0 + w;
                // When the tile is narrower than w, the span is left to run past it.
                if (s1 > B && B - A >= w) { s1 = B; s0 = B - w; }
            }
            else
            {
                s0 = s1 - w;
                if (s0 < A && B - A >= w) { s0 = A; s1 = A + w; }
            }
        }

        // ---------------------------------------------------- chips & areas

        /// <summary>One chip's quad in frame units: sixteen pixels square
        /// for a bare corner chip, sized to its words otherwise. One shape
        /// for the drawer and the hit test.</summary>
        public static LayPt[] ChipQuad(LayChip c, LayViewNow v)
        {
            var bare = string.IsNullOrEmpty(c.Words);
            // The width is the letters at 6.1 px each plus 14 px of padding: five letters give
            // 44.5 px.
            var wd = bare ? 16 : c.Words.Length * ChipLetterPx + ChipPadPx;
            var ht = bare ? 16 : ChipHeightPx;
            return new[] { v.Offset(c.At, -wd / 2, -ht / 2), v.Offset(c.At, wd / 2, -ht / 2),
                v.Offset(c.At, wd / 2, ht / 2), v.Offset(c.At, -wd / 2, ht / 2) };
        }

        /// <summary>The chips in their quads: a bare corner chip is a dot,
        /// a chip with words a bordered box with its text.</summary>
        private static void Chips(LayPicture p, LayCanvasScene sc, LayViewNow v)
        {
            var got = 0;
            var u = v.UnitsPerPx;
            foreach (var c in sc.Chips)
            {
                if (c == null) continue;
                var quad = ChipQuad(c, v);
                if (!Touches(quad, v.Corners)) continue;
                // Ten is charged as the most a chip can spend, though a chip with words spends
                // nine.
                if (got + 10 > ChipCap || !Fits(p, 10))
                { p.Capped = true; return; }
                p.Chips.Add(new LayChipBox{ Key = c.Key, Quad = quad });
                if (string.IsNullOrEmpty(c.Words))
                {
                    p.Poly(LayInk.Corner, Circle(c.At, 5 * u, 10), true);
                    got += 10;
                }
                else
                {
                    p.Poly(LayInk.ChipBack, quad, true, true);
                    p.Poly(LayInk.ChipRim, quad, true);
                    p.Label(LayInk.ChipText, v.Offset(c.At,
                        -(c.Words.Length * ChipLetterPx + ChipPadPx) / 2 + ChipPadPx / 2, -4), TextPx * u, c.Words);
                    got += 9;
                }
            }
        }

        /// <summary>The area's number at the centre of its visible part,
        /// in frame units.</summary>
        private static void Number(LayPicture p, LayCanvasArea a, LayViewNow v)
        {
            if (a == null || a.AreaM2 <= 0) return;
            var loop = a.Outline.Count > 0 ? a.Outline[0] : null;
            if (loop == null || loop.Count < 3) return;
            var seen = LayMath.ClipConvex(loop, v.Corners);
            if (seen.Count < 3) return;
            var text = Numbers(a);
            p.Label(LayInk.Numbers, v.Offset(LayMath.Centroid(seen),
                -text.Length * TextPx * 0.3, -5), TextPx * v.UnitsPerPx, text);
        }

        /// <summary>An area's number line: its square metres. Empty with
        /// no area.</summary>
        public static string Numbers(LayCanvasArea a)
        {
            return a != null && a.AreaM2 > 0 ?
                a.AreaM2.ToString("N2", Inv) + " m2" : "";
        }

        /// <summary>The followed joints of an area: the outline while
        /// none are worked out or the tiles are under 1.5 px, the cut and
        /// sliver strips, then every joint within the budget or one joint
        /// a cell above it.</summary>
        private static void Followed(LayPicture p, LayCanvasArea a, LayViewNow v, int budget)
        {
            p.Level = GhostLevel.Tiles;
            p.TilePx = LayGhostRule.TilePx(a.Spec, a.MmPerUnit, v.PxPerUnit);
            if (a.Followed.Count == 0)
            {
                p.Level = GhostLevel.Outline;
                p.Why = "Follow the Edges: the outline while the courses are worked out";
                return;
            }
            var shown = new List<LayPt[]>();
            var dJoints = 0;
            foreach (var l in a.Followed)
            {
                if (l == null || l.Length < 2 || !Touches(l, v.Corners)) continue;
                shown.Add(l); dJoints += l.Length - 1;
            }
            // Tiles under 1.5 px draw only the outline; the joints are still counted first, for
            // the note.
            if (p.TilePx < 1.5)
            {
                p.Level = GhostLevel.Outline;
                p.Why = "Follow the Edges: the tiles under 1.5 px, the outline";
                return;
            }
            if (!_quietField && a.FollowedKinds != null)
            {
                var ink = 0;
                foreach (var kv in a.FollowedKinds)
                {
                    var t = kv.Key;
                    if (t == null || t.Length < 3 || !Touches(t, v.Corners)) continue;
                    var cost = t.Length
                        + (kv.Value == 2 ? 2 : 0);
                    // The strips may spend no more than 1200 or a third of the budget, so the
                    // joints keep the rest.
                    if (ink + cost > 1200 || ink + cost > budget / 3 || !Fits(p, cost))
                    { p.Capped = true; break; }
                    p.Poly(kv.Value == 2 ? LayInk.Sliver : kv.Value == 3 ? LayInk.Taper : LayInk.Cut,
                        t, true, true);
                    // The sliver tiles cross.
                    if (kv.Value == 2)
                    {
                        p.Line(LayInk.SliverCross, t[0], t[t.Length / 2]);
                        if (t.Length == 4)
                            p.Line(LayInk.SliverCross, t[1], t[3]);
                    }
                    ink += cost;
                }
                budget -= ink;
            }
            if (dJoints <= budget)
            {
                foreach (var l in shown)
                    p.Poly(_quietField ? LayInk.JointDim : LayInk.Joint, l, false);
                p.Why = "Follow the Edges: " + dJoints + " segments of the followed joints";
                return;
            }
            // Above the budget the grain thins to one joint a cell.
            p.Level = GhostLevel.Grain;
            // The grain cell is sized so that about 0.9 × budget cells cover the screen, and is
            // never under 12 px: a 1000×800 screen with a budget of 1000 gives cells of about 29.8
            // px.
            var cell = Math.Max(12.0, Math.Sqrt(
                Math.Max(1, v.ScreenW * v.ScreenH) / Math.Max(1, budget * 0.9)));
            var seen = new HashSet<long>();
            var g = 0;
            foreach (var l in shown)
            {
                for (var i = 0; i + 1 < l.Length && g < budget; i++)
                {
                    var mid = LayViewFrame.FrameToScreen(v, (l[i] + l[i + 1]) * 0.5);
                    // The key packs the cell's column in the high 32 bits and its row in the low
                    // ones, so each cell keeps only the first joint whose midpoint falls in it.
                    var key = ((long)Math.Floor(mid.X / cell) << 32)
                        ^ (uint)(int)Math.Floor(mid.Y / cell);
                    if (seen.Add(key))
                    {
                        p.Line(_quietField ? LayInk.JointDim : LayInk.Grain, l[i], l[i + 1]);
                        g++;
                    }
                }
            }
            p.GrainEvery = (int)Math.Round(cell);
            p.Why = "Follow the Edges: the followed grain, one joint a " + cell.ToString("0", Inv) + " px cell (" + g + " of " + dJoints + ")";
        }

        /// <summary>
        /// A set of joints drawn under a budget: all of them when they
        /// fit and the tiles are big enough, otherwise one joint a cell.
        /// An off-view joint or a course under 1.5 px is nothing.
        /// Returns the segments drawn.
        /// </summary>
        public static int Courses(LayPicture p, IList<LayPt[]> joints, LaySpec spec,
            double mmPerUnit, LayViewNow v, int budget, bool lit)
        {
            var tilePx = spec == null ? 0.0
                : LayGhostRule.TilePx(spec, mmPerUnit, v.PxPerUnit);
            if (joints == null || joints.Count == 0 || budget <= 0 || tilePx < 1.5) return 0;
            var seen = new List<LayPt[]>();
            var jointsH = 0;
            foreach (var l in joints)
            {
                if (l == null || l.Length < 2 || !Touches(l, v.Corners)) continue;
                seen.Add(l); jointsH += l.Length - 1;
            }
            if (jointsH == 0) return 0;
            // All joints are drawn only when they fit and the tiles are at least the size where
            // every joint can be seen.
            if (jointsH <= budget && tilePx >= LayGhostRule.EveryJointFrom(spec))
            {
                // All of them, nothing hidden: thinning kicks in only
                // where the courses cannot all be seen.
                foreach (var l in seen) p.Poly(lit ? LayInk.Joint : LayInk.JointDim, l, false);
                return jointsH;
            }
            // One joint a cell, the cell sized off the screen and the
            // budget with a 12 px floor.
            var cell = Math.Max(12.0, Math.Sqrt(
                Math.Max(1, v.ScreenW * v.ScreenH) / Math.Max(1, budget * 0.9)));
            var seenK = new HashSet<long>();
            var drawn = 0;
            foreach (var l in seen)
            {
                for (var i = 0; i + 1 < l.Length && drawn < budget; i++)
                {
                    var mid = LayViewFrame.FrameToScreen(v, (l[i] + l[i + 1]) * 0.5);
                    var key = ((long)Math.Floor(mid.X / cell) << 32)
                        ^ (uint)(int)Math.Floor(mid.Y / cell);
                    if (seenK.Add(key))
                    {
                        p.Line(lit ? LayInk.Grain : LayInk.JointDim, l[i], l[i + 1]);
                        drawn++;
                    }
                }
            }
            // Thinned only because the tiles are small, with every joint in budget, the picture is
            // not marked capped.
            if (jointsH > budget) p.Capped = true;
            return drawn;
        }

        /// <summary>The pieces' mean stone size in screen pixels: the
        /// square root of their mean area.</summary>
        static double StonePx(IList<IList<LayPt>> pieces, double pxPerUnit)
        {
            var n = 0;
            var sum = 0.0;
            foreach (var t in pieces)
            {
                if (t == null || t.Count < 3) continue;
                sum += Math.Abs(LayMath.Area(t));
                n++;
            }
            // Zero with no usable pieces, so the shape's stones are not drawn.
            return n == 0 ? 0 : Math.Sqrt(sum / n) * pxPerUnit;
        }

        public static List<LayPt> Circle(LayPt c, double r, int n)
        {
            var l = new List<LayPt>(n);
            for (var i = 0; i < n; i++)
            {
                var a = 2 * Math.PI * i / n;
                l.Add(new LayPt(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a)));
            }
            return l;
        }

        /// <summary>Keep at most about n points of l, at the given
        /// units a pixel.</summary>
        public static IList<LayPt> Thin(IList<LayPt> l, int n, double unitsPerPx, bool closed = true)
        {
            return LayLoops.Keep(l, n, unitsPerPx, closed);
        }

        /// <summary>Does a closed quad, or a two-point segment, touch
        /// the view's box, so the planner builds only what the
        /// screen will draw.</summary>
        public static bool Touches(IList<LayPt> q, IList<LayPt> view)
        {
            double x0, y0, x1, y1;
            LayMath.Bounds(q, out x0, out y0, out x1, out y1);
            double vx0, vy0, vx1, vy1;
            LayMath.Bounds(view, out vx0, out vy0, out vx1, out vy1);
            // Box against box: a shape that misses the view but whose box reaches it still counts
            // as touching.
            return x1 >= vx0 && x0 <= vx1 && y1 >= vy0 && y0 <= vy1;
        }
    }
}
