/*
 * Builds the placing tab's rows for clumps, clump mixes, hedges, piece spacing, facing, For and
 * With a Bin, and Round the Edge. Each builder adds its controls to a panel source, and their
 * handlers call into the shared _pane. Each builder also registers a refresh callback in _later;
 * the callback reads the passed-in state and re-sets what the controls show and whether they are
 * enabled. Combo refreshes and refills are guarded by the shared _quiet flag or a local pillsQuiet
 * flag, so setting Current in code is not taken as a user pick. Combo lists are rebuilt only when
 * a key string made from their content differs from the last one built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Windows;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;

namespace LandscapeSuite.UI
{
    public static partial class PlacingRibbon
    {
        // The clump's shape and its asks.
        private static void BuildClump(RibbonPanelSource src, WayPane p)
        {
            // One row panel holds the whole clump; each RibbonRowBreak starts a new line, giving
            // three lines: How Many, Shape and Apart.
            var row = new RibbonRowPanel();
            row.Items.Add(Key("How Many", 62));
            // The refresh below treats segment index 3 as the choice whose count is typed into the
            // Other box.
            var how = SegsW(row, PlacingTab.ClumpHowWords, 0, i => _pane.PickClumpCount(i));
            var other = TextBox(36, "How many in one clump (Other)", t => _pane.TypeClumpCount(t));
            row.Items.Add(other.Item);
            row.Items.Add(new RibbonRowBreak());
            row.Items.Add(Key("Shape", 62));
            var shape = Segs(row, FillEngine.ClumpShapeNames, i => _pane.PickClumpShape(i));
            row.Items.Add(new RibbonRowBreak());
            row.Items.Add(Key("Apart", 62));
            // The minus and plus buttons step the clump spacing by -1 or +1 through StepClump, and
            // the box between them takes a typed spacing.
            row.Items.Add(Plain("−", 24, "Closer", () => _pane.StepClump(-1)));
            var sp = TextBox(58, "How far apart the plants of one clump stand.",
                t => _pane.TypeClumpSpacing(t));
            row.Items.Add(sp.Item);
            row.Items.Add(Plain("+", 24, "Wider", () => _pane.StepClump(+1)));
            // The unit caption is fixed from p.Unit when the row is built, and no refresh rewrites
            // it.
            row.Items.Add(Small(PlacingWords.Apart(p.Unit)));
            src.Items.Add(row);

            _later.Add(x =>
            {
                int w = x.ClumpWhich;
                bool mix = x.ClumpV.IsMix;
                how.On(w);
                how.Live(!mix);                 // of a Mix each type says its count
                // The Other box is editable only when index 3 is picked and the clump is not a
                // mix; for a mix it still shows the count but stays disabled. For example, with w
                // = 1 and no mix, the box is disabled and blank.
                other.Item.IsEnabled = w == 3 && !mix;
                other.Say(w == 3 || mix ? x.ClumpV.Count.ToString(CultureInfo.InvariantCulture) : "");
                // IndexOf gives -1 when the shape is not in FillEngine.ClumpShapes, and Math.Max
                // turns that into 0, so the first cell lights.
                shape.On(Math.Max(0, Array.IndexOf(FillEngine.ClumpShapes, x.ClumpV.Shape)));
                sp.Say(PlacingWords.SpacingBox(x.ClumpV.SpacingMm, x.Unit));
            });
            // The mix cards are added to the same panel after the clump row.
            BuildClumpMix(src, p);
        }

        // Mix: the card of each type — its plant and how many of it come
        // first — and how the plants stand among themselves.
        private static void BuildClumpMix(RibbonPanelSource src, WayPane p)
        {
            // Each entry fills a row later, so collecting them first lets the loop below pack
            // three to a row panel, however many type lines there are.
            var rows = new List<Action<RibbonRowPanel>>();
            foreach (WayPane.ClumpLine l in p.ClumpLines)
            {
                // Each closure addresses its type line by this Key when pressed, not by its
                // position.
                string key = l.Key;
                rows.Add(row =>
                {
                    row.Items.Add(Plain(l.PickWord, PlacingLook.CellWidth(l.PickWord),
                        "Which plant this type is: pick one in Project Items.",
                        () => _pane.PickClumpLine(key)));
                    // The count chooser sends the picked index to SetClumpLine under this line's
                    // key.
                    LsChooser how = Chooser("Exactly One @" + PlacingTab.MixOnly, new[] { 1 }, 2,
                        n => PlacingTab.MixHow.Description + " 0 leaves a type out of this clump.",
                        0, 150, i => _pane.SetClumpLine(key, i));
                    if (!l.With) how.Enabled = false;     // the leader: always one
                    row.Items.Add(how);
                });
            }
            // The Add a Plant button is appended last, so it always follows the final type card.
            rows.Add(row =>
            {
                row.Items.Add(Plain("Add a Plant…", PlacingLook.CellWidth("Add a Plant…"),
                    "Pick plants in Project Items: they join the clump (the first one shares How Many with it).",
                    () => _pane.AskPlants("The Clump")));
            });

            RibbonRowPanel row2 = null;
            // Indices 0, 3, 6 … start a new row panel and push the previous one, while the others
            // follow a break. Two type cards plus the add button make three entries in one panel;
            // a fourth entry opens a second panel.
            for (int i = 0; i < rows.Count; i++)
            {
                // The else branch never sees a null row2, because i = 0 always takes this branch
                // first.
                if (i % 3 == 0)
                {
                    if (row2 != null) src.Items.Add(row2);
                    row2 = new RibbonRowPanel();
                }
                else row2.Items.Add(new RibbonRowBreak());
                rows[i](row2);
            }
            // Pushes the last panel, which may hold fewer than three entries.
            if (row2 != null) src.Items.Add(row2);

            // The Arrange row and its refresh exist only if the clump is already a mix when the
            // panel is built.
            if (p.ClumpV.IsMix)
            {
                var ar = new RibbonRowPanel();
                ar.Items.Add(Key("Arrange", 52));
                ar.Items.Add(new RibbonRowBreak());
                var arr = Segs(ar, ClumpArrange.Names, i => _pane.PickClumpArrange(i));
                src.Items.Add(ar);
                // As with the shape, an arrange value missing from ClumpArrange.All lights the
                // first cell.
                _later.Add(x => arr.On(Math.Max(0, Array.IndexOf(ClumpArrange.All, x.ClumpV.Arrange))));
            }
        }

        // The hedge's three asks: how wide, rows apart, rows a metre.
        private static void BuildHedge(RibbonPanelSource src, WayPane p)
        {
            // One chooser picks the hedge's cell, and the refresh lights the cell that
            // PlacingTab.HedgeCell reports for the current hedge.
            var pick = Chooser(PlacingTab.HedgeRowsWords, PlacingTab.HedgeKeys, 3, 74,
                i => _pane.PickHedgeCell(i));
            pick.Tips = PlacingTab.HedgeTips;
            src.Items.Add(pick);

            var row = new RibbonRowPanel();
            var e = Key("A Metre", 62);
            e.ToolTip = "Plants a metre in EACH row (PP1 h2): 2 Rows at 3 each row is 6 a metre. Old hedges keep their count — their numbers are kept as totals.";
            row.Items.Add(e);
            var per = TextBox(40, "Plants a metre in EACH row (PP1 h2): 2 Rows at 3 each row is 6 a metre. Old hedges keep their count — their numbers are kept as totals.",
                t => _pane.TypeEachRow(t));
            row.Items.Add(per.Item);
            row.Items.Add(Small("a metre"));
            row.Items.Add(new RibbonRowBreak());
            // Only with two rows: one row has no gap to say.
            var gapKey = Key("Rows Apart", 62);
            row.Items.Add(gapKey);
            var gap = TextBox(40, "How far apart the two rows stand, centre to centre (2 Rows, Zig-Zag only).",
                t => _pane.TypeHedgeGap(t));
            row.Items.Add(gap.Item);
            var gapCap = Small(p.Unit);
            row.Items.Add(gapCap);
            row.Items.Add(new RibbonRowBreak());
            // A fixed 250-wide text line shows the hedge total, which is written only by the
            // refresh.
            var total = new LsText { Text = "", Sized = true, Width = 250 };
            row.Items.Add(total);
            src.Items.Add(row);

            _later.Add(x =>
            {
                var h = x.HedgeV;
                // Lit is replaced with a one-element array, so only one cell is ever lit, and
                // Said() follows.
                pick.Lit = new[] { PlacingTab.HedgeCell(h) };
                pick.Said();
                // The format "0.##" keeps at most two decimals: 3 shows "3", 2.5 shows "2.5",
                // 2.345 shows "2.35".
                per.Say(h.EachRow.ToString("0.##", CultureInfo.InvariantCulture));
                // A hedge with two or more rows shows the gap key, box and unit; a single row
                // hides all three.
                bool two = h.Rows >= 2;
                gap.Say(FurnitureShapes.Show(h.RowGapMm, x.Unit));
                foreach (RibbonItem item in new RibbonItem[] { gapKey, gap.Item, gapCap })
                    if (item.IsVisible != two) item.IsVisible = two;
                string res = x.HedgeTotalWords;
                // With BandWarns, the label gets a warning note through PlacingTab.Warned, while
                // the tooltip always holds the plain total plus BandWordsNow on a second line.
                Text(total, x.BandWarns ? PlacingTab.Warned(res + " · no spread on the card") : res);
                total.ToolTip = res + "\n" + x.BandWordsNow;
            });
        }

        // The pieces' spacing: the step buttons and the box work by spacing
        // or, where a count is offered and picked, by count; the pills offer
        // spacings to pick from.
        private static void BuildPieceSpacing(RibbonPanelSource src, WayPane p)
        {
            var row = new RibbonRowPanel();
            // The count switch is built only when a count is offered at build time; a null mode
            // later decides the extra break and the hint box.
            Seg mode = p.CountOffered ? CountSwitch(row, false) : null;   // per run
            // Both buttons read _pane.ByCount when pressed, so the same buttons step either the
            // count or the spacing.
            var minus = Plain("−", 24, "Closer", () =>
            {
                if (_pane.ByCount) _pane.StepCountN(-1);
                else _pane.StepPiece(-1);
            });
            row.Items.Add(minus);
            // Typed text likewise goes to TypeCount or TypePieceSpacing, whichever mode is current
            // at that moment.
            var sp = TextBox(58, "Spacing", t => _pane.ByCount ? _pane.TypeCount(t) : _pane.TypePieceSpacing(t));
            sp.Item.KeyTip = "S";
            row.Items.Add(sp.Item);
            var plus = Plain("+", 24, "Wider", () =>
            {
                if (_pane.ByCount) _pane.StepCountN(+1);
                else _pane.StepPiece(+1);
            });
            row.Items.Add(plus);
            // The pills are rebuilt whenever the offers change; picking one
            // applies it.
            var pills = Combo(PillsWidth, "", "Spacings to pick from: what you usually use, and a light's beams touching or overlapping.");
            // pillsQuiet is raised while the refresh rebuilds the pills, so setting Current there
            // does not call PickPieceOffer.
            bool pillsQuiet = false;
            pills.CurrentChanged += (s, e) =>
            {
                // Changes under either guard are ignored; exceptions are passed to Fault.Note, and
                // Focus() runs in both cases.
                if (_quiet || pillsQuiet) return;
                try
                {
                    var rb = pills.Current as RibbonButton;
                    var o = rb == null ? null : rb.Tag as WayPane.PieceOffer;
                    // A current item with no PieceOffer tag, or no pane, picks nothing.
                    if (_pane != null && o != null) _pane.PickPieceOffer(o);
                }
                catch (Exception ex) { Fault.Note("PlacingRibbon — a piece spacing picked on the tab", ex); }
                Focus();
            };
            row.Items.Add(pills);
            row.Items.Add(new RibbonRowBreak());
            var apart = Caption(p.Unit, p.CountOffered, false);
            row.Items.Add(apart);
            // Without the count switch, a break comes before the hint box added below.
            if (mode == null) row.Items.Add(new RibbonRowBreak());
            _later.Add(x =>
            {
                // In count mode the tooltips switch to count wording: One Fewer, One More, and
                // pieces a row.
                bool byCount = x.ByCount;
                if (mode != null) mode.On(byCount ? 1 : 0);
                SayLine(apart, x.SpacingCaptionWords, x.SpacingCaptionTip);
                minus.ToolTip = byCount ? "One Fewer" : "Closer";
                plus.ToolTip = byCount ? "One More" : "Wider";
                sp.Item.ToolTip = byCount ? "How many pieces a row" : "Spacing";
            });
            // The hint line exists only when there is no count switch; otherwise hint stays null
            // and the refresh skips it.
            LsText hint = mode == null ? new LsText
            {
                Text = "",
                Soft = true,
                Sized = true,
                Width = EdgeHintWidth
            } : null;
            if (hint != null) row.Items.Add(hint);
            src.Items.Add(row);

            // pillsFor keeps the key of the offers last built, held by the closure from one
            // refresh to the next.
            string pillsFor = null;
            _later.Add(x =>
            {
                sp.Say(x.SpacingBoxWords);
                if (hint != null)
                {
                    Text(hint, x.PieceHintWords ?? "");
                    hint.ToolTip = string.IsNullOrEmpty(x.PieceHintWords) ? null : x.PieceHintWords;
                }
                var offers = x.PieceOffers;
                // The key joins each offer's text and On flag, such as "1.5=True|2=False", so any
                // change in text, order or chosen offer rebuilds the list.
                string key = string.Join("|", offers.Select(o => o.Text + "=" + o.On));
                // When the offers are unchanged, the list and its current pill are left as they
                // are.
                if (key == pillsFor) return;
                pillsFor = key;
                pillsQuiet = true;
                try
                {
                    pills.Items.Clear();
                    RibbonButton chosen = null;
                    foreach (var o in offers)
                    {
                        WayPane.PieceOffer one = o;
                        var b = new RibbonButton { Text = o.Text, ShowText = true, ShowImage = false, Tag = o, ToolTip = o.Text };
                        // Pressing a pill button also picks its offer directly, through the copied
                        // local one.
                        b.CommandHandler = new Press(_ => { if (_pane != null) { _pane.PickPieceOffer(one); } });
                        pills.Items.Add(b);
                        if (o.On) chosen = b;
                    }
                    // If no offer is On, chosen stays null and the combo shows no current pill.
                    pills.Current = chosen;
                    // The combo is disabled while there are no offers.
                    pills.IsEnabled = offers.Count > 0;
                }
                finally { pillsQuiet = false; }
            });
        }

        /// <summary>
        /// Adds the Facing key, then either a text note (when facing is not live at build time) or
        /// four facing segments and a degree box.
        /// </summary>
        private static void AddFacing(RibbonRowPanel row, WayPane p)
        {
            row.Items.Add(Key("Facing", 62));
            // FacingLive is checked here once at build time; the refresh checks x.FacingLive again
            // only to enable or disable cells.
            if (!p.FacingLive)
            {
                var why = Small("");
                row.Items.Add(why);
                _later.Add(x => Text(why, PlacingTab.NoFront(x.FacingNoneWord)));
                return;
            }
            // The three fixed words come first, and the pane's no-front word is the fourth cell.
            var fc = new[] { PlacingTab.FacingWords[0], PlacingTab.FacingWords[1], PlacingTab.FacingWords[2], p.FacingNoneWord };
            var facing = Segs(row, fc, i => _pane.PickFacing(i));
            var deg = TextBox(40, "The angle every piece's front looks, in degrees of the UCS.", t => _pane.TypeFixedDeg(t));
            row.Items.Add(deg.Item);
            _later.Add(x =>
            {
                bool live = x.FacingLive;
                // When live, the Facing value cast to int is the lit cell, so its first three
                // values must follow the order of FacingWords; when not live, cell 3 lights.
                facing.On(live ? (int)x.PieceV.Facing : 3);
                for (int i = 0; i < 3; i++) facing.Cells[i].IsEnabled = live;   // the 4th, the no-front word, stays live
                // The degree box is editable only for Fixed facing while facing is live.
                deg.Item.IsEnabled = live && x.PieceV.Facing == Facing.Fixed;
                deg.Say(x.PieceV.FixedDeg.ToString("0.#", CultureInfo.InvariantCulture));
            });
        }

        // For and With: what the run must provide, and a bin beside every
        // Nth piece and the last.
        private static void BuildForAndWith(RibbonPanelSource src, WayPane p)
        {
            var row = new RibbonRowPanel();
            var forKey = Key("For", 62);
            row.Items.Add(forKey);
            var forBox = TextBox(44, "For: type what the run must provide — 12 bikes, 15 seats, 240 litres — and it lays the count that provides it, from the start at the spacing. Empty: by the spacing.",
                t => _pane.TypeForN(t));
            row.Items.Add(forBox.Item);
            // At build the caption shows ForWord or ForHint depending on p.ForOffered; the refresh
            // rewrites it from the current state.
            var forWord = Small(p.ForOffered ? p.ForWord : p.ForHint);
            row.Items.Add(forWord);
            row.Items.Add(new RibbonRowBreak());
            var withKey = Key("With a Bin", 62);
            row.Items.Add(withKey);
            var bin = Combo(120, "", "With a Bin: a bin of the project laid beside every Nth piece and the last, 300 mm past its end, in the same act.");
            // binFor holds the key "BinKey|choice count" of the last fill; opening the combo
            // refills it only when that key differs, and the refresh also passes it by ref to
            // Current.
            string binFor = null;
            OnOpen(bin, () =>
            {
                if (_pane == null) return;
                List<PlacingType> choices = _pane.BinChoices;
                string key = _pane.PieceV.BinKey + "|" + choices.Count;
                if (binFor == key) return;
                // The shared _quiet flag is raised during the refill, so setting Current here does
                // not reach PickBin.
                _quiet = true;
                try
                {
                    bin.Items.Clear();
                    // None always comes first and has no Tag, so picking it sends null to PickBin.
                    var none = new RibbonButton { Text = "None", ShowText = true, ShowImage = false, ToolTip = "No bin beside the pieces." };
                    bin.Items.Add(none);
                    RibbonButton chosen = none;
                    foreach (PlacingType type in choices)
                    {
                        var b = new RibbonButton { Text = WayPane.ShortName(type), ShowText = true, ShowImage = false, Tag = type, ToolTip = type.Label };
                        bin.Items.Add(b);
                        // If no choice has the pane's BinKey, None stays current.
                        if (type.Key == _pane.PieceV.BinKey) chosen = b;
                    }
                    bin.Current = chosen;
                    binFor = key;
                }
                finally { _quiet = false; }
            });
            bin.CurrentChanged += (s, e) =>
            {
                if (_quiet) return;
                try
                {
                    if (_pane != null)
                    {
                        var rb = bin.Current as RibbonButton;
                        _pane.PickBin(rb == null ? null : rb.Tag as PlacingType);
                    }
                }
                catch (Exception ex) { Fault.Note("PlacingRibbon — a bin picked on the tab", ex); }
                Focus();
            };
            row.Items.Add(bin);
            row.Items.Add(new RibbonRowBreak());
            var everyKey = Key("Every", 62);
            row.Items.Add(everyKey);
            var every = TextBox(32, "Every Nth piece gets a bin (2: the 1st, 3rd, 5th …), and the last always does.",
                t => _pane.TypeBinEvery(t));
            row.Items.Add(every.Item);
            var everyCap = Small("th and the last");
            row.Items.Add(everyCap);
            // PlanButton adds the fold button to the panel source, then a panel break and the row
            // follow.
            var fold = PlanButton(src, 96, "For and With: what the run must provide and a bin beside the pieces. Press it: its rows drop down.");
            src.Items.Add(new RibbonPanelBreak());
            src.Items.Add(row);

            // The fold button shows the For words when ForN is above zero, otherwise "For: Any",
            // followed by the bin's short name or "no bin".
            _later.Add(x => SayPlan(fold, null, (x.PieceV.ForN > 0 ? x.ForBoxWords : "For: Any") + " ▾",
                x.BinType == null ? "no bin" : WayPane.ShortName(x.BinType), false));
            _later.Add(x =>
            {
                bool forLive = x.ForOffered;
                bool binLive = x.BinOffered;
                forKey.IsEnabled = forLive;
                forBox.Item.IsEnabled = forLive;
                forBox.Say(x.ForBoxWords);
                Text(forWord, forLive ? x.ForWord + (x.PieceV.ForN > 0 ? "" : " · " + x.ForHint) : x.ForHint);
                withKey.IsEnabled = binLive;
                bin.IsEnabled = binLive;
                PlacingType binType = x.BinType;
                Current(bin, binLive ? (binType == null ? "None" : WayPane.ShortName(binType)) : "Not Beside a Bin", ref binFor);
                // The Every key, box and caption are enabled only while bins are offered and a bin
                // is picked.
                bool everyLive = binLive && binType != null;
                everyKey.IsEnabled = everyLive;
                every.Item.IsEnabled = everyLive;
                everyCap.IsEnabled = everyLive;
                every.Say(x.PieceV.BinEvery.ToString(CultureInfo.InvariantCulture));
                int n = x.PieceV.BinEvery;
                // Cutting the number's digits off the ordinal leaves only its ending; if
                // Ordinal(3) gives "3rd", Substring(1) leaves "rd", so the caption reads "rd and
                // the last". An n of 1 reads "every piece".
                Text(everyCap, n == 1 ? "every piece"
                    : RunBins.Ordinal(n).Substring(n.ToString(CultureInfo.InvariantCulture).Length) + " and the last");
            });
        }

        // Round the edge: whose corners the pieces stand on, how far outside
        // the outline, and which way every piece's front looks.
        private static void BuildRoundEdge(RibbonPanelSource src, WayPane p)
        {
            // The row holds, in order, At Corners, the Offset box and, through AddFacing, the
            // facing cells.
            var row = new RibbonRowPanel();
            row.Items.Add(Key("At Corners", 62));
            var corners = Segs(row, PlacingTab.CornersWords, i => _pane.PickCorners(i));
            row.Items.Add(new RibbonRowBreak());
            row.Items.Add(Key("Offset", 62));
            var outside = TextBox(52, "Offset: how far outside the picked outline the pieces stand",
                t => _pane.TypeOutside(t));
            row.Items.Add(outside.Item);
            row.Items.Add(Small(p.Unit + " outside"));
            row.Items.Add(new RibbonRowBreak());
            AddFacing(row, p);
            src.Items.Add(row);

            _later.Add(x =>
            {
                // The Corners value cast to int picks the segment, so its order must follow
                // PlacingTab.CornersWords.
                corners.On((int)x.PieceV.Corners);
                // The offset is stored in millimetres and shown in the pane's unit through
                // FurnitureShapes.Show.
                outside.Say(FurnitureShapes.Show(x.PieceV.OutsideMm, x.Unit));
            });
        }
    }
}
