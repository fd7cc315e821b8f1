using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;
using Clipper2Lib;

namespace LandscapeSuite.Core.SiteUse
{
    /// <summary>
    /// The passive site-use checks - pure functions over the gathered drawing:
    /// the three allocation targets, that no bollard inside a Fire Access Route
    /// is fixed unless it is ticked removable, that every Seating Area holds
    /// the seats the Code Profile asks for, that no play piece's impact area
    /// strays off the Play Surface, and that a stretch the plan
    /// marked for screening sits behind plants ticked Screening whose
    /// crowns cover enough of it.  Each reads only the
    /// plan: the remedy is always drawing, fixing, or ticking there, and
    /// the row clears at the next read. The rows carry no marker:
    /// the remedy is the drawing being right, read at the next Read All
    /// Drawings Again. Nothing here colours the plan or
    /// fixes a drawing.
    /// </summary>
    public static class SiteUseChecks
    {
        public const string RemovableWord = "Allocate as Removable…";

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static List<SiteUseFinding> Run(SiteResult f, SiteUseRules r,
            SiteCheckFacts facts, CheckWords w)
        {
            var outF = new List<SiteUseFinding>();
            // Missing rules, facts or words are replaced by defaults so that every check below can
            // read them without null tests.
            if (r == null) r = new SiteUseRules();
            if (facts == null) facts = new SiteCheckFacts();
            if (w == null) w = new CheckWords();
            // The three area targets need a measured plot; with no plot or a zero plot they are
            // skipped, while the checks of pieces and places still run.
            if (f != null && !f.NoPlot && f.Plot > 0) Targets(outF, f, r, w);
            Bollards(outF, r, facts, w);
            Seats(outF, r, facts, w);
            Play(outF, r, facts, w);
            Screen(outF, r, facts, w);
            WalkChecks.Markers(outF, facts, w);
            WalkChecks.Judge(outF, r, facts, w);
            return outF;
        }

        // ------------------------------------------------------------ B.2.1 --
        static string Pc1(double part, double whole)
        { return SiteResult.Pct(part, whole).ToString("0.0", Inv) + " %"; }
        static string Pc2(double part, double whole)
        { return SiteResult.Pct(part, whole).ToString("0.00", Inv) + " %"; }
        /// <summary>
        /// A fraction target is shown as a percentage, rounded to two places and written without
        /// trailing zeros: 0.35 shows as "35 %", 0.125 as "12.5 %".
        /// </summary>
        static string Tg(double t) { return (Math.Round(t * 100, 2)).ToString("0.##", Inv) + " %"; }

        static bool Under(double figure, double target, double whole, CheckWords w)
        {
            // Both the target and the whole must be positive, and the shortfall must come to at
            // least 0.05 in display area units before a row is raised; a lesser shortfall is taken
            // as rounding.
            return target > 0 && whole > 0
                && w.AreaOf(SiteResult.Short(figure, target, whole)) >= 0.05;
        }

        static void Targets(List<SiteUseFinding> o, SiteResult f, SiteUseRules r, CheckWords w)
        {
            string u = " " + w.AreaUnit;
            double hard = f.Hard;
            if (Under(f.Soft, r.SoftTarget, f.Plot, w))
            {
                double have = r.SoftTarget * f.Plot;
                double d = SiteResult.Short(f.Soft, r.SoftTarget, f.Plot);
                o.Add(new SiteUseFinding
                {
                    Kind = "soft",
                    Keys = new[] { "su_soft" },
                    Subject = "Softscape " + Pc1(f.Soft, f.Plot) + " — " + Tg(r.SoftTarget) + " Asked",
                    What = w.Area(f.Soft) + " of the plot’s " + w.Area(f.Plot) + u
                        + " is soft: " + w.Area(d) + u + " short of the " + w.Area(have) + u + " asked",
                    Consequence = "Planting and lawn count whole. Paving never counts as soft: a grass "
                        + "paver is hardscape, and counts as permeable only through its build-up. The "
                        + Tg(r.SoftTarget) + " is the Code Profile’s (Site Use ▸ Softscape, at Least).",
                    Detail = new List<string[]> {
                        new[] { "Planting and Lawn", w.Area(f.Soft) + u + " · counts whole" },
                        new[] { "Hardscape", w.Area(hard) + u + " · not" },
                        new[] { "Building", w.Area(f.Building) + u + " · not" },
                        new[] { "Softscape", w.Area(f.Soft) + u + " = " + Pc2(f.Soft, f.Plot) },
                        new[] { "Asked", Tg(r.SoftTarget) + " × " + w.Area(f.Plot) + " = " + w.Area(have) + u
                            + " · short " + w.Area(d) + u },
                    },
                });
            }
            if (Under(f.Permeable, r.PermTarget, f.Plot, w))
            {
                double have = r.PermTarget * f.Plot;
                double d = SiteResult.Short(f.Permeable, r.PermTarget, f.Plot);
                // Permeable paving is whatever is permeable beyond the soft area, since soft
                // counts whole in both figures; sealed is the rest of the hardscape. For example,
                // permeable 600 with soft 450 gives 150 free, and hard 400 then gives 250 sealed;
                // each is clamped at zero.
                double free2 = Math.Max(0, f.Permeable - f.Soft);
                double sealed2 = Math.Max(0, f.Hard - free2);
                o.Add(new SiteUseFinding
                {
                    Kind = "perm",
                    Keys = new[] { "su_perm" },
                    Subject = "Permeable " + Pc1(f.Permeable, f.Plot) + " — " + Tg(r.PermTarget) + " Asked",
                    What = w.Area(f.Permeable) + " of the plot’s " + w.Area(f.Plot) + u
                        + " lets water through: " + w.Area(d) + u + " short of the " + w.Area(have) + u + " asked",
                    Consequence = "Softscape counts whole. A paving counts only when every layer of its "
                        + "build-up Lets Water Through (Edit the Lists ▸ Build-Up Materials); one layer "
                        + "without the tick seals it. The " + Tg(r.PermTarget)
                        + " is the Code Profile’s (Site Use ▸ Permeable, at Least).",
                    Detail = new List<string[]> {
                        new[] { "Softscape", w.Area(f.Soft) + u + " · counts whole" },
                        new[] { "Paving, Every Layer Ticked", w.Area(free2) + u + " · counts" },
                        new[] { "Paving, Sealed", w.Area(sealed2) + u + " · not" },
                        new[] { "Permeable", w.Area(f.Permeable) + u + " = " + Pc2(f.Permeable, f.Plot) },
                        new[] { "Asked", Tg(r.PermTarget) + " × " + w.Area(f.Plot) + " = " + w.Area(have) + u
                            + " · short " + w.Area(d) + u },
                    },
                });
            }
            // The third target: shade over the paving, its whole floor for
            // once - paving is all there is to shade, however it is paved.
            if (f.Paving > 0 && Under(f.Shade, r.ShadeTarget, f.Paving, w))
            {
                // Shade is measured against the paving alone, not the plot, so a plot with no
                // paving raises no shade row.
                double have = r.ShadeTarget * f.Paving;
                double d = SiteResult.Short(f.Shade, r.ShadeTarget, f.Paving);
                o.Add(new SiteUseFinding
                {
                    Kind = "shade",
                    Keys = new[] { "su_shade" },
                    Subject = "Shade Over the Paving " + Pc1(f.Shade, f.Paving) + " — "
                        + Tg(r.ShadeTarget) + " Asked",
                    What = w.Area(f.Shade) + " of the " + w.Area(f.Paving) + u
                        + " paving lies under a crown at maturity: " + w.Area(d) + u + " short",
                    Consequence = "Each plant’s crown at maturity, from its card’s spread; crowns that "
                        + "overlap count once, and a crown over planting shades no paving. The "
                        + Tg(r.ShadeTarget) + " is the Code Profile’s (Site Use ▸ Shade Over the Paving, "
                        + "at Least), of the paving.",
                    Detail = new List<string[]> {
                        new[] { "Paving", w.Area(f.Paving) + u },
                        new[] { "Under a Crown", w.Area(f.Shade) + u + " = " + Pc2(f.Shade, f.Paving) },
                        new[] { "Asked", Tg(r.ShadeTarget) + " × " + w.Area(f.Paving) + " = " + w.Area(have) + u
                            + " · short " + w.Area(d) + u },
                    },
                });
            }
        }

        // ------------------------------------------------------------ B.2.2 --
        /// <summary>
        /// Quietest wins - apply the book's test, no density rule.
        /// "Bollard" in the furnishing shelf's name is the whole test:
        /// SITEFURN is the only thing in the suite that takes a furnishing
        /// shelf's name, and it takes it with the shelf
        /// </summary>
        public static bool IsBollard(CheckPiece p)
        {
            // Only furnishing pieces count, and the test is a case-blind "Bollard" anywhere in the
            // shelf name; a missing shelf name counts as empty.
            return p != null && p.Domain == "furn"
                && (p.Shelf ?? "").IndexOf("Bollard", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static class Ids
        {
            /// <summary>
            /// These ids are looked up once, by domain and name, and the checks compare usages
            /// against them; if a name here drifts from the seed's name, the check it feeds
            /// silently matches nothing.
            /// </summary>
            public static readonly string FireRoute = UsageSeed.IdOf("hs", "Fire Access Route");
            public static readonly string SeatingArea = UsageSeed.IdOf("hs", "Seating Area");
            public static readonly string PlaySurface = UsageSeed.IdOf("hs", "Play Surface");
            public static readonly string Removable = UsageSeed.IdOf("sf", "Fire Route Barrier (Removable)");
            public static readonly string RestStop = UsageSeed.IdOf("sf", "Rest Stop");
            public static readonly string Social = UsageSeed.IdOf("sf", "Social Seating");
            public static readonly string Screening = UsageSeed.IdOf("ss", "Screening");
            public static readonly string Litter = UsageSeed.IdOf("sf", "Litter");
            public static readonly string ServiceYard = UsageSeed.IdOf("hs", "Service / Delivery Yard");
            public static readonly string[] Play = new[]
            {
                UsageSeed.IdOf("sf", "Toddler Play (0–5)"),
                UsageSeed.IdOf("sf", "Junior Play (5–12)"),
                UsageSeed.IdOf("sf", "Youth (12+)"),
                UsageSeed.IdOf("sf", "Inclusive Play"),
                UsageSeed.IdOf("sf", "Outdoor Fitness"),
            };
        }

        static void Bollards(List<SiteUseFinding> o, SiteUseRules r, SiteCheckFacts facts, CheckWords w)
        {
            // Only fixed bollards count: ticked removable clears the row
            var bol = facts.Pieces.Where(p => IsBollard(p)
                && !p.Usages.Contains(Ids.Removable)).ToList();
            // Without fixed bollards no route can raise a row, so the routes are not walked.
            if (bol.Count == 0) return;
            foreach (var route in facts.Places.Where(x => x.Usages.Contains(Ids.FireRoute) && x.Shape != null))
            {
                var inside = bol.Where(p => Inside(route.Shape, p.At)).ToList();
                if (inside.Count == 0) continue;
                // The widest bollard inside sets the Ø shown and is taken off each centre distance
                // below.
                double dia = inside.Max(p => p.Diameter);
                string fix = "Ø" + Math.Round(dia * w.MmPerU).ToString("0", Inv);
                var pts = Ordered(inside.Select(p => p.At).ToList());
                double mouth = Mouth(route.Shape, pts, route.Width);
                string spacing = "", clear = "";
                if (inside.Count >= 2)
                {
                    double abreast = 0, gap = double.MaxValue;
                    for (int i = 0; i + 1 < pts.Count; i++)
                    {
                        double d = (pts[i + 1] - pts[i]).Length;
                        abreast += d;
                        // The clear gap is the centre distance less one diameter, taken with the
                        // largest diameter in the row, so it is the tightest case; it can go below
                        // zero where bollards overlap, and is clamped after the loop.
                        gap = Math.Min(gap, d - dia);
                    }
                    // The centres figure is the mean step along the sorted row, so for three
                    // bollards it divides by two steps, not three.
                    abreast /= pts.Count - 1; gap = Math.Max(0, gap);
                    spacing = w.Len(abreast);
                    clear = w.Len(gap);
                }
                string what = inside.Count >= 2
                    ? inside.Count + " fixed " + fix + " at " + spacing + " centres across its "
                        + (mouth > 0 ? w.Len(mouth) + " " : "") + "mouth: " + clear + " clear between them, "
                        + w.Len(r.FireWidthMm / w.MmPerU) + " asked"
                    : "1 fixed " + fix + " inside its " + (mouth > 0 ? w.Len(mouth) + " " : "")
                        + "width, " + w.Len(r.FireWidthMm / w.MmPerU) + " asked clear";
                var f = new SiteUseFinding
                {
                    Kind = "bollards",
                    On = route.Handle,
                    Keys = new[] { "su_fire_w", "su_fire_r" },
                    Times = inside.Count,
                    Subject = "Bollards Across a Fire Access Route",
                    What = what,
                    FixWord = RemovableWord,
                    FixAct = "removable",
                    Consequence = "A fixed bollard inside a Fire Access Route is a row whatever the gap "
                        + "(Q16 A). The ones that lift out are ticked Fire Route Barrier (Removable) in "
                        + "Usage Allocation, and the row clears at the next Read All Drawings Again; the "
                        + "removable is taken on your word, the maker’s fixing is not checked.",
                    Detail = new List<string[]> {
                        new[] { "Fixed Bollards", inside.Count + " · " + fix + " · " + Names(inside) },
                        new[] { "The Route", (route.Zone ? "a zone" : "an area") + (string.IsNullOrEmpty(route.Label) ? "" : " · " + route.Label)
                            + (mouth > 0 ? " · " + w.Len(mouth) + " across" : "") },
                    },
                };
                if (inside.Count >= 2)
                {
                    f.Detail.Add(new[] { "Centres", spacing });
                    f.Detail.Add(new[] { "Clear Between Them", clear });
                }
                f.Detail.Add(new[] { "Asked", w.Len(r.FireWidthMm / w.MmPerU) + " clear · Code Profile ▸ Site Use" });
                f.Handles.AddRange(inside.Select(p => p.Handle));
                // An area's handle is already the finding's On; a zone's handle is added as well
                // so that it is picked with the bollards.
                if (route.Zone && !string.IsNullOrEmpty(route.Handle)) f.Handles.Add(route.Handle);
                o.Add(f);
            }
        }

        static string Names(List<CheckPiece> ps)
        {
            var names = ps.GroupBy(p => string.IsNullOrEmpty(p.Name) ? "a bollard" : p.Name)
                .Select(g => g.Key + (g.Count() > 1 ? " ×" + g.Count() : "")).ToList();
            return string.Join(", ", names);
        }

        // ------------------------------------------------------- fire route --
        /// <summary>
        /// Bollards along a road read best sorted by their line, not taken in
        /// the order the drawing happens to list them.
        /// The line is the pair of them that lie furthest apart, so
        /// the two ends of the row are too, whatever order they come in.
        /// </summary>
        public static List<LayPt> Ordered(List<LayPt> pts)
        {
            if (pts == null || pts.Count < 2) return pts ?? new List<LayPt>();
            // The first two points seed the pair so that a pair is always chosen, even when every
            // distance is zero.
            LayPt a = pts[0], b = pts[1]; double best = -1;
            for (int i = 0; i < pts.Count; i++)
                for (int j = i + 1; j < pts.Count; j++)
                {
                    double d = (pts[j] - pts[i]).Length;
                    if (d > best) { best = d; a = pts[i]; b = pts[j]; }
                }
            LayPt dir = b - a; double len = dir.Length;
            // All points coincide, so there is no direction to sort along; the list is returned
            // unsorted, as a copy.
            if (len < 1e-12) return pts.ToList();
            dir = dir * (1.0 / len);
            // Each point is sorted by its projection on the line through the furthest pair, so
            // that pair lands at the two ends; pts[0] and the last point then span the whole row,
            // which Mouth and the spacing rely on.
            return pts.OrderBy(p => (p - a).Dot(dir)).ToList();
        }

        /// <summary>
        /// The width a row of bollards stands across, measured on the drawing.
        /// Between the edges of the
        /// bollards themselves would say 0.000 whatever the road was, seeing
        /// how each one is the whole of its own width in range. The mouth of
        /// the road is taken instead: where the row lies, the run of it that
        /// is in the route - what the bollards run across. It is read by pure
        /// geometry, not the model, so it needs neither area
        /// nor the drawing open, and never throws. When the
        /// row misses the route or the line is too short to take a direction
        /// from, the fallback - the usage's own width - stands in.
        /// </summary>
        public static double Mouth(SiteShape shape, List<LayPt> row, double fallback)
        {
            // A row needs at least two points to give a direction; with fewer, or no shape, the
            // usage's authored width stands in.
            if (shape == null || row == null || row.Count < 2) return fallback;
            LayPt a = row[0], u = row[row.Count - 1] - a; double L = u.Length;
            if (L < 1e-12) return fallback;
            u = u * (1.0 / L);
            var hits = new List<double>();
            foreach (var loop in shape.Loops)
                for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i, i++)
                {
                    LayPt p = loop[j], e = loop[i] - p;
                    double den = u.Cross(e);
                    if (Math.Abs(den) < 1e-12) continue;
                    var qp = p - a;
                    double along = qp.Cross(e) / den;
                    double onRoute = qp.Cross(u) / den;
                    // along is the distance from the row's first bollard along its line to where
                    // the edge crosses it; onRoute is the fraction along the edge, and the
                    // half-open test [0,1) takes a crossing at a shared vertex once, not twice.
                    if (onRoute >= 0 && onRoute < 1) hits.Add(along);
                }
            hits.Sort();
            // The row runs through the route once, in and out: the span it
            // lies inside is the mouth. A reading is taken at the middle of
            // the line - it sits wholly inside the route there, the route
            // being at least two bollards wide by the rule's own fixing.
            double mid = L / 2;
            // Sorted crossings pair up as entry and exit, so each pair is one run of the line
            // inside the loops; the pair that holds the row's middle is the mouth. For example,
            // crossings at -2 and 6 with a row 4 long give a middle of 2 and a mouth of 8.
            for (int i = 0; i + 1 < hits.Count; i += 2)
                if (hits[i] <= mid && mid <= hits[i + 1]) return hits[i + 1] - hits[i];
            // Reached when no entry/exit pair holds the middle, as when the crossings are odd in
            // number or the route bends away there.
            return fallback;   // concave loop: fall back to the authored width
        }

        // ------------------------------------------------------------ B.2.3 --
        static void Seats(List<SiteUseFinding> o, SiteUseRules r, SiteCheckFacts facts, CheckWords w)
        {
            // A rule of zero, a negative one or NaN turns the check off, and it also keeps the
            // division below away from zero.
            if (!(r.SeatEveryM2 > 0)) return;
            var seats = facts.Pieces.Where(p => p.Seats > 0 && (p.Usages.Contains(Ids.RestStop)
                || p.Usages.Contains(Ids.Social))).ToList();
            foreach (var place in facts.Places
                .Where(x => x.Usages.Contains(Ids.SeatingArea) && x.Shape != null))
            {
                double a = AreaOf(place.Shape);
                if (a <= 0) continue;
                double have = w.AreaOf(a);            // display units, as B.1.4 asks
                // The seat count rounds up, and the small epsilon keeps an exact multiple from
                // going one over through float noise: 30.0 m² at 6.0 a seat gives 5, not 6. It is
                // worked out in display units, so the profile's m² per seat is compared like with
                // like.
                int wanted = (int)Math.Ceiling(have / r.SeatEveryM2 - 1e-9);
                var inside = seats.Where(p => Inside(place.Shape, p.At)).ToList();
                int sat = inside.Sum(p => p.Seats);
                // An area is reported only when the seats counted inside fall below the number
                // wanted; one more than needed raises nothing.
                if (sat >= wanted) continue;
                string name = string.IsNullOrEmpty(place.Label) ? (place.Zone ? "A Seating Area zone" : "A Seating Area")
                    : place.Label;
                // The word is "benches" only when every piece counted sits on a shelf whose name
                // contains "Seat"; with no pieces the word is "pieces".
                bool benches = inside.Count > 0 && inside.All(p =>
                    (p.Shelf ?? "").IndexOf("Seat", StringComparison.OrdinalIgnoreCase) >= 0);
                var f = new SiteUseFinding
                {
                    Kind = "seats",
                    On = place.Handle,
                    Keys = new[] { "su_seat_m2" },
                    Times = 1,
                    Subject = "Seats Short in a Seating Area",
                    What = name + " " + w.Area(a) + " " + w.AreaUnit + ": " + wanted
                        + " wanted at " + r.SeatEveryM2.ToString("0.0", Inv)
                        + " " + w.AreaUnit + " a seat, " + sat + " counted on its "
                        + inside.Count + (benches
                            ? (inside.Count == 1 ? " bench" : " benches")
                            : (inside.Count == 1 ? " piece" : " pieces")),
                    Consequence = "Only pieces ticked Rest Stop or Social Seating that stand inside it "
                        + "count, each with its size’s own seats (600 mm of a bench a seat); the wanted "
                        + "number is rounded up (Q17 A). The " + r.SeatEveryM2.ToString("0.0", Inv)
                        + " " + w.AreaUnit + " a seat is the Code Profile’s (Site Use ▸ A Seat in a "
                        + "Seating Area, Every).",
                    Detail = new List<string[]> {
                        new[] { "The Seating Area", w.Area(a) + " " + w.AreaUnit
                            + (place.Zone ? " · a zone" : " · an area") },
                        new[] { "Wanted", w.Area(a) + " ÷ " + r.SeatEveryM2.ToString("0.0", Inv) + " = "
                            + (have / r.SeatEveryM2).ToString("0.0", Inv) + " → " + wanted + " (rounded up)" },
                        new[] { "Counted", sat + " on " + inside.Count + (benches
                                ? (inside.Count == 1 ? " bench" : " benches")
                                : (inside.Count == 1 ? " piece" : " pieces"))
                            + (inside.Count > 0 ? " · " + string.Join(", ",
                                inside.GroupBy(p => p.Name).Select(g => g.Key + " " + g.First().Seats
                                    + (g.Count() > 1 ? " ×" + g.Count() : ""))) : "") },
                        new[] { "Short", (wanted - sat).ToString(Inv) + " seats" },
                    },
                };
                if (!string.IsNullOrEmpty(place.Handle)) f.Handles.Add(place.Handle);
                f.Handles.AddRange(inside.Select(p => p.Handle));
                o.Add(f);
            }
        }

        // --------------------------------------------------------- B.2.4 --
        public static bool IsPlay(CheckPiece p)
        {
            if (p == null || p.Domain != "furn") return false;
            // A shelf whose name holds "Play" is enough on its own; failing that, any of the play
            // usages ticked makes the piece play equipment.
            if ((p.Shelf ?? "").IndexOf("Play", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return p.Usages.Any(u => Ids.Play.Contains(u));
        }

        /// <summary>
        /// A play piece's impact area keeps RPR1's own rule: the size's stored
        /// Impact Distance, else ⅔ of the free fall height plus the Code
        /// Profile's margin.
        /// </summary>
        public static double ImpactDistanceMm(CheckPiece p, double marginMm)
        {
            if (p == null) return 0;
            // A stored impact distance wins outright. Otherwise it is two thirds of the fall plus
            // the margin: a 1500 mm fall with a 0 mm margin gives 1000 mm, and a margin of 200
            // gives 1200 mm. With neither figure the result is 0, meaning not read.
            if (p.ImpactMm > 0) return p.ImpactMm;
            if (!(p.FallMm > 0)) return 0;
            return 2.0 / 3.0 * p.FallMm + marginMm;
        }

        /// <summary>
        /// The piece's own outline grown by its impact distance, every corner
        /// round (RPR1.2). Null when its card gives no area/no fall height.
        /// </summary>
        public static SiteShape Impact(CheckPiece p, double marginMm, double mmPerU)
        {
            // At least three points are needed to make an outline that can be grown.
            if (p == null || p.Footprint == null || p.Footprint.Count < 3) return null;
            double d = ImpactDistanceMm(p, marginMm);
            if (!(d > 0)) return null;
            // The impact distance in drawing units; the union is done at the
            // working scale the drawing's units want.
            return Grown(new[] { p.Footprint }, d / (mmPerU > 0 ? mmPerU : 1.0),
                DecimalsFor(mmPerU));
        }

        /// <summary>
        /// The Clipper2 working scale a millimetres-per-unit factor wants: one
        /// extra place per decade above the metre drawing, no less than the
        /// default three and no more than eight.
        /// </summary>
        public static int DecimalsFor(double mmPerU)
        {
            double m = mmPerU > 0 ? mmPerU : 1.0;
            // One extra decimal place for each factor of ten in millimetres per unit, held between
            // 3 and 8: 1 mm/u gives 3, 1000 mm/u gives 6, and 1e6 gives 8.
            return Math.Max(3, Math.Min(8, 3 + (int)Math.Round(Math.Log10(m))));
        }

        /// <summary>
        /// An outline grown by a distance, every corner round (RPR1.2).
        /// </summary>
        public static SiteShape Grown(System.Collections.Generic.IEnumerable<IList<LayPt>> outlines,
            double by, int decimals = 3)
        {
            var subj = new PathsD();
            foreach (var lp in outlines)
            {
                if (lp == null || lp.Count < 3) continue;
                var path = new PathD();
                foreach (var p in lp) path.Add(new PointD(p.X, p.Y));
                subj.Add(path);
            }
            if (subj.Count == 0) return null;
            // The union comes before the inflate so that overlapping or self-crossing loops are
            // one region under the NonZero rule before any offset.
            PathsD outx = Clipper.Union(subj, null, FillRule.NonZero, decimals);
            if (by > 0)
                outx = Clipper.InflatePaths(outx, by, JoinType.Round, EndType.Polygon,
                    2.0, decimals, by / 20000.0);
            SiteShape outx2 = new SiteShape();
            foreach (var pp in outx)
            {
                if (pp.Count < 3) continue;
                outx2.Loops.Add(pp.Select(q => new LayPt(q.x, q.y)).ToList());
            }
            // Degenerate loops left by the offset are dropped, and null is returned rather than an
            // empty shape.
            return outx2.Loops.Count == 0 ? null : outx2;
        }

        /// <summary>
        /// Play pieces split: one impact area per piece if
        /// their impact areas touch nothing, one merged area for each group
        /// whose impact areas touch. The merged area is reported as one.
        /// </summary>
        public sealed class ImpactGroup
        {
            public SiteShape Shape;
            public double Area;
            public List<CheckPiece> Pieces = new List<CheckPiece>();
            /// <summary>Each piece's own impact area by its handle.</summary>
            public Dictionary<string, double> Own = new Dictionary<string, double>(StringComparer.Ordinal);
        }

        public static List<ImpactGroup> ImpactGroups(IEnumerable<CheckPiece> play,
            double marginMm, double mmPerU)
        {
            int dp = DecimalsFor(mmPerU);
            var items = new List<KeyValuePair<CheckPiece, SiteShape>>();
            foreach (var p in play ?? Enumerable.Empty<CheckPiece>())
            {
                var g = Impact(p, marginMm, mmPerU);
                if (g != null) items.Add(new KeyValuePair<CheckPiece, SiteShape>(p, g));
            }
            // Union-find over the impact areas, with path compression in find, so pieces that
            // overlap through a chain of others end up in one group.
            var parent = Enumerable.Range(0, items.Count).ToArray();
            Func<int, int> find = null;
            find = i => parent[i] == i ? i : (parent[i] = find(parent[i]));
            var own = items.Select(x => AreaOf(x.Value)).ToList();
            for (int i = 0; i < items.Count; i++)
            for (int j = i + 1; j < items.Count; j++)
                {
                    // Two impact areas can only lie over one another where their
                    // outlines' own boxes meet. Where they do, the two are one
                    // when their union, taken at the drawing's working scale,
                    // is smaller than the two of them apart - they overlap.
                    SiteShape u;
                    // The box test is a cheap way to reject most pairs. Overlap is then judged by
                    // area: the union falls below the sum of the two by more than one part in a
                    // million, so shapes that only touch at an edge stay apart.
                    if (BoxesMeet(items[i].Value, items[j].Value)
                        && (u = Grown(items[i].Value.Loops.Concat(items[j].Value.Loops)
                            .Select(l => (IList<LayPt>)l), 0, dp)) != null
                        && AreaOf(u) < (own[i] + own[j]) * (1 - 1e-6))
                        parent[find(i)] = find(j);
                }
            var groups = new List<ImpactGroup>();
            foreach (var g in Enumerable.Range(0, items.Count).GroupBy(find))
            {
                var grp = new ImpactGroup();
                // Own is keyed by handle, with a null handle as ""; two pieces with the same
                // handle in one group keep only the last one's area.
                foreach (int i in g) { grp.Pieces.Add(items[i].Key); grp.Own[items[i].Key.Handle ?? ""] = own[i]; }
                // A lone piece keeps its own grown shape; a group is the union of its members'
                // shapes, so overlap is counted once.
                grp.Shape = g.Count() == 1 ? items[g.First()].Value
                    : Grown(g.SelectMany(i => items[i].Value.Loops).Select(l => (IList<LayPt>)l), 0, dp);
                grp.Area = grp.Shape == null ? 0 : AreaOf(grp.Shape);
                groups.Add(grp);
            }
            return groups;
        }

        /// <summary>
        /// Each piece's share of its group's merged area, in proportion to its
        /// own impact area.
        /// </summary>
        public static Dictionary<string, double> ImpactShares(IEnumerable<ImpactGroup> groups)
        {
            var o = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var g in groups ?? Enumerable.Empty<ImpactGroup>())
            {
                double sum = g.Own.Values.Sum();
                foreach (var kv in g.Own)
                    o[kv.Key] = sum > 0 ? g.Area * kv.Value / sum : 0;
            }
            return o;
        }

        static bool BoxesMeet(SiteShape a, SiteShape b)
        {
            var pa = a.Loops.SelectMany(l => l).ToList(); var pb = b.Loops.SelectMany(l => l).ToList();
            if (pa.Count == 0 || pb.Count == 0) return false;
            return pa.Max(q => q.X) >= pb.Min(q => q.X) && pb.Max(q => q.X) >= pa.Min(q => q.X)
                && pa.Max(q => q.Y) >= pb.Min(q => q.Y) && pb.Max(q => q.Y) >= pa.Min(q => q.Y);
        }

        static void Play(List<SiteUseFinding> o, SiteUseRules r, SiteCheckFacts facts, CheckWords w)
        {
            if (!r.PlayOn) return;
            var play = facts.Pieces.Where(IsPlay).ToList();
            if (play.Count == 0) return;

            // A piece whose card's sizes give no fall height has no figure to
            // take one from: one row for all such pieces
            var unread = play.Where(p => !(ImpactDistanceMm(p, r.PlayMarginMm) > 0)).ToList();
            if (unread.Count > 0)
            {
                var f = new SiteUseFinding
                {
                    Kind = "playunread",
                    Keys = new[] { "su_play", "su_play_margin" },
                    Times = unread.Count,
                    Subject = "Play Impact Area Not Checked",
                    What = unread.Count + (unread.Count == 1 ? " play piece’s card gives" : " play pieces’ cards give")
                        + " no fall height: its impact area is not guessed",
                    Consequence = "The impact area is a piece’s own outline grown by its size’s Impact "
                        + "Distance, else by ⅔ of its free fall height plus the Code Profile’s margin (Q18 A · SF31). "
                        + "These sizes have no parts giving either (the Play Equipment shelf’s Free Height of "
                        + "Fall, set in the library’s Assembler), so nothing is checked or billed for them; "
                        + "turn Play Impact Area Off in the Code Profile if the project does not ask for it.",
                    Detail = unread.GroupBy(p => string.IsNullOrEmpty(p.Name) ? "a play piece" : p.Name)
                        .Select(g => new[] { g.Key, "×" + g.Count() + " · no fall height on its card" }).ToList(),
                };
                f.Handles.AddRange(unread.Select(p => p.Handle));
                o.Add(f);
            }

            // The check clears when the piece's impact area lies wholly on a
            // Play Surface - and only then, the usage Wanted
            var surfaces = facts.Places.Where(x => !x.Zone
                && x.Usages.Contains(Ids.PlaySurface) && x.Shape != null).ToList();
            foreach (var grp in ImpactGroups(play, r.PlayMarginMm, w.MmPerU))
            {
                var area = grp.Shape;
                if (area == null) continue;
                var first = grp.Pieces[0];
                string what = grp.Pieces.Count == 1
                    ? (string.IsNullOrEmpty(first.Name) ? "A play piece" : first.Name)
                    : grp.Pieces.Count + " play pieces ("
                        + string.Join(", ", grp.Pieces.Select(x =>
                            string.IsNullOrEmpty(x.Name) ? "a play piece" : x.Name).Distinct().ToArray()) + ")";
                // The surfaces are measured as hard areas inside an impact area used as the plot,
                // so hard plus soft is what lies on them, and the rest of the plot is off.
                var cut = new SiteInput { Plot = area };
                foreach (var pz in surfaces) cut.Areas.Add(new SiteArea { Shape = pz.Shape, Soft = false });
                var res = SiteFigures.Measure(cut);
                if (res.NoPlot || res.Plot <= 0) continue;
                double covered = res.Hard + res.Soft;
                double off = res.Plot - covered;
                // This uses the same 0.05 display-unit tolerance as the area targets.
                if (w.AreaOf(off) < 0.05) continue;
                var f = new SiteUseFinding
                {
                    Kind = "play",
                    On = first.Handle,
                    Keys = new[] { "su_play", "su_play_margin" },
                    Times = grp.Pieces.Count,
                    Subject = "Play Impact Area Off the Play Surface",
                    What = what + ": " + w.Area(off) + " of " + (grp.Pieces.Count == 1 ? "its " : "their merged ")
                        + w.Area(res.Plot) + " " + w.AreaUnit + " impact area lies off a Play Surface",
                    Consequence = (grp.Pieces.Count == 1 ? "Its impact area is its own outline grown by " : "Their impact areas overlap and are one (SF31); each is its own outline grown by ")
                        + (first.ImpactMm > 0 ? "its size's Impact Distance" : "⅔ of its " + (first.FallMm / 1000.0).ToString("0.00", Inv) + " m fall plus the margin (Q18 A)")
                        + ", every corner round; it should lie on an area ticked Play Surface.",
                    Detail = new List<string[]> {
                        new[] { "Impact Area", w.Area(res.Plot) + " " + w.AreaUnit },
                        new[] { "On a Play Surface", w.Area(covered) + " " + w.AreaUnit },
                        new[] { "Off It", w.Area(off) + " " + w.AreaUnit },
                    },
                };
                f.Handles.AddRange(grp.Pieces.Select(x => x.Handle));
                o.Add(f);
            }
        }

        // ----------------------------------------------------------- B.2.6 --
        /// <summary>
        /// Screening: for each street frontage the plan
        /// marked, the stretches of it outside the entry throat count as
        /// covered where the crown of a plant ticked Screening, standing
        /// within the screen's depth of the line, lies over them.
        /// One row per frontage whose covered share is short of the Code
        /// Profile's.
        /// </summary>
        static void Screen(List<SiteUseFinding> o, SiteUseRules r, SiteCheckFacts facts, CheckWords w)
        {
            if (facts.Frontages.Count == 0) return;
            var cover = facts.Pieces.Where(p => p.Crown > 0
                && p.Usages.Contains(Ids.Screening)).ToList();
            // Frontage names are shown only when more than one frontage has stretches to report.
            bool named = facts.Frontages.Count(x => x.Segments.Count > 0) > 1;
            foreach (var fr in facts.Frontages)
            {
                if (fr.Segments.Count == 0) continue;
                double len = 0, under = 0;
                var used = new HashSet<string>(StringComparer.Ordinal);
                foreach (var s in fr.Segments)
                {
                    // used is shared across the frontage's stretches, so a plant covering two
                    // stretches is counted once in the plant count.
                    Cover(s, cover, fr.Depth, fr.Throat, out double l, out double c, used);
                    len += l; under += c;
                }
                if (len <= 0) continue;
                double frac = under / len;
                // The epsilon keeps a share that equals the target exactly from being reported.
                if (frac + 1e-9 >= r.ScreenCover) continue;
                var f = new SiteUseFinding
                {
                    Kind = "screen",
                    On = fr.Handle,
                    Keys = new[] { "screen_setback", "su_screen_cover" },
                    Subject = "Street Screen Not Covered",
                    What = (named ? fr.Name + ": " : "")
                        + "the plants allocated Screening cover "
                        + w.Len(under).Replace(" " + Unit(w), "") + " of the " + w.Len(len)
                        + " street frontage at maturity (" + (frac * 100).ToString("0.0", Inv) + " %), "
                        + Tg(r.ScreenCover) + " asked",
                    Consequence = "Along " + (string.IsNullOrEmpty(fr.Name) ? "the car park" : fr.Name)
                        + "’s edges marked Needs a Screen, its entry left out: the crowns at maturity of the "
                        + "plants ticked Screening, within the screen’s depth (" + w.Len(fr.Depth)
                        + "). Plant the strip with the normal tools and allocate the planting Screening; the "
                        + "row clears by itself (AP2).",
                    Detail = new List<string[]> {
                        new[] { "Street Frontage", w.Len(len) + " · its entry left out" },
                        new[] { "Under a Screening Crown", w.Len(under) + " · " + used.Count
                            + (used.Count == 1 ? " plant" : " plants") },
                        new[] { "Covered", (frac * 100).ToString("0.0", Inv) + " %" },
                        new[] { "Asked", Tg(r.ScreenCover) + " · Code Profile ▸ Site Use" },
                    },
                };
                f.Handles.AddRange(used);
                if (!string.IsNullOrEmpty(fr.Handle)) f.Handles.Add(fr.Handle);
                o.Add(f);
            }
        }

        static string Unit(CheckWords w)
        {
            // The unit word is taken as the last space-separated token of a formatted length; with
            // no space it is empty.
            string s = w.Len(1.0);
            int i = s.LastIndexOf(' ');
            return i < 0 ? "" : s.Substring(i + 1);
        }

        /// <summary>
        /// Cover along a stretch from its first to its last point: the part of
        /// it outside the entry throat is its length, and each Screening crown
        /// (radius = crown / 2) whose centre stands within the screen's depth
        /// of the line covers the run of that length it lies over.
        /// Lengths in plan units.
        /// </summary>
        public static void Cover(LayPt[] seg, IEnumerable<CheckPiece> crowns,
            double depth, IList<LayPt> throat,
            out double length, out double covered, HashSet<string> used = null)
        {
            length = 0; covered = 0;
            if (seg == null || seg.Length < 2) return;
            var a = seg[0];
            var div = seg[1] - a;
            double L = div.Length;
            if (L < 1e-12) return;
            var u = div * (1.0 / L);
            // The stretch starts as the whole interval [0, L] along the line from its first point;
            // only seg[0] and seg[1] are read.
            List<double[]> made, under = new List<double[]> { new[] { 0.0, L } };
            if (throat != null && throat.Count >= 3)
                under = Minus(under, InsideIntervals(a, u, L, throat));
            length = Len(under);
            var made2 = new List<double[]>();
            foreach (var c in crowns ?? Enumerable.Empty<CheckPiece>())
            {
                double r = c.Crown / 2.0;
                var w = c.At - a;
                double s = w.Dot(u);
                // Distance from the line is the absolute cross product with the unit direction, so
                // a plant on either side counts.
                if (Math.Abs(u.Cross(w)) > depth + 1e-9) continue;     // beyond the screen's depth
                // Crowns that wholly miss the stretch's ends are skipped; the rest are clipped to
                // [0, L] and then limited to the part outside the throat.
                if (s + r < 0 || s - r > L) continue;
                made2.Add(new[] { Math.Max(0, s - r), Math.Min(L, s + r) });
                if (used != null && !string.IsNullOrEmpty(c.Handle)) used.Add(c.Handle);
            }
            // Crowns are merged before being cut to the throat-free runs, so overlapping crowns
            // count once.
            made = And(Union(made2), under);
            covered = Len(made);
        }

        /// <summary>
        /// Along-the-stretch intervals where it lies inside a polygon - the car
        /// park's entry throat, C.3: the stretch is cut at its crossings with
        /// each edge, and the runs whose midpoints lie inside are reported.
        /// </summary>
        static List<double[]> InsideIntervals(LayPt a, LayPt u, double L, IList<LayPt> poly)
        {
            var cuts = new List<double> { 0, L };
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i, i++)
            {
                LayPt p = poly[j], e = poly[i] - p;
                double den = u.Cross(e);
                if (Math.Abs(den) < 1e-12) continue;
                var qp = p - a;
                double t = qp.Cross(e) / den, s = qp.Cross(u) / den;
                // Only crossings strictly between the ends cut the stretch; the ends are already
                // in the list.
                if (s < 0 || s > 1 || t <= 0 || t >= L) continue;
                cuts.Add(t);
            }
            cuts.Sort();
            var o = new List<double[]>();
            var shape = new SiteShape(new[] { poly.ToList() });
            for (int i = 0; i + 1 < cuts.Count; i++)
            {
                double mid = (cuts[i] + cuts[i + 1]) / 2;
                // Each piece between cuts is judged at its midpoint, so a touching vertex that is
                // not a true crossing does no harm; zero-length pieces are dropped.
                if (cuts[i + 1] - cuts[i] > 1e-12 && Inside(shape, a + u * mid))
                    o.Add(new[] { cuts[i], cuts[i + 1] });
            }
            return o;
        }

        static List<double[]> Union(List<double[]> s)
        {
            var o = new List<double[]>();
            foreach (var x in s.OrderBy(v => v[0]))
            {
                // Sorted by start, a run that begins at or before the last kept end is merged into
                // it; touching runs become one.
                if (o.Count > 0 && x[0] <= o[o.Count - 1][1])
                    o[o.Count - 1][1] = Math.Max(o[o.Count - 1][1], x[1]);
                else o.Add(new[] { x[0], x[1] });
            }
            return o;
        }

        static List<double[]> And(List<double[]> a, List<double[]> b)
        {
            var o = new List<double[]>();
            foreach (var x in a)
                foreach (var y in b)
                {
                    double s = Math.Max(x[0], y[0]), e = Math.Min(x[1], y[1]);
                    // Only pairs with a positive overlap are kept, and the result is re-merged.
                    if (e > s) o.Add(new[] { s, e });
                }
            return Union(o);
        }

        static List<double[]> Minus(List<double[]> a, List<double[]> b)
        {
            var o = new List<double[]>();
            foreach (var x in a)
            {
                var cur = new List<double[]> { new[] { x[0], x[1] } };
                foreach (var y in b)
                {
                    var nxt = new List<double[]>();
                    foreach (var c in cur)
                    {
                        // A run of b that does not overlap leaves the current piece whole; one
                        // that does leaves the parts to its left and right, so a run inside the
                        // piece splits it in two.
                        if (y[1] <= c[0] || y[0] >= c[1]) { nxt.Add(c); continue; }
                        if (y[0] > c[0]) nxt.Add(new[] { c[0], y[0] });
                        if (y[1] < c[1]) nxt.Add(new[] { y[1], c[1] });
                    }
                    cur = nxt;
                }
                o.AddRange(cur);
            }
            return o;
        }

        static double Len(List<double[]> s) { return s.Sum(x => x[1] - x[0]); }

        /// <summary>Ray casting, every loop holed the way Place and EX9 hole theirs - even-odd across all of them.</summary>
        public static bool Inside(SiteShape s, LayPt p)
        {
            if (s == null) return false;
            bool inside = false;
            foreach (var lp in s.Loops)
                for (int i = 0, j = lp.Count - 1; i < lp.Count; j = i, i++)
                {
                    var a = lp[i]; var b = lp[j];
                    // The half-open comparison counts a vertex on the ray once. Toggling across
                    // every loop makes a loop inside another a hole, whatever way it winds.
                    if ((a.Y > p.Y) != (b.Y > p.Y)
                        && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                        inside = !inside;
                }
            return inside;
        }

        /// <summary>A shape's area as SiteFigures measures a plot; 0 when it makes none.</summary>
        public static double AreaOf(SiteShape s)
        {
            if (s == null || s.Loops.Count == 0) return 0;
            // The area is measured the way a plot is, so nested loops give the same area here as
            // in the plot figures.
            var res = SiteFigures.Measure(new SiteInput { Plot = s });
            return res.NoPlot ? 0 : res.Plot;
        }
    }
}
