#nullable enable

namespace LandscapeSuite.Core.Follow;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;

/// <summary>The edge band's unit from the generator's, the count words, the cut list.</summary>
public static class FollowCount
{
    /// <summary>
    /// Every figure uses the invariant culture, so the separators are the same on any machine.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The edge band's unit from the generator's settings.</summary>
    public static FollowUnit? UnitOf(LaySpec? s) => s == null ? null : new FollowUnit(s.L, s.W,
        s.Bond == LayBond.Run2 ? FollowBond.Run2 : s.Bond == LayBond.Run3 ? FollowBond.Run3 : s.Bond == LayBond.Run4 ? FollowBond.Run4 :
            s.Bond == LayBond.Herring || s.Bond == LayBond.DHerring ? FollowBond.Herring : s.Bond == LayBond.Basket ? FollowBond.Basket : FollowBond.Stack,
        s.Joint == LayJoint.TwoLines ? Math.Max(0, s.Gap) : 0);

    /// <summary>Pieces taken whole.</summary>
    public static int Whole(FollowLay r) => r.Count(FollowKind.Full);

    /// <summary>The rest — cut, tapered, fitted, or under a third.</summary>
    public static int NotWhole(FollowLay r) => r.Pieces.Count - Whole(r);

    /// <summary>The panel's counting line: pieces, whole and cut, with tapered, fitted and under-a-third pieces where there are any.</summary>
    public static string Words(FollowLay r)
    {
        // The cut count is always shown, even when 0. Tapered, fitted and under-a-third pieces
        // appear only when they occur.
        var bits = new List<string> { r.Pieces.Count.ToString("N0", Inv) + " pieces", Whole(r).ToString("N0", Inv) + " whole" };
        var cut = r.Count(FollowKind.Cut); var taper = r.Count(FollowKind.Taper); var fit = r.Count(FollowKind.Fit); var sliver = r.Count(FollowKind.Sliver);
        bits.Add(cut.ToString("N0", Inv) + " cut");
        if (taper > 0) bits.Add(taper.ToString("N0", Inv) + " tapered");
        if (fit > 0) bits.Add(fit.ToString("N0", Inv) + " cut to fit");
        if (sliver > 0) bits.Add(sliver.ToString("N0", Inv) + " under a third");
        return string.Join(" · ", bits);
    }

    /// <summary>The run's length, worded as one run, or as edges followed where the result has several families and is not narrow.</summary>
    public static string RunPhrase(FollowLay r, string unit) => (r.Narrow || r.Families.Count < 2 ? "run " : "edges followed ") + RunWords(r, unit);

    /// <summary>The run in the unit asked for; millimetres otherwise.</summary>
    public static string RunWords(FollowLay r, string unit) => unit switch
    {
        "m" => (r.Run / 1000).ToString("0.00", Inv) + " m",
        "cm" => (r.Run / 10).ToString("0.#", Inv) + " cm",
        "in" => (r.Run / 25.4).ToString("0.#", Inv) + " in",
        "ft" => (r.Run / 304.8).ToString("0.00", Inv) + " ft",
        _ => r.Run.ToString("N0", Inv) + " mm",
    };

    /// <summary>The cut list: the graph's own (<see cref="LandscapeSuite.Core.Lay.LayGraph.CutList"/>) where the result has one, otherwise shaped here from the pieces alone, most frequent first.</summary>
    public static List<KeyValuePair<string, int>> CutList(FollowLay r, FollowUnit u)
    {
        // The graph's own list is returned as is, not copied and not re-sorted.
        if (r != null && r.Graph != null) return r.Graph.CutList;
        var order = new List<string>(); var count = new Dictionary<string, int>();
        // Order records first appearance. OrderByDescending is stable, so entries with equal
        // counts keep the order in which they first met.
        void Put(string k) { if (count.TryGetValue(k, out var v)) count[k] = v + 1; else { count[k] = 1; order.Add(k); } }
        foreach (var pc in r.Pieces)
        {
            // A centre stone is listed by diameter, twice its furthest vertex from the centroid,
            // and cut from a square slab of that side.
            if (pc.Centre) { var d = BorderCutList.R5(2 * Radius(pc.Poly)); Put("Centre Stone · Ø " + d.Said() + ", from one " + d.Plain() + " × " + d.Plain() + " slab"); continue; }
            switch (pc.Kind)
            {
                case FollowKind.Full: Put("Full · " + u.L.Plain() + " × " + u.W.Plain()); break;
                // A NaN end counts as 0. The longer end is written first, whichever side it lies
                // on.
                case FollowKind.Taper: { var a = double.IsNaN(pc.Llo) ? 0 : pc.Llo; var b = double.IsNaN(pc.Lhi) ? 0 : pc.Lhi; Put("Tapered (curve) · " + BorderCutList.R5(Math.Max(a, b)).Plain() + " / " + BorderCutList.R5(Math.Min(a, b)).Said()); break; }
                case FollowKind.Fit: Put("Cut to Fit · " + BorderCutList.R5(Len(pc)).Said()); break;
                case FollowKind.Sliver: Put("Under a Third · " + BorderCutList.R5(Len(pc)).Said()); break;
                // Extra parts mark a piece cut together with its neighbour. Their length is added
                // in by Len.
                default: Put("Cut · " + BorderCutList.R5(Len(pc)).Said() + (pc.Extra != null && pc.Extra.Count > 0 ? " · with its neighbour, one unit" : "")); break;
            }
        }
        return order.Select(k => new KeyValuePair<string, int>(k, count[k])).OrderByDescending(kv => kv.Value).ToList();
    }

    /// <summary>The whole length a piece takes off, its extra parts included.</summary>
    private static double Len(FollowPiece pc)
    {
        var all = new List<LayPt>(pc.Poly);
        if (pc.Extra != null) foreach (var e in pc.Extra) all.AddRange(e);
        return BorderCutList.PieceLength(all);
    }

    /// <summary>A piece's reach from its own centroid.</summary>
    private static double Radius(IList<LayPt> poly)
    {
        var c = LayMath.Centroid(poly);
        var r = 0.0;
        // The reach is the furthest vertex from the centroid, not the average distance.
        foreach (var p in poly) r = Math.Max(r, (p - c).Length);
        return r;
    }

    private static string N(double v) => v.ToString("0.###", Inv);
}
