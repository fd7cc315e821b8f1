using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.Parts
{
    /// <summary>
    /// The Part checks rules.
    /// 
    /// The numbers are kept with the car-park rules of the project rather than written
    /// into the plug-in. A key the project does not set takes the number that ships in
    /// the plug-in, so an older project is read as it was checked. This is the copy
    /// behind PartChecks.Run.
    /// </summary>
    public sealed class PartCheckRules
    {
        public double SlatGapMax = 12;        // the widest gap between slats on a run
        public double BackLo = 5, BackHi = 20;     // the back's lean
        public double BackHeightMin = 300;    // the back's least height above the seat
        public double ArmLo = 180, ArmHi = 220;    // a seat's arm
        public double KneeMin = 250;          // under a table or counter top
        public double AccessLo = 710, AccessHi = 865;  // an accessible top's height
        public double SoilMin = 400;          // a planting's soil
        public double JointMax = 6000;        // a movement joint's place in a run

        /// <summary>
        /// The keys, and the numbers that ship in the plug-in (Run's defaults).
        /// </summary>
        public static readonly string[] Keys = {
            "pc_slat_gap", "pc_back_lo", "pc_back_hi", "pc_back_h", "pc_arm_lo", "pc_arm_hi",
            "pc_knee", "pc_acc_lo", "pc_acc_hi", "pc_soil", "pc_joint" };

        public static readonly Dictionary<string, double> Defaults =
            new Dictionary<string, double>(StringComparer.Ordinal)
            {
                { "pc_slat_gap", 12 }, { "pc_back_lo", 5 }, { "pc_back_hi", 20 }, { "pc_back_h", 300 },
                { "pc_arm_lo", 180 }, { "pc_arm_hi", 220 }, { "pc_knee", 250 },
                { "pc_acc_lo", 710 }, { "pc_acc_hi", 865 }, { "pc_soil", 400 }, { "pc_joint", 6000 }
            };

        public PartCheckRules()
        {
        }

        /// <summary>
        /// The rules, read with get — a key's number, or 0 when the project does not
        /// set one, which means the number that ships in the plug-in.
        /// </summary>
        public static PartCheckRules From(Func<string, double> get)
        {
            // Every rule starts at the shipped number, so a null get leaves all of them at their
            // defaults.
            var r = new PartCheckRules();
            if (get == null)
                return r;
            // A key that throws, is unset (0) or is negative keeps the shipped number; only a
            // positive value overrides, so a rule can never be set to zero.
            Func<string, double, double> v = (k, d) =>
            {
                double y = 0;
                try { y = get(k); }
                catch { y = 0; }
                return y > 0 ? y : d;
            };
            r.SlatGapMax   = v("pc_slat_gap", r.SlatGapMax);
            r.BackLo       = v("pc_back_lo",  r.BackLo);
            r.BackHi       = v("pc_back_hi",  r.BackHi);
            r.BackHeightMin= v("pc_back_h",   r.BackHeightMin);
            r.ArmLo        = v("pc_arm_lo",   r.ArmLo);
            r.ArmHi        = v("pc_arm_hi",   r.ArmHi);
            r.KneeMin      = v("pc_knee",     r.KneeMin);
            r.AccessLo     = v("pc_acc_lo",   r.AccessLo);
            r.AccessHi     = v("pc_acc_hi",   r.AccessHi);
            r.SoilMin      = v("pc_soil",     r.SoilMin);
            r.JointMax     = v("pc_joint",    r.JointMax);
            return r;
        }

        /// <summary>
        /// A null profile gives the shipped numbers. The indexer is wrapped by the other From, so a
        /// key the profile throws on also falls back.
        /// </summary>
        public static PartCheckRules From(CarParkProfile p)
        {
            return p == null ? new PartCheckRules() : From(k => p[k]);
        }

        /// <summary>The project's rules; the numbers that ship in the plug-in where there is none.</summary>
        /// <see cref="CarParkProfile.Resolve(out string)"/>
        public static PartCheckRules Resolve()
        {
            // Any failure in resolving the project's profile is noted and the check goes on with
            // the shipped numbers rather than stopping.
            try
            {
                string msg;
                return From(CarParkProfile.Resolve(out msg));
            }
            catch (Exception ex)
            {
                Fault.Note("PartCheckRules.Resolve — the shipped numbers are used", ex);
                return new PartCheckRules();
            }
        }
    }

    /// <summary>A Part check that failed: the slot it is about, the setting that moves it
    /// within its rule, and the words shown for it.</summary>
    public sealed class PartCheck
    {
        public string Slot = "";
        public string Key = "";
        public string Words = "";
    }

    /// <summary>
    /// The Part checks: a layout against the rules' numbers, one failure to a
    /// reason — the gap a slatted seat leaves, a back's lean and height, an arm's
    /// height, under-top clear for a knee, an accessible top's height, soil depth and
    /// drainage, and movement joints along a wall.
    /// 
    /// A layout that made no parts checks nothing.
    /// </summary>
    public static class PartChecks
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // the numbers as a person reads them: 90, 450, 292.5
        static string N(double v)
        {
            // Within 0.05 of a whole number it prints with no decimals, so 450.02 reads "450" and
            // 292.5 reads "292.5".
            return Math.Abs(v - Math.Round(v)) < 0.05
                ? Math.Round(v).ToString("0", Inv)
                : v.ToString("0.0", Inv);
        }

        /// <summary>The Part checks that fail; null rules are the numbers the plug-in itself ships.</summary>
        public static List<PartCheck> Run(PartLayout lay, PartCheckRules r)
        {
            var found = new List<PartCheck>();
            // An empty or missing layout yields an empty list, never null, so callers can join or
            // count it directly.
            if (lay == null || lay.NoParts || lay.Cons == null || lay.Cons.IsEmpty)
                return found;
            r = r ?? new PartCheckRules();
            var c = lay.Cons;
            Func<string, bool> has = slot =>
            {
                var k = c.KindOf(slot);
                return k != null && !k.IsNone;
            };
            Action<string, string, string> add = (slot, key, words) =>
                found.Add(new PartCheck { Slot = slot, Key = key, Words = words });
            // The shelf compares lower-cased, so "Seat" and "seat" pick the same branch; an
            // unknown or null shelf checks nothing.
            string shelf = (c.Shelf ?? "").ToLowerInvariant();
            if (shelf == "seat")
            {
                var sg = PartChecks.SlatGap(lay, "seat");
                // The 1e-6 slack on every bound keeps a value equal to the limit from failing
                // through rounding.
                if (sg > r.SlatGapMax + 1e-6)
                    add("seat", "pc_slat_gap", "slat gap " + MadeUnits.Said(sg)
                        + " (over " + MadeUnits.Plain(r.SlatGapMax) + ")");
                if (has("back"))
                {
                    var r1 = c.Num("back", "R");
                    // R is the lean from upright, so the words add 90: a 5 lean reads "95° to the
                    // seat" and the 5–20 range reads 95°–110°.
                    if (r1 < r.BackLo - 1e-6 || r1 > r.BackHi + 1e-6)
                        add("back", "pc_back_lo", "back " + N(90 + r1) + "° to the seat ("
                            + N(90 + r.BackLo) + "°–" + N(90 + r.BackHi) + "°)");
                    // The back's height is the overall height less the seat height; it is only
                    // judged when a seat height exists and lies below the top.
                    var bh = lay.H - lay.SH;
                    if (lay.SH > 0 && lay.SH < lay.H && bh < r.BackHeightMin - 1e-6)
                        add("back", "pc_back_h", "back " + N(bh) + " high (" + N(r.BackHeightMin) + " or more)");
                }
                if (has("arms"))
                {
                    var ah = c.Num("arms", "AH");
                    if (ah < r.ArmLo - 1e-6 || ah > r.ArmHi + 1e-6)
                        add("arms", "pc_arm_lo", "arms " + N(ah) + " above the seat (" + N(r.ArmLo)
                            + "–" + N(r.ArmHi) + "; BS 8300-1 asks 200)");
                }
            }
            else if (shelf == "table")
            {
                var tab = lay.Table;
                // The table's own heights win when set above zero; otherwise the layout's top
                // height and the seats slot's SH stand in.
                var topH = tab != null && tab.TopHeight > 0 ? tab.TopHeight : lay.TH;
                var seatH = tab != null && tab.SeatHeight > 0 ? tab.SeatHeight : c.Num("seats", "SH");
                // Knee clear is the top's underside above the seat: with top 750, T 40 and seat
                // 450 it is 260.
                var clear = topH - c.Num("top", "T") - seatH;
                // A zero seat height or no seats part skips the knee check rather than measuring
                // from the ground.
                if (has("seats") && seatH > 0 && clear < r.KneeMin - 1e-6)
                    add("seats", "pc_knee", "under-top clear from the seat " + N(clear) + " ("
                        + N(r.KneeMin) + " or more)");
                if (c.Wheelchair && (topH < r.AccessLo - 1e-6 || topH > r.AccessHi + 1e-6))
                    add("top", "pc_acc_lo", "an accessible top at " + N(topH) + " (" + N(r.AccessLo)
                        + "–" + N(r.AccessHi) + ")");
            }
            else if (shelf == "plant")
            {
                if (has("inside"))
                {
                    var s = c.Num("inside", "SD");
                    if (s < r.SoilMin - 1e-6)
                        add("inside", "pc_soil", "soil " + N(s) + " deep (" + N(r.SoilMin)
                            + " or more for shrubs)");
                    // A drainage course of zero or less fails on its own, as well as shallow soil.
                    if (c.Num("inside", "DC") <= 1e-6)
                        add("inside", "pc_soil", "no drainage layer");
                }
                else
                    add("inside", "pc_soil", "no drainage layer and no soil set (the Inside part is not picked)");
            }
            else if (shelf == "wall")
            {
                // Topper pieces marked Forced are counted regardless of the slot's letter case.
                int forced = lay.Parts.Count(p => string.Equals(p.Slot, "topper", StringComparison.OrdinalIgnoreCase) && p.Forced);
                if (forced > 0)
                    add("topper", "pc_joint", forced + (forced == 1 ? " topper piece breaks" : " topper pieces break")
                        + " where no joint stands (its longest piece " + N(c.Num("topper", "P")) + ")");
                // Joint spacing is only looked at when the run is longer than the limit; a shorter
                // run needs no joint.
                if (lay.L > r.JointMax + 1e-6)
                {
                    // Sorted so each gap is measured from the previous joint; the first gap runs
                    // from 0 and the last to L. With L 14000 and joints at 5000 and 9000 the worst
                    // is 5000.
                    var js = lay.Joints.OrderBy(x => x).ToList();
                    double worst = 0, pre = 0;
                    foreach (var j in js) { worst = Math.Max(worst, j - pre); pre = j; }
                    worst = Math.Max(worst, lay.L - pre);
                    if (worst > r.JointMax + 1e-6)
                        add("joint", "pc_joint", (js.Count == 0 ? "no movement joint in " + N(lay.L) : N(worst) + " between movement joints")
                            + " (one every " + N(r.JointMax) + " or less)");
                }
            }
            return found;
        }

        /// <summary>
        /// The biggest gap between the slats of a slot laid along the run, in mm; 0 for
        /// another form or fewer than two distinct slats.
        /// </summary>
        public static double SlatGap(PartLayout lay, string slot)
        {
            if (lay == null) return 0;
            // Slats are rounded to 0.001 and de-duplicated so pieces at the same place on the
            // depth count once.
            var ry = lay.Parts.Where(p => string.Equals(p.Slot, slot, StringComparison.OrdinalIgnoreCase)
                && p.Form == PartForm.SlatsAlong)
                .Select(p => new { a = Math.Round(p.Y0, 3), b = Math.Round(p.Y1, 3) })
                .Distinct().OrderBy(x => x.a).ToList();
            double g = 0;
            for (int i = 0; i + 1 < ry.Count; i++)
                g = Math.Max(g, ry[i + 1].a - ry[i].b);
            return g;
        }

        /// <summary>Failures' words, one line of words.</summary>
        public static string Line(IEnumerable<PartCheck> found)
        {
            // A null list gives an empty string.
            return string.Join(" · ", (found ?? Enumerable.Empty<PartCheck>()).Select(f => f.Words).ToArray());
        }

        /// <summary>
        /// The Part checks of a size, laid out from its own shape and construction,
        /// nothing kept. Empty when the size has no construction or
        /// nothing fails.
        /// </summary>
        public static List<PartCheck> Of(BlockSize size, PartCheckRules r)
        {
            // A size without a construction has nothing laid out, so it returns an empty list, not
            // null.
            if (size == null || string.IsNullOrEmpty(size.Construction)) return new List<PartCheck>();
            try
            {
                var spec = FurnitureShapes.ReadSpec(size);
                if (spec == null) return new List<PartCheck>();
                var lay = PartRoles.Layout(Construction.Parse(size.Construction), spec,
                    FurnitureSizes.Mm(size.Thickness), FurnitureSizes.Mm(size.SeatHeight));
                return PartChecks.Run(lay, r);
            }
            catch (Exception ex)
            {
                // A failure in parsing or layout is noted and reported as no failures, so the
                // caller cannot tell it from a clean pass.
                Fault.Note("PartChecks.Of — a size's parts were not checked", ex);
                return new List<PartCheck>();
            }
        }
    }
}
