namespace LandscapeSuite.Core.Laying;

using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;

/// <summary>One closed loop, measured: its key, order, kind, points, box and
/// area.</summary>
public sealed class InsideLoop
{
    public long Key;
    public int Index;                       // the source polygon's order
    public InsideKind Kind;
    public IList<LayPt> Pts;
    public double MinX, MinY, MaxX, MaxY;
    public double Area;                    // the polygon's (absolute) area, mm²

    public bool BoxHolds(double x, double y)
        => x >= MinX && x <= MaxX && y >= MinY && y <= MaxY;
    public bool BoxInside(InsideLoop o)
        => o != null && MinX >= o.MinX && MaxX <= o.MaxX && MinY >= o.MinY && MaxY <= o.MaxY;
}

/// <summary>One outer loop with the openings cut from it.</summary>
public sealed class InsideFind
{
    public InsideLoop Outer;
    public List<InsideLoop> Holes = new List<InsideLoop>();
}

/// <summary>The count of each kind of member a read met.</summary>
public sealed class InsideLoad
{
    public int Plants;
    public int Blocks;
    public int Tags;
    public int Hatches;
    public int Lines;
    public int Texts;
    public long BlockPieces;

    /// <summary>The weight the budget guards use: hatches and tags count four
    /// each, everything else one, plus the block pieces.</summary>
    public long Weight { get { unchecked { return Lines + Texts + 4L * Hatches + 4L * Tags + Plants + Blocks + BlockPieces; } } }
}
