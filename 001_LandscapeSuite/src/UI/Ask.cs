using System;
using System.Windows;
using System.Windows.Controls;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    // One question asked before a verb changes something: the sentence, its detail, the
    // action, the stay verb and an optional third answer.
    internal sealed class AskQuestion
    {
        // The stay verb used when none is given.
        public const string DefaultKeep = "Keep It";

        public string Title;
        public string Sentence;
        public string Detail;
        public string ActWord;
        public string KeepWord = DefaultKeep;
        // When set, a third answer: a button between Act and the stay verb.
        public string SecondWord;
        public string Foot;
        public AskQuestion(string title, string sentence, string detail,
            string actWord, string keepWord, string secondWord, string foot)
        {
            // Title falls back to actWord, then to Brand.Product. ActWord in turn falls back to
            // Title. With title "" and actWord "Delete", both become "Delete". With both empty,
            // both become Brand.Product.
            Title = string.IsNullOrWhiteSpace(title)
                ? (string.IsNullOrWhiteSpace(actWord) ? Brand.Product : actWord) : title;
            Sentence = sentence ?? "";
            Detail = detail ?? "";
            ActWord = string.IsNullOrWhiteSpace(actWord) ? Title : actWord;
            KeepWord = string.IsNullOrWhiteSpace(keepWord) ? DefaultKeep : keepWord;
            // A null SecondWord is how Build knows not to add a third button, so blank text counts
            // as none.
            SecondWord = string.IsNullOrWhiteSpace(secondWord) ? null : secondWord;
            Foot = foot;
        }
    }

    internal static class Ask
    {
        // Asks; true only when the action is chosen.
        public static bool Act(Window owner, string title, string sentence, string detail,
            string actWord, string keepWord = null, string foot = null)
        {
            var q = new AskQuestion(title, sentence, detail, actWord, keepWord, null, foot);
            return Shower(owner, null, q) == AskAnswer.Act;
        }
        public static bool Act(ResourceDictionary kit, string title, string sentence,
            string detail, string actWord, string keepWord = null, string foot = null)
        {
            var q = new AskQuestion(title, sentence, detail, actWord, keepWord, null, foot);
            return Shower(null, kit, q) == AskAnswer.Act;
        }
        // Asks with a third answer, a button between the action and the stay verb.
        public static AskAnswer Three(Window owner, string title, string sentence, string detail,
            string actWord, string secondWord, string keepWord = null, string foot = null)
        {
            var q = new AskQuestion(title, sentence, detail, actWord, keepWord, secondWord, foot);
            return Shower(owner, null, q);
        }
        public static AskAnswer Three(ResourceDictionary kit, string title, string sentence,
            string detail, string actWord, string secondWord, string keepWord = null, string foot = null)
        {
            var q = new AskQuestion(title, sentence, detail, actWord, keepWord, secondWord, foot);
            return Shower(null, kit, q);
        }
        static AskAnswer Show(Window owner, ResourceDictionary kit, AskQuestion q)
        {
            AskWindow w;
            bool ok;
            // If the window cannot be built, the caller gets Keep, so the command changes nothing.
            try { w = Build(owner, kit, q); }
            catch (Exception ex)
            {
                Fault.Note("Ask — the question \"" + q.Title + "\" did not open; nothing is done", ex);
                return AskAnswer.Keep;
            }
            if (owner == null)
            {
                // A window made without an Owner sits behind AutoCAD (ShowInTaskbar is off).
                try
                {
                    // The native owner must be set before ShowDialog. A failure here is ignored,
                    // so the question can still be asked without an owner.
                    new System.Windows.Interop.WindowInteropHelper(w).Owner =
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
                }
                catch { /* the question still runs */ }
            }
            // A failure while the dialog is showing also falls back to Keep rather than passing
            // the exception on.
            try { ok = w.ShowDialog() == true; }
            catch (Exception ex)
            {
                Fault.Note("Ask — the question \"" + q.Title + "\" failed; nothing is done", ex);
                return AskAnswer.Keep;
            }
            // False or null covers the stay button, Escape and the close box, and all of them mean
            // Keep.
            if (!ok) return AskAnswer.Keep;
            // ShowDialog returns true for both the action and the third answer, so Second is what
            // tells them apart.
            return w.Second ? AskAnswer.Second : AskAnswer.Act;
        }
        /// <summary>
        /// Act and Three both call through this field, so assigning it replaces the dialog for
        /// every caller. It starts as Show.
        /// </summary>
        internal static Func<Window, ResourceDictionary, AskQuestion, AskAnswer> Shower = Show;

        // The window the question would open, built but not shown.
        internal static AskWindow Build(Window owner, ResourceDictionary kit, AskQuestion q)
        {
            AskWindow w = owner != null
                ? new AskWindow(owner, q.Title, q.Foot, q.ActWord)
                : new AskWindow(kit, q.Title, q.Foot, q.ActWord);

            // The sentence and the detail each on their own paragraph. Any '*' already in
            // the text is not markup here, so it is replaced.
            if (q.Sentence.Length > 0) w.Para("*" + q.Sentence.Replace("*", "×") + "*");
            if (q.Detail.Length > 0)
            {
                // The detail has no '*' left, so it is a single part at index 0 and is drawn in
                // the lighter HnInk2.
                var detail = w.Para(q.Detail.Replace("*", "×"));
                // The gap is added only when a sentence paragraph sits above the detail.
                if (q.Sentence.Length > 0) detail.Margin = new Thickness(0, 6, 0, 0);
            }
            w.Stay.Content = q.KeepWord;
            // The stay button is both the default and the cancel button, so Enter and Escape both
            // keep the drawing as it is.
            w.Stay.IsDefault = true;
            if (q.SecondWord != null) w.AddSecond(q.SecondWord);
            return w;
        }
    }

    // The window a plain question opens.
    public class AskWindow : Window
    {
        readonly TextBlock _note;
        StackPanel _acts;

        // Anything in the window can refuse to go: a verb that must name something first,
        // or one that should ask again.
        public System.Func<bool> BeforeGo;

        public StackPanel Body { get; private set; }
        public Button Go { get; private set; }
        public Button Stay { get; private set; }

        public AskWindow(Window owner, string title, string note, string go)
            : this(owner, null, title, note, go) { }
        // No owner window: the styles come from the given kit instead.
        public AskWindow(ResourceDictionary kit, string title, string note, string go)
            : this(null, kit, title, note, go) { }
        AskWindow(Window owner, ResourceDictionary kit, string title, string note, string go)
        {
            Owner = owner; Title = title; Width = 440;
            SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = owner != null
                ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"); FontSize = 12;
            ShowInTaskbar = false;
            // The owner's or kit's resources must be in place before the Hn.Br lookups below,
            // which resolve against this window.
            if (owner != null) Resources = owner.Resources;
            else if (kit != null) Resources = kit;
            Background = Hn.Br(this, "HnWindow"); Foreground = Hn.Br(this, "HnInk");

            var root = new DockPanel { LastChildFill = true };

            // Top bar — title at left
            var topBar = new Border { Height = 30, Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(31, 31, 31)),
                BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(0, 0, 0, 1) };
            topBar.Child = new TextBlock { Text = title,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(208, 208, 208)),
                FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 12, 0),
                TextTrimming = TextTrimming.CharacterEllipsis };
            DockPanel.SetDock(topBar, Dock.Top);
            root.Children.Add(topBar);

            var foot = new Border { Height = 36, Background = Hn.Br(this, "HnStatus"),
                BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(0, 1, 0, 0) };
            var feet = new StackPanel { Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            _acts = feet;
            // The "Cancel" label is only a starting text. Build overwrites it with the question's
            // stay verb.
            var keep = Hn.Btn(this, "Cancel", () => Hn.EndDialog(this, false));
            keep.Margin = new Thickness(0, 0, 8, 0); keep.IsCancel = true;
            feet.Children.Add(keep);
            Stay = keep;
            Go = Hn.Primary(this, go, () =>
            {
                // The disabled check runs again here, so a click that reaches the callback while
                // Gate has turned Go off does nothing.
                if (!Go.IsEnabled) return;
                // BeforeGo returning false leaves the dialog open with no result set.
                if (BeforeGo != null && !BeforeGo()) return;
                Hn.EndDialog(this, true);
            });
            // A long action clips rather than stretching the foot; its full text rides a tooltip.
            Go.MinWidth = 110; Fit(Go, 260);
            feet.Children.Add(Go);
            foot.Child = feet;
            DockPanel.SetDock(foot, Dock.Bottom);
            root.Children.Add(foot);

            var body = new StackPanel { Margin = new Thickness(14, 10, 14, 10) };
            Body = new StackPanel(); body.Children.Add(Body);
            _note = new TextBlock { Text = note ?? "", FontSize = 11,
                Foreground = Hn.Br(this, "HnInk3"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0) };
            // A collapsed note takes no space, so an empty foot note leaves no gap under the body.
            if (string.IsNullOrEmpty(note)) _note.Visibility = Visibility.Collapsed;
            body.Children.Add(_note);
            root.Children.Add(new ScrollViewer { Content = body,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false });

            Content = root;
            NeverGrow.Hold(this);
        }

        // Bounds a button's content with an ellipsis and a full-text tooltip.
        internal static void Fit(Button b, double max)
        {
            if (b == null) return;
            b.MaxWidth = max;
            // Only plain string content is wrapped and given a tooltip. Other content keeps its
            // form and only gets MaxWidth.
            if (!(b.Content is string text)) return;
            b.Content = new TextBlock { Text = text,
                TextTrimming = TextTrimming.CharacterEllipsis };
            b.ToolTip = text;
        }

        // A third answer between Act and the stay verb: it follows Go's Enabled, or, with
        // ownGate, its own.
        public Button AddSecond(string text, bool ownGate = false)
        {
            // b is declared before it is assigned so the click callback can refer to its own
            // button.
            Button b = null;
            b = Hn.Btn(this, text, () =>
            {
                // By default the third answer obeys Go's gate. With ownGate it obeys only its own
                // IsEnabled.
                if (ownGate ? !b.IsEnabled : !Go.IsEnabled) return;
                // Second must be set before EndDialog so it can be read once ShowDialog returns
                // true.
                Second = true;
                Hn.EndDialog(this, true);
            });
            b.Margin = new Thickness(0, 0, 8, 0);
            Fit(b, 180);
            // The buttons start as [keep, Go]. Inserting at Count - 1 puts the third answer just
            // before Go, giving [keep, second, Go]. Math.Max keeps the index at 0 if the panel is
            // empty.
            if (_acts != null) _acts.Children.Insert(Math.Max(0, _acts.Children.Count - 1), b);
            return b;
        }

        // True when the window was closed by the third answer.
        public bool Second { get; private set; }

        // Enables or disables the action; when disabled, the reason is its tooltip.
        public void Gate(bool ok, string why)
        {
            // A disabled Go is dimmed to 0.4 and shows why as its tooltip. Enabling it again
            // clears the tooltip.
            Go.IsEnabled = ok; Go.Opacity = ok ? 1.0 : 0.4; Go.ToolTip = ok ? null : why;
        }

        // Draws the action in the danger style, for a verb that cannot be put back.
        public void Danger()
        {
            Go.Background = Hn.Br(this, "HnDelta"); Go.BorderBrush = Hn.Br(this, "HnDelta");
        }

        // One paragraph in the dialog's own reading weight; text between '*' is set strong.
        public TextBlock Para(string text)
        {
            var t = new TextBlock { FontSize = 12, Foreground = Hn.Br(this, "HnInk"),
                TextWrapping = TextWrapping.Wrap, LineHeight = 18 };
            // After splitting on '*', the odd-numbered parts are the ones that were between stars.
            // Empty parts are skipped, so "**" adds no run.
            var parts = (text ?? "").Split('*');
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Length == 0) continue;
                var run = new System.Windows.Documents.Run(parts[i]);
                if (i % 2 == 1) run.FontWeight = FontWeights.SemiBold;
                else run.Foreground = Hn.Br(this, "HnInk2");
                t.Inlines.Add(run);
            }
            Body.Children.Add(t);
            return t;
        }

        public static bool Ask(Window owner, string title, string body, string note, string go)
        {
            // The body is drawn with Para, so any '*' in it is read as markup.
            var w = new AskWindow(owner, title, note, go); w.Para(body);
            return w.ShowDialog() == true;
        }
    }
}
