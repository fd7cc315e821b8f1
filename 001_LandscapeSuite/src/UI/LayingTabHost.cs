using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Laying;
using System.Windows.Media;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// What the host of a laying tab supplies: the tab's id, title and key tip, its panels,
    /// and the callbacks for pressing, listing, picking and pictures.
    /// </summary>
    public sealed class LayingTabHost
    {
        /// <summary>
        /// These defaults apply unless the host sets its own id, title and key tip.
        /// </summary>
        public string TabId = "LS_LAYING_TAB";
        public string Title = "Laying";
        public string KeyTip = "LY";
        public bool Sticky = true;
        public bool Violet;
        public List<TabPanel> Panels = new List<TabPanel>();
        /// <summary>
        /// Press gets the pressed key and two numbers, the first of which may be absent.
        /// </summary>
        public Action<string, double?, double> Press;
        public Func<string, System.Collections.Generic.IList<string>> ListFor;
        public Action<string, int> Picked;
        public string Picture;
        /// <summary>
        /// PictureFor returns the image for a given key and may return null.
        /// </summary>
        public Func<string, ImageSource> PictureFor;
        public string ActKey = "Lay";
        public string CancelKey = "Cancel";
    }
}
