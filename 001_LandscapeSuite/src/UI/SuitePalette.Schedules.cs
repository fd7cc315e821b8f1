using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core.CarParks;
using static LandscapeSuite.Core.ScheduleBuilder;
using CellKind = LandscapeSuite.Core.ScheduleBuilder.CellKind;
using Microsoft.Data.Sqlite;
using Excel = ClosedXML.Excel;
using IOPath = System.IO.Path;
using WinPoint = System.Windows.Point;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette
    {

        private void RefreshSchedulesNow()
        {
            // Clearing the flag first means a deferred rebuild queued by a schedule switch will
            // not run a second time after this full refresh.
            _schedAfterSwitchPending = false;  // explicit rebuild subsumes the deferred switch
            try
            {
                // the built cache is spent so the render reads the world afresh
                _builtOf.Clear();
                // The built cache must be emptied before rendering, or the render would reuse rows
                // built from the previous world.
                RenderAllSchedules();
                UpdateCountSummary();   // the world changed (a wipe, a count, a DXF landing)
                // The keys are copied into a new list because RefreshOpenTable may add or remove
                // entries in _openTables while the loop runs.
                foreach (var t in new System.Collections.Generic.List<ScheduleType>(_openTables.Keys))
                    RefreshOpenTable(t);   // each open table follows the page
            }
            catch { }
        }

        /// <summary>Renders the page.</summary>
        private void RenderAllSchedules() => RenderAllSchedules(false);
        
        
        

        /// <summary>Renders the page; the compact renderer draws it.</summary>
        private void RenderAllSchedules(bool force)
        {
            // The force flag is ignored: every call draws through the compact renderer.
            RenderCompact();
        }

        /// <summary>The settings key that records whether a schedule is open.</summary>
        private static string SchedOpenKey(ScheduleType t) => "sched_open_" + t;
        /// <summary>
        /// A missing setting reads as on, so only an explicit "0" hides a band. Any other stored
        /// value, including "1" or garbage, shows it.
        /// </summary>
        private static string SchedShownKey(ScheduleType t) => "sched_shown_" + t;   // '1' / '0'; absent = on

        /// <summary>Which bands, top down: every schedule not switched off, in order.</summary>
        private List<ScheduleType> VisibleScheduleTypes()
        {
            var o = new List<ScheduleType>();
            // Bands keep the order given by InOrder; switching one off never reorders the others.
            foreach (var t in InOrder())
                if (LandscapeSuite.Data.Db.GetSetting(SchedShownKey(t)) != "0") o.Add(t);
            return o;
        }

        // ---- the bands -------------------------------------------------

        /// <summary>A fresh little grid with the prototype's dressing.</summary>
        private DataGrid NewSchedGrid()
        {
            // Every new grid copies its look from SchedGridProto, so restyling the prototype
            // restyles all bands. Sorting and column reordering stay off whatever the prototype
            // says.
            var p = SchedGridProto;
            var g = new DataGrid
            {
                AutoGenerateColumns = false, IsReadOnly = p.IsReadOnly,
                CanUserReorderColumns = false, CanUserSortColumns = false, CanUserResizeColumns = true,
                SelectionUnit = p.SelectionUnit, SelectionMode = p.SelectionMode,
                Background = p.Background, Foreground = p.Foreground,
                GridLinesVisibility = p.GridLinesVisibility, HeadersVisibility = p.HeadersVisibility,
                RowBackground = p.RowBackground, AlternatingRowBackground = p.AlternatingRowBackground,
                HorizontalGridLinesBrush = p.HorizontalGridLinesBrush,
                VerticalGridLinesBrush = p.VerticalGridLinesBrush,
                BorderBrush = p.BorderBrush, BorderThickness = p.BorderThickness, FontSize = p.FontSize,
                RowHeight = p.RowHeight,
                ColumnHeaderStyle = p.ColumnHeaderStyle, CellStyle = p.CellStyle, RowStyle = p.RowStyle,
                ContextMenu = p.ContextMenu,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 100000   // everything answers to the one scrollbar
            };
            // A resource that fails to copy is skipped, so one bad entry does not stop the grid
            // from being built.
            foreach (var key in p.Resources.Keys)
                try { g.Resources[key] = p.Resources[key]; } catch { }
            // a left click on a BLOCK HEADER band folds or opens that block — the
            // word is a chevron, not a link. Any other left click only remembers
            // which grid took the click.
            g.PreviewMouseLeftButtonDown += (s, e) =>
            {
                try
                {
                    var grid = s as DataGrid;
                    // ContainerFromElement walks up from the clicked element to its row. A click
                    // on a header or on empty space gives null and falls through untouched.
                    var row = System.Windows.Controls.ItemsControl.ContainerFromElement(grid, e.OriginalSource as DependencyObject) as DataGridRow;
                    if ((row != null ? row.Item : null) is IDictionary<string, object> rv
                        && rv.TryGetValue("__sec", out var sec) && sec as string == "1")
                    {
                        // the band is the BLOCK: <name, its qty> preceded by ▾.
                        // Ignore the toggle's own char so clicks anywhere reopen.
                        rv.TryGetValue("__sectext", out var stv);
                        // Both chevron glyphs and spaces are trimmed, so "▶  Paving" and "▼
                        // Paving" give the same fold key, "Paving". Folding and reopening must
                        // agree on this key or a block could never be reopened.
                        var sectext = ((stv as string) ?? "").TrimStart('▶', '▼', ' ');
                        Schedule sch;   // the schedule THIS grid shows
                        // A grid that is not registered in _gridSched returns here without setting
                        // Handled, so the click reaches the grid as normal.
                        if (!_gridSched.TryGetValue(grid, out sch) || sch == null) return;
                        // Handling the event stops the DataGrid from also selecting the band row.
                        e.Handled = true;
                        var st = PaneStateOf(sch.Type);
                        // Remove returns false when the name was not folded, so one line toggles
                        // it: the first click folds and the next opens. Blocks with the same name
                        // fold together.
                        if (!st.Folded.Remove(sectext)) st.Folded.Add(sectext);
                        // Only this schedule's table is rebuilt, so other panes keep their scroll
                        // position and fold state.
                        RefreshOpenTable(sch.Type);
                    }
                }
                catch { }
            };
            // Both a mouse press and keyboard focus record the active grid, so commands that act
            // on "the current grid" work whichever way it was reached.
            g.PreviewMouseDown += (s, e) => _activeGrid = (DataGrid)s;
            g.GotFocus += (s, e) => _activeGrid = (DataGrid)s;
            g.PreviewMouseRightButtonDown += SchedGrid_RightDown;
            g.ContextMenuOpening += SchedGrid_CtxOpening;
            return g;
        }

        // ---- table rendering (WPF grid) -------------------------------

        /// <summary>One schedule's render — kept as the single-schedule entry point.</summary>
        private void RenderSchedule(LandscapeSuite.Core.ScheduleBuilder.Schedule sch)
        {
            _lastSchedule = sch;
            RenderAllSchedules();
        }

        // The cells are plain text.

        private static Style TextCellStyle()
        {
            // The value cells carry 10px of air each side itself.
            var s = new Style(typeof(TextBlock))
            {
                Setters =
                {
                    new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TextBlock.TextWrappingProperty, TextWrapping.NoWrap),
                    new Setter(FrameworkElement.MarginProperty, new Thickness(CellPad, 0, CellPad, 0))
                }
            };
            // The tooltip binds to the TextBlock's own Text, so it always shows exactly what the
            // cell holds, including text the NoWrap setting cuts off.
            s.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new Binding(".")
                { RelativeSource = RelativeSource.Self, Path = new PropertyPath("Text") }));   // the full value, when it is cut
            s.Seal(); return s;
        }
        private static Style PlantsCellStyle()
        {
            // The style is based on TextCellStyle, so it keeps the padding and the full-value
            // tooltip. The amber trigger's tooltip replaces the generic one only when the cell
            // shows "—".
            var s = new Style(typeof(TextBlock), TextCellStyle());
            // The trigger matches the exact text "—". Any other filler text would not turn amber.
            var amber = new Trigger { Property = TextBlock.TextProperty, Value = "—" };
            amber.Setters.Add(new Setter(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0xD3, 0xA0, 0x3F))));
            amber.Setters.Add(new Setter(FrameworkElement.ToolTipProperty,
                "No Plants per m² on its card: counted in m² only. Project Health lists it."));
            s.Triggers.Add(amber);
            s.Seal(); return s;
        }

        // A name cell that reads as the no-item stop is shown in amber.
        private static Style NoItemStopStyle()
        {
            var s = new Style(typeof(TextBlock), TextCellStyle());
            // Only text equal to CarParkTakeoff.NoItemCell turns amber. Ordinary names keep the
            // base style.
            var trg = new Trigger { Property = TextBlock.TextProperty, Value = CarParkTakeoff.NoItemCell };
            trg.Setters.Add(new Setter(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0xD3, 0xA0, 0x3F))));
            s.Triggers.Add(trg);
            s.Seal(); return s;
        }

        /// <summary>
        /// QTY is what the estimator reads fastest in the whole palette — so it is
        /// the loudest cell, in tabular digits. Its movement-sign rides under it,
        /// smaller, in the mark's own ink: the number and how it moved, together.
        /// </summary>
        private static DataTemplate QtyTemplate()
        {
            var dt = new DataTemplate();
            var sp = new FrameworkElementFactory(typeof(StackPanel));
            sp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            sp.SetValue(FrameworkElement.MarginProperty, new Thickness(CellPad, 0, CellPad, 0));
            var t = new FrameworkElementFactory(typeof(TextBlock));
            // The binding path is "qty", so each row dictionary must carry a "qty" key for this
            // column to show a value.
            t.SetBinding(TextBlock.TextProperty, new Binding("qty"));
            t.SetValue(TextBlock.FontFamilyProperty, Hn.NumFont);
            t.SetValue(Typography.NumeralAlignmentProperty, FontNumeralAlignment.Tabular);
            t.SetValue(TextBlock.FontSizeProperty, 12.0);
            t.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            // A fixed line height on both lines keeps the row height the same whether or not the
            // movement line is shown.
            t.SetValue(TextBlock.LineHeightProperty, 15.0);   // the rows do not gap where only one line was tall
            t.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
            sp.AppendChild(t);
            var d = new FrameworkElementFactory(typeof(TextBlock));
            d.SetBinding(TextBlock.TextProperty, new Binding("__delta"));
            d.SetBinding(TextBlock.ForegroundProperty, new Binding("__deltacolor"));
            // Visibility is bound per row, so the movement line takes no space when __deltavis is
            // Collapsed.
            d.SetBinding(TextBlock.VisibilityProperty, new Binding("__deltavis"));
            d.SetValue(TextBlock.FontFamilyProperty, Hn.NumFont);
            d.SetValue(Typography.NumeralAlignmentProperty, FontNumeralAlignment.Tabular);
            d.SetValue(TextBlock.FontSizeProperty, 10.5);
            d.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            d.SetValue(TextBlock.LineHeightProperty, 14.0);
            d.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
            sp.AppendChild(d);
            dt.VisualTree = sp;
            return dt;
        }

        /// <summary>
        /// The CODE cell: a Δ mark on a row whose code the baseline changed,
        /// then the code itself.
        /// </summary>
        private System.Windows.DataTemplate CodeTemplate()
        {
            var dt = new DataTemplate();
            var sp = new FrameworkElementFactory(typeof(StackPanel));
            sp.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            sp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            sp.SetValue(FrameworkElement.MarginProperty, new Thickness(CellPad, 0, CellPad, 0));

            // the Δ mark: only on a row the baseline changed. Colour is the verdict's ink.
            var ch = new FrameworkElementFactory(typeof(TextBlock));
            ch.SetBinding(TextBlock.TextProperty, new Binding("__cmark"));
            ch.SetBinding(FrameworkElement.ToolTipProperty, new Binding("__ctip"));
            ch.SetValue(TextBlock.ForegroundProperty, DeltaChip.Brush("code"));
            ch.SetValue(TextBlock.FontSizeProperty, 11.0);
            ch.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            ch.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 3, 0));
            ch.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
            // The handler is attached through the factory, so every generated Δ mark gets it. Rows
            // with an empty __cmark draw nothing to click.
            ch.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler(SchedGridCodeDelta_Down));
            sp.AppendChild(ch);

            var code = new FrameworkElementFactory(typeof(TextBlock));
            code.SetBinding(TextBlock.TextProperty, new Binding("code"));
            code.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Consolas"));
            code.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0xB0, 0xB0, 0xB0)));
            sp.AppendChild(code);
            dt.VisualTree = sp;
            return dt;
        }

        private void RenderScheduleInto(DataGrid SchedGrid, LandscapeSuite.Core.ScheduleBuilder.Schedule sch)
        {
            // The header case is written into the schedule before any Head call below, so column
            // headers and cell text use the same case.
            sch.HeaderCase = _schedCase;   // the one place the shape reaches the screen
            SchedGrid.Columns.Clear();
            // Code deltas are read before any row is built, because CodeDeltaOf below must see
            // this render's edits.
            ReadCodeDeltas();   // CODE edits folded in before ANY row is written — the data is the document
            // comboable is fixed at false, so the option lists, combo columns and attribute fields
            // below are never built here.
            bool comboable = false;
            // attrKeys is a set copy of SchedAttrKeys, used for fast lookup while the columns are
            // built.
            var attrKeys = new HashSet<string>(SchedAttrKeys);
            List<SchedOption> appChoices = null, finChoices = null, patChoices = null;
            if (comboable)
            {
                appChoices = LandscapeSuite.Data.Db.GetApplications()
                    .Select(a => new SchedOption { Text = a }).ToList();
                finChoices = LandscapeSuite.Data.Db.GetFinishes()
                    .Select(f => new SchedOption { Text = f.Name, Thumb = ThumbFor(FinishRenderer.EnsureThumb(f)) }).ToList();
                patChoices = LandscapeSuite.Data.Db.GetLayingPatterns()
                    .Select(p => new SchedOption { Text = p.Name, Thumb = ThumbFor(PatternRenderer.EnsureThumb(p)) }).ToList();
            }
            // The columns follow sch.Columns in order. Each row dictionary below fills exactly
            // these keys.
            foreach (var c in sch.Columns)
            {
                var header = LandscapeSuite.Core.ScheduleBuilder.Head(c.Header, _schedCase);
                DataGridColumn col;
                if (comboable && attrKeys.Contains(c.Key))
                {
                    col = MakeComboColumn(c.Key, header);
                }
                else if (c.Kind != CellKind.Text)
                {
                    var dt = new DataTemplate();
                    var brd = new FrameworkElementFactory(typeof(Border));
                    // The image cell is 70 by 62 with uniform stretch, so thumbnails of any aspect
                    // fit inside without cropping.
                    brd.SetValue(FrameworkElement.WidthProperty, 70.0);
                    brd.SetValue(FrameworkElement.HeightProperty, 62.0);
                    brd.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0x1F, 0x1F, 0x1F)));
                    brd.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(0x21, 0x21, 0x21)));
                    brd.SetValue(Border.BorderThicknessProperty, new Thickness(1));
                    brd.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                    var img = new FrameworkElementFactory(typeof(System.Windows.Controls.Image));
                    img.SetBinding(System.Windows.Controls.Image.SourceProperty, new Binding(c.Key));
                    img.SetValue(System.Windows.Controls.Image.StretchProperty, Stretch.Uniform);
                    img.SetValue(FrameworkElement.MarginProperty, new Thickness(1));
                    img.SetValue(FrameworkElement.HeightProperty, SchedImageCell);
                    img.SetValue(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.HighQuality);
                    brd.AppendChild(img);
                    dt.VisualTree = brd;
                    col = new DataGridTemplateColumn { Header = header, CellTemplate = dt, Width = SchedImageCol };
                }
                else if (c.Key == "qty")
                {
                    col = new DataGridTemplateColumn
                    {
                        Header = header,
                        CellTemplate = QtyTemplate(),
                        Width = DataGridLength.Auto,
                        MinWidth = 64
                    };
                }
                else if (c.Key == "code")
                {
                    // Width is Auto with a minimum of 64, so the Δ mark plus a short code fit
                    // without clipping.
                    col = new DataGridTemplateColumn { Header = header, CellTemplate = CodeTemplate(), Width = DataGridLength.Auto, MinWidth = 64 };
                }
                else
                {
                    col = new DataGridTextColumn
                    {
                        Header = header,
                        Binding = new Binding(c.Key),
                        Width = DataGridLength.Auto,
                        MinWidth = 54,
                        ElementStyle = c.Key == "plants" ? PlantsCellStyle()
                                     : c.Key == "name"   ? NoItemStopStyle()
                                     : TextCellStyle()
                    };
                }
                // Each column is mapped back to its schedule key, because the header text changes
                // with the case setting and cannot identify the column.
                _schedColKey[col] = c.Key;   // the column's identity, for widths + context menu
                SchedGrid.Columns.Add(col);
            }

            var expandos = new List<ExpandoObject>();
            // PaneRows returns the rows after folding. first and finnedRows feed the find strip,
            // which is painted before the rows are bound.
            var painted = PaneRows(sch, true, out int first, out int finnedRows);   // and this pane's find matches, marked
            PaintFindStrip(sch, first, finnedRows);
            var blocks = CountBlocks();
            foreach (var row in painted)
            {
                var ex = new ExpandoObject();
                var d = (IDictionary<string, object>)ex;
                if (row is PaneBand band)
                {
                    // Band rows blank every column: "" for text, null for images. This keeps every
                    // binding path present, so none fails.
                    foreach (var c in sch.Columns) d[c.Key] = c.Kind == CellKind.Text ? "" : (object)null;
                    d["__block"] = ""; d["__struct"] = "1"; d["__sec"] = "1";
                    // The chevron shows the current fold state. The click handler trims it off
                    // again to get the fold key.
                    d["__sectext"] = (band.Folded ? "▶  " : "▼  ") + band.Name;
                    d["__seccount"] = band.Tally;
                    if (comboable) HideRowCombos(d);
                    expandos.Add(ex);
                    continue;
                }
                var cells = (IDictionary<string, LandscapeSuite.Core.ScheduleBuilder.Cell>)row;
                if (cells.ContainsKey("__subline"))
                {
                    // library context under a catalog block's header — words only, never
                    // a value, so it cannot be misread for one.
                    foreach (var c in sch.Columns)
                    {
                        cells.TryGetValue(c.Key, out var v);
                        // A subline only fills its text columns, and a missing cell becomes "".
                        // Images stay null, so no picture appears under a header.
                        d[c.Key] = c.Kind == CellKind.Text ? (v == null ? "" : v.Text ?? "") : (object)null;
                    }
                    d["__block"] = ""; d["__variant"] = ""; d["__struct"] = "1"; d["__sec"] = "0"; d["__mark"] = ""; d["__delta"] = ""; d["__deltavis"] = Visibility.Collapsed; d["__cmark"] = "";
                    if (comboable) HideRowCombos(d);
                    expandos.Add(ex);
                    continue;
                }
                if (cells.ContainsKey("__header"))
                {
                    foreach (var c in sch.Columns)
                        d[c.Key] = c.Kind == CellKind.Text ? LandscapeSuite.Core.ScheduleBuilder.Head(c.Header, _schedCase) : (object)null;
                    d["__block"] = ""; d["__struct"] = "1";
                    if (comboable) HideRowCombos(d);
                    expandos.Add(ex);
                    continue;
                }
                foreach (var c in sch.Columns)
                {
                    cells.TryGetValue(c.Key, out var cell);
                    // A screen-sized image is preferred. The full image path is used only when no
                    // screen path is set.
                    d[c.Key] = cell != null && cell.IsImage
                        ? (object)LoadThumb(cell.ScreenImagePath ?? cell.ImagePath)
                        : LandscapeSuite.Core.ScheduleBuilder.Head(cell != null ? cell.Text : "", _schedCase);
                }
                // A row without __block gets "", so the lookups on it below never see null.
                d["__block"] = cells.TryGetValue("__block", out var blk) ? blk.Text : "";
                d["__variant"] = cells.TryGetValue("__variant", out var var_) ? var_.Text : "";
                d["__sec"] = "0";
                // the mark names what MOVED, not merely what is new: the row's own
                // key and value are checked against the baseline.
                var key = RowKey(cells, sch.Type);
                // A missing or null qty cell counts as "". DeltaText gets that empty string, never
                // null.
                var rqty = cells.TryGetValue("qty", out var qc) && qc != null ? qc.Text ?? "" : "";
                var rval = RowValue(cells);
                var m = MarkFor(key, rval);
                // Only Changed and Added set a mark. Every other verdict leaves "" and no mark is
                // drawn.
                d["__mark"] = m == Mark.Changed ? "chg" : m == Mark.Added ? "new" : "";
                // the MOVEMENT under the qty, beside the mark: the number and how it
                // relates to the last import, together.
                var delta = DeltaText(key, rqty, m, cells, sch);
                d["__delta"] = delta;
                d["__deltacolor"] = MarkInk;
                d["__rkey"] = key;
                // An empty or null delta collapses the line, so unmoved rows keep a single line.
                d["__deltavis"] = string.IsNullOrEmpty(delta) ? Visibility.Collapsed : Visibility.Visible;
                // The code delta is looked up by the row's block name. A row with no block passes
                // "".
                var cd = CodeDeltaOf(d["__block"] as string ?? "");
                d["__cmark"] = cd == null ? "" : "Δ";   // bright: the verdict's ink
                // Tip and key are null when there is no delta, so the Δ mark stays empty and has
                // no tooltip.
                d["__ctip"] = cd == null ? null : DeltaChip.Tip(cd);
                d["__ckey"] = cd == null ? null : cd.Key;
                if (comboable)
                {
                    d["__attrvis"] = Visibility.Visible;
                    string blockName = d["__block"] as string ?? "";
                    var def = blocks.FirstOrDefault(
                        b => string.Equals(LandscapeSuite.Core.CountEngine.KeyOf(b), blockName, StringComparison.OrdinalIgnoreCase));
                    foreach (var attrKey in SchedAttrKeys)
                    {
                        cells.TryGetValue(attrKey, out var cur_);
                        var cur = cur_ == null ? "" : cur_.Text ?? "";
                        d["__orig_" + attrKey] = cur;   // baseline, for Reset + the modified marker
                        d["__var_" + attrKey] = cur;    // the displayed selection
                        // the option list: the category's own choices (thumbnailed where
                        // the library has a preview); a blank or unknown attribute still
                        // shows every known choice — never a dead dropdown.
                        List<SchedOption> optList;
                        if (attrKey == "application") optList = new List<SchedOption>(appChoices);
                        else if (attrKey == "finish") optList = new List<SchedOption>(finChoices);
                        else if (attrKey == "laying_pattern") optList = new List<SchedOption>(patChoices);
                        else
                            optList = def == null ? new List<SchedOption>()
                                : LandscapeSuite.Data.Db.GetBlockSizes(def.Id)
                                    .Select(sz => sz.Label).Where(x => !string.IsNullOrWhiteSpace(x))
                                    .Select(l => new SchedOption { Text = l }).ToList();
                        // A current value missing from the list is put at the top, so the combo
                        // can still show the existing selection. The match is case-sensitive.
                        if (!string.IsNullOrEmpty(cur) && !optList.Any(o => string.Equals(o.Text, cur, StringComparison.Ordinal)))
                            optList.Insert(0, new SchedOption { Text = cur });
                        d[attrKey + "__opts"] = optList;
                    }
                }
                expandos.Add(ex);
            }

            // The grid binds to a fresh list on each render. It does not edit the old rows in
            // place.
            SchedGrid.ItemsSource = expandos;
        }

        /// <summary>
        /// Header and section rows carry no selection and no baseline — the marker
        /// must never draw on them, and the option lists stay empty so a section row
        /// can never open a dropdown.
        /// </summary>
        private void HideRowCombos(IDictionary<string, object> d)
        {
            // Rows that are not data rows get the same keys as data rows, with empty values. Every
            // binding stays valid, and the combos stay hidden.
            d["__attrvis"] = Visibility.Collapsed;
            foreach (var key in SchedAttrKeys)
            {
                d["__orig_" + key] = "";
                d["__var_" + key] = "";
                d[key + "__opts"] = new List<SchedOption>();
            }
        }

        /// <summary>
        /// A column whose cell template is the per-column XAML resource for its key.
        /// </summary>
        private DataGridColumn MakeComboColumn(string key, string header)
        {
            // If no "SchedCol_" + key resource exists, the template is null and the column shows
            // nothing in its cells.
            var tpl = TryFindResource("SchedCol_" + key) as DataTemplate;   // per-column XAML template
            var col = new DataGridTemplateColumn { Header = header, CellTemplate = tpl, Width = DataGridLength.Auto };
            // This sets the same mapping that RenderScheduleInto also sets after building the
            // column.
            _schedColKey[col] = key;
            return col;
        }
    }
}
