/*
 * Stores committed USB audit batches as newline-delimited JSON records in segment files inside one
 * protected directory, and keeps a ledger file of committed batch IDs and their hashes so that
 * retries and crash recovery can tell committed data from uncommitted data. Each operation first
 * takes an in-process lock and then a named cross-process mutex, checks the root, and runs full
 * recovery when it is flagged or when pending transaction markers exist. Only then does it touch
 * files. A commit writes a pending marker, appends the data line to the active segment, appends a
 * ledger entry, deletes the marker and then enforces the byte budget by deleting the oldest closed
 * segments. Manual deletion and retention record "Deleted" tombstones in the ledger before
 * removing data, and ledger compaction rewrites the ledger atomically under a fresh generation
 * header. After changes, an index file is rebuilt from per-segment metadata that is cached in
 * memory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Members that touch storage first lock gate and then wait for storageMutex, in that order. A
    /// failed commit or an abandoned mutex sets storageRecoveryRequired, so the next call runs
    /// Recover before it does anything else.
    /// </summary>
    internal sealed class SegmentedAuditLogStore : IUsbAuditBatchSink, IDisposable
    {
        /// <summary>
        /// Default size of one segment, 100 MiB (104,857,600 bytes). A non-empty active file rolls
        /// over when its length plus the next line would exceed this value.
        /// </summary>
        internal const long DefaultSegmentBytes = 100L * 1024L * 1024L;
        /// <summary>
        /// Default total budget, 5 GiB. It counts every managed file, not just data segments: the
        /// ledger, the index, pending markers and temporaries all count toward it.
        /// </summary>
        internal const long DefaultTotalBytes = 5L * 1024L * 1024L * 1024L;
        /// <summary>
        /// Limit of 16 MiB for one JSON line, including its newline. SerializeLine and
        /// EnsureActiveSegment enforce it on write, ReadLines enforces it on read, and
        /// ReadPendingTransaction applies it as the maximum size of a marker file.
        /// </summary>
        internal const int MaximumLineBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Upper cap on the number of batch IDs kept in memory and in the ledger. The constructor
        /// derives a smaller working limit from totalBytes.
        /// </summary>
        private const int MaximumReplayLedgerEntries = 32768;
        internal const string LedgerFileName = "audit-batches.jsonl";
        internal const string IndexFileName = "audit-index.json";
        /// <summary>
        /// UTF-8 without a byte-order mark that throws on invalid bytes. Malformed lines therefore
        /// fail decoding instead of being silently replaced with substitute characters.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        private readonly string root;
        private readonly long segmentBytes;
        private readonly long totalBytes;
        private readonly IAuditStoreMaintenanceLog maintenanceLog;
        private readonly IClock clock;
        private readonly IAuditStorageRootGuard rootGuard;
        private readonly Action<AuditStoreFaultPoint> faultInjector;
        private readonly Mutex storageMutex;
        private readonly object gate = new object();
        /// <summary>
        /// Maps each batch ID to its original batch hash, as read from the ledger or found during
        /// recovery. Commit uses it to recognise retries and to reject a reused ID that arrives
        /// with different content.
        /// </summary>
        private readonly Dictionary<Guid, string> committedHashes;
        /// <summary>
        /// Holds the insertion order of committedHashes keys, so that pruning can drop the oldest
        /// entries first. IDs already removed from the dictionary can remain here until
        /// NormalizeCommittedOrder rebuilds the queue.
        /// </summary>
        private readonly Queue<Guid> committedOrder;
        /// <summary>
        /// Holds the IDs that have a "Deleted" ledger entry. During recovery, a committed ID that
        /// has no data is accepted only if it appears in this set.
        /// </summary>
        private readonly HashSet<Guid> deletionTombstones;
        /// <summary>
        /// Caches index entries for closed segments, keyed case-insensitively by full path.
        /// CreateIndexEntry reuses an entry only while the file's length and last-write ticks are
        /// unchanged.
        /// </summary>
        private readonly Dictionary<string, AuditStoreIndexEntry> closedIndexCache;
        private readonly int maximumReplayLedgerEntries;
        /// <summary>
        /// Path of the current append target, which is named active-NNNNNNNNNNNN.jsonl.tmp, or null
        /// when no active file is open.
        /// </summary>
        private string activePath;
        /// <summary>
        /// Next sequence number to use in an active file name. SynchronizeActiveSegment and Recover
        /// keep it above the highest sequence found on disk.
        /// </summary>
        private long nextSequence;
        /// <summary>
        /// activeRecordCount through activeObservedLength mirror the metadata of the active segment
        /// in memory. An observed length of -1 marks the mirror as unknown, which forces a rescan
        /// of the file.
        /// </summary>
        private long activeRecordCount;
        private int activeMaximumLineBytes;
        private DateTime? activeFirstStoredUtc;
        private DateTime? activeLastStoredUtc;
        private long activeObservedLength;
        /// <summary>
        /// ledgerReadOffset, the last-write ticks and ledgerGeneration record how the ledger looked
        /// after this instance last read or wrote it. RefreshLedger compares them to detect changes
        /// made by another process.
        /// </summary>
        private long ledgerReadOffset;
        private long ledgerLastWriteUtcTicks;
        /// <summary>
        /// Counts the flushes of tombstone batches. Each call to AppendDeletionLedgerBatch that
        /// writes at least one entry adds one, however many IDs that call writes.
        /// </summary>
        private long deletionLedgerFlushCount;
        private string ledgerGeneration;
        /// <summary>
        /// Set to 1 through Interlocked after a failed commit or an abandoned mutex.
        /// RecoverIfRequired swaps it back to 0 and runs Recover.
        /// </summary>
        private int storageRecoveryRequired;
        private bool disposed;

        internal SegmentedAuditLogStore(
            string root,
            long segmentBytes,
            long totalBytes,
            IAuditStoreMaintenanceLog maintenanceLog,
            IClock clock,
            IAuditStorageRootGuard rootGuard,
            Action<AuditStoreFaultPoint> faultInjector = null,
            IAuditStorageMutexFactory mutexFactory = null)
        {
            if (string.IsNullOrWhiteSpace(root))
                throw new ArgumentException("Audit storage root is required.", "root");
            if (segmentBytes <= 0)
                throw new ArgumentOutOfRangeException("segmentBytes");
            if (totalBytes <= 0)
                throw new ArgumentOutOfRangeException("totalBytes");
            if (maintenanceLog == null) throw new ArgumentNullException("maintenanceLog");
            if (clock == null) throw new ArgumentNullException("clock");
            if (rootGuard == null) throw new ArgumentNullException("rootGuard");

            this.root = Path.GetFullPath(root).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            this.segmentBytes = segmentBytes;
            this.totalBytes = totalBytes;
            this.maintenanceLog = maintenanceLog;
            this.clock = clock;
            this.rootGuard = rootGuard;
            this.faultInjector = faultInjector;
            committedHashes = new Dictionary<Guid, string>();
            committedOrder = new Queue<Guid>();
            deletionTombstones = new HashSet<Guid>();
            closedIndexCache = new Dictionary<string, AuditStoreIndexEntry>(
                StringComparer.OrdinalIgnoreCase);
            // For a 5 GiB budget, 5,368,709,120 / 512 gives 10,485,760, which the cap reduces to
            // 32768. A 1 MiB budget gives 2048. Very small budgets are raised to the floor of 4.
            maximumReplayLedgerEntries = (int)Math.Max(4L,
                Math.Min((long)MaximumReplayLedgerEntries, totalBytes / 512L));
            // An empty generation means no ledger header has been read or written yet, so
            // EnsureLedgerInitialized will write a fresh snapshot.
            ledgerGeneration = string.Empty;

            // The root is checked by the guard and by EnsureSafeRoot before the directory may be
            // created and before the mutex name is derived from it.
            rootGuard.ValidateAndPrepare(this.root);
            EnsureSafeRoot(true);
            // The mutex name is derived from the canonical root path, so every store instance and
            // every process using the same directory contends for the same mutex.
            storageMutex = (mutexFactory ?? SecureAuditStorageMutexFactory.Instance)
                .Create(GetStorageMutexName(this.root));
            try
            {
                // Recovery runs while the mutex is held, so another process never sees files that
                // are only half repaired.
                var acquired = AcquireStorageMutex();
                try
                {
                    Recover();
                    // Recovery has just run, so any flag set during mutex acquisition, for example
                    // by an abandoned mutex, is cleared here.
                    Interlocked.Exchange(ref storageRecoveryRequired, 0);
                }
                finally
                {
                    if (acquired) storageMutex.ReleaseMutex();
                }
            }
            catch
            {
                // Construction failed and no object will own the mutex handle, so it is disposed
                // before the exception is rethrown.
                storageMutex.Dispose();
                throw;
            }
        }

        internal string Root { get { return root; } }
        internal string IndexPath { get { return Path.Combine(root, IndexFileName); } }
        /// <summary>
        /// These three diagnostic properties read fields without taking gate or the mutex.
        /// </summary>
        internal int ReplayLedgerEntryCount { get { return committedHashes.Count; } }
        internal int ReplayLedgerEntryLimit { get { return maximumReplayLedgerEntries; } }
        internal long DeletionLedgerFlushCount { get { return deletionLedgerFlushCount; } }

        /// <summary>
        /// Sums the sizes of all files whose names start with a managed prefix. That includes the
        /// ledger and audit-index.json, because both names start with "audit-".
        /// </summary>
        internal long TotalManagedBytes
        {
            get
            {
                lock (gate)
                {
                    ThrowIfDisposed();
                    var acquired = AcquireStorageMutex();
                    try
                    {
                        ValidateRuntimeRoot();
                        RecoverIfRequired();
                        return CalculateManagedBytes();
                    }
                    finally { if (acquired) storageMutex.ReleaseMutex(); }
                }
            }
        }

        /// <summary>
        /// Returns a snapshot of every closed and active data file in sequence order. A closed
        /// segment that is not cached, or has changed, is read in full and hashed with SHA-256.
        /// </summary>
        internal IList<AuditSegmentSnapshot> Segments
        {
            get
            {
                lock (gate)
                {
                    ThrowIfDisposed();
                    var acquired = AcquireStorageMutex();
                    try
                    {
                        ValidateRuntimeRoot();
                        RecoverIfRequired();
                        return GetDataFiles().Select(CreateSegmentSnapshot).ToArray();
                    }
                    finally { if (acquired) storageMutex.ReleaseMutex(); }
                }
            }
        }

        /// <summary>
        /// Returns Committed after a new append. Returns AlreadyCommitted when the ID is already
        /// known with the same hash, or when a leftover pending marker's data is found on disk.
        /// Throws when a known ID arrives with a different hash. Any exception flags storage for
        /// recovery.
        /// </summary>
        public UsbAuditBatchCommitResult Commit(UsbAuditBatch batch)
        {
            if (batch == null) throw new ArgumentNullException("batch");
            lock (gate)
            {
                ThrowIfDisposed();
                var acquired = AcquireStorageMutex();
                try
                {
                    ValidateRuntimeRoot();
                    RecoverIfRequired();
                    // The ledger is refreshed before the duplicate check, so commits made by
                    // another process on the same root are visible.
                    RefreshLedger();
                    // Picks up an active file or sequence numbers that another process created
                    // since this instance last looked.
                    SynchronizeActiveSegment();
                    // The hash covers the schema version, ID, events and gaps, but not StoredUtc.
                    // A retry made later with identical content therefore produces the same
                    // OriginalBatchHash.
                    var envelope = CreateEnvelope(batch);
                    string existingHash;
                    // Only IDs still held in the bounded in-memory ledger are recognised at this
                    // point.
                    if (committedHashes.TryGetValue(batch.BatchId, out existingHash))
                    {
                        if (!string.Equals(existingHash, envelope.OriginalBatchHash,
                            StringComparison.Ordinal))
                        {
                            throw new InvalidOperationException(string.Format(
                                CultureInfo.InvariantCulture,
                                "USB audit batch {0} was already committed with hash {1}; retry hash {2} does not match.",
                                batch.BatchId, existingHash, envelope.OriginalBatchHash));
                        }
                        // This is a replayed batch commit, not a manual deletion.
                        // A bounded replay ledger may retain a tombstone for an
                        // old ID whose record still exists in a closed segment;
                        // the retained hash must not make a successful retry fail.
                        DeletePendingTransactionIfOwned(batch.BatchId, envelope.OriginalBatchHash);
                        EnforceRetention();
                        return UsbAuditBatchCommitResult.AlreadyCommitted();
                    }

                    // The line is serialized before the target segment is chosen, so its exact
                    // byte length decides whether the active file rolls over.
                    var line = SerializeLine(envelope);
                    // May finalize the current active file and start a new one under the next
                    // sequence number.
                    EnsureActiveSegment(line.Length);
                    // Returns true only when a marker from an earlier attempt already has matching
                    // data on disk. In that case the ledger entry has just been appended and no
                    // new data is written.
                    var pendingTransaction = PrepareBatchTransaction(
                        batch.BatchId, envelope.OriginalBatchHash);
                    if (pendingTransaction)
                    {
                        EnforceRetention();
                        return UsbAuditBatchCommitResult.AlreadyCommitted();
                    }
                    InjectFault(AuditStoreFaultPoint.AfterTransactionFlushBeforeData);
                    // Guarantees that a generation header exists before CreateLedgerEntry is
                    // called, because CreateLedgerEntry throws without one.
                    EnsureLedgerInitialized();
                    var ledgerLine = SerializeLine(CreateLedgerEntry(batch.BatchId,
                        envelope.OriginalBatchHash, envelope.StoredUtc, "Committed"));
                    // Reserve a safety margin for at least one final ledger
                    // rewrite. Without it the final compaction after deleting
                    // the last data segment could rewrite a ledger that still
                    // contains committed entries and leave the committed batch
                    // unrecoverable after an interruption.
                    var oneEntryLedgerWithMargin = Math.Min(65536L,
                        Math.Max(512L, totalBytes / 20L));
                    var ledgerPath = Path.Combine(root, LedgerFileName);
                    // Adding the current ledger length on top of its already counted size leaves
                    // room for a second full copy of the ledger, as written by a snapshot rewrite.
                    var currentLedgerBytes = File.Exists(ledgerPath)
                        ? new FileInfo(ledgerPath).Length : 512L;
                    // Deletes the oldest closed segments until the data line, the ledger line and
                    // the margins fit. Throws before any data is written if they cannot fit.
                    EnsureCapacityFor(line.Length + ledgerLine.Length
                        + oneEntryLedgerWithMargin + currentLedgerBytes);
                    // Write-through append with a flush. When a fault injector is present, the
                    // write is split into two flushed halves.
                    AppendBatchDurable(activePath, line);
                    // Keeps the in-memory active metadata exact, so later index rebuilds do not
                    // have to re-read the active file.
                    UpdateActiveMetadata(envelope, line.Length);
                    InjectFault(AuditStoreFaultPoint.AfterDataFlushBeforeLedger);
                    // The ledger entry is written only after the data is durable. A crash between
                    // the two steps leaves data plus a pending marker, and
                    // RecoverPendingTransactions turns that into a ledger entry.
                    AppendLedger(batch.BatchId, envelope.OriginalBatchHash, envelope.StoredUtc);
                    InjectFault(AuditStoreFaultPoint.AfterLedgerFlushBeforeTransactionCleanup);
                    // The marker is removed only after the ledger entry has been flushed.
                    DeletePendingTransactionIfOwned(batch.BatchId, envelope.OriginalBatchHash);
                    // If retention throws here, the data line and ledger entry are already
                    // durable, so a retry takes the already-committed path.
                    EnforceRetention();
                    return UsbAuditBatchCommitResult.Committed();
                }
                catch
                {
                    // Any failure, including one from retention or from a fault injector, makes
                    // the next call run full recovery before it continues.
                    Interlocked.Exchange(ref storageRecoveryRequired, 1);
                    throw;
                }
                finally { if (acquired) storageMutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Builds a plan and a storage version without deleting anything. Reading segments can
        /// still update the in-memory caches and the active metadata.
        /// </summary>
        internal AuditDeletePlan PreviewDelete(AuditDateRange range)
        {
            if (range == null) throw new ArgumentNullException("range");
            lock (gate)
            {
                ThrowIfDisposed();
                var acquired = AcquireStorageMutex();
                try
                {
                    ValidateRuntimeRoot();
                    RecoverIfRequired();
                    SynchronizeActiveSegment();
                    return BuildDeletePlan(range);
                }
                finally { if (acquired) storageMutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Deletes by date range without checking whether storage changed since any preview.
        /// </summary>
        internal AuditDeleteResult Delete(AuditDateRange range, string requestedBy)
        {
            return DeleteInternal(range, requestedBy, null);
        }

        /// <summary>
        /// Deletes only if the storage version still matches the one computed when the plan was
        /// previewed. Otherwise it throws.
        /// </summary>
        internal AuditDeleteResult Delete(AuditDeletePlan plan, string requestedBy)
        {
            if (plan == null) throw new ArgumentNullException("plan");
            return DeleteInternal(plan.Range, requestedBy, plan.StorageVersion);
        }

        /// <summary>
        /// Ordering rules: the start maintenance record is written before any file changes, closed
        /// segments are processed one at a time, and the ledger is compacted once at the end. A
        /// file that fails is reported in the result, and the remaining files are still processed.
        /// </summary>
        private AuditDeleteResult DeleteInternal(AuditDateRange range, string requestedBy,
            string expectedStorageVersion)
        {
            if (range == null) throw new ArgumentNullException("range");
            if (string.IsNullOrWhiteSpace(requestedBy))
                throw new ArgumentException("Audit deletion requester is required.", "requestedBy");
            lock (gate)
            {
                ThrowIfDisposed();
                var acquired = AcquireStorageMutex();
                try
                {
                    ValidateRuntimeRoot();
                    RecoverIfRequired();
                    RefreshLedger();
                    SynchronizeActiveSegment();
                    if (!string.IsNullOrEmpty(expectedStorageVersion))
                    {
                        // The version is rebuilt from the sequence, length and last-write ticks of
                        // every data file, so any append, rewrite or deletion since the preview
                        // changes it.
                        var currentPlan = BuildDeletePlan(range);
                        if (!string.Equals(expectedStorageVersion, currentPlan.StorageVersion,
                            StringComparison.Ordinal))
                        {
                            throw new InvalidOperationException(
                                "USB audit storage changed after deletion preview; refresh the preview before confirming deletion.");
                        }
                    }
                    var transactionId = Guid.NewGuid().ToString("N");
                    var result = new AuditDeleteResult();
                    // Written with Succeeded set to false before anything changes. The final
                    // record reuses transactionId, so the two records can be paired.
                    AppendMaintenance(new AuditStoreMaintenanceRecord
                    {
                        Kind = AuditStoreMaintenanceKind.ManualDeletion,
                        RecordedUtc = EnsureUtc(clock.UtcNow),
                        TransactionId = transactionId,
                        RequestedBy = requestedBy,
                        StartUtcInclusive = range.StartUtcInclusive,
                        EndUtcExclusive = range.EndUtcExclusive,
                        Succeeded = false,
                        Diagnostic = "USB audit date deletion started."
                    });
                    // The active segment is closed first, so every record in range lies in a
                    // closed segment for the loop below. The next commit opens a new active file.
                    FinalizeActiveSegment();
                    var before = CalculateDataBytes();
                    var purgedBatchIds = new List<Guid>();
                    foreach (var path in GetClosedDataFiles())
                    {
                        try
                        {
                            var index = CreateIndexEntry(path);
                            // Segments that have no timestamped records, or whose span lies
                            // outside the range, are left untouched.
                            if (!index.FirstRecordUtc.HasValue || !index.LastRecordUtc.HasValue ||
                                !range.Intersects(index.FirstRecordUtc.Value, index.LastRecordUtc.Value))
                                continue;
                            // A segment whose whole span lies inside the range is tombstoned and
                            // deleted. A segment that only overlaps the range is rewritten without
                            // its matching records.
                            if (range.ContainsInterval(index.FirstRecordUtc.Value,
                                index.LastRecordUtc.Value))
                            {
                                // Delete only this closed segment snapshot after its
                                // batch identities are durably tombstoned. Compacting
                                // the ledger at the end prevents the intermediate
                                // full-ledger rewrite previously required per segment.
                                var fullyDeletedBatchIds = TombstoneSegment(path);
                                File.Delete(path);
                                closedIndexCache.Remove(path);
                                purgedBatchIds.AddRange(fullyDeletedBatchIds);
                                result.DeletedRecordCount += index.RecordCount;
                            }
                            else
                            {
                                IList<Guid> rewrittenBatchIds;
                                result.DeletedRecordCount += RewriteForDeletion(
                                    path, range, out rewrittenBatchIds);
                                purgedBatchIds.AddRange(rewrittenBatchIds);
                            }
                        }
                        catch (Exception exception)
                        {
                            // The exception text is kept in the result, and the loop continues
                            // with the next segment.
                            result.FailedFiles.Add(new AuditDeleteFailure
                            {
                                FileName = Path.GetFileName(path),
                                Diagnostic = exception.ToString()
                            });
                        }
                    }
                    // One snapshot rewrite removes every purged ID from both committedHashes and
                    // the tombstones.
                    CompactLedgerAfterDeletion(purgedBatchIds);
                    // Tombstones still present, for example from segments that failed partway,
                    // send the store through full recovery. Recovery checks them against the data
                    // and clears them.
                    if (deletionTombstones.Count > 0) Recover();
                    RebuildIndex();
                    var after = CalculateDataBytes();
                    // Clamped at zero, so a run that did not shrink the data never reports
                    // negative released bytes.
                    result.ReleasedBytes = Math.Max(0L, before - after);
                    result.Diagnostic = result.Succeeded
                        ? "USB audit date deletion completed."
                        : "USB audit date deletion completed with file failures.";
                    AppendMaintenance(new AuditStoreMaintenanceRecord
                    {
                        Kind = AuditStoreMaintenanceKind.ManualDeletion,
                        RecordedUtc = EnsureUtc(clock.UtcNow),
                        TransactionId = transactionId,
                        RequestedBy = requestedBy,
                        StartUtcInclusive = range.StartUtcInclusive,
                        EndUtcExclusive = range.EndUtcExclusive,
                        AffectedRecordCount = result.DeletedRecordCount,
                        ReleasedBytes = result.ReleasedBytes,
                        Succeeded = result.Succeeded,
                        Diagnostic = result.Diagnostic
                    });
                    return result;
                }
                finally { if (acquired) storageMutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// The version string has one "sequence|length|ticks" line per data file, in sequence
        /// order; a file with sequence 7 and 1048576 bytes contributes "7|1048576|" followed by its
        /// ticks. The SHA-256 of the whole text becomes StorageVersion.
        /// </summary>
        private AuditDeletePlan BuildDeletePlan(AuditDateRange range)
        {
            var segments = new List<AuditDeleteSegmentPlan>();
            var identityBuilder = new StringBuilder();
            foreach (var path in GetDataFiles().OrderBy(GetSequence))
            {
                var info = new FileInfo(path);
                identityBuilder.Append(GetSequence(path).ToString(CultureInfo.InvariantCulture));
                identityBuilder.Append('|');
                identityBuilder.Append(info.Length.ToString(CultureInfo.InvariantCulture));
                identityBuilder.Append('|');
                identityBuilder.Append(info.LastWriteTimeUtc.Ticks.ToString(
                    CultureInfo.InvariantCulture));
                identityBuilder.Append('\n');
                var index = CreateIndexEntry(path);
                if (!index.FirstRecordUtc.HasValue || !index.LastRecordUtc.HasValue ||
                    !range.Intersects(index.FirstRecordUtc.Value, index.LastRecordUtc.Value))
                    continue;
                // The disposition chosen here matches the branch DeleteInternal takes for the same
                // segment.
                var fullyInside = range.ContainsInterval(index.FirstRecordUtc.Value,
                    index.LastRecordUtc.Value);
                segments.Add(new AuditDeleteSegmentPlan
                {
                    FileName = Path.GetFileName(path),
                    Disposition = fullyInside
                        ? AuditDeleteSegmentDisposition.RemoveWholeSegment
                        : AuditDeleteSegmentDisposition.RewriteMatchingRecords,
                    EstimatedDeletedRecordCount = fullyInside
                        ? index.RecordCount
                        : CountMatchingRecords(path, range),
                    SegmentBytes = index.Length
                });
            }
            return new AuditDeletePlan(range, Sha256Text(identityBuilder.ToString()), segments);
        }

        /// <summary>
        /// Counts events and gaps, each one as a single record. A gap without a complete time range
        /// matches by the StoredUtc of its envelope.
        /// </summary>
        private long CountMatchingRecords(string path, AuditDateRange range)
        {
            long count = 0L;
            foreach (var line in ReadLines(path))
            {
                var envelope = Deserialize<AuditBatchEnvelope>(line);
                ValidateEnvelope(envelope);
                count += (envelope.Events ?? new UsbAuditEvent[0]).LongCount(item =>
                    EventMatches(item, range));
                count += (envelope.Gaps ?? new StoredAuditGap[0]).LongCount(item =>
                    GapMatches(item, envelope.StoredUtc, range));
            }
            return count;
        }

        /// <summary>
        /// Finalizes the active segment and rebuilds the index before marking the object disposed.
        /// If any step throws, disposed stays false, the mutex is kept, and Dispose can be called
        /// again.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) return;
                var acquired = AcquireStorageMutex();
                try
                {
                    ValidateRuntimeRoot();
                    RecoverIfRequired();
                    RefreshLedger();
                    // An active segment is finalized rather than abandoned, so
                    // a dispose flushes the current batch and materializes the
                    // latest metadata snapshot.
                    SynchronizeActiveSegment();
                    FinalizeActiveSegment();
                    RebuildIndex();
                    disposed = true;
                }
                finally
                {
                    if (acquired) storageMutex.ReleaseMutex();
                    // The mutex handle is disposed only after disposal has fully succeeded.
                    if (disposed) storageMutex.Dispose();
                }
            }
        }

        /// <summary>
        /// Rebuilds in-memory state from disk. It removes owned temporaries, reloads the ledger,
        /// repairs active tails, scans data, and reconciles pending markers. It then requires every
        /// ledger ID to be present in the data or tombstoned, resolves tombstones, freezes older
        /// active files, recomputes the sequence, rebuilds the index and applies retention.
        /// </summary>
        private void Recover()
        {
            lock (gate)
            {
                // Active segment files also end in .tmp, but they match none of the owned
                // patterns, so they survive this cleanup.
                RecoverOwnedTemporaryFiles();
                ReloadLedger();
                var recoveredDataBatchIds = new HashSet<Guid>();
                // Sorted by sequence, so the last element is the newest active file.
                var activeTemporaries = Directory.GetFiles(root, "active-*.jsonl.tmp")
                    .OrderBy(GetSequence).ToList();
                foreach (var temporary in activeTemporaries)
                {
                    // Cuts a trailing partial line, and also the first invalid envelope together
                    // with every line after it.
                    var repaired = RepairActiveTail(temporary);
                    if (repaired > 0)
                    {
                        AppendMaintenance(new AuditStoreMaintenanceRecord
                        {
                            Kind = AuditStoreMaintenanceKind.Recovery,
                            RecordedUtc = EnsureUtc(clock.UtcNow),
                            FileName = Path.GetFileName(temporary),
                            ReleasedBytes = repaired,
                            Succeeded = true,
                            Diagnostic = "An incomplete USB audit JSON line was removed during recovery."
                        });
                    }
                }
                var dataFiles = GetDataFiles().ToArray();
                var latestDataFile = dataFiles.LastOrDefault();
                // Prefer an existing ledger on every startup. A bounded legacy
                // full-ledger update can have a different timestamp than the
                // data file it protects, so a timestamp sentinel could choose
                // data-file repair and append duplicate active entries.
                var initializeLedger = committedHashes.Count == 0;
                // Every ID that is found goes into recoveredDataBatchIds. While the ledger has
                // entries, data IDs unknown to the ledger are skipped and are not added to it.
                foreach (var path in dataFiles)
                    ScanDataFile(path, initializeLedger && string.Equals(path, latestDataFile,
                        StringComparison.OrdinalIgnoreCase), recoveredDataBatchIds);
                // Pending markers are handled after the scan, so batches they confirm join the
                // recovered set before the missing-ID check below.
                RecoverPendingTransactions(recoveredDataBatchIds);
                // The recovery invariant: every ID in the ledger must exist in the data or carry a
                // tombstone. Otherwise startup fails.
                foreach (var tracked in committedHashes.Keys)
                    if (!recoveredDataBatchIds.Contains(tracked)
                        && !deletionTombstones.Contains(tracked))
                        throw new InvalidDataException(string.Format(CultureInfo.InvariantCulture,
                            "Committed USB audit batch {0} is missing without a deletion tombstone.",
                            tracked));
                // Tombstoned IDs whose data is gone lose their hash, every tombstone is cleared,
                // and the ledger is rewritten.
                ReconcileRecoveredDeletionTombstones(recoveredDataBatchIds);
                if (activeTemporaries.Count > 0)
                {
                    // Recovery freezes every repaired active file except the
                    // newest. The newest becomes the active segment. A preceding
                    // store session therefore cannot later append a batch to a
                    // file that this recovery has already rebuilt and indexed.
                    activePath = activeTemporaries[activeTemporaries.Count - 1];
                    for (var index = 0; index < activeTemporaries.Count - 1; ++index)
                        FinalizePath(activeTemporaries[index]);
                }
                // If the highest data sequence on disk is 41, the next sequence becomes 42. An
                // empty directory gives 1.
                nextSequence = Math.Max(1L, GetDataFiles().Select(GetSequence)
                    .DefaultIfEmpty(0L).Max() + 1L);
                RebuildIndex();
                // Retention can delete the oldest closed segments during startup if the budget is
                // already exceeded.
                EnforceRetention();
            }
        }

        /// <summary>
        /// Deletes only temporaries whose names fit an exact GUID-based pattern, and logs one
        /// Recovery record for each. Every *.tmp file is still checked first for escaping the
        /// directory or being a reparse point.
        /// </summary>
        private void RecoverOwnedTemporaryFiles()
        {
            foreach (var path in Directory.GetFiles(root, "*.tmp"))
            {
                ValidateManagedFile(path);
                var name = Path.GetFileName(path);
                var owned = IsOwnedGuidTemporary(name, "delete-", ".json.tmp")
                    || IsOwnedGuidTemporary(name, "audit-index-", ".tmp")
                    || IsOwnedGuidTemporary(name, "ledger-", ".tmp")
                    || IsOwnedPendingWriteTemporary(name);
                if (!owned) continue;
                var released = new FileInfo(path).Length;
                File.Delete(path);
                AppendMaintenance(new AuditStoreMaintenanceRecord
                {
                    Kind = AuditStoreMaintenanceKind.Recovery,
                    RecordedUtc = EnsureUtc(clock.UtcNow),
                    FileName = name,
                    ReleasedBytes = released,
                    Succeeded = true,
                    Diagnostic = "An interrupted USB audit temporary file was removed during recovery."
                });
            }
        }

        /// <summary>
        /// For "ledger-" plus 32 hex digits plus ".tmp", the expected length is 7 + 32 + 4 = 43.
        /// Any other length, or a middle part that is not an "N"-format GUID, is rejected.
        /// </summary>
        private static bool IsOwnedGuidTemporary(string name, string prefix, string suffix)
        {
            if (string.IsNullOrWhiteSpace(name) || !name.StartsWith(prefix,
                StringComparison.Ordinal) || !name.EndsWith(suffix, StringComparison.Ordinal)
                || name.Length != prefix.Length + 32 + suffix.Length)
                return false;
            Guid _;
            return Guid.TryParseExact(name.Substring(prefix.Length, 32), "N", out _);
        }

        /// <summary>
        /// Matches the temporary that PrepareBatchTransaction creates: "pending-" plus a 32-digit
        /// batch ID, then ".json.txn.", a 32-digit write ID and ".tmp", for a length of 8 + 32 + 10
        /// + 32 + 4 = 86.
        /// </summary>
        private static bool IsOwnedPendingWriteTemporary(string name)
        {
            const string pendingPrefix = "pending-";
            const string infix = ".json.txn.";
            const string suffix = ".tmp";
            var expectedLength = pendingPrefix.Length + 32 + infix.Length + 32
                + suffix.Length;
            if (string.IsNullOrWhiteSpace(name) || name.Length != expectedLength
                || !name.StartsWith(pendingPrefix, StringComparison.Ordinal)
                || !name.EndsWith(suffix, StringComparison.Ordinal))
                return false;
            var cursor = pendingPrefix.Length + 32;
            if (!string.Equals(name.Substring(cursor, infix.Length), infix,
                StringComparison.Ordinal))
                return false;
            Guid batch, writeId;
            return Guid.TryParseExact(name.Substring(pendingPrefix.Length, 32), "N", out batch)
                && Guid.TryParseExact(name.Substring(cursor + infix.Length, 32), "N",
                    out writeId);
        }

        /// <summary>
        /// The first non-blank line must be a valid header, and every later entry must carry that
        /// header's generation. A missing file just resets the observation, leaving the ledger
        /// empty.
        /// </summary>
        private void LoadLedger()
        {
            var path = Path.Combine(root, LedgerFileName);
            if (!File.Exists(path))
            {
                ledgerReadOffset = 0L;
                ledgerLastWriteUtcTicks = 0L;
                ledgerGeneration = string.Empty;
                return;
            }
            ValidateManagedFile(path);
            // The ledger is an authority required to decide whether a record in
            // a data segment is committed. Its damaged tail must never be
            // recovery-only: using it in the same lifetime would reject the
            // perfectly valid data file whose hash was never completed.
            RepairLedgerTail(path);
            var sawHeader = false;
            foreach (var line in ReadLines(path))
            {
                var entry = Deserialize<AuditBatchLedgerEntry>(line);
                if (!sawHeader)
                {
                    ValidateLedgerHeader(entry);
                    ledgerGeneration = entry.Generation;
                    sawHeader = true;
                }
                else
                {
                    ApplyLedgerEntry(entry);
                }
            }
            // A ledger that is empty after tail repair, for example because the header itself was
            // torn, stops startup.
            if (!sawHeader) throw new InvalidDataException(
                "The USB audit batch ledger has no generation header.");
            var info = new FileInfo(path);
            // Recording the length and write time here lets RefreshLedger skip reloading when
            // nothing has changed.
            ledgerReadOffset = info.Length;
            ledgerLastWriteUtcTicks = info.LastWriteTimeUtc.Ticks;
            // Can rewrite the ledger as a smaller snapshot when the file holds more IDs than the
            // limit.
            PruneReplayLedgerIfRequired();
        }

        /// <summary>
        /// Clears memory first, so entries from a reloaded ledger are never merged with stale
        /// state.
        /// </summary>
        private void ReloadLedger()
        {
            committedHashes.Clear();
            committedOrder.Clear();
            deletionTombstones.Clear();
            ledgerReadOffset = 0L;
            ledgerLastWriteUtcTicks = 0L;
            ledgerGeneration = string.Empty;
            LoadLedger();
        }

        /// <summary>
        /// Reloads when the generation, length or write time differ from the last observation. A
        /// ledger that never existed is left alone, but one that vanished after being read throws.
        /// </summary>
        private void RefreshLedger()
        {
            var path = Path.Combine(root, LedgerFileName);
            if (!File.Exists(path))
            {
                if (ledgerReadOffset != 0L)
                    throw new InvalidDataException("The USB audit batch ledger disappeared while storage was running.");
                return;
            }
            ValidateManagedFile(path);
            var info = new FileInfo(path);
            var length = info.Length;
            if (!string.Equals(ReadLedgerGeneration(path), ledgerGeneration,
                StringComparison.Ordinal) || length != ledgerReadOffset
                || info.LastWriteTimeUtc.Ticks != ledgerLastWriteUtcTicks)
            {
                ReloadLedger();
            }
        }

        /// <summary>
        /// ReadLines is lazy, so only the bytes up to the first non-blank line are read.
        /// </summary>
        private static string ReadLedgerGeneration(string path)
        {
            var firstLine = ReadLines(path).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(firstLine)) throw new InvalidDataException(
                "The USB audit batch ledger has no generation header.");
            var header = Deserialize<AuditBatchLedgerEntry>(firstLine);
            ValidateLedgerHeader(header);
            return header.Generation;
        }

        /// <summary>
        /// A valid header has schema 1, kind "Header" and a generation of 32 hex digits in the GUID
        /// "N" format.
        /// </summary>
        private static void ValidateLedgerHeader(AuditBatchLedgerEntry entry)
        {
            Guid generation;
            if (entry == null || entry.SchemaVersion != 1
                || !string.Equals(entry.EntryKind, "Header", StringComparison.Ordinal)
                || !Guid.TryParseExact(entry.Generation, "N", out generation))
            {
                throw new InvalidDataException("The USB audit batch ledger generation header is invalid.");
            }
        }

        /// <summary>
        /// A "Deleted" entry also registers the hash, because RewriteLedgerSnapshot needs a hash
        /// for every tombstone.
        /// </summary>
        private void ApplyLedgerEntry(AuditBatchLedgerEntry entry)
        {
            Guid batchId;
            if (entry == null || entry.SchemaVersion != 1
                || !string.Equals(entry.Generation, ledgerGeneration, StringComparison.Ordinal)
                || !Guid.TryParse(entry.BatchId, out batchId)
                || !IsSha256(entry.OriginalBatchHash)
                || (!string.Equals(entry.EntryKind, "Committed", StringComparison.Ordinal)
                    && !string.Equals(entry.EntryKind, "Deleted", StringComparison.Ordinal)))
                throw new InvalidDataException("The USB audit batch ledger contains an invalid record.");
            AddCommittedHash(batchId, entry.OriginalBatchHash);
            if (string.Equals(entry.EntryKind, "Deleted", StringComparison.Ordinal))
                deletionTombstones.Add(batchId);
        }

        /// <summary>
        /// dataBatchIds is shared across all files, so a tracked ID that appears twice anywhere
        /// fails recovery. A known ID found with a different hash throws inside AddCommittedHash.
        /// </summary>
        private void ScanDataFile(string path, bool repairLedger,
            ISet<Guid> dataBatchIds)
        {
            // Startup recovery only repairs ledger gaps in the most recent
            // historical data segment. Older loose data files are ordinary
            // closed-segment evidence and must never be mistaken for
            // postconditions of a later retention deletion.
            foreach (var line in ReadLines(path))
            {
                var envelope = Deserialize<AuditBatchEnvelope>(line);
                ValidateEnvelope(envelope);
                var batchId = Guid.Parse(envelope.BatchId);
                string lookupHash;
                var knownBatchHash = committedHashes.TryGetValue(batchId, out lookupHash);
                if (knownBatchHash || repairLedger)
                {
                    if (!dataBatchIds.Add(batchId))
                        throw new InvalidDataException(string.Format(CultureInfo.InvariantCulture,
                            "Tracked USB audit batch {0} appears more than once in data file {1}.",
                            batchId, Path.GetFileName(path)));
                    if (knownBatchHash)
                    {
                        AddCommittedHash(batchId, envelope.OriginalBatchHash);
                    }
                    else
                    {
                        // Only reached for the newest data file while the ledger is empty, which
                        // rebuilds the ledger entries from that file.
                        AppendLedger(batchId, envelope.OriginalBatchHash, envelope.StoredUtc);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when the same ID arrives with the same hash, throws when it arrives with a
        /// different hash, and appends new IDs to the replay order.
        /// </summary>
        private void AddCommittedHash(Guid batchId, string hash)
        {
            string existing;
            if (committedHashes.TryGetValue(batchId, out existing))
            {
                if (!string.Equals(existing, hash, StringComparison.Ordinal))
                    throw new InvalidDataException("A USB audit batch identifier is associated with conflicting hashes.");
                return;
            }
            committedHashes.Add(batchId, hash);
            committedOrder.Enqueue(batchId);
        }

        /// <summary>
        /// The marker is written to a unique temporary with write-through and then renamed into
        /// place, so a marker is either absent or complete. A marker left from an earlier attempt
        /// is either completed into the ledger or discarded before the new one is written.
        /// </summary>
        private bool PrepareBatchTransaction(Guid batchId, string originalHash)
        {
            var path = GetPendingTransactionPath(batchId);
            if (File.Exists(path))
            {
                // Cuts a torn line left by the interrupted attempt, so the scan in FindBatchInData
                // does not fail on it.
                RepairAllActiveTails();
                var pending = ReadPendingTransaction(path);
                if (!string.Equals(pending.OriginalBatchHash, originalHash, StringComparison.Ordinal))
                    throw new InvalidDataException(string.Format(CultureInfo.InvariantCulture,
                        "Pending USB audit batch {0} has hash {1}, not retry hash {2}.",
                        batchId, pending.OriginalBatchHash, originalHash));
                if (FindBatchInData(batchId, originalHash))
                {
                    AppendLedger(batchId, originalHash, EnsureUtc(clock.UtcNow));
                    File.Delete(path);
                    return true;
                }
                // The earlier attempt never reached the data, so its marker is dropped and
                // recreated below.
                File.Delete(path);
            }
            var pendingBytes = Serialize(new AuditPendingBatchTransaction
            {
                SchemaVersion = 1, BatchId = batchId.ToString("D"),
                OriginalBatchHash = originalHash, PreparedUtc = EnsureUtc(clock.UtcNow)
            });
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                    FileShare.Read, 4096, FileOptions.WriteThrough))
                {
                    stream.Write(pendingBytes, 0, pendingBytes.Length);
                    stream.Flush(true);
                }
                // The rename cannot collide, because any earlier marker at this path was deleted
                // above.
                File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            return false;
        }

        /// <summary>
        /// Unlike the repair in Recover, these truncations write no maintenance record.
        /// </summary>
        private void RepairAllActiveTails()
        {
            foreach (var temporary in Directory.GetFiles(root, "active-*.jsonl.tmp"))
                RepairActiveTail(temporary);
        }

        private void RecoverPendingTransactions(ISet<Guid> dataBatchIds)
        {
            foreach (var transactionPath in Directory.GetFiles(root, "pending-*.json.txn"))
            {
                ValidateManagedFile(transactionPath);
                AuditPendingBatchTransaction pending;
                Guid batchId;
                try { pending = ReadPendingTransaction(transactionPath); }
                catch (Exception exception)
                {
                    // Fatal exceptions propagate. Every other read failure goes through the
                    // malformed-marker rollback below.
                    if (IsFatal(exception)) throw;
                    // A crash or full disk can leave the pending transaction itself
                    // truncated. If the file name identifies a batch that never
                    // reached a durable data segment, remove the malformed
                    // uncommitted marker rather than wedging startup forever.
                    Guid malformedBatchId;
                    // A malformed marker is removed only if its file name yields a batch ID and no
                    // data file contains that ID. Otherwise startup fails.
                    if (!TryGetPendingBatchId(transactionPath, out malformedBatchId)
                        || FindBatchIdInData(malformedBatchId))
                        throw new InvalidDataException(
                            "A corrupt USB audit pending transaction cannot be rolled back because matching data may exist: "
                            + Path.GetFileName(transactionPath) + ".", exception);
                    var released = new FileInfo(transactionPath).Length;
                    File.Delete(transactionPath);
                    AppendMaintenance(new AuditStoreMaintenanceRecord
                    {
                        Kind = AuditStoreMaintenanceKind.Recovery,
                        RecordedUtc = EnsureUtc(clock.UtcNow),
                        TransactionId = malformedBatchId.ToString("N"),
                        FileName = Path.GetFileName(transactionPath),
                        ReleasedBytes = released,
                        Succeeded = true,
                        Diagnostic = "A corrupt uncommitted USB audit transaction was rolled back safely because no matching data exists."
                    });
                    continue;
                }
                batchId = Guid.Parse(pending.BatchId);
                // The recovered set is checked first, which avoids a full rescan of the data when
                // the scan already saw the batch.
                var found = dataBatchIds.Contains(batchId) || FindBatchInData(batchId,
                    pending.OriginalBatchHash);
                if (found)
                {
                    string committedHash;
                    // Data exists but the ledger entry never became durable, so the entry is
                    // appended now using the marker's hash.
                    if (!committedHashes.TryGetValue(batchId, out committedHash))
                    {
                        AppendLedger(batchId, pending.OriginalBatchHash, EnsureUtc(clock.UtcNow));
                        committedHash = pending.OriginalBatchHash;
                    }
                    if (!string.Equals(committedHash, pending.OriginalBatchHash, StringComparison.Ordinal))
                        throw new InvalidDataException("Recovered USB audit transaction hash conflicts with its data.");
                    dataBatchIds.Add(batchId);
                }
                // The marker is deleted in both outcomes. A rolled-back marker has no data, so
                // nothing else needs undoing.
                File.Delete(transactionPath);
                AppendMaintenance(new AuditStoreMaintenanceRecord
                {
                    Kind = AuditStoreMaintenanceKind.Recovery,
                    RecordedUtc = EnsureUtc(clock.UtcNow),
                    TransactionId = batchId.ToString("N"),
                    FileName = Path.GetFileName(transactionPath),
                    Succeeded = true,
                    Diagnostic = found
                        ? "A committed USB audit batch transaction was reconciled after interruption."
                        : "An uncommitted USB audit batch transaction was rolled back after interruption."
                });
            }
        }

        /// <summary>
        /// Matches the ID with any hash. Every line is validated, so a corrupt line anywhere throws
        /// instead of returning false.
        /// </summary>
        private bool FindBatchIdInData(Guid batchId)
        {
            foreach (var path in GetDataFiles())
                foreach (var line in ReadLines(path))
                {
                    var envelope = Deserialize<AuditBatchEnvelope>(line);
                    ValidateEnvelope(envelope);
                    if (Guid.Parse(envelope.BatchId) == batchId) return true;
                }
            return false;
        }

        private static bool TryGetPendingBatchId(string path, out Guid batchId)
        {
            var name = Path.GetFileName(path);
            batchId = Guid.Empty;
            return name != null && name.Length == "pending-".Length + 32 + ".json.txn".Length
                && name.StartsWith("pending-", StringComparison.Ordinal)
                && name.EndsWith(".json.txn", StringComparison.Ordinal)
                && Guid.TryParseExact(name.Substring("pending-".Length, 32), "N", out batchId);
        }

        /// <summary>
        /// Throws, rather than returning false, when the ID is found with a different hash.
        /// </summary>
        private bool FindBatchInData(Guid batchId, string originalHash)
        {
            foreach (var path in GetDataFiles())
            {
                foreach (var line in ReadLines(path))
                {
                    var envelope = Deserialize<AuditBatchEnvelope>(line);
                    ValidateEnvelope(envelope);
                    if (Guid.Parse(envelope.BatchId) != batchId) continue;
                    if (!string.Equals(envelope.OriginalBatchHash, originalHash, StringComparison.Ordinal))
                        throw new InvalidDataException("A pending USB audit batch identifier has conflicting data content.");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks the name shape, a size between 1 and MaximumLineBytes, the schema, the ID and the
        /// hash. The file name must match the batch ID in "N" format, compared case-insensitively.
        /// </summary>
        private AuditPendingBatchTransaction ReadPendingTransaction(string path)
        {
            ValidateManagedFile(path);
            var name = Path.GetFileName(path);
            if (!name.StartsWith("pending-", StringComparison.Ordinal)
                || !name.EndsWith(".json.txn", StringComparison.Ordinal)
                || name.Length != "pending-".Length + 32 + ".json.txn".Length)
                throw new InvalidDataException("USB audit pending transaction name is invalid.");
            var length = new FileInfo(path).Length;
            if (length <= 0L || length > MaximumLineBytes)
                throw new InvalidDataException("USB audit pending transaction size is invalid: " + name + ".");
            var transaction = Deserialize<AuditPendingBatchTransaction>(File.ReadAllText(path, StrictUtf8));
            Guid batchId;
            if (transaction == null || transaction.SchemaVersion != 1
                || !Guid.TryParse(transaction.BatchId, out batchId) || !IsSha256(transaction.OriginalBatchHash)
                || !string.Equals(name, "pending-" + batchId.ToString("N") + ".json.txn",
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("USB audit pending transaction content is invalid.");
            return transaction;
        }

        /// <summary>
        /// Throws if the marker holds a different hash, and does nothing when no marker exists.
        /// </summary>
        private void DeletePendingTransactionIfOwned(Guid batchId, string originalHash)
        {
            var path = GetPendingTransactionPath(batchId);
            if (!File.Exists(path)) return;
            if (!string.Equals(ReadPendingTransaction(path).OriginalBatchHash, originalHash,
                StringComparison.Ordinal))
                throw new InvalidDataException("USB audit pending transaction ownership does not match the committed batch.");
            File.Delete(path);
        }

        private string GetPendingTransactionPath(Guid batchId)
        {
            return Path.Combine(root, "pending-" + batchId.ToString("N") + ".json.txn");
        }

        /// <summary>
        /// Null events and gaps are filtered out. ContentHash equals OriginalBatchHash at creation.
        /// A later deletion rewrite changes ContentHash and keeps OriginalBatchHash.
        /// </summary>
        private AuditBatchEnvelope CreateEnvelope(UsbAuditBatch batch)
        {
            var envelope = new AuditBatchEnvelope
            {
                SchemaVersion = 1,
                RecordKind = "BatchCommit",
                BatchId = batch.BatchId.ToString("D"),
                StoredUtc = EnsureUtc(clock.UtcNow),
                Events = batch.Events.Where(item => item != null).ToArray(),
                Gaps = batch.Gaps.Where(item => item != null).Select(StoredAuditGap.From).ToArray()
            };
            envelope.ContentHash = ComputeContentHash(envelope);
            envelope.OriginalBatchHash = envelope.ContentHash;
            return envelope;
        }

        /// <summary>
        /// Recomputing the content hash rejects any line whose events or gaps were edited without
        /// updating ContentHash.
        /// </summary>
        private void ValidateEnvelope(AuditBatchEnvelope envelope)
        {
            Guid id;
            if (envelope == null || envelope.SchemaVersion != 1
                || !string.Equals(envelope.RecordKind, "BatchCommit", StringComparison.Ordinal)
                || !Guid.TryParse(envelope.BatchId, out id) || !IsSha256(envelope.ContentHash)
                || !IsSha256(envelope.OriginalBatchHash))
                throw new InvalidDataException("The USB audit segment contains an invalid batch envelope.");
            if (!string.Equals(ComputeContentHash(envelope), envelope.ContentHash, StringComparison.Ordinal))
                throw new InvalidDataException("The USB audit batch content hash does not match its data.");
        }

        /// <summary>
        /// The hash leaves out RecordKind, StoredUtc and both hash fields. The serializer follows
        /// the declared member order, so equal content gives equal bytes.
        /// </summary>
        private static string ComputeContentHash(AuditBatchEnvelope envelope)
        {
            var hashable = new AuditBatchHashContent
            {
                SchemaVersion = envelope.SchemaVersion,
                BatchId = envelope.BatchId,
                Events = envelope.Events ?? new UsbAuditEvent[0],
                Gaps = envelope.Gaps ?? new StoredAuditGap[0]
            };
            return Sha256(Serialize(hashable));
        }

        /// <summary>
        /// With 100 MiB segments (104,857,600 bytes), a current length of 104,857,000 and a
        /// 1,000-byte line give 104,858,000, so the file rolls over. An empty or missing active
        /// file accepts any line up to MaximumLineBytes, even one larger than segmentBytes.
        /// </summary>
        private void EnsureActiveSegment(int nextLineBytes)
        {
            if (nextLineBytes <= 0 || nextLineBytes > MaximumLineBytes)
                throw new InvalidOperationException("USB audit batch line exceeds the safe record limit.");
            if (string.IsNullOrWhiteSpace(activePath))
            {
                activePath = CreateActivePath();
                return;
            }
            var currentLength = File.Exists(activePath) ? new FileInfo(activePath).Length : 0L;
            if (currentLength > 0L && currentLength + nextLineBytes > segmentBytes)
            {
                FinalizePath(activePath);
                activePath = CreateActivePath();
            }
        }

        /// <summary>
        /// Names are formatted with a 12-digit zero-padded sequence. Names that already exist are
        /// skipped, and each skip advances nextSequence.
        /// </summary>
        private string CreateActivePath()
        {
            string path;
            do
            {
                path = Path.Combine(root, string.Format(CultureInfo.InvariantCulture,
                    "active-{0:D12}.jsonl.tmp", nextSequence++));
            } while (File.Exists(path));
            ResetActiveMetadata();
            return path;
        }

        /// <summary>
        /// An empty active file is deleted rather than turned into an empty closed segment.
        /// </summary>
        private void FinalizeActiveSegment()
        {
            if (string.IsNullOrWhiteSpace(activePath)) return;
            if (File.Exists(activePath) && new FileInfo(activePath).Length == 0L)
                File.Delete(activePath);
            else FinalizePath(activePath);
            activePath = null;
        }

        /// <summary>
        /// Renames to "audit-" plus the current UTC stamp plus the original 12-digit sequence, so
        /// closed files keep their sequence order. Throws if the destination already exists.
        /// </summary>
        private void FinalizePath(string path)
        {
            if (!File.Exists(path)) return;
            var sequence = GetSequence(path);
            var destination = Path.Combine(root, string.Format(CultureInfo.InvariantCulture,
                "audit-{0}-{1:D12}.jsonl",
                EnsureUtc(clock.UtcNow).ToString("yyyyMMddTHHmmssfffZ", CultureInfo.InvariantCulture),
                sequence));
            if (File.Exists(destination)) throw new IOException("USB audit segment destination already exists.");
            File.Move(path, destination);
            if (string.Equals(activePath, path, StringComparison.OrdinalIgnoreCase))
            {
                // Recovery or rollback usually completes the active segment that
                // was just appended. Cache its metadata immediately so the next
                // durable commit does not rescan every historical closed segment.
                closedIndexCache[destination] = CreateClosedEntryFromActive(destination);
                activePath = null;
                ResetActiveMetadata();
            }
            else
            {
                // Drops any stale cache entry for this destination name, so CreateIndexEntry reads
                // the file again.
                closedIndexCache.Remove(destination);
            }
        }

        /// <summary>
        /// Updating the observation right after the append keeps this instance's own write from
        /// triggering a reload in RefreshLedger.
        /// </summary>
        private void AppendLedger(Guid batchId, string originalHash, DateTime storedUtc)
        {
            EnsureLedgerInitialized();
            var entry = CreateLedgerEntry(batchId, originalHash, storedUtc, "Committed");
            AppendDurable(Path.Combine(root, LedgerFileName), SerializeLine(entry));
            UpdateLedgerFileObservation();
            AddCommittedHash(batchId, originalHash);
            PruneReplayLedgerIfRequired();
        }

        /// <summary>
        /// With a limit of 2048, the 2049th ID triggers pruning down to 1536, taking the oldest
        /// first. Pruned IDs also lose their tombstones, and the ledger is rewritten as a snapshot.
        /// </summary>
        private void PruneReplayLedgerIfRequired()
        {
            if (committedHashes.Count <= maximumReplayLedgerEntries) return;
            var target = Math.Max(1, maximumReplayLedgerEntries * 3 / 4);
            while (committedHashes.Count > target && committedOrder.Count > 0)
            {
                var removed = committedOrder.Dequeue();
                committedHashes.Remove(removed);
                deletionTombstones.Remove(removed);
            }
            RewriteLedgerSnapshot();
        }

        /// <summary>
        /// Writes "Deleted" entries only for IDs that have a known hash and no tombstone yet.
        /// Duplicates are collapsed, and all entries go out in one write-through stream with a
        /// single flush.
        /// </summary>
        private void AppendDeletionLedgerBatch(
            IEnumerable<KeyValuePair<Guid, string>> candidates)
        {
            if (candidates == null) throw new ArgumentNullException("candidates");
            var unique = candidates
                .Where(item => committedHashes.ContainsKey(item.Key)
                    && !deletionTombstones.Contains(item.Key))
                .GroupBy(item => item.Key)
                .Select(group => group.First())
                .ToArray();
            if (unique.Length == 0) return;
            EnsureLedgerInitialized();
            using (var stream = new FileStream(Path.Combine(root, LedgerFileName),
                FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read, 4096,
                FileOptions.WriteThrough))
            {
                // OpenOrCreate starts at offset 0, so the seek makes the writes append after the
                // existing ledger content.
                stream.Seek(0L, SeekOrigin.End);
                foreach (var item in unique)
                {
                    var bytes = SerializeLine(CreateLedgerEntry(item.Key, item.Value,
                        EnsureUtc(clock.UtcNow), "Deleted"));
                    stream.Write(bytes, 0, bytes.Length);
                }
                stream.Flush(true);
                deletionLedgerFlushCount++;
            }
            UpdateLedgerFileObservation();
            // Memory is updated only after the flush, so a failed write leaves no in-memory
            // tombstone without a durable one.
            foreach (var item in unique) deletionTombstones.Add(item.Key);
        }

        private void UpdateLedgerFileObservation()
        {
            var info = new FileInfo(Path.Combine(root, LedgerFileName));
            ledgerReadOffset = info.Length;
            ledgerLastWriteUtcTicks = info.LastWriteTimeUtc.Ticks;
        }

        /// <summary>
        /// Writes a snapshot of the current memory under a new generation when no header has been
        /// loaded or the file is missing.
        /// </summary>
        private void EnsureLedgerInitialized()
        {
            if (string.IsNullOrWhiteSpace(ledgerGeneration)
                || !File.Exists(Path.Combine(root, LedgerFileName)))
                RewriteLedgerSnapshot();
        }

        /// <summary>
        /// Rewrites the ledger only when at least one ID was actually removed from the hashes or
        /// the tombstones.
        /// </summary>
        private void CompactLedgerAfterDeletion(IEnumerable<Guid> confirmedAbsentBatchIds)
        {
            if (confirmedAbsentBatchIds == null)
                throw new ArgumentNullException("confirmedAbsentBatchIds");
            var changed = false;
            foreach (var batchId in confirmedAbsentBatchIds.Distinct())
            {
                changed |= committedHashes.Remove(batchId);
                changed |= deletionTombstones.Remove(batchId);
            }
            if (changed) RewriteLedgerSnapshot();
        }

        /// <summary>
        /// Tombstoned IDs whose data is still present keep their hash as committed, and the others
        /// are dropped. The ledger is always rewritten under a new generation.
        /// </summary>
        private void ReconcileRecoveredDeletionTombstones(ISet<Guid> dataBatchIds)
        {
            if (deletionTombstones.Count == 0) return;
            foreach (var batchId in deletionTombstones.ToArray())
            {
                if (!dataBatchIds.Contains(batchId)) committedHashes.Remove(batchId);
            }
            deletionTombstones.Clear();
            RewriteLedgerSnapshot();
        }

        /// <summary>
        /// Each rewrite writes a header with a new generation, then committed entries in replay
        /// order, then tombstones sorted by ID, all stamped with the current time. The generation
        /// in memory changes only after the replacement succeeds.
        /// </summary>
        private void RewriteLedgerSnapshot()
        {
            var destination = Path.Combine(root, LedgerFileName);
            var temporary = Path.Combine(root, "ledger-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                var generation = Guid.NewGuid().ToString("N");
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    var header = SerializeLine(CreateLedgerHeader(generation));
                    stream.Write(header, 0, header.Length);
                    foreach (var entry in GetCommittedEntriesInReplayOrder())
                    {
                        var line = SerializeLine(CreateLedgerEntry(entry.Key, entry.Value,
                            EnsureUtc(clock.UtcNow), "Committed", generation));
                        stream.Write(line, 0, line.Length);
                    }
                    foreach (var batchId in deletionTombstones.OrderBy(item => item))
                    {
                        string originalHash;
                        // Every tombstone must have a hash. If one does not, the rewrite throws,
                        // the temporary is deleted and the old ledger stays in place.
                        if (!committedHashes.TryGetValue(batchId, out originalHash))
                            throw new InvalidDataException(
                                "A USB audit deletion tombstone has no committed batch hash: "
                                + batchId + ".");
                        var line = SerializeLine(CreateLedgerEntry(batchId, originalHash,
                            EnsureUtc(clock.UtcNow), "Deleted", generation));
                        stream.Write(line, 0, line.Length);
                    }
                    stream.Flush(true);
                }
                if (File.Exists(destination)) ValidateManagedFile(destination);
                ReplaceFile(temporary, destination);
                ledgerGeneration = generation;
                UpdateLedgerFileObservation();
                // Rebuilds the queue from the dictionary, dropping IDs that pruning or compaction
                // already removed.
                NormalizeCommittedOrder();
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// Follows the queue order, skipping repeated IDs and IDs no longer in the dictionary.
        /// Dictionary entries absent from the queue are appended afterwards, sorted by ID.
        /// </summary>
        private IList<KeyValuePair<Guid, string>> GetCommittedEntriesInReplayOrder()
        {
            var result = new List<KeyValuePair<Guid, string>>();
            var seen = new HashSet<Guid>();
            foreach (var batchId in committedOrder)
            {
                string originalHash;
                if (seen.Add(batchId) && committedHashes.TryGetValue(batchId, out originalHash))
                    result.Add(new KeyValuePair<Guid, string>(batchId, originalHash));
            }
            // Preserve any unqueued recovered in-memory evidence deterministically
            // if an older build or test helper adds committedHashes directly.
            foreach (var pair in committedHashes.OrderBy(item => item.Key))
                if (seen.Add(pair.Key)) result.Add(pair);
            return result;
        }

        private void NormalizeCommittedOrder()
        {
            var normalized = GetCommittedEntriesInReplayOrder()
                .Select(item => item.Key).ToArray();
            committedOrder.Clear();
            foreach (var batchId in normalized) committedOrder.Enqueue(batchId);
        }

        /// <summary>
        /// Requires a loaded or freshly written generation, and throws otherwise.
        /// </summary>
        private AuditBatchLedgerEntry CreateLedgerEntry(Guid batchId, string originalHash,
            DateTime recordedUtc, string entryKind)
        {
            if (string.IsNullOrWhiteSpace(ledgerGeneration)) throw new InvalidOperationException(
                "The USB audit batch ledger is not initialized.");
            return CreateLedgerEntry(batchId, originalHash, recordedUtc, entryKind, ledgerGeneration);
        }

        private static AuditBatchLedgerEntry CreateLedgerEntry(Guid batchId, string originalHash,
            DateTime recordedUtc, string entryKind, string generation)
        {
            return new AuditBatchLedgerEntry
            {
                SchemaVersion = 1, Generation = generation,
                EntryKind = entryKind, BatchId = batchId.ToString("D"),
                OriginalBatchHash = originalHash, RecordedUtc = EnsureUtc(recordedUtc)
            };
        }

        /// <summary>
        /// The header has an empty ID and hash and the minimum UTC time. Only its generation
        /// carries information.
        /// </summary>
        private static AuditBatchLedgerEntry CreateLedgerHeader(string generation)
        {
            return new AuditBatchLedgerEntry
            {
                SchemaVersion = 1, Generation = generation,
                EntryKind = "Header", BatchId = string.Empty,
                OriginalBatchHash = string.Empty,
                RecordedUtc = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc)
            };
        }

        /// <summary>
        /// With a 1,000,000-byte budget, 990,000 managed bytes and 20,000 needed, closed segments
        /// are deleted until no more than 980,000 remain. If no closed segment is left, the call
        /// throws before any data is written.
        /// </summary>
        private void EnsureCapacityFor(long additionalBytes)
        {
            if (additionalBytes < 0L) throw new ArgumentOutOfRangeException("additionalBytes");
            while (CalculateManagedBytes() + additionalBytes > totalBytes)
            {
                // The active data line and the ledger entry for a pending batch
                // are both required. Never delete the active segment or ledger
                // to make room; failing safely is preferable to losing the
                // recovery relationship between durable data and committed IDs.
                if (!DeleteOldestClosedSegment())
                    throw new InvalidOperationException(
                        "The USB audit retention limit cannot accept another batch without deleting the active segment or required metadata.");
            }
        }

        /// <summary>
        /// The index is rebuilt before measuring, because audit-index.json counts toward the
        /// budget. When no closed segment is left to delete, a RetentionLimitUnmet record is logged
        /// and the call throws.
        /// </summary>
        private void EnforceRetention()
        {
            RebuildIndex();
            while (CalculateManagedBytes() > totalBytes)
            {
                if (!DeleteOldestClosedSegment())
                {
                    AppendMaintenance(new AuditStoreMaintenanceRecord
                    {
                        Kind = AuditStoreMaintenanceKind.RetentionLimitUnmet,
                        RecordedUtc = EnsureUtc(clock.UtcNow),
                        Succeeded = false,
                        Diagnostic = "The USB audit retention limit cannot be met without deleting the active segment or required metadata."
                    });
                    throw new InvalidOperationException(
                        "The USB audit retention limit cannot be met without deleting the active segment or required metadata.");
                }
                RebuildIndex();
            }
        }

        /// <summary>
        /// Chooses the closed segment with the earliest first record time. Segments without
        /// timestamps sort last, and ties go to the lower sequence. Returns false when no closed
        /// segment exists.
        /// </summary>
        private bool DeleteOldestClosedSegment()
        {
            var candidate = GetClosedDataFiles()
                .Select(path => new { Path = path, Entry = CreateIndexEntry(path) })
                .OrderBy(item => item.Entry.FirstRecordUtc ?? DateTime.MaxValue)
                .ThenBy(item => item.Entry.Sequence)
                .Select(item => item.Path).FirstOrDefault();
            if (candidate == null) return false;
            var released = new FileInfo(candidate).Length;
            var transactionId = Guid.NewGuid().ToString("N");
            AppendMaintenance(new AuditStoreMaintenanceRecord
            {
                Kind = AuditStoreMaintenanceKind.AutomaticRetention,
                RecordedUtc = EnsureUtc(clock.UtcNow),
                TransactionId = transactionId,
                FileName = Path.GetFileName(candidate),
                Succeeded = false,
                Diagnostic = "Automatic deletion of the oldest closed USB audit segment started."
            });
            // Tombstoning before deletion leaves either data with tombstones or tombstones without
            // data after a crash, and recovery accepts both states.
            var affectedBatchIds = TombstoneSegment(candidate);
            File.Delete(candidate);
            closedIndexCache.Remove(candidate);
            CompactLedgerAfterDeletion(affectedBatchIds);
            AppendMaintenance(new AuditStoreMaintenanceRecord
            {
                Kind = AuditStoreMaintenanceKind.AutomaticRetention,
                RecordedUtc = EnsureUtc(clock.UtcNow),
                TransactionId = transactionId,
                FileName = Path.GetFileName(candidate),
                ReleasedBytes = released,
                Succeeded = true,
                Diagnostic = "The oldest closed USB audit segment was deleted automatically."
            });
            return true;
        }

        /// <summary>
        /// Returns every ID in the segment in file order, after one flush of tombstones for the IDs
        /// the ledger still tracks.
        /// </summary>
        private IList<Guid> TombstoneSegment(string path)
        {
            // Scheduled and automatic deletion can affect many historical
            // batches. Recovery removes the whole segment after this one durable
            // tombstone append; rebuilding and atomically replacing the complete
            // window per segment made lock time proportional to history size.
            var affectedBatchIds = new List<Guid>();
            var deletedCandidates = new List<KeyValuePair<Guid, string>>();
            foreach (var line in ReadLines(path))
            {
                var envelope = Deserialize<AuditBatchEnvelope>(line);
                ValidateEnvelope(envelope);
                var batchId = Guid.Parse(envelope.BatchId);
                affectedBatchIds.Add(batchId);
                deletedCandidates.Add(new KeyValuePair<Guid, string>(batchId,
                    envelope.OriginalBatchHash));
            }
            AppendDeletionLedgerBatch(deletedCandidates);
            InjectFault(AuditStoreFaultPoint.DuringDeletionAfterTombstone);
            return affectedBatchIds;
        }

        /// <summary>
        /// Keeps events and gaps outside the range and drops envelopes that become empty. Surviving
        /// envelopes keep OriginalBatchHash but get a new ContentHash, so ValidateEnvelope still
        /// accepts them. Returns the number of events and gaps removed.
        /// </summary>
        private long RewriteForDeletion(string path, AuditDateRange range,
            out IList<Guid> confirmedAbsentBatchIds)
        {
            var temporary = Path.Combine(root, "delete-" + Guid.NewGuid().ToString("N") + ".json.tmp");
            long removed = 0L;
            var wroteAny = false;
            // These IDs are removed from the ledger only after the replacement
            // segment is durable and any exact tombstone over them is destroyed.
            var affectedBatchIds = new List<Guid>();
            var deletedCandidates = new List<KeyValuePair<Guid, string>>();
            confirmedAbsentBatchIds = affectedBatchIds;
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    foreach (var line in ReadLines(path))
                    {
                        var envelope = Deserialize<AuditBatchEnvelope>(line);
                        ValidateEnvelope(envelope);
                        var originalEventCount = (envelope.Events ?? new UsbAuditEvent[0]).Length;
                        var originalGapCount = (envelope.Gaps ?? new StoredAuditGap[0]).Length;
                        var events = (envelope.Events ?? new UsbAuditEvent[0])
                            .Where(item => !EventMatches(item, range)).ToArray();
                        var gaps = (envelope.Gaps ?? new StoredAuditGap[0])
                            .Where(item => !GapMatches(item, envelope.StoredUtc, range)).ToArray();
                        removed += originalEventCount - events.Length;
                        removed += originalGapCount - gaps.Length;
                        // An envelope with three events, two of them in range, adds 2 to removed
                        // and is rewritten with one event. An envelope with no survivors becomes a
                        // tombstone candidate instead.
                        if (events.Length == 0 && gaps.Length == 0)
                        {
                            var batchId = Guid.Parse(envelope.BatchId);
                            affectedBatchIds.Add(batchId);
                            deletedCandidates.Add(new KeyValuePair<Guid, string>(batchId,
                                envelope.OriginalBatchHash));
                            continue;
                        }
                        envelope.Events = events;
                        envelope.Gaps = gaps;
                        envelope.ContentHash = ComputeContentHash(envelope);
                        var bytes = SerializeLine(envelope);
                        stream.Write(bytes, 0, bytes.Length);
                        wroteAny = true;
                    }
                    stream.Flush(true);
                }
                // Tombstones are written after the replacement content has been flushed and before
                // the original segment is replaced or deleted.
                AppendDeletionLedgerBatch(deletedCandidates);
                // When nothing survives, both the original segment and the temporary are deleted.
                if (!wroteAny)
                {
                    File.Delete(path);
                    File.Delete(temporary);
                    closedIndexCache.Remove(path);
                }
                else
                {
                    ReplaceFile(temporary, path);
                    closedIndexCache.Remove(path);
                }
                return removed;
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// A default FirstOccurrenceUtc falls back to TimestampUtc, and a default LastOccurrenceUtc
        /// falls back to the first occurrence.
        /// </summary>
        private static bool EventMatches(UsbAuditEvent item, AuditDateRange range)
        {
            var first = item.FirstOccurrenceUtc == default(DateTime)
                ? item.TimestampUtc : item.FirstOccurrenceUtc;
            var last = item.LastOccurrenceUtc == default(DateTime) ? first : item.LastOccurrenceUtc;
            return range.Intersects(EnsureUtc(first), EnsureUtc(last));
        }

        /// <summary>
        /// Both outputs stay null for an envelope with no events or gaps. Gaps without a complete
        /// range use the envelope's StoredUtc as a single point.
        /// </summary>
        private static void GetEnvelopeRange(AuditBatchEnvelope envelope,
            out DateTime? first, out DateTime? last)
        {
            first = null;
            last = null;
            foreach (var evidence in envelope.Events ?? new UsbAuditEvent[0])
            {
                var candidateFirst = evidence.FirstOccurrenceUtc == default(DateTime)
                    ? evidence.TimestampUtc : evidence.FirstOccurrenceUtc;
                var candidateLast = evidence.LastOccurrenceUtc == default(DateTime)
                    ? candidateFirst : evidence.LastOccurrenceUtc;
                IncludeRange(EnsureUtc(candidateFirst), EnsureUtc(candidateLast),
                    ref first, ref last);
            }
            foreach (var gap in envelope.Gaps ?? new StoredAuditGap[0])
            {
                var candidateFirst = gap.TimeRangeComplete ? gap.FirstAffectedUtc
                    : envelope.StoredUtc;
                var candidateLast = gap.TimeRangeComplete ? gap.LastAffectedUtc
                    : envelope.StoredUtc;
                IncludeRange(EnsureUtc(candidateFirst), EnsureUtc(candidateLast),
                    ref first, ref last);
            }
        }

        /// <summary>
        /// A reversed pair is swapped first, so the widened span stays ordered.
        /// </summary>
        private static void IncludeRange(DateTime candidateFirst, DateTime candidateLast,
            ref DateTime? first, ref DateTime? last)
        {
            if (candidateLast < candidateFirst)
            {
                var exchange = candidateFirst;
                candidateFirst = candidateLast;
                candidateLast = exchange;
            }
            first = !first.HasValue || candidateFirst < first.Value ? candidateFirst : first;
            last = !last.HasValue || candidateLast > last.Value ? candidateLast : last;
        }

        /// <summary>
        /// A gap with a complete range matches by its affected span, and any other gap matches by
        /// the envelope's StoredUtc.
        /// </summary>
        private static bool GapMatches(StoredAuditGap item, DateTime storedUtc, AuditDateRange range)
        {
            if (item.TimeRangeComplete)
                return range.Intersects(EnsureUtc(item.FirstAffectedUtc), EnsureUtc(item.LastAffectedUtc));
            var stored = EnsureUtc(storedUtc);
            return range.Intersects(stored, stored);
        }

        /// <summary>
        /// Covers all data files, including active ones. The index is written to a write-through
        /// temporary and then swapped into place. LastWriteUtcTicks has no DataMember attribute, so
        /// it is not written to the file.
        /// </summary>
        private void RebuildIndex()
        {
            var index = new AuditStoreIndex
            {
                SchemaVersion = 1,
                RebuiltUtc = EnsureUtc(clock.UtcNow),
                Segments = GetDataFiles().Select(CreateIndexEntry).ToArray()
            };
            var bytes = Serialize(index);
            var temporary = Path.Combine(root, "audit-index-" + Guid.NewGuid().ToString("N") + ".tmp");
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            // An existing index must still be a plain file inside the root before it is replaced.
            if (File.Exists(IndexPath)) ValidateManagedFile(IndexPath);
            ReplaceFile(temporary, IndexPath);
        }

        /// <summary>
        /// Uses one of three paths: a closed cache hit, the fast path for the live active file from
        /// memory, or a full read with validation. The full read refreshes the closed cache or the
        /// active mirror.
        /// </summary>
        private AuditStoreIndexEntry CreateIndexEntry(string path)
        {
            var active = path.EndsWith(".jsonl.tmp", StringComparison.OrdinalIgnoreCase);
            var info = new FileInfo(path);
            AuditStoreIndexEntry cached;
            if (!active && closedIndexCache.TryGetValue(path, out cached)
                && cached.Length == info.Length
                && cached.LastWriteUtcTicks == info.LastWriteTimeUtc.Ticks)
                return cached;
            if (active && string.Equals(path, activePath, StringComparison.OrdinalIgnoreCase)
                && activeFirstStoredUtc.HasValue && activeObservedLength == info.Length)
            {
                // The live writer keeps exact metadata in memory, so the active
                // segment is not re-read for every batch while its length is
                // unchanged since the last observation.
                return new AuditStoreIndexEntry
                {
                    FileName = Path.GetFileName(path),
                    Sequence = GetSequence(path),
                    IsActive = true,
                    Length = info.Length,
                    RecordCount = activeRecordCount,
                    MaximumLineBytes = activeMaximumLineBytes,
                    FirstRecordUtc = activeFirstStoredUtc,
                    LastRecordUtc = activeLastStoredUtc,
                    Sha256 = string.Empty,
                    LastWriteUtcTicks = info.LastWriteTimeUtc.Ticks
                };
            }
            DateTime? first = null, last = null;
            long records = 0L;
            var maxLine = 0;
            foreach (var line in ReadLines(path))
            {
                var envelope = Deserialize<AuditBatchEnvelope>(line);
                ValidateEnvelope(envelope);
                DateTime? localFirst, localLast;
                GetEnvelopeRange(envelope, out localFirst, out localLast);
                if (localFirst.HasValue) first = !first.HasValue || localFirst.Value < first.Value ? localFirst : first;
                if (localLast.HasValue) last = !last.HasValue || localLast.Value > last.Value ? localLast : last;
                records += (envelope.Events ?? new UsbAuditEvent[0]).Length
                    + (envelope.Gaps ?? new StoredAuditGap[0]).Length;
                // The extra byte accounts for the newline that ReadLines removes.
                maxLine = Math.Max(maxLine, StrictUtf8.GetByteCount(line) + 1);
            }
            var entry = new AuditStoreIndexEntry
            {
                FileName = Path.GetFileName(path),
                Sequence = GetSequence(path),
                IsActive = active,
                Length = info.Length,
                RecordCount = records,
                MaximumLineBytes = maxLine,
                FirstRecordUtc = first,
                LastRecordUtc = last,
                // Retention previews must use the same complete-file digest
                // primitive, not a length+timestamp proxy. Active segments keep
                // the older fast path because they change during normal append.
                Sha256 = active ? string.Empty : Sha256File(path),
                LastWriteUtcTicks = info.LastWriteTimeUtc.Ticks
            };
            // An active file other than activePath, for example one left by another process, is
            // neither cached nor mirrored.
            if (active && string.Equals(path, activePath, StringComparison.OrdinalIgnoreCase))
            {
                activeRecordCount = records;
                activeMaximumLineBytes = maxLine;
                activeFirstStoredUtc = first;
                activeLastStoredUtc = last;
                activeObservedLength = info.Length;
            }
            else if (!active)
            {
                closedIndexCache[path] = entry;
            }
            return entry;
        }

        private AuditSegmentSnapshot CreateSegmentSnapshot(string path)
        {
            var entry = CreateIndexEntry(path);
            return new AuditSegmentSnapshot
            {
                FileName = entry.FileName,
                Sequence = entry.Sequence,
                IsActive = entry.IsActive,
                Length = entry.Length,
                RecordCount = entry.RecordCount,
                MaximumLineBytes = entry.MaximumLineBytes,
                Sha256 = entry.Sha256
            };
        }

        /// <summary>
        /// Relies on the active metadata matching the file that was just renamed, and hashes the
        /// whole file.
        /// </summary>
        private AuditStoreIndexEntry CreateClosedEntryFromActive(string path)
        {
            return new AuditStoreIndexEntry
            {
                FileName = Path.GetFileName(path),
                Sequence = GetSequence(path),
                IsActive = false,
                Length = new FileInfo(path).Length,
                RecordCount = activeRecordCount,
                MaximumLineBytes = activeMaximumLineBytes,
                FirstRecordUtc = activeFirstStoredUtc,
                LastRecordUtc = activeLastStoredUtc,
                Sha256 = Sha256File(path),
                LastWriteUtcTicks = new FileInfo(path).LastWriteTimeUtc.Ticks
            };
        }

        /// <summary>
        /// Widens the first and last record times and adds this envelope's events and gaps to the
        /// active metadata.
        /// </summary>
        private void UpdateActiveMetadata(AuditBatchEnvelope envelope, int lineBytes)
        {
            DateTime? first, last;
            GetEnvelopeRange(envelope, out first, out last);
            activeRecordCount += (envelope.Events ?? new UsbAuditEvent[0]).Length
                + (envelope.Gaps ?? new StoredAuditGap[0]).Length;
            activeMaximumLineBytes = Math.Max(activeMaximumLineBytes, lineBytes);
            if (first.HasValue)
                activeFirstStoredUtc = !activeFirstStoredUtc.HasValue || first.Value < activeFirstStoredUtc.Value
                    ? first : activeFirstStoredUtc;
            if (last.HasValue)
                activeLastStoredUtc = !activeLastStoredUtc.HasValue || last.Value > activeLastStoredUtc.Value
                    ? last : activeLastStoredUtc;
            // The length is captured after the append, so CreateIndexEntry can use its in-memory
            // fast path.
            activeObservedLength = new FileInfo(activePath).Length;
        }

        /// <summary>
        /// -1 can never equal a real file length, so the next check always rescans the file.
        /// </summary>
        private void ResetActiveMetadata()
        {
            activeRecordCount = 0L;
            activeMaximumLineBytes = 0;
            activeFirstStoredUtc = null;
            activeLastStoredUtc = null;
            activeObservedLength = -1L;
        }

        /// <summary>
        /// Adopts the newest active file when none is tracked or the tracked one vanished. Rescans
        /// when the file's length differs from the observed length, which happens for example after
        /// another process appended to it.
        /// </summary>
        private void SynchronizeActiveSegment()
        {
            nextSequence = Math.Max(nextSequence,
                GetDataFiles().Select(GetSequence).DefaultIfEmpty(0L).Max() + 1L);
            if (string.IsNullOrWhiteSpace(activePath) || !File.Exists(activePath))
            {
                activePath = Directory.GetFiles(root, "active-*.jsonl.tmp")
                    .OrderBy(GetSequence).LastOrDefault();
                ResetActiveMetadata();
            }
            if (string.IsNullOrWhiteSpace(activePath)) return;
            if (new FileInfo(activePath).Length != activeObservedLength)
            {
                ResetActiveMetadata();
                CreateIndexEntry(activePath);
            }
        }

        /// <summary>
        /// Closed segments plus active files, each checked and returned as a full path, ordered by
        /// sequence.
        /// </summary>
        private IEnumerable<string> GetDataFiles()
        {
            return GetClosedDataFiles()
                .Concat(Directory.GetFiles(root, "active-*.jsonl.tmp"))
                .Select(ValidateManagedFile)
                .OrderBy(GetSequence)
                .ToArray();
        }

        /// <summary>
        /// The ledger name also matches "audit-*.jsonl", so it is excluded by name.
        /// </summary>
        private IEnumerable<string> GetClosedDataFiles()
        {
            return Directory.GetFiles(root, "audit-*.jsonl")
                .Where(path => !string.Equals(Path.GetFileName(path), LedgerFileName,
                    StringComparison.OrdinalIgnoreCase))
                .Select(ValidateManagedFile)
                .OrderBy(GetSequence)
                .ToArray();
        }

        /// <summary>
        /// Selected by name prefix, so pending markers, deletion and ledger temporaries, the ledger
        /// and the index all count toward the budget.
        /// </summary>
        private long CalculateManagedBytes()
        {
            return Directory.GetFiles(root).Where(IsManagedFile).Select(ValidateManagedFile)
                .Sum(path => new FileInfo(path).Length);
        }

        /// <summary>
        /// The file must sit directly in the root, must exist, and must be neither a reparse point
        /// nor a directory. Returns its full path.
        /// </summary>
        private string ValidateManagedFile(string path)
        {
            var full = Path.GetFullPath(path);
            if (!string.Equals(Path.GetDirectoryName(full), root, StringComparison.OrdinalIgnoreCase)
                || !File.Exists(full))
                throw new SecurityException("A USB audit storage file escaped or disappeared from the protected directory: "
                    + Path.GetFileName(path) + ".");
            var attributes = File.GetAttributes(full);
            if ((attributes & FileAttributes.ReparsePoint) != 0 || (attributes & FileAttributes.Directory) != 0)
                throw new SecurityException("A USB audit storage file is a reparse point or directory: "
                    + Path.GetFileName(path) + ".");
            return full;
        }

        private long CalculateDataBytes()
        {
            return GetDataFiles().Sum(path => new FileInfo(path).Length);
        }

        private static bool IsManagedFile(string path)
        {
            var name = Path.GetFileName(path);
            return name.StartsWith("audit-", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("active-", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("pending-", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("delete-", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("ledger-", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A file ending in "...}\n" followed by a partial record is cut back to just after that
        /// newline, and the number of bytes cut is returned. A file with no newline at all is
        /// truncated to zero.
        /// </summary>
        private static long TruncateIncompleteTail(string path)
        {
            if (!File.Exists(path)) return 0L;
            using (var stream = new FileStream(path, FileMode.Open,
                FileAccess.ReadWrite, FileShare.Read))
            {
                var originalLength = stream.Length;
                if (originalLength == 0L) return 0L;
                stream.Seek(-1L, SeekOrigin.End);
                if (stream.ReadByte() == '\n') return 0L;
                var buffer = new byte[64 * 1024];
                var end = originalLength;
                long safeLength = 0L;
                var found = false;
                while (end > 0L && !found)
                {
                    var read = (int)Math.Min(buffer.Length, end);
                    var start = end - read;
                    stream.Seek(start, SeekOrigin.Begin);
                    var offset = 0;
                    while (offset < read)
                    {
                        var actual = stream.Read(buffer, offset, read - offset);
                        if (actual == 0) throw new EndOfStreamException(
                            "The USB audit tail changed while recovery was reading it.");
                        offset += actual;
                    }
                    // Scans the chunk backwards, so the first newline found is the last one in the
                    // file.
                    for (var index = offset - 1; index >= 0; --index)
                    {
                        if (buffer[index] == '\n')
                        {
                            safeLength = start + index + 1L;
                            found = true;
                            break;
                        }
                    }
                    end = start;
                }
                stream.SetLength(safeLength);
                stream.Flush(true);
                return originalLength - safeLength;
            }
        }

        /// <summary>
        /// After the tail cut, lines are validated in order. The first invalid line and everything
        /// after it are removed, and safeBytes counts each valid line plus its newline.
        /// </summary>
        private long RepairActiveTail(string path)
        {
            var removed = TruncateIncompleteTail(path);
            var safeBytes = 0L;
            var invalid = false;
            foreach (var line in ReadLines(path))
            {
                try
                {
                    var envelope = Deserialize<AuditBatchEnvelope>(line);
                    ValidateEnvelope(envelope);
                    safeBytes += StrictUtf8.GetByteCount(line) + 1L;
                }
                catch (Exception exception)
                {
                    if (IsFatal(exception)) throw;
                    invalid = true;
                    break;
                }
            }
            if (invalid) removed += TruncateTo(path, safeBytes);
            return removed;
        }

        /// <summary>
        /// Checks structure only, without comparing generations. A maintenance record is written
        /// only when an invalid line is cut, not for a torn tail alone.
        /// </summary>
        private void RepairLedgerTail(string path)
        {
            TruncateIncompleteTail(path);
            var safeBytes = 0L;
            var invalid = false;
            foreach (var line in ReadLines(path))
            {
                try
                {
                    var entry = Deserialize<AuditBatchLedgerEntry>(line);
                    if (entry != null && string.Equals(entry.EntryKind,
                        "Header", StringComparison.Ordinal))
                    {
                        ValidateLedgerHeader(entry);
                    }
                    else
                    {
                        Guid batchId;
                        if (entry == null || entry.SchemaVersion != 1
                            || !Guid.TryParse(entry.BatchId, out batchId)
                            || !IsSha256(entry.OriginalBatchHash)
                            || string.IsNullOrWhiteSpace(entry.Generation)
                            || (!string.Equals(entry.EntryKind, "Committed", StringComparison.Ordinal)
                                && !string.Equals(entry.EntryKind, "Deleted", StringComparison.Ordinal)))
                            throw new InvalidDataException("The USB audit ledger tail is invalid.");
                    }
                    safeBytes += StrictUtf8.GetByteCount(line) + 1L;
                }
                catch (Exception exception)
                {
                    if (IsFatal(exception)) throw;
                    invalid = true;
                    break;
                }
            }
            if (invalid)
            {
                var removed = TruncateTo(path, safeBytes);
                AppendMaintenance(new AuditStoreMaintenanceRecord
                {
                    Kind = AuditStoreMaintenanceKind.Recovery,
                    RecordedUtc = EnsureUtc(clock.UtcNow),
                    FileName = LedgerFileName,
                    ReleasedBytes = removed,
                    Succeeded = true,
                    Diagnostic = "An invalid USB audit ledger tail was removed during recovery."
                });
            }
        }

        /// <summary>
        /// Throws if the boundary is negative or past the end of the file. Otherwise truncates,
        /// flushes and returns the number of bytes removed.
        /// </summary>
        private static long TruncateTo(string path, long safeLength)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                var originalLength = stream.Length;
                if (safeLength < 0L || safeLength > originalLength)
                    throw new InvalidDataException("The USB audit recovery truncation boundary is invalid.");
                stream.SetLength(safeLength);
                stream.Flush(true);
                return originalLength - safeLength;
            }
        }

        /// <summary>
        /// Lazy iterator over newline-separated records. Blank lines are skipped, a final line
        /// without a newline is still returned, and the file stays open for readers and writers
        /// while it is read.
        /// </summary>
        private static IEnumerable<string> ReadLines(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite))
            using (var line = new MemoryStream())
            {
                var buffer = new byte[4096];
                int read, lineNumber = 1;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (var index = 0; index < read; index++)
                    {
                        var value = buffer[index];
                        if (value == (byte)'\n')
                        {
                            var text = DecodeLine(line, path, lineNumber);
                            line.SetLength(0L);
                            lineNumber++;
                            if (!string.IsNullOrWhiteSpace(text)) yield return text;
                            continue;
                        }
                        // The limit is checked before the byte is stored, so the first byte past
                        // MaximumLineBytes throws.
                        if (line.Length >= MaximumLineBytes)
                            throw new InvalidDataException(string.Format(CultureInfo.InvariantCulture,
                                "USB audit file {0} line {1} exceeds the {2}-byte safe record limit.",
                                Path.GetFileName(path), lineNumber, MaximumLineBytes));
                        line.WriteByte(value);
                    }
                }
                if (line.Length > 0L)
                {
                    var text = DecodeLine(line, path, lineNumber);
                    if (!string.IsNullOrWhiteSpace(text)) yield return text;
                }
            }
        }

        private static string DecodeLine(MemoryStream line, string path, int lineNumber)
        {
            var bytes = line.ToArray();
            var length = bytes.Length;
            // One trailing carriage return is dropped, so lines ending in CRLF decode the same as
            // lines ending in LF.
            if (length > 0 && bytes[length - 1] == (byte)'\r') --length;
            try { return StrictUtf8.GetString(bytes, 0, length); }
            catch (DecoderFallbackException exception)
            {
                throw new InvalidDataException(string.Format(CultureInfo.InvariantCulture,
                    "USB audit file {0} line {1} contains invalid UTF-8.",
                    Path.GetFileName(path), lineNumber), exception);
            }
        }

        /// <summary>
        /// OpenOrCreate makes the first append create the file. Write-through combined with
        /// Flush(true) makes the bytes durable before the method returns.
        /// </summary>
        private static void AppendDurable(string path, byte[] bytes)
        {
            using (var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write,
                FileShare.Read, 4096, FileOptions.WriteThrough))
            {
                stream.Seek(0L, SeekOrigin.End);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
        }

        /// <summary>
        /// With an injector present, half of the line is flushed before the fault point. This lets
        /// a test leave a torn line for recovery to cut.
        /// </summary>
        private void AppendBatchDurable(string path, byte[] bytes)
        {
            if (faultInjector == null || bytes.Length < 2)
            {
                AppendDurable(path, bytes);
                return;
            }
            using (var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write,
                FileShare.Read, 4096, FileOptions.WriteThrough))
            {
                stream.Seek(0L, SeekOrigin.End);
                var midpoint = bytes.Length / 2;
                stream.Write(bytes, 0, midpoint);
                stream.Flush(true);
                InjectFault(AuditStoreFaultPoint.DuringDataAppendAfterPartialWrite);
                stream.Write(bytes, midpoint, bytes.Length - midpoint);
                stream.Flush(true);
            }
        }

        /// <summary>
        /// Uses File.Replace when the destination exists, otherwise a plain rename.
        /// </summary>
        private static void ReplaceFile(string temporary, string destination)
        {
            if (File.Exists(destination)) File.Replace(temporary, destination, null);
            else File.Move(temporary, destination);
        }

        private void ValidateRuntimeRoot()
        {
            EnsureSafeRoot(false);
            rootGuard.ValidateExisting(root);
        }

        /// <summary>
        /// Rejects UNC, long-path and device prefixes. Then it walks every existing ancestor
        /// directory and throws if any of them is a reparse point.
        /// </summary>
        private void EnsureSafeRoot(bool createAllowed)
        {
            if (root.StartsWith(@"\\", StringComparison.Ordinal) ||
                root.StartsWith(@"\\?\", StringComparison.Ordinal) ||
                root.StartsWith(@"\\.\", StringComparison.Ordinal))
                throw new SecurityException("USB audit storage cannot use a network or device path.");
            if (!Directory.Exists(root))
            {
                if (!createAllowed)
                    throw new SecurityException("The protected USB audit storage directory disappeared while the service was running.");
                Directory.CreateDirectory(root);
            }
            for (var directory = new DirectoryInfo(root); directory != null && directory.Exists; directory = directory.Parent)
            {
                if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new SecurityException("USB audit storage cannot use a reparse-point directory.");
            }
        }

        private void AppendMaintenance(AuditStoreMaintenanceRecord record)
        {
            maintenanceLog.Append(record);
        }

        /// <summary>
        /// One data-segment line per batch. The member order fixes the order of JSON fields.
        /// </summary>
        [DataContract]
        private sealed class AuditBatchEnvelope
        {
            [DataMember(Order = 1)] internal int SchemaVersion;
            [DataMember(Order = 2)] internal string RecordKind;
            [DataMember(Order = 3)] internal string BatchId;
            [DataMember(Order = 4)] internal DateTime StoredUtc;
            [DataMember(Order = 5)] internal string OriginalBatchHash;
            [DataMember(Order = 6)] internal string ContentHash;
            [DataMember(Order = 7)] internal UsbAuditEvent[] Events;
            [DataMember(Order = 8)] internal StoredAuditGap[] Gaps;
        }

        /// <summary>
        /// Input to ComputeContentHash. It leaves out the stored time and the hashes, so only the
        /// batch content decides the hash.
        /// </summary>
        [DataContract]
        private sealed class AuditBatchHashContent
        {
            [DataMember(Order = 1)] internal int SchemaVersion;
            [DataMember(Order = 2)] internal string BatchId;
            [DataMember(Order = 3)] internal UsbAuditEvent[] Events;
            [DataMember(Order = 4)] internal StoredAuditGap[] Gaps;
        }

        /// <summary>
        /// Field-by-field copy of a gap record stored inside an envelope. TimeRangeComplete decides
        /// whether the affected times are used for range matching.
        /// </summary>
        [DataContract]
        private sealed class StoredAuditGap
        {
            [DataMember(Order = 1)] internal long MergedSuccessfulReads;
            [DataMember(Order = 2)] internal long DroppedSuccessfulReads;
            [DataMember(Order = 3)] internal long DroppedPriorityEvents;
            [DataMember(Order = 4)] internal long ContentionRejectedEvents;
            [DataMember(Order = 5)] internal long CountOverflowEvents;
            [DataMember(Order = 6)] internal long DroppedOversizedEvents;
            [DataMember(Order = 7)] internal long DroppedMemoryBudgetEvents;
            [DataMember(Order = 8)] internal long DroppedBytes;
            [DataMember(Order = 9)] internal long Sequence;
            [DataMember(Order = 10)] internal bool IsCumulative;
            [DataMember(Order = 11)] internal bool TimeRangeComplete;
            [DataMember(Order = 12)] internal bool PeakComplete;
            [DataMember(Order = 13)] internal DateTime FirstAffectedUtc;
            [DataMember(Order = 14)] internal DateTime LastAffectedUtc;
            [DataMember(Order = 15)] internal int PeakBufferedCount;
            [DataMember(Order = 16)] internal bool HardLimitReached;

            internal static StoredAuditGap From(AuditGapRecord source)
            {
                return new StoredAuditGap
                {
                    MergedSuccessfulReads = source.MergedSuccessfulReads,
                    DroppedSuccessfulReads = source.DroppedSuccessfulReads,
                    DroppedPriorityEvents = source.DroppedPriorityEvents,
                    ContentionRejectedEvents = source.ContentionRejectedEvents,
                    CountOverflowEvents = source.CountOverflowEvents,
                    DroppedOversizedEvents = source.DroppedOversizedEvents,
                    DroppedMemoryBudgetEvents = source.DroppedMemoryBudgetEvents,
                    DroppedBytes = source.DroppedBytes,
                    Sequence = source.Sequence,
                    IsCumulative = source.IsCumulative,
                    TimeRangeComplete = source.TimeRangeComplete,
                    PeakComplete = source.PeakComplete,
                    FirstAffectedUtc = source.FirstAffectedUtc,
                    LastAffectedUtc = source.LastAffectedUtc,
                    PeakBufferedCount = source.PeakBufferedCount,
                    HardLimitReached = source.HardLimitReached
                };
            }
        }

        /// <summary>
        /// Used for the header line and for "Committed" and "Deleted" entries. The Generation field
        /// ties each entry to its header.
        /// </summary>
        [DataContract]
        private sealed class AuditBatchLedgerEntry
        {
            [DataMember(Order = 1)] internal int SchemaVersion;
            [DataMember(Order = 2)] internal string Generation;
            [DataMember(Order = 3)] internal string EntryKind;
            [DataMember(Order = 4)] internal string BatchId;
            [DataMember(Order = 5)] internal string OriginalBatchHash;
            [DataMember(Order = 6)] internal DateTime RecordedUtc;
        }

        /// <summary>
        /// Contents of pending-&lt;id&gt;.json.txn, which records the batch ID and hash before any
        /// data is appended.
        /// </summary>
        [DataContract]
        private sealed class AuditPendingBatchTransaction
        {
            [DataMember(Order = 1)] internal int SchemaVersion;
            [DataMember(Order = 2)] internal string BatchId;
            [DataMember(Order = 3)] internal string OriginalBatchHash;
            [DataMember(Order = 4)] internal DateTime PreparedUtc;
        }

        [DataContract]
        private sealed class AuditStoreIndex
        {
            [DataMember(Order = 1)] internal int SchemaVersion;
            [DataMember(Order = 2)] internal DateTime RebuiltUtc;
            [DataMember(Order = 3)] internal AuditStoreIndexEntry[] Segments;
        }

        /// <summary>
        /// LastWriteUtcTicks has no DataMember attribute, so it exists only in memory, where it
        /// validates cache hits.
        /// </summary>
        [DataContract]
        private sealed class AuditStoreIndexEntry
        {
            [DataMember(Order = 1)] internal string FileName;
            [DataMember(Order = 2)] internal long Sequence;
            [DataMember(Order = 3)] internal bool IsActive;
            [DataMember(Order = 4)] internal long Length;
            [DataMember(Order = 5)] internal long RecordCount;
            [DataMember(Order = 6)] internal int MaximumLineBytes;
            [DataMember(Order = 7)] internal DateTime? FirstRecordUtc;
            [DataMember(Order = 8)] internal DateTime? LastRecordUtc;
            [DataMember(Order = 9)] internal string Sha256;
            internal long LastWriteUtcTicks;
        }

        /// <summary>
        /// Appends a single newline byte and rejects records that would exceed MaximumLineBytes
        /// including that byte.
        /// </summary>
        private static byte[] SerializeLine<T>(T value)
        {
            var bytes = Serialize(value);
            if (bytes.Length + 1 > MaximumLineBytes)
                throw new InvalidOperationException("USB audit JSON record exceeds the safe line limit.");
            var line = new byte[bytes.Length + 1];
            Buffer.BlockCopy(bytes, 0, line, 0, bytes.Length);
            line[line.Length - 1] = (byte)'\n';
            return line;
        }

        /// <summary>
        /// Writes compact JSON, so each record fits on one line.
        /// </summary>
        internal static byte[] Serialize<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                serializer.WriteObject(stream, value);
                return stream.ToArray();
            }
        }

        internal static T Deserialize<T>(string json)
        {
            using (var stream = new MemoryStream(StrictUtf8.GetBytes(json), false))
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                return (T)serializer.ReadObject(stream);
            }
        }

        /// <summary>
        /// Returns 64 lowercase hex characters, the exact form that IsSha256 accepts.
        /// </summary>
        internal static string Sha256(byte[] bytes)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(bytes).Select(value => value.ToString("x2", CultureInfo.InvariantCulture)));
        }

        private static string Sha256Text(string value)
        {
            return Sha256(StrictUtf8.GetBytes(value ?? string.Empty));
        }

        private static string Sha256File(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite))
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(stream)
                    .Select(value => value.ToString("x2", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Accepts lowercase hex only, so an uppercase digest is rejected.
        /// </summary>
        internal static bool IsSha256(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length != 64) return false;
            return value.All(character => (character >= '0' && character <= '9')
                || (character >= 'a' && character <= 'f'));
        }

        /// <summary>
        /// "active-000000000007.jsonl.tmp" yields 7, and so does an "audit-" name ending in
        /// "-000000000007.jsonl". NumberStyles.None accepts digits only, with no sign or spaces.
        /// </summary>
        internal static long GetSequence(string path)
        {
            var name = Path.GetFileName(path);
            var baseName = name.EndsWith(".jsonl.tmp", StringComparison.OrdinalIgnoreCase)
                ? name.Substring(0, name.Length - ".jsonl.tmp".Length)
                : Path.GetFileNameWithoutExtension(name);
            var separator = baseName.LastIndexOf('-');
            long value;
            if (separator < 0 || !long.TryParse(baseName.Substring(separator + 1),
                NumberStyles.None, CultureInfo.InvariantCulture, out value))
                throw new InvalidDataException("USB audit segment name has an invalid sequence.");
            return value;
        }

        /// <summary>
        /// Unspecified times are relabelled as UTC without shifting, and local times are converted
        /// to UTC.
        /// </summary>
        internal static DateTime EnsureUtc(DateTime value)
        {
            if (value.Kind == DateTimeKind.Utc) return value;
            if (value.Kind == DateTimeKind.Unspecified) return DateTime.SpecifyKind(value, DateTimeKind.Utc);
            return value.ToUniversalTime();
        }

        private static bool IsFatal(Exception exception)
        {
            return exception is OutOfMemoryException || exception is StackOverflowException
                || exception is ThreadAbortException || exception is AccessViolationException;
        }

        private void ThrowIfDisposed()
        {
            if (disposed) throw new ObjectDisposedException("SegmentedAuditLogStore");
        }

        private void InjectFault(AuditStoreFaultPoint point)
        {
            var injector = faultInjector;
            if (injector != null) injector(point);
        }

        /// <summary>
        /// Waits up to 15 seconds. An abandoned mutex still grants ownership and flags recovery.
        /// The method never returns false, so callers always release.
        /// </summary>
        private bool AcquireStorageMutex()
        {
            try
            {
                if (!storageMutex.WaitOne(TimeSpan.FromSeconds(15)))
                    throw new TimeoutException("USB audit storage lock timed out after 15 seconds.");
                return true;
            }
            catch (AbandonedMutexException)
            {
                Interlocked.Exchange(ref storageRecoveryRequired, 1);
                return true;
            }
        }

        /// <summary>
        /// Also runs recovery whenever any pending marker exists, which is what an interrupted
        /// commit leaves behind.
        /// </summary>
        private void RecoverIfRequired()
        {
            var prior = Interlocked.Exchange(ref storageRecoveryRequired, 0) != 0;
            var pending = Directory.GetFiles(root, "pending-*.json.txn").Length > 0;
            if (prior || pending) Recover();
        }

        /// <summary>
        /// The canonical path is upper-cased, so differently cased spellings share one mutex. The
        /// first 32 hex digits of its hash form the suffix, and the Global prefix places the name
        /// in the machine-wide namespace.
        /// </summary>
        private static string GetStorageMutexName(string path)
        {
            var canonical = Path.GetFullPath(path).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
            var hash = Sha256(Encoding.Unicode.GetBytes(canonical));
            return @"Global\ExampleVendor_ExampleSuite_USBRO_AuditStore_" + hash.Substring(0, 32);
        }
    }
}
