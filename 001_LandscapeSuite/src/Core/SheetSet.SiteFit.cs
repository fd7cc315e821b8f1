using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    public static partial class SheetSet
    {
        // Why a drawing reads as changed since its issue, in one line for the register.
        public static SinceLine Since(ProjectSheet s, DateTime? saved)
        {
            var l = new SinceLine();
            if (s == null) return l;
            if (!IsIssued(s)) { l.Never = true; l.Head = "never issued"; return l; }

            // A drawing that now stands at another number reads as renumbered.
            if (s.MovedSinceIssue)
            {
                l.Changed = true;
                l.Head = "Renumbered";
                string was = WasBefore(s);
                // When no earlier number is found, the number at issue is shown instead.
                l.Why = "was " + (was.Length > 0 ? was : s.IssuedNumber) + " at " + Letter(s);
                return l;
            }

            // The issue note's words, the cut and the cloud word, each read through
            // its hook; a hook that throws counts as no answer.
            string words = null;
            var wf = WordsChange;
            try { if (wf != null) words = wf(s); } catch { words = null; }

            string cut = null, look = null;
            var cf = CutChange;
            try { if (cf != null) cut = cf(s); } catch { cut = null; }
            var lf = LookChange;
            try { look = lf != null ? lf(s) : null; } catch { look = null; }

            // Once either hook answers, even with an empty string, the save date is never
            // consulted. If the cut, look and words answers are all empty, the drawing reads as in
            // step.
            if (cut != null || look != null)
            {
                var why = new List<string>();
                if (!string.IsNullOrEmpty(cut)) why.Add(cut);
                if (!string.IsNullOrEmpty(look)) why.Add(look);
                if (!string.IsNullOrEmpty(words)) why.Add(words);
                if (why.Count > 0)
                {
                    l.Changed = true;
                    l.Head = "Changed";
                    l.Why = string.Join(" · ", why.ToArray());
                }
                else
                {
                    l.Head = "in step";
                    l.Why = "at " + Letter(s);
                }
                return l;
            }

            if (!string.IsNullOrEmpty(words)) { l.Changed = true; l.Head = "Changed"; l.Why = words; return l; }

            // Otherwise a file saved after the issue date reads as changed.
            DateTime repub;
            // Only calendar dates are compared, so a save on the issue day itself does not count.
            // An issue date that does not parse skips this test.
            if (saved.HasValue && DateTime.TryParse(s.Issued ?? "", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out repub) && saved.Value.Date > repub.Date)
            {
                l.Changed = true; l.Head = "Changed"; l.Why = "file saved " + saved.Value.ToString("d MMM", CultureInfo.InvariantCulture);
                return l;
            }

            l.Head = "in step";
            l.Why = "at " + Letter(s);
            return l;
        }

        // The letter a drawing stands at: the title block when it has been read,
        // otherwise the stored revision letter.
        static string Letter(ProjectSheet s)
        {
            Func<ProjectSheet, string> f = LetterOf;
            // A hook that throws or gives an empty letter falls back to the stored revision.
            if (f != null) { try { string letter = f(s); if (!string.IsNullOrEmpty(letter)) return letter; } catch { } }
            return s.Rev ?? "";
        }

        // The cuts of the set whose sheets read as changed.
        public static HashSet<int> LitCuts(List<ProjectSheet> set, Func<ProjectSheet, bool> changed)
        {
            var hit = new HashSet<int>();
            if (set == null || changed == null) return hit;
            foreach (ProjectSheet s in set)
            {
                // Sheets that are out, lost (negative cut) or uncut (zero) never light a cut.
                if (s == null || IsOut(s) || s.Cut <= 0) continue;
                if (!changed(s)) continue;
                hit.Add(s.Cut);
            }
            return hit;
        }

        // A layout's scale as text: "1:50", "20:1". Blank when the values give no
        // usable scale, so a strange layout shows nothing rather than a wrong number.
        public static string ScaleText(double customScale, double mmPerUnit)
        {
            if (customScale <= 1e-12 || mmPerUnit <= 0 || double.IsNaN(customScale) || double.IsInfinity(customScale)) return "";
            double paper = mmPerUnit / customScale;
            if (paper < 1) return Math.Round(1 / paper).ToString("0", CultureInfo.InvariantCulture) + ":1";
            double whole = Math.Round(paper);
            // A ratio within 1% of a whole number prints as whole; otherwise it keeps one decimal.
            // For example, customScale 0.02 with 1 mm a unit gives paper 50 and "1:50". Paper
            // 12.34 misses 12 by 0.34, more than 0.1234, so it prints "1:12.3". Paper 0.05 takes
            // the branch above and prints "20:1".
            if (Math.Abs(paper - whole) > 0.01 * Math.Max(1, paper)) return "1:" + paper.ToString("0.#", CultureInfo.InvariantCulture);
            return "1:" + whole.ToString("0", CultureInfo.InvariantCulture);
        }

        // Every sheet of a browsed drawing takes the scale its layout declares.
        // Returns the number of sheets changed.
        public static int TakeScales(Project p, string path, DrawingFacts f)
        {
            if (p == null || f == null || f.LayoutScales == null || f.LayoutScales.Count == 0 || string.IsNullOrEmpty(path)) return 0;
            int changed = 0;
            foreach (ProjectSheet s in Db.GetSheetsAll(p.Id))
            {
                // Paths match ignoring case, and only sheets whose scale actually differs are
                // written back.
                if (!string.Equals(s.Path, path, StringComparison.OrdinalIgnoreCase)) continue;
                string best;
                if (!f.LayoutScales.TryGetValue(s.Layout ?? "", out best) || string.IsNullOrEmpty(best)) continue;
                if (string.Equals(best, s.Scale ?? "", StringComparison.Ordinal)) continue;
                s.Scale = best; Db.UpdateSheet(s); changed++;
            }
            return changed;
        }

        // Fit the laid set to a site outline. On a path the cuts the site does not
        // touch are taken out; on a grid sixteen lattice phases are tried, the one
        // needing the fewest cuts is kept and the extent rebased on those cuts.
        public static FitResult FitToSite(KeyPlan k, List<double[]> boundary, double mmPerUnit)
        {
            var r = new FitResult();
            if (k == null) { r.Refused = "No key plan."; return r; }
            if (boundary == null || boundary.Count < 3) { r.Refused = "Pick a closed outline of the site: three corners or more."; return r; }
            if (mmPerUnit <= 0) { r.Refused = "The drawing declares no unit, so the cuts cannot be laid on it at a scale. Set its unit first; the suite never guesses one."; return r; }
            if (k.Fw <= 0 || k.Fh <= 0) { r.Refused = "The sheet has no frame yet: set the paper on The Sheet."; return r; }

            var site = new List<double[]>();
            // The outline arrives in drawing units and is stored in millimetres. For example, 2.5
            // units at 1000 mm a unit become 2500.
            foreach (var v in boundary) site.Add(new[] { v[0] * mmPerUnit, v[1] * mmPerUnit });
            k.Site = site;
            // A new fit discards every earlier hand edit, both added and removed cuts, along with
            // the previous fit's record.
            k.Extra.Clear();
            k.Gone.Clear();
            k.FitGone.Clear();

            if (k.Mode == "path")
            {
                var frames = Frames(k);
                r.Laid = frames.Count;
                foreach (Frame f in frames) if (!Touches(f, site)) { k.Gone.Add(f.Cell); r.Dropped.Add(f.Label); }
                // If every path cut would go, nothing is removed and the fit is refused. Laid and
                // Kept are still filled in, and FitGone ends up empty.
                if (k.Gone.Count >= frames.Count)
                {
                    k.Gone.Clear(); r.Dropped.Clear();
                    r.Refused = "The road does not pass the site: pick the path along it first.";
                }
                KeepFitGone(k);
                r.Kept = CutCount(k);
                return r;
            }

            // The site's corner in the lattice's own rotation is the base origin.
            double[] col, row; double angle;
            LatticeSteps(k, out col, out row, out angle);
            double ar = angle * Math.PI / 180.0, cs = Math.Cos(ar), sn = Math.Sin(ar);
            double minU = 1e18, maxV = -1e18;
            foreach (double[] p in site)
            {
                double u = p[0] * cs + p[1] * sn, v = -p[0] * sn + p[1] * cs;
                minU = Math.Min(minU, u); maxV = Math.Max(maxV, v);
            }
            // The corner at least u and greatest v, rotated back to world axes, becomes the
            // unshifted origin.
            double baseX = minU * cs - maxV * sn;
            double baseY = minU * sn + maxV * cs;

            // A zero determinant means the column and row steps are parallel. The lattice cannot
            // be inverted, and CellsOver divides by this value.
            double det = col[0] * row[1] - col[1] * row[0];
            if (Math.Abs(det) < 1e-9) { r.Refused = "The lattice has no room at this overlap."; return r; }

            // Try the lattice at quarter-cut phases and keep the one with fewest cells.
            List<int[]> kept = null;
            double bo = 0, bp = 0;
            double[] phases = { 0, 0.25, 0.5, 0.75 };
            foreach (double g0 in phases)
                foreach (double g1 in phases)
                {
                    // Each phase moves the origin back by a quarter step along a column, a row or
                    // both. That gives 4 × 4 = 16 trials; strict less-than keeps the earliest on a
                    // tie, so phase (0, 0) wins ties.
                    k.OriginX = baseX - g0 * col[0] - g1 * row[0];
                    k.OriginY = baseY - g0 * col[1] - g1 * row[1];
                    var cells = CellsOver(k, site, col, row, det);
                    if (cells == null) { r.Refused = "The site is too big for this scale: more than 59 cuts a side."; return r; }
                    if (kept == null || cells.Count < kept.Count)
                    { kept = cells; bo = k.OriginX; bp = k.OriginY; }
                }

            if (kept == null || kept.Count == 0) { r.Refused = "No cut covers the site."; return r; }

            int rMin = int.MaxValue, rMax = int.MinValue, cMin = int.MaxValue, cMax = int.MinValue;
            foreach (int[] kc in kept)
            {
                rMin = Math.Min(rMin, kc[0]); rMax = Math.Max(rMax, kc[0]);
                cMin = Math.Min(cMin, kc[1]); cMax = Math.Max(cMax, kc[1]);
            }
            if (rMax - rMin + 1 > 59 || cMax - cMin + 1 > 59)
            { r.Refused = "The site is too big for this scale: more than 59 cuts a side."; return r; }

            // Rebase the extent on the kept bounding box.
            k.OriginX = bo + rMin * row[0] + cMin * col[0];
            k.OriginY = bp + rMin * row[1] + cMin * col[1];
            k.Rows = rMax - rMin + 1; k.Cols = cMax - cMin + 1;

            var since = new HashSet<string>();
            foreach (int[] kc in kept) since.Add((kc[0] - rMin) + "," + (kc[1] - cMin));

            var laid = Frames(k);
            r.Laid = laid.Count;
            foreach (Frame f in laid) if (!since.Contains(f.Cell[0] + "," + f.Cell[1])) { k.Gone.Add(f.Cell); r.Dropped.Add(f.Label); }
            KeepFitGone(k);
            r.Kept = CutCount(k);
            return r;
        }

        // The cuts the fit took out, kept as their own record (FitGone), apart from
        // the cuts taken out by hand later.
        internal static void KeepFitGone(KeyPlan k)
        {
            k.FitGone.Clear();
            foreach (int[] c in k.Gone) k.FitGone.Add((int[])c.Clone());
        }

        // Centre the laid cuts on the site outline. Refuses, untouched, when the
        // shift leaves no cut or needs more cuts than before.
        public static bool CentreOnSite(KeyPlan k)
        {
            if (k == null || k.Mode != "grid" || k.Site == null || k.Site.Count < 3) return false;
            List<Frame> frames = Frames(k);
            if (frames.Count == 0) return false;
            // Rotation is taken from the first laid frame because extents are measured in the
            // frames' axes.
            double ar = frames[0].A * Math.PI / 180.0; // the frames' own rotation, not the key's
            double ca = Math.Cos(ar), sa = Math.Sin(ar);
            // The extent of the laid frames and of the outline, in the frames' own axes.
            double cMin = 1e300, rMin = 1e300, cMax = -1e300, rMax = -1e300;
            foreach (Frame f in frames)
                foreach (double[] p in FrameCorners(f))
                { double c = p[0] * ca + p[1] * sa, rv = -p[0] * sa + p[1] * ca;
                  cMin = Math.Min(cMin, c); cMax = Math.Max(cMax, c); rMin = Math.Min(rMin, rv); rMax = Math.Max(rMax, rv); }
            double sMinC = 1e300, sMinR = 1e300, sMaxC = -1e300, sMaxR = -1e300;
            foreach (double[] p in k.Site)
            { double c = p[0] * ca + p[1] * sa, rv = -p[0] * sa + p[1] * ca;
              sMinC = Math.Min(sMinC, c); sMaxC = Math.Max(sMaxC, c);
              sMinR = Math.Min(sMinR, rv); sMaxR = Math.Max(sMaxR, rv); }
            double dC = (sMinC + sMaxC) / 2.0 - (cMin + cMax) / 2.0; // the shift that centres them
            double dR = (sMinR + sMaxR) / 2.0 - (rMin + rMax) / 2.0;
            if (Math.Abs(dC) < 1e-6 && Math.Abs(dR) < 1e-6) return false;

            double oX = k.OriginX, oY = k.OriginY;
            var oldGone = new List<int[]>(k.Gone);
            int was = frames.Count;
            // The shift found in frame axes is rotated back into world coordinates before it moves
            // the origin.
            k.OriginX += dC * ca - dR * sa; k.OriginY += dC * sa + dR * ca; // down the rotated columns and rows
            k.Gone.Clear();
            foreach (Frame f in Frames(k))
                if (!Touches(f, k.Site)) k.Gone.Add(f.Cell);
            int now = CutCount(k);
            // On refusal both the origin and Gone are restored, and FitGone is left as it was.
            // Only a kept shift rewrites FitGone.
            if (now == 0 || now > was) { k.OriginX = oX; k.OriginY = oY; k.Gone.Clear(); k.Gone.AddRange(oldGone); return false; }
            KeepFitGone(k);
            return true;
        }

        // The lattice cells that touch the site, then thinned out-to-in while every
        // site point a cell holds stays held by another. Null when the window of
        // candidate cells is too large.
        static List<int[]> CellsOver(KeyPlan k, List<double[]> site, double[] col, double[] row, double det)
        {
            double minC = 1e18, maxC = -1e18, minR = 1e18, maxR = -1e18;
            foreach (double[] p in site)
            {
                double x = p[0] - k.OriginX, y = p[1] - k.OriginY;
                // These solve x = c·col + r·row by Cramer's rule, giving each site point's
                // fractional column and row in the lattice.
                double c = (x * row[1] - y * row[0]) / det;
                double r = (col[0] * y - col[1] * x) / det;
                minC = Math.Min(minC, c); maxC = Math.Max(maxC, c);
                minR = Math.Min(minR, r); maxR = Math.Max(maxR, r);
            }
            // The window is padded by two cells each side. Past 120 cells it returns null, which
            // the caller reports as the 59-cut limit.
            int c0 = (int)Math.Floor(minC) - 2, c1 = (int)Math.Ceiling(maxC) + 2;
            int r0 = (int)Math.Floor(minR) - 2, r1 = (int)Math.Ceiling(maxR) + 2;
            if (c1 - c0 > 120 || r1 - r0 > 120) return null;

            var cands = new List<int[]>();
            var frs = new List<Frame>();
            for (int i = r0; i <= r1; i++)
                for (int j = c0; j <= c1; j++)
                {
                    Frame f = LatticeFrame(k, i, j);
                    if (!Touches(f, site)) continue;
                    cands.Add(new[] { i, j });
                    frs.Add(f);
                }

            // The site points each candidate holds, and how many candidates hold each point.
            var pts = SitePoints(site, Math.Max(1e-6, Math.Min(k.Fw, k.Fh) / 40));
            int[] n = new int[pts.Count];
            var inOf = new List<List<int>>();
            for (int ci = 0; ci < frs.Count; ci++)
            {
                Frame f = frs[ci];
                double ar = f.A * Math.PI / 180, ca = Math.Cos(ar), sa = Math.Sin(ar);
                double hw = f.W / 2 + 1e-6, hh = f.H / 2 + 1e-6;
                var inside = new List<int>();
                for (int p = 0; p < pts.Count; p++)
                {
                    double X = pts[p][0] - f.Cx, Y = pts[p][1] - f.Cy;
                    if (Math.Abs(X * ca + Y * sa) <= hw && Math.Abs(-X * sa + Y * ca) <= hh) { inside.Add(p); n[p]++; }
                }
                inOf.Add(inside);
            }

            // Drop whole cells out-to-in while every site point they hold is still
            // held by another cell.
            var order = new List<int>();
            for (int i = 0; i < cands.Count; i++) order.Add(i);
            // Cells with a negative row or column come first. The rest go by larger row plus
            // column first, then larger row, so the result depends on this order and not only on
            // coverage.
            order.Sort((a, b) =>
            {
                bool ba = cands[a][0] < 0 || cands[a][1] < 0, bb = cands[b][0] < 0 || cands[b][1] < 0;
                if (ba != bb) return ba ? -1 : 1;
                int s = (cands[b][0] + cands[b][1]).CompareTo(cands[a][0] + cands[a][1]);
                return s != 0 ? s : cands[b][0].CompareTo(cands[a][0]);
            });
            var gone = new bool[cands.Count];
            foreach (int ci in order)
            {
                bool ok = true;
                // A point with a count below 2 is held by this cell alone, so the cell must stay.
                // A candidate that holds no sample point, touching only by an edge crossing, is
                // always dropped.
                foreach (int p in inOf[ci]) if (n[p] < 2) { ok = false; break; }
                if (!ok) continue;
                gone[ci] = true;
                foreach (int p in inOf[ci]) n[p]--;
            }
            var kept = new List<int[]>();
            for (int i = 0; i < cands.Count; i++) if (!gone[i]) kept.Add(cands[i]);
            return kept;
        }

        // Sample points of a site: a grid of points inside it, plus points along its edges.
        internal static List<double[]> SitePoints(List<double[]> site, double step)
        {
            var pts = new List<double[]>();
            double x0 = 1e18, y0 = 1e18, x1 = -1e18, y1 = -1e18;
            foreach (double[] v in site) { x0 = Math.Min(x0, v[0]); x1 = Math.Max(x1, v[0]); y0 = Math.Min(y0, v[1]); y1 = Math.Max(y1, v[1]); }
            // Each axis is capped at 400 steps, so at most 401 × 401 grid points are tested.
            int nx = (int)Math.Min(400, Math.Ceiling((x1 - x0) / step)), ny = (int)Math.Min(400, Math.Ceiling((y1 - y0) / step));
            for (int i = 0; i <= nx; i++)
                for (int j = 0; j <= ny; j++)
                {
                    double x = x0 + (x1 - x0) * i / Math.Max(1, nx), y = y0 + (y1 - y0) * j / Math.Max(1, ny);
                    if (InPolygon(site, x, y)) pts.Add(new[] { x, y });
                }
            for (int e = 0; e < site.Count; e++)
            {
                double[] a = site[e], b = site[(e + 1) % site.Count];
                double L = Math.Sqrt((b[0] - a[0]) * (b[0] - a[0]) + (b[1] - a[1]) * (b[1] - a[1]));
                // Edges are sampled at half the grid step, at most 2000 points an edge. The end
                // point is left out because it starts the next edge.
                int m = (int)Math.Min(2000, Math.Max(1, Math.Ceiling(L / (step / 2))));
                for (int s = 0; s < m; s++) pts.Add(new[] { a[0] + (b[0] - a[0]) * s / m, a[1] + (b[1] - a[1]) * s / m });
            }

            return pts;
        }

        // Does a rotated frame hold any of a (closed) site polygon: a corner inside,
        // a site point inside, or an edge crossing an edge.
        public static bool Touches(Frame f, List<double[]> poly)
        {
            if (f == null || poly == null || poly.Count < 3) return false;
            double[][] c = FrameCorners(f);
            foreach (double[] v in poly) if (InFrame(f, v[0], v[1])) return true;
            foreach (double[] p in c) if (InPolygon(poly, p[0], p[1])) return true;
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < poly.Count; j++)
                    if (Cross(c[i], c[(i + 1) % 4], poly[j], poly[(j + 1) % poly.Count])) return true;
            return false;
        }
        public static bool InFrame(Frame f, double x, double y)
        {
            double ar = f.A * Math.PI / 180.0, ca = Math.Cos(ar), sa = Math.Sin(ar);
            double dx = x - f.Cx, dy = y - f.Cy;
            double lu = dx * ca + dy * sa, lv = -dx * sa + dy * ca;
            return Math.Abs(lu) <= f.W / 2 + 1e-6 && Math.Abs(lv) <= f.H / 2 + 1e-6;
        }
        // Point-in-polygon (ray cast).
        public static bool InPolygon(List<double[]> poly, double x, double y)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                double xi = poly[i][0], yi = poly[i][1], xj = poly[j][0], yj = poly[j][1];
                // The tiny term only guards the division. A horizontal edge already fails the
                // first test.
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi + 1e-300) + xi) inside = !inside;
            }
            return inside;
        }
        public static bool Covered(KeyPlan k, double x, double y)
        {
            List<Frame> fs = Frames(k);
            foreach (Frame f in fs) if (InFrame(f, x, y)) return true;
            return false;
        }

        static double[][] FrameCorners(Frame f)
        {
            double ar = f.A * Math.PI / 180.0, ca = Math.Cos(ar), sa = Math.Sin(ar);
            double hw = f.W / 2, hh = f.H / 2;
            double[][] u = { new[] { -hw, hh }, new[] { hw, hh }, new[] { hw, -hh }, new[] { -hw, -hh } }, w = new double[4][];
            for (int i = 0; i < 4; i++) w[i] = new[] { f.Cx + u[i][0] * ca - u[i][1] * sa, f.Cy + u[i][0] * sa + u[i][1] * ca };
            return w;
        }
        static bool Cross(double[] a, double[] b, double[] c, double[] d)
        {
            double d1 = Side(c, d, a), d2 = Side(c, d, b), d3 = Side(a, b, c), d4 = Side(a, b, d);
            // Only strict crossings count; touching or collinear segments return false. Touches
            // covers those through its corner tests.
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }
        static double Side(double[] a, double[] b, double[] p) { return (b[0] - a[0]) * (p[1] - a[1]) - (b[1] - a[1]) * (p[0] - a[0]); }

        // A deep copy of a key plan, with everything the fit and the hand wrote.
        public static KeyPlan Copy(KeyPlan k)
        {
            if (k == null) return new KeyPlan();
            var c = new KeyPlan
            {
                Saved = k.Saved, Mode = k.Mode, Cols = k.Cols, Rows = k.Rows, Angle = k.Angle,
                Overlap = k.Overlap, Paper = k.Paper, TitleBlock = k.TitleBlock, FrameW = k.FrameW, FrameH = k.FrameH,
                Scale = k.Scale, ZonesOn = k.ZonesOn, ZoneEnds = new List<int>(k.ZoneEnds),
                OriginX = k.OriginX, OriginY = k.OriginY, UcsAngle = k.UcsAngle, Drawn = k.Drawn,
                Path = k.Path.Select(p => (double[])p.Clone()).ToList(),
                Extra = k.Extra.Select(p => (int[])p.Clone()).ToList(),
                Gone = k.Gone.Select(p => (int[])p.Clone()).ToList(),
                Site = k.Site.Select(p => (double[])p.Clone()).ToList(),
                FitGone = k.FitGone.Select(p => (int[])p.Clone()).ToList(),
                SiteFrom = k.SiteFrom ?? "",
                Pic = k.Pic
            };
            return c;
        }

        // The sheet the frame set would put around one cell, untouched by any edit.
        public static Frame FrameOfCell(KeyPlan k, int[] cell)
        {
            if (k == null || cell == null || k.Fw <= 0 || k.Fh <= 0) return null;
            Frame f;
            if (k.Mode == "path")
            {
                Road road = PathLegs(k);
                if (road == null || cell[0] < 0 || cell[0] >= road.Legs.Count) return null;
                f = PathCellFrame(k, road, cell);
            }
            else f = LatticeFrame(k, cell[0], cell[1]);
            // The cell is cloned so the frame does not share the caller's array.
            if (f != null) f.Cell = (int[])cell.Clone();
            return f;
        }

        // What the hand took out: the cells in Gone the fit did not take.
        public static List<int[]> HandOut(KeyPlan k)
        {
            var o = new List<int[]>();
            if (k == null) return o;
            foreach (int[] c in k.Gone) if (!Has(k.FitGone, c)) o.Add(c);
            return o;
        }
        // What the hand added: the cells in Extra, and the fit's own cells taken back in.
        public static List<int[]> HandAdded(KeyPlan k)
        {
            var a = new List<int[]>();
            if (k == null) return a;
            foreach (int[] c in k.Extra) a.Add(c);
            // A cell the fit removed that is no longer in Gone has been put back by hand, so it
            // counts as added. Duplicates are skipped.
            foreach (int[] c in k.FitGone) if (!Has(k.Gone, c) && !Has(a, c)) a.Add(c);
            return a;
        }

        // The sheet one cell would hold if it were added (or the one a taken-out
        // cell holds), so its ghost on the screen is the sheet that would print.
        public static Frame GhostOf(KeyPlan k, int[] cell)
        {
            KeyPlan t = Copy(k);
            // The add is made on a copy, so the key plan passed in is left unchanged.
            if (!AddCell(t, (int[])cell.Clone())) return null;
            string key = CellKey(cell);
            return Frames(t).FirstOrDefault(f => f.Key == key);
        }

        // The words for the change register, one per hand change.
        public static List<string> HandWords(KeyPlan k)
        {
            var w = new List<string>();
            if (k == null) return w;
            foreach (int[] c in HandOut(k))
            { Frame f = GhostOf(k, c); w.Add((f == null ? "a piece" : f.Label) + " out"); }
            var laid = Frames(k);
            foreach (int[] c in HandAdded(k))
            {
                string key = CellKey(c);
                Frame f = laid.FirstOrDefault(x => x.Key == key);
                if (f != null) w.Add(f.Label + " added");
            }
            return w;
        }

        // The sides of a frame whose neighbouring cell is not part of the set.
        public static List<string> FreeSides(KeyPlan k, Frame f)
        {
            var m = new List<string>();
            if (k == null || f == null) return m;
            foreach (string d in new[] { "right", "down", "left", "up" })
            { int[] n = CellNext(k, f, d); if (n != null && !CellOn(k, n)) m.Add(d); }
            return m;
        }

        // Does the site outline reach past the laid sheets?
        public static bool SiteOutside(KeyPlan k)
        {
            if (k == null || k.Site == null || k.Site.Count < 3) return false;
            List<Frame> frames = Frames(k);
            // With no laid sheets, any outline counts as outside.
            if (frames.Count == 0) return true;
            double step = Math.Max(1e-6, Math.Min(k.Fw, k.Fh) / 80);
            for (int e = 0; e < k.Site.Count; e++)
            {
                double[] a = k.Site[e], b = k.Site[(e + 1) % k.Site.Count];
                double L = Math.Sqrt((b[0] - a[0]) * (b[0] - a[0]) + (b[1] - a[1]) * (b[1] - a[1]));
                int m = (int)Math.Min(4000, Math.Max(1, Math.Ceiling(L / step)));
                for (int s = 0; s < m; s++)
                {
                    double x = a[0] + (b[0] - a[0]) * s / m, y = a[1] + (b[1] - a[1]) * s / m;
                    bool held = false;
                    foreach (Frame f in frames) if (InFrame(f, x, y)) { held = true; break; }
                    if (!held) return true;
                }
            }
            return false;
        }

        // The area a frame really holds: the site clipped to the rotated rectangle.
        public static double HoldsArea(Frame f, List<double[]> site)
        {
            if (f == null || site == null || site.Count < 3) return 0;
            double ar = f.A * Math.PI / 180.0, ca = Math.Cos(ar), sa = Math.Sin(ar);
            double hw = f.W / 2, hh = f.H / 2;
            var poly = new List<double[]>();
            foreach (double[] v in site)
            {
                double dx = v[0] - f.Cx, dy = v[1] - f.Cy;
                poly.Add(new[] { dx * ca + dy * sa, -dx * sa + dy * ca }); // into the sheet's own axes
            }
            // Clipping against the four half-planes |u| ≤ hw and |v| ≤ hh, in local axes, leaves
            // the part of the site inside the sheet.
            poly = Clip(poly, 0, 1, hw);
            poly = Clip(poly, 0, -1, hw);
            poly = Clip(poly, 1, 1, hh);
            poly = Clip(poly, 1, -1, hh);
            double area = 0;
            for (int i = 0; i < poly.Count; i++)
            {
                double[] p = poly[i], q = poly[(i + 1) % poly.Count];
                // This is the shoelace sum. Its absolute half is the area whatever the winding.
                area += p[0] * q[1] - q[0] * p[1];
            }
            return Math.Abs(area) / 2;
        }
        static List<double[]> Clip(List<double[]> poly, int axis, int sign, double limit)
        {
            var o = new List<double[]>();
            if (poly.Count == 0) return o;
            Func<double[], bool> inside = p => sign * p[axis] <= limit + 1e-9;
            for (int i = 0; i < poly.Count; i++)
            {
                double[] cur = poly[i], prev = poly[(i + poly.Count - 1) % poly.Count];
                bool ci = inside(cur), pi = inside(prev);
                if (ci != pi)
                {
                    // This is reached only when one end is inside and the other outside, so the
                    // two coordinates differ.
                    double t = (sign * limit - prev[axis]) / (cur[axis] - prev[axis]);
                    o.Add(new[] { prev[0] + (cur[0] - prev[0]) * t, prev[1] + (cur[1] - prev[1]) * t });
                }
                if (ci) o.Add(cur);
            }
            return o;
        }

        // Where the site came from: the stored source, or items when the site is an
        // axis-aligned rectangle, otherwise an outline.
        public static string SiteSource(KeyPlan k)
        {
            if (k == null || k.Site == null || k.Site.Count < 3) return "";
            if (!string.IsNullOrEmpty(k.SiteFrom)) return k.SiteFrom;
            var s = k.Site;
            // The rectangle test expects the corners in order, starting with a horizontal edge.
            // The same rectangle listed from another corner reads as an outline.
            bool rect = s.Count == 4 && Math.Abs(s[0][1] - s[1][1]) < 1e-6 && Math.Abs(s[1][0] - s[2][0]) < 1e-6
                && Math.Abs(s[2][1] - s[3][1]) < 1e-6 && Math.Abs(s[3][0] - s[0][0]) < 1e-6;
            return rect ? SiteFromItems : SiteFromOutline;
        }

        // A sheet with a negative cut is off the set.
        public static bool IsLost(ProjectSheet s)
        {
            return s != null && s.Cut < 0;
        }
    }
}
