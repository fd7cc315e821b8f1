using System;
using System.Linq;
using Autodesk.AutoCAD.Windows;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using Autodesk.Windows;

namespace LandscapeSuite.UI
{
    public static partial class PlacingRibbon
    {
        static void BuildHowClose(RibbonPanelSource src, WayPane p)
        {
            var row = new RibbonRowPanel();
            var close = Segs(row, PlacingTab.HowCloseWords,
                i => _pane.PickClose((FillClose)i));
            close.Cells[0].ToolTip =
                "Crowns Touch: the spacing is the plant's spread — crowns just meet.";
            close.Cells[2].ToolTip = "I Type It: the box below takes your spacing.";
            row.Items.Add(new RibbonRowBreak());
            row.Items.Add(Key("Apart", 46));
            var minus = Plain("−", 24, "Closer", () => _pane.StepFill(-1));
            row.Items.Add(minus);
            var sp = TextBox(52, "The spacing, centre to centre: live only under I Type It; " +
                "under the other two it shows the number they give.",
                t => _pane.TypeFillSpacing(t));
            sp.Item.KeyTip = "S";
            row.Items.Add(sp.Item);
            var plus = Plain("+", 24, "Wider", () => _pane.StepFill(1));
            row.Items.Add(plus);
            row.Items.Add(Small(p.Unit));                         // the unit beside the box
            row.Items.Add(new RibbonRowBreak());
            var line = new LsText { Text = "", Sized = true,
                Width = PlacingLook.TextWidth(PathPanels.CloseLineSample(p.Unit)) };
            row.Items.Add(line);
            src.Items.Add(row);

            _later.Add(x =>
            {
                // Each describer reads the pane it is given, x, not the p used to build. The
                // wording then follows the current answers, not those at build time.
                var f = x.FillV;
                close.On((int)f.Close);
                // The Card is only open when the card has a plants-per-m² figure.
                close.Cells[1].IsEnabled = x.CardHasDensity;
                close.Cells[1].ToolTip = x.CardHasDensity
                    ? "The Card: its " + PlantDensity.Fmt(x.Type.DensityPerM2) +
                        " plants per m², the spacing worked out for the pattern."
                    : "No plants per m² on the card · Open Its Card… (What's picture opens " +
                        "Project Items: double-click the plant)";
                // The spacing box and its steps are live only under I Type It.
                bool typed = f.Close == FillClose.Typed;
                // The box always shows the spacing in use, even when disabled, so the other two
                // choices still show their result.
                sp.Say(PlacingWords.SpacingBox(f.SpacingMm, x.Unit));
                sp.Item.IsEnabled = typed;
                minus.IsEnabled = typed;
                plus.IsEnabled = typed;
                var said = x.CloseLine;
                Text(line, said);
                line.ToolTip = said;
            });
        }

        static void BuildPattern(RibbonPanelSource src, WayPane p)
        {
            var grid = Chooser(PlacingTab.GridWords, new[] { "grid:tri", "grid:square", "grid:natural" },
                3, 58,
                i => _pane.PickFillGrid((FillGrid)i));
            grid.Tips = new[] { "Triangular: staggered rows, the densest.", "Square: rows and columns.",
                "Natural: at random by the seed, none nearer than 95 % of the spacing." };
            var drop = PlanButton(src, 96, "The grid, Rows Follow and the Edge Gap: press " +
                "it, they drop down.");
            src.Items.Add(new RibbonPanelBreak());
            src.Items.Add(grid);
            var row = new RibbonRowPanel();
            var rowsKey = Key("Rows", 70);
            row.Items.Add(rowsKey);
            row.Items.Add(new RibbonRowBreak());
            var rows = Segs(row, PlacingTab.RowsAlongWords, i => _pane.PickFillRows((FillRows)i));
            rows.Cells[2].ToolTip = "A Line…: click a line in the drawing; the rows run along it.";
            row.Items.Add(new RibbonRowBreak());
            row.Items.Add(Key("Offset", 56));
            var back = TextBox(46, "No centre nearer the edge than this — the outline's and every " +
                "hole's. Its own: a quarter crown, on every pattern.",
                t => _pane.TypeSetBack(t));
            row.Items.Add(back.Item);
            var backCap = new LsText { Text = "", Soft = true, Sized = true,
                Width = PlacingLook.TextWidth(p.Unit + " · ¼ crown") };
            row.Items.Add(backCap);
            row.Items.Add(Plain("↺", 22, "Back to its own: a quarter crown",
                () => _pane.ResetSetBack()));
            src.Items.Add(row);

            _later.Add(x =>
            {
                var f = x.FillV;
                grid.Lit = new[] { (int)f.Grid };
                grid.Said();
                rows.On((int)f.Rows);
                // Natural has no rows: the rows choice switches off.
                bool nat = f.Grid == FillGrid.Natural;
                rows.Live(!nat);
                rowsKey.IsEnabled = !nat;
                // The first two cells get back their own text as a tooltip when the grid is not
                // Natural. Cell 2 keeps the tooltip it was built with.
                foreach (var c in rows.Cells.Take(2)) c.ToolTip = nat ? "Natural has no rows: its spots fall at random by the seed." : c.Text;
                if (nat) rows.Cells[2].ToolTip = "Natural has no rows: its spots fall at random by the seed.";
                rowsKey.ToolTip = nat ? "Natural has no rows: its spots fall at random by the seed." : null;
                back.Say(FurnitureShapes.Show(f.SetBackMm, x.Unit));
                Text(backCap, x.EdgeGapWords);
                // What the grid, the rows and the gap add up to, on the drop's button.
                SayPlan(drop, null, PlacingTab.GridWords[System.Math.Max(0,
                    System.Math.Min(PlacingTab.GridWords.Length - 1, (int)f.Grid))] + " ▾",
                    (nat ? "No Rows" : PlacingTab.RowsAlongWords[System.Math.Max(0, System.Math.Min(2, (int)f.Rows))]) +
                    " · " + (f.SetBackTyped ? PathPanels.Len(f.SetBackMm, x.Unit) + " gap" : "¼ crown gap"), false);
            });
        }

        /// <summary>Forgets the describers of the built panels.</summary>
        static void ForgetWays() => _later.Clear();

        /// <summary>
        /// Re-word every built panel from the run's current answers. A panel that
        /// fails is noted and the others still follow.
        /// </summary>
        static void RefreshWays(WayPane p)
        {
            // Iterates a copy, so a describer that adds to or clears _later during the pass does
            // not break the loop.
            foreach (var act in _later.ToList())
            {
                // Each describer runs in its own try, so one throwing leaves the rest of the
                // panels still updated from the same pane.
                try { act(p); }
                catch (Exception e)   // a panel is a value; its wording is not the run
                { Fault.Note("PlacingRibbon — a panel did not follow the run", e); }
            }
        }

        /// <summary>The live type's kind; a plant when it has none.</summary>
        static string KindOf(WayPane p) => PlacingKinds.Of(p.Type) ?? "plant";

        /// <summary>The live mix's plant count — 0 when there IS no mix (not a fill
        /// way, or not a mix).</summary>
        static int MixCount(WayPane p) => p == null || !string.Equals(p.WayId, "fill",
            StringComparison.OrdinalIgnoreCase) || !p.FillV.IsMix ? 0 : p.FillV.Mix.Count;

        /// <summary>
        /// A fingerprint of WHICH shapes a container shows now.
        /// </summary>
        static string KeyOf(WayPane p)
        {
            // The fingerprint holds only what changes which panels exist. Values shown inside a
            // panel stay out, so describers refresh them without a rebuild.
            string k = p.WayId + "|" + KindOf(p) + "|" + p.Unit;
            // Which of a road way's runs is live.
            if (KindOf(p) == "hard" && p.Type != null && PlacingRoads.IsRun(p.Type))
                k += "|" + p.Type.Pick;
            // A fill's panels follow its mix members by id, in order, and whether the area draws
            // as the fill. Adding or removing a plant therefore gives a new key.
            if (string.Equals(p.WayId, "fill", StringComparison.OrdinalIgnoreCase))
                k += "|" + string.Join(",", p.FillV.Mix.Select(m => m.Id).ToArray()) +
                    "|" + p.DrawsAsInTheArea;
            if (string.Equals(p.WayId, "clump", StringComparison.OrdinalIgnoreCase))
                k += "|" + string.Join(",", p.ClumpV.Parts.Select(q => q.Key).ToArray());
            // Pieces and edges key on every flag that switches their panels on or off. The pool is
            // counted only as present or absent.
            if (p.HasPiece || string.Equals(p.WayId, "edge", StringComparison.OrdinalIgnoreCase))
                k += "|" + p.PieceIsLight + "|" + (p.PoolMm > 0) + "|" + p.FacingLive + "|"
                    + p.FacingNoneWord + "|" + p.IsGrille;
            if (p.FromPointNow) k += "|from a point";
            // A path's panels depend on its rhythm, not on which piece was clicked.
            if (string.Equals(p.WayId, "path", StringComparison.OrdinalIgnoreCase) && !p.HasPiece)
                k += "|rhythm " + RhythmShape(p);
            return k;
        }

        /// <summary>
        /// A piece that cannot stand end to end.
        /// </summary>
        static bool NeverARun(PlacingType t) => t != null && HardKind.NeverRuns(t.ItemId, t.Pick);

        /// <summary>Build a named body panel for a container; false when the name
        /// is not one this builds.</summary>
        static bool BuildOther(string name, RibbonPanelSource src, WayPane p, string kind)
        {
            // The kind names are crossed on purpose. A "fitting" sets piece and a "piece" sets
            // run, and the cases below test them under those names.
            bool piece = kind == "fitting";
            bool run = kind == "piece";
            bool edge = string.Equals(p.WayId, "edge", StringComparison.OrdinalIgnoreCase);
            var w = PlacingWays.Of(p.WayId);
            // A fence's own panel.
            if (kind == "hard" && PlacingWays.IsFence(p.Type) && BuildFence(name, src, p)) return true;
            // A hard way that runs end to end builds its own piece run.
            if (kind == "hard" && !NeverARun(p.Type) && BuildKerb(name, src, p)) return true;
            // A road builds its body only under the panel name of its way. Other names fall
            // through to the switch.
            if (PlacingRoads.IsRoad(p.Type) && w != null && name == w.Name)
            { BuildRoad(src, p, kind); return true; }
            switch (name)
            {
                case "The Area": BuildArea(src, p); return true;
                case "How Close": BuildHowClose(src, p); return true;
                case "The Pattern": BuildPattern(src, p); return true;
                case "The Mix": BuildMixDrop(src, p); return true;
                case "Where They Stand": BuildStand(src, p, piece || run); return true;
                case "The Ends": BuildEnds(src, p, piece || run); return true;
                case "Rhythm": BuildRhythmSheet(src, p); return true;
                case "The Clump": BuildClump(src, p); return true;
                case "The Hedge": BuildHedge(src, p); return true;
                case "Round the Edge": BuildRoundEdge(src, p); return true;
                case "Beam and Wire": BuildBeamWire(src, p); return true;
                // These three names build only for the kinds they fit. For any other kind they
                // return false, as an unknown name does.
                case "Spacing": if (piece || run || edge) { BuildPieceSpacing(src, p); return true; } return false;
                case "For and With": if (run) { BuildForAndWith(src, p); return true; } return false;
                case "Place": if (piece) { BuildFitPlace(src, p); return true; }
                    if (run) { BuildPiecePlace(src, p); return true; } return false;
                default: return false;
            }
        }

        static void BuildArea(RibbonPanelSource src, WayPane p)
        {
            var row = new RibbonRowPanel();
            var pick = Segs(row, PlacingTab.PickWords, i => _pane.PickFillPick((FillPick)i));
            row.Items.Add(new RibbonRowBreak());
            var gapKey = Key("Gaps", 70);
            row.Items.Add(gapKey);
            var gap = TextBox(52, "Click Inside closes gaps in the outline up to this width (AutoCAD's " +
                "own HPGAPTOL, for the trace only).", t => _pane.TypeFillGap(t));
            row.Items.Add(gap.Item);
            var gapCap = Small(p.Unit);
            row.Items.Add(gapCap);
            row.Items.Add(new RibbonRowBreak());
            // The last line: how the area draws, or what its holes leave out.
            if (p.DrawsAsInTheArea)
            {
                row.Items.Add(Key("Draws As", 70));
                // Draws As is lit from the area's drawing as plants, again after every pick.
                // Picking sends true only for index 1.
                var drawsAs = Segs(row, PlacingTab.DrawsAsWords, i => _pane.PickDrawsAs(i == 1));
                _later.Add(x => drawsAs.On(x.DrawsAsInTheArea ? 1 : 0));
            }
            else
            {
                row.Items.Add(Key("Holes", 70));
                var left = new LsText { Text = "", Sized = true,
                    Width = PlacingLook.TextWidth("1 hole, 99.99 m² left out") };
                row.Items.Add(left);
                _later.Add(x =>
                {
                    Text(left, x.HolesWords);
                    left.ToolTip = x.HolesWords;
                });
            }
            src.Items.Add(row);

            _later.Add(x =>
            {
                var f = x.FillV;
                pick.On((int)f.Pick);
                bool g = f.Pick == FillPick.ClickInside;
                gap.Say(FurnitureShapes.Show(f.GapMm, x.Unit));
                // The gap controls show only under Click Inside. Visibility is set only when it
                // differs, which avoids needless ribbon updates.
                foreach (var o in new RibbonItem[] { gapKey, gap.Item, gapCap })
                    if (o.IsVisible != g) o.IsVisible = g;
            });
        }

        /// <summary>The Mix as a drop: one large button whose press pins its panel
        /// open or shut; the panel holds the mix's body (BuildMix).</summary>
        static void BuildMixDrop(RibbonPanelSource src, WayPane p)
        {
            var drop = new LsDrop
            {
                Text = "",
                ShowText = true,
                ShowImage = false,
                Size = RibbonItemSize.Large,
                Width = 94,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                ToolTip = "The Mix: its plants, their shares, the spread and the seed drop down under it."
            };
            // The press pins or unpins the panel built from this source, not the button's own
            // panel. The mix body sits after the panel break, in the part that drops down.
            drop.CommandHandler = new Press(o => OpenDrop(src));
            src.Items.Add(drop);
            _later.Add(x =>
            {
                // The folded word takes the warning colour while the area's water
                // needs an answer.
                var w = PlacingTab.Folded(x.MixAnswer());
                // The warned form wraps the folded word, so the text compare below also catches a
                // change of warning alone.
                if (x.WaterAmber) w = PlacingTab.Warned(w);
                // Text is assigned only when it changes, to keep the ribbon from re-laying the
                // button on every refresh.
                if (drop.Text != w) drop.Text = w;
                drop.ToolTip = x.WaterAmber && x.WaterLine != null
                    ? "Water: " + x.WaterLine + "\nThe Mix: its plants, their shares, the " +
                        "spread and the seed drop down under it."
                    : "The Mix: its plants, their shares, the spread and the seed drop " +
                        "down under it.";
            });
            src.Items.Add(new RibbonPanelBreak());
            BuildMix(src, p);
        }

        /// <summary>Toggles the pin of the panel built from this source, like a
        /// panel's own pin.</summary>
        static void OpenDrop(RibbonPanelSource src)
        {
            try
            {
                // Before the tab exists there is no panel to pin, and the press does nothing.
                if (_tab == null) return;
                // The panel is matched by its source reference. Only the first match toggles.
                foreach (RibbonPanel pn in _tab.Panels)
                    if (ReferenceEquals(pn.Source, src))
                    { pn.IsPinned = !pn.IsPinned; return; }            // toggle, like a panel's own pin
            }
            catch (Exception e)
            { Fault.Note("PlacingRibbon — The Mix did not drop down", e); /* the panel stands shut; nothing else is touched */ }
        }

        /// <summary>The Mix's body — a line per plant with its share, lock and
        /// take-out, then Add a Plant…, the spread and the seed.</summary>
        static void BuildMix(RibbonPanelSource src, WayPane p)
        {
            var lines = p.MixLines;                                 // three lines a row panel
            RibbonRowPanel row = null;
            // Lines are packed three to a row panel: a new row starts at 0, 3, 6…, and the two
            // lines between are split by row breaks. Five lines give two rows, of three and two.
            // With no lines no row is made, and only the Add a Plant… row follows.
            for (int i = 0; i < lines.Count; i++)
            {
                if (i % 3 == 0)
                {
                    if (row != null) src.Items.Add(row);
                    row = new RibbonRowPanel();
                }
                else row.Items.Add(new RibbonRowBreak());
                var t = lines[i];
                // The key is copied to a local so each button and describer keeps this line's key,
                // not the loop's.
                string k = t.Key;
                row.Items.Add(Key(t.Code.Length > 0 ? t.Code : (t.First ? "This Type" : "—"), 48));
                var nm = Key(Short(t.Name, 22), 120);
                nm.ToolTip = t.Name;
                row.Items.Add(nm);
                var minus = Plain("−", 22, "Five less", () => _pane.StepShare(k, -1));
                var sh = TextBox(40, "Its share of the bed (%)", s => _pane.TypeShare(k, s));
                var plus = Plain("+", 22, "Five more", () => _pane.StepShare(k, 1));
                var lk = Plain(t.Locked ? "🔒" : "🔓", 26,
                    t.Lockable
                        ? (t.Locked ? "Locked: the others move round it" : "Lock this share")
                        : "A lock on each share at three plants or more",
                    () => _pane.ToggleShareLock(k));
                var rm = Plain("✕", 22,
                    t.First ? "The fill's own type stays in the mix" : "Take it out of the mix",
                    () => _pane.DropFromMix(k));
                // A share can move only when it is not the sole plant and is not held by a lock. A
                // lock counts only where the line is lockable.
                bool m = !(t.Alone || (t.Lockable && t.Locked));
                minus.IsEnabled = plus.IsEnabled = sh.Item.IsEnabled = m;
                lk.IsEnabled = t.Lockable;
                rm.IsEnabled = !t.First;
                foreach (var b in new RibbonItem[] { minus, sh.Item, plus, lk, rm })
                    row.Items.Add(b);
                // Refresh the share, the lock, and whether the share can move.
                _later.Add(x =>
                {
                    // The line is found again by key, because the mix may have changed since the
                    // build. A line that is gone leaves its controls as they stand.
                    var ln = x.MixLines.FirstOrDefault(l => l.Key == k);
                    if (ln == null) return;
                    sh.Say(ln.Share.ToString(System.Globalization.CultureInfo.InvariantCulture) + " %");
                    string lo = ln.Locked ? "🔒" : "🔓";
                    if (lk.Text != lo) lk.Text = lo;
                    lk.ToolTip = ln.Lockable
                        ? (ln.Locked ? "Locked: the others move round it" : "Lock this share")
                        : "A lock on each share at three plants or more";
                    bool f = !(ln.Alone || (ln.Lockable && ln.Locked));
                    minus.IsEnabled = plus.IsEnabled = sh.Item.IsEnabled = f;
                });
            }
            // The last row is added here, since the loop only adds a row when the next one starts.
            if (row != null) src.Items.Add(row);
            var row2 = new RibbonRowPanel();
            var add = Plain("Add a Plant…", PlacingLook.CellWidth("Add a Plant…"), "Pick plants in Project Items: they join "
                + "the fill at even shares.",
                () => _pane.AskPlants("The Mix"));
            row2.Items.Add(add);
            row2.Items.Add(new RibbonRowBreak());
            var spreadKey = Key("Spread", 46);
            row2.Items.Add(spreadKey);
            var spread = Segs(row2, FillEngine.SpreadNames, i => _pane.PickSpread(i));
            row2.Items.Add(new RibbonRowBreak());
            var seedKey = Key("Seed", 46);
            row2.Items.Add(seedKey);
            var seed = TextBox(52, "The seed: the same bed lays the same drift (and a Natural grid the same " +
                "spots) every time.", t => _pane.TypeSeed(t));
            row2.Items.Add(seed.Item);
            src.Items.Add(row2);
            _later.Add(x =>
            {
                var f = x.FillV;
                // The picker waits for a type and for kinds the mix can still take.
                add.IsEnabled = x.Type != null && x.MixChoices.Count > 0;
                // A spread not in the list gives -1 from IndexOf, which is raised to 0 so the
                // first choice lights instead of none.
                spread.On(System.Math.Max(0, System.Array.IndexOf(FillEngine.Spreads, f.Spread)));
                // A single-plant fill has no use for the spread.
                spread.Live(f.IsMix);
                spreadKey.IsEnabled = f.IsMix;
                seed.Say(f.Seed.ToString(System.Globalization.CultureInfo.InvariantCulture));
            });
        }
    }
}
