/*
 * Update checkpoints run from staging through stop, replace, start, ping, ownership commit and
 * backup deletion to Completed (11). Values 12 through 18 record the rollback steps.
 */
namespace UsbReadOnlyGuard
{
    internal enum ServiceUpdateStage
    {
        Staged = 1,
        StageCopyAttempted = 2,
        StopAttempted = 3,
        ReplaceAttempted = 4,
        BackupInstalledAttempted = 5,
        InstallReplacementAttempted = 6,
        StartNewAttempted = 7,
        PingNewAttempted = 8,
        CommitOwnershipAttempted = 9,
        DeleteBackupAttempted = 10,
        Completed = 11,
        RollbackStopAttempted = 12,
        RollbackRetainReplacementAttempted = 13,
        RollbackRestorePreviousAttempted = 14,
        RollbackReplaceAttempted = 15,
        ReverseOwnershipCasAttempted = 16,
        RollbackStartAttempted = 17,
        DeleteRolledBackStageAttempted = 18
    }
}
