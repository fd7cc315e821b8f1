/*
 * Builds the sizes part of the assembler window: a table listing every size of the piece and a
 * panel for editing the picked one. Every edit follows one pattern: copy the size's Spec, change
 * the copy, check it with FurnitureShapes.Validate, and replace z.Spec only when the returned
 * message is empty. Otherwise Refuse shows the reason and the old value stays. After a good edit,
 * Changed("sizes") is called, and then either Render(false) rebuilds the window or the delegates
 * added to _liveRows re-read the size to refresh labels in place. The picked size is the one at
 * _sel, which row clicks set and DeleteSize keeps in range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    public partial class AssemblerWindow
    {
        /// <summary>
        /// Builds the panel for the picked size from top to bottom: a title bar, a table of fields
        /// chosen by the shape kind, height, seat height and the start's own number, the seat side
        /// options, and, in Advanced mode, weight and fixing. Below the table come the computed
        /// box, a warning for a seat shape with no seats, and the notes box.
        /// </summary>
        private UIElement PickedGroup()
        {
            var z = Sel();
            var group = new StackPanel();
            // Title bar of the picked size, with a hint of what Advanced adds.
            var head = new System.Windows.Controls.DockPanel { Height = 24, LastChildFill = true };
            // The hint is empty when Advanced is on, because the Weight and Fixing rows are then
            // shown.
            var adv = new System.Windows.Controls.TextBlock { Text = Advanced ? "" : "Advanced adds Weight · Fixing", FontSize = 11, Foreground = B("HnInk3"), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // The hint is docked right before the title is added, so that the title, as the last
            // child with LastChildFill, takes the remaining width and trims with an ellipsis.
            System.Windows.Controls.DockPanel.SetDock(adv, System.Windows.Controls.Dock.Right);
            head.Children.Add(adv);
            var title = new System.Windows.Controls.TextBlock { Text = "The Picked Size · " + FurnitureAssembler.Label(z, ShelfName()), FontSize = 11.5, FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = B("HnInk"), VerticalAlignment = System.Windows.VerticalAlignment.Center, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis };
            // The title names the size's own label and follows it as the numbers change.
            _liveRows.Add(delegate { title.Text = "The Picked Size · " + FurnitureAssembler.Label(z, ShelfName()); });
            head.Children.Add(title);
            var bar = new Border { Background = B("HnHeader"), BorderBrush = B("HnEdge"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(8, 0, 8, 0), Child = head }; SetG(bar, "picked");
            group.Children.Add(bar);

            var tab = Table();
            ShapeRow(tab);
            var shape = FurnitureShapes.Find(z.Spec.Kind);
            // The "irr" shape is edited as a typed list of points and seat edges rather than as
            // named fields.
            if (shape != null && shape.Id == "irr")
            {
                // A freehand shape takes its points typed here or picked from a polyline.
                var pts = Box(FurnitureShapes.PointsText(z.Spec.Points, _unit), 0, null);
                pts.TextWrapping = TextWrapping.Wrap;
                // The apply step parses the text, puts the points on a copy of the spec, trims its
                // seat edges and validates it. Returning "" tells CommitText the edit was taken,
                // and CommitText then shows the text rebuilt by the second delegate.
                CommitText(pts, "pts", delegate(string raw)
                {
                    List<ShapePt> ps; string bad;
                    if (!FurnitureShapes.ParsePoints(raw, _unit, out ps, out bad)) return bad;
                    var cand = z.Spec.Copy(); cand.Points = ps;
                    // Seat edge numbers above the new point count are dropped before validating.
                    // For example, with 4 points an edge 4 stays and an edge 5 goes.
                    cand.SeatEdges.RemoveAll(delegate (int e) { return e > ps.Count; });
                    bad = FurnitureShapes.Validate(cand);
                    if (bad.Length > 0) return bad;
                    z.Spec = cand;
                    return "";
                }, delegate { return FurnitureShapes.PointsText(z.Spec.Points, _unit); });
                Row(tab, "pts", "Points  ·  " + _unit, pts);

                // The edges are joined with invariant culture, for example "1, 3", so the shown
                // text parses back the same in any locale.
                var edges = Box(string.Join(", ", z.Spec.SeatEdges.Select(delegate (int x) { return x.ToString(CultureInfo.InvariantCulture); }).ToArray()), 120, null);
                // If ParseEdges fails, its message is returned as the refusal and CommitText puts
                // back the last accepted text.
                CommitText(edges, "edges", delegate(string raw)
                {
                    List<int> es; string bad;
                    if (!FurnitureShapes.ParseEdges(raw, out es, out bad)) return bad;
                    var cand = z.Spec.Copy(); cand.SeatEdges = es;
                    bad = FurnitureShapes.Validate(cand);
                    if (bad.Length > 0) return bad;
                    z.Spec = cand;
                    return "";
                }, delegate { return string.Join(", ", z.Spec.SeatEdges.Select(delegate (int x) { return x.ToString(CultureInfo.InvariantCulture); }).ToArray()); });
                // The seat edges and the picker share one cell.
                var pick = Opt("Pick in the Drawing…", false, delegate { PickPolyline(z); });
                SetG(pick, "pts");
                Row(tab, "edges", "Seat Edges", Line(edges, pick));
            }
            else if (shape != null)
            {
                foreach (var f in shape.Fields)
                {
                    // Count fields show no unit, angle fields show degrees, and all other fields
                    // show the drawing unit in _unit.
                    string unit = f.Count ? "" : (f.Angle ? "°" : _unit);
                    string tag = TagFor();
                    var line = NumLine(z, f.Key, f.Key, unit, tag);
                    // G also takes the seat length, marked with L.
                    if (f.Key == "G") line = Line(line, new TextBlock { Text = "or the seat length with L (4276L)", FontSize = 10.5, Foreground = B("HnInk3"), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) });
                    Row(tab, f.Key, f.Label, line);
                }
            }
            // A height of zero or less gets the "fill" tag instead of TagFor().
            Row(tab, "H", "Height", NumLine(z, "H", "H", _unit, z.HeightMm > 0 ? TagFor() : "fill"));

            var start = Start();
            // The seat height row appears only when the start has seats, and it uses the same
            // "fill" rule as the height.
            if (start.Seats) Row(tab, "SH", "Seat Height", NumLine(z, "SH", "SH", _unit, z.SeatHeightMm > 0 ? TagFor() : "fill"));
            // The start's own number row uses the key "cap" for the "bin" start and "bikes" for
            // any other start, both as the row key and as the field NumBox edits.
            if (start.OwnLabel.Length > 0)
                Row(tab, start.Id == "bin" ? "cap" : "bikes",
                    start.OwnLabel,
                    Line(NumBox(z, "own", start.Id == "bin" ? "cap" : "bikes", 80), new TextBlock { Text = start.OwnUnit, FontSize = 11, Foreground = B("HnInk3"), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) },
                         StateTag(TagFor()), new TextBlock { Text = "this shelf's own number", FontSize = 10.5, Foreground = B("HnInk3"), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) }));

            // The seat side: one option per side the shape offers, then the seats it gives.
            var sides = new WrapPanel();
            if (shape != null) foreach (var sd in shape.Seats)
            {
                // The side is copied into a loop-local so that each option's delegate captures its
                // own side.
                string sdv = sd;
                // An option starts out chosen when it matches the spec's current seat side,
                // ignoring case.
                var sb = Opt(sdv, string.Equals(sdv, z.Spec.Seat, StringComparison.OrdinalIgnoreCase), delegate { PickSeat(sdv); });
                SetG(sb, "seat");
                sides.Children.Add(sb);
            }
            var sline = new TextBlock { Text = FurnitureAssembler.SeatLine(z), FontSize = 10.5, Foreground = B("HnInk3"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0), TextWrapping = TextWrapping.Wrap };
            // The seat line is re-read from the size whenever the _liveRows delegates run.
            _liveRows.Add(delegate { sline.Text = FurnitureAssembler.SeatLine(z); });
            sides.Children.Add(sline);
            Row(tab, "seat", "Seat Side", sides);

            if (Advanced)
            {
                // The weight is stored as typed, with no parsing. It is tagged "fill" while it is
                // empty or whitespace.
                Row(tab, "wt", "Weight", Line(Box(z.Weight, 100, delegate(string v) { z.Weight = v; Changed("sizes"); }),
                    StateTag(string.IsNullOrWhiteSpace(z.Weight) ? "fill" : TagFor())));
                var fix = new WrapPanel();
                foreach (var fxv in Fixings)
                {
                    string fxx = fxv;
                    // Choosing a fixing rebuilds the window with Render(false), so the new choice
                    // shows as selected.
                    fix.Children.Add(Opt(fxx, string.Equals(z.Fixing, fxx, StringComparison.OrdinalIgnoreCase), delegate
                        { z.Fixing = fxx; Changed("sizes"); Render(false); Guide("fix"); }));
                }
                Row(tab, "fix", "Fixing", fix);
            }
            group.Children.Add(new Border { Margin = new Thickness(6, 6, 6, 0), Child = tab });

            if (Advanced)
            {
                // _compBox is kept in a field so that PaintComputed can refill it later without
                // rebuilding the whole panel.
                _compBox = new StackPanel { Margin = new Thickness(6, 4, 6, 0) };
                group.Children.Add(_compBox);
                PaintComputed();
            }

            // A seat shape with no seat side seats nobody: said here while the numbers are on screen.
            var gm = FurnitureShapes.Geometry(z.Spec);
            // The warning is shown only for the "seat" start when the geometry counts zero seats.
            if (start.Id == "seat" && gm.Seats == 0)
                group.Children.Add(new TextBlock { Text = "A seat with no seat side seats no one: the schedule's Seats column stays blank for it.",
                    FontSize = 11, Foreground = B("HnAmber"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 4, 8, 6) });

            // DrawingBlock also assigns _notesBox, so PaintNotes fills whichever box was built
            // last.
            _notesBox = new StackPanel { Margin = new Thickness(8, 6, 8, 7) };
            group.Children.Add(_notesBox);
            PaintNotes();

            return new Border { Background = B("HnPanel"), BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 8), Child = group };
        }

        /// <summary>
        /// Hands input to the AutoCAD editor while FurniturePolyline.Read runs. Read returns error
        /// text, and the points themselves arrive through FurnitureShapes.PickedPoints. If they are
        /// accepted, they replace the size's points.
        /// </summary>
        private void PickPolyline(AsmSize z)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // The last argument to Refuse is false for each failure here and true only for the
            // closing success message.
            if (doc == null) { Refuse("No drawing is open to pick from.", "pts", false); return; }
            string bad; var before = FurnitureShapes.PickedPoints;
            // The editor takes the input while the polyline is picked.
            using (doc.Editor.StartUserInteraction(this))
            {
                bad = FurniturePolyline.Read(doc);
            }
            var got = FurnitureShapes.PickedPoints;
            // A pick counts only if PickedPoints is non-null and is a different reference from the
            // one held before the read, so a stale earlier pick is never taken again.
            if (got == null || got == before) { Refuse(string.IsNullOrEmpty(bad) ? "Nothing was read." : bad, "pts", false); return; }
            var cand = z.Spec.Copy();
            // The points are copied into a new list so that the spec does not share the list held
            // in PickedPoints.
            cand.Points = new List<ShapePt>(got);
            // Seat edges are trimmed the same way as for typed points, dropping any number above
            // the new corner count.
            cand.SeatEdges.RemoveAll(delegate (int e) { return e > got.Count; });
            var ok = FurnitureShapes.Validate(cand);
            if (ok.Length > 0) { Refuse(ok, "pts", false); return; }
            z.Spec = cand; Changed("sizes"); Render(false);
            Refuse("Took " + got.Count + " corners from " + (FurnitureShapes.PickedFrom ?? "the polyline") + ". Name its seat edges.", "pts", true);
        }

        /// <summary>
        /// Wires a text box so that an edit is applied when focus leaves the box or Return is
        /// pressed. The variable good holds the last accepted text. The apply delegate returns ""
        /// to accept the edit or a message to refuse it. On refusal the box reverts to good. On
        /// success the box shows shown(), and good is updated so that committing the same text
        /// again does nothing.
        /// </summary>
        private void CommitText(TextBox tb, string gkey, Func<string, string> apply, Func<string> shown)
        {
            string good = tb.Text;
            Action commit = delegate
            {
                string raw = (tb.Text ?? "").Trim();
                // The trimmed text equal to the last accepted text means no edit, so leaving the
                // box without typing is silent.
                if (raw == good) return;
                string bad = apply(raw);
                if (bad.Length > 0) { tb.Text = good; Refuse(bad + " Put back.", gkey, false); return; }
                // The canonical text from shown() replaces what was typed. For example, points
                // retyped with extra spaces come back in the formatter's own form.
                good = shown(); tb.Text = good; Changed("sizes"); Live(); Guide(gkey);
            };
            tb.LostFocus += delegate { commit(); };
            tb.KeyDown += delegate(object s, KeyEventArgs e)
            { if (e.Key == Key.Return && !tb.AcceptsReturn) { commit(); e.Handled = true; } };
            SetG(tb, gkey);
        }
        // The shape view in true proportion, with the notes under it.
        private void DrawingBlock(StackPanel group, AsmSize z)
        {
            // The view is 190 high with a 1-pixel border, which PaintBig relies on for its drawing
            // size.
            _bigPv = new Border { Height = 190, Margin = new Thickness(6, 0, 6, 0), BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1) };
            SetG(_bigPv, "view");
            // It draws once it has a width, and again on every resize.
            _bigPv.SizeChanged += delegate { PaintBig(); };
            group.Children.Add(_bigPv);

            _notesBox = new StackPanel { Margin = new Thickness(6, 4, 6, 6) };
            group.Children.Add(_notesBox);
            PaintNotes();
        }

        private void PaintBig()
        {
            // Painting is skipped while the view is narrower than 40 pixels, as it is before the
            // first layout when ActualWidth is 0.
            if (_bigPv == null || _bigPv.ActualWidth < 40) return;
            var g = FurnitureShapes.Geometry(Sel().Spec);
            var stk = new Grid();
            // The drawing gets the width minus 2 and a height of 188, which is 190 less the
            // 1-pixel border on each side.
            stk.Children.Add(MadeShapeView.Draw(this, g, _bigPv.ActualWidth - 2, 188, 0, 56, 2.4, true, _unit));
            stk.Children.Add(new TextBlock { Text = "true proportion · shown in " + _unit, FontSize = 9, Foreground = B("HnInk3"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(0, 3, 6, 0) });
            // The key to the drawing and the size of its box.
            if (!g.Empty) stk.Children.Add(new TextBlock { Text = "amber: the seat edge  ·  +: the insertion point  ·  its box " + MadeUnits.SetIn(_unit, g.W, g.H),
                FontSize = 9.5, Foreground = B("HnInk3"), VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Margin = new Thickness(6, 0, 0, 2) });
            // Each paint replaces the whole child, so repeated resizes do not stack drawings.
            _bigPv.Child = stk;
        }

        /// <summary>
        /// Refills the notes box for the picked size. Unusual-shape notes come first; then, unless
        /// the user kept this size, a twin from the library is looked up and offered with Open It
        /// and Keep Mine.
        /// </summary>
        private void PaintNotes()
        {
            if (_notesBox == null) return;
            _notesBox.Children.Clear();
            var sel = Sel();
            foreach (var note in FurnitureShapes.Unusual(sel.Spec, sel.SeatHeightMm))
                _notesBox.Children.Add(new TextBlock { Text = note, FontSize = 11, Foreground = B("HnAmber"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) });
            // Sizes in _keepMine skip the twin search entirely. They are matched by the size's
            // Key.
            if (_keepMine.Contains(sel.Key)) return;
            // A size matching another library piece is said, with a way to open that
            // piece or to keep this one.
            ReadLibrary();
            // The id of _def is passed, or null when no piece is being edited.
            var twin = FurnitureAssembler.TwinOf(sel.Spec, _twins, _def == null ? null : _def.Id);
            if (twin == null) return;
            var line = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
            SetG(line, "twin");
            line.Children.Add(new TextBlock { Text = "A twin is in the library: " + twin.PieceName + " " + twin.Label + (String.IsNullOrEmpty(twin.Maker) ? "" : " (" + twin.Maker + ")") + " has this shape and these numbers.",
                FontSize = 11, Foreground = B("HnAmber"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0) });
            line.Children.Add(Opt("Open It", false, delegate { OpenTwin(twin); }, false));
            // The key is added before repainting, so the repaint returns at the _keepMine check
            // and the twin line disappears.
            line.Children.Add(Opt("Keep Mine", false, delegate { _keepMine.Add(sel.Key); PaintNotes(); GuideLine.Text = "Kept as yours. The twin is not said again for this size."; }, false));
            _notesBox.Children.Add(line);
        }

        /// <summary>
        /// Finds the twin by PieceId among all library blocks and opens its card. A missing piece
        /// is refused, and any exception is noted and shown with its message.
        /// </summary>
        private void OpenTwin(AsmTwin t)
        {
            try
            {
                var def = Db.GetAllBlocks().FirstOrDefault(delegate (BlockDef b) { return b != null && b.Id == t.PieceId; });
                if (def == null) { Refuse("The twin is no longer in the library.", "twin", false); return; }
                new LibraryCardWindow(def, _cats).Show();
            }
            catch (Exception ex) { Fault.Note("AssemblerWindow — the twin did not open", ex); Refuse("The twin did not open: " + ex.Message, "twin", false); }
        }

        /// <summary>
        /// Sets the seat side on a copy of the spec. If validation fails, the message names the
        /// side that stays, taken from before the change.
        /// </summary>
        private void PickSeat(string seat)
        {
            var z = Sel();
            string was = z.Spec.Seat;
            var cand = z.Spec.Copy();
            cand.Seat = seat;
            string bad = FurnitureShapes.Validate(cand);
            if (bad.Length > 0) { Refuse(bad + " The seat side stays " + was + ".", "seat", false); return; }
            // Render(false) rebuilds the panel, so the chosen side option and the seat counts
            // update together.
            z.Spec = cand; Changed("sizes"); Render(false);
            Tell("<b>Seat Side: " + seat + ".</b> " + FurnitureAssembler.SeatLine(z) + ". It decides the seats counted and which way the piece faces when placed.", "seat");
        }

        /// <summary>
        /// Refills the computed box with one row per computed value. When Advanced is off, only the
        /// Seats and Seat Edge rows are kept. A size without a shape gets a single line giving the
        /// geometry's note.
        /// </summary>
        private void PaintComputed()
        {
            if (_compBox == null) return;
            _compBox.Children.Clear();
            var z = Sel();
            var g = FurnitureShapes.Geometry(z.Spec);
            var t = Table();
            if (g.Empty) { _compBox.Children.Add(AdvLine("Nothing to work out until the size has a shape: " + g.Note)); return; }
            foreach (var c in FurnitureShapes.ComputedOf(z.Spec, g))
            {
                if (!Advanced && c.Name != "Seats" && c.Name != "Seat Edge") continue;
                var col = new StackPanel();
                col.Children.Add(Line(new TextBlock { Text = c.Value, FontSize = c.Name == "Seats" ? 13 : 12, FontWeight = c.Name == "Seats" ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
                    Foreground = B("HnInk"), VerticalAlignment = System.Windows.VerticalAlignment.Center }, StateTag("comp")));
                // Rows whose value comes from the user's own input are coloured amber; the rest
                // are grey.
                col.Children.Add(new TextBlock { Text = c.How + "  ·  " + c.Source, FontSize = 10.5, Foreground = c.Yours ? B("HnAmber") : B("HnInk3"), TextWrapping = TextWrapping.Wrap });
                Row(t, c.Name == "Seats" ? "seats" : "comp", c.Name, col);
            }
            _compBox.Children.Add(t);
        }

        private void SizesScreen(StackPanel group)
        {
            var grid = new Grid { Background = B("HnSunken"), Margin = new Thickness(6, 0, 6, 0) };
            // Five columns, the last for the remove button of every row.
            foreach (double w in new double[] { 82, 0, 90, 56 })
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = w == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(w) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            int col = 0;
            Action<string> head = delegate(string t)
            {
                var h = new TextBlock { Text = t, FontSize = 10.5, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = B("HnInk2"), Margin = new Thickness(4, 3, 4, 3) };
                // Each header call takes the next column, so the five head calls below must stay
                // in column order.
                Grid.SetColumn(h, col++);
                grid.Children.Add(h);
            };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            head("");
            head("Size · " + _unit);
            head("Shape");
            head("Seats");
            head("");
            for (int i = 0; i < _sizes.Count; i++)
            {
                var z = _sizes[i];
                // The index is copied so that the click and remove delegates of each row keep
                // their own row.
                int at = i;
                // Row 0 is the header, so the first size goes in row 1.
                int r = grid.RowDefinitions.Count;
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                bool hot = (i == _sel);
                var row = new Border { Background = hot ? B("HnRowHot") : System.Windows.Media.Brushes.Transparent,
                    BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1), Cursor = System.Windows.Input.Cursors.Hand };
                // The row border spans all columns and is added before the cells, so the cells
                // draw over its background.
                Grid.SetRow(row, r); Grid.SetColumnSpan(row, grid.ColumnDefinitions.Count);
                // Clicking a row makes it the picked size and rebuilds the window.
                row.MouseLeftButtonDown += delegate(object s, System.Windows.Input.MouseButtonEventArgs e)
                    { _sel = at; Render(false); Guide("sizes"); };
                SetG(row, "sizes");
                grid.Children.Add(row);

                int c = 0;
                // The column counter c starts at 0 for each row, and each add call places the next
                // cell.
                Action<UIElement> add = delegate(UIElement el)
                {
                    var fe = el as FrameworkElement;
                    if (fe != null) { fe.Margin = new Thickness(4, 2, 4, 2); fe.VerticalAlignment = System.Windows.VerticalAlignment.Center; SetG(fe, "sizes"); }
                    Grid.SetRow(el, r); Grid.SetColumn(el, c++);
                    grid.Children.Add(el);
                };
                var mini = new Border { Width = 74, Height = 24, Child = Mini(z.Spec, 74, 24) };
                var lab = new TextBlock { Text = FurnitureAssembler.Label(z, ShelfName()), FontSize = 11.5, Foreground = hot ? B("HnSelInk") : B("HnInk") };
                var seats = new TextBlock { Text = SeatsText(z), FontSize = 11.5, Foreground = B("HnInk2") };
                // Only the thumbnail, label and seats are refreshed live; the shape name updates
                // on the next Render.
                _liveRows.Add(delegate
                {
                    mini.Child = Mini(z.Spec, 74, 24);
                    lab.Text = FurnitureAssembler.Label(z, ShelfName());
                    seats.Text = SeatsText(z);
                });
                add(mini);
                add(lab);
                add(new TextBlock { Text = FurnitureShapes.NameOf(z.Spec.Kind), FontSize = 11, Foreground = hot ? B("HnSelDim") : B("HnInk3") });
                add(seats);
                var rm = new Button { Content = "✕", Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Hex("#CB6A5E"), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Take this size off the piece" };
                rm.Click += delegate { DeleteSize(at); };
                add(rm);
            }
            group.Children.Add(grid);

            var act = new WrapPanel { Margin = new Thickness(6, 0, 6, 6), Background = B("HnPanel") };
            var bAdd = Small("＋ Add a Size", AddSize); bAdd.Margin = new Thickness(0, 6, 6, 0); SetG(bAdd, "addsz"); act.Children.Add(bAdd);
            // The run button toggles _picker between "run" and null, and RunPicker is shown below
            // only while it is "run".
            var bRun = Small("＋ A Run of Sizes…", delegate { _picker = (_picker == "run") ? null : "run"; Render(false); Guide("run"); });
            bRun.Margin = new Thickness(0, 6, 8, 0); SetG(bRun, "run"); act.Children.Add(bRun);
            _varLine = new TextBlock { Text = VariantWords(), FontSize = 11, Foreground = B("HnInk3"), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
            act.Children.Add(_varLine);
            group.Children.Add(act);

            if (_picker == "run") group.Children.Add(RunPicker());
        }

        // What the Seats column says for a size: the seats counted, or a dash where
        // there are none.
        private static string SeatsText(AsmSize z)
        {
            var g = FurnitureShapes.Geometry(z.Spec);
            // A dash is shown both for a size with no shape and for one that seats nobody.
            return (g.Empty || g.Seats == 0) ? "—" : g.Seats.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Removes a size but refuses to remove the last one. The selection follows the same size
        /// where possible. For example, with four sizes and _sel 2, deleting index 0 makes _sel 1;
        /// deleting index 3 while _sel is 3 clamps _sel to 2.
        /// </summary>
        private void DeleteSize(int at)
        {
            if (_sizes.Count == 1) { Refuse("A piece keeps one size at least: change this one instead.", "sizes", false); return; }
            // The size is held before removal so that its label can still be named in the message.
            var wasSize = _sizes[at];
            _sizes.RemoveAt(at);
            if (at < _sel) _sel--;
            if (_sel >= _sizes.Count) _sel = _sizes.Count - 1;
            Changed("sizes"); Render(false);
            Tell("<b>Took " + FurnitureAssembler.Label(wasSize, ShelfName()) + " off the piece.</b> " + (IsNew ? "Nothing is drawn with it yet." : "Save takes it out of the library; a project that has this piece keeps its own copy of it."), "sizes");
        }
    }
}
