/*
 * Turns a finish's name into a 128-pixel grey swatch PNG and caches its path against the finish.
 * EnsureThumb reuses a stored path while its file is still on disk. Otherwise it renders into the
 * library's Finishes thumbnail folder, records the new path through Db and returns it, or returns
 * null on any failure. Render picks one pattern from keywords in the name, and each pattern paints
 * the whole square under a rounded clip. Patterns that scatter marks take their positions from R
 * with a fixed seed, so the same name yields the same image on each render.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Draws a finish's face from its name: a polished granite has a sheen,
    /// a honed one reads flat-grey, flamed is coarse, bush-hammered is
    /// dotted. Each finish is drawn once into a PNG in the library, and its
    /// path is stored against the finish.
    /// </summary>
    internal static class FinishRenderer
    {
        /// <summary>
        /// Side of the square image in pixels; the face inset below leaves a 4-pixel grey border on
        /// each side (120 by 120 at 4,4).
        /// </summary>
        const int SZ = 128;

        public static string EnsureThumb(Finish f)
        {
            if (f == null) return null;
            // A stored path whose file has since been deleted falls through and is rendered again.
            if (!string.IsNullOrEmpty(f.ThumbPath) && File.Exists(f.ThumbPath)) return f.ThumbPath;
            try
            {
                // Under the library's own thumbnail folders.
                string dir = LibraryHome.ThumbSubIn(Db.LibraryRoot, "Finishes");
                Directory.CreateDirectory(dir);
                // Named by Id rather than by name, so two finishes with the same name still get
                // separate files.
                string png = Path.Combine(dir, "fin_" + f.Id + ".png");
                Render(f.Name, png);
                // The path is saved only once the file exists; an exception anywhere above,
                // including in rendering, is swallowed and null returned.
                if (File.Exists(png)) { Db.SetFinishThumb(f.Id, png); return png; }
            }
            catch { /* the placeholder stands */ }
            return null;
        }

        static Color Grey(int v) => Color.FromRgb((byte)v, (byte)v, (byte)v);

        static void Render(string name, string path)
        {
            // Matching is a case-insensitive substring test; a null name becomes empty and so gets
            // the default flat grey.
            string n = (name ?? "").ToLowerInvariant();
            var dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                Rect face = new Rect(4, 4, SZ - 8, SZ - 8);
                // An aluminium-grey ground, not white.
                dc.DrawRectangle(new SolidColorBrush(Grey(154)), null, new Rect(0, 0, SZ, SZ));
                // Clip to the rounded face so patterns that paint the full square, or beyond it
                // like the glint, stay inside the inset.
                dc.PushClip(new RectangleGeometry(face, 4, 4));

                // The first match wins, so order decides mixed names: "Flamed and brushed" gets
                // the flame speckle. "Brushed" holds no "bush" substring, so brushed finishes
                // reach the line pattern.
                if (n.Contains("polish"))      Sheen(dc, 201, 143);
                else if (n.Contains("hone"))   Flat(dc, 168);
                else if (n.Contains("leather")) Speckle(dc, 154, 2.2, 260);
                else if (n.Contains("flame"))  Speckle(dc, 136, 3.0, 520);
                else if (n.Contains("sandblast") || n.Contains("shot")) Speckle(dc, 158, 1.4, 1400);
                else if (n.Contains("bush"))   Dots(dc, 116, 7);
                else if (n.Contains("brush") || n.Contains("antique")) Lines(dc, 134, true);
                else if (n.Contains("saw"))    Lines(dc, 146, false);
                else if (n.Contains("tumble")) Cobble(dc);
                else if (n.Contains("split") || n.Contains("riven")) Riven(dc);
                else if (n.Contains("aggregate")) Aggregate(dc);
                else                           Flat(dc, 160);

                // Pop the clip before the outline so the 1.4-pixel stroke is not cut in half by
                // it.
                dc.Pop();
                dc.DrawRoundedRectangle(null, new Pen(new SolidColorBrush(Grey(90)), 1.4), face, 4, 4);
            }
            // At 96 DPI one drawing unit is one pixel, so the image is exactly SZ by SZ;
            // FileMode.Create below overwrites any earlier file at the path.
            var rtb = new RenderTargetBitmap(SZ, SZ, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            using (var fs = new FileStream(path, FileMode.Create)) enc.Save(fs);
        }

        // A deterministic scatter, so the same finish draws the same.
        static double R(ref int s) { s = s * 1103515245 + 12345 & int.MaxValue; return (s % 10000) / 10000.0; }

        static void Flat(DrawingContext dc, int v)
        {
            dc.DrawRectangle(new SolidColorBrush(Grey(v)), null, new Rect(0, 0, SZ, SZ));
        }

        static void Sheen(DrawingContext dc, int hi, int lo)
        {
            // The gradient runs from the light to the dark grey at a 55-degree angle across the
            // square.
            var g = new LinearGradientBrush(Grey(hi), Grey(lo), 55);
            dc.DrawRectangle(g, null, new Rect(0, 0, SZ, SZ));
            // the glint a polish alone carries
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)),
                null, new Rect(-20, 30, 168, 16));
        }

        static void Speckle(DrawingContext dc, int baseV, double dot, int count)
        {
            Flat(dc, baseV);
            // Seeded from the arguments so each speckled finish gets its own repeatable scatter,
            // e.g. flamed starts at 136*7+520 = 1472. R masks off the sign bit, so each draw lands
            // in [0, 0.9999].
            int s = (baseV * 7 + count);
            for (int i = 0; i < count; i++)
            {
                double x = R(ref s) * SZ, y = R(ref s) * SZ;
                // The shade varies by up to 45 either side of the base before the clamp; for
                // flamed that is 91 to 181.
                int v = (int)(baseV + (R(ref s) - 0.5) * 90);
                v = Math.Max(20, Math.Min(235, v));
                dc.DrawEllipse(new SolidColorBrush(Grey(v)), null, new Point(x, y), dot, dot);
            }
        }

        static void Dots(DrawingContext dc, int v, double step)
        {
            Flat(dc, 142);
            var b = new SolidColorBrush(Grey(v));
            // For bush-hammered the grid starts at 8 with step 7, giving 18 dots a row and 324 in
            // all.
            for (double y = 8; y < SZ; y += step)
                for (double x = 8; x < SZ; x += step)
                    dc.DrawEllipse(b, null, new Point(x, y), 1.6, 1.6);
        }

        static void Lines(DrawingContext dc, int v, bool horizontal)
        {
            Flat(dc, 156);
            var p = new Pen(new SolidColorBrush(Grey(v)), 1.0);
            // Strokes every 3.5 pixels from 2 give 36 lines.
            for (double t = 2; t < SZ; t += 3.5)
                if (horizontal) dc.DrawLine(p, new Point(0, t), new Point(SZ, t));
                else dc.DrawLine(p, new Point(t, 0), new Point(t, SZ));
        }

        static void Cobble(DrawingContext dc)
        {
            Flat(dc, 138);
            var edge = new Pen(new SolidColorBrush(Grey(102)), 1.2);
            int s = 99;
            // A 6 by 6 grid at 10, 32, … 120, each stone nudged up to 4 pixels and shaded 156 to
            // 185.
            for (double y = 10; y < SZ; y += 22)
                for (double x = 10; x < SZ; x += 22)
                {
                    // Arguments evaluate left to right, so each stone takes its shade, then its x
                    // jitter, then its y jitter from the sequence.
                    dc.DrawEllipse(new SolidColorBrush(Grey(156 + (int)(R(ref s) * 30))),
                        edge, new Point(x + R(ref s) * 4, y + R(ref s) * 4), 10, 9);
                }
        }

        static void Riven(DrawingContext dc)
        {
            Flat(dc, 143);
            var p = new Pen(new SolidColorBrush(Grey(99)), 1.1);
            int s = 41;
            for (int k = 0; k < 22; k++)
            {
                double y = R(ref s) * SZ;
                var fig = new PathFigure { StartPoint = new Point(0, y) };
                // Nine points at 16-pixel steps, each wandering up to 5 pixels from the start
                // height, make one crack.
                for (double x = 0; x <= SZ; x += 16)
                    fig.Segments.Add(new LineSegment(new Point(x, y + (R(ref s) - 0.5) * 10), true));
                var geo = new PathGeometry();
                geo.Figures.Add(fig);
                dc.DrawGeometry(null, p, geo);
            }
        }

        static void Aggregate(DrawingContext dc)
        {
            Flat(dc, 154);
            int s = 7;
            for (int i = 0; i < 90; i++)
            {
                double x = R(ref s) * SZ, y = R(ref s) * SZ;
                // Radii run from 2 to 6 and shades from 112 to 201, with each stone outlined.
                double r = 2 + R(ref s) * 4.0;
                int v = (int)(112 + R(ref s) * 90);
                dc.DrawEllipse(new SolidColorBrush(Grey(v)),
                    new Pen(new SolidColorBrush(Grey(90)), 0.6), new Point(x, y), r, r);
            }
        }
    }
}
