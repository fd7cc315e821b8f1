/*
 * Edits a block variant's four properties (dimensions, application, laying pattern, finish) and
 * shows where that variant is placed in the project. The combos are turned into one key by
 * CountEngine.VariantKeyOf, together with the colour slot kept from the loaded variant. That key
 * is checked against ExistingVariants. A card with no _loadedVariantKey holds an unsaved variant,
 * so it uses the save bar and VarPropsSaveNew_Click. A loaded variant uses the apply bar,
 * VarPropsApply_Click and ApplyVariantChange, which runs VariantRename and then resets
 * _loadedVariantKey, _variantKey and _collides. UsageTally draws the placed totals from
 * JobOrDrawingRows, and CountPlacedOf keeps per-variant counts in _placedOf until
 * InvalidatePlacedCounts clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using Types = LandscapeSuite.Core.Types;
using Exception = System.Exception;

namespace LandscapeSuite.UI
{
    public partial class CardSheetWindow
    {
        // ───────────────────────── Variant properties ─────────────────────────
        /// <summary>A combo has to carry its values, because a bare string shows as nothing. Empty is always offered.</summary>
        static List<VarOpt> Labelled(List<string> values, bool sizes = false)
        {
            // Key keeps the raw value, with null turned into "", so Select and Chosen can match it
            // ordinally; only Label is reworded. An empty value reads "— none —", and with sizes
            // set the label comes from MadeUnits.SizeWord. Only the values passed in are offered.
            var o = new List<VarOpt>();
            foreach (var v in values)
                o.Add(new VarOpt { Key = v ?? "", Label = string.IsNullOrEmpty(v) ? "— none —"
                    : sizes ? Types.MadeUnits.SizeWord(v) : v });
            return o;
        }

        /// <summary>
        /// Requires ItemsSource to be set and to hold only VarOpt items; otherwise the foreach
        /// throws. A null value matches the empty-key option.
        /// </summary>
        static void Select(System.Windows.Controls.ComboBox cb, string value)
        {
            string v = value ?? "";
            foreach (VarOpt o in cb.ItemsSource)
                if (string.Equals(o.Key, v, StringComparison.Ordinal)) { cb.SelectedItem = o; return; }
            // When nothing matches, the first item is selected rather than none, so an unknown
            // stored value shows as the first option.
            if (cb.Items.Count > 0) cb.SelectedIndex = 0;
        }

        static string Chosen(System.Windows.Controls.ComboBox cb)
        {
            // An unset combo and the "— none —" option both give null, and AllPropsFilled counts
            // both as not chosen.
            VarOpt o = cb.SelectedItem as VarOpt;
            return o != null && !string.IsNullOrEmpty(o.Key) ? o.Key : null;
        }

        /// <summary>The Variant the card is holding, built from the combos.</summary>
        string PendingKey()
        {
            // This must be built exactly as VarProp_Changed builds its key, because both are
            // compared ordinally with _loadedVariantKey and with ExistingVariants.
            return CountEngine.VariantKeyOf(Chosen(VpSize), Chosen(VpApp),
                Chosen(VpPattern), Chosen(VpFinish), KeptColours());
        }

        /// <summary>The colour slot a variant keeps when only its properties change — from the loaded variant, whichever it is.</summary>
        string KeptColours()
        {
            // Prefers the saved variant's slot. A new card has no loaded key, so it falls back to
            // _variantKey, which VarProp_Changed keeps in step with the combos.
            return VariantColours.SlotOf(string.IsNullOrEmpty(_loadedVariantKey)
                ? _variantKey : _loadedVariantKey);
        }

        /// <summary>True when every property has been chosen — none is optional, because a variant is its properties</summary>
        bool AllPropsFilled(out string missing)
        {
            // Names are collected in a fixed order. For example, with dimensions and finish unset,
            // missing becomes "Dimensions, Finish" and the result is false; with every combo
            // chosen, missing is "".
            var gone = new List<string>();
            if (Chosen(VpSize) == null) gone.Add("Dimensions");
            if (Chosen(VpApp) == null) gone.Add("Application");
            if (Chosen(VpPattern) == null) gone.Add("Laying pattern");
            if (Chosen(VpFinish) == null) gone.Add("Finish");
            missing = string.Join(", ", gone.ToArray());
            return gone.Count == 0;
        }

        /// <summary>Save serves both sides — a new variant is created, an existing one's properties are corrected. Existing objects follow the variant's id, so nothing here touches them.</summary>
        void SaveVariantProps()
        {
            // The steps run in order: check completeness, take the new-variant path, check for no
            // change, check for a collision, then apply directly.
            string missing;
            if (!AllPropsFilled(out missing))
            {
                VpState.Text = "⚠  not saved — every property must be chosen. Missing: " + missing + ".";
                VpSaveNote.Text = "missing: " + missing;
                return;
            }
            // The key is taken only after the completeness check, so it never holds a null
            // property.
            string pending = PendingKey();
            // An empty loaded key means nothing is stored yet, so there is nothing to rename.
            if (string.IsNullOrEmpty(_loadedVariantKey))
            {
                // Nothing exists yet, so Save means what a fresh card's Save means
                VarPropsSaveNew_Click(null, null);
                return;
            }
            // The combos are back to the saved key, so any apply bar left open from earlier edits
            // is hidden.
            if (string.Equals(pending, _loadedVariantKey, StringComparison.Ordinal))
            {
                VpApplyBar.Visibility = System.Windows.Visibility.Collapsed;
                VpState.Text = "nothing changed.";
                return;
            }
            // Changing properties is CHANGING the variant, not saving a new one — the same
            // write Apply does, so an existing variant can never be duplicated by Save
            if (ExistingVariants().Contains(pending))
            {
                // VarPropsApply_Click reads this flag and passes it on as the merging flag.
                _collides = true;
                int n = 0;
                // A failed count leaves n at 0, which only drops the placed-object clause from the
                // warning.
                try { n = CountPlacedOf(_loadedVariantKey); } catch { }
                // Example: with n = 1 the note reads "this one's 1 placed object move over and the
                // other variant's hatches are overwritten"; with n = 0 that clause is left out.
                VpApplyNote.Text = "⚠  a variant with these exact properties ALREADY EXISTS. "
                    + "Replace merges the two — this one's "
                    + (n > 0 ? n + " placed object" + (n == 1 ? "" : "s") + " move over and " : "")
                    + "the other variant's hatches are overwritten. Keep editing to give it "
                    + "different properties instead.";
                VpApplyBtn.Content = "Replace — Merge Them";
                VpApplyBar.Visibility = System.Windows.Visibility.Visible;
                return;
            }
            // There is no collision, so Save writes at once, without the apply bar, and with
            // merging off.
            ApplyVariantChange(pending, false);
        }

        void VarProp_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Selection changes are ignored until _vpReady is true.
            if (!_vpReady) return;
            string key = CountEngine.VariantKeyOf(Chosen(VpSize), Chosen(VpApp),
                Chosen(VpPattern), Chosen(VpFinish), KeptColours());
            if (string.IsNullOrEmpty(_loadedVariantKey))
            {
                // A NEW variant's chip and save state refresh as the combos change
                _variantKey = key;
                string missing;
                // The hatch tab reloads only when the allocation signature for the new key differs
                // from _hatchTabSig. A load failure is shown in HatchMsg rather than stopping the
                // refresh.
                if (!string.Equals(LandscapeSuite.Core.ThumbnailService.AllocationSignature(
                    _def.Id, key), _hatchTabSig, StringComparison.Ordinal)) { _hatchLoaded = false; try { LoadHatchTab(); } catch (Exception le) { HatchMsg.Text = le.Message; } }
                ShowVariantChip();
                UpdateVariantSummary();
                bool filled = AllPropsFilled(out missing);
                // The duplicate check runs only once every property is filled, so a partial key
                // never triggers the "already exists" warning.
                bool exists = filled && ExistingVariants().Contains(key);
                // The note takes one of three forms, in priority order: the missing properties,
                // the duplicate warning, or "not saved yet".
                VpSaveNote.Text = !filled ? "still to choose: " + missing
                    : exists ? "⚠  a variant with these exact properties already exists — change one of "
                        + "them, or close this and edit that one instead"
                    : "not saved yet";
                // A new variant only ever shows the save bar; the apply bar belongs to loaded
                // variants.
                VpSaveBar.Visibility = System.Windows.Visibility.Visible;
                VpApplyBar.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }
            // From here the card holds a saved variant, and any difference from its key is a
            // pending rename.
            bool changed = !string.Equals(key, _loadedVariantKey, StringComparison.Ordinal);
            if (!changed)
            {
                // Going back to the loaded key cancels the pending change on screen.
                VpApplyBar.Visibility = System.Windows.Visibility.Collapsed;
                UpdateVariantSummary();
                return;
            }
            // Recomputed on every change, so Apply always acts on the latest combination.
            _collides = ExistingVariants().Contains(key);
            int n = 0;
            // Counts come from the _placedOf memo, so repeated edits do not rescan rows.
            try { n = CountPlacedOf(_loadedVariantKey); } catch { }
            if (_collides)
            {
                VpApplyNote.Text = "⚠  a variant with these exact properties ALREADY EXISTS. "
                    + "Replace merges the two — this one's "
                    + (n > 0 ? n + " placed object" + (n == 1 ? "" : "s") + " move over and " : "")
                    + "the other variant's hatches are overwritten. Keep editing to give it "
                    + "different properties instead.";
                VpApplyBtn.Content = "Replace — Merge Them";
            }
            else
            {
                // Example: with n = 3 the note reads "re-tags 3 placed objects to the new
                // properties — one undo".
                VpApplyNote.Text = n > 0
                    ? "re-tags " + n + " placed object" + (n == 1 ? "" : "s") + " to the new properties — one undo"
                    : "nothing of this variant is placed yet";
                VpApplyBtn.Content = "Replace";
            }
            VpApplyBar.Visibility = System.Windows.Visibility.Visible;
            // The summary previews the pending key, while _variantKey still holds the saved one
            // until Apply runs.
            VpSummary.Text = VariantLabel(key);
        }

        void VarPropsSaveNew_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                string missing;
                // Reports in VpSaveNote, because this is the save-bar path.
                if (!AllPropsFilled(out missing))
                {
                    VpSaveNote.Text = "⚠  not saved — every property must be chosen. Missing: " + missing + ".";
                    return;
                }
                string key = PendingKey();
                // ExistingVariants removes _loadedVariantKey, which is empty on this path, so the
                // check is against every stored variant.
                if (ExistingVariants().Contains(key))
                {
                    VpSaveNote.Text = "⚠  that variant already exists — change a property, or close "
                        + "this and edit the existing one.";
                    return;
                }
                // The database row is written before any card state changes, so a throw here
                // leaves both keys as they were and shows the message.
                LandscapeSuite.Data.Db.AddBlockVariant(_def.Id, key);
                _variantKey = key;                 // the hatch tab and the Draw button read this
                // Once both keys are set, later combo edits take the Replace path instead of
                // creating another variant.
                _loadedVariantKey = key;
                VpSaveBar.Visibility = System.Windows.Visibility.Collapsed;
                ShowVariantChip();
                UpdateVariantSummary();
                // A variant with no hatches colours as the material does — so open its
                // hatches for it at once.
                HatchMsg.Text = "variant created — now give it its hatches.";
                // Switches straight to the hatch tab.
                ShowGroup(HatchTab);
                // A listener's failure is swallowed, so the saved variant and the on-screen state
                // stay as they are.
                if (_onChanged != null) { try { _onChanged(key); } catch { } }
            }
            catch (Exception ex) { VpSaveNote.Text = ex.Message; }
        }

        /// <summary>Variants that already exist for this block — so two are never made with the same properties.</summary>
        HashSet<string> ExistingVariants()
        {
            // Three sources are merged: declared variants, variants that have allocated hatches,
            // and variants read from placed rows of this block.
            var have = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                // Empty declared keys are not filtered here; the Remove below drops "" when no
                // variant is loaded.
                foreach (string k in LandscapeSuite.Data.Db.GetDeclaredVariants(_def.Id)) have.Add(k);
                foreach (string k in LandscapeSuite.Data.Db.GetAllocatedVariants(_def.Id))
                    if (!string.IsNullOrEmpty(k)) have.Add(k);
                // A scan-found block has no DB row, so its variants are read from the placed rows too
                foreach (CountRow r in JobOrDrawingRows())
                    if (r.Registered && CountEngine.RowIs(r, _def))
                    {
                        string k = CountEngine.VariantKey(r.Variant);
                        if (!string.IsNullOrEmpty(k)) have.Add(k);
                    }
            }
            catch { }
            // Removing the loaded key stops a saved variant from colliding with itself when its
            // combos return to their stored values.
            have.Remove(_loadedVariantKey ?? "");
            return have;
        }

        /// <summary>How many placed objects carry this variant's identity — read once per variant.</summary>
        int CountPlacedOf(string variantKey)
        {
            string vk = variantKey ?? "";
            // The memo is built once over every placed row of this block and is reused until
            // InvalidatePlacedCounts clears it.
            if (_placedOf == null)
            {
                _placedOf = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (CountRow r in JobOrDrawingRows())
                    if (r.Registered && CountEngine.RowIs(r, _def))
                    {
                        // A null variant key is counted under "", so unkeyed rows sum together.
                        string k = CountEngine.VariantKey(r.Variant) ?? "";
                        int n;
                        _placedOf.TryGetValue(k, out n);
                        // A row with Qty zero or less still counts as one object. For example,
                        // rows with Qty 4 and Qty 0 under the same key give 5.
                        _placedOf[k] = n + (r.Qty > 0 ? r.Qty : 1);
                    }
            }
            int have;
            // A key never seen among the rows gives 0.
            return _placedOf.TryGetValue(vk, out have) ? have : 0;
        }

        /// <summary>A Change To put objects under another variant can change every tally — drop the memo</summary>
        void InvalidatePlacedCounts() { _placedOf = null; UsageTally(); }

        /// <summary>The drawing the card is open over — its units and its current scale, read once, because they decide the size, not the bill.</summary>
        void DrawingFacts()
        {
            try
            {
                // Does nothing until the unit field exists.
                if (UnitFact == null) return;
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no active document, both facts are blanked rather than left stale.
                if (doc == null) { UnitFact.Text = ""; ScaleFact.Text = ""; return; }
                // The Insunits enum name is lowercased and then shortened. "millimeters" is
                // replaced before "meters", so Millimeters becomes "mm"; the reverse order would
                // leave "millim".
                UnitFact.Text = doc.Database.Insunits.ToString().ToLowerInvariant()
                    .Replace("millimeters", "mm").Replace("meters", "m");
                // The annotation scale is read on its own, so a failure there blanks only the
                // scale.
                try { ScaleFact.Text = doc.Database.Cannoscale.Name; } catch { ScaleFact.Text = ""; }
            }
            catch { }
        }

        /// <summary>Every Variant code the fitting is defined with, in its own order.</summary>
        List<string> DeclaredKeys()
        {
            // Keys keep the order they are first found in, and duplicates and empty codes are
            // skipped.
            var keys = new List<string>();
            try
            {
                // The COMPLETE declared set — a variant with no quantity and no hatch still has a
                // code, and the page's denominator has to count it.
                List<LandscapeSuite.Data.LightVariant> lv = LandscapeSuite.Data.Db.GetLightVariants(_def.Id);
                // When light variants exist, their codes are the whole answer, even if every one
                // of them comes out empty, and the declared-variant fallback is not used.
                if (lv != null && lv.Count > 0)
                {
                    foreach (LandscapeSuite.Data.LightVariant v in lv)
                    {
                        string k = CountEngine.LightVariantKey(v);
                        if (!string.IsNullOrEmpty(k) && !keys.Contains(k)) keys.Add(k);
                    }
                    return keys;
                }
            }
            catch (Exception e) { Fault.Note("CardSheetWindow — the fitting's codes are not listed", e); }
            // No properties set yet — fall back to the bare variant list the fitting carries, so a
            // register nobody has equipped still reads as the variants it owns rather than as none
            try
            {
                // The fallback uses the same dedupe and empty-skip rules, appending to whatever
                // was collected before.
                foreach (string k in LandscapeSuite.Data.Db.GetDeclaredVariants(_def.Id))
                    if (!string.IsNullOrEmpty(k) && !keys.Contains(k)) keys.Add(k);
            }
            catch (Exception e) { Fault.Note("CardSheetWindow — the declared variants are not listed", e); }
            return keys;
        }

        void UsageTally()
        {
            // Needs its host panel; the panel is cleared first so that repeated calls rebuild
            // rather than stack rows.
            if (UsageHost == null) return;
            UsageHost.Children.Clear();
            try
            {
                // rows sums each variant key's placed quantity, and unit remembers the unit word
                // of the last row seen for that key.
                var rows = new Dictionary<string, double>(StringComparer.Ordinal);
                var unit = new Dictionary<string, string>(StringComparer.Ordinal);
                double total = 0;
                string unitWord = null;
                // TRUE placed quantities, not anchor-insert counts: an area or length carrier
                // reads in its bill unit, anything else as a count.
                foreach (CountRow r in JobOrDrawingRows())
                {
                    if (r == null || !r.Registered || !CountEngine.RowIs(r, _def)) continue;
                    string vk = CountEngine.VariantKey(r.Variant) ?? "";
                    // Area wins over length, and length wins over count. For example, a row with
                    // AreaM2 12.5 adds BillUnits.Area(12.5) in the area word, and a row with
                    // neither adds its Qty as "no.".
                    double qty = r.AreaM2 > 0 ? BillUnits.Area(r.AreaM2)
                        : r.LengthM > 0 ? BillUnits.Len(r.LengthM) : r.Qty;
                    string unit2 = r.AreaM2 > 0 ? BillUnits.AreaWord()
                        : r.LengthM > 0 ? BillUnits.LenWord() : "no.";
                    double prev; rows.TryGetValue(vk, out prev);
                    rows[vk] = prev + qty; unit[vk] = unit2;
                    total += qty;
                    // unitWord holds the shared unit word; as soon as two rows differ, it becomes
                    // "" so a mixed total prints without a unit.
                    if (unitWord == null) unitWord = unit2;
                    else if (unitWord != unit2) unitWord = "";
                }

                // A variant's own page narrows to the current _variantKey and takes that key's
                // unit word, so the total is only this variant's quantity.
                if (!IsRaw)
                {
                    // One variant's own place in the work — not the block's list beside it.
                    string cur = _variantKey ?? "";
                    var own = new Dictionary<string, double>(StringComparer.Ordinal);
                    double ownQty;
                    if (rows.TryGetValue(cur, out ownQty)) own[cur] = ownQty;
                    string ownUnit;
                    if (unit.TryGetValue(cur, out ownUnit)) unitWord = ownUnit;
                    rows = own;
                    total = rows.ContainsKey(cur) ? rows[cur] : 0;
                }
                // A raw material's fittings are whatever variants the block declares, and they
                // are SHOWN even at zero
                if (IsRaw)
                    foreach (string dk in DeclaredKeys())
                        if (!string.IsNullOrEmpty(dk) && !rows.ContainsKey(dk))
                        {
                            rows[dk] = 0;
                            unit[dk] = "";
                        }

                var stack = new System.Windows.Controls.StackPanel();
                System.Globalization.CultureInfo inv =
                    System.Globalization.CultureInfo.InvariantCulture;
                int used = 0;
                int held = 0;
                // held is the declared count used for "used of held"; if reading it fails, it is
                // 0.
                try { held = DeclaredKeys().Count; } catch { }
                foreach (var kv in rows)
                {
                    bool placed = kv.Value > 0;
                    // Only a raw card lists zero rows; a variant card skips them.
                    if (!placed && !IsRaw) continue;   // a variant shows only what it is doing HERE
                    // used counts variants with a positive quantity.
                    if (placed) used++;
                    string key = kv.Key;
                    // Three columns: a fixed 18-wide state mark, a stretching label, and a fixed
                    // 62-wide quantity.
                    var cols = new[] { new Hn.Col("", 18), new Hn.Col("", 0, 1), new Hn.Col("", 62) };
                    var qtyText = Hn.Number(Hn.Mono(this,
                        placed ? kv.Value.ToString("0.#", inv) : "—"));
                    qtyText.TextAlignment = System.Windows.TextAlignment.Right;
                    if (!placed) qtyText.Foreground =
                        (System.Windows.Media.Brush)FindResource("HnInk3");
                    // The loaded variant's row is marked open with "▸". Other rows show "●" when
                    // placed and "○" when not.
                    bool open = string.Equals(key, _loadedVariantKey ?? "",
                        StringComparison.Ordinal);
                    string label = VariantLabel(key);
                    stack.Children.Add(Hn.ListRow(this, cols,
                        new System.Windows.UIElement[]
                        {
                            Hn.State(this, open ? "▸" : (placed ? "●" : "○"),
                                open ? null : (placed ? "ok" : null)),
                            Hn.Value(this, string.IsNullOrEmpty(label) ? "(unnamed variant)"
                                : label),
                            qtyText
                        }, open, null));
                }
                // No rows gives a centred "nothing placed" message instead of a total line.
                if (rows.Count == 0)
                    stack.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = IsRaw ? "None of this material is placed yet."
                            : "None of this variant is placed yet.",
                        FontSize = 11.5, Foreground = (System.Windows.Media.Brush)FindResource("HnInk3"),
                        Margin = new System.Windows.Thickness(8, 12, 8, 12),
                        TextAlignment = System.Windows.TextAlignment.Center,
                        TextWrapping = System.Windows.TextWrapping.Wrap
                    });
                else
                    stack.Children.Add(new System.Windows.Controls.Border
                    {
                        Background = (System.Windows.Media.Brush)FindResource("HnKeyCell"),
                        BorderBrush = (System.Windows.Media.Brush)FindResource("HnEdge"),
                        BorderThickness = new System.Windows.Thickness(0, 1, 0, 0),
                        Padding = new System.Windows.Thickness(8, 3, 8, 3),
                        Child = new System.Windows.Controls.TextBlock
                        {
                            Text = IsRaw
                                ? used.ToString() + " of " + Math.Max(held, used).ToString()
                                    + " variants placed  ·  " + total.ToString("0.#", inv) + " " + unitWord
                                : total.ToString("0.#", inv) + " " + unitWord
                                    + " of this variant on this project",
                            FontSize = 11,
                            Foreground = (System.Windows.Media.Brush)FindResource("HnInk2")
                        }
                    });

                // A variant's own page reads ITS facts — one line, and no "by type" table, because a
                // coefficient is the material's and would read as if it belonged to this variant.
                string codeText = CodeText();
                // A full variant card gets the code-and-placed table; used == 0 shows "—" and the
                // "none" group state.
                if (!IsRaw && !_soft)
                {
                    var cons = Hn.Table(this, 110);
                    Hn.Row(this, cons, "Schedule code", string.IsNullOrEmpty(codeText)
                        ? "— not numbered yet" : codeText, string.IsNullOrEmpty(codeText), null);
                    Hn.Row(this, cons, "Placed", used == 0 ? "—"
                        : total.ToString("0.#", inv) + " " + unitWord, used == 0, null);
                    UsageHost.Children.Add(Hn.Group(this, "On this project",
                        used == 0 ? "none" : total.ToString("0.#", inv) + " " + unitWord,
                        used == 0 ? (string)null : "ok", cons));
                }
                else if (!IsRaw || _soft)
                    UsageHost.Children.Add(Hn.Group(this, IsRaw ? "What it draws as"
                            : "Where "
                            + (string.IsNullOrEmpty(codeText) ? "this variant" : codeText)
                            + " is drawn on this project",
                            used == 0 ? "none"
                                : total.ToString("0.#", inv) + " " + unitWord,
                            used == 0 ? (string)null : "ok", stack));

                // The saved card keeps the footer it was written with — only an open one speaks
                bool cardSaid = IsCardMode && _cSaid != null;
                // The footer and the state dot are rewritten only when the card is not showing a
                // saved footer (_cSaid).
                if (FootLine != null && !cardSaid)
                    FootLine.Text = used == 0
                        ? (IsRaw ? "None of this material is placed on this project"
                            : "None of this variant is placed on this project")
                        : total.ToString("0.#", inv) + " " + unitWord
                          + (!IsRaw && !_soft ? " of " + VariantCode.Of(_def, _variantKey) : "")
                          + " placed on this project";
                if (StateDot != null && !cardSaid)
                    StateDot.Fill = (System.Windows.Media.Brush)FindResource("HnOk");
                // The drawing's unit and scale are refreshed on every tally.
                DrawingFacts();
            }
            catch (Exception ex)
            {
                // On failure the host keeps whatever was added before the throw, and the error is
                // logged rather than raised.
                Fault.Note("CardSheetWindow.UsageTally — the sheet opens without the in-this-drawing tally", ex);
            }
        }

        /// <summary>Nothing changed on screen until this runs — Replace on the property pair.</summary>
        void VarPropsApply_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string missing;
            // Apply refuses an incomplete key, because every variant needs all four properties.
            if (!AllPropsFilled(out missing))
            {
                VpApplyNote.Text = "⚠  not saved — missing: " + missing + ".";
                return;
            }
            // _collides comes from the last VarProp_Changed or SaveVariantProps, and it chooses
            // between a plain replace and a merge.
            ApplyVariantChange(PendingKey(), _collides);
        }

        /// <summary>Re-tag a variant's placed objects in each closed DWG given. Returns how many files changed.</summary>
        int RetagClosedFiles(string oldKey, string newKey, Dictionary<string, int> files, out int done)
        {
            // done sums objects re-tagged across files, and the return value counts files actually
            // written; the per-file counts in files are not used here.
            done = 0;
            int written = 0;
            // Both keys are split into the property dictionaries that HardscapeRetag compares
            // against each placed object.
            System.Collections.Generic.Dictionary<string, string> oldV = VariantDict(oldKey);
            System.Collections.Generic.Dictionary<string, string> newV = VariantDict(newKey);
            var skipped = new System.Collections.Generic.List<string>();
            // Every drawing a variant change rewrites is kept first
            var will = new System.Collections.Generic.List<string>();
            // Only files that exist, are not held elsewhere and read as DWG are offered for a
            // copy; the main loop repeats these checks.
            foreach (string f in files.Keys)
                try { if (System.IO.File.Exists(f) && !SafeDwg.HeldElsewhere(f) && SafeDwg.LooksLikeDwg(f)) will.Add(f); }
                catch { }
            string snapNote;
            // BeforeWrite returns the set of paths that were copied. Any note it gives, such as a
            // partial failure, heads the report.
            System.Collections.Generic.HashSet<string> snapped = SnapshotTake.BeforeWrite(will,
                "Changing " + (_def != null ? _def.Name : "the Variant") + "'s Variant", out snapNote);
            if (snapNote != null) skipped.Add("· " + snapNote);
            foreach (KeyValuePair<string, int> kv in files)
            {
                string path = kv.Key; string name = System.IO.Path.GetFileName(path);
                try
                {
                    if (!System.IO.File.Exists(path)) { skipped.Add("✕ " + name + " — missing from disk"); continue; }
                    if (SafeDwg.HeldElsewhere(path)) { skipped.Add("✕ " + name + " — open in another session"); continue; }
                    if (!SafeDwg.LooksLikeDwg(path)) { skipped.Add("✕ " + name + " — does not read as a DWG"); continue; }
                    string full;
                    // Full paths are compared because the snapshot set is matched against them. If
                    // normalisation fails, the path is used as given.
                    try { full = System.IO.Path.GetFullPath(path); }
                    catch { full = path; }
                    // A drawing with no kept copy is never written.
                    if (!snapped.Contains(full))
                    {
                        skipped.Add("✕ " + name + " — no copy could be kept first, so it was not written");
                        continue;
                    }
                    int v;
                    // A side database is used: no default objects and no open document. The
                    // no-share read locks the file while it is loaded.
                    using (var db = new Database(false, true))
                    {
                        SafeRead.Read(db, path, FileOpenMode.OpenForReadAndWriteNoShare, true);
                        // CloseInput(true) reads everything into memory and releases the file, so
                        // SaveOver can write to the same path.
                        db.CloseInput(true);
                        using (Transaction tr = db.TransactionManager.StartTransaction())
                        {
                            // v is how many objects the re-tag changed, committed inside the side
                            // database before any save.
                            v = Drawing.HardscapeRetag.RetagVariantInSideDb(db, tr,
                                _def.Name, oldV, newV);
                            tr.Commit();
                        }
                        string nodded = "";
                        // With v at 0 or less nothing is saved, and wrote is true by
                        // short-circuit. A refused save throws, and the throw is reported as
                        // FAILED for that file.
                        bool wrote = v <= 0 || SafeDwg.SaveOver(db, path, out nodded);
                        if (!wrote) throw new Exception(nodded ?? "the write was refused");
                    }
                    if (v > 0)
                    {
                        done += v;
                        written++;
                        // carry the drawing's known content forward so it keeps its Current state
                        try { LandscapeSuite.Core.DrawingScanner.AcknowledgeOwnWrite(path,
                            LandscapeSuite.Data.Db.BlocksJobFirst(), LandscapeSuite.Data.Db.GetCategoriesFlat()); }
                        catch { }
                    }
                    // Every file processed gets one report line: "✎" when re-tagged and "·" when
                    // nothing was found.
                    skipped.Add((v > 0 ? "✎ " : "· ") + name + " — " + (v > 0 ? v + " re-tagged" : "nothing of it found"));
                }
                catch (Exception ex) { skipped.Add("✕ " + name + " — FAILED: " + ex.Message); }
            }
            // Any processed file adds a line, so the box appears whenever files is not empty, or
            // when the snapshot gave a note.
            if (skipped.Count > 0)
                System.Windows.MessageBox.Show("Closed drawings:\n\n" + string.Join("\n", skipped.ToArray()),
                    Brand.Product,
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return written;
        }

        void ApplyVariantChange(string newKey, bool merging)
        {
            try
            {
                // An empty key has no properties to move to.
                if (string.IsNullOrEmpty(newKey)) { VpApplyNote.Text = "give it its properties first."; return; }
                string oldKey = _loadedVariantKey;
                // The same key means nothing to rename, so the bar is simply hidden.
                if (string.Equals(newKey, oldKey, StringComparison.Ordinal)) { VpApplyBar.Visibility = System.Windows.Visibility.Collapsed; return; }
                VpApplyNote.Text = "applying…";
                // The rename and all card updates run inside the delegate handed to
                // ActCommands.Run, with the command name passed to it. An exception inside is
                // shown in VpApplyNote.
                LandscapeSuite.Core.ActCommands.Run("LSVARIANT", delegate
                {
                    try
                    {
                        // VariantRename.Run does the move; everything after only reports its
                        // Outcome and resets the card.
                        LandscapeSuite.Core.VariantRename.Outcome o =
                            LandscapeSuite.Core.VariantRename.Run(_def.Id, _def.Name, oldKey, newKey);
                        bool renamed = o.Renamed;
                        int here = o.Retagged, n = o.Drawings;
                        string diag = o.RetagDiag, closedMsg = null;
                        // Each closed drawing is listed with its object count when that count is
                        // above zero.
                        if (o.Closed.Count > 0)
                        {
                            var lines = new System.Collections.Generic.List<string>();
                            foreach (var cf in o.Closed)
                                lines.Add("· " + System.IO.Path.GetFileName(cf.Key)
                                    + (cf.Value > 0 ? "  (" + cf.Value + ")" : ""));
                            System.Windows.MessageBox.Show(VariantLabel(oldKey) + " is also drawn in "
                                + o.Closed.Count + " closed drawing(s) of this project:\n\n"
                                + string.Join("\n", lines.ToArray())
                                + "\n\nA closed drawing is never written. They keep " + VariantLabel(oldKey)
                                + " as a separate variant until you open each and use Change To on its schedule row ("
                                + VariantLabel(oldKey) + " → " + VariantLabel(newKey) + ").",
                                LandscapeSuite.Core.Brand.Product,
                                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                            // A short wording of the closed list is kept for the HatchMsg line
                            // below.
                            closedMsg = LandscapeSuite.Core.VariantRename.Words(o.Closed);
                        }
                        // Drops the placed-count memo and redraws the tally, so counts are read
                        // again after the rename.
                        InvalidatePlacedCounts();          // counts now read under the new variant
                        // Drawings still holding objects that could not be re-tagged — named, with counts
                        string warnMsg = null;
                        if (o.StillOpen.Count > 0)
                        {
                            var parts = new System.Collections.Generic.List<string>();
                            int objs = 0;
                            // For example, entries A.dwg → 3 and B.dwg → 2 give warnMsg "3 in
                            // A.dwg, 2 in B.dwg" and objs 5.
                            foreach (var kv in o.StillOpen)
                            {
                                parts.Add(kv.Value + " in " + kv.Key);
                                objs += kv.Value;
                            }
                            warnMsg = string.Join(", ", parts.ToArray());
                            System.Windows.MessageBox.Show(objs + " object(s) could NOT be re-tagged and are still drawn as "
                                + VariantLabel(oldKey) + ":\n\n" + warnMsg
                                + "\n\nThe old variant therefore STAYS, and keeps its hatches — the new one gets a copy of them, so nothing is left describing objects it cannot describe."
                                + "\n\nTry again from that drawing, or close it and apply again."
                                + (string.IsNullOrEmpty(diag) ? "" : "\n\nThe re-tag reported: " + diag),
                                LandscapeSuite.Core.Brand.Product,
                                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        }
                        bool keptOld = o.KeptOld;
                        // Both keys move to the new variant, so later combo edits compare against
                        // it and the hatch tab and Draw read it.
                        _loadedVariantKey = newKey; _variantKey = newKey;
                        // Forces the hatch tab to reload for the new key, whatever its signature.
                        _hatchLoaded = false; try { LoadHatchTab(); } catch { }
                        ShowVariantChip();
                        UpdateVariantSummary();
                        VpApplyBar.Visibility = System.Windows.Visibility.Collapsed;
                        // The collision flag is cleared so the next Apply starts as a plain
                        // replace.
                        _collides = false;
                        // Example: with merging off, renamed on, here 2 and n 3, the line reads
                        // "replaced — every object … followed it, in every drawing, open or
                        // closed.  2 older objects re-tagged by hand across 3 drawings."
                        HatchMsg.Text = (merging ? "merged into the existing variant — " : "replaced — ")
                            + (renamed ? "every object that carries this variant's id followed it, in every drawing, open or closed." : "")
                            + (here > 0 ? "  " + here + " older object" + (here == 1 ? "" : "s") + " re-tagged by hand"
                                + (n > 1 ? " across " + n + " drawings." : ".") : "")
                            + (string.IsNullOrEmpty(warnMsg) ? ""
                                : "  ⚠ " + warnMsg + " could NOT be re-tagged (open here).")
                            + (string.IsNullOrEmpty(closedMsg) ? "" : "  ⚠ " + closedMsg + " still carry the OLD properties.")
                            + (keptOld ? "  The old variant stays AND KEEPS ITS HATCHES; this one has a copy of them." : "");
                        if (_onChanged != null) { try { _onChanged(newKey); } catch { } }
                        // Open lists follow — the rename is only done once they do
                        if (VariantSaved != null)
                            try
                            {
                                // Open lists get the new key and a wording built from the old and
                                // new variant words and the outcome; their failure is logged, not
                                // shown.
                                VariantSaved(newKey, LandscapeSuite.Core.VariantRename.Said(
                                    ProjectItemsWindow.VariantWords(oldKey),
                                    ProjectItemsWindow.VariantWords(newKey), o));
                            }
                            catch (Exception lex) { Fault.Note("CardSheetWindow — the lists did not hear of the rename", lex); }
                    }
                    catch (Exception ex) { VpApplyNote.Text = ex.Message; }
                });
            }
            catch (Exception ex) { VpApplyNote.Text = ex.Message; }
        }

        void VarPropsCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Only the bar is hidden; the combos keep their pending values until they are changed
            // again or reloaded.
            VpApplyBar.Visibility = System.Windows.Visibility.Collapsed;
            VpState.Text = "not applied — the variant is still " + VariantLabel(_loadedVariantKey) + ".";
        }

        /// <summary>Keeps the plain-English line and the hatch-tab hint honest as properties change</summary>
        void UpdateVariantSummary()
        {
            try
            {
                // The summary follows _variantKey, which is the saved key on a loaded card and the
                // pending key on a new one.
                VpSummary.Text = string.IsNullOrEmpty(_variantKey) ? "(nothing chosen yet)" : VariantLabel(_variantKey);
                // A variant counts as hatched only if at least one of its hatch rows names a
                // pattern; rows with an empty Pattern do not count.
                bool hatched = !string.IsNullOrEmpty(_variantKey)
                    && LandscapeSuite.Data.Db.GetBlockHatches(_def.Id, _variantKey).Any(h => !string.IsNullOrEmpty(h.Pattern));
                // Any read failure leaves both texts as they were.
                VpState.Text = hatched
                    ? "This variant has its own hatches — the Allocated hatches tab is showing them."
                    : "No hatches for this variant yet — set them on the Allocated hatches tab.";
            }
            catch { }
        }

        /// <summary>
        /// The four split parts are mapped to the property names the re-tag matches on, and null
        /// parts become "".
        /// </summary>
        static System.Collections.Generic.Dictionary<string, string> VariantDict(string key)
        {
            string size, app, pattern, finish;
            CountEngine.SplitVariantKey(key, out size, out app, out pattern, out finish);
            return new System.Collections.Generic.Dictionary<string, string>
            {
                { "dimensions", size ?? "" }, { "application", app ?? "" },
                { "laying_pattern", pattern ?? "" }, { "finish", finish ?? "" }
            };
        }

        /// <summary>The application changed from what the library holds (case-insensitively).</summary>
        bool WiChanged()
        {
            // Drafts that are new, or that lack either side, never count as changed. For example,
            // " Paving" against "paving" is unchanged, because values are trimmed and compared
            // without case.
            if (_draft == null || _orig == null || _draft.IsNew) return false;
            return !string.Equals((_draft.App ?? "").Trim(), (_orig.App ?? "").Trim(),
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
