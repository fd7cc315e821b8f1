/*
 * Enumerations for band following, plus a BandEnd struct that carries each band end's values as
 * plain fields.
 */
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Follow
{
    public enum FollowTurning { Steps, Cut }

    public enum BandCurve { A, B, C }

    public enum BandDecisionKind { Corner, Tee, Cross, Curve, Wye }

    public enum BandNodeKind { End, Corner, Tee, Cross, Smooth, Straight, Wye }

    public enum BandPieceKind { Whole, SquareCut, MitreCut, Tapered, CornerPiece, Sliver, CutToFit }

    public enum CourseCut { ThisEdge, OtherEdge, Equal }

    /// <summary>
    /// The six names match LayBond's first six in the same order, so a numeric cast between the two
    /// keeps the name.
    /// </summary>
    public enum FollowBond { Stack, Run2, Run3, Herring, Basket, Run4 }

    public enum FollowKind { Full, Cut, Taper, Fit, Sliver, Rebate, Unknown }

    public enum FollowMode { None, Ring, Band, Disc, Sides, Graph }

    /// <summary>
    /// As a struct, a default BandEnd has HasApex and Soft false and every number at zero.
    /// </summary>
    public struct BandEnd
    {
        public int LegEnd;
        public double Adj;
        public double RefAdj;
        public double H;
        public double S;
        public bool Soft;
        public LayPt LineP;
        public LayPt LineD;
        public LayPt LineP2;
        public LayPt LineD2;
        public bool HasApex;
        public LayPt Apex;
    }
}
