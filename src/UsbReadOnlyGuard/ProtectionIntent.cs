namespace UsbReadOnlyGuard
{
    // Fresh is what a missing intent file reads as; Undecided and Unprotected are the names
    // its readers use for it.
    public enum ProtectionIntent
    {
        Fresh = 0,
        Undecided = Fresh,
        Unprotected = Fresh,
        Protect = 1,
        Paused = 2,
        FullRestoreCompleted = 3
    }
}
