namespace LandscapeSuite.Core.Follow;

using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;

/// <summary>Materials in a Follow layout: each piece carries a material index,
/// assigned by <see cref="LayMix" /> and balanced to the shares.</summary>
public static class FollowMix
{
    /// <summary>Centre of a piece's outline, its extra polygons included.</summary>
    private static LayPt Centre(FollowPiece p)
    {
        var sub = new List<LayPt>(p.Poly);
        if (p.Extra != null) foreach (List<LayPt> e in p.Extra) sub.AddRange(e);
        return LayMix.Centre(sub);
    }

    /// <summary>Per-material piece counts for the shares: proportional, floor with
    /// largest-remainder top-up — deterministic, summing to <paramref name="pieces" />.</summary>
    public static long[] Targets(long pieces, IList<int> pcts)
    {
        int n = pcts?.Count ?? 0;
        var t = new long[n];
        if (n == 0) return t;
        double tot = pcts.Sum(p => Math.Max(0, p));
        // With no positive share, every material gets an even share.
        double[] frac = tot > 0 ? pcts.Select(p => Math.Max(0, p) / tot).ToArray() : Enumerable.Repeat(1.0 / n, n).ToArray();
        long assigned = 0;
        var rem = new double[n];
        for (int i = 0; i < n; i++)
        {
            double ideal = pieces * frac[i];
            t[i] = (long)Math.Floor(ideal);
            rem[i] = ideal - t[i];
            assigned += t[i];
        }
        // The floors leave pieces − assigned units over, fewer than n. Largest remainders take one
        // each, with ties to the lower index. Example: 10 pieces at 50/30/20 with the last at
        // 33/33/34 gives 3,3,3 plus 1 to index 2.
        foreach (int i in Enumerable.Range(0, n).OrderByDescending(k => rem[k]).ThenBy(k => k).Take((int)(pieces - assigned)))
            t[i]++;
        return t;
    }

    /// <summary>Material index per piece: the layout's assignment, then pieces of
    /// materials over their count move, in a seeded order, to the material most
    /// short of its count, so the counts match <see cref="Targets" />.</summary>
    public static int[] Assign(FollowLay r, FollowUnit u, LayMixChoice mix)
    {
        int n = r == null ? 0 : r.Pieces.Count;
        var idx = new int[n];
        // With one share or none, every piece is material 0.
        if (n == 0 || mix == null || mix.Shares == null || mix.Shares.Count <= 1) return idx;
        int[] w = LayMix.Weights(mix.Shares);
        int k = w.Length;
        var centres = r.Pieces.Select(Centre).ToList();
        idx = LayMix.Assign(centres, w, mix.Spread, mix.Dir, mix.Band, mix.Seed, u.L, u.W);

        long[] target = Targets(n, w);
        long[] count = LayMix.CountBy(idx, k);
        // A hash of the rounded centre and the seed, mapped into [0,1), gives an order that
        // repeats for the same layout and seed.
        Func<LayPt, double> h = c => ((uint)((int)Math.Round(c.X) * 73856093
            ^ (int)Math.Round(c.Y) * 19349663 ^ mix.Seed) / 4294967296.0);
        foreach (int pi in Enumerable.Range(0, n).OrderBy(i => h(centres[i])).ThenBy(i => i))
        {
            int cur = idx[pi];
            // Only a material over its target gives up pieces. Each move goes to the material with
            // the largest shortfall, with ties to the lower index.
            if (count[cur] <= target[cur]) continue;
            int best = -1;
            for (int j = 0; j < k; j++)
                if (count[j] < target[j] && (best < 0 || target[j] - count[j] > target[best] - count[best]))
                    best = j;
            // Once no material is short, the counts match the targets and no further move is
            // needed.
            if (best < 0) break;
            idx[pi] = best; count[cur]--; count[best]++;
        }
        return idx;
    }

    /// <summary>Pieces per material, counted from <see cref="Assign" />.</summary>
    public static long[] Counts(FollowLay r, FollowUnit u, LayMixChoice mix)
        => LayMix.CountBy(Assign(r, u, mix), mix == null || mix.Shares == null ? 0 : mix.Shares.Count);
}
