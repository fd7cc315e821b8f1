using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    // ----------------------------------------------------------------------
    // PAPER PAINT. THE PLAN BECOMES A PICTURE IN WINDOW PIXELS ON PAPER.
    //
    // A hatch family ruled closer than a pen can draw is a TONE: its loops
    // are filled once with a screened shade instead of ruling every line.
    public static class PaperPaint
    {
        /// <summary>
        /// The most items one picture holds; once it is reached the picture is marked Capped and
        /// returned at once.
        /// </summary>
        public const int Cap = 60000;
        public const double MinTextPx = 0.6;

        // A family whose pitch is under this many pixels is drawn as a tone.
        public const double ToneBelowPx = 1.5;

        /// <summary>
        /// The picture of the layers in window pixels, looking at
        /// <paramref name="look"/>, stopping at <paramref name="cap"/> items.
        /// <paramref name="skip"/>: primitives left out.
        /// </summary>
        public static PaperPicture Plan(IList<PaperLayer> layers, LayPt look,
            double wPx, double hPx, double unitsPerMm, double step, PaperCache cache,
            int cap = Cap, Func<PaperPrim, bool> skip = null)
        {
            var pic = new PaperPicture();
            // Steps under 1 are raised to 1, so the picture is never drawn smaller than true size.
            double k = unitsPerMm * Math.Max(1.0, step);
            pic.PxPerMm = k;
            if (layers == null || wPx <= 0 || hPx <= 0 || !(k > 0)) return pic;
            cache = cache ?? new PaperCache();

            double halfW = wPx / 2.0 / k, halfH = hPx / 2.0 / k;

            // The window centre is the look point, and y is flipped because pixels run downward.
            Func<LayPt, LayPt> px = q => new LayPt((q.X - look.X) * k + wPx / 2.0,
                                                    hPx / 2.0 - (q.Y - look.Y) * k);

            // The window as paper corners.
            var win = new List<LayPt>
            {
                new LayPt(look.X - halfW, look.Y - halfH),
                new LayPt(look.X + halfW, look.Y - halfH),
                new LayPt(look.X + halfW, look.Y + halfH),
                new LayPt(look.X - halfW, look.Y + halfH),
            };

            foreach (var layer in layers)
            {
                if (layer == null || layer.Index == null || !(layer.MmPerUnit > 0)) continue;
                IList<LayPt> clip = win;
                if (layer.Clip != null && layer.Clip.Count >= 3)
                {
                    var clip0 = LayMath.ClipConvex(layer.Clip, win);
                    // A layer whose frame misses the window is skipped completely.
                    if (clip0.Count < 3) continue;             // the window is outside the frame
                    clip = clip0;
                }

                // Only the clipped window, taken back into layer units, is asked of the index.
                LayMath.Bounds(clip.Select(layer.FromPaper).ToList(),
                               out double qx0, out double qy0, out double qx1, out double qy1);
                double paintMmU = layer.MmPerUnit * k;       // pixels per layer unit
                // The layer's turn in degrees, for text.
                double turnDeg = layer.TurnRad * 180.0 / Math.PI;
                bool clipped = layer.Clip != null && layer.Clip.Count >= 3;
                Func<LayPt, LayPt> lpx = p => px(layer.ToPaper(p));   // layer → window pixels

                foreach (var q in layer.Index.Query(qx0, qy0, qx1, qy1))
                {
                    // The cap is checked before each item is added, in every loop below, so no
                    // picture ever goes past it.
                    if (pic.Items.Count >= cap) { pic.Capped = true; return pic; }
                    // A primitive on a frozen layer is not drawn.
                    if (layer.Frozen != null && !string.IsNullOrEmpty(q.Layer) && layer.Frozen.Contains(q.Layer)) continue;
                    if (skip != null && skip(q)) continue;
                    switch (q.Kind)
                    {
                        case PaperKind.Fill:
                            if (q.Pts == null || q.Pts.Length < 3) continue;
                            IList<LayPt> fp = q.Pts;
                            if (clipped)   // into the clip
                            {
                                // A fill is clipped on paper and then taken back to layer units so
                                // that lpx can map it.
                                fp = LayMath.ClipConvex(q.Pts.Select(layer.ToPaper).ToList(), clip)
                                             .Select(layer.FromPaper).ToList();
                                if (fp.Count < 3) continue;
                            }
                            pic.Items.Add(new PaperItem { Kind = PaperItemKind.Fill,
                                Pts = fp.Select(lpx).ToArray(), Closed = true, Rgb = q.Rgb });
                            continue;
                        case PaperKind.Hatch: break;
                        case PaperKind.Line: break;
                        case PaperKind.Text: break;
                        default: continue;
                    }

                    if (q.Kind == PaperKind.Hatch)
                {
                    // A hatch drawn by its own lines is left here.
                    if (q.Families == null || q.Loops == null || q.ByOwnLines) continue;
                    double penPx = PaperPane.PenPx(q.WeightMm, unitsPerMm, step);
                    // A family too fine to be lines is a TONE.
                    var covers = new List<double>();
                    var kept = new List<int>();
                    for (int f = 0; f < q.Families.Count; f++)
                    {
                        double c = FamilyTone(q.Families[f], penPx, paintMmU);
                        if (c >= 0) covers.Add(c); else kept.Add(f);
                    }
                    if (covers.Count > 0)
                    {
                        int tone = ToneRgb(q.Rgb, covers);
                        // The tessellation is built only once and stored on the primitive. If it
                        // fails, an empty list is stored, so it is not tried again.
                        if (q.FillPieces == null)   // the tessellation, held by the primitive
                            try { q.FillPieces = LayLoops.Fill(q.Loops); }
                            catch { q.FillPieces = new List<LayPt[]>(); }
                        foreach (var p in q.FillPieces)
                        {
                            if (pic.Items.Count >= cap) { pic.Capped = true; return pic; }
                            IList<LayPt> pp = p;
                            if (clipped)
                            {
                                pp = LayMath.ClipConvex(p.Select(layer.ToPaper).ToList(), clip)
                                            .Select(layer.FromPaper).ToList();
                                if (pp.Count < 3) continue;
                            }
                            pic.Items.Add(new PaperItem { Kind = PaperItemKind.Fill,
                                Pts = pp.Select(lpx).ToArray(), Closed = true, Rgb = tone });
                        }
                    }
                    // When every family is a tone, no lines are ruled.
                    if (kept.Count == 0) continue;

                    // THE LINES of the coarse families only, cell by cell.
                    double cell = layer.Index.Cell / 8.0;                      // an eighth of the index's own grid
                    long c0x = (long)Math.Floor(Math.Max(qx0, q.X0) / cell), c1x = (long)Math.Floor(Math.Min(qx1, q.X1) / cell);
                    long c0y = (long)Math.Floor(Math.Max(qy0, q.Y0) / cell), c1y = (long)Math.Floor(Math.Min(qy1, q.Y1) / cell);
                    // Large areas are skipped rather than ruled cell by cell; this gives up to 64
                    // × 64 cells.
                    if ((c1x - c0x + 1) * (c1y - c0y + 1) > 4096) continue;    // too many cells to rule

                    foreach (int f in kept) for (long gx = c0x; gx <= c1x; gx++) for (long gy = c0y; gy <= c1y; gy++)
                        foreach (LayPt[] seg in cache.Hatch(q, f, gx, gy, cell))
                        {
                            if (pic.Items.Count >= cap) { pic.Capped = true; return pic; }
                            // Segments wholly outside the query box are dropped before clipping.
                            if (Math.Max(seg[0].X, seg[1].X) < qx0 || Math.Min(seg[0].X, seg[1].X) > qx1 ||
                                Math.Max(seg[0].Y, seg[1].Y) < qy0 || Math.Min(seg[0].Y, seg[1].Y) > qy1) continue;
                            Seg(pic, layer, clip, clipped, seg[0], seg[1], penPx, q.Rgb, lpx);
                        }
                    continue;
                }

                if (q.Kind == PaperKind.Line)
                {
                    if (q.Pts == null || q.Pts.Length < 2) continue;

                    double penPx = PaperPane.PenPx(q.WeightMm, unitsPerMm, step);
                    // A dash pattern shorter than 2 px over one period is drawn as a solid line.
                    if (q.Dashes != null && q.Dashes.Sum(x => Math.Abs(x)) * paintMmU >= 2)
                    {
                        foreach (var seg in LensPrint.Dash(q.Pts, q.Closed, q.Dashes,
                            qx0, qy0, qx1, qy1, 3000))
                        {
                            if (pic.Items.Count >= cap) { pic.Capped = true; return pic; }
                            var di = seg[1] - seg[0];
                            // A zero-length dash is a dot, drawn as a square at least 1.2 px wide.
                            if (di.Length < 1e-12)   // a dot of the pattern: a small square
                            {
                                var c = lpx(seg[0]);
                                double h = Math.Max(1.2, penPx) / 2;
                                if (!clipped || LayMath.Inside(clip, layer.ToPaper(seg[0])))
                                    pic.Items.Add(new PaperItem { Kind = PaperItemKind.Fill,
                                        Pts = new[] { c + new LayPt(-h, -h), c + new LayPt(h, -h),
                                                      c + new LayPt(h, h), c + new LayPt(-h, h) },
                                        Closed = true, Rgb = q.Rgb });
                            }
                            else Seg(pic, layer, clip, clipped, seg[0], seg[1], penPx, q.Rgb, lpx);
                        }
                        if (q.LtTexts != null) LineWords(pic, layer, clip, clipped, q,
                            qx0, qy0, qx1, qy1, paintMmU, turnDeg, lpx);
                    }
                    else if (!clipped)
                        pic.Items.Add(new PaperItem { Kind = PaperItemKind.Line,
                            Pts = q.Pts.Select(lpx).ToArray(), Closed = q.Closed,
                            WidthPx = penPx, Rgb = q.Rgb });
                    else
                    {
                        int n = q.Pts.Length;
                        // A closed line also gets its last-to-first segment.
                        int m = q.Closed ? n : n - 1;
                        for (int i = 0; i < m; i++)
                            Seg(pic, layer, clip, true, q.Pts[i], q.Pts[(i + 1) % n], penPx, q.Rgb, lpx);
                    }
                    continue;
                }

                // A LINE OF TEXT.
                double hp = q.Height * paintMmU;
                // Text under 0.6 px, or empty text, is not drawn.
                if (hp < MinTextPx || string.IsNullOrEmpty(q.Text)) continue;
                // Text is kept or dropped by its anchor point only.
                if (clipped && !LayMath.Inside(clip, layer.ToPaper(q.At))) continue;
                pic.Items.Add(new PaperItem { Kind = PaperItemKind.Text, At = lpx(q.At),
                    HeightPx = hp, TurnDeg = q.RotDeg + turnDeg, Text = q.Text,
                    Rgb = q.Rgb, Font = q.Font ?? "", Shx = q.Shx,
                    WidthFactor = q.WidthFactor > 0 ? q.WidthFactor : 1.0, ObliqueRad = q.ObliqueRad,
                    HAlign = q.HAlign, VAlign = q.VAlign });
                }
            }
            return pic;
        }

        /// <summary>
        /// The tone of a family, or -1 when its pitch is coarse enough to be
        /// drawn as its own lines. The coverage is the pen over the pitch,
        /// times the share of the dash pattern that is ink.
        /// </summary>
        public static double FamilyTone(LandscapeSuite.Core.Lay.PatFamily f, double penPx, double toPx)
        {
            if (f == null || !(toPx > 0)) return -1;
            double pitchPx = Math.Abs(f.Dy) * toPx;        // Dy is the line spacing across the family
            // Pitches of 1.5 px or more are ruled as lines; a zero pitch is never a tone.
            if (pitchPx >= ToneBelowPx || pitchPx <= 1e-12) return -1;
            // Pens are at least 0.15 px wide. For example, a 0.5 px pen at a 1 px pitch covers
            // 50%.
            double cover = Math.Min(1, Math.Max(penPx, 0.15) / pitchPx);
            double[] dashes = f.Dashes;
            if (dashes != null && dashes.Length > 0)
            {
                double period = 0, on = 0;
                double touch = Math.Max(penPx, 0.15) / toPx;     // the painter draws a dot as this wide
                foreach (double d in dashes)
                { period += Math.Abs(d); on += d > 0 ? d : d == 0 ? touch : 0; }
                if (period > 1e-12) cover *= Math.Min(1, on / period);
            }
            return Math.Max(0, Math.Min(1, cover));
        }

        /// <summary>The tone a stack of families under one ink prints: the
        /// paper times (1 - each family's coverage), then that back as ink.</summary>
        public static int ToneRgb(int rgb, IEnumerable<double> covers)
        {
            double paper = 1;
            foreach (double c in covers ?? Enumerable.Empty<double>())
                paper *= 1 - Math.Max(0, Math.Min(1, c));
            return LensPrint.Screened(rgb, (int)Math.Round((1 - paper) * 100));
        }

        // ------------------------------------------------------------------
        // THE WORDS ON A LINE, at the marks the line type puts along it. A
        // word turns with the line unless its angle is absolute, and the
        // layer's turn is added to it.
        private static void LineWords(PaperPicture pic, PaperLayer layer,
            IList<LayPt> clip, bool clipped, PaperPrim q,
            double x0, double y0, double x1, double y1, double toPx, double turnDeg,
            Func<LayPt, LayPt> P)
        {
            // Only the marks that have a text are asked for.
            var wanted = new HashSet<int>(q.LtTexts.Select(t => t.Index));
            foreach (var mk in LensPrint.Ends(q.Pts, q.Closed, q.Dashes, wanted,
                x0, y0, x1, y1, 2000))
            {
                var mark = mk;
                foreach (var t in q.LtTexts)
                {
                    if (t.Index != mark.Index || string.IsNullOrEmpty(t.Text)) continue;
                    double h = t.Height * toPx;
                    if (h < MinTextPx) continue;
                    var tangent = mark.Dir;
                    LayPt normal = new LayPt(-tangent.Y, tangent.X);
                    // Ox runs along the line and Oy to its left.
                    LayPt at = mark.At + tangent * t.Ox + normal * t.Oy;
                    if (clipped && !LayMath.Inside(clip, layer.ToPaper(at))) continue;
                    double ang = t.Absolute ? t.RotRad : Math.Atan2(tangent.Y, tangent.X) + t.RotRad;
                    pic.Items.Add(new PaperItem { Kind = PaperItemKind.Text, At = P(at),
                        HeightPx = h, TurnDeg = ang * 180.0 / Math.PI + turnDeg, Text = t.Text,
                        Rgb = q.Rgb, Font = t.Font ?? "", Shx = t.Shx });
                }
            }
        }

        private static void Seg(PaperPicture pic, PaperLayer layer, IList<LayPt> clip,
            bool clipped, LayPt a, LayPt b, double w, int rgb, Func<LayPt, LayPt> P)
        {
            if (clipped)
            {
                LayPt ea, eb;
                // A segment that lies wholly outside the frame is dropped.
                if (!LayGhostRule.ClipConvex(layer.ToPaper(a), layer.ToPaper(b), clip, out ea, out eb))
                    return;
                a = layer.FromPaper(ea); b = layer.FromPaper(eb);
            }
            pic.Items.Add(new PaperItem { Kind = PaperItemKind.Line,
                Pts = new[] { P(a), P(b) }, WidthPx = w, Rgb = rgb });
        }

        /// <summary>The model's layer at a plot scale, turned by the view
        /// twist.</summary>
        public static PaperLayer Model(PaperIndex index, double mmPerUnit, double den, double viewTwistRad)
        {
            return new PaperLayer { Index = index,
                MmPerUnit = PaperPane.PaperMmPerUnit(mmPerUnit, den), TurnRad = viewTwistRad };
        }

        /// <summary>A point of the layer on paper, or the point itself
        /// without a layer.</summary>
        public static LayPt LookOf(PaperLayer layer, LayPt p)
        {
            return layer == null ? p : layer.ToPaper(p);
        }
    }
}
