/*
 * Builds the ribbon rows for kerb and run types on a placing pane: curve and corner choices, a
 * joint readout, offset boxes, a properties or parts button, and a plan button with side tiles for
 * pieces set along a line. Each builder adds its items to the given panel source and registers a
 * callback in _later; each callback takes an object x carrying Type, Unit and PieceV and re-states
 * the controls from current values such as KerbRun.Next or x.PieceV. Press handlers act on the
 * static _pane at the time of the press, not on the pane passed in when the row was built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Windows;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.Kerbs;
using LandscapeSuite.UI;

namespace LandscapeSuite.UI
{
    public static partial class PlacingRibbon
    {
        private static void BuildKerbPieces(RibbonPanelSource src, WayPane p)
        {
            KerbSpec spec = KerbSpecFor(p);
            RibbonRowPanel row = new RibbonRowPanel();
            row.Items.Add(Key("Curves", 62));
            // Index 0 (By the Unit) clears both flags, 1 sets only Whole and 2 sets only Tapered,
            // so this handler never leaves both set.
            Seg curves = Segs(row, KerbTab.CurvesWords, (int i) => { KerbRun.Next.Whole = i == 1; KerbRun.Next.Tapered = i == 2; });
            foreach (RibbonToggleButton b in curves.Cells)
                b.ToolTip = "By the Unit: the Straight while its joint opens no more than the joint on a curve, then a Radius Unit, then the Half, then cut straights. Whole: the Straight round every curve. Tapered: the Straight cut to a taper.";
            row.Items.Add(new RibbonRowBreak());
            row.Items.Add(Key("Corners", 62));
            // Index 1 (Butt) sets ButtAll and any other index (Mitre) clears it.
            Seg corners = Segs(row, KerbTab.CornersWords, (int i) => KerbRun.Next.ButtAll = i == 1);
            foreach (RibbonToggleButton b in corners.Cells)
                b.ToolTip = "Mitre: both legs cut at the corner (both cuts on the Cutting List). Butt: the longer leg runs to the end; a click on a corner swaps it (LSRUNPIECE).";
            // The joint readout is left out only for the Channel application, compared
            // case-insensitively; with no Type the compared text is empty, so the readout is
            // shown.
            if (!string.Equals(p.Type == null ? "" : PlacingTab.ApplicationOf(p.Type.ItemId, p.Type.Pick), "Channel", StringComparison.OrdinalIgnoreCase))
            {
                row.Items.Add(new RibbonRowBreak());
                row.Items.Add(Key("Joints", 62));
                RibbonLabel joints = Small(KerbTab.JointShort(spec));
                joints.ToolTip = "The variant's joint and its joint on a curve (" + KerbTab.JointWords(spec) + "), changed in its Properties.";
                row.Items.Add(joints);
            }
            // Opens only when a block definition is found for the type's item and the window takes
            // it with the pick (a null pick is passed as empty); any exception is noted through
            // Fault and not rethrown.
            RibbonToggleButton props = Toggle("Properties…", PillsWidth, "What every piece of this type shares: its profile, section, joints. Save redraws its runs.", () =>
            {
                try
                {
                    PlacingType t = _pane == null ? null : _pane.Type;
                    BlockDef def = t == null ? null : Db.BlockJobFirst(t.ItemId);
                    if (def != null && TypePropertiesWindow.Takes(def, t.Pick ?? ""))
                        TypePropertiesWindow.Open(null, def, t.Pick ?? "", null);
                }
                catch (Exception ex) { Fault.Note("PlacingRibbon — the Properties window did not open", ex); }
            }, false);
            row.Items.Add(props);
            src.Items.Add(row);
            // Lights the segments from the current KerbRun.Next values; CurvesCell turns the Whole
            // and Tapered flags back into a cell index.
            _later.Add(x =>
            {
                curves.On(KerbTab.CurvesCell(KerbRun.Next.Whole, KerbRun.Next.Tapered));
                corners.On(KerbRun.Next.ButtAll ? 1 : 0);
            });
        }
        private static void BuildOffsetRun(RibbonPanelSource src, WayPane p, string app)
        {
            RibbonRowPanel row = new RibbonRowPanel();
            row.Items.Add(Key("Offset", 62));
            // Typed text goes through the pane's TypeLength, which hands the parsed value to the
            // callback that stores it in KerbRun.Next.OffsetMm.
            Box offset = TextBox(52, "The face set off your line by this, onto the kerb's side (0: the face on your line).", t => _pane.TypeLength(t, true, v => KerbRun.Next.OffsetMm = v));
            row.Items.Add(offset.Item);
            row.Items.Add(Small(p.Unit));
            row.Items.Add(new RibbonRowBreak());
            // Only the Fence application gets the Gates wording; every other application gets
            // Outlets.
            bool fence = string.Equals(app, "Fence", StringComparison.OrdinalIgnoreCase);
            row.Items.Add(Key(fence ? "Gates" : "Outlets", 62));
            row.Items.Add(Small(fence ? "on the run by hand: LSRUNPIECE ▸ Gate" : "on the run by hand: LSRUNPIECE ▸ Outlet"));
            src.Items.Add(row);
            // Shows the stored offset in the unit of the pane being refreshed.
            _later.Add(x => offset.Say(FurnitureShapes.Show(KerbRun.Next.OffsetMm, x.Unit)));
        }
        private static void BuildKerbParts(RibbonPanelSource src, WayPane p)
        {
            RibbonRowPanel row = new RibbonRowPanel();
            RibbonToggleButton props = Toggle("Properties…", 96, "Its Parts window: what the run is made of (each part an item of the project). Save redraws its runs.", () =>
            {
                try
                {
                    PlacingType t = _pane == null ? null : _pane.Type;
                    BlockDef def = t == null ? null : Db.BlockJobFirst(t.ItemId);
                    if (def == null) return;
                    // A non-empty site card for the pick sends the user to the type properties;
                    // otherwise the Parts window opens.
                    if (TypePropertiesWindow.SiteCardOf(def, t.Pick ?? "").Length > 0)
                        TypePropertiesWindow.Open(null, def, t.Pick ?? "", null);
                    else
                        PartsWindow.Open(null, def, t.Pick ?? "", null);
                }
                catch (Exception ex) { Fault.Note("PlacingRibbon — the Parts window did not open", ex); }
            }, false);
            row.Items.Add(props);
            row.Items.Add(new RibbonRowBreak());
            RibbonLabel said = Small("");
            row.Items.Add(said);
            src.Items.Add(row);
            // Lists the word of each role for the type's application whose part is set, joined by
            // " · ". For example, two set roles give "A · B" and none gives "no parts yet"; a
            // failure is noted and the label keeps its last text.
            _later.Add(x =>
            {
                try
                {
                    PlacingType t = x.Type;
                    if (t == null) return;
                    string why;
                    Dictionary<string, string> v = Db.VariantValsOf(t.ItemId, t.Pick ?? "", out why);
                    string[] have = RunParts.RolesOf(PlacingTab.ApplicationOf(t.ItemId, t.Pick))
                                    .Select(r => RunParts.PartOf(v, r).Set ? RunParts.RoleWord(r) : null)
                                    .Where(w => w != null).ToArray();
                    Text(said, have.Length == 0 ? "no parts yet" : string.Join(" · ", have));
                }
                catch (Exception ex) { Fault.Note("PlacingRibbon — the parts were not said", ex); }
            });
        }
        private static LsPlan PlanButton(RibbonPanelSource src, double width, string tip)
        {
            // A large vertical button with text and no image; a press opens the drop-down of the
            // panel source it was added to.
            LsPlan b = new LsPlan { Text = "", ShowText = true, ShowImage = false, Size = RibbonItemSize.Large, Width = width, Orientation = System.Windows.Controls.Orientation.Vertical, ToolTip = tip };
            b.CommandHandler = new Press(o => OpenDrop(src));
            src.Items.Add(b);
            return b;
        }
        private static LsChooser Chooser(string[] words, string[] pictures, int columns, double cellW, Action<int> pick)
        {
            // Each tip starts as a copy of its word, and every tile starts live.
            LsChooser tiles = new LsChooser { Words = words, Pictures = pictures, Tips = words.ToArray() };
            tiles.Live = words.Select(w => true).ToArray();
            tiles.Columns = columns;
            tiles.CellW = cellW;
            tiles.ShowText = false;
            tiles.ShowImage = false;
            tiles.Size = RibbonItemSize.Large;
            tiles.Width = PlacingLook.ChooserWidth(columns, cellW);
            // The pick runs only when a pane exists and the argument is an int; Queue still runs
            // for any press while a pane exists.
            tiles.CommandHandler = new Press(o =>
            {
                if (_pane != null && o is int i) pick(i);
                if (_pane != null) Queue();
            });
            tiles.Said();
            return tiles;
        }
        private static void SayPlan(LsPlan b, string picture, string line1, string line2, bool amber = false)
        {
            // Compared before the assignments below, since those make the values equal.
            bool restyled = b.Picture != picture || b.Line2 != line2 || b.Amber != amber;
            b.Picture = picture;
            b.Line2 = line2;
            b.Amber = amber;
            // When the first line differs, setting it is enough. When only the picture, second
            // line or amber changed, Text is set to a changed value and then back, so the button
            // sees a text change even though line1 is the same.
            if (b.Text != line1) b.Text = line1;
            else if (restyled) { b.Text = line1 + " "; b.Text = line1; }
        }
        private static void BuildStand(RibbonPanelSource src, WayPane p, bool pieces)
        {
            // Without pieces, this panel shows the plant-side rows instead and nothing below is
            // built.
            if (!pieces)
            {
                BuildPlantSide(src, p);
                return;
            }
            LsPlan plan = PlanButton(src, 96, "Where They Stand: the plan you get. Press it: the pictures drop down — rows on top, sides under; a press picks.");
            RibbonRowPanel row = new RibbonRowPanel();
            double keyW = PlacingLook.TextWidth("Offset", false, false);
            RibbonLabel offsetKey = Key("Offset", keyW);
            offsetKey.ToolTip = "How far from the line you click the first row stands, on the cursor's side (each side with Both Sides); 0: on the line.";
            row.Items.Add(offsetKey);
            Box offset = TextBox(44, "How far from the line you click the first row stands, on the cursor's side (each side with Both Sides); 0: on the line.", t => _pane.TypeLength(t, true, v => _pane.PieceV.SetEdgeOffset(v)));
            offset.Item.KeyTip = "G";
            row.Items.Add(offset.Item);
            row.Items.Add(Small(p.Unit));
            row.Items.Add(new RibbonRowBreak());
            FacingDrop(row, p);
            src.Items.Add(row);
            src.Items.Add(new RibbonPanelBreak());
            // The tile index is cast straight to RunSides, so the tile order (one, both, both with
            // z) must match the enum values 0 to 2.
            LsChooser tiles = Chooser(PathPanels.SideTiles, new[] { "sides:one", "sides:both", "sides:bothz" }, 3, 74, (int i) => _pane.PickStandSides((RunSides)i));
            // With facing live, the tiles go in ahead of the fixed-angle row so they come first.
            // Otherwise they are added below.
            if (p.FacingLive)
            {
                RibbonRowPanel fixedRow = new RibbonRowPanel();
                fixedRow.Items.Add(Key("Fixed at", 0));
                Box deg = TextBox(40, "The angle every piece's front looks, in degrees of the UCS (Facing · Fixed).", t => _pane.TypeFixedDeg(t));
                fixedRow.Items.Add(deg.Item);
                fixedRow.Items.Add(Small("°"));
                src.Items.Add(tiles);
                src.Items.Add(fixedRow);
                _later.Add(x =>
                {
                    // The angle box is enabled only while facing is live and set to Fixed. The
                    // angle is written with at most one decimal in invariant culture, for example
                    // 90 as "90" and 12.5 as "12.5".
                    deg.Item.IsEnabled = x.FacingLive && x.PieceV.Facing == Facing.Fixed;
                    deg.Say(x.PieceV.FixedDeg.ToString("0.#", CultureInfo.InvariantCulture));
                });
            }
            // Skips the add when the facing branch has already placed the tiles, so they are never
            // added twice.
            if (!src.Items.Contains(tiles))
                src.Items.Add(tiles);
            _later.Add(x =>
            {
                RunSides sides = x.PieceV.Sides;
                // The second line reads "<length> off the line" only for an offset above zero;
                // zero or a negative value reads "on the line".
                SayPlan(plan, PathPanels.SidesKey(sides), PathPanels.SidesWord(sides) + " ▾", x.PieceV.EdgeOffsetMm > 0 ? PathPanels.Len(x.PieceV.EdgeOffsetMm, x.Unit) + " off the line" : "on the line");
                offset.Say(FurnitureShapes.Show(x.PieceV.EdgeOffsetMm, x.Unit));
                // Lights the one tile whose index equals the current sides value.
                tiles.Lit = new[] { (int)sides };
                tiles.Said();
            });
        }
    }
}
