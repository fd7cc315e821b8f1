/*
 * Lays a title-block strip out as one or more scaled columns of pieces that fit a room of given
 * width and height, optionally folding tall blank rows down to a short head and foot. Of measures
 * the strip, picks its long axis, and cuts it into rows at edges that pass through no box. Units
 * turns the rows into stackable units, and Best uses MinMax and Split to choose a column count and
 * scale. Of then joins each column's units into pieces, shrinks the scale if the fold gaps
 * overflow, centres everything, and records which boxes were folded away.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.TitleBlocks
{
    public static class TbFold
    {
        /// <summary>
        /// Lead and Tail are lengths in strip coordinates kept at the start and end of a folded
        /// row, Cap is the default largest scale, and FoldGap is added after scaling between
        /// stacked pieces.
        /// </summary>
        public const double Lead = 21, Tail = 4, Cap = 4.5, FoldGap = 8;

        public static TbFolded Of(TbTeaching t, double roomW, double roomH, double gapW, double cap = Cap)
        {
            var folded = new TbFolded();
            if (t == null || t.Boxes.Count == 0) return folded;
            // A box reaching past the stated strip size enlarges the strip, so every box lies
            // inside the measured extent.
            var stripW = Math.Max(t.StripW, t.Boxes.Max(b => b.X + b.W));
            var stripH = Math.Max(t.StripH, t.Boxes.Max(b => b.Y + b.H));
            // A strip counts as wide only when clearly longer than tall, e.g. 300 by 200 is wide
            // because 300 > 240, but 230 by 200 is not.
            var wide = stripW > stripH * 1.2;
            folded.Wide = wide;
            var along = wide ? stripW : stripH;
            var breadth = wide ? stripH : stripW;
            var roomAlong = wide ? roomW : roomH;
            var roomAcross = wide ? roomH : roomW;
            Func<TbTaught, double> a0 = b => wide ? b.X : b.Y;
            Func<TbTaught, double> a1 = b => wide ? b.X + b.W : b.Y + b.H;
            Func<TbTaught, double> bw = b => wide ? b.H : b.W;
            // Cut positions are box edges plus both strip ends, rounded to 3 places and
            // deduplicated; a position strictly inside some box by more than 0.01 is dropped so no
            // row splits a box.
            var bounds = t.Boxes.SelectMany(b => new[] { a0(b), a1(b) }).Concat(new[] { 0.0, along })
                .Select(v => Math.Round(v, 3)).Distinct().OrderBy(v => v).ToList()
                .Where(y => y <= 1e-6 || y >= along - 1e-6 || !t.Boxes.Any(b => a0(b) < y - .01 && a1(b) > y + .01)).ToList();
            var rows = new List<double[]>();
            for (var i = 0; i + 1 < bounds.Count; i++)
                if (bounds[i + 1] - bounds[i] > 0.01) rows.Add(new[] { bounds[i], bounds[i + 1] });
            // Plain units and fold-aware units are both scored; the folded layout is used only if
            // it has a head unit and gains more than 2% in scale.
            var u = Units(t, rows, breadth, a0, a1, bw, false);
            var u2 = Units(t, rows, breadth, a0, a1, bw, true);
            List<List<Unit>> b2 = null;
            var s1 = Best(u, breadth, roomAlong, roomAcross, gapW, cap, out var b1);
            double s2 = 0;
            var any = u2.Any(x => x.Head);
            if (any) s2 = Best(u2, breadth, roomAlong, roomAcross, gapW, cap, out b2);
            var two = any && b2 != null && s2 > s1 * 1.02;
            var use = two ? u2 : u;
            var s = two ? s2 : s1;
            var cols = two ? b2 : b1;
            var built = new List<List<TbPiece>>();
            for (var c = 0; c < cols.Count; c++)
            {
                var pieces = new List<TbPiece>();
                TbPiece cur = null;
                // Consecutive units in a column merge into one piece; a Foot unit starts a new
                // piece marked CutStart and a Head unit closes the current one marked CutEnd, so a
                // folded row's hidden middle appears as a break.
                foreach (var x in cols[c])
                {
                    if (cur == null || x.Foot)
                    {
                        cur = new TbPiece { Col = c, CutStart = x.Foot };
                        if (wide) { cur.X0 = x.A0; cur.Y0 = 0; cur.Y1 = stripH; }
                        else { cur.Y0 = x.A0; cur.X0 = 0; cur.X1 = stripW; }
                        pieces.Add(cur);
                    }
                    if (wide) cur.X1 = x.A1; else cur.Y1 = x.A1;
                    if (x.Head) { cur.CutEnd = true; cur = null; }
                }
                built.Add(pieces);
            }
            // Gives the longest column's length along the room at scale sc: scaled piece lengths
            // plus one FoldGap between each pair of pieces, which Best did not count.
            Func<double, double> across = sc => built.Select(ps => ps.Sum(p => wide ? p.X1 - p.X0 : p.Y1 - p.Y0) * sc + Math.Max(0, ps.Count - 1) * FoldGap).DefaultIfEmpty(0).Max();
            var halo = built.Select(ps => Math.Max(0, ps.Count - 1)).DefaultIfEmpty(0).Max();
            if (across(s) > roomAlong)
                s = Math.Max(0.1, s * (roomAlong - halo * FoldGap) / Math.Max(1.0, across(s) - halo * FoldGap));
            var n = built.Count;
            var total = n * breadth * s + (n - 1) * gapW;
            // Offsets centre the block in both directions and clamp at zero, so an oversized
            // layout starts at the room's edge.
            var sx = Math.Max(0.0, (roomAcross - total) / 2.0);
            var sy = Math.Max(0.0, (roomAlong - across(s)) / 2.0);
            for (var c = 0; c < n; c++)
            {
                var acc = sy;
                var along0 = sx + c * (breadth * s + gapW);
                foreach (var p in built[c])
                {
                    if (wide) { p.Px = acc; p.Py = along0; acc += (p.X1 - p.X0) * s + FoldGap; }
                    else { p.Px = along0; p.Py = acc; acc += (p.Y1 - p.Y0) * s + FoldGap; }
                    folded.Pieces.Add(p);
                }
            }
            folded.Scale = s;
            folded.Columns = n;
            // Fold details are reported only for the folded layout: At is the first head's widest
            // blank box, and Hidden sums the removed lengths.
            if (two)
                foreach (var head in use.Where(x => x.Head))
                {
                    if (folded.At.Length == 0) folded.At = head.Box;
                    folded.Folded.AddRange(head.All);
                    folded.Hidden += head.Hide;
                }
            return folded;
        }

        /// <summary>
        /// A stackable slice along the long axis: A0 and A1 bound it, H is its length, Head or Foot
        /// marks the ends of a folded row, Hide is the length dropped between them, and All lists
        /// the row's box ids.
        /// </summary>
        sealed class Unit
        {
            public double A0, A1, H, Hide;
            public bool Head, Foot;
            public string Box = "";
            public List<string> All = new List<string>();
        }

        /// <summary>
        /// Logos and number, keyplan, revisions, bar and north boxes never count as blank; a "same"
        /// box is blank when its words are missing or empty; any other box is blank when its source
        /// or name marks it as empty space or a spacer.
        /// </summary>
        public static bool Empty(TbTaught b)
        {
            if (b == null || b.IsLogo || b.Kind == "number" || b.Kind == "keyplan" || b.Kind == "revisions"
                || b.Kind == "bar" || b.Kind == "north") return false;
            if (b.Prints == "same") return string.IsNullOrEmpty(b.SameWords ?? "");
            var src = TbSources.Canon(b.From ?? "");
            return src == "The Project ▸ General Notes"
                || src == "Empty Space"
                || (b.From ?? "").IndexOf("Spacer", StringComparison.OrdinalIgnoreCase) >= 0
                || b.Name == "Spacer" || b.Name == "Empty Space";
        }

        /// <summary>
        /// Each row keeps every box overlapping it by more than 0.01; with fold set, a qualifying
        /// row becomes a head unit and a foot unit instead of one full-length unit.
        /// </summary>
        static List<Unit> Units(TbTeaching t, List<double[]> rows, double breadth, Func<TbTaught, double> a0, Func<TbTaught, double> a1,
                                Func<TbTaught, double> bw, bool fold)
        {
            var o = new List<Unit>();
            foreach (var r in rows)
            {
                var h = r[1] - r[0];
                var els = t.Boxes.Where(b => a0(b) < r[1] - .01 && a1(b) > r[0] + .01).ToList();
                var bnd = els.Where(Empty).ToList();
                var lin = els.Where(b => !Empty(b)).ToList();
                var atArea = els.All(b => a0(b) <= r[0] + .01 && a1(b) >= r[1] - .01);
                // Folding requires every box to span the whole row, blank boxes covering at least
                // 70% of the breadth, the remaining boxes being words or "same" boxes, and a row
                // longer than 35.
                var heads = fold && atArea && bnd.Count > 0 && bnd.Sum(bw) >= breadth * 0.7
                            && lin.All(b => b.IsWords || b.Prints == "same") && h > 35;
                var foot = lin.Count == 0 ? Tail : Math.Max(Tail, 10.0);
                // E.g. a row of length 80 with non-blank boxes has foot 10, so it keeps 21 + 10
                // and hides 49; with non-blank boxes a row must exceed 41.
                if (heads && h > Lead + foot + 10)
                {
                    var lead = new Unit { A0 = r[0], A1 = r[0] + Lead, H = Lead, Head = true,
                        Box = bnd.OrderByDescending(bw).First().Id, Hide = h - Lead - foot };
                    lead.All.AddRange(els.Select(b => b.Id));
                    o.Add(lead);
                    o.Add(new Unit { A0 = r[1] - foot, A1 = r[1], H = foot, Foot = true, Box = lead.Box });
                }
                else o.Add(new Unit { A0 = r[0], A1 = r[1], H = h });
            }
            return o;
        }

        /// <summary>
        /// Tries 1 to 8 columns, never more than the unit count, stopping once columns cannot fit
        /// across; returns the largest scale found, at least 0.1, with its columns in bestCols.
        /// </summary>
        static double Best(List<Unit> units, double breadth, double roomAlong, double roomAcross, double gap, double cap,
                           out List<List<Unit>> bestCols)
        {
            bestCols = null;
            double best = -1;
            for (var n = 1; n <= Math.Min(8, Math.Max(1, units.Count)); n++)
            {
                var ca = (roomAcross - (n - 1) * gap) / Math.Max(1, n * breadth);
                if (ca <= 0) break;
                // Scale is limited by the cap, by the width per column, and by the shortest
                // possible tallest column from MinMax.
                var s = Math.Min(cap, Math.Min(ca, roomAlong / Math.Max(1.0, MinMax(units, n))));
                var cols = Split(units, n, roomAlong / s + 0.000001, out var c1, out _);
                // A second split with 10% more length is taken when it needs fewer costly breaks,
                // and the scale then shrinks so its tallest column still fits.
                var cols2 = Split(units, n, (roomAlong / s) * 1.1 + 0.000001, out var c2, out var h2);
                if (c2 < c1) { cols = cols2; s = Math.Min(s, roomAlong / Math.Max(1.0, h2)); }
                // Layouts whose shortest column is under a third of the tallest are skipped, and a
                // new count must beat the best scale by more than 1%.
                if (cols.Count > 1 && cols.Select(col => col.Sum(u => u.H)).ToList() is var lens // pyramid
                    && lens.Min() < lens.Max() / 3.0) continue;
                if (s > best * 1.01) { best = s; bestCols = cols; }
            }
            // When every count was skipped or the first count could not fit across, one column is
            // used at the scale that fits its whole length.
            if (bestCols == null)
            {
                bestCols = new List<List<Unit>> { units.ToList() };
                best = Math.Min(cap, Math.Min(roomAcross / Math.Max(1.0, breadth), roomAlong / Math.Max(1.0, units.Sum(u => u.H))));
            }
            return Math.Max(0.1, best);
        }

        /// <summary>
        /// Finds the smallest possible tallest column when the units are split in order into at
        /// most n non-empty columns; e.g. heights 10, 20, 30 with n = 2 give 30, from 10+20 then
        /// 30.
        /// </summary>
        static double MinMax(List<Unit> u, int n)
        {
            int m = u.Count;
            var p = new double[m + 1];
            for (var i = 0; i < m; i++) p[i + 1] = p[i] + u[i].H;
            // DP: A[k][i] = best taller line so far splitting the first i units into k lines.
            var A = new double[n + 1, m + 1];
            for (int k = 0; k <= n; k++)
                for (int i = 0; i <= m; i++) A[k, i] = double.MaxValue;
            A[0, 0] = 0;
            for (int k = 1; k <= n; k++)
                for (int i = 1; i <= m; i++)
                    for (int j = k - 1; j < i; j++)
                    {
                        if (A[k - 1, j] >= double.MaxValue) continue;
                        A[k, i] = Math.Min(A[k, i], Math.Max(A[k - 1, j], p[i] - p[j]));
                    }
            var ans = double.MaxValue;
            for (int k = 1; k <= n; k++) ans = Math.Min(ans, A[k, m]);
            return ans;
        }

        /// <summary>
        /// Splits units in order into at most n columns no longer than cap, first minimising costly
        /// breaks, then the tallest column.
        /// </summary>
        static List<List<Unit>> Split(List<Unit> u, int n, double cap, out int bestCost, out double tallest)
        {
            bestCost = int.MaxValue;
            tallest = double.MaxValue;
            int m = u.Count;
            var p = new double[m + 1];
            for (var i = 0; i < m; i++) p[i + 1] = p[i] + u[i].H;
            var C = new int[n + 1, m + 1];      // C[k][i] is the best cost (then tallest taller line)
            var A = new double[n + 1, m + 1];   // of the first i units in exactly k lines
            var FROM = new int[n + 1, m + 1];
            for (int k = 0; k <= n; k++)
                for (int i = 0; i <= m; i++) { C[k, i] = int.MaxValue; A[k, i] = double.MaxValue; FROM[k, i] = -1; }
            C[0, 0] = 0; A[0, 0] = 0;
            for (int k = 1; k <= n; k++)
                for (int i = 1; i <= m; i++)
                    for (int j = k - 1; j < i; j++)
                    {
                        if (C[k - 1, j] == int.MaxValue) continue;
                        var d = p[i] - p[j];
                        if (d > cap) continue;
                        // A break costs 1 unless it falls between a Head and the Foot just after
                        // it, so cutting a folded row across columns is free.
                        var c0 = C[k - 1, j] + (j > 0 && (!u[j - 1].Head || !u[j].Foot) ? 1 : 0);
                        var a = Math.Max(A[k - 1, j], d);
                        if (c0 < C[k, i] || (c0 == C[k, i] && a < A[k, i] - 1e-9)) { C[k, i] = c0; A[k, i] = a; FROM[k, i] = j; }
                    }
            int bk = -1;
            for (int k = 1; k <= n; k++)
                if (C[k, m] != int.MaxValue && (bk < 0 || C[k, m] < C[bk, m] || (C[k, m] == C[bk, m] && A[k, m] < A[bk, m] - 1e-6))) bk = k;
            var cols = new List<List<Unit>>();
            // With no feasible split, all units go in one column and the cost stays at
            // int.MaxValue so callers never prefer it.
            if (bk < 0)
            {
                cols.Add(u.ToList());
                tallest = u.Sum(x => x.H);
                bestCost = int.MaxValue;
                return cols;
            }
            bestCost = C[bk, m];
            tallest = A[bk, m];
            int end = m;
            // Walks the FROM links back from the last unit, inserting each column at the front so
            // the columns stay in strip order.
            for (int k = bk; k >= 1; k--) { int j0 = FROM[k, end]; cols.Insert(0, u.Skip(j0).Take(end - j0).ToList()); end = j0; }
            return cols;
        }
    }
}
