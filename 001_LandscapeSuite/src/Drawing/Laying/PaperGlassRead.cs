using System;
using System.Runtime.InteropServices;

namespace LandscapeSuite.Drawing.Laying
{
    /// <summary>
    /// How many device pixels one real millimetre spans on the screen a window is on, from what
    /// the display reports of its own size: its width in pixels over its width in millimetres.
    /// </summary>
    public static class PaperGlassRead
    {
        private const int HORZSIZE = 4;   // the display's width, mm
        private const int HORZRES = 8;    // its width, pixels

        /// <summary>
        /// Device pixels per millimetre, or 0 when the display does not say (the caller then
        /// uses what the person measured, or 96 dpi). <paramref name="basis"/> says where the
        /// figure came from.
        /// </summary>
        public static double DevicePxPerMm(IntPtr window, out string basis)
        {
            basis = "not read";
            IntPtr dc = IntPtr.Zero;
            try
            {
                dc = GetDC(window);
                if (dc == IntPtr.Zero) return 0;
                int mm = GetDeviceCaps(dc, HORZSIZE), px = GetDeviceCaps(dc, HORZRES);
                // A display that reports no size (some projectors, remote sessions) gives no figure.
                if (mm <= 0 || px <= 0) { basis = "the display reports no size"; return 0; }
                basis = "the display's own size: " + px + " px across " + mm + " mm";
                return (double)px / mm;
            }
            catch (Exception) { basis = "the display could not be asked"; return 0; }
            finally
            {
                if (dc != IntPtr.Zero) try { ReleaseDC(window, dc); } catch { }
            }
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int index);
    }
}
