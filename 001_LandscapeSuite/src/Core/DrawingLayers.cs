/*
 * Plain records for a drawing's layers and layouts. A DrawingLayers holds the file's path, units
 * and lists of LayoutFact and LayerFact. Each LayerFact carries display flags, hatch and text
 * settings and per-kind and per-item tallies, plus a few totals worked out from those fields.
 * Nothing in this file fills the records; callers do.
 */
using System;
using System.Collections.Generic;

namespace LandscapeSuite.Core
{
    public sealed class LayerFact
    {
        public string Name = "";
        public string Color = "";
        public string Linetype = "";
        public string Weight = "";
        public string Description = "";
        public bool Plot = true;
        public bool Off;
        public bool Frozen;
        public bool Locked;
        public bool Xref;
        public int Things;
        public int Tags;
        /// <summary>
        /// These tallies are keyed case-sensitively (ordinal), so keys that differ only in case
        /// count separately, unlike the case-blind layer lookup in Find.
        /// </summary>
        public Dictionary<string, int> ByKind = new Dictionary<string, int>(StringComparer.Ordinal);
        public Dictionary<string, int> Items = new Dictionary<string, int>(StringComparer.Ordinal);
        public Dictionary<string, string> ItemKind = new Dictionary<string, string>(StringComparer.Ordinal);
        public double HatchGroundMm;
        public double TextGroundMm;
        public string HatchPattern = "";
        public int HatchType;
        public double HatchScale = 1;
        public double HatchAngle;
        public Dictionary<string, int> Styles = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Sums every count in Items and is recomputed on each read. It is zero when Items is
        /// empty; e.g. Items {a:3, b:2} gives 5.
        /// </summary>
        public int Billed
        {
            get
            {
                int sum = 0;
                foreach (int n in Items.Values) sum += n;
                return sum;
            }
        }
        public bool Empty { get { return Things == 0; } }
        /// <summary>
        /// A layer is hidden when either frozen or turned off; Locked and Plot play no part.
        /// </summary>
        public bool Hidden { get { return Frozen || Off; } }
    }

    public sealed class LayoutFact
    {
        public string Name = "";
        public string StyleSheet = "";
        public bool PlotStyles = true;
        public bool Transparency;
        public int ColourTables;
    }

    public sealed class DrawingLayers
    {
        public string Path = "";
        public string Current = "";
        public double Den;
        public double MmPerUnit;
        public bool StylesRead;
        public List<LayoutFact> Layouts = new List<LayoutFact>();
        public List<LayerFact> Layers = new List<LayerFact>();

        /// <summary>
        /// Returns the first layer in list order whose name matches ignoring case, or null when
        /// none does. Duplicate names after the first are never returned.
        /// </summary>
        public LayerFact Find(string name)
        {
            foreach (var layer in Layers)
                if (string.Equals(layer.Name, name, StringComparison.OrdinalIgnoreCase)) return layer;
            return null;
        }
    }
}
