namespace LandscapeSuite.Core.Lay;

using System;
using System.Globalization;

/// <summary>
/// THE ONE COPY OF THE TRUE-SIZE LOOK — how a laid area's surface is worded at
/// real tile size: which hatches the suite generated, the tile size a hatch
/// name decodes to, and what those tiles measure on paper.
/// Pure logic only.
/// </summary>
public static class TrueSizeLook
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Which hatches the suite generated: LSB_*, LS_DT_*, and every name
    /// LayPattern.ParseName decodes.
    /// </summary>
    public static bool IsGeneratedPattern(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        if (name.StartsWith("LSB_", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.StartsWith("LS_DT_", StringComparison.OrdinalIgnoreCase)) return true;
        // A name that makes the parser throw counts as not generated.
        try { return LayPattern.ParseName(name) != null; } catch { return false; }
    }

    /// <summary>
    /// The tile's long and short side in millimetres, decoded from the hatch
    /// name. No laid pattern → false. Decoded at the moment, never stored.
    /// </summary>
    public static bool TileOf(string name, out double lMm, out double wMm)
    {
        lMm = 0;
        wMm = 0;
        try
        {
            var spec = LayPattern.ParseName(name);
            // The negated tests also reject a NaN side.
            if (spec == null || !(spec.L > 0) || !(spec.W > 0)) return false;
            lMm = spec.L;
            wMm = spec.W;
            return true;
        }
        catch { return false; }
    }

    // Two decimals below 10, one from 10 up.
    private static string Num(double v)
        => v.ToString(v < 10 ? "0.##" : "0.#", Inv);

    /// <summary>
    /// The plain-English line under the drawing: what the real tiles measure
    /// on paper at the given scale. Without a tile size or scale, a general line.
    /// </summary>
    public static string OnPaper(double lMm, double wMm, double den)
    {
        var at = den > 0 ? " at 1:" + Num(den) : "";
        // A missing tile size with a good scale still names the scale in the general line.
        if (!(lMm > 0) || !(wMm > 0) || !(den > 0))
            return "Real tiles" + at + " print their joints as they are on site";
        return "Real " + Num(lMm) + " × " + Num(wMm) + " tiles" + at
            + " are " + Num(lMm / den) + " × " + Num(wMm / den) + " mm on paper";
    }
}
