/*
 * Builds the site grid row, the named coordinate system row and the front pane with its stage
 * strip for the project information window, and carries out stage moves and stage date edits. The
 * front pane is rebuilt wholesale through RefreshFront, which raises _loading so that change
 * handlers fired by the rebuild are not taken as edits. Each stage edit snapshots _stages, writes
 * through WriteStages, and on success registers an undo with _rule.Act that restores the snapshot
 * and writes again. Success and failure both end with the front rebuilt and Sync called. Edits
 * that wait for Save, such as the site grid and the kick-off date, are reported through Touched
 * against their loaded values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SetOut;
using LandscapeSuite.Core.TitleBlocks;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    public partial class ProjectInfoWindow : Window
    {
        // ==== state ====
        readonly Project _p;
        /// <summary>
        /// Working project codes; BuildFront reads the project number from the "no" key, and a
        /// missing key leaves it null.
        /// </summary>
        readonly Dictionary<string, string> _codes;
        readonly Dictionary<string, string> _codes0;
        string _unit0, _unit, _status, _folder;
        TextBox _name, _notes, _folderBox, _codeBox;
        TextBlock _codeBig, _prints, _printsSub, _unitNote, _codeCheck;
        DatePicker _kick;
        ComboBox _coordBox;
        SheetSet.Ctx _ctx;
        List<ProjectStage> _stages;
        /// <summary>
        /// Raised while controls are filled or rebuilt; most handlers here return early while it is
        /// set, so programmatic changes are not reported as edits.
        /// </summary>
        bool _loading;
        bool _codeTaken;
        static ProjectInfoWindow _open;

        TextBlock _tagSample, _frontPrints;
        StackPanel _stageBody, _unitRow, _facts, _notesHost, _numRow, _numRows, _peopleHost;
        string _freshFoot;
        string _kpWay, _kpWay0;
        Grid _kpSeg, _waySeg, _partyHost;
        ContentControl _tbHolder;
        TextBox _northBox;
        Border _codeCard, _statusChip, _notesGroup, _litBox;
        List<TbNote> _notesList;
        string _notes0Json;
        HashSet<string> _noteIds0;
        ScrollViewer _notesScroll;
        List<string> _sheetIds;
        TextBlock _kept, _numSub, _imageLine;
        Dictionary<string, string> _tbWords, _tbWords0;
        List<TbPerson> _people;
        List<TbParty> _parties;
        string _image, _people0, _parties0, _image0;
        TbPerson _rolesEdit;
        TbTemplate _tbForLogos;

        /// <summary>
        /// Fixed height that TwoCards gives both cards of a row, so cards side by side line up.
        /// </summary>
        const double CardHigh = 136.0;
        internal const double NotesBoxH = 54.0;
        const double NotesListMax = 384.0;
        const double PeopleListMax = 155.0;
        const double PartyCardH = 130.0;
        const double PartyAreaMax = 268.0;

        // ==== tab positions ====
        public const int TabHow = 3, TabNumber = 1, TabTeam = 2, TabNotes = 4;

        // ==== named in the layout ====
        internal Button SendBtn;
        internal ContextMenu SendMenu;
        internal TabControl Tabs;
        internal Button SaveBtn;
        internal Ellipse Dot;
        internal TextBlock Foot;
        internal StackPanel LeftCol;
        internal StackPanel PaneFront, PaneNumber, PaneTeam, PaneHow, PaneNotes;

        /// <summary>
        /// Builds the editable grid picker beside a live preview of what a tag prints, then adds to
        /// the tooltip what the drawing's own grid setting says.
        /// </summary>
        FrameworkElement CoordRow()
        {
            StackPanel row = new StackPanel();
            StackPanel line = new StackPanel { Orientation = Orientation.Horizontal };
            _coordBox = new ComboBox { IsEditable = true, Height = 24, FontSize = 11.5, Width = 190, VerticalContentAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(_coordBox, "Site Grid");
            // The offered grids are only suggestions: IsEditable lets any name be typed.
            foreach (string grid in CoordFormat.Offered)
                _coordBox.Items.Add(grid);
            // Starts from the loaded grid, so an empty value means the drawing's own X, Y.
            _coordBox.Text = _coord0 ?? "";
            _coordBox.ToolTip = "Pick a grid or type its name in words; leave it empty for The Drawing's Own X, Y.";
            // ComboBox has no TextChanged event of its own, so the routed event from its inner
            // text box is caught to see typing.
            _coordBox.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((s, e) =>
            {
                if (_loading) return;
                // Trimmed text is compared ordinally with the loaded value, so "Grid A " against a
                // loaded "Grid A" is not a change, but "grid a" is.
                Touched("Site Grid", !string.Equals((_coordBox.Text ?? "").Trim(), _coord0 ?? "", StringComparison.Ordinal));
                TagSample();
            }));
            // The picked item is used when there is one and the typed text otherwise, both trimmed
            // and compared as in the typing handler.
            _coordBox.SelectionChanged += (s, e) =>
            {
                if (_loading) return;
                string picked = _coordBox.SelectedItem as string;
                Touched("Site Grid", !string.Equals((picked ?? _coordBox.Text ?? "").Trim(), _coord0 ?? "", StringComparison.Ordinal));
                TagSample();
            };
            line.Children.Add(_coordBox);

            _tagSample = new TextBlock { FontFamily = new FontFamily("Consolas"), FontSize = 11, Foreground = Hn.Br(this, "HnInk"), VerticalAlignment = VerticalAlignment.Center };
            StackPanel tag = new StackPanel { Orientation = Orientation.Horizontal };
            tag.Children.Add(new TextBlock { Text = "tag ", FontSize = 11, Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center });
            tag.Children.Add(_tagSample);
            line.Children.Add(new Border
            {
                Child = tag,
                Background = Hn.Br(this, "HnSunken"),
                BorderBrush = Hn.Br(this, "HnEdge"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 3, 6, 3),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "What a tag prints at a point on this grid."
            });
            row.Children.Add(line);
            // Run once now that _tagSample exists, so the preview shows before any edit.
            TagSample();

            string own = "";
            // Any failure reading the drawing's own grid is treated the same as the drawing having
            // none.
            try { own = CoordTags.Cgeocs(); }
            catch { own = ""; }
            _gridSays = string.IsNullOrEmpty(own)
                ? "this drawing carries no grid of its own (CGEOCS)"
                : "this drawing's own grid speaks first: " + own;
            // Capitalises the first letter of _gridSays so it reads as a sentence, e.g. "this
            // drawing carries…" becomes "This drawing carries…".
            _coordBox.ToolTip = "Pick a grid or type its name in words; leave it empty for The Drawing's Own X, Y. "
                + char.ToUpperInvariant(_gridSays[0]).ToString() + _gridSays.Substring(1) + ".";
            return row;
        }

        /// <summary>
        /// Shows a fixed sample point in the chosen grid's tag style; it returns quietly until both
        /// controls exist.
        /// </summary>
        void TagSample()
        {
            if (_tagSample == null || _coordBox == null) return;
            string grid = (_coordBox.Text ?? "").Trim();
            // Blank text and the own-grid name, in any letter case, both mean the drawing's X, Y,
            // which tag with "X= "/"Y= "; any other grid uses "E- "/"N- ".
            bool own = grid.Length == 0 || string.Equals(grid, "The Drawing's Own X, Y", StringComparison.OrdinalIgnoreCase);
            string x = own ? "X= " : "E- ";
            string y = own ? "Y= " : "N- ";
            // The same sample coordinates are used every time, so only the prefixes and the number
            // formatting change with the grid.
            _tagSample.Text = x + CoordFormat.Number(617900.0, 4) + "  " + y + CoordFormat.Number(810500.0, 4);
        }

        /// <summary>
        /// Builds a row of chips, one for each named coordinate system, with a button that starts
        /// the LSUCS command in the active drawing.
        /// </summary>
        FrameworkElement UcsRow()
        {
            DockPanel row = new DockPanel { LastChildFill = true, VerticalAlignment = VerticalAlignment.Center };
            Button edit = Hn.BtnSmall(this, "Edit the Coordinate Systems…", () =>
            {
                try
                {
                    Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    // The command is queued only with an active document and when
                    // QueuedCommand.Marked() returns true; the leading control characters cancel
                    // any running command and the trailing space enters the command.
                    if (doc != null && QueuedCommand.Marked())
                        doc.SendStringToExecute("\u0003\u0003_.LSUCS ", true, false, true);
                }
                catch (Exception ex)
                {
                    // A failure is noted through Fault.Note instead of being thrown out of the
                    // click handler.
                    Fault.Note("ProjectInfoWindow — Coordinate Systems did not open", ex);
                }
            });
            edit.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(edit, Dock.Right);
            row.Children.Add(edit);

            // MaxHeight with ClipToBounds shows just the first line of chips; any that wrap are
            // cut off.
            WrapPanel chips = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, MaxHeight = 22, ClipToBounds = true };
            // A failure reading the list leaves the chip area empty, with no message.
            try
            {
                List<NamedUcs> named = Db.NamedUcsList();
                // With nothing named, a hint takes the place of the chips and says how to add one.
                if (named.Count == 0)
                {
                    chips.Children.Add(new TextBlock
                    {
                        Text = "None yet",
                        FontSize = 11,
                        Foreground = Hn.Br(this, "HnInk3"),
                        VerticalAlignment = VerticalAlignment.Center,
                        ToolTip = "None yet: add one in Edit the Coordinate Systems… by Take the Current, Three Clicks or Origin and Angle."
                    });
                }
                foreach (NamedUcs ucs in named)
                {
                    Border chip = Hn.Chip(this, ucs.Name, false);
                    chip.Margin = new Thickness(0, 0, 4, 0);
                    chips.Children.Add(chip);
                }
            }
            catch
            {
            }
            row.Children.Add(chips);
            return row;
        }

        /// <summary>
        /// Rebuilds the front pane with _loading raised, then restores its earlier value, so a call
        /// made during loading does not end loading early.
        /// </summary>
        void RefreshFront()
        {
            if (PaneFront == null) return;
            bool was = _loading;
            _loading = true;
            try { BuildFront(); }
            finally { _loading = was; }
        }

        /// <summary>
        /// Clears and rebuilds every part of the front pane; it expects PaneFront to exist, which
        /// RefreshFront checks.
        /// </summary>
        void BuildFront()
        {
            PaneFront.Children.Clear();
            // The kick-off picker is made once and kept across rebuilds, so its handler is
            // attached once and DatesInPlace can move the same control.
            if (_kick == null)
            {
                _kick = Date(_p == null ? "" : _p.Started);
                _kick.SelectedDateChanged += (s, e) =>
                {
                    // The picked day is written as yyyy-MM-dd in the invariant culture, or as
                    // empty when cleared, then compared ordinally with the saved start; an amber
                    // border marks a pending change.
                    string day = _kick.SelectedDate.HasValue
                        ? _kick.SelectedDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                        : "";
                    string saved = _p != null ? (_p.Started ?? "") : "";
                    Touched("Kick-off", !string.Equals(day, saved, StringComparison.Ordinal));
                    _kick.BorderBrush = Hn.Br(this, _rule.Changed.Contains("Kick-off") ? "HnAmber" : "HnEdge");
                };
            }
            // Reapplied on each rebuild so the border keeps showing a change that is not yet
            // saved.
            _kick.BorderBrush = Hn.Br(this, _rule.Changed.Contains("Kick-off") ? "HnAmber" : "HnEdge");

            try
            {
                // No project or a failed read gives an empty list, which counts as no drawings in
                // the fresh check below.
                _dwgs = _p == null ? new List<ProjectDrawing>() : Db.GetProjectDrawings(_p.Id);
            }
            catch (Exception ex)
            {
                Fault.Note("ProjectInfoWindow.BuildFront — the drawing list", ex);
                _dwgs = new List<ProjectDrawing>();
            }

            // Index of the next stage, or below zero when there is none; then no Move button is
            // offered.
            int next = StageLine.Next(_stages);
            Button move = next >= 0 ? Hn.BtnSmall(this, "Move to " + Db.StageNames[next] + "…", () => AskMove()) : null;
            if (move != null)
                move.ToolTip = "Moves the project now and saves at once; Put It Back on the foot undoes it.";
            _stageBody = new StackPanel { Margin = new Thickness(8) };
            PaneFront.Children.Add(Pad(Hn.Titled(this, "Stage", KickWords(), null, _stageBody, move)));
            // Fills _stageBody, which must already be set, since BuildStage returns at once while
            // it is null.
            BuildStage();

            string number;
            _codes.TryGetValue("no", out number);
            int people = 0;
            // A failure counting the team is taken as zero people.
            try { people = TeamPeople().Count; }
            catch { people = 0; }
            List<FirstOpen.Fill> fills = FirstOpen.Fills(_unit0, number, people);
            // The pane counts as fresh only when FirstOpen has something to fill and the project
            // has no drawings yet.
            bool fresh = fills.Count > 0 && _dwgs.Count == 0;
            _freshFoot = fresh ? FirstOpen.Foot(_unit0, number, people, _p == null ? "" : _p.Name) : null;
            if (fresh)
            {
                foreach (FirstOpen.Fill fill in fills)
                {
                    // Copied into a local so each Fill button's lambda opens its own tab.
                    int tab = fill.Tab;
                    StackPanel line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8) };
                    line.Children.Add(Hn.BtnSmall(this, "Fill", () => GoTab(tab)));
                    TextBlock hint = Hn.Hint(this, fill.Words);
                    hint.Margin = new Thickness(8, 0, 0, 0);
                    hint.VerticalAlignment = VerticalAlignment.Center;
                    line.Children.Add(hint);
                    PaneFront.Children.Add(Pad(Hn.Titled(this, fill.Title, "", null, line, null)));
                }
                // A fresh project shows only the Fill rows; the four cards are skipped.
                return;
            }

            Grid top = TwoCards(TeamCard(), DrawingsCard());
            top.Margin = new Thickness(0, 0, 0, 8);
            PaneFront.Children.Add(top);
            PaneFront.Children.Add(TwoCards(HealthCard(), LatelyCard()));
        }

        /// <summary>
        /// Lays two cards in equal star columns with an 8-pixel gap column between them; the left
        /// card stays in column 0.
        /// </summary>
        Grid TwoCards(FrameworkElement left, FrameworkElement right)
        {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            left.Height = CardHigh;
            right.Height = CardHigh;
            grid.Children.Add(left);
            Grid.SetColumn(right, 2);
            grid.Children.Add(right);
            return grid;
        }

        /// <summary>
        /// Returns empty when the start date does not parse; otherwise the weekday, day, month name
        /// and year in the invariant culture, then " · " plus the span and " in", unless the span
        /// is "today".
        /// </summary>
        string KickWords()
        {
            string started = _p != null ? (_p.Started ?? "") : "";
            if (!Day(started).HasValue) return "";
            DateTime day = Day(started).Value;
            string span = Span(started, null);
            return "kick-off " + day.ToString("dddd d MMMM yyyy", CultureInfo.InvariantCulture)
                + (span == "today" ? "" : " · " + span + " in");
        }

        /// <summary>
        /// Redraws the stage strip: one equal column per station, each with a ring, a name, dates
        /// and connector halves, plus the dates panel for the opened station.
        /// </summary>
        void BuildStage()
        {
            if (_stageBody == null) return;
            _stageBody.Children.Clear();
            List<StageLine.Station> stations = StageLine.Build(_stages);
            int current = StageLine.Current(_stages);
            Grid strip = new Grid { Height = 70 };
            for (int c = 0; c < stations.Count; c++)
                strip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            for (int g = 0; g < stations.Count; g++)
            {
                StageLine.Station station = stations[g];
                int idx = g;
                // A transparent background, unlike none, makes the whole cell respond to the
                // mouse, not only its drawn parts.
                Grid cell = new Grid { Background = Brushes.Transparent };
                // Rows hold, in order, the current station's time-in text, the ring and
                // connectors, the name and the dates.
                cell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(14) });
                cell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(22) });
                cell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(17) });
                cell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(17) });

                if (station.State == StageLine.State.Current)
                {
                    ProjectStage stage = StageLine.Of(_stages, station.Name);
                    cell.Children.Add(new TextBlock
                    {
                        Text = StageLine.In(stage == null ? "" : stage.Started, DateTime.Today),
                        FontSize = 10.5,
                        Foreground = Hn.Br(this, "HnOk"),
                        HorizontalAlignment = HorizontalAlignment.Center
                    });
                }
                // Left half lit when g <= current, right half when g < current: with current 2,
                // station 1's right and station 2's left are lit, station 2's right is not. A
                // current below zero leaves every half unlit.
                if (g > 0)
                    cell.Children.Add(Half(true, g <= current));
                if (g < stations.Count - 1)
                    cell.Children.Add(Half(false, g < current));

                bool done = station.State == StageLine.State.Done;
                bool now = station.State == StageLine.State.Current;
                bool upNext = station.State == StageLine.State.Next;

                // The current station's ring is larger; done rings are filled, current ones hollow
                // with a lit edge.
                Border ring = new Border
                {
                    Width = now ? 16 : 12,
                    Height = now ? 16 : 12,
                    CornerRadius = new CornerRadius(8),
                    Background = Hn.Br(this, done ? "HnOk" : now ? "HnWindow" : "HnPanel"),
                    BorderBrush = Hn.Br(this, done || now ? "HnOk" : "HnInkOff"),
                    BorderThickness = new Thickness(2),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetRow(ring, 1);
                cell.Children.Add(ring);

                TextBlock name = new TextBlock
                {
                    Text = station.Name,
                    FontSize = 10.5,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Foreground = Hn.Br(this, done || now ? "HnInk" : "HnInk3"),
                    FontWeight = now ? FontWeights.SemiBold : FontWeights.Normal,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetRow(name, 2);
                cell.Children.Add(name);

                TextBlock dates = new TextBlock
                {
                    Text = station.Dates,
                    FontSize = 10.5,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = Hn.Br(this, now ? "HnOk" : "HnInk3"),
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetRow(dates, 3);
                cell.Children.Add(dates);

                // Only the next station opens a move; hover colours are set by hand and restored
                // on leave.
                if (upNext)
                {
                    cell.Cursor = Cursors.Hand;
                    cell.ToolTip = "Move to " + station.Name + "…";
                    cell.MouseEnter += (s, e) =>
                    {
                        ring.BorderBrush = Hn.Br(this, "HnSelEdge");
                        name.Foreground = Hn.Br(this, "HnSelDim");
                    };
                    cell.MouseLeave += (s, e) =>
                    {
                        ring.BorderBrush = Hn.Br(this, "HnInkOff");
                        name.Foreground = Hn.Br(this, "HnInk3");
                    };
                    cell.MouseLeftButtonUp += (s, e) => AskMove();
                }
                else if (done || now)
                {
                    // Done and current stations open their dates in place.
                    cell.Cursor = Cursors.Hand;
                    cell.ToolTip = station.Name + ": its dates";
                    cell.MouseLeftButtonUp += (s, e) =>
                    {
                        // Clicking the open station again sets -1, which closes the panel.
                        _datesOpen = _datesOpen == idx ? -1 : idx;
                        BuildStage();
                    };
                    // A right-click move back is offered only where StageLine.CanMoveBack allows
                    // it.
                    if (StageLine.CanMoveBack(_stages, idx))
                    {
                        cell.ToolTip = station.Name + ": its dates · right-click to move back to it";
                        ContextMenu menu = new ContextMenu();
                        MenuItem back = new MenuItem { Header = "Move Back to " + station.Name + "…" };
                        back.Click += (s, e) => AskMoveBack(idx);
                        menu.Items.Add(back);
                        cell.ContextMenu = menu;
                    }
                }
                else
                {
                    cell.ToolTip = station.Name + ": not reached yet";
                }
                Grid.SetColumn(cell, g);
                strip.Children.Add(cell);
            }
            _stageBody.Children.Add(strip);
            // The range check drops a stale index left from an earlier strip with more stations.
            if (_datesOpen >= 0 && _datesOpen < stations.Count)
                _stageBody.Children.Add(DatesInPlace(_datesOpen));
        }

        /// <summary>
        /// Builds a 3-pixel connector in the ring row, aligned left or right so it sits on the
        /// incoming or outgoing side of the ring.
        /// </summary>
        Border Half(bool left, bool done)
        {
            Border bar = new Border { Height = 3 };
            bar.Background = Hn.Br(this, done ? "HnOk" : "HnEdge");
            bar.VerticalAlignment = VerticalAlignment.Center;
            bar.HorizontalAlignment = left ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            // Width follows the nearest Grid ancestor, which is the station cell, through the
            // HalfWidth.One converter, so it tracks the cell as the window is resized.
            bar.SetBinding(FrameworkElement.WidthProperty, new Binding("ActualWidth")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Grid), 1),
                Converter = HalfWidth.One
            });
            Grid.SetRow(bar, 1);
            return bar;
        }

        /// <summary>
        /// Builds the dates panel for station i, using i as an index into Db.StageNames; with no
        /// stage record only the title, any move back and, for station 0, the kick-off picker show.
        /// </summary>
        FrameworkElement DatesInPlace(int i)
        {
            string stageName = Db.StageNames[i];
            ProjectStage stage = StageLine.Of(_stages, stageName);
            WrapPanel line = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            TextBlock title = Hn.Value(this, stageName);
            title.FontWeight = FontWeights.SemiBold;
            title.VerticalAlignment = VerticalAlignment.Center;
            title.Margin = new Thickness(0, 0, 10, 0);
            line.Children.Add(title);

            if (stage != null)
            {
                line.Children.Add(Small("Started"));
                line.Children.Add(StageDate(stage, true));
                // The finish date shows when one is recorded or when the stage lies before the
                // current one.
                if (!string.IsNullOrWhiteSpace(stage.Completed) || i < StageLine.Current(_stages))
                {
                    line.Children.Add(Small("Finished"));
                    line.Children.Add(StageDate(stage, false));
                }
            }
            if (StageLine.CanMoveBack(_stages, i))
            {
                Button back = Hn.BtnSmall(this, "Move Back to " + stageName + "…", () => AskMoveBack(i));
                back.ToolTip = "Takes the project back to " + stageName + " and saves at once; Put It Back on the foot undoes it.";
                back.Margin = new Thickness(10, 0, 0, 0);
                line.Children.Add(back);
            }
            if (i == 0)
            {
                line.Children.Add(Small("Kick-off"));
                // A WPF element can have just one parent, so the shared kick-off picker is taken
                // out of its old panel before it is added here.
                Panel holder = _kick.Parent as Panel;
                if (holder != null)
                    holder.Children.Remove(_kick);
                _kick.Width = 130;
                line.Children.Add(_kick);
            }
            return new Border
            {
                Child = line,
                BorderBrush = Hn.Br(this, "HnRowLine"),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Margin = new Thickness(0, 4, 0, 0)
            };
        }

        TextBlock Small(string t)
        {
            return new TextBlock
            {
                Text = t,
                FontSize = 10.5,
                Foreground = Hn.Br(this, "HnInk3"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 6, 0)
            };
        }

        /// <summary>
        /// Makes a picker for one side of a stage whose change is saved at once, with an undo.
        /// </summary>
        DatePicker StageDate(ProjectStage st, bool startedSide)
        {
            DatePicker dp = Date(startedSide ? st.Started : st.Completed);
            dp.Width = 130;
            dp.SelectedDateChanged += (s, e) =>
            {
                // Clearing the date does nothing, and neither does a change made while loading.
                if (_loading || !dp.SelectedDate.HasValue) return;
                string day = dp.SelectedDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // Picking the day already stored is not saved again and adds no undo.
                if (string.Equals(day, startedSide ? st.Started : st.Completed, StringComparison.Ordinal)) return;
                // Snapshot taken before the edit; the undo puts it back and writes it.
                List<ProjectStage> before = StageLine.Copy(_stages);
                if (startedSide) st.Started = day;
                else st.Completed = day;
                // On a failed write the front is rebuilt and synced with no undo offered.
                if (!WriteStages())
                {
                    RefreshFront();
                    Sync();
                    return;
                }
                // The message reads, e.g., "Design started" plus the day from Nice and " · saved".
                _rule.Act(st.Stage + (startedSide ? " started " : " finished ") + Nice(day) + " · saved", () =>
                {
                    _stages = before;
                    WriteStages();
                });
                RefreshFront();
                Sync();
            };
            return dp;
        }

        /// <summary>
        /// Asks before moving to the next stage; it does nothing without a project or with no next
        /// stage.
        /// </summary>
        void AskMove()
        {
            if (_p == null) return;
            int to = StageLine.Next(_stages);
            if (to < 0) return;
            int now = StageLine.Current(_stages);
            string stageName = Db.StageNames[to];
            // With a current stage the question says it ends today and the next starts; with none,
            // only that the next starts today.
            string question = "Move " + _p.Code + " to " + stageName + "?\n"
                + (now >= 0 ? Db.StageNames[now] + " ends today; " + stageName + " starts." : stageName + " starts today.");
            if (!AskWindow.Ask(this, "Move to " + stageName, question,
                    "Sheets issued from now print the new stage. A station's dates can be corrected on it.", "Move"))
                return;
            MoveStage(to);
        }

        /// <summary>
        /// Moves to stage index to, dated today, and saves at once; the earlier stages are kept so
        /// the move can be put back.
        /// </summary>
        void MoveStage(int to)
        {
            List<ProjectStage> before = StageLine.Copy(_stages);
            int was = StageLine.Current(_stages);
            string stageName = Db.StageNames[to];
            // Changes _stages in place; the snapshot above is what the undo restores.
            StageLine.Move(_stages, to, Iso.Today());
            if (!WriteStages())
            {
                RefreshFront();
                Sync();
                return;
            }
            Db.LatelyAdd("stage", "Moved to " + stageName);
            // Closes any open dates panel, since the strip changes after a move.
            _datesOpen = -1;
            // The undo logs "Moved back to" the stage that was current, or "Stage move put back"
            // when none was, and logs only if the write succeeds.
            _rule.Act("Moved to " + stageName + " on " + DateTime.Today.ToString("d MMM", CultureInfo.InvariantCulture) + " · saved", () =>
            {
                _stages = before;
                if (WriteStages())
                    Db.LatelyAdd("stage", was >= 0 ? "Moved back to " + Db.StageNames[was] : "Stage move put back");
            });
            RefreshFront();
            Sync();
        }
    }
}
