/*
 * Builds and refreshes the plant editor's visible parts: the header chips and name, the left
 * section rail with per-section fill bars and change dots, and the footer status line. It also
 * routes the window's keyboard shortcuts. A full Render rebuilds the header, left column, section
 * header, right column, picture and footer, then either scrolls to the top or restores the earlier
 * scroll offset once layout has run. Live repaints only the header, rail, footer, picture, name
 * notes and touch marks, leaving the right column as it is. Rail buttons register themselves in
 * the shared _focus map, which Render clears first, and FocusSoon looks controls up there by key.
 * Focus moves are queued on the dispatcher so they run after the rebuilt controls exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    public partial class PlantEditWindow : Window
    {
        private void Step(int d)
        {
            // The order depends on both the door and the Basics/Every Field mode, so stepping only
            // ever visits sections the rail currently shows.
            List<string> order = PlantEditLayout.FlatOrder(_door, Advanced);
            // If _sec is not in the order, IndexOf gives -1, so d = 1 lands on the first section.
            // Example: with order [a, b, c] and _sec = b, d = -1 gives a.
            int next = order.IndexOf(_sec) + d;
            // Stepping past either end does nothing, and focus is left where it was.
            if (next < 0 || next >= order.Count)
            {
                return;
            }
            Go(order[next], false);
            // Focus goes to the button matching the direction, so repeated presses keep stepping
            // the same way.
            FocusSoon(d > 0 ? "next" : "back");
        }

        private void Render()
        {
            Render(false);
        }

        private void Render(bool toTop)
        {
            // The offset is read before any rebuild, because the rebuild replaces the scrolled
            // content.
            double keep = RightScroll.VerticalOffset;
            // Clearing the map first means FocusSoon cannot reach controls from the previous
            // build.
            _focus.Clear();
            RenderHead();
            RenderLeft();
            RenderSecHead();
            RenderRight();
            RenderPic();
            RenderFoot();
            if (toTop)
            {
                RightScroll.ScrollToTop();
                return;
            }
            // The restore is queued at Loaded priority, so it runs only after the rebuilt content
            // has been laid out and the scroll extent is known again.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                RightScroll.ScrollToVerticalOffset(keep);
            }));
        }

        private void Live()
        {
            RenderHead();
            RenderRail();
            RenderFoot();
            RenderPic();
            // Every stored name note is repainted against the current values, without rebuilding
            // the boxes around it.
            foreach (KeyValuePair<string, TextBlock> note in _nameNotes)
            {
                PaintNameNote(note.Key, note.Value);
            }
            PaintTouch();
        }

        private void FocusSoon(string key)
        {
            // Input priority lets the current render and layout finish before focus is moved.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                try
                {
                    // Keys: "first" means the first input, while "next" and "back" mean the step
                    // buttons, each falling back to the other. Any other key, such as "rail:<id>",
                    // "box:genus" or "chg:<row>", is looked up in _focus.
                    UIElement target = null;
                    if (key == "first")
                    {
                        target = FirstInput();
                    }
                    else if (key == "next")
                    {
                        target = _nextBtn ?? _backBtn;
                    }
                    else if (key == "back")
                    {
                        target = _backBtn ?? _nextBtn;
                    }
                    else
                    {
                        _focus.TryGetValue(key, out target);
                    }
                    // A missing or hidden target leaves the keyboard where it was.
                    if (target != null && target.IsVisible)
                    {
                        target.Focus();
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged here rather than thrown, because this callback runs later
                    // on the dispatcher and outside the caller.
                    Fault.Note("PlantEditWindow — the keyboard stays where it was", ex);
                }
            }));
        }

        private UIElement FirstInput()
        {
            UIElement genus;
            // A new plant starts in the genus box when it exists. Otherwise the search takes the
            // first visible, focusable, enabled text box or button in the right column, in
            // visual-tree order.
            if (_focus.TryGetValue("box:genus", out genus) && _isNew)
            {
                return genus;
            }
            return Walk(RightCol).FirstOrDefault(e =>
                (e is TextBox || e is Button) && e.IsVisible && e.Focusable && e.IsEnabled);
        }

        /// <summary>
        /// Walks depth-first and lazily, yielding each parent before its children. A child that is
        /// not a UIElement is not yielded, but its descendants are still walked. A null root yields
        /// nothing.
        /// </summary>
        private static IEnumerable<UIElement> Walk(DependencyObject root)
        {
            if (root == null)
            {
                yield break;
            }
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                UIElement element = child as UIElement;
                if (element != null)
                {
                    yield return element;
                }
                foreach (UIElement inner in Walk(child))
                {
                    yield return inner;
                }
            }
        }

        private CardFrame Frame
        {
            get
            {
                // The frame is created on first use and then reused for the whole life of the
                // window.
                if (_frame == null)
                {
                    _frame = new CardFrame(this);
                }
                return _frame;
            }
        }

        internal string CodeShown { get; set; }

        private string JobWord()
        {
            // The result is cached. An empty string is also a cached answer, so the project lookup
            // runs at most once.
            if (_jobName != null)
            {
                return _jobName;
            }
            // Setting the cache before the lookup means a thrown error or a missing project leaves
            // "" cached instead of retrying on every render.
            _jobName = "";
            try
            {
                Project project = Db.GetCurrentProject();
                if (project != null)
                {
                    // The project's Name is preferred, then its Code, then an empty string.
                    _jobName = !string.IsNullOrEmpty(project.Name) ? project.Name : (project.Code ?? "");
                }
            }
            catch (Exception ex)
            {
                Fault.Note("PlantEditWindow — the project's name (the chip says PROJECT)", ex);
            }
            return _jobName;
        }

        private void RenderHead()
        {
            string name = ComposedName();
            // Example: a new plant whose composed name is "Acer rubrum" gets the title "Add a
            // Plant  |  Acer rubrum". An existing plant always shows "Edit Plant".
            Title = _isNew ? (name.Length > 0 ? "Add a Plant  |  " + name : "Add a Plant") : "Edit Plant";
            HeadLeft.Children.Clear();
            // A project copy shows the project's name on its chip. A library record passes an
            // empty string.
            Border tier = Frame.TierChip(_job ? CardTier.Project : CardTier.Library, _job ? JobWord() : "");
            Frame.LedgerChip(tier);
            HeadLeft.Children.Add(tier);
            if (!string.IsNullOrEmpty(CodeShown))
            {
                Border code = Frame.CodeChip(CodeShown);
                Frame.LedgerCode(code);
                HeadLeft.Children.Add(code);
            }
            // An existing plant counts as renamed when its composed name differs, by ordinal
            // comparison, from the stored _def.Name. That drives the amber colour and the "was …"
            // label.
            bool renamed = !_isNew && name.Length > 0 && !string.Equals(name, _def.Name ?? "", StringComparison.Ordinal);
            TextBlock nameText = new TextBlock
            {
                Text = name.Length > 0 ? name : "New plant, not named yet",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 8, 0),
                FontStyle = name.Length > 0 ? FontStyles.Italic : FontStyles.Normal,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = name.Length == 0 ? B("HnInkOff") : renamed ? B("HnAmber") : B("HnSelInk"),
                MaxWidth = SideWidth,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = name.Length > 0 ? name : null
            };
            // Double-clicking the name starts a rename, but only for existing plants. New plants
            // have no rename handler.
            if (!_isNew)
            {
                nameText.MouseLeftButtonDown += (o, e) =>
                {
                    if (e.ClickCount == 2)
                    {
                        e.Handled = true;
                        StartRename();
                    }
                };
            }
            HeadLeft.Children.Add(nameText);
            if (renamed && !string.IsNullOrEmpty(_def.Name))
            {
                HeadLeft.Children.Add(new TextBlock
                {
                    Text = "was " + _def.Name,
                    FontSize = 11,
                    FontStyle = FontStyles.Italic,
                    Foreground = B("HnInk3"),
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            HeadLeft.Children.Add(new TextBlock
            {
                Text = ShelfName(),
                FontSize = 12,
                Foreground = B("HnInk3"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0)
            });
            RenameBtn.Visibility = _isNew ? Visibility.Collapsed : Visibility.Visible;
            ModeHost.Children.Clear();
            int every = PlantEditLayout.EveryFieldCount(_door);
            // Segment 1 is Every Field and carries the field count for this door in its label.
            // Choosing it calls SetMode with "all", otherwise with "basics".
            Grid mode = Hn.Seg(this, new[] { "Basics", "Every Field · " + every.ToString() }, Advanced ? 1 : 0, k =>
            {
                SetMode(k == 1 ? "all" : "basics");
            });
            mode.Width = 200;
            mode.Height = 24;
            mode.Margin = new Thickness(0);
            ModeHost.Children.Add(mode);
        }

        private void Rename_Click(object sender, RoutedEventArgs e)
        {
            StartRename();
        }

        private void StartRename()
        {
            // New plants have nothing to rename yet.
            if (_isNew)
            {
                return;
            }
            // The rename row lives in the identity section, so that section is opened first and
            // only then is the row opened.
            if (_sec != "identity")
            {
                Go("identity", false);
            }
            OpenDoor(RenameRow);
            // Focus goes to the genus box through a queued lookup, so it runs after the rename row
            // has been built.
            FocusSoon("box:genus");
        }

        internal bool Renaming
        {
            get { return _renaming; }
        }

        internal void StartRenameForTest()
        {
            StartRename();
        }

        private void RenderLeft()
        {
            LeftCol.Children.Clear();
            LeftCol.Children.Add(new TextBlock
            {
                Text = "SECTIONS",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = Hex("#A9A9A9"),
                Margin = new Thickness(12, 10, 8, 6)
            });
            // The rail box is recreated on every full render, and RenderRail refills it. Live
            // calls RenderRail on its own, reusing this box.
            _railBox = new StackPanel();
            LeftCol.Children.Add(_railBox);
            TextBlock help = new TextBlock
            {
                FontSize = 11.5,
                Foreground = B("HnInk3"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(12, 10, 12, 8),
                LineHeight = 16
            };
            // The help text's first line depends on the mode and on this door's field count. The
            // second line lists the Ctrl+S and Esc keys handled in Keys.
            help.Inlines.Add(new Run(PlantEditLayout.ShowLine(Advanced, PlantEditLayout.EveryFieldCount(_door))));
            help.Inlines.Add(new LineBreak());
            help.Inlines.Add(new Run("Ctrl+S") { Foreground = B("HnInk2"), FontWeight = FontWeights.SemiBold });
            help.Inlines.Add(new Run(" saves · "));
            help.Inlines.Add(new Run("Esc") { Foreground = B("HnInk2"), FontWeight = FontWeights.SemiBold });
            help.Inlines.Add(new Run(" goes back"));
            LeftCol.Children.Add(help);
            RenderRail();
        }

        private void RenderIdentity()
        {
        }

        private void RenderRail()
        {
            // Nothing is drawn before RenderLeft has created the box.
            if (_railBox == null)
            {
                return;
            }
            _railBox.Children.Clear();
            PlantEditLayout.Screen current = Current();
            // Using the parent when the current screen is a sub-screen keeps that parent's subs
            // open while one of them is active.
            PlantEditLayout.Screen top = current.Parent ?? current;
            foreach (PlantEditLayout.Screen screen in PlantEditLayout.Rail(_door))
            {
                _railBox.Children.Add(RailRow(screen, 0, false));
                // In Basics mode only the active top-level screen lists its subs. In Every Field
                // mode every screen does.
                if (Advanced || top.Id == screen.Id)
                {
                    foreach (PlantEditLayout.Screen sub in PlantEditLayout.SubsOf(screen, Advanced))
                    {
                        _railBox.Children.Add(RailRow(sub, 0, true));
                    }
                }
            }
        }

        /// <summary>
        /// Returns how full a screen is, from 0 to 1, and puts its count text in words for the
        /// tooltip.
        /// </summary>
        private double Fill(PlantEditLayout.Screen s, out string words)
        {
            // The "own" screen counts columns, so it gets no " filled" suffix. Every other screen
            // gets a lowercase " filled".
            words = ScreenCountText(s, false) + (s.Id == "own" ? "" : " filled");
            if (s.Id == "own")
            {
                // The "own" screen is either full or empty: 1 if any own column exists, otherwise
                // 0.
                return OwnColumnCount() > 0 ? 1 : 0;
            }
            if (s.Id == "photos")
            {
                // Photos count as a share of 4 slots. Example: 3 non-empty paths give 0.75.
                return _photos.Values.Count(p => !string.IsNullOrEmpty(p)) / 4d;
            }
            if (s.Id == "ess")
            {
                return PlantEditLayout.EssentialsFilled(true, P("genus"), P("species"), P("common_name"), HasPhoto(0)) / 4d;
            }
            List<string> rows = RowsFor(s);
            // A screen with no rows in the current mode reports 0 instead of dividing by zero.
            if (rows.Count != 0)
            {
                return (double)rows.Count(RowFilled) / rows.Count;
            }
            return 0d;
        }

        private Button RailRow(PlantEditLayout.Screen s, int number, bool sub)
        {
            bool active = s.Id == _sec;
            List<string> rows = RowsFor(s);
            // The "own" screen counts as touched when any of its value keys is in _changed. Other
            // screens count as touched when any of their rows changed.
            bool touched = s.Id == "own"
                ? _ownVals.Keys.Any(k => _changed.Contains(k))
                : rows.Any(RowChanged);
            // In Basics mode a top-level row also shows changes made in its subs, using every row
            // of each sub, even rows hidden in this mode.
            if (!touched && s.Subs != null && !Advanced)
            {
                touched = s.Subs.Any(g => PlantEditLayout.RowsOf(g, true, _door).Any(RowChanged));
            }
            string words;
            double filled = Fill(s, out words);
            DockPanel line = new DockPanel { LastChildFill = true };
            Ellipse dot = new Ellipse
            {
                Width = 6,
                Height = 6,
                Fill = touched ? B("HnAmber") : Brushes.Transparent,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = touched ? "You changed something here" : null
            };
            DockPanel.SetDock(dot, Dock.Right);
            line.Children.Add(dot);
            Border bar = new Border
            {
                Width = 46,
                Height = 3,
                Background = active ? Hex("#26486E") : Hex("#3D3D3D"),
                VerticalAlignment = VerticalAlignment.Center,
                ClipToBounds = true
            };
            // The inner bar is clamped to 0–1 of the 46 px track. Example: a fill of 0.5 gives 23
            // px.
            bar.Child = new Border
            {
                Width = Math.Round(46d * Math.Max(0d, Math.Min(1d, filled))),
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = active ? Hex("#8FC1FF") : Hex("#4880BC")
            };
            DockPanel.SetDock(bar, Dock.Right);
            line.Children.Add(bar);
            line.Children.Add(new TextBlock
            {
                Text = s.Name,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = sub ? 12.5 : 13,
                FontWeight = s.Id == "ess" ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = active ? Brushes.White : touched ? B("HnAmber") : sub ? Hex("#BDBDBD") : B("HnInk")
            });
            Button button = new Button
            {
                Style = (Style)FindResource("PeRail"),
                Content = line,
                Height = sub ? 25 : 28,
                ToolTip = words,
                Background = active ? B("HnSel") : Brushes.Transparent,
                Padding = new Thickness(0),
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(0)
            };
            line.Margin = new Thickness(sub ? 18 : 6, 0, 6, 0);
            AutomationName(button, s.Name);
            string id = s.Id;
            // The section id is copied into a local, so each handler goes to its own section.
            button.Click += (o, e) =>
            {
                Go(id, false);
            };
            // Up and Down jump to the neighbouring rail button and raise its Click event, so the
            // arrows navigate between sections rather than only moving focus. At either end
            // nothing happens.
            button.PreviewKeyDown += (o, e) =>
            {
                if (e.Key != Key.Down && e.Key != Key.Up)
                {
                    return;
                }
                e.Handled = true;
                List<Button> buttons = Walk(_railBox).OfType<Button>().ToList();
                int to = buttons.IndexOf(button) + (e.Key == Key.Down ? 1 : -1);
                if (to >= 0 && to < buttons.Count)
                {
                    buttons[to].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                }
            };
            // Registering the button lets FocusSoon("rail:<id>") return focus here after a
            // rebuild.
            _focus["rail:" + id] = button;
            return button;
        }

        private List<string> RowsFor(PlantEditLayout.Screen s)
        {
            return PlantEditLayout.RowsOf(s, Advanced, _door);
        }

        private string ScreenCountText(PlantEditLayout.Screen s)
        {
            return ScreenCountText(s, true);
        }

        /// <summary>
        /// Returns an empty string for null. Passing filledWord = true adds " Filled" to the
        /// essentials and row counts. Fill passes false and adds its own lowercase suffix instead.
        /// </summary>
        private string ScreenCountText(PlantEditLayout.Screen s, bool filledWord)
        {
            if (s == null)
            {
                return "";
            }
            if (s.Id == "own")
            {
                int columns = OwnColumnCount();
                // Example: 1 gives "1 column" and 3 gives "3 columns".
                return columns.ToString() + (columns == 1 ? " column" : " columns");
            }
            if (s.Id == "photos")
            {
                return _photos.Values.Count(p => !string.IsNullOrEmpty(p)).ToString() + " of 4";
            }
            if (s.Id == "ess")
            {
                return PlantEditLayout.EssentialsFilled(true, P("genus"), P("species"), P("common_name"), HasPhoto(0)).ToString()
                    + " of 4" + (filledWord ? " Filled" : "");
            }
            List<string> rows = RowsFor(s);
            // Example: 2 of 5 rows filled gives "2 of 5 Filled". A screen with no rows gives "0 of
            // 0".
            return rows.Count(RowFilled).ToString() + " of " + rows.Count.ToString() + (filledWord ? " Filled" : "");
        }

        internal List<string> ChangeNames()
        {
            List<string> names = new List<string>();
            // The first pass walks every row in layout order. Genus and species both map to
            // "Name", and each label is added only once.
            foreach (string row in PlantEditLayout.AllRowIds())
            {
                if (RowChanged(row))
                {
                    string label = row == "genus" || row == "species" ? "Name" : PlantEditLayout.LabelOf(row);
                    if (!names.Contains(label))
                    {
                        names.Add(label);
                    }
                }
            }
            // These are the keys that belong to rows, compared ignoring case, plus "shelf" and
            // "photos". Changes to these keys are left out of the second pass.
            HashSet<string> rowKeys = new HashSet<string>(
                PlantEditLayout.AllRowIds().SelectMany(r => PlantEditLayout.RowKeys(r)),
                StringComparer.OrdinalIgnoreCase)
            {
                "shelf",
                "photos"
            };
            // The second pass names changed keys that are not row keys. "sizes" becomes "Sizes",
            // and a key with no label is shown as the raw key.
            foreach (string key in _changed)
            {
                if (!rowKeys.Contains(key))
                {
                    string label = key == "sizes" ? "Sizes" : PlantEditLayout.LabelOf(key);
                    if (string.IsNullOrEmpty(label))
                    {
                        label = key;
                    }
                    if (!names.Contains(label))
                    {
                        names.Add(label);
                    }
                }
            }
            return names;
        }

        private void RenderFoot()
        {
            // For an existing plant, the save button's wording comes from PlantSizes.SaveWord,
            // based on the plants that would be restamped.
            SaveBtn.Content = _isNew ? "Add the Plant" : PlantSizes.SaveWord(PlantsToRestamp());
            string text;
            bool changed = false;
            // A message set through Say takes priority over the computed text for as long as _msg
            // is not null.
            if (_msg != null)
            {
                text = _msg;
            }
            else if (_isNew)
            {
                text = "Essentials " + PlantEditLayout.EssentialsFilled(true, P("genus"), P("species"), P("common_name"), HasPhoto(0)).ToString()
                    + " of 4 · genus and species are the only ones Add the Plant needs · the rest can wait";
            }
            else
            {
                List<string> names = ChangeNames();
                changed = names.Count > 0;
                if (names.Count == 0)
                {
                    text = _job
                        ? "This project's own copy · nothing changed yet · the library is not touched"
                        : "The library's own record · nothing changed yet · every project that takes it from now on gets the change";
                }
                else
                {
                    // Example: two changed labels on a project copy give "2 changes to this
                    // project's copy: Name, Sizes".
                    text = names.Count.ToString() + (names.Count == 1 ? " change to " : " changes to ")
                        + (_job ? "this project's copy: " : "the library's record: ") + string.Join(", ", names);
                }
            }
            FootLine.Text = text;
            FootLine.ToolTip = text;
            // Amber means there are unsaved changes or a bad message. A message that is not bad
            // stays in the normal colour because changed is still false.
            bool warn = changed || (_msg != null && _msgBad);
            FootLine.Foreground = warn ? B("HnAmber") : B("HnInk2");
            StateDot.Fill = warn ? B("HnAmber") : B("HnOk");
        }

        private static string NameOf(string id)
        {
            PlantEditLayout.Screen screen = PlantEditLayout.ScreenById(id);
            if (screen != null)
            {
                return screen.Name;
            }
            // An unknown id gives an empty string.
            return "";
        }

        /// <summary>
        /// Gathers field keys section by section, each followed by its subs, in the current mode's
        /// row order.
        /// </summary>
        private List<string> TabKeys()
        {
            List<string> keys = new List<string>();
            foreach (PlantEditLayout.Screen section in PlantEditLayout.Sections)
            {
                foreach (string row in RowsFor(section))
                {
                    keys.AddRange(PlantEditLayout.RowKeys(row));
                }
                foreach (PlantEditLayout.Screen sub in PlantEditLayout.SubsOf(section, Advanced))
                {
                    foreach (string row in RowsFor(sub))
                    {
                        keys.AddRange(PlantEditLayout.RowKeys(row));
                    }
                }
            }
            keys.Remove("spacing_mode");
            // Distinct keeps the first occurrence of each key, comparing them ignoring case, so
            // the tab order follows where a key first appears.
            return keys.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Stores the message and its severity, then repaints only the footer.
        /// </summary>
        private void Say(string s, bool bad)
        {
            _msg = s;
            _msgBad = bad;
            RenderFoot();
        }

        private void Keys(object sender, KeyEventArgs e)
        {
            try
            {
                // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
                Key key = e.Key == Key.System ? e.SystemKey : e.Key;
                bool alt = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;
                bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
                // Maps the number keys 1–9 on the main row or the numpad to indexes 0–8. Any other
                // key gives -1.
                int digit = key >= Key.D1 && key <= Key.D9 ? key - Key.D1
                    : key >= Key.NumPad1 && key <= Key.NumPad9 ? key - Key.NumPad1
                    : -1;
                if (alt && digit >= 0)
                {
                    List<PlantEditLayout.Screen> rail = PlantEditLayout.Rail(_door);
                    // Example: Alt+3 goes to rail[2]. A digit past the end of the rail is left
                    // unhandled.
                    if (digit < rail.Count)
                    {
                        e.Handled = true;
                        Go(rail[digit].Id, true);
                    }
                    return;
                }
                if (ctrl && key == Key.S)
                {
                    e.Handled = true;
                    DoSave();
                    return;
                }
                if (key == Key.Escape)
                {
                    // Escape peels back one layer per press. An open door row closes first, unless
                    // some other picker is open or an own column is being added or asked about.
                    if (_doorRow != null && (_picker == null || _picker == _doorRow) && !_ownAdding && _ownAsk == null)
                    {
                        e.Handled = true;
                        CloseDoor(false);
                        return;
                    }
                    if (_picker != null)
                    {
                        e.Handled = true;
                        // The row is read before _picker is cleared, so focus can return to that
                        // row's change control after the re-render.
                        string row = PickerRow(_picker);
                        _picker = null;
                        _cust = null;
                        Render(false);
                        FocusSoon("chg:" + row);
                    }
                    else if (_ownAdding || _ownAsk != null)
                    {
                        e.Handled = true;
                        _ownAdding = false;
                        _ownAsk = null;
                        Render(false);
                    }
                    else
                    {
                        e.Handled = true;
                        // With nothing left open, Escape closes the window.
                        Hn.CloseQuietly(this);
                    }
                    return;
                }
                FrameworkElement source = e.OriginalSource as FrameworkElement;
                if (source == null)
                {
                    return;
                }
                bool arrow = key == Key.Left || key == Key.Right || key == Key.Up || key == Key.Down;
                // Arrow keys on an option button tagged "opt|" move focus to the previous or next
                // visible button in the same panel. At either end focus stays put.
                if (arrow && source.Tag is string && ((string)source.Tag).StartsWith("opt|", StringComparison.Ordinal))
                {
                    Panel panel = VisualTreeHelper.GetParent(source) as Panel;
                    if (panel == null)
                    {
                        return;
                    }
                    List<Button> options = panel.Children.OfType<Button>().Where(x => x.IsVisible).ToList();
                    int to = options.IndexOf(source as Button) + (key == Key.Right || key == Key.Down ? 1 : -1);
                    if (to >= 0 && to < options.Count)
                    {
                        options[to].Focus();
                        e.Handled = true;
                    }
                    return;
                }
                TextBox box = source as TextBox;
                // Enter in a single-line box is handled here. Multi-line boxes keep Enter for new
                // lines.
                if (key == Key.Return && box != null && !box.AcceptsReturn)
                {
                    // Boxes tagged "find|" are left alone, so their own handlers see the Enter.
                    if (!(box.Tag is string) || !((string)box.Tag).StartsWith("find|", StringComparison.Ordinal))
                    {
                        // In the new own-column box, Enter adds the column. In the custom-name
                        // box, it adds the custom entry.
                        if (box.Tag is string && ((string)box.Tag).StartsWith("ownnew|", StringComparison.Ordinal))
                        {
                            e.Handled = true;
                            OwnAdd();
                            return;
                        }
                        if (box.Tag is string && ((string)box.Tag).StartsWith("cname|", StringComparison.Ordinal))
                        {
                            e.Handled = true;
                            CustAdd();
                            return;
                        }
                        e.Handled = true;
                        // Other boxes step to the next visible, enabled text box in the right
                        // column, in visual-tree order.
                        List<TextBox> boxes = Walk(RightCol).OfType<TextBox>().Where(x => x.IsVisible && x.IsEnabled).ToList();
                        int at = boxes.IndexOf(box);
                        // When a door row is open, Enter on its last box closes the door with
                        // true. So does Enter on a box missing from the list, where at is -1.
                        if (_doorRow != null)
                        {
                            if (at >= 0 && at < boxes.Count - 1)
                            {
                                boxes[at + 1].Focus();
                            }
                            else
                            {
                                CloseDoor(true);
                            }
                            return;
                        }
                        // Without an open door, Enter on the last box moves to the Next button if
                        // there is one.
                        if (at >= 0 && at < boxes.Count - 1)
                        {
                            boxes[at + 1].Focus();
                        }
                        else if (_nextBtn != null)
                        {
                            _nextBtn.Focus();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from any shortcut are logged and swallowed, so a failing key does not
                // take down the window.
                Fault.Note("PlantEditWindow — a key", ex);
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Clicking Save runs the same DoSave as Ctrl+S.
            DoSave();
        }
    }
}
