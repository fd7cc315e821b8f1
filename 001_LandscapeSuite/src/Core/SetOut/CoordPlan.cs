/*
 * Moves coordinate tags between world coordinates and a rotated or skewed planning frame so a
 * layout pass can run on them. Input maps anchors, point markers, round obstacles, boxes and lines
 * into the frame. It sizes a site box around the anchors and keeps only the obstacles that overlap
 * it. SpacingTags turns laid tags and those obstacles into bubble quads and leader segments for a
 * spacing pass. Back maps laid tags back to world coordinates, and LandingDir reads a direction
 * from the frame, so both should get the same Frame that Input used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Annotation.Tidy;

namespace LandscapeSuite.Core.SetOut
{
    public static class CoordPlan
    {
        /// <summary>
        /// This is the radius of each anchor and point marker before scaling. Input multiplies it
        /// by K, so K = 2 gives a radius of 1.0.
        /// </summary>
        public const double PointMm = 0.5;
        /// <summary>
        /// The frame holds two unit axis vectors. A point's frame coordinates are its dot products
        /// with them, so for orthonormal axes To and From undo each other exactly.
        /// </summary>
        public sealed class Frame
        {
            private readonly double ax, ay, bx, by;
            public Frame(double ux, double uy, double vx, double vy)
            {
                double a = Math.Sqrt(ux * ux + uy * uy);
                double b = Math.Sqrt(vx * vx + vy * vy);
                // A zero-length axis would divide by zero below, so either one makes the whole
                // frame the identity.
                if (a < 1e-12 || b < 1e-12) { ax = 1; ay = 0; bx = 0; by = 1; return; }
                ax = ux / a; ay = uy / a; bx = vx / b; by = vy / b;
            }
            /// <summary>
            /// Rotates both axes counter-clockwise by deg degrees. For example, Turned(90) has x
            /// axis (0, 1), so world point (0, 1) reads as (1, 0).
            /// </summary>
            public static Frame Turned(double deg)
            {
                double t = deg * Math.PI / 180.0;
                return new Frame(Math.Cos(t), Math.Sin(t), -Math.Sin(t), Math.Cos(t));
            }
            public Pt To(double wx, double wy)
            {
                return new Pt(wx * ax + wy * ay, wx * bx + wy * by);
            }
            /// <summary>
            /// Undoes To by solving the 2x2 system whose rows are the axes. Parallel axes leave no
            /// inverse, so the point is returned unchanged.
            /// </summary>
            public void From(Pt p, out double wx, out double wy)
            {
                double det = ax * by - ay * bx;
                if (Math.Abs(det) < 1e-15) { wx = p.X; wy = p.Y; return; }
                wx = (by * p.X - ay * p.Y) / det;
                wy = (-bx * p.X + ax * p.Y) / det;
            }
            public void XAxis(out double x, out double y) { x = ax; y = ay; }
        }
        /// <summary>
        /// Non-positive k or m fall back to 1, and null options fall back to defaults. Bounds comes
        /// from the anchors alone, before any obstacle is read, so obstacles far from every anchor
        /// are dropped and never widen the site.
        /// </summary>
        public static TidyInput Input(IList<CoordAnchor> targets, IList<double[]> points, IList<double[]> crowns, IList<double[]> boxes, IList<double[]> lines, Frame f, double k, double m, TidyOptions o)
        {
            if (f == null) f = new Frame(1, 0, 0, 1);
            var inp = new TidyInput { K = k > 0 ? k : 1, M = m > 0 ? m : 1, O = o ?? new TidyOptions() };
            double pr = PointMm * inp.K;
            if (targets != null) foreach (CoordAnchor a in targets)
            {
                if (a == null) continue;
                Pt p = f.To(a.X, a.Y);
                inp.Targets.Add(new TidyTarget { Id = a.Id, Code = "coord", Kind = TidyKind.Block, X = p.X, Y = p.Y, R = pr });
            }
            inp.Bounds = Site(inp.Targets, inp.O);
            BoxD site = inp.Bounds;
            // The id counter advances only for markers that are kept, so ids run pt#0, pt#1 and
            // onward without gaps.
            if (points != null) { int i = 0; foreach (double[] p in points) if (p != null && p.Length >= 2) { Pt w = f.To(p[0], p[1]); if (Meets(site, w.X - pr, w.Y - pr, w.X + pr, w.Y + pr)) inp.Crowns.Add(new TidyCrown { Id = "pt#" + (i++), X = w.X, Y = w.Y, R = pr }); } }
            // A negative crown radius is clamped to zero before the overlap test.
            if (crowns != null) { int i = 0; foreach (double[] c in crowns) if (c != null && c.Length >= 3) { Pt w = f.To(c[0], c[1]); double r = Math.Max(0.0, c[2]); if (Meets(site, w.X - r, w.Y - r, w.X + r, w.Y + r)) inp.Crowns.Add(new TidyCrown { Id = "obs#" + (i++), X = w.X, Y = w.Y, R = r }); } }
            if (boxes != null) foreach (double[] q in boxes)
            {
                if (q == null || q.Length < 4) continue;
                // The box's four world corners are mapped into the frame and then enclosed by
                // their min and max. In a rotated frame the box therefore grows rather than
                // shrinks.
                Pt a = f.To(q[0], q[1]), b = f.To(q[2], q[1]), c = f.To(q[2], q[3]), d = f.To(q[0], q[3]);
                var e = new TidyExisting { X0 = Math.Min(Math.Min(a.X, b.X), Math.Min(c.X, d.X)), X1 = Math.Max(Math.Max(a.X, b.X), Math.Max(c.X, d.X)), Y0 = Math.Min(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y)), Y1 = Math.Max(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y)) };
                if (Meets(site, e.X0, e.Y0, e.X1, e.Y1)) inp.Existing.Add(e);
            }
            if (lines != null)
            {
                // All kept lines share one entry whose box keeps its default values. That entry is
                // added only when at least one line survives.
                var l = new TidyExisting();
                foreach (double[] q in lines)
                {
                    if (q == null || q.Length < 4) continue;
                    Pt a = f.To(q[0], q[1]), b = f.To(q[2], q[3]);
                    if (Meets(site, Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y))) l.Lines.Add(new[] { a, b });
                }
                if (l.Lines.Count > 0) inp.Existing.Add(l);
            }
            return inp;
        }
        /// <summary>
        /// The ids list stays index-aligned with the returned tags. It holds null for every
        /// obstacle built from existing boxes or lines, so callers can tell which entries map back
        /// to a laid tag.
        /// </summary>
        public static List<TagSpacing.Tag> SpacingTags(TidyInput inp, IList<TidyTag> laid, out TagSpacing.Rules rules, out List<string> ids)
        {
            TidyOptions o = inp != null && inp.O != null ? inp.O : new TidyOptions();
            double k = inp != null && inp.K > 0 ? inp.K : 1.0;
            rules = new TagSpacing.Rules { K = k, Gap = Math.Max(0, o.TagGap), Corridor = Math.Max(0, o.Corridor) };
            var tags = new List<TagSpacing.Tag>();
            ids = new List<string>();
            TidyBubble b = o.Bubble;
            // A positive half-width sizes the bubble, and a round bubble uses it for the
            // half-height too. Without one, both default to 4 × K, and only a non-round bubble is
            // shifted by Dy.
            double hw = b != null && b.HW > 0 ? b.HW : 4 * k;
            double hh = b != null && b.HW > 0 ? (b.Round ? b.HW : b.HH) : 4 * k;
            double dy = b != null && !b.Round ? b.Dy : 0;
            if (laid != null) foreach (TidyTag t in laid)
            {
                if (t == null) continue;
                double cx = t.X, cy = t.Y + dy;
                double[] quad = { cx - hw, cy - hh, cx + hw, cy - hh, cx + hw, cy + hh, cx - hw, cy + hh };
                var g = new TagSpacing.Tag { Key = t.Id, Handle = t.Id, Name = t.Id, Quad = quad, FromArrow = new List<bool>(), NoRoom = !t.Clear, LongLeader = t.Past || t.Under };
                List<Pt> leader = t.Leader;
                if (leader != null && leader.Count >= 2)
                {
                    Pt ar = leader[leader.Count - 1];
                    g.Ax = ar.X; g.Ay = ar.Y; g.HasArrow = true;
                    // Segments are added from the arrow end back towards the bubble. Only the
                    // first is flagged as starting at the arrow, and only the last, which meets
                    // the bubble, is trimmed to its outline.
                    for (int i = leader.Count - 1; i > 0; i--)
                    {
                        double[] seg = { leader[i].X, leader[i].Y, leader[i - 1].X, leader[i - 1].Y };
                        if (i == 1) seg = TagSpacing.TrimToBubble(seg, quad);
                        g.Segs.Add(seg);
                        g.FromArrow.Add(i == leader.Count - 1);
                    }
                }
                tags.Add(g); ids.Add(t.Id);
            }
            if (inp != null && inp.Existing != null) foreach (TidyExisting x in inp.Existing)
            {
                if (x == null) continue;
                // Only boxes with positive width and height become fixed quads. The shared line
                // entry from Input adds its segments only.
                if (x.X1 > x.X0 && x.Y1 > x.Y0)
                {
                    tags.Add(new TagSpacing.Tag { Name = "a tag already drawn", Quad = new[] { x.X0, x.Y0, x.X1, x.Y0, x.X1, x.Y1, x.X0, x.Y1 } });
                    ids.Add(null);
                }
                if (x.Lines != null) foreach (Pt[] l in x.Lines)
                {
                    if (l == null || l.Length < 2) continue;
                    var g = new TagSpacing.Tag { Name = "a leader already drawn" };
                    g.Segs.Add(new[] { l[0].X, l[0].Y, l[1].X, l[1].Y });
                    tags.Add(g);
                    ids.Add(null);
                }
            }
            return tags;
        }
        /// <summary>
        /// The leader direction is measured from anchor to bend in frame coordinates. The arrow,
        /// bend and centre are then mapped back to world coordinates with From.
        /// </summary>
        public static List<CoordLaid> Back(TidyResult r, Frame f)
        {
            var laid = new List<CoordLaid>();
            if (r == null || r.Tags == null) return laid;
            if (f == null) f = new Frame(1, 0, 0, 1);
            foreach (TidyTag t in r.Tags)
            {
                if (t == null) continue;
                Pt a = t.Anchor, bd = t.Bend;
                double vx = bd.X - a.X, vy = bd.Y - a.Y;
                double ln = Math.Sqrt(vx * vx + vy * vy);
                // A zero-length leader has no direction, so it points along the frame's x axis, or
                // backwards when the side is negative. For the same case, Len is floored at 1e-6.
                double ang = ln > 1e-12 ? Math.Atan2(vy, vx) : (t.Side >= 0 ? 0.0 : Math.PI);
                var l = new CoordLaid
                {
                    Id = t.Id, Angle = ang, Len = ln > 1e-12 ? ln : 1e-6, Side = t.Side >= 0 ? 1 : -1, Land = t.Land,
                    Clear = t.Clear, Past = t.Past, Under = t.Under, LandingPast = t.LandingPast
                };
                f.From(a, out l.ArrowX, out l.ArrowY);
                f.From(bd, out l.BendX, out l.BendY);
                f.From(new Pt(t.X, t.Y), out l.CentreX, out l.CentreY);
                laid.Add(l);
            }
            return laid;
        }
        /// <summary>
        /// The site is the anchors' extent, widened by each anchor's radius and then by a runway on
        /// every side. For example, ladder 10, landing 5, a bubble 4 by 3 and radius 1 give 10 ×
        /// 3.2 + 5 + 4 × 8 + 1 = 70.
        /// </summary>
        public static BoxD Site(List<TidyTarget> targets, TidyOptions o)
        {
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            double pr = 0;
            if (targets != null) foreach (TidyTarget t in targets)
            {
                x0 = Math.Min(x0, t.X - t.R); y0 = Math.Min(y0, t.Y - t.R);
                x1 = Math.Max(x1, t.X + t.R); y1 = Math.Max(y1, t.Y + t.R);
                pr = Math.Max(pr, t.R);
            }
            // With no anchors the min and max stay inverted, so a unit square at the origin is
            // used instead.
            if (x0 > x1) { x0 = y0 = 0; x1 = y1 = 1; }
            TidyBubble b = o != null ? o.Bubble : null;
            double tagw = b != null ? 2.0 * Math.Max(b.HW, b.HH) : 0;
            double runway = (o != null && o.Ladder != null ? Math.Max(o.Ladder.To, o.Ladder.Pref) : 0) * 3.2
                + (o != null ? Math.Max(o.LandMax, o.Landing) : 0) + 4.0 * tagw + pr;
            // The negated test also turns a NaN runway into 1.
            if (!(runway > 0)) runway = 1;
            return new BoxD(x0 - runway, y0 - runway, x1 + runway, y1 + runway);
        }
        private static bool Meets(BoxD b, double x0, double y0, double x1, double y1)
        {
            // The test uses closed intervals, so boxes that only touch at an edge still meet.
            return !(x1 < b.X0 || x0 > b.X1 || y1 < b.Y0 || y0 > b.Y1);
        }
        public static void LandingDir(Frame f, CoordLaid t, out double dx, out double dy)
        {
            double ux, uy;
            f.XAxis(out ux, out uy);
            // Back sets Side to 1 or -1, so the result is the frame's unit x axis or its reverse.
            dx = ux * t.Side; dy = uy * t.Side;
        }
    }
}
