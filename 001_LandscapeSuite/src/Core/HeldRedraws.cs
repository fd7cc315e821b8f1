using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core
{
    /// <summary>Redraws a fix asked for, held until the member moves on, then handed out once.</summary>
    public sealed class HeldRedraws
    {
        // run: a run's ink group, by item id and variant. planter: the runs of a bed, by the bed's id.
        readonly HashSet<string> _runs = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Per bed, the distinct variant keys in the order first held.
        /// </summary>
        readonly Dictionary<string, List<string>> _planters = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        /// <summary>Hold a run by its item id and variant.</summary>
        public void AddRun(string itemId, string variantKey)
        {
            if (!string.IsNullOrEmpty(itemId)) _runs.Add(itemId + "\u0001" + variantKey);
        }

        /// <summary>Hold runs of the bed named by its id; its variants are listed once each.</summary>
        public void AddPlanter(string itemId, string variantKey)
        {
            if (string.IsNullOrEmpty(itemId)) return;
            List<string> v;
            if (!_planters.TryGetValue(itemId, out v)) _planters[itemId] = v = new List<string>();
            // A null variant is stored as "", so null and "" count as one variant.
            if (!v.Contains(variantKey ?? "")) v.Add(variantKey ?? "");
        }

        /// <summary>
        /// Counts held runs plus held beds, not the variants under each bed.
        /// </summary>
        public int Count { get { return _runs.Count + _planters.Count; } }

        public void Clear() { _runs.Clear(); _planters.Clear(); }

        /// <summary>The held work for the release, handed out once.</summary>
        public void Take(out List<string> runs, out List<KeyValuePair<string, IList<string>>> planters)
        {
            runs = _runs.ToList();
            // The lists are copied before Clear, so the caller's copies survive it.
            planters = _planters.Select(kv => new KeyValuePair<string, IList<string>>(kv.Key, (IList<string>)kv.Value.ToList())).ToList();
            // Emptying here makes each held item go out only once; a second Take returns empty
            // lists.
            Clear();
        }
    }
}
