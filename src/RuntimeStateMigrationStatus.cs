namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Values start at 1, so a default zero is no named status.
    /// </summary>
    internal enum RuntimeStateMigrationStatus
    {
        NotNeeded = 1,
        Succeeded = 2,
        SucceededWithLegacyPreserved = 3,
        Conflict = 4,
        Failed = 5
    }
}
