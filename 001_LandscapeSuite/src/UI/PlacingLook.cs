using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Autodesk.Windows;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The look of the suite's own ribbon items (the Ls* family): the drawing each item type
    /// gets (LookView, handed out as the type's data template), the four letter inks, and the
    /// widths the tabs reserve for words and cells, measured in the fonts LookView draws with.
    /// </summary>
    internal static class PlacingLook
    {
        /// <summary>The letters' fills and rings, A to D.</summary>
        public static readonly string[] LetterFill = { "#7CC48A", "#F2C94C", "#7FB2E5", "#E89A9A" };
        public static readonly string[] LetterLine = { "#3E8E4F", "#B08A1E", "#3A6EA5", "#B45454" };

        private static readonly Type[] Kinds =
        {
            typeof(LsText), typeof(LsKey), typeof(LsLive), typeof(LsSpacer), typeof(LsStrip),
            typeof(LsSeg), typeof(LsWay), typeof(LsStep), typeof(LsAct), typeof(LsCancel),
            typeof(LsDrop), typeof(LsPic), typeof(LsPlan), typeof(LsSlot), typeof(LsBox),
            typeof(LsCombo), typeof(LsChooser),
        };

        /// <summary>
        /// Gives every Ls type its drawing where the ribbon looks for it: the ribbon's own
        /// resources and the application's (panels that drop down or float are drawn outside
        /// the ribbon). A type that already has its template keeps it.
        /// </summary>
        public static void EnsureEverywhere(RibbonControl rib)
        {
            if (rib != null) Ensure(rib.Resources);
            Application app = Application.Current;
            if (app != null) Ensure(app.Resources);
        }

        private static void Ensure(ResourceDictionary res)
        {
            foreach (Type t in Kinds)
            {
                var key = new DataTemplateKey(t);
                if (res.Contains(key)) continue;
                var look = new DataTemplate(t) { VisualTree = new FrameworkElementFactory(typeof(LookView)) };
                look.Seal();
                res.Add(key, look);
            }
        }

        /// <summary>How wide a reading's words are drawn: 11 px, 12 px semibold when strong,
        /// 11 px in figures when mono, with the 4 px LookView leaves after them.</summary>
        public static double TextWidth(string text, bool strong = false, bool mono = false)
        {
            double size = mono ? 11 : strong ? 12 : 11;
            string face = mono ? "Consolas" : "Segoe UI";
            return Math.Ceiling(Measure(text, face, size, strong && !mono ? FontWeights.SemiBold : FontWeights.Normal)) + 4;
        }

        /// <summary>How wide a segment or press in words is: its 10.5 px words, the 6 px padding
        /// either side and the frame.</summary>
        public static double CellWidth(string text)
        {
            return Math.Max(22, Math.Ceiling(Measure(text, "Segoe UI", 10.5, FontWeights.Normal)) + 12 + 2);
        }

        /// <summary>How wide a chooser is: its columns of cells, each with the 2 px between.</summary>
        public static double ChooserWidth(int columns, double cellW)
        {
            return Math.Max(1, columns) * (cellW + 2);
        }

        /// <summary>How wide a pictured way is: its icon, or its words under it when they show
        /// (10 px, semibold when in force), with the room round them and the 2 px after.</summary>
        public static double WayCellWidth(string word, bool words, double iconPx)
        {
            double inner = iconPx + 8;
            if (words) inner = Math.Max(inner, Math.Ceiling(Measure(word, "Segoe UI", 10, FontWeights.SemiBold)) + 8);
            return inner + 2 + 2;
        }

        private static double Measure(string text, string face, double size, FontWeight weight)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            var ft = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                                       new Typeface(new FontFamily(face), FontStyles.Normal, weight, FontStretches.Normal),
                                       size, Brushes.Black, 1.0);
            return ft.WidthIncludingTrailingWhitespace;
        }
    }
}
