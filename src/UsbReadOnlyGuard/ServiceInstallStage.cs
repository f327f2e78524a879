/*
 * Numbered install checkpoints from directory creation through start and ping to completion,
 * followed by conflict and cleanup stages.
 */
namespace UsbReadOnlyGuard
{
    internal enum ServiceInstallStage
    {
        DirectoryCreateAttempted = 1,
        StageCopyAttempted = 2,
        CommitInstalledAttempted = 3,
        OwnershipCreateAttempted = 4,
        ScmCreateAttempted = 5,
        StartAttempted = 6,
        PingAttempted = 7,
        Completed = 8,
        ScmConflictObserved = 9,
        CleanupFilesAttempted = 10,
        CleanupOwnershipAttempted = 11,
        CleanupCompleted = 12
    }
}
