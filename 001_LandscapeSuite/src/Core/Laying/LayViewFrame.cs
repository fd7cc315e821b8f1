using System;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Laying
{
    // The DCS of a view: a plane through Target, normal to Direction, whose axes are LayFrame.Axes of Direction
    // turned by the view's twist. Maps between DCS, world, a frame of its own and the screen.
    public static class LayViewFrame
    {
        /// <summary>
        /// Small 3-vector helpers on double[3]; none of them checks the array lengths.
        /// </summary>
        static double Dot(double[] a, double[] b) { return a[0]*b[0] + a[1]*b[1] + a[2]*b[2]; }
        static double Len(double[] a) { return Math.Sqrt(Dot(a, a)); }
        static double[] Unit(double[] a)
        {
            double n = Len(a);
            // A near-zero vector falls back to +Z, so a degenerate Direction or normal reads as a
            // plan view.
            return n < 1e-300 ? new[] { 0.0, 0.0, 1.0 } : new[] { a[0] / n, a[1] / n, a[2] / n };
        }
        static double[] Add(double[] a, double[] b) { return new[] { a[0] + b[0], a[1] + b[1], a[2] + b[2] }; }
        static double[] Mul(double[] a, double k) { return new[] { a[0] * k, a[1] * k, a[2] * k }; }
        static double[] Cross(double[] a, double[] b)
        {
            // Right-handed cross product: (1,0,0) × (0,1,0) = (0,0,1).
            return new[] { a[1] * b[2] - a[2] * b[1],
                           a[2] * b[0] - a[0] * b[2],
                           a[0] * b[1] - a[1] * b[0] };
        }

        // Rodrigues rotation of v about the unit axis k.
        static double[] Rotate(double[] v, double[] k, double ang)
        {
            // v·cos + (k×v)·sin + k(k·v)(1−cos); k must be of unit length for this to be a pure
            // rotation.
            double c = Math.Cos(ang), s = Math.Sin(ang), kv = Dot(k, v);
            double[] kxv = Cross(k, v);
            return new[]
            {
                v[0] * c + kxv[0] * s + k[0] * kv * (1 - c),
                v[1] * c + kxv[1] * s + k[1] * kv * (1 - c),
                v[2] * c + kxv[2] * s + k[2] * kv * (1 - c)
            };
        }

        // The DCS x and y axes in world: the frame axes of the view direction, turned by the twist about it.
        public static void DcsAxes(LayViewState v, out double[] dx, out double[] dy)
        {
            // A null Direction is taken as +Z.
            double[] n = Unit(v.Direction ?? new[] { 0.0, 0.0, 1.0 });
            LayFrame.Axes(n, out dx, out dy);
            // The twist is applied negated, so a positive Twist turns the DCS axes clockwise seen
            // down the normal.
            dx = Rotate(dx, n, -v.Twist);
            dy = Rotate(dy, n, -v.Twist);
        }

        // DCS point to world, about the view's Target.
        public static double[] DcsToWorld(LayViewState v, double x, double y)
        {
            double[] dx, dy;
            DcsAxes(v, out dx, out dy);
            // A null Target is taken as the world origin.
            double[] t = v.Target ?? new double[3];
            return Add(t, Add(Mul(dx, x), Mul(dy, y)));
        }

        // A world point in the frame of a plane normal.
        public static LayPt WorldToFrame(double[] w, double[] normal)
        {
            double[] u, v;
            // The normal is not unitised here, unlike FrameToWorld, so LayFrame.Axes must take the
            // normal as given.
            LayFrame.Axes(normal ?? new[] { 0.0, 0.0, 1.0 }, out u, out v);
            return new LayPt(Dot(w, u), Dot(w, v));
        }

        /// <summary>
        /// Inverse of WorldToFrame for a point at a given elevation along the unit normal.
        /// </summary>
        public static double[] FrameToWorld(LayPt p, double[] normal, double elevation)
        {
            double[] n = Unit(normal ?? new[] { 0.0, 0.0, 1.0 });
            double[] u, v;
            LayFrame.Axes(n, out u, out v);
            return Add(Add(Mul(u, p.X), Mul(v, p.Y)), Mul(n, elevation));
        }

        // A direction in its frame's axes (no origin: a direction has none).
        public static LayPt DirToFrame(double[] d, double[] normal)
        {
            // Since WorldToFrame only projects and never subtracts an origin, it serves for
            // directions unchanged.
            return WorldToFrame(d, normal);
        }

        // A view in the frame of a plane normal: its four corners, centre, screen right and up, and whether it looks
        // straight along the normal.
        public static LayViewNow InFrame(LayViewState v, double[] normal)
        {
            // Corners go counter-clockwise from the lower left: (−w,−h), (+w,−h), (+w,+h), (−w,+h)
            // about the centre.
            LayViewNow n = new LayViewNow { PxPerUnit = v.PxPerUnit, ScreenW = v.ScreenW, ScreenH = v.ScreenH, Furniture = v.Furniture };
            double w = v.Width / 2.0, h = v.Height / 2.0, cx = v.CentreX, cy = v.CentreY;
            n.Corners = new[]
            {
                WorldToFrame(DcsToWorld(v, cx - w, cy - h), normal),
                WorldToFrame(DcsToWorld(v, cx + w, cy - h), normal),
                WorldToFrame(DcsToWorld(v, cx + w, cy + h), normal),
                WorldToFrame(DcsToWorld(v, cx - w, cy + h), normal)
            };
            n.Centre = WorldToFrame(DcsToWorld(v, cx, cy), normal);

            double[] dx, dy;
            DcsAxes(v, out dx, out dy);
            // Normalised because a tilted view foreshortens its axes in the frame; an axis that
            // projects to almost nothing falls back to (1, 0).
            n.Right = Norm(DirToFrame(dx, normal));
            n.Up = Norm(DirToFrame(dy, normal));

            double[] face = Unit(normal ?? new[] { 0.0, 0.0, 1.0 });
            double[] dir = Unit(v.Direction ?? new[] { 0.0, 0.0, 1.0 });
            // Plan holds when the direction is parallel or antiparallel to the normal, within 1e-6
            // of |cos| = 1.
            n.Plan = Math.Abs(Math.Abs(Dot(face, dir)) - 1.0) < 1e-6;
            return n;
        }

        // A screen offset in pixels from the view's centre, onto the frame. DCS +y is the mouse's UP.
        public static LayPt ScreenToFrame(LayViewState v, double[] normal, double rightPx, double upPx)
        {
            // At an unknown scale every pixel offset maps to the view's centre.
            double du = v.PxPerUnit > 0 ? 1.0 / v.PxPerUnit : 0.0;
            return WorldToFrame(DcsToWorld(v, v.CentreX + rightPx * du, v.CentreY + upPx * du), normal);
        }

        // A frame point's screen pixel, right and up about the view's centre.
        public static LayPt FrameToScreen(LayViewNow n, LayPt p)
        {
            // Inverse of ScreenToFrame only when Right and Up are unit vectors at right angles, as
            // in a plan view.
            LayPt q = p - n.Centre;
            return new LayPt(q.Dot(n.Right) * n.PxPerUnit, q.Dot(n.Up) * n.PxPerUnit);
        }

        // A plan view at the UCS angle: looking down world Z, twisted so the UCS X runs along the screen, with the
        // width taken from the screen's ratio.
        public static LayViewState PlanToUcs(double ucsDeg, double[] target, double height, double screenW, double screenH, double centreX = 0.0, double centreY = 0.0)
        {
            // Negated so the twist turns the view against the UCS rotation and UCS X lies along
            // the screen's right.
            double a = -ucsDeg * Math.PI / 180.0;
            // Wraps into [0, 2π): −90° becomes 3π/2.
            a %= 2 * Math.PI; if (a < 0) { a += 2 * Math.PI; }
            return new LayViewState
            {
                CentreX = centreX, CentreY = centreY,
                Height = height, Width = height * screenW / screenH,
                Twist = a,
                Direction = new[] { 0.0, 0.0, 1.0 },
                Target = target ?? new double[3],
                ScreenW = screenW, ScreenH = screenH
            };
        }

        static LayPt Norm(LayPt p)
        {
            double n = p.Length;
            return n < 1e-12 ? new LayPt(1.0, 0.0) : new LayPt(p.X / n, p.Y / n);
        }
    }
}
