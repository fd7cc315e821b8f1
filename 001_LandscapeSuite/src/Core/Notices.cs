using System;
using System.Collections.Generic;

namespace LandscapeSuite.Core
{
    // One line for the notice bar.
    internal sealed class Notice
    {
        public bool Answers;
        public System.Func<bool> StillTrue; // returns true while the notice still holds
        public object View;

        internal long Seq;

        // Events are notices that neither answer nor carry a condition.
        public bool IsEvent { get { return !Answers && StillTrue == null; } }

        // No condition reads as still standing; a failing condition too.
        public bool IsTrue()
        {
            // A throwing condition counts as true, so a faulty notice stays rather than vanishing.
            try { return StillTrue == null || StillTrue(); }
            catch { return true; }
        }
        public string Subject = "";
        public string Tag = "";
        internal System.DateTime OfferedAt = System.DateTime.MinValue;  // when offered (now or queued)
        internal System.DateTime ShownAt = System.DateTime.MinValue;    // when it first showed
    }

    // The showing notice and the list of those waiting behind it.
    internal sealed class NoteRules
    {
        /// <summary>
        /// The cap applies to non-answering waiters only; answering ones are never dropped for
        /// room, so the list can exceed eight.
        /// </summary>
        public const int MaxWaiting = 8;

        long _seq;
        Notice _showing;

        public static readonly TimeSpan EventLasts = TimeSpan.FromSeconds(10);
        public static readonly TimeSpan EventGrace = TimeSpan.FromSeconds(1.5);
        public static readonly TimeSpan StateLasts = TimeSpan.FromMinutes(5);
        public static TimeSpan LifeOf(Notice n) { return n != null && n.IsEvent ? EventLasts : StateLasts; }

        // An event is over when it has shown for its life, or a command started a grace
        // after it showed. Non-events never expire.
        public static bool EventOver(Notice n, System.DateTime now, System.DateTime lastCommand)
        {
            if (n == null || !n.IsEvent) return false;
            // A notice that was queued but never shown is measured from when it was offered, for
            // the grace test only; the life test needs ShownAt.
            System.DateTime shown = n.ShownAt != System.DateTime.MinValue ? n.ShownAt : n.OfferedAt;
            if (shown == System.DateTime.MinValue) return false;
            if (n.ShownAt != System.DateTime.MinValue && now - n.ShownAt >= EventLasts) return true;
            return lastCommand != System.DateTime.MinValue && lastCommand - shown >= EventGrace;
        }

        public Notice Showing
        {
            get { return _showing; }
            private set
            {
                _showing = value;
                // ShownAt is stamped only the first time, so re-showing a notice keeps its
                // original time.
                if (value != null && value.ShownAt == DateTime.MinValue) value.ShownAt = Now();
            }
        }
        DateTime Now()
        {
            try { return Clock != null ? Clock() : DateTime.UtcNow; } catch { return DateTime.UtcNow; }
        }

        // At the start of a command, events that are over leave.
        public bool CommandStarted()
        {
            DateTime now = Now();
            // Passing now as the command time ends any event shown at least EventGrace, 1.5 s,
            // ago.
            return Withdraw(delegate(Notice n) { return EventOver(n, now, now); });
        }

        // A showing event that has stood its life leaves, and the next waiter shows.
        public bool Expire()
        {
            Notice n = Showing;
            if (n == null || !n.IsEvent || Now() - n.ShownAt < EventLasts) return false;
            Showing = null;
            Next();
            return true;
        }

        public IList<Notice> Waiting { get { return _waiting.AsReadOnly(); } }
        public bool SomethingWaits { get { return _waiting.Count > 0; } }
        static bool Same(Notice a, Notice b)
        {
            return a != null && b != null && !string.IsNullOrEmpty(a.Subject)
                && string.Equals(a.Subject, b.Subject, StringComparison.OrdinalIgnoreCase);
        }
        public Notice Offer(Notice n)
        {
            if (n == null) return Showing;
            // Re-offering the same object resets its order and times, so it counts as new.
            n.Seq = ++_seq;
            n.OfferedAt = Now();
            n.ShownAt = DateTime.MinValue;
            // One line per subject — an older waiter of the same subject makes way.
            _waiting.RemoveAll(delegate(Notice w) { return Same(w, n) && (!w.Answers || n.Answers); });
            if (Showing == null) { Showing = n; return Showing; }
            if (Same(Showing, n))
            {
                // A non-answering notice does not replace an answering one of its subject.
                if (Showing.Answers && !n.Answers) { Enqueue(n); return Showing; }
                Showing = n;
                return Showing;
            }
            // An answering notice takes the place of a non-answering one, which goes back to wait.
            if (n.Answers && !Showing.Answers) { Enqueue(Showing); Showing = n; return Showing; }
            Enqueue(n);
            return Showing;
        }
        public Notice Closed(Notice n)
        {
            if (n == null) return Showing;
            if (ReferenceEquals(n, Showing))
            {
                Showing = null;
                Next();
            }
            else
                _waiting.Remove(n);
            return Showing;
        }
        public bool Withdraw(Func<Notice, bool> which)
        {
            if (which == null) return false;
            // A throwing selector is treated as false, so that notice stays.
            _waiting.RemoveAll(delegate(Notice w) { return Safe(which, w); });
            if (Showing != null && Safe(which, Showing))
            {
                Showing = null;
                Next();
                return true;
            }
            // Fills an empty showing slot even when nothing matched, e.g. after the shown notice
            // closed outside Closed.
            if (Showing == null && _waiting.Count > 0) { Next(); return Showing != null; }
            return false;
        }
        // Withdraws every notice whose condition no longer holds.
        public bool Sweep()
        {
            return Withdraw(delegate(Notice w) { return !w.IsTrue(); });
        }
        // The tags of the showing and waiting notices.
        public System.Collections.Generic.List<string> Tags()
        {
            var keys = new System.Collections.Generic.List<string>();
            if (Showing != null && !string.IsNullOrEmpty(Showing.Tag)) keys.Add(Showing.Tag);
            foreach (Notice n in _waiting)
                if (!string.IsNullOrEmpty(n.Tag)) keys.Add(n.Tag);
            return keys;
        }

        static bool Safe(Func<Notice, bool> which, Notice n)
        {
            try { return which(n); } catch { return false; }
        }
        void Enqueue(Notice n)
        {
            // Answering notices file ahead of the rest; within each, in offer order.
            int i = 0;
            // Example: with waiters [A1, A2, E1], a new answering notice lands at index 2; a new
            // non-answering one lands at the end.
            while (i < _waiting.Count &&
                   ((_waiting[i].Answers && !n.Answers) ||
                    (_waiting[i].Answers == n.Answers && _waiting[i].Seq < n.Seq)))
                i++;
            _waiting.Insert(i, n);
            while (_waiting.Count > MaxWaiting)
            {
                // Drops the oldest non-answering waiter first, which may be the one just inserted.
                int j = _waiting.FindIndex(delegate(Notice w) { return !w.Answers; });
                if (j < 0) break;
                _waiting.RemoveAt(j);
            }
        }
        void Next()
        {
            // Waiters whose condition no longer holds are skipped.
            while (_waiting.Count > 0)
            {
                Notice n = _waiting[0];
                _waiting.RemoveAt(0);
                if (n.IsTrue()) { Showing = n; return; }
            }
            Showing = null;
        }

        // Injectable clock, UTC.
        public Func<DateTime> Clock = delegate { return DateTime.UtcNow; };
        readonly List<Notice> _waiting = new List<Notice>();
        public NoteRules() { }
    }
}
