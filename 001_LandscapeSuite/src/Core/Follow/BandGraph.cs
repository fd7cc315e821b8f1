using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Follow
{
    public sealed class BandNode
    {
        public int Id;
        public string Name;
        public LayPt At;
        /// <summary>
        /// Each entry encodes a leg end: leg 5's far end is 11. Elsewhere the code decodes it with
        /// &gt;&gt; 1 for the leg and &amp; 1 for the end.
        /// </summary>
        public List<int> Ends = new List<int>();  // 2*leg + end
        public BandNodeKind Kind;
        public double Turn;

        public override string ToString()
        {
            return (Name ?? Id.ToString(CultureInfo.InvariantCulture)) + " " + Kind;
        }
    }

    public sealed class BandOption
    {
        public string Name;
        public List<BandEnd> Ends = new List<BandEnd>();
        public List<int[]> Links = new List<int[]>();
        public int Mitres;
        public bool ArcPieces;     // the curve is laid as corner pieces
    }

    public sealed class BandDecision
    {
        public string Key;         // 'g:' and a node key, or 'a:' and a curve's key
        public List<BandOption> Options = new List<BandOption>();
        public BandDecisionKind Kind;
        public LayPt At;

        // The node this decision belongs to, or the leg of a curve; -1 when
        // there is none.
        public int Node = -1;
        public int Leg = -1;

        public override string ToString()
        {
            return Key + " " + Kind + " (" + string.Join(" · ",
                Options.Select(o => o.Name).ToArray()) + ")";
        }
    }

    // Two ends of the same width, in line at a node, joined straight on.
    public sealed class BandLink
    {
        public int A;
        public int B;
        public int ArcA = -1;      // A's leg when it has a curve decision
        public int ArcB = -1;
    }

    public sealed class BandGraph
    {
        public List<BandLeg> Legs = new List<BandLeg>();
        public List<BandNode> Nodes = new List<BandNode>();
        public List<BandDecision> Decisions = new List<BandDecision>();
        public List<BandLink> Links = new List<BandLink>();
        public BandEnd[] Defaults;
        public List<string> Notes = new List<string>();
        public double W;
        public bool Reference;    // node names are used as decision keys
        /// <summary>
        /// Kept in step with Decisions. It must be rebuilt whenever Decisions is reordered, because
        /// it stores indexes into that list.
        /// </summary>
        public int[] CurveOf;     // leg -> decision index, -1
        public string Width2;
        public int FaceMitres;

        public List<int> FaceEnds = new List<int>();

        /// <summary>
        /// Multiplies the option counts of all decisions. A decision with no options counts as one,
        /// so it never zeroes the total. The product stops at 2^60 - 1 and returns that cap, so the
        /// long never overflows even with many decisions. For example, 40 corners of three options
        /// each would pass the cap.
        /// </summary>
        public long Combinations()
        {
            long n = 1;
            foreach (var d in Decisions)
            {
                n *= Math.Max(1, d.Options.Count);
                if (n > ((long)1 << 60) - 1) return ((long)1 << 60) - 1;
            }
            return n;
        }

        // ---------------------------------------------------------------------
        // Geometry of ends
        // ---------------------------------------------------------------------

        internal static LayPt Perp(LayPt a) { return new LayPt(-a.Y, a.X); }

        internal static LayPt Unit(LayPt a)
        {
            double l = a.Length;
            // A zero-length vector yields the x axis instead of dividing by zero. Callers always
            // get a vector of length one.
            return l > 1e-12 ? a * (1 / l) : new LayPt(1, 0);
        }

        internal static double Deg(double rad) { return rad * 180.0 / Math.PI; }

        // Where ray p + t*d meets ray q + s*e, as t, in direction d. NaN when
        // they do not meet.
        internal static double Meet(LayPt p, LayPt d, LayPt q, LayPt e)
        {
            double den = d.Cross(e);
            if (Math.Abs(den) < 1e-9) return double.NaN;
            LayPt r = q - p;
            return r.Cross(e) / den;
        }

        public double WOf(int leg)
        {
            // A leg with no width of its own, zero or less, takes the graph's W.
            return Legs[leg].W > 0 ? Legs[leg].W : W;
        }

        // Two ends of the same width: their two edges are parallel, so their
        // joining line carries ONE band edge. Ends of different widths share
        // only a centre.
        public bool SameWidth(int legA, int legB)
        {
            double a = WOf(legA), b = WOf(legB);
            // The tolerance is 3 units or 1% of the wider end, whichever is larger. So 100 and 102
            // count as the same width, and 1000 and 1008 do too, since the tolerance there is 10.
            return Math.Abs(a - b) <= Math.Max(3.0, 0.01 * Math.Max(a, b));
        }

        // Puts an end's default back to its square cut.
        internal void SquareAgain(int legEnd)
        {
            // Defaults must already exist. Classify builds them, so call this only after it.
            Defaults[legEnd] = Square(legEnd);
        }

        // The square ordinary one: cut across the way.
        private BandEnd Square(int legEnd)
        {
            BandLeg leg = Legs[legEnd >> 1];
            int end = legEnd & 1;
            LayPt outDir = leg.Out(end);
            LayPt p = leg.EndPt(end);
            return new BandEnd
            {
                LegEnd = legEnd,
                Adj = 0, RefAdj = 0, H = 0, S = 0, Soft = false,
                LineP = p, LineD = Perp(outDir),
                LineP2 = p, LineD2 = Perp(outDir),
            };
        }

        // Cut along a given line. line2P/line2D is the far edge of a two-edged
        // cut; when it is not given, both edges are one line. The apex, when
        // given, sets how far the end's centre runs.
        internal BandEnd EndCut(int legEnd, LayPt lineP, LayPt lineD,
            double refAdj, bool soft, LayPt? line2P = null, LayPt? line2D = null,
            LayPt? apex = null)
        {
            BandLeg leg = Legs[legEnd >> 1];
            int end = legEnd & 1;
            LayPt outDir = leg.Out(end);
            LayPt p = leg.EndPt(end);
            LayPt q = Perp(outDir);
            double half = WOf(legEnd >> 1) / 2;

            LayPt lp2 = line2P ?? lineP, ld2 = line2D ?? lineD;
            // Adj measures how far along the way the cut meets the centre line. The apex overrides
            // it when given. far and near are where the two band edges meet the cut lines.
            double shift=apex.HasValue?(apex.Value-p).Dot(outDir):Meet(p,outDir, lineP, lineD),
                far = Meet(p + q * half, outDir, lineP, lineD),
                near = Meet(p - q * half, outDir, lp2, ld2);
            // A cut parallel to the way never meets it. The code falls back to the square position
            // so that H and S stay finite.
            if (double.IsNaN(shift)) shift = 0;
            if (double.IsNaN(far)) far = shift;
            if (double.IsNaN(near)) near = shift;

            // H is how far the longer edge runs past the centre point, and S is how far the
            // shorter edge stops short of it. Either one is zero for a square cut.
            double h = Math.Max(0, Math.Max(far, near) - shift);
            double s = Math.Max(0, shift - Math.Min(far, near));
            return new BandEnd
            {
                LegEnd = legEnd,
                Adj = shift, RefAdj = refAdj,
                H = h < 0.01 ? 0 : h, S = s < 0.01 ? 0 : s, Soft = soft,
                LineP = lineP, LineD = Unit(lineD),
                LineP2 = lp2, LineD2 = Unit(ld2),
                HasApex=apex.HasValue, Apex = apex.GetValueOrDefault(p)
            };
        }

        // A cut along one given line, both edges of that line.
        private BandEnd CutAlong(int legEnd, LayPt lineP, LayPt lineD, double refAdj, bool soft)
        {
            return EndCut(legEnd, lineP, lineD, refAdj, soft);
        }

        private LayPt Into(int legEnd)
        {
            return Legs[legEnd >> 1].Out(legEnd & 1) * -1.0;
        }

        // The line of a leg's band edge on the side toward 'toward', or on the
        // other side when far. dir gets the leg's outward direction there.
        private LayPt SideLine(int legEnd, LayPt toward, bool far, out LayPt dir)
        {
            BandLeg leg = Legs[legEnd >> 1];
            int end = legEnd & 1;
            LayPt outDir = leg.Out(end);
            LayPt q = Perp(outDir);
            // Picks the edge on the side facing 'toward'. When 'toward' lies exactly along the
            // way, the sign is 0 and the edge on the +Perp side is used.
            double lr = Math.Sign(q.Dot(toward));
            if (lr == 0) lr = 1;
            if (far) lr = -lr;
            dir = outDir;
            return leg.EndPt(end) + q * (lr * WOf(legEnd >> 1) / 2);
        }

        private static LayPt? Cross(LayPt p, LayPt d, LayPt q, LayPt e)
        {
            double t = Meet(p, d, q, e);
            return double.IsNaN(t) ? (LayPt?)null : p + d * t;
        }

        // ---------------------------------------------------------------------
        // Nodes: from the legs that meet at them
        // ---------------------------------------------------------------------

        internal string Classify(Dictionary<int,int[]> cornerOrder=null)
        {
            int n = Legs.Count;

            // Defaults hold one square cut per leg end, indexed by leg end. Every call rebuilds
            // them, so earlier changes to a default are lost.
            Defaults = new BandEnd[2 * n];
            for (int i = 0; i < 2 * n; i++) Defaults[i] = Square(i);
            CurveOf = Enumerable.Repeat(-1, n).ToArray();

            var decs = new List<BandDecision>();
            var corners = new List<BandDecision>();
            var tees = new List<BandDecision>();
            var crosses = new List<BandDecision>();
            var arcNodes = new List<BandDecision>();
            var wyes = new List<BandDecision>();
            var links = new List<int[]>();

            // Ends are rebuilt from the legs' N0 and N1, so a node's Ends always matches the
            // current legs.
            foreach (var nd in Nodes) nd.Ends.Clear();
            for (int i = 0; i < n; i++)
            {
                Nodes[Legs[i].N0].Ends.Add(2 * i);
                Nodes[Legs[i].N1].Ends.Add(2 * i + 1);
            }

            foreach (var nd in Nodes)
            {
                var ends = nd.Ends;
                if (ends.Count == 1) { nd.Kind = BandNodeKind.End; continue; }

                Func<int, LayPt> outOf = x => Legs[x >> 1].Out(x & 1);

                if (ends.Count == 2)
                {
                    LayPt u = outOf(ends[0]), v = outOf(ends[1]);
                    // The dot product is clamped to [-1, 1] before Acos, so rounding cannot
                    // produce NaN for ways that are exactly in line.
                    double cos = Math.Acos(Math.Max(-1, Math.Min(1, u.Dot(v))));
                    double deg = Deg(cos);
                    double bend = 180.0 - deg;          // 0 straight, 90 right angle
                    nd.Turn = bend;

                    bool hasArc = Legs[ends[0] >> 1].Arc || Legs[ends[1] >> 1].Arc;

                    // A bend under 3 degrees counts as in line. Two in-line ends are joined
                    // straight on only when their widths match. With different widths the node is
                    // Straight even on a curve, so no curve decision can start from it.
                    if (bend < 3)
                    {
                        nd.Kind = hasArc ? BandNodeKind.Smooth : BandNodeKind.Straight;
                        if (SameWidth(ends[0] >> 1, ends[1] >> 1))
                            links.Add(new[] { ends[0], ends[1] });
                        else
                            nd.Kind = BandNodeKind.Straight;
                        continue;
                    }
                    // Rejected because two bands turning back on themselves would meet in a point.
                    if (bend > 165)
                        return "a turn sharper than 165° at " + nd.At
                            + " (a hairpin with a point)";

                    nd.Kind = BandNodeKind.Corner;

                    int c1 = ends[0], c2 = ends[1];
                    // The corner order only swaps which end comes first. The option list that
                    // results depends on that order.
                    if (cornerOrder != null && cornerOrder.TryGetValue(nd.Id, out var o)) { c1 = o[0]; c2 = o[1]; }
                    corners.Add(CornerDecision(nd, c1, c2));
                    continue;
                }

                if (ends.Count == 3 || ends.Count == 4)
                {
                    // The pairs of ends in line, of the same width.
                    var pairs = new List<int[]>();
                    for (int a = 0; a < ends.Count; a++)
                        for (int b = a + 1; b < ends.Count; b++)
                        {
                            LayPt ua = outOf(ends[a]), ub = outOf(ends[b]);
                            // cos(π/72) is the cosine of 2.5 degrees. The outward directions must
                            // be almost opposite for the two ends to form a through way.
                            if (ua.Dot(ub) < -Math.Cos(Math.PI / 72) // within 2.5 degrees of straight on
                                && SameWidth(ends[a] >> 1, ends[b] >> 1))
                                pairs.Add(new[] { ends[a], ends[b] });
                        }

                    if (ends.Count == 3)
                    {
                        if (pairs.Count == 0)
                        {
                            // Three ways, none in line: a Y.
                            var wye = WyeDecision(nd, ends[0], ends[1], ends[2]);
                            if (wye == null)
                                return "a Y at " + nd.At + " that none of its ways can lay";
                            nd.Kind = BandNodeKind.Wye;
                            wyes.Add(wye);
                        }
                        else if (pairs.Count == 1)
                        {
                            // The branch is the one end of the three that is not in the pair.
                            int branch = ends.First(x => x != pairs[0][0] && x != pairs[0][1]);
                            nd.Kind = BandNodeKind.Tee;
                            tees.Add(TeeDecision(nd, pairs[0][0], pairs[0][1], branch));
                        }
                        else
                            return "three legs meet at " + nd.At + " two ways in line";
                    }
                    else
                    {
                        if (pairs.Count != 2)
                            return "four legs meet at " + nd.At + " not as a cross";
                        nd.Kind = BandNodeKind.Cross;
                        crosses.Add(CrossDecision(nd, pairs[0], pairs[1]));
                    }
                    continue;
                }

                // A node with no legs, or with more than four, makes Classify fail with this
                // message.
                return ends.Count + " legs meet at " + nd.At;
            }

            // A curve whose ends are smooth joins or free ends, at least one of
            // them smooth: it is laid following it, or in corner pieces.
            for (int i = 0; i < n; i++)
            {
                var leg = Legs[i];
                if (!leg.Arc) continue;
                if (Nodes[leg.N0].Kind == BandNodeKind.Smooth || Nodes[leg.N1].Kind == BandNodeKind.Smooth)
                        {
                        // Both ends must be smooth joins or free ends. Together with the check
                        // above, at least one end is smooth, so a curve running into a corner, tee
                        // or Y gets no curve decision.
                        if(Nodes[leg.N0].Kind == BandNodeKind.Smooth || Nodes[leg.N0].Kind == BandNodeKind.End )
                            if (Nodes[leg.N1].Kind == BandNodeKind.Smooth || Nodes[leg.N1].Kind == BandNodeKind.End )
                            {
                                    // Keyed by the curve's midpoint, rounded to whole units.
                                    var arcNode=new BandDecision{ Key = "a:" + Key(leg.At(leg.Len / 2)),
                                        Kind = BandDecisionKind.Curve, At = leg.At(leg.Len / 2),
                                        Leg = i};
                                arcNode.Options.Add(new BandOption{Name="Follow"});
                                arcNode.Options.Add(new BandOption{Name="Corner Pieces",ArcPieces=true});
                                arcNodes.Add(arcNode);
                            }
                    }
            }

            // The order of Decisions sets each decision's index, and CurveOf depends on those
            // indexes. It must therefore be filled only after every AddRange.
            Decisions.Clear();
            // Corners first, then tees, crosses and Ys; curves last.
            Decisions.AddRange(corners);
            Decisions.AddRange(tees);
            Decisions.AddRange(crosses);
            Decisions.AddRange(wyes);
            Decisions.AddRange(arcNodes);

            for (int i = 0; i < Decisions.Count; i++)
                if (Decisions[i].Kind == BandDecisionKind.Curve)
                    CurveOf[Decisions[i].Leg] = i;

            Links.Clear();
            foreach (var pr in links)
            {
                // Uses CurveOf, so this has to come after it is set. ArcA and ArcB hold the leg,
                // not the decision index.
                int la = pr[0] >> 1, lb = pr[1] >> 1;
                Links.Add(new BandLink { A = pr[0], B = pr[1],
                    ArcA = CurveOf[la] >= 0 ? la : -1, ArcB = CurveOf[lb] >= 0 ? lb : -1 });
            }
            return null;
        }

        internal static string Key(LayPt p)
        {
            // Rounds to whole units. Two points less than about one unit apart can therefore get
            // the same key, and so can two nodes.
            return Math.Round(p.X).ToString("0", CultureInfo.InvariantCulture) + "_"
                + Math.Round(p.Y).ToString("0", CultureInfo.InvariantCulture);
        }

        private string NodeKey(BandNode nd)
        {
            // Reference geometry keys a node by its name; otherwise its
            // coordinates are its key.
            return "g:" + (nd.Name != null && Reference ? nd.Name : Key(nd.At));
        }

        // ---------------------------------------------------------------------
        // Corner: the two square rectangles, either way round
        // ---------------------------------------------------------------------
        private BandDecision CornerDecision(BandNode nd, int A, int B)
        {
            var d = new BandDecision { Key = NodeKey(nd), Kind = BandDecisionKind.Corner, At = nd.At, Node = nd.Id };
            LayPt dA = Legs[A >> 1].Out(A & 1), dB = Legs[B >> 1].Out(B & 1);

            Func<int, int, BandOption> pair = (X, Y) =>
            {
                LayPt X0 = Into(X);
                LayPt Y0 = Into(Y);
                // X runs to the other band's outside edge; Y stops at X's
                // near edge.
                LayPt yd, xd;
                // X cuts along Y's far edge and so runs across Y's full width. Y cuts along X's
                // near edge and stops against X.
                LayPt ya = SideLine(Y, X0, true, out yd), xa = SideLine(X, Y0, false, out xd);
                return new BandOption
                {
                    Name = Legs[X >> 1].Id + " Runs",
                    Ends =
                    {
                        CutAlong(X, ya, yd, W / 2, false),
                        CutAlong(Y, xa, xd, -W / 2, false),
                    }
                };
            };

            d.Options.Add(pair(A, B));
            d.Options.Add(pair(B, A));

            // The other: one mitred line, along the bisector through the node.
            LayPt bis = dA + dB;
            // When the two ways point exactly opposite, the sum is zero, so the perpendicular of A
            // serves as the bisector.
            if (bis.Length < 1e-6) bis = Perp(dA);
            LayPt bend = nd.At;
            // When the inner edges and the outer edges cross apart, the mitre
            // runs from the one crossing to the other.
            LayPt fp;
            LayPt fd;
            LayPt fa=SideLine(A, Into(B), false,out fp), fb=SideLine(B, Into(A), false,out fd);
            LayPt ta, td, sa, sd;
            ta=SideLine(A, Into(B), true,out td);
            sa=SideLine(B, Into(A), true,out sd);

            LayPt? ra = Cross(fa, fp, fb, fd);
            LayPt? rb = Cross(ta, td, sa, sd);
            if (ra.HasValue && rb.HasValue)
            {
                double skew = (rb.Value - ra.Value).Length;
                // For ways of different widths, the inner-edge and outer-edge crossings are not on
                // the bisector. The mitre then joins the two crossings. A gap of 1 unit or less
                // keeps the bisector through the node.
                if (skew > 1.0) { bend = ra.Value; bis = rb.Value - ra.Value; }
            }

            var mit = new BandOption { Name = "Mitre", Mitres = 2 };
            mit.Ends.Add(CutAlong(A, bend, Unit(bis), 0, true));
            mit.Ends.Add(CutAlong(B, bend, Unit(bis), 0, true));
            d.Options.Add(mit);
            return d;
        }

        private BandDecision TeeDecision(BandNode nd, int c1, int c2, int br)
        {
            var d = new BandDecision { Key = NodeKey(nd), Kind = BandDecisionKind.Tee, At = nd.At, Node = nd.Id };
            LayPt branch = Into(br), a = Into(c1), b = Into(c2);

            LayPt p;
            var through = new BandOption { Name = "Through" };
            through.Links.Add(new[] { c1, c2 });
            // The branch stops at the through way's near edge.
            LayPt near = SideLine(c1, branch, false, out p);
            // Only the branch is cut. The through way is one continuous piece, as its link
            // records.
            through.Ends.Add(CutAlong(br, near, p, -W / 2, false));
            d.Options.Add(through);

            // The branch runs on to the through way's far edge, and the two
            // ends of the through way stop at the branch's edges.
            var mit = new BandOption { Name = "Branch" };
            LayPt far = SideLine(c1, branch, true, out p);
            mit.Ends.Add(CutAlong(br, far, p, W / 2, false));
            LayPt pa, pb;
            LayPt edgeA = SideLine(br, a, false, out pa);
            LayPt edgeB = SideLine(br, b, false, out pb);
            mit.Ends.Add(CutAlong(c1, edgeA, pa, -W / 2, false));
            mit.Ends.Add(CutAlong(c2, edgeB, pb, -W / 2, false));
            d.Options.Add(mit);
            return d;
        }

        // Three ways meeting at a node, none in line: one way runs to where
        // the inner edges of the other two meet, and those two stop at its
        // edges; or all three are mitred to the centre.
        private BandDecision WyeDecision(BandNode nd, int a, int b, int c)
        {
            var d = new BandDecision { Key = NodeKey(nd), Kind = BandDecisionKind.Wye, At = nd.At, Node = nd.Id };
            int[] ends = { a, b, c };
            Func<int, int, LayPt?> cross = (p, q) =>
            {
                LayPt dp;
                LayPt n=SideLine(p, Into(q), false, out dp);
                LayPt dq;
                LayPt o = SideLine(q, Into(p), false, out dq);
                return Cross(n, dp, o, dq);
            };

            for (int i = 0; i < 3; i++)
            {
                int pan = ends[i];
                int x = ends[(i + 1) % 3], y = ends[(i + 2) % 3];
                LayPt fpX, fpY;
                LayPt fdX = SideLine(x, Into(y), false, out fpX),
                       fdY = SideLine(y, Into(x), false, out fpY);
                // The apex is where the inner edges of the other two ways cross. This way runs up
                // to it.
                LayPt? apex = Cross(fdX, fpX, fdY, fpY);
                if (!apex.HasValue) continue;

                LayPt outDir = Legs[pan >> 1].Out(pan & 1);
                LayPt q = Perp(outDir);
                double half = WOf(pan >> 1) / 2;
                // The apex must lie within this way's band.
                if (Math.Abs((apex.Value - nd.At).Dot(q)) > half + 1) continue;
                // Does the lay need any of this way's cutting at the join?
                if ((apex.Value - nd.At).Dot(outDir) < -half) continue;

                // Which side of this way the first of the other two lies on.
                bool onLeft = q.Dot(Into(x)) > 0;
                var opt = new BandOption { Name = Legs[pan >> 1].Id + " Runs", Mitres = 2 };
                // The cut uses the edge of the neighbour on its own side for the near side, and
                // the other neighbour's edge for the far side.
                opt.Ends.Add(EndCut(pan, onLeft ? fdX : fdY, onLeft ? fpX : fpY, W / 2, true,
                    onLeft ? fdY : fdX, onLeft ? fpY : fpX, apex.Value));
                LayPt f1;
                LayPt f2;
                opt.Ends.Add(CutAlong(x, SideLine(pan, Into(x), false, out f1), f1, -W / 2, false));
                opt.Ends.Add(CutAlong(y, SideLine(pan, Into(y), false, out f2), f2, -W / 2, false));
                d.Options.Add(opt);
            }

            // The middle: each way is cut along the lines from the node to
            // where its edges meet its neighbours' edges.
            var mid = new BandOption { Name = "Mitre to the Centre", Mitres = 6 };
            bool ok = true;
            foreach (int x in ends)
            {
                LayPt q = Perp(Legs[x >> 1].Out(x & 1));
                int[] others = ends.Where(e => e != x).ToArray();
                int y = q.Dot(Into(others[0])) > 0 ? others[0] : others[1];
                int z = y == others[0] ? others[1] : others[0];
                LayPt? ay = cross(x, y), az = cross(x, z);
                // Any way whose edge crossings are missing, or within 1 unit of the node, drops
                // the whole option. A partial mitre is never offered.
                if (!ay.HasValue || !az.HasValue
                    || (ay.Value - nd.At).Length < 1 || (az.Value - nd.At).Length < 1)
                { ok = false; break; }
                mid.Ends.Add(EndCut(x, nd.At, ay.Value - nd.At, 0, true,
                    line2P: nd.At, line2D: az.Value - nd.At, apex: nd.At));
            }
            if (ok) d.Options.Add(mid);

            // Returns null when no option survived, and Classify turns that into an error.
            return d.Options.Count > 0 ? d : null;
        }

        private BandDecision CrossDecision(BandNode nd, int[] p1, int[] p2)
        {
            var d = new BandDecision { Key = NodeKey(nd), Kind = BandDecisionKind.Cross, At = nd.At, Node = nd.Id };

            Func<int[], int[], string, BandOption> opt = (P, Q, name) =>
            {
                // The way that goes through is linked straight on. Only the two crossing ends are
                // cut, against its near edge.
                var o = new BandOption { Name = name, Links={ new[] { P[0], P[1] } }};
                foreach(int t in Q)
                {
                    LayPt tp;
                    LayPt tT=Into(t);
                    LayPt ta=SideLine(P[0],tT,false,out tp);
                    o.Ends.Add(CutAlong(t, ta, tp, -W / 2, false));
                }

                return o;
            };

            d.Options.Add(opt(p1, p2, Legs[p1[0]>>1].Id + " Through"));
            d.Options.Add(opt(p2, p1, Legs[p2[0]>>1].Id + " Through"));
            return d;
        }

        // ---------------------------------------------------------------------
        // Reference geometry
        // ---------------------------------------------------------------------

        public static BandGraph FromLegs(IList<BandLeg> legs, IList<string[]> legNodes,
            double w, bool reference,
            IDictionary<string,string[]> cornerOrder=null,
            IList<string> decisionOrder = null)
        {
            var g = new BandGraph { W = w, Reference = reference, };
            var byName = new Dictionary<string, int>();

            Func<string, LayPt, int> node = (name, at) =>
            {
                // Nodes are shared by name. The first leg to name a node sets its position, and
                // later legs naming it do not move it.
                if (byName.TryGetValue(name, out int i)) return i;
                i = g.Nodes.Count;
                g.Nodes.Add(new BandNode { Id = i, Name = name, At = at });
                byName[name] = i;
                return i;
            };

            for (int i = 0; i < legs.Count; i++)
            {
                var leg = legs[i];
                g.Legs.Add(leg);
                // Sets N0 and N1 on the legs passed in. Those same objects become this graph's
                // legs.
                leg.N0 = node(legNodes[i][0], leg.EndPt(0));
                leg.N1 = node(legNodes[i][1], leg.EndPt(1));
            }

            Dictionary<int,int[]> order=null;
            if (cornerOrder != null)
            {
                order = new Dictionary<int,int[]>();
                foreach(var kv in cornerOrder)
                {
                    // Names of unknown nodes or legs are skipped without error.
                    if (!byName.TryGetValue(kv.Key, out int n)) continue;
                    int a=legs.ToList().FindIndex(x=>x.Id==kv.Value[0]), b=legs.ToList().FindIndex(x=>x.Id==kv.Value[1]);
                    if (a<0||b<0) continue;
                    // Each named leg's end is taken at this node. A leg whose N0 is not the node
                    // is taken to end there at N1.
                    order[n]=new[]{ 2*a+(legs[a].N0==n?0:1),2*b+(legs[b].N0==n?0:1) };
                }
            }

            string err = g.Classify(order);
            // Classify reports its problem as a string. Here it becomes an exception.
            if (err != null) throw new InvalidOperationException(err);

            // Decisions named in decisionOrder come first, in that order; the
            // rest follow as they were.
            if (decisionOrder != null)
            {
                var seen = new List<BandDecision>();
                foreach (var key in decisionOrder)
                {
                    // A key matches the full decision key, a node name without the 'g:' prefix, or
                    // the Id of a curve's leg. The first match wins, and a decision named twice
                    // keeps its first place.
                    var dec = g.Decisions.FirstOrDefault(x =>
                        x.Key == key || x.Key == "g:" + key
                        || (x.Leg >= 0 && g.Legs[x.Leg].Id == key));
                    if (dec != null && !seen.Contains(dec)) seen.Add(dec);
                }
                foreach (var dec in g.Decisions) if (!seen.Contains(dec)) seen.Add(dec);
                g.Decisions = seen;
                // Reordering changes the indexes, so CurveOf is rebuilt. Link ArcA and ArcB need
                // no rebuild, because they hold legs, not indexes.
                for (int i = 0; i < g.CurveOf.Length; i++) g.CurveOf[i] = -1;
                for (int i = 0; i < g.Decisions.Count; i++)
                    if (g.Decisions[i].Kind == BandDecisionKind.Curve) g.CurveOf[g.Decisions[i].Leg] = i;
            }

            return g;
        }
    }
}
