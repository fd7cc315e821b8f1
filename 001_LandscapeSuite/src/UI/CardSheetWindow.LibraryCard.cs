using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// A LIBRARY item's card. One sheet holds every block the library owns:
    /// the name, the description, the prop fields, the colours and the
    /// attribute defaults, all saved right here.
    ///
    /// There are three doors onto one sheet: the library's card (_def), a
    /// project's copy (_jobTier), and a PLACED block's card (_area, one block
    /// in this drawing).
    /// </summary>
    public partial class CardSheetWindow : Window
    {
        /// <summary>
        /// Builds a job-card text cell with a ↺ that restores libValue. Null and "" count as equal,
        /// so a blank library value and an empty box read as unchanged. The comparison is ordinal
        /// and untrimmed, so a trailing space alone turns the cell amber.
        /// </summary>
        private UIElement OverCell(TextBox box, string libValue, string field)
        {
            DockPanel c = new DockPanel();
            TextBlock back = new TextBlock { Text = "↺", FontSize = 11, Margin = new Thickness(5, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand, Foreground = B("HnInk3") };
            DockPanel.SetDock(back, Dock.Right);
            // paint is the one place that decides amber, tooltip and ↺ visibility. It runs once
            // now and again on every text change, so the look always follows the current text.
            Action paint = () =>
            {
                bool diff = !string.Equals((box.Text ?? ""), (libValue ?? ""), StringComparison.Ordinal);
                box.Foreground = diff ? B("HnAmber") : B("HnInk");
                box.ToolTip = diff ? "This project says so. The library says: "
                    + (string.IsNullOrEmpty(libValue) ? "(nothing)" : libValue)
                    : "Reading the library. Type here and it becomes this project's own.";
                // Hidden, not Collapsed, keeps the ↺ column's width reserved, so the box does not
                // shift when the arrow appears.
                back.Visibility = diff ? Visibility.Visible : Visibility.Hidden;
            };
            paint();
            // Typing a value that differs from the library takes the field out of _cleared. Typing
            // back the exact library text leaves an earlier ↺ mark in place.
            box.TextChanged += (a, b) => { paint(); if (!string.Equals((box.Text ?? ""), (libValue ?? ""), StringComparison.Ordinal)) { _cleared.Remove(field); } };
            back.MouseLeftButtonUp += (a, b) =>
            {
                // Setting Text raises TextChanged, which repaints but never adds to _cleared. The
                // Add below is therefore the only record that ↺ was pressed.
                box.Text = libValue ?? "";
                // _cleared records an explicit reset. Without it, a blank library value put back
                // by ↺ could not be told apart from a project value that was simply emptied.
                _cleared.Add(field);          // ↺ is the library's own — even when it was blank
                // paint runs again after CardTouched so the final look reflects the reset text.
                CardTouched(); paint();
            };
            c.Children.Add(back);
            c.Children.Add(box);
            return c;
        }

        /// <summary>
        /// The MATERIAL cell of a hardscape job card: the material pick plus
        /// the ↺ that puts back the library's value.
        /// The library card keeps a plain pick (the library IS the standard).
        /// </summary>
        private UIElement MaterialCell(string val, string libVal)
        {
            // The pick's change handler writes straight into _cProps. The pick therefore has no
            // TextChanged path, and the ↺ state is rebuilt only when the body is rebuilt.
            ComboBox box = MaterialPick.Make(this, val, t =>
            {
                // As in OverCell, a value that differs from the library clears the field's reset
                // mark. Picking the library value again does not add the mark.
                _cProps["material"] = t; CardTouched();
                if (!string.Equals((t ?? ""), (libVal ?? ""), StringComparison.Ordinal))
                { _cleared.Remove("material"); }
                // The rebuild is posted to the dispatcher rather than run inline. Running it
                // inline would tear down this ComboBox while its own selection event is still
                // being handled.
                Dispatcher.BeginInvoke(new Action(BuildRefBody));  // the colour section tracks the family
            }, () => BuildRefBody());
            // The library card and any other non-job card get the bare pick. There the value is
            // the library value, so amber and ↺ have no meaning.
            if (!_jobTier) { return box; }
            // Unlike OverCell, this comparison trims both sides, so "Granite " and "Granite" count
            // as the same material. The amber state is fixed at build time and refreshed by the
            // BuildRefBody that follows each change.
            bool diff = !string.Equals((val ?? "").Trim(), (libVal ?? "").Trim(), StringComparison.Ordinal);
            if (diff)
            {
                box.Foreground = B("HnAmber");
                box.ToolTip = "This project says so. The library says: " + (string.IsNullOrEmpty(libVal) ? "(nothing)" : libVal);
            }
            DockPanel c = new DockPanel();
            TextBlock back = new TextBlock
            {
                Text = "↺", FontSize = 11, Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand, Foreground = B("HnInk3"), Visibility = diff ? Visibility.Visible : Visibility.Hidden,
                ToolTip = "Put back the library's: " + (string.IsNullOrEmpty(libVal) ? "(nothing)" : libVal)
            };
            back.MouseLeftButtonUp += (a, b) =>
            {
                // ↺ writes the library value and marks the field reset, then rebuilds. The rebuild
                // repaints the pick itself, because no box is edited directly here.
                _cProps["material"] = libVal ?? ""; _cleared.Add("material"); CardTouched();
                Dispatcher.BeginInvoke(new Action(BuildRefBody));
            };
            DockPanel.SetDock(back, Dock.Right);
            c.Children.Add(back);
            c.Children.Add(box);
            return c;
        }

        private string JobName()
        {
            try
            {
                // The job's saved name, not the .dwg file name. If no name is
                // saved yet, the code is used.
                Project proj = Db.GetCurrentProject();
                // Returns null when there is no current project or the lookup throws. An empty
                // Name falls back to Code, which may itself be empty.
                return proj == null ? null : (string.IsNullOrEmpty(proj.Name) ? proj.Code : proj.Name);
            }
            catch { return null; }
        }

        /// <summary>The Details drawer: the name, the description and the category's spec fields.</summary>
        private void CardDetails()
        {
            StackPanel box = new StackPanel();
            Grid dg = Hn.Table(this);
            // Stays null on every card that is not Lighting. The name box and spec-field handlers
            // check it before calling, so other roots skip the reference refresh.
            Action syncName = null;       // Lighting re-joins the NAME when a spec word changes
            TextBox nameBox = Hn.Box(this, _cName, t => { _cName = t; CardTouched(); if (syncName != null) { syncName(); } });
            if (_jobTier)
            {
                // A project does not rename the library's block. The name is its
                // identity across every project that places it.
                nameBox.IsEnabled = false;
                nameBox.ToolTip = "The library owns the name — it is what the block is called in every drawing. "
                    + "Rename it in the library card.";
            }
            Hn.RowCell(this, dg, "Name", nameBox);
            if (RootIs("Lighting"))
            {
                // The card reads brand and family as ONE reference line and
                // flags a name that opens with a number.
                Brush nameFg = nameBox.Foreground;
                object nameTip = nameBox.ToolTip;
                RefStrip.Visibility = Visibility.Visible;
                syncName = () =>
                {
                    string kr = LightRef.Line(_def, _cProps, LightRef.TypeWords(_cProps));
                    bool none = kr.Length == 0;
                    // With no brand or family, the reference line names the cells to fill.
                    RefLeft.Text = none ? "no brand or family yet — the Brand and Family cells" : kr;
                    RefLeft.Foreground = B(none ? "HnInk3" : "HnInk2");
                    // CatText may not exist yet when this first runs, so the right strip falls
                    // back to an empty string.
                    RefRight.Text = CatText == null ? "" : CatText.Text;
                    bool digits = LightRef.NameStartsWithNumber(_cName);
                    nameBox.TextDecorations = digits ? TextDecorations.Underline : null;
                    nameBox.Foreground = digits ? B("HnAmber") : nameFg;
                    nameBox.ToolTip = digits
                        ? "The name opens with a number. The number belongs to the code, never to the name "
                          + "— move it to the Family cell (Lighting cleanup ▸ Tidy names does this for every "
                          + "card at once)."
                        : nameTip;
                };
            }
            // The Description is a WRAPPING value cell.
            TextBox desc = Hn.Box(this, _cDesc, t => { _cDesc = t; CardTouched(); });
            desc.TextWrapping = TextWrapping.Wrap;
            desc.AcceptsReturn = true;
            desc.MaxHeight = 60;
            // The Description is kept under the "__description" key in _cleared. The leading
            // underscores keep it apart from any category field key of the same name.
            Hn.RowCell(this, dg, "Description", _jobTier ? OverCell(desc, _libDesc, "__description") : desc);
            if (_jobTier)
            {
                box.Children.Add(Hn.Hint(this, "This project's copy. Amber is a cell you changed; ↺ puts it back."));
            }
            // n counts the spec rows actually shown. When it is 0, a hint replaces the
            // library-answer text.
            int n = 0;
            // The canonical FIELD set of the item's domain. The variant axes,
            // and a Hardscape block's colour, are never shown as plain cells.
            foreach (CategoryField f in RootIs("Lighting") ? LightRef.OrderFields(CardFields(), LightCodes().Count > 0) : CardFields())
            {
                // These four keys are the variant axes, which the placed card shows as fact cells.
                // Skipping them here stops a second, editable copy of the same value.
                if (f.Key == "dimensions" || f.Key == "laying_pattern" || f.Key == "finish" || f.Key == "application") { continue; }
                if (f.Key == "colour" && RootIs("Hardscape")) { continue; }
                if (!CardLaw.CardShowsField(OwnDomain(), f.Key)) { continue; }
                string val;
                _cProps.TryGetValue(f.Key, out val);
                string key = f.Key;
                // Only a library-level material field (no ProjectId) gets the pick with ↺. A
                // project's own "material" field falls through to a plain text box.
                if (key == "material" && RootIs("Hardscape") && string.IsNullOrEmpty(f.ProjectId))
                {
                    // The hardscape material is a pick, and on a job card it
                    // carries the ↺ that puts back the library's value.
                    string libMat;
                    _libProps.TryGetValue(key, out libMat);
                    Hn.RowCell(this, dg, f.Label, MaterialCell(val, libMat));
                    n++;
                    continue;
                }
                TextBox box2 = Hn.Box(this, val, t => { _cProps[key] = t; CardTouched();
                        // Only these keys feed the Lighting reference line, so other edits skip
                        // the refresh. KerbFamilyRow is compared as a field key like the others.
                        if (syncName != null && (key == "brand" || key == KerbFamilyRow || key == "mounting" || key == "light_type")) { syncName(); }
                    });
                // 509.8 — a per-project field is amber and the tooltip says whose.
                bool own = !string.IsNullOrEmpty(f.ProjectId);
                // A per-project field has no library value to return to. It is always amber and
                // never wrapped in OverCell.
                if (own)
                {
                    box2.Foreground = B("HnAmber");
                    box2.ToolTip = "A property of THIS PROJECT only — no other project shows this cell.";
                }
                string libValue;
                _libProps.TryGetValue(key, out libValue);
                Hn.RowCell(this, dg, f.Label + (own ? "  ·  this project" : ""),
                    _jobTier && !own ? OverCell(box2, libValue, key) : box2);
                n++;
            }
            if (RootIs("Lighting"))
            {
                // The library's spec link: the product-page row.
                string pageUrl;
                _cProps.TryGetValue("page_url", out pageUrl);
                Hn.RowCell(this, dg, "Product page",
                    Hn.LinkCell(this, pageUrl, t => { _cProps["page_url"] = t; CardTouched(); },
                        s => { Say(s); }));
            }
            // This first run paints the reference strip and the name flag once every field box
            // exists.
            if (syncName != null) { syncName(); }
            box.Children.Add(dg);
            if (n == 0)
            {
                box.Children.Add(Hn.Hint(this, "This category has no spec fields yet — the palette's Properties button adds them."));
            }
            else if (!_jobTier)
            {
                box.Children.Add(Hn.Hint(this, "The category's §5.2 field set — the LIBRARY's answer, which every project that has not overridden it reads."));
            }
            RefBody.Children.Add(Hn.Group(this, "Details", null,
                null, box, false, Folded("details"), s => Fold("details", s)));
            // A Hardscape card has its colour list under Details.
            if (RootIs("Hardscape")) { RefBody.Children.Add(ColoursGroup()); }
        }

        /// <summary>The Hardscape card's Colours drawer. It shows every colour
        /// the library holds for this block as read-only swatches. Colours are
        /// added on the library card.</summary>
        private UIElement ColoursGroup()
        {
            StackPanel body = new StackPanel { Margin = new Thickness(8, 7, 8, 8) };
            List<ItemColour> list = ItemColours.Of(_cProps);
            if (list.Count == 0)
            {
                string typed;
                // When no structured colours exist, a colour stored as text under "colour" is
                // shown in the message so the user can see what was typed.
                _cProps.TryGetValue("colour", out typed);
                body.Children.Add(new TextBlock
                {
                    // Honest about WHY: a colour typed as text shows here with the reason.
                    Text = string.IsNullOrWhiteSpace(typed)
                        ? "No colours yet. Add them on the library card, then Update From the Library."
                        : "Typed before as \"" + typed.Trim() + "\" · no real colours yet. "
                          + "Add them on the library card, then Update From the Library.",
                    FontSize = 11, Foreground = B("HnAmber"), TextWrapping = TextWrapping.Wrap
                });
            }
            else
            {
                WrapPanel swatches = new WrapPanel();
                foreach (ItemColour ic in list)
                {
                    Grid chip = new Grid { Width = 150 };            // three across
                    chip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
                    chip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    Brush fill;
                    // A hex the converter cannot parse gives a gray swatch instead of an
                    // exception, so one bad colour still leaves the rest of the drawer showing.
                    try { fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ic.Hex)); }
                    catch { fill = Brushes.Gray; }
                    chip.Children.Add(new Border { Width = 24, Height = 24, Background = fill, BorderBrush = Brushes.Black, BorderThickness = new Thickness(1) });
                    StackPanel names = new StackPanel { Margin = new Thickness(6, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
                    names.Children.Add(new TextBlock { Text = ic.Name, FontSize = 12, Foreground = B("HnInk"), TextTrimming = TextTrimming.CharacterEllipsis });
                    names.Children.Add(new TextBlock { Text = ic.Hex + " · " + ic.Code, FontSize = 10.5, Foreground = B("HnInk3"), FontFamily = new FontFamily("Consolas") });
                    Grid.SetColumn(names, 1);
                    chip.Children.Add(names);
                    swatches.Children.Add(new Border { Child = chip, Background = B("HnSunken"), BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1), Padding = new Thickness(5, 4, 5, 4), Margin = new Thickness(0, 0, 6, 6), ToolTip = ic.Name + " · " + ic.Hex + " · code " + ic.Code });
                }
                body.Children.Add(swatches);
                body.Children.Add(new TextBlock { Text = "Set on the library card. A change there comes in with Update From the Library, or Take the Library's Version above.", FontSize = 11, Foreground = B("HnInk3"), TextWrapping = TextWrapping.Wrap });
            }
            // An empty list gives the "amber" header state, matching the amber message in the
            // body.
            return Hn.Group(this, "Colours", list.Count == 0 ? "none yet" : list.Count + (list.Count == 1 ? " colour" : " colours"), list.Count == 0 ? "amber" : null, body, false, Folded("colours"), s => Fold("colours", s));
        }
        private void CardAttributes()
        {
            StackPanel box = new StackPanel();
            Hn.Col[] acols = Hn.Widths("attrs", new Hn.Col("", 18), new Hn.Col("Tag", 110), new Hn.Col("Default", 0, 1), new Hn.Col("", 26));
            StackPanel rows = new StackPanel();
            rows.Children.Add(Hn.ListHead(this, acols, "attrs", () => BuildRefBody(), i =>
                i == 1 ? _cAttrs.Aggregate(0.0, (w, a) => Math.Max(w, Hn.TextWidth(this, a.Key, true))) : 0));
            for (int i = 0; i < _cAttrs.Count; i++)
            {
                // at copies the loop index, so each lambda keeps its own row index rather than the
                // final value of i.
                int at = i;
                // KeyValuePair is immutable, so an edit replaces the whole entry at that index and
                // keeps the other half.
                TextBox tag = Hn.Box(this, _cAttrs[at].Key, t => { _cAttrs[at] = new KeyValuePair<string, string>(t, _cAttrs[at].Value); CardTouched(); });
                tag.FontFamily = new FontFamily("Consolas");
                TextBox def = Hn.Box(this, _cAttrs[at].Value, t => { _cAttrs[at] = new KeyValuePair<string, string>(_cAttrs[at].Key, t); CardTouched(); });
                rows.Children.Add(Hn.ListRow(this, acols, new UIElement[] { Hn.State(this, "●", "ok"), tag, def,
                    Hn.RowAct(this, "✕", "Drop this attribute default", null, () => { _cAttrs.RemoveAt(at); CardTouched(); BuildRefBody(); }) }, false, null));
            }
            rows.Children.Add(Hn.ListRow(this, new Hn.Col[] { new Hn.Col("", 18), new Hn.Col("", 0, 1) }, new UIElement[] { Hn.State(this, "＋", null), Hn.Value(this, "Add an attribute…") }, false, () =>
            {
                // Every new row starts as "TAG". Adding twice gives duplicate tags, and SaveCard
                // keeps only the last default for each.
                _cAttrs.Add(new KeyValuePair<string, string>("TAG", "")); CardTouched(); BuildRefBody();
            }));
            box.Children.Add(rows);
            box.Children.Add(Hn.Hint(this, "What each attribute in the block is filled with when it is placed. The QTY cell is stored VERBATIM — quantities are never converted."));
            LeftHost.Children.Add(Hn.Group(this, "Attributes",
                _cAttrs.Count == 0 ? "none" : string.Join(" · ", _cAttrs.Select(a => a.Key).Take(3)), null, box,
                false, Folded("attrs"), s => Fold("attrs", s)));
        }

        private void CardSay(string line) { CardSay(line, false); }
        private void CardSay(string line, bool bad)
        {
            // The reason rides on the FOOT and the dot on the FRAME.
            _cSaid = line;
            if (FootLine != null) { FootLine.Text = line; }
            // FindResource throws when the key is missing, unlike the B helper used elsewhere.
            if (StateDot != null) { StateDot.Fill = (Brush)FindResource(bad ? "HnAmber" : "HnOk"); }
        }

        // ── save + apply from the card ──────────────────────────
        // The SAVE itself lives in LibraryItemSave, the one front door for a
        // library hand-off; a project's card saves through its own path.
        internal bool SaveCard()
        {
            // State is initialised before the tier branch, so both the library and job save paths
            // see initialised card fields.
            CardStateInit();
            if (_jobTier) { return SaveJobCard(); }
            LibraryItemSave.Input input = new LibraryItemSave.Input
            {
                Name = _cName, CategoryId = _cCatId, Description = _cDesc, Units = _cUnits,
                Props = _cProps, Attrs = new Dictionary<string, string>(),
                Sizes = Domain.CarriesSizes(OwnDomain(), CardFields().Select(f => f.Key)) ? _cSizes : null,
                Photos = _cPhotos, PrimaryPhoto = _cPhoto
            };
            foreach (KeyValuePair<string, string> a in _cAttrs) { input.Attrs[a.Key ?? ""] = a.Value ?? ""; }
            if (!LibraryItemSave.Apply(_def, input, out string stampErr, out string err))
            {
                CardSay(err ?? "Could not save.", true);
                return false;
            }
            // The dirty flag and the opened snapshot are reset only after Apply succeeds. A failed
            // save keeps the card dirty and returns false.
            _cDirty = false;
            _cOpened = CardSnap();   // the file is current now
            // A units stamp that could not land says so on the card: the record
            // holds the new value while the file keeps its old INSUNITS.
            if (!string.IsNullOrEmpty(stampErr))
            {
                // A stamp error still counts as a save and returns true. The amber dot and footer
                // text are the only signs of it.
                CardSay("Saved — but the units stamp could not be written into the DWG: " + stampErr.TrimEnd('.')
                    + ". The library record is right; the file keeps its old INSUNITS.", true);
            }
            else
            {
                CardSay("Saved.");
            }
            // The palette is told so it refreshes with what the library now says.
            if (_onChanged != null)
            {
                // The palette callback is guarded so that its failure is logged and does not turn
                // a completed save into a failure.
                try { _onChanged(_def.Id); }
                catch (Exception ex) { Fault.Note("CardSheetWindow — the palette was not told", ex); }
            }
            return true;
        }

        // ── the placed-block variant head ───────
        private bool IsHardVariantCard()
        {
            // Only the Hardscape placed or variant card qualifies. Raw, soft and placement-mode
            // sheets keep the plain card.
            return !IsRaw && !_soft && !_placementMode && RootIs("Hardscape");
        }
        private void SyncVariantHead()
        {
            try
            {
                Visibility v = IsHardVariantCard() && !Making ? Visibility.Visible : Visibility.Collapsed;
                if (LikeBtn != null) { LikeBtn.Visibility = v; }
                // The change-variant button is always collapsed here, whatever the card type.
                if (ChangeVarBtn != null) { ChangeVarBtn.Visibility = Visibility.Collapsed; }
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the variant head was not shown", ex); }
        }

        private void LikeThis_Click(object sender, RoutedEventArgs e) { StartNew(_variantKey); }
        private void ChangeVariant_Click(object sender, RoutedEventArgs e) { StartChange("size"); }
        /// <summary>A fact chip is the change front door: clicking it starts the
        /// change of that one fact.</summary>
        private void ChangeFact(string fact) { StartChange(fact); }

        // The title's variant code. It is "" when there is none.
        private string TitleCode()
        {
            try
            {
                string code = VariantCode.Of(_def, _variantKey);
                // The trailing " · " is added only when a code exists, so the title can prefix it
                // unconditionally.
                return string.IsNullOrEmpty(code) ? "" : code + " · ";
            }
            catch { return ""; }
        }
        private static string VariantCodeOf(BlockDef d, string vk)
        {
            try
            {
                object ctx = CalloutPlacer.LoadCodeCtx();
                // Returns null, not "", when the code context cannot be loaded or the lookup
                // throws. Callers must handle both.
                return ctx == null ? null : CalloutPlacer.ResolveJobCodeExact(ctx, d.Id, vk);
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — a variant's code is not read", ex); return null; }
        }
        // This variant's placed total: the area, length or piece count across
        // every block it names.
        private Tuple<double, string> VariantPlaced(BlockDef d, string vk)
        {
            double total = 0; string unit = null;
            try
            {
                foreach (CountRow r in JobOrDrawingRows())
                {
                    if (r == null || !r.Registered || !CountEngine.RowIs(r, d)) { continue; }
                    if (!string.Equals(CountEngine.VariantKey(r.Variant) ?? "", vk ?? "", StringComparison.Ordinal))
                    { continue; }
                    // Each row adds its area, else its length, else its piece count. For example,
                    // rows of 12 m² and 3 m² give 15, converted by BillUnits.
                    total += r.AreaM2 > 0 ? BillUnits.Area(r.AreaM2) : r.LengthM > 0 ? BillUnits.Len(r.LengthM) : r.Qty;
                    // The unit comes from the first matching row only. Mixing area rows with count
                    // rows sums unlike units under that first unit's word.
                    if (unit == null) { unit = r.AreaM2 > 0 ? BillUnits.AreaWord() : r.LengthM > 0 ? BillUnits.LenWord() : "no."; }
                }
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — a variant's placed quantity is not read", ex); }
            // With no matching rows the result is (0, "no.").
            return Tuple.Create(total, unit ?? "no.");
        }
        /// <summary>
        /// A variant-axis fact value on the placed card. Hovering it shows the
        /// Change hint, and clicking it (or Enter / Space) changes that fact.
        /// Every other card keeps the plain cell.
        /// </summary>
        private UIElement FactCell(string value, bool dim, string fact, string label)
        {
            TextBlock val = Hn.Value(this, value);
            if (dim) { val.Foreground = B("HnInk3"); }
            val.TextTrimming = TextTrimming.CharacterEllipsis;
            // Only the Hardscape variant card makes fact values clickable. Every other card
            // returns the bare value block.
            if (!IsHardVariantCard()) { return val; }
            TextBlock hint = new TextBlock
            {
                Text = "Change", FontSize = 10, Foreground = B("HnInk3"), Opacity = 0,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0)
            };
            DockPanel c = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(hint, Dock.Right);
            c.Children.Add(hint);
            c.Children.Add(val);
            Border cell = new Border
            {
                Background = Brushes.Transparent, Child = c, Cursor = Cursors.Hand, Focusable = true,
                FocusVisualStyle = null, ToolTip = "Change the " + label.ToLowerInvariant() + " — the others stay as they are"
            };
            Action show = () => { hint.Opacity = 0.75; };
            // Hiding checks both focus and hover, so leaving with the mouse keeps the hint shown
            // while the cell still has keyboard focus.
            Action hide = () => { if (!cell.IsKeyboardFocused && !cell.IsMouseOver) { hint.Opacity = 0; } };
            cell.MouseEnter += (s, e) => show();
            cell.MouseLeave += (s, e) => hide();
            cell.GotKeyboardFocus += (s, e) => show();
            cell.LostKeyboardFocus += (s, e) => hide();
            // Handled stops the click from bubbling to a parent row handler.
            cell.MouseLeftButtonUp += (s, e) => { e.Handled = true; ChangeFact(fact); };
            cell.KeyDown += (s, e) =>
            {
                if (e.Key != Key.Return && e.Key != Key.Space) { return; }
                e.Handled = true;
                ChangeFact(fact);
            };
            return cell;
        }

        private bool RootIs(string root)
        {
            try
            {
                // The root name is cached on first use. A later category change on the card is not
                // seen until _rootName is reset.
                if (_rootName == null) { _rootName = Domain.RootName(_def == null ? null : _def.CategoryId, Db.GetCategoriesFlat()) ?? ""; }
                // A prefix match ignoring case, so a root named "Hardscape works" also matches
                // "Hardscape".
                return _rootName.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// True when THIS block's category carries any of the variant axes;
        /// every other category's placed card keeps its plain behaviour.
        /// </summary>
        private bool HasVariantFields()
        {
            try
            {
                if (_def == null) { return false; }
                // Lighting's variant axis is its fixture codes, never these fields.
                if (RootIs("Lighting")) { return false; }
                foreach (CategoryField f in Db.GetCategoryFields(_def.CategoryId))
                {
                    if (f?.Key == "laying_pattern" || f?.Key == "finish" || f?.Key == "application") { return true; }
                }
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the category's fields are not read", ex); }
            return false;
        }

        /// <summary>This fitting's fixture codes. The list is empty for every other block.</summary>
        private List<LightVariant> LightCodes()
        {
            try { List<LightVariant> lv = Db.GetLightVariants(_def == null ? null : _def.Id); if (lv != null) { return lv; } }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the fitting's codes could not be read", ex); }
            // A null result or failed read gives a fresh empty list, so callers can always read
            // Count.
            return new List<LightVariant>();
        }

        /// <summary>
        /// How many placed copies of a fixture code there are, counted by the
        /// code's variant key.
        /// </summary>
        private double PlacedOfCode(LightVariant lv)
        {
            double n = 0;
            try
            {
                string vk = CountEngine.LightVariantKey(lv) ?? "";
                // A code with no variant key counts as 0 placed rather than matching every unkeyed
                // block.
                if (vk.Length == 0) { return 0; }
                n = CountPlacedOf(vk);
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — a code's placed count is not shown", ex); }
            return n;
        }
        private static string Words(LightVariant lv)
        {
            if (lv == null) { return ""; }
            List<string> parts = new List<string>();
            if (!string.IsNullOrEmpty(lv.Wattage)) { parts.Add(lv.Wattage); }
            if (!string.IsNullOrEmpty(lv.Cct)) { parts.Add(lv.Cct); }
            if (!string.IsNullOrEmpty(lv.Ip)) { parts.Add(lv.Ip); }
            return string.Join("  ·  ", parts.ToArray());
        }

        /// <summary>The visual frame of THIS window (the one skin — CardFrame).</summary>
        private CardFrame CFrame { get { return _cframe ?? (_cframe = new CardFrame(this)); } }

        /// <summary>
        /// True when this sheet is a HARDSCAPE per-door card (project or
        /// variant/placed) and therefore wears the wider card shape. The
        /// library door and every soft review keep the original sheet.
        /// </summary>
        internal bool HardFrame
        {
            get
            {
                // Any of these states returns false before the root check, keeping the original
                // sheet shape.
                if (_soft || _placementMode || Making || _def == null) { return false; }    // kill switch: the original sheet
                if (!RootIs("Hardscape")) { return false; }
                return IsHardVariantCard() || (IsCardMode && _jobTier);
            }
        }

        /// <summary>
        /// The card's door. In card mode it is the library's or a project's
        /// file. Otherwise a card with no placed block behind it is the variant
        /// card, and one with a placed block is the Placed card.
        /// </summary>
        internal HardCardLaw.Door HardDoor
        {
            get
            {
                if (IsCardMode)
                {
                    return _jobTier ? HardCardLaw.Door.Project : HardCardLaw.Door.Library;
                }
                // Card mode is checked first. Outside it, having neither an area nor a placed
                // block is what makes the card the variant card.
                if (_area == null && _thisOne == null) { return HardCardLaw.Door.Variant; }
                return HardCardLaw.Door.Placed;
            }
        }

        /// <summary>The tier each door draws.</summary>
        private CardTier HardTier
        {
            get
            {
                switch (HardDoor)
                {
                    case HardCardLaw.Door.Placed: return CardTier.Placed;
                    case HardCardLaw.Door.Variant: return CardTier.Card;
                    case HardCardLaw.Door.Library: return CardTier.Library;
                    // Project is the fallback for any door not listed above.
                    default: return CardTier.Project;
                }
            }
        }

        // A Hardscape card takes the card's own wider shape.
        private void HardCardSize()
        {
            try
            {
                // The skip conditions match HardFrame's, apart from Making.
                if (_soft || _placementMode || _def == null || !RootIs("Hardscape")) { return; }
                Width = 900;
                Height = 640;
                MinWidth = 900;
                MinHeight = 640;
                // Setting the minimums equal to the size, together with CanMinimize, fixes the
                // card at 900 by 640.
                ResizeMode = ResizeMode.CanMinimize;
            }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the card keeps its sheet size", ex); }
        }
    }
}
