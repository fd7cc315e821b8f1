using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Annotation;

using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// A Settings page for where the tag sits.  Save writes the same tag
    /// settings Tag One, Tag All and Tag Selected read, so a change here is
    /// what happens next time.
    ///
    /// It is a loose window beside the drawing, and non-modal, so the drawing
    /// keeps working while the window is open.
    ///
    /// Every key, default and bound lives in Annotation.PlacementSettings; this
    /// class only turns a gesture into one of its calls and redraws.
    ///
    /// There are two pages.  Blocks is the block tag; Hatches is the hatch tag,
    /// with its own rows for areas.  Switching page keeps what was changed on
    /// the other one; Save keeps both.
    /// </summary>
    public partial class PlacementSettingsWindow : Window
    {
        private static readonly Brush Ink   = Br(230, 230, 230);
        private static readonly Brush Key   = Br(189, 189, 189);
        private static readonly Brush UnitInk = Br(138, 138, 138);
        private static readonly Brush Rule  = Br(51, 51, 51);  // around a group
        private static readonly Brush White = Br(255, 255, 255);
        private static readonly Brush StepBg = Br(29, 29, 29);
        private static readonly Brush StepEdge = Br(58, 58, 58);

        private static readonly FontFamily Consolas = new FontFamily("Consolas");

        // Which row a column element belongs to.  This is what lets the
        // guidepost follow the cursor across the whole column instead of
        // waiting for the one control under it.
        private static readonly DependencyProperty GProperty = DependencyProperty.RegisterAttached(
            "G", typeof(string), typeof(PlacementSettingsWindow), new PropertyMetadata(null));

        // The window's own words for the rows that are not settings.
        private static readonly Dictionary<string, string> OwnWords = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "save", "Save keeps both pages for the next Tag One, Tag All and Tag Selected; the window stays open beside the drawing, and nothing is placed." },
            { "cancel", "Cancel closes the window; it asks first when a change is not saved." },
            { "reset", "Reset puts every row of the page on screen back to its starting value; nothing is kept until Save." },
            { "prefs", "Tag Settings keeps how tags look (the text size, the arrowhead, the bubble); this window keeps where they go." },
        };

        // The window that is open, so a second command puts it forward
        // instead of opening another one.
        private static PlacementSettingsWindow _open;
        /// <summary>Whether the Engine group is unfolded; kept across page switches and a reopened window.</summary>
        private static bool _engineOpen;

        internal readonly PlaceState S;

        // Which key the guidepost is talking about lives in Guide(key, extra),
        // not on the window.  _sticky is the one that does remember —
        // the last thing changed, which is what the page still means.
        private string _sticky = "picture";
        private readonly Dictionary<string, ToggleButton> _toggles = new Dictionary<string, ToggleButton>(StringComparer.Ordinal);
        private readonly Dictionary<string, TextBox> _cells = new Dictionary<string, TextBox>(StringComparer.Ordinal);
        private readonly Dictionary<string, PlaceTrackView> _tracks = new Dictionary<string, PlaceTrackView>(StringComparer.Ordinal);
        private readonly Dictionary<string, TextBlock> _vals = new Dictionary<string, TextBlock>(StringComparer.Ordinal);
        // The smaller line under a value: the same length at the drawing's scale.
        private readonly Dictionary<string, TextBlock> _subs = new Dictionary<string, TextBlock>(StringComparer.Ordinal);
        // Rows that only act once a switch is on (or, for the sweep, while
        // Never Bend It is off), with the gate that decides; Vals dims them
        // while they would do nothing.
        private readonly List<KeyValuePair<FrameworkElement, string>> _gated = new List<KeyValuePair<FrameworkElement,string>>();
        // Which page is showing.  The column is rebuilt on a switch, because
        // the two pages do not have the same rows.  _toggles, _cells and
        // _gated are cleared with it — they hold controls of the old column.
        private bool _hatch;

        // The key the guidepost last showed, so moving over the same row
        // does not draw it again.  Null after a refused value was explained.
        private string _shownKey;
        private volatile bool _closed;
        private TextBox _angIn;

        // A held stepper button speeds up after a few steps.
        private bool _holding;
        private int _holdClicks;

        public PlacementSettingsWindow()
        {
            InitializeComponent();
            try
            {
                // Owning the window by the AutoCAD main window keeps it above the drawing and
                // minimises it with AutoCAD. If the handle cannot be had, the error is swallowed
                // and the window opens without an owner.
                new WindowInteropHelper(this).Owner = Application.MainWindow.Handle;
            }
            catch { }

            Hn.FitScreen(this);

            PlaceState loaded;
            try
            {
                loaded = Annotation.PlacementSettings.Load();
            }
            catch (Exception e)
            {
                // When the saved settings cannot be read, say so and start
                // both pages from their starting values.
                Core.Fault.Note("PlacementSettingsWindow — the saved settings could not be read; today's values are shown", e);
                // A fresh state is reset once per page (false is Blocks, true is Hatches), so both
                // pages hold their starting values and not whatever an empty PlaceState carries.
                loaded = new PlaceState();
                Annotation.PlacementSettings.Reset(loaded, false);
                Annotation.PlacementSettings.Reset(loaded, true);
            }
            // S is assigned once here and never replaced. Reset, page switches and typing all
            // change this one object in place.
            S = loaded;

            // Every interactive element is stamped with the row it belongs to,
            // and the guidepost is driven from that one place — see Window_PreviewMouseMove.
            SetG(Hero, "picture");
            // These stamps cover the fixed parts of the window. Rows in the column are stamped as
            // BuildColumn makes them.
            SetG(Seg, "kind");
            SetG(TopNote, "kind");
            SetG(PrefsDoor, "prefs");
            SetG(ResetBtn, "reset");
            SetG(CancelBtn, "cancel");
            SetG(SaveBtn, "save");
            BuildColumn();

            // Vals runs before the saved baseline is taken, so the first Sig compares the state
            // with itself and the window opens with nothing unsaved.
            Vals();
            Guide(null);
            // Until _savedSig is set, Unsaved is false, so nothing before this line can mark a
            // change.
            _savedSig = Sig(S);
            _savedState = S.Clone();

            // The label starts on Blocks to match _hatch being false. Kind changes it on a page
            // switch.
            ResetBtn.Content = "Reset Blocks";

            Say("Where tags go, for the next Tag One, Tag All and Tag Selected");
            PreviewMouseMove += Window_PreviewMouseMove;
            // When the pointer leaves, the guidepost goes back to _sticky, the last row changed.
            MouseLeave += delegate { Guide(null); };
            PreviewGotKeyboardFocus += Window_PreviewGotKeyboardFocus;
            // Text boxes check _closed so they do not commit while the window is coming down.
            Closed += delegate { _closed = true; };

            ContentRendered += delegate
            {
                // Once the window has been drawn and no longer sizes itself
                // to its content, the body takes whatever height the window
                // gives it.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate
                {
                    if (SizeToContent == SizeToContent.Manual) Body.Height = double.NaN;
                }));
            };

            // The width of the guide line is reserved once, from every sentence it can show, so
            // the window does not follow whatever was last written.
            NeverGrow.Hold(this, Reserve);
            // The close guard lists what is unsaved through UnsavedNames. Its save path runs the
            // same Save_Click as the button and reports success only when nothing is left unsaved,
            // so a failed write keeps the window open.
            Hn.GuardClose(this, "Placement Settings", UnsavedNames, delegate
            {
                Save_Click(null, null);
                return !Unsaved;
            }, null).Glow(GlowChanged);
            // The Save button is judged by the same Unsaved test that the footer and the close
            // guard use.
            SaveWaits.Hook(this, SaveBtn, () => Unsaved);
        }

        /// <summary>Shows the window, or puts the open one forward.</summary>
        public static void Open()
        {
            // Only one window exists at a time. A second Open brings the existing one back from
            // minimised and activates it.
            if (_open != null)
            {
                try
                {
                    if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal;
                    _open.Activate();
                    return;
                }
                catch
                {
                    // A window that no longer answers is replaced.
                    _open = null;
                }
            }

            var w = new PlacementSettingsWindow();
            _open = w;
            // The check compares references so that a late Closed from an older window cannot
            // clear the entry of a newer one.
            w.Closed += delegate
            {
                if (ReferenceEquals(_open, w)) _open = null;
            };
            w.Show();
        }

        private static Brush Br(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // The brushes are static and shared by every window, so each is frozen. A frozen brush
            // cannot be changed and can be used from any thread.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Reserve the width of the widest thing the guidepost can say.  It is
        /// one line and trims when it runs out of room, so the size it asks for
        /// is a rule about the text rather than about the page: without this the
        /// window grew to fit whatever was last written and never came back.
        /// </summary>
        private void Reserve()
        {
            // A set drops identical sentences before they are measured.
            var said = new HashSet<string>(StringComparer.Ordinal);
            // Both pages are measured, because Hatches has rows and wording that Blocks does not.
            foreach (bool hatch in new[] { false, true })
                foreach (string k in Annotation.PlacementSettings.GuideKeys())
                    said.Add(Annotation.PlacementSettings.Guide(S, hatch, k, "Max Tries per Tag takes 1 or more; “1e99x” is not in it, so it stays 500."));
            // The window's own lines for Save, Cancel, Reset and Tag Settings are measured as
            // well, since Guide can show them instead.
            foreach (string own in OwnWords.Values) said.Add(own);
            NeverGrow.Text(GuideLine, said);
        }

        // --- the column ----------------------------------------------------

        /// <summary>
        /// Builds the rows of the page on screen from nothing: the switches,
        /// the lengths, the landing, the angle, crowding, clumps or areas, the
        /// order of play and the folded engine group.
        /// </summary>
        private void BuildColumn()
        {
            // Every lookup is emptied along with the column. If they were not, Vals would keep
            // writing into controls of the old page that are no longer on screen.
            Col.Children.Clear();
            _toggles.Clear();
            _cells.Clear();
            _tracks.Clear();
            _vals.Clear();
            _subs.Clear();
            _gated.Clear();
            // _angIn is set again below. Until then Vals and Commit see no angle box.
            _angIn = null;
            // The page is read once, so every row below is built for the same page.
            bool hatch = _hatch;

            StackPanel top = Grp(true);
            top.Children.Add(Row("include", "Include in Tag All", Switch("include"), null));
            top.Children.Add(Row("quick", Annotation.PlacementSettings.Row("quick").Name, Switch("quick"), null));

            StackPanel lengths = Grp(false);
            lengths.Children.Add(GroupHeading("pref", "Leader Length", null));
            // The three-handle leader track and its From, Preferred and To figures share the
            // "pref" stamp for the stack. Each figure column carries its own key.
            lengths.Children.Add(Stack("pref", "Preferred · May Run Between", TrackOf("lead"), TVals("lead", true)));
            lengths.Children.Add(Row("tries", "Lengths Tried",
                Line(Stepper("tries", "Lengths tried"), U(Annotation.PlacementSettings.UnitOf(Annotation.PlacementSettings.Row("tries"), S))), null));

            StackPanel landing = Grp(false);
            landing.Children.Add(GroupHeading("land", "Landing", "mm on paper"));
            landing.Children.Add(Stack("land", "Preferred · May Stretch Between", TrackOf("land"), TVals("land", true)));

            StackPanel angle = Grp(false);
            angle.Children.Add(GroupHeading("angle", "Angle", null));
            var head = new DockPanel { LastChildFill = true };
            var never = new StackPanel { Orientation = Orientation.Horizontal };
            never.Children.Add(new TextBlock { Text = "Never Bend It", Foreground = Key, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            never.Children.Add(Switch("never"));
            SetG(never, "never");
            // Never Bend It is docked first so it takes the right edge, and the Base Angle label
            // fills what is left.
            DockPanel.SetDock(never, Dock.Right);
            head.Children.Add(never);
            head.Children.Add(new TextBlock { Text = "Base Angle", Foreground = Key, VerticalAlignment = VerticalAlignment.Center });

            _angIn = new TextBox { Style = (Style)FindResource("PwNum"), Width = 44 };
            // The angle box is hooked but not put in _cells. Vals and Commit handle it on its own
            // through _angIn.
            HookCell(_angIn, "angle");
            var angFrame = new Border
            {
                Background = StepBg,
                BorderBrush = StepEdge,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Child = _angIn
            };
            var angCell = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 1, 0, 0), VerticalAlignment = VerticalAlignment.Top };
            angCell.Children.Add(angFrame);
            angCell.Children.Add(U("°"));
            SetG(angCell, "angle");

            var angRow = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
            angRow.Children.Add(head);
            angRow.Children.Add(TrackRow(TrackOf("ang"), angCell));
            SetG(angRow, "angle");
            angle.Children.Add(angRow);
            // The sweep row is gated by "sweep", so it is dimmed while Never Bend It is on.
            angle.Children.Add(Row("coarse", "Round 3 Sweep",
                Line(Stepper("coarse", "Round 3 sweep"), U("° then"), Stepper("fine", "Round 3 sweep, fine"), U("°")), "sweep"));

            StackPanel crowd = Grp(false);
            crowd.Children.Add(GroupHeading("crowd", "Crowded Spots", null));
            crowd.Children.Add(Row("gather", "Gather Crowded Tags", Switch("gather"), null));
            // Keep Leaders Off Other Plants only acts while Gather Crowded Tags is on, so it is
            // gated on "gth".
            crowd.Children.Add(Row("offPlants", "Keep Leaders Off Other Plants", Switch("offPlants"), "gth"));

            StackPanel more = Grp(false);
            // Clumps rows exist only on Blocks and the Areas rows only on Hatches. This is why a
            // page switch rebuilds the whole column.
            if (!hatch)
            {
                more.Children.Add(GroupHeading("group", "Clumps", null));
                more.Children.Add(Row("group", "Group the Same Plant", Switch("group"), null));
                foreach (string id in new[] { "atLeast", "within", "unreadable", "split" })
                {
                    PlaceRow row = Annotation.PlacementSettings.Row(id);
                    // All four clump rows are gated on "cl" and are dimmed while Group the Same
                    // Plant is off.
                    more.Children.Add(Row(id, row.Name, Line(Stepper(id, row.Name), U(Annotation.PlacementSettings.UnitOf(row, S))), "cl"));
                }
            }
            else
            {
                more.Children.Add(GroupHeading("repeat", "Areas", null));
                more.Children.Add(Row("repeat", "Repeat Across Big Areas", Switch("repeat"), null));
                PlaceRow every = Annotation.PlacementSettings.Row("every");
                // Every is gated on "rp" and is dimmed while Repeat Across Big Areas is off.
                more.Children.Add(Row("every", "Every", Line(Stepper("every", "Every"), U(Annotation.PlacementSettings.UnitOf(every, S))), "rp"));
            }

            StackPanel order = Grp(false);
            order.Children.Add(GroupHeading("tightest", "Order of Play", null));
            var pills = new WrapPanel();
            pills.Children.Add(Pill("tightest", "Tightest First"));
            pills.Children.Add(Pill("mix", "Mix Directions"));
            pills.Children.Add(Pill("ask", "Ask 2 Neighbours"));
            order.Children.Add(Stack("tightest", "Who Chooses First", pills));

            StackPanel engine = Grp(false);
            var fold = new DockPanel { LastChildFill = true };
            // _engineOpen is static, so the Engine fold keeps its state through a rebuild and into
            // the next window opened in the same session.
            var chev = new TextBlock { Text = _engineOpen ? "▾" : "▸", Foreground = Ink, FontWeight = FontWeights.SemiBold };
            DockPanel.SetDock(chev, Dock.Right);
            fold.Children.Add(chev);
            fold.Children.Add(new TextBlock { Text = "Engine", Foreground = Ink, FontWeight = FontWeights.SemiBold });
            var foldBtn = new Button { Style = (Style)FindResource("PwFold"), Content = fold };
            SetG(foldBtn, "engine");

            var inside = new StackPanel
            {
                Margin = new Thickness(0, 6, 0, 0),
                Visibility = _engineOpen ? Visibility.Visible : Visibility.Collapsed
            };
            inside.Children.Add(Row("maxTries", "Max Tries per Tag",
                Line(Stepper("maxTries", "Max tries per tag"), U(Annotation.PlacementSettings.UnitOf(Annotation.PlacementSettings.Row("maxTries"), S))), null));
            // Spots per Area is a Hatches-only row inside the Engine group.
            if (hatch)
                inside.Children.Add(Row("spots", "Spots per Area",
                    Line(Stepper("spots", "Spots per area"), U(Annotation.PlacementSettings.UnitOf(Annotation.PlacementSettings.Row("spots"), S))), null));
            inside.Children.Add(Stack("corridor", "Leader Corridor", TrackRow(TrackOf("corr"), ValueBeside("corridor"))));
            inside.Children.Add(Stack("gapMm", "Gap Between Tags", TrackRow(TrackOf("gap"), ValueBeside("gapMm"))));

            foldBtn.Click += delegate
            {
                // Folding changes only visibility. The rows stay built and stay in the lookups, so
                // Vals keeps them current while they are hidden.
                _engineOpen = !_engineOpen;
                chev.Text = _engineOpen ? "▾" : "▸";
                inside.Visibility = _engineOpen ? Visibility.Visible : Visibility.Collapsed;
            };
            engine.Children.Add(foldBtn);
            engine.Children.Add(inside);
        }

        /// <summary>A group of rows, ruled off from the one above unless it is the first.</summary>
        private StackPanel Grp(bool first)
        {
            var inner = new StackPanel();
            Col.Children.Add(new Border
            {
                BorderBrush = Rule,
                BorderThickness = new Thickness(0, first ? 0 : 1, 0, 0),
                Padding = new Thickness(0, 12, 0, 2),
                Child = inner
            });
            return inner;
        }

        /// <summary>A group heading, with an optional quieter note after it.</summary>
        private FrameworkElement GroupHeading(string g, string title, string note)
        {
            var heading = new TextBlock
            {
                Foreground = Ink,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6),
                TextWrapping = TextWrapping.Wrap
            };
            heading.Inlines.Add(new Run(title));
            if (!string.IsNullOrEmpty(note))
                heading.Inlines.Add(new Run("  " + note) { FontWeight = FontWeights.Normal, Foreground = UnitInk });
            SetG(heading, g);
            return heading;
        }

        /// <summary>A label on the left and its control on the right; a gated row is dimmed by Vals.</summary>
        private FrameworkElement Row(string g, string label, UIElement ctl, string gate)
        {
            // Labels sit in a fixed 136-unit column, so the controls of every row start at the
            // same x.
            var grid = new Grid { MinHeight = 30, Margin = new Thickness(0, 0, 0, 6) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(136) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(new TextBlock
            {
                Text = label,
                Foreground = Key,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });
            var control = ctl as FrameworkElement;
            if (control != null)
            {
                control.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(control, 2);
                grid.Children.Add(control);
            }
            SetG(grid, g);
            // A gated row is only recorded here. Vals sets its opacity on every redraw.
            if (gate != null) _gated.Add(new KeyValuePair<FrameworkElement, string>(grid, gate));
            return grid;
        }

        /// <summary>A label above, then the parts below it.</summary>
        private FrameworkElement Stack(string g, string label, params UIElement[] parts)
        {
            var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
            if (label != null)
                stack.Children.Add(new TextBlock { Text = label, Foreground = Key, Margin = new Thickness(0, 0, 0, 4) });
            foreach (UIElement part in parts)
                if (part != null) stack.Children.Add(part);
            SetG(stack, g);
            return stack;
        }

        private static WrapPanel Line(params UIElement[] parts)
        {
            var line = new WrapPanel { Orientation = Orientation.Horizontal };
            foreach (UIElement part in parts)
            {
                var fe = part as FrameworkElement;
                if (fe != null)
                {
                    fe.VerticalAlignment = VerticalAlignment.Center;
                    // This margin overwrites any margin the part already had.
                    fe.Margin = new Thickness(0, 2, 8, 2);
                }
                line.Children.Add(part);
            }
            return line;
        }

        private static TextBlock U(string t)
        {
            return new TextBlock { Text = t, Foreground = UnitInk, VerticalAlignment = VerticalAlignment.Center };
        }

        private ToggleButton Switch(string id)
        {
            var sw = new ToggleButton { Style = (Style)FindResource("PwSwitch") };
            PlaceRow row = Annotation.PlacementSettings.Row(id);
            // If no settings row has this id, the id itself becomes the accessible name.
            AutomationProperties.SetName(sw, row != null ? row.Name : id);
            SetG(sw, id);
            sw.Click += delegate
            {
                // A switch is stored as a number, 1 for on and 0 for off, in the page now on
                // screen. Every value lives in one number map per page.
                S.Page(_hatch)[id] = sw.IsChecked == true ? 1 : 0;
                Changed(id);
            };
            _toggles[id] = sw;
            return sw;
        }

        private ToggleButton Pill(string id, string label)
        {
            var pill = new ToggleButton { Style = (Style)FindResource("PwPill"), Content = label };
            SetG(pill, id);
            pill.Click += delegate
            {
                // A pill is stored the same way as a switch, so Order of Play choices are plain
                // 1/0 flags.
                S.Page(_hatch)[id] = pill.IsChecked == true ? 1 : 0;
                Changed(id);
            };
            _toggles[id] = pill;
            return pill;
        }

        /// <summary>A number box between a minus and a plus; holding a button repeats, faster after ten steps.</summary>
        private FrameworkElement Stepper(string id, string label)
        {
            var less = new RepeatButton { Style = (Style)FindResource("PwStep"), Content = "−" };
            var more = new RepeatButton { Style = (Style)FindResource("PwStep"), Content = "+" };
            var cell = new TextBox { Style = (Style)FindResource("PwNum"), Width = 52 };
            AutomationProperties.SetName(less, label + ": less");
            AutomationProperties.SetName(more, label + ": more");
            AutomationProperties.SetName(cell, label);
            _cells[id] = cell;
            HookCell(cell, id);

            foreach (var pair in new[] { new KeyValuePair<RepeatButton, int>(less, -1), new KeyValuePair<RepeatButton, int>(more, 1) })
            {
                RepeatButton btn = pair.Key;
                int dir = pair.Value;
                btn.PreviewMouseLeftButtonDown += delegate
                {
                    // Each press starts a new hold at the normal 90 ms repeat. This undoes the
                    // speed-up left by the previous hold.
                    _holding = true;
                    _holdClicks = 0;
                    btn.Interval = 90;
                };
                // Losing mouse capture also ends the hold, so a press that never sees a button-up
                // does not keep counting.
                btn.PreviewMouseLeftButtonUp += delegate { _holding = false; };
                btn.LostMouseCapture += delegate { _holding = false; };
                btn.Click += delegate
                {
                    // Clicks are counted only during a hold. After the tenth, the repeat interval
                    // halves from 90 ms to 45 ms until the next press.
                    if (_holding && ++_holdClicks > 10) btn.Interval = 45;
                    string why;
                    // A refused step leaves the state alone and explains itself in the guidepost
                    // without marking a change, so the row does not become sticky.
                    if (Annotation.PlacementSettings.StepBy(S, _hatch, id, dir, out why)) Changed(id);
                    else Guide(id, why);
                };
            }

            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(less);
            row.Children.Add(cell);
            row.Children.Add(more);
            var frame = new Border
            {
                Background = StepBg,
                BorderBrush = StepEdge,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Child = row
            };
            SetG(frame, id);
            return frame;
        }

        /// <summary>
        /// Enter commits, Escape puts the saved number back and lets go,
        /// Up and Down step (the angle by 5°); leaving the box commits.
        /// </summary>
        private void HookCell(TextBox cell, string id)
        {
            SetG(cell, id);
            cell.PreviewKeyDown += (s, e) =>
            {
                // Enter commits and then selects all, so a new number can be typed straight over
                // the old one.
                if (e.Key == System.Windows.Input.Key.Return)
                {
                    e.Handled = true;
                    Commit(cell);
                    cell.SelectAll();
                    return;
                }
                if (e.Key == System.Windows.Input.Key.Escape)
                {
                    e.Handled = true;
                    // Escape puts back the value held in the state, not the last text typed, and
                    // then lets go of focus without committing.
                    cell.Text = Annotation.PlacementSettings.Fmt(id, S.Page(_hatch)[id]);
                    Keyboard.ClearFocus();
                    return;
                }
                int dir = e.Key == System.Windows.Input.Key.Up ? 1 : e.Key == System.Windows.Input.Key.Down ? -1 : 0;
                if (dir == 0) return;
                e.Handled = true;
                // The angle steps 5° through the track's rule, so arrow keys meet the same bounds
                // as a drag. For example, 30° and Up gives 35°.
                if (id == "angle")
                {
                    if (Annotation.PlacementSettings.TrackTo(S, _hatch, "ang", "angle", S.Page(_hatch)["angle"] + dir * 5))
                        Changed("angle");
                }
                else
                {
                    string why;
                    if (Annotation.PlacementSettings.StepBy(S, _hatch, id, dir, out why)) Changed(id);
                    else Guide(id, why);
                }
                // The box is rewritten after every arrow, so a refused or clamped step shows the
                // value actually held.
                cell.Text = Annotation.PlacementSettings.Fmt(id, S.Page(_hatch)[id]);
                cell.SelectAll();
            };
            cell.LostKeyboardFocus += delegate
            {
                // During teardown focus can leave a box after the window is gone. Committing is
                // skipped then, so nothing writes into a closed window.
                if (IsLoaded && !_closed) Commit(cell);
            };
            // Focusing a box selects its text, so typing replaces it.
            cell.GotKeyboardFocus += delegate { cell.SelectAll(); };
        }

        private PlaceTrackView TrackOf(string id)
        {
            PlaceTrack spec = Annotation.PlacementSettings.Track(id, S);
            var view = new PlaceTrackView(spec);
            // A track is stamped with its spec's row, and KeyOf asks it which handle is under the
            // pointer.
            SetG(view, spec.G);
            view.Took = k => Guide(k);
            // Moved reports the key of the handle that moved, so Changed marks that one handle and
            // not the whole track.
            view.Moved = (k, v, fast) =>
            {
                if (Annotation.PlacementSettings.TrackTo(S, _hatch, id, k, v)) Changed(k);
            };
            _tracks[id] = view;
            return view;
        }

        /// <summary>The value of a one-handle track, with its scaled line below.</summary>
        private FrameworkElement ValueBeside(string id)
        {
            var value = new TextBlock { FontWeight = FontWeights.SemiBold, Foreground = Ink, HorizontalAlignment = HorizontalAlignment.Right };
            var scaled = new TextBlock { FontFamily = Hn.NumFont, FontSize = 11, Foreground = UnitInk, HorizontalAlignment = HorizontalAlignment.Right };
            _vals[id] = value;
            _subs[id] = scaled;
            var stack = new StackPanel { MinWidth = 92, Margin = new Thickness(10, 0, 0, 0) };
            stack.Children.Add(value);
            stack.Children.Add(scaled);
            SetG(stack, id);
            return stack;
        }

        private static FrameworkElement TrackRow(PlaceTrackView trk, FrameworkElement beside)
        {
            var dock = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(beside, Dock.Right);
            dock.Children.Add(beside);
            dock.Children.Add(trk);
            return dock;
        }

        /// <summary>From, Preferred and To under a three-handle track.</summary>
        private FrameworkElement TVals(string id, bool sub)
        {
            PlaceTrack spec = Annotation.PlacementSettings.Track(id, S);
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 0) };
            for (int i = 0; i < 3; i++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            string[] words = { "From", "Preferred", "To" };
            HorizontalAlignment[] sides = { HorizontalAlignment.Left, HorizontalAlignment.Center, HorizontalAlignment.Right };
            for (int i = 0; i < 3; i++)
            {
                var column = new StackPanel { HorizontalAlignment = sides[i] };
                var word = new TextBlock { Foreground = UnitInk, HorizontalAlignment = sides[i] };
                word.Inlines.Add(new Run(words[i] + " "));
                // Hn.Number styles the value text. The block it returns is what goes in the line
                // and in _vals.
                TextBlock number = Hn.Number(new TextBlock { FontWeight = FontWeights.SemiBold, Foreground = White });
                var line = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = sides[i] };
                line.Children.Add(word);
                line.Children.Add(number);
                column.Children.Add(line);
                // The figures are indexed by the spec's keys in From, Preferred, To order. This
                // matches the three columns.
                _vals[spec.Keys[i]] = number;
                if (sub)
                {
                    var scaled = new TextBlock
                    {
                        FontFamily = Hn.NumFont,
                        FontSize = 11,
                        Foreground = UnitInk,
                        HorizontalAlignment = sides[i],
                        Margin = new Thickness(0, 1, 0, 0)
                    };
                    column.Children.Add(scaled);
                    _subs[spec.Keys[i]] = scaled;
                }
                SetG(column, spec.Keys[i]);
                Grid.SetColumn(column, i);
                grid.Children.Add(column);
            }
            return grid;
        }

        // --- guidance and layout ----------------------------------------

        private static void SetG(DependencyObject o, string g)
        {
            if (o != null) o.SetValue(GProperty, g);
        }

        // One step up: the visual parent where there is one, else the logical
        // one, because a Run inside a TextBlock is not a Visual.
        private static DependencyObject Up(DependencyObject d)
        {
            if (d == null) return null;
            // A Run or another content element has no visual parent, so the walk falls back to the
            // logical tree and reaches the TextBlock that holds it.
            if (d is Visual || d is System.Windows.Media.Media3D.Visual3D)
            {
                DependencyObject v = VisualTreeHelper.GetParent(d);
                if (v != null) return v;
            }
            return LogicalTreeHelper.GetParent(d);
        }

        private string KeyOf(DependencyObject d)
        {
            // The walk stops at the window, or after 64 steps, so a loop in the tree cannot hang a
            // mouse move.
            for (int guard = 0; d != null && guard < 64 && d != (DependencyObject)this; guard++, d = Up(d))
            {
                PlaceTrackView track = d as PlaceTrackView;
                // A track answers for the handle nearest the pointer rather than for one stamp, so
                // one track can point at several rows.
                if (track != null) return track.KeyAt(Mouse.GetPosition(track));
                object g = d.GetValue(GProperty);
                // The first stamp found going up wins. A control's own stamp beats the stamp of
                // the row that holds it.
                if (g is string) return (string)g;
            }
            return null;
        }

        private void Window_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Showing the thing under the pointer is a preview, not a change:
            // nothing is remembered — _sticky keeps meaning the last thing
            // that was changed.
            DependencyObject d = e.OriginalSource as DependencyObject;
            string k = KeyOf(d);
            // Moving within the row already shown redraws nothing. After a refused value,
            // _shownKey is null, so the next move draws again.
            if (k != null && k != _shownKey) Guide(k);
        }

        private void Window_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            string k = KeyOf(e.NewFocus as DependencyObject);
            // Tabbing into a row points the guidepost at it, the same way hovering does.
            if (k != null) Guide(k);
        }

        /// <summary>Shows the guidepost and picture for one row, without changing anything.</summary>
        internal void PointAt(string key)
        {
            Guide(key);
        }

        /// <summary>The scene the picture is showing right now.</summary>
        internal AnatScene Drawing { get { return Dia.Scene; } }

        private void Guide(string key, string extra = null)
        {
            try
            {
                // The key falls back from the row given, to the last row changed, to the picture.
                string k = key ?? _sticky ?? "picture";
                // A line of the window's own (Save, Cancel, Reset, Tag
                // Settings) wins, unless there is a refused value to explain.
                string own;
                // The window's own line wins only when there is no refusal to explain. A refusal
                // on any key goes to the settings guide.
                GuideLine.Text = extra == null && OwnWords.TryGetValue(k, out own)
                    ? own
                    : Annotation.PlacementSettings.Guide(S, _hatch, k == "prefs" ? "kind" : k, extra);
                // After a refusal the shown key is cleared, so the next hover replaces the
                // explanation.
                _shownKey = extra == null ? k : null;
                Draw(k);
            }
            catch (Exception e)
            {
                Core.Fault.Note("PlacementSettingsWindow.Guide", e);
            }
        }

        /// <summary>Build the picture for a row and show it.</summary>
        private void Draw(string key)
        {
            AnatScene sc = TagAnatomy.Build(S, _hatch, key);
            DiaTitle.Text = sc.Title;
            DiaNote.Text = sc.Note;
            Dia.Show(sc);
        }

        /// <summary>After any change: remember the row, redraw the page, look
        /// at the answer for that row rather than every measurement.</summary>
        private void Changed(string key)
        {
            // Only a real change moves _sticky. Hover and focus never do, so leaving the window
            // returns to what was last changed.
            _sticky = key;
            Vals();
            Guide(key);
            Foot();
            // The Save button is judged again against what was saved.
            SaveWaits.Rejudge(this);
        }

        /// <summary>Redraw the values from the state, without touching the
        /// guidepost: the numbers follow the drag, the explanation does not.</summary>
        private void Vals()
        {
            PlacePage p = S.Page(_hatch);

            // The switch shows which page is on screen.
            SegBlocks.IsChecked = !_hatch;
            // Both pills are set on every redraw, which undoes the toggle WPF makes on a click to
            // the page already shown.
            SegHatches.IsChecked = _hatch;
            // A box being typed in keeps what is typed; it is not overwritten
            // from the state.
            TextBox keptFocus = (Keyboard.FocusedElement as TextBox);

            // Each track is looked up rather than assumed, because a page or a rebuild may not
            // have made it.
            PlaceTrackView lead;
            if (_tracks.TryGetValue("lead", out lead))
            {
                double[] v = Annotation.PlacementSettings.Lead(S, _hatch);
                lead.Set(v);
                string[] keys = { "from", "pref", "to" };
                for (int i = 0; i < 3; i++)
                {
                    Text(keys[i], Annotation.PlacementSettings.Len(S, v[i]));
                    Sub(keys[i], Annotation.PlacementSettings.AtScale(S, v[i]));
                }
            }
            PlaceTrackView land;
            if (_tracks.TryGetValue("land", out land))
            {
                // The landing comes from the shared Landing values, not from the page, so both
                // pages show the same three numbers.
                double[] v = Annotation.PlacementSettings.LandShown(S);
                land.Set(v);
                string[] lkeys = { "landFrom", "land", "landTo" };
                for (int i = 0; i < 3; i++)
                {
                    Text(lkeys[i], Annotation.PlacementSettings.Trim0(v[i]) + " mm");
                    Sub(lkeys[i], Annotation.PlacementSettings.AtScale(S, v[i]));
                }
            }

            PlaceTrackView corr;
            if (_tracks.TryGetValue("corr", out corr))
            {
                corr.Set(new double[] { p["corridor"] });
                Text("corridor", Annotation.PlacementSettings.Trim0(p["corridor"]) + " mm");
                Sub("corridor", Annotation.PlacementSettings.AtScale(S, p["corridor"]));
            }
            PlaceTrackView gap;
            if (_tracks.TryGetValue("gap", out gap))
            {
                gap.Set(new double[] { p["gapMm"] });
                Text("gapMm", Annotation.PlacementSettings.Trim0(p["gapMm"]) + " mm");
                Sub("gapMm", Annotation.PlacementSettings.AtScale(S, p["gapMm"]));
            }

            PlaceTrackView ang;
            if (_tracks.TryGetValue("ang", out ang)) ang.Set(new double[] { p["angle"] });
            if (_angIn != null && !ReferenceEquals(keptFocus, _angIn))
                _angIn.Text = Annotation.PlacementSettings.Fmt("angle", p["angle"]);
            foreach (KeyValuePair<string, TextBox> kv in _cells)
                if (!ReferenceEquals(keptFocus, kv.Value))
                    kv.Value.Text = Annotation.PlacementSettings.Fmt(kv.Key, p[kv.Key]);
            foreach (KeyValuePair<string, ToggleButton> kv in _toggles)
                kv.Value.IsChecked = p.Is(kv.Key);

            foreach (KeyValuePair<FrameworkElement, string> g in _gated)
            {
                // The gates map to switches: "sweep" is off while Never Bend It is on, and "cl",
                // "gth" and "rp" are off while their switch is off. An unknown gate is never
                // dimmed.
                bool off =
                    g.Value == "sweep" ? p.Is("never") :
                    g.Value == "cl"    ? !p.Is("group") :
                    g.Value == "gth"   ? !p.Is("gather") :
                    g.Value == "rp"    ? !p.Is("repeat") : false;
                // Still there to be reused — the designer may turn the switch
                // back on — but clearly not what will happen.
                g.Key.Opacity = off ? 0.45 : 1.0;
            }
        }

        private void Text(string key, string s)
        {
            TextBlock t;
            if (_vals.TryGetValue(key, out t)) t.Text = s;
        }

        private void Sub(string key, string s)
        {
            TextBlock t;
            if (_subs.TryGetValue(key, out t)) t.Text = s;
        }

        private void Kind(bool hatch)
        {
            // Clicking the page already shown only refreshes, which puts the pill back to checked
            // without a rebuild.
            if (_hatch == hatch) { Vals(); return; }
            _hatch = hatch;
            // After a switch the guidepost explains the page switch until something on the new
            // page changes.
            _sticky = "kind";
            ResetBtn.Content = hatch ? "Reset Hatches" : "Reset Blocks";
            // Each page has its own rows, so the column is built again.
            BuildColumn();
            Vals();
            // Guide(null) falls back to _sticky, here "kind".
            Guide(null);
        }

        private void SegBlocks_Click(object sender, RoutedEventArgs e) { Kind(false); }
        private void SegHatches_Click(object sender, RoutedEventArgs e) { Kind(true); }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            // Only the page on screen is reset. The other page and the baseline are untouched, so
            // the reset counts as unsaved until Save.
            Annotation.PlacementSettings.Reset(S, _hatch);
            _sticky = "reset";
            // The column is rebuilt rather than refreshed, so every control comes back with the
            // reset values.
            BuildColumn();
            Vals();
            Guide(null);
            Foot((_hatch ? "Hatches" : "Blocks") + " back to the starting values");
        }

        /// <summary>
        /// Closing goes through the close guard, which asks first when something is unsaved.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) { Hn.CloseQuietly(this); }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // A value still sitting in a field is committed first, so Save is
            // what the numbers on screen say it is.
            var focus = Keyboard.FocusedElement as TextBox;
            // The box with focus is committed before writing, so a number still being typed is
            // part of the save.
            if (focus != null) Commit(focus);

            try
            {
                Annotation.PlacementSettings.Save(S);
            }
            catch (Exception ex)
            {
                // A failed write must not look like a save: say so, and the
                // changes stay pending.
                Core.Fault.Note("PlacementSettingsWindow.Save — the settings were NOT saved", ex);
                Say("Not saved — " + ex.Message, amber: true);
                // On a failed write the baseline is not moved, so Unsaved stays true and the close
                // guard still asks.
                return;
            }

            string log = Annotation.PlacementSettings.SavedLine(S);
            // The activity log and the command-line echo are extras. A failure in either does not
            // undo a save that has already been written.
            try { Core.Fault.Act(log); }
            catch { }
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                // With no active drawing there is no command line, so the message is skipped.
                if (doc != null)
                    doc.Editor.WriteMessage("\n" + Core.Brand.LinePrefix + " " + log + "\n");
            }
            catch { }
            // The baseline moves only after a successful write. The clone gives the close guard
            // values to compare row by row.
            _savedSig = Sig(S);
            _savedState = S.Clone();
            Say("Saved Blocks and Hatches · the next Tag All uses them");
        }

        /// <summary>
        /// A string of every number on both pages and the landing, so
        /// changed-or-not is one comparison.
        /// </summary>
        private static string Sig(PlaceState s)
        {
            var sb = new System.Text.StringBuilder();
            foreach (PlacePage q in new[] { s.Blocks, s.Hatches })
            {
                // Layout and the leader range sit outside V, so they are added by hand before the
                // keyed values.
                sb.Append(q.Layout).Append('|').Append(q.From).Append('|').Append(q.Pref).Append('|').Append(q.To).Append('|');
                // Keys in a fixed order, so two equal pages give the same string.
                var ks = new List<string>(q.V.Keys);
                ks.Sort(StringComparer.Ordinal);
                // "R" with the invariant culture gives a round-trip form in a fixed format, so any
                // change in a number changes the string, however small.
                foreach (string k in ks) sb.Append(k).Append('=').Append(q.V[k].ToString("R", CultureInfo.InvariantCulture)).Append(';');
                sb.Append('#');
            }
            // The landing is shared by both pages, so it is added once, after both.
            sb.Append(s.Landing.Pref).Append('|').Append(s.Landing.From).Append('|').Append(s.Landing.To);
            return sb.ToString();
        }

        private string _savedSig;
        // Not only the string: the string says *that* something changed, and
        // the close guard needs to say *what*.
        private PlaceState _savedState;
        /// <summary>
        /// Before the first baseline, Unsaved is false.
        /// </summary>
        private bool Unsaved { get { return _savedSig != null && Sig(S) != _savedSig; } }

        private void Say(string text, bool amber = false)
        {
            FootLine.Text = text ?? "";
            FootDot.Fill = Hn.Br(this, amber ? "HnAmber" : "HnOk");
        }

        private void Foot(string what = null)
        {
            // The footer is amber while unsaved, and an optional note of what just happened goes
            // in front.
            if (Unsaved) Say((what != null ? what + " · " : "") + "not saved · Save keeps both pages", amber: true);
            else Say(what != null ? what + " · as saved" : "Nothing changed since the last Save");
        }

        /// <summary>What is still not saved, by row and page, for the close
        /// guard.  A number still being typed is read first.</summary>
        internal IList<string> UnsavedNames()
        {
            try
            {
                TextBox op = Keyboard.FocusedElement as TextBox;
                // Only a box inside this window is committed, so a focused box in another window
                // is left alone.
                if (op != null && IsAncestorOf(op)) Commit(op);
            }
            catch (Exception ex)
            {
                Core.Fault.Note("PlacementSettingsWindow — the number being typed was not read", ex);
            }

            var step = new List<string>();
            // With nothing unsaved the list is empty, and an empty list lets the close guard close
            // without asking.
            if (!Unsaved || _savedState == null) return step;
            foreach (PlaceRow row in Annotation.PlacementSettings.Rows)
            {
                bool onB = RowDiffers(row, false);
                bool onH = RowDiffers(row, true);
                // The landing rows are shared, so they are named once with no page.
                if (row.Id == "land" || row.Id == "landFrom" || row.Id == "landTo")
                {
                    if (onB || onH) step.Add(row.Name);
                }
                else if (onB && onH) step.Add(row.Name + " (Blocks and Hatches)");
                else if (onB) step.Add(row.Name + " (Blocks)");
                else if (onH) step.Add(row.Name + " (Hatches)");
            }
            // Something differs that no row names: name both pages.
            if (step.Count == 0) step.Add("Blocks and Hatches");
            return step;
        }

        /// <summary>One row, on one page, against what was last saved.</summary>
        private bool RowDiffers(PlaceRow r, bool hatch)
        {
            // A row that does not exist on a page never differs there, so a Hatches-only row is
            // never reported for Blocks.
            if (r == null || !r.On(hatch)) return false;
            PlacePage now = S.Page(hatch);
            PlacePage was = _savedState.Page(hatch);
            switch (r.Id)
            {
                case "from": return !Same(now.From, was.From);
                case "pref": return !Same(now.Pref, was.Pref);
                case "to":   return !Same(now.To, was.To);
                case "land":     return !Same(S.Landing.Pref, _savedState.Landing.Pref);
                case "landFrom": return !Same(S.Landing.From, _savedState.Landing.From);
                case "landTo":   return !Same(S.Landing.To, _savedState.Landing.To);
            }
            // Every other row is compared through the page's keyed values.
            return !Same(now[r.Id], was[r.Id]);
        }

        /// <summary>NaN equals nothing, including itself, so two NaNs count as the same here.</summary>
        private static bool Same(double a, double b) { return (double.IsNaN(a) && double.IsNaN(b)) || a == b; }

        /// <summary>The controls worth lighting: the rows of the page on
        /// screen that are off their saved value, found by name.</summary>
        private IEnumerable<FrameworkElement> GlowChanged()
        {
            var now = new List<string>();
            if (_savedState != null)
                foreach (PlaceRow row in Annotation.PlacementSettings.Rows)
                    if (RowDiffers(row, _hatch)) now.Add(row.Name);
            return CloseGuard.FindByName(this, now);
        }

        /// <summary>Opens Tag Settings, which keeps how tags look.</summary>
        private void PrefsDoor_Click(object sender, RoutedEventArgs e)
        {
            // A failure to open Tag Settings is noted and leaves this window as it was.
            try { PluginEntry.ShowTagPrefs(); }
            catch (Exception ex) { Core.Fault.Note("PlacementSettingsWindow — Tag Settings did not open", ex); }
        }

        private void Commit(TextBox box)
        {
            string key = null;
            if (ReferenceEquals(box, _angIn)) key = "angle";
            else
                foreach (KeyValuePair<string, TextBox> kv in _cells)
                    if (ReferenceEquals(kv.Value, box)) { key = kv.Key; break; }
            // A box that is neither the angle box nor a stepper cell has no key, so it is ignored.
            if (key == null) return;

            // The box shows what the engine made of the text; a refused value
            // is explained in the guidepost.
            string why, echo;
            bool moved = Annotation.PlacementSettings.Typed(S, _hatch, key, box.Text, out why, out echo);
            // The box always takes the echo, so text that was refused or rounded shows the value
            // actually held.
            box.Text = echo;
            // A refusal is explained and not marked as a change. Text that changed nothing still
            // redraws, so the rest of the page matches the state.
            if (why != null) Guide(key, why);
            else if (moved) Changed(key);
            else Vals();
        }
    }
}
