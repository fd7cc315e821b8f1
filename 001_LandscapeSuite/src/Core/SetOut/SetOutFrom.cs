/*
 * Records where a set-out item was placed relative to a line, and later judges whether that record
 * still holds. FromStamp packs the line key, the along and off distances, the basis and the line's
 * two ends into a pipe-separated string, and parses it back. SetOutFrom projects a point onto a
 * polyline (StationOf) and reverses that (PointAt) using the same sign for the offset, so a
 * station read by one turns back into the same coordinate through the other. Judge compares a
 * parsed stamp with the line and the item as they stand now. Why and Words turn the results into
 * sentences, with Len choosing the decimals from the drawing's units.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LandscapeSuite.Core.SetOut
{
    /// <summary>What a set-out thing remembers about where it was put: the line, its along
    /// and off, the basis it ran from, and the line's two ends at the time.</summary>
    public sealed class FromStamp
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public string Line = "";
        public double Along, Off;
        /// <summary>
        /// Only 'P' is acted on: it means distances along run from the projection of PX, PY rather
        /// than from the line's start.
        /// </summary>
        public char Basis = 'S';
        public double PX, PY;
        /// <summary>
        /// The line's ends at stamping time. A closed line stores its first point as both ends, and
        /// Judge reads the ends the same way.
        /// </summary>
        public double X0, Y0, X1, Y1;

        /// <summary>
        /// Round-trip format in the invariant culture, so a parsed value equals the encoded double
        /// and a comma decimal separator never clashes with the coordinate separator.
        /// </summary>
        private static string R(double v) { return v.ToString("R", Inv); }

        public string Encode()
        {
            // Six pipe-separated fields: line, along, off, basis (a 'P' is followed directly by
            // PX,PY), start X,Y and end X,Y. Pipes are stripped from the line key so that Parse's
            // split stays aligned.
            return (Line ?? "").Replace("|", "") + "|" + R(Along) + "|" + R(Off) + "|" + Basis +
                   (Basis == 'P' ? R(PX) + "," + R(PY) : "") + "|" + R(X0) + "," + R(Y0) + "|" + R(X1) + "," + R(Y1);
        }

        public static FromStamp Parse(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            string[] parts = s.Split('|');
            if (parts.Length < 6) return null;
            // A number that won't parse becomes NaN instead of throwing, so the single NaN test
            // below rejects the whole stamp.
            Func<string, double> num = t =>
            {
                double v;
                return double.TryParse(t, NumberStyles.Float, Inv, out v) ? v : double.NaN;
            };
            var f = new FromStamp { Line = parts[0], Along = num(parts[1]), Off = num(parts[2]) };
            if (parts[3].Length > 0)
            {
                f.Basis = parts[3][0];
                if (f.Basis == 'P')
                {
                    // The basis point follows the letter with no separator, e.g. "P12.5,3" gives
                    // PX 12.5 and PY 3. A malformed pair leaves PX and PY at zero.
                    string[] p = parts[3].Substring(1).Split(',');
                    if (p.Length == 2) { f.PX = num(p[0]); f.PY = num(p[1]); }
                }
            }
            string[] start = parts[4].Split(',');
            string[] end = parts[5].Split(',');
            // A start or end without exactly two parts leaves those coordinates at zero rather
            // than failing.
            if (start.Length == 2) { f.X0 = num(start[0]); f.Y0 = num(start[1]); }
            if (end.Length == 2) { f.X1 = num(end[0]); f.Y1 = num(end[1]); }
            // Summing the checked values lets any single NaN spoil the total, so one test covers
            // all of them; PX and PY are not part of it.
            if (string.IsNullOrEmpty(f.Line) || double.IsNaN(f.Along + f.Off + f.X0 + f.Y0 + f.X1 + f.Y1)) return null;
            return f;
        }
    }

    public static class SetOutFrom
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Foot of the perpendicular, by walking every segment and keeping
        /// the nearest. Works on an open Line or a closed Circle.</summary>
        public static Station StationOf(IList<Lay.LayPt> path, bool closed, double x, double y)
        {
            // Found stays false when the path has fewer than two points or when every segment has
            // zero length.
            Station best = new Station();
            if (path == null || path.Count < 2) return best;
            int n = path.Count;
            int segs = closed ? n : n - 1;
            double bestD = double.MaxValue, run = 0;
            for (int i = 0; i < segs; i++)
            {
                var a = path[i];
                var b = path[(i + 1) % n];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-12) continue;
                double ux = dx / len, uy = dy / len;
                double t = (x - a.X) * ux + (y - a.Y) * uy;
                // Clamping makes the foot land on an end point when the projection falls outside
                // the segment, so near a bend the distance is measured to the vertex.
                double tc = Math.Max(0, Math.Min(len, t));
                double px = a.X + ux * tc, py = a.Y + uy * tc;
                double d = Math.Sqrt((x - px) * (x - px) + (y - py) * (y - py));
                // Only a strictly nearer segment replaces the best, so a point equally near two
                // segments takes the earlier one along the path.
                if (d < bestD - 1e-12)
                {
                    bestD = d;
                    // Cross product of the unit direction with the vector to the point; it is
                    // positive on the left of travel. Example: path (0,0)-(10,0) and point (4,3)
                    // give tc 4, d 3 and cross 3, so Along is 4 and Off is +3.
                    double cross = ux * (y - a.Y) - uy * (x - a.X);
                    best = new Station { Along = run + tc, Off = cross >= 0 ? d : -d,
                        FootX = px, FootY = py, DirX = ux, DirY = uy, Found = true };
                }
                // run advances on every segment with length, nearest or not, so Along stays
                // measured from path[0].
                run += len;
            }
            return best;
        }

        /// <summary>The coordinate for a measurement, read back off the arrow.</summary>
        public static bool PointAt(IList<Lay.LayPt> path, bool closed, double along, double off,
                                    out double x, out double y)
        {
            x = y = 0;
            if (path == null || path.Count < 2) return false;
            int n = path.Count;
            int segs = closed ? n : n - 1;
            double run = 0;
            for (int i = 0; i < segs; i++)
            {
                var a = path[i];
                var b = path[(i + 1) % n];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-12) continue;
                // The last segment takes any distance left over without clamping, so an along past
                // the end extrapolates beyond the last point. Earlier segments clamp a negative
                // along to their start.
                bool last = i == segs - 1;
                if (along <= run + len + 1e-9 || last)
                {
                    double t = along - run;
                    if (!last) t = Math.Max(0, t);
                    double ux = dx / len, uy = dy / len;
                    // The offset goes along the left normal (-uy, ux), matching StationOf's sign:
                    // along 4, off 3 on (0,0)-(10,0) returns (4,3).
                    x = a.X + ux * t - uy * off;
                    y = a.Y + uy * t + ux * off;
                    return true;
                }
                run += len;
            }
            return false;
        }

        /// <summary>The line's own along, re-read against where the line is NOW, so
        /// the next dimension still runs from the mark you stamped. The line moving
        /// does not move the dimension — it re-reads.</summary>
        public static double AlongFrom(FromStamp f, IList<Lay.LayPt> path, bool closed, double along)
        {
            // Only a 'P' basis rebases. If the basis point no longer projects onto the line, the
            // raw along is returned unchanged.
            if (f == null || f.Basis != 'P') return along;
            Station s = StationOf(path, closed, f.PX, f.PY);
            if (!s.Found) return along;
            // Example: the basis point projects to along 25 and the item to 60, giving 35 measured
            // from the stamped mark.
            return along - s.Along;
        }

        public static FromVerdict Judge(FromStamp f, bool lineFound, IList<Lay.LayPt> path,
                                         bool closed, double x, double y, double tol, out Station now)
        {
            now = new Station();
            if (f == null) return FromVerdict.Fresh;
            if (!lineFound || path == null || path.Count < 2) return FromVerdict.LineGone;

            now = StationOf(path, closed, x, y);
            var a = path[0];
            // The ends are read the way Stamp records them, with a closed line using its first
            // point twice.
            var b = closed ? path[0] : path[path.Count - 1];
            bool lineMoved = Math.Abs(a.X - f.X0) > tol || Math.Abs(a.Y - f.Y0) > tol ||
                             Math.Abs(b.X - f.X1) > tol || Math.Abs(b.Y - f.Y1) > tol;
            // An item that no longer projects onto the line counts as moved.
            bool thingMoved = !now.Found ||
                              Math.Abs(now.Along - f.Along) > tol ||
                              Math.Abs(now.Off - f.Off) > tol;

            // An item still at its stamped along and off is reported Fresh even if the line's ends
            // moved. Only a changed item asks which of the two moved.
            if (!thingMoved) return FromVerdict.Fresh;
            return lineMoved ? FromVerdict.LineMoved : FromVerdict.ThingMoved;
        }

        /// <summary>A length, to the decimals that suit the drawing's units.</summary>
        public static string Len(double v, double mmPerU)
        {
            // Decimals by millimetres per drawing unit: 1000 gives 3, 1 gives 0, 10 gives 1, and
            // anything else gives 2.
            int dp = Math.Abs(mmPerU - 1000) < 1e-6 ? 3 : Math.Abs(mmPerU - 1) < 1e-9 ? 0 : Math.Abs(mmPerU - 10) < 1e-9 ? 1 : 2;
            return CoordFormat.Number(v, dp);
        }

        /// <summary>"Line 4 · 60.000 along, 4.000 off".</summary>
        public static string Words(string so, string lineName = null, double mmPerU = 1000)
        {
            var f = FromStamp.Parse(so);
            if (f == null) return null;
            return (string.IsNullOrEmpty(lineName) ? "A Line" : lineName) + " · " + Len(f.Along, mmPerU) + " along, " +
                   Len(Math.Abs(f.Off), mmPerU) + " off";
        }

        public static string Why(FromVerdict v, string what, string line, FromStamp f, Station now, double mmPerU)
        {
            string l = string.IsNullOrEmpty(line) ? "its line" : line;
            switch (v)
            {
                case FromVerdict.LineMoved:
                    return what + " was set out " + Len(f.Along, mmPerU) + " along, " + Len(Math.Abs(f.Off), mmPerU) + " off " + l +
                           " (now " + Len(now.Along, mmPerU) + " along, " + Len(Math.Abs(now.Off), mmPerU) + " off): " + l + " moved.";
                case FromVerdict.ThingMoved:
                    return what + " was set out " + Len(f.Along, mmPerU) + " along, " + Len(Math.Abs(f.Off), mmPerU) + " off " + l +
                           " (now " + Len(now.Along, mmPerU) + " along, " + Len(Math.Abs(now.Off), mmPerU) + " off): it was moved since.";
                case FromVerdict.LineGone:
                    return what + " was set out " + Len(f.Along, mmPerU) + " along, " + Len(Math.Abs(f.Off), mmPerU) + " off " + l + ", which is gone.";
            }
            // Fresh, and any verdict not listed, gives an empty string. LineGone does not read
            // now, so a default Station is enough there.
            return "";
        }
    }
}
