using System;
using System.Collections.Generic;
using System.Globalization;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    // One named coordinate system, as the project keeps it: a WORLD-coordinate
    // UCS lying flat on the plan. The origin, then the angle of its X axis from
    // the world X axis — Y follows at 90 left, Z stays up.
    public sealed class NamedUcs
    {
        public string Id = "", Name = "", Created = "", Modified = "";
        public double Ox, Oy, Oz, Angle;
        public int Sort;

        public NamedUcs Copy()
        {
            // A shallow copy is a full copy here, since every field is a string or a number.
            return (NamedUcs)this.MemberwiseClone();
        }
        /// <summary>
        /// Nine numbers: origin, then the X axis (cos, sin, 0), then the Y axis (-sin, cos, 0), the
        /// X axis turned 90° left.
        /// </summary>
        public double[] Nums() => new[] { Ox, Oy, Oz, Math.Cos(Angle), Math.Sin(Angle), 0d, -Math.Sin(Angle), Math.Cos(Angle), 0d };
    }

    // The pure geometry, no AutoCAD types, so the same create/rename code serves
    // the database, the unit tests, and the dialog. Angles in radians inside,
    // degrees at the surface.
    public static class NamedUcsMath
    {
        // Refuse inputs closer together than this (the along-distance and the divisor).
        public const double Tiny = 1e-9;

        /// <summary>
        /// Wraps into [0, 2π); a result within 1e-12 of 2π snaps to 0, so 2π − 1e-13 reads 0, not a
        /// near-full turn.
        /// </summary>
        public static double Norm(double a) { const double t = 2.0 * Math.PI; a %= t; if (a < 0) a += t; return a >= t - 1e-12 ? 0 : a; }
        public static double Deg(double rad) => rad * 180.0 / Math.PI;
        public static double Rad(double deg) => deg * Math.PI / 180.0;

        // The three-click reading: origin, point on the new X, point on the
        // side +Y goes to (+Z stays up). Two coincident clicks and a point on
        // the X axis are refused, not guessed.
        public static NamedUcs FromThreeClicks(double x0, double y0, double z0, double x1, double y1, double x2, double y2, out string why)
        {
            why = null;
            var ax = x1 - x0; var ay = y1 - y0;
            var along = Math.Sqrt(ax * ax + ay * ay);
            // The limit scales with distance from the world origin, at least 1, so far-off clicks
            // are not judged by an absolute 1e-9.
            var span = Math.Max(1.0, Math.Max(Math.Abs(x0), Math.Abs(y0)));
            if (along <= Tiny * span) { why = "The point on +X is the origin itself: click a point along the new X axis."; return null; }
            // The cross product over the X length is the third point's signed distance from the X
            // line, positive on the left.
            var offY = (ax * (y2 - y0) - ay * (x2 - x0)) / along;
            if (Math.Abs(offY) <= 1e-7 * Math.Max(span, along)) { why = "The third point is on the X axis: click a point on the side +Y goes to."; return null; }
            // A right-side third point would need a mirrored system, which an angle alone cannot
            // hold.
            if (offY < 0) { why = "The third point is on the -Y side: +Y is to the left of the X direction (a UCS is never mirrored)."; return null; }
            return new NamedUcs { Ox = x0, Oy = y0, Oz = z0, Angle = Norm(Math.Atan2(ay, ax)) };
        }

        // Origin = the current UCS's origin offset along its own axes to the
        // clicked point; angle = its angle plus the typed degrees. Both are
        // surprising if they quietly become world/absolute, so they are relative.
        public static NamedUcs FromOriginAndAngle(double curOx, double curOy, double curA, double ux, double uy, double uz, double typedDeg)
        {
            // The clicked point is in current UCS axes; ToWorld turns it into world X and Y, while
            // Z is taken as given.
            ToWorld(curOx, curOy, curA, ux, uy, out var wx, out var wy);
            // Example: current angle π/2 plus 90 typed gives π, not a world 90°.
            return new NamedUcs { Ox = wx, Oy = wy, Oz = uz, Angle = Norm(curA + Rad(typedDeg)) };
        }

        // A plan-flat current UCS kept as named; anything else is refused in words.
        public static NamedUcs FromAxes(double ox, double oy, double oz, double xx, double xy, double xz, double zx, double zy, double zz, out string why)
        {
            why = null;
            var zlen = Math.Sqrt(zx * zx + zy * zy + zz * zz);
            // Z must be a non-zero vector pointing up with no sideways part, after scaling to unit
            // length.
            if (zlen < Tiny || Math.Abs(zx / zlen) > Tiny || Math.Abs(zy / zlen) > Tiny || zz <= 0)
            { why = "The current UCS is tilted out of plan: only a UCS lying flat on the plan (Z up) is kept."; return null; }
            if (Math.Abs(xz) > Tiny * Math.Max(1.0, Math.Abs(xx) + Math.Abs(xy)))
            { why = "The current UCS's X axis leaves the plan."; return null; }
            // Only the X direction is kept; its length and its tiny Z part are discarded.
            return new NamedUcs { Ox = ox, Oy = oy, Oz = oz, Angle = Norm(Math.Atan2(xy, xx)) };
        }

        public static void ToWorld(double ox, double oy, double a, double ux, double uy, out double wx, out double wy)
        { double c = Math.Cos(a), s = Math.Sin(a); wx = ox + ux * c - uy * s; wy = oy + ux * s + uy * c; }

        // The inverse of ToWorld: a world point into the system's own axes.
        public static void FromWorld(double ox, double oy, double a, double wx, double wy, out double ux, out double uy)
        { double rx = wx - ox, ry = wy - oy, c = Math.Cos(a), s = Math.Sin(a); ux = rx * c + ry * s; uy = -rx * s + ry * c; }

        // The angle a system already at `a` carries, in the DRAWING's frame.
        public static double DegIn(double angle, double curA) => Deg(Norm(angle - curA));

        // The angle as the card says it: 0.093°, and a dead zero for near-axis.
        public static string DegWords(double deg)
        {
            var d = Math.Round(deg, 3);
            // Values within 0.0005° of 0 or 360 print as 0, so 359.9996 shows "0°" rather than
            // "360°".
            if (Math.Abs(d) < 0.0005 || Math.Abs(d - 360.0) < 0.0005) d = 0;
            return d.ToString("0.###", Inv) + "°";
        }

        // Refuse in words what the database and AutoCAD will not keep.
        // null when the name is usable.
        public static string NameProblem(string name, IEnumerable<string> others, string self)
        {
            var n = (name ?? "").Trim();
            if (n.Length == 0) return "Give it a name.";
            // "World" and any name starting with "*" are refused, with no regard to case.
            if (string.Equals(n, "World", StringComparison.OrdinalIgnoreCase) || n.StartsWith("*", StringComparison.Ordinal)) return "\"" + n + "\" is AutoCAD's own name.";
            if (n.Length > 255) return "The name is too long (255 at most).";
            foreach (var bad in "<>/\\\":;?*|,=`")
                if (n.IndexOf(bad) >= 0) return "A UCS name cannot hold " + bad + ".";
            if (others != null) foreach (var o in others)
                if (o != null && string.Equals(o.Trim(), n, StringComparison.OrdinalIgnoreCase) && !string.Equals(o.Trim(), (self ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    return "The project already has \"" + n + "\".";
            return null;
        }

        // ---- writing a kept UCS back — decided by the file itself ----
        //
        //   - the drawing has no own record of it -> Ask when the rule asks,
        //     otherwise Write;
        //   - the drawing's own record equals the project's -> Nothing;
        //   - it equals the copy kept earlier -> Kept;
        //   - anything else -> Ask.
        public enum Act { Nothing, Write, Ask, Kept }
        public static Act Decide(double[] project, double[] drawingOwn, bool ruleAsks, double[] keptAs)
        {
            if (drawingOwn == null) return ruleAsks ? Act.Ask : Act.Write;
            // Compared first, so a drawing already matching the project is never written or asked
            // about, even when keptAs would also match.
            if (UcsSame.Same(project, drawingOwn)) return Act.Nothing;
            if (keptAs != null && UcsSame.Same(keptAs, drawingOwn)) return Act.Kept;
            return Act.Ask;
        }

        // ---- renaming a system in every drawing of the project ----
        //
        // What to do in one drawing, from whether it holds the old name and
        // the new one: only the old -> Rename; neither -> Write; both -> Clash,
        // so the dialog can ask whether the merge is intended; only the new ->
        // Nothing, it is already named.
        public static RenameAct PlanRename(bool hasOld, bool hasNew)
        {
            if (hasOld && !hasNew) return RenameAct.Rename;
            if (!hasOld && !hasNew) return RenameAct.Write;
            // Both held means Clash; only the new held means Nothing.
            return hasOld ? RenameAct.Clash : RenameAct.Nothing; // only the NEW held, already equal: nothing to do
        }
        public enum RenameAct { Rename, Write, Clash, Nothing }

        // One stamp, renamed: the value itself carries the name, so a value
        // naming the old thing now names the new one. Anything else is not ours.
        public static string RenamedStamp(string stamped, string oldName, string newName)
        {
            if (string.IsNullOrEmpty(stamped) || string.IsNullOrEmpty(oldName)) return stamped;
            // Only an exact, trimmed, case-insensitive match is replaced; the whole value is
            // swapped for newName.
            return string.Equals(stamped.Trim(), oldName.Trim(), StringComparison.OrdinalIgnoreCase) ? newName : stamped;
        }

        // A coordinate-system value of the UCS kind with its UCS name renamed and
        // re-encoded. null when the value does not parse, is not a UCS, or does
        // not name the old system.
        public static string RenamedSys(string sys, string oldName, string newName)
        {
            var cs = LandscapeSuite.Core.SetOut.CoordSystem.Parse(sys);
            if (cs == null || cs.Kind != LandscapeSuite.Core.SetOut.ReadsIn.Ucs) return null;
            var now = RenamedStamp(cs.UcsName, oldName, newName);
            // An unchanged name gives null, so callers write only what changed.
            if (string.Equals(now, cs.UcsName, System.StringComparison.Ordinal)) return null;
            cs.UcsName = now;
            return cs.Encode();
        }
        // The stored name of a record's parameter token: ';' and '=' are the record's own
        // separators, World is AutoCAD's own frame and never an owned token, and at most 240
        // characters are kept.
        public static string CleanRecordName(string name)
        {
            var n = (name ?? "").Replace(";", "").Replace("=", "").Trim();
            // Both spellings of the world frame clear to an empty name.
            if (string.Equals(n, "*WORLD*", StringComparison.OrdinalIgnoreCase) || string.Equals(n, "World", StringComparison.OrdinalIgnoreCase)) return "";
            return n.Length > 240 ? n.Substring(0, 240) : n;
        }
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // The two axis outlines drawn at a system's home, as flat (x, y) world coordinates,
        // turned by the system's `angle` about its origin. The X arrow's shaft is 3% of `len` to
        // each side, its head the last 12% of the length; the Y bar runs half the length to the left.
        public static List<double[]> AxesLoops(double ox, double oy, double angle, double len)
        {
            var loops = new List<double[]>();
            // Also catches NaN, which fails len > 0.
            if (!(len > 0)) return loops;
            double c = Math.Cos(angle), s = Math.Sin(angle), a = len * .03;
            // Maps (u, v) along the system's own axes into world coordinates, as ToWorld does.
            Func<double, double, double[]> pt = (u, v) => new[] { ox + u * c - v * s, oy + u * s + v * c };
            Func<double[][], double[]> flat = pts => { var f = new double[pts.Length * 2]; for (int i = 0; i < pts.Length; i++) { f[2 * i] = pts[i][0]; f[2 * i + 1] = pts[i][1]; } return f; };
            var shaft = len * .12;
            // The shaft is 2a wide, the head 6a wide at the base; example len 100: shaft ±3 ending
            // at 88, head ±9, tip at 100.
            loops.Add(flat(new[] { pt(0, -a), pt(len - shaft, -a), pt(len - shaft, -3 * a), pt(len, 0), pt(len - shaft, 3 * a), pt(len - shaft, a), pt(0, a) }));
            loops.Add(flat(new[] { pt(-a, 0), pt(-a, len * .5), pt(a, len * .5), pt(a, 0) }));   // Y, left
            return loops;
        }
    }
}
