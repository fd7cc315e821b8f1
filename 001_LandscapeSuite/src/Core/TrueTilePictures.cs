/*
 * Turns a tile variant into a cached PNG picture of its laid tiles. LookFor resolves a block and
 * variant into a TileLook. The picture methods pass that look to Picture, which reuses a file
 * under Dir when its cache key already has one and otherwise calls Render. Render asks
 * TrueTiles.Draw for joint lines and tile polygons on a 256 by 160 canvas and paints them either
 * as black ink or as coloured tiles with joints. Failures are logged through Fault.Note and return
 * null or false.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    public static class TrueTilePictures
    {
        public const float WindowJointPen = 1.2f;
        public const float PaperJointPen = 1.3f;
        public const float PaperFramePen = 2f;

        public static string Dir { get { return LibraryHome.ThumbSubIn(Db.LibraryRoot, "TrueTiles"); } }

        /// <summary>
        /// Returns null in four cases: an empty block id or variant key, missing LayFacts, LayFacts
        /// whose CanLay is false, or any exception, which is logged. When props is not passed, the
        /// item's properties are read from Db.
        /// </summary>
        public static TileLook LookFor(string blockId, string variantKey, Dictionary<string, string> props = null)
        {
            if (string.IsNullOrEmpty(blockId) || string.IsNullOrEmpty(variantKey)) return null;
            try
            {
                LayFacts f = LaySource.For(blockId, variantKey);
                if (f == null || !f.CanLay) return null;
                if (props == null) props = Db.ItemProps(blockId);
                bool one;
                var colours = TrueTiles.ColoursFor(ItemColours.Of(props), VariantColours.SlotOf(variantKey), out one);
                return TrueTiles.LookOf(f, colours, one);
            }
            catch (Exception ex) { Fault.Note("TrueTilePictures.LookFor — the variant keeps its hatch picture", ex); return null; }
        }

        public static string Colour(TileLook look) { return Picture(look, TilePaint.Colour); }
        public static string Ink(TileLook look) { return Picture(look, TilePaint.Paper); }
        public static string Drawing(TileLook look) { return Picture(look, TilePaint.Drawing); }

        public static string ColourFor(string blockId, string variantKey, Dictionary<string, string> props = null)
        {
            var look = LookFor(blockId, variantKey, props);
            return look == null ? null : Colour(look);
        }

        /// <summary>
        /// Paper uses three courses and the other paints use four. The count goes into both the
        /// cache key and TrueTiles.Draw, so changing it writes new files instead of reusing old
        /// ones.
        /// </summary>
        public static int CoursesOf(TilePaint paint) { return paint == TilePaint.Paper ? 3 : 4; }
        /// <summary>
        /// The style word is part of the cache key. Paper and Drawing share the same ink flag, so
        /// only this word gives each of them its own file.
        /// </summary>
        public static string StyleWord(TilePaint paint)
        {
            switch (paint)
            {
                case TilePaint.Paper: return "paper1";
                case TilePaint.Drawing: return "drawing1";
                default: return "colour1";
            }
        }

        /// <summary>
        /// Null means no picture, and the caller keeps its hatch picture. The key covers the look,
        /// the ink flag, the 256 by 160 size, the course count and the style word.
        /// </summary>
        private static string Picture(TileLook look, TilePaint paint)
        {
            if (look == null || look.Spec == null) return null;
            bool ink = paint != TilePaint.Colour;
            string key = TrueTiles.CacheKey(look, ink, 256, 160, CoursesOf(paint), StyleWord(paint));
            if (string.IsNullOrEmpty(key)) return null;
            string path;
            try { path = System.IO.Path.Combine(Dir, "tt_" + key + ".png"); }
            catch (Exception ex) { Fault.Note("TrueTilePictures — no Thumbs folder", ex); return null; }
            if (System.IO.File.Exists(path)) return path;
            try
            {
                string capped;
                if (!Render(look, paint, path, out capped)) return null;
                // The picture is still written when Draw stopped at its limits; the cap words only
                // go to the thumbnail log.
                if (capped != null) ThumbnailService.LogLine(path, "TB22 true tiles: " + capped);
                return path;
            }
            catch (Exception ex)
            {
                Fault.Note("TrueTilePictures — a true-tile picture was not drawn (the hatch picture stands)", ex);
                return null;
            }
        }

        /// <summary>
        /// True maps to Paper and false to Drawing, so this overload never draws a Colour picture.
        /// </summary>
        public static bool Render(TileLook look, bool ink, string path, out string capped)
        {
            return Render(look, ink ? TilePaint.Paper : TilePaint.Drawing, path, out capped);
        }

        /// <summary>
        /// Returns false without writing a file when the look or path is missing, or when the
        /// drawing has neither joints nor tiles.
        /// </summary>
        public static bool Render(TileLook look, TilePaint paint, string path, out string capped)
        {
            capped = null;
            if (look == null || look.Spec == null || string.IsNullOrEmpty(path)) return false;
            TilePic pic = TrueTiles.Draw(look, 256d, 160d, CoursesOf(paint), paint == TilePaint.Colour, 2500, 4000);
            if (pic.Capped) capped = pic.CapWords;
            if (pic.Joints.Count == 0 && pic.Tiles.Count == 0) return false;
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            // The PNG is saved beside the target as .tmp and then moved into place. If the target
            // appeared in the meantime, that file is kept and the temporary one deleted, since
            // File.Move throws on an existing destination.
            string tmp = path + ".tmp";
            using (var bmp = new Bitmap(256, 160, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    if (paint == TilePaint.Paper) PaintInk(g, pic, PaperJointPen, true);
                    else if (paint == TilePaint.Drawing) PaintInk(g, pic, WindowJointPen, false);
                    else PaintColour(g, pic, look);
                }
                bmp.Save(tmp, System.Drawing.Imaging.ImageFormat.Png);
            }
            if (System.IO.File.Exists(path))
            {
                try { System.IO.File.Delete(tmp); } catch { }
            }
            else System.IO.File.Move(tmp, path);
            return true;
        }

        /// <summary>
        /// Starts from a transparent background. For Paper, the frame drawn at 1,1 with size 254 by
        /// 158 ends at 255,159, the last column and row of the bitmap.
        /// </summary>
        private static void PaintInk(Graphics g, TilePic pic, float jointPen, bool framed)
        {
            g.Clear(Color.Transparent);
            using (var pen = new Pen(Color.Black, jointPen))
            {
                foreach (var j in pic.Joints) g.DrawLine(pen, (float)j[0], (float)j[1], (float)j[2], (float)j[3]);
            }
            if (framed)
            {
                using (var frame = new Pen(Color.Black, PaperFramePen))
                    g.DrawRectangle(frame, 1, 1, 254, 158);
            }
        }

        /// <summary>
        /// The first look colour, or TrueTiles.Grey when there is none, sets the joint colour
        /// through PresPaving.JointHex. The background is that first colour when Spec.Drawn is set,
        /// and the joint colour otherwise. Each tile is a flat x,y array made into a polygon.
        /// </summary>
        private static void PaintColour(Graphics g, TilePic pic, TileLook look)
        {
            string drawn = look.Colours.Count > 0 ? look.Colours[0].Hex : TrueTiles.Grey;
            string joint = LandscapeSuite.Core.Presentation.PresPaving.JointHex(drawn, null);
            bool slate = !string.IsNullOrEmpty(look.Spec.Drawn);
            g.Clear(slate ? Col(drawn) : Col(joint));
            var brushes = new List<SolidBrush>();
            try
            {
                foreach (var c in look.Colours) brushes.Add(new SolidBrush(Col(c.Hex)));
                if (brushes.Count == 0) brushes.Add(new SolidBrush(Col(TrueTiles.Grey)));
                for (int i = 0; i < pic.Tiles.Count; i++)
                {
                    var v = pic.Tiles[i];
                    var poly = new PointF[v.Length / 2];
                    for (int k = 0; k < poly.Length; k++) poly[k] = new PointF((float)v[2 * k], (float)v[2 * k + 1]);
                    // A tile with no ColourOf entry uses brush 0, and indexes are clamped: with
                    // three brushes, 5 becomes 2 and -1 becomes 0.
                    int c = i < pic.ColourOf.Count ? pic.ColourOf[i] : 0;
                    g.FillPolygon(brushes[Math.Max(0, Math.Min(brushes.Count - 1, c))], poly);
                }
            }
            finally { foreach (var b in brushes) b.Dispose(); }
            // Joints are drawn after the fills so they sit on top.
            using (var pen = new Pen(Col(joint), WindowJointPen))
            {
                foreach (var j in pic.Joints) g.DrawLine(pen, (float)j[0], (float)j[1], (float)j[2], (float)j[3]);
            }
        }

        /// <summary>
        /// A hex that NormHex rejects falls back to TrueTiles.Grey, and one that FromHtml rejects
        /// gives Color.Gray.
        /// </summary>
        private static Color Col(string hex)
        {
            string h = ItemColours.NormHex(hex) ?? TrueTiles.Grey;
            try { return ColorTranslator.FromHtml(h); } catch { return Color.Gray; }
        }
    }
}
