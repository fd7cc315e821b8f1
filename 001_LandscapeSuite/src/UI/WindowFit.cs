using System;
using System.Windows;
using System.Windows.Interop;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Keeps a window's own OK / Apply / Cancel on the screen it opens on, by bounding its outer box to the work area.
    /// </summary>
    public static class WindowFit
    {
        /// <summary>
        /// Bounds MaxHeight to the work area and lowers Height only, never raises it.
        /// </summary>
        public static void ToScreen(Window w)
        {
            if (w == null) return;
            // Without its handle yet (as in its constructor) the window is on no screen: it is bounded
            // to the primary screen now and to its own screen once it has one.
            bool early = new WindowInteropHelper(w).Handle == IntPtr.Zero;
            if (early) w.SourceInitialized += (s, e) => ToScreen(w);
            try
            {
                double usable = early ? SystemParameters.WorkArea.Height : WindowPlaceHook.WorkArea(w).H;
                if (usable <= 0) return;
                // The bound is set on the window, not on its content. Bounding the content would
                // leave the buttons at the foot still off the screen.
                w.MaxHeight = usable;                             // bound the OUTER box, not the content, else the buttons stay cut off
                // The window is shrunk only when the screen leaves more than 300 after the 60
                // margin. On a 1040-high work area, fit is 980, so a 1100-high window drops to
                // 980.
                double fit = usable - 60;                         // never occupy the whole screen: a sliver of desktop belongs to her
                if (fit > 300 && w.Height > fit) w.Height = fit;
            }
            catch (Exception ex) { Fault.Note("WindowFit.ToScreen", ex); }
        }
    }
}
