using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using static LandscapeSuite.Core.ScheduleBuilder;
using LandscapeSuite.Core.Tables;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    // The table laid out on white paper, every row at the size it prints at, so that what the box shows is
    // what will be on the sheet. Millimetres become device-independent pixels by one fixed factor.
    internal static class TablePaper
    {
        /// <summary>
        /// One millimetre on paper is four device-independent pixels here; every printed size in
        /// this file is scaled by this factor, so changing it rescales the whole preview.
        /// </summary>
        private const double PXMM = 4.0;  // the screen's

        private static readonly Brush Amber = Hex("#D3A03F");

        private static Brush Hex(string hex)
        {
            var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
            // A frozen brush is read-only and can be shared between elements and threads; without
            // the freeze the static brush could not be used from another thread.
            b.Freeze();
            return b;
        }

        // The width each column prints at.
        private static double[] ColWidthsMm(TableSheet sh)
        {
            double[] w = new double[sh.Cols.Count];
            for (int c = 0; c < sh.Cols.Count; c++)
            {
                SheetCol k = sh.Cols[c];
                if (!k.IsPicture) { w[c] = sh.TextWidthMm(c); continue; }
                // A photo's column follows the photo's own ratio; any other picture sits in a square.
                double ratio = k.Kind == CellKind.Photo ? SafeAspect(sh, c) : 1.0;
                w[c] = sh.PictureWidthMm(c, ratio);
            }
            return w;
        }

        private static double SafeAspect(TableSheet sh, int c)
        {
            // A photo whose ratio cannot be read still gets a column, at a ratio of 1.5 (e.g. 30
            // mm high gives 45 mm wide), instead of the whole preview failing.
            try { return TableInserter.PhotoAspect(sh, c); } catch { return 1.5; }
        }

        // The table as a paper element, sized in device-independent pixels - a Grid of rows and columns.
        // Where comment rows carry markers, a narrow gutter to the left of the paper shows them at their rows.
        internal static FrameworkElement PaperOf(TableSheet sh, PlacedTable placed,
            System.Func<string, ImageSource> paperImage)
        {
            double[] cw = ColWidthsMm(sh);
            double rowPx = sh.RowMm * PXMM;
            // Text size in pixels from the sheet's text height, with a floor of 4 px: e.g. Th 2.5
            // mm gives 2.5 × 4 × 1.35 = 13.5 px.
            double sizePx = System.Math.Max(4.0, sh.Th * PXMM * 1.35);
            Brush ink = Brushes.Black;

            var g = new Grid { Background = Brushes.White };
            for (int c = 0; c < cw.Length; c++)
                g.ColumnDefinitions.Add(new ColumnDefinition
                    { Width = new GridLength(System.Math.Max(8.0, cw[c] * PXMM)) });
            // At least one column to span, so the title and section rows still get a span of 1
            // when the sheet has no columns.
            int nc = System.Math.Max(1, sh.Cols.Count);

            // Every comment row's marker by its row's key - what the gutter shows at that row.
            var marks = new Dictionary<string, string>(System.StringComparer.Ordinal);
            if (placed != null && placed.Diff != null)
                foreach (var kv in placed.Diff.Marks)
                    if (!marks.ContainsKey(kv.Key)) marks[kv.Key] = kv.Value;
            var gutter = new Grid { Width = 46.0 };

            int rr = 0;
            // Every row is added to the table and the gutter at the same height, so a marker lines
            // up with its row; a row added to one grid only would shift every marker below it.
            System.Action<double> addRow = hh =>
            {
                g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(hh) });
                gutter.RowDefinitions.Add(new RowDefinition { Height = new GridLength(hh) });
            };
            System.Func<string, double, FontWeight, TextAlignment, Border> label = (text, size, weight, align) =>
            {
                var b = new Border { BorderBrush = ink, BorderThickness = new Thickness(0.5), Padding = new Thickness(sh.HMarginMm * PXMM * 0.5, 0, sh.HMarginMm * PXMM * 0.5, 0) };
                b.Child = new TextBlock { Text = text ?? "", FontFamily = new FontFamily("Arial"), FontSize = size, FontWeight = weight,
                    Foreground = ink, TextAlignment = align, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap,
                    HorizontalAlignment = align == TextAlignment.Right ? HorizontalAlignment.Right : (align == TextAlignment.Left ? HorizontalAlignment.Left : HorizontalAlignment.Center) };
                return b;
            };
            System.Action<UIElement, int, int, int> put = (e, row, col, span) =>
            {
                Grid.SetRow(e, row); Grid.SetColumn(e, col); Grid.SetColumnSpan(e, System.Math.Max(1, span));
                g.Children.Add(e);
            };

            // The Title row, across every column.
            addRow(sh.Sc2 ? sh.TitleRowMm * PXMM : rowPx);
            put(label(sh.Title, sizePx * 1.4, FontWeights.Normal, TextAlignment.Center), rr++, 0, nc);
            // The header row.
            addRow(sh.Sc2 ? sh.HeaderRowMm * PXMM : rowPx);
            for (int c = 0; c < sh.Cols.Count; c++)
                put(label(sh.Cols[c].Header, sizePx, FontWeights.Normal, TextAlignment.Center), rr, c, 1);
            rr++;
            // The body - a section as its name on the left across the table, a picture cell as its printed
            // face, a text cell as its text.
            foreach (var r in sh.Rows)
            {
                double hh = sh.Sc2 ? sh.RowHeightMm(r) * PXMM : rowPx;
                addRow(hh);
                if (r.Section)
                {
                    put(label(r.SectionName, sizePx, sh.Sc2 ? System.Windows.FontWeights.Bold : FontWeights.Normal, TextAlignment.Left), rr++, 0, nc);
                    continue;
                }
                for (int c = 0; c < sh.Cols.Count; c++)
                {
                    SheetCol col = sh.Cols[c];
                    // A picture shows only where the row's text for that column is null; a picture
                    // column holding text shows that text instead.
                    if (col.IsPicture && c < r.Texts.Count && r.Texts[c] == null)
                    {
                        put(PictureCell(sh, r, c, cw[c] * PXMM, hh, ink, paperImage), rr, c, 1);
                        continue;
                    }
                    TextAlignment ta = col.Align == CellAlign.Left ? TextAlignment.Left : (col.Align == CellAlign.Right ? TextAlignment.Right : TextAlignment.Center);
                    Border lb = label(c < r.Texts.Count ? r.Texts[c] : "", sizePx, FontWeights.Normal, ta);
                    if (col.IsRtl) ((TextBlock)lb.Child).FlowDirection = System.Windows.FlowDirection.RightToLeft;
                    // The botanical split applies only to a main row in the scientific style; a
                    // sub row keeps plain text.
                    if (sh.Sc2 && col.Botanical && !r.Sub) Botanical((TextBlock)lb.Child, c < r.Texts.Count ? r.Texts[c] : "");
                    put(lb, rr, c, 1);
                }
                string markText;
                // A row with a null key is looked up under the empty key.
                if (marks.TryGetValue(r.Key ?? "", out markText))
                {
                    // The gutter's bit for this comment row: its marker beside an amber vertical bar.
                    var dock = new DockPanel { LastChildFill = false };
                    var bar = new Border { Width = 4, Background = Amber };
                    DockPanel.SetDock(bar, Dock.Right);
                    dock.Children.Add(bar);
                    var tb = new TextBlock
                    {
                        Text = markText, FontSize = 11, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = Amber,
                        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0),
                    };
                    DockPanel.SetDock(tb, Dock.Right);
                    dock.Children.Add(tb);
                    Grid.SetRow(dock, rr);
                    gutter.Children.Add(dock);
                }
                // Advances after a body row whether or not it had a marker, so the table and the
                // gutter keep the same row index.
                rr++;
            }
            // The Total row - the footing of the quantity column.
            if (sh.HasTotal)
            {
                addRow(sh.TotalRowMm() * PXMM);
                int q = sh.QtyCol;
                // The cells are indexed by column, so the cell at QtyCol holds the total shown
                // under Qty.
                List<string> cells = sh.TotalCells();
                // Before Qty one cell crosses every column to its left.
                if (q > 0)
                    put(label("Total", sizePx, FontWeights.Normal, TextAlignment.Right), rr, 0, q);
                put(label(cells[q], sizePx, FontWeights.Normal, TextAlignment.Center), rr, q, 1);
                // The columns after Qty are covered by one empty bordered cell so the Total row's
                // ruling runs the full width.
                if (q < nc - 1) put(label("", sizePx, FontWeights.Normal, TextAlignment.Center), rr, q + 1, nc - 1 - q);
            }

            // The sheet on white paper with a drop shadow; where there are markers, the gutter beside it.
            var lbl = new Border { Background = Brushes.White, Padding = new Thickness(20), Child = g };
            var paper = new Border { Background = Brushes.White,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 10, ShadowDepth = 2, Opacity = 0.5 } };

            // Column 0 holds the gutter and column 1 the paper; with no markers column 0 stays
            // empty and sizes to nothing.
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            if (marks.Count > 0)
            {
                var pad = new Border { Padding = new Thickness(0, 20, 6, 20), Child = gutter };
                row.Children.Add(pad);
            }
            Grid.SetColumn(paper, 1);
            row.Children.Add(paper);
            // The shadowed border and the padded table share column 1, the table drawn over the
            // shadow's white face.
            Grid.SetColumn(lbl, 1);
            row.Children.Add(lbl);
            return row;
        }

        // A row's title cell in italic and roman runs (TableFace.BotanicalRuns).
        private static void Botanical(TextBlock tb, string name)
        {
            // Text is cleared before runs are added; a TextBlock with both Text and Inlines would
            // show the old text along with the runs.
            tb.Text = null;
            tb.Inlines.Clear();
            foreach (KeyValuePair<string, bool> run in TableFace.BotanicalRuns(name ?? ""))
                tb.Inlines.Add(new Run(run.Key) { FontStyle = run.Value ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal });
        }

        // One body cell holding a picture: a symbol through the caller's paper image where one is given,
        // otherwise the cached image, clipped to the cell. A scientific table sizes the picture to its frame;
        // otherwise the picture is padded inside the cell unless the sheet fills its cells.
        private static UIElement PictureCell(TableSheet sh, SheetRow sr, int c, double wPx, double hPx,
            Brush ink, System.Func<string, ImageSource> paperImage)
        {
            Cell cell = c < sr.Cells.Count ? sr.Cells[c] : null;
            ImageSource face = null;
            try
            {
                if (cell != null && !string.IsNullOrEmpty(cell.ImagePath))
                {
                    if (sh.Cols[c].Kind == CellKind.Symbol)
                        face = paperImage != null ? paperImage(cell.ImagePath) : LandscapeSuite.Core.ImageCache.Get(cell.ImagePath, 256);
                    else
                        face = LandscapeSuite.Core.ImageCache.Get(cell.ImagePath, 256);
                }
            }
            catch { face = null; }
            // Where the sheet fills its picture cells, a symbol is shown in its drawn form and without padding.
            bool filled = sh.Look != null && sh.Look.Fit == PictureFit.Fill;
            if (filled && face != null && sh.Cols[c].Kind == CellKind.Symbol) face = PaperImages.Drawn(face);
            // A photo fills its cell and is cropped; any other picture keeps its proportion.
            var im = new Image { Source = face, Stretch = sh.Cols[c].Kind == CellKind.Photo ? Stretch.UniformToFill : Stretch.Uniform };
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(im, System.Windows.Media.BitmapScalingMode.HighQuality);
            if (sh.Sc2)
            {
                // In the scientific style the frame's width follows from its height and the kind's
                // aspect, e.g. 10 mm high at 1.5 gives 40 × 60 px.
                double boxH = sh.FrameHeightMm * PXMM, boxW = boxH * TableSheet.FrameAspect(sh.Cols[c].Kind);
                im.Width = boxW; im.Height = boxH;
                im.HorizontalAlignment = HorizontalAlignment.Center; im.VerticalAlignment = VerticalAlignment.Center;
                return new Border { BorderBrush = ink, BorderThickness = new Thickness(0.5), ClipToBounds = true, Child = im };
            }
            // The padding is 7.5% of the row height on each side, at least 1 px: a 40 px row gets
            // 3 px.
            double margin = filled ? 0.0 : System.Math.Max(1.0, hPx * 0.15 / 2.0);
            return new Border { BorderBrush = ink, BorderThickness = new Thickness(0.5), ClipToBounds = true,
                                Padding = new Thickness(margin), Child = im };
        }
    }
}
