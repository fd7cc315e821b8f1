using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.Geometry;
using SysMath = System.Math;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Persistent diagnostics for Loose Hatch Tags — the same AppData log pattern
    /// every other suite engine uses, so "why didn't that hatch get a tag?" has an
    /// answer the user can read instead of a guess. Always on: the scan is one
    /// transaction over a handful of entities, so the cost is nothing.
    /// </summary>
    public static class HatchTagLog
    {
        static string Path_ { get { return Core.ThisPc.Log("htag.log"); } }

        public static void Line(string msg)
        {
            try
            {
                System.IO.Directory.CreateDirectory(Core.ThisPc.Logs);
                // Any failure writing the log is swallowed so diagnostics never interrupt a scan.
                File.AppendAllText(Path_, DateTime.Now.ToString("HH:mm:ss") + "  " + msg + Environment.NewLine);
            }
            catch { }
        }

        public static void Banner(string what)
        {
            Line("");
            Line("=== " + what + " · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ===");
        }
    }

    /// <summary>One existing landscape hatch — the footprint an LS_LNT load clone
    /// is placed over. Pulled by reading, never written.</summary>
    public class HatchRegion
    {
        /// <summary>Internal dedupe key — must identify the area and any count-relevant
        /// source/variant difference.</summary>
        public string Identity;
        /// <summary>What the dialog lists and the count tag is called.</summary>
        public string Display;
        /// <summary>Source entity, for SAMEPLANT allocation.</summary>
        public string SourceHandle;
        /// <summary>Canonical metadata recipe from the source hatch (LS_PLANT X-data);
        /// empty for PAT: identities. Folding of stacked hatches lives in
        /// LooseHatchSource.DedupeStacks.</summary>
        public string VariantKey = "";
        /// <summary>Handles of stacked identical hatches this region represents. Two
        /// overlapping hatches are the same footprint twice: they fold to ONE region/tag,
        /// but the write-back still has to recognise BOTH handles as already tagged.</summary>
        public readonly List<string> FoldedHandles = new List<string>();
        /// <summary>True when the source handle or any folded handle of this region
        /// is in the given set of tagged handles.</summary>
        public bool IsClaimedBy(HashSet<string> tagged)
        {
            if (tagged == null) return false;
            if (SourceHandle != null && tagged.Contains(SourceHandle)) return true;
            for (int i = 0; i < FoldedHandles.Count; i++)
                if (FoldedHandles[i] != null && tagged.Contains(FoldedHandles[i])) return true;
            return false;
        }

        public readonly List<Point2d[]> Loops = new List<Point2d[]>();
        public double MinX, MinY, MaxX, MaxY;
        public double AreaDwg;                     // hatch.Area – true polygon area
        public double PerimeterSum;                // total loop length

        public double Width { get { return MaxX - MinX; } }
        public double Height { get { return MaxY - MinY; } }

        public void ComputeBounds()
        {
            MinX = MinY = double.MaxValue;
            MaxX = MaxY = double.MinValue;
            PerimeterSum = 0;
            foreach (var loop in Loops)
                for (int i = 0; i < loop.Length; i++)
                {
                    Point2d p = loop[i];
                    if (p.X < MinX) MinX = p.X; if (p.Y < MinY) MinY = p.Y;
                    if (p.X > MaxX) MaxX = p.X; if (p.Y > MaxY) MaxY = p.Y;
                    // The modulo wraps the last vertex back to the first, so closed loops are
                    // measured without a repeated closing point.
                    Point2d q = loop[(i + 1) % loop.Length];
                    PerimeterSum += (q - p).Length;
                }
            // With no loops the sentinel extremes would leak out; all bounds collapse to zero
            // instead.
            if (Loops.Count == 0) MinX = MinY = MaxX = MaxY = 0;
        }

        public bool Contains(Point2d p)
        {
            // Scanline parity over every loop (islands are simply extra rings)
            bool inside = false;
            foreach (var loop in Loops)
            {
                int n = loop.Length;
                for (int i = 0, j = n - 1; i < n; j = i++)
                {
                    double yi = loop[i].Y, yj = loop[j].Y;
                    // The half-open test counts a vertex lying exactly on the scan height once,
                    // not twice; it also skips horizontal edges, so the division never has a zero
                    // denominator.
                    if ((yi > p.Y) != (yj > p.Y)
                        && loop[i].X + (p.Y - yi) / (yj - yi) * (loop[j].X - loop[i].X) > p.X)
                        inside = !inside;
                }
            }
            return inside;
        }

        public double PolyArea()
        {
            double signed = 0;
            foreach (var loop in Loops)
            {
                double a = 0;
                for (int i = 0; i < loop.Length; i++)
                {
                    Point2d p = loop[i], q = loop[(i + 1) % loop.Length];
                    a += p.X * q.Y - q.X * p.Y;
                }
                signed += a / 2;
            }
            double r = SysMath.Abs(signed);
            // Loop areas are summed signed, so an island wound opposite to its outer ring
            // subtracts; if the sum collapses to near zero the hatch's own Area is used instead.
            return r > 1e-12 ? r : AreaDwg;
        }

        /// <summary>
        /// Typical width of the band the hatch was drawn as (4·area / perimeter),
        /// capped at the smaller side of the bounding box. Approximate;
        /// snap-targeting backstop only.
        /// </summary>
        public double TypicalWidth()
        {
            double area = PolyArea();
            double per = PerimeterSum;
            if (area <= 0 || per <= 0)
                return SysMath.Max(1e-9, SysMath.Min(Width, Height));
            // A long band of width w and length L has area about w*L and perimeter about 2L, so
            // 4*area/per gives about 2w, the full band across both boundary runs. Example: a 2 x
            // 50 strip gives 4*100/104, about 3.85.
            double estFull = 4 * area / per;                 // two boundary runs per chord
            double sane = SysMath.Max(1e-9, SysMath.Min(Width, Height));
            // A zero or oversized estimate falls back to the smaller box side, floored at 1e-9 so
            // callers never divide by zero.
            if (estFull <= 0 || estFull > sane) estFull = sane;   // guard odd shapes
            return estFull;
        }

        /// <summary>Sorted boundary crossings at height y (scanline across every loop).</summary>
        public void RowCrossings(double y, List<double> xs)
        {
            xs.Clear();
            foreach (var loop in Loops)
            {
                int n = loop.Length;
                for (int i = 0, j = n - 1; i < n; j = i++)
                {
                    double yi = loop[i].Y, yj = loop[j].Y;
                    if ((yi > y) != (yj > y))
                        xs.Add(loop[i].X + (y - yi) / (yj - yi) * (loop[j].X - loop[i].X));
                }
            }
            xs.Sort();
        }

        /// <summary>
        /// Grid of row passes INSIDE the footprint: rows start at
        /// MinY + step/2 and climb by step, every row scanlined for boundary
        /// crossings, and each crossing interval filled with evenly-spaced
        /// points; an interval narrower than one step gets its midpoint.
        /// </summary>
        /// <param name="step">distance between row passes, DWG (= one nominal slice)</param>
        /// <param name="maxPoints">soft cap — thins evenly past this</param>
        public List<Point2d> SamplePoints(double step, int maxPoints)
        {
            var pts = new List<Point2d>();
            if (step <= 1e-12) return pts;
            var crossings = new List<double>();
            // One row pass per step, starting half a step in.
            for (double y = MinY + step / 2; y <= MaxY; y += step)
            {
                RowCrossings(y, crossings);
                for (int c = 0; c + 1 < crossings.Count; c += 2)
                {
                    double a = crossings[c], b = crossings[c + 1];
                    if (b - a < 1e-12) continue;
                    // Crossings pair up as enter/exit because Contains uses the same parity rule;
                    // an odd leftover crossing is ignored.
                    for (double x = a + step / 2; x < b; x += step)
                        pts.Add(new Point2d(x, y));
                    // A sliver narrower than one step gets its midpoint, and may also get one grid
                    // point, so every crossed interval yields at least one sample.
                    if (b - a < step) pts.Add(new Point2d((a + b) / 2, y));
                    // Sampling stops early at eight times the cap so a tiny step over a large
                    // footprint can't build an unbounded list before thinning.
                    if (pts.Count > maxPoints * 8) return Thin(pts, maxPoints);
                }
            }
            return (pts.Count <= maxPoints) ? pts : Thin(pts, maxPoints);
        }

        private static List<Point2d> Thin(List<Point2d> pts, int max)
        {
            // A cap of zero or less disables thinning and returns the full list.
            if (max <= 0 || pts.Count <= max) return pts;
            var keep = new List<Point2d>(max);
            // Fractional stride spreads kept points evenly. Example: 1000 points capped at 300
            // keeps every 3.33rd index, at most 300.
            double step = (double)pts.Count / max;
            for (double k = 0; k < pts.Count && keep.Count < max; k += step)
                keep.Add(pts[(int)k]);
            return keep;
        }

        public double Clearance(Point2d p)
        {
            double best = double.MaxValue;
            foreach (var loop in Loops)
            {
                int n = loop.Length;
                for (int j = n - 1, i = 0; i < n; j = i++)
                {
                    double d = SegDist(p, loop[j], loop[i]);
                    if (d < best) best = d;
                }
            }
            // No loops gives zero clearance, not MaxValue.
            return (best == double.MaxValue) ? 0 : best;
        }

        private static double SegDist(Point2d p, Point2d a, Point2d b)
        {
            double vx = b.X - a.X, vy = b.Y - a.Y;
            double wx = p.X - a.X, wy = p.Y - a.Y;
            double c1 = vx * vx + vy * vy;
            // A zero-length segment measures to its start point rather than dividing by zero.
            double t = (c1 <= 1e-18) ? 0 : (wx * vx + wy * vy) / c1;
            if (t < 0) t = 0; else if (t > 1) t = 1;
            double dx = p.X - (a.X + t * vx), dy = p.Y - (a.Y + t * vy);
            return SysMath.Sqrt(dx * dx + dy * dy);
        }
    }

    /// <summary>
    /// Loose-hatch source: the plant hatches in the drawing's model space.
    /// One region per hatch, read via the public API only.
    /// </summary>
    public class LooseHatchSource : IRegionSource
    {
        const int CurveSamples = 48;

        public List<HatchRegion> Collect(Autodesk.AutoCAD.DatabaseServices.Database db,
                                         Autodesk.AutoCAD.DatabaseServices.Transaction tr,
                                         out int skippedFrozen, out int skippedUnreadable)
        {
            skippedFrozen = 0;
            skippedUnreadable = 0;
            var list = new List<HatchRegion>();
            var bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            var ms = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(bt[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);

            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in ms)
            {
                Autodesk.AutoCAD.DatabaseServices.Hatch h = null;
                // An object that can't be opened or isn't a hatch is skipped without being counted
                // or logged.
                try { h = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Hatch; }
                catch { continue; }
                if (h == null) continue;

                // Frozen or off layers are counted apart from unreadable hatches so the caller can
                // report both.
                if (IsHiddenLayer(db, tr, h.LayerId))
                { skippedFrozen++; HatchTagLog.Line("  skip (frozen/off layer): " + Handle(h) + " pat=" + Pattern(h)); continue; }

                // Overlay tops are covers, not landscape masses.
                if (Core.CountEngine.IsOverlayTop(h)) { HatchTagLog.Line("  skip (overlay top H:≠0): " + Handle(h)); continue; }

                var reg = Build(h);
                if (reg == null)
                {
                    // A plant hatch must never silently vanish: count and log it so it shows.
                    skippedUnreadable++;
                    HatchTagLog.Line("  SKIP (boundary unreadable): " + Handle(h) + " pat=" + Pattern(h));
                    continue;
                }
                list.Add(reg);
            }
            // Folding runs after all regions are built so every stacked pair is compared
            // regardless of entity order.
            return DedupeStacks(list);
        }

        /// <summary>
        /// Fold stacked identical hatches into ONE region. Two plant hatches on the
        /// same footprint are the same area twice and must nest as a SINGLE tag.
        /// Identical = same bounding box (within tolerance), matching polygon area
        /// (or an unknown area on either side) and the same variant key. Stacks whose
        /// areas don't match stay two regions → two tags.
        /// </summary>
        static List<HatchRegion> DedupeStacks(List<HatchRegion> list)
        {
            var kept = new List<HatchRegion>();
            foreach (var cand in list)
            {
                HatchRegion dup = null;
                double w = cand.MaxX - cand.MinX, hgt = cand.MaxY - cand.MinY;
                // Tolerance is 0.5% of the candidate's bounding-box diagonal, floored at 1e-6 so a
                // degenerate box still compares. Example: a 30 x 40 box has diagonal 50, so its
                // corners may differ by up to 0.25.
                double tol = SysMath.Max(SysMath.Sqrt(w * w + hgt * hgt) * 0.005, 1e-6);
                foreach (var k in kept)
                {
                    if (SysMath.Abs(k.MinX - cand.MinX) > tol || SysMath.Abs(k.MinY - cand.MinY) > tol ||
                        SysMath.Abs(k.MaxX - cand.MaxX) > tol || SysMath.Abs(k.MaxY - cand.MaxY) > tol)
                        continue;
                    double ka = k.AreaDwg, ca = cand.AreaDwg;
                    // A zero, negative or NaN area on either side counts as unknown and never
                    // blocks the fold, so only two known areas more than 1% apart keep a stack as
                    // two regions. Example: 100 and 100.8 fold, 100 and 102 stay separate.
                    bool same = !(ka > 0) || !(ca > 0) || !(SysMath.Abs(ka - ca) > SysMath.Max(ka * 0.01, 1e-9));
                    if (same && string.Equals(k.VariantKey ?? "", cand.VariantKey ?? "", StringComparison.Ordinal))
                    { dup = k; break; }
                }
                if (dup == null) kept.Add(cand);
                else
                {
                    // A suite identity (non-PAT:) wins over a pattern-only one;
                    // otherwise the first-listed region is kept.
                    bool candIsClone = !(cand.Identity ?? "").StartsWith("PAT:");
                    bool dupIsClone = !(dup.Identity ?? "").StartsWith("PAT:");

                    // Only a suite identity replacing a PAT: one swaps slots; two suite or two
                    // PAT: regions keep the earlier one, so the result depends on model-space
                    // order.
                    if (candIsClone && !dupIsClone)
                    {
                        // The candidate takes over the kept slot. Its FoldedHandles must
                        // carry everything the replaced region had folded AND that
                        // region's own handle, since IsClaimedBy only covers
                        // SourceHandle + FoldedHandles.
                        cand.FoldedHandles.AddRange(dup.FoldedHandles);
                        // Without this the replaced hatch's handle would drop out of IsClaimedBy
                        // and the write-back would tag the same footprint a second time.
                        if (dup.SourceHandle != null) cand.FoldedHandles.Add(dup.SourceHandle);
                        // Replacing in place keeps the kept list in first-seen order.
                        kept[kept.IndexOf(dup)] = cand;
                        HatchTagLog.Line("  stacked: " + dup.SourceHandle + " folded into " + cand.SourceHandle
                            + " (suite identity wins; " + cand.FoldedHandles.Count + " absorbed handle(s) still count as tagging this area)");
                    }
                    else
                    {
                        // existing-first: dup stays, the candidate is absorbed
                        dup.FoldedHandles.AddRange(cand.FoldedHandles);
                        // Record the absorbed hatch's OWN handle too, so re-runs
                        // recognise it as already accounted for.
                        if (cand.SourceHandle != null) dup.FoldedHandles.Add(cand.SourceHandle);
                        HatchTagLog.Line("  stacked: " + cand.SourceHandle + " folded into " + dup.SourceHandle
                            + " (one footprint = one tag; " + dup.FoldedHandles.Count + " absorbed handle(s) still count as tagging this area)");
                    }
                }
            }
            return kept;
        }

        /// <summary>
        /// Snap/placement target set: ONLY hatches with a suite identity (not PAT:).
        /// Pattern-only hatches stay in the preview/dialog set (Collect), but are
        /// never treated as suite plantings for allocation or tagging.
        /// </summary>
        public static List<HatchRegion> SuiteOnly(List<HatchRegion> all)
        {
            var r = new List<HatchRegion>();
            if (all == null) return r;
            foreach (var reg in all)
            {
                if (reg == null) continue;
                // Ordinal compare matches the PAT: prefix exactly, independent of culture.
                if ((reg.Identity ?? "").StartsWith("PAT:", StringComparison.Ordinal)) continue;
                r.Add(reg);
            }
            return r;
        }

        /// <summary>Build one region — public so the preview path can rebuild regions fresh inside its own transaction.</summary>
        public static HatchRegion Build(Autodesk.AutoCAD.DatabaseServices.Hatch h)
        {
            var reg = new HatchRegion();
            // Read every boundary loop; loops that can't be read or have fewer
            // than three points are left out.
            try
            {
                for (int i = 0; i < h.NumberOfLoops; i++)
                {
                    Point2d[] pts = null;
                    try { pts = LoopPoints(h.GetLoopAt(i)); }
                    catch { continue; }
                    if (pts != null && pts.Length >= 3) reg.Loops.Add(pts);
                }
            }
            catch { }
            if (reg.Loops.Count == 0) return null;

            bool negZ = false;
            try
            {
                Autodesk.AutoCAD.Geometry.Vector3d n = h.Normal;
                // Only normals of +Z or -Z are accepted; a tilted hatch would flatten into a wrong
                // 2D outline, so the whole hatch is skipped and counted as unreadable by Collect.
                if (SysMath.Abs(SysMath.Abs(n.Z) - 1.0) > 1e-6)
                {
                    HatchTagLog.Line("  SKIP (hatch not in the XY plane): " + Handle(h));
                    return null;
                }
                negZ = n.Z < 0;
            }
            catch { }
            if (negZ)
            {
                // Mirroring X maps points seen from a -Z normal into the same handedness as a +Z
                // hatch, so bounds and containment match the drawing.
                for (int i = 0; i < reg.Loops.Count; i++)
                {
                    var lp = reg.Loops[i];
                    var m = new Point2d[lp.Length];
                    for (int j = 0; j < lp.Length; j++) m[j] = new Point2d(-lp[j].X, lp[j].Y);
                    reg.Loops[i] = m;
                }
            }
            reg.SourceHandle = Handle(h);
            try { reg.AreaDwg = h.Area; } catch { reg.AreaDwg = 0; }
            IdentityOf(h, reg);
            reg.ComputeBounds();
            return reg;
        }

        static void IdentityOf(Autodesk.AutoCAD.DatabaseServices.Hatch h, HatchRegion reg)
        {
            // Hatches carrying a plant block id are matched by that id and displayed
            // by their readable name; all others get a PAT:<pattern> identity.
            string blockId, dispName;
            // A plant hatch without a readable variant gets an empty VariantKey, which dedupes as
            // equal to other empty keys.
            if (HatchPlacer.TryReadBlockId(h, out blockId) && !string.IsNullOrEmpty(blockId)) { reg.Identity = blockId; try { reg.VariantKey = Core.CountEngine.VariantKey(Core.CountEngine.PlacementTags(h)) ?? ""; } catch { reg.VariantKey = ""; } dispName = DisplayNameFromXData(h); reg.Display = string.IsNullOrEmpty(dispName) ? blockId : dispName; }
            else { string pat = Pattern(h); reg.Identity = "PAT:" + pat; reg.Display = pat; }
        }

        /// <summary>Second string entry of the "LS_PLANT" X-data = the written
        /// DISPLAY NAME; the first is the plant id used for matching.</summary>
        static string DisplayNameFromXData(Autodesk.AutoCAD.DatabaseServices.DBObject o)
        {
            try
            {
                var rb = o.GetXDataForApplication("LS_PLANT");
                if (rb == null) return null;
                int seen = 0;
                foreach (Autodesk.AutoCAD.DatabaseServices.TypedValue tv in rb)
                {
                    // Only string entries (group code 1000) are counted; the application-name
                    // entry and other types are passed over.
                    if (tv.TypeCode != 1000) continue;
                    if (seen == 1) return tv.Value as string;
                    seen++;
                }
            }
            catch { }
            return null;
        }

        static string Pattern(Autodesk.AutoCAD.DatabaseServices.Hatch h)
        {
            try { return h.PatternName ?? "?"; } catch { return "?"; }
        }

        static string Handle(Autodesk.AutoCAD.DatabaseServices.DBObject o)
        {
            try { return o.Handle.ToString(); } catch { return "?"; }
        }

        static bool IsHiddenLayer(Autodesk.AutoCAD.DatabaseServices.Database db,
                                  Autodesk.AutoCAD.DatabaseServices.Transaction tr,
                                  Autodesk.AutoCAD.DatabaseServices.ObjectId layerId)
        {
            try
            {
                var ltr = tr.GetObject(layerId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.LayerTableRecord;
                if (ltr == null) return false;
                // A layer that can't be read counts as visible, so the hatch is still processed.
                return ltr.IsFrozen || ltr.IsOff;
            }
            catch { return false; }
        }

        static Point2d[] LoopPoints(Autodesk.AutoCAD.DatabaseServices.HatchLoop loop)
        {
            var pts = new List<Point2d>();
            bool haveBoundary = false;

            // 1) Polyline loop: exact vertices + arc bulges
            try
            {
                if (loop.Polyline != null && loop.Polyline.Count >= 2)
                {
                    int n = loop.Polyline.Count;
                    for (int i = 0; i < n; i++)
                    {
                        var bv = loop.Polyline[i];
                        var next = loop.Polyline[(i + 1) % n];
                        pts.Add(bv.Vertex);
                        if (SysMath.Abs(bv.Bulge) > 1e-12) AddArc(pts, bv.Vertex, next.Vertex, bv.Bulge);
                    }
                    // A polyline yielding fewer than three points drops to the curve fallback,
                    // which appends to the same list.
                    haveBoundary = pts.Count >= 3;
                }
            }
            catch { }

            // 2) Fallback: spline/ellipse/arc hatch curves — sample them
            if (!haveBoundary)
            {
                try
                {
                    var curves = loop.Curves;
                    if (curves != null)
                        foreach (Curve2d cv in curves)
                        {
                            try
                            {
                                // Each curve is sampled end to end, so shared endpoints between
                                // curves repeat; Clean removes the consecutive ones.
                                var spts = cv.GetSamplePoints(CurveSamples);
                                foreach (var p in spts) pts.Add(new Point2d(p.X, p.Y));
                            }
                            catch { }
                        }
                }
                catch { }
            }

            return Clean(pts);
        }

        static void AddArc(List<Point2d> pts, Point2d p1, Point2d p2, double bulge)
        {
            try
            {
                // A bulge is the tangent of a quarter of the arc's sweep, so theta is the signed
                // included angle. Example: bulge 1 gives pi, a half circle.
                double theta = 4 * SysMath.Atan(bulge);
                var v = p2 - p1;
                double d = v.Length;
                if (d < 1e-12 || SysMath.Abs(SysMath.Sin(theta / 2)) < 1e-12) return;
                // r keeps the bulge sign, which puts the centre on the correct side of the chord;
                // only rr is used as the radius.
                double r = (d / 2) / SysMath.Sin(theta / 2);
                var mid = new Point2d((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2);
                var unit = new Vector2d(-v.Y, v.X).GetNormal();
                double h = r * SysMath.Cos(theta / 2);
                var center = mid + unit * h;

                double a1 = SysMath.Atan2(p1.Y - center.Y, p1.X - center.X);
                double rr = SysMath.Abs(r);
                // Arc points scale with sweep: 48 per full turn, never fewer than 2 segments.
                // Example: a half circle gets 24 segments.
                int segs = SysMath.Max(2, (int)SysMath.Ceiling(CurveSamples * SysMath.Abs(theta) / (2 * SysMath.PI)));
                // Starting at k = 1 and stopping before segs leaves out both endpoints, since the
                // vertices themselves are added by the loop reader.
                for (int k = 1; k < segs; k++)
                {
                    double ang = a1 + theta * k / segs;
                    pts.Add(new Point2d(center.X + rr * SysMath.Cos(ang), center.Y + rr * SysMath.Sin(ang)));
                }
            }
            catch { }
        }

        static Point2d[] Clean(List<Point2d> pts)
        {
            if (pts.Count < 3) return null;
            var res = new List<Point2d>(pts.Count);
            foreach (var p in pts)
            {
                if (res.Count > 0)
                {
                    Point2d last = res[res.Count - 1];
                    if (SysMath.Abs(p.X - last.X) < 1e-9 && SysMath.Abs(p.Y - last.Y) < 1e-9) continue;
                }
                res.Add(p);
            }
            // drop duplicated closing point
            while (res.Count >= 2)
            {
                Point2d first = res[0], last = res[res.Count - 1];
                if (SysMath.Abs(first.X - last.X) < 1e-9 && SysMath.Abs(first.Y - last.Y) < 1e-9)
                    res.RemoveAt(res.Count - 1);
                else break;
            }
            // Loops that collapse below three distinct points return null and are dropped by
            // Build.
            return (res.Count >= 3) ? res.ToArray() : null;
        }
    }
}
