using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying {
    // A rectangle over the view window, around its centre, in pixels: a Core value, so the tests run without the
    // CAD API. 'What' says what it covers.
    public sealed class LensBox {
        /// <summary>
        /// The constructor sorts the corners so X0 ≤ X1 and Y0 ≤ Y1; the parameterless one leaves
        /// all four at zero.
        /// </summary>
        public double X0, Y0, X1, Y1;
        public string What = "";           // "ViewCube", "NavBar", "UCS icon", "command line"

        public LensBox() { }
        public LensBox(double x0, double y0, double x1, double y1, string what) {
            X0 = Math.Min(x0, x1); X1 = Math.Max(x0, x1); Y0 = Math.Min(y0, y1); Y1 = Math.Max(y0, y1); What = what ?? "";
        }
        // Strict overlap: a rectangle that only touches an edge does not hit.
        public bool Hits(double x0, double y0, double x1, double y1) {
            // With X1 = 10, a rectangle starting at x0 = 10 does not hit.
            return x0 < X1 && x1 > X0 && y0 < Y1 && y1 > Y0;
        }
        public override string ToString() {
            return What + " [" + X0.ToString("0") + "," + Y0.ToString("0") + " " + X1.ToString("0") + "," + Y1.ToString("0") + "]";
        }
    }
    // The settings LensFurniture.Boxes reads.
    public sealed class LensFurnitureVars {
        /// <summary>
        /// Out-of-range values are read as 0 by Boxes.
        /// </summary>
        public int CubeLocation;          // 0 upper right, 1 upper left, 2 lower left, 3 lower right
        /// <summary>
        /// The 2 bit is the one tested, so the default of 3 shows the cube.
        /// </summary>
        public int CubeDisplay = 3;       // bit 2 shows the ViewCube
        public int CubeSize = 3;
        /// <summary>
        /// The 1 bit is the one tested, so the default of 3 shows the icon.
        /// </summary>
        public int UcsIcon = 3;           // bit 1 shows the UCS icon
        public bool NavBar = true;
        public bool CommandLine = true;
        /// <summary>
        /// Values of zero or below are read as 1.
        /// </summary>
        public double Scale = 1.0;
        public LensFurnitureVars() { }
    }
    // Where the CAD window paints its furniture, as rectangles the ghost can be kept out of: the ViewCube, the
    // navigation bar, the UCS icon and the command line. Coordinates are pixels about the window's centre, y up.
    public static class LensFurniture {
        /// <summary>
        /// Base pixel sizes at Scale 1, multiplied by Scale in Boxes.
        /// </summary>
        public const double CubePx = 99.2;
        public const double CubeInsetPx = 14.4;
        public const double CubeSidePx = 28.8;

        // The ViewCube's size factor for a size setting.
        public static double CubeFactor(int size) {
            switch (size) {
                // Sizes 1, 3 and any other value read as 1.0.
                case 0: return 0.75;
                case 2: return 1.3;
                case 4: return 0.55;
                default: return 1.0;
            }
        }
        public const double NavW = 24.0;
        public const double NavH = 176.0;
        public const double NavGap = 20.8;
        public const double NavInset = 9.6;
        public const double UcsPx = 48.0;
        public const double UcsLeft = 16.0;
        public const double UcsBottom = 28.8;
        /// <summary>
        /// The command line spans 15.6 % to 78.1 % of the window's width, regardless of Scale.
        /// </summary>
        public const double CliFrom = 0.156;
        public const double CliTo = 0.781;
        public const double CliH = 51.2;
        public const double CliBottom = 22.4;

        public static System.Collections.Generic.List<LensBox> Boxes(double w, double h, LensFurnitureVars v) {
            List<LensBox> boxes = new List<LensBox>();
            // No settings or an empty window gives no boxes, never null.
            if (v == null || w <= 0 || h <= 0) { return boxes; }
            double s = v.Scale > 0 ? v.Scale : 1.0;
            double cx = w / 2.0, cy = h / 2.0;
            bool cube = (v.CubeDisplay & 2) != 0;
            int loc = v.CubeLocation < 0 || v.CubeLocation > 3 ? 0 : v.CubeLocation;
            // Locations 0 and 3 put the cube on the side where x0 lands at cx − from − px, the +x
            // half of the window.
            bool left = loc == 0 || loc == 3, upper = loc == 0 || loc == 1;
            // Example at size 3 and Scale 1: px = 99.2, inset 14.4 and side gap 28.8 pixels.
            double px = CubePx * CubeFactor(v.CubeSize) * s, inset = CubeInsetPx * s, from = CubeSidePx * s;
            double x0 = left ? cx - from - px : -cx + from;
            double y0 = upper ? cy - inset - px : -cy + inset;
            if (cube) { boxes.Add(new LensBox(x0, y0, x0 + px, y0 + px, "ViewCube")); }
            if (v.NavBar) {
                double wpx = NavW * s, ypx = NavH * s, inw = NavInset * s, gap = NavGap * s;
                // Without a cube the bar sits on the +x edge, inset by NavInset.
                double nx = (cube ? left : true) ? cx - inw - wpx : -cx + inw;
                // With the cube above it, the bar's top is gap below the cube; below it, the bar's
                // bottom is gap above the cube; alone it starts at the top inset.
                double ny = cube ? (upper ? y0 - gap : y0 + px + gap + ypx) : (cy - inset);
                boxes.Add(new LensBox(nx, ny - ypx, nx + wpx, ny, "NavBar"));
            }
            if ((v.UcsIcon & 1) != 0) {
                double u = UcsPx * s, ux = -cx + UcsLeft * s, uy = -cy + UcsBottom * s;
                boxes.Add(new LensBox(ux, uy, ux + u, uy + u, "UCS icon"));
            }
            if (v.CommandLine) {
                // Along the bottom edge, between fractions of the width, CliH tall above CliBottom.
                boxes.Add(new LensBox(-cx + CliFrom * w, -cy + CliBottom * s, -cx + CliTo * w, -cy + 73.6 * s, "command line"));
            }
            // Order: ViewCube, NavBar, UCS icon, command line; Hit reports the first match in this
            // order.
            return boxes;
        }

        // The first box the rectangle [x0,x1] x [y0,y1] hits.
        public static LensBox Hit(IList<LensBox> boxes, double x0, double y0, double x1, double y1) {
            // A null list or null entries are skipped, and null means no hit.
            if (boxes == null) { return null; }
            foreach (LensBox b in boxes) { if (b != null && b.Hits(x0, y0, x1, y1)) { return b; } }
            return null;
        }
    }
}
