using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace LandscapeSuite.UI
{
    /// <summary>The window's controls. InitializeComponent (TypePropertiesWindow.Layout.cs) makes them in
    /// code, so the window has no XAML; they are declared here once.</summary>
    public partial class TypePropertiesWindow : Window
    {
        private bool _contentLoaded;
        internal Border LookHead;
        internal DockPanel LookHeadHost;
        internal Border ToolBar;
        internal Border KindChip;
        internal TextBlock KindText;
        internal TextBlock NameText;
        internal StackPanel ToolHost;
        internal TextBlock UnitText;
        internal Button CancelBtn;
        internal Button SaveBtn;
        internal Ellipse StateDot;
        internal TextBlock FootLine;
        internal Grid BodyGrid;
        internal StackPanel LeftHost;
        internal ScrollViewer RightScroll;
        internal StackPanel RightHost;
    }
}
