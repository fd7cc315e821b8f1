using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace LandscapeSuite.Annotation.Tidy
{
    /// <summary>
    /// Grid over a list of items. Items added since the last query are filed in on
    /// demand; removal unfiles the items it takes away, and a change of version
    /// rebuilds the grid on the next query.
    /// </summary>
    internal sealed class Grid<T> where T : Item
    {
        /// <summary>
        /// The list this grid indexes; the constructor registers the grid as its Follower so
        /// removals are reported here first.
        /// </summary>
        private readonly Items<T> _src;
        private readonly double _cs;
        private readonly Dictionary<long, List<T>> _cells = new Dictionary<long, List<T>>();
        /// <summary>
        /// Count of source items already filed; items at or past this index are filed by the next
        /// Sync.
        /// </summary>
        private int _n;
        /// <summary>
        /// Starts at -1 so the first query always rebuilds from an empty grid.
        /// </summary>
        private int _version = -1;
        /// <summary>
        /// Items spanning more than 4096 cells; kept apart and returned by every query rather than
        /// filed cell by cell.
        /// </summary>
        private readonly List<T> _big = new List<T>();
        private readonly List<T> _buf = new List<T>();
        /// <summary>
        /// One answer buffer per thread, so parallel queries do not write into each other's
        /// results.
        /// </summary>
        private readonly ThreadLocal<List<T>> _tbuf = new ThreadLocal<List<T>>(() => new List<T>());
        /// <summary>
        /// Per-thread stamp counter; each thread's queries draw from their own sequence.
        /// </summary>
        [ThreadStatic] private static int _stamp;

        // Set while several threads query this grid; Near is then read-only.
        internal volatile bool Par;

        // Below this the grid costs more to build than scanning the list costs to query.
        private const int NearMin = 64;

        public Grid(Items<T> src, double cs)
        {
            _src = src;
            _cs = cs;
            src.Follower = this;
        }

        // Removing unfiles the items before the removal lands; Removed then takes the
        // new version only if Removing did its part.
        private bool _told;

        /// <summary>
        /// Runs before the source drops the items at positions listed in at, or the range from..to
        /// inclusive. Returns false, and leaves the grid to rebuild, when it is already stale.
        /// </summary>
        internal bool Removing(List<T> l, int from, int to, List<int> at)
        {
            _told = false;
            if (_version != _src.Version) return false;
            int removed = 0;
            if (at != null)
                foreach (int p in at)
                {
                    // Positions at or past _n were never filed, so there is nothing to take out
                    // for them.
                    if (p >= _n) continue;
                    Unfile(l[p]); removed++;
                }
            else
                for (int i = from; i <= to; i++)
                {
                    if (i >= _n) continue;
                    Unfile(l[i]); removed++;
                }
            // Assumes the removed filed items all sit below _n, so the filed prefix stays
            // contiguous after the removal.
            _n -= removed;
            _told = true;
            return true;
        }

        internal void Removed(int version)
        {
            // Without a matching Removing the version is left alone, so the next query rebuilds
            // instead of trusting a partial unfile.
            if (_told) { _version = version; _told = false; }
        }

        private void Unfile(T it)
        {
            double x0, y0, x1, y1;
            it.Box(out x0, out y0, out x1, out y1);
            long i0 = (long)Math.Floor(x0 / _cs), i1 = (long)Math.Floor(x1 / _cs);
            long j0 = (long)Math.Floor(y0 / _cs), j1 = (long)Math.Floor(y1 / _cs);
            // Same size test Sync uses, so an oversized item is looked for only on the overflow
            // list.
            if ((i1 - i0 + 1) * (j1 - j0 + 1) > 4096) { _big.Remove(it); return; }
            for (long i = i0; i <= i1; i++)
                for (long j = j0; j <= j1; j++)
                {
                    List<T> lst;
                    long k = Key(i, j);
                    if (!_cells.TryGetValue(k, out lst)) continue;
                    int at = lst.IndexOf(it);
                    if (at < 0) continue;
                    // An emptied cell is dropped so _cells.Count stays the count of occupied
                    // cells, which NearIsAll and Near compare against.
                    if (lst.Count == 1) _cells.Remove(k);
                    else { var n = new List<T>(lst); n.RemoveAt(at); _cells[k] = n; }
                }
        }

        /// <summary>
        /// Packs two cell indices into one key; j is masked to its low 32 bits so a negative j
        /// cannot spill into i's bits.
        /// </summary>
        private static long Key(long i, long j) { return (i << 32) ^ (j & 0xffffffffL); }

        private void Sync()
        {
            // A version change means items may have moved or gone, so everything is refiled from
            // scratch.
            if (_version != _src.Version) { _cells.Clear(); _n = 0; _version = _src.Version; }
            for (int i = _n; i < _src.Count; i++)
            {
                T it = _src[i];
                double x0, y0, x1, y1;
                it.Box(out x0, out y0, out x1, out y1);
                long i0 = (long)Math.Floor(x0 / _cs), i1 = (long)Math.Floor(x1 / _cs);
                long j0 = (long)Math.Floor(y0 / _cs), j1 = (long)Math.Floor(y1 / _cs);
                // Over 4096 cells, for example a 100 by 50 cell box (5000), is filed on the
                // overflow list instead of in every cell.
                if ((i1 - i0 + 1) * (j1 - j0 + 1) > 4096)
                {
                    AddAll(it);
                    continue;
                }
                // The first cell the item is filed under, so a parallel query can report
                // it once.
                it.Fi = i0; it.Fj = j0;
                for (long x = i0; x <= i1; x++)
                    for (long y = j0; y <= j1; y++)
                    {
                        List<T> lst;
                        long k = Key(x, y);
                        if (!_cells.TryGetValue(k, out lst))
                        {
                            lst = new List<T>();
                            _cells[k] = lst;
                        }
                        lst.Add(it);
                    }
            }
            // Everything up to Count is now filed, so the next Sync files only later additions.
            _n = _src.Count;
        }

        private void AddAll(T it)
        {
            _big.Add(it);
        }

        /// <summary>
        /// The part of Build that is not safe to run from several threads at once.
        /// Near does it again the moment it sees a version change, so a thread asking
        /// before this ran would make the same change under the others.
        /// </summary>
        internal void Ready()
        {
            // Small lists are never indexed; Near returns the list itself for them.
            if (_src.Count < NearMin) return;
            if (_version != _src.Version) _big.Clear();
            Sync();
        }

        /// <summary>
        /// True when the asked window spans more cells than the grid holds - in which
        /// case Near hands back every item, so a caller can tell without building that list.
        /// </summary>
        internal bool NearIsAll(double x0, double y0, double x1, double y1)
        {
            if (_src.Count < NearMin) return true;
            if (_version != _src.Version) _big.Clear();
            Sync();
            long i0 = (long)Math.Floor(x0 / _cs), i1 = (long)Math.Floor(x1 / _cs);
            long j0 = (long)Math.Floor(y0 / _cs), j1 = (long)Math.Floor(y1 / _cs);
            // Example: a 10 by 10 cell window (100 cells) against 80 occupied cells reports
            // everything.
            return (i1 - i0 + 1) * (j1 - j0 + 1) > _cells.Count;
        }

        /// <summary>
        /// Whether the item is filed in a cell that the window [x0..x1] covers.
        /// Conservative: an item bigger than what the grid would file, which collects on
        /// a list of its own every asker reads, counts as filed in anything.
        /// </summary>
        internal bool FiledIn(T it, double x0, double y0, double x1, double y1)
        {
            double a, b, c, d;
            it.Box(out a, out b, out c, out d);
            long i0 = (long)Math.Floor(a / _cs), i1 = (long)Math.Floor(c / _cs);
            long j0 = (long)Math.Floor(b / _cs), j1 = (long)Math.Floor(d / _cs);
            // Oversized items are on the overflow list, which every query returns whole.
            if ((i1 - i0 + 1) * (j1 - j0 + 1) > 4096) return true;
            long u0 = (long)Math.Floor(x0 / _cs), u1 = (long)Math.Floor(x1 / _cs);
            long v0 = (long)Math.Floor(y0 / _cs), v1 = (long)Math.Floor(y1 / _cs);
            return i0 <= u1 && i1 >= u0 && j0 <= v1 && j1 >= v0;
        }

        // The stamp lets an item sitting in several cells be reported once, in place of
        // building a hash set per query.
        public List<T> Near(double x0, double y0, double x1, double y1)
        {
            // Returns the source's own list, not a copy, so the caller must not change it.
            if (_src.Count < NearMin) return _src.L;
            bool par = Par;
            // Read-only when several threads share this grid - see Par.
            if (par)
            {
                // Read-only mode cannot file or rebuild, so a grid left out of date before the
                // threads started is refused.
                if (_version != _src.Version || _n != _src.Count)
                    throw new InvalidOperationException("grid asked from several threads before Ready");
            }
            else
            {
                if (_version != _src.Version) _big.Clear();
                Sync();
            }
            long i0 = (long)Math.Floor(x0 / _cs), i1 = (long)Math.Floor(x1 / _cs);
            long j0 = (long)Math.Floor(y0 / _cs), j1 = (long)Math.Floor(y1 / _cs);
            List<T> o = par ? _tbuf.Value : _buf;
            o.Clear();
            // Compared with occupied cells only, so a wide window over a sparse grid is answered
            // by the full list.
            if ((i1 - i0 + 1) * (j1 - j0 + 1) > _cells.Count)
            {
                // A window spanning more cells than are filed - hand back every item
                // rather than walking the cells.
                o.AddRange(_src.L);
                return o;
            }
            // One cell and nothing in the overflow list: the cell's list already is the
            // answer, so it is handed back without copying.
            if (_big.Count == 0 && i0 == i1 && j0 == j1)
            {
                List<T> cell;
                // Returns the grid's own cell list, or an empty buffer when the cell is empty; the
                // caller must not change either.
                return _cells.TryGetValue(Key(i0, j0), out cell) ? cell : o;
            }
            if (par)
            {
                // The overflow list first, as the single-threaded branch does, so the
                // answer lists items in the same order whichever count of threads
                // produced it. An item filed under several cells is reported only from
                // the first of them inside the window.
                foreach (T it in _big) o.Add(it);
                for (long i = i0; i <= i1; i++)
                    for (long j = j0; j <= j1; j++)
                    {
                        List<T> lst;
                        if (!_cells.TryGetValue(Key(i, j), out lst)) continue;
                        foreach (T it in lst)
                            if (Math.Max(it.Fi, i0) == i && Math.Max(it.Fj, j0) == j) o.Add(it);
                    }
                return o;
            }
            // The stamp lives on the items, shared by every thread, which is why the parallel
            // branch uses the first-cell rule instead.
            int stamp = ++_stamp;
            foreach (T it in _big)
            {
                if (it.Q == stamp) continue;
                it.Q = stamp;
                o.Add(it);
            }
            for (long i = i0; i <= i1; i++)
                for (long j = j0; j <= j1; j++)
                {
                    List<T> lst;
                    if (!_cells.TryGetValue(Key(i, j), out lst)) continue;
                    foreach (T it in lst)
                    {
                        if (it.Q == stamp) continue;
                        it.Q = stamp;
                        o.Add(it);
                    }
                }
            return o;
        }
    }
}
