using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace LandscapeSuite.Core
{
    /// <summary>Coalesces idle-driven reads of the drawing. The flag holds one
    /// pending read, so a burst of document switches or field commits collapses
    /// into a single read when they re-arm. Arming is refused once the owner
    /// closes the gate, so a timer, a modal chain or the idle handler cannot
    /// read a drawing after the window holding the handler has gone.</summary>
    public sealed class ReadGate
    {
        private bool _pending;
        private bool _closed;

        public bool Pending { get { return _pending; } }

        /// <summary>
        /// Returns false if already pending, so repeated arms before a Take cause one read only.
        /// </summary>
        public bool Arm()
        {
            if (_closed || _pending) return false;
            _pending = true;
            return true;
        }

        /// <summary>
        /// A true result means this caller now owns the one pending read and should perform it.
        /// </summary>
        public bool Take()
        {
            if (_closed || !_pending) return false;
            _pending = false;
            return true;
        }

        /// <summary>
        /// Closing cannot be undone; after it, Arm and Take always return false.
        /// </summary>
        public void Close()
        {
            _closed = true;
            _pending = false;
        }
    }
}
