using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.SiteElements
{
    // what the Placed Fence tab shows, read from a picked run or a shelf tile: its name, its fixing's
    // name as it was last shown, its values and its Bill (the tab states, never computes). The defaults
    // are the ones a new fence runs open on (a post tile holds in the ground — the wall button switches)
    public sealed class PlacedFenceInfo
    {
        /// <summary>
        /// Computed on every read, so runs with the same item and variant compare equal in OneFence
        /// and in the kept-values table.
        /// </summary>
        public string Key { get { return FenceTab.KeyOf(ItemId, VariantKey); } }
        public string Handle = "";
        public string RunId = "";
        public string ItemId = "";
        public string VariantKey = "";
        public string Code = "";
        public string Name = "";
        public string Way = "path";    // the placement way's id (path, edge, or onwall), which holds the run
        public string WallName = "";   // the wall's name, for the tile's line ("on …")
        public double LengthMm;
        public FenceRunVals Vals = new FenceRunVals();
        public List<SiteBillLine> Bill = new List<SiteBillLine>();
    }
    // what a selection of picked runs is for the right tab: each run's fence, placed fences only. Editable
    // when one fence (one key) is among picked runs that may edit together (a chain's extras ride any pick
    // — Runs()); the tile changes nothing while it is anything else. SEL (selection) rejects a type
    // boundary as a whole pick already, so in practice a SEL pick is never mixed — the mixed state does not
    // arise live; the branches for it stay (they cost nothing and keep the tile safe if they ever meet)
    public sealed class PlacedFencePick
    {
        public bool Other;    // any pick that is not one of these runs (a shelf, a wall, anything else)
        public bool Any { get { return Fences.Count > 0; } }
        /// <summary>
        /// True only when every run shares the first run's item-and-variant key; an empty pick is
        /// never one fence.
        /// </summary>
        public bool OneFence { get { return Fences.Count > 0 && Fences.All(f => f.Key == Fences[0].Key); } }
        public bool Editable { get { return Any && !Other && OneFence; } }
        public string Sig
        {
            get
            {
                // The pick's signature: it changes whenever a handle, way or value changes, or
                // when Other flips, so an equal Sig means the tab shows the same state.
                return (Other ? "o;" : "") + string.Join(",", Fences.Select(f => f.Handle + ":" + f.Way + ":" + f.Vals.ToText()).ToArray());
            }
        }
        public List<PlacedFenceInfo> Fences = new List<PlacedFenceInfo>();
    }
}
