namespace LandscapeSuite.Core.Laying;

using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

/// <summary>A picture of a hatch with its courses, never a takeoff.
///
/// <para>The pattern's lines come from an injected <see cref="PatternLines"/>
/// opener. They are built over the loops' bounding box, shifted into the
/// hatch's own origin, and clipped to the loops. The courses are only a
/// picture, never an area or a quantity.</para></summary>
public static class LayHatchGhost
{
    /// <summary>Aggregate cap on the lines one picture may make.</summary>
    public const int LineCap = 3000;

    /// <summary>Words shown when the aggregate cap stopped the picture.</summary>
    public const string TooDenseWords = "too dense to preview";

    /// <summary>Opens a look's pattern and returns its lines over a
    /// <paramref name="w"/> by <paramref name="h"/> box, offset by the hatch
    /// origin. Returning null (or throwing) marks the picture Unknown;
    /// <paramref name="capped"/> reports that the opener hit its own cap.</summary>
    public delegate List<double[]> PatternLines(
        string pattern, double scale, double angleDeg,
        double w, double h, int cap, double ox, double oy,
        out bool capped);

    public static LayHatchPicture Build(
        IList<PlanHatchLook> looks,
        IList<IList<LayPt>> loops,
        PatternLines lines,
        int cap = LineCap)
    {
        var pic = new LayHatchPicture();
        // Only the first loop is checked for three points; later null loops are skipped below.
        if (looks == null || looks.Count == 0 || loops == null || loops.Count == 0 || loops[0] == null || loops[0].Count < 3)
        {
            return pic;
        }
        // The label takes the first look's pattern even when a later look is solid or won't open.
        pic.Pattern = looks[0].Pattern ?? "";
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        foreach (var poly in loops)
        {
            if (poly == null) continue;
            foreach (var p in poly)
            {
                minX = Math.Min(minX, p.X);
                minY = Math.Min(minY, p.Y);
                maxX = Math.Max(maxX, p.X);
                maxY = Math.Max(maxY, p.Y);
            }
        }
        var w = maxX - minX;
        var h = maxY - minY;
        // A degenerate or empty outline (zero or NaN width or height, or no points at all leaving
        // infinite extremes) gives an empty picture.
        if (!(w > 0) || !(h > 0)) return pic;
        foreach (var s in looks)
        {
            if (s == null) continue;
            if (s.Solid)
            {
                // Solid looks add no lines and use none of the cap.
                pic.Solid = true;
                continue;
            }
            if (lines == null)
            {
                pic.Unknown = true;
                continue;
            }
            // The hatch's own origin: shift the bbox-based lines by that delta,
            // then back into drawing coordinates.
            var ox = (s.Origin?.X ?? 0) - minX;
            var oy = (s.Origin?.Y ?? 0) - minY;
            List<double[]> segs;
            bool capped;
            try
            {
                // The opener gets only the lines still left under the cap, at least 1, so a full
                // budget still lets it report capped. Angle goes in degrees: 0.5 rad becomes about
                // 28.65.
                segs = lines(s.Pattern, s.DrawnScale, s.Ang * 180.0 / Math.PI, w, h, Math.Max(1, cap - pic.Made), ox, oy, out capped);
            }
            catch
            {
                segs = null;
                capped = false;
            }
            if (segs == null)
            {
                // A look that won't open: nothing drawn for it.
                pic.Unknown = true;
                continue;
            }
            pic.Made += segs.Count;
            // Either the opener's own cap or the running total passing the cap stops the picture.
            if (capped || pic.Made > cap)
            {
                // Too dense to picture: nothing drawn so far stays.
                pic.TooDense = true;
                // Clearing drops every line clipped for earlier looks, so a capped picture never
                // shows a partial pattern; Made keeps the running count.
                pic.Lines.Clear();
                return pic;
            }
            foreach (var sg in segs)
            {
                // Adding minX and minY back moves the box-based points into drawing coordinates.
                var a = new LayPt(sg[0] + minX, sg[1] + minY);
                var b = new LayPt(sg[2] + minX, sg[3] + minY);
                if ((b - a).Length < 1e-12)
                {
                    // A dot is not clipped: keep it only where it lies inside
                    // the loops under the even-odd rule.
                    int row = 0;
                    foreach (var lp in loops)
                    {
                        if (lp != null && LayMath.Inside(lp, a)) row++;
                    }
                    if ((row & 1) == 1) pic.Lines.Add(new[] { a, a });
                    continue;
                }
                LayMath.ClipSegment(a, b, loops, pic.Lines);
            }
        }
        return pic;
    }

    /// <summary>The words: "As a Hatch · &lt;pattern&gt; · &lt;m2&gt;", the
    /// pattern part left out when there is none.</summary>
    public static string Words(string pattern, string m2) =>
        "As a Hatch · " + (string.IsNullOrEmpty(pattern) ? "" : pattern + " · ") + m2;
}
