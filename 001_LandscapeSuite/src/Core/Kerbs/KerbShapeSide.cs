using System;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Kerbs
{
    // A kerb run drawn as an outline says which side its back is on by where its faces
    // come to rest: one whose faces both lie on its own outline
    // is a shape of its own, and which side that is follows the line, not anything
    // anyone has to choose. The answer is the signed area of
    // that outline, so it is one sum and pure Core.
    public static class KerbShapeSide
    {
        // The two shapes a boundary plaza has of its own: the kerb outside it, its faces
        // on the outline; or inside it, its faces on the outline. A way that is not a
        // shape is an endless line and never keeps these.
        public const string In  = "in";
        public const string Out = "out";

        // Two ends of a way within this of one another are one way round, a shape:
        // the wander of a traced line, not a chosen inch.
        public const double MeetMm = 0.5;

        // A way one side of which the back is decided on: an outline that closes on
        // itself, or one whose ends meet.
        public static bool IsShape(KerbLine l)
        {
            // Fewer than two points enclose nothing, so a null line, a null list or a single point
            // is never a shape.
            if (l == null || l.Pts == null || l.Pts.Count < 2) return false;
            // a closed line is a shape from three points, or from two where a bulge makes it round
            if (l.Closed) return l.Pts.Count >= 3 || HasBulge(l);
            // An open line needs three points before a traced close can enclose anything; two
            // points that meet are one point.
            if (l.Pts.Count < 3) return false;
            // an open line whose last point meets its first is a traced close
            return (l.Pts[l.Pts.Count - 1] - l.Pts[0]).Length <= MeetMm;
        }

        private static bool HasBulge(KerbLine l)
        {
            foreach (var c in l.Bulges) if (Math.Abs(c) > 1e-9) return true;
            return false;
        }

        // The signed area of the outline: counter-clockwise is positive. A shape is one
        // way round or the other, so the sign is the side the run was drawn on; a bulge
        // is a real arc and is taken into the area, not read as straight between its two
        // corners.
        public static double SignedArea(KerbLine l)
        {
            if (l == null || l.Pts == null || l.Pts.Count < 2) return 0.0;
            int n = l.Pts.Count;
            // Only an open line whose ends meet takes the extra closing edge below; a line flagged
            // closed already wraps round through the modulo in the loop.
            bool closed = !l.Closed && (l.Pts[n - 1] - l.Pts[0]).Length <= MeetMm;
            // A closed line counts the edge from its last point back to its first; an open one
            // stops one edge short of that.
            int count = l.Closed ? n : n - 1;
            double a = 0.0;
            // Each point is taken relative to the first one, so large drawing coordinates lose no
            // precision in the cross products.
            LayPt o = l.Pts[0];
            for (int i = 0; i < count; i++)
            {
                LayPt p = l.Pts[i] - o, q = l.Pts[(i + 1) % n] - o;
                a += p.Cross(q) / 2.0;
                // A bulge list shorter than the point list reads as straight edges for the rest.
                double b = i < l.Bulges.Count ? l.Bulges[i] : 0.0;
                if (Math.Abs(b) < 1e-12) continue;
                double chord = (q - p).Length;
                if (chord < 1e-12) continue;
                // The bulge is the tangent of a quarter of the arc's angle, so for example a bulge
                // of 1 gives theta = pi, a half circle.
                double theta = 4.0 * Math.Atan(Math.Abs(b));
                double radius = chord / (2.0 * Math.Sin(theta / 2.0));
                // the arc bulges past its chord by r^2/2 * (theta - sin theta), and the
                // bulge carries the side it bulges to
                a += Math.Sign(b) * radius * radius / 2.0 * (theta - Math.Sin(theta));
            }
            // The closing edge of a traced close is always straight; no bulge is read for it.
            if (closed) a += (l.Pts[n - 1] - o).Cross(l.Pts[0] - o) / 2.0;
            return a;   // counter-clockwise is positive
        }

        // Which side the back of a run is on, for the shape it is: the faces
        // come to rest on its own outline, the inside or the outside of it, whichever
        // way round the line was drawn. A way that is not a shape has no inside: 0.
        public static int SideFor(string shape, KerbLine l)
        {
            if (string.IsNullOrEmpty(shape) || !IsShape(l)) return 0;
            double a = SignedArea(l);
            // A near-zero area has no way round, so no side can be told, as with a line that
            // doubles back on itself.
            if (Math.Abs(a) < 1e-9) return 0;
            int outward = a > 0 ? 1 : -1;
            // Counter-clockwise gives +1, so for example a positive area with In gives 1 and with
            // Out gives -1.
            return shape == In ? outward : -outward;
        }

        // The shape a drawn way gives from a side, which is the same rule the other way;
        // "" where the line is not a shape.
        public static string ShapeOf(int side, KerbLine l)
        {
            if (!IsShape(l)) return "";
            double a = SignedArea(l);
            if (Math.Abs(a) < 1e-9) return "";
            // This is the inverse of SideFor: a non-negative side on a counter-clockwise line
            // reads Out, and a negative one reads In.
            bool outward = (side >= 0) != (a > 0);
            return outward ? Out : In;
        }

        // The other shape of the two.
        public static string Other(string shape)
        {
            if (shape == In) return Out;
            if (shape == Out) return In;
            return "";
        }

        // The shape in words, for the row that shows it.
        public static string Words(string shape)
        {
            if (shape == In) return "inside the shape";
            if (shape == Out) return "outside the shape";
            return "";
        }

        // Does the straight stick stand on the face its shape needs?
        public static bool FaceWanted(bool inside, bool midInArea) { return midInArea == inside; }

        // From a point on the line, the side its back is on: across the line, at steps
        // of offU outward, the first place where one side is in the area and the other
        // is not decides it. 0 where no step tells the two sides apart.
        public static int EdgeBackSide(Func<LayPt, bool> inArea, LayPt p, LayPt tangent, double offU, bool inside)
        {
            // A zero, negative or NaN step can tell no sides apart, so it returns 0 before any
            // probe is made.
            if (inArea == null || !(offU > 0.0)) return 0;
            double ln = tangent.Length;
            if (ln < 1e-12) return 0;
            // n is the tangent turned a quarter turn counter-clockwise, so +n is the left of the
            // way the line runs.
            LayPt t = tangent * (1.0 / ln), n = new LayPt(-t.Y, t.X);
            // The probes start just past offU and widen out, so a thin sliver of area close to the
            // line does not decide the side.
            foreach (double k in new[] { 1.05, 1.25, 1.5, 2.0, 3.0, 5.0 })
            {
                double d = offU * k;
                bool l = inArea(p + n * d), rr = inArea(p - n * d);
                // With inside, the back goes to the side that is in the area; otherwise it goes to
                // the side that is not. For example, the left in area with inside gives -1.
                if (l != rr) return inside ? (l ? -1 : 1) : (l ? 1 : -1);
            }
            return 0;
        }
    }
}
