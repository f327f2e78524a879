/*
 * Gives each audit test a unique directory under the temp path, and serves as the clock, storage
 * guards, mutex factory, export guard and maintenance log that the store and query service take.
 * OpenStore and OpenQueryService pass this instance for each of those roles. Event and Batch build
 * the records tests commit, and CopyFilesTo takes crash images.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace UsbReadOnlyGuard.Tests
{
    // A temp audit root with the project's Windows-only storage guards faked (ACLs, WMI and mutex security do not exist under Mono).
    internal sealed class AuditStoreTestRoot : IDisposable, IAuditStorageRootGuard, IAuditStorageMutexFactory, IAuditLogRootGuard,
        IAuditExportDestinationGuard, IClock, IAuditStoreMaintenanceLog
    {
        internal AuditStoreTestRoot()
        {
            // A GUID in the name keeps tests apart; Root is not created here but by
            // ValidateAndPrepare when a store opens.
            Parent = Path.Combine(Path.GetTempPath(), "usbro-audit-" + Guid.NewGuid().ToString("N"));
            Root = Path.Combine(Parent, "Audit");
            Directory.CreateDirectory(Parent);
            // Fixed time that stores and the query service read through IClock.
            UtcNow = new DateTime(2026, 5, 20, 12, 0, 0, DateTimeKind.Utc);
            Maintenance = new List<AuditStoreMaintenanceRecord>();
        }

        internal string Parent { get; private set; }
        internal string Root { get; private set; }
        public DateTime UtcNow { get; set; }
        internal List<AuditStoreMaintenanceRecord> Maintenance { get; private set; }
        /// <summary>
        /// Last path passed to Validate, so tests can see that an export consulted the guard.
        /// </summary>
        internal string ExportDestinationChecked { get; private set; }

        internal SegmentedAuditLogStore OpenStore(Action<AuditStoreFaultPoint> faultInjector = null, long segmentBytes = 1024L * 1024L)
        {
            // Segments default to 1 MiB.
            return new SegmentedAuditLogStore(Root, segmentBytes, 64L * 1024L * 1024L, this, this, this, faultInjector, this);
        }

        internal AuditLogQueryService OpenQueryService()
        {
            return new AuditLogQueryService(Root, this, this, new SegmentedAuditLogDeletionBackend(Root, this, this));
        }

        internal static UsbAuditEvent Event(DateTime utc, string name, UsbAuditOperation operation = UsbAuditOperation.Write,
            UsbAuditResult result = UsbAuditResult.Success, string device = "USBSTOR\\usb-a", string process = @"C:\x.exe", string account = "PC\\alice")
        {
            return new UsbAuditEvent
            {
                TimestampUtc = utc, FirstOccurrenceUtc = utc, LastOccurrenceUtc = utc, EventId = 4663,
                DeviceId = device, ProcessPath = process, Account = account, Operation = operation, Result = result,
                ObjectPath = @"E:\" + name, ProcessId = 100, AccessMask = "0x2", ParseSucceeded = true
            };
        }

        internal static UsbAuditBatch Batch(params UsbAuditEvent[] events)
        {
            // A batch with no gap records.
            return new UsbAuditBatch(events, new AuditGapRecord[0], 0);
        }

        // Copies the store's files as they are on disk at this instant (a crash image).
        internal void CopyFilesTo(AuditStoreTestRoot other)
        {
            Directory.CreateDirectory(other.Root);
            // Top-level files only, overwriting any earlier image.
            foreach (var path in Directory.GetFiles(Root))
                File.Copy(path, Path.Combine(other.Root, Path.GetFileName(path)), true);
        }

        public void ValidateAndPrepare(string root) { Directory.CreateDirectory(root); }
        public void ValidateExisting(string root) { if (!Directory.Exists(root)) throw new System.Security.SecurityException("gone"); }
        /// <summary>
        /// The name is ignored and each call gets a new unnamed mutex, so stores opened on the same
        /// root do not exclude each other here.
        /// </summary>
        public Mutex Create(string name) { return new Mutex(false); }
        public bool ValidateForRead(string root) { return Directory.Exists(root); }
        /// <summary>
        /// Accepts every destination and only records it.
        /// </summary>
        public void Validate(string destinationPath, string auditRoot) { ExportDestinationChecked = destinationPath; }
        public void Append(AuditStoreMaintenanceRecord record) { Maintenance.Add(record); }

        public void Dispose()
        {
            // Cleanup failures are swallowed so a file still held open does not fail the test.
            try { Directory.Delete(Parent, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
