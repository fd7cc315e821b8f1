/*
 * Edits a working copy of the saved key plan (how the site is cut into pieces) and the plan
 * categories' cut flags, and writes both back only when Save runs Commit. Open keeps at most one
 * window in a static field. Every edit goes through Edit, which runs the change, moves the pick if
 * its piece is gone, and calls Paint. Paint rebuilds the whole body from _edit and compares it
 * with _saved, so changed values show in amber. Fits and path picks hide the window while a
 * drawing command runs, put the prior copy back on failure or refusal, and record the lay in
 * _fitShape so WarnLine can tell when the pieces have drifted from the site.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>How the site is cut, in one window: the pieces, the plan sheets that carry them,
    /// and whether they are drawn on the drawing. Opens with the saved values; nothing is kept
    /// until Save.</summary>
    public sealed class SiteCutWindow : SetMadeWindow
    {
        /// <summary>
        /// A replaceable static hook. Any exception while reading the drawing's UCS becomes null,
        /// and FitItemsBox then falls back to the UcsAngle stored in the key plan.
        /// </summary>
        internal static Func<double?> UcsNow = () => { try { return UcsOfDrawing(); } catch { return null; } };
        /// <summary>
        /// A replaceable static hook that reads the suite items' spots for the given plan
        /// categories and pairs them with the reader's reason text. The buried count is read but
        /// dropped.
        /// </summary>
        internal static Func<Project, IList<string>, Tuple<List<SheetSite.Spot>, string>> SpotsNow = (p, plans) =>
        {
            string why; int buried;
            return Tuple.Create(SiteSpots.Read(p, plans, SheetsGuideWindow.LiveOff, out why, out buried), why);
        };

        /// <summary>
        /// The one open window, or null. Open reuses it, and its Closed handler clears it.
        /// </summary>
        private static SiteCutWindow _open;

        /// <summary>
        /// _saved is the key plan as last saved, and Commit resets it. _edit is the copy that every
        /// control changes. Comparing the two drives the amber marks and the Changes list.
        /// </summary>
        SheetSet.KeyPlan _saved, _edit;
        /// <summary>
        /// The categories' cut flags, which PlanBox edits in place. _cutSaved is the baseline they
        /// are compared against.
        /// </summary>
        SheetSet.Cats _cats;
        Dictionary<string, bool> _cutSaved;      //each plan's cut flag as last saved
        List<ProjectSheet> _set;             //the project's sheets still in the set
        Dictionary<string, string> _dwgCat;  //each drawing's area group, as the breakdown reads it
        string _sel;                         //the picked piece's key
        string _fitShape;                    //the lay the last fit left, so a drift offers Fit Again
        string _frameFrom;                   //where the paper's frame comes from
        /// <summary>
        /// Null when the frame was not replaced on opening. Commit clears it.
        /// </summary>
        double[] _frameWas;                  //what a drift answer changed the frame FROM, kept for the page's one sentence
        bool _plansOpen;                     //the empty plans, folded by default
        bool _drawAtSave;                    //draw the pieces at the next Save
        internal ContextMenu _fitMenu;   //the open Fit to the Site dropdown

        /// <summary>The drawing's current UCS angle.</summary>
        private static double? UcsOfDrawing()
        {
            return KeyPlanDraw.CurrentUcsAngle();
        }

        /// <summary>Shows the window, or brings the open one up, on the project. Null when there is no project.</summary>
        public static SiteCutWindow Open(Project p, Action saved)
        {
            // With no project there is nothing to cut, so no window is made.
            if (p == null) return null;
            // When a window is already held, it is brought forward instead of opening a second
            // one.
            if (_open != null)
            {
                //a window already closing throws on Activate; a fresh one is built instead
                try { _open.Activate(); return _open; }
                catch { /* the held window is being torn down; build a new one below */ }
            }
            var w = new SiteCutWindow(p, saved);
            _open = w;
            // The handler checks that _open still holds this window, so an older window closing
            // late cannot clear a newer one.
            w.Closed += delegate { if (_open == w) _open = null; };
            w.Show();
            return w;
        }

        private SiteCutWindow(Project p, Action saved)
            : base(p, saved, "How the Site Is Cut", 900, 640)
        {
            // _edit is a separate copy, so nothing the controls do reaches _saved before Commit.
            _saved = SheetSet.LoadKeyPlan();
            _edit = SetMade.CopyKeyPlan(_saved);
            double[] was; string why;
            // When the stored frame no longer matches its paper, the copy takes the paper's
            // measures from was, and _frameWas keeps the old measures for the warning line. For
            // example, a stored 400 × 280 with was = {420, 297} gives _frameWas {400, 280} and a
            // frame of 420 × 297.
            if (PaperFrame.Drifted(_edit, out was, out why)) { _frameWas = new[] { _edit.FrameW, _edit.FrameH }; _edit.FrameW = was[0]; _edit.FrameH = was[1]; }
            else if (PaperFrame.Of(_edit.Paper, SetMade.Portrait(_edit), out why) == null) why = "typed for a sheet of your own";
            // why comes from Drifted or Of, or from the custom-size words above. The status line
            // shows it as the frame's source.
            _frameFrom = why;
            // The baseline lay starts as the saved lay. A frame replaced above therefore already
            // differs from it, and that keeps the frame warning showing until a fit.
            _fitShape = Shape(_saved);
            _cats = SheetSet.LoadCats();
            // Case-insensitive baseline of each category's cut flag. PlanBox and Changes both
            // compare the live flags against it.
            _cutSaved = _cats.All().ToDictionary(c => c, c => _cats.IsCut(c), System.StringComparer.OrdinalIgnoreCase);
            var d = Db.GetProjectDrawings(p.Id);
            // A null sheet list counts as empty. Sheets that SheetSet.IsOut marks are left out of
            // the set.
            _set = (Db.GetSheets(p.Id) ?? new List<ProjectSheet>()).Where(s => !SheetSet.IsOut(s)).ToList();
            _dwgCat = SheetSet.DrawingCats(d);
            var frames = SheetSet.Frames(_edit);
            // The first piece is picked on opening, or none when the cut has no frames.
            _sel = frames.Count > 0 ? frames[0].Key : null;
            Paint();
        }

        private static string Way(SheetSet.KeyPlan k)
        {
            // Any mode other than "angle" or "path" reads as A Grid.
            return k.Mode == "angle" ? "Turned" : k.Mode == "path" ? "Along a Path" : "A Grid";
        }

        /// <summary>Everything the cut's lay is: the layout, the overlap, the turn, and the frame's
        /// measures. The fit marker and its test both read it. The fold is not in it: a plan
        /// sheet's list isn't a cut.</summary>
        internal static string Shape(SheetSet.KeyPlan k)
        {
            // Invariant culture gives the same lay the same text on any machine locale.
            var c = CultureInfo.InvariantCulture;
            // The angle is only written in angle mode, so a stored angle left over in grid mode
            // does not count as a change of lay. For example, grid mode with overlap 5 and a 400 ×
            // 280 frame gives "grid|5||400|280".
            return k.Mode + "|" + k.Overlap.ToString("0.###", c) + "|" + (k.Mode == "angle" ? k.Angle.ToString("0.###", c) : "")
                + "|" + k.FrameW.ToString("0.#", c) + "|" + k.FrameH.ToString("0.#", c);
        }

        /// <summary>The drawing's working unit.</summary>
        private static string U() { return Core.Types.MadeUnits.Unit(); }

        /// <summary>The plan sheets that carry a saved piece.</summary>
        private List<ProjectSheet> SheetsOn(string key)
        {
            var f = SheetSet.Frames(_saved).FirstOrDefault(x => x.Key == key);
            if (f == null) return new List<ProjectSheet>();
            // The result is an empty list rather than null when the key is not among the saved
            // frames.
            return _set.Where(s => s.Cut == f.I).ToList();
        }

        /// <summary>Drawing name and Layout together, the way a plan sheet refers to itself.</summary>
        private string SheetName(ProjectSheet s)
        {
            // Trim drops the leading space when the sheet has no category.
            return (SheetSet.CatOf(s, _dwgCat) + " " + s.Layout).Trim();
        }

        public override IList<string> Changes()
        {
            // Builds one readable line per difference between the edit and the saved state.
            // DrawPieces treats a non-empty list as changes still open.
            var c = new List<string>();
            // Renamed pieces come first, each reported with the number of sheets it carries.
            c.AddRange(SiteCutRules.Renames(SheetSet.Frames(_saved), SheetSet.Frames(_edit), key => SheetsOn(key).Count));
            // Frame changes under half a millimetre are ignored, and measures are shown rounded to
            // whole millimetres.
            if (Math.Abs(_edit.FrameW - _saved.FrameW) > 0.5 || Math.Abs(_edit.FrameH - _saved.FrameH) > 0.5)
                c.Add("Frame " + _saved.FrameW.ToString("0") + " × " + _saved.FrameH.ToString("0") + " → " + _edit.FrameW.ToString("0") + " × " + _edit.FrameH.ToString("0") + " mm");
            if (_edit.Mode != _saved.Mode) c.Add(Way(_edit));
            // The angle is reported only in angle mode and only past 0.01°.
            if (_edit.Mode == "angle" && Math.Abs(_edit.Angle - _saved.Angle) > 0.01) c.Add("Turned " + _edit.Angle.ToString("0.#") + "°");
            // A path counts only once it has at least two points and differs from the saved one.
            if (_edit.Mode == "path" && _edit.Path.Count >= 2 && !SiteCut.SamePath(_edit.Path, _saved.Path)) c.Add("The path picked");
            if (Math.Abs(_edit.Overlap - _saved.Overlap) > 0.01) c.Add("Overlap " + _edit.Overlap.ToString("0.#") + " %");
            if (_edit.Cols != _saved.Cols || _edit.Rows != _saved.Rows) c.Add("Fitted " + SiteCutRules.GridWords(_edit.Rows, _edit.Cols));
            var was = SheetSet.Frames(_saved).Select(f => f.Key).ToList();
            var now = SheetSet.Frames(_edit);
            // Pieces are matched by Key. A saved key missing from the edit is taken out, and an
            // edit key missing from the saved frames is added.
            foreach (var f in SheetSet.Frames(_saved)) if (!now.Any(x => x.Key == f.Key)) c.Add(f.Label + " taken out");
            foreach (var f in now) if (!was.Contains(f.Key)) c.Add(f.Label + " added");
            foreach (var cat in _cats.All())
            {
                // A category absent from the baseline reads as not cut. Turning a new category on
                // is therefore reported.
                bool prior; _cutSaved.TryGetValue(cat, out prior);
                if (_cats.IsCut(cat) != prior) c.Add(cat + (_cats.IsCut(cat) ? " cut" : " not cut"));
            }
            if (_drawAtSave) c.Add("Draw the pieces on the drawing");
            return c;
        }

        protected override string Idle()
        {
            // Shown when nothing has changed: the live piece count and the number of plan sheets
            // with a Cut above zero.
            var live = SheetSet.CutCount(_edit);
            int out_ = _set.Count(s => s.Cut > 0);
            return SheetSite.Count(live, "piece", "pieces") + " · " + SheetSite.Count(out_, "plan sheet", "plan sheets") + " on them · nothing changed";
        }

        /// <summary>Runs a change, keeps the pick on a piece that is still there, and paints.</summary>
        private void Edit(Action change)
        {
            // The change runs first, so the check below sees the edited cut.
            change();
            var fs = SheetSet.Frames(_edit);
            // The pick stays when it names a live frame or a cell taken out by hand. A taken-out
            // piece stays picked so its Put Back stays in reach. Otherwise the pick moves to the
            // first frame, or to none.
            if (_sel != null && !fs.Any(f => f.Key == _sel) && !SheetSet.HandOut(_edit).Any(c => SheetSet.CellKey(c) == _sel))
                _sel = fs.Count > 0 ? fs[0].Key : null;
            Paint();
        }

        public override void Paint()
        {
            // Paint rebuilds every control from the current state, so no control keeps stale
            // values between changes.
            Body.Children.Clear();
            Body.RowDefinitions.Clear();
            Body.ColumnDefinitions.Clear();
            Body.Margin = new Thickness(0);
            var dock = new DockPanel { LastChildFill = true };            //toolbar and status line at the top, at their natural height

            var bar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Height = 34,
                Margin = new Thickness(8, 0, 8, 0)
            };
            // fit is declared before it is assigned so the lambda can hand the button itself to
            // FitMenu as the dropdown's anchor.
            Button fit = null;
            fit = Hn.BtnSmall(this, "Fit to the Site ▾", () => FitMenu(fit));
            fit.VerticalAlignment = VerticalAlignment.Center;
            fit.Margin = new Thickness(0, 0, 8, 0);
            fit.ToolTip = "Fit to the Site lays the pieces over the site, the fewest that hold ground, centred on it: your kept outline, another outline picked on the drawing, or the box round your items. When you have added or taken out pieces by hand it asks first.";
            bar.Children.Add(fit);
            // Switch gets both the current and the saved label. Choosing Turned while the angle is
            // near zero sets 12.5° so the turned lay differs from the grid.
            var layout = Switch(new[] { "A Grid", "Turned", "Along a Path" }, Way(_edit), Way(_saved),
              v => Edit(() => { _edit.Mode = v == "Turned" ? "angle" : v == "Along a Path" ? "path" : "grid"; if (_edit.Mode == "angle" && Math.Abs(_edit.Angle) < 0.01) _edit.Angle = 12.5; }));
            ((FrameworkElement)layout).VerticalAlignment = VerticalAlignment.Center;
            bar.Children.Add(layout);
            // The Pick the Path button shows only in path mode.
            if (_edit.Mode == "path")
            {
                var pickPath = Hn.BtnSmall(this, "Pick the Path…", () => PickPath());
                pickPath.VerticalAlignment = VerticalAlignment.Center;
                pickPath.Margin = new Thickness(6, 0, 0, 0);
                pickPath.ToolTip = _edit.Path.Count >= 2 ? "Pick another polyline on the drawing for the pieces to follow" : "Pick the polyline on the drawing the pieces follow: the window steps aside, then comes back";
                bar.Children.Add(pickPath);
            }
            bar.Children.Add(Words("   "));
            // Overlap steps by 1 and stays within 0 to 25 %.
            bar.Children.Add(Step("−", () => Edit(() => _edit.Overlap = Math.Max(0, _edit.Overlap - 1))));
            // Box turns amber when the value differs from the saved one.
            bar.Children.Add(Box(_edit.Overlap.ToString("0.#") + " %", Math.Abs(_edit.Overlap - _saved.Overlap) > 0.01));
            bar.Children.Add(Step("＋", () => Edit(() => _edit.Overlap = Math.Min(25, _edit.Overlap + 1))));
            bar.Children.Add(Words(" overlap"));
            if (_edit.Mode == "angle")
            {
                bar.Children.Add(Words("   "));
                // The angle steps by 2.5° and is rounded to one decimal, with no limit: 12.5 goes
                // to 10, then 7.5.
                bar.Children.Add(Step("−", () => Edit(() => _edit.Angle = Math.Round((_edit.Angle - 2.5) * 10) / 10)));
                bar.Children.Add(Box(_edit.Angle.ToString("0.#") + "°", Math.Abs(_edit.Angle - _saved.Angle) > 0.01));
                bar.Children.Add(Step("＋", () => Edit(() => _edit.Angle = Math.Round((_edit.Angle + 2.5) * 10) / 10)));
            }
            // The grid words show in every mode but path.
            if (_edit.Mode != "path")
            {
                var rule = Words("   " + SiteCutRules.GridWords(_edit.Rows, _edit.Cols));
                rule.Foreground = Hn.Br(this, "HnInk3");
                bar.Children.Add(rule);
            }
            var topBorder = new Border { Child = bar, BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(0, 0, 0, 1) };
            DockPanel.SetDock(topBorder, Dock.Top);
            dock.Children.Add(topBorder);

            var status = new TextBlock
            {
                Margin = new Thickness(10, 5, 10, 0),
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis      //one line, trimmed
            };
            // The paper run is amber while _frameWas holds the frame the paper replaced.
            status.Inlines.Add(new Run(SiteCutRules.PaperLine(_edit.Paper, _edit.FrameW, _edit.FrameH, _frameFrom)) { Foreground = _frameWas != null ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnInk2") });
            status.Inlines.Add(new Run(" · 1:" + _edit.Scale.ToString("0") + " · ") { Foreground = Hn.Br(this, "HnInk3") });
            status.Inlines.Add(new Run(SiteCutRules.Ground(_edit, U())) { Foreground = Hn.Br(this, "HnInk"), FontWeight = FontWeights.SemiBold });
            DockPanel.SetDock(status, Dock.Top);
            dock.Children.Add(status);

            //the plan always gets its own width; the tool column takes what is left
            var grid = new Grid { Margin = new Thickness(10, 6, 10, 6) };
            // A fixed 560-pixel plan column and a 12-pixel gap. The third column, left with its
            // default star width, takes the rest.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(560) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            var left = new StackPanel();
            // The canvas is 540 × 340 plus 9 pixels each side, 558 × 358, which sits inside the
            // 560 × 360 border's 1-pixel edge.
            var pic = new Canvas { Width = 540 + 2 * 9, Height = 340 + 2 * 9, ClipToBounds = true };
            PaintPicture(pic);
            //the plan in its own framed strip
            left.Children.Add(new Border { Width = 560, Height = 360, Background = Hn.Br(this, "HnStrip"), BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1), Child = pic });
            // WarnLine returns null when there is nothing to warn about, and then no line is
            // added.
            var warn = WarnLine();             //orange, only while the site has left the pieces
            if (warn != null) left.Children.Add(warn);
            left.Children.Add(new TextBlock
            {
                Text = "Click a piece · ✕ takes it out · ＋ adds one · nothing changes until Save",
                FontSize = 11,
                Foreground = Hn.Br(this, "HnInk3"),
                Margin = new Thickness(0, 6, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            // In path mode a hint is added, amber while fewer than two path points are picked.
            if (_edit.Mode == "path")
                left.Children.Add(new TextBlock
                {
                    Text = SiteCut.PathHint(_edit.Path.Count),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 11,
                    Foreground = _edit.Path.Count < 2 ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnInk3"),
                    Margin = new Thickness(0, 4, 0, 0)
                });
            grid.Children.Add(left);

            var right = new StackPanel();                 //the picked piece, the plans, the draw
            right.Children.Add(PickedPanel());
            right.Children.Add(PlansPanel());
            right.Children.Add(DrawPanel());
            Grid.SetColumn(right, 2);
            grid.Children.Add(right);

            dock.Children.Add(grid);
            Body.Children.Add(dock);
            Foot();
        }

        /// <summary>One orange line while the site left the pieces or the frame has changed under them.</summary>
        private UIElement WarnLine()
        {
            // Both warnings need a site of three points or more and a lay that differs from
            // _fitShape. A fit records its lay there, which clears them.
            string why = null;
            bool live = _edit.Site != null && _edit.Site.Count >= 3;
            // The site-outside warning takes precedence over the frame warning.
            if (live && Shape(_edit) != _fitShape && SheetSet.SiteOutside(_edit)) why = "The site's edge is outside the pieces";
            else if (_frameWas != null && live && Shape(_edit) != _fitShape)
                why = "The frame is " + (_edit.Paper ?? "the paper") + "'s now (it was __W × __H mm)".Replace("__W", _frameWas[0].ToString("0")).Replace("__H", _frameWas[1].ToString("0")) + ": the pieces grew";
            if (why == null) return null;
            var t = new TextBlock { FontSize = 11, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
            t.Inlines.Add(new Run("▲ " + why + " · ") { Foreground = Hn.Br(this, "HnAmber") });
            var link = new Hyperlink(new Run("Fit Again")) { Foreground = Hn.Br(this, "HnSelEdge") };
            // The link runs FitKept, which turns into an outline pick when no site is kept.
            link.Click += delegate { FitKept(); };
            AutomationProperties.SetName(link, "Fit Again");
            t.Inlines.Add(link);
            return t;
        }

        private TextBlock Words(string t) { return new TextBlock { Text = t, VerticalAlignment = VerticalAlignment.Center }; }

        /// <summary>
        /// A 20-pixel square step button that runs its action on each click.
        /// </summary>
        private Button Step(string t, Action a)
        {
            var b = new Button
            {
                Content = t,
                Width = 20,
                Height = 20,
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Background = Hn.Br(this, "HnSunken"),
                Foreground = Hn.Br(this, "HnInk"),
                BorderBrush = Hn.Br(this, "HnEdge")
            };
            b.Click += (s, e) => a();
            return b;
        }

        /// <summary>
        /// A fixed-width value box. changed turns both its edge and its text amber.
        /// </summary>
        private Border Box(string t, bool changed)
        {
            return new Border
            {
                Width = 48,
                Height = 20,
                Margin = new Thickness(2, 0, 2, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Background = Hn.Br(this, "HnSunken"),
                BorderBrush = changed ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnEdge"),
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = t,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = changed ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnInk")
                }
            };
        }

        // -- the picture ------------------------------------------------

        private void PaintPicture(Canvas c)
        {
            // The picture draws the edited frames and marks against the saved ones.
            var fs = SheetSet.Frames(_edit);
            // The saved keys, used to outline pieces added in this session.
            var was = new HashSet<string>(SheetSet.Frames(_saved).Select(f => f.Key));
            var picked = fs.FirstOrDefault(f => f.Key == _sel);
            // Each cell taken out by hand becomes a ghost frame. Cells with no frame are dropped.
            var ghosts = SheetSet.HandOut(_edit).Select(cell => SheetSet.GhostOf(_edit, cell)).Where(x => x != null).ToList();
            //the sides of the picked piece a new one can go on, and the pieces that would stand there
            var free = picked != null ? SheetSet.FreeSides(_edit, picked) : new List<string>();
            var also = new List<SheetSet.Frame>(ghosts);
            // A would-be piece is collected for each free side of the picked piece and drawn
            // through Also together with the ghosts.
            foreach (var d in free) { var g = SheetSet.FrameOfCell(_edit, SheetSet.CellNext(_edit, picked, d)); if (g != null) also.Add(g); }

            //what each piece carries, for the label under it on the sheet
            var carries = new Dictionary<int, int>();
            // Sheet counts are keyed by frame number I, the same number the picture's Sub callback
            // receives.
            foreach (var f in fs) carries[f.I] = SheetsOn(f.Key).Count;

            var v = KeyPlanPicture.Paint(this, c, _edit, new KeyPlanPicture.Opts
            {
                Picked = picked != null ? picked.I : 0,
                Pad = 26,
                FontMax = 14,
                Taken = new HashSet<int>(fs.Select(f => f.I)),
                Click = i =>
                {
                    // A click is resolved by number against a fresh frame list, then picks the
                    // piece and repaints.
                    var f = SheetSet.Frames(_edit).FirstOrDefault(x => x.I == i);
                    if (f != null) { _sel = f.Key; Paint(); }
                },
                Sub = i => { int n; return !carries.TryGetValue(i, out n) || n <= 0 ? null : SiteCutRules.Carries(n); },
                Also = also
            });
            // A null view means there was nothing to draw, and a line saying how to lay the pieces
            // takes its place.
            if (v == null)
            {
                //not an empty picture: it says what lays the pieces
                c.Children.Add(new TextBlock
                {
                    Text = _edit.Mode == "path" ? "Not cut yet · Pick the Path… lays the pieces along it"
                        : "Not cut yet · Fit to the Site ▾ lays the pieces over it",
                    Margin = new Thickness(20, 160, 0, 0),
                    Foreground = Hn.Br(this, "HnInk3")
                });
                return;
            }
            // The picked path is drawn dashed at z-order 30 and lets clicks pass through.
            if (_edit.Mode == "path" && _edit.Path.Count >= 2)
            {
                var pathShape = new Polyline { Stroke = Hn.Br(this, "HnSelEdge"), StrokeThickness = 1.6, StrokeDashArray = new DoubleCollection { 6, 3 }, IsHitTestVisible = false };
                // v.Of maps drawing coordinates to canvas pixels.
                foreach (var pt in _edit.Path) pathShape.Points.Add(v.Of(pt[0], pt[1]));
                Panel.SetZIndex(pathShape, 30);
                c.Children.Add(pathShape);
            }
            foreach (var keep in fs) if (!was.Contains(keep.Key)) Outline(c, v, keep);   //a new piece, outlined in amber
            foreach (var ghost in ghosts)
            {
                var g = ghost;
                Ghost(c, v, g, g.Key == _sel);
                // Each ghost gets a ↺ glyph at its centre that puts it back.
                Glyph(c, v.Of(g.Cx, g.Cy), "↺", "Put " + g.Label + " Back", Hn.Br(this, "HnOk"), () => PutBack(g));
            }
            if (picked != null)
            {
                // The picked piece's corners in canvas pixels. Their bounding box also covers a
                // turned piece.
                var pc = KeyPlanPicture.Corners(picked).Select(p => v.Of(p.X, p.Y)).ToList();
                // The band is the piece's width scaled by 1 − Ovf and turned into pixels with v.K.
                // For example, W 100, Ovf 0.95 and K 2 give 10 px.
                double band = picked.W * (1 - _edit.Ovf) * v.K;
                double minx = pc.Min(p => p.X), maxx = pc.Max(p => p.X), miny = pc.Min(p => p.Y), maxy = pc.Max(p => p.Y);
                double midx = (minx + maxx) / 2, midy = (miny + maxy) / 2;
                var pos = XCorner(maxx, miny, band);
                Glyph(c, pos, "✕", "Take " + picked.Label + " out of the cut", Hn.Br(this, "HnInk"), () => TakeOut(picked));
                foreach (var d in free)
                {
                    var side = d;
                    // Each plus sits 12 pixels beyond the middle of its side. "up" lies toward
                    // smaller canvas Y.
                    var at = d == "right" ? new Point(maxx + 12, midy) : d == "left" ? new Point(minx - 12, midy) : d == "up" ? new Point(midx, miny - 12) : new Point(midx, maxy + 12);
                    Plus(c, at, "Add a piece " + SideWords(side) + " " + picked.Label, () => AddSide(picked, side));
                }
            }
            // The site-source label sits at the top left, above everything else, and lets clicks
            // pass through.
            var mark = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(204, 31, 31, 31)),
                Padding = new Thickness(5, 1, 5, 1),
                CornerRadius = new CornerRadius(2),
                IsHitTestVisible = false,
                Child = new TextBlock { Text = SiteCutRules.SiteWords(SheetSet.SiteSource(_edit)), FontSize = 10.5, Foreground = new SolidColorBrush(Color.FromRgb(0x9F, 0xC4, 0x9B)) }
            };
            Canvas.SetLeft(mark, 6); Canvas.SetTop(mark, 5);
            Panel.SetZIndex(mark, 60);
            c.Children.Add(mark);
        }

        /// <summary>The corner the ✕ stands at: inside the piece, past the overlap band at its top-right.</summary>
        internal static Point XCorner(double right, double top, double bandPx)
        {
            // For example, right 300, top 50 and a 10-pixel band put the ✕ at (279, 71): 11 pixels
            // further in than the band on each axis.
            return new Point(right - bandPx - 11, top + bandPx + 11);
        }

        internal static string SideWords(string side)
        {
            // Any side other than right, left and up reads as below.
            return side == "right" ? "right of" : side == "left" ? "left of" : side == "up" ? "above" : "below";
        }

        private void Outline(Canvas c, KeyPlanPicture.View v, SheetSet.Frame f)
        {
            // The outline lets clicks pass through, so the piece under it still takes them.
            var pl = new Polygon { Stroke = Hn.Br(this, "HnAmber"), StrokeThickness = 1.4, Fill = Brushes.Transparent, IsHitTestVisible = false };
            foreach (var p in KeyPlanPicture.Corners(f)) pl.Points.Add(v.Of(p.X, p.Y));
            Panel.SetZIndex(pl, 25);
            c.Children.Add(pl);
        }

        private void Ghost(Canvas c, KeyPlanPicture.View v, SheetSet.Frame f, bool picked)
        {
            // A ghost is dashed and faint. When picked, its edge takes the pick colour and it is
            // drawn heavier and more opaque.
            var pl = new Polygon
            {
                Stroke = picked ? Hn.Br(this, "HnSelEdge") : Hn.Br(this, "HnInk3"),   //the taken piece, grey dashed
                StrokeThickness = picked ? 1.8 : 1,
                Fill = Brushes.Transparent,
                Opacity = picked ? 0.9 : 0.55,
                StrokeDashArray = new DoubleCollection { 4, 4 },
                Cursor = Cursors.Hand,
                ToolTip = f.Label + " · taken out"
            };
            foreach (var p in KeyPlanPicture.Corners(f)) pl.Points.Add(v.Of(p.X, p.Y));
            string key = f.Key;
            // The click is marked handled so it stops at the ghost, then the ghost is picked.
            pl.MouseLeftButtonUp += delegate(object o, MouseButtonEventArgs e) { e.Handled = true; _sel = key; Paint(); };
            Panel.SetZIndex(pl, 3);
            c.Children.Add(pl);
            var pos = v.Of(f.Cx, f.Cy);
            var lab = new TextBlock { Text = f.Label, FontFamily = new FontFamily("Consolas"), FontSize = 10, Foreground = Hn.Br(this, "HnInk3"), Opacity = 0.7, IsHitTestVisible = false };
            // The label is measured within a bounded size so DesiredSize is known before placing
            // it centred, 9 pixels above the ghost's centre.
            lab.Measure(new Size(100, 40));
            Canvas.SetLeft(lab, pos.X - lab.DesiredSize.Width / 2);
            Canvas.SetTop(lab, pos.Y - lab.DesiredSize.Height - 9);
            Panel.SetZIndex(lab, 4);
            c.Children.Add(lab);
        }

        private void Glyph(Canvas c, Point at, string glyph, string tip, Brush ink, Action act)
        {
            var b = new Border
            {
                Width = 16,
                Height = 16,
                CornerRadius = new CornerRadius(2),
                Background = Hn.Br(this, "HnWindow"),
                BorderBrush = Hn.Br(this, "HnEdge"),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                ToolTip = tip,
                Child = new TextBlock
                {
                    Text = glyph,
                    FontSize = 10,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = ink
                }
            };
            AutomationProperties.SetName(b, tip);
            // The 16-pixel glyph is centred on at by offsetting it half its size.
            Canvas.SetLeft(b, at.X - 8);
            Canvas.SetTop(b, at.Y - 8);
            Panel.SetZIndex(b, 45);  //above the plus buttons round it
            b.MouseLeftButtonUp += delegate(object o, MouseButtonEventArgs e) { e.Handled = true; act(); };
            c.Children.Add(b);
        }

        private void Plus(Canvas c, Point at, string tip, Action act)
        {
            var b = new Border
            {
                Width = 18,
                Height = 18,
                CornerRadius = new CornerRadius(9),
                Background = Hn.Br(this, "HnSunken"),
                BorderBrush = Hn.Br(this, "HnSelEdge"),   //the same edge colour as the picked piece
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                ToolTip = tip,
                Child = new TextBlock { Text = "＋", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = Hn.Br(this, "HnInk") }
            };
            AutomationProperties.SetName(b, tip);
            // The plus is kept inside the canvas so one beyond the edge stays clickable. For
            // example, at.X 560 on the 558-wide canvas gives a left of 540.
            Canvas.SetLeft(b, Math.Max(0, Math.Min(c.Width - 18, at.X - 9)));
            Canvas.SetTop(b, Math.Max(0, Math.Min(c.Height - 18, at.Y - 9)));
            Panel.SetZIndex(b, 40);
            // The click is marked handled so it does not reach the piece under the plus.
            b.MouseLeftButtonUp += delegate(object o, MouseButtonEventArgs e) { e.Handled = true; act(); };
            c.Children.Add(b);
        }

        internal void TakeOut(SheetSet.Frame f)
        {
            if (f == null) return;
            // The check counts live pieces before anything is asked or removed.
            if (SheetSet.CutCount(_edit) <= 1) { Receipt = "The last piece stays"; Foot(); return; }   //one piece always stays
            var carried = SheetsOn(f.Key);
            // The question is asked only when the saved piece carries sheets, and it lists their
            // names. Declining leaves the cut as it was.
            if (carried.Count > 0 && !Ask.Act(this, "Take " + f.Label + " Out", SiteCutRules.TakeOutSentence(f.Label, carried.Select(SheetName).ToList()), SiteCutRules.TakeOutDetail(carried.Count), "Take " + f.Label + " Out")) return;
            // When RemoveCell succeeds, the pick stays on the key, so the piece shows as a ghost
            // with Put Back offered.
            Edit(delegate { if (SheetSet.RemoveCell(_edit, f.Cell)) _sel = f.Key; });
        }

        internal void PutBack(SheetSet.Frame ghost)
        {
            if (ghost == null || ghost.Cell == null) return;
            // The cell is cloned so _edit does not share the ghost's array.
            var cell = (int[])ghost.Cell.Clone();
            Edit(delegate { SheetSet.AddCell(_edit, cell); _sel = SheetSet.CellKey(cell); });
        }

        /// <summary>Adds one cell beyond a piece, on the given side.</summary>
        internal void AddSide(SheetSet.Frame f, string side)
        {
            var next = SheetSet.CellNext(_edit, f, side);
            // The add is refused, with a receipt, when there is no neighbouring cell or that cell
            // already holds a piece.
            if (next == null || SheetSet.CellOn(_edit, next)) { Receipt = "There is a piece " + SideWords(side) + " " + f.Label + " already"; Foot(); return; }
            // The new cell becomes the pick.
            Edit(delegate { SheetSet.AddCell(_edit, next); _sel = SheetSet.CellKey(next); });
        }

        // -- the tools --------------------------------------------------

        private UIElement PickedPanel()
        {
            var p = new StackPanel();
            // The pick may be a live frame, or a cell taken out by hand that is looked up among
            // the ghosts.
            var picked = SheetSet.Frames(_edit).FirstOrDefault(x => x.Key == _sel);
            SheetSet.Frame gone = null;
            if (picked == null)
            {
                var cell = SheetSet.HandOut(_edit).FirstOrDefault(c => SheetSet.CellKey(c) == _sel);
                if (cell != null) gone = SheetSet.GhostOf(_edit, cell);
            }
            var f = picked ?? gone;
            if (f == null)
            {
                p.Children.Add(Hn.Hint(this, "Click a piece to see the site it holds and its sheets."));
                return Wrap(p);
            }
            // A taken-out piece lists no sheets here.
            var carried = gone == null ? SheetsOn(f.Key) : new List<ProjectSheet>();

            var title = new TextBlock { FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
            title.Inlines.Add(new Run(f.Label) { FontWeight = FontWeights.SemiBold });
            title.Inlines.Add(new Run(gone != null ? " · taken out" : " · " + SiteCutRules.Carries(carried.Count)) { FontSize = 11.5, Foreground = Hn.Br(this, "HnInk2") });
            p.Children.Add(title);
            bool liveSite = _edit.Site != null && _edit.Site.Count >= 3;
            // Holds gets the area the piece holds of the site and whether the site has three
            // points or more. It returns an empty string when there is nothing to say.
            string holds = SiteCutRules.Holds(f.Label, SheetSet.HoldsArea(f, _edit.Site), liveSite, U());
            if (holds.Length > 0)   //nothing said when there is no site to hold
                p.Children.Add(new TextBlock
                {
                    Text = holds,
                    FontSize = 11,
                    Foreground = Hn.Br(this, "HnInk2"),
                    Margin = new Thickness(0, 3, 0, 0)
                });
            if (carried.Count > 0)
                p.Children.Add(new TextBlock
                {
                    Text = string.Join(" · ", carried.Select(SheetName).ToArray()),
                    FontSize = 11,
                    Foreground = Hn.Br(this, "HnInk"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 3, 0, 0)
                });
            // The same button puts a ghost back or takes a live piece out, depending on which was
            // picked.
            var remove = Hn.BtnSmall(this, gone != null ? "Put " + f.Label + " Back" : "Take " + f.Label + " Out of the Cut", () => { if (gone != null) PutBack(gone); else TakeOut(f); });
            remove.HorizontalAlignment = HorizontalAlignment.Left;
            remove.Margin = new Thickness(0, 6, 0, 0);
            p.Children.Add(remove);
            return Wrap(p);
        }

        private UIElement PlansPanel()
        {
            var p = new StackPanel();
            p.Children.Add(new TextBlock { Text = "Plans Cut This Way", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 2) });
            // Counts the set's sheets whose category matches c, ignoring case.
            Func<string, int> count = c => _set.Count(s => string.Equals(SheetSet.CatOf(s, _dwgCat), c, StringComparison.OrdinalIgnoreCase));
            var ordered = SiteCutRules.PlansOrder(_cats.All(), count);
            //the plans with sheets first, then the empty ones behind a fold
            var full = ordered.Where(c => count(c) > 0).ToList();
            var empty = ordered.Where(c => count(c) == 0).ToList();
            foreach (var c in full) p.Children.Add(PlanBox(c, count(c)));
            if (empty.Count > 0)
            {
                p.Children.Add(new TextBlock
                {
                    Text = SiteCutRules.FoldWords(empty.Count, _plansOpen),
                    FontSize = 11,
                    Foreground = Hn.Br(this, "HnSelEdge"),
                    Cursor = Cursors.Hand,
                    Margin = new Thickness(0, 3, 0, 3)
                });
                ((TextBlock)p.Children[p.Children.Count - 1]).MouseLeftButtonUp += delegate { _plansOpen = !_plansOpen; Paint(); };
                // The fold line flips _plansOpen and repaints, so the empty plans show or hide.
                if (_plansOpen)
                {
                    var more = new StackPanel();
                    foreach (var c in empty) more.Children.Add(PlanBox(c, 0));
                    // The open empty plans scroll within 118 pixels.
                    p.Children.Add(new ScrollViewer { Content = more, MaxHeight = 118, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
                }
            }
            // A disabled, unchecked box that only shows General is never cut.
            p.Children.Add(new CheckBox { IsChecked = false, IsEnabled = false, Content = "General  cover, lists, notes · never cut", Margin = new Thickness(0, 2, 0, 2), Foreground = Hn.Br(this, "HnInk3") });
            var w = Wrap(p);
            ((FrameworkElement)w).Margin = new Thickness(0, 8, 0, 0);
            return w;
        }

        private CheckBox PlanBox(string c, int n)
        {
            string cc = c;
            // A category missing from the baseline counts as not cut, so the box is amber when it
            // is checked.
            bool prior; _cutSaved.TryGetValue(c, out prior);
            var cb = new CheckBox
            {
                IsChecked = _cats.IsCut(c),
                Margin = new Thickness(0, 2, 0, 2),
                Foreground = _cats.IsCut(c) != prior ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnInk"),
                Content = c + "  " + SheetSite.Count(n, "sheet", "sheets")
            };
            // A click writes straight into _cats. Changes sees it by comparing against _cutSaved.
            // cc holds the category for the handler.
            cb.Click += delegate { _cats.Cut[cc] = cb.IsChecked == true; Paint(); };
            return cb;
        }

        private UIElement DrawPanel()
        {
            var p = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            // Once the saved plan is drawn, only the follow note shows and no button is offered.
            if (_saved.Drawn)
            {
                p.Children.Add(new TextBlock
                {
                    Text = "The pieces are on the drawing and follow every Save.",
                    FontSize = 11,
                    Foreground = Hn.Br(this, "HnInk3"),
                    TextWrapping = TextWrapping.Wrap
                });
                return p;
            }
            p.Children.Add(new TextBlock
            {
                Text = _drawAtSave ? "The pieces go on the drawing at Save, then follow every Save." : "The pieces are not on the drawing.",
                FontSize = 11,
                Foreground = _drawAtSave ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnInk3"),
                TextWrapping = TextWrapping.Wrap
            });
            // The button hides once a draw is queued for Save.
            if (!_drawAtSave)
            {
                var go = Hn.BtnSmall(this, "Draw the Pieces on the Drawing", () => DrawPieces());
                go.HorizontalAlignment = HorizontalAlignment.Left;
                go.Margin = new Thickness(0, 4, 0, 0);
                go.ToolTip = "Draws each piece as a rectangle with its label on the key plan layer, square to the UCS it was cut in. One Ctrl+Z takes them off.";
                p.Children.Add(go);
            }
            return p;
        }

        /// <summary>Draws the saved pieces on the drawing now, or at Save when changes are open.</summary>
        internal void DrawPieces()
        {
            //with changes open the draw waits for Save
            if (Changes().Count > 0) { _drawAtSave = true; Paint(); return; }
            // DrawingLock can refuse the draw, and then nothing happens.
            if (DrawingLock.Refuse("Draw the Pieces on the Drawing")) return;
            // The saved plan is copied before it is drawn. The outcome is posted through the
            // Dispatcher so fields and controls are touched on the window's thread.
            SetMadeFrames.Follow(SheetSet.Copy(_saved), true, err =>
            {
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    // Both copies are marked drawn, so Changes stays empty and the panel reads as
                    // drawn.
                    if (err == null) { _saved.Drawn = true; _edit.Drawn = true; Receipt = "The pieces are on the drawing · they follow every Save · one Ctrl+Z takes them off"; }
                    else Receipt = "The pieces were not drawn: " + err;   //the Draw button stays live for a retry
                    // Paint is wrapped so a window already closed when the result arrives does not
                    // throw.
                    try { Paint(); } catch { }
                }));
            });
        }

        private UIElement Wrap(UIElement e)
        {
            return new Border
            {
                Padding = new Thickness(8, 6, 8, 6),
                Background = Hn.Br(this, "HnSunken"),
                BorderBrush = Hn.Br(this, "HnEdge"),
                BorderThickness = new Thickness(1),
                Child = e
            };
        }

        // -- the commands -----------------------------------------------

        private void PickPath()
        {
            // DrawingLock can refuse the pick, and then nothing runs.
            if (DrawingLock.Refuse("Pick the Path")) return;
            ActCommands.Run("LSKEYPLANPATH", delegate
            {
                string err = null;
                // The path points are copied one by one so a failed pick puts the exact prior path
                // back.
                var was = _edit.Path.Select(p => (double[])p.Clone()).ToList();
                try
                {
                    // The window hides so the drawing can be picked on. finally brings it back
                    // even when the pick throws.
                    Hide();
                    err = KeyPlanDraw.PickPath(_edit);
                }
                catch (Exception ex) { err = ex.Message; }
                finally { try { Show(); Activate(); } catch { } }   //the window comes back whatever the pick did
                // A failed pick restores the path and says why in the receipt.
                if (err != null) { _edit.Path = was; Receipt = "The path was not picked: " + err; }
                else
                {
                    //a fresh path starts from zero: the hand-added, taken and fit-dropped pieces go
                    _edit.Extra.Clear(); _edit.Gone.Clear(); _edit.FitGone.Clear();
                    var fs = SheetSet.Frames(_edit);
                    // The pick moves to the first piece along the new path.
                    _sel = fs.Count > 0 ? fs[0].Key : null;
                    _fitShape = Shape(_edit);   //the path now in the cut is the shape the marker judges drift against
                    Receipt = "The path picked · " + SheetSet.CutCount(_edit) + " pieces along it · Save keeps them";
                }
                Paint();
            });
        }

        /// <summary>Opens the Fit to the Site dropdown under its button.</summary>
        internal void FitMenu(Button anchor)
        {
            // The menu is rebuilt on every open, so each item's state and tip follow the current
            // site source.
            _fitMenu = new ContextMenu();
            foreach (var o in FitItems()) _fitMenu.Items.Add(DropMenu.Item(_fitMenu, o.Words, o.Act, o.On, o.Tip));
            DropMenu.Open(_fitMenu, anchor, this);
        }

        internal sealed class FitItem
        {
            public string Words;
            public string Tip;
            public bool On;
            public Action Act;
        }

        /// <summary>The three ways to fit the cut to the site, in the order the menu reads them.</summary>
        internal List<FitItem> FitItems()
        {
            // The first item is On only while the site comes from the kept outline.
            bool kept = SheetSet.SiteSource(_edit) == "outline";
            return new List<FitItem>
            {
                new FitItem { Words = "Fit to the Kept Outline", On = kept, Act = FitKept, Tip = kept ? "Lay the pieces again over the outline the project keeps" : "No outline kept yet: Pick Another Outline… picks one" },
                new FitItem { Words = "Pick Another Outline…", On = true, Act = FitPickOutline, Tip = "The window steps aside while you pick the site's outline on the drawing (a polyline, closed or not)" },
                new FitItem { Words = "Fit to Your Items' Box", On = true, Act = FitItemsBox, Tip = "The box round the suite's items in the project's drawings, square to the UCS you are in" }
            };
        }

        /// <summary>Asks before a fit that would undo pieces added or taken out by hand.</summary>
        private bool MayFit()
        {
            // FitFitAgainSentence returns null when nothing was changed by hand, and then the fit
            // goes ahead without asking.
            var why = SiteCutRules.FitAgainSentence(SheetSet.HandWords(_edit));
            return why == null || Ask.Act(this, "Fit Again", why, "The pieces are laid again over the site, the fewest that hold ground, centred on it. Nothing changes until Save.", "Fit Again", "Keep My Changes");
        }

        private void Fitted(SheetSet.FitResult r, string what, string why = null)
        {
            // On a refused fit the pick is kept if its piece still exists, otherwise it moves to
            // the first piece. The receipt names the kept grid and the reason, preferring why when
            // it is given.
            if (r != null && r.Refused != null)
            {
                _sel = SheetSet.Frames(_edit).Any(f => f.Key == _sel) ? _sel : SheetSet.Frames(_edit).Select(f => f.Key).FirstOrDefault();
                Receipt = SiteCutRules.KeptWords(_edit.Rows, _edit.Cols, why ?? r.Refused);
                return;
            }
            // A successful fit records its lay as the baseline, which clears WarnLine's drift
            // warning.
            _fitShape = Shape(_edit);
            var fs = SheetSet.Frames(_edit);
            // The pick moves to the first piece only when its own piece is gone.
            if (!fs.Any(f => f.Key == _sel)) _sel = fs.Count > 0 ? fs[0].Key : null;
            Receipt = "Fitted to " + what + ": " + SheetSite.Count(SheetSet.CutCount(_edit), "piece", "pieces") + ", centred, every piece holding ground";
        }

        /// <summary>The everyday move: without a kept outline Fit means the same as Pick Another
        /// Outline.</summary>
        internal void FitKept()
        {
            // With fewer than three site points there is nothing kept to fit to, so an outline is
            // picked instead.
            if (_edit.Site == null || _edit.Site.Count < 3) { FitPickOutline(); return; }
            if (!MayFit()) return;
            // The site source is read before the fit and written back as SiteFrom after it.
            string src = SheetSet.SiteSource(_edit);
            // The lay is copied before fitting so a refused fit can be undone.
            var saved = SheetSet.Copy(_edit);
            var r = SheetSet.FitToSite(_edit, new List<double[]>(_edit.Site), 1);   //the fewest pieces, centred
            // A refused fit replaces _edit with the copy, dropping any partial change.
            if (r.Refused != null) _edit = saved;   //a refused fit is thrown out whole
            else { SheetSet.CentreOnSite(_edit); _edit.SiteFrom = src; }
            Fitted(r, src == "items" ? "the box round your items" : "your outline");
            Paint();
        }

        private void FitPickOutline()
        {
            // The hand-change question comes before the drawing lock and before the window hides.
            if (!MayFit()) return;
            if (DrawingLock.Refuse("Fit to the Site")) return;
            ActCommands.Run("LSKEYPLANFIT", delegate
            {
                string err = null; SheetSet.FitResult r = null;
                // The lay is copied so an error during the pick can restore it.
                var saved = SheetSet.Copy(_edit);
                try
                {
                    Hide();
                    // PickSite fills r with the fit. Centring runs only when the pick succeeds.
                    err = KeyPlanDraw.PickSite(_edit, out r);
                    if (err == null) SheetSet.CentreOnSite(_edit);   //the picked land is centred on the site
                }
                catch (Exception ex) { err = ex.Message; }
                finally { try { Show(); Activate(); } catch { } }
                // After restoring the copy, the receipt reports the restored grid and the error.
                if (err != null) { _edit = saved; Receipt = SiteCutRules.KeptWords(_edit.Rows, _edit.Cols, "the outline was not picked: " + err); }
                else Fitted(r, "your outline");
                Paint();
            });
        }

        internal void FitItemsBox()
        {
            if (!MayFit()) return;
            Tuple<List<SheetSite.Spot>, string> read;
            // A failing read is noted through Fault and treated as no items, with the exception's
            // message as the reason.
            try { read = SpotsNow(P, _cats.All()); }
            catch (Exception ex) { Fault.Note("SiteCut — the items were not read", ex); read = Tuple.Create(new List<SheetSite.Spot>(), ex.Message); }
            // With no spots to fit, the receipt says why and the lay is left unchanged.
            if (read == null || read.Item1 == null || read.Item1.Count == 0) { Receipt = "No box to fit: " + (read != null && read.Item2 != null ? read.Item2 : "no suite item is drawn yet"); Foot(); return; }
            var ucs = UcsNow();                    //the cut follows the drawing's UCS when there is one
            var saved = SheetSet.Copy(_edit);      //a refused lay is thrown out whole, the prior lay stays
            // The drawing's UCS angle wins. Without one, the plan's stored UcsAngle is used.
            double ang = ucs != null ? ucs.Value : _edit.UcsAngle;
            var r = SheetSite.FitToItems(_edit, read.Item1, ang);
            string tooSmall = null;
            if (r.Refused != null)
            {
                _edit = saved;
                // Only a refusal starting with this exact text gets the fuller TooBigWords
                // sentence. It is given twice the larger of the saved Fw and Fh: 400 and 280 give
                // 800.
                if (r.Refused.StartsWith("The site is too big for this scale", StringComparison.Ordinal))
                    tooSmall = SiteSpread.TooBigWords(read.Item1, ang, 2 * Math.Max(saved.Fw, saved.Fh), U());
            }
            // tooSmall, when set, takes the place of the refusal text in the receipt.
            Fitted(r, "the box round your items", tooSmall);
            Paint();
        }

        protected override bool Write()
        {
            // In path mode with fewer than two points, the path must be picked before anything is
            // written.
            if (_edit.Mode == "path" && _edit.Path.Count < 2)
            {
                //the band follows a polyline, so the picker must run before anything is written:
                //the page steps aside, LSKEYPLANPATH picks on the drawing, and Save runs again
                if (DrawingLock.Refuse("Pick the Path")) return false;
                bool ok = false;
                // The command callback commits and calls Saved itself once Commit succeeds. Write
                // returns ok as it stands when ActCommands.Run returns.
                ActCommands.Run("LSKEYPLANPATH", delegate
                {
                    string err = null;
                    try
                    {
                        Hide();
                        err = KeyPlanDraw.PickPath(_edit);
                    }
                    catch (Exception ex) { err = ex.Message; }
                    finally { try { Show(); Activate(); } catch { } }
                    // A failed pick writes nothing and shows the error as the receipt.
                    if (err != null) { Receipt = err; Paint(); return; }
                    ok = Commit();
                    Paint();
                    if (ok && Saved != null) try { Saved(); } catch { }
                });
                return ok;
            }
            return Commit();
        }

        private bool Commit()
        {
            // Sheets are moved from the saved frames to the edited ones by FollowAndWrite.
            var had = SheetSet.Frames(_saved);
            var now = SheetSet.Frames(_edit);
            var set = Db.GetSheets(P.Id) ?? new List<ProjectSheet>();
            int kept = 0;
            // Each returned sheet left on no piece (Cut zero or less) is counted for the saved
            // receipt.
            foreach (var pv in SheetSet.FollowAndWrite(had, now, set)) if (pv.Cut <= 0) kept++;
            // Zones are reflowed on the edit before it is saved.
            SheetSet.ReflowZones(_edit);
            SheetSet.SaveKeyPlan(_edit);
            SheetSet.SaveCats(_cats);
            // The pieces are drawn when they were already on the drawing or a draw was queued.
            bool drew = _saved.Drawn || _drawAtSave;
            Receipt = SiteCutRules.SavedWords(now.Count, drew, kept);
            // The save stands whatever the redraw does. Only an error is posted back to the
            // footer.
            if (drew) SetMadeFrames.Follow(SheetSet.Copy(_edit), _drawAtSave, err =>
            {
                //the Save is kept either way; a failed redraw says so
                if (err == null) return;
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    Receipt = "Saved · the pieces were not drawn: " + err;
                    try { Foot(); } catch { }
                }));
            });
            // After saving, every baseline is reset from the written state: the saved copy, the
            // cut flags, the draw queue and the frame warning.
            _edit.Drawn = drew;
            _saved = SetMade.CopyKeyPlan(_edit);
            _cutSaved = _cats.All().ToDictionary(c => c, c => _cats.IsCut(c), System.StringComparer.OrdinalIgnoreCase);
            _drawAtSave = false;
            _frameWas = null;              //the kept frame is the frame from here on
            // The sheet set is read again so SheetsOn sees the sheets as FollowAndWrite left them.
            _set = (Db.GetSheets(P.Id) ?? new List<ProjectSheet>()).Where(s => !SheetSet.IsOut(s)).ToList();
            return true;
        }
    }
}
