/*
 * String keys for laying choices, one const per key, each valued exactly as its own name and
 * grouped by name prefixes such as Mix, Shape, Fill, Follow and Joint. Being const, each value is
 * copied into the code that uses it, so changing one means that code must be rebuilt too. Several
 * keys match enum member names in LayingKinds, but not all, so an enum's ToString cannot stand in
 * for every key.
 */
namespace LandscapeSuite.Core.Laying
{
    public static class LayKey
    {
        /// <summary>
        /// These four equal LayPart's member names, in the same order.
        /// </summary>
        public const string Field = "Field";
        public const string Band = "Band";
        public const string Piece = "Piece";
        public const string Shape = "Shape";
        public const string Hatch = "Hatch";
        public const string TrueSize = "TrueSize";
        public const string TakeIt = "TakeIt";
        public const string Lay = "Lay";
        public const string Cancel = "Cancel";
        public const string What = "What";
        public const string Lens = "Lens";
        public const string WayLay = "WayLay";
        public const string WayBorder = "WayBorder";
        /// <summary>
        /// These three equal LayNewWay's member names, in order.
        /// </summary>
        public const string ClickInside = "ClickInside";
        public const string PickOutlines = "PickOutlines";
        public const string DrawIt = "DrawIt";
        /// <summary>
        /// Direction keys mostly match LayDirection names, but AlongEdge, FollowEdges and
        /// FollowCurve differ from AlongAnEdge, FollowTheEdges and FollowACurve.
        /// </summary>
        public const string Zero = "Zero";
        public const string Ninety = "Ninety";
        public const string FortyFive = "FortyFive";
        public const string AlongEdge = "AlongEdge";
        public const string More = "More";
        public const string Custom = "Custom";
        public const string ByHand = "ByHand";
        public const string FollowEdges = "FollowEdges";
        public const string Angle = "Angle";
        public const string Circular = "Circular";
        public const string Arcs = "Arcs";
        public const string Scallops = "Scallops";
        public const string FollowCurve = "FollowCurve";
        public const string Span = "Span";
        /// <summary>
        /// StartEdge and StartPoint differ from LayStart's Edge and Point, and OnTree differs from
        /// OnATree; Centred, BestCuts and ByHand match.
        /// </summary>
        public const string StartEdge = "StartEdge";
        public const string StartPoint = "StartPoint";
        public const string Centred = "Centred";
        public const string BestCuts = "BestCuts";
        public const string OnTree = "OnTree";
        public const string LaidOn = "LaidOn";
        public const string Separately = "Separately";
        public const string Join = "Join";
        public const string FollowSuggested = "FollowSuggested";
        public const string FollowAll = "FollowAll";
        public const string FollowReset = "FollowReset";
        public const string FollowCurveA = "FollowCurveA";
        public const string FollowCurveB = "FollowCurveB";
        public const string FollowCurveC = "FollowCurveC";
        public const string TheMix = "TheMix";
        public const string MixRandom = "MixRandom";
        public const string MixNoClumps = "MixNoClumps";
        public const string MixFade = "MixFade";
        public const string MixBands = "MixBands";
        public const string MixBySize = "MixBySize";
        public const string RlShuffle = "RlShuffle";
        public const string MixAcross = "MixAcross";
        public const string MixUp = "MixUp";
        public const string MixDiagonal = "MixDiagonal";
        public const string MixBand = "MixBand";
        public const string MixShuffle = "MixShuffle";
        public const string MixEven = "MixEven";
        public const string BandItem = "BandItem";
        /// <summary>
        /// Outline, Holes and Seams match BandWhere names; NoBand and DrawBand stand where
        /// BandWhere has None and Draw.
        /// </summary>
        public const string Outline = "Outline";
        public const string Holes = "Holes";
        public const string Seams = "Seams";
        public const string NoBand = "NoBand";
        public const string DrawBand = "DrawBand";
        /// <summary>
        /// Soldier and Stretcher equal BorderLay's names. Mitre and Butt equal BorderCorner's, but
        /// its Piece appears here as CornerPiece.
        /// </summary>
        public const string Soldier = "Soldier";
        public const string Stretcher = "Stretcher";
        public const string Row1 = "Row1";
        public const string Row2 = "Row2";
        public const string Row3 = "Row3";
        public const string Mitre = "Mitre";
        public const string Butt = "Butt";
        public const string CornerPiece = "CornerPiece";
        public const string SitsInside = "SitsInside";
        public const string SitsOutside = "SitsOutside";
        public const string SitsCentred = "SitsCentred";
        public const string JointByUnit = "JointByUnit";
        public const string Joint5 = "Joint5";
        public const string Joint10 = "Joint10";
        public const string Joint15 = "Joint15";
        public const string CutOnSite = "CutOnSite";
        public const string CutToSize = "CutToSize";
        public const string NoCornerUnit = "NoCornerUnit";
        public const string HasCornerUnit = "HasCornerUnit";
        /// <summary>
        /// These put a Curves prefix on CurveRule's ByUnit, Whole and Tapered, so they stay
        /// distinct from the plain Whole key below.
        /// </summary>
        public const string CurvesByUnit = "CurvesByUnit";
        public const string CurvesWhole = "CurvesWhole";
        public const string CurvesTapered = "CurvesTapered";
        public const string NewVariant = "NewVariant";
        /// <summary>
        /// OneLine and TwoLines equal LayJoint's names.
        /// </summary>
        public const string OneLine = "OneLine";
        public const string TwoLines = "TwoLines";
        public const string Gap = "Gap";
        public const string EditPiece = "EditPiece";
        public const string FillTile = "FillTile";
        public const string FillRings = "FillRings";
        public const string FillEmpty = "FillEmpty";
        public const string FillPlanting = "FillPlanting";
        public const string ShapeWith = "ShapeWith";
        public const string ShapeAdd = "ShapeAdd";
        public const string ShapeRemove = "ShapeRemove";
        public const string MeetsByShape = "MeetsByShape";
        public const string MeetsLiftWhole = "MeetsLiftWhole";
        public const string ShapeDirField = "ShapeDirField";
        public const string ShapeDir0 = "ShapeDir0";
        public const string ShapeDir90 = "ShapeDir90";
        public const string ShapeDir45 = "ShapeDir45";
        public const string ShapeStartCentred = "ShapeStartCentred";
        public const string ShapeStartEdge = "ShapeStartEdge";
        public const string ShapeStartPoint = "ShapeStartPoint";
        public const string Whole = "Whole";
        public const string Half = "Half";
        public const string Quarter = "Quarter";
        public const string Turned = "Turned";
        public const string Same = "Same";
        public const string Alt90 = "Alt90";
        public const string Pinwheel = "Pinwheel";
        public const string Mirrored = "Mirrored";
        /// <summary>
        /// Save shares its text with TileClose.Save, so that member's ToString gives this key.
        /// </summary>
        public const string Save = "Save";
        public const string Back = "Back";
    }
}
