/*
 * The window builds its whole body in Render from what it can read: the library folder and count
 * through Db, the Many Seats flag, and the archives on the backup shelves. It builds it again
 * after every act, so the page shows what the last act left. Each button either calls a hook the
 * caller set (tidy, leftovers, restore, report) or does the work itself (Many Seats, another
 * folder). Either way the foot line says what happened; a failure is noted through Fault and shown
 * there rather than thrown. Each read from Db is guarded on its own, so an unreadable library
 * still yields a window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Settings (LSSETTINGS): where this PC's library lives — point it at another folder, tidy
    /// it into the new layout, see what the old one left — The Program's Many Seats switch for
    /// this PC, the library's backups, newest first, each one restorable, and the crash report.
    /// The palette does the work behind each door (the *Requested hooks); this window says what
    /// it did.
    /// </summary>
    public sealed class SettingsWindow : Window
    {
        /// <summary>The library now lives somewhere else: everything that reads it reloads.</summary>
        public Action LibraryChanged;
        /// <summary>Tidy the library into the new layout.</summary>
        public Action TidyRequested;
        /// <summary>Show what the old library left behind.</summary>
        public Action LeftoversRequested;
        /// <summary>Restore the library from an archive picked by hand; the answer in words.</summary>
        public Func<string> RestoreRequested;
        /// <summary>Restore the library from this archive; the answer in words.</summary>
        public Func<string, string> RestoreFromRequested;
        /// <summary>Send a crash report.</summary>
        public Action SendReportRequested;

        /// <summary>
        /// _body holds everything Render builds and is cleared by it. _foot lives outside it in the
        /// bottom band, so the last message survives each rebuild.
        /// </summary>
        private readonly StackPanel _body = new StackPanel { Margin = new Thickness(18, 14, 18, 12) };
        private readonly TextBlock _foot = new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };

        public SettingsWindow()
        {
            // Takes the palette's resource dictionary when there is one, before any brush is
            // looked up below; a failure leaves the window's own resources.
            try { if (PluginEntry.View != null) Resources = PluginEntry.View.Resources; } catch { }
            Title = "Settings · " + Brand.Product;
            Width = 620; Height = 560; MinWidth = 520; MinHeight = 400;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false;
            FontFamily = new FontFamily("Segoe UI"); FontSize = 12;
            Background = Hn.Br(this, "HnWindow"); Foreground = Hn.Br(this, "HnInk");
            // Owned by the AutoCAD main window so it stays above it; with no main window to get,
            // it is simply unowned.
            try { new WindowInteropHelper(this).Owner = AcadApp.MainWindow.Handle; } catch { }

            var root = new DockPanel { LastChildFill = true };
            var band = new Border { Background = Hn.Br(this, "HnStatus"), BorderBrush = Hn.Br(this, "HnEdge"),
                                    BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(12, 7, 12, 7) };
            var foot = new DockPanel { LastChildFill = true };
            var close = Hn.Btn(this, "Close", () => Close());
            // IsCancel lets Esc close the window through this button.
            close.IsCancel = true;
            DockPanel.SetDock(close, Dock.Right);
            foot.Children.Add(close);
            _foot.Foreground = Hn.Br(this, "HnInk2");
            foot.Children.Add(_foot);
            band.Child = foot;
            // The band is docked and added before the scroll viewer, so the scroll viewer, the
            // last child, fills the rest.
            DockPanel.SetDock(band, Dock.Bottom);
            root.Children.Add(band);
            root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _body });
            Content = root;
            // Hooks are read only inside the buttons' lambdas, so they may be set after
            // construction, as long as that happens before a press.
            Render();
        }

        private void Render()
        {
            // Clearing first makes every call a full rebuild from the current state, not a second
            // copy stacked below the first.
            _body.Children.Clear();

            // ---- the library
            string lib = "";
            // An empty string stands for a library that could not be read: the row then says "not
            // found", and Archives lists nothing.
            try { lib = Db.LibraryRoot ?? ""; } catch { }
            var libTable = Hn.Table(this, 110);
            Hn.Row(this, libTable, "Folder", lib.Length > 0 ? lib : "not found");
            string notFound = null;
            try { notFound = Db.LibraryNotFound; } catch { }
            if (!string.IsNullOrEmpty(notFound)) Hn.Row(this, libTable, "Not Found", notFound, false, "amber");
            // -1 marks a count that could not be taken; the Items row is then left out instead of
            // showing 0.
            int items = -1;
            try { items = Db.ItemCount(); } catch { }
            if (items >= 0) Hn.Row(this, libTable, "Items", items.ToString());
            var libActs = Acts(
                Hn.Btn(this, "Another Folder…", PickLibrary),
                Hn.Btn(this, "Tidy It…", () => Run(TidyRequested, "tidy")),
                Hn.Btn(this, "The Old Library…", () => Run(LeftoversRequested, "the old library")));
            var lp = new StackPanel();
            lp.Children.Add(libTable);
            lp.Children.Add(libActs);
            _body.Children.Add(Hn.Group(this, "The Library", "", null, lp));

            // ---- the program: Many Seats, for this PC only
            var progTable = Hn.Table(this, 110);
            // Segment 1 is On. The pick goes straight to SetManySeats, which rerenders, so the
            // control is rebuilt from the stored state, not from the click.
            var many = Hn.Seg(this, new[] { "Off", "On" }, ManySeats.On ? 1 : 0, i => SetManySeats(i == 1));
            many.Width = 84; many.Margin = new Thickness(0); many.HorizontalAlignment = HorizontalAlignment.Left;
            Hn.RowCell(this, progTable, "Many Seats", many);
            _body.Children.Add(Hn.Group(this, "The Program", "", null, progTable));

            // ---- the backups, newest first
            var bp = new StackPanel();
            // With no library folder this list is empty and the hint below shows instead.
            List<string> archives = Archives(lib);
            if (archives.Count == 0)
                bp.Children.Add(Hn.Hint(this, "No backup yet: one writes itself when AutoCAD closes cleanly."));
            // Only the twelve newest get a row, while the group header counts them all: with 20
            // archives the header says 20 and 12 rows show.
            foreach (string a in archives.Take(12))
            {
                string path = a;
                var row = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 3) };
                // This row's path goes to RestoreFromRequested; with that hook unset the result is
                // null, and Restore reports that nothing was said.
                var go = Hn.BtnSmall(this, "Restore…", () => Restore(() => RestoreFromRequested == null ? null : RestoreFromRequested(path)));
                DockPanel.SetDock(go, Dock.Right);
                row.Children.Add(go);
                // The line gives the file's last write time, the name of the shelf folder it sits
                // in, then its file name; the full path is in the tooltip.
                row.Children.Add(new TextBlock
                {
                    Text = File.GetLastWriteTime(path).ToString("d MMM yyyy HH:mm") + " · " + Path.GetFileName(Path.GetDirectoryName(path)) + " · " + Path.GetFileName(path),
                    Foreground = Hn.Br(this, "HnInk2"), VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = path,
                });
                bp.Children.Add(row);
            }
            bp.Children.Add(Acts(Hn.Btn(this, "Restore From a File…", () => Restore(() => RestoreRequested == null ? null : RestoreRequested()))));
            // The header shows the archive count, or stays blank when there is none.
            _body.Children.Add(Hn.Group(this, "Backups", archives.Count > 0 ? archives.Count.ToString() : "", null, bp));

            // ---- the crash report
            var cp = new StackPanel();
            cp.Children.Add(Hn.Hint(this, "Something went wrong? The report holds the suite's logs and what it was doing; you see it before it goes."));
            cp.Children.Add(Acts(Hn.Btn(this, "Send a Report…", () => Run(SendReportRequested, "the report"))));
            _body.Children.Add(Hn.Group(this, "Crash Report", "", null, cp));
        }

        private static StackPanel Acts(params Button[] buttons)
        {
            var s = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 2) };
            foreach (Button b in buttons) { b.Margin = new Thickness(0, 0, 8, 0); s.Children.Add(b); }
            return s;
        }

        /// <summary>The library's archives on its backup shelves, newest first.</summary>
        private static List<string> Archives(string lib)
        {
            var all = new List<string>();
            // With no library there are no shelves, and nothing on disk is touched.
            if (string.IsNullOrEmpty(lib)) return all;
            try
            {
                foreach (string dir in new[] { BackupShelves.Daily(lib), BackupShelves.BeforeAChange(lib), BackupShelves.Projects(lib), BackupShelves.OldAuto(lib) })
                {
                    if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                    // Both archive kinds are gathered from every shelf that exists; the order they
                    // are found in does not matter, as the list is sorted below.
                    foreach (string pat in new[] { "*.lsb", "*.ssbak" }) all.AddRange(Directory.GetFiles(dir, pat));
                }
            }
            catch (Exception ex) { Fault.Note("SettingsWindow — the backups were not listed", ex); }
            // Distinct ignoring case drops a file found twice, as when two shelves resolve to one
            // folder. Sorting by last write time puts the newest first. A listing failure keeps
            // what was found before it.
            return all.Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(File.GetLastWriteTime).ToList();
        }

        private void Run(Action act, string what)
        {
            // An unset hook is only reported. The return skips Render, so the page stays as it
            // was.
            if (act == null) { _foot.Text = "Not open from here: " + what + "."; return; }
            try { act(); }
            catch (Exception ex) { Fault.Note("SettingsWindow — " + what, ex); _foot.Text = what + ": " + ex.Message; }
            // On success Run leaves the foot line untouched; Render still runs after success or
            // failure, so the page reflects the library after the act.
            Render();
        }

        private void Restore(Func<string> restore)
        {
            try
            {
                // The hook's words become the foot line; null or empty becomes "nothing was said".
                string said = restore();
                _foot.Text = string.IsNullOrEmpty(said) ? "Restore: nothing was said." : said;
            }
            catch (Exception ex) { Fault.Note("SettingsWindow — restore", ex); _foot.Text = "Restore failed: " + ex.Message; }
            Render();
        }

        /// <summary>Turns Many Seats on or off for this PC.</summary>
        private void SetManySeats(bool on)
        {
            // The foot says on or off only once Set returns. Either way Render rebuilds the
            // segment from ManySeats.On, so it shows what was actually stored.
            try { ManySeats.Set(on); _foot.Text = "Many Seats is " + (on ? "on" : "off") + " for this PC."; }
            catch (Exception ex) { Fault.Note("SettingsWindow — Many Seats", ex); _foot.Text = "Many Seats stays as it was: " + ex.Message; }
            Render();
        }

        /// <summary>Points this PC at another library folder: one that holds a library is used as
        /// it is; an empty one starts a new library only when asked to.</summary>
        private void PickLibrary()
        {
            try
            {
                string dir;
                using (var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = "The folder that holds the library", ShowNewFolderButton = true })
                {
                    // The dialog opens on the current library folder when it can be read.
                    try { dlg.SelectedPath = Db.LibraryRoot; } catch { }
                    // Cancelling returns before anything changes, and without Render.
                    if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                    dir = dlg.SelectedPath;
                }
                bool create = false;
                // A folder that already holds a library is used as it is. Any other folder needs a
                // Yes before a new, empty library is started there.
                if (!Db.IsLibraryFolder(dir))
                {
                    var ask = MessageBox.Show(this, "There is no library in " + dir + ".\nStart a new, empty library there?",
                                              Title, MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (ask != MessageBoxResult.Yes) { _foot.Text = "The library stays where it is."; return; }
                    create = true;
                }
                // create is true only after that Yes. LibraryChanged fires only once the switch
                // has returned, so a switch that throws makes nothing reload.
                Db.SwitchLibrary(dir, create);
                if (LibraryChanged != null) LibraryChanged();
                _foot.Text = "The library is now " + dir + ".";
            }
            catch (Exception ex)
            {
                Fault.Note("SettingsWindow — another library folder", ex);
                _foot.Text = "The library stays where it is: " + ex.Message;
            }
            // Reached after a switch or a failure, but not after the early returns for a cancelled
            // dialog or a No.
            Render();
        }
    }
}
