/*
 * Three plain data holders for hard-surface presentation: adjustments for one paving finish, a
 * colour entry that starts out as a grey swatch, and a health tally of areas and problems whose
 * ToFix property sums three problem flags.
 */
using System.Windows;
using System.Windows.Media.Effects;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Threading;
using Autodesk.AutoCAD.DatabaseServices;

namespace LandscapeSuite.Core.Presentation {
    public sealed class PaveFinish {
        public double Lift = 0.0, Desat = 0.0, Sheen = 0.0;
        public bool Soft = false;
        public double Spread = 0.022;
        public bool Known = false;
        public string Name = "", Code = "";
    }

    public sealed class PaveColour {
        public string Hex = "#8A8A86", Code = "GREY", Name = "Grey", Id = "";
    }

    public sealed class PresHardHealth {
        public int Areas = 0, Dressed = 0, MixNotLaid = 0;
        public readonly List<string> GreyItems = new List<string>();
        public string GreyFirstItemId = "", GreyFirstVariant = "";
        public string PlotWords = "", PlotLayout = "";
        /// <summary>
        /// Counts kinds of problem rather than items, so the result is 0 to 3; for example
        /// MixNotLaid = 4, two grey items and empty PlotWords give 2.
        /// </summary>
        public int ToFix { get { return (MixNotLaid > 0 ? 1 : 0) + (GreyItems.Count > 0 ? 1 : 0) + (PlotWords.Length > 0 ? 1 : 0); } }
    }
}
