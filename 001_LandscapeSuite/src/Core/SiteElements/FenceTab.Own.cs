using System.Collections.Generic;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.SiteElements
{
    // The run's own panels — The Fence (height, post spacing, panels, gates) and the way's Fixing
    // panel (On the Wall or In the Ground) — and the same values as the Properties rows read them.
    public static partial class FenceTab
    {
        private static List<TabCell> Row(string key, params TabCell[] cells)
        {
            var row = new List<TabCell> { TabCell.Key(key) };
            row.AddRange(cells);
            return row;
        }

        /// <summary>The Fence panel and the way's Fixing panel for a run's values; a size with
        /// no value of the run's own shows blank, the card's.</summary>
        public static List<TabPanel> OwnModel(string way, FenceRunVals v, string unit)
        {
            v = v ?? new FenceRunVals();
            TabCell u = string.IsNullOrEmpty(unit) ? null : TabCell.Line(unit);
            var fence = new TabPanel { Title = TheFence };
            fence.Rows.Add(Row(HeightKey, Box(ActHeight, v.HeightMm, 0d, HeightTip)));
            fence.Rows.Add(Row(CentresKey, Box(ActCentres, v.CentresMm, 0d, CentresTip)));
            fence.Rows.Add(Row(PanelsKey, Drop(ActPanels, PanelsWords[v.LastCut == 1 ? 1 : 0], 0d, PanelsTip)));
            fence.Rows.Add(Row(GatesKey, Btn(GatesAct, ActGates, GatesTip), FacingLine()));
            if (u != null) { fence.Rows[0].Add(u); fence.Rows[1].Add(TabCell.Line(unit)); }

            TabPanel fix;
            if (IsWall(way))
            {
                fix = new TabPanel { Title = OnTheWall };
                fix.Rows.Add(Row(FixKey, Drop(ActWallFix, WallFixWords[WallFixCell(v)], 0d, WallFixTip)));
                fix.Rows.Add(Row(SitsKey, Drop(ActSits, SitsWords[SitsCell(v)], 0d, SitsTip)));
                fix.Rows.Add(Row(FromFaceKey, Box(ActFromFace, v.FromFaceMm, 0d, FromFaceTip)));
                fix.Rows.Add(Row(FollowsKey, Drop(ActFollows, FollowsWords[v.Follows == 0 ? 1 : 0], 0d, FollowsTip)));
                if (u != null) fix.Rows[2].Add(TabCell.Line(unit));
            }
            else
            {
                fix = new TabPanel { Title = InTheGround };
                fix.Rows.Add(Row(FixKey, Drop(ActGroundFix, GroundFixWords[GroundFixCell(v)], 0d, GroundFixTip)));
                fix.Rows.Add(Row(FootingKey, Box(ActFootW, v.FootWMm, 0d, FootingTip), TabCell.Line("×"), Box(ActFootD, v.FootDMm, 0d, FootingTip)));
                fix.Rows.Add(Row(SideKey, Drop(ActSide, LineSideWords[LineSideCell(v)], 0d, SideTip)));
                if (u != null) fix.Rows[1].Add(TabCell.Line(unit));
                // Only a footing has a size; the other holdings grey it.
                if (GroundFixCell(v) != 0)
                    foreach (TabCell c in fix.Rows[1]) if (c.Kind == CellKind.Box) { c.Disabled = true; c.Tip = "only a Post Footing has a size"; }
            }
            return new List<TabPanel> { fence, fix };
        }

        /// <summary>The run's own values as the Properties rows read them: the way, the fence's
        /// sizes and how it is held.</summary>
        public static List<KeyValuePair<string, string>> ThisOneRows(string way, FenceRunVals v, string wallName)
        {
            v = v ?? new FenceRunVals();
            var rows = new List<KeyValuePair<string, string>>();
            System.Action<string, string> add = (k, t) => rows.Add(new KeyValuePair<string, string>(k, t));
            System.Func<double, string> size = mm => double.IsNaN(mm) ? "its card's" : MadeUnits.Said(mm);
            bool wall = IsWall(way);
            add("Way", WayWords[WayCell(way)] + (wall && !string.IsNullOrEmpty(wallName) ? " · " + wallName : ""));
            add(HeightKey, size(v.HeightMm));
            add(CentresKey, size(v.CentresMm) + " apart at most");
            add(PanelsKey, PanelsWords[v.LastCut == 1 ? 1 : 0]);
            if (wall)
            {
                add(FixKey, WallFixWords[WallFixCell(v)]);
                add(SitsKey, SitsWords[SitsCell(v)] + (SitsCell(v) == 0 ? "" : " · " + size(v.FromFaceMm) + " " + FromFaceKey.ToLowerInvariant()));
                add(FollowsKey, FollowsWords[v.Follows == 0 ? 1 : 0]);
            }
            else
            {
                add(FixKey, GroundFixWords[GroundFixCell(v)]);
                if (GroundFixCell(v) == 0) add(FootingKey, size(v.FootWMm) + " square × " + size(v.FootDMm) + " deep");
                add(SideKey, LineSideWords[LineSideCell(v)]);
            }
            return rows;
        }
    }
}
