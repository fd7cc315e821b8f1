namespace LandscapeSuite.Core;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using LandscapeSuite.Core.Tables;
using LandscapeSuite.Core.Lay;

/// <summary>“the legend swatch picture, as its own module with no AutoCAD dependency”</summary>
public static class SwatchPictures
{
    /// <summary>One fixed size for every swatch, so they are all of a size; landscape 16:10.</summary>
    public const int PicW = 256, PicH = 160;

    /// <summary>The pixels one drawing unit is drawn at. The drawing is 16 by 10 units.</summary>
    private const double Px = 16.0;

    /// <summary>Where the pictures live.</summary>
    public static string Dir { get { return LibraryHome.ThumbSubIn(Data.Db.LibraryRoot, "Swatches"); } }

    /// <summary>“The picture for one cell's swatch, or null if the source cell's own picture is the one
    /// to use. <paramref name="pictureMm"/> and <paramref name="frameMm"/> are the job's swatch and
    /// frame sizes in mm.”</summary>
    public static string For(ScheduleBuilder.Cell cell, TableLook look, double pictureMm, double frameMm)
    {
        if (cell == null || look == null) return null;
        TableColour colour = look.Colour;
        try
        {
            // Each branch returns its own picture; a cell that matches none, or any failure, falls
            // through to null so the cell keeps its own picture.
            if (cell.Swatch == SwatchKind.Strip)
            {
                // the run and the across size swap for a soldier course
                double run = cell.Soldier ? cell.UnitL : cell.UnitW;
                // For example a 200 by 100 unit laid as a soldier course runs 200 and is 100
                // across; laid otherwise it runs 100 and is 200 across.
                double across = cell.Soldier ? cell.UnitW : cell.UnitL;
                return Draw(SymbolSwatch.Strip(across, run, pictureMm, frameMm, cell.Colours, colour),
                            null, SymbolSwatch.Key(new object[] { "strip", across, run, pictureMm, frameMm, ColKey(cell.Colours, colour) }));
            }
            if (cell.Swatch == SwatchKind.Steps)
            {
                SwatchGeom g = SymbolSwatch.Steps(cell.GoingMm, cell.UnitL, cell.UnitW, pictureMm, frameMm, cell.Colours, colour, cell.TileLook);
                // The cache key carries every input to the drawing, so a changed input gives a new
                // file rather than a stale one.
                string k = SymbolSwatch.Key(new object[] { "steps", cell.GoingMm, cell.UnitL, cell.UnitW, pictureMm, frameMm, ColKey(cell.Colours, colour) });
                // A tile look wins over the hatch picture: the steps are drawn from the geometry
                // alone, keyed by the pattern.
                if (cell.TileLook != null && cell.TileLook.Spec != null)
                    return Draw(g, null, SymbolSwatch.Key(new object[] { "steps-tt", k, LayPattern.PatName(cell.TileLook.Spec), cell.TileLook.Spec.Drawn ?? "" }));
                string hS = HatchPicture(cell, colour);
                // The hatch file's write time is in the key, so editing the hatch picture forces a
                // fresh swatch.
                if (hS != null) return Draw(g, null, SymbolSwatch.Key(new object[] { "steps-h", k, hS, File.GetLastWriteTimeUtc(hS).Ticks.ToString() }), hS);
                return Draw(g, null, k);
            }
            // “A ramp is the hatch, laid in the ramp's own outline, with its unit chevron over it”
            if (cell.Ramp && cell.TileLook == null)
            {
                string h = HatchPicture(cell, colour);
                // A ramp with no hatch picture to lay has nothing of its own to show, so the
                // source picture is kept.
                if (h == null) return null;
                SwatchGeom g = SymbolSwatch.RampArrow(frameMm);
                g.Frame = true;
                // One tread covering the whole 16 by 10 box, so the hatch fills the entire ramp
                // swatch.
                g.Treads.Add(new[] { 0.0, 0.0, Px, 10.0 });
                return Draw(g, null, SymbolSwatch.Key(new object[] { "ramp-h", h, File.GetLastWriteTimeUtc(h).Ticks.ToString(), frameMm }), h);
            }
            // A laid field carries the pattern's own layout, a ramp with its arrow over it
            if (cell.TileSpec != null && cell.TileLook != null)
            {
                List<double[]> joints;
                SwatchGeom g = FieldGeom(cell.TileLook, pictureMm, frameMm, cell.Colours, colour, out joints);
                if (cell.Ramp)
                {
                    SwatchGeom arrow = SymbolSwatch.RampArrow(frameMm);
                    g.Lines.AddRange(arrow.Lines);
                    g.Fills.AddRange(arrow.Fills);
                    g.Texts.AddRange(arrow.Texts);
                }
                LaySpec s = cell.TileLook.Spec;
                // The "ramp" word is added to the key so a ramp and a plain field with the same
                // pattern do not share one cached file.
                return Draw(g, joints, cell.Ramp
                    ? SymbolSwatch.Key(new object[] { "field2", LayPattern.PatName(s), s.L, s.W, s.EffGap, cell.TileLook.Angle, pictureMm, frameMm, ColKey(cell.Colours, colour), "ramp" })
                    : SymbolSwatch.Key(new object[] { "field2", LayPattern.PatName(s), s.L, s.W, s.EffGap, cell.TileLook.Angle, pictureMm, frameMm, ColKey(cell.Colours, colour) }));
            }
            // “Material: colour the picture itself, if this cell has one to colour”
            if (colour != TableColour.Off && cell.Colours != null && cell.Colours.Count > 0 && !string.IsNullOrEmpty(cell.ImagePath) && File.Exists(cell.ImagePath))
            {
                string fill, line;
                SymbolSwatch.HatchColours(cell.Colours, colour, out fill, out line);
                // With no fill colour from the rule the cell keeps its uncoloured picture.
                if (fill != null) return Colourise(cell.ImagePath, fill, line);
            }
        }
        catch (Exception ex) { Fault.Note("SwatchPictures.For — the cell keeps its own picture", ex); }
        return null;
    }

    /// <summary>“The order and the colour set are part of the picture”</summary>
    private static string ColKey(IList<string> cols, TableColour c)
    {
        // Colours are listed only when colouring is on; with None, any colour list gives the same
        // key.
        return TableFace.ColourWord(c) + (c == TableColour.Off || cols == null ? "" : ":" + string.Join(",", cols));
    }

    /// <summary>The layout of a laid field: its tile fills and its joints, cut to the 16 by 10 box, with
    /// the magnify word in the corner when the pattern is drawn enlarged. With no colours given, the
    /// look's own colours fill the tiles.</summary>
    public static SwatchGeom FieldGeom(TileLook look, double pictureMm, double frameMm, IList<string> colours, TableColour colour, out List<double[]> joints)
    {
        SwatchGeom g = new SwatchGeom(); g.Frame = true;
        joints = new List<double[]>();
        if (look == null || look.Spec == null) return g;
        LaySpec s = look.Spec;
        int scale;
        // The smaller tile side sets the scale, so the narrower dimension is the one kept
        // readable.
        double per = SymbolSwatch.UnitsPerMm(Math.Min(s.L, s.W), pictureMm, out scale);
        g.Magnify = scale; g.UnitsPerMm = per;
        // The tile colours are used only when table colouring is on.
        TilePic p = TrueTiles.DrawAt(look, Px, 10.0, per, colour != TableColour.Off, 2500, 4000);
        IList<string> cols = colours != null && colours.Count > 0 ? colours : ColoursOf(look);
        SymbolSwatch.TileFills(g, p.Tiles, p.ColourOf, 10.0, cols, colour);
        foreach (double[] j in p.Joints)
        {
            double[] jb = TrueTiles.CutLineToBox(j, Px, 10.0);
            // Y is flipped to 10 minus y so the joints use the same y-up units as the fills, which
            // P turns back to pixels.
            if (jb != null) joints.Add(new[] { jb[0], 10.0 - jb[1], jb[2], 10.0 - jb[3] });
        }
        if (scale > 1)
        {
            double th = Math.Max(0.8, SymbolSwatch.PaperToUnits(1.8, frameMm));
            string word = TableFace.MagnifyWord(scale);
            // About 0.6 of the text height per character pulls the word back from the 15.7 edge,
            // so it ends in the top right corner.
            g.Texts.Add(new SwText { X = 15.7 - th * 0.6 * word.Length, Y = 9.7 - th, H = th, Text = word });
        }
        return g;
    }

    /// <summary>The look's colour hexes, in order.</summary>
    private static List<string> ColoursOf(TileLook look)
    {
        List<string> cols = new List<string>();
        if (look != null) foreach (TileColour c in look.Colours) if (c != null && !string.IsNullOrEmpty(c.Hex)) cols.Add(c.Hex);
        return cols;
    }

    /// <summary>“A laid pattern's hand hatch picture, coloured by the earlier step's rule”</summary>
    private static string HatchPicture(ScheduleBuilder.Cell cell, TableColour colour)
    {
        if (cell == null || string.IsNullOrEmpty(cell.ImagePath) || !File.Exists(cell.ImagePath)) return null;
        if (colour != TableColour.Off && cell.Colours != null && cell.Colours.Count > 0)
        {
            string fill, line;
            SymbolSwatch.HatchColours(cell.Colours, colour, out fill, out line);
            if (fill != null)
            {
                string fh = Colourise(cell.ImagePath, fill, line);
                if (fh != null) return fh;
            }
        }
        // When there is no colouring, or colouring fails, the uncoloured source picture is used.
        return cell.ImagePath;
    }

    /// <summary>A hex colour, or <paramref name="dflt"/> when there is none or it cannot be read.</summary>
    private static Color Col(string hex, Color dflt)
    {
        string h = ItemColours.NormHex(hex);
        if (h == null) return dflt;
        try { return ColorTranslator.FromHtml(h); }
        catch { return dflt; }
    }

    /// <summary>Draws a swatch and writes its PNG, returning the path, or null when there is nothing
    /// to draw or no folder for it. A picture that is already there is reused, not redrawn: the cached
    /// file is named by every input.</summary>
    public static string Draw(SwatchGeom g, List<double[]> joints, string key, string treadImage = null)
    {
        if (g == null || string.IsNullOrEmpty(key)) return null;
        string path;
        try { path = Path.Combine(Dir, "sw_" + key + ".png"); }
        catch (Exception ex) { Fault.Note("SwatchPictures — no Thumbs folder", ex); return null; }
        // “A picture already there is REUSED, not redrawn – the cached file is named by every input”
        if (File.Exists(path)) return path;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Written to a temp name and moved into place, so a reader never sees half a PNG.
        string tmp = path + ".tmp";
        using (Bitmap bmp = new Bitmap(PicW, PicH, PixelFormat.Format32bppArgb))
        {
            using (Graphics gr = Graphics.FromImage(bmp))
            {
                gr.SmoothingMode = SmoothingMode.AntiAlias;
                gr.TextRenderingHint = TextRenderingHint.AntiAlias;
                gr.Clear(Color.Transparent);
                // a stair's hatch lies in its treads and nowhere else
                if (treadImage != null && g.Treads.Count > 0) PaintTreads(gr, g, treadImage);
                Paint(gr, g, joints);
            }
            bmp.Save(tmp, ImageFormat.Png);
        }
        // Another caller wrote the same picture meanwhile; its file is kept and this temp is
        // dropped.
        if (File.Exists(path)) { try { File.Delete(tmp); } catch { } return path; }
        File.Move(tmp, path);
        return path;
    }

    /// <summary>“the hatch picture laid into the treads, as a tile of the picture”
    /// don't crumple the source: tile it, and crop at the swatch's edge</summary>
    private static void PaintTreads(Graphics gr, SwatchGeom g, string image)
    {
        try
        {
            using (Image src = Image.FromFile(image))
            {
                float th = PicH;
                // The tile is scaled to the swatch height with its aspect kept; Max(1, …) avoids a
                // zero height or a zero-size bitmap.
                float tw = (float)(src.Width * th / Math.Max(1, src.Height));
                using (Bitmap tile = new Bitmap(src, Math.Max(1, (int)tw), Math.Max(1, (int)th)))
                using (TextureBrush br = new TextureBrush(tile, WrapMode.Tile))
                    foreach (double[] t in g.Treads)
                    {
                        // Treads are x1, y1, x2, y2 in y-up units; taking the corners this way
                        // gives the top-left point and a positive height after the flip.
                        PointF a = P(t[0], t[3]), b = P(t[2], t[1]);
                        gr.FillRectangle(br, a.X, a.Y, b.X - a.X, b.Y - a.Y);
                    }
            }
        }
        catch (Exception ex) { Fault.Note("SwatchPictures — the hatch was not laid in the treads", ex); }
    }

    /// <summary>“Drawing units to picture pixels – y up to y down.”</summary>
    private static PointF P(double x, double y) { return new PointF((float)(x * Px), (float)((10.0 - y) * Px)); }

    /// <summary>Paints the fills, the joints, the lines, the texts and the frame.</summary>
    public static void Paint(Graphics gr, SwatchGeom g, List<double[]> joints)
    {
        // “Group fills BENEATH the lines, so a joint drawn over a tile edge still reads”
        foreach (SwFill f in g.Fills)
        {
            // A polygon needs at least three points; smaller fills are skipped.
            if (f.Pts.Count < 3) continue;
            PointF[] pts = new PointF[f.Pts.Count];
            for (int i = 0; i < pts.Length; i++) pts[i] = P(f.Pts[i][0], f.Pts[i][1]);
            using (SolidBrush br = new SolidBrush(Col(f.Hex, Color.Black))) gr.FillPolygon(br, pts);
        }
        if (joints != null)
            using (Pen pen = new Pen(Color.Black, 1.3f))
                foreach (double[] j in joints) gr.DrawLine(pen, P(j[0], j[1]), P(j[2], j[3]));
        foreach (SwLine l in g.Lines)
            using (Pen pen = new Pen(Col(l.Hex, Color.Black), (float)Math.Max(1.3, l.W * Px)))
                gr.DrawLine(pen, P(l.X1, l.Y1), P(l.X2, l.Y2));
        foreach (SwText t in g.Texts)
            using (Font f = new Font("Arial", (float)Math.Max(6, t.H * Px), GraphicsUnit.Pixel))
                gr.DrawString(t.Text, f, Brushes.Black, P(t.X, t.Y + t.H * 1.15));
        if (g.Frame) using (Pen pen = new Pen(Color.Black, 2)) gr.DrawRectangle(pen, 1, 1, PicW - 2, PicH - 2);
    }

    /// <summary>The cell's own hatch coloured by the table colour: the near-white or see-through paper
    /// takes the rule's fill colour and every other pixel the rule's line colour, when there is one.
    /// Cached: the key is the source, its time and the two colours.</summary>
    public static string Colourise(string src, string fillHex, string lineHex)
    {
        // The key includes the source's write time, so a changed hatch file gives a new coloured
        // copy.
        string key = SymbolSwatch.Key(new object[] { "hatch", src, File.GetLastWriteTimeUtc(src).Ticks.ToString(), fillHex, lineHex ?? "" });
        string path = Path.Combine(Dir, "sw_" + key + ".png");
        if (File.Exists(path)) return path;
        Directory.CreateDirectory(Dir);
        Color fill = Col(fillHex, Color.White);
        Color? line = null;
        if (lineHex != null) line = Col(lineHex, Color.Black);
        Bitmap src2;
        using (System.IO.FileStream fs = File.OpenRead(src))
        using (Bitmap raw = new Bitmap(fs)) src2 = new Bitmap(raw); // an Image keeps the .png's handle until it dies
        using (src2)
        {
            for (int y = 0; y < src2.Height; y++)
                for (int x = 0; x < src2.Width; x++)
                {
            Color c = src2.GetPixel(x, y);
            // semi-transparent and near-white both read as the paper
            if (c.A < 40 || (c.R > 225 && c.G > 225 && c.B > 225)) src2.SetPixel(x, y, fill);
                        else if (line != null) src2.SetPixel(x, y, line.Value);
                    }
            // written to a temp name, then moved into place unless another picture got there first
            string tmp = path + ".tmp";
            src2.Save(tmp, ImageFormat.Png);
            if (File.Exists(path)) { try { File.Delete(tmp); } catch { } } else File.Move(tmp, path);
        }
        return path;
    }
}
