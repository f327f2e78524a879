namespace UsbReadOnlyGuard
{
// Persisted in the completion marker and, by name, in the full restore report.
internal enum FullRestoreCompletionStatus
{
    Partial = 1,
    Completed = 2
}
}
