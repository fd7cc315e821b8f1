/*
 * Shows a project's snapshots, either all of them or only those for one chosen drawing, as a
 * timeline of rows on the left and a detail pane on the right. The constructor builds the toolbar,
 * the footer and both panels, then Load reads the snapshot list and Render rebuilds the rows and
 * calls RenderRight. The fields _all, _drawing and _pick hold the shared state: the scope combo, a
 * row click and each reload change them and then redraw both panels from scratch. Restore and
 * Remove confirm through an AskWindow and call Load again afterwards, except when
 * SnapshotUi.RunStarted reports a started run, which closes the window. TakeAfter tells the caller
 * to take a snapshot once the window has closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using static LandscapeSuite.Core.Snapshots;
using static LandscapeSuite.Drawing.Lights;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Controls = System.Windows.Controls;
using Media = System.Windows.Media;
using Shapes = System.Windows.Shapes;

namespace LandscapeSuite.UI
{
    /// <summary>Project › Snapshots… — every snapshot in every drawing, its reason, its timeline, and
    ///          the way back. A restore is asked first and takes a snapshot of now first.</summary>
    public sealed class SnapshotsWindow : System.Windows.Window
    {
        /// <summary>
        /// Project file path, passed to Snapshots.List, Snapshots.RootOf and Snapshots.Remove to
        /// find this project's snapshots.
        /// </summary>
        private readonly string _home;
        private string _drawing;                 // null = every drawing in the project
        private readonly Controls.StackPanel _rows = new Controls.StackPanel();
        private readonly Controls.StackPanel _right = new Controls.StackPanel();
        private readonly Controls.TextBlock _count = new Controls.TextBlock();
        private readonly Controls.TextBlock _foot = new Controls.TextBlock();
        /// <summary>
        /// Status dot in the footer; Say recolours it to match the tone of the latest message.
        /// </summary>
        private readonly Shapes.Ellipse _dot = new Shapes.Ellipse { Width = 6, Height = 6, Margin = new Thickness(0, 0, 8, 0) };
        /// <summary>
        /// Everything from the last Load. Shown() filters it for the chosen drawing, but the
        /// toolbar count and total size are always taken from this full list.
        /// </summary>
        private List<Snap> _all = new List<Snap>();
        /// <summary>
        /// The selected snapshot. Render compares it by reference to the listed objects to decide
        /// which row is highlighted.
        /// </summary>
        private Snap _pick;
        private Controls.Button _restore;
        private Controls.ComboBox _which;
        /// <summary>
        /// Set only by the Take a Snapshot button just before Close, so the caller reads it after
        /// the dialog returns.
        /// </summary>
        public bool TakeAfter { get; private set; }     // the caller takes a snapshot after closing
        /// <summary>
        /// Project drawings that have a path; combo index i + 1 corresponds to _dwgs[i], and index
        /// 0 is All Snapshots.
        /// </summary>
        private List<ProjectDrawing> _dwgs;

        public SnapshotsWindow(System.Windows.ResourceDictionary kit, string projectFile, string drawing,
                               bool restoreFirst)
        {
            // With a null kit, the window keeps its default resources.
            if (kit != null) Resources = kit;
            _home = projectFile; _drawing = drawing;
            Title = "Snapshots"; Width = 900; Height = 620; ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new Media.FontFamily("Segoe UI"); FontSize = 12;
            ShowInTaskbar = false; Background = Hn.Br(this, "HnWindow"); Foreground = Hn.Br(this, "HnInk");
            // If the database read throws, the list stays empty and the window still opens,
            // offering only All Snapshots.
            try
            {
                _dwgs = Db.GetProjectDrawings(Db.CurrentProjectId()).Where(d => d != null && !string.IsNullOrEmpty(d.Path)).ToList();
            }
            catch { _dwgs = new List<ProjectDrawing>(); }
            // A drawing that is not on the project list is reset to null. Otherwise FindIndex
            // would return -1, the combo would show index 0 (All Snapshots), and _drawing would
            // still filter to one drawing.
            if (_drawing != null && !_dwgs.Any(d => XrefPaths.SamePath(d.Path, _drawing))) _drawing = null;

            var root = new Controls.DockPanel { LastChildFill = true };

            // ---- toolbar ----------------------------------------------------
            var bar = new Controls.Border { Height = 30, Background = Hn.Br(this, "HnWindow"),
                BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(0, 0, 0, 1) };
            var tbar = new Controls.DockPanel { LastChildFill = false, Margin = new Thickness(6, 0, 6, 0) };
            var left = new Controls.StackPanel { Orientation = Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The button takes no snapshot itself; it raises TakeAfter and closes so the caller
            // can do it.
            left.Children.Add(Hn.ToolBtn(this, "＋ Take a Snapshot…", "A dated copy with a reason — This Drawing by default, the Whole Set one press away (LSSNAP).", null,
                () => { TakeAfter = true; Close(); }));
            left.Children.Add(Hn.VSep(this));
            _which = new Controls.ComboBox { Width = 230, Height = 22 };
            _which.Items.Add("All Snapshots");
            foreach (var d in _dwgs) _which.Items.Add(d.FileName);
            // Example: if _drawing matches _dwgs[2], SelectedIndex becomes 3 because of the
            // leading All Snapshots entry.
            _which.SelectedIndex = _drawing == null ? 0 : 1 + _dwgs.FindIndex(d => XrefPaths.SamePath(d.Path, _drawing));
            // Index 0, or -1 when nothing is selected, means every drawing. Clearing _pick lets
            // Render select the first snapshot of the new scope.
            _which.SelectionChanged += (a, b) => { _drawing = _which.SelectedIndex <= 0 ? null : _dwgs[_which.SelectedIndex - 1].Path; _pick = null; Render(); };
            left.Children.Add(_which);
            left.Children.Add(Hn.VSep(this));
            // CreateDirectory makes sure the folder exists before Explorer is asked to open it,
            // and the quotes keep paths with spaces intact. Any failure is reported in the footer
            // in the warn tone.
            left.Children.Add(Hn.ToolBtn(this, "Open the Folder", "Opens the project's snapshots folder (NEW Snapshots, beside the project file) in Explorer.", null,
                () => { try { var rt = Snapshots.RootOf(_home); Directory.CreateDirectory(rt); Process.Start("explorer.exe", "\"" + rt + "\""); } catch (Exception e) { Say("the folder did not open — " + e.Message, "warn"); } }));
            Controls.DockPanel.SetDock(left, Controls.Dock.Left); tbar.Children.Add(left);
            _count.FontSize = 10.5; _count.Foreground = Hn.Br(this, "HnInk3"); _count.VerticalAlignment = VerticalAlignment.Center;
            Controls.DockPanel.SetDock(_count, Controls.Dock.Right); tbar.Children.Add(_count);
            bar.Child = tbar; Controls.DockPanel.SetDock(bar, Controls.Dock.Top); root.Children.Add(bar);

            // ---- footer -----------------------------------------------------
            var foot = new Controls.Border { Height = 34, Background = Hn.Br(this, "HnStatus"),
                BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(0, 1, 0, 0) };
            var fr = new Controls.DockPanel { LastChildFill = true, Margin = new Thickness(8, 0, 8, 0) };
            var boxes = new Controls.StackPanel { Orientation = Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // IsCancel makes Esc close the window through this button.
            var close = Hn.Btn(this, "Close", () => Close()); close.MinWidth = 80; close.Margin = new Thickness(0, 0, 6, 0); close.IsCancel = true; boxes.Children.Add(close);
            // Its label and enabled state are rewritten by RenderRight each time the selection or
            // scope changes.
            _restore = Hn.Primary(this, "Restore…", () => RestoreOne()); _restore.MinWidth = 120; boxes.Children.Add(_restore);
            Controls.DockPanel.SetDock(boxes, Controls.Dock.Right); fr.Children.Add(boxes);
            var hint = new Controls.StackPanel { Orientation = Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _dot.Fill = Hn.Br(this, "HnOk"); hint.Children.Add(_dot);
            _foot.FontSize = 11; _foot.Foreground = Hn.Br(this, "HnInk2"); _foot.TextTrimming = TextTrimming.CharacterEllipsis;
            hint.Children.Add(_foot); fr.Children.Add(hint);
            foot.Child = fr; Controls.DockPanel.SetDock(foot, Controls.Dock.Bottom); root.Children.Add(foot);

            // ---- the two panels --------------------------------------------
            var split = new Controls.Grid { Margin = new Thickness(8) };
            // Three columns: a fixed 340-wide timeline, a 4-wide gap and a detail pane that takes
            // the remaining width.
            split.ColumnDefinitions.Add(new Controls.ColumnDefinition { Width = new GridLength(340) });
            split.ColumnDefinitions.Add(new Controls.ColumnDefinition { Width = new GridLength(4) });
            split.ColumnDefinitions.Add(new Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var left2 = new Controls.Border { Background = Hn.Br(this, "HnSunken"), BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1) };
            var lp = new Controls.DockPanel();
            lp.Children.Add(new Controls.Border { Height = 22, Background = Hn.Br(this, "HnPanel"), BorderBrush = Hn.Br(this, "HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1),
                Child = new Controls.TextBlock { Text = "Timeline · newest first", FontSize = 10, Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) } });
            // DockPanel docks children in the order they were added. The header docks to the top
            // and the hint footer to the bottom, and the ScrollViewer added last fills the rest
            // because LastChildFill defaults to true.
            Controls.DockPanel.SetDock(lp.Children[0], Controls.Dock.Top);
            lp.Children.Add(new Controls.Border { Background = Hn.Br(this, "HnPanel"), BorderBrush = Hn.Br(this, "HnRowLine"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(8, 4, 8, 5), Child = Hn.Hint(this, "Snapshots are never on the drawing list and never counted.") });
            var l2foot = (Controls.Border)lp.Children[1];
            Controls.DockPanel.SetDock(l2foot, Controls.Dock.Bottom);
            lp.Children.Add(new Controls.ScrollViewer { Content = _rows, VerticalScrollBarVisibility = Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Controls.ScrollBarVisibility.Disabled, Focusable = false });
            left2.Child = lp; split.Children.Add(left2);

            var right2 = new Controls.ScrollViewer { Content = _right, VerticalScrollBarVisibility = Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Controls.ScrollBarVisibility.Disabled, Focusable = false };
            Controls.Grid.SetColumn(right2, 2); split.Children.Add(right2);

            root.Children.Add(split);
            Content = root;
            // Load writes its default footer text because the footer is still empty at this point.
            // The restore prompt on the next line then replaces that text.
            Load();
            if (restoreFirst) Say("Restore: pick the snapshot to bring " + (_drawing == null ? "a drawing" : Path.GetFileNameWithoutExtension(_drawing)) + " back from, then Restore.");
            NeverGrow.Hold(this);
        }

        /// <summary>
        /// FindResource throws when the key is missing, so this helper returns null in that case.
        /// </summary>
        private System.Windows.Style TryStyle(string key) { try { return (System.Windows.Style)FindResource(key); } catch { return null; } }

        /// <summary>
        /// A null tone or any unrecognised tone gives the ok colour, "warn" gives amber and "bad"
        /// gives the HnDelta brush. A null message becomes an empty string.
        /// </summary>
        private void Say(string s, string tone = null)
        {
            _foot.Text = s ?? "";
            _dot.Fill = tone == "warn" ? Hn.Br(this, "HnAmber") : tone == "bad" ? Hn.Br(this, "HnDelta") : Hn.Br(this, "HnOk");
        }

        private void Load()
        {
            // Rereads the snapshots from disk, so the list reflects any restore or removal that
            // has just happened.
            _all = Snapshots.List(_home);
            Render();
            // Writes the default hint only when the footer is empty, so a message set by a restore
            // or removal survives the reload.
            if (string.IsNullOrEmpty(_foot.Text))
                Say(_all.Count == 0 ? "No snapshot yet — ＋ Take a Snapshot… keeps a dated copy with a reason."
                    : "Pick a snapshot to see what it holds and what changed since.");
        }

        /// <summary>
        /// With a drawing chosen, Snapshots.Timeline narrows _all to the snapshots that concern
        /// that drawing.
        /// </summary>
        private List<Snap> Shown() { return _drawing == null ? _all : Snapshots.Timeline(_all, _drawing); }

        private void Render()
        {
            var snaps = Shown();
            // Example: one snapshot reads "1 snapshot · size", and any other count takes the
            // plural "snapshots". Both numbers cover the whole project, not just the filtered
            // rows.
            _count.Text = _all.Count + " snapshot" + (_all.Count == 1 ? "" : "s") + " · " + SnapshotNames.Size(_all.Sum(s => s.Bytes));
            _rows.Children.Clear();
            if (_drawing != null)
            {
                // DateTime.MinValue marks a file time that could not be read, and it is shown as a
                // dash.
                var now = DateTime.MinValue; try { now = File.GetLastWriteTime(_drawing); } catch { }
                // The Now row passes a null snapshot, so it is drawn dimmer, cannot be clicked and
                // is never selected.
                _rows.Children.Add(Row("Now", "saved " + (now == DateTime.MinValue ? "—" : now.ToString("d MMM HH:mm", Ci)), false, null));
            }
            // With nothing picked, the first listed snapshot is selected, which is the top row
            // under the newest-first header.
            if (_pick == null && snaps.Count > 0) _pick = snaps[0];
            foreach (var sn in snaps) _rows.Children.Add(Row(sn.Name, Sub(sn), (object)_pick == (object)sn, sn));
            if (snaps.Count == 0)
                _rows.Children.Add(new Controls.Border { Padding = new Thickness(10),
                    Child = Hn.Hint(this, _drawing == null ? "No snapshot in this project yet." : "No snapshot holds " + Path.GetFileNameWithoutExtension(_drawing) + " yet.") });
            RenderRight();
        }

        /// <summary>
        /// Builds a row's second line: local time taken, then "automatic" if set, then either
        /// "whole set" or up to three drawing names without their extension. Project-file items are
        /// left out, so the parts look like "time · automatic · A + B + C".
        /// </summary>
        private static string Sub(Snap s)
        {
            var bits = new List<string>();
            bits.Add(s.TakenUtc.ToLocalTime().ToString("d MMM yyyy HH:mm", Ci));
            if (s.Automatic) bits.Add("automatic");
            if (s.WholeSet) bits.Add("whole set");
            else bits.Add(string.Join(" + ", s.Items.Where(i => !i.ProjectFile).Select(i => Path.GetFileNameWithoutExtension(i.Original)).Take(3).ToArray()));
            return string.Join(" · ", bits.ToArray());
        }

        /// <summary>
        /// The head is drawn in Consolas. A selected row gets the selection background and a 3-wide
        /// left edge, and every row keeps a bottom rule line.
        /// </summary>
        private Controls.Border Row(string head, string sub, bool sel, Snap s)
        {
            var inner = new Controls.StackPanel { Margin = new Thickness(10, 4, 8, 4) };
            inner.Children.Add(new Controls.TextBlock { Text = head, FontFamily = new Media.FontFamily("Consolas"), FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                Foreground = Hn.Br(this, s == null ? "HnInk2" : "HnInk"), TextTrimming = TextTrimming.CharacterEllipsis });
            inner.Children.Add(new Controls.TextBlock { Text = sub, FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"), TextTrimming = TextTrimming.CharacterEllipsis });
            var b = new Controls.Border { Child = inner, MinHeight = 38,
                Background = sel ? Hn.Br(this, "HnSel") : Media.Brushes.Transparent,
                BorderBrush = sel ? Hn.Br(this, "HnSelEdge") : Hn.Br(this, "HnRowLine"),
                BorderThickness = sel ? new Thickness(3, 0, 0, 1) : new Thickness(0, 0, 0, 1) };
            // A click re-runs the whole Render, which rebuilds every row and the right pane for
            // the new pick.
            if (s != null) b.MouseLeftButtonUp += (a, ev) => { _pick = s; Render(); };
            return b;
        }

        /// <summary>
        /// With a drawing chosen, this asks the pick for that drawing's item; otherwise it takes
        /// the first item that is not the project file. A null result means nothing can be
        /// restored, which disables the Restore button.
        /// </summary>
        private Item ItemHere()   // what the pick restores from, given the scope chosen above
        {
            if (_pick == null) return null;
            return _drawing != null ? _pick.ItemFor(_drawing) : _pick.Items.FirstOrDefault(i => !i.ProjectFile);
        }

        private void RenderRight()
        {
            _right.Children.Clear();
            var it = ItemHere();
            _restore.IsEnabled = it != null;
            _restore.Content = it != null ? "Restore " + Path.GetFileNameWithoutExtension(it.Original) + "…" : "Restore…";
            if (_pick == null) { _right.Children.Add(new Controls.Border { Padding = new Thickness(10), Child = Hn.Hint(this, "Pick a snapshot on the left.") }); return; }
            var s = _pick;
            var g = Hn.Table(this, 110);
            Hn.Row(this, g, "Taken", s.TakenUtc.ToLocalTime().ToString("d MMM yyyy HH:mm", Ci) + (string.IsNullOrEmpty(s.By) ? "" : " by " + s.By) + (s.Automatic ? " · automatic" : ""));
            Hn.Row(this, g, "Holds", string.Join(" · ", s.Items.Where(i => !i.ProjectFile).Select(i => Path.GetFileName(i.Original)).ToArray()));
            Hn.Row(this, g, "Size", SnapshotNames.Size(s.Bytes));
            // Old snapshots get a note that they sit in the first Snapshots folder.
            Hn.Row(this, g, "Folder", s.Shown + "\\" + (s.Old ? " (the first Snapshots folder, kept where it is)" : ""));
            Hn.Row(this, g, "Project File", s.HasProjectFile ? "taken" : "not taken");
            // Only items whose TakenAs starts with "as saved" are listed in a Taken As row, and
            // the row is skipped when there are none.
            var took = s.Items.Where(i => i.TakenAs != null && i.TakenAs.StartsWith("as saved")).ToList();
            if (took.Count > 0) Hn.Row(this, g, "Taken As", string.Join(" · ", took.Select(i => Path.GetFileNameWithoutExtension(i.Original) + " " + i.TakenAs).ToArray()));
            var rm = Hn.BtnSmall(this, "Remove…", () => RemovePick());
            rm.ToolTip = "Removes this snapshot's folder (asked first, named, in MB). Named snapshots stay until you remove them; automatic ones keep the newest 10 per drawing.";
            _right.Children.Add(Hn.Group(this, s.Name, s.Reason, null, g, false, false, null, rm));

            // then and now
            if (it != null)
            {
                var body = new Controls.StackPanel();
                var cur = new List<DrawingCountRow>();
                // If reading the current counts fails, the list stays empty and the comparison
                // still runs against it.
                try { cur = SnapshotTake.CountsFor(it.Original, true); } catch { }
                // Compare returns the kinds that differ and reports through same how many kinds
                // matched. The unit is taken from the drawing's path.
                int same; var deltas = Snapshots.Compare(it.Counts, cur, out same, BillUnits.UnitOfPath(it.Original));
                var dg = Hn.Table(this, 80);
                foreach (var d in deltas) Hn.Row(this, dg, d.Kind, d.Name + "  " + d.Words);
                Hn.Row(this, dg, "Same", same + " other kind" + (same == 1 ? "" : "s"));
                body.Children.Add(dg);
                // An item with no kept counts gets a hint explaining why the comparison shows
                // nothing useful.
                if (it.Counts.Count == 0) body.Children.Add(Hn.Hint(this, "No counts were kept with this snapshot (the drawing had not been read yet)."));
                body.Children.Add(Hn.Hint(this, "Came · Went · Moved are the watcher's words (handle@x,y,r kept in each snapshot)."));
                var marks = new Controls.StackPanel { Orientation = Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
                var show = Hn.BtnSmall(this, "Show on the Drawing", () => ShowOnDrawing(it));
                show.ToolTip = "Lights what came, went and moved on the drawing (the watcher's marks, never in the DWG; Esc clears). The drawing must be in front.";
                show.Margin = new Thickness(0, 0, 6, 0); marks.Children.Add(show);
                // The copy to open is the snapshot folder joined with the item's relative path.
                var open = Hn.BtnSmall(this, "Open It Read Only", () => OpenReadOnly(Path.Combine(s.Folder, it.Rel)));
                open.ToolTip = "Opens the snapshot's own copy in AutoCAD, read only. The suite names it and never offers Add This Drawing.";
                marks.Children.Add(open);
                body.Children.Add(marks);
                _right.Children.Add(Spaced(Hn.Group(this, "Then and Now · " + Path.GetFileNameWithoutExtension(it.Original), "from the counts kept at the snapshot", null, body)));

                var act = new Controls.StackPanel();
                act.Children.Add(new Controls.TextBlock { Text = "Restore " + Path.GetFileNameWithoutExtension(it.Original) + " as it was on " + s.TakenUtc.ToLocalTime().ToString("d MMM yyyy", Ci) + ". A snapshot of now is taken first.",
                    TextWrapping = TextWrapping.Wrap, Foreground = Hn.Br(this, "HnInk2"), FontSize = 11.5 });
                // The button is offered only when the snapshot holds more than one drawing.
                // Example: three non-project items give 3 - 1 = 2, so the button appears.
                if (s.Items.Count(i => !i.ProjectFile) - 1 > 0)
                {
                    var more = Hn.BtnSmall(this, "Restore Others From This Snapshot…", () => RestoreMore());
                    more.HorizontalAlignment = HorizontalAlignment.Left; more.Margin = new Thickness(0, 6, 0, 0);
                    more.ToolTip = "Picked drawings, or the whole set, put back from this snapshot — asked first, a snapshot of now taken first.";
                    act.Children.Add(more);
                }
                _right.Children.Add(Spaced(Hn.Group(this, "Bring It Back", null, null, act)));
            }
        }

        private static UIElement Spaced(Controls.Border b) { b.Margin = new Thickness(0, 8, 0, 0); return b; }

        /// <summary>
        /// Does nothing without a pick and an item. If SnapshotUi.RunStarted reports a started run,
        /// the window closes; otherwise the result is shown, in the ok tone only when it starts
        /// with "Restored", and the list is reloaded.
        /// </summary>
        private void RestoreOne()
        {
            var it = ItemHere(); if (_pick == null || it == null) return;
            var did = SnapshotUi.Restore(this, _pick, new List<Item> { it });
            if (SnapshotUi.RunStarted) { Close(); return; }
            Say(did, did.StartsWith("Restored") ? null : "warn");
            Load();
        }

        private void RestoreMore()
        {
            if (_pick == null) return;
            // The candidates are every drawing in the snapshot except the project file.
            var others = _pick.Items.Where(i => !i.ProjectFile).ToList();
            var ticked = new HashSet<Item>();
            // The item for the current scope starts ticked, so the confirm button is enabled from
            // the start when such an item exists.
            var it = ItemHere(); if (it != null) ticked.Add(it);
            var w = new AskWindow(this, "Restore From " + _pick.Name, "A snapshot of now is taken first, of every drawing picked.", "Restore the Picked Drawings");
            w.Para("Which drawings go back to how they were in *" + _pick.Name + "*?");
            var boxes = new Controls.StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            var all = new Controls.CheckBox { Content = "The Whole Set (" + others.Count + ")", Foreground = Hn.Br(this, "HnInk"), Margin = new Thickness(0, 0, 0, 4) };
            var cbs = new List<Controls.CheckBox>();
            foreach (var o in others)
            {
                // Copies the loop item so that both handlers of this checkbox add and remove that
                // same item.
                var ii = o;
                var c = new Controls.CheckBox { Content = Path.GetFileName(ii.Original), Foreground = Hn.Br(this, "HnInk"),
                    IsChecked = ticked.Contains(ii), Margin = new Thickness(12, 1, 0, 1) };
                // The ticked set is what gets restored. Gate is re-checked on every change, so the
                // confirm button stays disabled while nothing is ticked.
                c.Checked += (a, b2) => { ticked.Add(ii); w.Gate(ticked.Count > 0, "Pick at least one drawing."); };
                c.Unchecked += (a, b2) => { ticked.Remove(ii); w.Gate(ticked.Count > 0, "Pick at least one drawing."); };
                cbs.Add(c);
            }
            // Whole Set only sets each checkbox; the checkboxes' own handlers then update ticked.
            // Ticking single boxes does not change the Whole Set box.
            all.Checked += (a, b2) => { foreach (var c in cbs) c.IsChecked = true; };
            all.Unchecked += (a, b2) => { foreach (var c in cbs) c.IsChecked = false; };
            boxes.Children.Add(all); foreach (var c in cbs) boxes.Children.Add(c);
            w.Body.Children.Add(new Controls.ScrollViewer { Content = boxes, MaxHeight = 220, VerticalScrollBarVisibility = Controls.ScrollBarVisibility.Auto, Focusable = false });
            w.Gate(ticked.Count > 0, "Pick at least one drawing.");
            if (w.ShowDialog() != true) { Say("Restore cancelled — nothing changed.", null); return; }
            // Filtering others keeps the snapshot's own item order, not the order in which boxes
            // were ticked.
            var did = SnapshotUi.Restore(this, _pick, others.Where(i => ticked.Contains(i)).ToList());
            if (SnapshotUi.RunStarted) { Close(); return; }
            Say(did, did.StartsWith("Restored") ? null : "warn");
            Load();
        }

        /// <summary>
        /// Asks first with the danger styling; cancelling only changes the footer message.
        /// </summary>
        private void RemovePick()
        {
            if (_pick == null) return;
            var s = _pick;
            var w = new AskWindow(this, "Remove " + s.Name, "The drawings themselves are not touched.", "Remove the Snapshot");
            // GetDirectoryName returns null for a root path, and ?? "" keeps GetFileName from
            // receiving null. The text names the folder that holds the snapshot.
            w.Para("*" + s.Name + "* (" + SnapshotNames.Size(s.Bytes) + ", " + s.Items.Count + " file" + (s.Items.Count == 1 ? "" : "s") + ") will be removed from " + Path.GetFileName(Path.GetDirectoryName(s.Folder) ?? "") + "\\. It cannot be brought back.");
            w.Danger();
            if (w.ShowDialog() != true) { Say("nothing removed", null); return; }
            string did;
            // On success the pick is cleared so Render selects a fresh row, and the removal is
            // logged through Fault.Act. The freed size comes from s.Bytes, which is still held in
            // memory.
            if (Snapshots.Remove(s, _home, out did)) { Say("removed " + s.Name + " · " + SnapshotNames.Size(s.Bytes) + " freed"); Fault.Act("snapshots › removed " + s.Name); _pick = null; }
            else Say("not removed — " + did, "bad");
            Load();
        }

        /// <summary>The on-screen marks (never goes in the DWG; Esc clears). Won't paint on another
        ///          drawing — handles only mean something where they were taken.</summary>
        private void ShowOnDrawing(Item it)
        {
            try
            {
                var doc = AcApp.DocumentManager.MdiActiveDocument;
                // Compares the active document's saved path with the item's original path, so
                // marks are only drawn on the matching drawing.
                if (doc == null || !XrefPaths.SamePath(DrawingPath.Saved(doc.Name), it.Original))
                { Say("open " + Path.GetFileNameWithoutExtension(it.Original) + " first, then Show on the Drawing", "warn"); return; }
                List<DrawingCountRow> cur; try { cur = SnapshotTake.CountsFor(it.Original, true); } catch { cur = new List<DrawingCountRow>(); }
                // Maps each handle to the position kept with the snapshot, indexed as x, y, r,
                // along with its kind name. Matching is case-insensitive because handles are hex
                // strings, and a handle that appears again overwrites the earlier entry.
                var were = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
                var were_kind = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var row in it.Counts) foreach (var kv in Snapshots.Positions(row.Handles)) { were[kv.Key] = kv.Value; were_kind[kv.Key] = row.Name; }
                var now = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
                foreach (var row in cur) foreach (var kv in Snapshots.Positions(row.Handles)) now[kv.Key] = kv.Value;

                // The read lock is held while handles are resolved and the marks are drawn.
                using (UndoGroup.ReadLock(doc))
                {
                    var db = doc.Database;
                    // Parses a hex handle and returns ObjectId.Null when it cannot be parsed, is
                    // not found or is erased. Example: "1A3" becomes handle 419.
                    Func<string, ObjectId> hit = h => { try { ObjectId oid; if (db.TryGetObjectId(new Handle(Convert.ToInt64(h, 16)), out oid) && !oid.IsNull && !oid.IsErased) return oid; } catch { } return ObjectId.Null; };
                    var came = new List<ObjectId>(); var went = new List<Spot>();
                    var moved = new List<KeyValuePair<ObjectId, Point3d>>();
                    foreach (var kv in now)
                    {
                        // A handle present now but not in the snapshot counts as came, but only if
                        // it still resolves to a live object.
                        double[] was; if (!were.TryGetValue(kv.Key, out was)) { var o = hit(kv.Key); if (!o.IsNull) came.Add(o); continue; }
                        if (was == null || kv.Value == null) continue;
                        // The tolerance is 1% of the kept radius with a floor of 0.001. Example: r
                        // = 0.5 gives 0.005, and r = 0 gives 0.001. Exceeding it on x or y marks
                        // the object as moved, keeping its old point.
                        double tol = Math.Max(0.001, was[2] * 0.01);
                        if (Math.Abs(was[0] - kv.Value[0]) <= tol && Math.Abs(was[1] - kv.Value[1]) <= tol) continue;
                        var o2 = hit(kv.Key); if (!o2.IsNull) moved.Add(new KeyValuePair<ObjectId, Point3d>(o2, new Point3d(was[0], was[1], 0)));
                    }
                    foreach (var kv in were)
                        if (!now.ContainsKey(kv.Key) && kv.Value != null)
                            went.Add(new Spot { At = new Point3d(kv.Value[0], kv.Value[1], 0), R = kv.Value[2] > 1e-6 ? kv.Value[2] : 1, Word = LightLook.SinceWord("Went", were_kind[kv.Key]) });
                    // Paints the three sets on the drawing and then reports their counts in the
                    // footer.
                    Lights.SinceYouLooked(doc, came, went, moved);
                    Say("Then → Now · " + came.Count + " came · " + went.Count + " went · " + moved.Count + " moved · Esc clears");
                }
            }
            catch (Exception e) { Fault.Note("SnapshotsWindow.ShowOnDrawing", e); Say("nothing was lit — " + e.Message, "warn"); }
        }

        private void OpenReadOnly(string copy)
        {
            try
            {
                // Checks that the file exists before asking AutoCAD, so a missing copy gets a
                // clear message.
                if (!File.Exists(copy)) { Say("the snapshot's copy is not there: " + copy, "bad"); return; }
                // The second argument opens the document read only.
                AcApp.DocumentManager.Open(copy, true);
                Say("opened read only: " + Path.GetFileName(copy) + " of " + (_pick == null ? "the snapshot" : _pick.Name));
            }
            catch (Exception e) { Fault.Note("SnapshotsWindow.OpenReadOnly", e); Say("it did not open — " + e.Message, "bad"); }
        }

        /// <summary>
        /// Invariant culture keeps the month names in the date formats the same on every user
        /// locale.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Ci = System.Globalization.CultureInfo.InvariantCulture;
    }
}
