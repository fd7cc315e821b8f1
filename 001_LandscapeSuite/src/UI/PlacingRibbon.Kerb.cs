/*
 * Builds the ribbon rows for placing runs and pieces: the fence's ground fixing and gates, the
 * distance-from-a-point rows, and the kerb panel's Run and Edge groups. Each builder adds its
 * controls to a panel source at once, and each control's click or typed text writes straight into
 * the settings for the next run (Drawing.Kerbs.KerbRun.Next) or calls into the shared _pane. Each
 * builder also queues a refresh callback in _later. That callback reads the same state back and
 * sets each control's checked cell, text and enabled state, so the ribbon follows changes made
 * elsewhere as well as its own clicks.
 */
using System;
using System.Linq;
using Autodesk.Windows;
using LandscapeSuite.Core.Placing;
using MadeUnits = LandscapeSuite.Core.Types.MadeUnits;

namespace LandscapeSuite.UI
{
    public static partial class PlacingRibbon
    {
        // The fence's ground fixing, footing size, side of the line and gates.
        private static void BuildInTheGround(RibbonPanelSource src, WayPane p)
        {
            // FenceNow runs before any control is built, so the rows below are set up only after
            // it has done its work with the pane.
            FenceNow(p);
            RibbonRowPanel fix = new RibbonRowPanel();
            fix.Items.Add(Key("Fixing", 66));
            // The picked cell index is used directly into FenceTab.GroundFixes, so GroundFixWords
            // and GroundFixes must list their entries in the same order.
            FenceDrop(fix, Core.SiteElements.FenceTab.GroundFixWords, 124,
                "Post Footing: every post in a concrete footing (counted in m³). Root Fixed: driven root sockets, no concrete. Base Plates on Slab: every post bolted down on a plate.",
                (v, i) => v.GroundFix = Core.SiteElements.FenceTab.GroundFixes[i],
                v => Core.SiteElements.FenceTab.GroundFixCell(v));
            fix.Items.Add(new RibbonRowBreak());
            fix.Items.Add(Key("Footing", 66));
            // The setter ignores zero and negative sizes, so typing 0 leaves the earlier width in
            // place instead of storing a footing with no concrete.
            Box foot = FenceBox(fix,
                48, "Each post's concrete footing: square × deep, in the project's unit (counted in m³).",
                (v, mm) => { if (mm > 0) v.FootWMm = mm; },
                v => v.FootWMm);
            fix.Items.Add(Small("×"));
            // The footing's depth works the same way as its width: a value of 0 or less is dropped
            // and the stored depth is kept.
            Box footD = FenceBox(fix,
                48, "Each post's concrete footing: square × deep, in the project's unit (counted in m³).",
                (v, mm) => { if (mm > 0) v.FootDMm = mm; },
                v => v.FootDMm);
            fix.Items.Add(Small(MadeUnits.Word()));
            fix.Items.Add(new RibbonRowBreak());
            fix.Items.Add(Key("Side", GhostStepWidth));
            // The cell index chooses the matching entry of FenceTab.LineSides, so LineSideWords
            // must be in the same order.
            FenceDrop(fix, Core.SiteElements.FenceTab.LineSideWords, 76,
                "Centred: the posts' centres on your line. Left or Right: the posts' face on your line, the fence on that side of it.",
                (v, i) => v.LineSide = Core.SiteElements.FenceTab.LineSides[i],
                v => Core.SiteElements.FenceTab.LineSideCell(v));
            fix.Items.Add(Key("Gates", 40));
            // The click flips GatesAfter on the next run and does nothing when there is no next
            // run; the refresh below then matches the button to whatever the flag holds.
            RibbonToggleButton gates = Toggle("Click to Add", 0,
                "Click to Add: after each run is drawn, click on it where a gate goes (Enter: no more); the fence opens round it, a post either side.",
                () => { var k = Drawing.Kerbs.KerbRun.Next; if (k != null) k.GatesAfter = !k.GatesAfter; }, false);
            fix.Items.Add(gates);
            RibbonItem facingLab = Key("Facing", 44);
            // The Facing label and the fixed word Along share one tooltip, so hovering over either
            // one shows the same explanation.
            facingLab.ToolTip = "Facing · Along: a gate turns with its fence at the spot you click; which side it opens (Swings In · Swings Out) is its Gate Card's.";
            fix.Items.Add(facingLab);
            RibbonLabel along = Small("Along");
            along.ToolTip = facingLab.ToolTip;
            fix.Items.Add(along);
            src.Items.Add(fix);

            // The refresh runs each time the ribbon is updated, not only once when it is built.
            _later.Add(p2 =>
            {
                Core.SiteElements.FenceRunVals hand = Drawing.Kerbs.KerbRun.Next.Fence;
                // The footing boxes are enabled only when no fence values exist yet or the ground
                // fixing is in cell 0. With any other fixing the footing size is greyed out.
                bool butt = hand == null
                    || Core.SiteElements.FenceTab.GroundFixCell(hand) == 0;
                foot.Item.IsEnabled = butt;
                footD.Item.IsEnabled = butt;
                // The check is set only when it differs from GatesAfter, so refreshing an already
                // matching button does not set it again.
                if (gates.IsChecked != Drawing.Kerbs.KerbRun.Next.GatesAfter)
                    gates.IsChecked = Drawing.Kerbs.KerbRun.Next.GatesAfter;
            });
        }


        // How far from the point for the next one, how it is measured,
        // and whether the base follows the one just placed.
        private static void PointRows(RibbonRowPanel col, WayPane p, double keyW)
        {
            col.Items.Add(Key("Distance", keyW));
            DistanceRow(col, p);
            col.Items.Add(new RibbonRowBreak());
            col.Items.Add(Key("Measured", keyW));
            // The cell index is cast straight to PointMeasure, so MeasureWords must follow the
            // enum's order. The refresh casts the enum back to an int to pick the cell.
            Seg measure = Segs(col, FromPoint.MeasureWords,
                i => _pane.PickPointMeasure((PointMeasure)i));
            // Cell 1 means the base follows the piece just placed, and any other cell means it
            // stays.
            Seg follows = Segs(col, FromPoint.BaseWords,
                i => _pane.PickPointBase(i == 1));
            Tips(measure, "Centres: point to piece. Clear Gap: edge to edge — the point's size when it has one, and half the placed one's spread.");
            Tips(follows, "Base Stays: every one measured from the same point. Base Follows: the next is measured from the one just placed.");
            _later.Add(x =>
            {
                measure.On((int)x.PlaceV.Measure);
                // Cell 1 (Base Follows) is lit unless BaseFollows is false.
                follows.On(x.PlaceV.BaseFollows != false ? 1 : 0);
            });
        }


        // The distance row: a distance field, Follow the Cursor, and an
        // angle field that is open only while the cursor is not followed.
        private static void DistanceRow(RibbonRowPanel col, WayPane p)
        {
            // The typed text goes to the pane without being changed; the refresh then shows the
            // pane's own wording of the distance.
            Box dist = TextBox(44,
                "How far from the point: between the centres, or the clear gap between the edges (Measured).",
                t => _pane.TypePointDistance(t));
            col.Items.Add(dist.Item);
            col.Items.Add(Small(p.Unit));
            RibbonToggleButton follow = Toggle("Follow the Cursor", 0,
                "Follow the Cursor: the direction is the cursor's, AutoCAD's Polar and Ortho snapping it; the box shows it live. Press again to type an angle (degrees of the current UCS, 0° its X axis, counter-clockwise).",
                () => _pane.PickFollowCursor(!_pane.PointFollowing), false);
            col.Items.Add(follow);
            Box ang = TextBox(44,
                "The direction, in degrees of the current UCS (0° = its X axis, counter-clockwise). Follow the Cursor gives it back to the cursor, AutoCAD's Polar and Ortho snapping it.",
                t => _pane.TypePointAngle(t));
            col.Items.Add(ang.Item);
            col.Items.Add(Small("°"));
            _later.Add(x =>
            {
                dist.Say(x.PointDistanceWords);
                bool f = x.PointFollowing;
                if (follow.IsChecked != f) follow.IsChecked = f;
                // While the cursor is followed, the angle comes from the cursor, so the box is
                // disabled and its tooltip changes to say how to get it back.
                ang.Item.IsEnabled = !f;
                ang.Item.ToolTip = f
                    ? "The direction: the cursor's now, in degrees of the current UCS. Release Follow the Cursor to type one."
                    : "The direction, in degrees of the current UCS (0° = its X axis, counter-clockwise). Follow the Cursor gives it back to the cursor, AutoCAD's Polar and Ortho snapping it.";
                // The angle text is refreshed even while the box is disabled, so it keeps showing
                // the cursor's live direction.
                ang.Say(x.PointAngleWords);
            });
        }


        // "From a Point" for a piece: where it goes, the distance row, how
        // it is measured, whether the base follows, and which way it faces.
        private static void PiecePointPanel(RibbonPanelSource src, WayPane p, string[] whereWords)
        {
            RibbonRowPanel row = new RibbonRowPanel();
            // The cell index is passed on to PickPieceWhere as it is, and the refresh lights
            // x.PieceWhereCell. Both work in positions within whereWords.
            Seg where = Segs(row, whereWords,
                i => _pane.PickPieceWhere(i));
            row.Items.Add(new RibbonRowBreak());
            _later.Add(x => where.On(x.PieceWhereCell));
            DistanceRow(row, p);
            row.Items.Add(new RibbonRowBreak());
            Seg measure = Segs(row, FromPoint.MeasureWords,
                i => _pane.PickPointMeasure((PointMeasure)i));
            Tips(measure, "Centres: point to piece. Clear Gap: edge to edge — the point's size when it has one, and half the placed one's spread.");
            src.Items.Add(row);

            // Unlike PointRows, Base and Facing are built as stacked columns next to the row
            // instead of inside it.
            Seg follows = Column(src, FromPoint.BaseWords,
                i => _pane.PickPointBase(i == 1),
                "Base Stays: every one measured from the same point. Base Follows: the next is measured from the one just placed.");
            Seg facing = null;
            // The facing choice is offered only when the pane reports PointFacingLive. Otherwise a
            // label in its place says why the piece has no front.
            if (p.PointFacingLive)
                facing = Column(src, FromPoint.FacingWords,
                    i => _pane.PickPointFacing((PointFacing)i),
                    "Which way its front looks: as drawn, toward the point, or away from it.");
            else
            {
                RibbonRowPanel none = new RibbonRowPanel();
                RibbonLabel why = Small("");
                none.Items.Add(why);
                src.Items.Add(none);
                _later.Add(x =>
                {
                    // With no type, or a type without a piece, the label is blank. Its tooltip is
                    // still set from FacingNoneWord.
                    Text(why, x.Type?.Piece != null ? x.Type.Piece.FrontWhy : "");
                    why.ToolTip = PlacingTab.NoFront(x.FacingNoneWord);
                });
            }
            _later.Add(x =>
            {
                measure.On((int)x.PlaceV.Measure);
                follows.On(x.PlaceV.BaseFollows != false ? 1 : 0);
                // The facing cell is refreshed only when the column exists, because facing stays
                // null in the label branch.
                if (facing != null) facing.On((int)x.PlaceV.Facing);
            });
        }


        // One toggle per word, stacked in a column as wide as its widest word.
        private static Seg Column(RibbonPanelSource src, string[] words,
            Action<int> pick, string tip)
        {
            RibbonRowPanel col = new RibbonRowPanel();
            Seg seg = new Seg { Cells = new RibbonToggleButton[words.Length] };
            double w = 0;
            // Every cell gets the width of the widest word, so the stacked toggles line up. For
            // example, words needing 40 and 58 both get 58.
            for (int i = 0; i < words.Length; i++) w = Math.Max(w, PlacingLook.CellWidth(words[i]));
            for (int i = 0; i < words.Length; i++)
            {
                // The loop variable is copied because a C# for variable is shared by every pass.
                // Without the copy, each click would see words.Length and not its own index.
                int idx = i;
                if (i > 0) col.Items.Add(new RibbonRowBreak());
                seg.Cells[i] = Toggle(words[i], w, words[i] + ". " + tip,
                    () => pick(idx), false);
                col.Items.Add(seg.Cells[i]);
            }
            src.Items.Add(col);
            return seg;
        }

        // Each cell's tip: its own word, then the shared tip.
        static void Tips(Seg s, string tip)
        {
            // A null Seg is skipped, so callers can pass a row that was never built.
            if (s == null) return;
            foreach (RibbonToggleButton c in s.Cells)
                c.ToolTip = c.Text + ". " + tip;
        }


        // ---- the kerb panel's groups ------------------------
        private static bool BuildKerb(string name, RibbonPanelSource src, WayPane p)
        {
            // Any group name not listed here returns false and adds nothing to src.
            switch (name)
            {
                case "The Run": BuildKerbRun(src, p); return true;
                case "The Edge": BuildKerbEdge(src, p); return true;
                case "Pieces": BuildKerbPieces(src, p); return true;
                case "Parts": BuildKerbParts(src, p); return true;
                default: return false;
            }
        }


        // The kerb's numbers for the chosen type and variant, or null.
        private static Core.Kerbs.KerbSpec KerbSpecFor(WayPane p)
        {
            try
            {
                // Returns null when there is no pane, no type, or a type without an item id, and
                // also when no block definition is found for it.
                PlacingType type = p == null ? null : p.Type;
                if (type == null || string.IsNullOrEmpty(type.ItemId)) return null;
                Data.BlockDef def = Data.Db.BlockJobFirst(type.ItemId);
                // A missing variant name is passed on as an empty string instead of null.
                return def == null ? null : SuitePalette.KerbSpecOf(def, type.Pick ?? "");
            }
            catch (Exception ex)
            {
                // A failure while reading the numbers is recorded with Core.Fault.Note, and the
                // null it returns just leaves the caller on its defaults.
                Core.Fault.Note("PlacingRibbon — the kerb's numbers were not read", ex);
                return null;
            }
        }


        // The upstand field: the run's own value, or the variant's to start with.
        private static Box UpstandBox(RibbonRowPanel col,
            Core.Kerbs.KerbSpec spec)
        {
            Box up = TextBox(52,
                "How far the kerb stands above the road where this run starts (the variant's value to start with); a run keeps its own, and LSRUNPIECE changes it from a point on.",
                t =>
                {
                    double v;
                    // Text that does not parse, or a negative value, is refused by returning false
                    // and nothing is stored. A value of 0 is accepted.
                    if (!MadeUnits.Parse(t, out v) || v < 0) return false;
                    Drawing.Kerbs.KerbRun.Next.UpstandMm = v;
                    return true;
                });
            col.Items.Add(up.Item);
            col.Items.Add(Small(MadeUnits.Word()));
            // NaN means the run has no upstand of its own yet, so the variant's value is shown. If
            // there is no variant either, 150 is shown. For example, with UpstandMm NaN and spec
            // null, the box shows 150 as formatted by MadeUnits.Box.
            _later.Add(x => up.Say(MadeUnits.Box(double.IsNaN(
                Drawing.Kerbs.KerbRun.Next.UpstandMm)
                    ? (spec != null ? spec.Upstand.Value : 150)
                    : Drawing.Kerbs.KerbRun.Next.UpstandMm)));
            return up;
        }


        // Which side of the line the kerb stands on: Left/Right for an open
        // line, Inside/Outside for a closed one; then its upstand and offset.
        private static void BuildKerbRun(RibbonPanelSource src, WayPane p)
        {
            Core.Kerbs.KerbSpec spec = KerbSpecFor(p);
            string app = p.Type == null ? "" : PlacingTab.ApplicationOf(p.Type.ItemId, p.Type.Pick);
            // Channel and Fence types are matched without regard to case and get the offset-run
            // layout from BuildOffsetRun. None of the kerb side, upstand or offset rows below are
            // built for them.
            if (string.Equals(app, "Channel", StringComparison.OrdinalIgnoreCase)
                || string.Equals(app, "Fence", StringComparison.OrdinalIgnoreCase))
            {
                BuildOffsetRun(src, p, app);
                return;
            }
            RibbonRowPanel row = new RibbonRowPanel();
            row.Items.Add(Key("Side", 62));
            // The width is the largest over both the open-line and the closed-line wordings, so
            // the cells need no resizing when the refresh swaps their labels.
            double w = Core.Kerbs.KerbTab.ShapeSideWords
                .Concat(Core.Kerbs.KerbTab.SideWords)
                .Max(s => PlacingLook.CellWidth(s));
            Seg side = SegsW(row, Core.Kerbs.KerbTab.SideWords, w, i =>
            {
                // On a closed line the same two cells mean Inside and Outside, and only
                // ClosedInside changes. On an open line cell 0 sets Side to 1 (Left) and any other
                // cell sets it to -1.
                if (Drawing.Kerbs.KerbRun.Next.LineClosed)
                {
                    Drawing.Kerbs.KerbRun.Next.ClosedInside = i == 0;
                    return;
                }
                Drawing.Kerbs.KerbRun.Next.Side = i == 0 ? 1 : -1;
            });
            foreach (RibbonToggleButton c in side.Cells)
                c.ToolTip = "Which side of your line the kerb's back is on (your line is its face): Left or Right of the way you draw an open line. A closed line asks Inside the shape or Outside it (Inside to start); the row says so once one is drawn. Flip Side turns a laid run over (LSRUNFLIP).";
            // Wall and Coping types get no upstand row, and that check is also case-insensitive.
            if (!string.Equals(app, "Wall", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(app, "Coping", StringComparison.OrdinalIgnoreCase))
            {
                row.Items.Add(new RibbonRowBreak());
                row.Items.Add(Key("Upstand", 62));
                UpstandBox(row, spec);
            }
            row.Items.Add(new RibbonRowBreak());
            row.Items.Add(Key("Offset", 62));
            Box off = TextBox(52,
                "The face set off your line by this, onto the kerb's side (0: the face on your line).",
                t => _pane.TypeLength(t, true, v => Drawing.Kerbs.KerbRun.Next.OffsetMm = v));
            row.Items.Add(off.Item);
            row.Items.Add(Small(p.Unit));
            src.Items.Add(row);

            _later.Add(x =>
            {
                bool closed = Drawing.Kerbs.KerbRun.Next.LineClosed;
                // The labels and tooltips follow whether the next line is closed, and a label is
                // reassigned only when it actually changed.
                string[] words = Core.Kerbs.KerbTab.SideRowWords(closed);
                for (int j = 0; j < side.Cells.Length && j < words.Length; j++)
                {
                    if (side.Cells[j].Text != words[j]) side.Cells[j].Text = words[j];
                    side.Cells[j].ToolTip = Core.Kerbs.KerbTab.SideRowTip(closed);
                }
                // KerbTab.SideCell turns the open-line Side or the closed-line ClosedInside into
                // the cell to light, depending on which kind of line is current.
                side.On(Core.Kerbs.KerbTab.SideCell(closed,
                    Drawing.Kerbs.KerbRun.Next.Side, Drawing.Kerbs.KerbRun.Next.ClosedInside));
                off.Say(Core.FurnitureShapes.Show(Drawing.Kerbs.KerbRun.Next.OffsetMm, x.Unit));
            });
        }


        // A kerb round an outline's edges: which edges, its upstand, its
        // offset, and whether it stands outside or inside the outline.
        private static void BuildKerbEdge(RibbonPanelSource src, WayPane p)
        {
            Core.Kerbs.KerbSpec spec = KerbSpecFor(p);
            RibbonRowPanel row = new RibbonRowPanel();
            row.Items.Add(Key("Edges", 70));
            Seg edges = Segs(row, Core.Kerbs.KerbTab.EdgesWords,
                i => Drawing.Kerbs.KerbRun.Next.EdgesAll = i == 1);
            foreach (RibbonToggleButton c in edges.Cells)
                c.ToolTip = "Click Them: pick the edges the kerb runs along. Every Edge: every edge of the outline, no clicking.";
            row.Items.Add(new RibbonRowBreak());
            // This repeats the application lookup from BuildKerbRun, but only Wall is matched
            // here. A coping is found from the spec instead.
            bool wall = string.Equals(
                p.Type == null ? "" : PlacingTab.ApplicationOf(p.Type.ItemId, p.Type.Pick),
                "Wall", StringComparison.OrdinalIgnoreCase);
            // The upstand is shown when no spec could be read, and hidden only for a known coping
            // or a Wall type.
            if ((spec == null || !spec.IsCoping) && !wall)
            {
                row.Items.Add(Key("Upstand", 70));
                UpstandBox(row, spec);
                row.Items.Add(new RibbonRowBreak());
            }
            row.Items.Add(Key("Offset", 70));
            Box off = TextBox(52,
                "The kerb's back this far off the outline, on its Side (0: its back on the outline).",
                t => _pane.TypeLength(t, true, v => Drawing.Kerbs.KerbRun.Next.EdgeOffsetMm = v));
            row.Items.Add(off.Item);
            row.Items.Add(Small(p.Unit));
            src.Items.Add(row);

            RibbonRowPanel sideCol = new RibbonRowPanel();
            // The header has width 0, unlike the fixed key widths used elsewhere.
            sideCol.Items.Add(Key("Side", 0));
            sideCol.Items.Add(new RibbonRowBreak());
            string[] sideWords = Core.Kerbs.KerbTab.EdgeSideWords;
            // Side cells are built by hand like Column, but they write EdgeInside directly: cell 1
            // means Inside.
            double w = sideWords.Max(s => PlacingLook.CellWidth(s));
            Seg eside = new Seg { Cells = new RibbonToggleButton[sideWords.Length] };
            for (int i = 0; i < sideWords.Length; i++)
            {
                // The index is copied for the same reason as in Column: a for variable is shared
                // by every pass of the loop.
                int idx = i;
                if (i > 0) sideCol.Items.Add(new RibbonRowBreak());
                eside.Cells[i] = Toggle(sideWords[i], w,
                    sideWords[i] + ". Outside: the kerb outside the outline, its back on it (as always). Inside: the kerb inside the outline, its back on it; the paving is not shrunk. Offset sets its back off the outline on the same side.",
                    () => Drawing.Kerbs.KerbRun.Next.EdgeInside = idx == 1, false);
                sideCol.Items.Add(eside.Cells[i]);
            }
            src.Items.Add(sideCol);

            _later.Add(x =>
            {
                // Cell 1 (Inside) and cell 1 (Every Edge) are lit unless the flag is false.
                eside.On(Drawing.Kerbs.KerbRun.Next.EdgeInside != false ? 1 : 0);
                edges.On(Drawing.Kerbs.KerbRun.Next.EdgesAll != false ? 1 : 0);
                off.Say(Core.FurnitureShapes.Show(Drawing.Kerbs.KerbRun.Next.EdgeOffsetMm, x.Unit));
            });
        }
    }
}
