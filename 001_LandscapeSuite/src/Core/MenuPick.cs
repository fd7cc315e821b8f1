namespace LandscapeSuite.Core
{
    // One command, one click. When the page behind the menu is about to
    // open its OWN modal editor, the menu has to be closed first; two
    // overlapping modals is a dead end. One flag, checked before the close
    // and the action.
    public sealed class MenuPick
    {
        private bool _done;

        public bool Done => _done;

        // True when this pick was the one that ran. The menu is closed first;
        // `act` then runs on a later turn through `later` when it is given, so
        // the close completes before an editor opens. Without `later` the
        // action runs at once.
        public bool Pick(System.Action close, System.Action<System.Action> later, System.Action act)
        {
            if (_done) return false;
            // The flag is set before close and act run, so a second click arriving during either
            // is refused even if they throw.
            _done = true;
            close?.Invoke();
            if (act == null) return true;
            // With `later`, the action is handed over rather than run, so Pick returns true before
            // the action has happened.
            if (later != null) later(act); else act();
            return true;
        }
    }
}
