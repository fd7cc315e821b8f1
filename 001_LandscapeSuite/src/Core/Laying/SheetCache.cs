using LandscapeSuite.Core.Lay;
using System;
using System.Collections.Generic;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>The judged layouts kept from one check to the next, each under the
    /// signature of what it was judged from, with the rows it gave and what it showed.
    /// Dirty holds the paper regions marked as changed; Reused and Judged count the
    /// layouts carried over and judged afresh.</summary>
    public sealed class SheetCache
    {
        public readonly Dictionary<string, Entry> Layouts = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each entry is one rectangle, stored as x0, y0, x1, y1 in the same order as the prim's
        /// fields.
        /// </summary>
        public readonly List<double[]> Dirty = new List<double[]>();
        public int Reused, Judged;
        /// <summary>
        /// A null prim is ignored. Duplicates are not merged, so one region marked twice appears
        /// twice.
        /// </summary>
        public void Mark(PaperPrim p) { if (p != null) Dirty.Add(new[] { p.X0, p.Y0, p.X1, p.Y1 }); }
        /// <summary>
        /// Reused and Judged are not reset here, so those counters run on past a Clear.
        /// </summary>
        public void Clear() { Layouts.Clear(); Dirty.Clear(); }

        public sealed class Entry
        {
            /// <summary>
            /// Sig identifies what the layout was judged from. A differing signature means the kept
            /// rows no longer apply.
            /// </summary>
            public string Sig;
            public List<SheetRow> Rows;
            public HashSet<PaperPrim> Shown;
            public HashSet<string> Tags;
        }
    }
}
