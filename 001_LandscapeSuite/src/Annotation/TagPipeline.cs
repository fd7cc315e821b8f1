/*
 * Plain data holders for a tag-planning pass: a TagPlan gathers the clumps, the PlannedTag
 * entries, the shared geometry and clash index, and counters and status strings for bed groups,
 * adrift tags and a roll call, while TagRefreshFailed carries a message-only error.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using LandscapeSuite.Annotation.Tidy;
using LandscapeSuite.Core;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.Annotation
{
    /// <summary>
    /// Carries only a message string, with no inner exception.
    /// </summary>
    public sealed class TagRefreshFailed : System.Exception
    {
        public TagRefreshFailed(string message) : base(message) { }
    }

    public class PlannedTag
    {
        public int Index;
        public string Pid;                         // first member's reference id
        public string Display;
        public Clump Clump;                        // single member when null
        /// <summary>
        /// A null Clump counts as one tag member; otherwise it is the clump's member count, so a
        /// clump of three members gives 3.
        /// </summary>
        public int Count => Clump == null ? 1 : Clump.Members.Count;
        public BlockInfo Seat;
        public LeaderLadder.Candidate Win;
        public LeaderLadder.Candidate LeastBad;
        public LeaderLadder.Geometry Geo;
        public string LeastBadHits;
        public string Blockers;
        public bool Negotiated;
        public bool Frozen;
        /// <summary>
        /// Vk starts empty and FirstRejects starts as an empty list, so neither is null before
        /// anything is assigned.
        /// </summary>
        public string Vk = "";
        public List<string> FirstRejects = new List<string>();
        /// <summary>
        /// Starts at int.MaxValue, so any count assigned later is less than or equal to this
        /// default.
        /// </summary>
        public int Freedom = int.MaxValue;
        public TidyTag EngineTag;
    }

    public class TagPlan
    {
        public LandscapeSuite.Drawing.CalloutPlacer.ComputedTagSession Sess;
        /// <summary>
        /// Readonly fixes only the list references; their contents can still be added to and
        /// cleared.
        /// </summary>
        public readonly List<Clump> Clumps = new List<Clump>();
        public readonly List<PlannedTag> Tags = new List<PlannedTag>();
        public LeaderLadder.Geometry Geo;
        public ClashIndex Index;
        public double BoxW, BoxH;
        /// <summary>
        /// StopWhy holds the text that goes with Stopped.
        /// </summary>
        public bool Stopped;
        public string StopWhy;

        public string Layout = "today";
        public int Processed, Negotiated;
        public Dictionary<string, string> NameOf;

        public readonly System.Collections.Generic.List<LandscapeSuite.Core.BedTagLaw.Group> BedBoxes
            = new System.Collections.Generic.List<LandscapeSuite.Core.BedTagLaw.Group>();
        public int BedLeaders;

        /// <summary>
        /// A HashSet keeps each ObjectId once, even if the same tag is added twice.
        /// </summary>
        public readonly System.Collections.Generic.HashSet<Autodesk.AutoCAD.DatabaseServices.ObjectId> AdriftTags
            = new System.Collections.Generic.HashSet<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
        public int AdriftHeldBack;
        public int AdriftUnjudged;
        public string AdriftFailed;

        public int RollCallLost;
        public bool RollCallBroken;
        public string RollCallWhy;
        public TidyResult Engine;
        public string LimitsLine;
    }
}
