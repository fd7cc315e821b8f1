using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Placing
{
    /// <summary>
    /// The 'Spread' mode, for (near) irregular plant mixes. It does not lay rows. It spaces the count
    /// evenly BY AREA: farthest-point seeds, then Lloyd's algorithm over a uniform lattice cloud, which
    /// gives a centroidal Voronoi tessellation. The result reads as 'these plants spread out'.
    /// </summary>
    public static class FillSpread
    {
        // Candidates per plant in the cloud, and the cloud's cap.
        public const int PointsPerPlant = 60;
        public const int MaxPoints = 60000;
        public const int Rounds = 400;           // usually ends far earlier
        public const int GreedyMax = 1500;       // farthest-point sampling is O(count × cloud); past this
                                                 // the seeds come from FillEngine.KeepCount

        /// <summary>
        /// count points spread evenly over the area. <paramref name="spacing"/> and <paramref name="frame"/>
        /// only matter past GreedyMax, where the seeds come from FillEngine.KeepCount.
        /// </summary>
        public static List<LayPt> Spread(FillArea area, int count, double spacing, RowFrame frame)
        {
            var result = new List<LayPt>();
            if (area == null || area.Outers.Count == 0 || count <= 0) return result;
            double net = area.NetArea;
            if (!(net > 0)) return result;

            var cloud = Cloud(area, net, count);
            if (cloud.Count == 0) return result;
            // When the cloud is no bigger than the count, every cloud point becomes a plant and no
            // relaxing is done.
            if (count >= cloud.Count) return cloud.Take(count).ToList();      // the lot fits — all of it

            if (count <= GreedyMax)
                result = Greedy(area, cloud, count);
            else
                // past GreedyMax the seeds come from the count-keeping fill and are relaxed below
                result = FillEngine.KeepCount(area, count, spacing, 0.5, FillGrid.Triangular, frame, 1234);

            if (result.Count == 0) return result;
            // The bucket size is the mean spacing per plant, so a nearest-seed search usually ends
            // within a ring or two.
            Relax(area, cloud, result, Math.Sqrt(net / result.Count));
            return result;
        }

        /// <summary>uniform points on a triangular lattice over the whole area (across every island)</summary>
        static List<LayPt> Cloud(FillArea area, double net, int count)
        {
            // The cloud holds 60 candidates per plant, clamped to 4000..60000; with 10 plants that
            // is 600, lifted to 4000.
            int want = (int)Math.Min(60000L, Math.Max(4000L, (long)count * 60));
            // A triangular lattice cell covers cell² × √3/2, so this spacing puts about want
            // points over the net area.
            double cell = Math.Sqrt(net / (0.86602540378 * want));
            area.Bounds(out double minX, out double minY, out double maxX, out double maxY);
            var pts = new List<LayPt>();
            double v = cell * 0.86602540378;
            int r = 0;
            for (double y = minY + v / 2; y <= maxY; y += v, r++)
            {
                double ox = r % 2 == 1 ? cell / 2 : 0;
                for (double x = minX + cell / 2 + ox; x <= maxX; x += cell)
                    if (area.Inside(x, y))
                    {
                        pts.Add(new LayPt(x, y));
                        // A hard stop at 200000 points bounds memory even when the bounds are far
                        // larger than the net area.
                        if (pts.Count >= 200000) return pts;
                    }
            }
            return pts;
        }

        /// <summary>farthest-point sampling: each new plant goes where the ground is worst covered</summary>
        static List<LayPt> Greedy(FillArea area, List<LayPt> cloud, int count)
        {
            var dist = new double[cloud.Count];
            // Starting at twice the edge distance makes the first seeds avoid the edge, as if a
            // plant stood just beyond it.
            for (int i = 0; i < cloud.Count; i++) dist[i] = 2 * area.EdgeDistance(cloud[i].X, cloud[i].Y);
            var seeds = new List<LayPt>(count);
            for (int s = 0; s < count; s++)
            {
                int best = 0;
                // On a tie the lowest index wins, so the seeds come out the same on every run.
                for (int i = 1; i < dist.Length; i++) if (dist[i] > dist[best]) best = i;
                var p = cloud[best]; seeds.Add(p);
                for (int i = 0; i < dist.Length; i++)
                {
                    double dx = cloud[i].X - p.X, dy = cloud[i].Y - p.Y, d = Math.Sqrt(dx * dx + dy * dy);
                    // Each point keeps its distance to the nearest seed so far, which is what the
                    // next pick maximises.
                    if (d < dist[i]) dist[i] = d;
                }
            }
            return seeds;
        }

        /// <summary>Lloyd's relaxation: every plant moves to the middle of its own cell and the loop
        /// repeats until the moves die out. A middle outside the area is replaced by the nearest point
        /// of its own cell.</summary>
        static void Relax(FillArea area, List<LayPt> cloud, List<LayPt> seeds, double cell)
        {
            int n = seeds.Count;
            var label = new int[cloud.Count];
            for (int round = 0; round < Rounds; round++)
            {
                var buckets = new Dictionary<long, List<int>>();
                for (int s = 0; s < n; s++)
                {
                    long k = Key(seeds[s], cell);
                    if (!buckets.TryGetValue(k, out var b)) buckets[k] = b = new List<int>();
                    b.Add(s);
                }
                var sx = new double[n]; var sy = new double[n]; var cnt = new int[n];
                for (int i = 0; i < cloud.Count; i++)
                {
                    int s = Nearest(cloud[i], seeds, buckets, cell);
                    label[i] = s; sx[s] += cloud[i].X; sy[s] += cloud[i].Y; cnt[s]++;
                }
                bool moved = false;
                for (int s = 0; s < n; s++)
                {
                    // A seed that owns no cloud point stays where it is this round.
                    if (cnt[s] == 0) continue;
                    var mid = new LayPt(sx[s] / cnt[s], sy[s] / cnt[s]);
                    // pulled back onto the ground
                    if (!area.Inside(mid.X, mid.Y))
                    {
                        // The fallback starts at the seed itself, so the seed keeps its place if
                        // no point carries its label.
                        double d = double.MaxValue; var alt = seeds[s];
                        for (int i = 0; i < cloud.Count; i++)
                        {
                            if (label[i] != s) continue;
                            double dd = (cloud[i] - mid).Length;
                            if (dd < d) { d = dd; alt = cloud[i]; }
                        }
                        mid = alt;
                    }
                    // Movement below 0.2% of the cell counts as settled; one round with no larger
                    // move ends the loop.
                    if ((mid - seeds[s]).Length > cell * 0.002) moved = true;
                    seeds[s] = mid;
                }
                if (!moved) break;
            }
        }

        static long Key(LayPt p, double cell)
        {
            long gx = (long)Math.Floor(p.X / cell), gy = (long)Math.Floor(p.Y / cell);
            // The grid x goes to the high 32 bits and the grid y's low 32 bits to the low ones, so
            // cells far apart can share a key only past 2³² cells.
            return (gx << 32) ^ (gy & 0xffffffffL);
        }

        static int Nearest(LayPt p, List<LayPt> seeds, Dictionary<long, List<int>> grid, double cell)
        {
            long cx = (long)Math.Floor(p.X / cell), cy = (long)Math.Floor(p.Y / cell);
            int best = -1; double bestD = double.MaxValue;
            for (int ring = 0; ring < 100000; ring++)
            {
                for (long x = cx - ring; x <= cx + ring; x++)
                    for (long y = cy - ring; y <= cy + ring; y++)
                    {
                        if (Math.Max(Math.Abs(x - cx), Math.Abs(y - cy)) != ring) continue;   // ring only, earlier ones are done
                        if (!grid.TryGetValue((x << 32) ^ (y & 0xffffffffL), out var b)) continue;
                        foreach (int s in b)
                        {
                            double dx = seeds[s].X - p.X, dy = seeds[s].Y - p.Y, d = dx * dx + dy * dy;
                            // Ties go to the lower seed index, so labels do not depend on the
                            // order of the buckets.
                            if (d < bestD || (d == bestD && s < best)) { bestD = d; best = s; }
                        }
                    }
                // no seed can be nearer than this ring now
                if (best >= 0 && Math.Sqrt(bestD) <= ring * cell) break;
                // Once the rings have gone well past the number of buckets, the best seed found is
                // taken as it stands.
                if (ring > 2 * (int)(grid.Count) + 4 && best >= 0) break;
            }
            // Seed 0 is returned when no bucket was reached, so the caller always gets a valid
            // index.
            return best >= 0 ? best : 0;
        }
    }
}
