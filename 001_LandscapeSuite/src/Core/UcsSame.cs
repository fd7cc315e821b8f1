/*
 * Plane maths for placing and reading geometry in a rotated UCS, plus tolerance checks that decide
 * whether a kept UCS still matches a named record or snapshot.
 */
using System;

namespace LandscapeSuite.Core
{
    public static class UcsPlaceMath
    {
        /// <summary>
        /// Gives exactly 0 for an X axis along +X with no Y part, and Atan2 otherwise: xx 0, xy 1
        /// gives π/2.
        /// </summary>
        public static double RotationOfXAxis(double xx, double xy)
        {
            if (Math.Abs(xy) < 1e-15 && xx > 0.0) return 0.0;
            return Math.Atan2(xy, xx);
        }

        public static void ToWcs(double ux, double uy, double ox, double oy, double angRad, out double wx, out double wy)
        {
            double cos = Math.Cos(angRad);
            double sin = Math.Sin(angRad);
            wx = ox + ux * cos - uy * sin;
            wy = oy + ux * sin + uy * cos;
        }

        /// <summary>
        /// Inverse of ToWcs: origin (10,0), angle π/2 and world point (10,1) give UCS (1,0), which
        /// ToWcs maps back to (10,1).
        /// </summary>
        public static void ToUcs(double wx, double wy, double ox, double oy, double angRad, out double ux, out double uy)
        {
            double cos = Math.Cos(angRad);
            double sin = Math.Sin(angRad);
            double dx = wx - ox;
            double dy = wy - oy;
            ux = dx * cos + dy * sin;
            uy = -dx * sin + dy * cos;
        }

        public static void Along(double bx, double by, double dx, double dy, double angRad, out double wx, out double wy)
        {
            ToWcs(dx, dy, bx, by, angRad, out wx, out wy);
        }

        /// <summary>
        /// The angle is taken relative to the UCS. It reads upside down when it points leftward, or
        /// straight down within 1e-9: rel π and rel −π/2 are upside down, rel π/2 is not.
        /// </summary>
        public static bool ReadsUpsideDown(double angRad, double ucsRad)
        {
            double rel = angRad - ucsRad;
            double cos = Math.Cos(rel);
            double sin = Math.Sin(rel);
            return cos < -1e-9 || (Math.Abs(cos) <= 1e-9 && sin < 0.0);
        }

        public static double Upright(double angRad, double ucsRad)
        {
            return ReadsUpsideDown(angRad, ucsRad) ? angRad + Math.PI : angRad;
        }

        /// <summary>
        /// The relative angle is wrapped into (−π, π] and then folded by a half turn before the UCS
        /// angle is added back: angle 3.0 with UCS 0 gives about −0.14.
        /// </summary>
        public static double UprightHalf(double angRad, double ucsRad)
        {
            double rel = angRad - ucsRad;
            while (rel > Math.PI) rel -= 2.0 * Math.PI;
            while (rel <= -Math.PI) rel += 2.0 * Math.PI;
            if (rel > 1.5707963277948966) rel -= Math.PI;
            else if (rel <= -1.5707963277948966) rel += Math.PI;
            return rel + ucsRad;
        }

        /// <summary>
        /// The result lies in [0, 2π): −π/2 gives 3π/2, and values within 1e-12 of a full turn
        /// become 0.
        /// </summary>
        public static double Norm(double a)
        {
            double full = 2.0 * Math.PI;
            a %= full;
            if (a < 0.0) a += full;
            if (a >= full - 1e-12) a = 0.0;
            return a;
        }
    }

    public static class UcsSame
    {
        public const double Rel = 1e-9;
        public const string WorldWord = "*WORLD*";

        /// <summary>
        /// The tolerance scales with the larger magnitude but never drops below rel: with 1e-9,
        /// 1000 and 1000.0000005 differ by 5e-7 against an allowance of 1e-6, so they are near. NaN
        /// or infinity is never near.
        /// </summary>
        public static bool Near(double a, double b, double rel)
        {
            if (double.IsNaN(a) || double.IsNaN(b) || double.IsInfinity(a) || double.IsInfinity(b)) return false;
            return Math.Abs(a - b) <= rel * Math.Max(1.0, Math.Max(Math.Abs(a), Math.Abs(b)));
        }

        public static bool Same(double[] a, double[] b)
        {
            return Same(a, b, Rel);
        }

        /// <summary>
        /// Only the first nine values are compared; an array shorter than nine gives false.
        /// </summary>
        public static bool Same(double[] a, double[] b, double rel)
        {
            if (a == null || b == null || a.Length < 9 || b.Length < 9) return false;
            for (int i = 0; i < 9; i++) if (!Near(a[i], b[i], rel)) return false;
            return true;
        }

        /// <summary>
        /// The world name is never restored by name, whatever the record checks say.
        /// </summary>
        public static bool ByName(string name, bool recordFound, bool sameAsKept)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            if (string.Equals(name.Trim(), WorldWord, StringComparison.OrdinalIgnoreCase)) return false;
            return recordFound && sameAsKept;
        }

        public static bool ViewKept(double cx0, double cy0, double h0, double cx1, double cy1, double h1)
        {
            return Near(cx0, cx1, 1e-6) && Near(cy0, cy1, 1e-6) && Near(h0, h1, 1e-6) && h0 > 0.0;
        }

        /// <summary>
        /// Returns field index 12 of a semicolon-separated snapshot; fewer than 13 fields give "".
        /// </summary>
        public static string NameInSnapshot(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string[] p = s.Split(';');
            if (p.Length <= 12) return "";
            return (p[12] ?? "").Trim();
        }
    }
}
