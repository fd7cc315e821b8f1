using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Core.SetOut;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Kerbs
{
    public sealed class CurveChoice
    {
        public CurveTake Take;
        /// <summary>The catalogued piece — the curved member, the straight, or the half.</summary>
        public KerbMember Member;
        public int Parts = 1;            // equal pieces, for CutStraights
        public double PieceMm;           // one piece's LENGTH, millimetres
        public double OpeningMm;         // the gap the bend opens at the piece's back, millimetres
        public double RadiusMm;
        public string Words()
        {
            string who = Member == null ? "a Straight" : Member.Mark;
            switch (Take)
            {
                case CurveTake.RadiusUnit: return KerbUnits.Radius(RadiusMm) + " → " + who + " Radius Unit";
                case CurveTake.Half:       return KerbUnits.Radius(RadiusMm) + " → " + who + " Half";
                case CurveTake.CutStraights:
                    return KerbUnits.Radius(RadiusMm) + " → " + who + " cut to " + KerbCurveRule.PartsWord(Parts);
                case CurveTake.Tapered:    return KerbUnits.Radius(RadiusMm) + " → " + who + " tapered";
                default:                   return KerbUnits.Radius(RadiusMm) + " → " + who + " whole";
            }
        }
    }

    public static class KerbCurveRule
    {
        /// <summary>The radius-to-catalogue tolerance, 5%.</summary>
        public const double RadiusTolerance = 0.05;

        /// <summary>The gap a length-<paramref name="l"/>, width-<paramref name="w"/> piece opens
        /// at its back on a radius-<paramref name="r"/> bend: l·w / r. +inf for r ≤ 0.</summary>
        public static double Opening(double l, double w, double r)
        {
            // The negated test also sends a NaN radius to infinity, so no straight ever fits a
            // zero, negative or NaN bend.
            if (!(r > 0)) return double.PositiveInfinity;
            // Example: a 1,000 mm by 150 mm piece on a 15,000 mm radius opens 10 mm at its back.
            return l * w / r;
        }
        public static string PartsWord(int n)
        {
            switch (n)
            {
                case 2: return "halves";
                case 3: return "thirds";
                case 4: return "quarters";
                case 5: return "fifths";
                default: return n.ToString(System.Globalization.CultureInfo.InvariantCulture) + "ths";
            }
        }

        public static bool Within(double have, double want)
        {
            // A match is within 5% of the wanted radius, so 6,000 accepts 5,700 to 6,300; a zero
            // or negative radius never matches.
            return want > 0 && have > 0 && Math.Abs(have - want) <= RadiusTolerance * want + 1e-9;
        }

        public static CurveChoice Choose(double r, bool external, KerbFamily fam, bool tapered,
                                         string pickedKey = null, bool whole = false)
        {
            KerbMember straight = fam == null ? null : fam.StraightOr(pickedKey);
            double w = straight != null ? straight.Spec.W.Value : 150;
            double l = straight != null ? straight.Spec.L.Value : 1000;
            double joint = straight != null ? straight.Spec.CurveJoint.Value : 10;
            // A missing or non-positive joint falls back to 10 mm, so the division into parts
            // below never divides by zero.
            if (!(joint > 0)) joint = 10;
            var c = new CurveChoice { RadiusMm = r, Member = straight, PieceMm = l, OpeningMm = Opening(l, w, r) };
            // The order decides precedence: tapered beats whole, whole beats a fitting straight,
            // then radius unit, then half, then cut straights.
            if (tapered) { c.Take = CurveTake.Tapered; return c; }
            if (whole) { c.Take = CurveTake.Straight; return c; }                 // per-face: the bend belongs to its OWN facet
            // A straight whose back opening fits inside the joint is laid whole, with no special
            // piece.
            if (c.OpeningMm <= joint + 1e-9) { c.Take = CurveTake.Straight; return c; }   // a whole straight

            // the radius's OWN unit — a catalogued member of the same bend direction, nearest radius first
            if (fam != null)
            {
                string bend = external ? "external" : "internal";
                // Only units of the same bend direction and within 5% qualify; the nearest radius
                // wins.
                KerbMember ru = fam.RadiusUnits.Where(m => Within(m.Spec.Radius.Value, r) && m.Spec.Bend == bend)
                                  .OrderBy(m => Math.Abs(m.Spec.Radius.Value - r)).FirstOrDefault();
                if (ru != null)
                {
                    c.Take = CurveTake.RadiusUnit; c.Member = ru;
                    c.PieceMm = ru.Spec.L.Value; c.OpeningMm = 0;
                    return c;
                }
                // the bought Half only where its OWN opening fits
                KerbMember half = fam.Half;
                // The half is taken only when its own shorter opening fits the joint; otherwise
                // the straight is cut.
                if (half != null && Opening(half.Spec.L.Value, w, r) <= joint + 1e-9)
                {
                    c.Take = CurveTake.Half; c.Member = half; c.PieceMm = half.Spec.L.Value;
                    c.OpeningMm = Opening(half.Spec.L.Value, w, r);
                    return c;
                }
            }

            // straights cut into equal pieces until each piece's opening fits the joint
            int parts = Math.Max(2, (int)Math.Ceiling(Opening(l, w, r) / joint - 1e-9));
            while (parts < 64 && l / parts > 1.8 * r) parts++;
            c.Take = CurveTake.CutStraights; c.Parts = parts;
            c.PieceMm = l / parts; c.OpeningMm = Opening(l / parts, w, r);
            return c;
        }

        /// <summary>Whether a curvature radius IS a corner radius — below the straight's own
        /// length (1,000 mm without a family).</summary>
        public static bool IsRoundCorner(double r, KerbFamily fam, string pickedKey = null)
        {
            KerbMember s = fam == null ? null : fam.StraightOr(pickedKey);
            double l = s != null ? s.Spec.L.Value : 1000;
            // A radius below the straight's length counts as a corner; the 1e-6 margin keeps a
            // radius equal to the length from counting.
            return r < l - 1e-6;
        }

        /// <summary>The corner unit for a radius and bend direction — a quadrant of that bend,
        /// nearest radius first, then one with no bend given.</summary>
        public static KerbMember Quadrant(double r, bool external, KerbFamily fam)
        {
            if (fam == null) return null;
            string bend = external ? "external" : "internal";
            // A quadrant with no bend given is only the fallback after no quadrant of the same
            // bend matches.
            return fam.Quadrants.Where(m => Within(m.Spec.Radius.Value, r) && m.Spec.Bend == bend)
                      .OrderBy(m => Math.Abs(m.Spec.Radius.Value - r)).FirstOrDefault()
                ?? fam.Quadrants.Where(m => Within(m.Spec.Radius.Value, r) && string.IsNullOrEmpty(m.Spec.Bend)).FirstOrDefault();
        }
    }

    /// <summary>
    /// CUT DROPS: a flared piece is the family's Drop, whole or cut, with any length past it
    /// taken by one Dropped piece after the joint; a transition is laid in Dropped units alone.
    /// Pure; shared by the take and the words the review reads.
    /// </summary>
    public static class KerbCutDrops
    {
        public const string Flared = "flared";
        public const string Transition = "transition";
        public static bool Takes(KerbFamily fam) { return fam != null && fam.HasDrops; }

        public static KerbMember MemberFor(string role, KerbFamily fam)
        {
            if (!Takes(fam)) return null;
            return role == Flared ? fam.Drop : fam.Dropped;
        }

        /// <summary>Cut pieces off a set of stretch lengths, by piece identity — <paramref name="pieces"/>
        /// {role, millimetres}; a piece counts as CUT when it falls more than half a millimetre short
        /// of the stock length, whole otherwise.</summary>
        public static List<KerbTally> Of(IEnumerable<KeyValuePair<string, double>> pieces, KerbFamily fam)
        {
            var byMark = new Dictionary<string, KerbTally>(StringComparer.Ordinal);
            // With no drop pieces in the family, or no pieces passed, the tally is empty.
            if (!Takes(fam) || pieces == null) return byMark.Values.ToList();
            Func<KerbMember, KerbTally> slot = m => {
                KerbTally t;
                if (!byMark.TryGetValue(m.VariantKey, out t))
                    byMark[m.VariantKey] = t = new KerbTally { VariantKey = m.VariantKey, VariantId = m.VariantId ?? "", Code = m.Mark };
                return t;
            };
            var flared = fam.Drop;
            var dropped = fam.Dropped;
            double joint = dropped.Spec.Joint.Value;
            foreach (var p in pieces)
            {
                double len = p.Value;
                // Lengths of half a millimetre or less are dropped as noise.
                if (len <= 0.5) continue;
                if (p.Key == Flared)
                {
                    double F = flared.Spec.L.Value;
                    // A flared stretch up to the Drop's length plus half a millimetre is one Drop
                    // piece, cut when more than half a millimetre short.
                    if (len <= F + 0.5)
                    {
                        var t = slot(flared);
                        if (len < F - 0.5) t.Cut++; else t.Whole++;
                        t.LengthMm += len;
                    }
                    else
                    {
                        var t = slot(flared); t.Whole += 1; t.LengthMm += F;
                        // A longer flared stretch is a whole Drop, then the joint, then one
                        // Dropped piece that takes the rest, however long.
                        double rest = len - F - joint;
                        if (rest > 0.5)
                        {
                            var d = slot(dropped);
                            if (rest < dropped.Spec.L.Value - 0.5) d.Cut++; else d.Whole++;
                            d.LengthMm += rest;
                        }
                    }
                }
                else
                {
                    var t = slot(dropped);
                    // A transition is laid as Dropped units along its length, and each unit is
                    // counted whole or cut on its own.
                    foreach (var u in KerbLayout.Units(0, len, dropped.Spec.L.Value, joint))
                    {
                        double q = u[1] - u[0];
                        if (q < dropped.Spec.L.Value - 0.5) t.Cut++; else t.Whole++;
                        t.LengthMm += q;
                    }
                }
            }
            // Tallies are ordered by code, so the report reads the same for the same pieces.
            return byMark.Values.OrderBy(x => x.Code, StringComparer.Ordinal).ToList();
        }

        public static string Words(IList<KerbTally> t)
        {
            // An empty tally falls back to fixed generic words instead of a count.
            if (t == null || t.Count == 0) return "AP9's flared and transition kerbs";
            return string.Join(" · ", t.Select(x => x.Code + " × " + (x.Whole + x.Cut) + (x.Cut > 0 ? " (" + x.Cut + " cut)" : "")).ToArray());
        }
    }
}
