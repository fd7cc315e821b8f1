/*
 * Holds a yes-or-no danger question and a picker dialog for copying build-ups. BuildUpAsk shows
 * the question through a replaceable delegate and answers false if the question window cannot be
 * built. BuildUpCopyFromWindow lists the sources it was given in two sections, this project and
 * other projects, filtered by the search text. A click stores the row in _sel and rebuilds the
 * whole list, so the highlight and the footer button follow it. Copy or a double-click copies _sel
 * into Chosen and ends the dialog with true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using static LandscapeSuite.Data.Db;

namespace LandscapeSuite.UI
{
    // The asking step, one place whoever calls it.
    internal static class BuildUpAsk
    {
        // The seam: a test swaps it for a stand-in.
        internal static Func<Window, string, string, string, string, bool> Ask = Show;
        /// <summary>
        /// Shows the question modally and is true only when the dialog result is true, so any other
        /// way of closing counts as no.
        /// </summary>
        static bool Show(Window owner, string title, string body, string act, string stay)
        {
            AskWindow aw;
            // Any failure while building the window is noted and answered false, so the caller
            // does nothing.
            try
            {
                aw = new AskWindow(owner, title, null, act);
                aw.Para(body);
                aw.Danger();
                // The stay button becomes the default, so Enter takes the stay side of this danger
                // question; its label falls back to "Cancel".
                if (aw.Stay != null) { aw.Stay.Content = stay ?? "Cancel"; aw.Stay.IsDefault = true; }
            }
            catch (Exception e) { Fault.Note("BuildUpAsk — the question did not open; nothing is done", e); return false; }
            return aw.ShowDialog() == true;
        }
    }

    public partial class BuildUpCopyFromWindow
    {
        /// <summary>
        /// The window's own copy of the sources, never null.
        /// </summary>
        readonly List<BuildUpSource> _all;
        /// <summary>
        /// The clicked row; Chosen takes it only when the dialog is ended with Copy or a
        /// double-click.
        /// </summary>
        BuildUpSource _sel;
        public BuildUpSource Chosen { get; private set; }

        public BuildUpCopyFromWindow(List<BuildUpSource> sources, string forWhat)
        {
            InitializeComponent();
            // Owned by the AutoCAD main window so the dialog stays over it; if that fails, the
            // window opens unowned.
            try { new System.Windows.Interop.WindowInteropHelper(this).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; } catch { }
            // A null list of sources becomes an empty list.
            _all = (sources ?? new List<BuildUpSource>()).ToList();
            HeadText.Text = "Copy a Build-Up Into " + forWhat;
            HeadText.ToolTip = HeadText.Text;
            Loaded += (a, b) => Search.Focus();
            Fill();
        }

        internal static string Words(string vk)
        {
            // Of the four parts from SplitVariantKey, the second is left out and blank parts are
            // skipped before joining with " · "; if splitting throws, the raw key is shown, or
            // empty for null.
            try { string n, c, t, u; CountEngine.SplitVariantKey(vk, out n, out c, out t, out u);
                return string.Join(" · ", new[] { n, t, u }.Where(x => !string.IsNullOrWhiteSpace(x))); } catch { return vk ?? ""; }
        }
        internal static string Sub(BuildUpSource s)
        {
            // One entry for each build-up: its name, then its total as MadeUnits.Said renders it.
            return string.Join("  ·  ", s.BuildUps.Select(b => b.Name + " " + MadeUnits.Said(b.TotalMm)));
        }
        bool Hit(BuildUpSource s, string q)
        {
            // An empty query matches every source.
            if (string.IsNullOrEmpty(q)) return true;
            // A case-insensitive substring search over the item name, variant words, build-up
            // summary and project name.
            return (s.ItemName + " " + Words(s.VariantKey) + " " + Sub(s) + " " + s.ProjectName)
                .IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        void Fill()
        {
            // Rebuilt from scratch on each call, which keeps the highlight in step with _sel.
            ListHost.Children.Clear();
            var q = (Search.Text ?? "").Trim();
            SearchHint.Visibility = q.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // ThisJob puts each source in exactly one section; both headings show even when empty,
            // with a count of 0.
            var job = _all.Where(s => s.ThisJob && Hit(s, q)).ToList();
            var other = _all.Where(s => !s.ThisJob && Hit(s, q)).ToList();
            Section("This Project", job);
            Section("Other Projects", other);
            // The hint shows only when there are no sources at all, not when the search filters
            // every row out.
            if (_all.Count == 0)
                ListHost.Children.Add(Hn.Hint(this, "No variant has a build-up yet, in this project or another. Make one here with Add a Layer."));
            Foot();
        }

        void Section(string head, List<BuildUpSource> rows)
        {
            ListHost.Children.Add(new Border { Background = Hn.Br(this, "HnKeyCell"),
                Padding = new Thickness(10, 3, 10, 3),
                Child = new TextBlock { Text = head + "  ·  " + rows.Count, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk3") } });
            foreach (var s in rows) ListHost.Children.Add(Row(s));
        }

        UIElement Row(BuildUpSource s)
        {
            // Selection is matched by reference to the same source object.
            bool on = ReferenceEquals(s, _sel);
            var sp = new StackPanel { Margin = new Thickness(10, 4, 10, 4) };
            sp.Children.Add(new TextBlock { Text = s.ItemName + "  " + Words(s.VariantKey) + (s.ThisJob ? "" : "  ·  " + s.ProjectName),
                FontSize = 11.5, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = on ? Hn.Br(this, "HnSelInk") : Hn.Br(this, "HnInk") });
            sp.Children.Add(new TextBlock { Text = Sub(s), FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"), TextTrimming = TextTrimming.CharacterEllipsis });
            var b = new Border { Child = sp, Background = on ? Hn.Br(this, "HnSel") : Brushes.Transparent, Cursor = Cursors.Hand,
                BorderBrush = Hn.Br(this, "HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1),
                ToolTip = string.Join("\n", s.BuildUps.Select(x => x.Name + ": " + x.Numbers)) };
            // Selecting on release rebuilds the list, so the clicked element itself is replaced.
            b.MouseLeftButtonUp += (o, e) => { _sel = s; Fill(); };
            // A second press selects the row and goes straight to Go_Click, as Copy would.
            b.MouseLeftButtonDown += (o, e) => { if (e.ClickCount == 2) { _sel = s; Go_Click(null, null); } };
            return b;
        }

        void Foot()
        {
            GoBtn.IsEnabled = _sel != null;
            // The label names the single build-up, or gives the count when there are several.
            GoBtn.Content = _sel == null ? "Copy"
                : "Copy " + (_sel.BuildUps.Count == 1 ? _sel.BuildUps[0].Name : _sel.BuildUps.Count + " Build-Ups");
        }

        /// <summary>
        /// Fill runs only once the window is loaded or ListHost exists, since the event can arrive
        /// while the XAML is still being built.
        /// </summary>
        void Search_Changed(object sender, TextChangedEventArgs e) { if (IsLoaded || ListHost != null) Fill(); }
        void Cancel_Click(object sender, RoutedEventArgs e) { Hn.EndDialog(this, false); }
        /// <summary>
        /// Without a selection nothing happens; otherwise Chosen takes the selection and the dialog
        /// ends with true.
        /// </summary>
        void Go_Click(object sender, RoutedEventArgs e) { if (_sel == null) return; Chosen = _sel; Hn.EndDialog(this, true); }
    }
}
