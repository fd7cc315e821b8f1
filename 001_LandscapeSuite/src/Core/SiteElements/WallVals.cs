/*
 * Gives one shared set of key names, option codes and default numbers for a wall's custom values,
 * plus small functions that choose defaults from what the wall is built of. Each option list comes
 * as a pair of parallel arrays, one of stored codes and one of display words. The default
 * functions take a build code such as Brick or Gabion and return a thickness, joint spacing,
 * finish, DPC flag or base proofing. CopingRead carries one coping's sizes, spec, code and name
 * together.
 */
using LandscapeSuite.Core.Kerbs;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>
    /// The wall's custom values, read and written in one place so
    /// the engine, the editor card and the documents always mean the same
    /// thing by them.
    /// </summary>
    public static class WallVals
    {
        /// <summary>
        /// The constants from here down to SeatAt are the key names that wall values are stored
        /// under; the groups after them are the codes those keys can hold.
        /// </summary>
        public const string BuiltOf = "wall_of";
        public const string FootW = "wall_foot_w";
        public const string FootD = "wall_foot_d";
        public const string Dpc = "wall_dpc";
        public const string Joints = "wall_joints";
        public const string FaceA = "wall_face_a";
        public const string FaceB = "wall_face_b";
        public const string Retains = "wall_retains";
        public const string Soil = "wall_soil";
        public const string Weeps = "wall_weeps";
        public const string WeepAt = "wall_weep_at";
        public const string Drain = "wall_drain";
        public const string Membrane = "wall_membrane";
        public const string Seat = "wall_seat";
        public const string SeatAt = "wall_seat_at";
        public const string SeatRole = "seat";

        public const string Brick = "brick";
        public const string Block = "block";
        public const string Stone = "stone";
        public const string Gabion = "gabion";
        public const string Concrete = "concrete";
        public const string FairFaced = "fair";
        public const string Painted = "paint";
        public const string Rendered = "render";
        public const string BoardMarked = "board";

        /// <summary>
        /// RetainsNone and BaseNone are both "no", and DpcOf also returns "no", so a bare "no" only
        /// has meaning alongside the key it was read from.
        /// </summary>
        public const string RetainsNone = "no";
        public const string RetainsA = "a";
        public const string RetainsB = "b";

        public const double StartWeepAt = 1_500;
        public const double StartSeatAt = 600;
        public const double FootDepth = 300;
        public const double FootPast = 150;
        public const double SoilUnderTop = 300;
        public const double DrainDia = 100;
        public const double WeepAbove = 75;
        public const double StartHeight = 900;
        public const double CoverToFooting = 150;
        public const double ClearTo = 20;

        /// <summary>
        /// How the base of the wall is damp-proofed: DPC bricks, sheet DPC
        /// or nothing.
        /// </summary>
        public const string Base = "wall_base";

        public const string BaseBricks = "bricks";
        public const string BaseSheet = "sheet";
        public const string BaseNone = "no";
        public const string OfficeBaseKey = "proofing.base_start";
        public const double BaseCourses = 2;
        public const double BaseUp = 150;
        public const double CladBedMm = 10;
        public const double RenderMm = 20;
        public const double PaintMm = 4;
        public const double MembraneMm = 5;
        public const double BoardMm = 6;

        public const string Top = "wall_top";
        public const string TopCoping = "coping";
        public const string TopSeat = "seat";
        public const string TopNone = "none";

        /// <summary>
        /// Each Words array matches its code array index for index, e.g. Builds[3] is Gabion and
        /// BuildWords[3] is "Gabion"; a new option must go into both arrays at the same position.
        /// </summary>
        public static readonly string[] Builds = { Brick, Block, Stone, Gabion, Concrete };
        public static readonly string[] BuildWords = { "Brick", "Block", "Stone", "Gabion", "Concrete" };
        public static readonly string[] Finishes = { FairFaced, Painted, Rendered, BoardMarked };
        public static readonly string[] FinishWords = { "Fair Faced", "Painted", "Rendered", "Board Marked" };
        public static readonly string[] RetainsValues = { RetainsNone, RetainsA, RetainsB };
        public static readonly string[] RetainsWords = { "No", "Face A", "Face B" };
        public static readonly string[] Bases = { BaseBricks, BaseSheet, BaseNone };
        public static readonly string[] BaseWords = { "DPC Bricks", "Sheet DPC", "None" };
        public static readonly string[] Tops = { TopCoping, TopSeat, TopNone };
        public static readonly string[] TopWords = { "Coping", "Seat", "Nothing" };

        /// <summary>
        /// Brick has no case of its own, so brick, null and any unknown code all fall through to
        /// 215.
        /// </summary>
        public static double ThicknessOf(string builtOf)
        {
            switch (builtOf)
            {
                case Block: return 200;
                case Stone: return 300;
                case Gabion: return 500;
                case Concrete: return 300;
            }
            return 215;
        }

        public static double JointsOf(string builtOf)
        {
            // Gabion gives 0 and stone gives 9,000; brick, block, concrete, null and anything else
            // give 6,000.
            return builtOf == Gabion ? 0 : builtOf == Stone ? 9_000 : 6_000;
        }

        /// <summary>
        /// Block gives Painted and concrete gives BoardMarked; every other code, null included,
        /// gives FairFaced.
        /// </summary>
        public static string FinishOf(string builtOf)
        {
            if (builtOf == Block)
            {
                return Painted;
            }
            return builtOf == Concrete ? BoardMarked : FairFaced;
        }

        public static string DpcOf(string builtOf)
        {
            // Returns the literal strings "yes" or "no" rather than named constants; only gabion
            // and concrete give "no".
            return builtOf == Gabion || builtOf == Concrete ? "no" : "yes";
        }

        /// <summary>
        /// Gabion and concrete always give BaseNone whatever the office value is. For the other
        /// builds, an office value of BaseBricks gives BaseBricks, and any other value, including
        /// BaseNone or null, gives BaseSheet.
        /// </summary>
        public static string BaseOf(string builtOf, string office)
        {
            if (builtOf == Gabion || builtOf == Concrete)
            {
                return BaseNone;
            }
            return office == BaseBricks ? BaseBricks : BaseSheet;
        }
    }

    /// <summary>
    /// One coping off the price list, read once.
    /// </summary>
    public sealed class CopingRead
    {
        public double W;
        public double T;
        public double Overhang;
        public CopingSpec Spec;
        public string Code = "";
        public string Name = "";
    }
}
