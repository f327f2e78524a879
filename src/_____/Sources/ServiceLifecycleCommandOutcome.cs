namespace UsbReadOnlyGuard
{
    // Unknown is the unset default; ServiceLifecycleCommandResult rejects it as None.
    internal enum ServiceLifecycleCommandOutcome
    {
        Unknown = 0,
        None = Unknown,
        PreJournalValidationFailure = 1,
        CommittedOrPostJournalFailure = 2
    }
}
