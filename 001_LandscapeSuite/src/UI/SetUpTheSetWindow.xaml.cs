/*
 * Hosts the set-up window and its shared helpers. Open keeps the window in _open, and both Open
 * and Go send the sheet, cuts and title-block pages to windows of their own. The constructor loads
 * the context, records the Sig baselines and installs the close guard, which asks about
 * ChangedParts and saves through SaveAllPages. Render clears both hosts, builds the current page
 * and calls Idle for the footer and the primary button. Edited and JobStillHere limit key-plan
 * writes to the project the window was opened for.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    // Set Up the Set: the sheet and its scale, the cuts over the site, and the numbers. One
    // window per project; the pages that have windows of their own open those instead.
    public partial class SetUpTheSetWindow : Window
    {
        /// <summary>
        /// Page numbers used by Open, Go and Render. The constructor and Go clamp them to 0 to 3.
        /// </summary>
        public const int PageSheet = 0;
        public const int PageCuts = 1;
        public const int PageNumbers = 2;
        public const int PageTitleBlock = 3;

        /// <summary>
        /// The window Open last made. It is cleared when that window closes, or by CloseOpen.
        /// </summary>
        private static SetUpTheSetWindow _open;
        private readonly Project _p;
        /// <summary>
        /// Called by Raise after a change. Open may replace it when the window is reused.
        /// </summary>
        private Action _changed;
        private int _page;
        /// <summary>
        /// The sheet-set context for the project, built in Load; _k is its key plan.
        /// </summary>
        private SheetSet.Ctx _ctx;
        private SheetSet.KeyPlan _k;
        /// <summary>
        /// The close guard made in the constructor. CloseOpen releases it before closing.
        /// </summary>
        private CloseGuard _guard;

        public SetUpTheSetWindow(Project p, int page, Action onChanged)
        {
            InitializeComponent();
            Hn.FitScreen(this);
            _p = p;
            _changed = onChanged;
            _page = Math.Max(0, Math.Min(3, page));
            JobCode.Text = p == null ? "" : p.Code;
            Title = "Set Up the Set — " + (p == null ? "" : p.Code);
            Load();
            // Load must run first, because Sig and SigParts read _ctx. With no project, they give
            // an empty string and an empty map.
            _sigSaved = Sig();
            _partsSaved = SigParts();                            // the baselines the dirty check reads against
            // The close guard asks about the changed parts and saves them when told to.
            _guard = Hn.GuardClose(this, "Set Up the Set", ChangedParts, SaveAllPages, null);
            Render();
        }

        private bool SaveAllPages()
        {
            // Only the Numbers page has unsaved state. Returning true tells the guard the window
            // may close; false means the save left it dirty.
            if (Dirty()) SaveNumbers();
            return !Dirty();
        }

        private void Load()
        {
            if (_p == null) return;
            // A failure to settle the job is logged, and loading goes on.
            try { SheetSet.SettleJob(_p); } catch (Exception ex) { Fault.Note("SetUpTheSetWindow.Load — settle", ex); }
            _dwgs = Db.GetProjectDrawings(_p.Id);
            _ctx = SheetSet.CtxFor(_p, Db.GetSheets(_p.Id), _dwgs);
            _k = _ctx.Kp;
            // Only for a convention not yet saved: records whether an office standard exists.
            if (_ctx.Nm != null && !_ctx.Nm.Saved) _fromOffice = SheetSet.LoadOffice() != null;
            try
            {
                // The latest full revision gives _lastRev; a failure leaves it empty.
                ProjectRevision rev = Db.LatestFull(Db.GetRevisions(_p.Id));
                _lastRev = rev == null ? "" : rev.Rev ?? "";
            }
            catch (Exception ex) { Fault.Note("SetUpTheSetWindow.Load — revisions", ex); }
        }

        private void ReloadSheets()
        {
            if (_p == null) return;
            // Reloads the drawings, the sheets and the drawing categories. The naming and the key
            // plan in _ctx stay as they are.
            _dwgs = Db.GetProjectDrawings(_p.Id);
            _ctx.Sheets = Db.GetSheets(_p.Id);
            _ctx.DwgCat = SheetSet.DrawingCats(_dwgs);
        }

        private void Go(int page)
        {
            // As in Open, the sheet, cuts and title-block pages open their own windows, and this
            // one stays on its page.
            if (page == PageSheet && _p != null) { NumbersRulesWindow.Open(_p, "paper", _changed); return; }
            if (page == PageCuts && _p != null) { SiteCutWindow.Open(_p, _changed); return; }
            if (page == PageTitleBlock && _p != null) { TeachBlockWindow.Open(_p); return; }
            page = Math.Max(0, Math.Min(3, page));
            // Going to the current page does nothing. Otherwise the part menu closes before the
            // page changes.
            if (page == _page) return;
            CloseMenu();
            _page = page;
            Render();
        }

        /// <summary>
        /// Projects are matched by Id.
        /// </summary>
        public static bool IsOpenFor(Project p) { return p != null && _open != null && _open._p != null && _open._p.Id == p.Id; }

        public static SetUpTheSetWindow Open(Project p, int page, Action onChanged)
        {
            if (p == null) return null;
            // The sheet, the cuts and the title block each have a window of their own.
            if (page == PageSheet) { NumbersRulesWindow.Open(p, "paper", onChanged); return null; }
            if (page == PageCuts) { SiteCutWindow.Open(p, onChanged); return null; }
            if (page == PageTitleBlock) { TeachBlockWindow.Open(p); return null; }
            // A window already open for this project is reused: restored if minimised, moved to
            // the page and brought forward. Any failure falls through to making a new window.
            if (IsOpenFor(p))
            {
                try
                {
                    if (onChanged != null) _open._changed = onChanged;
                    if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal;
                    _open.Go(page);      // lands on the page asked for
                    _open.Activate();
                    return _open;
                }
                catch { }
            }
            // A window for a different project is closed before the new one opens; errors from
            // that are ignored.
            if (_open != null) { try { _open.Close(); } catch { } }
            var w = new SetUpTheSetWindow(p, page, onChanged);
            // The AutoCAD main window becomes the owner. If that fails, the window is shown
            // without an owner.
            try { new System.Windows.Interop.WindowInteropHelper(w).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; } catch { }
            _open = w;
            // Clears _open only if it still points at this window and not at a newer one.
            w.Closed += (o, e) => { if (ReferenceEquals(_open, w)) _open = null; };
            w.Show();
            return w;
        }

        public static void OpenForCurrent(int page)
        {
            var p = Db.GetCurrentProject();
            if (p == null)
            {
                MessageBox.Show("No project is selected. Pick or create one first.", "Set Up the Set",
                                MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            Open(p, page, null);
        }

        /// <summary>Closes the open window without asking, releasing its close guard.</summary>
        public static bool CloseOpen()
        {
            // _open is cleared before closing, so IsOpenFor stops matching at once.
            SetUpTheSetWindow w = _open;
            _open = null;
            if (w == null) return false;
            try
            {
                if (w._guard != null) w._guard.Release();
                w.Close();
            }
            catch { }
            return true;
        }

        private void Render()
        {
            ToolLeft.Children.Clear();
            // The tool label reads "The Numbers" on every page except the title block.
            ToolLeft.Children.Add(new TextBlock { Text = _page == PageTitleBlock ? "The Title Block" : "The Numbers",
                FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) });
            // With no key plan, the count is 0 and CutSizeM gives 0 × 0.
            int cuts = _k != null ? SheetSet.CutCount(_k) : 0;
            double[] size = CutSizeM();
            // For example, 12 cuts of 380 × 260 m give "12 cuts · one cut = 380 × 260 m of site".
            Summary.Text = cuts + " cut" + (cuts == 1 ? "" : "s") + " · one cut = " + size[0].ToString("0") + " × " + size[1].ToString("0") + " m of site";
            LeftHost.Children.Clear();
            RightHost.Children.Clear();
            // With no project, the hosts hold only a hint and Idle is not called.
            if (_p == null) { LeftHost.Children.Add(Hn.Hint(this, "No project is open.")); return; }
            if (_page == PageSheet) RenderSheet();
            else if (_page == PageCuts) RenderCuts();
            else RenderNumbers();
            Idle();
        }

        private void Idle()
        {
            // The button starts enabled on every render; IdleNumbers may disable it.
            PrimaryBtn.IsEnabled = true;
            if (_page == PageSheet)
            {
                PrimaryBtn.Content = "The Cuts ▸";
                PrimaryBtn.ToolTip = "The next page: the cuts, laid on the site at this sheet and scale.";
                double[] size = CutSizeM();
                // For example, A1 at 1:500 gives "A1 · its frame 760 × 520 mm · 1:500 → one cut is
                // 380 × 260 m of site".
                Foot("ok", (PaperIndex() >= 0 ? _k.Paper : "A sheet of your own") + " · its frame " + _k.FrameW.ToString("0") + " × " + _k.FrameH.ToString("0")
                    + " mm · 1:" + _k.Scale.ToString("0") + " → one cut is " + size[0].ToString("0") + " × " + size[1].ToString("0") + " m of site");
                return;
            }
            if (_page == PageCuts) { IdleCuts(); return; }
            IdleNumbers();
        }

        private void Foot(string tone, string text)
        {
            FootLine.Text = text;
            // "ok" is green and "amber" is amber; any other tone, such as "bad", uses the HnDelta
            // brush.
            FootDot.Fill = Hn.Br(this, tone == "ok" ? "HnOk" : tone == "amber" ? "HnAmber" : "HnDelta");
        }

        private void Primary_Click(object sender, RoutedEventArgs e)
        {
            // The primary button moves from Sheet to Cuts, draws the frames on Cuts, and saves on
            // Numbers.
            if (_page == PageSheet) { Go(PageCuts); return; }
            if (_page == PageCuts) { DrawFrames(); return; }
            SaveNumbers();
        }

        private void Raise()
        {
            // The callback is read once into a local, and a failure inside it is logged so it
            // cannot break the window.
            Action changed = _changed;
            if (changed == null) return;
            try { changed(); }
            catch (Exception ex) { Fault.Note("SetUpTheSetWindow.Changed", ex); }
        }

        // A write only goes to the project this window was opened for.
        private bool JobStillHere()
        {
            // Compared by Id, ordinally. With no current project, or a different one, the footer
            // says nothing was saved and the caller stops.
            Project current = Db.GetCurrentProject();
            if (current != null && _p != null && string.Equals(current.Id, _p.Id, StringComparison.Ordinal)) return true;
            Foot("bad", "The project changed under this window · nothing saved; open it again from Sheets");
            return false;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // The part menu closes before the window does.
            CloseMenu();
            base.OnClosing(e);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Hn.CloseQuietly(this);
        }

        // One cut in metres of site: the frame at the scale.
        private double[] CutSizeM()
        {
            // Frame mm times the scale denominator, divided by 1000, gives metres: 760 mm at 1:500
            // is 380 m.
            if (_k != null) return new[] { _k.FrameW * _k.Scale / 1000.0, _k.FrameH * _k.Scale / 1000.0 };
            return new double[2];
        }

        private int PaperIndex()
        {
            // A paper matches when its name matches, ignoring case, and both frame sizes are
            // within 0.5 mm of the table; otherwise the result is -1.
            for (int i = 0; i < Papers.Length; i++)
            {
                if (string.Equals(_k.Paper, Papers[i], StringComparison.OrdinalIgnoreCase)
                    && Math.Abs(_k.FrameW - PaperFrames[i][0]) < 0.5 && Math.Abs(_k.FrameH - PaperFrames[i][1]) < 0.5) return i;
            }
            return -1;
        }

        // A change to the key plan: saved, and the frames in the drawing marked out of date.
        private void Edited(string what)
        {
            // Nothing is written if the project has changed. Otherwise the key plan is saved, then
            // the stale flag records what changed (a default text when null), then the page
            // renders and listeners are told. A failure to set the flag is only logged.
            if (!JobStillHere()) return;
            SheetSet.SaveKeyPlan(_k);
            try { Db.SetSetting(StaleKey, what ?? "the plan changed"); }
            catch (Exception ex) { Fault.Note("SetUpTheSetWindow stale", ex); }
            Render();
            Raise();
        }

        private TextBlock Dim(string t)
        {
            // A grey Consolas label for units and signs beside cells.
            return new TextBlock { Text = t, FontSize = 10.5, FontFamily = new FontFamily("Consolas"),
                Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center };
        }

        private TextBlock Dim(string t, double width)
        {
            // A grey label in the default font, trimmed with an ellipsis. A positive width fixes
            // its width and docks it left.
            TextBlock tb = new TextBlock { Text = t, FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"),
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            if (width > 0)
            {
                tb.Width = width;
                DockPanel.SetDock(tb, Dock.Left);
            }
            return tb;
        }

        private TextBlock Mono(string t, string brush)
        {
            return new TextBlock { Text = t, FontFamily = new FontFamily("Consolas"), FontSize = 11, Foreground = Hn.Br(this, brush),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        }

        internal static bool CellNum(string v, out double d)
        {
            // Trims, turns a comma into a point and parses with the invariant culture, so "12,5"
            // gives 12.5. Null or empty input fails.
            return double.TryParse((v ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }

        // A plain text cell.
        private TextBox Cell(string text, double width)
        {
            // A text cell with no commit; callers read it or handle TextChanged themselves.
            return new TextBox { Text = text ?? "", Width = width, Height = 22, FontSize = 11, FontFamily = new FontFamily("Consolas"),
                VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(4, 0, 4, 0),
                Background = Hn.Br(this, "HnSunken"), BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 6, 0), Foreground = Hn.Br(this, "HnInk") };
        }

        // A number cell that commits on Enter or on leaving it; the commit returns why it refused,
        // and a refused value goes back to what it was. Escape puts the old value back.
        private TextBox Cell(string text, double width, Func<string, string> commit)
        {
            TextBox box = new TextBox { Text = text ?? "", Width = width, Height = 22, FontSize = 11, FontFamily = new FontFamily("Consolas"),
                VerticalContentAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right, Padding = new Thickness(4, 0, 4, 0),
                Background = Hn.Br(this, "HnSunken"), BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1),
                Foreground = Hn.Br(this, "HnInk"), Margin = new Thickness(2, 0, 2, 0) };
            // was holds the last accepted text. take commits only when the box is editable and its
            // text differs from was.
            string was = text ?? "";
            Action take = () =>
            {
                if (box.IsReadOnly || box.Text == was) return;
                string refused = commit(box.Text);
                // A refusal puts the last accepted text back and shows the reason with the old
                // value, for example "Rows are 1 to 59. Back to 4.".
                if (refused != null)
                {
                    box.Text = was;
                    Foot("bad", refused + " Back to " + was + ".");
                    return;
                }
                was = box.Text;
            };
            box.KeyDown += (o, e) =>
            {
                if (e.Key == Key.Return) { e.Handled = true; take(); }
                // Escape restores the last accepted text without committing; Enter commits.
                if (e.Key == Key.Escape) { e.Handled = true; box.Text = was; }
            };
            // Leaving the cell also commits, so tabbing out of an edited cell applies the change.
            box.LostFocus += (o, e) => take();
            return box;
        }

        private UIElement Switch(bool on, Action toggle)
        {
            // A pill switch drawn from its state at build time. Clicking calls toggle, and the
            // toggles shown here render again to show the new state.
            Border track = new Border { Width = 34, Height = 16, CornerRadius = new CornerRadius(8) };
            track.Background = on ? Hn.Br(this, "HnSelEdge") : new SolidColorBrush(Color.FromRgb(74, 74, 74));
            track.Cursor = Cursors.Hand;
            track.VerticalAlignment = VerticalAlignment.Center;
            track.Child = new Ellipse { Width = 12, Height = 12, Fill = Brushes.White,
                HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left, Margin = new Thickness(2) };
            track.MouseLeftButtonUp += (o, e) => toggle();
            return track;
        }

        private UIElement Head(string t, UIElement right)
        {
            // The title is docked left, and the right element, or an empty Border, fills the rest
            // of the row.
            DockPanel row = new DockPanel { Height = 22, Margin = new Thickness(0, 4, 0, 3), LastChildFill = true };
            TextBlock title = new TextBlock { Text = t, FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = Hn.Br(this, "HnInk2"), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(title, Dock.Left);
            row.Children.Add(title);
            if (right != null)
            {
                FrameworkElement fe = right as FrameworkElement;
                if (fe != null)
                {
                    fe.HorizontalAlignment = HorizontalAlignment.Right;
                    fe.VerticalAlignment = VerticalAlignment.Center;
                }
                row.Children.Add(right);
            }
            else row.Children.Add(new Border());
            return row;
        }

        private StackPanel Card()
        {
            return new StackPanel();
        }

        private Border Wrap(UIElement inner)
        {
            return new Border { Child = inner, BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1),
                Background = Hn.Br(this, "HnShot"), Margin = new Thickness(0, 0, 0, 8) };
        }
    }
}
