namespace UsbReadOnlyGuard
{
    // Durable destination of the audit worker's batches (SegmentedAuditLogStore).
    internal interface IUsbAuditBatchSink
    {
        UsbAuditBatchCommitResult Commit(UsbAuditBatch batch);
    }
}
