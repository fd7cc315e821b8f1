namespace LandscapeSuite.Core.Laying
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using LandscapeSuite.Core.Lay;

    /// <summary>
    /// One picked laid area, as read off its record.
    /// </summary>
    public sealed class LaidAreaInfo
    {
        public string Handle;
        public string Key = "";
        public string Code, Name = "";
        // Laid at true size, or as a hatch.
        public bool TrueSize;
        // The direction the area laid at, where it started, its joint and
        // the gap that went with it.
        public string Dir = "0";
        public double DirValue;
        public string Start = "edge";
        public string FollowPattern = "";
        // The floor the area stands on; empty where it has none.
        public string Floor = "";
        public LayJoint Joint;
        public double Gap, L, W, AreaM2;
        public LayBond Bond;
        public int MixColours;
    }

    /// <summary>
    /// The picked laid areas as one subject. Any() is the card.
    /// </summary>
    public sealed class LaidAreaPick
    {
        public List<LaidAreaInfo> Areas = new List<LaidAreaInfo>();
        public bool Other;
        public bool Any => Areas.Count > 0 && !Other;
        // Same pattern, not merely two handles.
        public bool OnePaving => Areas.Count > 0 && Areas.TrueForAll(a => a.Key == Areas[0].Key);
        public double M2 => Areas.Sum(a => a.AreaM2);

        // Order-stable identity of what the panel shows: the handles, how each
        // laid, and where its lines ran.
        public string Sig => string.Join(",", Areas.ConvertAll(a =>
            a.Handle + ":" + (a.TrueSize ? "t" : "h") + a.Dir + a.DirValue.ToString("R", CultureInfo.InvariantCulture) + a.Start + a.Joint));

        // The distinct floors the picked areas stand on; an area with no
        // floor counts as one of its own.
        public int FloorCount
        {
            get
            {
                var named = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
                int n = 0;
                foreach (LaidAreaInfo a in Areas)
                {
                    // Each area with no floor adds one to the count, because it is treated as a
                    // floor of its own.
                    if (string.IsNullOrEmpty(a.Floor)) n++;
                    else named.Add(a.Floor);
                }
                // Any non-empty pick reports at least one floor.
                return System.Math.Max(Areas.Count > 0 ? 1 : 0, named.Count + n);
            }
        }
    }
}
