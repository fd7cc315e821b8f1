using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Parts
{
    /// <summary>
    /// The table's rule figures in pure form (no AutoCAD): place widths, the clear zone,
    /// the wheelchair place, child heights, and the sources each figure stands on.
    /// </summary>
    public static class TableRules
    {
        // ── THE SEAT'S COMPOSITION, as code ──
        /// <summary>A place along a straight edge.</summary>
        public const double Place = 600;
        /// <summary>A place along a CURVED run — floored places like a straight run's.</summary>
        public const double Curve = 750;
        /// <summary>The clear zone round every usable side, from the back of the seats.</summary>
        public const double Clear = 915;
        /// <summary>The wheelchair place: width × depth of the forward approach.</summary>
        public const double WheelW = 760;
        public const double WheelD = 1220;
        /// <summary>Knee clearance under the top: height and depth.</summary>
        public const double KneeH = 685;
        public const double KneeD = 485;
        /// <summary>How far the top runs past the frame at the wheelchair place.</summary>
        public const double TopPast = 500;
        /// <summary>Child heights: top and seat.</summary>
        public const double ChildTop = 600;
        public const double ChildSeat = 330;
        /// <summary>One accessible set in five.</summary>
        public const double AccessibleShare = 0.2;

        public static readonly string[] Sources = new string[]
        {
            "Places, a straight edge · rounddown(edge ÷ 600) a side · dining guides: 24 in (610) a person",
            "Places, round a curve · rounddown(π × Ø ÷ 750) · dining guides: Ø1500 seats 6",
            "Places, a polygon · one bench a side, rounddown(side ÷ 600), at least 1 · geometry",
            "Stools round a circle · on the circle Ø + 2 × (set back + stool radius), at equal angles · geometry",
            "Seat set back · the seat front 130 outside the top (100–150) · picnic sets: FalcoBloc 1565, Hopper 1630 overall",
            "Heights · top 740–760, seat 440–460; child: top 600, seat 330; bar: top 1050, seat 750 · FalcoBloc · Larus ARC · Extremis Tiki",
            "Legs along a long table · 2 to 3300, 3 to 5500, then 4 · Extremis Marina picnic",
            "Clear zone · 915 round every usable side, from the back of the seats · ABA 1011.2 (36 in)",
            "A wheelchair place · 760 × 1220 forward approach; the top runs ≥ 500 past the frame; knees 685 high × 485 deep; 1 set in 5 · ABA 1011, 305, 306",
        };

    }

    /// <summary>
    /// One place beside a usable side where a person sits — a centre, the way the person faces,
    /// and whether it is the wheelchair place.
    /// </summary>
    public sealed class TablePlace
    {
        public double X, Y;
        public double Facing;
        public bool Wheelchair;
    }

    /// <summary>
    /// One table run, laid: its places beside the usable sides, the seat outlines, the
    /// wheelchair place where the construction has one, and the clear zone round the seats.
    /// </summary>
    public sealed class TableSet
    {
        public int Places;
        public bool HasWheelchair;
        public double SeatHeight, TopHeight;
        public string SeatKind = "";

        public System.Collections.Generic.List<TablePlace> At
            = new System.Collections.Generic.List<TablePlace>();
        public System.Collections.Generic.List<System.Collections.Generic.List<ShapePt>> SeatOutlines
            = new System.Collections.Generic.List<System.Collections.Generic.List<ShapePt>>();
        /// <summary>The wheelchair place's outline.</summary>
        public System.Collections.Generic.List<ShapePt> WheelPlace;
        /// <summary>The clear zone round every usable side.</summary>
        public System.Collections.Generic.List<ShapePt> ClearZone
            = new System.Collections.Generic.List<ShapePt>();
        /// <summary>Whether seats run on the far side too.</summary>
        public bool BackSide;
        public string Words = "";
    }

    /// <summary>
    /// A table's places, where a person may sit, the seats beside them, the wheelchair place
    /// and the clear zone.
    /// </summary>
    public static class TableSets
    {
        /// <summary>THE PLACES A TABLE HOLDS: a straight edge holds floor(edge ÷ 600)
        /// on each seated side; a round floor(π D ÷ 750); an ellipse the same floor
        /// over its perimeter; a polygon floor(side ÷ 600) on every side, at least 1.
        /// The wheelchair place is counted beside (SeatsOf adds it).</summary>
        public static int PlacesOf(ShapeSpec spec, out bool curved)
        {
            curved = false;
            if (spec == null) return 0;
            string kind = spec.Kind ?? "";
            // The spec's own Seat wins; when it is empty the shape catalogue's default is used.
            string seat = string.IsNullOrEmpty(spec.Seat)
                ? (FurnitureShapes.Find(kind) == null ? "" : FurnitureShapes.Find(kind).Seat)
                : spec.Seat;
            if (seat == "None") return 0;
            switch (kind)
            {
                case "rect":
                case "rrect":
                {
                    double ll = spec.V("L"), ww = spec.V("W");
                    // The rounded corners' radius is capped at half the shorter side, and each
                    // corner takes R off both ends of each edge.
                    double rr = kind == "rrect" ? Math.Min(spec.V("R"), Math.Min(ll, ww) / 2.0) : 0;
                    int lVenues = Straight(ll - 2 * rr), wVenues = Straight(ww - 2 * rr);
                    // Any seat value other than Front or Both Sides counts all four sides.
                    if (seat == "Front") return lVenues;                 // one side
                    if (seat == "Both Sides") return 2 * lVenues;
                    return 2 * lVenues + 2 * wVenues;
                }
                case "square":
                {
                    int side = Straight(spec.V("A"));
                    if (seat == "Front") return side;
                    if (seat == "Both Sides") return 2 * side;
                    return 4 * side;
                }
                case "circle":
                    curved = true;
                    // The 1e-9 lets an exact fit round up rather than drop a place; e.g. D 1500
                    // gives floor(4712 ÷ 750) = 6.
                    return (int)Math.Floor(Math.PI * spec.V("D") / TableRules.Curve + 1e-9);
                case "ring":
                    curved = true;
                    // A ring counts its places from the outer diameter O.
                    return (int)Math.Floor(Math.PI * spec.V("O") / TableRules.Curve + 1e-9);
                case "ellipse":
                {
                    curved = true;
                    double a = spec.V("A") / 2.0, b = spec.V("B") / 2.0;
                    // Ramanujan's perimeter approximation on semi-axes a and b; e.g. A 2000, B
                    // 1000 gives about 4844 and 6 places.
                    double perim = Math.PI * (3 * (a + b)
                        - Math.Sqrt((3 * a + b) * (a + 3 * b)));
                    return (int)Math.Floor(perim / TableRules.Curve + 1e-9);
                }
                case "poly":
                {
                    // N is rounded and held to at least 3 sides.
                    int n = Math.Max(3, (int)Math.Round(spec.V("N")));
                    double f = spec.V("F");
                    // F times tan(π/N) is the side length when F is the across-flats width; e.g. a
                    // hexagon with F 1200 has sides of about 693, 1 place each.
                    double side = f * Math.Tan(Math.PI / n);
                    return n * Math.Max(1, Straight(side));
                }
                default:
                {
                    ShapeGeom g = FurnitureShapes.Geometry(spec);
                    if (!g.Empty)
                        return g.Seat.Sum(l => Straight(FurnitureShapes.Length(l)));
                    return 0;
                }
            }
        }

        private static int Straight(double edge)
            => edge <= 0 ? 0 : (int)Math.Floor(edge / TableRules.Place + 1e-9);

        /// <summary>The plain words of the table's seats, for the schedule card.</summary>
        public static string PlacesWords(ShapeSpec spec, Construction c)
        {
            if (c == null || c.Shelf != "table") return "";
            bool curved;
            int n = PlacesOf(spec, out curved);
            if (n <= 0) return "";
            // The wheelchair words are added whenever the construction has one, even where Lay
            // later places none.
            return n + (n == 1 ? " place" : " places") + (c.Wheelchair ? " + 1 wheelchair" : "");
        }

        /// <summary>The table's seat count for the schedule: its places plus the
        /// wheelchair place. -1 where the construction is not a table.</summary>
        public static int SeatsOf(ShapeSpec spec, Construction c)
        {
            if (c == null || c.Shelf != "table") return -1;
            bool curved;
            int places = PlacesOf(spec, out curved);
            // The wheelchair seat is counted only when the table holds at least one place.
            return Math.Max(0, places) + ((c.Wheelchair && places > 0) ? 1 : 0);
        }

        /// <summary>Lay a table's places, seat outlines, wheelchair place and clear zone,
        /// and add their lines to the layout's notes. A round or ring table seats its
        /// places at equal angles round the circle; any other table marches each seated
        /// edge.</summary>
        public static TableSet Lay(PartLayout lay)
        {
            Construction c = lay.Cons;
            ShapeSpec spec = lay.Spec;
            ShapeGeom geom = lay.Geom;
            var t = new TableSet();
            PartKind sk = c.KindOf("seats");
            t.SeatKind = sk == null ? "" : sk.Id;
            t.TopHeight = lay.TH;
            t.SeatHeight = c.Child ? TableRules.ChildSeat : c.Num("seats", "SH");
            double set = c.Num("seats", "B"), depth = c.Num("seats", "SD");
            bool curved;
            t.Places = PlacesOf(spec, out curved);
            string seat = string.IsNullOrEmpty(spec.Seat)
                ? (FurnitureShapes.Find(spec.Kind ?? "") == null ? "" : FurnitureShapes.Find(spec.Kind).Seat)
                : spec.Seat;
            bool poly = spec.Kind == "poly";
            // Curved and polygon tables are seated all round, so they always have a back row.
            t.BackSide = seat == "Both Sides" || seat == "All Round" || curved || poly;

            double minX, minY, maxX, maxY;
            FurnitureShapes.Bounds(geom.Outline, out minX, out minY, out maxX, out maxY);
            double cx = (minX + maxX) / 2.0, cy = (minY + maxY) / 2.0;
            bool stools = t.SeatKind == "stools" || t.SeatKind == "chairs";
            // Sr is half a stool's diameter, or half a bench's depth.
            double sr = stools ? c.Num("seats", "ST") / 2.0 : depth / 2.0;   // half a seat across

            // A ring is given curved from PlacesOf, so this test is the same as curved alone.
            if (curved || spec.Kind == "ring")
            {
                // The half of the larger extent is the radius, so an ellipse is seated as a circle
                // of its long axis.
                double rad = Math.Max(maxX - minX, maxY - minY) / 2.0;
                double ring = rad + set + sr;
                int count = Math.Max(0, t.Places);
                for (int i = 0; i < count; i++)
                {
                    // Places begin at the top (π/2) and go anticlockwise, each facing the centre.
                    double a = 2 * Math.PI * i / Math.Max(1, count) + Math.PI / 2;
                    var p = new TablePlace { X = cx + ring * Math.Cos(a), Y = cy + ring * Math.Sin(a), Facing = a + Math.PI };
                    t.At.Add(p);
                    if (stools) t.SeatOutlines.Add(Circle(p.X, p.Y, sr));
                }
                if (!stools && count > 0)
                {
                    // Benches round a circle are drawn as two rings, the outer one first.
                    t.SeatOutlines.Add(Circle(cx, cy, rad + set + depth));
                    t.SeatOutlines.Add(Circle(cx, cy, rad + set));
                }
                t.ClearZone = Circle(cx, cy, rad + set + 2 * sr + TableRules.Clear);
                if (c.Wheelchair && count > 0)
                    t.WheelPlace = Rect(cx - TableRules.WheelW / 2, cy - rad - TableRules.WheelD + TableRules.KneeD,
                                        cx + TableRules.WheelW / 2, cy - rad + TableRules.KneeD);
            }
            else
            {
                double w = maxX - minX, hgt = maxY - minY;
                var edges = new List<double[]>();   // x0, y0, x1, y1, outward nx, ny
                bool front = seat == "Front" || seat == "Both Sides" || seat == "All Round" || poly;
                if (poly)
                {
                    List<ShapePt> pts = geom.Outline.Pts;
                    for (int i = 0; i < pts.Count; i++)
                    {
                        ShapePt p0 = pts[i], p1 = pts[(i + 1) % pts.Count];
                        double dx = p1.X - p0.X, dy = p1.Y - p0.Y;
                        double len = Math.Sqrt(dx * dx + dy * dy);
                        if (len < 1e-9) continue;
                        // The right normal, flipped below if it points toward the bounding-box
                        // centre, so every poly edge faces out.
                        double nx = dy / len, ny = -dx / len;
                        if ((p0.X + p1.X) / 2.0 * nx + (p0.Y + p1.Y) / 2.0 * ny - (cx * nx + cy * ny) < 0)
                        {
                            nx = -nx; ny = -ny;
                        }
                        edges.Add(new[] { p0.X, p0.Y, p1.X, p1.Y, nx, ny });
                    }
                }
                else
                {
                    // Box edges run so that the table is on their left: the front is the bottom,
                    // the back the top.
                    if (front) edges.Add(new[] { minX, minY, maxX, minY, 0.0, -1.0 });
                    if (seat == "Both Sides" || seat == "All Round") edges.Add(new[] { maxX, maxY, minX, maxY, 0.0, 1.0 });
                    if (seat == "All Round")
                    {
                        edges.Add(new[] { maxX, minY, maxX, maxY, 1.0, 0.0 });
                        edges.Add(new[] { minX, maxY, minX, minY, -1.0, 0.0 });
                    }
                }

                // A rounded rectangle's corners take R off both ends of each edge, matching PlacesOf.
                double cut = spec.Kind == "rrect"
                    ? Math.Min(spec.V("R"), Math.Min(spec.V("L"), spec.V("W")) / 2.0) : 0;
                foreach (double[] e in edges)
                {
                    double ex = e[2] - e[0], ey = e[3] - e[1];
                    double len = Math.Sqrt(ex * ex + ey * ey);
                    if (len < 1e-9) continue;
                    double ux = ex / len, uy = ey / len, nx = e[4], ny = e[5];
                    if (cut > 0)
                    {
                        e[0] += ux * cut; e[1] += uy * cut;
                        len -= 2 * cut;
                    }
                    // A polygon keeps at least one place a side, matching PlacesOf.
                    int count = poly ? Math.Max(1, Straight(len)) : Straight(len);
                    for (int i = 0; i < count; i++)
                    {
                        // Places are centred in equal shares; e.g. a 1800 edge gives 3 places at
                        // 300, 900 and 1500.
                        double s = len * (i + 0.5) / count;
                        double px = e[0] + ux * s + nx * (set + sr), py = e[1] + uy * s + ny * (set + sr);
                        // Each place faces back in toward the table, against the outward normal.
                        t.At.Add(new TablePlace { X = px, Y = py, Facing = Math.Atan2(-ny, -nx) });
                        if (stools) t.SeatOutlines.Add(Circle(px, py, sr));
                    }
                    if (!stools && count > 0)
                    {
                        t.SeatOutlines.Add(new List<ShapePt>
                        {
                            new ShapePt(e[0] + nx * set, e[1] + ny * set),
                            new ShapePt(e[0] + ux * len + nx * set, e[1] + uy * len + ny * set),
                            new ShapePt(e[0] + ux * len + nx * (set + depth), e[1] + uy * len + ny * (set + depth)),
                            new ShapePt(e[0] + nx * (set + depth), e[1] + ny * (set + depth)),
                        });
                    }
                }

                if (c.Wheelchair && !poly && t.Places > 0)
                {
                    // The wheelchair place always sits at the right end (maxX), reaching KneeD
                    // under the top.
                    t.WheelPlace = Rect(maxX - TableRules.KneeD, cy - TableRules.WheelW / 2,
                                        maxX - TableRules.KneeD + TableRules.WheelD, cy + TableRules.WheelW / 2);
                    // The 200 offset is a drawing position for the wheelchair mark; it is not
                    // taken from the rules.
                    t.At.Add(new TablePlace { X = maxX + 200, Y = cy, Facing = Math.PI, Wheelchair = true });
                }

                double reach = set + 2 * sr + TableRules.Clear;
                if (poly)
                    t.ClearZone = Circle(cx, cy, Math.Max(w, hgt) / 2.0 / Math.Cos(Math.PI / Math.Max(3.0, spec.V("N"))) + reach);
                else
                {
                    double zx0 = minX, zy0 = minY, zx1 = maxX, zy1 = maxY;
                    if (front) zy0 -= reach;
                    if (seat == "Both Sides" || seat == "All Round") zy1 += reach;
                    if (seat == "All Round") { zx0 -= reach; zx1 += reach; }
                    if (c.Wheelchair)
                        zx1 = Math.Max(zx1, maxX - TableRules.KneeD + TableRules.WheelD + TableRules.Clear);
                    t.ClearZone = Rect(zx0, zy0, zx1, zy1);
                }
            }

            t.HasWheelchair = c.Wheelchair && t.WheelPlace != null;
            int seated = t.At.Count(p => !p.Wheelchair);
            // The count is set to the places actually laid, not PlacesOf, so the card matches the
            // drawing.
            if (t.Places > 0 && seated != t.Places) t.Places = seated;
            t.Words = t.Places + (t.Places == 1 ? " place" : " places") + (t.HasWheelchair ? " + 1 wheelchair" : "");
            lay.Lines.Add("Places · " + t.Words + (c.Child
                ? " · child height (top " + TableRules.ChildTop.ToString(Inv) + ", seat " + TableRules.ChildSeat.ToString(Inv) + ")"
                : ""));
            lay.Lines.Add("Clear Zone · " + TableRules.Clear.ToString(Inv) + " round every usable side, from the back of the seats (dashed, never plotted)");
            if (t.HasWheelchair)
                lay.Lines.Add("Wheelchair Place · 760 × 1220, the top " + TableRules.TopPast.ToString(Inv) + " past the frame, knees 685 × 485");
            return t;
        }

        /// <summary>The frame stations along a table run: 2 up to 3300, 3 up to 5500,
        /// then 4, spread between the overhangs; a wheelchair end keeps its last frame
        /// clear of the wheelchair place.</summary>
        public static List<double> FrameStations(PartLayout lay, double ov)
        {
            var stations = new List<double>();
            double len = lay.L;
            // e.g. a 4000 run gets 3 legs, and one of 6000 gets 4.
            int legs = len <= 3300 ? 2 : len <= 5500 ? 3 : 4;
            // An overhang of more than half the length is held to the middle.
            double first = Math.Min(ov, len / 2.0);
            double last = len - first;
            if (lay.Cons.Wheelchair)
                last = Math.Min(last, len - Math.Max(ov, 1260.0));
            if (last <= first)
            {
                stations.Add(len / 2.0);
                return stations;
            }
            for (int i = 0; i < legs; i++)
                stations.Add(first + (last - first) * i / (legs - 1));
            return stations;
        }

        /// <summary>Lay the table's seat (or back) parts along the run: a front row,
        /// and a far row where the table seats its back side. Stools and chairs on an
        /// open run are laid one per 600 place; otherwise one part runs the whole length.</summary>
        public static void LaySeats(PartLayout lay, PartSlot slot, PartKind k,
                                    double z0, double z1)
        {
            TableSet t = lay.Table;
            if (t == null || t.Places <= 0) return;
            double set = lay.Cons.Num("seats", "B"), depth = lay.Cons.Num("seats", "SD");
            bool stools = t.SeatKind == "stools" || t.SeatKind == "chairs";
            double sh = t.SeatHeight;
            // The z0 and z1 passed in are always replaced: a back runs from the seat up BH, a seat
            // is 45 thick below SH.
            if (slot.Id == "back") { z0 = sh; z1 = sh + lay.Cons.Num("back", "BH"); }
            else { z0 = sh - 45.0; z1 = sh; }
            Action<double, double> one = (ya, yb) =>
            {
                if (stools && !lay.Path.Closed)
                {
                    // On an open run stools are spread one per 600 place, at least one, each ST
                    // wide.
                    int rests = Math.Max(1, (int)Math.Floor(lay.L / TableRules.Place + 1e-9));
                    for (int r = 0; r < rests; r++)
                    {
                        double c = lay.L * (r + 0.5) / rests;
                        lay.Parts.Add(new PartInst
                        {
                            Slot = slot.Id, SlotName = slot.Name, Kind = k.Id,
                            KindName = k.Name, Mat = k.Mat, Layer = slot.Layer,
                            Role = PartRole.Places, Form = PartForm.Seat,
                            S0 = c - lay.Cons.Num("seats", "ST") / 2.0,
                            S1 = c + lay.Cons.Num("seats", "ST") / 2.0,
                            Y0 = ya, Y1 = yb, Z0 = z0, Z1 = z1,
                        });
                    }
                    return;
                }
                lay.Parts.Add(new PartInst
                {
                    Slot = slot.Id, SlotName = slot.Name, Kind = k.Id,
                    KindName = k.Name, Mat = k.Mat, Layer = slot.Layer,
                    Role = PartRole.Places, Form = PartForm.Seat,
                    S0 = 0, S1 = lay.L, Y0 = ya, Y1 = yb, Z0 = z0, Z1 = z1,
                });
            };
            if (slot.Id == "back")
            {
                // A back is a 40-thick strip at the outer edge of each row of seats.
                one(-set - depth, -set - depth + 40.0);          // front
                if (t.BackSide) one(lay.D + set + depth - 40.0, lay.D + set + depth);
            }
            else
            {
                one(-set - depth, -set);                               // front
                // The far row is set out from the run's depth D.
                if (t.BackSide) one(lay.D + set, lay.D + set + depth); // back
            }
        }

        private static List<ShapePt> Circle(double cx, double cy, double r)
        {
            var pts = new List<ShapePt>();
            // 48 points approximate a circle, one every 7.5°.
            for (int i = 0; i < 48; i++)
            {
                double a = 2 * Math.PI * i / 48.0;
                pts.Add(new ShapePt(cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
            }
            return pts;
        }
        private static List<ShapePt> Rect(double x0, double y0, double x1, double y1)
            => new List<ShapePt>{ new ShapePt(x0, y0), new ShapePt(x1, y0), new ShapePt(x1, y1), new ShapePt(x0, y1) };

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
