/*
 * Describes the result of picking against an outline. EdgeHitKind says what was hit, and EdgeHit
 * carries the loop and index along with T, Distance and At. Its key string uses a "v" prefix for
 * corners and LayEdgePick.EdgeKey for edges, so a corner and an edge on the same loop and index
 * get distinct keys.
 */
using LandscapeSuite.Core.Lay;
using System;
using System.Globalization;

namespace LandscapeSuite.Core.Laying
{
    public enum EdgeHitKind
    {
        None = 0,
        OutsideRing,
        Corner,
        Edge,
        Inside
    }

    public sealed class EdgeHit
    {
        public EdgeHitKind Kind;
        /// <summary>
        /// -1 marks no loop, and ToString then prints the kind alone.
        /// </summary>
        public int Loop = -1;
        public int Index = -1;
        public double T;
        public double Distance;
        public LayPt At;

        /// <summary>
        /// "v{loop}:{index}" for a corner, the edge key for an edge, empty otherwise.
        /// </summary>
        public string Key
        {
            get
            {
                if (Kind == EdgeHitKind.Corner)
                    return "v" + Loop.ToString(CultureInfo.InvariantCulture) + ":" + Index.ToString(CultureInfo.InvariantCulture);
                if (Kind == EdgeHitKind.Edge) return LayEdgePick.EdgeKey(Loop, Index);
                return "";
            }
        }

        public override string ToString() { return Kind + (Loop >= 0 ? " " + Key : ""); }
    }
}
