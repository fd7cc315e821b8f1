/*
 * Runs the hatch tab of a card window. Angle sliders and text boxes are kept in step. The two plan
 * slots are read into allocations and drawn as ghost previews on three stages: one for each slot
 * alone, and one merging both. A drag on a slot's own stage writes the layer's scale back into
 * that slot's box and keeps the layer, so its origin survives later redraws and is stored on save.
 * Deleting a variant, clearing and saving all write through Db and then call _onChanged with the
 * variant key. The _hatchLoaded flag holds back redraws while fields are reset in code, and the
 * kerb helpers merge the variant's stored numbers with unsaved drafts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    // Ghost-preview the hatch allocation being edited right in the card.
    public partial class CardSheetWindow
    {
        // Which panel a control belongs to: in row one (H1 / H2), or section (HS).
        void AngleRow(object sender, out Slider sl, out TextBox box)
        {
            if (sender == (object)H1AngleSlider || sender == (object)H1Angle) { sl = H1AngleSlider; box = H1Angle; return; }
            if (sender == (object)H2AngleSlider || sender == (object)H2Angle) { sl = H2AngleSlider; box = H2Angle; return; }
            // Any sender that is not one of H1's or H2's angle controls is taken as the section
            // row.
            sl = HSAngleSlider; box = HSAngle;
        }

        void AngleSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Writing the box from the slider raises AngleBox_Changed, which would set the slider
            // again; the flag makes that echo return at once, and the reverse path works the same
            // way.
            if (_angleSync) return;
            AngleRow(sender, out Slider sl, out TextBox box);
            _angleSync = true;
            // At most one decimal is shown and the invariant culture is used, so the box parses
            // back: 45.25 shows as "45.3" and 30 shows as "30".
            box.Text = sl.Value.ToString("0.#", CultureInfo.InvariantCulture);
            _angleSync = false;
            if (_hatchLoaded) UpdatePreview();
        }

        void AngleBox_Changed(object sender, TextChangedEventArgs e)
        {
            if (_angleSync) return;
            AngleRow(sender, out Slider sl, out TextBox box);
            // Text that does not parse leaves the slider where it is, but the preview still
            // redraws; ReadRow then falls back to the catalogued angle for that slot.
            if (double.TryParse((box.Text ?? "").Trim(), NumberStyles.Any,
                CultureInfo.InvariantCulture, out double v))
            {
                _angleSync = true;
                sl.Value = Norm360(v);   // out-of-range values wrap instead of snapping to the end
                _angleSync = false;
            }
            if (_hatchLoaded) UpdatePreview();
        }

        // Which controls belong to a given panel, so selecting a hatch there
        // auto-loads ITS pattern's values rather than another panel's.
        void Row(object sender, out TextBox scale, out TextBox angle, out TextBox color)
        {
            // Any sender other than H1 or its three boxes resolves to the H2 row; Hatch_Changed
            // calls this only for H1 or H2.
            if (sender == (object)H1 || sender == (object)H1Scale || sender == (object)H1Angle || sender == (object)H1Color)
            { scale = H1Scale; angle = H1Angle; color = H1Color; return; }
            scale = H2Scale; angle = H2Angle; color = H2Color;
        }

        void Hatch_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_hatchLoaded) return;   // loading — don't let a transient dropdown event wipe the saved values
            // Only the two plan dropdowns are seeded, and only when the chosen option has a
            // symbol; choosing HS or an option without a symbol keeps whatever is typed.
            if (sender is ComboBox cb && cb.SelectedItem is HatchOpt seeded && seeded.Sym != null
                && (sender == (object)H1 || sender == (object)H2))
            {
                Row(sender, out TextBox sc, out TextBox an, out TextBox co);
                CultureInfo inv = CultureInfo.InvariantCulture;
                sc.Text = seeded.Sym.HatchScale.ToString(inv);                      // the catalogued scale
                an.Text = "0";                                                      // the angle starts square
                co.Text = seeded.Sym.HatchColor ?? "";                              // and the catalogued colour, so the swatch lights up
            }
            // Runs for every dropdown, HS included, once loading is done.
            ShowMissingPatterns();
            UpdatePreview();
        }

        void Field_Changed(object sender, RoutedEventArgs e)
        {
            if (_hatchLoaded) UpdatePreview();
        }

        /// <summary>
        /// Returns null for an empty slot. Scale and angle that do not parse fall back to the
        /// catalogued values, so an empty scale box previews at Sym.HatchScale. A blank colour
        /// becomes null, and a missing transparency box gives 0.
        /// </summary>
        AllocatedHatch ReadRow(ComboBox cb, TextBox scale, TextBox angle, TextBox color, int slot,
            TextBox transp = null)
        {
            HatchOpt opt = cb.SelectedItem as HatchOpt;
            if (opt == null || opt.Sym == null) return null;
            return new AllocatedHatch
            {
                Slot = slot, Pattern = opt.Sym.HatchPattern,
                Scale = ParseD(scale.Text, opt.Sym.HatchScale),
                Angle = ParseD(angle.Text, opt.Sym.HatchAngle),
                Color = string.IsNullOrWhiteSpace(color.Text) ? null : color.Text.Trim(),
                Transparency = transp == null ? 0 : ParseTransp(transp.Text)                // 0–90 %
            };
        }

        // A transparency percentage, clamped to 0 (none) … 90.
        static int ParseTransp(string s)
        {
            // The text is rounded after parsing, with 0 as the fallback: "45.6" gives 46, "150"
            // clamps to 90, "-5" gives 0, and "abc" gives 0. Math.Round rounds halves to even, so
            // "12.5" gives 12.
            int v = (int)Math.Round(ParseD(s, 0));
            return v < 0 ? 0 : v > 90 ? 90 : v;
        }

        /// Three stages — h1, h2, and the merge of them both — built once.
        void EnsureStages()
        {
            // All three stages are created together, so a non-null merge stage means the other two
            // exist. Returning early keeps the Changed handlers from being attached twice.
            if (_stMerge != null) return;
            _stMerge = new HatchStage { Interactive = false };   // the merge shows, it is not edited here
            _st1 = new HatchStage();
            _st2 = new HatchStage();
            // Slot numbers 0 and 1 match the Slot values that ReadRow and SaveRow use for H1 and
            // H2.
            _st1.Changed += delegate { StageEdited(0); };
            _st2.Changed += delegate { StageEdited(1); };
            MergeHost.Child = _stMerge;
            H1Host.Child = _st1;
            H2Host.Child = _st2;
        }

        /// Dragged on its own canvas: the slot's scale box follows the layer's
        /// scale, the dragged layer is kept, and the preview is redrawn.
        void StageEdited(int slot)
        {
            // Only Layers[0] is read, because UpdatePreview puts at most one layer on each slot
            // stage.
            HatchStage st = slot == 0 ? _st1 : _st2;
            if (st == null || st.Layers.Count == 0) return;
            (slot == 0 ? H1Scale : H2Scale).Text = HatchScale.AllocText(st.Layers[0].Scale);
            // Keeping the dragged layer means the next UpdatePreview passes it to StageLayer as
            // keep, so its origin is not reset.
            if (slot == 0) _o1 = st.Layers[0]; else _o2 = st.Layers[0];
            // UpdatePreview reads the scale box again, so the merge stage picks up the dragged
            // scale too.
            UpdatePreview();
        }

        /// The allocation as a draggable layer, KEEPING the origin already dragged —
        /// otherwise every redraw would snap the pattern back to where it was.
        static HatchStage.Layer StageLayer(AllocatedHatch a, HatchStage.Layer keep)
        {
            // An empty slot yields null, so UpdatePreview drops the kept layer. A later refill of
            // the slot then starts from the allocation's own origin.
            if (a == null) return null;
            return new HatchStage.Layer
            {
                Pattern = a.Pattern, Scale = HatchScale.AllocFromU(a.Scale), Angle = a.Angle,
                Color = a.Color, Transparency = a.Transparency,
                OriginX = keep != null ? keep.OriginX : a.OriginX,
                OriginY = keep != null ? keep.OriginY : a.OriginY
            };
        }

        // Redraw the three stages from the current field values.
        void UpdatePreview()
        {
            HatchScale.ReadDrawingUnit();
            // The stages are built on the first redraw, so any handler that reaches this point can
            // use them.
            EnsureStages();
            _stMerge.CaptionMmPerU = _st1.CaptionMmPerU = _st2.CaptionMmPerU = HatchScale.AllocMmPerU;
            _a1 = ReadRow(H1, H1Scale, H1Angle, H1Color, 0, H1Transp);
            _a2 = ReadRow(H2, H2Scale, H2Angle, H2Color, 1, H2Transp);
            _o1 = StageLayer(_a1, _o1);
            _o2 = StageLayer(_a2, _o2);
            // The allocations are given the kept origin, so _a1 and _a2 agree with what the stages
            // show.
            if (_a1 != null) { _a1.OriginX = _o1.OriginX; _a1.OriginY = _o1.OriginY; }
            if (_a2 != null) { _a2.OriginX = _o2.OriginX; _a2.OriginY = _o2.OriginY; }
            _st1.Layers.Clear(); if (_o1 != null) _st1.Layers.Add(_o1);
            _st2.Layers.Clear(); if (_o2 != null) _st2.Layers.Add(_o2);
            // The merge stage holds the very same layer objects as the slot stages, with H1's
            // added before H2's.
            _stMerge.Layers.Clear();
            if (_o1 != null) _stMerge.Layers.Add(_o1);
            if (_o2 != null) _stMerge.Layers.Add(_o2);
            // An error during redraw is shown in HatchMsg rather than thrown out of the event
            // handler; the inner catch covers a failure while writing that message.
            try
            {
                using (new ThumbnailService.WorldUcsScope())   // a ghost must not rotate with the user's view
                {
                    _st1.Redraw();
                    _st2.Redraw();
                    _stMerge.Redraw();
                }
            }
            catch (Exception ex) { try { HatchMsg.Text = ex.Message; } catch { } }
        }

        // Delete a variant nothing in the project is drawn with.
        void DeleteVariant_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button's DataContext is the variant row it sits in; any other sender, or a
                // row without a key, does nothing.
                FrameworkElement fe = sender as FrameworkElement;
                VariantRow row = fe == null ? null : fe.DataContext as VariantRow;
                if (row == null || string.IsNullOrEmpty(row.Key)) return;
                // With any placed objects, for example 3, only the warning is shown and nothing is
                // removed.
                int placed = CountPlacedOf(row.Key);
                if (placed > 0)
                {
                    MessageBox.Show(placed.ToString() + " object(s) in this project are drawn as \"" + VariantLabel(row.Key)
                        + "\".\n\nDelete would leave them describing a variant that no longer exists. Erase them, or change them to another variant first — editing this variant's properties re-tags them all in one act.",
                        Brand.Product, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Returns without change unless the user confirms.
                if (!Ask.Act(this, "Delete the Variant",
                    "Delete the variant \"" + VariantLabel(row.Key) + "\" of " + _def.Name + "?",
                    "Nothing is drawn with it. Its hatch allocation and its code override go with it.",
                    "Delete the Variant", "Keep It", "This cannot be undone with Ctrl+Z."))
                    return;
                // The key is captured before the list is rebuilt; the status text and the callback
                // both use it afterwards.
                string vk = row.Key;
                if (!RemoveVariantKey(vk, out string err))
                {
                    VariantsNote.Text = "not deleted \"" + VariantLabel(vk) + "\": " + err;
                    return;
                }
                // The cached counts are dropped before the list is rebuilt, so the rebuilt rows do
                // not show stale numbers.
                InvalidatePlacedCounts();
                BuildVariantsList();
                VariantsNote.Text = "deleted \"" + VariantLabel(vk) + "\".";
                // An exception from the listener is swallowed, so a completed delete is not
                // reported as "delete failed".
                if (_onChanged != null) { try { _onChanged(vk); } catch { } }
            }
            catch (Exception ex) { try { VariantsNote.Text = "delete failed: " + ex.Message; } catch { } }
        }

        // Remove one variant's row; its hatches, overlay settings, code override and
        // overlay cache go with it, each on a best-effort basis.
        bool RemoveVariantKey(string vk, out string err)
        {
            // Only a failure to remove the variant row returns false. Each later cleanup step has
            // its own empty catch, so one failure does not skip the rest, and the method still
            // returns true.
            err = null;
            try { Db.RemoveBlockVariant(_def.Id, vk); }
            catch (Exception ex)
            {
                Fault.Note("CardSheetWindow.DeleteVariant_Click - the variant row itself was not removed", ex);
                err = ex.Message;
                return false;
            }
            try { Db.ClearBlockHatches(_def.Id, vk); } catch { }
            try { ClearOverlaySettings(ThumbnailService.VariantSuffix(vk)); } catch { }
            try { Db.SetCodeOverride(_def.Id, vk, ""); } catch { }
            try { ThumbnailService.DeleteOverlayCache(_def.Id, vk); } catch { }
            return true;
        }

        // Blank the overlay shapes and offsets stored for this material under a variant suffix.
        void ClearOverlaySettings(string sfx)
        {
            // Five keys are blanked with an empty string: the bare shapes key, shapes _0 and _1,
            // and offsets _0 and _1, each built as prefix + material id + suffix.
            Db.SetSetting("ovl_shapes_" + _def.Id + sfx, "");
            Db.SetSetting("ovl_shapes_" + _def.Id + sfx + "_0", "");
            Db.SetSetting("ovl_shapes_" + _def.Id + sfx + "_1", "");
            Db.SetSetting("ovl_off_" + _def.Id + sfx + "_0", "");
            Db.SetSetting("ovl_off_" + _def.Id + sfx + "_1", "");
        }

        /// <summary>
        /// Returns true with no dialog when no slot is filled. Returns false if DrawGuard refuses.
        /// Otherwise returns the user's answer to the confirmation.
        /// </summary>
        bool AskClearHatches()
        {
            var going = new List<string>();
            if (SlotFilled(H1)) going.Add("Background Hatch — " + SlotName(H1));
            if (SlotFilled(H2)) going.Add("Overlay Hatch — " + SlotName(H2));
            if (SlotFilled(HS)) going.Add("SECTION hatch — " + SlotName(HS) + "  (set in the 🧱 Build-up window)");
            if (going.Count == 0) return true;
            // The label carries the variant name in parentheses only when a variant key is set.
            if (DrawGuard.RefuseClear(this, "the hatches", _def.Name,
                string.IsNullOrEmpty(_variantKey) ? _def.Name : _def.Name + " (" + VariantLabel(_variantKey) + ")",
                DrawGuard.Variant(_variantKey ?? "")))
                return false;
            return Ask.Act(this, "Clear the Hatches", "Clear " + _def.Name + "'s hatches?",
                "These go:\n    " + string.Join("\n    ", going.ToArray())
                + "\n\nTheir scale, angle, colour and transparency go with them. Other variants of this material keep theirs.",
                "Clear the Hatches", "Keep Them", "This window cannot bring them back.");
        }

        static bool SlotFilled(ComboBox box)
        {
            // A null box, or a selected item that is not a HatchOpt, counts as empty.
            HatchOpt opt = box == null ? null : box.SelectedItem as HatchOpt;
            return opt != null && opt.Sym != null;
        }

        static string SlotName(ComboBox box)
        {
            HatchOpt opt = box == null ? null : box.SelectedItem as HatchOpt;
            // Falls back to "(unnamed)" when nothing is selected or the option has no name.
            return opt != null && !string.IsNullOrEmpty(opt.Name) ? opt.Name : "(unnamed)";
        }

        void ClearHatches_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!AskClearHatches()) return;
                // Only this variant's hatches and overlay data are removed; other variants keep
                // theirs.
                Db.ClearBlockHatches(_def.Id, _variantKey);
                ClearOverlaySettings(ThumbnailService.VariantSuffix(_variantKey));
                // The in-memory offsets of both slots are zeroed to match the offset settings just
                // blanked.
                _offX[0] = _offY[0] = _offX[1] = _offY[1] = 0;
                ThumbnailService.DeleteOverlayCache(_def.Id, _variantKey);

                _hatchLoaded = false;   // the resets below must not redraw one by one
                if (_hatchOpts != null)
                {
                    // The item sources are assigned again before index 0 is selected in each
                    // dropdown.
                    H1.ItemsSource = _hatchOpts;
                    H2.ItemsSource = _hatchOpts;
                    HS.ItemsSource = _hatchOpts;
                }
                H1.SelectedIndex = 0;
                H2.SelectedIndex = 0;
                HS.SelectedIndex = 0;
                H1Scale.Text = H2Scale.Text = HSScale.Text = "";
                H1Angle.Text = H2Angle.Text = HSAngle.Text = "0";
                H1Color.Text = H2Color.Text = HSColor.Text = "";
                H1Transp.Text = H2Transp.Text = HSTransp.Text = "0";

                // A plant seeded from its symbol keeps the link while it is still placed.
                string where = null;
                if (_softHatchSeed != null)
                {
                    bool placed;
                    // If the placed check throws, the material is treated as placed, so the symbol
                    // link is kept rather than dropped.
                    try { placed = JobCount.KeysInJob().Contains(CountEngine.KeyOf(_def)); }
                    catch { placed = true; }
                    if (placed) where = WherePlacedInJob(_def.Name ?? "");
                    else
                    {
                        // When nothing is placed, the link is dropped both in Db and in memory;
                        // the message below then takes its "removed" branch.
                        Db.SetBlockSymbol(_def.Id, null);
                        _def.SymbolId = null;
                        _softHatchSeed = null;
                    }
                }
                // Turned back on before the single redraw that follows.
                _hatchLoaded = true;
                ShowMissingPatterns();
                UpdatePreview();
                // The message depends on the state: a non-null place means the symbol link stays;
                // no seed and no symbol means everything is gone; anything else means only the
                // allocation was cleared.
                HatchMsg.Text = where != null
                    ? "hatch cleared — the SYMBOL link stays because " + _def.Name + " is still placed in this project (" + where + "), so the tab will show the symbol's hatch again. Erase those instances and clear again to drop it completely."
                    : _softHatchSeed == null && _def.SymbolId == null
                        ? "removed — " + _def.Name + " has no hatch and no symbol now; the picker will ask on its next placement."
                        : "allocation cleared.";
                if (_onChanged != null) { try { _onChanged(_variantKey); } catch { } }
            }
            catch (Exception ex) { HatchMsg.Text = "clear failed: " + ex.Message; }
        }

        /// <summary>
        /// The calibrate targets 1 and 2 become slots 0 and 1 further down.
        /// </summary>
        void CalibrateH1_Click(object sender, RoutedEventArgs e) { StartCalibrate(1); }

        void CalibrateH2_Click(object sender, RoutedEventArgs e) { StartCalibrate(2); }

        // Measure a feature of a ghost sample in the drawing and scale the hatch so
        // that feature comes out at the real size the user gives.
        void StartCalibrate(int t)
        {
            // Stops a second calibration from starting while one is still in progress.
            if (_calibrating) return;
            if (_placementMode)
            {
                HatchMsg.Text = "Set the scale BEFORE placing — use the ▨ Hatches button first.";
                return;
            }
            // While a modal dialog runs on this thread, the windows are not hidden for picking;
            // the user is told to open the card on its own instead.
            if (System.Windows.Interop.ComponentDispatcher.IsThreadModal)
            {
                HatchMsg.Text = "Set Real Size works on the card opened on its own — open this variant's card from Project Items and set the size there.";
                MessageBox.Show(this, HatchMsg.Text, "Set Real Size", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            HatchOpt opt = (t == 1 ? H1 : H2).SelectedItem as HatchOpt;
            if (opt == null || opt.Sym == null) { HatchMsg.Text = "Pick that hatch first."; return; }

            CultureInfo inv = CultureInfo.InvariantCulture;
            TextBox scaleBox = t == 1 ? H1Scale : H2Scale;
            // A scale that does not parse, or is at or below 1e-9, is measured as 1.
            if (!double.TryParse((scaleBox.Text ?? "").Trim(), NumberStyles.Any, inv, out double cur) || cur <= 1e-9)
                cur = 1;

            HatchMsg.Text = "Switching to the drawing — drop a sample, then snap two points…";
            _calibrating = true;
            // The slot pickers and Save stay disabled until the finally block below turns them
            // back on.
            H1.IsEnabled = H2.IsEnabled = HS.IsEnabled = SaveHatchBtn.IsEnabled = false;

            // Every visible window of this add-in steps aside while the user picks.
            var hidden = new List<Window>();
            try
            {
                var ours = new List<Window>();
                // Only visible windows from this assembly are collected, and the list is filled
                // before any window is hidden. Each hide has its own try, and only windows that
                // did hide are shown again.
                foreach (PresentationSource src in PresentationSource.CurrentSources)
                {
                    Window w = src == null ? null : src.RootVisual as Window;
                    if (w != null && w.IsVisible && w.GetType().Assembly == typeof(CardSheetWindow).Assembly)
                        ours.Add(w);
                }
                foreach (Window w in ours)
                {
                    try { w.Hide(); hidden.Add(w); } catch { }
                }
            }
            catch { }
            // Makes sure this card is hidden even if the enumeration above missed it or failed.
            if (!hidden.Contains(this) && IsVisible)
            {
                try { Hide(); hidden.Add(this); } catch { }
            }

            double measured;
            // The feature is measured with the ghost sample at the current scale; a result at or
            // below 1e-9 is treated as a cancel.
            try { measured = LandscapeSuite.Drawing.HatchPlacer.MeasureGhostHatch(opt.Sym.HatchPattern, cur); }
            catch (Exception ex)
            {
                measured = 0;
                HatchMsg.Text = "Measure failed: " + ex.Message;
            }
            finally
            {
                // The windows come back and the controls are turned on again whether the
                // measurement succeeded, failed or threw.
                foreach (Window w in hidden)
                {
                    try { w.Show(); } catch { }
                }
                _calibrating = false;
                H1.IsEnabled = H2.IsEnabled = HS.IsEnabled = SaveHatchBtn.IsEnabled = true;
            }

            if (measured <= 1e-9)
            {
                // A "failed" message already in HatchMsg is kept; otherwise the text says the
                // calibration was cancelled.
                if (HatchMsg.Text.IndexOf("failed") < 0) HatchMsg.Text = "Calibration cancelled.";
                return;
            }
            string answer = TextPrompt.Ask(this, "Real size",
                "That feature is " + measured.ToString("0.###", inv) + " units at the current scale (" + cur.ToString("0.####", inv)
                + ").\nWhat real size should it be (drawing units, e.g. 300 for 300 mm)?", "300");
            if (string.IsNullOrWhiteSpace(answer)
                || !double.TryParse(answer.Trim(), NumberStyles.Any, inv, out double real) || real <= 0)
            {
                HatchMsg.Text = "Calibration cancelled.";
                return;
            }
            // The scale changes in proportion to the size: at scale 1 a feature that measures 150
            // and should be 300 gives a scale of 2; at scale 0.5 a feature measuring 75 and wanted
            // at 300 also gives 2.
            double scale = cur * real / measured;
            // UpdatePreview reads this box, so the preview shows the new scale.
            scaleBox.Text = scale.ToString("0.####", inv);
            HatchMsg.Text = "Scale set: that feature = " + real.ToString() + " units when placed.";
            UpdatePreview();
            int slot = t == 1 ? 0 : 1;
            // The new scale is also pushed into the edit stage, but only when the calibrated slot
            // is the one open there (_hEdit).
            if (_hEdit == slot)
            {
                _hScale = scale;
                StageHatch(slot, true);
            }
        }

        bool HasOverlaySel()
        {
            // Only the two plan slots count; the section slot does not.
            return (H1.SelectedItem as HatchOpt)?.Sym != null || (H2.SelectedItem as HatchOpt)?.Sym != null;
        }

        void SaveHatches_Click(object sender, RoutedEventArgs e)
        {
            // In placement mode, saving needs at least one plan hatch.
            if (_placementMode && !HasOverlaySel())
            {
                HatchMsg.Text = "Please fill at least one plan hatch — H1 (and H2 if you want a second layer). The section hatch is not needed to place a plan.";
                return;
            }
            try
            {
                // Slots 0, 1 and 2 are stored in order. A slot that the drawing guard refuses to
                // clear is skipped without stopping the others.
                SaveRow(H1, H1Scale, H1Angle, H1Color, 0, H1Transp);
                SaveRow(H2, H2Scale, H2Angle, H2Color, 1, H2Transp);
                SaveRow(HS, HSScale, HSAngle, HSColor, 2, HSTransp);
                // The overlay thumbnail is refreshed once, after all three slots are stored.
                ThumbnailService.RefreshOverlayThumb(_def.Id, _variantKey);
                if (_placementMode)
                {
                    // In placement mode the dialog ends right after storing, with no restyle, no
                    // callback and no message.
                    Hn.EndDialog(this, true);
                    return;
                }
                int restyled = 0;
                bool restyleFailed = false;
                if (_softHatchSeed != null)
                {
                    try
                    {
                        AllocatedHatch background = null;
                        // The first stored slot-0 hatch with a pattern is the one placed plant
                        // hatches are restyled to.
                        foreach (AllocatedHatch h in Db.GetBlockHatches(_def.Id, _variantKey))
                        {
                            if (h.Slot == 0 && !string.IsNullOrEmpty(h.Pattern)) { background = h; break; }
                        }
                        if (background != null)
                            restyled = LandscapeSuite.Drawing.HatchPlacer.RestylePlantHatches(_def.Id, background);
                    }
                    catch (Exception ex)
                    {
                        restyleFailed = true;
                        HatchMsg.Text = "Saved, but the drawing could not be updated: " + ex.Message;
                    }
                }
                // The callback runs even when the restyle failed.
                if (_onChanged != null) { try { _onChanged(_variantKey); } catch { } }
                // When the restyle failed, its message is left in place.
                if (!restyleFailed)
                    HatchMsg.Text = _softHatchSeed != null
                        ? "Saved — this plant now owns its hatch" + (restyled > 0 ? "; " + restyled.ToString() + " placed hatch(es) re-styled." : ".")
                        : "Saved. Placed instances updated; schedule symbol refreshed.";
            }
            catch (Exception ex) { HatchMsg.Text = "Save failed: " + ex.Message; }
        }

        // Store one slot. An emptied slot that held a pattern is cleared only if the
        // drawing guard lets it; a filled slot also keeps the origin dragged on its stage.
        void SaveRow(ComboBox cb, TextBox scale, TextBox angle, TextBox color, int slot, TextBox transp = null)
        {
            HatchOpt opt = cb.SelectedItem as HatchOpt;
            if (opt == null || opt.Sym == null)
            {
                AllocatedHatch had = null;
                try
                {
                    // If the read throws, had stays null and the slot is cleared without asking
                    // the guard.
                    foreach (AllocatedHatch h in Db.GetBlockHatches(_def.Id, _variantKey ?? ""))
                    {
                        if (h != null && h.Slot == slot) { had = h; break; }
                    }
                }
                catch { }
                if (had != null && !string.IsNullOrEmpty(had.Pattern))
                {
                    string what = slot == 2 ? "Section hatch" : slot == 1 ? "Overlay Hatch" : "Background Hatch";
                    if (DrawGuard.RefuseClear(this, what, _def.Name,
                        string.IsNullOrEmpty(_variantKey) ? _def.Name : _def.Name + " (" + VariantLabel(_variantKey) + ")",
                        DrawGuard.Variant(_variantKey ?? "")))
                        return;
                }
                // Stores the slot with a null pattern and zero values.
                Db.SetBlockHatch(_def.Id, _variantKey, slot, null, 0, 0, null, 0);
                return;
            }
            Db.SetBlockHatch(_def.Id, _variantKey, slot, opt.Sym.HatchPattern,
                ParseD(scale.Text, opt.Sym.HatchScale),
                ParseD(angle.Text, opt.Sym.HatchAngle),
                string.IsNullOrWhiteSpace(color.Text) ? null : color.Text.Trim(),
                transp == null ? 0 : ParseTransp(transp.Text));
            // Only the two plan slots have a stage, so no origin is stored for the section slot.
            HatchStage.Layer dragged = slot == 0 ? _o1 : slot == 1 ? _o2 : null;
            if (dragged != null)
            {
                // A failure here is noted but does not undo the pattern just stored.
                try { Db.SetBlockHatchOrigin(_def.Id, _variantKey, slot, dragged.OriginX, dragged.OriginY); }
                catch (Exception ex) { Fault.Note("CardSheetWindow.SaveRow - the dragged hatch origin was not saved", ex); }
            }
        }

        static double ParseD(string s, double fallback)
        {
            // Null becomes "", which fails to parse and gives the fallback. NumberStyles.Any with
            // the invariant culture reads "2.5" as 2.5 and "1,250" as 1250, and it also reads
            // "2,5" as 25.
            return double.TryParse((s ?? "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out double v)
                ? v : fallback;
        }

        static System.Windows.Media.ImageSource LoadImg(string path, int decodeWidth)
        {
            return Core.ImageCache.Get(path, decodeWidth); // one decoded bitmap shared by every caller
        }

        /// <summary>
        /// True as soon as any draft exists, including an empty draft that removes a value.
        /// </summary>
        bool KerbDirty { get { return _kerbDraft.Count > 0; } }

        string KerbKind()
        {
            // An empty result means the kerb rows do not apply: making, raw, soft, not a hard
            // variant card, or no definition. A lookup error is noted and also gives "".
            if (Making || IsRaw || _soft || !IsHardVariantCard() || _def == null) return "";
            try { return Core.HardKind.RunSort(_def.Id, _variantKey ?? ""); }
            catch (Exception e) { Core.Fault.Note("CardSheetWindow.KerbKind", e); }
            return "";
        }

        /// The kerb fields a piece of this kind shows, in order.
        List<string> KerbFields(string kind, Core.Kerbs.KerbSpec s)
        {
            var v = new List<string>();
            // An empty kind gets no fields.
            if (kind.Length == 0) return v;
            // A run with parts sets its sizes per part, not here.
            if (Core.Kerbs.RunParts.HasParts(kind)) return v;
            v.Add("kerb_piece");                  // WHICH piece
            // Radius and side are listed only when the chosen piece has a radius.
            if (s != null && Core.Kerbs.KerbVals.HasRadius(s.Piece)) { v.Add("kerb_r"); v.Add("kerb_bend"); }
            v.Add("kerb_w"); v.Add("kerb_h"); v.Add("kerb_len");  // width first, length
            v.Add("kerb_joint");                  // HOW the pieces meet, on the straights
            v.Add("kerb_cjoint");                 // and how the curves meet
            // A "Kerb" without a radius gets 8 fields (piece, width, height, length, two joints,
            // upstand, matches); an "Edging" gets 7, since it has no upstand.
            if (kind != "Edging") v.Add("kerb_upstand");
            if (kind == "Kerb" || kind == "Edging") v.Add("kerb_matches");
            return v;
        }

        /// How many kerb rows the open card's kind adds: none for kinds with their
        /// own properties, one for a run with parts, else its fields plus two.
        int KerbRowCount()
        {
            string kind = KerbKind();
            if (kind.Length == 0) return 0;
            // Kinds handled by KerbProps or CopingProps add no rows here.
            if (Core.Types.KerbProps.Takes(kind)) return 0;
            if (Core.Types.CopingProps.Takes(kind)) return 0;
            if (Core.Kerbs.RunParts.HasParts(kind)) return 1;   // the unified run group

            var s = KerbSpecNow();
            // A "Kerb" without a radius gives 8 + 2 = 10 rows.
            return KerbFields(kind, s).Count + 2;
        }

        /// The variant's numbers, read once and then kept, with the card's unsaved
        /// drafts laid on top; an empty draft removes its value.
        Dictionary<string, string> KerbValsNow()
        {
            if (_kerbVals == null)
            {
                // The variant is read once, and _kerbVid is set at the same time. After a failure
                // the empty dictionary is cached, so the read is not retried while _kerbVals stays
                // set.
                try { _kerbVals = Db.VariantValsOf(_def.Id, _variantKey ?? "", out _kerbVid); }
                catch (Exception e)
                {
                    Fault.Note("CardSheetWindow — the variant's kerb numbers were not read", e);
                    _kerbVals = new Dictionary<string, string>(StringComparer.Ordinal);
                }
            }
            // The drafts are laid on a copy, so the cached values never change.
            var vals = new Dictionary<string, string>(_kerbVals, StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> d in _kerbDraft)
            {
                // With kerb_w stored as 150, a draft of "" removes it and a draft of "200"
                // replaces it.
                if (string.IsNullOrEmpty(d.Value)) vals.Remove(d.Key);
                else vals[d.Key] = d.Value;
            }
            return vals;
        }

        // The spec of the variant's numbers with the card's drafts laid on top.
        Core.Kerbs.KerbSpec KerbSpecNow()
        {
            // Without a definition the spec is built with a null id.
            return Core.Kerbs.KerbSpec.Of(_def == null ? null : _def.Id, _variantKey ?? "", KerbValsNow());
        }

        static string KerbWord(string field)
        {
            switch (field)
            {
                case "kerb_piece":  return "Piece";
                case "kerb_r":      return "Radius";
                case "kerb_bend":   return "Side";
                case "kerb_w":      return "Section Width";
                case "kerb_h":      return "Section Height";
                case "kerb_len":    return "Length";
                case "kerb_joint":  return "Joint";
                case "kerb_cjoint": return "Joint on a Curve";
                case "kerb_upstand": return "Upstand to Start With";
                case "kerb_matches": return "Matches";
                // Unknown fields are returned as they are, and null becomes "".
                default:            return field ?? "";
            }
        }

        /// Where a number comes from: its size's, or a value to start with.
        static string Whence(Core.Kerbs.KerbNum n)
        {
            // Any Whence other than "size", null included, reads "to start with".
            return n.Whence == "size" ? "its Size's" : "to start with";
        }
    }
}
