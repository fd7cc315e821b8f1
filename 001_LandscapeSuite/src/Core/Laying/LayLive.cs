using System;
using System.Collections.Generic;
using System.Globalization;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    // A view's state: its DCS centre and size, twist, direction, target and the screen it is shown on.
    public sealed class LayViewState
    {
        /// <summary>
        /// Centre, Width and Height are in DCS drawing units, and Twist is in radians, as PlanToUcs
        /// sets it.
        /// </summary>
        public double CentreX;
        public double CentreY;
        public double Width;
        public double Height;
        public double Twist;
        public List<LensBox> Furniture;

        /// <summary>
        /// Pixels per drawing unit, from the vertical extent; zero when Height is not positive,
        /// which callers treat as an unknown scale.
        /// </summary>
        public double PxPerUnit
        {
            // Example: a screen 800 px high showing 40 units gives 20 px per unit.
            get { return Height > 0 ? ScreenH / Height : 0.0; }
        }

        // The whole state as one invariant string, for telling two views apart.
        public string Signature
        {
            // "R" round-trips each double, so two states match only when every value matches bit
            // for bit; Furniture is not part of it.
            get
            {
                CultureInfo inv = CultureInfo.InvariantCulture;
                return CentreX.ToString("R", inv) + "|" + CentreY.ToString("R", inv) + "|" + Height.ToString("R", inv) + "|"
                    + Width.ToString("R", inv) + "|" + Twist.ToString("R", inv) + "|"
                    + Direction[0].ToString("R", inv) + "," + Direction[1].ToString("R", inv) + "," + Direction[2].ToString("R", inv) + "|"
                    + Target[0].ToString("R", inv) + "," + Target[1].ToString("R", inv) + "," + Target[2].ToString("R", inv) + "|"
                    + ScreenW.ToString("R", inv) + "x" + ScreenH.ToString("R", inv);
            }
        }

        /// <summary>
        /// Defaults to looking down +Z at the origin on a 1500 × 800 screen.
        /// </summary>
        public double[] Direction = new[] { 0.0, 0.0, 1.0 };
        public double[] Target = new double[3];
        public double ScreenW = 1500.0;
        public double ScreenH = 800.0;
    }

    // The screen rectangle the ghost is painted into, and its scale.
    public sealed class LayViewNow
    {
        // The four corners, in the frame the ghost is drawn in.
        public LayPt[] Corners;

        /// <summary>
        /// Zero marks an unknown scale; UnitsPerPx then returns zero too.
        /// </summary>
        public double PxPerUnit;
        public LayPt Centre;

        // The window the corners were projected in; zero when it is not known.
        public double ScreenW;
        public double ScreenH;
        /// <summary>
        /// Copied through from the view state; the boxes are in pixels about the window's centre.
        /// </summary>
        public List<LensBox> Furniture;

        /// <summary>
        /// Carries only corners and scale; Right, Up and Furniture are not passed on.
        /// </summary>
        public GhostView Ghost()
        {
            return new GhostView { Corners = Corners, PxPerUnit = PxPerUnit };
        }

        // The rectangle about a centre at a given size and scale, turned by the twist: x grows toward Right and y
        // toward Up.
        public static LayViewNow Screen(LayPt centre, double wPx, double hPx, double pxPerUnit, double twistDeg = 0.0)
        {
            // Right and Up below must use the same twist in degrees that GhostView.Screen turns
            // the corners by.
            GhostView g = GhostView.Screen(centre, wPx, hPx, pxPerUnit, twistDeg);
            // Degrees to radians: a 90° twist makes Right (0, 1) and Up (-1, 0).
            double tw = twistDeg * Math.PI / 180.0;
            return new LayViewNow { Corners = g.Corners, PxPerUnit = pxPerUnit, Centre = centre,
                                    Right = new LayPt(Math.Cos(tw), Math.Sin(tw)),
                                    Up = new LayPt(-Math.Sin(tw), Math.Cos(tw)), ScreenW = wPx, ScreenH = hPx };
        }

        // The screen's right and up directions in the frame, and its size per pixel (zero at an unknown scale).
        public LayPt Right = new LayPt(1.0, 0.0);
        /// <summary>
        /// Up stays 90° anticlockwise of Right, so the screen axes keep the same handedness as the
        /// frame.
        /// </summary>
        public LayPt Up = new LayPt(0.0, 1.0);
        public double UnitsPerPx
        {
            // Example: 20 px per unit gives 0.05 units per pixel.
            get { return PxPerUnit > 0 ? 1.0 / PxPerUnit : 0.0; }
        }

        // A screen offset in pixels from a point of this window, in the same coordinates Corners are in.
        public LayPt Offset(LayPt p, double rightPx, double upPx)
        {
            // With UnitsPerPx zero the offset collapses to p itself.
            return p + Right * (rightPx * UnitsPerPx) + Up * (upPx * UnitsPerPx);
        }

        // Whether the view looks straight along the frame's normal.
        public bool Plan = true;
    }
}
