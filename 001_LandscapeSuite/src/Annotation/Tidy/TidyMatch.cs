/*
 * Solves rectangular minimum-cost assignment with the potentials form of the Hungarian method:
 * each of n rows gets a distinct column out of m, and the result holds each row's column index,
 * 0-based.
 */
using System;

namespace LandscapeSuite.Annotation.Tidy
{
    /// <summary>Minimum-cost assignment (Hungarian / potentials). Rows must not outnumber columns.</summary>
    internal static class TidyMatch
    {
        internal static int[] Assign(double[,] cost, int n, int m)
        {
            if (n == 0) return new int[0];
            if (n > m) throw new ArgumentException("more rows than columns");
            const double INF = double.PositiveInfinity;
            // Arrays are 1-based, and index 0 is a dummy column. p[j] is the row that holds column
            // j, and way stores back-links for augmenting.
            double[] u = new double[n + 1], v = new double[m + 1];
            int[] p = new int[m + 1], way = new int[m + 1];
            for (int i = 1; i <= n; i++)
            {
                p[0] = i;
                int j0 = 0;
                double[] minv = new double[m + 1];
                bool[] used = new bool[m + 1];
                for (int j = 0; j <= m; j++) minv[j] = INF;
                // Grows a Dijkstra-like tree over columns until it reaches a free column, where
                // p[j0] is 0.
                do
                {
                    used[j0] = true;
                    int i0 = p[j0], j1 = 0;
                    double delta = INF;
                    for (int j = 1; j <= m; j++) if (!used[j])
                        {
                            double cur = cost[i0 - 1, j - 1] - u[i0] - v[j];
                            if (cur < minv[j]) { minv[j] = cur; way[j] = j0; }
                            if (minv[j] < delta) { delta = minv[j]; j1 = j; }
                        }
                    // Shifting the potentials by delta keeps every reduced cost non-negative.
                    for (int j = 0; j <= m; j++)
                    {
                        if (used[j]) { u[p[j]] += delta; v[j] -= delta; }
                        else minv[j] -= delta;
                    }
                    j0 = j1;
                } while (p[j0] != 0);
                // Walks the back-links and shifts each assignment along the path.
                do { int j1 = way[j0]; p[j0] = p[j1]; j0 = j1; } while (j0 != 0);
            }
            int[] r = new int[n];
            for (int j = 1; j <= m; j++) if (p[j] != 0) r[p[j] - 1] = j - 1;
            return r;
        }
    }
}
