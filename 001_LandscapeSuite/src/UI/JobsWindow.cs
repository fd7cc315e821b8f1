/*
 * Lists the library's projects and lets the user open, hide, delete, close or bring items into
 * one, inside a single Projects window owned by the AutoCAD main window. Refresh reloads the rows
 * from the SuitePalette, keeps or picks a selection, and repaints the header, the notice strips,
 * the filtered list and the card from that same row list. Each action handler calls the palette or
 * the claim and ask helpers, writes a footer line and then calls Refresh. A pending question
 * (_askedBy, _resume) makes an open run a follow-up command and then close the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using WpfApplication = System.Windows.Application;
using WpfKey = System.Windows.Input.Key;
using WpfMessageBox = System.Windows.MessageBox;
using WpfRadioButton = System.Windows.Controls.RadioButton;
using WpfTextBoxBase = System.Windows.Controls.Primitives.TextBoxBase;
using WpfWindow = System.Windows.Window;

namespace LandscapeSuite.UI
{
    public partial class JobsWindow : WpfWindow
    {
        /// <summary>
        /// The one live window: Open reuses it instead of making another, and the Closed handler
        /// clears it.
        /// </summary>
        private static JobsWindow _open;

        /// <summary>
        /// Rows from the last Refresh. Selected, CurrentRow and every painter read this list, so
        /// they agree with each other until the next Refresh replaces it.
        /// </summary>
        private List<SuitePalette.JobRow> _rows = new List<SuitePalette.JobRow>();
        /// <summary>
        /// Id of the selected project, or null. Refresh keeps it while a row with that id still
        /// exists.
        /// </summary>
        private string _selId;
        /// <summary>
        /// True while the constructor builds the controls, so Find and filter change events raised
        /// during InitializeComponent do not repaint an unfilled list.
        /// </summary>
        private bool _loading = true;
        private readonly SuitePalette _v;
        /// <summary>
        /// Project the active drawing is stamped for while no project is loaded. PaintNotices sets
        /// it, and Switch_Click opens it instead of calling the palette's wrong-job switch.
        /// </summary>
        private Project _openStamped;
        /// <summary>
        /// Name of whoever asked for a project. While set and nothing is current, the gate strip
        /// shows, and Open hints read "then …". It is cleared once a project is current or after an
        /// open.
        /// </summary>
        private string _askedBy;
        /// <summary>
        /// Command to run after opening on the question's behalf; OpenSelected passes it to
        /// OpenSelectedThen.
        /// </summary>
        private string _resume;
        /// <summary>
        /// Seat of the first pending ask, captured by PaintNotices so HandOver and Answer reply to
        /// the same seat the strip named.
        /// </summary>
        private string _askSeat;
        /// <summary>
        /// Minutes the Later button offers: 10 normally, and 5 once this seat has already answered
        /// Later (set in PaintNotices).
        /// </summary>
        private int _laterMinutes = 10;

        /// <summary>
        /// Lit marks the current project's code in the list and on the card.
        /// </summary>
        private static readonly Brush Lit = new SolidColorBrush(Color.FromRgb(143, 203, 143));
        private static readonly Brush White = Brushes.White;
        private static readonly Brush RowHover = new SolidColorBrush(Color.FromRgb(44, 44, 44));
        private static readonly Brush Red = new SolidColorBrush(Color.FromRgb(192, 57, 43));
        private static readonly Brush Amber = new SolidColorBrush(Color.FromRgb(224, 165, 58));

        /// <summary>
        /// Private, so only Open creates the window.
        /// </summary>
        private JobsWindow(SuitePalette v)
        {
            _v = v;
            InitializeComponent();
            Hn.FitScreen(this);
            // Cleared only after the controls exist, so later Find and filter edits repaint the
            // list.
            _loading = false;
            // The reference check leaves _open alone if it already names a different window.
            Closed += delegate { if (ReferenceEquals(_open, this)) _open = null; };
            // First paint. Open sets the question fields afterwards and paints again.
            Refresh();
        }

        /// <summary>Shows the one Projects window, or brings the open one forward with the new question.</summary>
        public static void Open(SuitePalette v, string askedBy, string resume = null)
        {
            // With no palette there are no rows to read, so nothing opens.
            if (v == null) return;
            // Reuse path: the new question replaces the old one, a minimised window is restored,
            // and then it is repainted and activated. Errors are swallowed so the calling command
            // carries on.
            if (_open != null)
            {
                try
                {
                    _open._askedBy = askedBy;
                    _open._resume = resume;
                    if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal;
                    _open.Refresh();
                    _open.Activate();
                }
                catch { }
                return;
            }

            JobsWindow w;
            // If construction fails, the error is logged and shown, and _open stays null so the
            // next call tries again.
            try { w = new JobsWindow(v); }
            catch (System.Exception e)
            {
                Fault.Note("JobsWindow did not open", e);
                WpfMessageBox.Show("The Projects window did not open: " + e.Message, "Projects",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Owned by the AutoCAD main window so it stays above it; if the handle cannot be read,
            // the window simply opens unowned.
            try { new WindowInteropHelper(w).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; } catch { }
            // Recorded as the single window before it is shown, so RefreshIfOpen and later Open
            // calls find it.
            _open = w;
            w._askedBy = askedBy;
            w._resume = resume;
            // Repainted after the question is set, because the constructor's paint ran before
            // _askedBy and _resume had values.
            w.Refresh();
            w.Show();
        }

        /// <summary>Repaints the open window, on its own thread.</summary>
        internal static void RefreshIfOpen()
        {
            // Read once into a local, so a Close that clears _open meanwhile cannot null it
            // between the check and the call.
            JobsWindow w = _open;
            if (w == null) return;
            try
            {
                // WPF controls may only be touched on their dispatcher's thread. A call from that
                // thread paints at once; any other call is queued with BeginInvoke, and failures
                // inside the queued paint are swallowed.
                if (w.Dispatcher.CheckAccess()) w.Refresh();
                else w.Dispatcher.BeginInvoke(new Action(delegate { try { w.Refresh(); } catch { } }));
            }
            catch { }
        }

        private void Refresh()
        {
            try
            {
                // Selection rule: keep _selId if that row still exists, else the current project,
                // else the first row, else null. Example: the selected project was deleted and B
                // is current, so B becomes selected.
                _rows = _v.JobRows();
                bool stillHere = false;
                foreach (SuitePalette.JobRow r in _rows)
                    if (r.P.Id == _selId) { stillHere = true; break; }
                if (!stillHere)
                {
                    _selId = null;
                    foreach (SuitePalette.JobRow r in _rows) if (r.Current) { _selId = r.P.Id; break; }
                    if (_selId == null && _rows.Count > 0) _selId = _rows[0].P.Id;
                }

                // An open box's question closes when a project is open.
                if (CurrentRow() != null) { _askedBy = null; _resume = null; }

                // All four areas are painted from the same _rows. PaintNotices also sets
                // _openStamped and _askSeat, which the strip buttons read.
                PaintHead();
                PaintNotices();
                PaintRows();
                PaintCard();
            }
            catch (System.Exception e)
            {
                // Any failure is logged and shown in amber in the footer; the window stays open
                // with whatever was painted.
                Fault.Note("JobsWindow.Refresh", e);
                Say(e.Message, "warn");
            }
        }

        /// <summary>
        /// Returns the row whose id equals _selId, or null when nothing is selected or the row is
        /// gone.
        /// </summary>
        private SuitePalette.JobRow Selected()
        {
            foreach (SuitePalette.JobRow r in _rows) if (r.P.Id == _selId) return r;
            return null;
        }

        /// <summary>
        /// Returns the first row flagged Current, or null when no project is loaded.
        /// </summary>
        private SuitePalette.JobRow CurrentRow()
        {
            foreach (SuitePalette.JobRow r in _rows) if (r.Current) return r;
            return null;
        }

        private void PaintHead()
        {
            SuitePalette.JobRow r = CurrentRow();
            // The hint is written only into an empty footer, so a message an action just wrote
            // survives the repaint that follows it.
            HeadCur.Text = r == null ? "" : r.P.Code + " is current";
            if (string.IsNullOrEmpty(Foot.Text))
                Say(r == null ? "No project is open · pick one, then Open" : "Pick a project to see its card", null);
        }

        /// <summary>
        /// Tone "ok" uses the HnOk resource and "warn" uses HnAmber; any other value, including
        /// null, uses HnInkOff. If a resource lookup throws, the text still changes and the dot
        /// keeps its old fill.
        /// </summary>
        private void Say(string text, string tone)
        {
            Foot.Text = text ?? "";
            try
            {
                FootDot.Fill = tone == "ok" ? (Brush)FindResource("HnOk")
                             : tone == "warn" ? (Brush)FindResource("HnAmber") : (Brush)FindResource("HnInkOff");
            }
            catch { }
        }

        // --- The notices -----------------------------------------------------------------
        private void PaintNotices()
        {
            // Four strips in order: gate, seat, ask and wrong drawing. Each has its own try, so a
            // failure hides only that strip.
            SuitePalette.JobRow cur = CurrentRow();
            // The gate shows only while no project is current and a question is pending.
            bool gate = (cur == null) && !string.IsNullOrEmpty(_askedBy);
            if (gate) NbGateText.Text = _askedBy + " needs a project. Open one below — it opens on the project.";
            NbGate.Visibility = gate ? Visibility.Visible : Visibility.Collapsed;

            // The seat strip.
            bool seat = false;
            // Both ask buttons are hidden on every paint; only the held-with-reading branch shows
            // them again.
            BtnAskJob.Visibility = Visibility.Collapsed;
            BtnTakeBack.Visibility = Visibility.Collapsed;
            try
            {
                // The first matching case wins: sealed-build text (only with a current project), a
                // held project with an ask reading, a plain held project, then a took-over-from
                // note. BtnTake shows only while there is no sealed text.
                string gone = ProjectClaim.TookOverFrom;
                string sealed_ = ProjectClaim.BuildSealed;
                BtnTake.Visibility = string.IsNullOrEmpty(sealed_) ? Visibility.Visible : Visibility.Collapsed;
                // A reading is taken only when the current project is held by another seat;
                // otherwise it stays null and its branch is skipped.
                JobAskDoor.Reading askHeld = cur != null && cur.Held ? JobAskDoor.Now() : null;
                if (cur != null && !string.IsNullOrEmpty(sealed_))
                {
                    NbSeatText.Text = sealed_;
                    seat = true;
                }
                else if (askHeld != null)
                {
                    NbSeatText.Text = askHeld.Band;
                    NbSeatText.ToolTip = askHeld.HolderName + " holds " + askHeld.Code + " · " + cur.HeldSeen
                        + ". This PC reads it: nothing done here is written to the project.";
                    BtnAskJob.Content = askHeld.Ask;
                    BtnAskJob.IsEnabled = true;
                    // Ask and Take Back alternate on Asked, so only one of them shows at a time.
                    BtnAskJob.Visibility = askHeld.Asked ? Visibility.Collapsed : Visibility.Visible;
                    BtnTakeBack.Content = "Take Back My Ask";
                    BtnTakeBack.Visibility = askHeld.Asked ? Visibility.Visible : Visibility.Collapsed;
                    BtnTake.Content = "Take It Over";
                    // Take It Over disappears when the reading does not offer a take-over.
                    if (!askHeld.OffersTake) BtnTake.Visibility = Visibility.Collapsed;
                    seat = true;
                }
                else if (cur != null && cur.Held)
                {
                    NbSeatText.Text = cur.HeldBy + " holds " + cur.P.Code + " · " + cur.HeldSeen
                        + ". This PC reads it: nothing done here is written to the project.";
                    BtnTake.Content = "Take It Over";
                    seat = true;
                }
                else if (!string.IsNullOrEmpty(gone))
                {
                    // Here the project is not held, so Got It runs Take_Click's Acknowledge path.
                    NbSeatText.Text = ProjectClaim.TakeBackSentence(gone);
                    BtnTake.Content = "Got It";
                    seat = true;
                }
            }
            catch { seat = false; }
            NbSeat.Visibility = seat ? Visibility.Visible : Visibility.Collapsed;

            // Somebody asked to hand it over.
            bool asked = false;
            BtnGotIt.Visibility = Visibility.Collapsed;
            try
            {
                // Shown only with several seats enabled, a current project that no other seat
                // holds, and a claim that reads as this seat's own.
                if (cur != null && ManySeats.On && !cur.Held && ProjectClaim.Read(cur.P.Id).Mine)
                {
                    string file = Db.ProjectFileOf(cur.P.Id);
                    // Keeps asks from other seats that have not already been given "not now"; the
                    // list is empty when the project has no file.
                    List<SeatAsk.Ask> out_ = string.IsNullOrEmpty(file)
                        ? new List<SeatAsk.Ask>()
                        : JobAsk.Read(file).FindAll(delegate(SeatAsk.Ask a)
                        { return !Seat.IsMe(a.SeatId) && !JobAsk.NotNowGiven(a); });
                    if (out_.Count > 0)
                    {
                        // Only the first ask is answered; the others appear as "(n more asked)".
                        // Example: three asks give "(2 more asked)".
                        _askSeat = out_[0].SeatId;
                        SeatAsk.Answer said = SeatAsk.AnswerTo(SeatAsk.Answers(file, "job"), out_[0]);
                        // This seat's earlier answer is kept only if it was Later. Example: this
                        // seat said Later once, so the note adds its words and the button now
                        // offers 5 minutes.
                        if (said != null && (!said.IsLater || !Seat.IsMe(said.By))) said = null;
                        NbAskText.Text = JobAsk.NoteWords(out_[0], cur.P.Code)
                            + (said != null ? " " + JobAskDoor.SaidWords(said) : "")
                            + (out_.Count > 1 ? " (" + (out_.Count - 1) + " more asked)" : "");
                        _laterMinutes = said != null ? 5 : 10;
                        BtnLater.Content = JobAskDoor.LaterWords(_laterMinutes);
                        BtnHandOver.Visibility = BtnLater.Visibility = BtnNotNow.Visibility = Visibility.Visible;
                        asked = true;
                    }
                    else if (!string.IsNullOrEmpty(SuitePalette.TookBackSaid))
                    {
                        NbAskText.Text = SuitePalette.TookBackSaid;
                        BtnHandOver.Visibility = BtnLater.Visibility = BtnNotNow.Visibility = Visibility.Collapsed;
                        BtnGotIt.Visibility = Visibility.Visible;
                        asked = true;
                    }
                }
            }
            catch { asked = false; }
            NbAsk.Visibility = asked ? Visibility.Visible : Visibility.Collapsed;

            // A drawing that is not the project's.
            bool dwg = false;
            // Reset on each paint, so Switch falls back to the palette's switch unless this paint
            // finds a stamped project.
            _openStamped = null;
            try
            {
                // Two cases: no project loaded and the drawing stamped for a listed one, or a
                // project loaded while the palette reports the wrong-job lock.
                if (cur == null)
                {
                    string stamp = _v.ReadActiveDrawingStamp();
                    SuitePalette.JobRow hit = null;
                    if (!string.IsNullOrEmpty(stamp))
                        foreach (SuitePalette.JobRow r in _rows) if (r.P.Id == stamp) { hit = r; break; }
                    if (hit != null && hit.Missing)
                    {
                        // Stamped for a project this library lists, but its FILE is not where the
                        // library last looked: the switch would open the wrong file silently.
                        dwg = true;
                        NbDwgText.Text = "The open drawing is " + hit.P.Code
                            + "'s. No project is loaded: its file is not at " + hit.File
                            + " · Load a Project File… to point at it.";
                        NbDwgText.ToolTip = hit.File;
                        BtnSwitch.Visibility = Visibility.Collapsed;
                        BtnAdd.Visibility = Visibility.Collapsed;
                    }
                    else if (hit != null)
                    {
                        dwg = true;
                        _openStamped = hit.P;
                        NbDwgText.Text = "The open drawing is " + hit.P.Code + "'s. No project is loaded.";
                        NbDwgText.ToolTip = null;
                        BtnSwitch.Content = "Open " + hit.P.Code;
                        BtnSwitch.Visibility = Visibility.Visible;
                        BtnAdd.Visibility = Visibility.Collapsed;
                    }
                }
                else if (_v.WrongJobLocked)
                {
                    dwg = true;
                    string id = _v.WrongJobStampId;
                    string theirs = _v.WrongJobRegOwner;
                    // The stamp matches the current project, so the drawing belongs here but is
                    // missing from its drawing list.
                    bool inRegister = !string.IsNullOrEmpty(id) && id == cur.P.Id;
                    string exportKind = _v.WrongJobExportKind;
                    SuitePalette.JobRow other = null;
                    if (!inRegister && !string.IsNullOrEmpty(id))
                        foreach (SuitePalette.JobRow r in _rows) if (r.P.Id == id) { other = r; break; }
                    // Text precedence: export kind, then in the register, then another listed
                    // project, then no stamp, then an unlisted id. Example: A is current and the
                    // stamp is listed project B's, so it reads "not A's — it is stamped for B".
                    NbDwgText.Text = exportKind != null
                        ? _v.WrongJobShort
                        : inRegister
                        ? "This drawing is stamped for this project but is not on its drawing list."
                        : other != null
                        ? "The open drawing is not " + cur.P.Code + "'s — it is stamped for " + other.P.Code + "."
                        : string.IsNullOrEmpty(id)
                        ? "The open drawing is not " + cur.P.Code + "'s — it carries no project stamp."
                        : "The open drawing is not " + cur.P.Code + "'s — it is stamped for a project this library does not list (" + id + ").";
                    // A named owner from another drawing list is mentioned first; otherwise any
                    // stamp that is not this project's gets the shorter note.
                    if (!string.IsNullOrEmpty(theirs))
                        NbDwgText.Text += " It is on " + theirs + "'s drawing list — Add This Drawing asks before moving it here.";
                    else if (other != null || (!string.IsNullOrEmpty(id) && !inRegister))
                        NbDwgText.Text += " Add This Drawing asks before moving it here.";
                    NbDwgText.ToolTip = _v.WrongJobWhy;
                    // Switch is offered only when the stamp names a project in this list.
                    if (other != null)
                    {
                        BtnSwitch.Content = "Switch to " + other.P.Code;
                        BtnSwitch.Visibility = Visibility.Visible;
                    }
                    else BtnSwitch.Visibility = Visibility.Collapsed;
                    // Export drawings never offer Add This Drawing.
                    BtnAdd.Visibility = exportKind == null ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            catch { dwg = false; }
            NbDwg.Visibility = dwg ? Visibility.Visible : Visibility.Collapsed;
        }

        // --- The list -----------------------------------------------------------------
        private string FilterKey()
        {
            // The first checked radio wins, in the order Hidden, Working, Done; with none checked,
            // every row that is not hidden shows.
            if (FHid.IsChecked == true) return "hid";
            if (FWork.IsChecked == true) return "work";
            if (FDone.IsChecked == true) return "done";
            return "all";
        }

        /// <summary>No status, Active and On hold are working; any other status rests.
        /// The Hidden radio shows the flag, not the status.</summary>
        private static bool Working(SuitePalette.JobRow r)
        {
            // Example: " on HOLD " is trimmed and compared ignoring case, so it counts as working;
            // "Closed" rests.
            string s = (r.P.Status ?? "").Trim();
            return s.Length == 0 || s.Equals("Active", StringComparison.OrdinalIgnoreCase)
                                 || s.Equals("On hold", StringComparison.OrdinalIgnoreCase);
        }

        private bool Shown(SuitePalette.JobRow r, string f, string q)
        {
            // The Hidden filter shows only hidden rows; every other filter drops them.
            if (f == "hid") { if (!r.Hidden) return false; }
            else if (r.Hidden) return false;
            bool work = Working(r);
            if (f == "work" && !work) return false;
            if (f == "done" && work) return false;
            // q arrives lowercased and trimmed from PaintRows, and the code, name and client are
            // lowered too, so an ordinal search ignores case. Example: "park" matches a name
            // "Riverside Park".
            if (q.Length > 0)
            {
                string hay = (r.P.Code + " " + r.P.Name + " " + r.P.Client).ToLowerInvariant();
                if (hay.IndexOf(q, StringComparison.Ordinal) < 0) return false;
            }
            return true;
        }

        private void PaintRows()
        {
            // Rebuilt from scratch on each paint; a selection or hover change repaints every row.
            Rows.Children.Clear();
            string f = FilterKey();
            string q = (Find.Text ?? "").Trim().ToLowerInvariant();
            int shown = 0, total = 0, working = 0;
            foreach (SuitePalette.JobRow r in _rows)
            {
                // Counted before filtering, so the totals describe every row that is not hidden,
                // whatever the view. Example: 5 rows, 1 hidden, 3 of the rest working, gives "4
                // projects · 3 working".
                if (!r.Hidden) { total++; if (Working(r)) working++; }
                if (!Shown(r, f, q)) continue;
                shown++;
                Rows.Children.Add(Row(r));
            }
            // The empty text prefers the Hidden filter, then an active search, then the empty
            // library.
            if (shown == 0)
            {
                Rows.Children.Add(new TextBlock
                {
                    Text = f == "hid" ? "Nothing is hidden."
                         : q.Length > 0 ? "No project matches."
                         : "No projects yet — start one below, or load a project file.",
                    Foreground = (Brush)FindResource("HnInk3"), FontSize = 11.5,
                    HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(14, 28, 14, 28)
                });
            }
            Count.Text = total + " project" + (total == 1 ? "" : "s") + " · " + working + " working";
        }

        /// <summary>A revision letter reads "Rev X"; any other stamp is shown as it is.</summary>
        private static string RevWords(string rev)
        {
            // Empty reads "Rev —"; a letter such as C reads "Rev C"; anything else is shown as it
            // is.
            if (string.IsNullOrEmpty(rev)) return "Rev —";
            return SheetRevs.IsLetter(rev) ? "Rev " + rev : rev;
        }

        private static string Standing(SuitePalette.JobRow r)
        {
            // Example: rev B, 1 sheet, 4 drawings, health ok gives "Rev B · 1 sheet · 4 dwg ·
            // ready to issue".
            List<string> p = new List<string>();
            p.Add(RevWords(r.Rev));
            p.Add(r.Sheets + " sheet" + (r.Sheets == 1 ? "" : "s"));
            p.Add(r.Drawings + " dwg");
            p.Add(HealthWords(r));
            return string.Join(" · ", p.ToArray());
        }

        private static string HealthWords(SuitePalette.JobRow r)
        {
            // Health codes are "ok", "no" and "decide"; any other value, null included, reads "not
            // checked yet". For "no" and "decide", the row's own words replace the default phrase
            // when present.
            if (r.Health == "ok") return "ready to issue";
            if (r.Health == "no" || r.Health == "decide")
                return string.IsNullOrEmpty(r.HealthWords) ? (r.Health == "no" ? "not ready to issue" : "decisions pending")
                                                           : r.HealthWords;
            return "not checked yet";
        }

        private Brush HealthBrush(SuitePalette.JobRow r)
        {
            // Same code mapping as HealthWords: green, red, amber, otherwise off-ink.
            if (r.Health == "ok") return (Brush)FindResource("HnOk");
            if (r.Health == "no") return Red;
            if (r.Health == "decide") return Amber;
            return (Brush)FindResource("HnInkOff");
        }

        private Border Row(SuitePalette.JobRow r)
        {
            // The row grid has five columns: health dot, code, name with standing, last touched,
            // and Open.
            bool sel = r.P.Id == _selId;

            Grid grid = new Grid { Margin = new Thickness(10, 5, 10, 5), MinHeight = 30 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(86) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });

            Border dot = new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
                Background = HealthBrush(r), ToolTip = "Project Health: " + HealthWords(r) };
            grid.Children.Add(dot);

            TextBlock code = new TextBlock
            {
                Text = r.P.Code, FontFamily = new FontFamily("Consolas"), FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = r.Hidden ? (Brush)FindResource("HnInk3")
                           : r.Current ? Lit : White
            };
            Grid.SetColumn(code, 1);
            grid.Children.Add(code);

            // Name above, plain-English standing below.
            StackPanel name = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            name.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(r.P.Name) ? r.P.Code : r.P.Name,
                FontSize = 12, Foreground = (Brush)FindResource("HnInk"),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            TextBlock state = new TextBlock
            {
                FontSize = 10.5, FontFamily = new FontFamily("Consolas"),
                Foreground = (Brush)FindResource("HnInk3"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 1, 0, 0)
            };
            state.Inlines.Add(new Run(Standing(r)));
            // Missing file, held elsewhere and hidden each append a " · " part to the standing
            // line, in that order.
            if (r.Missing)
            {
                state.Inlines.Add(new Run(" · "));
                state.Inlines.Add(new Run("file missing") { Foreground = (Brush)FindResource("HnDelta") });
            }
            if (r.Held)
            {
                state.Inlines.Add(new Run(" · "));
                state.Inlines.Add(new Run("open on " + r.HeldBy) { Foreground = (Brush)FindResource("HnAmber") });
            }
            if (r.Hidden)
            {
                state.Inlines.Add(new Run(" · hidden"));
            }
            name.Children.Add(state);
            Grid.SetColumn(name, 2);
            grid.Children.Add(name);

            // What it last did.
            StackPanel worked = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            worked.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(r.Touched) ? "—" : r.Touched,
                FontSize = 11, Foreground = (Brush)FindResource("HnInk3"),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            Grid.SetColumn(worked, 3);
            grid.Children.Add(worked);

            // Non-current rows get an Open button, disabled while their file is missing.
            if (!r.Current)
            {
                Button open = new Button
                {
                    Content = "Open", Style = (Style)FindResource("HnBtnSmall"),
                    MinWidth = 0, Padding = new Thickness(9, 0, 9, 0), FontSize = 11,
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                    IsEnabled = !r.Missing,
                    ToolTip = r.Missing ? "The file is not where the library last saw it." : OpenTip(r)
                };
                // Selects first, because OpenSelected acts on Selected().
                open.Click += delegate { _selId = r.P.Id; OpenSelected(); };
                Grid.SetColumn(open, 4);
                grid.Children.Add(open);
            }

            Border border = new Border
            {
                Child = grid, Tag = r.P.Id, Cursor = Cursors.Arrow,
                BorderBrush = (Brush)FindResource("HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1),
                Background = sel ? (Brush)FindResource("SelDim") : Brushes.Transparent,
                Opacity = r.Hidden ? 0.55 : 1
            };
            // The selected row gets a 3-pixel left edge on top of its tinted background.
            if (sel) border.BorderThickness = new Thickness(3, 0, 0, 1);
            if (sel) border.BorderBrush = (Brush)FindResource("HnSelEdge");
            // The hover tint is skipped for the selected row; the handlers read _selId when the
            // event fires, not when the row was built.
            border.MouseEnter += delegate { if (r.P.Id != _selId) border.Background = RowHover; };
            border.MouseLeave += delegate { if (r.P.Id != _selId) border.Background = Brushes.Transparent; };
            // One click selects and repaints the list and card, which replaces this Border; a
            // double click opens the project.
            border.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
            {
                _selId = r.P.Id;
                if (e.ClickCount >= 2) OpenSelected();
                else { PaintRows(); PaintCard(); }
            };
            border.ContextMenu = RowMenu(r);
            return border;
        }

        /// <summary>
        /// Example: with a pending question from BOQ, it reads "Opens P-101, then BOQ."
        /// </summary>
        private string OpenTip(SuitePalette.JobRow r)
        {
            string s = "Opens " + r.P.Code;
            if (!string.IsNullOrEmpty(_askedBy)) s += ", then " + _askedBy;
            return s + ".";
        }

        /// <summary>The seat's own name reads "you"; any other name is said as People says it.</summary>
        private static string TouchedByText(string label)
        {
            try
            {
                // The seat's label is compared ignoring case; if reading it throws, the name is
                // passed to People.Say as usual.
                string me = Seat.Label ?? "";
                return string.Equals(label, me, StringComparison.OrdinalIgnoreCase) ? "you" : People.Say(label);
            }
            catch { return People.Say(label); }
        }

        private ContextMenu RowMenu(SuitePalette.JobRow r)
        {
            ContextMenu cm = new ContextMenu();
            // Disabled for the current project and for a missing file.
            MenuItem open = new MenuItem { Header = r.Current ? "Open (it is current)" : "Open", IsEnabled = !r.Current && !r.Missing };
            open.Click += delegate { _selId = r.P.Id; OpenSelected(); };
            cm.Items.Add(open);
            cm.Items.Add(new Separator());
            MenuItem hide = new MenuItem { Header = r.Hidden ? "Put Back on the List" : "Take Off the List" };
            // Hide_Click acts on Selected(), so the row is selected first; its sender and
            // arguments go unused.
            hide.Click += delegate { _selId = r.P.Id; Hide_Click(null, null); };
            cm.Items.Add(hide);
            try { DarkMenu.Apply(cm, this); } catch { /* the default menu still opens */ }
            return cm;
        }

        // --- The card -----------------------------------------------------------------
        private void PaintCard()
        {
            // With no selection every field clears, the actions and doors hide, and the take-over
            // and who's-on panels collapse.
            SuitePalette.JobRow r = Selected();
            Doors.Children.Clear();
            if (r == null)
            {
                CardDot.Background = (Brush)FindResource("HnInkOff");
                CardCode.Text = "—"; CardName.Text = "";
                CardState.Text = "Pick a project on the left.";
                CardVerdict.Text = "";
                FClient.Text = FStatus.Text = FStage.Text = FFile.Text = FTouched.Text = "";
                AOpen.Visibility = ACloseJob.Visibility = ABringIn.Visibility = Visibility.Collapsed;
                AHint.Text = "";
                DoorsHead.Visibility = Visibility.Collapsed;
                AHide.IsEnabled = ADel.IsEnabled = false;
                PaintTakeOvers(null);
                PaintOnNow(null);
                return;
            }

            CardDot.Background = HealthBrush(r);
            CardCode.Text = r.P.Code;
            CardCode.Foreground = r.Current ? Lit : White;
            CardName.Text = string.IsNullOrWhiteSpace(r.P.Name) ? "" : r.P.Name;
            // Example: "not open · off the list · open on Sam".
            CardState.Text = (r.Current ? "the current project" : "not open")
                + (r.Hidden ? " · off the list" : "")
                + (r.Held ? " · open on " + r.HeldBy : "");

            // The verdict colour follows the same health codes as the dot; unknown codes read as
            // unchecked.
            if (r.Health == "ok") { CardVerdict.Text = "● Ready to Issue"; CardVerdict.Foreground = (Brush)FindResource("HnOk"); }
            else if (r.Health == "no") { CardVerdict.Text = "● Not Ready to Issue — " + HealthWords(r); CardVerdict.Foreground = Red; }
            else if (r.Health == "decide") { CardVerdict.Text = "● Decisions Pending — " + HealthWords(r); CardVerdict.Foreground = Amber; }
            else { CardVerdict.Text = "○ Health has not checked this project yet"; CardVerdict.Foreground = (Brush)FindResource("HnInk3"); }

            FClient.Text = string.IsNullOrWhiteSpace(r.P.Client) ? "—" : r.P.Client;
            // A blank status shows as Active, matching Working's treatment of a blank status.
            FStatus.Text = string.IsNullOrWhiteSpace(r.P.Status) ? "Active" : r.P.Status;
            FStage.Text = string.IsNullOrEmpty(r.Stage) ? "not started" : r.Stage;
            FFile.Text = string.IsNullOrEmpty(r.File) ? "no file yet" : r.File + (r.Missing ? " · missing" : "");
            FFile.Foreground = r.Missing ? (Brush)FindResource("HnDelta") : (Brush)FindResource("HnInk2");
            FFile.ToolTip = r.File;
            // The seat's own name reads "you".
            FTouched.Text = string.IsNullOrEmpty(r.TouchedBy) ? "—" : TouchedByText(r.TouchedBy);

            // The current project offers Close and Bring In; any other project offers Open,
            // disabled while its file is missing.
            if (r.Current)
            {
                AOpen.Visibility = Visibility.Collapsed;
                ACloseJob.Visibility = Visibility.Visible;
                ABringIn.Visibility = Visibility.Visible;
                AHint.Text = "No project loaded afterwards; the Projects button reads No Project. Nothing is deleted.";
            }
            else
            {
                AOpen.Visibility = Visibility.Visible;
                ACloseJob.Visibility = Visibility.Collapsed;
                ABringIn.Visibility = Visibility.Collapsed;
                AOpen.IsEnabled = !r.Missing;
                // The question's name is appended so the button says what runs after the open.
                AOpenText.Text = "Open " + r.P.Code + (!string.IsNullOrEmpty(_askedBy) ? " · then " + _askedBy : "");
                AOpen.ToolTip = r.Missing ? "The file is not where the library last saw it." : OpenTip(r);
                AHint.Text = r.Missing ? "The file is not where the library last saw it. Load a Project File… to point at it, or take the project off the list."
                           : !string.IsNullOrEmpty(_askedBy) ? _askedBy + " opens on it — what you asked for." : "";
            }

            // Each door opens this project, if needed, and then runs its command.
            DoorsHead.Visibility = Visibility.Visible;
            DoorsHead.Text = r.Current ? "Its Doors" : "Open Straight Into";
            Door(r, "Drawings", r.Drawings + " dwg", "LSDRAWINGS", false);
            Door(r, "Sheets", r.Sheets.ToString(), "LSSHEETS", false);
            Door(r, "Schedules", "Σ", "LSSCHEDULE", false);
            // Health's door is the only one marked red, and only when the code is "no".
            Door(r, "Health", r.Health == "no" ? HealthWords(r) : r.Health == "ok" ? "ready" : r.Health == "decide" ? HealthWords(r) : "—", "LSHEALTH", r.Health == "no");
            Door(r, "Project Info", r.P.Code, "LSPROJECTINFO", false);
            Door(r, "BOQ", RevWords(r.Rev), "LSBOQ", false);
            Door(r, "Codes", r.Items + " item" + (r.Items == 1 ? "" : "s"), "LSCODES", false);

            AHide.IsEnabled = true;
            AHide.Content = r.Hidden ? "Put Back on the List" : "Take Off the List";
            ADel.IsEnabled = true;
            PaintTakeOvers(r);
            PaintOnNow(r);
        }

        /// <summary>
        /// Selects this row and opens through OpenSelectedThen with the door's command; disabled
        /// while the file is missing.
        /// </summary>
        private void Door(SuitePalette.JobRow r, string name, string truth, string command, bool red)
        {
            Button b = new Button
            {
                Content = new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center,
                                          TextTrimming = TextTrimming.CharacterEllipsis },
                Style = (Style)FindResource("Door"), Margin = new Thickness(0, 0, 6, 6), IsEnabled = !r.Missing,
                ToolTip = (r.Current ? "Opens " : "Opens " + r.P.Code + ", then ") + name + "."
            };
            b.Click += delegate { _selId = r.P.Id; OpenSelectedThen(command); };
            Doors.Children.Add(b);
        }

        // --- Actions -----------------------------------------------------------------

        private void HandOver_Click(object sender, RoutedEventArgs e)
        {
            // Needs a current project and the seat PaintNotices captured; otherwise the click does
            // nothing.
            SuitePalette.JobRow r = CurrentRow();
            if (r == null || string.IsNullOrEmpty(_askSeat)) return;
            bool took;
            string said = JobAsk.HandOver(r.P.Id, _askSeat, out took);
            // Refresh keeps this text, because PaintHead writes only into an empty footer.
            Foot.Text = said;
            Refresh();
        }

        /// <summary>
        /// Later offers _laterMinutes, which was set at the last paint: 10 or 5.
        /// </summary>
        private void Later_Click(object sender, RoutedEventArgs e) { Answer("later", _laterMinutes); }
        private void NotNow_Click(object sender, RoutedEventArgs e) { Answer("notnow", 0); }

        /// <summary>Answers the ask with "not now" or "later"; the project stays here either way.</summary>
        private void Answer(string word, int minutes)
        {
            SuitePalette.JobRow r = CurrentRow();
            if (r == null || string.IsNullOrEmpty(_askSeat)) return;
            bool took;
            string said = JobAsk.Answer(r.P.Id, _askSeat, word, minutes, out took);
            Foot.Text = said;
            // The reply is also echoed as a "seat ›" line on the main palette when one is shown.
            try { SuitePalette v = PluginEntry.View; if (v != null) v.SayLine("seat › " + said); }
            catch { }
            Refresh();
        }

        private void GotIt_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the static sentence makes the next paint drop the Got It strip.
            SuitePalette.TookBackSaid = null;
            Refresh();
        }

        private void TakeBack_Click(object sender, RoutedEventArgs e)
        {
            // The result is written to the footer and echoed on the palette, as with the other ask
            // replies.
            string said = JobAskDoor.TakeBackNow();
            Foot.Text = said;
            try { SuitePalette v = PluginEntry.View; if (v != null) v.SayLine("seat › " + said); }
            catch { }
            Refresh();
        }

        /// <summary>Who is on the current project right now.</summary>
        private void PaintOnNow(SuitePalette.JobRow r)
        {
            // Filled only when the selected row is the current project and several seats are
            // enabled. A holder's name is bold, away seats are grey, and older builds show amber.
            int lines = 0;
            try
            {
                OnNowLines.Children.Clear();
                SuitePalette.JobRow cur = CurrentRow();
                if (r != null && cur != null && r.P.Id == cur.P.Id && ManySeats.On)
                {
                    // Uses the code, or the name when the code is empty.
                    OnNowHead.Text = "On " + (string.IsNullOrEmpty(r.P.Code) ? r.P.Name : r.P.Code) + " Now";
                    foreach (WhoIsIn.Row who in WhoIsIn.OnNow(Db.ProjectFileOf(r.P.Id), r.P.Code))
                    {
                        TextBlock t = new TextBlock { FontSize = 10.5, TextTrimming = TextTrimming.CharacterEllipsis,
                            ToolTip = who.ToString(), Margin = new Thickness(0, 1, 0, 1) };
                        t.Inlines.Add(new Run(who.Name) { Foreground = (Brush)FindResource(who.Away ? "HnInk3" : "HnInk"),
                            FontWeight = who.Holds ? FontWeights.SemiBold : FontWeights.Normal });
                        t.Inlines.Add(new Run("  " + who.Doing + (who.Where.Length > 0 ? " · " + who.Where : ""))
                            { Foreground = (Brush)FindResource("HnInk2") });
                        t.Inlines.Add(new Run("  " + who.Build + (who.When.Length > 0 ? " · " + who.When : ""))
                            { Foreground = (Brush)FindResource(who.OlderBuild ? "HnAmber" : "HnInk3") });
                        OnNowLines.Children.Add(t);
                        lines++;
                    }
                }
            }
            catch { lines = 0; }
            OnNow.Visibility = lines > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>The project changed hands before: up to three lines of the take-over log stay
        /// visible on this project's card.</summary>
        private void PaintTakeOvers(SuitePalette.JobRow r)
        {
            // At most three lines show; blank lines are skipped and do not count toward the three.
            int lines = 0;
            try
            {
                TakeOverLines.Children.Clear();
                List<string> log = r == null ? null : ProjectClaim.TakeOverLog(r.P.Id);
                if (log != null) foreach (string line in log)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    TakeOverLines.Children.Add(new TextBlock { Text = line, FontSize = 10.5,
                        Foreground = (Brush)FindResource("HnInk2"), TextWrapping = TextWrapping.Wrap,
                        MaxHeight = 30, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = line });
                    if (++lines >= 3) break;
                }
            }
            catch { lines = 0; }
            TakeOvers.Visibility = lines > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Carries the pending command, so an open on a question's behalf runs it.
        /// </summary>
        private void OpenSelected()
        {
            OpenSelectedThen(_resume);
        }

        /// <summary>
        /// Opens the selected project, then the command: the palette receives both for another
        /// project, and the current project gets the command sent straight to AutoCAD.
        /// </summary>
        private void OpenSelectedThen(string command)
        {
            SuitePalette.JobRow r = Selected();
            if (r == null) { PaintRows(); PaintCard(); return; }
            // A missing file only blocks other projects; the current one can still run a command.
            if (r.Missing && !r.Current)
            {
                WpfMessageBox.Show("The file of " + r.P.Code + " is not where the library last saw it:\n\n" + r.File
                    + "\n\nLoad a Project File… to point at it, or take the project off the list.",
                    "Projects", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // On a question's behalf, the window opens the project and closes.
            bool viaBox = !string.IsNullOrEmpty(command) && !string.IsNullOrEmpty(_askedBy);
            try
            {
                // The current project is passed again with nulls, and its command is then queued
                // directly below.
                if (r.Current)
                {
                    _v.OpenJobThen(null, null);
                }
                else _v.OpenJobThen(r.P, command);
                if (r.Current && !string.IsNullOrEmpty(command))
                {
                    Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    // Sent only with an active document and when QueuedCommand.Marked() is true;
                    // otherwise a warning shows and the command is dropped. Two Ctrl+C characters
                    // cancel any running command, and "_." asks for the global, built-in command
                    // name.
                    if (doc != null && QueuedCommand.Marked()) doc.SendStringToExecute("\x03\x03_." + command + " ", true, false, false);
                    else { Say(command + " needs a drawing open.", "warn"); command = null; }
                }
            }
            catch (System.Exception e) { Say(e.Message, "warn"); return; }

            // The question is spent once the open succeeds.
            _askedBy = null;
            _resume = null;
            if (viaBox) { try { Close(); } catch { } return; }
            // If the current project was opened without a command, no line is written and the old
            // footer stays.
            if (!r.Current) Say("Opened " + r.P.Code + " · it is the current project", "ok");
            else if (!string.IsNullOrEmpty(command)) Say(r.P.Code + " is current · " + command + " opened on it", "ok");
            Refresh();
        }

        private void Open_Click(object sender, RoutedEventArgs e) { OpenSelected(); }

        private void Hide_Click(object sender, RoutedEventArgs e)
        {
            SuitePalette.JobRow r = Selected();
            if (r == null) return;
            try
            {
                // Toggles the row's hidden flag through the palette; nothing is deleted either
                // way.
                if (r.Hidden) { _v.UnhideJob(r.P); Say(r.P.Code + " is back on the list", "ok"); }
                else { _v.HideJob(r.P); Say(r.P.Code + " taken off the list · nothing deleted · Hidden shows it", "ok"); }
            }
            catch (System.Exception ex) { Say(ex.Message, "warn"); }
            Refresh();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            SuitePalette.JobRow r = Selected();
            if (r == null) return;
            // Read before DeleteJob, which may hide the project instead of deleting it.
            bool wasHidden = r.Hidden;
            try
            {
                // The window is passed as owner for whatever the palette shows. A false result
                // means nothing was deleted, so the fresh rows are checked to see whether the
                // project was hidden instead.
                if (_v.DeleteJob(r.P, this))
                {
                    // Gone from this library; nothing on disk was touched.
                    Say(r.P.Code + " deleted · its DWG files were not touched", "ok");
                }
                else
                {
                    // The library may have hidden it instead; say which.
                    bool hiddenNow = false;
                    // Scans freshly read rows; if the id appears more than once, the last match
                    // decides.
                    try { foreach (SuitePalette.JobRow x in _v.JobRows()) if (x.P.Id == r.P.Id) hiddenNow = x.Hidden; }
                    catch { }
                    Say(hiddenNow && !wasHidden ? r.P.Code + " taken off the list · nothing deleted"
                                                : "Nothing deleted", null);
                }
            }
            catch (System.Exception ex) { Say(ex.Message, "warn"); }
            Refresh();
        }

        private void BringIn_Click(object sender, RoutedEventArgs e)
        {
            SuitePalette.JobRow r = CurrentRow();
            if (r == null) return;
            // A project already open for reading refuses this; say so in the suite's own words.
            if (Db.ReadingJob) { Say(Db.ReadingRefusal, "warn"); return; }
            try
            {
                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Bring In From Another Project",
                    Filter = Brand.Product + " project (*.ls;*.lsproj)|*.ls;*.lsproj"
                };
                try
                {
                    string op = Db.ProjectFileOf(r.P.Id);
                    // The dialog opens in the current project's folder; if that cannot be worked
                    // out, it uses its default folder.
                    if (!string.IsNullOrEmpty(op)) dlg.InitialDirectory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(op));
                }
                catch { }
                // Cancelling returns from inside the try, so no repaint follows.
                if (dlg.ShowDialog(this) != true) return;
                BringInWindow w = new BringInWindow(dlg.FileName) { Owner = this };
                w.ShowDialog();
                // Took reports whether the bring-in window brought anything in. If AfterBringIn
                // fails, that is only logged, so the footer still reports success.
                if (w.Took)
                {
                    Say("Brought items in · your library was not touched", "ok");
                    try { _v.AfterBringIn(); }
                    catch (System.Exception ex) { Fault.Note("JobsWindow.BringIn — the windows were not refreshed", ex); }
                }
            }
            catch (System.Exception ex) { Say(ex.Message, "warn"); }
            Refresh();
        }

        private void CloseJob_Click(object sender, RoutedEventArgs e)
        {
            SuitePalette.JobRow r = CurrentRow();
            // r is read before closing, so the message can still name the project's code.
            try { _v.CloseJob(); Say((r != null ? r.P.Code + " closed" : "Closed") + " · no project is open · nothing deleted", "ok"); }
            catch (System.Exception ex) { Say(ex.Message, "warn"); }
            Refresh();
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            // The current row is captured before creating, so the success line shows only when the
            // current project actually changed.
            SuitePalette.JobRow was = CurrentRow();
            try { _v.NewProject(); }
            catch (System.Exception ex) { Say(ex.Message, "warn"); }
            // Cleared so Refresh selects the new current project.
            _selId = null;
            Refresh();
            SuitePalette.JobRow now = CurrentRow();
            if (now != null && (was == null || was.P.Id != now.P.Id)) Say("Created " + now.P.Code + " · it is the current project", "ok");
        }

        private void Load_Click(object sender, RoutedEventArgs e)
        {
            SuitePalette.JobRow was = CurrentRow();
            try { _v.LoadProjectFile(); }
            catch (System.Exception ex) { Say(ex.Message, "warn"); }
            _selId = null;
            Refresh();
            SuitePalette.JobRow now = CurrentRow();
            // Same rule as New_Click: a message only when a different project became current.
            if (now != null && (was == null || was.P.Id != now.P.Id)) Say("Loaded " + now.P.Code + " from its file · it is the current project", "ok");
        }

        private void AskJob_Click(object sender, RoutedEventArgs e)
        {
            string said = JobAskDoor.AskNow();
            Foot.Text = said;
            try { SuitePalette v = PluginEntry.View; if (v != null) v.SayLine("seat › " + said); }
            catch { }
            // The footer text survives the repaint, as with the other ask buttons.
            Refresh();
        }

        private void Take_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SuitePalette.JobRow r = CurrentRow();
                // A reading exists only when the current project is held elsewhere; then the user
                // must confirm the take-over.
                JobAskDoor.Reading wasAsking = r != null && r.Held ? JobAskDoor.Now() : null;
                // Somebody holds it: ask before taking it over.
                if (wasAsking != null && !TakeAsked(wasAsking)) return;
                // Held projects are taken over; otherwise the click acknowledges the took-over
                // note (the Got It case).
                if (r != null && r.Held) ProjectClaim.Take(r.P.Id);
                else ProjectClaim.Acknowledge();
            }
            catch (System.Exception ex) { Say(ex.Message, "warn"); }
            Refresh();
        }

        private bool TakeAsked(JobAskDoor.Reading r)
        {
            // Returns true only when the user confirms; Not Now or closing the dialog returns
            // false.
            AskWindow w = new AskWindow(this, "Take " + (string.IsNullOrEmpty(r.Code) ? "the Project" : r.Code)
                + " Over?", null, "Take It Over");
            w.Stay.Content = "Not Now";
            w.Para(JobAskDoor.TakeQuestion(r));
            return w.ShowDialog() == true;
        }

        /// <summary>Open the project the open drawing belongs to, or switch to the project it is
        /// stamped for. After a box's question this opens the project and closes the window.</summary>
        private void Switch_Click(object sender, RoutedEventArgs e)
        {
            // Closes after opening only for a stamped project with both a pending command and a
            // question.
            bool viaBox = _openStamped != null && !string.IsNullOrEmpty(_resume) && !string.IsNullOrEmpty(_askedBy);
            try
            {
                // Without a stamped project, the palette's own wrong-job switch runs.
                if (_openStamped != null) _v.OpenJobThen(_openStamped, _resume);
                else _v.WrongJobSwitch_Click(null, null);
            }
            catch (System.Exception ex) { Say(ex.Message, "warn"); }
            _askedBy = null;
            _resume = null;
            if (viaBox) { try { Close(); } catch { } return; }
            Refresh();
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // The palette's wrong-job Add handler runs, then the window repaints to match.
            try { _v.WrongJobAdd_Click(null, null); }
            catch (System.Exception ex) { Say(ex.Message, "warn"); }
            Refresh();
        }

        /// <summary>
        /// Both handlers skip while _loading is true, so InitializeComponent's initial values do
        /// not paint an empty list.
        /// </summary>
        private void Find_Changed(object sender, TextChangedEventArgs e) { if (!_loading) PaintRows(); }
        private void Filter_Changed(object sender, RoutedEventArgs e) { if (!_loading) PaintRows(); }
        /// <summary>
        /// Closing fires the Closed handler, which clears _open.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }
    }
}
