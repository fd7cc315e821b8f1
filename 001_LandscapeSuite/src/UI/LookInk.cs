using System.Windows.Media;
using Autodesk.Windows;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The inks LookView paints the suite's ribbon items in: one set on AutoCAD's dark ribbon,
    /// one on the light. Read afresh at each paint, so a theme switch shows at the next repaint.
    /// </summary>
    internal sealed class LookInk
    {
        private static LookInk _dark, _light;

        public Brush Ink { get; private set; }        // the words
        public Brush Soft { get; private set; }       // soft readings
        public Brush Key { get; private set; }        // key words, resting lines
        public Brush Amber { get; private set; }      // a warning ("▲ …")
        public Brush Green { get; private set; }      // the live count, coordinates
        public Brush Glyph { get; private set; }      // marks drawn on a press
        public Brush Hover { get; private set; }      // the fill under the pointer
        public Brush FrameBg { get; private set; }    // the picture frame
        public Brush FrameLine { get; private set; }
        public Brush OnBg { get; private set; }       // a choice in force
        public Brush OnLine { get; private set; }
        public Brush OnInk { get; private set; }
        public Brush SegBg { get; private set; }      // a segment at rest
        public Brush SegLine { get; private set; }
        public Brush SegInk { get; private set; }
        public Brush StepBg { get; private set; }     // a step press at rest
        public Brush StepLine { get; private set; }
        public Brush BoxBg { get; private set; }      // number boxes and lists
        public Brush BoxLine { get; private set; }
        public Brush MenuBg { get; private set; }     // a list's dropped rows
        public Brush MenuInk { get; private set; }

        /// <summary>The inks for an item on the ribbon as it is themed now.</summary>
        public static LookInk For(RibbonItem item)
        {
            if (PlacingRibbon.DarkRibbon()) return _dark ?? (_dark = Dark());
            return _light ?? (_light = Light());
        }

        private static Brush B(string hex)
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }

        private static LookInk Dark()
        {
            return new LookInk
            {
                Ink = B("#F0F0F0"), Soft = B("#A9B1BC"), Key = B("#8E98A5"), Amber = B("#F2B441"),
                Green = B("#7CC48A"), Glyph = B("#D8DCE2"), Hover = B("#4A5568"),
                FrameBg = B("#2B313B"), FrameLine = B("#5E6A7A"),
                OnBg = B("#2F5F8F"), OnLine = B("#5FA0E0"), OnInk = B("#FFFFFF"),
                SegBg = B("#3A4350"), SegLine = B("#55606E"), SegInk = B("#E2E6EB"),
                StepBg = B("#404957"), StepLine = B("#5A6676"),
                BoxBg = B("#262B33"), BoxLine = B("#5A6676"),
                MenuBg = B("#333A45"), MenuInk = B("#F0F0F0"),
            };
        }

        private static LookInk Light()
        {
            return new LookInk
            {
                Ink = B("#1E1E1E"), Soft = B("#5F6670"), Key = B("#6B7380"), Amber = B("#B36B00"),
                Green = B("#2E7D3A"), Glyph = B("#3C3C3C"), Hover = B("#E3ECF7"),
                FrameBg = B("#FFFFFF"), FrameLine = B("#B4BCC6"),
                OnBg = B("#CFE2F7"), OnLine = B("#3B7DC4"), OnInk = B("#0E3F73"),
                SegBg = B("#F4F5F7"), SegLine = B("#C3C9D1"), SegInk = B("#2A2A2A"),
                StepBg = B("#ECEEF1"), StepLine = B("#BCC3CC"),
                BoxBg = B("#FFFFFF"), BoxLine = B("#A9B1BC"),
                MenuBg = B("#FFFFFF"), MenuInk = B("#1E1E1E"),
            };
        }
    }
}
