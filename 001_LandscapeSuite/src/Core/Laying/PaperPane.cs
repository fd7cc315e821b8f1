/*
 * Holds the sizing, zoom and wording rules of a paper preview pane. Zooming, panning, pen widths,
 * the scale bar and the paper extent all scale by one factor: screen units per paper millimetre
 * times the zoom or step. PaperPaint.Plan uses the same factor to place primitives, so the pane
 * and the picture line up. The units-per-millimetre figure can come from Windows' 96 per inch, a
 * measured screen, a card of known width or a monitor's EDID block. It then passes on to the
 * footer, title and bar texts, which are built with the invariant culture.
 */
using System;
using System.Globalization;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
public static class PaperPane
    {                                       
        /// <summary>
        /// The body loses the head and foot strips, so a small pane's body is 470 − 30 − 34 = 406
        /// px high.
        /// </summary>
        public const double SmallW = 640, SmallH = 470, LargeW = 960, LargeH = 640;
        public const double HeadPx = 30, FootPx = 34;
        public const double MinZoom = 1, MaxZoom = 8, WheelStep = 1.25;

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public static readonly int[] Steps = { 1, 2, 4 };

        public static double Width(bool large) { return large ? LargeW : SmallW; }
        public static double Height(bool large) { return large ? LargeH : SmallH; }

        public static double BodyW(bool large) { return Width(large); }
        public static double BodyH(bool large) { return Height(large) - HeadPx - FootPx; }

        public static string SizeWord(bool large) { return large ? "Larger" : "Smaller"; }

        public static string StepWord(int step)
        { return step <= 1 ? "True Size" : step.ToString(Inv) + "×"; }

        /// <summary>
        /// An index out of range snaps to the nearest end, so 5 gives 4 and −1 gives 1.
        /// </summary>
        public static int StepOf(int index)
        { return Steps[Math.Max(0, Math.Min(Steps.Length - 1, index))]; }

        public static int IndexOf(int step)
        {
            // An unknown step falls back to index 0, while IndexOfZoom answers −1 for the same
            // case.
            for (int i = 0; i < Steps.Length; i++) if (Steps[i] == step) return i;
            return 0;
        }

        // ---- The zoom level (1 to 8, any value) ---------------------------
        public static string StepWord(double zoom)
        {
            if (zoom <= 1.001) return "True Size";
            var nearest = Math.Round(zoom);
            // A zoom within 0.05 of a whole number reads as that number: 2.96 gives "3×", while
            // 2.5 gives "2.5×".
            return (Math.Abs(zoom - nearest) < 0.05 ? nearest.ToString("0", Inv) : zoom.ToString("0.#", Inv)) + "×";
        }

        public static int IndexOfZoom(double zoom)
        {
            for (int i = 0; i < Steps.Length; i++) if (Math.Abs(Steps[i] - zoom) < 0.001) return i;
            return -1;
        }

        public static double ClampZoom(double zoom)
        { return double.IsNaN(zoom) ? 1 : Math.Max(MinZoom, Math.Min(MaxZoom, zoom)); }

        public static double Wheel(double zoom, int delta)
        { return ClampZoom(zoom * Math.Pow(WheelStep, delta / 120.0)); }

        // ---- Zooming and panning ------------------------------------------

        public static LayPt ZoomAbout(LayPt look, double zoom, double newZoom,
                                      double rightPx, double downPx, double unitsPerMm)
        {
            var oldK = unitsPerMm * ClampZoom(zoom);
            var newK = unitsPerMm * ClampZoom(newZoom);
            // A zero or NaN unit size leaves the look unchanged rather than dividing by it.
            if (!(oldK > 0) || !(newK > 0)) return look;

            // The drawing point under the mouse now.
            LayPt under = new LayPt(look.X + rightPx / oldK, look.Y - downPx / oldK);
            // The look is the window centre, so the drawing point under the cursor stays put. With
            // units 4, zoom 1 to 2 and 40 px right of centre, under.X = 10 and the new look X = 10
            // − 40/8 = 5.
            return new LayPt(under.X - rightPx / newK, under.Y + downPx / newK);
        }

        public static int FirstClear(System.Collections.Generic.IList<double[]> candidates,
                                     System.Collections.Generic.IList<double[]> obstacles)
        { // The first candidate that cuts no obstacle. Every rectangle is left,
          // bottom, right, top. Returns -1 when every candidate cuts an obstacle.
            if (candidates == null) return -1;
            for (int c = 0; c < candidates.Count; c++)
            {
                double[] ca = candidates[c];
                if (ca == null || ca.Length < 4) continue;
                bool cut = false;
                if (obstacles != null)
                    foreach (double[] ob in obstacles)
                    {
                        if (ob == null || ob.Length < 4) continue;
                        // Strict comparisons mean rectangles that only share an edge do not cut.
                        if (ca[0] < ob[2] && ca[2] > ob[0] && ca[1] < ob[3] && ca[3] > ob[1])
                        { cut = true; break; }
                    }
                if (!cut) return c;
            }
            return -1;
        }

        public static LayPt Panned(LayPt look, double rightPx, double downPx,
                                   double unitsPerMm, double zoom)
        {
            var k = unitsPerMm * ClampZoom(zoom);
            if (!(k > 0)) return look;
            // Dragging right moves the look left, so the drawing follows the mouse. Y is added
            // because screen down is paper Y down.
            return new LayPt(look.X - rightPx / k, look.Y + downPx / k);
        }

        // ---- The size of a paper mm on this screen ------------------------

        public static double DevicePxPerMm(double devicePxAcross, double mmAcross)
        {
            return !(devicePxAcross > 0) || !(mmAcross > 0) ? 0 : devicePxAcross / mmAcross;
        }

        public const double WindowsUnitsPerMm = 3.7795275590551185;   // 96 per inch

        public static double UnitsPerMm(double devicePxPerMm, double dpiScale)
        {
            if (!(devicePxPerMm > 0)) return WindowsUnitsPerMm;
            var s = dpiScale > 0 ? dpiScale : 1;
            // Device pixels are turned into logical units by the DPI scale: 5.67 device px per mm
            // at scale 1.5 gives 3.78.
            return devicePxPerMm / s;
        }

        public static double CardPxPerMm(double cardDevicePx)
        { return !(cardDevicePx > 0) ? 0 : cardDevicePx / CardMm; }

        public const double CardMm = 85.6;       // ISO/IEC 7810 ID-1

        public static bool Believable(double wMm, double hMm, double pxW, double pxH)
        {
            // Sizes outside these ranges are refused. With no pixel counts, a size within the
            // ranges is accepted as it is.
            if (!(wMm >= 100) || !(wMm <= 2000) || !(hMm >= 50) || !(hMm <= 1500)) return false;
            if (!(pxW > 0) || !(pxH > 0)) return true;
            // The screen's own numbers have to agree, or the size is a different screen's.
            var shape = wMm / hMm;
            var pixels = pxW / pxH;
            // The millimetre shape must be within 8% of the pixel shape. 600 × 340 mm (1.765)
            // against 1920 × 1080 (1.778) is off by 0.7% and passes.
            return Math.Abs(shape - pixels) / pixels <= 0.08;
        }

        public static bool EdidMm(byte[] e, out double wMm, out double hMm, out int pxW, out int pxH)
        {
            wMm = hMm = 0; pxW = pxH = 0;
            if (e == null || e.Length < 128) return false;
            // A block under 128 bytes or with wrong header bytes gives no size and leaves all
            // outputs at zero.
            if (e[0] != 0x00 || e[1] != 0xFF || e[7] != 0x00) return false;

            if ((e[54] | e[55] << 8) != 0)              // the first detailed timing block
            {
                // Each value joins a low byte with four bits of a shared byte, giving a 12-bit
                // number.
                pxW = e[56] | ((e[58] & 0xF0) << 4);
                pxH = e[59] | ((e[61] & 0xF0) << 4);
                int w = e[66] | ((e[68] & 0xF0) << 4);
                int h = e[67] | ((e[68] & 0x0F) << 8);
                if (w > 0 && h > 0) { wMm = w; hMm = h; return true; }
            }
            // This fallback is used when the timing block is absent or gives a zero size.
            if (e[21] > 0 && e[22] > 0)                 // whole centimetres
            {
                wMm = e[21] * 10.0; hMm = e[22] * 10.0; return true;
            }
            return false;
        }

        public enum Glass { Windows, Measured, Card }

        public static string GlassWords(Glass g)
        {
            switch (g)
            {
                case Glass.Measured: return "true to your screen (measured)";
                case Glass.Card: return "true to your screen (set with a card)";
                default: return "true to Windows' inch";
            }
        }

        // ---- The scale the paper is drawn at ------------------------------

        public static double PaperMmPerUnit(double mmPerUnit, double den)
        {
            // The layer's millimetres per unit are divided by the plot scale denominator, with 1
            // taken when unset. With 1000 and a denominator of 500 this gives 2, and with no scale
            // it gives 0.
            return !(den > 0) ? 0 : (mmPerUnit > 0 ? mmPerUnit : 1) / den;
        }

        public static double PenPx(double weightMm, double unitsPerMm, double step)
        {
            // Negative pen weights draw as zero, and steps below 1 count as 1.
            return Math.Max(0, weightMm) * unitsPerMm * Math.Max(1, step);
        }

        // ---- The scale in words -------------------------------------------

        public static void PaperMm(double bodyW, double bodyH, double unitsPerMm, double step,
                                    out double mmW, out double mmH)
        {
            var k = unitsPerMm * Math.Max(1, step);
            mmW = k > 0 ? bodyW / k : 0;
            mmH = k > 0 ? bodyH / k : 0;
        }

        public static string Site(double mm, double mmPerUnit)
        {
            // The word for the site's unit and a number in it.
            string word = LayLens.UnitOf(mmPerUnit);
            double v = mm / (mmPerUnit > 0 ? mmPerUnit : 1);
            // Precision falls as the number grows: 123.4 gives "123", 12.34 gives "12.3" and 1.234
            // gives "1.23".
            string n = v >= 100 ? v.ToString("0", Inv) : v >= 10 ? v.ToString("0.#", Inv) : v.ToString("0.##", Inv);
            // When the unit word is "mm", the millimetres are shown whole, rounded away from zero.
            if (word == "mm") n = Math.Round(mm, MidpointRounding.AwayFromZero).ToString("0", Inv);
            return n + " " + word;
        }

        public static string FootWords(double mmW, double mmH, double den, double mmPerUnit,
                                       double step, Glass g)
        {
            // When zoomed, the footer gives only paper millimetres and the zoom, with no site size
            // or glass.
            if (step > 1.001)
            {
                string word = StepWord(step);
                return "At " + word + ": " + mmW.ToString("0", Inv) + " × " + mmH.ToString("0", Inv) +
                       " mm of paper; pens drawn " + word + " too";
            }
            // Only the number of the width's text is kept, so the unit word appears once, after
            // the height.
            var site = den > 0 ? Site(mmW * den, mmPerUnit).Split(' ')[0] + " × " + Site(mmH * den, mmPerUnit) : "";
            return mmW.ToString("0", Inv) + " × " + mmH.ToString("0", Inv) + " mm of paper" +
                   (site.Length > 0 ? " · " + site + " of site" : "") + " · " + GlassWords(g);
        }

        public const string NoSheet = "No Sheet Yet", CtbNotRead = "CTB Not Read";

        public static string TitleWords(double den, string ctb, bool ctbRead, string sheet)
        {
            // With no scale the title says so instead of showing "1:0".
            return (den > 0 ? "1:" + den.ToString("0.##", Inv) : "No Plot Scale") + " · " +
                   (ctbRead && !string.IsNullOrEmpty(ctb) ? ctb : CtbNotRead) + " · " +
                   (string.IsNullOrEmpty(sheet) ? NoSheet : sheet);
        }

        // ---- The bar ------------------------------------------------------

        public const double BarMm = 10;

        public static double BarPx(double unitsPerMm, double step)
        { return BarMm * unitsPerMm * Math.Max(1, step); }

        public static string BarWords(double den, double mmPerUnit)
        {
            return "10 mm" + (den > 0 ? " · " + Site(BarMm * den, mmPerUnit) : "");
        }

        // ---- Half the paper the body shows, in drawing units --------------

        public static void PatchHalf(double bodyW, double bodyH, double unitsPerMm, double step,
                                      double mmPerUnit, double den, out double halfW, out double halfH)
        {
            // Half the body's paper over the paper scale. With no scale the
            // half is zero.
            double mmW, mmH;
            PaperMm(bodyW, bodyH, unitsPerMm, step, out mmW, out mmH);
            var k = PaperMmPerUnit(mmPerUnit, den);
            // A 640 px body at 4 units per mm and step 1 is 160 mm of paper. At 1 mm per unit and
            // 1:100 the scale is 0.01, so halfW = 80 / 0.01 = 8000 units.
            halfW = k > 0 ? mmW / 2 / k : 0;
            halfH = k > 0 ? mmH / 2 / k : 0;
        }
    }
}
