using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>Times the start of a laying run step by step, and the laps
    /// of the reading within it. It is its own object, so the numbers it
    /// gives can be tested and read on their own.</summary>
    public sealed class LayStartClock
    {
        public readonly List<KeyValuePair<string, double>> Steps = new List<KeyValuePair<string, double>>();
        private readonly Stopwatch _sw = Stopwatch.StartNew();
        /// <summary>
        /// Where the previous mark fell; it is zero until the first mark, so the first step runs
        /// from construction.
        /// </summary>
        private double _last;

        /// <summary>Closes the step that has been running since the last mark,
        /// or since the start: each step's own share of the whole.</summary>
        public void Mark(string step)
        {
            double now = _sw.Elapsed.TotalMilliseconds;
            // Each step is stored as its own share, so the steps add up to the time up to the last
            // mark, and Total then equals that time.
            Add(step, now - _last);
            _last = now;
        }

        /// <summary>One step with its own time, not the gap back to the
        /// last mark.</summary>
        public void Add(string step, double ms)
        {
            Steps.Add(new KeyValuePair<string, double>(step, ms));
        }

        /// <summary>The sum of every step so far.</summary>
        public double Total { get { return Steps.Sum(s => s.Value); } }

        public static string Ms(double v)
        {
            // Rounded to whole milliseconds in invariant culture, so for example 12.5 ms prints as
            // 12, by banker's rounding.
            return Math.Round(v).ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>The whole line for the command line: the number of
        /// areas, the total and each step's share in milliseconds.</summary>
        public string Line(int areas)
        {
            return "laying › started on " + areas.ToString(CultureInfo.InvariantCulture) + (areas == 1 ? " area" : " areas")
                + " in " + Ms(Total) + " ms: "
                + string.Join(" · ", Steps.Select(s => s.Key + " " + Ms(s.Value)));
        }

        // ----- One level lower ----------------------------------------------
        //
        // Laps: the time and the table rows spent under each crumb, added up
        // by the crumb's key.

        private readonly List<string> _lapOrder = new List<string>();
        /// <summary>
        /// Ordinal keys, so crumbs that differ only in case add up under separate laps.
        /// </summary>
        private readonly Dictionary<string, double> _lapMs = new Dictionary<string, double>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _lapDb = new Dictionary<string, int>(StringComparer.Ordinal);

        private string _lap;
        private double _lapAt;
        private int _lapDbAt;

        /// <summary>The laps' own read of how many table rows have been
        /// counted so far; the caller supplies it, so the clock runs under
        /// a test. Zero where nothing is supplied.</summary>
        public Func<int> DbCount = () => 0;

        /// <summary>Closes the lap that is open and opens one under this
        /// crumb's own key. <see cref="LapKey"/> is the key.</summary>
        public void Crumb(string crumb)
        {
            double now = _sw.Elapsed.TotalMilliseconds;
            // The row count is read once and used both to close the old lap and to open the new
            // one, so no rows fall between them.
            int db = SafeDb();
            Close(now, db);
            _lap = LapKey(crumb);
            _lapAt = now;
            _lapDbAt = db;
        }

        /// <summary>Closes the lap that is open, if any.</summary>
        public void EndLaps()
        {
            Close(_sw.Elapsed.TotalMilliseconds, SafeDb());
            _lap = null;
        }

        /// <summary>Adds time and table rows to the lap under this key; a
        /// key seen for the first time goes at the end of the order.</summary>
        public void AddLap(string key, double ms, int db)
        {
            // Null or empty keys are dropped, so they never reach the dictionaries.
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            if (!_lapMs.ContainsKey(key))
            {
                _lapOrder.Add(key);
                _lapMs[key] = 0;
                _lapDb[key] = 0;
            }
            _lapMs[key] += ms;
            _lapDb[key] += db;
        }

        private void Close(double now, int db)
        {
            if (_lap != null)
            {
                // Clamped at zero, so a counter that went backwards never subtracts rows from a
                // lap.
                AddLap(_lap, now - _lapAt, Math.Max(0, db - _lapDbAt));
            }
        }

        private int SafeDb()
        {
            try
            {
                // A failing counter must not break the timing, so any exception counts as zero
                // rows.
                return DbCount();
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>The crumb's second word, or its only word when it has
        /// one: the key its laps add up under.</summary>
        public static string LapKey(string crumb)
        {
            string[] head = (crumb ?? "").Trim().Split(' ');
            // "read floors 3" gives "floors" and "read" gives "read"; an empty or null crumb gives
            // an empty key, which AddLap ignores.
            return head.Length > 1 ? head[1] : head[0];
        }

        /// <summary>All the laps taken in the start, the longest first, each
        /// with its time and its table rows.</summary>
        public string LapsLine()
        {
            return "laying › the read, step by step: " + string.Join(" · ", _lapOrder
                .OrderByDescending(k => _lapMs[k])
                .Select(k => k + " " + Ms(_lapMs[k]) + " ms/" + _lapDb[k].ToString(CultureInfo.InvariantCulture) + " db"));
        }

        /// <summary>How long the reading has spent under this key's crumbs.
        /// Zero for a key never seen.</summary>
        public double LapMs(string key)
        {
            double ms;
            return _lapMs.TryGetValue(key, out ms) ? ms : 0;
        }
    }
}
