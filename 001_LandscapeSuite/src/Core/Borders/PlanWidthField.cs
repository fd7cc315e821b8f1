using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Borders
{
    /// <summary>
    /// One planned area in a Border plan.
    /// </summary>
    public sealed class PlanArea
    {
        public string Id;
        public List<Lay.LayPt> Outer;
        /// <summary>
        /// Holes, HoleArcs and a PlanBox's Hole index all refer to the same ring order.
        /// </summary>
        public List<List<Lay.LayPt>> Holes = new List<List<Lay.LayPt>>();
        /// <summary>Arced plan edges of the outer ring.</summary>
        public List<int[]> Arcs = new List<int[]>();
        /// <summary>
        /// Arc stamps per hole, parallel to <see cref="Holes"/>.
        /// </summary>
        public List<List<int[]>> HoleArcs = new List<List<int[]>>();

        public PlanArea()
        {
        }

        /// <summary>
        /// Holes and arcs start empty and are filled in afterwards.
        /// </summary>
        public PlanArea(string id, List<Lay.LayPt> outer)
        {
            Id = id;
            Outer = outer;
        }
    }

    /// <summary>
    /// Where a band sits between its two areas: on the A side, on the B side, centred, off,
    /// or back to back; and the per-area keys.
    /// </summary>
    public static class BandAt
    {
        public const string A = "a", B = "b", Centred = "c", Off = "off", BackToBack = "bb";

        /// <summary>
        /// These keys prefix an area id so that a per-area choice cannot collide with the shared
        /// A/B/c/off/bb words.
        /// </summary>
        public static string In(string areaId) => "in:" + areaId;
        public static string Only(string areaId) => "only:" + areaId;
    }

    /// <summary>
    /// A selected Border: the areas it joins, its spec, and the choices made on its seams.
    /// </summary>
    public sealed class PlanBorder
    {
        public string Id;
        public List<string> Areas = new List<string>();
        public BorderSpec Spec;
        public bool PickEdges;
        /// <summary>Where a band's face sits between its two areas (<see cref="BandAt"/>).</summary>
        public BandSits Sits;
        public HashSet<string> On = new HashSet<string>();
        public HashSet<string> Off = new HashSet<string>();
        public Dictionary<string, string> Seams = new Dictionary<string, string>();
        public Dictionary<string, string> Nbr = new Dictionary<string, string>();
        public Dictionary<string, bool> Islands = new Dictionary<string, bool>();
        public HashSet<string> IsleOff = new HashSet<string>();
        public List<List<Lay.LayPt>> Drawn = new List<List<Lay.LayPt>>();
        public HashSet<string> Swap = new HashSet<string>();
    }

    /// <summary>
    /// One straight stretch of a Border's own boundary and the two sides it ties.
    /// </summary>
    public sealed class PlanSeam
    {
        public string Key, A, B;
        public Lay.LayPt P0, P1, N;
        public bool Full = true;
        public bool Encl;
        public int Loop = -1, Edge = -1;
        public int Isle = -1;
        public string Tag;
    }

    /// <summary>
    /// One island: a run of a hole ring along which two areas tie.
    /// </summary>
    public sealed class PlanIsle
    {
        public string Key, Area;
        public int Hole;
        public List<Lay.LayPt> Pts;
        public List<Lay.LayPt> HolePts;
        public List<List<string>> Keys;
        public List<string> Arc;
    }

    /// <summary>
    /// One connection to another Border: its kind, the current choice and the default.
    /// </summary>
    public sealed class PlanConn
    {
        public ConnKind Kind;
        public string Choice;
        public string Default;
        public PlanBorder Other;
    }

    /// <summary>One edge of an area's ring.</summary>
    public sealed class PlanRingEdge
    {
        public Lay.LayPt A, B, N;
        public double D;
    }

    /// <summary>One loop of the split plan: its points, per-vertex keys and arcs.</summary>
    public sealed class PlanLoop
    {
        public List<Lay.LayPt> Pts;
        public List<List<string>> Keys;
        public List<string> Arc;
    }

    /// <summary>One box of the split plan.</summary>
    public sealed class PlanBox
    {
        public string Area;
        /// <summary>
        /// PlanBox.Hole indexes the owning PlanArea's Holes.
        /// </summary>
        public int Hole;                   // -1 outer, else the hole ring's index
        public List<Lay.LayPt> Outer;
        public List<Lay.LayPt> Island;
    }

    public sealed class PlanParts
    {
        public double Ring, Seams, Islands, Drawn;
    }

    /// <summary>
    /// A corner where two Borders meet, with each one's edge there.
    /// </summary>
    public sealed class WidthStep
    {
        public string Key;
        public Lay.LayPt At;
        public PlanBorder X, Y;
        public PlanRingEdge Ex, Ey;
    }

    /// <summary>
    /// One Stop End piece and the band that owns it.
    /// </summary>
    public sealed class PlanStop
    {
        public BorderPiece Piece;
        public string Owner;
        public string Key;
        public double W, D;
    }

    /// <summary>
    /// One band: its pieces, its cuts, its bounding quad and its length.
    /// </summary>
    public sealed class PlanBand
    {
        public List<BorderPiece> Pieces;
        public List<KeyValuePair<string, List<Lay.LayPt>>> Cuts;
        public List<Lay.LayPt> Quad;
        public double Len;
    }
}
