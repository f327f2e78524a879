/*
 * Lets the product switch the removable-storage audit subcategory to success-and-failure auditing
 * and later put back the value it found, and adds two Windows helpers for Defender Device Control
 * registry values and policy XML checks. AuditPolicyStateStore runs each operation under an
 * in-process lock and a named mutex. It loads and saves a JSON ownership snapshot through a
 * SecureAtomicStateFile, writes the policy through an injected gateway and rereads the policy
 * after each write. The snapshot is saved before the policy changes and marked complete
 * afterwards, so an interrupted run can be resumed or undone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Holds the removable-storage audit policy on behalf of the product. A snapshot has two
    /// stages, AcquisitionCompleted false and then true, and two statuses, Active and
    /// ReleasedExternalConflict. ValidateSnapshot is handed to the state file as its validator.
    /// </summary>
    internal sealed class AuditPolicyStateStore
    {
        /// <summary>
        /// File name of the ownership record inside the runtime root; it is also passed to
        /// GetMutexName when the operation mutex name is built.
        /// </summary>
        internal const string CanonicalStateFileName = "audit-policy-ownership.json";

        /// <summary>
        /// Production constructor: JSON serializer, file-based atomic committer and a 15-second
        /// mutex wait.
        /// </summary>
        internal AuditPolicyStateStore(
            string runtimeRoot,
            IAuditPolicyGateway gateway,
            IClock clock,
            string productVersion,
            bool secureDirectory)
            : this(runtimeRoot, gateway, clock, productVersion, secureDirectory,
                new JsonAuditPolicyOwnershipSerializer(), new FileAtomicStateCommitter(),
                DefaultMutexTimeout)
        {
        }

        /// <summary>
        /// Full constructor for injecting the serializer, committer and wait time. runtimeRoot is
        /// not checked here; Path.GetFullPath throws on null or malformed input.
        /// </summary>
        internal AuditPolicyStateStore(
            string runtimeRoot,
            IAuditPolicyGateway gateway,
            IClock clock,
            string productVersion,
            bool secureDirectory,
            IStateDocumentSerializer<AuditPolicyOwnershipSnapshot> serializer,
            IAtomicStateCommitter committer,
            TimeSpan mutexTimeout)
        {
            if (gateway == null) { throw new ArgumentNullException("gateway"); }
            if (clock == null) { throw new ArgumentNullException("clock"); }
            if (string.IsNullOrWhiteSpace(productVersion)) { throw new ArgumentException("Product version is required.", "productVersion"); }
            if (serializer == null) { throw new ArgumentNullException("serializer"); }
            if (committer == null) { throw new ArgumentNullException("committer"); }
            // WaitOne(TimeSpan) accepts at most int.MaxValue milliseconds, so longer waits are
            // refused here rather than on first use; zero or negative waits are refused too.
            if (mutexTimeout <= TimeSpan.Zero || mutexTimeout.TotalMilliseconds > int.MaxValue)
            { throw new ArgumentOutOfRangeException("mutexTimeout"); }
            this.gateway = gateway;
            this.clock = clock;
            this.productVersion = productVersion;
            this.secureDirectory = secureDirectory;
            this.operationMutexTimeout = mutexTimeout;
            this.stateFile = new SecureAtomicStateFile<AuditPolicyOwnershipSnapshot>(
                runtimeRoot, CanonicalStateFileName, TemporaryFilePrefix, secureDirectory, serializer, committer,
                ValidateSnapshot, mutexTimeout);
            // Computed apart from stateFile and only reports where the record lives.
            this.OwnershipPath = Path.Combine(Path.GetFullPath(runtimeRoot), CanonicalStateFileName);
            this.operationMutexName = SecureAtomicStateFile<AuditPolicyOwnershipSnapshot>
                .GetMutexName(runtimeRoot, CanonicalStateFileName);
        }

        internal string OwnershipPath { get; private set; }

        /// <summary>
        /// Checks a raw ownership document without a store instance: parses it with a fresh JSON
        /// serializer and applies the same rules as the store, but against the system UTC clock
        /// rather than an injected one. Any broken rule becomes a SerializationException carrying
        /// the reason text.
        /// </summary>
        internal static void ValidateDocument(byte[] document)
        {
            if (document == null) { throw new ArgumentNullException("document"); }
            AuditPolicyOwnershipSnapshot snapshot;
            using (var stream = new MemoryStream(document, false))
            {
                snapshot = new JsonAuditPolicyOwnershipSerializer().Read(stream);
            }
            string reason = GetSnapshotError(snapshot, DateTime.UtcNow);
            if (reason != null) { throw new SerializationException(reason); }
        }

        /// <summary>
        /// Makes sure the product holds the audit policy at success-and-failure, resuming or
        /// abandoning an earlier attempt as the stored record dictates. Failures surface as
        /// AuditPolicyOwnershipException with a USB-AUDIT-POLICY error code.
        /// </summary>
        internal AuditPolicyEnsureResult EnsureEnabled()
        {
            return WithOperationLock(EnsureEnabledCore);
        }

        private AuditPolicyEnsureResult EnsureEnabledCore()
        {
            AuditPolicyOwnershipSnapshot snapshot; bool owned;
            // A load failure keeps a snapshot-specific code when one can be extracted, and
            // otherwise falls back to the generic read code.
            try { owned = stateFile.TryLoad(out snapshot); }
            catch (Exception exception)
            { throw CreateFailure(SnapshotErrorCode(exception) ?? "USB-AUDIT-POLICY-STATE-READ", "无法读取可移动存储审核策略所有权记录。", exception); }
            // A released conflict is final for this store: it is reported from the stored values,
            // and neither the policy nor the record is touched again.
            if (owned && snapshot.Status == AuditPolicyOwnershipStatus.ReleasedExternalConflict)
            {
                return ReleasedConflictEnsureResult(snapshot);
            }
            if (owned)
            {
                var activeCurrent = ReadCurrent();
                // A record still in its first stage means an earlier run stopped between saving
                // the record and confirming the policy write; the live value decides whether it is
                // finished or abandoned.
                if (!snapshot.AcquisitionCompleted)
                { return ContinuePendingAcquisition(snapshot, activeCurrent); }
                // Completed ownership whose live value has drifted away from the product value is
                // released, so an administrator's change is not overwritten.
                if (activeCurrent == snapshot.ProductValue) { return EnabledResult(snapshot, activeCurrent); }
                return ExternalEnsureConflict(ReleaseConflict(snapshot, activeCurrent), activeCurrent);
            }
            // No record yet: the value found now is what Restore will later write back.
            var original = ReadCurrent();
            // Unchanged cannot be written back as a concrete setting, so ownership is refused
            // before anything is saved or written.
            if (original == AuditPolicyValue.Unchanged)
            {
                throw CreateFailure("USB-AUDIT-POLICY-UNCHANGED-UNSAFE",
                    "系统返回审核策略“保持不变”，无法据此建立可安全恢复的所有权记录，系统策略未更改。", null);
            }
            // The record is saved in its pending stage before the policy write, so a crash after
            // the write still leaves OriginalValue on disk for Restore. Example: an original of
            // Disabled is recorded, then the policy is set to SuccessAndFailure.
            snapshot = new AuditPolicyOwnershipSnapshot
            {
                SchemaVersion = 1,
                OriginalValue = original,
                ProductValue = AuditPolicyValue.SuccessAndFailure,
                SetUtc = clock.UtcNow,
                ProductVersion = productVersion,
                OwnershipToken = Guid.NewGuid().ToString("N"),
                Status = AuditPolicyOwnershipStatus.Active,
                AcquisitionCompleted = false
            };
            try { stateFile.Save(snapshot); }
            catch (Exception exception)
            { throw CreateFailure("USB-AUDIT-POLICY-STATE-WRITE", "无法安全保存可移动存储审核策略所有权记录，系统策略未更改。", exception); }
            // The policy is read again after the save instead of reusing original, so a change
            // made in between is seen by the conflict check.
            return ContinuePendingAcquisition(snapshot, ReadCurrent());
        }

        /// <summary>
        /// Decides a pending record from the live value. If it already equals the product value,
        /// the earlier write landed and only the stage needs saving. If it equals neither value,
        /// someone else changed it. If it still equals the original, the write is done here and
        /// verified by rereading.
        /// </summary>
        private AuditPolicyEnsureResult ContinuePendingAcquisition(
            AuditPolicyOwnershipSnapshot snapshot, AuditPolicyValue current)
        {
            if (current == snapshot.ProductValue)
            { return EnabledResult(CompleteAcquisition(snapshot), current); }
            if (current != snapshot.OriginalValue)
            { return ExternalEnsureConflict(ReleaseConflict(snapshot, current), current); }
            // If this write or the verification fails, the record stays in its pending stage, so
            // Restore can still undo it.
            try { gateway.Write(WindowsAuditPolicyGateway.RemovableStorageSubcategory, snapshot.ProductValue); }
            catch (Exception exception)
            { throw CreateFailure("USB-AUDIT-POLICY-WRITE", "无法启用可移动存储成功与失败审核，所有权记录已保留以便恢复。", exception); }
            current = ReadCurrent();
            if (current != snapshot.ProductValue)
            { throw CreateFailure("USB-AUDIT-POLICY-VERIFY", "启用可移动存储审核后的复核值不一致，所有权记录已保留以便恢复。", null); }
            return EnabledResult(CompleteAcquisition(snapshot), current);
        }

        /// <summary>
        /// Gives back the policy the product holds, writing the recorded original value only while
        /// the live value is still the product value.
        /// </summary>
        internal AuditPolicyRestoreResult Restore()
        {
            return WithOperationLock(RestoreCore);
        }

        private AuditPolicyRestoreResult RestoreCore()
        {
            AuditPolicyOwnershipSnapshot snapshot; bool owned;
            try { owned = stateFile.TryLoad(out snapshot); }
            catch (Exception exception)
            { throw CreateFailure(SnapshotErrorCode(exception) ?? "USB-AUDIT-POLICY-STATE-READ", "无法读取可移动存储审核策略所有权记录。", exception); }
            if (!owned)
            {
                // A missing record is reported as a result, not an exception, so a second Restore
                // call returns NoOwnership.
                return new AuditPolicyRestoreResult { Status = AuditPolicyOperationStatus.NoOwnership, HasPolicyValues = false, NoOwnership = true, ErrorCode = "USB-AUDIT-POLICY-NO-OWNERSHIP", Detail = "没有本产品拥有的可移动存储审核策略，无需恢复。" };
            }
            if (snapshot.Status == AuditPolicyOwnershipStatus.ReleasedExternalConflict)
            {
                // Already released: reported with noOwnership true, since there is nothing left to
                // give back.
                return ReleasedConflictRestoreResult(snapshot);
            }
            var current = ReadCurrent();
            // A pending acquisition with the policy still at the original value means the write
            // never happened, so only the record is removed and nothing is written.
            if (!snapshot.AcquisitionCompleted && current == snapshot.OriginalValue)
            {
                DeleteActiveSnapshot(snapshot);
                return new AuditPolicyRestoreResult
                {
                    Status = AuditPolicyOperationStatus.Restored,
                    HasPolicyValues = true,
                    Restored = true,
                    OriginalValue = snapshot.OriginalValue,
                    ProductValue = snapshot.ProductValue,
                    CurrentValue = current
                };
            }
            // Any value other than the product value is treated as an administrator change: the
            // record becomes a released conflict and the policy is left as it is. Example:
            // original Disabled, product SuccessAndFailure and live Success lead here.
            if (current != snapshot.ProductValue)
            {
                var conflict = CopySnapshot(snapshot);
                conflict.Status = AuditPolicyOwnershipStatus.ReleasedExternalConflict;
                conflict.ConflictCurrentValue = current;
                conflict.ConflictUtc = clock.UtcNow;
                try { stateFile.Save(conflict); }
                catch (Exception exception)
                { throw CreateFailure("USB-AUDIT-POLICY-STATE-WRITE", "无法保存管理员审核策略冲突诊断，系统策略未更改。", exception); }
                return ExternalRestoreConflict(conflict, current, false);
            }
            // The record is removed only after the written original value reads back; a failed
            // write or a mismatch keeps the record, so Restore can be retried.
            try { gateway.Write(WindowsAuditPolicyGateway.RemovableStorageSubcategory, snapshot.OriginalValue); }
            catch (Exception exception)
            { throw CreateFailure("USB-AUDIT-POLICY-RESTORE", "无法恢复可移动存储审核策略，所有权记录已保留。", exception); }
            current = ReadCurrent();
            if (current != snapshot.OriginalValue)
            { throw CreateFailure("USB-AUDIT-POLICY-RESTORE-VERIFY", "恢复可移动存储审核策略后的复核值不一致，所有权记录已保留。", null); }
            DeleteActiveSnapshot(snapshot);
            return new AuditPolicyRestoreResult
            {
                Status = AuditPolicyOperationStatus.Restored,
                HasPolicyValues = true,
                Restored = true,
                OriginalValue = snapshot.OriginalValue,
                ProductValue = snapshot.ProductValue,
                CurrentValue = current
            };
        }

        /// <summary>
        /// Loads the record without taking the operation lock; exceptions from the state file pass
        /// through unwrapped.
        /// </summary>
        internal bool TryLoadOwnership(out AuditPolicyOwnershipSnapshot snapshot)
        {
            return stateFile.TryLoad(out snapshot);
        }

        /// <summary>
        /// Reads the live subcategory value and rejects anything outside the five known values, so
        /// later comparisons never see unexpected flag combinations. Unchanged is accepted here,
        /// and callers decide whether it is usable.
        /// </summary>
        private AuditPolicyValue ReadCurrent()
        {
            try
            {
                var value = gateway.Read(WindowsAuditPolicyGateway.RemovableStorageSubcategory);
                if (!IsKnownValue(value)) { throw new InvalidOperationException("Audit policy contains unknown flags."); }
                return value;
            }
            catch (AuditPolicyOwnershipException) { throw; }
            catch (Exception exception)
            { throw CreateFailure("USB-AUDIT-POLICY-READ", "无法读取可移动存储审核策略。", exception); }
        }

        /// <summary>
        /// Serializes operations in two layers: the sync monitor keeps threads using this instance
        /// apart, and the named mutex keeps processes apart. The action runs while both are held.
        /// Lock timeouts and mutex setup errors become USB-AUDIT-POLICY-STATE-LOCK failures, while
        /// ownership failures thrown by the action pass through unchanged.
        /// </summary>
        private TResult WithOperationLock<TResult>(Func<TResult> action)
        {
            lock (sync)
            {
                Mutex mutex = null;
                bool locked = false;
                try
                {
                    // With a secured directory the mutex is created with the security from
                    // SecureStateMutex.CreateRequiredSecurity; otherwise default security applies.
                    if (secureDirectory)
                    {
                        bool created;
                        mutex = new System.Threading.Mutex(false, operationMutexName, out created,
                            SecureStateMutex.CreateRequiredSecurity());
                    }
                    else { mutex = new System.Threading.Mutex(false, operationMutexName); }
                    // An AbandonedMutexException still grants ownership of the mutex, so the
                    // operation goes ahead as locked.
                    try { locked = mutex.WaitOne(operationMutexTimeout); }
                    catch (AbandonedMutexException) { locked = true; }
                    if (!locked) { throw new System.TimeoutException("Audit policy ownership lock timed out."); }
                    return action();
                }
                catch (AuditPolicyOwnershipException) { throw; }
                catch (Exception exception)
                { throw CreateFailure("USB-AUDIT-POLICY-STATE-LOCK", "无法取得可移动存储审核策略所有权锁。", exception); }
                finally
                {
                    // The mutex is released only when this call acquired it, and it is disposed
                    // whenever it was created.
                    if (locked) { mutex.ReleaseMutex(); }
                    if (mutex != null) { mutex.Dispose(); }
                }
            }
        }

        /// <summary>
        /// Success result for EnsureEnabled, carrying the recorded original and product values
        /// together with the value just read.
        /// </summary>
        private static AuditPolicyEnsureResult EnabledResult(
            AuditPolicyOwnershipSnapshot snapshot, AuditPolicyValue current)
        {
            return new AuditPolicyEnsureResult
            {
                Status = AuditPolicyOperationStatus.Active,
                HasPolicyValues = true,
                Enabled = true,
                OriginalValue = snapshot.OriginalValue,
                ProductValue = snapshot.ProductValue,
                CurrentValue = current
            };
        }

        /// <summary>
        /// Conflict result for EnsureEnabled; ExternalConflictPreserved tells callers the foreign
        /// value was kept.
        /// </summary>
        private static AuditPolicyEnsureResult ExternalEnsureConflict(
            AuditPolicyOwnershipSnapshot snapshot, AuditPolicyValue current)
        {
            return new AuditPolicyEnsureResult
            {
                Status = AuditPolicyOperationStatus.ExternalConflict,
                HasPolicyValues = true,
                ExternalConflictPreserved = true,
                ErrorCode = "USB-AUDIT-POLICY-EXTERNAL",
                OriginalValue = snapshot.OriginalValue,
                ProductValue = snapshot.ProductValue,
                CurrentValue = current,
                Detail = "管理员已将可移动存储审核策略改为新的值，本产品已保留该值且未覆盖。"
            };
        }

        /// <summary>
        /// Rebuilds a conflict result from a stored released record. GetSnapshotError demands
        /// ConflictCurrentValue on released records, so .Value is expected to hold a value.
        /// </summary>
        private static AuditPolicyEnsureResult ReleasedConflictEnsureResult(
            AuditPolicyOwnershipSnapshot snapshot)
        {
            return ExternalEnsureConflict(snapshot, snapshot.ConflictCurrentValue.Value);
        }

        private static AuditPolicyRestoreResult ReleasedConflictRestoreResult(
            AuditPolicyOwnershipSnapshot snapshot)
        {
            return ExternalRestoreConflict(snapshot, snapshot.ConflictCurrentValue.Value, true);
        }

        /// <summary>
        /// noOwnership separates a record released earlier (true) from one released during the
        /// current Restore call (false).
        /// </summary>
        private static AuditPolicyRestoreResult ExternalRestoreConflict(
            AuditPolicyOwnershipSnapshot snapshot, AuditPolicyValue current, bool noOwnership)
        {
            return new AuditPolicyRestoreResult
            {
                Status = AuditPolicyOperationStatus.ExternalConflict,
                HasPolicyValues = true,
                NoOwnership = noOwnership,
                ExternalConflictPreserved = true,
                ErrorCode = "USB-AUDIT-POLICY-EXTERNAL",
                OriginalValue = snapshot.OriginalValue,
                ProductValue = snapshot.ProductValue,
                CurrentValue = current,
                Detail = "管理员已更改可移动存储审核策略；本产品未覆盖该值，并已释放活动所有权。"
            };
        }

        /// <summary>
        /// Field-by-field copy, so stage or status changes go to a new object and the loaded
        /// snapshot stays as it was; ExtensionData is carried over with whatever the serializer
        /// stored there.
        /// </summary>
        private static AuditPolicyOwnershipSnapshot CopySnapshot(
            AuditPolicyOwnershipSnapshot snapshot)
        {
            return new AuditPolicyOwnershipSnapshot
            {
                SchemaVersion = snapshot.SchemaVersion,
                OriginalValue = snapshot.OriginalValue,
                ProductValue = snapshot.ProductValue,
                SetUtc = snapshot.SetUtc,
                ProductVersion = snapshot.ProductVersion,
                OwnershipToken = snapshot.OwnershipToken,
                Status = snapshot.Status,
                ConflictCurrentValue = snapshot.ConflictCurrentValue,
                ConflictUtc = snapshot.ConflictUtc,
                AcquisitionCompleted = snapshot.AcquisitionCompleted,
                ExtensionData = snapshot.ExtensionData
            };
        }

        /// <summary>
        /// Moves a pending record to its completed stage and saves it. The policy is already set by
        /// then, so a save failure reports that enabling worked but the stage was not confirmed.
        /// </summary>
        private AuditPolicyOwnershipSnapshot CompleteAcquisition(
            AuditPolicyOwnershipSnapshot snapshot)
        {
            var completed = CopySnapshot(snapshot);
            completed.AcquisitionCompleted = true;
            SaveSnapshot(completed, "审核策略已启用，但无法确认保存本产品的活动所有权阶段。");
            return completed;
        }

        /// <summary>
        /// Turns a record into a released conflict and saves it, stamping the foreign value and the
        /// time from the injected clock; this path does not write the policy.
        /// </summary>
        private AuditPolicyOwnershipSnapshot ReleaseConflict(
            AuditPolicyOwnershipSnapshot snapshot, AuditPolicyValue current)
        {
            var conflict = CopySnapshot(snapshot);
            conflict.Status = AuditPolicyOwnershipStatus.ReleasedExternalConflict;
            conflict.ConflictCurrentValue = current;
            conflict.ConflictUtc = clock.UtcNow;
            SaveSnapshot(conflict, "无法保存管理员审核策略冲突诊断，系统策略未更改。");
            return conflict;
        }

        private void SaveSnapshot(AuditPolicyOwnershipSnapshot snapshot, string chineseReason)
        {
            try { stateFile.Save(snapshot); }
            catch (Exception exception)
            { throw CreateFailure("USB-AUDIT-POLICY-STATE-WRITE", chineseReason, exception); }
        }

        /// <summary>
        /// The predicate matches only a record that still carries this token and Active status, so
        /// a record rewritten by another run is not deleted.
        /// </summary>
        private void DeleteActiveSnapshot(AuditPolicyOwnershipSnapshot snapshot)
        {
            var token = snapshot.OwnershipToken;
            try
            {
                stateFile.Delete(currentSnapshot =>
                    string.Equals(currentSnapshot.OwnershipToken, token, StringComparison.Ordinal) &&
                    currentSnapshot.Status == AuditPolicyOwnershipStatus.Active);
            }
            catch (Exception exception)
            { throw CreateFailure("USB-AUDIT-POLICY-STATE-WRITE", "审核策略已经恢复，但无法安全移除所有权记录。", exception); }
        }

        private static AuditPolicyOwnershipException CreateFailure(
            string errorCode, string chineseReason, Exception exception)
        {
            return new AuditPolicyOwnershipException(errorCode, chineseReason, exception);
        }

        /// <summary>
        /// Recovers a snapshot error code from an exception: directly from
        /// AuditPolicySnapshotException, or from a message with the snapshot prefix by cutting at
        /// the first colon. Example: "USB-AUDIT-POLICY-SNAPSHOT-UNSAFE: ..." yields
        /// USB-AUDIT-POLICY-SNAPSHOT-UNSAFE. A null result sends callers back to their generic
        /// code.
        /// </summary>
        private static string SnapshotErrorCode(Exception exception)
        {
            var snapshotException = exception as AuditPolicySnapshotException;
            if (snapshotException != null) { return snapshotException.ErrorCode; }
            if (exception != null && exception.Message != null
                && exception.Message.StartsWith("USB-AUDIT-POLICY-SNAPSHOT-", StringComparison.Ordinal))
            {
                var separator = exception.Message.IndexOf(':');
                return separator >= 0 ? exception.Message.Substring(0, separator) : exception.Message;
            }
            return null;
        }

        /// <summary>
        /// Validator given to the state file; it uses the injected clock, so the time checks follow
        /// that clock.
        /// </summary>
        private string ValidateSnapshot(AuditPolicyOwnershipSnapshot snapshot)
        {
            return GetSnapshotError(snapshot, clock.UtcNow);
        }

        /// <summary>
        /// Returns null for an acceptable snapshot, or a reason string for the first rule it
        /// breaks. Reasons for missing stage fields and for an Unchanged original start with a
        /// USB-AUDIT-POLICY-SNAPSHOT- code that SnapshotErrorCode can extract; the others are plain
        /// text.
        /// </summary>
        private static string GetSnapshotError(
            AuditPolicyOwnershipSnapshot snapshot, DateTime now)
        {
            if (snapshot == null) { return "Audit policy ownership snapshot is empty."; }
            // Stage and status must have been present in the document, not just defaulted, so a
            // record without them is not taken for their default values.
            if (!snapshot.StatusSpecified || !snapshot.AcquisitionCompletedSpecified)
            { return "USB-AUDIT-POLICY-SNAPSHOT-FIELD-MISSING: Audit policy ownership stage field is missing."; }
            if (snapshot.SchemaVersion != 1)
            { return "Audit policy ownership schema is unsupported."; }
            if (snapshot.OriginalValue == AuditPolicyValue.Unchanged)
            { return "USB-AUDIT-POLICY-SNAPSHOT-UNSAFE: Audit policy ownership original value cannot be unchanged."; }
            // The product value must be exactly SuccessAndFailure, and the original must be a
            // concrete writable value that Restore can put back.
            if (!IsWritableValue(snapshot.OriginalValue) ||
                !IsWritableValue(snapshot.ProductValue) ||
                snapshot.ProductValue != AuditPolicyValue.SuccessAndFailure)
            { return "Audit policy ownership flags are invalid."; }
            var minimum = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The upper bound is five minutes past now, capped at DateTime.MaxValue to avoid
            // overflow. Example: when now is 12:00 UTC, SetUtc may be up to 12:05, and 12:06 is
            // rejected as lying in the future.
            var maximum = now <= DateTime.MaxValue.AddMinutes(-5)
                ? now.AddMinutes(5) : DateTime.MaxValue;
            // SetUtc must be set, marked UTC and fall between a fixed lower bound and that upper
            // bound; now itself must also be UTC.
            if (now.Kind != DateTimeKind.Utc || snapshot.SetUtc == default(DateTime) ||
                snapshot.SetUtc.Kind != DateTimeKind.Utc ||
                snapshot.SetUtc < minimum || snapshot.SetUtc > maximum)
            { return "Audit policy ownership time must be valid UTC."; }
            if (string.IsNullOrWhiteSpace(snapshot.ProductVersion) ||
                snapshot.ProductVersion.Length > 128)
            { return "Audit policy ownership product version is missing."; }
            Guid token;
            // The token must be 32 hex digits without dashes ("N" format) and must not be
            // Guid.Empty.
            if (!Guid.TryParseExact(snapshot.OwnershipToken, "N", out token) || token == Guid.Empty)
            { return "Audit policy ownership token is invalid."; }
            if (snapshot.Status != AuditPolicyOwnershipStatus.Active &&
                snapshot.Status != AuditPolicyOwnershipStatus.ReleasedExternalConflict)
            { return "Audit policy ownership status is invalid."; }
            // An Active record must not carry conflict fields. A released record needs a known
            // foreign value and a UTC conflict time no earlier than SetUtc and no later than the
            // upper bound.
            if (snapshot.Status == AuditPolicyOwnershipStatus.Active)
            {
                if (snapshot.ConflictCurrentValue.HasValue || snapshot.ConflictUtc.HasValue)
                { return "Active audit policy ownership cannot contain conflict fields."; }
            }
            else if (!snapshot.ConflictCurrentValue.HasValue ||
                !IsKnownValue(snapshot.ConflictCurrentValue.Value) ||
                !snapshot.ConflictUtc.HasValue ||
                snapshot.ConflictUtc.Value == default(DateTime) ||
                snapshot.ConflictUtc.Value.Kind != DateTimeKind.Utc ||
                snapshot.ConflictUtc.Value < snapshot.SetUtc ||
                snapshot.ConflictUtc.Value > maximum)
            { return "Released audit policy ownership conflict is incomplete."; }
            return null;
        }

        /// <summary>
        /// Known values are the four writable ones plus Unchanged.
        /// </summary>
        internal static bool IsKnownValue(AuditPolicyValue value)
        {
            return value == AuditPolicyValue.Unchanged || IsWritableValue(value);
        }

        /// <summary>
        /// Values that can be written back as a concrete setting.
        /// </summary>
        private static bool IsWritableValue(AuditPolicyValue value)
        {
            return value == AuditPolicyValue.Success || value == AuditPolicyValue.Failure ||
                value == AuditPolicyValue.SuccessAndFailure ||
                value == AuditPolicyValue.Disabled;
        }

        /// <summary>
        /// Handed to the state file as its temporary file prefix.
        /// </summary>
        private const string TemporaryFilePrefix = "audit-policy-ownership.";
        private readonly IAuditPolicyGateway gateway;
        private readonly IClock clock;
        private readonly string productVersion;
        private readonly bool secureDirectory;
        private readonly TimeSpan operationMutexTimeout;
        private readonly string operationMutexName;
        private readonly SecureAtomicStateFile<AuditPolicyOwnershipSnapshot> stateFile;
        private static readonly TimeSpan DefaultMutexTimeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Per-instance monitor, taken before the named mutex in WithOperationLock.
        /// </summary>
        private readonly object sync = new object();
    }
    /// <summary>
    /// Reads and writes single values under HKEY_LOCAL_MACHINE through the 64-bit registry view, so
    /// a 32-bit process still reaches the 64-bit keys. An address is a key path and a value name
    /// joined by a final backslash.
    /// </summary>
    internal sealed class WindowsDeviceControlRegistry : IDeviceControlRegistry
    {
        /// <summary>
        /// Returns a snapshot that Restore can replay: Exists is false when the key or the value is
        /// absent, and otherwise it holds the DWORD or string data. Environment references in
        /// strings stay unexpanded, so a restored string is written back exactly as it was read.
        /// Other value types throw.
        /// </summary>
        public RegistryValueSnapshot Read(string address)
        {
            var parts = Split(address);
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = hklm.OpenSubKey(parts[0], false))
            {
                if (key == null || Array.IndexOf(key.GetValueNames(), parts[1]) < 0)
                { return Missing(); }
                var kind = key.GetValueKind(parts[1]);
                var raw = key.GetValue(parts[1], null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (kind == RegistryValueKind.DWord) { return new RegistryValueSnapshot { Exists = true, Kind = (int)RegistryValueKind.DWord, DwordValue = Convert.ToInt32(raw), StringValue = string.Empty }; }
                if (kind == RegistryValueKind.String) { return new RegistryValueSnapshot { Exists = true, Kind = (int)RegistryValueKind.String, DwordValue = 0, StringValue = Convert.ToString(raw) ?? string.Empty }; }
                throw new InvalidOperationException("Defender Device Control registry value has an unsupported type.");
            }
        }

        public void WriteDword(string address, int value) { Write(address, value, RegistryValueKind.DWord); }

        public void WriteString(string address, string value)
        {
            if (value == null) { throw new ArgumentNullException("value"); }
            Write(address, value, RegistryValueKind.String);
        }

        /// <summary>
        /// Puts a value back from a snapshot made by Read. A missing snapshot deletes the value if
        /// the key exists, with no error when the value is already gone. Otherwise the key is
        /// created if needed and the value is rewritten with its original type. Flush pushes the
        /// change to disk before returning.
        /// </summary>
        public void Restore(string address, RegistryValueSnapshot value)
        {
            if (value == null) { throw new ArgumentNullException("value"); }
            var parts = Split(address);
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                if (!value.Exists)
                {
                    using (var key = hklm.OpenSubKey(parts[0], true))
                    { if (key != null) { key.DeleteValue(parts[1], false); key.Flush(); } }
                    return;
                }
                using (var key = hklm.CreateSubKey(parts[0], true))
                {
                    if (value.Kind == (int)RegistryValueKind.DWord) { key.SetValue(parts[1], value.DwordValue, RegistryValueKind.DWord); }
                    else if (value.Kind == (int)RegistryValueKind.String) { key.SetValue(parts[1], value.StringValue, RegistryValueKind.String); }
                    else { throw new InvalidOperationException("Registry restore value type is unsupported."); }
                    key.Flush();
                }
            }
        }

        /// <summary>
        /// CreateSubKey opens or creates the whole key path, so writes succeed even when the key
        /// does not exist yet.
        /// </summary>
        private static void Write(string address, object value, RegistryValueKind kind)
        {
            var parts = Split(address);
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = hklm.CreateSubKey(parts[0], true))
            { key.SetValue(parts[1], value, kind); key.Flush(); }
        }
        private static RegistryValueSnapshot Missing()
        {
            return new RegistryValueSnapshot { Exists = false, Kind = (int)RegistryValueKind.Unknown, DwordValue = 0, StringValue = string.Empty };
        }
        /// <summary>
        /// Splits at the last backslash. Example: "A\B\Name" gives "A\B" and "Name"; "\Name"
        /// (separator at index 0), "A\B\" (trailing separator) and a null address all throw.
        /// </summary>
        private static string[] Split(string address)
        {
            var separator = address == null ? -1 : address.LastIndexOf('\\');
            if (separator <= 0 || separator == address.Length - 1) { throw new ArgumentException("Registry address is invalid.", "address"); }
            return new[] { address.Substring(0, separator), address.Substring(separator + 1) };
        }
    }

    /// <summary>
    /// Checks that Defender Device Control policy XML is accepted on this machine, using
    /// MpCmdRun.exe to test the groups file and the rules file.
    /// </summary>
    internal sealed class MpCmdRunDefenderPolicyValidator : IDefenderPolicyValidator
    {
        /// <summary>
        /// Requires both the antivirus service and the endpoint service to be running and the
        /// command-line tool to be present; any gap throws PlatformNotSupportedException.
        /// </summary>
        public void DemandSupported()
        {
            RequireRunningService("WinDefend", "Microsoft Defender Antivirus");
            RequireRunningService("Sense", "Microsoft Defender for Endpoint");
            LocateTool();
        }

        /// <summary>
        /// Repeats the support checks, then tests groups before rules; the first rejection throws,
        /// and the rules file is then not tested.
        /// </summary>
        public void Validate(string groupsPath, string rulesPath)
        {
            DemandSupported();
            var tool = LocateTool();
            Run(tool, "-DeviceControl -TestPolicyXml " + Quote(groupsPath) + " -Groups");
            Run(tool, "-DeviceControl -TestPolicyXml " + Quote(rulesPath) + " -Rules");
        }

        /// <summary>
        /// ServiceController reports a service that does not exist by throwing
        /// InvalidOperationException when Status is read, and that is turned into the same
        /// PlatformNotSupportedException type as a stopped service.
        /// </summary>
        private static void RequireRunningService(string serviceName, string displayName)
        {
            try
            {
                using (var service = new System.ServiceProcess.ServiceController(serviceName))
                {
                    if (service.Status != System.ServiceProcess.ServiceControllerStatus.Running)
                    { throw new PlatformNotSupportedException(displayName + " service is not running. Device-level release cannot be guaranteed."); }
                }
            }
            catch (InvalidOperationException exception)
            { throw new PlatformNotSupportedException(displayName + " is unavailable. Microsoft Defender for Endpoint must be licensed and onboarded before per-device write access can be enabled.", exception); }
        }
        /// <summary>
        /// Prefers the tool under Program Files; otherwise it searches the platform folder
        /// recursively and takes the path that sorts last by case-insensitive ordinal comparison.
        /// Example: with copies under folders A and B, the one under B is chosen.
        /// </summary>
        private static string LocateTool()
        {
            var primary = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows Defender", "MpCmdRun.exe");
            if (File.Exists(primary)) { return primary; }
            var platform = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows Defender", "Platform");
            if (Directory.Exists(platform))
            {
                var files = Directory.GetFiles(platform, "MpCmdRun.exe", SearchOption.AllDirectories);
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                if (files.Length > 0) { return files[files.Length - 1]; }
            }
            throw new PlatformNotSupportedException("Microsoft Defender Device Control validation tool is unavailable.");
        }
        /// <summary>
        /// Runs the tool without a window and captures both output streams; the output is read to
        /// the end before the wait, which is bounded by ValidationTimeout. A timeout kills the
        /// process, ignoring kill errors, and a nonzero exit code throws with the combined output
        /// cut to 2048 characters.
        /// </summary>
        private static void Run(string tool, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo { FileName = tool, Arguments = arguments, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(tool) }))
            {
                if (process == null) { throw new IOException("Microsoft Defender policy validation could not start."); }
                var stdout = process.StandardOutput.ReadToEnd();
                var stderr = process.StandardError.ReadToEnd();
                if (!process.WaitForExit((int)ValidationTimeout.TotalMilliseconds))
                { try { process.Kill(); } catch {} throw new TimeoutException("Microsoft Defender policy validation timed out."); }
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("Microsoft Defender rejected the Device Control XML. " + Limit(stdout + " " + stderr, 2048));
                }
            }
        }
        /// <summary>
        /// Arguments are built as a single command line, so a path containing a quote would break
        /// its quoting and is refused; null is refused too.
        /// </summary>
        private static string Quote(string value)
        {
            if (value == null || value.IndexOf('"') >= 0) { throw new ArgumentException("Policy path is invalid."); }
            return "\"" + value + "\"";
        }
        /// <summary>
        /// Trims and truncates the text; null becomes empty.
        /// </summary>
        private static string Limit(string value, int maximum)
        { value = (value ?? string.Empty).Trim(); return value.Length <= maximum ? value : value.Substring(0, maximum); }

        /// <summary>
        /// Maximum wait for each of the two validation runs.
        /// </summary>
        private static readonly TimeSpan ValidationTimeout = TimeSpan.FromSeconds(20);
    }
}
