/*
 * Draws a fixed 256 by 160 PNG preview of a hand-made size shape and caches it on disk, and picks
 * the size that belongs to a schedule row. PngFor builds a file name from the size's id or name,
 * its version and DrawVersion, then hands the shape to Render. Render returns an existing file
 * unchanged, so a new picture needs a new name. Otherwise Render fits the shape into the image,
 * draws it, and writes it through a temporary file. Points turns each loop's straight and arc
 * segments into image points for both the fill path and the seat lines.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.Types
{
    public static class SizePicture
    {
        public const int PicW = 256, PicH = 160;
        public const string DrawVersion = "p1";

        /// <summary>
        /// A non-empty rowKey matches FurnitureSizes.KeyOf first and the size Id second, both
        /// ignoring case, and the first hit wins. With no rowKey, a size is returned only when
        /// exactly one non-null size exists, so a list of two gives null.
        /// </summary>
        public static BlockSize SizeForRow(IList<BlockSize> sizes, string rowKey)
        {
            if (sizes == null) return null;
            var all = sizes.Where(s => s != null).ToList();
            if (all.Count == 0) return null;
            if (!string.IsNullOrEmpty(rowKey))
            {
                var byKey = all.Where(s => string.Equals(FurnitureSizes.KeyOf(s), rowKey,
                    StringComparison.OrdinalIgnoreCase)).ToList();
                if (byKey.Count >= 1) return byKey[0];
                var byId = all.FirstOrDefault(s => string.Equals(s.Id, rowKey, StringComparison.OrdinalIgnoreCase));
                return byId;
            }
            return all.Count == 1 ? all[0] : null;
        }

        public static string Dir { get { return LibraryHome.ThumbSubIn(Db.LibraryRoot, "Swatches"); } }

        public static string PngFor(MadeBlock made)
        {
            if (made?.Geom == null || made.Geom.Empty) return null;
            try
            {
                // For example, SizeId "Bench 1.8m" with Ver null gives "fsz_Bench_1_8m_d1_p1".
                var file = "fsz_" + Safe(made.SizeId ?? made.Name ?? "x")
                    + "_" + Safe(made.Ver ?? "d1") + "_" + DrawVersion;
                return Render(made.Geom, Path.Combine(Dir, file + ".png"));
            }
            catch (Exception ex)
            {
                // Any drawing or file error is logged and null is returned, so callers simply get
                // no picture.
                Fault.Note("SizePicture.PngFor — the size's picture was not drawn", ex);
                return null;
            }
        }

        /// <summary>
        /// Every character that is not a letter or digit becomes '_', so the name has no path
        /// separators or spaces, and the result is cut to 48 characters.
        /// </summary>
        private static string Safe(string s)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char c in s ?? "") sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            var t = sb.ToString();
            return t.Length > 48 ? t.Substring(0, 48) : t;
        }

        public static string Render(ShapeGeom g, string path)
        {
            if (g == null || g.Empty || string.IsNullOrEmpty(path)) return null;
            // The cached file is reused without redrawing, and the directory is created only when
            // a drawing is needed.
            if (File.Exists(path)) return path;
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            double minX, minY, maxX, maxY;
            // The bounds cover the outline and every kid part, so parts outside the outline still
            // fit in the picture.
            FurnitureShapes.Bounds(g.Outline, out minX, out minY, out maxX, out maxY);
            foreach (var k in g.Kids)
            {
                double l, t, r2, b2;
                FurnitureShapes.Bounds(k, out l, out t, out r2, out b2);
                minX = Math.Min(minX, l); minY = Math.Min(minY, t);
                maxX = Math.Max(maxX, r2); maxY = Math.Max(maxY, b2);
            }
            // The floor of 1 keeps a flat or single-point shape from dividing by zero below.
            double w = Math.Max(maxX - minX, 1), h = Math.Max(maxY - minY, 1);
            const double margin = 12;
            double avW = PicW - 2 * margin, avH = PicH - 2 * margin;
            // One uniform scale keeps proportions. A 1000 by 400 shape gives min(232/1000,
            // 136/400) = 0.232, so it is drawn 232 by 92.8 pixels, centred.
            double scale = Math.Min(avW / w, avH / h);
            double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
            // Y is subtracted because image rows grow downward, so larger shape y values appear
            // higher.
            Func<double, double, PointF> map = (x, y) =>
                new PointF((float)(PicW / 2.0 + (x - cx) * scale),
                           (float)(PicH / 2.0 - (y - cy) * scale));

            // The bitmap is saved to a side file first, so a half-written PNG never sits at the
            // final path.
            var tmp = path + ".tmp";
            using (var bmp = new Bitmap(PicW, PicH, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            using (var gfx = Graphics.FromImage(bmp))
            {
                gfx.SmoothingMode = SmoothingMode.AntiAlias;
                gfx.Clear(Color.Transparent);
                // With alternate fill, holes added as their own figures inside the outline are
                // left unfilled.
                using (var gp = new GraphicsPath(FillMode.Alternate))
                {
                    AddLoop(gp, g.Outline, map);
                    foreach (var hpt in g.Holes) AddLoop(gp, hpt, map);
                    using (var fill = new SolidBrush(Color.FromArgb(255, 241, 241, 238)))
                        gfx.FillPath(fill, gp);
                    using (var pen = new Pen(Color.FromArgb(255, 30, 30, 30), 1.6f))
                        gfx.DrawPath(pen, gp);
                }
                using (var joint = new Pen(Color.FromArgb(255, 106, 106, 106), 0.8f))
                {
                    foreach (var jp in g.Joints)
                        if (jp != null && jp.Length >= 2)
                            gfx.DrawLine(joint, map(jp[0].X, jp[0].Y), map(jp[1].X, jp[1].Y));
                    foreach (var part in g.Kids)
                        using (var gp = new GraphicsPath())
                        {
                            AddLoop(gp, part, map);
                            gfx.DrawPath(joint, gp);
                        }
                }
                using (var seat = new Pen(Color.FromArgb(255, 217, 140, 26), 2.2f) { LineJoin = LineJoin.Round })
                    foreach (var s in g.Seat)
                    {
                        if (s == null || s.Pts.Count < 2) continue;
                        var pts = Points(s, map);
                        if (pts.Length >= 2) gfx.DrawLines(seat, pts);
                    }
                bmp.Save(tmp, System.Drawing.Imaging.ImageFormat.Png);
            }
            // If the final file appeared while this one was drawing, that file is kept and the
            // temporary one is discarded, because File.Move fails when the target exists.
            if (File.Exists(path))
            {
                try { File.Delete(tmp); } catch { }
                return path;
            }
            File.Move(tmp, path);
            return path;
        }

        private static void AddLoop(GraphicsPath p, ShapeLoop l, Func<double, double, PointF> map)
        {
            if (l == null || l.Pts.Count < 2) return;
            var pts = Points(l, map);
            if (pts.Length < 2) return;
            // StartFigure keeps each loop from being joined to the previous one, and only closed
            // loops get a closing edge.
            p.StartFigure();
            p.AddLines(pts);
            if (l.Closed) p.CloseFigure();
        }

        internal static PointF[] Points(ShapeLoop l, Func<double, double, PointF> map)
        {
            var pts = new List<PointF>();
            int n = l.Pts.Count;
            // A closed loop has one extra segment, from the last point back to the first through
            // the modulo below. This needs at least one point.
            int segs = l.Closed ? n : n - 1;
            pts.Add(map(l.Pts[0].X, l.Pts[0].Y));
            for (int i = 0; i < segs; i++)
            {
                var p = l.Pts[i];
                var q = l.Pts[(i + 1) % n];
                double cx, cy, r, from, sweep;
                if (FurnitureShapes.ArcOf(p, q, out cx, out cy, out r, out from, out sweep))
                {
                    // There is one step per 5 degrees of sweep, at least 2. A quarter arc (π/2)
                    // gives 18 steps: 17 inner points here, then q.
                    int step = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 36)));
                    for (int k = 1; k < step; k++)
                    {
                        double a = from + sweep * k / step;
                        double px = cx + r * Math.Cos(a), py = cy + r * Math.Sin(a);
                        pts.Add(map(px, py));
                    }
                }
                pts.Add(map(q.X, q.Y));
            }
            return pts.ToArray();
        }
    }
}
