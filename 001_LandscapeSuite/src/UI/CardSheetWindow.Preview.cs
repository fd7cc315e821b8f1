/*
 * Builds the left preview column of the card sheet and the reference sections for properties and
 * the variant's facts. The preview frame shows a photo, hatch or plan ink, or a drawn build-up
 * section, chosen by _pv and _hPv. A single hatch can be dragged to move its origin or
 * Ctrl+wheeled to scale it; the pending amounts live in fields and are handed to StageSlot on
 * release or 350 ms after the last wheel notch. Layer scales in the section view are debounced the
 * same way and then passed to SaveLayers. When no picture exists yet, PreviewInk shows a note and
 * WaitForPreview hooks ThumbQueue.Drained once so the sheet is rebuilt when pictures finish.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public partial class CardSheetWindow
    {
        // The LEFT column: the picture frame, the either/or tabs, the dirty strip.
        private void RefPreview()
        {
            // Rows are added in a fixed order: view tabs or segment pickers, the frame, the
            // unsaved strip, the pan readout, the description, and last the variant strip.
            StackPanel left = new StackPanel();
            bool hasPhoto = !string.IsNullOrEmpty(_photoPath);
            bool hard = HardFrame;

            // Hard frames take their view choice from FrameTabs and skip the segment rows. For
            // other non-soft cards, _pv is normalised below so it never points at view 2 or at a
            // missing photo.
            if (hard) left.Children.Add(FrameTabs());
            else if (!_soft)
            {
                // The shading section is the one view that always exists, so a new window that has not
                // yet looked at its variant's pictures lands on it. An old window that already showed a
                // photo keeps it.
                if (_pv == 2 || (_pv == 0 && !hasPhoto)) _pv = 1;
            }
            if (!hard)
            {
                // Soft cards always get the three-way picker. Non-soft cards get a picker only
                // when a photo exists; otherwise there is nothing to pick, because _pv was forced
                // to 1. Each pick stores its index and rebuilds the body.
                if (_soft) left.Children.Add(Hn.Seg(this, new[] { "Photo", "Symbol", "Canopy" }, _pv, i => { _pv = i; BuildRefBody(); }));
                else if (hasPhoto) left.Children.Add(Hn.Seg(this, CardLaw.VariantPreviewViews, _pv, i => { _pv = i; BuildRefBody(); }));
            }
            // The hatch sub-picker: _hPv 0 is the merged view, and 1 or 2 selects a single hatch
            // slot (slot = _hPv - 1).
            if (_pv == 1 && !_soft)
                left.Children.Add(Hn.Seg(this, new[] { "Merge", "Background Hatch", "Overlay Hatch" }, _hPv, i => { _hPv = i; BuildRefBody(); }));

            Border frame = new Border { Background = B("HnSunken"), BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1), Height = PreviewFrameH, Margin = new Thickness(6) };
            if (_pv == 1 && !_soft && _hPv > 0)
            {
                // A single hatch can be scaled and moved here; Merged takes neither.
                int slot = _hPv - 1;
                // The handlers below capture slot, so this frame always acts on the slot it was
                // built for.
                frame.Cursor = Cursors.SizeAll;
                frame.ToolTip = "Ctrl + wheel to scale hatch " + _hPv + " · drag to move where its pattern starts. Both land a beat after you stop, and the scale is the number the row's Scale box shows.";
                // Each wheel notch passes +1 or -1 to WheelScale, which debounces the change.
                Hn.CtrlWheel(frame, delegate(bool up, MouseWheelEventArgs e) { WheelScale(slot, up ? 1 : -1); return true; });
                frame.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
                {
                    // A drag records its start point and slot, then captures the mouse so moves
                    // and the release still reach the frame when the pointer leaves it.
                    _panFrom = e.GetPosition(frame);
                    _panSlot = slot;
                    frame.CaptureMouse();
                    e.Handled = true;
                };
                frame.MouseMove += delegate(object s, MouseEventArgs e)
                {
                    // Only the frame that owns the drag counts moves. Each move adds the distance
                    // since the last point, so the totals equal the whole drag: press at (10,10),
                    // move to (15,12), then to (20,14), and _panDx=10, _panDy=4.
                    if (_panSlot != slot || !frame.IsMouseCaptured) return;
                    Point now = e.GetPosition(frame);
                    _panDx += now.X - _panFrom.X;
                    _panDy += now.Y - _panFrom.Y;
                    _panFrom = now;
                    PanReadout();
                };
                // A release without capture is ignored. Capture is released before CommitPan,
                // which rebuilds the body.
                frame.MouseLeftButtonUp += delegate { if (!frame.IsMouseCaptured) return; frame.ReleaseMouseCapture(); CommitPan(slot); };
            }

            if (_pv == 0)
            {
                // The text and the image share one Grid cell. The image is added last, so it
                // covers the text, and the text is collapsed whenever a source exists.
                Grid fhost = new Grid();
                _noPhoto = new TextBlock { Text = "no photo", Foreground = B("HnInk3"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                _photoImg = new Image { Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(4), Source = _photoSource };
                if (_photoSource != null) _noPhoto.Visibility = Visibility.Collapsed;
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(_photoImg, System.Windows.Media.BitmapScalingMode.HighQuality);
                fhost.Children.Add(_noPhoto);
                fhost.Children.Add(_photoImg);
                frame.Child = fhost;
            }
            else if (hard && _pv == 2) { frame.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(27, 30, 28)); frame.Child = SectionInk(); }
            else
            {
                // Any view other than photo or hard section gets a dark frame and the plan ink.
                // The frame and its child are kept in _planFrame and _planInk.
                frame.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(27, 30, 28));
                frame.Child = PreviewInk();
                _planFrame = frame;
                _planInk = frame.Child;
            }
            left.Children.Add(frame);
            // The unsaved strip joins the DraftWords with " · " and appears only on non-soft cards
            // that are dirty.
            if (!_soft && CardDirty)
                left.Children.Add(new TextBlock { Text = "Not Saved Yet: " + string.Join(" · ", DraftWords().ToArray()), FontSize = 10.5, Foreground = B("HnAmber"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 0, 8, 6) });
            if (_pv == 1 && !_soft && _hPv > 0)
            {
                AllocatedHatch sel = SlotOf(_hPv - 1);
                // While a wheel change for this slot is still pending, the readout shows that
                // pending value in amber with "landing…"; otherwise it shows the saved scale.
                // Example: saved 2, pending 2.5, so "scale 2.5 · landing…".
                double shown = _wheelSlot == _hPv - 1 && _wheelScale > 0 ? _wheelScale : (sel == null ? 0 : sel.Scale);
                _panLine = new TextBlock
                {
                    Text = sel == null || string.IsNullOrEmpty(sel.Pattern)
                        ? "hatch " + _hPv + " — not set yet"
                        : sel.Pattern + "  ·  scale " + Num(shown) + (_wheelSlot == _hPv - 1 ? "  ·  landing…" : "  ·  scroll to size, drag to move"),
                    FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 10,
                    Foreground = _wheelSlot == _hPv - 1 ? B("HnAmber") : B("HnInk3"), Margin = new Thickness(8, 0, 8, 6),
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                // _panLine is kept so PanReadout can rewrite it live during a drag without a
                // rebuild.
                left.Children.Add(_panLine);
            }
            if (!string.IsNullOrWhiteSpace(_def.Description))
                left.Children.Add(new TextBlock { Text = _def.Description.Trim(), FontSize = 10.5, Foreground = B("HnInk3"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 0, 8, 6) });
            // Hard cards put the column straight into LeftHost, with the variant strip only
            // outside card mode; all others wrap it in a Preview group.
            if (hard) { if (!IsCardMode) left.Children.Add(VariantStrip()); LeftHost.Children.Add(left); }
            else LeftHost.Children.Add(Hn.Group(this, "Preview", CodeText(), null, left));
        }

        private void PanReadout()
        {
            if (_panLine == null) return;
            _panLine.Foreground = B("HnAmber");
            // The Y delta is negated because screen y grows downward while the origin's y grows
            // upward, matching how CommitPan subtracts it.
            _panLine.Text = "hatch " + (_panSlot + 1) + "  ·  origin " + Num(_panDx) + ", " + Num(-_panDy) + "  ·  release to land";
        }

        private void CommitPan(int slot)
        {
            try
            {
                // A plain click that moved under 0.5 px on both axes stages nothing, but the
                // finally block still resets the drag.
                if (Math.Abs(_panDx) < 0.5 && Math.Abs(_panDy) < 0.5) return;
                AllocatedHatch h = SlotOf(slot);
                if (h == null || string.IsNullOrEmpty(h.Pattern)) return;
                // Example: scale 2 gives 0.05 world units per px, so a drag of 100 px right and 20
                // px down adds 5 to OriginX and subtracts 1 from OriginY. An unset scale uses 0.02
                // per px.
                double per = h.Scale > 0 ? h.Scale / 40.0 : 0.02; // canvas px → world units, 40 px per scale unit
                h.OriginX += _panDx * per;
                h.OriginY -= _panDy * per;
                // The moved hatch goes only to StageSlot here, and the status line reports it as
                // not yet saved.
                StageSlot(slot, h);
                Say("Hatch " + (slot + 1) + " origin moved — not saved yet.");
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the moved origin was not saved", ex); }
            finally
            {
                // The pan totals and the slot are cleared on every path, including a click and a
                // failed save, so the next drag always starts from zero.
                _panDx = 0; _panDy = 0;
                _panSlot = -1;
                BuildRefBody();
            }
        }

        /// <summary>
        /// Adds wheel notches to a pending scale for one hatch slot and debounces the write, so a
        /// burst of notches lands as a single StageSlot call.
        /// </summary>
        private void WheelScale(int slot, int notches)
        {
            AllocatedHatch h = SlotOf(slot);
            if (h == null || string.IsNullOrEmpty(h.Pattern)) return;
            // The starting value is the pending scale if this slot is still waiting, else the
            // saved scale, else 1.0. Each notch applies one Hn.ScaleStep bounded to 0.0001–100000.
            double s = _wheelSlot == slot && _wheelScale > 0 ? _wheelScale : (h.Scale > 0 ? h.Scale : 1.0);
            for (int i = 0; i < Math.Abs(notches); i++) s = Hn.ScaleStep(s, notches > 0, 0.0001, 100000.0);
            _wheelSlot = slot;
            _wheelScale = Math.Max(0.0001, s);
            // Keeps the open row's Scale box in step when that row edits the same slot, as the
            // frame's tooltip promises.
            if (_hEdit == slot) _hScale = _wheelScale;
            // The timer is created once. Its handler reads _wheelSlot and _wheelScale when it
            // fires, so it applies whatever the last call set.
            if (_wheelTimer == null)
            {
                _wheelTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
                _wheelTimer.Tick += delegate
                {
                    _wheelTimer.Stop();
                    if (_wheelSlot < 0) return;
                    // While Quiescence reports busy, the tick waits another interval instead of
                    // staging.
                    if (Quiescence.Busy()) { _wheelTimer.Start(); return; }
                    try
                    {
                        AllocatedHatch h2 = SlotOf(_wheelSlot);
                        if (h2 != null)
                        {
                            h2.Scale = _wheelScale;
                            StageSlot(_wheelSlot, h2); // the LIVE sheet only — never the data store on a wheel
                            if (_hEdit == _wheelSlot) _hScale = _wheelScale;
                        }
                        Say("Hatch " + (_wheelSlot + 1) + " scale " + Num(_wheelScale) + " — not saved yet.");
                    }
                    catch (Exception ex) { Fault.Note("CardSheetWindow — the scrolled scale was not saved", ex); }
                    // Cleared whether or not staging failed. A slot of -1 means nothing is
                    // pending, which drops the amber "landing…" readout on rebuild.
                    _wheelSlot = -1;
                    BuildRefBody();
                };
            }
            // Stop then Start restarts the countdown. Three notches 100 ms apart produce one
            // commit, 350 ms after the last.
            _wheelTimer.Stop();
            _wheelTimer.Start();
            // Rebuilds at once so the readout shows the pending scale before it lands.
            BuildRefBody();
        }

        // The variant preview's INK: the saved picture when one has been made and the view wants pictures;
        // otherwise the section or a note.
        private UIElement PreviewInk()
        {
            try
            {
                // In the hatch view, unsaved hatch drafts take precedence over any saved picture.
                if (_pv == 1 && _hDraft.Count > 0 && !_soft) return DraftStage();
                string img = null;
                if (_pv == 1)
                {
                    // Looks first for the cached overlay thumbnail for this item and variant (a
                    // null key becomes ""). If none is found, it falls back to the thumbnail of
                    // the item's category symbol.
                    img = ThumbnailService.OverlayThumbCached(_def.Id, _variantKey ?? "");
                    if (string.IsNullOrEmpty(img) && !string.IsNullOrEmpty(_def.SymbolId))
                    {
                        CategorySymbol s = Db.GetCategorySymbol(_def.SymbolId);
                        if (s != null) img = ThumbnailService.SymbolThumbCached(s);
                    }
                }
                // A path counts only if the file exists. A decode failure throws into the catch,
                // so the note below is shown instead.
                if (!string.IsNullOrEmpty(img) && System.IO.File.Exists(img))
                {
                    System.Windows.Media.ImageSource bi = ImageCache.Get(img, 512);
                    if (bi == null) throw new Exception("the picture did not decode");
                    return new Image { Source = bi, Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(8) };
                }
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow.PreviewInk — the note stands in", ex); }
            // Section is the one that never has to wait for a picture.
            if (_pv == 2) return SectionInk();
            // A variant with hatches and no picture yet waits once, on the picture's own Drained, and the
            // words change when it lands.
            bool hasHatch = false;
            // Only the hatch view looks for hatches, and either slot counts. A failed lookup
            // counts as none.
            try { hasHatch = _pv == 1 && (SlotOf(0) != null || SlotOf(1) != null); } catch { hasHatch = false; }
            // The key names the item and variant. _previewDrained == key means a drain already
            // came for it, which changes the note's words. _previewWaited stops every rebuild from
            // subscribing again for the same key.
            string key = (_def != null ? _def.Id : "") + "|" + _variantKey;
            string words = Core.Cards.PreviewNote.Words(hasHatch, _previewDrained == key);
            if (hasHatch && _previewWaited != key) WaitForPreview(key);
            return new TextBlock
            {
                Text = words, FontSize = 10.5, Foreground = B("HnInk3"),
                TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(8),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
        }

        // The picture arrives AFTER the click that made it, so the sheet is asked again then — once, since the
        // click's own build also found nothing.
        private void WaitForPreview(string key)
        {
            // Only one handler is attached at a time. A later key replaces the waited key and
            // reuses the pending handler.
            _previewWaited = key;
            if (_previewWaiter != null) return;
            _previewWaiter = delegate
            {
                try
                {
                    // Work is posted to the window's dispatcher before it touches fields or
                    // controls.
                    Dispatcher.BeginInvoke((Action)delegate
                    {
                        // The handler detaches itself so it runs for one drain only, then marks
                        // the last waited key as drained.
                        try { ThumbQueue.Drained -= _previewWaiter; } catch { } _previewWaiter = null;
                        _previewDrained = _previewWaited;
                        // Skips the rebuild when the window is no longer loaded.
                        try { if (IsLoaded) BuildRefBody(); } catch (Exception rex) { Fault.Note("CardSheetWindow — the preview after its picture landed", rex); }
                    });
                }
                catch { }
            };
            ThumbQueue.Drained += _previewWaiter;
            // Detaches a still-pending handler when the window closes.
            Closed += delegate { if (_previewWaiter != null) try { ThumbQueue.Drained -= _previewWaiter; } catch { } _previewWaiter = null; };
        }

        // ----------------------------------------------------- section views
        private void NudgeLayerScale(BandHit b, bool grow)
        {
            // Null bands and membranes cannot be scaled. A layer with no pattern gets a hint
            // instead.
            if (b == null || b.L == null || IsMembrane(b.L)) return;
            if (string.IsNullOrEmpty(b.L.Pattern)) { Say("That layer has no section hatch yet — choose one and it can be scaled."); return; }
            string key = LayerKey(b.L);
            // The basis is the pending scale if the same layer is still waiting, else the layer's
            // saved scale, else 14/(1000·PxPerMm). Example: PxPerMm 0.5 gives 0.028, and no
            // PxPerMm gives 0.014. After one step it is clamped to 0.0001–100.
            double basis = _bandKey == key && _bandScale > 0 ? _bandScale : (b.L.Scale > 0 ? b.L.Scale : (b.PxPerMm > 0 ? 14.0 / (1000.0 * b.PxPerMm) : 0.014));
            basis = Hn.ScaleStep(basis, grow, 0.0001, 100);
            _bandKey = key;
            _bandName = b.L.Name;
            _bandScale = Math.Max(0.0001, Math.Min(100.0, basis));
            if (_bandTimer == null)
            {
                _bandTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
                _bandTimer.Tick += delegate
                {
                    _bandTimer.Stop();
                    if (string.IsNullOrEmpty(_bandKey)) return;
                    // As with the hatch wheel, a busy state defers the save by one more interval.
                    if (Quiescence.Busy()) { _bandTimer.Start(); return; }
                    try
                    {
                        // The tick saves the list that Layers() returns. The pending band fields
                        // are cleared afterwards, on success and on failure alike.
                        List<BuildUpLayer> work = Layers();
                        SaveLayers(work);
                        Say((_bandName ?? "layer") + " — section hatch scale " + Num(_bandScale) + ".");
                    }
                    catch (Exception ex) { Fault.Note("CardSheetWindow — the layer's scale was not saved", ex); Say("Could not save that scale: " + ex.Message); }
                    _bandKey = null; _bandName = null; _bandScale = 0;
                };
            }
            _bandTimer.Stop();
            _bandTimer.Start();
            BuildRefBody();
        }

        /// <summary>
        /// Draws the build-up as bands stacked top to bottom on a 138 px axis scaled by the total
        /// non-membrane thickness. Example: 300 mm total gives 0.46 px/mm, so a 60 mm layer is 27.6
        /// px tall. Membranes take no height and draw as a dashed amber line at the current y.
        /// </summary>
        private UIElement SectionInk()
        {
            List<BuildUpLayer> layers = Layers();
            double total = 0;
            foreach (BuildUpLayer l in layers) if (!IsMembrane(l)) total += l.ThicknessMm;
            // A variant with only membranes, or with no layers, has zero total and gets the note.
            if (layers.Count == 0 || total <= 0)
                return new TextBlock { Text = "no build-up on this variant yet", FontSize = 10.5, Foreground = B("HnInk3"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

            const double axisH = 138;
            double pxMm = axisH / total;
            double maxW = Math.Max(30, 124);
            Canvas c = new Canvas { Width = 248, Height = SectionCanvasH, ClipToBounds = true };
            Action<UIElement, double, double> put = delegate(UIElement el, double x, double y)
            {
                System.Windows.Controls.Canvas.SetLeft(el, x);
                System.Windows.Controls.Canvas.SetTop(el, y);
                c.Children.Add(el);
            };
            // _bands is refilled on every draw. The wheel handler uses it to map a pointer y to a
            // layer.
            _bands.Clear();
            // Ctrl + wheel over a band scales THAT layer's section hatch — the mouse wheel without Ctrl is the
            // page scroll, so it passes through.
            c.Cursor = Cursors.SizeNS;
            c.ToolTip = "Ctrl + wheel over a layer to scale its section hatch. It lands a beat after you stop.";
            Hn.CtrlWheel(c, delegate(bool up, MouseWheelEventArgs e)
            {
                // A pointer outside every band returns false, so no layer is nudged.
                double yAt = e.GetPosition(c).Y;
                foreach (BandHit b in _bands)
                    if (yAt >= b.Y0 && yAt <= b.Y1) { NudgeLayerScale(b, up); return true; }
                return false;
            });
            // The depth axis and its ticks.
            put(new System.Windows.Shapes.Line { X1 = 0, Y1 = 0, X2 = 0, Y2 = axisH, Stroke = B("HnInk3"), StrokeThickness = 1 }, 30, 8);
            // Tick spacing: over 400 mm uses 100, over 150 uses 50, else 25. Example: 300 mm gives
            // ticks 0, 50 … 300. The +0.001 keeps the last tick despite float drift.
            double step = total > 400 ? 100 : total > 150 ? 50 : 25;
            for (double m = 0; m <= total + 0.001; m += step)
            {
                // The 8 px offset matches the axis line's top.
                double ym = 8 + (m * pxMm);
                put(new System.Windows.Shapes.Line { X1 = 0, Y1 = 0, X2 = 6, Y2 = 0, Stroke = B("HnInk3"), StrokeThickness = 1 }, 24, ym);
                put(new TextBlock { Text = Num(m), FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 8, Foreground = B("HnInkOff") }, 2, ym - 6);
            }
            double y = 8;
            foreach (BuildUpLayer l in layers)
            {
                if (IsMembrane(l))
                {
                    put(new System.Windows.Shapes.Line { X1 = 0, Y1 = 0, X2 = maxW, Y2 = 0, Stroke = B("HnAmber"), StrokeThickness = 1.4, StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 3 } }, 34, y);
                    put(new TextBlock { Text = l.Name ?? "membrane", FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 8, Foreground = B("HnAmber") }, 34 + maxW + 4, y - 5);
                    continue;
                }
                double bandH = l.ThicknessMm * pxMm;
                bool empty = true;
                bool tooFine = false;
                System.Windows.Shapes.Path hatch = null;
                // Hatching is attempted only for bands at least 1 px tall.
                if (!string.IsNullOrEmpty(l.Pattern) && bandH >= 1)
                {
                    // The band's hatch strokes, drawn in band coordinates with y up.
                    try
                    {
                        // The drawable width and band height go back to millimetres, so segments
                        // come back in mm and are multiplied by pxMm.
                        double wMm = maxW / pxMm;                             // what the picture area can show
                        double hMm = bandH / pxMm;                            // the band's height
                        List<double[]> segs = SectionSegments(l.Pattern, SectionScale(l, pxMm), l.Angle, wMm, hMm);
                        // A null result leaves the band unhatched, so it gets the faint tint. An
                        // empty list sets tooFine, which fills the band solid.
                        if (segs != null)
                        {
                            empty = false;
                            if (segs.Count == 0) tooFine = true;              // ran, and placed no ink — cap reached / too small
                            else
                            {
                                var geo = new System.Windows.Media.GeometryGroup();
                                foreach (double[] e in segs)
                                    geo.Children.Add(new System.Windows.Media.LineGeometry(
                                        new Point(e[0] * pxMm, bandH - e[1] * pxMm),
                                        new Point(e[2] * pxMm, bandH - e[3] * pxMm)));
                                // Freezing makes the geometry read-only, which WPF can render
                                // without tracking changes.
                                geo.Freeze();
                                hatch = new System.Windows.Shapes.Path { Data = geo, Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(230, 255, 255, 255)), StrokeThickness = 0.8 };
                            }
                        }
                    }
                    catch (Exception ex) { Fault.Note("CardSheetWindow — a section band is drawn plain", ex); }
                }
                // A band with no hatch drawn is tinted; one whose hatch placed no ink is filled solid.
                put(new System.Windows.Shapes.Rectangle { Width = maxW, Height = Math.Max(1, bandH), Fill = tooFine ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(230, 255, 255, 255)) : (empty ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(30, 185, 198, 210)) : System.Windows.Media.Brushes.Transparent), Stroke = B("HnInk3"), StrokeThickness = 0.8 }, 34, y);
                if (hatch != null)
                {
                    // The strokes are clipped to the band.
                    var clip = new Canvas { Width = maxW, Height = Math.Max(1, bandH), ClipToBounds = true, IsHitTestVisible = false };
                    clip.Children.Add(hatch);
                    put(clip, 34, y);
                }
                // Name and thickness labels sit right of the band near its middle. Max(0, …) keeps
                // a thin band's labels from rising above its top edge.
                put(new TextBlock { Text = l.Name ?? "", TextWrapping = TextWrapping.Wrap, MaxWidth = 84, FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 8, Foreground = B("HnInk2") }, 34 + maxW + 4, y + Math.Max(0, bandH / 2 - 9));
                put(new TextBlock { Text = MadeUnits.Said(l.ThicknessMm), FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 7.5, Foreground = B("HnInkOff") }, 34 + maxW + 4, y + Math.Max(0, bandH / 2 - 1));
                // The hit range stores pxMm so NudgeLayerScale's fallback scale matches what was
                // drawn.
                _bands.Add(new BandHit { L = l, Y0 = y, Y1 = y + bandH, PxPerMm = pxMm });
                y += bandH;
            }
            put(new TextBlock { Text = MadeUnits.Box(total) + " " + MadeUnits.Word() + " total", FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 8, Foreground = B("HnInkOff") }, 6, axisH + 14);
            return c;
        }

        /// <summary>
        /// Example with no saved scale: pxPerMm 0.5 gives per = 28 mm; with a period of 7 the scale
        /// is 4, clamped to 0.001–10000. An unreadable or zero period falls back to 1.
        /// </summary>
        private static double SectionScale(BuildUpLayer l, double pxPerMm)
        {
            // A layer's own scale wins; otherwise 14 px of ink per pattern period, whatever the band.
            if (l.Scale > 0) return l.Scale;
            double per = pxPerMm > 0 ? 14.0 / pxPerMm : 14.0;
            double period = 0;
            try { period = PatHatch.PeriodOf(l.Pattern); } catch (Exception ex) { Fault.Note("CardSheetWindow — the pattern's period is not read", ex); }
            if (period > 0) return Math.Max(0.001, Math.Min(10000.0, per / period));
            return 1;
        }

        private List<double[]> SectionSegments(string pattern, double scale, double angle, double wMm, double hMm)
        {
            // Remembered by pattern, scale, angle and the band's size.
            string key = pattern + "|" + scale.ToString("0.####", CultureInfo.InvariantCulture) + "|" + angle.ToString("0.#", CultureInfo.InvariantCulture) + "|" + Math.Round(wMm).ToString(CultureInfo.InvariantCulture) + "|" + Math.Round(hMm, 1).ToString(CultureInfo.InvariantCulture);
            List<double[]> hit;
            if (_secSegs.TryGetValue(key, out hit)) return hit;
            List<double[]> segs = ThumbnailService.HatchSegments(pattern, scale, angle, wMm, hMm, 3000);
            // Null results are cached too. Once more than 200 entries exist, the whole cache is
            // dropped before the new one is stored.
            if (_secSegs.Count > 200) _secSegs.Clear();
            _secSegs[key] = segs;
            return segs;
        }

        // ------------------------------------------------------------ references
        private void RefInThisDrawing()
        {
            // The references section only runs the usage tally.
            UsageTally();
        }

        // ------------------------------------------------------- properties
        private void RefProperties()
        {
            StackPanel panel = new StackPanel();
            Grid table = Hn.Table(this);
            int shown = 0;
            try
            {
                List<CategoryField> fields = Db.GetCategoryFields(_def.CategoryId);
                Dictionary<string, string> props = Db.ItemProps(_def.Id);

                // The variant's four values, shown ONLY where a field carries that key.
                HashSet<string> propKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "dimensions", "application", "laying_pattern", "finish" };
                string sizeText = null, appText = null, patText = null, finText = null;
                // Raw cards skip splitting, so their four variant fields stay null and show
                // "chosen per variant".
                if (!IsRaw) CountEngine.SplitVariantKey(_variantKey, out sizeText, out appText, out patText, out finText);
                foreach (CategoryField f in fields)
                {
                    // A card value counts only when it is present and not blank.
                    string value; bool has = props.TryGetValue(f.Key, out value) && !string.IsNullOrWhiteSpace(value);
                    bool variantField = propKeys.Contains(f.Key);
                    if (variantField)
                    {
                        // Variant fields always take the split value and ignore what the card's
                        // props hold. Example: "laying_pattern" shows patText.
                        value = f.Key == "dimensions" ? sizeText : f.Key == "application" ? appText : f.Key == "laying_pattern" ? patText : finText;
                        has = !string.IsNullOrWhiteSpace(value);
                    }
                    // Every other spec row shows the card's OWN key; a variant field with no value says so in amber.
                    if (has || variantField)
                    {
                        shown++;
                        // A field with a value shows it trimmed. A variant field without one shows
                        // the amber note. Any other field with a blank value is skipped entirely.
                        Hn.Row(this, table, f.Label, has ? value.Trim() : "chosen per variant", false, has ? null : "amber");
                    }
                }
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow.RefProperties — the spec is not shown", ex); }

            // A zero count also covers a failed load, since the catch leaves it at 0.
            if (shown == 0) panel.Children.Add(Hn.Hint(this, "No spec fields on this category yet — Edit… ▸ Properties adds them."));
            else panel.Children.Add(table);
            // Edit… opens the card editor.
            Button edit = Hn.BtnSmall(this, "Edit these…", () => Edit_Click(null, null));
            edit.Margin = new Thickness(8, 6, 8, 8);
            edit.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            edit.ToolTip = "The card editor: name, photo, description and every spec field.";
            panel.Children.Add(edit);
            // Soft cards title the group for plants, others for materials.
            RefBody.Children.Add(Hn.Group(this, _soft ? "Plant Properties" : "Material Properties", "§5.2", null, panel));
        }

        private void RefTheVariant()
        {
            string sizeText = null, appText = null, patText = null, finText = null;
            // If the split fails, all four values stay null and each row shows "—".
            try { CountEngine.SplitVariantKey(_variantKey, out sizeText, out appText, out patText, out finText); }
            catch (Exception vex) { Fault.Note("CardSheetWindow — the variant's four values are not read", vex); }

            Grid t = Hn.Table(this);
            Hn.Row(this, t, "Item", _def != null ? _def.Name ?? "—" : "—", false, null);
            string code = VariantCode.Of(_def, _variantKey);
            // The flag argument is true only when there is no code.
            Hn.Row(this, t, "Variant code", string.IsNullOrEmpty(code) ? "—" : code, string.IsNullOrEmpty(code), null);
            // Each fact cell gets its text, a flag for whether it is empty, a short key and its
            // label.
            Hn.RowCell(this, t, "Size", FactCell(VariantCode.SizeOnly(sizeText), string.IsNullOrEmpty(sizeText), "size", "Size"));
            // Thickness is derived from the size text and is flagged when the result is "—".
            Hn.RowCell(this, t, "Thickness", FactCell(VariantCode.ThicknessOf(sizeText), VariantCode.ThicknessOf(sizeText) == "—", "size", "Thickness"));
            Hn.RowCell(this, t, "Laying pattern", FactCell(string.IsNullOrEmpty(patText) ? "—" : patText, string.IsNullOrEmpty(patText), "pat", "Laying pattern"));
            Hn.RowCell(this, t, "Finish", FactCell(string.IsNullOrEmpty(finText) ? "—" : finText, string.IsNullOrEmpty(finText), "fin", "Finish"));

            // Which COLOUR this variant carries, out of the item's own list — named, never an index.
            string colourText = "";
            try
            {
                var list = ItemColours.Of(Db.ItemProps(_def.Id));
                // The colour names come from the item's own colour list, picked by the slot read
                // from the variant key.
                if (list != null && list.Count > 0) colourText = VariantColours.Names(list, VariantColours.SlotOf(_variantKey));
            }
            catch (Exception nex) { Fault.Note("CardSheetWindow — the variant's colour is not read", nex); }
            // The colour row appears when a name was found, and always on hard variant cards
            // (showing "—" when none was found).
            if (colourText.Length > 0 || IsHardVariantCard())
                Hn.RowCell(this, t, "Colour", FactCell(colourText.Length > 0 ? colourText : "—", colourText.Length == 0, "col", "Colour"));
            Hn.RowCell(this, t, "Placement", FactCell(string.IsNullOrEmpty(appText) ? "—" : appText, string.IsNullOrEmpty(appText), "app", "Placement"));

            StackPanel sp = new StackPanel();
            sp.Children.Add(t);
            // Only hard variant cards get the hint about clicking a fact.
            if (IsHardVariantCard()) sp.Children.Add(Hn.Hint(this, "Click a fact to change it. The others stay as they are."));
            // The group's folded state is read and written under the name "what".
            RefBody.Children.Add(Hn.Group(this, "The variant", string.IsNullOrEmpty(code) ? null : code, null, sp, false, Folded("what"), s => Fold("what", s)));
        }
    }
}
