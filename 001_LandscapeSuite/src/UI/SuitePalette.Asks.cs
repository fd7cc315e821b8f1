using System;
using System.Windows;
using System.Windows.Controls;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// A restore's question for one kind that differs, the tag options window, and a new
    /// project made and switched to.
    /// </summary>
    public partial class SuitePalette : UserControl
    {
        /// <summary>
        /// One kind of the archive that differs from what is here: keep mine or take the archive's,
        /// for this kind or for every kind still to ask. Null when the question is closed.
        /// </summary>
        private static string AskCollision(BackupService.Collision col, int at, int of, out bool toAll)
        {
            toAll = false;
            var stack = new StackPanel { Margin = new Thickness(16, 14, 16, 14) };
            stack.Children.Add(BakText((of > 1 ? at + " of " + of + " · " : "") + (col.Label ?? col.Group), 12.5, true, BakInk()));
            stack.Children.Add(BakText(col.Rows + " row" + (col.Rows == 1 ? "" : "s") + " of this kind are in both, and differ. Which do you keep?", 11.5, false, BakDim()));
            var keep = BakOption("Keep Mine", "What is here stays; the archive's rows of this kind that are new are still added.");
            var take = BakOption("Take the Archive's", "The archive's rows replace the ones here that differ.");
            var all = new CheckBox
            {
                Content = "The same for every kind still to ask", Foreground = BakInk(), Margin = new Thickness(0, 4, 0, 8),
                Visibility = at < of ? Visibility.Visible : Visibility.Collapsed,
            };
            stack.Children.Add(keep);
            stack.Children.Add(take);
            stack.Children.Add(all);
            var cancel = BakPlain("Cancel", 90);
            cancel.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            stack.Children.Add(cancel);
            var w = BakShell("Restore — " + (col.Label ?? col.Group), stack, 480);
            string choice = null;
            keep.Click += (s, a) => { choice = BackupService.KeepMine; w.EndDialog(true); };
            take.Click += (s, a) => { choice = BackupService.TakeTheirs; w.EndDialog(true); };
            cancel.Click += (s, a) => { w.EndDialog(false); };
            w.ShowDialog();
            toAll = choice != null && all.IsChecked == true;
            return choice;
        }

        /// <summary>The tag options window, one at a time; the tags' health is read again once it closes.</summary>
        private void CalloutPrefs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_tagPrefs != null && Hn.IsOpen(_tagPrefs)) { _tagPrefs.Activate(); return; }
                var w = new CalloutPrefsWindow();
                _tagPrefs = w;
                w.Closed += (s, a) => { if (ReferenceEquals(_tagPrefs, w)) _tagPrefs = null; TagHealthSoon(); };
                w.Show();
            }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette — the tag options did not open", ex);
                Log("tags › " + ex.Message);
            }
        }

        /// <summary>A new project, made in its window and switched to.</summary>
        private void BtnNewProject_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var w = new NewProjectWindow();
                if (w.ShowDialog() != true || w.Created == null) { Log("project › no new project made."); return; }
                Log("project › made " + w.Created.Code + ".");
                SwitchProject(w.Created.Id, w.Created.Code);
            }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette — the new project was not made", ex);
                Log("project › " + ex.Message);
            }
        }
    }
}
