namespace UsbReadOnlyGuard
{
    public enum ServiceDisposition
    {
        Missing = 1,
        /// <summary>
        /// Alias of Missing: both compare equal, and ToString may print either name.
        /// </summary>
        Absent = Missing,
        HealthyCurrent = 2,
        CurrentNeedsStart = 3,
        CurrentPending = 4,
        CurrentNeedsUpdate = 5,
        CurrentOrphaned = 6,
        VerifiedLegacy = 7,
        NameConflict = 8
    }
}
