using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Follow
{
    // Following a band against the original boundary rather than an offset
    // line: the band keeps its own width and shift at every point.
    public sealed class FollowRun
    {
        /// <summary>
        /// Vertex indices along the reference boundary.
        /// </summary>
        public int I0, I1;          // a through-stretch from vertex I0 to vertex I1
        public bool Fit;

        public FollowRun(int i0, int i1, bool fit = false)
        {
            I0 = i0;
            I1 = i1;
            Fit = fit;
        }
    }

    public sealed class FollowBandSpec
    {
        public FollowCurve Ref;            // the original boundary
        /// <summary>
        /// The band is placed at this distance outside the reference boundary.
        /// </summary>
        public double D;                   // outward shift from it
        public double P, GMax = 5;
        public CurveRule Mode;

        /// <summary>
        /// Called for each vertex with its incoming and outgoing directions, so the width may vary
        /// along the band.
        /// </summary>
        public Func<int, LayPt, LayPt, double> Width;   // full band width at vertex, with the local direction in and out
        public double WidthConst;
        /// <summary>
        /// Indexed by reference vertex.
        /// </summary>
        public Func<int, double> Shift;    // along-band shift per reference vertex

        public int Start;
        public List<FollowRun> Runs;

        /// <summary>
        /// Entries in Half and HalfOk are presumably read as pairs by index.
        /// </summary>
        public List<Func<LayPt, double>> Half;
        public List<Func<LayPt, bool>> HalfOk;

        public bool Reach, ReachOne, ShareHandover;
        public int? Courses;
        public double? StackFrom;
    }

    public sealed class FollowPiece
    {
        public List<LayPt> Poly;
        public List<List<LayPt>> Extra;
        public FollowKind Kind;
        public int Course, Run;
        public bool End, Mid, Part;
        public double M1, M2;
        public double Th;
        public bool Centre;
        /// <summary>
        /// NaN marks a value that has not been set.
        /// </summary>
        public double Llo = double.NaN, Lhi = double.NaN;
        public LayPt? Ring;
    }

    public sealed class FollowCourse
    {
        public int K;
        public double RT, Open;
        public bool Whole;
        public double Spread;
        public int N;
    }

    public sealed class FollowBandResult
    {
        public List<FollowPiece> Pieces = new List<FollowPiece>();
        public List<FollowCourse> Info = new List<FollowCourse>();
        public int Moved, N;
        public List<LayPt> Pts;
    }
}
