using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Parts
{
    // Turns one shape and one construction into placed parts.
    //
    // The shape gives the run the parts are laid on, its depth and the
    // heights; each slot's kind is laid by its role over that run, and
    // the layout is summed up in lines.
    //
    // \L is the run's length, \D the depth (\Y) and \H the height; a part
    // spans \S0..\S1 along the run, \Y0..\Y1 across it and \Z0..\Z1 up.
    // A part under the surface ends at or below zero.
    public static class PartRoles
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // The back gaps a run of whole slats may open to before "auto"
        // tapers them.
        public const double WholeGapMin = 3;
        public const double WholeGapMax = 12;

        // Shelves whose parts are always laid round the whole outline. Any
        // other shelf follows the run — its centreline when the shape gives
        // one, else one straight side.
        static readonly HashSet<string> OutlineShelves = new HashSet<string>(
            new[] { "plant", "gril", "fount", "bin", "boll", "stone", "play", "sign", "water", "bbq", "kiosk" },
            StringComparer.OrdinalIgnoreCase);

        // ------------------------------------------------------ the box

        public static PartLayout Layout(Construction c, ShapeSpec spec, double h, double sh)
        {
            var lay = new PartLayout { Cons = c ?? new Construction(), Spec = spec };
            var g = spec == null ? null : FurnitureShapes.Geometry(spec);
            lay.Geom = g;
            if (g == null || g.Empty) { lay.NoParts = true; lay.Note = g == null ? "No shape." : g.Note; return lay; }

            lay.H = h > 0 ? h : 900;
            lay.SH = sh > 0 ? sh : lay.H;
            var shelf = lay.Cons.ShelfDef;
            lay.TH = shelf != null && shelf.IsTable ? (lay.Cons.Child ? 600 : lay.H) : lay.H;
            lay.Path = PathOf(spec, g, shelf);
            lay.L = lay.Path.Length;
            lay.D = FurnitureShapes.DepthOf(spec, g);
            // The middle of the run stands in as the balance station until the supports are laid;
            // the last step moves it to the support station nearest the middle.
            lay.CutS = lay.L / 2;      // balance is measured at the middle until supports give a station near it

            if (lay.Cons.IsEmpty || shelf == null) { lay.NoParts = true; lay.Note = lay.Cons.IsEmpty ? "No parts yet: the outline with its heights." : "Its shelf is not one this build knows: the outline with its heights."; return lay; }

            // Where joints are: a joint kind's \JS spacing lands them evenly
            // down the run; without one a ring is divided into its \N pieces.
            var joint = shelf.Slots.FirstOrDefault(s => s.Role == PartRole.Joints);
            var jointKind = joint == null ? null : lay.Cons.KindOf(joint.Id);
            if (jointKind != null && !jointKind.IsNone)
                lay.Joints = JointStations(lay, lay.Cons.Num(joint.Id, "JS"));
            else if (string.Equals(spec.Kind, "ring", StringComparison.OrdinalIgnoreCase))
            {
                // A ring's N is rounded and held at 1 or more. A ring of 1 gets no joints at all,
                // and N = 4 on a 2000 run puts joints at 0, 500, 1000 and 1500.
                int n = Math.Max(1, (int)Math.Round(spec.V("N")));
                if (n > 1) for (int i = 0; i < n; i++) lay.Joints.Add(lay.L * i / n);
            }

            // The stations the first Spaced part gives, shared by every
            // part on the shelf that needs supports.
            var stations = new List<double>();
            foreach (var s in shelf.Slots)
            {
                var k = lay.Cons.KindOf(s.Id);
                if (k == null || k.IsNone || s.Descriptor) continue;
                // Only the first Spaced slot sets the shared stations, because the list is filled
                // only while it is still empty. Later Spaced slots lay their own supports but do
                // not change what Follow and Below parts break or stand on.
                if ((k.Role ?? s.Role) == PartRole.Spaced && stations.Count == 0)
                    stations = shelf.IsTable && s.Id == "frame" && !lay.Path.Closed
                        ? TableSets.FrameStations(lay, lay.Cons.Num(s.Id, "O"))
                        : Stations(lay, lay.Cons.Num(s.Id, "S"), lay.Cons.Num(s.Id, "O"));
            }

            // A table's sets are read once.
            if (shelf.IsTable) lay.Table = TableSets.Lay(lay);

            foreach (var slot in shelf.Slots)
            {
                if (slot.Descriptor) continue;
                var kind = lay.Cons.KindOf(slot.Id);
                if (kind == null || kind.IsNone) continue;
                var role = kind.Role ?? slot.Role;
                var env = Vars(lay, slot);
                double z0, z1; Range(slot.Z, env, 0, lay.H, out z0, out z1);
                double y0, y1; Range(slot.Y, env, 0, lay.D, out y0, out y1);

                switch (role)
                {
                    case PartRole.Follow: LayFollow(lay, slot, kind, stations, y0, y1, z0, z1); break;
                    case PartRole.Spaced: LaySpaced(lay, slot, kind, y0, y1, z0, z1); break;
                    case PartRole.Corner: LayCorners(lay, slot, kind, y0, y1, z0, z1); break;
                    case PartRole.End: LayEnds(lay, slot, kind, shelf, y0, y1, z0, z1); break;
                    case PartRole.Fill: LayFill(lay, slot, kind, y0, y1, z0, z1); break;
                    case PartRole.Below: LayBelow(lay, slot, kind, shelf, stations, y0, y1, z0, z1); break;
                    case PartRole.Joints: LayJoints(lay, slot, kind, y0, y1, z0, z1); break;
                    case PartRole.Places:
                        // A table's seats and back are laid by its sets.
                        if (lay.Table != null) TableSets.LaySeats(lay, slot, kind, z0, z1);
                        break;
                }
            }

            // Of all support stations, the one closest to L/2 becomes the balance station. With no
            // stations the middle set above is kept.
            if (stations.Count > 0)
                lay.CutS = stations.OrderBy(s => Math.Abs(s - lay.L / 2)).First();
            Summarise(lay, shelf, stations);
            return lay;
        }

        // Which line the parts are laid on: the shape's centreline when it
        // gives one, the outline for round and free shapes, else the
        // outline's best straight side. The shelves that always live on
        // their outline keep it.
        public static RunPath PathOf(ShapeSpec spec, ShapeGeom g, PartShelf shelf)
        {
            double mx = 0, my = 0;
            if (g.Outline.Pts.Count > 0) { mx = g.Outline.Pts.Average(p => p.X); my = g.Outline.Pts.Average(p => p.Y); }
            bool forced = shelf != null && OutlineShelves.Contains(shelf.Id);
            if (!forced && g.Seat.Count > 0)
                return new RunPath(g.Seat.OrderByDescending(FurnitureShapes.Length).First(), mx, my);
            string kind = spec?.Kind ?? "";
            if (forced || kind == "circle" || kind == "ellipse" || kind == "poly" || kind == "ring" || kind == "irr")
                return new RunPath(g.Outline, mx, my);

            // Otherwise the run is one straight side of the outline.
            var o = g.Outline;
            int n = o.Pts.Count;
            int best = -1;
            double bestScore = double.NegativeInfinity;
            for (int i = 0; i < n; i++)
            {
                var a = o.Pts[i];
                var b = o.Pts[(i + 1) % n];
                // A point with a non-zero bulge starts an arc, so that edge is never picked as the
                // straight run.
                if (Math.Abs(a.B) > 1e-9) continue;           // an arc is no side
                double chord = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                double lowered = -(a.Y + b.Y) / 2;            // longest and flattest wins, the lowest breaks ties
                // Each unit of rise costs ten units of length, so a sloped side loses to a
                // slightly shorter level one. The lowest-edge term is scaled by 1e-3 so it only
                // settles near-ties.
                double score = chord - Math.Abs(b.Y - a.Y) * 10 + lowered * 1e-3;
                if (score > bestScore) { bestScore = score; best = i; }
            }
            // With every edge an arc, the whole outline becomes the run.
            if (best < 0) return new RunPath(o, mx, my);
            var side = new ShapeLoop { Closed = false };
            side.Pts.Add(new ShapePt(o.Pts[best].X, o.Pts[best].Y));
            side.Pts.Add(new ShapePt(o.Pts[(best + 1) % n].X, o.Pts[(best + 1) % n].Y));
            return new RunPath(side, mx, my);
        }

        // The slot's variables for its formulas: the box's size and
        // heights, the slot's own numbers, and a table's seat height for
        // its seats and back.
        static Dictionary<string, double> Vars(PartLayout lay, PartSlot slot)
        {
            var v = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            { { "L", lay.L }, { "D", lay.D }, { "H", lay.H }, { "SH", lay.SH }, { "TH", lay.TH } };
            foreach (var n in slot.Nums) v[n.Key] = lay.Cons.Num(slot.Id, n.Key);
            // The table's own seat height replaces SH only for the seats and back slots; every
            // other slot keeps the box's SH.
            if (lay.Table != null && slot.Id == "seats" || lay.Table != null && slot.Id == "back")
                v["SH"] = lay.Table.SeatHeight;
            return v;
        }

        // "lo..hi" against the context, or \d0..\d1 for an empty or
        // broken expression; the pair swaps where it came out reversed.
        public static void Range(string expr, IDictionary<string, double> vars, double d0, double d1, out double lo, out double hi)
        {
            lo = d0; hi = d1;
            if (string.IsNullOrEmpty(expr)) return;
            int i = expr.IndexOf("..", StringComparison.Ordinal);
            // With no "..", or with ".." at the very start, the defaults stand. A side that fails
            // to evaluate or gives NaN keeps its own default, while the other side may still be
            // set.
            if (i <= 0) return;
            double a = ShapeFormula.Eval(expr.Substring(0, i), vars, out string e1);
            double b = ShapeFormula.Eval(expr.Substring(i + 2), vars, out string e2);
            if (string.IsNullOrEmpty(e1) && !double.IsNaN(a)) lo = a;
            if (string.IsNullOrEmpty(e2) && !double.IsNaN(b)) hi = b;
            // A reversed pair such as "H..0" is swapped, so lo is never above hi.
            if (hi < lo) { double t = lo; lo = hi; hi = t; }
        }

        // The stations a Spaced part's supports stand at along the run:
        // an open run gets one \ov in from each end, every corner and joint
        // is one, and a spacing divides what is between evenly. A closed
        // run with none of these is divided from its start.
        public static List<double> Stations(PartLayout lay, double span, double ov)
        {
            var s = new List<double>();
            double L = lay.L;
            // A zero-length run or a zero spacing gives no stations. This keeps the divisions
            // below from dividing by zero.
            if (L <= 1e-9 || span <= 1e-9) return s;

            var anchors = new List<double>();
            if (!lay.Path.Closed)
            {
                // The end set-in is held to 0..L/2, so the two end anchors never cross. For
                // example, O = 800 on a 1200 run becomes 600, and both anchors meet at the middle.
                ov = Math.Max(0, Math.Min(ov, L / 2));
                anchors.Add(ov); anchors.Add(L - ov);
            }
            anchors.AddRange(lay.Path.Corners.Select(k => k.S));
            anchors.AddRange(lay.Joints);
            // Anchors are kept only within the run (with a little slack), rounded to 6 places and
            // deduplicated. A corner that falls on a joint therefore counts once.
            anchors = anchors.Where(v => v >= -1e-6 && v <= L + 1e-6).Select(v => Math.Round(v, 6)).Distinct().OrderBy(v => v).ToList();

            if (lay.Path.Closed)
            {
                if (anchors.Count == 0)
                {
                    // The small epsilon stops float noise from adding a stretch. With L = 3000 and
                    // span = 1000 the run takes 3 stations, at 0, 1000 and 2000, rather than 4.
                    int n = Math.Max(1, (int)Math.Ceiling(L / span - 1e-9));
                    for (int i = 0; i < n; i++) s.Add(L * i / n);
                    return s;
                }
                for (int a = 0; a < anchors.Count; a++)
                {
                    double s0 = anchors[a];
                    // On a closed run the last stretch wraps from the last anchor to the first
                    // plus L, so the stretch across the start is divided too.
                    double s1 = a + 1 < anchors.Count ? anchors[a + 1] : anchors[0] + L;
                    int n = Math.Max(1, (int)Math.Ceiling((s1 - s0) / span - 1e-9));
                    // The modulo folds wrapped stations back into 0..L.
                    for (int k = 0; k < n; k++) s.Add((s0 + (s1 - s0) * k / n) % L);
                }
                return s.Distinct().OrderBy(v => v).ToList();
            }

            // A single anchor, for example an open run whose set-in meets at the middle, is the
            // only station.
            if (anchors.Count == 1) { s.Add(anchors[0]); return s; }
            for (int a = 0; a + 1 < anchors.Count; a++)
            {
                double s0 = anchors[a], s1 = anchors[a + 1];
                if (s1 - s0 < 1e-6) continue;
                int n = Math.Max(1, (int)Math.Ceiling((s1 - s0) / span - 1e-9));
                for (int k = 0; k < n; k++) s.Add(s0 + (s1 - s0) * k / n);
            }
            // The loop lays each stretch's start but not its end, so the last anchor is added here
            // once.
            s.Add(anchors[anchors.Count - 1]);
            return s.Select(v => Math.Round(v, 6)).Distinct().OrderBy(v => v).ToList();
        }

        // Joints between sections at a spacing, the run dividing evenly
        // and keeping the longest section at or under it — a \JS of 0
        // puts none, and a run no longer than the spacing has none. A
        // closed run also has one at its start.
        public static List<double> JointStations(PartLayout lay, double spacing)
        {
            var s = new List<double>();
            // A run no longer than the spacing needs no joint.
            if (spacing <= 1e-9 || lay.L <= spacing + 1e-9) return s;
            // For example, L = 5000 and JS = 2000 gives n = 3 sections, with joints at 1666.7 and
            // 3333.3. Each section stays at or under the spacing.
            int n = (int)Math.Ceiling(lay.L / spacing - 1e-9);
            for (int k = 1; k < n; k++) s.Add(lay.L * k / n);
            // On a closed run the start is a seam as well, so it joins the list.
            if (lay.Path.Closed) s.Add(0);
            return s.OrderBy(v => v).ToList();
        }

        // A run between stations split into lengths: no piece over the
        // longest, and where a break can land on a station it does, the
        // farthest one in reach. Where no station is in reach the piece is
        // cut at the longest length, and \forced names those.
        public static List<KeyValuePair<double, double>> Pieces(double a, double b, double longest, IEnumerable<double> breaks, List<bool> forced)
        {
            var r = new List<KeyValuePair<double, double>>();
            // Only breaks strictly inside the stretch count. A break at either end would make a
            // zero-length piece.
            var ok = (breaks ?? Enumerable.Empty<double>()).Where(s => s > a + 1e-6 && s < b - 1e-6).Distinct().OrderBy(s => s).ToList();
            // A longest length of zero or below means no limit, so each stretch comes out as one
            // piece.
            if (longest <= 1e-9) longest = double.MaxValue;
            double at = a;
            while (b - at > 1e-6)
            {
                // Once the rest fits, it is the last piece. This is also what ends the loop.
                if (b - at <= longest + 1e-6) { r.Add(new KeyValuePair<double, double>(at, b)); if (forced != null) forced.Add(false); break; }
                var brk = ok.Where(s => s > at + 1e-6 && s <= at + longest + 1e-6).ToList();
                if (brk.Count > 0)
                {
                    // The farthest reachable break is taken so each piece is as long as it may be,
                    // which keeps the piece count low.
                    double s = brk.Max();
                    r.Add(new KeyValuePair<double, double>(at, s)); if (forced != null) forced.Add(false);
                    at = s;
                }
                else
                {
                    // With no break in reach, the piece is cut at exactly the longest length and
                    // marked as forced. Forced entries stay index-aligned with the pieces list.
                    double s = at + longest;
                    r.Add(new KeyValuePair<double, double>(at, s)); if (forced != null) forced.Add(true);
                    at = s;
                }
            }
            return r;
        }

        // -------------------------------------------------- one per role

        static PartInst Make(PartSlot slot, PartKind k, PartRole role, double s0, double s1, double y0, double y1, double z0, double z1)
        {
            return new PartInst
            {
                Slot = slot.Id, SlotName = slot.Name, Kind = k.Id, KindName = k.Name,
                Mat = k.Mat, Layer = slot.Layer, Role = role, Form = k.Form,
                S0 = s0, S1 = s1, Y0 = y0, Y1 = y1, Z0 = z0, Z1 = z1,
                Below = z1 <= 1e-6 && z0 < -1e-6, Drawn = k.Drawn
            };
        }

        // The stations a run's breaks may land on — supports, joints and
        // corners — and the corners whose piece runs through them.
        static List<double> BreaksFor(PartLayout lay, List<double> support, string slotId, out HashSet<double> runThrough)
        {
            runThrough = new HashSet<double>();
            var breaks = new List<double>(support);
            breaks.AddRange(lay.Joints);
            foreach (var c in lay.Path.Corners)
            {
                // Corners set to run through are still offered as breaks, but the caller does not
                // cut stretches at them.
                if (lay.Cons.CornerRun.Contains(c.Number)) runThrough.Add(c.S);
                breaks.Add(c.S);
            }
            return breaks;
        }

        // The parts that run the long way: along the object in pieces no
        // longer than \P, and as slats \W wide about \G apart across the
        // depth when the kind is slats. A back takes its rake from \R.
        static void LayFollow(PartLayout lay, PartSlot slot, PartKind k, List<double> support,
            double y0, double y1, double z0, double z1)
        {
            double longest = slot.Num("P") != null ? lay.Cons.Num(slot.Id, "P") : 0;

            // The run is cut at the joints and at the corners no piece
            // runs through; on a closed run the last stretch wraps round
            // to the first. Within a stretch pieces break on stations
            // where they can.
            var run = new HashSet<double>();
            var breaks = BreaksFor(lay, support, slot.Id, out run);
            var jointPts = new List<double>(lay.Joints);
            // Stretches end at joints and at corners that are not run through. A run-through
            // corner lets a piece carry on round it.
            jointPts.AddRange(lay.Path.Corners.Where(cn => !run.Contains(cn.S)).Select(cn => cn.S));
            jointPts = jointPts.Distinct().OrderBy(s => s).ToList();
            var runs = new List<KeyValuePair<double, double>>();
            // On a closed run with seams, each stretch goes from one seam to the next, and the
            // last one wraps past L. A closed run with no seams is laid as one stretch from 0 to
            // L.
            if (lay.Path.Closed && jointPts.Count > 0)
                for (int i = 0; i < jointPts.Count; i++)
                    runs.Add(new KeyValuePair<double, double>(jointPts[i], i + 1 < jointPts.Count ? jointPts[i + 1] : jointPts[0] + lay.L));
            else
            {
                double from = 0;
                foreach (double j in jointPts)
                {
                    if (j - from > 1e-6) runs.Add(new KeyValuePair<double, double>(from, j));
                    from = j;
                }
                if (lay.L - from > 1e-6) runs.Add(new KeyValuePair<double, double>(from, lay.L));
            }

            var ladder = new List<KeyValuePair<double, double>>();
            if (k.Form == PartForm.SlatsAlong)
            {
                double w = Math.Max(1, lay.Cons.Num(slot.Id, "W")), g = Math.Max(0, lay.Cons.Num(slot.Id, "G"));
                double depth = y1 - y0;
                // The slat count is the depth over the pitch, rounded. For example, depth 400, W
                // 90 and G 10 gives round(410/100) = 4 slats, and the gap is stretched to (400 -
                // 360)/3 = 13.3.
                int n = Math.Max(1, (int)Math.Round((depth + g) / (w + g)));
                double actual = n > 1 ? (depth - n * w) / (n - 1) : 0;
                // If rounding up leaves no room (a negative gap), the count is taken rounded down
                // instead.
                if (actual < 0) { n = Math.Max(1, (int)Math.Floor((depth + g) / (w + g))); actual = n > 1 ? (depth - n * w) / (n - 1) : 0; }
                for (int i = 0; i < n; i++)
                {
                    double p = y0 + i * (w + actual);
                    // Each slat is clipped at y1, so the last one never pokes past the depth.
                    ladder.Add(new KeyValuePair<double, double>(p, Math.Min(y1, p + w)));
                }
            }
            else ladder.Add(new KeyValuePair<double, double>(y0, y1));

            var role = k.Role ?? slot.Role;
            foreach (var seg in ladder)
            {
                foreach (var part in runs)
                {
                    var forced = new List<bool>();
                    var pieces = Pieces(part.Key, part.Value, longest,
                        breaks.Select(s => s < part.Key - 1e-6 ? s + lay.L : s), forced);
                    for (int i = 0; i < pieces.Count; i++)
                    {
                        var pass = Make(slot, k, role, pieces[i].Key, pieces[i].Value, seg.Key, seg.Value, z0, z1);
                        pass.Forced = forced[i];
                        lay.Parts.Add(pass);
                    }
                }
            }
            if (k.Form == PartForm.Back)
                foreach (var pc in lay.Parts.Where(p => p.Slot == slot.Id)) pc.Recline = lay.Cons.Num(slot.Id, "R");
        }

        // The supports at the stations, each as wide along the run as its
        // member; one standing on a corner is marked with it.
        static void LaySpaced(PartLayout lay, PartSlot slot, PartKind k,
            double y0, double y1, double z0, double z1)
        {
            var role = k.Role ?? slot.Role;
            if (k.Form == PartForm.SlatsAcross)
            {
                LayAcross(lay, slot, k, y0, y1, z0, z1);
                return;
            }
            double span = slot.Num("S") != null ? lay.Cons.Num(slot.Id, "S") : 1000;
            double ov = slot.Num("O") != null ? lay.Cons.Num(slot.Id, "O") : 0;
            double member = MemberOf(lay, slot);
            var pts = lay.Table != null && slot.Id == "frame" && !lay.Path.Closed
                ? TableSets.FrameStations(lay, ov)
                : Stations(lay, span, ov);
            foreach (double s in pts)
            {
                var part = Make(slot, k, role, s - member / 2, s + member / 2, y0, y1, z0, z1);
                // A support within 0.001 of a corner's station counts as standing on that corner.
                var cn = lay.Path.Corners.FirstOrDefault(c => Math.Abs(c.S - s) < 0.001);
                if (cn != null) { part.Corner = cn.Number; part.RunsThrough = lay.Cons.CornerRun.Contains(cn.Number); }
                lay.Parts.Add(part);
            }
        }

        static double MemberOf(PartLayout lay, PartSlot slot)
        {
            // The first member size found, in this order, sets the width. W is used only after all
            // four, and 60 when there is none.
            foreach (string key in new[] { "A", "PA", "TD", "PD" })
                if (slot.Num(key) != null) return Math.Max(1, lay.Cons.Num(slot.Id, key));
            if (slot.Num("W") != null) return Math.Max(1, lay.Cons.Num(slot.Id, "W"));
            return 60;
        }

        // The slats across the object: \W wide each, \G apart (else \BG
        // centre to centre less the width), centred along the run. On a
        // curve each slat's back gap is worked out; the \Taper word says
        // whether the slats stay whole, are tapered, or are tapered only
        // where the back gap leaves WholeGapMin–WholeGapMax, and the gap
        // is noted.
        static void LayAcross(PartLayout lay, PartSlot slot, PartKind k,
            double y0, double y1, double z0, double z1)
        {
            double w = slot.Num("W") != null ? Math.Max(1, lay.Cons.Num(slot.Id, "W")) : 40;
            double frontGap = slot.Num("G") != null ? lay.Cons.Num(slot.Id, "G")
                : (slot.Num("BG") != null ? Math.Max(0, lay.Cons.Num(slot.Id, "BG") - w) : 8);
            double pitch = w + frontGap;
            // As many whole slats as fit, with no gap after the last. For example, L = 1000, W =
            // 40 and gap 8 gives a pitch of 48 and n = floor(1008/48) = 21, filling exactly 1000,
            // so start = 0.
            int n = Math.Max(1, (int)Math.Floor((lay.L + frontGap) / pitch));
            // Any slack is shared equally at both ends, so the slats sit centred along the run.
            double start = (lay.L - (n * w + (n - 1) * frontGap)) / 2;
            double depth = y1 - y0;
            double deepest = frontGap;
            int tapered = 0, whole = 0;
            var role = k.Role ?? slot.Role;
            for (int i = 0; i < n; i++)
            {
                double xc = start + i * pitch + w / 2;
                bool inside;
                double radius = lay.Path.RadiusAt(xc, out inside);
                double backGap = BackGap(w, frontGap, radius, depth, inside);
                // "auto" tapers only the slats whose back gap leaves WholeGapMin..WholeGapMax.
                bool taperFit = lay.Cons.Taper == "tapered" || (lay.Cons.Taper == "auto" && (backGap > WholeGapMax || backGap < WholeGapMin));
                // The noted gap is the one farthest from the front gap, whether wider or narrower.
                // Straight stretches are left out of it.
                if (!double.IsInfinity(radius) && Math.Abs(backGap - frontGap) > Math.Abs(deepest - frontGap)) deepest = backGap;
                var pass = Make(slot, k, role, xc - w / 2, xc + w / 2, y0, y1, z0, z1);
                // A slat on a straight stretch is never marked tapered, whatever the word says.
                pass.Tapered = taperFit && !double.IsInfinity(radius);
                if (pass.Tapered) tapered++; else whole++;
                lay.Parts.Add(pass);
            }
            // A straight run has no back gap to report, so no gap line is written.
            if (lay.Path.IsStraight) return;

            string gapCm = Math.Round(deepest, 1).ToString("0.#", Inv);
            if (lay.Cons.Taper == "whole")
                lay.GapLine = slot.Name + ": whole (set by hand), the back gap opens to " + gapCm;
            else if (lay.Cons.Taper == "tapered")
                lay.GapLine = slot.Name + ": tapered (set by hand), every gap kept at " + Math.Round(frontGap, 1).ToString("0.#", Inv);
            else
                lay.GapLine = slot.Name + ": " + (tapered == 0
                    ? "whole, the back gap at most " + gapCm + " (within " + WholeGapMin.ToString(Inv) + "–" + WholeGapMax.ToString(Inv) + ")"
                    : whole == 0
                        ? "tapered, the back gap would be " + gapCm + " (past " + WholeGapMin.ToString(Inv) + "–" + WholeGapMax.ToString(Inv) + ")"
                        : whole + " whole, " + tapered + " tapered where the back gap would pass " + WholeGapMax.ToString(Inv) + " (" + gapCm + " at worst)");
        }

        // The gap at a slat's back on a curve of \radius, the slats
        // \depth deep: the pitch scaled to the back's radius, less the
        // slat. Inside the curve it narrows, and closes where the back
        // reaches the centre.
        public static double BackGap(double slat, double frontGap, double radius, double depth, bool centreInside)
        {
            // A straight stretch, or a radius of zero, leaves the front gap unchanged.
            if (double.IsInfinity(radius) || radius <= 1e-9) return frontGap;
            double narrow = centreInside ? radius - depth : radius + depth;
            // When the back reaches or passes the centre of the curve, the gap is closed.
            if (narrow <= 1e-9) return 0;
            // For example, slat 40, gap 8, radius 1000 and depth 400 on the outside gives a back
            // radius of 1400, so 48 × 1.4 - 40 = 27.2.
            return (slat + frontGap) * narrow / radius - slat;
        }

        // One member on each corner, as wide as the slot's member, marked
        // with the corner and whether it runs through.
        static void LayCorners(PartLayout lay, PartSlot slot, PartKind k,
            double y0, double y1, double z0, double z1)
        {
            double member = MemberOf(lay, slot);
            foreach (var c in lay.Path.Corners)
            {
                var part = Make(slot, k, k.Role ?? slot.Role, c.S - member / 2, c.S + member / 2, y0, y1, z0, z1);
                part.Corner = c.Number;
                part.RunsThrough = lay.Cons.CornerRun.Contains(c.Number);
                lay.Parts.Add(part);
            }
        }

        // The members at the two ends, set in by the supports' \O. A
        // closed run gets one piece over its footprint, and \GW gives a
        // single piece that long at the far end.
        static void LayEnds(PartLayout lay, PartSlot slot, PartKind k, PartShelf shelf,
            double y0, double y1, double z0, double z1)
        {
            var role = k.Role ?? slot.Role;
            double member = MemberOf(lay, slot);
            if (lay.Path.Closed)
            {
                var part = Make(slot, k, role, 0, lay.L, y0, y1, z0, z1);
                part.Footprint = true;
                lay.Parts.Add(part);
                return;
            }
            // \O on this shelf's supports is the gap of its ends from
            // their ends; with none, ends sit at their own faces.
            double ov = 0;
            var sup = shelf.Slots.FirstOrDefault(s => s.Role == PartRole.Spaced && s.Num("O") != null);
            // The ends' set-in comes from the first Spaced slot that has an O, held to half the
            // run.
            if (sup != null) ov = Math.Min(lay.L / 2, lay.Cons.Num(sup.Id, "O"));
            if (slot.Num("GW") != null)
            {
                double gap = Math.Min(lay.L, lay.Cons.Num(slot.Id, "GW"));
                lay.Parts.Add(Make(slot, k, role, lay.L - gap, lay.L, y0, y1, z0, z1));
            }
            else
            {
                // Each end piece is centred on its set-in point but clipped so it stays within
                // 0..L, and it is never shorter than the member at the outer end.
                lay.Parts.Add(Make(slot, k, role, ov - member / 2 < 0 ? 0 : ov - member / 2, Math.Max(member, ov + member / 2), y0, y1, z0, z1));
                lay.Parts.Add(Make(slot, k, role, Math.Min(lay.L - member, lay.L - ov - member / 2), lay.L - ov + member / 2 > lay.L ? lay.L : lay.L - ov + member / 2, y0, y1, z0, z1));
            }
        }

        // A fill covers the shape's footprint at its height and depth.
        static void LayFill(PartLayout lay, PartSlot slot, PartKind k,
            double y0, double y1, double z0, double z1)
        {
            var fill = Make(slot, k, k.Role ?? slot.Role, 0, lay.L, y0, y1, z0, z1);
            fill.Footprint = true;
            lay.Parts.Add(fill);
        }

        // The parts under the surface: a layer over the footprint or a
        // strip under the run, or footings \F across at each support
        // station. A bolt stands just above the ground instead.
        static void LayBelow(PartLayout lay, PartSlot slot, PartKind k, PartShelf shelf, List<double> support,
            double y0, double y1, double z0, double z1)
        {
            var role = PartRole.Below;
            double f = slot.Num("F") != null ? lay.Cons.Num(slot.Id, "F") : 300;
            switch (k.Form)
            {
                case PartForm.Layer:
                case PartForm.Strip:
                {
                    // The whole run, topped at the surface at most; a layer
                    // covers the footprint.
                    var foundation = Make(slot, k, role, 0, lay.L, y0, y1, z0, Math.Min(0, z1));
                    foundation.Below = true;
                    foundation.Footprint = k.Form == PartForm.Layer;
                    lay.Parts.Add(foundation);
                    break;
                }
                default:
                {
                    // One at each support station, or one at the middle
                    // with none.
                    var stations = support.Count > 0 ? support : new List<double> { lay.L / 2 };
                    // Footings are at least 60 across, half F each way, centred in the slot's
                    // depth. A footing wider than the depth is clipped to it.
                    double near = (y0 + y1) / 2, half = Math.Max(30, f / 2);
                    if (k.Form == PartForm.Bolt)
                    { z0 = 0; z1 = 12; half = Math.Max(40, MemberOf(lay, slot)); }
                    foreach (double v in stations)
                    {
                        var part = Make(slot, k, role, v - half, v + half, Math.Max(y0, near - half), Math.Min(y1, near + half), z0, z1);
                        part.Below = k.Form != PartForm.Bolt;
                        lay.Parts.Add(part);
                    }
                    break;
                }
            }
        }

        // A joint at every station the shelf's joints are set at.
        static void LayJoints(PartLayout lay, PartSlot slot, PartKind k,
            double y0, double y1, double z0, double z1)
        {
            foreach (double s in lay.Joints)
                lay.Parts.Add(Make(slot, k, PartRole.Joints, s - 6, s + 6, y0, y1, z0, z1));
        }

        // ----------------------------------------------------------- words

        // One line a slot — the part's name, then what it is — plus the
        // run's corners summed once.
        static string N(double v) { return Math.Round(v).ToString("0", Inv); }

        static void Summarise(PartLayout lay, PartShelf shelf, List<double> support)
        {
            foreach (var slot in shelf.Slots)
            {
                if (slot.Descriptor) continue;
                var parts = lay.Parts.Where(p => p.Slot == slot.Id).ToList();
                if (parts.Count == 0) continue;
                var k = lay.Cons.KindOf(slot.Id);
                var role = parts[0].Role;
                string noun = (k == null ? slot.Name : k.Name).ToLowerInvariant();
                string line;
                switch (role)
                {
                    case PartRole.Places:
                        // Seats and back have no line of their own here.
                        continue;
                    case PartRole.Follow:
                    {
                        if (parts[0].Form == PartForm.SlatsAlong)
                        {
                            // Slat rows are counted by their distinct Y0, rounded, so the pieces
                            // of one row count once.
                            int rows = parts.Select(p => Math.Round(p.Y0, 1)).Distinct().Count();
                            int pcs = parts.Count;
                            line = rows + (rows == 1 ? " slat" : " slats") + ", "
                                + (pcs == rows ? "1 piece each" : pcs + " pieces");
                        }
                        else line = parts.Count == 1 ? "one piece, " + N(parts[0].Len) : parts.Count + " pieces";
                        int forced = parts.Count(p => p.Forced);
                        // The longest piece is read from the slot's P, which is the limit that
                        // forced the breaks.
                        if (forced > 0) line += " · " + forced + (forced == 1 ? " break" : " breaks") + " not over a support (longest piece " + N(lay.Cons.Num(slot.Id, "P")) + ")";
                        // Only slots with a P limit that came out in more than one piece get a
                        // cutting-list line.
                        if (slot.Num("P") != null && parts.Count > 1) lay.CuttingList.Add(slot.Name + " · " + CutWords(parts));
                        break;
                    }
                    case PartRole.Spaced:
                    {
                        if (parts[0].Form == PartForm.SlatsAcross)
                            line = parts.Count + " across";
                        else
                        {
                            var stat = parts.Select(p => (p.S0 + p.S1) / 2).OrderBy(s => s).ToList();
                            line = parts.Count + " " + Plural(noun, parts.Count);
                            if (stat.Count == 2) line += ", " + N(stat[1] - stat[0]) + " apart";
                            else if (stat.Count > 2)
                            {
                                double gap = 0;
                                // The reported spacing is the widest gap between stations, not the
                                // average.
                                for (int i = 1; i < stat.Count; i++) gap = Math.Max(gap, stat[i] - stat[i - 1]);
                                line += ", at most " + N(gap) + " apart";
                            }
                            int onCorners = parts.Count(p => p.Corner > 0);
                            if (onCorners > 0) line += " · " + onCorners + " on a corner";
                        }
                        break;
                    }
                    case PartRole.Corner:
                        line = parts.Count == 1 ? "1 on the corner" : parts.Count + " on the corners";
                        break;
                    case PartRole.End:
                        line = parts.Count == 2 ? "at the 2 ends" : (parts[0].Footprint ? "on top" : "at the end");
                        break;
                    case PartRole.Joints:
                        // A closed run has as many sections as joints, and an open one has one
                        // more. For example, 3 joints on an open 4000 run are reported 1000 apart.
                        line = parts.Count + (parts.Count == 1 ? " joint" : " joints") + ", " + N(lay.L / (parts.Count + (lay.Path.Closed ? 0 : 1))) + " apart";
                        break;
                    case PartRole.Below:
                        line = parts.Count == 1
                            ? (parts[0].Footprint ? "a bed under it" : parts[0].Len >= lay.L - 1 ? "a strip under it" : "one under it")
                            : parts.Count + " under it";
                        break;
                    case PartRole.Fill:
                        line = k == null ? "" : k.Name.ToLowerInvariant();
                        break;
                    default: line = ""; break;
                }
                if (line.Length > 0) lay.Lines.Add(slot.Name + " · " + line);
            }
            if (lay.Path.Corners.Count > 0)
            {
                int through = lay.Path.Corners.Count(c => lay.Cons.CornerRun.Contains(c.Number));
                lay.Lines.Add("Corners · " + lay.Path.Corners.Count + (through == 0 ? " mitred" : ", " + through + " with one leg running to the end"));
            }
            if (lay.GapLine.Length > 0) lay.Lines.Add(lay.GapLine);
        }

        static string Plural(string w, int n)
        {
            // In the singular a trailing "s" is dropped, unless the word ends in "ss".
            if (n == 1) return w.EndsWith("s", StringComparison.Ordinal) && !w.EndsWith("ss", StringComparison.Ordinal) ? w.Substring(0, w.Length - 1) : w;
            return w.EndsWith("s", StringComparison.Ordinal) ? w : w + "s";
        }

        // A cutting list's line for one slot's pieces: "4 × 122, 2 × 140" —
        // the pieces sharing a rounded length counted together, longest
        // first.
        public static string CutWords(IEnumerable<PartInst> pieces)
        {
            // Pieces are grouped by their length rounded to whole units, so 121.6 and 122.4 both
            // count as 122.
            var tally = pieces.GroupBy(p => Math.Round(p.Len)).OrderByDescending(x => x.Key).Select(x => x.Count() + " × " + N(x.Key));
            return string.Join(", ", tally.ToArray());
        }
    }
}
