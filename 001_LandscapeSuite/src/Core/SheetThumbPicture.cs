using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace LandscapeSuite.Core
{
    /// <summary>Pure helpers for the Sheets window's "the cut piece as an image" view.</summary>
    public static class SheetThumbPicture
    {
        /// <summary>The longer side of a thumbnail, in pixels.</summary>
        public const int MaxPx = 256;

        /// <summary>Pixel size for a piece so its longer side equals ``MaxPx`` and the shorter is proportional.</summary>
        public static Size PixelsFor(double w, double h)
        {
            // With no usable size a fixed landscape thumbnail is used instead.
            if (!(w > 0.0) || !(h > 0.0)) return new Size(MaxPx, 181);
            double s = (double)MaxPx / Math.Max(w, h);
            // Neither side is ever under 8 pixels, so a very thin piece still gives a bitmap that
            // can be drawn. A 1000 × 10 piece gives 256 × 8.
            return new Size(Math.Max(8, (int)Math.Round(w * s)), Math.Max(8, (int)Math.Round(h * s)));
        }

        /// <summary>
        /// The site boundary and the key plan's picture segments, turned and scaled into the frame
        /// of piece ``cut`` so it fills the view box centred on ``vcx``/``vcy``, and clipped to
        /// that box. Empty when the piece is not found.
        /// </summary>
        public static List<Seg> PieceIn(SheetSet.KeyPlan kp, int cut, double vcx, double vcy, double vw, double vh)
        {
            var o = new List<Seg>();
            if (kp == null || cut <= 0 || !(vw > 0.0) || !(vh > 0.0)) return o;
            SheetSet.Frame f = null;
            // Pieces are matched by number; numbers start at one, so zero or less was refused
            // above.
            foreach (var c in SheetSet.Frames(kp)) if (c.I == cut) { f = c; break; }
            if (f == null || !(f.W > 0.0) || !(f.H > 0.0)) return o;
            // One scale for both axes keeps the piece's shape; the piece fits the view box with
            // room left over on the longer axis.
            double scale = Math.Min(vw / f.W, vh / f.H);
            // Turning by minus the frame's angle lines the piece up with the view box, as On does.
            double a = -f.A * Math.PI / 180.0, ca = Math.Cos(a), sa = Math.Sin(a);
            double x0 = vcx - vw / 2.0, y0 = vcy - vh / 2.0, x1 = vcx + vw / 2.0, y1 = vcy + vh / 2.0;
            Func<double, double, double[]> toImage = (x, y) =>
            {
                double dx = x - f.Cx, dy = y - f.Cy;
                double px = dx * ca - dy * sa, py = dx * sa + dy * ca;
                // The turned offset from the piece centre is put about the view centre, so the
                // piece centre lands at (vcx, vcy).
                return new[] { vcx + px * scale, vcy + py * scale };
            };
            Action<double[], double[], SegInk> seg = (p, q, ink) =>
            {
                double ax = p[0], ay = p[1], bx = q[0], by = q[1];
                if (Clip(x0, y0, x1, y1, ref ax, ref ay, ref bx, ref by)) o.Add(new Seg(ax, ay, bx, by, ink));
            };
            if (kp.Site != null && kp.Site.Count >= 3)
                for (int i = 0; i < kp.Site.Count; i++)
                {
                    // The modulo joins the last corner back to the first, closing the boundary.
                    var p = kp.Site[i]; var q = kp.Site[(i + 1) % kp.Site.Count];
                    if (p == null || q == null || p.Length < 2 || q.Length < 2) continue;
                    seg(toImage(p[0], p[1]), toImage(q[0], q[1]), SegInk.Site);
                }
            if (kp.Pic != null)
            {
                int drawn = 0;
                foreach (var s in kp.Pic)
                {
                    if (s == null || s.Length < 4) continue;
                    // At most 20000 picture segments are looked at, so a very busy key plan cannot
                    // stall the view.
                    if (++drawn > 20000) break;
                    seg(toImage(s[0], s[1]), toImage(s[2], s[3]), SegInk.Detail);
                }
            }
            return o;
        }

        /// <summary>
        /// Liang-Barsky: the part of the segment a→b that lies inside the box, endpoints moved to
        /// where it crosses the edges. False when nothing of it is inside.
        /// </summary>
        public static bool Clip(double x0, double y0, double x1, double y1, ref double ax, ref double ay, ref double bx, ref double by)
        {
            double dx = bx - ax, dy = by - ay, t0 = 0.0, t1 = 1.0;
            double[] p = { -dx, dx, -dy, dy };
            double[] q = { ax - x0, x1 - ax, ay - y0, y1 - ay };
            for (int i = 0; i < 4; i++)
            {
                // A segment parallel to this edge is wholly outside when its start is past the
                // edge, and otherwise this edge does not cut it.
                if (p[i] == 0.0) { if (q[i] < 0.0) return false; continue; }
                double r = q[i] / p[i];
                // An entering edge can only raise t0 and a leaving edge can only lower t1; once t0
                // passes t1 nothing is left inside.
                if (p[i] < 0.0) { if (r > t1) return false; if (r > t0) t0 = r; }
                else { if (r < t0) return false; if (r < t1) t1 = r; }
            }
            // Both new ends are taken from the old a before any is overwritten, since ax and ay
            // are ref parameters.
            double nax = ax + t0 * dx, nay = ay + t0 * dy, nbx = ax + t1 * dx, nby = ay + t1 * dy;
            ax = nax; ay = nay; bx = nbx; by = nby;
            return true;
        }

        /// <summary>Rasterize the segments into a white <see cref="Bitmap"/> ``Format24bppRgb``, y pointing up, each ink in its own pen.</summary>
        public static Bitmap Draw(double minX, double minY, double paperW, double paperH, IList<Seg> segs)
        {
            var s = PixelsFor(paperW, paperH);
            var bmp = new Bitmap(s.Width, s.Height, PixelFormat.Format24bppRgb);
            // One scale for both axes, over the pixel size less one, so the far edge falls on the
            // last pixel.
            double edge = paperW > 0.0 && paperH > 0.0 ? Math.Min((s.Width - 1) / paperW, (s.Height - 1) / paperH) : 1.0;
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // A null list still gives a white bitmap of the right size.
                if (segs == null) return bmp;
                using (var penLine = new Pen(Color.FromArgb(32, 32, 32), 1.0f))
                using (var penFrame = new Pen(Color.FromArgb(48, 80, 128), 1.0f))
                using (var penSite = new Pen(Color.FromArgb(106, 143, 90), 1.0f))
                using (var penDetail = new Pen(Color.FromArgb(153, 153, 153), 1.0f))
                {
                    int drawn = 0;
                    foreach (var l in segs)
                    {
                        // At most 60000 segments are drawn, to keep a busy sheet from stalling the
                        // thumbnail.
                        if (++drawn > 60000) break;
                        // Y is flipped so that drawing Y up is image Y down.
                        float x1 = (float)((l.X1 - minX) * edge), y1 = (float)(s.Height - 1 - (l.Y1 - minY) * edge);
                        float x2 = (float)((l.X2 - minX) * edge), y2 = (float)(s.Height - 1 - (l.Y2 - minY) * edge);
                        // GDI+ can throw on NaN or infinite coordinates, so such segments are
                        // skipped.
                        if (float.IsNaN(x1) || float.IsNaN(y1) || float.IsNaN(x2) || float.IsNaN(y2)
                            || float.IsInfinity(x1) || float.IsInfinity(y1) || float.IsInfinity(x2) || float.IsInfinity(y2)) continue;
                        Pen pen = l.Ink == SegInk.Frame ? penFrame : l.Ink == SegInk.Site ? penSite : l.Ink == SegInk.Detail ? penDetail : penLine;
                        // A segment shorter than a twentieth of a pixel is skipped, since it would
                        // draw nothing seen.
                        if (Math.Abs(x1 - x2) < 0.05f && Math.Abs(y1 - y2) < 0.05f) continue;
                        g.DrawLine(pen, x1, y1, x2, y2);
                    }
                }
            }
            return bmp;
        }

        public struct Seg { public double X1, Y1, X2, Y2; public SegInk Ink; public Seg(double x1, double y1, double x2, double y2, SegInk ink) { X1 = x1; Y1 = y1; X2 = x2; Y2 = y2; Ink = ink; } }

        public enum SegInk { Line, Frame, Site, Detail }
    }
}
