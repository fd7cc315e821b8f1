/*
 * Checks that a motif insertion keeps its own size, then turns and moves the motif's closed pieces
 * to a placement point. It merges those pieces into one outline and counts stones per label. The
 * outline comes from a Clipper union: gaps up to twice CloseMm are closed by growing and then
 * shrinking, the largest ring is kept, and the result is refused when another sizable ring lies
 * outside it. Stone counts become comma-joined "label:count" text, with labels escaped by Esc.
 * That text can be read back, summed and wrapped with the "stones:" prefix. AddBy uses
 * PieceTally.AddText when neither side has the prefix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Clipper2Lib;
using LandscapeSuite.Core.Borders;

namespace LandscapeSuite.Core.Lay
{
    // The placed motif: its own-size check, placement, outline, stone counts
    //  and the short text those counts are stored in.
    public static class LayMotif
    {
        /// <summary>
        /// Decimal places passed to every Clipper call here.
        /// </summary>
        private const int Prec = 2;
        /// <summary>
        /// Each piece grows and then shrinks by this distance, so joints up to 20 mm wide between
        /// neighbouring pieces close up.
        /// </summary>
        public const double CloseMm = 10d;
        /// <summary>
        /// Used as the relative scale tolerance, the smallest piece area kept in Outline and the
        /// distance under which Tidy treats two points as one.
        /// </summary>
        public const double ScaleTol = 1e-06;
        public const string ScaleRefused = "A size change is a new motif: a motif is placed at its own size — turned, never scaled.";
        public const string NoPieces = "the block has no closed pieces: a motif is a block of closed polylines or circles";
        public const string NotOneOutline = "its pieces do not make one outline: a motif's pieces touch (joints up to 20 mm)";
        public const string ByPrefix = "stones:";

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static bool OwnSize(double sx, double sy, double sz, double unitFactor, out string why)
        {
            // A zero or negative unit factor counts as 1.
            double u = unitFactor > 0d ? unitFactor : 1d;
            // The sign is ignored, so mirrored insertions pass; the tolerance grows with u. With u
            // = 1000 the limit is 1e-3, so 1000.0005 and -1000 pass and 1000.01 fails.
            Func<double, bool> isOwn = s => Math.Abs(Math.Abs(s) - u) <= ScaleTol * Math.Max(1d, u);
            // A Z scale of practically zero also passes, as well as one equal to u.
            bool ok = isOwn(sx) && isOwn(sy) && (isOwn(sz) || Math.Abs(sz) < 1e-12);
            why = ok ? null : ScaleRefused;
            return ok;
        }

        public static bool OwnSize(double scale, out string why)
        {
            // One uniform scale, checked against a unit factor of 1.
            return OwnSize(scale, scale, scale, 1d, out why);
        }

        /// <summary>
        /// Each point is turned counter-clockwise by turnDeg about the motif origin, then moved by
        /// at. With turnDeg 90, point (10,0) and at (100,100), c≈0 and s=1, giving (100,110). New
        /// pieces with the same layer are built, and null pieces or loops are skipped.
        /// </summary>
        public static List<MotifPiece> Placed(IList<MotifPiece> def, LayPt at, double turnDeg)
        {
            double rad = turnDeg * Math.PI / 180d;
            double c = Math.Cos(rad);
            double s = Math.Sin(rad);
            List<MotifPiece> placed = new List<MotifPiece>();
            if (def == null) return placed;
            foreach (MotifPiece piece in def)
            {
                if (piece == null || piece.Loop == null) continue;
                placed.Add(new MotifPiece(piece.Layer,
                    piece.Loop.Select(q => new LayPt(at.X + q.X * c - q.Y * s, at.Y + q.X * s + q.Y * c))));
            }
            return placed;
        }

        public static List<LayPt> Outline(IList<MotifPiece> pieces, out string why, double closeMm = CloseMm)
        {
            why = null;
            PathsD paths = new PathsD();
            if (pieces != null)
            {
                foreach (MotifPiece piece in pieces)
                {
                    // Pieces with fewer than three points or with practically zero area are left
                    // out of the union.
                    if (piece != null && piece.Loop != null && piece.Loop.Count >= 3 &&
                        Math.Abs(LayMath.Area(piece.Loop)) > ScaleTol)
                        paths.Add(Path(piece.Loop));
                }
            }
            if (paths.Count == 0)
            {
                why = NoPieces;
                return null;
            }

            // NonZero union joins overlapping pieces into shared rings.
            PathsD merged = Clipper.Union(paths, null, FillRule.NonZero, Prec);
            if (closeMm > 0d)
            {
                // Grow with miter joins (limit 4), union, then shrink by the same distance, so
                // narrow joints fill while the outer edge returns to about its first size. A
                // closeMm of zero or less skips this step.
                merged = Clipper.InflatePaths(merged, closeMm, JoinType.Miter, EndType.Polygon, 4d, Prec, 0d);
                merged = Clipper.Union(merged, null, FillRule.NonZero, Prec);
                merged = Clipper.InflatePaths(merged, -closeMm, JoinType.Miter, EndType.Polygon, 4d, Prec, 0d);
                merged = Clipper.Union(merged, null, FillRule.NonZero, Prec);
            }

            List<List<LayPt>> rings = merged
                .Where(q => q.Count >= 3)
                .Select(q => q.Select(v => new LayPt(v.x, v.y)).ToList())
                .ToList();
            if (rings.Count == 0)
            {
                why = NoPieces;
                return null;
            }

            // The ring with the largest absolute area is taken as the outline.
            List<LayPt> outer = rings.OrderByDescending(l => Math.Abs(LayMath.Area(l))).First();
            foreach (List<LayPt> ring in rings)
            {
                // Rings under 1 square unit are treated as slivers and ignored.
                if (ring == outer || Math.Abs(LayMath.Area(ring)) < 1d) continue;
                // A ring whose centroid or first vertex lies inside the outline counts as a hole.
                // A ring that does neither is a separate island, so the pieces do not form one
                // outline and the method returns null.
                if (!LayMath.Inside(outer, LayMath.Centroid(ring)) && !LayMath.Inside(outer, ring[0]))
                {
                    why = NotOneOutline;
                    return null;
                }
            }

            List<LayPt> tidy = Tidy(outer);
            // Reversed so that LayMath.Area of the returned loop is not negative.
            if (LayMath.Area(tidy) < 0d) tidy.Reverse();
            return tidy;
        }

        /// <summary>
        /// Removes repeated points, a closing point equal to the first, and points lying on the
        /// straight line between their neighbours.
        /// </summary>
        private static List<LayPt> Tidy(IList<LayPt> loop)
        {
            List<LayPt> pts = new List<LayPt>();
            foreach (LayPt p in loop)
            {
                // Written as a negated greater-than, so a NaN distance also drops the point.
                if (pts.Count != 0 && !((pts[pts.Count - 1] - p).Length > ScaleTol)) continue;
                pts.Add(p);
            }
            if (pts.Count > 1 && (pts[0] - pts[pts.Count - 1]).Length <= ScaleTol)
                pts.RemoveAt(pts.Count - 1);

            int i = 0;
            // Never goes below three points. The index stays put after a removal, so the point
            // that moves into slot i is checked too.
            while (pts.Count > 3 && i < pts.Count)
            {
                LayPt prev = pts[(i + pts.Count - 1) % pts.Count];
                LayPt cur = pts[i];
                LayPt next = pts[(i + 1) % pts.Count];
                LayPt toCur = cur - prev;
                LayPt toNext = next - prev;
                double span = toNext.Length;
                // Perpendicular distance of cur from the line prev→next, found as the cross
                // product divided by the span. If prev and next coincide, the distance from cur to
                // prev is used instead.
                double off = span > 1e-12 ? Math.Abs(toCur.X * toNext.Y - toCur.Y * toNext.X) / span : toCur.Length;
                // Removed only when it is within 0.01 of the line and lies between prev and next.
                // For prev (0,0), cur (5,0.005), next (10,0): off = 0.05/10 = 0.005, dot = 50 and
                // 5 ≤ 10, so it goes. A spike at (15,0) is kept because 15 > 10.
                if (off <= 0.01 && toCur.Dot(toNext) >= 0d && toCur.Length <= span)
                    pts.RemoveAt(i);
                else
                    i++;
            }
            return pts;
        }

        /// <summary>
        /// Groups pieces by label, ignoring case. The label comes from map.Label, or from the raw
        /// layer when there is no map. Each group adds up its piece count and absolute area, and
        /// keeps the layer of the first piece seen.
        /// </summary>
        public static List<MotifStone> Stones(IList<MotifPiece> pieces, MotifMap map = null)
        {
            List<MotifStone> stones = new List<MotifStone>();
            if (pieces == null) return stones;
            foreach (MotifPiece piece in pieces)
            {
                if (piece == null || piece.Loop == null || piece.Loop.Count < 3) continue;
                string label = map == null ? (piece.Layer ?? "") : map.Label(piece.Layer);
                MotifStone stone = stones.FirstOrDefault(x => string.Equals(x.Label, label, StringComparison.OrdinalIgnoreCase));
                if (stone == null)
                {
                    stone = new MotifStone { Layer = piece.Layer ?? "", Label = label };
                    stones.Add(stone);
                }
                stone.Count++;
                stone.Mm2 += Math.Abs(LayMath.Area(piece.Loop));
            }
            return stones;
        }

        public static int PieceCount(IList<MotifStone> stones)
        {
            if (stones == null) return 0;
            return stones.Sum(s => s.Count);
        }

        public static string Counts(IList<MotifStone> stones)
        {
            if (stones == null) return "";
            // Only the counts, in the order of the list, joined by " · ".
            return string.Join(" · ", stones.Select(s => s.Count.ToString(Inv)));
        }

        public static string StonesWords(IList<MotifStone> stones)
        {
            if (stones == null) return "";
            return string.Join(" · ", stones.Select(s => s.Count.ToString(Inv) + " " + s.Label));
        }

        public static string RowTitle(string name, int placed)
        {
            // A null name becomes "Motif"; "Bench" with 3 gives "Bench × 3".
            return (name ?? "Motif").Trim() + " × " + placed.ToString(Inv);
        }

        public static string StonesText(IList<MotifStone> stones)
        {
            if (stones == null) return "";
            // Stones with a count of zero or less are dropped. Labels are escaped, so A=3 and
            // "B,C"=2 give "A:3,B%2CC:2".
            return string.Join(",", stones.Where(s => s.Count > 0).Select(s => Esc(s.Label) + ":" + s.Count.ToString(Inv)));
        }

        public static List<KeyValuePair<string, long>> ReadStones(string text)
        {
            List<KeyValuePair<string, long>> list = new List<KeyValuePair<string, long>>();
            if (string.IsNullOrEmpty(text)) return list;
            foreach (string item in text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Splits at the last colon. Escaped labels contain no raw colon, so that colon is
                // always the one before the count.
                int colon = item.LastIndexOf(':');
                long n;
                // Items with no colon, an empty label or a count that will not parse are skipped.
                if (colon <= 0 || !long.TryParse(item.Substring(colon + 1), NumberStyles.Integer, Inv, out n)) continue;
                string label = Unesc(item.Substring(0, colon));
                // Repeated labels are summed, ignoring case, under the first spelling: "a:2,A:3"
                // reads as a single entry ("a", 5).
                int at = list.FindIndex(kv => string.Equals(kv.Key, label, StringComparison.OrdinalIgnoreCase));
                if (at < 0)
                    list.Add(new KeyValuePair<string, long>(label, n));
                else
                    list[at] = new KeyValuePair<string, long>(list[at].Key, list[at].Value + n);
            }
            return list;
        }

        public static string AddStones(string a, string b)
        {
            // When one side is empty, the other is returned as it stands, without being read or
            // rewritten.
            if (string.IsNullOrEmpty(a)) return b ?? "";
            if (string.IsNullOrEmpty(b)) return a;
            // Both sides are read and merged, ignoring case: "A:2,B:1" plus "b:4,C:1" gives
            // "A:2,B:5,C:1".
            List<KeyValuePair<string, long>> sum = ReadStones(a);
            foreach (KeyValuePair<string, long> kv in ReadStones(b))
            {
                int at = sum.FindIndex(x => string.Equals(x.Key, kv.Key, StringComparison.OrdinalIgnoreCase));
                if (at < 0)
                    sum.Add(kv);
                else
                    sum[at] = new KeyValuePair<string, long>(sum[at].Key, sum[at].Value + kv.Value);
            }
            return string.Join(",", sum.Select(kv => Esc(kv.Key) + ":" + kv.Value.ToString(Inv)));
        }

        public static List<KeyValuePair<string, string>> SubLines(string stonesText)
        {
            // Counts are formatted with N0 in the invariant culture, so 1234 becomes "1,234".
            return ReadStones(stonesText)
                .Select(kv => new KeyValuePair<string, string>(kv.Key, kv.Value.ToString("N0", Inv)))
                .ToList();
        }

        public static bool IsStonesBy(string by)
        {
            return by != null && by.StartsWith(ByPrefix, StringComparison.Ordinal);
        }

        public static string StonesBy(string stonesText)
        {
            if (string.IsNullOrEmpty(stonesText)) return "";
            return ByPrefix + stonesText;
        }

        public static string StonesOfBy(string by)
        {
            if (!IsStonesBy(by)) return "";
            return by.Substring(ByPrefix.Length);
        }

        public static string AddBy(string a, string b)
        {
            // The stones arithmetic is used as soon as either side has the "stones:" prefix.
            if (IsStonesBy(a) || IsStonesBy(b))
            {
                if (string.IsNullOrEmpty(a)) return b ?? "";
                if (string.IsNullOrEmpty(b)) return a;
                return StonesBy(AddStones(StonesOfBy(a), StonesOfBy(b)));
            }
            return PieceTally.AddText(a, b);
        }

        public static string PiecesWords(string by)
        {
            // Total of all counts, formatted like 1,234.
            return ReadStones(StonesOfBy(by)).Sum(kv => kv.Value).ToString("N0", Inv);
        }

        public static string LinesText(string by)
        {
            // One line per label, as label, a tab, and the formatted count.
            return string.Join("\n", SubLines(StonesOfBy(by)).Select(kv => kv.Key + "\t" + kv.Value).ToArray());
        }

        // Separators, '%' and control characters become %XX.
        public static string Esc(string s)
        {
            StringBuilder sb = new StringBuilder();
            string text = s ?? "";
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                // Every character escaped here is below 0x80, so two hex digits always suffice;
                // ',' becomes "%2C".
                if (ch == '%' || ch == '|' || ch == ',' || ch == ';' || ch == ':' || ch == '=' || ch < ' ')
                    sb.Append('%').Append(((int)ch).ToString("X2", Inv));
                else
                    sb.Append(ch);
            }
            return sb.ToString();
        }

        public static string Unesc(string s)
        {
            // Text with no '%' is returned unchanged.
            if (string.IsNullOrEmpty(s) || s.IndexOf('%') < 0) return s ?? "";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                int code;
                // Needs two characters after '%'. A '%' that is not followed by two hex digits is
                // kept as it is.
                if (s[i] == '%' && i + 2 < s.Length &&
                    int.TryParse(s.Substring(i + 1, 2), NumberStyles.HexNumber, Inv, out code))
                {
                    sb.Append((char)code);
                    i += 2;
                }
                else
                {
                    sb.Append(s[i]);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Converts a loop into a Clipper double-precision path.
        /// </summary>
        private static PathD Path(IEnumerable<LayPt> loop)
        {
            PathD path = new PathD();
            foreach (LayPt p in loop)
                path.Add(new PointD(p.X, p.Y));
            return path;
        }
    }
}
