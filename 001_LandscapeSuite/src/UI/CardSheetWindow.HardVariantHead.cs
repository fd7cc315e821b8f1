/*
 * Builds the head and reference sections of the variant card (③) and loads its hatch tab. Rows for
 * "Where It Is Drawn" are gathered once from the drawing-count records and cached in _hvWhere; the
 * list, its totals, Delete's refusal and Show's lighting in the active AutoCAD drawing all read
 * that cache. Rename state is held in _hvName and _hvRenaming, and FrameHead rebuilds the head
 * from it. HvSave writes the name, the colour shares and Lays As in turn, then either commits the
 * card or passes a size draft to the Making path. The hatch tab fills three slot combos from the
 * library, seeds slot 0, flags patterns missing from the library and records the allocation
 * signature.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

using AcColor = Autodesk.AutoCAD.Colors.Color;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;

using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    public partial class CardSheetWindow
    {
        // ③'s Where It Is Drawn: the other drawings this variant is placed in, from the drawn record — put beside its
        // areas, none named again. Read beside the sheet is a list read, never an AutoCAD join.
        private List<HvPlace> _hvWhere;

        /// <summary>
        /// Returns the cached list once it is filled, and nothing here refreshes it. The first call
        /// scans every drawing-count row and merges the rows for this item and variant into one
        /// place per drawing path.
        /// </summary>
        private List<HvPlace> HvWhereRows()
        {
            if (_hvWhere != null) return _hvWhere;
            var rows = new List<HvPlace>();
            try
            {
                // The key the rows are matched against, computed once per scan from the current
                // definition.
                string key = CountEngine.KeyOf(_def);
                foreach (var r in Db.GetDrawingCounts(null) ?? new List<DrawingCountRow>())
                {
                    if (r == null || !r.Registered) continue;
                    // A row that carries an ItemId matches only by ItemId against the key. A row
                    // without one matches by ItemKey or by name, with the name compared
                    // case-insensitively. So a row with no ItemId whose name is "oak lawn" matches
                    // a definition named "Oak Lawn".
                    bool same = !string.IsNullOrEmpty(r.ItemId)
                        ? string.Equals(r.ItemId, key, StringComparison.Ordinal)
                        : string.Equals(r.ItemKey ?? "", key ?? "", StringComparison.Ordinal)
                          || string.Equals(r.Name ?? "", _def.Name ?? "", StringComparison.OrdinalIgnoreCase);
                    // Variant keys must match exactly, and a null key on either side counts as the
                    // empty key.
                    if (!same || !string.Equals(r.VariantKey ?? "", _variantKey ?? "", StringComparison.Ordinal)) continue;
                    // Rows for the same drawing path, compared case-insensitively, fold into one
                    // place. Two rows for one path with Qty 2 and 3 give Areas 5.
                    var hit = rows.FirstOrDefault(x => string.Equals(x.Path, r.Path, StringComparison.OrdinalIgnoreCase));
                    if (hit == null) { hit = new HvPlace { Path = r.Path, Name = SafeStem(r.Path) }; rows.Add(hit); }
                    // Negative quantities and areas count as zero, so a bad row can't lower a
                    // total.
                    hit.Areas += Math.Max(0, r.Qty);
                    hit.Area += Math.Max(0, r.AreaM2);
                    // Handles build up as one space-separated string. HvShowIn splits it again on
                    // spaces, commas and semicolons.
                    if (!string.IsNullOrEmpty(r.Handles)) hit.Handles = (hit.Handles + " " + r.Handles).Trim();
                }
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — where the variant is drawn was not read", ex); }
            // This runs even after a failed read, so whatever rows were gathered are cached,
            // sorted case-insensitively by drawing name.
            _hvWhere = rows.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
            return _hvWhere;
        }

        private static string SafeStem(string p)
        {
            // Gives the file name without folder or extension, so "C:\jobs\Site A.dwg" gives "Site
            // A". If the path can't be parsed, the raw path (or empty) is returned instead.
            try { return Path.GetFileNameWithoutExtension(p ?? ""); } catch { return p ?? ""; }
        }

        private static string AreaWords(double a)
        {
            // Zero, negative values and NaN all fail a > 0, so no area text is shown for them.
            if (!(a > 0)) return "";
            // One decimal in invariant culture plus the unit word. If BillUnits.Area returns
            // 12.34, the text begins "12.3 ".
            return BillUnits.Area(a).ToString("0.0", CultureInfo.InvariantCulture) + " " + BillUnits.AreaWord();
        }

        /// <summary>
        /// Totals over the cached rows: the summed area count and the summed area as words. An
        /// empty list gives 0 and "".
        /// </summary>
        private void HvWhereTotal(out int areas, out string total)
        {
            var rows = HvWhereRows();
            areas = rows.Sum(x => x.Areas);
            total = AreaWords(rows.Sum(x => x.Area));
        }

        /// <summary>
        /// Appends the "Where It Is Drawn" ledger group to RefBody, with the totals in its subtitle
        /// and one row per drawing.
        /// </summary>
        private void HvWhere()
        {
            var rows = HvWhereRows();
            int areas; string total;
            HvWhereTotal(out areas, out total);
            var sp = new StackPanel();
            if (rows.Count == 0)
                CFrame.LedgerText(sp, "Not drawn on this project yet: ▶ Fill an Area draws a new one.");
            foreach (var p in rows)
            {
                // Each row's Show action closes over its own place.
                var rr = p;
                // The row key is "w:" plus the full path, while the label is only the file stem.
                CFrame.LedgerRow(sp, "w:" + p.Path, p.Name,
                    HvVal(HardCardLaw.AreasWords(p.Areas, AreaWords(p.Area))),
                    () => HvShowIn(rr), null);
            }
            // The group header shows the totals over all drawings, using the same words as each
            // row.
            RefBody.Children.Add(CFrame.LedgerGroup("Where It Is Drawn", HardCardLaw.AreasWords(areas, total), sp, true, null));
        }

        // Show one drawing's areas: its drawn records are matched by handle and lit, only in the drawing in front.
        private void HvShowIn(HvPlace p)
        {
            // Show works only when the drawing in front is that place's drawing. Any other drawing
            // gets a hint to open it.
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                if (doc == null || !DrawingPath.Same(doc.Name, p.Path))
                {
                    CardSay("Open " + p.Name + " to show its areas: Show lights them in the drawing in front.", false);
                    return;
                }
                var ids = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
                 // Handles are resolved inside a document read. Null or erased ids and duplicate
                 // handles are skipped, so each object is lit at most once.
                 CommandBridge.ReadInDocument((d, tr) =>
                {
                    foreach (var h in (p.Handles ?? "").Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var id = RunRecords.ByHandle(d.Database, h);
                        if (!id.IsNull && !id.IsErased && !ids.Contains(id)) ids.Add(id);
                    }
                });
                // If none of the stored handles resolve in this drawing, nothing is lit and the
                // user is told.
                if (ids.Count == 0) { CardSay("No area of it found in " + p.Name + ".", false); return; }
                // The message uses the count Lights.Show returns rather than ids.Count, and picks
                // "area" or "areas" from it.
                int n = Lights.Show(doc, ids, LightCase.HealthShow, LightLook.ShowChip(VariantCodeNow(), ids.Count), null);
                CardSay(n + (n == 1 ? " area lit" : " areas lit") + " in " + p.Name + " · Esc clears.", false);
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — Show did not light the areas", ex); CardSay("The areas were not shown: " + ex.Message, true); }
        }

        // The variant's own columns — its register rows read back per column, read-only; "None yet." when it declares none.
        private void HvCustom()
        {
            // If reading the columns fails, n stays 0 and the "None yet." group is shown with
            // ColumnsSub(0).
            int n = 0;
            try { n = Db.OwnColumns(OwnDomain()).Count; } catch (Exception ex) { Fault.Note("CardSheetWindow — this project's own columns are not read", ex); }
            // A read group is built only when columns exist. If OwnReadGroup returns null anyway,
            // the fallback group is used.
            var g = n > 0 ? OwnReadGroup() : null;
            if (g != null) { RefBody.Children.Add(g); return; }
            var sp = new StackPanel();
            CFrame.LedgerText(sp, "None yet.");
            RefBody.Children.Add(CFrame.LedgerGroup("Custom Properties", HardCardLaw.ColumnsSub(n), sp, true, null));
        }

        // its variants: one chip each, this one selected; another chip opens that variant's card
        private UIElement HvVariantsStrip()
        {
            var row = new WrapPanel();
            row.Children.Add(new TextBlock
            {
                Text = "Its Variants", FontSize = 12.5, Foreground = B("HnInk2"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 4)
            });
            List<string> keys;
            // A failed read leaves an empty list, so the strip shows only its label and "+
            // Variant".
            try { keys = Db.GetDeclaredVariants(_def.Id) ?? new List<string>(); }
            catch (Exception ex) { Fault.Note("CardSheetWindow — its variants were not read", ex); keys = new List<string>(); }
            foreach (var k0 in keys)
            {
                string kk = k0;
                // The chip for the card's own variant key is drawn selected and does nothing when
                // clicked.
                bool on = string.Equals(k0, _variantKey ?? "", StringComparison.Ordinal);
                string kRaw, kWidth, kSpan, kSize;
                // Only the raw part of the split key is used below, as the size fallback for the
                // chip label.
                CountEngine.SplitVariantKey(k0, out kRaw, out kWidth, out kSpan, out kSize);
                string code = CodeOfVariant(k0);
                // The chip shows the variant's code. When the code is empty or "—", it shows the
                // size taken from the key's raw part.
                string chip = string.IsNullOrEmpty(code) || code == "—" ? HardCardLaw.ChipSize(VariantCode.SizeOnly(kRaw)) : code;
                var chipBox = new Border
                {
                    Background = on ? B("HnSel") : Brushes.Transparent,
                    BorderBrush = on ? B("HnSelEdge") : B("HnEdge2"),
                    BorderThickness = new Thickness(1), Padding = new Thickness(7, 1, 7, 1),
                    Margin = new Thickness(0, 0, 8, 4), VerticalAlignment = VerticalAlignment.Center,
                    Cursor = on ? Cursors.Arrow : Cursors.Hand,
                    ToolTip = on ? "This variant" : "Open its Variant Card",
                    Child = new TextBlock
                    {
                        Text = chip.Length == 0 ? "—" : chip, FontFamily = Hn.CodeFont, FontSize = 12,
                        Foreground = on ? B("HnSelInk") : B("HnInk")
                    }
                };
                // The automation name is the chip text before the "—" substitution, so it may be
                // empty.
                AutomationProperties.SetName(chipBox, chip);
                chipBox.MouseLeftButtonUp += (s, e) =>
                {
                    if (on) return;
                    // Switching to another variant is refused while either the variant edits or
                    // the card edits are unsaved. Otherwise SheetRequested receives the definition
                    // and that variant's key.
                    if (HvDirty || CardDirty) { CardSay("Save or Close the changes first: then the other variant opens.", true); return; }
                    if (SheetRequested != null) SheetRequested(_def, kk);
                };
                row.Children.Add(chipBox);
            }
            var add = new TextBlock
            {
                Text = "＋ Variant".Replace("＋", "+"), FontSize = 12.5, Foreground = B("HnLit"),
                VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 0, 4), ToolTip = "A new variant of " + _def.Name + ", made on this card"
            };
            add.MouseLeftButtonUp += (s, e) => StartNew(null);
            row.Children.Add(add);
            return row;
        }

        // The head of ③: the item's name (renamable), 14.5 on the title. While renaming, the name opens in an editor
        // with the old name below when it was changed.
        private FrameworkElement HvNameHead()
        {
            // The working name is the pending rename if there is one, otherwise the saved name.
            string wn = _hvName ?? _def.Name;
            if (!_hvRenaming)
            {
                // The old name is passed only when the name has changed, so it is shown beneath
                // the new one.
                var h = CFrame.NameTitle(wn, HvNameChanged ? _def.Name : null,
                    "The item this variant is of: Rename… names it on this project.", StartHvRename);
                // The first TextBlock of the title panel is resized. Its ink is reset only when
                // the name is unchanged, which leaves the changed-name styling in place.
                var t = h is Panel hp ? hp.Children.OfType<TextBlock>().FirstOrDefault() : null;
                if (t != null) { t.FontSize = 14.5; if (!HvNameChanged) t.Foreground = B("HnInk"); }
                return h;
            }
            TextBox box;
            // Each edit stores the typed name and refreshes the foot. Ending the edit leaves
            // rename mode and queues FrameHead, so the head is rebuilt outside the editor's own
            // callback.
            var ed = CFrame.NameEditor(wn, HvNameChanged ? _def.Name : null,
                s => { _hvName = s; HvFootNow(); },
                () =>
                {
                    // A second end notice after rename mode is already left does nothing.
                    if (!_hvRenaming) return;
                    _hvRenaming = false;
                    Dispatcher.BeginInvoke(new Action(FrameHead));
                },
                out box);
            // Focus and select-all are queued so they run after the returned editor is placed. Any
            // failure is ignored.
            Dispatcher.BeginInvoke(new Action(() => { try { box.Focus(); box.SelectAll(); } catch { } }));
            return ed;
        }

        // The shelf chip: Details-style ▸ path, trimmed.
        private FrameworkElement HvShelfChip()
        {
            // Path separators are shown as ▸, and the text is trimmed with an ellipsis at 170
            // wide.
            return new TextBlock
            {
                Text = (ShelfPath() ?? "").Replace(" › ", " ▸ "),
                FontSize = 12, Foreground = B("HnInk2"),
                Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 170
            };
        }

        // ③'s head: "Rename…" leads the top verbs, "Delete" follows "Like This…", which says "+ Like This…".
        // A placed variant shows neither Rename… nor Delete and hides Like This….
        private void HardVariantHead()
        {
            try
            {
                // A variant counts as placed only on the variant frame, through the Placed door,
                // and with an area present.
                bool placed = HardVariantFrame && HardDoor == HardCardLaw.Door.Placed && _area != null;
                // Visibility is set before the frame check, so leaving the variant frame collapses
                // both buttons.
                if (_hvRenameBtn != null) _hvRenameBtn.Visibility = HardVariantFrame && !placed ? Visibility.Visible : Visibility.Collapsed;
                if (_hvDeleteBtn != null) _hvDeleteBtn.Visibility = HardVariantFrame && !placed ? Visibility.Visible : Visibility.Collapsed;
                if (!HardVariantFrame) return;
                Title = "Variant Card";
                // The buttons are made once and kept. Later calls only change their visibility.
                if (_hvRenameBtn == null)
                {
                    _hvRenameBtn = Hn.ToolBtn(this, "Rename…", "Rename it on this project: the name opens in the head; Save writes it.", null, StartHvRename);
                    TopVerbs.Children.Insert(0, _hvRenameBtn);
                }
                if (_hvDeleteBtn == null)
                {
                    _hvDeleteBtn = Hn.ToolBtn(this, "Delete", "Delete this variant from the project: asked first; a placed one cannot go.", null, HvDelete);
                    // Delete goes right after Like This… when that button is on the bar, otherwise
                    // at the end.
                    int li = LikeBtn == null ? -1 : TopVerbs.Children.IndexOf(LikeBtn);
                    if (li >= 0) TopVerbs.Children.Insert(li + 1, _hvDeleteBtn); else TopVerbs.Children.Add(_hvDeleteBtn);
                }
                if (LikeBtn != null)
                {
                    LikeBtn.Content = ("+ Like This…");
                    if (placed) LikeBtn.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — ③'s head was not put on the frame", ex); }
        }

        // → Rename…: the name opens IN the head, is typed and Save writes it.
        private void StartHvRename()
        {
            // Seeding the pending name makes the editor open on the current name.
            if (_hvName == null) _hvName = _def.Name;
            _hvRenaming = true;
            FrameHead();
        }

        // Delete: a placed variant is refused in words naming where it is drawn; otherwise asked first.
        // Closes on a delete — the card is gone.
        internal void HvDelete()
        {
            try
            {
                int ai; string total;
                // ai counts the areas over every drawing in the cached list. Any area at all
                // refuses the delete.
                HvWhereTotal(out ai, out total);
                string code = VariantCodeNow();
                string where = "Delete · " + _def.Name;
                if (ai > 0)
                {
                    if (Ask.Act(this, where, HardCardLaw.DeleteRefused(_def.Name, code, ai),
                            "Take it out of those areas first; Where It Is Drawn lists them.",
                            "Show Where It Is Drawn", "Close", null))
                    { CFrame.Unfold("Where It Is Drawn"); _hvDoor = null; BuildRefBody(); }
                    return;
                }
                // Unsaved edits are checked only after the placed check, so a placed variant is
                // refused first.
                if (HvDirty || CardDirty) { CardSay("Save or Close the changes first: then Delete asks.", true); return; }
                if (!Ask.Act(this, where, "Delete " + _def.Name + (string.IsNullOrEmpty(code) ? "" : " " + code) + " from this project?",
                        "Not placed anywhere. Its hatches, its code and its swatch go with it.", "Delete the Variant", "Keep It", "This cannot be undone with Ctrl+Z."))
                    return;
                string why;
                string k0 = _variantKey ?? "";
                // The variant is removed by its key. On failure the reason is shown and the card
                // stays open.
                if (!RemoveVariantKey(k0, out why)) { CardSay("Not deleted: " + why, true); return; }
                // _onChanged receives the removed variant key, and any exception it throws is
                // ignored before the card closes.
                if (_onChanged != null) { try { _onChanged(k0); } catch { } }
                CardSay("Deleted.", false);
                Close();
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — Delete did not run", ex); CardSay("Not deleted: " + ex.Message, true); }
        }

        // The unit chip before ✕ (built on first entry): the made unit's word, in the card's own 30-tall chip.
        private void HvUnitChip()
        {
            try
            {
                // The chip is built once and inserted just before CloseBtn in its parent panel. If
                // CloseBtn has no Panel parent, no chip is made.
                if (_hpUnit == null && CloseBtn != null && CloseBtn.Parent is Panel toolbar)
                {
                    _hpUnit = new Border
                    {
                        Height = 30, MinWidth = 34, Padding = new Thickness(10, 0, 10, 0),
                        Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
                        Background = B("HnPanel"), BorderBrush = B("HnEdge2"), BorderThickness = new Thickness(1),
                        Child = new TextBlock
                        {
                            FontSize = 13, Foreground = B("HnInk"),
                            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center
                        }
                    };
                    toolbar.Children.Insert(toolbar.Children.IndexOf(CloseBtn), _hpUnit);
                }
                if (_hpUnit != null)
                {
                    ((TextBlock)_hpUnit.Child).Text = MadeUnits.Word();
                    _hpUnit.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — ③'s unit was not put in the foot", ex); }
        }

        // ≡  Change Size on This Project… from ③: the variant draft (this one's, else a change of the current key)
        // opens on card ② ready to save as a new variant.
        private void HvToMaking(string fact)
        {
            // The draft is the pending size edit if one exists, otherwise a change of the current
            // key with the current colours. Both holders are cleared before the change starts on
            // ②.
            var from = _hv ?? VariantDraft.Change(_variantKey, HvChoices().Colours);
            _hv = null; _hvDoor = null;
            StartChange(fact, from, true);
        }

        // Save on ③: the name, the colour shares and Lays As are written in turn; a size change goes through the
        // Making door — every refusal in words, state kept.
        private bool HvSave()
        {
            // Returns false only when there is nothing to save on this frame. Every other path
            // returns true, including refusals, which show their message and keep the unsaved
            // state.
            if (!HardVariantFrame || Making || !HvDirty) return false;
            if (HvNameChanged)
            {
                // The name is trimmed before it is written. A refusal returns before the rename
                // state below is cleared, so the typed name stays for another try.
                string want = _hvName.Trim();
                try
                {
                    if (!Db.UpdateJobBlock(_def.Id, want, null, null, null))
                    { CardSay("The name was not saved: this card is not the project's own copy.", true); return true; }
                    string old = _def.Name;
                    // The in-memory name changes only after the database accepts it. _onChanged
                    // then receives the definition id, not a variant key.
                    _def.Name = want;
                    if (_onChanged != null) { try { _onChanged(_def.Id); } catch { } }
                    CardSay("Saved · " + CardFrame.NameChangeWords(old, want) + ".", false);
                }
                catch (Exception ex) { Fault.Note("CardSheetWindow — the name was not saved", ex); CardSay("The name was not saved: " + ex.Message, true); return true; }
            }
            // Rename state is cleared only after the name was saved or did not change.
            _hvName = null; _hvRenaming = false;
            if (HvSharesChanged)
            {
                try
                {
                    // Shares are stored against the variant's id. Each colour in the variant's
                    // slot is written with its share from _hvShares.
                    string id = Db.VariantIdFor(_def.Id, _variantKey ?? "");
                    string v = HardCardLaw.WriteShares(VariantColours.Of(HvChoices().Colours, VariantColours.SlotOf(HvKey()))
                        .Select(c => new KeyValuePair<string, int>(c.Id, HvShareOf(_hvShares, c.Id))).ToList());
                    if (string.IsNullOrEmpty(id) || !Db.SetVariantVal(id, "colour_shares", v))
                    { CardSay("The colour shares were not kept: the variant has no id yet.", true); return true; }
                    // Edits are cleared only after a successful write, so a failure leaves them
                    // for another Save.
                    _hvShares = null; _hvKept = null;
                }
                catch (Exception ex) { Fault.Note("CardSheetWindow — the colour shares were not saved", ex); CardSay("The colour shares were not saved: " + ex.Message, true); return true; }
            }
            if (HvLaysChanged)
            {
                try
                {
                    string id = Db.VariantIdFor(_def.Id, _variantKey ?? "");
                    // Lays As uses the same variant id lookup. A missing id refuses the write and
                    // keeps the edit.
                    if (string.IsNullOrEmpty(id) || !Db.SetVariantVal(id, "lays_as", _hvLays))
                    { CardSay("Lays As was not kept: the variant has no id yet.", true); return true; }
                    _hvLays = null; _hvLaysKept = null;
                }
                catch (Exception ex) { Fault.Note("CardSheetWindow — Lays As was not saved", ex); CardSay("Lays As was not saved: " + ex.Message, true); return true; }
            }
            // With no size draft, or one that changed nothing, the card is committed if dirty and
            // the body is rebuilt.
            if (_hv == null || _hv.Unchanged())
            {
                _hv = null;
                if (CardDirty) { CommitCard(); }
                BuildRefBody();
                return true;
            }
            // The size change moves to the Making door: the same CommitMaking.
            var to = _hv;
            _hv = null;
            StartChange("size", to, false);
            CommitMaking();
            // If Making is still open with nothing pending, a draft blocked by the rules opens
            // Making to show why. Otherwise the draft returns to ③ as the pending size edit and
            // the body is rebuilt.
            if (Making && !_mkPending)
            {
                if (_draft != null && _draft.Blocked(MkRules()))
                    EnterMaking();
                else
                { _hv = _draft; _draft = null; _orig = null; BuildRefBody(); }
            }
            return true;
        }

        // ================= Tab 0: Hatch Defaults =================
        private void LoadHatchTab()
        {
            // Index 0 is the "— none —" option with no symbol. ApplySlot selects it when a slot
            // has no pattern.
            var opts = new List<HatchOpt> { new HatchOpt { Name = "— none —", Sym = null } };
            foreach (var s in Db.GetAllHatchSymbols())
            {
                string th = null;
                // A failed thumbnail leaves ThumbPath null, and the symbol is still listed.
                try { th = ThumbnailService.SymbolThumbCached(s); } catch { }
                opts.Add(new HatchOpt { Name = s.Name, Sym = s, ThumbPath = th });
            }
            // All three combos share one list. ApplySlot may give a combo a copy that holds a
            // missing-pattern entry.
            H1.ItemsSource = opts; H2.ItemsSource = opts; HS.ItemsSource = opts;
            _hatchOpts = opts;
            if (_shown) BeginSheetImages();
            // the per-variant origin override (X/Y) for the first two slots
            ThumbnailService.OverlayOffset(_def.Id, _variantKey, 0, out _offX[0], out _offY[0]);
            ThumbnailService.OverlayOffset(_def.Id, _variantKey, 1, out _offX[1], out _offY[1]);
            var alloc = Db.GetBlockHatches(_def.Id, _variantKey);
            // the raw land hatch's body, seeded behind it: the same slot 0, never new rows
            if (_softHatchSeed != null && !alloc.Any(a => a.Slot == 0 && !string.IsNullOrEmpty(a.Pattern)))
                alloc.Insert(0, new AllocatedHatch
                {
                    Slot = 0,
                    Pattern = _softHatchSeed.HatchPattern,
                    Scale = _softHatchSeed.HatchScale,
                    Angle = _softHatchSeed.HatchAngle,
                    Color = _softHatchSeed.HatchColor
                });
            ApplySlot(alloc, 0, H1, H1Scale, H1Angle, H1Color, H1Transp, H1AngleSlider, opts);
            ApplySlot(alloc, 1, H2, H2Scale, H2Angle, H2Color, H2Transp, H2AngleSlider, opts);
            ApplySlot(alloc, 2, HS, HSScale, HSAngle, HSColor, HSTransp, HSAngleSlider, opts);
            ShowMissingPatterns();
            // the Build Up origins are read from the same allocations
            _o1 = null; _o2 = null;
            // Origins come from these allocations. If a slot appears twice, the later row wins.
            foreach (var a in alloc)
            {
                if (a == null) continue;
                if (a.Slot == 0) _o1 = new HatchStage.Layer { OriginX = a.OriginX, OriginY = a.OriginY };
                else if (a.Slot == 1) _o2 = new HatchStage.Layer { OriginX = a.OriginX, OriginY = a.OriginY };
            }
            _hatchLoaded = true;
            RefreshBuildUpLine();
            // the Build Up toggle is hidden on a raw item
            try
            {
                // A failure here is ignored and the toggle keeps its current visibility.
                BuNow.Visibility = IsRaw ? Visibility.Collapsed : Visibility.Visible;
            }
            catch { }
            // adopt this load's allocation image: a later LibraryChanged whose image equals it is this card's own write
            // coming back — refilled in place, never reloaded while the user is deciding
            _hatchTabSig = ThumbnailService.AllocationSignature(_def.Id, _variantKey);
            // Before the window is shown, the preview is only flagged and not drawn.
            if (_shown) UpdatePreview();
            else _previewPending = true;
        }

        // the miss notice: a hatch slot naming a pattern missing from the library — it also says that saving
        // never overwrites the missing value
        private void ShowMissingPatterns()
        {
            // Checks H1, H2 and the section hatch. The notice hides and clears when none has a
            // missing pattern.
            if (MissingPatWarn == null) return;
            var names = new List<string>();
            AddIfMissing(names, H1, "H1");
            AddIfMissing(names, H2, "H2");
            AddIfMissing(names, HS, "the section hatch");
            if (names.Count == 0)
            {
                MissingPatWarn.Visibility = Visibility.Collapsed;
                MissingPatText.Text = "";
                return;
            }
            // The wording is singular or plural by the number of missing slots.
            bool one = names.Count == 1;
            MissingPatText.Text = "⚠  " + string.Join("  ·  ", names.ToArray()) + "\n"
                + (one ? "That pattern is " : "Those patterns are ")
                + "no longer in the hatch library — the library entry was deleted, or this database has moved to a "
                + "machine without it. " + (one ? "The stored value is " : "The stored values are ")
                + "shown above exactly as saved and Save writes " + (one ? "it " : "them ") + "back unchanged, so "
                + "nothing is lost by leaving " + (one ? "it " : "them ") + "alone.\n"
                + "To be rid of the warning, add the pattern back to the hatch library, or pick a replacement from the "
                + "dropdown — picking a replacement is the point at which the old value is written over.";
            MissingPatWarn.Visibility = Visibility.Visible;
        }

        private static void AddIfMissing(List<string> into, ComboBox cb, string label)
        {
            // Only options flagged Missing that carry a symbol are listed, named by their stored
            // pattern.
            var o = cb == null ? null : cb.SelectedItem as HatchOpt;
            if (o != null && o.Missing && o.Sym != null) into.Add(label + ": \"" + o.Sym.HatchPattern + "\"");
        }

        private void ApplySlot(List<AllocatedHatch> all, int slot, ComboBox cb, TextBox scale, TextBox angle,
                               TextBox color, TextBox transp, Slider angleSlider, List<HatchOpt> opts)
        {
            // The first allocation for the slot is used.
            AllocatedHatch a = null;
            foreach (var x in all) if (x.Slot == slot) { a = x; break; }
            var inv = CultureInfo.InvariantCulture;
            // With no allocation, the slot shows "— none —", 0 transparency and a 0° slider.
            // _angleSync is raised while the slider is set in code.
            if (a == null)
            {
                cb.ItemsSource = opts;
                cb.SelectedIndex = 0;
                transp.Text = "0";
                _angleSync = true; angleSlider.Value = 0; _angleSync = false;
                return;
            }
            HatchOpt found = null;
            // The stored pattern is matched against library symbols case-insensitively.
            foreach (var o in opts)
                if (o.Sym != null && string.Equals(o.Sym.HatchPattern, a.Pattern, StringComparison.OrdinalIgnoreCase))
                { found = o; break; }
            // A non-blank pattern not in the library becomes a flagged option that keeps its
            // stored scale, angle and colour. It goes at index 1 in a copy, so the shared list is
            // left unchanged.
            if (found == null && !string.IsNullOrWhiteSpace(a.Pattern))
            {
                found = new HatchOpt
                {
                    Missing = true,
                    Name = "⚠ " + a.Pattern + "  — missing from the library",
                    Sym = new CategorySymbol
                    {
                        Kind = "hatch", Name = a.Pattern, HatchPattern = a.Pattern,
                        HatchScale = a.Scale, HatchAngle = a.Angle, HatchColor = a.Color
                    }
                };
                var withMissing = new List<HatchOpt>(opts);
                withMissing.Insert(1, found);
                cb.ItemsSource = withMissing;
            }
            else cb.ItemsSource = opts;
            // A blank pattern selects "— none —".
            cb.SelectedItem = found ?? opts[0];
            scale.Text = a.Scale.ToString(inv);
            angle.Text = a.Angle.ToString(inv);
            color.Text = a.Color ?? "";
            transp.Text = a.Transparency.ToString(inv);
            // The angle text keeps the stored value as written, while the slider takes Norm360 of
            // it.
            _angleSync = true; angleSlider.Value = Norm360(a.Angle); _angleSync = false;
        }
    }
}
