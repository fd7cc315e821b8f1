using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>The held set in its own right: the acts themselves, with no
    /// dialogue or drawing underneath, so they can be read on their own.</summary>
    public static class LayingHeld
    {
        /// <summary>The lines said when a drawing's Lay choices are set
        /// aside and when they are put back.</summary>
        public const string WaitLine = "Your Lay choices wait, unlaid, for this drawing while AutoCAD is open.";
        public const string BackLine = "Your Lay choices are put back.";

        /// <summary>Whether placing a band takes away what is held: only
        /// when a band is placed and the held run has no band of its
        /// own.</summary>
        public static bool TakesAwayBand(LayingRun held, bool bandPlaced)
        {
            // A null held run, or one without band data, is never taken away.
            return bandPlaced && held != null && held.Band != null && !held.Band.HasBand;
        }

        private static string PickWords(BandWhere where, bool hasItem)
        {
            if (!hasItem)
            {
                return "no band";
            }
            // The enum value is clamped into the RoundWords range, so an out-of-range BandWhere
            // prints the nearest end word instead of throwing.
            return "Round ▸ " + LayingTab.RoundWords[Math.Max(0, Math.Min(LayingTab.RoundWords.Length - 1, (int)where))];
        }

        private static string Placed(string lengthWords, int tags)
        {
            var bits = new List<string>();
            if (!string.IsNullOrWhiteSpace(lengthWords))
            {
                bits.Add(lengthWords.Trim());
            }
            if (tags > 0)
            {
                bits.Add(tags.ToString(System.Globalization.CultureInfo.InvariantCulture) + (tags == 1 ? " tag" : " tags"));
            }
            return "the placed band" + (bits.Count > 0 ? " (" + string.Join(", ", bits) + ")" : "");
        }

        /// <summary>The act's promise, spoken before it is taken: what is
        /// held, the placed band that goes at Lay, and the pick that keeps
        /// it.</summary>
        public static string TakesAwayLine(BandWhere heldWhere, bool heldHasItem, string lengthWords, int tags, BandWhere keepWhere)
        {
            if (keepWhere == BandWhere.None)
            {
                // With no keep pick given, the line offers Outline as the pick that keeps the
                // band.
                keepWhere = BandWhere.Outline;
            }
            return "Held from your last Esc: " + PickWords(heldWhere, heldHasItem)
                + " — " + Placed(lengthWords, tags) + " goes when you Lay. "
                + PickWords(keepWhere, true) + " keeps it.";
        }

        /// <summary>The short line shown while the act stands.</summary>
        public static string TakesAwayLive(BandWhere heldWhere, bool heldHasItem)
        {
            return "held from Esc: " + PickWords(heldWhere, heldHasItem) + " · the placed band goes at Lay";
        }

        // The held set, guarded by one lock so that calls from more than one
        // thread cannot meet in the middle of a change.
        private static readonly object Gate = new object();
        /// <summary>
        /// Ordinal keys; case is made uniform beforehand by upper-casing in DrawingKey and KeyOf.
        /// </summary>
        private static readonly Dictionary<string, LayingRun> Held = new Dictionary<string, LayingRun>(StringComparer.Ordinal);

        /// <summary>The drawing's own name, whatever path it was set out
        /// under: <c>Site-A/plan.dwg</c> and
        /// <c>Site-A\plan.DWG</c> keep one set.</summary>
        public static string DrawingKey(string drawing)
        {
            // Only slashes and case are made uniform, so relative and absolute paths to one file
            // still make different keys.
            return (drawing ?? "").Trim().Replace('/', '\\').ToUpperInvariant();
        }

        /// <summary>The drawing plus the handles, sorted and upper-cased:
        /// the same picks in a different order are still the same run.</summary>
        public static string KeyOf(string drawing, IEnumerable<string> handles)
        {
            // Empties are dropped and handles are trimmed, upper-cased, de-duplicated and sorted,
            // so {"b1","A2"} and {"a2","B1","B1"} give the same key.
            string[] hs = (handles ?? System.Linq.Enumerable.Empty<string>())
                .Where(h => !string.IsNullOrEmpty(h))
                .Select(h => h.Trim().ToUpperInvariant())
                .Distinct()
                .OrderBy(h => h, StringComparer.Ordinal)
                .ToArray();
            return DrawingKey(drawing) + "|" + string.Join(",", hs);
        }

        /// <summary>The run to hold, stored as a clone so the panel's own
        /// clearing cannot erase it.</summary>
        public static void Hold(LayingRun run)
        {
            if (run == null) return;
            // A later hold for the same drawing and areas replaces the earlier one.
            lock (Gate) Held[KeyOf(run.Drawing, run.Areas)] = run.Clone();
        }

        public static bool Has(string drawing, IEnumerable<string> handles)
        {
            lock (Gate) return Find(drawing, handles) != null;
        }

        public static LayingRun Peek(string drawing, IEnumerable<string> handles)
        {
            lock (Gate)
            {
                string key = Find(drawing, handles);
                // A clone, so the caller's changes never reach the held run.
                return key == null ? null : Held[key].Clone();
            }
        }

        public static LayingRun Take(string drawing, IEnumerable<string> handles)
        {
            lock (Gate)
            {
                string key = Find(drawing, handles);
                if (key == null) return null;
                LayingRun r = Held[key];
                // Taking removes the run, so one Esc's choices are put back at most once.
                Held.Remove(key);
                return r.Clone();
            }
        }

        // One held slot per area: the key is the drawing and then the item,
        // behind a marker no handle list wears, so an area's choices set
        // aside with Esc return when that area comes round again.
        private static string NewKey(string drawing, string itemKey)
        {
            // "new:" cannot begin a sorted handle list that KeyOf builds only if no handle starts
            // with "NEW:"; these keys also share the drawing head, so ForgetDrawing clears them.
            return DrawingKey(drawing) + "|new:" + (itemKey ?? "").Trim().ToUpperInvariant();
        }

        public static void HoldNew(LayingRun run, string itemKey)
        {
            if (run == null)
            {
                return;
            }
            // Works on a clone, so the run the caller passed in keeps its areas and band.
            LayingRun copy = run.Clone();
            // The areas and shapes of the area being left are not kept.
            copy.Areas.Clear();
            copy.Floors.Clear();
            copy.AreaValues.Clear();
            copy.Current = 0;
            copy.Shapes.Clear();
            // -1 marks no shape picked, in line with the -1 that marks no field edge below.
            copy.ShapePicked = -1;
            // Neither are its band choices nor its field edge and point.
            copy.Band.On.Clear();
            copy.Band.Off.Clear();
            copy.Band.Swapped.Clear();
            copy.Band.Seams.Clear();
            copy.Band.Steps.Clear();
            copy.Band.Drawn.Clear();
            copy.Field.Edge = -1;
            copy.Field.DirEdge = -1;
            copy.Field.Point = null;
            lock (Gate) { Held[NewKey(run.Drawing, itemKey)] = copy; }
        }

        public static LayingRun TakeNew(string drawing, string itemKey)
        {
            lock (Gate)
            {
                string key = NewKey(drawing, itemKey);
                LayingRun run;
                if (!Held.TryGetValue(key, out run))
                {
                    return null;
                }
                Held.Remove(key);
                return run.Clone();
            }
        }

        /// <summary>Everything held for one drawing, of either kind.</summary>
        public static void ForgetDrawing(string drawing)
        {
            string head = DrawingKey(drawing) + "|";
            lock (Gate)
            {
                // The matching keys are copied to a list first, because removing from the
                // dictionary while enumerating it would throw.
                foreach (string k in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Held.Keys, x => x.StartsWith(head, StringComparison.Ordinal))))
                    Held.Remove(k);
            }
        }

        public static void Clear() { lock (Gate) Held.Clear(); }

        public static int Count { get { lock (Gate) return Held.Count; } }

        private static string Find(string drawing, IEnumerable<string> handles)
        {
            List<string> hs = (handles ?? new List<string>()).ToList();
            string exact = KeyOf(drawing, hs);
            // An exact match of drawing and sorted handles is preferred; failing that, any held
            // run for the drawing whose areas cover every asked handle is used.
            if (Held.ContainsKey(exact)) return exact;
            // With no handles asked, only an exact match counts, since an empty set would be
            // covered by every run.
            if (hs.Count == 0) return null;
            var want = new HashSet<string>(hs.Where(h => !string.IsNullOrEmpty(h)).Select(h => h.Trim().ToUpperInvariant()));
            string head = DrawingKey(drawing) + "|";
            foreach (KeyValuePair<string, LayingRun> kv in Held)
            {
                if (!kv.Key.StartsWith(head, StringComparison.Ordinal)) continue;
                var have = new HashSet<string>(kv.Value.Areas.Select(h => (h ?? "").Trim().ToUpperInvariant()));
                // The first covering run in dictionary order wins, which is not a defined order
                // when several qualify.
                if (want.All(have.Contains)) return kv.Key;
            }
            return null;
        }
    }
}
