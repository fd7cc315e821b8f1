using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Laying;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing.Laying
{
    /// <summary>Where the furniture is, read from acad's own variables at run.
    /// Kept for two seconds, so it is not read again on every step.</summary>
    internal static class LensScreen
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static LensFurnitureVars _vars;
        static DateTime _at = DateTime.MinValue;
        static bool _logged;

        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int Left, Top, Right, Bottom; }
        [DllImport("user32.dll")]
        static extern bool GetClientRect(IntPtr hWnd, out RECT r);

        static int Int(string name, int dflt)
        {
            // Any failure to read or convert a variable yields the default given, so one bad
            // variable never stops the read.
            try { return Convert.ToInt32(Application.GetSystemVariable(name), Inv); }
            catch { return dflt; }
        }

        /// <summary>The desktop's display dpi; 96 when it cannot be read.</summary>
        internal static double SystemDpi()
        {
            try
            {
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                {
                    double dpi = g.DpiX;
                    // A zero or negative reading counts as unreadable and gives 96.
                    return dpi > 0 ? dpi : 96;
                }
            }
            catch { return 96; }
        }

        /// <summary>The drawing window's width in its own device pixels, for the
        /// Windows (display) scaling's share of SCREENSIZE — where AutoCAD is not
        /// at 100%. The resolution's share of SCREENSIZE is what LensScale's share
        /// is for; between them SCREENSIZE is read and not used blind.</summary>
        internal static double DeviceWidth(Document doc)
        {
            try
            {
                IntPtr h = doc.Window.Handle;
                RECT r;
                if (h != IntPtr.Zero && GetClientRect(h, out r))
                    return Math.Max(0, r.Right - r.Left);
            }
            catch { }
            return 0;
        }

        /// <summary>The furniture, read just before the window is drawn. SCREENSIZE
        /// is read and used: it is in scaled pixels — at 100% display it is the
        /// device's pixels, in AutoCAD's signs alone; at a higher Windows (display)
        /// scaling it is the whole desktop's device pixels over that scaling, so the
        /// Windows share is corrected on the device, where the window's own width
        /// makes it known. The resolution's share is LensScale's — SCREENSIZE has
        /// none of the device in it. A drawing not opened, or a share not to
        /// believe, falls back to the seat's dpi: acad's own sizes, at 96.</summary>
        internal static LensFurnitureVars Vars(Document doc, double screenW)
        {
            // The cache ignores the document and the width passed in: within two seconds of the
            // last read, any caller gets the same furniture.
            if (_vars != null && (DateTime.Now - _at).TotalSeconds < 2)
                return _vars;
            LensFurnitureVars v = new LensFurnitureVars
            {
                CubeDisplay = Int("NAVVCUBEDISPLAY", 3), CubeLocation = Int("NAVVCUBELOCATION", 0),
                CubeSize = Int("NAVVCUBESIZE", 3), NavBar = Int("NAVBARDISPLAY", 1) != 0,
                UcsIcon = Int("UCSICON", 3), CommandLine = Int("CLISTATE", 1) != 0,
            };
            double dpi = SystemDpi();
            // Without a document there is no device width, so the share stays 1.
            double device = doc == null ? 0 : DeviceWidth(doc);
            // The share is trusted only when both widths exceed 100 pixels; otherwise it is 1.
            // E.g. SCREENSIZE 1280 over a 1920-pixel window gives about 0.67.
            double share = device > 100 && screenW > 100 ? screenW / device : 1;
            // A share outside 0.4 to 1.6 is not believed and falls back to 1, so the scale becomes
            // the seat's dpi over 96 alone.
            if (share < 0.4 || share > 1.6) share = 1;
            // At 144 dpi with a share of 0.67 the scale is 1.5 × 0.67, about 1.0.
            v.Scale = dpi / 96.0 * share;
            // The summary is written once per session, on the first read, and never again.
            if (!_logged)
            {
                _logged = true;
                HatchTagLog.Line("lens › the drawing area: SCREENSIZE "
                    + screenW.ToString("0", Inv) + " px across, the drawing window "
                    + device.ToString("0", Inv) + " device px, " + dpi.ToString("0", Inv)
                    + " dpi: SCREENSIZE is "
                    + (Math.Abs(share - 1) < 0.08 ? "device px" : "scaled px ("
                        + share.ToString("0.00", Inv) + " a device px)")
                    + "; ViewCube " + (v.CubeDisplay & 2) + "/" + v.CubeLocation + "/" + v.CubeSize
                    + ", NavBar " + (v.NavBar ? 1 : 0) + ", UCSICON " + v.UcsIcon);
            }
            _vars = v;
            _at = DateTime.Now;
            return v;
        }

        /// <summary>What corners are not the drawing's: the furniture's own boxes,
        /// or, should the read fail, nothing to count them — the lens's corners as
        /// they were.</summary>
        internal static List<LensBox> Furniture(Document doc, double w, double h)
        {
            // The window's width is passed as SCREENSIZE's width, so the share compares it with
            // the device width of the drawing window.
            try { return LensFurniture.Boxes(w, h, Vars(doc, w)); }
            catch (Exception e)
            {
                Fault.Note("LensScreen — AutoCAD's furniture was not read; the lens's corners as before", e);
                // Null, not an empty list, tells the caller to keep the lens's corners unchanged.
                return null;
            }
        }
    }
}
