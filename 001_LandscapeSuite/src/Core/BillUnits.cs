using System;
using System.Globalization;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core.Parts;

namespace LandscapeSuite.Core
{
    // What a UNITS surface shows for a count: the drawing governs. What the drawing
    // cannot declare is shown as a dash with its reason, never as a wrong quantity.
    public static class BillUnits
    {
        // Cubic yards per cubic metre and square feet per square metre.
        public const double CyPerM3 = 1.3079506193143922;
        public const double SfPerM2 = 10.763910416709722;

        // The last unit read on the window thread; a read from any other thread returns
        // it, since the active document is only reachable on the window thread.
        private static string _lastDrawingUnit;

        static string ActiveDrawingUnit()
        {
            // Off the window thread the active document is not touched; the cached unit may be
            // null until a window-thread read has happened.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA) return _lastDrawingUnit;
            var doc = Application.DocumentManager.MdiActiveDocument;
            _lastDrawingUnit = doc == null ? null : UnitOf(doc.Database);
            return _lastDrawingUnit;
        }

        static string ProjectUnitLower()
        {
            string p = ProjectUnit();
            return string.IsNullOrWhiteSpace(p) ? null : p.Trim().ToLowerInvariant();
        }
        static string CurrentUnit()
        {
            // The project's unit always wins; the active drawing's declaration is used only when
            // the project has none.
            return ProjectUnitLower() ?? Declared(DrawingUnit());
        }
        // A name a drawing's own UNITS word can stand as.
        public static string Declared(string u)
        {
            u = (u ?? "").Trim().ToLowerInvariant();
            return u == "mm" || u == "cm" || u == "m" || u == "in" || u == "ft" ? u : null;
        }
        // The unit one file's own lengths are read in: the project's when it has one, else
        // the file's own declaration.
        public static string ReadUnitOf(string drawingUnit)
        {
            return ProjectUnitLower() ?? Declared(drawingUnit);
        }
        // True where a known value's lengths read no unit: the project has none, and this
        // drawing declared none — so no unit factor applies, and the figure is shown unread.
        public static bool UnreadIn(string drawingUnit)
        {
            // A null drawing unit means no drawing was read and is not counted as unread; only a
            // read but undeclared unit is.
            return drawingUnit != null && ReadUnitOf(drawingUnit) == null;
        }
        // One value's factors and words: the project's unit where it has one, else the
        // unit the value's own drawing declares.
        public static double AreaFactorIn(string drawingUnit)
        {
            return AreaFactorOf(ReadUnitOf(drawingUnit));
        }
        public static double LenFactorIn(string drawingUnit)
        {
            return LenFactorOf(ReadUnitOf(drawingUnit));
        }
        public static string AreaWordIn(string drawingUnit)
        {
            return AreaWordOf(ReadUnitOf(drawingUnit));
        }
        public static string LenWordIn(string drawingUnit)
        {
            return LenWordOf(ReadUnitOf(drawingUnit));
        }
        public static string UnitOf(Database db)
        {
            // An INSUNITS value with no short name comes back as "!" and the raw value, which
            // Declared then rejects as undeclared.
            try { return db == null ? null : BlockHarvester.UnitsShort(db.Insunits) ?? "!" + db.Insunits; }
            catch { return null; }
        }
        // The unit a drawing file declares, read through the thumbnail cache; null when it
        // cannot be read.
        public static string UnitOfPath(string path)
        {
            try { return string.IsNullOrEmpty(path) ? null : ThumbnailService.CachedDwgUnit(path); }
            catch { return null; }
        }
        // A raw length in a drawing's own unit, read in the unit that governs, to the given
        // power: raw × (its factor / the governing one's). Unchanged when the project has a
        // unit or either unit is unknown.
        public static double ToRead(double raw, string drawingUnit, int power)
        {
            // With a project unit every length is already in it, so no drawing-to-drawing factor
            // applies.
            if (ProjectHasUnit()) return raw;
            string t = CurrentUnit(), a = Declared(drawingUnit);
            if (t == null || a == null || a == t) return raw;
            // Example: 2500 read in a mm drawing under an m governing unit with power 1 gives 2500
            // × 0.001/1 = 2.5; with power 2, 0.0025.
            return raw * Math.Pow(CountEngine.MetersPer(a) / CountEngine.MetersPer(t), power);
        }
        // A quantity for a named drawing: read in its own unit, or shown unread where
        // neither the project nor the drawing declares one.
        public static string AreaTextIn(double raw, string drawingUnit, string fmt = "0.00", bool signed = false)
        {
            // A null unit falls back to the active drawing's rules.
            if (drawingUnit == null) return AreaText(raw, fmt, signed);
            if (UnreadIn(drawingUnit)) return "— " + AreaWordIn(drawingUnit);
            double v = raw * AreaFactorIn(drawingUnit);
            return (signed ? v >= 0 ? "+" : "−" : "") + (signed ? Math.Abs(v) : v).ToString(fmt, Inv) + " " + AreaWordIn(drawingUnit);
        }
        public static string LenTextIn(double raw, string drawingUnit, string fmt = "0.00", bool signed = false)
        {
            if (drawingUnit == null) return LenText(raw, fmt, signed);
            if (UnreadIn(drawingUnit)) return "— " + LenWordIn(drawingUnit);
            double v = raw * LenFactorIn(drawingUnit);
            return (signed ? v >= 0 ? "+" : "−" : "") + (signed ? Math.Abs(v) : v).ToString(fmt, Inv) + " " + LenWordIn(drawingUnit);
        }
        // A billed number with its word, or a dash where the drawing is unread.
        public static string Said(double billed, string fmt, string word)
        {
            // The dash replaces the figure but the word stays, so the column still names its unit.
            return (Unread() ? "—" : billed.ToString(fmt, Inv)) + " " + word;
        }
        // Seams for the two reads: the project's unit and the active drawing's.
        public static Func<string> ProjectUnit = () => {
            try { return ThumbnailService.ProjectUnitName(); } catch { return null; }
        };
        public static Func<string> DrawingUnit = () => {
            try { return ActiveDrawingUnit(); } catch { return null; }
        };
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public static bool ProjectHasUnit() { return ProjectUnitLower() != null; }
        public static string ReadUnit() { return CurrentUnit(); }
        public static bool Unread() { return UnreadIn(DrawingUnit()); }
        // True for a word the bill measures in.
        public static bool IsMeasureWord(string w)
        {
            w = (w ?? "").Trim();
            return w == "m²" || w == "m" || w == "m³" || w == "SF" || w == "LF" || w == "CY";
        }

        // A schedule row may carry its own unit judgement (CountRow.UnitUnread) that the
        // drawing-level Unread() cannot see.
        public static bool Shows(CountRow r)
        {
            // Either the drawing being unread or the row's own flag hides the figure.
            return !Unread() && (r == null || !r.UnitUnread);
        }
        // One count amount as shown: the billed figure, else the dash of an unread drawing.
        public static string Fig(double billed, string fmt)
        {
            return Unread() ? NoFigure : billed.ToString(fmt, Inv);
        }
        public const string NoFigure = "—";

        // The reading line for one drawing, named, else "the drawing"; quiet when the
        // project has a unit or no drawing unit was read.
        public static string NoUnitLine(string drawingName)
        {
            if (ProjectHasUnit() || DrawingUnit() == null) return null;
            string who = string.IsNullOrWhiteSpace(drawingName)
                ? "the drawing" : drawingName.Trim();
            string u = Declared(DrawingUnit());
            return u == null
                ? "The project has no unit and " + who + " declares none: no quantity is shown · Project Info ▸ How It Is Drawn"
                : "The project has no unit: read in " + who + "'s own " + u + " · Project Info ▸ How It Is Drawn";
        }
        // The cross-drawing reading line, for the places that have no one drawing to
        // name: the same rule, quantities by their own drawings.
        public static string NoUnitScheduleLine()
        {
            return ProjectHasUnit()
                ? null
                : "The project has no unit: each drawing read in its own unit";
        }

        // Rows counted in one drawing, re-read from that drawing's own unit into the unit
        // that governs. A drawing that declares no unit marks its measured rows unread
        // instead of applying any factor.
        public static void ReadInOwnUnit(System.Collections.Generic.IList<CountRow> rows, string drawingUnit)
        {
            if (rows == null || rows.Count == 0 || ProjectHasUnit()) return;
            string t = CurrentUnit(), a = Declared(drawingUnit);
            if (t == null) return;
            // Checked after the governing unit so a missing one returns first; a null here means
            // no drawing unit was ever read.
            if (drawingUnit == null) return; // no declaring drawing ever queried — nothing to re-read from
            if (a == null)
            {
                // Only rows with a measured area or length are marked; pure counts stay shown
                // since no unit bears on them.
                foreach (var r in rows)
                    if (r != null && (r.AreaM2 > 0 || r.LengthM > 0 || r.StripLengthM > 0))
                        r.UnitUnread = true;
                return;
            }
            if (a == t) return;
            // Lengths scale by k, areas by k squared.
            double k = CountEngine.MetersPer(a) / CountEngine.MetersPer(t);
            foreach (var r in rows)
            {
                if (r == null) continue;
                r.AreaM2 *= k * k;
                r.LengthM *= k;
                r.TightCurveM *= k;
                r.StripLengthM *= k;
                if (!string.IsNullOrEmpty(r.RunsEvery))
                    r.RunsEvery = LandscapeSuite.Core.Kerbs.KerbItemize.Scaled(r.RunsEvery, k);
                if (!string.IsNullOrEmpty(r.FurnBill))
                    r.FurnBill = FurnBill.ScaledImpact(r.FurnBill, k * k);
            }
        }

        // The one place a unit's words and factors come from for every bill.
        public static bool IsImperialUnit(string u)
        {
            u = (u ?? "").Trim().ToLowerInvariant();
            return u == "in" || u == "ft";
        }
        public static double LenFactorOf(string u)
        {
            switch ((u ?? "").Trim().ToLowerInvariant())
            {
                case "mm": return 0.001;
                case "cm": return 0.01;
                case "m":  return 1.0;
                // Inches are read into feet, so "in" and "ft" both bill in feet: 18 in × 1/12 =
                // 1.5 LF.
                case "in": return 1.0 / 12.0;
                case "ft": return 1.0;
                // Unknown or null units apply no scaling.
                default:   return 1.0;
            }
        }
        public static double AreaFactorOf(string u)
        {
            double f = LenFactorOf(u);
            return f * f;
        }
        public static string AreaWordOf(string u) { return IsImperialUnit(u) ? "SF" : "m²"; }
        public static string LenWordOf(string u)  { return IsImperialUnit(u) ? "LF" : "m"; }
        // Cubic yards for an imperial unit, cubic metres otherwise.
        public static string VolWordOf(string u)  { return IsImperialUnit(u) ? "CY" : "m³"; }
        // Pieces: "EA" for an imperial unit, "no." otherwise.
        public static string CountWordOf(string u) { return IsImperialUnit(u) ? "EA" : "no."; }

        public static bool Imperial() { return IsImperialUnit(CurrentUnit()); }

        // AutoCAD drawing units are unit-less. The project imperial unit declaration decides
        // whether those drawing-unit metrics represent ft/in or mm; it is not a live drawing
        // database mode switch.
        public static double LenFactor() { return LenFactorOf(CurrentUnit()); }       // project units -> chosen word
        public static double AreaFactor() { return AreaFactorOf(CurrentUnit()); }
        public static string AreaWord() { return AreaWordOf(CurrentUnit()); }
        public static string LenWord() { return LenWordOf(CurrentUnit()); }
        public static string VolWord() { return VolWordOf(CurrentUnit()); }
        public static string CountWord() { return CountWordOf(CurrentUnit()); }

        // A count in project units -> the chosen units.
        public static double Area(double projectUnits2) { return projectUnits2 * AreaFactor(); }
        public static double Len(double projectUnits) { return projectUnits * LenFactor(); }
        // A millimetre dimension into the display unit: metres metric, decimal feet imperial.
        public static double LenFromMm(double mm) { return Imperial() ? mm / 304.8 : mm / 1000.0; }

        // Display formatting — each carries the unit that makes a number mean something,
        // because a bare "30" is meaningless and a wrong unit is worse than no number.
        public static string AreaText(double projectUnits2, string fmt = "0.00", bool signed = false)
        {
            // An unread drawing shows the dash with the word, never a figure.
            if (Unread()) return "— " + AreaWord();
            double v = Area(projectUnits2);
            return (signed ? (v >= 0 ? "+" : "−") : "") + (signed ? Math.Abs(v) : v).ToString(fmt, Inv) + " " + AreaWord();
        }
        public static string LenText(double projectUnits, string fmt = "0.00", bool signed = false)
        {
            if (Unread()) return "— " + LenWord();
            double v = Len(projectUnits);
            return (signed ? (v >= 0 ? "+" : "−") : "") + (signed ? Math.Abs(v) : v).ToString(fmt, Inv) + " " + LenWord();
        }

        // A quantity in square or cubic metres -> the chosen units; identity when metric.
        public static double AreaFromM2(double m2) { return Imperial() ? m2 * SfPerM2 : m2; }
        public static double VolFromM3(double m3) { return Imperial() ? m3 * CyPerM3 : m3; }

        // A per-m² figure in words, with its per-SF reading beside it when imperial.
        public static string PerM2Words(double perM2)
        {
            string s = perM2.ToString("0.##", Inv) + " per m²";
            // Example: 53.82 per m² / 10.7639 ≈ 5 per SF. Zero and negative figures get no aside.
            if (Imperial() && perM2 > 0) s += " (" + (perM2 / SfPerM2).ToString("0.##", Inv) + " per SF)";
            return s;
        }

        // The per-SF aside for a per-m² figure; empty unless imperial and positive.
        public static string PerSfAside(double perM2)
        {
            // !(perM2 > 0) also excludes NaN.
            return !Imperial() || !(perM2 > 0)
                ? ""
                : " (" + (perM2 / SfPerM2).ToString("0.##", Inv) + " per SF)";
        }

        // A one-line governance reading: which unit lengths are entered and read in,
        // and what the quantities are billed in (imperial -> SF, LF, CY and EA;
        // otherwise m², m, m³, no.).
        public static string GovernsShort(string u)
        {
            u = (u ?? "").Trim();
            return u.Length == 0
                ? "No unit set"
                : "Lengths in " + u + " · billed in " + AreaWordOf(u) + ", " + LenWordOf(u) + ", " + VolWordOf(u) + ", " + CountWordOf(u);
        }
        public static string GovernsWords(string u)
        {
            u = (u ?? "").Trim();
            return u.Length == 0
                ? "No unit set: lengths are read as drawn, and each drawing's quantities in the unit it declares, until the project has a unit."
                : "You type and read lengths in " + u + "; quantities are billed in " + AreaWordOf(u) + ", " + LenWordOf(u) + ", " + VolWordOf(u) + " and " + CountWordOf(u) + (CountWordOf(u).EndsWith(".") ? "" : ".");
        }
    }
}
