/*
 * Shows a modal confirmation window over AutoCAD before tagging, returning true only when Go is
 * pressed. The plain form shows a fixed line; the kind form also shows two segment buttons that
 * switch between counts for one kind and counts for everything. Paint is the one place that keeps
 * the segment colours, message line, Go label and enabled state, and footer in step, and it stores
 * the choice in _kindOnly. AskKind reads that choice back after the window closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    // Asks before tagging. The plain form shows one line; the kind form adds a segmented pair at
    // the top (this kind only / everything), and the button's word follows whichever is selected.
    public partial class TagAllAskWindow : Window
    {
        public sealed class KindAsk
        {
            public string Domain;
            public int KindBlocks, KindHatches, AllBlocks, AllHatches, KindRuns, AllRuns, KindHedges;
            public Dictionary<string, int> Others = new Dictionary<string, int>(), All = new Dictionary<string, int>();
            public double PerItem;
        }
        readonly KindAsk _kind;
        bool _kindOnly;
        /// <summary>
        /// False for the plain form, because there _kind is null and Paint never sets _kindOnly.
        /// </summary>
        public bool KindOnly { get { return _kind != null && _kindOnly; } }

        // The line for either reading: this kind only, or everything without a tag.
        string KindLine(bool kindOnly)
        {
            if (_kind == null) return Line.Text;
            // Hedges are counted inside KindRuns, so they are subtracted and passed on their own:
            // KindRuns 5 with KindHedges 2 gives 3 runs and 2 hedges.
            if (kindOnly) return TagKind.AskOnly(_kind.Domain, _kind.KindBlocks, _kind.KindHatches,
                _kind.Others, _kind.PerItem, _kind.KindRuns - _kind.KindHedges, _kind.KindHedges);
            if (_kind.All != null && _kind.All.Count > 0)
                return TagKind.AskAll(_kind.All, _kind.PerItem) ?? "Nothing in this drawing is without a tag.";
            // When AskLine returns null but runs exist, the empty string leaves only the run
            // sentence, and Trim removes its leading space. With no blocks, hatches or runs, the
            // line reads that nothing is untagged.
            return ((TagRuns.AskLine(_kind.AllBlocks, _kind.AllHatches, _kind.PerItem)
                        ?? (_kind.AllRuns > 0 ? "" : "Nothing in this drawing is without a tag."))
                    + (_kind.AllRuns > 0 ? " With " + TagKind.Things(TagKind.Key("", "run"), _kind.AllRuns) + " too, a tag at each one's middle." : "")).Trim();
        }

        void Paint(bool kindOnly)
        {
            if (_kind == null) return;
            _kindOnly = kindOnly;
            foreach (var d in new[] { new { b = SegKind, on = kindOnly }, new { b = SegAll, on = !kindOnly } })
            {
                d.b.Background = B(d.on ? "HnSel" : "HnSunken");
                d.b.BorderBrush = B(d.on ? "HnSelEdge" : "HnEdge2");
                d.b.Foreground = B(d.on ? "HnSelInk" : "HnInk2");
                // Raises the selected segment so it is drawn above the other one.
                Panel.SetZIndex(d.b, d.on ? 1 : 0);
            }
            Line.Text = KindLine(kindOnly);
            // Runs count toward n, so a drawing with only runs still enables Go. At zero, Go is
            // disabled and the footer drops the Enter hint.
            var n = kindOnly ? _kind.KindBlocks + _kind.KindHatches + _kind.KindRuns : _kind.AllBlocks + _kind.AllHatches + _kind.AllRuns;
            Go.Content = TagKind.GoWord(n);
            Go.IsEnabled = n > 0;
            Foot.Text = n > 0 ? "Enter: " + TagKind.GoWord(n) + " · Esc: Cancel" : "Esc: Cancel";
        }

        public TagAllAskWindow(string line) : this(line, null) { }
        public TagAllAskWindow(string line, string timedFrom)
        {
            InitializeComponent();
            Line.Text = line ?? "";
            Note(timedFrom);
            Own();
            // Focus errors are swallowed so the window still opens.
            Loaded += delegate { try { Go.Focus(); } catch { } };
            NeverGrow.Hold(this, null);
        }

        // The kind question: both readings are measured up front so the window keeps one size
        // whichever of them is shown.
        public TagAllAskWindow(KindAsk kind, string timedFrom)
        {
            InitializeComponent();
            // A null kind becomes an empty KindAsk with all counts zero, so Paint disables Go and
            // the Loaded handler focuses Everything instead.
            _kind = kind ?? new KindAsk();
            SegKind.Content = TagKind.OnlyWord(_kind.Domain);
            SegAll.Content = "Everything";
            KindRow.Visibility = System.Windows.Visibility.Visible;
            Note(timedFrom);
            Own();
            // The kind-only reading is selected when the window opens.
            Paint(true);
            Loaded += delegate { try { if (Go.IsEnabled) Go.Focus(); else SegAll.Focus(); } catch { } };
            NeverGrow.Hold(this, delegate { NeverGrow.Text(Line, KindLine(true), KindLine(false)); });
        }

        void Note(string timedFrom)
        {
            TimeNote.Text = timedFrom ?? "";
            TimeNote.Visibility = string.IsNullOrEmpty(timedFrom) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }

        void Own()
        {
            // If the AutoCAD main window cannot be reached, the window simply opens without an
            // owner.
            try { new System.Windows.Interop.WindowInteropHelper(this).Owner = Autodesk.AutoCAD.ApplicationServices.Application.MainWindow.Handle; } catch { }
        }

        Brush B(string key) { return (Brush)FindResource(key); }
        private void SegKind_Click(object sender, RoutedEventArgs e) { Paint(true); }
        private void SegAll_Click(object sender, RoutedEventArgs e)  { Paint(false); }
        private void Go_Click(object sender, RoutedEventArgs e)      { Hn.EndDialog(this, true); }
        private void Cancel_Click(object sender, RoutedEventArgs e)  { Hn.EndDialog(this, false); }

        public static bool Ask(string line) { return Ask(line, null); }
        public static bool Ask(string line, string timedFrom)
        {
            // ShowModalWindow gives a nullable bool, and a null result is treated as Cancel.
            return Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(new TagAllAskWindow(line, timedFrom)) == true;
        }

        // The kind question, and which of the two readings was chosen.
        public static bool AskKind(KindAsk kind, string timedFrom, out bool kindOnly)
        {
            var w = new TagAllAskWindow(kind, timedFrom);
            bool ok = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(w) == true;
            // Read after closing, this is the segment last painted, even when the user cancelled.
            kindOnly = w.KindOnly;
            return ok;
        }
    }
}
