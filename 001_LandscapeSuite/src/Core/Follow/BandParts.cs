using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.Follow
{
    // BandEval scores a whole arrangement in one piece, so the number of choices
    // multiplies with the legs.  Grouping the legs by which decisions can
    // interact, and tabling each group's few combinations, adds up to the same
    // cost with far fewer evaluations.
    public sealed class BandParts
    {
        /// <summary>
        /// Parallel arrays indexed by part.
        /// </summary>
        int[][] dec;       // one list per part — the decisions it depends on
        int[][] stride;    // the weight of each, in that part's code
        double[][] table;  // the cost of each combination of that part
        /// <summary>
        /// Per decision and option, a cost that depends only on that option.
        /// </summary>
        double[][] local;
        double constant;
        int[] fixedOpt;

        public int Count { get { return table.Length; } }

        // the parts of the graph, or null if one is too many combinations to table
        public static BandParts Build(BandGraph g, BandSpec s, int[] fixedOpt, long cap = 200000)
        {
            int ld = g.Legs.Count;
            int nd = g.Decisions.Count;

            var root = Enumerable.Range(0, ld).ToArray();
            System.Func<int, int> find = null;
            // Path compression: the assignment inside the lambda points each visited node straight
            // at its root.
            find = x => root[x] == x ? x : root[x] = find(root[x]);
            System.Action<int, int> uni = (a, b) =>
            {
                a = find(a);
                b = find(b);
                if (a != b) root[a] = b;
            };
            foreach (var L in g.Links) uni(L.A >> 1, L.B >> 1);
            foreach (var d in g.Decisions)
                foreach (var o in d.Options)
                    foreach (var l in o.Links) uni(l[0] >> 1, l[1] >> 1);
            var parts = Enumerable.Range(0, ld).Select(find).Distinct().ToList();

            // which parts turn on each decision's choice
            var touch = new List<int>[nd];
            for (int d = 0; d < nd; d++)
            {
                var dec = g.Decisions[d];
                var set = new HashSet<int>();
                // A negative Leg means the decision has no leg of its own.
                if (dec.Leg >= 0) set.Add(find(dec.Leg));
                foreach (var o in dec.Options)
                {
                    foreach (var e in o.Ends) set.Add(find(e.LegEnd >> 1));
                    foreach (var l in o.Links)
                    {
                        set.Add(find(l[0] >> 1));
                        set.Add(find(l[1] >> 1));
                    }
                }
                touch[d] = set.ToList();
            }

            var eval = new BandEval(g, s);
            var ch = new int[nd];
            var sc = new BandScore();
            for (int i = 0; i < nd; i++) ch[i] = fixedOpt[i] >= 0 ? fixedOpt[i] : 0;
            var w = s.Weights;

            var P = new BandParts();
            var dl = new List<int[]>();
            var stL = new List<int[]>();
            var ta = new List<double[]>();
            foreach (int p in parts)
            {
                var legOf = new bool[ld];
                for (int l = 0; l < ld; l++) legOf[l] = find(l) == p;

                // the decisions this part depends on, and the weight of each
                // in its table — least significant first
                var owned = Enumerable.Range(0, nd).Where(d => touch[d].Contains(p)).ToArray();
                long size = 1;
                var st = new int[owned.Length];
                for (int k = 0; k < owned.Length; k++)
                {
                    st[k] = (int)size;
                    // A fixed decision counts as one option, so its stride adds nothing and it
                    // never grows the table.
                    size *= fixedOpt[owned[k]] >= 0 ? 1 : g.Decisions[owned[k]].Options.Count;
                    // The cap is checked while the size grows, so an oversized part is refused
                    // before any table is allocated.
                    if (size > cap) return null;
                }

                // score it with only this part's legs counted
                var ta0 = new double[size];
                for (long idx = 0; idx < size; idx++)
                {
                    long t = idx;
                    for (int k = 0; k < owned.Length; k++)
                    {
                        int i = owned[k];
                        int r = fixedOpt[i] >= 0 ? 1 : g.Decisions[i].Options.Count;
                        ch[i] = fixedOpt[i] >= 0 ? fixedOpt[i] : (int)(t % r);
                        t /= r;
                    }

                    // The legOf mask limits scoring to this part's legs; decisions outside the
                    // part keep their starting options and do not add to its cost.
                    ta0[idx] = eval.Eval(ch, false, sc, legOf);
                }

                // A part that depends on no decision has one fixed cost, folded into the constant.
                if (owned.Length == 0) P.constant += ta0[0];
                else
                {
                    dl.Add(owned);
                    stL.Add(st);
                    ta.Add(ta0);
                }
            }

            P.dec = dl.ToArray();
            P.stride = stL.ToArray();
            P.table = ta.ToArray();

            P.local = new double[nd][];
            for (int d = 0; d < nd; d++)
            {
                var dec = g.Decisions[d];
                P.local[d] = new double[dec.Options.Count];
                for (int i = 0; i < dec.Options.Count; i++)
                {
                    var o = dec.Options[i];
                    // Mitre and corner-piece costs depend on the option alone, so they are kept
                    // outside the part tables.
                    double v = o.Mitres * w.MitreCut;
                    if (dec.Kind == BandDecisionKind.Curve)
                    {
                        if (o.ArcPieces) v += BandSearch.CornerPieces(g, s, dec.Leg) * w.CornerPiece;
                        else if (g.Reference) v += System.Math.Ceiling(g.Legs[dec.Leg].Len / (s.P + s.J)) * w.Tapered;
                    }

                    P.local[d][i] = v;
                }
            }

            // the mitres on the faces
            P.constant += g.FaceMitres * w.MitreCut;
            P.fixedOpt = fixedOpt;
            return P;
        }

        /// <summary>
        /// Must receive the full choice array indexed as in Build; adds the constant, each
        /// decision's local cost and one table entry per part.
        /// </summary>
        public double Cost(int[] c)
        {
            double v = constant;
            for (int d = 0; d < c.Length; d++) v += local[d][c[d]];
            for (int p = 0; p < table.Length; p++)
            {
                var owned = dec[p];
                var st = stride[p];
                long idx = 0;
                for (int k = 0; k < owned.Length; k++)
                    if (fixedOpt[owned[k]] < 0) idx += st[k] * c[owned[k]];
                v += table[p][idx];
            }

            return v;
        }
    }
}
