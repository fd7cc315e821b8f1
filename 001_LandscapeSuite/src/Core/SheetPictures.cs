using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Pictures of a sheet's layout: where they are kept in the job, and how
    /// one is drawn from the layout and the drawing's model space.
    /// </summary>
    public static class SheetPictures
    {
        /// <summary>The folder in a job that holds the sheet pictures, one file to a sheet.</summary>
        public const string Folder = "SheetPics";

        /// <summary>The longer side of a picture, in pixels.</summary>
        public const int MaxPx = 1280;

        /// <summary>A sheet's picture was just kept — said with the sheet's id.</summary>
        public static event Action<string> Kept;

        /// <summary>Signals that a sheet's picture was kept. A handler's throw is noted and goes no further.</summary>
        public static void Said(string sheetId)
        {
            var h = Kept;
            // The delegate is copied first so a handler removed mid-call cannot leave a null to
            // invoke.
            if (h != null) try { h(sheetId); } catch (Exception x) { Fault.Note("SheetPictures.Kept", x); }
        }

        /// <summary>The path of a sheet's picture in the job, whether or not it is there.</summary>
        public static string FileOf(string pid, string sheetId)
        {
            if (string.IsNullOrEmpty(pid) || string.IsNullOrEmpty(sheetId)) return null;
            string dir;
            // A job folder that cannot be found, or that throws, leaves the sheet with no path,
            // and every caller then gives up quietly.
            try { dir = Db.JobItemsDirOf(pid); } catch { dir = null; }
            if (!string.IsNullOrEmpty(dir)) return FileIn(dir, sheetId);
            return null;
        }

        /// <summary>The path of a sheet's picture in a given job folder, whether or not it is there.</summary>
        public static string FileIn(string dir, string sheetId)
        {
            // Any character other than a letter, digit, dash or underscore becomes an underscore,
            // so an id like "a/b:c" is kept as "a_b_c.png". Two ids that differ only in such
            // characters share one file.
            string name = new string((sheetId ?? "").Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
            return Path.Combine(dir ?? "", Folder, name + ".png");
        }

        /// <summary>The picture of a sheet in a job, or null.</summary>
        public static string Find(string pid, string sheetId)
        {
            string p = FileOf(pid, sheetId);
            try { return p != null && File.Exists(p) ? p : null; } catch { return null; }
        }

        /// <summary>Keeps a picture of a sheet in the job. True on success.</summary>
        public static bool Put(string pid, string sheetId, byte[] png)
        {
            if (png == null || png.Length == 0) return false;
            string path = FileOf(pid, sheetId);
            if (path == null) return false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, png);
                return true;
            }
            catch (Exception x)
            {
                Fault.Note("SheetPictures.Put — a sheet's picture was not kept", x);
                return false;
            }
        }

        /// <summary>
        /// The layers a sheet's own layout shows: each printing viewport with the
        /// drawing's model space behind it, then the paper itself.
        /// </summary>
        public static List<PaperLayer> Layers(SheetLayout lo, PaperIndex model)
        {
            var layers = new List<PaperLayer>();
            if (lo == null) return layers;
            if (model != null)
            {
                foreach (var vp in lo.Vps)
                {
                    // A viewport is drawn only if it is on, on a printing layer, has a positive
                    // scale and a clip of at least three points, enough to enclose an area.
                    if (vp == null || !vp.On || !vp.LayerPrints || vp.CustomScale <= 0 || vp.Clip == null || vp.Clip.Count < 3) continue;
                    var l = vp.Layer2;
                    layers.Add(new PaperLayer { Index = model, MmPerUnit = l.MmPerUnit, TurnRad = l.TurnRad, Origin = l.Origin, PaperAt = l.PaperAt, Clip = l.Clip, Frozen = l.Frozen });
                }
            }
            // The paper goes last so it is drawn over the model behind the viewports.
            if (lo.Paper.Count > 0)
                layers.Add(new PaperLayer { Index = new PaperIndex(lo.Paper, LevelCellPerUnit / Math.Max(1e-9, lo.MmPerPaperUnit)), MmPerUnit = lo.MmPerPaperUnit, Model = false });
            return layers;
        }

        /// <summary>The drawing's own model space as one picture layer, or null.</summary>
        public static PaperIndex ModelIndex(SheetRead r)
        {
            if (r == null || r.Model == null || r.Model.Count == 0) return null;
            // A missing model denominator is taken as 100. With a denominator of 100 and 1 mm per
            // unit this gives 17000 cells per unit.
            return new PaperIndex(r.Model, LevelCellPerUnit * (r.ModelDen > 0 ? r.ModelDen : 100) / Math.Max(1e-9, r.Mm));
        }

        /// <summary>The index cells to a paper millimetre.</summary>
        const double LevelCellPerUnit = 170;

        /// <summary>
        /// What the sheet prints, in millimetres — the paper's own items and the
        /// viewport outlines. False when nothing is printed.
        /// </summary>
        public static bool Extent(SheetLayout lo, out double x0, out double y0, out double x1, out double y1)
        {
            // The bounds start inverted so the first point seen sets them; if nothing is read they
            // stay inverted and the test below fails.
            x0 = y0 = double.MaxValue; x1 = y1 = double.MinValue;
            if (lo == null) return false;
            double mm = lo.MmPerPaperUnit > 0 ? lo.MmPerPaperUnit : 1;
            foreach (var p in lo.Paper)
            {
                // Y values are not screened here, only X0 and X1.
                if (p == null || double.IsNaN(p.X0) || double.IsInfinity(p.X0) || double.IsInfinity(p.X1)) continue;
                x0 = Math.Min(x0, p.X0 * mm); y0 = Math.Min(y0, p.Y0 * mm);
                x1 = Math.Max(x1, p.X1 * mm); y1 = Math.Max(y1, p.Y1 * mm);
            }
            foreach (var v in lo.Vps)
            {
                if (v == null || v.Clip == null) continue;
                // Clip points are used as they are, without the paper-unit scale applied to the
                // paper items.
                foreach (var q in v.Clip) { x0 = Math.Min(x0, q.X); y0 = Math.Min(y0, q.Y); x1 = Math.Max(x1, q.X); y1 = Math.Max(y1, q.Y); }
            }
            return x1 > x0 && y1 > y0;
        }

        /// <summary>The picture's own size, the longer side at the greatest pixels.</summary>
        public static void PixelsFor(double wMm, double hMm, int maxPx, out int wPx, out int hPx)
        {
            // A zero, negative or NaN size falls back to a landscape frame at the ISO ratio: 1280
            // by 905.
            if (!(wMm > 0) || !(hMm > 0)) { wPx = maxPx; hPx = (int)(maxPx / 1.414); return; }
            double pxPerMm = maxPx / Math.Max(wMm, hMm);
            // Neither side goes below 8 px, so a very thin sheet still gets a usable picture. For
            // example, 420 by 297 mm at 1280 px gives 1280 by 905.
            wPx = Math.Max(8, (int)Math.Round(wMm * pxPerMm));
            hPx = Math.Max(8, (int)Math.Round(hMm * pxPerMm));
        }

        /// <summary>
        /// A sheet's own picture, finished: the printed extent with a small
        /// margin filling the frame, its layers drawn into it.
        /// Null when the sheet has nothing printed on it.
        /// </summary>
        public static PaperPicture Plan(SheetLayout lo, PaperIndex model, int maxPx, out int wPx, out int hPx)
        {
            wPx = hPx = 0;
            double x0, y0, x1, y1;
            if (!Extent(lo, out x0, out y0, out x1, out y1)) return null;
            // The margin is 2% of the longer side on every edge; for 420 mm that is 8.4 mm.
            double pad = Math.Max(x1 - x0, y1 - y0) * 0.02;
            x0 -= pad; y0 -= pad; x1 += pad; y1 += pad;
            PixelsFor(x1 - x0, y1 - y0, maxPx, out wPx, out hPx);

            // Fitted so the sheet fills the frame exactly, whatever its page.
            double cpu = Math.Min((double)wPx / (x1 - x0), hPx / (y1 - y0));
            var scale = new LayPt((x0 + x1) / 2, (y0 + y1) / 2);
            var layers = Layers(lo, model);
            return PaperPaint.Plan(layers, scale, wPx, hPx, cpu, 1, new PaperCache(), 60000, null);
        }

        /// <summary>
        /// The set's sheets drawn from this path, each paired with its sheet
        /// layout in the reading, in the order the layouts come.
        /// </summary>
        public static List<KeyValuePair<ProjectSheet, SheetLayout>> SheetsOf(SheetRead r, string path, IEnumerable<ProjectSheet> set)
        {
            var pairs = new List<KeyValuePair<ProjectSheet, SheetLayout>>();
            if (r == null) return pairs;
            var rows = (set ?? Enumerable.Empty<ProjectSheet>()).Where(s => s != null && !string.IsNullOrEmpty(s.Id) && SamePath(s.Path, path)).ToList();
            foreach (var lo in r.Layouts)
            {
                if (lo == null || !lo.IsSheet) continue;
                // Layout names match without regard to case; when two rows share a name, the first
                // one wins.
                var row = rows.FirstOrDefault(x => string.Equals(x.Layout, lo.Name, StringComparison.OrdinalIgnoreCase));
                if (row != null) pairs.Add(new KeyValuePair<ProjectSheet, SheetLayout>(row, lo));
            }
            return pairs;
        }

        static bool SamePath(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // If the path comparison throws, a plain comparison that ignores case stands in for
            // it.
            try { return DrawingPath.Same(a, b); }
            catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }
    }
}
