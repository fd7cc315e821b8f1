using System;
using System.Windows;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The suite's theme (AppTheme.xaml): the Hn*, Pe* and Pw* brushes, styles and sheet sizes the
    /// windows ask for by key (Hn.Br, FindResource, StaticResource). Install merges it once under
    /// the application's resources, where every window's lookup ends.
    /// </summary>
    public partial class AppTheme : ResourceDictionary
    {
        private static AppTheme _kit;

        public AppTheme()
        {
            InitializeComponent();
        }

        /// <summary>The one theme of the session.</summary>
        public static AppTheme Kit => _kit ?? (_kit = new AppTheme());

        /// <summary>Makes the theme found everywhere: under the application's resources (an
        /// application object is made to hold them where the host has none).</summary>
        public static void Install()
        {
            Application app = Application.Current ?? new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            if (!app.Resources.MergedDictionaries.Contains(Kit)) app.Resources.MergedDictionaries.Add(Kit);
        }
    }
}
