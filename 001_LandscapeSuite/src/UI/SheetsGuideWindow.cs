/*
 * A five-step WPF guide that gathers a project's key plan (paper, scale, cut grid), its cut plans,
 * and previews of the sheet number, title and title block before any sheets exist. The constructor
 * copies the stored key plan and categories, reads the drawings' spots once and may fit the grid
 * to them. Each answer then edits those in-memory copies, and every change calls Paint, which
 * rebuilds the step bar, the current page and the footer from the copies. Nothing is stored until
 * Make saves the plan and categories, hands the first cut plan to MakeTheirFilesWindow, may queue
 * the sheet-making command, and closes the window. Only one guide is open at a time, tracked by a
 * static field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Clipper2Lib;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Data;
using Core = LandscapeSuite.Core;
using Data = LandscapeSuite.Data;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
namespace LandscapeSuite.UI
{
    /// <summary>
    /// The first-time guide for setting up a project's sheets: paper and scale, how the
    /// site is cut, the number and title, the title block, and a look at sheet 1.
    /// Every step can go back; nothing is kept until the sheets are made.
    /// </summary>
    public sealed class SheetsGuideWindow : Window
    {
        // The window's size.
        public const int W = 900, H = 640;

    /// <summary>
    /// The one guide now showing, or null. Open reuses it, and the Closed handler clears it only if
    /// it still points at that window.
    /// </summary>
    static SheetsGuideWindow _open;
    readonly Project _p;
    readonly Action _done;                                   // run on the way out, after Make
    readonly Core.SheetSet.KeyPlan _k;
    readonly Core.SheetSet.Cats _cats;
    readonly Core.SheetSet.Ctx _ctx;
    /// <summary>
    /// _made is set only after Make has saved. _touched is set by any edit, picked outline or
    /// ticked plan, and lets the close guard know there are answers to lose.
    /// </summary>
    bool _made, _touched;
    Button _back, _next;
    string _noSite;                                          // why there is no outline, if there is not
    bool _extents;                                           // the grid was fitted to something
    int _spotDrawings;                                       // how many drawings the spots were read from

        public const string PickWord = "Pick an Outline Instead…";
        readonly StackPanel _steps = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 8, 0) };
        readonly Border _host = new Border { Padding = new Thickness(14, 12, 14, 12) };
        readonly TextBlock _foot = new TextBlock();
        /// <summary>
        /// _step is the page on screen. _seen is the furthest page reached; the step bar enables
        /// buttons up to it and the footer counts answers from it.
        /// </summary>
        int _step = 1, _seen = 1;
        /// <summary>
        /// The drawings' spots, read once in the constructor. An empty list means no spot was read,
        /// and the counts then fall back to the bare grid.
        /// </summary>
        List<Core.SheetSite.Spot> _spots = new List<Core.SheetSite.Spot>();

        public static readonly string[] Steps =
        {
            "Paper and Scale", "How the Site Is Cut", "The Number and Title",
            "The Title Block", "Here Is Sheet 1"
        };

        /// <summary>
        /// The order matters here. The key plan, categories and context must exist before
        /// ReadSpots, which uses _cats. The spots must be read before FitExtents, and both must
        /// happen before the first Paint.
        /// </summary>
        SheetsGuideWindow(Project p, Action done)
        {
            // The palette's brushes, when they can be reached.
            try { if (PluginEntry.View != null) Resources = PluginEntry.View.Resources; }
            catch { /* the view's set could not be reached; the guide keeps its own */ }

            _p = p; _done = done;
            Title = "Set Up the Sheets · " + (string.IsNullOrEmpty(p.Code) ? p.Name : p.Code) + " · First Time";
            Width = W; Height = H; ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new FontFamily("Segoe UI"); FontSize = 11.5;
            Background = Hn.Br(this, "HnWindow"); Foreground = Hn.Br(this, "HnInk");

            // The plan as the office left it, else the one the suite would draw.
            _k = SetMade.CopyKeyPlan(Core.SheetSet.LoadKeyPlan());
            // A paper that is blank or not in SetMade.Papers is replaced by A1 landscape. It keeps
            // the plan's scale when that is positive, else uses 200. A stored "A1" at 1:500 is
            // kept as it is.
            if (string.IsNullOrEmpty(_k.Paper) || Array.IndexOf(SetMade.Papers, _k.Paper) < 0)
                SetMade.SetPaper(_k, "A1", false, _k.Scale > 0 ? _k.Scale : 200);
            _cats = Core.SheetSet.LoadCats();
            // A null sheet list from the database is passed on as an empty list, so the context is
            // always built.
            _ctx = Core.SheetSet.CtxFor(p, Db.GetSheets(p.Id) ?? new List<ProjectSheet>(), Db.GetProjectDrawings(p.Id));

            // The drawings' ground, read once when the window opens.
            try { _spots = ReadSpots(out _noSite); }
            catch (System.Exception ex)
            {
                Core.Fault.Note("SheetsGuide — the drawing's extents were not read", ex);
                _spots = new List<Core.SheetSite.Spot>();
                _noSite = "the drawing's extents could not be read (" + ex.Message + ")";
            }
            // The grid is fitted to the spots only when no outline of three or more points was
            // picked earlier and some spots were read. A stored outline wins over the extents.
            if (_k.Site == null || _k.Site.Count < 3) if (_spots.Count > 0) FitExtents();

            var dock = new DockPanel { LastChildFill = true };
            var bar = new Border { Height = 30, Background = Hn.Br(this, "HnStatus"), BorderBrush = Hn.Br(this, "HnEdge"),
                BorderThickness = new Thickness(0, 0, 0, 1), Child = _steps };
            DockPanel.SetDock(bar, Dock.Top); dock.Children.Add(bar);

            var foot = new Border { Height = 34, Background = Hn.Br(this, "HnStatus"), BorderBrush = Hn.Br(this, "HnEdge"),
                BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(8, 0, 8, 0) };
            var fd = new DockPanel { LastChildFill = true };
            // On steps 1 to 4 Next moves one step forward. On step 5 the same button runs Make,
            // and Paint then words it with the sheet count.
            _next = Hn.Primary(this, "Next", () => { if (_step < 5) Go(_step + 1); else Make(); }); _next.MinWidth = 150;
            _back = Hn.Btn(this, "Back", () => { if (_step > 1) Go(_step - 1); }); _back.MinWidth = 80;
            _back.Margin = new Thickness(0, 0, 6, 0);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            buttons.Children.Add(_back); buttons.Children.Add(_next);
            DockPanel.SetDock(buttons, Dock.Right); fd.Children.Add(buttons);
            _foot.VerticalAlignment = VerticalAlignment.Center; _foot.FontSize = 11;
            _foot.Foreground = Hn.Br(this, "HnInk2");
            fd.Children.Add(_foot);
            foot.Child = fd; DockPanel.SetDock(foot, Dock.Bottom); dock.Children.Add(foot);

            dock.Children.Add(_host);
            Content = dock;
            // The corner close asks before throwing away answers that were not made yet.
            Hn.GuardClose(this, "Set Up the Sheets",
                () => !_made && _touched ? new System.Collections.Generic.List<string> { "The answers so far" }
                                         : new System.Collections.Generic.List<string>(),
                () => { Make(); return _made; }, null);
            // The first Paint draws step 1 with only its own button enabled, since _seen starts at
            // 1.
            Paint();
        }

        // ------------------------------------------------------------------
        void Go(int step) { _step = step; _seen = Math.Max(_seen, step); Paint(); }

        /// <summary>
        /// The ticked plans, in the order _cats.All() gives them. These are the categories that get
        /// cut into pieces.
        /// </summary>
        List<string> Plans() { return _cats.All().Where(c => _cats.IsCut(c)).ToList(); }

        /// <summary>Were the drawings' spots read.</summary>
        bool Counted { get { return _spots.Count > 0; } }

        /// <summary>Each plan's pieces that its drawing really covers, counted the way the suite draws them.</summary>
        Dictionary<string, List<int>> ByPlan() { return Core.SheetSite.PiecesByPlan(_k, _spots); }

        /// <summary>How many sheets the suite will make, by the drawings' own ground.</summary>
        internal int SetCount()
        {
            int cutCount = Core.SheetSet.CutCount(_k);
            // With no spots, each ticked plan is counted on every piece. For example, 6 pieces and
            // 3 ticked plans give 18 sheets. With no ticked plan the count is still 6, because
            // Math.Max keeps the multiplier at 1.
            if (!Counted) return cutCount * Math.Max(1, Plans().Count);
            // With spots, the count comes from SheetSite.SheetCount over the pieces each plan
            // really covers.
            return Core.SheetSite.SheetCount(ByPlan(), Plans());
        }

        /// <summary>The button, worded right before it is pressed.</summary>
        internal string MakeWords()
        {
            // A count of 1 reads "Make the 1 Sheet", and 24 reads "Make the 24 Sheets".
            int n = SetCount();
            return "Make the " + n + (n == 1 ? " Sheet" : " Sheets");
        }

        List<Core.SheetSite.Spot> ReadSpots(out string why)
        {
            // The number of drawings the spots came from is written straight into _spotDrawings,
            // which FittedLine reports later.
            return SiteSpots.Read(_p, _cats.All(), LiveOff, out why, out _spotDrawings);
        }

        /// <summary>
        /// A static shared by every guide window, passed as is to SiteSpots.Read.
        /// </summary>
        internal static bool LiveOff;

        /// <summary>The grid fitted to the box around the drawings' own ground.</summary>
        void FitExtents()
        {
            double minX, minY, maxX, maxY;
            // With no box around the spots the grid is left untouched and _extents stays false.
            if (!Core.SheetSite.Box(_spots, out minX, out minY, out maxX, out maxY)) return;
            var fit = Core.SheetSite.FitToBox(_k, minX, minY, maxX, maxY);
            // A refusal becomes the reason FittedLine shows, with its full stop trimmed because
            // FittedLine adds its own.
            if (fit.Refused != null) { _noSite = fit.Refused.TrimEnd('.'); return; }
            _extents = true;
        }

        void Paint()
        {
            // The step bar: one button per step, reachable once seen.
            _steps.Children.Clear();
            // The bar is rebuilt from scratch on every Paint, one button per entry of Steps, with
            // a "›" between neighbours.
            for (int i = 0; i < Steps.Length; i++)
            {
                int n = i + 1;
                if (i > 0)
                    _steps.Children.Add(new TextBlock { Text = "›", Foreground = Hn.Br(this, "HnInk3"),
                        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) });
                // A step shows a tick once a later step has been seen. Once step 5 is reached,
                // steps 1 to 4 all show one. Step 5 never gets a tick and carries no number in its
                // label.
                bool answered = n < _seen || _seen == 5 && n < 5;
                var b = new Button { Content = (answered ? "✓ " : "") + (n < 5 ? n + "  " : "") + Steps[i],
                    Height = 22, Padding = new Thickness(10, 0, 10, 0),
                    IsEnabled = n <= _seen,
                    Background = n == _step ? Hn.Br(this, "HnSel") : Brushes.Transparent,
                    Foreground = n == _step ? Brushes.White : Hn.Br(this, "HnInk2"),
                    BorderBrush = n == _step ? Hn.Br(this, "HnSelEdge") : Brushes.Transparent,
                    VerticalAlignment = VerticalAlignment.Center };
                // A per-pass copy of the step number for the click handler.
                int n2 = n;
                b.Click += (s, a) => Go(n2);
                _steps.Children.Add(b);
            }

            var stack = new StackPanel();
            // Any step beyond 4 shows the Sheet 1 page. The page is built fresh each time, so it
            // always reflects the current _k and _cats.
            if (_step == 1) PagePaper(stack);
            else if (_step == 2) PageCut(stack);
            else if (_step == 3) PageNumber(stack);
            else if (_step == 4) PageTitleBlock(stack);
            else PageSheet1(stack);
            _host.Child = stack;

            _back.IsEnabled = _step > 1;
            // The number is worded with the set: "Make the 24 Sheets", not a blank button.
            _next.Content = _step < 5 ? "Next" : MakeWords();
            // With _seen at 3 the footer reads "2 of 4 answered". It is capped at 4 once step 5
            // has been seen.
            _foot.Text = Math.Min(4, _seen - 1) + " of 4 answered · nothing is written into a drawing yet";
        }

        /// <summary>
        /// Builds a page's question heading.
        /// </summary>
        TextBlock Q(string t)
        {
            return new TextBlock { Text = t, FontSize = 15,
                FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
        }
        /// <summary>
        /// Builds a wrapped grey explanation line under a question, limited to 520 wide.
        /// </summary>
        TextBlock S(string t)
        {
            return new TextBlock { Text = t, TextWrapping = TextWrapping.Wrap,
                Foreground = Hn.Br(this, "HnInk2"), MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 10) };
        }

        /// <summary>The sheet as it will print, on its plain paper, for the page that is about the paper.</summary>
        UIElement Paper(int w, int h)
        {
            // A fixed-size clipped canvas, so SheetPaper.Paint draws within the given width and
            // height.
            var c = new Canvas { Width = w, Height = h, ClipToBounds = true };
            // The preview always shows the piece FirstPiece picks, with the spots passed along.
            SheetPaper.Paint(c, _k, FirstPiece(), false, _spots);
            return new Border { Background = Hn.Br(this, "HnStrip"), BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1), Padding = new Thickness(6), Child = c,
                HorizontalAlignment = HorizontalAlignment.Left };
        }

        int FirstPiece()
        {
            // Sheet 1 is the first sheet the set will make, so the page that shows it
            // shows a plan the suite really covers.
            string p; int piece;
            // With spots, the piece is the first plan's first covered piece as SheetSite.First
            // finds it.
            if (Counted && Core.SheetSite.First(ByPlan(), Plans(), out p, out piece)) return piece;
            // Without spots, or when no plan covers a piece, the first frame of the key plan is
            // used.
            var first = Core.SheetSet.Frames(_k).FirstOrDefault();
            return first == null ? 0 : first.I;           // no ground of the drawings and no frame: piece 0
        }

        void PagePaper(StackPanel sp)
        {
            sp.Children.Add(Q("Where will these sheets print?"));
            sp.Children.Add(S("Pick the paper and the scale. Every sheet of the set follows them; you can change them later from Sheets ▸ How the Set Is Made ▸ Paper and Scale."));

            var three = new Grid();
            three.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(400) });
            three.ColumnDefinitions.Add(new ColumnDefinition());

            var t = Hn.Table(this, 120);
            // A paper not in the list selects the first segment, because of the Math.Max(0, …).
            Grid paper = Hn.Seg(this, SetMade.Papers, Math.Max(0, Array.IndexOf(SetMade.Papers, _k.Paper)), i =>
            {
                // A new paper keeps the current way round and scale. Refit then lays any picked
                // outline back over the grid, and Paint redraws the page and preview.
                SetMade.SetPaper(_k, SetMade.Papers[i], SetMade.Portrait(_k), _k.Scale);
                Refit();
                Paint();
            });
            Hn.RowCell(this, t, "The Paper", paper);
            Grid way = Hn.Seg(this, new[] { "Landscape", "Portrait" }, SetMade.Portrait(_k) ? 1 : 0, i =>
            {
                SetMade.SetPaper(_k, _k.Paper, i == 1, _k.Scale);
                Refit();
                Paint();
            });
            Hn.RowCell(this, t, "Its Way Round", way);

            var scale = new System.Windows.Controls.ComboBox { Width = 90, Height = 22, HorizontalAlignment = HorizontalAlignment.Left };
            foreach (int s in SetMade.Scales) scale.Items.Add("1:" + s);
            // A scale missing from SetMade.Scales, such as 1:250, is added to the list so it can
            // still be selected.
            string want = "1:" + _k.Scale.ToString("0");
            if (!scale.Items.Contains(want)) scale.Items.Add(want);
            scale.SelectedItem = want;
            scale.SelectionChanged += (s, a) =>
            {
                double v;
                // "1:250" becomes "250" before parsing. A value that does not parse, or is zero or
                // less, leaves the scale unchanged.
                if (double.TryParse((scale.SelectedItem as string ?? "").Replace("1:", ""), out v) && v > 0)
                { _k.Scale = v; Refit(); Paint(); }
            };
            Hn.RowCell(this, t, "The Scale", scale);
            Hn.Row(this, t, "Each Sheet Shows", SetMade.Ground(_k));
            // A setting that cannot be read counts as no template.
            string tpl = ""; try { tpl = Db.GetSetting("sheet_dwt") ?? ""; } catch { }
            Hn.Row(this, t, "Starts From", tpl.Length > 0 ? System.IO.Path.GetFileName(tpl) + " · the office's template" : "No template yet · set it in Paper and Scale");
            three.Children.Add(t);

            var pic = Paper(430, 304); Grid.SetColumn(pic, 1);
            three.Children.Add(pic);
            sp.Children.Add(three);
        }

        void Refit()
        {
            // Any paper or scale change counts as an edit, even when there is no outline to refit.
            _touched = true;
            // The grid's shape follows the paper and scale, and the picked outline goes
            // back over it, so the cut step shows pieces of the size the sheets print.
            if (_k.Site != null && _k.Site.Count >= 3)
            {
                // The outline is passed as a new list so the fit does not work on _k.Site itself.
                // After a successful fit the grid is centred on the site.
                var fit = Core.SheetSet.FitToSite(_k, new List<double[]>(_k.Site), 1);
                if (fit.Refused != null) { _foot.Text = fit.Refused; return; }
                Core.SheetSet.CentreOnSite(_k);
            }
        }

        void PageCut(StackPanel sp)
        {
            // A count of zero means there is no grid yet, and the text points to picking an
            // outline instead.
            int n = Core.SheetSet.CutCount(_k);
            sp.Children.Add(Q("How is the site cut into sheets?"));
            sp.Children.Add(S(n > 0
                ? "The suite fits pieces of the paper's size over the site. " + Core.SheetSite.PiecesWords(n, _k.Rows, _k.Cols)
                    + " · " + _k.Overlap.ToString("0") + " % overlap. Change a piece later in How the Site Is Cut."
                : "The site is not cut yet. Pick an Outline Instead… picks the site's outline on the drawing and lays the fewest pieces over it."));

            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(520) });
            g.ColumnDefinitions.Add(new ColumnDefinition());

            var canvas = new Canvas { Width = 518, Height = 328, ClipToBounds = true };
            // Every frame's index is marked as taken in the picture.
            var view = KeyPlanPicture.Paint(this, canvas, _k,
                new KeyPlanPicture.Opts { Pad = 20, FontMax = 14,
                    Taken = new HashSet<int>(Core.SheetSet.Frames(_k).Select(f => f.I)) });
            // The spots are drawn after the key plan, using the view it returned, so they sit in
            // the same coordinates as the pieces.
            Silhouette(canvas, view);
            var left = new StackPanel();
            left.Children.Add(new Border { Background = Hn.Br(this, "HnStrip"), BorderBrush = Hn.Br(this, "HnEdge"),
                BorderThickness = new Thickness(1), Child = canvas,
                Width = 520, HorizontalAlignment = HorizontalAlignment.Left });
            left.Children.Add(new TextBlock { Text = FittedLine(), TextWrapping = TextWrapping.Wrap,
                FontSize = 11, Foreground = Hn.Br(this, "HnInk2"), Margin = new Thickness(0, 6, 0, 0),
                MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Left });
            var pick = new TextBlock { FontSize = 11, Margin = new Thickness(0, 3, 0, 0),
                                       HorizontalAlignment = HorizontalAlignment.Left, TextWrapping = TextWrapping.Wrap, MaxWidth = 520 };
            var link = new Hyperlink(new Run(PickWord)) { Foreground = Hn.Br(this, "HnSelEdge") };
            link.Click += (s, a) => FitPick();
            System.Windows.Automation.AutomationProperties.SetName(link, PickWord);
            pick.Inlines.Add(link);
            pick.Inlines.Add(new Run("  the guide steps aside while you pick the outline on the drawing, then comes back here.") { Foreground = Hn.Br(this, "HnInk3") });
            left.Children.Add(pick);
            g.Children.Add(left);

            var right = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
            right.Children.Add(new TextBlock { Text = "Plans Cut This Way", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
            foreach (string cat in _cats.All())
            {
                string c = cat;
                var cb = new CheckBox { Content = cat, IsChecked = _cats.IsCut(cat), Margin = new Thickness(0, 2, 0, 2) };
                // Ticking or unticking a plan changes the shared _cats at once. The repaint
                // updates the page and the count on the Make button.
                cb.Click += (s, a) => { _cats.Cut[c] = cb.IsChecked == true; _touched = true; Paint(); };
                right.Children.Add(cb);
            }
            right.Children.Add(new TextBlock { Text = "A plan gets a sheet only on the pieces where it has drawing. General sheets (cover, lists, notes) are not cut.",
                TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = Hn.Br(this, "HnInk3"), Margin = new Thickness(0, 6, 0, 0) });
            Grid.SetColumn(right, 1); g.Children.Add(right);
            sp.Children.Add(g);
        }

        /// <summary>The line under the picture, saying what the grid was put to.</summary>
        internal string FittedLine()
        {
            // A fit to the extents is named first. Otherwise a picked outline of three or more
            // points is named. Otherwise the line gives the starting grid with the reason there is
            // no site.
            if (_extents) return "Fitted to the drawing's extents when this step opened: the suite's items in "
                + Core.SheetSite.Count(_spotDrawings, "drawing", "drawings") + ".";
            if (_k.Site != null && _k.Site.Count >= 3) return "Fitted to the outline you picked.";
            return "The starting grid: " + (_noSite ?? "no site is known yet") + ".";
        }

        // The drawings' ground, drawn under the pieces as small squares, at most 4000 of them.
        void Silhouette(Canvas c, KeyPlanPicture.View v)
        {
            // Nothing is drawn without a view or without spots.
            if (v == null || _spots.Count == 0) return;
            var ink = new SolidColorBrush(Color.FromArgb(0x99, 143, 168, 138));
            ink.Freeze();
            int drawn = 0;
            foreach (var p in _spots)
            {
                // The counter goes up before the test, so exactly the first 4000 spots are drawn
                // and the rest are skipped.
                if (++drawn > 4000) break;
                var pt = v.Of(p.X, p.Y);
                // The square's side is R × 1.4142 in view units, and never less than 2. For
                // example, R = 5 at K = 0.3 gives about 2.12.
                double s = Math.Max(2, p.R * 1.4142 * v.K);
                var r = new Rectangle { Width = s, Height = s, Fill = ink, IsHitTestVisible = false };
                Canvas.SetLeft(r, pt.X - s / 2); Canvas.SetTop(r, pt.Y - s / 2);
                c.Children.Add(r);
            }
        }

        void FitPick()
        {
            // When the drawing lock refuses, no command runs and the guide stays as it is.
            if (Core.DrawingLock.Refuse("Fit to the Site")) return;
            Core.ActCommands.Run("LSKEYPLANFIT", () =>
            {
                string msg = null;
                try
                {
                    // The guide is hidden for the pick and shown again in the finally block, so it
                    // comes back even if the pick throws.
                    Hide();                                 // the drawing is the whole point
                    Core.SheetSet.FitResult refused;
                    msg = Core.KeyPlanDraw.PickSite(_k, out refused);
                    // A successful pick is centred on, and _extents is cleared so FittedLine
                    // reports the picked outline rather than the extents.
                    if (msg == null) { Core.SheetSet.CentreOnSite(_k); _extents = false; }
                }
                catch (System.Exception ex) { msg = ex.Message; }
                finally { try { Show(); Activate(); } catch { } }

                _touched = true;                            // Cancel asks before throwing this away
                Paint();
                if (msg != null) _foot.Text = msg;
            });
        }

        void PageNumber(StackPanel sp)
        {
            sp.Children.Add(Q("How is each sheet numbered and titled?"));
            sp.Children.Add(S("From the office's recipe (Numbers and Revisions). The serial is counted per category and level, so 400001 is category 40 · level 00 · serial 01, written once."));

            // One sheet, from the suite's own maker, so the number and the title cannot
            // disagree with what Make will write.
            var one = new ProjectSheet { Id = "guide",
                Discipline = Plans().FirstOrDefault() ?? "Softscape",
                Cut = Core.SheetSet.Frames(_k).Select(f => f.I).FirstOrDefault(), Number = "001", TitlePattern = true };
            // A context for the single sample sheet, with serials on, sharing this guide's
            // categories and key plan so the preview matches the current answers.
            var ctxt = new Core.SheetSet.Ctx { P = _ctx.P, Cats = _cats, Kp = _k, Nm = _ctx.Nm,
                Sheets = new List<ProjectSheet> { one }, DwgCat = _ctx.DwgCat, Stage = _ctx.Stage, Serials = true };
            // The sample's number from the same maker Make uses. An empty result is shown as "No
            // number yet".
            string number = Core.SheetSet.NumberFor(one, ctxt);

            sp.Children.Add(new Border { Width = 320, HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8, 6, 8, 6), Background = Hn.Br(this, "HnSunken"), BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1),
                Child = new TextBlock { Text = number.Length > 0 ? number : "No number yet",
                    FontFamily = new FontFamily("Consolas"), FontSize = 13, FontWeight = FontWeights.SemiBold } });
            var go = Hn.BtnSmall(this, "Change the Recipe… opens Numbers and Revisions",
                () => NumbersRulesWindow.Open(_p, "number", null));
            go.HorizontalAlignment = HorizontalAlignment.Left;
            go.Margin = new Thickness(0, 6, 0, 10);
            sp.Children.Add(go);

            // The title is the plan's name, the words between, and the piece last.
            var t = Hn.Table(this, 120);
            // The pattern is shown next to the sample title, which is put into title case.
            Hn.Row(this, t, "The Title", "{The Plan's Name} " + SetMade.WordsBetween(_ctx.Nm.Words)
                + " {The Piece} → " + Core.SheetsHome.TitleCase(Core.SheetSet.TitleFor(one, ctxt)));
            sp.Children.Add(t);
            sp.Children.Add(S("General sheets keep their own titles. The piece stays in the title, never in the number."));
        }

        void PageTitleBlock(StackPanel sp)
        {
            sp.Children.Add(Q("Which title block?"));
            sp.Children.Add(S("The office's own, from the Office Standard. Its boxes read the number, the title, the scale, the date, the people and the revision by themselves."));

            string tb = "";
            // Any failure while reading the current title block leaves the name empty, and the row
            // then says there is none yet.
            try { var current = Core.TitleBlocks.TbStore.Current(); if (current != null) tb = current.Name ?? ""; }
            catch { tb = ""; }

            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(430) });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.Children.Add(Paper(416, 294));
            var right = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
            var t = Hn.Table(this, 110);
            Hn.Row(this, t, "The Block", tb.Length > 0 ? tb + " · the office's own" : "None yet · bring the office's in from The Title Block");
            right.Children.Add(t);
            var teach = Hn.BtnSmall(this, "Change Its Boxes… opens Teach the Office Block", () => TeachBlockWindow.Open(_p));
            teach.HorizontalAlignment = HorizontalAlignment.Left;
            teach.Margin = new Thickness(0, 8, 0, 0);
            right.Children.Add(teach);
            Grid.SetColumn(right, 1); g.Children.Add(right);
            sp.Children.Add(g);
        }

        void PageSheet1(StackPanel sp)
        {
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            g.ColumnDefinitions.Add(new ColumnDefinition());

            var left = new StackPanel();
            left.Children.Add(new TextBlock { Text = "YOUR ANSWERS SO FAR", FontSize = 9.5,
                FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk3"), Margin = new Thickness(0, 0, 0, 6) });
            int n = Core.SheetSet.CutCount(_k);
            // Four rows, one per answered step: the step number, its label, a main line and an
            // optional second line. With spots, step 2 lists only the plans that cover some piece.
            var answers = new[] {
                new[] { "1", "Paper and Scale", _k.Paper + " " + (SetMade.Portrait(_k) ? "portrait" : "landscape")
                    + " · 1:" + _k.Scale.ToString("0"), "each sheet shows " + SetMade.Ground(_k) },
                new[] { "2", "How the Site Is Cut", Core.SheetSite.PiecesWords(n, _k.Rows, _k.Cols),
                    string.Join(", ", (Counted ? Plans().Where(p => ByPlan().ContainsKey(p)) : Plans()).ToArray()) },
                new[] { "3", "The Number and Title", "From the office's recipe", "Numbers and Revisions" },
                new[] { "4", "The Title Block", "The office's own", "" } };
            foreach (var a in answers)
            {
                // Parsed from the row's first entry so each card can jump back to its own step.
                int step = int.Parse(a[0]);
                var sp2 = new StackPanel();
                sp2.Children.Add(new TextBlock { Text = "✓  " + a[1], FontWeight = FontWeights.SemiBold });
                sp2.Children.Add(new TextBlock { Text = a[2], FontSize = 11, Foreground = Hn.Br(this, "HnInk2") });
                if (a[3].Length > 0) sp2.Children.Add(new TextBlock { Text = a[3], FontSize = 11,
                    Foreground = Hn.Br(this, "HnInk2"), TextTrimming = TextTrimming.CharacterEllipsis });
                var card = new Border { Child = sp2, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 6),
                    Background = Hn.Br(this, "HnSunken"), BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1), Cursor = Cursors.Hand };
                // Goes to that step without lowering _seen, so the later steps stay reachable.
                card.MouseLeftButtonUp += (s, a2) => Go(step);
                left.Children.Add(card);
            }
            left.Children.Add(new TextBlock { Text = "A press on an answer goes back to it.", FontSize = 11, Foreground = Hn.Br(this, "HnInk3") });
            g.Children.Add(left);

            var right = new StackPanel();
            // Uses the same count as the Make button, so the heading and the button agree.
            right.Children.Add(Q("Here Is Sheet 1 of " + SetCount() + ", as it will print"));
            right.Children.Add(S(_k.Paper + " at 1:" + _k.Scale.ToString("0") + ", its first piece of the site, the office title block. Every sheet of the set follows it."));
            right.Children.Add(Paper(560, 330));
            right.Children.Add(new TextBlock { Text = SheetsLine(n), Margin = new Thickness(0, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap, MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left });
            right.Children.Add(new TextBlock { Text = "Nothing is written into a drawing until you press " + MakeWords() + ".",
                FontSize = 11, Foreground = Hn.Br(this, "HnInk3") });
            Grid.SetColumn(right, 2); g.Children.Add(right);
            sp.Children.Add(g);
        }

        /// <summary>The set, by the drawings' own ground: which plans gain sheets, and how many.</summary>
        internal string SheetsLine(int pieces)
        {
            // Without spots, every ticked plan is listed with the full piece count, for example
            // "18 sheets: Softscape 6 · Hardscape 6 · Paving 6".
            if (Counted) return Core.SheetSite.SheetsLine(ByPlan(), Plans(), pieces);
            return Core.SheetSite.Count(SetCount(), "sheet", "sheets") + ": "
                + string.Join(" · ", Plans().Select(p => p + " " + pieces).ToArray());
        }

        // ------------------------------------------------------------------
        void Make()
        {
            // With no pieces there is nothing to make, so the guide returns to the cut step with a
            // reason in the footer.
            if (Core.SheetSet.CutCount(_k) == 0)
            {
                _foot.Text = "The site is not cut yet · How the Site Is Cut ▸ Pick an Outline Instead…";
                Go(2);
                return;
            }
            // Spots were read but no ticked plan covers any piece, so it also returns to the cut
            // step.
            if (Counted && SetCount() == 0)
            {
                _foot.Text = "No ticked plan has drawing on the pieces · tick a plan that has, in How the Site Is Cut";
                Go(2);
                return;
            }
            // The key plan is saved before the categories. A failure stops here, with _made still
            // false, and the reason goes in the footer.
            try { Core.SheetSet.SaveKeyPlan(_k); Core.SheetSet.SaveCats(_cats); }
            catch (System.Exception ex)
            {
                Core.Fault.Note("SheetsGuide.Make", ex);
                _foot.Text = "Not kept: " + ex.Message;
                return;
            }
            // Set only after both saves have succeeded. The close guard's keep action returns this
            // value.
            _made = true;
            string first = Plans().FirstOrDefault();
            List<int> cuts = null;
            // With spots, the first plan and its covered pieces come from SheetSite.First. Without
            // them, cuts stays null and only the first ticked plan is handed on.
            if (Counted)
            {
                string p; int piece;
                if (Core.SheetSite.First(ByPlan(), Plans(), out p, out piece))
                { first = p; cuts = new List<int>(ByPlan()[p]); }
            }
            // Handed to MakeTheirFilesWindow through static fields, which it reads when it opens.
            MakeTheirFilesWindow.AskedPlan = first;            // the plan whose pieces the guide just cut
            MakeTheirFilesWindow.AskedCuts = cuts;
            try
            {
                var doc = AcApp.DocumentManager.MdiActiveDocument;
                // The command is queued only when there is an active document and
                // QueuedCommand.Marked() is true. The leading control characters end any command
                // in progress first.
                if (doc != null && Core.QueuedCommand.Marked())
                    doc.SendStringToExecute("\x03\x03_.LSMAKESHEETS ", true, false, true);
            }
            catch (System.Exception ex) { Core.Fault.Note("SheetsGuide — Make Their Files", ex); }
            // The window closes before the callback runs. An exception from the callback is
            // swallowed so it cannot undo the save.
            Hn.CloseQuietly(this);
            if (_done != null) { try { _done(); } catch { } }
        }

        /// <summary>
        /// True only when there are neither sheets nor pieces.
        /// </summary>
        public static bool NoSetYet(int sheets, int pieces) { return sheets == 0 && pieces == 0; }

        public static void Open(Project p, Action done)
        {
            if (p == null) return;
            // A second Open brings the existing guide forward. If activating it throws, a new
            // guide is made.
            if (_open != null)
            {
                try { _open.Activate(); return; }
                catch { }
            }
            var w = new SheetsGuideWindow(p, done);
            // Owned by AutoCAD's frame.
            try { new WindowInteropHelper(w).Owner = AcApp.MainWindow.Handle; } catch { }
            _open = w;
            // Clears the slot only if it still holds this window, so a newer guide is not
            // forgotten.
            w.Closed += (s, a) => { if (_open == w) _open = null; };
            w.Show();
        }
    }
}
