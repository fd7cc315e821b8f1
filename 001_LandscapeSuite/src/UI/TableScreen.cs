using System;
using System.Runtime.InteropServices;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Where a point of the drawing is on the screen: through the current view into the drawing
    /// window's client area, in the device-independent units WPF places windows in, with the
    /// working area of the monitor it falls on.
    /// </summary>
    internal static class TableScreen
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }
        [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] private static extern bool ClientToScreen(IntPtr h, ref POINT p);

        /// <summary>False when the point is not in the drawing window (or the window cannot be read).</summary>
        public static bool ToScreen(Document doc, Point3d world, out Point screen, out Rect monitor)
        {
            screen = new Point();
            monitor = Rect.Empty;
            if (doc == null) return false;
            try
            {
                IntPtr h = doc.Window.Handle;
                RECT r;
                if (h == IntPtr.Zero || !GetClientRect(h, out r)) return false;
                double cw = r.Right - r.Left, ch = r.Bottom - r.Top;
                if (cw < 1 || ch < 1) return false;
                Point3d d;
                double vw, vh;
                Point2d centre;
                using (ViewTableRecord v = doc.Editor.GetCurrentView())
                {
                    // World to the view's own plane: undo the twist, the target and the direction.
                    Matrix3d toView = (Matrix3d.Rotation(-v.ViewTwist, v.ViewDirection, v.Target)
                                       * Matrix3d.Displacement(v.Target - Point3d.Origin)
                                       * Matrix3d.PlaneToWorld(v.ViewDirection)).Inverse();
                    d = world.TransformBy(toView);
                    vw = v.Width; vh = v.Height; centre = v.CenterPoint;
                }
                if (!(vw > 0) || !(vh > 0)) return false;
                double px = (d.X - (centre.X - vw / 2)) / vw * cw;
                double py = ((centre.Y + vh / 2) - d.Y) / vh * ch;
                if (px < 0 || py < 0 || px > cw || py > ch) return false;
                var p = new POINT { X = (int)Math.Round(px), Y = (int)Math.Round(py) };
                if (!ClientToScreen(h, ref p)) return false;
                double k = 96.0 / Dpi();
                screen = new Point(p.X * k, p.Y * k);
                var wa = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(p.X, p.Y)).WorkingArea;
                monitor = new Rect(wa.Left * k, wa.Top * k, wa.Width * k, wa.Height * k);
                return true;
            }
            catch (Exception ex) { Core.Fault.Note("TableScreen.ToScreen", ex); return false; }
        }

        private static double Dpi()
        {
            try { using (var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX > 0 ? g.DpiX : 96; }
            catch { return 96; }
        }
    }
}
