// Stand-in for the AutoCAD API: the host's internal helpers the suite calls. There is no drawing window here;
// the request to give it the keyboard focus is kept (a window taking focus clears it).
namespace Autodesk.AutoCAD.Internal
{
    public partial class Utils
    {
        internal static bool DwgViewHasFocus { get; set; }

        public static void SetFocusToDwgView()
        {
            DwgViewHasFocus = true;
        }
    }
}
