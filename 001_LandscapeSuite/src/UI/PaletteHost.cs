using System.Windows;
using System.Windows.Forms.Integration;

namespace LandscapeSuite.UI
{
    /// <summary>The Windows Forms shell for one of the suite's palette bars: a <see cref="System.Windows.Forms.UserControl"/> hosting a WPF tab inside an <see cref="ElementHost"/>.</summary>
    public class PaletteHost : System.Windows.Forms.UserControl
    {
        public PaletteHost(UIElement wpfContent)
        {
            // Docking with Fill makes the WPF content follow the palette's size.
            ElementHost host = new ElementHost { Dock = System.Windows.Forms.DockStyle.Fill, Child = wpfContent };
            Controls.Add(host);
        }
    }
}
