namespace LandscapeSuite.Core.Placing
{

// What a single point pick found.

public sealed class PointThing
{
    public double X, Y, Z;
    public double MidX, MidY;
    public double SizeU;         // its span on the plan, in drawing units
    public bool   IsCircle;
    public bool   Plant;         // it's a PLANT block
    public string Name;          // what it was
    public bool   Suite;         // it's one of ours
}

// A point's base: its place, size and name, and the words that say what it is.
public sealed class PointBase
{
    public double X, Y, Z, SizeMm;
    public string Name;
    /// <summary>
    /// When set, the size is a spread rather than a diameter.
    /// </summary>
    public bool   Spread;
    public bool   Plain { get { return string.IsNullOrEmpty(Name); } }

    // "the point" when it has no name; else its name, with "(Ø …)" or "(spread …)" when it has a size
    public string Words(string unit)
    {
        if (Plain) return "the point";
        if (!(SizeMm > 0)) return Name;
        // The size shows as "spread …" or with a leading Ø, in the given unit.
        return Name + " (" + (Spread ? "spread " : "\u00D8") + FurnitureShapes.Show(SizeMm, unit) + ")";
    }
}
}
