using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Access
{
    /// <summary>Input to the fitter: one clear path between two levels, with the slope ceilings for the ramp(s).</summary>
    public sealed class RampInput
    {
        /// <summary>
        /// The path length is measured in plan, from A to B only; levels are not part of it.
        /// </summary>
        public LayPt A, B;          // clear walking line end to end
        public double ZA, ZB;       // level at each end
        /// <summary>Climb across the line, whichever way it runs.</summary>
        public double RiseMm { get { return Math.Abs(ZB - ZA); } }
        public double PathMm { get { return (B - A).Length; } }
        public RampSpec Spec;
        public List<AccessObstacle> Obstacles = new List<AccessObstacle>();
    }

    /// <summary>One design fitted at one from-footway width.</summary>
    public sealed class RampFit
    {
        public double N;                      // from-footway width, mm
        public int Side;                      // ramp offsets to the right when +1
        /// <summary>
        /// This is the climb at this width's position, which can differ from the input's overall
        /// RiseMm.
        /// </summary>
        public double UpstandMm;              // the position's own climb
        public int Flights;
        public int LandingsBetween;
        public double FootMm;                 // kerb-cut footprint
        /// <summary>
        /// With more than one flight, RampMm covers every flight and FlightMm covers only one.
        /// </summary>
        public double FlightMm, RampMm;       // run of one flight / all the runs
        /// <summary>The rails' length summed.</summary>
        public double RailsMm { get { return Rails.Sum(); } }
        public double WalkMm;
        public double AreaMm2, OverlapMm2;
        /// <summary>
        /// Depends on Kind matching the exact lower-case string "switchback"; any other spelling
        /// counts as straight.
        /// </summary>
        public bool IsSwitchback { get { return Kind == "switchback"; } }
        public bool Fits = true;
        public string Kind = "straight";   // straight | switchback
        public List<AccessCount.Tally> Counts = new List<AccessCount.Tally>();
        public string Name = "", Words = "", Turn = "";
        public List<AccessPiece> Pieces = new List<AccessPiece>();
        public List<AccessLine> Lines = new List<AccessLine>();
        public List<AccessText> Texts = new List<AccessText>();
        public List<List<LayPt>> Outline = new List<List<LayPt>>();
        public List<double> Rails = new List<double>();               // each rail's length

        /// <summary>Hit references (slab Ref letter, or kerb id) the fit is checked against, by name.</summary>
        public List<string> Hits = new List<string>();
    }

    public sealed class RampResult
    {
        public double RiseMm, PathMm;
        public List<RampFit> Fits = new List<RampFit>();
        public List<string> Notes = new List<string>();
        /// <summary>
        /// Holds the reason given when the fitter produced no fit; it stays blank otherwise.
        /// </summary>
        public string None = "";
    }
}
