namespace UsbReadOnlyGuard
{
    // None is the unset value that ServiceLifecycleCommandResult rejects; Unknown
    // is a command that may have committed, so the worker keeps its drain.
    internal enum ServiceLifecycleCommandOutcome
    {
        None = 0,
        /// <summary>
        /// Zero is None, so a default outcome is always the rejected unset value.
        /// </summary>
        PreJournalValidationFailure = 1,
        CommittedOrPostJournalFailure = 2,
        Unknown = 3
    }
}
