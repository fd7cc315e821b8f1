using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core.SiteUse;
namespace LandscapeSuite.Drawing.SiteUse
{
    // What a picked set of CAD objects makes up as site uses.
    public sealed class UsagePick
    {
        /// <summary>
        /// Each item here can have its drawing object id in Ids, keyed by the item itself.
        /// </summary>
        public List<UsageThing> Things = new List<UsageThing>();
        // Drawing object ids of the picked site-use items.
        public Dictionary<UsageThing, ObjectId> Ids = new Dictionary<UsageThing, ObjectId>();
        public int NotOurs;
        public int NotCounted;
        public double MmPerU = 1000.0; // site distances read in metres
        public double AreaFactor = 1.0; // m² per native area unit
        /// <summary>
        /// These labels match the metre defaults above and should change together with MmPerU and
        /// AreaFactor.
        /// </summary>
        public string Unit = "m";
        public string AreaUnit = "m²";
        internal SiteReading Site;
    }
}
