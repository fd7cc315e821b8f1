using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Kerbs
{
    // THE COPING PICTURES ON A LAID RUN: every mitred or butt corner takes the family's
    // CORNER member, an open run's first and last pieces the STOP END member.
    // HAND PIECES are never reassigned.
    public static class CopingRun
    {
        public static void Apply(KerbLaid laid, KerbFamily fam, bool closed)
        {
            if (laid == null || fam == null) return;
            KerbMember corner = fam.OfPiece("corner").FirstOrDefault();
            KerbMember stopEnd = fam.OfPiece("stopend").FirstOrDefault();
            int cn = 0, sn = 0;
            // CORNERS: the last non-hand piece of the stretch before each mitre or butt corner
            if (corner != null)
            {
                // Each CornerSegs value's first segment names the stretch that ends at that
                // corner.
                foreach (KeyValuePair<int, int[]> kv in laid.CornerSegs)
                {
                    if (!laid.Corners.TryGetValue(kv.Key, out string fxn) || fxn == null) continue;
                    if (!(fxn.StartsWith("mitre", StringComparison.Ordinal)) && fxn != "butt") continue;
                    if (!laid.StretchOfSeg.TryGetValue(kv.Value[0], out int si)) continue;
                    // The corner member goes on the stretch's highest-chainage non-hand piece,
                    // which is the piece just before the corner.
                    KerbPiece p = laid.Pieces.Where(q => q.Stretch == si && !(q.Kind == KerbPieceKind.Hand)).OrderByDescending(q => q.Chainage).FirstOrDefault();
                    if (p == null) continue;
                    // A corner member is laid as a whole unmitred piece. The member itself carries
                    // the turn.
                    p.Member = corner; p.Kind = KerbPieceKind.Whole; p.MitreDeg = 0;
                    cn++;
                }
            }
            // STOP ENDS: only a run NOT laid as a closed loop — the run's first and
            // last pieces. A closed run has no ends.
            if (stopEnd != null && !closed)
            {
                // Pieces already made corners are skipped, so a stop end never overwrites a
                // corner. With one candidate piece, only one stop end is counted.
                List<KerbPiece> ends = laid.Pieces.Where(p => p.Kind != KerbPieceKind.Hand && !(p.Member == corner))
                    .OrderBy(p => p.Chainage).ToList();
                if (ends.Count > 0) { ends[0].Member = stopEnd; sn++; }
                if (ends.Count > 1) { ends[ends.Count - 1].Member = stopEnd; sn++; }
            }
            if (cn + sn > 0)
                laid.Notes.Add((sn > 0 ? sn + (sn == 1 ? " Stop End" : " Stop Ends") : "") + (sn > 0 && cn > 0 ? " · " : "")
                    + (cn > 0 ? cn + (cn == 1 ? " Corner" : " Corners") : ""));
        }
    }

    // THE RUN's FACE + BACK ASSIGNMENT (pure geometry so tests drive it): chains of joined
    // lines, longest first; a shorter chain that runs along a face at the width is its back.
    public sealed class KerbChain
    {
        public KerbLine Line;
        public int BackSide;                 // +1 / −1
        public List<int> From = new List<int>();
        public int Back = -1;
    }
    public static class KerbAssign
    {
        public const double JoinTolMm = 1.0;
        public const double BackTolMm = 5.0;

        // THE JOINED CHAINS of a list of 2D kerb lines, and each face's back
        public static List<KerbChain> Chains(IList<KerbLine> lines, double widthMm)
        {
            List<KerbChain> o = new List<KerbChain>();
            if (lines == null) return o;
            // Lines that are null or have fewer than two points are dropped before chaining.
            List<int> pool = Enumerable.Range(0, lines.Count).Where(i => lines[i] != null && lines[i].Pts.Count >= 2).ToList();
            while (pool.Count > 0)
            {
                KerbChain ch = new KerbChain { From = { pool[0] } };
                pool.RemoveAt(0);
                bool grown = true;
                // The pool is rescanned until a pass adds nothing, so a line that joins only
                // through a later line still ends up in the chain.
                while (grown)
                {
                    grown = false;
                    foreach (int i in pool.ToList())
                        if (KerbLines.Join(ch.From.Concat(new[] { i }).Select(k => lines[k]).ToList(), JoinTolMm) != null)
                        { ch.From.Add(i); pool.Remove(i); grown = true; }
                }
                ch.Line = KerbLines.Join(ch.From.Select(k => lines[k]).ToList(), JoinTolMm);
                // A seed that cannot join even alone is discarded.
                if (ch.Line != null) o.Add(ch);
            }
            // Without a positive width, the chains come back without backs.
            if (!(widthMm > 0)) return o;
            // BACKS: longest face first; a chain no longer than its face that follows it at the width
            foreach (KerbChain f in o.OrderByDescending(x => x.Line.Length).ToList())
            {
                // A chain already taken as a back has been removed, so it can't be given a back of
                // its own.
                if (!o.Contains(f) || f.Back >= 0) continue;   // a back edges nothing
                foreach (KerbChain c in o.ToList())
                {
                    // A back must be no longer than its face, within 1e-6.
                    if (c == f || c.Line.Length > f.Line.Length + 1e-6) continue;
                    int side;
                    if (!IsBackOf(f.Line, c.Line, widthMm, out side)) continue;
                    // Back stores only the chain's first source-line index, and the back chain is
                    // dropped from the result.
                    f.Back = c.From[0];
                    f.BackSide = side;
                    o.Remove(c);
                    break;
                }
            }
            return o;
        }

        // a back is a FOLLOWER of its face: sampled along its length, every point stands the
        // width off the face within the tolerance; the side is the majority of the samples
        public static bool IsBackOf(KerbLine face, KerbLine back, double widthMm, out int side)
        {
            side = 0;
            if (face == null || back == null) return false;
            double L = back.Length;
            // A back shorter than 1 mm is rejected before sampling.
            if (L < 1.0) return false;
            const int n = 8;
            int votes = 0;
            // Nine samples, at both ends and every eighth, must each sit the width off the face
            // within 5 mm.
            for (int i = 0; i <= n; i++)
            {
                LayPt p = back.PointAt(L * i / n);
                double u = face.DistAt(p);
                LayPt f = face.PointAt(u);
                if (Math.Abs((p - f).Length - widthMm) > BackTolMm) return false;
                // The face tangent is taken over ±1 mm and clamped to the face ends. The sign of
                // its cross product with the offset gives the side of each sample.
                LayPt tg = face.PointAt(Math.Min(face.Length, u + 1.0)) - face.PointAt(Math.Max(0, u - 1.0));
                votes += Math.Sign(tg.Cross(p - f));
            }
            // A tied vote counts as +1.
            side = votes >= 0 ? +1 : -1;
            return true;
        }

        // the back's edge half a width past the face
        public static double FaceShiftMm(double widthMm) => Math.Max(0, widthMm) / 2;

        public static string OldWords(int n)
            => "Runs Drawn the Old Way · " + n + " — " + (n == 1 ? "a kerb drawn" : "kerbs drawn")
             + " as a line type, its width centred on the line: no pieces, no side. Upgrade asks each run's"
             + " side once, sets its face half a width toward the road and lays its pieces (one Ctrl+Z). The"
             + " count stays right either way.";
    }

    // THE QUANTITY WORDS — pure facts (no Document)
    public static class KerbBoq
    {
        public const double TightRadiusMm = 12000;
        public const string TightSuffix = "|kerb≤12";
        public const string StraightWords = "straight or curved over 12 m";
        public const string TightWords = "curved to 12 m radius or less";

        // THE TIGHT LENGTH: CURVED stretches only
        public static double TightMm(KerbLaid laid)
        {
            if (laid == null) return 0;
            // Only stretches flagged Curve with radius up to 12 m count. A straight stretch never
            // counts, whatever its radius value.
            return laid.Stretches.Where(s => s.Curve && s.RadiusMm <= TightRadiusMm + 1e-6).Sum(s => s.To - s.From);
        }

        // SPLIT in place; the straight line keeps its old key and words
        public static void Split(CountRow c, PlantBeds.BoqLine own, List<PlantBeds.BoqLine> o)
        {
            if (c == null || own == null || o == null) return;
            if (!(c.TightCurveM > 0) || !c.IsLinear) return;
            // The tight length is capped at the line's quantity, so the straight line never goes
            // negative.
            double tight = Math.Min(BillUnits.Len(c.TightCurveM), own.Qty);
            if (!(tight > 0)) return;
            own.Qty -= tight;
            own.Words = StraightWords;
            // The tight line carries the same unit under the straight key plus "|kerb≤12", which
            // keeps it next to its parent.
            o.Add(new PlantBeds.BoqLine { KeySuffix = own.KeySuffix + TightSuffix, Unit = own.Unit, Qty = tight, Words = TightWords });
        }
    }

    // THE CARD WORDS a kerb report writes, read back by the document
    public static class KerbCardWords
    {
        public static bool Read(IEnumerable<string> words, out string runId, out string itemId, out string variantKey, out string variantId)
        {
            runId = ""; itemId = ""; variantKey = ""; variantId = "";
            if (words == null) return false;
            foreach (string w in words)
            {
                if (string.IsNullOrEmpty(w)) continue;
                if (w.StartsWith("RUN:", StringComparison.Ordinal)) runId = w.Substring(4);
                else if (w.StartsWith("ITEM:", StringComparison.Ordinal)) itemId = w.Substring(5);
                else if (w.StartsWith("K:", StringComparison.Ordinal))
                {
                    // A K: word holds the Base64 UTF-8 key, a second field that is not read, and
                    // the variant id.
                    string[] t = w.Substring(2).Split('|');
                    // A key that is not valid Base64 reads as empty, not as a failure.
                    try { variantKey = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(t[0])); }
                    catch { variantKey = ""; }
                    variantId = t.Length > 2 ? t[2] : "";
                }
            }
            // A card counts as read only when it carries a run id. The other fields may stay
            // empty.
            return runId.Length > 0;
        }

        // "A × N" with cut pieces counted once
        public static string Pieces(IEnumerable<KerbTally> tally)
        {
            if (tally == null) return "";
            // Only tallies without an item id and with at least one piece are counted.
            List<KerbTally> own = tally.Where(t => t != null && string.IsNullOrEmpty(t.ItemId) && t.Whole + t.Cut > 0).ToList();
            if (own.Count == 0) return "";
            // Codes are grouped ignoring case, and the largest count comes first. Cut pieces are
            // already in each code's count, and the trailing "cut" figure repeats them only as a
            // total.
            List<string> o = own.GroupBy(t => string.IsNullOrEmpty(t.Code) ? "No Code" : t.Code, StringComparer.OrdinalIgnoreCase)
                .Select(g => new { Code = g.Key, N = g.Sum(t => t.Whole + t.Cut) })
                .OrderByDescending(x => x.N).ThenBy(x => x.Code, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.Code + " × " + x.N.ToString(CultureInfo.InvariantCulture)).ToList();
            int cut = own.Sum(t => t.Cut);
            if (cut > 0) o.Add(cut.ToString(CultureInfo.InvariantCulture) + " cut");
            return string.Join(" · ", o.ToArray());
        }
    }
}
