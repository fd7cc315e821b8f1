/*
 * Defines walkway types: named laying settings kept as JSON in the project's car-park type rows of
 * kind "walk". Widths, crossings and tactile depths fall back to the job profile, then to fixed
 * defaults. WalkwayTypes keeps two built-in seeds, and it merges stored rows over those seeds. It
 * holds the loaded list in a shared cache, which ForJob replaces and Save updates. Resolve always
 * finds a type, falling back to the main seed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;
using static LandscapeSuite.Data.Db;

namespace LandscapeSuite.Core.Walkways
{
    /// <summary>A named way of laying a walkway, stored as a project record.</summary>
    public sealed class WalkwayType
    {
        public const string Kind = "walk";
        public string Id = "", Name = "", Role = "";
        public int Sort;
        public bool Builtin;
        public double WidthMm;
        public string Surface = "", SurfaceName = "";
        public bool TrueSize;
        public string Curves = "ByUnit";
        public string EdgePlanting = "", EdgePlantingName = "";
        public string EdgeAisle = "", EdgeAisleName = "";
        public string Crossing = "Zebra";
        public double CrossingMm;
        public string Tactile = "", TactileName = "";
        public double TactileMm;

        public WalkwayType() { }

        public WalkwayType Copy()
        {
            // The JSON round trip copies only the laying settings. Identity fields are not in the
            // JSON, so they are copied by hand.
            var u = FromJson(ToJson());
            u.Id = Id; u.Name = Name; u.Sort = Sort; u.Builtin = Builtin;
            return u;
        }

        /// <summary>The width as this type lays it on the job's profile: its own, or the profile's.</summary>
        public double WidthOf(CarParkProfile p)
        {
            if (WidthMm > 0) return WidthMm;
            // The strip role reads "walk_w" and every other role reads "walk_w_2". A missing or
            // zero value falls back to 1500 for strips and 1800 for others.
            double own = p == null ? 0 : p[Role == "strip" ? "walk_w" : "walk_w_2"];
            return own > 0 ? own : (Role == "strip" ? 1500.0 : 1800);
        }

        public double CrossingOf(CarParkProfile p)
        {
            if (CrossingMm > 0) return CrossingMm;
            double own = p == null ? 0 : p["walk_cross_w"];
            return own > 0 ? own : 2400;
        }

        public double TactileOf(CarParkProfile p)
        {
            if (TactileMm > 0) return TactileMm;
            double own = p == null ? 0 : p["kc_tactile"];
            return own > 0 ? own : 600;
        }

        public string ToJson()
        {
            // N writes a trailing comma after each number, and tactile_mm is written last without
            // one so the object closes cleanly. Numbers use the round-trip format with invariant
            // culture, so reading them back gives the same double.
            var sb = new StringBuilder("{");
            Json.Prop(sb, "role", Role, true);
            N(sb, "width_mm", WidthMm); Json.Prop(sb, "surface", Surface, true);
            Json.Prop(sb, "surface_name", SurfaceName, true); N(sb, "true_size", TrueSize ? 1 : 0);
            Json.Prop(sb, "curves", Curves ?? "ByUnit", true);
            Json.Prop(sb, "edge_planting", EdgePlanting, true); Json.Prop(sb, "edge_planting_name", EdgePlantingName, true);
            Json.Prop(sb, "edge_aisle", EdgeAisle, true); Json.Prop(sb, "edge_aisle_name", EdgeAisleName, true);
            Json.Prop(sb, "crossing", Crossing, true); N(sb, "crossing_mm", CrossingMm);
            Json.Prop(sb, "tactile", Tactile, true); Json.Prop(sb, "tactile_name", TactileName, true);
            Json.Str(sb, "tactile_mm"); sb.Append(':').Append(TactileMm.ToString("R", Inv));
            sb.Append('}');
            return sb.ToString();
        }

        public static string CurvesWord(string s)
        {
            // Matching ignores case and surrounding spaces, and anything unrecognised, null
            // included, becomes "ByUnit".
            string t = (s ?? "").Trim().ToLowerInvariant();
            return t == "whole" ? "Whole" : (t == "tapered" ? "Tapered" : "ByUnit");
        }

        public CurveRule CurveRule
        {
            // This compares the stored word exactly, so it depends on Curves holding the form
            // CurvesWord gives, which FromJson ensures.
            get { return Curves == "Whole" ? CurveRule.Whole : (Curves == "Tapered" ? CurveRule.Tapered : CurveRule.ByUnit); }
        }

        static void N(StringBuilder sb, string k, double v) { Json.Str(sb, k); sb.Append(':').Append(v.ToString("R", Inv)).Append(','); }

        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Fields start from onto, or a new type, and a key missing from the JSON keeps that value.
        /// When onto is given, it is changed in place and returned. A parse failure is logged and
        /// leaves the target as it was. Id, Name, Sort and Builtin are never read here.
        /// </summary>
        public static WalkwayType FromJson(string json, WalkwayType onto = null)
        {
            var t = onto ?? new WalkwayType();
            if (string.IsNullOrWhiteSpace(json)) return t;
            Json.Node n;
            try { n = Json.Parse(json); } catch (Exception ex) { Fault.Note("WalkwayType.FromJson", ex); return t; }
            if (n == null || n.Props == null) return t;
            t.Role = S(n, "role", t.Role);
            t.WidthMm = D(n, "width_mm", t.WidthMm);
            t.Surface = S(n, "surface", t.Surface); t.SurfaceName = S(n, "surface_name", t.SurfaceName);
            // Any stored number other than zero reads as true.
            t.TrueSize = D(n, "true_size", t.TrueSize ? 1 : 0) != 0;
            t.Curves = CurvesWord(S(n, "curves", t.Curves));
            t.EdgePlanting = S(n, "edge_planting", t.EdgePlanting); t.EdgePlantingName = S(n, "edge_planting_name", t.EdgePlantingName);
            t.EdgeAisle = S(n, "edge_aisle", t.EdgeAisle); t.EdgeAisleName = S(n, "edge_aisle_name", t.EdgeAisleName);
            t.Crossing = WalkwayTypes.CrossingWord(S(n, "crossing", t.Crossing)); t.CrossingMm = D(n, "crossing_mm", t.CrossingMm);
            t.Tactile = S(n, "tactile", t.Tactile); t.TactileName = S(n, "tactile_name", t.TactileName); t.TactileMm = D(n, "tactile_mm", t.TactileMm);
            return t;
        }

        static string S(Json.Node n, string k, string dflt)
        {
            var v = n[k];
            return v != null && v.Text != null ? v.Text : dflt;
        }
        static double D(Json.Node n, string k, double dflt)
        {
            var v = n[k];
            double x;
            // A value that does not parse as an invariant-culture number keeps the default.
            return v != null && v.Text != null && double.TryParse(v.Text, System.Globalization.NumberStyles.Float, Inv, out x) ? x : dflt;
        }

        /// <summary>What changed between the two types, one line of text for each difference.</summary>
        public List<string> Changes(WalkwayType before, CarParkProfile p, Func<double, string> len)
        {
            var o = new List<string>();
            if (before == null) return o;
            // Widths are compared after profile fallback, within half a millimetre. A change in
            // the profile alone can therefore show up here.
            if (Math.Abs(before.WidthOf(p) - WidthOf(p)) > 0.5) o.Add("Width: " + len(before.WidthOf(p)) + " → " + len(WidthOf(p)));
            // An empty key reads "None"; a key with no display name reads "an item".
            Func<string, string, string> nm = (k, n) => string.IsNullOrEmpty(k) ? "None" : (string.IsNullOrEmpty(n) ? "an item" : n);
            // A change of curve rule only counts when the new type is at true size, because the
            // rule affects nothing otherwise.
            if (before.Surface != Surface || before.TrueSize != TrueSize || (TrueSize && before.Curves != Curves))
                o.Add("Surface: " + nm(before.Surface, before.SurfaceName) + (before.TrueSize ? " at true size" + CurveSaid(before.Curves) : "")
                      + " → " + nm(Surface, SurfaceName) + (TrueSize ? " at true size" + CurveSaid(Curves) : ""));
            if (before.EdgePlanting != EdgePlanting) o.Add("Beside Planting: " + nm(before.EdgePlanting, before.EdgePlantingName) + " → " + nm(EdgePlanting, EdgePlantingName));
            if (before.EdgeAisle != EdgeAisle) o.Add("Beside an Aisle: " + nm(before.EdgeAisle, before.EdgeAisleName) + " → " + nm(EdgeAisle, EdgeAisleName));
            if (before.Crossing != Crossing || Math.Abs(before.CrossingOf(p) - CrossingOf(p)) > 0.5)
                o.Add("Crossings: " + before.Crossing + " " + len(before.CrossingOf(p)) + " → " + Crossing + " " + len(CrossingOf(p)));
            if (before.Tactile != Tactile || Math.Abs(before.TactileOf(p) - TactileOf(p)) > 0.5)
                o.Add("Tactile: " + nm(before.Tactile, before.TactileName) + " " + len(before.TactileOf(p)) + " → " + nm(Tactile, TactileName) + " " + len(TactileOf(p)));
            return o;
        }

        static string CurveSaid(string c) { return c == "Whole" ? " (curves whole)" : (c == "Tapered" ? " (curves tapered)" : ""); }

        /// <summary>
        /// Two types match when their JSON matches, so identity fields are ignored.
        /// </summary>
        public bool SameAs(WalkwayType o) { return o != null && o.ToJson() == ToJson(); }
    }

    public static class WalkwayTypes
    {
        public const string Main = "wkt-main";
        public const string Strip = "wkt-strip";

        /// <summary>Every crossing a walkway can take.</summary>
        public static readonly string[] Crossings = { "Zebra", "Painted Lines", "Raised Table", "Flush" };

        public static string CrossingWord(string s)
        {
            // Spaces are removed and case is lowered before matching. Example: "Raised Table"
            // becomes "raisedtable" and maps to "Raised Table". Unknown words map to "Zebra".
            switch ((s ?? "").Trim().ToLowerInvariant().Replace(" ", ""))
            {
                case "painted": case "paintedlines": case "lines": return "Painted Lines";
                case "table": case "raised": case "raisedtable": return "Raised Table";
                case "flush": case "flushpaved": case "flushsharedsurface": return "Flush";
                default: return "Zebra";
            }
        }

        public static string NextCrossing(string crossing)
        {
            // Both input and output pass through CrossingWord, so the result is always one of the
            // four Crossings names.
            return CrossingWord(Access.CrossingTypes.Word(Access.CrossingTypes.Next(Access.CrossingTypes.Parse(CrossingWord(crossing)))));
        }

        public static bool CutsAtEnds(string crossing)
        {
            string c = CrossingWord(crossing);
            return c == "Zebra" || c == "Painted Lines";
        }

        public static List<WalkwayType> Seeds()
        {
            return new List<WalkwayType>
            {
                new WalkwayType { Id = Main, Name = "Main Route", Role = "main", Sort = 0, Builtin = true },
                new WalkwayType { Id = Strip, Name = "Strip Path", Role = "strip", Sort = 1, Builtin = true }
            };
        }

        public static WalkwayType SeedOf(string id) { return Seeds().FirstOrDefault(t => t.Id == id); }

        /// <summary>
        /// Rows of other kinds are skipped. Each row is read over its seed, so a built-in keeps its
        /// seed Role when the stored JSON is "{}". Seeds with no row are inserted, and the list is
        /// then ordered by Sort, then by Name ignoring case.
        /// </summary>
        public static List<WalkwayType> FromRows(IEnumerable<CarParkTypeRow> rows)
        {
            var u = new List<WalkwayType>();
            foreach (var r in rows ?? new List<CarParkTypeRow>())
            {
                if (r == null || r.Kind != WalkwayType.Kind) continue;
                var seed = SeedOf(r.Id) ?? new WalkwayType();
                var t = WalkwayType.FromJson(r.Json, seed);
                t.Id = r.Id; t.Name = r.Name; t.Sort = r.Sort; t.Builtin = r.Builtin;
                u.Add(t);
            }
            // The insert position is clamped to the list length so a short list cannot throw.
            foreach (var s in Seeds()) if (!u.Any(t => t.Id == s.Id)) u.Insert(Math.Min(u.Count, s.Sort), s);
            return u.OrderBy(t => t.Sort).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The whole list is swapped rather than edited, so readers on other threads see either the
        /// old list or the new one. Before any load, Known hands back a fresh seed list.
        /// </summary>
        static volatile List<WalkwayType> _known;
        public static List<WalkwayType> Known { get { return _known ?? Seeds(); } }

        public static List<WalkwayType> ForJob()
        {
            List<WalkwayType> list = null;
            try
            {
                // Only when the project's type table is ready are missing seeds written as rows
                // with "{}" JSON and the table read again. Any failure or false result leaves the
                // seeds in use.
                if (Db.SeedJobCarParkTypes())
                {
                    var rows = Db.JobCarParkTypes();
                    foreach (var s in Seeds()) if (!rows.Any(r => r.Id == s.Id))
                        Db.SaveJobCarParkType(new CarParkTypeRow { Id = s.Id, Kind = WalkwayType.Kind, Name = s.Name, Json = "{}", Sort = s.Sort, Builtin = true });
                    list = FromRows(Db.JobCarParkTypes());
                }
            }
            catch (Exception ex) { Fault.Note("WalkwayTypes.ForJob — the project's walkway types were not read; the seeds draw", ex); }
            if (list == null) list = Seeds();
            _known = list;
            return list;
        }

        public static bool Save(WalkwayType t)
        {
            if (t == null) return false;
            bool ok = Db.SaveJobCarParkType(new CarParkTypeRow { Id = t.Id, Kind = WalkwayType.Kind, Name = t.Name, Json = t.ToJson(), Sort = t.Sort, Builtin = t.Builtin });
            if (ok)
            {
                // A copy goes into the cache so later edits to t do not reach it. The cache is
                // ordered only by Sort, unlike FromRows.
                var k = new List<WalkwayType>(Known.Where(x => x.Id != t.Id)) { t.Copy() };
                _known = k.OrderBy(x => x.Sort).ToList();
            }
            return ok;
        }

        /// <summary>
        /// Gives "wkt-" plus ten hex digits of a new GUID.
        /// </summary>
        public static string NewId() { return "wkt-" + Guid.NewGuid().ToString("N").Substring(0, 10); }

        public static WalkwayType Resolve(IList<WalkwayType> list, string id)
        {
            WalkwayType hit = null;
            if (list != null) foreach (var x in list) if (x != null && x.Id == id) { hit = x; break; }
            // The main seed always exists, so this never returns null, even for an unknown or null
            // id.
            return hit ?? SeedOf(id) ?? SeedOf(Main);
        }
    }
}
