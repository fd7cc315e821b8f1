/*
 * Lists the current project's comments in three groups by who must act, plus a Done group that
 * folds open and shut. It paints the picked comment's facts, pictures and history, and turns its
 * buttons into store writes or AutoCAD commands. Reload reads the comments and chooses the pick,
 * then PaintList and PaintDetail rebuild both panes from _all and _pick. PaintDetail ends in
 * SyncAct, which sets the main button and the footer. Writes go through CommentStore.Add and are
 * always followed by a Reload. Drawing work is handed over by setting static fields on CommentGo
 * or CommentBind and then sending a command name through Send.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Comments;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The comments' window — every comment of this project, the one picked, and what can be done with it.
    /// </summary>
    public partial class CommentsWindow : Window
    {
        /// <summary>
        /// The one open window; Open reuses it instead of making another, and its Closed handler
        /// clears it.
        /// </summary>
        static CommentsWindow _open;

        /// <summary>Raises one command on AutoCAD's command line; null when there is none.</summary>
        internal static System.Action<string> Send;

        /// <summary>
        /// The comments as last read by Reload, already narrowed to _onlyDrawing when that is set;
        /// every group, detail and bind set is taken from this list.
        /// </summary>
        List<LandscapeSuite.Core.Comments.Comment> _all = new List<LandscapeSuite.Core.Comments.Comment>();
        /// <summary>
        /// The project id, the project file's path that the comment store reads and writes, and the
        /// code shown in the header (the project's name when it has no code).
        /// </summary>
        string _pid, _home, _code;
        /// <summary>
        /// Number of the picked comment; 0 means none, since Reload only takes a caller's number
        /// above 0.
        /// </summary>
        int _pick;
        /// <summary>
        /// Whether the Done group is unfolded; it survives reloads and is flipped only by clicking
        /// the Done heading.
        /// </summary>
        bool _doneOpen;
        string _onlyDrawing;// non-null: only the comments on this drawing

        /// <summary>
        /// What the main button does for the picked comment; SyncAct sets it and Act_Click reads
        /// it.
        /// </summary>
        enum Primary { None, Fixed, Done }
        Primary _primary = Primary.None;

        /// <summary>
        /// Builds the XAML content first, so ToolLeft and the other named elements exist before
        /// BuildTools fills them.
        /// </summary>
        public CommentsWindow()
        {
            InitializeComponent();
            // Clears the shared slot only when it still holds this window, so closing an older
            // window cannot drop a newer one.
            Closed += (s, e) => { if (_open == this) _open = null; };
            BuildTools();
        }

        /// <summary>Shows the window, or brings the open one forward.</summary>
        /// <param name="number">the comment to start on.</param>
        /// <param name="onlyDrawing">non-null: only the comments on that drawing.</param>
        public static void Open(int number, string onlyDrawing = null)
        {
            // The filter is set before Reload on both paths because Reload narrows _all by it;
            // passing null clears an earlier filter.
            if (_open == null)
            {
                _open = new CommentsWindow();
                // Ownership by AutoCAD is attempted, and any failure is ignored so the window
                // still shows.
                try { SnapshotUi.OwnByAutoCad(_open); } catch { }
                // Show rather than ShowDialog, so the window stays modeless beside the drawing.
                _open._onlyDrawing = onlyDrawing; _open.Reload(number); _open.Show();
            }
            else { _open._onlyDrawing = onlyDrawing; _open.Reload(number); _open.Activate(); }
        }

        /// <summary>Reloads the open window, keeping the comment picked.</summary>
        public static void Refresh() { if (_open != null) _open.Reload(_open._pick); }

        /// <summary>
        /// Fills the left tool strip with three buttons, each sending one AutoCAD command through
        /// Run.
        /// </summary>
        void BuildTools()
        {
            ToolLeft.Children.Add(Hn.ToolBtn(this, "Snap a Comment", "LSCOMMENT: drag a frame round the spot in the drawing in front", null,
                () => Run("LSCOMMENT")));
            ToolLeft.Children.Add(Hn.ToolBtn(this, "Show on the Plan", "LSCOMMENTPINS: the comments' clouds on the plan, on or off — for you only", null,
                () => Run("LSCOMMENTPINS")));
            ToolLeft.Children.Add(Hn.ToolBtn(this, "Export the Sheet…", "LSCOMMENTSHEET: the Comment Response Sheet in Excel, every comment as it is now", null,
                () => Run("LSCOMMENTSHEET")));
        }

        /// <summary>
        /// Sends the command when a command line is wired to Send; otherwise only the footer
        /// reports, marked bad.
        /// </summary>
        void Run(string cmd)
        {
            if (Send != null) Send(cmd);
            else Foot(true, cmd + " needs a drawing open in AutoCAD.");
        }

        /// <summary>
        /// Reads the current project's comments again and picks the one to show.
        /// </summary>
        void Reload(int number)
        {
            LandscapeSuite.Data.Project home = null;
            // A failure reading the current project is treated the same as no project open.
            try { home = LandscapeSuite.Data.Db.GetCurrentProject(); } catch { }
            // With no project both panes are emptied and the method stops before the store is
            // read; _pid, _home and _code keep their earlier values.
            if (home == null) { Foot(true, "No project is open."); List.Children.Clear(); Detail.Children.Clear(); return; }
            _pid = home.Id; _code = string.IsNullOrEmpty(home.Code) ? home.Name : home.Code; _home = LandscapeSuite.Data.Db.ProjectFileOf(home.Id);
            JobCode.Text = _code;

            // No project file path gives an empty list rather than a read.
            _all = string.IsNullOrEmpty(_home) ? new List<LandscapeSuite.Core.Comments.Comment>() : LandscapeSuite.Core.Comments.CommentStore.ReadAll(_home);
            // DrawingPath.Same is the test for whether a comment has a spot on the filtering
            // drawing.
            if (!string.IsNullOrEmpty(_onlyDrawing))
                _all = _all.Where(c => c.OnDrawing(_onlyDrawing, LandscapeSuite.Core.DrawingPath.Same)).ToList();
            string me = Seat.Id;
            int mine = _all.Count(c => CommentStore.ForYou(c, me));
            // For example one comment, none for this seat and a drawing filter reads "1 comment ·
            // 0 for you · " followed by the drawing's file name without extension.
            Summary.Text = _all.Count + " comment" + (_all.Count == 1 ? "" : "s") + " · " + mine + " for you"
                + (string.IsNullOrEmpty(_onlyDrawing) ? "" : " · " + Path.GetFileNameWithoutExtension(_onlyDrawing));
            Person.Text = LandscapeSuite.Core.People.FullName;

            // Pick order: the asked number when it is in _all, else the current pick if still
            // present, else the first match in the chain below; Reload(0) after the picked comment
            // was filtered out falls through to the chain.
            if (number > 0 && _all.Any(c => c.Number == number)) _pick = number;
            else if (!_all.Any(c => c.Number == _pick))
            {
                // what most deserves the first look: one of yours to fix
                // / your check, else an open one, else the first
                var first = _all.FirstOrDefault(c => CommentStore.ForYouToFix(c, me))
                         ?? _all.FirstOrDefault(c => CommentStore.ForYouToCheck(c, me))
                         ?? _all.FirstOrDefault(c => c.Open)
                         ?? _all.FirstOrDefault();
                // An empty list leaves the pick at 0, which PaintDetail shows as nothing picked.
                _pick = first == null ? 0 : first.Number;
            }

            // List first, then detail; PaintDetail ends in SyncAct, which rewrites the footer, so
            // a message meant to stay must be set after Reload.
            PaintList();
            PaintDetail();
        }

        // ── THE LIST ────────────────────────────────────

        void PaintList()
        {
            // Rebuilt from scratch each time, so the row highlight follows _pick.
            List.Children.Clear();
            string me = Seat.Id;
            // The three open groups pass always true, so their headings show even with no rows.
            Group("For You to Fix", _all.Where(c => CommentStore.ForYouToFix(c, me)).ToList(), true);
            Group("For You to Check", _all.Where(c => CommentStore.ForYouToCheck(c, me)).ToList(), true);
            // Open comments that ForYou does not assign to this seat.
            Group("Waiting on Others", _all.Where(c => c.Open && !CommentStore.ForYou(c, me)).ToList(), true);
            // Closed comments; their count shows in the heading even while folded.
            var done = _all.Where(c => !c.Open).ToList();
            // the Done group folds open and shut on a click
            var head = Head("Done", done.Count.ToString() + (_doneOpen ? " ▾" : " ▸"));
            head.Cursor = Cursors.Hand;
            // A click flips the fold and repaints only the list, leaving the detail as it is.
            head.MouseLeftButtonUp += (s, e) => { _doneOpen = !_doneOpen; PaintList(); };
            List.Children.Add(head);
            if (_doneOpen) foreach (var c in done) List.Children.Add(Row(c));
        }

        /// <summary>
        /// Adds a heading and one row per comment; an empty group is skipped when always is false,
        /// or shown with a blank count when it is true.
        /// </summary>
        void Group(string title, List<LandscapeSuite.Core.Comments.Comment> rows, bool always)
        {
            if (rows.Count == 0 && !always) return;
            List.Children.Add(Head(title, rows.Count == 0 ? "" : rows.Count.ToString(CultureInfo.InvariantCulture)));
            foreach (var c in rows) List.Children.Add(Row(c));
        }

        /// <summary>
        /// The count is docked right and added first, so the title takes the rest of the DockPanel.
        /// </summary>
        Border Head(string title, string count)
        {
            var grid = new DockPanel { Height = 22, Margin = new Thickness(8, 4, 8, 0) };
            var n = new TextBlock { Text = count, FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(n, Dock.Right);
            grid.Children.Add(n);
            grid.Children.Add(new TextBlock { Text = title, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk2"), VerticalAlignment = VerticalAlignment.Center });
            // A transparent background, unlike none, lets the whole heading take mouse clicks,
            // which the Done toggle relies on.
            return new Border { Child = grid, Background = Brushes.Transparent };
        }

        /// <summary>
        /// One list row: the number in Consolas, the first spot's drawing name and the title, then
        /// SubLine's words beneath.
        /// </summary>
        Border Row(LandscapeSuite.Core.Comments.Comment c)
        {
            bool selected = c.Number == _pick;
            var grid = new StackPanel { Margin = new Thickness(8, 3, 8, 3) };
            var head = new TextBlock { FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Hn.Br(this, "HnInk") };
            head.Inlines.Add(new Run(c.No + " ") { FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontWeight = FontWeights.SemiBold });
            // Only the first spot names the sheet; a null drawing gives an empty name and no
            // separator.
            string sheet = c.Spots.Count > 0 ? Path.GetFileNameWithoutExtension(c.Spots[0].Drawing ?? "") : "";
            head.Inlines.Add(new Run((sheet.Length > 0 ? sheet + " · " : "") + c.Title(40)));
            grid.Children.Add(head);
            grid.Children.Add(new TextBlock
            {
                Text = SubLine(c),
                FontSize = 10.5,
                Foreground = Hn.Br(this, "HnInk3"),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            var row = new Border { Child = grid, Cursor = Cursors.Hand };
            // Transparent rather than no background, so the whole unselected row stays clickable.
            row.Background = selected ? Hn.Br(this, "HnSel") : Brushes.Transparent;
            row.BorderBrush = selected ? Hn.Br(this, "HnSelEdge") : Brushes.Transparent;
            row.BorderThickness = new Thickness(selected ? 1 : 0);
            // The number is copied to a local so the handler picks this row's comment.
            int n = c.Number;
            // A click changes the pick and repaints both panes without reading the store again.
            row.MouseLeftButtonUp += (s, e) => { _pick = n; PaintList(); PaintDetail(); };
            return row;
        }

        /// <summary>What a row says under its title — who, and what it waits on.</summary>
        string SubLine(LandscapeSuite.Core.Comments.Comment c)
        {
            string me = Seat.Id;
            // The first case that holds wins: a waiting bind, then a check for this seat, a fix
            // for this seat, a closed comment, else who it is for.
            var waiting = WaitOf(c);
            if (waiting != null) return BindWait.RowWordsOf(waiting);
            // For example a person's fix at 14:05 reads "<first name> fixed it 14:05 · To Check";
            // the suite's own fix names no person.
            if (c.State == CommentState.ToCheck && CommentStore.ForYouToCheck(c, me))
                return (c.SeenBySuite ? "the suite saw it fixed" : FirstOf(c.FixerName) + " fixed it")
                     + (c.FixedAt.HasValue ? " " + c.FixedAt.Value.ToString("HH:mm", CultureInfo.InvariantCulture) : "") + " · To Check";
            // For a client comment only the Reply text before the first '·' is shown.
            if (CommentStore.ForYouToFix(c, me))
                return (c.From == "client"
                    ? "from the client" + (string.IsNullOrEmpty(c.Reply) ? "" : ", " + c.Reply.Split('·')[0].Trim())
                    : "from " + FirstOf(c.WriterName))
                    + (c.BeforeIssue ? " · before the issue" : " · To Fix");
            // Closed comments show their state and, when set, the close day and short month in the
            // invariant culture.
            if (!c.Open)
                return c.StateWords + (c.ClosedAt.HasValue ? " · " + c.ClosedAt.Value.ToString("d MMM", CultureInfo.InvariantCulture) : "");
            return "for " + (string.IsNullOrEmpty(c.For) ? "Anyone" : FirstOf(c.ForName)) + " · " + c.StateWords;
        }

        /// <summary>
        /// The short form of a name, or "someone" when that comes out empty.
        /// </summary>
        static string FirstOf(string name)
        {
            string first = LandscapeSuite.Core.People.Short(name);
            return first.Length > 0 ? first : "someone";
        }

        /// <summary>
        /// The picked comment, or null when _pick matches none in _all.
        /// </summary>
        LandscapeSuite.Core.Comments.Comment Picked() => _all.FirstOrDefault(c => c.Number == _pick);

        // ── THE DETAIL ──────────────────────────────────

        void PaintDetail()
        {
            Detail.Children.Clear();
            var c = Picked();
            // With nothing picked the hint depends on whether there are comments at all, and
            // SyncAct(null) turns the main button off.
            if (c == null)
            {
                Detail.Children.Add(Hn.Hint(this, _all.Count == 0 ? "No comment yet. Snap a Comment in the drawing in front: the drawing is not touched." : "Pick a comment on the left."));
                SyncAct(null);
                return;
            }
            // Called on every paint of the picked comment; a failure is ignored so the detail
            // still draws.
            try { SeatLook.Seen(_pid, c); } catch { }

            // Only the first spot drives the subtitle, the Then picture, the Read Again fact and
            // the Go There tooltip.
            var spot = c.Spots.Count > 0 ? c.Spots[0] : null;

            // the subject
            var whole = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk"), Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap };
            whole.Inlines.Add(new Run(c.No + " · ") { FontFamily = new System.Windows.Media.FontFamily("Consolas") });
            whole.Inlines.Add(new Run(c.Title(60)));
            Detail.Children.Add(whole);
            // Whether the spot's drawing is open in AutoCAD now; it adds " · closed" to the
            // subtitle and picks the Go There tooltip.
            bool open = spot != null && DrawingFactsReader.OpenDocFor(spot.Drawing) != null;
            // Three spots add " · and 2 more spots", two add " · and 1 more spot"; an empty Space
            // reads Model.
            Detail.Children.Add(Hn.Hint(this, spot == null ? ""
                : Path.GetFileNameWithoutExtension(spot.Drawing) + " · " + (string.IsNullOrEmpty(spot.Space) ? "Model" : spot.Space)
                  + (open ? "" : " · closed") + (c.Spots.Count > 1 ? " · and " + (c.Spots.Count - 1) + " more spot" + (c.Spots.Count > 2 ? "s" : "") : "") + " · " + c.StateWords));

            // THE PICTURES: Then, as it was snapped; Now, the same view as read at Go There
            var pictures = new Grid { Margin = new Thickness(0, 6, 0, 6) };
            // Three columns: two equal halves with a 6-unit gap between.
            pictures.ColumnDefinitions.Add(new ColumnDefinition());
            pictures.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
            pictures.ColumnDefinitions.Add(new ColumnDefinition());
            // Then loads from the comment's picture file for the first spot; with no spot there is
            // no file and the frame says "no picture".
            var then_ = Shot(spot == null ? null : CommentStore.PicturePath(_home, c.Number, spot.Picture), null,
                "Then · " + c.Created.ToString("d MMM HH:mm", CultureInfo.InvariantCulture) + " · " + FirstOf(c.WriterName) + "'s snap");
            byte[] now;
            // The shared CommentGo.Now table is locked for the read; the bytes are this comment's
            // Now picture, null when none.
            lock (CommentGo.Now)
            {
                CommentGo.Now.TryGetValue(c.Number, out now);
            }
            bool toCheck = c.State == CommentState.ToCheck;
            // Two pictures side by side when the comment waits to be checked or a Now picture
            // exists; otherwise Then spans all three columns.
            if (toCheck || now != null)
            {
                Grid.SetColumn(then_, 0); pictures.Children.Add(then_);
                var now_ = Shot(null, now, now != null ? "Now · the same view, read at Go There" : "Now · Go There reads the same view");
                Grid.SetColumn(now_, 2);
                pictures.Children.Add(now_);
            }
            else { Grid.SetColumnSpan(then_, 3); pictures.Children.Add(then_); }
            Detail.Children.Add(pictures);

            var facts = Hn.Table(this, 90);
            Hn.Row(this, facts, "Comment", c.Text);
            // A client comment names who entered it; otherwise the From value "colleague" adds ",
            // a colleague" and any other value adds ", checking".
            Hn.Row(this, facts, "From", (c.From == "client" ? "The client" + (string.IsNullOrEmpty(c.Reply) ? "" : " · " + c.Reply) + ", entered by " + c.WriterName
                            : c.WriterName + (c.From == "colleague" ? ", a colleague" : ", checking")) + ", " + c.Created.ToString("d MMM HH:mm", CultureInfo.InvariantCulture));
            Hn.Row(this, facts, "For", string.IsNullOrEmpty(c.For) ? "Anyone" : c.ForName);
            Hn.Row(this, facts, "When", c.BeforeIssue ? "must be done before the next issue" : "no tick (nothing waits on it)");
            // The rows from here on appear only when their facts exist.
            if (c.FixedAt.HasValue)
                Hn.Row(this, facts, "Fixed By", (c.SeenBySuite ? "the suite saw it fixed" : c.FixerName) + ", " + c.FixedAt.Value.ToString("HH:mm", CultureInfo.InvariantCulture) + (string.IsNullOrEmpty(c.Response) ? "" : " · \"" + c.Response + "\""));
            // The Not Yet words are shown only while the comment is still open.
            if (!string.IsNullOrEmpty(c.BackWords) && c.Open)
                Hn.Row(this, facts, "Not Yet", "\"" + c.BackWords + "\"");
            if (c.State == CommentState.LeftAsItIs)
                Hn.Row(this, facts, "Left As It Is", c.CheckerName + " · \"" + c.Reason + "\"");
            if (c.State == CommentState.Done && c.ClosedAt.HasValue)
                Hn.Row(this, facts, "Checked", c.CheckerName + ", " + c.ClosedAt.Value.ToString("d MMM HH:mm", CultureInfo.InvariantCulture));
            var judge = spot == null ? "" : spot.Judge;
            // An empty Judge on the first spot means the spot was snapped by hand.
            Hn.Row(this, facts, "Read Again", string.IsNullOrEmpty(judge) ? "snapped by hand: compare Then and Now" : "the suite reads it again at Go There");
            if (c.Bound.Count > 0)
                Hn.Row(this, facts, "Bound", string.Join(" · ", c.Bound.Select(b => Path.GetFileNameWithoutExtension(b.Drawing) + " (Rev " + b.Letter + ", " + b.By + ")").ToArray()));
            if (c.Photos.Count > 0)
                Hn.Row(this, facts, "Photos", c.Photos.Count + " (in the comment's folder beside the project file)");
            Detail.Children.Add(Hn.Group(this, c.No + " · " + c.StateWords, null, null, facts));

            // the comment's own lines, one per step
            var said = new StackPanel();
            // One row per history line: the time in a fixed-width column, then Comment.Said's
            // wording.
            foreach (var line_ in c.Lines)
            {
                var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
                var one = new TextBlock { Text = line_.When.ToString("d MMM HH:mm", CultureInfo.InvariantCulture), Width = 92, FontSize = 11, Foreground = Hn.Br(this, "HnInk3") };
                row.Children.Add(one);
                row.Children.Add(new TextBlock { Text = LandscapeSuite.Core.Comments.Comment.Said(line_, c), FontSize = 11, Foreground = Hn.Br(this, "HnInk2"), TextWrapping = TextWrapping.Wrap });
                said.Children.Add(row);
            }
            Detail.Children.Add(Hn.Group(this, "What Happened", c.Lines.Count + " line" + (c.Lines.Count == 1 ? "" : "s"), null, said));

            // the actions
            var acts = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            // Go There always starts at the first spot, index 0.
            var go = Hn.BtnSmall(this, "Go There", () => GoThere(c, 0));
            go.ToolTip = open ? "brings " + Path.GetFileNameWithoutExtension(spot == null ? "" : spot.Drawing) + " in front, sets the view as snapped, lights the spot" : "opens the drawing (read-only when someone else has it), sets the view, lights the spot";
            acts.Children.Add(Spaced(go));
            string me = Seat.Id;
            // Each action is disabled, with the refusal as its tooltip, when Comment.Refuse
            // returns one for this seat.
            AddAct(acts, "Fixed…", c.Refuse("fixed", me), () => Fixed(c));
            AddAct(acts, "Not Yet…", c.Refuse("notyet", me), () => NotYet(c));
            AddAct(acts, "Left As It Is…", c.Refuse("left", me), () => LeftAsItIs(c));
            AddAct(acts, "Bind…", BindRefusal(c), () => BindAsk(c));
            // Unbind is offered only once the comment has a binding.
            if (c.Bound.Count > 0) AddAct(acts, "Unbind", null, () => Unbind(c));
            Detail.Children.Add(acts);
            // a bind waiting for the drawing to be free
            var waiting = WaitOf(c);
            // A waiting bind adds a hint, and an Open & Bind button when its entry reports the
            // drawing free; that button runs BindAsk again.
            if (waiting != null)
            {
                Detail.Children.Add(Hn.Hint(this, BindWait.RowWordsOf(waiting) + "."));
                if (waiting.Free) { var ask_ = Hn.BtnSmall(this, "Open & Bind", () => BindAsk(c)); ask_.ToolTip = "opens " + Path.GetFileNameWithoutExtension(waiting.Drawing) + " and binds what waits for it — one Ctrl+Z"; var last = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) }; last.Children.Add(Spaced(ask_)); Detail.Children.Add(last); }
            }
            // For a To Check comment the closing hint names the fixer that Not Yet sends it back
            // to.
            Detail.Children.Add(Hn.Hint(this, toCheck ? "Not Yet sends it back to " + FirstOf(c.FixerName) + " with your line." : "A comment is never silenced: it closes with Done, or Left As It Is and its reason."));
            // Last, so the footer and main button match the comment just painted.
            SyncAct(c);
        }

        /// <summary>
        /// Wraps a button with a right and bottom gap so WrapPanel rows stay spaced.
        /// </summary>
        static Border Spaced(Button b)
            => new Border { Child = b, Margin = new Thickness(0, 0, 6, 6) };

        /// <summary>
        /// A refused action stays visible but disabled and faded, with the reason as its tooltip.
        /// </summary>
        void AddAct(WrapPanel host, string text, string refusal, System.Action act)
        {
            var b_ = Hn.BtnSmall(this, text, act);
            if (refusal != null) { b_.IsEnabled = false; b_.Opacity = 0.45; b_.ToolTip = refusal; }
            host.Children.Add(Spaced(b_));
        }

        // ── THE PICTURES ────────────────────────────────

        Border Shot(string file, byte[] bytes, string caption)
        {
            // A fixed-height frame and a caption; bytes win over the file when both are given.
            var wrap = new StackPanel();
            var frame = new Border { Height = 170, Background = Hn.Br(this, "HnShot"), BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1) };
            System.Windows.Media.Imaging.BitmapImage image = null;
            try
            {
                if (bytes != null)
                {
                    image = new System.Windows.Media.Imaging.BitmapImage();
                    using (var m = new MemoryStream(bytes))
                    {
                        image.BeginInit();
                        // OnLoad reads the whole image during EndInit, so the MemoryStream can be
                        // disposed right after.
                        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        image.StreamSource = m;
                        image.EndInit();
                    }
                }
                else if (file != null)
                {
                    image = new System.Windows.Media.Imaging.BitmapImage();
                    image.BeginInit();
                    image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    // The same cache option reads the file at once instead of holding it open.
                    image.UriSource = new Uri(file);
                    image.EndInit();
                }
            }
            catch { image = null; }
            // Any decode or path failure leaves image null, shown as "no picture" instead of an
            // error.
            frame.Child = image == null
                ? (FrameworkElement)new TextBlock { Text = "no picture", FontSize = 11, Foreground = Hn.Br(this, "HnInk3"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                : new System.Windows.Controls.Image { Source = image, Stretch = System.Windows.Media.Stretch.Uniform };
            wrap.Children.Add(frame);
            wrap.Children.Add(new TextBlock { Text = caption, FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"), Margin = new Thickness(0, 3, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
            return new Border { Child = wrap };
        }

        // ── THE COMMAND ─────

        void SyncAct(LandscapeSuite.Core.Comments.Comment c)
        {
            // Starts from None, so a comment with nothing for this seat leaves the button off.
            _primary = Primary.None;
            string me = Seat.Id;
            // Done when the comment is To Check and Refuse("done") lets this seat; Fixed when it
            // is To Fix and Refuse("fixed") does.
            if (c != null && c.State == CommentState.ToCheck && c.Refuse("done", me) == null)
                _primary = Primary.Done;
            else if (c != null && c.State == CommentState.ToFix && c.Refuse("fixed", me) == null)
                _primary = Primary.Fixed;

            // With None the label still reads "Done · " and the number, but the button below is
            // disabled.
            ActText.Text = c == null ? "Done" : _primary == Primary.Done ? "Done · " + c.No : _primary == Primary.Fixed ? "Fixed · " + c.No + "…" : "Done · " + c.No;
            ActBtn.IsEnabled = _primary != Primary.None;
            ActBtn.Opacity = ActBtn.IsEnabled ? 1 : 0.4;
            // When disabled the tooltip is the done refusal or a generic line; no tooltip when
            // nothing is picked.
            ActBtn.ToolTip = ActBtn.IsEnabled ? null : (c == null ? null : c.Refuse("done", me) ?? "nothing waits on you here");

            // No pick: a neutral footer that names the project code only when the list is empty.
            if (c == null) { Foot(false, _all.Count == 0 ? "No comments on " + _code + "." : ""); return; }
            var mine = c.Spots.Count > 0 ? c.Spots[0] : null;
            bool open = mine != null && DrawingFactsReader.OpenDocFor(mine.Drawing) != null;
            // For a check the footer says who fixed it and when; otherwise who wrote it and
            // whether the first spot's drawing is open.
            if (_primary == Primary.Done)
                Foot(false, c.No + " · fixed by " + (c.SeenBySuite ? "the suite" : FirstOf(c.FixerName))
                     + (c.FixedAt.HasValue ? " " + c.FixedAt.Value.ToString("HH:mm", CultureInfo.InvariantCulture) : "") + " · yours to check");
            else Foot(false, c.No + " · from " + FirstOf(c.WriterName)
                + (mine == null ? "" : " · " + Path.GetFileNameWithoutExtension(mine.Drawing) + (open ? " is open" : " is closed: Go There opens it")));
        }

        /// <summary>
        /// Carries out _primary as SyncAct last set it; with None nothing happens.
        /// </summary>
        void Act_Click(object sender, RoutedEventArgs e)
        {
            var c = Picked();
            if (c == null) return;
            // Done writes a line with empty words at once; Fixed first asks for a line.
            if (_primary == Primary.Done) Write(c, "done", "", c.No + " Done · kept in Comments ▸ Done · off the plan");
            else if (_primary == Primary.Fixed) Fixed(c);
        }

        /// <summary>Writes one line to the comment, then refreshes.</summary>
        void Write(LandscapeSuite.Core.Comments.Comment c, string act, string words, string said)
        {
            // A fresh line for the act, with null words stored as empty.
            var line_ = CommentStore.NewLine(act); line_.Words = words ?? "";
            // Add returns null on success, else the failure text.
            var fail = CommentStore.Add(_home, c.Number, line_, null, null);
            // Both branches reload before Foot, because Reload's SyncAct overwrites the footer.
            if (fail != null) { Reload(c.Number); Foot(true, "Not written — " + fail); return; }
            Reload(c.Number);
            Foot(false, said);
            // The plan's pins are refreshed only after a good write; a failure there is ignored.
            try { CommentPins.Refresh(); } catch { }
        }

        /// <summary>
        /// Asks for one line in a small window. Null when it was cancelled.
        /// </summary>
        string AskLine(string title, string question, string note, string go, bool required)
        {
            // The title, note and go-button text go to AskWindow; the question becomes a paragraph
            // above a one-line text box.
            var w = new AskWindow(this, title, note, go);
            w.Para(question);
            var box = new System.Windows.Controls.TextBox { Margin = new Thickness(0, 8, 0, 0), Height = 44, TextWrapping = TextWrapping.Wrap, AcceptsReturn = false };
            w.Body.Children.Add(box);
            // When required, the go button stays off until the box holds non-blank text; only
            // spaces keep it off.
            if (required) { w.Gate(false, "say it in one line first"); box.TextChanged += (s, e) => w.Gate(box.Text.Trim().Length > 0, "say it in one line first"); }
            box.Loaded += (s, e) => box.Focus();
            // The text comes back trimmed; Fixed passes required false, so its line may be empty.
            return w.ShowDialog() == true ? box.Text.Trim() : null;
        }

        /// <summary>
        /// Asks what was done, addressed to the writer by first name, and writes a fixed line;
        /// cancel writes nothing.
        /// </summary>
        void Fixed(LandscapeSuite.Core.Comments.Comment c)
        {
            string to = FirstOf(c.WriterName);
            string said = AskLine("Fixed", c.No + " fixed? Say what you did (it goes to " + to + ").",
                "goes to " + to + " to check · Done stays a person's", "Fixed · " + c.No, false);
            if (said == null) return;
            Write(c, "fixed", said, c.No + " · Fixed · goes to " + to + " to check");
        }

        /// <summary>
        /// Back to the fixer by first name, or to whoever fixes it when the suite saw it fixed;
        /// words are required.
        /// </summary>
        void NotYet(LandscapeSuite.Core.Comments.Comment c)
        {
            string to = c.SeenBySuite ? "whoever fixes it" : FirstOf(c.FixerName);
            string words = AskLine("Not Yet", c.No + " not yet? Say what is still to do (it goes back to " + to + ").",
                "back to To Fix, with your line", "Not Yet · " + c.No, true);
            if (words == null) return;
            Write(c, "notyet", words, c.No + " · Not Yet · back to " + to);
        }

        /// <summary>
        /// A reason is required and is written as the left line's words.
        /// </summary>
        void LeftAsItIs(LandscapeSuite.Core.Comments.Comment c)
        {
            string reason = AskLine("Left As It Is", "Why is " + c.No + " left as it is? The reason is its answer: a comment is never silenced.",
                "it closes, kept in Comments ▸ Done with its reason", "Leave " + c.No + " As It Is", true);
            if (reason == null) return;
            Write(c, "left", reason, c.No + " · Left As It Is · kept in Comments ▸ Done");
        }

        /// <summary>Takes the drawing to the comment's spot, through AutoCAD's command line when there is one.</summary>
        void GoThere(LandscapeSuite.Core.Comments.Comment c, int spot)
        {
            // The command string carries only its name, so the comment and spot go through
            // CommentGo's fields set first; without a command line CommentGo.Go(null) runs
            // directly and its text goes to the footer.
            CommentGo.Next = c; CommentGo.NextSpot = spot;
            if (Send != null) Send("LSCOMMENTGO");
            else { var said = CommentGo.Go(null); Foot(false, said); }
        }

        // ── BINDING ─────────────────────────────────────

        /// <summary>Why the comment cannot be bound — or null.</summary>
        string BindRefusal(LandscapeSuite.Core.Comments.Comment c)
        {
            // Binding refuses only a comment with no spot, which keeps BindAsk's first-spot lookup
            // in range when the Bind button is used.
            if (c.Spots.Count == 0) return "the comment has no spot to bind";
            return null;
        }

        /// <summary>The bind waiting on this comment, or null.</summary>
        LandscapeSuite.Core.Comments.BindWait.Entry WaitOf(LandscapeSuite.Core.Comments.Comment c)
        {
            // Any failure reading the wait list counts as no waiting bind.
            try { return BindWait.For(_pid, c.Number); } catch { return null; }
        }

        /// <summary>Who holds the drawing elsewhere, or null when it is free.</summary>
        string HolderOf(string path)
        {
            // Held when the drawing is not open here but held elsewhere, or open here read-only
            // and held elsewhere; otherwise null, and any failure also counts as free.
            try
            {
                var doc = DrawingFactsReader.OpenDocFor(path);
                if (!(doc == null ? SafeDwg.HeldElsewhere(path) : doc.IsReadOnly && SafeDwg.HeldElsewhere(path))) return null;
                var fact = WhoIsIn.Read(path, People.ReadAll(_home));
                // The name WhoIsIn finds among the project's people, else the DWL owner, else
                // "Someone".
                return !string.IsNullOrEmpty(fact.Name) ? fact.Name : SeatDoor.DwlOwner(path) ?? "Someone";
            }
            catch { return null; }
        }

        /// <summary>Asks which comments to bind into the drawing as revision clouds, then starts the bind.</summary>
        void BindAsk(LandscapeSuite.Core.Comments.Comment c)
        {
            // Works on the first spot's drawing, so the comment needs at least one spot.
            string path = c.Spots[0].Drawing;
            string sheet = Path.GetFileNameWithoutExtension(path);

            // held by someone else: the bind waits until the drawing is free
            string holder = HolderOf(path);
            // A held drawing goes to BindWhenFree and nothing is written now.
            if (holder != null) { BindWhenFree(c, path, holder); return; }

            bool open = DrawingFactsReader.OpenDocFor(path) != null;
            string letter = "X";
            // A failing or null NextLetter falls back to "X".
            try { letter = RevClouds.NextLetter(null) ?? "X"; } catch { letter = "X"; }
            // This Sheet: comments on the same drawing that are open or Done.
            var sheetSet = _all.Where(x => x.OnDrawing(path, LandscapeSuite.Core.DrawingPath.Same) && (x.Open || x.State == CommentState.Done)).ToList();
            // All Done: Done comments on this drawing not yet bound to it; an empty set disables
            // that option.
            var mirrored = _all.Where(x => x.State == CommentState.Done && x.OnDrawing(path, LandscapeSuite.Core.DrawingPath.Same)
                && !x.Bound.Any(b => LandscapeSuite.Core.DrawingPath.Same(b.Drawing, path))).ToList();

            var w = new AskWindow(this, "Bind", "The letter is the next one Issues will give.", open ? "Bind 1 Cloud" : "Open & Bind");
            w.Para("Bind *" + c.No + "* into *" + sheet + "*" + (open ? " as a revision cloud?" : "? " + sheet + " is closed: it opens first."));
            var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            var rOne = new System.Windows.Controls.RadioButton { Content = "This Comment", IsChecked = true, GroupName = "bind", Foreground = Hn.Br(this, "HnInk") };
            var rSheet = new System.Windows.Controls.RadioButton { Content = "This Sheet · " + sheet + " · " + sheetSet.Count, GroupName = "bind", Foreground = Hn.Br(this, "HnInk") };
            var rDone = new System.Windows.Controls.RadioButton { Content = "All Done · " + mirrored.Count, GroupName = "bind", Foreground = Hn.Br(this, "HnInk"), IsEnabled = mirrored.Count > 0 };
            panel.Children.Add(rOne); panel.Children.Add(rSheet); panel.Children.Add(rDone); w.Body.Children.Add(panel);
            w.Para("Writes: a cloud and a triangle (" + letter + " · " + c.No + ")");
            w.Para("On: " + RevCloudPlan.Layer(letter) + ", made from the Office Standard if missing");
            w.Para("Undo: one Ctrl+Z · Unbind takes out only what Bind wrote");
            w.Para(open ? "the drawing is open and yours" : "opens " + sheet + ", binds, leaves it open");

            // Keeps the go button's count in step with the option; This Sheet with 4 comments on a
            // closed drawing reads "Open & Bind 4 Clouds".
            Action sync = () =>
            {
                int n = rOne.IsChecked == true ? 1 : rSheet.IsChecked == true ? sheetSet.Count : mirrored.Count;
                w.Go.Content = (open ? "Bind " : "Open & Bind ") + n + " Cloud" + (n == 1 ? "" : "s");
            };
            rOne.Checked += (s, e) => sync(); rSheet.Checked += (s, e) => sync(); rDone.Checked += (s, e) => sync();
            // Run once so the label is right before any option is clicked.
            sync();
            if (w.ShowDialog() != true) return;

            // The chosen set and letter go into CommentBind's fields before any command goes out.
            var set = rOne.IsChecked == true ? new List<LandscapeSuite.Core.Comments.Comment> { c } : (rSheet.IsChecked == true ? sheetSet : mirrored);
            CommentBind.Next = set; CommentBind.NextLetter = letter;
            // Closed drawing: GoThere opens it with BindAfter set; open and in front: bind now;
            // open but behind: go there first with BindAfter, then bind.
            if (!open) { CommentGo.BindAfter = true; GoThere(c, 0); }
            else if (InFront(path)) { if (Send != null) Send("LSCOMMENTBIND"); else Foot(true, "Bind needs AutoCAD's command line."); }
            else if (Send != null) { CommentGo.Next = c; CommentGo.NextSpot = 0; CommentGo.BindAfter = true; Send("LSCOMMENTGO"); }
            // The footer reports how many are queued; the command line reports when it is done.
            Foot(false, set.Count + " comment" + (set.Count == 1 ? "" : "s") + " to bind into " + sheet + " · the command line says when it is done");
        }

        /// <summary>Queues the bind for when the holder lets the drawing go.</summary>
        void BindWhenFree(LandscapeSuite.Core.Comments.Comment c, string path, string holder)
        {
            // The same letter and sets as BindAsk, but nothing goes to AutoCAD: the chosen numbers
            // go to BindWait with the drawing, letter and holder.
            string sheet = Path.GetFileNameWithoutExtension(path);
            string letter = "X";
            try { letter = RevClouds.NextLetter(null) ?? "X"; } catch { letter = "X"; }
            var sheetSet = _all.Where(x => x.OnDrawing(path, LandscapeSuite.Core.DrawingPath.Same) && (x.Open || x.State == CommentState.Done)).ToList();
            var mirrored = _all.Where(x => x.State == CommentState.Done && x.OnDrawing(path, LandscapeSuite.Core.DrawingPath.Same)
                && !x.Bound.Any(b => LandscapeSuite.Core.DrawingPath.Same(b.Drawing, path))).ToList();

            var w = new AskWindow(this, "Bind", "Nothing is written to " + sheet + " while " + holder + " has it.", "Bind When " + sheet + " Is Free");
            w.Para("*" + holder + "* has *" + sheet + "* open. Bind writes the drawing, so it waits: it binds by itself the next time " + sheet + " is free (opened here, or found free within about 10 s).");
            var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            var rVis = new System.Windows.Controls.RadioButton { Content = "This Comment", IsChecked = true, GroupName = "bindw", Foreground = Hn.Br(this, "HnInk") };
            var rSheet = new System.Windows.Controls.RadioButton { Content = "This Sheet · " + sheet + " · " + sheetSet.Count, GroupName = "bindw", Foreground = Hn.Br(this, "HnInk") };
            var rDone = new System.Windows.Controls.RadioButton { Content = "All Done · " + mirrored.Count, GroupName = "bindw", Foreground = Hn.Br(this, "HnInk"), IsEnabled = mirrored.Count > 0 };
            panel.Children.Add(rVis); panel.Children.Add(rSheet); panel.Children.Add(rDone); w.Body.Children.Add(panel);
            w.Para("Then: a cloud and a triangle (" + letter + " · " + c.No + ") on " + RevCloudPlan.Layer(letter) + " · one Ctrl+Z when it binds");

            if (w.ShowDialog() != true) return;
            var set = rVis.IsChecked == true ? new List<LandscapeSuite.Core.Comments.Comment> { c } : (rSheet.IsChecked == true ? sheetSet : mirrored);
            // BindWait.Add returns the text for the footer.
            string said = BindWait.Add(_pid, path, letter, holder, set.Select(x => x.Number));
            Foot(false, said);
            // Repaint so the list sub-lines and the detail show the waiting bind.
            PaintList(); PaintDetail();
        }

        /// <summary>Takes out the comment's cloud and triangle, going to its drawing first when it is not in front.</summary>
        void Unbind(LandscapeSuite.Core.Comments.Comment c)
        {
            // Only the comment's first binding is undone.
            var link = c.Bound.FirstOrDefault();
            if (link == null) return;
            // The number to unbind is staged before the command-line check.
            CommentBind.NextUnbind = new List<int> { c.Number };
            if (Send == null) { Foot(true, "Unbind needs AutoCAD's command line."); return; }
            // Unbind at once when that drawing is in front; otherwise go to it first with
            // UnbindAfter set.
            if (InFront(link.Drawing)) Send("LSCOMMENTUNBIND");
            else
            {
                CommentGo.Next = c;
                // The spot on the bound drawing, or the first spot when FindIndex finds none (-1
                // becomes 0).
                CommentGo.NextSpot = Math.Max(0, c.Spots.FindIndex(s => LandscapeSuite.Core.DrawingPath.Same(s.Drawing, link.Drawing)));
                CommentGo.UnbindAfter = true; Send("LSCOMMENTGO");
            }
            Foot(false, c.No + " · Unbind takes out only what Bind wrote, in " + Path.GetFileNameWithoutExtension(link.Drawing));
        }

        /// <summary>Whether the drawing is open and the one in front.</summary>
        static bool InFront(string path)
        {
            // True only when the drawing's open document is the same object AutoCAD reports as
            // active; any failure means false.
            try
            {
                var d = DrawingFactsReader.OpenDocFor(path);
                return d != null && ReferenceEquals(d, Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);
            }
            catch { return false; }
        }

        /// <summary>
        /// Footer text, null shown as empty; the dot's brush marks bad or ok.
        /// </summary>
        void Foot(bool bad, string text)
        {
            FootLine.Text = text ?? "";
            FootDot.Fill = Hn.Br(this, bad ? "HnDelta" : "HnOk");
        }

        /// <summary>
        /// Closing raises Closed, whose handler clears _open.
        /// </summary>
        void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
