/*
 * Seeds the library's marker kinds as usages and turns a marker into tagged words and back. It
 * judges a marker against the xref it was given by mapping its local point through the xref's
 * affine transform, then phrases that verdict. It also reads a build-up's layers to decide whether
 * water passes and which layer stops it, and maps layout roles to usage ids. It holds the flat
 * site geometry (plot, buildings, areas, crowns, zones) that SiteInput.Scaled copies in one pass
 * through each part's own Scaled. Nothing here keeps state between calls except the static id
 * fields and the role table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.SiteUse
{
    /// <summary>The kinds of marker the library offers, each as a usage.</summary>
    public static class MarkerKinds
    {
        /// <summary>
        /// Builds a new list on each call, so callers may change it freely; each usage's Sort is
        /// its position in the order of the k calls below, 0 for Entrance up to 6 for Car Park
        /// Entry.
        /// </summary>
        public static List<Usage> All()
        {
            List<Usage> seed = new List<Usage>();
            // Reads seed.Count before the Add, so the first usage gets Sort 0; the Id uses the
            // same pool and name as the static fields below, which is how those fields match these
            // entries.
            Action<string, string, string> k = delegate (string name, string code, string note)
            {
                seed.Add(new Usage {
                    Id = UsageSeed.IdOf("mk", name), Pool = "mk", Name = name, Code = code,
                    Colour = "#9AA3AD",
                    OfferedTo = new List<string> { "Marker" }, Note = note,
                    Source = "", Sort = seed.Count, Origin = "library" });
            };
            k("Entrance", "EN", "bins, seats, a security light, a clear space");
            k("Gate", "GA", "a 3.1 m check on a fire route");
            k("Drop-off", "DO", "a step-free walk to each Entrance");
            k("Bus Stop", "BS", "a bin and a seat within a walk");
            k("Fire Hydrant", "FH", "nothing planted or fixed within 1 m");
            k("Service Door", "SD", "kept clear of seats");
            k("Car Park Entry", "CE", "a Vehicular surface reaches it");
            return seed;
        }

        /// <summary>A usage name as one word: its letters and digits only, the first of each run upper-cased.</summary>
        public static string Keyword(string name)
        {
            // Drops every character that is not a letter or digit and upper-cases the first of
            // each run, leaving the rest as written: "drop-off area" gives "DropOffArea", and
            // "FIRE hydrant" gives "FIREHydrant".
            StringBuilder key = new StringBuilder();
            bool first = true;
            // A null name reads as empty, so the result is "".
            string n = name ?? "";
            for (int i = 0; i < n.Length; i++)
            {
                char c = n[i];
                if (!char.IsLetterOrDigit(c)) { first = true; continue; }
                key.Append(first ? char.ToUpperInvariant(c) : c);
                first = false;
            }
            return key.ToString();
        }

        /// <summary>
        /// Each name must be spelt exactly as in All, or the id will not match the seeded usage.
        /// </summary>
        public static readonly string Entrance    = UsageSeed.IdOf("mk", "Entrance");
        public static readonly string Gate        = UsageSeed.IdOf("mk", "Gate");
        public static readonly string DropOff     = UsageSeed.IdOf("mk", "Drop-off");
        public static readonly string BusStop     = UsageSeed.IdOf("mk", "Bus Stop");
        public static readonly string Hydrant     = UsageSeed.IdOf("mk", "Fire Hydrant");
        public static readonly string ServiceDoor = UsageSeed.IdOf("mk", "Service Door");
        public static readonly string CarParkEntry = UsageSeed.IdOf("mk", "Car Park Entry");
    }
    /// <summary>A marker's own words on the drawing: its id, usage, name, xref and local points.</summary>
    public sealed class MarkerRecord
    {
        public const string App = "LS_MARK";
        /// <summary>
        /// L2x and L2y count only while HasL2 is set; Words writes them and LocalMiddle uses them
        /// only then.
        /// </summary>
        public double Lx, Ly, L2x, L2y;
        public bool HasL2;
        /// <summary>
        /// The "R" format under the invariant culture writes a double that parses back to the same
        /// value on any machine, which Pair relies on.
        /// </summary>
        static string R(double v) { return v.ToString("R", Inv); }
        /// <summary>
        /// Writes MK first, then the usage tag words, then N, X, XH and L, and adds L2, NH and J
        /// only when they have a value; with no usage id, Encode is given an empty list.
        /// </summary>
        public List<string> Words()
        {
            List<string> w = new List<string> { "MK:" + Id };
            w.AddRange(UsageTag.Encode(string.IsNullOrEmpty(UsageId) ? new List<string>() : new List<string> { UsageId }));
            w.Add("N:" + Name);
            w.Add("X:" + Xref);
            w.Add("XH:" + XrefHandle);
            w.Add("L:" + R(Lx) + "," + R(Ly));
            if (HasL2) w.Add("L2:" + R(L2x) + "," + R(L2y));
            if (!string.IsNullOrEmpty(Nested)) w.Add("NH:" + Nested);
            if (!string.IsNullOrEmpty(JobId)) w.Add("J:" + JobId);
            return w;
        }
        /// <summary>
        /// Needs exactly two comma-separated numbers: "3.5,-2" gives (3.5, -2) and true, while
        /// "1,2,3" or "a,2" gives false, and callers then keep the record's own values.
        /// </summary>
        static bool Pair(string s, out double x, out double y)
        {
            x = y = 0;
            string[] p = (s ?? "").Split(',');
            return p.Length == 2 && double.TryParse(p[0], System.Globalization.NumberStyles.Float, Inv, out x) && double.TryParse(p[1], System.Globalization.NumberStyles.Float, Inv, out y);
        }
        /// <summary>
        /// Returns null for null words or when no word starts with MK:; the first MK word gives the
        /// id, and for the other prefixes a later word overwrites an earlier one.
        /// </summary>
        public static MarkerRecord Parse(IEnumerable<string> words)
        {
            if (words == null) return null;
            List<string> ws = words.Where(w => w != null).ToList();
            MarkerRecord r = null;
            foreach (string s0 in ws) if (s0.StartsWith("MK:", StringComparison.Ordinal)) { r = new MarkerRecord { Id = s0.Substring(3) }; break; }
            if (r == null) return null;
            // The usage id is the first one the tag words decode to, or "" when none decode.
            List<string> us = UsageTag.Decode(ws);
            r.UsageId = us.Count > 0 ? us[0] : "";
            foreach (string s in ws)
            {
                if (s.StartsWith("N:", StringComparison.Ordinal)) { r.Name = s.Substring(2); continue; }
                // Each prefix ends in its colon, so "XH:" never matches "X:" here, nor "L2:" "L:",
                // nor "NH:" "N:", and the order of these checks does not matter.
                if (s.StartsWith("XH:", StringComparison.Ordinal)) { r.XrefHandle = s.Substring(3); continue; }
                if (s.StartsWith("X:", StringComparison.Ordinal)) { r.Xref = s.Substring(2); continue; }
                // An L2 word that fails to parse leaves HasL2 false, so the marker stays a single
                // point.
                if (s.StartsWith("L2:", StringComparison.Ordinal)) { double x2, y2; if (Pair(s.Substring(3), out x2, out y2)) { r.L2x = x2; r.L2y = y2; r.HasL2 = true; } continue; }
                if (s.StartsWith("L:", StringComparison.Ordinal)) { double x, y; if (Pair(s.Substring(2), out x, out y)) { r.Lx = x; r.Ly = y; } continue; }
                if (s.StartsWith("NH:", StringComparison.Ordinal)) { r.Nested = s.Substring(3); continue; }
                if (s.StartsWith("J:", StringComparison.Ordinal)) { r.JobId = s.Substring(2); continue; }
            }
            return r;
        }
        /// <summary>
        /// With L at (0,0) and L2 at (4,2) this gives (2,1); Judge maps Lx, Ly rather than this
        /// middle.
        /// </summary>
        public LayPt LocalMiddle { get { return HasL2 ? new LayPt((Lx + L2x) / 2, (Ly + L2y) / 2) : new LayPt(Lx, Ly); } }
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        public MarkerRecord() { }
        /// <summary>
        /// Every text field starts as "", so a parsed record missing a word holds an empty string,
        /// not null.
        /// </summary>
        public string Id = "", UsageId = "", Name = "", Xref = "", XrefHandle = "", Nested = "", JobId = "";
    }
    /// <summary>A 2D affine transform, the shape an xref's insert matrix takes once its Z column is set aside.</summary>
    public struct Affine2
    {
        /// <summary>
        /// Maps (x, y) to (A·x + B·y + C, D·x + E·y + F); C and F are the move.
        /// </summary>
        public double A, B, C, D, E, F;
        public static Affine2 Identity { get { return new Affine2 { A = 1, E = 1 }; } }
        public static Affine2 Move(double dx, double dy) { return new Affine2 { A = 1, E = 1, C = dx, F = dy }; }
        /// <summary>
        /// Turns counter-clockwise by deg, scales evenly and then moves: at 90° and scale 2, (1,0)
        /// goes to (dx, 2 + dy).
        /// </summary>
        public static Affine2 Turn(double deg, double scale, double dx, double dy)
        {
            double r = deg * Math.PI / 180.0, cs = Math.Cos(r) * scale, sn = Math.Sin(r) * scale;
            return new Affine2 { A = cs, B = -sn, C = dx, D = sn, E = cs, F = dy };
        }
        public LayPt Apply(LayPt p) { return new LayPt(A * p.X + B * p.Y + C, D * p.X + E * p.Y + F); }
        /// <summary>
        /// Fails when the linear part's determinant is under 1e-15, leaving inv as Identity;
        /// otherwise the linear part is inverted by its adjugate over det, and the move is undone
        /// through that inverse: Move(3,4) inverts to Move(-3,-4).
        /// </summary>
        public bool Invert(out Affine2 inv)
        {
            inv = Identity;
            double det = A * E - B * D;
            if (Math.Abs(det) < 1e-15) return false;
            inv = new Affine2 { A = E / det, B = -B / det, D = -D / det, E = A / det };
            inv.C = -(inv.A * C + inv.B * F);
            inv.F = -(inv.D * C + inv.E * F);
            return true;
        }
    }
    /// <summary>What the drawing says of the xref a marker was given. One object, so the judgement below stays a pure function.</summary>
    public sealed class XrefState
    {
        /// <summary>
        /// Both start false, so a fresh state with nothing set judges as Gone.
        /// </summary>
        public bool Found, Loaded;
        public Affine2 Transform = Affine2.Identity;
        /// <summary>Whether the marker's named line is still there; null where that is not asked.</summary>
        public bool? NestedThere;
        /// <summary>How far that line has moved inside the drawing, NaN where it was not measured.</summary>
        public double NestedOff = double.NaN;
    }
    public static class MarkerJudge
    {
        /// <summary>
        /// Checks run in this order, and the first that holds decides: no record, no state or xref
        /// not found gives Gone, then Unloaded, LineGone, and LineMoved beyond tolLocal. Only then
        /// is shouldBe the mapped local point; until that step it stays at at. With Transform
        /// Move(10,0), L (1,1), at (11,1.5) and tol 0.1, shouldBe is (11,1), 0.5 away, so the
        /// result is Moved; a distance equal to tol is still OnIt.
        /// </summary>
        public static MarkerVerdict Judge(MarkerRecord m, XrefState s, LayPt at, double tol, double tolLocal, out LayPt shouldBe)
        {
            shouldBe = at;
            if (m == null || s == null || !s.Found) return MarkerVerdict.Gone;
            if (!s.Loaded) return MarkerVerdict.Unloaded;
            if (s.NestedThere.HasValue && !s.NestedThere.Value) return MarkerVerdict.LineGone;
            if (!double.IsNaN(s.NestedOff) && s.NestedOff > tolLocal) return MarkerVerdict.LineMoved;
            shouldBe = s.Transform.Apply(new LayPt(m.Lx, m.Ly));
            return (shouldBe - at).Length > tol ? MarkerVerdict.Moved : MarkerVerdict.OnIt;
        }
        /// <summary>
        /// Uses "their drawing" when the record is null or has no xref name; without len, Moved
        /// prints two decimals in the invariant culture, such as 0.50. OnIt, and any verdict not
        /// listed, gives "".
        /// </summary>
        public static string Words(MarkerVerdict v, MarkerRecord m, double moved, Func<double, string> len)
        {
            string who = string.IsNullOrEmpty(m?.Xref) ? "their drawing" : m.Xref;
            switch (v)
            {
                case MarkerVerdict.Moved:     return who + " moved: the point stands " + (len == null ? moved.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : len(moved)) + " from the marker";
                case MarkerVerdict.Unloaded:  return who + " is unloaded: the marker stands as it was, not judged";
                case MarkerVerdict.Gone:      return who + " is no longer in this drawing";
                case MarkerVerdict.LineGone:  return "the line it was snapped on is gone from " + who;
                case MarkerVerdict.LineMoved: return "the line it was snapped on moved inside " + who;
                default:                      return "";
            }
        }
    }
    /// <summary>What a build-up says of a surface: whether water passes every layer, and which layer seals it; and the usage a role names.</summary>
    public static class SiteFacts
    {
        // Items are skipped; every other layer must let water through, and at least one must be there.
        public static bool Permeable(IList<BuildUpLayer> layers, Func<string, string, BuildUpMaterial> find)
        {
            // Null arguments, a layer find cannot resolve or throws on, or a build-up of items
            // only all give false; layers [gravel that passes, an item, concrete that seals] stop
            // at the concrete.
            if (layers == null || find == null) return false;
            int shots = 0;
            foreach (BuildUpLayer L in layers)
            {
                if (L == null || L.IsItem) continue;
                BuildUpMaterial m = null; try { m = find(L.MaterialId, L.Name); } catch { m = null; }
                if (m == null || !m.LetsWater) return false;
                shots++;
            }
            return shots > 0;
        }

        /// <summary>
        /// Gives the first sealing layer's own name, else its material's name, else "a layer"; ""
        /// when every counted layer passes; null for null arguments or no counted layer. So ""
        /// comes back exactly when Permeable is true.
        /// </summary>
        public static string Sealer(IList<BuildUpLayer> layers, Func<string, string, BuildUpMaterial> find)
        {
            if (layers == null || find == null) return null;
            int shots = 0;
            foreach (BuildUpLayer L in layers)
            {
                if (L == null || L.IsItem) continue;
                BuildUpMaterial m = null; try { m = find(L.MaterialId, L.Name); } catch { m = null; }
                if (m == null || !m.LetsWater)
                {
                    string name = !string.IsNullOrWhiteSpace(L.Name) ? L.Name : (m == null ? "a layer" : (m.Name ?? "a layer"));
                    return name;
                }
                shots++;
            }
            return shots > 0 ? "" : null;
        }

        /// <summary>
        /// Keys match by ordinal, so case counts, and "Bay" finds nothing; several roles share one
        /// usage id.
        /// </summary>
        static readonly Dictionary<string, string> Roles = new Dictionary<string, string>(StringComparer.Ordinal) {
            { "bay", UsageSeed.IdOf("hs","Car Parking Bay") }, { "ev", UsageSeed.IdOf("hs","Car Parking Bay") },
            { "fam", UsageSeed.IdOf("hs","Car Parking Bay") }, { "par", UsageSeed.IdOf("hs","Car Parking Bay") },
            { "acc", UsageSeed.IdOf("hs","Accessible Parking Bay") }, { "zone", UsageSeed.IdOf("hs","Accessible Parking Bay") },
            { "aisle", UsageSeed.IdOf("hs","Vehicular Carriageway") }, { "entry", UsageSeed.IdOf("hs","Vehicular Carriageway") },
            { "ring", UsageSeed.IdOf("hs","Vehicular Carriageway") }, { "turn", UsageSeed.IdOf("hs","Vehicular Carriageway") },
            { "walkway", UsageSeed.IdOf("hs","Pedestrian Footway") },
        };

        // A role outside this table, or none, names no usage.
        public static string RoleUsage(string role, bool walkway = false)
        {
            // A walkway with any role reads as footway.
            if (walkway) return string.IsNullOrEmpty(role) ? "" : UsageSeed.IdOf("hs", "Pedestrian Footway");
            // Null is checked first, because a Dictionary lookup with a null key throws.
            string u; return role != null && Roles.TryGetValue(role, out u) ? u : "";
        }
    }
    /// <summary>A closed flat shape: whole loops, outer then holes.</summary>
    public sealed class SiteShape
    {
        /// <summary>
        /// The first loop is the outline and any after it are holes; points are taken as given,
        /// without being checked or closed.
        /// </summary>
        public List<List<LayPt>> Loops = new List<List<LayPt>>();
        public SiteShape() { }
        public SiteShape(params List<LayPt>[] loops) { Loops.AddRange(loops); }
        /// <summary>
        /// With x0 &lt; x1 and y0 &lt; y1 the corners run counter-clockwise from the lower left.
        /// </summary>
        public static SiteShape Rect(double x0, double y0, double x1, double y1)
        {
            return new SiteShape(new List<LayPt> { new LayPt(x0, y0), new LayPt(x1, y0), new LayPt(x1, y1), new LayPt(x0, y1) });
        }
        /// <summary>
        /// Subtracts nothing geometrically: it appends the hole's loops, its own holes included, to
        /// a new list that holds the same loop lists, so editing a point list in one shape shows in
        /// the other.
        /// </summary>
        public SiteShape Minus(SiteShape hole)
        {
            SiteShape r = new SiteShape();
            r.Loops.AddRange(Loops);
            if (hole != null) r.Loops.AddRange(hole.Loops);
            return r;
        }
        public SiteShape Scaled(double k)
        {
            SiteShape r = new SiteShape();
            // Scales about the origin into new point lists, so the source shape is left as it was.
            foreach (List<LayPt> lp in Loops) r.Loops.Add(lp.Select(p => new LayPt(p.X * k, p.Y * k)).ToList());
            return r;
        }
        /// <summary>
        /// Starts inverted, so Empty reads true until Box has found at least one point.
        /// </summary>
        internal double X0 = double.MaxValue, Y0 = double.MaxValue, X1 = double.MinValue, Y1 = double.MinValue;
        /// <summary>
        /// Must run again after Loops change, since Empty reads these bounds and not the loops
        /// themselves.
        /// </summary>
        internal void Box()
        {
            X0 = Y0 = double.MaxValue; X1 = Y1 = double.MinValue;
            foreach (var lp in Loops) foreach (LayPt q in lp)
            {
                X0 = Math.Min(X0, q.X); Y0 = Math.Min(Y0, q.Y);
                X1 = Math.Max(X1, q.X); Y1 = Math.Max(Y1, q.Y);
            }
        }
        internal bool Empty { get { return Loops.Count == 0 || X1 < X0; } }
    }
    /// <summary>A closed flat shape with the surface it stands for: soft or hard, permeable or not, and its usage.</summary>
    public sealed class SiteArea
    {
        /// <summary>
        /// MemberwiseClone copies the flags and strings; the shape alone is replaced by a scaled
        /// copy, so the original area's geometry stays unchanged.
        /// </summary>
        public SiteArea Scaled(double k)
        {
            SiteArea a = (SiteArea)MemberwiseClone();
            a.Shape = Shape == null ? null : Shape.Scaled(k);
            return a;
        }
        public SiteShape Shape;
        public bool Soft, Permeable, RoleOnly;
        public string UsageId = "", RoleUsageId = "", Key = "";
        public SiteArea() { }
    }
    /// <summary>A circle of foliage. Diameter in plot units, so a scaled geometry carries its own size.</summary>
    public sealed class SiteCrown
    {
        public SiteCrown() { }
        public SiteCrown(double x, double y, double diameter) { At = new LayPt(x, y); Diameter = diameter; }
        /// <summary>
        /// The diameter scales with the centre: k = 0.001 turns a 5000 crown into 5.
        /// </summary>
        public SiteCrown Scaled(double k) { return new SiteCrown(At.X * k, At.Y * k, Diameter * k); }
        public LayPt At;
        public double Diameter;
    }
    /// <summary>A zone of the site with its usage, measured on its own.</summary>
    public sealed class SiteZone
    {
        public SiteZone Scaled(double k) { return new SiteZone { Shape = Shape == null ? null : Shape.Scaled(k), UsageId = UsageId, Key = Key }; }
        public SiteShape Shape;
        public string UsageId = "", Key = "";
    }
    public sealed class SiteInput
    {
        /// <summary>
        /// Every list must be non-null, since Select on a null list throws; each part is rebuilt by
        /// its own Scaled.
        /// </summary>
        public SiteInput Scaled(double k)
        {
            return new SiteInput {
                Plot = Plot == null ? null : Plot.Scaled(k),
                Buildings = Buildings.Select(b => b.Scaled(k)).ToList(),
                Areas = Areas.Select(a => a.Scaled(k)).ToList(),
                Crowns = Crowns.Select(c => c.Scaled(k)).ToList(),
                Zones = Zones.Select(z => z.Scaled(k)).ToList() };
        }
        public SiteShape Plot;
        public List<SiteShape> Buildings = new List<SiteShape>();
        public List<SiteArea> Areas = new List<SiteArea>();
        public List<SiteCrown> Crowns = new List<SiteCrown>();
        public List<SiteZone> Zones = new List<SiteZone>();
    }
    public sealed class SiteZoneFigure
    {
        public double Ours, Whole;
        public string UsageId = "", Key = "";
    }
    public sealed class SiteResult
    {
        public bool NoPlot;
        public double Plot;
        public double Building;
        public double Open, Soft, Hard, Paving, Permeable, Shade;
        /// <summary>Each usage's figure, by usage id.</summary>
        public Dictionary<string, double> ByUsage = new Dictionary<string, double>(StringComparer.Ordinal);
        public List<SiteZoneFigure> Zones = new List<SiteZoneFigure>();
        /// <summary>
        /// A whole of zero or less gives 0 rather than dividing; 25 of 200 gives 12.5.
        /// </summary>
        public static double Pct(double part, double whole) { return whole > 0 ? part / whole * 100.0 : 0; }
        /// <summary>The area a target wants, less the area there already is, never below nought.</summary>
        public static double Short(double figure, double target, double whole) { return Math.Max(0, target * whole - figure); }
    }
}
