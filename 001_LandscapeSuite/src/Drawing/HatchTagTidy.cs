/*
 * Data holders for a hatch-tag plan. HatchPlannedTag holds one tag's identity, seed and anchor,
 * the chosen ladder rung, and diagnostic fields. HatchAttempt pairs one anchor with one rung and a
 * phase. HatchTagPlanResult holds the shared session, geometry, clash index and tag list, along
 * with the run's counters and notes. These classes hold no logic of their own.
 */
using System;
using System.Collections.Generic;
using LandscapeSuite.Annotation;
using LandscapeSuite.Annotation.Tidy;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace LandscapeSuite.Drawing
{
    public class HatchPlannedTag
    {
        public int Index;
        public string Identity, Display, SourceHandle;
        public double AreaJob;
        public Point2d Seed;
        public Point2d Anchor;
        public LeaderLadder.Candidate Win;      // null → unresolved
        public LeaderLadder.Candidate LeastBad;
        public string LeastBadHits;
        public int Phase;
        public string Blockers;
        public bool Negotiated, Frozen, MovedAside;
        public string VariantKey = "";          // hatch variant the tag was searched under

        /// <summary>
        /// Geo, MixStart and Uncapped match the arguments that HatchTagLadder.Rungs takes, so a
        /// tag's rung list can be rebuilt from them.
        /// </summary>
        internal LeaderLadder.Geometry Geo;
        internal int MixStart;
        internal bool Uncapped;
        public bool Engine;                     // resolved by the tidy engine, not the ladder
        public TidyTag EngineTag;               // its engine handle
        /// <summary>
        /// Both lists start empty rather than null, so they can be appended to without a null
        /// check.
        /// </summary>
        public List<Point2d> AnchorCandidates = new List<Point2d>();
        public List<string> FirstRejects = new List<string>();
        /// <summary>
        /// Starts at -1, a value that no list position takes.
        /// </summary>
        internal int AnchorSlot = -1;
    }

    public class HatchAttempt { public Point2d Anchor; public LeaderLadder.Candidate Rung; public int Phase; }

    public class HatchTagPlanResult
    {
        public CalloutPlacer.ComputedTagSession Sess;
        public LeaderLadder.Geometry Geo;
        public ClashIndex Index;
        public double BoxW, BoxH;
        /// <summary>
        /// Tags, BlockHulls and AdriftTags are readonly references: their contents can change, but
        /// the collections cannot be replaced.
        /// </summary>
        public readonly List<HatchPlannedTag> Tags = new List<HatchPlannedTag>();
        public List<Point2d> Anchors = new List<Point2d>();
        public readonly List<KeyValuePair<string, Point2d[]>> BlockHulls = new List<KeyValuePair<string, Point2d[]>>();
        public int Negotiated, Frozen, Unreadable, EngineSkipped;
        public bool Stopped;
        public string StopWhy;          // null unless Stopped
        public int Salt;                // the per-run rotation the layout was computed with
        public bool RollCallBroken;
        public string RollCallWhy;
        public int Covered;
        public int Unjudged;
        public int StaleTags;
        public int BadHatches;
        public int DoubleClaimed;
        public int UnnamedTags;
        public int AdriftHeldBack;
        public int AdriftUnjudged;
        public string AdriftFailed;
        public string FillNote;
        public readonly HashSet<ObjectId> AdriftTags = new HashSet<ObjectId>();
        public TidyResult Engine;       // null unless the engine ran
        public string LimitsLine;
        public string Layout = "today";
    }
}
