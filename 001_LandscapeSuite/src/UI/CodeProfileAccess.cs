/*
 * Registers the ramps-and-steps code profile part and the small diagrams shown beside its keys.
 * Register builds the part with thirteen dimension keys, each naming a picture id that Pictures
 * later registers. It then appends eight walk-standard keys through Read, hands the part to
 * CodeProfileParts, and finally registers the pictures. The part's UsedBy delegate, Using, sorts a
 * key into ramp or steps and lists the matching mirrors' names. Each picture draws into a Canvas
 * using shared frozen brushes, and its lit flag turns the dimension mark amber or grey.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using static LandscapeSuite.Data.Db;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The code profile part for ramps and steps: the dimensions their panels
    /// draw with, each with its picture, and the walk standard's slopes,
    /// landings and steps (`walk_*`).
    /// </summary>
    public static class CodeProfileAccess
    {
        /// <summary>
        /// The part's id, also passed as the part's Id in Register.
        /// </summary>
        public const string Id = "access";

        // A stair of two flights with a landing between.
        private const string Stair =
            "M8 70H24V64H34V58H44V52H54V46H64V40H104V34H114V28H124V22"
            + "H134V16H144V10H168";

        /// <summary>
        /// Call once per session: both CodeProfileParts.Register and every RegisterPicture call
        /// happen here.
        /// </summary>
        public static void Register()
        {
            // Each key's third argument matches a picture id registered in Pictures, such as
            // "acc_rampw".
            var part = new CodeProfilePart
            {
                Id = Id,
                Name = "Ramps and Steps",
                Reads = "Ramp · Steps (LSRAMP · LSSTEPS)",
                UsedBy = Using,
                Keys =
                {
                    // The dimensions the ramp and steps draw with, each with its picture.
                    new CodeProfileKey("ramp_w", "Ramp Width", "acc_rampw",
                        CodeUnit.Length, "the variant's Width when it has one"),
                    new CodeProfileKey("ramp_turn_l", "Turning Landing",
                        "acc_rampturn", CodeUnit.Length,
                        "a switchback's turn, along the flights"),
                    new CodeProfileKey("ramp_fold_gap", "Between Two Flights",
                        "acc_rampgap", CodeUnit.Length,
                        "a switchback's two flights apart"),
                    new CodeProfileKey("ramp_rails_from",
                        "Ramp Rails From a Rise Of", "acc_rails", CodeUnit.Length,
                        "both sides, from this rise up"),
                    new CodeProfileKey("rail_over", "Rail Past Each End",
                        "acc_railover", CodeUnit.Length,
                        "beyond the first and last slope"),
                    new CodeProfileKey("rail_inset", "Rail In From the Edge",
                        "acc_railinset", CodeUnit.Mm, "its line on the plan"),
                    new CodeProfileKey("step_w", "Steps Width", "acc_stepw",
                        CodeUnit.Length, "the variant's Width when it has one"),
                    new CodeProfileKey("step_riser_min", "Least Riser",
                        "acc_riser", CodeUnit.Mm,
                        "under it a rise is not a step"),
                    new CodeProfileKey("step_flight_rise",
                        "Most Rise in One Flight", "acc_flightrise",
                        CodeUnit.Length, "then a landing"),
                    new CodeProfileKey("step_land_l", "Landing Between Flights",
                        "acc_stepland", CodeUnit.Length,
                        "the variant's Landing when it has one"),
                    new CodeProfileKey("step_rails_from",
                        "Steps Rails From a Rise Of", "acc_steprails",
                        CodeUnit.Length, "both sides, from this rise up"),
                    new CodeProfileKey("groove_w", "LED Groove Width",
                        "acc_groovew", CodeUnit.Mm,
                        "the variant's when it has one"),
                    new CodeProfileKey("groove_d", "LED Groove Depth",
                        "acc_grooved", CodeUnit.Mm,
                        "the variant's when it has one"),
                },
            };
            // The walk_* keys share one picture id, "walk", and are tagged as coming from the walk
            // standard, so they are added through Read rather than in the initializer.
            Read(part, "walk_gentle", "Gentle Slope", CodeUnit.Slope,
                "the gentlest fit tried");
            Read(part, "walk_ramp", "Ramp Slope", CodeUnit.Slope,
                "the steepest fit tried");
            Read(part, "walk_land_rise", "A Landing After This Rise",
                CodeUnit.Length, "a ramp's flight rises at most this");
            Read(part, "walk_land_after", "Or After This Length of Ramp",
                CodeUnit.Length, "a ramp's flight is at most this long");
            Read(part, "walk_land_l", "Landing Length", CodeUnit.Length,
                "a ramp's landing, the variant's first");
            Read(part, "walk_land_w", "Landing Width", CodeUnit.Length,
                "never narrower than the ramp");
            Read(part, "walk_step_rise", "Steps, Riser at Most",
                CodeUnit.Length, "the variant's Riser first");
            Read(part, "walk_step_going", "Steps, Going", CodeUnit.Length,
                "the variant's Going first");
            // The part is complete, with 13 dimension keys and 8 walk keys, before it is handed
            // over.
            CodeProfileParts.Register(part);
            Pictures();
        }

        /// <summary>
        /// Adds a walk-standard key whose picture id and From are both "walk"; the other arguments
        /// pass straight through.
        /// </summary>
        private static void Read(CodeProfilePart part, string key, string label,
            CodeUnit unit, string clause)
        {
            part.Keys.Add(new CodeProfileKey(key, label, "walk", unit, clause)
            {
                From = "walk",
            });
        }

        // The ramps or steps that use this key; a key of neither kind names all.
        private static string Using(string key)
        {
            // A null key, or any failure in AccessMirrors, yields an empty list rather than an
            // exception.
            try
            {
                // Keys starting with "ramp_" and five walk keys count as ramp, while keys starting
                // with "step" and two walk keys count as steps. For example, "rail_over",
                // "groove_w" and "walk_land_l" match neither, so kind is "" and every mirror is
                // listed.
                string kind = key.StartsWith("ramp_", StringComparison.Ordinal)
                    || key == "walk_gentle" || key == "walk_ramp"
                    || key == "walk_land_rise" || key == "walk_land_after"
                    || key == "walk_land_w" ? "ramp"
                    : key.StartsWith("step", StringComparison.Ordinal)
                    || key == "walk_step_rise" || key == "walk_step_going" ? "steps"
                    : "";
                // With an empty kind the filter lets every mirror through; otherwise only mirrors
                // whose Kind equals it.
                var names = AccessMirrors().Where(m => kind.Length == 0
                    || m.Kind == kind).Select(m => m.Name).ToList();
                // For example, two ramps named A and B give "A · B"; no matches give "".
                return string.Join(" · ", names);
            }
            catch { return ""; }
        }

        //------------------------------------------------------------------ draw

        private static Brush Fz(string hex)
        {
            // BrushConverter reads a "#RRGGBB" string into a SolidColorBrush.
            var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
            // A frozen brush is immutable, so one static instance can be shared by every picture.
            b.Freeze();
            return b;
        }

        private static readonly Brush W = Fz("#C9CFD6");
        private static readonly Brush G = Fz("#5A626B");
        private static readonly Brush A = Fz("#D3A03F");
        private static readonly Brush Dim = Fz("#7E8791");
        private static readonly Brush Pave = Fz("#3A3F46");
        private static readonly Brush Led = Fz("#8FD3FF");
        private static readonly Brush Ground = Fz("#1E2329");

        /// <summary>
        /// The dimension mark of the key under focus is amber; the others are grey.
        /// </summary>
        private static Brush Am(bool lit) => lit ? A : Dim;

        /// <summary>
        /// Parses WPF path mini-language into a stroked Path; the default thickness of 1.4 matches
        /// most dimension marks.
        /// </summary>
        private static void P(Canvas c, string data, Brush stroke, double w = 1.4)
        {
            c.Children.Add(new Path { Data = Geometry.Parse(data),
                Stroke = stroke, StrokeThickness = w });
        }

        /// <summary>A filled rectangle, placed by its left and top.</summary>
        private static void R(Canvas c, double l, double t, double w, double h, Brush fill)
        {
            // Canvas.SetLeft and SetTop place the rectangle by its top-left corner.
            var r = new Rectangle { Width = w, Height = h, Fill = fill };
            Canvas.SetLeft(r, l); Canvas.SetTop(r, t);
            c.Children.Add(r);
        }

        /// <summary>
        /// A horizontal dimension with 8-unit end ticks centred on y. For example, DimH(132, 164,
        /// 72) gives a line from x 132 to 164 with ticks from y 68 to 76.
        /// </summary>
        private static string DimH(double x1, double x2, double y)
            => $"M{x1} {y}H{x2}M{x1} {y - 4}v8M{x2} {y - 4}v8";
        /// <summary>
        /// The vertical twin of DimH: a line from y1 to y2 at x, with 8-unit horizontal ticks at
        /// each end.
        /// </summary>
        private static string DimV(double x, double y1, double y2)
            => $"M{x} {y1}V{y2}M{x - 4} {y1}h8M{x - 4} {y2}h8";

        /// <summary>Plan: the ramp, folded back on itself around its landing.</summary>
        private static void Fold(Canvas c)
        {
            // Two flights side by side and a turning landing where they fold.
            R(c, 8, 12, 124, 18, Pave);
            // The second flight lies 16 units below the first (y 30 to 46); that gap is what
            // acc_rampgap measures.
            R(c, 8, 46, 124, 18, Pave);
            // The landing spans both flights, x 132 to 164 (32 wide) and y 12 to 64.
            R(c, 132, 12, 32, 52, Pave);
            // One outline around all three pieces, plus the inner edges of the gap between the
            // flights.
            P(c, "M8 12H164V64H8M8 30H132V46H8", W, 1.2);
        }

        /// <summary>Section: the walk a groove is cut in down the ramp.</summary>
        private static void Groove(Canvas c)
        {
            // The walk's top at y 40 runs to x 120, then drops to y 70.
            P(c, "M8 40H120V70", W, 1.6);
            // The groove is a 12 by 9 notch cut from x 96 in the walk's top.
            R(c, 96, 40, 12, 9, Ground);              // the groove
            P(c, "M96 40V49H108V40", W, 1.2);
            // A thick pale line inside the groove stands for the LED strip.
            P(c, "M100 44H104", Led, 3);
        }

        private static void Pictures()
        {
            CodeProfileParts.RegisterPicture("acc_rampw",
                (Canvas c, bool lit) =>
                {
                    // The ramp is 30 units across in plan, and the dimension at x 168 spans that
                    // width.
                    R(c, 8, 24, 150, 30, Pave);
                    P(c, "M8 24H158M8 54H158M8 24V54M158 24V54", W, 1.4);
                    // A chevron from the left corners to the right edge's middle marks the slope
                    // direction.
                    P(c, "M8 24L158 39L8 54", W, 1.1);       // the slope lines
                    P(c, DimV(168, 24, 54), Am(lit), 1.4);
                });
            // The turning landing is along the flights, not across them.
            CodeProfileParts.RegisterPicture("acc_rampturn",
                (Canvas c, bool lit) =>
                {
                    Fold(c);
                    // The dimension runs along the flights, under the landing from x 132 to 164.
                    P(c, DimH(132, 164, 72), Am(lit), 1.4);
                });
            CodeProfileParts.RegisterPicture("acc_rampgap",
                (Canvas c, bool lit) =>
                {
                    Fold(c);
                    // Measures the 16-unit gap between the two flights, at x 70.
                    P(c, DimV(70, 30, 46), Am(lit), 1.4);
                });
            // Past the first rise the rails carry both sides.
            CodeProfileParts.RegisterPicture("acc_rails",
                (Canvas c, bool lit) =>
                {
                    P(c, "M10 66L150 22H168", W, 1.6);
                    // The rail runs parallel to the slope, 16 units above it, with posts down to
                    // the slope.
                    P(c, "M10 50L150 6H168", G, 1.2);
                    P(c, "M30 60V44M70 47V31M110 35V19M150 22V6", G, 1);
                    // Measures the full rise, from y 22 to 66.
                    P(c, DimV(172, 22, 66), Am(lit), 1.4);
                });
            CodeProfileParts.RegisterPicture("acc_railover",
                (Canvas c, bool lit) =>
                {
                    R(c, 40, 26, 96, 26, Pave);
                    P(c, "M40 26H136M40 52H136M40 26V52M136 26V52", W, 1.4);
                    // The rails run from x 20 to 156, past the slab at 40 to 136, so each end
                    // overshoots by 20.
                    P(c, "M20 31H156M20 47H156", G, 1.6);
                    // Measures only the right-hand overshoot, from 136 to 156.
                    P(c, DimH(136, 156, 64), Am(lit), 1.4);
                });
            // The rail's line from the slab's own edge, which is what it draws.
            CodeProfileParts.RegisterPicture("acc_railinset",
                (Canvas c, bool lit) =>
                {
                    R(c, 20, 26, 136, 30, Pave);
                    P(c, "M20 26H156M20 56H156", W, 1.4);
                    // The rail line at y 34 crosses the whole picture; its 8-unit offset from the
                    // slab edge at y 26 is the dimension.
                    P(c, "M8 34H168", G, 1.6);
                    P(c, DimV(100, 26, 34), Am(lit), 1.4);
                });
            CodeProfileParts.RegisterPicture("acc_stepw",
                (Canvas c, bool lit) =>
                {
                    R(c, 8, 20, 150, 38, Pave);
                    // Tread lines every 20 units across a 38-unit-wide flight; the dimension at x
                    // 168 spans that width.
                    P(c, "M8 20H158M8 58H158M28 20V58M48 20V58M68 20V58"
                        + "M88 20V58M108 20V58M128 20V58M148 20V58", W, 1.1);
                    P(c, DimV(168, 20, 58), Am(lit), 1.4);
                });
            CodeProfileParts.RegisterPicture("acc_riser",
                (Canvas c, bool lit) =>
                {
                    // Each riser is 12 units tall; the mark at x 36 measures the first one, from y
                    // 54 to 66.
                    P(c, "M8 66H44V54H74V42H104V30H134V18H168", W, 1.6);
                    P(c, DimV(36, 54, 66), Am(lit), 1.4);
                });
            CodeProfileParts.RegisterPicture("acc_flightrise",
                (Canvas c, bool lit) =>
                {
                    // Stair has six 6-unit risers per flight, with a 40-unit landing between x 64
                    // and 104 at y 40.
                    P(c, Stair, W, 1.4);
                    // Spans the whole drawn height, from y 10 to 70.
                    P(c, DimV(172, 10, 70), Am(lit), 1.4);
                });
            CodeProfileParts.RegisterPicture("acc_stepland",
                (Canvas c, bool lit) =>
                {
                    P(c, Stair, W, 1.4);
                    // Measures the landing's 40-unit length, drawn 10 units below its tread.
                    P(c, DimH(64, 104, 50), Am(lit), 1.4);
                });
            CodeProfileParts.RegisterPicture("acc_steprails",
                (Canvas c, bool lit) =>
                {
                    P(c, "M8 66H44V54H74V42H104V30H134V18H168", W, 1.6);
                    // One sloped rail over the steps, with two posts down to the treads.
                    P(c, "M30 44L150 2", G, 1.4);
                    P(c, "M40 41V54M100 20V30", G, 1);
                    P(c, DimV(172, 18, 66), Am(lit), 1.4);
                });
            CodeProfileParts.RegisterPicture("acc_groovew",
                (Canvas c, bool lit) =>
                {
                    Groove(c);
                    // Measures the groove's 12-unit width, above the walk at y 32.
                    P(c, DimH(96, 108, 32), Am(lit), 1.4);
                });
            CodeProfileParts.RegisterPicture("acc_grooved",
                (Canvas c, bool lit) =>
                {
                    Groove(c);
                    // Measures the groove's 9-unit depth, from y 40 to 49, just right of the
                    // groove.
                    P(c, DimV(116, 40, 49), Am(lit), 1.4);
                });
        }
    }
}
