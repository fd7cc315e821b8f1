using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.SetOut
{
    /// <summary>A line that already has a NAME to measure from — a project hard line.</summary>
    public sealed class HardLine
    {
        public string Key = "";
        public string Name = "";
        public bool Closed;
        public List<Lay.LayPt> Pts = new List<Lay.LayPt>();
    }

    /// <summary>An area — a Bed, a Border, a Lawn, a Pond.</summary>
    public sealed class SoftArea
    {
        public string Key = "";
        public string Name = "";
        public List<List<Lay.LayPt>> Loops = new List<List<Lay.LayPt>>();
    }

    /// <summary>Where an area's edge runs along a hard line, as distances along that line.</summary>
    public sealed class SharedRun
    {
        public int Loop;
        public double From, To;
        /// <summary>
        /// Length is negative if To is less than From; nothing here orders them.
        /// </summary>
        public double Length { get { return To - From; } }
        public string Hard = "";
    }

    /// <summary>Where one boundary meets another, and whether that is a corner.</summary>
    public sealed class Junction
    {
        public double X, Y;
        public bool Corner;
        public string Soft = "";
        public string Hard = "";
    }

    /// <summary>What an area's edges share with the things they are drawn on.</summary>
    public sealed class EdgeReading
    {
        public string Soft = "";
        public double Perimeter, Shared;
        /// <summary>
        /// AllShared allows 1e-6 for rounding, so a run summing just short of the perimeter still
        /// counts as fully shared.
        /// </summary>
        public bool AllShared { get { return Perimeter > 0 && Shared >= Perimeter - 1e-6; } }
        /// <summary>
        /// Free is clamped at zero, since overlapping shared runs can sum past the perimeter.
        /// </summary>
        public double Free { get { return Math.Max(0, Perimeter - Shared); } }
        public List<SharedRun> Runs = new List<SharedRun>();
        /// <summary>
        /// Ordinal comparison, so keys differing only in case count as different hard lines.
        /// </summary>
        public HashSet<string> Hards = new HashSet<string>(StringComparer.Ordinal);
    }
}
