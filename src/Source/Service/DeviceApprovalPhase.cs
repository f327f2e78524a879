namespace UsbReadOnlyGuard
{
    // Normal is what every writer records; None and Complete are the names its readers use.
    internal enum DeviceApprovalPhase
    {
        Normal = 0,
        None = Normal,
        Complete = Normal,
        FreezePendingApproval = 1,
        RecoveryRequired = 2
    }
}
