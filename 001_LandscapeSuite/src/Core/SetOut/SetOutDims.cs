using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.SetOut
{
    public static class SetOutDims
    {
        public static string ModeWord(DimMode m)
        {
            switch (m)
            {
                case DimMode.Labels: return "A Label Each";
                case DimMode.PointOnly: return "A Point Only";
                default: return "Dimensions";
            }
        }

        /// <summary>Are two path-distances actually the same road?</summary>
        /// <remarks>Straight when the two points on the line and the distance between them
        /// along it agree within the tolerance.</remarks>
        public static bool StraightTo(IList<Lay.LayPt> path, bool closed, double fromAlong, double along, double tol)
        {
            if (path == null || path.Count < 2) return false;
            double a = Math.Min(fromAlong, along), b = Math.Max(fromAlong, along);
            double ax, ay, bx, by;
            if (!SetOutFrom.PointAt(path, closed, a, 0, out ax, out ay) ||
                !SetOutFrom.PointAt(path, closed, b, 0, out bx, out by)) return false;
            double crow = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
            // Two readings at the same spot count as straight. This also covers fromAlong equal to
            // along.
            if (crow < 1e-12) return true;                    // the same spot
            // The line is straight between the two readings when the direct distance equals the
            // distance along the path. A bend makes the chord shorter, e.g. a 10 along a
            // right-angled 6+4 path has a chord of about 7.2.
            return Math.Abs(crow - (b - a)) <= tol;
        }

        /// <summary>Everything one batch of set-out needs, worked out once and off-database.</summary>
        /// <remarks>Along the line and off it when the run from the basis is straight; otherwise
        /// only the off-line dimension is drawn and the label gives the along distance.</remarks>
        public static DimPlan Plan(IList<Lay.LayPt> path, bool closed, FromStamp basis,
                                    double x, double y, DimMode mode, double gap, double tol, double mmPerU)
        {
            DimPlan pl = new DimPlan();
            pl.At = SetOutFrom.StationOf(path, closed, x, y);
            // Dims stays empty and Label unset when nothing is found.
            if (!pl.At.Found) return pl;                     // the line has gone; nothing to say

            // The spot the along-measurement runs from. "From the last spot" makes it
            // the ORIGIN that was stamped, so the measurement runs out from the mark
            // you set down, not the start of the line.
            double fromAlong = 0;
            // Without a usable 'P' basis, the along dimension starts from the first vertex at
            // along 0.
            double baseX = path[0].X, baseY = path[0].Y;
            if (basis != null && basis.Basis == 'P')
            {
                Station b = SetOutFrom.StationOf(path, closed, basis.PX, basis.PY);
                if (b.Found) { fromAlong = b.Along; baseX = b.FootX; baseY = b.FootY; }
            }
            pl.Along = pl.At.Along - fromAlong;
            // The along dimension is a single straight dimension line, so it is only truthful when
            // the path between base and foot has no bend.
            pl.Straight = StraightTo(path, closed, fromAlong, pl.At.Along, tol);
            double ang = Math.Atan2(pl.At.DirY, pl.At.DirX);
            double nx = -pl.At.DirY, ny = pl.At.DirX;       // across the line
            // The along dimension goes to the side opposite the mark, so it does not overlap the
            // off dimension or the label.
            double side = pl.At.Off >= 0 ? -1 : 1;           // dimension hangs clear of the arrow
            pl.LabelAngle = ang;
            pl.Label = SetOutFrom.Len(Math.Abs(pl.Along), mmPerU) + " along · " + SetOutFrom.Len(Math.Abs(pl.At.Off), mmPerU) + " off";
            // The words sit at the mark, off to the offset side of the line.
            pl.LabelX = x + nx * gap * (pl.At.Off >= 0 ? 1 : -1);
            pl.LabelY = y + ny * gap * (pl.At.Off >= 0 ? 1 : -1);

            // Label-only and point-only modes still get the station, along and label, but no
            // dimensions.
            if (mode != DimMode.Dimensions) return pl;

            // Two dimensions, down each arm of the L — but the along one ONLY when the
            // run from the basis is straight.
            if (pl.Straight && Math.Abs(pl.Along) > tol)
                pl.Dims.Add(new DimLine
                {
                    Kind = "along", X1 = baseX, Y1 = baseY, X2 = pl.At.FootX, Y2 = pl.At.FootY,
                    Angle = ang, Value = Math.Abs(pl.Along),
                    LX = (baseX + pl.At.FootX) / 2 + nx * gap * side,
                    LY = (baseY + pl.At.FootY) / 2 + ny * gap * side
                });
            if (Math.Abs(pl.At.Off) > tol)
                pl.Dims.Add(new DimLine
                {
                    Kind = "off", X1 = pl.At.FootX, Y1 = pl.At.FootY, X2 = x, Y2 = y,
                    Angle = ang + Math.PI / 2, Value = Math.Abs(pl.At.Off),
                    LX = (pl.At.FootX + x) / 2 + pl.At.DirX * gap,
                    LY = (pl.At.FootY + y) / 2 + pl.At.DirY * gap
                });
            if (!pl.Straight)
            {
                // With no along dimension, the label carries the along value only. The off
                // distance is dimensioned already, when it exceeds tol.
                pl.Label = SetOutFrom.Len(Math.Abs(pl.Along), mmPerU) + " along";
            }
            return pl;
        }

        /// <summary>The from-stamp that says "you are here" — so the next point reads
        /// from THIS origin, not from the start of the line.</summary>
        public static FromStamp Stamp(string lineHandle, IList<Lay.LayPt> path, bool closed,
                                       FromStamp basis, Station at)
        {
            // This needs at least one point in path; an empty list throws here.
            var a = path[0];
            var b = closed ? path[0] : path[path.Count - 1];
            var f = new FromStamp { Line = lineHandle ?? "", Along = at.Along, Off = at.Off,
                                    X0 = a.X, Y0 = a.Y, X1 = b.X, Y1 = b.Y };
            // A 'P' basis is carried forward, so every stamp in a run measures from the same
            // origin.
            if (basis != null && basis.Basis == 'P') { f.Basis = 'P'; f.PX = basis.PX; f.PY = basis.PY; }
            return f;
        }

        /// <summary>Three things, not one: every spot set down, the labels written, and
        /// the dimensions put down.</summary>
        public static string Line(int things, string line, int dims, int labels, int points, int refused)
        {
            var bits = new List<string>();
            if (dims > 0) bits.Add(dims + " dimension" + (dims == 1 ? "" : "s"));
            if (labels > 0) bits.Add(labels + " label" + (labels == 1 ? "" : "s"));
            if (points > 0) bits.Add(points + " point" + (points == 1 ? "" : "s"));
            return things + " thing" + (things == 1 ? "" : "s") + " set out from " + (string.IsNullOrEmpty(line) ? "the line" : line)
                 + (bits.Count > 0 ? ": " + string.Join(" · ", bits.ToArray()) : "")
                 + (refused > 0 ? " · " + refused + " not beside it (left as they are)" : "")
                 + " — one Ctrl+Z takes it back.";
        }
        /// <summary>The answer to "what have I picked": an area by name, what its edges
        /// share with, and how much of its boundary has a hard edge written on it.</summary>
        /// <remarks>An area is measured by how much of its boundary is NOT drawn on a
        /// hard line.</remarks>
        public static string Describe(EdgeReading r, string name, Func<string, string> hardName, double mmPerU)
        {
            string nm = string.IsNullOrEmpty(name) ? "An Area" : name;
            // With no reading, or a zero perimeter, only the name is returned.
            if (r == null || r.Perimeter <= 0) return nm;
            var hards = r.Hards.Select(h => hardName == null ? h : hardName(h))
                               .Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
            string hard = hards.Count == 0 ? "a hard line" : string.Join(", ", hards.ToArray());
            if (r.AllShared) return nm + " · its edges on " + hard + " · nothing to draw";
            if (r.Shared <= 0) return nm + " · free · needs setting out";
            return nm + " · " + SetOutFrom.Len(r.Shared, mmPerU) + " shared with " + hard + ", " + SetOutFrom.Len(r.Free, mmPerU) + " free";
        }
    }
}
