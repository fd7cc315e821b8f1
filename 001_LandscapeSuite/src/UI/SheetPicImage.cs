using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Laying;
namespace LandscapeSuite.UI
{
    // A sheet's picture, drawn at the asked width and height by a PaperView that never
    // enters the window's tree, and written out as PNG bytes.
    internal static class SheetPicImage
    {
        public static byte[] Png(PaperPicture pic, int w, int h)
        {
            if (pic == null || w <= 0 || h <= 0) return null;
            try
            {
                // The view is never placed in a window, so the Measure, Arrange and UpdateLayout
                // calls below are what give it a size and content. Without them it would render
                // blank.
                PaperView v = new PaperView { Width = w, Height = h };  // the picture's own face - no bar of its own
                v.ShowBar = false;
                v.Show(pic, null, new LayPt(0, 0), 0, null);
                v.Measure(new Size(w, h));
                v.Arrange(new System.Windows.Rect(0, 0, w, h));
                v.UpdateLayout();
                // At 96 dpi one device-independent unit is one pixel, so the bitmap is exactly w
                // by h pixels.
                RenderTargetBitmap b = new RenderTargetBitmap(w, h, 96, 96,
                    System.Windows.Media.PixelFormats.Pbgra32);
                b.Render(v);
                b.Freeze();
                PngBitmapEncoder enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(b));
                using (MemoryStream m = new MemoryStream()) { enc.Save(m); return m.ToArray(); }
            }
            catch (Exception e) { Fault.Note("SheetPicImage — a sheet's picture was not drawn", e); return null; }
        }
        // A picture's PNG file, as an ImageSource - or null when there is no file or it
        // will not read.
        public static ImageSource Load(string file)
        {
            if (string.IsNullOrEmpty(file)) return null;
            try
            {
                if (!File.Exists(file)) return null;
                // The file is read whole into memory, so the image never holds the file open or
                // locked.
                byte[] bytes = File.ReadAllBytes(file);
                BitmapImage bi = new BitmapImage();
                using (MemoryStream m = new MemoryStream(bytes))
                {
                    bi.BeginInit();
                    // OnLoad decodes the whole image during EndInit. The stream is disposed right
                    // after, so a lazy decode would fail.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.StreamSource = m;
                    bi.EndInit();
                }
                // Freezing lets the image be used from threads other than the one that loaded it.
                bi.Freeze();
                return bi;
            }
            catch (Exception e) { Fault.Note("SheetPicImage — a sheet's picture was not read", e); return null; }
        }
    }
}
