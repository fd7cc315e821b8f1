using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LandscapeSuite.UI
{
    public partial class IssueWindow : Window
    {
        // The comments with Done Become clouds at this issue and no drawing of
        // the set already has their clouds — the issue offers to bind them at
        // the save that lands.
        private System.Collections.Generic.List<LandscapeSuite.Core.Comments.Comment> _doneToBind
            = new System.Collections.Generic.List<LandscapeSuite.Core.Comments.Comment>();
        // Each changed drawing's letter — the sheets' own next letter, or the
        // set's, read once — so the offer names the letter the cloud will
        // carry.
        private readonly System.Collections.Generic.Dictionary<string, string> _bindLetter
            = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rebuilt on every PaintChecks; its tick is carried into the new box, so a repaint never
        /// undoes the user's choice.
        /// </summary>
        private System.Windows.Controls.CheckBox _bindDone;

        /// <summary>
        /// The "Comments" row of the issue's checks, and the Done comments the
        /// issue can bind as clouds.
        /// </summary>
        private void CommentRows(System.Windows.Controls.Grid g)
        {
            // Cleared first so that an early return below leaves nothing to bind, and
            // BindingAtIssue reads false.
            _doneToBind = new List<LandscapeSuite.Core.Comments.Comment>();
            // Comments exist only with ManySeats on; without it there is no Comments row and no
            // Clouds row at all.
            if (!LandscapeSuite.Core.ManySeats.On) return;
            List<LandscapeSuite.Core.Comments.Comment> saved;
            try
            {
                var pf = LandscapeSuite.Data.Db.ProjectFileOf(_c.P.Id);
                saved = string.IsNullOrEmpty(pf)
                    ? new List<LandscapeSuite.Core.Comments.Comment>()
                    : LandscapeSuite.Core.Comments.CommentStore.ReadAll(pf);
            }
            catch (System.Exception ex)
            {
                // A comment store that cannot be read drops the row rather than stopping the
                // check; the issue still goes.
                LandscapeSuite.Core.Fault.Note("IssueWindow — the comments were not read", ex);
                return;
            }
            // No saved comments: neither the Comments row nor the Clouds row is drawn.
            if (saved.Count == 0) return;
            // A comment ON a checked drawing.
            var files = Files();
            // A comment counts when any of its drawings is among the picked sheets' files,
            // compared with DrawingPath.Same rather than by string.
            Func<LandscapeSuite.Core.Comments.Comment, bool> going = c =>
                files.Any(f => c.OnDrawing(f, LandscapeSuite.Core.DrawingPath.Same));
            // What is still open and must be done before the next issue.
            var open = saved.Where(c => c.Open && c.BeforeIssue && going(c)).ToList();
            // Open comments only warn (amber) and never add to the stoppers, so this row can never
            // disable Issue.
            if (open.Count == 0)
                Hn.RowCell(this, g, "Comments", Check("ok",
                    "No comment waits for this issue",
                    "the ones ticked Must Be Done Before the Next Issue are closed", null));
            else
            {
                // Only the spots on drawings going out are named; a comment's other spots stay off
                // the line.
                var onSheets = open.SelectMany(c => c.Spots
                        .Where(s => files.Any(f => LandscapeSuite.Core.DrawingPath.Same(f, s.Drawing)))
                        .Select(s => Path.GetFileNameWithoutExtension(s.Drawing)))
                    .Distinct().ToList();
                // Copied into a local so the Show button's lambda keeps this number even after a
                // later repaint rebuilds the list.
                int first = open[0].Number;
                var show = Hn.BtnSmall(this, "Show", () => CommentsWindow.Open(first, null));
                show.ToolTip = "Opens Comments on them: "
                    + string.Join(", ", open.Select(c => c.No).ToArray());
                Hn.RowCell(this, g, "Comments", Check("amber",
                    open.Count + " still open on " + string.Join(", ", onSheets.ToArray())
                    + " (before the next issue)",
                    "Before It Goes warns, never stops: issue as they are, or close them first", show));
            }
            // Done, unbound, on the drawings going out — tick and the issue
            // binds each as this issue's cloud when its save lands. One tick
            // for the set, rebuilt with PaintChecks every time.
            _bindLetter.Clear();
            // The letters are read once per drawing path; the first sheet met on a path decides
            // that drawing's letter.
            foreach (var s in _c.Picked)
                if (!string.IsNullOrEmpty(s.Path) && !_bindLetter.ContainsKey(s.Path))
                {
                    string L = null;
                    // A letter that cannot be read leaves the path out of the map; ArmBinding then
                    // falls back for that drawing.
                    try { L = LandscapeSuite.Drawing.RevClouds.NextLetter(s); } catch { L = null; }
                    if (!string.IsNullOrEmpty(L)) _bindLetter[s.Path] = L;
                }
            // Done, going out, and not yet bound on any drawing going out; a comment bound only on
            // a drawing staying home is still offered.
            _doneToBind = saved.Where(c => c.State == LandscapeSuite.Core.Comments.CommentState.Done
                && going(c) && !c.Bound.Any(b => files.Any(
                    f => LandscapeSuite.Core.DrawingPath.Same(f, b.Drawing)))).ToList();
            // Nothing to bind: no Clouds row, and _bindDone keeps its old box, which
            // BindingAtIssue ignores because the list is empty.
            if (_doneToBind.Count == 0) return;
            // One letter across the set lets the label name it, e.g. "Rev C"; two or more drawings
            // at different letters get the generic words.
            var letters = _bindLetter.Values.Distinct().ToList();
            string lew = letters.Count == 1 ? "Rev " + letters[0]
                                            : "each sheet's new letter";
            // A first build starts ticked; a rebuild keeps what the old box showed.
            bool bindCurrent = _bindDone == null || _bindDone.IsChecked == true;
            _bindDone = new System.Windows.Controls.CheckBox
            {
                Content = "Bind Them as " + lew + " Clouds When This Issue Goes",
                IsChecked = bindCurrent,
                Foreground = Hn.Br(this, "HnInk"),
                ToolTip = string.Join(", ", _doneToBind.Select(c => c.No).ToArray())
                          + " · one Ctrl+Z per drawing · the revision row names them",
            };
            var lw = new System.Windows.Controls.StackPanel();
            lw.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = _doneToBind.Count + " Done comment"
                       + (_doneToBind.Count == 1 ? "" : "s") + " on the drawings going out",
                Foreground = Hn.Br(this, "HnInk2"),
                FontSize = 11,
            });
            lw.Children.Add(_bindDone);
            // The hint lists at most 8 numbers; the tooltip above names them all.
            lw.Children.Add(Hn.Hint(this,
                string.Join(", ", _doneToBind.Take(8).Select(c => c.No).ToArray())
                + " · one Ctrl+Z per drawing · the row below goes in the title block"));
            Hn.RowCell(this, g, "Clouds", lw);
        }

        /// <summary>Bind at this issue — the set's tick, ticked.</summary>
        private bool BindingAtIssue
        {
            get
            {
                // All four must hold: the feature on, the box built, ticked, and something to
                // bind.
                return LandscapeSuite.Core.ManySeats.On && _bindDone != null
                       && _bindDone.IsChecked == true && _doneToBind.Count > 0;
            }
        }

        /// <summary>The note the issue goes out with, the comment numbers joined
        /// on when this issue binds them.</summary>
        private string NoteWithComments(string note)
        {
            // Without binding the note goes out unchanged, so an empty note stays empty.
            if (!BindingAtIssue) return note;
            string said = "Comments "
                          + string.Join(", ", _doneToBind.Select(c => c.No).ToArray()) + " closed";
            // "Comments C1, C2 closed" joins the typed note with " · ", or stands alone when
            // nothing was typed.
            return string.IsNullOrEmpty(note) ? said : note + " · " + said;
        }

        /// <summary>Arm the at-issue binding before this issue's writes run,
        /// and add any drawing it must also save: a comment's own drawing
        /// going out that is not yet among the paths.</summary>
        private void ArmBinding(System.Collections.Generic.List<string> paths)
        {
            // Cleared first, so an issue that does not bind never runs a hook left by an earlier
            // issue.
            SuitePalette.IssueExtra = null;
            if (!BindingAtIssue) return;
            // The list and letters are copied so the hook keeps this issue's comments even if the
            // window repaints before the writes run.
            var done = _doneToBind.ToList();
            var letters = new System.Collections.Generic.Dictionary<string, string>(
                _bindLetter, StringComparer.OrdinalIgnoreCase);
            // A comment's drawing that goes out but has no title block to write would not
            // otherwise be saved; it is added so its clouds land.
            foreach (var c in done)
                foreach (var spot in c.Spots)
                    if (Files().Any(f => LandscapeSuite.Core.DrawingPath.Same(f, spot.Drawing))
                        && !paths.Any(p => LandscapeSuite.Core.DrawingPath.Same(p, spot.Drawing)))
                        paths.Add(spot.Drawing);
            // Called once per drawing the writes open; the return value is the number of comments
            // bound in that drawing.
            SuitePalette.IssueExtra = (doc, path) =>
            {
                var set = done.Where(c => c.OnDrawing(path, LandscapeSuite.Core.DrawingPath.Same)).ToList();
                if (set.Count == 0) return 0;
                string letter;
                // An exact key hit first, then a DrawingPath.Same match; a drawing with no letter
                // read gets "X".
                if (!letters.TryGetValue(path, out letter))
                    letter = letters.Where(kv => LandscapeSuite.Core.DrawingPath.Same(kv.Key, path))
                                    .Select(kv => kv.Value).FirstOrDefault() ?? "X";
                // Next and NextLetter are set just before Bind(), which reads them from these
                // static fields.
                LandscapeSuite.Drawing.CommentBind.Next = set;
                LandscapeSuite.Drawing.CommentBind.NextLetter = letter;
                string said = LandscapeSuite.Drawing.CommentBind.Bind();
                try
                {
                    // The command line is only told; a failure to say it never stops the binding.
                    var v = LandscapeSuite.PluginEntry.View;
                    if (v != null) v.SayLine("comments › " + said);
                }
                catch { }
                return set.Count;
            };
        }

        // ─── The names on the set's title blocks ────────────────────────────
        private LandscapeSuite.Core.TitleBlocks.TbIssueNames _names
            = new LandscapeSuite.Core.TitleBlocks.TbIssueNames();
        /// <summary>
        /// Keyed case-insensitively by role; the names the last issue printed.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string>
            _lastNames = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private string _lastNamesFrom = "";
        private System.Collections.Generic.List<string> _roles
            = new System.Collections.Generic.List<string>();
        private bool _differOpen; // the "A sheet differs…" line is open

        /// <summary>Read once per window — the last issue's names, the roles the
        /// title block has, and the set's own names.</summary>
        private void ReadNames()
        {
            // Reset before reading, so a failure leaves empty names and no roles rather than the
            // previous window's.
            _names = new LandscapeSuite.Core.TitleBlocks.TbIssueNames();
            _roles = new System.Collections.Generic.List<string>();
            try
            {
                // Without a title block template the roles are read with a null Teach.
                var teach = _tbTemplate != null ? _tbTemplate.Teach : null;
                _roles = LandscapeSuite.Core.TitleBlocks.TbIssued.Roles(teach);
                LandscapeSuite.Data.ProjectRevision last;
                _lastNames = LandscapeSuite.Core.TitleBlocks.TbIssued.LastSetNames(
                    LandscapeSuite.Data.Db.GetRevisions(_c.P.Id), out last);
                _lastNamesFrom = last == null ? "" : IssueLabel(last);
                var people = LandscapeSuite.Core.TitleBlocks.TbPeople.LoadPeople();
                var map = LandscapeSuite.Core.TitleBlocks.TbPeople.LoadMap("pj_tb_last_people");
                // Only the roles the title block has get a name; a role the last issue had but the
                // block lacks is dropped.
                foreach (var role in _roles)
                {
                    // The last issue's names are the offer; otherwise the
                    // team's name for the role.
                    string prev;
                    // A blank or whitespace last name does not count: the team's name for the role
                    // is offered instead.
                    _names.Set[role] = (_lastNames.TryGetValue(role, out prev) && !string.IsNullOrWhiteSpace(prev))
                        ? prev.Trim() : LandscapeSuite.Core.TitleBlocks.TbPeople.NameFor(role, null, map, people);
                }
            }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("IssueWindow.ReadNames", ex); }
        }

        /// <summary>The issue's short name, or its stored label.</summary>
        static string IssueLabel(LandscapeSuite.Data.ProjectRevision r)
        {
            if (r == null) return "";
            // The issue name wins over the stored label, shortened; a revision with neither gives
            // "".
            if (!string.IsNullOrWhiteSpace(r.IssueName))
                return LandscapeSuite.Core.IssueName.Short(r.IssueName.Trim());
            return r.Label ?? "";
        }

        private System.Windows.Controls.Grid _differRows;            // the saved "differs" rows, if any
        /// <summary>
        /// The count of fixed name rows; PaintDiffers removes only the rows at and below this
        /// index.
        /// </summary>
        private int _differAt;                                        // fixed rows above them
        private System.Windows.Controls.StackPanel _differFoot;      // "A Sheet Differs…" and its picker
        private System.Windows.Controls.StackPanel _namesHost;

        /// <summary>The names group. The rows are laid out ONCE and the picker
        /// is redrawn below them: rebuilding both would close the drop-down of
        /// the row being edited.</summary>
        private System.Windows.UIElement NamesGroup()
        {
            _namesHost = new System.Windows.Controls.StackPanel();
            PaintNames();
            return Hn.Group(this, "Names on the Title Blocks",
                "for the set · last time's offered", null, _namesHost);
        }

        /// <summary>The name rows and whatever has been said so far.</summary>
        private void PaintNames()
        {
            // Before NamesGroup has run there is no host, so nothing is painted.
            if (_namesHost == null) return;
            _namesHost.Children.Clear();
            var people = LandscapeSuite.Core.TitleBlocks.TbPeople.LoadPeople();
            var t = Hn.Table(this, 120);
            if (people.Count == 0)
                Hn.Row(this, t, "Names", "Project Info ▸ Team has no "
                       + "people yet — type the team there (anyone, no seat needed)",
                       false, "amber");
            foreach (string role in _roles)
            {
                // Copied so each row's handlers keep their own role rather than the loop variable.
                string role2 = role;
                var cb = NameBox(people, _names.Set.ContainsKey(role) ? _names.Set[role] : "");
                var said = new System.Windows.Controls.TextBlock
                {
                    FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(8, 0, 0, 0),
                };
                // The last issue's name beside the box.
                Action show = delegate
                {
                    said.Text = AsLastTime(role2, cb.SelectedItem as string ?? "");
                };
                show();
                // Each pick writes straight into _names.Set; "" is kept as a role that prints
                // nothing.
                cb.SelectionChanged += (_, __) =>
                {
                    _names.Set[role2] = cb.SelectedItem as string ?? "";
                    show();
                    // The recorded "differs" rows stay, pointed at whichever
                    // sheets print them, whenever the set's name changes.
                    PaintDiffers();
                };
                var cell = new System.Windows.Controls.StackPanel
                { Orientation = System.Windows.Controls.Orientation.Horizontal };
                cell.Children.Add(cb);
                cell.Children.Add(said);
                Hn.RowCell(this, t, role2, cell);
            }
            // The name grid is kept so PaintDiffers can add and remove rows below the fixed ones
            // without rebuilding them.
            _differRows = t;
            _differAt = t.RowDefinitions.Count;
            _namesHost.Children.Add(t);
            PaintDiffers();
        }

        /// <summary>The line beside each name: what the last issue printed for
        /// the role, compared with the name chosen now.</summary>
        private string AsLastTime(string role, string name)
        {
            string prev;
            bool had = _lastNames.TryGetValue(role, out prev) && !string.IsNullOrWhiteSpace(prev);
            bool blank = string.IsNullOrWhiteSpace(name);
            // A blank choice always prints nothing; the line says what it replaces, if anything.
            if (blank) return had ? "was " + prev.Trim() + " at " + _lastNamesFrom + " · prints nothing"
                                  : "nobody · prints nothing";
            // No name last time: "new this issue" when an earlier issue exists, else this is the
            // first issue.
            if (!had) return _lastNamesFrom.Length > 0 ? "new this issue" : "the first issue's";
            // Compared after trimming and case-sensitively: "Ann" and "ann" read as a change.
            return string.Equals(prev.Trim(), name.Trim(), StringComparison.Ordinal)
                ? "as " + _lastNamesFrom
                : "was " + prev.Trim() + " at " + _lastNamesFrom;
        }

        /// <summary>A name box: "" first, everyone on the team by their printed
        /// name, and the name already chosen even if it is no longer there.</summary>
        private System.Windows.Controls.ComboBox NameBox(
            System.Collections.Generic.List<LandscapeSuite.Core.TitleBlocks.TbPerson> people, string selected)
        {
            var cb = new System.Windows.Controls.ComboBox
            {
                Height = 22, Width = 160, FontSize = 11,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            };
            // "" is always first, so every box can be cleared to print nothing.
            cb.Items.Add("");
            foreach (var p in people)
                if (!cb.Items.Contains(p.Name)) cb.Items.Add(p.Name);
            // A chosen name no longer on the team is still offered, so the box can show it and it
            // is not lost.
            if (!string.IsNullOrWhiteSpace(selected) && !cb.Items.Contains(selected))
                cb.Items.Add(selected);
            cb.SelectedItem = string.IsNullOrWhiteSpace(selected) ? "" : selected;
            return cb;
        }

        /// <summary>Redraw what follows the name rows: the recorded differing
        /// pairs and "A Sheet Differs…". This is the only rebuild of them — a
        /// combo box whose popup was open when its parent changed would close.</summary>
        private void PaintDiffers()
        {
            if (_differRows == null || _namesHost == null) return;
            // Rows are removed from the bottom up, along with every child on each row, until only
            // the fixed name rows remain.
            while (_differRows.RowDefinitions.Count > _differAt)
            {
                int last = _differRows.RowDefinitions.Count - 1;
                foreach (System.Windows.UIElement el in _differRows.Children.Cast<System.Windows.UIElement>()
                    .Where(x => System.Windows.Controls.Grid.GetRow(x) == last).ToList())
                    _differRows.Children.Remove(el);
                _differRows.RowDefinitions.RemoveAt(last);
            }
            // Each entry is read as sheet id, role and printed name, in that order.
            var diff = _names.DiffRows();
            foreach (var d in diff)
            {
                string sheetId = d[0], role = d[1], printed = d[2];
                var row = new System.Windows.Controls.DockPanel { LastChildFill = true };
                var back = Hn.BtnSmall(this, "Same as the Set", () =>
                {
                    _names.SameAsTheSet(sheetId, role);
                    PaintDiffers();
                });
                back.ToolTip = "This sheet prints the set's " + role + " again.";
                System.Windows.Controls.DockPanel.SetDock(back, System.Windows.Controls.Dock.Right);
                row.Children.Add(back);
                row.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = SheetWord(sheetId) + " · " + role + " " + printed,
                    FontSize = 11.5, Foreground = Hn.Br(this, "HnAmber"),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                });
                Hn.RowCell(this, _differRows,
                    diff.Count == 1 ? "One Sheet Differs" : "A Sheet Differs", row);
            }
            // The old foot panel is replaced, never stacked: there is only ever one below the
            // rows.
            if (_differFoot != null) _namesHost.Children.Remove(_differFoot);
            _differFoot = new System.Windows.Controls.StackPanel
            { Margin = new System.Windows.Thickness(0, 4, 0, 2) };
            // With the picker open the add button is hidden; it shows again on Keep or Cancel.
            if (_differOpen) _differFoot.Children.Add(DifferPicker());
            else if (_roles.Count > 0 && DifferSheets().Count > 0)
            {
                // Only where it can act: a sheet going out, and a role to move.
                var add = Hn.BtnSmall(this, "＋ A Sheet Differs…",
                    () => { _differOpen = true; PaintDiffers(); });
                add.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                add.ToolTip = "One sheet going out prints another name for one role; the rest keep the set's.";
                _differFoot.Children.Add(add);
            }
            _namesHost.Children.Add(_differFoot);
        }

        /// <summary>Sheets going out with an id.</summary>
        private System.Collections.Generic.List<LandscapeSuite.Data.ProjectSheet> DifferSheets()
        {
            // Sheets without an id cannot be told apart in _names, so they are never offered.
            return UpSheets().Where(s => s != null && !string.IsNullOrEmpty(s.Id)).ToList();
        }

        private System.Windows.UIElement DifferPicker()
        {
            var rows = DifferSheets();
            var people = LandscapeSuite.Core.TitleBlocks.TbPeople.LoadPeople();
            var line = new System.Windows.Controls.StackPanel
            { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var sheet = new System.Windows.Controls.ComboBox
            {
                Height = 22, Width = 120, FontSize = 11,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            };
            foreach (var s in rows)
                sheet.Items.Add(new ComboBoxItem { Content = SheetWord(s.Id), Tag = s.Id });
            if (sheet.Items.Count > 0) sheet.SelectedIndex = 0;
            var role = new System.Windows.Controls.ComboBox
            {
                Height = 22, Width = 110, FontSize = 11,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(4, 0, 0, 0),
            };
            foreach (var r in _roles) role.Items.Add(r);
            // The second role is preselected when there is one, else the only one.
            if (role.Items.Count > 1) role.SelectedIndex = 1; else if (role.Items.Count > 0) role.SelectedIndex = 0;
            var who = NameBox(people, "");
            who.Width = 120; who.Margin = new System.Windows.Thickness(4, 0, 0, 0);
            var keep = Hn.BtnSmall(this, "Keep", () =>
            {
                var si = sheet.SelectedItem as ComboBoxItem;
                string r = role.SelectedItem as string;
                string n = who.SelectedItem as string;
                // No sheet or role picked does nothing; no name picked says so in the footer and
                // keeps the picker open.
                if (si == null || string.IsNullOrEmpty(r)) return;
                if (string.IsNullOrWhiteSpace(n))
                { Foot("amber", "Pick the name " + SheetWord((string)si.Tag) + " prints for " + r + "."); return; }
                _names.Differ((string)si.Tag, r, n);
                _differOpen = false;
                PaintDiffers();
            });
            keep.Margin = new System.Windows.Thickness(6, 0, 0, 0);
            var cancel = Hn.BtnSmall(this, "Cancel", () => { _differOpen = false; PaintDiffers(); });
            cancel.Margin = new System.Windows.Thickness(4, 0, 0, 0);
            line.Children.Add(sheet); line.Children.Add(role); line.Children.Add(who);
            line.Children.Add(keep); line.Children.Add(cancel);
            return line;
        }

        /// <summary>What the rows call a sheet: its sheet number when it is
        /// known, else its stored number, else its layout.</summary>
        private string SheetWord(string sheetId)
        {
            // The picked sheets are searched first, then the whole set, so a sheet staying home is
            // still named.
            var s = _c.Picked.FirstOrDefault(x => x.Id == sheetId)
                ?? _c.Set.FirstOrDefault(x => x != null && x.Id == sheetId);
            if (s == null) return "a sheet";
            try
            {
                var ctx = LandscapeSuite.Core.SheetSet.CtxFor(_c.P, LandscapeSuite.Data.Db.GetSheets(_c.P.Id), null);
                // A context that cannot be built falls back to the stored number, then the layout
                // name.
                string n = SheetOps.NumberOf(s, ctx);
                if (!string.IsNullOrWhiteSpace(n)) return ShortNumber(n);
            }
            catch { }
            if (!string.IsNullOrWhiteSpace(s.Number)) return ShortNumber(s.Number);
            return s.Layout ?? "a sheet";
        }

        /// <summary>A number without its prefix: A-200 → 200, PLN-201 → 201.</summary>
        static string ShortNumber(string n)
        {
            string s = (n ?? "").Trim();
            // Everything after the last '-', '_' or space. A trailing separator keeps the whole:
            // "A-" stays "A-"; "L 101" gives "101".
            int dash = s.LastIndexOfAny(new[] { '-', '_', ' ' });
            return dash < 0 || dash >= s.Length - 1 ? s : s.Substring(dash + 1);
        }

        private System.Windows.Controls.StackPanel _statusHost;

        /// <summary>The status cell: the words it prints, or the box that
        /// changes them.</summary>
        private System.Windows.UIElement StatusCell()
        {
            _statusHost = new System.Windows.Controls.StackPanel();
            PaintStatus();
            return _statusHost;
        }

        private void PaintStatus()
        {
            if (_statusHost == null) return;
            _statusHost.Children.Clear();
            // The purpose name is read fresh, so the editor always follows the current pill.
            string purpose = Purposes[_purpose][0];
            if (_statusEditing)
            {
                var box = new System.Windows.Controls.TextBox
                {
                    Text = OwnWords(purpose), Height = 22,
                    FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                    FontSize = 12, VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                    Padding = new System.Windows.Thickness(4, 0, 4, 0),
                    Background = Hn.Br(this, "HnSunken"), BorderBrush = Hn.Br(this, "HnEdge"),
                    BorderThickness = new System.Windows.Thickness(1), Foreground = Hn.Br(this, "HnInk"),
                };
                _statusHost.Children.Add(box);
                _statusHost.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "your office's words for " + purpose + ", exactly as typed · "
                           + "a {part} still fills ({PURPOSE} · {Purpose Code} · {Stage} · {Set Rev})",
                    FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"),
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                });
                var line = new System.Windows.Controls.StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Margin = new System.Windows.Thickness(0, 3, 0, 0),
                };
                var keep = Hn.BtnSmall(this, "Keep the Words", () => KeepWords(purpose, box.Text));
                keep.ToolTip = "Every " + purpose + " issue of this project prints these words from now on; "
                               + "issues already out keep what they printed.";
                var back = Hn.BtnSmall(this, "Cancel", () => { _statusEditing = false; PaintStatus(); });
                back.Margin = new System.Windows.Thickness(4, 0, 0, 0);
                line.Children.Add(keep);
                line.Children.Add(back);
                _statusHost.Children.Add(line);
                // Focus waits for Loaded; the box is not yet in the tree when it is built.
                box.Loaded += (_, __) => { box.Focus(); box.SelectAll(); };
                return;
            }
            _statusText = new System.Windows.Controls.TextBlock
            {
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 12, FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = Hn.Br(this, "HnInk"),
                TextWrapping = System.Windows.TextWrapping.Wrap,
            };
            _statusHost.Children.Add(_statusText);
            _statusSub = new System.Windows.Controls.TextBlock
            {
                FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"),
                TextWrapping = System.Windows.TextWrapping.Wrap,
            };
            _statusHost.Children.Add(_statusSub);
            var edit = Hn.BtnSmall(this, "Change the Words…",
                () => { _statusEditing = true; PaintStatus(); });
            edit.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            edit.Margin = new System.Windows.Thickness(0, 3, 0, 0);
            edit.ToolTip = "The words the status cell prints for " + purpose + " in your office's own words, "
                           + "set once for every " + purpose + " issue.";
            _statusHost.Children.Add(edit);
            SayStatus();
        }

        private System.Windows.Controls.TextBlock _statusText, _statusSub;
        private bool _statusEditing;

        private void SayStatus()
        {
            string purpose = Purposes[_purpose][0];
            if (_statusText != null) _statusText.Text = StatusNow();
            if (_statusSub != null)
                _statusSub.Text = "your office's words for " + purpose + ", set once · every " + purpose
                                  + " issue prints them";
        }

        /// <summary>Exactly the office's words for a purpose, as typed — read for
        /// the edit box; words with a {part} in them show the {part} as typed.</summary>
        private string OwnWords(string purpose)
        {
            try
            {
                string w = (_rules ?? LandscapeSuite.Core.IssueName.Current()).StatusFor(purpose);
                // Words with a {part} open the editor as the template was typed, so the part
                // still fills at each issue.
                return w;
            }
            catch { return StatusNow(); }
        }

        /// <summary>Remember the words for a purpose in the sheet set's naming
        /// settings, exactly as the office typed them. Issues already out keep
        /// what they printed.</summary>
        private void KeepWords(string purpose, string words)
        {
            // An empty entry is kept as empty, which the footer reads as the purpose and its code.
            string typed = (words ?? "").Trim();
            try
            {
                var n = LandscapeSuite.Core.SheetSet.LoadNaming();
                LandscapeSuite.Core.IssueNamePicks.SetStatus(n, purpose, typed);
                LandscapeSuite.Core.SheetSet.SaveNaming(n);
                // Rules are reread after saving so the status line and StatusNow show the new
                // words at once.
                _rules = LandscapeSuite.Core.IssueName.Current();
                _statusEditing = false;
                PaintStatus();
                Foot("ok", "Kept: every " + purpose + " issue prints "
                           + (typed.Length == 0 ? "the purpose and its code" : "\"" + StatusNow() + "\"")
                           + " · issues already out keep their words");
            }
            catch (System.Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("IssueWindow.KeepWords", ex);
                Foot("bad", "The words were not kept: " + ex.Message);
            }
        }

        /// <summary>"last issue's words at &lt;date&gt; stay as printed; this issue
        /// adds its own". Null on the first issue — nothing was printed yet.</summary>
        private string FrozenLine()
        {
            try
            {
                var revs = LandscapeSuite.Data.Db.GetRevisions(_c.P.Id);
                // revs[0] is taken as the last issue; with no revisions the line is omitted.
                var last = revs.Count > 0 ? revs[0] : null;
                if (last == null) return null;
                return IssueLabel(last) + "'s words stay as printed ("
                       + LandscapeSuite.Core.TitleBlocks.TbIssued.DateWords(last.Date)
                       + ", its names, its row); "
                       + (string.IsNullOrEmpty(_issueName) ? "this issue" : LandscapeSuite.Core.IssueName.Short(_issueName))
                       + " adds its own row.";
            }
            catch { return null; }
        }

        /// <summary>Freeze what this issue printed into its own row — its names,
        /// its status words, and the printed words of the sheets going out.</summary>
        private void KeepIssued(LandscapeSuite.Data.ProjectRevision rev)
        {
            // A revision without an id cannot hold the frozen words, so nothing is kept.
            if (rev == null || string.IsNullOrEmpty(rev.Id)) return;
            try
            {
                // The names and status are kept first and separately: a failure writing the
                // printed words below does not lose them.
                LandscapeSuite.Core.TitleBlocks.TbIssued.Keep(rev.Id, _names, StatusNow(), null);
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("IssueWindow.KeepIssued — the names and the status words", ex); }
            // And the printed words.
            try
            {
                // Only the sheets whose letter moves are frozen; a reissued-unchanged sheet in an
                // own issue is left out.
                LandscapeSuite.Core.TitleBlocks.TbIssued.Keep(rev.Id, null, null,
                    LandscapeSuite.Core.TitleBlocks.TbIssued.PlanWords(_c.P, UpSheets()));
            }
            catch (Exception ex2) { LandscapeSuite.Core.Fault.Note("IssueWindow.KeepIssued — the printed words", ex2); }
        }

        // ─── Issue Name Settings' figures ───────────────────────────────────

        private int _purpose = 2; // IssueName.Purposes index
        private string _issueName = ""; // current plan, kept for Go and PDF
        private int _issueNo;           // its issue number, as reserved
    }
}
