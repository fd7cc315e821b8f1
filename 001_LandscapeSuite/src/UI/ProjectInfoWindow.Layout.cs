/*
 * Builds the Project Information window's layout in code and handles its actions: saving, changing
 * the project code, choosing the project folder, opening the numbering set-up, archiving and
 * sending a copy. Each edit reports through Touched into _rule, and Sync redraws the foot line,
 * the status dot and the Save button from _rule, the pending message _said and the sheet-number
 * preview. Save writes the project record, the settings and the code and name dictionaries, copies
 * the current values into the "0" baselines, clears _rule, then rebuilds the context and panes.
 * Save, archiving and sending a copy first check JobStillHere, so none of them acts once the
 * current project has changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Project Information: the code, status, client, consultant and notes, and where the project's
    /// drawings live.
    /// </summary>
    public partial class ProjectInfoWindow : Window
    {
        /// <summary>
        /// Value converter that halves a double and never goes below zero. For example, 300 gives
        /// 150 and -10 gives 0; any value that is not a double gives 0. ConvertBack returns
        /// Binding.DoNothing, so it works only one way.
        /// </summary>
        class HalfWidth : System.Windows.Data.IValueConverter
        {
            /// <summary>
            /// The converter holds no state, so this one shared instance serves every binding.
            /// </summary>
            public static readonly HalfWidth One = new HalfWidth();
            public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
            { return value is double ? Math.Max(0, (double)value / 2d) : 0d; }
            public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c)
            { return System.Windows.Data.Binding.DoNothing; }
        }

        /// <summary>
        /// Statuses and StatusLabels hold the same four entries in the same order and differ only
        /// in the capital H of the second entry.
        /// </summary>
        private static readonly string[] Statuses = new[] { "Active", "On hold", "Issued", "Archived" };
        private static readonly string[] StatusLabels = new[] { "Active", "On Hold", "Issued", "Archived" };
        private static readonly string[] Units = new[] { "mm", "cm", "m", "in", "ft" };

        // The window's layout: the tabs and the send menu on top, the panes in two columns,
        // and a foot line with the status dot, Close and Save.
        void InitializeComponent()
        {
            DockPanel root = new DockPanel();

            DockPanel top = new DockPanel { Margin = new Thickness(12, 12, 12, 0) };
            DockPanel.SetDock(top, Dock.Top);
            SendMenu = new ContextMenu();
            MenuItem sendCopy = new MenuItem { Header = "Send a Copy" };
            sendCopy.Click += SendCopy_Click;
            SendMenu.Items.Add(sendCopy);
            MenuItem archive = new MenuItem { Header = "Archive & Handover" };
            archive.Click += Archive_Click;
            SendMenu.Items.Add(archive);
            SendBtn = new Button { Content = "Send", MinWidth = 80, ContextMenu = SendMenu };
            SendBtn.Click += Send_Click;
            DockPanel.SetDock(SendBtn, Dock.Right);
            top.Children.Add(SendBtn);
            Tabs = new TabControl();
            Tabs.SelectionChanged += Tabs_SelectionChanged;
            top.Children.Add(Tabs);
            root.Children.Add(top);

            DockPanel foot = new DockPanel { Margin = new Thickness(12, 8, 12, 12) };
            DockPanel.SetDock(foot, Dock.Bottom);
            Button close = new Button { Content = "Close", MinWidth = 80, Margin = new Thickness(8, 0, 0, 0) };
            close.Click += Close_Click;
            DockPanel.SetDock(close, Dock.Right);
            foot.Children.Add(close);
            SaveBtn = new Button { Content = "Save", MinWidth = 80, Margin = new Thickness(8, 0, 0, 0) };
            SaveBtn.Click += Save_Click;
            DockPanel.SetDock(SaveBtn, Dock.Right);
            foot.Children.Add(SaveBtn);
            Dot = new Ellipse { Width = 8, Height = 8, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(Dot, Dock.Left);
            foot.Children.Add(Dot);
            Foot = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            foot.Children.Add(Foot);
            root.Children.Add(foot);

            Grid body = new Grid { Margin = new Thickness(12) };
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            LeftCol = new StackPanel();
            PaneFront = new StackPanel();
            PaneNumber = new StackPanel();
            LeftCol.Children.Add(PaneFront);
            LeftCol.Children.Add(PaneNumber);
            Grid.SetColumn(LeftCol, 0);
            body.Children.Add(LeftCol);
            StackPanel rightCol = new StackPanel();
            PaneTeam = new StackPanel();
            PaneHow = new StackPanel();
            PaneNotes = new StackPanel();
            rightCol.Children.Add(PaneTeam);
            rightCol.Children.Add(PaneHow);
            rightCol.Children.Add(PaneNotes);
            Grid.SetColumn(rightCol, 1);
            body.Children.Add(rightCol);
            root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            Content = root;
        }

        /// <summary>
        /// Gives the element an 8-unit bottom margin and returns that same element, so it can wrap
        /// a constructor call inline. Any margin the element already had is replaced.
        /// </summary>
        FrameworkElement Pad(FrameworkElement e) { e.Margin = new Thickness(0, 0, 0, 8); return e; }

        /// <summary>
        /// Does nothing while _loading is set, so values filled in by code (as in CloseCodeBox) are
        /// not counted as edits. Otherwise it records the change, or un-marks it when on is false,
        /// and redraws through Sync.
        /// </summary>
        void Touched(string what, bool on = true)
        {
            if (_loading) return;
            _rule.Touched(what, on);
            Sync();
        }

        void Sync()
        {
            // Until the preview text box and a context with Nm exist, Sync does nothing at all:
            // not even the foot or the Save button are updated.
            if (_prints == null || _ctx == null || _ctx.Nm == null) return;
            // Copies the typed field values into the context first, so the number below shows
            // unsaved edits.
            SyncFields();
            string number = SheetSet.NumberFor(SampleOrFirst(), _ctx);
            _prints.Text = number;
            if (_frontPrints != null) _frontPrints.Text = number;
            List<string> empty = new List<string>();
            foreach (SheetSet.Seg seg in _ctx.Nm.Title)
            {
                // Collects each project segment of the title that shows a field other than the
                // code (a null F counts as the code) and renders empty for the sample. The
                // Contains check lists a label only once, however many segments share it.
                if (seg.K == "project" && (seg.F ?? "code") != "code"
                    && SheetSet.SegText(seg, SampleOrFirst(), _ctx).Length == 0)
                {
                    string label = NumberParts.LabelOf(seg.F);
                    if (!empty.Contains(label)) empty.Add(label);
                }
            }
            int count = _rule.Count;
            // A fresh foot message overrides everything else. Without one, the foot warns about
            // empty fields or says everything is saved, and _rule.Foot then wraps that plain text.
            string plain = _freshFoot ?? (empty.Count > 0
                ? string.Join(", ", empty.ToArray()) + " not typed — the sheet number prints it empty"
                : "Everything is saved");
            string text = _rule.Foot(plain);
            Foot.Inlines.Clear();
            string said = _rule.Said;
            // When the foot opens with the last message and an undo exists, the text is split into
            // that message, a "Put It Back" link, and whatever _rule.Foot added after it. The
            // ordinal prefix test keeps the split from cutting a different message.
            if (_rule.Undo != null && !string.IsNullOrEmpty(said) && text.StartsWith(said, StringComparison.Ordinal))
            {
                Foot.Inlines.Add(new System.Windows.Documents.Run(said + " · "));
                System.Windows.Documents.Hyperlink back = new System.Windows.Documents.Hyperlink(
                    new System.Windows.Documents.Run("Put It Back")) { Foreground = Hn.Br(this, "HnSelDim") };
                back.Click += (a, b) => PutBack();
                Foot.Inlines.Add(back);
                Foot.Inlines.Add(new System.Windows.Documents.Run(text.Substring(said.Length)));
            }
            else
            {
                Foot.Inlines.Add(new System.Windows.Documents.Run(text));
            }
            // The colour is chosen in order: pending changes give amber, then a said message gives
            // OK, then empty title fields give amber, otherwise OK. For example, with no pending
            // changes, the message "Saved · Name" and an empty client field, the dot is OK.
            Dot.Fill = count > 0 ? Hn.Br(this, "HnAmber")
                : !string.IsNullOrEmpty(said) ? Hn.Br(this, "HnOk")
                : empty.Count > 0 ? Hn.Br(this, "HnAmber")
                : Hn.Br(this, "HnOk");
            SaveBtn.Content = _rule.SaveWord;
            // Save is enabled only when something is pending and the code in the box is not
            // blocked; this covers both a taken code and one that is too short.
            SaveBtn.IsEnabled = count > 0 && !_codeTaken;
            SaveBtn.ToolTip = _codeTaken ? "The new code is taken — change it, or put the old one back." : null;
        }

        /// <summary>
        /// Undoes the last change through _rule and redraws the front pane. A failure is logged and
        /// put in the foot, and Sync runs in either case.
        /// </summary>
        void PutBack()
        {
            try
            {
                _rule.PutBack();
                RefreshFront();
            }
            catch (Exception ex)
            {
                Fault.Note("ProjectInfoWindow.PutBack", ex);
                _said = "Not put back — " + ex.Message;
            }
            Sync();
        }

        void SyncFields()
        {
            if (_ctx == null || _ctx.Nm == null) return;
            // Every project field except the code is written to the context, trimmed. A field
            // missing from _codes becomes an empty string, which Sync then reports as not typed.
            foreach (string field in SheetSet.ProjectFields)
            {
                if (field == "code") continue;
                string value;
                _codes.TryGetValue(field, out value);
                _ctx.Nm.Fields[field] = (value ?? "").Trim();
            }
        }

        /// <summary>
        /// A form row: a 108-wide caption column and a cell that takes the rest of the width. A
        /// FrameworkElement cell has its alignment and margin replaced. The row is underlined with
        /// a 1-unit border.
        /// </summary>
        Border Row(string label, UIElement cell)
        {
            Grid g = new Grid { MinHeight = 30, Margin = new Thickness(8, 0, 8, 0) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(108) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            TextBlock caption = new TextBlock
            {
                Text = label, Style = (Style)FindResource("HnLabel"), VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(caption, 0);
            g.Children.Add(caption);
            FrameworkElement fe = cell as FrameworkElement;
            if (fe != null)
            {
                fe.VerticalAlignment = VerticalAlignment.Center;
                fe.Margin = new Thickness(0, 3, 0, 3);
            }
            Grid.SetColumn(cell, 1);
            g.Children.Add(cell);
            return new Border
            {
                Child = g, BorderBrush = Hn.Br(this, "HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1)
            };
        }

        /// <summary>
        /// Small dim caption text, trimmed with an ellipsis when it is too long for its space.
        /// </summary>
        TextBlock Dim(string t, Thickness m)
        {
            return new TextBlock
            {
                Text = t, FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = m
            };
        }

        /// <summary>
        /// A width of zero or less leaves the Width unset, so the box sizes from its container.
        /// Null text becomes empty.
        /// </summary>
        TextBox Cell(string text, double width)
        {
            TextBox box = new TextBox
            {
                Text = text ?? "", Height = 24, FontSize = 11.5, VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(4, 0, 4, 0), Background = Hn.Br(this, "HnSunken"), BorderBrush = Hn.Br(this, "HnEdge"),
                BorderThickness = new Thickness(1), Foreground = Hn.Br(this, "HnInk")
            };
            if (width > 0) box.Width = width;
            return box;
        }

        /// <summary>
        /// An ISO date that Day cannot turn into a date leaves the picker empty. The en-GB language
        /// makes the long date format follow British conventions.
        /// </summary>
        DatePicker Date(string iso)
        {
            DatePicker picker = new DatePicker
            {
                Width = 150, Height = 24, FontSize = 11.5, FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                SelectedDateFormat = DatePickerFormat.Long, Background = Hn.Br(this, "HnSunken"),
                BorderBrush = Hn.Br(this, "HnEdge"), Foreground = Hn.Br(this, "HnInk"),
                VerticalContentAlignment = VerticalAlignment.Center,
                Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-GB")
            };
            DateTime? day = Day(iso);
            if (day.HasValue) picker.SelectedDate = day;
            return picker;
        }

        /// <summary>
        /// True only when both the database's current project and this window's project exist and
        /// their Ids match exactly.
        /// </summary>
        bool JobStillHere()
        {
            Project current = Db.GetCurrentProject();
            return current != null && _p != null && string.Equals(current.Id, _p.Id, StringComparison.Ordinal);
        }

        void Save_Click(object sender, RoutedEventArgs e) { Save(); }

        /// <summary>
        /// Returns false without writing anything when there is no project or the code is blocked.
        /// It also returns false when the current project has switched, and in that case it drops
        /// the pending changes and says so. It returns true only after every write and the rebuild
        /// have finished.
        /// </summary>
        bool Save()
        {
            if (_p == null) return false;
            if (_codeTaken)
            {
                Sync();
                return false;
            }
            if (!JobStillHere())
            {
                _said = "The project changed under this window — nothing saved.";
                _rule.Clear();
                Sync();
                Dot.Fill = Hn.Br(this, "HnAmber");
                return false;
            }
            try
            {
                // Taken before the writes, so the "Saved ·" message lists what was edited.
                List<string> changed = Changed();
                _p.Name = Hn.RealText(_name).Trim();
                string v;
                // The _names keys map to project fields: client to Client, originator to
                // Consultant, site to Location and discipline to Type. A missing key stores an
                // empty string.
                _p.Client = (_names.TryGetValue("client", out v) ? v : "").Trim();
                _p.Consultant = (_names.TryGetValue("originator", out v) ? v : "").Trim();
                _p.Location = (_names.TryGetValue("site", out v) ? v : "").Trim();
                _p.Type = (_names.TryGetValue("discipline", out v) ? v : "").Trim();
                // The start date is stored as yyyy-MM-dd in the invariant culture, or as an empty
                // string when no date is picked.
                _p.Started = _kick.SelectedDate.HasValue
                    ? _kick.SelectedDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
                _p.Notes = Hn.RealText(_notes);
                _p.Status = _status;
                Db.UpdateProject(_p);
                SheetSet.SaveProjectInfo(_codes);
                SavePeople();
                SaveTbWords();
                SaveNotes();
                SaveKeyPlanWay();
                // The baselines take the saved values, so later comparisons start from what is now
                // stored. A key that exists only in a baseline is left as it was.
                foreach (KeyValuePair<string, string> kv in _codes) _codes0[kv.Key] = kv.Value;
                foreach (KeyValuePair<string, string> kv in _names) _names0[kv.Key] = kv.Value;
                Db.SetSetting("pj_part", (_names.TryGetValue("volume", out v) ? v : "").Trim());
                Db.SetSetting("pj_folder", Hn.RealText(_folderBox).Trim());
                _folder = Hn.RealText(_folderBox).Trim();
                // Without the coordinate box, coord equals _coord0, so the setting is written only
                // when the box exists and its value changed.
                string coord = _coordBox != null ? (_coordBox.Text ?? "").Trim() : _coord0;
                if (!string.Equals(coord, _coord0, StringComparison.Ordinal))
                {
                    Db.SetSetting("pj_coord_system", coord);
                    _coord0 = coord;
                }
                SaveNorth();
                // A new code is applied only while the code card is open, the box is not empty,
                // and the code differs exactly from the current one. The change is recorded in the
                // recent-activity list and shown in the title.
                string code = _codeCard.Visibility == Visibility.Visible ? (_codeBox.Text ?? "").Trim() : "";
                if (code.Length > 0 && !string.Equals(code, _p.Code, StringComparison.Ordinal))
                {
                    string was = _p.Code;
                    Db.SetProjectCode(_p.Id, code);
                    Db.LatelyAdd("code", "Code changed from " + was + " to " + code);
                    _p.Code = code;
                    _codeBig.Text = code;
                    Title = "Project Info — " + code;
                }
                // This comes after the code is applied, so the box is reset to the new code.
                CloseCodeBox();
                _rule.Clear();
                string said = "Saved · " + string.Join(", ", changed.ToArray());
                // When the unit changed, the palette is asked to apply it. If it declines, _unit
                // goes back to _unit0, the unit selector is redrawn and "Unit" is dropped from the
                // message. For example, [Name, Unit] declined gives "Saved · Name · " followed by
                // the note. With no palette, the else branch runs and the note stays empty.
                if (!string.Equals(_unit ?? "", _unit0 ?? "", StringComparison.Ordinal))
                {
                    Db.SetSetting("pj_unit", _unit ?? "");
                    SuitePalette view = PluginEntry.View;
                    string note = "";
                    if (view != null && !view.ApplyUnitChange(_p, _unit0, _unit ?? "", this, out note))
                    {
                        _unit = _unit0;
                        UnitSeg();
                        changed.Remove("Unit");
                        said = "Saved" + (changed.Count > 0 ? " · " + string.Join(", ", changed.ToArray()) : "") + " · " + note;
                    }
                    else
                    {
                        _unit0 = _unit;
                        said = "Saved · " + note;
                    }
                }
                _said = said;
                // The context and panes are rebuilt from the saved data before the palette is told
                // that the project information changed.
                BuildCtx();
                Build();
                SuitePalette palette = PluginEntry.View;
                if (palette != null) palette.AfterProjectInfoChanged();
                return true;
            }
            catch (Exception ex)
            {
                // A failure is logged, shown in the foot and marked amber. Returning false makes
                // SaveFirst stop before opening another window.
                Fault.Note("ProjectInfoWindow.Save", ex);
                _said = "Not saved — " + ex.Message;
                Sync();
                Dot.Fill = Hn.Br(this, "HnAmber");
                return false;
            }
        }

        /// <summary>
        /// Toggles the code card. Closing it resets the box and un-marks the Code change. Opening
        /// it selects the text and runs CheckCode at once, so a verdict shows before any typing.
        /// </summary>
        void ChangeCode()
        {
            if (_p == null) return;
            if (_codeCard.Visibility == Visibility.Visible)
            {
                CloseCodeBox();
                Touched("Code", false);
                return;
            }
            _codeCard.Visibility = Visibility.Visible;
            _codeBox.Focus();
            _codeBox.SelectAll();
            CheckCode();
        }

        void CloseCodeBox()
        {
            // With _loading set around the text change, any Touched call that the change triggers
            // is ignored.
            _loading = true;
            try
            {
                _codeBox.Text = _p != null ? _p.Code ?? "" : "";
            }
            finally
            {
                _loading = false;
            }
            if (_codeCard != null) _codeCard.Visibility = Visibility.Collapsed;
            _codeTaken = false;
            _codeCheck.Text = "";
        }

        /// <summary>
        /// The checks run in order: too short (under 2 characters after trimming), taken by another
        /// project (ignoring case), unchanged, then free. So "a" reads as too short even if another
        /// project holds it, and "ab12" is taken when another project has "AB12".
        /// </summary>
        void CheckCode()
        {
            string code = (_codeBox.Text ?? "").Trim();
            _codeTaken = false;
            Project holder = null;
            foreach (Project o in _others)
            {
                if (string.Equals(o.Code, code, StringComparison.OrdinalIgnoreCase))
                {
                    holder = o;
                    break;
                }
            }
            if (code.Length < 2)
            {
                _codeTaken = true;
                _codeCheck.Text = "A code needs at least 2 letters.";
                _codeCheck.Foreground = Hn.Br(this, "HnAmber");
            }
            else if (holder != null)
            {
                _codeTaken = true;
                _codeCheck.Text = "✗ " + holder.Code + " is taken by "
                    + (string.IsNullOrWhiteSpace(holder.Name) ? "another project" : holder.Name) + " — Save stays off.";
                _codeCheck.Foreground = Hn.Br(this, "HnAmber");
            }
            else if (string.Equals(code, _p.Code, StringComparison.Ordinal))
            {
                _codeCheck.Text = "The code it has now.";
                _codeCheck.Foreground = Hn.Br(this, "HnInk3");
            }
            else
            {
                _codeCheck.Text = "✓ Free. Anything already issued keeps " + _p.Code + ", so the two will not match.";
                _codeCheck.Foreground = Hn.Br(this, "HnInk3");
            }
            // The comparison with the current code is exact, so a change of case alone still
            // counts as a change.
            Touched("Code", !string.Equals(code, _p.Code, StringComparison.Ordinal));
        }

        /// <summary>
        /// Returns true at once when nothing is pending. Otherwise it asks the user first and
        /// returns false on cancel. After a save it also requires that no change is left pending.
        /// door names the target window on the confirm button.
        /// </summary>
        bool SaveFirst(string door)
        {
            if (_rule.Count == 0) return true;
            AskWindow ask = new AskWindow(this, "Save First?", "The other window reads what is saved, so the two agree.",
                "Save and Open " + door);
            List<string> changed = Changed();
            // For example, one change gives "1 change is not saved" and three give "3 changes are
            // not saved", with the list wrapped in asterisks for Para.
            ask.Para(changed.Count.ToString() + " change" + (changed.Count == 1 ? " is" : "s are") + " not saved: *"
                + string.Join(", ", changed.ToArray()) + "*.");
            if (!ask.ShowDialog().GetValueOrDefault()) return false;
            return Save() && _rule.Count == 0;
        }

        void BrowseFolder()
        {
            try
            {
                using (System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog())
                {
                    dlg.Description = "The folder this project's files live in — on the server, for every seat.";
                    string typed = Hn.RealText(_folderBox).Trim();
                    // The dialog starts at the typed folder if it exists, otherwise at the
                    // project-folder start from DialogStart, if any.
                    if (typed.Length > 0 && System.IO.Directory.Exists(typed))
                    {
                        dlg.SelectedPath = typed;
                    }
                    else
                    {
                        string start = DialogStart.ProjectFolder();
                        if (start != null) dlg.SelectedPath = start;
                    }
                    // Only a confirmed choice fills the box and marks the folder as changed;
                    // errors are only logged.
                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        _folderBox.Text = dlg.SelectedPath;
                        Touched("Project Folder", true);
                    }
                }
            }
            catch (Exception ex)
            {
                Fault.Note("ProjectInfoWindow.BrowseFolder", ex);
            }
        }

        /// <summary>
        /// Unsaved edits must be saved first, because the other window reads what is saved. When
        /// that window closes, the context and panes are rebuilt so this window shows its
        /// numbering. If Open returns null, nothing is hooked.
        /// </summary>
        void OpenNaming()
        {
            if (_p == null) return;
            if (!SaveFirst("Set Up the Set ▸ The Numbers")) return;
            try
            {
                SetUpTheSetWindow w = SetUpTheSetWindow.Open(_p, 2, null);
                if (w != null)
                {
                    w.Closed += (a, b) =>
                    {
                        try
                        {
                            BuildCtx();
                            Build();
                        }
                        catch (Exception ex)
                        {
                            Fault.Note("ProjectInfoWindow.Naming closed", ex);
                        }
                    };
                }
            }
            catch (Exception ex)
            {
                Fault.Note("ProjectInfoWindow.Naming", ex);
            }
        }

        /// <summary>
        /// Returns silently when there is no project or the current project has switched. An empty
        /// result from ArchiveJob is reported as a failure.
        /// </summary>
        void Archive_Click(object sender, RoutedEventArgs e)
        {
            if (_p == null || !JobStillHere()) return;
            SuitePalette view = PluginEntry.View;
            if (view == null)
            {
                MessageBox.Show("The suite is not up — open the palette once, then try again.", "Archive & Handover",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                string where = view.ArchiveJob();
                _said = !string.IsNullOrEmpty(where) ? "Handover written to " + where
                    : "The handover was not written — see the command line.";
                Sync();
                // The dot is set after Sync, because Sync would colour it OK whenever a message is
                // present.
                if (string.IsNullOrEmpty(where)) Dot.Fill = Hn.Br(this, "HnAmber");
            }
            catch (Exception ex)
            {
                Fault.Note("ProjectInfoWindow.Archive", ex);
                MessageBox.Show(ex.Message, "Archive & Handover", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Offers a dated default file name in the Handover folder, which is created if missing. A
        /// cancel or a blank name returns without any message, and the text that SendACopy returns
        /// is shown in the foot.
        /// </summary>
        void SendCopy_Click(object sender, RoutedEventArgs e)
        {
            if (_p == null || !JobStillHere()) return;
            try
            {
                Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Send a Copy of " + _p.Code,
                    FileName = ProjectHomes.FileName(ProjectHomes.Word(_p), "Copy", DateTime.Now, ".ls"),
                    DefaultExt = ".ls",
                    Filter = Brand.Product + " project (*.ls)|*.ls"
                };
                try
                {
                    string shelf = ExportFolder.Shelf("Handover");
                    System.IO.Directory.CreateDirectory(shelf);
                    dlg.InitialDirectory = shelf;
                }
                catch
                {
                    // without the shelf the dialog opens wherever it last was
                }
                if (!dlg.ShowDialog(this).GetValueOrDefault() || string.IsNullOrWhiteSpace(dlg.FileName)) return;
                _said = Db.SendACopy(_p.Id, dlg.FileName);
                Sync();
            }
            catch (Exception ex)
            {
                Fault.Note("ProjectInfoWindow.SendCopy", ex);
                _said = "The copy was not written: " + ex.Message;
                Sync();
                if (Dot != null) Dot.Fill = Hn.Br(this, "HnAmber");
            }
        }

        /// <summary>
        /// Closing goes through Hn.CloseQuietly rather than a plain Close.
        /// </summary>
        void Close_Click(object sender, RoutedEventArgs e) { Hn.CloseQuietly(this); }
    }
}
