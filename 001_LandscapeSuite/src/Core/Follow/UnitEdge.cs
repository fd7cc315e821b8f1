namespace LandscapeSuite.Core.Follow;

using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;

/// <summary>
/// Follow — a landscape border laid one unit deep along the edges of a boundary.
/// The unit: its length, width, bond and joint gap; round fronts go through the
/// curve model (<see cref="CurveRule" />).
/// </summary>
public sealed class FollowUnit
{
    public FollowUnit() { }

    public FollowUnit(double l, double w, FollowBond bond = FollowBond.Stack, double gap = 0)
    {
        // Length is always the longer side, whatever order the arguments come in.
        L = Math.Max(l, w);
        W = Math.Min(l, w);
        Bond = bond;
        Gap = gap;
        JointMax = BorderRules.DefaultJointMax(L);
    }

    /// <summary>Pitch along the unit: length plus gap.</summary>
    public double P => L + Gap;

    public double D => W + Gap;

    /// <summary>Longest joint length for the unit; the sized constructor takes it
    /// from <see cref="BorderRules.DefaultJointMax" />.</summary>
    public double JointMax = 5;

    public double L, W, Gap;
    public FollowBond Bond;

    /// <summary>
    /// True when length and width differ, so a square unit is not Rect.
    /// </summary>
    public bool Rect => Math.Abs(L - W) > 1e-6;
}

/// <summary>One boundary edge of a loop.</summary>
public sealed class FollowEdge
{
    public int Loop, Side, I0, I1;
    public bool Whole, Curved, SharpStart;
    public double Length, Turn;
    public string Key;
    public bool Suggested;
    public bool Followed;
    public List<LayPt> Pts;

    public override string ToString() => Key + (Curved ? " curve" : " straight")
        + (Followed ? " followed" : "");
}

/// <summary>One corner choice: its options, their names, and the one picked (-1: none).</summary>
public sealed class FollowCorner
{
    public int Loop, Vertex;
    public string Key;
    public LayPt At;
    public bool ArrivingRuns;
    public bool Swapped;
    /// <summary>
    /// -1 means no option is picked.
    /// </summary>
    public int Option = -1;
    public int Options;
    public string[] Names;
}

/// <summary>
/// Every input to the Follow run, on one object. Built once; a run only reads it.
/// </summary>
public sealed class FollowInput
{
    public List<IList<LayPt>> Loops = [];
    public List<List<int[]>> Arcs;
    public FollowUnit Unit;
    public bool Courses = true;
    /// <summary>
    /// Edge and corner keys are held as strings, so toggling the same key twice does not add it
    /// twice.
    /// </summary>
    public HashSet<string> Toggled = [];
    public HashSet<string> Swapped = [];
    public List<IList<LayPt>> Hidden;
    public CurveRule Curves;
    public BandCurve CurveWay = BandCurve.B;
    public string Pattern = "";
    /// <summary>
    /// NaN stands for no angle given.
    /// </summary>
    public double Angle = double.NaN;
    public FollowTurning Turning;
    public bool AllEdges, NoSplit, NoGraph;
    public LayPt? Centre;
    public double Span;
    public string Only;
}

/// <summary>One row family of a pattern: its reference curve, length, courses and edges.</summary>
public sealed class FollowFamily
{
    public FollowCurve Ref;
    public double Length;
    public List<FollowCourse> Info = new();
    public List<string> Edges = new();
}
