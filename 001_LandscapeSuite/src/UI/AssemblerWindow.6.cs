using System.Windows;

namespace LandscapeSuite.UI
{
    public partial class AssemblerWindow : Window
    {
    }
}
