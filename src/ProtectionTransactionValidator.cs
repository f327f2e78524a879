/*
 * Decides whether a ProtectionTransaction record is internally consistent, returning the first
 * failure as a message or null when every check passes. The public GetError overloads and
 * GetStructuralError all funnel into one private GetError, which checks header fields, legacy
 * schema-one limits and disk snapshots, then, for schema two, the modes, the per-operation rules,
 * owned devices and the install, update or uninstall substate. For UpdateService with evidence
 * enabled, an inspector is asked twice for observations of the install folder and the update
 * files. An unstable or incomplete observation throws SecurityException, while a stable one that
 * breaks a filesystem rule returns a message. The class holds no state, and
 * TryCreateOwnedDeviceState builds owned-device entries under the marker rules that
 * GetOwnedDevicesError enforces.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;

namespace UsbReadOnlyGuard {
    /// <summary>
    /// Every member is static and works only on its arguments, the constants below and the Program
    /// Files folder reported by the environment.
    /// </summary>
    internal static class ProtectionTransactionValidator {
        /// <summary>
        /// Gives callers the scope of the observations gathered by
        /// GetServiceUpdateJournalEvidenceError; validation itself only reads and never changes
        /// files.
        /// </summary>
        internal const string ServiceUpdateJournalEvidenceContract = "Load-time journal evidence only; expires before GetError returns. Validation performs no filesystem mutation and cannot close the post-return race. MUST NOT authorize hash, copy, replace, or delete. Each mutation must obtain a fresh mutation-scoped handle and identity observation immediately around each action, including exclusive CreateNew for missing stage and backup leaves.";
        /// <summary>
        /// Upper bound used by TryCanonicalVersion, checked before Version.TryParse so an oversized
        /// string is refused without parsing.
        /// </summary>
        const int MaximumVersionLength = 128;
        /// <summary>
        /// Exact leaf required of InstalledPath for both updates and installs;
        /// IsCanonicalUpdatePath compares it ordinally, while other leaves are matched as prefix
        /// plus nonce.
        /// </summary>
        const string InstalledExecutableName = "数据取证USB只读保护器.exe";
        /// <summary>
        /// Default entry point: journal evidence is checked with a newly created default inspector,
        /// and paths resolve against the fixed folder under Program Files.
        /// </summary>
        internal static string GetError(ProtectionTransaction transaction) {
            return GetError(transaction,
                new FileSystemServiceUpdateJournalEvidenceInspector());
        }
        /// <summary>
        /// Passes a null expected directory, which makes every path check fall back to the fixed
        /// folder under Program Files.
        /// </summary>
        internal static string GetError(ProtectionTransaction transaction,
            IServiceUpdateJournalEvidenceInspector pathInspector) {
            return GetError(transaction, pathInspector, null);
        }
        /// <summary>
        /// Runs every check including journal evidence; a null pathInspector only matters, and then
        /// throws SecurityException, when an UpdateService record reaches the evidence step.
        /// </summary>
        internal static string GetError(ProtectionTransaction transaction,
            IServiceUpdateJournalEvidenceInspector pathInspector,
            string expectedInstallDirectory) {
            return GetError(transaction, pathInspector, expectedInstallDirectory,
                true);
        }
        /// <summary>
        /// Runs the same checks without touching the filesystem: journal evidence is skipped, so
        /// the null inspector is never used, while update and install paths still resolve against
        /// the Program Files default.
        /// </summary>
        internal static string GetStructuralError(ProtectionTransaction transaction) {
            return GetError(transaction, null, null, false);
        }
        /// <summary>
        /// Checks run in a fixed order and the first failure wins, so the message names only the
        /// earliest problem. Later steps rely on earlier ones; for example, the operation switch
        /// runs only after the enum checks have passed.
        /// </summary>
        static string GetError(ProtectionTransaction transaction,
            IServiceUpdateJournalEvidenceInspector pathInspector,
            string expectedInstallDirectory, bool validateJournalEvidence) {
            if (transaction == null) return "Protection transaction is required.";
            if (string.IsNullOrWhiteSpace(transaction.Id))
                return "Protection transaction Id is required.";
            // Rejects default(DateTime), whose Ticks is zero, and any Local or Unspecified
            // timestamp.
            if (transaction.CreatedUtc.Ticks <= 0
                || transaction.CreatedUtc.Kind != DateTimeKind.Utc)
                return "Protection transaction creation time must be UTC.";
            if (!Enum.IsDefined(typeof(TransactionStage), transaction.Stage))
                return "Protection transaction stage is invalid.";
            if (transaction.SchemaVersion != 1 && transaction.SchemaVersion != 2)
                return "Protection transaction schema version is invalid.";
            // Schema 1 is the legacy shape, and every versioned field must hold its default.
            // Because && binds tighter than ||, serialized versioned members count only for
            // deserialized records, while the value checks apply to every schema-one record.
            if (transaction.SchemaVersion == 1) {
                if (transaction.WasDeserialized
                    && transaction.HasAnySerializedVersionedMember
                    || transaction.Mode != ProtectionMode.AllReadOnly
                    || transaction.TargetMode != ProtectionMode.AllReadOnly
                    || transaction.Operation != ProtectionTransitionOperation.None
                    || transaction.SourceConfigurationVersion != 0
                    || transaction.TargetConfigurationVersion != 0
                    || transaction.OwnedDevices == null
                    || transaction.OwnedDevices.Count != 0
                    || transaction.ServiceUpdate != null
                    || transaction.InstallOperation != null
                    || transaction.UninstallStage
                        != ServiceUninstallStage.None)
                    return "Legacy protection transaction contains versioned state.";
            } else if (transaction.WasDeserialized
                && !transaction.HasAllSerializedVersionedMembers) {
                // A stored schema-2 record must have carried every versioned member, so a field
                // left at its default by deserialization is not accepted as a real value.
                return "Protection transaction versioned state is incomplete.";
            }
            if (transaction.OfficialOriginal == null)
                return "Official policy snapshot is required.";
            if (transaction.CompatibilityOriginal == null)
                return "Compatibility policy snapshot is required.";
            // A change may be verified only after it was attempted. Attempted but unverified is
            // allowed here and is caught by HasUnresolvedActiveEvidence for Active records.
            if (transaction.OfficialChangeVerified
                && !transaction.OfficialChangeAttempted
                || transaction.CompatibilityChangeVerified
                && !transaction.CompatibilityChangeAttempted)
                return "Protection transaction policy ownership markers are invalid.";
            if (transaction.Disks == null)
                return "Protection transaction disks are required.";
            // These disk checks apply to both schemas; a null element fails the whole record
            // instead of being skipped.
            foreach (var snapshot in transaction.Disks) {
                if (snapshot == null || snapshot.Disk == null)
                    return "Protection transaction contains an invalid disk snapshot.";
                if (string.IsNullOrWhiteSpace(snapshot.Disk.Identity))
                    return "Protection transaction disk identity is required.";
                if (string.IsNullOrWhiteSpace(snapshot.Disk.DevicePath))
                    return "Protection transaction disk device path is required.";
                if (!PhysicalDiskPathValidator.IsValid(
                    snapshot.Disk.DevicePath))
                    return "Protection transaction disk device path must identify a physical drive.";
                if (snapshot.ChangeVerified && !snapshot.ChangeAttempted)
                    return "Protection transaction disk ownership markers are invalid.";
            }
            // Schema 1 stops here, so the mode, operation, owned-device and substate checks below
            // apply only to schema 2.
            if (transaction.SchemaVersion == 1) {
                foreach (var snapshot in transaction.Disks) {
                    // A serialized ChangeVerified flag belongs to schema 2, so its presence marks
                    // a schema-one disk as mixed.
                    if (snapshot != null && snapshot.HasSerializedChangeVerified)
                        return "Protection transaction schema-one disk contains versioned evidence.";
                }
                return null;
            }
            // Mode enums are checked only for schema 2, since schema 1 has already pinned both
            // modes to AllReadOnly.
            if (!Enum.IsDefined(typeof(ProtectionMode), transaction.Mode)
                || !Enum.IsDefined(typeof(ProtectionMode), transaction.TargetMode))
                return "Protection transaction mode is invalid.";
            if (!Enum.IsDefined(typeof(ProtectionTransitionOperation),
                transaction.Operation))
                return "Protection transaction operation is invalid.";
            if (!Enum.IsDefined(typeof(ServiceUninstallStage),
                transaction.UninstallStage))
                return "Protection transaction uninstall stage is invalid.";
            // Versions are non-negative and never decrease; GetOperationError decides, per
            // operation, whether they must be equal or step by one.
            if (transaction.SourceConfigurationVersion < 0
                || transaction.TargetConfigurationVersion < 0
                || transaction.TargetConfigurationVersion
                    < transaction.SourceConfigurationVersion)
                return "Protection transaction configuration version is invalid.";
            // An Active record must describe an idle, settled state: no pending operation or
            // substate, a target equal to the source, and no half-done change or restore markers.
            if (transaction.Stage == TransactionStage.Active) {
                if (transaction.Operation != ProtectionTransitionOperation.None
                    || transaction.ServiceUpdate != null
                    || transaction.InstallOperation != null
                    || transaction.UninstallStage
                        != ServiceUninstallStage.None
                    || transaction.TargetMode != transaction.Mode
                    || transaction.TargetConfigurationVersion
                    != transaction.SourceConfigurationVersion
                    || HasUnresolvedActiveEvidence(transaction))
                    return "Active protection transaction is not normalized.";
            }

            // Runs before the owned-device and substate checks, so a mode, version or stage
            // mismatch is reported first.
            string operationError = GetOperationError(transaction);
            if (operationError != null) return operationError;
            string ownedDevicesError = GetOwnedDevicesError(transaction.OwnedDevices);
            if (ownedDevicesError != null) return ownedDevicesError;
            // Each operation-specific substate must be present for its own operation and absent
            // for all others; the same pairing is enforced below for install state and the
            // uninstall stage.
            if (transaction.Operation == ProtectionTransitionOperation.UpdateService) {
                string error = GetServiceUpdateError(transaction.ServiceUpdate,
                    transaction.Stage, pathInspector, expectedInstallDirectory,
                    validateJournalEvidence);
                if (error != null) return error;
            } else if (transaction.ServiceUpdate != null) {
                return "Service update state is not valid for this operation.";
            }
            if (transaction.Operation == ProtectionTransitionOperation.InstallService) {
                string error = GetInstallOperationError(
                    transaction.InstallOperation, transaction.Stage,
                    expectedInstallDirectory);
                if (error != null) return error;
            } else if (transaction.InstallOperation != null) {
                return "Service install state is not valid for this operation.";
            }
            // Uninstall carries no substate object, only its stage enum, which must stay None for
            // every other operation.
            if (transaction.Operation
                != ProtectionTransitionOperation.Uninstall
                && transaction.UninstallStage
                    != ServiceUninstallStage.None)
                return "Service uninstall stage is not valid for this operation.";

            return null;
        }

        /// <summary>
        /// Returns true when any marker shows work that was begun but not settled. Example: an
        /// owned device with OriginalReadOnly false, ReadOnlyChangeAttempted true and
        /// ReadOnlyChangeVerified false is unresolved; with both flags true it is resolved, and a
        /// device that was already read-only counts only if RestoreAttempted is set.
        /// </summary>
        static bool HasUnresolvedActiveEvidence(ProtectionTransaction transaction) {
            if (transaction.OfficialRestoreAttempted
                || transaction.CompatibilityRestoreAttempted
                || transaction.OfficialChangeAttempted
                && !transaction.OfficialChangeVerified
                || transaction.CompatibilityChangeAttempted
                && !transaction.CompatibilityChangeVerified)
                return true;
            // Null lists and null elements are skipped here because the disk loop above and
            // GetOwnedDevicesError report them.
            if (transaction.Disks != null) {
                foreach (var snapshot in transaction.Disks) {
                    if (snapshot != null && (snapshot.RestoreAttempted
                        || snapshot.ChangeAttempted
                        && !snapshot.ChangeVerified)) return true;
                }
            }
            if (transaction.OwnedDevices != null) {
                foreach (var owned in transaction.OwnedDevices) {
                    if (owned != null && (owned.RestoreAttempted
                        || (!owned.OriginalReadOnly
                        && (!owned.ReadOnlyChangeAttempted
                        || !owned.ReadOnlyChangeVerified)))) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds an owned-device entry only when this process attempted the change on a qualifying
        /// USB disk. Because ChangeAttempted must be true, the WasReadOnly clause rejects every
        /// snapshot of a disk that was already read-only, so created entries always start writable.
        /// </summary>
        internal static bool TryCreateOwnedDeviceState(DiskSnapshot snapshot,
            out OwnedDeviceState owned) {
            owned = null;
            if (snapshot == null || !snapshot.ChangeAttempted
                || !HasSafeOwnedDisk(snapshot.Disk)
                || snapshot.WasReadOnly && (snapshot.ChangeAttempted
                || snapshot.RestoreAttempted))
                return false;
            string key;
            // A key-building failure surfaces as InvalidOperationException and becomes a false
            // result, with owned left null.
            try { key = DeviceAuthorizationKey.Build(snapshot.Disk); }
            catch (InvalidOperationException) { return false; }
            // Markers are copied as they are, so an unverified or restore-attempted snapshot
            // yields an entry that HasUnresolvedActiveEvidence still flags.
            owned = new OwnedDeviceState {
                DeviceKey = key,
                Disk = snapshot.Disk,
                OriginalReadOnly = snapshot.WasReadOnly,
                ReadOnlyChangeAttempted = snapshot.ChangeAttempted,
                ReadOnlyChangeVerified = snapshot.ChangeVerified,
                RestoreAttempted = snapshot.RestoreAttempted
            };
            return true;
        }

        /// <summary>
        /// Checks the mode pair, the version step and the transaction stage for each operation. An
        /// operation without a case here adds no constraint. SwitchMode, AddAllowedDevice and
        /// RemoveAllowedDevice are the cases that advance the configuration version; every other
        /// case keeps it equal.
        /// </summary>
        static string GetOperationError(ProtectionTransaction transaction) {
            bool sourceSafe = IsSafeConfigurationMode(transaction.Mode);
            bool targetSafe = IsSafeConfigurationMode(transaction.TargetMode);
            switch (transaction.Operation) {
                case ProtectionTransitionOperation.None:
                    if (!sourceSafe || !targetSafe)
                        return "Protection transaction operation mode is invalid.";
                    if (transaction.TargetMode != transaction.Mode)
                        return "Protection transaction operation mode is invalid.";
                    if (transaction.TargetConfigurationVersion
                        != transaction.SourceConfigurationVersion)
                        return "Protection transaction operation version is invalid.";
                    break;
                // Example: Mode AllReadOnly and TargetMode DeviceManaged with source version 4 and
                // target 5 in Preparing passes; a target of 4 or 6, or Stage Active, fails.
                case ProtectionTransitionOperation.SwitchMode:
                    if (!sourceSafe || !targetSafe
                        || transaction.TargetMode == transaction.Mode)
                        return "Protection transaction operation mode is invalid.";
                    if (!IsNextConfigurationVersion(transaction))
                        return "Protection transaction operation version is invalid.";
                    if (transaction.Stage == TransactionStage.Active)
                        return "Protection transaction operation stage is invalid.";
                    break;
                // Allowed-device edits require DeviceManaged both before and after the
                // transaction.
                case ProtectionTransitionOperation.AddAllowedDevice:
                case ProtectionTransitionOperation.RemoveAllowedDevice:
                    if (transaction.Mode != ProtectionMode.DeviceManaged
                        || transaction.TargetMode
                            != ProtectionMode.DeviceManaged)
                        return "Protection transaction operation mode is invalid.";
                    if (!IsNextConfigurationVersion(transaction))
                        return "Protection transaction operation version is invalid.";
                    if (transaction.Stage == TransactionStage.Active)
                        return "Protection transaction operation stage is invalid.";
                    break;
                // Uninstall may start from any of the three configuration modes, but it must
                // target None without bumping the version.
                case ProtectionTransitionOperation.Uninstall:
                    if (!sourceSafe || transaction.TargetMode != ProtectionMode.None)
                        return "Protection transaction operation mode is invalid.";
                    if (transaction.TargetConfigurationVersion
                        != transaction.SourceConfigurationVersion)
                        return "Protection transaction operation version is invalid.";
                    if (transaction.Stage == TransactionStage.Active)
                        return "Protection transaction operation stage is invalid.";
                    break;
                // Service updates keep the mode unchanged and accept only None or AllReadOnly.
                case ProtectionTransitionOperation.UpdateService:
                    if (transaction.Mode != transaction.TargetMode
                        || (transaction.TargetMode != ProtectionMode.None
                        && transaction.TargetMode
                            != ProtectionMode.AllReadOnly))
                        return "Protection transaction operation mode is invalid.";
                    if (transaction.TargetConfigurationVersion
                        != transaction.SourceConfigurationVersion)
                        return "Protection transaction operation version is invalid.";
                    if (transaction.Stage == TransactionStage.Active)
                        return "Protection transaction operation stage is invalid.";
                    break;
                // Reconciliation needs an unchanged AllReadOnly or DeviceManaged mode and runs
                // only in Preparing or RecoveryRequired, so Restoring is rejected as well as
                // Active.
                case ProtectionTransitionOperation.ReconcileDevices:
                    if (transaction.Mode != transaction.TargetMode
                        || transaction.Mode != ProtectionMode.AllReadOnly
                        && transaction.Mode != ProtectionMode.DeviceManaged)
                        return "Protection transaction operation mode is invalid.";
                    if (transaction.TargetConfigurationVersion
                        != transaction.SourceConfigurationVersion)
                        return "Protection transaction operation version is invalid.";
                    if (transaction.Stage != TransactionStage.Preparing
                        && transaction.Stage != TransactionStage.RecoveryRequired)
                        return "Protection transaction operation stage is invalid.";
                    break;
                // Install requires None on both sides and, like reconciliation, only the Preparing
                // or RecoveryRequired stage.
                case ProtectionTransitionOperation.InstallService:
                    if (transaction.Mode != ProtectionMode.None
                        || transaction.TargetMode != ProtectionMode.None)
                        return "Protection transaction operation mode is invalid.";
                    if (transaction.TargetConfigurationVersion
                        != transaction.SourceConfigurationVersion)
                        return "Protection transaction operation version is invalid.";
                    if (transaction.Stage != TransactionStage.Preparing
                        && transaction.Stage != TransactionStage.RecoveryRequired)
                        return "Protection transaction operation stage is invalid.";
                    break;
            }
            return null;
        }

        /// <summary>
        /// The three modes accepted as configuration states; any other value fails the operations
        /// that call this.
        /// </summary>
        static bool IsSafeConfigurationMode(ProtectionMode mode) {
            return mode == ProtectionMode.None
                || mode == ProtectionMode.AllReadOnly
                || mode == ProtectionMode.DeviceManaged;
        }

        /// <summary>
        /// The bound keeps SourceConfigurationVersion + 1 from overflowing: a source of
        /// long.MaxValue returns false before the sum is formed. Example: a source of 7 requires a
        /// target of exactly 8.
        /// </summary>
        static bool IsNextConfigurationVersion(ProtectionTransaction transaction) {
            return transaction.SourceConfigurationVersion < long.MaxValue
                && transaction.TargetConfigurationVersion
                    == transaction.SourceConfigurationVersion + 1;
        }

        /// <summary>
        /// Each entry must be well formed, carry the key recomputed from its own disk and be unique
        /// by ordinal key; the first bad entry ends the check.
        /// </summary>
        static string GetOwnedDevicesError(List<OwnedDeviceState> devices) {
            if (devices == null)
                return "Protection transaction owned devices are required.";
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var owned in devices) {
                if (owned == null
                    || !DevicePolicyConfigurationValidator.IsLowerHexKey(owned.DeviceKey)
                    || !HasSafeOwnedDisk(owned.Disk))
                    return "Protection transaction contains invalid owned device state.";
                string recomputed;
                try { recomputed = DeviceAuthorizationKey.Build(owned.Disk); }
                catch (InvalidOperationException) {
                    return "Protection transaction contains invalid owned device state.";
                }
                // Comparing against the recomputed key stops an entry from claiming a key derived
                // from some other disk, and keys.Add returns false on a duplicate.
                if (!string.Equals(owned.DeviceKey, recomputed, StringComparison.Ordinal)
                    || !keys.Add(owned.DeviceKey))
                    return "Protection transaction owned device key is invalid.";
                // A restore or a verification requires an attempt, and a disk that was already
                // read-only may carry no marker at all, which matches what
                // TryCreateOwnedDeviceState produces.
                if ((owned.RestoreAttempted && !owned.ReadOnlyChangeAttempted)
                    || (owned.ReadOnlyChangeVerified && !owned.ReadOnlyChangeAttempted)
                    || (owned.OriginalReadOnly && (owned.ReadOnlyChangeAttempted
                        || owned.ReadOnlyChangeVerified || owned.RestoreAttempted)))
                    return "Protection transaction owned device markers are invalid.";
            }
            return null;
        }

        /// <summary>
        /// A disk qualifies only if it is USB, present and not system related, its identity, bus
        /// type and system association were determined reliably, its size is positive, its
        /// identity, instance and device path are non-blank, and the path passes the physical drive
        /// check.
        /// </summary>
        static bool HasSafeOwnedDisk(UsbDisk disk) {
            return disk != null && disk.IsUsb && !disk.IsSystemRelated
                && disk.IsMediaPresent && disk.IdentityReliable
                && disk.SystemAssociationKnown && disk.BusTypeKnown
                && disk.Size > 0 && !string.IsNullOrWhiteSpace(disk.Identity)
                && !string.IsNullOrWhiteSpace(disk.PnpInstanceId)
                && !string.IsNullOrWhiteSpace(disk.DevicePath)
                && PhysicalDiskPathValidator.IsValid(disk.DevicePath);
        }

        /// <summary>
        /// Pairs each update stage with the transaction stages it may appear in. Forward stages
        /// need Rollback false and Preparing or RecoveryRequired, reverse stages need Restoring or
        /// RecoveryRequired, and Completed follows the Rollback flag. Any other stage, and any
        /// Active transaction, fails.
        /// </summary>
        static bool IsValidUpdateStageCombination(ServiceUpdateState update,
            TransactionStage transactionStage) {
            if (update == null || transactionStage == TransactionStage.Active) return false;
            bool forward = update.Stage == ServiceUpdateStage.Staged
                || update.Stage == ServiceUpdateStage.StageCopyAttempted
                || update.Stage == ServiceUpdateStage.StopAttempted
                || update.Stage == ServiceUpdateStage.ReplaceAttempted
                || update.Stage
                    == ServiceUpdateStage.BackupInstalledAttempted
                || update.Stage
                    == ServiceUpdateStage.InstallReplacementAttempted
                || update.Stage == ServiceUpdateStage.StartNewAttempted
                || update.Stage == ServiceUpdateStage.PingNewAttempted
                || update.Stage
                    == ServiceUpdateStage.CommitOwnershipAttempted
                || update.Stage == ServiceUpdateStage.DeleteBackupAttempted;
            bool reverse = update.Stage
                    == ServiceUpdateStage.RollbackStopAttempted
                || update.Stage
                    == ServiceUpdateStage.RollbackRetainReplacementAttempted
                || update.Stage
                    == ServiceUpdateStage.RollbackRestorePreviousAttempted
                || update.Stage
                    == ServiceUpdateStage.RollbackReplaceAttempted
                || update.Stage
                    == ServiceUpdateStage.ReverseOwnershipCasAttempted
                || update.Stage == ServiceUpdateStage.RollbackStartAttempted
                || update.Stage
                    == ServiceUpdateStage.DeleteRolledBackStageAttempted;
            if (forward)
                return !update.Rollback
                    && (transactionStage == TransactionStage.Preparing
                    || transactionStage == TransactionStage.RecoveryRequired);
            // RollbackReplaceAttempted and RollbackStartAttempted pass even with Rollback false,
            // while the other reverse stages require Rollback true. Example: RollbackStopAttempted
            // with Rollback false in Restoring returns false.
            if (reverse) {
                bool replacementStarted = update.Stage
                        == ServiceUpdateStage.RollbackReplaceAttempted
                    || update.Stage
                        == ServiceUpdateStage.RollbackStartAttempted;
                return (update.Rollback || replacementStarted)
                    && (transactionStage == TransactionStage.Restoring
                    || transactionStage == TransactionStage.RecoveryRequired);
            }
            if (update.Stage == ServiceUpdateStage.Completed)
                return update.Rollback
                    ? transactionStage == TransactionStage.Restoring
                        || transactionStage == TransactionStage.RecoveryRequired
                    : transactionStage == TransactionStage.Preparing
                        || transactionStage == TransactionStage.RecoveryRequired;
            return false;
        }

        /// <summary>
        /// Checks run in order: stage, paths, optional filesystem evidence, digests, versions.
        /// Because evidence comes before the digest and version checks, a record with well-formed
        /// paths is inspected even when a later field would fail.
        /// </summary>
        static string GetServiceUpdateError(ServiceUpdateState update,
            TransactionStage transactionStage,
            IServiceUpdateJournalEvidenceInspector pathInspector,
            string expectedInstallDirectory, bool validateJournalEvidence) {
            if (update == null) return "Service update state is required.";
            if (!Enum.IsDefined(typeof(ServiceUpdateStage), update.Stage))
                return "Service update stage is invalid.";
            if (!IsValidUpdateStageCombination(update, transactionStage))
                return "Service update stage is invalid for the transaction stage.";
            // The installed path must end in the fixed executable leaf and the staged path in a
            // stage- leaf with a nonce, both directly inside the expected install folder.
            if (!IsCanonicalUpdatePath(update.InstalledPath,
                InstalledExecutableName, expectedInstallDirectory)
                || !IsCanonicalUpdatePath(update.StagedPath, "stage-",
                expectedInstallDirectory))
                return "Service update path is invalid.";
            // At ReplaceAttempted and every later stage, including the rollback stages and
            // Completed, a canonical backup path is required; at Staged it must be absent. Neither
            // rule applies at StageCopyAttempted or StopAttempted, though a backup value present
            // there still enters the distinctness and evidence checks.
            if (update.Stage != ServiceUpdateStage.Staged
                    && update.Stage != ServiceUpdateStage.StageCopyAttempted
                    && update.Stage != ServiceUpdateStage.StopAttempted) {
                if (!IsCanonicalUpdatePath(update.BackupPath, "backup-",
                    expectedInstallDirectory))
                    return "Service update backup path is invalid.";
            } else if (update.Stage == ServiceUpdateStage.Staged
                && update.BackupPath != null) {
                return "Service update backup path is not valid at this stage.";
            }
            // The copy source is checked for canonical absolute form only at StageCopyAttempted.
            if (update.Stage == ServiceUpdateStage.StageCopyAttempted
                && !IsCanonicalAbsolutePath(update.SourcePath))
                return "Service update source path is invalid.";
            // Case is ignored, so C:\Dir\A.exe and c:\dir\a.exe count as the same path and fail.
            if (string.Equals(update.InstalledPath, update.StagedPath,
                StringComparison.OrdinalIgnoreCase)
                || update.BackupPath != null
                && (string.Equals(update.InstalledPath, update.BackupPath,
                StringComparison.OrdinalIgnoreCase)
                || string.Equals(update.StagedPath, update.BackupPath,
                StringComparison.OrdinalIgnoreCase)))
                return "Service update paths must be distinct.";
            // Skipped by GetStructuralError; otherwise an unstable or missing observation throws
            // SecurityException, while a rule failure on a stable observation returns a message.
            if (validateJournalEvidence) {
                string evidenceError = GetServiceUpdateJournalEvidenceError(update,
                    pathInspector, expectedInstallDirectory);
                if (evidenceError != null) return evidenceError;
            }
            // Both digests must be lowercase hex keys and must differ, so an update to identical
            // bytes is refused.
            if (!IsLowerSha256(update.PreviousSha256)
                || !IsLowerSha256(update.ReplacementSha256)
                || string.Equals(update.PreviousSha256,
                    update.ReplacementSha256, StringComparison.Ordinal))
                return "Service update digest is invalid.";
            // Versions compare numerically by component: previous 1.9 with replacement 1.10 passes
            // because minor 10 exceeds 9, while an equal version or a downgrade fails.
            Version previous, replacement;
            if (!TryCanonicalVersion(update.PreviousVersion, out previous)
                || !TryCanonicalVersion(update.ReplacementVersion, out replacement)
                || replacement.CompareTo(previous) <= 0)
                return "Service update version is invalid.";
            return null;
        }

        /// <summary>
        /// Install checks use no filesystem evidence; they pin every path to the expected folder,
        /// require canonical GUID, digest, time and version values, and tie directory ownership to
        /// the stage.
        /// </summary>
        static string GetInstallOperationError(InstallOperationState install,
            TransactionStage transactionStage, string expectedInstallDirectory) {
            if (install == null) return "Service install state is required.";
            if (!Enum.IsDefined(typeof(ServiceInstallStage), install.Stage)
                || transactionStage != TransactionStage.Preparing
                && transactionStage != TransactionStage.RecoveryRequired)
                return "Service install stage is invalid.";
            string expectedDirectory;
            try {
                // Uses the same default folder as IsCanonicalUpdatePath; trailing separators are
                // trimmed so the string comparison below is exact.
                expectedDirectory = expectedInstallDirectory ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "TALRANO_TalveDex_USBRO_");
                expectedDirectory = Path.GetFullPath(expectedDirectory).TrimEnd(
                    Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            } catch (Exception exception) {
                // Fatal runtime exceptions propagate; any other failure to resolve the folder
                // becomes a plain validation message.
                if (IsCritical(exception)) throw;
                return "Service install directory is invalid.";
            }
            Version planned;
            // The install directory must resolve to the expected folder, the source, installed and
            // staged paths must be pairwise distinct ignoring case, and the planned identifiers
            // must be in canonical form.
            if (string.IsNullOrWhiteSpace(install.InstallDirectoryPath)
                || !string.Equals(Path.GetFullPath(
                        install.InstallDirectoryPath).TrimEnd(
                        Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    expectedDirectory, StringComparison.OrdinalIgnoreCase)
                || !IsCanonicalUpdatePath(install.InstalledPath,
                    InstalledExecutableName, expectedDirectory)
                || !IsCanonicalUpdatePath(install.StagedPath, "stage-",
                    expectedDirectory)
                || string.Equals(install.InstalledPath, install.StagedPath,
                    StringComparison.OrdinalIgnoreCase)
                || !IsLowerSha256(install.PlannedSha256)
                || !IsCanonicalAbsolutePath(install.SourcePath)
                || string.Equals(install.SourcePath, install.InstalledPath,
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(install.SourcePath, install.StagedPath,
                    StringComparison.OrdinalIgnoreCase)
                || !IsCanonicalGuid(install.PlannedInstallationId)
                || install.PlannedInstalledUtc == default(DateTime)
                || install.PlannedInstalledUtc.Kind
                    != DateTimeKind.Utc)
                return "Service install evidence is invalid.";
            // Parsed only to confirm canonical form; no comparison against another version is made
            // here.
            if (!TryCanonicalVersion(install.PlannedVersion, out planned))
                return "Service install version is invalid.";
            // DirectoryCreatedByOperation may be false only at DirectoryCreateAttempted; every
            // other stage must show that the folder was created by this operation.
            if (install.Stage != ServiceInstallStage.DirectoryCreateAttempted
                && !install.DirectoryCreatedByOperation)
                return "Service install directory ownership is invalid.";
            return null;
        }

        /// <summary>
        /// Requires an exact ordinal round trip through Path.GetFullPath. Example: C:\a\..\b
        /// normalizes to C:\b and fails, as do relative paths and values with surrounding spaces.
        /// </summary>
        static bool IsCanonicalAbsolutePath(string value) {
            if (string.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value)
                || !string.Equals(value, value.Trim(), StringComparison.Ordinal))
                return false;
            try {
                return string.Equals(value, Path.GetFullPath(value),
                    StringComparison.Ordinal);
            } catch (Exception exception) {
                if (IsCritical(exception)) throw;
                return false;
            }
        }

        /// <summary>
        /// Accepts only the hyphenated D form that round-trips: Guid.ToString emits lowercase, so
        /// an uppercase GUID fails, and the all-zero GUID is refused.
        /// </summary>
        static bool IsCanonicalGuid(string value) {
            Guid parsed;
            return value != null
                && Guid.TryParseExact(value, "D", out parsed)
                && parsed != Guid.Empty
                && string.Equals(value, parsed.ToString("D"),
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// A path passes only if it is rooted with no surrounding spaces, equals its full form
        /// ignoring case, sits directly in the expected folder, has a canonical leaf with no stream
        /// colon, and its leaf is either the installed name or the prefix plus a nonce.
        /// </summary>
        static bool IsCanonicalUpdatePath(string value,
            string requiredLeafOrPrefix, string expectedInstallDirectory) {
            if (string.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value)
                || !string.Equals(value, value.Trim(), StringComparison.Ordinal))
                return false;
            string path, expectedDirectory, leaf, root;
            int rootLength;
            try {
                path = Path.GetFullPath(value);
                // A null expected folder means the fixed folder under Program Files; a blank
                // Program Files lookup rejects the path instead of combining into a relative
                // folder that would resolve against the current directory.
                if (expectedInstallDirectory == null) {
                    string program = Environment.GetFolderPath(
                        Environment.SpecialFolder.ProgramFiles);
                    if (string.IsNullOrWhiteSpace(program)) return false;
                    expectedDirectory = Path.GetFullPath(Path.Combine(program,
                        "TALRANO_TalveDex_USBRO_"));
                } else {
                    expectedDirectory = Path.GetFullPath(
                        expectedInstallDirectory);
                }
                expectedDirectory = expectedDirectory.TrimEnd(
                    Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            } catch (Exception exception) {
                if (IsCritical(exception)) throw;
                return false;
            }
            leaf = Path.GetFileName(path);
            // Equality with the full path rejects relative segments such as .., and the parent
            // check forbids nesting. Example: a stage leaf inside a sub folder of the expected
            // directory fails because its parent is that sub folder.
            if (!string.Equals(value, path, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Path.GetDirectoryName(path),
                    expectedDirectory, StringComparison.OrdinalIgnoreCase)
                || !SecureAtomicStateFile<ProtectionTransaction>
                    .IsCanonicalWindowsLeafName(leaf))
                return false;
            root = Path.GetPathRoot(path);
            rootLength = root == null ? 0 : root.Length;
            // A colon after the root would name an NTFS alternate data stream, as in
            // file.exe:extra, so any such colon fails.
            if (path.IndexOf(':', rootLength) >= 0) return false;
            // The installed name is matched exactly; any other argument is treated as a prefix for
            // a nonce leaf.
            if (string.Equals(requiredLeafOrPrefix, InstalledExecutableName,
                StringComparison.Ordinal)) {
                if (!string.Equals(leaf, InstalledExecutableName,
                    StringComparison.Ordinal)) return false;
            } else if (!IsControlledExecutableLeaf(leaf, requiredLeafOrPrefix)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Takes two observations of the same path set, requires them to match, then judges the
        /// second. Any non-critical exception, including the one thrown below for a changed
        /// observation, is replaced by one generic SecurityException, so callers get the same type
        /// and message whatever the cause.
        /// </summary>
        static string GetServiceUpdateJournalEvidenceError(
            ServiceUpdateState update,
            IServiceUpdateJournalEvidenceInspector pathInspector,
            string expectedInstallDirectory) {
            // Thrown outside the try, so this message reaches the caller unchanged.
            if (pathInspector == null)
                throw new System.Security.SecurityException("Service update path validation is unavailable.");
            try {
                string expectedDirectory = expectedInstallDirectory ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "TALRANO_TalveDex_USBRO_");
                expectedDirectory = Path.GetFullPath(expectedDirectory).TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
                // The backup path is added only when set; both observations must hold an entry for
                // every path in this list.
                var paths = new List<string> {
                    update.InstalledPath, update.StagedPath
                };
                if (update.BackupPath != null) paths.Add(update.BackupPath);
                // Two back-to-back captures expose a change made while the observation was taken;
                // they say nothing about the state after this method returns.
                var first = pathInspector.CaptureEphemeralJournalEvidence(
                    expectedDirectory, paths);
                var second = pathInspector.CaptureEphemeralJournalEvidence(
                    expectedDirectory, paths);
                if (!SameJournalEvidence(first, second, paths))
                    throw new System.Security.SecurityException(
                        "Service update path observation changed.");
                return ValidateStableJournalEvidence(second, expectedDirectory,
                    paths);
            } catch (Exception exception) {
                if (IsCritical(exception)) throw;
                throw new System.Security.SecurityException(
                    "Service update path validation failed.");
            }
        }

        /// <summary>
        /// An absent directory passes only while no listed file exists; an existing one must be a
        /// non-reparse directory whose final path is the expected folder. Each existing file must
        /// be a plain single-link file whose parent identity and final parent path match that
        /// directory, and no two may share an identity. Missing observations throw instead of
        /// returning a message.
        /// </summary>
        static string ValidateStableJournalEvidence(
            ServiceUpdateJournalEvidenceObservation observation,
            string directory, IList<string> paths) {
            if (observation == null || observation.Directory == null)
                throw new System.Security.SecurityException(
                    "Service update path observation is incomplete.");
            var directoryState = observation.Directory;
            if (directoryState.Exists
                && ((directoryState.Attributes
                        & System.IO.FileAttributes.Directory) == 0
                    || (directoryState.Attributes
                        & System.IO.FileAttributes.ReparsePoint) != 0
                    || !directoryState.IsPlausibleForJournal
                    || !SameCanonicalPath(directoryState.FinalPath, directory)))
                return "Service update directory is invalid.";
            var identities = new List<ServiceUpdateJournalEvidenceFileIdentity>();
            foreach (var path in paths) {
                ServiceUpdateJournalEvidenceFileObservation state;
                if (!observation.Files.TryGetValue(path, out state)
                    || state == null)
                    throw new System.Security.SecurityException(
                        "Service update path observation is incomplete.");
                if (!state.Exists) continue;
                if (!directoryState.Exists)
                    return "Service update file parent is invalid.";
                if ((state.Attributes
                        & (System.IO.FileAttributes.Directory
                            | System.IO.FileAttributes.ReparsePoint)) != 0)
                    return "Service update file attributes are invalid.";
                if (!state.IsPlausibleForJournal)
                    return "Service update journal evidence is implausible.";
                // A count above 1 means the same data is also reachable under another name; a
                // count of 0 fails as well.
                if (state.NumberOfLinks != 1)
                    return "Service update file link count is invalid.";
                var parentIdentity = state.ParentIdentity;
                if (!parentIdentity.Equals(directoryState.Identity))
                    return "Service update file parent identity is invalid.";
                if (!SameCanonicalPath(state.FinalParentPath,
                    directoryState.FinalPath))
                    return "Service update file parent path is invalid.";
                // At most three paths are listed (installed, staged, backup), so each identity is
                // compared against at most two earlier ones.
                foreach (var existing in identities) {
                    if (existing.Equals(state.Identity))
                        return "Service update paths identify the same file.";
                }
                identities.Add(state.Identity);
            }
            return null;
        }

        /// <summary>
        /// True only when both captures exist, agree on the directory and agree on every listed
        /// file; a path missing from either capture counts as a change.
        /// </summary>
        static bool SameJournalEvidence(
            ServiceUpdateJournalEvidenceObservation first,
            ServiceUpdateJournalEvidenceObservation second,
            IList<string> paths) {
            if (first == null || second == null
                || !SameDirectoryJournalEvidence(first.Directory, second.Directory))
                return false;
            foreach (var path in paths) {
                ServiceUpdateJournalEvidenceFileObservation firstFile;
                ServiceUpdateJournalEvidenceFileObservation secondFile;
                if (!first.Files.TryGetValue(path, out firstFile)
                    || !second.Files.TryGetValue(path, out secondFile)
                    || !SameFileJournalEvidence(firstFile, secondFile))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Two absent directories match without comparing further fields; when both are present,
        /// attributes, plausibility, identity and final path must all agree.
        /// </summary>
        static bool SameDirectoryJournalEvidence(
            ServiceUpdateJournalEvidenceDirectoryObservation first,
            ServiceUpdateJournalEvidenceDirectoryObservation second) {
            if (first == null || second == null
                || first.Exists != second.Exists)
                return false;
            return !first.Exists
                || first.Attributes == second.Attributes
                && first.IsPlausibleForJournal == second.IsPlausibleForJournal
                && first.Identity.Equals(second.Identity)
                && SameCanonicalPath(first.FinalPath,
                    second.FinalPath);
        }

        /// <summary>
        /// Files also compare parent identity and link count, so a replaced file or a new hard link
        /// between the captures shows up as a change.
        /// </summary>
        static bool SameFileJournalEvidence(
            ServiceUpdateJournalEvidenceFileObservation first,
            ServiceUpdateJournalEvidenceFileObservation second) {
            if (first == null || second == null
                || first.Exists != second.Exists)
                return false;
            return !first.Exists
                || first.Attributes == second.Attributes
                && first.IsPlausibleForJournal == second.IsPlausibleForJournal
                && first.Identity.Equals(second.Identity)
                && first.ParentIdentity.Equals(second.ParentIdentity)
                && first.NumberOfLinks == second.NumberOfLinks
                && SameCanonicalPath(first.FinalParentPath, second.FinalParentPath);
        }

        /// <summary>
        /// Null equals only null. Both sides are expanded and stripped of trailing separators, then
        /// compared ignoring case, so C:\Dir\ and c:\dir match; a path that GetFullPath rejects
        /// compares unequal.
        /// </summary>
        static bool SameCanonicalPath(string first, string second) {
            if (first == null || second == null)
                return first == second;
            try {
                return string.Equals(Path.GetFullPath(first).TrimEnd(
                        Path.DirectorySeparatorChar,
                        Path.AltDirectorySeparatorChar),
                    Path.GetFullPath(second).TrimEnd(
                        Path.DirectorySeparatorChar,
                        Path.AltDirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase);
            } catch (Exception exception) {
                if (IsCritical(exception)) throw;
                return false;
            }
        }

        /// <summary>
        /// A valid leaf is the prefix, then 32 lowercase hex digits from a non-empty GUID in N
        /// form, then a lowercase .exe. Example: the prefix stage- requires a leaf of exactly 6 +
        /// 32 + 4 = 42 characters.
        /// </summary>
        static bool IsControlledExecutableLeaf(string leaf, string prefix) {
            if (leaf == null
                || !leaf.StartsWith(prefix, StringComparison.Ordinal)
                || !leaf.EndsWith(".exe", StringComparison.Ordinal)
                || leaf.Length
                    != prefix.Length + 32 + ".exe".Length)
                return false;
            string nonce = leaf.Substring(prefix.Length, 32);
            Guid parsed;
            return Guid.TryParseExact(nonce, "N", out parsed)
                && parsed != Guid.Empty
                && string.Equals(nonce, parsed.ToString("N"),
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// Digest format uses the same lowercase hex key rule that is applied to device keys.
        /// </summary>
        static bool IsLowerSha256(string value) {
            return DevicePolicyConfigurationValidator.IsLowerHexKey(value);
        }

        /// <summary>
        /// Accepts only strings that Version prints back unchanged. Example: 1.02 parses to 1.2 and
        /// fails the round trip, and a single component such as 1 fails because Version.TryParse
        /// needs at least a major and a minor part.
        /// </summary>
        static bool TryCanonicalVersion(string value, out Version parsed) {
            parsed = null;
            return !string.IsNullOrWhiteSpace(value)
                && value.Length <= MaximumVersionLength
                && string.Equals(value, value.Trim(), StringComparison.Ordinal)
                && Version.TryParse(value, out parsed)
                && string.Equals(value, parsed.ToString(), StringComparison.Ordinal);
        }

        /// <summary>
        /// These exceptions are rethrown by the catch-all handlers in this class instead of being
        /// turned into a validation result.
        /// </summary>
        static bool IsCritical(Exception exception) {
            return exception is OutOfMemoryException
                || exception is StackOverflowException
                || exception is ThreadAbortException;
        }
    }
}
