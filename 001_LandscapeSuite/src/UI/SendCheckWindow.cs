using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SendOut;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The Check, opened from Issue: every sheet's drawing with its xrefs and fonts, each row in
    /// its tone with what it will do, and for a reference in trouble its acts — Point to the
    /// File…, Leave It Out of This Send, Open &amp; Fix — then Check Again. <see cref="Report"/>
    /// carries the last check back.
    /// </summary>
    public class SendCheckWindow : AskWindow
    {
        /// <summary>What the window asks its caller to do.</summary>
        public sealed class Acts
        {
            /// <summary>Read The Check again; the new result.</summary>
            public Func<SendCheck.Result> Again;
            /// <summary>Leave the row out of this send, or put it back; the line saying which.</summary>
            public Func<SendCheck.Row, string> LeaveOut;
            /// <summary>Point the row's reference to a file; the line saying what was done, null when left.</summary>
            public Func<Window, SendCheck.Row, string> PointTo;
            /// <summary>Open the drawing that holds the row, to fix it there.</summary>
            public Action<SendCheck.Row> OpenFix;
        }

        private readonly Acts _acts;
        private readonly StackPanel _list = new StackPanel();
        private readonly TextBlock _said;

        /// <summary>The report, with the last check read.</summary>
        public SendReport Report { get; private set; }

        public SendCheckWindow(SendReport report, Acts acts, ResourceDictionary kit)
            : base(kit, "The Check", "Amber goes as described and is listed on the transmittal; red stops the send.", "Check Again")
        {
            Report = report ?? SendReport.FromCheck("", "", "", null);
            _acts = acts ?? new Acts();
            Width = 620;
            Body.Children.Add(new ScrollViewer { Content = _list, MaxHeight = 480, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            _said = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = Hn.Br(this, "HnInk2"), Margin = new Thickness(0, 6, 0, 0) };
            Body.Children.Add(_said);
            Stay.Content = "Close";
            // Check Again reads afresh and keeps the window open.
            BeforeGo = () => { Again(); return false; };
            Paint();
        }

        private void Again()
        {
            if (_acts.Again == null) return;
            try
            {
                var fresh = _acts.Again();
                if (fresh != null) Report.Check = fresh;
                _said.Text = "Checked again · " + SendCheck.CheckedLine(Report.Check);
            }
            catch (Exception ex) { Fault.Note("SendCheckWindow — Check Again", ex); _said.Text = "The Check did not run: " + ex.Message; }
            Paint();
        }

        private void Paint()
        {
            _list.Children.Clear();
            var c = Report.Check;
            if (c == null) { _list.Children.Add(Hn.Hint(this, "The Check has not run yet: Check Again reads it.")); return; }
            _list.Children.Add(new TextBlock { Text = SendCheck.CountLine(c), FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk"),
                Margin = new Thickness(0, 0, 0, 6) });
            foreach (var g in c.Sheets)
            {
                _list.Children.Add(new TextBlock { Text = g.Name + (g.Layouts.Count > 0 ? "  · " + string.Join(", ", g.Layouts.ToArray()) : ""),
                    FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk2"), Margin = new Thickness(0, 6, 0, 2) });
                foreach (var r in g.Rows) _list.Children.Add(RowOf(r));
            }
            if (c.General.Count > 0)
            {
                _list.Children.Add(new TextBlock { Text = "The Send", FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnInk2"), Margin = new Thickness(0, 6, 0, 2) });
                foreach (var r in c.General) _list.Children.Add(RowOf(r));
            }
        }

        private UIElement RowOf(SendCheck.Row r)
        {
            var row = new DockPanel { Margin = new Thickness(8, 2, 0, 2), LastChildFill = true };
            var dot = new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Margin = new Thickness(0, 4, 6, 0), VerticalAlignment = VerticalAlignment.Top,
                Fill = Hn.Br(this, r.Tone == SendCheck.Tone.Stop ? "HnDelta" : r.Tone == SendCheck.Tone.Amber ? "HnAmber" : "HnOk") };
            DockPanel.SetDock(dot, Dock.Left);
            row.Children.Add(dot);
            if (r.HasActs)
            {
                var acts = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
                DockPanel.SetDock(acts, Dock.Right);
                if (_acts.PointTo != null && (r.Missing || r.Repointed))
                    acts.Children.Add(Act("Point to the File…", () => { string s = _acts.PointTo(this, r); if (s != null) { _said.Text = s; Again(); } }));
                if (_acts.LeaveOut != null)
                    acts.Children.Add(Act(r.LeftOut ? "Put It Back" : "Leave It Out", () => { _said.Text = _acts.LeaveOut(r) ?? ""; Again(); }));
                if (_acts.OpenFix != null && r.HolderOurs && !string.IsNullOrEmpty(r.HeldIn))
                    acts.Children.Add(Act("Open & Fix", () => { _acts.OpenFix(r); Hn.EndDialog(this, false); }));
                row.Children.Add(acts);
            }
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = (r.File ?? "") + (string.IsNullOrEmpty(r.State) ? "" : " · " + r.State) + (string.IsNullOrEmpty(r.Will) ? "" : " · " + r.Will),
                Foreground = Hn.Br(this, "HnInk"), TextWrapping = TextWrapping.Wrap });
            string under = r.Under;
            if (!string.IsNullOrEmpty(under))
                text.Children.Add(new TextBlock { Text = under, FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"), TextWrapping = TextWrapping.Wrap });
            row.Children.Add(text);
            return row;
        }

        private Button Act(string word, Action act)
        {
            var b = Hn.BtnSmall(this, word, act);
            b.Margin = new Thickness(4, 0, 0, 0);
            return b;
        }
    }
}
