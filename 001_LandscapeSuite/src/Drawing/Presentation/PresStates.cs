using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Presentation;

namespace LandscapeSuite.Drawing.Presentation
{
    /// <summary>Display states of a presentation, and writing them onto the plugin's layers.
    /// The visibility decisions come from Core.Presentation; this file puts them into the database.</summary>
    public static class PresStates
    {
        /// <summary>The name the working layer state is saved under.</summary>
        public const string WorkingState = "LS Working";

        /// <summary>Applies one state — the record's saved settings, plus the view's month, hour and
        /// shadow depth. Returns the number of layers touched.</summary>
        public static int Apply(Database db, Transaction tr, PresRecord record, PresSettings set,
            IEnumerable<PresSpecies> species)
        {
            var table = PresLayers.Table(record, set.Month, set.Hour, species, set.ShadowDepth);

            // The frame follows the guides setting.
            if (table.TryGetValue("LS-PRES-FRAME", out var frame)) frame.On = set.Guides;

            // The paving and furniture layers; their draws supply the layer names, Core owns the decision.
            foreach (var kv in PresPaving.Table(record, PresPavingDraw.Layers(db, tr), PlotDen(db), set.Hour))
                table[kv.Key] = kv.Value;
            foreach (var kv in PresFurniture.Table(record, PresFurnDraw.Layers(db, tr), set.Hour, set.ShadowDepth))
                table[kv.Key] = kv.Value;

            // Write only counts layers that exist in the drawing, so names in the table with no
            // layer are not included in the returned count.
            return Write(db, tr, table);
        }

        /// <summary>The view's plot scale, for the paving layers — 1 when the scale isn't readable
        /// or isn't positive.</summary>
        public static double PlotDen(Database db)
        {
            try
            {
                double den = Ink.PlotDenominatorOf(db, out _);
                // A zero or negative denominator would make no usable scale, so 1 is used instead.
                return den > 0 ? den : 1;
            }
            catch { return 1; }
        }

        /// <summary>The working state: every one of the plugin's layers thawed and OFF, except the
        /// symbol layer, which stays ON.</summary>
        public static int Working(Database db, Transaction tr)
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            int changed = 0;
            foreach (ObjectId id in lt)
            {
                LayerTableRecord r;
                // A record that cannot be opened is skipped, so one bad entry does not stop the
                // scan.
                try { r = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead); } catch { continue; }
                if (!PresLayers.IsOurs(r.Name)) continue;

                // The symbol layer stays ON; the rest of ours go OFF.
                bool keep = string.Equals(r.Name, "LS-PRES-SYMBOL", StringComparison.OrdinalIgnoreCase);
                // This only opens the layer for write when it is frozen or its ON/OFF state
                // differs. That way the count covers only the layers actually changed.
                if (r.IsOff != !keep || r.IsFrozen)
                {
                    try { r.UpgradeOpen(); r.IsFrozen = false; r.IsOff = !keep; changed++; }
                    catch (Exception ex) { Fault.Note("PresStates.Working — " + r.Name, ex); }
                }
            }
            return changed;
        }

        /// <summary>Writes a layer table onto the database — only layers that exist in the drawing are
        /// given their visibility, plotting, colour, weight and transparency.</summary>
        public static int Write(Database db, Transaction tr, Dictionary<string, LayerProps> table)
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            int n = 0;
            foreach (var kv in table)
            {
                // A name with no layer in the drawing is skipped without being created.
                if (!((SymbolTable)lt).Has(kv.Key)) continue;
                try
                {
                    var layer = (LayerTableRecord)tr.GetObject(((SymbolTable)lt)[kv.Key], OpenMode.ForWrite);
                    var set = kv.Value;
                    if (layer.IsFrozen) layer.IsFrozen = false;       // a frozen layer cannot be switched ON
                    layer.IsOff = !set.On;
                    layer.IsPlottable = set.Plot;
                    if (!string.IsNullOrEmpty(set.Color))
                    {
                        int[] c = PresPalette.Rgb(set.Color);
                        layer.Color = Color.FromRgb((byte)c[0], (byte)c[1], (byte)c[2]);
                    }
                    if (set.Lineweight >= 0) layer.LineWeight = Lw(set.Lineweight);
                    if (set.Transparency >= 0)
                        layer.Transparency = new Transparency((byte)Math.Round(255d * (100 - Math.Max(0, Math.Min(90, set.Transparency))) / 100.0));
                    n++;
                }
                catch (Exception ex) { Fault.Note("PresStates.Write — " + kv.Key, ex); }
            }
            return n;
        }

        /// <summary>
        /// Converts a line weight in millimetres to the nearest value in the table below. A
        /// negative value never reaches here, because Write skips it.
        /// </summary>
        public static LineWeight Lw(double mm)
        {
            int[] w = { 0, 5, 9, 13, 15, 18, 20, 25, 30, 35, 40, 50, 53, 60, 70, 80, 90, 100, 106, 120, 140, 158, 200, 211 };
            int v = (int)Math.Round(mm * 100);
            int best = 0;
            // This picks the nearest standard weight in hundredths of a millimetre. Ties keep the
            // smaller weight, since only a strictly closer one replaces it. For example, 0.27 mm
            // gives 27, which is two from 25 and three from 30, so the result is 25. Anything
            // above 2.11 mm gives 211.
            foreach (int x in w) if (Math.Abs(x - v) < Math.Abs(best - v)) best = x;
            return (LineWeight)best;
        }

        /// <summary>Saves the database's current layer state under a name — overwriting an old one of
        /// the same name. A named layer state is part of the drawing.</summary>
        public static void SaveState(Database db, string name)
        {
            try
            {
                var lsm = db.LayerStateManager;
                // The old state is deleted first so that the save replaces it rather than running
                // into the existing name.
                if (lsm.HasLayerState(name)) lsm.DeleteLayerState(name);
                lsm.SaveLayerState(name, LayerStateMasks.On | LayerStateMasks.Frozen | LayerStateMasks.Plot | LayerStateMasks.Color | LayerStateMasks.LineWeight | LayerStateMasks.Transparency, ObjectId.Null);
            }
            catch (Exception ex) { Fault.Note("PresStates.SaveState — " + name, ex); }
        }

        /// <summary>True if any of the plugin's layers other than the frame and symbol layers is ON
        /// and thawed.</summary>
        public static bool AnyOn(Database db, Transaction tr)
        {
            foreach (ObjectId id in (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
            {
                LayerTableRecord r;
                try { r = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead); } catch { continue; }
                if (!PresLayers.IsOurs(r.Name)) continue;
                // The frame and symbol comparisons here are case-sensitive, while Working matches
                // the symbol layer ignoring case.
                if (r.Name != "LS-PRES-FRAME" && r.Name != "LS-PRES-SYMBOL" && !r.IsOff && !r.IsFrozen) return true;
            }
            return false;
        }
    }
}
