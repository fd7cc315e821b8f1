using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.Follow
{
    /// <summary>
    /// Most list fields start as empty lists, so callers can add to or count them at once; Main,
    /// Graph and Pattern start null and numeric fields zero until set.
    /// </summary>
    public sealed class FollowLay
    {
        public FollowMode Mode;
        public int Moved;
        public List<FollowEdge> Edges = new List<FollowEdge>();
        public List<FollowCorner> Corners = new List<FollowCorner>();
        public List<FollowCorner> Refused = new List<FollowCorner>();
        public List<FollowPiece> Pieces = new List<FollowPiece>();
        public List<List<Lay.LayPt>> Saw = new List<List<Lay.LayPt>>();
        public List<FollowFamily> Families = new List<FollowFamily>();
        public List<string> Notes = new List<string>();
        public double Run;
        public double Open;
        public bool PastLimit;
        public string Pattern;
        public double PatternOpen;
        public List<List<Lay.LayPt>> Parts = new List<List<Lay.LayPt>>();
        public double Unreached;
        public List<Lay.LayPt> Main;
        public bool Narrow;
        public double Width;
        public BandLayResult Graph;
        public double Overlap;

        /// <summary>
        /// Internal, so only code in the same assembly can read or fill these two lists.
        /// </summary>
        internal List<List<FollowEdge>> FollowedSides = new List<List<FollowEdge>>();
        internal List<FollowBandSpec> Specs = new List<FollowBandSpec>();

        /// <summary>
        /// Scans Pieces on each call and returns how many have Kind equal to k; an empty Pieces
        /// gives 0.
        /// </summary>
        public int Count(FollowKind k)
        {
            return Pieces.Count(p => p.Kind == k);
        }
    }
}
