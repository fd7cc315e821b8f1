using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The Plant Card — the form a plant is defined from, once a plant inside a drawing is clicked.
    /// One window, three levels of the same record, so deepening never discards:
    ///   Plant Card     its PLANTS — names, sizes, hardiness, the identification fields
    ///   Plant Library  the TYPE — every fact about the species, the one table everything reads
    ///   Plant Type     the NAME alone in English + Latin — for a fact this change does not need
    /// Every edit is this project's own: the shared library and the published profile defaults
    /// are reached only through a rule that walks up to them.
    /// </summary>
    public partial class PlantCardWindow : Window, IComponentConnector
    {
        #region THE HATCH TILE — part of the SOURCE, not middle chrome

        UIElement HatchTile()
        {
            HatchScale.ReadDrawingUnit();
            // Taken only on the first build and never refreshed after that, so PutBack always
            // restores the hatch as it stood when this window first showed the tile, even across
            // rebuilds.
            if (_atTurn == null) _atTurn = Copy(_look);
            // The stage layer holds its scale in the stage's own measure, converted from drawing
            // units here. LayerToHatch converts it back with AllocToU, and no other path should
            // convert it again.
            _layer = new HatchStage.Layer {
                Pattern = _look.Pattern, Scale = HatchScale.AllocFromU(_look.Scale), Angle = _look.Angle,
                Color = _look.Color, Transparency = _look.Transparency,
                OriginX = _look.OriginX, OriginY = _look.OriginY
            };
            // BoxShortMm and the caption's mm-per-unit come from the same HatchScale reading taken
            // just above, so the picture and its caption agree.
            _stage = new HatchStage {
                Ratio = 1.0,            // the picture is drawn as a square and the band is where it is cut
                BoxShortMm = StageMm,
                CaptionMmPerU = HatchScale.AllocMmPerU,
                Quiet = true,           // no scale bar, no compass rose — the rectangle, nothing else
                Interactive = SetsHere, // a plant in a drawing has no hatch TO GRAB — dragging there did nothing
                Background = B("HnShot"),
            };
            _stage.Layers.Add(_layer);
            // Drags and pill scaling on the stage come back through StageMoved, which repaints the
            // fields and schedules a landing.
            _stage.Changed += StageMoved;

            // The band under the stage is the BOX the hatch comes out of, and it carries that read — kept
            // on ITS bottom edge, so the stage box's shape and its rays are the same for every hatch.
            var tile = new DockPanel { LastChildFill = true, Background = B("HnShot") };
            // The band must be docked and added before the stage. With LastChildFill, the stage,
            // as the last child, takes whatever height the band leaves.
            FrameworkElement under = Under();
            DockPanel.SetDock(under, Dock.Bottom);
            tile.Children.Add(under);
            tile.Children.Add(_stage);
            // Kept so other code can reach the band after the tile is built.
            _tileUnder = under;
            // Paints the readout once the band exists, because Under() creates _readout.
            PaintReadout();
            return new Border { BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1), Child = tile };
        }

        /// <summary>The band under the stage: pattern, scale and angle on one line for the plant, the
        /// transparency as well for the hatch — its ONLY settable property.
        /// Here, on the plant, it is read back only; the sister has no band at all.</summary>
        FrameworkElement Under()
        {
            var col = new StackPanel();
            _readout = new TextBlock {
                FontFamily = new FontFamily("Consolas"), FontSize = 11.5, Foreground = B("HnInk3"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6)
            };
            col.Children.Add(_readout);
            // A view-only plant gets the readout alone, with no fields, slider or Save. Its bottom
            // margin is dropped because nothing sits under it.
            if (!SetsHere) {
                _readout.Margin = new Thickness(0);
                return new Border { Background = B("HnPanel"), BorderBrush = B("HnEdge"),
                                    BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(10, 8, 10, 8), Child = col };
            }

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(6) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // The field shows drawing units, so the stage scale is turned back into text through
            // HatchScale, not printed raw.
            _fScale = Field(HatchScale.AllocText(_layer.Scale));
            _fScale.ToolTip = "The hatch scale, in drawing units — Ctrl + wheel on the picture steps it";
            Hn.Number(_fScale);
            Hook(_fScale, ScaleTyped);
            _fTransp = Field(_layer.Transparency.ToString(CultureInfo.InvariantCulture));
            _fTransp.ToolTip = "0 to 90 %";
            Hn.Number(_fTransp);
            Hook(_fTransp, TranspTyped);

            _fAngle = new Slider {
                Minimum = 0, Maximum = 180, TickFrequency = 5, IsSnapToTickEnabled = true,
                SmallChange = 5, LargeChange = 15, Focusable = false, VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "The angle the pattern is laid at"
            };
            // _painting is raised around this first assignment so the ValueChanged handler, hooked
            // just below, would ignore it. The handler is attached afterwards anyway, so building
            // the band never lands anything.
            _painting = true;
            // Clamped to the slider's 0–180 range. A stored angle outside it is shown at the
            // nearest end but is not written back unless the slider moves.
            _fAngle.Value = Math.Max(0, Math.Min(180, _layer.Angle));
            _painting = false;
            _fAngle.ValueChanged += (s, e) => {
                // Returns when the value was set by PaintFields, which raises _painting, so
                // repainting never looks like a user edit and never schedules a landing.
                if (_painting || _layer == null) return;
                _layer.Angle = _fAngle.Value;
                RedrawStage();
                ScheduleLand();
            };

            Put(grid, FieldLabel("Scale"), 0, 0);      Put(grid, _fScale, 0, 1);
            var transLabel = FieldLabel("Transparency");
            transLabel.Margin = new Thickness(12, 0, 8, 0);
            Put(grid, transLabel, 0, 2);               Put(grid, _fTransp, 0, 3);
            Put(grid, FieldLabel("Angle"), 2, 0);      Put(grid, _fAngle, 2, 1);
            // The slider spans columns 1–3, so it runs the full width under the Scale and
            // Transparency pair.
            Grid.SetColumnSpan(_fAngle, 3);
            col.Children.Add(grid);

            var apply = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 8, 0, 0) };
            // Save lands at once through LandNow, which also stops any pending timed landing.
            Button save = Hn.Primary(this, "Save", new Action(LandNow));
            save.MinWidth = 64; save.ToolTip = "Land it now — the placed plants follow";
            DockPanel.SetDock(save, Dock.Right);
            apply.Children.Add(save);
            apply.Children.Add(new TextBlock {
                Text = "The scale and angle land a beat after you stop · Esc puts it back",
                FontSize = 10.5, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 8, 0)
            });
            col.Children.Add(apply);

            return new Border { Background = B("HnPanel"), BorderBrush = B("HnEdge"),
                                BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(10, 8, 10, 8), Child = col };
        }

        TextBox Field(string text)
        {
            var b = Hn.Box(this, text, null);
            b.MinWidth = 60;
            return b;
        }
        TextBlock FieldLabel(string text)
        {
            return new TextBlock { Text = text, FontSize = 11.5, Foreground = B("HnInk2"),
                                   VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        }

        static void Put(Grid g, UIElement e, int row, int col)
        {
            Grid.SetRow(e, row);
            Grid.SetColumn(e, col);
            g.Children.Add(e);
        }

        /// <summary>A hand-typed value lands on Enter, or the instant the hand leaves it.</summary>
        void Hook(TextBox b, Action commit)
        {
            b.KeyDown += (s, e) => {
                if (e.Key != Key.Return) return;
                // Enter is marked handled so it goes no further than the box. Focus loss also
                // commits, so one edit can commit twice; the second commit finds the value
                // unchanged and returns early.
                e.Handled = true;
                commit();
            };
            b.LostKeyboardFocus += (s, e) => commit();
        }

        /// <summary>
        /// Scale in DRAWING UNITS (the card speaks units end to end — the written distance is
        /// deceit at a professional window). Convert ONCE at the boundary, into a fresh array — the
        /// hatch library's array is shared, so a successful parse never writes through it; only
        /// RevertTurn hands an object back whole.
        /// </summary>
        void ScaleTyped()
        {
            if (_painting || _layer == null || _fScale == null) return;
            double u;
            // Blank, unparseable, zero and negative scales are refused. Parsing uses the invariant
            // culture, so a comma decimal is not read as a decimal point.
            if (!double.TryParse((_fScale.Text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out u) || u <= 0) {
                // Rewrites the box from the layer, but only when the box no longer has keyboard
                // focus (see PaintFields). A refused entry typed with Enter stays visible until
                // the hand leaves the box.
                PaintFields();   // a junk entry puts the right number back, and changes nothing
                return;
            }
            double mm = HatchScale.AllocFromU(u);
            // The comparison is made after conversion, in the stage's measure. Retyping the same
            // number in a different form, for example "2.50" for "2.5", lands nothing.
            if (Math.Abs(mm - _layer.Scale) < 1e-9) return;   // refuses your identical text — keep the ratio, not the digit
            _layer.Scale = mm;
            RedrawStage();
            ScheduleLand();
        }

        /// <summary>The transparency in whole percent refuses strays.</summary>
        void TranspTyped()
        {
            if (_painting || _layer == null || _fTransp == null) return;
            int t;
            // Only whole percents from 0 to 90 are accepted. Anything else, including 95 or
            // "12.5", restores the current value.
            if (!int.TryParse((_fTransp.Text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out t) || t < 0 || t > 90) {
                PaintFields();
                return;
            }
            // An unchanged value returns before the redraw and the landing timer, so a focus
            // change alone never marks the readout "landing".
            if (t == _layer.Transparency) return;
            _layer.Transparency = t;
            RedrawStage();
            ScheduleLand();
        }

        /// <summary>The stage changed — dragged, or scaled with its pills — so the three boxes agree with it.</summary>
        void StageMoved()
        {
            // The stage has already changed the layer itself, so only the boxes and readout
            // follow. No redraw is made here.
            PaintFields();
            ScheduleLand();
        }

        void PaintFields()
        {
            if (_layer == null) return;
            // Raised for the whole repaint so the slider's ValueChanged does not treat the repaint
            // as an edit. The finally block lowers it even if a setter throws.
            _painting = true;
            try {
                // A box the user is typing in is left alone, so a stage change never overwrites
                // text mid-entry.
                if (_fScale != null && !_fScale.IsKeyboardFocusWithin)
                    _fScale.Text = HatchScale.AllocText(_layer.Scale);
                if (_fTransp != null && !_fTransp.IsKeyboardFocusWithin)
                    _fTransp.Text = _layer.Transparency.ToString(CultureInfo.InvariantCulture);
                if (_fAngle != null) _fAngle.Value = Math.Max(0.0, Math.Min(180.0, _layer.Angle));
            } finally { _painting = false; }
            PaintReadout();
        }

        /// <summary>The stage's own redraw IS canon here — no DisplayOnly pass and no View.Tag change
        /// behind it. WorldUcsScope stays: CustomDef geometry sits at plan Z=0 while the editors run
        /// in the elevation UCS.</summary>
        void RedrawStage()
        {
            if (_stage == null) return;
            // The redraw runs inside WorldUcsScope and is disposed straight after. A redraw
            // failure is only noted, so a bad pattern cannot close the window.
            try { using (new ThumbnailService.WorldUcsScope()) _stage.Redraw(); }
            catch (System.Exception ex) { Fault.Note("PlantCardWindow — the stage did not redraw", ex); }
        }

        void PaintReadout()
        {
            if (_readout == null || _layer == null) return;
            // The scale appears in drawing units and the angle to one decimal, for example "ANSI31
            // ·  scale 2.5  ·  45°".
            string line = _layer.Pattern + "  ·  scale " + HatchScale.AllocText(_layer.Scale) + "  ·  "
                + _layer.Angle.ToString("0.#", CultureInfo.InvariantCulture) + "°";
            System.Windows.Media.Brush color = B("HnInk3");
            switch (_readState) {
                case "landing": line += "  ·  landing…"; color = B("HnAmber"); break;
                case "saved": case "back":
                    line += _readState == "back" ? "  ·  ✓ put back" : "  ·  ✓ saved";
                    // _followed is -1 while the placed plants are still being restyled, so neither
                    // count phrase shows until Followed reports.
                    if (_followed > 0) line += " · the " + _followed + " placed here follow";
                    else if (_followed == 0) line += " · none placed in this drawing";
                    color = B("HnOk"); break;
                case "failed": line += "  ·  " + (_readFail ?? "could not save"); color = B("HnAmber"); break;
                default:
                    if (_layer.Transparency > 0) line += "  ·  transparency " + _layer.Transparency.ToString(CultureInfo.InvariantCulture);
                    line += SetsHere ? "  ·  Ctrl + wheel to size, drag to move" : "  ·  view only, change it on a placed plant";
                    break;
            }
            // These warnings are added on their own lines after every state, including failures.
            if (!HatchScale.UnitKnown) line += "\nthis drawing has no unit set (INSUNITS) — read 1 unit = 1 mm";
            if (HatchScale.Mismatch != null) line += "\n" + HatchScale.Mismatch;
            _readout.Text = line;
            _readout.Foreground = color;
        }

        /// <summary>
        /// This is a debounce. Each change restarts the single 700 ms timer, so edits 200 ms apart
        /// land once, 700 ms after the last. The timer is created on the first call and reused.
        /// </summary>
        void ScheduleLand()
        {
            _readState = "landing";
            PaintReadout();
            if (_land == null) {
                _land = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
                // The timer stops before landing, so one pause lands exactly once.
                _land.Tick += (s, e) => { _land.Stop(); LandNow(); };
            }
            _land.Stop();
            _land.Start();
        }

        /// <summary>Lands whatever the window currently reads. A no-op when it already landed.</summary>
        void LandNow()
        {
            // Save and the session end call this directly. Stopping the timer here keeps a pending
            // tick from landing the same reading a second time.
            if (_land != null) _land.Stop();   // a direct call must not leave a second landing queued behind it
            if (!SetsHere) return;   // a plant in a drawing HAS no hatch of its own — the sister sets it, everywhere
            // With no plant record or no pattern, there is nothing to write.
            if (_layer == null || _def == null || string.IsNullOrEmpty(_layer.Pattern)) return;
            AllocatedHatch ah = LayerToHatch(_layer);
            // An unchanged reading writes nothing, but a "landing…" readout still has to fall back
            // to idle, or it would stay amber.
            if (_look != null && Same(ah, _look)) {
                if (_readState == "landing") { _readState = "idle"; PaintReadout(); }
                return;
            }
            Land(ah, "saved");
        }

        /// <summary>The RECTANGLE, read back as the library says it — scale CONVERTED exactly once back to
        /// drawing units at this boundary (a trip through ANY layout drifted, because
        /// the renormalisation was guarded by a Math.IEEERemainder that does not live at origin-adjacent
        /// values — it parted the ratio's back to 1.44). Fresh array, never the _look through.</summary>
        AllocatedHatch LayerToHatch(HatchStage.Layer L)
        {
            // The colour always comes from the last landed look when there is one, so the card
            // never changes the hatch colour. Slot is always 0, matching the slot Land writes.
            return new AllocatedHatch {
                Slot = 0, Pattern = L.Pattern, Scale = HatchScale.AllocToU(L.Scale), Angle = L.Angle,
                Color = _look != null ? _look.Color : L.Color,
                Transparency = L.Transparency, OriginX = L.OriginX, OriginY = L.OriginY
            };
        }

        /// <summary>Lands one reading on THIS plant, saying so out loud, and fans it to the plants ALREADY placed —
        /// which otherwise kept whatever hatch they were placed with. A change of raw SCALE on a fixed pattern is
        /// a bare scale factor there ("only the scale changes")
        ///
        /// It does NOT touch the schedule's thumbs. A plant's shot is of its INDIVIDUAL — the symbol, the tile
        /// photos, the siteplan underlay — and never of its type.
        /// A change reaches that shot only on an explicit Refresh Thumbnails.
        ///
        /// The fan-out runs AFTER the instance attribute is written and is NOT undone on refusal: the library
        /// still names the old hatch, so a later Health read re-lands it on the placed plants.</summary>
        void Land(AllocatedHatch ah, string state)
        {
            try {
                // The pattern and the origin are two separate writes. _look and the flags below
                // change only when both succeed; if either throws, the readout shows the message
                // and nothing is fanned out.
                Db.SetBlockHatch(_def.Id, "", 0, ah.Pattern, ah.Scale, ah.Angle, ah.Color, ah.Transparency);
                Db.SetBlockHatchOrigin(_def.Id, "", 0, ah.OriginX, ah.OriginY);
                // A copy is kept so later edits to ah cannot alter what counts as landed.
                _look = Copy(ah);
                _lookOwned = true;   // the session's own reading the owner set — nothing it can give back
                // Read by EndHatchSession, which announces only when something landed.
                _landedAny = true;
                _hatchTouched = true;
            } catch (System.Exception ex) {
                Fault.Note("PlantCardWindow — the plant's hatch was not saved", ex);
                _readState = "failed"; _readFail = "could not save — " + ex.Message; PaintReadout(); return;
            }
            _readState = state;
            // -1 is the "no count yet" value; PaintReadout prints neither count phrase for it.
            _followed = -1;   // the count lands after the walk below — see Followed
            PaintReadout();
            // The box beside the tile is repainted from the new _look.
            PaintDrawsFrom();
            // The placed plants are restyled only after this plant's own record is written. A
            // failure there does not undo that write.
            Follow(ah);
        }

        /// <summary>
        /// Lands the hatch on the plants ALREADY placed — and the pixels that change in EVERY open copy
        /// (THE CARD IS ONE PLANT — ONE CARD). It used to scan DYNAMIC blocks for this
        /// record's name through open databases LISTED BY DATABASE READER: exactly the pixels the Card is
        /// FORBIDDEN to read, in the case the pins forbid it hardest (a copy Landscape never opened). It asks
        /// the transaction instead, on the one copy the command holds — and reaches the copies the reader
        /// cannot: the open ones and the tab nobody has visited.
        /// </summary>
        void Follow(AllocatedHatch ah)
        {
            // The id is captured before the command runs, so the callback does not read _def
            // later.
            string recordKey = _def.Id;
            // The work runs inside a drawing command, and its result comes back to the window
            // through Dispatcher.BeginInvoke. -2 marks a failed restyle for Followed.
            ActCommands.Run("LSPLANTHATCH", () => {
                int n;
                try { n = HatchPlacer.RestylePlantHatches(recordKey, ah); }
                catch (System.Exception ex) { Fault.Note("PlantCardWindow — the placed plants kept their hatch", ex); n = -2; }
                // THE SOURCE: the schedule's BLOCK OVERLAY carries the hatch in its top half.
                // Landing a hatch CHANGES the source, not the instance — the overlay's bytes
                // are its own and the sweeps only turn when a stored hash moves, so this must say so: it
                // DELETES the overlay slot so the next sweep re-renders with the new look under one of the
                // eight frozen keys (hatch geometry is already in every key). No force-relay, no
                // RegenTag++, no per-copy edits — the card never twins.
                try { ThumbnailService.RefreshOverlayThumb(recordKey, ""); }
                catch (System.Exception ex) { Fault.Note("PlantCardWindow — the schedule picture of the hatch", ex); }
                // The window may already be closing when the command finishes. A failure to queue
                // the callback is swallowed, because the landing itself already happened.
                try { Dispatcher.BeginInvoke(new Action(() => Followed(n))); } catch { }
            });
        }

        void Followed(int n)
        {
            // A closed window ignores the late count.
            if (!IsLoaded) return;
            // The plant's own hatch was saved; only the placed copies failed, so the text says
            // both.
            if (n == -2) { _readState = "failed"; _readFail = "saved · the placed plants could not follow — Health's Fix finishes them"; }
            else _followed = n;
            PaintReadout();
            // Focus comes back only while the pointer is over the window, so it does not grab
            // focus from the drawing.
            try { if (IsMouseOver) Activate(); } catch { }
        }

        /// <summary>
        /// REVERT ON EDITOR EXIT, by the SHOT: what you saw when you sat down is what goes back at Esc —
        /// the owner's change this session, made here. The dwell threads the landing
        /// callback (INDEPENDENT EDITORS). A LINKED plant's editor has no hatch and nothing to give
        /// back: straightening the picture back would put a change of your own on a plant you never
        /// changed.
        /// </summary>
        bool PutBack()
        {
            // Nothing is put back for a view-only plant, for a tile not showing a hatch, or before
            // the first snapshot exists. A false result tells the caller nothing was restored.
            if (!SetsHere || !TileIsHatch() || _layer == null || _atTurn == null) return false;
            bool edited = !Same(LayerToHatch(_layer), _atTurn);
            // A change THIS window made to the shared hatch on an earlier pass goes back even when the
            // picture is now straight again — on a WINDOW that never landed one of its own.
            bool doneHere = _look != null && !Same(_look, _atTurn);
            // If the picture is unchanged and nothing was landed, Esc has nothing to undo.
            if (!edited && !doneHere) return false;
            // Stops a pending landing so the edit being reverted cannot land after the revert.
            if (_land != null) _land.Stop();
            // The snapshot holds drawing units; the layer holds the stage's measure, so it is
            // converted on the way in. The pattern and colour are not restored, because the card
            // never changes them.
            _layer.Scale = HatchScale.AllocFromU(_atTurn.Scale);  // drawing units back
            _layer.Angle = _atTurn.Angle;
            _layer.Transparency = _atTurn.Transparency;
            _layer.OriginX = _atTurn.OriginX;
            _layer.OriginY = _atTurn.OriginY;
            RedrawStage();
            PaintFields();
            // The snapshot is written back only if a different hatch was actually saved. Otherwise
            // only the picture changed, and it returns to idle without touching the record.
            if (doneHere) Land(Copy(_atTurn), "back");
            else { _readState = "idle"; PaintReadout(); }
            return true;
        }

        /// <summary>
        /// Out of MORE — land what the rectangle shows, then say it once ("say aloud in the
        /// other drawings once, when you leave"). ONE announce, after the land.
        /// </summary>
        void EndHatchSession()
        {
            // Any pending edit lands first, so the announcement covers the last change. A failure
            // is noted and the announcement still runs for earlier landings.
            try { LandNow(); }
            catch (System.Exception ex) { Fault.Note("PlantCardWindow — the last hatch change did not land", ex); }
            if (!_landedAny || _def == null) return;
            // Cleared before announcing, so a second end-of-session call says nothing twice.
            _landedAny = false;
            try { DrawGuard.AnnounceReach(this, "The hatch", _def.Id, _def.Name, _def.Name, null); }
            catch (System.Exception ex) { Fault.Note("PlantCardWindow — the other drawings were not told", ex); }
        }

        /// <summary>The same-world thumb beside the tile, and its name and sub — what the current hatch
        /// fills, redrawn on every change (the card never shows a wrong picture).
        /// _look CACHED in a field here, not re-read in each caller — PaintDrawsFrom runs on every
        /// committed change, and a per-call SQL round-trip was measured O(n²) in the transaction frame
        /// (drift catch 275cb).</summary>
        void PaintDrawsFrom()
        {
            // Before the first landing there is no _look and the box keeps what it had.
            if (_look == null) return;
            try {
                if (_drawsName != null) _drawsName.Text = _look.Pattern;
                if (_drawsSub != null) _drawsSub.Text = HatchSub(_look);
                if (_drawsThumb != null) {
                    string pic = PlanHatchPicture(_look);
                    // If the picture file is missing, the old thumbnail stays in place instead of
                    // going blank.
                    if (pic != null && File.Exists(pic)) {
                        var img = new System.Windows.Controls.Image {
                            Stretch = System.Windows.Media.Stretch.Uniform, Margin = new System.Windows.Thickness(3) };
                        try { img.Source = ImageCache.Get(pic, 112); } catch { }
                        _drawsThumb.Child = img;
                    }
                }
            } catch (System.Exception ex) { Fault.Note("PlantCardWindow — the box beside the tile", ex); }
        }

        string HatchSub(AllocatedHatch h)
        {
            // Here the scale is the stored value in drawing units, shown to four decimals as a
            // factor, for example "2.5× · 45°".
            return "Background Hatch · " + h.Scale.ToString("0.####", CultureInfo.InvariantCulture) + "× · "
                + h.Angle.ToString("0.#", CultureInfo.InvariantCulture) + "°"
                + (SetsHere ? " · the placed ones follow a change" : " · change it on a placed plant");
        }

        /// <summary>THIS plant's own hatch sets the pixels — a plant in a drawing does NOT (the sister does,
        /// everywhere). THE TILE'S ALONE, not the window's: PutBack and
        /// BeginHatchSession guard on it, and when the PLAN window opens a plant it lets go of the tile's
        /// brush — a reading the owner set must never be put back, nor announced as the owner's change.</summary>
        bool SetsHere { get { return DrawsHere; } }

        /// <summary>One reading of a Hatch Pattern — RECORDED, so the card can land the very thing the
        /// library named. Scale and origin compare at the precision Sheets store, with a guard
        /// against the renormalised reading missing by a ulp; everything else exactly.</summary>
        internal static bool Same(AllocatedHatch a, AllocatedHatch b)
        {
            // Two nulls are equal; one null never equals a reading.
            if (a == null || b == null) return (object)a == (object)b;
            // Pattern names compare ignoring case. Scale uses a relative tolerance with a floor of
            // 1: at scale 1000 it allows 1e-6, at 0.5 it allows 1e-9. Angle and origins use a
            // fixed 1e-6; transparency must match exactly.
            return string.Equals(a.Pattern ?? "", b.Pattern ?? "", StringComparison.OrdinalIgnoreCase)
                && Math.Abs(a.Scale - b.Scale) <= 1e-9 * Math.Max(1.0, Math.Abs(b.Scale))
                && Math.Abs(a.Angle - b.Angle) < 1e-6
                && a.Transparency == b.Transparency
                && Math.Abs(a.OriginX - b.OriginX) < 1e-6 && Math.Abs(a.OriginY - b.OriginY) < 1e-6;
        }

        static AllocatedHatch Copy(AllocatedHatch h)
        {
            // Returns a field-by-field copy, so a stored snapshot is never shared with a reading
            // that will be edited.
            if (h == null) return null;
            return new AllocatedHatch {
                Slot = h.Slot, Pattern = h.Pattern, Scale = h.Scale, Angle = h.Angle,
                Color = h.Color, Transparency = h.Transparency, OriginX = h.OriginX, OriginY = h.OriginY
            };
        }

        #endregion

        internal string DoorNow => _door;

        /// <summary>Deepen into a facet — the one way a window gets a door.</summary>
        internal void OpenDoor(string door)
        {
            _door = door;
            // The whole card is rebuilt for the new door; LedgerRight reads _door during that
            // rebuild.
            Build();
            try { CardScroll.ScrollToTop(); } catch { }
        }

        #region THE MORE LEDGER — the one stack

        /// <summary>
        /// The MORE tier: THIS PLANT (the one card under the frame) may open the DOORS into the Plant
        /// Library and the Plant Type, never replace the card — one
        /// length/height/spread block, and the catalog numbers written once.
        ///
        /// The ledger is car-dash HONESTY about what the record carries: every value is the absence
        /// glyph (·) when the record has nothing, and an unstored planting height is a "~" measurement
        /// guess.
        /// </summary>
        void LedgerRight()
        {
            if (_door != null) {
                try { if (LedgerDoor(_door)) return; }
                catch (System.Exception ex) { Fault.Note("PlantCardWindow — a door did not open", ex); }
                // When opening a door throws or returns false, the door is dropped and the plain
                // card is built in its place.
                _door = null;     // a broken door closes — the card under it still opens
            }
            // The head changes what a group MEANS, never the two facets' shared content: THIS
            // PLANT (How It Draws, Its Sizes) fixes once; WHERE IT IS is
            // shared. The THREE later sisters say so IN THE WORDS — identical naming conventions per
            // tier — WHAT IT DRAWS AS over YOUR RECORD, WHERE IT IS over EVERY DRAWING.
            if (DrawsHere) {
                // THIS PLANT: the plant's own way of drawing, its own sizes, its places.
                ThisOneFirst(Host);
                // This branch returns early, so a placed plant never gets More About It or the
                // custom properties.
                Host.Children.Add(LGroup("How It Draws", "saves as you choose",
                    LHowItDraws()));
                Host.Children.Add(LGroup("Its Sizes", "from the Plant Card",
                    LItsSizes()));
                Host.Children.Add(LGroup("Where It Is Drawn",
                    PlantCardLaw.WhereSub(OnJob(), PlantCardLaw.DrawingsWord(_placed)),
                    PlacedBody(), folded: true));
                return;
            } else {
                // THE INDIVIDUAL's foldable rows hold EXACTLY the TYPE's sizes: the plant's sizes open
                // in THIS plant; the folds carry the numbers the TYPE owns — written ONCE, here.
                Host.Children.Add(LGroup("Sizes", "sizes in " + MadeUnits.WordOf(_unit), LSizes()));
                Host.Children.Add(LGroup("Water · Wind · Sun", "", LWaterWindSun()));
                // THE TYPE's law for the sister's own group — WHAT IT DRAWS AS over what the type
                // LETS you choose: composition follows the TYPE, not the record.
                // A bed never shows it: there is nothing to compose.
                if (PlantCardLaw.ShowsWhatItDrawsAs(Door)) {
                    Host.Children.Add(LGroup("What It Draws As",
                        "1 planting · " + OnJob() + " placed", LWhatItDrawsAs()));
                    Host.Children.Add(LGroup("Placed", OnJob() + " on the project", PlacedBody(), folded: true));
                }
            }
            // MORE ABOUT IT is the attach point of SHARED property sets — the TEXT only.
            // The PICTURES read top-down at the input edge; and the
            // sizes/water/wind/sun/growth FoldRows are the ONE way into an individual's numbers — no
            // ledger rows beside them. A SEARCHED Plant Type's head is all rectangle, so the group is
            // COLLAPSED there, recording the ledger's own split.
            var more = LMoreRows();
            // On the project door the group starts collapsed, and its subtitle lists the labels of
            // the rows that had content.
            bool typeDoor = Door == PlantCardLaw.Door.Project;
            Host.Children.Add(LGroup("More About It",
                typeDoor ? string.Join(" · ", _moreLabels) : "", more, folded: typeDoor));
            Host.Children.Add(CustomProperties());
        }

        /// <summary>One ledger group inside a 10-pt card — the same frame the faces and the boxes wear,
        /// with this window's own rows under it.</summary>
        Border LGroup(string title, string sub, UIElement body, bool folded = false)
        {
            Border b = Frame.LedgerGroup(title, sub, body, folded);
            // Groups are indexed by title; a later group with the same title replaces the earlier
            // entry.
            _boxes[title] = b;
            return b;
        }

        TextBlock LVal(string text, bool num = false)
        {
            // An empty value reads "not set". A leading "~" marks a placeholder: it is shown
            // muted, with the tilde removed and no tooltip.
            if (string.IsNullOrEmpty(text)) return Frame.Words("not set", false, "HnInk3");
            if (text[0] == '~') return Frame.Words(text.Substring(1), false, "HnInk3");
            TextBlock t = Frame.Words(text, num, "HnInk");
            t.ToolTip = text;
            return t;
        }

        /// <summary>A sub-heading band inside a ledger group.</summary>
        void LSub(StackPanel host, string text)
        {
            var t = new TextBlock {
                Text = text ?? "", FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                Foreground = B("HnInk3"), Margin = new Thickness(12, 6, 0, 3)
            };
            host.Children.Add(new Border {
                Background = B("HnKeyCell"), BorderBrush = B("HnPanel"), BorderThickness = new Thickness(0, 1, 0, 0), Child = t
            });
        }

        /// <summary>
        /// THIS PLANT's mark at the end of a fixed sizes row — a low amber mark, the card's plant
        /// signal. Only under THIS PLANT at System level; it sets that tier apart at
        /// a glance and it is never gold.
        /// </summary>
        UIElement LDot(string key)
        {
            // No mark on the card tier, and none unless the key is overridden or typed in this
            // project; a null tells the row to show nothing.
            if (_tier == Tier.Card || (!Over(key) && !_typed.ContainsKey(key))) return null;
            return new System.Windows.Shapes.Ellipse {
                Width = 7, Height = 7, Fill = B("HnAmber"),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "this project's own value"
            };
        }

        /// <summary>One LEDGER number rendered for reading in the SAVED unit — a span keeps its en dash ("3 – 4 m").</summary>
        string Shown(string key)
        {
            return PlantUnits.Three(PlantUnits.Show(Now(key), key, _unit), _unit);
        }

        /// <summary>The unit word a row's number carries, with its leading space — none for an imperial unit.</summary>
        string UnitOf(string key)
        {
            // Imperial units get no trailing word, presumably because the shown number already
            // carries its mark.
            string u = PlantUnits.ShownUnit(key, _unit);
            return MadeUnits.IsImperial(u) ? "" : " " + MadeUnits.WordOf(u);
        }

        /// <summary>One ledger row's span, en dash ("3 – 4 m"): "-min" for a range, the BASE alone when the _min is not stored and for a fixed number.</summary>
        string NowSpan(string lo, string hi)
        {
            // The minimum is used only when it is stored. "3" and "4" give "3 – 4 m"; equal ends,
            // or only one end, give a single "4 m"; with neither, the result is empty and no unit
            // is added.
            string t = Now(lo).Length > 0 ? Shown(lo) : "";
            string p = Shown(hi);
            string n = t.Length > 0 && p.Length > 0 && t != p ? t + " – " + p : (p.Length > 0 ? p : t);
            return n.Length > 0 ? n + UnitOf(hi) : "";
        }

        string DensityWords()
        {
            bool touch = PlantDensity.IsTouching(Now("spacing_mode"));
            double spread = PlantFields.NumOr(Now("mature_spread_m"), 0);
            // The touching figure needs a positive mature spread; without one, only the mode and
            // any typed count are shown.
            string area = spread > 0 ? PlantDensity.Approx(PlantCardLaw.PerM2Of(spread)) : "";
            if (touch) return "Touching" + (area.Length > 0 ? " · " + area + " /m²" : "");
            string manual = Now("spacing_per_m2");
            return "By number · " + (manual.Length > 0 ? manual + " /m²" : "none typed")
                + (area.Length > 0 ? " · touching would be " + area : "");
        }

        /// <summary>The SIZES group — the LEDGER: WHAT YOU PLANT over FULL GROWN over its doorway rows.
        /// Behaviour (WATER · WIND · SUN) leaves for its own fold ABOVE this one
        /// (THIS PLANT's "rearranged here, this group loses the WATER · WIND ·
        /// SUN section and that data is placed into a new group labelled 'Water · Wind · Sun' above
        /// Sizes"); the range pairs are the LAW's — MIN at the LEFT in both fields (PlantCardLaw).</summary>
        UIElement LSizes()
        {
            var body = new StackPanel();
            LSub(body, PlantCardLaw.WhatYouPlantSub(Door));
            foreach (string k in PlantCardLaw.WhatYouPlant) {
                string key = k;
                // On the card tier every size row is a muted placeholder with no door and no mark.
                if (_tier == Tier.Card)  // THIS PLANT wears exactly the PLANT's ROWS
                    Frame.LedgerRow(body, key, PlantCardLaw.SizeLabel(key),
                        LVal("~a project types it"), null, null);
                else {
                    string n = Now(key).Length > 0 ? Shown(key) + UnitOf(key) : "~not typed yet";
                    Frame.LedgerRow(body, key, PlantCardLaw.SizeLabel(key), LVal(n, true), () => OpenDoor("size:" + key), LDot(key));
                }
            }
            LSub(body, "Full Grown");
            foreach (string k in PlantCardLaw.FullGrown) {
                string key = k;
                // The minimum key is built by text replacement, for example "mature_spread_m" to
                // "mature_spread_min_m". Replace changes every "_m", so keys must contain only the
                // trailing one.
                string n = NowSpan(key.Replace("_m", "_min_m"), key);
                Frame.LedgerRow(body, key, PlantCardLaw.SizeLabel(key), LVal(n.Length > 0 ? n : "~not set", true), () => OpenDoor("range:" + key), LDot(key));
            }
            string rateHere = Now("growth_rate");
            Frame.LedgerRow(body, "growth_rate", "Growth Rate", LVal(rateHere.Length > 0 ? rateHere : "~not set", false), () => OpenDoor("growth_rate"), LDot("growth_rate"));
            Frame.LedgerRow(body, "spacing_per_m2", "Plants per m²", LVal(DensityWords(), false), () => OpenDoor("density"), LDot("spacing_per_m2"));
            foreach (string[] f in FactRows) {
                string key = "aub_" + f[1];
                // Time to full growth and life span are always listed. Other fact rows are skipped
                // when P(key) has text.
                bool ranged = f[1] == "TimeToFullGrowth" || f[1] == "LifeSpan";
                string t = Now(key);
                if (!ranged && P(key).Length > 0) continue;
                Frame.LedgerRow(body, key, f[0], LVal(t.Length > 0 ? t : "~not set", false),
                    () => OpenDoor("type:" + key), LDot(key));
            }
            return body;
        }

        /// <summary>WATER · WIND · SUN — the behaviour group, its OWN
        /// (THIS PLANT: rearranged here, "this group loses the WATER · WIND · SUN section and that data
        /// is placed into a new group labelled 'Water · Wind · Sun' above Sizes"). The band wears CATALOG
        /// weight, never hatch weight — and the group renders once, serving both tiers.</summary>
        UIElement LWaterWindSun()
        {
            var body = new StackPanel();
            // A missing value shows as a muted "not set"; each row opens its picker door.
            foreach (string k in new[] { "water_category", "wind", "sun" }) {
                string key = k, v = Now(key);
                Frame.LedgerRow(body, key, LabelOf(key), LVal(v.Length > 0 ? v : "~not set"),
                    () => OpenDoor("pick:" + key), LDot(key));
            }
            return body;
        }

        /// <summary>THE TYPE's law for the sister's own ledger: composition belongs to the TYPE, not
        /// the record — one row, the Planting the record's planting counts once, saying so in the
        /// SUB. Further sub-plantings would join as rows beside this one, under their
        /// own fold; today there is exactly one and no Add Planting door exists yet.</summary>
        UIElement LWhatItDrawsAs()
        {
            var body = new StackPanel();
            string line = PlantCardLaw.PlantingRow(LookName(), Sz("mature_spread_m"));
            Frame.LedgerRow(body, "planting", "Planting", LVal(line),
                () => OpenSister(PlantCardWindow.Tier.Card), null);
            return body;
        }

        /// <summary>The MORE ABOUT IT rows — names, design use, the habitat facets, remarks. Their values
        /// are INERT here; the dereference is the Plant Type Card's notation +
        /// authority line, a ruling still awaited. "Names" is the one ledger door: it opens the
        /// plant's name as its own small window from anywhere.</summary>
        static string[][] MoreRowList()
        {
            return new[] {
                new[] { "names", "Names" },
                new[] { "design_use", "Design Use" },
                new[] { "habitat", "Habitat" },
                new[] { "form", "Form" },
                new[] { "soil", "Soil" },
                new[] { "foliage", "Foliage" },
                new[] { "flowers", "Flowers" },
                new[] { "fruits_propagation", "Fruits" },
                new[] { "aroma", "Aroma" },
                new[] { "bark_trunk", "Bark and Trunk" },
                new[] { "roots", "Roots" },
                new[] { "remarks", "Remarks" },
            };
        }

        UIElement LMoreRows()
        {
            // Cleared on every rebuild, because the More About It subtitle is joined from this
            // list.
            _moreLabels.Clear();
            var body = new StackPanel();
            foreach (string[] row in MoreRowList()) {
                string key = row[0], n = key == "names" ? NamesLine() : Now(key);
                // Empty and whitespace-only values get no row, and their labels stay out of the
                // subtitle.
                if (string.IsNullOrWhiteSpace(n)) continue;
                _moreLabels.Add(row[1]);
                TextBlock val = LVal(n);
                // Amber is used for a project override or a typed value. Names never gets it,
                // since its value is assembled by NamesLine.
                if (key != "names" && (Over(key) || _typed.ContainsKey(key)))
                    val.Foreground = B("HnAmber");   // this project's own words — the card's one plant signal, off THIS PLANT
                // Names opens the rename window; every other row opens its text door.
                Frame.LedgerRow(body, key, row[1], val, key == "names" ? new Action(Rename) : (() => OpenDoor("text:" + key)));
            }
            return body;
        }

        #endregion
    }
}
