using System; using System.Collections.Generic; using System.Globalization; using System.Linq;
using LandscapeSuite.Core.Lay; using LandscapeSuite.Core.Types;
namespace LandscapeSuite.Core.Access {
    /// <summary>What two clicks mean to lay. Each end has a level; the rule says the flight is
    /// <see cref="StepsEngine.Risers"/> risers of at most its riser, between the least and the most,
    /// and a level path is not steps. Width is across the going, the flight runs on
    /// <see cref="A"/>→<see cref="B"/>, and <see cref="Where"/> says where the flight sits along it.</summary>
    public sealed class StepsInput {
        public LayPt A, B;
        /// <summary>The levels on the two ends, finished, in millimetres.</summary>
        public double ZA, ZB;
        public StepsSpec Spec;
        public string Where = StepsEngine.Wheres[0];
        public double RiseMm { get { return Math.Abs(ZB - ZA); } }
        public double PathMm { get { return (B - A).Length; } }
    }

    public sealed class StepsFit {
        /// <summary>Risers the rise takes: rise divided by the riser, at most (so no step is over).</summary>
        public int Risers;
        public double RiserMm, GoingMm;
        /// <summary>Along the line, how long the flights and landings run.</summary>
        public double LengthMm;
        /// <summary>How far the flight runs past the second click, 0 when it fits.</summary>
        public double OverMm;
        /// <summary>Plan area of the pieces, square millimetres.</summary>
        public double AreaMm2;
        /// <summary>Along the line, from the first click to the foot of the first step.</summary>
        public double StartMm;
        /// <summary>Flights joined by landings, and the risers each runs.</summary>
        public List<int> FlightRisers = new List<int>();
        public int Landings { get { return Math.Max(0, FlightRisers.Count - 1); } }
        public double RailsMm { get { return Rails.Sum(); } }
        public List<AccessPiece> Pieces = new List<AccessPiece>();
        public List<AccessLine> Lines = new List<AccessLine>();
        public List<AccessText> Texts = new List<AccessText>();
        public List<List<LayPt>> Outline = new List<List<LayPt>>();
        public List<double> Rails = new List<double>();
        public string Why = "", Words = "", Where = StepsEngine.Wheres[0];
        public bool Fits = true;
        public string Nosing = "square", TreadItem = "", RiserItem = "";
        public List<AccessCount.Tally> Counts = new List<AccessCount.Tally>();
        public double NosingMm, TreadMm;
    }

    /// <summary>Steps out of two clicks and what you said, and what the rise takes.</summary>
    public static class StepsEngine {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>Where the flight sits along the two clicks.</summary>
        public static readonly string[] Wheres = { "bottom", "middle", "top" };
        public static string NextWhere(string w) { var i = Array.IndexOf(Wheres, w ?? ""); return Wheres[(i + 1) % Wheres.Length]; }
        public static string WhereWord(string w) { return w == "middle" ? "in the middle" : w == "top" ? "reaching your second click" : "from your first click"; }
        /// <summary>The most risers a flight runs before a landing.</summary>
        public const int MaxRisersInFlight = 12;

        public static bool Risers(double rise, StepsSpec sp, out int n, out double riser, out string why) {
            n = 0; riser = 0; why = "";
            double most = sp.Riser.Value, least = sp.RiserMin;
            if (!(most > 0)) { why = "the riser at most is not set"; return false; }
            if (rise < 1) { why = "the two levels are the same — a level path needs no steps"; return false; }
            if (rise < least - 1e-6) { why = "a rise of " + MadeUnits.Said(rise) + " is under the least riser " + MadeUnits.Said(least) + " — it is not a step"; return false; }
            // The 1e-9 keeps an exact multiple from rounding up a riser. Example: a rise of 510
            // with at most 170 gives 3 risers of 170. A rise of 520 gives 4 risers of 130.
            n = Math.Max(1, (int)Math.Ceiling(rise / most - 1e-9));
            riser = rise / n;
            // Rounding up can drop the risers under the least. A rise of 200 with at most 170 and
            // least 150 gives 2 risers of 100, and one riser of 200 is over, so nothing fits.
            if (riser < least - 1e-6) {
                why = "a rise of " + MadeUnits.Said(rise) + " takes " + n + " risers of " + MadeUnits.Said(riser) + ", under the least riser " +
                      MadeUnits.Said(least) + ", and " + (n - 1) + " riser" + (n - 1 == 1 ? "" : "s") + " of " + MadeUnits.Said(rise / Math.Max(1, n - 1)) +
                      " is over the riser at most " + MadeUnits.Said(most) + " — change a level or the variant's riser";
                return false;
            }
            return true;
        }

        public static StepsFit Lay(StepsInput inp, Func<double, string> len) {
            len = len ?? (v => v.ToString("0", Inv));
            var f = new StepsFit { Where = inp == null ? Wheres[0] : inp.Where ?? Wheres[0] };
            if (inp == null || inp.Spec == null) { f.Fits = false; f.Why = "nothing to lay"; return f; }
            var sp = inp.Spec;
            double rise = inp.RiseMm, path = inp.PathMm, w = sp.W, going = sp.Going.Value, landing = sp.Landing.Value;
            // Under 100 mm between clicks is taken as one point.
            if (path < 100) { f.Fits = false; f.Why = "the two clicks are one point — click the bottom, then the top"; return f; }
            int n; double riser; string why;
            if (!Risers(rise, sp, out n, out riser, out why)) { f.Fits = false; f.Why = why; return f; }
            f.Risers = n; f.RiserMm = riser; f.GoingMm = going;
            // As few flights as the flight rise allows, at most MaxRisersInFlight risers each.
            // The flights split the risers as evenly as they go.
            int cap = Math.Max(1, (int)Math.Floor((sp.FlightRise > 0 ? sp.FlightRise : rise) / riser + 1e-9));
            cap = Math.Min(cap, MaxRisersInFlight);
            // Example: 20 risers at a cap of 12 take 2 flights of 10 each. 25 risers take 3
            // flights of 9, 8 and 8.
            int flights = Math.Max(1, (int)Math.Ceiling((double)n / cap - 1e-9));
            int each = n / flights, extra = n % flights;
            for (int i = 0; i < flights; i++) f.FlightRisers.Add(each + (i < extra ? 1 : 0));
            // A flight of r risers has r − 1 goings on plan, because its top step lands on the
            // next landing or the top ground.
            double flightsMm = f.FlightRisers.Sum(r => (r - 1) * going) + (flights - 1) * landing;
            f.LengthMm = flightsMm;
            double over = path - flightsMm;
            double start;
            // When the flights run past the second click, they start at the first click whatever
            // Where says, and OverMm keeps the excess.
            if (over < -0.5) { start = 0; f.OverMm = -over; }
            else start = f.Where == Wheres[2] ? over : f.Where == Wheres[1] ? over / 2 : 0;
            f.StartMm = start;
            var fr = new AccessFrame(inp.A, inp.B - inp.A, 1);
            double half = -w / 2;
            double h = w / 2;
            if (start > 1)
                f.Pieces.Add(AccessGeom.Landing(fr, 0, start, half, h, inp.ZA, "approach"));
            double cur = start, z = inp.ZA, dz = inp.ZB < inp.ZA ? -riser : riser;
            var edges = new List<double>();
            for (int fl = 0; fl < flights; fl++) {
                int r = f.FlightRisers[fl];
                double s0 = cur, s1 = cur + (r - 1) * going;
                // Each riser edge sits one going on from the last, so edges holds one nosing line
                // per riser.
                for (int i = 0; i < r; i++) edges.Add(cur + i * going);
                if (s1 - s0 > 1)
                    f.Pieces.Add(AccessGeom.Flight(fr, s0, s1, half, h, z + dz, z + r * dz, 0, true));
                z += r * dz;
                cur = s1;
                if (fl + 1 < flights) {
                    f.Pieces.Add(AccessGeom.Landing(fr, cur, cur + landing, half, h, z, "landing"));
                    cur += landing;
                }
            }
            // Covers an overrunning flight, so the fallback outline still reaches its end.
            double endLanding = Math.Max(cur, path);
            if (path - cur > 1)
                f.Pieces.Add(AccessGeom.Landing(fr, cur, path, half, h, inp.ZB, "approach"));
            foreach (var e in edges) f.Lines.Add(AccessGeom.Line(fr, "nosing", e, half, e, h));
            // The on-tread direction arrow, the marking the steps carry.
            double arrow = Math.Min(w / 4, Math.Max(going, 100) * .8);
            // With a single riser, the arrow runs one going past the only edge.
            double first = edges[0], last = edges.Count > 1 ? edges[edges.Count - 1] : start + going;
            f.Lines.Add(AccessGeom.Arrow(fr.At(first, 0), fr.At(last, 0), arrow));
            if ((sp.RailsFor(rise)) >= 1) f.Lines.Add(AccessGeom.Line(fr, "rail", first - sp.RailOver, h - sp.RailInset, edges[edges.Count - 1] + sp.RailOver, h - sp.RailInset));
            if ((sp.RailsFor(rise)) >= 2) f.Lines.Add(AccessGeom.Line(fr, "rail", first - sp.RailOver, half + sp.RailInset, edges[edges.Count - 1] + sp.RailOver, half + sp.RailInset));
            foreach (var l in f.Lines.Where(x => x.Role == "rail")) f.Rails.Add(l.Length);
            // The groove runs along the steps where they rub: under the rail, by every nosing, or
            // on the nosing line — StepsSpec.GrooveWhere, drawn as a line given the groove width;
            // by the nosing it is set the groove width in from the edge.
            if (sp.GrooveWhere != "none") {
                double gw = sp.GrooveW.Value;
                if (sp.GrooveWhere == "rail")
                    foreach (var l in f.Lines.Where(x => x.Role == "rail").ToList())
                        f.Lines.Add(new AccessLine { Role = "groove", Pts = new List<LayPt>(l.Pts), WidthMm = gw });
                else
                    foreach (double e in edges) {
                        // For "nosing", the groove is set one groove width along from the riser
                        // edge.
                        double at = sp.GrooveWhere == "nosing" ? e + gw : e;
                        var g = AccessGeom.Line(fr, "groove", at, half, at, h);
                        g.WidthMm = gw;
                        f.Lines.Add(g);
                    }
            }
            f.Texts.Add(new AccessText { Role = "label", At = fr.At((edges[0] + edges[edges.Count - 1]) / 2, half), Away = fr.N * -1, AngleRad = Math.Atan2(fr.U.Y, fr.U.X) });
            f.Outline = AccessGeom.Outline(f.Pieces.Count > 0 ? f.Pieces : new List<AccessPiece> { AccessGeom.Landing(fr, 0, Math.Max(endLanding, 1), half, h, inp.ZA, "landing") });
            f.AreaMm2 = f.Pieces.Sum(p => p.AreaMm2);
            f.Nosing = sp.Nosing; f.TreadItem = sp.TreadItem; f.RiserItem = sp.RiserItem;
            // Nosing and riser length is one width per riser. Tread length is one width per going,
            // which is one fewer per flight.
            f.NosingMm = n * w;
            f.TreadMm = f.FlightRisers.Sum(r => r - 1) * w;
            // Square nosings are not counted as a separate item.
            if (sp.Nosing != "square") AccessCount.Add(f.Counts, "", "nosing", "nosing", f.NosingMm);
            AccessCount.Add(f.Counts, sp.RiserItem, "", "riser", f.NosingMm);
            AccessCount.Add(f.Counts, sp.TreadItem, "", "tread", f.TreadMm);
            AccessCount.Add(f.Counts, sp.RailItem, "", "rail", f.RailsMm);
            f.Words = Words(f, w, len);
            f.Why = f.OverMm > .5 ? "the flight is " + len(flightsMm) + " long — it runs " + len(f.OverMm) + " past your second click" : "";
            return f;
        }
        public static string Words(StepsFit f, double widthMm, Func<double, string> len) {
            var w = new List<string> { "Steps " + f.Risers + " × " + MadeUnits.Said(f.RiserMm), "going " + MadeUnits.Said(f.GoingMm) };
            w.Add(f.FlightRisers.Count + " flight" + (f.FlightRisers.Count == 1 ? "" : "s") +
                  (f.Landings > 0 ? ", " + f.Landings + " landing" + (f.Landings == 1 ? "" : "s") + " between" : ""));
            w.Add("width " + len(widthMm));
            // Two rails are assumed equal in length and shown as 2 × the first.
            if (f.Rails.Count > 0) w.Add("rails " + (f.Rails.Count == 2 ? "2 × " + len(f.Rails[0]) : len(f.Rails[0])));
            else w.Add("no rails");
            if (!string.IsNullOrEmpty(f.Nosing) && f.Nosing != "square") w.Add(StepsSpec.NosingWord(f.Nosing) + " nosings " + len(f.NosingMm));
            w.Add((f.AreaMm2 / 1e6).ToString("0.0", Inv) + " m²");
            return string.Join(" · ", w);
        }
    }
}
