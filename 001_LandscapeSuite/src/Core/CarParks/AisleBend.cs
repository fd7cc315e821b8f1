using System.Collections.Generic;
using System.Globalization;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks
{
    /// <summary>A corner of a car park's main aisle. Every point is plan metres, like everywhere else
    /// in this layer.</summary>
    public sealed class AisleBend
    {
        public string Kind = "";
        public LayPt At;
        public bool TwoWay, Widened, Tight;
        public double R, Need, Lane;
        public int Cost;
        // Each corner carries its own geometry: Region and InnerArc, the kerb lines, the centreline picture
        // (MiddleKind names it, Middle and MidLine hold it), the Corner reservation, the Fill and the Tip.
        // Where names the corner, for listing.
        public List<LayPt> Region = new List<LayPt>();
        public List<LayPt> InnerArc = new List<LayPt>();
        public List<LayPt> KerbIn;
        public List<LayPt> KerbOut;
        public List<LayPt> Middle;
        public List<LayPt> MidLine;
        public string MiddleKind = "";
        public List<LayPt> Corner;
        public List<LayPt> Fill;
        public List<LayPt> Tip;
        public LayPt Centre, TanA, TanB;
        public string Where = "";

        /// <summary>
        /// R and Need are held in millimetres and shown in metres with two decimals, for example R
        /// 6500 gives "6.50".
        /// </summary>
        public string Name => "Bend at R " + M(R) + ", needs " + M(Need);
        /// <summary>
        /// The invariant culture keeps the decimal point as "." whatever the machine's locale.
        /// </summary>
        private static string M(double mm) => (mm / 1000.0).ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>Every point through the same transform - how a group of bends is moved or rotated
        /// (radii and sweeps are rigid motion's to keep).</summary>
        public AisleBend Map(System.Func<LayPt, LayPt> f)
        {
            // Null lists stay null rather than becoming empty, so an unset kerb or centreline
            // stays unset after moving. Each list is rebuilt, so the copy never shares lists with
            // the source.
            System.Func<List<LayPt>, List<LayPt>> seg = l =>
            {
                if (l == null) return null;
                var r = new List<LayPt>(l.Count);
                foreach (var p in l) r.Add(f(p));
                return r;
            };
            // Radii, Need, Lane and Cost are copied unchanged, which holds only while f is a rigid
            // move or rotation. A scaling transform would leave them out of step with the mapped
            // points.
            return new AisleBend
            {
                Kind = Kind, At = f(At), TwoWay = TwoWay, Widened = Widened, Tight = Tight,
                R = R, Need = Need, Lane = Lane, Region = seg(Region), InnerArc = seg(InnerArc),
                KerbIn = seg(KerbIn), KerbOut = seg(KerbOut),
                Middle = seg(Middle), MidLine = seg(MidLine), MiddleKind = MiddleKind, Corner = seg(Corner),
                Fill = seg(Fill), Tip = seg(Tip), Centre = f(Centre),
                TanA = f(TanA), TanB = f(TanB), Cost = Cost, Where = Where
            };
        }
    }
}
