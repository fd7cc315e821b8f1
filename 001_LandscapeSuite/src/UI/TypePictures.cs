using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Hand-drawn WPF previews for the car-park types: a bay in plan and in
    /// section, and an island in plan and in section - all taken from the same
    /// data the typical details are built from. Everything is built in code,
    /// and measured text takes explicit sizes.
    /// </summary>
    internal static class TypePictures
    {
        // The palette, brightened for a dark ground.
        private static readonly Brush Asphalt   = Rgb(53,  59,  68);
        private static readonly Brush Base      = Rgb(74,  66,  55);
        private static readonly Brush Line      = Rgb(232, 232, 232);
        private static readonly Brush Yellow    = Rgb(255, 210, 63);
        private static readonly Brush Blue      = Rgb(91,  155, 230);
        private static readonly Brush Band      = Rgb(138, 122, 99);
        private static readonly Brush BandEdge  = Rgb(211, 160, 63);
        private static readonly Brush Kerb      = Rgb(216, 221, 227);
        private static readonly Brush Soil      = Rgb(58,  46,  34);
        private static readonly Brush Leaf      = Rgb(111, 191, 115);
        private static readonly Brush Ink       = Rgb(207, 214, 222);
        private static readonly Brush Pave      = Rgb(107, 95,  79);
        private static readonly Brush Paint     = Rgb(200, 200, 200);
        private static readonly Brush[] Layer   =
        {
            Rgb(94, 85, 72), Rgb(74, 66, 55), Rgb(86, 76, 62), Rgb(63, 56, 47),
        };

        // The car's colours are fixed, not themed - one car reads the same in
        // every preview.
        private static readonly Brush CarBody  = Rgb(154, 164, 175); // mid grey
        private static readonly Brush CarEdge  = Rgb(228, 232, 236); // body line
        private static readonly Brush CarGlass = Rgb(75,  93,  112); // dark grey
        private static readonly Brush Tyre     = Rgb(28,  30,  33);
        private static readonly Brush Rim      = Rgb(184, 190, 197);

        private static SolidColorBrush Rgb(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // Frozen brushes are read-only, so these shared static instances can't be changed by
            // one preview and leak into another.
            brush.Freeze();
            return brush;
        }

        // ---- drawing helpers -----------------------------------------------

        /// <summary>
        /// A view onto a pixel canvas. World X runs right, world Y runs
        /// up; the view is fitted to the size and centred, inset by a margin.
        /// </summary>
        private sealed class View
        {
            private readonly double _k;
            private readonly double _ox, _oy;
            private readonly double _h;

            public View(double x0, double y0, double x1, double y1, double w, double h, double m = 10.0)
            {
                // The scale is the smaller of the two axis fits, so the whole world box fits on
                // both axes. Max(1, …) keeps a zero or negative extent from dividing by zero.
                // Example: x 0..1000, y 0..500 on a 220 × 120 canvas with m 10 gives 200/1000 =
                // 0.2 and 100/500 = 0.2, so k is 0.2 px per mm.
                _k = System.Math.Min((w - 2 * m) / System.Math.Max(1, x1 - x0), (h - 2 * m) / System.Math.Max(1, y1 - y0));
                // The offsets centre the scaled box in whatever slack the tighter axis leaves,
                // then shift it so x0 and y0 land inside the margin.
                _ox = m + (w - 2 * m - (x1 - x0) * _k) / 2 - x0 * _k;
                _oy = m + (h - 2 * m - (y1 - y0) * _k) / 2 - y0 * _k;
                _h = h;
            }

            /// <summary>
            /// WPF's Y runs down, so world Y is flipped against the canvas height. Larger world Y
            /// draws higher on screen.
            /// </summary>
            public Point P(double x, double y) => new Point(_ox + x * _k, _h - (_oy + y * _k));
            public double K => _k;
        }

        private static Polygon Rect(View v, double x0, double y0, double x1, double y1,
                                    Brush fill, Brush stroke = null, double sw = 0)
        {
            return new Polygon
            {
                Fill = fill, Stroke = stroke, StrokeThickness = sw,
                Points = { v.P(x0, y0), v.P(x1, y0), v.P(x1, y1), v.P(x0, y1) },
            };
        }

        private static Line Seg(View v, double x0, double y0, double x1, double y1, Brush b, double sw)
        {
            var p0 = v.P(x0, y0);
            var p1 = v.P(x1, y1);
            return new Line { X1 = p0.X, Y1 = p0.Y, X2 = p1.X, Y2 = p1.Y, Stroke = b, StrokeThickness = sw };
        }

        private static TextBlock Text(Canvas cv, View v, double x, double y, string s, Brush b, bool right = false)
        {
            var t = new TextBlock { Text = s, FontSize = 10, Foreground = b };
            var p = v.P(x, y);
            t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Measuring first gives DesiredSize, which right-aligned text needs to end at the
            // anchor.
            Canvas.SetLeft(t, right ? p.X - t.DesiredSize.Width : p.X);
            // The 13 px lift puts a 10 px line of text just above its anchor point.
            Canvas.SetTop(t, p.Y - 13);
            cv.Children.Add(t);
            return t;
        }

        private static Brush LineBrush(CarParkType t)
        {
            // A null colour falls back to white, and the match ignores case.
            switch ((t.LineColour ?? "").ToLowerInvariant())
            {
                case "yellow": return Yellow;
                case "blue":   return Blue;
                default:       return Line;
            }
        }

        /// <summary>
        /// Each layer at least as deep as its own depth value, and no thinner
        /// than 12 px at the section's scale, so every layer stays legible.
        /// One formula draws the section and grows it, so the two can't drift
        /// apart.
        /// </summary>
        public static double[] LayerDepths(IList<KeyValuePair<string, double>> layers, double k)
        {
            // Null layers give an empty array, so callers and Sum see zero depth.
            var depths = new double[layers == null ? 0 : layers.Count];
            for (int i = 0; i < depths.Length; i++)
                depths[i] = System.Math.Max(System.Math.Max(1.0, layers[i].Value),
                                            12.0 / System.Math.Max(1e-9, k));
            return depths;
        }

        private static double Sum(double[] a)
        {
            double s = 0;
            if (a != null) foreach (double v in a) s += v;
            return s;
        }

        /// <summary>The stacked build-up: surface on top, each layer, labelled.</summary>
        private static void Stack(Canvas cv, View v, double x0, double x1, double top,
                                  IList<KeyValuePair<string, double>> layers, double[] depths,
                                  System.Func<double, string> len, double labelX)
        {
            double z = top;
            // Each layer hangs below the previous one. Layers must hold at least as many entries
            // as depths.
            for (int i = 0; i < depths.Length; i++)
            {
                // The top layer always draws as paving. Deeper layers cycle the four-tone palette
                // by index, so any number of layers gets a fill.
                cv.Children.Add(Rect(v, x0, z - depths[i], x1, z,
                    i == 0 ? Pave : Layer[i % Layer.Length], Rgb(140, 130, 116), 0.5));
                // An unnamed layer is still labelled rather than left as a bare depth.
                string nm = string.IsNullOrEmpty(layers[i].Key) ? "a layer" : layers[i].Key;
                var label = new TextBlock { Text = nm + " " + len(layers[i].Value), FontSize = 9, Foreground = Ink };
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                var p = v.P(labelX, z - depths[i] / 2);
                Canvas.SetLeft(label, p.X);
                // The label is centred vertically on its layer's mid-depth.
                Canvas.SetTop(label, p.Y - label.DesiredSize.Height / 2);
                cv.Children.Add(label);
                z -= depths[i];
            }
        }

        // ---- a bay, from the side ------------------------------------------

        /// <summary>
        /// A bay from the side, drawn with a <b>car</b>, not a box: the kerb at
        /// the head, the surface and its build-up below, the wheel stop if any,
        /// and one car resting at the nose position the bay gives it.
        /// </summary>
        public static Canvas BaySection(CarParkType t, CarParkProfile p, double w, double h, Brush lit,
                                        System.Func<double, string> len,
                                        CarParkStopSize stop = null,
                                        IList<KeyValuePair<string, double>> layers = null)
        {
            var cv = new Canvas { Width = w, Height = h };
            // Without a given stop size, the profile's default size is used, so stop.W and stop.H
            // are never null below.
            if (stop == null) stop = CarParkTypes.StopSizeOf(p, 0, 0, null);
            // Parallel bays take their length from the profile's own parallel key. Other roles use
            // BayL.
            double barea = t.Role == "par" ? p["bay_l_par"] : p.BayL;
            var car = CarParkCar.Of(p);
            bool built = layers != null && !string.IsNullOrEmpty(t.Surface);
            // The 250 above the roof leaves room for the head and car labels drawn at car.Height +
            // 120.
            double top = car.Height + 250;
            double bottom = -700.0; // grown deeper below if the stack needs it

            // Fit, then refit with the depth the layers need at 12 px each,
            // which can take the section deeper.
            double k0 = (w - 28) / (barea + 800.0);
            double[] depths = null;
            if (built && layers.Count > 0)
                for (int pass = 0; pass < 3; pass++)
                {
                    // Layer depths depend on the scale, and the scale depends on how deep the
                    // section reaches. Pass 0 uses the width fit alone. Later passes take the
                    // tighter of width and height at the current bottom, so the depths and the
                    // view settle together.
                    depths = LayerDepths(layers, pass == 0 ? k0 : System.Math.Min(k0, (h - 28) / (top - bottom)));
                    // The bottom never rises above -700. The 520 below the stack leaves room for
                    // the bay-length dimension, which sits 80 above the bottom.
                    bottom = System.Math.Min(-700.0, -(Sum(depths) + 520));
                }
            var v = new View(-400, bottom, barea + 400, top, w, h, 14);

            // Stack top at z = 0: the build-up grows below the kerb.
            if (depths != null)
                Stack(cv, v, -400, barea + 400, 0, layers, depths, len, 120);
            else
            {
                // With no build-up, a plain base band shows under the 200 mm surface.
                if (!built) cv.Children.Add(Rect(v, -400, -500, barea + 400, -200, Base));
                cv.Children.Add(Rect(v, -400, -200, barea + 400, 0,
                                    string.IsNullOrEmpty(t.Surface) ? Asphalt : Pave));
                // Without usable depths, the build-up is summarised as one line of words instead
                // of a drawn stack.
                if (built) Text(cv, v, 120, -260, CarParkType.BuildUpWord(layers, null), Ink);
            }
            cv.Children.Add(Rect(v, -400, -200, 0, 150, Kerb));
            if (t.Border == "Head" || t.Border == "Around")
                cv.Children.Add(Rect(v, 0, -200, t.BorderMm, 0, Band, BandEdge, 1));
            if (t.Stop)
                cv.Children.Add(Rect(v, t.StopMm, 0, t.StopMm + stop.W, stop.H, lit ?? Yellow));

            // The car, head-in, with its nose where the stop or the bay puts it.
            double nose = car.NoseOnBay(t.Stop, t.StopMm, stop.W, stop.H);
            DrawCar(cv, v, car, nose);

            if (t.Stop)
            {
                cv.Children.Add(Seg(v, 0, -80, t.StopMm, -80, lit ?? Ink, 1));
                Text(cv, v, 40, 140, len(t.StopMm), lit ?? Ink);
            }
            Text(cv, v, -380, car.Height + 120, "head", Ink);
            Text(cv, v, barea + 380, car.Height + 120,
                 "a car " + len(car.L) + " × " + len(car.W) + " · its nose "
                 + len(System.Math.Max(0, nose)) + " from the head", Ink, true);

            // Bay length dimension along the bottom.
            double dy = bottom + 80;
            cv.Children.Add(Seg(v, 0, dy, barea, dy, Ink, 1));
            // The dimension text is lifted higher when no stack occupies the space above the line.
            Text(cv, v, barea / 2, dy + (depths != null ? 40 : 380), len(barea), Ink);
            return cv;
        }

        /// <summary>
        /// The car as canvas geometry: the body polygon, the glass bands, the
        /// shoulder line and the two wheels. World mm throughout; the view
        /// scales it.
        /// </summary>
        private static void DrawCar(Canvas cv, View v, CarParkCar car, double nose)
        {
            // Car geometry is in world mm with x measured from the nose, so adding nose places the
            // whole car along the bay.
            System.Func<LayPt, Point> sc = q => v.P(nose + q.X, q.Y);
            var body = new Polygon { Fill = CarBody, Stroke = CarEdge, StrokeThickness = 1,
                                     StrokeLineJoin = PenLineJoin.Round };
            foreach (var q in car.Body) body.Points.Add(sc(q));
            cv.Children.Add(body);
            foreach (var band in car.Glass)
            {
                var gl = new Polygon { Fill = CarGlass, Stroke = CarEdge, StrokeThickness = 0.8,
                                       StrokeLineJoin = PenLineJoin.Round };
                foreach (var q in band) gl.Points.Add(sc(q));
                cv.Children.Add(gl);
            }
            // The shoulder line.
            var crease = new Polyline { Stroke = CarEdge, StrokeThickness = 0.7, Opacity = 0.7 };
            foreach (var q in car.Crease) crease.Points.Add(sc(q));
            cv.Children.Add(crease);
            foreach (double x in new[] { car.FrontWheelX, car.RearWheelX })
            {
                // The wheel centre sits at WheelR height, so each tyre touches the surface at y =
                // 0.
                var c = sc(new LayPt(x, car.WheelR));
                double r = car.WheelR * v.K;
                var tyre = new System.Windows.Shapes.Ellipse
                {
                    Width = 2 * r, Height = 2 * r,
                    Fill = Tyre, Stroke = CarEdge, StrokeThickness = 0.6,
                };
                System.Windows.Controls.Canvas.SetLeft(tyre, c.X - r);
                System.Windows.Controls.Canvas.SetTop(tyre, c.Y - r);
                cv.Children.Add(tyre);
                // The rim is drawn at 58% of the tyre radius, leaving a visible band of tyre
                // around it.
                double rr = r * 0.58;
                var rim = new System.Windows.Shapes.Ellipse { Width = 2 * rr, Height = 2 * rr, Fill = Rim };
                System.Windows.Controls.Canvas.SetLeft(rim, c.X - rr);
                System.Windows.Controls.Canvas.SetTop(rim, c.Y - rr);
                cv.Children.Add(rim);
            }
        }

        // ---- a bay, from above ---------------------------------------------

        /// <summary>One bay in plan: the bay l × w, the surround, paving and finishing marks.</summary>
        public static Canvas BayPlan(CarParkType t, CarParkProfile p, double w, double h, Brush lit,
                                     CarParkStopSize stop = null)
        {
            var cv = new Canvas { Width = w, Height = h };
            if (stop == null) stop = CarParkTypes.StopSizeOf(p, 0, 0, null);
            bool par = t.Role == "par";
            // For a parallel bay the long side runs along the aisle. For other bays the width
            // does.
            double L = par ? p["bay_l_par"] : p.BayW;   // along the aisle
            double W = par ? p.BayW : p.BayL;           // from the head to the aisle
            var v = new View(-1200, -700, L + 1200, W + 700, w, h, 10);

            cv.Children.Add(Rect(v, -1200, 0, L + 1200, W + 700, Asphalt));
            // The soil strip lies behind the head kerb at y = 0. Asphalt covers the bay and the
            // aisle beyond it.
            cv.Children.Add(Rect(v, -1200, -700, L + 1200, 0, Soil));
            cv.Children.Add(Seg(v, -1200, 0, L + 1200, 0, Kerb, 2));

            // The surround. The head banding is across the head of the bay, the surround around the
            // whole bay - and the paving runs inside the band.
            double bx = 0, px = 0, py = 0, pw = L, ph = W;
            if (t.Border == "Head") bx = py = t.BorderMm;
            // With a surround, the paving is inset by the band on every side. The head-only band
            // insets it from the head alone.
            if (t.Border == "Around") { bx = px = py = t.BorderMm; pw = L - t.BorderMm; ph = W - t.BorderMm; }
            if (!string.IsNullOrEmpty(t.Surface)) cv.Children.Add(Rect(v, px, py, pw, ph, Pave));

            if (t.Border == "Head" || t.Border == "Around")
            {
                var band = lit ?? Band;
                // The head banding carries its edge; the surround gets one outline along the paving.
                if (t.Border == "Head") cv.Children.Add(Rect(v, 0, 0, L, bx, band, BandEdge, 1));
                else
                {
                    cv.Children.Add(Rect(v, 0, 0, L, bx, band));
                    cv.Children.Add(Rect(v, 0, W - bx, L, W, band));
                    cv.Children.Add(Rect(v, 0, 0, bx, W, band));
                    cv.Children.Add(Rect(v, L - bx, 0, L, W, band));
                    cv.Children.Add(Rect(v, px, py, pw, ph, Brushes.Transparent, BandEdge, 1));
                }
            }

            // The two end lines and the head line; the closing line only when the bay is marked closed.
            double lw = System.Math.Max(1.2, t.LineMm * v.K);
            var lineBrush = LineBrush(t);
            cv.Children.Add(Seg(v, 0, W, 0, 0, lineBrush, lw));
            cv.Children.Add(Seg(v, 0, 0, L, 0, lineBrush, lw));
            cv.Children.Add(Seg(v, L, 0, L, W, lineBrush, lw));
            if (t.LineClosed) cv.Children.Add(Seg(v, 0, W, L, W, lineBrush, lw));

            // Wheel stop.
            if (t.Stop)
            {
                // The stop is centred across the bay and set StopMm in from the head.
                double ox = (L - stop.L) / 2, oy = t.StopMm;
                cv.Children.Add(Rect(v, ox, oy, ox + stop.L, oy + stop.W, lit ?? Yellow));
            }

            // Finishing mark.
            if (t.Mark == "Symbol")
            {
                // The symbol frame is 1500 mm square, centred on the bay.
                double s = 750;
                cv.Children.Add(Rect(v, L / 2 - s, W / 2 - s, L / 2 + s, W / 2 + s, Brushes.Transparent, lineBrush, 1.4));
            }
            else if (t.Mark == "Word" && !string.IsNullOrWhiteSpace(t.Word))
            {
                // The word is sized as 600 mm letters at scale, with an 8 px floor.
                var wd = new TextBlock { Text = t.Word, FontSize = System.Math.Max(8, 600 * v.K), Foreground = lineBrush, FontWeight = FontWeights.SemiBold };
                wd.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                var c = v.P(L / 2, W / 2);
                Canvas.SetLeft(wd, c.X - wd.DesiredSize.Width / 2);
                Canvas.SetTop(wd, c.Y - wd.DesiredSize.Height / 2);
                cv.Children.Add(wd);
            }
            return cv;
        }

        // ---- an island, front and plan -------------------------------------

        /// <summary>Front: two bays with the island between them, the build-up below the surface.</summary>
        public static Canvas IslandSection(CarParkType t, CarParkProfile p, double w, double h, Brush lit,
                                           System.Func<double, string> len,
                                           IList<KeyValuePair<string, double>> layers = null)
        {
            var cv = new Canvas { Width = w, Height = h };
            double bw = p.BayW;
            double bay = 1500;
            // H is the kerb width in mm on each side of the island.
            double H = 150;
            // Only an upstand kerb rises above the surface. A flush kerb and no kerb leave the top
            // at 0.
            double kerbW = t.Kerb == "Upstand" ? t.KerbMm : 0;
            bool built = t.Fill == "Paving" && layers != null && !string.IsNullOrEmpty(t.Surface);
            double y0 = -1100;
            double k0 = (w - 24) / (bw + 2 * bay);
            double[] depths = null;
            if (built && layers.Count > 0)
                for (int pass = 0; pass < 3; pass++)
                {
                    // This is the same refit as the bay section, against the island's fixed top of
                    // 2600.
                    depths = LayerDepths(layers, pass == 0 ? k0 : System.Math.Min(k0, (h - 24) / (2600 - y0)));
                    // The stack starts at the kerb top (kerbW), so its depth is measured from
                    // there. The 500 below it leaves room for the width dimension at y0 + 100.
                    y0 = System.Math.Min(-1100.0, kerbW - Sum(depths) - 500);
                }
            var v = new View(-bay, y0, bw + bay, 2600, w, h, 12);

            // The two bays either side.
            cv.Children.Add(Rect(v, -bay, -200, 0, 0, Asphalt));
            cv.Children.Add(Rect(v, bw, -200, bw + bay, 0, Asphalt));
            Text(cv, v, -bay + 100, 260, "bay", Ink);
            Text(cv, v, bw + bay - 100, 260, "bay", Ink, true);

            // The island.
            if (t.Fill == "Planting") cv.Children.Add(Rect(v, H, -900, bw - H, kerbW - 50, Soil));
            else if (depths != null) Stack(cv, v, H, bw - H, kerbW, layers, depths, len, H + 60);
            else if (t.Fill == "Paving")
            {
                cv.Children.Add(Rect(v, H, -200, bw - H, kerbW, Pave));
                if (built) Text(cv, v, H + 60, -260, CarParkType.BuildUpWord(layers, null), Ink);
            }
            else cv.Children.Add(Rect(v, 0, -200, bw, 0, Asphalt));

            if (t.Kerb != "None")
            {
                var k1 = lit ?? Kerb;
                cv.Children.Add(Rect(v, 0, -400, H, kerbW, k1));
                cv.Children.Add(Rect(v, bw - H, -400, bw, kerbW, k1));
                Text(cv, v, -60, kerbW + 420, t.Kerb == "Upstand" ? "kerb " + len(t.KerbMm) : "flush kerb", lit ?? Ink, true);
            }
            else
            {
                // A painted mark - a dashed line across the island.
                for (double x = 150; x < bw; x += 400)
                    cv.Children.Add(Seg(v, x, 0, x + 250, 0, Paint, 2));
            }

            double dy = y0 + 100;
            cv.Children.Add(Seg(v, 0, dy, bw, dy, Ink, 1));
            Text(cv, v, bw / 2 - 200, dy + (depths != null ? 40 : 380), len(bw), Ink);
            return cv;
        }

        /// <summary>Plan: the island, kerbed and filled, seen from above.</summary>
        public static Canvas IslandPlan(CarParkType t, CarParkProfile p, double w, double h)
        {
            var cv = new Canvas { Width = w, Height = h };
            double bw = p.BayW, bl = p.BayL;
            // With no kerb the fill covers the whole island, because the inset is zero.
            double H = (t.Kerb == "None" ? 0 : 150);
            var v = new View(-1500, -500, bw + 1500, bl + 500, w, h, 10);

            cv.Children.Add(Rect(v, -1500, -500, bw + 1500, bl + 500, Asphalt));
            Brush fill = t.Fill == "Planting" ? Soil : t.Fill == "Paving" ? Pave : Asphalt;
            cv.Children.Add(Rect(v, 0, 0, bw, bl, t.Kerb == "None" ? Asphalt : Kerb));
            cv.Children.Add(Rect(v, H, H, bw - H, bl - H, fill));
            if (t.Fill == "Painted")
            {
                // Hatch lines at 600 spacing at 45 degrees, clipped to the island.
                for(double i = -bl; i < bw; i += 600)
                {
                    var y1 = System.Math.Max(0, i);
                    var x1 = y1 - i;
                    var y2 = System.Math.Min(bw, i + bl);
                    var x2 = y2 - i;
                    if(x1 <= bl && x2 >= 0)
                        cv.Children.Add(Seg(v, y1, System.Math.Max(0, x1), y2, System.Math.Min(bl, x2), Paint, 1.2));
                }
            }
            return cv;
        }
    }
}
