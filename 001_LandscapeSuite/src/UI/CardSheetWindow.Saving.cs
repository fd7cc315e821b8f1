/*
 * Handles the card sheet's saving side: the project's own custom columns, staged hatch edits, the
 * unsaved-changes foot, committing the card, and the close guard. Edits collect in drafts
 * (_hDraft, the access and kerb drafts, _paDraft) and in the own-value edits. CardDirty reads the
 * drafts, PartsFoot shows them, and CommitCard writes them and removes each one it saves.
 * CloseSave runs the saves in a fixed order: the making draft, then the Hv changes, then the
 * variant card, then the own values with the card. RefParts rebuilds the parts list from the same
 * drafts, so a staged change shows as unsaved until it is committed or dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public partial class CardSheetWindow
    {
        // The project's own columns, read-only, with the values this block carries for them.
        Border OwnReadGroup() {
            // If the columns can't be read, the fault is noted and null is returned, so the sheet
            // shows no custom-properties group rather than an empty one.
            List<Db.OwnColumn> columns;
            try {
                columns = Db.OwnColumns(OwnDomain());
            } catch (Exception ex) {
                Fault.Note("CardSheetWindow — this project's own columns are not read", ex);
                return null;
            }
            // CardLaw.OwnShown decides from the tier and the column count whether the group
            // appears at all; when it declines, nothing is built.
            if (!CardLaw.OwnShown(CardLaw.Tier.Third, columns.Count)) return null;

            Grid table = Hn.Table(this);
            int filled = 0;
            foreach (Db.OwnColumn column in columns) {
                // Each value is the effective one for this block and variant, and only non-empty
                // values count toward the filled total shown in the header.
                string value = Db.OwnEffective(_def.Id, _variantKey, column.Key);
                if (value.Length > 0) filled++;
                // A value of "12" with unit "in" reads "12 in", and with no unit just "12"; an
                // empty value prints "—" and is passed as the blank flag.
                Hn.Row(this, table, column.Label ?? "",
                    value.Length > 0 ? value + (string.IsNullOrEmpty(column.Unit) ? "" : " " + column.Unit) : "—",
                    value.Length == 0, null);
            }
            var body = new StackPanel();
            body.Children.Add(table);
            body.Children.Add(Hn.Hint(this, "Typed on the Project Card."));
            // The header count comes from CardLaw.OwnCount(filled, total), and the fold state is
            // kept under the key "own" so a rebuild reopens the group as it was.
            return Hn.Group(this, "Custom Properties", CardLaw.OwnCount(filled, columns.Count), null, body, false,
                Folded("own"), folded => Fold("own", folded));
        }

        /// <summary>
        /// Resets a box to the plain ink and edge brushes; it does nothing when no box is
        /// registered for the key or the entry is null.
        /// </summary>
        void OwnPaint(string key) {
            TextBox box;
            if (!_ownBoxes.TryGetValue(key, out box) || box == null) return;
            box.Foreground = B("HnInk");
            box.BorderBrush = B("HnEdge");
        }

        // "+ Add a Property", or the open row that names a new column and its unit.
        UIElement OwnAddLine() {
            // While not adding, only the button is returned; clicking it sets _ownAdding and
            // rebuilds, so the next build returns the open name-and-unit row instead.
            if (!_ownAdding) {
                Button add = Hn.BtnSmall(this, "＋ Add a Property", () => {
                    _ownAdding = true;
                    BuildRefBody();
                });
                add.Margin = new Thickness(8, 6, 8, 0);
                add.HorizontalAlignment = HorizontalAlignment.Left;
                add.ToolTip = "A column this project's schedule can carry.";
                return add;
            }

            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 6, 8, 0) };
            row.Children.Add(new TextBlock {
                Text = "Name", FontSize = 10.5, Foreground = B("HnInk3"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0)
            });
            TextBox name = Hn.Box(this, "", null);
            name.Width = 150;
            row.Children.Add(name);
            row.Children.Add(new TextBlock {
                Text = "Unit", FontSize = 10.5, Foreground = B("HnInk3"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 5, 0)
            });
            TextBox unit = Hn.Box(this, "", null);
            unit.Width = 56;
            unit.ToolTip = "Optional. With a unit the header prints \"CALIPER (in)\".";
            row.Children.Add(unit);

            // AddOwnColumn returns a refusal message, or null on success; a refusal is shown as an
            // error and the row stays open with the typed text. On success the flag is cleared
            // before rebuilding, every column of the domain is shown on the schedule type (not
            // just the new one), and the schedules are refreshed.
            Action go = () => {
                string domain = OwnDomain();
                string refusal = Db.AddOwnColumn(domain, name.Text, unit.Text);
                if (refusal != null) {
                    CardSay(refusal, true);
                    return;
                }
                _ownAdding = false;
                foreach (Db.OwnColumn column in Db.OwnColumns(domain))
                    ScheduleBuilder.ShowColumn(ScheduleBuilder.TypeOfDomain(domain), column.Key);
                CardSay("Added to this project's schedule — every row of it carries the column now.", false);
                BuildRefBody();
                RefreshSchedules();
            };
            // Return in the name box adds the column and Escape closes the row; the unit box
            // handles only Return.
            name.KeyDown += (s, e) => {
                if (e.Key == Key.Return) {
                    go();
                    return;
                }
                if (e.Key == Key.Escape) {
                    _ownAdding = false;
                    BuildRefBody();
                }
            };
            unit.KeyDown += (s, e) => {
                if (e.Key == Key.Return) go();
            };

            Button ok = Hn.BtnSmall(this, "Add", () => go());
            ok.Margin = new Thickness(8, 0, 4, 0);
            row.Children.Add(ok);
            Button cancel = Hn.BtnSmall(this, "Cancel", () => {
                _ownAdding = false;
                BuildRefBody();
            });
            row.Children.Add(cancel);

            return new StackPanel {
                Children = {
                    row,
                    Hn.Hint(this, "It becomes a column on this project's " + DomainWord() + " schedule — every row gets it, blank until you type it. This project only: the library never inherits it and no other project sees it.")
                }
            };
        }

        /// <summary>
        /// Maps the domain code to the word used in prompts; any other code gives an empty word.
        /// </summary>
        string DomainWord() {
            string domain = OwnDomain();
            if (domain == "hard") return "hardscape";
            if (domain == "light") return "lighting";
            if (domain == "furn") return "furniture";
            if (domain == "soft") return "softscape";
            return "";
        }

        void OwnRemove(Db.OwnColumn column) {
            // The held count only shapes the prompt: 0 gives "No row has a value in it yet.", 1
            // gives "1 row holds a value — …", and 3 gives "3 rows hold a value — …".
            int held = Db.OwnValueCount(column.Domain, column.Key);
            string detail = held == 0
                ? "No row has a value in it yet."
                : held + (held == 1 ? " row holds a value" : " rows hold a value") + " — the values go with the column.";
            if (!Ask.Act(this, "Remove the Column",
                    "Take \"" + column.Header() + "\" off this project's " + DomainWord() + " schedule?",
                    detail, "Remove the Column", "Keep It", "This cannot be undone with Ctrl+Z."))
                return;
            // Declining the prompt returns before anything is removed.
            Db.RemoveOwnColumn(column.Domain, column.Key);
            // A pending edit for the removed key is dropped, so a later OwnSave has nothing left
            // to write for it.
            OwnEdits().Remove(column.Key);
            CardSay("\"" + column.Header() + "\" is off this project's schedule.", false);
            BuildRefBody();
            RefreshSchedules();
        }

        // Own values are the block's: a variant card drops its edits without writing them.
        void OwnSave(string variantKey) {
            // _ownFail is reset on every call, so OwnSaved reports only this attempt.
            _ownFail = null;
            try {
                if (_def == null || string.IsNullOrEmpty(_def.Id)) return;
                // A variant card drops its own-value edits here without writing them.
                if (!string.IsNullOrEmpty(variantKey)) {
                    OwnEdits().Clear();
                    return;
                }
                bool wrote = false;
                // Only columns that still exist are walked. Edits for other keys are never written
                // and are cleared with the rest.
                foreach (Db.OwnColumn column in Db.OwnColumns(OwnDomain())) {
                    string typed;
                    if (!OwnEdits().TryGetValue(column.Key, out typed)) continue;
                    // Typed text is trimmed and a null becomes empty. It is written at block level
                    // (null variant) only when it differs ordinally from the stored value, so "  4
                    // " over a stored "4" writes nothing.
                    typed = (typed ?? "").Trim();
                    if (!string.Equals(Db.OwnValue(_def.Id, null, column.Key), typed, StringComparison.Ordinal)) {
                        Db.SetOwnValue(_def.Id, null, column.Key, typed);
                        wrote = true;
                    }
                }
                OwnEdits().Clear();
                // The schedules are refreshed only when at least one value was written.
                if (wrote) RefreshSchedules();
            } catch (Exception ex) {
                Fault.Note("CardSheetWindow.OwnSave", ex);
                // The failure is kept in _ownFail so OwnSaved can report it and OwnSayFailed can
                // repeat it.
                _ownFail = "The custom properties were not saved — " + ex.Message;
                CardSay(_ownFail, true);
            }
        }

        bool OwnSaved(string variantKey) {
            OwnSave(variantKey);
            return _ownFail == null;
        }

        /// <summary>
        /// Repeats the last own-save failure and sets _cDirty, so the card still lists as changed
        /// when the close guard asks again.
        /// </summary>
        void OwnSayFailed() {
            if (_ownFail == null) return;
            CardSay(_ownFail, true);
            _cDirty = true;
        }

        void RefreshSchedules() {
            try {
                // The column cache is cleared before the change callback, so whatever the callback
                // rebuilds reads the current columns; a failure is only noted.
                ScheduleBuilder.ClearColumnCache();
                if (_onChanged != null && _def != null) _onChanged(_def.Id);
            } catch (Exception ex) {
                Fault.Note("CardSheetWindow — the schedule was not told", ex);
            }
        }

        bool CardDirty {
            // Own-value edits and _cDirty are not part of this test; they are tracked separately
            // through _cDirty.
            get { return _hDraft.Count > 0 || AccessDirty || KerbDirty || _paDraft != null; }
        }

        /// <summary>
        /// Reads the stored hatches fresh on every call, with a null variant key read as "". A read
        /// failure is noted, and the slot then counts as empty.
        /// </summary>
        AllocatedHatch StoredSlot(int slot) {
            try {
                foreach (AllocatedHatch hatch in Db.GetBlockHatches(_def.Id, _variantKey ?? ""))
                    if (hatch != null && hatch.Slot == slot) return hatch;
            } catch (Exception ex) {
                Fault.Note("CardSheetWindow.StoredSlot — the slot reads as empty", ex);
            }
            return null;
        }

        /// <summary>
        /// Two empty hatches (null or no pattern) are equal whatever their other fields; an empty
        /// one never equals a patterned one. Patterns compare ignoring case and doubles within
        /// 1e-9, so "Brick" at scale 2 equals "BRICK" at 2.0000000001. ModuleMm and PaperTyped are
        /// not compared.
        /// </summary>
        static bool SameHatch(AllocatedHatch a, AllocatedHatch b) {
            bool aEmpty = a == null || string.IsNullOrEmpty(a.Pattern);
            bool bEmpty = b == null || string.IsNullOrEmpty(b.Pattern);
            if (aEmpty || bEmpty) return aEmpty == bEmpty;
            return string.Equals(a.Pattern, b.Pattern, StringComparison.OrdinalIgnoreCase)
                && Math.Abs(a.Scale - b.Scale) < 1e-9
                && Math.Abs(a.Angle - b.Angle) < 1e-9
                && a.Transparency == b.Transparency
                && Equals(a.Color, b.Color)
                && Math.Abs(a.PaperMm - b.PaperMm) < 1e-9
                && Math.Abs(a.OriginX - b.OriginX) < 1e-9
                && Math.Abs(a.OriginY - b.OriginY) < 1e-9;
        }

        void StageHatch(int slot, bool rebuild) {
            // The drafted slot is preferred over the stored one, so origin and module carry over
            // from the latest version of the slot.
            AllocatedHatch before = SlotOf(slot) ?? StoredSlot(slot);
            // Built from the editor's _h fields. A scale of 0 or less becomes 1; with no pattern,
            // the paper size is 0 and not marked as typed. ModuleMm keeps a positive earlier
            // value, otherwise it comes from the variant key.
            var now = new AllocatedHatch {
                Slot = slot,
                Pattern = string.IsNullOrEmpty(_hPattern) ? null : _hPattern,
                Scale = _hScale > 0 ? _hScale : 1,
                Angle = _hAngle,
                Color = _hColor,
                Transparency = _hTransp,
                PaperMm = string.IsNullOrEmpty(_hPattern) ? 0 : _hPaper,
                PaperTyped = !string.IsNullOrEmpty(_hPattern) && _hPaper > 0,
                ModuleMm = before != null && before.ModuleMm > 0 ? before.ModuleMm : HatchPaper.ModuleOfKey(_variantKey),
                OriginX = before == null ? 0 : before.OriginX,
                OriginY = before == null ? 0 : before.OriginY
            };
            StageSlot(slot, now);
            if (rebuild) {
                BuildRefBody();
                return;
            }
            // Without a rebuild, only the foot is refreshed to show the new draft count.
            PartsFoot();
        }

        void StageSlot(int slot, AllocatedHatch now) {
            // An edit that brings the slot back to its stored state removes the draft, so the slot
            // stops showing as unsaved.
            if (SameHatch(StoredSlot(slot), now)) {
                _hDraft.Remove(slot);
                return;
            }
            _hDraft[slot] = now;
        }

        List<string> DraftWords() {
            var words = new List<string>();
            // Slots are listed in order. When the pattern name is the same before and after, the
            // change must be in the other fields and reads "scale or angle"; stored "brick" now
            // cleared reads "…, brick → cleared".
            foreach (KeyValuePair<int, AllocatedHatch> entry in _hDraft.OrderBy(k => k.Key)) {
                AllocatedHatch stored = StoredSlot(entry.Key);
                string was = stored == null || string.IsNullOrEmpty(stored.Pattern) ? "none" : stored.Pattern;
                string now = entry.Value == null || string.IsNullOrEmpty(entry.Value.Pattern) ? "cleared" : entry.Value.Pattern;
                words.Add(SlotWord(entry.Key) + (was == now ? ", scale or angle" : ", " + was + " → " + now));
            }
            // Access, kerb and Prints As changes follow the slots, each starting with its name
            // before ", ", which CloseChanges relies on.
            words.AddRange(AccessDraftWords());
            words.AddRange(KerbDraftWords());
            if (_paDraft != null)
                words.Add("Prints As, " + PrintsAs.Line(PrintsAsRead.Colours(_def.Id, _variantKey), _paDraft));
            return words;
        }

        // How many placed areas this variant has; counted once and kept.
        int PlacedAreas() {
            // A count of 0 or more is cached in _areasN, so a negative value means "not counted
            // yet".
            if (_areasN >= 0) return _areasN;
            int count = 0;
            try {
                foreach (CountRow row in JobOrDrawingRows()) {
                    // Only registered rows of this definition whose variant key matches exactly
                    // count, and each adds its quantity; a negative quantity adds 0.
                    if (row == null || !row.Registered || !CountEngine.RowIs(row, _def)) continue;
                    if (string.Equals(CountEngine.VariantKey(row.Variant) ?? "", _variantKey ?? "", StringComparison.Ordinal))
                        count += Math.Max(0, row.Qty);
                }
            } catch (Exception ex) {
                Fault.Note("CardSheetWindow — the placed areas were not counted", ex);
            }
            // After a failure the partial sum is still cached.
            _areasN = count;
            return count;
        }

        void PartsFoot() {
            // The foot is set only on a hard variant card that is not being made, raw or soft; a
            // hard frame takes its own foot path.
            if (Making || IsRaw || _soft || !IsHardVariantCard()) return;
            if (HardFrame) {
                PartsFootWords();
                FrameFoot();
                return;
            }
            try {
                if (CardDirty) {
                    List<string> words = DraftWords();
                    // One draft reads "1 change not saved: …"; three read "3 changes not saved: a
                    // · b · c".
                    FootLine.Text = (words.Count == 1 ? "1 change not saved: " : words.Count + " changes not saved: ")
                        + string.Join(" · ", words.ToArray());
                    StateDot.Fill = B("HnAmber");
                    int areas = PlacedAreas();
                    // With 3 placed areas the button reads "Save and Restyle 3 Areas", and with
                    // none just "Save".
                    FillBtn.Content = areas > 0 ? "Save and Restyle " + areas + (areas == 1 ? " Area" : " Areas") : "Save";
                    FillBtn.IsEnabled = true;
                } else {
                    FillBtn.Content = "Save";
                    FillBtn.IsEnabled = false;
                    // When clean, the text is replaced only if it is empty or still says "not
                    // saved"; any other message is kept.
                    if (string.IsNullOrEmpty(FootLine.Text) || FootLine.Text.Contains("not saved")) {
                        FootLine.Text = "Click a part to change it. Nothing is written until Save.";
                        StateDot.Fill = B("HnOk");
                    }
                }
            } catch (Exception ex) {
                Fault.Note("CardSheetWindow — the parts' foot was not set", ex);
            }
        }

        // Writes every staged part of the card; false leaves what was not saved on the card.
        bool CommitCard() {
            // A clean card counts as committed.
            if (!CardDirty) return true;
            string key = _variantKey ?? "";
            var reached = new List<string>();
            int saved = 0;
            bool printsKept = false;
            bool printsRefused = false;
            try {
                // The loop runs over a sorted copy, since saved or refused slots are removed from
                // _hDraft as it goes.
                foreach (KeyValuePair<int, AllocatedHatch> entry in _hDraft.OrderBy(k => k.Key).ToList()) {
                    int slot = entry.Key;
                    AllocatedHatch now = entry.Value;
                    AllocatedHatch stored = StoredSlot(slot);
                    bool cleared = now == null || string.IsNullOrEmpty(now.Pattern);
                    // Clearing a slot that holds a stored pattern must pass DrawGuard.RefuseClear.
                    // If the guard refuses, the draft is dropped unwritten and not counted.
                    if (cleared && stored != null && !string.IsNullOrEmpty(stored.Pattern)
                        && DrawGuard.RefuseClear(this, SlotWord(slot), _def.Name, DrawSubject(), DrawGuard.Variant(key))) {
                        _hDraft.Remove(slot);
                        continue;
                    }
                    // A cleared slot writes a null pattern. A scale of 0 or less is written as 1.
                    Db.SetBlockHatch(_def.Id, key, slot, cleared ? null : now.Pattern,
                        now == null || now.Scale <= 0 ? 1 : now.Scale,
                        now == null ? 0 : now.Angle,
                        now == null ? null : now.Color,
                        now == null ? 0 : now.Transparency);
                    if (!cleared) {
                        // Origin and paper size are written only when there is no stored slot or
                        // they differ by more than 1e-9, so untouched values aren't rewritten.
                        if (stored == null || Math.Abs(stored.OriginX - now.OriginX) > 1e-9 || Math.Abs(stored.OriginY - now.OriginY) > 1e-9)
                            Db.SetBlockHatchOrigin(_def.Id, key, slot, now.OriginX, now.OriginY);
                        if (stored == null || Math.Abs(stored.PaperMm - now.PaperMm) > 1e-9)
                            Db.SetBlockHatchPaper(_def.Id, key, slot, now.PaperMm);
                        // reached collects slots whose pattern, scale, angle or paper changed.
                        // These slots are the ones announced through DrawGuard.AnnounceReach
                        // afterward.
                        if (stored == null
                            || !string.Equals(stored.Pattern, now.Pattern, StringComparison.OrdinalIgnoreCase)
                            || Math.Abs(stored.Scale - now.Scale) > 1e-9
                            || Math.Abs(stored.Angle - now.Angle) > 1e-9
                            || Math.Abs(stored.PaperMm - now.PaperMm) > 1e-9)
                            reached.Add(SlotWord(slot));
                    }
                    _hDraft.Remove(slot);
                    saved++;
                }
                saved += CommitAccess();
                saved += CommitKerb();
                if (_paDraft != null) {
                    if (Db.SetVariantPrintsAs(_def.Id, key, _paDraft)) {
                        saved++;
                        printsKept = true;
                    } else {
                        printsRefused = true;
                    }
                    // The Prints As draft is cleared even when the write is refused; the refusal
                    // is reported in the saved message instead.
                    _paDraft = null;
                }
            } catch (Exception ex) {
                // Slots written before the failure are already saved and gone from the draft. The
                // rest stay in the drafts, and the rebuild shows them as unsaved.
                Fault.Note("CardSheetWindow.CommitCard — the card's changes were not all saved", ex);
                MessageBox.Show(this, "Could not save that — " + ex.Message + "\n\nWhat was not saved is still on the card, in amber.",
                    "Variant Card", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                BuildRefBody();
                return false;
            }

            try {
                // The swatch refresh and the change callback each catch their own failure, so
                // neither can undo a save that already succeeded.
                ThumbnailService.RefreshOverlayThumb(_def.Id, _variantKey);
            } catch (Exception ex) {
                Fault.Note("CardSheetWindow — the schedule swatch was not re-rendered; ⟳ refreshes it", ex);
            }
            if (_onChanged != null) {
                try { _onChanged(_def.Id); } catch (Exception ex) { Fault.Note("CardSheetWindow — the schedule was not told", ex); }
            }
            if (reached.Count > 0)
                DrawGuard.AnnounceReach(this, string.Join(" and ", reached.ToArray()), _def.Id, _def.Name, DrawSubject(), DrawGuard.Variant(key));

            int areas = PlacedAreas();
            // Clearing the open part and setting _hEdit to -1 closes any editor after the save.
            _part = null;
            _hEdit = -1;
            // With saved=2 and areas=1 this reads "Saved 2 changes — 1 placed area restyled."; the
            // message is marked as an error only when Prints As was refused.
            CardSay("Saved " + saved + (saved == 1 ? " change" : " changes")
                + (areas > 0 ? " — " + areas + (areas == 1 ? " placed area restyled." : " placed areas restyled.") : ".")
                + (printsKept ? " Prints As is kept on the variant; an area already laid takes it at its next Re-Lay (Health names it)." : "")
                + (printsRefused ? " Prints As was not kept: the variant has no Background Hatch yet to keep it on." : ""),
                printsRefused);
            return true;
        }

        void GuardTheClose() {
            string title = _def != null && !string.IsNullOrWhiteSpace(_def.Name) ? _def.Name.Trim() : "This Card";
            // The guard gets three callbacks: one listing the changes, one saving them, and one
            // discarding them. Discarding clears every card draft and, while making, the pending
            // flag and the making draft.
            _guard = Hn.GuardClose(this, title,
                () => CloseChanges(),
                () => CloseSave(),
                () => {
                    _hDraft.Clear();
                    _accDraft.Clear();
                    _kerbDraft.Clear();
                    _paDraft = null;
                    if (Making) {
                        _mkPending = false;
                        _draft = null;
                    }
                }).Words(MakingCloseSentence, MakingSaveWord);
        }

        // The names of everything unsaved, each once.
        List<string> CloseChanges() {
            var names = new List<string>();
            if (CardDirty) {
                foreach (string word in DraftWords()) {
                    if (string.IsNullOrEmpty(word)) continue;
                    // Only the text before the first ", " is kept, so "Prints As, …" lists as
                    // "Prints As". A word without a comma is kept whole.
                    int comma = word.IndexOf(", ", StringComparison.Ordinal);
                    string name = comma > 0 ? word.Substring(0, comma) : word;
                    if (!names.Contains(name)) names.Add(name);
                }
            }
            if (IsCardMode && _cDirty) {
                foreach (string name in CardChangeNames())
                    if (!names.Contains(name)) names.Add(name);
            }
            if (Making) {
                foreach (string name in MakingChanges())
                    if (!names.Contains(name)) names.Add(name);
            }
            if (HvDirty) {
                foreach (string name in HvChanges())
                    if (!names.Contains(name)) names.Add(name);
            }
            return names;
        }

        bool CloseSave() {
            // The making draft is committed first. If the window is still making afterward, the
            // commit didn't finish, so the close save stops there.
            if (Making && MakingChanges().Count > 0) {
                CommitMaking();
                if (Making) return false;
            }
            if (HvDirty) {
                HvSave();
                // The close save also stops if the Hv save left changes behind or put the window
                // back into making.
                if (HvDirty || Making) return false;
            }
            if (IsHardVariantCard() && CardDirty && !CommitCard()) return false;
            if (IsCardMode && _cDirty) {
                // The own values and the card are both saved even when one of them fails.
                // OwnSayFailed runs after SaveCard to repeat the own failure and keep _cDirty set.
                bool ownSaved = OwnSaved(_variantKey);
                bool cardSaved = SaveCard();
                if (!ownSaved) OwnSayFailed();
                if (!ownSaved || !cardSaved) return false;
            }
            return true;
        }

        // Opens the change on the given fact, or on the first fact the variant's rules find broken.
        public void ChangeOnOpen(string fact) {
            if (!IsHardVariantCard() || Making) return;
            // With no fact given, it loads the variant's choices and rules and takes the first
            // fact in VariantDraft.Order that the rules mark bad.
            if (string.IsNullOrEmpty(fact)) {
                try {
                    VariantChoices choices = VariantChoices.Load(_def.Id);
                    VariantDraft change = VariantDraft.Change(_variantKey, choices.Colours);
                    List<VariantRule> rules = change.Rules(choices, ReadDeclared(), CodeOfVariant, "");
                    HashSet<string> bad = change.BadFields(rules);
                    fact = VariantDraft.Order.FirstOrDefault(f => bad.Contains(f));
                } catch (Exception ex) {
                    Fault.Note("CardSheetWindow — the breaking fact was not read; the card opens on Size", ex);
                }
            }
            // With no fact found, or after a failure, the change opens on "size".
            StartChange(string.IsNullOrEmpty(fact) ? "size" : fact);
        }

        void RefParts() {
            List<VariantRule> rules = Making ? MkRules() : null;
            // Only a making draft is checked against rules; an existing variant shows no broken
            // facts.
            HashSet<string> bad = Making ? _draft.BadFields(rules) : new HashSet<string>();
            var parts = new StackPanel();
            parts.Children.Add(PartCap("WHAT IT IS"));
            parts.Children.Add(PartRow("Item", _def == null ? "—" : _def.Name, false, false, false, false, null, null));

            string partOne = null;
            string partTwo = null;
            string partThree = null;
            string partFour = null;
            if (!Making) {
                try {
                    // An existing variant's facts come from splitting its key into four parts. On
                    // failure all four stay null and each fact reads "—".
                    CountEngine.SplitVariantKey(_variantKey, out partOne, out partTwo, out partThree, out partFour);
                } catch (Exception ex) {
                    Fault.Note("CardSheetWindow — the variant's facts are not read", ex);
                }
            }

            for (int n = 0; n < VariantDraft.Order.Length; n++) {
                string fact = VariantDraft.Order[n];
                string value;
                bool changed = false;
                bool broken = false;
                if (Making) {
                    value = _draft.Value(fact);
                    if (fact == "col" && _draft.Colours.Count == 0) value = "none yet";
                    changed = _draft.Changed(fact, _orig);
                    // A making draft with no chosen size but typed dimensions shows those
                    // dimensions followed by " typed", and counts as changed.
                    if (fact == "size" && string.IsNullOrEmpty(value) && MkTyped) {
                        value = VariantDraft.TypedSizeWords(_mkL, _mkW, _mkT) + " typed";
                        changed = true;
                    }
                    broken = bad.Contains(fact);
                    if (fact == "app" && !string.IsNullOrEmpty(value))
                        value = _draft.AppFromShelf ? WhatIsIt.FromShelf(value) : WhatIsIt.RowValue(value);
                } else {
                    value = ReadFact(fact, partOne, partTwo, partThree, partFour);
                }
                bool active = Making && _part == null && _active == fact;
                // A click opens the chip while making and starts a change otherwise. fact is
                // declared inside the loop, so each row's closure keeps its own fact.
                parts.Children.Add(PartRow(FactWords[n],
                    string.IsNullOrEmpty(value) ? (Making ? "choose" : "—") : value,
                    active, changed, broken, true,
                    () => {
                        _part = null;
                        if (Making) OpenChip(fact);
                        else StartChange(fact);
                    }, null));
                if (fact == "app" && !Making) {
                    // Right after the application fact, an existing variant shows the
                    // type-properties row or, failing that, the flight-properties row.
                    Border props = TypePropsRow() ?? FlightPropsRow();
                    if (props != null) parts.Children.Add(props);
                }
            }

            parts.Children.Add(PartCap("HOW IT DRAWS"));
            // The hatches are editable except on a making draft of an existing variant. A fresh
            // variant reads its hatches from _mkHatch, not the stored slots.
            bool editable = !Making || _draft.IsNew;
            bool fresh = Making && _draft.IsNew;
            foreach (int slot in new[] { 0, 1 }) {
                string partKey = "h" + slot;
                AllocatedHatch hatch;
                if (fresh) _mkHatch.TryGetValue(slot, out hatch);
                else hatch = SlotOf(slot);
                // Only an existing variant can show a slot as unsaved, since fresh hatches never
                // enter _hDraft.
                bool unsaved = !fresh && _hDraft.ContainsKey(slot);
                bool empty = hatch == null || string.IsNullOrEmpty(hatch.Pattern);
                string words = empty
                    ? (slot == 0 ? "not set yet" : "none")
                    : hatch.Pattern + (hatch.Scale > 0 && Math.Abs(hatch.Scale - 1) > 0.0001 ? " at " + Num(hatch.Scale) : "");
                if (unsaved) words += "  ·  Not Saved Yet";
                // picked copies the loop variable, so each row's action opens its own slot.
                int picked = slot;
                parts.Children.Add(PartRow(SlotWord(slot), words, _part == partKey, unsaved,
                    slot == 0 && empty && fresh, editable,
                    editable ? new Action(() => PickHatchInWindow(picked)) : null,
                    editable ? null : "Its hatches go with it when the change is saved."));
            }

            List<VariantBuildUp> buildUps;
            if (fresh) {
                buildUps = Db.GroupBuildUps(_mkLayers);
            } else {
                try {
                    buildUps = Db.GetVariantBuildUps(_def.Id, _variantKey ?? "");
                } catch (Exception ex) {
                    Fault.Note("CardSheetWindow — the build-ups were not read", ex);
                    buildUps = new List<VariantBuildUp>();
                }
            }
            // The build-up row opens for editing only outside making; otherwise it shows a note
            // explaining where the build-up is edited.
            bool buildOpen = editable && !Making;
            parts.Children.Add(BuildUpRow(buildUps, buildOpen,
                buildOpen ? null
                    : fresh ? "The build-up is edited in its window once the variant is added."
                    : "Its build-up goes with it when the change is saved."));
            // The laid-on row needs at least two build-ups and the lets-water row at least one.
            if (buildUps.Count > 1) parts.Children.Add(LaidOnRow(buildUps));
            if (buildUps.Count > 0) parts.Children.Add(LetsWaterRow(buildUps));
            if (!Making) {
                Border prints = PrintsRow();
                if (prints != null) parts.Children.Add(prints);
                AccessRows(parts);
                KerbRows(parts);
            }

            // The change count is the changed facts while making, and otherwise one per draft
            // word, matching the foot line.
            int changes = Making ? VariantDraft.Order.Count(f => _draft.Changed(f, _orig)) : DraftWords().Count;
            int total = 3 + VariantDraft.Order.Length + AccessRowCount() + KerbRowCount();
            RefBody.Children.Add(Hn.Group(this, "Its Parts",
                total + " parts" + (changes > 0 ? "  ·  " + changes + (changes == 1 ? " change" : " changes") : ""),
                changes > 0 ? "amber" : null, parts));
            RefBody.Children.Add(PartPane());
            if (!Making) PartsFoot();
        }
    }
}
