namespace UsbReadOnlyGuard
{
    // Persisted in runtime-state-migration.json: numbers are stable.
    internal enum RuntimeStateMigrationPhase
    {
        /// <summary>
        /// Values start at 1, so a default zero is never a valid phase.
        /// </summary>
        Staging = 1,
        Committed = 2
    }
}
