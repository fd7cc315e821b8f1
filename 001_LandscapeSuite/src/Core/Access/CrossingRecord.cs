using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Access
{
    /// <summary>
    /// One laid crossing as Landscape Suite keeps it — on the laying job, and on each drawing
    /// it was drawn in. A crossing is the parameters and the place, never the drawn shape, so
    /// moving the aisle edge is followed and anything the owner changed never is. Kept as a
    /// row and read as JSON.
    /// </summary>
    public sealed class CrossingRecord
    {
        public const string Dict = "LS_CROSSING";

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public string Id = "";
        public string Name = "";
        public string JobId = "";

        public CrossingSite Site = new CrossingSite();
        public CrossingCells Cells = new CrossingCells();

        /// <summary>
        /// The drawing's mm per unit when this crossing was laid (inch → 25.4, else 1).
        /// </summary>
        public double MmPerUnit = 1.0;

        /// <summary>A crossing the owner has worked is not refreshed by a Type change he made.</summary>
        public bool Own;

        /// <summary>The kerb line the crossing is bent to — Edge.Handle first, the entity Edge.Of
        /// found at the aisle edge otherwise; empty for the aisle's own continuous edge.</summary>
        public string EdgeHandle = "";
        public string EdgeLayer = "";

        /// <summary>A kerb-cut island this crossing belongs to — 0 on an ordinary crossing, which
        /// is what anything a drawing carries before the option was kept stands as. The
        /// island parameters ride with it, so Re-Lay draws the same island.</summary>
        public double IslandMm;

        /// <summary>The path the island is cut through, across the aisle's way.</summary>
        public double PathMm;
        public double KerbMm;

        /// <summary>The footway it joins — empty when it stands alone.</summary>
        public string PathName = "";

        /// <summary>A new crossing's name on this drawing or job — "CR-1", "CR-2", … the first
        /// not in <paramref name="used"/>.</summary>
        public static string NextName(ICollection<string> used)
        {
            // Counts up from 1 and returns the first CR-n not in use. Gaps are reused: with CR-1
            // and CR-3 used it returns CR-2. A null set gives CR-1.
            for (int n = 1; ; n++)
            {
                string cand = "CR-" + n;
                if (used == null || !used.Contains(cand)) return cand;
            }
        }

        public string ToJson()
        {
            var sb = new StringBuilder("{");
            CrossingCells.S(sb, "id", Id);
            CrossingCells.S(sb, "name", Name);
            CrossingCells.S(sb, "job", JobId);
            CrossingCells.N(sb, "ax", Site.A.X);
            CrossingCells.N(sb, "ay", Site.A.Y);
            CrossingCells.N(sb, "dx", Site.Dir.X);
            CrossingCells.N(sb, "dy", Site.Dir.Y);
            CrossingCells.N(sb, "side", Site.Side);
            CrossingCells.N(sb, "aisle", Site.AisleMm);
            CrossingCells.N(sb, "px", Site.PathDir.X);
            CrossingCells.N(sb, "py", Site.PathDir.Y);
            // Own is written as "1" or an empty string, and FromJson reads only "1" as true.
            CrossingCells.S(sb, "own", Own ? "1" : "");
            CrossingCells.S(sb, "edge", EdgeHandle);
            CrossingCells.S(sb, "edge_layer", EdgeLayer);
            // The drawing's scale at laying rides with the record and travels with the row — so
            // a crossing laid on an inch drawing reads in inches anywhere.
            CrossingCells.N(sb, "mm_per_unit", MmPerUnit);
            // An island rides only when it has one — an ordinary crossing's record keeps no
            // empty island keys, and one written before the option reads straight back as that.
            if (IslandMm > 0.0)
            {
                CrossingCells.N(sb, "island", IslandMm);
                CrossingCells.N(sb, "path_w", PathMm);
                CrossingCells.N(sb, "island_kerb", KerbMm);
                CrossingCells.S(sb, "path_name", PathName);
            }
            Json.Str(sb, "cells"); sb.Append(':').Append(Cells.ToJson());
            sb.Append('}');
            return sb.ToString();
        }

        public static CrossingRecord FromJson(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            try
            {
                Json.Node n = Json.Parse(text);
                if (n == null || n.Props == null) return null;
                Func<string, string> t = k => CrossingCells.T(n, k);
                Func<string, double, double> d = (k, dflt) => CrossingCells.D(n, k, dflt);
                var r = new CrossingRecord();
                r.Id = t("id");
                r.Name = t("name");
                r.JobId = t("job");
                r.Own = t("own") == "1";
                r.EdgeHandle = t("edge");
                r.EdgeLayer = t("edge_layer");
                // Older records carry no mm_per_unit and read as 1, which is millimetres.
                r.MmPerUnit = d("mm_per_unit", 1.0);
                r.IslandMm = d("island", 0.0);
                r.PathMm = d("path_w", 0.0);
                r.KerbMm = d("island_kerb", 0.0);
                r.PathName = t("path_name");
                r.Site = new CrossingSite
                {
                    A = new LayPt(d("ax", 0), d("ay", 0)),
                    Dir = new LayPt(d("dx", 1), d("dy", 0)),
                    Side = d("side", 1) < 0 ? -1 : 1,
                    AisleMm = d("aisle", 6000),
                    PathDir = new LayPt(d("px", 0), d("py", 0)),
                };
                var cells = new CrossingCells();
                CrossingCells.Read(n["cells"], cells);
                r.Cells = cells;
                // A record with no id is treated as unreadable and gives null, just as bad JSON
                // does.
                return string.IsNullOrEmpty(r.Id) ? null : r;
            }
            catch (Exception ex)
            {
                Fault.Note("CrossingRecord.FromJson — an unreadable record", ex);
                return null;
            }
        }
    }

    /// <summary>
    /// A laid crossing's regions as their <see cref="TaggedEntity.ExtData"/> words —
    /// CR:&lt;id&gt; ties a region back to its record, R:&lt;role&gt; says what it is, T:&lt;type&gt;
    /// only spares a reader a type lookup, and J:&lt;jobId&gt; rides where the drawing has a
    /// job. Own words throughout, so nothing leaks into a paint takeoff.
    /// </summary>
    public static class CrossingIdentity
    {
        public const string AppName = "LS_CROSSING";

        public static List<string> Words(string id, string role, CrossingType type, string jobId)
        {
            var w = new List<string>();
            w.Add("CR:" + id);
            w.Add("R:" + role);
            w.Add("T:" + CrossingTypes.Code(type));
            if (!string.IsNullOrEmpty(jobId)) w.Add("J:" + jobId);
            return w;
        }

        /// <summary>The id on one region's words, and its role; null when there is no CR: word
        /// or its id is empty. The last one wins.</summary>
        public static string Parse(IEnumerable<string> words, out string role)
        {
            role = "";
            string id = null;
            if (words == null) return null;
            foreach (var w in words)
            {
                if (string.IsNullOrEmpty(w)) continue;
                // When several CR: words are present, the last one read sets the id. An empty id
                // after CR: reads as none.
                if (w.StartsWith("CR:", StringComparison.Ordinal)) id = w.Substring(3);
                else if (w.StartsWith("R:", StringComparison.Ordinal)) role = w.Substring(2);
            }
            return string.IsNullOrEmpty(id) ? null : id;
        }
    }

    /// <summary>
    /// The Material Takeoff lines for laid crossings — one place, so every takeoff that lists
    /// laid crossings counts them the same.
    /// </summary>
    public static class CrossingTakeoff
    {
        public const string CountUnit = "nr";

        /// <summary>One line per crossing type, per kerb-cut way, per paint (in the drawing's own
        /// unit), and the tables' and tactiles' areas in square metres.</summary>
        public static List<CarParks.CarParkTakeoffLine> Lines(IEnumerable<CrossingResult> laid, double mmPerU, string unit)
        {
            var lines = new List<CarParks.CarParkTakeoffLine>();
            if (laid == null) return lines;
            var rs = new List<CrossingResult>();
            foreach (var r in laid)
                if (r != null && r.Fits) rs.Add(r);
            if (rs.Count == 0) return lines;
            if (mmPerU <= 0.0) mmPerU = 1.0;
            if (string.IsNullOrEmpty(unit)) unit = "m";
            // Millimetres are rounded to whole numbers; any other unit is rounded to 2 places.
            int dp = unit == "mm" ? 0 : 2;
            {
                double tableArea = 0.0, tactileArea = 0.0;
                // One line per crossing type.
                foreach (CrossingType t in CrossingTypes.All)
                {
                    // Only crossings with no end kind are counted by type, so a kerb cut is
                    // counted once, on its own line below.
                    int n = rs.Count(r => r.Cells.Type == t
                        && CrossingCells.EndOf(r.Cells.End).Length == 0);   // the crossing's ends — not the cut's way
                    if (n > 0) lines.Add(new CarParks.CarParkTakeoffLine
                    {
                        Name = "Crossing, " + CrossingTypes.Word(t),
                        Qty = n, Unit = CountUnit, Count = true,
                    });
                }
                // A crossing's kerb-cut ways count by themselves — kerbcut first, then a cut through.
                foreach (var end in new[] { "kerbcut", "cutthrough" })
                {
                    int n = rs.Count(r => r.Cells.End == end);
                    if (n > 0) lines.Add(new CarParks.CarParkTakeoffLine
                    {
                        Name = "Crossing, " + CrossingCells.EndWord(end), Qty = n, Unit = CountUnit, Count = true,
                    });
                }
                // One line per paint the crossings carry.
                foreach (string paint in CrossingCells.Paints)
                {
                    // PaintMm is summed in mm and divided by mmPerU into the drawing's unit. For
                    // example, 2540 on an inch drawing (25.4) gives 100. Sums of 0.5 or less give
                    // no line.
                    double area = rs.Where(r => CrossingTypes.Painted(r.Cells.Type) && r.Cells.Paint == paint)
                        .Sum(r => r.PaintMm);
                    if (area > 0.5) lines.Add(new CarParks.CarParkTakeoffLine
                    {
                        Name = "Crossing Paint, " + paint,
                        Qty = Math.Round(area / mmPerU, dp), Unit = unit,
                    });
                }
                tableArea = rs.Sum(r => r.TableM2);
                tactileArea = rs.Sum(r => r.TactileM2);
                // The raised tables and their tactile areas — one line each, in square metres.
                if (tableArea > 1e-6) lines.Add(new CarParks.CarParkTakeoffLine
                {
                    Name = "Raised Table", Qty = Math.Round(tableArea, 2), Unit = "m²",
                });
                if (tactileArea > 1e-6) lines.Add(new CarParks.CarParkTakeoffLine
                {
                    Name = "Crossing Tactile", Qty = Math.Round(tactileArea, 2), Unit = "m²",
                });
            }
            return lines;
        }
    }

    /// <summary>
    /// What a laid crossing is judged against, line by line — the placer computes it from
    /// the aisle edge as it stands. Empty reads as in place.
    /// </summary>
    public static class CrossingCheck
    {
        /// <summary>How far the aisle edge is free to move before a crossing counts as out of
        /// date.</summary>
        public const double MoveMm = 5.0;

        /// <summary>How far the aisle's way may turn, in degrees.</summary>
        public const double TurnDeg = 0.5;

        /// <summary>How far the measured width may differ from the recorded one before the
        /// placement also counts as changed.</summary>
        public const double WidthMm = 10.0;

        public static string Judge(CrossingSite site, bool found, LayPt at, LayPt dir, double aisleNow,
            Func<double, string> len)
        {
            if (site == null) return "";
            // A lost aisle edge outranks every other change and is returned by itself.
            if (!found) return "its aisle edge is gone";
            var ch = new System.Collections.Generic.List<string>();
            double moved = (at - site.A).Length;
            if (moved > MoveMm) ch.Add("its aisle edge moved " + len(moved));
            double sa = Math.Atan2(site.Dir.Y, site.Dir.X);
            // The difference is folded into the range 0 to 90°, so an aisle whose direction is
            // reversed reads as unturned. For example, 179.6° folds to 0.4°, which is under
            // TurnDeg.
            double da = Math.Abs(Math.Atan2(dir.Y, dir.X) - sa) * 180.0 / Math.PI % 180.0;
            if (da > 90.0) da = 180.0 - da;
            // Turns under 10° are shown to 1 decimal place, larger ones as whole degrees.
            if (da > TurnDeg) ch.Add("the aisle turned " + Math.Round(da, da < 10.0 ? 1 : 0).ToString(CultureInfo.InvariantCulture) + "°");
            // A width of 0 or less means none was measured, so width is not checked.
            if (aisleNow > 0.0 && Math.Abs(aisleNow - site.AisleMm) > WidthMm)
                ch.Add("the aisle is now " + len(aisleNow) + " wide (was " + len(site.AisleMm) + ")");
            return string.Join(", ", ch.ToArray());
        }
    }

    /// <summary>
    /// The site's per-type crossing cells — what a crossing laid without its own cells is built
    /// from. One place names the keys, and a type never saved yet gets the profile's cells.
    /// </summary>
    public static class CrossingTypeCells
    {
        public const string Prefix = "pj_cr_type_";

        public static string Key(CrossingType t) { return Prefix + CrossingTypes.Code(t); }

        public static CrossingCells Get(CrossingType t, CarParks.CarParkProfile profile, Func<string, string> read)
        {
            var def = CrossingCells.FromProfile(profile, t);
            string blob = null;
            try { blob = read == null ? null : read(Key(t)); }
            catch { blob = null; }
            var c = string.IsNullOrEmpty(blob) ? def : CrossingCells.FromJson(blob, def);
            // The stored blob may name another type; the key's type overrides it.
            c.Type = t;   // the key decides a crossing's type
            return c;
        }
    }
}
