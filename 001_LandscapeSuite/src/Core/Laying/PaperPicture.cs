/*
 * Holds the paper side of drawing a placed model: plain items for a ready-to-draw picture, a
 * per-viewport transform between model and paper coordinates, and a hatch cache.
 * PaperLayer.ToPaper and FromPaper are inverse affine maps built from Origin, MmPerUnit, TurnRad
 * and PaperAt. PaperCache computes hatching lazily per prim, grid cell and pattern family,
 * clipping generated segments to the prim's loops. It keeps a running segment count and empties
 * itself entirely once that count would pass its limit.
 */
namespace LandscapeSuite.Core.Laying
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using LandscapeSuite.Core.Lay;

    // ---------------------------------------------------------------
    // PaperPicture: a placed model as a list of ready-to-draw items.
    // ---------------------------------------------------------------
    public sealed class PaperItem
    {
        public PaperItemKind Kind;
        public LandscapeSuite.Core.Lay.LayPt[] Pts;
        public bool Closed;
        public double WidthPx, HeightPx;
        public double TurnDeg, ObliqueRad;
        public bool Shx;
        public int HAlign, VAlign;
        public double WidthFactor = 1;
        public int Rgb;
        public LandscapeSuite.Core.Lay.LayPt At;
        /// <summary>
        /// Start empty rather than null.
        /// </summary>
        public string Text = "", Font = "";
    }

    public sealed class PaperPicture
    {
        public readonly List<PaperItem> Items = new List<PaperItem>();
        public bool Capped;
        public double PxPerMm;
        /// <summary>
        /// Mirrors Items.Count.
        /// </summary>
        public int Count { get { return Items.Count; } }
    }

    // ---------------------------------------------------------------
    // PaperLayer: the model->paper mapping for ONE viewport.
    // ---------------------------------------------------------------
    public sealed class PaperLayer
    {
        public PaperIndex Index;
        /// <summary>
        /// Origin is the model point that lands on PaperAt.
        /// </summary>
        public LandscapeSuite.Core.Lay.LayPt Origin = new LandscapeSuite.Core.Lay.LayPt(0, 0), PaperAt = new LandscapeSuite.Core.Lay.LayPt(0, 0);
        public bool Model = true;
        public double MmPerUnit = 1.0, TurnRad = 0;
        public IList<LandscapeSuite.Core.Lay.LayPt> Clip; // model-space exterior, optional
        public ICollection<string> Frozen;                // frozen layers, optional

        /// <summary>
        /// Subtracts Origin, scales by MmPerUnit, rotates by TurnRad with the standard rotation
        /// matrix, then adds PaperAt; e.g. Origin (10,0), MmPerUnit 2, TurnRad π/2, PaperAt
        /// (100,100) maps (11,0) through (2,0) and (0,2) to (100,102).
        /// </summary>
        public LandscapeSuite.Core.Lay.LayPt ToPaper(LandscapeSuite.Core.Lay.LayPt p)
        {
            var d = (p - Origin) * MmPerUnit;
            double c = Math.Cos(TurnRad), s = Math.Sin(TurnRad);
            return new LandscapeSuite.Core.Lay.LayPt(
                PaperAt.X + d.X * c - d.Y * s,
                PaperAt.Y + d.X * s + d.Y * c);
        }

        /// <summary>
        /// Undoes ToPaper step by step in reverse; (100,102) with the same settings goes through
        /// (0,2), rotates to (2,0), halves to (1,0) and lands on (11,0). A MmPerUnit of zero or
        /// less uses scale 1.
        /// </summary>
        public LandscapeSuite.Core.Lay.LayPt FromPaper(LandscapeSuite.Core.Lay.LayPt q)
        {
            var d = q - PaperAt;
            double c = Math.Cos(-TurnRad), s = Math.Sin(-TurnRad);
            var m = new LandscapeSuite.Core.Lay.LayPt(d.X * c - d.Y * s, d.X * s + d.Y * c);
            return Origin + m * (MmPerUnit > 0 ? 1.0 / MmPerUnit : 1.0);
        }

        // Shortest dash worth drawing, in pixels.
        public const double DashMinPx = 2.0;
    }

    // ---------------------------------------------------------------
    // PaperCache: hatch segments per prim, keyed by grid cell and
    // pattern family, so panning and zooming need not recompute them.
    // When the total grows past Most the whole cache is dropped.
    // ---------------------------------------------------------------
    public sealed class PaperCache
    {
        /// <summary>
        /// Per prim, a map from combined cell-and-family key to the clipped segments of that cell.
        /// </summary>
        private readonly Dictionary<PaperPrim, Dictionary<long, List<LandscapeSuite.Core.Lay.LayPt[]>>> _hatch
            = new Dictionary<PaperPrim, Dictionary<long, List<LandscapeSuite.Core.Lay.LayPt[]>>>();
        /// <summary>
        /// Running total of cached segments across all prims; only Clear resets it.
        /// </summary>
        private int _segments;
        public const int Most = 900000;
        /// <summary>
        /// Generation in a cell stops once it holds more than PerCell segments.
        /// </summary>
        public const int PerCell = 6000;   // cap per cell
        public const double Finer = 8.0;

        public void Clear() { _hatch.Clear(); _segments = 0; }

        /// <summary>Forget the cached hatching of one prim.</summary>
        public void Forget(PaperPrim p) { if (p != null) _hatch.Remove(p); }

        /// <summary>The hatching of all the prim's families within one grid cell.</summary>
        public List<LandscapeSuite.Core.Lay.LayPt[]> Hatch(PaperPrim q, long cx, long cy, double cell)
        {
            // A fresh list concatenating each family's cached list.
            var all = new List<LandscapeSuite.Core.Lay.LayPt[]>();
            if (q == null || q.Families == null) return all;
            for (int k = 0; k < q.Families.Count; k++) all.AddRange(Hatch(q, k, cx, cy, cell));
            return all;
        }

        public List<LandscapeSuite.Core.Lay.LayPt[]> Hatch(PaperPrim q, int family, long cx, long cy, double cell)
        {
            Dictionary<long, List<LandscapeSuite.Core.Lay.LayPt[]>> per;
            if (!_hatch.TryGetValue(q, out per)) _hatch[q] = per = new Dictionary<long, List<LandscapeSuite.Core.Lay.LayPt[]>>();
            // Folds cell and family into one key, with the family as the low part after
            // multiplying by 4099.
            long key = ((cx * 2000003L + cy) * 4099) + family;
            List<LandscapeSuite.Core.Lay.LayPt[]> segs;
            // The cached list itself is returned, so a caller that changes it changes the cache.
            if (per.TryGetValue(key, out segs)) return segs;

            segs = new List<LandscapeSuite.Core.Lay.LayPt[]>();
            // Intersects the cell square with the prim's box; e.g. cell 10, cx 2 and box X 15..27
            // gives x 20..27.
            double x0 = Math.Max(q.X0, cx * cell), y0 = Math.Max(q.Y0, cy * cell);
            double x1 = Math.Min(q.X1, (cx + 1) * cell), y1 = Math.Min(q.Y1, (cy + 1) * cell);
            // An empty intersection or out-of-range family still caches an empty list, so the same
            // request is answered from the cache next time.
            if (x1 > x0 && y1 > y0 && q.Families != null && q.Loops != null && family >= 0 && family < q.Families.Count)
            {
                bool capped;
                foreach (var ab in LayRender.Segments(new[] { q.Families[family] }, x0, y0, x1, y1, new LayPlace(new LayPt(0, 0), 0), 1, PerCell, out capped))
                {
                    // Each generated pattern line is clipped to the prim's loops, appending its
                    // pieces to segs.
                    LayMath.ClipSegment(ab[0], ab[1], q.Loops, segs);
                    // Checked after each clip, so a cell can end a little above PerCell.
                    if (segs.Count > PerCell) break;
                }
            }
            // If the new list would push the total past Most, every prim's hatching is dropped and
            // this prim gets a fresh map, so the total restarts from this list's size.
            if (_segments + segs.Count > Most) { Clear(); _hatch[q] = per = new Dictionary<long, List<LandscapeSuite.Core.Lay.LayPt[]>>(); }
            per[key] = segs;
            _segments += segs.Count;
            return segs;
        }
    }
}
