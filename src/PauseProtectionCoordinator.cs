/*
 * Turns off software write protection for USB storage as one transaction and records what
 * happened. Pause first has the background service drain and hand back a lease, then takes the
 * global operation gate and snapshots both registry policies and the USB disks. It clears whatever
 * is set, re-reads everything, and only then saves the Paused intent, which is the commit point.
 * Each mutation it owns goes on a changed list, and any failure before commit undoes that list
 * newest first through the backend's compare-and-restore calls. Failures are collected on the
 * PauseResult rather than thrown, and the maintenance log gets one primary record plus numbered
 * correction records when a lease release fails afterwards.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Principal;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// All six collaborators are required and fixed at construction; per-transaction state lives
    /// only in locals of Pause, so an instance keeps no state between calls.
    /// </summary>
    internal sealed class PauseProtectionCoordinator : IProtectionPauseCoordinator
    {
        /// <summary>
        /// Global lock taken only after the service has drained; a null lease or one that is not
        /// Acquired aborts before any capture or change.
        /// </summary>
        private readonly IProtectionOperationGate operationGate;
        private readonly IProtectionReleaseBackend backend;
        private readonly IProtectionPauseServiceCoordinator service;
        private readonly IProtectionIntentStore intentStore;
        private readonly IPauseMaintenanceLog maintenanceLog;
        /// <summary>
        /// Supplies the UTC time for the snapshot capture, every diagnostic and every maintenance
        /// record timestamp.
        /// </summary>
        private readonly IClock clock;

        internal PauseProtectionCoordinator(
            IProtectionOperationGate operationGate,
            IProtectionReleaseBackend backend,
            IProtectionPauseServiceCoordinator service,
            IProtectionIntentStore intentStore,
            IPauseMaintenanceLog maintenanceLog,
            IClock clock)
        {
            if (operationGate == null) throw new ArgumentNullException("operationGate");
            if (backend == null) throw new ArgumentNullException("backend");
            if (service == null) throw new ArgumentNullException("service");
            if (intentStore == null) throw new ArgumentNullException("intentStore");
            if (maintenanceLog == null) throw new ArgumentNullException("maintenanceLog");
            if (clock == null) throw new ArgumentNullException("clock");
            this.operationGate = operationGate;
            this.backend = backend;
            this.service = service;
            this.intentStore = intentStore;
            this.maintenanceLog = maintenanceLog;
            this.clock = clock;
        }

        /// <summary>
        /// Step failures come back inside the result instead of being thrown; only
        /// OutOfMemoryException and StackOverflowException escape. The progress callback may be
        /// null.
        /// </summary>
        internal PauseResult Pause(Action<PauseProgress> progress)
        {
            // Starts NotCommitted, so any failure before the intent save counts as uncommitted and
            // gets rolled back.
            PauseResult result = new PauseResult { CommitStatus = PauseCommitStatus.NotCommitted };
            IProtectionOperationLease operation = null;
            IProtectionPauseServiceLease serviceLease = null;
            ProtectionReleaseSnapshot snapshot = null;
            // Holds only mutations this call owns, in the order they were made, so Rollback can
            // undo them newest first.
            List<ChangedItem> changed = new List<ChangedItem>();
            // One id per call: passed to the service drain and the snapshot capture, checked
            // against the snapshot, and written on every maintenance record.
            string transactionId = Guid.NewGuid().ToString("D");
            // These flags keep the primary record to a single write per call and tell the finally
            // block whether a correction record has a primary to refer to; lastMaintenanceSequence
            // is the number the next correction points back to.
            bool maintenanceAttempted = false;
            bool maintenanceSucceeded = false;
            int lastMaintenanceSequence = 0;
            bool wasPaused = false;
            bool serviceWasRunning = false;

            try
            {
                Report(progress, result, "drain", "正在通知后台服务暂停并排空自动保护。");
                try
                {
                    // The service is drained before the gate is taken; a null lease is handled
                    // like a failed drain.
                    serviceLease = service.PauseAndDrain(transactionId);
                    if (serviceLease == null) throw new InvalidOperationException("The service pause lease was not returned.");
                    serviceWasRunning = serviceLease.ServiceWasRunning;
                }
                catch (Exception exception)
                {
                    // Nothing has been changed yet, so the rollback in the catch runs over an
                    // empty list.
                    throw Step("TALRANO-PAUSE-SERVICE-DRAIN", "排空后台服务", "自动保护协调", "后台服务未能安全暂停并排空，未关闭写保护。", exception);
                }
                Report(progress, result, "acquire", "正在获取暂停保护操作锁。");
                operation = operationGate.TryAcquire();
                if (operation == null || !operation.Acquired)
                    throw Step("TALRANO-PAUSE-GATE-BUSY", "获取操作锁", "暂停保护", "无法获取全局操作锁，暂停保护未开始。", null);

                // A missing intent record counts as not paused; when already Paused, the save step
                // is skipped later, but the system state is still cleared and verified.
                ProtectionIntentState existingIntent = intentStore.Load();
                wasPaused = existingIntent != null && existingIntent.Intent == ProtectionIntent.Paused;
                result.AlreadyPaused = wasPaused;

                Report(progress, result, "capture", "正在捕获写保护原始状态。");
                try
                {
                    // The capture is validated at once, so a snapshot with a different transaction
                    // id, a non-UTC time, an unrestorable policy or a duplicate disk key fails
                    // here before any write.
                    snapshot = backend.CaptureOriginalState(transactionId, clock.UtcNow);
                    ValidateSnapshot(snapshot, transactionId);
                }
                catch (Exception exception)
                {
                    throw Step("TALRANO-PAUSE-SNAPSHOT", "捕获原始状态", "写保护快照", "无法完整捕获写保护原始状态，未执行任何释放操作。", exception);
                }

                Report(progress, result, "policy-official", "正在关闭正式可移动磁盘写保护策略。");
                // IsDisabled needs an existing DWORD 0, so an absent policy also goes through
                // ClearPolicy, and VerifyPolicy later accepts only an existing DWORD 0.
                if (!IsDisabled(snapshot.OfficialPolicy))
                {
                    ClearPolicy(PolicyKind.OfficialRemovableDisk, snapshot.OfficialPolicy, changed);
                }

                Report(progress, result, "policy-compatibility", "正在关闭兼容写保护策略。");
                if (!IsDisabled(snapshot.CompatibilityPolicy))
                {
                    ClearPolicy(PolicyKind.CompatibilityStorageDevice, snapshot.CompatibilityPolicy, changed);
                }

                // Only disks captured as read-only are written; every captured disk is still
                // re-read below.
                foreach (DiskReadOnlySnapshot disk in snapshot.Disks)
                {
                    Report(progress, result, "disk-clear", "正在关闭当前 USB 磁盘的软件只读属性。");
                    if (disk.WasReadOnly)
                    {
                        try
                        {
                            ProtectionMutationResult mutation = backend.SetDiskReadOnly(disk, disk.WasReadOnly, false);
                            TrackMutationOrThrow(mutation, ChangedItem.ForDisk(disk), changed, "TALRANO-PAUSE-DISK-CLEAR", "关闭磁盘只读", "USB 磁盘", "无法关闭某个 USB 磁盘的软件只读属性。");
                        }
                        catch (PauseStepException)
                        {
                            // Already a structured step failure from TrackMutationOrThrow;
                            // rethrown so the general catch below does not wrap it a second time.
                            throw;
                        }
                        catch (Exception exception)
                        {
                            throw Step("TALRANO-PAUSE-DISK-CLEAR", "关闭磁盘只读", "USB 磁盘", "无法关闭某个 USB 磁盘的软件只读属性。", exception);
                        }
                    }
                }

                Report(progress, result, "verify-policies", "正在重新读取并验证两类写保护策略。");
                // Each policy must read back as an existing DWORD 0 whether or not it was changed
                // here; the values read go into the result and the log.
                result.OfficialPolicyFinal = VerifyPolicy(PolicyKind.OfficialRemovableDisk);
                result.CompatibilityPolicyFinal = VerifyPolicy(PolicyKind.CompatibilityStorageDevice);

                Report(progress, result, "re-enumerate-disks", "正在重新枚举并核对当前 USB 磁盘集合。");
                // The disk set is compared with the snapshot both before and after the per-disk
                // reads, so a disk added, removed or swapped during verification fails the pause
                // and triggers rollback.
                ValidateCurrentDiskSet(snapshot);
                foreach (DiskReadOnlySnapshot disk in snapshot.Disks)
                {
                    Report(progress, result, "verify-disk", "正在重新读取并验证 USB 磁盘可写状态。");
                    bool readOnly;
                    try
                    {
                        readOnly = backend.IsDiskReadOnly(disk);
                    }
                    catch (Exception exception)
                    {
                        throw Step("TALRANO-PAUSE-DISK-VERIFY", "复检磁盘状态", "USB 磁盘", "无法确认 USB 磁盘身份或最终可写状态。", exception);
                    }
                    // A disk still read-only after a reported clear aborts the whole pause and
                    // rolls back every owned change.
                    if (readOnly)
                    {
                        throw Step("TALRANO-PAUSE-DISK-STILL-READONLY", "复检磁盘状态", "USB 磁盘", "USB 磁盘仍为只读；可能存在硬件写保护或非软件可控限制。", null);
                    }
                    result.Disks.Add(new PauseDiskResult(disk.StableDeviceKey, false));
                }
                ValidateCurrentDiskSet(snapshot);

                if (!wasPaused)
                {
                    Report(progress, result, "save-intent", "正在保存暂停保护意图。");
                    try
                    {
                        intentStore.Save(ProtectionIntent.Paused);
                    }
                    catch (Exception exception)
                    {
                        // This is still before the commit point, so the catch restores every owned
                        // change.
                        throw Step("TALRANO-PAUSE-INTENT-SAVE", "保存保护意图", "保护意图", "暂停保护意图保存失败，正在恢复本次系统变更。", exception);
                    }
                }

                // From here the pause counts as committed: later failures only downgrade the
                // status to CommittedWithReportFailure and never roll back.
                result.CommitStatus = PauseCommitStatus.Committed;
                Report(progress, result, "log", "正在写入暂停保护维护记录。");
                // Any failures at this point can only be progress-callback errors recorded by
                // Report, since step failures would have thrown; they still make the committed
                // result report a failure.
                if (result.Failures.Count > 0)
                {
                    result.CommitStatus = PauseCommitStatus.CommittedWithReportFailure;
                    result.Success = false;
                }
                try
                {
                    // Set before the write so that a failed primary write is not retried as a
                    // failure log by the catch blocks.
                    maintenanceAttempted = true;
                    AppendMaintenance(result, transactionId, snapshot, serviceWasRunning,
                        PauseMaintenanceRecordKind.Primary, 1, 0);
                    maintenanceSucceeded = true;
                    lastMaintenanceSequence = 1;
                }
                catch (Exception exception)
                {
                    maintenanceAttempted = true;
                    PauseFailure failure = CreateFailure("TALRANO-PAUSE-LOG-WRITE", "写入维护日志", "维护日志", "系统变更和暂停意图已提交，但维护日志写入失败。", exception);
                    result.Failures.Add(failure);
                    result.Success = false;
                    result.CommitStatus = PauseCommitStatus.CommittedWithReportFailure;
                }
                // The gate lease is released before the service is notified, then cleared so the
                // finally block's SafeDispose sees null and does not dispose it twice.
                bool operationReleaseFailed = SafeDispose(operation, result);
                operation = null;
                // A correction is written only when a primary record exists. Example: primary is
                // sequence 1, so the correction is sequence 2 pointing back to 1.
                if (operationReleaseFailed && maintenanceSucceeded)
                {
                    TryAppendCorrection(result, transactionId, snapshot, serviceWasRunning, ref lastMaintenanceSequence);
                }
                // If the gate lease could not be released, the service is not notified; the
                // service lease itself is still released in finally.
                if (!operationReleaseFailed)
                {
                    Report(progress, result, "reload-intent", "正在通知后台服务重新读取暂停保护状态。");
                    try
                    {
                        serviceLease.NotifyIntentChanged();
                    }
                    catch (Exception exception)
                    {
                        // Notify and recheck errors become warnings, not failures: the saved
                        // Paused intent stands and the status can stay Committed.
                        if (IsCritical(exception)) throw;
                        result.IntentReloadDeferred = true;
                        result.Warnings.Add(CreateFailure("TALRANO-INTENT-RELOAD-NOTIFY", "重新读取保护状态", "后台服务", "通知后台服务立即重读暂停状态失败；已保存的暂停设置保持有效，服务将在下一轮询时重新读取。", exception));
                    }
                    Report(progress, result, "recheck-intent", "正在复检后台服务观察到的暂停保护状态。");
                    try { serviceLease.RecheckStatus(); }
                    catch (Exception exception)
                    {
                        if (IsCritical(exception)) throw;
                        result.IntentReloadDeferred = true;
                        result.Warnings.Add(CreateFailure("TALRANO-INTENT-RELOAD-RECHECK", "复检保护状态", "后台服务", "后台服务状态复检失败；已保存的暂停设置保持有效，服务将在下一轮询时重新读取。", exception));
                    }
                }
                // Recomputed because progress, lease-release and correction errors may have added
                // failures after the earlier status checks.
                result.CommitStatus = result.Failures.Count == 0 ? PauseCommitStatus.Committed : PauseCommitStatus.CommittedWithReportFailure;
                result.Success = result.Failures.Count == 0;
                return result;
            }
            catch (PauseStepException exception)
            {
                result.Success = false;
                // The step that stopped the pause goes first, ahead of any progress failures
                // already recorded.
                result.Failures.Insert(0, exception.Failure);
                // A committed pause is never rolled back; only an uncommitted one restores the
                // changed list.
                if (result.Committed)
                {
                    result.CommitStatus = PauseCommitStatus.CommittedWithReportFailure;
                }
                else
                {
                    result.CommitStatus = PauseCommitStatus.NotCommitted;
                    Rollback(changed, result);
                }
                // When no primary record was attempted, a failure record takes sequence 1 so later
                // corrections can refer to it; the snapshot may still be null if capture failed.
                if (!maintenanceAttempted)
                {
                    maintenanceAttempted = true;
                    maintenanceSucceeded = TryAppendFailureLog(result, transactionId, snapshot, serviceWasRunning);
                    if (maintenanceSucceeded) lastMaintenanceSequence = 1;
                }
                return result;
            }
            catch (Exception exception)
            {
                // Critical errors propagate unchanged; the finally block still releases both
                // leases.
                if (IsCritical(exception)) throw;
                result.Success = false;
                result.Failures.Insert(0, CreateFailure("TALRANO-PAUSE-UNEXPECTED", "执行暂停保护", "暂停保护事务", result.Committed ? "暂停保护已提交，但后续报告遇到未预期错误。" : "暂停保护遇到未预期错误，正在恢复本次系统变更。", exception));
                if (result.Committed)
                {
                    result.CommitStatus = PauseCommitStatus.CommittedWithReportFailure;
                }
                else
                {
                    result.CommitStatus = PauseCommitStatus.NotCommitted;
                    Rollback(changed, result);
                }
                if (!maintenanceAttempted)
                {
                    maintenanceAttempted = true;
                    maintenanceSucceeded = TryAppendFailureLog(result, transactionId, snapshot, serviceWasRunning);
                    if (maintenanceSucceeded) lastMaintenanceSequence = 1;
                }
                return result;
            }
            finally
            {
                // On the success path operation is already null, so this only releases the gate
                // after an early exit.
                bool operationReleaseFailed = SafeDispose(operation, result);
                if (operationReleaseFailed && maintenanceSucceeded)
                {
                    TryAppendCorrection(result, transactionId, snapshot, serviceWasRunning, ref lastMaintenanceSequence);
                }
                // The service lease is released last on every path. A failure here appends another
                // correction one past the last record, for example sequence 3 correcting 2 when
                // the gate release already produced correction 2.
                if (SafeDispose(serviceLease, result) && maintenanceSucceeded)
                {
                    TryAppendCorrection(result, transactionId, snapshot, serviceWasRunning, ref lastMaintenanceSequence);
                }
            }
        }

        PauseResult IProtectionPauseCoordinator.Pause(Action<PauseProgress> progress) { return Pause(progress); }

        /// <summary>
        /// Asks the backend to turn the policy off against the captured original; any exception
        /// that is not already a step failure becomes a TALRANO-PAUSE-POLICY-CLEAR step failure.
        /// </summary>
        private void ClearPolicy(PolicyKind policy, RegistryDwordSnapshot original, List<ChangedItem> changed)
        {
            try
            {
                ProtectionMutationResult mutation = backend.SetWriteProtection(policy, original, false);
                TrackMutationOrThrow(mutation, ChangedItem.ForPolicy(policy, original), changed, "TALRANO-PAUSE-POLICY-CLEAR", "关闭写保护策略", PolicyName(policy), "无法关闭写保护策略。");
            }
            catch (PauseStepException)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw Step("TALRANO-PAUSE-POLICY-CLEAR", "关闭写保护策略", PolicyName(policy), "无法关闭写保护策略。", exception);
            }
        }

        /// <summary>
        /// Decides from the backend's ownership answer whether the change belongs to this
        /// transaction. ConfirmedOwned is kept for rollback, NoChangeNotOwned is ignored, and
        /// ExternalConflict aborts without recording. AttemptedUnconfirmed is recorded with a mark,
        /// then aborts with the backend's own failure. A null result or an unknown value also
        /// aborts.
        /// </summary>
        private void TrackMutationOrThrow(ProtectionMutationResult mutation, ChangedItem item, List<ChangedItem> changed, string code, string stage, string target, string reason)
        {
            if (mutation == null) throw Step(code, stage, target, reason, new InvalidOperationException("Protection mutation result was not returned."));
            switch (mutation.Ownership)
            {
                case ProtectionMutationOwnership.ConfirmedOwned:
                    changed.Add(item);
                    return;
                case ProtectionMutationOwnership.NoChangeNotOwned:
                    return;
                case ProtectionMutationOwnership.ExternalConflict:
                    throw Step(code, stage, target, reason, new InvalidOperationException("Protection state changed externally before mutation."));
                case ProtectionMutationOwnership.AttemptedUnconfirmed:
                    // Kept on the list so Rollback reports it for manual checking instead of
                    // restoring a change that may not have happened.
                    item.MarkAttemptedUnconfirmed();
                    changed.Add(item);
                    throw Step(code, stage, target, reason, mutation.Failure);
                default:
                    throw Step(code, stage, target, reason, new InvalidOperationException("Protection mutation ownership is invalid."));
            }
        }

        /// <summary>
        /// A read error, a missing value, a non-DWORD or any value other than 0 becomes a
        /// TALRANO-PAUSE-POLICY-VERIFY step failure.
        /// </summary>
        private RegistryDwordSnapshot VerifyPolicy(PolicyKind policy)
        {
            RegistryDwordSnapshot after;
            try
            {
                after = backend.ReadWriteProtection(policy);
            }
            catch (Exception exception)
            {
                throw Step("TALRANO-PAUSE-POLICY-VERIFY", "复检写保护策略", PolicyName(policy), "无法重新读取写保护策略。", exception);
            }
            if (after == null || !after.Exists || !after.IsDword || after.Value != 0)
            {
                throw Step("TALRANO-PAUSE-POLICY-VERIFY", "复检写保护策略", PolicyName(policy), "写保护策略复检未确认 DWORD 值为 0。", null);
            }
            return after;
        }

        /// <summary>
        /// The backend decides what counts as a changed disk set; any exception it throws is
        /// reported as a disk-set change and leads to rollback.
        /// </summary>
        private void ValidateCurrentDiskSet(ProtectionReleaseSnapshot snapshot)
        {
            try
            {
                backend.ValidateCurrentDiskSet(snapshot);
            }
            catch (Exception exception)
            {
                throw Step("TALRANO-PAUSE-DISK-VERIFY", "复检磁盘集合", "USB 磁盘", "暂停期间 USB 磁盘集合或身份发生变化，正在恢复本次系统变更。", exception);
            }
        }

        /// <summary>
        /// Walks the changed list newest first: with the official policy, the compatibility policy
        /// and disk A changed, disk A is restored first and the official policy last. Each item
        /// stands alone, so a conflict, a thrown restore or an unconfirmed item adds a failure and
        /// a rollback entry but does not stop the remaining items.
        /// </summary>
        private void Rollback(List<ChangedItem> changed, PauseResult result)
        {
            for (int index = changed.Count - 1; index >= 0; index--)
            {
                ChangedItem item = changed[index];
                if (item.AttemptedUnconfirmed)
                {
                    PauseFailure failure = CreateFailure("TALRANO-PAUSE-ROLLBACK-OWNERSHIP", "回滚暂停保护", item.Target, "本次变更是否成功无法确认；为避免覆盖外部状态，未执行自动回滚，需要人工检查。", null);
                    result.Failures.Add(failure);
                    result.Rollback.Add(new PauseRollbackResult(item.Target, RestoreOutcome.Conflict, failure));
                    continue;
                }
                try
                {
                    // Restores only if the current state is still what this pause left; a Conflict
                    // outcome means it changed externally, and the newer value is kept.
                    RestoreOutcome outcome = item.IsDisk
                        ? backend.RestoreDiskIfUnchanged(item.Disk, false)
                        : backend.RestorePolicyIfUnchanged(item.Policy, item.PolicySnapshot, false);
                    PauseFailure conflict = null;
                    if (outcome == RestoreOutcome.Conflict)
                    {
                        conflict = CreateFailure("TALRANO-PAUSE-ROLLBACK-CONFLICT",
                            "回滚暂停保护", item.Target,
                            "回滚时检测到外部并发修改，未覆盖外部新值。", null);
                        result.Failures.Add(conflict);
                    }
                    result.Rollback.Add(new PauseRollbackResult(item.Target, outcome, conflict));
                }
                catch (Exception exception)
                {
                    PauseFailure rollbackFailure = CreateFailure("TALRANO-PAUSE-ROLLBACK-FAILED",
                        "回滚暂停保护", item.Target, "本次变更回滚失败，需要人工检查。", exception);
                    result.Failures.Add(rollbackFailure);
                    // A thrown restore is recorded with outcome Conflict, so the rollback list
                    // still has one entry per item.
                    result.Rollback.Add(new PauseRollbackResult(item.Target, RestoreOutcome.Conflict, rollbackFailure));
                }
            }
        }

        /// <summary>
        /// Writes the failure-path primary record as sequence 1; on error it adds a log failure and
        /// returns false instead of throwing.
        /// </summary>
        private bool TryAppendFailureLog(PauseResult result, string transactionId, ProtectionReleaseSnapshot snapshot, bool serviceWasRunning)
        {
            try
            {
                AppendMaintenance(result, transactionId, snapshot, serviceWasRunning,
                    PauseMaintenanceRecordKind.Primary, 1, 0);
                return true;
            }
            catch (Exception exception)
            {
                result.Failures.Add(CreateFailure("TALRANO-PAUSE-LOG-WRITE", "写入维护日志", "维护日志", "暂停保护失败记录无法写入维护日志。", exception));
                return false;
            }
        }

        /// <summary>
        /// Appends a FinalizationCorrection numbered one past the last record and pointing to it.
        /// The sequence advances only if the write succeeds, so a failed correction is not counted.
        /// </summary>
        private void TryAppendCorrection(PauseResult result, string transactionId,
            ProtectionReleaseSnapshot snapshot, bool serviceWasRunning, ref int lastMaintenanceSequence)
        {
            int correctionSequence = lastMaintenanceSequence + 1;
            try
            {
                AppendMaintenance(result, transactionId, snapshot, serviceWasRunning,
                    PauseMaintenanceRecordKind.FinalizationCorrection, correctionSequence,
                    lastMaintenanceSequence);
                lastMaintenanceSequence = correctionSequence;
            }
            catch (Exception exception)
            {
                if (IsCritical(exception)) throw;
                result.Failures.Add(CreateFailure("TALRANO-PAUSE-LOG-CORRECTION",
                    "写入租约释放纠正记录", "维护日志", "租约释放结果无法写入纠正记录。", exception));
                result.Success = false;
                if (result.Committed)
                {
                    result.CommitStatus = PauseCommitStatus.CommittedWithReportFailure;
                }
            }
        }

        /// <summary>
        /// Builds the record from the result as it stands at this moment; the three lists are
        /// copied so failures added after the write do not alter the record object.
        /// </summary>
        private void AppendMaintenance(PauseResult result, string transactionId,
            ProtectionReleaseSnapshot snapshot, bool serviceWasRunning,
            PauseMaintenanceRecordKind recordKind, int sequence, int correctsSequence)
        {
            PauseMaintenanceRecord record = new PauseMaintenanceRecord
            {
                RecordKind = recordKind,
                Sequence = sequence,
                CorrectsSequence = correctsSequence,
                TransactionId = transactionId,
                RecordedUtc = clock.UtcNow,
                Snapshot = snapshot,
                CommitStatus = result.CommitStatus,
                OverrideReason = "用户明确暂停保护，关闭当前观察到的写保护设置。",
                ServiceWasRunning = serviceWasRunning,
                OfficialPolicyFinal = result.OfficialPolicyFinal,
                CompatibilityPolicyFinal = result.CompatibilityPolicyFinal,
                FinalDisks = new List<PauseDiskResult>(result.Disks),
                Failures = new List<PauseFailure>(result.Failures),
                Rollback = new List<PauseRollbackResult>(result.Rollback)
            };
            maintenanceLog.Append(record);
        }

        /// <summary>
        /// Wraps a failure in an exception that aborts the pause, whereas CreateFailure below
        /// builds the same failure to record and continue. Both get a clock-stamped diagnostic, and
        /// the inner exception may be null.
        /// </summary>
        private PauseStepException Step(string code, string stage, string target, string reason, Exception exception)
        {
            return new PauseStepException(code, stage, target, reason, CreateDiagnostic(code, stage, target, exception));
        }

        private PauseFailure CreateFailure(string code, string stage, string target, string reason, Exception exception)
        {
            return new PauseFailure(code, reason, CreateDiagnostic(code, stage, target, exception));
        }

        private DiagnosticFailure CreateDiagnostic(string code, string stage, string target, Exception exception)
        {
            return DiagnosticFailure.FromException(code, stage, target, clock.UtcNow, exception, null);
        }

        private static void ValidateSnapshot(ProtectionReleaseSnapshot snapshot, string transactionId)
        {
            if (snapshot == null || snapshot.SchemaVersion != 1 || !string.Equals(snapshot.TransactionId, transactionId, StringComparison.Ordinal)
                || snapshot.CapturedUtc.Kind != DateTimeKind.Utc || snapshot.OfficialPolicy == null || snapshot.CompatibilityPolicy == null
                || !IsRestorable(snapshot.OfficialPolicy) || !IsRestorable(snapshot.CompatibilityPolicy) || snapshot.Disks == null)
            {
                throw new InvalidOperationException("The protection release snapshot is invalid.");
            }
            // Duplicate stable keys are rejected because results and rollback entries identify
            // disks by that key.
            HashSet<string> disks = new HashSet<string>(StringComparer.Ordinal);
            foreach (DiskReadOnlySnapshot disk in snapshot.Disks)
            {
                ProtectionReleaseDiskSafety.ValidateSnapshot(disk);
                if (!disks.Add(disk.StableDeviceKey)) throw new InvalidOperationException("The protection release disk snapshot is invalid.");
            }
        }

        private static bool IsDisabled(RegistryDwordSnapshot snapshot) { return snapshot.Exists && snapshot.IsDword && snapshot.Value == 0; }
        /// <summary>
        /// An absent value or a DWORD passes; a present value of another type fails snapshot
        /// validation.
        /// </summary>
        private static bool IsRestorable(RegistryDwordSnapshot snapshot) { return !snapshot.Exists || snapshot.IsDword; }

        /// <summary>
        /// A null callback is skipped. A callback that throws adds a TALRANO-PAUSE-PROGRESS failure
        /// and the pause continues, which later marks a committed result
        /// CommittedWithReportFailure.
        /// </summary>
        private void Report(Action<PauseProgress> progress, PauseResult result, string step, string message)
        {
            if (progress == null) return;
            try { progress(new PauseProgress(step, message)); }
            catch (Exception exception)
            {
                if (IsCritical(exception)) throw;
                result.Failures.Add(CreateFailure("TALRANO-PAUSE-PROGRESS", "报告暂停进度", "暂停进度", "暂停保护继续执行，但进度通知失败。", exception));
            }
        }

        /// <summary>
        /// Returns true only when Dispose threw; a null target or a clean release returns false. A
        /// failure marks the result unsuccessful and downgrades a committed status.
        /// </summary>
        private bool SafeDispose(IDisposable target, PauseResult result)
        {
            if (target == null) return false;
            try
            {
                target.Dispose();
                return false;
            }
            catch (Exception exception)
            {
                if (IsCritical(exception)) throw;
                PauseFailure failure = CreateFailure("TALRANO-PAUSE-LEASE-RELEASE", "释放暂停协调", "暂停保护租约", "暂停协调租约释放失败，后台服务将通过保护意图安全恢复。", exception);
                result.Failures.Add(failure);
                result.Success = false;
                if (result.Committed) result.CommitStatus = PauseCommitStatus.CommittedWithReportFailure;
                return true;
            }
        }

        private static string PolicyName(PolicyKind policy)
        {
            return policy == PolicyKind.OfficialRemovableDisk ? "正式写保护策略" : "兼容写保护策略";
        }

        /// <summary>
        /// Only these two types bypass the collect-and-continue handling throughout this class.
        /// </summary>
        private static bool IsCritical(Exception exception)
        {
            return exception is OutOfMemoryException || exception is StackOverflowException;
        }

        /// <summary>
        /// One owned mutation, either a disk snapshot or a policy kind with its original value,
        /// plus the unconfirmed mark; Target is the disk key or the policy's display name.
        /// </summary>
        private sealed class ChangedItem
        {
            internal bool AttemptedUnconfirmed { get; private set; }
            internal bool IsDisk { get; private set; }
            internal PolicyKind Policy { get; private set; }
            internal RegistryDwordSnapshot PolicySnapshot { get; private set; }
            internal DiskReadOnlySnapshot Disk { get; private set; }
            internal string Target { get { return IsDisk ? Disk.StableDeviceKey : PolicyName(Policy); } }

            internal static ChangedItem ForPolicy(PolicyKind policy, RegistryDwordSnapshot snapshot)
            {
                return new ChangedItem { Policy = policy, PolicySnapshot = snapshot };
            }

            internal static ChangedItem ForDisk(DiskReadOnlySnapshot disk)
            {
                return new ChangedItem { IsDisk = true, Disk = disk };
            }

            internal void MarkAttemptedUnconfirmed() { AttemptedUnconfirmed = true; }
        }

        /// <summary>
        /// Carries a ready PauseFailure from a failing step to the catch in Pause; the exception
        /// message is the failure code.
        /// </summary>
        private sealed class PauseStepException : Exception
        {
            internal PauseStepException(string code, string stage, string target, string reason, DiagnosticFailure diagnostic) : base(code)
            {
                Failure = new PauseFailure(code, reason, diagnostic);
            }
            internal PauseFailure Failure { get; private set; }
        }
    }
}
