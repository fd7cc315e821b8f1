using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LandscapeSuite.Core {
    // brings a picture to a wanted proportion so it fills a box of that shape: a picture close to
    // the shape is cropped around its centre, one far from it is padded on transparent background.
    // results are written once as png files and reused while the source file is unchanged.
    public static class ImageCrop {
        // crop only while at least this share of the picture's proportion survives; pad otherwise
        public const double KeepAtLeast = 2.0 / 3.0;
        /// <summary>
        /// Keyed by full path, timestamp and size, so an edited file is measured again.
        /// </summary>
        static readonly Dictionary<string, double> _aspects = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        public static string Dir { get { return ThisPc.TableCrops; } }
        public static double AspectOf(string path) {
            try {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return 0;
                var fi = new FileInfo(path);
                var key = fi.FullName + "|" + fi.LastWriteTimeUtc.Ticks + "|" + fi.Length;
                lock (_aspects) {
                    double a;
                    if (_aspects.TryGetValue(key, out a)) return a;
                }
                double got = 0;
                using (var fs = File.OpenRead(path)) {
                    // DelayCreation with no caching reads the header only, which is enough for the
                    // pixel size.
                    var dec = BitmapDecoder.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                    if (dec.Frames.Count > 0) {
                        var f = dec.Frames[0];
                        // A zero-height frame yields 0, the same as an unreadable file.
                        if (f.PixelHeight > 0) got = (double)f.PixelWidth / f.PixelHeight;
                    }
                }
                lock (_aspects) _aspects[key] = got;
                return got;
            } catch { return 0; }
        }
        // Returns a path whose proportion equals the wanted one, or the source itself when it
        // already has it or cannot be read.
        public static string ToAspect(string src, double aspect) {
            try {
                if (string.IsNullOrEmpty(src) || !File.Exists(src)) return src;
                if (aspect <= 0 || double.IsNaN(aspect) || double.IsInfinity(aspect)) return src;
                var fi = new FileInfo(src);
                if (fi.Length == 0) return src;
                // The key includes the wanted aspect and KeepAtLeast, so changing either produces
                // a new file name instead of reusing an old result.
                var key = fi.FullName + "|" + fi.LastWriteTimeUtc.Ticks + "|" + fi.Length + "|"
                        + aspect.ToString("0.####", CultureInfo.InvariantCulture)
                        + "|k" + KeepAtLeast.ToString("0.###", CultureInfo.InvariantCulture);
                var file = Path.Combine(Dir, Stem(fi.Name) + "_" + Hash(key) + ".png");
                if (File.Exists(file)) return file;
                BitmapSource src0;
                using (var fs = File.OpenRead(src)) {
                    // OnLoad decodes fully before the stream closes, so src0 stays usable after
                    // the using block.
                    var dec = BitmapDecoder.Create(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    if (dec.Frames.Count == 0) return src;
                    src0 = dec.Frames[0];
                }
                int W = src0.PixelWidth, H = src0.PixelHeight;
                if (W < 2 || H < 2) return src;
                double pic = (double)W / H;
                BitmapSource body;
                // Example: a 4:3 picture (1.333) wanted at 16:9 (1.778) gives 0.75 ≥ 0.667, so it
                // is cropped; wanted at 2:1 gives 0.667 and is also cropped, just.
                if (Math.Min(pic, aspect) / Math.Max(pic, aspect) >= KeepAtLeast) {
                    // close to the wanted shape: cut the centre out of it
                    int w = W, h = H;
                    // A wider picture keeps its height and loses width, e.g. 1600×900 to 1.0 gives
                    // w = 900.
                    if (pic > aspect) w = (int)Math.Round(H * aspect);
                    else h = (int)Math.Round(W / aspect);
                    if (w < 1) w = 1;
                    if (w > W) w = W;
                    if (h < 1) h = 1;
                    if (h > H) h = H;
                    // Rounding can leave the size unchanged; the source is then already the wanted
                    // shape.
                    if (w == W && h == H) return src;
                    body = new CroppedBitmap(src0, new Int32Rect((W - w) / 2, (H - h) / 2, w, h));
                }
                else {
                    // far from the wanted shape: pad it out so nothing of the picture is lost
                    int w = W, h = H;
                    // A wider picture keeps its width and gains height, e.g. 2000×500 to 1.0 gives
                    // h = 2000, centred with 750 pixels above and below.
                    if (pic > aspect) h = (int)Math.Round(W / aspect);
                    else w = (int)Math.Round(H * aspect);
                    if (w < W) w = W;
                    if (h < H) h = H;
                    var dv = new DrawingVisual(); // no background ⇒ the padding is transparent, not white
                    using (var dc = dv.RenderOpen()) dc.DrawImage(src0, new Rect((w - W) / 2.0, (h - H) / 2.0, W, H));
                    // 96 dpi makes one device-independent unit one pixel, so the drawn rectangle
                    // matches the source pixels.
                    var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                    rtb.Render(dv);
                    body = rtb;
                }
                try { body.Freeze(); } catch { }
                Directory.CreateDirectory(Dir);
                // Writing to a side file and renaming means a reader never sees a half-written png
                // under the final name.
                var tmp = file + ".part";
                using (var fos = File.Create(tmp)) {
                    var enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(body));
                    enc.Save(fos);
                }
                // an old result out of the way first, or the rename fails
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);
                return file;
            }
            catch { return src; }
        }
        static string Stem(string name) {
            var sb = new StringBuilder();
            var s = Path.GetFileNameWithoutExtension(name ?? "");
            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                if (char.IsLetterOrDigit(c)) sb.Append(c);
                else if (c == '-' || c == '_') sb.Append('_');
                // Caps the stem at 24 characters; other characters are dropped.
                if (sb.Length >= 24) break;
            }
            return sb.Length == 0 ? "img" : sb.ToString();
        }
        static string Hash(string s) {
            uint h = 2166136261u; // FNV-1a — stable across processes, unlike string.GetHashCode
            var x = s ?? "";
            for (int i = 0; i < x.Length; i++) { h ^= x[i]; h *= 16777619u; }
            return h.ToString("x8", CultureInfo.InvariantCulture);
        }
    }
}
