/*
 * Turns a list of placed tags into a weighted score, builds the solver context from the input and
 * options, and manages the context's living bubble, segment and tag sets. ScoreOf takes its hit
 * counts from PairCountsKept, or PairCountsWhole when that returns null, then adds geometric
 * measures and sums named rows into a ScoreRes. MakeCtx times MakeCtx0, which derives the bubble
 * size, gaps and ladder limits, wraps the live collections in grids, and then registers existing
 * tags, target wires and fixed tags. Mark and Rollback, and TakeOut with PutBack or
 * PutBackInPlace, undo changes to those same sets. AreaAnchors and OrderChain supply candidate
 * anchor spots for area targets and a tour through several spots.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace LandscapeSuite.Annotation.Tidy;

/// <summary>
/// Engine-internal statics: the solver's candidate logic, living
/// bubble/segment sets, scoring, commit and priority plumbing.
/// </summary>
internal static partial class TE
{
    // -------------------------------------------- scoring

    public static ScoreRes ScoreOf(Ctx c, List<TTag> tags, Stab stab = null)
    {
        double k = c.K;
        double b = c.D;
        double R = c.R;
        // n is at least 1, so the averages below divide safely when the list is empty; the sums
        // stay 0 and avg is 0/1.
        int n = Math.Max(1, tags.Count);
        var crowns = c.Crowns.L;
        BoxD B = c.B;

        // counts: the kept layer's grid span when it is available, the
        // whole layer otherwise; ScoreCheck compares the two.
        var pk = TE.PairCountsKept(c, tags);
        // When ScoreCheck is set, the whole-layer counts are computed as well, and any difference
        // in totals, per-tag hit flags or bubble geometry throws. The score is still built from
        // pk.
        if (pk == null)
            pk = TE.PairCountsWhole(c, tags);
        else if (TE.ScoreCheck)
        {
            var whole = TE.PairCountsWhole(c, tags);
            if (whole.Crossings != pk.Crossings || whole.Over != pk.Over
                || whole.Overlaps != pk.Overlaps || whole.Cover != pk.Cover)
                throw new InvalidOperationException(
                    "the kept score counts differ: crossings "
                    + pk.Crossings + "/" + whole.Crossings + ", over "
                    + pk.Over + "/" + whole.Over + ", overlaps "
                    + pk.Overlaps + "/" + whole.Overlaps + ", cover "
                    + pk.Cover + "/" + whole.Cover);
            // The per-tag arrays are compared by the same index as tags, so both count results
            // must list tags in that order.
            for (int i = 0; i < tags.Count; i++)
                if (whole.PairHit[i] != pk.PairHit[i]
                    || whole.CrownHit[i] != pk.CrownHit[i]
                    || whole.PlantHit[i] != pk.PlantHit[i]
                    || whole.Bubs[i].X != pk.Bubs[i].X
                    || whole.Bubs[i].Y != pk.Bubs[i].Y
                    || whole.Bubs[i].HW != pk.Bubs[i].HW
                    || whole.Bubs[i].HH != pk.Bubs[i].HH)
                    throw new InvalidOperationException(
                        "the kept score differs at tag " + tags[i].Id);
        }
        int crossings = pk.Crossings, over = pk.Over,
            overlaps = pk.Overlaps, cover = pk.Cover;
        List<Bub> bubs = pk.Bubs;

        // leader runs
        var runs = tags.ConvertAll(t =>
            Math.Max(0, G.Dist(t.Bend, new Pt(t.Anchor.X, t.Anchor.Y))
                        - t.Anchor.R));
        // Each run is the distance from the bend to the anchor centre minus the anchor radius,
        // floored at 0. A bend 10 from an anchor of radius 3 gives 7; a bend inside the radius
        // gives 0. sd is the population deviation, divided by n.
        double avg = 0;
        foreach (double r in runs) avg += r;
        avg /= n;
        double sd = 0;
        foreach (double r in runs) sd += (r - avg) * (r - avg);
        sd = Math.Sqrt(sd / n);
        double longest = 0;
        foreach (double r in runs) longest = Math.Max(longest, r);
        // leader directions, in 15 degree steps
        var dirs = new HashSet<int>();
        foreach (var t in tags)
        {
            var q = t.Bend;
            // This is the angle from the bend toward the anchor, in degrees. When the bend sits on
            // the anchor (within 1e-6), the side picks 180 for Side > 0 and 0 otherwise.
            double ang = G.Dist(q.X, q.Y, t.Anchor.X, t.Anchor.Y) < 1e-6
                ? (t.Side > 0 ? 180 : 0)
                : Math.Atan2(t.Anchor.Y - q.Y, t.Anchor.X - q.X)
                  * 180.0 / Math.PI;
            if (ang < 0) ang += 360;
            // The angle falls into one of 24 bins. 97° gives 6.47, which rounds to bin 6. 355°
            // gives 23.67, which rounds to 24 and wraps by % 24 to bin 0, the same bin as 0°.
            dirs.Add((int)(Math.Round(ang / 15.0,
                MidpointRounding.AwayFromZero) % 24));
        }
        double tol = 0.5 * k;
        int mates = 0;

        // true when a tag's coordinate lands on some OTHER tag's
        // coordinate within the skew tolerance -- shared rows and columns
        // both.
        bool[] ax = AlignedOn(tags, t => t.X, tol),
            ay = AlignedOn(tags, t => t.Y, tol);
        // A tag aligned on both axes still counts once toward mates, so mates never exceeds the
        // tag count.
        for (int i = 0; i < tags.Count; i++)
            if (ax[i] || ay[i]) mates++;
        var spaced = new HashSet<string>(StringComparer.Ordinal);
        // Pass 0 groups tags into columns by X and measures spacing along Y. Pass 1 groups them
        // into rows by Y and measures spacing along X.
        for (int pass = 0; pass < 2; pass++)
        {
            Func<TTag, double> u = pass == 0 ? (t => t.X) : (t => t.Y);
            Func<TTag, double> v = pass == 0 ? (t => t.Y) : (t => t.X);
            var ordered = SortedStably(tags, u);
            var lined = new List<List<TTag>>();
            foreach (var t in ordered)
            {
                var last = lined.Count > 0 ? lined[lined.Count - 1] : null;
                // Each tag is compared with the line's first member, not its last, so a line spans
                // at most tol. With tol 0.5, X values 0, 0.4 and 0.8 make two lines: 0.8 is more
                // than 0.5 from 0.
                if (last != null && Math.Abs(u(t) - u(last[0])) <= tol)
                    last.Add(t);
                else lined.Add(new List<TTag> { t });
            }
            foreach (var line in lined)
                if (line.Count >= 3)
                {
                    G.StableSort(line, (p, q) => v(p).CompareTo(v(q)));
                    var gap = new List<double>();
                    for (int i = 1; i < line.Count; i++)
                        gap.Add(v(line[i]) - v(line[i - 1]));
                    // When two consecutive gaps match within tol and the later one is at most 50k,
                    // the three tags around them join spaced. With gaps 10, 10.3 and 20 and tol
                    // 0.5, only the first pair qualifies. The set counts each tag once across both
                    // passes.
                    for (int i = 1; i < gap.Count; i++)
                        if (Math.Abs(gap[i] - gap[i - 1]) <= tol
                            && gap[i] <= 50.0 * k)
                        {
                            spaced.Add(line[i - 1].Id);
                            spaced.Add(line[i].Id);
                            spaced.Add(line[i + 1].Id);
                        }
                }
        }

        // wall clearances and the border
        double wall = 0;
        foreach (var t in tags)
        {
            var tg = t.Target;
            var bd = t.Bend;
            // An area target gives clearance 0 when the bend lies inside its rings, and the
            // distance to the rings otherwise. Any other target takes the smallest distance from
            // the bend to a member's edge.
            double g = tg.Kind == "area"
                ? (G.PointInRings(bd.X, bd.Y, tg.Poly) ? 0
                    : Math.Max(0, G.RingsDist(bd.X, bd.Y, tg.Poly)))
                : double.PositiveInfinity;
            if (tg.Kind != "area")
                foreach (var m in tg.Members)
                    g = Math.Min(g, Math.Max(0,
                        G.Dist(bd.X, bd.Y, m.X, m.Y) - m.R));
            // Clearance is summed in bubble-diameter units (b is c.D), so near is the mean
            // clearance in diameters.
            wall += g / b;
        }
        double near = wall / n;
        int off = 0;
        // A bubble counts as off when any side of its box passes the bounds by more than 1e-6.
        foreach (var q in bubs)
        {
            q.Box(out double x0, out double y0, out double x1, out double y1);
            if (x0 < B.X0 - 1e-6 || x1 > B.X1 + 1e-6
                || y0 < B.Y0 - 1e-6 || y1 > B.Y1 + 1e-6)
                off++;
        }
        // range and landing: the ladder's judgement of every tag this run
        // placed; kept tags are left out.
        int landed = 0, offered = 0, clash = 0;
        double rtol = RTol(c), ltol = LTol(c);
        foreach (var t in tags)
        {
            // Kept tags are skipped. Judge reports through out parameters: bad or moved adds to
            // landed, and stacked adds to offered.
            if (t.Kept) continue;
            double r2;
            bool bad, moved, stacked;
            TidyEngine.Judge(StubOf(t), LandOf(t),
                IsStacked(t), c.LFrom, c.Cap, c.LandMax, rtol, ltol,
                out r2, out bad, out moved, out stacked);
            if (bad || moved) landed++;
            if (stacked) offered++;
        }
        // A non-kept tag counts once as a clash if it has a pair or crown hit, no room, or a How
        // note containing "nothing clear".
        for (int i = 0; i < tags.Count; i++)
            if (pk.PairHit[i] || pk.CrownHit[i] || tags[i].NoRoom
                || (tags[i].How ?? "").Contains("nothing clear"))
            {
                if (!tags[i].Kept) clash++;
            }

        // component weights
        Func<double, double> fr = v => G.Clamp(v, 0, 1);
        Func<double, double> wd = v => v / k;
        // This is the share of other tags this run moved. Moving 2 of 10 gives 0.2, and the stable
        // row is 8·(1−0.2/StackShare), clamped. With no stab the row is 0; with stab but no others
        // it is the full 8.
        double? stPart = stab != null && stab.Others > 0
            ? stab.Moved / stab.Others : (double?)null;
        var res = new TE.ScoreRes();
        // Rows are appended in call order, and Total is their plain sum.
        Action<string, double> P = (key, pts) =>
            res.Rows.Add(new KeyValuePair<string, double>(key, pts));
        double stubU = c.Stub / b;
        // Each positive row is its weight times a linear falloff clamped to [0,1]. With the
        // default sizes (Stub 4k, D 8k) stubU is 0.5, so near 1.5 gives 13·(1−1/2) = 6.5, and the
        // row reaches 0 at near 2.5.
        P("near", 13 * fr(1 - (near - Math.Max(0.5, stubU)) / 2));
        // The longest row gets full credit up to 2 diameters and falls to 0 at 5.
        P("longest", 10 * fr(1 - (longest / b - 2) / 3));
        P("avg", 7 * fr(1 - (avg / b - Math.Max(1, stubU)) / 2));
        // The crossings row is weighted by TodayPref and falls to 0 at 5 crossings. The over row
        // falls to 0 when over per tag reaches 0.6.
        P("cross", TE.TodayPref * fr(1 - crossings / 5.0));
        P("over", 7 * fr(1 - (double)over / n / 0.6));
        P("overlap", 10 * fr(1 - overlaps / 4.0));
        P("cover", 3 * fr(1 - (double)cover / n / 0.3));
        P("spread", 5 * fr(1 - (wd(sd) - 1) / 7));
        // Two or fewer direction bins give a value above 1, which clamps to full credit. The row
        // reaches 0 at 14 bins.
        P("dirs", 7 * fr(1 - (dirs.Count - 2) / 12.0));
        // The align and even rows are not clamped. mates and spaced.Count cannot exceed the tag
        // count, so they range over 0–7 and 0–8.
        P("align", 7.0 * mates / n);
        P("even", 8.0 * spaced.Count / n);
        // The edge row falls to 0 once 3 bubbles leave the bounds.
        P("edge", 3 * fr(1 - off / 3.0));
        // stability: the share of the other tags this run moved; with no
        // others to move the full credit stands.
        P("stable", stPart.HasValue
            ? 8 * fr(1 - stPart.Value / StackShare)
            : (stab != null ? 8 : 0));
        // plants only cost when some placed leader runs over one.
        bool plantsWin = PlantsWin(c);
        // The plants row exists only when PlantsWin holds. It counts non-kept tags that have a
        // leader and a plant hit.
        if (plantsWin)
        {
            int shy = 0;
            for (int i = 0; i < tags.Count; i++)
                if (!tags[i].Kept && tags[i].Leader != null
                    && pk.PlantHit[i]) shy++;
            P("plants", -25.0 * shy / n);
        }
        // The range penalty is lighter (−12 rather than −25) when plants are scored. Penalties are
        // unclamped: if every tag clashes, that row alone is −25.
        P("range", (plantsWin ? -12.0 : -25.0) * landed / n);
        P("landing", -5.0 * offered / n);
        P("clash", -25.0 * clash / n);

        double total = 0;
        foreach (var kvp in res.Rows)
            total += kvp.Value;
        res.Total = total;
        return res;
    }

    // the spatial index over a fixed box set: cells of twice the given
    // size, or 1 where that size is unset.
    private static TidyBoxIndex IndexOfBoxes(List<BoxD> boxes, double D)
    {
        int n = boxes.Count;
        var x0 = new double[n]; var y0 = new double[n];
        var x1 = new double[n]; var y1 = new double[n];
        for (int i = 0; i < n; i++)
        {
            x0[i] = boxes[i].X0; y0[i] = boxes[i].Y0;
            x1[i] = boxes[i].X1; y1[i] = boxes[i].Y1;
        }
        // The cell is twice D. A zero, negative, infinite or NaN D (NaN fails D > 0) falls back to
        // a cell of 1.
        double cell = D > 0 && !double.IsInfinity(D) ? 2 * D : 1;
        return new TidyBoxIndex(x0, y0, x1, y1, cell);
    }

    // per tag: whether another tag's coordinate lies within tol of its own.
    private static bool[] AlignedOn(List<TTag> tags, Func<TTag, double> v,
        double tol)
    {
        int n = tags.Count;
        var hit = new bool[n];
        // A NaN tolerance leaves every entry false.
        if (double.IsNaN(tol)) return hit;
        // neighbours within tol sit next to each other in the sorted
        // coordinate; only others count.
        var ok = new List<int>(n);
        // Tags with a NaN coordinate are left out of the scan and stay false.
        for (int i = 0; i < n; i++)
        {
            if (double.IsNaN(v(tags[i]))) continue;
            ok.Add(i);
        }
        var coord = new double[n];
        foreach (int i in ok) coord[i] = v(tags[i]);
        // Indices are sorted by coordinate, with ties broken by index, so the result does not
        // depend on sort stability.
        ok.Sort((a, b) =>
        {
            int c = coord[a].CompareTo(coord[b]);
            return c != 0 ? c : a.CompareTo(b);
        });
        // Both scans stop at the first neighbour beyond tol, which is sound because coord is
        // sorted. The same tag object listed twice does not count as its own partner.
        for (int i = 0; i < ok.Count; i++)
        {
            int a = ok[i];
            var ta = tags[a];
            bool h = false;
            for (int j = i - 1; j >= 0 && !h; j--)
            {
                int b = ok[j];
                if (Math.Abs(coord[b] - coord[a]) > tol) break;
                if (!ReferenceEquals(tags[b], ta)) h = true;
            }
            for (int j = i + 1; j < ok.Count && !h; j++)
            {
                int b = ok[j];
                if (Math.Abs(coord[b] - coord[a]) > tol) break;
                if (!ReferenceEquals(tags[b], ta)) h = true;
            }
            hit[a] = h;
        }
        return hit;
    }

    // -------------------------------------------- context build

    // Timed at the boundary; the body is MakeCtx0.
    internal static Ctx MakeCtx(TidyInput input, TidyOptions o,
        bool range = true)
    {
        long g = Stopwatch.GetTimestamp();
        // The finally block adds the elapsed ticks to PfCtx and counts the call, even when
        // MakeCtx0 throws.
        try { return MakeCtx0(input, o, range); }
        finally { TE.PfCtx += Stopwatch.GetTimestamp() - g; PfCtxN++; }
    }

    private static Ctx MakeCtx0(TidyInput input, TidyOptions o,
        bool range)
    {
        // M falls back to 1 when the input value is not positive.
        var c = new Ctx { O = o, Input = input, K = input.K,
            M = input.M > 0 ? input.M : 1, Range = range };
        double k = c.K;
        var b = o.Bubble;
        // The given bubble shape is used only when its half-width is positive and it is either
        // round or has a positive half-height. Otherwise a round bubble of diameter 8k is used.
        if (b != null && b.HW > 0 && (b.Round || b.HH > 0))
        {
            // the bubble's own shape: a round bubble uses its half-width
            // both ways and no vertical offset.
            c.Round = b.Round;
            c.HW = b.HW;
            c.HH = b.Round ? b.HW : b.HH;
            c.Dy = b.Round ? 0 : b.Dy;
            // D is twice the larger half-extent, so HW 3 and HH 2 give D 6 and R 3.
            c.D = 2 * Math.Max(c.HW, c.HH);
        }
        else
        {
            c.D = 8 * k;
            c.HW = c.HH = c.D / 2;
            c.Round = true;
        }
        c.R = c.D / 2;
        // A TagGap of 0 or more counts as set, so 0 gives touching boxes. Only a negative value
        // selects the k-based defaults.
        bool gapSet = o.TagGap >= 0;
        c.Gap = 1.0 * k;
        c.BGap = gapSet ? o.TagGap : 1.5 * k; // between boxes
        c.SGap = gapSet ? o.TagGap / 2 : 1.0 * k * 0.5; // bubble-to-line
        c.Ch = o.Corridor > 0 ? o.Corridor / 2 : 0; // wire corridor
        c.Pitch = gapSet
            ? c.D + o.TagGap // centre to centre: diameter plus gap
            : Math.Max(TE.PPitch * k, c.D + 1.5 * k);
        c.Stub = 4 * k;
        // Without options, Landing is 8k, LandMin is half of it and LandMax is TextH times it.
        double LAND = o.Landing > 0 ? o.Landing : 8 * k;
        c.Landing = LAND;
        c.Cap = 3 * c.D; // ladder top: bubble and leader read together
        c.LandMin = o.LandMin > 0 ? o.LandMin : 0.5 * LAND;
        c.LandMax = o.LandMax > 0 ? o.LandMax : TE.TextH * LAND;
        // Only "left" yields −1; any other value, including null, prefers side 1.
        c.Pref = o.Side == "left" ? -1 : 1;
        c.B = input.Bounds;
        foreach (var cw in input.Crowns ?? new List<TidyCrown>())
            c.Crowns.Add(new Crown { Id = cw.Id, X = cw.X, Y = cw.Y, R = cw.R });
        c.KeepOff = input.KeepOff ?? new List<Pt[]>();
        c.Hatches = input.Hatches ?? new List<TidyHatch>();
        // covers: the targets each covering hatch lies over, a group by
        // any of its members.
        if (input.Covers != null && input.Covers.Count > 0)
        {
            // Each cover with rings maps to the ids of targets whose point lies inside it. A group
            // joins on its first member inside. Covers without rings are skipped, and a null or
            // empty Covers leaves c.Covers as it was.
            c.Covers = new List<KeyValuePair<TidyHatch, HashSet<string>>>();
            foreach (var h in input.Covers)
            {
                if (h == null || h.Rings == null || h.Rings.Count == 0)
                    continue;
                var ids = new HashSet<string>(StringComparer.Ordinal);
                foreach (var t in input.Targets ?? new List<TidyTarget>())
                {
                    if (t == null || t.Id == null) continue;
                    if (t.Kind == TidyKind.Group && t.Members != null)
                    {
                        foreach (var m in t.Members)
                            if (m != null
                                && G.PointInRings(m.X, m.Y, h.Rings))
                            { ids.Add(t.Id); break; }
                    }
                    else if (G.PointInRings(t.X, t.Y, h.Rings))
                        ids.Add(t.Id);
                }
                c.Covers.Add(new KeyValuePair<TidyHatch, HashSet<string>>
                    (h, ids));
            }
        }
        // ink reaching past the bubble's half-width, per target.
        foreach (var t in input.Targets ?? new List<TidyTarget>())
            if (t != null && t.Id != null && t.Ink > c.HW + 1e-12)
            {
                // The dictionary is created on first need, so it holds only targets whose ink
                // reaches past HW.
                c.Ink = c.Ink ?? new Dictionary<string, double>(
                    StringComparer.Ordinal);
                c.Ink[t.Id] = t.Ink;
            }
        // Ladder values override Stub and Cap. LFrom is read afterwards, so its default of half
        // the stub follows an overridden Pref.
        if (o.Ladder != null)
        {
            if (o.Ladder.Pref > 0) c.Stub = o.Ladder.Pref;
            if (o.Ladder.To > 0) c.Cap = o.Ladder.To;
        }
        c.LFrom = o.Ladder != null && o.Ladder.From > 0
            ? o.Ladder.From : 0.5 * c.Stub;
        // grid cells: twice the bubble, at least half of M.
        c.SlackClose = c.Gap + 0.08 * c.D;
        // D 8 with M 40 gives cells of max(16, 20) = 20. The grids wrap the live collections
        // before anything below is added to them.
        double lt = Math.Max(2 * c.D, 0.5 * c.M);
        c.GB = new Grid<Bub>(c.Bubbles, lt);
        c.GS = new Grid<Seg>(c.Segs, lt);
        c.GC = new Grid<Crown>(c.Crowns, lt);

        // existing tags and their recorded runs
        int xc = 0;
        // Existing tags get owners "x#0", "x#1", and so on in input order. A box with no positive
        // extent on either axis adds no bubble, but its lines are still added.
        foreach (var e in input.Existing ?? new List<TidyExisting>())
        {
            string owner = "x#" + xc++;
            if (e.X1 > e.X0 || e.Y1 > e.Y0)
                c.Bubbles.Add(new Bub
                {
                    X = (e.X0 + e.X1) / 2, Y = (e.Y0 + e.Y1) / 2,
                    HW = Math.Abs(e.X1 - e.X0) / 2,
                    HH = Math.Abs(e.Y1 - e.Y0) / 2, Owner = owner,
                });
            if (e.Lines != null)
                foreach (var ln in e.Lines)
                    AddLine(c, ln, owner, false);
        }

        // targets under a fixed tag stay out of the open set
        var fixedIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var f in input.Fixed ?? new List<TidyFixed>())
            fixedIds.Add(f.TargetId);
        var open = new List<TidyTarget>();
        foreach (var t in input.Targets)
            if (!fixedIds.Contains(t.Id)) open.Add(t);

        // normalised open targets
        c.Targets = BuildTargets(c, open);
        // Each target's wire paths become wire segments owned by the target id.
        foreach (var tg in c.Targets)
            if (tg.Wire != null)
                foreach (var p in tg.Wire)
                    AddLine(c, p, tg.Id, true);
        // Each fixed tag is matched to the first target with its id, and unmatched ones are
        // skipped. It is evaluated in keep mode at its own X,Y, seeded from the pole (area) or
        // first anchor, then committed and marked Kept, so ScoreOf leaves it out of the range,
        // landing and clash rows.
        foreach (var f in input.Fixed ?? new List<TidyFixed>())
        {
            TidyTarget t = null;
            foreach (var x in input.Targets)
                if (x.Id == f.TargetId)
                {
                    t = x;
                    break;
                }
            if (t == null) continue;
            var tg = NormTarget(c, t);
            var seed = tg.Kind == "area" ? tg.Pole : tg.Anchors[0];
            var ev = EvalTag(c, tg, f.X, f.Y, seed, "h", new Head
            {
                Mode = "keep", Side = c.Pref, NoStretch = true
            }, 0);
            var tagf = Commit(c, ev, "kept as drawn");
            tagf.Kept = true;
        }
        // the row-and-column map, only when square rows are asked for.
        if (o.SquareRows)
            c.RowMap = TidyRows.Detect(input.Targets);
        return c;
    }

    // a path's segments, no arrowhead.
    internal static void AddLine(Ctx c, IList<Pt> pts, string owner,
        bool wire)
    {
        AddLine(c, pts, owner, wire, false);
    }

    // `arrowLast` flags the final segment of a non-wire path as the
    // arrowhead.
    internal static void AddLine(Ctx c, IList<Pt> pts, string owner,
        bool wire, bool arrowLast)
    {
        // n points give n−1 segments, and fewer than two give none. With three points and
        // arrowLast, only the segment with i = 1 (i + 2 == 3) is the arrow.
        for (int i = 0; i + 1 < pts.Count; i++)
            c.Segs.Add(new Seg { A = pts[i], B = pts[i + 1], Owner = owner,
                Wire = wire, Arrow = arrowLast && !wire && i + 2 == pts.Count });
    }

    /// <summary>
    /// These five counts are restored by Rollback. Truncating back to them is only correct when
    /// everything since Mark was appended at the end, with no removals in between.
    /// </summary>
    internal static int[] Mark(Ctx c) =>
        new[] { c.Bubbles.Count, c.Segs.Count, c.Tags.Count,
                c.Rails, c.Rows };

    internal static void Rollback(Ctx c, int[] m)
    {
        c.Bubbles.Truncate(m[0]);
        c.Segs.Truncate(m[1]);
        if (m[2] < c.Tags.Count)
            c.Tags.RemoveRange(m[2], c.Tags.Count - m[2]);
        c.Rails = m[3];
        c.Rows = m[4];
    }

    // remove every bubble/segment/tag whose owner is in `ids`.
    internal static void RemoveOwners(Ctx c, HashSet<string> ids)
    {
        // Bubbles and segments are matched by Owner and tags by Id, so a tag's Id is the owner key
        // of its marks.
        c.Bubbles.RemoveWhere(q => ids.Contains(q.Owner));
        c.Segs.RemoveWhere(s => ids.Contains(s.Owner));
        c.Tags.RemoveAll(t => ids.Contains(t.Id));
    }

    // take out the marks a tag group owns, in insertion order, noting
    // the tag slots -- so they can be put back exactly where they were.
    internal static Kept TakeOut(Ctx c, HashSet<string> ids)
    {
        var k = new Kept
        {
            Bubbles = c.Bubbles.L.FindAll(q => ids.Contains(q.Owner)),
            Segs = c.Segs.L.FindAll(s => ids.Contains(s.Owner)),
            Tags = c.Tags.FindAll(t => ids.Contains(t.Id)),
        };
        // At lists the removed tags' slots in ascending order, matching the order of Tags.
        k.At = new List<int>();
        for (int i = 0; i < c.Tags.Count; i++)
            if (ids.Contains(c.Tags[i].Id)) k.At.Add(i);
        RemoveOwners(c, ids);
        return k;
    }

    internal static void PutBack(Ctx c, Kept k)
    {
        // Everything is appended at the end, so the tags' former positions are not restored;
        // PutBackInPlace restores them.
        c.Bubbles.AddRange(k.Bubbles);
        c.Segs.AddRange(k.Segs);
        c.Tags.AddRange(k.Tags);
    }

    // put a tag group back at the slots it had, so a retracted attempt
    // leaves the tag order untouched.
    internal static void PutBackInPlace(Ctx c, Kept k)
    {
        c.Bubbles.AddRange(k.Bubbles);
        c.Segs.AddRange(k.Segs);
        for (int i = 0; i < k.Tags.Count; i++)
        {
            // Inserting in ascending slot order rebuilds the indices. From [a,X,b,Y] with At
            // [1,3], the list left is [a,b]; X goes to 1 giving [a,X,b], then Y goes to 3. A
            // missing or short At appends, and slots are clamped to the current count.
            int at = k.At != null && i < k.At.Count ? k.At[i] : c.Tags.Count;
            c.Tags.Insert(Math.Min(at, c.Tags.Count), k.Tags[i]);
        }
    }

    private static List<Bub> NearB(Ctx c, double x0, double y0, double x1,
        double y1) => c.GB.Near(x0, y0, x1, y1);

    private static List<Seg> NearS(Ctx c, double x0, double y0, double x1,
        double y1) => c.GS.Near(x0, y0, x1, y1);

    // crowns from the grid cells the box reaches.
    private static List<Crown> NearC(Ctx c, double x0, double y0, double x1,
        double y1) => c.GC.Near(x0, y0, x1, y1);

    // -------------------------------------------- line geometry

    private static void SegBox(Pt a, Pt b, double e, out double x0,
        out double y0, out double x1, out double y1)
    {
        // This is the segment's bounding box grown by e on every side.
        x0 = Math.Min(a.X, b.X) - e;
        y0 = Math.Min(a.Y, b.Y) - e;
        x1 = Math.Max(a.X, b.X) + e;
        y1 = Math.Max(a.Y, b.Y) + e;
    }

    // -------------------------------------------- area targets

    private static void AreaAnchors(Ctx c, List<Pt[]> rings,
        out List<Anc> use, out Anc pole, out List<Anc> ring)
    {
        var pts = new List<Pt>();
        foreach (var r in rings) pts.AddRange(r);
        var bb = G.BBoxOf(pts, 0);
        double Area = G.RingsArea(rings);
        // inset is the largest of 0.3M, 1.2K and √(Area/160); an area of 16000 gives 10. use0 is
        // called with ctHold as the depth floor and inset as the step.
        double inset = Math.Max(0.3 * c.M, Math.Max(1.2 * c.K,
            Math.Sqrt(Area / 160.0)));
        double ctHold = Math.Max(StackShare * c.M, 1.2 * c.K);
        // grid samples at the inset pace, at least ctHold deep; samples
        // under a crown are marked.
        var use0 = new Func<double, double, List<Anc>>((ins, st) =>
        {
            // A non-positive or NaN step, or an infinite box from an empty point list, yields no
            // samples. cap limits the grid to 40000 steps in total.
            var L = new List<Anc>();
            if (!(st > 0) || double.IsInfinity(bb.X0)) return L;
            int cap = 0;
            for (double y = bb.Y0 + st / 2; y < bb.Y1 && cap < 40000; y += st)
                for (double x = bb.X0 + st / 2; x < bb.X1 && cap < 40000;
                     x += st, cap++)
                    if (G.PointInRings(x, y, rings))
                    {
                        // Only samples at least ins from the ring boundary are kept. A sample is
                        // marked Under when it lies within a nearby crown's radius plus 0.1M.
                        double g = G.RingsDist(x, y, rings);
                        if (g < ins) continue;
                        bool und = false;
                        foreach (var cw in NearC(c, x - 0.1 * c.M,
                            y - 0.1 * c.M, x + 0.1 * c.M, y + 0.1 * c.M))
                            if (G.Dist(x, y, cw.X, cw.Y)
                                < cw.R + 0.1 * c.M)
                            { und = true; break; }
                        L.Add(new Anc
                        {
                            X = x, Y = y, R = 0, Depth = g, Under = und,
                        });
                    }
            return L;
        })(ctHold, inset);
        // Samples clear of crowns are preferred; if all are under crowns, all are kept.
        use = use0.FindAll(p => !p.Under);
        if (use.Count == 0) use = use0;
        if (use.Count == 0)
        {
            // the first ring's vertex mean, when it lies inside.
            double cx = 0, cy = 0;
            // This is the vertex mean of the first ring, used only when it lies inside the rings.
            var r0 = rings[0];
            for (int i = 0; i < r0.Length; i++) { cx += r0[i].X; cy += r0[i].Y; }
            cx /= r0.Length; cy /= r0.Length;
            if (G.PointInRings(cx, cy, rings))
                use.Add(new Anc { X = cx, Y = cy, R = 0,
                    Depth = G.RingsDist(cx, cy, rings) });
        }
        if (use.Count == 0)
        {
            // halving sweeps over the whole box, capped.
            for (double st = inset / 2; st > 0.0001 * c.M && use.Count == 0;
                 st /= 2)
            {
                // Each sweep halves the step, starting at inset/2, and ignores depth. The loop
                // ends at the first step that finds any inside point, or once the step falls to
                // 0.0001M.
                int cap = 0;
                for (double y = bb.Y0 + st / 2; y < bb.Y1 && cap < 40000; y += st)
                    for (double x = bb.X0 + st / 2; x < bb.X1 && cap < 40000;
                         cap++, x += st)
                        if (G.PointInRings(x, y, rings))
                            use.Add(new Anc { X = x, Y = y, R = 0,
                                Depth = G.RingsDist(x, y, rings) });
            }
            // a degenerate ring carries ONE deepest interior sample.
            if (use.Count > 1)
            {
                // Only the deepest sample is kept, the first one on ties.
                var deep = use[0];
                foreach (var p in use) if (p.Depth > deep.Depth) deep = p;
                use = new List<Anc> { deep };
            }
            // the sweep can still come back empty on a degenerate ring:
            // nudge each edge's midpoint along its normals until a point
            // lies inside.
            if (use.Count == 0)
            {
                // For each non-degenerate edge, the midpoint is moved 0.001M and then 0.01M along
                // both normals. The first point inside is taken, with the offset as its depth.
                var V = rings[0];
                for (int i = 0; i < V.Length && use.Count == 0; i++)
                {
                    var a = V[i]; var b = V[(i + 1) % V.Length];
                    double mx = (a.X + b.X) / 2, my = (a.Y + b.Y) / 2;
                    double ex = b.X - a.X, ey = b.Y - a.Y;
                    double el = Math.Sqrt(ex * ex + ey * ey);
                    if (el < 1e-12) continue;
                    foreach (double off in new[] { 0.001 * c.M, 0.01 * c.M })
                        foreach (int sg in new[] { 1, -1 })
                        {
                            double nx = mx - sg * ey / el * off;
                            double ny = my + sg * ex / el * off;
                            if (use.Count == 0 && G.PointInRings(nx, ny, rings))
                                use.Add(new Anc { X = nx, Y = ny, R = 0,
                                    Depth = off });
                        }
                }
            }
            // only a ring that STILL holds no point reaches the vertex
            // fallback below.
            if (use.Count == 0)
                use.Add(new Anc { X = rings[0][0].X, Y = rings[0][0].Y,
                    R = 0, Depth = 0 });
        }
        // cap the spot count by sampling the list at an even stride.
        int spotCap = c.O != null && c.O.AreaSpots > 0 ? c.O.AreaSpots : 60;
        // The default cap is 60 spots. 150 spots give a stride of 2.5, taking indices 0, 2, 5, 7,
        // 10, and so on, until 60 are held.
        if (use.Count > spotCap)
        {
            var samp = new List<Anc>();
            double f = (double)use.Count / spotCap;
            for (double x = 0; x < use.Count && samp.Count < spotCap; x += f)
                samp.Add(use[(int)x]);
            use = samp;
        }
        // The pole is the deepest spot, the first one on ties.
        pole = use[0];
        foreach (var p in use) if (p.Depth > pole.Depth) pole = p;
        {
            // Spots with depth at most ctHold + 1.6·inset form the ring.
            double ctLim = ctHold + 1.6 * inset;
            ring = use.FindAll(p => p.Depth <= ctLim);
            // with no shallow sample the ring is every spot.
            if (ring.Count == 0) ring = use;
        }
    }

    // -------------------------------------------- ordering helpers

    // a tour of several spots: start at the spot farthest from their
    // centre, nearest neighbour from there, then 2-opt with the start
    // pinned and the far end open. two or fewer come back as they are.
    internal static List<Anc> OrderChain(List<Anc> ms)
    {
        int n = ms.Count;
        // The returned list is new, but it holds the same Anc objects.
        if (n <= 2) return new List<Anc>(ms);
        double cx = 0, cy = 0;
        foreach (var m in ms) { cx += m.X; cy += m.Y; }
        cx /= n; cy /= n;
        // The start is the spot farthest from the centroid, the first one on ties.
        int start = 0;
        for (int i = 1; i < n; i++)
            if (G.Dist(ms[i].X, ms[i].Y, cx, cy)
                > G.Dist(ms[start].X, ms[start].Y, cx, cy)) start = i;
        var used = new bool[n];
        var order = new List<Anc> { ms[start] };
        used[start] = true;
        // A greedy nearest-neighbour step appends the closest unused spot each time.
        for (int step = 1; step < n; step++)
        {
            var last = order[step - 1];
            int bi = -1;
            double bd = double.PositiveInfinity;
            for (int j = 0; j < n; j++)
                if (!used[j])
                {
                    double d = G.Dist(last.X, last.Y, ms[j].X, ms[j].Y);
                    if (d < bd) { bd = d; bi = j; }
                }
            used[bi] = true;
            order.Add(ms[bi]);
        }
        // an open end counts nothing.
        Func<Anc, Anc, double> Len = (a, b) => a == null || b == null
            ? 0 : G.Dist(a.X, a.Y, b.X, b.Y);
        bool improved = true;
        // Reversals begin at i + 1, so order[0] never moves. The loop runs at most 60 rounds and
        // stops after a round with no gain larger than 1e-9.
        for (int round = 0; improved && round < 60; round++)
        {
            improved = false;
            for (int i = 0; i < n - 2; i++)
                for (int k = i + 2; k < n; k++)
                {
                    var a = order[i]; var b = order[i + 1];
                    var cpt = order[k];
                    var d = k + 1 < n ? order[k + 1] : null;
                    double oldLen = Len(a, b) + Len(cpt, d);
                    double newLen = Len(a, cpt) + Len(b, d);
                    if (newLen < oldLen - 1e-9)
                    {
                        order.Reverse(i + 1, k - i);
                        improved = true;
                    }
                }
        }
        return order;
    }
}
