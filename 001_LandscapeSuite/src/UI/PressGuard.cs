using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using W = System.Windows.Forms;

using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
  /// <summary>Stops a click on any window of ours from reaching the command line.</summary>
  /// <remarks>
  /// <para>
  /// A click that falls on a window others never opened re-runs whatever was last
  /// typed on the command line. The stray presses behind it arrive as clicks of
  /// every speed: a double on an answer re-opens what it answered, a triple on the
  /// same answer is "Redo" in type, a single respins shuffle. Answering a question
  /// must not make the command repeat itself.
  /// </para>
  /// <para>
  /// So a window that was not opened by a press on the window itself takes the file
  /// that same way: the press that activated it is let through, every other is
  /// quieted, and only a fresh press of a certain speed may go on from there — one
  /// press or a pressing again after a wait. The triple that follows a double of
  /// bouncing is not that, and the dialog keeps its answer.
  /// </para>
  /// <para>
  /// That is one rule. A button on
  /// a window that asked something would open that window only on the second
  /// press. A button that was quieted opens the window after the click until
  /// the window it opens takes the file the same way.
  /// </para>
  /// </remarks>
  public static class PressGuard
  {
    /// <summary>Is a press of this speed a fresh one, or the second of a pair?</summary>
    public static bool FreshPress(int clickCount, int msSinceActive) =>
      clickCount <= 1 || msSinceActive > DoubleClickMs();

    /// <summary>Is the up that ends a press let through?</summary>
    public static bool UpActs(bool seenPress) => seenPress;

    /// <summary>The longest wait a double-click may have, with room to spare.</summary>
    static int DoubleClickMs()
    {
      try {
        // A system value under 200 is raised to 200, then 100 is added: a 500 ms setting gives
        // 600.
        return Math.Max(200, W.SystemInformation.DoubleClickTime) + 100;
      } catch {
        // If the system time cannot be read, 600 stands in, the same as the usual 500 ms setting
        // with its margin.
        return 600;
      }
    }

    /// <summary>
    /// Keyed weakly, so a closed window can be collected without being removed from the table.
    /// </summary>
    static readonly ConditionalWeakTable<Window, State> _states = new ConditionalWeakTable<Window, State>();

    sealed class State
    {
      public bool Pressed;
      public int ActiveAt;
    }

    /// <summary>
    /// Class handlers cannot be unregistered, so a second call would add every handler twice.
    /// </summary>
    static bool _armed;

    /// <summary>Turns the rule on for every window of ours as it opens.</summary>
    public static void Arm()
    {
      if (_armed) {
        return;
      }

      _armed = true;

      // The true argument makes the handler run even for events another handler already marked
      // handled.
      EventManager.RegisterClassHandler(
        typeof(Window), FrameworkElement.LoadedEvent,
        new RoutedEventHandler(OnLoaded), true);

      EventManager.RegisterClassHandler(
        typeof(Window), UIElement.PreviewMouseDownEvent,
        new MouseButtonEventHandler(OnDown), true);

      EventManager.RegisterClassHandler(
        typeof(Window), UIElement.PreviewMouseUpEvent,
        new MouseButtonEventHandler(OnUp), true);
    }

    /// <summary>Is this a window of ours at all — a built-in window is theirs to answer for.</summary>
    static bool Ours(Window w) =>
      w is not null && w.GetType().Assembly == typeof(PressGuard).Assembly;

    static void OnLoaded(object sender, RoutedEventArgs e)
    {
      // Loaded also bubbles up from child elements; only the window's own event is taken.
      if (sender is not Window w || !Ours(w) || e.OriginalSource != w) {
        return;
      }

      try {
        // A window loaded a second time keeps its first state and does not get a second Activated
        // handler.
        if (_states.TryGetValue(w, out _)) {
          return;
        }

        State st = new State { Pressed = false, ActiveAt = Environment.TickCount };

        _states.Add(w, st);

        // Each activation opens a new window of time, so the first press after it is measured from
        // this point.
        w.Activated += delegate {
          st.Pressed = false;
          st.ActiveAt = Environment.TickCount;
        };
      }
      catch (Exception ex) {
        Fault.Note("PressGuard — a window was not guarded", ex);
      }
    }

    static void OnDown(object sender, MouseButtonEventArgs e)
    {
      // Right and middle presses are never held back.
      if (e.ChangedButton != MouseButton.Left) {
        return;
      }

      if (sender is not Window w || !Ours(w) ||
          !_states.TryGetValue(w, out State st) || st.Pressed) {
        return;
      }

      // A slow or single press is let through and opens the window; a fast repeat is marked
      // handled and goes no further.
      if (FreshPress(e.ClickCount, Environment.TickCount - st.ActiveAt))
        st.Pressed = true;
      else
        e.Handled = true;
    }

    static void OnUp(object sender, MouseButtonEventArgs e)
    {
      if (e.ChangedButton != MouseButton.Left) {
        return;
      }

      if (sender is not Window w || !Ours(w) ||
          !_states.TryGetValue(w, out State st)) {
        return;
      }

      // Every up is quieted until a press has been let through, so a bounce's up cannot click a
      // button.
      if (!UpActs(st.Pressed)) {
        e.Handled = true;
      }
    }

    /// <summary>
    /// Puts a window up once the press that asked for it is over.
    /// Their window behind it must not do the job over again.
    /// </summary>
    public static void OpenAfterRelease(UIElement from, Action open)
    {
      if (open is null) {
        return;
      }

      // Both the up and the lost capture can fire, and releasing capture inside up raises the lost
      // event as well, so done lets open run only once.
      bool done = false;

      Action go = delegate {
        if (done) {
          return;
        }

        done = true;

        // Input, not Background: a window coming up at lower priority
        // can ride on the wave of the job that is about to run.
        try {
          Dispatcher.CurrentDispatcher.BeginInvoke(
            DispatcherPriority.Input, open);
        } catch (Exception ex) {
          Fault.Note("PressGuard — the window was not opened after the release", ex);
        }
      };

      try {
        // With no element, or the button already up, there is no release to wait for.
        if (from is null || Mouse.LeftButton != MouseButtonState.Pressed) {
          go();
          return;
        }

        MouseButtonEventHandler up = null;
        MouseEventHandler lost = null;

        Action unhook = delegate {
          from.RemoveHandler(UIElement.PreviewMouseUpEvent, up);
          from.LostMouseCapture -= lost;
        };

        up = delegate (object s, MouseButtonEventArgs e) {
          if (e.ChangedButton != MouseButton.Left) {
            return;
          }

          // Handling the up keeps it from reaching the button, so the press does not act a second
          // time.
          e.Handled = true;
          // Unhooked before the capture is released, so the lost handler it raises finds nothing
          // to run.
          unhook();

          if (from.IsMouseCaptured) {
            from.ReleaseMouseCapture();
          }

          go();
        };

        lost = delegate (object s, MouseEventArgs e) {
          unhook();
          go();
        };

        from.AddHandler(UIElement.PreviewMouseUpEvent, up, true);
        from.LostMouseCapture += lost;

        // Without capture the up might never reach this element, so open runs at once.
        if (!from.CaptureMouse()) {
          unhook();
          go();
        }
      } catch (Exception ex) {
        Fault.Note("PressGuard — the release was not waited for", ex);
        // Whatever went wrong, the window still opens.
        go();
      }
    }
  }
}
