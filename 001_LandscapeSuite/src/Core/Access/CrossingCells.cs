/*
 * Holds the settings of one pedestrian crossing in millimetres and moves them between a car park
 * profile, a JSON text and a worded list of differences. FromProfile starts from the field
 * defaults and takes only positive profile lengths. FromJson starts from a copy of given defaults
 * and lets Read overwrite whatever keys the text holds, the same keys ToJson writes. Read and
 * FromProfile keep Paint to a known word through PaintOf, and Read keeps End to a known word
 * through EndOf. Changes compares two sets of cells on width, type and end, then only on the
 * fields the current type lays, within 0.01 mm.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using LandscapeSuite.Core.CarParks;

namespace LandscapeSuite.Core.Access
{
    /// <summary>
    /// What a pedestrian crossing is, before it is laid. Lengths in
    /// <b>millimetres</b>.
    /// </summary>
    public sealed class CrossingCells
    {
        public CrossingType Type = CrossingType.Zebra;
        public double WidthMm = 2400;   // the walked width of the crossing

        // Zebra: bars across the walked width.
        public double BarMm = 500;
        public double BarGapMm = 500;

        // Painted lines: two lines along the walked way, dashes.
        public double LineMm = 120;
        public double DashMm = 600;
        public double DashGapMm = 300;
        public string Paint = "White";   // zebra and lines

        // Raised table: ramps leaning with the traffic, a surface across.
        public double RampMm = 1500;
        public double HeightMm = 100;

        // Paved crossings, and the tactile run at their ends.
        public bool Tactile = true;
        public double TactileMm = 600;
        /// <summary>
        /// Changes compares these keys but reports the names, so a new name under the same key
        /// counts as no change.
        /// </summary>
        public string SurfaceKey = "";
        public string SurfaceName = "";
        public string TactileKey = "";
        public string TactileName = "";

        /// <summary>
        /// Where the path leaves a raised island — <see cref="CrossingCells.EndKerbCut"/>
        /// or <see cref="CrossingCells.EndCutThrough"/>. Blank for a crossing with
        /// no definite end. An END, not a type: a kerb cut carries whatever type
        /// the path does.
        /// </summary>
        public string End = "";

        /// <summary>"kerbcut" / "cutthrough" — the stored word of <see cref="End"/>.</summary>
        public const string EndKerbCut = "kerbcut";
        public const string EndCutThrough = "cutthrough";

        /// <summary>The sheet's word for the stored kind.</summary>
        public static string EndWord(string end)
        {
            // For example, "cutthrough" gives "Cut Through"; a blank or unknown word gives "".
            return end == EndKerbCut ? "Kerb Cut" : end == EndCutThrough ? "Cut Through" : "";
        }

        /// <summary>Only a known end — anything else is no end at all.</summary>
        public static string EndOf(string s)
        {
            // The match is exact and case-sensitive, so "KerbCut" counts as no end.
            return s == EndKerbCut || s == EndCutThrough ? s : "";
        }

        public CrossingCells Copy()
        {
            // Every field is a number, bool, enum or string, so setting a field on the copy leaves
            // the original as it was.
            return (CrossingCells)MemberwiseClone();
        }

        /// <summary>
        /// The profile's own crossing cells. The type passed, when given,
        /// overrides the profile's type.
        /// </summary>
        public static CrossingCells FromProfile(CarParkProfile p, CrossingType? type = null)
        {
            var c = new CrossingCells();
            if (p != null)
            {
                // An unset or unknown cr_type reads as Zebra, so a given profile always sets the
                // type.
                c.Type = CrossingTypes.Parse(p.Text("cr_type"));
                // Pos keeps the field default when the profile value is not positive; for example,
                // cr_w of 0 leaves 2400.
                c.WidthMm = Pos(p["cr_w"], c.WidthMm);
                c.BarMm = Pos(p["cr_bar"], c.BarMm);
                c.BarGapMm = Pos(p["cr_bar_gap"], c.BarGapMm);
                c.LineMm = Pos(p["cr_line"], c.LineMm);
                c.DashMm = Pos(p["cr_dash"], c.DashMm);
                c.DashGapMm = Pos(p["cr_dash_gap"], c.DashGapMm);
                c.RampMm = Pos(p["cr_ramp"], c.RampMm);
                c.HeightMm = Pos(p["cr_height"], c.HeightMm);
                c.TactileMm = Pos(p["cr_tactile"], c.TactileMm);
                var paint = p.Text("cr_paint");
                if (!string.IsNullOrEmpty(paint)) c.Paint = PaintOf(paint);
            }
            // The type argument is applied last so that it wins over the profile, and it applies
            // even when p is null.
            if (type.HasValue) c.Type = type.Value;
            return c;
        }

        // An unset profile key is not a zero-wide cell.
        private static double Pos(double v, double dflt)
        {
            // NaN also fails v > 0, so it falls back to the default as well.
            return v > 0 ? v : dflt;
        }

        /// <summary>Only known paints — an unknown word is White.</summary>
        public static string PaintOf(string s)
        {
            // The match is trimmed and case-insensitive and returns the list's own spelling; for
            // example, " yellow " gives "Yellow", and null gives White.
            foreach (var p in Paints)
                if (string.Equals(p, (s ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    return p;
            return Paints[0];
        }

        /// <summary>The audit ACI a paint reports as.</summary>
        public static short Aci(string paint)
        {
            // An unknown paint is read as White first, so it reports 7.
            return PaintOf(paint) == "Yellow" ? (short)2 : (short)7;
        }

        public static readonly string[] Paints = { "White", "Yellow" };

        private static bool Same(double a, double b)
        {
            // Values within 0.01 mm count as the same; for example, 2400 and 2400.005 are equal.
            return Math.Abs(a - b) < 0.01;
        }

        /// <summary>
        /// What these cells lay that <b>other</b> does not, in words. Empty
        /// when there is no difference.
        /// </summary>
        public List<string> Changes(CrossingCells other, Func<double, string> len)
        {
            var c = new List<string>();
            // A null other gives the same empty list as no difference.
            if (other == null) return c;
            if (Type != other.Type) c.Add("type " + CrossingTypes.Word(Type));
            // Both ends are cleaned before comparing. When this crossing has an end, its word is
            // reported; when only the other had one, this crossing's type is reported instead.
            if (EndOf(End) != EndOf(other.End))
                c.Add(EndOf(End).Length > 0 ? EndWord(End).ToLowerInvariant() + " where the path leaves the island" : "the type " + CrossingTypes.Word(Type));
            if (!Same(WidthMm, other.WidthMm)) c.Add("width " + len(WidthMm));
            // Only the fields this type lays are compared; for example, a raised table ignores bar
            // and dash settings. Paint is compared as an exact string.
            switch (Type)
            {
                case CrossingType.Zebra:
                    // Bar and gap are reported together whenever either differs.
                    if (!Same(BarMm, other.BarMm) || !Same(BarGapMm, other.BarGapMm))
                        c.Add("bars " + len(BarMm) + " × " + len(BarGapMm));
                    if (Paint != other.Paint) c.Add(Paint.ToLowerInvariant() + " paint");
                    break;
                case CrossingType.PaintedLines:
                    if (!Same(LineMm, other.LineMm) || !Same(DashMm, other.DashMm) || !Same(DashGapMm, other.DashGapMm))
                        c.Add("lines " + len(LineMm) + ", dash " + len(DashMm) + " gap " + len(DashGapMm));
                    if (Paint != other.Paint) c.Add(Paint.ToLowerInvariant() + " paint");
                    break;
                case CrossingType.RaisedTable:
                    if (!Same(RampMm, other.RampMm)) c.Add("ramps " + len(RampMm));
                    if (!Same(HeightMm, other.HeightMm)) c.Add("height " + len(HeightMm));
                    break;
            }
            if (CrossingTypes.Paved(Type))
            {
                if (SurfaceKey != other.SurfaceKey)
                    c.Add("surface " + (SurfaceName.Length > 0 ? SurfaceName : "none"));
                // A switch of tactile on or off is reported alone. Depth and item are compared
                // only when both crossings have tactile on.
                if (Tactile != other.Tactile) c.Add(Tactile ? "tactile both ends" : "no tactile");
                else if (Tactile)
                {
                    if (!Same(TactileMm, other.TactileMm) || TactileKey != other.TactileKey)
                        c.Add("tactile " + len(TactileMm));
                }
            }
            return c;
        }

        public string ToJson()
        {
            var sb = new StringBuilder("{");
            S(sb, "type", CrossingTypes.Code(Type));
            N(sb, "w", WidthMm);
            N(sb, "bar", BarMm);
            N(sb, "bar_gap", BarGapMm);
            N(sb, "line", LineMm);
            N(sb, "dash", DashMm);
            N(sb, "dash_gap", DashGapMm);
            S(sb, "paint", Paint);
            N(sb, "ramp", RampMm);
            N(sb, "height", HeightMm);
            S(sb, "tactile", Tactile ? "1" : "0");
            N(sb, "tactile_d", TactileMm);
            S(sb, "surface", SurfaceKey);
            S(sb, "surface_name", SurfaceName);
            S(sb, "tactile_item", TactileKey);
            // End is written only when it is a known word.
            if (EndOf(End).Length > 0) S(sb, "end", End);
            // Written last and by hand because S and N append a comma after each pair, which would
            // leave a trailing comma before the brace.
            Json.Str(sb, "tactile_name"); sb.Append(':'); Json.Str(sb, TactileName ?? "");
            sb.Append('}');
            return sb.ToString();
        }

        public static CrossingCells FromJson(string text, CrossingCells dflt = null)
        {
            // The defaults are copied so that reading never changes the caller's object.
            var c = dflt != null ? dflt.Copy() : new CrossingCells();
            if (string.IsNullOrWhiteSpace(text)) return c;
            try
            {
                var root = Json.Parse(text);
                if (root == null || root.Props == null) return c;
                Read(root, c);
            }
            catch (Exception e)
            {
                // Any exception is noted, and c is returned as it stands: the defaults plus any
                // fields Read had already set.
                Fault.Note("CrossingCells.FromJson — unreadable cells, the defaults stand", e);
            }
            return c;
        }

        internal static void Read(Json.Node n, CrossingCells c)
        {
            if (n == null) return;
            var type = T(n, "type");
            // An empty type keeps the current one. D likewise keeps the current length when a key
            // is missing or unparsable.
            if (type.Length > 0) c.Type = CrossingTypes.Parse(type);
            c.WidthMm = D(n, "w", c.WidthMm);
            c.BarMm = D(n, "bar", c.BarMm);
            c.BarGapMm = D(n, "bar_gap", c.BarGapMm);
            c.LineMm = D(n, "line", c.LineMm);
            c.DashMm = D(n, "dash", c.DashMm);
            c.DashGapMm = D(n, "dash_gap", c.DashGapMm);
            var paint = T(n, "paint");
            if (paint.Length > 0) c.Paint = PaintOf(paint);
            c.RampMm = D(n, "ramp", c.RampMm);
            c.HeightMm = D(n, "height", c.HeightMm);
            var tac = T(n, "tactile");
            if (tac.Length > 0) c.Tactile = tac == "1";
            c.TactileMm = D(n, "tactile_d", c.TactileMm);
            // The text fields take the text or a blank, so a missing key clears them rather than
            // keeping the default.
            c.SurfaceKey = T(n, "surface");
            c.SurfaceName = T(n, "surface_name");
            c.TactileKey = T(n, "tactile_item");
            c.TactileName = T(n, "tactile_name");
            c.End = EndOf(T(n, "end"));
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal static void S(StringBuilder sb, string k, string v)
        {
            Json.Str(sb, k); sb.Append(':'); Json.Str(sb, v ?? ""); sb.Append(',');
        }

        internal static void N(StringBuilder sb, string k, double v)
        {
            // The "R" format with the invariant culture writes a value that D parses back to the
            // same double; for example, 2400 becomes "2400", never with a comma for a decimal
            // point.
            Json.Str(sb, k); sb.Append(':').Append(v.ToString("R", Inv)).Append(',');
        }

        internal static string T(Json.Node n, string k)
        {
            var v = n[k];
            return v != null && v.Text != null ? v.Text : "";
        }

        internal static double D(Json.Node n, string k, double dflt = 0)
        {
            var v = n[k];
            double x;
            // NumberStyles.Float accepts a sign, a decimal point and an exponent; anything that
            // fails to parse gives dflt.
            return v != null && v.Text != null && double.TryParse(v.Text, NumberStyles.Float, Inv, out x) ? x : dflt;
        }
    }
}
