namespace UsbReadOnlyGuard
{
    // Persisted in configuration and journals and piped as a number; a real mode is never 0
    // (ServiceCommandRequest.TargetMode drops the value 0). None and AutomaticSafety are the
    // names some readers use for the unprotected mode every writer records as Off.
    internal enum ProtectionMode
    {
        Off = 1,
        None = Off,
        AutomaticSafety = Off,
        AllReadOnly = 2,
        DeviceManaged = 3,
        RecoveryRequired = 4
    }
}
