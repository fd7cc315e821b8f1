/*
 * Shows the project's named UCSs, as read from Db.NamedUcsList, in a WPF dialog with each one's
 * origin and its angle read two ways. The constructor builds the header, the result line with
 * Close and Set It Current, the side panel of add, rename and remove buttons, and the list, then
 * calls Fill. Fill rebuilds every row from the database and calls OnPick, which turns the
 * picked-entry buttons on or off. The add buttons go through the Add hook set by the command, then
 * re-read CurrentAngle and refill. Rename and remove write the database at once, and each rename
 * is queued in Renamed. Chosen and Picked carry the outcome out of the window.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using SD = System.Drawing;

namespace LandscapeSuite.UI
{
    /// <summary>Coordinate Systems of the Project: the project's named UCSs,
    /// each with its origin and angle shown — taken from the current UCS, by
    /// three clicks or by origin and angle, renamed, or taken off. The command
    /// owns the UCS; this window only reports what to do with the picked one.</summary>
    internal sealed class NamedUcsWindow : System.Windows.Window
    {
        /// <summary>
        /// None is the first value, so Chosen stays None when the window is closed any way other
        /// than a button. SetCurrent always comes with Picked set. The three capture values only
        /// reach Chosen when no Add hook is set.
        /// </summary>
        public enum Pick { None, TakeCurrent, ThreeClicks, OriginAngle, SetCurrent }
        public Pick Chosen { get; private set; }
        public NamedUcs Picked { get; private set; }

        /// <summary>Set by the command — writes a chosen UCS into the project
        /// and returns the line to show in the result line.</summary>
        public System.Func<Pick, string> Add;

        /// <summary>The UCS the owner is working in now, for the
        /// angle-from-current column — read afresh after each add (the host
        /// may have switched it).</summary>
        public System.Func<double> CurrentAngle;
        /// <summary>
        /// The current UCS angle used by the "In This UCS" column. It starts from the constructor
        /// and is replaced from CurrentAngle after each add.
        /// </summary>
        private double _curA;

        /// <summary>The name of the active UCS — its entry reads as current.</summary>
        private readonly string _curName;

        /// <summary>Renames made in this pass, worked by the command against
        /// the open drawings: old name, new name.</summary>
        public readonly List<KeyValuePair<string, string>> Renamed = new List<KeyValuePair<string, string>>();

        private readonly System.Windows.Controls.ListBox _list;
        private readonly System.Windows.Controls.TextBox _rename;
        private readonly System.Windows.Controls.TextBlock _foot;
        /// <summary>
        /// These three are enabled only while a row is picked; see OnPick.
        /// </summary>
        private System.Windows.Controls.Button _go, _ren, _rem;

        public NamedUcsWindow(System.Windows.ResourceDictionary kit, double currentAngle, string currentName, string footLine)
        {
            _curA = currentAngle;
            _curName = currentName ?? "";
            Title = "Coordinate Systems"; Width = 640; Height = 440; ResizeMode = System.Windows.ResizeMode.NoResize;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"); FontSize = 12;
            ShowInTaskbar = false;
            // The kit is put in place before the Hn.Br calls below that pass this window.
            if (kit != null) Resources = kit;
            Background = Hn.Br(this, "HnWindow"); Foreground = Hn.Br(this, "HnInk");

            var dock = new System.Windows.Controls.DockPanel { LastChildFill = true };
            var head = new System.Windows.Controls.Border
            {
                Height = 30, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1F, 0x1F, 0x1F)),
                BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new System.Windows.Thickness(0, 0, 0, 1)
            };
            head.Child = new System.Windows.Controls.TextBlock
            {
                Text = "Coordinate Systems of the Project", Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD0, 0xD0, 0xD0)),
                VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(12, 0, 12, 0)
            };
            System.Windows.Controls.DockPanel.SetDock(head, System.Windows.Controls.Dock.Top);
            dock.Children.Add(head);

            // Bottom: the result line and the closing buttons.
            var foot = new System.Windows.Controls.Border
            {
                Height = 40, Background = Hn.Br(this, "HnStatus"),
                BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new System.Windows.Thickness(0, 1, 0, 0)
            };
            var footGrid = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(12, 0, 10, 0) };
            var buts = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // IsCancel lets Escape press this button, so Escape also leaves Chosen as None.
            var close = Hn.Btn(this, "Close", () => { Chosen = Pick.None; Close(); });
            close.IsCancel = true; close.Margin = new System.Windows.Thickness(0, 0, 8, 0);
            buts.Children.Add(close);
            _go = Hn.Primary(this, "Set It Current", () =>
            {
                // Does nothing with no row picked, although OnPick disables the button in that
                // case.
                var sel = Sel(); if (sel == null) return;
                Picked = sel; Chosen = Pick.SetCurrent; Close();
            });
            _go.MinWidth = 120; buts.Children.Add(_go);
            System.Windows.Controls.DockPanel.SetDock(buts, System.Windows.Controls.Dock.Right);
            footGrid.Children.Add(buts);
            _foot = new System.Windows.Controls.TextBlock
            {
                Text = footLine ?? "", Foreground = Hn.Br(this, "HnInk3"), FontSize = 11,
                VerticalAlignment = System.Windows.VerticalAlignment.Center, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
            };
            footGrid.Children.Add(_foot);
            foot.Child = footGrid;
            System.Windows.Controls.DockPanel.SetDock(foot, System.Windows.Controls.Dock.Bottom);
            dock.Children.Add(foot);

            // Right: the capture buttons, then the picked entry's own.
            var side = new System.Windows.Controls.StackPanel { Width = 190, Margin = new System.Windows.Thickness(0, 12, 12, 12) };
            side.Children.Add(Hn.Label(this, "ADD ONE"));
            foreach (var it in new[] {
                System.Tuple.Create("Take the Current", Pick.TakeCurrent, "The UCS you are in now, by the name you give it."),
                System.Tuple.Create("Three Clicks", Pick.ThreeClicks, "Click the origin, a point on +X, a point on the +Y side."),
                System.Tuple.Create("Origin and Angle", Pick.OriginAngle, "Type the origin and the X axis's angle, read in the UCS you are in.")
            })
            {
                // Each button's lambda captures its own Pick value p.
                var p = it.Item2;
                var b = Hn.Btn(this, it.Item1, () => DoAdd(p)); b.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                b.Margin = new System.Windows.Thickness(0, 6, 0, 0); b.ToolTip = it.Item3; side.Children.Add(b);
            }
            side.Children.Add(new System.Windows.Controls.Border { Height = 18 });
            side.Children.Add(Hn.Label(this, "THE PICKED ONE"));
            _rename = new System.Windows.Controls.TextBox { Margin = new System.Windows.Thickness(0, 6, 0, 0), Height = 24, VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
            side.Children.Add(_rename);
            _ren = Hn.Btn(this, "Rename", DoRename); _ren.Margin = new System.Windows.Thickness(0, 6, 0, 0);
            _ren.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            _ren.ToolTip = "The new name follows into every open project drawing and the coordinate tags that read it; closed drawings follow when they open.";
            side.Children.Add(_ren);
            _rem = Hn.Btn(this, "Remove…", DoRemove); _rem.Margin = new System.Windows.Thickness(0, 6, 0, 0);
            _rem.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            _rem.ToolTip = "Taken out of the project. Drawings keep their own record, so tags that read it still do.";
            side.Children.Add(_rem);
            System.Windows.Controls.DockPanel.SetDock(side, System.Windows.Controls.Dock.Right);
            dock.Children.Add(side);

            // The list: name, the origin, the angle read in World, and the
            // same read in your current UCS.
            var grid = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(12, 12, 12, 12) };
            var cols = new System.Windows.Controls.Grid { Height = 24 };
            // The header gets the same column set as every row, so the header cells line up over
            // the row cells.
            ColsOf(cols);
            AddCell(cols, 0, "Name", true); AddCell(cols, 1, "Origin E, N", true);
            AddCell(cols, 2, "From World", true); AddCell(cols, 3, "In This UCS", true);
            System.Windows.Controls.DockPanel.SetDock(cols, System.Windows.Controls.Dock.Top);
            grid.Children.Add(cols);
            _list = new System.Windows.Controls.ListBox
            {
                Background = Hn.Br(this, "HnSunken"), BorderBrush = Hn.Br(this, "HnEdge"),
                Foreground = Hn.Br(this, "HnInk"), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch
            };
            // With horizontal scrolling off, rows stretch to the list's width, and long text is
            // cut with an ellipsis instead of scrolling.
            System.Windows.Controls.ScrollViewer.SetHorizontalScrollBarVisibility(_list, System.Windows.Controls.ScrollBarVisibility.Disabled);
            _list.SelectionChanged += (a, b) => OnPick();
            // A double-click does the same as Set It Current.
            _list.MouseDoubleClick += (a, b) =>
            {
                var sel = Sel(); if (sel == null) return;
                Picked = sel; Chosen = Pick.SetCurrent; Close();
            };
            grid.Children.Add(_list);
            // The list grid is added last, so LastChildFill gives it whatever the docked header,
            // foot and side panel leave.
            dock.Children.Add(grid);

            Content = dock;
            // No id is given, so Fill picks the first row if there is one.
            Fill(null);
        }

        /// <summary>The four column widths of the list — one set, used by the
        /// header and every row, so a column can only be moved in one place.</summary>
        private static void ColsOf(System.Windows.Controls.Grid g)
        {
            // The two star columns split what is left after the fixed 72 and 78 angle columns. For
            // example, in 450 units of width the remaining 300 give Name 140 and Origin 160.
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1.4, System.Windows.GridUnitType.Star) });
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1.6, System.Windows.GridUnitType.Star) });
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(72) });
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(78) });
        }
        private void AddCell(System.Windows.Controls.Grid g, int col, string text, bool head)
        {
            var t = new System.Windows.Controls.TextBlock
            {
                Text = text, FontSize = head ? 11 : 12,
                Foreground = Hn.Br(this, head ? "HnInk3" : "HnInk"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(4, 0, 4, 0),
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                TextAlignment = col < 2 ? System.Windows.TextAlignment.Left : System.Windows.TextAlignment.Right
            };
            System.Windows.Controls.Grid.SetColumn(t, col);
            g.Children.Add(t);
        }

        /// <summary>
        /// Rebuilds the rows from the database on every call. pickId re-selects an entry by Id;
        /// otherwise the first row is picked. OnPick is called at the end because an empty list
        /// that stays empty raises no SelectionChanged to disable the buttons.
        /// </summary>
        private void Fill(string pickId)
        {
            _list.Items.Clear();
            var all = Db.NamedUcsList();
            foreach (var u in all)
            {
                // The row's Tag holds the NamedUcs, which is how Sel gets the entry back from the
                // picked row.
                var row = new System.Windows.Controls.Grid { Height = 26, Tag = u };
                ColsOf(row);
                // The current marker matches names without regard to case.
                AddCell(row, 0, u.Name + (string.Equals(u.Name, _curName, StringComparison.OrdinalIgnoreCase) ? "  · current" : ""), false);
                AddCell(row, 1, Num(u.Ox) + ", " + Num(u.Oy), false);
                AddCell(row, 2, NamedUcsMath.DegWords(NamedUcsMath.Deg(u.Angle)), false);
                // This column is the same angle read against _curA, the current UCS, instead of
                // World.
                AddCell(row, 3, NamedUcsMath.DegWords(NamedUcsMath.DegIn(u.Angle, _curA)), false);
                _list.Items.Add(row);
                // Ids are compared with ordinal string equality.
                if (pickId != null && u.Id == pickId) _list.SelectedItem = row;
            }
            if (_list.SelectedItem == null && _list.Items.Count > 0) _list.SelectedIndex = 0;
            if (all.Count == 0)
                _foot.Text = "No named UCS yet: add one with Take the Current, Three Clicks or Origin and Angle.";
            OnPick();
        }

        private static string Num(double d)
        {
            // Rounds to three places and writes in the invariant culture with thousands separators
            // and no trailing zeros. For example, 12345.67891 gives "12,345.679" and 2.5 gives
            // "2.5".
            return System.Math.Round(d, 3).ToString("#,##0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        private NamedUcs Sel()
        {
            var row = _list.SelectedItem as System.Windows.Controls.Grid;
            return row?.Tag as NamedUcs;
        }

        private void OnPick()
        {
            var sel = Sel(); bool has = sel != null;
            _go.IsEnabled = has; _go.Opacity = has ? 1 : 0.4;
            _ren.IsEnabled = has; _rem.IsEnabled = has;
            // Picking a row loads its name into the box and replaces any text typed there before.
            _rename.IsEnabled = has; _rename.Text = has ? sel.Name : "";
        }

        /// <summary>Renames the picked UCS: the project file now, every open
        /// project drawing when the command closes this window.</summary>
        private void DoRename()
        {
            var sel = Sel(); if (sel == null) return;
            string old = sel.Name;
            string name = (_rename?.Text ?? "").Trim();
            // The comparison is ordinal, so a change of case alone counts as a rename. A name that
            // trims to empty still goes on to NamedUcsSave, and its reason is shown on failure.
            if (string.Equals(old, name, StringComparison.Ordinal)) return;
            var u = sel.Copy(); u.Name = name;
            if (!Db.NamedUcsSave(u, out string why)) { _foot.Text = why; return; }
            // A pair is queued only after the save succeeds, using the name read before the
            // change. Two renames chain: A to B, then B to C, gives (A,B) and (B,C).
            Renamed.Add(new KeyValuePair<string, string>(old, u.Name));
            _foot.Text = "\"" + old + "\" is now \"" + u.Name + "\": open project drawings follow when this window closes.";
            // Refilling by Id keeps the renamed entry picked.
            Fill(sel.Id);
        }

        private void DoRemove()
        {
            var sel = Sel(); if (sel == null) return;
            // Declining the question leaves everything as it was.
            if (!Ask.Act(this, "Remove the Coordinate System",
                "Remove \"" + sel.Name + "\" from the project?",
                "It leaves the project's list and the UCS ▾. Drawings keep their own UCS of that name, so coordinate tags that read it still do.",
                "Remove It", "Keep It", "The project file only: no drawing is changed.")) return;
            // On failure the list is not refilled and the entry stays shown.
            if (!Db.NamedUcsRemove(sel.Id)) { _foot.Text = "\"" + sel.Name + "\" could not be removed (see the log)."; return; }
            _foot.Text = "\"" + sel.Name + "\" removed from the project; drawings keep their own.";
            Fill(null);
        }

        /// <summary>Adds a UCS through the command while the window stays up —
        /// the result line says what happened, this list shows what exists.
        /// With no command hooked, the window closes with the pick.</summary>
        private void DoAdd(Pick pick)
        {
            // With no hook, the window closes and reports the capture choice through Chosen,
            // leaving Picked unset.
            if (Add == null) { Chosen = pick; Close(); return; }
            string said = null;
            // An exception from the hook is logged and turned into a result line; the window stays
            // open.
            try { said = Add(pick); }
            catch (Exception ex) { Fault.Note("NamedUcsWindow — the add", ex); said = "Nothing added (see the log)."; }
            // It may have become current by name: the angle columns follow.
            _curA = CurrentAngle != null ? CurrentAngle() : _curA;
            // The list is refilled with the first row picked. The result line is set after Fill so
            // that the add's words replace any empty-list line Fill wrote.
            Fill(null);
            // An empty or null answer leaves the result line as it was.
            if (!string.IsNullOrEmpty(said)) _foot.Text = said;
        }
    }
}
