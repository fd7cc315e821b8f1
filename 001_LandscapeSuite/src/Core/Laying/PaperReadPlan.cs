using System;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>
    /// What a <see cref="PaperReadPlan"/> says to do next.
    /// </summary>
    public enum PaperStep
    {
        /// <summary>
        /// Nothing owed.
        /// </summary>
        Nothing,
        /// <summary>
        /// Held behind a heavy full read; the caller does not wait on it.
        /// </summary>
        Skip,
        Wait,
        Hold,
        /// <summary>
        /// Only the cheap refresh is owed.
        /// </summary>
        Update,
        Read
    }

    /// <summary>
    /// When the reads of the drawing may run again after a change.
    /// </summary>
    public sealed class PaperReadPlan
    {
        // A change is answered once QuietMs have passed since it was
        // posted; a full read that last took over HeavyMs holds the next
        // full read.
        public const int QuietMs = 1500;
        public const int HeavyMs = 200;

        // Reads longer than this are worth a log line.
        public const int LogMs = 1000;

        // A change owes a FULL READ or only an UPDATE. The two flags are
        // one pending: a read stands in for an update.
        private bool _owed;

        private bool _whole;

        // When the last change was posted.
        private DateTime _last;

        // The ms the last full read that landed reported; -1 until one has.
        public long LastOwnMs = -1;

        // The stamp of the drawing the last read was taken from; 0 until
        // one has.
        public long ReadStamp;

        // How many of each have landed: a Read is the full walk, an Update
        // the cheap refresh.
        public int Reads;

        public int Updates;

        /// <summary>
        /// Whether the drawing may be read at all: always without an open
        /// project, and with one only where it has a sheet file.
        /// </summary>
        public static bool MayRead(bool projectOpen, bool sheetFile)
        {
            return !projectOpen || sheetFile;
        }

        /// <summary>A read this slow is worth naming - strictly more.</summary>
        public static bool Logs(long ms)
        {
            return ms > LogMs;
        }

        /// <summary>
        /// A change was posted at <paramref name="at"/>: a whole one owes a
        /// full read, any other an update.
        /// </summary>
        public void Changed(bool whole, DateTime at)
        {
            // Flags only gather: an update owed later never clears a full read already owed, and
            // each change restarts the quiet time.
            _owed = true;
            if (whole) _whole = true;
            _last = at;
        }

        /// <summary>
        /// Whether anything posted has yet to be answered.
        /// </summary>
        public bool Owed
        {
            get { return _owed; }
        }

        /// <summary>
        /// A full read is owed.
        /// </summary>
        public bool WholeOwed
        {
            get { return _owed && _whole; }
        }

        // Was the last full read that landed heavy enough to hold the next.
        public bool Heavy
        {
            // Stays false while LastOwnMs is -1, before any full read has landed.
            get { return LastOwnMs > HeavyMs; }
        }

        /// <summary>
        /// A full read is owed but the last one was heavy: it waits.
        /// </summary>
        public bool Held
        {
            // Once held, Next keeps returning Skip until Done or Forget clears the flags; later
            // changes do not lift it.
            get { return WholeOwed && Heavy; }
        }

        /// <summary>More remains: a want is outstanding and not held.</summary>
        public bool Pending
        {
            get { return _owed && !Held; }
        }

        /// <summary>
        /// What to do at <paramref name="now"/>: nothing when nothing is
        /// owed, skip while held, wait while a read is busy, hold while a
        /// redo holds, wait until QuietMs have passed since the last
        /// change, then an update or a full read.
        /// </summary>
        public PaperStep Next(DateTime now, bool busy, bool redoHolds)
        {
            if (!_owed) return PaperStep.Nothing;
            // Held is checked before busy and quiet time, so a held read is skipped even when
            // idle.
            if (Held) return PaperStep.Skip;
            if (busy) return PaperStep.Wait;
            if (redoHolds) return PaperStep.Hold;
            // E.g. a change at 10:00:00.0 gives Wait until 10:00:01.5.
            if ((now - _last).TotalMilliseconds < QuietMs) return PaperStep.Wait;
            if (!_whole) return PaperStep.Update;
            return PaperStep.Read;
        }

        /// <summary>
        /// One read landed: it answers everything owed and records
        /// <paramref name="stamp"/>; a full one also records
        /// <paramref name="ownMs"/>.
        /// </summary>
        public void Done(bool whole, long ownMs, long stamp)
        {
            // Any landed read clears both flags, so an update also clears a full read owed after
            // it started.
            _owed = false;
            _whole = false;
            ReadStamp = stamp;
            // A negative time is stored as 0, keeping -1 only for no full read yet.
            if (whole) { LastOwnMs = Math.Max(0, ownMs); Reads++; }
            else Updates++;
        }

        /// <summary>Drawing gone or unsaved: there is nothing to run.</summary>
        public void Forget()
        {
            _owed = false;
            _whole = false;
            // Counts of Reads and Updates are kept; only the pending state and last read are
            // dropped.
            LastOwnMs = -1;
            ReadStamp = 0;
        }
    }
}
