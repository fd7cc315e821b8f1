/*
 * Builds the Sheet page: a scaled picture of the paper with its dashed frame and title-block
 * bands, the paper list, the title block row, the frame cells, the scale cell, and a checklist of
 * the kinds of brick the title block holds. Paper, frame and scale edits follow the same order as
 * on the Cuts page: read SheetSet.Frames, change _k, call Follow, then Edited. PaperIndex treats a
 * paper as standard only when its name and both frame sizes match the tables, so a typed frame
 * makes it a sheet of one's own.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    // Page 1 — The Sheet, as It Prints: the paper, its frame, the title block and the scale.
    // The frame is where the viewport sits; every cut is this frame at the scale.
    public partial class SetUpTheSetWindow
    {
        /// <summary>
        /// The paper name stored in _k when the frame is typed or taken from the title block.
        /// </summary>
        private const string OwnPaper = "Own";

        /// <summary>
        /// The three tables are parallel by index: Papers[i] has the frame PaperFrames[i] and the
        /// sheet PaperSheets[i], each given as width then height in mm. For example, A3 is a 420 ×
        /// 297 sheet with a 380 × 260 frame.
        /// </summary>
        private static readonly string[] Papers = { "A0", "A1", "A2", "A3" };
        private static readonly double[][] PaperFrames = { new double[] { 1075, 735 }, new double[] { 760, 520 }, new double[] { 537, 368 }, new double[] { 380, 260 } };
        private static readonly double[][] PaperSheets = { new double[] { 1189, 841 }, new double[] { 841, 594 }, new double[] { 594, 420 }, new double[] { 420, 297 } };

        private void RenderSheet()
        {
            // pi is the index into the tables, or -1 for a sheet of one's own.
            int pi = PaperIndex();
            Canvas sheet = new Canvas { Width = 620, Height = 460, ClipToBounds = true };
            DrawTitleBlock(sheet, pi);
            StackPanel left = new StackPanel { Background = new SolidColorBrush(Color.FromRgb(31, 31, 31)) };
            left.Children.Add(new Border { Child = sheet, Padding = new Thickness(6) });
            left.Children.Add(new TextBlock
            {
                Text = "The frame is where the viewport sits on the sheet: every cut is this frame at the scale. Until the office title block is registered in the library (the next step of this set-up, not built yet), the frame is the paper's, or typed for a sheet of your own; then it is read from the block, never typed.",
                FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 2, 8, 8)
            });
            LeftHost.Children.Add(Hn.Group(this, "The Sheet, as It Prints",
                pi >= 0 ? Papers[pi] + " · " + PaperSheets[pi][0].ToString("0") + " × " + PaperSheets[pi][1].ToString("0") + " mm" : "a sheet of your own", null, left));

            // The paper: one of the standard sheets, or a sheet of your own with its frame typed.
            Grid paperTable = Hn.Table(this, 96);
            ComboBox paper = new ComboBox { Width = 180, Height = 22, FontSize = 11, VerticalContentAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
            for (int i = 0; i < Papers.Length; i++)
                paper.Items.Add(Papers[i] + " · " + PaperSheets[i][0].ToString("0") + " × " + PaperSheets[i][1].ToString("0"));
            paper.Items.Add("A Sheet of Your Own");
            // A sheet of one's own selects the last item, after the standard papers.
            paper.SelectedIndex = pi >= 0 ? pi : Papers.Length;
            paper.SelectionChanged += (o, e) =>
            {
                int at = paper.SelectedIndex;
                // With no selection, nothing changes.
                if (at < 0) return;
                if (at < Papers.Length)
                {
                    // A standard paper sets the name and the frame from the tables together, so
                    // PaperIndex matches it afterwards.
                    var before = SheetSet.Frames(_k);
                    _k.Paper = Papers[at];
                    _k.FrameW = PaperFrames[at][0];
                    _k.FrameH = PaperFrames[at][1];
                    Follow(before, SheetSet.Frames(_k));
                    Edited("Paper changed to " + Papers[at]);
                    return;
                }
                // Choosing one's own paper keeps the current frame numbers, so the frames do not
                // move: Follow is not called, and the key plan is saved without marking the
                // drawing out of date. Render then makes the frame cells editable.
                _k.Paper = OwnPaper;
                if (JobStillHere()) { SheetSet.SaveKeyPlan(_k); Render(); }
                Foot("ok", "A sheet of your own · type its frame below");
            };
            Hn.RowCell(this, paperTable, "Paper", paper);

            // TbStore.Current() gives the project's title block, or null when there is none yet.
            LandscapeSuite.Core.TitleBlocks.TbTemplate tb = LandscapeSuite.Core.TitleBlocks.TbStore.Current();
            StackPanel tbRow = new StackPanel { Orientation = Orientation.Horizontal };
            tbRow.Children.Add(new TextBlock { Text = tb == null ? "none yet" : tb.Name, FontSize = 11, Foreground = Hn.Br(this, tb == null ? "HnInk3" : "HnInk"),
                VerticalAlignment = VerticalAlignment.Center, MaxWidth = 70, TextTrimming = TextTrimming.CharacterEllipsis });
            Button openTb = Hn.BtnSmall(this, "The Title Block ▸", () => TeachBlockWindow.Open(_p));
            openTb.Margin = new Thickness(6, 0, 0, 0);
            tbRow.Children.Add(openTb);
            tbRow.ToolTip = "The project's title block — bricks on a grid, built on page 4. The drawing area it leaves on this paper is the frame the cuts are made for.";
            Hn.RowCell(this, paperTable, "Title Block", tbRow);

            // The drawing area the title block leaves on this paper, offered as the frame when it differs.
            if (tb != null && pi >= 0)
            {
                // The title block is laid on the standard paper. DrawingArea[2] and [3] are taken
                // as the width and height of the space it leaves, rounded to whole mm.
                LandscapeSuite.Core.TitleBlocks.TbLaid laid = LandscapeSuite.Core.TitleBlocks.TbReflow.Lay(tb, Papers[pi]);
                double aw = Math.Round(laid.DrawingArea[2]);
                double ah = Math.Round(laid.DrawingArea[3]);
                // The button appears only when the area is over 50 mm each way and differs from
                // the current frame by more than 0.5 mm.
                if (aw > 50 && ah > 50 && (Math.Abs(aw - _k.FrameW) > 0.5 || Math.Abs(ah - _k.FrameH) > 0.5))
                {
                    Button useFrame = Hn.BtnSmall(this, "Use Its Frame " + aw.ToString("0") + " × " + ah.ToString("0"), () =>
                    {
                        var before = SheetSet.Frames(_k);
                        // Taking the block's frame makes the paper one's own, because the frame no
                        // longer matches the table.
                        _k.Paper = OwnPaper;
                        _k.FrameW = aw;
                        _k.FrameH = ah;
                        Follow(before, SheetSet.Frames(_k));
                        Edited("Frame from the title block · " + aw.ToString("0") + " × " + ah.ToString("0") + " mm");
                    });
                    useFrame.ToolTip = "The title block leaves " + aw.ToString("0") + " × " + ah.ToString("0") + " mm for the viewport on " + Papers[pi] + ": make that the frame every cut is.";
                    Hn.RowCell(this, paperTable, "", useFrame);
                }
            }

            // The frame cells accept typing only for a sheet of one's own; otherwise they are
            // read-only and grey.
            bool own = pi < 0;
            StackPanel frameRow = new StackPanel { Orientation = Orientation.Horizontal };
            TextBox fw = Cell(_k.FrameW.ToString("0", CultureInfo.InvariantCulture), 52, v =>
            {
                double n;
                // Values from just over 50 up to 5000 mm are accepted; 50 itself is refused.
                if (!CellNum(v, out n) || n <= 50 || n > 5000) return "The frame is 50 to 5000 mm.";
                double was = _k.FrameW;
                var before = SheetSet.Frames(_k);
                _k.FrameW = n;
                Follow(before, SheetSet.Frames(_k));
                Edited("Frame width " + was.ToString("0") + " → " + n.ToString("0") + " mm");
                return null;
            });
            TextBox fh = Cell(_k.FrameH.ToString("0", CultureInfo.InvariantCulture), 52, v =>
            {
                double n;
                if (!CellNum(v, out n) || n <= 50 || n > 5000) return "The frame is 50 to 5000 mm.";
                double was = _k.FrameH;
                var before = SheetSet.Frames(_k);
                _k.FrameH = n;
                Follow(before, SheetSet.Frames(_k));
                Edited("Frame height " + was.ToString("0") + " → " + n.ToString("0") + " mm");
                return null;
            });
            // Cell's commit skips read-only boxes, so these cells cannot change the frame of a
            // standard paper.
            fw.IsReadOnly = !own;
            fh.IsReadOnly = !own;
            if (!own)
            {
                fw.Foreground = Hn.Br(this, "HnInk3");
                fh.Foreground = Hn.Br(this, "HnInk3");
                fw.ToolTip = fh.ToolTip = "The paper's frame. Pick A Sheet of Your Own to type it.";
            }
            frameRow.Children.Add(fw);
            frameRow.Children.Add(Dim(" × "));
            frameRow.Children.Add(fh);
            frameRow.Children.Add(Dim(" mm"));
            Hn.RowCell(this, paperTable, "Its Frame", frameRow);
            RightHost.Children.Add(Hn.Group(this, "The Paper", "", null, paperTable));

            Grid scaleTable = Hn.Table(this, 96);
            StackPanel scaleRow = new StackPanel { Orientation = Orientation.Horizontal };
            scaleRow.Children.Add(Dim("1 : "));
            scaleRow.Children.Add(Cell(_k.Scale.ToString("0", CultureInfo.InvariantCulture), 56, v =>
            {
                double n;
                // Whole or decimal denominators from 1 to 100000 are accepted.
                if (!CellNum(v, out n) || n < 1 || n > 100000) return "The scale is 1:1 to 1:100000.";
                double was = _k.Scale;
                var before = SheetSet.Frames(_k);
                _k.Scale = n;
                Follow(before, SheetSet.Frames(_k));
                Edited("Scale 1:" + was.ToString("0") + " → 1:" + n.ToString("0"));
                return null;
            }));
            Hn.RowCell(this, scaleTable, "Scale", scaleRow);
            // For example, a 760 × 520 mm frame at 1:500 covers 380 × 260 m of site.
            double[] size = CutSizeM();
            Hn.Row(this, scaleTable, "One Cut", size[0].ToString("0") + " × " + size[1].ToString("0") + " m of site");
            RightHost.Children.Add(Hn.Group(this, "The Scale", "", null, scaleTable));

            // What the title block shows: one row per kind of brick, amber where there is none yet.
            Grid kinds = Hn.Table(this, 96);
            LandscapeSuite.Core.TitleBlocks.TbTemplate current = LandscapeSuite.Core.TitleBlocks.TbStore.Current();
            // The eight brick kinds the sheet needs. Each row stays amber until the current block
            // has at least one brick of that kind.
            string[] wanted = { "number", "title", "scale", "revLetter", "revTable", "date", "stage", "keyMap" };
            int shown = 0;
            foreach (string kind in wanted)
            {
                bool has = current != null && current.OfKind(kind).Count > 0;
                if (has) shown++;
                Hn.Row(this, kinds, LandscapeSuite.Core.TitleBlocks.TbBricks.NameOf(kind), has ? "a brick of the title block" : "no brick yet", false, has ? null : "amber");
            }
            // For example, six of the eight kinds present shows "6 of 8" in amber.
            RightHost.Children.Add(Hn.Group(this, "What the Title Block Shows", shown + " of " + wanted.Length, shown == wanted.Length ? null : "amber", kinds));
        }

        // The sheet drawn small: the paper, the dashed frame at its size, and the title block's
        // bands in the space beside the frame.
        private void DrawTitleBlock(Canvas c, int pi)
        {
            // A sheet of one's own is drawn as the frame plus 80 mm across and 74 mm down.
            double sheetW = pi >= 0 ? PaperSheets[pi][0] : _k.FrameW + 80;
            double sheetH = pi >= 0 ? PaperSheets[pi][1] : _k.FrameH + 74;
            // One scale for both axes fits the sheet inside the canvas, less 20 px across and 40
            // px down to leave room for the size line below. For A1, 841 × 594 in a 620 × 460
            // canvas gives min(600/841, 420/594) ≈ 0.707 px per mm.
            double scale = Math.Min((c.Width - 20) / sheetW, (c.Height - 40) / sheetH);
            double x0 = 10, y0 = 10;
            double w = sheetW * scale, h = sheetH * scale;
            Rectangle paper = new Rectangle { Width = w, Height = h, Fill = new SolidColorBrush(Color.FromRgb(31, 31, 31)),
                Stroke = new SolidColorBrush(Color.FromRgb(154, 164, 176)), StrokeThickness = 1 };
            Canvas.SetLeft(paper, x0);
            Canvas.SetTop(paper, y0);
            c.Children.Add(paper);

            // A 14 mm margin at the same scale. The frame is clamped to the paper less both
            // margins.
            double margin = 14 * scale;
            double fw = Math.Min(_k.FrameW * scale, w - 2 * margin);
            double fh = Math.Min(_k.FrameH * scale, h - 2 * margin);
            Rectangle frame = new Rectangle { Width = fw, Height = fh, Stroke = Hn.Br(this, "HnSelEdge"), StrokeThickness = 1.4,
                StrokeDashArray = new DoubleCollection { 6, 3 } };
            Canvas.SetLeft(frame, x0 + margin);
            Canvas.SetTop(frame, y0 + margin);
            c.Children.Add(frame);

            TextBlock label = new TextBlock { Text = "the frame · " + _k.FrameW.ToString("0") + " × " + _k.FrameH.ToString("0") + " mm",
                FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(156, 195, 238)) };
            // Measuring first fills DesiredSize, which is used to centre the label on the frame.
            label.Measure(new Size(1000, 100));
            Canvas.SetLeft(label, x0 + margin + fw / 2 - label.DesiredSize.Width / 2);
            Canvas.SetTop(label, y0 + margin + fh / 2 - 18);
            c.Children.Add(label);
            TextBlock sub = new TextBlock { Text = "the viewport fills it at the scale", FontSize = 11, Foreground = Hn.Br(this, "HnInk3") };
            sub.Measure(new Size(1000, 100));
            Canvas.SetLeft(sub, x0 + margin + fw / 2 - sub.DesiredSize.Width / 2);
            Canvas.SetTop(sub, y0 + margin + fh / 2 + 2);
            c.Children.Add(sub);

            // The bands fill the space to the right of the frame, less 6 px on each side, and are
            // skipped when that space is 24 px or narrower.
            double bandX = x0 + margin + fw + 6;
            double bandW = x0 + w - bandX - 6;
            if (bandW > 24)
            {
                double y = y0 + margin;
                double bottom = y0 + margin + fh;
                var bands = new[] { new object[] { "KEY PLAN", 0.13 }, new object[] { "REV · DATE · BY", 0.15 }, new object[] { "TITLE", 0.1 },
                                    new object[] { "SCALE", 0.08 }, new object[] { "SHEET NO", 0.1 }, new object[] { "OFFICE", 0.0 } };
                foreach (object[] band in bands)
                {
                    double share = (double)band[1];
                    // fh * share / 0.56 * 0.56 equals fh * share. The first five shares add up to
                    // 0.56, and OFFICE, with share 0, takes what is left down to the frame's
                    // bottom.
                    double bh = share > 0 ? fh * share / 0.56 * 0.56 : bottom - y;     // the last band takes what is left
                    // A band is cut off at the bottom, and the loop stops once a band would be 4
                    // px or less.
                    if (y + bh > bottom) bh = bottom - y;
                    if (bh <= 4) break;
                    // Each box is 4 px shorter than its band, leaving a gap before the next one.
                    Rectangle box = new Rectangle { Width = bandW, Height = bh - 4, Stroke = new SolidColorBrush(Color.FromRgb(94, 94, 94)), StrokeThickness = 1 };
                    Canvas.SetLeft(box, bandX);
                    Canvas.SetTop(box, y);
                    c.Children.Add(box);
                    TextBlock name = new TextBlock { Text = (string)band[0], FontFamily = new FontFamily("Consolas"), FontSize = 8.5, Foreground = Hn.Br(this, "HnInk3") };
                    Canvas.SetLeft(name, bandX + 3);
                    Canvas.SetTop(name, y + 2);
                    c.Children.Add(name);
                    y += bh;
                }
            }

            TextBlock sizeText = new TextBlock { Text = (pi >= 0 ? Papers[pi] + " · " : "") + sheetW.ToString("0") + " × " + sheetH.ToString("0") + " mm",
                FontSize = 11, Foreground = Hn.Br(this, "HnInk3") };
            TextBlock sizeLabel = Hn.Number(sizeText);
            Canvas.SetLeft(sizeLabel, x0);
            Canvas.SetTop(sizeLabel, y0 + h + 6);
            c.Children.Add(sizeLabel);
        }
    }
}
