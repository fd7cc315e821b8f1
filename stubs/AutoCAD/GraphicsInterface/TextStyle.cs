// Stand-in for the AutoCAD API: the text style transient text is drawn with, and a font's description.
namespace Autodesk.AutoCAD.GraphicsInterface
{
    public partial class TextStyle
    {
        public TextStyle() { Font = new FontDescriptor("", false, false, 0, 0); TextSize = 1; XScale = 1; }

        public FontDescriptor Font { get; set; }
        public double TextSize { get; set; }
        public double XScale { get; set; }
        public double ObliquingAngle { get; set; }
    }

    public partial struct FontDescriptor
    {
        public FontDescriptor(string typeface, bool bold, bool italic, int characterSet, int pitchAndFamily)
        {
            TypeFace = typeface; Bold = bold; Italic = italic; CharacterSet = characterSet; PitchAndFamily = pitchAndFamily;
        }

        public string TypeFace { get; }
        public bool Bold { get; }
        public bool Italic { get; }
        public int CharacterSet { get; }
        public int PitchAndFamily { get; }
    }
}
