/*
 * Plain data holders for a site check. SiteCheckFacts gathers the places, pieces, frontages,
 * markers and walk measures, along with the walk's read flag and messages. CheckWords supplies
 * default formatting delegates for areas, lengths and usage names. SiteUseFinding carries one
 * result with its detail rows, handles, actions and walk and ring geometry. No class holds logic
 * except the finding's Key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.SiteUse
{
    public sealed class CheckPlace
    {
        public string Handle = "", Label = "";
        public bool Zone;
        public SiteShape Shape;
        public double Width;
        public List<string> Usages = new List<string>();
    }

    public sealed class CheckPiece
    {
        public string Handle = "", Name = "", Shelf = "", Domain = "";
        public LayPt At;
        public double Diameter, Crown, FallMm, ImpactMm;
        public int Seats;
        public List<string> Usages = new List<string>();
        public List<LayPt> Footprint = new List<LayPt>();
    }

    public sealed class CheckFrontage
    {
        public string Name = "", Handle = "";
        public double Depth;
        public List<LayPt> Throat = new List<LayPt>();
        public List<LayPt[]> Segments = new List<LayPt[]>();
    }

    public sealed class SiteCheckFacts
    {
        public bool WalkRead;
        public List<string> WalkSaid = new List<string>();
        public List<CheckPlace> Places = new List<CheckPlace>();
        public List<CheckPiece> Pieces = new List<CheckPiece>();
        public List<CheckFrontage> Frontages = new List<CheckFrontage>();
        /// <summary>
        /// Defaults to 1, while CheckWords.MmPerU defaults to 1000; the two fields are set
        /// separately.
        /// </summary>
        public double MmPerU = 1d;
        public List<CheckMarker> Markers = new List<CheckMarker>();
        public List<WalkMeasure> Walks = new List<WalkMeasure>();
    }

    public sealed class CheckWords
    {
        /// <summary>
        /// The default prints one decimal with invariant digits, so 12.34 gives "12.3".
        /// </summary>
        public Func<double, string> Area = raw => raw.ToString("0.0", CultureInfo.InvariantCulture);
        public string AreaUnit = "m²";
        /// <summary>
        /// The default returns the raw value unchanged.
        /// </summary>
        public Func<double, double> AreaOf = raw => raw;
        /// <summary>
        /// The default prints two decimals and appends " m", so 3.456 gives "3.46 m".
        /// </summary>
        public Func<double, string> Len = du => du.ToString("0.00", CultureInfo.InvariantCulture) + " m";
        public double MmPerU = 1000d;
        public Func<string, string> UsageName = id => id;
    }

    public sealed class SiteUseFinding
    {
        public string Kind = "";
        public string On = "";
        public string Subject = "";
        public string What = "", Consequence = "";
        public List<string[]> Detail = new List<string[]>();
        public int Times;
        public List<string> Handles = new List<string>();
        public string[] Keys = new string[0];
        public string GoWord, GoAct, FixWord, FixAct;
        public List<List<LayPt>> Walks = new List<List<LayPt>>();
        public List<LayPt> Rings = new List<LayPt>();

        /// <summary>
        /// Kind "shade" with an empty On gives "siteuse:shade", and On "p1" gives
        /// "siteuse:shade:p1". On must not be null, since its Length is read.
        /// </summary>
        public string Key { get { return "siteuse:" + Kind + (On.Length > 0 ? ":" + On : ""); } }
    }
}
