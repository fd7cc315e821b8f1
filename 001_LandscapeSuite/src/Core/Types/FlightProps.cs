/*
 * Supports the property panel for Steps and Ramp types and the notes about types saved while a
 * drawing was closed. FlightProps chooses which rows the panel shows and what each row currently
 * reads through StepsSpec or RampSpec. It turns typed text into staged draft values and turns a
 * draft into ordered writes. It also works out the quantities for a given rise and formats them as
 * label and value lines. TypePropsHealth keeps notes as tab-separated text in the current
 * project's meta, turns them into a Decide problem with Redraw and Keep doors, and splits those
 * door strings back apart. TypeWords formats piece counts and a size-stamp message with invariant
 * digits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.Types
{
    public static class FlightProps
    {
        public const string Steps = "Steps";
        public const string Ramp = "Ramp";
        public const string GFlight = "The Flight";
        public const string GRamp = "The Ramp";
        public const string GParts = "Its Parts";
        public const double TwoRGMin = 550d;
        public const double TwoRGMax = 700d;
        public const double SampleStepsRise = 750d;
        public const double SampleRampRise = 600d;
        /// <summary>
        /// Caps the number of risers in one flight in StepsAt; the Flights line shows the same
        /// number.
        /// </summary>
        private const int MostRisers = 12;

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public static readonly string[] StepLeds = new string[] { "none", "nosing", "riser", "rail" };
        public static readonly string[] RampLeds = new string[] { "none", "edges", "rail" };
        public static readonly string[] OpenEdges = new string[] { "upstand", "rails", "none" };
        /// <summary>
        /// RailsValues and RailsWords are parallel: the stored value at index i is shown as the
        /// word at index i, so the empty value reads "By the Rise". The two arrays must keep the
        /// same order and length.
        /// </summary>
        public static readonly string[] RailsValues = new string[] { "", "2", "1", "0" };
        public static readonly string[] RailsWords = new string[] { "By the Rise", "Both Sides", "One Side", "None" };

        /// <summary>
        /// Matches either application name ignoring case; any other application, or null, gives
        /// false.
        /// </summary>
        public static bool Takes(string application)
        {
            return string.Equals(application, Steps, StringComparison.OrdinalIgnoreCase)
                || string.Equals(application, Ramp, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsRamp(string application)
        {
            return string.Equals(application, Ramp, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any application that is not a ramp, including null, is titled as Steps.
        /// </summary>
        public static string Title(string application)
        {
            return (IsRamp(application) ? Ramp : Steps) + " Properties";
        }

        /// <summary>
        /// The raw value goes through VariantVals.GrooveParse before the switch, so the labels
        /// follow the parsed form; anything the switch does not name reads "None".
        /// </summary>
        public static string LedWord(string g)
        {
            switch (VariantVals.GrooveParse(g))
            {
                case "nosing": return "Under the Nosing";
                case "riser": return "In the Riser";
                case "rail": return "Along the Handrail";
                case "edges": return "Along the Edges";
                default: return "None";
            }
        }

        /// <summary>
        /// The match is exact and case-sensitive; any other value, including null or empty, reads
        /// "Upstand".
        /// </summary>
        public static string OpenEdgeWord(string e)
        {
            if (e == "rails") return "Rails Only";
            if (e == "none") return "None";
            return "Upstand";
        }

        /// <summary>
        /// The list depends on the groove and open-edge choices, so the caller has to rebuild it
        /// after either one changes. The groove row is added only when GrooveParse gives something
        /// other than "none". The upstand row is added only when openEdge is exactly "upstand". The
        /// single groove_w row stands for both width and depth.
        /// </summary>
        public static List<FlightRow> Rows(string application, string grooveWhere, string openEdge)
        {
            var rows = new List<FlightRow>();
            bool grooved = VariantVals.GrooveParse(grooveWhere) != "none";
            if (!IsRamp(application))
            {
                rows.Add(R("riser", "Riser", GFlight, FlightRowKind.Number, "A riser at most: the rise is shared into equal risers no higher than this."));
                rows.Add(R("going", "Going", GFlight, FlightRowKind.Number, "Each tread's going."));
                rows.Add(R("width", "Width", GFlight, FlightRowKind.Number, "The type's own width: every flight of it is this wide."));
                rows.Add(R("landing", "Landing", GFlight, FlightRowKind.Number, "A landing between two flights is this long."));
                rows.Add(R("rails", "Rails", GFlight, FlightRowKind.Rails, "Rails on its flights. By the Rise: both sides from the profile's rise."));
                // The field is empty, so Val has no case for this row and State gives it no text
                // of its own.
                rows.Add(R("", "Rails From", GFlight, FlightRowKind.Said, "The Code Profile's rise from which a flight takes rails both sides."));
                rows.Add(R("nosing", "Nosing", GFlight, FlightRowKind.Nosing, "The front edge of every tread: drawn on the flight and at 1:2."));
                rows.Add(R("groove_where", "LED", GFlight, FlightRowKind.Led, "Where an LED strip sits. The LED is a Lighting item: Lighting counts it, never this flight."));
                if (grooved)
                {
                    rows.Add(R("groove_w", "LED Groove", GFlight, FlightRowKind.Groove, "The groove's width × depth."));
                }
                rows.Add(R("tread_item", "Tread", GParts, FlightRowKind.Item, "The tread: an item of the project, picked in Project Items."));
                rows.Add(R("riser_item", "Riser Face", GParts, FlightRowKind.Item, "The riser's face: an item of the project."));
                rows.Add(R("rail_item", "Handrail", GParts, FlightRowKind.Item, "The handrail: an item of the project."));
            }
            else
            {
                rows.Add(R("gradient", "Gradient", GRamp, FlightRowKind.Slope, "Its gradient: its ramps are laid at it alone. Given back: every fit of the profile is tried."));
                rows.Add(R("longest_flight", "Longest Flight", GRamp, FlightRowKind.Number, "The longest flight between two landings: worked out from the gradient (1:20 10 m, 1:15 5 m, 1:12 2 m)."));
                rows.Add(R("width", "Width", GRamp, FlightRowKind.Number, "Its ramps are this wide."));
                rows.Add(R("landing_between", "Landing Between", GRamp, FlightRowKind.Number, "A landing between two flights."));
                rows.Add(R("landing", "Foot and Head", GRamp, FlightRowKind.Number, "The landing at the foot and at the head."));
                rows.Add(R("open_edge", "Open Edge", GRamp, FlightRowKind.OpenEdge, "What stops a wheel at an edge with no wall."));
                if (openEdge == "upstand")
                {
                    rows.Add(R("upstand", "Upstand", GRamp, FlightRowKind.Number, "The upstand's height along the open edge."));
                }
                rows.Add(R("rails", "Rails", GRamp, FlightRowKind.Rails, "Rails on its flights. By the Rise: both sides from the profile's rise."));
                rows.Add(R("groove_where", "LED", GRamp, FlightRowKind.Led, "Where an LED strip sits. The LED is a Lighting item: Lighting counts it, never this ramp."));
                if (grooved)
                {
                    rows.Add(R("groove_w", "LED Groove", GRamp, FlightRowKind.Groove, "The groove's width × depth."));
                }
                rows.Add(R("surface_item", "Surface", GParts, FlightRowKind.Item, "The ramp's surface: an item of the project, picked in Project Items."));
                rows.Add(R("rail_item", "Handrail", GParts, FlightRowKind.Item, "The handrail: an item of the project."));
            }
            return rows;
        }

        private static FlightRow R(string f, string l, string g, FlightRowKind k, string tip)
        {
            return new FlightRow { Field = f, Label = l, Group = g, Kind = k, Tip = tip };
        }

        /// <summary>
        /// Builds one row's display. Amber is set when the draft holds a typed value for the field.
        /// Text is the boxed value, and GiveBack is true when the value belongs to this variant, so
        /// clearing it can return to the inherited value. Source names where an inherited value
        /// came from.
        /// </summary>
        public static TypeRowState State(TypeDraft draft, string application, AccessNumbers p, string field)
        {
            Dictionary<string, string> now = draft.Now();
            var state = new TypeRowState { Amber = draft.IsTyped(field) };
            AccessVal val = Val(now, application, p, field);
            // longest_flight has no case in Val: its length is worked out by LongestAt at the
            // gradient RampN picks, and it counts as the variant's own only when LongestOwn is not
            // NaN.
            if (field == "longest_flight")
            {
                RampSpec rs = RampSpec.Of(now, p);
                double n = RampN(rs);
                state.Text = MadeUnits.Box(rs.LongestAt(n));
                bool own = !double.IsNaN(rs.LongestOwn);
                state.Source = own ? null : "the profile's";
                state.GiveBack = own;
                return state;
            }
            // Fields that Val does not map, such as rails or nosing, keep only the Amber flag.
            if (val == null)
            {
                return state;
            }
            state.Text = MadeUnits.Box(val.Value);
            state.GiveBack = val.FromVariant;
            // A Steps width never shows a source label, even when it is inherited; a ramp width
            // does.
            if (!val.FromVariant && (field != "width" || IsRamp(application)))
            {
                // Only a Whence of "start" reads "to start with"; any other inherited origin reads
                // as the profile's.
                state.Source = val.Whence == "start" ? "to start with" : "the profile's";
            }
            else
            {
                state.Source = null;
            }
            return state;
        }

        /// <summary>
        /// Returns n of a 1:n gradient. The variant's own gradient is used first, then the spec's
        /// Gentle value if it is positive, then 20. For example, with no own gradient and Gentle at
        /// 0 or NaN, the test !(x &gt; 0) holds and the result is 20, meaning 1:20.
        /// </summary>
        public static double RampN(RampSpec rs)
        {
            if (rs.Gradient != null && rs.Gradient.FromVariant)
            {
                return rs.Gradient.Value;
            }
            if (!(rs.Gentle > 0d))
            {
                return 20d;
            }
            return rs.Gentle;
        }

        /// <summary>
        /// Builds a new spec from the current values and the profile numbers on every call and
        /// returns the one value the field names. Any field it does not list gives null.
        /// </summary>
        public static AccessVal Val(IDictionary<string, string> now, string application, AccessNumbers p, string field)
        {
            if (IsRamp(application))
            {
                RampSpec ramp = RampSpec.Of(now, p);
                switch (field)
                {
                    case "width": return ramp.Width;
                    case "landing": return ramp.Landing;
                    case "landing_between": return ramp.LandingBetween;
                    case "upstand": return ramp.Upstand;
                    case "gradient": return ramp.Gradient;
                    case "groove_w": return ramp.GrooveW;
                    case "groove_d": return ramp.GrooveD;
                    default: return null;
                }
            }
            StepsSpec steps = StepsSpec.Of(now, p);
            switch (field)
            {
                case "riser": return steps.Riser;
                case "going": return steps.Going;
                case "width": return steps.Width;
                case "landing": return steps.Landing;
                case "groove_w": return steps.GrooveW;
                case "groove_d": return steps.GrooveD;
                default: return null;
            }
        }

        /// <summary>
        /// Returns false on bad input and leaves the draft unchanged. Blank text gives the field
        /// back and counts as success. A gradient is staged as round-trip text, and every other
        /// field is stored as millimetres rounded to 3 decimals.
        /// </summary>
        public static bool TypeInto(TypeDraft draft, string field, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                draft.GiveBack(field);
                return true;
            }
            if (field == "gradient")
            {
                // Spaces are removed and a leading "1:" is dropped, so " 1 : 15 " becomes "15".
                // The comma is then swapped for a point, so "1:12,5" parses as 12.5.
                string t = text.Trim().Replace(" ", "");
                if (t.StartsWith("1:", StringComparison.Ordinal))
                {
                    t = t.Substring(2);
                }
                double n;
                // A value below 1 is refused, which rules out 0 and anything steeper than 1:1.
                if (!double.TryParse(t.Replace(',', '.'), NumberStyles.Float, Inv, out n) || n < 1d)
                {
                    return false;
                }
                draft.Stage(field, n.ToString("R", Inv));
                return true;
            }
            double mm;
            // MadeUnits.Parse has to succeed and the result must be above zero; the negated test
            // also turns away NaN.
            if (!MadeUnits.Parse(text, out mm) || !(mm > 0d))
            {
                return false;
            }
            draft.Type(field, Math.Round(mm, 3));
            return true;
        }

        /// <summary>
        /// Makes one write per draft field, ordered by position in VariantVals.Fields. A field
        /// missing from that array gets index -1 and so sorts first. OrderBy keeps draft order when
        /// positions tie. A null draft value is written as an empty string. With no variant id,
        /// nothing is written.
        /// </summary>
        public static List<TypeWrite> Writes(TypeDraft draft, string vid)
        {
            var writes = new List<TypeWrite>();
            if (string.IsNullOrEmpty(vid))
            {
                return writes;
            }
            foreach (string field in draft.Fields.OrderBy(f => Array.IndexOf(VariantVals.Fields, f)))
            {
                writes.Add(new TypeWrite(vid, field, draft.Draft(field) ?? ""));
            }
            return writes;
        }

        /// <summary>
        /// The LED fields and landing get their own labels here; every other field falls through to
        /// VariantVals.Label.
        /// </summary>
        public static string Label(string field)
        {
            if (field == "groove_where") return "LED";
            if (field == "groove_w" || field == "groove_d") return "LED Groove";
            if (field == "landing") return "Landing";
            return VariantVals.Label(field);
        }

        /// <summary>
        /// Example: a riser of at most 175 and a rise of 750 give 750/175 = 4.29, rounded up to 5
        /// risers of 150. With a going of 300, 2R+G = 600. The 1e-09 keeps exact divisions exact,
        /// so a rise of 700 gives 4 risers, not 5. A riser limit of zero or less puts the whole
        /// rise in one riser.
        /// </summary>
        public static StepsWorked StepsAt(StepsSpec s, double riseMm)
        {
            var w = new StepsWorked { RiseMm = riseMm, GoingMm = s.Going.Value, WidthMm = s.W };
            double riserMax = s.Riser.Value;
            w.Risers = riserMax > 0d ? Math.Max(1, (int)Math.Ceiling(riseMm / riserMax - 1e-09)) : 1;
            w.RiserMm = riseMm / w.Risers;
            w.TwoRG = 2d * w.RiserMm + w.GoingMm;
            // Counts the risers that fit within FlightRise, rounded down, or within the whole rise
            // when FlightRise is not positive. It is at least 1 and at most MostRisers.
            int perFlight = Math.Max(1, (int)Math.Floor((s.FlightRise > 0d ? s.FlightRise : riseMm) / w.RiserMm + 1e-09));
            perFlight = Math.Min(perFlight, MostRisers);
            // Example: 20 risers with 12 per flight gives 2 flights.
            w.Flights = Math.Max(1, (int)Math.Ceiling((double)w.Risers / perFlight - 1e-09));
            // Each flight has one tread fewer than its risers, so 20 risers in 2 flights give 18
            // treads.
            w.Treads = w.Risers - w.Flights;
            w.TreadMm = w.Treads * s.W;
            w.NosingMm = w.Risers * s.W;
            w.RailSides = s.RailsFor(riseMm);
            // The rail follows the slope: the run is treads × going plus one landing between each
            // pair of flights, and the rail is the diagonal over that run and the rise, plus
            // RailOver at each end.
            double run = w.Treads * w.GoingMm + (w.Flights - 1) * s.Landing.Value;
            w.RailMm = w.RailSides == 0 ? 0d : Math.Sqrt(run * run + riseMm * riseMm) + 2d * s.RailOver;
            return w;
        }

        /// <summary>
        /// Works out a ramp for one rise. The going is rise × N, so 600 at 1:20 gives 12000.
        /// RampEngine.FlightsFor splits that going into equal flights, and the flights have one
        /// landing between each pair.
        /// </summary>
        public static RampWorked RampAt(RampSpec s, double riseMm)
        {
            var w = new RampWorked { RiseMm = riseMm, N = RampN(s) };
            w.GoingMm = riseMm * w.N;
            w.LongestMm = s.LongestAt(w.N);
            w.Flights = RampEngine.FlightsFor(riseMm, w.GoingMm, s, false);
            w.FlightMm = w.GoingMm / w.Flights;
            w.Between = w.Flights - 1;
            w.BetweenMm = s.LandBetweenL;
            w.EndMm = s.LandL;
            // Example: end landings of 1500, 2 flights with one 1200 landing between them, and the
            // 12000 going give 3000 + 12000 + 1200 = 16200.
            w.LengthMm = 2d * w.EndMm + w.GoingMm + w.Between * w.BetweenMm;
            // An upstand runs along the sloped going and the landings between flights only, not
            // the foot and head landings.
            w.UpstandMm = s.OpenEdge == "upstand" ? w.GoingMm + w.Between * w.BetweenMm : 0d;
            w.RailSides = s.RailsFor(riseMm);
            w.RailMm = w.RailSides == 0 ? 0d : w.LengthMm + 2d * s.RailOver;
            // An edge LED has two runs the full length. A rail LED has one run per rail side at
            // the rail's length. Any other choice gives no LED.
            w.LedRuns = s.GrooveWhere == "edges" ? 2 : s.GrooveWhere == "rail" ? w.RailSides : 0;
            w.LedMm = s.GrooveWhere == "rail" ? w.RailMm : s.GrooveWhere == "edges" ? w.LengthMm : 0d;
            return w;
        }

        /// <summary>
        /// Math.Round rounds a half to the even whole number before printing with no decimals.
        /// </summary>
        private static string Mm0(double v)
        {
            return Math.Round(v).ToString("0", Inv);
        }

        /// <summary>
        /// Gives the Steps quantities as label and value pairs in display order. The 2R+G mark
        /// comes from TwoRGOk and is followed by the TwoRGMin to TwoRGMax range.
        /// </summary>
        public static List<KeyValuePair<string, string>> StepsLines(StepsWorked w)
        {
            var lines = new List<KeyValuePair<string, string>>();
            lines.Add(L("2R+G", MadeUnits.Box(w.TwoRG) + (w.TwoRGOk ? " ✓" : " ✗") + " · " + MadeUnits.Box(TwoRGMin) + " to " + MadeUnits.Words(TwoRGMax)));
            lines.Add(L("Risers", w.Risers.ToString() + " × " + MadeUnits.Box(w.RiserMm) + " = " + MadeUnits.Words(w.RiseMm) + " · treads " + w.Treads.ToString() + " × " + MadeUnits.Box(w.GoingMm)));
            lines.Add(L("Flights", w.Flights.ToString() + " (at most " + MostRisers.ToString() + " risers)"));
            lines.Add(L("Treads", MadeUnits.Words(w.TreadMm) + " (" + w.Treads.ToString() + " × " + MadeUnits.Box(w.WidthMm) + ")"));
            lines.Add(L("Nosings", MadeUnits.Words(w.NosingMm) + " (" + w.Risers.ToString() + " × " + MadeUnits.Box(w.WidthMm) + ")"));
            // RailMm is the length of one rail, so "2 × " is put in front when there are rails on
            // both sides.
            lines.Add(L("Rails", w.RailSides == 0 ? "none" : RailSidesWord(w.RailSides) + " · " + (w.RailSides == 2 ? "2 × " : "") + MadeUnits.Words(w.RailMm)));
            return lines;
        }

        /// <summary>
        /// Same form as StepsLines. The Upstand and LED lines are added only when their lengths are
        /// above zero.
        /// </summary>
        public static List<KeyValuePair<string, string>> RampLines(RampWorked w)
        {
            var lines = new List<KeyValuePair<string, string>>();
            lines.Add(L("Going", MadeUnits.Words(w.GoingMm) + " at " + RampEngine.Slope(w.N) + " (" + MadeUnits.Box(w.RiseMm) + " × " + RampSpec.N(w.N) + ")"));
            lines.Add(L("Flights", w.Flights.ToString() + " × " + MadeUnits.Words(w.FlightMm) + " (longest " + MadeUnits.Box(w.LongestMm) + ")"));
            lines.Add(L("Landings", (w.Between == 0 ? "none between" : w.Between.ToString() + " between") + " · foot and head"));
            lines.Add(L("Length", MadeUnits.Words(w.LengthMm) + " (foot to head)"));
            if (w.UpstandMm > 0d)
            {
                lines.Add(L("Upstand", MadeUnits.Words(w.UpstandMm) + " on the open edge"));
            }
            lines.Add(L("Rails", w.RailSides == 0 ? "none" : RailSidesWord(w.RailSides) + " · " + (w.RailSides == 2 ? "2 × " : "") + MadeUnits.Words(w.RailMm)));
            if (w.LedMm > 0d)
            {
                lines.Add(L("LED", (w.LedRuns > 1 ? w.LedRuns.ToString() + " × " : "") + MadeUnits.Words(w.LedMm)
                    + (w.LedRuns == 2 && w.LedMm == w.LengthMm ? " along the edges" : " along the handrail")));
            }
            return lines;
        }

        private static KeyValuePair<string, string> L(string k, string v)
        {
            return new KeyValuePair<string, string>(k, v);
        }

        /// <summary>
        /// Zero or fewer reads "none", 1 reads "one side", and any other count reads "both sides".
        /// </summary>
        public static string RailSidesWord(int sides)
        {
            if (sides <= 0) return "none";
            return sides == 1 ? "one side" : "both sides";
        }

        /// <summary>
        /// A ramp with an inherited gradient shows "every fit" instead of a slope. Steps show the
        /// nosing and the riser limit.
        /// </summary>
        public static string Summary(string application, IDictionary<string, string> vals, AccessNumbers p)
        {
            if (IsRamp(application))
            {
                RampSpec ramp = RampSpec.Of(vals, p);
                return (ramp.Gradient.FromVariant ? RampEngine.Slope(ramp.Gradient.Value) : "every fit") + " · " + MadeUnits.Words(ramp.W) + " wide";
            }
            StepsSpec steps = StepsSpec.Of(vals, p);
            return StepsSpec.NosingWord(steps.Nosing) + " · riser " + MadeUnits.Words(steps.Riser.Value) + " at most";
        }

        /// <summary>
        /// For zero or fewer it is plain "Save". Otherwise it names how many flights or ramps will
        /// be redrawn; for example, 3 for Steps gives "Save · Redraws 3 Flights".
        /// </summary>
        public static string SaveWords(string application, int n)
        {
            if (n <= 0)
            {
                return "Save";
            }
            string what = IsRamp(application)
                ? (n == 1 ? Ramp : "Ramps")
                : (n == 1 ? "Flight" : "Flights");
            return "Save · Redraws " + n.ToString() + " " + what;
        }
    }

    /// <summary>
    /// The notes live as one text value under MetaKey in the current project's meta. Each note ties
    /// a drawing path and an item id to the title, codes and keys it was saved with.
    /// </summary>
    public static class TypePropsHealth
    {
        public const string Producer = "typeprops";
        public const string KeyPrefix = "typeprops:";
        public const string RedrawPrefix = "typeprops:redraw:";
        public const string KeepPrefix = "typeprops:keep:";
        public const string RedrawWord = "Redraw";
        public const string KeepWord = "Keep As Drawn";
        public const string MetaKey = "tp1_redraw";
        /// <summary>
        /// KeySep joins the keys inside a note's fifth column. IdSep joins path and item id in a
        /// Note's Id and so in every door string.
        /// </summary>
        private const char KeySep = '\u0002';
        private const char IdSep = '\u0001';

        /// <summary>
        /// Each line is split on tabs and needs at least five columns, with a non-empty path and
        /// item id; any other line is skipped. Columns after the fifth are ignored. A trailing '\r'
        /// is trimmed, so CRLF text reads the same, and empty keys are dropped.
        /// </summary>
        public static List<Note> Parse(string text)
        {
            var notes = new List<Note>();
            if (string.IsNullOrEmpty(text))
            {
                return notes;
            }
            foreach (string line in text.Split('\n'))
            {
                string[] parts = line.TrimEnd('\r').Split('\t');
                if (parts.Length >= 5 && parts[0].Length != 0 && parts[1].Length != 0)
                {
                    notes.Add(new Note
                    {
                        Path = parts[0],
                        ItemId = parts[1],
                        Title = parts[2],
                        Codes = parts[3],
                        Keys = parts[4].Split(KeySep).Where(k => k.Length > 0).ToList()
                    });
                }
            }
            return notes;
        }

        /// <summary>
        /// Writes the form Parse reads: five tab-separated columns per note, one note per line,
        /// with null notes skipped. Title and Codes have tabs and line breaks turned into spaces so
        /// that a note stays on one line.
        /// </summary>
        public static string Text(IEnumerable<Note> notes)
        {
            var sb = new StringBuilder();
            foreach (Note n in notes ?? new List<Note>())
            {
                if (n == null) continue;
                sb.Append(n.Path).Append('\t')
                  .Append(n.ItemId).Append('\t')
                  .Append(Clean(n.Title)).Append('\t')
                  .Append(Clean(n.Codes)).Append('\t')
                  .Append(string.Join(KeySep.ToString(), (n.Keys ?? new List<string>()).ToArray()))
                  .Append('\n');
            }
            return sb.ToString();
        }

        private static string Clean(string s)
        {
            return (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        }

        /// <summary>
        /// Returns a new list and does not store it; Write must follow for the change to last. For
        /// each non-empty closed path, any note with the same path (ignoring case) and item id is
        /// replaced by a fresh one. So two closed paths give two notes for the item. The keys are
        /// de-duplicated ordinally.
        /// </summary>
        public static List<Note> Add(IList<Note> had, IEnumerable<string> closedPathKeys, string itemId, string title, string codes, IEnumerable<string> keys)
        {
            List<Note> notes = (had ?? new List<Note>()).Where(n => n != null).ToList();
            foreach (string p in closedPathKeys ?? new string[0])
            {
                if (string.IsNullOrEmpty(p)) continue;
                notes.RemoveAll(x => string.Equals(x.Path, p, StringComparison.OrdinalIgnoreCase) && x.ItemId == itemId);
                notes.Add(new Note
                {
                    Path = p,
                    ItemId = itemId ?? "",
                    Title = title ?? "",
                    Codes = codes ?? "",
                    Keys = (keys ?? new string[0]).Distinct(StringComparer.Ordinal).ToList()
                });
            }
            return notes;
        }

        public static string DoorId(Note n)
        {
            return n.Id;
        }

        /// <summary>
        /// A door is RedrawPrefix or KeepPrefix, then the path, IdSep and the item id. keep is true
        /// for the Keep prefix. The split is at the first IdSep, so the item id keeps any later
        /// separator. An unknown prefix gives false.
        /// </summary>
        public static bool SplitDoor(string door, out string path, out string itemId, out bool keep)
        {
            path = itemId = null;
            keep = false;
            if (string.IsNullOrEmpty(door))
            {
                return false;
            }
            string rest;
            if (door.StartsWith(RedrawPrefix, StringComparison.Ordinal))
            {
                rest = door.Substring(RedrawPrefix.Length);
            }
            else if (door.StartsWith(KeepPrefix, StringComparison.Ordinal))
            {
                rest = door.Substring(KeepPrefix.Length);
                keep = true;
            }
            else
            {
                return false;
            }
            int at = rest.IndexOf(IdSep);
            // A separator at the start would leave an empty path, and one at the end would leave
            // an empty item id; both are refused.
            if (at <= 0 || at == rest.Length - 1)
            {
                return false;
            }
            path = rest.Substring(0, at);
            itemId = rest.Substring(at + 1);
            return true;
        }

        /// <summary>
        /// Gives at most one problem for the path key, with one line per matching note. The first
        /// line's Redraw and Keep doors become the problem's own buttons. The subject names the
        /// family when there is one note and counts them when there are more. An empty title or
        /// empty codes fall back to fixed words.
        /// </summary>
        public static List<Problem> Rows(IEnumerable<Note> notes, string pathKey, string drawing)
        {
            var problems = new List<Problem>();
            if (notes == null || string.IsNullOrEmpty(pathKey))
            {
                return problems;
            }
            List<Note> mine = notes.Where(n => n != null && string.Equals(n.Path, pathKey, StringComparison.OrdinalIgnoreCase)).ToList();
            if (mine.Count == 0)
            {
                return problems;
            }
            List<ProblemLine> lines = mine.Select(n => new ProblemLine
            {
                Text = (n.Codes.Length > 0 ? n.Codes : "A family") + " is drawn with its old " + (n.Title.Length > 0 ? n.Title : "properties"),
                Detail = "Saved in " + (n.Title.Length > 0 ? n.Title : "its Properties") + " while this drawing was closed",
                Word = RedrawWord,
                Door = RedrawPrefix + DoorId(n),
                Tip = "Its runs in this drawing laid again by their rule with the properties as saved, one Ctrl+Z.",
                Word2 = KeepWord,
                Door2 = KeepPrefix + DoorId(n),
                Tip2 = "Leave it drawn as it is; this row goes for it in this drawing."
            }).ToList();
            // mine is not empty here, so lines holds at least one entry.
            ProblemLine first = lines[0];
            var problem = new Problem
            {
                Producer = Producer,
                Family = "setup",
                Key = KeyPrefix + pathKey,
                Sev = Severity.Decide,
                Rank = 57,
                Icon = "◐",
                Subject = lines.Count == 1
                    ? "Drawn With Old " + (mine[0].Title.Length > 0 ? mine[0].Title : "Properties") + ": " + mine[0].Codes
                    : "Drawn With Old Properties: " + lines.Count.ToString() + " families",
                What = string.IsNullOrEmpty(drawing) ? "this drawing" : drawing,
                Fix = first.Word,
                FixWord = first.Word,
                FixDoor = first.Door,
                Fix2Word = first.Word2,
                Fix2Door = first.Door2,
                Fix2Tip = first.Tip2,
                Locates = Locates.Nowhere,
                Tip = first.Tip,
                Lines = lines
            };
            // The problem text joins every line's text with "; " and ends with a period.
            problem.Text = string.Join("; ", lines.Select(l => l.Text).ToArray()) + ".";
            problems.Add(problem);
            return problems;
        }

        /// <summary>
        /// Reads the notes fresh from the project meta on every call. With no current project the
        /// list is empty. Any failure is logged through Fault.Note and also reads as no notes, so
        /// no row shows instead of the check failing.
        /// </summary>
        public static List<Note> Read()
        {
            try
            {
                string projectId = Db.CurrentProjectId() ?? "";
                return projectId.Length == 0 ? new List<Note>() : Parse(Db.ProjectMeta(projectId, MetaKey));
            }
            catch (Exception ex)
            {
                Fault.Note("TypePropsHealth — the notes were not read; no Drawn With Old Properties row shows", ex);
                return new List<Note>();
            }
        }

        /// <summary>
        /// Does nothing without a current project. There is no try here, so a Db failure reaches
        /// the caller.
        /// </summary>
        public static void Write(IEnumerable<Note> notes)
        {
            string projectId = Db.CurrentProjectId() ?? "";
            if (projectId.Length == 0)
            {
                return;
            }
            Db.SetProjectMeta(projectId, MetaKey, Text(notes));
        }

        /// <summary>
        /// Reads the meta again and matches the path ignoring case and the item id exactly; it
        /// returns null when no note matches.
        /// </summary>
        public static Note Find(string pathKey, string itemId)
        {
            return Read().FirstOrDefault(x => string.Equals(x.Path, pathKey, StringComparison.OrdinalIgnoreCase) && x.ItemId == itemId);
        }

        /// <summary>
        /// Adds nothing without a list, with Db not ready, or without a path. Notes are matched
        /// against DrawingPath.Key(path), but each problem carries the raw path.
        /// </summary>
        public static void Problems(ProblemList list, string drawing, string path)
        {
            if (list == null || !Db.IsReady || string.IsNullOrEmpty(path))
            {
                return;
            }
            List<Note> notes = Read();
            if (notes.Count == 0)
            {
                return;
            }
            foreach (Problem p in Rows(notes, DrawingPath.Key(path), drawing))
            {
                p.Path = path;
                list.Add(p);
            }
        }

        public static void Clear(string pathKey, string itemId)
        {
            List<Note> notes = Read();
            // Writes back only when a note was removed, so a Clear that matches nothing leaves the
            // meta untouched.
            if (notes.RemoveAll(x => string.Equals(x.Path, pathKey, StringComparison.OrdinalIgnoreCase) && x.ItemId == itemId) > 0)
            {
                Write(notes);
            }
        }

        /// <summary>
        /// Id is the part of a door after its prefix, which SplitDoor takes apart again.
        /// </summary>
        public sealed class Note
        {
            public string Id
            {
                get { return Path + IdSep + ItemId; }
            }
            public string Path = "";
            public string ItemId = "";
            public string Title = "";
            public string Codes = "";
            public List<string> Keys = new List<string>();
        }
    }

    public static class TypeWords
    {
        /// <summary>
        /// Digits are always formatted with the invariant culture.
        /// </summary>
        private static string N(int n)
        {
            return n.ToString(CultureInfo.InvariantCulture);
        }

        public static string Pieces(int n, string one = "Piece", string many = "Pieces")
        {
            return N(n) + " " + (n == 1 ? one : many);
        }

        /// <summary>
        /// Gives one message: the stamped count, or an all-stamped sentence when it is zero,
        /// followed by a second sentence only when some pieces are unsure. For example, stamped 1
        /// and unsure 2 give the singular first sentence and "2 pieces' words fit two sizes alike".
        /// </summary>
        public static string StampLine(int stamped, int unsure)
        {
            string line = stamped > 0
                ? "LSSIZESTAMP: " + N(stamped) + (stamped == 1 ? " piece drawn before now knows its size" : " pieces drawn before now know their size") + " by its id; their words matched it once — one Ctrl+Z."
                : "LSSIZESTAMP: every piece here already knows its size by its id.";
            if (unsure > 0)
            {
                line = line + " " + N(unsure) + (unsure == 1 ? " piece's words fit" : " pieces' words fit") + " two sizes alike, so " + (unsure == 1 ? "it keeps" : "they keep") + " its words until you say which (Change To…).";
            }
            return line;
        }
    }
}
