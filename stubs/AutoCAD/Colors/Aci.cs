// Stand-in for the AutoCAD API: the 256-entry AutoCAD Color Index palette (ACI) and the nearest-index lookup.
// 1-9 are the named colours, 10-249 run through 24 hues in five shades (even index: full colour,
// odd index: the same shade half washed out), 250-255 are greys.
using System;

namespace Autodesk.AutoCAD.Colors
{
    internal static class Aci
    {
        private static readonly int[] _rgb = Build();

        private static int[] Build()
        {
            var t = new int[256];
            int[] named = { 0x000000, 0xFF0000, 0xFFFF00, 0x00FF00, 0x00FFFF, 0x0000FF, 0xFF00FF, 0xFFFFFF, 0x808080, 0xC0C0C0 };
            for (int i = 0; i < 10; i++) t[i] = named[i];
            double[] shade = { 255, 165, 127, 76, 38 };
            for (int i = 10; i < 250; i++)
            {
                double hue = (i / 10 - 1) * 15.0, v = shade[(i % 10) / 2];
                double lo = i % 2 == 1 ? v / 2 : 0;
                double h = hue / 60, f = h - Math.Floor(h);
                double up = lo + (v - lo) * f, down = v - (v - lo) * f;
                double r, g, b;
                switch ((int)Math.Floor(h) % 6)
                {
                    case 0: r = v; g = up; b = lo; break;
                    case 1: r = down; g = v; b = lo; break;
                    case 2: r = lo; g = v; b = up; break;
                    case 3: r = lo; g = down; b = v; break;
                    case 4: r = up; g = lo; b = v; break;
                    default: r = v; g = lo; b = down; break;
                }
                t[i] = ((int)r << 16) | ((int)g << 8) | (int)b;
            }
            int[] greys = { 51, 91, 132, 173, 214, 255 };
            for (int i = 0; i < 6; i++) t[250 + i] = greys[i] * 0x010101;
            return t;
        }

        // 0x00RRGGBB of an index (0 and 256, by block / by layer, give black and white as drawn on a dark screen).
        public static int Rgb(int index) => index == 256 ? 0xFFFFFF : _rgb[Math.Max(0, Math.Min(255, index))];

        public static short Nearest(byte r, byte g, byte b)
        {
            int best = 1; long bestD = long.MaxValue;
            for (int i = 1; i < 256; i++)
            {
                int c = _rgb[i];
                long dr = ((c >> 16) & 255) - r, dg = ((c >> 8) & 255) - g, db = (c & 255) - b;
                long d = dr * dr + dg * dg + db * db;
                if (d < bestD) { bestD = d; best = i; }
            }
            return (short)best;
        }
    }
}
