/*
 * Holds one coping matched to a pool, with its fit, ids and labels; Who gives the code when it is
 * set, otherwise the name.
 */
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>A coping that meets the named pool.</summary>
    public sealed class CopingUse
    {
        public CopingFit Fit;
        public string ItemId = "";
        public string Key = "";
        public string Code = "";
        public string Name = "";
        public string Card = "";
        public string Who => Code.Length > 0 ? Code : Name;
    }
}
