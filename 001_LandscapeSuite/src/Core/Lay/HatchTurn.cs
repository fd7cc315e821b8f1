namespace LandscapeSuite.Core.Lay;

using System;

/// <summary>
/// HATCH TURN — the printed angle IS the design angle.
///
/// An AutoCAD hatch angle is the design angle MINUS the block's own turn,
/// because it is drawn inside that turned block. So when the block turns,
/// the hatch's angle must move the other way.
/// </summary>
public static class HatchTurn
{
    /// <summary>
    /// Tolerance for comparing turns.
    /// </summary>
    public const double Tol = 1e-8;

    /// <summary>
    /// What to ADD to a hatch's angle when its block turns from <paramref name="before"/>
    /// to <paramref name="after"/>: <paramref name="before"/> − <paramref name="after"/>
    /// wrapped into (−π, π]. NaN when the difference is not a number.
    /// </summary>
    public static double Off(double before, double after)
    {
        // Before minus after: a block that turns +30° needs −30° added to its hatch.
        var d = before - after;
        const double Full = 2 * Math.PI;
        if (double.IsNaN(d) || double.IsInfinity(d)) return double.NaN;
        // C# % keeps the sign of the dividend, so the result lies in (−2π, 2π) and still needs the
        // step below.
        d %= Full;                                                  // (-2π, 2π)
        // The wrap is open below and closed above, so −π maps to +π.
        if (d <= -Math.PI) d += Full;                               // (-π, π]
        else if (d > Math.PI) d -= Full;
        return d;
    }
}
