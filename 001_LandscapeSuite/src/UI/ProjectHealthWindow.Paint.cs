/*
 * Paints the project health window. Load takes the problem rows, muted rows, drawings and facts,
 * plans groups and a verdict, and updates the progress baseline. PaintAll then redraws four areas
 * in turn: the verdict bar, the tools row, the body and the foot. The body is built for one mode:
 * the walk card, the switch board, the silenced rows, by drawing, or by what to do. Shared fields
 * such as _find, _shut, _view and the walk and board flags steer every repaint. PaintBody empties
 * _byKey and _groupActs before rebuilding, so they only ever hold the widgets now on screen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public partial class ProjectHealthWindow : Window
    {
        /// <summary>
        /// Sets up the window, fits it to the screen, wires Escape, and hands the close guard its
        /// three callbacks for unsaved Automatic Fixes switches.
        /// </summary>
        public ProjectHealthWindow()
        {
            InitializeComponent();
            Hn.FitScreen(this);
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key != Key.Escape) return;
                // Escape backs out of one mode per press, innermost first: the walk returns to
                // full size, then the board closes, then the silenced list, then Find. With none
                // of these active it returns without handling the key.
                if (_walking) Safe("escape", FullSize);
                else if (_board) Safe("escape", () => LeaveBoard());
                else if (_showMuted) Safe("escape", () => { _showMuted = false; PaintAll(); });
                // Esc clears what Find is holding — the list stays narrowed while it
                // holds a word, and that narrowing would otherwise go unseen.
                else if (!string.IsNullOrEmpty(_find)) Safe("escape", () => { _find = ""; PaintTools(); PaintBody(); });
                else return;
                // Only a branch that did something marks the key handled, so an Escape with
                // nothing to undo passes on untouched.
                e.Handled = true;
            };
            // The second callback saves and reports success only when AfDirty counts nothing left
            // unsaved afterwards. The third drops every pending switch answer.
            Hn.GuardClose(this, "Automatic Fixes",
                () => AfFlipped(), () => { AfSave(); return AfDirty() == 0; },
                () => _afPending.Clear());
        }

        /// <summary>
        /// Switch answers not yet saved, compared ordinally, so keys differing only in case stay
        /// apart.
        /// </summary>
        readonly Dictionary<string, bool> _afPending = new Dictionary<string, bool>(StringComparer.Ordinal);
        // The row's two segments, beside the pending dictionary.
        readonly Dictionary<string, Button[]> _afSwitch = new Dictionary<string, Button[]>(StringComparer.Ordinal);
        /// <summary>
        /// Each row's status dot, kept beside the switch segments under the same key.
        /// </summary>
        readonly Dictionary<string, TextBlock> _afDot = new Dictionary<string, TextBlock>(StringComparer.Ordinal);
        /// <summary>
        /// The batch buttons painted into group heads by BatchButton. It is emptied on every
        /// PaintBody, then filled again as the heads are rebuilt.
        /// </summary>
        readonly List<Button> _groupActs = new List<Button>();

        // Each row's borders, keyed by Problem.Key, in registration order.
        readonly Dictionary<string, List<Border>> _byKey = new Dictionary<string, List<Border>>(StringComparer.Ordinal);

        // Each light the window has left still running, and the colour it was lit from.
        readonly Dictionary<Border, Color> _lit = new Dictionary<Border, Color>();
        // How long a light lasts, in seconds.
        double _litSecs = 5;

        // The walk's list.
        List<LandscapeSuite.Core.HealthRow> _walkList = new List<LandscapeSuite.Core.HealthRow>();
        Rect _fullBounds = Rect.Empty;

        /// <summary>
        /// The problem rows as last loaded. Load swaps a null for an empty list, so painting never
        /// sees null.
        /// </summary>
        List<Problem> _rows = new List<Problem>();
        // The rows left as they are, kept apart from _rows.
        List<HealthMuted> _muted = new List<HealthMuted>();
        // Every loaded drawing in the set.
        List<string> _dwgs = new List<string>();
        /// <summary>
        /// The facts for the last load. Ran, ReadAt, Job and Rev feed the bar, the tooltip and the
        /// verdict.
        /// </summary>
        HealthFacts _facts = new HealthFacts();
        List<HealthGroup> _groups = new List<HealthGroup>();
        /// <summary>
        /// The verdict PaintBar draws from. Load replaces it each time from the freshly planned
        /// groups.
        /// </summary>
        HealthVerdict _verdict = new HealthVerdict();
        string _primary = "";
        /// <summary>
        /// "act" or "drawing". Any value other than "drawing" paints by what to do, because
        /// PaintByAct is the fallback.
        /// </summary>
        string _view = "act";
        // A level the reader opened or shut stays so across every rebuild. An
        // explicit answer wins over the default, in either direction.
        readonly Dictionary<string, bool> _shut = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// The Find text. Empty means no narrowing: every group with content shows, and shut levels
        /// keep their state.
        /// </summary>
        string _find = "";
        // Each painted level's head, keyed by its group's key.
        readonly Dictionary<string, Border> _heads = new Dictionary<string, Border>(StringComparer.Ordinal);

        /// <summary>
        /// Builds a 96 by 96 framed thumbnail with its caption below. The image is fetched through
        /// ImageCache at size 160 and scaled into the frame.
        /// </summary>
        FrameworkElement BigTile(string picture, string caption)
        {
            var tile = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
            var frame = new Border
            {
                Width = 96,
                Height = 96,
                Background = Br("#1D1D1D"),
                BorderBrush = Br("#4E4E4E"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2)
            };
            if (Exists(picture))
            {
                // A picture that throws while loading is noted through Fault.Note instead of
                // escaping, so one bad file still leaves a tile.
                try
                {
                    ImageSource src = ImageCache.Get(picture, 160);
                    if (src != null)
                    {
                        var img = new Image { Source = src, Stretch = Stretch.Uniform, Margin = new Thickness(3) };
                        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                        frame.Child = img;
                        ThumbPeek.Attach(frame, picture, caption, null);
                    }
                }
                catch (Exception ex)
                {
                    Fault.Note("ProjectHealthWindow — the walk's picture", ex);
                }
            }
            // The frame is still empty when the file is missing, when the cache returned null, or
            // when loading threw. Each of these cases shows the "no picture" text instead.
            if (frame.Child == null)
                frame.Child = new TextBlock
                {
                    Text = "no picture",
                    FontSize = 9.5,
                    Foreground = Br(InkOffHex),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            tile.Children.Add(frame);
            // The caption is capped at 140 wide and wrapped, so its tooltip carries the full text.
            // A null caption paints as empty text.
            tile.Children.Add(new TextBlock
            {
                Text = caption ?? "",
                FontFamily = new FontFamily("Consolas"),
                FontSize = 10.5,
                Foreground = Br(Ink2Hex),
                MaxWidth = 140,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
                ToolTip = caption
            });
            return tile;
        }

        /// <summary>
        /// Opens the health window through the palette, then lights the given key in it. It returns
        /// quietly when there is no palette or no window, and any exception is noted, not thrown.
        /// </summary>
        internal static void ShowAndLight(SuitePalette v, string key)
        {
            if (v == null) return;
            try
            {
                v.ShowProjectHealth();
                ProjectHealthWindow w = v.HealthWindow;
                if (w == null) return;
                w.Light(key);
            }
            catch (Exception ex)
            {
                Fault.Note("ProjectHealthWindow.ShowAndLight", ex);
            }
        }

        /// <summary>
        /// Same path as ShowAndLight, but ends by landing at a place instead of lighting a row key.
        /// </summary>
        internal static void ShowAndLand(SuitePalette v, HealthLanding at)
        {
            if (v == null) return;
            try
            {
                v.ShowProjectHealth();
                ProjectHealthWindow w = v.HealthWindow;
                if (w == null) return;
                w.Land(at);
            }
            catch (Exception ex)
            {
                Fault.Note("ProjectHealthWindow.ShowAndLand", ex);
            }
        }

        /// <summary>
        /// Null arguments become empty collections. The order matters: groups must exist before the
        /// verdict, and the verdict before the primary group.
        /// </summary>
        public void Load(List<Problem> rows, List<HealthMuted> muted, List<string> drawings, HealthFacts facts)
        {
            _rows = rows ?? new List<Problem>();
            _muted = muted ?? new List<HealthMuted>();
            _dwgs = drawings ?? new List<string>();
            _facts = facts ?? new HealthFacts();
            // Groups are planned from the rows together with the facts' holds.
            _groups = HealthPlan.Plan(_rows, _facts.Holds);
            _loaded = true;
            // The verdict is told whether a run was recorded, judged by Ran being non-empty, and
            // gets RowWords to phrase rows.
            _verdict = HealthPlan.Verdict(_groups, !string.IsNullOrEmpty(_facts.Ran), RowWords);
            _primary = HealthPlan.PrimaryOf(_groups, _verdict, _walking);
            // Baseline runs before painting, so the progress bar is drawn against the updated
            // maximum.
            Baseline();
            AfterPress();
            PaintAll();
            // Comes after PaintAll, when _byKey holds the rows just painted.
            LightPending();
        }

        void PaintAll()
        {
            // The bar goes first, then the tools row. The tools row must precede the body because
            // the body reads the _find value the tools box holds.
            PaintBar();
            PaintTools();
            PaintBody();
            PaintFoot();
        }

        // The most rows there were to look at for this job, so progress counts
        // what shrank since.
        void Baseline()
        {
            // The baseline is the most rows seen to look at for one job. Example: a first load of
            // job A has 20 rows, so _baseAll is 20. A later load with 14 keeps it at 20, so
            // progress shows 6 done. Loading job B resets it to 0, then to B's current count.
            string job = _facts.Job ?? "";
            if (job != _baseJob)
            {
                _baseJob = job;
                _baseAll = 0;
            }
            int now = HealthPlan.ToLookAt(_groups);
            if (now > _baseAll) _baseAll = now;
        }

        /// <summary>
        /// Returns the row's sentence, with " — in " and the sheet added when the row has a path. A
        /// null row gives an empty string.
        /// </summary>
        string RowWords(LandscapeSuite.Core.HealthRow r)
        {
            if (r == null) return "";
            string words = HealthPlan.Sentence(r.P, r.Path);
            if (!string.IsNullOrEmpty(r.Path))
                return words + " — in " + HealthPlan.Sheet(r.Path);
            return words;
        }

        /// <summary>
        /// Reports whether ReadOnlyGate holds any of the current project's drawings open. Drawings
        /// with a null entry or empty path are skipped, and no project or any exception gives
        /// false.
        /// </summary>
        static bool HoldsAProjectDrawingReadOnly()
        {
            try
            {
                var project = Db.GetCurrentProject();
                if (project == null) return false;
                var paths = new List<string>();
                foreach (var d in Db.GetProjectDrawings(project.Id))
                    if (d != null && !string.IsNullOrEmpty(d.Path)) paths.Add(d.Path);
                return ReadOnlyGate.AnyHeldOpen(paths);
            }
            catch
            {
                return false;
            }
        }

        void PaintBar()
        {
            HealthVerdict v = _verdict ?? new HealthVerdict();
            // The verdict's Hex goes through ColorConverter, so it has to be a colour string that
            // converter accepts.
            var hue = (Color)ColorConverter.ConvertFromString(v.Hex);
            VerdictRule.Background = new SolidColorBrush(hue);
            VerdictText.Text = v.Title;
            // While walking, the line shows the walk position and the counts use their short form.
            // Otherwise the verdict line and the full counts with the muted words are shown.
            VerdictLine.Text = _walking ? WalkWhere() : v.Line;
            VerdictLine.ToolTip = string.IsNullOrEmpty(VerdictLine.Text) ? null : VerdictLine.Text;
            CountsText.Text = _walking ? HealthPlan.CountsShort(_groups) : HealthPlan.CountsLine(_groups) + MutedWords();
            CountsText.ToolTip = CountsText.Text;

            try
            {
                // Maps the state to a word: "stop" gives "no", "ready" gives "ok", "cnr" gives
                // "decide", and any other state gives empty, so nothing is stored. Example: a
                // ready verdict stores "ok|ready to issue".
                string word = v.State == "stop" ? "no" : v.State == "ready" ? "ok" : v.State == "cnr" ? "decide" : "";
                string title = v.State == "ready" ? "ready to issue" : (v.Title ?? "").ToLowerInvariant();
                string last = Db.GetSetting("pj_health_last") ?? "";
                string now = word.Length == 0 ? "" : word + "|" + title;
                // The setting is written only when the value changed, no project drawing is held
                // read-only, and the project may be written. Exceptions are swallowed so the bar
                // still paints.
                if (now.Length > 0 && now != last && !HoldsAProjectDrawingReadOnly()
                    && Db.MayWriteProject("the Health verdict (pj_health_last)"))
                    Db.SetSetting("pj_health_last", now);
            }
            catch
            {
            }

            var code = new List<string>();
            if (!string.IsNullOrEmpty(_facts.Job)) code.Add(_facts.Job);
            // A revision IssueName accepts as a name shows as it is. Otherwise any "Rev " is
            // stripped and one is put back in front, so "3" and "Rev 3" both show as "Rev 3".
            if (!string.IsNullOrEmpty(_facts.Rev))
                code.Add(IssueName.IsName(_facts.Rev) ? _facts.Rev : "Rev " + _facts.Rev.Replace("Rev ", ""));
            IdentCode.Text = string.Join(" · ", code);

            var facts = new List<string>();
            // The clock time of ReadAt wins when it is set. The Checked text is only the fallback.
            if (_facts.ReadAt != default(DateTime)) facts.Add("Read " + _facts.ReadAt.ToString("HH:mm"));
            else if (!string.IsNullOrEmpty(_facts.Checked)) facts.Add("Read " + _facts.Checked);
            if (!string.IsNullOrEmpty(_facts.Set)) facts.Add(_facts.Set);
            IdentFacts.Text = string.Join(" · ", facts);
            IdentFacts.ToolTip = FactsTip();
            IdentHost.Visibility = _walking ? Visibility.Collapsed : Visibility.Visible;

            int left = HealthPlan.ToLookAt(_groups);
            int done = Math.Max(0, _baseAll - left);
            // The walk's share is its position over the list's length, capped at 1. Otherwise the
            // share is rows done over the baseline. Example: a baseline of 20 with 14 left gives 6
            // done, so the bar fills 0.3 of the width.
            double share = _walking
                ? (_walkList.Count > 0 ? (double)Math.Min(_walkAt, _walkList.Count) / _walkList.Count : 0)
                : (_baseAll > 0 ? (double)done / _baseAll : 0);
            // ActualWidth is 0 before layout, so the declared Width stands in until then.
            JobProg.Width = Math.Max(0, (ActualWidth > 0 ? ActualWidth : Width) * share);
        }

        string MutedWords()
        {
            // Example: 1 muted row gives " · 1 left as it is", 3 give " · 3 left as they are", and
            // none gives empty text.
            int n = _muted == null ? 0 : _muted.Count;
            if (n == 0) return "";
            return " · " + n + " left as " + (n == 1 ? "it is" : "they are");
        }

        string FactsTip()
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(_facts.Ran)) parts.Add(_facts.Ran);
            if (_facts.ReadAt != default(DateTime)) parts.Add("read at " + _facts.ReadAt.ToString("HH:mm"));
            if (_facts.CouldNotRead > 0) parts.Add(_facts.CouldNotRead + " could not be read");
            int fromSave = _facts.ReadFromSave == null ? 0 : _facts.ReadFromSave.Count;
            if (fromSave > 0)
                parts.Add(fromSave == 1 ? "1 drawing read from its last save" : fromSave + " drawings read from their last save");
            if (_facts.NoDrawingOpen) parts.Add("no drawing open — every row is from its last save");
            // Returns null when there are no parts, so no empty tooltip appears.
            return parts.Count == 0 ? null : string.Join(" · ", parts);
        }

        void PaintTools()
        {
            // The tools row is rebuilt from scratch on every call. The walk and board modes paint
            // their own tools and stop here.
            ToolsHost.Children.Clear();
            if (_walking)
            {
                PaintWalkTools();
                return;
            }
            if (_board)
            {
                PaintBoardTools();
                return;
            }

            var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            Button fixes = Small("Automatic Fixes",
                "Each rule's switch, Automatic or Ask First, in place of the list — only Save the Switches writes them.",
                EnterBoard);
            fixes.Margin = new Thickness(0, 0, 6, 0);
            right.Children.Add(fixes);

            // The Silenced button appears only when muted rows exist. Clicking it toggles the
            // silenced view and scrolls back to the top.
            if (_muted.Count > 0)
            {
                var silenced = new Button
                {
                    Content = _muted.Count + " Silenced",
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = "The rows you left as they are — still true, only the message is off. Each can be heard again."
                };
                silenced.Style = (Style)(TryFindResource("HnBtnSmall") ?? TryFindResource("HnBtn"));
                silenced.Click += (s, e) => Safe("silenced", () =>
                {
                    _showMuted = !_showMuted;
                    PaintBody();
                    BodyScroll.ScrollToTop();
                });
                right.Children.Add(silenced);
            }

            // The walk button is disabled when WalkRows is empty. SetShowOnDisabled keeps its
            // "Nothing to go through." tip readable while disabled.
            int walkable = WalkRows().Count;
            Button walk = Small("Go Through Them One by One ›",
                walkable == 0
                    ? "Nothing to go through."
                    : "One row at a time, in the list's order, with its pictures and both answers — the window narrows to stand beside the drawing; Full Size brings it back.",
                () => EnterWalk());
            walk.Margin = new Thickness(6, 0, 0, 0);
            walk.IsEnabled = walkable > 0;
            ToolTipService.SetShowOnDisabled(walk, true);
            right.Children.Add(walk);
            DockPanel.SetDock(right, Dock.Right);
            ToolsHost.Children.Add(right);

            var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            left.Children.Add(SegButton("By What to Do", _view != "drawing", () => SetView("act")));
            left.Children.Add(SegButton("By Drawing", _view == "drawing", () => SetView("drawing")));

            // The Find box is created anew on each rebuild and seeded from _find, so the text
            // survives a repaint of the tools.
            _findBox = Hn.Box(this, _find, null);
            _findBox.Width = 200;
            _findBox.Height = LineH;
            _findBox.Margin = new Thickness(12, 0, 0, 0);
            _findBox.FontSize = 11;
            _findBox.VerticalContentAlignment = VerticalAlignment.Center;
            Hn.Placeholder(this, _findBox, "Find an item, a drawing, a word…");
            _findBox.TextChanged += (s, e) =>
            {
                // Comparing with _find skips changes that leave the text as it was, such as
                // seeding the box. Only PaintBody runs, so the box being typed in is not replaced.
                string text = Hn.RealText(_findBox);
                if (text == _find) return;
                _find = text;
                Safe("find", PaintBody);
            };
            left.Children.Add(_findBox);
            ToolsHost.Children.Add(left);
        }

        Button Small(string text, string tip, Action act)
        {
            var b = new Button { Content = text, VerticalAlignment = VerticalAlignment.Center, ToolTip = tip };
            b.Style = (Style)(TryFindResource("HnBtnSmall") ?? TryFindResource("HnBtn"));
            // Clicks run through Safe, labelled with the button's own text.
            b.Click += (s, e) => Safe(text, act);
            return b;
        }

        void SetView(string v)
        {
            _view = v;
            // Switching view leaves the silenced list. The tools repaint too, so the segment
            // highlight follows the new view.
            _showMuted = false;
            Safe("view", () =>
            {
                PaintTools();
                PaintBody();
                BodyScroll.ScrollToTop();
            });
        }

        Button SegButton(string text, bool on, Action act)
        {
            var b = new Button { Content = text };
            b.Style = (Style)(TryFindResource("Seg") ?? TryFindResource("HnBtnSmall") ?? TryFindResource("HnBtn"));
            // The chosen segment paints lighter, in white and semibold. The other segment paints
            // darker, in normal weight.
            b.Background = Br(on ? "#4A4A4A" : "#404040");
            b.Foreground = on ? Brushes.White : Br(Ink2Hex);
            b.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
            b.Click += (s, e) => Safe(text, act);
            return b;
        }

        void PaintBody()
        {
            // EndLight runs before the old borders are dropped. _byKey and _groupActs are cleared
            // here because Register and BatchButton refill them while the view is built.
            EndLight();
            _byKey.Clear();
            _groupActs.Clear();
            BodyHost.Children.Clear();
            FrameworkElement view;
            if (_walking) view = PaintWalkCard();
            else if (_board) view = PaintBoard();
            else if (_showMuted) view = PaintMutedLevel();
            else if (_view == "drawing") view = PaintByDrawing();
            else view = PaintByAct();
            BodyHost.Children.Add(view);
            // Runs after the view is built, so it reaches the batch buttons just collected.
            SetBatch(_batch);
        }

        FrameworkElement PaintByAct()
        {
            var panel = new StackPanel();
            // The ready panel appears only when nothing is left to look at, with no notes and no
            // kept rows.
            if (HealthPlan.ToLookAt(_groups) == 0 && NotesCount() == 0 && KeptCount() == 0)
                panel.Children.Add(ReadyPanel());
            int shown = 0;
            foreach (HealthGroup g in _groups)
            {
                if (!Matches(g)) continue;
                // shown counts the rows of open groups so far, and DefaultShut uses it to shut
                // later groups once the page would grow too long.
                bool shut = Shut(g.Key, DefaultShut(g, shown));
                if (!shut) shown += g.Rows.Count + g.Kept.Count;
                panel.Children.Add(GroupPanel(g, shut));
            }
            var notes = ByActNotes();
            if (notes != null) panel.Children.Add(notes);
            // The ledger shows only without Find. With Find and nothing matched, a message echoes
            // the word instead.
            if (string.IsNullOrEmpty(_find))
                panel.Children.Add(LedgerGroup());
            else if (panel.Children.Count == 0)
                panel.Children.Add(new TextBlock
                {
                    Text = "Nothing here says “" + _find + "”.",
                    FontSize = 12,
                    Foreground = Br(Ink2Hex),
                    Margin = new Thickness(6, 12, 0, 0)
                });
            return panel;
        }

        int NotesCount()
        {
            int n = 0;
            foreach (HealthGroup g in _groups) n += g.Notes.Count;
            return n;
        }

        int KeptCount()
        {
            int n = 0;
            foreach (HealthGroup g in _groups) n += g.Kept.Count;
            return n;
        }

        /// <summary>
        /// The stops, cnr and unit groups always open, data always shuts, and an empty group shuts.
        /// Otherwise a group shuts when it would pass 12 rows shown. Example: with 8 shown, a group
        /// of 5 gives 13, so it shuts; a group of 4 gives 12, so it stays open.
        /// </summary>
        static bool DefaultShut(HealthGroup g, int shownSoFar)
        {
            if (g.Key == "stops" || g.Key == "cnr" || g.Key == "unit") return false;
            if (g.Key == "data") return true;
            if (g.Rows.Count + g.Kept.Count == 0) return true;
            return shownSoFar + g.Rows.Count + g.Kept.Count > 12;
        }

        bool Shut(string key, bool dflt)
        {
            // While Find holds a word every group opens, so matches are never hidden. Otherwise a
            // stored open or shut answer wins over the default.
            if (!string.IsNullOrEmpty(_find)) return false;
            bool shut;
            return _shut.TryGetValue(key, out shut) ? shut : dflt;
        }

        bool Matches(HealthGroup g)
        {
            // Without Find, a group matches when it holds any row, note or kept row. With Find, it
            // matches when any entry matches or its act text contains the word.
            if (string.IsNullOrEmpty(_find))
                return g.Rows.Count + g.Notes.Count + g.Kept.Count > 0;
            foreach (var r in g.Rows) if (Found(r)) return true;
            foreach (var r in g.Kept) if (Found(r)) return true;
            foreach (var r in g.Notes) if (Found(r)) return true;
            return g.Act.IndexOf(_find, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        bool Found(LandscapeSuite.Core.HealthRow r)
        {
            if (string.IsNullOrEmpty(_find)) return true;
            string word = _find;
            // The word is matched ignoring case against the sentence, the hold's chip, the problem
            // text, and the file name of the row's path.
            if (HealthPlan.Sentence(r.P, r.Path).IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (r.Hold != null && r.Hold.Chip.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if ((r.P.Text ?? "").IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (!string.IsNullOrEmpty(r.Path)
                && HealthPlan.FileName(r.Path).IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        Border GroupPanel(HealthGroup g, bool shut)
        {
            var body = new StackPanel();
            var shown = new List<LandscapeSuite.Core.HealthRow>();
            // A row shows when it matches, or when the group's act contains the word, so searching
            // for an action lists its whole group. With Find empty, IndexOf of "" is 0, so every
            // row shows.
            foreach (var r in g.Rows)
                if (Found(r) || g.Act.IndexOf(_find ?? "", StringComparison.OrdinalIgnoreCase) >= 0)
                    shown.Add(r);

            bool first = true;
            foreach (var r in shown)
            {
                var line = RowLine(r, g, first);
                first = false;
                // Each line is registered under its problem key, and an open detail under the same
                // key, so a key can find all its borders.
                Register(r.P.Key, line);
                body.Children.Add(line);
                // Only ordinary rows get standing lines. Kept rows get their line and detail
                // alone.
                var standing = StandingLines(r);
                if (standing != null) body.Children.Add(standing);
                // The detail sits directly under the one row whose Id equals _open.
                if (r.Id == _open)
                {
                    var detail = Detail(r.P, r.Path);
                    Register(r.P.Key, detail);
                    body.Children.Add(detail);
                }
            }
            foreach (var r in g.Kept)
            {
                if (!Found(r) && g.Act.IndexOf(_find ?? "", StringComparison.OrdinalIgnoreCase) < 0) continue;
                var line = RowLine(r, g, first);
                first = false;
                Register(r.P.Key, line);
                body.Children.Add(line);
                if (r.Id == _open)
                {
                    var detail = Detail(r.P, r.Path);
                    Register(r.P.Key, detail);
                    body.Children.Add(detail);
                }
            }
            foreach (var r in g.Notes)
            {
                // Notes show only on their own match; the group's act text does not pull them in.
                if (!Found(r)) continue;
                var note = NoteRow(r, first);
                first = false;
                Register(r.P.Key, note);
                body.Children.Add(note);
            }

            // The waiting line counts only the rows shown. Example: two shown rows from one sheet
            // read "2 wait for A-101's unit", and a single row reads "It waits for A-101's unit".
            List<string> waiting = WaitingOn(shown);
            if (waiting.Count > 0)
            {
                int count = WaitCount(shown);
                string who = waiting.Count == 1 && count == 1
                    ? "It waits for " + waiting[0]
                    : count + " wait for " + string.Join(", ", waiting);
                body.Children.Add(GreyLine(who + "'s unit (Set the Drawing's Unit, above) — anything redrawn before it would come out the wrong size.", false));
            }

            string head = HealthPlan.HeadCount(g);
            // The standard head actions take precedence. The batch button is the fallback and is
            // null for a group that is not a batch.
            UIElement acts = StandardHeadActs(g);
            if (acts == null) acts = BatchButton(g);
            return GroupShell(g.Key, g.Act, g.Hue, head, body, shut, acts);
        }

        /// <summary>
        /// Returns the distinct sheets, in first-seen order, of rows whose Leg.Why is exactly "fix
        /// the unit first".
        /// </summary>
        static List<string> WaitingOn(List<LandscapeSuite.Core.HealthRow> rows)
        {
            var sheets = new List<string>();
            foreach (var r in rows)
            {
                if (r.Leg == null || r.Leg.Why != "fix the unit first") continue;
                string sheet = HealthPlan.Sheet(r.Path);
                if (!sheets.Contains(sheet)) sheets.Add(sheet);
            }
            return sheets;
        }

        static int WaitCount(List<LandscapeSuite.Core.HealthRow> rows)
        {
            int n = 0;
            foreach (var r in rows)
                if (r.Leg != null && r.Leg.Why == "fix the unit first") n++;
            return n;
        }

        Button BatchButton(HealthGroup g)
        {
            if (g == null || !g.Batch) return null;
            int n = g.Paths.Count;
            // The unit group runs "dunitall", and every other group runs "dgroupall:" followed by
            // its key.
            string command = g.Key == "unit" ? "dunitall" : "dgroupall:" + g.Key;
            // With no batch under way, the tip borrows the first word after the first comma in
            // BatchWord's label, lowercased. While a batch runs, the tip is the _batch text, and
            // the fifth argument to Act is false.
            string tip = string.IsNullOrEmpty(_batch)
                ? "Lists the " + n + " drawings first; then each is opened in front of you, "
                  + HealthPlan.BatchWord(g.Key, n).Split(',')[1].Trim().Split(' ')[0].ToLowerInvariant()
                  + ", saved and closed — one after another. A drawing already open is fixed and left open, not saved. Esc stops after the current one."
                : _batch;
            Button b = Act(HealthPlan.BatchWord(g.Key, n), command, KeysOfRows(g.Rows), false, string.IsNullOrEmpty(_batch), tip);
            b.Margin = new Thickness(0);
            _groupActs.Add(b);
            return b;
        }

        /// <summary>
        /// Collects each row's problem key once, in row order. Rows without a problem and empty
        /// keys are skipped.
        /// </summary>
        static List<string> KeysOfRows(List<LandscapeSuite.Core.HealthRow> rows)
        {
            var keys = new List<string>();
            foreach (var r in rows)
                if (r.P != null && !string.IsNullOrEmpty(r.P.Key) && !keys.Contains(r.P.Key))
                    keys.Add(r.P.Key);
            return keys;
        }
    }
}
