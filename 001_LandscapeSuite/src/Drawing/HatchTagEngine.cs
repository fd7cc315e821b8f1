/*
 * Places tag points inside hatch regions without touching the UI. Compute works one region at a
 * time: it sets a tag count, samples interior candidate points, scores each by its clearance from
 * the edge, orders them two ways, and then fills the count through up to three acceptance rounds.
 * An accepted spot must keep the spacing from its own region's earlier tags, and its box must not
 * overlap any box placed so far in any region. RunSalt and a Random seeded per region make the
 * result repeat for the same inputs.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Candidate enumeration + scoring. UI-free: takes hatch regions in, returns placed spots out.
    /// </summary>
    public static class HatchTagEngine
    {
        /// <summary>
        /// Round records which round accepted the spot: 1 is the clearance or centroid order, 2 is
        /// the spread order, 3 is the random draws.
        /// </summary>
        public class TagSpot { public Point2d P; public string Identity, Display, SourceHandle; public int Round; public string VariantKey = ""; }
        /// <summary>
        /// Skipped counts every tag that was not placed, including a whole region that yielded no
        /// samples; Identities counts the distinct identities among the input regions.
        /// </summary>
        public class Result { public readonly List<TagSpot> Spots = new List<TagSpot>(); public int Skipped, Identities; }

        /// <summary>
        /// Each round tries at most this many picks before it gives up on the tag.
        /// </summary>
        const int CandidatesPerRound = 10;
        /// <summary>
        /// Upper clamp on the perimeter-based count for a single region.
        /// </summary>
        const int MaxTagsPerIdentity = 200;

        /// <summary>
        /// Places tags in every region: one per area, or one per spacing along half the region's perimeter.
        /// Esc stops after the region in hand.
        /// </summary>
        public static Result Compute(List<HatchRegion> regions, double spacingDu, double boxW, double boxH, bool oneTagPerArea = false)
        {
            var res = new Result();
            // A zero or near-zero spacing would divide by zero in the tag count, so the result
            // comes back empty instead.
            if (regions == null || regions.Count == 0 || spacingDu <= 1e-9) return res;

            var idents = new HashSet<string>(StringComparer.Ordinal);
            foreach (var r in regions) idents.Add(r.Identity);
            res.Identities = idents.Count;

            var boxes = new List<double[]>();
            foreach (var reg in regions)
            {
                if (Annotation.BlockTagPlan.UserPressedEsc()) break;   // finish the hatch in hand, then stop
                int target;
                if (oneTagPerArea)
                    target = 1;
                else
                {
                    // Half the perimeter divided by the spacing, rounded; e.g. perimeter 130 with
                    // spacing 10 gives 6.5, which Math.Round takes to 6 (round-half-to-even), and
                    // the result is then clamped to 1..200.
                    target = (int)Math.Round(reg.PerimeterSum / 2.0 / spacingDu);
                    if (target < 1) target = 1;
                    if (target > MaxTagsPerIdentity) target = MaxTagsPerIdentity;
                }

                // The sampling step is a third of the spacing, shrunk to half the typical width so
                // that narrow strips still get points; e.g. spacing 9 gives step 3, and a typical
                // width of 4 cuts it to 2.
                double step = spacingDu / 3.0;
                double tw = reg.TypicalWidth() / 2.0;
                if (tw > 1e-9 && tw < step) step = tw;
                var cands = new List<Cand>();
                foreach (var p in reg.SamplePoints(step, 4000))
                    cands.Add(new Cand { P = p, R = reg });
                if (cands.Count == 0)
                {
                    // Fine grid caught nothing inside: fall back to a finer grid over the region's footprint,
                    // then to a 7×7 grid of interior points.
                    double wpx = reg.MaxX - reg.MinX, hpx = reg.MaxY - reg.MinY;
                    // This step is an eighth of the shorter bounding-box side, floored at 1e-6,
                    // and it is used only when it is finer than the first step.
                    double fine = Math.Max(Math.Min(wpx, hpx) / 8.0, 1e-6);
                    if (fine > 1e-9 && fine < step)
                        foreach (var p in reg.SamplePoints(fine, 400))
                            cands.Add(new Cand { P = p, R = reg });
                    if (cands.Count == 0 && wpx > 1e-9 && hpx > 1e-9)
                    {
                        // Last resort: only a spot that is inside the region passes.
                        for (int iy = 0; iy < 7 && cands.Count == 0; iy++)
                            for (int ix = 0; ix < 7 && cands.Count == 0; ix++)
                            {
                                // These are the cell centres of a 7×7 grid over the bounding box;
                                // both loops stop at the first centre that lies inside the region.
                                var p = new Point2d(reg.MinX + wpx * (ix + 0.5) / 7.0, reg.MinY + hpx * (iy + 0.5) / 7.0);
                                if (reg.Contains(p)) cands.Add(new Cand { P = p, R = reg });
                            }
                    }
                    if (cands.Count == 0) { HatchTagLog.Line("  instance " + reg.SourceHandle + " (" + reg.Identity + "): unsampleable even at last resort — skipped"); res.Skipped++; continue; }
                    // A region sampled through a fallback gets a single tag, whatever its
                    // perimeter asked for.
                    target = 1;   // one tag at its best interior spot
                    HatchTagLog.Line("  instance " + reg.SourceHandle + " (" + reg.Identity + "): too small to sample — LAST-RESORT anchor used");
                }
                // Clearance is computed once per candidate and is reused by both orderings and by
                // the spread round when nothing is placed yet.
                foreach (var c in cands) c.Clear = c.R.Clearance(c.P);
                double maxClear = 0;
                foreach (var c in cands) if (c.Clear > maxClear) maxClear = c.Clear;

                var byClear = new List<Cand>(cands);
                byClear.Sort((a, b) => b.Clear.CompareTo(a.Clear));
                // Point centroid (not bbox center).
                double mcx = 0, mcy = 0;
                foreach (var c in cands) { mcx += c.P.X; mcy += c.P.Y; }
                // cands cannot be empty here, because an empty set has either been filled or has
                // hit continue.
                mcx /= cands.Count; mcy /= cands.Count;

                var nearClear = new List<Cand>();
                // Keeps candidates with at least 35% of the best clearance (best 2.0 keeps those ≥
                // 0.7), then orders them by squared distance to the centroid.
                foreach (var c in cands) if (c.Clear >= maxClear * 0.35) nearClear.Add(c);
                if (nearClear.Count == 0) nearClear.AddRange(cands);
                nearClear.Sort((a, b) =>
                {
                    double da = (a.P.X - mcx) * (a.P.X - mcx) + (a.P.Y - mcy) * (a.P.Y - mcy);
                    double db = (b.P.X - mcx) * (b.P.X - mcx) + (b.P.Y - mcy) * (b.P.Y - mcy);
                    return da.CompareTo(db);
                });

                // The seed comes from the identity, the handle and the salt, so the random draws
                // repeat across runs that use the same salt.
                int rngSeed = StableHash(reg.Identity + "|" + reg.SourceHandle + "|" + RunSalt.ToString());
                var rng = new Random(rngSeed);

                // RunSalt != 0 rotates both orderings, deterministically per identity/handle.
                if (RunSalt != 0)
                {
                    Rotate(nearClear, Offset(reg, RunSalt, nearClear.Count));
                    // RunSalt + 7 gives the clearance order its own offset, separate from the
                    // centroid order's offset.
                    Rotate(byClear, Offset(reg, RunSalt + 7, byClear.Count));
                }

                // First tag prefers the clear candidates nearest the centroid; later tags the clearest ones.
                var placedThis = new List<TagSpot>();
                for (int t = 0; t < target; t++)
                {
                    var pick = (t == 0) ? nearClear : byClear;
                    // The rounds run in order and the first non-null spot wins: the chosen
                    // ordering with used candidates skipped, then the candidates farthest from
                    // this region's tags, then up to 30 random draws.
                    var spot = TryRound(pick, NextClear(pick, placedThis, boxes), placedThis, boxes, spacingDu, boxW, boxH, reg.Identity, 1)
                            ?? TryRound(cands, SpreadPicks(cands, placedThis, boxes), placedThis, boxes, spacingDu, boxW, boxH, reg.Identity, 2)
                            ?? TryRound(cands, RandomPicks(cands, rng), placedThis, boxes, spacingDu, boxW, boxH, reg.Identity, 3);
                    if (spot == null)
                    {
                        // A failed tag still lets the region's later tags try; the counter grows
                        // once per missing tag.
                        res.Skipped++;
                        if (t == 0) HatchTagLog.Line("  INSTANCE LEFT UNTAGGED (no clear position at all): " + reg.SourceHandle + " " + reg.Identity);
                        else HatchTagLog.Line("  tag skipped (no clear position): " + reg.Identity + " [" + (t + 1) + "/" + target + " on " + reg.SourceHandle + "]");
                        continue;
                    }
                    spot.Identity = reg.Identity;
                    spot.VariantKey = reg.VariantKey ?? "";
                    spot.Display = reg.Display;
                    placedThis.Add(spot);
                    // Boxes accumulate across regions, so later regions avoid overlapping earlier
                    // tags, while the spacing check covers only this region's own tags.
                    boxes.Add(BoxAt(spot.P, boxW, boxH));
                }
                res.Spots.AddRange(placedThis);
                HatchTagLog.Line("  instance " + reg.SourceHandle + " (" + reg.Identity + "): target=" + target + " placed=" + placedThis.Count + " perim=" + reg.PerimeterSum.ToString("0.#"));
            }
            return res;
        }

        static TagSpot TryRound(List<Cand> pool, IEnumerable<Cand> picks, List<TagSpot> placed, List<double[]> boxes,
            double spacingDu, double boxW, double boxH, string identity, int round)
        {
            int tried = 0;
            foreach (var c in picks)
            {
                if (tried >= CandidatesPerRound) break;
                tried++;
                // Picks that are rejected still count against the per-round limit.
                if (!Accept(c.P, placed, boxes, spacingDu, boxW, boxH)) continue;
                // Marking the candidate Used keeps later tags and rounds in this region from
                // picking it again.
                c.Used = true;
                return new TagSpot { P = c.P, SourceHandle = c.R.SourceHandle, Round = round };
            }
            return null;
        }

        static bool Accept(Point2d p, List<TagSpot> placed, List<double[]> boxes, double spacingDu, double boxW, double boxH)
        {
            foreach (var o in placed)
            {
                double dx = o.P.X - p.X, dy = o.P.Y - p.Y;
                // The comparison uses squared distances, so a point exactly at the spacing
                // distance passes.
                if (dx * dx + dy * dy < spacingDu * spacingDu) return false;
            }
            var b = BoxAt(p, boxW, boxH);
            foreach (var ob in boxes)
            {
                // Boxes are [minX, minY, maxX, maxY]; the strict comparisons let boxes that only
                // touch along an edge pass.
                if (b[0] < ob[2] && b[2] > ob[0] && b[1] < ob[3] && b[3] > ob[1]) return false;
            }
            return true;
        }

        static double[] BoxAt(Point2d p, double w, double h) { return new double[] { p.X - w / 2, p.Y - h / 2, p.X + w / 2, p.Y + h / 2 }; }

        static IEnumerable<Cand> NextClear(List<Cand> byClear, List<TagSpot> placed, List<double[]> boxes)
        {
            foreach (var c in byClear) if (!c.Used) yield return c;
        }
        static IEnumerable<Cand> SpreadPicks(List<Cand> pool, List<TagSpot> placed, List<double[]> boxes)
        {
            var remaining = new List<KeyValuePair<double, Cand>>();
            foreach (var c in pool)
            {
                if (c.Used) continue;
                double best = double.MaxValue;
                foreach (var o in placed)
                {
                    double dx = o.P.X - c.P.X, dy = o.P.Y - c.P.Y;
                    double d = dx * dx + dy * dy;
                    if (d < best) best = d;
                }
                if (placed.Count == 0) best = c.Clear;
                remaining.Add(new KeyValuePair<double, Cand>(best, c));
            }
            // Sorted by descending squared distance to the nearest placed tag, so the farthest
            // candidates come first; with nothing placed, the key is the candidate's clearance
            // instead.
            remaining.Sort((a, b) => b.Key.CompareTo(a.Key));
            foreach (var kv in remaining) yield return kv.Value;
        }
        static IEnumerable<Cand> RandomPicks(List<Cand> pool, Random rng)
        {
            int n = pool.Count;
            // Draws with replacement from the whole pool, so the same candidate can come up more
            // than once; a used draw yields nothing but still uses up one of the 30 attempts.
            for (int attempt = 0; attempt < 30 && n > 0; attempt++)
            {
                var pick = pool[rng.Next(n)];
                if (!pick.Used) yield return pick;
            }
        }

        static string FindDisplay(List<HatchRegion> regs, string handle)
        {
            foreach (var r in regs) if (r.SourceHandle == handle) return r.Display;
            return regs.Count > 0 ? regs[0].Display : null;
        }

        public static int RunSalt;   // per-run rotation; 0 = no rotation

        // Same inputs always give the same offset, within the first (up to) 8 entries.
        static int Offset(HatchRegion r, int salt, int count)
        {
            if (count <= 1) return 0;
            int span = Math.Min(count, 8);
            // Masking the sign bit keeps the modulo non-negative; e.g. 20 entries give a span of
            // 8, so the offset falls in 0..7.
            return (StableHash(r.Identity + "|" + r.SourceHandle + "|" + salt.ToString()) & int.MaxValue) % span;
        }

        static void Rotate<T>(List<T> l, int by)
        {
            // An offset of 0, or one that reaches the count, leaves the list as it is; otherwise
            // the first 'by' items move to the end.
            if (l == null || by <= 0 || by >= l.Count) return;
            var head = l.GetRange(0, by);
            l.RemoveRange(0, by);
            l.AddRange(head);
        }

        static int StableHash(string s)
        {
            unchecked
            {
                int h = 23;
                string t = s ?? "";
                // unchecked lets the multiply-and-add wrap around instead of throwing, so the same
                // string always hashes to the same value.
                for (int i = 0; i < t.Length; i++) h = h * 31 + t[i];
                return h;
            }
        }

        /// <summary>
        /// Candidates are rebuilt for each region, so Used only carries across the rounds and tags
        /// of one region.
        /// </summary>
        class Cand { public Point2d P; public HatchRegion R; public double Clear; public bool Used; }
    }
}
