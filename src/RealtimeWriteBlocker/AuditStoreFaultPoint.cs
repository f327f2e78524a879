namespace UsbReadOnlyGuard
{
    // Crash points the segmented audit store can be stopped at, in commit order; used by recovery tests.
    internal enum AuditStoreFaultPoint
    {
        AfterTransactionFlushBeforeData = 1,
        DuringDataAppendAfterPartialWrite = 2,
        AfterDataFlushBeforeLedger = 3,
        AfterLedgerFlushBeforeTransactionCleanup = 4,
        DuringDeletionAfterTombstone = 5
    }
}
