// Stand-in for the AutoCAD API: the paper sizes a page setup's device offers, and setting one. The device here
// offers the ISO A sizes, full bleed and with margins, each both ways up; setting a media sets the layout's
// paper size from the size its name carries.
using System;
using System.Collections.Specialized;
using System.Globalization;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class PlotSettingsValidator
    {
        private static readonly string[][] IsoSizes =
        {
            new[] { "A0", "1189.00", "841.00" }, new[] { "A1", "841.00", "594.00" }, new[] { "A2", "594.00", "420.00" },
            new[] { "A3", "420.00", "297.00" }, new[] { "A4", "297.00", "210.00" },
        };

        public StringCollection GetCanonicalMediaNameList(PlotSettings plotSettings)
        {
            var list = new StringCollection();
            foreach (var prefix in new[] { "ISO_full_bleed_", "ISO_" })
                foreach (var s in IsoSizes)
                {
                    list.Add(prefix + s[0] + "_(" + s[1] + "_x_" + s[2] + "_MM)");
                    list.Add(prefix + s[0] + "_(" + s[2] + "_x_" + s[1] + "_MM)");
                }
            return list;
        }

        public void SetCanonicalMediaName(PlotSettings plotSettings, string mediaName)
        {
            if (plotSettings == null) throw new ArgumentNullException(nameof(plotSettings));
            if (!GetCanonicalMediaNameList(plotSettings).Contains(mediaName ?? ""))
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "No media '" + mediaName + "'");
            plotSettings.SetVar("Media", mediaName);
            int a = mediaName.IndexOf('('), b = mediaName.IndexOf(')');
            string[] wh = mediaName.Substring(a + 1, b - a - 1).Replace("_MM", "").Split(new[] { "_x_" }, StringSplitOptions.None);
            plotSettings.SetVar("PaperSize", new Point2d(double.Parse(wh[0], CultureInfo.InvariantCulture), double.Parse(wh[1], CultureInfo.InvariantCulture)));
            plotSettings.SetVar("PaperUnits", PlotPaperUnit.Millimeters);
        }
    }
}
