using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Set the Page Setup: a layout of the drawing in front given the office's plot style table
    /// (OfficePlotStyle.Chosen) with plot styles on. The layouts each drawing's last layer read
    /// found are remembered, so a PLOT or PUBLISH can be told before it runs what will not print
    /// as the office's.
    /// </summary>
    public static class PageSetupAct
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, DrawingLayers> _read =
            new Dictionary<string, DrawingLayers>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Null when the table is among the tables this PC offers, else why it cannot be set.</summary>
        public static string Refusal(IEnumerable<string> have, string table)
        {
            string t = (table ?? "").Trim();
            if (t.Length == 0) return "no plot style table is named";
            if (have != null)
                foreach (string h in have)
                    if (string.Equals((h ?? "").Trim(), t, StringComparison.OrdinalIgnoreCase)) return null;
            return t + " is not among this PC's plot style tables — put it in AutoCAD's Plot Styles folder first";
        }

        /// <summary>The layout given the office's table; false when it is not in this drawing or
        /// the table cannot be set (the command line says why).</summary>
        public static bool Set(string layout)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || string.IsNullOrEmpty(layout)) return false;
            string table = OfficePlotStyle.Chosen();
            string why = null;
            bool done = false;
            bool ran = CommandBridge.RunInDocument((d, tr) =>
            {
                ObjectId id;
                try { id = LayoutManager.Current.GetLayoutId(layout); }
                catch { id = ObjectId.Null; }
                if (id.IsNull) { why = "layout " + layout + " is not in this drawing"; return; }
                var lo = (Layout)tr.GetObject(id, OpenMode.ForWrite);
                var pv = PlotSettingsValidator.Current;
                // The lists are refreshed for this layout's device before the tables are read.
                pv.RefreshLists(lo);
                var have = new List<string>();
                foreach (string s in pv.GetPlotStyleSheetList()) have.Add(s);
                why = Refusal(have, table);
                if (why != null) return;
                pv.SetCurrentStyleSheet(lo, table);
                lo.PlotPlotStyles = true;
                done = true;
            });
            try
            {
                doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + (done
                    ? "Layout " + layout + " plots with " + table + "."
                    : "Layout " + layout + " was not set: " + (why ?? (ran ? "the drawing refused the change" : "the drawing could not be changed")) + ".") + "\n");
            }
            catch { }
            // The read remembered for this drawing no longer stands for that layout.
            if (done) lock (Gate) _read.Remove(doc.Name ?? "");
            return done;
        }

        /// <summary>A drawing's layouts as its last layer read found them.</summary>
        public static void Remember(string docName, DrawingLayers d)
        {
            if (string.IsNullOrEmpty(docName)) return;
            lock (Gate)
            {
                if (d == null) _read.Remove(docName);
                else _read[docName] = d;
            }
        }

        /// <summary>Before a PLOT or PUBLISH: each remembered layout that will not print as the
        /// office's, one line each on the command line.</summary>
        public static void Word(Document doc, string cmd)
        {
            if (doc == null) return;
            DrawingLayers d;
            lock (Gate) { if (!_read.TryGetValue(doc.Name ?? "", out d)) return; }
            string office = OfficePlotStyle.Chosen();
            var lines = new List<string>();
            foreach (LayoutFact lo in d.Layouts)
            {
                if (lo == null || string.Equals(lo.Name, "Model", StringComparison.OrdinalIgnoreCase)) continue;
                string w = BeforeYouPlot.Judge(lo, office);
                if (w != null) lines.Add(w);
            }
            if (lines.Count == 0) return;
            try
            {
                foreach (string w in lines)
                    doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + (cmd ?? "PLOT").TrimStart('-') + ": " + w
                        + " · Set the Page Setup gives it " + office + ".");
                doc.Editor.WriteMessage("\n");
            }
            catch { }
        }
    }
}
