/*
 * Builds a fixed-size dialog that plans, then makes, new sheet drawings in the project's Sheets
 * folder, either one file per sheet or one file per plan category. The constructor loads the
 * project's drawings and sheet context, then Replan asks SheetMakerPlan for rows, splits them into
 * rows to make and rows that already have a file, names the new files and layouts, and calls Paint
 * to rebuild the view. Switching mode or pressing Make Another Anyway runs Replan again. Go checks
 * what blocks the act, sets _making and queues GoNow on the dispatcher. GoBuild makes the files,
 * repoints matching sheet records and fills Made and MadeRows for the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Gives every sheet of a plan its own file in Sheets. The window shows what
    /// would be made and what already has a file, then makes the new files from
    /// the sheet template (`sheet_dwt`) and points the Set's sheets at them.
    /// Nothing is drawn in the work files. A piece whose own layout is not in
    /// Sheets stops the act before anything is made, and a work file still held
    /// open is named instead of guessed at.
    /// </summary>
    public sealed class MakeTheirFilesWindow : Window
    {
        /// <summary>
        /// The window cannot be resized, so at most three 220-wide preview cards plus the overflow
        /// note must fit in this width.
        /// </summary>
        public const int W = 760;
        public const int H = 480;

        // the hand-off with SheetsArea / PlanViewsArea
        internal static string AskedPlan;
        internal static List<int> AskedCuts;

        /// <summary>
        /// The hand-off with SheetsArea and PlanViewsArea: point the window at the
        /// plan of the work file just opened.
        /// </summary>
        internal static void AskFor(string workPath)
        {
            // Both are cleared first, so a failed lookup or an early return leaves no plan from an
            // earlier call.
            AskedPlan = null;
            AskedCuts = null;
            try
            {
                Project p = Db.GetCurrentProject();
                if (p == null || string.IsNullOrEmpty(workPath)) return;
                // The drawing is matched with XrefPaths.SamePath rather than plain string
                // equality. When nothing matches, a null category goes to PlanOf.
                var dwg = Db.GetProjectDrawings(p.Id)
                    .FirstOrDefault(x => XrefPaths.SamePath(x.Path, workPath));
                SheetSet.Cats cats = SheetSet.LoadCats();
                // If the categories failed to load, the predicate treats every category as not a
                // cut.
                AskedPlan = MakeFiles.PlanOf(dwg != null ? dwg.Category : null,
                    c => cats != null && cats.IsCut(c));
            }
            catch (Exception ex) { Fault.Note("MakeTheirFilesWindow.AskFor", ex); }
        }

        // ---------------------------------------------------------------- the facts

        readonly Project _p;
        /// <summary>
        /// The project's Sheets subfolder: every new file is placed here, and the top line shows it
        /// with a trailing backslash.
        /// </summary>
        readonly string _sheets;
        readonly SheetSet.Ctx _ctx;
        readonly List<ProjectDrawing> _dwgs;

        /// <summary>
        /// The plan category being made. When the caller passes none, it is the first cut category
        /// in the Set's order, falling back to Softscape. For example, with an order of Hardscape,
        /// Softscape where only Softscape is a cut, it becomes Softscape.
        /// </summary>
        readonly string _cat;
        /// <summary>
        /// Cut indices limited to frames that exist. A null or empty request means every frame.
        /// </summary>
        readonly List<int> _cuts;
        /// <summary>
        /// "category" means one file per plan; any other value is treated as one file per sheet. It
        /// is saved through SheetMakerPlan.SetMode when the segment changes.
        /// </summary>
        string _mode;
        /// <summary>
        /// Set by Make Another Anyway and passed to MakeFiles.Split. Nothing resets it while the
        /// window is open.
        /// </summary>
        bool _anyway;
        /// <summary>
        /// Counts in-Set rows whose own path is named but missing on disk. The count is shown ahead
        /// of the footer text.
        /// </summary>
        int _notFound;
        /// <summary>
        /// True from the start of making until the build ends or fails. While it is set, Closing is
        /// refused and a second Go returns at once.
        /// </summary>
        bool _making;
        /// <summary>The file names already taken, each replaced by a free name.</summary>
        List<string> _freeNamed = new List<string>();

        /// <summary>The cuts drawn again under a new name (their own sheet is serving a layout).</summary>
        HashSet<int> _copies = new HashSet<int>();

        /// <summary>What will be made.</summary>
        List<SheetMakerPlan.Row> _go = new List<SheetMakerPlan.Row>();
        /// <summary>What already has a file, said instead of made.</summary>
        List<SheetMakerPlan.Row> _have = new List<SheetMakerPlan.Row>();

        readonly StackPanel _body = new StackPanel();
        readonly TextBlock _foot = new TextBlock();
        Button _make;
        Button _cancel;

        /// <summary>What got made — read by the caller to point ProjectSheet rows at the new paths.</summary>
        public Drawing.SheetFileMake.Result Made;

        public MakeTheirFilesWindow(ResourceDictionary kit, Project p, string projectFolder, string plan,
                                    List<int> cuts)
        {
            if (kit != null) Resources = kit;
            _p = p;
            _sheets = Path.Combine(projectFolder, "Sheets");
            _dwgs = Db.GetProjectDrawings(p.Id);
            _ctx = SheetSet.CtxFor(p, Db.GetSheets(p.Id), _dwgs);
            _cat = string.IsNullOrEmpty(plan)
                ? _ctx.Cats.Order.FirstOrDefault(c => _ctx.Cats.IsCut(c)) ?? "Softscape" : plan;
            var frames = SheetSet.Frames(_ctx.Kp);
            // Example: cuts {1, 4} against frames 1 to 3 keep only 1. If the filter removes every
            // requested cut, nothing is planned, because the fall-back to all frames applies only
            // when the request itself is null or empty.
            _cuts = cuts != null && cuts.Count > 0
                ? cuts.Where(c => frames.Any(f => f.I == c)).ToList() : frames.Select(f => f.I).ToList();
            _mode = SheetMakerPlan.Mode();

            Title = "Make Their Files · " + _cat;
            Width = W; Height = H;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 11.5;
            Background = Hn.Br(this, "HnWindow");
            Foreground = Hn.Br(this, "HnInk");

            var win = new DockPanel { LastChildFill = true };
            Border foot = new Border
            {
                Height = 34, Background = Hn.Br(this, "HnStatus"),
                BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(8, 0, 8, 0),
            };
            var footDock = new DockPanel { LastChildFill = true };
            // Both buttons must exist before Replan runs, because Paint sets their text, enabled
            // state and visibility.
            _make = Hn.Primary(this, "Make", () => Go());
            _make.MinWidth = 120;
            _cancel = Hn.Btn(this, "Cancel", () => Hn.EndDialog(this, false));
            _cancel.MinWidth = 80;
            _cancel.Margin = new Thickness(0, 0, 6, 0);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            actions.Children.Add(_cancel);
            actions.Children.Add(_make);
            DockPanel.SetDock(actions, Dock.Right);
            footDock.Children.Add(actions);
            _foot.VerticalAlignment = VerticalAlignment.Center;
            _foot.FontSize = 11;
            _foot.Foreground = Hn.Br(this, "HnInk2");
            _foot.TextTrimming = TextTrimming.CharacterEllipsis;
            footDock.Children.Add(_foot);
            foot.Child = footDock;
            DockPanel.SetDock(foot, Dock.Bottom);
            win.Children.Add(foot);

            win.Children.Add(new Border
            {
                Padding = new Thickness(12, 10, 12, 10), Child = _body,
            });
            Content = win;

            // Refusing Closing while _making is true keeps the window open under the queued build.
            Closing += (s, e) => { if (_making) e.Cancel = true; };
            // The first plan and paint happen here, after the footer controls exist.
            Replan();
        }

        /// <summary>Works out what will be made and what already has a file, then paints it.</summary>
        void Replan()
        {
            var rows = SheetMakerPlan.For(_p, _ctx, _cat, _cuts, _mode, _sheets, File.Exists);
            if (_mode != "category")
            {
                // a row outside the Set is not counted as already having a file here.
                foreach (var r in rows) if (!r.InSet && r.Exists) r.Exists = false;
            }
            // Split gets the anyway flag and a test for in-Set rows whose own path is a real sheet
            // file. Its Go and Have lists drive everything that follows.
            var split = MakeFiles.Split(rows,
                r => r.InSet && SafeIsSheet(r.OwnPath), _anyway);
            _go = split.Go;
            _have = split.Have;

            // Lost rows and rows without an own path are left out of the not-found count.
            _notFound = rows.Count(r => r.InSet && !r.Lost && !string.IsNullOrEmpty(r.OwnPath)
                && SheetsHome.FileNotFound(r.OwnPath, File.Exists));

            // the cuts that a sheet's own file is serving stay where they are — the
            // point is to have another copy, not to move the one that works.
            _copies = new HashSet<int>(_go.Where(r => r.InSet && SafeIsSheet(r.OwnPath)).Select(r => r.Cut));

            // names, free of each other and of the disk — by mode, here.
            _freeNamed = new List<string>();
            // Compares names case-insensitively, so two rows whose file names differ only in case
            // still collide and one gets a free name.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The loop runs over a copy of the list; only the rows themselves are changed.
            foreach (var r in _go.ToList())
            {
                if (r.InSet)
                {
                    // In per-plan mode every in-Set row gets the same project-and-category name,
                    // so they share one file. In per-sheet mode the name comes from the sheet's
                    // number and title.
                    r.File = Path.Combine(_sheets, _mode == "category" ? SheetMakerPlan.FileForCategory(_p.Code, _cat)
                        : SheetMakerPlan.FileForSheet(r.Number, r.Title));
                    // With no sheet number, the layout name falls back to the cut index; for
                    // example, cut 3 gives "Cut 3" before cleaning.
                    r.Layout = SheetMakerPlan.Clean(r.Number.Length > 0 ? r.Number : "Cut " + r.Cut);
                }
                // Names are made free only in per-sheet mode. In per-plan mode the rows must keep
                // their one shared name so that FileCount and the grouping in Paint see a single
                // file.
                if (_mode != "category")
                {
                    // FreeName checks both the disk and the names already chosen in this pass, so
                    // two rows with the same number and title get different files.
                    string free = MakeFiles.FreeName(r.File, File.Exists, used);
                    if (!string.Equals(free, r.File, StringComparison.OrdinalIgnoreCase))
                    {
                        // The footer records the taken name, not its replacement.
                        _freeNamed.Add(Path.GetFileName(r.File));
                        r.File = free;
                    }
                    // Unchanged names are added as well, so later rows avoid them.
                    used.Add(r.File);
                }
            }
            Paint();
        }

        /// <summary>True only when the work-file path exists and reads as a sheet.</summary>
        static bool SafeIsSheet(string path)
        {
            // Combines an existence test with DrawingRole.IsSheet on the path.
            return SheetsHome.HasItsOwnFile(path, File.Exists,
                p => Core.DrawingRole.IsSheet(p));
        }

        /// <summary>
        /// Counts distinct files rather than rows; in per-plan mode, three rows sharing one name
        /// count as 1.
        /// </summary>
        int FileCount() { return _go.Select(r => r.File).Distinct(StringComparer.OrdinalIgnoreCase).Count(); }

        void Paint()
        {
            // Each Paint rebuilds the whole body from the current lists, including a new segment
            // control.
            _body.Children.Clear();
            var head = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 10) };
            int mode = _mode == "category" ? 1 : 0;
            var seg = Hn.Seg(this, new[] { "One File per Sheet", "One File per Plan" }, mode,
                k => { _mode = k == 1 ? "category" : "sheet";
                        SheetMakerPlan.SetMode(_mode); Replan(); });
            seg.Width = 280;
            seg.Margin = new Thickness(0);
            DockPanel.SetDock(seg, Dock.Right);
            head.Children.Add(seg);
            int files = FileCount();
            string sheetsFolder = _sheets + "\\";
            head.Children.Add(new TextBlock
            {
                Text = MakeFiles.TopLine(_go.Count, files, sheetsFolder),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            _body.Children.Add(head);

            var file = new StackPanel { Orientation = Orientation.Horizontal, Height = 226 };
            if (_go.Count == 0)
            {
                file.Children.Add(Hn.Hint(this, "Every sheet here already has its own file."));
            }
            // In per-sheet mode each row is its own card. In per-plan mode rows are grouped by
            // file name, so one card stands for one file with several layouts.
            var groups = _mode != "category"
                ? _go.Select(r => new List<SheetMakerPlan.Row> { r }).ToList()
                : _go.GroupBy(r => r.File, StringComparer.OrdinalIgnoreCase).Select(g => g.ToList()).ToList();
            int work = 0;
            // If counting the work files throws, work stays 0 and the work line shows in amber.
            try { work = SheetMakerPlan.WorkFor(_cat, _dwgs, Core.DrawingRole.IsSheet).Count; }
            catch (Exception ex) { Fault.Note("MakeTheirFilesWindow — the work files", ex); }
            // Only the first three groups are drawn as cards; the rest are summed up below them.
            foreach (var g in groups.Take(3))
            {
                var card = new StackPanel { Width = 220, Margin = new Thickness(0, 0, 12, 0) };
                var paper = new Canvas { Width = 218, Height = 154, ClipToBounds = true };
                // The preview draws the cut of the group's first row.
                SheetPaper.Paint(paper, _ctx.Kp, g[0].Cut, false);
                card.Children.Add(new Border
                {
                    Background = Hn.Br(this, "HnStrip"), BorderBrush = Hn.Br(this, "HnEdge"),
                    BorderThickness = new Thickness(1), Child = paper,
                });
                string fname = Path.GetFileName(g[0].File);
                card.Children.Add(new TextBlock
                {
                    Text = fname, FontFamily = new FontFamily("Consolas"), FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 6, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = fname,
                });
                card.Children.Add(new TextBlock
                {
                    Text = g.Count == 1 ? SheetsHome.TitleCase(g[0].Title)
                        : g.Count + " layouts: " + string.Join(", ", g.Select(r => r.Number).ToArray()),
                    Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis,
                });
                card.Children.Add(new TextBlock
                {
                    Text = MakeFiles.WorkLine(work, _cat), FontSize = 10.5,
                    Foreground = Hn.Br(this, work > 0 ? "HnInk3" : "HnAmber"),
                    Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis,
                    ToolTip = MakeFiles.WorkLine(work, _cat),
                });
                file.Children.Add(card);
            }
            // Example: five groups give three cards and "+ 2 more, the same way".
            if (groups.Count > 3)
            {
                file.Children.Add(new TextBlock
                {
                    Text = "+ " + (groups.Count - 3) + " more, the same way",
                    VerticalAlignment = VerticalAlignment.Center, Foreground = Hn.Br(this, "HnInk3"),
                });
            }
            _body.Children.Add(file);

            // the ambient dimensions of the print — named, so a paper change is findable
            var table = Hn.Table(this, 118);
            string dwt = "";
            // A failed settings read is treated the same as no template.
            try { dwt = Db.GetSetting("sheet_dwt") ?? ""; } catch { dwt = ""; }
            Hn.Row(this, table, "Made From",
                dwt.Length > 0 ? Path.GetFileName(dwt) + " · How the Set Is Made ▸ Paper and Scale"
                : "No template set · How the Set Is Made ▸ Paper and Scale");
            var keep = new StackPanel { Orientation = Orientation.Horizontal };
            // In anyway mode the line reports the kept sheet numbers with the count of served
            // copies; otherwise it lists what already has files. Lost rows are counted separately
            // in both cases.
            string haveLine = _anyway
                ? MakeFiles.AnywayLine(_have.Where(r => !r.Lost).Select(r => r.Number).ToList(),
                    _copies.Count, _have.Count(r => r.Lost))
                : MakeFiles.HaveLine(_have.Where(r => !r.Lost).Select(r => r.Number).ToList(),
                    false, _have.Count(r => r.Lost));
            keep.Children.Add(new TextBlock
            {
                Text = haveLine,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 460,
            });
            // The button is offered only while some non-lost rows already have files and anyway
            // mode is still off. Pressing it replans with Split told to make those rows too.
            if (_have.Any(r => !r.Lost) && !_anyway)
            {
                var anyway = Hn.BtnSmall(this, "Make Another Anyway…", () => { _anyway = true; Replan(); });
                anyway.Margin = new Thickness(8, 0, 0, 0);
                keep.Children.Add(anyway);
            }
            Hn.RowCell(this, table, "Already Have Files", keep);
            // The scale is formatted without decimals, so 250.0 shows as 1:250.
            Hn.Row(this, table, "Each File", _ctx.Kp.Paper + " · 1:" + _ctx.Kp.Scale.ToString("0")
                + " · viewport locked · DWG To PDF · LS-Office.ctb · relative paths");
            _body.Children.Add(table);

            _make.Content = MakeFiles.MakeWords(files, false);
            // Make is disabled when there is nothing to make. The waiting check below can also
            // disable it.
            _make.IsEnabled = _go.Count > 0;
            _make.Visibility = MakeFiles.ShowMake(_go.Count) ? Visibility.Visible : Visibility.Collapsed;
            // With nothing to make, the Cancel button reads Close.
            if (_cancel != null) _cancel.Content = MakeFiles.ShowMake(_go.Count) ? "Cancel" : "Close";
            _foot.Foreground = Hn.Br(this, "HnInk2");
            _foot.Text = _go.Count > 0
                ? files + (files == 1 ? " new file" : " new files") + " · nothing in the work files changes"
                : MakeFiles.NothingLine(_have.Count(r => !r.Lost), _have.Count(r => r.Lost), _anyway);
            _foot.ToolTip = _foot.Text;
            // The not-found note is added to the front first and the free-name note after it, so
            // the free-name note ends up first in the footer.
            if (_notFound > 0)
                _foot.Text = MakeFiles.NotFoundLine(_notFound) + " · " + _foot.Text;
            string freeLine = MakeFiles.FreeNameLine(_freeNamed);
            if (_go.Count > 0 && freeLine.Length > 0)
            {
                _foot.Text = freeLine + " · " + _foot.Text;
                _foot.ToolTip = _foot.Text;
            }

            // a piece whose own layout is not in Sheets asks first
            string waits = WaitsFor();
            // A waiting line replaces the whole footer text in amber and overrides the enabled
            // state set above.
            if (waits.Length > 0)
            {
                _make.IsEnabled = false;
                _foot.Text = waits;
                _foot.Foreground = Hn.Br(this, "HnAmber");
            }
        }

        /// <summary>The line naming what the rows to be made still wait for, or empty when nothing waits.</summary>
        string WaitsFor()
        {
            // Empty is also returned when the check throws, so a failure in the check does not
            // block Make.
            if (_go.Count == 0) return "";
            List<string> parts;
            try { parts = SheetSet.EmptyParts(SheetMakerPlan.ToJudge(_go, _cat, _ctx), _ctx); }
            catch (Exception ex) { Fault.Note("MakeTheirFilesWindow.WaitsFor", ex); return ""; }
            return SheetSet.WaitLine(parts);
        }

        // ------------------------------------------------------------- the making

        void Go()
        {
            // Returns early on a double click while a queued build is still pending.
            if (_go.Count == 0 || _making) return;
            // a piece whose own layout is not in Sheets stops the whole act
            // here, before a single new file.
            string waits = WaitsFor();
            // The waiting check is run again at the moment of making, and the act stops before any
            // file exists.
            if (waits.Length > 0)
            {
                _foot.Text = waits;
                return;
            }
            var work = SheetMakerPlan.WorkFor(_cat, _dwgs, Core.DrawingRole.IsSheet);
            // a work file still held open stops the act here, in its own words.
            string held = Drawing.SheetFileMake.HeldNow(work);
            // HeldNow returns null when no work file is held. Otherwise its text names the held
            // file and nothing is made.
            if (held != null)
            {
                _foot.Text = held;
                _foot.ToolTip = held;
                _foot.Foreground = Hn.Br(this, "HnAmber");
                return;
            }
            // From here until the build ends, Closing is refused and both buttons are disabled.
            _making = true;
            int files = FileCount();
            _make.IsEnabled = false;
            if (_cancel != null) _cancel.IsEnabled = false;
            _foot.Foreground = Hn.Br(this, "HnInk2");
            _foot.Text = MakeFiles.MakingLine(files, _go.Count > 0 ? Path.GetFileName(_go[0].File) : null);
            _foot.ToolTip = _foot.Text;
            // The build is queued at Background priority so the making line can render before the
            // blocking work starts.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new Action(() => GoNow(work)));
        }

        void GoNow(List<string> work)
        {
            // If the dialog is no longer live when the queued call runs, the flag is cleared and
            // nothing is made.
            if (!Hn.IsLiveDialogStrict(this)) { _making = false; return; }
            try { GoBuild(work); }
            catch (Exception ex)
            {
                // On failure the flag and buttons are restored so the act can be tried again, and
                // the exception message shows in the footer.
                Fault.Note("MakeTheirFilesWindow.Go", ex);
                _making = false;
                _make.IsEnabled = true;
                if (_cancel != null) _cancel.IsEnabled = true;
                _foot.Foreground = Hn.Br(this, "HnAmber");
                _foot.Text = "The files were not made (" + ex.Message + ")";
            }
        }

        void GoBuild(List<string> work)
        {
            var jobs = Drawing.SheetFileMake.Jobs(_go, _cat, work, new List<string>());
            // Millimetres per drawing unit come first from the project unit setting, then from the
            // first work file whose declared unit gives a positive value, and otherwise default to
            // 1.
            double mm = DrawingFactsReader.MmPerUnitOf((Db.GetSetting("pj_unit") ?? "").Trim());
            // The negated test also catches NaN, which a plain mm <= 0 test would let through.
            if (!(mm > 0))
            {
                foreach (string w in work)
                {
                    var facts = SheetFiles.FactsOf(w);
                    if (facts != null) { mm = DrawingFactsReader.MmPerUnitOf(facts.DeclaredUnit); if (mm > 0) break; }
                }
            }
            if (!(mm > 0)) mm = 1;
            string dwt = null;
            try { dwt = Db.GetSetting("sheet_dwt"); } catch { dwt = null; }
            using (Core.Perf.Watch("make their files"))
            {
                // The build is timed under Perf.Watch, and its Result is kept in Made for the
                // caller.
                Made = SheetFileMake.Make(_p, jobs, dwt, _ctx.Kp.Scale, _ctx.Kp.FrameW, _ctx.Kp.FrameH, mm);
            }
            // a cut that had no own file has one now — point the recorder's sheet at it;
            // a served cut keeps the file that works.
            MadeRows = _go.Where(r => r.InSet && !_copies.Contains(r.Cut)
                && Made.Made.Any(m => string.Equals(m, r.File, StringComparison.OrdinalIgnoreCase))).ToList();
            foreach (var r in MadeRows)
            {
                // The sheet must have the same cut, must not be out of the Set, and must belong to
                // this category. The first sheet that matches is updated.
                var sheet = _ctx.Sheets.FirstOrDefault(x => x.Cut == r.Cut
                    && !SheetSet.IsOut(x) && string.Equals(SheetSet.CatOf(x, _ctx.DwgCat), _cat,
                        StringComparison.OrdinalIgnoreCase));
                if (sheet != null)
                {
                    sheet.Path = r.File;
                    sheet.Layout = r.Layout;
                    // A failed update is noted, and the loop goes on with the next row.
                    try { Db.UpdateSheet(sheet); }
                    catch (Exception ex) { Fault.Note("MakeTheirFiles — a sheet moved to its file", ex); }
                }
            }
            // The dialog ends with true only on this path.
            _making = false;
            Hn.EndDialog(this, true);
        }

        /// <summary>The rows that will be made, exactly as the act made them — for the hand-off.</summary>
        public List<SheetMakerPlan.Row> MadeRows = new List<SheetMakerPlan.Row>();
    }
}
