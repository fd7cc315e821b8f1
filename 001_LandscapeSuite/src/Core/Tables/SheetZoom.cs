using System;
using System.Globalization;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.Tables
{
    /// <summary>
    /// How large a schedule is drawn when it is put on a sheet — either FIT TO THE WIDTH of the sheet it
    /// is going on, or a percentage the writer asks for. Pure arithmetic, so it is tested.
    /// </summary>
    internal static class SheetZoom
    {
        /// <summary>The smallest and largest a percentage will be.</summary>
        public const double Min = 0.20, Max = 4.00;

        /// <summary>One click of the Make Larger / Make Smaller, up or down.</summary>
        public const double Step = 1.25;

        /// <summary>What the sheet keeps to each side of a fitted schedule, in drawing units.</summary>
        public const double Margin = 46.0;

        /// <summary>
        /// The percentage that makes a table <paramref name="tableWidth"/> wide into a sheet
        /// <paramref name="paneWidth"/> wide, with <paramref name="margin"/> kept each side. A viewer
        /// asked about before it has been laid out answers 0 or NaN — never a width to fit to.
        /// </summary>
        public static double Fit(double tableWidth, double paneWidth, double margin = Margin)
        {
            // A width below 1, NaN or infinite is taken as 1, so the division below never goes by
            // zero.
            if (double.IsNaN(tableWidth) || double.IsInfinity(tableWidth) || tableWidth < 1) tableWidth = 1;
            if (double.IsNaN(paneWidth) || double.IsInfinity(paneWidth)) paneWidth = 0;
            // At least 50 units of room always: a 0-wide pane with the 46 margin gives 50, so with
            // a 500-wide table the fit is 0.10, clamped to 0.20.
            double room = Math.Max(50, paneWidth - margin);
            // E.g. a 1046 pane and a 2000 table: room 1000, fit 0.5.
            return Clamp(room / tableWidth, Min, 1.0);      // a schedule already narrower is never stretched
        }

        /// <summary>One click from <paramref name="k"/>, the way the Office's Make Larger / Make Smaller
        /// steps: rounded to four places, and held between the two ends.</summary>
        public static double Next(double k, bool up)
        {
            // A bad or non-positive k starts again from 100 %.
            if (double.IsNaN(k) || double.IsInfinity(k) || k <= 0) k = 1;
            // From 1.0 upward: 1.25, 1.5625, 1.9531; down: 0.8, 0.64.
            return Clamp(Math.Round(up ? k * Step : k / Step, 4), Min, Max);
        }

        /// <summary>True when a click, going DOWN, has reached back to the width it fitted: the one before
        /// it was the way BACK to Fit Width, so that way is offered again rather than the next step down.
        /// (Going UP from Fit is a real new step — a choice to have it larger — and never offers Fit back.)</summary>
        public static bool BackToFit(double next, double fit, bool up) { return !up && next <= fit * 1.001; }

        /// <summary>"120 %", the words the percentage box shows.</summary>
        public static string Percent(double k) { return Math.Round(k * 100).ToString(CultureInfo.InvariantCulture) + " %"; }

        /// <summary>
        /// A reversed range collapses to lo; NaN goes to lo.
        /// </summary>
        public static double Clamp(double v, double lo, double hi)
        { if (hi < lo) hi = lo; if (double.IsNaN(v)) return lo; return v < lo ? lo : (v > hi ? hi : v); }

        // ---- Kept per SEAT ---------------------------------------------------------------------------
        // A table's zoom is a fact about THIS screen and how THIS seat works it, so it is kept where the
        // screen is — one Setting per seat.

        /// <summary>The Setting one seat keeps the tick in. A seat is never blank.</summary>
        public static string Key(string machine)
        {
            // A blank machine name falls back to "seat", so no key ever has an empty part.
            return "seat_sched." + (string.IsNullOrEmpty(machine) ? "seat" : machine) + ".sheetzoom";
        }

        public static string SeatKey()
        {
            // If reading the machine name throws, the key still becomes the fallback.
            string m; try { m = Environment.MachineName ?? "seat"; } catch { m = "seat"; }
            return Key(m);
        }

        /// <summary>What is stored in it: "fit" or the percentage.</summary>
        public static string Write(bool fit, double k)
        {
            // Written invariantly with at most four places, e.g. 1.5625 stays "1.5625", 2.0
            // becomes "2".
            return fit ? "fit" : Clamp(Math.Round(k, 4), Min, Max).ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>The stored words back into a choice — quietly "fit" for nonsense, so a seat is never
        /// left with a table nothing will draw.</summary>
        public static bool Read(string s, out double k)
        {
            // On every "fit" answer k is left at 1.0.
            k = 1.0;
            if (string.IsNullOrWhiteSpace(s) || string.Equals(s.Trim(), "fit", StringComparison.OrdinalIgnoreCase)) return true;
            double v;
            // Text that will not parse, NaN or zero or below is treated as fit, not an error.
            if (!double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) || double.IsNaN(v) || v <= 0) return true;
            // A stored value outside the range is held to it, e.g. "9" reads back as 4.
            k = Clamp(v, Min, Max);
            return false;
        }

        /// <summary>The percentage THIS seat keeps from the last table it was given, and whether it is
        /// "fit" — asked when the Table is made, so the first thing the girl sees is her own last choice.
        /// Quietly "fit" when nothing is kept; quietly behind its own door.</summary>
        public static bool Kept(out double k)
        {
            string s = null;
            // Any failure reading the setting is noted and falls back to Fit Width.
            try { s = Db.GetSetting(SeatKey()); }
            catch (Exception ex) { Fault.Note("SheetZoom — the seat's zoom was not read; Fit Width", ex); }
            return Read(s, out k);
        }

        /// <summary>Keep <paramref name="fit"/> /<paramref name="k"/> for THIS seat — on every change of it,
        /// fitting included, so the girl never has to press a button for the box to remember her.</summary>
        public static void Keep(bool fit, double k)
        {
            // Writes only when the value differs, so it can be called on every change.
            try { Db.SetSettingIfChanged(SeatKey(), Write(fit, k)); }
            catch (Exception ex) { Fault.Note("SheetZoom — the seat's zoom was not kept", ex); }
        }
    }
}
