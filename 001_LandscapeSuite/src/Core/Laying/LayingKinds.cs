/*
 * Enumerations for laying and editing paving, plus the LtMark struct, which pairs an index with a
 * point and a direction. Several enums share names with LayKey keys; where the names differ, an
 * enum's ToString does not give the key.
 */
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    public enum BandWhere { Outline, Holes, Seams, None, Draw }

    public enum BorderHostKind { Paving, Curve, Hatch, Bed, Traced }

    public enum CellKind { Key, Seg, Box, Drop, Btn, Step, Gap, Text }

    public enum EdgeHold { Nothing, Band, Kerb, Edging }

    public enum EdgePickFor { Band, Kerb }

    public enum GhostLevel { Outline, Grain, Tiles, Off }

    public enum InsideKind { Curve, HatchLoop }

    public enum LayActKind { Value, Click, Number, Ends, Opens }

    public enum LayChipKind { None, Seam, Step, Curve, Corner, Shape, Lens }

    /// <summary>
    /// AlongAnEdge, FollowTheEdges and FollowACurve are spelt differently from LayKey's AlongEdge,
    /// FollowEdges and FollowCurve; the other members match their keys.
    /// </summary>
    public enum LayDirection
    {
        Zero,
        Ninety,
        FortyFive,
        AlongAnEdge,
        Custom,
        ByHand,
        FollowTheEdges,
        Circular,
        Arcs,
        Scallops,
        FollowACurve
    }

    public enum LayDoor
    {
        Typed,
        BorderTyped,
        CardLay,
        CardBorder,
        CardTile,
        Pave,
        HealthReLay,
        HealthBorder,
        Presentation,
        BackFromPiece,
        HealthShape,
        Border,
        LaidArea
    }

    /// <summary>
    /// With no explicit values, each member's number is its position, so inserting a member
    /// renumbers every member after it.
    /// </summary>
    public enum LayInk
    {
        Joint,
        Grain,
        JointDim,
        OutlineLit,
        OutlineDim,
        TintLit,
        TintDim,
        Cut,
        Sliver,
        SliverCross,
        Band,
        BandEdge,
        BandInner,
        BandGoing,
        BandDim,
        EdgeOn,
        EdgeOff,
        Corner,
        StartEdge,
        Shape,
        ShapeLit,
        ChipBack,
        ChipRim,
        ChipText,
        Words,
        Numbers,
        Hit,
        HitFill,
        Taper,
        LensBack,
        LensRim,
        LensRing,
        LensLeader,
        LensTint,
        LensJoint,
        LensGrain,
        LensCut,
        LensSliver,
        LensSliverCross,
        LensTaper,
        LensBand,
        LensBandEdge,
        LensEdge,
        LensStart,
        LensShape,
        PaperBack,
        PaperInk,
        SectionBand,
        SectionHatch,
        SectionLine,
        SectionGround,
        HitKey
    }

    public enum LayNewWay { ClickInside, PickOutlines, DrawIt }

    /// <summary>
    /// The member names equal LayKey.Field, Band, Piece and Shape.
    /// </summary>
    public enum LayPart { Field, Band, Piece, Shape }

    public enum LayStart { Edge, Point, Centred, BestCuts, ByHand, OnATree }

    public enum LayWriteKind
    {
        BandPlace,
        BandReplace,
        BandRemove,
        BandKeep,
        FieldLay,
        FieldHatch,
        ShapesHeld,
        ShapesCut,
        AreasMade
    }

    public enum LensCorner { LowerRight, UpperRight, LowerLeft }

    public enum LensSize { S, M, L }

    public enum LensSpotKind
    {
        StartCorner,
        SmallestCut,
        Sliver,
        Bend,
        Field,
        BandCorner,
        ShapeCut,
        Cursor,
        Edge,
        Dim
    }

    public enum LiveTone { Live, Plain, Hint, Delta }

    public enum PaperItemKind { Line, Fill, Text }

    /// <summary>
    /// As a struct, a default LtMark has Index 0, so a zero index alone does not tell a set mark
    /// from an unset one.
    /// </summary>
    public struct LtMark
    {
        public int Index;
        public LayPt At;
        public LayPt Dir;
    }
}
