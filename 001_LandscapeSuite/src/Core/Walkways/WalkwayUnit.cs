namespace LandscapeSuite.Core.Walkways;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Borders; using LandscapeSuite.Core.Lay;

/// <summary>
/// The unit a walkway is made of - its length and width, the joint between units, and its bond.
/// </summary>
public sealed class WalkwayUnit
{
    public double L;
    public double W;
    public double Gap;   // the joint between two units
    public double JointMax = 5;
    public LayBond Bond = LayBond.Run2;

    public bool Courses => Bond == LayBond.Basket || Bond == LayBond.Run2
        || Bond == LayBond.Run3 || Bond == LayBond.Run4;
    public double Pitch => L + Gap;
    public double Depth => W + Gap;

    /// <summary>Two edges, which is a length and a width and says nothing about which way.</summary>
    public static WalkwayUnit Of(double a, double b, double gap, double jointMax, LayBond bond)
    {
        // The longer edge is always L. A unit of 100 × 200 becomes L = 200, W = 100.
        double len = Math.Max(a, b), wid = Math.Min(a, b);
        // Returns null when either edge is zero or negative. A negative joint is clamped to 0.
        if (len <= 0 || wid <= 0) return null;
        return new WalkwayUnit { L = len, W = wid, Gap = Math.Max(0, gap),
            JointMax = jointMax > 0 ? jointMax : BorderRules.DefaultJointMax(len), Bond = bond };
    }

    /// <summary>How far along ITS OWN course a unit sits, for a given course at a given bond.</summary>
    public double ShiftOf(int course) => Bond switch
    {
        LayBond.Run2 => (course % 2) * Pitch / 2,
        LayBond.Run3 => (course % 3) * Pitch / 3,
        LayBond.Run4 => (course % 4) * Pitch / 4,
        _ => 0,
    };

    public string Word => Math.Round(L).ToString(CultureInfo.InvariantCulture) + " × "
        + Math.Round(W).ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// One portion of a walkway as it was laid, straight or curved, with what was laid in it.
/// </summary>
public sealed class WalkwaySurfaceSeg
{
    public int Index;
    public bool Arc;
    public double RadiusMm = double.PositiveInfinity;
    public double OpenMm;
    public LayPt Origin;
    public double AngleDeg;
    public string Way = "lay";
    public BorderTally Tally = new BorderTally();
    public double AreaM2;
    public List<LayPt[]> Joints = new List<LayPt[]>();
    public string Word = "";
}

/// <summary>
/// A walkway's whole laying of units, with the tally of what got made summed over every segment.
/// </summary>
public sealed class WalkwaySurfaceResult
{
    public WalkwayUnit Unit;
    public int Whole => Segs.Sum(s => s.Tally.Full);
    public int Cut => Segs.Sum(s => s.Tally.Cut);
    public int Tapers => Segs.Sum(s => s.Tally.Tapers);
    public int Slivers => Segs.Sum(s => s.Tally.Slivers);
    /// <summary>
    /// All four counts are added, so slivers are included in Units.
    /// </summary>
    public int Units => Whole + Cut + Tapers + Slivers;
    // How each curved segment was laid.
    public int CurvesWhole => Segs.Count(s => s.Way == "whole");
    public int CurvesTapered => Segs.Count(s => s.Way == "tapered");
    public int CurvesCut => Segs.Count(s => s.Way == "cut");
    public List<WalkwaySurfaceSeg> Segs = new List<WalkwaySurfaceSeg>();

    static readonly System.Globalization.CultureInfo Inv
        = System.Globalization.CultureInfo.InvariantCulture;
    // What was made, with each curve's own words after it.
    public string Words()
    {
        var bits = new System.Collections.Generic.List<string> { Whole + " whole" };
        // Slivers are reported together with cuts.
        if (Cut + Slivers > 0) bits.Add((Cut + Slivers) + " cut");
        if (Tapers > 0) bits.Add(Tapers + " tapered");
        string s = string.Join(" · ", bits);
        var curves = Segs.Where(x => x.Arc).ToList();
        if (curves.Count > 0) s += " (" + string.Join("; ", curves.Select(c => c.Word)) + ")";
        return s;
    }
}
