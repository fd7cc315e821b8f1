/*
 * Builds a cut list from border pieces, giving each piece a label from its kind and rounded size
 * and counting repeats of the same label. The result is sorted so the most frequent labels come
 * first. The helpers find a piece's longest edge, measure its extent or angle, and detect corners
 * that are neither square nor straight.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Borders
{
    public static class BorderCutList
    {
        public static List<KeyValuePair<string, int>> Of(IEnumerable<BorderPiece> pieces, BorderUnit unit)
        {
            var order = new List<string>();
            var count = new Dictionary<string, int>();
            // The order list records first-seen labels, and OrderByDescending is stable, so labels
            // with equal counts keep their first-seen order.
            Action<string> add = k => { if (count.TryGetValue(k, out var v)) count[k] = v + 1; else { count[k] = 1; order.Add(k); } };
            foreach (BorderPiece p in pieces)
            {
                if (p.Kind == PieceKind.Full) add("Full · " + MadeUnits.Plain(unit.L) + " × " + MadeUnits.Plain(unit.W));
                else if (p.Kind == PieceKind.Corner) add("Corner piece · " + MadeUnits.Plain(unit.W) + " × " + MadeUnits.Plain(unit.W));
                else if (p.Kind == PieceKind.Stop) add("Stop piece · " + MadeUnits.Plain(BorderGeom.JsRound((p.Poly[1] - p.Poly[0]).Length)) + " × " + MadeUnits.Plain(BorderGeom.JsRound((p.Poly[3] - p.Poly[0]).Length)));
                else if (p.Kind == PieceKind.Taper) add("Tapered (curve) · " + MadeUnits.Plain(R5(Math.Max(p.TaperOut, p.TaperIn))) + " / " + MadeUnits.Said(R5(Math.Min(p.TaperOut, p.TaperIn))));
                else add((p.Kind == PieceKind.Sliver ? "Sliver · " : "Cut · ") + MadeUnits.Said(R5(PieceLength(p.Poly))) + (Mitred(p.Poly) ? " · mitred end" : ""));
            }
            return order.Select(k => new KeyValuePair<string, int>(k, count[k])).OrderByDescending(kv => kv.Value).ToList();
        }

        /// <summary>
        /// Rounds to the nearest multiple of 5, e.g. 87 / 5 = 17.4, which rounds to 17, giving 85.
        /// </summary>
        public static double R5(double x) => BorderGeom.JsRound(x / 5) * 5;

        // A cut length is the piece's extent along its long side.
        public static double PieceLength(IList<LayPt> poly)
        {
            // The longest edge sets the direction, and every point is then projected onto it. A
            // 200 × 50 rectangle gives 200, and a mitred piece's pointed end is included in the
            // extent.
            double best = 0, ang = 0;
            for (int i = 0; i < poly.Count; i++)
            {
                LayPt a = poly[i], b = poly[(i + 1) % poly.Count];
                double leg = (b - a).Length;
                // A strict comparison means the first of several equally long edges wins.
                if (leg > best) { best = leg; ang = Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI; }
            }
            double a2 = ang * Math.PI / 180;
            var u = new LayPt(Math.Cos(a2), Math.Sin(a2));
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (LayPt p in poly) { double t = p.Dot(u); if (t < lo) lo = t; if (t > hi) hi = t; }
            return hi - lo;
        }

        /// <summary>
        /// This uses the same longest-edge search as PieceLength and returns degrees in (-180,
        /// 180]. An empty polygon returns 0.
        /// </summary>
        public static double LongAngle(IList<LayPt> poly)
        {
            double best = 0, ang = 0;
            for (int i = 0; i < poly.Count; i++)
            {
                LayPt a = poly[i], b = poly[(i + 1) % poly.Count];
                LayPt d = b - a;
                if (d.Length > best)
                {
                    best = d.Length;
                    ang = Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI;
                }
            }
            return ang;
        }

        // Any corner more than 3 degrees off 90 or 180 marks the piece as mitred.
        public static bool Mitred(IList<LayPt> poly)
        {
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                LayPt B = poly[(i - 1 + n) % n], V = poly[i], C = poly[(i + 1) % n];
                // Legs shorter than 5 are skipped so tiny segments do not flag a mitre.
                if ((B - V).Length < 5 || (C - V).Length < 5) continue;
                // The clamp keeps Acos from getting NaN when rounding pushes the dot product just
                // past ±1.
                double ang = Math.Acos(Math.Max(-1, Math.Min(1, BorderGeom.Unit(B - V).Dot(BorderGeom.Unit(C - V))))) * 180 / Math.PI;
                if (Math.Abs(ang - 90) > 3 && Math.Abs(ang - 180) > 3) return true;
            }
            return false;
        }

        private static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
