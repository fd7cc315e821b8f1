using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Lay
{
    /// <summary>
    /// A pattern that takes several lengths of one width, in fixed shares of the pieces by count,
    /// and lays them in rows whose starts are offset so that the ends spread along the site.
    /// No joint comes closer than 100 mm to a joint in the row before.
    /// </summary>
    public static class RandomLength
    {
        public const string PatternName = "Random Length";
        public const string SharesField = "rl_shares";
        public const double JointClear = 100; // mm
        public const int BlockRows = 8;
        public const double LeastRun = 10; // mm — sizes are whole to this (1 cm)
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static bool Is(string patternName)
        { return string.Equals((patternName ?? "").Trim(), PatternName, StringComparison.OrdinalIgnoreCase); }

        static string N(double v) { return (Math.Round(v * LeastRun) / LeastRun).ToString("0.#", Inv); }

        /// <summary>"160×50×8 + 120×50×8" → width 50, lengths 160 and 120.</summary>
        public static bool ReadPack(string label, out double width,
            out List<double> lengths, out double thick, out bool sameWidth)
        {
            width = thick = 0;
            lengths = new List<double>();
            sameWidth = true;
            var parts = SizeSets.Parts(label);
            if (parts.Count == 0) return false;
            foreach (var p in parts)
            {
                double a, b, t;
                if (!SizeSets.ReadPart(p, out a, out b, out t)) return false;
                double le = Math.Max(a, b), w = Math.Min(a, b);
                // The first part sets the width; later parts more than 2 mm off clear sameWidth
                // but still add their length.
                if (width <= 0) width = w;
                else if (Math.Abs(w - width) > 2) sameWidth = false;
                if (thick <= 0 && t > 0) thick = t;
                lengths.Add(le);
            }
            // Lengths are returned longest first, whatever order the label gives.
            lengths = lengths.OrderByDescending(x => x).ToList();
            return true;
        }

        public static string PackLabel(double width, IEnumerable<double> lengths, double thick)
        {
            return string.Join(" + ", (lengths ?? new double[0])
                .Distinct().OrderByDescending(x => x)
                .Select(l => N(l) + "×" + N(width) + (thick > 0 ? "×" + N(thick) : "")).ToArray());
        }

        /// <summary>Shares as whole percentages summing to 100.</summary>
        public static int[] EvenShares(int n)
        {
            if (n <= 0) return new int[0];
            var s = Enumerable.Repeat(100 / n, n).ToArray();
            // The rounding remainder goes to the last share: for 3 sizes, 33, 33, 34.
            s[n - 1] += 100 - s.Sum();
            return s;
        }

        public static string SharesText(IList<int> shares)
        {
            return shares == null ? "" : string.Join(",", shares.Select(x => x.ToString(Inv)).ToArray());
        }

        public static string PackSignature(LaySpec s)
        {
            if (s == null || s.Sizes == null || s.Sizes.Length == 0) return "";
            var parts = s.Sizes.Select(z => N(Math.Max(z[0], z[1]))).ToArray();
            var sh = s.Shares != null && s.Shares.Length == s.Sizes.Length ? s.Shares : EvenShares(s.Sizes.Length);
            return string.Join("-", parts) + "/" + string.Join("-", sh.Select(x => x.ToString(Inv)).ToArray());
        }

        public static string PackWords(string signature)
        {
            if (string.IsNullOrEmpty(signature)) return "";
            var bits = signature.Split('/');
            var l = string.Join(", ", bits[0].Split('-'));
            return bits.Length > 1 ? l + " by count " + string.Join(" / ", bits[1].Split('-')) + " %" : l;
        }

        public static int[] ParseShares(string text, int n)
        {
            if (n <= 0) return new int[0];
            var parts = new List<int>();
            foreach (var t in (text ?? "").Split(','))
            {
                int v;
                if (int.TryParse(t.Trim(), NumberStyles.Integer, Inv, out v) && v >= 0) parts.Add(v);
            }
            // Anything but exactly n non-negative shares that sum to 100 falls back to even
            // shares; unparsable entries are dropped, which changes the count.
            if (parts.Count != n || parts.Sum() != 100) return EvenShares(n);
            return parts.ToArray();
        }

        public static List<VariantRule> Rules(string label, IList<int> shares = null)
        {
            var rules = new List<VariantRule>();
            double width, thick; List<double> lengths; bool same;
            if (!ReadPack(label, out width, out lengths, out thick, out same) || lengths.Count < 2)
            {
                rules.Add(new VariantRule("todo",
                    "Random Length takes two lengths or more of one width: tick them under Lengths.", null));
                return rules;
            }
            if (!same)
                rules.Add(new VariantRule("bad",
                    "Random Length is one width: every length must be " + N(width) + " wide.", "Random Length of more than one width") { Field = "size" });
            if (lengths.Distinct().Count() != lengths.Count)
                rules.Add(new VariantRule("bad", "Each length once.", "a length twice") { Field = "size" });
            // A null share list counts as 100 so that even shares are assumed.
            int total = shares == null ? 100 : shares.Sum();
            if (total != 100)
                rules.Add(new VariantRule("bad", "The shares make " + total.ToString(Inv) + " %, not 100.", "shares not 100") { Field = "size" });
            if (rules.Count == 0)
                rules.Add(new VariantRule("ok", N(width) + " wide in " + string.Join(", ", lengths.Select(N).ToArray())
                    + " · by count " + string.Join(" / ", (shares ?? EvenShares(lengths.Count)).Select(x => x.ToString(Inv) + " %").ToArray()) + ".", null) { Field = "size" });
            return rules;
        }

        /// <summary>Pieces to a square metre by count: one square metre over the width times
        /// the length the shares average to.</summary>
        public static double PiecesPerM2(double width, IList<double> lengths, IList<int> shares)
        {
            if (width <= 0 || lengths == null || lengths.Count == 0) return 0;
            var sh = shares != null && shares.Count == lengths.Count ? shares : EvenShares(lengths.Count);
            double avg = 0;
            // The share-weighted mean length: 160 and 120 at 50/50 average 140, so a width of 50
            // gives 1e6 / 7000 ≈ 142.9 pieces.
            for (int i = 0; i < lengths.Count; i++) avg += lengths[i] * sh[i] / 100.0;
            return avg <= 0 ? 0 : 1e6 / (width * avg);
        }

        // ---- the block, seeded: the same pack, width, seed and joint gives ----------
        // the same laying every time.
        sealed class Made { public List<double[]> Rects; public LayPt A, B; }
        static readonly Dictionary<string, Made> _made = new Dictionary<string, Made>(StringComparer.Ordinal);
        static readonly object _gate = new object();

        /// <summary>A block of BlockRows rows of joints 100 mm apart, rows offset by
        /// whatever round number keeps them that way, ends spread along the site.</summary>
        public static List<double[]> Block(double width, double[] lengths, int[] shares,
            int seed, double j, out LayPt A, out LayPt B)
        {
            A = new LayPt(1, 0); B = new LayPt(0, 1);
            if (width <= 0 || lengths == null || lengths.Length == 0) return new List<double[]>();
            string key = Key(width, lengths, shares, seed, j);
            Made m;
            // The cache is read under the lock, but the block is made outside it, so two callers
            // may both build the same key; the later store wins and both results are equal for a
            // given key.
            lock (_gate) { if (_made.TryGetValue(key, out m)) { A = m.A; B = m.B; return m.Rects; } }
            m = new Made { Rects = MakeBlock(width, lengths, shares, seed, j, out A, out B), A = A, B = B };
            lock (_gate)
            {
                // The cache is bounded by emptying it completely once it passes 64 entries.
                if (_made.Count > 64) _made.Clear();
                _made[key] = m;
            }
            return m.Rects;
        }

        static string Key(double width, double[] lengths, int[] shares, int seed, double j)
        {
            return string.Join("|", width.ToString("R", Inv),
                string.Join(",", lengths.Select(x => x.ToString("R", Inv)).ToArray()),
                SharesText(shares ?? new int[0]), seed.ToString(Inv), j.ToString("R", Inv));
        }

        /// <summary>Part of the key too — a spec's size is its longest piece, and two
        /// packs of the same width must not be mistaken for one another.</summary>
        public static string Hash(LaySpec s)
        {
            if (s == null || s.Sizes == null || s.Sizes.Length == 0) return "00000000";
            // The width is taken from the first size only and the joint is fixed at 0, so the hash
            // depends on pack, shares and seed alone.
            string key = Key(Math.Min(s.Sizes[0][0], s.Sizes[0][1]),
                s.Sizes.Select(z => Math.Max(z[0], z[1])).ToArray(), s.Shares, s.Seed, 0);
            uint h = 2166136261; // FNV-1a
            // 32-bit FNV-1a over the UTF-16 chars of the key; the multiply wraps because uint
            // arithmetic is unchecked by default.
            foreach (char ch in key) { h = (h ^ ch) * 16777619u; }
            return h.ToString("x8");
        }

        sealed class Rng
        {
            uint _s;
            public Rng(int seed, int stream)
            {
                // The seed and stream are mixed in 64-bit arithmetic and truncated to 32 bits; a
                // zero state would make xorshift return zero forever, hence the guard.
                _s = unchecked((uint)(seed * 747796405 + stream * 2891336453L + 1));
                if (_s == 0) _s = 1;
                Next(); Next(); // warm it up
            }
            public uint Next() { _s ^= _s << 13; _s ^= _s >> 17; _s ^= _s << 5; return _s; }
            /// <summary>
            /// The top 24 bits of the state give a value in [0, 1) with steps of 1/16777216, so U()
            /// never reaches 1.
            /// </summary>
            public double U() { return (Next() >> 8) / 16777216.0; }
        }

        static int Pick(Rng r, IList<int> shares)
        {
            double T = shares.Sum(); if (T <= 0) return 0;
            double pick = r.U() * T;
            for (int i = 0; i < shares.Count; i++)
            {
                // Cumulative selection: with shares 60 and 40, a pick below 60 gives index 0; the
                // trailing return covers rounding at the top end.
                if (pick < shares[i]) return i;
                pick -= shares[i];
            }
            return shares.Count - 1;
        }

        static List<double[]> MakeBlock(double width, double[] lengths, int[] shares,
            int seed, double j, out LayPt A, out LayPt B)
        {
            var rects = new List<double[]>();
            A = new LayPt(1, 0); B = new LayPt(0, 1);
            int n = lengths.Length;
            int[] sh = shares != null && shares.Length == n && shares.Sum() > 0 ? shares : EvenShares(n);
            double[] pitch = lengths.Select(l => l + j).ToArray(); // the catalogue length plus the joint
            double dy = width + j;

            // the first row: whole sizes, at least ten of the longest long
            var rng = new Rng(seed, 0);
            var row = new List<int>(); double P = 0;
            // The first row fixes the period P of the whole block: at least ten times the longest
            // pitch and at least two pieces. With pitches 160 and 120 plus a 3 mm joint, P reaches
            // at least 1630 before the loop stops.
            while (P < LeastRun * pitch.Max() || row.Count < 2)
            {
                int i = Pick(rng, sh); row.Add(i); P += pitch[i];
            }
            var seqs = new List<List<int>> { row };
            var offs = new List<double> { 0 };
            var reach = Reach(P, pitch);
            for (int week = 1; week < BlockRows; week++)
            {
                var prev = Joints(seqs[week - 1], pitch, offs[week - 1], P);
                // The last row is also checked against the first, because the block repeats upward
                // and its top row sits against the next block's first row.
                if (week == BlockRows - 1) prev.AddRange(Joints(seqs[0], pitch, offs[0], P));
                List<int> seq = null; double off = 0;

                // first, a start of the row's own that nothing comes within 100 of
                var rngO = new Rng(seed, week * 97);
                for (int t = 0; t < 40 && seq == null; t++)
                {
                    // Starts are whole millimetres in [0, P); a start is tried only if it is
                    // itself clear of every joint in the row below.
                    off = Math.Floor(rngO.U() * P);
                    if (!Clear(off, prev, P)) continue;
                    seq = RowAvoiding(rngO, sh, pitch, P, off, prev, reach);
                }
                // otherwise build a row of that many pieces, the clearest start we find
                if (seq == null)
                {
                    double best = -1; List<int> bestSeq = null; double bestOff = 0;
                    for (int t = 0; t < 24; t++)
                    {
                        var trial = Fill(rngO, sh, pitch, P); if (trial == null) continue;
                        double o = Math.Floor(rngO.U() * P);
                        double g = MinGap(Joints(trial, pitch, o, P), prev, P);
                        if (g > best) { best = g; bestSeq = trial; bestOff = o; }
                    }
                    // If no trial closes exactly, the first row is reused at offset zero, so the
                    // block still fills every row, but joints may then come closer than
                    // JointClear.
                    seq = bestSeq ?? row; off = bestSeq == null ? 0 : bestOff;
                }
                seqs.Add(seq); offs.Add(off);
            }

            // lay it: each bay its own rectangle, the solver draws it back as one
            for (int week = 0; week < seqs.Count; week++)
            {
                double x = offs[week];
                foreach (int i in seqs[week])
                {
                    rects.Add(new double[] { x, week * dy, x + pitch[i], (week + 1) * dy, i });
                    x += pitch[i];
                }
            }
            A = new LayPt(P, 0);
            B = new LayPt(0, seqs.Count * dy);
            return rects;
        }

        /// <summary>Which rounded lengths the sizes can make up exactly, so a row is only
        /// extended where the rest can still be closed.</summary>
        static bool[] Reach(double P, double[] pitch)
        {
            // Lengths are counted in tenths of a millimetre, so a pitch of 163 becomes 1630;
            // reach[t] is true when some multiset of pitches sums exactly to t tenths.
            int T = (int)Math.Round(P * LeastRun);
            var px = pitch.Select(p => (int)Math.Round(p * LeastRun)).ToArray();
            var reach = new bool[T + 1]; reach[0] = true;
            for (int t = 1; t <= T; t++)
                foreach (int p in px) { if (p > 0 && p <= t && reach[t - p]) { reach[t] = true; break; } }
            return reach;
        }

        static bool Clear(double x, IList<double> avoid, double P)
        {
            foreach (double t in avoid)
            {
                // Distance is measured around the period: with P = 1630, joints at 20 and 1600 are
                // 50 apart, not 1580.
                double d = Math.Abs(x - t) % P; d = Math.Min(d, P - d);
                if (d < JointClear) return false;
            }
            return true;
        }

        /// <summary>A row that meets the micro-phase P exactly, nothing short of JointClear in
        /// catalogue sizes — backtracking, so a greedy start that dead-ends is not final.</summary>
        static List<int> RowAvoiding(Rng rng, IList<int> sh, double[] pitch, double P,
            double off, IList<double> avoid, bool[] reach)
        {
            var seq = new List<int>(); int budget = 20000;
            Func<double, bool> go = null;
            go = delegate (double x)
            {
                // 0.01 mm is the closing tolerance, well below the 0.1 mm grid the lengths are
                // rounded to.
                if (Math.Abs(x - P) < 0.01) return true;
                // The budget is shared by the whole search, so a hopeless start gives up after
                // about 20000 calls instead of backtracking without end.
                if (--budget < 0) return false;
                foreach (int k in Order(rng, sh))
                {
                    double nx = x + pitch[k];
                    if (nx > P + 0.01) continue;
                    int left = (int)Math.Round((P - nx) * LeastRun);
                    // Only steps whose remainder can still be closed exactly are taken, which
                    // prunes dead ends before recursing.
                    if (left < 0 || left >= reach.Length || !reach[left]) continue;
                    // The final joint at P coincides with the row's own start, which was checked
                    // before the search, so it is not checked again.
                    if (nx < P - 0.01 && !Clear(((off + nx) % P + P) % P, avoid, P)) continue;
                    seq.Add(k); if (go(nx)) return true; seq.RemoveAt(seq.Count - 1);
                }
                return false;
            };
            return go(0) ? seq : null;
        }

        static List<int> Order(Rng rng, IList<int> sh)
        {
            var left = Enumerable.Range(0, sh.Count).ToList(); var o = new List<int>();
            while (left.Count > 0)
            {
                var w = left.Select(i => sh[i] > 0 ? sh[i] : 1).ToList();
                // A weighted order without repeats; a zero share gets weight 1 so every size is
                // still tried as a fallback when backtracking.
                int k = Pick(rng, w); o.Add(left[k]); left.RemoveAt(k);
            }
            return o;
        }

        /// <summary>A row running P exactly — a run of picked sizes, then the fewest pieces
        /// that close the rest, put in at random places; or none if it cannot be closed.</summary>
        static List<int> Fill(Rng rng, IList<int> sh, double[] pitch, double P)
        {
            var s = new List<int>(); double x = 0;
            double big = pitch.Max();
            // Picked pieces stop while more than two longest pitches remain, leaving Exact a short
            // rest to close.
            while (P - x > 2 * big) { int i = Pick(rng, sh); s.Add(i); x += pitch[i]; }
            var last = Exact(P - x, pitch); if (last == null) return null;
            // The closing pieces are scattered through the row so they do not all bunch at its
            // end.
            foreach (int k in last) s.Insert((int)(rng.U() * (s.Count + 1)), k);
            return s;
        }

        /// <summary>Fewest pieces that run exactly the rest — dynamic programme.</summary>
        static List<int> Exact(double rest, double[] pitch)
        {
            int T = (int)Math.Round(rest * LeastRun);
            if (T == 0) return new List<int>();
            // Rests above 400000 tenths (40 m) are refused to bound the size of the tables.
            if (T < 0 || T > 400000) return null;
            var px = pitch.Select(p => (int)Math.Round(p * LeastRun)).ToArray();
            var best = new int[T + 1]; var from = new int[T + 1];
            for (int t = 1; t <= T; t++) { best[t] = int.MaxValue; from[t] = -1; }
            for (int t = 1; t <= T; t++)
                for (int i = 0; i < px.Length; i++)
                    if (px[i] > 0 && px[i] <= t && best[t - px[i]] != int.MaxValue && best[t - px[i]] + 1 < best[t])
                    { best[t] = best[t - px[i]] + 1; from[t] = i; }
            if (from[T] < 0) return null;
            var seq = new List<int>(); int rem = T;
            // Walking back through from[] gives one piece per step; the result is sorted by
            // nothing, and Fill shuffles it in.
            while (rem > 0) { seq.Add(from[rem]); rem -= px[from[rem]]; }
            return seq;
        }

        static List<double> Joints(List<int> seq, double[] pitch, double off, double P)
        {
            var j = new List<double>(); double x = off;
            // Joint positions are taken modulo P and kept in [0, P) even for a negative offset.
            foreach (int i in seq) { j.Add(((x % P) + P) % P); x += pitch[i]; }
            return j;
        }

        /// <summary>The smallest distance in mm between two sets of joints, around the period P.</summary>
        public static double MinGap(IList<double> a, IList<double> b, double P)
        {
            double worst = double.MaxValue;
            foreach (double p in a) foreach (double q in b)
            {
                double d = Math.Abs(p - q) % P; d = Math.Min(d, P - d);
                if (d < worst) worst = d;
            }
            return worst;
        }
    }

    /// <summary>
    /// A breakdown by size: for each size label, the pieces and how many of them are cut.
    /// </summary>
    public static class SetCount
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>"500×250=12/2000;550×250=3/256" → two quantities per size: pieces and cuts.</summary>
        public static Dictionary<string, long[]> Read(string text)
        {
            var d = new Dictionary<string, long[]>(StringComparer.OrdinalIgnoreCase);
            AddInto(d, text, +1);
            return d;
        }

        public static string Write(IDictionary<string, long[]> d)
        {
            if (d == null || d.Count == 0) return "";
            // Sizes with no pieces are left out of the text.
            return string.Join(";", d.Where(kv => kv.Value != null && kv.Value[0] > 0)
                .Select(kv => kv.Key + "=" + kv.Value[0].ToString(Inv) + "/" + kv.Value[1].ToString(Inv)).ToArray());
        }

        /// <summary>Add (+1) or take back (-1) what one set counted. A size whose pieces
        /// drop to nothing or below is removed.</summary>
        public static void AddInto(Dictionary<string, long[]> d, string text, int sign)
        {
            if (d == null || string.IsNullOrWhiteSpace(text)) return;
            foreach (string p in text.Split(';'))
            {
                int eq = p.LastIndexOf('=');
                // Entries with no label before '=' are skipped; a bad piece count skips the entry,
                // a bad cut count leaves cuts at 0.
                if (eq <= 0) continue;
                string label = p.Substring(0, eq).Trim();
                var nums = p.Substring(eq + 1).Split('/');
                long pieces, cuts = 0;
                if (!long.TryParse(nums[0], NumberStyles.Integer, Inv, out pieces)) continue;
                if (nums.Length > 1) long.TryParse(nums[1], NumberStyles.Integer, Inv, out cuts);
                long[] v; if (!d.TryGetValue(label, out v)) d[label] = v = new long[2];
                v[0] += sign * pieces; v[1] += sign * cuts;
                // Removal happens after adding, so taking back more than was counted drops the
                // size rather than leaving a negative count.
                if (v[0] <= 0) d.Remove(label);
            }
        }

        /// <summary>Sum of two breakdowns.</summary>
        public static string Add(string a, string b)
        {
            if (string.IsNullOrEmpty(a)) return b ?? "";
            if (string.IsNullOrEmpty(b)) return a;
            var d = Read(a); AddInto(d, b, +1);
            return Write(d);
        }

        /// <summary>Pieces put out to a mix in their shares, by largest remainder, so the mix sums
        /// to the pieces the area really takes — never more.</summary>
        public static string Of(IList<string> labels, IList<long[]> byRole, long pieces, long cut)
        {
            if (labels == null || byRole == null || labels.Count == 0) return "";
            int n = Math.Min(labels.Count, byRole.Count);
            var shares = Spread(pieces, Enumerable.Range(0, n).Select(i => (double)byRole[i][0]).ToArray());
            var lengths = Spread(cut, Enumerable.Range(0, n).Select(i => (double)byRole[i][1]).ToArray());
            var d = new Dictionary<string, long[]>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < n; i++)
            {
                long[] v; if (!d.TryGetValue(labels[i], out v)) d[labels[i]] = v = new long[2];
                v[0] += shares[i];
                // Cuts are capped at the pieces given to that size, as one piece can be cut only
                // once in this count.
                v[1] += Math.Min(lengths[i], shares[i]);
            }
            return Write(d);
        }

        public static long[] Spread(long total, double[] weights)
        {
            var r = new long[weights.Length];
            double W = weights.Sum();
            if (total <= 0 || W <= 0) return r;
            var rem = new List<KeyValuePair<int, double>>();
            long acc = 0;
            for (int i = 0; i < weights.Length; i++)
            {
                double want = total * weights[i] / W;
                r[i] = (long)Math.Floor(want);
                acc += r[i];
                rem.Add(new KeyValuePair<int, double>(i, want - r[i]));
            }
            foreach (var x in rem.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key))
            {
                // Floors can only fall short of the total, so the largest remainders get one more
                // each until it is met; ties go to the lower index. With total 10 and equal
                // weights 1, 1, 1: 3, 3, 3, then the first gets 4.
                if (acc >= total) break;
                r[x.Key]++; acc++;
            }
            return r;
        }

        /// <summary>"500 × 250 · 24" / "500 × 250 · 24 (12 cut)" / "500 × 250 · ≈ 24" —
        /// the same phrasing from wherever a breakdown is shown.</summary>
        public static string Line(string label, long[] v, bool estimated)
        {
            if (v == null) return "";
            return Words(label) + " · " + (estimated ? "≈ " : "")
                + v[0].ToString("N0", Inv) + (estimated || v[1] <= 0 ? "" : " (" + v[1].ToString("N0", Inv) + " cut)");
        }

        public static string Words(string label)
        {
            double len, width, thick;
            if (!SizeSets.ReadPart(label, out len, out width, out thick)) return label ?? "";
            Func<double, string> show = v => (Math.Round(v * 10) / 10).ToString("0.#", Inv);
            return show(len) + " × " + show(width) + (thick > 0 ? " × " + show(thick) : "");
        }

        /// <summary>Entries of a breakdown in the order the sizes go on the site, so a read-out
        /// reads the way the pack lists them; any size not in the list goes last.</summary>
        public static List<KeyValuePair<string, long[]>> Ordered(string text, string sizeLabel)
        {
            var d = Read(text);
            var outd = new List<KeyValuePair<string, long[]>>();
            foreach (var part in SizeSets.Parts(sizeLabel))
            {
                string k = d.Keys.FirstOrDefault(x => SizeSets.SameSize(x, part)
                    || string.Equals(x, part, StringComparison.OrdinalIgnoreCase));
                long[] v;
                if (k != null && d.TryGetValue(k, out v)) { outd.Add(new KeyValuePair<string, long[]>(k, v)); d.Remove(k); }
            }
            // Sizes not matched to the pack follow, most pieces first.
            foreach (var kv in d.OrderByDescending(x => x.Value[0])) outd.Add(kv);
            return outd;
        }
    }
}
