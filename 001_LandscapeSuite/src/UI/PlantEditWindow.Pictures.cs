/*
 * Builds the picture column that explains the chosen field and the right-hand editing form of the
 * plant editor. The picture methods each append a caption, a headline, a drawing or a list of
 * choices, and a closing sentence to PicCol, reading current values through P. RenderRight empties
 * RightCol and rebuilds it for the current screen. A ledger screen, the photo or own screens, or a
 * two-column grid take the column; in the grid, AddRow pairs a label cell with a value cell built
 * by Value. Text boxes write edits back through Set, turn amber and call Live. RenderRight clears
 * _nameNotes, _rowKeys and _touchFig first, because the rows it draws register into them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.UI
{
    public partial class PlantEditWindow : Window
    {
        /// <summary>
        /// Returns null for any id but "wind". For wind it finds the current value among WindScenes
        /// by first entry, ignoring case, and returns that scene's description with its first
        /// letter upper-cased, followed by the fixed sentence. An unmatched or empty value gets the
        /// sentence alone.
        /// </summary>
        string WordMeaning(string id)
        {
            if (id != "wind") return null;
            var a = P("wind");
            foreach (var w in PlantEditLayout.WindScenes)
                if (string.Equals(w[0], a, StringComparison.OrdinalIgnoreCase))
                    return System.String.Concat($"{char.ToUpperInvariant(w[1][0])}{w[1].Substring(1)}. Read by the walks and the schedule.");
            return "Read by the walks and the schedule.";
        }

        /// <summary>
        /// Static tip text per row id; null means the row has no tip. Genus, species and the rename
        /// row share one text.
        /// </summary>
        static string Tip(string id)
        {
            switch (id)
            {
                case "common_name": return "Printed in the schedule beside the botanical name, and on tags that ask for it.";
                case "arabic_name": return "Typed right to left; printed in the Arabic column of the schedule.";
                case "aub_Family": return "The botanical family, such as Araceae or Arecaceae.";
                case "shelf": return "The library shelf it sits on. The water group follows the shelf by rule.";
                case "genus": case RenameRow: case "species": return "The name is the window’s title. Rename… changes Genus and Species together, and every tag that prints it.";
                default: return null;
            }
        }

        /// <summary>Sizes carry the unit, and the picture names it.</summary>
        void PicSizes()
        {
            // Joins a minimum and maximum with an en dash only when both are present and differ;
            // otherwise it gives the maximum, or else the minimum. For example, "3" and "5" give
            // "3 – 5"; "5" and "5" give "5"; "" and "5" give "5"; "3" and "" give "3".
            Func<string, string, string> range = (lo, hi) => lo.Length > 0 && hi.Length > 0 && lo != hi ? lo + " – " + hi
                               : hi.Length > 0 ? hi : lo;
            // Converts the stored size under key into the window's display unit _unit.
            Func<string, string> shown = k => PlantUnits.Show(P(k), k, _unit);
            // Empty for imperial units, otherwise a space and the unit's word, placed after each
            // number.
            var tail = MadeUnits.IsImperial(_unit) ? "" : " " + MadeUnits.WordOf(_unit);
            var h = range(shown("mature_height_min_m"), shown("mature_height_m"));
            var s = range(shown("mature_spread_min_m"), shown("mature_spread_m"));
            PicCol.Children.Add(PicCap("WHAT IT MEANS · LIVE"));
            var said = new System.Collections.Generic.List<string>();
            if (h.Length > 0) said.Add(h + tail + " high");
            if (s.Length > 0) said.Add(s + tail + " wide");
            // With both parts known the headline reads like "2 – 4 m high · 3 m wide"; with
            // neither, it shows the placeholder.
            PicCol.Children.Add(PicHead(said.Count > 0 ? string.Join(" · ", said) : "No full-grown size yet"));
            // NumOr falls back to 0 for unparsed values, and Figure's tree step draws nothing for
            // a height of 0 or less.
            PicCol.Children.Add(Figure(PlantFields.NumOr(P("mature_height_m"), 0),
                PlantFields.NumOr(P("mature_spread_m"), 0), PlantFields.NumOr(P("install_height_m"), 0),
                PlantFields.NumOr(P("install_spread_m"), 0)));
            PicCol.Children.Add(PicSay("The figure redraws as you type. A person 1.8 m beside it; the dashed outline is what you plant."));
        }

        /// <summary>Person, mature, installed, on one scale. Everything is scaled around the person.</summary>
        UIElement Figure(double mh, double mw, double ih, double iw)
        {
            // Fixed 208 by 170 canvas; the line at y 158 is the ground that every shape stands on.
            var cv = new Canvas { Width = 208, Height = 170, Background = B("HnPanel"), ClipToBounds = true };
            cv.Children.Add(new System.Windows.Shapes.Line { X1 = 4, Y1 = 158, X2 = 204, Y2 = 158, Stroke = B("HnEdge2"), StrokeThickness = 1 });
            // The vertical span covers the tallest of the 1.8 m person, the mature height and the
            // installed height. The horizontal span is the 0.9 m gap for the person plus the wider
            // spread.
            var span = Math.Max(1.8, Math.Max(mh, ih));
            var width = 0.9 + Math.Max(mw, iw);
            // Pixels per metre, chosen so the height fits 148 px and the width fits 188 px,
            // whichever is tighter. For mh 6 and mw 4: 148/6 ≈ 24.7 and 188/4.9 ≈ 38.4, so scale ≈
            // 24.7.
            var scale = Math.Min(148d / span, 188d / Math.Max(1, width));
            double x(double m) => 10 + m * scale;    // left edge, metres
            double y(double m) => 158 - m * scale;   // height above ground
            // the person, 1.8 m: it is the scale.
            var pw = 1.8 * scale;
            cv.Children.Add(new System.Windows.Shapes.Ellipse { Width = pw * 0.14, Height = pw * 0.14, Fill = B("HnInk3"),
                Margin = new Thickness(x(0.3) - pw * 0.07, y(1.8), 0, 0) });
            cv.Children.Add(new System.Windows.Shapes.Rectangle { Width = pw * 0.16, Height = pw * 0.84, Fill = B("HnInk3"), RadiusX = 3, RadiusY = 3,
                Margin = new Thickness(x(0.3) - pw * 0.08, 158 - pw * 0.85, 0, 0) });
            const double gap = 0.9;
            // Both plants share one trunk axis, half the wider spread past the 0.9 m gap, so the
            // installed outline sits inside the mature one.
            var cx = x(gap + Math.Max(mw, iw) / 2);
            // Draws one plant of height ph and spread pw2. The crown is 75% of the height and its
            // width is the spread, or 60% of the height when the spread is unknown, at least 6 px.
            // The trunk runs from the ground to the crown's middle. For ph 6, no spread and scale
            // 24.7: the crown is about 89 px wide, the height 148 px, and the trunk top at about y
            // 65.
            Action<double, double, bool> tree = (ph, pw2, dashed) =>
            {
                if (ph <= 0) return;
                var crownW = Math.Max(6, (pw2 > 0 ? pw2 : ph * 0.6) * scale);
                var h = Math.Max(6, ph * scale);
                var cap = h * 0.75;   // a palm's crown of fronds is not a sphere; its spread is
                var trunk = new System.Windows.Shapes.Line { X1 = cx, Y1 = 158, X2 = cx, Y2 = 158 - h + cap * 0.5,
                    Stroke = dashed ? B("HnInk2") : Hex("#A67C52"), StrokeThickness = dashed ? 1 : 2 };
                var crown = new System.Windows.Shapes.Ellipse { Width = crownW, Height = cap,
                    Margin = new Thickness(cx - crownW / 2, 158 - h, 0, 0) };
                if (dashed) { crown.Stroke = B("HnInk"); crown.StrokeThickness = 1;
                    crown.StrokeDashArray = new DoubleCollection { 3, 2 }; trunk.StrokeDashArray = new DoubleCollection { 3, 2 }; }
                else { crown.Fill = Hex("#5E8F52"); crown.Stroke = Hex("#8FBF7A"); crown.StrokeThickness = 1; }
                cv.Children.Add(trunk); cv.Children.Add(crown);
            };
            // The mature plant is drawn filled first and the installed one dashed afterwards, so
            // the dashed outline stays visible on top.
            tree(mh, mw, false); tree(ih, iw, true);
            return new Border { BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1), Child = cv, HorizontalAlignment = HorizontalAlignment.Left };
        }

        /// <summary>
        /// Shows the photo in slot 0 when there is one, then a headline with the current wind value
        /// and one row per wind scene, with the chosen scene highlighted.
        /// </summary>
        void PicWind()
        {
            var v = P("wind");
            PicCol.Children.Add(PicCap("WHAT IT MEANS"));
            if (HasPhoto(0))
            {
                var img = new Image { Stretch = Stretch.UniformToFill, Width = 206, Height = WheelSize,
                    HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8) };
                // A picture that fails to load leaves the image without a source; the empty image
                // is still added.
                try { img.Source = Picture(PathOf(0), 320); } catch { }
                PicCol.Children.Add(img);
            }
            if (v.Length > 0) PicCol.Children.Add(PicHead("Wind · " + v));
            else PicCol.Children.Add(PicHead("Wind · not set"));
            var f = PlantEditLayout.FieldOf("wind");
            int i = 0;
            foreach (var w in PlantEditLayout.WindScenes)
            {
                // Same case-insensitive match as WordMeaning, so the highlighted scene agrees with
                // the meaning text.
                var hot = string.Equals(w[0], v, StringComparison.OrdinalIgnoreCase);
                var b = new System.Windows.Controls.DockPanel { LastChildFill = true };
                var icon = IconOf(f, w[0], 26);
                // When no icon exists, a run of ≈ marks stands in for it, one more mark per scene:
                // the first scene gets one, the third gets three.
                if (icon != null) { System.Windows.Controls.DockPanel.SetDock(icon, Dock.Left); b.Children.Add(icon); }
                else b.Children.Add(new TextBlock { Text = new string('≈', i + 1), Width = 30, FontSize = 12,
                    FontFamily = new FontFamily("Consolas"), Foreground = hot ? Brushes.White : B("HnInk2"), VerticalAlignment = VerticalAlignment.Top });
                var sp = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                sp.Children.Add(new TextBlock { Text = w[0], FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = hot ? Brushes.White : B("HnInk") });
                sp.Children.Add(new TextBlock { Text = w[1], FontSize = 12, Foreground = hot ? Hex("#DCE8F5") : B("HnInk3"), TextWrapping = TextWrapping.Wrap });
                b.Children.Add(sp);
                PicCol.Children.Add(new Border { Margin = new Thickness(0, 0, 0, 3), Padding = new Thickness(6, 3, 6, 3),
                    Background = hot ? B("HnSel") : B("HnKeyCell"), Child = b });
                i++;
            }
            var w2 = PicSay("Read by the walks and the schedule. The picture lights the one you pick.");
            w2.Margin = new Thickness(0, 5, 0, 0);
            PicCol.Children.Add(w2);
        }

        /// <summary>
        /// Serves the sun and water fields. The headline says "Sun" only for key "sun" and "Water"
        /// for any other key, then lists the values that are on. A wrap of tiles follows, one per
        /// word of the field, with every word that is on highlighted.
        /// </summary>
        void PicLevels(string key)
        {
            var f = PlantEditLayout.FieldOf(key);
            var on = OnOf(f);
            PicCol.Children.Add(PicCap("WHAT IT MEANS"));
            PicCol.Children.Add(PicHead((key == "sun" ? "Sun" : "Water") + " · " + (on.Count > 0 ? string.Join(", ", on) : "not set")));
            var wp = new System.Windows.Controls.WrapPanel();
            foreach (var w in WordsOf(f))
            {
                var hot = Has(on, w);
                var cell = new StackPanel { Width = 60 };
                var icon = IconOf(f, w, 24);
                if (icon != null) { icon.HorizontalAlignment = HorizontalAlignment.Center; icon.Margin = new Thickness(0);
                    cell.Children.Add(icon); }
                cell.Children.Add(new TextBlock { Text = w, FontSize = 10, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Foreground = hot ? B("HnSelInk") : B("HnInk3") });
                wp.Children.Add(new Border { Margin = new Thickness(0, 0, 4, 4), Padding = new Thickness(2, 4, 2, 3), CornerRadius = new CornerRadius(3),
                    Background = hot ? B("HnSel") : B("HnPanel"), BorderBrush = hot ? B("HnSelEdge") : B("HnEdge"),
                    BorderThickness = new Thickness(1), Child = cell });
            }
            PicCol.Children.Add(wp);
            PicCol.Children.Add(PicSay("Several may be on: a plant that takes full sun and part shade ticks both."));
        }

        /// <summary>
        /// Parses bloom_months into month numbers and shows the photo in slot 2 when present. A
        /// twelve-cell strip follows, filled with the flower colour for each month in flower.
        /// </summary>
        void PicBloom()
        {
            var months = PlantFields.Months(P("bloom_months"));
            PicCol.Children.Add(PicCap("WHAT IT MEANS"));
            PicCol.Children.Add(PicHead("In flower · " + PlantEditLayout.MonthsWord(months)));
            if (HasPhoto(2))
            {
                var img = new Image { Stretch = Stretch.UniformToFill, Height = 110, Margin = new Thickness(0, 0, 0, 6) };
                try { img.Source = Picture(PathOf(2), 300); } catch { }
                PicCol.Children.Add(img);
            }
            var a = FlowerBrush();   // before the grid is built, so each cell asks the right colour
            var g = new System.Windows.Controls.Primitives.UniformGrid { Columns = 12, Rows = 1, Height = 34 };
            // Invariant month names keep the letters the same whatever the user's culture. Only
            // indexes 0 to 11 are read, and each gives one letter.
            var names = System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.AbbreviatedMonthNames;
            for (int m = 1; m <= 12; m++)
            {
                var sp = new StackPanel();
                // Months are 1-based, so m 1 is January and matches names[0].
                sp.Children.Add(new Border { Height = 15, Margin = new Thickness(1, 0, 1, 2), CornerRadius = new CornerRadius(2),
                    Background = months.Contains(m) ? a : B("HnSunken"), BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1) });
                sp.Children.Add(new TextBlock { Text = names[m - 1].Substring(0, 1), FontSize = 9.5, Foreground = B("HnInk3"), TextAlignment = TextAlignment.Center });
                g.Children.Add(sp);
            }
            PicCol.Children.Add(g);
            PicCol.Children.Add(PicSay("The months take the flower colour. The schedule’s Bloom column and the season views read them."));
        }

        // ---- form ------------------------------------------------------------

        void RenderRight()
        {
            // Clears every structure the rows register into, so no entry from an earlier screen
            // survives the rebuild.
            RightCol.Children.Clear();
            _nameNotes.Clear();
            _touchFig = null;   // rebuilt if the figure is among the rows shown
            var s = Current();
            _rowKeys.Clear();
            var edit = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            // Ledger screens take the whole column and return early, without the More bar or the
            // outer border.
            if (IsLedger(s)) { RenderLedger(s, edit); RightCol.Children.Add(edit); return; }
            if (s.Id == "photos") edit.Children.Add(PhotoScreen());
            else if (s.Id == "own") edit.Children.Add(OwnScreen());
            else
            {
                var grid = Table();
                foreach (var id in RowsFor(s))
                {
                    // Rows for which SizeHeld is true are left out of this grid.
                    if (SizeHeld(id)) continue;
                    if (s.Id == "identity" && !_isNew && !_renaming && id == "species") continue;   // Genus's row is the whole name now
                    // For an existing plant that is not being renamed, the genus row becomes the
                    // combined name row from AddNameRow. While _isNew or _renaming is set, genus
                    // and species come back as ordinary rows.
                    if (s.Id == "identity" && !_isNew && !_renaming && id == "genus") { AddNameRow(grid); continue; }
                    AddRow(grid, id);
                }
                edit.Children.Add(grid);
                // The extra sizes block appears only for plants already saved.
                if (s.Id == "size" && !_isNew)
                    edit.Children.Add(SizesBlock());
            }
            // More returns null when the screen has nothing to offer, and then no bar is added.
            var more = More(s);
            if (more != null) edit.Children.Add(more);
            RightCol.Children.Add(new Border { Margin = new Thickness(0, 0, 0, 8), Child = edit });
        }

        /// <summary>
        /// The label column is fixed at 112 px and the value column takes the rest.
        /// </summary>
        Grid Table() => new Grid
        {
            Margin = new Thickness(0, 0, 0, 6),
            ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(112) }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } }
        };

        /// <summary>
        /// Builds the bar under the form. In basic mode a top-level section shows the AdvancedAdds
        /// text, and there is no bar when that text is empty. In advanced mode a top-level screen
        /// lists its sub-screens, and a sub-screen lists its siblings when its parent has more than
        /// one. Any other case returns null.
        /// </summary>
        UIElement More(PlantEditLayout.Screen scr)
        {
            var bar = new System.Windows.Controls.WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            if (!Advanced && scr.Parent == null && PlantEditLayout.Sections.Contains(scr))
            {
                string add = PlantEditLayout.AdvancedAdds(scr, _door);
                if (add.Length == 0) return null;
                bar.Children.Add(new TextBlock { Text = add, FontSize = 11, Foreground = B("HnInk3"),
                    TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
            }
            else if (Advanced && scr.Parent == null && scr.Subs != null && scr.Subs.Length > 0)
            {
                bar.Children.Add(MoreText("More on " + scr.Name + ":"));
                foreach (var sub in scr.Subs) bar.Children.Add(SubButton(sub));
            }
            else if (Advanced && scr.Parent != null && scr.Parent.Subs.Length > 1)
            {
                bar.Children.Add(MoreText("Also under " + scr.Parent.Name + ":"));
                foreach (var sub in scr.Parent.Subs) if (sub.Id != scr.Id) bar.Children.Add(SubButton(sub));
            }
            else return null;
            return new Border { BorderBrush = B("HnEdge"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(8, 6, 8, 7), Child = bar };
        }

        TextBlock MoreText(string t) => new TextBlock { Text = t, FontSize = 11, Foreground = B("HnInk3"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };

        Button SubButton(PlantEditLayout.Screen g)
        {
            // The id is copied to a local so the button's action goes to this screen.
            var id = g.Id;
            var b = Small(g.Name + " · " + ScreenCountText(g, false) + " ›", () => Go(id, false));
            b.Margin = new Thickness(0, 2, 6, 2);
            return b;
        }

        void AddRow(Grid g, string id)
        {
            // The new row's index is the current row count, so rows stack in call order.
            int r = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // A row is hot while its picker or custom panel is open, or while it is the lit row.
            bool hot = _picker == id || CustOpen(id) || _lit == id;

            var lbl = new StackPanel();
            lbl.Children.Add(new TextBlock { Text = PlantEditLayout.LabelOf(id), FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Foreground = hot ? B("HnSelInk") : B("HnInk2"), VerticalAlignment = VerticalAlignment.Top });
            if (id == "wind" && _sec == "grow")
                lbl.Children.Add(new TextBlock { Text = "moved here", FontSize = 10.5, Foreground = B("HnLit") });
            var over = new Grid();
            over.Children.Add(new Border { Padding = new Thickness(6, 6, 6, 4), Child = lbl });
            // A 3 px stripe down the label's left edge. It is amber when the row changed, the lit
            // colour when the row is only hot, and collapsed otherwise.
            over.Children.Add(new System.Windows.Shapes.Rectangle { Width = 3, HorizontalAlignment = HorizontalAlignment.Left,
                Fill = RowChanged(id) ? B("HnAmber") : B("HnLit"),
                Visibility = hot || RowChanged(id) ? Visibility.Visible : Visibility.Collapsed });
            var cell = new Border { Background = hot ? B("HnRowHot") : Brushes.Transparent, BorderBrush = B("HnRowLine"),
                BorderThickness = new Thickness(0, 0, 0, 1), Child = over };
            var valCell = new StackPanel();
            UIElement below = null;
            // A throwing row is logged and replaced by a note, so one bad field does not stop the
            // rest of the form from drawing.
            try { below = Value(id, valCell); }
            catch (Exception ex) { Core.Fault.Note("PlantEditWindow — the row " + id, ex); valCell.Children.Add(Note("This row could not be drawn: " + ex.Message, "bad")); }
            var ac = new Border { Background = hot ? B("HnRowHot") : Brushes.Transparent, BorderBrush = B("HnRowLine"),
                BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 5, 6, 5),
                MinHeight = 30, Child = valCell };
            Grid.SetRow(cell, r); Grid.SetColumn(cell, 0);
            Grid.SetRow(ac, r); Grid.SetColumn(ac, 1);
            // The month row moves its value below the label and spans both columns. r is advanced
            // so that a below element lands after it: from 4 rows, the label takes row 4, the
            // value row 5, and a below element row 6.
            if (id == "bloom_months")
            {   // twelve cells need the width
                cell.BorderThickness = new Thickness(0);
                Grid.SetColumnSpan(cell, 2);
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(ac, r + 1); Grid.SetColumn(ac, 0); Grid.SetColumnSpan(ac, 2);
                ac.Padding = new Thickness(6, 0, 6, 6);
                r++;
            }
            g.Children.Add(cell); g.Children.Add(ac);
            // A changed row's label turns amber, overriding the hot colour set above.
            if (RowChanged(id)) ((TextBlock)lbl.Children[0]).Foreground = B("HnAmber");
            // Keeps the label cell under the row id; RenderRight clears this map before every
            // rebuild.
            _rowKeys[id] = cell;
            var rid = id;
            // Preview events fire before the inner control handles the click or focus, so tabbing
            // or clicking anywhere in either cell lights the row.
            foreach (UIElement e in new UIElement[] { cell, ac })
            {
                e.PreviewGotKeyboardFocus += (s, a) => LightRow(rid);
                e.PreviewMouseLeftButtonDown += (s, a) => LightRow(rid);
            }
            // An element returned by Value, such as the shelf, pick or water rows give, gets its
            // own full-width row beneath.
            if (below != null) { g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(below, r + 1); Grid.SetColumn(below, 0); Grid.SetColumnSpan(below, 2); g.Children.Add(below); }
        }

        UIElement Value(string id, StackPanel cell)
        {
            // The e: rows and the shelf row are handled before the field's control kind is looked
            // up.
            switch (id)
            {
                case "e:shelf":
                    cell.Children.Add(EssShelves()); return null;
                case "e:name":
                    cell.Children.Add(NameNote("ess")); return null;
                case "e:photo":
                    cell.Children.Add(EssPhotoLine()); return null;
                case "shelf":
                    return ShelfRow(cell);
            }
            var c = PlantEditLayout.ControlOf(id);
            var field = PlantEditLayout.FieldOf(id);
            // Wind is drawn by WindRow whatever its control kind, as long as its field exists.
            if (id == "wind" && field != null) { cell.Children.Add(WindRow(field)); return null; }
            switch (c)
            {
                case PlantEditControl.Range:
                    RangeRow(id, cell); break;
                case PlantEditControl.Text:
                    cell.Children.Add(WithHint(Box(id), PlantEditLayout.EmptyHint(id)));
                    // The name note appears under species only on the identity section and not
                    // when _job is set.
                    if (id == "species" && _sec == "identity" && !_job) cell.Children.Add(NameNote("identity"));
                    break;
                case PlantEditControl.Prose:
                    cell.Children.Add(WithHint(Box(id), PlantEditLayout.EmptyHint(id))); break;
                case PlantEditControl.Num:
                    NumRow(id, cell); break;
                case PlantEditControl.Months:
                    cell.Children.Add(Months());
                    cell.Children.Add(Note(PlantEditLayout.MonthsWord(PlantFields.Months(P("bloom_months"))))); break;
                case PlantEditControl.Seg: case PlantEditControl.Pills: case PlantEditControl.Tiles:
                    {
                        var ctl = new System.Windows.Controls.WrapPanel();
                        ctl.Children.Add(Inline(field, c));
                        // The "Yours" tag marks a value changed in this window or one for which
                        // Differs holds; it is left off when _job is set.
                        if (_changed.Contains(id) || Differs(id))
                        {
                            if (!_job)
                                ctl.Children.Add(StateTag("Yours", "stamp"));
                        }
                        cell.Children.Add(ctl);
                        break;
                    }
                case PlantEditControl.Pick:
                    // Pick and water rows return their below element here, so they skip the
                    // library line added at the end.
                    return PickRow(field, cell);
                case PlantEditControl.WaterGroup:
                    return WaterRow(field, cell);
                default:
                    // Control kinds not listed show a dash.
                    cell.Children.Add(Note("—")); break;
            }
            var lib = LibLine(id);
            if (lib != null) cell.Children.Add(lib);
            return null;
        }

        /// <summary>One text box for a row.</summary>
        TextBox Box(string key)
        {
            var f = PlantEditLayout.FieldOf(key);
            bool tall = PlantEditLayout.TwoLines(key);
            var tb = new TextBox { Style = (Style)FindResource("PeBox") };
            // The text is set before the TextChanged handler is attached, so filling the box does
            // not count as an edit.
            tb.Text = Shown(key, f);   // for the unit the window opened in
            if (key == "code") { tb.FontFamily = new FontFamily("Consolas"); tb.FontSize = 12.5; }
            if (key == "arabic_name") { tb.FlowDirection = System.Windows.FlowDirection.RightToLeft; tb.FontSize = 13; }
            // Tall boxes accept returns and wrap, and grow from 40 px up to WheelSize before they
            // scroll.
            if (tall) { tb.AcceptsReturn = true; tb.TextWrapping = TextWrapping.Wrap; tb.MinHeight = 40; tb.MaxHeight = WheelSize;
                tb.VerticalContentAlignment = VerticalAlignment.Top; tb.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                tb.Padding = new Thickness(5, 3, 5, 3); }
            Amber(tb, _changed.Contains(key) || Differs(key));
            AutomationName(tb, PlantEditLayout.LabelOf(key));
            tb.TextChanged += (s, a) =>
            {
                var val = tb.Text ?? "";
                // Text equal to the shown value after trimming is not an edit, so reformatting or
                // stray spaces leave the row unmarked. Sizes go back through PlantUnits.Store from
                // the display unit into the stored form.
                if (string.Equals(val.Trim(), Shown(key, f), StringComparison.Ordinal)) return;
                Set(key, PlantUnits.IsSize(key) ? PlantUnits.Store(val, key, _unit) : val);
                Amber(tb, true);
                Live();
            };
            // Registered under "box:" and the key so focus can later return to this box.
            _focus["box:" + key] = tb;
            return tb;
        }

        /// <summary>Numbers are shown the way the picker shows them, and sizes in the unit the window opened in.</summary>
        string Shown(string key, PlantFields.Field f)
        {
            // Sizes come out in the window's unit and other number fields through NumText; text
            // fields, and keys with no field, show the stored value unchanged.
            if (PlantUnits.IsSize(key)) return PlantUnits.Show(P(key), key, _unit);
            if (f == null || f.Kind != PlantFields.Kind.Num) return P(key);
            return PlantFields.NumText(P(key));
        }

        void Amber(Control c, bool changed)
        {
            // Border and text change together, so a changed box reads amber whether or not it has
            // focus.
            c.BorderBrush = changed ? B("HnAmber") : B("HnEdge2");
            c.Foreground = changed ? B("HnAmber") : B("HnInk");
        }

        static void AutomationName(UIElement e, string name)
        {
            // A null label becomes an empty name for screen readers.
            AutomationProperties.SetName(e, name ?? "");
        }

        /// <summary>The placeholder, painted over an empty box. TextBox draws nothing of its own.</summary>
        Grid WithHint(TextBox tb, string hint)
        {
            // The hint sits in the same grid cell as the box, layered above it.
            var g = new Grid { Children = { tb } };
            // The hint ignores hit tests, so clicks reach the box beneath. It sits on the right
            // for right-aligned boxes.
            var h = new TextBlock { Text = hint, FontSize = 11.5, FontStyle = FontStyles.Italic, Foreground = B("HnInkOff"),
                IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = tb.TextAlignment == TextAlignment.Right ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Margin = new Thickness(6, 0, 6, 0) };
            // The hint shows only while the box is empty. It is checked once now and again on
            // every text change.
            Action paint = () => h.Visibility = string.IsNullOrEmpty(tb.Text) ? Visibility.Visible : Visibility.Collapsed;
            tb.TextChanged += (s, a) => paint();
            paint();
            g.Children.Add(h);
            return g;
        }
    }
}
