using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Where the key plan's site stands, and which pieces of it each plan has drawing on.
    /// </summary>
    public static class SheetSite
    {
        // === The box around the drawn items, and the boundary it draws. ===

        /// <summary>
        /// The box around the spots, each widened by its own radius. False when there is no usable
        /// spot, so the caller can refuse rather than fit a zero-size rectangle. A side shorter
        /// than one unit is widened to one.
        /// </summary>
        public static bool Box(IEnumerable<Spot> spots, out double x0, out double y0, out double x1, out double y1)
        {
            // Start the box inside out, so the first usable spot sets every side and any later one
            // can only widen it.
            x0 = y0 = 1e300;
            x1 = y1 = -1e300;
            bool any = false;
            foreach (var s in spots ?? new List<Spot>())
            {
                // A spot with a NaN coordinate would turn every Min and Max into NaN, so it is
                // left out rather than let it spoil the box.
                if (s == null || double.IsNaN(s.X) || double.IsNaN(s.Y)) continue;
                // A negative radius counts as zero, so a spot can never shrink the box below its
                // own centre.
                double r = Math.Max(0.0, s.R);
                x0 = Math.Min(x0, s.X - r); x1 = Math.Max(x1, s.X + r);
                y0 = Math.Min(y0, s.Y - r); y1 = Math.Max(y1, s.Y + r);
                any = true;
            }
            // With no usable spot the sentinels would still stand, so the sides are zeroed before
            // the caller sees them.
            if (!any) { x0 = y0 = x1 = y1 = 0.0; return false; }
            // A single point or a row of spots on one line gives a zero-width side; widening by
            // half a unit each way makes it exactly one unit, still centred. A spot at x = 5 with
            // radius 0 gives 4.5 to 5.5.
            if (x1 - x0 < 1.0) { x0 -= 0.5; x1 += 0.5; }
            if (y1 - y0 < 1.0) { y0 -= 0.5; y1 += 0.5; }
            return true;
        }

        /// <summary>The four corners of an axis-aligned box, in the order a sheet boundary reads them.</summary>
        public static List<double[]> Outline(double x0, double y0, double x1, double y1)
        {
            // Counter-clockwise from the lower left: lower left, lower right, upper right, upper
            // left.
            return new List<double[]> { new[] { x0, y0 }, new[] { x1, y0 }, new[] { x1, y1 }, new[] { x0, y1 } };
        }

        // === The boundaries the site is fitted to. ===

        /// <summary>
        /// The site fitted to the given box and the cut centred on it.
        /// </summary>
        public static SheetSet.FitResult FitToBox(SheetSet.KeyPlan kp, double x0, double y0, double x1, double y1)
        {
            // The site is fitted first; the cut is centred and counted only once the fit is
            // accepted.
            var r = SheetSet.FitToSite(kp, Outline(x0, y0, x1, y1), 1.0);
            // A refused fit goes back untouched, leaving the cut and SiteFrom as they were.
            if (r.Refused != null) return r;
            SheetSet.CentreOnSite(kp);
            r.Kept = SheetSet.CutCount(kp);
            // Marks that the site came from the drawn items rather than a drawn boundary.
            kp.SiteFrom = "items";
            return r;
        }

        /// <summary>
        /// The outline of the box the spots come to, measured along the axes of a UCS turned by
        /// ``ucsDeg`` and given back in world coordinates. Null when there is no usable spot.
        /// </summary>
        public static List<double[]> BoxOutline(IEnumerable<Spot> spots, double ucsDeg)
        {
            // The spots are turned by minus the UCS angle, into the UCS's own axes, so the box is
            // square to the UCS rather than to world.
            double a = ucsDeg * Math.PI / 180.0, ca = Math.Cos(a), sa = Math.Sin(a);
            var us = new List<Spot>();
            foreach (var s in spots ?? new List<Spot>())
                if (s != null && !double.IsNaN(s.X) && !double.IsNaN(s.Y))
                    us.Add(new Spot { Plan = s.Plan, X = s.X * ca + s.Y * sa, Y = -s.X * sa + s.Y * ca, R = s.R });
            double x0, y0, x1, y1;
            // Box does the NaN and empty checks again on the turned spots, and its one-unit
            // minimum is taken in UCS units.
            if (!Box(us, out x0, out y0, out x1, out y1)) return null;
            var o = new List<double[]>();
            foreach (var c in Outline(x0, y0, x1, y1))
                o.Add(new[] { c[0] * ca - c[1] * sa, c[0] * sa + c[1] * ca });
            return o;
        }

        /// <summary>
        /// The site fitted around the box the drawn items come to in the turned UCS, and the cut
        /// centred on it. Refused when no item is drawn.
        /// </summary>
        public static SheetSet.FitResult FitToItems(SheetSet.KeyPlan kp, IEnumerable<Spot> spots, double ucsDeg)
        {
            var outline = BoxOutline(spots, ucsDeg);
            // Checked before the UCS angle is stored, so a refusal leaves the key plan untouched.
            if (outline == null)
                return new SheetSet.FitResult { Refused = "No suite item is drawn in the project's drawings yet, so there is no box to fit." };
            // The angle is kept before fitting, so the frames cut from this site line up with the
            // box just measured.
            var oldAngle = kp.UcsAngle;
            kp.UcsAngle = ucsDeg;
            var r = SheetSet.FitToSite(kp, outline, 1.0);
            if (r.Refused != null) { kp.UcsAngle = oldAngle; return r; }
            SheetSet.CentreOnSite(kp);
            r.Kept = SheetSet.CutCount(kp);
            kp.SiteFrom = "items";
            return r;
        }

        // === Which pieces each plan has drawing on. ===

        /// <summary>
        /// Whether a spot's circle reaches the frame, the frame turned by its own angle.
        /// </summary>
        public static bool On(SheetSet.Frame f, Spot s)
        {
            if (f == null || s == null) return false;
            // The spot is turned by minus the frame's angle about the frame's centre, so the frame
            // can be tested as an axis-aligned box.
            double a = -f.A * Math.PI / 180.0, ca = Math.Cos(a), sa = Math.Sin(a);
            double dx = s.X - f.Cx, dy = s.Y - f.Cy;
            double px = dx * ca - dy * sa, py = dx * sa + dy * ca;
            // How far the spot lies outside the half width and half height on each axis, zero when
            // it is within that axis.
            double ox = Math.Max(0.0, Math.Abs(px) - f.W / 2.0), oy = Math.Max(0.0, Math.Abs(py) - f.H / 2.0);
            double r = Math.Max(0.0, s.R);
            // The circle reaches the frame when its distance to the nearest edge is at most its
            // radius. The 1e-9 lets a circle that only touches the edge count despite rounding.
            return ox * ox + oy * oy <= r * r + 1e-9;
        }

        /// <summary>The numbers of the pieces each plan has a spot on, keyed by plan name.</summary>
        public static Dictionary<string, List<int>> PiecesByPlan(SheetSet.KeyPlan kp, IEnumerable<Spot> spots)
        {
            // Plan names are matched without regard to case, here and in the lookups that read
            // this dictionary.
            var by = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            var frames = SheetSet.Frames(kp);
            var ss = (spots ?? new List<Spot>()).Where(s => s != null && !string.IsNullOrWhiteSpace(s.Plan)).ToList();
            foreach (var f in frames)
                foreach (var p in ss.Where(s => On(f, s)).Select(s => s.Plan.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    List<int> ns;
                    // A plan gets an entry only when one of its spots reaches a frame, so a plan
                    // with no drawing on any piece is absent rather than empty.
                    if (!by.TryGetValue(p, out ns)) by[p] = ns = new List<int>();
                    // Numbers come in the order Frames gives them, not sorted; First takes Min for
                    // that reason.
                    ns.Add(f.I);
                }
            return by;
        }

        /// <summary>How many of the set's sheets the supplied plans hold, for the line beside Cut.</summary>
        public static int SheetCount(Dictionary<string, List<int>> byPlan, IEnumerable<string> plans)
        {
            int n = 0;
            foreach (var p in plans ?? new List<string>())
            {
                List<int> ns;
                // A plan named twice in the list is counted twice.
                if (byPlan != null && p != null && byPlan.TryGetValue(p, out ns)) n += ns.Count;
            }
            return n;
        }

        /// <summary>The first plan that has a piece, and its lowest piece number.</summary>
        public static bool First(Dictionary<string, List<int>> byPlan, IEnumerable<string> plans, out string plan, out int piece)
        {
            plan = null; piece = 0;
            foreach (var p in plans ?? new List<string>())
            {
                List<int> ns;
                // The order of ``plans`` decides which plan is first, not the order of the
                // dictionary.
                if (byPlan != null && p != null && byPlan.TryGetValue(p, out ns) && ns.Count > 0) { plan = p; piece = ns.Min(); return true; }
            }
            return false;
        }

        /// <summary>"N piece/pieces" with the noun counted.</summary>
        public static string Count(int n, string one, string many)
        {
            // Zero takes the plural: "0 pieces".
            return n.ToString(CultureInfo.InvariantCulture) + " " + (n == 1 ? one : many);
        }

        /// <summary>The pieces line: the count, then the rows and columns.</summary>
        public static string PiecesWords(int n, int rows, int cols)
        {
            return Count(n, "piece", "pieces") + " · " + Count(rows, "row", "rows") + " × " + Count(cols, "column", "columns");
        }

        /// <summary>
        /// The sheet line: how many sheets the ticked plans hold, each plan with its count, and
        /// how many ticked plans have no drawing on the pieces.
        /// </summary>
        public static string SheetsLine(Dictionary<string, List<int>> byPlan, IList<string> plans, int pieces)
        {
            plans = plans ?? new List<string>();
            var held = new List<string>();
            int all = 0, nosheet = 0;
            foreach (var p in plans)
            {
                List<int> ns;
                if (byPlan != null && p != null && byPlan.TryGetValue(p, out ns) && ns.Count > 0)
                {
                    // Each entry reads "Planting 3", where 3 is the number of pieces that plan has
                    // drawing on.
                    held.Add(p + " " + ns.Count);
                    all += ns.Count;
                }
                else
                    nosheet++;
            }
            // The article follows the key plan's piece count, not the count of any plan: "the
            // piece" only when there is exactly one.
            string piecesWord = pieces == 1 ? "the piece" : "the pieces";
            if (held.Count == 0)
                return "No sheet yet: none of the " + Count(plans.Count, "ticked plan", "ticked plans")
                    + " has drawing on " + piecesWord + ".";
            string line = Count(all, "sheet", "sheets") + ": " + string.Join(" · ", held.ToArray());
            if (nosheet > 0)
                line += " · " + (nosheet == 1 ? "the other plan has" : "the other " + nosheet.ToString(CultureInfo.InvariantCulture)
                    + " plans have") + " no drawing on " + piecesWord + ", so no sheet";
            return line;
        }

        // === From the drawing inventory to spots. ===

        /// <summary>
        /// One spot for every position noted in each row's handles, on the plan ``planOf`` names
        /// for the row's drawing and category, scaled by ``mmPerUnit``. Rows no plan is named for
        /// are skipped.
        /// </summary>
        public static List<Spot> FromRows(IEnumerable<DrawingCountRow> rows, Func<string, string, string> planOf, double mmPerUnit)
        {
            var spots = new List<Spot>();
            // A zero or negative scale would collapse or mirror every spot, so it falls back to
            // one unit per unit.
            double scale = mmPerUnit > 0.0 ? mmPerUnit : 1.0;
            foreach (var r in rows ?? new List<DrawingCountRow>())
            {
                if (r == null || string.IsNullOrWhiteSpace(r.Handles)) continue;
                string plan = null;
                // A failing plan lookup skips that row rather than stopping the whole inventory.
                try { plan = planOf != null ? planOf(r.Path, r.Category) : null; }
                catch { plan = null; }
                if (string.IsNullOrWhiteSpace(plan)) continue;
                foreach (var kv in XrefPaths.Positions(r.Handles))
                {
                    var p = kv.Value;
                    // A position with no Y is skipped; a third number, when present, is the reach,
                    // scaled like the coordinates.
                    if (p == null || p.Length < 2) continue;
                    spots.Add(new Spot { Plan = plan, X = p[0] * scale, Y = p[1] * scale, R = (p.Length > 2 ? p[2] : 0.0) * scale, Drawing = r.Path ?? "" });
                }
            }
            return spots;
        }

        // === One category, one plan. ===
        //
        // The drawing's category if a plan has that name; failing which, the first word of the
        // item's category path that is a plan; failing that, the plan for the broad bucket the
        // item's category falls in.

        public static string PlanFor(string drawingCategory, string itemCategory, IEnumerable<string> plans)
        {
            var list = (plans ?? new List<string>()).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
            // Matching trims both sides and ignores case, but returns the plan as listed, so
            // callers get the plan's own spelling.
            Func<string, string> find = w => list.FirstOrDefault(p => string.Equals(p.Trim(), (w ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            string d = find(drawingCategory);
            if (d != null) return d;
            // The category path splits on any of these marks, so "Soft ▸ Trees" and "Soft/Trees"
            // give the same words; the first word that is a plan wins.
            foreach (var w in (itemCategory ?? "").Split(new[] { '▸', '>', '/', '\\', '|' }, StringSplitOptions.RemoveEmptyEntries))
            { string p = find(w); if (p != null) return p; }
            // An empty item category stops here, so a missing category never falls into the
            // Hardscape bucket.
            if (string.IsNullOrWhiteSpace(itemCategory)) return null;
            switch (Domain.FromRoot(itemCategory))
            {
                case "soft": return find("Softscape");
                case "light": return find("Lighting");
                case "furn": return find("Furniture");
                // Any bucket not named above, including an unknown one, goes to Hardscape; null
                // when no plan has that name.
                default: return find("Hardscape");
            }
        }

        /// <summary>A drawn item's place, reach and plan.</summary>
        public sealed class Spot
        {
            public double X, Y, R;
            public string Plan = "";
            public string Drawing = "";
        }
    }
}
