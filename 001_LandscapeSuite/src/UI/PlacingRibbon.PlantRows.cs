/*
 * Builds the Placing tab's ribbon rows for plant runs: how many rows stand and on which sides, the
 * start offset and row gap, facing, the run's ends with its start distance, and the rhythm sheet
 * with lettered plant slots. Each builder adds controls whose handlers call into the static _pane,
 * and registers a refresh action in _later that reads a pane (x) and pushes its current values
 * back onto those controls. Combo handlers return early while _quiet is set, report exceptions
 * through Fault.Note and call Focus() after a pick.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Windows;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;

namespace LandscapeSuite.UI
{
    //  The Placing tab's rows: how the plants stand, which way they face, the
    //  run's ends and the rhythm sheet with its lettered plant slots.
    public static partial class PlacingRibbon
    {
        private static void BuildPlantSide(RibbonPanelSource src, WayPane p)
        {
            // The row panel holds the Rows combo, the Side segments, then Offset and Rows Apart,
            // with RibbonRowBreak items splitting them into three lines.
            RibbonRowPanel flow = new RibbonRowPanel();
            flow.Items.Add(Key("Rows", 40));
            RibbonCombo rows = Combo(PlantRowsWidth, "", "Rows: how many rows stand along the line, zig-zag or square.");
            for (int n = 0; n < PlantRowWords.Length; n++)
            {
                // Copies the loop index so each button's closure keeps its own value; a C# for
                // loop shares one n, so capturing n would give every button the final count.
                int step = n;
                string words = PlantRowWords[n];
                rows.Items.Add(new RibbonButton
                {
                    Text = words, ShowText = true, ShowImage = false, Tag = step, ToolTip = words,
                    CommandHandler = new Press(_ => { if (_pane != null) _pane.PickStandRows(step); }),
                });
            }
            rows.CurrentChanged += (_, __) =>
            {
                if (_quiet) return;
                try
                {
                    // The button's Tag carries its row-shape index, so picking from the list and
                    // pressing a button both reach PickStandRows with the same number.
                    if (_pane != null && rows.Current is RibbonButton b && b.Tag is int i) _pane.PickStandRows(i);
                }
                catch (Exception x) { Fault.Note("PlacingRibbon — rows picked on the tab", x); }
                Focus();
            };
            flow.Items.Add(rows);
            flow.Items.Add(new RibbonRowBreak());
            flow.Items.Add(Key("Side", 40));
            // Segment index i is cast straight to RunSides, so the order of SideTiles must match
            // the enum's values.
            Seg side = Segs(flow, PathPanels.SideTiles, i => _pane.PickStandSides((RunSides)i));
            for (int i = 0; i < side.Cells.Length; i++)
                side.Cells[i].ToolTip = PathPanels.SideTiles[i] + ": Where They Stand: the plan you get. Press it: the pictures drop down — rows on top, sides under; a press picks.";
            flow.Items.Add(new RibbonRowBreak());
            RibbonLabel eKey = Key("Offset", 40);
            eKey.ToolTip = "How far from the line you click the first row stands, on the cursor's side (each side with Both Sides); 0: on the line.";
            flow.Items.Add(eKey);
            // zeroOk lets the offset be 0, meaning on the line. The row gap below passes zeroOk
            // false, so it can't be zero.
            Box off = TextBox(44, "How far from the line you click the first row stands, on the cursor's side (each side with Both Sides); 0: on the line.",
                t => _pane.TypeLength(t, zeroOk: true, v => _pane.PathV.SetEdgeOffset(v)));
            off.Item.KeyTip = "G";
            flow.Items.Add(off.Item);
            flow.Items.Add(Small(p.Unit));
            RibbonLabel gapKey = Key("Rows Apart", 62);
            flow.Items.Add(gapKey);
            Box gap = TextBox(44, "How far apart the rows stand, centre to centre.",
                t => _pane.TypeLength(t, zeroOk: false, v => _pane.PathV.SetRowGap(v)));
            flow.Items.Add(gap.Item);
            RibbonLabel gapCap = Small(p.Unit);
            flow.Items.Add(gapCap);
            src.Items.Add(flow);
            //  The media row: the five row shapes, then Where They Stand's three —
            //  one row of tiles.
            src.Items.Add(new RibbonPanelBreak());
            // One chooser shows all eight tiles: the five row shapes first, then the three side
            // choices. Words and keys are concatenated in that same order so indexes line up.
            string[] tipsOne = PathPanels.RowTiles.Concat(PathPanels.SideTiles).ToArray();
            // Keys for the first five tiles come from each tile's row count and zig-zag flag
            // through RowsKey; the three sides keys follow as fixed strings.
            string[] keysOne = Enumerable.Range(0, 5).Select(i => PathPanels.RowsKey(PathPanels.RowTileRows[i], PathPanels.RowTileZig[i]))
                .Concat(new[] { "sides:one", "sides:both", "sides:bothz" }).ToArray();
            LsChooser tiles = Chooser(tipsOne, keysOne, 5, 74, i =>
            {
                // Indexes 0–4 are row shapes; 5 and up are sides shifted back by five, so tile 6
                // picks (RunSides)1.
                if (i < 5) _pane.PickStandRows(i); else _pane.PickStandSides((RunSides)(i - 5));
            });
            src.Items.Add(tiles);
            _later.Add(x =>
            {
                PathValues v = x.PathV;
                // Maps the pane's row count and stagger back to a tile index, which is then
                // matched against the combo buttons' Tag values.
                int tile = PathPanels.RowTile(v.Rows, v.RowsStaggered);
                RibbonButton pick = rows.Items.OfType<RibbonButton>().FirstOrDefault(b => b.Tag is int && (int)b.Tag == tile);
                // Reassigns the combo's selection only when it differs from the button found, and
                // leaves it alone when no button has that tag.
                if (pick != null && rows.Current != pick) rows.Current = pick;
                side.On((int)v.Sides);
                off.Say(FurnitureShapes.Show(v.EdgeOffsetMm, x.Unit));
                gap.Say(FurnitureShapes.Show(v.RowGapMm, x.Unit));
                // The gap has meaning only with two or more rows; with one row its label, box and
                // unit caption are disabled and the tooltip says why.
                bool gapLive = v.Rows >= 2;
                gapKey.IsEnabled = gapLive; gap.Item.IsEnabled = gapLive; gapCap.IsEnabled = gapLive;
                gap.Item.ToolTip = gapKey.ToolTip =
                    gapLive ? "How far apart the rows stand, centre to centre." :
                    "One row: there is no second row to keep apart (2 Rows or 3 Rows makes it live).";
                // Lights two tiles at once, the row shape and the side shifted by five; row tile 2
                // with sides 1 gives {2, 6}.
                tiles.Lit = new[] { tile, 5 + (int)v.Sides };
                tiles.Said();
            });
        }

        //  Facing's own list; a piece type without a front gets a plain label.
        private static void FacingDrop(RibbonRowPanel row, WayPane p)
        {
            // A pane whose pieces have no front gets only a label, and its tooltip is filled in on
            // each refresh from the pane's none word.
            if (!p.FacingLive)
            {
                RibbonLabel none = Small("No front");
                row.Items.Add(none);
                _later.Add(x => none.ToolTip = PlacingTab.NoFront(x.FacingNoneWord));
                return;
            }
            // Four entries tagged 0–3: three shared facing words and the pane's own word for none
            // as the last.
            string[] lbl = { PlacingTab.FacingWords[0], PlacingTab.FacingWords[1], PlacingTab.FacingWords[2], p.FacingNoneWord };
            RibbonCombo cb = Combo(82, "", "Facing: which way each piece's front looks. Press it: Face Path · Along · Fixed · None.");
            for (int i = 0; i < lbl.Length; i++) cb.Items.Add(new RibbonButton { Text = lbl[i], ShowText = true, ShowImage = false, Tag = i, ToolTip = lbl[i] });
            //  Answer both the list's CurrentChanged and a "Current" property change,
            //  but only for a tag that is not the pane's own value already.
            Action picked = () =>
            {
                if (_quiet) return;
                try
                {
                    // Both events below can fire for one change; skipping a tag equal to the
                    // pane's current Facing keeps a single change from calling PickFacing twice.
                    if (_pane != null && cb.Current is RibbonButton b && b.Tag is int k && k != (int)_pane.PieceV.Facing)
                    { _pane.PickFacing(k); Focus(); }
                }
                catch (Exception x) { Fault.Note("PlacingRibbon — Facing picked on the tab", x); }
            };
            cb.CurrentChanged += (_, __) => picked();
            // Only a change of the "Current" property counts; other property names and a null
            // argument are ignored.
            cb.PropertyChanged += (_, e) => { if (e != null && e.PropertyName == "Current") picked(); };
            row.Items.Add(cb);
            _later.Add(x =>
            {
                // Clamps the facing value to 0–3 before picking the button, so 7 selects index 3
                // and a negative value selects index 0.
                int index = Math.Max(0, Math.Min(3, (int)x.PieceV.Facing));
                RibbonButton want = cb.Items.OfType<RibbonButton>().ElementAtOrDefault(index);
                if (want != null && cb.Current != want) cb.Current = want;
            });
        }

        private static void BuildEnds(RibbonPanelSource src, WayPane p, bool pieces)
        {
            //  A pooled tab (pieces with a pool) wears the pieces' own ends words.
            bool poolShape = pieces && p.PoolMm > 0;
            // Only a tab with pieces and a pool above zero uses the pieces' ends words; every
            // other tab uses the path's ends tiles.
            string[] tipWords = poolShape ? PlacingTab.PieceEndsWords : PathPanels.EndsTiles;
            // Keys and tips are cut to the word count so words, keys and tips share indexes for
            // the chooser.
            string[] tipKeys = PathPanels.EndsKeys.Take(tipWords.Length).ToArray();
            LsChooser tiles = Chooser(tipWords, tipKeys, tipWords.Length, 66, i => _pane.PickEndsCell(i));
            tiles.Tips = PathPanels.EndsTips.Take(tipWords.Length).ToArray();
            LsPlan drop = null;
            // PlanButton adds the drop-down button to the source itself, before the panel break
            // and the tiles.
            drop = PlanButton(src, 96, "The Ends: how the run starts and ends. Press it: the pictures drop down.");
            src.Items.Add(new RibbonPanelBreak());
            src.Items.Add(tiles);
            RibbonRowPanel startRow = new RibbonRowPanel();
            RibbonLabel key = Key("Start At", 52);
            key.KeyTip = "E";
            key.ToolTip = "From the Start: how far along the line the first one stands (0: on the line's start).";
            startRow.Items.Add(key);
            startRow.Items.Add(new RibbonRowBreak());
            Box first = TextBox(48, "From the Start: how far along the line the first one stands (0: on the line's start).",
                t => _pane.TypeLength(t, zeroOk: true, v => { if (pieces) _pane.PieceV.SetFirstAt(v); else _pane.PathV.SetFirstAt(v); }));
            startRow.Items.Add(first.Item);
            RibbonLabel cap = Small(p.Unit);
            startRow.Items.Add(cap);
            src.Items.Add(startRow);
            _later.Add(x =>
            {
                // Clamps the current ends cell into the words' range before indexing; with four
                // words a cell of 9 shows index 3. The ghost text reads "a count" when the run
                // goes by count.
                if (drop != null) SayPlan(drop, tipKeys[Math.Max(0, Math.Min(tipWords.Length - 1, x.EndsCellNow))],
                    tipWords[Math.Max(0, Math.Min(tipWords.Length - 1, x.EndsCellNow))] + " ▾",
                    x.ByCount ? "a count" : "the ends");
                tiles.Lit = new[] { x.EndsCellNow };
                // Liveness, tips and the line are taken from the pane on every refresh, replacing
                // the tips set when the chooser was built.
                tiles.Live = x.EndsLiveNow;
                tiles.Tips = x.EndsTipsNow;
                tiles.Line = x.EndsLine;
                tiles.Said();
                bool soon = x.StartAtShown;
                // The Start At label, box and unit caption show only while StartAtShown is true;
                // IsVisible is set only on the items whose state differs.
                foreach (RibbonItem i in new RibbonItem[] { key, first.Item, cap })
                    if (i.IsVisible != soon) i.IsVisible = soon;
                first.Say(FurnitureShapes.Show(pieces ? x.PieceV.FirstAtMm : x.PathV.FirstAtMm, x.Unit));
            });
        }

        //  The rhythm's shape: its mode and the letters it uses.
        private static string RhythmShape(WayPane p)
        {
            PathValues v = p.PathV;
            // Joins the mode number with the slot indexes it uses, written in invariant culture: a
            // mode 2 using slots 1 and 3 gives "2:1,3".
            return ((int)v.Rhythm).ToString() + ":" + string.Join(",", PathPanels.SlotsUsed(v.Rhythm, v.EveryN, v.Pattern)
                .Select(i => i.ToString(CultureInfo.InvariantCulture)));
        }

        //  The Rhythm group: the plan button with the rhythm's words, then the mode,
        //  and per mode the every-N box or the order with its Add and Back buttons,
        //  the letter slots, the strip along the run and where counting starts.
        private static void BuildRhythmSheet(RibbonPanelSource src, WayPane p)
        {
            LsPlan drop = PlanButton(src, GhostStepWidth,
                "Rhythm: which plants take turns along the run. Press it: its sheet drops down — the sentence, the order along the run, each letter's plant.");
            _later.Add(x =>
            {
                PathValues v = x.PathV;
                string words = x.RhythmAnswer;
                // The rhythm answer is split at " · ". For Every Nth with the separator past the
                // start, the part before becomes the button text and the part after it, skipping
                // the three separator characters, the ghost text.
                int cut = words.IndexOf(" · ", StringComparison.Ordinal);
                string matter = v.Rhythm == RunRhythm.EveryNth && cut > 0 ? words.Substring(0, cut)
                    : (int)v.Rhythm == 0 ? "None" : PathPanels.RhythmWords[2];
                string ghost = v.Rhythm == RunRhythm.EveryNth && cut > 0 ? words.Substring(cut + 3)
                    : v.Rhythm == RunRhythm.Pattern ? words : "one plant";
                SayPlan(drop, PathPanels.RhythmKey(v.Rhythm, v.EveryN, v.Pattern), matter + " ▾", ghost);
            });
            src.Items.Add(new RibbonPanelBreak());
            RibbonRowPanel flow = new RibbonRowPanel();
            Seg mode = Segs(flow, PathPanels.RhythmWords, i => _pane.PickRhythmMode(i));
            _later.Add(x => mode.On((int)x.PathV.Rhythm));
            // Which controls follow (every-N box, order editor, strip) is chosen once from the
            // mode at build time. A later mode change reaches only the mode segment unless the
            // sheet is built again.
            RunRhythm shape = p.PathV.Rhythm;
            if (shape == RunRhythm.EveryNth)
            {
                flow.Items.Add(new RibbonRowBreak());
                flow.Items.Add(Small("Every"));
                Box n = TextBox(32, "Every Nth: 3 means every 3rd plant is B (A A B A A B …).",
                    t => _pane.TypeEveryN(t));
                flow.Items.Add(n.Item);
                // The text's width is fixed to that of "th plant is", so the suffix from
                // AfterTheBox can change without the row's width changing.
                LsText after = new LsText { Text = "", Soft = true, Sized = true, Width = PlacingLook.TextWidth("th plant is", false) };
                flow.Items.Add(after);
                // Every Nth needs only slot 1 for the odd plant; the run's own plant is slot 0 and
                // is not listed here.
                flow.Items.Add(Slot(1));
                _later.Add(x =>
                {
                    n.Say(x.PathV.EveryN.ToString(CultureInfo.InvariantCulture));
                    Text(after, PathPanels.AfterTheBox(x.PathV.EveryN));
                });
            }
            else if (shape == RunRhythm.Pattern)
            {
                flow.Items.Add(new RibbonRowBreak());
                flow.Items.Add(Key("Order:", 46));
                LsStrip order = new LsStrip { Text = "" };
                flow.Items.Add(order);
                for (int i = 0; i < 4; i++)
                {
                    int letter = i;
                    // Four add buttons, one for each letter index 0–3; letter copies i so each
                    // button adds its own letter.
                    flow.Items.Add(Plain("＋ " + PathPanels.Letter(i), 34, "Add " + PathPanels.Letter(i) + " at the end of the order", () => _pane.AddToOrder(letter)));
                }
                flow.Items.Add(Plain("⌫", 26, "Take the last letter off the order", () => _pane.BackOrder()));
                _later.Add(x =>
                {
                    List<int> letters = PathPanels.OrderLetters(x.PathV.Pattern);
                    string sig = string.Join(",", letters.Select(i => i.ToString(CultureInfo.InvariantCulture)));
                    // The comma-joined letters act as a signature, so Letters is replaced only
                    // when the order really changed.
                    if (order.Text != sig) { order.Letters = letters; order.Text = sig; }
                    // Each letter takes 19 units plus 12 of margin, never below 20: five letters
                    // give 107, an empty order gives 20.
                    order.Width = Math.Max(20, letters.Count * 19 + 12);
                });
                flow.Items.Add(new RibbonRowBreak());
                flow.Items.Add(Slot(0));
                // Slot 0 comes first, then a slot for each letter the pattern uses.
                foreach (int letter in PathPanels.SlotsUsed(shape, p.PathV.EveryN, p.PathV.Pattern))
                    flow.Items.Add(Slot(letter));
            }
            if (shape != RunRhythm.None)
            {
                flow.Items.Add(new RibbonRowBreak());
                flow.Items.Add(Small("Along the run:"));
                LsStrip strip = new LsStrip { Text = "", Width = 183 };
                flow.Items.Add(strip);
                _later.Add(x =>
                {
                    // Previews the first nine positions of the run's sequence; as with the order,
                    // the strip is updated only when its signature changes.
                    List<int> pie = PathPanels.Strip(x.PathV.Rhythm, x.PathV.EveryN, x.PathV.Pattern, 9);
                    string sig = string.Join(",", pie.Select(i => i.ToString(CultureInfo.InvariantCulture)));
                    if (strip.Text != sig) { strip.Letters = pie; strip.Text = sig; }
                });
                flow.Items.Add(new RibbonRowBreak());
                flow.Items.Add(Key("Count From", 70));
                Seg from = Segs(flow, PathPanels.CountFromWords, i => _pane.PickCountFrom((RunCountFrom)i));
                // Cell 2 is the point-click choice; its tooltip tells what the Live prompt says
                // until the user clicks.
                from.Cells[2].ToolTip = "A Point I Click: Live says \"Click the plant the rhythm counts from\" until you click.";
                flow.Items.Add(new RibbonRowBreak());
                // The hint's width is fixed to its full sentence, so the row keeps its size when
                // the hint text is emptied.
                LsText hint = new LsText { Text = "", Soft = true, Sized = true, Width = PlacingLook.TextWidth("A Point I Click: Live says \"Click the plant the rhythm counts from\" until you click.", false) };
                flow.Items.Add(hint);
                _later.Add(x =>
                {
                    from.On((int)x.PathV.CountFrom);
                    // The hint text is shown only when counting starts from a clicked point, and
                    // is empty for every other choice.
                    Text(hint, x.PathV.CountFrom == RunCountFrom.Point ?
                        "A Point I Click: Live says \"Click the plant the rhythm counts from\" until you click." : "");
                });
            }
            src.Items.Add(flow);
        }

        //  One plant's slot: "A" is the run's own plant; the other letters ask the
        //  pane for that slot's plant when pressed.
        private static LsSlot Slot(int letter)
        {
            LsSlot s = new LsSlot
            {
                Text = PathPanels.SlotEmpty(letter), ShowText = true, ShowImage = false,
                Size = RibbonItemSize.Standard, Width = 150, Letter = letter,
                ToolTip = "Press: Project Items opens on this item's own library; pick one and it rolls back up. The run keeps waiting.",
            };
            // Letters above 0 ask the pane for a plant when pressed. Slot A gets no press handler;
            // its tooltip points to Project Items instead, and it stays enabled.
            if (letter > 0)
                s.CommandHandler = new Press(_ => _pane.AskLetter(letter));
            else
            {
                s.ToolTip = "A is the run's own plant (What): another one is picked in Project Items, Open.";
                s.IsEnabled = true;
            }
            _later.Add(x =>
            {
                PlacingType type = x.LetterType(letter);
                // Slot A's label is its letter plus the short name; other letters take their words
                // from SlotWords. A slot with no type gets an empty name.
                string label = letter == 0 ? PathPanels.Letter(0) + " · " + (type == null ? "" : WayPane.ShortName(type))
                    : PathPanels.SlotWords(letter, type == null ? "" : WayPane.ShortName(type));
                // The owner is the trimmed full name, marked " (this run)" for slot A, and empty
                // when no type is set.
                string owner = type == null ? "" : (type.Name ?? "").Trim() + (letter == 0 ? " (this run)" : "");
                //  A changed name or picture with the same label still re-sets the
                //  text, so the slot redraws.
                ImageSource pic = type == null ? null : Picture(type);
                // Compares the old name and picture before overwriting them, since the label alone
                // can stay the same while either changes.
                bool changed = s.Name != owner || (s.Image != pic);
                s.Name = owner;
                s.Image = pic;
                // When the label is unchanged but the name or picture moved, the text is set to
                // the label plus a space and then back, so Text really changes and the slot
                // redraws.
                if (s.Text != label) s.Text = label;
                else if (changed) { s.Text = label + " "; s.Text = label; }
            });
            return s;
        }
    }
}
