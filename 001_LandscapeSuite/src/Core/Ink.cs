using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core {
    // the drawing's plot scale and the factors derived from it: a typed scale wins, else the
    // model scale the drawing is viewed at; line-style scaling follows PSLTSCALE and LTSCALE.
    public static class Ink {
        // the text heights the dialogs list, in millimetres
        public static readonly double[] IsoSizes = new double[] { 1.8, 2.5, 3.5, 5.0, 7.0 };
        // the model scale per database, remembered from the last time the model space was current,
        // so a read from inside a paper viewport answers with the scale the model is viewed at.
        static readonly Dictionary<long, ScaleRead> _modelScale = new Dictionary<long, ScaleRead>();
        /// <summary>
        /// Databases already noted as read from a viewport with no remembered model scale, so the
        /// note is logged once each.
        /// </summary>
        static readonly HashSet<long> _modelScaleSaid = new HashSet<long>();
        public sealed class ScaleRead { public double PaperUnits; public double DrawingUnits; public string Name = ""; }
        // the settings key for a scale the user typed for this drawing
        public static string ScaleKeyFor(string path) {
            if (string.IsNullOrWhiteSpace(path)) return null;
            return DrawingPath.KeyOf("pj_plotden_", path);
        }
        public static double TypedDenominator(string path) {
            var key = ScaleKeyFor(path);
            if (key == null) return 0;
            try {
                var got = Db.GetSetting(key);
                double den;
                if (!string.IsNullOrWhiteSpace(got)
                        && double.TryParse(got, NumberStyles.Float, CultureInfo.InvariantCulture, out den)
                        && den > 1e-9)
                    return den;
            }
            catch (Exception e) { Fault.Note("Ink.TypedDenominator", e); }
            return 0;
        }
        // a denominator of zero or less forgets the typed scale
        public static void SetTypedDenominator(string path, double den) {
            var key = ScaleKeyFor(path);
            if (key == null) return;
            try {
                if (den > 1e-9) Db.SetSetting(key, den.ToString(CultureInfo.InvariantCulture));
                else Db.DropSetting(key);
            }
            catch (Exception e) { Fault.Note("Ink.SetTypedDenominator", e); }
        }
        // a scale larger than 1:1 on a drawing bigger than an A0 sheet
        public static bool ScaleLooksWrong(Database db) {
            try {
                string src;
                return PlotDenominatorOf(db, out src) < 0.999999999 && LooksBig(db);
            }
            catch { return false; }
        }
        static bool LooksBig(Database db) {
            try {
                var e = db.Extmax - db.Extmin;
                // 1189 mm is the long side of an A0 sheet.
                return Math.Max(e.X, e.Y) * MmPerUnitOf(db) > 1189;
            }
            catch { return false; }
        }
        static double MmPerUnitOf(Database db) {
            try { return ThumbnailService.MmPerUnitOf(db); } catch { return 1.0; }
        }
        // paper units / drawing units as a denominator. A scale given in paper millimetres (paper
        // units above 1, or a ratio under 1 that reaches 1 in millimetres) is converted to units.
        public static double DenominatorOf(double pu, double du, double mmPerUnit, out bool paperIsMm) {
            paperIsMm = false;
            // Zero, negative or NaN units give 1:1.
            if (!(pu > 1e-12) || !(du > 1e-12)) return 1;
            double den = du / pu;
            // A missing mm-per-unit counts as millimetre units.
            bool unitIsMm = !(mmPerUnit > 1e-12) || Math.Abs(mmPerUnit - 1.0) < 1e-9;
            // Example: units in metres (1000 mm), scale 1:0.2 gives den 0.2; 0.2 × 1000 = 200 ≥ 1,
            // so the ratio is taken as paper millimetres per metre and den becomes 200.
            paperIsMm = pu > 1.000000001 || (!unitIsMm && den < 0.999999999 && den * mmPerUnit >= 0.999999999);
            if (paperIsMm && mmPerUnit > 1e-12) den *= mmPerUnit;
            return den;
        }
        public static bool CurrentIsModels(bool tileMode, bool active, int cvport) {
            if (tileMode) return true;
            // In a layout, the model counts as current only when the caller is in the active
            // document and CVPORT is 1 or less, the paper viewport itself.
            return active && cvport <= 1;
        }
        public static ScaleRead PickModelScale(ScaleRead current,
                                               bool currentIsModels,
                                               ScaleRead remembered) {
            return currentIsModels || remembered == null ? current : remembered;
        }
        // the model scale of the drawing: CANNOSCALE while the model space is current, else the
        // one remembered from the model space, else the current CANNOSCALE as it stands.
        public static ScaleRead ModelScale(Database db) {
            if (db == null) return null;
            ScaleRead cur = null;
            long id = 0;
            try {
                var s = db.Cannoscale;
                if (s != null) cur = new ScaleRead { Name = s.Name ?? "", PaperUnits = s.PaperUnits, DrawingUnits = s.DrawingUnits };
            } catch { cur = null; }
            // The unmanaged pointer identifies the open database in the remembered-scale map; 0
            // turns remembering off.
            try { id = db.UnmanagedObject.ToInt64(); } catch { id = 0; }
            bool modelTab = true;
            try { modelTab = db.TileMode; } catch { modelTab = true; }
            bool inViewport = false;
            int cv = 1;
            if (!modelTab) {
                // CVPORT is read only when this database is the active document's
                try {
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc != null && doc.Database == db) {
                        inViewport = true;
                        cv = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CVPORT"));
                    }
                }
                catch { inViewport = false; }
            }
            bool currentIsModels = CurrentIsModels(modelTab, inViewport, cv);
            ScaleRead remembered = null;
            lock (_modelScale) {
                // Only a read with the model current updates the remembered scale; reads from
                // inside a viewport consult it.
                if (currentIsModels && cur != null && id != 0) _modelScale[id] = cur;
                else if (id != 0) _modelScale.TryGetValue(id, out remembered);
            }
            if (!currentIsModels && remembered == null && id != 0) {
                // said once per database
                lock (_modelScaleSaid) {
                    if (_modelScaleSaid.Add(id))
                        Fault.Note("Ink.ModelScale — inside a viewport with no model scale remembered yet: the viewport's annotation scale stands in until Model or the paper is current", null);
                }
            }
            return PickModelScale(cur, currentIsModels, remembered);
        }
        // the drawing's plot scale denominator: a typed scale wins outright, else the model scale
        public static double PlotDenominatorOf(Database db, out string source) {
            source = "1:1";
            try {
                double den = 0;
                try { den = TypedDenominator(db == null ? null : DrawingOf.Path(db)); }
                catch (Exception e) { Fault.Note("Ink.PlotDenominatorOf - typed", e); }
                if (den > 1e-9) {
                    source = "1:" + den.ToString("0.##", CultureInfo.InvariantCulture) + " (typed)";
                    return den;
                }
                var ms = ModelScale(db);
                if (ms != null) {
                    double p = ms.PaperUnits, dr = ms.DrawingUnits;
                    if (p > 1e-12 && dr > 1e-12) {
                        double mmU = MmPerUnitOf(db);
                        bool paperIsMm;
                        double d = DenominatorOf(p, dr, mmU, out paperIsMm);
                        var inv = CultureInfo.InvariantCulture;
                        // Scales above 1:1 print as "n:1", e.g. den 0.5 prints "2:1".
                        string print = d >= 1 ? "1:" + d.ToString("0.##", inv) : (1 / d).ToString("0.##", inv) + ":1";
                        source = string.IsNullOrEmpty(ms.Name) ? print
                               : paperIsMm ? ms.Name + " → " + print : ms.Name;
                        return d;
                    }
                }
            }
            catch (Exception e) { Fault.Note("Ink.PlotDenominatorOf", e); }
            return 1;
        }
        // plot denominator per millimetre of a drawing unit — the number that converts a drawn size
        public static double FactorOf(Database db) {
            string s;
            double den = PlotDenominatorOf(db, out s);
            double mmU = MmPerUnitOf(db);
            // Example: 1:200 in metre units (1000 mm per unit) gives 0.2.
            return (mmU > 1e-12 ? den / mmU : den);
        }
        public static double FactorFor(double den, double mmPerUnit) {
            double mmU = mmPerUnit > 1e-12 ? mmPerUnit : 1.0;
            return den / mmU;
        }
        // the app's own paper linetypes are named "LS-*"
        public static bool IsPaperLinetype(string linetype) {
            return !string.IsNullOrEmpty(linetype)
                && linetype.StartsWith("LS-", StringComparison.OrdinalIgnoreCase);
        }
        public static double LinetypeScaleOf(Database db, out string how) {
            how = "paper mm";
            try {
                double ltScale = db == null ? 1.0 : db.Ltscale;
                if (ltScale <= 1e-12) ltScale = 1.0;
                // With no database, the paper-space regime is assumed.
                if (db == null || db.Psltscale) {
                    how = "paper-space regime (PSLTSCALE 1) ÷ LTSCALE " + ltScale.ToString("0.###", CultureInfo.InvariantCulture);
                    return 1.0 / ltScale;                   // strokes are paper-sized: undo LTSCALE only
                }
                string src;
                // Called only for the source text; FactorOf reads the denominator again.
                PlotDenominatorOf(db, out src);
                double f = FactorOf(db);                    // model regime: strokes are model-sized
                if (f <= 1e-12) f = 1.0;
                how = "model regime (PSLTSCALE 0): " + src + " → ×"
                    + f.ToString("0.###", CultureInfo.InvariantCulture)
                    + " ÷ LTSCALE " + ltScale.ToString("0.###", CultureInfo.InvariantCulture);
                return f / ltScale;
            }
            catch (Exception e) { Fault.Note("Ink.LinetypeScaleOf", e); return 1.0; }
        }
        // a hint for when line styles shown in the Model tab differ noticeably from the plot
        public static string LinetypeModelViewNote(Database db) {
            try {
                if (db == null) return null;
                double F = FactorOf(db);
                if (F <= 1e-12) return null;
                bool both = true;
                try { both = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("MSLTSCALE")) != 0; } catch { }
                double p = 1.0;
                try {
                    var an = db.Cannoscale;                 // stored model scale = paper / model
                    if (an != null && an.DrawingUnits > 1e-12 && an.PaperUnits > 1e-12)
                        p = an.PaperUnits / an.DrawingUnits;
                } catch { }
                double comp;
                // comp is how far the Model tab display is from printed length; with MSLTSCALE off
                // the annotation scale takes no part.
                if (db.Psltscale) comp = both ? 1.0 / (p * F) : 1.0 / F;
                else comp = both ? 1.0 / p : 1.0;
                if (Math.Abs(comp - 1.0) < 0.05) return null;   // AutoCAD already shows roughly the printed length
                return both
                    ? "Line style looks wrong in the Model tab? Give the Model tab the same annotation scale as your viewport, then REGEN. The plot is right."
                    : "Line style looks wrong in the Model tab? Set MSLTSCALE 1, give the Model tab the same annotation scale as your viewport, then REGEN. The plot is right.";
            }
            catch (Exception e) { Fault.Note("Ink.LinetypeModelViewNote", e); return null; }
        }
        internal static string ScaleCacheKeyFor(string path) {
            if (string.IsNullOrEmpty(path)) return null;
            return DrawingPath.KeyOf("pj_dwgscale_", path);
        }
        // remembers the drawing's scale as "denominator|big", big being 1 for a drawing larger than A0
        public static void RecordScale(string path, Database db) {
            try {
                var skey = ScaleCacheKeyFor(path);
                if (skey == null || db == null) return;
                if (!Db.MayWriteProject("a drawing's plot scale (pj_dwgscale_)")) return;
                string scaleSrc;
                var den = PlotDenominatorOf(db, out scaleSrc);
                // Stored as e.g. "200|0" or "1|1", the form CachedLooksUnset reads back.
                Db.SetSetting(skey, den.ToString("0.####", CultureInfo.InvariantCulture) + "|" + (LooksBig(db) ? "1" : "0"));
            }
            catch (Exception ex) { Fault.Note("Ink.RecordScale", ex); }
        }
        // the remembered scale says 1:1 on a drawing larger than A0
        public static bool CachedLooksUnset(string path) {
            try {
                var skey = ScaleCacheKeyFor(path);
                var got = skey == null ? null : Db.GetSetting(skey);
                if (string.IsNullOrEmpty(got)) return false;
                var parts = got.Split('|');
                if (parts.Length < 2) return false;
                double den;
                if (!double.TryParse(parts[0], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out den)) return false;
                // Only an exact 1:1 together with the big flag counts, so a scale recorded larger
                // than 1:1 is not reported here.
                return Math.Abs(den - 1.0) < 1e-9 && parts[1] == "1";
            } catch { return false; }
        }
        // no explicit paper scale on a drawing that is obviously not full size
        public static bool LooksUnset(Database db) {
            try {
                string src;
                double p = PlotDenominatorOf(db, out src);
                // Any scale other than exactly 1:1, typed or from the model, counts as set.
                if (Math.Abs(p - 1.0) > 1e-9) return false;
                var e = db.Extmax - db.Extmin;
                return Math.Max(e.X, e.Y) * MmPerUnitOf(db) > 1189;
            }
            catch { return false; }
        }
    }

}
