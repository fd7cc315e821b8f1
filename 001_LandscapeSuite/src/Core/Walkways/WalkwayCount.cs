/*
 * Sums the facts of many walkways into one set of totals and turns them into the lines a drawing
 * or printed page shows. Add with a plan result reduces it to facts through WalkwayFacts.Of and
 * hands it to the facts overload. That overload adds each quantity to its running total and merges
 * the cut and crossing counts by key. Words then formats whatever has been added so far.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Access;

namespace LandscapeSuite.Core.Walkways
{
    /// <summary>
    /// The walkways' own roll-up. Area and length are reported for every path,
    /// together with its edging, kerb, crossings, kerb cuts and tactile area.
    /// </summary>
    public sealed class WalkwayCount
    {
        public int Paths;
        public double LengthMm;
        public double PavingM2;
        public double TactileM2;
        public double PaintM2;
        public double TableM2;
        public double PlantingEdgeMm;
        public double AisleEdgeMm;
        public readonly Dictionary<string, int> Cuts = new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly Dictionary<string, int> Crossings = new Dictionary<string, int>(StringComparer.Ordinal);

        public void Add(WalkwayPlanResult r)
        {
            if (r != null)
            {
                Add(WalkwayFacts.Of(r));
            }
        }

        public void Add(WalkwayFacts f)
        {
            if (f == null)
            {
                return;
            }
            // Nothing here checks for repeats, so adding the same walkway twice counts it and its
            // quantities twice.
            Paths++;
            LengthMm += f.LengthMm;
            PavingM2 += f.PavingM2;
            TactileM2 += f.TactileM2;
            PaintM2 += f.PaintM2;
            TableM2 += f.TableM2;
            PlantingEdgeMm += f.PlantingEdgeMm;
            AisleEdgeMm += f.AisleEdgeMm;
            foreach (KeyValuePair<string, int> kv in f.Cuts)
            {
                int n;
                // TryGetValue leaves n at 0 for a new key, so the first count is stored as it is.
                // For example, {"x":2} merged with {"x":1,"y":3} gives {"x":3,"y":3}.
                Cuts.TryGetValue(kv.Key, out n);
                Cuts[kv.Key] = n + kv.Value;
            }
            foreach (KeyValuePair<string, int> kv in f.Crossings)
            {
                int n;
                Crossings.TryGetValue(kv.Key, out n);
                Crossings[kv.Key] = n + kv.Value;
            }
        }

        /// <summary>
        /// Sums every key, so a cut whose code matches no entry in KerbCutKinds.All is counted here
        /// but left out of the breakdown in Words.
        /// </summary>
        public int CutCount { get { return Cuts.Values.Sum(); } }

        /// <summary>The lines the drawing and the printed page share, one fixed order.</summary>
        public List<string> Words(Func<double, string> len)
        {
            var o = new List<string>
            {
                Paths + " path" + (Paths == 1 ? "" : "s") + " · " + len(LengthMm) + " · paving " + PavingM2.ToString("0.00", Inv) + " m²",
                "edging " + len(PlantingEdgeMm) + " · kerb " + len(AisleEdgeMm)
            };
            // Lists crossings in the order of WalkwayTypes.Crossings and drops keys that are not
            // in it. This keeps the line order fixed whatever order the walkways were added.
            var cr = WalkwayTypes.Crossings.Where(Crossings.ContainsKey).Select(k => Crossings[k] + " " + k.ToLowerInvariant()).ToList();
            var cu = KerbCutKinds.All.Where(k => Cuts.ContainsKey(KerbCutKinds.Code(k)))
                                 .Select(k => Cuts[KerbCutKinds.Code(k)] + " " + KerbCutKinds.Word(k)).ToList();
            // Paint and table areas are appended only when they are above zero.
            o.Add((cr.Count == 0 ? "no crossings" : string.Join(" · ", cr))
                  + (PaintM2 > 0 ? " · paint " + PaintM2.ToString("0.00", Inv) + " m²" : "")
                  + (TableM2 > 0 ? " · tables " + TableM2.ToString("0.00", Inv) + " m²" : ""));
            o.Add("kerb cuts " + CutCount + (cu.Count > 0 ? " (" + string.Join(", ", cu) + ")" : "")
                  + " · tactile " + TactileM2.ToString("0.00", Inv) + " m²");
            return o;
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
