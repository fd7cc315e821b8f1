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
using FontWeights = System.Windows.FontWeights;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace LandscapeSuite.UI
{
    // The card sheet's two columns, built again from the card's state on every change, and the
    // small builders its parts share.
    public partial class CardSheetWindow
    {
        private List<CategorySymbol> _hatchLib;

        /// <summary>
        /// Builds both columns again from the card's state: the frames that build their own (the
        /// lighting and hardscape project cards and the plain card, the hardscape variant card),
        /// the making form, or a variant's reference panes. The scroll positions are kept across it.
        /// </summary>
        internal void BuildRefBody()
        {
            if (RefBody == null || LeftHost == null || _def == null) return;
            CaptureScrolls();
            RefBody.Children.Clear();
            LeftHost.Children.Clear();
            try
            {
                FrameHead();
                if (Making) MakingBody();
                else if (IsCardMode) BuildCardBody();
                else if (HardVariantFrame) HardVariantBody();
                else
                {
                    RefPreview();
                    RefThisOne();
                    if (IsHardVariantCard()) RefParts();
                    else RefTheVariant();
                    RefDrawnTile();
                    if (_soft) { RefSizes(); RefPlanting(); }
                    else { RefProperties(); RefBuildUp(); }
                    RefInThisDrawing();
                }
            }
            catch (Exception ex)
            {
                Fault.Note("CardSheetWindow — the card's body was not built", ex);
                RefBody.Children.Add(Hn.Hint(this, "The card could not be built: " + ex.Message));
            }
            RestoreScrolls();
        }

        /// <summary>The making form: the picture on the left; its parts, the open choice's picker,
        /// the code it will take and the rules it is checked by on the right; its foot.</summary>
        private void MakingBody()
        {
            var rules = MkRules();
            RefPreview();
            RefParts();
            RefBody.Children.Add(MkCodeLine());
            if (rules.Count > 0) RefBody.Children.Add(MkRulesBox(rules));
            MkFoot(rules);
            if (_mkPickTop && RightScroll != null)
            {
                // A new choice opens at the top of the form, not where the last one was scrolled.
                _mkPickTop = false;
                _scrollAt["right"] = 0;
            }
        }

        /// <summary>The pane under the parts: the open choice's picker while making, else the open
        /// part's own pane (an access field, a kerb field, Prints As); nothing when none is open.</summary>
        private UIElement PartPane()
        {
            if (Making && _part == null)
            {
                var host = new StackPanel { Margin = new Thickness(2, 0, 2, 4) };
                try
                {
                    switch (_active)
                    {
                        case "size": MkSizePick(host); break;
                        case "pat": MkPatPick(host); break;
                        case "fin": MkFinPick(host); break;
                        case "col": MkColPick(host); break;
                        case "app": MkAppPick(host); break;
                        default: host.Children.Add(Note("Pick a part above to choose it.")); break;
                    }
                }
                catch (Exception ex)
                {
                    Fault.Note("CardSheetWindow — a picker was not shown", ex);
                    host.Children.Add(Hn.Hint(this, "This choice could not be shown: " + ex.Message));
                }
                // The faces are drawn grey as they print, or in the draft's colour as presented.
                var look = Hn.Seg(this, new[] { "As It Prints", "Presentation" }, _mkPres ? 1 : 0, i => { _mkPres = i == 1; BuildRefBody(); });
                look.HorizontalAlignment = HorizontalAlignment.Left;
                look.Width = 240;
                look.Margin = new Thickness(0, 0, 0, 6);
                var inner = new StackPanel();
                inner.Children.Add(look);
                inner.Children.Add(host);
                var pane = new Border
                {
                    MinHeight = PickerRoomH,
                    Child = inner
                };
                return Hn.Group(this, VariantDraft.Label(_active), _draft.IsNew ? "new variant" : "changing " + CodeOfVariant(_draft.EditKey), null, pane);
            }
            UIElement access = AccessPane();
            if (access != null) return access;
            UIElement kerb = KerbPane();
            if (kerb != null) return kerb;
            if (_part == PrintsPart) return PrintsPane();
            return new Border();
        }

        /// <summary>A caption over a run of parts.</summary>
        private UIElement PartCap(string text)
        {
            return new TextBlock
            {
                Text = text, FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = B("HnInk3"),
                Margin = new Thickness(8, 8, 0, 2)
            };
        }

        /// <summary>
        /// One part of the card: its name, its value, and what it is now — open (lit), changed
        /// (amber), broken (red). An editable part opens on a click; one that is not says why.
        /// </summary>
        private Border PartRow(string label, string value, bool active, bool changed, bool broken, bool editable,
                               Action open, string tip)
        {
            var row = new DockPanel { LastChildFill = true };
            var key = new TextBlock
            {
                Text = label, Width = 124, FontSize = 11.5, Foreground = B("HnInk3"),
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
            };
            DockPanel.SetDock(key, Dock.Left);
            row.Children.Add(key);
            if (open != null && editable)
            {
                var go = new TextBlock { Text = "›", FontSize = 15, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, -2, 4, 0) };
                DockPanel.SetDock(go, Dock.Right);
                row.Children.Add(go);
            }
            row.Children.Add(new TextBlock
            {
                Text = value ?? "", FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                Foreground = broken ? PBad : changed ? B("HnAmber") : active ? B("HnSelInk") : B("HnInk"),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            var b = new Border
            {
                MinHeight = 26, Padding = new Thickness(8, 2, 4, 2), Child = row,
                Background = active ? B("HnSel") : Brushes.Transparent,
                BorderBrush = active ? B("HnSelEdge") : B("HnRowLine"),
                BorderThickness = active ? new Thickness(1) : new Thickness(0, 0, 0, 1),
                ToolTip = tip
            };
            if (!editable) b.Opacity = 0.75;
            if (open != null && editable)
            {
                b.Cursor = Cursors.Hand;
                b.MouseLeftButtonUp += (s, e) => { e.Handled = true; open(); };
            }
            return b;
        }

        /// <summary>One of the variant's facts as the parts list shows it, from its key's parts.</summary>
        private string ReadFact(string fact, string size, string app, string pat, string fin)
        {
            switch (fact)
            {
                case "size": return VariantCode.SizeOnly(size);
                case "pat": return pat ?? "";
                case "fin": return fin ?? "";
                case "app": return string.IsNullOrEmpty(app) ? "" : WhatIsIt.RowValue(app);
                case "col":
                    try
                    {
                        var list = ItemColours.Of(Db.ItemProps(_def.Id));
                        return list == null || list.Count == 0 ? "" : VariantColours.Names(list, VariantColours.SlotOf(_variantKey));
                    }
                    catch (Exception ex) { Fault.Note("CardSheetWindow — the variant's colour is not read", ex); return ""; }
            }
            return "";
        }

        /// <summary>The row that opens the properties this variant's type shares, when it has a window
        /// of its own; null otherwise.</summary>
        private Border TypePropsRow()
        {
            if (_def == null || IsRaw || _soft) return null;
            UIElement act = TypePropsThisOneAct();
            if (act == null) return null;
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(132, 2, 0, 4) };
            row.Children.Add(act);
            return new Border { Child = row, BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1) };
        }

        // ---- Prints As -----------------------------------------------------------------

        /// <summary>The colours Prints As is set for: the variant's own.</summary>
        private List<ItemColour> PrintsColours()
        {
            try { return PrintsAsRead.Colours(_def.Id, _variantKey) ?? new List<ItemColour>(); }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the colours Prints As reads", ex); return new List<ItemColour>(); }
        }

        /// <summary>The Prints As the card shows: its unsaved pick, else what the variant keeps.</summary>
        private string PrintsStoredOrDraft()
        {
            if (_paDraft != null) return _paDraft;
            try { return Db.GetVariantPrintsAs(_def.Id, _variantKey ?? "") ?? ""; }
            catch (Exception ex) { Fault.Note("CardSheetWindow — Prints As was not read", ex); return ""; }
        }

        /// <summary>The Prints As part, for a mix of two colours or more; null for one colour.</summary>
        private Border PrintsRow()
        {
            var cols = PrintsColours();
            if (cols.Count < 2) return null;
            return PartRow("Prints As", PrintsAs.Line(cols, PrintsStoredOrDraft()), _part == PrintsPart, _paDraft != null, false, true,
                () => { _part = _part == PrintsPart ? null : PrintsPart; BuildRefBody(); }, null);
        }

        // The Prints As pane: for each colour of the mix, the looks it can print as.
        private UIElement PrintsPane()
        {
            var cols = PrintsColours();
            var inner = new StackPanel();
            foreach (var kv in PrintsAs.Resolve(cols, PrintsStoredOrDraft()))
            {
                var id = kv.Key.Id;
                inner.Children.Add(PartCap((kv.Key.Name ?? "?").ToUpperInvariant() + " · prints as " + PrintsAs.Words(kv.Value)));
                var wrap = new WrapPanel();
                foreach (var name in PrintsAs.Looks)
                {
                    var key = name[0];
                    bool on = string.Equals(PrintsAs.Norm(kv.Value), PrintsAs.Norm(key), StringComparison.OrdinalIgnoreCase);
                    var sample = PrintsAsLook.Sample(key);
                    sample.Height = 18; sample.Width = 32;
                    wrap.Children.Add(MkTile(sample, name[1], null, on, null, () => HvPrintsPick(cols, id, key)));
                }
                inner.Children.Add(wrap);
            }
            inner.Children.Add(Note("Greys print grey with a colour or grey-scale plot style; the patterns print in any."));
            return Hn.Group(this, "Prints As", null, null, inner);
        }

        // ---- hatches ---------------------------------------------------------------------

        /// <summary>The hatch a slot shows now: its unsaved draft, else the one stored.</summary>
        private AllocatedHatch SlotOf(int slot)
        {
            AllocatedHatch h;
            if (_hDraft.TryGetValue(slot, out h)) return h;
            return StoredSlot(slot);
        }

        /// <summary>A hatch slot in the card's words.</summary>
        private static string SlotWord(int slot)
        {
            return slot == 1 ? HatchPickWindow.Overlay : slot == 2 ? HatchPickWindow.Section : HatchPickWindow.Background;
        }

        /// <summary>What a guard names: the item, and the variant's code when it has one.</summary>
        private string DrawSubject()
        {
            string name = _def == null ? "" : _def.Name ?? "";
            string code = CodeOfVariant(_variantKey);
            return code.Length == 0 ? name : name + " · " + code;
        }

        /// <summary>The library's hatches, read once for the card.</summary>
        private List<CategorySymbol> HatchLibrary()
        {
            if (_hatchLib == null)
            {
                try { _hatchLib = Db.GetAllHatchSymbols() ?? new List<CategorySymbol>(); }
                catch (Exception ex) { Fault.Note("CardSheetWindow — the library's hatches were not read", ex); return new List<CategorySymbol>(); }
            }
            return _hatchLib;
        }

        /// <summary>
        /// Picks a slot's hatch in the hatch window: a new variant keeps it as its own until it is
        /// added; a variant's card stages it, unsaved, until Save.
        /// </summary>
        private void PickHatchInWindow(int slot)
        {
            if (_def == null) return;
            bool fresh = Making && _draft.IsNew;
            AllocatedHatch now;
            if (fresh) _mkHatch.TryGetValue(slot, out now); else now = SlotOf(slot);
            AllocatedHatch was = fresh ? null : StoredSlot(slot);
            HatchPickWindow dlg;
            try
            {
                dlg = new HatchPickWindow(SlotWord(slot), _def.Name,
                    "Pick the " + SlotWord(slot).ToLowerInvariant() + " " + (_def.Name ?? "this item") + " draws with.",
                    now == null ? null : now.Pattern);
                if (!fresh) dlg = dlg.ForVariant(_def, _variantKey ?? "");
                dlg = dlg.ForCardSlot(now, was);
                try { dlg.Owner = this; } catch { }
            }
            catch (Exception ex)
            {
                Fault.Note("CardSheetWindow — the hatch window did not open", ex);
                CardSay("The hatch window did not open: " + ex.Message, true);
                return;
            }
            if (dlg.ShowDialog() != true) return;
            AllocatedHatch pick;
            if (dlg.Cleared) pick = new AllocatedHatch { Slot = slot };
            else if (dlg.Chosen != null)
                pick = new AllocatedHatch
                {
                    Slot = slot, Pattern = dlg.Chosen.HatchPattern, Scale = dlg.PickScale > 0 ? dlg.PickScale : 1,
                    Angle = dlg.PickAngle, Transparency = dlg.PickTransparency,
                    Color = now != null && !string.IsNullOrEmpty(now.Color) ? now.Color : dlg.Chosen.HatchColor,
                    ModuleMm = now != null && now.ModuleMm > 0 ? now.ModuleMm : HatchPaper.ModuleOfKey(_variantKey),
                    OriginX = now == null ? 0 : now.OriginX, OriginY = now == null ? 0 : now.OriginY
                };
            else return;
            if (fresh)
            {
                if (string.IsNullOrEmpty(pick.Pattern)) _mkHatch.Remove(slot); else _mkHatch[slot] = pick;
            }
            else StageSlot(slot, pick);
            BuildRefBody();
        }

        /// <summary>The hatches as drafted, not yet saved, drawn on one stage: both merged, or the
        /// one the preview is on.</summary>
        private UIElement DraftStage()
        {
            HatchScale.ReadDrawingUnit();
            var stage = new HatchStage { Interactive = false, Quiet = true, CaptionMmPerU = HatchScale.AllocMmPerU };
            foreach (int slot in _hPv > 0 ? new[] { _hPv - 1 } : new[] { 0, 1 })
            {
                HatchStage.Layer layer = StageLayer(SlotOf(slot), null);
                if (layer != null && !string.IsNullOrEmpty(layer.Pattern)) stage.Layers.Add(layer);
            }
            return stage;
        }

        /// <summary>Saves the slot open in the swatch: staged, then the card's save.</summary>
        private void SaveHatch(int slot)
        {
            StageHatch(slot, false);
            if (CommitCard()) BuildRefBody();
        }

        // ---- small builders --------------------------------------------------------------

        private Brush B(string key) { return Hn.Br(this, key); }

        /// <summary>A colour written as #RRGGBB (or a name WPF knows); grey when it does not read.</summary>
        private static Brush Hex(string hex)
        {
            try
            {
                var b = (Brush)new BrushConverter().ConvertFromString((hex ?? "").Trim());
                if (b != null && b.CanFreeze) b.Freeze();
                return b ?? Brushes.Gray;
            }
            catch { return Brushes.Gray; }
        }

        /// <summary>A number as the card writes it: up to three decimals, invariant.</summary>
        private static string Num(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

        /// <summary>The question a picker asks.</summary>
        private TextBlock Q(string text)
        {
            return new TextBlock
            {
                Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = B("HnInk"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6)
            };
        }

        /// <summary>A note under a picker.</summary>
        private TextBlock Note(string text)
        {
            return new TextBlock
            {
                Text = text, FontSize = 11, Foreground = B("HnInk3"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 2)
            };
        }

        /// <summary>A message in the card's foot.</summary>
        private void Say(string line) { CardSay(line, false); }

        /// <summary>Two words the same, as the card compares them: trimmed, any case.</summary>
        private static bool Same(string a, string b)
        {
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Two size labels the same size, however they are written.</summary>
        private static bool SameSize(string a, string b) { return Core.Lay.SizeSets.SameSize(a, b); }

        /// <summary>An empty picture the size of a tile's, in the given ground.</summary>
        private static Canvas BlankPic(Brush ground)
        {
            return new Canvas { Width = 96, Height = 44, Background = ground };
        }

        /// <summary>
        /// One tile of a picker: its picture (or none), its name and the line under it, lit when
        /// picked. The line's tone is "amber" or "bad" when it warns; a dashed tile is one that
        /// adds. A tile with no action cannot be picked.
        /// </summary>
        private Border MkTile(UIElement picture, string title, string sub, bool on, string onTip, Action toggle, bool dashed = false)
        {
            var col = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            if (picture != null)
            {
                if (picture is FrameworkElement fe) fe.HorizontalAlignment = HorizontalAlignment.Center;
                col.Children.Add(picture);
            }
            col.Children.Add(new TextBlock
            {
                Text = title ?? "", FontSize = 11, FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = on ? B("HnSelInk") : B("HnInk"), HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, picture == null ? 0 : 3, 0, 0)
            });
            if (!string.IsNullOrEmpty(sub))
                col.Children.Add(new TextBlock
                {
                    Text = sub, FontSize = 9.5, HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = onTip == "bad" ? PBad : onTip == "amber" ? B("HnAmber") : B("HnInk3"),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
            var tile = new Border
            {
                Margin = new Thickness(2), Padding = new Thickness(4), Child = col,
                VerticalAlignment = VerticalAlignment.Stretch,
                Background = on ? B("HnSel") : B("HnSunken"),
                BorderBrush = on ? B("HnSelEdge") : B("HnEdge"),
                BorderThickness = new Thickness(on ? 2 : 1),
                ToolTip = sub
            };
            if (dashed && !on) tile.BorderBrush = B("HnInk3");
            if (toggle == null) tile.Opacity = 0.6;
            else
            {
                tile.Cursor = Cursors.Hand;
                tile.MouseLeftButtonUp += (s, e) => { e.Handled = true; toggle(); };
            }
            return tile;
        }

        /// <summary>A word to pick, lit when picked, with a swatch of the face beside it when one is given.</summary>
        private Border MkWord(string word, Brush face, bool on, Action pick)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            if (face != null)
                row.Children.Add(new Border { Width = 14, Height = 14, Background = face, BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new TextBlock
            {
                Text = word ?? "", FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
                FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = on ? B("HnSelInk") : B("HnInk"), TextTrimming = TextTrimming.CharacterEllipsis
            });
            var b = new Border
            {
                Margin = new Thickness(2), Padding = new Thickness(6, 4, 6, 4), MinHeight = 26, Child = row,
                Background = on ? B("HnSel") : B("HnSunken"),
                BorderBrush = on ? B("HnSelEdge") : B("HnEdge"), BorderThickness = new Thickness(1)
            };
            if (pick != null)
            {
                b.Cursor = Cursors.Hand;
                b.MouseLeftButtonUp += (s, e) => { e.Handled = true; pick(); };
            }
            return b;
        }
    }
}
