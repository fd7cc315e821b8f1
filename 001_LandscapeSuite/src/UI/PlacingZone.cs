using System;
using System.Windows;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Where a placing window may stand: the work area of the screen under a point, and the trims
    /// taken off it so the window leaves AutoCAD's docked palettes strip on the right closed and
    /// keeps clear of the status bar's OSNAP tray at the foot.
    /// </summary>
    internal static class PlacingZone
    {
        /// <summary>Taken off the screen's work area, in WPF units.</summary>
        public static readonly Thickness ZoneTrim = new Thickness(0, 0, 24, 34);

        /// <summary>The work area, in WPF units, of the screen that holds the point (WPF units);
        /// the primary screen's when the screens cannot be read.</summary>
        public static Rect OnScreen(Point p)
        {
            try
            {
                // Forms counts in device pixels: the primary screen's two widths give the scale.
                var primary = System.Windows.Forms.Screen.PrimaryScreen;
                double scale = primary != null && primary.Bounds.Width > 0
                    ? SystemParameters.PrimaryScreenWidth / primary.Bounds.Width : 1.0;
                var at = new System.Drawing.Point((int)Math.Round(p.X / scale), (int)Math.Round(p.Y / scale));
                var wa = System.Windows.Forms.Screen.FromPoint(at).WorkingArea;
                return new Rect(wa.Left * scale, wa.Top * scale, wa.Width * scale, wa.Height * scale);
            }
            catch (Exception ex)
            {
                Core.Fault.Note("P3 — the screen was not read", ex);
                return SystemParameters.WorkArea;
            }
        }
    }
}
