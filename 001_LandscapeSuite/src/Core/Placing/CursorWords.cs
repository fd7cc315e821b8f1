using System;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Placing
{
    /// <summary>The live words over the walk's cursor: the size, the
    /// spacing or density, the count.</summary>
    public static class CursorWords
    {
        static readonly System.Globalization.CultureInfo Inv
            = System.Globalization.CultureInfo.InvariantCulture;

        static string N(int n, string one, string many)
        {
            // Counts are written in the invariant culture, so the cursor text does not change with
            // the user's locale.
            return n.ToString(Inv) + " " + (n == 1 ? one : many);
        }

        /// <summary>"120 × 160 mm · 8 placed" — the size picked beside the count.</summary>
        public static string Place(string size, int placed)
        {
            string s = (size ?? "").Trim();
            // A blank size drops the separator and leaves only the count; a negative count shows
            // as 0.
            return (s.Length > 0 ? s + " · " : "")
                 + Math.Max(0, placed).ToString(Inv) + " placed";
        }

        /// <summary>"Chair · 140 × 350 mm": the picked piece's name with the
        /// size beside it; just the size when the name is unset, just the name
        /// when the size is.</summary>
        public static string PieceSize(string itemName, string sizeShown)
        {
            string n = (itemName ?? "").Trim();
            string s = (sizeShown ?? "").Trim();
            if (s.Length == 0) return n;
            return n.Length > 0 ? n + " · " + s : s;
        }

        /// <summary>"1.5 m from the point · 0 placed" — how far from the point
        /// the plant stands, with the count.</summary>
        public static string Point(double distMm, string unit, PointMeasure m, int placed)
        {
            return MadeUnits.SaidIn(Math.Max(0d, distMm), unit)
                 + (m == PointMeasure.ClearGap ? " clear" : " from the point")
                 + " · " + Math.Max(0, placed).ToString(Inv) + " placed";
        }

        /// <summary>"0.35 m apart · 54 spots" — a path's pitch and its spots.</summary>
        public static string Path(double spacingMm, string unit, int spots)
        {
            return FurnitureShapes.Show(spacingMm, unit) + " apart"
                 + " · " + N(Math.Max(0, spots), "spot", "spots");
        }

        /// <summary>An edge names its pitch the way a path does.</summary>
        public static string Edge(double spacingMm, string unit, int spots)
        {
            return Path(spacingMm, unit, spots);
        }

        /// <summary>"8.00 a m² · 160 plants".</summary>
        public static string Fill(double perM2, int plants)
        {
            return PlantDensity.Fmt(perM2) + " a m²"
                 + " · " + N(Math.Max(0, plants), "plant", "plants");
        }

        /// <summary>"12 at a click" — a clump's group size.</summary>
        public static string Clump(int n)
        {
            // The group size shows as at least 1, because a click always places something.
            return Math.Max(1, n).ToString(Inv) + " at a click";
        }

        /// <summary>"1.00 a metre · 24 plants" — a hedge's density along the way.</summary>
        public static string Hedge(double perMetre, int plants)
        {
            // The "0.##" format drops trailing zeros, so 1.5 shows as "1.5" and 2 as "2".
            return perMetre.ToString("0.##", Inv) + " a metre"
                 + " · " + N(Math.Max(0, plants), "plant", "plants");
        }

        /// <summary>Dispatcher for the cursor's active line, branching on
        /// the way id (path → Path, edge → Edge, fill → Fill, clump → Clump,
        /// hedge → Hedge). Any other way gets the size × count.</summary>
        public static string For(string wayId, string size, double spacingMm,
            string unit, int count, double perM2, int clumpN, double perMetre)
        {
            // Way ids are matched without regard to case, and a null id gets the default size and
            // count line.
            switch ((wayId ?? "").ToLowerInvariant())
            {
                case "path": return Path(spacingMm, unit, count);
                case "edge": return Edge(spacingMm, unit, count);
                case "fill": return Fill(perM2, count);
                case "clump": return Clump(clumpN);
                case "hedge": return Hedge(perMetre, count);
                default: return Place(size, count);
            }
        }
    }
}
