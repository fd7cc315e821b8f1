/*
 * Names the fields a fence variant is read by, with the allowed values, starting numbers and
 * display words of its kind, fixing and finish.
 */
namespace LandscapeSuite.Core.SiteElements
{
    // What a fence item reads off its variant.
    public static class FenceVals
    {
        /// <summary>
        /// The field names under which each fence value is stored on a variant.
        /// </summary>
        public const string Kind = "fence_kind", LastCut = "fence_lastcut", Fix = "fence_fix",
            FootW = "fence_foot_w", FootD = "fence_foot_d", Plate = "fence_plate",
            Bolts = "fence_bolts", Colour = "fence_colour";
        public const string Railings = "railings", BowTop = "bowtop", Palisade = "palisade",
            Weldmesh = "weldmesh", CloseBoard = "closeboard", PostRail = "postrail", ChainLink = "chainlink";
        public const string Footing = "footing", BasePlate = "plate";
        public const string Root = "root", Galv = "galv", Powder = "powder", Paint = "paint", Stain = "stain", Natural = "natural";

        public const double StartHeight = 1800, StartSpacing = 2500, StartPost = 80,
            StartFootW = 300, StartFootD = 600, StartPlate = 200;
        public const int StartBolts = 4;

        // Whether a fence takes rails and uprights — welded and meshed do not.
        public static bool HasRails(string kind) { return kind != Weldmesh && kind != ChainLink; }
        public static bool Timber(string kind) { return kind == CloseBoard || kind == PostRail; }

        /// <summary>
        /// Each values array pairs by position with its Words array: Kinds with KindWords, Fixes
        /// with FixWords and Finishes with FinishWords, so both members of a pair must change
        /// together.
        /// </summary>
        public static readonly string[] Kinds = { Railings, BowTop, Palisade, Weldmesh, CloseBoard, PostRail, ChainLink };
        public static readonly string[] KindWords = { "Railings", "Bow-Top", "Palisade", "Weldmesh", "Close-Board", "Post and Rail", "Chain Link" };
        public static readonly string[] Fixes = { Footing, BasePlate };
        public static readonly string[] FixWords = { "Concrete Footing", "Base Plate" };
        public static readonly string[] Finishes = { Galv, Powder, Paint, Stain, Natural };
        public static readonly string[] FinishWords = { "Galvanised", "Powder Coated", "Painted", "Stained", "Natural" };
    }
}
