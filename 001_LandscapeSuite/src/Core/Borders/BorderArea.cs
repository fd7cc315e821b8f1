/*
 * Lays a border course inside a polygon outline, optionally shifts one edge so the field inside it
 * fits a whole number of pitches, then carves circular pits and totals the areas. The open-edge
 * flags are built first and passed to BorderEngine.Lay. The result's inner ring is measured along
 * one edge's inward normal against the origin vertex. When the fit rule asks for it, that edge is
 * moved and the border is laid again. The pits and areas are then worked out from the final
 * polygon and border.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Borders
{
    public static class BorderArea
    {
        public const double WholeCourseTolerance = 0.5;

        public static BorderAreaResult Lay(BorderAreaInput a)
        {
            var spec = a.Spec;
            BorderCourse co = spec.Course;
            var poly = new List<LayPt>(a.Outline);
            int n = poly.Count;
            bool[] open = new bool[n];
            for (int i = 0; i < n; i++)
                open[i] = a.Edges == null || i < a.Edges.Length && a.Edges[i];

            BorderResult res = BorderEngine.Lay(poly, open, spec, false);
            var r = new BorderAreaResult { Edges = open };

            // Re-lay the whole area so its last laying row starts a whole number
            // of fields from the rest, and report what must move.
            int pin = a.LastRowEdge;
            if (pin >= 0 && pin < n && a.FieldPitch > 0)
            {
                LayPt inward = BorderGeom.Normals(poly, false)[pin] * -1; // toward the interior
                double run = (res.Inner[pin] - res.Inner[Origin(a, n)]).Dot(inward);
                // The double modulo keeps the remainder in [0, pitch) even for a negative run,
                // e.g. run -130 and pitch 100 give -30, then 70.
                r.Remainder = ((run % a.FieldPitch) + a.FieldPitch) % a.FieldPitch;
                if (spec.Fit == FieldFit.MoveTheEdge && r.Remainder > BorderArea.WholeCourseTolerance)
                {
                    // the whole course either side, whichever way is shorter
                    r.Move = r.Remainder <= a.FieldPitch / 2 ? -r.Remainder : a.FieldPitch - r.Remainder;
                    // Moving vertex pin and the vertex after it by the same vector shifts that
                    // edge along its inward direction.
                    poly[pin] = poly[pin] + inward * r.Move;
                    poly[(pin + 1) % n] = poly[(pin + 1) % n] + inward * r.Move;
                    res = BorderEngine.Lay(poly, open, spec, false);
                }
            }
            r.Outline = poly;
            r.Border = res;
            r.FieldOrigin = res.Inner[Origin(a, n)];
            double carved = 0;
            foreach (BorderPit p in a.Pits)
            {
                List<LayPt> circle;
                if (a.RingPits)
                {
                    r.Rings.Add(BorderRing.ForPit(p.C, p.R, spec.Unit, co));
                    // With rings, the carved hole's radius is widened by co.D beyond the pit
                    // radius.
                    circle = BorderGeom.Circle(p.C, p.R + co.D, a.CircleSegments);
                }
                else circle = BorderGeom.Circle(p.C, p.R, a.CircleSegments);
                r.Holes.Add(circle);
                carved += Math.Abs(LayMath.Area(circle));
            }
            r.Drawn = Math.Abs(LayMath.Area(poly));
            // The laid area is the inner area minus every hole's area.
            r.Laid = Math.Abs(LayMath.Area(res.Inner)) - carved;
            return r;
        }

        /// <summary>
        /// An origin vertex out of range falls back to vertex 0.
        /// </summary>
        private static int Origin(BorderAreaInput a, int n) => a.FieldOriginVertex >= 0 && a.FieldOriginVertex < n ? a.FieldOriginVertex : 0;
    }
}
