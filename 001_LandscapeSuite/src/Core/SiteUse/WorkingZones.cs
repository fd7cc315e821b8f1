using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.SiteUse
{
    /// <summary>The working zones engine: the space each sort of site furniture keeps
    /// free round itself — a seat's legroom, the gap between bollards, the square round
    /// a bin, the spacing along a row of cycle stands, the margin round a table — and
    /// the geometric tests that check a zone against other zones and site shapes.</summary>
    public static class WorkingZones
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Shelves match by word: case, surrounding spaces and trailing s's do
        /// not count, so "Bins" and "bin" are the same shelf. An empty shelf matches
        /// nothing.</summary>
        public static bool SameShelf(string a, string b)
        {
            // Trimming s's from the end makes "Bins", "bin" and "binss" all read as "bin". The
            // trim runs after lowercasing, so a capital S is trimmed as well.
            Func<string, string> norm = s => (s ?? "").Trim().ToLowerInvariant().TrimEnd('s');
            // Without the length test two empty or null shelves would match each other, and so
            // would "s" with "".
            return norm(a).Length > 0 && norm(a) == norm(b);
        }

        /// <summary>The rules for one shelf (see <see cref="SameShelf"/>), in the order
        /// they are listed.</summary>
        public static List<ZoneRule> RuleOf(string shelf) =>
            Rules.Where(r => SameShelf(r.Shelf, shelf)).ToList();

        /// <summary>Does a shelf carry any zone rule at all.</summary>
        public static bool HasZone(string shelf) =>
            Rules.Any(r => SameShelf(r.Shelf, shelf));

        /// <summary>The clearance key a rule's number is stored under, optionally for
        /// one size.</summary>
        public static string KeyOf(ZoneRule r, string sizeId = null) =>
            SiteUseRules.ClearanceKey("sf", r.Shelf, r.What, sizeId);

        /// <summary>One piece's working zones — its footprint plus each rule's
        /// clearance, in the order of the shelf's rules. A setback rule makes no zone
        /// of its own: it deepens the front zone.</summary>
        public static List<WorkZone> Of(ZonePiece p, ClearanceTiers tiers, double mmPerU)
        {
            var o = new List<WorkZone>();
            // The footprint is four corners in order, with corner 1 and corner 3 next to corner 0.
            // A zero, negative or NaN scale gives no zones.
            if (p == null || p.Box == null || p.Box.Length != 4 || !(mmPerU > 0)) return o;
            tiers = tiers ?? new ClearanceTiers();
            var rules = RuleOf(p.Shelf);
            if (rules.Count == 0) return o;
            const double eps = 1e-9;     // a footprint this thin has no axes
            var o0 = p.Box[0];
            // The two sides leaving corner 0 give the axes. For an 800 by 400 box they are 800 and
            // 400 long, so w is 800 and h is 400.
            var ua = p.Box[1] - o0;
            var va = p.Box[3] - o0;
            var w = ua.Length;
            var h = va.Length;
            if (w < eps || h < eps) return o;
            var ex = new LayPt(ua.X / w, ua.Y / w);   // the footprint's own axes —
            var ey = new LayPt(va.X / h, va.Y / h);  // never the world's
            // The centre is the midpoint of the diagonal from corner 0 to corner 2. This holds for
            // any parallelogram footprint.
            var c = new LayPt((p.Box[0].X + p.Box[2].X) / 2, (p.Box[0].Y + p.Box[2].Y) / 2);
            // This builds a rectangle round the centre on the footprint's axes, with half-sizes hx
            // along ex and hy along ey.
            Func<double, double, List<LayPt>> rect = (hx, hy) => new List<LayPt>
            {
                c - ex * hx - ey * hy, c + ex * hx - ey * hy,
                c + ex * hx + ey * hy, c - ex * hx + ey * hy,
            };
            foreach (var r in rules)
            {
                string tier;
                var mm = tiers.Mm(r, p.SizeId, out tier);
                // A rule whose clearance is zero, negative or NaN yields no zone. Tables default
                // to 0, so they get no margin until a number is set.
                if (r.Shape == "setback" || !(mm > 0)) continue;   // a setback is folded into the front zone
                var mmu = mm / mmPerU;
                var z = new WorkZone { Piece = p, Rule = r, Mm = mm, Tier = tier };
                switch (r.Shape)
                {
                    case "front":
                        // Only the first setback rule of the shelf is used, and a negative setback
                        // counts as zero.
                        var halves0 = rules.FirstOrDefault(x => x.Shape == "setback");
                        string tier0;
                        var sb = halves0 == null ? 0 : tiers.Mm(halves0, p.SizeId, out tier0);
                        // The front zone runs from the side between corners 0 and 1, away from
                        // corner 3. With 600 mm legroom, a 300 mm setback and 10 mm per unit it is
                        // 90 units deep.
                        var setback = mmu + Math.Max(0, sb) / mmPerU;   // legroom + the setback
                        // The zone's Mm reports the total depth, legroom plus setback, not the
                        // rule's own number.
                        z.Mm = mm + Math.Max(0, sb);
                        z.Outline = new List<LayPt> { o0, p.Box[1], p.Box[1] - ey * setback, o0 - ey * setback };
                        break;
                    case "gap":
                        // Each bollard keeps half the gap on every side. Two zones then just touch
                        // when the bollards stand exactly one gap apart.
                        z.Outline = rect(w / 2 + mmu / 2, h / 2 + mmu / 2);
                        break;
                    case "room-square":
                        // The zone is a square of the clearance's side, but never smaller than the
                        // footprint. For example, a 400 mm bin with 900 mm room gets a 900 mm
                        // square.
                        z.Outline = rect(Math.Max(w / 2, mmu / 2), Math.Max(h / 2, mmu / 2));
                        break;
                    case "room-margin":
                        z.Outline = rect(w / 2 + mmu, h / 2 + mmu);
                        break;
                    case "spacing":
                        // Spacing widens only along the row, the footprint's first axis. Across
                        // the row the zone stays the footprint's depth.
                        z.Outline = rect(Math.Max(w / 2, mmu / 2), h / 2);
                        break;
                    // An unknown shape skips the rule without adding a zone.
                    default: continue;
                }
                o.Add(z);
            }
            return o;
        }

        /// <summary>Do two convex polygons overlap (separating axes)? Overlaps no
        /// deeper than eps count as none.</summary>
        public static bool Overlap(IList<LayPt> a, IList<LayPt> b, double eps = 0)
        {
            if (a == null || b == null || a.Count < 3 || b.Count < 3) return false;
            foreach (var poly in new[] { a, b })
                for (int i = 0; i < poly.Count; i++)
                {
                    var p = poly[i];
                    var q = poly[(i + 1) % poly.Count];
                    // This is the edge's normal. Projecting both polygons on every edge normal
                    // tests the separating axes, which settles overlap only for convex polygons.
                    var n = new LayPt(-(q.Y - p.Y), q.X - p.X);
                    var len = n.Length;
                    // A repeated vertex gives a zero-length edge, which has no axis to test.
                    if (len < 1e-12) continue;
                    n = new LayPt(n.X / len, n.Y / len);
                    double amin = double.MaxValue, amax = double.MinValue, bmin = amin, bmax = amax;
                    foreach (var v in a)
                    {
                        var d = v.X * n.X + v.Y * n.Y;
                        amin = Math.Min(amin, d); amax = Math.Max(amax, d);
                    }
                    foreach (var v in b)
                    {
                        var d = v.X * n.X + v.Y * n.Y;
                        bmin = Math.Min(bmin, d); bmax = Math.Max(bmax, d);
                    }
                    // Touching or overlapping by eps or less counts as separated, so zones that
                    // only share an edge do not overlap.
                    if (amax - eps <= bmin || bmax - eps <= amin) return false;
                }
            return true;
        }

        private static double Cross(LayPt o, LayPt a, LayPt b) =>
            (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

        private static bool SegCross(LayPt a, LayPt b, LayPt c, LayPt d)
        {
            var c1 = Cross(c, d, a);
            var c2 = Cross(c, d, b);
            var c3 = Cross(a, b, c);
            var c4 = Cross(a, b, d);
            // Only proper crossings count: an endpoint lying on the other segment, or collinear
            // segments, do not.
            return (c1 > 0 && c2 < 0 || c1 < 0 && c2 > 0) && (c3 > 0 && c4 < 0 || c3 < 0 && c4 > 0);
        }

        private static bool InConvex(IList<LayPt> poly, LayPt p)
        {
            int s = 0;
            for (int i = 0; i < poly.Count; i++)
            {
                var cz = Cross(poly[i], poly[(i + 1) % poly.Count], p);
                // A point on an edge, or on the line of any edge, counts as outside. The sign
                // check accepts either winding.
                if (Math.Abs(cz) < 1e-12) return false;     // ON the edge: no
                var ss = cz > 0 ? 1 : -1;
                if (s == 0) s = ss;
                else if (ss != s) return false;
            }
            return true;                                    // strictly inside
        }

        /// <summary>Does a zone, shrunk towards its centre by eps, cross a shape's
        /// area? Only sharing an edge is no crossing; an edge crossing, the shape's
        /// area holding the zone's centre, or the zone holding the shape are.</summary>
        public static bool Crosses(IList<LayPt> zone, SiteShape shape, double eps = 0)
        {
            if (zone == null || zone.Count < 3 || shape == null || shape.Loops.Count == 0) return false;
            var cx = zone.Average(p => p.X);
            var cy = zone.Average(p => p.Y);
            var shrunk = zone.Select(p =>
            {
                var dx = p.X - cx;
                var dy = p.Y - cy;
                var len = Math.Sqrt(dx * dx + dy * dy);
                // Corners within eps of the centre collapse onto it, so a large eps turns the zone
                // into a point instead of flipping it inside out.
                return len <= eps || len < 1e-12
                    ? new LayPt(cx, cy)
                    : new LayPt(cx + dx * (len - eps) / len, cy + dy * (len - eps) / len);
            }).ToList();
            foreach (var rl in shape.Loops)
                for (int i = 0; i < rl.Count; i++)
                    for (int j = 0; j < shrunk.Count; j++)
                        if (SegCross(rl[i], rl[(i + 1) % rl.Count], shrunk[j], shrunk[(j + 1) % shrunk.Count]))
                            return true;   // an edge through the shape
            // This catches a zone lying wholly inside the shape, where no edges cross.
            if (SiteUseChecks.Inside(shape, new LayPt(cx, cy))) return true;   // its centre in the shape
            // Only the shape's first point is tested, which is enough when no edges cross.
            return shape.Loops.Count > 0 && shape.Loops[0].Count > 0
                && InConvex(shrunk, shape.Loops[0][0]);                        // the shape inside it
        }

        /// <summary>The working zones the drawing's pieces do not get: a zone crossed by another
        /// piece's footprint or zone, and a zone that must stay off the paths standing on one. One
        /// finding per rule for the crowding, one per path for the zones on it.</summary>
        public static List<SiteUseFinding> Crossed(IList<ZonePiece> pieces, IList<CheckPlace> places,
            ClearanceTiers tiers, double mmPerU, CheckWords w)
        {
            var o = new List<SiteUseFinding>();
            if (pieces == null || pieces.Count == 0 || !(mmPerU > 0)) return o;
            w = w ?? new CheckWords();
            // Half a millimetre of overlap is taken as touching, not crossing.
            double eps = 0.5 / mmPerU;
            var zones = pieces.Where(p => p != null).SelectMany(p => Of(p, tiers, mmPerU)).Where(z => z.Outline.Count >= 3).ToList();

            // Crowding: a zone crossed by another piece's footprint or zone.
            foreach (var g in zones.Where(z => zones.Any(q => q.Piece != z.Piece
                             && (Overlap(z.Outline, q.Outline, eps) || Overlap(z.Outline, q.Piece.Box, eps))))
                         .GroupBy(z => z.Rule))
            {
                var list = g.ToList();
                var f = new SiteUseFinding
                {
                    Kind = "zone-" + g.Key.What,
                    Keys = list.Select(z => KeyOf(g.Key, z.Piece.SizeId)).Distinct().ToArray(),
                    Times = list.Count,
                    Subject = g.Key.Label + " Not Kept · " + g.Key.Shelf,
                    What = list.Count + (list.Count == 1 ? " piece's " : " pieces' ") + g.Key.What + " is crossed by the next piece",
                    Consequence = "Each keeps " + g.Key.Words + ". Move the pieces apart, or change the number where it came from.",
                };
                foreach (var z in list)
                    f.Detail.Add(new[] { Named(z.Piece), w.Len(z.Mm / w.MmPerU) + " · " + TierWord(z.Tier) });
                f.Handles.AddRange(list.Select(z => z.Piece.Handle).Where(h => !string.IsNullOrEmpty(h)).Distinct());
                o.Add(f);
            }

            // Zones on a path.
            var paths = (places ?? new List<CheckPlace>()).Where(pl => pl != null && pl.Shape != null
                && pl.Usages.Any(u => PathUsages.Contains(u))).ToList();
            foreach (var path in paths)
            {
                var on = zones.Where(z => KeepsOffPaths(z.Rule) && Crosses(z.Outline, path.Shape, eps)).ToList();
                if (on.Count == 0) continue;
                string pathWord = string.IsNullOrEmpty(path.Label)
                    ? w.UsageName(path.Usages.First(u => PathUsages.Contains(u))) : path.Label;
                var f = new SiteUseFinding
                {
                    Kind = "zonepath",
                    On = path.Handle,
                    Keys = on.Select(z => KeyOf(z.Rule, z.Piece.SizeId)).Distinct().ToArray(),
                    Times = on.Count,
                    Subject = "Working Zones on " + pathWord,
                    What = on.Count + (on.Count == 1 ? " working zone stands" : " working zones stand") + " on the path: its room is taken from the walk",
                    Consequence = "A seat's legroom and a table's room must stay off the paths. Move the pieces back, or change the number where it came from.",
                };
                foreach (var z in on)
                    f.Detail.Add(new[] { Named(z.Piece), z.Rule.Label + " " + w.Len(z.Mm / w.MmPerU) + " · " + TierWord(z.Tier) });
                f.Handles.AddRange(on.Select(z => z.Piece.Handle).Where(h => !string.IsNullOrEmpty(h)).Distinct());
                if (path.Zone && !string.IsNullOrEmpty(path.Handle)) f.Handles.Add(path.Handle);
                o.Add(f);
            }
            return o;
        }

        /// <summary>Rules whose zone must stay off the paths.</summary>
        private static bool KeepsOffPaths(ZoneRule r) =>
            r.Shape == "front" || r.Shape == "room-margin";

        /// <summary>
        /// The size name is added only after a real name. Pieces with no name all read "a piece".
        /// </summary>
        private static string Named(ZonePiece p) =>
            !string.IsNullOrEmpty(p.Name)
                ? p.Name + (string.IsNullOrEmpty(p.SizeName) ? "" : " " + p.SizeName)
                : "a piece";

        /// <summary>The words for the tier a clearance number came from.</summary>
        public static string TierWord(string tier)
        {
            switch (tier)
            {
                case "size": return "this size's own";
                case "project": return "this project's own";
                case "profile": return "the profile's";
                // Any tier not listed, including null, reads as having no number set.
                default: return "yours to fill";
            }
        }

        /// <summary>Every sort of thing with a working zone, and the rule of its zone.</summary>
        public static readonly List<ZoneRule> Rules = new List<ZoneRule>
        {
            new ZoneRule { Shelf = "Seating", What = "legroom", Label = "Legroom in Front", Shape = "front",
                Link = "su_legroom", Picture = "clr_legroom",
                Words = "the room a seated person's feet take in front of the seat" },
            new ZoneRule { Shelf = "Seating", What = "setback", Label = "Set Back From a Path", Shape = "setback",
                DefaultMm = 300, Picture = "clr_setback",
                Words = "the seat held this far off a path: the zone in front is legroom + set back" },
            new ZoneRule { Shelf = "Bollards", What = "gap", Label = "Clear Gap, at Least", Shape = "gap", DefaultMm = 1000,
                Picture = "clr_gap",
                Words = "clear between two bollards: each keeps half of it round itself" },
            new ZoneRule { Shelf = "Bins", What = "room", Label = "Room Around It", Shape = "room-square", DefaultMm = 900,
                Picture = "clr_bin", Words = "the square kept free round a bin so it can be opened and emptied (its side)" },
            new ZoneRule { Shelf = "Cycle parking", What = "spacing", Label = "Spacing", Shape = "spacing", DefaultMm = 1000,
                Picture = "clr_cycle", Words = "stand to stand, along the row" },
            new ZoneRule { Shelf = "Tables & picnic", What = "room", Label = "Room Around It", Shape = "room-margin", DefaultMm = 0,
                Picture = "clr_table", Words = "kept free all round the table, beyond its edge" },
        };

        /// <summary>The usages that count as paths.</summary>
        public static readonly string[] PathUsages =
        {
            UsageSeed.IdOf("hs", "Pedestrian Footway"),
            UsageSeed.IdOf("hs", "Accessible Route"),
            UsageSeed.IdOf("hs", "Fire Access Route"),
            UsageSeed.IdOf("hs", "Vehicular Carriageway"),
            UsageSeed.IdOf("hs", "Cycle Track"),
        };
    }
}
