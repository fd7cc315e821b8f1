/*
 * Shows a modal list of what is left under the old library root after a move, one row per item
 * with a tick box, and applies the ticked rows on request. The constructor calls Fill, which reads
 * rows through LibraryLeftovers.Find, builds one element per row with RowOf, then calls Paint to
 * set the action button and footer. Tick boxes write straight into the shared row objects in
 * _rows. Go_Click collects the ticked, unlocked rows, confirms them in an AskWindow and passes
 * them to LibraryLeftovers.Apply. It then keeps the returned notes and refills the list.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    /// Lists what stayed in the old library after a move, and removes or moves
    /// the ticked items once the user confirms.
    public partial class LeftoversWindow : Window
    {
        readonly string _oldRoot, _newRoot;
        List<LibraryLeftovers.Row> _rows = new List<LibraryLeftovers.Row>();
        /// <summary>
        /// Per-path notes from the last successful Apply, shown under the matching rows; null until
        /// then.
        /// </summary>
        Dictionary<string, string> _notes;
        /// <summary>
        /// While this is non-empty, Paint leaves the footer alone, so the refill after Apply does
        /// not overwrite the outcome message.
        /// </summary>
        string _said;

        public LeftoversWindow(string oldRoot, string newRoot)
        {
            InitializeComponent();
            _oldRoot = oldRoot; _newRoot = newRoot;
            Hint.Text = "From " + oldRoot + ". Removed things go to the Recycle Bin; on a server folder Windows removes them for good.";
            Hint.ToolTip = Hint.Text;
            // If setting the owner fails, the error is swallowed and the window still opens, just
            // without an owner.
            try
            {
                new System.Windows.Interop.WindowInteropHelper(this).Owner =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
            }
            catch { /* not critical */ }
            Fill();
            NeverGrow.Hold(this, null);
        }

        public static void Show(string oldRoot, string newRoot)
        {
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(new LeftoversWindow(oldRoot, newRoot));
        }

        Brush B(string key) { return (Brush)FindResource(key); }

        void Fill()
        {
            // A read failure is logged and treated as an empty list, so the window opens with the
            // "Nothing is left" message instead of failing.
            try { _rows = LibraryLeftovers.Find(_oldRoot, _newRoot); }
            catch (Exception ex) { Fault.Note("LeftoversWindow — the old library was not read", ex); _rows = new List<LibraryLeftovers.Row>(); }
            Rows.Children.Clear();
            foreach (var r in _rows) Rows.Children.Add(RowOf(r));
            if (_rows.Count == 0)
                Rows.Children.Add(new TextBlock { Text = "Nothing is left: the old library holds only the note that says where the new one is.",
                    Style = (Style)FindResource("HnHint"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 6, 8, 6) });
            Paint();
        }

        UIElement RowOf(LibraryLeftovers.Row r)
        {
            var line = new DockPanel { Height = 22, LastChildFill = true };
            // A locked row always starts unticked and disabled, whatever its Ticked value says.
            var cb = new CheckBox { IsChecked = r.Ticked && !r.Locked, IsEnabled = !r.Locked, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
            // The click writes into the row object held in _rows, so Paint and Go_Click see the
            // change without any other bookkeeping.
            cb.Click += (a, b) => { r.Ticked = cb.IsChecked.GetValueOrDefault(); Paint(); };
            DockPanel.SetDock(cb, Dock.Left);
            line.Children.Add(cb);

            var size = new TextBlock { Text = LibraryMove.Mb(r.Bytes), FontSize = 11, Foreground = B("HnInk2"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            DockPanel.SetDock(size, Dock.Right);
            line.Children.Add(size);

            string go = r.Act == LibraryLeftovers.Act.ToInbox ? " → the Inbox" : r.Act == LibraryLeftovers.Act.ToBackups ? " → Backups" : "";
            line.Children.Add(new TextBlock
            {
                Text = r.What + go, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center,
                Foreground = B(r.Locked ? "HnInk3" : "HnInk"), TextTrimming = TextTrimming.CharacterEllipsis
            });

            string note = null;
            if (_notes != null && r.Path != null) _notes.TryGetValue(r.Path, out note);
            // The tooltip holds the path, the reason the row is kept or listed, and the file
            // count. With no note, an unlocked row and Files 1234 it reads "path", the reason,
            // then "1,234 files"; Files 1 gives "1 file".
            string tip = (note != null ? note + "\n\n" : "") + r.Path + "\n" + (r.Locked ? "Kept: " + r.LockedWhy : r.Why)
                + "\n" + r.Files.ToString("#,##0") + " file" + (r.Files == 1 ? "" : "s");
            line.ToolTip = tip;
            if (r.Locked) { cb.ToolTip = "Kept: " + r.LockedWhy; ToolTipService.SetShowOnDisabled(cb, true); }

            UIElement el = line;
            // When a note exists, the row and the amber note text are stacked, with the note
            // indented below the row.
            if (note != null)
                el = new StackPanel { Children = {
                    (UIElement)line,
                    new TextBlock { Text = note, FontSize = 11, Foreground = B("HnAmber"), TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(22, 0, 0, 5), ToolTip = tip }
                } };
            return new Border { Child = el, BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(8, 0, 8, 0) };
        }

        void Paint()
        {
            int n = 0;
            // Counts ticked, unlocked rows with the same test Go_Click uses, so the button is
            // enabled only when something would actually be applied.
            foreach (var r in _rows) if (r.Ticked && !r.Locked) n++;
            Go.Content = n == 0 ? "Remove" : LibraryLeftovers.ActWords(_rows);
            Go.IsEnabled = n > 0;
            Go.ToolTip = n > 0 ? null : "Tick what to remove or move";
            ToolTipService.SetShowOnDisabled(Go, true);
            if (string.IsNullOrEmpty(_said)) Foot.Text = LibraryLeftovers.Foot(_rows);
        }

        void Go_Click(object sender, RoutedEventArgs e)
        {
            var chosen = new List<LibraryLeftovers.Row>();
            foreach (var r in _rows) if (r.Ticked && !r.Locked) chosen.Add(r);
            if (chosen.Count == 0) return;

            string title = LibraryLeftovers.ActWords(_rows) + "?";
            var a = new AskWindow(this, title,
                "Removed things go to the Recycle Bin; a server folder cannot recycle, and Windows removes them for good.",
                LibraryLeftovers.ActWords(_rows));
            int shown = 0;
            foreach (var r in chosen)
            {
                // shown++ == 6 is true on the seventh row, so at most six rows are listed. With
                // ten chosen, six lines appear and then "…and 4 more."
                if (shown++ == 6) { a.Para("…and " + (chosen.Count - 6) + " more."); break; }
                string go = r.Act == LibraryLeftovers.Act.ToInbox ? "moved to the Inbox"
                    : r.Act == LibraryLeftovers.Act.ToBackups ? "moved onto the Backups shelves" : "removed";
                a.Para("*" + r.What + "* (" + LibraryMove.Mb(r.Bytes) + ") " + go);
            }
            // The danger styling is used only when at least one chosen row is a removal; moves
            // alone do not trigger it.
            if (chosen.Exists(r => r.Act == LibraryLeftovers.Act.Remove)) a.Danger();
            if (!a.ShowDialog().GetValueOrDefault()) { _said = null; Foot.Text = "Nothing changed"; return; }

            LibraryLeftovers.Outcome got;
            // If Apply throws, the error text goes to the footer and the list is not refilled, so
            // the current ticks stay on screen.
            try { got = LibraryLeftovers.Apply(chosen, _newRoot); }
            catch (Exception ex)
            { Fault.Note("LeftoversWindow — the leftovers were not taken away", ex); Foot.Text = ex.Message; return; }

            // _said is set before Fill so that the Paint call inside Fill keeps the footer. It is
            // cleared afterwards so later tick changes let Paint update the footer again.
            _said = got.Said;
            _notes = got.Notes;
            Fill();
            Foot.Text = "● " + got.Said;
            // Amber marks an outcome with problems, and the tooltip then lists one problem per
            // line.
            Foot.Foreground = B(got.Problems.Count > 0 ? "HnAmber" : "HnInk2");
            Foot.ToolTip = got.Problems.Count > 0 ? string.Join("\n", got.Problems.ToArray()) : got.Said;
            _said = null;
        }

        void Close_Click(object sender, RoutedEventArgs e) { Close(); }
    }
}
