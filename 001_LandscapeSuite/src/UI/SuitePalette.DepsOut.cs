/*
 * Gives the palette a DepsOut text block, created on first read unless one was assigned; assigning
 * null brings a new one on the next read.
 */
namespace LandscapeSuite.UI {
    public partial class SuitePalette : System.Windows.Controls.UserControl {
        internal System.Windows.Controls.TextBlock DepsOut {
            get { return _depsOut ?? (_depsOut = new System.Windows.Controls.TextBlock()); }
            set { _depsOut = value; }
        }
    }
}
