/*
 * Geometry for setting out curved edges. ArcOfBulge turns a bulge-coded segment into its centre,
 * radius, sweep and midpoint. Offsets sets out a free-form edge by perpendicular offsets, at fixed
 * spacing, from the chord joining its ends. Line and FreeFormHead word the results, and SegWord
 * and SegOf write and read a segment index as a SEG: word.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.SetOut
{
    public static class SetOutCurves
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static bool ArcOfBulge(double ax, double ay, double bx, double by, double bulge,
                                      out ArcPiece a)
        {
            a = default(ArcPiece);
            if (Math.Abs(bulge) < 1e-12) return false;
            double c = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
            if (c < 1e-12) return false;
            // Bulge is tan(sweep/4), positive for counter-clockwise, so 4·atan(bulge) keeps the
            // sign. r then follows from chord = 2r·sin(|sweep|/2).
            double sweep = 4 * Math.Atan(bulge);
            double r = c / (2 * Math.Sin(Math.Abs(sweep) / 2));
            double mx = (ax + bx) / 2, my = (ay + by) / 2;
            double nx = (bx - ax) / c, ny = (by - ay) / c;
            // h is the signed distance from the chord midpoint to the centre along the chord's
            // left normal (-ny, nx), and is 0 for a semicircle. Example: A (0,0), B (2,0), bulge 1
            // give sweep π, r 1, centre (1,0) and midpoint angle π + π/2, so M is (1,-1).
            double h = (c / 2) * (1 - bulge * bulge) / (2 * bulge);
            double cx = mx - ny * h, cy = my + nx * h;
            double mid = Math.Atan2(ay - cy, ax - cx) + sweep / 2;
            a = new ArcPiece { Cx = cx, Cy = cy, R = r, X0 = ax, Y0 = ay, X1 = bx, Y1 = by,
                               Mx = cx + r * Math.Cos(mid), My = cy + r * Math.Sin(mid),
                               Sweep = sweep };
            return true;
        }

        public static List<ChordOffset> Offsets(IList<LayPt> curve, double spacing)
        {
            var outp = new List<ChordOffset>();
            if (curve == null || curve.Count < 2 || spacing <= 0) return outp;
            LayPt a = curve[0], b = curve[curve.Count - 1];
            double len = (b - a).Length;
            if (len < 1e-12) return outp;
            double ux = (b.X - a.X) / len, uy = (b.Y - a.Y) / len;
            double nx = -uy, ny = ux;
            // Each point becomes [station along the chord, signed offset to the chord's left].
            var prof = curve.Select(p => new[]
            {
                (p.X - a.X) * ux + (p.Y - a.Y) * uy,
                (p.X - a.X) * nx + (p.Y - a.Y) * ny
            }).ToList();
            // Stations are multiples of spacing strictly inside the chord. Example: length 5 with
            // spacing 2 gives stations 2 and 4; length 4 gives only 2, because 4 is the end.
            int n = (int)Math.Floor((len - 1e-9) / spacing);
            for (int k = 1; k <= n; k++)
            {
                double station = k * spacing;
                if (station >= len - 1e-9) break;
                for (int i = 0; i + 1 < prof.Count; i++)
                {
                    double s0 = prof[i][0], s1 = prof[i + 1][0];
                    // A profile segment is used only if it brackets the station, and the first one
                    // found wins. Where the edge crosses a station more than once, only the first
                    // crossing gets an offset, and a station no segment brackets gets none.
                    if ((station - s0) * (station - s1) > 0) continue;
                    // Skipping a segment square to the chord avoids dividing by zero.
                    if (Math.Abs(s1 - s0) < 1e-12) continue;
                    double f = (station - s0) / (s1 - s0);
                    double off = prof[i][1] + (prof[i + 1][1] - prof[i][1]) * f;
                    outp.Add(new ChordOffset
                    {
                        Station = station, Offset = off,
                        FootX = a.X + ux * station, FootY = a.Y + uy * station,
                        X = a.X + ux * station + nx * off,
                        Y = a.Y + uy * station + ny * off
                    });
                    break;
                }
            }
            return outp;
        }

        public static string Line(int arcs, int circles, int freeForm, int offsets, int numbered)
        {
            var w = new List<string>();
            if (arcs > 0) w.Add(arcs + " arc" + (arcs == 1 ? "" : "s") + ": R and a centre point each");
            if (circles > 0) w.Add(circles + " circle" + (circles == 1 ? "" : "s") + ": R and its centre");
            if (freeForm > 0) w.Add(freeForm + " free-form edge" + (freeForm == 1 ? "" : "s") + ": " +
                offsets + " offset" + (offsets == 1 ? "" : "s") + " from " +
                (freeForm == 1 ? "its chord" : "their chords"));
            if (w.Count == 0) return "nothing curved picked — nothing drawn.";
            return string.Join(" · ", w) + (numbered > 0 ? " · " + numbered + " centre point" +
                (numbered == 1 ? "" : "s") + " numbered" : "") + " — one Ctrl+Z takes it back.";
        }

        public static string FreeFormHead(int n)
        { return "Free-Form Edges · " + n + " — set out by offsets from a chord, not by radius and centre."; }

        public static string SegWord(int i) { return "SEG:" + i.ToString(Inv); }

        public static int SegOf(IEnumerable<string> words)
        {
            foreach (string w in words ?? Enumerable.Empty<string>())
            {
                int i;
                if (w != null && w.StartsWith("SEG:", StringComparison.Ordinal) &&
                    int.TryParse(w.Substring(4), NumberStyles.Integer, Inv, out i)) return i;
            }
            // Returns -1 when no word parses, including when the list is null.
            return -1;
        }
    }
}
