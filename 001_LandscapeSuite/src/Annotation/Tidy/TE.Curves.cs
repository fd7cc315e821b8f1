/*
 * Finds chains of same-code block targets that bend steadily and places their labels as a curved
 * row, places single labels on short leader stubs, and runs the two layout passes that split
 * targets into rows, curves and the rest before placing each group. FindCurves feeds SplitLines,
 * whose rows and curves go to PlaceRow and PlaceCurve in LayRowsThenRails or LayClose. The targets
 * those calls return then fall through to PlaceStub (close mode only), LayRails and LaySameSide,
 * with c.Check called between placements. JLook keeps a hashed cache in c.JudgeKeep that JFill
 * fills and JXHit and JPlants read. LevelPass separately revisits placed area tags to level the
 * last leg of their leaders.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LandscapeSuite.Annotation;

namespace LandscapeSuite.Annotation.Tidy
{
    internal static partial class TE
    {
        /// <summary>
        /// Groups items into connected components of the linked relation, using a parent array
        /// joined through Root. Every pair is tested once, so the cost is quadratic in items.Count.
        /// Groups come back in the order their root is first met while scanning items, and members
        /// keep their input order. For example, with items A,B,C where only A–C link, the result is
        /// [[A,C],[B]]. An empty list gives an empty result.
        /// </summary>
        internal static List<List<T>> LinkComponents<T>(List<T> items, Func<T, T, bool> linked)
        {
            // Each index starts as its own root; joining sets the root of i2 to point at the root
            // of j.
            int[] parent = new int[items.Count];
            for (int k = 0; k < parent.Length; k++)
            {
                parent[k] = k;
            }
            Func<int, int> find = null;
            find = delegate (int i)
            {
                return Root(parent, i);
            };
            for (int i2 = 0; i2 < items.Count; i2++)
            {
                for (int j = i2 + 1; j < items.Count; j++)
                {
                    if (linked(items[i2], items[j]))
                    {
                        parent[find(i2)] = find(j);
                    }
                }
            }
            // The roots list records the first-seen order, because iterating the dictionary would
            // not give a defined group order.
            List<int> roots = new List<int>();
            Dictionary<int, List<T>> outp = new Dictionary<int, List<T>>();
            for (int i3 = 0; i3 < items.Count; i3++)
            {
                int root = find(i3);
                List<T> sub;
                if (!outp.TryGetValue(root, out sub))
                {
                    sub = new List<T>();
                    outp[root] = sub;
                    roots.Add(root);
                }
                sub.Add(items[i3]);
            }
            return roots.ConvertAll(r => outp[r]);
        }

        /// <summary>
        /// Returns the upper median of a sorted copy, so the caller's list is left unchanged. For
        /// [4,1,3,2] the sorted copy is [1,2,3,4] and index 4&gt;&gt;1=2 gives 3; for three values
        /// it gives the middle one. An empty list yields 0.
        /// </summary>
        internal static double Median(List<double> v)
        {
            List<double> s = new List<double>(v);
            s.Sort();
            return s.Count > 0 ? s[s.Count >> 1] : 0.0;
        }

        /// <summary>
        /// Returns ordered chains of block targets that share a code, are evenly spaced, turn
        /// mostly one way and bow away from a straight line. Straight or zigzag chains are left for
        /// other passes. Targets with a null code are grouped with those whose code is empty.
        /// </summary>
        private static List<List<Tgt>> FindCurves(Ctx c, List<Tgt> list)
        {
            List<string> codes = new List<string>();
            Dictionary<string, List<Tgt>> byCode = new Dictionary<string, List<Tgt>>(StringComparer.Ordinal);
            foreach (Tgt t in list)
            {
                if (t.Kind == "block")
                {
                    string key = (t.Code ?? "");
                    List<Tgt> sub;
                    if (!byCode.TryGetValue(key, out sub))
                    {
                        sub = (byCode[key] = new List<Tgt>());
                        // The codes list keeps first-seen order so curves come out in a repeatable
                        // order.
                        codes.Add(key);
                    }
                    sub.Add(t);
                }
            }
            List<List<Tgt>> curves = new List<List<Tgt>>();
            foreach (string code in codes)
            {
                List<Tgt> cand = byCode[code];
                // Fewer than four targets of a code cannot form a curve, so no spacing statistics
                // are computed for them.
                if (cand.Count >= 4)
                {
                    List<double> nearest = new List<double>();
                    foreach (Tgt a in cand)
                    {
                        double nn = double.PositiveInfinity;
                        foreach (Tgt b in cand)
                        {
                            if (!object.ReferenceEquals(b, a))
                            {
                                nn = Math.Min(nn, G.Dist(a.X, a.Y, b.X, b.Y));
                            }
                        }
                        nearest.Add(nn);
                    }
                    // Link distance scales with the typical nearest-neighbour gap: if the median
                    // nearest distance is 10, targets within 17 are joined.
                    double med = Median(nearest);
                    foreach (List<Tgt> compL in LinkComponents(cand, (Tgt a, Tgt b) => G.Dist(a.X, a.Y, b.X, b.Y) <= 1.7 * med))
                    {
                        List<Tgt> comp = compL;
                        if (comp.Count >= 4)
                        {
                            Dictionary<Anc, Tgt> byAnc = new Dictionary<Anc, Tgt>();
                            foreach (Tgt x in comp)
                            {
                                // Targets are recovered from their first anchor after ordering.
                                // Two targets sharing that anchor object leave only the later one
                                // in the map.
                                byAnc[x.Anchors[0]] = x;
                            }
                            List<Anc> ordered = OrderChain(comp.ConvertAll(t => t.Anchors[0]));
                            List<Tgt> pts = ordered.ConvertAll(a => byAnc[a]);
                            List<double> step = new List<double>();
                            for (int i = 1; i < pts.Count; i++)
                            {
                                step.Add(G.Dist(pts[i - 1].X, pts[i - 1].Y, pts[i].X, pts[i].Y));
                            }
                            // Even spacing is required. With a median step of 10, every step must
                            // lie between 5.5 and 16, otherwise the component is dropped.
                            double gm = Median(step);
                            if (!step.Exists(g => g > 1.6 * gm || g < 0.55 * gm))
                            {
                                double maxTurn = 0.0;
                                double sum = 0.0;
                                double sumAbs = 0.0;
                                // Measures the heading change at each interior point, wrapped into
                                // the range −π to π so a turn across the ±π boundary counts as
                                // small.
                                for (int i2 = 1; i2 + 1 < pts.Count; i2++)
                                {
                                    double h1 = Math.Atan2(pts[i2].Y - pts[i2 - 1].Y, pts[i2].X - pts[i2 - 1].X);
                                    double t2 = Math.Atan2(pts[i2 + 1].Y - pts[i2].Y, pts[i2 + 1].X - pts[i2].X);
                                    double turn = t2 - h1;
                                    while (turn > Math.PI)
                                    {
                                        turn -= Math.PI * 2.0;
                                    }
                                    while (turn < -Math.PI)
                                    {
                                        turn += Math.PI * 2.0;
                                    }
                                    maxTurn = Math.Max(maxTurn, Math.Abs(turn));
                                    sum += turn;
                                    sumAbs += Math.Abs(turn);
                                }
                                // Rejects chains with any turn sharper than the fixed limit, and
                                // chains whose turns cancel. Turns 0.2,0.2,0.2 give |sum| = sumAbs
                                // and pass. Turns 0.2,−0.2,0.2 give |sum| 0.2 against 0.6·0.6 =
                                // 0.36 and are rejected as zigzag.
                                if (!(maxTurn > 0.6981317007977318) && !(Math.Abs(sum) < 0.6 * sumAbs))
                                {
                                    Tgt first = pts[0];
                                    Tgt last = pts[pts.Count - 1];
                                    double len = G.Dist(first.X, first.Y, last.X, last.Y);
                                    // Coincident end points would divide by zero; using 1 keeps
                                    // the unit vector finite (zero) so rem is still computed.
                                    if (len == 0.0)
                                    {
                                        len = 1.0;
                                    }
                                    double ux = (last.X - first.X) / len;
                                    double uy = (last.Y - first.Y) / len;
                                    double rem = 0.0;
                                    foreach (Tgt p in pts)
                                    {
                                        // Takes the perpendicular distance of each point from the
                                        // line through the first and last points, using the cross
                                        // product with the unit chord.
                                        rem = Math.Max(rem, Math.Abs((p.X - first.X) * uy - (p.Y - first.Y) * ux));
                                    }
                                    // Only chains that bow out by more than the larger of 0.3·c.M
                                    // and CoverMax times the median step count as curves; flatter
                                    // chains are not added.
                                    if (!(rem <= Math.Max(0.3 * c.M, CoverMax * gm)))
                                    {
                                        curves.Add(pts);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return curves;
        }

        /// <summary>
        /// Places one label per member on the outward normal of the chain and tries each side
        /// ordering and offset distance. For every layout it scores the whole set with EvalSet,
        /// keeps the lowest score, and stops as soon as a score of zero is found. The best set goes
        /// to KeepBest, and its result is returned to the caller.
        /// </summary>
        private static List<Tgt> PlaceCurve(Ctx c, List<Tgt> ms, string mode)
        {
            int m = ms.Count;
            List<Pt> tg = new List<Pt>();
            for (int k = 0; k < m; k++)
            {
                // The normal at each member comes from its neighbours on both sides. At the ends
                // the member itself stands in for the missing neighbour, so the first and last use
                // a one-sided difference.
                Tgt a = ms[Math.Max(0, k - 1)];
                Tgt nx = ms[Math.Min(m - 1, k + 1)];
                double tx = nx.X - a.X;
                double ty = nx.Y - a.Y;
                double tl = Math.Sqrt(tx * tx + ty * ty);
                if (tl == 0.0)
                {
                    tl = 1.0;
                }
                // Rotating the tangent (tx,ty) a quarter turn gives the unit normal (−ty,tx).
                tg.Add(new Pt(-ty / tl, tx / tl));
            }
            double vx = 0.0;
            double vy = 0.0;
            foreach (Pt q2 in tg)
            {
                vx += q2.X;
                vy += q2.Y;
            }
            // The summed normals give the chain's overall bulge direction, which SideOrder turns
            // into the order in which sides are tried.
            int[] ord0 = SideOrder(c, new Pt(vx, vy));
            List<KeyValuePair<string, Func<int, int>>> layouts = new List<KeyValuePair<string, Func<int, int>>>();
            foreach (int s in ord0)
            {
                int side = s;
                layouts.Add(new KeyValuePair<string, Func<int, int>>("line", (int i) => side));
            }
            if (mode == "close")
            {
                foreach (int s2 in ord0)
                {
                    int side2 = s2;
                    // The alternating layout, offered only in close mode, puts even-indexed
                    // members on side2 and odd-indexed ones on the opposite side.
                    layouts.Add(new KeyValuePair<string, Func<int, int>>("alternate", (int i) => ((i % 2) != 1) ? side2 : (-side2)));
                }
            }
            // Offsets are tried from nearest to farthest, adding frac·c.D to the base distance.
            // Close mode stops at one c.D; fan mode also tries 1.5.
            double[] fracs = (mode == "close") ? new double[3]
            {
                0.0,
                0.5,
                1.0
            } : new double[4]
            {
                0.0,
                0.5,
                1.0,
                1.5
            };
            double slack = (mode == "close") ? c.SlackClose : 0.0;
            SetRes picked = null;
            foreach (double frac in fracs)
            {
                foreach (KeyValuePair<string, Func<int, int>> lay2 in layouts)
                {
                    List<SetItem> items = new List<SetItem>();
                    for (int i2 = 0; i2 < m; i2++)
                    {
                        Tgt t = ms[i2];
                        int side = lay2.Value(i2);
                        Pt o = tg[i2];
                        // Bubble centre distance from the target: the target's radius, then the
                        // stub length, then the extra offset, then the bubble radius c.R.
                        double bub = t.R + c.Stub + frac * c.D + c.R;
                        // A label pushed mostly up or down gets a vertical axis and a bending
                        // head; one pushed sideways keeps a straight head.
                        bool vert = Math.Abs(o.Y) > Math.Abs(o.X);
                        SetItem set = new SetItem
                        {
                            T = t,
                            X = t.X + o.X * side * bub,
                            Y = t.Y + o.Y * side * bub,
                            An = t.Anchors[0]
                        };
                        set.Axis = (vert ? "v" : "h");
                        set.Key = side.ToString();
                        set.Head = ((!vert) ? new Head
                        {
                            Mode = "keep",
                            Side = c.Pref
                        } : new Head
                        {
                            Mode = "bend",
                            Side = c.Pref
                        });
                        items.Add(set);
                    }
                    SetRes res = EvalSet(c, items, slack);
                    res.Kind = lay2.Key;
                    if (picked == null || res.Score < picked.Score)
                    {
                        picked = res;
                    }
                    if (res.Score == 0.0)
                    {
                        break;
                    }
                }
                // An exact zero score ends both loops, so nearer offsets win over farther ones
                // whenever they are already perfect.
                if (picked.Score == 0.0)
                {
                    break;
                }
            }
            return KeepBest(c, picked, "curved row (" + picked.Kind + ")");
        }

        /// <summary>
        /// Tries to attach a single label on a short straight leader. Candidate directions are
        /// tried by tier, then length, then direction, and the first fully clear spot is committed
        /// at once. In tight mode that spot must also cross no crowns. Otherwise it commits the
        /// clear spot with fewest crowns, or else a spot that only brushes a crown. Returns false
        /// when nothing is committed.
        /// </summary>
        private static bool PlaceStub(Ctx c, Tgt t)
        {
            int[] pe = SideOrder(c, new Pt(0.0, 1.0));
            int LB = pe[0];
            int RB = c.Pref;
            // Straight up and down directions, each with both head sides, then the two horizontal
            // directions. LB comes from the side order for an upward vector and RB from c.Pref.
            List<KeyValuePair<Pt, int>> lean = new List<KeyValuePair<Pt, int>>
            {
                new KeyValuePair<Pt, int>(new Pt(0.0, LB), RB),
                new KeyValuePair<Pt, int>(new Pt(0.0, LB), -RB),
                new KeyValuePair<Pt, int>(new Pt(0.0, -LB), RB),
                new KeyValuePair<Pt, int>(new Pt(0.0, -LB), -RB),
                new KeyValuePair<Pt, int>(new Pt(1.0, 0.0), 1),
                new KeyValuePair<Pt, int>(new Pt(-1.0, 0.0), -1)
            };
            double ab = BaseAngle(c) * Math.PI / 180.0;
            double cs = Math.Cos(ab);
            double sn = Math.Sin(ab);
            List<KeyValuePair<Pt, int>> tilt;
            // Tilted directions lean at the base angle from horizontal, up and down on each side.
            // When the cosine is near zero the angle is vertical, so the first four lean entries
            // stand in for the tilted set.
            if (cs >= 1E-06)
            {
                tilt = new List<KeyValuePair<Pt, int>>
                {
                    new KeyValuePair<Pt, int>(new Pt(cs, LB * sn), 1),
                    new KeyValuePair<Pt, int>(new Pt(-cs, LB * sn), -1),
                    new KeyValuePair<Pt, int>(new Pt(cs, -LB * sn), 1),
                    new KeyValuePair<Pt, int>(new Pt(-cs, -LB * sn), -1)
                };
            }
            else
            {
                tilt = lean.GetRange(0, 4);
            }
            // NeverBend limits the search to tilted directions. Otherwise tilted directions go
            // first and the lean set after them, except when the tilt is vertical and the two sets
            // would coincide.
            List<List<KeyValuePair<Pt, int>>> tierOrd = NeverBend(c) ? new List<List<KeyValuePair<Pt, int>>>
            {
                tilt
            } : ((!(cs < 1E-06)) ? new List<List<KeyValuePair<Pt, int>>>
            {
                tilt,
                lean
            } : new List<List<KeyValuePair<Pt, int>>>
            {
                lean
            });
            List<double> tiers = new List<double>();
            foreach (double mult in new double[5]
            {
                1.0,
                1.5,
                2.0,
                3.0,
                4.0
            })
            {
                double len = c.Stub * mult;
                // Keeps multiples of c.Stub that stay within both the larger of 2·c.D and c.Stub,
                // and c.Cap. With Stub 4, D 5 and Cap 20 the limit is 10, so lengths 4, 6 and 8
                // are kept. If c.Stub exceeds c.Cap, no length is kept and the method returns
                // false.
                if (len <= Math.Max(2.0 * c.D, c.Stub) + 1E-09 && len <= c.Cap + 1E-09)
                {
                    tiers.Add(len);
                }
            }
            bool tight = c.O != null && c.O.OffPlants && c.O.CleanFirst;
            Ev cand = null;
            Ev tc = null;
            foreach (List<KeyValuePair<Pt, int>> ord in tierOrd)
            {
                foreach (double len2 in tiers)
                {
                    foreach (KeyValuePair<Pt, int> vs in ord)
                    {
                        Pt v = vs.Key;
                        Anc an = Extreme(t, v, centred: true);
                        double rl = an.R + len2;
                        // The bubble centre lies along v from the extreme anchor at the anchor's
                        // radius plus the stub length. The axis is vertical when v is at least as
                        // vertical as it is horizontal.
                        Ev r = EvalTag(c, t, an.X + v.X * rl, an.Y + v.Y * rl, an, (Math.Abs(v.Y) >= Math.Abs(v.X)) ? "v" : "h", new Head
                        {
                            Mode = "bend",
                            Side = vs.Value
                        }, c.SlackClose);
                        if (r.Clear && (!tight || r.L.Crowns == 0))
                        {
                            Commit(c, r, "stub");
                            return true;
                        }
                        if (r.Clear)
                        {
                            if (tc == null || r.L.Crowns < tc.L.Crowns)
                            {
                                tc = r;
                            }
                        }
                        else if (cand == null || r.Bad < cand.Bad)
                        {
                            cand = r;
                        }
                    }
                }
            }
            if (tc != null)
            {
                Commit(c, tc, "stub");
                return true;
            }
            // The last resort accepts a non-clear spot only when it has no hard hits on label or
            // leader, no cover and no range fault, and its depth stays below c.SlackClose +
            // 0.12·c.D.
            if (cand != null && cand.F.Hard == 0 && cand.L.Hard == 0 && cand.F.Cover == 0 && cand.Rng == 0 && cand.F.Depth < c.SlackClose + 0.12 * c.D)
            {
                Commit(c, cand, "stub, brushing a crown");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Curves are taken first, so their members cannot also be claimed by FindRows. Rows are
        /// stable-sorted largest first, and rest holds targets in neither, in input order.
        /// </summary>
        private static void SplitLines(Ctx c, List<Tgt> list, out List<Row> rows, out List<List<Tgt>> curves, out List<Tgt> rest)
        {
            curves = FindCurves(c, list);
            HashSet<Tgt> inLine = new HashSet<Tgt>();
            foreach (List<Tgt> av in curves)
            {
                foreach (Tgt t in av)
                {
                    inLine.Add(t);
                }
            }
            rows = FindRows(c, list.FindAll(t => !inLine.Contains(t)));
            foreach (Row r in rows)
            {
                foreach (Tgt m in r.Members)
                {
                    inLine.Add(m);
                }
            }
            G.StableSort(rows, (Row a, Row b) => b.Members.Count.CompareTo(a.Members.Count));
            rest = list.FindAll(t => !inLine.Contains(t));
        }

        /// <summary>
        /// Fan layout. Rows are placed before curves, larger rows first. Whatever those placements
        /// return is pooled with the targets that were never in a line. LayRails gets the pool
        /// first, and whatever it hands back goes to LaySameSide.
        /// </summary>
        private static void LayRowsThenRails(Ctx c, List<Tgt> list)
        {
            List<Row> rows;
            List<List<Tgt>> curves;
            List<Tgt> rest;
            SplitLines(c, list, out rows, out curves, out rest);
            List<Tgt> done = new List<Tgt>(rest);
            foreach (Row row in rows)
            {
                c.Check();
                done.AddRange(PlaceRow(c, row, "fan"));
            }
            foreach (List<Tgt> curve in curves)
            {
                c.Check();
                done.AddRange(PlaceCurve(c, curve, "fan"));
            }
            done = LayRails(c, done);
            LaySameSide(c, done, "same side (no rail within reach)");
        }

        /// <summary>
        /// Close layout. After rows and curves, blocks left over are grouped into bands and placed
        /// close, topmost band first. Non-block leftovers and anything the line placements returned
        /// then get stubs, most constrained first. What still fails goes to rails and then same
        /// side.
        /// </summary>
        private static void LayClose(Ctx c, List<Tgt> list)
        {
            List<Row> rows;
            List<List<Tgt>> curves;
            List<Tgt> rest;
            SplitLines(c, list, out rows, out curves, out rest);
            List<Row> bands = FindBands(c, rest.FindAll(t => t.Kind == "block"));
            Func<Row, double> topOf = delegate (Row r)
            {
                double top = double.NegativeInfinity;
                foreach (Tgt m in r.Members)
                {
                    top = Math.Max(top, m.Y);
                }
                return top;
            };
            // topOf is a band's highest member Y, and comparing b to a sorts bands with the larger
            // Y first.
            G.StableSort(bands, (Row a, Row b) => topOf(b).CompareTo(topOf(a)));
            List<Tgt> done = new List<Tgt>();
            foreach (Row row in rows)
            {
                c.Check();
                done.AddRange(PlaceRow(c, row, "close"));
            }
            foreach (List<Tgt> curve in curves)
            {
                c.Check();
                done.AddRange(PlaceCurve(c, curve, "close"));
            }
            foreach (Row band in bands)
            {
                c.Check();
                done.AddRange(PlaceRow(c, band, "close"));
            }
            List<Tgt> stubs = rest.FindAll(t => t.Kind != "block");
            stubs.AddRange(done);
            // Counts how many of the four vertical stub options at base length are clear before
            // any stub is placed. Sorting ascending lets targets with the fewest free options
            // claim space first.
            Func<Tgt, int> room = delegate (Tgt t)
            {
                int n = 0;
                foreach (KeyValuePair<Pt, int> vs in new KeyValuePair<Pt, int>[]
                {
                    new KeyValuePair<Pt, int>(new Pt(0.0, 1.0), 1),
                    new KeyValuePair<Pt, int>(new Pt(0.0, 1.0), -1),
                    new KeyValuePair<Pt, int>(new Pt(0.0, -1.0), 1),
                    new KeyValuePair<Pt, int>(new Pt(0.0, -1.0), -1)
                })
                {
                    Pt v = vs.Key;
                    Anc an = Extreme(t, v, centred: true);
                    double rl = an.R + c.Stub;
                    if (EvalTag(c, t, an.X + v.X * rl, an.Y + v.Y * rl, an, "v", new Head
                    {
                        Mode = "bend",
                        Side = vs.Value
                    }, c.SlackClose).Clear)
                    {
                        n++;
                    }
                }
                return n;
            };
            List<KeyValuePair<Tgt, int>> order = stubs.ConvertAll(t => new KeyValuePair<Tgt, int>(t, room(t)));
            G.StableSort(order, (KeyValuePair<Tgt, int> a, KeyValuePair<Tgt, int> b) => a.Value.CompareTo(b.Value));
            List<Tgt> leftover = new List<Tgt>();
            foreach (KeyValuePair<Tgt, int> ox in order)
            {
                c.Check();
                if (!PlaceStub(c, ox.Key))
                {
                    leftover.Add(ox.Key);
                }
            }
            LaySameSide(c, LayRails(c, leftover), "same side (no stub or rail within reach)");
        }

        /// <summary>
        /// Linear search by Key. An unknown key falls back to the first layout rather than failing.
        /// </summary>
        internal static Layout ByKey(string key)
        {
            foreach (Layout L3 in Layouts)
            {
                if (L3.Key == key)
                {
                    return L3;
                }
            }
            return Layouts[0];
        }

        /// <summary>
        /// Same fallback as ByKey, but matching on Id.
        /// </summary>
        internal static Layout ById(string id)
        {
            foreach (Layout L2 in Layouts)
            {
                if (L2.Id == id)
                {
                    return L2;
                }
            }
            return Layouts[0];
        }

        /// <summary>
        /// Runs one Sketch pass and logs its elapsed time under a label that says whether areas
        /// were gathered as one planting or one by one.
        /// </summary>
        internal static List<TTag> Gather(Ctx c, List<TTag> baseTags, bool offPlants, out int nStacks, out int nCrowded, out int nLeft, bool areaMass = true)
        {
            System.Diagnostics.Stopwatch sg = System.Diagnostics.Stopwatch.StartNew();
            List<TTag> r = new Sketch(c, offPlants) { AreaMass = areaMass }.Run(baseTags, out nStacks, out nCrowded, out nLeft);
            Tm(areaMass ? "gather (as a planting)" : "gather (areas one by one)", sg.ElapsedMilliseconds);
            return r;
        }

        /// <summary>
        /// One step of the cache-key hash: xor in the value, multiply with wrap-around, then fold
        /// the high bits down with an unsigned shift so later inputs affect every bit.
        /// </summary>
        private static long JMix(long h, long v)
        {
            h ^= v;
            h *= unchecked((long)0x9E3779B97F4A7C15UL);
            h ^= (long)((ulong)h >> 29);
            return h;
        }

        /// <summary>
        /// Returns the cached judgement for a tag at its exact position and leader, computing it
        /// with JFill on a miss. The cache is rebuilt when absent, when c.NoBubble has become a
        /// different list, or once it holds JKeepMax spots. XB and XS snapshot the bubbles and
        /// segments whose owner starts with "x#" at rebuild time.
        /// </summary>
        private static JSpot JLook(Ctx c, TTag n, Bub fp, double x0, double y0, double x1, double y1, double e)
        {
            JKeep k = c.JudgeKeep as JKeep;
            if (k == null || !ReferenceEquals(k.NoBubble, c.NoBubble) || k.Count >= JKeepMax)
            {
                k = new JKeep
                {
                    NoBubble = c.NoBubble,
                    XB = c.Bubbles.L.FindAll(b => b.Owner != null && b.Owner.StartsWith("x#", StringComparison.Ordinal)),
                    XS = c.Segs.L.FindAll(s => s.Owner != null && s.Owner.StartsWith("x#", StringComparison.Ordinal))
                };
                c.JudgeKeep = k;
            }
            List<Pt> L = n.Leader;
            // The key mixes the bit patterns of the position, the id's hash, the target's identity
            // hash and every leader point. Equal keys can still collide, so each bucket is a
            // linked chain checked by JFind.
            long key = 17L;
            key = JMix(key, BitConverter.DoubleToInt64Bits(n.X));
            key = JMix(key, BitConverter.DoubleToInt64Bits(n.Y));
            key = JMix(key, n.Id == null ? 0 : n.Id.GetHashCode());
            key = JMix(key, RuntimeHelpers.GetHashCode(n.Target));
            for (int i = 0; i < L.Count; i++)
            {
                key = JMix(key, BitConverter.DoubleToInt64Bits(L[i].X));
                key = JMix(key, BitConverter.DoubleToInt64Bits(L[i].Y));
            }
            JSpot head;
            k.Spots.TryGetValue(key, out head);
            JSpot hit = JFind(head, n, L);
            if (hit != null)
                return hit;
            JSpot sp = new JSpot
            {
                Id = n.Id,
                T = n.Target,
                X = n.X,
                Y = n.Y,
                L = new double[2 * L.Count]
            };
            for (int i = 0; i < L.Count; i++)
            {
                sp.L[2 * i] = L[i].X;
                sp.L[2 * i + 1] = L[i].Y;
            }
            // JFill runs outside the lock. The bucket is re-read under the lock, and if an equal
            // spot was stored meanwhile, that spot is returned and this one is discarded, so a
            // chain never holds two equal spots.
            JFill(c, k, sp, n, fp, x0, y0, x1, y1, e);
            lock (k)
            {
                JSpot now;
                k.Spots.TryGetValue(key, out now);
                JSpot again = JFind(now, n, L);
                if (again != null)
                    return again;
                sp.Next = now;
                k.Spots[key] = sp;
                k.Count++;
            }
            return sp;
        }

        /// <summary>
        /// Walks a bucket chain for a spot with the same target object, id, and bit-identical
        /// position and leader points. Bit comparison treats 0.0 and −0.0 as different and a NaN as
        /// equal to itself.
        /// </summary>
        private static JSpot JFind(JSpot head, TTag n, List<Pt> L)
        {
            for (JSpot sp = head; sp != null; sp = sp.Next)
            {
                if (!ReferenceEquals(sp.T, n.Target) || sp.L.Length != 2 * L.Count)
                    continue;
                if (!string.Equals(sp.Id, n.Id, StringComparison.Ordinal))
                    continue;
                if (BitConverter.DoubleToInt64Bits(sp.X) != BitConverter.DoubleToInt64Bits(n.X)
                    || BitConverter.DoubleToInt64Bits(sp.Y) != BitConverter.DoubleToInt64Bits(n.Y))
                    continue;
                bool same = true;
                for (int i = 0; i < L.Count && same; i++)
                {
                    same = BitConverter.DoubleToInt64Bits(sp.L[2 * i]) == BitConverter.DoubleToInt64Bits(L[i].X)
                        && BitConverter.DoubleToInt64Bits(sp.L[2 * i + 1]) == BitConverter.DoubleToInt64Bits(L[i].Y);
                }
                if (same)
                    return sp;
            }
            return null;
        }

        /// <summary>
        /// Sets First to the earliest failing check, or −1 if none fails: 2 for a keep-off area
        /// touched by the bubble (inside, or nearer than c.Gap) or crossed by the leader, 3 for a
        /// bubble centre inside a no-bubble area, 4 for overlap with a crown near the box. Checks
        /// stop at the first failure, and the later fields are filled only when all pass.
        /// </summary>
        private static void JFill(Ctx c, JKeep k, JSpot sp, TTag n, Bub fp, double x0, double y0, double x1, double y1, double e)
        {
            List<Pt> L = n.Leader;
            int first = -1;
            foreach (Pt[] ax in c.KeepOff)
            {
                if (G.PointInPoly(fp.X, fp.Y, ax) || G.GapPoly(fp, ax) < c.Gap) { first = 2; break; }
            }
            if (first < 0 && c.NoBubble != null)
            {
                foreach (Pt[] key in c.NoBubble)
                {
                    if (G.PointInPoly(fp.X, fp.Y, key)) { first = 3; break; }
                }
            }
            if (first < 0)
            {
                foreach (Pt[] area in c.KeepOff)
                {
                    for (int i = 0; i + 1 < L.Count; i++)
                    {
                        if (G.SegHitsPoly(L[i], L[i + 1], area))
                        {
                            first = 2; break;
                        }
                    }
                    if (first >= 0) break;
                }
            }
            if (first < 0)
            {
                foreach (Crown cw in NearC(c, x0, y0, x1, y1))
                {
                    if (G.GapCircle(fp, cw.X, cw.Y, cw.R) < 0.0) { first = 4; break; }
                }
            }
            sp.First = first;
            if (first >= 0)
                return;
            sp.Crowns = LeaderHits(c, L, n.Target).Crowns;
            double wx0 = x0 - e;
            double wy0 = y0 - e;
            double wx1 = x1 + e;
            double wy1 = y1 + e;
            // BAll records a hit against any snapshot bubble. BCells also requires that bubble to
            // be filed in c.GB cells over the box widened by e. The scan stops at the first hit
            // that sets BCells, so BAll can be true while BCells is false.
            foreach (Bub b in k.XB)
            {
                bool hit = G.GapBub(fp, b) < 0.0;
                for (int i = 0; i + 1 < L.Count && !hit; i++)
                {
                    if (G.GapSeg(b, L[i], L[i + 1]) < 0.0)
                        hit = true;
                }
                if (hit)
                {
                    sp.BAll = true;
                    if (c.GB.FiledIn(b, wx0, wy0, wx1, wy1))
                    {
                        sp.BCells = true;
                        break;
                    }
                }
            }
            // Segments are looked up over the union of the box and the leader's own bounds, since
            // a long leader can reach beyond the box.
            BoxD lb = G.BBoxOf(L, 0.0);
            double sx0 = Math.Min(x0, lb.X0);
            double sy0 = Math.Min(y0, lb.Y0);
            double sx1 = Math.Max(x1, lb.X1);
            double sy1 = Math.Max(y1, lb.Y1);
            foreach (Seg s in k.XS)
            {
                bool hit2 = G.GapSeg(fp, s.A, s.B) < 0.0;
                for (int i = 0; i + 1 < L.Count && !hit2; i++)
                {
                    // The flag tells SegMeets whether this is the leader's last segment.
                    if (SegMeets(c, L[i], L[i + 1], i + 2 == L.Count, s, stacked: false))
                        hit2 = true;
                }
                if (hit2)
                {
                    sp.SAll = true;
                    if (c.GS.FiledIn(s, sx0, sy0, sx1, sy1))
                    {
                        sp.SCells = true;
                        break;
                    }
                }
            }
            sp.Cov = MostCovered(c, fp, n.Id);
        }

        /// <summary>
        /// Chooses between the two hit flags from JFill. When the full-list and cell-filed results
        /// agree, that value is the answer. When they differ, NearIsAll on the same window decides
        /// which one applies. A bubble result that comes out false falls through to the segment
        /// check.
        /// </summary>
        private static bool JXHit(Ctx c, JSpot sp, double x0, double y0, double x1, double y1, double e, BoxD lb)
        {
            if (sp.BAll != sp.BCells)
            {
                if (c.GB.NearIsAll(x0 - e, y0 - e, x1 + e, y1 + e) ? sp.BAll : sp.BCells)
                {
                    return true;
                }
            }
            else if (sp.BAll)
            {
                return true;
            }
            if (sp.SAll != sp.SCells)
            {
                double wx0 = Math.Min(x0, lb.X0);
                double wy0 = Math.Min(y0, lb.Y0);
                double wx1 = Math.Max(x1, lb.X1);
                double wy1 = Math.Max(y1, lb.Y1);
                if (!c.GS.NearIsAll(wx0, wy0, wx1, wy1))
                {
                    return sp.SCells;
                }
                return sp.SAll;
            }
            return sp.SAll;
        }

        /// <summary>
        /// PlantsNew below zero means not yet computed. The count is computed once per cached spot
        /// and reused afterwards.
        /// </summary>
        private static int JPlants(Ctx c, JSpot sp, TTag n)
        {
            if (sp.PlantsNew < 0)
                sp.PlantsNew = PlantsCrossed(c, n.Leader, n.Target);
            return sp.PlantsNew;
        }

        /// <summary>
        /// Moves the arrow end of eligible area-tag leaders to the point on the area's rings level
        /// with the shoulder, making the last leg horizontal. A move is kept only if the judged
        /// result has no touches, no more tightness, crosses no more plants or areas, and does not
        /// lose lane clearance, and ApplyNoWorse accepts it. Returns how many tags were moved.
        /// </summary>
        internal static int LevelPass(Ctx c, List<TTag> tags)
        {
            int swung = 0;
            for (int ti = 0; ti < tags.Count; ti++)
            {
                TTag n = tags[ti];
                if (!Movable(n) || n.Target.Kind != "area" || n.Leader.Count < 3)
                    continue;
                List<Pt[]> rings = n.Target.Poly ?? (n.Target.Src != null ? n.Target.Src.Rings : null);
                if (rings == null || rings.Count == 0)
                    continue;
                Pt tip = n.Leader[0];
                Pt shoulder = n.Leader[n.Leader.Count - 2];
                Pt land = n.Leader[n.Leader.Count - 1];
                // The first leg from tip to shoulder must already be horizontal within 1e-6·c.M. A
                // landing within 0.02·c.HH of the shoulder's height is already level enough to
                // skip.
                if (Math.Abs(tip.Y - shoulder.Y) > 1E-06 * c.M)
                    continue;
                if (Math.Abs(land.Y - shoulder.Y) < 0.02 * c.HH)
                    continue;
                TRow row = RowOf(c, n);
                bool stacked = IsStacked(n);
                // An unstacked tag is only worth levelling when it belongs to a row whose
                // shoulder-to-landing leg is not already square.
                if (!stacked && (row == null || TidyRows.Square(row, shoulder, land)))
                    continue;
                c.Check();
                Anc level = LevelArrow(c, rings, shoulder);
                if (level == null)
                    continue;
                Pt lev = new Pt(level.X, level.Y);
                // For a tag in a row, the new landing must keep the row square, otherwise the move
                // is skipped.
                if (row != null && !TidyRows.Square(row, shoulder, lev))
                    continue;
                TTag try2 = n.Clone();
                try2.Anchor = level;
                try2.Leader = new List<Pt>(n.Leader);
                try2.Leader[try2.Leader.Count - 1] = lev;
                try2.How = n.How + "; the arrow moved to its landing's level";
                // Both the current and the moved tag are judged against the same snapshot of every
                // tag's bubble and the current leader's crown count, so the two scores can be
                // compared.
                List<Bub> olds = tags.ConvertAll(t => BubAt(c, t.X, t.Y, t.Id));
                int lc = LeaderHits(c, n.Leader, n.Target).Crowns;
                Cand cur = Judge(c, tags, olds, ti, n, lc, n.Leader);
                Cand alt = Judge(c, tags, olds, ti, try2, lc, n.Leader);
                if (alt == null || alt.Touch > 0)
                    continue;
                if (alt.Tight > ((cur != null) ? cur.Tight : 0))
                    continue;
                if (PlantsCrossed(c, try2.Leader, try2.Target) > PlantsCrossed(c, n.Leader, n.Target))
                    continue;
                if (AreasOf(c, try2) > AreasOf(c, n))
                    continue;
                if (ClearOfLanes(c, tags, olds, ti, n) && !ClearOfLanes(c, tags, olds, ti, try2))
                    continue;
                if (ApplyNoWorse(c, tags, ti, try2))
                    swung++;
            }
            return swung;
        }
    }
}
