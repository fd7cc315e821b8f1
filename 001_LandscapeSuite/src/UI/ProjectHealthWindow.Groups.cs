/*
 * Lays out the health window's findings grouped by drawing. RowsByDrawing gathers every row, kept
 * row and note from _groups into lists keyed by full path, or by JobKey for rows with no path, and
 * first splits paper findings that name drawings with SheetHealth.ByDrawing. PaintByDrawing joins
 * the window's own drawing list with those keys, and for each drawing builds a foldable
 * DrawingLine, puts it on the clean strip, or skips it under the search in _find. DrawingLine and
 * GroupShell write their fold state into _shut and their outer border into _heads under their key.
 * RowLine builds one finding row whose actions are split by FoldOf, and a click on it toggles
 * _open and repaints through PaintBody.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Comments;
using LandscapeSuite.Core.Laying;

namespace LandscapeSuite.UI
{
    /// <summary>Health window: open findings listed per drawing, clean drawings on one strip, a ready panel when nothing is left.</summary>
    public partial class ProjectHealthWindow : Window
    {
        // Group headstone: a click folds the body and flips the chevron; the fold is kept per key, so a fresh paint keeps it.
        Border GroupShell(string key, string title, string hue, string count, UIElement content, bool shut, UIElement headAct)
        {
            // Children docked Left or Right go in first and the title is added last, so with
            // LastChildFill the title takes whatever width the chevron, count and head action
            // leave.
            var hp = new DockPanel { LastChildFill = true, MinHeight = RowH };
            // The head action swallows its own click so it does not fold the group.
            if (headAct != null)
            {
                var wedge = new Border { Child = headAct, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Arrow };
                wedge.MouseLeftButtonUp += (s, e) => e.Handled = true;
                DockPanel.SetDock(wedge, Dock.Right); hp.Children.Add(wedge);
            }
            var chev = new TextBlock { Text = shut ? "▸" : "▾", FontSize = 11, Width = 17, Foreground = Br(Ink2Hex), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(chev, Dock.Left); hp.Children.Add(chev);
            // The count is docked Right after the head action, so it sits just to the left of that
            // action.
            if (!string.IsNullOrEmpty(count))
            {
                var n = new TextBlock { Text = count, FontSize = 11, Foreground = Br(Ink3Hex), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0), ToolTip = count };
                DockPanel.SetDock(n, Dock.Right); hp.Children.Add(n);
            }
            hp.Children.Add(new TextBlock { Text = title, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Br(string.IsNullOrEmpty(hue) ? InkHex : hue), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4), ToolTip = title });
            // The bottom edge is drawn only while the body is shown, which separates the head from
            // the rows; a shut group shows no line.
            var header = new Border { Background = Br("#434343"), BorderBrush = Br("#212121"), BorderThickness = new Thickness(0, 0, 0, shut ? 0 : 1), Padding = new Thickness(9, 0, 9, 0), Cursor = Cursors.Hand, Child = hp };
            var bodyHost = new ContentControl { Content = content, Visibility = shut ? Visibility.Collapsed : Visibility.Visible };
            // The toggle reads the body's current visibility instead of the captured shut flag, so
            // repeated clicks keep alternating. The new state goes into _shut under the key, so a
            // repaint can rebuild the group the way the user left it.
            header.MouseLeftButtonUp += (a, b) => Safe("fold", () => { bool cl = bodyHost.Visibility == Visibility.Visible; _shut[key] = cl; bodyHost.Visibility = cl ? Visibility.Collapsed : Visibility.Visible; chev.Text = cl ? "▸" : "▾"; header.BorderThickness = new Thickness(0, 0, 0, cl ? 0 : 1); });
            var set = new Border { Background = Br("#383838"), BorderBrush = Br("#212121"), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 8), Child = new StackPanel { Children = { header, bodyHost } } };
            // Each build replaces the entry for this key, so _heads always holds the most recently
            // painted border.
            _heads[key] = set; return set;
        }

        /// <summary>One line per drawing with findings, clean drawings on one strip, the project's own line last, the ready panel when nothing is there.</summary>
        FrameworkElement PaintByDrawing()
        {
            var body = new StackPanel();
            var raw = RowsByDrawing();
            var paths = new List<string>();
            // Drawings from _dwgs come first and keep their order. Empty entries are skipped, and
            // duplicates are found with HealthPlan.HasPath rather than plain string equality.
            foreach (var p in _dwgs) if (!string.IsNullOrEmpty(p) && !HealthPlan.HasPath(paths, p)) paths.Add(p);
            // Next come drawings that have rows but are not in _dwgs, so their findings still get
            // a line. The project key is held back for its own line at the end.
            foreach (var kDict in raw) if (kDict.Key != JobKey && !HealthPlan.HasPath(paths, kDict.Key)) paths.Add(kDict.Key);
            var clean = new List<string>();
            int outstandingDwg = 0;
            foreach (var path in paths)
            {
                List<HealthRow> rows;
                // A drawing with no rows and no notes is clean. One that has only notes goes on
                // with an empty row list, so its notes still get a line.
                if (!TryRows(raw, path, out rows) || rows.Count == 0) { if (NotesOf(path).Count == 0) { clean.Add(path); continue; } rows = new List<HealthRow>(); }
                // A drawing counts as clean when it has no notes and every row only waits for the
                // drawing to be opened.
                if (NotesOf(path).Count == 0 && rows.TrueForAll(OnlyWaitsToOpen)) { clean.Add(path); continue; }
                var under = new List<HealthRow>();
                foreach (var r in rows)
                    if (Found(r))
                        under.Add(r);
                // While a search is active, a drawing is dropped when none of its rows pass Found
                // and its file name does not contain the search text, ignoring case. A dropped
                // drawing is not added to the clean list either.
                if (under.Count == 0 && !string.IsNullOrEmpty(_find) && HealthPlan.FileName(path).IndexOf(_find, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                // With a search, only matching rows are shown. A drawing that matches by name
                // alone gets a line with no rows and a count of 0. Without a search, all rows are
                // shown.
                body.Children.Add(DrawingLine(path, under.Count > 0 || !string.IsNullOrEmpty(_find) ? under : rows));
                outstandingDwg++;
            }
            // Clean-up strip only when there are clean drawings and no search.
            if (clean.Count > 0 && string.IsNullOrEmpty(_find))
                body.Children.Add(CleanStrip(clean));
            // The project's own findings get their own line.
            List<HealthRow> jobRows; if (raw.TryGetValue(JobKey, out jobRows) && jobRows.Count > 0)
            {
                var js = new List<HealthRow>();
                foreach (var r in jobRows) if (Found(r)) js.Add(r);
                if (js.Count > 0) body.Children.Add(DrawingLine(JobKey, js));
            }
            // The ready panel needs no drawing line, no clean drawing and no project rows at all.
            // Project rows that exist but are hidden by the filter still keep the panel away.
            if (outstandingDwg == 0 && clean.Count == 0 && (jobRows == null || jobRows.Count == 0))
                body.Children.Add(ReadyPanel());
            return body;
        }

        // Notes that only wait for a drawing to be opened do not make the drawing outstanding.
        static bool OnlyWaitsToOpen(HealthRow r) { var p = r?.P; return p != null && p.Producer == "closedrows" && HealthPlan.IsNote(p) && (p.Key ?? "").StartsWith("closedrows:cannot:", StringComparison.Ordinal); }

        /// <summary>Rows of one drawing, matched by path rather than by exact key.</summary>
        static bool TryRows(Dictionary<string, List<HealthRow>> byPath, string path, out List<HealthRow> rows)
        {
            rows = null;
            // This is a linear scan, and the first key HealthPlan.SamePath accepts wins. The
            // project key is skipped so a drawing never picks up project-level rows. The list
            // handed back is the one stored in the map.
            foreach (var hit in byPath)
                if (hit.Key != JobKey && HealthPlan.SamePath(hit.Key, path)) { rows = hit.Value; return true; }
            return false;
        }

        /// <summary>
        /// Keys are compared ignoring case. Each list can mix findings, kept rows and notes, and
        /// DrawingLine tells them apart with HealthPlan.IsNote.
        /// </summary>
        Dictionary<string, List<HealthRow>> RowsByDrawing()
        {
            var m = new Dictionary<string, List<HealthRow>>(StringComparer.OrdinalIgnoreCase);
            // Sheet findings that name drawings are split per drawing.
            var sheets = new List<Problem>();
            foreach (var g in _groups)
            {
                // A paper finding that lists at least one line with a path is held back to be
                // split per drawing. Every other row is filed under its own path.
                foreach (var r in g.Rows) { if (r.P != null && r.P.Producer == "paper" && r.P.Lines != null && r.P.Lines.Exists(x => x != null && !string.IsNullOrEmpty(x.Path))) { sheets.Add(r.P); continue; } Put(m, r); }
                foreach (var r in g.Kept) Put(m, r);
                foreach (var r in g.Notes) Put(m, r);
            }
            // Each split sheet problem becomes a new row that has only P and Path set, so it is
            // filed under that drawing's path.
            foreach (var sp in SheetHealth.ByDrawing(sheets)) Put(m, new HealthRow { P = sp, Path = sp.Path });
            return m;
        }

        static void Put(Dictionary<string, List<HealthRow>> d, HealthRow r)
        {
            // Keys are built with Full, so two spellings of one drawing land in the same list. A
            // row with no path goes under the project key.
            var k = string.IsNullOrEmpty(r.Path) ? JobKey : Full(r.Path);
            List<HealthRow> l; if (!d.TryGetValue(k, out l)) { l = new List<HealthRow>(); d[k] = l; }
            l.Add(r);
        }

        // Drawing line: category wedge, sheet number, file name, count, first finding, age; a click folds its rows
        Border DrawingLine(string path, List<HealthRow> rows)
        {
            bool job = path == JobKey;
            // The fold key is built from the full path, or from "job" for the project line, so a
            // drawing keeps its folded state across repaints.
            string key = "dwg:" + (job ? "job" : Full(path));
            // The count skips notes and held rows whose hold is not counted. For example, three
            // findings, one held with Counted false, plus two notes give 2.
            int count = 0; foreach (var r in rows) if (!HealthPlan.IsNote(r.P)) if (r.Hold == null || r.Hold.Counted) count++;
            bool shut = Shut(key, true);
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });     // category wedge
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });    // Sheet number
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // File name
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });    // Count
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) }); // First finding
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });       // Age or open

            // Category color of the drawing.
            var cat = job || CategoryOf == null ? null : SafeCat(path);
            var wedge = new Border { Background = Br(cat != null ? cat[0] : "#4E4E4E") };
            if (cat != null) wedge.ToolTip = cat[1];
            Grid.SetColumn(wedge, 0); g.Children.Add(wedge);
            var num = new TextBlock { Text = job ? "—" : HealthPlan.Sheet(path), FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Br(job ? Ink3Hex : InkHex), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 6, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(num, 1); g.Children.Add(num);
            var name = new TextBlock { Text = job ? "The Project (No Drawing)" : HealthPlan.SheetName(path), FontSize = 12, Foreground = Br(InkHex), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, ToolTip = job ? "The Project's Own Choices — No Drawing Touched" : path, Margin = new Thickness(0, 6, 8, 6) };
            Grid.SetColumn(name, 2); g.Children.Add(name);
            var cnt = Hn.Number(new TextBlock { Text = count.ToString(), FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Br(Ink2Hex), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 10, 0) });
            Grid.SetColumn(cnt, 3); g.Children.Add(cnt);
            // With no rows, the summary falls back to the first note's text, or to an empty string
            // when there are no notes.
            var first = rows.Count == 0 ? (NotesOf(path).Count > 0 ? NotesOf(path)[0].Text : "") : HealthPlan.Sentence(rows[0].P, rows[0].Path);
            var s = new TextBlock { Text = first, FontSize = 12, Foreground = Br(Ink2Hex), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, ToolTip = first, Margin = new Thickness(0, 6, 10, 6) };
            Grid.SetColumn(s, 4); g.Children.Add(s);
            // The last column reads "no drawing" for the project line, "open" plus the
            // read-from-save word for an open drawing, and otherwise the drawing's age.
            var age = new TextBlock { Text = job ? "no drawing" : IsOpen(path) ? "open" + ReadFromSaveWord(path) : AgeOf(path), FontSize = 11, Foreground = Br(Ink3Hex), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(age, 5); g.Children.Add(age);

            var line = new Border { Background = Br("#383838"), BorderBrush = Br("#212121"), BorderThickness = new Thickness(0, 0, 0, shut ? 0 : 1), MinHeight = 30, Cursor = Cursors.Hand, Child = g };
            var body = new StackPanel { Visibility = shut ? Visibility.Collapsed : Visibility.Visible };
            // Only the first row is told it is first, so it can leave off its top border.
            bool first2 = true;
            foreach (var r in rows)
            {
                var gr = GroupOfRow(r);
                FrameworkElement rowUi = HealthPlan.IsNote(r.P) ? (FrameworkElement)NoteRow(r, first2) : RowLine(r, gr, first2); first2 = false;
                Register(r.P.Key, rowUi as Border); body.Children.Add(rowUi);
                // Standing lines under a finding, when it has any:
                if (!HealthPlan.IsNote(r.P)) { var kept = StandingLines(r); if (kept != null) body.Children.Add(kept); }
                // The detail for the row whose Id equals _open goes right after that row and its
                // standing lines. It is registered under the same key as the row.
                if (r.Id == _open && !HealthPlan.IsNote(r.P)) { var det = Detail(r.P, r.Path); Register(r.P.Key, det); body.Children.Add(det); }
            }
            // Notes from NotesOf come after all rows, separately from any note rows already in the
            // list.
            foreach (var n in NotesOf(path)) body.Children.Add((FrameworkElement)NoteLine(n, path));
            // This uses the same toggle as GroupShell but has no chevron to flip. Its state is
            // kept in _shut under the drawing's key.
            line.MouseLeftButtonUp += (a, b) => Safe("line", () => { bool cl = body.Visibility == Visibility.Visible; _shut[key] = cl; body.Visibility = cl ? Visibility.Collapsed : Visibility.Visible; line.BorderThickness = new Thickness(0, 0, 0, cl ? 0 : 1); });
            var set = new Border { BorderBrush = Br("#212121"), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 4), Child = new StackPanel { Children = { line, body } } };
            _heads[key] = set; return set;
        }

        HealthGroup GroupOfRow(HealthRow r)
        {
            // Every group's three lists are searched in order. The first group holding the row is
            // returned, and null when no group holds it.
            foreach (var gr in _groups) if (gr.Rows.Contains(r) || gr.Kept.Contains(r) || gr.Notes.Contains(r)) return gr;
            return null;
        }

        /// <summary>
        /// An exception from CategoryOf is recorded with Fault.Note and treated as no category, so
        /// one bad drawing cannot stop the paint.
        /// </summary>
        string[] SafeCat(string path) { try { return CategoryOf == null ? null : CategoryOf(path); } catch (Exception ex) { Fault.Note("ProjectHealthWindow — a drawing's category", ex); return null; } }

        // One quiet line for every drawing clean: ✓ + sheet numbers, nothing to fix — wraps
        Border CleanStrip(List<string> clean)
        {
            var t = new TextBlock { FontSize = 11.5, Foreground = Br("#8B939C"), TextWrapping = TextWrapping.Wrap, LineHeight = LineH };
            t.Inlines.Add(new System.Windows.Documents.Run("✓ ") { Foreground = Br(OkHex), FontWeight = FontWeights.SemiBold });
            // The label follows the count: 1 gives "1 drawing clean · " and 3 give "3 drawings
            // clean · ".
            t.Inlines.Add(new System.Windows.Documents.Run(clean.Count + (clean.Count == 1 ? " drawing clean · " : " drawings clean · ")));
            for (int i = 0; i < clean.Count; i++)
            {
                t.Inlines.Add(new System.Windows.Documents.Run(HealthPlan.Sheet(clean[i])) { Foreground = Br(Ink2Hex), ToolTip = clean[i] });
                // The separator goes only between sheet numbers, never after the last one. Each
                // number carries its full path as a tooltip.
                if (i < clean.Count - 1) t.Inlines.Add(new System.Windows.Documents.Run(" · "));
            }
            return new Border { Background = Br("#383838"), BorderBrush = Br("#212121"), BorderThickness = new Thickness(1), Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 4, 0, 8), Child = t };
        }

        /// <summary>Nothing left: "Ready to Issue" with what was read, or "Nothing was checked" when no check ran.</summary>
        Border ReadyPanel()
        {
            var st = new StackPanel();
            // A check counts as having run when _facts.Ran holds text, and that choice picks both
            // the heading and the hint line at the end.
            bool ran = !string.IsNullOrEmpty(_facts.Ran);
            st.Children.Add(new TextBlock { Text = ran ? "Ready to Issue" : "Nothing was checked", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Br(ran ? OkHex : Ink2Hex) });
            var lines = new List<string>();
            // The time is added only when ReadAt was set to something other than the default
            // DateTime.
            if (ran) lines.Add("Every check ran" + (_facts.ReadAt != default(DateTime) ? " at " + _facts.ReadAt.ToString("HH:mm") : "") + " (" + _facts.Ran + ")");
            // Every non-empty entry in _dwgs is counted.
            int shown = 0; foreach (var p in _dwgs) if (!string.IsNullOrEmpty(p)) shown++;
            int saved = _facts.ReadFromSave == null ? 0 : _facts.ReadFromSave.Count;
            // For 5 drawings, 2 saves and 0 unread this reads "5 drawings, 2 from their last
            // save". For 0 saves and 3 unread it reads "5 drawings, 3 placed things could not be
            // read". With both at zero it reads "5 drawings, all read".
            if (shown > 0) lines.Add(shown + (shown == 1 ? " drawing" : " drawings") + (saved == 0 && _facts.CouldNotRead == 0 ? ", all read" : ", " + (saved > 0 ? saved + " from their last save" : "") + (_facts.CouldNotRead > 0 ? (saved > 0 ? ", " : "") + _facts.CouldNotRead + " placed things could not be read" : "")));
            if (_muted.Count > 0) lines.Add(_muted.Count + " left as " + (_muted.Count == 1 ? "it is" : "they are") + " (Silenced)");
            int healed = HealedToday();
            if (healed > 0) lines.Add((healed == 1 ? "Put Right on Its Own today: 1" : "Put Right on Its Own today: " + healed));
            if (!string.IsNullOrEmpty(_facts.LastRecord)) lines.Add("Last record: " + _facts.LastRecord);
            if (!ran) lines.Add("Open a project, then Read All Drawings Again.");
            foreach (var l in lines) st.Children.Add(new TextBlock { Text = l, FontSize = 11.5, Foreground = Br(Ink2Hex), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            return new Border { Background = Br("#383838"), BorderBrush = Br("#212121"), BorderThickness = new Thickness(1), Padding = new Thickness(14, 12, 14, 12), Margin = new Thickness(0, 0, 0, 8), Child = st };
        }

        /// <summary>One finding row: key, picture, sentence, count, actions; a click opens or closes its detail.</summary>
        Border RowLine(HealthRow r, HealthGroup g, bool first)
        {
            // A row is open when its Id equals _open, and that decides its background and whether
            // hover is added.
            var p = r.P; bool open = r.Id == _open;
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });      // key
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });      // picture
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 280 }); // sentence
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });      // Copies
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });      // actions

            // The key cell is given no column, so it lands in column 0.
            grid.Children.Add(KeyCell(r));
            var pic = Picture(r, 26); pic.Margin = new Thickness(8, 0, 8, 0);
            Grid.SetColumn(pic, 1); grid.Children.Add(pic);

            var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 10, 6) };
            var phrase0 = HealthRowFold.Plain(HealthPlan.Sentence(p, r.Path));
            // For a held row, the hold rewrites the plain sentence.
            left.Children.Add(new TextBlock { Text = r.Hold != null ? r.Hold.Sentence(phrase0) : phrase0, FontSize = 12, Foreground = Br(InkHex), TextWrapping = TextWrapping.Wrap, ToolTip = string.IsNullOrEmpty(p.Tip) ? null : HealthRowFold.Plain(p.Tip) });
            var sub = HealthRowFold.Plain(SubLine(r));
            if (!string.IsNullOrEmpty(sub)) left.Children.Add(new TextBlock { Text = sub, FontSize = 11, Foreground = Br(Ink3Hex), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            if (!string.IsNullOrEmpty(p.Undone))
                left.Children.Add(new TextBlock { Text = p.Undone, FontSize = 10.5, Foreground = Br(Ink3Hex), TextWrapping = TextWrapping.Wrap });
            Grid.SetColumn(left, 2); grid.Children.Add(left);

            int copies = r.Count;
            // The copy count appears as "×n" only when it is above zero; otherwise the cell is
            // empty.
            var cntb = Hn.Number(new TextBlock { Text = copies > 0 ? "×" + copies : "", FontSize = 11.5, Foreground = Br(Ink3Hex), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
            Grid.SetColumn(cntb, 3); grid.Children.Add(cntb);

            var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The row's main action is drawn as primary when _primary names this row with the
            // "stop:" prefix.
            bool mine = _primary == "stop:" + r.Id;
            var acts = new List<RowAct>();
            if (r.Hold != null) right.Children.Add(HoldChip(r.Hold));
            // An unheld row keeps every action. A held row keeps only actions that are not Look,
            // and only when its hold allows actions.
            foreach (var a in RowActs(r)) if (r.Hold == null || (!a.Look && r.Hold.Acts)) acts.Add(a);
            // FoldOf returns the indices that stay on the row, whether a More menu is needed, the
            // main index and whether it is blue.
            var fold0 = FoldOf(acts, p); var inline = fold0.Inline; var folded = fold0.Folded; int main = fold0.Main; bool mb = fold0.MainBlue;
            foreach (var j in inline)
            {
                var a = acts[j];
                // Each button acts on this problem's key alone. Only the main index can be
                // highlighted, and only when the plan says blue or the row is the current primary.
                var b = Act(a.Word, a.Door, new List<string> { p.Key }, j == main && (mb || mine), a.Enabled, HealthRowFold.Plain(a.Tip));
                b.Tag = Info(r, a);
                right.Children.Add(b);
            }
            // Keeping as a comment is offered only for unheld rows, when HealthComment.Offered
            // allows it and a KeepAsComment handler is set.
            bool keep = r.Hold == null && HealthComment.Offered(ManySeats.On, p.Muteable, p.NoLeave) && KeepAsComment != null;
            // When actions fold, the keep choice is passed to the More menu, and no separate keep
            // button is added.
            if (folded) right.Children.Add(MoreButton(r, acts, fold0.More, keep));
            // A held row gets a button to open its hold in place of the keep and leave buttons.
            if (r.Hold != null) right.Children.Add(OpenHeld(r.Hold));
            else { if (keep && !folded) right.Children.Add(KeepIt(r)); if (p.Muteable && !p.NoLeave) right.Children.Add(LeaveIt(r)); }
            Grid.SetColumn(right, 4); grid.Children.Add(right);

            // The first row has no top border, so it does not double the drawing line's bottom
            // edge.
            var line = new Border { MinHeight = 34, Cursor = Cursors.Hand, Background = open ? Br("#424242") : Brushes.Transparent, BorderBrush = Br("#2E2E2E"), BorderThickness = new Thickness(0, first ? 0 : 1, 0, 0), Child = grid };
            // Hover is added only to closed rows, so it cannot wipe the open row's highlight.
            if (!open) Hover(line, Colors.Transparent);
            // A click opens this row or closes it if it was already open. Opening one row closes
            // any other, and PaintBody then rebuilds the whole body.
            line.MouseLeftButtonUp += (a, b) => Safe("row", () => { _open = _open == r.Id ? null : r.Id; PaintBody(); });
            return line;
        }

        /// <summary>Which actions stay on the row and which fold into the more menu.</summary>
        internal static HealthRowFold.Plan FoldOf(List<RowAct> list, Problem p)
        {
            var labels = new List<string>(); var look = new List<bool>();
            // Labels and Look flags are built as parallel lists, one entry per action in the same
            // order.
            foreach (var a in list) { labels.Add(a.Word); look.Add(a.Look); }
            return HealthRowFold.Lay(labels, look, p?.Kind, p?.MainWord);
        }

        PressInfo Info(HealthRow r, RowAct a)
        {
            var p = r.P;
            // Data is true when the row has no drawing path or the problem is marked DataOnly.
            return new PressInfo { Id = r.Id, Word = a.Word, Sentence = HealthPlan.Sentence(p, r.Path), Path = r.Path, Data = string.IsNullOrEmpty(r.Path) || p.DataOnly, Look = a.Look };
        }
    }
}
