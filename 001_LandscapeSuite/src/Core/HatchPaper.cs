using System;
using System.Globalization;
using System.Text.RegularExpressions;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// A hatch sized on the sheet: one repeat of its pattern stated in paper millimetres (typed,
    /// or worked out — a motif at its own size, a paving module at true size, else the plain
    /// default), and the pattern scale that gives it in the model, on an annotative hatch, in a
    /// swatch or on the card's preview stage.
    /// </summary>
    public static class HatchPaper
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The least and the most one repeat may measure on paper, mm.</summary>
        public const double MinMm = 0.2, MaxMm = 50.0;
        /// <summary>A module is shown at true size only where it prints this big on paper, mm.</summary>
        public const double ModuleMinMm = 5.0, ModuleMaxMm = 10.0;
        /// <summary>Preview stage units in one sheet millimetre.</summary>
        public const double StageUnitsPerMm = 25.0;

        /// <summary>A pattern's shape: its period (the spacing of its lines), its repeat (what one
        /// whole pattern measures) and whether it draws a motif rather than plain lines; pattern
        /// units.</summary>
        public sealed class Shape
        {
            public double Period;
            public double Repeat;
            public bool Motif;
        }

        /// <summary>The shape of a pattern by its name, read from its .pat definition; null where
        /// unknown.</summary>
        public static Func<string, Shape> ShapeOf = LandscapeSuite.UI.PatHatch.ShapeOf;

        /// <summary>A paper size kept within what a sheet can show.</summary>
        public static double Clamp(double mm)
        {
            if (double.IsNaN(mm)) return Default(false);
            return Math.Max(MinMm, Math.Min(MaxMm, mm));
        }

        /// <summary>The plain lines' repeat on paper: planting a little wider than paving.</summary>
        public static double Default(bool soft)
        {
            return soft ? 3.0 : 2.0;
        }

        /// <summary>What a motif's one repeat measures on paper.</summary>
        public static double MotifMm()
        {
            return 8.0;
        }

        /// <summary>The module a variant's size names (its first figure, mm: 600 for 600×300×50); 0 when
        /// it names none.</summary>
        public static double ModuleOfKey(string variantKey)
        {
            string size, app, pat, fin;
            CountEngine.SplitVariantKey(variantKey, out size, out app, out pat, out fin);
            var m = Regex.Match(size ?? "", @"\d+(?:[.,]\d+)?");
            double v;
            return m.Success && double.TryParse(m.Value.Replace(',', '.'), NumberStyles.Float, Inv, out v) && v > 0 ? v : 0;
        }

        /// <summary>The paper size worked out: a motif at its own size, a module at true size at the
        /// sheet's scale (where it prints 5–10 mm), else the default.</summary>
        public static double AutoMm(Shape shape, double moduleMm, double den, bool plantMode)
        {
            if (shape != null && shape.Motif) return MotifMm();
            if (moduleMm > 0 && den > 0)
            {
                double m = moduleMm / den;
                if (m >= ModuleMinMm && m <= ModuleMaxMm) return m;
            }
            return Default(plantMode);
        }

        /// <summary>A hatch's paper size: as typed, else worked out; 0 where its pattern's repeat is
        /// not known.</summary>
        public static double Effective(AllocatedHatch a, double den, bool plantMode)
        {
            if (a == null || string.IsNullOrEmpty(a.Pattern)) return 0;
            Shape s = null;
            try { s = ShapeOf == null ? null : ShapeOf(a.Pattern); } catch { s = null; }
            if (s == null) return 0;
            if (a.PaperTyped && a.PaperMm > 0) return a.PaperMm;
            return AutoMm(s, a.ModuleMm, den, plantMode);
        }

        /// <summary>The scale of an annotative hatch (paper units) for one repeat of paperMm.</summary>
        public static double AnnoScale(double paperMm, double repeat)
        {
            return paperMm > 0 && repeat > 0 ? paperMm / repeat : 0;
        }

        /// <summary>As AnnoScale, the repeat read from the pattern; 0 where its shape is unknown.</summary>
        public static double ScaleOf(string pattern, double paperMm)
        {
            Shape s = null;
            try { s = ShapeOf == null ? null : ShapeOf(pattern); } catch { s = null; }
            return s == null ? 0 : AnnoScale(paperMm, s.Repeat > 0 ? s.Repeat : s.Period);
        }

        /// <summary>The model scale for paperMm on a sheet at 1:den, in a drawing of mmPerUnit.</summary>
        public static double ModelScale(double paperMm, double period, double den, double mmPerUnit)
        {
            if (!(paperMm > 0) || !(period > 0)) return 0;
            double d = den > 0 ? den : 1, u = mmPerUnit > 0 ? mmPerUnit : 1;
            return paperMm * d / u / period;
        }

        /// <summary>A swatch's scale for mm on paper, the swatch drawn at unitsPerPaperMm.</summary>
        public static double SwatchScale(double mm, double repeat, double unitsPerPaperMm)
        {
            return mm > 0 && repeat > 0 && unitsPerPaperMm > 0 ? mm * unitsPerPaperMm / repeat : 0;
        }

        /// <summary>The preview stage's scale for mm on paper, where a repeat fits the stage's window
        /// (windowMm wide); 0 where it does not, or the repeat is unknown.</summary>
        public static double SheetStageScale(double mm, double repeat, double windowMm)
        {
            if (!(mm > 0) || !(repeat > 0)) return 0;
            if (windowMm > 0 && mm > windowMm) return 0;
            return mm * StageUnitsPerMm / repeat;
        }

        /// <summary>A hatch's measure as the card says it: on the sheet, and in the drawing's unit at
        /// the sheet's scale.</summary>
        public static string SheetWords(double paperMm, bool auto, double den, double mmPerUnit, string unitName)
        {
            if (!(paperMm > 0)) return "";
            string s = "one repeat " + paperMm.ToString("0.##", Inv) + " mm on the sheet" + (auto ? " (Auto)" : "");
            if (den > 0)
            {
                double model = paperMm * den / (mmPerUnit > 0 ? mmPerUnit : 1);
                s += " · " + model.ToString(model >= 100 ? "0" : "0.###", Inv) + " " + (string.IsNullOrEmpty(unitName) ? "units" : unitName)
                   + " in the drawing at 1:" + den.ToString("0.##", Inv);
            }
            return s;
        }
    }
}
