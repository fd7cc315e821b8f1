/*
 * Plain mutable holder for four integer indices, a point list, several named points, a centre and
 * a radius.
 */
using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Borders
{
    public sealed class TightCurve
    {
        public int First, Last, Before, After;
        public List<LayPt> Pts = new List<LayPt>();
        public LayPt V, T1, T2, Mid;
        public LayPt Centre;
        public double R;
    }
}
