using System;
using System.Collections.Generic;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>
    /// The keys, choices and standing sizes a planter is built with: its shape, what it
    /// is built of, its soil, drainage, base, water, irrigation, lighting and top.
    /// </summary>
    public static class PlanterVals
    {
        /// <summary>
        /// Several choice values below share one string: "none" is used by NoDrain, WaterNone,
        /// IrrNone, LedNone and TopNone, "ground" by Ground and IntoGround, "coping" by LedCoping
        /// and TopCoping, and "centred" by SitsCentred and SideCentred. A value is only distinct
        /// within its own list, so read it together with the key it was stored under.
        /// </summary>
        public const string Shape = "pn_shape";
        public const string L = "pn_l";
        public const string W = "pn_w";
        public const string D = "pn_d";
        public const string Leg = "pn_leg";
        public const string BuiltOf = "pn_of";
        public const string H = "pn_h";
        public const string T = "pn_t";
        public const string Face = "pn_face";
        public const string Soil = "pn_soil";
        public const string SoilTop = "pn_fb";
        public const string Drain = "pn_drain";
        public const string DrainD = "pn_drain_d";
        public const string Membrane = "pn_membrane";
        public const string Fabric = "pn_fabric";
        public const string Base = "pn_base";
        public const string Water = "pn_water";
        public const string Irrigation = "pn_irr";
        public const string Seat = "pn_seat";
        public const string Led = "pn_led";
        public const string PavingWater = "pn_pave";

        public const string TreeRole = "tree";

        public const string Rect = "rect";
        public const string Round = "round";
        public const string LShape = "l";
        public const string Drawn = "drawn";

        public const string Brick = "brick";
        public const string Block = "block";
        public const string Stone = "stone";
        public const string Concrete = "concrete";
        public const string Corten = "corten";
        public const string Timber = "timber";

        public const string Gravel = "gravel";
        public const string Board = "board";
        public const string NoDrain = "none";

        public const string Ground = "ground";
        public const string Slab = "slab";

        public const string Weeps = "weeps";
        public const string Outlet = "outlet";
        /// <summary>
        /// IntoGround holds the same string as the Ground base choice. A check by value alone
        /// cannot tell a water choice from a base choice.
        /// </summary>
        public const string IntoGround = "ground";
        public const string WaterNone = "none";

        public const string IrrNone = "none";
        public const string Drip = "drip";
        public const string System = "system";

        public const string LedNone = "none";
        public const string LedCoping = "coping";
        public const string Uplight = "uplight";

        public const string Top = "pn_top";
        public const string TopCoping = "coping";
        public const string TopSeat = "seat";
        public const string TopNone = "none";

        public const string Accepts = "accepts";
        public const string Channel = "channel";
        public const string Refuses = "refuses";

        public const string SitsInside = "inside";
        public const string SitsOutside = "outside";
        public const string SitsCentred = "centred";

        public const string SideLeft = "left";
        public const string SideRight = "right";
        public const string SideCentred = "centred";

        public const string WayPoint = "point";
        public const string WayOutline = "outline";
        public const string WayLine = "line";

        // ---- standing faces ---------------------------------------------------

        public const double StartL = 3000;
        public const double StartW = 1500;
        public const double StartD = 1800;
        public const double StartLeg = 1200;
        public const double StartH = 600;
        public const double StartSoilTop = 50;

        /// <summary>The protection board held between the wall and the soil, in mm.</summary>
        public const double ProtectionBoard = 20;

        public const double WeepEvery = 1500;
        public const double SeatEvery = 600;

        /// <summary>The density of the soil, in kg per cubic metre.</summary>
        public const double SoilKgM3 = 2000;

        public const double PaveWaterUnder = 150;

        public static double ThicknessOf(string builtOf)
        {
            switch (builtOf)
            {
                case Block: return 200;
                case Stone: return 300;
                case Concrete: return 200;
                case Corten: return 6;
                case Timber: return 100;
                // Brick falls through to here, and so does any unlisted or null material, which
                // gets 215.
                default: return 215;
            }
        }

        /// <summary>
        /// Each choice array is index-aligned with the Words array that follows it. Adding,
        /// removing or reordering an entry in one array without the other puts the wrong label
        /// beside a stored value.
        /// </summary>
        public static readonly string[] Shapes = { Rect, Round, LShape, Drawn };
        public static readonly string[] ShapeWords = { "Rectangle", "Round", "L-Shape", "Drawn Outline" };

        public static readonly string[] Builds = { Brick, Block, Stone, Concrete, Corten, Timber };
        public static readonly string[] BuildWords = { "Brick", "Block", "Stone", "Concrete", "Corten", "Timber" };

        public static readonly string[] Drains = { Gravel, Board, NoDrain };
        public static readonly string[] DrainWords = { "Gravel", "Board", "None" };

        public static readonly string[] Bases = { Ground, Slab };
        public static readonly string[] BaseWords = { "Open to the Ground", "On a Slab" };

        public static readonly string[] Waters = { Weeps, Outlet, IntoGround, WaterNone };
        public static readonly string[] WaterWords = { "Weep Holes", "Outlet to Drain", "Into the Ground", "None" };

        public static readonly string[] Irrs = { IrrNone, Drip, System };
        public static readonly string[] IrrWords = { "None", "Drip", "Point to the System" };

        public static readonly string[] Leds = { LedNone, LedCoping, Uplight };
        public static readonly string[] LedWords = { "None", "Under the Coping", "Uplight" };

        public static readonly string[] Tops = { TopCoping, TopSeat, TopNone };
        public static readonly string[] TopWords = { "Coping", "Seat Edge", "Nothing" };

        /// <summary>
        /// This is a second set of labels for Waters, in the same order and of the same length.
        /// </summary>
        public static readonly string[] WaterOutWords = { "Weep Holes", "Outlet", "The Ground", "None" };

        public static readonly string[] Paves = { Accepts, Channel, Refuses };
        public static readonly string[] PaveWords = { "Accepts", "Channel at Its Edge", "Refuses" };

        public static readonly string[] Sits = { SitsInside, SitsOutside, SitsCentred };
        public static readonly string[] SitsWords = { "Inside", "Outside", "Centred" };

        public static readonly string[] Sides = { SideLeft, SideRight, SideCentred };
        public static readonly string[] SideWords = { "Left", "Right", "Centred" };

        public static readonly string[] Ways = { WayPoint, WayOutline, WayLine };
        public static readonly string[] WayWords = { "Click a Point", "Draw the Outline", "Along a Path" };

        /// <summary>
        /// The drainage bed a planter carries, in mm: 25 for a board, 100 for gravel,
        /// none without drainage.
        /// </summary>
        public static double DrainDepthOf(string drain)
        {
            // Only Board and NoDrain are matched here. Gravel, any unlisted value and null all
            // give 100.
            return drain == Board ? 25 : drain == NoDrain ? 0 : 100;
        }

        /// <summary>
        /// What the surface of the wall is, from what it is built of.
        /// </summary>
        public static string FaceOf(string builtOf)
        {
            // For concrete the face is the string held in Board. Block gives "render", and every
            // other material, null included, gives "fair".
            return builtOf == Block ? "render" : builtOf == Concrete ? Board : "fair";
        }
    }

    // ----------------------------------------------------------------------------
    //  THE SOIL VOLUME A PLANTING NEEDS, KEPT APART FROM THE PLANTS
    // ----------------------------------------------------------------------------

    /// <summary>
    /// The soil depth, in mm, each kind of planting needs in a planter. The shipped
    /// defaults may be overridden per key by the active profile.
    /// </summary>
    public sealed class PlanterSoilRules
    {
        /// <summary>
        /// These field starts must stay equal to the numbers in Defaults. A new PlanterSoilRules is
        /// the shipped fallback everywhere in this file.
        /// </summary>
        public double Groundcover = 300;
        public double Shrub = 450;
        public double Tree = 900;
        public const string GroundcoverKey = "pn_soil_gc";
        public const string ShrubKey = "pn_soil_shrub";
        public const string TreeKey = "pn_soil_tree";

        public static readonly string[] Keys =
        {
            GroundcoverKey,
            ShrubKey,
            TreeKey,
        };

        /// <summary>
        /// The keys are matched by ordinal comparison, so they are case-sensitive.
        /// </summary>
        public static readonly Dictionary<string, double> Defaults =
            new Dictionary<string, double>(StringComparer.Ordinal)
            {
                { GroundcoverKey, 300 },
                { ShrubKey, 450 },
                { TreeKey, 900 },
            };

        /// <summary>
        /// The kind is compared with ordinal string equality against PlantKind, so "tree" in lower
        /// case is not a tree. Any kind that is not Tree or Groundcover, null included, gets the
        /// shrub depth.
        /// </summary>
        public double For(string kind)
        {
            if (kind == PlantKind.Tree) return Tree;
            if (kind == PlantKind.Groundcover) return Groundcover;
            return Shrub;
        }

        /// <summary>
        /// Building from an override store. A zero or negative value, or one that fails
        /// to read, is not an override and keeps the default.
        /// </summary>
        public static PlanterSoilRules From(Func<string, double> get)
        {
            PlanterSoilRules r = new PlanterSoilRules();
            // With no store, the result is plain shipped defaults.
            if (get == null) return r;
            Func<string, double, double> read = (string k, double d) =>
            {
                double v = 0;
                // A key the store cannot read and throws on is treated like zero, so one bad key
                // keeps its default and does not stop the others being read. For example, if
                // TreeKey reads as -5 or throws, Tree stays 900, while a ShrubKey of 600 still
                // replaces 450.
                try { v = get(k); } catch { v = 0; }
                return v > 0 ? v : d;
            };
            r.Groundcover = read(GroundcoverKey, r.Groundcover);
            r.Shrub = read(ShrubKey, r.Shrub);
            r.Tree = read(TreeKey, r.Tree);
            return r;
        }

        /// <summary>
        /// The active profile's copy, falling back to the shipped numbers when no
        /// profile is loaded or it fails to resolve. This never fails.
        /// </summary>
        public static PlanterSoilRules Resolve()
        {
            try
            {
                string warn;
                LandscapeSuite.Core.CarParks.CarParkProfile p =
                    LandscapeSuite.Core.CarParks.CarParkProfile.Resolve(out warn);
                // The soil depths are read through the indexer of CarParkProfile. With no profile
                // resolved, the defaults are returned without reading anything.
                return p == null ? new PlanterSoilRules() : PlanterSoilRules.From(delegate(string k) { return p[k]; });
            }
            catch (Exception e)
            {
                // Any fault while resolving is noted and swallowed, so callers always get a usable
                // set of rules.
                Fault.Note("PlanterSoilRules.Resolve — the shipped numbers are used", e);
                return new PlanterSoilRules();
            }
        }
    }

    /// <summary>
    /// Which of the three kinds a planting is, from the name of the shelf it came off.
    /// A plant on no recognised shelf is a shrub.
    /// </summary>
    public static class PlantKind
    {
        public const string Groundcover = "Groundcover";
        public const string Shrub = "Shrub";
        public const string Tree = "Tree";

        public static string OfShelf(string shelfName)
        {
            // The match ignores case and looks for substrings. Null or an empty name comes out as
            // a shrub.
            string s = (shelfName ?? "").ToLowerInvariant();
            // Tree is tested first, so a shelf named "Tree Cover" or "Palm Grass" is a tree, even
            // though it also carries groundcover words. Moving this test below the groundcover
            // test would change those results.
            if (s.Contains("tree") || s.Contains("palm")) return Tree;
            // Plain substrings also match inside longer words. Any name holding "cover" or
            // "ground", for example "background", counts as groundcover.
            if (s.Contains("ground") || s.Contains("grass") || s.Contains("lawn")
                || s.Contains("turf") || s.Contains("bulb") || s.Contains("seasonal")
                || s.Contains("annual") || s.Contains("cover"))
                return Groundcover;
            return Shrub;
        }
    }

    /// <summary>
    /// One planting inside a planter: its code, its name, its kind, and the root depth
    /// it declares where it declares one, which is used in place of the depth for its kind.
    /// </summary>
    public sealed class PlantInside
    {
        public string Code = "";
        public string Name = "";
        public string Kind = PlantKind.Shrub;
        /// <summary>
        /// A value of zero or below means the plant declares no root depth.
        /// </summary>
        public double RootMm = 0;
        public bool CentreTree;

        public double Needs(PlanterSoilRules r)
        {
            // A declared root depth always wins over the depth for the kind, even when it is
            // shallower. For example, a tree with RootMm 600 needs 600 and not 900. With RootMm 0
            // and no rules passed, a tree gets the shipped 900.
            return RootMm > 0 ? RootMm : (r ?? new PlanterSoilRules()).For(Kind);
        }

        public string Said
        {
            // An empty code falls back to the name.
            get { return Code.Length > 0 ? Code : Name; }
        }
    }
}
