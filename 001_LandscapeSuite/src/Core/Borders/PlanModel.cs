using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Borders
{
    /// <summary>The mutable scene a Border plan is evaluated from: the drawn areas, the Borders, and the pairing map.</summary>
    public sealed class PlanScene
    {
        /// <summary>Call after any structural or setting edit to the plan (clears the cached evaluation).</summary>
        public void Changed() => Cache.Clear();
        /// <summary>
        /// Changed() must follow any edit to these lists or maps, or stale results stay in the
        /// Cache.
        /// </summary>
        public List<PlanArea> Areas = new List<PlanArea>();
        public List<PlanBorder> Borders = new List<PlanBorder>();
        public Dictionary<string, string> Pairs = new Dictionary<string, string>();
        public Dictionary<string, string> Steps = new Dictionary<string, string>();
        /// <summary>
        /// Returns the first match, or null when no area or Border has that id.
        /// </summary>
        public PlanArea Area(string id) => Areas.Find(a => a.Id == id);
        public PlanBorder BorderOf(string areaId) => Borders.Find(b => b.Areas.Contains(areaId));
        /// <summary>
        /// The cache is keyed by the PlanBorder instance, so a replaced Border object is evaluated
        /// afresh.
        /// </summary>
        internal readonly Dictionary<PlanBorder, PlanGeo> Cache = new Dictionary<PlanBorder, PlanGeo>();
    }

    /// <summary>
    /// One corner of a Border plan.
    /// </summary>
    public sealed class PlanCorner
    {
        public string Key;
        public LandscapeSuite.Core.Lay.LayPt At;
        public bool Swapped;
    }

    /// <summary>The plan, evaluated for one Border.</summary>
    public sealed class PlanGeo
    {
        /// <summary>What the pieces add up to.</summary>
        public BorderTally Tally => BorderTally.Of(Pieces);

        public List<PlanLoop> Loops;
        public string Why;
        public double Run, Depth;
        public double CurveOpen;
        public double CurveTaperOpen;
        public bool CurvePastLimit;
        public int Narrow;
        public double NarrowArea;
        public List<PlanSeam> FloorSeams;
        public List<PlanSeam> NbrSeams;
        public List<PlanConn> Conns;
        public List<PlanCorner> Corners = new List<PlanCorner>();
        public List<BorderPiece> Pieces = new List<BorderPiece>();
        public Dictionary<string, BorderField> Fields = new Dictionary<string, BorderField>();
        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<System.Collections.Generic.List<LandscapeSuite.Core.Lay.LayPt>>> Cuts
            = new Dictionary<string, List<List<LayPt>>>();
        public List<PlanIsle> Isles = new List<PlanIsle>();
        public List<System.Collections.Generic.List<LandscapeSuite.Core.Lay.LayPt>> Inner = new List<List<LayPt>>();
        public List<System.Collections.Generic.List<LandscapeSuite.Core.Lay.LayPt>> Quads = new List<List<LayPt>>();
        public List<PlanRingEdge> Ring = new List<PlanRingEdge>();
        public List<PlanBox> Boxes = new List<PlanBox>();
        public PlanParts Parts = new PlanParts();
    }
}
