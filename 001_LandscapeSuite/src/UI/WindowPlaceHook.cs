using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Interop;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Keeps the suite's own windows from opening on top of each other. When one of ours loads (or is shown again),
    /// it is read against its owner and every other open window of ours, and moved to a free spot on its screen's work
    /// area when it covers them. Exempt windows, flyouts that do not activate and small windows keep their place;
    /// windows of the host are never touched.
    /// </summary>
    internal static class WindowPlaceHook
    {
        /// <summary>
        /// Every window of ours that was placed, oldest first; entries whose window is gone or unloaded are dropped
        /// while reading.
        /// </summary>
        private static readonly List<WeakReference<Window>> _open = new List<WeakReference<Window>>();
        /// <summary>
        /// These tables hold no strong reference to a window, so a closed window can still be
        /// collected and its entry goes with it.
        /// </summary>
        private static readonly ConditionalWeakTable<Window, object> _placed = new ConditionalWeakTable<Window, object>();
        private static readonly ConditionalWeakTable<Window, object> _marked = new ConditionalWeakTable<Window, object>();
        private static readonly ConditionalWeakTable<Window, object> _exempt = new ConditionalWeakTable<Window, object>();
        private static bool _armed;

        /// <summary>Registers the Loaded handler for every Window once.</summary>
        internal static void Arm()
        {
            // The flag is not locked. It assumes Arm is called from a single thread.
            if (_armed) return;                                 // one registration is the whole job
            _armed = true;
            // Passing true for handledEventsToo means the handler runs even when Loaded was
            // already handled further down.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnLoaded), true);
        }

        /// <summary>
        /// Exempt keeps a window out of the placing; Mark counts a window as ours even when neither its type nor its
        /// content comes from this assembly.
        /// </summary>
        internal static void Exempt(Window w) { if (w != null && !_exempt.TryGetValue(w, out _)) _exempt.Add(w, true); }
        internal static void Mark(Window w) { if (w != null && !_marked.TryGetValue(w, out _)) _marked.Add(w, true); }

        private static bool Ours(Window w)
        {
            if (w == null) return false;
            // A window counts as ours by its own type, by a mark, or by its content's type, so a
            // plain Window that hosts one of our pages also counts.
            if (w.GetType().Assembly == typeof(WindowPlaceHook).Assembly) return true;
            if (_marked.TryGetValue(w, out _)) return true;
            var page = w.Content as FrameworkElement;
            return page != null && page.GetType().Assembly == typeof(WindowPlaceHook).Assembly;
        }

        /// <summary>
        /// A window is moved only when it is ours, not exempt, activates when shown and is not a small one.
        /// </summary>
        private static bool Moves(Window w)
        {
            if (!Ours(w)) return false;
            if (_exempt.TryGetValue(w, out _)) return false;                  // by design: the breadcrumb, the flyouts
            try
            {
                if (!w.ShowActivated) return false;                           // the flyouts keep their own place
                // ActualWidth and ActualHeight are read after layout, so this test compares the
                // size the window was actually drawn at.
                if (w.ActualWidth < 200 || w.ActualHeight < 100) return false; // small windows stay where they open
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The first load of one of our windows places it, and hooks IsVisibleChanged so that each later showing
        /// places it again.
        /// </summary>
        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            var w = sender as Window;
            // Loaded also bubbles up from child elements; only the window's own Loaded is acted
            // on.
            if (w == null || e.OriginalSource != w || !Ours(w)) return;      // the window that rendered, not content handlers below
            try
            {
                object seen;
                if (_placed.TryGetValue(w, out seen)) return;                 // first time shown each lifetime
                _placed.Add(w, true);
                // This handler fires on hiding as well as showing, so PlaceNow is called only when
                // the window becomes visible.
                w.IsVisibleChanged += delegate
                {
                    try { if (w.IsVisible) PlaceNow(w); }                     // a window shown again does lie under CAD's park
                    catch (System.Exception ex) { Fault.Note("WindowPlaceHook — a window shown again kept its place", ex); }
                };
                PlaceNow(w);
            }
            catch (System.Exception ex) { Fault.Note("WindowPlaceHook — a window kept the place it opened at", ex); }
        }

        private static void PlaceNow(Window w)
        {
            bool moves = Moves(w);
            if (!moves) return;

            // the boxes to read against: every other open, visible window of ours on this thread, newest first;
            // this window joins the list only after the others were read, or it would read itself.
            var boxes = new List<WindowPlace.Box>();
            bool self = false;
            lock (_open)
            {
                // The loop walks backwards so that RemoveAt does not shift entries not yet read.
                for (int i = _open.Count - 1; i >= 0; i--)
                {
                    Window ow;
                    if (!_open[i].TryGetTarget(out ow) || ow == null) { _open.RemoveAt(i); continue; }
                    if (ow == w) { self = true; continue; }            // already in the list: not added twice
                    // A window owned by another thread is skipped, since its properties cannot be
                    // read from here without crossing threads.
                    if (!ow.Dispatcher.CheckAccess()) continue;        // its place is the host's to read, not this worker's
                    if (!ow.IsLoaded) { _open.RemoveAt(i); continue; }
                    if (!ow.IsVisible || ow.WindowState == WindowState.Minimized) continue;
                    boxes.Add(new WindowPlace.Box(ow.Left, ow.Top, ow.ActualWidth, ow.ActualHeight));
                }
                // A window that does not move is never added, so it is never read against either.
                if (moves && !self) _open.Add(new WeakReference<Window>(w));
            }
            Window owner = null;
            try { owner = w.Owner; } catch { owner = null; }          // the owner may have been torn off on another thread
            if (owner != null && !owner.Dispatcher.CheckAccess()) owner = null;
            if (moves && owner != null && Ours(owner) && owner.IsVisible && owner.WindowState != WindowState.Minimized)
            {
                var ob = new WindowPlace.Box(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight);
                // Any list entry at the owner's place and width is removed before the owner goes
                // in first, so the owner is not read twice.
                boxes.RemoveAll(o => Math.Abs(o.X - ob.X) < 0.5 && Math.Abs(o.Y - ob.Y) < 0.5 && Math.Abs(o.W - ob.W) < 0.5);
                boxes.Insert(0, ob);                              // the owner comes first
            }
            if (!moves || boxes.Count == 0) return;

            var mine = new WindowPlace.Box(w.Left, w.Top, w.ActualWidth, w.ActualHeight);
            var spot = WindowPlace.Place(mine, boxes, WorkArea(w));
            // Differences of half a unit or less count as no move.
            if (Math.Abs(spot.X - mine.X) > 0.5 || Math.Abs(spot.Y - mine.Y) > 0.5)   // a window already clear stays untouched: no jump, no focus change
            { w.Left = spot.X; w.Top = spot.Y; }
        }

        internal static WindowPlace.Box WorkArea(Window w)
        {
            try
            {
                // The screen is the one that holds this window. Forms reports its area in device
                // pixels.
                var wa = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(w).Handle).WorkingArea;
                double sx = 1, sy = 1;
                var src = PresentationSource.FromVisual(w);           // device pixels to WPF's own units
                if (src != null && src.CompositionTarget != null)
                { sx = src.CompositionTarget.TransformFromDevice.M11; sy = src.CompositionTarget.TransformFromDevice.M22; }
                // The area is scaled into WPF units. At 150 % scaling, M11 is about 0.667, so a
                // 1920 wide area becomes 1280.
                return new WindowPlace.Box(wa.X * sx, wa.Y * sy, wa.Width * sx, wa.Height * sy);
            }
            catch { var wa = SystemParameters.WorkArea; return new WindowPlace.Box(wa.X, wa.Y, wa.Width, wa.Height); }
        }
    }
}
