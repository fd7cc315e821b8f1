using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Lay
{
    // Colour MIX: which spaces get which variant colour, and how it spreads.
    // The recipe keeps ids, shares, spread, direction, band and seed - never a computed colour list.
    // Assign() is deterministic, so the same recipe and geometry always give the same colours.
    public static class LayMix
    {
        // Spread methods, per the Mix UI: Random / No clumps / Fade / Bands.
        public const string DefaultSpread = "noclump";
        public const int DefaultSeed = 1234;
        public const int ColourCap = 200000;

        // Size mode: each size keeps its own colour instead of the mix shares – the motif's own
        // style. It does not use the shares.
        public const string BySize = "bysize";
        public const string BySizeName = "By Size";
        public const string BySizeLine = "one colour for each size";
        public static readonly string[] Spreads = { "random", "noclump", "fade", "bands" };
        public static readonly string[] SpreadNames = { "Random", "No Clumps", "Fade", "Bands" };
        public static readonly string[] SpreadLines =
            { "each tile picked by the shares", "keeps like colours apart", "one colour fades into the next", "stripes, as wide as the shares" };
        public static readonly string[] Dirs = { "lr", "bt", "diag" };
        public static readonly string[] DirNames = { "→ Across", "↑ Up", "↗ Diagonal" };
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string NormSpread(string s)
        {
            return (Array.IndexOf(Spreads, s ?? "") >= 0 || s == BySize) ? s : DefaultSpread;
        }
        public static string NormDir(string s)
        {
            return Array.IndexOf(Dirs, s ?? "") >= 0 ? s : "lr";
        }

        // A fresh set of equal shares for the layer's colours; remembered ones are kept.
        public static List<MixShare> Start(IList<string> ids, List<MixShare> stored)
        {
            return VariantColours.SharesFor(
                string.Join("+", (ids ?? (IList<string>)new List<string>()).ToArray()), stored);
        }

        // A share moves; the rest follow. A locked share (three or more colours) does not move,
        // and the moved share cannot take what the locked ones hold.
        public static void SetShare(List<MixShare> mix, int i, int value)
        {
            if (mix == null || i < 0 || i >= mix.Count)
            {
                return;
            }
            if (mix.Count >= 3 && mix[i].Locked)
            {
                return;
            }
            int lockedAmount = 0;
            for (int k = 0; k < mix.Count; k++)
            {
                if (k != i && mix.Count >= 3 && mix[k].Locked)
                {
                    lockedAmount += mix[k].Share;
                }
            }
            int cap = Math.Max(0, 100 - lockedAmount);
            mix[i].Share = Math.Max(0, Math.Min(cap, value));
            VariantColours.Rebalance(mix, i);
        }

        // The mix to use for `ids`: a remembered one for the same ids, else equal shares.
        // Null when the motif has a single colour – there is then nothing to mix.
        public static LayMixChoice StartFor(IList<string> ids, LayMixChoice recorded)
        {
            if (ids == null || ids.Count < 2)
            {
                return null;
            }
            LayMixChoice m = recorded != null ? recorded.Copy() : new LayMixChoice();
            m.Shares = Start(ids, m.Shares);
            return m;
        }

        // The next seed in the range 1000..9999, so the garden can be reshuffled.
        public static int NextSeed(int s)
        {
            // The multiply wraps, and the uint cast makes the remainder non-negative, so the
            // result is always 1000..9999 whatever the input, including negative or zero seeds.
            return unchecked((int)((uint)(s * 1103515245 + 12345) % 9000)) + 1000;
        }

        // True when the shares are the plain equal ones for these ids and none is locked.
        public static bool IsEven(List<MixShare> m)
        {
            if (m == null || m.Count == 0)
            {
                return true;
            }
            List<MixShare> fresh = Start(m.Select(x => x.Id).ToList(), null);
            for (int i = 0; i < m.Count; i++)
            {
                if (m[i].Share != fresh[i].Share || m[i].Locked)
                {
                    return false;
                }
            }
            return true;
        }

        public static int[] Weights(List<MixShare> mix)
        {
            return (mix ?? new List<MixShare>()).Select(m => Math.Max(0, m.Share)).ToArray();
        }

        // Deterministic 0..1 noise for a point and the seed – no shared Random state, so
        // assignment does not change because some other object was created first.
        private static double H01(double x, double y, int s)
        {
            unchecked
            {
                // Coordinates are rounded to whole units first, so centres that differ by less
                // than half a unit get the same noise value.
                int n = ((int)Math.Round(x) * 668265261) ^ ((int)Math.Round(y) * 374761393) ^ (s * (int)0x9E3779B1);
                n = (n ^ (int)((uint)n >> 15)) * (int)0x85EBCA6B;
                n = (n ^ (int)((uint)n >> 13)) * (int)0xC2B2AE35;
                n ^= (int)((uint)n >> 16);
                // Dividing by 2^32 gives a value in [0,1), never 1, which Pick relies on.
                return ((uint)n) / 4294967296.0;
            }
        }

        // weighted pick; u in [0,1). Weights are non-negative; if all are zero, the last index
        // is taken.
        private static int Pick(double u, IList<double> w)
        {
            double tot = 0;
            foreach (var v in w)
            {
                tot += v;
            }
            if (tot <= 0)
            {
                // With all weights zero the target stays at or above zero and no weight beats it,
                // so the loop falls through to the last index.
                tot = 1;
            }
            double target = u * tot;
            for (int i = 0; i < w.Count; i++)
            {
                if (target < w[i])
                {
                    return i;
                }
                target -= w[i];
            }
            // Also catches rounding where the running target never drops below a weight.
            return w.Count - 1;
        }

        // The assignment of a mix: synchronous, deterministic and O(centres).
        // Returns, per centre, the colour index in 0..n-1.
        public static int[] Assign(
            IList<LayPt> centres,
            IList<int> pcts,
            string spread,
            string dir,
            int band,
            int seed,
            double tileL,
            double tileW)
        {
            int count = centres == null ? 0 : centres.Count;
            int n = pcts == null ? 0 : pcts.Count;
            var idx = new int[count];
            if (count == 0 || n <= 1)
            {
                return idx;
            }
            spread = NormSpread(spread);
            dir = NormDir(dir);
            double cellD = Math.Max(1.0, Math.Max(tileL, tileW));
            double x0 = double.MaxValue, y0 = double.MaxValue, mx = double.MinValue, my = double.MinValue;
            foreach (var c in centres)
            {
                x0 = Math.Min(x0, c.X);
                y0 = Math.Min(y0, c.Y);
                mx = Math.Max(mx, c.X);
                my = Math.Max(my, c.Y);
            }
            // A floor above zero keeps a single centre or a straight row from dividing by zero;
            // progress is then 0 for every centre on that axis.
            double wx = Math.Max(mx - x0, 1e-9);
            double wy = Math.Max(my - y0, 1e-9);
            Func<LayPt, double> progress = c =>
                dir == "lr" ? (c.X - x0) / wx :
                dir == "bt" ? (c.Y - y0) / wy :
                ((c.X - x0) / wx + (c.Y - y0) / wy) / 2.0;
            var wInt = pcts.Select(p => (double)Math.Max(0, p)).ToArray();
            double tot = wInt.Sum();
            if (tot <= 0)
            {
                // All zeros from the caller - treat as an equal mix.
                wInt = Enumerable.Repeat(1.0, n).ToArray();
                tot = n;
            }

            if (spread == "random")
            {
                for (int i = 0; i < count; i++)
                {
                    idx[i] = Pick(H01(centres[i].X, centres[i].Y, seed), wInt);
                }
            }
            else if (spread == "fade")
            {
                // Colours follow each other along the direction; a few passes nudge the weights
                // so the counts land on the shares.
                int iters = 5;
                var push = Enumerable.Repeat(1.0, n).ToArray();
                var wBal = new double[n];
                for (int it = 0; it < iters; it++)
                {
                    var cnt = new double[n];
                    for (int i = 0; i < count; i++)
                    {
                        // Progress 0..1 is spread over 0..n-1, so colour j sits at position j;
                        // with 3 colours a centre halfway across has p = 1.
                        double p = progress(centres[i]) * (n - 1);
                        for (int j = 0; j < n; j++)
                        {
                            // Weight falls off with the distance from the colour's place along
                            // the run. A colour at share 0 never appears.
                            wBal[j] = wInt[j] * push[j] * Math.Max(0.02, 1.0 - Math.Abs(p - j));
                        }
                        // The same noise value is used on every pass, so only the changed weights
                        // move a tile between colours.
                        idx[i] = Pick(H01(centres[i].X, centres[i].Y, seed), wBal);
                        cnt[idx[i]]++;
                    }
                    for (int j = 0; j < n; j++)
                    {
                        double got = cnt[j] / count;
                        // Each pass scales a colour's weight by target over achieved share; at 50%
                        // wanted and 25% got, its push doubles. The 1e-4 floor keeps an absent
                        // colour from an infinite push.
                        push[j] *= wInt[j] > 0 ? (wInt[j] / tot / Math.Max(got, 1e-4)) : 0.0;
                    }
                }
            }
            else if (spread == "bands")
            {
                // Stripes one tile wide along the direction; each colour takes band x share
                // stripes in turn.
                double dw = dir == "lr" ? wx : dir == "bt" ? wy : ((wx + wy) / 2.0);
                // Two extra stripes cover the rounding at the far edge; the 1e6 cap bounds the
                // list for very long runs compared with a tile.
                int bands = (int)Math.Min(1e6, Math.Floor(dw / cellD) + 2);
                // Stripes per colour per round: band 3, two colours at 75/25 gives 4.5 and 1.5.
                var per = wInt.Select(p => Math.Max(1, band) * n * p / tot).ToArray();
                var seq = new List<int>(bands);
                long t = 0;
                while (seq.Count < bands)
                {
                    bool any = false;
                    for (int j = 0; j < n && seq.Count < bands; j++)
                    {
                        // The floor difference spreads fractional stripes over rounds, so 1.5
                        // stripes per round alternates 1 and 2 while the total stays exact.
                        int a = (int)(Math.Floor((t + 1) * per[j] + 1e-9) - Math.Floor(t * per[j] + 1e-9));
                        for (int a2 = 0; a2 < a && seq.Count < bands; a2++)
                        {
                            seq.Add(j);
                        }
                        if (a > 0)
                        {
                            any = true;
                        }
                    }
                    // Stops when rounds keep adding nothing, which can only happen once every per
                    // value is zero.
                    if (!any && t > 1000)
                    {
                        break;
                    }
                    t++;
                }
                if (seq.Count == 0)
                {
                    seq.Add(0);
                }
                for (int i = 0; i < count; i++)
                {
                    // Stripe number is the distance along the direction in tile sizes; the clamp
                    // keeps edge centres inside the list.
                    int b = (int)Math.Floor(progress(centres[i]) * dw / cellD + 1e-9);
                    idx[i] = seq[Math.Max(0, Math.Min(seq.Count - 1, b))];
                }
            }
            else
            {
                // noclump - greedy: share ~ target share, then jitter, rejecting a colour a close
                // neighbour already has (so like tiles do not touch).
                double reach = cellD * 1.2;
                // The grid cell is wider than the reach, so the 3x3 block around a centre holds
                // every neighbour within reach.
                double cell = cellD * 1.25;
                var grid = new Dictionary<long, List<int>>();
                Func<double, double, long> key = (x, y) =>
                    (((long)Math.Floor(x / cell)) << 32) ^ (uint)(int)Math.Floor(y / cell);
                var cnt = new double[n];
                int[] order = Enumerable.Range(0, count)
                    .OrderBy(i => H01(centres[i].X, centres[i].Y, seed + 3)).ThenBy(i => i).ToArray();
                var want = new double[n];
                var conflict = new bool[n];
                for (int o = 0; o < order.Length; o++)
                {
                    int i = order[o];
                    LayPt c = centres[i];
                    Array.Clear(conflict, 0, n);
                    for (int ix = -1; ix <= 1; ix++)
                    {
                        for (int iy = -1; iy <= 1; iy++)
                        {
                            List<int> near;
                            if (!grid.TryGetValue(key(c.X + ix * cell, c.Y + iy * cell), out near))
                            {
                                continue;
                            }
                            foreach (int j in near)
                            {
                                double dx = centres[j].X - c.X, dy = centres[j].Y - c.Y;
                                if (dx * dx + dy * dy < reach * reach)
                                {
                                    // Only centres already placed are in the grid, so idx[j] is
                                    // always a colour that has been decided.
                                    conflict[idx[j]] = true;
                                }
                            }
                        }
                    }
                    for (int j = 0; j < n; j++)
                    {
                        // The amount owed is the target count so far minus the count given. The
                        // jitter below 0.6 breaks ties without outweighing a whole tile.
                        want[j] = wInt[j] / tot * (o + 1) - cnt[j] + H01(c.X, c.Y, seed + j) * 0.6;
                    }
                    int best = -1;
                    for (int j = 0; j < n; j++)
                    {
                        if (wInt[j] > 0 && !conflict[j] && (best < 0 || want[j] > want[best]))
                        {
                            best = j;
                        }
                    }
                    // Below -1.5 the best clear colour is already well over its share, so the
                    // share wins over keeping colours apart.
                    if (best < 0 || want[best] < -1.5)
                    {
                        // No allowed colour due (or nothing clear): take the most owed anyway
                        // rather than leave a bare gap.
                        for (int j = 0; j < n; j++)
                        {
                            if (wInt[j] > 0)
                            {
                                if (best < 0 || want[j] > want[best])
                                {
                                    best = j;
                                }
                            }
                        }
                    }
                    if (best < 0)
                    {
                        // Only reached when every weight is zero, which the equal-mix fallback
                        // above rules out; kept as a guard.
                        best = 0;
                    }
                    idx[i] = best;
                    cnt[best]++;
                    long k = key(c.X, c.Y);
                    List<int> lst;
                    if (!grid.TryGetValue(k, out lst))
                    {
                        grid[k] = lst = new List<int>();
                    }
                    lst.Add(i);
                }
            }
            return idx;
        }

        // Index per centre for a mix choice. With spread "bysize" each item keeps the
        // colour of its PART's size (roles[i]) - the motif's own style, no mixing.
        public static int[] Assign(IList<LayPt> centres, IList<int> roles, LayMixChoice mix, double tileL, double tileW)
        {
            if (mix == null)
            {
                return new int[centres == null ? 0 : centres.Count];
            }
            // By Size returns one entry per role, not per centre, so the caller must pass roles
            // aligned with the centres.
            if (mix.Spread == BySize && roles != null && mix.Shares != null && mix.Shares.Count > 0)
            {
                var a = new int[roles.Count];
                for (int i = 0; i < roles.Count; i++)
                {
                    a[i] = SizeColourIndex(mix, roles[i]);
                }
                return a;
            }
            // By Size without roles or shares falls back to the default spread over the shares.
            return Assign(centres, Weights(mix.Shares), mix.Spread == BySize ? DefaultSpread : mix.Spread,
                mix.Dir, mix.Band, mix.Seed, tileL, tileW);
        }

        // The colour a size keeps in By Size: the one it was given, else ids cycle by role.
        public static int SizeColourIndex(LayMixChoice mix, int role)
        {
            int n = mix == null || mix.Shares == null ? 0 : mix.Shares.Count;
            if (n == 0)
            {
                return 0;
            }
            if (mix.SizeColours != null && role >= 0 && role < mix.SizeColours.Count)
            {
                int hit = mix.Shares.FindIndex(s => string.Equals(s.Id, mix.SizeColours[role],
                    StringComparison.OrdinalIgnoreCase));
                if (hit >= 0)
                {
                    return hit;
                }
            }
            // A role with no chosen colour, or one whose id is gone, cycles through the shares:
            // role 5 with 3 colours gets colour 2.
            return Math.Max(0, role) % n;
        }

        // A size keeps the colour the user chose rather than the id it is index-aligned with.
        public static void SetSizeColour(LayMixChoice mix, int role, int colour, int sizes)
        {
            if (mix == null || mix.Shares == null || colour < 0 || colour >= mix.Shares.Count || role < 0)
            {
                return;
            }
            var colours = new List<string>();
            // Every earlier size is fixed to the colour it shows now, so choosing one size does
            // not shift the cycled colours of the others.
            for (int i = 0; i < Math.Max(sizes, role + 1); i++)
            {
                colours.Add(mix.Shares[SizeColourIndex(mix, i)].Id);
            }
            colours[role] = mix.Shares[colour].Id;
            mix.SizeColours = colours;
        }

        // A motif's palette share of each colour id, weighted by the sizes' tile shares.
        // Used for the estimate before anything has been drawn.
        public static int[] SizeWeights(LaySpec spec, LayMixChoice mix)
        {
            int n = mix == null || mix.Shares == null ? 0 : mix.Shares.Count;
            var w = new double[n];
            var maps = LayCount.RoleShares(spec);
            for (int r = 0; r < maps.Length; r++)
            {
                if (n > 0)
                {
                    w[SizeColourIndex(mix, r)] += maps[r];
                }
            }
            // Scaled by 1000 so fractional role shares survive as integer weights, such as 0.25
            // becoming 250.
            return w.Select(x => (int)Math.Round(x * 1000)).ToArray();
        }

        // Centre of a loop (vertex average).
        public static LayPt Centre(IList<LayPt> q)
        {
            double x = 0, y = 0;
            foreach (LayPt p in q)
            {
                x += p.X;
                y += p.Y;
            }
            return q.Count > 0 ? new LayPt(x / q.Count, y / q.Count) : new LayPt(0, 0);
        }

        public static long[] CountBy(int[] idx, int n)
        {
            var c = new long[Math.Max(0, n)];
            if (idx != null)
            {
                foreach (int i in idx)
                {
                    if (i >= 0 && i < c.Length)
                    {
                        c[i]++;
                    }
                }
            }
            return c;
        }

        // What the draw WOULD do, tile by tile, tiles counted per id. Measured rather than
        // multiplied from shares. Null beyond 200,000 estimated tiles.
        public static long[] CountTiles(IList<IList<LayPt>> loops, LaySpec spec, LayPlace place, LayMixChoice mix)
        {
            if (spec == null || mix == null || mix.Shares == null || mix.Shares.Count == 0)
            {
                return null;
            }
            // The estimate guards against classifying very large areas.
            if (LayCount.EstimatePieces(spec, LayCount.AreaMm2(loops)) > ColourCap)
            {
                return null;
            }
            List<LayCount.Piece> pieces = LayCount.Classify(loops, spec, place);
            var idx = Assign(pieces.Select(p => Centre(p.Tile)).ToList(),
                spec.IsSet ? pieces.Select(p => p.Role).ToList() : null, mix, spec.L, spec.W);
            return CountBy(idx, mix.Shares.Count);
        }

        // Rescale a per-id count list so the parts sum to `total`, keeping their proportions;
        // the last part takes what the rounding leaves.
        public static long[] Scale(long total, long[] counts)
        {
            if (counts == null || counts.Length == 0)
            {
                return counts;
            }
            long sum = counts.Sum();
            if (sum == total || sum <= 0)
            {
                return counts;
            }
            var scaled = new long[counts.Length];
            long acc = 0;
            for (int i = 0; i < counts.Length - 1; i++)
            {
                scaled[i] = (long)Math.Round(total * (double)counts[i] / sum);
                acc += scaled[i];
            }
            // The last part takes the rounding remainder so the sum equals the total; floored at
            // zero when earlier parts round up past it.
            scaled[counts.Length - 1] = Math.Max(0, total - acc);
            return scaled;
        }

        // `pieces` split by the shares so the parts sum to it.
        public static long[] ByShares(long pieces, IList<int> pcts)
        {
            int n = pcts == null ? 0 : pcts.Count;
            var r = new long[n];
            if (n == 0)
            {
                return r;
            }
            double tot = pcts.Sum(p => Math.Max(0, p));
            if (tot <= 0)
            {
                tot = 1;
            }
            long acc = 0;
            for (int i = 0; i < n - 1; i++)
            {
                r[i] = (long)Math.Round(pieces * Math.Max(0, pcts[i]) / tot);
                acc += r[i];
            }
            r[n - 1] = Math.Max(0, pieces - acc);
            return r;
        }

        // ----- Recipe lines -----
        // Key/value lines rather than one comma string, so a newly added setting does not move
        // the others along.
        //
        // Writes `m` as MX lines (cut at 240 characters), then SP, SD, SB, SS and, for By Size, SC.
        public static List<string> Write(LayMixChoice m)
        {
            var lines = new List<string>();
            if (m == null)
            {
                return lines;
            }
            string mx = VariantColours.WriteMix(m.Shares);
            if (mx.Length == 0)
            {
                lines.Add("MX:");
            }
            while (mx.Length > 0)
            {
                // The cut falls at the last comma at or before 240, so no entry is split across
                // lines; a single entry longer than 240 is cut hard.
                int cut = mx.Length <= 240 ? mx.Length : mx.LastIndexOf(',', 240);
                if (cut <= 0)
                {
                    cut = Math.Min(240, mx.Length);
                }
                lines.Add("MX:" + mx.Substring(0, cut));
                // The comma at the cut is dropped here, and Read puts it back when it joins MX
                // lines.
                mx = cut < mx.Length ? mx.Substring(cut).TrimStart(',') : "";
            }
            lines.Add("SP:" + NormSpread(m.Spread));
            lines.Add("SD:" + NormDir(m.Dir));
            lines.Add("SB:" + Math.Max(1, m.Band).ToString(Inv));
            lines.Add("SS:" + m.Seed.ToString(Inv));
            if (m.Spread == BySize && m.SizeColours != null && m.SizeColours.Count > 0)
            {
                lines.Add("SC:" + string.Join(",", m.SizeColours.ToArray()));
            }
            return lines;
        }

        public static LayMixChoice Read(IEnumerable<string> parts)
        {
            string mx = null;
            string spread = null, dir = null, sizeColours = null;
            // Band is clamped to 1..20 when read; Write only ensures at least 1.
            int band = 3;
            int seed = DefaultSeed;
            bool any = false;
            foreach (string ln in parts ?? Enumerable.Empty<string>())
            {
                int at = ln == null ? -1 : ln.IndexOf(':');
                if (at <= 0)
                {
                    continue;
                }
                string k = ln.Substring(0, at);
                string v = ln.Substring(at + 1);
                switch (k)
                {
                    // Only MX and SP count as a recipe; lines with just the other keys return
                    // null. Empty MX lines add nothing to the join.
                    case "MX": mx = (mx == null) ? v : (v.Length == 0 ? mx : mx + "," + v); any = true; break;
                    case "SP": spread = v; any = true; break;
                    case "SD": dir = v; break;
                    case "SB": { int n; if (int.TryParse(v, NumberStyles.Integer, Inv, out n)) band = Math.Max(1, Math.Min(20, n)); break; }
                    case "SS": { int n; if (int.TryParse(v, NumberStyles.Integer, Inv, out n)) seed = n; break; }
                    case "SC": sizeColours = v; break;
                }
            }
            if (!any)
            {
                return null;
            }
            var m = new LayMixChoice();
            m.Shares = VariantColours.ReadMix(mx);
            m.Spread = NormSpread(spread);
            m.Dir = NormDir(dir);
            m.Band = band;
            m.Seed = seed;
            m.SizeColours = string.IsNullOrEmpty(sizeColours) ? new List<string>() :
                sizeColours.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            return m;
        }

        // Per-colour counts as "redId:18,blueId:10"; empty ids and zero counts are left out.
        public static string WriteCounts(IDictionary<string, long> byColour)
        {
            if (byColour == null)
            {
                return "";
            }
            return string.Join(",", byColour.Where(kv => !string.IsNullOrEmpty(kv.Key) && kv.Value > 0)
                .Select(kv => kv.Key + ":" + kv.Value.ToString(Inv)).ToArray());
        }

        public static Dictionary<string, long> ReadCounts(string text)
        {
            var d = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(text))
            {
                return d;
            }
            foreach (string part in text.Split(','))
            {
                // The last colon splits them, so an id that holds a colon itself is kept whole.
                int c = part.LastIndexOf(':');
                long n;
                if (c > 0 && long.TryParse(part.Substring(c + 1), NumberStyles.Integer, Inv, out n))
                {
                    string id = part.Substring(0, c).Trim();
                    long old;
                    d.TryGetValue(id, out old);
                    // Repeated ids, compared without case, are summed instead of replaced.
                    d[id] = old + n;
                }
            }
            return d;
        }

        // Adds `sign` x the counts in `text` into a running dictionary; ids that reach zero are removed.
        public static void AddInto(Dictionary<string, long> d, string text, int sign)
        {
            if (d == null || string.IsNullOrEmpty(text))
            {
                return;
            }
            foreach (var kv in ReadCounts(text))
            {
                long c;
                d.TryGetValue(kv.Key, out c);
                // A negative sign takes a previous contribution back out; totals can go below zero
                // and are kept.
                c += sign * kv.Value;
                if (c == 0)
                {
                    d.Remove(kv.Key);
                }
                else
                {
                    d[kv.Key] = c;
                }
            }
        }

        public static string AddCounts(string a, string b)
        {
            if (string.IsNullOrEmpty(a))
            {
                return b ?? "";
            }
            if (string.IsNullOrEmpty(b))
            {
                return a;
            }
            var d = ReadCounts(a);
            foreach (var kv in ReadCounts(b))
            {
                long c;
                d.TryGetValue(kv.Key, out c);
                d[kv.Key] = c + kv.Value;
            }
            // Written through WriteCounts, so ids whose sum is zero or less are dropped.
            return WriteCounts(d);
        }

        // "Red 18 · Blue 6" for a known in-order colour list; blank when the recipe has no counts.
        public static string CountsLine(List<ItemColour> colours, string counts, bool estimated)
        {
            var d = ReadCounts(counts);
            if (colours == null || colours.Count < 2 || d.Count == 0)
            {
                return "";
            }
            var bits = new List<string>();
            foreach (var c in colours)
            {
                long n;
                d.TryGetValue(c.Id ?? "", out n);
                bits.Add((c.Name ?? "?") + " " + (estimated ? "≈ " : "") + n.ToString("N0", Inv));
            }
            return string.Join(" · ", bits.ToArray());
        }

        // Structured form of CountsLine so the Lay panel can render named rows at the left
        // edge without the final separator being clipped.
        public static List<KeyValuePair<string, string>> CountsLines(List<ItemColour> colours, string counts, bool estimated)
        {
            var lines = new List<KeyValuePair<string, string>>();
            Dictionary<string, long> d = ReadCounts(counts);
            if (colours == null || colours.Count < 2 || d.Count == 0)
            {
                return lines;
            }
            long total = 0;
            foreach (ItemColour c in colours)
            {
                long n;
                d.TryGetValue(c.Id ?? "", out n);
                total += Math.Max(0L, n);
            }
            if (total <= 0)
            {
                return lines;
            }
            foreach (ItemColour c in colours)
            {
                long n;
                d.TryGetValue(c.Id ?? "", out n);
                // Negative counts count as zero, so the percentages stay within 0..100; rounded
                // each one, they need not add up to 100.
                double share = 100.0 * Math.Max(0L, n) / total;
                lines.Add(new KeyValuePair<string, string>((c.Name ?? "?") + " · " +
                    Math.Round(share).ToString("0", Inv) + " %",
                    (estimated ? "≈ " : "") + n.ToString("N0", Inv)));
            }
            return lines;
        }
    }
}
