/*
 * Finds the cheapest assignment of options to a band graph's decisions, keeping any option the
 * spec pins. It counts the free combinations. If they fit under ExhaustiveMax, it scores every one
 * in parallel blocks, using BandParts tables when they can be built and a full BandEval otherwise.
 * Past that limit it runs coordinate descent from several starts. The winning choice is then
 * rescored once with Eval's second argument true, and Found records the method and how many
 * combinations were scored.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using LandscapeSuite.Core.Borders;

namespace LandscapeSuite.Core.Follow
{
    // The foldback reach can line its pieces up in more than one way, most of
    // them scoring a fraction differently.  This tries the whole space of
    // choices, or descends from a few starts when there are too many, and
    // keeps the least cost.
    public static class BandSearch
    {
        public sealed class Found
        {
            public BandScore Best;
            public string How;
            public long Combinations;
            public long Tried;
            public int Parts;
        }

        public static Found Solve(BandGraph g, BandSpec s)
        {
            var ev = new BandEval(g, s);
            int nd = g.Decisions.Count;
            var radix = new int[nd];
            var fixedOpt = new int[nd];
            for (int i = 0; i < nd; i++)
            {
                radix[i] = g.Decisions[i].Options.Count;
                // A pin counts only when Fixed holds the decision's key with an index from 0 to
                // Options.Count-1; otherwise the decision stays free (-1).
                fixedOpt[i] = s.Fixed != null && s.Fixed.TryGetValue(g.Decisions[i].Key, out int v) && v >= 0 && v < radix[i] ? v : -1;
            }

            long total = 1;
            for (int i = 0; i < nd; i++)
            {
                if (fixedOpt[i] < 0) total *= radix[i];
                // Multiplying stops once total passes 2^60, so later products cannot overflow a
                // long.
                if (total > 1L << 60) break;
            }

            var found = new Found { Combinations = total };
            var cur = new int[nd];
            var best = new BandScore();
            double bestValue = double.MaxValue;
            int[] bestChoice = null;

            // Build returns null when one part needs more combinations than its cap, and the
            // blocks below then fall back to full evaluation.
            var parts = total <= s.ExhaustiveMax ? BandParts.Build(g, s, fixedOpt) : null;
            found.Parts = parts != null ? parts.Count : 0;

            if (total <= s.ExhaustiveMax)
            {
                // Blocks of combinations are handed to cores, each keeping only
                // its own best.

                int[] free = Enumerable.Range(0, nd).Where(i => fixedOpt[i] < 0).ToArray();
                const long Block = 32768;
                // Ceiling division: a total of 100000 gives 4 blocks, the last holding 1696
                // combinations.
                long blocks = (total + Block - 1) / Block;
                var bestCost = new double[blocks];
                var bestIdx = new long[blocks];
                Parallel.For(0, blocks, b =>
                {
                    // Each block gets its own evaluator, choice array and score, because these are
                    // mutated and blocks run concurrently.
                    var evv = new BandEval(g, s);
                    var ch = new int[nd];
                    var sc = new BandScore();
                    for (int i = 0; i < nd; i++) ch[i] = fixedOpt[i] >= 0 ? fixedOpt[i] : 0;
                    double bc = double.MaxValue;
                    long bi = -1;
                    for (long idx = b * Block, e = Math.Min(total, (b + 1) * Block); idx < e; idx++)
                    {
                        // idx is read as a mixed-radix number over the free decisions, the first
                        // least significant: with radices 3 and 4, idx 7 gives option 7%3=1, then
                        // 2%4=2.
                        long t = idx;
                        for (int k = 0; k < free.Length; k++)
                        {
                            int i = free[k];
                            ch[i] = (int)(t % radix[i]);
                            t /= radix[i];
                        }

                        double c = parts != null ? parts.Cost(ch) : evv.Eval(ch, false, sc, null);
                        // A new best must win by more than 1e-9, so near-ties keep the lower index
                        // within a block.
                        if (c < bc - 1e-9)
                        {
                            bc = c;
                            bi = idx;
                        }
                    }
                    bestCost[b] = bc;
                    bestIdx[b] = bi;
                });

                long arg = -1;
                for (long b = 0; b < blocks; b++)
                    if (bestIdx[b] >= 0 && bestCost[b] < bestValue - 1e-9)
                    {
                        bestValue = bestCost[b];
                        arg = bestIdx[b];
                    }

                bestChoice = new int[nd];
                for (int i = 0; i < nd; i++) bestChoice[i] = fixedOpt[i] >= 0 ? fixedOpt[i] : 0;
                // arg stays -1 when no block recorded an index; every free decision then keeps
                // option 0.
                if (arg >= 0)
                {
                    long t = arg;
                    foreach (int i in free)
                    {
                        bestChoice[i] = (int)(t % radix[i]);
                        t /= radix[i];
                    }
                }
                found.Tried = total;
                found.How = "every one of " + total.ToString("N0", CultureInfo.InvariantCulture) + " combinations tried (exhaustive)";
            }
            else
            {
                // The fixed seed makes the random starts repeat from run to run.
                var rng = new Random(16102026);
                long tried = 0;
                int starts = Math.Max(1, s.Restarts);
                for (int r = 0; r < starts; r++)
                {
                    for (int i = 0; i < nd; i++)
                        cur[i] = fixedOpt[i] >= 0 ? fixedOpt[i] : r == 0 ? 0 : r == 1 ? radix[i] - 1 : rng.Next(radix[i]);
                    double c = ev.Eval(cur, false, best, null);
                    tried++;
                    // descend — one decision at a time, keep any improvement,
                    // until nothing helps
                    bool moved = true;
                    int guard = 0;
                    // The guard stops descent after 100 sweeps even if moves keep appearing.
                    while (moved && guard++ < 100)
                    {
                        moved = false;
                        for (int i = 0; i < nd; i++)
                        {
                            if (fixedOpt[i] >= 0) continue;
                            int keep = cur[i], keepBest = keep;
                            // Each other option is tried with the rest held; c tracks the best
                            // cost seen, and cur[i] takes the winning option only after the loop.
                            for (int v = 0; v < radix[i]; v++)
                            {
                                if (v == keep) continue;
                                cur[i] = v;
                                double c2 = ev.Eval(cur, false, best, null);
                                tried++;
                                if (c2 < c - 1e-9)
                                {
                                    c = c2;
                                    keepBest = v;
                                }
                            }
                            cur[i] = keepBest;
                            if (keepBest != keep) moved = true;
                        }
                    }

                    if (c < bestValue - 1e-9)
                    {
                        bestValue = c;
                        bestChoice = (int[])cur.Clone();
                    }
                }

                found.Tried = tried;
                found.How = "coordinate descent with " + starts + " restarts (" + total.ToString("N0", CultureInfo.InvariantCulture) + " combinations are too many to try one by one; " + tried.ToString("N0", CultureInfo.InvariantCulture) + " tried)";
            }

            // bestChoice can still be null only after descent, when no start's cost fell below
            // MaxValue; the all-zero choice is then scored.
            if (bestChoice == null) bestChoice = new int[nd];
            found.Best = ev.Eval(bestChoice, true);
            return found;
        }

        // scores one given choice
        public static BandScore Score(BandGraph g, BandSpec s, int[] choice)
        {
            return new BandEval(g, s).Eval(choice, true);
        }

        // the number of pieces round one corner
        public static int CornerPieces(BandGraph g, BandSpec s, int leg)
        {
            var L = g.Legs[leg];
            // For an arc outside reference mode, the length is scaled to the radius at mid-band, R
            // plus half the width: Len 10, R 4, width 2 gives 10×5/4 = 12.5.
            double a = g.Reference || !L.Arc ? L.Len : L.Len * (L.R + g.WOf(leg) / 2) / L.R;
            // The 1e-9 slack stops an exact multiple of P+J from gaining a piece; with P+J = 5,
            // 12.5 gives 3 pieces and 10 gives 2.
            return Math.Max(1, (int)Math.Ceiling(a / (s.P + s.J) - 1e-9));
        }
    }
}
