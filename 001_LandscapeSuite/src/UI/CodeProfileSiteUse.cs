/*
 * Registers the "siteuse" code profile part and draws its small key pictures. Register adds the
 * part with its keys and the UsedBy callback, then calls Pictures to register one drawing callback
 * per picture name. UsedBy answers each key from the database or from the snapshot returned by
 * SiteNow.Get, and returns an empty string whenever the data is absent or a lookup throws. All
 * pictures share one set of frozen brushes and three helpers: P for paths, T for centred labels
 * and DimH for dimension lines.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SiteUse;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.SiteUse;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The Site Use registration for the Design Code — the numbers on the
    /// Site Use table and the pictures they hang on.
    ///
    /// The keys cover softscape, permeable and shaded share, the fire access
    /// route, seating, bench legroom, the street screen, play impact areas,
    /// bins within a walk and a kept piece of a trunk.
    /// </summary>
    public static class CodeProfileSiteUse
    {
        /// <summary>The profile — CodeProfileSiteUse.</summary>
        public const string Id = "siteuse";

        /// <summary>
        /// Adds the part first and its pictures second. The third value of each CodeProfileKey
        /// matches a name passed to RegisterPicture, so several keys share one picture; su_seat_m2
        /// and su_seat_mix both use su_seat.
        /// </summary>
        public static void Register()
        {
            CodeProfileParts.Register(new CodeProfilePart
            {
                Id = Id,
                Name = "Site Use",
                Reads = "Project Health · Tables ▸ Site Figures · the usage checks", UsedBy = UsedBy,
                Keys =
                {
                    new CodeProfileKey("su_soft", "Softscape, at Least", "su_soft", CodeUnit.Ratio, "of the plot"),
                    new CodeProfileKey("su_perm", "Permeable, at Least", "su_perm", CodeUnit.Ratio, "of the plot · every layer Lets Water Through"),
                    new CodeProfileKey("su_shade", "Shade Over the Paving, at Least", "shade", CodeUnit.Ratio, "of the paving, crowns at maturity"),
                    new CodeProfileKey("su_fire_w", "Fire Access Route, Least Width", "su_fire_w", CodeUnit.Length, ""),
                    new CodeProfileKey("su_fire_r", "Fire Access Route, Inner Radius", "su_fire_r", CodeUnit.Length, "never tighter"),
                    new CodeProfileKey("su_seat_m2", "A Seat in a Seating Area, Every", "su_seat", CodeUnit.Area, "a seat is 600 of a bench's length"),
                    new CodeProfileKey("su_legroom", "Bench Legroom, at Least", "su_legroom", CodeUnit.Mm, "in front of the seat, never printed"),
                    new CodeProfileKey("screen_setback", "Street Screen, Depth", "setback", CodeUnit.Length, "inside the street boundary"),
                    new CodeProfileKey("su_screen_cover", "Street Screen, Covered at Least", "su_cover", CodeUnit.Ratio, "of the frontage at maturity, its openings left out"),
                    new CodeProfileKey("su_play", "Play Impact Area", "su_play", CodeUnit.Text, "On: an outline around the play, its own check"),
                    new CodeProfileKey("su_play_margin", "Play Impact Margin", "su_play", CodeUnit.Length, "beyond ⅔ of the fall height"),
                    new CodeProfileKey("su_bin_walk", "A Bin Within a Walk", "su_walk", CodeUnit.Length, "of each Rest Stop, Entrance and Bus Stop, walked"),
                    new CodeProfileKey("su_walk_clear", "A Walk, Clear Past an Obstacle", "su_walk_clear", CodeUnit.Length, "a walk keeps half of it off furniture"),
                    new CodeProfileKey("su_seat_mix", "Seats With Back and Arms, at Least", "su_seat", CodeUnit.Ratio, "of the seats in a drawing (Inclusive Mobility · BS 8300)"),
                    new CodeProfileKey("su_seat_h_lo", "Seat Height, From", "su_legroom", CodeUnit.Mm, "a bench or a chair; a perch and a lounger are left out"),
                    new CodeProfileKey("su_seat_h_hi", "Seat Height, To", "su_legroom", CodeUnit.Mm, "a bench or a chair"),
                    new CodeProfileKey("su_trunk", "A Piece Kept From a Trunk", "shade", CodeUnit.Length, "its footing out of the root ball, as the trees stand"),
                },
            });
            Pictures();
        }

        /// <summary>Where each Site Use key drives the drawing now. Empty where
        /// nothing in this drawing asks the key's question.</summary>
        private static string UsedBy(string key)
        {
            // Any exception is noted with the key and turns into "", so a failed lookup shows as
            // an empty entry instead of reaching the table.
            try
            {
                // screen_setback is answered before the snapshot is fetched, so it still works
                // when SiteNow.Get returns null. For example, mirrors named North and South give
                // "North · its street screen · South · its street screen".
                if (key == "screen_setback")
                {
                    var screened = Db.CarParkMirrors();
                    return screened.Count == 0 ? ""
                        : string.Join(" · ", screened.Select(m => m.Name + " · its street screen"));
                }
                var now = SiteNow.Get(3);
                // With no snapshot, every key below answers empty.
                if (now == null) return "";
                var f = now.Figures;
                // The three area ratios are empty when Figures.NoPlot is set. Otherwise each is
                // formatted with now.Text and followed by the area unit.
                if (key == "su_soft")
                    return f.NoPlot ? "" : "the plot · " + now.Text(f.Soft) + " " + now.AreaUnit + " now";
                if (key == "su_perm")
                    return f.NoPlot ? "" : "the plot · " + now.Text(f.Permeable) + " " + now.AreaUnit + " now";
                if (key == "su_shade")
                    return f.NoPlot ? "" : "the paving · " + now.Text(f.Shade) + " " + now.AreaUnit + " now";
                // Both fire keys give the same answer. It counts the zones whose UsageId is the
                // Fire Access Route id and sums their Whole areas. One zone reads "the route · …"
                // and three read "3 routes · …"; with none the answer is empty.
                if (key == "su_fire_w" || key == "su_fire_r")
                {
                    var fr = UsageSeed.IdOf("hs", "Fire Access Route");
                    var routes = f.Zones.Where(x => x.UsageId == fr).ToList();
                    if (routes.Count == 0) return "";
                    return (routes.Count == 1 ? "the route" : routes.Count + " routes")
                        + " · " + now.Text(routes.Sum(x => x.Whole)) + " " + now.AreaUnit;
                }
                if (key == "su_seat_m2")
                {
                    var se = UsageSeed.IdOf("hs", "Seating Area");
                    // Empty both when Seating Area has no entry in ByUsage and when its area is
                    // zero or negative.
                    return f.ByUsage.TryGetValue(se, out var a) && a > 0
                        ? "the Seating Areas · " + now.Text(a) + " " + now.AreaUnit : "";
                }
                if (key == "su_legroom")
                {
                    int benches = 0;
                    // Adds up the Worn counts of every usage offered to "Seating", and usages with
                    // no Worn entry add nothing. A total of 1 gives "1 bench" and 4 gives "4
                    // benches".
                    foreach (var u in Db.UsagesOfferedTo("Seating"))
                        if (now.Reading.Worn.TryGetValue(u.Id, out var c)) benches += c;
                    return benches == 0 ? "" : benches + (benches == 1 ? " bench" : " benches");
                }
                if (key == "su_bin_walk" || key == "su_walk_clear")
                {
                    // A missing key leaves the out value at 0. The answer is empty only when both
                    // counts are zero; 2 Rest Stops and no bins give "2 Rest Stops · 0 bins".
                    now.Reading.Worn.TryGetValue(UsageSeed.IdOf("sf", "Rest Stop"), out int rest);
                    now.Reading.Worn.TryGetValue(UsageSeed.IdOf("sf", "Litter"), out int bins);
                    return rest + bins == 0 ? "" : rest + (rest == 1 ? " Rest Stop" : " Rest Stops")
                        + " · " + bins + (bins == 1 ? " bin" : " bins");
                }
                // Any key not tested above, such as su_play or su_trunk, answers empty.
                return "";
            }
            catch (Exception ex) { Fault.Note("CodeProfileSiteUse.UsedBy " + key, ex); return ""; }
        }

        #region Pictures

        /// <summary>
        /// Converts a hex colour string to a SolidColorBrush and freezes it, so one instance can be
        /// shared by every picture. Eight-digit values such as "#266FAE72" put the alpha first,
        /// which gives the translucent fills.
        /// </summary>
        private static Brush Fz(string hex)
        {
            var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
            b.Freeze();
            return b;
        }
        private static readonly Brush W = Fz("#C9CFD6"), G = Fz("#5A626B"),
            A = Fz("#D3A03F"), Dim = Fz("#7E8791"), Pave = Fz("#3A3F46"),
            Green = Fz("#6FAE72"), GreenFill = Fz("#266FAE72"),
            Red = Fz("#C8574F"), RedFill = Fz("#33C8574F"), Blue = Fz("#5B8CFF");

        /// <summary>
        /// Parses path mini-language into a Path. A null fill leaves the inside unpainted. The dash
        /// pattern 4,3 is counted in multiples of the stroke thickness.
        /// </summary>
        private static void P(Canvas c, string data, Brush stroke, double w = 1.4, Brush fill = null, bool dash = false)
        {
            var p = new Path { Data = System.Windows.Media.Geometry.Parse(data), Stroke = stroke, StrokeThickness = w, Fill = fill };
            if (dash) p.StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 3 };
            c.Children.Add(p);
        }
        private static void T(Canvas c, double x, double y, string text, Brush b)
        {
            var t = new TextBlock { Text = text, FontSize = 10, Foreground = b, FontWeight = System.Windows.FontWeights.SemiBold };
            // Measuring against unbounded space gives the text's natural size, which is then used
            // to centre the block on (x, y).
            t.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(t, x - t.DesiredSize.Width / 2); Canvas.SetTop(t, y - t.DesiredSize.Height / 2);
            c.Children.Add(t);
        }
        /// <summary>
        /// Returns a horizontal line with an 8-unit tick at each end. DimH(14, 114, 62) gives "M14
        /// 62H114M14 58v8M114 58v8".
        /// </summary>
        private static string DimH(double x1, double x2, double y)
        => "M" + x1 + " " + y + "H" + x2
                                                                             + "M" + x1 + " " + (y - 4) + "v8M" + x2 + " " + (y - 4) + "v8";
        /// <summary>
        /// Each callback receives the canvas and a lit flag, and only the number or measure
        /// switches between accent and dim.
        /// </summary>
        private static void Pictures()
        {
            // each picture's number is in the accent when its part is lit
            Func<bool, Brush> PB = lit => lit ? A : Dim;

            CodeProfileParts.RegisterPicture("su_soft", (c, lit) =>
            {   // a soft patch inside a paved plot, over the ratio itself
                P(c, "M10 8H166V70H10Z", W, 1.4, Pave);
                P(c, "M18 16H70V62H18Z", Green, 1, GreenFill);
                P(c, "M120 40H158V62H120Z", Green, 1, GreenFill);
                T(c, 95, 39, "soft ÷ plot", PB(lit));
            });
            CodeProfileParts.RegisterPicture("su_perm", (c, lit) =>
            {   // a bed letting the water through; a bound block without the fill
                P(c, "M10 8H166V70H10Z", W, 1.4, Pave);
                P(c, "M18 16H70V62H18Z", Blue, 1, Fz("#335B8CFF"));
                P(c, "M78 16H112V62H78Z", Blue, 1, Fz("#335B8CFF"));
                // Short vertical ticks in four rows mark the bound block, which is drawn in the
                // same blue as the bed.
                foreach (var y in new[] { 26, 36, 46, 56 }) P(c, "M84 " + y + "v4M94 " + y + "v4M104 " + y + "v4", PB(lit), 1.2);
                T(c, 138, 39, "lets water", PB(lit));
            });
            CodeProfileParts.RegisterPicture("su_fire_w", (c, lit) =>
            {   // the shortest width across a route, between fence and fence
                P(c, "M8 24H168M8 54H168", Red, 1.4, null, true);
                // The band drawn with zero thickness paints only its translucent fill, so the
                // dashed edges drawn before it stay visible.
                P(c, "M8 24H168V54H8Z", Red, 0, RedFill);
                P(c, "M88 24V54M84 24h8M84 54h8", PB(lit), 1.6);
                T(c, 130, 39, "least width", PB(lit));
            });
            CodeProfileParts.RegisterPicture("su_fire_r", (c, lit) =>
            {   // the radius at the inner corner, the least of it measured
                // A quarter ring centred at (16,74), with an inner radius of 24 and an outer
                // radius of 66. The inner arc runs from (40,74) to (16,50) and the outer arc from
                // (16,8) to (82,74).
                P(c, "M40 74 A 24 24 0 0 0 16 50 V8 A 66 66 0 0 1 82 74 Z", Red, 1, RedFill);
                P(c, "M40 74 A 24 24 0 0 0 16 50", Red, 1.4, null, true);
                P(c, "M16 8 A 66 66 0 0 1 82 74", Red, 1.4, null, true);
                // Runs from the arcs' shared centre toward the inner arc. Its length is √(17²+17²)
                // ≈ 24, which is the inner radius.
                P(c, "M16 74L33 57", PB(lit), 1.6);
                T(c, 128, 40, "inner radius", PB(lit));
            });
            CodeProfileParts.RegisterPicture("su_seat", (c, lit) =>
            {   // benches in a seating area, and the area a seat asks for
                P(c, "M10 8H166V70H10Z", W, 1.2, Pave);
                // Three benches, each 30 by 8, placed at x = 26, 74 and 122.
                foreach (var x in new[] { 26, 74, 122 }) P(c, "M" + x + " 22h30v8h-30Z", W, 1, G);
                P(c, "M26 46H66V66H26Z", PB(lit), 1.4, null, true);
                T(c, 112, 56, "a seat's m²", PB(lit));
            });
            CodeProfileParts.RegisterPicture("su_legroom", (c, lit) =>
            {   // the gap in front of the seat, never printed
                P(c, "M40 18h96v12h-96Z", W, 1.2, G);
                // A dashed legroom rectangle directly below the bench, from y = 30 to 56. The
                // dimension beside it spans the same 26 units.
                P(c, "M40 30h96v26h-96Z", PB(lit), 1.2, null, true);
                P(c, "M150 30V56M146 30h8M146 56h8", PB(lit), 1.6);
            });
            CodeProfileParts.RegisterPicture("su_cover", (c, lit) =>
            {   // the openings left out of the length the screen is measured along
                P(c, "M8 14H168", W, 2);
                // Each crown is drawn as two half-circle arcs of radius 16 around (x, 36), because
                // one arc cannot close a full circle. The crowns span x = 14 to 114, which is
                // exactly what the dimension below covers.
                foreach (var x in new[] { 30, 64, 98 }) P(c, "M" + (x - 16) + " 36a16 16 0 1 0 32 0a16 16 0 1 0 -32 0", Green, 1, GreenFill);
                P(c, DimH(14, 114, 62), PB(lit), 1.4);
                // The dashed gap at 132–160 lies outside that dimension, so the opening is left
                // out of the measured length.
                P(c, "M132 36h28", W, 1, null, true);
                // The label stays dim whether the picture is lit or not.
                T(c, 146, 62, "opening", Dim);
            });
            CodeProfileParts.RegisterPicture("su_play", (c, lit) =>
            {   // the outline around the whole, the pieces under it
                P(c, "M70 26h36v26h-36Z", W, 1.2, G);
                P(c, "M46 10h84v58h-84Z", PB(lit), 1.4, null, true);
                // The margin dimension runs from the piece's right edge (70 + 36 = 106) to the
                // outline's right edge (46 + 84 = 130).
                P(c, "M106 39H130M106 35v8M130 35v8", PB(lit), 1.4);
            });
            CodeProfileParts.RegisterPicture("su_walk", (c, lit) =>
            {   // the route, measured
                P(c, "M8 8H168V70H8Z", W, 1.2, Pave);
                P(c, "M64 22H112V56H64Z", Green, 1, GreenFill);
                P(c, "M18 30h18v8h-18Z", W, 1, G);
                // The arc ends 0.1 past its start point, because an arc whose endpoints are
                // identical draws nothing.
                P(c, "M150 38a6 6 0 1 0 0.1 0Z", W, 1, G);
                // The dashed walk leaves the bench and passes below the planted block at y = 62
                // before turning toward the round bin.
                P(c, "M28 44L60 62L118 62L150 46", PB(lit), 1.6, null, true);
                T(c, 88, 16, "walked", PB(lit));
            });
            CodeProfileParts.RegisterPicture("su_walk_clear", (c, lit) =>
            {   // half a walk off furniture and planting, the width left upright
                P(c, "M8 8H168V70H8Z", W, 1.2, Pave);
                P(c, "M30 14h20v50h-20Z", W, 1, G);
                P(c, "M126 14h20v50h-20Z", W, 1, G);
                // The dimension spans the inner edges of the two obstacles, from 30 + 20 = 50 to
                // 126.
                P(c, DimH(50, 126, 39), PB(lit), 1.4);
                T(c, 88, 28, "clear", PB(lit));
            });
        }
        #endregion
    }
}
