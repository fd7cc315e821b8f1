/*
 * Enumerations for border laying, corners, curves, pieces, make-up, field fit, seams and
 * junctions. Each holds names only, and its first member is the default value. Values follow
 * declaration order, so reordering members changes any number stored for them.
 */
namespace LandscapeSuite.Core.Borders
{
    public enum BorderLay { Soldier, Stretcher }

    public enum BorderCorner { Mitre, Butt, Piece }

    public enum CurveRule { ByUnit, Whole, Tapered }

    public enum ConnKind { Free, Same, Different }

    public enum PieceKind { Full, Cut, Sliver, Corner, Taper, Stop }

    public enum BorderMakeUp { MidLeg, AtStart, AtEnd, Equal, OneMidLeg, RunEnd }

    public enum FieldFit { CutTheLastRow, MoveTheEdge }

    public enum SeamSits { InA, Centred, InB, SetBack }

    public enum SeamBands { None, One, Two }

    public enum SeamSite { FieldsMeet, BetweenBands, BandEdge, UnderTheStone }

    public enum SeamWhy { NoBorders, OnlyA, OnlyB, SameBorder, DifferentBorders }

    public enum JunctionFirst { Stem, Line }

    public enum JunctionPick { ByTheRank, AlongTheLine, AlongTheStem }

    public enum JunctionSeamKind { None, Own, Same, Two }

    public enum JunctionSits { ByTheRules, InOwn, Centred, InOther }

    public enum JunctionWhy { YourPick, OneLineOnly, Wider, Longer, Tie }
}
