using System;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    /// <summary>What the question that moves usages shows.</summary>
    public sealed class UsageMoveSpec
    {
        public string Title = "";
        public string Body = "";
        /// <summary>The second button's words; empty leaves that button off.</summary>
        public string OtherWord = "";
        public string Note = "";
        /// <summary>
        /// An empty StayWord falls back to "Keep" when the button is labelled.
        /// </summary>
        public string StayWord = "Keep";
        public System.Collections.Generic.List<Data.Usage> Targets = new System.Collections.Generic.List<Data.Usage>();
    }

    /// <summary>How the question that moves usages was answered.</summary>
    public sealed class UsageMoveAnswer
    {
        public enum Pick { Cancel, Move, Other, Change = Cancel }
        public Pick Choice;
        /// <summary>The chosen target's id, when Choice is Move.</summary>
        public string ToId = "";
    }

    internal static class UsageMoveAsk
    {
        /// <summary>Asks where the usages are moved to. Replaceable; when the
        /// question cannot open, Cancel comes back and nothing is done.</summary>
        internal static Func<System.Windows.Window, UsageMoveSpec, UsageMoveAnswer> Ask = Show;

        private static UsageMoveAnswer Show(System.Windows.Window owner, UsageMoveSpec s)
        {
            var a = new UsageMoveAnswer();
            AskWindow w;
            // If the question window cannot be built, the default answer (Cancel) returns and
            // nothing moves.
            try { w = new AskWindow(owner, s.Title, s.Note, "Move Them"); }
            catch (Exception ex) { Fault.Note("UsageMoveAsk — the question did not open; nothing is done", ex); return a; }
            w.Para(s.Body);
            var combo = new System.Windows.Controls.ComboBox
            {
                Margin = new System.Windows.Thickness(0, 6, 0, 0)
            };
            foreach (var t in s.Targets)
                combo.Items.Add(new System.Windows.Controls.ComboBoxItem
                {
                    Content = t.Name + (string.IsNullOrEmpty(t.Code) ? "" : " · " + t.Code),
                    Tag = t.Id
                });
            var body = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 4, 0, 0) };
            var lab = new System.Windows.Controls.TextBlock
            {
                Text = "Move Them to", Width = 96,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            System.Windows.Controls.DockPanel.SetDock(lab, System.Windows.Controls.Dock.Left);
            body.Children.Add(lab);
            body.Children.Add(combo);
            w.Body.Children.Add(body);
            // With no target the Move button is gated off with the reason shown; otherwise the
            // first target is preselected so Move always has one.
            if (s.Targets.Count == 0) w.Gate(false, "no other usage in its library to move them to");
            else { combo.SelectedIndex = 0; w.Gate(true, null); }
            if (!string.IsNullOrEmpty(s.OtherWord)) w.AddSecond(s.OtherWord, true);
            if (w.Stay != null)
            {
                w.Stay.Content = string.IsNullOrEmpty(s.StayWord) ? "Keep" : s.StayWord;
                // The stay button is the default, so Enter keeps the usages rather than moving
                // them.
                w.Stay.IsDefault = true;
            }
            // Any close but a confirmed one, including the window's own close box, answers Cancel.
            if (w.ShowDialog() != true) return a;
            // The second button is checked before the combo, so it wins even when a target is
            // selected.
            if (w.Second) { a.Choice = UsageMoveAnswer.Pick.Other; return a; }
            var item = combo.SelectedItem as System.Windows.Controls.ComboBoxItem;
            // With no selected item the answer stays Cancel rather than moving to nothing.
            if (item == null) return a;
            a.Choice = UsageMoveAnswer.Pick.Move;
            a.ToId = (item.Tag as string) ?? "";
            return a;
        }
    }

    /// <summary>The one place the Usage Allocation window opens the usage
    /// library: Edit the Lists ▸ Usages.</summary>
    public static class UsageDoors
    {
        /// <summary>Whether there is a usage library to open; always true.</summary>
        public static bool HasUsagesList
        {
            get { return true; }
        }

        /// <param name="usageId">The usage the caller is focused on, if any.</param>
        public static void OpenUsages(string usageId, System.Windows.Window owner)
        {
            // Opening the lists never throws to the caller; a failure is only noted, and the
            // caller then re-reads the offers as usual.
            try { EditListsWindow.OpenUsages(usageId); }
            catch (Exception ex) { Fault.Note("UsageDoors.OpenUsages", ex); }
        }
    }
}
