using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using LandscapeSuite.Core;
using LandscapeSuite.Core.TitleBlocks;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Project Info — the office's quick reference: the picture, the name, the code, the words a
    /// sheet prints, and the general notes every sheet shares.
    /// </summary>
    public partial class ProjectInfoWindow : Window
    {
        /// <summary>The left pane's reference card — the first thing under the code.</summary>
        private void BuildLeft()
        {
            LeftCol.Children.Clear();
            var col = new StackPanel { Margin = new Thickness(10) };

            var kpSlot = KeyPlanSlot(out int kpCuts);   // a quick read of this project's plan
            col.Children.Add(kpSlot);
            // key plan: shown, and the control to change it
            var kpRow = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 6, 0, 0) };
            var editKp = Hn.BtnSmall(this, "Change the Picture…", delegate { OpenCuts(); });
            editKp.ToolTip = "Sheets ▸ How the Site Is Cut: the key plan this picture is painted from. " +
                "Asks to save first when something is not saved.";
            DockPanel.SetDock(editKp, Dock.Right);
            kpRow.Children.Add(editKp);
            // A count of 1 is singular; zero reads "none yet" rather than "0 cuts".
            var kpHint = Hn.Hint(this, kpCuts > 0
                ? "Key Plan · " + kpCuts + " cut" + (kpCuts == 1 ? "" : "s")
                : "Key Plan · none yet");
            kpHint.Margin = new Thickness(0);
            kpHint.VerticalAlignment = VerticalAlignment.Center;
            kpRow.Children.Add(kpHint);
            col.Children.Add(kpRow);

            var name0 = _p != null ? _p.Name ?? "" : "";
            // the project's name reads as a header, not a data field: transparent at rest; the 1-px edge
            // is the field's true edge and warms amber once it differs from the saved name
            _name = new TextBox
            {
                Text = name0, FontSize = 20, FontWeight = FontWeights.SemiBold,
                Height = 30, Padding = new Thickness(3, 0, 3, 0), Margin = new Thickness(-4, 12, 0, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = Brushes.Transparent, BorderBrush = Brushes.Transparent, BorderThickness = new Thickness(1),
                Foreground = Hn.Br(this, "HnInk"), CaretBrush = Hn.Br(this, "HnInk"),
                ToolTip = "Type to rename; waits for Save",
            };
            System.Windows.Automation.AutomationProperties.SetName(_name, "Name");
            Hn.Placeholder(this, _name, "the project's name");
            Action edge = () =>
            {
                // The comparison trims both sides, so spaces around the name never mark it
                // changed. The baseline is the name captured when the pane was built.
                bool dirty = !string.Equals(Hn.RealText(_name).Trim(), name0.Trim(), StringComparison.Ordinal);
                _name.Background = _name.IsKeyboardFocused ? Hn.Br(this, "HnSunken") : Brushes.Transparent;
                // Amber beats the focus and hover edges, so an unsaved rename stays visible while
                // typing.
                _name.BorderBrush = dirty ? Hn.Br(this, "HnAmber")
                    : _name.IsKeyboardFocused ? Hn.Br(this, "HnSelEdge")
                    : _name.IsMouseOver ? Hn.Br(this, "HnEdge2") : Brushes.Transparent;
            };
            // The track is ticked on every keystroke and cleared again once the text matches the
            // opening name.
            _name.TextChanged += delegate { edge(); Touched("Name",
                !string.Equals(Hn.RealText(_name).Trim(), name0.Trim(), StringComparison.Ordinal)); };
            _name.GotKeyboardFocus += delegate { edge(); };
            _name.LostKeyboardFocus += delegate { edge(); };
            _name.MouseEnter += delegate { edge(); };
            _name.MouseLeave += delegate { edge(); };
            col.Children.Add(_name);
            var identity = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            _codeBig = new TextBlock
            {
                Text = _p != null ? _p.Code ?? "" : "",
                FontFamily = new FontFamily("Consolas"), FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = Hn.Br(this, "HnOk"), VerticalAlignment = VerticalAlignment.Center,
            };
            var codeChip = new Border
            {
                Child = _codeBig, Padding = new Thickness(3, 0, 3, 0), Margin = new Thickness(-4, 0, 8, 0),
                BorderThickness = new Thickness(1), BorderBrush = Brushes.Transparent, CornerRadius = new CornerRadius(2),
                Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Change the Code · press it again to keep " + (_p == null ? "the code" : _p.Code),
            };
            // the edge says a chip is a control
            codeChip.MouseEnter += delegate { codeChip.BorderBrush = Hn.Br(this, "HnEdge2"); };
            codeChip.MouseLeave += delegate { codeChip.BorderBrush = Brushes.Transparent; };
            codeChip.MouseLeftButtonUp += delegate { ChangeCode(); };
            identity.Children.Add(codeChip);
            // a chip, not a link: the menu opens on a click
            _statusChip = Hn.Chip(this, StatusWord() + " ▾", false);
            _statusChip.Cursor = System.Windows.Input.Cursors.Hand;
            _statusChip.ToolTip = "The project's status: set at once, Put It Back on the foot";
            _statusChip.MouseEnter += delegate { _statusChip.BorderBrush = Hn.Br(this, "HnEdge2"); };
            _statusChip.MouseLeave += delegate { _statusChip.BorderBrush = Hn.Br(this, "HnEdge"); };
            _statusChip.MouseLeftButtonUp += delegate { StatusMenu(); };
            identity.Children.Add(_statusChip);
            col.Children.Add(identity);

            // the code's editor: its own card, called 'Change the Code', hidden until asked for
            var codeCard = new StackPanel();
            codeCard.Children.Add(new TextBlock { Text = "Change the Code", Style = (Style)FindResource("HnLabel"), Margin = new Thickness(0, 0, 0, 4) });
            _codeBox = Cell(_p != null ? _p.Code ?? "" : "", 110);
            _codeBox.FontFamily = new FontFamily("Consolas");
            // Upper casing and the 12-character cap apply only to what is typed, not to text set
            // in code.
            _codeBox.CharacterCasing = CharacterCasing.Upper;
            _codeBox.MaxLength = 12;
            _codeBox.HorizontalAlignment = HorizontalAlignment.Left;
            // Checks are skipped while _loading is set, so filling the box in code does not run
            // CheckCode.
            _codeBox.TextChanged += (s, e) => { if (!_loading) CheckCode(); };
            codeCard.Children.Add(_codeBox);
            _codeCheck = new TextBlock { FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };   // the check can take two lines (NeverGrow enforces)
            NeverGrow.Text(_codeCheck, 2, new[] { "x" });
            codeCard.Children.Add(_codeCheck);
            _codeCard = new Border
            {
                Child = codeCard, Background = Hn.Br(this, "HnSunken"),
                BorderBrush = Hn.Br(this, "HnEdge2"), BorderThickness = new Thickness(1),
                Padding = new Thickness(8), Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed,
            };
            col.Children.Add(_codeCard);
            // who it is for, who drew it, the discipline, the site and the volume
            _facts = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            FillFacts();
            col.Children.Add(_facts);

            col.Children.Add(new Border { Height = 1, Background = Hn.Br(this, "HnDivider"), Margin = new Thickness(0, 12, 0, 10) });
            col.Children.Add(new TextBlock { Text = "A Sheet Prints", Style = (Style)FindResource("HnLabel"), Margin = new Thickness(0, 0, 0, 4) });
            _prints = new TextBlock { FontFamily = new FontFamily("Consolas"), FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk"), TextTrimming = TextTrimming.CharacterEllipsis };
            col.Children.Add(new Border { Child = _prints, Background = Hn.Br(this, "HnSunken"), BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1), Padding = new Thickness(8, 6, 8, 6) });
            var sample = Sample();
            // With no sample sheet, the hint falls back to a general wording instead of a sheet
            // number.
            _printsSub = Hn.Hint(this, sample != null
                ? "as sheet " + sample.Number + " · " + SheetSet.CatOf(sample, _ctx.DwgCat)
                : "as the first sheet would print it");
            _printsSub.Margin = new Thickness(0, 4, 0, 0);
            _printsSub.TextTrimming = TextTrimming.CharacterEllipsis;     // a long category word cuts off, never widens the card
            _printsSub.TextWrapping = TextWrapping.NoWrap;
            col.Children.Add(_printsSub);

            LeftCol.Children.Add(col);
        }

        /// <summary>The live key plan — a thumbnail of its saved places; a muted frame when there is none,
        /// so the pane holds its place.</summary>
        private FrameworkElement KeyPlanSlot(out int cuts)
        {
            // Cuts is set before anything can throw, so the hint below always has a count. It can
            // be above zero while the empty frame shows, when painting gave nothing or failed.
            cuts = 0;
            try
            {
                if (_ctx != null && _ctx.Kp != null && _ctx.Kp.Saved)
                {
                    cuts = SheetSet.Frames(_ctx.Kp).Count;
                    if (cuts > 0)
                    {
                        var canvas = new Canvas { Width = 242, Height = 150, ClipToBounds = true };
                        var tip = KeyPlanPicture.Paint(this, canvas, _ctx.Kp, new KeyPlanPicture.Opts { FontMax = 10.5 });
                        // The picture is used only when Paint returns something. Otherwise the
                        // same-sized empty frame keeps the pane's layout.
                        if (tip != null)
                            return new Border
                            {
                                Child = canvas, Width = 242, Height = 150,
                                Background = Hn.Br(this, "HnShot"),
                                BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1),
                            };
                    }
                }
            }
            catch (System.Exception ex) { Fault.Note("ProjectInfoWindow.KeyPlanSlot", ex); }
            return new Border
            {
                Width = 242, Height = 150, Background = Hn.Br(this, "HnShot"),
                BorderBrush = Hn.Br(this, "HnEdge2"), BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = "No Key Plan Yet", FontSize = 11.5, Foreground = Hn.Br(this, "HnInk3"),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
        }

        /// <summary>Who it is for, who drew it, the discipline, the site and the volume. With none of them
        /// set yet, the rows stay as a door into The Number's fields.</summary>
        private void FillFacts()
        {
            if (_facts == null) return;
            _facts.Children.Clear();
            Func<string, string> V = k =>
            {
                // A missing key and a null value both read as an empty string, and values are
                // trimmed before any length test.
                string v; return _names.TryGetValue(k, out v) ? (v ?? "").Trim() : "";
            };
            var rows = new List<string[]>();   // {caption, value}
            if (V("client").Length > 0) rows.Add(new[] { "For ", V("client") });
            if (V("originator").Length > 0) rows.Add(new[] { "Drawn by ", V("originator") });
            if (V("discipline").Length > 0) rows.Add(new[] { "", V("discipline") });   // the discipline word is its own caption
            // For example, site "North" and volume "V2" give "North · V2". Volume alone gives
            // "V2", and site alone gives "North" with no dot.
            string sv = V("site") + (V("volume").Length > 0 ? (V("site").Length > 0 ? " · " : "") + V("volume") : "");
            if (sv.Length > 0) rows.Add(new[] { "", sv });
            // When nothing is set, the rows become Fill buttons instead of empty captions. The
            // method returns here so no fact lines follow.
            if (rows.Count == 0)
            {   // a door, not a missing thing — the fields live in The Number
                foreach (var caption in new[] { "For", "Drawn by" })
                {
                    var r = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
                    r.Children.Add(new TextBlock
                    {
                        Text = caption, Width = 60, FontSize = 11.5,
                        Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center,
                    });
                    var fill = Hn.BtnSmall(this, "Fill", delegate { GoTab(1); });
                    fill.ToolTip = "Opens The Number, where the name is typed beside its code";
                    r.Children.Add(fill);
                    _facts.Children.Add(r);
                }
                return;
            }
            foreach (var r in rows)
            {
                var line = new TextBlock { FontSize = 11.5, Foreground = Hn.Br(this, "HnInk"), TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 3) };
                if (r[0].Length > 0) line.Inlines.Add(new System.Windows.Documents.Run(r[0]) { Foreground = Hn.Br(this, "HnInk3") });
                line.Inlines.Add(new System.Windows.Documents.Run(r[1]));
                _facts.Children.Add(line);
            }
        }

        // ----- the project's status: the Put It Back foot, plus the suite-wide 'lately' line. -----

        /// <summary>The status as a word: a known status by its label, any other as the office wrote it.</summary>
        private string StatusWord()
        {
            int i = System.Array.IndexOf(Statuses, _status);
            // A status that is not in the list shows as written. Only a null status reads
            // "Active".
            return i >= 0 ? StatusLabels[i] : _status ?? "Active";
        }

        /// <summary>The statuses the office sets, as a menu under the chip.</summary>
        private void StatusMenu()
        {
            var menu = new ContextMenu { PlacementTarget = _statusChip, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            for (int i = 0; i < Statuses.Length; i++)
            {
                int idx = i;
                var item = new MenuItem
                {
                    Header = StatusLabels[i],
                    IsCheckable = false, IsChecked = string.Equals(Statuses[i], _status, StringComparison.OrdinalIgnoreCase),
                };
                item.Click += delegate { SetStatus(idx); };
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        private void SetStatus(int i)
        {
            string was = _status, want = Statuses[i];
            // Picking the status already set, ignoring case, writes nothing and adds no undo.
            if (string.Equals(was, want, StringComparison.OrdinalIgnoreCase)) return;
            // When the write fails, nothing goes on the Put It Back foot. Sync still runs so the
            // message WriteStatus left in _said is shown.
            if (!WriteStatus(want)) { Sync(); return; }
            // Put It Back writes the status that was current before this change, through the same
            // WriteStatus checks. Its result is not looked at here.
            _rule.Act("Status set to " + StatusLabels[i] + " · saved", delegate { WriteStatus(was); });
            RefreshFront();
            Sync();
        }

        /// <summary>The one place the status changes — the menu and its Put It Back both come here.</summary>
        private bool WriteStatus(string status)
        {
            if (_p == null) return false;
            // This check runs before anything is changed, so a refused write leaves the project
            // object and the database as they were.
            if (!JobStillHere())                                      // the job changed under this window: say so, write nothing
            { _said = "The project changed under this window — nothing saved."; return false; }
            string was = _p.Status;
            try
            {
                _p.Status = status;
                Db.UpdateProject(_p);
                // The field and the chip change only after UpdateProject returns. A throw leaves
                // the chip showing the old word.
                _status = status;
                // This assumes the chip's child is a TextBlock. Changing how the chip is built
                // would make this cast throw.
                if (_statusChip != null) ((TextBlock)_statusChip.Child).Text = StatusWord() + " ▾";
                Db.LatelyAdd("status", "Status set to " + StatusWord());
                // The lately line and the main view are updated only on a successful write, and
                // only after the save.
                var v = PluginEntry.View; if (v != null) v.AfterProjectInfoChanged();
                return true;
            }
            catch (System.Exception ex)
            { Fault.Note("ProjectInfoWindow.WriteStatus", ex); _p.Status = was; _said = "The status was not saved — " + ex.Message; return false; }
        }

        /// <summary>The key plan: opened, never built here. Asks to save first when something is not
        /// saved; the pane rebuilds once the Cuts window closes.</summary>
        private void OpenCuts()
        {
            if (_p == null) return;
            // When the user declines to save, the Cuts window is not opened.
            if (!SaveFirst("How the Site Is Cut")) return;
            try
            {
                var w = SiteCutWindow.Open(_p, null);
                // A null window means nothing opened, so no rebuild is hooked.
                if (w != null) w.Closed += delegate
                {
                    // The context is rebuilt before the window, so the new key plan and its cut
                    // count are read fresh. A throw is logged and leaves the old pane up.
                    try { BuildCtx(); Build(); }
                    catch (System.Exception ex) { Fault.Note("ProjectInfoWindow.Cuts closed", ex); }
                };
            }
            catch (System.Exception ex) { Fault.Note("ProjectInfoWindow.Cuts", ex); }
        }

        // ----- the right pane: every sheet's general notes — one shared list, per-sheet "Leave Out Notes". -----

        /// <summary>read the project's General Notes and its sheets once, the first time the pane is built</summary>
        private void LoadNotes()
        {
            // This reads the notes only once. Later builds reuse the edited list, so unsaved edits
            // survive a rebuild of the pane.
            if (_notesList != null) return;
            _notesList = TbProjectWords.LoadNotes();
            _notes0Json = TbProjectWords.NotesJson(_notesList);
            // The opening ids mark which notes were added in this window, for the amber edge.
            _noteIds0 = new HashSet<string>(StringComparer.Ordinal);
            foreach (var n in _notesList) _noteIds0.Add(n.Id);
            _sheetIds = new List<string>();
            // A failure to read the sheets leaves the list empty, so the pane then behaves as if
            // the project had no sheets.
            try
            {
                if (_p != null)
                    foreach (var s in Db.GetSheets(_p.Id))
                        if (s != null && !string.IsNullOrEmpty(s.Id)) _sheetIds.Add(s.Id);
            }
            catch (System.Exception ex) { Fault.Note("ProjectInfoWindow.LoadNotes — the sheets were not counted", ex); }
        }

        /// <summary>build the pane once: one editable list of the project's General Notes, and a note on how a
        /// sheet leaves some out. A project with no sheets yet still shows the list; the per-sheet counts
        /// fill in once a sheet exists.</summary>
        private void BuildNotes()
        {
            LoadNotes();
            PaneNotes.Children.Clear();
            // the list is bounded and scrolls within its own card: a project with many notes grows by its
            // rows up to the cap and then scrolls — it never pushes the footer away
            _notesHost = new StackPanel();
            _notesScroll = new ScrollViewer
            {
                Content = _notesHost, MaxHeight = NotesListMax,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Focusable = false,
            };
            var card = new StackPanel { Margin = new Thickness(6, 4, 6, 4) };
            card.Children.Add(_notesScroll);
            var add = Hn.BtnSmall(this, "＋ Add a Note", delegate
            {
                // A new note starts with empty text and a fresh id. It is amber at once because
                // its id is not among the opening ids.
                _notesList.Add(new TbNote { Id = TbProjectWords.NewId(), Text = "" });
                NotesTouched();
                PaintNotes();
                // The new note is last, so its index is Count - 1 after the add.
                FocusNote(_notesList.Count - 1);
            });
            add.HorizontalAlignment = HorizontalAlignment.Left;
            add.Margin = new Thickness(24, 4, 0, 2);
            card.Children.Add(add);
            // the card header's right slot holds the count
            _notesGroup = Hn.Titled(this, "General Notes · One List for " + (_p == null ? "This Project" : _p.Code),
                NotesCount(), null, card, null);
            PaneNotes.Children.Add(_notesGroup);
            var how = Hn.Hint(this,
                "A sheet leaves some out from Sheets ▸ right-click ▸ Leave Out Notes…; its notes close up on that sheet. "
                + "An edit here reaches every sheet: an open sheet at once (one Ctrl+Z), a closed one when it opens, "
                + "or Write Them in Project Health. Right-click a note to move it or take it out.");
            how.TextWrapping = TextWrapping.Wrap; how.Margin = new Thickness(8, 10, 8, 0);
            PaneNotes.Children.Add(how);
            PaintNotes();
        }

        /// <summary>the card-header citation: how many notes and how many sheets leave some out</summary>
        private string NotesCount()
        {
            int n = 0;
            // Blank notes, including one just added and not typed in yet, are not counted in the
            // header.
            foreach (var x in _notesList) if (!string.IsNullOrWhiteSpace(x.Text)) n++;
            string head = n == 0 ? "no notes yet" : n + (n == 1 ? " note" : " notes");
            if (_sheetIds.Count == 0) return head + " · no sheets yet";
            int left = 0;
            foreach (string sheet in _sheetIds)
            {
                var lost = TbProjectWords.LeftOut(sheet);
                // The break counts a sheet once, however many of its notes are left out. Left-out
                // ids no longer in the list are not counted, so a sheet that left out only a
                // removed note shows all.
                foreach (var x in _notesList) if (lost.Contains(x.Id)) { left++; break; }
            }
            return head + " · " + (left == 0 ? "every sheet shows all" : left + (left == 1 ? " sheet leaves some out" : " sheets leave some out"));
        }

        /// <summary>(re)fill the list rows: each note's text box with its shown-on count and a right-click
        /// menu to move and take out; an edit writes here and trips the track.</summary>
        private void PaintNotes()
        {
            if (_notesHost == null) return;
            _notesHost.Children.Clear();
            // The shown-on counts are read once per paint. Typing in a box does not repaint, so
            // the counts refresh only on add, move or take out.
            var shown = TbProjectWords.ShownOn(_notesList, _sheetIds);
            if (_notesList.Count == 0)
            {
                var none = Hn.Hint(this, "No notes yet: add the notes every sheet prints — the units, Do Not Scale, what to read it with.");
                none.Margin = new Thickness(24, 4, 0, 4);
                _notesHost.Children.Add(none);
            }
            for (int i = 0; i < _notesList.Count; i++)
            {
                var note = _notesList[i];
                int at = i;                                            // the row this box and its menu belong to
                var row = new DockPanel { Height = 24, LastChildFill = true };
                // A note missing from the shown-on map leaves n at 0, so it reads as shown on none
                // of the sheets.
                int n; shown.TryGetValue(note.Id, out n);
                // A project with no sheets never shows a note as partial. Its count stays empty
                // rather than reading "on 0 of 0".
                bool partial = _sheetIds.Count > 0 && n < _sheetIds.Count;
                var onOf = new TextBlock       // the count on the right edge — a read-out, kept apart from the row number by the box
                {
                    Text = _sheetIds.Count == 0 ? "" : "on " + n + " of " + _sheetIds.Count,
                    FontSize = 10.5, Width = 70, VerticalAlignment = VerticalAlignment.Center,
                    Foreground = partial ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnInk3"),
                    ToolTip = partial ? (_sheetIds.Count - n) + (_sheetIds.Count - n == 1 ? " sheet leaves" : " sheets leave")
                            + " this note out (Sheets ▸ right-click ▸ Leave Out Notes…)" : null,
                };
                DockPanel.SetDock(onOf, Dock.Right);
                row.Children.Add(onOf);
                var num = new TextBlock      // the list position — a row index, so it left-anchors on its own
                {
                    Text = (i + 1) + ".", FontSize = 11.5, Width = 24, Foreground = Hn.Br(this, "HnInk3"),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                DockPanel.SetDock(num, Dock.Left);
                row.Children.Add(num);
                var box = Hn.Box(this, note.Text, null);
                box.Height = 22; box.Margin = new Thickness(0, 0, 8, 0);
                System.Windows.Automation.AutomationProperties.SetName(box, "General Note " + (i + 1));
                Hn.Placeholder(this, box, "the note as every sheet prints it");
                box.TextChanged += delegate
                {
                    // The note object is written on each keystroke, so the list always holds the
                    // live text for the JSON check and for saving.
                    note.Text = Hn.RealText(box);
                    box.BorderBrush = NoteChanged(note) ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnEdge");
                    NotesTouched();
                };
                // The edge is set at paint time too, so a repaint keeps the amber on notes that
                // were already changed.
                box.BorderBrush = NoteChanged(note) ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnEdge");
                // Alt+↑/↓ on the focused note: the same Move Up / Move Down as the menu, for the keyboard
                // (never Shift+↑/↓: that is selection). PreviewKeyDown, because a single-line TextBox eats
                // arrow keys in its own OnKeyDown before a bubbling handler sees them.
                box.PreviewKeyDown += delegate(object os, System.Windows.Input.KeyEventArgs e)
                {
                    // Any press without Alt passes through untouched, so plain arrows and
                    // Shift-selection still work in the box.
                    if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Alt) == 0) return;
                    // While Alt is held, the arrow arrives as Key.System and the real key is in
                    // SystemKey. Without this, Alt+↑/↓ would never match Up or Down.
                    var k = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;   // a key pressed with Alt arrives as SystemKey
                    if (k == System.Windows.Input.Key.Up) { e.Handled = true; MoveNote(at, -1); }
                    else if (k == System.Windows.Input.Key.Down) { e.Handled = true; MoveNote(at, 1); }
                };
                // each row's own right-click menu — move up, move down, take out
                var menu = new ContextMenu();
                var up = new MenuItem { Header = "Move Up", IsEnabled = at > 0, InputGestureText = "Alt+↑" };
                up.Click += delegate { MoveNote(at, -1); };
                // Move Down is off on the last row, and Move Up on the first. The keyboard path
                // relies on the range check in MoveNote instead.
                var dn = new MenuItem { Header = "Move Down", IsEnabled = at < _notesList.Count - 1, InputGestureText = "Alt+↓" };
                dn.Click += delegate { MoveNote(at, 1); };
                var take = new MenuItem { Header = "Take This Note Out" };
                // The Take Out item removes by the index captured when the row was painted. Every
                // remove is followed by PaintNotes, which rebuilds all rows and menus, so no menu
                // holding an old index stays on screen.
                take.Click += delegate { _notesList.RemoveAt(at); NotesTouched(); PaintNotes(); };
                menu.Items.Add(up); menu.Items.Add(dn); menu.Items.Add(new Separator()); menu.Items.Add(take);
                box.ContextMenu = menu;
                // The box and its row share one menu, so a right-click on the number or the count
                // opens the same choices.
                row.ContextMenu = menu;
                row.Children.Add(box);
                _notesHost.Children.Add(row);
            }
        }

        /// <summary>true when a note differs from how this window opened it (text changed, or added)</summary>
        private bool NoteChanged(TbNote n)
        {
            if (!_noteIds0.Contains(n.Id)) return true;            // added here
            // The opening list is parsed again from its JSON on each call, so edits to live notes
            // never change the baseline. Text is trimmed and compared ordinally, so only leading
            // or trailing spaces never count as a change.
            foreach (var o in TbProjectWords.NotesFrom(_notes0Json))
                if (o.Id == n.Id) return !string.Equals((o.Text ?? "").Trim(), (n.Text ?? "").Trim(), StringComparison.Ordinal);
            // An id seen at opening but missing from the parsed baseline is treated as changed.
            return true;
        }

        /// <summary>move a note up or down the list — the notes print in this order on every sheet. The moved
        /// note's own box keeps the keyboard; a move past either end of the list is refused.</summary>
        private void MoveNote(int at, int by)
        {
            int to = at + by;
            // A move off either end does nothing at all: no track tick and no repaint.
            if (at < 0 || at >= _notesList.Count || to < 0 || to >= _notesList.Count) return;
            var n = _notesList[at];
            _notesList.RemoveAt(at);
            _notesList.Insert(to, n);
            NotesTouched();
            PaintNotes();
            // Focus follows the note to its new row, so a run of Alt+↓ keeps moving the same note.
            FocusNote(to);
        }

        /// <summary>after a relayout, put the cursor in row i's text box again and bring it into view</summary>
        private void FocusNote(int i)
        {
            // This is queued at Input priority rather than run now, so the focus lands after the
            // rows from PaintNotes are in the tree and laid out. A box focused before that would
            // not scroll into view.
            Dispatcher.BeginInvoke(new Action(delegate
            {
                // The host's children match the notes one for one only while the list has notes.
                // With none, the only child is the hint, the cast below gives null, and nothing is
                // focused.
                if (_notesHost == null || i < 0 || i >= _notesHost.Children.Count) return;
                var row = _notesHost.Children[i] as DockPanel;
                if (row == null) return;
                foreach (var c in row.Children)
                {
                    var tb = c as TextBox;
                    if (tb != null) { tb.Focus(); tb.CaretIndex = tb.Text.Length; tb.BringIntoView(); return; }
                }
            }), DispatcherPriority.Input);
        }

        /// <summary>after any notes change: tick or clear the track</summary>
        private void NotesTouched()
        {
            // The whole list is compared as JSON, so a reorder ticks the track even when no text
            // changed. Putting everything back exactly as it was clears it again.
            Touched("General Notes", !string.Equals(TbProjectWords.NotesJson(_notesList), _notes0Json, StringComparison.Ordinal));
        }
    }
}
