namespace UsbReadOnlyGuard
{
    // Names are written into reports with ToString; numbers into the pause maintenance log.
    internal enum RestoreOutcome
    {
        NoChange = 0,
        Restored = 1,
        Conflict = 2
    }
}
