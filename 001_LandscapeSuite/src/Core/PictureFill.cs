/*
 * Estimates whether a picture's border is a single flat colour, and finds that border's average
 * colour, caching one result per bitmap. Of checks the cache under a lock, measures outside the
 * lock, then checks again before adding. This way racing callers all return the first stored
 * result. Measure samples two-pixel-wide strips along all four edges, averages their colour and
 * judges flatness from the spread of luminance. A null picture, a tiny picture or a failure gives
 * not-flat black.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LandscapeSuite.Core
{
    public static class PictureFill
    {
        public sealed class Ground { public bool Flat; public Color Colour; }
        /// <summary>
        /// Weak keys let an entry disappear once its bitmap is collected.
        /// </summary>
        static readonly ConditionalWeakTable<BitmapSource, Ground> _cache = new ConditionalWeakTable<BitmapSource, Ground>();
        static readonly object Lock = new object();
        public static Ground Of(BitmapSource bi)
        {
            if (bi == null) return new Ground { Flat = false, Colour = Colors.Black };
            lock (Lock) { Ground g; if (_cache.TryGetValue(bi, out g)) return g; }
            // Measuring outside the lock keeps a slow pixel copy from blocking other callers.
            Ground m = Measure(bi);
            // The second check is needed because Add throws on a key that is already present.
            lock (Lock) { Ground g; if (_cache.TryGetValue(bi, out g)) return g; _cache.Add(bi, m); }
            return m;
        }

        static Ground Measure(BitmapSource bi)
        {
            try
            {
                // Both accepted formats are 4 bytes per pixel in B, G, R order, which the stride
                // and offsets below rely on.
                BitmapSource s = bi.Format == PixelFormats.Bgra32 || bi.Format == PixelFormats.Bgr32 ? bi : new FormatConvertedBitmap(bi, PixelFormats.Bgra32, null, 0);
                int w = s.PixelWidth, h = s.PixelHeight;
                if (w < 4 || h < 4) return new Ground { Flat = false, Colour = Colors.Black };
                int stride = w * 4;
                byte[] px = new byte[stride * h];
                s.CopyPixels(px, stride, 0);
                double sr = 0, sg = 0, sb = 0;
                double sl = 0, sl2 = 0;
                int n = 0;
                // Example: an 800×600 picture gives step 1400/160 = 8, so every 8th border pixel
                // is sampled; small pictures sample every pixel.
                int step = Math.Max(1, (w + h) / 160);
                Action<int, int> take = (x, y) =>
                {
                    int o = y * stride + x * 4;
                    double b = px[o], gx = px[o + 1], r = px[o + 2];
                    // Luminance uses the 0.299/0.587/0.114 weights.
                    double l = 0.299 * r + 0.587 * gx + 0.114 * b;
                    sr += r; sg += gx; sb += b; sl += l; sl2 += l * l; n++;
                };
                for (int x = 0; x < w; x += step) { take(x, 0); take(x, 1); take(x, h - 1); take(x, h - 2); }
                for (int y = 0; y < h; y += step) { take(0, y); take(1, y); take(w - 1, y); take(w - 2, y); }
                if (n == 0) return new Ground { Flat = false, Colour = Colors.Black };
                double mean = sl / n;
                // Variance is computed as mean of squares minus square of mean, and clamped at
                // zero against rounding below it.
                double var = sl2 / n - mean * mean;
                double sd = Math.Sqrt(Math.Max(0, var));
                Color c = Color.FromRgb((byte)Math.Round(sr / n), (byte)Math.Round(sg / n), (byte)Math.Round(sb / n));
                // A standard deviation under 14 luminance levels counts as flat; for example, a
                // border that is uniformly 200 has deviation 0.
                return new Ground { Flat = sd < 14, Colour = c };
            }
            catch (Exception ex)
            {
                Fault.Note("PictureFill — reading a picture's border", ex);
                return new Ground { Flat = false, Colour = Colors.Black };
            }
        }

    }
}
