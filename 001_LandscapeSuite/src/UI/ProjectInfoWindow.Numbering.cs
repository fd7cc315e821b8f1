/*
 * Builds the sheet-number pane: a diagram of the parts a sheet number is made of, one row per
 * part, a detail box for the selected ("lit") part where typed codes and their names are edited,
 * and a group for the three title-block-only words. Edits go into the dictionaries _codes, _names
 * and _tbWords and are compared with their loaded copies _codes0, _names0 and _tbWords0 to turn
 * changed boxes amber and to report through Touched. SaveTbWords and SaveNotes write only what
 * differs from those copies, then make the copies match, so calling them again writes nothing.
 * BuildNumber must run first, because RenderParts and Light return early while _numRow or _litBox
 * is null. Team data loads once, on demand, through LoadTeam.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;
using LandscapeSuite.Data;
using static LandscapeSuite.Core.SheetSet;

namespace LandscapeSuite.UI
{
    public partial class ProjectInfoWindow : Window
    {
        // Save the General Notes list that is on the screen — only when it
        // really changed, so moving about the window never writes a thing.
        private void SaveNotes()
        {
            // A null list means the notes were never loaded into this window, so there is nothing
            // to compare or write.
            if (_notesList == null) return;
            string now = Core.TitleBlocks.TbProjectWords.NotesJson(_notesList);
            // The JSON of the list on screen is compared, as text, with the JSON taken at the last
            // load or save; identical text means no write and no "lately" entry.
            if (string.Equals(now, _notes0Json, StringComparison.Ordinal)) return;
            Db.SetSetting("pj_general_notes", now);
            // Only notes whose Id was not in the last saved set count as added; removing or
            // editing a note adds nothing. Example: 5 saved notes plus one new one gives added = 1
            // and "1 general note added".
            int added = 0;
            foreach (Core.TitleBlocks.TbNote n in Core.TitleBlocks.TbProjectWords.NotesFrom(now))
                if (!_noteIds0.Contains(n.Id)) added++;
            if (added > 0)
                Db.LatelyAdd("notes", added + (added == 1 ? " general note added" : " general notes added"));
            // The list is reread from the JSON just written and the baseline text and id set are
            // reset to it, so a second call with no edits stops at the equality check.
            _notesList = Core.TitleBlocks.TbProjectWords.NotesFrom(now);
            _notes0Json = now;
            _noteIds0 = new HashSet<string>(StringComparer.Ordinal);
            foreach (Core.TitleBlocks.TbNote n in _notesList) _noteIds0.Add(n.Id);
        }

        /// <summary>
        /// Returns the parts for the current pattern, each with its text for a sample sheet, after
        /// SyncFields brings typed values in. With no context or no naming it builds from an empty
        /// segment list.
        /// </summary>
        private List<Core.NumberParts.Part> Parts()
        {
            SyncFields();

            // An example sheet: each segment reads as that sheet would print it.
            ProjectSheet s = SampleOrFirst();

            // Build gets the pattern's title segments, the current codes, and a function that
            // turns each segment into its text for sheet s.
            return Core.NumberParts.Build(_ctx != null && _ctx.Nm != null ? _ctx.Nm.Title : new List<Seg>(),
                _codes, sg => SegText(sg, s, _ctx));
        }

        /// <summary>
        /// Clears and rebuilds the whole pane, creating the containers that RenderParts, PaintLit
        /// and Light fill afterwards: _numRow, _numRows, _kept and _litBox.
        /// </summary>
        private void BuildNumber()
        {
            PaneNumber.Children.Clear();
            var body = new StackPanel { Margin = new Thickness(8) };

            // The diagram, with the parts lit. The diagram fits its pane by
            // shrinking only; a short one stays at full size.
            _numRow = new StackPanel { Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center };
            body.Children.Add(new Viewbox { Child = _numRow,
                StretchDirection = StretchDirection.DownOnly, Stretch = Stretch.Uniform,
                MaxWidth = 590, Margin = new Thickness(0, 6, 0, 4) });

            // The caption names the sample sheet and its category when there is one; otherwise it
            // says the diagram shows the first sheet.
            ProjectSheet s = Sample();
            _numSub = Hn.Hint(this, s != null
                ? "as sheet " + s.Number + " · " + CatOf(s, _ctx.DwgCat)
                : "as the first sheet would print it");
            _numSub.Margin = new Thickness(0);
            _numSub.HorizontalAlignment = HorizontalAlignment.Center;
            _numSub.TextWrapping = TextWrapping.NoWrap;
            body.Children.Add(_numSub);

            _litBox = new Border { BorderBrush = Hn.Br(this, "HnSelEdge"),
                BorderThickness = new Thickness(1), Background = Hn.Br(this, "HnWindow"),
                Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 8, 0, 8) };
            body.Children.Add(_litBox);

            _numRows = new StackPanel();
            body.Children.Add(_numRows);

            _kept = new TextBlock { FontSize = 11, Foreground = Hn.Br(this, "HnInk3"),
                Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
            body.Children.Add(_kept);

            Button nb = Hn.BtnSmall(this, "Change the Pattern…", () => OpenNaming());
            nb.ToolTip = "Set Up the Set ▸ The Numbers: the sheet-number pattern, which prints the codes typed here. Asks to save first when something is not saved.";
            PaneNumber.Children.Add(Hn.Titled(this, "Every Sheet Number Is Built From These Parts", "", null, body, nb));

            PaneNumber.Children.Add(TbOnlyGroup());
            // Light refills the detail box for the part that was lit before and then calls
            // RenderParts, which is what first fills the diagram. If _lit is empty, Light returns
            // early and the diagram stays empty until something else renders it.
            Light(_lit);
        }

        // The three words that go in a sheet's title block and nowhere else.
        private FrameworkElement TbOnlyGroup()
        {
            // The words are read from settings only once per window, so a rebuilt pane keeps what
            // was typed. _tbWords0 is a separate copy that serves as the baseline for amber edges
            // and for SaveTbWords.
            if (_tbWords == null)
            {
                _tbWords = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (string[] row in Core.TitleBlocks.TbProjectWords.Cells)
                    _tbWords[row[0]] = (Db.GetSetting(row[0]) ?? "").Trim();
                _tbWords0 = new Dictionary<string, string>(_tbWords, StringComparer.Ordinal);
            }
            var col = new StackPanel { Margin = new Thickness(8, 6, 8, 6) };
            var cells = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (string[] row in Core.TitleBlocks.TbProjectWords.Cells)
            {
                // Each Cells row holds the setting key, the visible label and the accessible name,
                // which Touched also uses.
                string key = row[0], label = row[1], named = row[2];
                cells.Children.Add(new TextBlock { Text = label, FontSize = 11.5,
                    Foreground = Hn.Br(this, "HnInk2"), VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0) });
                TextBox bx = Cell(_tbWords[key], NotesBoxH);
                bx.Height = 22; bx.FontFamily = new FontFamily("Consolas");
                System.Windows.Automation.AutomationProperties.SetName(bx, named);
                // The edge turns amber when the trimmed text differs from the baseline. It runs
                // once right away, so a rebuilt pane still shows earlier unsaved edits.
                Action edge = () => bx.BorderBrush = string.Equals(bx.Text.Trim(), _tbWords0[key], StringComparison.Ordinal)
                    ? Hn.Br(this, "HnEdge") : Hn.Br(this, "HnAmber");
                edge();
                // Text set while _loading is true is not treated as an edit.
                bx.TextChanged += (a, b) => { if (_loading) return;
                    _tbWords[key] = bx.Text.Trim(); edge();
                    // Touched gets whether the word still differs, so typing the original back
                    // clears its mark.
                    Touched(named, !string.Equals(_tbWords[key], _tbWords0[key], StringComparison.Ordinal)); };
                cells.Children.Add(bx);
                cells.Children.Add(new Border { Width = 18 });
            }
            col.Children.Add(cells);
            // With no project loaded the sentence reads "this project" instead of a code.
            col.Children.Add(new TextBlock { Text = "Typed once for " + (_p == null ? "this project" : _p.Code)
                + "; printed in your " + TbPaper() + "'s three cells only, never in the number on tabs and files.",
                TextWrapping = TextWrapping.Wrap, FontSize = 11,
                Foreground = Hn.Br(this, "HnInk3"), Margin = new Thickness(0, 5, 0, 0) });
            Border group = Hn.Titled(this, "Printed in the Title Block Only", "3 words · typed once", null, col, null);
            group.Margin = new Thickness(0);
            return group;
        }

        // The selected template's paper: the three cells belong to it, so the
        // sentence under them names it. Never throws — plain text is the worst.
        private static string TbPaper()
        {
            try
            {
                Core.TitleBlocks.TbTemplate tbt = Core.TitleBlocks.TbStore.Current();
                // A blank or whitespace Paper falls through to the plain "title block".
                if (tbt != null && !string.IsNullOrWhiteSpace(tbt.Paper)) return tbt.Paper.Trim();
            }
            catch (Exception ex)
            {
                Core.Fault.Note("ProjectInfoWindow.TbPaper", ex);
            }
            return "title block";
        }

        // Write each changed title-block word, once.
        private void SaveTbWords()
        {
            // Null means the group was never built, so nothing can have been edited.
            if (_tbWords == null) return;
            foreach (KeyValuePair<string, string> kv in new List<KeyValuePair<string, string>>(_tbWords))
                if (!string.Equals(kv.Value, _tbWords0[kv.Key], StringComparison.Ordinal))
                {
                    // Each written key's baseline is updated straight away, so a second call
                    // writes only later edits.
                    Db.SetSetting(kv.Key, kv.Value);
                    _tbWords0[kv.Key] = kv.Value;
                }
        }

        /// <summary>
        /// Rebuilds the diagram cells, the per-part rows and the "kept" line from a fresh Parts().
        /// _partBoxes is cleared so PaintLit sees only the new cells. Does nothing before
        /// BuildNumber.
        /// </summary>
        private void RenderParts()
        {
            if (_numRow == null) return;

            List<Core.NumberParts.Part> parts = Parts();
            _numRow.Children.Clear();
            _numRows.Children.Clear();
            _partBoxes.Clear();

            foreach (Core.NumberParts.Part p in parts)
            {
                // Separators are plain text in the diagram: they can't be clicked and get no row
                // below.
                if (p.Sep)
                {
                    _numRow.Children.Add(new TextBlock { Text = p.Text,
                        FontFamily = new FontFamily("Consolas"), FontSize = 22,
                        FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk3"),
                        Height = 44, Padding = new Thickness(0, 6, 0, 0),
                        Margin = new Thickness(2, 0, 2, 0) });
                }
                else
                {
                    string k = p.Key;
                    var cell = new Border { MinWidth = 44, Height = 44,
                        Padding = new Thickness(8, 0, 8, 0),
                        Background = Hn.Br(this, "HnSunken"),
                        BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1),
                        Child = new TextBlock { Text = p.Text.Length == 0 ? " " : p.Text,
                            FontFamily = new FontFamily("Consolas"), FontSize = 24,
                            FontWeight = FontWeights.SemiBold,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center } };
                    var stack = new StackPanel { Cursor = Cursors.Hand,
                        Margin = new Thickness(2, 0, 2, 0), Background = Brushes.Transparent };
                    stack.Children.Add(cell);
                    stack.Children.Add(new TextBlock { Text = p.Label, FontSize = 10.5,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 3, 0, 0),
                        Foreground = Hn.Br(this, "HnInk3") });
                    stack.MouseLeftButtonUp += (a, b) => Light(k);
                    _numRow.Children.Add(stack);
                    // If a key appears twice, only its first cell is recorded and coloured by
                    // PaintLit, though clicking either one lights the key.
                    if (!_partBoxes.ContainsKey(k)) _partBoxes[k] = cell;

                    _numRows.Children.Add(PartRow(p));
                }
            }

            _kept.Inlines.Clear();
            // Each key that Kept returns becomes a link with its label and its code, or "(none)"
            // when blank. Clicking it lights that key, which opens its editor even though the
            // pattern does not print it.
            List<string> kept = Core.NumberParts.Kept(parts);
            if (kept.Count > 0)
            {
                _kept.Inlines.Add(new Run("Kept, not in this pattern: "));
                for (int i = 0; i < kept.Count; i++)
                {
                    string k = kept[i];
                    if (i > 0) _kept.Inlines.Add(new Run(" · "));
                    string v; _codes.TryGetValue(k, out v);
                    var link = new Hyperlink(new Run(Core.NumberParts.LabelOf(k) + " " + (string.IsNullOrWhiteSpace(v) ? "(none)" : v.Trim())));
                    link.Foreground = Hn.Br(this, "HnInk2");
                    link.Click += (a, b) => Light(k);
                    _kept.Inlines.Add(link);
                }
            }

            // Colours are applied last because the cells and rows were just recreated with default
            // colours.
            PaintLit();
        }

        /// <summary>
        /// One row per part: the label in 140 units, what fills the part in the remaining width,
        /// and the value right-aligned in 110 units. Tag holds the key so PaintLit can find the lit
        /// row.
        /// </summary>
        private Border PartRow(Core.NumberParts.Part p)
        {
            var g = new Grid { MinHeight = 22 };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });

            string who = null, nameOf = Core.NumberParts.NameOf(p.Key);
            if (nameOf != null) _names.TryGetValue(p.Key, out who);
            // The middle column is empty for "no". For a part with a NameOf entry it shows the
            // name typed for it, for "code" the project name, and for "text" a fixed phrase; every
            // other part says "from each sheet".
            string right = p.Key == "no" ? "" : nameOf != null ? (who ?? "")
                : p.Key == "code" ? _p?.Name ?? ""
                : p.Key == "text" ? "fixed in the pattern" : "from each sheet";

            var nm = new TextBlock { Text = p.Label, FontSize = 11.5,
                Foreground = Hn.Br(this, "HnInk2"), Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            var wh = new TextBlock { Text = right, FontSize = 11.5,
                Foreground = p.Fixed ? Hn.Br(this, "HnInk3") : Hn.Br(this, "HnInk"),
                Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis };
            var val = new TextBlock { Text = p.Text, FontSize = 11.5,
                FontFamily = new FontFamily("Consolas"), Foreground = Hn.Br(this, "HnInk"),
                Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(wh, 1); Grid.SetColumn(val, 2);
            g.Children.Add(nm); g.Children.Add(wh); g.Children.Add(val);

            var b = new Border { Child = g, Background = Hn.Br(this, "HnSunken"),
                BorderBrush = Hn.Br(this, "HnRowLine"),
                BorderThickness = new Thickness(0, 0, 0, 1), Cursor = Cursors.Hand, Tag = p.Key };
            b.MouseLeftButtonUp += (a, e) => Light(p.Key);
            return b;
        }

        /// <summary>
        /// The lit key is matched case-insensitively. "Changed" applies only to typed keys and
        /// compares trimmed codes: a saved "A" with "B " typed turns amber, and typing "A " back
        /// clears it. Amber wins over the lit colour.
        /// </summary>
        private void PaintLit()
        {
            foreach (KeyValuePair<string, Border> kv in _partBoxes)
            {
                bool lit = string.Equals(kv.Key, _lit, StringComparison.OrdinalIgnoreCase);
                string def; _codes0.TryGetValue(kv.Key, out def);
                string now; _codes.TryGetValue(kv.Key, out now);
                bool changed = Array.IndexOf(Core.NumberParts.Typed, kv.Key) >= 0
                    && !string.Equals((def ?? "").Trim(), (now ?? "").Trim(), StringComparison.Ordinal);

                kv.Value.BorderBrush = lit ? Hn.Br(this, "HnSelEdge") : Hn.Br(this, "HnEdge");
                ((TextBlock)kv.Value.Child).Foreground = changed ? Hn.Br(this, "HnAmber")
                    : lit ? Hn.Br(this, "HnSelDim")
                    : Array.IndexOf(Core.NumberParts.Typed, kv.Key) >= 0
                        ? Hn.Br(this, "HnInk") : Hn.Br(this, "HnInk2");
            }
            // The rows were just rebuilt by RenderParts, so only the lit one needs its background
            // and all its text recoloured.
            foreach (object o in _numRows.Children)
                if (o is Border b)
                {
                    bool lit = string.Equals(b.Tag as string, _lit, StringComparison.OrdinalIgnoreCase);
                    b.Background = lit ? Hn.Br(this, "HnSel") : Hn.Br(this, "HnSunken");
                    foreach (object q in ((Grid)b.Child).Children)
                        if (q is TextBlock t && lit) t.Foreground = Hn.Br(this, "HnSelInk");
                }
        }

        // Light a part up: the add-on fills only for a typed code.
        private void Light(string key)
        {
            // Before BuildNumber, or with no key, nothing changes, and _lit keeps its old value.
            if (_litBox == null || string.IsNullOrEmpty(key)) return;
            _lit = key;
            bool typed = Array.IndexOf(Core.NumberParts.Typed, key) >= 0;

            var sp = new StackPanel();
            // The heading starts as the key's label, becomes "Fixed Text" for "text", and is then
            // replaced by the pattern's own label from the first non-separator part with that key.
            sp.Children.Add(new TextBlock { Text = Core.NumberParts.LabelOf(key == "text" ? "text" : key),
                FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnSelDim"),
                Margin = new Thickness(0, 0, 0, 6) });
            if (key == "text") ((TextBlock)sp.Children[0]).Text = "Fixed Text";
            // The real pattern label when it differs (Discipline letter, From File Name…)
            foreach (Core.NumberParts.Part pt in Parts())
                if (pt.Key == key && !pt.Sep) { ((TextBlock)sp.Children[0]).Text = pt.Label; break; }

            // Only typed keys get editors; other keys show just the heading and help.
            if (typed)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 0, 6) };
                // A Name box appears only for keys that NameOf names.
                if (Core.NumberParts.NameOf(key) != null)
                {
                    row.Children.Add(new TextBlock { Text = "Name", Style = (Style)FindResource("HnLabel"),
                        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
                    _names.TryGetValue(key, out string nm);
                    TextBox nb = Cell(nm ?? "", 220);
                    System.Windows.Automation.AutomationProperties.SetName(nb, Core.NumberParts.NameOf(key));
                    Hn.Placeholder(this, nb, "the name for people");
                    // The edge compares the box's real text, trimmed, with the saved name; a key
                    // missing from _names0 counts as empty.
                    Action nEdge = () => nb.BorderBrush = string.Equals(Hn.RealText(nb).Trim(),
                        (_names0.TryGetValue(key, out string d0) ? d0 ?? "" : "").Trim(), StringComparison.Ordinal)
                        ? Hn.Br(this, "HnEdge") : Hn.Br(this, "HnAmber");
                    nEdge();
                    nb.TextChanged += (a, b) => { if (_loading) return;
                        // The untrimmed text is stored, while comparisons trim. The rows and facts
                        // are redrawn because the rows' middle column shows this name.
                        _names[key] = Hn.RealText(nb); nEdge();
                        Touched(Core.NumberParts.NameOf(key), !string.Equals(Hn.RealText(nb).Trim(),
                            (_names0.TryGetValue(key, out string d0) ? d0 ?? "" : "").Trim(), StringComparison.Ordinal));
                        // RenderParts leaves _litBox alone, so the box being typed in keeps its
                        // focus.
                        RenderParts(); FillFacts(); };
                    row.Children.Add(nb);
                    row.Children.Add(new Border { Width = 10 });
                }
                row.Children.Add(new TextBlock { Text = "Code", Style = (Style)FindResource("HnLabel"),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
                _codes.TryGetValue(key, out string v);
                TextBox cb = Cell(v ?? "", 80);
                cb.FontFamily = new FontFamily("Consolas"); cb.FontSize = 12.5;
                cb.TextAlignment = TextAlignment.Center;
                System.Windows.Automation.AutomationProperties.SetName(cb, Core.NumberParts.LabelOf(key));
                Action cEdge = () => cb.BorderBrush = string.Equals(cb.Text.Trim(),
                    (_codes0.TryGetValue(key, out string d0) ? d0 ?? "" : "").Trim(), StringComparison.Ordinal)
                    ? Hn.Br(this, "HnEdge") : Hn.Br(this, "HnAmber");
                cEdge();
                cb.TextChanged += (a, b) => { if (_loading) return;
                    // Codes are stored trimmed, and every keystroke redraws the diagram so the
                    // cell follows the typing.
                    _codes[key] = cb.Text.Trim(); cEdge();
                    Touched(Core.NumberParts.LabelOf(key), !string.Equals(
                        (_codes0.TryGetValue(key, out string d0) ? d0 ?? "" : "").Trim(), cb.Text.Trim(),
                        StringComparison.Ordinal));
                    RenderParts(); };
                // Return moves focus to the next control and is marked handled.
                cb.KeyDown += (o, e) => { if (e.Key == System.Windows.Input.Key.Return) { e.Handled = true;
                    cb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next)); } };
                row.Children.Add(cb);
                sp.Children.Add(row);
            }
            sp.Children.Add(new TextBlock { Text = Core.NumberParts.Help(key), FontSize = 11.5,
                Foreground = Hn.Br(this, "HnInk2"), TextWrapping = TextWrapping.Wrap });
            _litBox.Child = sp;

            // The diagram and rows are redrawn so the new lit part shows.
            RenderParts();
        }

        private void LoadTeam()
        {
            // Loads only once; a non-null _people means it already ran.
            if (_people != null) return;
            _people = Core.TitleBlocks.TbPeople.LoadPeople();
            _parties = Core.TitleBlocks.TbPeople.LoadParties();
            // Seeding runs before the baseline JSON is taken, so seeded cards do not show as
            // unsaved changes.
            SeedParties();
            _image = Db.GetSetting("pj_tb_image") ?? "";
            _people0 = Core.TitleBlocks.TbPeople.PeopleJson(_people);
            _parties0 = Core.TitleBlocks.TbPeople.PartiesJson(_parties);
            _image0 = _image;
            // A copy of every saved logo, keyed by its role's slug.
            _savedLogos.Clear();
            // For each role slug, the first party with a logo supplies the saved copy; later
            // parties with the same slug are ignored.
            foreach (Core.TitleBlocks.TbParty pr in _parties)
                if (pr != null && !string.IsNullOrEmpty(pr.Logo))
                {
                    string ck = Core.TitleBlocks.TbProjectWords.Slug(pr.Role);
                    if (!_savedLogos.ContainsKey(ck)) _savedLogos[ck] = pr.Logo;
                }
        }

        // A project's very first Parties save — one with no Parties setting
        // yet, never one already on file — starts from two cards rather than
        // an empty list: an Owner and the Main Consultant, named with the
        // office's own name. Either card still on file means this is no first save.
        private void SeedParties()
        {
            try
            {
                // Any party in memory, or any non-blank saved Parties setting, means this is not a
                // first save.
                if (_parties.Count > 0 || !string.IsNullOrWhiteSpace(Db.GetSetting("pj_parties"))) return;
                _parties.Add(new Core.TitleBlocks.TbParty { Role = "Owner", Name = "" });
                _parties.Add(new Core.TitleBlocks.TbParty { Role = "Main Consultant", Name = OfficeName() });
                // The two cards are written right away, so the next load finds a Parties setting
                // and does not seed again.
                Core.TitleBlocks.TbPeople.SaveParties(_parties);
            }
            catch (Exception ex)
            {
                // On failure the error is noted and the window goes on with whatever _parties
                // holds.
                Core.Fault.Note("ProjectInfoWindow.SeedParties" +
                    " — the first Owner and Main Consultant cards were not written", ex);
            }
        }

        // The office's own name: the originator typed in this window, else
        // the project's consultant.
        private string OfficeName()
        {
            // The typed originator name wins when it isn't blank; otherwise the project's
            // consultant is used, or an empty string with no project.
            if (_names.TryGetValue("originator", out string o) && !string.IsNullOrWhiteSpace(o))
                return o.Trim();
            return (_p?.Consultant ?? "").Trim();
        }

        /// <summary>
        /// Makes sure the team data is loaded before returning the shared list, so edits made to it
        /// are the ones compared with _people0.
        /// </summary>
        private List<Core.TitleBlocks.TbPerson> TeamPeople()
        {
            LoadTeam();
            return _people;
        }

        private List<Core.TitleBlocks.TbParty> TeamParties()
        {
            // Same lazy load as TeamPeople; the returned list is the one SeedParties may have
            // filled.
            LoadTeam();
            return _parties;
        }
    }
}
