namespace LandscapeSuite.Core.Follow;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;

/// <summary>Your decisions on one edge band, per edge and per corner.</summary>
public sealed class FollowChoice
{
    /// <summary>Edge keys toggled from their default. Copied when handed on, never shared.</summary>
    public HashSet<string> Toggled = new HashSet<string>();

    /// <summary>Corner choices, each written as its key, "~" and the chosen option.</summary>
    public HashSet<string> Swapped = new HashSet<string>();

    /// <summary>Follow every perimeter edge.</summary>
    public bool AllEdges;

    /// <summary>What the tools do at a curved edge.</summary>
    public CurveRule Curves;

    /// <summary>The way a corner turns.</summary>
    public FollowTurning Turning;

    /// <summary>Begin the model new rather than growing the last band.</summary>
    public bool Split;

    /// <summary>One leaf turned to the tool's side.</summary>
    public bool Soldier;

    /// <summary>How a band round a curve is laid.</summary>
    public BandCurve CurveWay = BandCurve.B;

    /// <summary>The pattern in its own words, or "" for the tool with its bond.</summary>
    public string Pattern = "";

    /// <summary>Where the second family's grid stands. Null when unset.</summary>
    public LayPt? Centre;

    /// <summary>The second family's span. 0 = unset.</summary>
    public double Span;

    /// <summary>The second family's angle. NaN = unset.</summary>
    public double Angle = double.NaN;

    /// <summary>One named position to restrict the pass to. Null where there is nothing to say.</summary>
    public string Only;

    /// <summary>
    /// Every set is rebuilt so an edit to the copy never reaches this choice. Centre is a nullable
    /// value and the strings are immutable, so plain assignment is enough for them.
    /// </summary>
    public FollowChoice Copy() => new FollowChoice
    {
        Toggled = new HashSet<string>(Toggled),
        Swapped = new HashSet<string>(Swapped),
        AllEdges = AllEdges,
        Curves = Curves,
        Turning = Turning,
        Split = Split,
        Soldier = Soldier,
        CurveWay = CurveWay,
        Pattern = Pattern,
        Centre = Centre,
        Span = Span,
        Angle = Angle,
        Only = Only,
    };

    /// <summary>
    /// Turns a corner to its next option, clearing the previous choice held for it. Returns the name of the option now chosen.
    /// </summary>
    public string Cycle(FollowCorner c)
    {
        // A null corner, a corner with no key, or one with a single option has nothing to cycle.
        // It returns null and leaves Swapped untouched.
        if (c == null || c.Options <= 1 || string.IsNullOrEmpty(c.Key)) return null;
        var pre = c.Key + "~";
        // A corner holds at most one choice. Every entry starting with this key and "~" is dropped
        // before the new one goes in.
        Swapped.RemoveWhere(x => x.StartsWith(pre, StringComparison.Ordinal));
        // A negative option counts as option 0, so the first cycle lands on 1. For example, with 3
        // options, 0 goes to 1, 1 goes to 2, and 2 wraps back to 0.
        var next = ((c.Option < 0 ? 0 : c.Option) + 1) % c.Options;
        Swapped.Add(pre + next.ToString(CultureInfo.InvariantCulture));
        // Where the corner has no name for the option, the returned name is 1-based. Index 2 reads
        // "option 3".
        return c.Names != null && next < c.Names.Length ? c.Names[next] : "option " + (next + 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The input these choices say. With the soldier leaf a rectangular unit has its length and width swapped.</summary>
    public FollowInput Input(IList<IList<LayPt>> loops, FollowUnit unit, List<List<int[]>> arcs = null) => new FollowInput
    {
        Loops = loops.ToList(), Arcs = arcs,
        Unit = Soldier && unit != null && unit.Rect ? new FollowUnit { L = unit.W, W = unit.L, Gap = unit.Gap, Bond = unit.Bond, JointMax = unit.JointMax } : unit,
        Toggled = new HashSet<string>(Toggled), Swapped = new HashSet<string>(Swapped), AllEdges = AllEdges,
        Curves = Curves, Turning = Turning, CurveWay = CurveWay, Pattern = Pattern ?? "", Centre = Centre, Span = Span, Angle = Angle, Only = Only,
    };

    /// <summary>What the choice says, as round-trip text.</summary>
    public string Text() => "all=" + (AllEdges ? "1" : "0") + (Split ? ";split=1" : "") + (Soldier ? ";soldier=1" : "") + ";curves=" + Curves + ";turning=" + Turning + ";edges=" + string.Join(",", Toggled.OrderBy(x => x, StringComparer.Ordinal)) + ";corners=" + string.Join(",", Swapped.OrderBy(x => x, StringComparer.Ordinal)) + (CurveWay != BandCurve.B ? ";way=" + CurveWay : "") + PatternText();

    /// <summary>The pattern's part of the text — empty where there is no pattern.</summary>
    private string PatternText()
    {
        // The centre, span, angle and only entries are written only alongside a pattern. Without
        // one they are lost from the text even when set.
        if (string.IsNullOrEmpty(Pattern)) return "";
        var iv = CultureInfo.InvariantCulture;
        // The "R" format and the invariant culture keep doubles exact and dot-decimal, so Parse
        // reads back the same value.
        return ";pat=" + Pattern + (Centre.HasValue ? ";c=" + Centre.Value.X.ToString("R", iv) + "|" + Centre.Value.Y.ToString("R", iv) : "")
            + (Span > 0 ? ";span=" + Span.ToString("R", iv) : "") + (!double.IsNaN(Angle) ? ";ang=" + Angle.ToString("R", iv) : "")
            + (!string.IsNullOrEmpty(Only) ? ";only=" + Only : "");
    }

    /// <summary>Parses <see cref="Text"/> back.</summary>
    public static FollowChoice Parse(string s)
    {
        var c = new FollowChoice();
        // Null or empty text gives the defaults: curve way B, an empty pattern, an unset angle of
        // NaN, and no centre.
        if (string.IsNullOrEmpty(s)) return c;
        foreach (var part in s.Split(';'))
        {
            // A part with no "=" or nothing before it is skipped. Unknown keys fall through the
            // switch, so text with extra keys still parses.
            var i = part.IndexOf('=');
            // Only the first "=" splits a part, so a value may itself hold "=". A value holding
            // ";" or "," would be split apart, though, and would not round-trip.
            if (i <= 0) continue;
            var k = part.Substring(0, i);
            var v = part.Substring(i + 1);
            switch (k)
            {
                case "all":
                    // Any value other than "1" reads as false.
                    c.AllEdges = v == "1";
                    break;
                case "split":
                    c.Split = v == "1";
                    break;
                case "soldier":
                    c.Soldier = v == "1";
                    break;
                case "curves":
                    // Enum names that fail to parse leave the default in place. Enum.TryParse also
                    // accepts numeric text, even numbers no member defines.
                    if (Enum.TryParse<CurveRule>(v, out var r)) c.Curves = r;
                    break;
                case "turning":
                    if (Enum.TryParse<FollowTurning>(v, out var w)) c.Turning = w;
                    break;
                case "edges":
                    foreach (var e in v.Split(',')) if (e.Length > 0) c.Toggled.Add(e);
                    break;
                case "corners":
                    foreach (var e in v.Split(',')) if (e.Length > 0) c.Swapped.Add(e);
                    break;
                case "way":
                    if (Enum.TryParse<BandCurve>(v, out var bc)) c.CurveWay = bc;
                    break;
                case "pat":
                    c.Pattern = v;
                    break;
                case "c":
                    var cp = v.Split('|');
                    // Both halves must parse, or the centre stays null.
                    if (cp.Length == 2 && double.TryParse(cp[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var cx) && double.TryParse(cp[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var cy))
                        c.Centre = new LayPt(cx, cy);
                    break;
                case "span":
                    if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var sp)) c.Span = sp;
                    break;
                case "ang":
                    if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var an)) c.Angle = an;
                    break;
                case "only":
                    c.Only = v;
                    break;
            }
        }
        return c;
    }
}
