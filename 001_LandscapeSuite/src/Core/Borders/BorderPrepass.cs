using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Borders
{
    // One planted pit: its centre and its radius.
    public sealed class BorderPit
    {
        public LayPt C;
        public double R;
        public BorderPit() { }
        public BorderPit(LayPt c, double r) { C = c; R = r; }
    }

    // An area's field: its outer boundary, its holes, and the area they
    // enclose.
    public sealed class BorderField
    {
        public List<LayPt> Outer;
        public double Area
        {
            get
            {
                // Winding is ignored. Hole areas are taken from the outer area, whatever their own
                // sign.
                double a = Math.Abs(LayMath.Area(Outer));
                foreach (IList<LayPt> h in Holes) a -= Math.Abs(LayMath.Area(h));
                return a;
            }
        }
        public List<IList<LayPt>> Holes = new List<IList<LayPt>>();
    }

    // One area to deal. It holds the outline, which edges carry the band,
    // the band's spec, the field's pitch and origin vertex, and the pits
    // inside the area.
    public sealed class BorderAreaInput
    {
        public List<LayPt> Outline;
        public bool[] Edges;
        public BorderSpec Spec;
        public bool RingPits = true;
        /// <summary>
        /// A value of -1 is the default when no edge is chosen.
        /// </summary>
        public int LastRowEdge = -1;
        public List<BorderPit> Pits = new List<BorderPit>();
        public double FieldPitch;
        public int FieldOriginVertex;
        /// <summary>
        /// The default of 72 segments gives a 5° step on a full circle.
        /// </summary>
        public int CircleSegments = 72;
    }

    // What dealing one area comes to, ready for the drawing to lay.
    public sealed class BorderAreaResult
    {
        public List<LayPt> Outline;
        public bool[] Edges;
        public BorderResult Border;
        public LayPt FieldOrigin;
        public BorderField Field
        {
            get
            {
                // The field is built new on each read from Border.Inner and Holes, so editing it
                // changes nothing stored.
                var f = new BorderField { Outer = Border.Inner };
                foreach (List<LayPt> h in Holes) f.Holes.Add(h);
                return f;
            }
        }
        public List<System.Collections.Generic.IList<LayPt>> FieldLoops
        {
            get
            {
                var l = new List<System.Collections.Generic.IList<LayPt>> { Border.Inner };
                foreach (List<LayPt> h in Holes) l.Add(h);
                return l;
            }
        }
        public List<RingResult> Rings = new List<RingResult>();
        public List<List<LayPt>> Holes = new List<List<LayPt>>();
        public double Remainder;
        public double Move;
        public double Drawn;
        public double Laid;
    }
}
