using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Follow;
using Clipper2Lib;

namespace LandscapeSuite.Core.Lay
{
    /// <summary>
    /// The courses from the drawn shape outward. Each ring walks the whole edge, turning corners, around what the last one left, at a width
    /// it says. Then the middle it leaves. It was a straight edge walk until someone drew a circle: a circle has no end to the course that
    /// runs along it, so there is nothing to hold the ring together. It is measured with circular arithmetic instead (the same as the same
    /// arc the drawing could already draw).
    /// </summary>
    public static class ShapeRings
    {
        const int Prec = 2;
        public const int MaxRings = 6;

        public const int MaxCourses = 60;

        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// The module that is actually laid. Some courses are never laid one unit to the course (a domino paver is turned the long way and
        /// two go together). What that ring lines up on must be the size of the tile that is laid, or the joint comes out a long way off.
        /// </summary>
        public static FollowUnit UnitOf(LaySpec s, BorderLay lay)
        {
            FollowUnit u = FollowCount.UnitOf(s);
            if (u == null) return null;
            if (lay == BorderLay.Stretcher && u.Rect)
            {
                // A rectangular tile laid as a stretcher has length and width swapped. Everything
                // else on the unit is carried over unchanged.
                return new FollowUnit { L = u.W, W = u.L, Gap = u.Gap, Bond = u.Bond, JointMax = u.JointMax };
            }
            return u;
        }

        /// <summary>
        /// The way a course is laid: what the ring says, else a soldier course for a tile whose long side is at most 200, and a stretcher
        /// for anything longer or without a size.
        /// </summary>
        public static BorderLay LayOf(RingIn r)
        {
            if (r != null && r.Lay.HasValue) return r.Lay.Value;
            double longside = r == null || r.Spec == null ? 0 : Math.Max(r.Spec.L, r.Spec.W);
            // An explicit lay always wins. Otherwise a 200x100 tile is a soldier, while a 300x150
            // tile, or one with no size, is a stretcher.
            return longside > 0 && longside <= 200 ? BorderLay.Soldier : BorderLay.Stretcher;
        }

        public static double Width(RingIn r)
        {
            if (r == null || r.Spec == null) return 0;
            FollowUnit u = UnitOf(r.Spec, LayOf(r));
            // Courses below 1 count as one course. The width is the courses times the unit depth
            // D.
            return u == null ? 0 : Math.Max(1, r.Courses) * u.D;
        }

        /// <summary>
        /// The courses of the shape, in order outward, each with its own width.
        /// </summary>
        public static RingsPlan Plan(IList<LayPt> shapeMm, ShapeArc circle, IList<RingIn> rings)
        {
            RingsPlan plan = new RingsPlan();
            if (shapeMm == null || shapeMm.Count < 3) return plan;
            rings = rings ?? new List<RingIn>();

            plan.Round = circle != null && circle.R > 0 && IsCircle(shapeMm, circle);
            if (plan.Round) { plan.Centre = circle.C; plan.Radius = circle.R; }

            // Ccw may reverse the list in place, so it is handed a copy, which leaves the caller's
            // shape untouched.
            List<LayPt> loop = Ccw(shapeMm.ToList());
            double ro = plan.Round ? circle.R : double.NaN;
            bool gone = false;

            for (int n = 0; n < rings.Count && n < MaxRings; n++)
            {
                RingIn r = rings[n];
                // Courses is clamped to the range 1 to MaxCourses. Width clamps only the lower
                // end.
                RingOut o = new RingOut { Index = n, With = r.With ?? "", Name = r.Name ?? "", Courses = Math.Max(1, Math.Min(MaxCourses, r.Courses)), Lay = LayOf(r) };
                plan.Rings.Add(o);
                // The checks run in order: no room, then no item, then no size. A refused ring
                // still takes its place and index in plan.Rings.
                if (gone) { o.Refused = "no room: a ring before it reaches the centre"; continue; }
                if (r.Spec == null || !LayPattern.Module(r.Spec).Fits) { o.Refused = "no item picked: pick what it is laid in"; continue; }
                FollowUnit unit = UnitOf(r.Spec, o.Lay);
                if (unit == null || !(unit.D > 0)) { o.Refused = "its tile has no size"; continue; }

                double gw = o.Courses * unit.D;
                o.WidthMm = gw;

                List<LayPt> inner = null;
                double rin = 0;
                if (plan.Round)
                {
                    o.ROut = ro;
                    // The radius steps inward by the full ring width. Example: ro 1000 with 3
                    // courses of D 100 leaves rin 700, and the next ring starts at 700.
                    rin = ro - gw;
                    // A ring is refused room for another once the radius left is under one tile
                    // depth. That ring is marked as running to the centre, and every later ring is
                    // refused. Example: with ro 500, gw 400 and D 200, rin is 100, which is under
                    // 200, so the ring goes to the centre.
                    if (rin < unit.D - 1e-6) { gone = true; o.ToCentre = true; o.RIn = 0; }
                    else { o.RIn = rin; inner = LayShapes.Circle(circle.C, rin); }
                    o.Loops.Add(LayShapes.Circle(circle.C, ro));
                    if (inner != null) o.Loops.Add(Cw(inner));
                    ro = rin;
                }
                else
                {
                    PathsD subj = new PathsD();
                    subj.Add(Path(loop));
                    // A negative delta shrinks the loop inward by the ring width. It uses mitred
                    // corners limited to 4, 2 decimal places, and an arc tolerance of 0.25.
                    PathsD inf = Clipper.InflatePaths(subj, -gw, JoinType.Miter, EndType.Polygon, 4.0, 2, 0.25);
                    // The union merges whatever the shrink left. If the inset splits the shape,
                    // only the largest piece is kept as the next base, and smaller islands are
                    // dropped.
                    PathsD uni = Clipper.Union(inf, null, FillRule.NonZero, Prec);
                    PathD biggest =
                        uni.Where(p => p.Count >= 3).OrderByDescending(p => Math.Abs(Clipper.Area(p))).FirstOrDefault();
                    o.Loops.Add(loop.ToList());
                    // If the inner piece is smaller than one tile's square (D squared), the ring
                    // fills to the middle. The loop is then not advanced.
                    if (biggest == null || Math.Abs(Clipper.Area(biggest)) < unit.D * unit.D) { gone = true; o.ToCentre = true; }
                    else { inner = Ccw(biggest.Select(v => new LayPt(v.x, v.y)).ToList()); o.Loops.Add(Cw(inner)); }
                }
                // The ring area is the outer loop minus the inner one, or the whole outer loop
                // when it runs to the centre. Example: radii 1000 and 700 give about 3.14e6 −
                // 1.54e6 ≈ 1.60e6 mm².
                o.AreaMm2 = Math.Abs(LayMath.Area(o.Loops[0])) - (o.Loops.Count > 1 ? Math.Abs(LayMath.Area(o.Loops[1])) : 0);

                FollowLay lay = FollowEngine.Lay(new FollowInput
                {
                    Loops = o.Loops.Cast<IList<LayPt>>().ToList(),
                    Unit = unit,
                    Curves = r.Curves,
                    AllEdges = true,
                    NoGraph = true
                });
                o.Laid = lay;
                o.Unit = unit;
                foreach (FollowPiece p in lay.Pieces)
                {
                    if (p.Centre) o.CentreStones++;
                    else if (p.Kind == FollowKind.Full) o.Whole++;
                    else if (p.Kind == FollowKind.Taper) o.Tapered++;
                    else o.Cut++;
                }
                o.Open = lay.Open;
                List<FollowCourse> infos = lay.Families.SelectMany(f => f.Info).ToList();
                // In ring mode with more than one course, the course list is reversed before it is
                // copied. CourseWhole and CoursePieces follow that reversed order.
                if (lay.Mode == FollowMode.Ring && infos.Count > 1) infos.Reverse();
                foreach (FollowCourse info in infos)
                {
                    o.CourseWhole.Add(info.Whole);
                    o.CoursePieces.Add(info.N);
                }

                // After a ring reaches the centre, the loop stays at the last real inner outline.
                // No middle is then reported.
                if (!gone) loop = inner;
            }

            // There is a middle only when no ring reached the centre. Its area is that of the last
            // inner loop.
            if (!gone) { plan.Middle = new List<List<LayPt>> { loop.ToList() }; plan.MiddleMm2 = Math.Abs(LayMath.Area(loop)); }
            return plan;
        }

        /// <summary>
        /// The real boundary and the rings laid on it. Where the picture was laid on is not a circle exactly, and laying on the circle drew
        /// rings floating off the ground. That border is kept by Base at every length, so the reading (Figure, whose rings it answers) has
        /// been honest for two versions while the page showed floating roses. The round base becomes the true circle again only when the
        /// loop is one (IsCircle, no wider than it is deep).
        /// </summary>
        public static RingsPlan PlanOn(IList<LayPt> drawnMm, IEnumerable<IList<LayPt>> cutOutlineMm, IEnumerable<ShapeArc> arcs, IList<RingIn> rings,
                                       out List<LayPt> baseMm, out ShapeArc round)
        {
            bool clipped;
            baseMm = Base(drawnMm, cutOutlineMm, out clipped);
            // A base that was clipped by the outline is never treated as round.
            round = clipped || baseMm.Count < 3 ? null : RoundOf(baseMm, arcs);
            return baseMm.Count >= 3 ? Plan(baseMm, round, rings) : new RingsPlan();
        }

        /// <summary>
        /// Where the courses meet, like a picture frame, on every ring. What has to be cut to those angles in a yard. The mitre of the edge is
        /// FollowEngine's: exactly the angle the saw is set to, so the joint is a clean seam of one weathering width against the neighbouring
        /// edge tile. For the joint the mitre is inflated by the grout space, so the two stones abut rather than touch. Every sawtooth course is
        /// reported, as a joint between two of the courses it is cut from, whatever the browser's threshold for a visible joint is.
        /// </summary>
        public static List<List<LayPt[]>> Joints(RingsPlan plan)
        {
            List<List<LayPt[]>> all = new List<List<LayPt[]>>();
            if (plan == null) return all;
            foreach (RingOut r in plan.Rings)
            {
                List<LayPt[]> list = new List<LayPt[]>();
                // Refused rings still get an empty list, so the joint lists line up with
                // plan.Rings by index.
                if (r.Laid != null && r.Refused == null)
                {
                    foreach (LayPt[] j in FollowJoints.Joints(r.Laid, r.Loops.Cast<IList<LayPt>>(), 1.0, r.Unit != null ? r.Unit.Gap : 0))
                    {
                        // Null joints and joints with fewer than two points are skipped.
                        if (j != null && j.Length >= 2) list.Add(j);
                    }
                    foreach (List<LayPt> tooth in r.Laid.Saw)
                    {
                        if (tooth == null) continue;
                        // Each sawtooth polyline is split into separate two-point segments.
                        for (int i = 0; i + 1 < tooth.Count; i++) list.Add(new[] { tooth[i], tooth[i + 1] });
                    }
                }
                all.Add(list);
            }
            return all;
        }

        /// <summary>
        /// Whose path the courses are hung on. The drawing is what is measured (its area, its centre, its round edge), and what is there to be
        /// made. When the picture was laid on pavers the drawn edge cuts the pavers (a radius drawn for a curve is easy, for every stone on it is
        /// twenty cuts in the yard), so the courses are hung on what was laid instead, the same shape the courses with pavers on them are laid on.
        /// </summary>
        public static List<LayPt> Base(IList<LayPt> drawnMm, IEnumerable<IList<LayPt>> outlineMm, out bool clipped)
        {
            clipped = false;
            if (drawnMm == null || drawnMm.Count < 3) return new List<LayPt>();
            PathsD cut = new PathsD();
            if (outlineMm != null)
                foreach (IList<LayPt> l in outlineMm)
                    if (l != null && l.Count >= 3) cut.Add(Path(l));
            if (cut.Count == 0) return drawnMm.ToList();
            PathsD one = new PathsD();
            one.Add(Path(drawnMm));
            // The outline loops are unioned first, so overlapping ones count once.
            PathsD kept = Clipper.Intersect(one, Clipper.Union(cut, null, FillRule.NonZero, Prec), FillRule.NonZero, Prec);
            double whole = Math.Abs(LayMath.Area(drawnMm));
            // The 0.999 factor absorbs rounding from the 2-decimal clip. An outline covering all
            // the drawing leaves the drawing as it was.
            if (kept.Sum(p => Math.Abs(Clipper.Area(p))) >= 0.999 * whole) return drawnMm.ToList(); // nothing went past it: keep the drawing
            clipped = true;
            // When the clip leaves several pieces, only the largest becomes the base.
            PathD biggest = kept.OrderByDescending(p => Math.Abs(Clipper.Area(p))).FirstOrDefault();
            return biggest == null ? new List<LayPt>() : biggest.Select(v => new LayPt(v.x, v.y)).ToList();
        }

        /// <summary>
        /// The strip the rings do not lay. Where the picture was laid on pavers, the base is clipped at the sectioned outline's A, so the pavers
        /// on the outside are what the courses pass over, but the part of the picture that is on the ground and left of the run what was laid
        /// did not have is still there to be paved. 60x30 to a spec of 60x60 leaves a 30 wide strip of picture every course ran past, and it
        /// was laid as nothing. It is the laid outline's part outside the base, with slivers too thin to lay dropped.
        /// </summary>
        public static List<List<LayPt>> GivenBits(IList<LayPt> baseMm, IEnumerable<IList<LayPt>> outlineMm)
        {
            List<List<LayPt>> bits = new List<List<LayPt>>();
            if (baseMm == null || baseMm.Count < 3 || outlineMm == null) return bits;
            PathsD cut = new PathsD();
            foreach (IList<LayPt> l in outlineMm)
                if (l != null && l.Count >= 3) cut.Add(Path(l));
            PathsD cutAll = Clipper.Union(cut, null, FillRule.NonZero, Prec);
            PathsD inBase = new PathsD();
            inBase.Add(Path(baseMm));
            // What remains is the outline area lying outside the base.
            PathsD strip = Clipper.Difference(cutAll, inBase, FillRule.NonZero, Prec);
            foreach (PathD s in strip)
                if (s.Count < 3) continue;
                else
                {
                    List<LayPt> b = s.Select(v => new LayPt(v.x, v.y)).ToList();
                    double area = Math.Abs(Clipper.Area(s));
                    double per = 0; for (int i = 0; i < b.Count; i++) per += (b[(i + 1) % b.Count] - b[i]).Length;
                    // 2·area/perimeter is about the width of a long thin strip, and strips 1 mm
                    // wide or less are dropped. Example: a 1000 x 0.8 strip gives 1600/2001.6 ≈
                    // 0.8, so it is dropped.
                    if (area <= 1 || per <= 0 || 2 * area / per <= 1) continue; // a sliver no lay makes into anything
                    bits.Add(b);
                }
            return bits;
        }

        /// <summary>
        /// Units out of the loops. The ring courses run (and are laid) in the drawing's own paths, so only the answer's plan outlines
        /// (Profile.Loops) are turned into units here.
        /// </summary>
        public static List<List<LayPt>> ToUnits(IEnumerable<List<LayPt>> loops, double mmPerU)
        {
            return loops.Select(l => LayShapes.ToUnits(l, mmPerU)).ToList();
        }

        /// <summary>
        /// One course, for the screen.
        /// </summary>
        public static string Words(RingOut r)
        {
            if (r == null) return "";
            // An unnamed ring shows a 1-based number, so Index 0 reads "Ring 1".
            string n = string.IsNullOrEmpty(r.Name) ? "Ring " + (r.Index + 1).ToString(Inv) : r.Name;
            if (r.Refused != null) return n + ": " + r.Refused;
            List<string> parts = new List<string>();
            if (r.Whole > 0) parts.Add(r.Whole.ToString("N0", Inv) + " whole");
            if (r.Tapered > 0) parts.Add(r.Tapered.ToString("N0", Inv) + " tapered");
            if (r.Cut > 0) parts.Add(r.Cut.ToString("N0", Inv) + " cut");
            if (r.CentreStones > 0) parts.Add("centre stone " + r.CentreStones.ToString(Inv));
            // A ring with no counted pieces reads "nothing laid".
            return n + " · " + r.Courses.ToString(Inv) + (r.Courses == 1 ? " course" : " courses")
                   + (r.ToCentre ? " to the centre" : "") + " · " + (parts.Count > 0 ? String.Join(" + ", parts.ToArray()) : "nothing laid");
        }

        // ---- shape helpers ----

        public static bool IsCircle(IList<LayPt> loop, ShapeArc c)
        {
            // Fewer than 8 points is never taken as a circle, whatever the radius.
            if (loop == null || loop.Count < 8 || c == null || !(c.R > 0)) return false;
            // The tolerance is 0.6 mm, or 0.1% of the radius once that is larger. Example: R 300
            // gives 0.6, and R 2000 gives 2.0.
            double tol = Math.Max(0.6, c.R * 0.001);
            return loop.All(p => Math.Abs((p - c.C).Length - c.R) <= tol);
        }

        /// <summary>
        /// Which arc the loop is: the same circle every stage holds the drawing to.
        /// </summary>
        public static ShapeArc RoundOf(IList<LayPt> loopMm, IEnumerable<ShapeArc> arcs)
        {
            if (arcs == null) return null;
            foreach (ShapeArc a in arcs)
                if (a != null && IsCircle(loopMm, a)) return a;
            return null;
        }

        static List<LayPt> Ccw(List<LayPt> l) { if (LayMath.Area(l) < 0) l.Reverse(); return l; }
        /// <summary>
        /// Unlike Ccw, Cw always copies, so the inner loop kept for the next ring stays
        /// counter-clockwise.
        /// </summary>
        static List<LayPt> Cw(List<LayPt> l) { List<LayPt> c = l.ToList(); if (LayMath.Area(c) > 0) c.Reverse(); return c; }
        static PathD Path(IEnumerable<LayPt> l) { PathD p = new PathD(); foreach (LayPt q in l) p.Add(new PointD(q.X, q.Y)); return p; }
    }

    /// <summary>
    /// One fit set: the worst fraction found, the line that holds it up, what fixes it and what is needed, and whether it fits.
    /// </summary>
    public sealed class SetFit
    {
        public double Worst;
        public string Short;
        public string Fix;
        public string Need;
        public bool Fits = true;
    }

}
