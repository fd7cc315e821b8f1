using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Borders
{
    /// <summary>
    /// The phrases that say what is the matter with a band whose outline moved or is gone,
    /// and the door strings (<c>bhost:…</c>) the commands write and read back.
    /// </summary>
    public static class BorderHostWords
    {
        public const string OutOfDateSubject = "Border Out of Date";
        public const string MissingSubject = "Host Missing";

        /// <summary>The receipt's producer.</summary>
        public const string Producer = "borderhost";

        public const string KeyMoved = "bhost:moved";

        public const string KeyGone = "bhost:gone";

        /// <summary>The prefix every host door carries.</summary>
        public const string DoorPrefix = "bhost:";

        /// <summary>The door that lays every band back on its outline.</summary>
        public const string RelayAllDoor = DoorPrefix + "relayall";

        public const string LetGoTip = "the band stays where it is and forgets its outline — one Ctrl+Z";
        public const string ShowTip = "the band lit and in view; nothing changes";

        /// <summary>The door that lays one band again on its outline.</summary>
        public static string RelayDoor(string borderId) => DoorPrefix + "relay:" + borderId;

        /// <summary>The door that makes one band forget its outline.</summary>
        public static string LetGoDoor(string borderId) => DoorPrefix + "letgo:" + borderId;

        /// <summary>The door that finds any number of drawn bands.</summary>
        public static string ShowDoor(string handles) => DoorPrefix + "show:" + handles;

        /// <summary>
        /// The door that forgets several bands' outlines. <paramref name="borderIds"/>: blanks
        /// dropped, order kept, duplicates once.
        /// </summary>
        public static string LetGoDoor(IEnumerable<string> borderIds)
            => DoorPrefix + "letgo:" + string.Join(",", (borderIds ?? Array.Empty<string>())
                .Where(x => !string.IsNullOrEmpty(x)).Distinct().ToArray());

        /// <summary>
        /// The door that finds a group of drawn bands. Nulls and empties are dropped.
        /// </summary>
        public static string ShowDoor(IEnumerable<string> handles)
            => DoorPrefix + "show:" + string.Join(",", (handles ?? Array.Empty<string>()).Where(x => !string.IsNullOrEmpty(x)).ToArray());

        /// <summary>
        /// The button word for letting go: "Let Go" for exactly one band, "Let Go All" for any
        /// other count.
        /// </summary>
        public static string LetGoWord(int n) => n == 1 ? "Let Go" : "Let Go All";

        /// <summary>Reads the host doors this module writes: <c>true</c>, the action, and its tail (every form uses ':' as its only sub-separator).</summary>
        public static bool ReadDoor(string door, out string act, out string arg)
        {
            act = null;
            arg = null;
            // Only strings carrying the exact, case-sensitive prefix are read.
            if (string.IsNullOrEmpty(door) || door.StartsWith(DoorPrefix, StringComparison.Ordinal) == false) return false;
            var rest = door.Substring(DoorPrefix.Length);
            // Only the first ':' splits the string, so any further colons stay in arg. Example:
            // "bhost:relay:b1" gives relay and b1; "bhost:relayall" gives relayall and a null arg.
            int at = rest.IndexOf(':');
            act = at < 0 ? rest : rest.Substring(0, at);
            arg = at < 0 ? null : rest.Substring(at + 1);
            // A bare "bhost:" has no action and reads as false.
            return act.Length > 0;
        }

        /// <summary>
        /// names is shown as given; n only picks the singular or plural wording.
        /// </summary>
        public static string OutOfDate(string names, int n)
            => OutOfDateSubject + ": " + (n == 1 ? "1 band no longer on its outline" : n.ToString(Inv) + " bands no longer on their outlines")
                + " (" + names + ") — the outline it was drawn round moved or changed shape. "
                + "Re-Lay puts the band back on the outline as it is now (one Ctrl+Z); Show finds it; Leave It keeps it where it is.";

        public static string Missing(string names, int n)
            => MissingSubject + ": " + (n == 1 ? "1 band's outline is gone" : n.ToString(Inv) + " bands' outlines are gone")
                + " (" + names + ") — the band stays where it is. Let Go forgets the outline (one Ctrl+Z); Show finds the band.";

        /// <summary>The receipt's "what this touched" line.</summary>
        public static string What(int n, bool missing)
            => missing ? (n == 1 ? "1 band's outline is gone" : n.ToString(Inv) + " bands' outlines are gone")
                       : (n == 1 ? "1 band off its outline" : n.ToString(Inv) + " bands off their outlines");

        /// <summary>The receipt and the button's report: the repair, in words, and the Undo the author has.</summary>
        public static string Relaid(string words, double fromM, double toM, int fromPieces, int toPieces)
            => (words ?? "the band") + " laid again on its outline: " + fromM.ToString("0.00", Inv) + " → " + toM.ToString("0.00", Inv)
                + " m, " + fromPieces.ToString("N0", Inv) + " → " + toPieces.ToString("N0", Inv) + " pieces. One Ctrl+Z puts it back.";

        public static string LetGo(int n)
            => (n == 1 ? "1 band forgets" : n.ToString(Inv) + " bands forget") + " its outline: it stays where it is, "
                + "and nothing follows it now. One Ctrl+Z puts it back.";

        /// <summary>
        /// The invariant culture keeps numbers in the messages free of the user's locale
        /// separators.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }

    /// <summary>One finished piece of a Border: its outline and the settings its labels need.</summary>
    public sealed class BorderPiece
    {
        public List<Lay.LayPt> Poly;
        public PieceKind Kind;
        /// <summary>Area / one full piece.</summary>
        public double Ratio;
        public int Course;
        public string Seam;
        public double TaperOut, TaperIn;
        /// <summary>The loop this piece belongs to, -1 off one.</summary>
        public int Loop = -1;
        /// <summary>The plan edge this piece belongs to, -1 off one.</summary>
        public int Edge = -1;
    }

    /// <summary>
    /// What a Border's pieces add up to.
    /// </summary>
    public sealed class BorderTally
    {
        public int Full, Cut, Slivers, Corners, Tapers, Stops;
        public int Pieces => Full + Cut + Slivers + Corners + Tapers + Stops;
        /// <summary>The smallest area ratio among cut / sliver / taper pieces (1.0 when there are none).</summary>
        public double Smallest = 1;

        /// <summary>
        /// The sum over the piece list: every kind counted, plus the smallest part ratio.
        /// </summary>
        public static BorderTally Of(IEnumerable<BorderPiece> pieces)
        {
            var tally = new BorderTally();
            // Any kind not named here is counted as Cut and also lowers Smallest.
            foreach (var pc in pieces)
            {
                // Full, corner and stop pieces leave Smallest alone, so it stays 1 when there are
                // no cut, sliver or taper pieces.
                if (pc.Kind == PieceKind.Full) tally.Full++;
                else if (pc.Kind == PieceKind.Sliver) { tally.Slivers++; tally.Smallest = Math.Min(tally.Smallest, pc.Ratio); }
                else if (pc.Kind == PieceKind.Corner) tally.Corners++;
                else if (pc.Kind == PieceKind.Stop) tally.Stops++;
                else if (pc.Kind == PieceKind.Taper) { tally.Tapers++; tally.Smallest = Math.Min(tally.Smallest, pc.Ratio); }
                else { tally.Cut++; tally.Smallest = Math.Min(tally.Smallest, pc.Ratio); }
            }
            return tally;
        }
    }

    /// <summary>
    /// Laying pieces along one leg of a Border. Along-line position is measured along the
    /// leg's own edge; the returned polygons are clipped to the leg's outline.
    /// </summary>
    public static class BorderLeg
    {
        /// <summary>A part whose area is below this share of one full piece is a sliver.</summary>
        public const double SliverShare = 1.0 / 3.0;

        /// <summary>A part within this tolerance of one full piece is a full piece.</summary>
        public const double FullTolerance = 0.02;

        /// <summary>
        /// Where the along-the-line joints fall for one leg, by the make-up rule. No remainder
        /// means evenly spaced whole pieces.
        /// </summary>
        public static List<double> Joints(double a, double b, double p, BorderMakeUp rule)
        {
            var v = new List<double>();
            // Counting back from b leaves the remainder as the first piece; the sort puts the
            // joints in ascending order. Example: a=0, b=1000, p=300 gives 100, 400, 700.
            if (rule == BorderMakeUp.AtStart) { for (double t = b - p; t > a + 1e-6; t -= p) v.Add(t); v.Sort(); return v; }
            // A leg of zero or negative length gets no joints and so lays as one piece.
            var length = b - a; if (length <= 1e-6) return v;
            // The remainder falls on the last piece. Example: a=0, b=1000, p=300 gives 300, 600,
            // 900, so the end piece is 100.
            if (rule == BorderMakeUp.AtEnd) { for (double t = a + p; t < b - 1e-6; t += p) v.Add(t); return v; }
            if (rule == BorderMakeUp.Equal)
            {
                // Every piece is the same width and none is wider than p. Example: length 1000,
                // p=300 gives 4 pieces of 250, joints at 250, 500, 750.
                var pieces = Math.Max(1, Math.Ceiling(length / p - 1e-9)); var w = length / pieces;
                for (int t = 1; t < pieces; t++) v.Add(a + t * w);
                return v;
            }
            // The 1e-9 keeps an exact multiple from flooring one short because of rounding.
            int k = (int)Math.Floor(length / p + 1e-9);
            double rem = length - k * p;
            // The leg is a whole number of pieces, so it needs k-1 interior joints and no cut.
            if (rem < 1e-6) { for (int t = 1; t < k; t++) v.Add(a + t * p); return v; }
            if (rule == BorderMakeUp.RunEnd)
            {
                // If the remainder is at least a third of a piece (or the leg is shorter than one
                // piece), it is laid as its own end piece. Otherwise the last full piece and the
                // remainder are shared out evenly. Example: a=0, b=950, p=300 (rem 50) gives 300,
                // 600, 775, so the last two pieces are 175 each.
                if (rem >= p / 3 - 1e-6 || k == 0) for (int t = 1; t <= k; t++) v.Add(a + t * p);
                else
                {
                    for (int t = 1; t < k; t++) v.Add(a + t * p);
                    v.Add(a + (k - 1) * p + (p + rem) / 2);
                }
                // Joints on or within 1e-6 of an end are dropped so that no zero-width piece is
                // made.
                v.RemoveAll(x => x <= a + 1e-6 || x >= b - 1e-6);
                return v;
            }
            // The remainder sits between the two halves of full pieces. Example: a=0, b=1000,
            // p=300 (k=3, rem 100) gives 300, 600, 700, so the pieces are 300, 300, 100, 300.
            if (rule == BorderMakeUp.OneMidLeg || rem >= p / 3 || k == 0)
            {
                int half1 = (int)Math.Ceiling(k / 2.0), half2 = k - half1;
                for (int t = 1; t <= half1; t++) v.Add(a + t * p);
                for (int t = 1; t <= half2; t++) v.Add(b - t * p);
            }
            else
            {
                // Centred: the remainder joins one full piece in the middle, split in two equal
                // parts, the ends continuing the laid spacing.
                int k2 = k - 1, half1 = k2 / 2, half2 = k2 - half1;
                for (int t = 1; t <= half1; t++) v.Add(a + t * p);
                // Example: a=0, b=950, p=300 (rem 50) gives 300, 475, 650, so the pieces are 300,
                // 175, 175, 300.
                v.Add(a + half1 * p + (p + rem) / 2);
                for (int t = 1; t <= half2; t++) v.Add(b - t * p);
            }
            v.RemoveAll(x => x <= a + 1e-6 || x >= b - 1e-6);
            // The two halves are added in opposite directions, so a sort is needed to put the
            // joints back in ascending order.
            v.Sort(); return v;
        }

        /// <summary>
        /// The pieces along one leg, each clipped and classified. <paramref name="full"/>, when
        /// positive, is the area of one full piece the classification reads.
        /// </summary>
        public static List<BorderPiece> Lay(
            Lay.LayPt O, Lay.LayPt e, Lay.LayPt n, double d,
            IList<Lay.LayPt> quad, double p, BorderMakeUp rule, double full = 0)
            => Lay(O, e, n, d, quad, p, rule, full, out _);

        /// <summary>
        /// <see cref="Lay(Lay.LayPt, Lay.LayPt, Lay.LayPt, double, IList{Lay.LayPt}, double, BorderMakeUp, double)"/>,
        /// also reporting the leg's extent along its own edge.
        /// </summary>
        public static List<BorderPiece> Lay(
            Lay.LayPt O, Lay.LayPt e, Lay.LayPt n, double d,
            IList<Lay.LayPt> quad, double p, BorderMakeUp rule, double full, out double length)
        {
            // The leg's extent is the span of the quad's corners projected on e, measured from O.
            double a = double.MaxValue, b = double.MinValue;
            foreach (var q in quad) { var x = (q - O).Dot(e); if (x < a) a = x; if (x > b) b = x; }
            length = b - a;
            // Sentinel joints 5 units past each end (and -5 / d+5 across) make each strip overhang
            // the quad, so the clip alone decides the real piece edges.
            var joints = new List<double> { a - 5 };
            joints.AddRange(Joints(a, b, p, rule));
            joints.Add(b + 5);
            // With no full area given, a full piece is taken as p × d.
            double fullArea = full > 0 ? full : p * d;
            Func<double, double, List<Lay.LayPt>> clip = (t0, t1) => LayMath.ClipConvex(
                new List<Lay.LayPt> { At(O, e, n, t0, -5), At(O, e, n, t1, -5), At(O, e, n, t1, d + 5), At(O, e, n, t0, d + 5) }, quad);
            if (rule == BorderMakeUp.RunEnd && joints.Count >= 3)
            {
                // Re-mix a sliver at the run's end with its neighbour: drop the joint between
                // them when the two fit within one piece, else split their area evenly.
                int m = joints.Count;
                var endBand = clip(joints[m - 2], joints[m - 1]);
                double endArea = endBand.Count < 3 ? 0 : Math.Abs(LayMath.Area(endBand));
                // Bands under an area of 1 are treated as empty, the same cutoff that drops pieces
                // below.
                if (endArea >= 1 && endArea < fullArea * SliverShare)
                {
                    var prevBand = clip(joints[m - 3], joints[m - 2]);
                    double prevArea = prevBand.Count < 3 ? 0 : Math.Abs(LayMath.Area(prevBand));
                    double half = (endArea + prevArea) / 2;
                    // The span of the last two bands is capped to the leg's own extent, not the
                    // sentinels. If that span fits within one piece, the joint between them is
                    // removed and the two merge.
                    if (prevArea >= 1 && Math.Min(joints[m - 1] - 5, b) - Math.Max(joints[m - 3], a) <= p + 1e-6)
                        joints.RemoveAt(m - 2);
                    else if (prevArea >= 1 && half >= fullArea * SliverShare)
                    {
                        double lo = joints[m - 3], hi = joints[m - 2];
                        // The search finds the joint where the end band holds half of the two
                        // bands' total area. A larger t shrinks the end band, which is why area >
                        // half moves lo up. Fifty halvings narrow the search well below any
                        // drawing tolerance.
                        for (int iter = 0; iter < 50; iter++)
                        {
                            double t = (lo + hi) / 2;
                            var bandArea = clip(t, joints[m - 1]);
                            double area = bandArea.Count < 3 ? 0 : Math.Abs(LayMath.Area(bandArea));
                            if (area > half) lo = t; else hi = t;
                        }
                        joints[m - 2] = (lo + hi) / 2;
                    }
                }
            }
            var pieces = new List<BorderPiece>();
            for (int k = 0; k < joints.Count - 1; k++)
            {
                var poly = clip(joints[k], joints[k + 1]);
                if (poly.Count < 3) continue;
                // Clipped scraps under an area of 1 are not laid or counted.
                double area = Math.Abs(LayMath.Area(poly)); if (area < 1) continue;
                // The ratio is always against the full area, so a merged end band can exceed 1 and
                // be classed as cut.
                pieces.Add(new BorderPiece { Poly = poly, Kind = Classify(area, fullArea), Ratio = area / fullArea });
            }
            return pieces;
        }

        /// <summary>
        /// Full covers 0.98 to 1.02 of a full piece. Below 1/3 is a sliver, and anything else,
        /// larger pieces included, is a cut. Example: with fullArea 300, areas 294 to 306 are full,
        /// under 100 is a sliver.
        /// </summary>
        public static PieceKind Classify(double area, double fullArea)
            => area >= (1 - FullTolerance) * fullArea && area <= (1 + FullTolerance) * fullArea ? PieceKind.Full
                : area < fullArea * SliverShare ? PieceKind.Sliver : PieceKind.Cut;

        /// <summary>Re-flags a piece by its area against a full one: full / cut / sliver by the same yardsticks (corners keep their kind).</summary>
        public static BorderPiece Reclass(BorderPiece pc, double fullArea)
        {
            double area = Math.Abs(LayMath.Area(pc.Poly));
            pc.Ratio = area / fullArea;
            // Only corners keep their kind here; stop, taper and every other kind are reclassed by
            // area.
            if (pc.Kind != PieceKind.Corner) pc.Kind = Classify(area, fullArea);
            return pc;
        }

        /// <summary>
        /// t runs along e and u runs across along n, both measured from O.
        /// </summary>
        private static Lay.LayPt At(Lay.LayPt O, Lay.LayPt e, Lay.LayPt n, double t, double u)
            => new Lay.LayPt(O.X + e.X * t + n.X * u, O.Y + e.Y * t + n.Y * u);
    }
}
