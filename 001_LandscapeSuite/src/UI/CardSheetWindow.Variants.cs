/*
 * Builds the variant drill-down panels of the card window, one door per variant part. Each door
 * appends to RefBody in a fixed order: a crumb bar whose action calls HvOpen(null), then one or
 * more ledger bars of rows, and then HvDrillFoot, except the Prints As door when it has nothing to
 * set. Pressing a row mostly calls HvPick with a kind key ("size", "fin", "col", "app", "pat").
 * Toggles instead flip a window field and call BuildRefBody so the whole door is drawn again. The
 * window keeps shared state between rebuilds: the New Size text and open flag, the typed mix
 * shares in _hvShares, and the Prints As draft in _paDraft.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using Lay = LandscapeSuite.Core.Lay;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The Card's variant doors: Size, Finish, Colour, Used For, Where, Patterns,
    /// Build-Up and Prints As, each a ledger bar with its rows, built from
    /// CardFrame.LedgerBar / PickRow / Words.
    /// </summary>
    public partial class CardSheetWindow
    {
        /// <summary>Size's door: the sizes the item comes in first — the library's own
        /// list, then any project sizes — a New Size, then the thickness, then a Set of
        /// sizes when the pattern asks for one.</summary>
        private void HvSizeDoor(string vd, string vp, bool sized, double l, double w, double t)
        {
            // Library sizes are added first and project sizes after, so the list keeps that order.
            var choice = new VariantChoices();
            try
            {
                // A null list counts as empty, and a failed read is only noted, so the door still
                // draws with whatever sizes were read.
                foreach (var s in Db.GetBlockSizes(_def.Id) ?? new List<BlockSize>()) choice.AddSize(s.Label, "comes in");
            }
            catch (System.Exception ex) { Fault.Note("CardSheetWindow — the sizes it comes in were not read", ex); }
            // lib holds the number of library sizes alone, taken before any project size is added,
            // and only it feeds the crumb's count.
            int lib = choice.Sizes.Count;
            try
            {
                // Project sizes that name a set are skipped, because sets are picked in the lower
                // bar and not as a single size row.
                foreach (var js in Db.JobSizes(_def.Id) ?? new List<string>())
                    if (!Lay.SizeSets.IsSet(js)) choice.AddSize(js, "this project");
            }
            catch (System.Exception ex) { Fault.Note("CardSheetWindow — this project's sizes were not read", ex); }
            // The variant's own size is added when it is a single size not already listed, so its
            // row can show as picked.
            if (sized && !Lay.SizeSets.IsSet(vd) && !choice.HasSize(vd)) choice.AddSize(vd, "this variant");

            // When the pattern is any kind of set, a size row does not pick: it sends the user to
            // the making step.
            bool setPat = Lay.SizeSets.KindOf(vp) != Lay.SetKind.None;
            RefBody.Children.Add(CFrame.CrumbBar("Size", HardCardLaw.SizesCrumb(lib, _def.Name), () => HvOpen(null)));

            var rows = new StackPanel();
            string unitW = MadeUnits.Word();
            // Sizes without a positive length and width are not shown, though library ones still
            // count in lib.
            foreach (var o in choice.Sizes.Where(x => x != null && x.L > 0 && x.W > 0))
            {
                var opt = o;
                // A row is marked only when the variant is sized, holds a single size, and
                // SameSize matches this label.
                bool on = sized && !Lay.SizeSets.IsSet(vd) && Lay.SizeSets.SameSize(o.Label, vd);
                CFrame.PickRow(rows, HvVal("#" + MadeUnits.Box(o.L) + " × " + MadeUnits.Box(o.W), "~ " + unitW),
                    o.T > 0 ? HvVal("#" + MadeUnits.Box(o.T), "~ thick") : HvVal("~thickness not set"), on,
                    () => { if (setPat) HvToMaking("size"); else HvPick("size", opt.Label); });
            }
            // Pressing flips _hvNewOpen and rebuilds the whole body, which shows or hides the
            // entry row below.
            CFrame.LedgerRow(rows, null, "New Size…", HvVal("~a size the library does not have, this project only"),
                () => { _hvNewOpen = !_hvNewOpen; BuildRefBody(); });
            if (_hvNewOpen)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                // Each box is seeded from its field and writes typed text back through set, so the
                // text survives the rebuilds.
                Func<string, Action<string>, TextBox> box = (txt, set) =>
                {
                    var tb = Hn.NumBox(this, txt, set);
                    tb.Width = 62; tb.Height = 22; tb.TextAlignment = TextAlignment.Right;
                    tb.VerticalContentAlignment = VerticalAlignment.Center;
                    // Marking Return as handled keeps the key from going further, and Enter in any
                    // of the three boxes tries the new size.
                    tb.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Return) { e.Handled = true; HvNewSize(); } };
                    return tb;
                };
                row.Children.Add(box(_hvNewL, s => _hvNewL = s));
                row.Children.Add(CFrame.Words(" × ", false, "HnInk3"));
                row.Children.Add(box(_hvNewW, s => _hvNewW = s));
                row.Children.Add(CFrame.Words(" × ", false, "HnInk3"));
                row.Children.Add(box(_hvNewT, s => _hvNewT = s));
                row.Children.Add(CFrame.Words(" " + unitW + " · thick last · Enter takes it", false, "HnInk3"));
                CFrame.LedgerRow(rows, null, "", row, null, null);
            }
            RefBody.Children.Add(CFrame.LedgerBar("Its Size", "L × W · thickness", rows));

            // The set bar is always shown, but its Pick the Set row only appears when the pattern
            // asks for a set.
            var sets = new StackPanel();
            CFrame.LedgerText(sets, HardCardLaw.SetNote(vp, setPat));
            if (setPat)
                CFrame.LedgerRow(sets, null, "Pick the Set…",
                    HvVal(Lay.SizeSets.IsSet(vd) ? Lay.SizeSets.Words(vd) : "~not picked yet"), () => HvToMaking("size"));
            RefBody.Children.Add(CFrame.LedgerBar("A Set of Sizes", "when the pattern asks for one", sets));

            HvDrillFoot();
        }

        /// <summary>New Size: a size the library does not hold, this project only,
        /// picked as the size text of its length, width and thickness.</summary>
        private void HvNewSize()
        {
            // Length and width must both parse and be above zero. Because of short-circuiting, the
            // width is not read when the length fails.
            if (!MadeUnits.Parse(_hvNewL, out double nl) || nl <= 0 || !MadeUnits.Parse(_hvNewW, out double nw) || nw <= 0)
            {
                // The typed text is kept, so the user can correct it and press Enter again.
                CardSay("Type the length and the width (" + MadeUnits.Word() + "), then Enter.", true); return;
            }
            double nt = 0;
            // Thickness is optional. Blank gives 0, while typed text must parse and be 0 or more.
            // For example "-5" is refused and "" gives nt = 0.
            if (!string.IsNullOrWhiteSpace(_hvNewT) && (!MadeUnits.Parse(_hvNewT, out nt) || nt < 0))
            { CardSay("The thickness reads as a length in " + MadeUnits.Word() + ".", true); return; }
            // The entry is closed and emptied before the pick, so it does not show again with old
            // numbers.
            _hvNewOpen = false; _hvNewL = _hvNewW = _hvNewT = "";
            HvPick("size", VariantRules.SizeLabel(nl, nw, nt));
        }

        /// <summary>Finish's door — the finishes the item comes in, the current one
        /// added if missing, each with its swatch and its wet slip words.</summary>
        private void HvFinishDoor(string vf)
        {
            // A missing props map counts as empty, and froz stays null when no "finish" entry is
            // stored.
            var props = Db.ItemProps(_def.Id) ?? new Dictionary<string, string>();
            props.TryGetValue("finish", out var froz);
            var live = HardCardLaw.ComesIn(froz);
            // The variant's current finish is appended when the list does not name it, so it stays
            // visible and picked.
            if (!string.IsNullOrEmpty(vf) && !HardCardLaw.Names(live, vf)) live.Add(vf);

            // Singular and plural follow the count: 1 gives "1 finish", 3 gives "3 finishes".
            RefBody.Children.Add(CFrame.CrumbBar("Finish",
                "from the " + (live.Count == 1 ? "1 finish " : live.Count + " finishes ") + _def.Name + " comes in",
                () => HvOpen(null)));
            var rows = new StackPanel();
            foreach (var f in live)
            {
                var name = f;
                // Matching uses the same Names test as the append above, applied to a one-item
                // list.
                bool on = HardCardLaw.Names(new List<string> { f }, vf ?? "");
                // When no typical slip value is known, the right side shows "~" alone.
                int? ptv = HardCardLaw.TypicalPtv(f);
                // The Border clips a UniformToFill Viewbox, so the swatch fills the 34 × 20 chip
                // without distortion.
                var sw = new Border
                {
                    Width = 34, Height = 20, ClipToBounds = true,
                    Margin = new Thickness(0, 0, 8, 0),
                    Child = new Viewbox { Stretch = Stretch.UniformToFill, Child = _hvBody?.FinishSwatch(f) },
                };
                CFrame.PickRow(rows,
                    HvVal(sw, HardCardLaw.TileWord(f, live)),
                    HvVal(ptv is int p ? "~wet slip " + HardCardLaw.SlipWords(p) +
                        (HardCardLaw.Slippery(p) ? " · slippery when wet" : "") : "~"),
                    on, () => HvPick("fin", name));
            }
            // The Project Card row is always added, empty list or not, since finishes are added
            // there.
            if (live.Count == 0) CFrame.LedgerText(rows, "None it comes in yet: its Project Card adds them.");
            CFrame.LedgerRow(rows, null, "Open the Project Card",
                HvVal("~another finish is added on " + _def.Name + "'s Project Card"), OpenProjectCard);
            RefBody.Children.Add(CFrame.LedgerBar("Finishes It Comes In",
                live.Count + (live.Count == 1 ? " finish" : " finishes"), rows));
            HvDrillFoot();
        }

        /// <summary>Colour's door — one or a mix. On a mix each ticked colour takes a
        /// share typed in its row, and the footnote says whether the shares make the
        /// whole.</summary>
        private void HvColourDoor(List<ItemColour> mine, List<ItemColour> itemColours)
        {
            // draft is the colour state being edited: whether it is a mix, the ticked ids, and the
            // single picked id.
            var draft = HvNow();
            RefBody.Children.Add(CFrame.CrumbBar("Colour",
                "from the " + (itemColours.Count == 1 ? "1 colour " : itemColours.Count + " colours ") +
                _def.Name + " comes in", () => HvOpen(null)));

            var kindRow = new StackPanel();
            // The segmented choice shows index 1 as A Mix, and pressing passes that as true to
            // HvMix.
            CFrame.LedgerRow(kindRow, null, "One or a Mix",
                CFrame.Joined(new[] { "One Colour", "A Mix" }, draft.Mix ? 1 : 0,
                    i => HvMix(i == 1), null, null), null, null);
            RefBody.Children.Add(CFrame.LedgerBar("This Variant Wears", draft.Mix ? "a mix · each its share" : "one colour", kindRow));

            var rows = new StackPanel();
            var shares = HvShares(mine);

            // Picked ids are the ticked ones on a mix, or the single id or nothing otherwise,
            // compared without case.
            var chosen = new HashSet<string>(draft.Mix ? draft.Ticked
                    : string.IsNullOrEmpty(draft.One) ? new List<string>() : new List<string>{draft.One},
                StringComparer.OrdinalIgnoreCase);
            foreach (var c in itemColours)
            {
                var cc = c;
                bool on = chosen.Contains(c.Id);
                UIElement right;
                // Only a ticked colour in a mix gets a share box. Every other row shows its hex.
                if (draft.Mix && on)
                {
                    var right2 = HvVal();
                    // A share of 0 shows an empty box rather than "0".
                    var b = Hn.NumBox(this, HvShareOf(shares, c.Id) > 0 ? HvShareOf(shares, c.Id).ToString() : "",
                        s => HvShareTyped(cc.Id, s, mine));
                    b.Width = 48; b.Height = 22; b.TextAlignment = TextAlignment.Right;
                    b.VerticalContentAlignment = VerticalAlignment.Center;
                    // the rows are built again once the box loses focus
                    b.LostKeyboardFocus += (_, __) => Dispatcher.BeginInvoke(
                        (Action)BuildRefBody, System.Windows.Threading.DispatcherPriority.Background);
                    right2.Children.Add(b);
                    right2.Children.Add(CFrame.Words(" %", false, "HnInk3"));
                    right = right2;
                }
                else right = HvVal("~" + c.Hex);
                CFrame.PickRow(rows, HvVal(HvSwatch(c.Hex, 14), c.Name), right, on,
                    () => HvPick("col", cc.Id));
            }
            if (itemColours.Count == 0) CFrame.LedgerText(rows, "None yet: its Project Card adds them.");
            RefBody.Children.Add(CFrame.LedgerBar("Its Colours", draft.Mix ? "press to add to the mix or take out" : "press one", rows));

            if (draft.Mix)
            {
                // Shares are read in ticked order, one per ticked colour.
                var mine2 = draft.Ticked.Select(id => HvShareOf(shares, id)).ToList();
                // Three footnotes are chosen in order: whole shares first, then all-zero shares
                // (laid evenly), and otherwise the demand for 100 %.
                bool whole = HardCardLaw.SharesWhole(mine2);
                // Amber is used only when the shares are neither whole nor all zero.
                RefBody.Children.Add(new TextBlock
                {
                    Text = "Shares add to " + mine2.Sum() + " %" +
                        (whole ? " · Prints As stands under How It Draws." :
                            mine2.All(x => x == 0) ? " · none typed: the mix lays evenly." : " · they must add to 100 %."),
                    FontSize = 12, Foreground = !whole && !mine2.All(x => x == 0) ? this.B("HnAmber") : this.B("HnInk2"),
                    Margin = new Thickness(4, 0, 4, 4), TextWrapping = TextWrapping.Wrap,
                });
            }
            HvDrillFoot();
        }

        /// <summary>One mix colour's share, typed straight in its row: kept in this
        /// window, clamped to 0–100, and the footnote refreshed at once.</summary>
        private void HvShareTyped(string id, string s, List<ItemColour> mine)
        {
            // The first typed share copies the kept shares into a case-insensitive map, and later
            // typing edits that copy.
            if (_hvShares is null) _hvShares = new Dictionary<string, int>(HvKeptShares(), StringComparer.OrdinalIgnoreCase);
            // Text is trimmed, a trailing % is dropped, and it is trimmed again. For example " 45
            // % " gives 45, while "abc" gives 0.
            int v = int.TryParse((s ?? "").Trim().TrimEnd('%').Trim(), out var n) ? n : 0;
            // Values are clamped to 0 to 100, so "150" is kept as 100 and "-3" as 0.
            _hvShares[id] = Math.Max(0, Math.Min(100, v));
            // Only the footnote is refreshed here. The full rebuild waits until the box loses
            // focus, so typing is not interrupted.
            HvFootNow();
        }

        /// <summary>Used For — the offered uses, sat in their groups, each group with
        /// its picture, and what the picked use means as one line below.</summary>
        private void HvUsedForDoor(string va)
        {
            RefBody.Children.Add(CFrame.CrumbBar("Used For", "What Is It · pick one", () => HvOpen(null)));
            // The current use is put in canonical form, so differently written names still match.
            // Null becomes "".
            var cur = WhatIsIt.Canon(va ?? "");
            var holder = new StackPanel { Background = this.B("HnPanel") };
            foreach (var g in WhatIsIt.Groups)
            {
                var offered = WhatIsIt.OfferedIn(g);
                // Groups with nothing offered draw no band at all.
                if (offered.Length == 0) continue;
                var band = new DockPanel { LastChildFill = true, Background = this.B("HnKeyCell"), Margin = new Thickness(0, 0, 0, 1) };
                var head = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Width = 190, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(10, 4, 0, 0),
                };
                // A group's picture is marked when any of its offered uses matches the current one
                // in canonical form.
                head.Children.Add(GroupPic(g.Id, offered.Any(w => string.Equals(WhatIsIt.Canon(w), cur, StringComparison.OrdinalIgnoreCase))));
                var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
                words.Children.Add(new TextBlock { Text = g.Title, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = this.B("HnInk") });
                if (g.ForNow) words.Children.Add(new TextBlock { Text = "m² only for now", FontSize = 10.5, Foreground = this.B("HnInk3") });
                head.Children.Add(words);
                // The head docks left at a fixed width, and the word buttons fill the rest because
                // LastChildFill is set.
                DockPanel.SetDock(head, Dock.Left);
                band.Children.Add(head);
                var row = new WrapPanel { Margin = new Thickness(0, 6, 6, 2) };
                foreach (var w in offered)
                {
                    var one = w;
                    // Each button is marked by the same canonical test, but pressing picks the
                    // word as offered.
                    var b = MkWord(w, null, string.Equals(WhatIsIt.Canon(w), cur, StringComparison.OrdinalIgnoreCase), () => HvPick("app", one));
                    b.MinWidth = 96; b.Padding = new Thickness(8, 0, 8, 0);
                    row.Children.Add(b);
                }
                band.Children.Add(row);
                holder.Children.Add(band);
            }
            RefBody.Children.Add(holder);
            // The meaning line appears only when a use is picked and WhatIsIt.Means gives text for
            // it.
            var why = string.IsNullOrEmpty(cur) ? "" : WhatIsIt.Means(cur);
            if (!string.IsNullOrEmpty(why))
                RefBody.Children.Add(new TextBlock { Text = why, FontSize = 12, Foreground = this.B("HnInk2"), Margin = new Thickness(4, 0, 4, 4), TextWrapping = TextWrapping.Wrap });
            HvDrillFoot();
        }

        /// <summary>Where It Is Used — the areas where the item is drawn, and the
        /// command that sets each area's use in the drawing.</summary>
        private void HvUsageDoor()
        {
            // total and bits feed the bar's subtitle, and a total of 0 brings in the not-placed
            // text.
            HvWhereTotal(out int total, out string bits);
            RefBody.Children.Add(CFrame.CrumbBar("Usage Allocation", "what each placed area is for on site",
                () => HvOpen(null)));
            var where = new StackPanel();
            // The rows are read only: no action, one per area entry from HvWhereRows.
            foreach (var w in HvWhereRows())
                CFrame.LedgerRow(where, null, w.Name, HvVal(HardCardLaw.AreasWords(w.Areas, AreaWords(w.Area))),
                    null, null);
            if (total == 0) CFrame.LedgerText(where, "Not placed yet. Each area gets its use once it is laid (▶ Fill an Area): Pedestrian Footway, Vehicular Carriageway, Plaza / Event Space, Fire Route …");
            RefBody.Children.Add(CFrame.LedgerBar("Where It Is Drawn", HardCardLaw.AreasWords(total, bits), where));

            var act = new StackPanel();
            // The uses are changed only through the drawing command, never from this card.
            CFrame.LedgerRow(act, null, "Set the Uses", HvVal("~Usage Allocation in the Drawing… picks the areas in the drawing"), UsageFromCard);
            RefBody.Children.Add(CFrame.LedgerBar("In the Drawing", "a named command, one Ctrl+Z", act));
            HvDrillFoot();
        }

        /// <summary>Patterns — everything this slab can be drawn in, the size sets
        /// included. A sized slab shows each pattern's tile, dims the ones its size
        /// cannot lay, and lays the hovered pattern into the plan.</summary>
        private void HvPatternDoor(string vp, bool sized, double l, double w)
        {
            RefBody.Children.Add(CFrame.CrumbBar("Pattern", "each drawn with " + _def.Name,
                () => HvOpen(null)));
            var choice = HvChoices();
            // A copy is taken, so adding the size sets leaves choice.Patterns as it was.
            var facts = new List<PatternFact>(choice.Patterns);
            // Each set-kind name not already listed by name is added, and names that PatternOf
            // cannot describe are skipped.
            foreach (var set in VariantRules.SizeSets)
                if (Lay.SizeSets.KindOf(set) != Lay.SetKind.None && !facts.Any(p => string.Equals(p.Name, set, StringComparison.OrdinalIgnoreCase)))
                {
                    var f = choice.PatternOf(set);
                    if (f != null) facts.Add(f);
                }

            var rows = new StackPanel();
            foreach (var p in facts)
            {
                var pat = p;
                // An unsized slab fits every pattern. A sized one is tested with its length and
                // width.
                bool fits = !sized || VariantRules.Fits(p, l, w);
                bool on = string.Equals(p.Name, vp ?? "", StringComparison.OrdinalIgnoreCase);
                // The tile picture is drawn only for a sized slab. Otherwise a plain block of the
                // same size stands in.
                FrameworkElement shot = sized
                    ? VariantPics.Pattern(this, p, l, w, 48, 22)
                    : new Border { Width = 48, Height = 22, Background = this.B("HnShot") };
                var shape = Lay.SizeSets.KindOf(p.Name);
                // The note is chosen in priority order: can't lay first, then random length, then
                // any other set, then the bond words.
                string note = !fits ? "can't lay this tile"
                    : shape == Lay.SetKind.RandomLength ? "one width, a set of lengths"
                    : shape != Lay.SetKind.None ? "lays a set of sizes"
                    : HvBondWords(p, l, w);
                var chip = new Border { Child = shot, Margin = new Thickness(0, 0, 8, 0), BorderBrush = this.B("HnEdge"), BorderThickness = new Thickness(1) };
                // A row that does not fit has no action and is drawn at half opacity.
                var row = CFrame.PickRow(rows, HvVal(chip, p.Name), HvVal("~" + note), on, fits ? () => HvPick("pat", pat.Name) : (Action)null, 200);
                row.Opacity = fits ? 1 : 0.5;
                // Hover preview runs only for fitting rows of a sized slab, and leaving passes
                // null to clear the plan.
                if (fits && sized)
                {
                    row.MouseEnter += (_, __) => LayInPlan(pat, l, w);
                    row.MouseLeave += (_, __) => LayInPlan(null, l, w);
                }
            }
            RefBody.Children.Add(CFrame.LedgerBar("Laying Patterns", facts.Count + " · drawn with this slab", rows));
            HvDrillFoot();
        }

        /// <summary>A pattern row's bond words: the bond read from the pattern's bond
        /// code at the slab's size, or "a hatch only" where it has none.</summary>
        private static string HvBondWords(PatternFact q, double l, double w)
        {
            try
            {
                // A pattern with no bond code gives no spec and reads "a hatch only". Sizes of 0
                // or less are read as 600 × 400, so an unsized slab still gets bond words.
                var spec = string.IsNullOrEmpty(q.Bond)
                    ? null : Lay.LaySource.SpecFromBondCode(q.Bond, l > 0 ? l : 600, w > 0 ? w : 400, "one", 0);
                // Any failure while reading the code leaves the note empty instead of breaking the
                // door.
                return spec is null ? "a hatch only" : HvBondLine(spec.Bond);
            }
            catch { return ""; }
        }

        /// <summary>Build-Up — the variant's layers, read only: Edit the Layers… opens
        /// the Build-Up window that owns the record and saves itself.</summary>
        private void HvBuildUpDoor()
        {
            // Only the first build-up is shown, and an empty list gives the none-yet case.
            var stacks = HvBuildUps();
            var first = stacks.Count > 0 ? stacks[0] : null;
            HvBuildUpWords(first, out string head, out string body, out string under);

            RefBody.Children.Add(CFrame.CrumbBar("Build-Up", first == null ? "none yet" : head,
                () => HvOpen(null)));
            var rows = new StackPanel();
            var name = HvLayerNamer(out Func<string, string, BuildUpMaterial> found);
            // Null layers and membranes are skipped, and the rest are listed in stored order.
            if (first != null)
                foreach (var l in (first.Layers ?? new List<BuildUpLayer>()).Where(x => x != null && !IsMembrane(x)))
                {
                    var nm = name(l);
                    // A zero thickness shows "—". The item's own layer shows the slab name, and an
                    // unnamed one says so.
                    CFrame.PickRow(rows, HvVal("#" + (l.ThicknessMm > 0 ? MadeUnits.Box(l.ThicknessMm) : "—"), "~ " + MadeUnits.Word()),
                        HvVal(l.IsItem ? _def.Name + " slab" : nm.Length == 0 ? "~a layer with no name" : nm), false, null, 110);
                }
            // The base note goes under the layers only when a build-up exists.
            if (first != null) CFrame.LedgerNote(rows, "base", under, true);
            else CFrame.LedgerText(rows, "No build-up yet: Edit the Layers… gives it one.");
            RefBody.Children.Add(CFrame.LedgerBar(first == null ? "Layers" : "Layers, Top First", first?.Name ?? "", rows));

            var act = new StackPanel();
            CFrame.LedgerRow(act, null, "Edit the Layers…", HvVal("~the Build-Up window: materials, thicknesses, the section"), OpenBuildUp);
            RefBody.Children.Add(CFrame.LedgerBar("Change It", "its own window, it saves itself", act));
            HvDrillFoot();
        }

        /// <summary>Prints As — how each colour of a mix prints on a black-and-white
        /// sheet, one bar of looks per colour. A single colour has nothing to set.</summary>
        private void HvPrintsDoor()
        {
            var cols = PrintsColours();
            RefBody.Children.Add(CFrame.CrumbBar("Prints As",
                "each colour of the mix on a black-and-white sheet", () => HvOpen(null)));
            // With fewer than two colours the door shows a hint and returns early, so no drill
            // foot is added.
            if (cols.Count < 2)
            {
                RefBody.Children.Add(Hn.Hint(this, "One colour prints as the tile alone: there is nothing to set."));
                return;
            }
            // Resolve pairs each colour with its look, taken from the draft when one exists or
            // else from what is stored.
            foreach (var kv in PrintsAs.Resolve(cols, PrintsStoredOrDraft()))
            {
                var c = kv.Key;
                var look = kv.Value;
                var id = c.Id;
                var rows = new StackPanel();
                foreach (var name in PrintsAs.Looks)
                {
                    // Each Looks entry holds a key at index 0 and its label at index 1.
                    var key = name[0];
                    var sample = PrintsAsLook.Sample(key);
                    sample.Margin = new Thickness(0, 0, 8, 0);
                    sample.Height = 18; sample.Width = 32;
                    // A row is marked when the normalised look equals the normalised key.
                    CFrame.PickRow(rows, HvVal(sample, name[1]), HvVal(),
                        string.Equals(PrintsAs.Norm(look), PrintsAs.Norm(key), StringComparison.OrdinalIgnoreCase),
                        () => HvPrintsPick(cols, id, key), 220);
                }
                RefBody.Children.Add(CFrame.LedgerBar(c.Name ?? "?", "prints as " + PrintsAs.Words(look), rows));
            }
            RefBody.Children.Add(new TextBlock
            {
                Text = "Greys print grey with a colour or grey-scale plot style; the patterns print in any. An area already laid takes a change at its next Re-Lay: Health names it.",
                FontSize = 12, Foreground = this.B("HnInk2"), Margin = new Thickness(4, 0, 4, 4), TextWrapping = TextWrapping.Wrap,
            });
            HvDrillFoot();
        }

        /// <summary>A Prints As pick, kept as a draft only when it moves the stored
        /// value; naming what is already stored writes nothing.</summary>
        private void HvPrintsPick(List<ItemColour> cols, string id, string key)
        {
            // next is the whole set of looks with this one colour changed.
            var next = PrintsAs.With(cols, PrintsStoredOrDraft(), id, key);
            var was = "";
            // A failed read leaves was empty, which counts as nothing stored.
            try { was = Db.GetVariantPrintsAs(_def.Id, _variantKey ?? ""); } catch { }
            // The draft is dropped only when something is stored and next prints the same as it.
            // With nothing stored, every pick becomes a draft.
            _paDraft = string.Equals(PrintsAs.Signature(cols, next), PrintsAs.Signature(cols, was),
                StringComparison.OrdinalIgnoreCase) && was.Length > 0 ? null : next;
            // The door is rebuilt, so the marks follow the draft or the stored value.
            BuildRefBody();
        }
    }
}
