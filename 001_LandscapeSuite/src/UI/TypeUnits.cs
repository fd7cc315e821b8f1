using System;
using System.Collections.Generic;
using System.Globalization;
using LandscapeSuite.Core;
using LandscapeSuite.Drawing.CarParks;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The drawing's unit as the type windows show and read lengths: a type keeps its
    /// lengths in mm, the boxes show them in the unit the open drawing is drawn in.
    /// </summary>
    public sealed class TypeUnits
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>mm in one drawing unit.</summary>
        public double MmPerUnit = 1000;
        /// <summary>The unit's short name ("m", "mm", "ft").</summary>
        public string Unit = "m";
        /// <summary>Whether the unit was read from an open drawing.</summary>
        public bool FromDrawing;

        /// <summary>The open drawing's unit; metres when no drawing is open.</summary>
        public static TypeUnits OfActive()
        {
            var u = new TypeUnits();
            try
            {
                var doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return u;
                double mm = ThumbnailService.MmPerUnitOf(doc.Database);
                string unit = ThumbnailService.UnitShortOf(doc.Database);
                if (mm > 1e-12) u.MmPerUnit = mm;
                if (!string.IsNullOrEmpty(unit)) u.Unit = unit;
                u.FromDrawing = true;
            }
            catch (Exception ex) { Fault.Note("TypeUnits.OfActive — the drawing's unit was not read; metres are shown", ex); }
            return u;
        }

        /// <summary>The open drawing's car parks: name → (type id → bays and islands).</summary>
        public static Dictionary<string, Dictionary<string, int>> CountsOfActive()
        {
            return CountsOfActive(null);
        }

        /// <summary>As above; <paramref name="fanned"/> collects the type ids a fan of bays wears.</summary>
        public static Dictionary<string, Dictionary<string, int>> CountsOfActive(HashSet<string> fanned)
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
            return CarParkTypeApply.Counts(doc.Database, fanned);
        }

        /// <summary>What the boxes are in, for the window's foot.</summary>
        public string Fact
        {
            get
            {
                return "Lengths in " + Unit + (FromDrawing ? ", the drawing's unit" : " (no drawing open)")
                       + " · kept in mm";
            }
        }

        /// <summary>A length in mm as the drawing's number, no unit.</summary>
        public string Num(double mm)
        {
            double v = mm / MmPerUnit;
            string f = MmPerUnit >= 1000 ? "0.###" : MmPerUnit >= 10 ? "0.##" : "0.#";
            return v.ToString(f, Inv);
        }

        /// <summary>A length in mm as the drawing's number with its unit.</summary>
        public string Len(double mm)
        {
            return Num(mm) + " " + Unit;
        }

        /// <summary>A typed number in the drawing's unit, back to mm; a trailing unit name is allowed.</summary>
        public bool TryParse(string text, out double mm)
        {
            mm = 0;
            string t = (text ?? "").Trim();
            if (t.EndsWith(Unit, StringComparison.OrdinalIgnoreCase)) t = t.Substring(0, t.Length - Unit.Length).Trim();
            t = t.Replace(',', '.');
            double v;
            if (!double.TryParse(t, NumberStyles.Float, Inv, out v) || double.IsNaN(v) || double.IsInfinity(v)) return false;
            mm = v * MmPerUnit;
            return true;
        }
    }
}
