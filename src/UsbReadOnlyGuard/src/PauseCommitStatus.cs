/*
 * Three-valued outcome code numbered 0 to 2; an unset value reads as NotCommitted.
 */
namespace UsbReadOnlyGuard
{
    internal enum PauseCommitStatus
    {
        NotCommitted = 0,
        Committed = 1,
        CommittedWithReportFailure = 2
    }
}
