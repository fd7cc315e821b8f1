using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Borders
{
    /// <summary>A ring: its pieces (each carrying its kind and ratio), its gap, and whether it tapered.</summary>
    public sealed class RingResult
    {
        public List<BorderPiece> Pieces = new List<BorderPiece>();
        public int N;
        /// <summary>The largest gap at the outer edge as built — 0 when the ring tapered.</summary>
        public double Gap;
        /// <summary>True when the pieces were tapered to close the ring.</summary>
        public bool Tapered;
        /// <summary>What the gap would have been before any tapering.</summary>
        public double OpenGap;
        /// <summary>The outline of an arc band, inner arc first; null for a full ring.</summary>
        public List<LayPt> Sector;
    }

    /// <summary>
    /// The course as a ring or an arc band round a centre, r and r + d measured from the centre.
    /// </summary>
    public static class BorderRing
    {
        /// <summary>The smallest ring radius at which the outer joints stay within jointMax.</summary>
        public static double MinRadius(double p, double d, double jointMax)
        {
            // A zero, negative or NaN bound admits no radius; the negated test also catches NaN,
            // which a plain "<= 0" would let through.
            if (!(jointMax > 0)) return double.PositiveInfinity;
            // At radius r the outer joint grows by about p*d/r, so this solves p*d/r = jointMax.
            // Example: p=0.2, d=0.1, jointMax=0.01 gives r=2.
            return p * d / jointMax;
        }

        public static RingResult Ring(LayPt c, double ri, double d, double p, bool taper)
        {
            // At least six units, so a tiny radius still gives a closed ring. Example: ri=1, p=0.2
            // gives round(31.4)=31 units.
            int n = (int)Math.Max(6, BorderGeom.JsRound(2 * Math.PI * ri / p));
            double dt = 2 * Math.PI / n;
            RingResult rr = new RingResult { N = n, Tapered = taper };
            for (int i = 0; i < n; i++)
            {
                double t0 = i * dt, t1 = (i + 1) * dt, tm = (t0 + t1) / 2;
                if (taper)
                {
                    List<LayPt> poly = Arc(c, ri, t0, t1, 6);
                    // The outer arc runs backwards so the inner and outer arcs join into one
                    // closed outline.
                    poly.AddRange(Arc(c, ri + d, t1, t0, 6));
                    // A tapered unit is a cut unit; a full one is the whole unit.
                    rr.Pieces.Add(new BorderPiece { Poly = poly, Kind = PieceKind.Cut, Ratio = 1 });
                }
                else
                {
                    rr.Pieces.Add(new BorderPiece { Poly = Unit(c, ri, d, p, tm, dt), Kind = PieceKind.Full, Ratio = 1 });
                    // The outer arc per unit less the unit's width is the widest joint. Example:
                    // dt=0.2, ri+d=1.1, p=0.2 gives 0.02.
                    rr.Gap = Math.Max(rr.Gap, dt * (ri + d) - p);
                }
            }
            // A tapered ring leaves Gap and OpenGap at 0, so callers read OpenGap from the open
            // layout.
            if (!taper) rr.OpenGap = rr.Gap;
            return rr;
        }

        /// <summary>
        /// The course built for a pit. Laid with full units first; when the gap, with the unit's
        /// allowance added, exceeds the joint maximum, the ring is tapered instead.
        /// </summary>
        public static RingResult ForPit(LayPt c, double ri, BorderUnit unit, BorderCourse course)
        {
            RingResult open = Ring(c, ri, course.D, course.P, false);
            // The allowance is added before the comparison, so the joint bound covers the unit's
            // own gap too.
            open.Gap += unit.EffGap;          // the unit's effective gap added
            open.OpenGap = open.Gap;          // read after the allowance
            if (open.Gap <= unit.JointMax) return open;
            RingResult taper = Ring(c, ri, course.D, course.P, true);
            // The tapered result keeps the open gap it replaced, so a caller can report why it
            // tapered.
            taper.OpenGap = open.Gap;
            return taper;
        }

        /// <summary>
        /// A course along an arc from a0 to a1 round a centre, with the outline of its sector.
        /// </summary>
        public static RingResult ArcBand(LayPt c, double ri, double d, double p, double a0, double a1, bool taper)
        {
            // At least one unit, so a short arc still gets a band. A reversed arc (a1 < a0) gives
            // a negative dt and lays the units clockwise.
            int n = (int)Math.Max(1, BorderGeom.JsRound(Math.Abs(a1 - a0) * ri / p));
            double dt = (a1 - a0) / n;
            RingResult rr = new RingResult { N = n, Tapered = taper };
            for (int i = 0; i < n; i++)
            {
                double t0 = a0 + i * dt, t1 = t0 + dt, tm = (t0 + t1) / 2;
                if (taper)
                {
                    List<LayPt> poly = Arc(c, ri, t0, t1, 5);
                    poly.AddRange(Arc(c, ri + d, t1, t0, 5));
                    // Tapered → cut unit; full → whole unit, as Ring.
                    rr.Pieces.Add(new BorderPiece { Poly = poly, Kind = PieceKind.Cut, Ratio = 1 });
                }
                else
                {
                    rr.Pieces.Add(new BorderPiece { Poly = Unit(c, ri, d, p, tm, dt), Kind = PieceKind.Full, Ratio = 1 });
                    rr.Gap = Math.Max(rr.Gap, Math.Abs(dt) * (ri + d) - p);
                }
            }
            if (!taper) rr.OpenGap = rr.Gap;
            // The sector uses 40 steps per arc for a smooth outline, independent of the unit
            // count.
            rr.Sector = Arc(c, ri, a0, a1, 40);
            rr.Sector.AddRange(Arc(c, ri + d, a1, a0, 40));
            return rr;
        }

        static List<LayPt> Unit(LayPt c, double ri, double d, double p, double am, double dt)
        {
            LayPt u = new LayPt(Math.Cos(am), Math.Sin(am));
            LayPt n = new LayPt(-Math.Sin(am), Math.Cos(am));
            // The unit's inner face sits on the chord, pulled in to ri*cos(dt/2), so its corners
            // lie on or inside the inner circle.
            LayPt m = c + u * (ri * Math.Cos(dt / 2));
            return new List<LayPt> { m + n * (-p / 2), m + n * (p / 2), m + n * (p / 2) + u * d, m + n * (-p / 2) + u * d };
        }
        static List<LayPt> Arc(LayPt c, double r, double s0, double s1, int steps)
        {
            List<LayPt> list = new List<LayPt>(steps + 1);
            for (int j = 0; j <= steps; j++)
            {
                double s = s0 + (s1 - s0) * j / steps;
                list.Add(new LayPt(c.X + r * Math.Cos(s), c.Y + r * Math.Sin(s)));
            }
            return list;
        }
    }
}
