/*
 * Turns a planned run into the short readout text shown before pieces land, and stores run
 * membership on placed entities as AutoCAD extended data. PieceReadout builds lines for a run
 * along a line (Along) or round a closed edge (Edge) from the station distances. It uses
 * RunStations for gaps and dark stretches and MadeUnits for lengths. PieceTag lays a record out as
 * five values in a fixed order: app name, run id, facing, host handle and host distance. Parse,
 * WithHost, Read and Write all depend on that position order, and EnsureApp registers the app name
 * before any write.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Placing
{
    // The English of a drawn way: what this run WILL be, in words, so it
    // can be corrected before a thing lands. Pure text.
    public static class PieceReadout
    {
        /// <summary>
        /// For example, One, 300, twoEdges false and all 12 read "One side of the line clicked ·
        /// 300 … from the edge · 12 in all", with lengths worded by MadeUnits. Both leaves out the
        /// where-clause and the count, and any other value reads as staggered.
        /// </summary>
        public static string Sides(RunSides sides, double edgeMm, bool twoEdges, int all, string unit)
        {
            return (sides == RunSides.Both ? "Both sides" : sides == RunSides.One ? "One side" : "Both, staggered")
                + (sides == RunSides.Both ? "" : twoEdges ? " of the walk" : " of the line clicked")
                + (edgeMm > 0 ? " · " + Len(edgeMm, unit) + " from the edge" : " · on the line")
                + (sides == RunSides.Both ? "" : " · " + all + " in all");
        }

        // The noun for a run's pieces.
        public static string Noun(PieceFacts f, int n)
        {
            // Null facts mean a plant. Every count but 1 takes the plural, so 0 gives "plants".
            var word = f == null ? "plant" : f.IsLight ? "fitting" : "piece";
            return n == 1 ? word : word + "s";
        }

        /// <summary>
        /// d holds station distances along a run of length L. warn comes back true only when the
        /// pools leave dark stretches.
        /// </summary>
        public static string Along(PieceFacts f, IList<double> d, double L, StartEnd rule, double poolMm, string code, string unit, out bool warn)
        {
            warn = false;
            var lines = new List<string>();
            int n = d == null ? 0 : d.Count;
            double gap = RunStations.Gap(d);
            lines.Add(n + " " + Noun(f, n) + (n > 1 ? " · " + Len(gap, unit) + " apart" : ""));
            if (n > 0)
            {
                // head is the space before the first piece and tail the space after the last. The
                // checks run in order: a pool with ToTheEnds reports a half-pool inset; ends equal
                // within 0.5 report each end; then leftover at the far end; otherwise both ends
                // sit on. For example, L 10000 with stations at 1000 and 9000 gives 1000 at each
                // end.
                double head = d[0], tail = L - d[n - 1];
                if (rule == StartEnd.ToTheEnds && poolMm > 0)
                    lines[0] += " · the first and last " + Len(poolMm / 2, unit) + " in";
                else if (Math.Abs(head - tail) < 0.5 && head > 0.5)
                    lines[0] += " · " + Len(head, unit) + " at each end";
                else if (tail > 0.5)
                    lines[0] += " · " + Len(tail, unit) + " left at the far end";
                else
                    lines[0] += " · both ends on";
            }
            if (poolMm > 0 && n > 0)
            {
                // The half pool is passed as the reach of each piece, and false marks an open run,
                // unlike the closed loop in Edge.
                var dark = RunStations.Dark(d, poolMm / 2, L, false);
                string p = "Pools Ø " + Len(poolMm, unit);
                if (n > 1)
                {
                    // Overlap is the pool diameter minus the gap. A pool of 6000 with a gap of
                    // 5000 overlaps by 1000 (about 17%). A gap of 7000 gives −1000, which is
                    // worded as a gap of 1000.
                    double ov = poolMm - gap;
                    p += ov >= 0 ? " overlap " + Len(ov, unit) + " (" + RunStations.Pct(ov / poolMm * 100) + ")"
                                 : " a gap of " + Len(-ov, unit) + " apart";
                }
                p += dark.Count == 0 ? " · no dark stretch" : " · " + DarkWords(dark, unit);
                if (dark.Count > 0) warn = true;
                lines.Add(p);
            }
            // The schedule line appears only when there is a non-blank code and at least one
            // piece.
            if (!string.IsNullOrWhiteSpace(code) && n > 0)
                lines.Add(code.Trim() + " +" + n + " on the schedule");
            return string.Join("\n", (IEnumerable<string>)lines);
        }

        /// <summary>
        /// P is the loop length, corners are positions on it and s is the spacing. The zero Corners
        /// value means one piece on each corner, LeftClear keeps corners free, and any other value
        /// spaces evenly by s.
        /// </summary>
        public static string Edge(PieceFacts f, IList<double> d, double P, IList<double> corners, double s,
            Corners rule, double poolMm, string code, string unit, out bool warn)
        {
            warn = false;
            var lines = new List<string>();
            int n = d == null ? 0 : d.Count;
            int k = corners == null ? 0 : corners.Count;
            string head = n + " " + Noun(f, n) + " round " + Len(P, unit);
            if (rule == default(Corners))
            {
                lines.Add(head + (k > 0 ? " · one on every corner (" + k + ")" : " · evenly all round"));
                if (k > 0)
                {
                    // Each SideGaps entry is read with index 1 as a count and index 2 as a length.
                    // Grouping by length rounded to 0.1 keeps one entry per distinct spacing, so
                    // sides with equal spacing are listed once.
                    var sides = RunStations.SideGaps(P, corners, s)
                        .GroupBy(g => Math.Round(g[2], 1))
                        .Select(g => g.First())
                        .Select(g => (int)g[1] + " × " + Len(g[2], unit))
                        .Distinct()
                        .ToList();
                    if (sides.Count > 0)
                        lines.Add("Sides " + string.Join(" · ", sides) + " (the spacing fitted to each side)");
                }
            }
            else if (rule == Corners.LeftClear)
                lines.Add(head + " · corners left clear, half a space at least");
            else
            {
                lines.Add(head + " · " + Len(s, unit) + " all round");
                // The closing gap is the loop length minus the n−1 full spaces. For example, P
                // 20000, s 3000 and n 7 give 20000 − 18000 = 2000, which is reported because it
                // differs from s by more than 0.5.
                double gap = n > 0 ? P - (n - 1) * s : 0;
                if (n > 1 && gap > 0.5 && Math.Abs(gap - s) > 0.5)
                    lines.Add("The loop closes on a gap of " + Len(gap, unit));
            }
            if (poolMm > 0 && n > 0)
            {
                // true treats the stations as a closed loop, so the stretch between the last piece
                // and the first is also checked.
                var dark = RunStations.Dark(d, poolMm / 2, P, true);
                lines.Add("Pools Ø " + Len(poolMm, unit) + (dark.Count == 0 ? " · no dark stretch" : " · " + DarkWords(dark, unit)));
                if (dark.Count > 0) warn = true;
            }
            if (!string.IsNullOrWhiteSpace(code) && n > 0)
                lines.Add(code.Trim() + " +" + n + " on the schedule");
            return string.Join("\n", (IEnumerable<string>)lines);
        }

        /// <summary>
        /// Each interval is read as start and end. Only the first three lengths are listed, with an
        /// ellipsis when there are more.
        /// </summary>
        public static string DarkWords(IList<double[]> dark, string unit)
        {
            if (dark == null || dark.Count == 0) return "no dark stretch";
            var first = new List<string>();
            foreach (var iv in Take(dark, 3))
                first.Add(Len(iv[1] - iv[0], unit));
            return (dark.Count == 1 ? "1 dark stretch" : dark.Count + " dark stretches")
                + ", red in the ghost: " + string.Join(" · ", first.ToArray())
                + (dark.Count > 3 ? " …" : "");
        }

        private static IEnumerable<double[]> Take(IList<double[]> dark, int n)
        {
            // Stops at whichever comes first, the list end or n, so a shorter list is fine.
            for (int i = 0; i < dark.Count && i < n; i++) yield return dark[i];
        }

        public static string Len(double mm, string unit) { return MadeUnits.SaidIn(mm, unit); }
    }

    // The run data kept on a placed piece as extended data.
    public static class PieceTag
    {
        /// <summary>
        /// The registered application name the data is stored under. 1001, 1000 and 1040 are the
        /// DXF extended-data group codes for the application name, a string and a real.
        /// </summary>
        public const string App = "LS_PIECE";
        public const int CodeApp = 1001, CodeText = 1000, CodeReal = 1040;

        // A member of the run: its run id (one for all its pieces), the
        // degree it stands at, and the host it was placed along.
        public sealed class Record
        {
            /// <summary>
            /// Strings default to empty so a new record writes no nulls.
            /// </summary>
            public string RunId = "";
            public double FacingDeg;
            public string HostHandle = "";
            public double HostMm;
            public bool HasHost { get { return !string.IsNullOrEmpty(HostHandle); } }
        }

        public static List<KeyValuePair<int, object>> Values(Record r)
        {
            // A null record writes the defaults. The facing is normalised through
            // RunStations.Norm, and the distance is written as 0 when there is no host.
            r = r ?? new Record();
            return new List<KeyValuePair<int, object>>
            {
                new KeyValuePair<int, object>(CodeApp, App),
                new KeyValuePair<int, object>(CodeText, r.RunId ?? ""),
                new KeyValuePair<int, object>(CodeReal, RunStations.Norm(r.FacingDeg)),
                new KeyValuePair<int, object>(CodeText, r.HostHandle ?? ""),
                new KeyValuePair<int, object>(CodeReal, r.HasHost ? r.HostMm : 0),
            };
        }

        public static Record Parse(IList<KeyValuePair<int, object>> v)
        {
            if (v == null || v.Count == 0) return null;
            // The first value must be the app name, matched case-insensitively; otherwise the data
            // is not this app's and null comes back. Missing trailing values keep their defaults,
            // so shorter records still parse.
            if (v[0].Key != CodeApp || !string.Equals(v[0].Value as string, App, StringComparison.OrdinalIgnoreCase))
                return null;
            var r = new Record();
            if (v.Count > 1) r.RunId = Text(v[1]);
            if (v.Count > 2) r.FacingDeg = Real(v[2]);
            if (v.Count > 3) r.HostHandle = Text(v[3]);
            if (v.Count > 4) r.HostMm = Real(v[4]);
            return r;
        }

        // <summary>
        // Sets the host handle and distance, keeping whatever was there.
        // A record with nothing else in it yet is given the leading values first.
        // </summary>
        public static List<KeyValuePair<int, object>> WithHost(
            IList<KeyValuePair<int, object>> v, string handle, double mm, double facingDeg)
        {
            // A valid existing list is copied whole, including any values past the fifth;
            // otherwise it starts again from the app name alone. Run id and facing are padded only
            // when absent, so an existing facing wins over facingDeg. The host slots are always
            // replaced, and the distance becomes 0 without a handle or a positive mm.
            var r = new List<KeyValuePair<int, object>>();
            if (Parse(v) != null) r.AddRange(v);
            else r.Add(new KeyValuePair<int, object>(CodeApp, App));

            if (r.Count < 2) r.Add(new KeyValuePair<int, object>(CodeText, ""));
            if (r.Count < 3) r.Add(new KeyValuePair<int, object>(CodeReal, RunStations.Norm(facingDeg)));

            bool has = !string.IsNullOrEmpty(handle);
            var h = new KeyValuePair<int, object>(CodeText, handle ?? "");
            var d = new KeyValuePair<int, object>(CodeReal, has && mm > 0 ? mm : 0);

            if (r.Count < 4) r.Add(h); else r[3] = h;
            if (r.Count < 5) r.Add(d); else r[4] = d;
            return r;
        }

        // Keeps what this app already wrote; updates the host codes.
        public static void WriteHost(Transaction tr, Database db, Entity e,
            string handle, double mm, double facingDeg)
        {
            if (e == null) return;
            var cur = new List<KeyValuePair<int, object>>();
            // Any failure reading the existing data leaves it to start from an empty list.
            try
            {
                using (var rb = e.GetXDataForApplication(App))
                {
                    if (rb != null)
                        foreach (TypedValue tv in rb)
                            cur.Add(new KeyValuePair<int, object>((int)tv.TypeCode, tv.Value));
                }
            }
            catch { cur.Clear(); }
            // The app must be registered before XData naming it is assigned, or AutoCAD rejects
            // the data.
            EnsureApp(db, tr);
            var outs = new List<TypedValue>();
            foreach (var kv in WithHost(cur, handle, mm, facingDeg)) outs.Add(new TypedValue(kv.Key, kv.Value));
            // Assigning XData replaces the data held under this app name with the rebuilt list.
            using (var rb = new ResultBuffer(outs.ToArray())) e.XData = rb;
        }

        private static string Text(KeyValuePair<int, object> kv)
        {
            return kv.Value == null ? "" : Convert.ToString(kv.Value, CultureInfo.InvariantCulture) ?? "";
        }

        private static double Real(KeyValuePair<int, object> kv)
        {
            // A value that cannot convert reads as 0, the same as a missing one.
            try { return kv.Value == null ? 0d : Convert.ToDouble(kv.Value, CultureInfo.InvariantCulture); }
            catch { return 0d; }
        }

        /// <summary>
        /// Overwrites the whole record from r, unlike WriteHost, which keeps what was there.
        /// </summary>
        public static void Write(Transaction tr, Database db, Entity e, Record r)
        {
            if (e == null || r == null) return;
            EnsureApp(db, tr);
            var outs = new List<TypedValue>();
            foreach (var kv in Values(r)) outs.Add(new TypedValue(kv.Key, kv.Value));
            using (var rb = new ResultBuffer(outs.ToArray()))
                e.XData = rb;
        }

        // <summary>The record if the entity is one of ours.</summary>
        public static Record Read(DBObject o)
        {
            // Returns null when the object carries no data under this app, the data is not this
            // app's, or reading throws.
            if (o == null) return null;
            try
            {
                using (var rb = o.GetXDataForApplication(App))
                {
                    if (rb == null) return null;
                    var vals = new List<KeyValuePair<int, object>>();
                    foreach (TypedValue tv in rb) vals.Add(new KeyValuePair<int, object>((int)tv.TypeCode, tv.Value));
                    return Parse(vals);
                }
            }
            catch { return null; }
        }

        public static void EnsureApp(Database db, Transaction tr)
        {
            // Opens the table for read and upgrades it only when the name is missing. tr must be
            // active on db.
            var ra = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (ra.Has(App)) return;
            ra.UpgradeOpen();
            var rec = new RegAppTableRecord { Name = App };
            ra.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }

        /// <summary>
        /// A fresh GUID in the hyphenated "D" form, 36 characters.
        /// </summary>
        public static string NewRunId() { return System.Guid.NewGuid().ToString("D"); }
    }
}
