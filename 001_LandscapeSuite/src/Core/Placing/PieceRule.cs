/*
 * Holds the settings for laying pieces along a path at a spacing or a fixed count, and reads them
 * from rule values and facts, from text, or back to text. Lay offsets the path into lines, works
 * out station distances along the used length, caps them per line, places pieces on the lines,
 * sets each piece's rotation through RotationAt, and then adds bins when they are asked for.
 * Capped limits the stations when a required piece total is known.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Placing
{
    public sealed class PieceRule
    {
        public double SpacingMm = 5000;
        public double EdgeOffsetMm, FirstAtMm, FixedDeg, PoolMm, UcsDeg, OutsideMm;
        public int Count;
        public string UcsName = "";
        public StartEnd Ends = StartEnd.Half;
        public RunSides Sides;
        public Corners Corners;
        public Facing Facing = Facing.None;
        public double SpanMm = -1;
        public bool HasFront, PlusX = true;
        public int BinEvery;
        public double BinReachMm;
        public bool BinPlusX;
        public double ForN, PerPiece;

        public static PieceRule Of(PieceValues v, PieceFacts f, double poolMm, double ucsDeg, double spanMm)
        {
            var r = new PieceRule();
            if (v != null)
            {
                r.SpacingMm = v.SpacingMm; r.Ends = v.Ends; r.Sides = v.Sides;
                r.EdgeOffsetMm = v.EdgeOffsetMm; r.FirstAtMm = v.FirstAtMm;
                r.Facing = v.Facing; r.FixedDeg = v.FixedDeg; r.Corners = v.Corners;
                r.OutsideMm = v.OutsideMm;
                // Count is kept only in by-count mode; 0 means Lay uses the spacing.
                r.Count = v.ByCount ? v.CountN : 0;
                // ForN and PerPiece are taken only when the facts give a positive yield per piece,
                // ForN is positive and the count mode is off, so Capped stays inactive otherwise.
                if (f != null && f.ProvidesPer > 0 && v.ForN > 0 && !v.ByCount)
                { r.ForN = v.ForN; r.PerPiece = f.ProvidesPer; }
                // BinEvery is copied only when a bin key is set; without one it stays 0 and Lay
                // adds no bins.
                if (!String.IsNullOrEmpty(v.BinKey)) r.BinEvery = v.BinEvery;
            }
            r.HasFront = f != null && f.HasFront;
            // With no facts, the rule has no front and the front is taken as +X.
            r.PlusX = f == null || f.FrontIsPlusX;
            r.PoolMm = poolMm; r.UcsDeg = ucsDeg; r.SpanMm = spanMm;
            return r;
        }

        public string ToText()
        {
            // The bin keys are written only when BinEvery is positive, and the for/per keys only
            // when both values are positive; Parse reads any missing key as 0, which keeps those
            // features off.
            var t = "s=" + RunKinds.N(SpacingMm) + ";e=" + (int)Ends + ";sd=" + (int)Sides
                + ";o=" + RunKinds.N(EdgeOffsetMm) + ";f=" + RunKinds.N(FirstAtMm)
                + ";c=" + Count + ";fc=" + (int)Facing + ";fx=" + RunKinds.N(FixedDeg)
                + ";pool=" + RunKinds.N(PoolMm) + ";ucs=" + RunKinds.N(UcsDeg)
                + ";front=" + (HasFront ? 1 : 0) + ";px=" + (PlusX ? 1 : 0)
                + ";span=" + RunKinds.N(SpanMm) + ";cn=" + (int)Corners + ";out=" + RunKinds.N(OutsideMm)
                + (BinEvery > 0 ? ";bn=" + BinEvery + ";br=" + RunKinds.N(BinReachMm) + ";bpx=" + (BinPlusX ? 1 : 0) : "")
                + (ForN > 0 && PerPiece > 0 ? ";for=" + RunKinds.N(ForN) + ";per=" + RunKinds.N(PerPiece) : "")
                + RunKinds.UcsNameWords(UcsName);
            return t;
        }

        public static PieceRule Parse(string text)
        {
            var d = RunKinds.Words(text);
            var r = new PieceRule
            {
                SpacingMm = RunKinds.Num(d, "s", 5000),
                Ends = (StartEnd)(int)RunKinds.Num(d, "e", 2),
                Sides = (RunSides)(int)RunKinds.Num(d, "sd", 0),
                EdgeOffsetMm = RunKinds.Num(d, "o", 0),
                FirstAtMm = RunKinds.Num(d, "f", 0),
                Count = (int)RunKinds.Num(d, "c", 0),
                Facing = (Facing)(int)RunKinds.Num(d, "fc", (double)Facing.None),
                FixedDeg = RunKinds.Num(d, "fx", 0),
                PoolMm = RunKinds.Num(d, "pool", 0),
                UcsDeg = RunKinds.Num(d, "ucs", 0),
                HasFront = RunKinds.Num(d, "front", 0) == 1,
                PlusX = RunKinds.Num(d, "px", 1) == 1,
                SpanMm = RunKinds.Num(d, "span", -1),
                Corners = (Corners)(int)RunKinds.Num(d, "cn", 0),
                OutsideMm = RunKinds.Num(d, "out", 0),
                BinEvery = (int)RunKinds.Num(d, "bn", 0),
                BinReachMm = RunKinds.Num(d, "br", 0),
                BinPlusX = RunKinds.Num(d, "bpx", 0) == 1,
                ForN = RunKinds.Num(d, "for", 0),
                PerPiece = RunKinds.Num(d, "per", 0),
                UcsName = RunKinds.Text(d, "un")
            };
            // A zero or negative spacing from the text falls back to the 5000 mm default.
            if (r.SpacingMm <= 0) r.SpacingMm = 5000;
            return r;
        }

        public double RotationAt(double tangentDeg, int side)
        {
            // Without a front, the facing mode is ignored and None is passed. The fixed angle
            // handed on is FixedDeg plus the UCS angle, so a 30° fixed angle in a 90° UCS gives
            // 120°.
            var facing = RunStations.FacingDeg(HasFront ? Facing : Placing.Facing.None,
                tangentDeg, side, FixedDeg + UcsDeg, UcsDeg);
            return RunStations.RotationFor(facing, PlusX);
        }

        public RunResult Lay(RunGeometry g, double mmPerUnit)
        {
            var r = new RunResult();
            // A path needs at least two points; otherwise the result carries only the warning.
            if (g == null || g.Edge == null || g.Edge.Count < 2) { r.Warn = "no path"; return r; }
            double toU = mmPerUnit > 0 ? 1.0 / mmPerUnit : 1.0;
            var lines = RunLayout.LinesFor(g, false, Sides, EdgeOffsetMm * toU, 1, 0, false, null);
            var set = lines.SetOut;
            r.SetOut = set; r.Lines = lines;
            double len = set.Length;
            // A negative SpanMm uses the whole set-out length. With a span, the shorter of the two
            // is used: a length of 120 units and a 5000 mm span at 50 mm per unit gives min(120,
            // 100) = 100.
            double usedLen = (SpanMm < 0) ? len : Math.Min(len, SpanMm * toU);
            r.LengthU = usedLen;
            double spacing = SpacingMm * toU;
            var ends = Ends;
            // A count of two or more overrides the chosen ends with FitEnds, and the spacing comes
            // from CountSpacing when that returns a positive value.
            if (Count >= 2)
            {
                ends = StartEnd.FitEnds;
                double fit = RunLayout.CountSpacing(usedLen, Count, false);
                if (fit > 0) spacing = fit;
            }
            var stations = RunStations.Along(usedLen, spacing, ends, PoolMm * toU, FirstAtMm * toU);
            stations = Capped(stations, lines.Lines.Count);
            r.Stations = stations.Count;
            // The actual spacing is measured between the first two stations; with fewer than two,
            // the requested spacing is reported.
            r.ActualU = stations.Count > 1 ? stations[1] - stations[0] : spacing;
            int[] dropped = new int[lines.Lines.Count];
            // A closed set-out counts as closed only when no span limits the length, because a
            // shortened run is open.
            r.Pieces = RunLayout.OnLines(lines, stations, set.Closed && SpanMm < 0, out int droppedCount, dropped);
            r.LineLost = dropped;
            r.Dropped = droppedCount;
            foreach (var p in r.Pieces)
            {
                p.RotDeg = RotationAt(p.AngleDeg, p.Side);
                r.LetterCount[0]++;
            }
            // Bins need both a positive interval and a positive reach; bin pieces are tallied
            // under letter 1, and run pieces under letter 0.
            if (BinEvery > 0 && BinReachMm > 0)
            {
                var bins = RunBins.For(r.Pieces, BinEvery, BinReachMm * toU, PlusX, BinPlusX);
                r.Pieces.AddRange(bins);
                r.LetterCount[1] += bins.Count;
            }
            return r;
        }

        public List<double> Capped(List<double> ds, int lineCount)
        {
            // n is the piece total from ForN and PerPiece, and it is split evenly over the lines,
            // rounding up. For n = 7 on 2 lines, the cap is 4, so only the first four stations are
            // kept on each line. A non-positive n leaves the list as it is.
            int n = LandscapeSuite.Core.Types.Provides.PiecesFor(ForN, PerPiece);
            if (n <= 0 || ds == null) return ds;
            int cap = (int)Math.Ceiling((double)n / Math.Max(1, lineCount));
            return ds.Count <= cap ? ds : ds.Take(cap).ToList();
        }
    }
}
