/*
 * Checks and wording for setting out. MassedWords describes a spacing-based layout, and
 * MassedLeftOut finds keys that share a value. Sliver tests whether a straight edge lying along a
 * paving grid stops just short of a grid joint, leaving a narrow row of cut pieces. The SliverEdge
 * it returns carries that gap, the signed distance along the edge's normal to the joint, and the
 * piece count that SliverWords prints. CantWords counts items with nothing to set out from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace LandscapeSuite.Core.SetOut
{
    public sealed class SliverEdge
    {
        public double X0, Y0, X1, Y1;
        public double Width;
        public double Shift;
        public int Pieces;
        public int Loop;
        public int Edge;
        public string Soft = "", Field = "", Key = "";
    }

    public static class SetOutChecks
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string MassedWords(string grid, double spacingMm, double setbackMm, double mmPerU)
        {
            var bits = new List<string>();
            // Millimetre lengths become drawing units by dividing by mmPerU, with 1000 used when
            // mmPerU is zero or negative.
            if (spacingMm > 0) bits.Add("Spacing " + SetOutFrom.Len(spacingMm / (mmPerU > 0 ? mmPerU : 1000), mmPerU));
            if (!string.IsNullOrEmpty(grid)) bits.Add(grid);
            if (setbackMm > 0) bits.Add("Set Back " + SetOutFrom.Len(setbackMm / (mmPerU > 0 ? mmPerU : 1000), mmPerU));
            return bits.Count == 0 ? "Set Out by Spacing" : string.Join(" · ", bits.ToArray());
        }

        public static HashSet<string> MassedLeftOut(IDictionary<string, string> fillOf)
        {
            var outp = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (fillOf == null) return outp;
            // Grouping by value is case-sensitive, while the result set ignores case. Example: {a:
            // F1, b: F1, c: F2} returns {a, b}; empty values never group.
            foreach (IGrouping<string, KeyValuePair<string, string>> h in
                     fillOf.Where(kv => !string.IsNullOrEmpty(kv.Value)).GroupBy(kv => kv.Value))
                if (h.Count() > 1)
                    foreach (KeyValuePair<string, string> kv in h) outp.Add(kv.Key);
            return outp;
        }

        public static SliverEdge Sliver(double x0, double y0, double x1, double y1,
                                        FieldGrid g, double outsideX, double outsideY,
                                        double minWidth, double tol)
        {
            // The !(x > 0) form also rejects NaN pitches.
            if (g == null || !(g.PitchAlong > 0) || !(g.PitchAcross > 0)) return null;
            double len = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
            if (len < tol) return null;
            double mu, mv, nu, nv;
            g.Local(x0, y0, out mu, out mv);
            g.Local(x1, y1, out nu, out nv);
            // C#'s % keeps the sign of the dividend, so the angle is shifted by 180 and reduced
            // again to land in 0..180. An edge is along within 1° of 0 or 180, and across within
            // 1° of 90.
            double deg = Math.Atan2(nv - mv, nu - mu) * 180 / Math.PI % 180;
            deg = (deg + 180) % 180;
            bool along = deg < 1 || deg > 179;
            bool across = Math.Abs(deg - 90) < 1;
            if (!along && !across) return null;
            // sweep is the pitch measured across the edge and keep the pitch along it. v is the
            // edge's midpoint coordinate on the axis across the edge.
            double sweep = along ? g.PitchAcross : g.PitchAlong;
            double keep = along ? g.PitchAlong : g.PitchAcross;
            double v = along ? (mv + nv) / 2 : (mu + nu) / 2;
            double ou, ov;
            g.Local(outsideX, outsideY, out ou, out ov);
            // The outside point picks which neighbouring joint counts: the one on its side of the
            // edge.
            double side = along ? Math.Sign(ov - v) : Math.Sign(ou - v);
            if (side == 0) return null;
            // f is v's place within its grid cell, 0 ≤ f < sweep. Example: sweep 0.6 and v 1.85
            // give f of about 0.05; width is about 0.55 with the outside on the positive side and
            // about 0.05 on the negative side.
            double f = v - Math.Floor(v / sweep) * sweep;
            double width = side > 0 ? (f < tol ? 0 : sweep - f) : f;
            // An edge on a joint (width near 0 or near a full pitch) is no sliver, and neither is
            // one at least minWidth wide.
            if (width < tol || sweep - width < tol) return null;
            if (width >= minWidth) return null;
            double toward = side > 0 ? width : -width;
            double dx, dy;
            // Displacement of width toward the outside along the grid axis across the edge. It is
            // projected below onto the edge's left normal to give Shift.
            if (along)
            {
                dx = -Math.Sin(g.AngleRad) * toward;
                dy = Math.Cos(g.AngleRad) * toward;
            }
            else
            {
                dx = Math.Cos(g.AngleRad) * toward;
                dy = Math.Sin(g.AngleRad) * toward;
            }
            double ex = (x1 - x0) / len, ey = (y1 - y0) / len;
            double nx = -ey, ny = ex;
            // Pieces is the number of pitches along the edge, rounded up with 1e-9 slack so an
            // exact multiple is not bumped up, and at least 1. Loop, Edge, Soft, Field and Key
            // keep their defaults here.
            return new SliverEdge
            {
                X0 = x0, Y0 = y0, X1 = x1, Y1 = y1,
                Width = width, Shift = dx * nx + dy * ny,
                Pieces = Math.Max(1, (int)Math.Ceiling(len / keep - 1e-9))
            };
        }

        public static string SliverWords(SliverEdge s, string soft, string field, double mmPerU)
        {
            return (string.IsNullOrEmpty(soft) ? "A bed" : soft) + "'s edge sits " +
                SetOutFrom.Len(s.Width, mmPerU) + " short of a joint of " +
                (string.IsNullOrEmpty(field) ? "the paving" : field) + ": a row of " +
                s.Pieces + " piece" + (s.Pieces == 1 ? "" : "s") + " " +
                SetOutFrom.Len(s.Width, mmPerU) + " wide down its length. On the joint: none.";
        }

        public static string CantHead(int n)
        { return "Can't Be Set Out · " + n; }

        public static string CantWords(int things, int areas)
        {
            var w = new List<string>();
            if (things > 0) w.Add(things + (things == 1 ? " thing has" : " things have") + " no point, offset or datum");
            if (areas > 0) w.Add(areas + (areas == 1 ? " area has" : " areas have") + " no edge on a hard line and no point");
            return w.Count == 0 ? "" : string.Join("; ", w.ToArray()) + ".";
        }
    }
}
