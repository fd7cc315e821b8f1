using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// THE OWNER-CLOSE GUARD: a suite window closes the dialogs it owns before it
    /// closes itself, and refuses its own close while one of them stays open.
    /// A window is guarded at its first size change; its dialogs are found by
    /// their Owner or, failing that, by their HWND's owner.
    /// </summary>
    public static class OwnerCloseGuard
    {
        /// <summary>
        /// A weak table marks windows that are already guarded without keeping closed windows
        /// alive.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, object> _guarded
            = new System.Runtime.CompilerServices.ConditionalWeakTable<Window, object>();
        /// <summary>
        /// Weak list of guarded windows, searched for dialogs whose ownership shows only at the
        /// HWND level; dead entries are pruned on each add.
        /// </summary>
        static readonly List<WeakReference> _seen = new List<WeakReference>();

        /// <summary>One-time wiring.</summary>
        public static void Arm()
        {
            if (_armed) return;
            _armed = true;
            // The handler is registered with handledEventsToo set to true, so it still fires when
            // some other handler has already marked the size change handled.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.SizeChangedEvent,
                new SizeChangedEventHandler(OnSized), true);
        }
        static bool _armed;

        // THE WINDOWS THE SUITE OWNS: the guard only watches a window whose assembly
        // is the plugin's.
        internal static Func<Window, bool> Covers = w => w != null
            && w.GetType().Assembly == typeof(OwnerCloseGuard).Assembly;
        static void OnSized(object sender, SizeChangedEventArgs e)
        {
            Window w = sender as Window;
            // Only the window's own size change counts; size changes bubbling up from child
            // elements are ignored.
            if (w == null || e.OriginalSource != w) return;
            try
            {
                if (_guarded.TryGetValue(w, out object _)) return;
                if (!_guarded.TryGetValue(w, out object __) && Covers(w))
                {
                    _guarded.Add(w, null);
                    lock (_seen) { _seen.RemoveAll(r => !r.IsAlive); _seen.Add(new WeakReference(w)); }
                    // Closing is hooked only once per window, because the weak table stops any
                    // later size change from reaching this point.
                    w.Closing += OnClosing;
                }
            }
            catch (Exception x) { Fault.Note("OwnerCloseGuard — a window was not guarded", x); }
        }

        static void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Window w = sender as Window;
            // A close that something else has already cancelled is left as it is.
            if (w == null || e.Cancel) return;
            try
            {
                foreach (Window o in DialogsOwnedBy(w))
                {
                    Hn.CloseQuietly(o);
                    // If a dialog stays open after being asked to close, the owner's close is
                    // cancelled and any remaining dialogs are left untouched.
                    if (Hn.IsOpen(o)) { e.Cancel = true; return; }
                }
            }
            catch (Exception x) { Fault.Note("OwnerCloseGuard — " + w.GetType().Name + "'s dialogs were not closed first", x); }
        }

        // The open dialogs a window owns: its OwnedWindows and every guarded window seen,
        // kept where the WPF Owner or the HWND's owner is this window.
        internal static List<Window> DialogsOwnedBy(Window w)
        {
            List<Window> open = new List<Window>();
            if (w == null) return open;
            IntPtr h = IntPtr.Zero;
            try { h = new WindowInteropHelper(w).Handle; } catch { h = IntPtr.Zero; }
            List<Window> cand = new List<Window>();
            try { foreach (Window o in w.OwnedWindows) cand.Add(o); } catch { }
            // Adds every guarded window still alive and not already listed, so ones that are owned
            // only through their HWND are considered too.
            lock (_seen) { foreach (WeakReference r in _seen) if (r.Target is Window d && !cand.Contains(d)) cand.Add(d); }
            foreach (Window o in cand)
            {
                if (ReferenceEquals(o, w) || !Hn.IsOpen(o) || !Hn.IsLiveDialogStrict(o)) continue;
                bool own = false;
                try { own = ReferenceEquals(o.Owner, w); } catch { own = false; }
                if (!own && h != IntPtr.Zero)
                    try { own = GetWindow(new WindowInteropHelper(o).Handle, GW_OWNER) == h; } catch { own = false; }
                if (own) open.Add(o);
            }
            return open;
        }
        const uint GW_OWNER = 4;
        [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr hWnd, uint cmd);
    }
}
