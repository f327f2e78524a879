namespace UsbReadOnlyGuard {
    internal enum ProgramLaunchMode {
        /// <summary>
        /// Rejected is the zero value, so a default ProgramLaunchMode is Rejected.
        /// </summary>
        Rejected,
        Gui,
        Service,
        FullRestoreHandoff,
        FullRestoreRecovery
    }
}
