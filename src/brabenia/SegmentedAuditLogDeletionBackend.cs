namespace UsbReadOnlyGuard
{
    internal sealed class SegmentedAuditLogDeletionBackend : IAuditLogDeletionBackend
    {
        private readonly string root;
        internal SegmentedAuditLogDeletionBackend(string root) { this.root = root; }
        public AuditDeletePlan Preview(AuditDateRange range)
        {
            using (var store = Open()) { return store.PreviewDelete(range); }
        }
        public AuditDeleteResult Delete(AuditDeletePlan plan, string requestedBy)
        {
            using (var store = Open()) { return store.Delete(plan, requestedBy); }
        }
        private SegmentedAuditLogStore Open()
        {
            return new SegmentedAuditLogStore(root, 100L * 1024L * 1024L, 5L * 1024L * 1024L * 1024L, NullAuditStoreMaintenanceLog.Instance, new SystemClock(), new WindowsInternalAuditStorageRootGuard());
        }
    }
}
