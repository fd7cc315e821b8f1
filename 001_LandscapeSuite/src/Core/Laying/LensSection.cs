using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>The cross-section a lens shows of a surface build-up.  Its layers are drawn as banded,
    /// hatched strips over the ground, with the kerb's stub where one is found at the lens and the
    /// layer names where there is none.</summary>
    public sealed class LensSection
    {
        /// <summary>Resolves a layer's pattern name to its hatch families.</summary>
        public Func<string, IList<PatFamily>> Families;

        /// <summary>The status line's whole sentence where Kerbs and Runs have not been built yet.</summary>
        public const string NoKerbsYet = "the lens's section shows the build-up alone: kerbs "
                                         + "(Kerbs and Runs) are not built yet";

        /// <summary>The height of the ground strip below the build-up's bottom.</summary>
        public const double GroundPx = 12;

        /// <summary>The build-up's rendered height at the smallest lens; larger lenses scale it up.</summary>
        public const double StackMaxPx = 84;

        /// <summary>The thinnest a material's band is drawn, whatever its real thickness.</summary>
        public const double MinBandPx = 2;

        /// <summary>The layer names' text height, in pixels.</summary>
        public const double NamePx = 9;

        public string Name = "";
        public readonly List<SectionLayer> Layers = new List<SectionLayer>();
        public double MmPerUnit = 1;

        /// <summary>Finds the kerb at the lens's edge hit; none by default.</summary>
        public static Func<LayCanvasArea, EdgeHit, LensKerb> KerbAt = (a, e) => null;

        /// <summary>Lays the layers out top-down, centred on the origin together with the ground strip.
        /// Membranes become lines; every other band is at least <see cref="MinBandPx"/> high.</summary>
        public static List<Row> Stack(IList<SectionLayer> layers, double heightPx, out double pxPerMm)
        {
            // Stack returns an empty list, with pxPerMm left at 0, when there are no layers or
            // when the non-membrane thickness sums to zero or less.
            List<Row> rows = new List<Row>();
            pxPerMm = 0;
            if (layers == null) return rows;
            // Membranes take no height and negative thicknesses count as zero, so the scale comes
            // from the real bands alone.
            double totalMm = layers.Where(l => l != null && !l.Membrane).Sum(l => Math.Max(0, l.ThicknessMm));
            if (totalMm <= 0) return rows;
            pxPerMm = Math.Max(0, heightPx) / totalMm;
            double scale = pxPerMm;
            // The start y must use the same floored heights the loop draws, so the whole stack
            // plus ground is centred on 0. For example, bands of 100 and 1 mm at 0.5 px/mm come to
            // 50 + 2 = 52, plus 12 for ground, giving y = 32.
            double y = (layers.Where(l => l != null && !l.Membrane)
                              .Sum(l => Math.Max(MinBandPx, l.ThicknessMm * scale)) + GroundPx) / 2;
            foreach (SectionLayer l in layers)
            {
                if (l == null) continue;
                if (l.Membrane)
                {
                    // A membrane sits at the current y and does not move it, so the next band
                    // starts on the same line.
                    rows.Add(new Row { Layer = l, Top = y, Bottom = y });
                    continue;
                }
                // The MinBandPx floor can make the stack taller than heightPx, which is why the
                // start y above is summed with the same floor.
                double h = Math.Max(MinBandPx, Math.Max(0, l.ThicknessMm) * pxPerMm);
                rows.Add(new Row { Layer = l, Top = y, Bottom = y - h });
                y -= h;
            }
            return rows;
        }

        /// <summary>The millimetres per hatch unit: the layer's own scale where it has one, else 25
        /// divided by the pattern's <paramref name="period"/> (or 25 alone where there is no period).</summary>
        public static double HatchMmPerUnit(SectionLayer l, double period)
        {
            if (l != null && l.ScaleMm > 0) return l.ScaleMm;
            const double def = 25;
            return period > 1e-9 ? def / period : def;
        }

        /// <summary>Paints the section into the lens disc of radius <paramref name="r"/> centred on
        /// <paramref name="L"/>, adding at most <paramref name="cap"/> segments for the outlines and
        /// hatching, and returns the status words.</summary>
        public static string Paint(LayPicture p, LensSection s, EdgeHit e, LayCanvasArea a, LayPt L, double r,
                                   LayViewNow v, int cap)
        {
            if (p == null || s == null || v == null) return "";
            double upp = v.UnitsPerPx;
            double radiusPx = r / upp;
            int start = p.Segments;
            // The cap counts only segments added since this paint began, so segments already in
            // the picture do not use it up.
            Func<int, bool> room = c => p.Segments - start + c <= cap;
            Func<LayPt, LayPt> toWorld = q => L + v.Right * (q.X * upp) + v.Up * (q.Y * upp);
            // The disc is half a pixel inside the lens so clipped strokes do not spill over its
            // rim. It works in pixel units around the lens centre, and toWorld maps each point out
            // afterwards.
            List<LayPt> disc = LayPicturePlanner.Circle(new LayPt(0, 0), radiusPx - 0.5, 40);
            Func<IList<LayPt>, List<LayPt>> clip = q => LayMath.ClipConvex(q, disc);

            p.Poly(LayInk.PaperBack, LayPicturePlanner.Circle(L, r, 48), true, true);

            LensKerb kerb;
            // A failing kerb lookup is treated the same as no kerb, so the section still paints.
            try { kerb = KerbAt != null ? KerbAt(a, e) : null; }
            catch { kerb = null; }

            double pxPerMm;
            // Lenses up to 58 px in radius keep StackMaxPx, and larger ones scale the stack by
            // radius/58. For example, a 116 px radius gives 168 px.
            List<Row> rows = Stack(s.Layers, StackMaxPx * Math.Max(1, radiusPx / 58), out pxPerMm);
            if (rows.Count == 0)
                return LayLens.Text("Section · " + (s.Name.Length > 0 ? s.Name : "No Build-Up"));

            // Rows run top-down, so the first row holds the top and the last holds the bottom.
            double top = rows[0].Top;
            double bottom = rows.Last().Bottom;
            double left = -radiusPx, right = radiusPx;

            Fill(p, LayInk.SectionGround, clip(Rect(left, bottom - GroundPx, right, bottom)), toWorld);
            // With no kerb, the right half above the ground is painted as ground, leaving that
            // side free for the names.
            if (kerb == null)
                Fill(p, LayInk.SectionGround, clip(Rect(0, bottom, right, top)), toWorld);
            Earth(p, clip(Rect(left, bottom - GroundPx, right, bottom)), toWorld, room);

            int tone = 0;
            foreach (Row row in rows)
            {
                if (row.Membrane)
                {
                    // The dashes are 4 px long with a 2 px gap, drawn only on the left half up to
                    // x = 0.
                    for (double x = left; x < 0; x += 6)
                    {
                        if (!room(1)) break;
                        Seg(p, LayInk.SectionLine, new LayPt(x, row.Top), new LayPt(Math.Min(0, x + 4), row.Top),
                            disc, toWorld);
                    }
                    continue;
                }
                // Bands fill only the left half, x ≤ 0, and the right half is left for the kerb
                // stub or the names.
                List<LayPt> band = clip(Rect(left, row.Bottom, 0, row.Top));
                if (band.Count < 3) continue;
                p.Add(new LayStroke { Ink = LayInk.SectionBand, Pts = band.Select(toWorld).ToArray(),
                    Filled = true, Closed = true, Rgb = Tone(tone++) });
                Hatch(p, s, row.Layer, band, pxPerMm, toWorld, room);
                Outline(p, band, toWorld, room);
            }

            string kerbWords = "";
            if (kerb != null && kerb.WidthMm > 0 && kerb.HeightMm > 0)
            {
                // The upstand lifts the kerb stub's top above the build-up's top, using the same
                // px/mm scale as the bands.
                double kerbTop = top + kerb.UpstandMm * pxPerMm;
                List<LayPt> stub = clip(Rect(0, kerbTop - kerb.HeightMm * pxPerMm, kerb.WidthMm * pxPerMm, kerbTop));
                if (stub.Count >= 3)
                {
                    p.Add(new LayStroke { Ink = LayInk.SectionBand, Pts = stub.Select(toWorld).ToArray(),
                        Filled = true, Closed = true, Rgb = 0x9A9A9A });
                    Outline(p, stub, toWorld, room);
                }
                kerbWords = " · " + HardKind.RunTitle(kerb.Sort) + (kerb.Name.Length > 0 ? " " + kerb.Name : "");
            }

            // The vertical line at x = 0 marks the lens point, reaching from the bottom of the
            // ground to 6 px above the stack.
            Seg(p, LayInk.LensStart, new LayPt(0, bottom - GroundPx), new LayPt(0, top + 6), disc, toWorld);
            if (kerb == null)
                Names(p, rows, 6, radiusPx, toWorld, upp);
            return LayLens.Text("Section · " + (s.Name.Length > 0 ? s.Name : "Build-Up") + kerbWords);
        }

        /// <summary>A layer's name (or "Membrane" / "Layer") followed by its thickness where it has one.</summary>
        public static string LayerWords(SectionLayer l)
        {
            if (l == null) return "";
            string name = string.IsNullOrWhiteSpace(l.Name) ? (l.Membrane ? "Membrane" : "Layer") : l.Name.Trim();
            // A thickness of NaN fails the > 0 test, so only the name is shown.
            return LayLens.Text(l.Membrane || !(l.ThicknessMm > 0)
                ? name
                : name + " " + l.ThicknessMm.ToString("0.#", CultureInfo.InvariantCulture));
        }

        private static void Names(LayPicture p, List<Row> rows, double x, double R, Func<LayPt, LayPt> F, double upp)
        {
            double lastY = double.MaxValue;
            foreach (Row row in rows)
            {
                string words = LayerWords(row.Layer);
                if (words.Length == 0) continue;
                // Each name is centred on its band, with 3.15 roughly half of NamePx, but pushed
                // down so it stays at least NamePx + 1 below the previous one.
                double y = Math.Min((row.Top + row.Bottom) / 2 - 3.15, lastY - NamePx - 1);
                double reach = Math.Sqrt(Math.Max(0, R * R - y * y)) - 4;
                // Names stop once they would fall below the bottom of the disc.
                if (y < -R + NamePx) break;
                // The width is estimated at 0.55·NamePx per character. The first name that
                // overruns the chord at its height ends all naming, and later names are not tried.
                if (x + words.Length * NamePx * 0.55 > reach) return;
                p.Label(new LayLabel { Ink = LayInk.PaperInk, At = F(new LayPt(x, y)), Height = NamePx * upp,
                    Text = words, Rgb = 0x333333 });
                lastY = y;
            }
        }

        /// <summary>The band fill colours, cycled.</summary>
        public static int Tone(int i)
        {
            int[] tones = { 0xE4E0D6, 0xD6CDB8, 0xC9BFA6, 0xDCD7CC, 0xCFC6B2 };
            // Math.Abs lets a negative index still land in range, though for int.MinValue it would
            // throw.
            return tones[Math.Abs(i) % tones.Length];
        }

        private static List<LayPt> Rect(double x0, double y0, double x1, double y1)
        {
            return new List<LayPt> { new LayPt(x0, y0), new LayPt(x1, y0), new LayPt(x1, y1), new LayPt(x0, y1) };
        }

        private static void Fill(LayPicture p, LayInk ink, IList<LayPt> q, Func<LayPt, LayPt> F)
        {
            if (q == null || q.Count < 3) return;
            p.Poly(ink, q.Select(F).ToList(), true, true);
        }

        private static void Outline(LayPicture p, IList<LayPt> q, Func<LayPt, LayPt> F, Func<int, bool> room)
        {
            if (q == null || q.Count < 2 || !room(q.Count)) return;
            p.Poly(LayInk.SectionLine, q.Select(F).ToList(), true, false);
        }

        private static void Seg(LayPicture p, LayInk ink, LayPt a, LayPt b, IList<LayPt> clip, Func<LayPt, LayPt> F)
        {
            LayPt c, d;
            if (LayGhostRule.ClipConvex(a, b, clip, out c, out d))
                p.Line(ink, F(c), F(d));
        }

        private static void Hatch(LayPicture p, LensSection s, SectionLayer l, IList<LayPt> band, double pxPerMm,
                                  Func<LayPt, LayPt> F, Func<int, bool> room)
        {
            if (l == null || string.IsNullOrWhiteSpace(l.Pattern) || s.Families == null) return;
            IList<PatFamily> families;
            try { families = s.Families(l.Pattern); }
            catch { families = null; }
            if (families == null || families.Count == 0) return;

            // The period is the smallest non-zero family spacing, or 0 when every family is flat.
            double period = families.Where(f => Math.Abs(f.Dy) > 1e-9).Select(f => Math.Abs(f.Dy))
                                    .DefaultIfEmpty(0).Min();
            double scale = HatchMmPerUnit(l, period) * pxPerMm;
            // The scale is raised so hatch lines are never closer than 2.5 px. Otherwise dense
            // patterns would use up the segment cap.
            if (period > 0 && period * scale < 2.5) scale = 2.5 / period;

            double minX, minY, maxX, maxY;
            LayMath.Bounds(band, out minX, out minY, out maxX, out maxY);
            bool capped;
            foreach (LayPt[] seg in LayRender.Segments(families, minX, minY, maxX, maxY,
                         new LayPlace(new LayPt(0, 0), l.AngleDeg), scale, 400, out capped))
            {
                if (!room(1)) return;
                Seg(p, LayInk.SectionHatch, seg[0], seg[1], band, F);
            }
        }

        private static void Earth(LayPicture p, IList<LayPt> strip, Func<LayPt, LayPt> F, Func<int, bool> room)
        {
            if (strip == null || strip.Count < 3) return;
            double minX, minY, maxX, maxY;
            LayMath.Bounds(strip, out minX, out minY, out maxX, out maxY);
            // Earth strokes are diagonals, 4 px across and 2 px inset from the strip's top and
            // bottom, placed every 7 px.
            for (double x = minX + 3; x < maxX; x += 7)
            {
                if (!room(1)) break;
                Seg(p, LayInk.SectionHatch, new LayPt(x, maxY - 2), new LayPt(x + 4, minY + 2), strip, F);
            }
        }

        /// <summary>One laid-out band: running top-down, <c>Top</c> &gt; <c>Bottom</c> in drawing
        /// units (y increases upward).  A membrane is a line: <c>Top == Bottom</c>.</summary>
        public sealed class Row
        {
            public SectionLayer Layer;
            public double Top;
            public double Bottom;
            public bool Membrane { get { return Layer != null && Layer.Membrane; } }
        }
    }
}
