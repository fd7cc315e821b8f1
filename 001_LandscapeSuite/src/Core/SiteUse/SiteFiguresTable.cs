using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Tables;
using LandscapeSuite.Core.Xl;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.SiteUse;

namespace LandscapeSuite.Core.SiteUse
{
    using static ScheduleBuilder;

    /// <summary>
    /// SITE FIGURES — the whole Site, one schedule, one sheet: the site, the zones over the
    /// land, and the areas by usage. The asked and now cells say whether the site meets its
    /// share targets.
    /// </summary>
    public static class SiteFiguresTable
    {
        public const string Title = "Site Figures";
        public const string SecSite = "site";
        public const string SecZones = "zones";
        public const string SecUsage = "usage";
        public sealed class Words
        {
            /// <summary>The owner's order of the three sections.</summary>
            public IList<string> SectionOrder;
            /// <summary>A usage's name.</summary>
            public Func<string, string> UsageName = id => id;
            /// <summary>A usage's pool word, "" when the name is not in the list.</summary>
            public Func<string, string> UsagePool = id => "";
            /// <summary>The building row's words.</summary>
            public string BuildingLabel = "Building";
            /// <summary>The area unit's word on the numbers ("m²", "ft²").</summary>
            public string AreaUnit = "m²";
            /// <summary>How many of the sheet's units one raw square meter is; every area the
            /// sheet prints goes through this.</summary>
            public double AreaFactor = 1d;
            /// <summary>What the drawing said when it could not be read.</summary>
            public List<string> Notes = new List<string>();
        }
        public static readonly KeyValuePair<string, string>[] Sections =
        {
            new KeyValuePair<string, string>("site", "The Site"),
            new KeyValuePair<string, string>("zones", "Zones (over the areas, never added)"),
            new KeyValuePair<string, string>("usage", "By Usage")
        };

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The sheet's columns; the area column is headed with the area word.</summary>
        public static List<Column> Columns(string areaUnit = null)
        {
            if (string.IsNullOrEmpty(areaUnit))
            {
                // Asking the drawing for its area word can throw when no drawing is open; the
                // metric word is used then.
                try { areaUnit = BillUnits.AreaWord(); }
                catch { areaUnit = "m²"; } // the drawing cannot be asked — the fallback
            }
            return new List<Column>
            {
                new Column { Key = "figure", Header = "Figure", Kind = CellKind.Text, Width = 30 },
                new Column { Key = "m2",   Header = areaUnit,    Kind = CellKind.Text, Width = 11 },
                new Column { Key = "plot", Header = "of Plot",   Kind = CellKind.Text, Width = 10 },
                new Column { Key = "open", Header = "of Open",   Kind = CellKind.Text, Width = 10 },
                new Column { Key = "asked", Header = "Asked",    Kind = CellKind.Text, Width = 22 },
                new Column { Key = "now",   Header = "Now",      Kind = CellKind.Text, Width = 26 }
            };
        }

        /// <summary>Every figure the Site is owed, out of the drawing as it stands; when the
        /// drawing cannot be read the Site is said to be empty.</summary>
        public static Schedule BuildSchedule(Schedule s, List<string> selected)
        {
            var w = new Words();
            SiteResult f = null;
            SiteUseRules rules = null;
            try
            {
                // The site reading, with its rules, area unit and notes.
                var reading = SiteNow.Get(1d);
                if (reading != null)
                {
                    f = reading.Figures;
                    rules = reading.Rules;
                    w.AreaUnit = reading.AreaUnit;
                    w.AreaFactor = reading.AreaFactor;
                    w.Notes.AddRange(reading.Reading.Notes);
                    // The row names the building the reading walked over.
                    w.BuildingLabel = reading.Reading.Buildings == 0
                        ? "Building (none picked)"
                        : f != null && f.Building <= 0 ? "Building (outside the plot)"
                        : reading.Reading.BuildingsSnapshot > 0 ? "Building (the architect's)" : "Building";
                }
            }
            catch (Exception ex)
            {
                Fault.Note("SiteFiguresTable.BuildSchedule — the drawing was not measured", ex);
            }
            // The usages and their pools, turned to names up front.
            try
            {
                // Both lookups use ordinal keys; a duplicate id in the usage list makes
                // ToDictionary throw, which is caught and leaves the ids as names.
                var byId = Db.Usages(true).ToDictionary(u => u.Id, u => u.Name, StringComparer.Ordinal);
                // An id not in the list is said as such, instead of an id nobody reads.
                w.UsageName = id => id != null && byId.TryGetValue(id, out var n)
                    ? n : "A Usage No Longer in the List";
                var pools = Db.Usages(true).ToDictionary(u => u.Id, u => u.Pool, StringComparer.Ordinal);
                w.UsagePool = id => id != null && pools.TryGetValue(id, out var p) ? p : "";
            }
            catch (Exception ex) { Fault.Note("SiteFiguresTable — the usage names", ex); }
            try
            {
                string orders = Db.GetSetting(SectionOrderKey(ScheduleType.SiteFigures, false));
                if (!string.IsNullOrEmpty(orders))
                    w.SectionOrder = orders.Split(new[] { '\u0001' }, StringSplitOptions.RemoveEmptyEntries);
            }
            catch { /* the default order */ }
            // With no reading the figures stay null, and Fill prints the no-plot row.
            return Fill(s, f, rules ?? new SiteUseRules(), w, selected);
        }

        // An area in the sheet's unit, one decimal.
        static string M2(double raw, Words w)
        {
            // Every printed area goes through the factor, so the sheet's unit follows the reading;
            // a factor of 1 prints raw square meters.
            return (raw * w.AreaFactor).ToString("0.0", CultureInfo.InvariantCulture);
        }

        // A part's share, two decimals.
        static string Pc(double part, double whole)
        {
            return SiteResult.Pct(part, whole).ToString("0.00", CultureInfo.InvariantCulture) + " %";
        }

        // A target as a word — at most two decimals and the percent sign.
        static string Tg(double t)
        {
            // The target is held as a fraction: 0.3 prints as "30 %", 0.125 as "12.5 %".
            return (Math.Round(t * 100.0, 2)).ToString("0.##", CultureInfo.InvariantCulture) + " %";
        }

        /// <summary>The rows, pure of the drawing: the Site section is one row per figure; the
        /// zones section is one row per zone, its share out of the plot and out of the open;
        /// the by-usage section is one row per usage, its share out of the open, and a total.</summary>
        public static Schedule Fill(Schedule s, SiteResult f, SiteUseRules rules, Words w,
                                    List<string> selected = null)
        {
            if (s == null) s = new Schedule { Type = ScheduleType.SiteFigures };
            if (w == null) w = new Words();
            if (rules == null) rules = new SiteUseRules();
            s.Title = Title;
            var all = Columns(w.AreaUnit);
            // The chosen columns in the chosen order; otherwise the canonical
            // order. A chosen id the schedule does not know drops.
            s.Columns = selected != null && selected.Count > 0
                ? selected.Select(k => all.FirstOrDefault(c => c.Key == k)).Where(c => c != null).ToList()
                : all;
            // When every chosen id is unknown the filter leaves no columns; the full set is used
            // instead.
            if (s.Columns.Count == 0) s.Columns = all;
            s.Rows = new List<Dictionary<string, Cell>>();
            s.Sections = new List<KeyValuePair<string, string>>();
            s.TotalQty = 0; s.TotalAreaM2 = 0; s.TotalLengthM = 0;

            // The rows, per section — built in full, and the sections' order is
            // applied after, from the owner's order.
            var rows = new Dictionary<string, List<Dictionary<string, Cell>>>(StringComparer.Ordinal)
            {
                { SecSite, new List<Dictionary<string, Cell>>() },
                { SecZones, new List<Dictionary<string, Cell>>() },
                { SecUsage, new List<Dictionary<string, Cell>>() }
            };
            Action<string, string, string, string, string, string, string, string> row =
                (sec, key, fig, m2, plot, open, asked, now) =>
                    rows[sec].Add(new Dictionary<string, Cell>(StringComparer.Ordinal)
                {
                    { "code", Cell.T(key) }, { "figure", Cell.T(fig) }, { "m2", Cell.T(m2) },
                    { "plot", Cell.T(plot) }, { "open", Cell.T(open) }, { "asked", Cell.T(asked) }, { "now", Cell.T(now) }
                });
            // With no plot, the site section holds one row and the other two stay empty, so only
            // that section reaches the sheet.
            if (f == null || f.NoPlot)
            {
                // None of the figures — said once, in the site section, with the way to make it.
                row(SecSite, "noplot", "No Site Boundary is picked: type LSSITEBOUNDARY", "", "", "", "", "");
            }
            else
            {
                {
                    string U = " " + w.AreaUnit;
                    // THE ASKED AND NOW: met, or how much area is short of the target.
                    Func<double, double, double, string> mk = (fig, target, whole) =>
                        { double so = SiteResult.Short(fig, target, whole); return so <= 1e-9 ? "met" : "short " + M2(so, w) + U; };
                    row(SecSite, "plot", "Plot", M2(f.Plot, w), Pc(f.Plot, f.Plot), "—", "", "");
                    row(SecSite, "building", w.BuildingLabel, M2(f.Building, w), Pc(f.Building, f.Plot), "—", "", "");
                    row(SecSite, "open", "Open Space", M2(f.Open, w), Pc(f.Open, f.Plot), Pc(f.Open, f.Open), "", "");
                    row(SecSite, "soft", "Softscape", M2(f.Soft, w), Pc(f.Soft, f.Plot), Pc(f.Soft, f.Open), "≥ " + Tg(rules.SoftTarget) + " of the plot", mk(f.Soft, rules.SoftTarget, f.Plot));
                    row(SecSite, "hard", "Hardscape", M2(f.Hard, w), Pc(f.Hard, f.Plot), Pc(f.Hard, f.Open), "—", "");
                    row(SecSite, "perm", "Permeable", M2(f.Permeable, w), Pc(f.Permeable, f.Plot), Pc(f.Permeable, f.Open), "≥ " + Tg(rules.PermTarget) + " of the plot", mk(f.Permeable, rules.PermTarget, f.Plot));
                    row(SecSite, "paving", "Paving", M2(f.Paving, w), Pc(f.Paving, f.Plot), Pc(f.Paving, f.Open), "", "");
                    // THE SHADE's own % IS A SHADE RATIO out of the paving, not a plot share.
                    {
                        // The shade's share is of the paving, not the plot, so its plot and open
                        // cells are dashes.
                        double shp = SiteResult.Pct(f.Shade, f.Paving);
                        string st = mk(f.Shade, rules.ShadeTarget, f.Paving);
                        row(SecSite, "shade", "Shade Over the Paving", M2(f.Shade, w), "—", "—",
                            "≥ " + Tg(rules.ShadeTarget) + " of the paving", shp.ToString("0.00", CultureInfo.InvariantCulture) + " %" + (st == "met" ? ", met" : ", " + st));
                    }
                }

                // One zone IS ONE ROW, over the land: the whole polygon, never netted, named by
                // the usage the zone's own card names.
                {
                    int j = 0;
                // Zones are keyed by position, so two zones of the same usage still get distinct
                // row keys.
                foreach (var z in f.Zones)
                        row(SecZones, "zone:" + (j++).ToString(Inv), w.UsageName(z.UsageId), M2(z.Whole, w),
                        Pc(z.Whole, f.Plot), Pc(z.Whole, f.Open), "—", "not added");
                }
                // BY USAGE, per usage: the sum over every standing, the share out of the
                // open. Rows with no area drop. The rows sort by the area as printed (one
                // decimal), then by the usage list's pool order, then by name, case-blind.
                foreach (var kv in f.ByUsage.Where(x => x.Value > 1e-9)
                    .OrderByDescending(x => Math.Round(x.Value * w.AreaFactor, 1))
                    .ThenBy(x => { int pi = Array.IndexOf(Usage.Pools, w.UsagePool(x.Key)); return pi >= 0 ? pi : 9; })
                    .ThenBy(x => x.Key.Length == 0 ? "No Usage Set" : w.UsageName(x.Key), StringComparer.OrdinalIgnoreCase))
                    row(SecUsage, "use:" + kv.Key, kv.Key.Length == 0 ? "No Usage Set" : w.UsageName(kv.Key), M2(kv.Value, w),
                        "", Pc(kv.Value, f.Open), "", "");
                {
                    // The total sums every usage, the sub-1e-9 ones dropped above included, so it
                    // can differ from the printed rows by those tiny amounts.
                    double gt = f.ByUsage.Values.Sum();
                    row(SecUsage, "total", "Total", M2(gt, w), "", Pc(gt, f.Open), "", "");
                }
            }

            // The sections, in the owner's order, empty ones off the sheet.
            var seen = new List<string>();
            if (w.SectionOrder != null)
                foreach (var k in w.SectionOrder) if (rows.ContainsKey(k) && !seen.Contains(k)) seen.Add(k);
            foreach (var k in Sections) if (!seen.Contains(k.Key)) seen.Add(k.Key);
            foreach (var key in seen)
            {
                var secrows = rows[key];
                // A section with no rows gets neither a heading nor a row.
                if (secrows.Count == 0) continue;
                var title = Sections.First(x => x.Key == key).Value;
                s.Sections.Add(new KeyValuePair<string, string>(key, title));
                s.Rows.Add(new Dictionary<string, Cell>(StringComparer.Ordinal)
                    { { "__section", Cell.T(title) } });
                s.Rows.AddRange(secrows);
            }
            return s;
        }

        /// <summary>The sheet, laid out from the schedule's own rows — the open space, the
        /// total, the shares and the now cells as live formulas.</summary>
        public static void WriteSheet(XlWorksheet ws, TableSheet s, string secondLine)
        {
            Action<int, string> section = (row, text) =>
            {
                ws.Range(row, 1, row, System.Math.Max(1, s.Cols.Count)).Merge();
                var c = ws.Cell(row, 1); c.Value = ExportSafe.Cell(text);
                c.Style.Font.Bold = true; c.Style.Fill.BackgroundColor = XlColor.FromArgb(246, 246, 246);
            };
            string L(int col) { return TableRules.ColumnLetter(col + 1); }
            ws.Cell(1, 1).Value = ExportSafe.Cell(s.Title);
            ws.Cell(1, 1).Style.Font.Bold = true; ws.Cell(1, 1).Style.Font.FontSize = 15;
            ws.Cell(2, 1).Value = ExportSafe.Cell(secondLine ?? "");
            ws.Cell(2, 1).Style.Font.FontColor = XlColor.FromArgb(85, 85, 85);
            // The header row sits at row 4, leaving row 3 blank under the title and second line.
            int b = Math.Max(1, s.Cols.Count), first = 4;
            for (int i = 0; i < s.Cols.Count; i++)
            {
                var c = ws.Cell(first, i + 1);
                c.Value = ExportSafe.Cell(s.Cols[i].Header); c.Style.Font.Bold = true;
                c.Style.Fill.BackgroundColor = XlColor.FromArgb(233, 239, 232);
                c.Style.Alignment.Horizontal = XlH.Center;
                ws.Column(i + 1).Width = s.Cols[i].Key == "figure" ? 34 : (s.Cols[i].Key == "asked" || s.Cols[i].Key == "now" ? 26 : 12);
            }
            // The rows' references by row key.
            int Idx(string key) { return s.Cols.FindIndex(am => am.Key == key); }
            int cM = Idx("m2"), cPlot = Idx("plot"), cOpen = Idx("open"), cA = Idx("asked"), cN = Idx("now");
            var rowOf = new Dictionary<string, int>(StringComparer.Ordinal);
            // Absolute references, so a copied formula keeps pointing at the same figure; null
            // when the area column or the row is absent, which turns the formula off.
            string MR(string key) { return cM >= 0 && rowOf.TryGetValue(key, out int am) ? "$" + L(cM) + "$" + am : null; }
            var usageRows = new List<int>();
            { int rr = first + 1;
              foreach (var ro in s.Rows)
              {
                  // The first pass maps each row key to its sheet row before anything is written,
                  // so formulas can point at rows further down, such as the paving from the shade
                  // row.
                  if (!ro.Section) { rowOf[ro.Key] = rr; if (ro.Key.StartsWith("use:", StringComparison.Ordinal)) usageRows.Add(rr); }
                  ++rr;
              } }
            string refPlot = MR("plot"), refOpen = MR("open");
            int i2 = first + 1;
            foreach (var r in s.Rows)
            {
                if (r.Section) { section(i2, r.SectionName); i2++; continue; }
                for (int j = 0; j < s.Cols.Count; j++)
                {
                    var c = ws.Cell(i2, j + 1);
                    var txt = j < r.Texts.Count ? r.Texts[j] ?? "" : "";
                    string cell = cM >= 0 ? L(cM) + i2 : null;
                    if (j == cM)
                    {
                        // Open space is the plot less the building.
                        if (r.Key == "open" && MR("plot") != null && MR("building") != null)
                        { c.FormulaA1 = "=" + MR("plot") + "-" + MR("building"); c.Style.NumberFormat.Format = "#,##0.0"; }
                        else if (r.Key == "total" && usageRows.Count > 0)
                        // The total is the sum of the by-usage rows.
                        { c.FormulaA1 = "=SUM(" + L(cM) + usageRows[0] + ":" + L(cM) + usageRows[usageRows.Count - 1] + ")"; c.Style.NumberFormat.Format = "#,##0.0"; c.Style.Font.Bold = true; }
                        else if (double.TryParse(txt, NumberStyles.Float, Inv, out var vm))
                        { c.Value = vm; c.Style.NumberFormat.Format = "#,##0.0"; }
                        else c.Value = ExportSafe.Cell(txt);
                        c.Style.Alignment.Horizontal = XlH.Right;
                    }
                    else if ((j == cPlot || j == cOpen) && txt.EndsWith("%", StringComparison.Ordinal) && cell != null)
                    {
                        var den = j == cPlot ? refPlot : refOpen;
                        // Shares become live divisions by the plot or open cell, giving 0 when
                        // that cell is 0, so edits to an area flow into its share.
                        if (den != null) { c.FormulaA1 = "=IF(" + den + "=0,0," + cell + "/" + den + ")";
                            c.Style.NumberFormat.Format = "0.00%"; c.Style.Alignment.Horizontal = XlH.Right; }
                        else { c.Value = ExportSafe.Cell(txt); c.Style.Alignment.Horizontal = XlH.Right; }
                    }
                    else if (j == cN && cell != null && cA >= 0)
                    {
                        // THE NOW CELL evaluates the asked target against the plot, or against
                        // the paving for the shade.
                        string asked = cA < r.Texts.Count ? r.Texts[cA] ?? "" : "";
                        // The denominator is picked from the asked text: "of the paving" rows
                        // measure against the paving, every other target against the plot.
                        string den = asked.EndsWith("of the paving", StringComparison.Ordinal) ? MR("paving") : MR("plot");
                        if (asked.StartsWith("≥ ", StringComparison.Ordinal) && den != null
                            && double.TryParse(asked.Substring(2).Split(' ')[0], NumberStyles.Float, Inv, out var tp))
                        {
                            // "R" writes the fraction so it parses back to the same double,
                            // keeping 30 % as 0.3 in the formula.
                            string u = (tp / 100.0).ToString("R", Inv);
                            // The gap is the area still owed: target fraction times the
                            // denominator, less the figure; with 0.3, a plot of 1000 and softscape
                            // of 250, 50 is short.
                            string gap = u + "*" + den + "-" + cell; // > 0 → SHORT
                            string un = s.Cols[cM].Header;
                            // The shade cell prints its own ratio before met or short; MAX with a
                            // tiny floor keeps an empty paving from dividing by zero.
                            c.FormulaA1 = r.Key == "shade"
                                ? "=TEXT(" + cell + "/MAX(" + den + ",0.000001),\"0.00%\")&IF(" + gap + "<=0,\", met\",\", short \"&TEXT(" + gap + ",\"0.0\")&\" " + un + "\")"
                                : "=IF(" + gap + "<=0,\"met\",\"short \"&TEXT(" + gap + ",\"0.0\")&\" " + un + "\")";
                        }
                        else
                        {
                            c.Value = ExportSafe.Cell(txt);
                            if (txt == "—" || txt.EndsWith("%", StringComparison.Ordinal)) c.Style.Alignment.Horizontal = XlH.Right;
                        }
                    }
                    else
                    {
                        c.Value = ExportSafe.Cell(txt);
                        if (txt == "—" || txt.EndsWith("%", StringComparison.Ordinal)) c.Style.Alignment.Horizontal = XlH.Right;
                    }
                }
                // The total row carries a heavier top border.
                if (r.Key == "total") ws.Range(i2, 1, i2, b).Style.Border.TopBorder = XlBorderStyle.Medium;
                i2++;
            }
            var rg = ws.Range(first, 1, Math.Max(first, i2 - 1), b);
            rg.Style.Border.OutsideBorder = XlBorderStyle.Thin;
            rg.Style.Border.InsideBorder = XlBorderStyle.Hair;
        }
    }

    /// <summary>Polyline flattening — tessellation ONLY, straight lines; the closing point
    /// is not repeated and nothing here is drawn.</summary>
    public static class SiteGeom
    {
        /// <summary>A polyline flattened — tessellation only, straight lines — the closing
        /// point not repeated. The arc step keeps within the given sagitta; '0' falls to a
        /// thousandth of the radius.</summary>
        public static List<LayPt> Tessellate(IList<double> xs, IList<double> ys,
            IList<double> bulges, double sagitta)
        {
            var pts = new List<LayPt>();
            int n = Math.Min(xs.Count, ys.Count);
            if (n == 0) return pts;
            for (int a = 0; a < n; a++)
            {
                var p = new LayPt(xs[a], ys[a]);
                // The last vertex wraps to the first, so a bulge on the last vertex arcs back to
                // the start and the closing point is never added again.
                var q = new LayPt(xs[(a + 1) % n], ys[(a + 1) % n]);
                pts.Add(p);
                double bl = bulges != null && a < bulges.Count ? bulges[a] : 0;
                if (Math.Abs(bl) < 1e-12) continue;
                // The chord is the straight distance between the two vertices; when they coincide
                // no arc can be built, so the vertex alone stands.
                double chord = Math.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y));
                if (chord <= 0) continue;
                // A bulge is the tangent of a quarter of the sweep, so the sweep is four
                // arctangents; bulge 1 gives a half turn (pi), and a negative bulge sweeps
                // clockwise.
                double sweep = 4.0 * Math.Atan(bl);
                // The radius follows from the chord and half the sweep: a chord of 2 with bulge 1
                // gives sweep pi and radius 1.
                double radius = chord / (2.0 * Math.Sin(Math.Abs(sweep) / 2.0));
                double mx = (p.X + q.X) / 2, my = (p.Y + q.Y) / 2;
                double ux = (q.X - p.X) / chord, uy = (q.Y - p.Y) / chord;
                // The signed distance from the chord's midpoint to the centre along the chord's
                // left normal; with bulge 1 it is 0, so the centre sits on the chord.
                double apexDist = chord / 2 * (1 - bl * bl) / (2 * bl);
                double cx = mx - uy * apexDist, cy = my + ux * apexDist;
                // A sagitta of zero or less falls to a thousandth of the radius, floored so a tiny
                // arc still has a positive tolerance.
                double sag = sagitta > 0 ? sagitta : Math.Max(radius * 0.001, 1e-9);
                // The widest step whose chord stays within the sagitta is 2·acos(1 − s/r); when
                // the tolerance reaches the radius the acos would leave its domain, so a
                // quarter-turn step is used.
                double maxStep = sag >= radius ? Math.PI / 4 : 2 * Math.Acos(1 - sag / radius);
                // At least two segments, so every arc gains at least one midpoint; a radius of 10
                // with sagitta 0.01 gives a step near 0.089 rad, so a half turn takes 36 segments.
                int seg = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / Math.Max(maxStep, 1e-6)));
                // The count is capped at 720 points per arc, whatever the sagitta asks.
                seg = Math.Min(seg, 720);
                double start = Math.Atan2(p.Y - cy, p.X - cx);
                // Points run from 1 to seg−1 only; the arc's end is the next vertex, added on the
                // next pass, so nothing is doubled.
                for (int i = 1; i < seg; i++)
                {
                    double ang = start + sweep * i / seg;
                    pts.Add(new LayPt(cx + radius * Math.Cos(ang), cy + radius * Math.Sin(ang)));
                }
            }
            return pts;
        }
    }
}
