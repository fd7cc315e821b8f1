/*
 * Holds the settings model behind the placement picker. Each PlaceRow describes one setting, with
 * separate keys and defaults for block tags and hatch tags. PlaceState keeps one PlacePage of
 * values for blocks and one for hatches, plus a landing step and text and unit sizes. Page(hatch)
 * picks which page a caller edits, and Clone copies the whole state.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;

namespace LandscapeSuite.Annotation
{
    // One setting row of the placement picker, with separate keys and
    // defaults for block tags and hatch tags.
    internal sealed class PlaceRow
    {
        public string Id, Name, KeyB, KeyH, Unit, Words, Guide;
        public PlaceCtl Ctl;
        public double Min, Max, Step, DefB, DefH;
        public int Dp;
        /// <summary>
        /// A row whose key for the given tag kind is null is off for that kind, so a row with only
        /// KeyB never shows on the hatch page.
        /// </summary>
        public bool On(bool hatch) => (hatch ? KeyH : KeyB) != null;
        public string Key(bool hatch) => hatch ? KeyH : KeyB;
        public double Def(bool hatch) => hatch ? DefH : DefB;
    }

    internal sealed class PlacePage
    {
        public const string QuickId = "quick";
        public bool Hatch, LeadSet;
        public string Layout = "auto";
        public readonly Dictionary<string, double> V = new Dictionary<string, double>(StringComparer.Ordinal);

        /// <summary>
        /// NaN marks From, Pref and To as not yet set.
        /// </summary>
        public double From = double.NaN, Pref = double.NaN, To = double.NaN;
        public double FacMin = 0.5, FacMax = 2.0;

        public double this[string id]
        {
            get
            {
                // The quick id is not stored in V but mirrors Layout: "today" reads as 1 and
                // anything else as 0; an id never set reads as 0.
                if (id == QuickId) return Layout == "today" ? 1 : 0;
                double x;
                return V.TryGetValue(id, out x) ? x : 0;
            }
            set
            {
                if (id == QuickId)
                {
                    // Any value above 0.5 selects "today", so 1 turns it on and 0 or 0.5 turns it
                    // off.
                    Layout = value > 0.5 ? "today" : "auto";
                    return;
                }
                V[id] = value;
            }
        }

        /// <summary>
        /// The same 0.5 threshold applies to every id, so Is("quick") is true only while Layout is
        /// "today".
        /// </summary>
        public bool Is(string id) => this[id] > 0.5;

        public PlacePage Clone()
        {
            var c = new PlacePage { Hatch = Hatch, LeadSet = LeadSet, Layout = Layout,
                From = From, Pref = Pref, To = To, FacMin = FacMin, FacMax = FacMax };
            // V is copied entry by entry, so later edits to the clone's values do not change this
            // page.
            foreach (var kv in V) c.V[kv.Key] = kv.Value;
            return c;
        }
    }

    /// <summary>The picker's own leader-landing step.</summary>
    internal sealed class PlaceLanding
    {
        public double Pref = 8, From, To;
        public bool Set;
        public PlaceLanding Clone() => new PlaceLanding { Pref = Pref, From = From, To = To, Set = Set };
    }

    internal sealed class PlaceState
    {
        public PlacePage Blocks = new PlacePage();
        public PlacePage Hatches = new PlacePage { Hatch = true };
        public PlaceLanding Landing = new PlaceLanding();
        public double TextMm = 2.5;
        public string Unit = "m";
        public double UnitMm = 1000, ShownDen = 200;

        public PlacePage Page(bool hatch) => hatch ? Hatches : Blocks;

        /// <summary>
        /// Both pages and the landing are cloned, so editing the copy leaves this state unchanged.
        /// </summary>
        public PlaceState Clone() => new PlaceState
        {
            Blocks = Blocks.Clone(), Hatches = Hatches.Clone(), Landing = Landing.Clone(),
            TextMm = TextMm, Unit = Unit, UnitMm = UnitMm, ShownDen = ShownDen
        };
    }

    internal sealed class PlaceTrack
    {
        public string Id, G;
        public string[] Keys, Names;
        public double Min, Max, Step, Big;
        public double[] Ticks;
    }
}
