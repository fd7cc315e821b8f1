using System;
using System.Windows;
using System.Windows.Input;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    /// <summary>"Stop this line and keep the Edits as they are?" Nothing
    /// moves until the answer: keep is the 1, start over the 2, cancel the
    /// 0. It opens on <b>Keep</b>, and its foot names the keys:
    /// Enter keeps, Esc cancels.</summary>
    public partial class RunRelayAskWindow : Window
    {
        /// <summary>0 = cancel, 1 = keep the Edits, 2 = start over.</summary>
        public int Answer { get; private set; }

        public RunRelayAskWindow(string line, int edits)
        {
            InitializeComponent();
            Line.Text = line ?? "";
            // The count picks its plural: 1 gives "Keep the 1 Edit", 3 gives "Keep the 3 Edits",
            // and 0 also reads "Edits".
            Keep.Content = "Keep the " + edits + " Edit" + (edits == 1 ? "" : "s");
            Foot.Text = edits + " Edit" + (edits == 1 ? "" : "s");
            Foot.ToolTip = "Enter: Keep the Edits · Esc: Cancel";

            // Owning the dialog by AutoCAD's main window keeps it above the drawing and lets
            // CenterOwner center it there; if the handle can't be had, the dialog still opens,
            // just unowned.
            try { new System.Windows.Interop.WindowInteropHelper(this).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; } catch { }
            // Focus goes to Keep only once the window is loaded, so the first key press lands on
            // the default answer instead of on nothing.
            Loaded += (s, e) => { try { Keep.Focus(); } catch { } };
            NeverGrow.Hold(this);
        }

        /// <summary>
        /// Keep and Start over both close with true; only the Answer tells them apart, so callers
        /// must read Answer and not the dialog result.
        /// </summary>
        private void Keep_Click(object sender, RoutedEventArgs e)   { Answer = 1; Hn.EndDialog(this, true); }
        private void Rule_Click(object sender, RoutedEventArgs e)   { Answer = 2; Hn.EndDialog(this, true); }
        /// <summary>
        /// Esc reaches here through IsCancel, so it also sets Answer to 0 rather than leaving it
        /// unset.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) { Answer = 0; Hn.EndDialog(this, false); }

        /// <summary>Shown modally over AutoCAD's window; Enter keeps the
        /// Edits, as the Keep button's IsDefault promises.</summary>
        public static int Ask(string line, int edits)
        {
            var w = new RunRelayAskWindow(line, edits);
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(w);
            // Closing the window from its title bar clicks no button, so Answer keeps its starting
            // 0 and reads as cancel.
            return w.Answer;
        }
    }

    /// <summary>The one rule for a Save button: Save takes the value that
    /// was where the button was pressed, so it must wait while that value
    /// waits. Enabled while the window has unsaved changes, OR while
    /// the focused value is being typed, and a disabled button says WHY,
    /// so a negative reads as a rule, not a failure.</summary>
    public static class SaveWaits
    {
        /// <summary>The reason a disabled Save is disabled, shown as its
        /// tooltip.</summary>
        public const string Why = "Nothing to save yet: change a value first.";

        /// <summary>The one rule, kept pure so it can be asked without
        /// a window: Save is enabled while something has unsaved changes,
        /// OR while a value is being typed into.</summary>
        public static bool Enabled(bool changed, bool typing)
        {
            // Either input alone enables Save: changed false with typing true still gives true, so
            // a value being typed can be saved before it is committed.
            return changed || typing;
        }

        /// <summary>Hold a window's Save button to the shared rule.
        /// <paramref name="changed"/> is the window's own "is there
        /// anything to save". Typing means a TextBox in the window has
        /// keyboard focus and its text was changed while it had focus;
        /// losing focus ends that. A disabled Save shows <see cref="Why"/>
        /// as its tooltip, also while disabled.</summary>
        public static void Hook(Window w, System.Windows.Controls.Button save, Func<bool> changed)
        {
            // With any argument null nothing is hooked, and the button keeps whatever state it
            // had.
            if (w == null || save == null || changed == null) return;
            // Without this a disabled button shows no tooltip, and the reason in Why would never
            // be seen.
            System.Windows.Controls.ToolTipService.SetShowOnDisabled(save, true);
            var typedNow = new System.Collections.Generic.HashSet<System.Windows.Controls.TextBox>();
            Action judge = () =>
            {
                try
                {
                    var tb = Keyboard.FocusedElement as System.Windows.Controls.TextBox;
                    // A TextBox counts as typing only if it is inside this window, still holds
                    // focus and was edited while focused; focus alone, or focus in another window,
                    // is not enough.
                    bool typing = tb != null && w.IsAncestorOf(tb) && tb.IsKeyboardFocusWithin
                                  && typedNow.Contains(tb);
                    bool on = Enabled(changed(), typing);
                    save.IsEnabled = on;
                    save.ToolTip = on ? null : Why;
                }
                catch (Exception ex) { Fault.Note("SaveWaits — Save's state was not judged", ex); save.IsEnabled = true; }
            };
            // Judging is deferred to Background priority so it runs after the event that triggered
            // it has finished updating focus, selection and text.
            Action later = () => w.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background, judge);
            // Hooking the same window again replaces its judge, so Rejudge always runs the latest
            // one.
            lock (_judges) _judges[w] = judge;
            // Removing the entry on Closed keeps the static map from holding closed windows and
            // their buttons alive.
            w.Closed += (s, e) => { lock (_judges) _judges.Remove(w); };

            // Judge again after anything that can change the answer:
            // clicks, checks, selections, keys, typing, focus loss and
            // the window's activation.
            w.AddHandler(UIElement.PreviewMouseUpEvent,
                (System.Windows.Input.MouseButtonEventHandler)((s, e) => later()), true);
            w.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent,
                (System.Windows.RoutedEventHandler)((s, e) => later()), true);
            w.AddHandler(System.Windows.Controls.Primitives.ToggleButton.CheckedEvent,
                (System.Windows.RoutedEventHandler)((s, e) => later()), true);
            w.AddHandler(System.Windows.Controls.Primitives.ToggleButton.UncheckedEvent,
                (System.Windows.RoutedEventHandler)((s, e) => later()), true);
            w.AddHandler(System.Windows.Controls.Primitives.Selector.SelectionChangedEvent,
                (System.Windows.Controls.SelectionChangedEventHandler)((s, e) => later()), true);
            w.Activated += (s, e) => later();
            w.AddHandler(UIElement.KeyUpEvent, (KeyEventHandler)((s, e) => later()), true);
            w.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,
                (System.Windows.Controls.TextChangedEventHandler)((s, e) =>
                {
                    var t = e.OriginalSource as System.Windows.Controls.TextBox;
                    // Text set while the box has no focus, such as by code or binding, does not
                    // count as typing.
                    if (t != null && t.IsKeyboardFocusWithin) typedNow.Add(t);
                    later();
                }), true);
            w.AddHandler(UIElement.LostKeyboardFocusEvent,
                (KeyboardFocusChangedEventHandler)((s, e) =>
                {
                    var t = e.OriginalSource as System.Windows.Controls.TextBox;
                    // Leaving a box ends its typing, so the next edit must happen under focus
                    // again before it counts.
                    if (t != null) typedNow.Remove(t);
                    later();
                }), true);
            w.Loaded += (s, e) => judge();
            // Judged once now so the button is right even before Loaded fires, and again on Loaded
            // when the visual tree is complete.
            judge();
        }

        /// <summary>Make a hooked window re-judge its Save right now, for
        /// code that changes a Save's inputs programmatically: such writes
        /// fire none of the events Hook listens to. Safe to call with
        /// nothing hooked; marshals to the window's Dispatcher when
        /// needed.</summary>
        public static void Rejudge(Window w)
        {
            if (w == null) return;
            try
            {
                // Called from another thread, it re-enters itself on the window's Dispatcher,
                // since the judge touches UI elements.
                if (w.Dispatcher != null && !w.Dispatcher.CheckAccess())
                {
                    w.Dispatcher.BeginInvoke(new Action(() => Rejudge(w)));
                    return;
                }
                Action judge;
                bool have;
                lock (_judges) have = _judges.TryGetValue(w, out judge);
                // A window that was never hooked, or is already closed, has no entry and is
                // silently skipped.
                if (have) judge();
            }
            catch (Exception ex) { Fault.Note("SaveWaits.Rejudge — Save's state was not judged", ex); }
        }

        /// <summary>Every hooked window's judge, so Rejudge can find it.
        /// A Closed handler retires the entry.</summary>
        static readonly System.Collections.Generic.Dictionary<Window, Action> _judges =
            new System.Collections.Generic.Dictionary<Window, Action>();
    }
}
