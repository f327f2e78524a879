/*
 * Adapts the deletion backend interface to SegmentedAuditLogStore by opening a new store for each
 * Preview and Delete call and disposing it when the call returns, so nothing but the plan object
 * links the two calls.
 */
namespace UsbReadOnlyGuard
{
    internal sealed class SegmentedAuditLogDeletionBackend : IAuditLogDeletionBackend
    {
        private readonly string root;
        private readonly IAuditStorageRootGuard rootGuard;
        private readonly IAuditStorageMutexFactory mutexFactory;
        /// <summary>
        /// The short constructor supplies the Windows root guard and a null mutex factory, which is
        /// passed on unchanged to the store.
        /// </summary>
        internal SegmentedAuditLogDeletionBackend(string root) : this(root, new WindowsInternalAuditStorageRootGuard(), null) { }
        internal SegmentedAuditLogDeletionBackend(string root, IAuditStorageRootGuard rootGuard, IAuditStorageMutexFactory mutexFactory) { this.root = root; this.rootGuard = rootGuard; this.mutexFactory = mutexFactory; }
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
            // The L suffixes keep the arithmetic in long: the arguments evaluate to 104,857,600
            // and 5,368,709,120, and the second would overflow int.
            return new SegmentedAuditLogStore(root, 100L * 1024L * 1024L, 5L * 1024L * 1024L * 1024L, NullAuditStoreMaintenanceLog.Instance, new SystemClock(), rootGuard, null, mutexFactory);
        }
    }
}
