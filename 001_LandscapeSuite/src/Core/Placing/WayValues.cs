using System;

namespace LandscapeSuite.Core.Placing
{
    // the values of a way, telling whoever listens which one changed
    public abstract class WayValues
    {
        public event Action<string> Changed;

        // true while someone listens
        public bool Heard { get { return Changed != null; } }

        protected void Raise(string what)
        {
            // Copied to a local first, so a listener unsubscribing between the test and the call
            // cannot leave a null to invoke.
            Action<string> changed = Changed;
            if(changed != null) changed(what);
        }
    }
}
