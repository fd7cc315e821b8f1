/*
 * Builds the edit window's choice rows (colours, icons, the water group, bloom months, shelf) and
 * the line under a row that offers the library's value back. Each row shows the current answers
 * and a Change button. The single key in _picker says which row's inline picker panel is open, and
 * the row builders return that panel for the caller to place. Every click follows the same order:
 * change the state (_picker, _props, _changed), call Render(false) to rebuild the controls, then
 * FocusSoon with a string key. That key is looked up in _focus, which the rebuilt controls
 * register under "chg:", "pk:" and "opt|…" names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public partial class PlantEditWindow
    {
        /// <summary>
        /// Lays out a field's answers and returns the open custom or picker panel for this field,
        /// or null when neither is open. The custom panel takes precedence when both apply.
        /// </summary>
        private UIElement PickRow(PlantFields.Field f, StackPanel cell)
        {
            // A colour field is shown as a row of swatches if it has no more than twelve choices
            // and none of the plant's own colours is set.
            if (f.Kind == PlantFields.Kind.Colours && !CustOpen(f.Key) && _picker != f.Key
                && WordsOf(f).Count <= 12 && !OnOf(f).Any(PlantOwnColour.Is))
            {
                cell.Children.Add(SwatchRow(f));
                UIElement lib = LibLine(f.Key);
                if (lib != null) cell.Children.Add(lib);
                return null;
            }

            List<string> on = OnOf(f);
            List<string> words = WordsOf(f);
            // A row counts as marked if it was edited in this session or differs by Differs. The
            // flag is passed to each answer pill or tile.
            bool marked = _changed.Contains(f.Key) || Differs(f.Key);

            DockPanel pills = new DockPanel { LastChildFill = true };
            // The Change button is left out while a panel is open, because the panel's own Done
            // button closes it.
            if (_picker != f.Key && !CustOpen(f.Key))
            {
                Button change = ChangeButton(f.Key);
                // Icon rows put the button on the left, after the answers. The other kinds keep
                // ChangeButton's right dock, and the answers fill the remaining space.
                if (f.Kind == PlantFields.Kind.Icons)
                {
                    change.Content = "Change ▾";
                    DockPanel.SetDock(change, Dock.Left);
                    change.Margin = new Thickness(6, 0, 0, 0);
                }
                pills.Children.Add(change);
            }
            if (f.Kind == PlantFields.Kind.Icons) pills.LastChildFill = false;
            WrapPanel answers = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            // Answers follow the field's word order rather than the order they were picked. Words
            // that are on but are not in WordsOf are not shown here.
            List<string> shown = words.Where(w => Has(on, w)).ToList();
            if (shown.Count == 0) answers.Children.Add(NoneText("Nothing yet"));
            foreach (string w in shown)
                answers.Children.Add(f.Kind == PlantFields.Kind.Colours && PlantOwnColour.Is(w) ? OwnAnswer(f, w)
                    : (f.Kind == PlantFields.Kind.Icons ? AnswerTile(f, w, marked) : Answer(f, w, marked)));
            // Inserting the answers at index 0 with a left dock places them before the left-docked
            // Change button.
            if (f.Kind == PlantFields.Kind.Icons)
            {
                pills.Children.Remove(answers);
                pills.Children.Insert(0, answers);
                DockPanel.SetDock(answers, Dock.Left);
            }
            else pills.Children.Add(answers);
            cell.Children.Add(pills);

            UIElement lib2 = LibLine(f.Key);
            if (lib2 != null) cell.Children.Add(lib2);

            if (CustOpen(f.Key)) return CustPanel(f);
            if (_picker == f.Key) return PickerPanel(f, PlantEditLayout.MultiOf(f) ? "Pick any · Esc closes" : "Pick one · Esc closes");
            return null;
        }

        /// <summary>
        /// Each click toggles this field's picker: it opens it, or closes it if it is already open.
        /// Focus then goes to the picker's first target when opening, or back to this button when
        /// closing. The button is registered under "chg:"+key so that focus can find it after a
        /// render.
        /// </summary>
        private Button ChangeButton(string key)
        {
            Button change = Small("Change…", () => { _picker = _picker == key ? null : key; Render(false); FocusSoon(_picker == null ? "chg:" + key : "pk:" + key); });
            change.Margin = new Thickness(6, 0, 0, 0);
            change.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(change, Dock.Right);
            _focus["chg:" + key] = change;
            return change;
        }

        private TextBlock NoneText(string t)
        {
            return new TextBlock { Text = t, FontSize = 11, Foreground = B("HnInkOff"), VerticalAlignment = VerticalAlignment.Center };
        }

        /// <summary>
        /// The head docks Done on the right, followed by the field's label and the hint text `sub`.
        /// The body holds one option button per word. The first focusable control is recorded under
        /// "pk:"+key for FocusSoon.
        /// </summary>
        private UIElement PickerPanel(PlantFields.Field f, string sub)
        {
            List<string> words = WordsOf(f);
            List<string> on = OnOf(f);
            DockPanel head = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 0, 0, 7) };
            // The key is read before _picker is cleared so that focus can return to the Change
            // button of the row that was open.
            Button done = Small("Done", () => { string key = _picker; _picker = null; Render(false); FocusSoon("chg:" + key); });
            done.Background = B("HnSel"); done.BorderBrush = B("HnSelEdge"); done.Foreground = B("HnSelInk");
            DockPanel.SetDock(done, Dock.Right);
            head.Children.Add(done);
            head.Children.Add(new TextBlock { Text = PlantEditLayout.LabelOf(f.Key), FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = B("HnSelInk"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            head.Children.Add(new TextBlock { Text = sub, FontSize = 10.5, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center });

            // The pruning requirement's options run down the cell, one below another.
            bool stack = f.Key == "aub_PruningRequirement";
            Panel body = stack ? (Panel)new StackPanel() : (Panel)new WrapPanel();
            UIElement focus = null;

            // Where the water group is offered, going back to the rule comes first.
            if (f.Key == "water_group")
            {
                string rule = RuleLabel();
                Button ofRule = new Button
                {
                    Style = (Style)FindResource("PeOpt"),
                    Tag = "opt|water_group|rule",
                    Margin = new Thickness(0, 0, 4, 4),
                    Content = "By the Rule · " + (rule.Length > 0 ? rule : "no group"),
                    Background = on.Count == 0 ? Hex("#2F4A33") : B("HnSunken"),
                    BorderBrush = B("HnOk"),
                    Foreground = on.Count == 0 ? Hex("#DDEEDD") : B("HnOk")
                };
                ofRule.Click += delegate { BackToRule(); };
                AutomationName(ofRule, "By the Rule");
                body.Children.Add(ofRule);
                focus = ofRule;
            }
            for (int i = 0; i < words.Count; i++)
            {
                // Icon fields use tiles, the stacked pruning list uses list-style buttons, and the
                // rest use pills. The index i is passed so that each option can carry its own
                // position.
                string tile = f.Kind == PlantFields.Kind.Icons ? "tile" : (stack ? "list" : "pill");
                Button pill = Option(f, words[i], i, Has(on, words[i]), tile);
                if (stack) pill.HorizontalAlignment = HorizontalAlignment.Left;
                body.Children.Add(pill);
                // Without the rule button, focus lands on the first option.
                if (focus == null) focus = pill;
            }
            // A colour field also offers a colour outside the list.
            if (f.Kind == PlantFields.Kind.Colours) body.Children.Add(OtherColourButton(f));

            if (PlantEditLayout.TypeToFind(words.Count))
            {
                // A long list gets a box that filters it as you type.
                TextBox find = new TextBox { Style = (Style)FindResource("PeBox"), Width = 180, Height = 22, Tag = "find|" + f.Key, Margin = new Thickness(0, 0, 8, 0) };
                AutomationName(find, "Type to Find");
                // Filtering is a case-insensitive substring test on each button's automation name.
                // An empty or whitespace filter shows everything. Only buttons tagged "opt|…" are
                // touched, and the "|other" colour button is never hidden. For example, typing "
                // Pr " trims to "pr", which keeps "Prune yearly" and collapses "None".
                find.TextChanged += delegate
                {
                    string filter = (find.Text ?? "").Trim().ToLowerInvariant();
                    foreach (Button b in body.Children.OfType<Button>())
                    {
                        string tag = b.Tag as string;
                        if (tag == null || !tag.StartsWith("opt|", StringComparison.Ordinal) || tag.EndsWith("|other", StringComparison.Ordinal)) continue;
                        string name = AutomationProperties.GetName(b) ?? "";
                        b.Visibility = filter.Length == 0 || name.ToLowerInvariant().Contains(filter) ? Visibility.Visible : Visibility.Collapsed;
                    }
                };
                Grid typed = WithHint(find, "Type to Find");
                DockPanel.SetDock(typed, Dock.Right);
                // Index 1 puts the find box right after Done. Docked right, it therefore sits just
                // to the left of Done.
                head.Children.Insert(1, typed);
                // The find box replaces any earlier focus target, so typing can start as soon as
                // the picker opens.
                focus = find;
            }
            if (focus != null) _focus["pk:" + f.Key] = focus;

            StackPanel stack2 = new StackPanel();
            stack2.Children.Add(head);
            stack2.Children.Add(body);
            // The outer border draws a 2-pixel edge on the left only, marking the panel as
            // belonging to the row above.
            return new Border
            {
                Background = B("HnKeyCell"),
                BorderBrush = B("HnSelEdge"), BorderThickness = new Thickness(2, 0, 0, 0),
                Padding = new Thickness(10, 7, 8, 8),
                Child = new Border
                {
                    BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(0),
                    Child = stack2
                }
            };
        }

        // The rule's word for the shelf the plant is on now, as opened and as changed alike.
        private string RuleLabel()
        {
            // A failure while reading the rule is logged and returns "". Callers treat an empty
            // string as "the rule has no group".
            try { return PlantEditLayout.RuleGroup(ShelfName(), _props); }
            catch (Exception ex) { Fault.Note("PlantEditWindow — the water group's rule was not read", ex); return ""; }
        }

        // Drops the plant's own water group so that the rule's applies again.
        private void BackToRule()
        {
            // Both the per-key selection list and the stored property are emptied, so the row and
            // the picker both read as "no own group".
            if (_on.ContainsKey("water_group")) _on["water_group"].Clear();
            Set("water_group", "");
            // The picker is closed only if it was this field's, so calling this from the row's own
            // button leaves any other open picker alone.
            if (_picker == "water_group") _picker = null;
            Render(false);
            FocusSoon("chg:water_group");
        }

        // The water group row: the rule's group while the plant has none of its own, the plant's own
        // with a way back to the rule, or a note where the rule has none for the shelf.
        private UIElement WaterRow(PlantFields.Field f, StackPanel cell)
        {
            // The state is worked out from the plant's stored value together with the rule's label
            // for the current shelf.
            PlantEditLayout.WaterState w = PlantEditLayout.Water(P("water_group"), RuleLabel());
            List<string> on = OnOf(f);

            DockPanel row = new DockPanel { LastChildFill = false };
            if (_picker != f.Key)
            {
                Button change = ChangeButton(f.Key);
                DockPanel.SetDock(change, Dock.Left);
                change.Margin = new Thickness(6, 0, 0, 0);
                row.Children.Add(change);
            }
            WrapPanel say = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(say, Dock.Left);
            // The three cases in order: the plant has its own group (shown with the Yours stamp
            // and a way back), the rule gives a group, or the rule gives none.
            if (w.Yours)
            {
                say.Children.Add(Answer(f, w.Label, true));
                say.Children.Add(StateTag("Yours", "stamp"));
                Button back = Small("Back to the Rule", BackToRule);
                back.Margin = new Thickness(6, 0, 0, 0);
                say.Children.Add(back);
            }
            else if (w.Label.Length > 0)
            {
                say.Children.Add(new TextBlock { Text = "By the rule:", FontSize = 12, Foreground = B("HnInk"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
                say.Children.Add(new TextBlock { Text = w.Label, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = B("HnSelInk"), VerticalAlignment = VerticalAlignment.Center });
            }
            else say.Children.Add(NoneText("No group: the rule has none for this shelf"));
            // Inserting `say` at index 0 ahead of the left-docked Change button puts the text
            // first and the button after it.
            row.Children.Insert(0, say);
            cell.Children.Add(row);
            cell.Children.Add(Note(w.Yours ? PlantEditLayout.WaterNote(w.Yours, ShelfName()) : "set only when the rule is wrong for this plant", null));

            UIElement lib = LibLine(f.Key);
            if (lib != null) cell.Children.Add(lib);
            if (_picker == f.Key) return PickerPanel(f, "Pick one · Esc closes");
            return null;
        }

        /// <summary>
        /// Shows twelve toggle buttons for bloom_months, January to December, each tagged
        /// "opt|bloom_months|&lt;1-12&gt;".
        /// </summary>
        private UIElement Months()
        {
            // One row of twelve with no grouping.
            HashSet<int> m = PlantFields.Months(P("bloom_months"));
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
            bool changed = _changed.Contains("bloom_months");
            for (int i = 1; i <= 12; i++)
            {
                // The loop variable is copied because a C# for-loop shares a single variable
                // across iterations. Without the copy, every click handler would see 13.
                int month = i;
                bool on = m.Contains(month);
                Brush accent = FlowerBrush();
                Button b = new Button
                {
                    Style = (Style)FindResource("PeMonth"),
                    Content = System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.AbbreviatedMonthNames[month - 1],
                    Margin = new Thickness(0, 0, 2, 0), ToolTip = MonthNames[month - 1],
                    Tag = "opt|bloom_months|" + month,
                    FontSize = 12, Width = 32, Height = 30, FontWeight = FontWeights.SemiBold,
                    Background = on ? accent : B("HnSunken"),
                    BorderBrush = on ? (changed ? B("HnAmber") : accent) : B("HnPicEdge"),
                    Foreground = on ? Brushes.Black : B("HnInk")
                };
                AutomationName(b, MonthNames[month - 1]);
                b.Click += delegate
                {
                    // The current value is parsed again at click time, the month is toggled in or
                    // out, and the result is written back as text.
                    var x = PlantFields.Months(P("bloom_months"));
                    if (x.Contains(month)) x.Remove(month); else x.Add(month);
                    Set("bloom_months", PlantFields.MonthsText(x));
                    Render(false);
                    FocusSoon("opt|bloom_months|" + month);
                };
                _focus["opt|bloom_months|" + month] = b;
                row.Children.Add(b);
            }
            return row;
        }

        /// <summary>
        /// Does nothing for an empty id or for the shelf already chosen. It does not render, so
        /// each caller calls Render itself.
        /// </summary>
        private void PickShelf(string id)
        {
            if (string.IsNullOrEmpty(id) || id == _shelfId) return;
            _shelfId = id;
            _changed.Add("shelf");
            // Clears any pending message, because a new shelf can change what that message
            // referred to.
            _msg = null;
        }

        // The whole of Essentials, tile by tile.
        private UIElement EssShelves()
        {
            WrapPanel wrap = new WrapPanel();
            int i = 0;
            foreach (Category s in Shelves())
            {
                string id = s.Id;
                // Tiles are tagged and focused by position rather than by shelf id. After a
                // render, the same position gets focus back.
                int idx = i++;
                bool on = id == ShelfId();
                Button b = new Button
                {
                    Style = (Style)FindResource("PeOpt"), Content = s.Name, Margin = new Thickness(0, 0, 4, 4),
                    Tag = "opt|shelf|" + idx,
                    Background = on ? B("HnSel") : B("HnSunken"),
                    BorderBrush = on ? B("HnSelEdge") : B("HnEdge2"),
                    Foreground = on ? B("HnSelInk") : B("HnInk2")
                };
                AutomationName(b, s.Name);
                b.Click += delegate { PickShelf(id); Render(false); FocusSoon("opt|shelf|" + idx); };
                _focus["opt|shelf|" + idx] = b;
                wrap.Children.Add(b);
            }
            // With no shelves to offer, the current shelf's name is shown as plain text.
            if (wrap.Children.Count == 0) wrap.Children.Add(NoneText(ShelfName()));
            return wrap;
        }

        /// <summary>
        /// Shows the current shelf as a chip, amber-edged once it has been changed, and returns the
        /// shelf picker panel only while _picker is "shelf".
        /// </summary>
        private UIElement ShelfRow(StackPanel cell)
        {
            StackPanel body = new StackPanel { Orientation = Orientation.Horizontal };
            Border chip = new Border
            {
                Height = 20, Padding = new Thickness(7, 0, 7, 0), CornerRadius = new CornerRadius(2),
                Background = B("HnSunken"),
                BorderBrush = _changed.Contains("shelf") ? B("HnAmber") : B("HnEdge2"),
                BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = ShelfName(), FontSize = 11, Foreground = B("HnInk"), VerticalAlignment = VerticalAlignment.Center }
            };
            body.Children.Add(chip);
            if (_picker != "shelf")
            {
                Button change = ChangeButton("shelf");
                DockPanel.SetDock(change, Dock.Left);
                body.Children.Add(change);
            }
            cell.Children.Add(body);
            if (_picker != "shelf") return null;
            DockPanel head = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 0, 0, 7) };
            Button done = Small("Done", () => { _picker = null; Render(false); FocusSoon("chg:shelf"); });
            done.Background = B("HnSel"); done.BorderBrush = B("HnSelEdge"); done.Foreground = B("HnSelInk");
            DockPanel.SetDock(done, Dock.Right);
            head.Children.Add(done);
            head.Children.Add(new TextBlock { Text = "Shelf", FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = B("HnSelInk"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            head.Children.Add(new TextBlock { Text = "Pick one · Esc closes", FontSize = 10.5, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center });
            WrapPanel wrap = new WrapPanel();
            int i = 0;
            foreach (Category s in Shelves())
            {
                string id = s.Id;
                int idx = i++;
                bool on = id == ShelfId();
                Button b = new Button
                {
                    Style = (Style)FindResource("PeOpt"), Content = s.Name, Margin = new Thickness(0, 0, 4, 4),
                    Tag = "opt|shelf|" + idx,
                    Background = on ? B("HnSel") : B("HnSunken"),
                    BorderBrush = on ? B("HnSelEdge") : B("HnEdge2"),
                    Foreground = on ? B("HnSelInk") : B("HnInk2")
                };
                AutomationName(b, s.Name);
                // Picking a shelf also closes the picker and sends focus back to the Change
                // button.
                b.Click += delegate { PickShelf(id); _picker = null; Render(false); FocusSoon("chg:shelf"); };
                // i has already been incremented, so i == 1 marks the first shelf as the picker's
                // focus target. An empty list registers none.
                if (i == 1) _focus["pk:shelf"] = b;
                wrap.Children.Add(b);
            }
            StackPanel p2 = new StackPanel();
            p2.Children.Add(head);
            p2.Children.Add(wrap);
            return new Border
            {
                Background = B("HnKeyCell"), BorderBrush = B("HnSelEdge"), BorderThickness = new Thickness(2, 0, 0, 0),
                Padding = new Thickness(10, 7, 8, 8), Child = p2
            };
        }

        // The name's live answer, filled in around the check. 'where' marks which field's copy refreshes.
        private TextBlock NameNote(string where)
        {
            // Each note is kept with its `where` tag in _nameNotes, so it can be painted again
            // later, and it is also painted right away.
            TextBlock note = Note("", null);
            _nameNotes.Add(new KeyValuePair<string, TextBlock>(where, note));
            PaintNameNote(where, note);
            return note;
        }

        private void PaintNameNote(string where, TextBlock t)
        {
            if (t == null) return;
            // The identity copy is hidden while NameMoves() is false. The other copies always show
            // the check.
            if (where == "identity" && !NameMoves()) { t.Text = ""; t.Visibility = Visibility.Collapsed; return; }
            // Genus, species and shelf are checked against Exists. Taken is coloured with HnDelta,
            // Free with HnOk, and any other state is muted.
            PlantEditLayout.NameState state = PlantEditLayout.CheckName(P("genus"), P("species"), ShelfId(), Exists);
            t.Visibility = Visibility.Visible;
            t.Text = PlantEditLayout.NameLine(state, ComposedName(), ShelfName());
            t.Foreground = state == PlantEditLayout.NameState.Taken ? B("HnDelta") : state == PlantEditLayout.NameState.Free ? B("HnOk") : B("HnInk3");
            t.FontSize = where == "ess" ? 11 : 10.5;
        }

        // The library's value under a row that differs from it, and a way back to it.
        private UIElement LibLine(string id)
        {
            // There are two conditions. RowDiffers must hold, and at least one of the row's keys
            // must differ, by exact ordinal comparison, between the value as opened and the
            // library's value. Otherwise no line is shown.
            if (!RowDiffers(id)) return null;
            bool any = PlantEditLayout.RowKeys(id).Any(k => !string.Equals(Opened(k), Lib(k), StringComparison.Ordinal));
            if (!any) return null;
            string lib;
            string[] range;
            // Range rows join two library values, or three when a third key is given. Size rows
            // are converted to the window's unit, and a touching spacing mode reads "Touching".
            if (PlantEditLayout.RangeKeys.TryGetValue(id, out range))
                lib = PlantEditLayout.RangeText(Lib(range[0]), Lib(range[1]), range[2] == null ? "" : Lib(range[2]), _unit);
            else if (PlantUnits.IsSize(id)) lib = PlantUnits.Show(Lib(id), id, _unit);
            else if (id == "spacing_per_m2" && PlantDensity.IsTouching(Lib("spacing_mode"))) lib = "Touching";
            else lib = Lib(id);
            // A colour value is shown by its names.
            PlantFields.Field lf = PlantEditLayout.FieldOf(id);
            if (lf != null && lf.Kind == PlantFields.Kind.Colours) lib = PlantOwnColour.Names(lib);
            WrapPanel line = new WrapPanel { Margin = new Thickness(0, 3, 0, 0) };
            // An empty library value reads "nothing".
            line.Children.Add(new TextBlock { Text = "The library: " + (lib.Length > 0 ? lib : "nothing"), FontSize = 10.5, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
            Button take = new Button
            {
                Content = "↺ Take the Library's", FontSize = 10.5, Foreground = B("HnAmber"),
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Padding = new Thickness(6, 0, 0, 0), Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Back to the library's value",
                VerticalAlignment = VerticalAlignment.Center
            };
            take.Template = FlatTemplate();
            take.Click += delegate { TakeLibrarys(id); };
            line.Children.Add(take);
            return line;
        }

        // Every key the row's field edits, set back to the library's word and no longer shown as changed.
        private void TakeLibrarys(string id)
        {
            foreach (string k in PlantEditLayout.RowKeys(id))
            {
                // The property is set to the library's value and removed from the changed set. The
                // _on and _words entries for the key are dropped as well.
                _props[k] = Lib(k);
                _changed.Remove(k);
                _on.Remove(k);
                _words.Remove(k);
            }
            // _rangeText is keyed by row id rather than by property key, so it is removed once,
            // after the loop.
            _rangeText.Remove(id);
            _msg = null;
            Render(false);
        }

        // Content flush against its host, so the host's own foreground and hover read unbroken.
        private static ControlTemplate FlatTemplate()
        {
            // This gives a chrome-free button. A Border with a transparent (not null) background
            // keeps the whole area clickable, and its padding is bound to the button's Padding, so
            // the 6-pixel left gap in LibLine applies.
            ControlTemplate t = new ControlTemplate(typeof(Button));
            FrameworkElementFactory presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            FrameworkElementFactory host = new FrameworkElementFactory(typeof(Border));
            host.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            host.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
            host.AppendChild(presenter);
            t.VisualTree = host;
            return t;
        }

        /// <summary>
        /// Text that is null becomes "". A tone of "bad" paints the text with HnDelta and "ok" with
        /// HnOk, and any other tone, including null, is muted.
        /// </summary>
        private TextBlock Note(string text, string tone = null)
        {
            return new TextBlock
            {
                Text = text ?? "", FontSize = 10.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0),
                Foreground = tone == "bad" ? B("HnDelta") : (tone == "ok" ? B("HnOk") : B("HnInk3"))
            };
        }

        /// <summary>
        /// Makes a small styled button. Its action runs inside a try block: an exception is logged
        /// together with the button's text instead of escaping the click handler, and a null action
        /// is ignored.
        /// </summary>
        private Button Small(string text, Action act)
        {
            Button b = new Button { Content = text, Style = (Style)FindResource("HnBtnSmall") };
            b.Click += delegate
            {
                try { if (act != null) act(); }
                catch (Exception ex) { Fault.Note("PlantEditWindow — " + text, ex); }
            };
            return b;
        }

        private bool SizeHeld(string rowKey)
        {
            // True only when PlantSizes.Shows(_psizes) holds and the row key is one of
            // PlantSizes.Keys.
            return PlantSizes.Shows(_psizes) && Array.IndexOf(PlantSizes.Keys, rowKey) >= 0;
        }

        private void SizesChanged()
        {
            // The sizes are flagged as needing a save, "sizes" is recorded once in _changed, and
            // the window is redrawn.
            _sizesDirty = true;
            if (!_changed.Contains("sizes")) _changed.Add("sizes");
            Render(false);
        }
    }
}
