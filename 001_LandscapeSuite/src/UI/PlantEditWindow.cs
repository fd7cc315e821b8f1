/*
 * Draws the plant editor's ledger: one row per field of a screen, each with a one-line summary,
 * and a "door" that replaces the ledger with a focused editor for one row. RenderLedger either
 * lists the rows or, once _doorRow is set, hands the host to RenderDoor. Clicking a row runs
 * OpenDoor, which snapshots that row's keys from _props and _changed. CloseDoor later either keeps
 * the edits or writes that snapshot back, and both then re-render. RowText builds each row's
 * sentence, in which a '~' marks a dimmed tail that RowWords draws as a second run. A last section
 * lists the project's own columns with editable values, a two-step removal prompt and a row for
 * adding a column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public partial class PlantEditWindow
    {
        private void RenderLedger(PlantEditLayout.Screen scr, StackPanel host)
        {
            // A door that opened as a picker, whose picker has since been cleared and for which
            // CustOpen reports false, is treated as closed. Its state is reset and the section
            // head and picture are redrawn, so the ledger draws below instead of an empty door.
            if (_doorRow != null && _doorPicker && _picker == null && !CustOpen(_doorRow))
            {
                // OpenDoor sets _renaming for the rename row, so clearing the door here also
                // clears it, as CloseDoor does.
                if (_doorRow == RenameRow) _renaming = false;
                _doorRow = null; _doorWas = null; _doorPicker = false;
                RenderSecHead();
                RenderPic();
            }
            // An open door takes the whole host for this screen; nothing else from the ledger is
            // added.
            if (_doorRow != null)
            {
                RenderDoor(scr, host);
                return;
            }
            var rows = new StackPanel();
            var keys = LedgerRowsOf(scr);
            foreach (var key in keys) LedgerFieldRow(rows, key);

            // bare is true for a top-level screen outside advanced mode that advanced mode would
            // add nothing to. LedgerSub gets it together with the row count to word the group's
            // subtitle.
            var bare = !Advanced && PlantEditLayout.AdvancedAdds(scr, _door).Length == 0
                       && scr.Parent == null;
            host.Children.Add(Frame.LedgerGroup(
                PlantEditLayout.LedgerTitle(scr.Id),
                PlantEditLayout.LedgerSub(keys.Count, bare), rows, false));
            // The sizes block appears only on the "size" screen and only for a plant that already
            // exists.
            if (scr.Id == "size" && !_isNew)
                host.Children.Add(SizesBlock());
            // Outside advanced mode a top-level screen lists, as text, what advanced mode would
            // add. In advanced mode it lists its sub-pages as clickable rows instead. A
            // sub-screen, with Parent set, gets neither.
            if (!Advanced && scr.Parent == null && PlantEditLayout.AdvancedAdds(scr, _door).Length > 0)
            {
                var box = new StackPanel();
                Frame.LedgerText(box, PlantEditLayout.AdvancedAdds(scr, _door));
                host.Children.Add(box);
            }
            else if (Advanced && scr.Parent == null && scr.Subs != null && scr.Subs.Length > 0)
            {
                var pages = new StackPanel();
                foreach (var sub in scr.Subs)
                {
                    // A per-iteration local, captured by the click handler so each row goes to its
                    // own sub-page.
                    var go = sub.Id;
                    Frame.LedgerRow(pages, null, sub.Name,
                        Frame.Words(ScreenCountText(sub, true), true, "HnInk2"),
                        () => Go(go, false));
                }
                // The subtitle counts the sub-pages: one gives "1 page", three give "3 pages".
                host.Children.Add(Frame.LedgerGroup(
                    "More on " + scr.Name,
                    scr.Subs.Length + (scr.Subs.Length == 1 ? " page" : " pages"), pages, false));
            }
        }

        private void LedgerFieldRow(StackPanel rows, string id)
        {
            // The rename row holds no value of its own. It points at the title, has no click
            // action (null), and shows the dot when genus or species has changed.
            if (id == RenameRow)
            {
                var rename = new StackPanel
                {
                    Orientation = Orientation.Horizontal
                };
                var title = Frame.Words("The title above", false, "HnInk");
                title.FontStyle = FontStyles.Italic;
                rename.Children.Add(title);
                var sep = Frame.Words(" · Rename… in the head changes both", false, "HnInk3");
                sep.FontSize = 12;
                rename.Children.Add(sep);
                var born = Frame.LedgerRow(rows, null,
                    "Genus · Species", rename, null, RowDot(RowChanged("genus") || RowChanged("species")));
                born.Label.Foreground = B("HnInk2");
                // The row's key element is recorded under RenameRow in _rowKeys, as every other
                // row is recorded under its id below.
                _rowKeys[RenameRow] = born.Key;
                born.Key.MouseEnter += (o, e) => LightRow(RenameRow);
                return;
            }
            // A local copy of the id, captured by the click and hover lambdas.
            string id0 = id;
            UIElement words;
            // If building the value throws, the fault is noted and the row shows a dash, so one
            // bad field does not stop the rest of the ledger from drawing.
            try { words = RowWords(id); }
            catch (Exception X) { Fault.Note("PlantEditWindow — the row " + id, X); words = Frame.Words("—", false, "HnInk"); }
            var made = Frame.LedgerRow(rows, null, PlantEditLayout.LabelOf(id),
                words, () => OpenDoor(id0), RowDot(RowChanged(id)));
            // Two-line rows cast the key element's child to Grid, which throws if LedgerRow put
            // anything else there. Height NaN lets wrapped text grow, and MinHeight 28 keeps a
            // single line as tall as other rows. Column-1 cells get (28 − 18) / 2 = 5 px above and
            // below, centring an 18 px line in 28.
            if (PlantEditLayout.TwoLines(id))
            {
                var cells = (Grid)made.Key.Child;
                cells.Height = double.NaN;
                cells.MinHeight = 28;
                foreach (var c in cells.Children.OfType<FrameworkElement>()
                    .Where(C => Grid.GetColumn(C) == 1))
                    c.Margin = new Thickness(0, (28 - 18) / 2.0, 0, (28 - 18) / 2.0);
            }
            // A changed row also gets an amber label, matching its dot.
            if (RowChanged(id)) made.Label.Foreground = B("HnAmber");
            _rowKeys[id] = made.Key;
            made.Key.MouseEnter += (o, e) => LightRow(id0);
            // The rows are rebuilt on every render, so the row whose id is in _lit gets its
            // highlight back here.
            if (_lit == id) made.Key.Background = B("HnRowHot");
        }

        private UIElement RowDot(bool on)
        {
            // Returning null leaves LedgerRow with no marker for an unchanged row.
            if (!on) return null;
            return new Ellipse
            {
                Width = 6, Height = 6, Fill = B("HnAmber"),
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// The one sentence a row says of itself. A '~' marks where the dimmed part begins.
        /// </summary>
        internal string RowText(string id)
        {
            if (id == RenameRow)
                return "The title above";
            // The shelf row shows the shelf's name instead of a field value.
            if (id == "shelf")
                return ShelfName();
            var f = PlantEditLayout.FieldOf(id);
            var ctl = PlantEditLayout.ControlOf(id);
            switch (ctl)
            {
                case PlantEditControl.Range:
                {
                    // An empty range box gives "~not set"; since '~' is the first character, the
                    // whole sentence is dimmed.
                    var t = RangeBoxText(id);
                    return t.Length > 0 ? t : "~not set";
                }
                case PlantEditControl.Months:
                {
                    var m = PlantEditLayout.MonthsWord(PlantFields.Months(P("bloom_months")));
                    // MonthsWord's "not set" is the sign that no bloom months are held.
                    return m != "not set" ? m : "~none · the months it flowers";
                }
                case PlantEditControl.WaterGroup:
                {
                    // A group the user picked reads "<group> · yours". Otherwise the rule's group
                    // is shown with " · by the rule". When the rule gives none, "No group" stays
                    // in normal ink and the explanation after '~' is dimmed.
                    var wt = PlantEditLayout.Water(P("water_group"), RuleLabel());
                    if (wt.Yours) return wt.Label + " · yours";
                    return wt.Label.Length > 0
                        ? wt.Label + " · by the rule"
                        : "No group~ · the rule has none for this shelf";
                }
                case PlantEditControl.Seg:
                case PlantEditControl.Pills:
                case PlantEditControl.Tiles:
                case PlantEditControl.Pick:
                {
                    if (f != null)
                    {
                        // shown keeps the field's own word order and keeps only the words found,
                        // case-insensitively, in the picked list. With words Sun, Part, Shade and
                        // picks "shade, sun" it gives "Sun, Shade".
                        var on = OnOf(f);
                        var all = WordsOf(f);
                        var shown = all.Where(w => on.Any(o => string.Equals(o, w, StringComparison.OrdinalIgnoreCase)))
                            .ToList();
                        // In touching mode the spacing row reads "Touching", whatever density
                        // words are picked.
                        if (id == "spacing_per_m2" && PlantDensity.IsTouching(P("spacing_mode")))
                            return "Touching";
                        return shown.Count > 0 ? string.Join(", ", shown)
                            : "~" + PlantEditLayout.NonePicked(all);
                    }
                    // A choice control with no field falls through to the generic text below.
                    break;
                }
            }
            // The generic path uses Shown when it has text. Otherwise the empty hint is used: "not
            // set" gives "~not set", and any other hint loses its "not set · " prefix, so "not set
            // · in cm" becomes "~none · in cm".
            var text = Shown(id, f);
            if (text.Length > 0) return text;
            var hint = PlantEditLayout.EmptyHint(id);
            return hint != "not set" ? "~none · " + hint.Replace("not set · ", "") : "~not set";
        }

        private UIElement RowWords(string id)
        {
            var text = RowText(id);
            var ctl = PlantEditLayout.ControlOf(id);
            // Range and number rows with a real value get the value plus a smaller dimmed unit
            // from UnitOf for the current _unit. A dimmed sentence or "Touching" takes the plain
            // path below.
            if (ctl == PlantEditControl.Range || ctl == PlantEditControl.Num)
            {
                // The length test guards text[0] against an empty sentence.
                if (text.Length > 0 && text[0] != '~' && text != "Touching")
                {
                    var pair = new StackPanel { Orientation = Orientation.Horizontal,
                        VerticalAlignment = VerticalAlignment.Center };
                    pair.Children.Add(Frame.Words(text, true, "HnInk"));
                    var u = PlantEditLayout.UnitOf(id, _unit);
                    if (!string.IsNullOrEmpty(u))
                    {
                        var uw = Frame.Words(u, false, "HnInk3");
                        uw.Margin = new Thickness(5, 0, 0, 0);
                        pair.Children.Add(uw);
                    }
                    return pair;
                }
            }
            // Every other sentence is one TextBlock trimmed with an ellipsis. Two-line rows wrap
            // instead, at a 17.5 px line height.
            var lhl = PlantEditLayout.TwoLines(id);
            var tb = new TextBlock
            {
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            if (lhl) { tb.TextWrapping = TextWrapping.Wrap; tb.LineHeight = 17.5; }
            var mark = text.IndexOf('~'); // the dimmed part begins after it
            if (mark < 0)
            {
                tb.Text = text;
                tb.Foreground = B("HnInk");
            }
            else
            {
                // Text before '~' goes in normal ink and text after it in dim ink, and the '~'
                // itself is dropped. "No group~ · the rule…" splits into "No group" and " · the
                // rule…". When mark is 0, the whole sentence is dim.
                if (mark > 0)
                    tb.Inlines.Add(new Run(text.Substring(0, mark)) { Foreground = B("HnInk") });
                tb.Inlines.Add(new Run(text.Substring(mark + 1))
                    { Foreground = B("HnInk3") });
            }
            if (id == "arabic_name")
            {
                // The Arabic name runs right to left but stays left-aligned like the other values.
                tb.FlowDirection = FlowDirection.RightToLeft;
                tb.HorizontalAlignment = HorizontalAlignment.Left;
            }
            // The code switches to a monospace font only when it has a value, so its dimmed
            // placeholder keeps the normal font.
            if (id == "code" && P(id).Length > 0)
                tb.FontFamily = new FontFamily("Consolas");
            // Only range rows with no dimmed part are passed on here.
            if (PlantEditLayout.ControlOf(id) == PlantEditControl.Range && mark < 0) Hn.Number(tb);
            // The tooltip carries the full sentence without its marker, which matters when the
            // text is trimmed.
            tb.ToolTip = text.Replace("~", "");
            return tb;
        }

        // ───────────────────────── The door — the focused input of one metric ─────────────────────────

        private void OpenDoor(string id)
        {
            // An empty id opens nothing.
            if (string.IsNullOrEmpty(id)) return;
            // Setting _doorRow makes the next render draw RenderDoor. The row is also marked lit,
            // so it is highlighted when the ledger returns.
            _doorRow = id;
            _lit = id;
            if (id == RenameRow) _renaming = true;
            // The snapshot holds each key's value in _props, or null when absent, and whether the
            // key was already marked changed. CloseDoor(false) uses it to undo. A null means the
            // key is removed again on cancel.
            _doorWas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _doorWasChanged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var k in DoorKeys(id))
            {
                string v;
                _doorWas[k] = _props.TryGetValue(k, out v) ? v : null;
                if (_changed.Contains(k)) _doorWasChanged.Add(k);
            }
            // The shelf lives outside _props, so its id and changed mark are saved separately.
            _doorShelfWas = _shelfId;
            if (_changed.Contains("shelf")) _doorWasChanged.Add("shelf");

            var ctl = PlantEditLayout.ControlOf(id);
            // The shelf, the water group, and Pick rows not drawn as option rows open as pickers
            // through _picker. RenderLedger closes such a door once _picker is cleared.
            _doorPicker = false;
            if (id == "shelf" || ctl == PlantEditControl.WaterGroup
                || (ctl == PlantEditControl.Pick && !PicksAsRows(id)))
            {
                _picker = id;
                _doorPicker = true;
            }

            // Focus is requested after the render, since the door's controls exist only once it
            // has drawn.
            Render(true);
            FocusSoon("first");
        }

        private IEnumerable<string> DoorKeys(string id)
        {
            // Renaming covers both genus and species.
            if (id == RenameRow) return new[] { "genus", "species" };
            // A null from RowKeys counts as no keys, and null entries are skipped.
            var ks = (PlantEditLayout.RowKeys(id) ?? new string[0]).Where(K => K != null).ToList();
            // The spacing row also snapshots spacing_mode, since RowText reads that mode, and a
            // cancel must restore it too.
            if (id == "spacing_per_m2") ks.Add("spacing_mode");
            return ks;
        }

        /// <summary>
        /// Close the door, keeping its keys or putting back what they held when it opened.
        /// </summary>
        private void CloseDoor(bool keep)
        {
            string id = _doorRow;
            // With no door open, closing does nothing.
            if (id == null) return;
            if (!keep && _doorWas != null)
            {
                // On cancel each snapshot key is restored: null removes it, and anything else is
                // written back. Its changed mark is dropped only if it was not marked before the
                // door opened. Its entries in _on and _words are removed as well.
                foreach (var kv in _doorWas)
                {
                    if (kv.Value == null) _props.Remove(kv.Key);
                    else _props[kv.Key] = kv.Value;
                    if (!_doorWasChanged.Contains(kv.Key)) _changed.Remove(kv.Key);
                    _on.Remove(kv.Key);
                    _words.Remove(kv.Key);
                }
                _rangeText.Remove(id);
                // A cancelled shelf door puts back the shelf id and, by the same rule, its changed
                // mark.
                if (id == "shelf")
                {
                    _shelfId = _doorShelfWas;
                    if (!_doorWasChanged.Contains("shelf")) _changed.Remove("shelf");
                }
            }
            // The row's range text is cleared whether kept or cancelled; on cancel this second
            // removal does nothing.
            _rangeText.Remove(id);
            // All door state is cleared, including _picker and _cust, so Render(false) draws the
            // ledger.
            _doorRow = null; _doorWas = null; _picker = null; _cust = null;
            _doorPicker = false;
            if (id == RenameRow) _renaming = false;
            Render(false);
        }

        /// <summary>
        /// Whether a row's options are drawn as rows of their own inside the door.
        /// </summary>
        private bool PicksAsRows(string id)
        {
            // Option rows need a field. "wind" qualifies by its id, and other rows only as Seg,
            // Pills or Tiles. Pick controls never qualify, so OpenDoor opens them as pickers. The
            // spacing row and colour fields never qualify either.
            var f = PlantEditLayout.FieldOf(id);
            if (f == null) return false;
            var ctl = PlantEditLayout.ControlOf(id);
            if (id != "wind" && ctl != PlantEditControl.Seg && ctl != PlantEditControl.Pills
                && ctl != PlantEditControl.Tiles) return false;
            if (id == "spacing_per_m2") return false;
            return f.Kind != PlantFields.Kind.Colours;
        }

        private void RenderDoor(PlantEditLayout.Screen scr, StackPanel host)
        {
            string id = _doorRow;
            string label = id == RenameRow ? "Genus · Species" : PlantEditLayout.LabelOf(id);
            string addsTo;
            if (id == RenameRow) addsTo = "they change together";
            else
            {
                // The crumb's note reads "any of N" for multi-choice option rows. Single-choice
                // rows read "one of three" or "one of N", plus " · was X" when Opened returns
                // text, as in "one of 4 · was Sun". Other rows say where edits land: the project's
                // copy when _job is set, else the library record.
                string was = Opened(id);
                var field = PlantEditLayout.FieldOf(id);
                addsTo = field != null && PicksAsRows(id) && PlantEditLayout.MultiOf(field)
                    ? "any of " + WordsOf(field).Count
                    : field != null && PicksAsRows(id)
                    ? (WordsOf(field).Count == 3 ? "one of three" : "one of " + WordsOf(field).Count)
                          + (was.Length > 0 ? " · was " + was : "")
                    : _job ? "this project's copy only" : "the library's record";
            }
            // The crumb's back action keeps the edits.
            host.Children.Add(Frame.CrumbBar(scr.Name, label, addsTo, () => CloseDoor(true)));

            var owner = new StackPanel();
            // choice picks the footer text: "box" by default, "any" or "one" for option rows, and
            // "pick" for picker doors, set further down.
            var choice = "box";
            var f = PlantEditLayout.FieldOf(id);
            if (id != RenameRow && PicksAsRows(id))
            {
                bool multi = PlantEditLayout.MultiOf(f);
                choice = multi ? "any" : "one";
                var on = OnOf(f);
                int wi = 0;
                foreach (var w in WordsOf(f))
                {
                    // A per-iteration copy of the word, captured by the click handler.
                    string word = w;
                    var nl = new StackPanel { Orientation = Orientation.Horizontal };
                    // A word gets its icon when IconOf returns one. Failing that, a wind word gets
                    // a run of ≈ marks, one more for each level, so the third word shows ≈≈≈.
                    var shape = IconOf(f, w, 18d);
                    if (shape != null)
                    {
                        shape.Margin = new Thickness(0, 0, 6, 0);
                        nl.Children.Add(shape);
                    }
                    else if (id == "wind")
                    {
                        nl.Children.Add(new TextBlock
                        {
                            Text = new string('≈', wi + 1),
                            Width = 30,
                            FontFamily = new FontFamily("Consolas"),
                            Foreground = B("HnInk3"),
                            VerticalAlignment = VerticalAlignment.Center
                        });
                    }
                    nl.Children.Add(Frame.Words(w, false, "HnInk"));
                    UIElement note = null;
                    // A wind row's note is the second element of WindScenes at the same index,
                    // shown only while the index is in range.
                    if (id == "wind" && wi < PlantEditLayout.WindScenes.Length)
                        note = Frame.Words(PlantEditLayout.WindScenes[wi][1], false, "HnInk3");
                    var rowBox = Frame.PickRow(owner, nl, note, Has(on, w),
                        () =>
                        {
                            // In multi-choice rows a click toggles the word and keeps the door
                            // open. In single-choice rows the word is toggled only if it is not
                            // already on, so clicking the current word never turns it off, and the
                            // door then closes keeping the choice.
                            if (multi) { Toggle(f, word); Render(false); }
                            else { if (!Has(OnOf(f), word)) Toggle(f, word); CloseDoor(true); }
                        }, id == "wind" ? 200 : 220);
                    AutomationProperties.SetName(rowBox, w);
                    // Each option row is tagged "opt|<field key>|<index>".
                    rowBox.Tag = "opt|" + f.Key + "|" + wi;
                    wi++;
                }
            }
            else
            {
                var one = new StackPanel { Margin = new Thickness(10, 8, 10, 8) };
                if (id == RenameRow)
                {
                    // The rename door stacks a label and a box for genus, then for species, with
                    // an 8 px gap above the species label.
                    foreach (var idb in new[] { "genus", "species" })
                    {
                        one.Children.Add(new TextBlock
                        {
                            Text = PlantEditLayout.LabelOf(idb),
                            FontSize = 12, Foreground = B("HnInk2"),
                            Margin = new Thickness(0, idb == "genus" ? 0 : 8, 0, 3)
                        });
                        var t = Box(idb);
                        t.MinHeight = 28;
                        one.Children.Add(WithHint(t, PlantEditLayout.EmptyHint(idb)));
                    }
                    // Outside a project the rename door adds NameNote("identity") below the boxes.
                    if (!_job) one.Children.Add(NameNote("identity"));
                }
                else
                {
                    UIElement drawn = null;
                    // If Value throws, the fault is noted and the door shows the message in place
                    // of the editor.
                    try { drawn = Value(id, one); }
                    catch (Exception X)
                    {
                        Fault.Note("PlantEditWindow — the door " + id, X);
                        one.Children.Add(Note("This could not be drawn: " + X.Message, "bad"));
                    }
                    if (drawn != null) one.Children.Add(drawn);
                    // Any TextBox from Walk that accepts Return is made at least 84 px tall.
                    foreach (var tx in Walk(one).OfType<TextBox>())
                        if (tx.AcceptsReturn) tx.MinHeight = Math.Max(tx.MinHeight, 84);
                }
                owner.Children.Add(one);
            }
            host.Children.Add(Frame.LedgerBar(DoorBarTitle(id),
                DoorBarSub(id), owner));
            // A picker door would otherwise show the "box" footer, so it switches to "pick".
            if (choice == "box" && _doorPicker) choice = "pick";
            host.Children.Add(new TextBlock
            {
                Text = PlantEditLayout.DoorFoot(choice), FontSize = 12,
                Foreground = B("HnInk3"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(4, 2, 4, 0)
            });
        }

        /// <summary>The title of the door's bar.</summary>
        private static string DoorBarTitle(string id)
        {
            // The three scale rows and the rename door get their own bar titles; every other row
            // uses its label.
            if (id == "wind") return "How Much Wind It Takes";
            if (id == "water_category") return "How Much Water It Takes";
            if (id == "sun") return "How Much Sun It Takes";
            if (id == RenameRow) return "Its Botanical Name";
            return PlantEditLayout.LabelOf(id);
        }

        /// <summary>The line under the door's bar title.</summary>
        private string DoorBarSub(string id)
        {
            if (id == "wind" || id == "water_category" || id == "sun")
                return "the walks and the schedule read the word";
            if (id == RenameRow) return "the title, the schedule and every tag that prints it";
            if (id == "shelf") return "the library shelf it sits on";
            if (id == "water_group")
                return "the rule's answer, or a group of your own";
            // Remaining rows are told apart only by whether the door opened as a picker.
            if (_doorPicker) return "picked here, read by the schedule";
            return "typed here, read by the schedule";
        }

        // ─────────────────────────── The project's own columns ───────────────────────────

        private List<Db.OwnColumn> OwnColumns()
        {
            // A failed read is noted and gives an empty list, so the screen draws with no own
            // columns.
            try { return Db.OwnColumns("soft"); }
            catch (Exception X)
            {
                Fault.Note("PlantEditWindow — this project's own columns were not read", X);
                return new List<Db.OwnColumn>();
            }
        }

        /// <summary>How many own columns this project has; none outside a project.</summary>
        private int OwnColumnCount()
        {
            if (!_job) return 0;
            return OwnColumns().Count;
        }

        /// <summary>
        /// The project's own columns with this plant's values, and the row that adds a column.
        /// </summary>
        private UIElement OwnScreen()
        {
            var grid = Table();
            foreach (var c in OwnColumns())
            {
                // Each column's value is read on its first draw and cached in _ownVals. Later
                // renders reuse the cache, so typed, unsaved text survives a redraw. A failed read
                // caches an empty string.
                if (!_ownVals.ContainsKey(c.Key))
                {
                    try { _ownVals[c.Key] = Db.OwnValue(_def.Id, null, c.Key); }
                    catch (Exception X)
                    {
                        Fault.Note("PlantEditWindow — a custom column's value", X);
                        _ownVals[c.Key] = "";
                    }
                }
                var value = new StackPanel();
                var row = new DockPanel { LastChildFill = true };
                // _ownAsk holds the key of the column awaiting removal. That row shows Keep and
                // Take It Off in place of the ✕. Right-docked children fill from the right, so
                // Keep sits rightmost, then Take It Off, then any unit, with the box filling the
                // rest.
                if (_ownAsk == c.Key)
                {
                    var keep = Small("Keep", () => { _ownAsk = null; Render(false); });
                    keep.Margin = new Thickness(4, 0, 0, 0);
                    DockPanel.SetDock(keep, Dock.Right);
                    row.Children.Add(keep);
                    var off = Small("Take It Off", () => OwnRemove(c));
                    off.Margin = new Thickness(4, 0, 0, 0);
                    DockPanel.SetDock(off, Dock.Right);
                    row.Children.Add(off);
                    // Take It Off is registered as "ownask", the focus target the ✕ handler asks
                    // FocusSoon for after it renders.
                    _focus["ownask"] = off;
                }
                else
                {
                    var off = Hn.RowAct(this, "✕", "Take this column off this project's plant schedule.",
                        null, () => { _ownAsk = c.Key; Render(false); FocusSoon("ownask"); });
                    off.Margin = new Thickness(4, 0, 0, 0);
                    DockPanel.SetDock(off, Dock.Right);
                    row.Children.Add(off);
                }
                if (!string.IsNullOrEmpty(c.Unit))
                {
                    var unit = new TextBlock { Text = c.Unit, FontSize = 11, Foreground = B("HnInk3"),
                        Margin = new Thickness(5, 0, 3, 0), VerticalAlignment = VerticalAlignment.Center };
                    DockPanel.SetDock(unit, Dock.Right);
                    row.Children.Add(unit);
                }
                var box = new TextBox { Style = (Style)FindResource("PeBox"), Text = _ownVals[c.Key] ?? "" };
                Amber(box, _changed.Contains(c.Key));
                AutomationName(box, c.Label);
                box.TextChanged += (o, e) =>
                {
                    // Text equal to the cached value is ignored, so building the box does not mark
                    // it changed. A real edit updates the cache, marks the key changed, clears
                    // _msg, turns the box amber and calls Live.
                    if (string.Equals(box.Text ?? "", _ownVals[c.Key] ?? "", StringComparison.Ordinal)) return;
                    _ownVals[c.Key] = box.Text ?? "";
                    _changed.Add(c.Key);
                    _msg = null;
                    Amber(box, true);
                    Live();
                };
                row.Children.Add(box);
                value.Children.Add(row);
                if (_ownAsk == c.Key)
                {
                    int held = 0;
                    // If counting fails, the fault is noted and the count stays 0, so the prompt
                    // says no plant holds a value. A count of 1 reads "1 plant holds a value, and
                    // the values go with the column."
                    try { held = Db.OwnValueCount(c.Domain, c.Key); }
                    catch (Exception X) { Fault.Note("PlantEditWindow — how many plants hold the column", X); }
                    value.Children.Add(Note("Take it off this project's plant schedule? "
                        + (held == 0 ? "No plant holds a value in it yet."
                          : held + (held == 1 ? " plant holds a value" : " plants hold a value")
                            + ", and the values go with the column.")));
                }
                // The label is title-cased, with a null label shown as empty.
                OwnRow(grid, TitleCase.Of(c.Label ?? ""), value);
            }

            var bottom = new StackPanel();
            if (!_ownAdding)
            {
                // Starting to add clears the name and unit, re-renders, and then focuses the name
                // box registered as "ownnew:name".
                var add = Small("＋ Add a Property", () =>
                {
                    _ownAdding = true;
                    _ownName = ""; _ownUnit = "";
                    Render(false); FocusSoon("ownnew:name");
                });
                add.HorizontalAlignment = HorizontalAlignment.Left;
                add.ToolTip = "A column this project's plant schedule can carry: "
                    + "Caliper (in), Wooden Box (cm), whatever this office prints.";
                bottom.Children.Add(add);
            }
            else
            {
                var line = new StackPanel { Orientation = Orientation.Horizontal };
                var name = new TextBox { Style = (Style)FindResource("PeBox"), Width = 150, Text = _ownName,
                    Tag = "ownnew|name" };
                // The boxes write straight into _ownName and _ownUnit, which refill them when the
                // screen is rebuilt.
                name.TextChanged += (o, e) => { _ownName = name.Text ?? ""; };
                AutomationName(name, "Name");
                var unit = new TextBox { Style = (Style)FindResource("PeBox"), Width = 64, Text = _ownUnit,
                    Tag = "ownnew|unit", Margin = new Thickness(6, 0, 0, 0) };
                unit.TextChanged += (o, e) => { _ownUnit = unit.Text ?? ""; };
                unit.ToolTip = "Optional. With a unit the header prints \"CALIPER (in)\".";
                AutomationName(unit, "Unit");
                line.Children.Add(WithHint(name, "Name"));
                line.Children.Add(WithHint(unit, "Unit"));
                var go = Small("Add", OwnAdd);
                go.Background = B("HnSel");
                go.BorderBrush = B("HnSelEdge");
                go.Foreground = B("HnSelInk");
                go.Margin = new Thickness(6, 0, 4, 0);
                line.Children.Add(go);
                line.Children.Add(Small("Cancel", () => { _ownAdding = false; Render(false); }));
                bottom.Children.Add(line);
                _focus["ownnew:name"] = name;
            }
            // The bottom row is labelled "New Column" only while a column is being added.
            OwnRow(grid, _ownAdding ? "New Column" : "", bottom);
            return grid;
        }

        /// <summary>One key-value row down the project's own ledger.</summary>
        private void OwnRow(Grid g, string label, UIElement cell)
        {
            // The new row goes at index n, the current row count, with the key cell in column 0
            // and the value cell in column 1.
            int n = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The key cell draws right and bottom lines, and the value cell only a bottom line, so
            // the rows form a ruled two-column ledger.
            var key = new Border
            {
                Background = B("HnKeyCell"), BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(0, 0, 1, 1),
                Padding = new Thickness(8, 6, 8, 4),
                Child = new TextBlock { Text = label, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Foreground = B("HnInk2") }
            };
            var val = new Border
            {
                BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(8, 4, 6, 4), MinHeight = 30, Child = cell
            };
            Grid.SetRow(key, n); Grid.SetColumn(key, 0);
            Grid.SetRow(val, n); Grid.SetColumn(val, 1);
            g.Children.Add(key);
            g.Children.Add(val);
        }
    }
}
