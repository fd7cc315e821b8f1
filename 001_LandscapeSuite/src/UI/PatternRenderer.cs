/*
 * Makes a 128-pixel PNG diagram for a laying pattern, or reuses one whose stored path still
 * exists. EnsureThumb picks a file under the library's pattern thumbnail folder and calls Render.
 * Render chooses a figure by keywords in the lowercased name and draws it clipped to an inset
 * square. Frozen then rasterizes the drawing and writes the PNG. Only after the file exists is its
 * path stored against the row; any exception along the way yields null.
 */
using System;
using System.IO;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LandscapeSuite.UI
{
    /// <summary>A small diagram that says what a laying pattern is. The figure
    /// is chosen from the pattern's name, and each drawing is cached against
    /// the row.</summary>
    static class PatternRenderer
    {
        const int SZ = 128;
        static readonly Brush Bg   = new SolidColorBrush(Color.FromRgb(0xED, 0xEA, 0xE4));
        static readonly Brush Fill = new SolidColorBrush(Color.FromRgb(0xD8, 0xD2, 0xC8));
        static readonly Pen   Line = new Pen(new SolidColorBrush(Color.FromRgb(0x6B, 0x66, 0x60)), 1.4);

        /// <summary>
        /// Returns the thumbnail path, or null when the pattern is null or rendering fails.
        /// </summary>
        public static string EnsureThumb(LayingPattern p)
        {
            if (p == null) return null;
            // A stored path is reused only while the file is still on disk; otherwise the
            // thumbnail is drawn again.
            if (!string.IsNullOrEmpty(p.ThumbPath) && File.Exists(p.ThumbPath)) return p.ThumbPath;
            try
            {
                string dir = LibraryHome.ThumbSubIn(Db.LibraryRoot, "Patterns");
                Directory.CreateDirectory(dir);
                // The file name comes from the row Id, so re-rendering a pattern overwrites its
                // earlier file.
                string dst = Path.Combine(dir, "pat_" + p.Id + ".png");
                Render(p.Name, dst);
                // The path is recorded in the database only when the write actually produced a
                // file.
                if (File.Exists(dst)) { Db.SetLayingPatternThumb(p.Id, dst); return dst; }
            }
            catch { }
            return null;
        }

        static void Render(string name, string path)
        {
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.DrawRectangle(Bg, null, new Rect(0, 0, SZ, SZ));
                // A null name becomes empty, which matches no keyword and falls through to running
                // bond.
                string n = (name ?? "").ToLowerInvariant();
                // Clips every figure to the square from 6 to 122 on both axes, so bricks drawn
                // past that edge are cut off.
                dc.PushClip(new RectangleGeometry(new Rect(6, 6, SZ - 12, SZ - 12)));
                // Order decides ties: a name containing both "basket" and "stack" gets
                // basketweave. Herringbone is rotated only when the name also holds "45".
                if (n.Contains("herringbone")) Herringbone(dc, n.Contains("45"));
                else if (n.Contains("basket")) Basketweave(dc);
                else if (n.Contains("soldier")) Soldier(dc);
                else if (n.Contains("ashlar") || n.Contains("random")) Ashlar(dc);
                else if (n.Contains("stack")) StackBond(dc);
                else Running(dc); // running bond is the fallback
                // The clip is popped first so the border line below is drawn whole.
                dc.Pop();
                dc.DrawRectangle(null, Line, new Rect(6, 6, SZ - 12, SZ - 12));
            }
            Frozen(dv, path);
        }

        // ---- the brick, on its own ----
        static void Brick(DrawingContext dc, double x, double y, double w, double h)
        {
            dc.DrawRectangle(Fill, Line, new Rect(x, y, w, h));
        }

        static void StackBond(DrawingContext dc)
        {
            double w = 26, h = 16, bx = 6, by = 6;
            // Loops stop once a brick starts at or beyond 122. With w = 26, columns start at 6,
            // 32, 58, 84 and 110, and the last one runs to 136 before the clip trims it.
            for (var y = by; y < SZ - 6; y += h)
                for (var x = bx; x < SZ - 6; x += w) Brick(dc, x, y, w, h);
        }

        static void Running(DrawingContext dc)
        {
            // Bricks laid end to end, each course starting half a brick along
            // from the one below.
            double w = 30, h = 16;
            int row = 0;
            for (var y = 6.0; y < SZ - 6; y += h, row++)
            {
                // Odd courses start at 6 - 15 = -9, so their first brick is half hidden by the
                // clip.
                var off = (row % 2 == 0) ? 0 : -w / 2;
                for (var x = 6 + off; x < SZ - 6; x += w) Brick(dc, x, y, w, h);
            }
        }

        static void Soldier(DrawingContext dc)
        {
            // Bricks on end: narrow and tall, laid column by column.
            double w = 12, h = 30;
            for (var x = 6.0; x < SZ - 6; x += w)
                for (var y = 6.0; y < SZ - 6; y += h) Brick(dc, x, y, w, h);
        }

        static void Basketweave(DrawingContext dc)
        {
            // Each block is two bricks side by side, alternating direction
            // from block to block.
            double u = 18, blk = 2 * u;
            for (var y = 6.0; y < SZ - 6; y += blk)
            {
                var c = 0;
                for (var x = 6.0; x < SZ - 6; x += blk, c++)
                {
                    // y is 6, 42, 78 or 114, and (int)(y / 36) gives 0 to 3, so adding the column
                    // count makes a checkerboard. Even cells hold two flat bricks stacked; odd
                    // cells hold two upright bricks side by side.
                    if ((c + (int)(y / blk)) % 2 == 0)
                    { Brick(dc, x, y, blk, u); Brick(dc, x, y + u, blk, u); }
                    else
                    { Brick(dc, x, y, u, blk); Brick(dc, x + u, y, u, blk); }
                }
            }
        }

        static void Ashlar(DrawingContext dc)
        {
            double h = 16;
            // Widths cycle from index row, so each course starts one width later. Row 0 lays 20,
            // 34, 26 and 40 at x = 6, 26, 60 and 86.
            double[] cut = { 20, 34, 26, 40, 22, 30 };
            int row = 0;
            for (var y = 6.0; y < SZ - 6; y += h, row++)
            {
                var x = 6.0;
                var k = row;
                while (x < SZ - 6)
                {
                    var w = cut[k % cut.Length]; k++;
                    // The last brick is trimmed to the inset edge. At x = 86, the 40 becomes 122 -
                    // 86 = 36.
                    Brick(dc, x, y, Math.Min(w, SZ - 6 - x), h);
                    x += w;
                }
            }
        }

        static void Herringbone(DrawingContext dc, bool deg45)
        {
            // Rotates and then scales about the centre; both transforms are popped in reverse
            // order at the end.
            if (deg45) { dc.PushTransform(new RotateTransform(45, SZ / 2, SZ / 2)); dc.PushTransform(new ScaleTransform(0.72, 0.72, SZ / 2, SZ / 2)); }
            double u = 14, blk = 2 * u;
            // The grid runs from -28 to past 156 so the rotated pattern still covers the tile.
            // Each cell draws a flat brick, then an upright one to its right.
            for (var y = -blk; y < SZ + blk; y += blk)
                for (var x = -blk; x < SZ + blk; x += blk)
                {
                    Brick(dc, x, y, blk, u);
                    Brick(dc, x + blk, y, u, blk);
                }
            if (deg45) { dc.Pop(); dc.Pop(); }
        }

        static void Frozen(DrawingVisual dv, string path)
        {
            // At 96 DPI, the 128 drawing units map to exactly 128 pixels.
            var b = new RenderTargetBitmap(SZ, SZ, 96, 96, PixelFormats.Pbgra32);
            b.Render(dv);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(b));
            // FileMode.Create replaces any existing file at the path.
            using (var fs = new FileStream(path, FileMode.Create)) enc.Save(fs);
        }
    }
}
