using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Follow;

namespace LandscapeSuite.Core.Lay
{
    /// <summary>
    /// What a ring is asked to be: its module, its lay and curve rule, and how
    /// many courses deep it is drawn.
    /// </summary>
    public sealed class RingIn
    {
        /// <summary>
        /// A null spec leaves the ring not curved.
        /// </summary>
        public LaySpec Spec;                 // the ring's module (null: not curved)
        public BorderLay? Lay;               // its height and ends
        public CurveRule Curves;
        public string With = "";
        public string Name = "";
        /// <summary>How many stone courses deep this ring is drawn — 1 is a single band.</summary>
        public int Courses = 1;
    }

    public sealed class RingOut
    {
        /// <summary>
        /// Rings run from the outside in, so the last index is the innermost ring.
        /// </summary>
        public int Index;                    // 0 = outermost
        public double WidthMm;               // the strip's outer radius minus its inner radius
        public double AreaMm2;               // the annulus's own area
        public int Courses;                  // stacked courses deep
        public BorderLay Lay;
        public bool ToCentre;                // the middle ring: cut to the centre
        public FollowLay Laid;               // the courses laid end to end
        /// <summary>
        /// Empty means the ring fits; any text is the reason the fit was refused.
        /// </summary>
        public string Refused;               // why the fit is refused, or empty = a fit

        /// <summary>The unit the ring's faces are laid with, end to end along the ring.</summary>
        public FollowUnit Unit;
        /// <summary>Stones taken whole — in THIS ring.</summary>
        public int Whole;
        /// <summary>Stones tapered along their length for the arc.</summary>
        public int Tapered;
        /// <summary>Pieces cut across the width or end-to-end.</summary>
        public int Cut;
        /// <summary>The stones at the centre, in the middle ring only.</summary>
        public int CentreStones;

        /// <summary>Every stone this ring holds, in its own fit.</summary>
        public int Pieces { get { return Whole + Tapered + Cut + CentreStones; } }
        /// <summary>The angular gap the ring's own pieces leave open.</summary>
        public double Open;
        public string With = "";
        public string Name = "";
        public List<List<LayPt>> Loops = new List<List<LayPt>>();   // the ring's annulus polygon(s)
        public double ROut = double.NaN;     // the strip's outer radius
        public double RIn = double.NaN;      // the strip's inner radius
        /// <summary>
        /// Holds one entry per course level, so its length follows the ring's course count.
        /// </summary>
        public List<bool> CourseWhole = new List<bool>();    // per course level, whether that course is whole
        public List<int> CoursePieces = new List<int>();     // per course level, the number of pieces
    }

    public sealed class RingsPlan
    {
        /// <summary>
        /// Zero when no middle area is left inside the innermost ring.
        /// </summary>
        public double MiddleMm2 = 0;            // what is left inside the innermost ring, or 0
        public bool Round;
        public LayPt Centre;                    // the field's own centre
        public double Radius;                   // the field's own radius

        public readonly List<RingOut> Rings = new List<RingOut>();
        public List<List<LayPt>> Middle = new List<List<LayPt>>();

        /// <summary>
        /// Every total here is summed over the rings, so each stone is counted in the ring that
        /// holds it.
        /// </summary>
        public int Whole { get { return Rings.Sum(r => r.Whole); } }
        public int Tapered { get { return Rings.Sum(r => r.Tapered); } }
        public int CentreStones { get { return Rings.Sum(r => r.CentreStones); } }
        public int Pieces { get { return Rings.Sum(r => r.Pieces); } }
    }
}
