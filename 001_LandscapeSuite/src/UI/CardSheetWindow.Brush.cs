using System.Windows.Media;

namespace LandscapeSuite.UI
{
    public partial class CardSheetWindow
    {
        /// <summary>A brush from the card's own palette.</summary>
        internal Brush B(string key) { return Hn.Br(this, key); }
    }
}
