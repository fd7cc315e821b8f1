using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.SiteUse
{
    /// <summary>
    /// Moves from one Usage to another, optionally limited to one Usage kind. Stored as a project setting.
    /// </summary>
    public static class UsageMoves
    {
        public const string Key = "pj_usage_moves";

        /// <summary>From>To>Kind per line; blank kind covers all. Junk lines and a move to the same thing are not kept.</summary>
        public static List<UsageMove> Parse(string text)
        {
            var list = new List<UsageMove>();
            foreach (var raw in (text ?? "").Split('\n'))
            {
                // Spaces and a trailing CR from Windows line endings are trimmed before splitting,
                // so a saved text with CRLF reads back the same. Parts after the third are
                // ignored.
                var p = raw.Trim('\r', ' ').Split('>');
                if (p.Length >= 2 && p[0].Length > 0 && p[1].Length > 0 && p[0] != p[1]) list.Add(new UsageMove(p[0], p[1], p.Length > 2 ? p[2] : ""));
            }
            return list;
        }

        public static string Format(IEnumerable<UsageMove> moves)
        {
            // Kind is always written, even when empty, so a line reads back as From>To> and Parse
            // takes the blank third part as all kinds.
            return string.Join("\n", (moves ?? Enumerable.Empty<UsageMove>()).Where(m => m != null && m.From.Length > 0 && m.To.Length > 0).Select(m => m.From + ">" + m.To + ">" + m.Kind));
        }

        /// <summary>
        /// Adds one move to a copy of the list: a move from the same Usage and kind is replaced, moves that led to its source are
        /// redirected to its target, moves that now lead to themselves and the exact reverse move are dropped.
        /// </summary>
        public static List<UsageMove> Add(IEnumerable<UsageMove> moves, UsageMove m)
        {
            // The moves are copied because the redirect step changes To in place, and the caller's
            // list must stay untouched.
            var list = (moves ?? Enumerable.Empty<UsageMove>()).Where(x => x != null).Select(x => new UsageMove(x.From, x.To, x.Kind)).ToList();
            if (m == null || m.From.Length == 0 || m.To.Length == 0 || m.From == m.To) return list;
            // Kind is compared ignoring case here, while From and To are compared exactly.
            list.RemoveAll(x => x.From == m.From && string.Equals(x.Kind, m.Kind, StringComparison.OrdinalIgnoreCase));
            // A move's target may itself be the source of an earlier move, so redirecting here
            // keeps every chain one step long: A>B then B>C leaves A>C and B>C. A blank kind on
            // the new move redirects moves of every kind.
            var next = list.FirstOrDefault(x => x.From == m.To && x.To != m.From && (x.Kind.Length == 0 || string.Equals(x.Kind, m.Kind, StringComparison.OrdinalIgnoreCase)));
            var to = next == null ? m.To : next.To;
            foreach (var x in list) if (x.To == m.From && (m.Kind.Length == 0 || string.Equals(x.Kind, m.Kind, StringComparison.OrdinalIgnoreCase))) x.To = to;
            // Redirecting can turn a move into its own reverse, for example C>B followed by B>C
            // makes C>C, and such a move would map a wear onto itself.
            list.RemoveAll(x => x.From == x.To);
            // Keeping both A>B and B>A would let the two moves undo each other depending on which
            // one is met first.
            list.RemoveAll(x => x.From == m.To && x.To == m.From && string.Equals(x.Kind, m.Kind, StringComparison.OrdinalIgnoreCase));
            list.Add(new UsageMove(m.From, to, m.Kind));
            return list;
        }

        /// <summary>
        /// Maps each wear through the first move that fits the kind; wears with no move stay. Duplicates are merged.
        /// `changed` tells whether anything was moved or merged.
        /// </summary>
        public static List<string> Apply(IList<string> wears, string kind, IEnumerable<UsageMove> moves, out bool changed)
        {
            var ms = (moves ?? Enumerable.Empty<UsageMove>()).Where(m => m != null && m.Fits(kind)).ToList();
            changed = false;
            var outw = new List<string>();
            foreach (var id in wears ?? new List<string>())
            {
                // Only the first fitting move counts. Because Add keeps chains one step long, a
                // wear is never moved twice in one pass.
                var m = ms.FirstOrDefault(x => x.From == id);
                var to = m == null ? id : m.To;
                if (m != null) changed = true;
                // Two wears can map to the same target, for example A>C applied to [A, C]. Only
                // the first is kept, and this counts as a change even when no move fired.
                if (!outw.Contains(to)) outw.Add(to); else changed = true;
            }
            return outw;
        }

        /// <summary>Among these wears, any a move is waiting on — for saying the wear list is out of step with the date.</summary>
        public static List<UsageMove> Waiting(IList<string> wears, string kind, IEnumerable<UsageMove> moves)
        {
            var w = wears ?? new List<string>();
            return (moves ?? Enumerable.Empty<UsageMove>()).Where(m => m != null && m.Fits(kind) && w.Contains(m.From)).ToList();
        }

        /// <summary>
        /// A failed read is noted and gives an empty list, so callers carry on as if no moves were
        /// set.
        /// </summary>
        public static List<UsageMove> Read() { try { return Parse(Data.Db.GetSetting(Key)); } catch (Exception ex) { Fault.Note("UsageMoves.Read", ex); return new List<UsageMove>(); } }
        public static void Save(IEnumerable<UsageMove> moves) { try { Data.Db.SetSetting(Key, Format(moves)); } catch (Exception ex) { Fault.Note("UsageMoves.Save — the move was not kept", ex); } }
        public static string Text() { try { return Data.Db.GetSetting(Key) ?? ""; } catch { return ""; } }
    }

    /// <summary>
    /// One row on the plan's legend — a usage, a zone, or the left-over open space — with what a chart of it is to be keyed by.
    /// </summary>
    public sealed class LegendRow
    {
        public string UsageId = "";
        public string Code = "";
        public string Name = "";
        public string Colour = "";
        /// <summary>Raw area; formatted only when drawn.</summary>
        public double Raw;
        public bool Zone;
    }

    public static class UsagePlanLegend
    {
        public const int ModeM2 = 0;
        public const int ModePct = 1;
        public const int ModeOff = 2;

        /// <summary>The colour a green area is drawn in when nothing else says what it is, with its own name in the key.</summary>
        public const string NoUsageColour = "#B4B4B4";
        public const string NoUsageName = "No Usage Set";

        /// <summary>The setting key for the legend's state.</summary>
        public const string LegendKey = "pj_usageplan_legend";

        /// <summary>
        /// One row per Usage with its area, including a row for area with no Usage set; largest first, then by name.
        /// </summary>
        public static List<LegendRow> Rows(SiteResult f, Func<string, Data.Usage> find)
        {
            var rows = new List<LegendRow>();
            if (f == null || f.NoPlot) return rows;
            // Areas at or below 1e-9 are treated as absent and get no row.
            foreach (var kv in f.ByUsage.Where(x => x.Value > 1e-9))
            {
                // An empty key holds the area that has no Usage set.
                if (kv.Key.Length == 0) { rows.Add(new LegendRow { Name = NoUsageName, Code = "—", Colour = NoUsageColour, Raw = kv.Value }); continue; }
                var u = find == null ? null : find(kv.Key);
                rows.Add(new LegendRow { UsageId = kv.Key, Raw = kv.Value,
                    Name = u != null ? u.Name : "A Usage No Longer in the List",
                    Code = u != null ? (u.Code ?? "") : "?",
                    Colour = u != null ? u.Colour : NoUsageColour });
            }
            // Areas are scaled by the largest before rounding, so rows whose sizes agree to six
            // places relative to it sort by name instead of by floating-point noise. The 1e-12
            // floor keeps the division finite.
            var big = rows.Count == 0 ? 1.0 : Math.Max(1e-12, rows.Max(x => x.Raw));
            return rows.OrderByDescending(x => Math.Round(x.Raw / big, 6)).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>One row per zone the site carries, named after its Usage if it has one.</summary>
        public static List<LegendRow> Zones(SiteResult f, Func<string, Data.Usage> find)
        {
            var rows = new List<LegendRow>();
            if (f == null) return rows;
            foreach (var z in f.Zones)
            {
                var u = find == null || string.IsNullOrEmpty(z.UsageId) ? null : find(z.UsageId);
                rows.Add(new LegendRow { UsageId = z.UsageId ?? "", Raw = z.Whole, Zone = true,
                    Name = (u != null ? u.Name : "A Zone With No Usage") + " (zone)",
                    Code = u != null ? (u.Code ?? "") : "—",
                    Colour = u != null ? u.Colour : NoUsageColour });
            }
            return rows;
        }

        /// <summary>One line for the legend: how many Usages the site carries and how many zones.</summary>
        public static string Summary(SiteResult f)
        {
            if (f == null || f.NoPlot) return "";
            var u = f.ByUsage.Count(x => x.Key.Length > 0 && x.Value > 1e-9);
            var z = f.Zones.Count;
            return u + (u == 1 ? " usage" : " usages") + " · " + z + (z == 1 ? " zone" : " zones");
        }

        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// The legend as a table: each Usage with its area (and its share of the open space in the percentage mode), the open space,
        /// the zones, the building and the plot. Null when the mode is Off or there is no plot.
        /// </summary>
        public static LandscapeSuite.Core.Tables.TableSheet Sheet(SiteResult f, List<LegendRow> rows, List<LegendRow> zones, int mode, Func<double, string> area, string areaUnit, string buildingLabel)
        {
            if (mode == ModeOff || f == null || f.NoPlot) return null;
            if (area == null) area = r => r.ToString("0.0", Inv);
            var pct = mode == ModePct;
            var t = new LandscapeSuite.Core.Tables.TableSheet { Type = ScheduleBuilder.ScheduleType.SiteFigures, As = LandscapeSuite.Core.Tables.TableAs.Table, Title = "Usage Plan", AreaUnit = string.IsNullOrEmpty(areaUnit) ? "m²" : areaUnit };
            t.Cols.Add(new LandscapeSuite.Core.Tables.SheetCol { Key = "code", Header = "", Kind = ScheduleBuilder.CellKind.Text, Align = LandscapeSuite.Core.Tables.CellAlign.Center });
            t.Cols.Add(new LandscapeSuite.Core.Tables.SheetCol { Key = "usage", Header = "Usage", Kind = ScheduleBuilder.CellKind.Text, Align = LandscapeSuite.Core.Tables.CellAlign.Left });
            t.Cols.Add(new LandscapeSuite.Core.Tables.SheetCol { Key = "m2", Header = t.AreaUnit, Kind = ScheduleBuilder.CellKind.Text, Align = LandscapeSuite.Core.Tables.CellAlign.Right });
            if (pct) t.Cols.Add(new LandscapeSuite.Core.Tables.SheetCol { Key = "open", Header = "of Open", Kind = ScheduleBuilder.CellKind.Text, Align = LandscapeSuite.Core.Tables.CellAlign.Right });
            Action<string, string, string, string> add = (code, name, m2, opn) =>
            {
                var r = new LandscapeSuite.Core.Tables.SheetRow { Key = name };
                r.Texts.Add(code); r.Texts.Add(name); r.Texts.Add(m2); if (pct) r.Texts.Add(opn);
                // Each row gets one empty cell per column so Cells stays the same length as Cols,
                // while the shown values live in Texts.
                foreach (var c in t.Cols) r.Cells.Add(null);
                t.Rows.Add(r);
            };
            // The share is taken of the open space, not of the plot, so the open-space row itself
            // reads 100 %.
            foreach (var u in rows ?? new List<LegendRow>()) add(u.Code, u.Name, area(u.Raw), SiteResult.Pct(u.Raw, f.Open).ToString("0.00", Inv) + " %");
            add("", "Open Space", area(f.Open), "100.00 %");
            // Zones overlap the usage areas, so they show "not added" and are left out of the
            // share.
            foreach (var z in zones ?? new List<LegendRow>()) add(z.Code, z.Name, area(z.Raw), "not added");
            add("", string.IsNullOrEmpty(buildingLabel) ? "Building" : buildingLabel, area(f.Building), "");
            add("", "Plot", area(f.Plot), "");
            return t;
        }

        /// <summary>A point to place the label on: of a grid over the bounding box, the point inside the shape that lies farthest
        /// from any of its edges.</summary>
        public static LandscapeSuite.Core.Lay.LayPt LabelPoint(SiteShape s)
        {
            if (s == null || s.Loops.Count == 0 || s.Loops[0].Count == 0) return new LandscapeSuite.Core.Lay.LayPt(0, 0);
            var x0 = s.Loops.SelectMany(l => l).Min(p => p.X); var x1 = s.Loops.SelectMany(l => l).Max(p => p.X);
            var y0 = s.Loops.SelectMany(l => l).Min(p => p.Y); var y1 = s.Loops.SelectMany(l => l).Max(p => p.Y);
            // If no grid point falls inside, as can happen with a very thin shape, the first
            // vertex is returned.
            var best = s.Loops[0][0]; double bd = -1;
            const int N = 25;
            for (var i = 0; i < N; i++) for (var j = 0; j < N; j++)
            {
                // Samples are taken at cell centres of a 25 by 25 grid, so none lies on the box
                // edge. For a 10 m wide box, x runs 0.2, 0.6, up to 9.8.
                var p = new LandscapeSuite.Core.Lay.LayPt(x0 + (x1 - x0) * (i + 0.5) / N, y0 + (y1 - y0) * (j + 0.5) / N);
                if (!SiteUseChecks.Inside(s, p)) continue;
                var d = double.MaxValue;
                // The distance is measured to every loop, holes included, so the point stays clear
                // of inner edges too. Here q trails k, which closes each loop from its last vertex
                // back to its first.
                foreach (var l in s.Loops) for (int k = 0, q = l.Count - 1; k < l.Count; q = k++) d = Math.Min(d, SegDist(p, l[q], l[k]));
                if (d > bd) { bd = d; best = p; }
            }
            return best;
        }

        static double SegDist(LandscapeSuite.Core.Lay.LayPt p, LandscapeSuite.Core.Lay.LayPt a, LandscapeSuite.Core.Lay.LayPt b)
        {
            var ab = b - a; var l = ab.Dot(ab);
            // The projection is clamped to the segment, so ends count as points. A zero-length
            // segment gives the distance to a.
            var u = l > 0 ? Math.Max(0, Math.Min(1, (p - a).Dot(ab) / l)) : 0;
            return (p - (a + ab * u)).Length;
        }

        /// <summary>
        /// These entries are in the order of ModeM2, ModePct and ModeOff, so an index into this
        /// array is a mode value.
        /// </summary>
        public static readonly string[] Modes = { "m² per Usage", "m² and % of Open", "Off" };

        /// <summary>The smallest scale from the list at which the plot fits inside the box in both directions; the largest listed
        /// scale when none does.</summary>
        public static int FitScale(double plotWmm, double plotHmm, double boxWmm, double boxHmm)
        {
            var cat = new[] { 200, 250, 500, 1000, 1250, 2000, 2500, 5000, 10000 };
            // The plot size is divided by the scale. For example, a 60000 mm plot at 1:500 is 120
            // mm, which fits a 150 mm box. The list is ascending, so the first scale that fits is
            // the largest drawing. The 1e-6 margin lets exact fits pass.
            foreach (var s in cat) if (plotWmm / s <= boxWmm + 1e-6 && plotHmm / s <= boxHmm + 1e-6) return s;
            return cat[cat.Length - 1];
        }
    }
}
