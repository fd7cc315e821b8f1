/*
 * Explains why a candidate tag position is refused, and holds the shared state and types for tag
 * layout. FirstRefusal asks Judge first; if Judge accepts, it repeats the pair, gap, corridor,
 * plant and area checks against every other tag to name the first conflict and which tag caused
 * it. The nested classes carry candidates, rails, rows, stacks and cached grid data between the
 * layout routines, and Layouts lists the layout styles with their Run delegates. Sketch stores one
 * context's sizes, gap presets and obstacle lists, and tests each new sketch tag against the
 * drawing and the tags already placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Annotation.Tidy
{
    internal static partial class TE
    {
        // Says, of one placed tag, its FIRST reason - named by the same Judge that lets a tag through, so the words and the choice can never part
        internal static string FirstRefusal(Ctx c, List<TTag> tags, List<Bub> bubs, int i, TTag n, out int blocker)
        {
            // Stays -1 unless one specific other tag can be named as the cause, so a caller can
            // tell a pairwise refusal from a general one.
            blocker = -1;

            TTag t = tags[i];

            // These three counts describe the tag's current placement, so the candidate n is only
            // blamed for plants or areas it adds beyond what the tag already has.
            int redAsked = LeaderHits(c, t.Leader, t.Target).Crowns;

            int plantsAsked = PlantsCrossed(c, t.Leader, t.Target);

            int areasAsked = AreasOf(c, t);

            // The outer _why counters are saved here and a fresh zeroed array is put in place, so
            // this question does not disturb the counts of any search that is running.
            int[]
            why = _why;

            _why = new int[WhyNames.Length];

            _stackCross = 1;

            _inSquare = true;
            Cand c0;
            try
            {
                // The finally block runs on every exit, including both returns inside the try, so
                // _why, _stackCross, _inSquare and _boxFor are always restored or cleared before
                // the method leaves.
                c0 = Judge(c, tags, bubs, i, n, redAsked, t.Leader);
                if (c0 == null)
                {
                    // WhyNames and _why share one index order, so the first non-zero counter in
                    // that order is the reason reported. For example, if slot 5 ("across more
                    // plants or areas") is the first non-zero one, the text becomes the area count
                    // of n minus areasAsked, such as "(2 more)".
                    for (int k = 0; k < _why.Length; k++)
                        if (_why[k] > 0) return WhyNames[k] == "across more plants or areas" ? "crosses more areas than it does now (" + (AreasOf(c, n) - areasAsked) + " more)" : WhyNames[k];
                    return "refused";
                }
            }
            finally
            {
                _why = why;
                _stackCross = 0;
                _inSquare = false;
                _boxFor = null;
            }

            // From here on Judge has accepted n, and each later check recomputes one of its rules
            // pair by pair so that it can name the tag that causes the conflict.
            Bub b = BubAt(c, n.X, n.Y, n.Id);
            List<Pt> lg = n.Leader;
            double graze = Graze(c);
            // Hard conflicts are checked in this order for each other tag: the bubbles overlap
            // (negative GapBub), this leader passes within graze of the other bubble, the other
            // leader passes within graze of this bubble, or the two leaders cross. The first match
            // ends the method.
            for (int q = 0; q < tags.Count; q++)
                if (q != i)
                {
                    TTag o = tags[q];
                    Bub q2 = bubs[q];
                    if (G.GapBub(b, q2) < 0)
                    {
                        blocker = q;
                        return "bubble on bubble";
                    }
                    for (int g2 = 0; g2 + 1 < lg.Count; g2++)
                        if (G.GapSeg(q2, lg[g2], lg[g2 + 1]) < graze)
                        {
                            blocker = q;
                            return "its leader through a bubble";
                        }
                    if (o.Leader != null)
                    {
                        for (int h = 0; h + 1 < o.Leader.Count; h++)
                            if (G.GapSeg(b, o.Leader[h], o.Leader[h + 1]) < graze)
                            {
                                blocker = q;
                                return "a leader through its bubble";
                            }
                        for (int e = 0; e + 1 < lg.Count; e++)
                            for (int p = 0; p + 1 < o.Leader.Count; p++)
                                if (G.SegsCross(lg[e], lg[e + 1], o.Leader[p], o.Leader[p + 1]))
                                {
                                    blocker = q;
                                    return "crossing leaders";
                                }
                    }
                }

            // The spacing checks run only when Judge reports a positive Tight value.
            if (c0.Tight > 0)
            {
                for (int q = 0; q < tags.Count; q++)
                    if (q != i)
                    {
                        Bub q2 = bubs[q];
                        double g = G.GapBub(b, q2);

                        // Two bubbles that sit almost in one column (centres closer in X than
                        // BendTolDeg * c.HW) and are at least StackShare * c.K apart count as a
                        // stack and are exempt from the BGap limit; the 1e-9 absorbs rounding.
                        bool stk = Math.Abs(b.X - q2.X) < BendTolDeg * c.HW && g >= StackShare * c.K - 1e-9;

                        if (g < c.BGap && !stk)
                        {
                            blocker = q;
                            return "closer than Gap Between Tags";
                        }
                        for (int e = 0; e + 1 < lg.Count; e++)
                            if (G.GapSeg(q2, lg[e], lg[e + 1]) < c.SGap)
                            {
                                blocker = q;
                                return "closer than Gap Between Tags (leader by a bubble)";
                            }
                        {
                            TTag o = tags[q];
                            if (o.Leader != null)
                                for (int h = 0; h + 1 < o.Leader.Count; h++)
                                    if (G.GapSeg(b, o.Leader[h], o.Leader[h + 1]) < c.SGap) { blocker = q; return "closer than Gap Between Tags (a leader by its bubble)"; }
                        }
                    }
                // No single pair broke a gap rule, so a general gap reason is returned and blocker
                // stays -1.
                if (c0.Tight > 0)
                {
                    return "closer than Gap Between Tags";
                }
            }

            if (PlantsCrossed(c, lg, n.Target) > plantsAsked)
            {
                return "crosses a plant";
            }

            // One extra area is tolerated. Example: with areasAsked = 2, a candidate crossing 3
            // areas passes here and later gets "clear (crosses one more area)", while one crossing
            // 4 is refused here.
            if (AreasOf(c, n) > areasAsked + 1) return "crosses more areas than it does now";

            // The corridor is wider than SGap by c.Ch, so a leader passing a bubble at a distance
            // between SGap and SGap + Ch is still refused here.
            double corridor = c.SGap + c.Ch;

            for (int q = 0; q < tags.Count; q++)
                if (q != i)
                {
                    TTag o = tags[q];
                    Bub q2 = bubs[q];
                    for (int g = 0; g + 1 < lg.Count; g++)
                        if (G.GapSeg(q2, lg[g], lg[g + 1]) < corridor)
                        {
                            blocker = q;
                            return "inside the Leader Corridor";
                        }
                    if (o.Leader != null)
                        for (int h = 0; h + 1 < o.Leader.Count; h++)
                            if (G.GapSeg(b, o.Leader[h], o.Leader[h + 1]) < corridor) { blocker = q; return "inside the Leader Corridor"; }
                }

            // The last two checks name no blocker, because they are properties of n alone.
            if (SlantFar(c, n)) return "slanted and past To";

            if (AlongRow(c, n)) return "along its own row";

            if (AreasOf(c, n) <= areasAsked) return "clear";

            return "clear (crosses one more area)";
        }

        internal static string ColumnNote = "";

        internal static string RowCombNote = "";

        /// <summary>
        /// Neither A (First Free Spot) nor G (Auto) is in this list, even though both appear among
        /// the Layouts keys.
        /// </summary>
        private static readonly string[] AutoKeys = new string[] { "F", "D", "B", "C" }; // Close to the Plant, In Rows, In Columns, One Side + Even Leaders
        /// <summary>
        /// Lookups use the default case-sensitive comparer, and several kinds share a rank, so
        /// "row" and "curve" tie at 0 and "bed", "cluster" and "edge" tie at 1.
        /// </summary>
        private static readonly Dictionary<string, int> Rank = new Dictionary<string, int> { { "row", 0 }, { "curve", 0 }, { "bed", 1 }, { "cluster", 1 }, { "edge", 1 }, { "lone", 2 }, { "area", 3 } };

        internal static string RoomNote = "";
        /// <summary>
        /// Two six-slot counter arrays, held for the whole class as static fields.
        /// </summary>
        private static int[] _roomFails = new int[6], _spotFails = new int[6];

        internal static string SquareNote = "";

        private sealed class CombTry
        {
            public List<TTag> Trial;
            public int Red, Pairs, Look, Areas, Amber, Neat;
            public double Len;
            public string Name;
        }

        private sealed class Grp
        {
            public string Kind;
            public Opt Choice;
            public List<Tgt> Targets = new List<Tgt>();
            public HashSet<string> Ids = new HashSet<string>(StringComparer.Ordinal);
        }

        private sealed class Snap
        {
            public List<Bub> B;
            public List<Seg> S;
            public List<TTag> T;
            public int Rails;
            public int Rows;
        }

        private sealed class Based
        {
            public RunRes[] R;
            public RunRes[] P;
            public bool[] Ok;
        }

        private sealed class Flag
        {
            /// <summary>
            /// volatile makes a write to On from one thread visible to readers on other threads
            /// without a lock.
            /// </summary>
            public volatile bool On;
        }

        internal sealed class ScoreRes
        {
            public double Total;
            public List<KeyValuePair<string, double>> Rows = new List<KeyValuePair<string, double>>();
        }

        internal sealed class Kept
        {
            public List<Bub> Bubbles;
            public List<Seg> Segs;
            public List<TTag> Tags;
            public List<int> At;
        }

        internal sealed class Chk
        {
            public Hits F, L;
            public bool Clear;
            public int Rng;
        }

        internal sealed class Slot
        {
            public TTag Tg;
            public Pt K;
            public bool Has;
            public int S;
            public double Land;
            public int Row;
        }

        private sealed class FreeSlot
        {
            public double Y;
            public int Row;
            public double Land;
        }

        internal sealed class Mass
        {
            public HashSet<string> Ids;
            public List<Crown> Plants;
            public Pt[] Hull;
            public BoxD Box;
            public int Core;
        }

        private sealed class RailGrid
        {
            public int Nx, Ny;
            public double Sx, Sy;
            public double Bx0, By0;
            public double Reach;
            public float[] Clr;
            /// <summary>
            /// Returns the centre of cell i, not its edge. Example: Bx0 = 0, Sx = 2, i = 3 gives 0
            /// + 3.5 * 2 = 7. Y(j) works the same way on the other axis.
            /// </summary>
            public double X(int i) { return Bx0 + (i + 0.5) * Sx; }
            public double Y(int j) { return By0 + (j + 0.5) * Sy; }
        }

        private sealed class Rail
        {
            public char O;
            public double C;
            public double A0, A1;
        }
        private sealed class RailCache
        {
            public RailGrid G;
            public float[] Base;

            /// <summary>
            /// Records every context value that the cached grid depends on, so that Fits can later
            /// tell whether the cache still matches.
            /// </summary>
            public void Key(Ctx c)
            {
                K = c.K;
                M = c.M;
                Gap = c.Gap;
                BGap = c.BGap;
                SGap = c.SGap;
                Ch = c.Ch;
                R = c.R;
                B = c.B;

                CrownsVer = c.Crowns.Version;
                CrownsN = c.Crowns.Count;
                KeepOff = c.KeepOff;
                KeepOffN = c.KeepOff != null ? c.KeepOff.Count : 0;
            }
            public double K, M, Gap, BGap, SGap, Ch, R;
            public BoxD B;
            public int CrownsVer, CrownsN;
            public List<Pt[]> KeepOff;
            public int KeepOffN;
            public bool Fits(Ctx c)
            {
                // Doubles are compared with Equals, so only an exact match counts. The crown set
                // matches by its Version and Count, and KeepOff matches by reference and count, so
                // a different list with the same contents does not fit.
                return K.Equals(c.K) && M.Equals(c.M) && Gap.Equals(c.Gap) && BGap.Equals(c.BGap) && SGap.Equals(c.SGap) && Ch.Equals(c.Ch)
                    && R.Equals(c.R) && B.X0.Equals(c.B.X0) && B.Y0.Equals(c.B.Y0) && B.X1.Equals(c.B.X1) && B.Y1.Equals(c.B.Y1)
                    && CrownsVer == c.Crowns.Version && CrownsN == c.Crowns.Count
                    && ReferenceEquals(KeepOff, c.KeepOff) && KeepOffN == (c.KeepOff != null ? c.KeepOff.Count : 0);
            }

            public System.Collections.Generic.HashSet<Item> Stamped = new System.Collections.Generic.HashSet<Item>();

            public readonly System.Collections.Generic.List<int[]> Dirty = new System.Collections.Generic.List<int[]>();

            public void DirtyBox(Item it) { double x0, y0, x1, y1; it.Box(out x0, out y0, out x1, out y1); DirtyRect(x0, y0, x1, y1); }

            /// <summary>
            /// StampRange turns the rectangle into cell index bounds, and only a non-empty range is
            /// queued, for example when i0 &lt;= i1 and j0 &lt;= j1.
            /// </summary>
            public void DirtyRect(double x0, double y0, double x1, double y1)
            {
                int i0, i1, j0, j1;
                TE.StampRange(this.G, x0, y0, x1, y1, out i0, out i1, out j0, out j1);
                if (i0 <= i1 && j0 <= j1) Dirty.Add(new int[] { i0, i1, j0, j1 });
            }
        }
        private sealed class Pick
        {
            public Tgt T; public Anc An; public double Along, Cost;
        }
        private sealed class RailLay
        {
            public List<Ev> Evs;
            public List<Pick> Bad;
            public double Cost, From, To;
        }
        private sealed class RailCand
        {
            public Rail Rail;
            public int S;
            public List<Pick> Sel;
            public double Est;
        }

        private sealed class Row
        {
            public List<Tgt> Members;
            public Pt U, N;
            public string Kind;
        }

        private sealed class SetItem
        {
            public Tgt T;
            public double X, Y;
            public Anc An;
            public string Axis, Key;
            public Head Head;
        }

        private sealed class SetRes
        {
            public List<Ev> Evs;
            public List<Ev> Bad;
            public double Score;
            public string Kind;
        }

        internal sealed class Layout
        {
            public string Id, Key, Name;
            public Action<Ctx, List<Tgt>> Run;
        }

        /// <summary>
        /// Run for B passes the targets returned by LayRails on to LaySameSide, together with a
        /// note naming why they fell back. Auto has a null Run, so callers must handle it
        /// separately instead of invoking it.
        /// </summary>
        internal static readonly Layout[] Layouts = new Layout[]
        {
            new Layout { Id = "today", Key = "A", Name = "First Free Spot", Run = (c, l) => LayToday(c, l) },
            new Layout { Id = "rails", Key = "B", Name = "In Columns", Run = (c, l) => { LaySameSide(c, LayRails(c, l), "same side (no rail within reach)"); } },
            new Layout { Id = "same", Key = "C", Name = "One Side, Even Leaders", Run = (c, l) => LaySameSide(c, l, null) },
            new Layout { Id = "rows", Key = "D", Name = "In Rows", Run = (c, l) => LayRowsThenRails(c, l) },
            new Layout { Id = "close", Key = "F", Name = "Close to the Plant", Run = (c, l) => LayClose(c, l) },
            new Layout { Id = "auto", Key = "G", Name = "Auto", Run = null },
        };
        private static readonly double[] Leans0 = new double[] { 0, -0.15, -0.30, -0.50, -0.75, -0.90 };
        /// <summary>
        /// Computed once, when the class is first initialised.
        /// </summary>
        private static readonly int MachineCores = MachineCoresOf();
        /// <summary>
        /// The order sets priority in FirstRefusal, because it reports the first non-zero counter,
        /// and the length sizes the _why array.
        /// </summary>
        private static readonly string[] WhyNames = new string[]
        {
            "outside the drawing", "outside Leader Length or landing range", "on a keep-off", "on a no-bubble area", "on a plant",
            "across more plants or areas", "on a tag already in the drawing", "over 15 % of another area", "closer than Gap Between Tags", "a bent leader (Never Bend It)"
        };

        private sealed class Arr
        {
            public string Kind;
            public List<Part> Parts;
        }
        private sealed class Part
        {
            public int I, S, Tier;
        }

        private sealed class StackRec
        {
            public string Dir;
            public int Side;
            public int N;
            public bool Packed;
            public bool Shelf;
            public string GpName;
            public List<string> Ids = new List<string>();
        }

        private sealed class Col
        {
            public double Xc;
            public int Idx;
            public StackRec St;
        }

        private sealed class Built
        {
            public List<SkT> Tags;
            public double Cost;
            public Pocket P;
        }

        private sealed class Pocket
        {
            public string Dir, Shape;
            public int Side;
            public double Off, Step, Shift;
        }

        private sealed class Way
        {
            public string Dir;
            public int Sx;
            public int I;
        }

        internal sealed partial class Sketch
        {
            internal readonly Ctx c;
            private readonly bool offPlants;
            public bool AreaMass = true;

            private bool rescuing;

            /// <summary>
            /// Each value is derived once in the constructor from the context, and the methods
            /// below read them without change.
            /// </summary>
            internal readonly double D, R, g, L, MinLand, W, H, DG, AlongTol, SegPad, M, SameStack;
            private readonly bool Round;
            internal List<TE.Mass> ms;
            internal readonly Gp Airy;
            internal readonly Gp Tight;
            internal readonly Gp AiryOne;
            internal readonly Gp TightOne;
            internal readonly Gp AiryLoose;
            internal readonly Gp TightLoose;
            internal readonly Gp HoleAiry;
            internal readonly Gp HoleT;
            internal readonly Gp HoleLoose;
            internal readonly Gp Detect;
            private readonly List<Gp[]> GP;
            /// <summary>
            /// The stack spacing is the tag height plus the larger of about 2 % over StackShare *
            /// c.K and half the preset pitch scaled by DG.
            /// </summary>
            private double StackPitch(Gp gp) { return H + System.Math.Max(StackShare * c.K * 1.02, 0.5 * gp.Pitch * DG); }

            /// <summary>
            /// Scales the leader range given to RangeBreaks in Breaks; the value stays 1 unless it
            /// is changed elsewhere.
            /// </summary>
            private double capMul = 1d;

            private readonly Dictionary<string, SkT> byId = new Dictionary<string, SkT>(StringComparer.Ordinal);

            private List<SkT> fixedT = new List<SkT>();

            private readonly List<Bub> obsBox = new List<Bub>();
            private readonly List<Pt[]> obsLine = new List<Pt[]>();
            /// <summary>
            /// Index-aligned with obsLine, so obsWire[k] says whether obsLine[k] is tested with
            /// WireMeets or with LeadersMeet.
            /// </summary>
            private readonly List<bool> obsWire = new List<bool>();
            private readonly List<StackRec> stacks = new List<StackRec>();
            private readonly Dictionary<string, Way> wayOf = new Dictionary<string, Way>(StringComparer.Ordinal);
            private List<SkT> placed = new List<SkT>();

            private List<string> rest = new List<string>(), rest2 = new List<string>();

            public Sketch(Ctx ctx, bool offPlants)
            {
                c = ctx; this.offPlants = offPlants;
                Round = c.Round; M = c.M; D = c.D; R = D / 2; g = 0.3 * D; L = c.Landing;
                MinLand = Math.Min(c.LandMin, L); W = 2 * c.HW; H = 2 * c.HH;

                // When TagGap is set (zero or more), the spacing derives from it, and otherwise
                // from D. Example: TagGap = 0.5 gives DG = 2, AlongTol = 0.25 and SegPad = 0.25 +
                // Ch. With a negative TagGap, DG = D, AlongTol = 0.12 D and SegPad = Ch.
                DG = this.c.O.TagGap >= 0 ? 4 * this.c.O.TagGap : D;

                AlongTol = this.c.O.TagGap >= 0 ? 0.5 * this.c.O.TagGap : 0.12 * D;
                SegPad = (this.c.O.TagGap >= 0 ? 0.5 * this.c.O.TagGap : 0) + c.Ch;
                // Dividing by DG makes SameStack * DG equal StackShare * c.K, so tags in one stack
                // are held to the same absolute gap whatever TagGap is.
                SameStack = StackShare * c.K / DG;

                // The Loose presets omit Plants, so Clear skips the TouchesPlants test for them.
                // The Hole presets set Inside, so Clear lets a bubble sit inside a plant mass.
                Airy = new Gp { Pitch = 0.5, Stack = 1, Tag = 0.50, Crown = 0.10, Name = "airy", Plants = true };
                Tight = new Gp { Pitch = StackShare, Stack = 0.30, Tag = StackShare, Crown = BendTolDeg, Name = "tight", Plants = true };
                AiryOne = Airy.With(1); TightOne = Tight.With(1);
                AiryLoose = new Gp { Pitch = 0.5, Stack = 1, Tag = 0.50, Crown = 0.10, Name = "airy" };
                TightLoose = new Gp { Pitch = StackShare, Stack = 0.30, Tag = StackShare, Crown = BendTolDeg, Name = "tight" };
                HoleAiry = new Gp { Pitch = 0.5, Stack = 0.5, Tag = 0.50, Crown = 0.10, Name = "hole", Inside = true, Plants = true };
                HoleT = new Gp { Pitch = StackShare, Stack = 0.30, Tag = StackShare, Crown = BendTolDeg, Name = "hole", Inside = true, Plants = true };
                HoleLoose = new Gp { Pitch = StackShare, Stack = 0.30, Tag = StackShare, Crown = 0.00, Name = "hole", Inside = true };
                Detect = new Gp { Pitch = StackShare, Stack = StackShare, Tag = StackShare, Crown = 0.00 };
                // Each array pairs an airy preset with a tight one. With offPlants there are three
                // tiers; otherwise there is only the loose pair.
                GP = offPlants ? new List<Gp[]> { new[] { Airy, Tight }, new[] { AiryOne, TightOne }, new[] { AiryLoose, TightLoose } }
                    : new List<Gp[]> { new[] { AiryLoose, TightLoose } };

                ms = TE.Masses(c.Crowns.L, D);
                var ids = new HashSet<string>(StringComparer.Ordinal);
                // Bubbles and segments owned by a tag being laid out are not fixed obstacles,
                // because those tags will be redrawn. Wire segments stay obstacles whoever owns
                // them.
                foreach (TTag t in c.Tags) ids.Add(t.Id);
                foreach (Bub b in c.Bubbles.L) if (!ids.Contains(b.Owner))
                        obsBox.Add(b);

                foreach (Seg s in c.Segs.L) if (!ids.Contains(s.Owner) || s.Wire)
                    { obsLine.Add(new Pt[] { s.A, s.B }); obsWire.Add(s.Wire); }
            }

            internal Bub BubOf(SkT t)
            {
                return TE.BubAt(c, t.X, t.Y, t.Id);
            }

            private static bool Hit(BoxD a, BoxD b, double gap)
            {
                return a.X0 < b.X1 + gap && b.X0 < a.X1 + gap && a.Y0 < b.Y1 + gap && b.Y0 < a.Y1 + gap;
            }

            internal static bool SegBox(Pt p, Pt q, BoxD b) { return G.SegInBox(p, q, b.X0, b.Y0, b.X1, b.Y1); }

            private double HalfW(SkT t)
            {
                double w;
                // A width recorded in c.Ink is used only when it is wider than the default
                // half-width W/2, so a bubble never shrinks below the standard box.
                return t != null && t.Id != null && c.Ink != null && c.Ink.TryGetValue(t.Id, out w) && w > W / 2 ? w : W / 2;
            }
            internal BoxD Box(SkT t, double pad = 0)
            {
                double hw = HalfW(t);
                // The box is centred at X and at Y shifted by c.Dy, with height H and width twice
                // HalfW, and is grown by pad on every side.
                return new BoxD(t.X - hw - pad, t.Y + c.Dy - H / 2 - pad, t.X + hw + pad, t.Y + c.Dy + H / 2 + pad);
            }

            private static double Len(SkT t)
            {
                double n = 0;
                // The sum starts at index 1, so the first segment is left out. For a leader built
                // by Make (E, K, anchor), this is the length from K to the anchor.
                for (int i = 1; i + 1 < t.Leader.Count; i++) n += G.Dist(t.Leader[i], t.Leader[i + 1]);
                return n;
            }

            private static bool Cross(List<Pt> a, List<Pt> b)
            {
                for (int i = 0; i + 1 < a.Count; i++)
                    for (int j = 0; j + 1 < b.Count; j++)
                        if (G.SegsCross(a[i], a[i + 1], b[j], b[j + 1])) return true;
                return false;
            }
            private bool Meet(SkT a, SkT b)
            {
                // Leaders in the same stack only fail when they actually cross; leaders in
                // different stacks use the stricter LeadersMeet test.
                return a.Stack >= 0 && a.Stack == b.Stack ? Cross(a.Leader, b.Leader) : TE.LeadersMeet(c, (IList<Pt>)a.Leader, (IList<Pt>)b.Leader);
            }

            private bool InAny(double x, double y)
            {
                // The cheap bounding-box test runs first, so the polygon test runs only for masses
                // whose box holds the point.
                foreach (Mass M in ms)
                    if (x >= M.Box.X0 && x <= M.Box.X1 && y >= M.Box.Y0 && y <= M.Box.Y1 && G.PointInPoly(x, y, M.Hull)) return true;
                return false;
            }

            private Mass MassOf(Anc a)
            {
                if (a == null || a.Id == null) return null;
                foreach (Mass m in ms)
                    if (m.Ids.Contains(a.Id)) return m;
                return null;
            }

            // More than `most` plants (and, for an area target, areas) met by the leader, leaving out its own plant
            internal bool TouchesPlants(SkT t, double m, int most = 0)
            {
                Anc anc = t.Anchor;
                List<Pt> lg = t.Leader;
                // seen stops one plant from being counted twice when several segments pass near
                // it.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                int count = 0;
                for (int i = 0; i + 1 < lg.Count; i++)
                {
                    Pt p = lg[i], q = lg[i + 1];
                    foreach (Crown cr in TE.NearC(c, Math.Min(p.X, q.X) - m, Math.Min(p.Y, q.Y) - m, Math.Max(p.X, q.X) + m, Math.Max(p.Y, q.Y) + m))
                    {
                        if (seen.Contains(cr.Id)) continue;
                        // The anchor's own plant is skipped, and so is any plant whose centre is
                        // within its radius plus m of the anchor, because a leader must reach its
                        // anchor there anyway.
                        if (anc != null && (cr.Id == anc.Id || G.Dist(cr.X, cr.Y, anc.X, anc.Y) < cr.R + m)) continue;
                        if (G.SegDist(cr.X, cr.Y, p, q) < cr.R + m)
                        {
                            seen.Add(cr.Id);
                            // The method returns as soon as the count exceeds most. With the
                            // default most = 0, the first plant hit is enough.
                            if (++count > most) return true;
                        }
                    }
                }
                if (t.Src != null && t.Src.Target != null && t.Src.Target.Kind == "area")
                    for (int i = 0; i + 1 < lg.Count; i++)
                    {
                        // Only an area target also counts areas crossed, and those are added to
                        // the same running count as plants. With most = 1, one plant plus one area
                        // gives 2 > 1 and the method returns true.
                        count += TE.AreasCrossed(c, lg[i], lg[i + 1], t.Id);
                        if (count > most) return true;
                    }
                return false;
            }

            internal bool OnCrown(SkT t, double m)
            {
                Bub b = BubOf(t);
                double x0, y0, x1, y1;
                b.Box(out x0, out y0, out x1, out y1);
                foreach (Crown cr in TE.NearC(c, x0 - m, y0 - m, x1 + m, y1 + m))
                    if (G.GapCircle(b, cr.X, cr.Y, cr.R) < m) return true;
                return false;
            }

            internal bool BubGap(SkT a, SkT b, double gap)
            {
                return G.GapBub(BubOf(a), BubOf(b)) < gap;
            }

            // Two near-parallel segments running within AlongTol of each other
            internal bool Along(Pt a, Pt b, Pt cc, Pt d)
            {
                double ux = b.X - a.X, uy = b.Y - a.Y;
                double vx = d.X - cc.X, vy = d.Y - cc.Y;
                double lu = Math.Sqrt(ux * ux + uy * uy), lv = Math.Sqrt(vx * vx + vy * vy);
                // The cross product divided by both lengths is the sine of the angle between the
                // segments, so anything above 0.17 (about 10 degrees) is not near-parallel.
                // Segments shorter than 1e-6 * M are ignored.
                if (lu < 1e-6 * M || lv < 1e-6 * M || Math.Abs(ux * vy - uy * vx) / (lu * lv) > 0.17) return false;
                // The shortest of the four endpoint-to-segment distances is used, so segments that
                // only partly overlap along their length still count.
                return Math.Min(Math.Min(G.SegDist(a.X, a.Y, cc, d), G.SegDist(b.X, b.Y, cc, d)), Math.Min(G.SegDist(cc.X, cc.Y, a, b), G.SegDist(d.X, d.Y, a, b))) < AlongTol;
            }

            private BoxD BBoxOf(SkT t)
            {
                // Once computed, the box is kept in t.BB and returned as is, so a tag whose
                // position or leader changes needs BB reset before this is current again.
                if (t.BB.HasValue) return t.BB.Value;
                BoxD bz = Box(t, 0);
                foreach (Pt p in t.Leader) { if (p.X < bz.X0) bz.X0 = p.X; if (p.X > bz.X1) bz.X1 = p.X; if (p.Y < bz.Y0) bz.Y0 = p.Y; if (p.Y > bz.Y1) bz.Y1 = p.Y; }
                t.BB = bz;
                return bz;
            }

            internal int Breaks(SkT t)
            {
                if (t.Anchor == null) return 0;
                // The anchor radius is taken off the leader length and clamped at zero, and the
                // first segment's length is passed separately. No anchor means no breaks.
                return TE.RangeBreaks(c, Math.Max(0, Len(t) - t.Anchor.R), G.Dist(t.Leader[0], t.Leader[1]), t.Stack >= 0, capMul);
            }

            private bool Bends(SkT t)
            {
                if (t == null || t.Anchor == null || t.Leader == null || t.Leader.Count < 2) return false;
                Pt start = t.Leader[0], knee = t.Leader[t.Leader.Count - 2], end = t.Leader[t.Leader.Count - 1];
                // The side comes from whether the leader starts to the right or left of its knee.
                // A vertical first segment falls back to t.Side, or 1 when that is 0.
                int side = Math.Abs(start.X - knee.X) > 1e-12 ? (start.X > knee.X ? 1 : -1) : (t.Side != 0 ? t.Side : 1);
                return TE.Bent(c, end, knee, side);
            }

            private bool Clear(SkT nt, List<SkT> others, List<SkT> more, Gp gp)
            {
                // The checks are ordered roughly from cheap to costly, and each one rejects at
                // once. TE.Enough stops the search by making every candidate fail.
                if (TE.Enough()) return false;
                Rearm(nt);
                if (Bends(nt)) return false;
                if (Breaks(nt) > 0) return false;
                // The limit sits just above 0.15, so a bubble covering exactly 15 % of another
                // area, which rounding can put a hair over, still passes.
                if (TE.MostCovered(c, BubOf(nt), nt.Id) > 0.150000001) return false;
                if (!gp.Inside && InAny(nt.X, nt.Y + c.Dy)) return false;
                if (OnCrown(nt, gp.Crown * D)) return false;
                if (gp.Plants && TouchesPlants(nt, 0, gp.Touch)) return false;
                if (!ClearOfDrawing(nt, gp)) return false;

                BoxD mine = BBoxOf(nt);
                // Tags whose bounding boxes lie farther apart than the largest gap in use, or at
                // least twice Ch plus the line tolerance, cannot conflict and are skipped before
                // the pairwise tests.
                double reach = Math.Max(Math.Max(gp.Stack, gp.Tag) * DG + W, 2 * c.Ch + TE.LineEps(c));
                BoxD myPad = Box(nt, SegPad);
                List<Pt> lg = nt.Leader;
                for (int pass = 0; pass < 2; pass++)
                {
                    List<SkT> list = pass == 0 ? others : more;
                    if (list == null) continue;
                    foreach (SkT o in list)
                    {
                        if (o.Id == nt.Id) continue;
                        BoxD ob = BBoxOf(o);
                        if (ob.X0 > mine.X1 + reach || ob.X1 < mine.X0 - reach || ob.Y0 > mine.Y1 + reach || ob.Y1 < mine.Y0 - reach) continue;

                        // The gap depends on the other tag. A tag in no stack (Stack < 0) gets the
                        // preset tag gap, a tag in the same stack gets SameStack, and a tag in
                        // another stack gets the preset stack gap; all are scaled by DG.
                        double gap = o.Stack < 0 ? gp.Tag : o.Stack == nt.Stack ? SameStack : gp.Stack;
                        if (BubGap(nt, o, gap * DG)) return false;
                        BoxD oPad = Box(o, SegPad);
                        for (int e = 0; e + 1 < lg.Count; e++)
                        {
                            if (SegBox(lg[e], lg[e + 1], oPad)) return false;
                            for (int p = 0; p + 1 < o.Leader.Count; p++)
                            {
                                bool meet = o.Stack >= 0 && o.Stack == nt.Stack
                                    ? G.SegsCross(lg[e], lg[e + 1], o.Leader[p], o.Leader[p + 1])
                                    : TE.LeadersMeet(c, lg[e], lg[e + 1], e + 2 == lg.Count, o.Leader[p], o.Leader[p + 1], p + 2 == o.Leader.Count);
                                if (meet) return false;
                                // The first segment of each leader is left out of the
                                // parallel-running test, so two leaders can leave their bubbles
                                // side by side without being refused.
                                if (e >= 1 && p >= 1 && Along(lg[e], lg[e + 1], o.Leader[p], o.Leader[p + 1])) return false;
                            }
                        }
                        for (int h = 0; h + 1 < o.Leader.Count; h++)
                            if (SegBox(o.Leader[h], o.Leader[h + 1], myPad)) return false;
                    }
                }
                return true;
            }

            // Clear of the bubbles and lines already in the drawing, and of every keep-off
            internal bool ClearOfDrawing(SkT nt, Gp gp)
            {
                Bub b = BubOf(nt);
                List<Pt> lg = nt.Leader;
                double tagGap = gp.Tag * DG;
                foreach (Bub o in obsBox)
                {
                    // Existing bubbles must keep the preset tag gap from the new bubble, and the
                    // new leader must stay SegPad away from each of them.
                    if (G.GapBub(b, o) < tagGap) return false;
                    for (int e = 0; e + 1 < lg.Count; e++)
                        if (G.GapSeg(o, lg[e], lg[e + 1]) < SegPad) return false;
                }
                for (int k = 0; k < obsLine.Count; k++)
                {
                    Pt[] w = obsLine[k];
                    if (G.GapSeg(b, w[0], w[1]) < SegPad) return false;
                    for (int e = 0; e + 1 < lg.Count; e++)
                        if (obsWire[k] ? TE.WireMeets(c, lg[e], lg[e + 1], w[0], w[1]) : TE.LeadersMeet(c, lg[e], lg[e + 1], e + 2 == lg.Count, w[0], w[1], false)) return false;
                }
                foreach (Pt[] poly in c.KeepOff)
                {
                    // A bubble is refused for a keep-off polygon if its centre lies inside it or
                    // if it comes closer than c.Gap, and the leader is refused if any segment
                    // touches the polygon.
                    if (G.PointInPoly(b.X, b.Y, poly) || G.GapPoly(b, poly) < c.Gap) return false;
                    for (int e = 0; e + 1 < lg.Count; e++)
                        if (G.SegHitsPoly(lg[e], lg[e + 1], poly)) return false;
                }
                return true;
            }

            private SkT Make(SkT t, Pt E, Pt K, Pt B, int side, int stack, string dir)
            {
                // The leader runs from E through the knee K to the anchor centre, and the bubble
                // sits at B. BB is left unset, so BBoxOf computes a fresh box the first time it is
                // asked.
                return new SkT
                {
                    Id = t.Id, Code = t.Code, X = B.X, Y = B.Y,
                    Leader = new List<Pt> { E, K, new Pt(t.Anchor.X, t.Anchor.Y) },
                    Bend = K, Side = side, Anchor = t.Anchor, Stack = stack, Dir = dir, Src = t.Src, Changed = true
                };
            }
        }
    }
}
