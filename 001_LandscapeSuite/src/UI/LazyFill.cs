using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Threading;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The one place every window that lays thumbnails on later does it.
    /// <para>
    /// Images: a cached image assigns straight (the common case); a MISS hands its decode
    /// to a background thread and only the finished ImageSource comes back, in flushes.
    /// No MVVM: each caller supplies the delegate that writes the image into its own card.
    /// </para>
    /// <para>
    /// Batches: a large build runs as dispatcher batches so the window paints progressively
    /// instead of freezing until every card exists. `done` belongs to the LAST batch;
    /// `build` owns the list insert.
    /// </para>
    /// </summary>
    public static class LazyFill
    {
        public const int DefaultBatch = 40;
        public const int ImageFlush = 24;

        public static void Images<T>(System.Windows.Threading.Dispatcher disp, IList<T> items, Func<T, string> pathOf,
            int decodeWidth, Action<T, ImageSource> assign, Func<bool> alive)
        {
            // Missing inputs do nothing. A null alive means the walk runs to the end.
            if (disp == null || items == null || pathOf == null || assign == null) return;

            var work = new List<T>();
            foreach (var c in items)
            {
                if (c == null) continue;
                string path = null;
                // Callback faults are swallowed per item, so one bad card never stops the rest.
                try { path = pathOf(c); } catch { }
                if (string.IsNullOrEmpty(path)) continue;

                ImageSource ready = null;
                try { ready = ImageCache.Peek(path, decodeWidth); } catch { }
                if (ready != null)
                {
                    try { assign(c, ready); } catch { }
                    continue;
                }
                work.Add(c);
            }
            // When every image was cached, no background task starts.
            if (work.Count == 0) return;

            System.Threading.Tasks.Task.Run(() =>
            {
                var pend = new List<KeyValuePair<T, ImageSource>>(ImageFlush);
                Action flush = () =>
                {
                    if (pend.Count == 0) return;
                    // The list is swapped before dispatch. The UI lambda owns the old list, and
                    // the worker only ever adds to the new one.
                    var batch = pend;
                    pend = new List<KeyValuePair<T, ImageSource>>(ImageFlush);
                    try
                    {
                        disp.BeginInvoke((Action)(() =>
                        {
                            // Checked again on the UI thread, since the window may close between
                            // the queue and the run.
                            if (alive != null && !alive()) return;
                            for (int i = 0; i < batch.Count; i++)
                            {
                                try { assign(batch[i].Key, batch[i].Value); } catch { }
                            }
                        }), System.Windows.Threading.DispatcherPriority.Background);
                    }
                    catch { }
                };

                foreach (var c in work)
                {
                    if (alive != null)
                    {
                        bool keep = true;
                        try { keep = alive(); } catch { }
                        // A closed window stops the decode walk. Pending images are then never
                        // sent.
                        if (!keep) return;
                    }
                    ImageSource src = null;
                    try { src = ImageCache.Get(pathOf(c), decodeWidth); } catch { }
                    if (src == null) continue;          // missing → the card keeps its glyph
                    pend.Add(new KeyValuePair<T, ImageSource>(c, src));
                    if (pend.Count >= ImageFlush) flush();
                }
                // The last partial batch, fewer than ImageFlush images, goes out here.
                flush();
            });
        }

        /// <summary>
        /// Step a build across [0, total) in batches on the UI thread via Background
        /// dispatch, so the window paints between batches instead of freezing while
        /// the whole list is constructed. `build(from, to)` constructs that slice;
        /// the final batch calls `done`. `alive`, when given, lets a closed window
        /// stop the walk rather than keep writing.
        /// </summary>
        public static void Batches(System.Windows.Threading.Dispatcher disp, int total, int batch,
            Action<int, int> build, Func<bool> alive, Action done)
        {
            if (disp == null || build == null) return;
            if (batch <= 0) batch = DefaultBatch;
            // An empty build still calls done, so the caller's finish step always runs.
            if (total <= 0) { if (done != null) { try { done(); } catch { } } return; }

            Action<int> step = null;
            step = from =>
            {
                if (alive != null && !alive()) return;
                // Example: total 100 and batch 40 give the slices [0,40), [40,80) and [80,100),
                // with done after the last.
                int to = Math.Min(total, from + batch);
                try { build(from, to); } catch { }
                if (to >= total) { if (done != null) { try { done(); } catch { } } return; }
                // next is copied out so the queued lambda holds the value, not the variable.
                int next = to;
                // Background priority lets input and rendering run between batches. A failed queue
                // ends the walk without calling done.
                try { disp.BeginInvoke((Action)(() => step(next)), System.Windows.Threading.DispatcherPriority.Background); } catch { }
            };
            step(0);
        }

        public sealed class Pump : IDisposable
        {
            private System.Windows.Threading.DispatcherTimer _t;
            private readonly Action _onRendered;
            private int _idleTicks;

            /// <summary>250 ms — the default cadence; a window may supply its own.</summary>
            public Pump(Action onRendered) : this(onRendered, 250) { }

            public Pump(Action onRendered, int intervalMs)
            {
                _onRendered = onRendered;
                _t = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background);
                _t.Interval = TimeSpan.FromMilliseconds(intervalMs > 0 ? intervalMs : 250);
                _t.Tick += Tick;
                _t.Start();
            }

            private void Tick(object sender, EventArgs e)
            {
                bool didWork = false;
                try { didWork = ThumbQueue.PumpOne(); } catch { }
                // After one idle tick, onRendered still fires once so the final pump shows. Later
                // idle ticks skip it.
                if (didWork) _idleTicks = 0;
                else if (++_idleTicks > 1) return;
                if (_onRendered == null) return;
                try { _onRendered(); } catch { }
            }

            public void Dispose()
            {
                if (_t == null) return;
                _t.Stop();
                _t.Tick -= Tick;
                _t = null;
            }
        }

        public class Card : System.ComponentModel.INotifyPropertyChanged
        {
            public string ThumbPath;
            private System.Windows.Media.ImageSource _thumb;
            public System.Windows.Media.ImageSource Thumb
            {
                get { return _thumb; }
                set
                {
                    // The same reference raises nothing. A new value also flips the glyph and
                    // thumb visibilities, which depend on it.
                    if (ReferenceEquals(_thumb, value)) return;
                    _thumb = value;
                    Raise("Thumb");
                    Raise("GlyphVis");
                    Raise("ThumbVis");
                }
            }
            public System.Windows.Visibility GlyphVis { get { return _thumb == null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; } }
            public System.Windows.Visibility ThumbVis { get { return _thumb != null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; } }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            protected void Raise(string name)
            {
                var h = PropertyChanged; if (h != null) h(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }
    }
}
