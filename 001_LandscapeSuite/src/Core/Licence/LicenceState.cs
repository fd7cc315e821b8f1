namespace LandscapeSuite.Core.Licence {
    /// The state the licence is in at one moment.
    public enum LicenceState {
        /// <summary>
        /// Each value is one state at one moment, and only Ok means the add-in may run.
        /// </summary>
        Ok,              // running
        NoLicence,       // no licence token on this PC
        Ended,           // the licence period has passed
        OfflineTooLong,  // too long without a check
        ClockWrong,      // the local clock cannot be trusted
        Unlinked,        // this PC's token was taken to another PC
        Disabled,        // the licence has been disabled
        UpdateNeeded,    // this version must be updated
    }
}
