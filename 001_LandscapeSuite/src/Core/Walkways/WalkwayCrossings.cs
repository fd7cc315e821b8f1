using System.Collections.Generic;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;
using Autodesk.AutoCAD.DatabaseServices;

namespace LandscapeSuite.Core.Walkways
{
    /// <summary>
    /// Where a walkway crosses a carriageway: the two points across it, the kerb
    /// edges it meets, its width and the kind of crossing asked for.
    /// </summary>
    public sealed class WalkwayCrossingSpan
    {
        public LayPt A;
        public LayPt B;
        public int Index;
        public LayPt EdgeA;
        public LayPt EdgeB;
        public double LengthMm { get { return CarParkGeom.Dist(A, B); } }
        /// <summary>
        /// Defaults apply when a span is built without a width or kind: 2400 mm and a zebra.
        /// </summary>
        public double WidthMm = 2400;
        public string Kind = "Zebra";
        public string WalkwayId = "";
    }

    /// <summary>One outline of a crossing plan, with its role and bulges.</summary>
    public sealed class WalkwayPiece
    {
        public string Role = "";
        public List<LayPt> Pts = new List<LayPt>();
        public List<double> Bulges = new List<double>();
        public bool Closed = true;
    }

    /// <summary>What a crossing planner lays out for one span.</summary>
    public sealed class WalkwayCrossingPlan
    {
        public double PaintM2;
        public double TableM2;
        public double OpeningMm;
        public string Kind = "Zebra";
        public List<WalkwayPiece> Pieces = new List<WalkwayPiece>();
        public bool CutsAtEnds = true;
        public string Word = "";
    }

    /// <summary>
    /// A crossing, handed to the crossing tool's layer and laid by it unchanged.
    /// </summary>
    public sealed class CrossingToolLayer : ICrossingLayer
    {
        public string Lay(Database db, Transaction tr, LayPt edgeA, LayPt edgeB,
                          System.Collections.Generic.IList<LayPt> pathCentreline,
                          double widthMm, out string why, double aisleMm = 0, string kind = null)
        {
            return CrossingApi.Layer.Lay(db, tr, edgeA, edgeB, pathCentreline, widthMm, out why, aisleMm, kind);
        }
    }

    /// <summary>
    /// The crossing planner and the crossing layer in use. The planner falls back
    /// to the painted stand-in when none is given.
    /// </summary>
    public static class WalkwayCrossings
    {
        private static ICrossingPlanner _planner = new PaintedPlaceholderCrossing();
        public static ICrossingPlanner Planner
        {
            get { return _planner; }
            set { _planner = value ?? new PaintedPlaceholderCrossing(); }
        }

        /// <summary>True while no crossing layer is attached, so the stand-in is what is drawn.</summary>
        public static bool Placeholder
        {
            // Placeholder follows Layer only; it says nothing of which planner is set.
            get { return Layer == null; }
        }

        /// <summary>
        /// How a laid crossing is handed out. Set it to null and the stand-in
        /// pattern is what the walkway draws.
        /// </summary>
        public static ICrossingLayer Layer = new CrossingToolLayer();
    }

    /// <summary>
    /// The stand-in crossing: a zebra of bars laid into the carriageway, two
    /// painted lines, a raised table, or a flush paved crossing, by the kind asked.
    /// Bar length along the crossing, pitch between bar starts, line width and the
    /// table's ramp width are fixed here.
    /// </summary>
    public sealed class PaintedPlaceholderCrossing : ICrossingPlanner
    {
        public const double Bar = 500;
        public const double Pitch = 1000;
        public const double Line = 120;
        public const double Ramp = 1500;

        public WalkwayCrossingPlan Plan(WalkwayCrossingSpan s)
        {
            var plan = new WalkwayCrossingPlan { Kind = WalkwayTypes.CrossingWord(s.Kind) };
            double len = s.LengthMm;
            // A width under 600 mm is widened to 600, so a narrow span still gives a visible
            // crossing and some paint area.
            double w = System.Math.Max(600, s.WidthMm);
            // A span under 1 mm gives a plan with no pieces and no areas, and also avoids dividing
            // by zero when making u.
            if (len < 1)
            {
                return plan;
            }
            // Long way across the crossing; crossing way along it.
            LayPt u = (s.B - s.A) * (1.0 / len);
            // n is u turned a quarter left, so c runs across the crossing's width and a runs along
            // the span.
            LayPt n = new LayPt(-u.Y, u.X);
            System.Func<double, double, double, double, System.Collections.Generic.List<LayPt>> q =
                (a0, a1, c0, c1) => new System.Collections.Generic.List<LayPt>
                {
                    s.A + u * a0 + n * c0,
                    s.A + u * a1 + n * c0,
                    s.A + u * a1 + n * c1,
                    s.A + u * a0 + n * c1
                };
            plan.CutsAtEnds = WalkwayTypes.CutsAtEnds(plan.Kind);
            switch (plan.Kind)
            {
                case "Zebra":
                    {
                        plan.Pieces.Add(new WalkwayPiece { Role = "crossing", Pts = q(0, len, -w / 2, w / 2) });
                        int bars = 0;
                        // Bars start 250 mm in and repeat every 1000 mm while a whole 500 mm bar
                        // still fits; a 3000 mm span gives bars at 250, 1250 and 2250, so three
                        // bars.
                        for (double a = 250; a + Bar <= len + 1e-6; a += Pitch)
                        {
                            plan.Pieces.Add(new WalkwayPiece { Role = "bar", Pts = q(a, a + Bar, -w / 2, w / 2) });
                            bars++;
                        }
                        // Paint counts whole bars only, each Bar by the width; three bars at 2400
                        // wide are 3.6 m².
                        plan.PaintM2 = bars * Bar * w / 1e6;
                        plan.Word = "a zebra, " + bars + " bar" + (bars == 1 ? "" : "s");
                        break;
                    }
                case "Painted Lines":
                    plan.Pieces.Add(new WalkwayPiece { Role = "line", Pts = q(0, len, -w / 2, -w / 2 + Line) });
                    plan.Pieces.Add(new WalkwayPiece { Role = "line", Pts = q(0, len, w / 2 - Line, w / 2) });
                    plan.PaintM2 = 2 * len * Line / 1e6;
                    plan.Word = "two painted lines";
                    break;
                case "Raised Table":
                    // The table outline takes a ramp of 1500 on each side of the width, so at 2400
                    // wide it is 5400 across; TableM2 uses that full width.
                    plan.Pieces.Add(new WalkwayPiece { Role = "table", Pts = q(0, len, -w / 2 - Ramp, w / 2 + Ramp) });
                    plan.Pieces.Add(new WalkwayPiece { Role = "tabletop", Pts = q(0, len, -w / 2, w / 2) });
                    plan.TableM2 = len * (w + 2 * Ramp) / 1e6;
                    // Tables and flush crossings report an opening as wide as the crossing, which
                    // the checks compare with 1400 mm; zebras and lines report none.
                    plan.OpeningMm = w;
                    plan.Word = "a raised table, " + plan.TableM2.ToString("0.00", Inv) + " m²";
                    break;
                // Any kind not named above, including unknown words, is drawn flush and paved.
                default:
                    plan.Pieces.Add(new WalkwayPiece { Role = "flush", Pts = q(0, len, -w / 2, w / 2) });
                    plan.OpeningMm = w;
                    plan.Word = "flush, paved across";
                    break;
            }
            // Every piece is straight-sided: one zero bulge per point keeps Bulges as long as Pts.
            foreach (WalkwayPiece pc in plan.Pieces)
            {
                foreach (LayPt p in pc.Pts)
                {
                    pc.Bulges.Add(0);
                }
            }
            return plan;
        }

        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    }
}
