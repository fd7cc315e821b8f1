using System.Windows.Controls;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public partial class LightSheetWindow
    {
        /// <summary>How It Draws: the mark each code carries, and a run's line style.</summary>
        Grid DrawsGrid(bool run)
        {
            Grid g = Wide(CFrame.NewGrid());
            SymbolRow(g);
            if (run)
            {
                CategorySymbol style = LinearStyleOf();
                string word = style == null ? "—"
                    : string.IsNullOrEmpty(style.LinearLinetype) ? style.Name : style.Name + " · " + style.LinearLinetype;
                FRow(g, "line", "Line Style", word, Hn.Value(this, word));
            }
            return g;
        }
    }
}
