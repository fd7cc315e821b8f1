/*
 * Builds the whole Presentation window in code from a list of hand records, one settings object,
 * the placed species and a few health counts, and redraws every panel on each change rather than
 * updating controls in place. Build is the single redraw path: the constructor defers it to
 * Loaded, and SetHands, SetScene, SetHard, Wear and every click call it again. Clicks write
 * straight into `_set` and then either raise LookRequested with the record and that same settings
 * object, or raise SettingChanged when nothing is worn. Delete and Take the Look Out ask for
 * confirmation here before raising their requests. Exceptions thrown by the host's handlers are
 * caught and passed to Fault.Note instead of leaving the UI event handlers.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Presentation;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The Presentation window: the hands the drawing can wear, The Season,
    /// The Light, what is shown on the drawing, and Health. Every change is
    /// handed to the host through the request actions; the host decides what
    /// moves in the drawing.
    /// </summary>
    public partial class PresentationWindow : Window
    {
        /// <summary>Request: wear this record's look (null = as drawn) with
        /// these settings on the drawing.</summary>
        public Action<PresRecord, PresSettings> LookRequested;

        /// <summary>Request: edit this hand; `true` opens a new copy of it.</summary>
        public Action<PresRecord, bool> EditRequested;

        /// <summary>Request: delete this project hand (already confirmed).</summary>
        public Action<PresRecord> DeleteRequested;

        /// <summary>The Presentation Palette button.</summary>
        public Action PaletteRequested;

        /// <summary>
        /// Health-row actions: DressRequested backs "Give Their Look" for symbols with no look yet,
        /// and FixRotationRequested backs "Set Them to 0°" for rotated items. Both are handed to
        /// HealthRow as they are, and HealthRow calls them only when they are non-null.
        /// </summary>
        public Action DressRequested;
        public Action FixRotationRequested;

        /// <summary>Request to REMOVE the presentation from the drawing: every
        /// placed item back on its own symbol, the look's definitions and
        /// ground erased, the layers off. Asked first here; one undo.</summary>
        public Action UndressRequested;

        /// <summary>A setting changed while no hand is worn.</summary>
        public Action<PresSettings, string> SettingChanged;

        /// <summary>
        /// Health-row actions for paving: "Lay…" when some mix is not laid, "Open Card" when grey
        /// items exist, and "Show" when there are plot words.
        /// </summary>
        public Action HardLayRequested;
        public Action HardCardRequested;
        public Action HardPlotRequested;

        /// <summary>
        /// The records listed in the Hands column, in the order the host gave them. The As Drawn
        /// row is not one of them.
        /// </summary>
        private List<PresRecord> _hands;
        /// <summary>
        /// The one settings object shared with the host. Settings returns it and Fire passes it, so
        /// every edit made here is seen by whoever holds it.
        /// </summary>
        private PresSettings _set;
        /// <summary>
        /// Health counts. Each is only read by Health, and a count of zero hides its row.
        /// </summary>
        private int _undressed;
        private int _rotated;
        private int _stale;
        private int _things;
        /// <summary>
        /// Species placed in the drawing, used for the bloom dots and bloom lines in The Season.
        /// </summary>
        private List<PresSpecies> _species = new List<PresSpecies>();
        /// <summary>
        /// Never null. The constructor default and SetHard's fallback let Health read it without a
        /// check.
        /// </summary>
        private PresHardHealth _hard = new PresHardHealth();

        /// <summary>
        /// ShadowDepths and ShadowWords are matched by index. ShadowIndex maps any stored depth
        /// back to one of the three words.
        /// </summary>
        private static readonly double[] ShadowDepths = { 0.12, 0.22, 0.26 };
        private static readonly string[] ShadowWords = { "Light", "Normal", "Strong" };
        /// <summary>
        /// SunWords and SunHours are matched by index: a click stores the canonical hour, and
        /// SunIndex maps a stored hour back to a word.
        /// </summary>
        private static readonly string[] SunWords =
            { "North-West", "Morning", "Noon", "Afternoon", "Night" };
        private static readonly int[] SunHours = { 5, 9, 12, 16, 22 };

        public PresentationWindow(List<PresRecord> hands, PresSettings set,
                                  List<PresSpecies> species, int undressed,
                                  int rotated, int stale, int things)
        {
            // Null hands or settings become empty ones, so Current, Build and FootWords never see
            // null.
            _hands = hands ?? new List<PresRecord>();
            _set = set ?? new PresSettings();
            // A null species list keeps the empty list from the field initialiser.
            if (species != null)
            {
                _species = species;
            }
            _undressed = undressed;
            _rotated = rotated;
            _stale = stale;
            _things = things;
            InitializeComponent();
            Hn.FitScreen(this);

            // Makes the AutoCAD main window the owner of this window. Any failure is swallowed, so
            // the window still opens, only without an owner.
            try
            {
                System.Windows.Interop.WindowInteropHelper h =
                    new System.Windows.Interop.WindowInteropHelper(this);
                h.Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .MainWindow.Handle;
            }
            catch { }

            // Build and the first footer line run once the window has loaded. An exception there
            // goes to Fault.Note rather than escaping the Loaded handler.
            Loaded += delegate
            {
                try
                {
                    Build();
                    Say(FootWords(), false);
                }
                catch (Exception e) { Fault.Note("PresentationWindow load", e); }
            };
        }

        /// <summary>
        /// Returns the live object, not a copy.
        /// </summary>
        public PresSettings Settings
        {
            get { return _set; }
        }

        /// <summary>The worn hand, or null when the drawing is as drawn.</summary>
        public PresRecord Current
        {
            // Matches `_set.Hand` against the record keys, ignoring case, and the first match
            // wins. An empty key means As Drawn. A key with no matching record also gives null, so
            // the footer reads "As Drawn" even though no row in the Hands column is marked worn.
            get
            {
                if (string.IsNullOrEmpty(_set.Hand)) { return null; }
                foreach (PresRecord r in _hands)
                {
                    if (string.Equals(r.Key, _set.Hand, StringComparison.OrdinalIgnoreCase))
                    {
                        return r;
                    }
                }
                return null;
            }
        }

        public void SetHands(List<PresRecord> hands)
        {
            // Leaves `_set.Hand` alone. If the worn key is no longer in the new list, Current
            // becomes null.
            _hands = hands ?? new List<PresRecord>();
            Build();
        }

        public void SetScene(List<PresSpecies> species, int undressed, int rotated,
                             int stale, int things)
        {
            // Unlike the constructor, a null species list is replaced here with a new empty list.
            _species = species ?? new List<PresSpecies>();
            _undressed = undressed;
            _rotated = rotated;
            _stale = stale;
            _things = things;
            Build();
        }

        public void SetHard(PresHardHealth hard)
        {
            _hard = hard ?? new PresHardHealth();
            Build();
        }

        /// <summary>
        /// Sets the footer line. `amber` chooses between the amber and ok brush keys for its dot.
        /// Build never rewrites the footer, so it only changes at load or through Say.
        /// </summary>
        public void Say(string text, bool amber)
        {
            FootLine.Text = text;
            FootDot.Fill = Hn.Br(this, amber ? "HnAmber" : "HnOk");
        }

        /// <summary>Wear a hand by key (or none). The host's command line
        /// drives this; the pane's rows do the same thing.</summary>
        public void Wear(string key)
        {
            // A null key means As Drawn. Unlike a row click, this only rebuilds and does not raise
            // LookRequested.
            _set.Hand = key ?? "";
            Build();
        }

        private string FootWords()
        {
            PresRecord cur = Current;
            // Clamps the month to 1..12 before indexing, so 0 reads as the first month name and 13
            // as the last.
            string season = PresSettings.MonthNames[Math.Max(1,
                Math.Min(12, _set.Month)) - 1];
            return (cur != null ? cur.Name : "As Drawn") + " · " + season + " · "
                + PresSettings.HourWords(_set.Hour) + " · "
                + ShadowWords[ShadowIndex(_set.ShadowDepth)] + " Shadows"
                + (cur != null ? " — worn on the drawing" : " — the drawing as drawn");
        }

        /// <summary>
        /// Throws away and rebuilds every control. The click handlers capture values such as `on`,
        /// `sel` and `selected` at build time, so every state change must be followed by a Build,
        /// or later clicks would compare against stale values.
        /// </summary>
        private void Build()
        {
            BuildTools();
            // Tools are rebuilt first, because their labels depend on the worn hand. Then the left
            // column holds the hands and the right column holds the season, light, drawing and
            // health groups, in that order.
            LeftPanel.Children.Clear();
            RightPanel.Children.Clear();
            LeftPanel.Children.Add(Hands());
            RightPanel.Children.Add(Season());
            RightPanel.Children.Add(Light());
            RightPanel.Children.Add(OnTheDrawing());
            RightPanel.Children.Add(Health());
        }

        private void BuildTools()
        {
            ToolLeft.Children.Clear();
            ToolRight.Children.Clear();
            // Read once, so every tool button and its handler refer to the same record.
            PresRecord cur = Current;
            string name = cur != null ? cur.Name : null;
            string noHand = "Wear a hand first — As Drawn has nothing to edit";

            // A project hand (Office) is edited in place with asNew false. A shipped hand is
            // passed asNew true, so Edit works on a new copy.
            ToolLeft.Children.Add(Hn.ToolBtn(this,
                name != null ? "Edit " + name + "…" : "Edit…",
                cur == null
                    ? null
                    : cur.Office
                        ? "Change " + name + " in the Style Editor; Save and Wear It dresses the drawing in it"
                        : name + " ships with the suite and is never rewritten: Edit opens the project's own copy of it, named first",
                cur == null ? noHand : null,
                delegate { Edit(cur, !cur.Office); }));
            // Always asks for a new hand based on the worn one.
            ToolLeft.Children.Add(Hn.ToolBtn(this,
                name != null ? "New Hand From " + name + "…" : "New Hand From…",
                "A new hand of this project's own, starting from "
                    + (name ?? "the worn hand") + "; nothing is written until Save and Wear It",
                cur == null ? noHand : null,
                delegate { Edit(cur, true); }));
            // Only project hands get a Delete button. Shipped hands never do.
            if (cur != null && cur.Office)
            {
                ToolLeft.Children.Add(Hn.ToolBtn(this, "Delete " + name + "…",
                    "Delete this project hand; what wears it goes back to the hand it came from",
                    null,
                    delegate { Delete(cur); }));
            }
            ToolLeft.Children.Add(Hn.VSep(this));
            ToolLeft.Children.Add(Hn.ToolBtn(this, "Palette…",
                "The Presentation Palette — the colour each plant's colour word gets on paper",
                null,
                delegate
                {
                    // Copies the delegate to a local first, so the null test and the call use the
                    // same value.
                    Action a = PaletteRequested;
                    if (a != null) { a(); }
                }));

            // Offered whether or not a hand is worn.
            ToolRight.Children.Add(Hn.ToolBtn(this, "Take the Look Out…",
                "Every placed item back on its own symbol, the look's definitions and its ground erased, the presentation layers off — asks first, one undo",
                null,
                new Action(Undress)));
        }

        private void Edit(PresRecord r, bool asNew)
        {
            // A null record, or no subscriber, returns without doing anything. Host exceptions are
            // only noted here and are not shown in the footer.
            if (r == null) { return; }
            Action<PresRecord, bool> a = EditRequested;
            if (a == null) { return; }
            try
            {
                a(r, asNew);
            }
            catch (Exception e) { Fault.Note("PresentationWindow.EditRequested", e); }
        }

        private void Delete(PresRecord r)
        {
            // Shipped records are refused here too, not only by the missing button.
            if (r == null || !r.Office) { return; }
            // The hand named as the fallback is the record's From key, or "pencil" when From is
            // empty. If no shipped record matches that key, the prompt says "Pencil".
            PresRecord from = PresRecord.ShippedByKey(
                string.IsNullOrEmpty(r.From) ? "pencil" : r.From);
            // When Ask.Act returns false, nothing is requested. Nothing here changes `_set.Hand`
            // or rebuilds the window after a delete.
            if (!Ask.Act(this, "Delete the Hand",
                    "Delete the hand " + r.Name + "?",
                    "It is this project's own. The drawing goes back to "
                        + (from != null ? from.Name : "Pencil") + ", the hand it came from.",
                    "Delete " + r.Name, "Keep It",
                    "The hand cannot be brought back; one Ctrl+Z puts the drawing back."))
            {
                return;
            }
            Action<PresRecord> a = DeleteRequested;
            if (a != null)
            {
                try
                {
                    a(r);
                }
                catch (Exception e) { Fault.Note("PresentationWindow.DeleteRequested", e); }
            }
        }

        private void Undress()
        {
            // Same confirm-then-request pattern as Delete. The prompt points to As Drawn as the
            // way to hide the look without erasing it.
            if (!Ask.Act(this, "Take the Look Out",
                    "Take the look out of the drawing?",
                    "Every placed item goes back on its own symbol; the look's definitions and its ground are erased; the presentation layers go off.\n\nTo only see the drawing as drawn, keep it and click As Drawn instead — that keeps the look ready.",
                    "Take the Look Out", "Keep the Look",
                    "One Ctrl+Z puts it back."))
            {
                return;
            }
            Action a = UndressRequested;
            if (a != null)
            {
                try
                {
                    a();
                }
                catch (Exception e) { Fault.Note("PresentationWindow.UndressRequested", e); }
            }
        }

        private UIElement Hands()
        {
            StackPanel s = new StackPanel();
            // The As Drawn row (null record) always comes first, followed by the records in list
            // order.
            s.Children.Add(HandRow(null));
            foreach (PresRecord r in _hands)
            {
                s.Children.Add(HandRow(r));
            }
            s.Children.Add(new TextBlock
            {
                Text = "A click wears the hand on the drawing · one undo",
                FontSize = 11,
                Foreground = Hn.Br(this, "HnInk3"),
                Margin = new Thickness(8, 6, 8, 7),
                TextWrapping = TextWrapping.Wrap
            });
            // The header count leaves out As Drawn. For example, three records read "3 + As
            // Drawn".
            return Hn.Group(this, "Hands", _hands.Count + " + As Drawn", null, s);
        }

        private Border HandRow(PresRecord r)
        {
            // The As Drawn row is on when the key is empty. A record row is on when its key equals
            // the worn key, ignoring case.
            bool on = r == null
                ? string.IsNullOrEmpty(_set.Hand)
                : string.Equals(_set.Hand, r.Key, StringComparison.OrdinalIgnoreCase);

            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The preview is drawn in 160×80 units and shown at 0.4 scale, which is 64×32 and fits
            // the 72-wide first column.
            Canvas picture = new Canvas
            {
                Width = 160,
                Height = 80,
                LayoutTransform = new ScaleTransform(0.4, 0.4),
                SnapsToDevicePixels = true,
                ClipToBounds = true
            };
            // A drawing failure is noted and the row is still built, with an empty or partial
            // picture.
            try
            {
                if (r == null)
                {
                    AsDrawnPicture(picture);
                }
                else
                {
                    PresSwatch.Scene(picture, r, 160, 80);
                }
            }
            catch (Exception e)
            {
                Fault.Note("PresentationWindow hand " + (r != null ? r.Key : "as drawn"), e);
            }
            g.Children.Add(new Border
            {
                Child = picture,
                BorderBrush = Hn.Br(this, "HnEdge"),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            });

            StackPanel words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            DockPanel head = new DockPanel();
            // "Worn" takes precedence over "Project", so a worn project hand shows only "Worn".
            if (on)
            {
                TextBlock worn = new TextBlock
                {
                    Text = "Worn",
                    FontSize = 10.5,
                    Foreground = Hn.Br(this, "HnSelInk"),
                    VerticalAlignment = VerticalAlignment.Center
                };
                DockPanel.SetDock(worn, Dock.Right);
                head.Children.Add(worn);
            }
            else if (r != null && r.Office)
            {
                TextBlock project = new TextBlock
                {
                    Text = "Project",
                    FontSize = 10.5,
                    Foreground = Hn.Br(this, "HnInk3"),
                    VerticalAlignment = VerticalAlignment.Center
                };
                DockPanel.SetDock(project, Dock.Right);
                head.Children.Add(project);
            }
            head.Children.Add(new TextBlock
            {
                Text = r == null ? "As Drawn" : r.Name,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Hn.Br(this, on ? "HnSelInk" : "HnInk"),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            words.Children.Add(head);
            words.Children.Add(new TextBlock
            {
                Text = Draws(r),
                FontSize = 10.5,
                Foreground = Hn.Br(this, on ? "HnSelInk" : "HnInk3"),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            Grid.SetColumn(words, 1);
            g.Children.Add(words);

            // " · prints " and the Plots value are added to record rows only. The conditional
            // binds the whole record branch, and the As Drawn string stands alone.
            Border b = new Border
            {
                Child = g,
                Background = Hn.Br(this, on ? "HnSel" : "HnSunken"),
                BorderBrush = Hn.Br(this, "HnRowLine"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(6, 4, 6, 4),
                Cursor = Cursors.Hand,
                ToolTip = r == null
                    ? "The drawing as drawn: every presentation layer off; the look stays ready for the next hand"
                    : (r.Office
                        ? "This project's own hand"
                            + (string.IsNullOrEmpty(r.From) ? "" : ", from " + FromName(r.From))
                        : "Ships with the suite") + " · prints " + r.Plots
            };
            // Clicking the row that is already on does nothing. Otherwise the key is stored (empty
            // for As Drawn), the window rebuilds, and then the host is asked. So the new row
            // already shows as worn even if the host then fails and the footer reads "Not
            // applied".
            b.MouseLeftButtonUp += delegate
            {
                if (on) { return; }
                _set.Hand = r == null ? "" : r.Key;
                Build();
                Fire(r);
            };
            return b;
        }

        private static string FromName(string key)
        {
            PresRecord shipped = PresRecord.ShippedByKey(key);
            // Falls back to the raw key when no shipped record has it.
            return shipped == null ? key : shipped.Name;
        }

        private static string Draws(PresRecord r)
        {
            if (r == null)
            {
                return "as drawn · the look's layers off";
            }
            // Project hands describe only their origin. Fill, edge and inside are described only
            // for shipped hands.
            if (r.Office)
            {
                return "this project's own"
                    + (string.IsNullOrEmpty(r.From) ? "" : " · from " + FromName(r.From));
            }
            // Any fill value other than none, wash or loose reads as "flat fill". For example,
            // Fill "wash", Edge "ink" and Inside "none" give "wash · ink edge".
            string fill = r.Fill == "none" ? "no fill"
                : r.Fill == "wash" ? "wash"
                : r.Fill == "loose" ? "loose wash"
                : "flat fill";
            string edge = r.Edge == "none" ? "no edge" : r.Edge + " edge";
            string inside = r.Inside == "none" ? "" : " · " + r.Inside;
            return fill + " · " + edge + inside;
        }

        /// <summary>The As Drawn row's picture: plain linework on the dark
        /// model background.</summary>
        private void AsDrawnPicture(Canvas cv)
        {
            cv.Background = new SolidColorBrush(Color.FromRgb(33, 33, 33));
            SolidColorBrush green = new SolidColorBrush(Color.FromRgb(127, 200, 106));

            // Coordinates are in the canvas's own 160×80 units, before the 0.4 scale. The 52-wide
            // circle at left 32, top 10 is centred on (58, 36), where the two crossing lines meet.
            Ellipse tree = new Ellipse { Width = 52, Height = 52, Stroke = green, StrokeThickness = 2 };
            Canvas.SetLeft(tree, 32);
            Canvas.SetTop(tree, 10);
            cv.Children.Add(tree);
            cv.Children.Add(new Line { X1 = 48, Y1 = 36, X2 = 68, Y2 = 36, Stroke = green, StrokeThickness = 2 });
            cv.Children.Add(new Line { X1 = 58, Y1 = 26, X2 = 58, Y2 = 46, Stroke = green, StrokeThickness = 2 });

            Ellipse shrub = new Ellipse
            {
                Width = 28,
                Height = 28,
                Stroke = new SolidColorBrush(Color.FromRgb(200, 200, 106)),
                StrokeThickness = 2
            };
            Canvas.SetLeft(shrub, 101);
            Canvas.SetTop(shrub, 36);
            cv.Children.Add(shrub);

            // The ground line runs across the full 160 width at y 69, below the shrub, whose
            // bottom edge sits at 64.
            cv.Children.Add(new Line
            {
                X1 = 0,
                Y1 = 69,
                X2 = 160,
                Y2 = 69,
                Stroke = new SolidColorBrush(Color.FromRgb(158, 158, 158)),
                StrokeThickness = 2
            });
        }

        private void Fire(PresRecord r)
        {
            Action<PresRecord, PresSettings> a = LookRequested;
            if (a == null) { return; }
            try
            {
                // Passes the live settings object. A null record means As Drawn.
                a(r, _set);
            }
            catch (Exception e)
            {
                // This is the only request whose failure is also reported in the footer, in amber,
                // with the exception message.
                Fault.Note("PresentationWindow.LookRequested", e);
                Say("Not applied — " + e.Message, true);
            }
        }

        /// <summary>A setting moved: rebuild, then re-wear the worn hand, or
        /// tell the host when the drawing is as drawn.</summary>
        private void Changed(string what)
        {
            // Rebuilds first, so the pane shows the new value even if the host then fails.
            Build();
            PresRecord cur = Current;
            if (cur != null)
            {
                // With a hand worn, the change goes out as LookRequested with the updated
                // settings, and SettingChanged is not raised. The two requests never both fire for
                // one change, and `what` reaches the host only through SettingChanged.
                Fire(cur);
                return;
            }
            Action<PresSettings, string> a = SettingChanged;
            if (a != null)
            {
                try
                {
                    a(_set, what);
                }
                catch (Exception e) { Fault.Note("PresentationWindow.SettingChanged", e); }
            }
        }

        private UIElement Season()
        {
            StackPanel s = new StackPanel { Margin = new Thickness(8, 8, 8, 6) };
            // Six columns by two rows give one cell per month.
            UniformGrid months = new UniformGrid
            {
                Columns = 6,
                Rows = 2,
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 420
            };
            for (int m = 1; m <= 12; m++)
            {
                // Copies the loop counter, because a C# for-loop variable is shared by every
                // iteration. Without the copy, each click handler would see 13.
                int month = m;
                bool sel = _set.Month == m;
                List<PresSpecies> blooming = new List<PresSpecies>();
                foreach (PresSpecies sp in _species)
                {
                    if (sp.Blooms(month)) { blooming.Add(sp); }
                }

                StackPanel cell = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                cell.Children.Add(new TextBlock
                {
                    Text = PresSettings.MonthNames[m - 1],
                    FontSize = 11.5,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = Hn.Br(this, sel ? "HnSelInk" : "HnInk2")
                });
                StackPanel dots = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Height = 7,
                    Margin = new Thickness(0, 3, 0, 0)
                };
                // At most four dots, however many species bloom. A species with no flower colour
                // falls back to a fixed hex.
                for (int i = 0; i < Math.Min(4, blooming.Count); i++)
                {
                    dots.Children.Add(new Border
                    {
                        Width = 7,
                        Height = 7,
                        CornerRadius = new CornerRadius(3.5),
                        Margin = new Thickness(1, 0, 1, 0),
                        Background = PresSwatch.B(blooming[i].FlowerHex ?? "#e0764a")
                    });
                }
                cell.Children.Add(dots);

                List<string> names = new List<string>();
                foreach (PresSpecies sp in blooming) { names.Add(sp.Name); }

                Border b = new Border
                {
                    Child = cell,
                    Height = 38,
                    Margin = new Thickness(0, 0, 4, 4),
                    Cursor = Cursors.Hand,
                    Background = Hn.Br(this, sel ? "HnSel" : "HnSunken"),
                    BorderBrush = Hn.Br(this, sel ? "HnSelEdge" : "HnEdge"),
                    BorderThickness = new Thickness(1),
                    ToolTip = PresSettings.MonthNames[m - 1]
                        + (names.Count > 0 ? " — in bloom: " + string.Join(", ", names.ToArray()) : "")
                };
                b.MouseLeftButtonUp += delegate
                {
                    // Clicking the month already chosen does nothing, so no request is raised.
                    if (_set.Month == month) { return; }
                    _set.Month = month;
                    Changed("month → " + PresSettings.MonthNames[month - 1]);
                };
                months.Children.Add(b);
            }
            s.Children.Add(months);

            List<string> now = new List<string>();
            foreach (PresSpecies sp in _species)
            {
                if (sp.Blooms(_set.Month)) { now.Add(sp.Name); }
            }
            // Indexes the month names without clamping, so this expects Month to be 1..12.
            string line = PresSettings.MonthNames[_set.Month - 1];
            if (now.Count > 0)
            {
                // Shows the first three names and an ellipsis when there are more. For example,
                // five species in bloom give three names followed by "…".
                line += " · in bloom: "
                    + string.Join(", ", now.GetRange(0, Math.Min(3, now.Count)).ToArray())
                    + (now.Count > 3 ? "…" : "");
            }
            else if (_set.Month <= 2 || _set.Month == 12)
            {
                line += " · deciduous trees bare";
            }
            else
            {
                line += " · nothing placed is in bloom";
            }
            s.Children.Add(new TextBlock
            {
                Text = line,
                FontSize = 11,
                Foreground = Hn.Br(this, "HnInk3"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            });
            return Hn.Group(this, "The Season", PresSettings.MonthNames[_set.Month - 1], null, s);
        }

        private UIElement Light()
        {
            StackPanel s = new StackPanel();
            // A stored hour highlights the nearest word. For example, 14 lights up Afternoon, and
            // clicking Afternoon stores 16.
            int sun = SunIndex(_set.Hour);
            int shadow = ShadowIndex(_set.ShadowDepth);
            // The sun words are passed with a callback that writes the chosen word's hour into the
            // settings and reports the change through Changed.
            s.Children.Add(Prop("Sun", Words(SunWords, sun, delegate (int i)
            {
                _set.Hour = SunHours[i];
                Changed("sun → " + SunWords[i]);
            }), "One sun for the plants' shadows and the paving's light. North-West is the plan light, the default; the others fall by the hour; Night has no shadows and no light"));
            // The shadow words are passed with a callback that writes the chosen depth into the
            // settings and reports it. The hint's 12, 22 and 26 per cent match the values in
            // ShadowDepths.
            s.Children.Add(Prop("Shadows", Words(ShadowWords, shadow, delegate (int i)
            {
                _set.ShadowDepth = ShadowDepths[i];
                Changed("shadows → " + ShadowWords[i]);
            }), "How dark, for every hand: Light 12 % · Normal 22 % (78 % transparent) · Strong 26 %"));
            return Hn.Group(this, "The Light", SunWords[sun] + " · " + ShadowWords[shadow], null, s);
        }

        private UIElement OnTheDrawing()
        {
            CheckBox cb = new CheckBox
            {
                IsChecked = _set.Guides,
                Content = "Shown in Model",
                Foreground = Hn.Br(this, "HnInk"),
                FontSize = 11.5
            };
            // Click fires only on a user toggle. GetValueOrDefault turns an indeterminate (null)
            // check state into false.
            cb.Click += delegate
            {
                _set.Guides = cb.IsChecked.GetValueOrDefault();
                Changed(_set.Guides ? "guide frame shown" : "guide frame hidden");
            };
            StackPanel s = new StackPanel();
            s.Children.Add(Prop("Guide Frame", cb,
                "The frame of the presentation, on its own layer, never plotted"));
            return Hn.Group(this, "On the Drawing", "", null, s);
        }

        private UIElement Health()
        {
            StackPanel s = new StackPanel();
            // Counts only the warning rows. The closing summary row below is always shown and is
            // not counted.
            int toFix = 0;
            if (_rotated > 0)
            {
                toFix++;
                s.Children.Add(HealthRow(true,
                    _rotated + " placed " + (_rotated == 1 ? "item is" : "items are")
                        + " rotated · their shadows point the wrong way",
                    "Set Them to 0°", FixRotationRequested));
            }
            if (_undressed > 0)
            {
                toFix++;
                s.Children.Add(HealthRow(true,
                    _undressed + " symbol" + (_undressed == 1 ? " has" : "s have")
                        + " no look of " + (_undressed == 1 ? "its" : "their") + " own yet",
                    "Give Their Look", DressRequested));
            }
            if (_stale > 0)
            {
                toFix++;
                s.Children.Add(HealthRow(true,
                    _stale + " placed since the look was given · still on their plain symbol",
                    "Give Their Look", delegate
                    {
                        if (Current == null)
                        {
                            Say("Click a hand first — wearing it gives them their look", true);
                            return;
                        }
                        Fire(Current);
                    }));
            }
            if (_hard.MixNotLaid > 0)
            {
                toFix++;
                s.Children.Add(HealthRow(true, PresPaving.MixWords(_hard.MixNotLaid),
                    "Lay…", HardLayRequested));
            }
            if (_hard.GreyItems.Count > 0)
            {
                toFix++;
                s.Children.Add(HealthRow(true, PresPaving.GreyWords(_hard.GreyItems),
                    "Open Card", HardCardRequested));
            }
            if (_hard.PlotWords.Length > 0)
            {
                toFix++;
                s.Children.Add(HealthRow(true, _hard.PlotWords, "Show", HardPlotRequested));
            }

            // Builds the summary from two counts. For example, 1 thing and 2 areas give "1 thing
            // and 2 paved areas carry their look", 1 thing and 0 areas give "1 thing carries its
            // look", and 0 and 0 give the "Nothing placed" line.
            int carried = _things + _hard.Areas;
            string carries = carried > 0
                ? (_things > 0 ? _things + " thing" + (_things == 1 ? "" : "s") : "")
                    + (_things > 0 && _hard.Areas > 0 ? " and " : "")
                    + (_hard.Areas > 0 ? _hard.Areas + " paved area" + (_hard.Areas == 1 ? "" : "s") : "")
                    + (carried == 1 ? " carries its" : " carry their")
                    + " look · placed since are dressed as they are placed"
                : "Nothing placed by the suite in Model yet";
            s.Children.Add(HealthRow(false, carries, null, null));

            // The header reads "N to fix" with the amber key, or "All Good" with the ok key.
            return Hn.Group(this, "Health",
                toFix > 0 ? toFix + " to fix" : "All Good",
                toFix > 0 ? "amber" : "ok", s);
        }

        private Border HealthRow(bool warn, string text, string btn, Action act)
        {
            // A button is added only when button text is given. A null action leaves a button that
            // does nothing.
            DockPanel row = new DockPanel { Height = 30 };
            if (btn != null)
            {
                Button b = Hn.BtnSmall(this, btn, delegate
                {
                    if (act != null) { act(); }
                });
                b.VerticalAlignment = VerticalAlignment.Center;
                // The button is docked right before the dot and text are added, so the text, added
                // last, fills the space between them. The full text is repeated in the tooltip
                // because it may be trimmed.
                DockPanel.SetDock(b, Dock.Right);
                row.Children.Add(b);
            }
            Ellipse dot = new Ellipse
            {
                Width = 6,
                Height = 6,
                Margin = new Thickness(0, 0, 8, 0),
                Fill = Hn.Br(this, warn ? "HnAmber" : "HnOk"),
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(dot, Dock.Left);
            row.Children.Add(dot);
            row.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = 11.5,
                Foreground = Hn.Br(this, "HnInk"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            return new Border
            {
                Child = row,
                BorderBrush = Hn.Br(this, "HnRowLine"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(8, 0, 8, 0),
                ToolTip = text
            };
        }

        private Border Prop(string key, UIElement content, string hint)
        {
            // A two-column property row: a fixed 110-wide key cell, then the content with an
            // optional hint below it.
            Grid g = new Grid { MinHeight = 22 };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.Children.Add(new Border
            {
                Background = Hn.Br(this, "HnKeyCell"),
                BorderBrush = Hn.Br(this, "HnRowLine"),
                BorderThickness = new Thickness(0, 0, 1, 0),
                Padding = new Thickness(8, 4, 8, 4),
                Child = new TextBlock
                {
                    Text = key,
                    FontSize = 11.5,
                    Foreground = Hn.Br(this, "HnInk2"),
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 3, 0, 0)
                }
            });
            StackPanel value = new StackPanel { Margin = new Thickness(8, 4, 8, 4) };
            value.Children.Add(content);
            if (!string.IsNullOrEmpty(hint))
            {
                value.Children.Add(new TextBlock
                {
                    Text = hint,
                    FontSize = 11,
                    Foreground = Hn.Br(this, "HnInk3"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0)
                });
            }
            Grid.SetColumn(value, 1);
            g.Children.Add(value);
            return new Border
            {
                Child = g,
                BorderBrush = Hn.Br(this, "HnRowLine"),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
        }

        /// <summary>A row of joined word buttons; a click on another word
        /// hands its index to `pick`.</summary>
        private StackPanel Words(string[] words, int selected, Action<int> pick)
        {
            StackPanel s = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            for (int i = 0; i < words.Length; i++)
            {
                // Copies the index for the same shared-loop-variable reason as the month cells.
                int idx = i;
                bool sel = i == selected;
                Border b = new Border
                {
                    Background = Hn.Br(this, sel ? "HnSel" : "HnSunken"),
                    BorderBrush = Hn.Br(this, sel ? "HnSelEdge" : "HnEdge"),
                    BorderThickness = new Thickness(1, 1, i == words.Length - 1 ? 1 : 0, 1),
                    Padding = new Thickness(10, 0, 10, 0),
                    Height = 24,
                    Cursor = Cursors.Hand,
                    Child = new TextBlock
                    {
                        Text = words[i],
                        FontSize = 11.5,
                        Foreground = Hn.Br(this, sel ? "HnSelInk" : "HnInk2"),
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                b.MouseLeftButtonUp += delegate
                {
                    // Clicking the selected word is ignored. Otherwise `pick` runs, and its
                    // exceptions are noted. Each caller follows its pick with Changed, which
                    // rebuilds and so refreshes `selected`.
                    if (idx == selected) { return; }
                    try
                    {
                        pick(idx);
                    }
                    catch (Exception e) { Fault.Note("PresentationWindow words", e); }
                };
                s.Children.Add(b);
            }
            return s;
        }

        /// <summary>
        /// Only exactly 5 maps to North-West. Up to 10 maps to Morning (so 4 does too), up to 13 to
        /// Noon, up to 19 to Afternoon, and the rest to Night. The canonical hours 5, 9, 12, 16 and
        /// 22 map back to their own words.
        /// </summary>
        private static int SunIndex(int hour)
        {
            if (hour == 5) { return 0; }
            if (hour <= 10) { return 1; }
            if (hour <= 13) { return 2; }
            if (hour <= 19) { return 3; }
            return 4;
        }

        /// <summary>
        /// The cut-offs sit between the three depths: 0.12 reads Light, 0.22 reads Normal (at most
        /// 0.24), and 0.26 reads Strong.
        /// </summary>
        private static int ShadowIndex(double depth)
        {
            if (depth <= 0.15) { return 0; }
            if (depth <= 0.24) { return 1; }
            return 2;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
