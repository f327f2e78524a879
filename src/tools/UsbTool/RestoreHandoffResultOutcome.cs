namespace UsbReadOnlyGuard
{
    // Persisted in RestoreHandoffResult; never 0.
    internal enum RestoreHandoffResultOutcome
    {
        /// <summary>
        /// These numbers are persisted, so changing one alters how stored results read back.
        /// </summary>
        Prepared = 1,
        Failed = 2,
        ReplayRejected = 3
    }
}
