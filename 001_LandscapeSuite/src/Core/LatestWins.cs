/*
 * Runs writes on one lazily started background thread while holding at most one pending text, so a
 * burst of posts yields a single write of the newest. Posted and done counters let Settle wait
 * until every post is written or superseded. Stop lets the worker drain the pending text and run a
 * closing action before it marks itself stopped. One lock guards all state and is the monitor for
 * every wait and pulse.
 */
using System;
using System.Threading;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// A background writer that keeps only the latest posted text: a post
    /// that arrives while an earlier one still waits replaces it.
    /// </summary>
    internal sealed class LatestWins
    {
        private readonly Action<string> _write;
        private readonly string _name;
        private Action _first;
        private Action _afterLast;
        private string _waiting;
        private long _posted;
        /// <summary>
        /// Counts posts finished either by a write or by being superseded, and Settle is satisfied
        /// once it reaches _posted. Example: posting A and then B before the worker wakes gives
        /// posted 2 and done 1, and writing B brings done to 2.
        /// </summary>
        private long _done;
        private bool _busy;
        private bool _stopping;
        private bool _stopped;
        private Thread _thread;
        private int _writes;
        private readonly object _lock = new object();

        public LatestWins(string threadName, Action<string> write, Action first)
        {
            _name = threadName ?? "LatestWins";
            _write = write;
            _first = first;
        }

        public int Writes
        {
            get { lock (_lock) { return _writes; } }
        }

        public void Post(string text)
        {
            if (text == null) return;
            lock (_lock)
            {
                if (_stopping) return;
                // The text still waiting is superseded and counts as done.
                if (_waiting != null) _done++;
                _waiting = text;
                _posted++;
                EnsureThread();
                Monitor.PulseAll(_lock);
            }
        }

        public void Start()
        {
            lock (_lock)
            {
                if (!_stopping) EnsureThread();
            }
        }

        public bool Settle(int ms)
        {
            // In the default unchecked context, subtracting TickCount from this deadline stays
            // correct across the counter's wraparound.
            int deadline = Environment.TickCount + Math.Max(0, ms);
            lock (_lock)
            {
                while (_done < _posted || _busy)
                {
                    // With no worker, or one that has exited, nothing more can finish, so waiting
                    // longer cannot help.
                    if (_thread == null || _stopped) return _done >= _posted;
                    int left = deadline - Environment.TickCount;
                    if (left <= 0) return false;
                    Monitor.Wait(_lock, left);
                }
                return true;
            }
        }

        public bool Stop(int joinMs, Action afterLast)
        {
            Thread worker;
            lock (_lock)
            {
                // A second Stop only reports whether the first has finished, and its afterLast is
                // ignored.
                if (_stopping) return _stopped;
                _stopping = true;
                _afterLast = afterLast;
                worker = _thread;
                Monitor.PulseAll(_lock);
            }
            if (worker == null)
            {
                // No thread was ever started, so the closing action runs here on the caller's
                // thread.
                try { if (afterLast != null) afterLast(); } catch { }
                lock (_lock) { _stopped = true; }
                return true;
            }
            // Returns false when the worker has not exited within joinMs; the worker keeps running
            // and still sets _stopped later.
            try { return worker.Join(Math.Max(0, joinMs)); }
            catch { return false; }
        }

        private void EnsureThread()
        {
            // Called with the lock held, so the worker is created at most once; as a background
            // thread it does not keep the process alive.
            if (_thread != null) return;
            Thread t = new Thread(Run);
            t.IsBackground = true;
            t.Priority = ThreadPriority.BelowNormal;
            t.Name = _name;
            _thread = t;
            t.Start();
        }

        private void Run()
        {
            Action first;
            lock (_lock)
            {
                first = _first;
                _first = null;
            }
            if (first != null)
            {
                try { first(); } catch { }
            }
            while (true)
            {
                string text;
                lock (_lock)
                {
                    while (_waiting == null && !_stopping) Monitor.Wait(_lock);
                    // The loop exits only when stopping with nothing pending, so a text posted
                    // before Stop is still written first.
                    if (_waiting == null) break;
                    text = _waiting;
                    _waiting = null;
                    _busy = true;
                }
                try { if (_write != null) _write(text); } catch { }
                lock (_lock)
                {
                    _busy = false;
                    _done++;
                    _writes++;
                    Monitor.PulseAll(_lock);
                }
            }
            Action last;
            lock (_lock)
            {
                last = _afterLast;
                _afterLast = null;
            }
            if (last != null)
            {
                try { last(); } catch { }
            }
            lock (_lock)
            {
                _stopped = true;
                // Wakes Settle callers so they see _stopped.
                Monitor.PulseAll(_lock);
            }
        }
    }
}
