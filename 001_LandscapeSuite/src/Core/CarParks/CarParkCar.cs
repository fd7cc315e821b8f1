using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks {
    /// <summary>
    /// A car, drawn to scale in side view: x runs back from the nose, y up from
    /// the ground, all in millimetres. The body outline, the windows and the
    /// crease are kept apart so they can be drawn separately.
    /// </summary>
    public sealed class CarParkCar {
        /// <summary>
        /// The profile carries no car dimensions — the generic mid-size car is the
        /// fixed spec every scheme uses, so there’s nothing to read off the profile.
        /// </summary>
        public static CarParkCar Of(CarParkProfile p) { return Generic(); }

        /// <summary>
        /// The generic mid-size car every car-park drawing uses: 4.8 × 1.8 m, wheelbase
        /// 2.7 m, front overhang 0.9 m, with the standard rounded body. Dimension-based,
        /// not a real make or model.
        /// </summary>
        public static CarParkCar Generic() {
            double L = GenericL, W = GenericW;
            double wb = GenericWheelbase, oh = GenericOverhangF;
            // when overhang and wheelbase leave under 300 mm behind the rear axle,
            // the wheelbase is shortened
            if (oh + wb > L - 300) wb = Math.Max(1000, L - oh - 600);
            // WheelR is 4800 × 0.068 ≈ 326 and Height is 4800 × 0.30 = 1440, each within its
            // clamp.
            var c = new CarParkCar { L=L, W=W, Wheelbase=wb, OverhangF=oh,
                WheelR = Math.Max(250, Math.Min(380, L*0.068)),     // ≈326
                Height = Math.Max(1300, Math.Min(1600, L*0.30)) };  // roof height
            c.Build();
            return c;
        }

        public const double GenericL = 4800, GenericW = 1800, GenericWheelbase = 2700, GenericOverhangF = 900;

        public double L;           // overall length, 4800
        public double W;           // width, 1800
        public double Wheelbase;   // distance between axle centres, 2700
        public double OverhangF;   // front overhang: nose to front axle, 900
        public double WheelR;      // tyre radius, ≈326
        public double Height;      // roof height above the ground, ≈1440

        public double FrontWheelX { get { return OverhangF; } }
        public double RearWheelX { get { return OverhangF + Wheelbase; } }

        /// <summary>
        /// Where the nose stands on a bay. With no stop it keeps a fixed 150 mm;
        /// against a stop the tyre meets the stop's face, at a height that rises
        /// with the stop up to most of the tyre radius, and the nose sits from
        /// that contact by the front overhang.
        /// </summary>
        public double NoseOnBay(bool stop, double stopMm,
                                double stopW = 150, double stopH = 100) {
            if (!stop) return 150;
            // Zero, negative or NaN sizes fall back to the defaults.
            if (!(stopW > 0)) stopW = 150;
            if (!(stopH > 0)) stopH = 100;
            double r = WheelR;
            // tyre-to-face contact height: rises with the wall, saturates below r
            double hc = Math.Min(stopH, r * 0.9);
            // This is the horizontal distance from the axle to where the tyre touches the stop.
            // For r ≈ 326 and hc = 100, dx = √(326² − 226²) ≈ 235, so the result is stopMm + 150 +
            // 235 − 900 ≈ stopMm − 515.
            double dx = Math.Sqrt(r*r - (r-hc)*(r-hc));
            return stopMm + stopW + dx - OverhangF;
        }

        // The side view: the body outline from the nose over the roof to the tail,
        // the underbody with both wheel arches, two window panes and one crease.
        void Build() {
            double L = this.L, H = Height, WR = WheelR;
            double clr = 170;
            // 326 + 55 ≈ 381 is passed to Arch as the arch radius, so the arch clears the tyre by
            // about 55 mm.
            double axY = WR + 55;

            // The body outline. fx is a fraction of L, y a height in millimetres.
            Func<double,double,LayPt> v = (fx, y) => new LayPt(fx*L, y);
            var outline = new List<LayPt>() {
                v(0,H*0.25),    v(0.004,H*0.38), v(0.018,H*0.47), v(0.06,H*0.52),
                v(0.18,H*0.57), v(0.285,H*0.62), v(0.33,H*0.66),  v(0.44,H*0.97),
                v(0.47,H*1),    v(0.66,H*1),     v(0.72,H*0.97),  v(0.835,H*0.71),
                v(0.86,H*0.69), v(0.965,H*0.68), v(0.99,H*0.62),  v(1,H*0.50),
                v(0.998,0.30*H),v(0.985,0.22*H),
            };
            Body.AddRange(outline);

            // The underbody and the wheel arches.
            double k6 = clr;
            // The underbody runs tail to nose, so the rear arch is added before the front.
            Body.Add(new LayPt(L*0.96, k6));
            Arch(Body, RearWheelX,  WR, axY, k6);
            Arch(Body, FrontWheelX, WR, axY, k6);
            Body.Add(new LayPt(L*0.03, k6));
            Body.Add(v(0.008, H*0.17));

            // The windows: front pane, then rear pane.
            double wsB = H*0.68, wsT = H*0.93;
            Glass.Add(new List<LayPt>{v(0.345,wsB),v(0.445,wsT),v(0.56,wsT),v(0.56,wsB)});
            Glass.Add(new List<LayPt>{v(0.58,wsB),v(0.58,wsT),v(0.655,wsT),v(0.705,wsT*0.985),v(0.812,wsB)});

            // One crease across the panels.
            Crease.Add(v(0.045, H*0.46));
            Crease.Add(v(0.5, H*0.5));
            Crease.Add(v(0.97, H*0.55));
        }

        // A wheel arch of radius ar round (cx, r), 16 segments, running from the
        // underbody line y0 over the top and back down to it. Where the arch
        // cannot reach y0 the line runs straight across the wheel.
        static void Arch(List<LayPt> o, double cx, double r, double ar, double y0) {
            double a=r, b=y0-a;
            // If the underbody lies a full radius or more from the arch centre there is no
            // crossing, and two straight points are added instead.
            if (Math.Abs(b) >= ar) {                      // no arc this wide — square through the wheel
                o.Add(new LayPt(cx+ar, y0)); o.Add(new LayPt(cx-ar, y0)); return;
            }
            double s=Math.Asin(b/ar);                     // the angle where the arch meets the underbody
            double s0=s, s1=Math.PI-s;
            const int N=16;
            // Angles run from s to π − s, so the points go from the right-hand crossing over the
            // top to the left, matching the tail-to-nose order of the underbody.
            for (int k=0;k<=N;k++){ double t=s0+(s1-s0)*k/N; o.Add(new LayPt(cx+ar*Math.Cos(t), a+ar*Math.Sin(t))); }
        }

        // Side view, nose left; all in millimetres.
        public List<LayPt> Body = new List<LayPt>();              // closed outline
        public List<List<LayPt>> Glass = new List<List<LayPt>>(); // windows, drawn after the body
        public List<LayPt> Crease = new List<LayPt>();            // single line
    }
}
