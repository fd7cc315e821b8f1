/*
 * Sets out points from a datum: an origin dx0, dy0 and an axis turned by turn radians. Figures
 * rotates a point into the datum's u, v frame, and Plan builds the one or two running dimensions
 * that reach it along each axis. Words and Read store and recover the datum as DATUM: and AX:
 * words.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace LandscapeSuite.Core.SetOut
{
    public static class SetOutDatum
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static void Figures(double dx0, double dy0, double turn,
                                   double x, double y, out double u, out double v)
        {
            // Rotates by -turn about the origin. Example: turn π/2, origin (0,0) and point (0,3)
            // give u 3, v 0.
            double c = Math.Cos(turn), s = Math.Sin(turn);
            double dx = x - dx0, dy = y - dy0;
            u = dx * c + dy * s;
            v = -dx * s + dy * c;
        }

        public static List<DimLine> Plan(double dx0, double dy0, double turn,
                                         double x, double y, double gap, double tol)
        {
            var outp = new List<DimLine>();
            double u, v;
            Figures(dx0, dy0, turn, x, y, out u, out v);
            double c = Math.Cos(turn), s = Math.Sin(turn);
            // (cx, cy) is the point's foot on the datum's v axis and (vx, vy) its foot on the u
            // axis. The X dimension runs from the first to the point with length |u|, the Y
            // dimension from the second with length |v|.
            double cx = dx0 - s * v, cy = dy0 + c * v;
            double vx = dx0 + c * u, vy = dy0 + s * u;
            // A component within tol means the point sits on that axis, so that dimension is left
            // out, and a point at the origin gets none. Labels sit at each dimension's midpoint,
            // pushed out by gap along its left normal.
            if (Math.Abs(u) > tol)
                outp.Add(new DimLine
                {
                    Kind = "datumx", X1 = cx, Y1 = cy, X2 = x, Y2 = y, Angle = turn,
                    Value = Math.Abs(u), LX = (cx + x) / 2 - s * gap, LY = (cy + y) / 2 + c * gap
                });
            if (Math.Abs(v) > tol)
                outp.Add(new DimLine
                {
                    Kind = "datumy", X1 = vx, Y1 = vy, X2 = x, Y2 = y, Angle = turn + Math.PI / 2,
                    Value = Math.Abs(v), LX = (vx + x) / 2 + c * gap, LY = (vy + y) / 2 + s * gap
                });
            return outp;
        }

        public static List<string> Words(double dx0, double dy0, double turn)
        {
            return new List<string>
            {
                "DATUM:" + dx0.ToString("R", Inv) + "," + dy0.ToString("R", Inv),
                "AX:" + turn.ToString("R", Inv)
            };
        }

        public static bool Read(IEnumerable<string> words, out double dx0, out double dy0, out double turn)
        {
            // NaN marks a value not yet found, and the sum is NaN if any one part is. So true
            // needs an AX: word and a DATUM: word of exactly two comma parts; later words
            // overwrite earlier ones.
            dx0 = dy0 = turn = double.NaN;
            foreach (string w in words ?? Enumerable.Empty<string>())
            {
                if (w == null) continue;
                if (w.StartsWith("DATUM:", StringComparison.Ordinal))
                {
                    string[] b = w.Substring(6).Split(',');
                    if (b.Length == 2) { double.TryParse(b[0], NumberStyles.Float, Inv, out dx0);
                                         double.TryParse(b[1], NumberStyles.Float, Inv, out dy0); }
                }
                else if (w.StartsWith("AX:", StringComparison.Ordinal))
                    double.TryParse(w.Substring(3), NumberStyles.Float, Inv, out turn);
            }
            return !double.IsNaN(dx0 + dy0 + turn);
        }

        public static string FromWords(double u, double v, double mmPerU)
        { return "From the Datum · " + SetOutFrom.Len(u, mmPerU) + " X, " + SetOutFrom.Len(v, mmPerU) + " Y"; }

        public static string Line(int things, int dims)
        {
            return things + " thing" + (things == 1 ? "" : "s") + " set out from the datum: " +
                dims + " running dimension" + (dims == 1 ? "" : "s") +
                " along the UCS's axes — one Ctrl+Z takes it back.";
        }
    }
}
