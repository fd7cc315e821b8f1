using System;
using System.Collections.Generic;

namespace LandscapeSuite.Core.Access
{
    /// <summary>All of the Access thresholds, read from the code profile and keyed by the profile's
    /// names (walk_gentle, walk_step_going...), with the Access-only numbers beside them.</summary>
    public sealed class AccessNumbers
    {
        readonly Dictionary<string, double> _v = new Dictionary<string, double>(StringComparer.Ordinal);
        readonly HashSet<string> _fill = new HashSet<string>(StringComparer.Ordinal);
        readonly HashSet<string> _over = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>The code profile these numbers came from.</summary>
        public string ProfileName = "Default";
        /// <summary>That profile's own id.</summary>
        public string ProfileId = "6f0c2b1e-3d4a-4c1b-9a7e-1c2d0a5e7b02";
        /// <summary>Why that profile could not be read. Blank once a profile resolves.</summary>
        public string Why = "";

        /// <summary>
        /// A missing or null key reads as 0, and a null or empty key is never stored, so 0 stands
        /// for "not set" throughout.
        /// </summary>
        public double this[string key] { get { return _v.TryGetValue(key ?? "", out double v) ? v : 0; } set { if (!string.IsNullOrEmpty(key)) _v[key] = value; } }

        /// <summary>Whether <paramref name="key"/> still owes a number from the profile.</summary>
        public bool YoursToFill(string key) { return _fill.Contains(key ?? ""); }
        /// <summary>Whether this key's value came from the job, not the profile.</summary>
        public bool Overridden(string key) { return _over.Contains(key ?? ""); }
        /// <summary>
        /// A key is either still owed or held by the job, never both through From, but this call
        /// sets each flag on its own.
        /// </summary>
        internal void Mark(string key, bool fill, bool over) { if (fill) _fill.Add(key); else _fill.Remove(key); if (over) _over.Add(key); else _over.Remove(key); }

        public IEnumerable<string> Keys { get { return _v.Keys; } }

        public double Gentle { get { return Pos("walk_gentle"); } }
        public double RampMax { get { return Pos("walk_ramp"); } }
        public double LandRise { get { return Pos("walk_land_rise"); } }
        public double LandAfter { get { return Pos("walk_land_after"); } }
        public double LandL { get { return Pos("walk_land_l"); } }
        public double LandW { get { return Pos("walk_land_w"); } }
        public double RiserMax { get { return Pos("walk_step_rise"); } }
        public double Going { get { return Pos("walk_step_going"); } }
        /// <summary>
        /// A value of 0 or below falls back to the built-in default, so a typed zero can never
        /// switch a limit off.
        /// </summary>
        double Pos(string k) { double v = this[k]; if (v > 0) return v; return AccessProfile.Defaults().TryGetValue(k, out double d) ? d : 0; }

        /// <summary>The gradients a fit tries: the gentle slope, two points between, and the ramp maximum.</summary>
        public List<double> FitGradients()
        {
            // Which of the two is steeper is not assumed; the swap below puts the larger N in hi
            // either way.
            double hi = Gentle, lo = RampMax;
            // Returns an empty list unless both gradients are above zero, so a caller must handle
            // no candidates.
            var o = new List<double>(); if (!(hi > 0) || !(lo > 0)) return o;
            if (hi < lo) { double t = hi; hi = lo; lo = t; }
            Add(o, hi);
            // With gentle 1:20 and ramp 1:12 the list is 20, 16, 14, 12, tried from gentlest to
            // steepest.
            Add(o, lo + (hi - lo) * 0.5);
            Add(o, lo + (hi - lo) * 0.25);
            Add(o, lo);
            return o;
        }
        static void Add(List<double> o, double n)
        {
            // Rounding to two places and skipping near-equal values keeps duplicates out when the
            // two gradients match.
            n = Math.Round(n, 2);
            foreach (double e in o) if (Math.Abs(e - n) < 0.01) return;
            o.Add(n);
        }

        /// <summary>
        /// A deep copy of the values and both flag sets, so editing the copy never alters the
        /// profile it came from.
        /// </summary>
        public AccessNumbers Copy()
        {
            var c = new AccessNumbers { ProfileName = ProfileName, ProfileId = ProfileId, Why = Why };
            foreach (var kv in _v) c._v[kv.Key] = kv.Value;
            foreach (string k in _fill) c._fill.Add(k);
            foreach (string k in _over) c._over.Add(k);
            return c;
        }
    }
}
