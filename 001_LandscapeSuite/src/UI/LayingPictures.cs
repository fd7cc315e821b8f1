/*
 * Makes 64-pixel pictures of laid items, trying three sources in turn: the item's best photo (only
 * when photoFirst is set), tiles rendered from the variant's laying pattern and colours, and the
 * thumbnail file. Each result, null included, is cached under block id, variant key and the photo
 * flag, so a missing picture is not looked up again. Errors from the database, files or rendering
 * are noted with Fault.Note and turn into a null picture, letting the next source be tried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>The pictures of laid items, drawn at 64×64 and cached by block id, variant key
    /// and whether the photo comes first.</summary>
    internal static class LayingPictures
    {
        /// <summary>
        /// Serves both as the decode width for files and as the width and height of rendered tiles.
        /// </summary>
        private const int Px = 64; // the picture's side, in pixels

        private static readonly Dictionary<string, ImageSource> _cache =
            new Dictionary<string, ImageSource>(StringComparer.Ordinal);

        /// <summary>The item's photo when asked for first, else its laying tiles for the variant,
        /// else its thumbnail; null when there is none.</summary>
        public static ImageSource Of(string blockId, string vk, bool photoFirst)
        {
            if (string.IsNullOrEmpty(blockId)) return null;
            // For example block "B7" with a null variant key and no photo gives "B7||t"; the flag
            // keeps photo and tile pictures of one item apart.
            string key = blockId + "|" + vk + "|" + (photoFirst ? "p" : "t");
            ImageSource got;
            // A cached null also returns here, since TryGetValue is true for any stored key.
            if (_cache.TryGetValue(key, out got)) return got;
            ImageSource src = null;
            try
            {
                var def = Db.BlockJobFirst(blockId);
                if (def != null)
                {
                    // Each step runs only while src is still null, so the first source that yields
                    // a picture wins.
                    if (photoFirst) src = FromFile(ThumbPeek.BestPicture(def));
                    if (src == null) src = Tiles(def, vk);
                    if (src == null) src = FromFile(def.ThumbPath);
                }
            }
            catch (Exception e) { Fault.Note("LayingPictures — the item's picture", e); }
            // Past 64 entries the whole cache is emptied rather than trimmed, so it holds at most
            // 65 pictures after the add below.
            if (_cache.Count > 64) _cache.Clear();
            _cache[key] = src;
            return src;
        }

        private static ImageSource FromFile(string file)
        {
            try
            {
                // A missing path or file gives null, letting Of fall through to its next source.
                if (string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(file, UriKind.Absolute);
                // OnLoad reads the whole file during EndInit, so the file is not held open.
                // DecodePixelWidth decodes it straight to 64 wide, with the height following the
                // aspect ratio.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.DecodePixelWidth = Px;
                bmp.EndInit();
                // Freezing makes the bitmap read-only and usable from any thread, fit for sharing
                // from the cache.
                bmp.Freeze();
                return bmp;
            }
            catch (Exception e) { Fault.Note("LayingPictures — a photo", e); return null; }
        }

        private static ImageSource Tiles(BlockDef def, string vk)
        {
            // Without a variant key there is no pattern to draw, so tiles are skipped.
            if (string.IsNullOrEmpty(vk)) return null;
            string w, x, pat, grp;
            // Of the four parts, only the pattern name is read below; the whole key is still
            // passed on for the colour slot and the picture.
            CountEngine.SplitVariantKey(vk, out w, out x, out pat, out grp);
            PatternFact pf = null;
            try
            {
                // The pattern is matched by name, ignoring case; with no match or a failed read,
                // pf stays null and is passed on as such.
                var p = System.Linq.Enumerable.FirstOrDefault(Db.GetLayingPatterns(),
                    q => string.Equals(q.Name, pat, StringComparison.OrdinalIgnoreCase));
                if (p != null) pf = new PatternFact(p.Name, p.Bond, p.BondAngle);
            }
            catch (Exception e) { Fault.Note("LayingPictures — the laying pattern", e); }
            List<ItemColour> shades;
            // If the colours cannot be read, an empty list is used, and the shades.Count > 0 flag
            // tells the picture it has no colours.
            try { shades = VariantColours.Of(ItemColours.Of(Db.ItemProps(def.Id)), VariantColours.SlotOf(vk)); }
            catch (Exception e) { Fault.Note("LayingPictures — the colours", e); shades = new List<ItemColour>(); }
            return Render(ProjectItemsWindow.VariantPictureOf(vk, pf, shades, shades.Count > 0,
                Px, Px, "no size"));
        }

        private static ImageSource Render(System.Windows.UIElement el)
        {
            try
            {
                // The element is never shown in a window, so it has to be measured and arranged by
                // hand at 64×64 before it can be rendered.
                el.Measure(new System.Windows.Size(Px, Px));
                el.Arrange(new System.Windows.Rect(0, 0, Px, Px));
                el.UpdateLayout();
                // At 96 dpi one layout unit is one pixel, so the 64-unit element fills the
                // 64-pixel bitmap exactly.
                var rtb = new RenderTargetBitmap(Px, Px, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(el);
                rtb.Freeze();
                return rtb;
            }
            catch (Exception e) { Fault.Note("LayingPictures — the tile picture was not drawn", e); return null; }
        }
    }
}
