namespace UsbReadOnlyGuard
{
    // Persisted in the service-stop journal: numbers are stable.
    internal enum RuntimeStateServiceStopStage
    {
        /// <summary>
        /// Zero is unnamed, so an unwritten stage never equals Planned.
        /// </summary>
        Planned = 1,
        CurrentStopped = 2,
        LegacyStopped = 3,
        DoNotRestore = 4
    }
}
