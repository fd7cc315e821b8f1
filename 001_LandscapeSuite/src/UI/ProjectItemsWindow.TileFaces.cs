/*
 * Builds the faces of the items window's tiles and the rows and menus that sit among them.
 * TileHard, TileLight and TileSelf each gather a tile's picture, code line, sub line, meta and
 * placed count, then hand them with a TileRef of pick, open and remove actions to Tile. TileFace
 * lays one face out from such parts, with the picked state drawn as a tick, a thicker edge and
 * darker ink. BedRuleRow, DepthMenu and BedsM2 read and write the project's one bed rule, and
 * share the tab's chosen depth through _bedDepthPick. ShelfKindMenu and SetProjectShelfKind save a
 * new-variant kind for a shelf's categories and rebuild the page. Click handlers change the
 * window's pick fields and then call Repaint or Build.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public partial class ProjectItemsWindow : Window
    {
        // A line under the chips naming the other uses, with Show All to go back to
        // every variant and every item on the tab. Null when there is nothing to add.
        private UIElement ChipMoreLine(List<string> otherUses)
        {
            // A null or empty list gives no row at all, so the caller must be ready to add
            // nothing.
            if (otherUses == null || otherUses.Count == 0)
            {
                return null;
            }
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(8, 2, 8, 6) };
            row.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = Libraries.MoreLine(otherUses) + " — ",
                FontSize = 11,
                Foreground = B("HnInk3"),
                VerticalAlignment = VerticalAlignment.Center
            });
            var show = new System.Windows.Controls.TextBlock
            {
                Text = "Show All",
                FontSize = 11,
                Foreground = B("HnSelEdge"),
                Cursor = System.Windows.Input.Cursors.Hand,
                TextDecorations = System.Windows.TextDecorations.Underline,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Every variant and every item on this tab again"
            };
            // The mouse-up is marked handled so it goes no further up the tree, where an enclosing
            // element could act on the same click.
            show.MouseLeftButtonUp += (s, e) =>
            {
                e.Handled = true;
                PressChip("All");
            };
            row.Children.Add(show);
            return row;
        }

        // The key among these whose word canonicalises to Mulch. Null when none is
        // among them.
        private string MulchVariant(BlockDef def, List<string> keys)
        {
            if (def == null || keys == null)
            {
                return null;
            }
            foreach (var k in keys)
            {
                // The match is an exact, case-sensitive compare of the canonical word with
                // "Mulch", and the first such key in list order wins. def is only checked for null
                // here.
                if (WhatIsIt.Canon(HardKind.KeyWord(k)) == "Mulch")
                {
                    return k;
                }
            }
            return null;
        }

        // The m² of the beds: every registered row of this job or drawing with an area
        // whose key head reaches a soft block. A row without an area counts nothing.
        private double BedsM2()
        {
            // The sum starts at zero and stays at whatever was added so far if a read throws, so a
            // failure gives a low or zero area rather than an error.
            double m2 = 0;
            try
            {
                // Two lookups over the blocks in hand: by Id, case-sensitive, where a later block
                // with the same Id replaces an earlier one; and by Name, ignoring case.
                var byId = new Dictionary<string, BlockDef>(StringComparer.Ordinal);
                var byName = new Dictionary<string, BlockDef>(StringComparer.OrdinalIgnoreCase);
                foreach (var d in _blocksNow ?? new List<BlockDef>())
                {
                    if (d == null)
                    {
                        continue;
                    }
                    if (!string.IsNullOrEmpty(d.Id))
                    {
                        byId[d.Id] = d;
                    }
                    // Unlike the Id map, the first block with a given name is kept and later ones
                    // are ignored.
                    if (!string.IsNullOrEmpty(d.Name) && !byName.ContainsKey(d.Name))
                    {
                        byName[d.Name] = d;
                    }
                }
                foreach (var r in JobOrDrawingRows() ?? new List<CountRow>())
                {
                    // Null rows, unregistered rows and rows whose area is zero or negative are
                    // skipped, so they add nothing to the sum.
                    if (r == null || !r.Registered || r.AreaM2 <= 0)
                    {
                        continue;
                    }
                    // The row's key is resolved to a block through both maps; a key that resolves
                    // to nothing, or to a block outside the Soft domain, is not a bed.
                    var def = CountEngine.DefForKeyHead(r.Key, byId, byName);
                    if (def != null && DomainOf(def) == Soft)
                    {
                        // Each row's area goes through BillUnits.Area before it is added, so the
                        // total is in whatever unit that call returns, not the raw AreaM2.
                        m2 += BillUnits.Area(r.AreaM2);
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is noted and the partial sum is still returned below.
                Fault.Note("ProjectItemsWindow — the beds' area was not read for the bed rule", ex);
            }
            return m2;
        }

        // A bed rule's depth menu: the library's bed depths, then — when the block's
        // card names one that isn't among them — that depth as Its Card, then Another
        // Depth…, which names no depth but opens the mulch's card to type it there.
        private void DepthMenu(System.Windows.Controls.Button anchor, BlockDef def, double cardMm)
        {
            // A fresh menu is built on each click, so it reflects the current pick and the card
            // depth passed in.
            var menu = new System.Windows.Controls.ContextMenu();
            // The depth picked on this tab, else the card's, else 75.
            double pickedMm = _bedDepthPick > 0 ? _bedDepthPick : cardMm > 0 ? cardMm : 75d;
            // A library depth shows a tick when it is within 0.01 mm of the chosen depth. With
            // nothing picked and no card depth, the chosen depth is 75, so a library depth of 75
            // would be ticked.
            foreach (double mm in Libraries.BedDepthsMm)
            {
                // Each item's click handler keeps its own copy of the depth it sets.
                var depthMm = mm;
                var item = new System.Windows.Controls.MenuItem
                {
                    Header = MadeUnits.Words(depthMm),
                    IsCheckable = true,
                    IsChecked = Math.Abs(depthMm - pickedMm) < 0.01
                };
                // Picking a depth only sets the tab's depth and repaints; no rule is saved until
                // Every Bed Takes It is pressed.
                item.Click += (s, e) => { _bedDepthPick = depthMm; Repaint(); };
                menu.Items.Add(item);
            }
            // The card's depth is added only when it is positive and not within 0.01 mm of any
            // library depth, so a card depth already in the list is not offered twice. This entry
            // carries no tick.
            if (cardMm > 0 && !Libraries.BedDepthsMm.Any(x => Math.Abs(x - cardMm) < 0.01))
            {
                var its = cardMm;
                var item = new System.Windows.Controls.MenuItem { Header = "Its Card · " + MadeUnits.Words(its) };
                item.Click += (s, e) => { _bedDepthPick = its; Repaint(); };
                menu.Items.Add(item);
            }
            menu.Items.Add(new System.Windows.Controls.Separator());
            var other = new System.Windows.Controls.MenuItem
            {
                Header = "Another Depth…",
                ToolTip = "Opens the mulch's card: type its Depth there, then pick it here"
            };
            // This entry sets no depth. It opens the item's card, and the typed depth only appears
            // here as Its Card when the menu is opened again with the new card depth.
            other.Click += (s, e) =>
            {
                Say("Type the mulch's Depth on its card; it comes back here as Its Card.");
                OpenDoor(def, null, false);
            };
            menu.Items.Add(other);
            // The dark styling is applied before the menu opens so it first shows already styled.
            DarkMenu.Apply(menu, this);
            menu.PlacementTarget = anchor;
            menu.IsOpen = true;
        }

        // The bed rule: every bed of the project takes one mulch at one depth, counted
        // from the beds' m². On the rule's own variant the row reads the rule and can
        // take it off; on any other it offers a depth and puts the rule on this variant.
        private UIElement BedRuleRow(BlockDef def, string vk)
        {
            var box = new System.Windows.Controls.StackPanel { Margin = new Thickness(8, 6, 8, 4) };
            // A failed read counts the same as no rule, so the row then offers to put one on this
            // variant.
            Db.BedRule rule = null;
            try
            {
                rule = Db.GetBedRule();
            }
            catch { rule = null; }
            // The rule names an item and its variant; this row is on it when both match.
            var code = CodeOf(def, vk);
            // A null variant key is read as empty on both sides, which matches the empty key saved
            // by the keep button below.
            var onThis = rule != null && rule.ItemId == def.Id && (rule.VariantKey ?? "") == (vk ?? "");
            box.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Bed Rule",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = B("HnInk2")
            });
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            // On the rule's own variant the row shows the rule's own depth, not the tab's pick.
            if (onThis)
            {
                var says = new StackPanel();
                says.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = Libraries.BedRuleWords(code, rule.DepthMm),
                    FontSize = 11.5,
                    Foreground = B("HnInk")
                });
                // The m² part: the beds the rule will take when it prices.
                says.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = Libraries.BedRuleCount(BedsM2(), rule.DepthMm),
                    FontSize = 10.5,
                    Foreground = B("HnInk3")
                });
                row.Children.Add(says);
                var off = new System.Windows.Controls.Button
                {
                    Content = "Take It Off",
                    Style = (Style)FindResource("HnBtnSmall"),
                    Margin = new Thickness(12, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = "The beds stop taking this mulch on this project; nothing in a drawing changes"
                };
                // Setting a null rule removes it for the whole project; the page is repainted
                // whether or not the save worked.
                off.Click += (s, e) =>
                {
                    try
                    {
                        Db.SetBedRule(null);
                        Say("The beds no longer take " + (code ?? def.Name) + " on this project.");
                    }
                    catch (Exception ex)
                    {
                        Fault.Note("ProjectItemsWindow — the bed rule was not taken off", ex);
                        Say("The bed rule was not taken off: " + ex.Message, true);
                    }
                    Repaint();
                };
                row.Children.Add(off);
            }
            else
            {
                // Off the rule's variant, the row reads as a sentence: the item's code, or its
                // name when there is no code, then the depth button and the keep button.
                row.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "Every bed takes " + (code ?? def.Name) + " at",
                    FontSize = 11.5,
                    Foreground = B("HnInk2"),
                    VerticalAlignment = VerticalAlignment.Center
                });
                // The depth a mulch's card names heads the menu as Its Card.
                var onCard = Libraries.BedDepthFromCard(PropsOf(def.Id), out var cardMm);
                // The depth picked on this tab, else the card's, else 75.
                var pickedMm = _bedDepthPick > 0 ? _bedDepthPick : onCard ? cardMm : 75d;
                // The button shows the depth that keep will save. Picking in the menu changes
                // _bedDepthPick and repaints, and the row picks the new value up when it is built
                // again.
                var depth = new System.Windows.Controls.Button
                {
                    Content = MadeUnits.Words(pickedMm) + " ▾",
                    Style = (Style)FindResource("HnBtnSmall"),
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = "The depth of mulch on every bed: pick one, or Another Depth… to type it on its card"
                };
                // A zero card depth tells DepthMenu to leave out the Its Card entry.
                depth.Click += (s, e) => DepthMenu(depth, def, onCard ? cardMm : 0);
                row.Children.Add(depth);
                // The button keeps the rule at the depth shown on the depth button.
                var keep = new System.Windows.Controls.Button
                {
                    Content = "Every Bed Takes It",
                    Style = (Style)FindResource("HnBtnSmall"),
                    Margin = new Thickness(12, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = rule == null ? "Counted once from the beds: their m² at this depth" : "Replaces the bed rule this project has now"
                };
                keep.Click += (s, e) =>
                {
                    // mm is the depth worked out when this row was built, the same one the depth
                    // button shows.
                    var mm = pickedMm;
                    try
                    {
                        // The rule names this item, this variant, with null saved as empty, and
                        // the depth. It is one rule for the project, so saving it here takes the
                        // place of any rule on another variant.
                        Db.SetBedRule(new Db.BedRule { ItemId = def.Id, VariantKey = vk ?? "", DepthMm = mm });
                        Say(Libraries.BedRuleWords(code ?? def.Name, mm) + " on this project.");
                    }
                    catch (Exception ex)
                    {
                        Fault.Note("ProjectItemsWindow — the bed rule was not kept", ex);
                        Say("The bed rule was not kept: " + ex.Message, true);
                    }
                    // Repaint runs after a failure too, so the row always matches what is stored.
                    Repaint();
                };
                row.Children.Add(keep);
            }
            box.Children.Add(row);
            return box;
        }

        // A shelf's kind menu: the kind a new variant on this shelf starts as, offered
        // group by group. False, with no menu, when the shelf has no rows, no category
        // or no kind that can be read.
        private bool ShelfKindMenu(UIElement at, string shelfName, List<BlockDef> rows, int placed)
        {
            if (rows == null || rows.Count == 0)
            {
                return false;
            }
            // The shelf's distinct category ids, with empty ones dropped and compared
            // case-sensitively. A shelf whose rows have no category gives no menu.
            var ids = rows.Select(r => r.CategoryId).Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.Ordinal).ToList();
            if (ids.Count == 0)
            {
                return false;
            }
            string kindNow;
            try
            {
                // The current kind is read from the first category only; a click later writes the
                // chosen kind to every id in the list.
                kindNow = HardKind.Of(ids[0], _cats);
            }
            catch (Exception ex)
            {
                Fault.Note("ProjectItemsWindow — the shelf's kind was not read", ex);
                return false;
            }
            if (string.IsNullOrEmpty(kindNow))
            {
                return false;
            }
            // cat is null when there are no categories in hand or none has the first id; it is
            // passed on as null in that case.
            var cat = _cats == null ? null : _cats.FirstOrDefault(c => c != null && c.Id == ids[0]);
            // The word is the kind a new variant starts as now. An empty word shows "choose" in
            // the header and leaves every entry unticked.
            var word = HardKind.NewVariantWordBy(kindNow, cat);
            var menu = new System.Windows.Controls.ContextMenu();
            var kinds = new System.Windows.Controls.MenuItem
            {
                Header = "Kind for New Variants  —  " + (word.Length == 0 ? "choose" : word),
                ToolTip = "What a new variant on this shelf starts as; you change it on its card (Application). Nothing already made changes. This project's shelf only: your library keeps its own."
            };
            foreach (var group in WhatIsIt.Groups)
            {
                // A separator goes between groups, and none goes before the first group.
                if (kinds.Items.Count > 0)
                {
                    kinds.Items.Add(new System.Windows.Controls.Separator());
                }
                // A restudied word sits in its own group, checked but not offered again.
                if (WhatIsIt.IsRestudied(word) && ReferenceEquals(WhatIsIt.GroupOf(word), group))
                {
                    kinds.Items.Add(new System.Windows.Controls.MenuItem
                    {
                        Header = WhatIsIt.RestudyChip(word),
                        IsCheckable = true,
                        IsChecked = true,
                        IsEnabled = false,
                        ToolTip = group.Title
                    });
                }
                foreach (var offered in WhatIsIt.OfferedIn(group))
                {
                    // Each item's click handler keeps its own copy of its kind.
                    var kind = offered;
                    var item = new System.Windows.Controls.MenuItem
                    {
                        Header = kind,
                        IsCheckable = true,
                        IsChecked = string.Equals(kind, word, StringComparison.Ordinal),
                        ToolTip = group.Title
                    };
                    // The word as it was when the menu was built is passed as the current kind, so
                    // picking the entry that is already ticked does nothing.
                    item.Click += (s, e) => SetProjectShelfKind(shelfName, ids, word, kind, placed);
                    kinds.Items.Add(item);
                }
            }
            // All kinds sit in one submenu under the header item, which shows the current word.
            menu.Items.Add(kinds);
            menu.PlacementTarget = at;
            menu.IsOpen = true;
            return true;
        }

        // Saves the kind on the project's own copy of the shelf's categories, follows it
        // on the categories in hand, and builds the page again.
        private void SetProjectShelfKind(string shelfName, List<string> ids, string now, string kind, int placed)
        {
            // Picking the current kind saves nothing and does not rebuild.
            if (string.Equals(now, kind, StringComparison.Ordinal))
            {
                return;
            }
            try
            {
                // Each of the shelf's category ids gets the kind in the project's store. If one
                // save throws, the rest, and the update of the categories in hand, are skipped.
                foreach (var id in ids)
                {
                    Db.SetProjectShelfKind(id, kind);
                }
                // The categories this window holds are changed in place so they agree with what
                // was saved.
                foreach (var c in _cats)
                {
                    if (c != null && ids.Contains(c.Id))
                    {
                        c.Kind = kind;
                    }
                }
                Say(HardKind.NewVariantsSaid(shelfName, kind));
            }
            catch (Exception ex)
            {
                Fault.Note("ProjectItemsWindow — the project shelf's kind was not set", ex);
                Say("The shelf's kind was not changed: " + ex.Message, true);
            }
            // The page is built again after a failure as well as after a success.
            Build();
        }

        /// <summary>
        /// A hard item's variant tile. It counts as picked when the item is the picked one and its
        /// variant key matches _pickVk ordinally, with a null _pickVk read as empty.
        /// </summary>
        private System.Windows.Controls.Border TileHard(BlockDef def, string vk)
        {
            var on = def.Id == _pickId && string.Equals(vk, _pickVk ?? "", StringComparison.Ordinal);
            PlacedOf(def, vk, out double placedSqft, out var placedText);
            var code = CodeOf(def, vk);
            var variantCode = VariantCode.Of(def, vk);
            // The first meta line: the size words, then the finish and the key's last
            // part when the key has them.
            CountEngine.SplitVariantKey(vk, out var metaSize, out _, out var metaFinish, out var metaPeril);
            var swatches = Colours(def, vk);
            var metaBox = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // At most four colour swatches are drawn; more than one adds " · mix" to the placed-as
            // words.
            foreach (var sw in swatches.Take(4))
            {
                metaBox.Children.Add(new System.Windows.Controls.Border
                {
                    Width = 9,
                    Height = 9,
                    Margin = new Thickness(0, 0, 2, 0),
                    Background = Paint(sw.Hex),
                    BorderBrush = System.Windows.Media.Brushes.Black,
                    BorderThickness = new Thickness(1),
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = sw.Name
                });
            }

            // The placed-as words for this variant come first, and for a gate they are reworded to
            // name its door.
            var line = HardKind.PlacedAs(def.Id, vk);
            // A gate's kind word names its door.
            line = Core.SiteElements.GateDoor.KindWord(vk, line);
            metaBox.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = (string.IsNullOrEmpty(line) ? "" : line) + (swatches.Count > 1 ? " · mix" : ""),
                FontSize = 9.5,
                Foreground = B("HnInk3"),
                Margin = new Thickness(3, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            // The handlers below share this copy of the key. Picking sets the item and variant,
            // clears _said and repaints.
            var vkey = vk;
            var t = new TileRef
            {
                Def = def, Sub = vk,
                Pick = () => { PickItem(def.Id); _pickVk = vkey; _said = null; Repaint(); },
                Open = () => OpenDoor(def, vkey, true),
                Remove = () => RemoveVariant(def, vkey)
            };
            // A gate's tile code names its width, read from its card; when the card
            // can't be read, from the gate's own default.
            var tileCode = (string.IsNullOrEmpty(code) ? "" : code + " · ") + variantCode;
            // For a gate the tile code is replaced: the variant code is dropped and the gate's
            // width stands in its place.
            if (Core.SiteElements.GateDoor.IsGate(vk))
            {
                double gateW = double.NaN;
                try
                {
                    // The width is read from the variant's saved values. If that read throws, the
                    // gate's default width from a null card is used, so gateW never stays NaN.
                    gateW = Core.SiteElements.GateCard.Of(vk,
                        Db.VariantValsOf(def.Id, vk, out _)).W;
                }
                catch { gateW = Core.SiteElements.GateCard.Of(vk, null).W; }
                tileCode = Core.SiteElements.GateDoor.TileCode(code, MadeUnits.Plain(gateW));
            }
            // The sub line adds the finish and the key's last part, each after " · " and only when
            // not empty. For example, size words S with finish F and no last part read "S · F".
            return Tile(t,
                VariantPicture(def, vk, _pres, 102, PicH),
                tileCode,
                TileSizeWords(def.Id, vk, metaSize) + (string.IsNullOrEmpty(metaFinish) ? "" : " · " + metaFinish) + (string.IsNullOrEmpty(metaPeril) ? "" : " · " + metaPeril),
                metaBox, placedSqft, placedText, on, ChildDelta(def, vk),
                () => TileMenu(def, vk, null), () => VariantPeek(def, vk));
        }

        // The last tile in a group: a + and New Variant, which makes a new variant of
        // this item.
        private System.Windows.Controls.Border NewVariantTile(BlockDef def)
        {
            // The tile is not a TileRef tile. It draws its own plus and words, and a click goes
            // straight to NewVariant.
            var body = new System.Windows.Controls.StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            body.Children.Add(new System.Windows.Controls.TextBlock { Text = "＋", FontSize = 22, Foreground = B("HnInk2"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
            // A site element's head words the act its own way; anything else reads
            // "New Variant".
            var head = SiteHeadOfItem(def);
            // The site element's act words lose their leading "＋" and spaces, since the tile draws
            // its own plus above them.
            body.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = head == null ? "New Variant" : Core.SiteElements.SiteDoors.NewTypeAct(head).TrimStart('＋', ' '),
                FontSize = 11.5, Foreground = B("HnInk2"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            });
            var tile = new System.Windows.Controls.Border
            {
                Width = TileW,
                MinHeight = 120,
                Margin = new Thickness(0, 0, 6, 6),
                Background = B("HnSunken"),
                BorderBrush = B("HnEdge2"),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = body,
                ToolTip = head != null
                    ? Core.SiteElements.SiteDoors.NewTypeTip(head, def.Name)
                    : "Make a variant of " + def.Name + " on its card: its size, laying pattern, finish, colour and placement — and how it draws"
            };
            // Hover lightens the background, and leaving puts the resting colour back.
            tile.MouseEnter += (s, e) => tile.Background = B("HnRowLine");
            tile.MouseLeave += (s, e) => tile.Background = B("HnSunken");
            // The click is marked handled so an enclosing element does not act on it as well.
            tile.MouseLeftButtonUp += (s, e) => { e.Handled = true; NewVariant(def); };
            return tile;
        }

        // A tile per light code: picked per light code, with its own placed count,
        // code line and options.
        private System.Windows.Controls.Border TileLight(BlockDef def, LightVariant lv)
        {
            // The variant key of this light code; null for the item's own tile.
            var vkey = lv == null ? null : CountEngine.LightVariantKey(lv);
            // The item's own tile is picked only when the item has no light codes. A code's tile
            // is picked when its id equals _pickLightId, with null read as empty.
            var on = def.Id == _pickId && (lv == null
                ? LightCodesOf(def).Count == 0
                : string.Equals(lv.Id, _pickLightId ?? "", StringComparison.Ordinal));
            // "Placed" is this light code's own count; without a light code, the item's.
            double placedSqft;
            // Both counts come back through out parameters, so the tile shows the light code's
            // share or the whole item's.
            string placedText;
            if (lv == null)
            {
                PlacedOf(def, null, out placedSqft, out placedText);
            }
            else
            {
                PlacedOfLight(def, lv, out placedSqft, out placedText);
            }
            // The code line: the variant's code, then the light code (the item's name
            // on its own tile).
            var codes = vkey == null ? null : CodeOf(def, vkey);
            // The options line: wattage, CCT, beam and IP, whichever the light code
            // has; its finish sits below.
            var code = lv == null ? def.Name : (string.IsNullOrEmpty(lv.Code) ? "—" : lv.Code);
            // The options line joins the wattage, CCT, beam and IP that are not blank, each
            // trimmed. For example, "5W", an empty CCT and "36°" give "5W · 36°"; with none of
            // them set the line is empty.
            var metaLine = lv == null ? "comes one way" : string.Join(" · ", new[] { lv.Wattage, lv.Cct, lv.Beam, lv.Ip }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()));
            var metaText = new System.Windows.Controls.TextBlock
            {
                Text = lv == null ? "its own code" : (lv.Finish ?? ""),
                FontSize = 9.5,
                Foreground = B("HnInk3"),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // Sub is empty for the item's own tile and the light code's id otherwise. Picking the
            // own tile clears _pickLightId.
            var t = new TileRef
            {
                Def = def, Sub = lv == null ? "" : lv.Id,
                Pick = () => { PickItem(def.Id); _pickLightId = lv == null ? null : lv.Id; _said = null; Repaint(); },
                Open = () => OpenDoor(def, vkey, true),
                Remove = () =>
                {
                    // Removing the own tile takes the whole item off; removing a code's tile hides
                    // that code.
                    if (lv == null)
                    {
                        TakeOff(def);
                    }
                    else
                    {
                        // The code's placed count is read again when Remove runs, so HideCode gets
                        // the count at that moment rather than the one drawn on the face.
                        PlacedOfLight(def, lv, out double lightSqft, out var lightText);
                        HideCode(def, lv, lightSqft, lightText);
                    }
                }
            };
            // Only a code's tile gets a delta badge; the item's own tile passes null.
            return Tile(t,
                CodePicture(def, lv, 102, PicH),
                (string.IsNullOrEmpty(codes) ? "" : codes + " · ") + code,
                metaLine,
                metaText,
                placedSqft, placedText, on, lv == null ? null : ChildDeltaLight(def, lv.Code),
                () => TileMenu(def, null, lv), () => CodePeek(def, lv));
        }

        // An item's own tile: its picture, its name, what it draws and its code.
        private System.Windows.Controls.Border TileSelf(BlockDef def, string dom)
        {
            // The item's own tile shows the whole item's placed count, with no variant key.
            PlacedOf(def, null, out var placedSqft, out var placedText);
            var sym = SymbolOf(def);
            var words = DrawsWords(def, sym, false);
            // The code shown in the meta line comes from the item's "code" property.
            var code = ItemProp(def, "code");
            var t = new TileRef
            {
                Def = def, Sub = "",
                Pick = () => { PickItem(def.Id); _said = null; Repaint(); },
                Open = () => OpenDoor(def, null, true),
                Remove = () => TakeOff(def)
            };
            // This tile is picked whenever the item is the picked one, because it has no variant
            // to compare.
            return Tile(t,
                SelfPicture(def, sym, 102, PicH),
                def.Name,
                words,
                new System.Windows.Controls.TextBlock { Text = code, FontSize = 9.5, Foreground = B("HnInk3"), FontFamily = new FontFamily("Consolas") },
                placedSqft, placedText, def.Id == _pickId, null, () => TileMenu(def, null, null), () => SelfPeek(def, sym));
        }

        // The height two lines of text take at this size.
        internal static double TileLines2(double size)
        {
            // For example, TileLines2(11) gives 31, which caps the code line in TileFace.
            return TileLines(size, 2);
        }

        // The height n lines of text take at this size, rounded up with a pixel to spare.
        internal static double TileLines(double size, int n)
        {
            // Each line is taken as 1.34 times the font size. For example, size 10 and three lines
            // give 40.2, which rounds up to 41, plus one, for 42.
            return Math.Ceiling(size * 1.34 * n) + 1;
        }

        // A tile's face: the picture (with a tick when picked and the delta badge at its
        // top left), the code line, the sub line, then the meta with the placed text on
        // its right.
        internal static System.Windows.Controls.Border TileFace(FrameworkElement o, UIElement picture, string codeLine, string subLine, UIElement meta, string placedText, Brush placedInk, bool on, UIElement delta, Brush codeInk, Brush subInk, bool codeMono = true, string codeTip = null, string subTip = null)
        {
            // A Grid with one cell stacks its children, so the tick and the delta badge sit over
            // the picture rather than beside it.
            var pic = new Grid { Height = PicH, Margin = new Thickness(0, 0, 0, 4) };
            if (picture != null)
            {
                pic.Children.Add(picture);
            }
            // A picked tile gets a round tick at the picture's top right, so it does not meet the
            // badge at the top left.
            if (on)
            {
                pic.Children.Add(new System.Windows.Controls.Border
                {
                    Width = 18,
                    Height = 18,
                    CornerRadius = new CornerRadius(9),
                    Background = Hn.Br(o, "HnSel"),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 4, 4, 0),
                    Child = new System.Windows.Controls.TextBlock
                    {
                        Text = "✓",
                        FontSize = 11,
                        FontWeight = FontWeights.Bold,
                        Foreground = Hn.Br(o, "HnSelInk"),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                });
            }
            if (delta != null)
            {
                // Only a FrameworkElement can be placed at the top left; any other element is
                // added as it comes.
                if (delta is FrameworkElement badge)
                {
                    badge.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    badge.VerticalAlignment = VerticalAlignment.Top;
                    badge.Margin = new Thickness(4, 4, 0, 0);
                }
                pic.Children.Add(delta);
            }
            var body = new StackPanel();
            body.Children.Add(pic);
            // A given code ink always wins. Without one, a picked tile uses a fixed dark colour
            // and any other tile uses the theme's ink.
            var codeText = new System.Windows.Controls.TextBlock
            {
                Text = codeLine ?? "",
                FontSize = 11,
                Foreground = codeInk ?? (on ? Paint("#14263B") : Hn.Br(o, "HnInk")),
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = TileLines2(11),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = codeTip ?? codeLine
            };
            // Codes are in a monospace face by default; with codeMono false they are semibold in
            // the normal face instead.
            if (codeMono)
            {
                codeText.FontFamily = new FontFamily("Consolas");
            }
            else
            {
                codeText.FontWeight = FontWeights.SemiBold;
            }
            body.Children.Add(codeText);
            // The sub line is capped at three lines at size 10, which is 42 pixels by TileLines,
            // and its full text is in the tooltip.
            body.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = subLine ?? "",
                FontSize = 10,
                Foreground = subInk ?? (on ? Paint("#2E4258") : Hn.Br(o, "HnInk3")),
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = TileLines(10, 3),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 1, 0, 0),
                ToolTip = subTip ?? subLine
            });
            // The placed text is docked right and added first, so the meta, added last, fills the
            // width that is left.
            var foot = new DockPanel { Margin = new Thickness(0, 2, 0, 0), LastChildFill = true };
            // With no placed text the meta takes the whole foot.
            if (!string.IsNullOrEmpty(placedText))
            {
                var placed = Hn.Number(new System.Windows.Controls.TextBlock
                {
                    Text = placedText,
                    FontSize = 10,
                    Foreground = placedInk ?? Hn.Br(o, "HnInk3"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 0, 0)
                });
                DockPanel.SetDock(placed, Dock.Right);
                foot.Children.Add(placed);
            }
            if (meta != null)
            {
                // The meta is clipped, so a wide meta is cut off instead of pushing the placed
                // text out of view.
                foot.Children.Add(new System.Windows.Controls.Border { Child = meta, ClipToBounds = true });
            }
            body.Children.Add(foot);
            // Every face has the same width, TileW. A picked face has a 2-pixel selection edge and
            // a dimmed selection background, and other faces have a 1-pixel edge.
            return new System.Windows.Controls.Border
            {
                Width = TileW,
                Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(5),
                Background = on ? Hn.Br(o, "HnSelDim") : Hn.Br(o, "HnSunken"),
                BorderBrush = on ? Hn.Br(o, "HnSelEdge") : Hn.Br(o, "HnEdge"),
                BorderThickness = new Thickness(on ? 2 : 1),
                Child = body,
                ToolTip = null
            };
        }
    }
}
