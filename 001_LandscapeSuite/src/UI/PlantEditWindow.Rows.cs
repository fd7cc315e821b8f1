/*
 * Builds the rows of the plant edit window: number boxes with their unit, state tag and note;
 * range boxes whose typed text is parsed back into minimum, maximum and word properties; and
 * option controls (segments, tiles, pills, colour chips and a wind picker) for word-list fields.
 * Option rows read the plant's lit words once through OnOf into the _on and _words caches. Toggle
 * edits that cached list and writes it back through Set. Each click then calls Render(false) to
 * rebuild the window, and FocusSoon with a key that the rebuilt control registers in _focus, so
 * keyboard focus lands on its new copy. _picker holds the key of the one field whose picker is
 * open, _changed holds the keys edited this session and drives the amber marking, and _rangeText
 * keeps typed range text across rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Text.RegularExpressions;
using LandscapeSuite.Core;
using static LandscapeSuite.Core.PlantEditLayout;

namespace LandscapeSuite.UI
{
    public partial class PlantEditWindow
    {
        // One number: the box, and what it is in.
        private void NumRow(string key, StackPanel cell)
        {
            // The pot-size key and the density key get their own hints and notes; every other key
            // gets a plain box with the generic note.
            bool isPot = key == PotSize.Key;
            bool isDensity = key == "spacing_per_m2";
            // Only the density row can be in touching mode, and then tb stays null, so every later
            // step that reads tb sits behind !touching.
            bool touching = isDensity && PlantDensity.IsTouching(P("spacing_mode"));

            var row = new StackPanel { Orientation = Orientation.Horizontal };
            TextBox tb = null;
            if (!touching)
            {
                tb = Box(key);
                tb.Width = 80;
                tb.TextAlignment = TextAlignment.Right;
            }

            string unit = UnitOf(key, _unit);
            if (touching)
            {
                // Kept in a field so PaintTouch can refresh the figure later without rebuilding
                // the row; each touching build replaces it with the new TextBlock.
                _touchFig = new TextBlock
                {
                    FontSize = 11.5, FontStyle = FontStyles.Italic, Foreground = B("HnInkOff"),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                var fig = new Border
                {
                    MinWidth = 80, Height = 22, Padding = new Thickness(7, 0, 8, 0),
                    Background = B("HnSunken"), BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1),
                    Child = _touchFig,
                };
                AutomationName(fig, "Plants per m² From the Crown");
                row.Children.Add(fig);
                // Fills the figure now, right after the field points at the new TextBlock.
                PaintTouch();
            }
            else
            {
                // The cast gives the nested conditional a single type across WithHint's result and
                // the bare TextBox.
                row.Children.Add(isPot ? WithHint(tb, PotHint(_unit))
                    : isDensity ? (UIElement)WithHint(tb, "e.g. 4") : tb);
                row.Children.Add(new TextBlock
                {
                    Text = unit, FontSize = 11, Foreground = B("HnInk3"),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0),
                });
            }

            if (isDensity)
            {
                // The mode switch sits on the density row in both modes, so either mode can be
                // left from the same place.
                row.Children.Add(SpacingSwitch(touching));   // one choice, two names for it
            }

            if (!touching)
            {
                // Only the Border's child is replaced on each paint, so the tag keeps its slot in
                // the row.
                var tagHost = new Border { VerticalAlignment = VerticalAlignment.Center };   // swapped as the text changes
                Action paint = () =>
                {
                    // Text of only spaces counts as empty: "  " trims to length 0 and paints
                    // "Yours to Fill" with the dashed "yours" kind.
                    bool yours = (tb.Text ?? "").Trim().Length > 0;
                    tagHost.Child = StateTag(yours ? "Yours" : "Yours to Fill", yours ? "stamp" : "yours");
                };
                tb.TextChanged += (s, e) => paint();   // a hand-fill paints the tag live, not only on a re-render
                paint();
                row.Children.Add(tagHost);
            }
            cell.Children.Add(row);
            // Three notes: pot size gets the unit-aware pot note, density gets one of two notes by
            // mode, and every other key gets the generic line.
            cell.Children.Add(Note(isPot ? PotNote(_unit) : isDensity
                ? (touching
                    ? "Crowns just meet at the installation spread, else the mature spread. The count is what fits."
                    : "How many you plant per square metre: a bed drawn as plants, a fill and the schedule count by it.")
                : "What you specify for planting."));
        }

        // The figure box of the planting pair, repainted while it stands
        private void PaintTouch()
        {
            // Stays null until a touching density row has been built, so there is nothing to paint
            // before then.
            if (_touchFig == null)
            {
                return;
            }
            // A throw from TouchingFigure is logged through Fault.Note, and the figure keeps
            // whatever text it had.
            try { _touchFig.Text = LandscapeSuite.Core.PlantEditLayout.TouchingFigure(_props); }
            catch (Exception ex) { Fault.Note("PlantEditWindow — the crown's figure", ex); }
        }

        // Planting detail by number, or by the crown's spread? — the one row of Planting
        // Detail that asks a question rather than a number. A two-option segmented
        // control, because switching is always one click and the other way one click
        // back. Only the spacing MODE is stored.
        private UIElement SpacingSwitch(bool touching)
        {
            var pair = new StackPanel { Orientation = Orientation.Horizontal,
                Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            for (int n = 0; n < SpacingWords.Length; n++)
            {
                // The for-loop variable n is one variable shared by every iteration, so each click
                // handler needs its own copy to remember which option it belongs to.
                int idx = n;
                // Option 1 is lit exactly when touching; for example, touching = false lights n =
                // 0 and leaves n = 1 off.
                bool on = (n == 1) == touching;
                var opt = new Button { Style = (Style)FindResource("PeSeg"), Content = SpacingWords[n],
                    Tag = "opt|spacing_mode|" + n };
                // Each option after the first overlaps its left neighbour by one pixel so the
                // borders merge, and the lit one is raised so its edge shows over the seam.
                opt.Margin = new Thickness(n == 0 ? 0 : -1, 0, 0, 0);
                if (on) Panel.SetZIndex(opt, 1);
                opt.Background = on ? B("HnSel") : B("HnSunken");
                opt.BorderBrush = on ? B("HnSelEdge") : B("HnEdge2");
                opt.Foreground = on ? B("HnSelInk") : B("HnInk2");
                AutomationName(opt, SpacingWords[n]);
                System.Windows.Automation.AutomationProperties.SetItemStatus(opt, on ? "on" : "off");
                opt.Click += (s, e) =>
                {
                    try
                    {
                        // Index 1 stores "touching" and index 0 stores the empty string. A click
                        // on the option that is already in force matches case-insensitively and
                        // returns without writing or rebuilding.
                        string mode = idx == 1 ? "touching" : "";
                        if (string.Equals(P("spacing_mode"), mode, StringComparison.OrdinalIgnoreCase)) return;
                        Set("spacing_mode", mode);
                        // Rebuilding creates new buttons, so FocusSoon names the tag key that the
                        // new button registers at the end of this loop.
                        Render(false);
                        FocusSoon("opt|spacing_mode|" + idx);
                    }
                    catch (Exception ex) { Fault.Note("PlantEditWindow — By Number · Touching", ex); }
                };
                // Keyed the same way as the Tag, which lets FocusSoon find this option after a
                // rebuild.
                _focus["opt|spacing_mode|" + n] = opt;
                pair.Children.Add(opt);
            }
            return pair;
        }

        // The state tag of an editor row: an amber outline when the mark is someone's
        // own word, the rule's colour when the rule made it, a dashed outline when it
        // is still to fill.
        private UIElement StateTag(string text, string kind)
        {
            // "stamp" gives amber and "byrule" the OK colour; any other kind, "yours" included,
            // gets neutral ink on a grey outline.
            var tl = new TextBlock { Text = text, FontSize = 10, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 6, 1),
                Foreground = kind == "stamp" ? B("HnAmber") : kind == "byrule" ? B("HnOk") : B("HnInk2") };
            // The rectangle and text share the grid's one cell, so the outline stretches to the
            // text. A height of 16 with radius 8 makes fully rounded ends.
            var g = new Grid { Height = 16, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            var rect = new Rectangle { RadiusX = 8, RadiusY = 8, StrokeThickness = 1,
                Stroke = kind == "stamp" ? B("HnAmber") : kind == "byrule" ? B("HnOk") : Hex("#777777") };
            // Only "yours" is dashed: 3 on and 2 off, in units of stroke thickness.
            if (kind == "yours") rect.StrokeDashArray = new DoubleCollection { 3, 2 };
            g.Children.Add(rect);
            g.Children.Add(tl);
            return g;
        }

        // The range's text while the plant stands: what the plant says until the
        // box is touched, then what was typed.
        private string RangeBoxText(string id)
        {
            // Once a hand has typed in the box, the held text wins. Otherwise the text is
            // formatted afresh from the plant's values, with an empty word where the range has no
            // word key.
            if (_rangeText.TryGetValue(id, out var held)) return held;
            // Each RangeKeys entry holds the minimum key, the maximum key, and the word key or
            // null.
            var k = RangeKeys[id];
            return RangeText(P(k[0]), P(k[1]), k[2] == null ? "" : P(k[2]), _unit);
        }

        // The range as it stood when the box was opened — what the change is judged against.
        private PlantEditLayout.Range OpenedRange(string id)
        {
            var k = RangeKeys[id];
            // Built from the Opened values of the same three keys, with an empty word when the
            // range has none.
            return new PlantEditLayout.Range(Opened(k[0]), Opened(k[1]),
                k[2] == null ? "" : Opened(k[2]));
        }

        private void RangeRow(string id, StackPanel cell)
        {
            var k = RangeKeys[id];
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            // Its text comes from RangeBoxText, so a rebuild shows what was typed rather than a
            // reformatted range.
            var tb = new TextBox { Style = (Style)FindResource("PeBox"), Width = 150, Text = RangeBoxText(id) };
            // Amber when any of the range's non-null keys was edited this session or Differs
            // reports it.
            Amber(tb, k.Any(x => x != null && (_changed.Contains(x) || Differs(x))));
            AutomationName(tb, LabelOf(id));
            row.Children.Add(tb);
            row.Children.Add(new TextBlock { Text = UnitOf(id, _unit), FontSize = 11, Foreground = B("HnInk3"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) });
            cell.Children.Add(row);

            // The note under the range; a rooting depth that does not read shows as bad.
            var note = Note(RangeNote(id, tb.Text, _unit),
                id == "root" && !RootDepthOk(tb.Text, _unit) ? "bad" : null);
            cell.Children.Add(note);

            tb.TextChanged += (s, e) =>
            {
                string text = tb.Text ?? "";
                // Comparing trimmed text means a difference only in outer spaces is not stored or
                // marked as changed.
                if (string.Equals(text.Trim(), RangeBoxText(id).Trim(), StringComparison.Ordinal)) return;  // a clean re-render, not a hand
                _rangeText[id] = text;
                // WriteRange parses the typed text against the opened range and gives back Min,
                // Max and Word.
                var typed = WriteRange(OpenedRange(id), text, _unit);
                // A rooting depth typed as a word clears both numbers. In this branch no word key
                // is written.
                if (id == "root" && typed.Word.Length > 0)
                {
                    _props[k[0]] = "";
                    _props[k[1]] = "";
                }
                else
                {
                    _props[k[0]] = typed.Min;
                    _props[k[1]] = typed.Max;
                    if (k[2] != null) _props[k[2]] = typed.Word;
                }
                // Every key of the range is marked changed, even one whose value came out the
                // same.
                foreach (var x in k) if (x != null) _changed.Add(x);
                _msg = null;                   // a reset banner is no longer true once the range is written back
                Amber(tb, true);
                // The note and its colour are updated in place rather than by a rebuild, so the
                // box keeps focus and caret while typing.
                note.Text = RangeNote(id, text, _unit);
                note.Foreground = id == "root" && !RootDepthOk(text, _unit) ? B("HnDelta") : B("HnInk3");
                Live();
            };
            // Registered under "box:" plus the range id so a rebuild can return focus here.
            _focus["box:" + id] = tb;
        }

        // The words lit for a field, read once from the plant, then kept.
        private List<string> OnOf(PlantFields.Field f)
        {
            // The first call parses the plant's stored text against the field's vocabulary. Later
            // calls return the same list instance, so the edits Toggle makes to it are what later
            // renders read.
            if (!_on.TryGetValue(f.Key, out var on))
            {
                var vocab = VocabOf(f);
                on = SplitWords(P(f.Key), vocab);
                _on[f.Key] = on;
                // The field's word list is computed alongside from the vocabulary and the lit
                // words. WordsOf below depends on this having run, which is why it calls OnOf
                // first.
                _words[f.Key] = PlantEditLayout.WordsOf(vocab, on);
            }
            return on;
        }
        private List<string> WordsOf(PlantFields.Field f) { OnOf(f); return _words[f.Key]; }
        /// <summary>
        /// Matching ignores case, so "Sun" and "sun" count as the same word.
        /// </summary>
        private static bool Has(List<string> list, string w) =>
            list.Any(x => string.Equals(x, w, StringComparison.OrdinalIgnoreCase));

        private void Toggle(PlantFields.Field f, string w)
        {
            var on = OnOf(f);
            // Removal drops every case variant; for example, with ["Sun", "sun"] lit, toggling
            // "SUN" empties the list.
            if (Has(on, w)) on.RemoveAll(x => string.Equals(x, w, StringComparison.OrdinalIgnoreCase));
            else
            {
                // A single-pick field is cleared before the add, so at most one word stays lit.
                if (!MultiOf(f)) on.Clear();           // single pick
                on.Add(w);
            }
            // The lit list is joined with the field's word list and stored under the field's key
            // through Set.
            Set(f.Key, JoinWords(WordsOf(f), on));
        }

        private UIElement Inline(PlantFields.Field f, PlantEditControl ctl)
        {
            var words = WordsOf(f);
            var on = OnOf(f);
            // Seg fields build segments. Tiles fields build tiles, and any other control builds
            // pills, each option keeping its index for the focus key.
            if (ctl == PlantEditControl.Seg)
            {
                var bar = new WrapPanel();
                for (int i = 0; i < words.Count; i++)
                    bar.Children.Add(Option(f, words[i], i, Has(on, words[i]), "seg"));
                return bar;
            }
            var sw = new WrapPanel();
            for (int i = 0; i < words.Count; i++)
                sw.Children.Add(Option(f, words[i], i, Has(on, words[i]),
                    ctl == PlantEditControl.Tiles ? "tile" : "pill"));
            return sw;
        }

        // One option of a field: a segment, a tile with its picture and word, or a pill.
        private Button Option(PlantFields.Field f, string w, int i, bool on, string look)
        {
            // The Tag "opt|key|index" is the same string the option registers in _focus, so a
            // click can refocus this option after the rebuild.
            var b = new Button { Tag = "opt|" + f.Key + "|" + i };
            AutomationName(b, w);
            if (look == "seg")
            {
                b.Style = (Style)FindResource("PeSeg");
                b.Content = w;
                b.Margin = new Thickness(i == 0 ? 0 : -1, 0, 0, 0);  // overlap one pixel so borders merge
                if (on) Panel.SetZIndex(b, 1);                       // the lit side stands over its seam
            }
            else if (look == "tile")
            {
                b.Style = (Style)FindResource("PeTile");
                b.Margin = new Thickness(0, 0, 3, 3);
                var st = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
                var icon = IconOf(f, w, 24);
                if (icon != null)
                {
                    // The tile's picture drops IconOf's right margin and is capped in width to fit
                    // the tile.
                    icon.Margin = new Thickness(0); icon.MaxWidth = 54;
                    st.Children.Add(icon);
                }
                else
                    st.Children.Add(new TextBlock
                    {
                        Text = "—", Height = 30, FontSize = 10, Foreground = B("HnInkOff"),
                        HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(0, 8, 0, 0),
                    });
                // Only the visible word is shortened: " compound" and similar spellings are cut
                // case-insensitively, so "Acid compound" shows as "Acid". The tooltip keeps the
                // full word.
                st.Children.Add(new TextBlock
                {
                    Text = Regex.Replace(w, " comp[ou]+nd", "", RegexOptions.IgnoreCase), FontSize = 10.5, TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap, MaxWidth = 56, Margin = new Thickness(0, 2, 0, 0), LineHeight = 12,
                    Foreground = on ? B("HnSelInk") : B("HnInk2"),
                });
                b.Content = st;
                // The tooltip shows the whole word.
                b.ToolTip = w;
            }
            else
            {
                // Pills: the word, behind a swatch where the field is a colour.
                bool own = f.Kind == PlantFields.Kind.Colours && PlantOwnColour.Is(w);
                // A colour that is the row's own gets the dashed style instead of the plain one.
                b.Style = (Style)FindResource(own ? "PeOptDash" : "PeOpt");
                b.Margin = new Thickness(0, 0, 4, 4);
                var cell = new StackPanel { Orientation = Orientation.Horizontal };
                if (f.Kind == PlantFields.Kind.Colours)
                {
                    // No swatch is added when the colour has no known hex, but the colour padding
                    // still applies.
                    var sw3 = Swatch(f, w, 11);
                    if (sw3 != null) cell.Children.Add(sw3);
                    b.Padding = new Thickness(6, 2, 9, 2);
                }
                if (own)
                {
                    AutomationName(b, PlantOwnColour.NameOf(w));     // the own colour's name speaks instead of its stored form
                    b.ToolTip = "Yours, on this row of this plant only";
                }
                cell.Children.Add(new TextBlock
                {
                    Text = own ? PlantOwnColour.NameOf(w) : w, VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = look == "list" ? TextWrapping.Wrap : TextWrapping.NoWrap,
                });
                b.Content = cell;
            }
            // These are local values, so in WPF they take precedence over the same properties set
            // by the style chosen above.
            b.Background = on ? B("HnSel") : B("HnSunken");
            b.BorderBrush = on ? B("HnSelEdge") : B("HnEdge2");
            b.Foreground = on ? B("HnSelInk") : B("HnInk2");
            // Screen readers hear the lit state as "on" or "off".
            System.Windows.Automation.AutomationProperties.SetItemStatus(b, on ? "on" : "off");
            string word = w; int idx = i;
            b.Click += (s, e) =>
            {
                Toggle(f, word);
                // For a single-pick field whose picker is open, a pick closes the picker and sends
                // focus back to the change control. Otherwise focus returns to the same option, by
                // its index, in the rebuilt row.
                if (_picker == f.Key && !MultiOf(f)) { _picker = null; Render(false); FocusSoon("chg:" + f.Key); }
                else { Render(false); FocusSoon("opt|" + f.Key + "|" + idx); }
            };
            _focus["opt|" + f.Key + "|" + i] = b;
            return b;
        }

        // The purpose-drawn picture of a word, where the word has one.
        private Image IconOf(PlantFields.Field f, string word, double height)
        {
            // Only Icons fields have pictures. The "sun" group is looked up under "light", the
            // "form" group under "type", and every other group under its own name.
            if (f == null || f.Kind != PlantFields.Kind.Icons) return null;
            string name = PlantIcons.NameFor(f.IconGroup, word);
            string sub = f.IconGroup == "sun" ? "light" : f.IconGroup == "form" ? "type" : f.IconGroup;
            var src = name == null ? null : PlantIcons.Get(sub, name);
            if (src == null) return null;
            var img = new Image { Source = src, Height = height, Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center };
            // High-quality scaling smooths the icons when they are drawn down to the requested
            // height.
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            return img;
        }

        // The swatch of a Colours value — stem or foliage.
        private UIElement Swatch(PlantFields.Field f, string word, double size)
        {
            if (f == null || f.Kind != PlantFields.Kind.Colours) return null;
            // A word with no hex for its colour kind gets no swatch.
            string hex = PlantOwnColour.HexOf(f.ColourKind, word);
            if (hex == null) return null;
            return new Ellipse { Width = size, Height = size, Fill = Hex(hex), Stroke = Hex("#111111"),
                StrokeThickness = 1, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center };
        }

        // An answer as a chip: the picture behind the word where the field has one,
        // else the swatch.
        private Border Answer(PlantFields.Field f, string w, bool amber)
        {
            var cell = new StackPanel { Orientation = Orientation.Horizontal };
            // A picture is preferred and the swatch is the fallback; when both are null, the chip
            // is only text.
            var icon = IconOf(f, w, 16) ?? Swatch(f, w, 11);
            if (icon != null) cell.Children.Add(icon);
            cell.Children.Add(new TextBlock { Text = PlantOwnColour.NameOf(w), FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center, Foreground = amber ? B("HnAmber") : B("HnSelInk") });
            return new Border { Height = 22, Padding = new Thickness(6, 0, 9, 0), Margin = new Thickness(0, 0, 5, 2),
                CornerRadius = new CornerRadius(2),
                Background = amber ? Hex("#3A3325") : Hex("#2B3B4E"), BorderBrush = amber ? B("HnAmber") : Hex("#3F5F82"),
                BorderThickness = new Thickness(1), Child = cell, VerticalAlignment = VerticalAlignment.Center };
        }

        // Wind is one of three: a closed face, and a bar of options when opened.
        private UIElement WindRow(PlantFields.Field f)
        {
            var on = OnOf(f);
            // Wind is single-pick, so the first lit word is the choice; none lit shows "Not set".
            string cur = on.Count > 0 ? on[0] : "";
            // _picker holds one key, so opening this picker closes any other field's picker on the
            // next render.
            bool open = _picker == f.Key;
            bool amber = _changed.Contains(f.Key);
            var wrap = new StackPanel();
            // The closed face is the chosen icon with the word behind it.
            var face = new Button { Style = (Style)FindResource("PeSeg"), Height = 30, Padding = new Thickness(8, 0, 8, 0),
                HorizontalAlignment = HorizontalAlignment.Left, BorderBrush = amber ? B("HnAmber") : B("HnPicEdge") };
            var faceCell = new StackPanel { Orientation = Orientation.Horizontal };
            var chosen = IconOf(f, cur, 18);
            if (chosen != null) faceCell.Children.Add(chosen);
            faceCell.Children.Add(new TextBlock { Text = cur.Length > 0 ? cur : "Not set", FontSize = 12,
                FontWeight = FontWeights.SemiBold, Foreground = B("HnSelInk"), VerticalAlignment = VerticalAlignment.Center });
            faceCell.Children.Add(new TextBlock { Text = open ? "▲ Close" : "▼ Change", FontSize = 11, Foreground = B("HnLit"),
                Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            face.Content = faceCell;
            AutomationName(face, "Wind");
            // open is the value at build time. A click on an open face sets _picker to null and
            // focuses the face; a click on a closed face opens it and focuses the first option,
            // which registers under "pk:".
            face.Click += (s, e) => { _picker = open ? null : f.Key; Render(false); FocusSoon(_picker == null ? "chg:" + f.Key : "pk:" + f.Key); };
            _focus["chg:" + f.Key] = face;    // Tab reaches the row's open-close
            wrap.Children.Add(face);
            // A closed row is just the face.
            if (!open) return wrap;

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = "Wind · one of three", FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = B("HnLitInk"), Margin = new Thickness(0, 0, 0, 5) });
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            int n = 0;
            foreach (var w2 in WordsOf(f))
            {
                string word = w2;                                            // captured per option
                bool isOn = Has(on, w2);
                // Each option carries an "opt|key|index" tag, and its lit state sets its
                // background and border.
                var opt = new Button { Style = (Style)FindResource("PeSeg"), Width = 88, Height = 56,
                    Margin = new Thickness(0, 0, 4, 0), Tag = "opt|" + f.Key + "|" + n,
                    Background = isOn ? B("HnSel") : B("HnSunken"), BorderBrush = isOn ? B("HnLit") : B("HnPicEdge") };
                var cell = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
                var icon = IconOf(f, w2, 22);
                if (icon != null)
                {
                    icon.HorizontalAlignment = HorizontalAlignment.Center;
                    icon.Margin = new Thickness(0);
                    cell.Children.Add(icon);
                }
                cell.Children.Add(new TextBlock { Text = w2, FontSize = 11, Foreground = isOn ? B("HnSelInk") : B("HnInk"),
                    HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 3, 0, 0) });
                opt.Content = cell;
                AutomationName(opt, w2);
                // Clicking the option already lit does not toggle it off, so the picker cannot
                // clear the wind. Any pick closes the picker.
                opt.Click += (s, e) => { if (!Has(OnOf(f), word)) Toggle(f, word); _picker = null;
                    Render(false); FocusSoon("chg:" + f.Key); };   // picked, and the bar closes — focus steps to the key
                // Only the first option is registered, as the target when the picker opens.
                if (n == 0) _focus["pk:" + f.Key] = opt;   // the picker's first option from the row's change button
                row.Children.Add(opt);
                n++;
            }
            panel.Children.Add(row);
            panel.Children.Add(new TextBlock { Text = "A click picks it and closes · Esc closes · the walks and the schedule read the word",
                FontSize = 11, Foreground = B("HnInk3"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0) });
            wrap.Children.Add(new Border { Background = B("HnKeyCell"), BorderBrush = B("HnSelEdge"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3), Padding = new Thickness(6), Margin = new Thickness(0, 5, 0, 0), Child = panel });
            return wrap;
        }

        // A set answer as a tile: its picture above its word across a fixed box.
        private UIElement AnswerTile(PlantFields.Field f, string w, bool amber)
        {
            var col = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            var icon = IconOf(f, w, 22);
            if (icon != null)
            {
                icon.HorizontalAlignment = HorizontalAlignment.Center;
                icon.Margin = new Thickness(0);
                col.Children.Add(icon);
            }
            col.Children.Add(new TextBlock { Text = w, FontSize = 11, Foreground = B("HnSelInk"),
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) });
            // The minimum width and height keep the tiles the same size whether or not a picture
            // was found.
            return new Border { MinWidth = 66, MinHeight = 50, Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 4, 0),
                CornerRadius = new CornerRadius(3),
                Background = B("HnSel"), BorderBrush = amber ? B("HnAmber") : B("HnLit"), BorderThickness = new Thickness(1), Child = col };
        }

        // The colour row: swatch chips, the lit ones with their word, closed by a dashed "+"
        // that opens the rest of the list.
        private UIElement SwatchRow(PlantFields.Field f)
        {
            var on = OnOf(f);
            var row = new WrapPanel();
            int i = 0;
            foreach (var w in WordsOf(f))
            {
                string word = w;
                bool isOn = Has(on, w);
                string hex = PlantOwnColour.HexOf(f.ColourKind, w);
                var inner = new StackPanel { Orientation = Orientation.Horizontal };
                // A word with no known hex is drawn in the neutral ink colour.
                inner.Children.Add(new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(2),
                    Background = hex == null ? B("HnInk3") : Hex(hex), BorderBrush = Hex("#66000000"), BorderThickness = new Thickness(1) });
                if (isOn)   // a lit chip carries its own word
                    inner.Children.Add(new TextBlock { Text = PlantOwnColour.NameOf(w), FontSize = 11.5, Foreground = B("HnSelInk"),
                        Margin = new Thickness(5, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center });
                var b = new Button { Style = (Style)FindResource("PeSeg"), Height = 26, MinWidth = 26, Padding = new Thickness(4, 0, 4, 0),
                    Margin = new Thickness(0, 0, 3, 3), Content = inner, Tag = "opt|" + f.Key + "|" + i,
                    ToolTip = w, Background = isOn ? B("HnSel") : B("HnSunken"), BorderBrush = isOn ? B("HnLit") : B("HnPicEdge") };
                AutomationName(b, w);
                // The chip toggles in place, whether the field is single- or multi-pick, and
                // leaves _picker as it is.
                b.Click += (s, e) => { Toggle(f, word); Render(false); };
                row.Children.Add(b);
                i++;
            }
            var more = new Button { Style = (Style)FindResource("PeOptDash"), Height = 26, Content = "＋", Padding = new Thickness(8, 0, 8, 0),
                Margin = new Thickness(0, 0, 3, 3), ToolTip = "Another colour, or one of your own" };
            AutomationName(more, "More Colours");
            // Opening sets _picker to this field and focuses the "pk:" key, the key a picker
            // registers for its first option, as WindRow does.
            more.Click += (s, e) => { _picker = f.Key; Render(false); FocusSoon("pk:" + f.Key); };
            _focus["chg:" + f.Key] = more;    // Tab reaches More Colours
            row.Children.Add(more);
            return row;
        }
    }
}
