/*
 * Reconciles the read-only attribute of attached USB disks against a device policy and a persisted
 * ownership journal. Reconcile first takes a lease from the operation gate and rechecks the
 * protection intent while holding it. ReconcileCore then loads the configuration, enumerates disks
 * and lets the arrival fail-safe end the run early. In Off mode it only inspects disks; otherwise
 * ReconcileProtected sends each disk through ReconcileReadOnly or ReconcileAllowed. Those record
 * attempted, verified and restore markers in the shared journal and save a checkpoint before every
 * attribute change, then confirm each change by enumerating the disks again. Failures are
 * collected as per-device errors, and the journal's final stage is saved after the loop.
 */
using System;
using System.Collections.Generic;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Keeps no per-run state in fields. Each run's state lives in locals and in the journal object
    /// loaded for that run, which the per-disk helpers mutate in place.
    /// </summary>
    internal sealed class UsbDeviceRuleReconciler : IUsbDeviceRuleReconciler
    {
        private readonly IUsbDiskInventory inventory;
        private readonly IDiskAttributeGateway attributes;
        /// <summary>
        /// Reads and writes the ProtectionTransaction ownership journal. Every save goes through
        /// SaveJournal, which validates first.
        /// </summary>
        private readonly IProtectionStateStore journalStore;
        private readonly IDevicePolicyStore configurationStore;
        private readonly IGlobalWritePolicyProbe writePolicies;
        private readonly IProtectionOperationGate operationGate;
        private readonly IProtectionIntentReader intentReader;
        /// <summary>
        /// Consulted once per run in ReconcileCore, before the Off/protected split. A non-null
        /// result from it replaces the whole reconciliation.
        /// </summary>
        private readonly IDeviceArrivalFailSafe arrivalFailSafe;

        /// <summary>
        /// Supplies a default intent reader that always reports Protect. With it, the in-gate
        /// intent check never stops the run.
        /// </summary>
        internal UsbDeviceRuleReconciler(
            IUsbDiskInventory inventory,
            IDiskAttributeGateway attributes,
            IProtectionStateStore journal,
            IDevicePolicyStore configuration,
            IGlobalWritePolicyProbe writePolicies,
            IProtectionOperationGate gate)
            : this(
                inventory,
                attributes,
                journal,
                configuration,
                writePolicies,
                gate,
                new DefaultProtectIntentReader())
        {
        }

        /// <summary>
        /// Supplies NullDeviceArrivalFailSafe.Instance as the fail-safe. It is the only constructor
        /// that assigns fields; the other two chain into it.
        /// </summary>
        internal UsbDeviceRuleReconciler(
            IUsbDiskInventory inventory,
            IDiskAttributeGateway attributes,
            IProtectionStateStore journal,
            IDevicePolicyStore configuration,
            IGlobalWritePolicyProbe writePolicies,
            IProtectionOperationGate gate,
            IProtectionIntentReader intentReader)
            : this(
                inventory,
                attributes,
                journal,
                configuration,
                writePolicies,
                gate,
                intentReader,
                NullDeviceArrivalFailSafe.Instance)
        {
        }

        internal UsbDeviceRuleReconciler(
            IUsbDiskInventory inventory,
            IDiskAttributeGateway attributes,
            IProtectionStateStore journal,
            IDevicePolicyStore configuration,
            IGlobalWritePolicyProbe writePolicies,
            IProtectionOperationGate gate,
            IProtectionIntentReader intentReader,
            IDeviceArrivalFailSafe arrivalFailSafe)
        {
            // The exception names are the constructor parameter names, not the field names:
            // "journal" rather than journalStore.
            if (inventory == null) throw new ArgumentNullException("inventory");
            if (attributes == null) throw new ArgumentNullException("attributes");
            if (journal == null) throw new ArgumentNullException("journal");
            if (configuration == null) throw new ArgumentNullException("configuration");
            if (writePolicies == null) throw new ArgumentNullException("writePolicies");
            if (gate == null) throw new ArgumentNullException("gate");
            if (intentReader == null) throw new ArgumentNullException("intentReader");
            if (arrivalFailSafe == null) throw new ArgumentNullException("arrivalFailSafe");
            this.inventory = inventory; this.attributes = attributes;
            this.journalStore = journal; this.configurationStore = configuration;
            this.writePolicies = writePolicies; this.operationGate = gate;
            this.intentReader = intentReader; this.arrivalFailSafe = arrivalFailSafe;
        }

        /// <summary>
        /// Never throws for gate or reconciliation problems. Each failure becomes a
        /// ReconciliationResult with an empty device list and one error.
        /// </summary>
        public ReconciliationResult Reconcile()
        {
            IProtectionOperationLease lease;
            // A throwing gate and a null lease both map to USB-OPERATION-GATE. A lease that exists
            // but was not acquired maps to USB-OPERATION-BUSY.
            try { lease = operationGate.TryAcquire(); }
            catch (Exception ex) { return Failure("USB-OPERATION-GATE", "acquire-gate", "operation-gate", ex); }
            if (lease == null) return Failure("USB-OPERATION-GATE", "acquire-gate", "operation-gate", null);
            // The using block disposes the lease on every return path, including the busy and
            // intent-denied early returns.
            using (lease)
            {
                if (!lease.Acquired) return Failure("USB-OPERATION-BUSY", "acquire-gate", "operation-gate", null);
                // The intent is checked after the lease is held, so the decision and any attribute
                // changes happen under the same lease. A null return means continue.
                ReconciliationResult denied = CheckFinalIntentInsideGate();
                if (denied != null) return denied;
                // Any exception escaping ReconcileCore becomes USB-RECONCILE-FAILED. Journal
                // checkpoints saved before the exception stay persisted.
                try { return ReconcileCore(); }
                catch (Exception ex)
                { return Failure("USB-RECONCILE-FAILED", "reconcile-devices", "protection-state", ex); }
            }
        }

        /// <summary>
        /// Returns null when reconciliation may proceed; any non-null value is the final result.
        /// Read errors and invalid intent state are failures. A valid intent other than Undecided
        /// or Protect gives an empty result with no errors, so nothing is changed and nothing is
        /// reported.
        /// </summary>
        private ReconciliationResult CheckFinalIntentInsideGate()
        {
            ProtectionIntentState intent;
            try { intent = intentReader.Load(); }
            catch (Exception)
            {
                // Any exception from the reader is swallowed here and reported as a recoverable
                // failure, without exception details.
                return Failure(Error(
                    "XZKS-INTENT-READ", "锁内复检保护意图", "保护意图",
                    "无法读取保护意图，已跳过自动保护变更。", true));
            }
            // Validation runs before Intent is read. A state the validator rejects never reaches
            // the intent comparison below.
            if (ProtectionIntentStateValidator.GetError(intent) != null)
            {
                return Failure(Error(
                    "XZKS-INTENT-CORRUPT", "锁内复检保护意图", "保护意图",
                    "保护意图无效，已跳过自动保护变更。", true));
            }
            // Both Undecided and Protect fall through to null, so an undecided intent still lets
            // protection run.
            if (intent.Intent != ProtectionIntent.Undecided
                && intent.Intent != ProtectionIntent.Protect)
            {
                return new ReconciliationResult(
                    new List<DeviceRuleResult>(), new List<ProtectionError>());
            }
            return null;
        }

        /// <summary>
        /// The order is configuration, inventory, fail-safe, then the mode branch. Configuration
        /// and inventory problems stop the run before any disk is touched.
        /// </summary>
        private ReconciliationResult ReconcileCore()
        {
            DevicePolicyConfiguration configuration;
            // A missing stored configuration falls back to Off mode, version 0, with an empty
            // allowlist. Loaded and default configurations both pass through the validator.
            if (!configurationStore.TryLoad(out configuration)) configuration = DefaultConfiguration();
            if (DevicePolicyConfigurationValidator.GetError(configuration) != null)
                return Failure(Error("USB-CONFIG-INVALID", "load-configuration", "device-policy", "The device policy configuration is invalid.", true));

            IList<UsbDisk> disks = inventory.GetUsbDisks();
            // A null inventory is a failure. An empty list is not: it yields no disk results and,
            // in DeviceManaged mode, only Offline entries for the allowlist.
            if (disks == null) return Failure(Error("USB-INVENTORY", "enumerate-devices", "usb-inventory", "USB inventory is unavailable.", true));

            // The fail-safe sees the configuration and the disk list before mode branching, so it
            // also runs for Off configurations.
            ReconciliationResult arrivalFailureResult = arrivalFailSafe.ApplyBeforeReconcile(configuration, disks);
            if (arrivalFailureResult != null) return arrivalFailureResult;

            // Off mode never loads the journal and never changes disk attributes.
            if (configuration.Mode == ProtectionMode.Off) return InspectOff(disks);
            ProtectionTransaction journal; ProtectionError journalError;
            // Protected modes refuse to act unless a journal exists and matches this
            // configuration's mode and version.
            if (!TryLoadReconciliationJournal(configuration, out journal, out journalError))
                return Failure(journalError);
            return ReconcileProtected(configuration, journal, disks);
        }

        /// <summary>
        /// Reports each disk's current state in Off mode without writing anything. Disks without a
        /// safe key, and disks that share a key or a path with another disk, are reported as
        /// IdentityUnavailable.
        /// </summary>
        private ReconciliationResult InspectOff(IList<UsbDisk> disks)
        {
            List<DeviceRuleResult> results = new List<DeviceRuleResult>();
            List<ProtectionError> errors = new List<ProtectionError>();
            Dictionary<string, int> keyCounts = CountKeys(disks);
            Dictionary<string, int> pathCounts = CountPhysicalPaths(disks);
            foreach (UsbDisk disk in disks)
            {
                string key;
                // The short-circuit order matters. The dictionary lookups run only after
                // TrySafeKey succeeds, and that success guarantees the key and the validated path
                // are present in both count maps.
                if (!TrySafeKey(disk, out key) || keyCounts[key] != 1
                    || pathCounts[disk.DevicePath] != 1)
                {
                    ProtectionError error = IdentityError(); errors.Add(error);
                    results.Add(IdentityUnavailable(error)); continue;
                }
                try
                {
                    // The global policy is read only for writable disks. A read-only disk is
                    // reported as ExternalReadOnly whatever the global policy says.
                    bool readOnly = attributes.IsReadOnly(disk); ProtectionError globalError = null;
                    bool globallyRestricted = false;
                    if (!readOnly && !TryReadGlobalRestriction(out globallyRestricted,
                            out globalError))
                    {
                        errors.Add(globalError);
                        results.Add(DeviceError(key, disk, false, globalError));
                        continue;
                    }
                    // A writable disk under an active global restriction is reported as
                    // ExternalReadOnly with a non-recoverable conflict warning.
                    if (!readOnly && globallyRestricted)
                    {
                        ProtectionError conflict = GlobalPolicyConflict();
                        errors.Add(conflict);
                        results.Add(ExternalReadOnlyResult(disk, key, false, conflict));
                        continue;
                    }
                    // In Off mode desiredWritable is always false. The state is verified, and the
                    // source is ExternalRestriction only when the disk is read-only.
                    results.Add(new DeviceRuleResult(key,
                        DeviceDisplaySnapshot.FromVerifiedInventory(disk),
                        false, readOnly, true,
                        readOnly ? DeviceRuleState.ExternalReadOnly : DeviceRuleState.VerifiedWritable,
                        readOnly ? DeviceRuleSource.ExternalRestriction : DeviceRuleSource.None, UtcNow(), null));
                }
                catch (Exception ex) { ProtectionError error = FromException("USB-DISK-VERIFY", "inspect-off", "physical-disk", ex); errors.Add(error); results.Add(DeviceError(key, disk, false, error)); }
            }
            return new ReconciliationResult(results, errors);
        }

        /// <summary>
        /// Applies the protected modes to every enumerated disk, then reports allowlist entries
        /// that are absent and persists the journal's final stage. The journal is mutated in place
        /// by the per-disk helpers, and its stored copy advances through their checkpoints.
        /// </summary>
        private ReconciliationResult ReconcileProtected(DevicePolicyConfiguration configuration, ProtectionTransaction journal, IList<UsbDisk> disks)
        {
            List<DeviceRuleResult> results = new List<DeviceRuleResult>();
            List<ProtectionError> errors = new List<ProtectionError>();
            Dictionary<string, int> keyCounts = CountKeys(disks);
            Dictionary<string, int> pathCounts = CountPhysicalPaths(disks);
            HashSet<string> allowedKeys = AllowedKeys(configuration);
            // Collects the keys seen this run, used after the loop to find allowlisted devices
            // that are not present.
            HashSet<string> actualKeys = new HashSet<string>(StringComparer.Ordinal);
            // True when the loaded journal is already a reconcile in progress (Preparing or
            // RecoveryRequired). In that case checkpoints do not reset the stage, and the final
            // save runs even if no disk is changed.
            bool operationStarted = journal.Operation == ProtectionTransitionOperation.ReconcileDevices;
            // Set by any verification or evidence problem. At the end it sends the journal to
            // RecoveryRequired instead of Active.
            bool recoveryRequired = false;
            // Once a journal save fails, the stored journal may lag the in-memory one, so later
            // disks are not touched and the final save is skipped.
            bool persistenceFailed = false;

            foreach (UsbDisk disk in disks)
            {
                string key;
                if (!TrySafeKey(disk, out key))
                {
                    // A missing identity is a verification gap, not proof that
                    // ownership evidence is gone. Keep the evidence and require
                    // recovery rather than clearing the journal.
                    ProtectionError error = IdentityError(); errors.Add(error);
                    results.Add(IdentityUnavailable(error));
                    recoveryRequired = true; continue;
                }
                // The key is recorded before the duplicate check. Duplicated devices therefore
                // still count as present, and their allowlist entries are not reported Offline.
                actualKeys.Add(key);
                // For example, two disks producing the same key both have a count of 2, so both
                // are reported IdentityUnavailable and recovery is required.
                if (keyCounts[key] != 1 || pathCounts[disk.DevicePath] != 1)
                {
                    ProtectionError error = Error("USB-IDENTITY-DUPLICATE", "reconcile-devices", "device-key", "A USB device identity is duplicated.", true);
                    errors.Add(error); results.Add(IdentityUnavailable(error)); recoveryRequired = true; continue;
                }
                // After a failed save, each remaining disk is reported as an error without reading
                // or changing it. No attribute change then happens without a persisted checkpoint.
                if (persistenceFailed)
                {
                    ProtectionError error = Error("USB-JOURNAL-SAVE", "reconcile-devices", "protection-state", "Device reconciliation stopped after a journal failure.", true);
                    errors.Add(error); results.Add(DeviceError(key, disk, false, error)); continue;
                }

                bool currentReadOnly;
                // A failed read requires recovery. The error result's desiredWritable reflects
                // allowlist membership in DeviceManaged mode.
                try { currentReadOnly = attributes.IsReadOnly(disk); }
                catch (Exception ex)
                {
                    ProtectionError error = FromException("USB-DISK-VERIFY", "read-device", "physical-disk", ex);
                    errors.Add(error); results.Add(DeviceError(key, disk, configuration.Mode == ProtectionMode.DeviceManaged && allowedKeys.Contains(key), error));
                    recoveryRequired = true; continue;
                }

                DeviceProcessingOutcome outcome;
                // The allowlist only matters in DeviceManaged mode. In any other protected mode,
                // and for non-allowlisted keys, the read-only path runs.
                if (configuration.Mode == ProtectionMode.DeviceManaged && allowedKeys.Contains(key))
                    outcome = ReconcileAllowed(configuration, journal, disk, key, currentReadOnly, ref operationStarted);
                else outcome = ReconcileReadOnly(configuration, journal, disk, key, currentReadOnly, ref operationStarted);
                results.Add(outcome.Result);
                if (outcome.Error != null) errors.Add(outcome.Error);
                if (outcome.RecoveryRequired) recoveryRequired = true;
                if (outcome.PersistenceFailed) persistenceFailed = true;
            }

            // Allowlist entries with no safe-keyed disk present are reported Offline, with no
            // display snapshot and desiredWritable true.
            if (configuration.Mode == ProtectionMode.DeviceManaged)
                foreach (AllowedDeviceRecord record in configuration.AllowedDevices)
                    if (!actualKeys.Contains(record.DeviceKey))
                        results.Add(new DeviceRuleResult(record.DeviceKey,
                            null, true, false, false, DeviceRuleState.Offline,
                            DeviceRuleSource.Allowlist, UtcNow(), null));

            // The final save happens only if some checkpoint started the operation or it was
            // loaded in progress, and no save failed. Otherwise the journal stays as last
            // persisted; an Active journal with no changes is never rewritten.
            if (operationStarted && !persistenceFailed)
            {
                // For example, one disk whose read failed persists
                // RecoveryRequired/ReconcileDevices. The next run accepts that stage in
                // TryLoadReconciliationJournal and works through the same evidence again.
                if (recoveryRequired || HasUnresolvedEvidence(journal))
                {
                    journal.Stage = TransactionStage.RecoveryRequired;
                    journal.Operation = ProtectionTransitionOperation.ReconcileDevices;
                    ProtectionError saveError; if (!SaveJournal(journal, out saveError)) errors.Add(saveError);
                }
                else
                {
                    // With nothing unresolved, the journal returns to Active/None with this
                    // configuration's mode and version.
                    NormalizeActive(journal, configuration);
                    ProtectionError saveError; if (!SaveJournal(journal, out saveError)) errors.Add(saveError);
                }
            }
            return new ReconciliationResult(results, errors);
        }

        /// <summary>
        /// Makes a disk read-only and records that this code owns that restriction. It reuses fully
        /// verified ownership, drops half-finished or restore-marked evidence, and writes its
        /// intent markers before changing the disk.
        /// </summary>
        private DeviceProcessingOutcome ReconcileReadOnly(
            DevicePolicyConfiguration configuration, ProtectionTransaction journal,
            UsbDisk disk, string key, bool currentReadOnly, ref bool operationStarted)
        {
            ProtectionError evidenceError; bool evidenceConsolidated;
            // This call may remove duplicate snapshots from journal.Disks. That removal is
            // persisted by the checkpoint below before any other decision is made.
            DiskSnapshot snapshot = FindUniqueSnapshot(journal, key,
                out evidenceError, out evidenceConsolidated);
            // Ambiguous evidence requires recovery but is not a persistence failure. The journal
            // is left untouched for this disk.
            if (evidenceError != null)
                return DeviceProcessingOutcome.Failed(
                    DeviceError(key, disk, false, evidenceError), evidenceError, true, false);
            if (evidenceConsolidated
                && !SaveReconciliationCheckpoint(journal, ref operationStarted,
                    out evidenceError))
                return DeviceProcessingOutcome.Failed(
                    DeviceError(key, disk, false, evidenceError), evidenceError, true, true);

            OwnedDeviceState owned = FindOwned(journal, key);
            // Evidence counts as stale if the owned entry lacks a verified change or has a restore
            // attempt, or if the snapshot has an unverified change or a restore attempt. Such
            // evidence cannot show who set the current attribute, so it is released.
            if ((owned != null
                    && (!owned.ReadOnlyChangeAttempted || !owned.ReadOnlyChangeVerified || owned.RestoreAttempted))
                || (snapshot != null && ((snapshot.ChangeAttempted && !snapshot.ChangeVerified) || snapshot.RestoreAttempted)))
            {
                ProtectionError releaseError;
                if (!ReleaseEvidence(journal, snapshot, owned, ref operationStarted, out releaseError))
                    return DeviceProcessingOutcome.Failed(
                        DeviceError(key, disk, false, releaseError), releaseError,
                        true, true);
                // Clearing owned forces a fresh ownership entry if the disk is writable and gets
                // protected below.
                owned = null;
                // After releasing evidence, a disk that is already read-only cannot be proven to
                // be ours. It is reported as an external restriction with a warning.
                if (currentReadOnly)
                {
                    ProtectionError conflict = DiskConflict("reconcile-readonly");
                    return DeviceProcessingOutcome.Warning(ReadOnlyResult(disk, key,
                        DeviceRuleSource.ExternalRestriction, conflict), conflict);
                }
            }

            // Already read-only with consistent or no evidence: reported as verified with no
            // change. The source follows the mode: AllReadOnly, or Allowlist otherwise.
            if (currentReadOnly)
            {
                return DeviceProcessingOutcome.Success(ReadOnlyResult(disk, key,
                    configuration.Mode == ProtectionMode.AllReadOnly
                        ? DeviceRuleSource.AllReadOnly : DeviceRuleSource.Allowlist,
                    null));
            }

            if (snapshot == null)
            {
                // Writable disk: write-ahead evidence starts here. The snapshot records that the
                // disk was writable before the change.
                snapshot = new DiskSnapshot
                { Disk = CloneDisk(disk), WasReadOnly = false };
                journal.Disks.Add(snapshot);
            }
            // This also runs for a snapshot just created, refreshing its disk copy and resetting
            // all markers to attempted-but-unverified.
            snapshot.Disk = CloneDisk(disk); snapshot.WasReadOnly = false;
            snapshot.ChangeAttempted = true; snapshot.ChangeVerified = false;
            snapshot.RestoreAttempted = false;

            // Owned entries are refreshed the same way, so both records say the change was
            // attempted and not yet verified.
            if (owned == null)
            {
                owned = new OwnedDeviceState
                {
                    DeviceKey = key, Disk = CloneDisk(disk), OriginalReadOnly = false,
                    ReadOnlyChangeAttempted = true, ReadOnlyChangeVerified = false, RestoreAttempted = false
                };
                journal.OwnedDevices.Add(owned);
            }
            else
            {
                owned.Disk = CloneDisk(disk); owned.OriginalReadOnly = false;
                owned.ReadOnlyChangeAttempted = true;
                owned.ReadOnlyChangeVerified = false; owned.RestoreAttempted = false;
            }
            ProtectionError saveError;
            // The checkpoint must be stored before SetReadOnly. If it fails, the disk is left
            // unchanged and persistenceFailed stops later disks.
            if (!SaveReconciliationCheckpoint(journal, ref operationStarted, out saveError))
                return DeviceProcessingOutcome.Failed(DeviceError(key, disk, false, saveError), saveError, true, true);

            try
            {
                attributes.SetReadOnly(disk, true);
                // Verification uses a fresh enumeration matched by key, identity and path. Zero or
                // several matches, or a still-writable disk, count as failure.
                UsbDisk rebound = RebindExact(disk, key);
                if (rebound == null || !attributes.IsReadOnly(rebound)) throw new InvalidOperationException("Read-only verification failed.");
                // Markers become verified only after the re-read confirms read-only, and they are
                // stored with the rebound disk's details.
                snapshot.Disk = CloneDisk(rebound); snapshot.ChangeVerified = true;
                owned.Disk = CloneDisk(rebound); owned.ReadOnlyChangeVerified = true;
                ProtectionError persistError;
                if (!SaveJournal(journal, out persistError))
                    return DeviceProcessingOutcome.Failed(DeviceError(key, disk, false, persistError), persistError, true, true);
                return DeviceProcessingOutcome.Success(ReadOnlyResult(rebound, key,
                    configuration.Mode == ProtectionMode.AllReadOnly
                        ? DeviceRuleSource.AllReadOnly : DeviceRuleSource.Allowlist, null));
            }
            catch (Exception ex)
            {
                // The saved checkpoint still shows an attempted but unverified change. That makes
                // HasUnresolvedEvidence true and the run ends in RecoveryRequired; next time the
                // stale-evidence branch releases these markers.
                ProtectionError error = FromException("USB-DISK-PROTECT", "set-readonly", "physical-disk", ex);
                return DeviceProcessingOutcome.Failed(DeviceError(key, disk, false, error), error, true, false);
            }
        }

        /// <summary>
        /// Keeps an allowlisted disk writable. It clears a read-only attribute only when verified
        /// ownership shows this code set it; any other read-only state is reported as external.
        /// </summary>
        private DeviceProcessingOutcome ReconcileAllowed(
            DevicePolicyConfiguration configuration, ProtectionTransaction journal,
            UsbDisk disk, string key, bool currentReadOnly, ref bool operationStarted)
        {
            ProtectionError evidenceError; bool evidenceConsolidated;
            DiskSnapshot snapshot = FindUniqueSnapshot(journal, key,
                out evidenceError, out evidenceConsolidated);
            if (evidenceError != null)
                return DeviceProcessingOutcome.Failed(
                    DeviceError(key, disk, true, evidenceError), evidenceError, true, false);
            if (evidenceConsolidated
                && !SaveReconciliationCheckpoint(journal, ref operationStarted,
                    out evidenceError))
                return DeviceProcessingOutcome.Failed(
                    DeviceError(key, disk, true, evidenceError), evidenceError, true, true);
            OwnedDeviceState owned = FindOwned(journal, key);
            // Ownership counts only when the disk was originally writable and the read-only change
            // was both attempted and verified.
            bool verifiedOwnership = owned != null && !owned.OriginalReadOnly && owned.ReadOnlyChangeAttempted && owned.ReadOnlyChangeVerified;
            // Inconsistent evidence is released first. A read-only disk then becomes an external
            // conflict, and a writable one is checked against the global policy.
            if ((owned != null && (!verifiedOwnership || owned.RestoreAttempted)) || (snapshot != null && ((snapshot.ChangeAttempted && !snapshot.ChangeVerified) || snapshot.RestoreAttempted)))
            {
                ProtectionError releaseError;
                if (!ReleaseEvidence(journal, snapshot, owned, ref operationStarted,
                        out releaseError))
                    return DeviceProcessingOutcome.Failed(
                        DeviceError(key, disk, true, releaseError), releaseError, true, true);
                if (currentReadOnly)
                {
                    ProtectionError conflict = DiskConflict("reconcile-allowed");
                    return DeviceProcessingOutcome.Warning(AllowedReadOnlyResult(disk, key, conflict), conflict);
                }
                return VerifyWritable(disk, key);
            }
            // The disk is already writable. Verified ownership is no longer needed, so it is
            // released before the global policy check.
            if (!currentReadOnly)
            {
                ProtectionError releaseError;
                if (verifiedOwnership && !ReleaseEvidence(journal, snapshot, owned,
                        ref operationStarted, out releaseError))
                    return DeviceProcessingOutcome.Failed(
                        DeviceError(key, disk, true, releaseError), releaseError, true, true);
                return VerifyWritable(disk, key);
            }
            // Read-only without proof of ownership is left alone and reported as ExternalReadOnly
            // without an error.
            if (!verifiedOwnership) return DeviceProcessingOutcome.Success(AllowedReadOnlyResult(disk, key, null));
            // Ownership is verified but there is no snapshot. A snapshot with a verified change is
            // created so the restore markers have a record to live on.
            if (snapshot == null)
            {
                snapshot = new DiskSnapshot
                {
                    Disk = CloneDisk(disk), WasReadOnly = false,
                    ChangeAttempted = true, ChangeVerified = true
                };
                journal.Disks.Add(snapshot);
            }
            // Restore markers are set on both records and checkpointed before the attribute is
            // cleared.
            owned.Disk = CloneDisk(disk); owned.RestoreAttempted = true;
            snapshot.Disk = CloneDisk(disk); snapshot.RestoreAttempted = true;
            ProtectionError saveError;
            if (!SaveReconciliationCheckpoint(journal, ref operationStarted, out saveError))
                return DeviceProcessingOutcome.Failed(DeviceError(key, disk, true, saveError), saveError, true, true);
            // Exceptions from SetReadOnly, the rebind and the re-read all land in the catch below.
            // Evidence-release failures return from inside the try without throwing.
            try
            {
                attributes.SetReadOnly(disk, false);
                UsbDisk rebound = RebindExact(disk, key);
                // Success needs exactly one rebound disk that now reads as writable. After that,
                // the evidence is released and the global policy decides the reported state.
                if (rebound == null || attributes.IsReadOnly(rebound)) throw new InvalidOperationException("Writable verification failed.");
                ProtectionError releaseError;
                if (!ReleaseEvidence(journal, snapshot, owned, ref operationStarted,
                        out releaseError))
                    return DeviceProcessingOutcome.Failed(
                        DeviceError(key, rebound, true, releaseError), releaseError, true, true);
                return VerifyWritable(rebound, key);
            }
            catch (Exception ex)
            {
                // The persisted RestoreAttempted markers remain, so the run ends in
                // RecoveryRequired. On the next run those markers trigger the stale-evidence
                // release.
                ProtectionError error = FromException("USB-DISK-RESTORE", "set-writable", "physical-disk", ex);
                return DeviceProcessingOutcome.Failed(DeviceError(key, disk, true, error), error, true, false);
            }
        }

        /// <summary>
        /// Removes the owned entry and clears the snapshot's markers, then saves a checkpoint.
        /// Either argument may be null. Returns false only when the save fails, and the caller
        /// treats that as a persistence failure.
        /// </summary>
        private bool ReleaseEvidence(
            ProtectionTransaction journal, DiskSnapshot snapshot,
            OwnedDeviceState owned, ref bool operationStarted,
            out ProtectionError error)
        {
            // The existing comment covers the retained snapshot. The owned entry, unlike the
            // snapshot, is removed outright.
            if (owned != null) journal.OwnedDevices.Remove(owned);
            if (snapshot != null)
            {
                // The snapshot may still hold an authoritative baseline and is
                // retained; only its change markers are cleared.
                snapshot.ChangeAttempted = false;
                snapshot.ChangeVerified = false;
                snapshot.RestoreAttempted = false;
            }
            return SaveReconciliationCheckpoint(journal, ref operationStarted, out error);
        }

        /// <summary>
        /// Does not read the disk attribute again; it only checks for an external global
        /// restriction. A failed policy read requires recovery, and an active restriction is a
        /// warning.
        /// </summary>
        private DeviceProcessingOutcome VerifyWritable(UsbDisk disk, string key)
        {
            bool globallyRestricted;
            ProtectionError readError;
            if (!TryReadGlobalRestriction(out globallyRestricted, out readError))
                return DeviceProcessingOutcome.Failed(
                    DeviceError(key, disk, true, readError), readError, true, false);
            if (globallyRestricted)
            {
                ProtectionError conflict = GlobalPolicyConflict();
                return DeviceProcessingOutcome.Warning(ExternalReadOnlyResult(disk,
                    key, true, conflict), conflict);
            }
            return DeviceProcessingOutcome.Success(WritableResult(disk, key));
        }

        /// <summary>
        /// On failure, restricted stays false, so callers must check the return value before
        /// trusting it.
        /// </summary>
        private bool TryReadGlobalRestriction(out bool restricted, out ProtectionError error)
        {
            restricted = false; error = null;
            try { restricted = writePolicies.HasActiveRestriction(); return true; }
            catch (Exception ex)
            {
                error = FromException("USB-POLICY-VERIFY", "verify-writable",
                    "global-policy", ex);
                return false;
            }
        }

        /// <summary>
        /// Non-recoverable, because the restriction comes from global policy that this reconciler
        /// does not change.
        /// </summary>
        private static ProtectionError GlobalPolicyConflict()
        {
            return Error("USB-POLICY-EXTERNAL", "verify-writable", "global-policy",
                "An external global read-only policy restricts this device.", false);
        }

        /// <summary>
        /// The first checkpoint of a run switches an Active journal to Preparing/ReconcileDevices,
        /// with target mode and version equal to the current ones. Later calls only save. The flag
        /// is set even if the save then fails; the persistenceFailed flag handles that case.
        /// </summary>
        private bool SaveReconciliationCheckpoint(ProtectionTransaction journal,
            ref bool operationStarted, out ProtectionError error)
        {
            if (!operationStarted)
            {
                journal.Stage = TransactionStage.Preparing;
                journal.Operation = ProtectionTransitionOperation.ReconcileDevices;
                journal.TargetMode = journal.Mode;
                journal.TargetConfigurationVersion = journal.SourceConfigurationVersion;
                operationStarted = true;
            }
            return SaveJournal(journal, out error);
        }

        /// <summary>
        /// The validator runs before every write, so a journal it rejects is never stored. Both
        /// validation and store failures come back as errors, not exceptions.
        /// </summary>
        private bool SaveJournal(ProtectionTransaction journal, out ProtectionError error)
        {
            error = null;
            if (ProtectionTransactionValidator.GetError(journal) != null)
            { error = Error("USB-JOURNAL-INVALID", "save-reconciliation", "protection-state", "The protection journal is invalid.", true); return false; }
            try { journalStore.Save(journal); return true; }
            catch (Exception ex) { error = FromException("USB-JOURNAL-SAVE", "save-reconciliation", "protection-state", ex); return false; }
        }

        /// <summary>
        /// Accepts either an idle Active/None journal or a reconcile already in progress, and only
        /// with schema 2 and modes and versions matching the configuration. For example,
        /// configuration version 5 with a journal source version of 4 is a conflict.
        /// </summary>
        private bool TryLoadReconciliationJournal(DevicePolicyConfiguration configuration, out ProtectionTransaction journal, out ProtectionError error)
        {
            journal = null; error = null;
            try
            {
                if (!journalStore.Exists)
                { error = Error("USB-JOURNAL-MISSING", "load-reconciliation", "protection-state", "Protected mode requires an ownership journal.", true); return false; }
                journal = journalStore.Load();
                if (ProtectionTransactionValidator.GetError(journal) != null)
                { error = Error("USB-JOURNAL-INVALID", "load-reconciliation", "protection-state", "The protection journal is invalid.", true); return false; }
                // RecoveryRequired is accepted only together with the ReconcileDevices operation.
                // Recovery stages of other operations are conflicts here.
                bool active = journal.Stage == TransactionStage.Active && journal.Operation == ProtectionTransitionOperation.None;
                bool recovery = (journal.Stage == TransactionStage.Preparing || journal.Stage == TransactionStage.RecoveryRequired) && journal.Operation == ProtectionTransitionOperation.ReconcileDevices;
                if ((!active && !recovery) || journal.SchemaVersion != 2
                    || journal.Mode != configuration.Mode || journal.TargetMode != configuration.Mode
                    || journal.SourceConfigurationVersion != configuration.Version
                    || journal.TargetConfigurationVersion != configuration.Version)
                { error = Error("USB-JOURNAL-CONFLICT", "load-reconciliation", "protection-state", "Configuration and journal state disagree.", true); return false; }
                return true;
            }
            catch (Exception ex) { error = FromException("USB-JOURNAL-LOAD", "load-reconciliation", "protection-state", ex); return false; }
        }

        /// <summary>
        /// Enumerates again and finds the disk that matches the safe key exactly (ordinal), the
        /// identity (ordinal) and the device path (case-insensitive). Returns null for no match and
        /// for more than one match.
        /// </summary>
        private UsbDisk RebindExact(UsbDisk expected, string expectedKey)
        {
            IList<UsbDisk> current = inventory.GetUsbDisks();
            if (current == null) return null;
            UsbDisk match = null;
            foreach (UsbDisk item in current)
            {
                string key;
                if (TrySafeKey(item, out key) && string.Equals(key, expectedKey, StringComparison.Ordinal)
                    && string.Equals(item.Identity, expected.Identity, StringComparison.Ordinal)
                    && string.Equals(item.DevicePath, expected.DevicePath, StringComparison.OrdinalIgnoreCase))
                {
                    if (match != null) return null;
                    match = item;
                }
            }
            return match;
        }

        /// <summary>
        /// Finds the journal snapshot for a key, computing each snapshot's key from its stored
        /// disk. Returns null for no match and the single entry for one match, without
        /// consolidating. Several matches must describe the same disk with the same baseline, and
        /// at most one may carry markers. The rest are removed and evidenceConsolidated is set.
        /// </summary>
        private static DiskSnapshot FindUniqueSnapshot(ProtectionTransaction journal,
            string key, out ProtectionError error, out bool evidenceConsolidated)
        {
            error = null; evidenceConsolidated = false;
            List<DiskSnapshot> matches = new List<DiskSnapshot>();
            foreach (DiskSnapshot snapshot in journal.Disks)
            {
                string snapshotKey;
                // Null entries, and snapshots whose stored disk no longer yields a safe key, are
                // skipped. Such entries never match any key.
                if (snapshot != null && TrySafeKey(snapshot.Disk, out snapshotKey)
                    && string.Equals(snapshotKey, key, StringComparison.Ordinal))
                    matches.Add(snapshot);
            }
            if (matches.Count <= 1) return matches.Count == 0 ? null : matches[0];

            DiskSnapshot authoritativeBaseline = null;
            foreach (DiskSnapshot candidate in matches)
            {
                // Every candidate is compared with the first match, itself included. Any
                // difference in disk fields or in the WasReadOnly baseline makes the evidence
                // ambiguous.
                if (!SameSnapshotDisk(matches[0].Disk, candidate.Disk)
                    || matches[0].WasReadOnly != candidate.WasReadOnly)
                {
                    error = AmbiguousSnapshotError();
                    return null;
                }
                // Markerless duplicates of the same physical instance are
                // collapsed into the single snapshot that carries markers.
                if (!IsMarkerless(candidate))
                {
                    // A second marker-carrying snapshot is ambiguous. For example, one snapshot
                    // with ChangeAttempted plus two markerless copies keeps the marked one; two
                    // marked copies fail.
                    if (authoritativeBaseline != null)
                    {
                        error = AmbiguousSnapshotError();
                        return null;
                    }
                    authoritativeBaseline = candidate;
                }
            }

            // When every match is markerless, the first is kept. The removal changes journal.Disks
            // in memory only; callers must checkpoint it.
            DiskSnapshot selected = authoritativeBaseline ?? matches[0];
            foreach (DiskSnapshot candidate in matches)
                if (!ReferenceEquals(candidate, selected))
                    journal.Disks.Remove(candidate);
            evidenceConsolidated = true;
            return selected;
        }

        private static bool IsMarkerless(DiskSnapshot snapshot)
        {
            return snapshot != null && !snapshot.ChangeAttempted
                && !snapshot.ChangeVerified && !snapshot.RestoreAttempted;
        }

        /// <summary>
        /// Compares identity-bearing fields only. Model, drive letters and presence or safety flags
        /// may differ between duplicates. Either disk being null counts as different.
        /// </summary>
        private static bool SameSnapshotDisk(UsbDisk left, UsbDisk right)
        {
            return left != null && right != null
                && string.Equals(left.DevicePath, right.DevicePath,
                    StringComparison.OrdinalIgnoreCase)
                && string.Equals(left.Identity, right.Identity, StringComparison.Ordinal)
                && string.Equals(left.PnpInstanceId, right.PnpInstanceId,
                    StringComparison.OrdinalIgnoreCase)
                && string.Equals(left.SerialNumber, right.SerialNumber,
                    StringComparison.Ordinal)
                && string.Equals(left.StorageId, right.StorageId,
                    StringComparison.Ordinal)
                && left.Size == right.Size
                && left.BusType == right.BusType
                && left.BusTypeKnown == right.BusTypeKnown
                && left.StorageIdFormat == right.StorageIdFormat
                && left.StorageIdFormatKnown == right.StorageIdFormatKnown;
        }

        private static ProtectionError AmbiguousSnapshotError()
        {
            return Error("USB-JOURNAL-AMBIGUOUS", "find-disk-evidence",
                "protection-state", "Disk ownership evidence is ambiguous.", true);
        }

        /// <summary>
        /// Returns the first entry whose key matches ordinally; later entries with the same key are
        /// ignored.
        /// </summary>
        private static OwnedDeviceState FindOwned(ProtectionTransaction journal, string key)
        {
            foreach (OwnedDeviceState owned in journal.OwnedDevices)
                if (string.Equals(owned.DeviceKey, key, StringComparison.Ordinal)) return owned;
            return null;
        }
        /// <summary>
        /// Journal-level change and restore markers count as unresolved, as well as per-disk ones.
        /// Any of them sends the run to RecoveryRequired.
        /// </summary>
        private static bool HasUnresolvedEvidence(ProtectionTransaction journal)
        {
            if (journal.OfficialRestoreAttempted || journal.CompatibilityRestoreAttempted
                || (journal.OfficialChangeAttempted && !journal.OfficialChangeVerified)
                || (journal.CompatibilityChangeAttempted && !journal.CompatibilityChangeVerified)) return true;
            foreach (DiskSnapshot snapshot in journal.Disks) if (snapshot != null && (snapshot.RestoreAttempted || (snapshot.ChangeAttempted && !snapshot.ChangeVerified))) return true;
            // An owned entry that was originally read-only is unresolved only if a restore was
            // attempted.
            foreach (OwnedDeviceState owned in journal.OwnedDevices) if (owned != null && (owned.RestoreAttempted || (!owned.OriginalReadOnly && (!owned.ReadOnlyChangeAttempted || !owned.ReadOnlyChangeVerified)))) return true;
            return false;
        }

        /// <summary>
        /// Besides resetting stage, operation, mode and versions, this clears the service update
        /// and uninstall stage and both journal-level restore flags. The journal-level change flags
        /// are left as they are.
        /// </summary>
        private static void NormalizeActive(ProtectionTransaction journal, DevicePolicyConfiguration configuration)
        { journal.Stage = TransactionStage.Active; journal.Operation = ProtectionTransitionOperation.None; journal.Mode = configuration.Mode; journal.TargetMode = configuration.Mode; journal.SourceConfigurationVersion = configuration.Version; journal.TargetConfigurationVersion = configuration.Version; journal.ServiceUpdate = null; journal.UninstallStage = ServiceUninstallStage.None; journal.OfficialRestoreAttempted = false; journal.CompatibilityRestoreAttempted = false; }
        /// <summary>
        /// Counts only disks that produce a safe key, so keys of unsafe disks never appear.
        /// </summary>
        private static Dictionary<string, int> CountKeys(IList<UsbDisk> disks)
        { Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal); foreach (UsbDisk disk in disks) { string key; if (TrySafeKey(disk, out key)) { int c; counts.TryGetValue(key, out c); counts[key] = c + 1; } } return counts; }

        /// <summary>
        /// Duplicate allowlist keys collapse into one entry.
        /// </summary>
        private static HashSet<string> AllowedKeys(DevicePolicyConfiguration configuration)
        { HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal); foreach (AllowedDeviceRecord record in configuration.AllowedDevices) keys.Add(record.DeviceKey); return keys; }
        /// <summary>
        /// Uses case-insensitive path comparison, matching RebindExact and SameSnapshotDisk. Only
        /// non-blank paths that pass the path validator are counted.
        /// </summary>
        private static Dictionary<string, int> CountPhysicalPaths(IList<UsbDisk> disks)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (UsbDisk disk in disks)
                if (disk != null && !string.IsNullOrWhiteSpace(disk.DevicePath)
                    && PhysicalDiskPathValidator.IsValid(disk.DevicePath))
                { int c; counts.TryGetValue(disk.DevicePath, out c); counts[disk.DevicePath] = c + 1; }
            return counts;
        }
        /// <summary>
        /// A disk is keyable only if it is present USB media, not system-related, has reliable
        /// identity, known system association and known bus type, positive size, non-blank
        /// identity, PnP id and device path, and a valid path. Only InvalidOperationException from
        /// key building is caught; other exceptions propagate.
        /// </summary>
        private static bool TrySafeKey(UsbDisk disk, out string key)
        {
            key = null;
            if (disk == null || !disk.IsUsb || disk.IsSystemRelated || !disk.IsMediaPresent
                || !disk.IdentityReliable || !disk.SystemAssociationKnown || !disk.BusTypeKnown
                || disk.Size <= 0 || string.IsNullOrWhiteSpace(disk.Identity)
                || string.IsNullOrWhiteSpace(disk.PnpInstanceId)
                || string.IsNullOrWhiteSpace(disk.DevicePath)
                || !PhysicalDiskPathValidator.IsValid(disk.DevicePath)) return false;
            try { key = DeviceAuthorizationKey.Build(disk); return true; }
            catch (InvalidOperationException) { return false; }
        }

        /// <summary>
        /// A verified read-only result that never requests writability; the caller chooses the
        /// source.
        /// </summary>
        private static DeviceRuleResult ReadOnlyResult(UsbDisk disk, string key, DeviceRuleSource source, ProtectionError error)
        { return new DeviceRuleResult(key, DeviceDisplaySnapshot.FromVerifiedInventory(disk), false, true, true, DeviceRuleState.VerifiedReadOnly, source, UtcNow(), error); }

        /// <summary>
        /// Allowlisted disks that stay read-only are reported as external restrictions that still
        /// want to be writable.
        /// </summary>
        private static DeviceRuleResult AllowedReadOnlyResult(
            UsbDisk disk, string key, ProtectionError error)
        {
            return ExternalReadOnlyResult(disk, key, true, error);
        }

        private static DeviceRuleResult ExternalReadOnlyResult(
            UsbDisk disk, string key, bool desiredWritable, ProtectionError error)
        {
            return new DeviceRuleResult(key,
                DeviceDisplaySnapshot.FromVerifiedInventory(disk), desiredWritable,
                true, true, DeviceRuleState.ExternalReadOnly,
                DeviceRuleSource.ExternalRestriction, UtcNow(), error);
        }

        private static DeviceRuleResult WritableResult(UsbDisk disk, string key)
        { return new DeviceRuleResult(key, DeviceDisplaySnapshot.FromVerifiedInventory(disk), true, false, true, DeviceRuleState.VerifiedWritable, DeviceRuleSource.Allowlist, UtcNow(), null); }

        /// <summary>
        /// Display-snapshot failures are swallowed, so an error result is always produced, with a
        /// null display if needed.
        /// </summary>
        private static DeviceRuleResult DeviceError(string key, UsbDisk disk, bool desiredWritable, ProtectionError error)
        { DeviceDisplaySnapshot display = null; try { display = DeviceDisplaySnapshot.FromVerifiedInventory(disk); } catch { } return new DeviceRuleResult(key, display, desiredWritable, false, false, DeviceRuleState.Error, DeviceRuleSource.None, UtcNow(), error); }

        /// <summary>
        /// Carries no key or display, because the disk could not be identified.
        /// </summary>
        private static DeviceRuleResult IdentityUnavailable(ProtectionError error)
        { return new DeviceRuleResult(null, null, false, false, false, DeviceRuleState.IdentityUnavailable, DeviceRuleSource.None, UtcNow(), error); }

        private static ProtectionError IdentityError() { return Error("USB-IDENTITY", "reconcile-devices", "physical-disk", "USB identity is unavailable.", true); }
        private static ProtectionError DiskConflict(string step) { return Error("USB-DISK-CONFLICT", step, "physical-disk", "A current read-only restriction was preserved as external.", false); }
        /// <summary>
        /// The single-error result has an empty device list.
        /// </summary>
        private static ReconciliationResult Failure(ProtectionError error)
        { return new ReconciliationResult(new List<DeviceRuleResult>(), new List<ProtectionError> { error }); }

        /// <summary>
        /// A null exception gives a generic recoverable message; otherwise the exception's
        /// technical details are attached.
        /// </summary>
        private static ReconciliationResult Failure(string code, string step, string target, Exception exception)
        { return Failure(exception == null ? Error(code, step, target, "Device reconciliation is unavailable.", true) : FromException(code, step, target, exception)); }

        private static ProtectionError Error(string code, string step, string target, string message, bool recoverable)
        { return ProtectionError.FromMessage(code, step, target, message, message, recoverable); }
        /// <summary>
        /// All exception-derived errors are marked recoverable and share the same user-facing
        /// messages.
        /// </summary>
        private static ProtectionError FromException(string code, string step, string target, Exception exception)
        { return ProtectionError.FromExceptionWithTechnicalMessage(code, step, target, "Device reconciliation could not be completed.", "The operation failed.", true, exception); }

        /// <summary>
        /// The fallback when no configuration is stored: Off mode with version 0, so protected
        /// paths are never entered without saved settings.
        /// </summary>
        private static DevicePolicyConfiguration DefaultConfiguration()
        { return new DevicePolicyConfiguration { SchemaVersion = 1, Version = 0, Mode = ProtectionMode.Off, AllowedDevices = new List<AllowedDeviceRecord>() }; }

        /// <summary>
        /// Copies every UsbDisk field into a new object. DriveLetters is copied into a new list,
        /// and a null list becomes empty, so journal records do not share a list with the inventory
        /// object.
        /// </summary>
        private static UsbDisk CloneDisk(UsbDisk source)
        {
            return new UsbDisk
            {
                DevicePath = source.DevicePath, Identity = source.Identity, Model = source.Model, SerialNumber = source.SerialNumber,
                Size = source.Size, DriveLetters = source.DriveLetters == null ? new List<string>() : new List<string>(source.DriveLetters),
                IsUsb = source.IsUsb, IsSystemRelated = source.IsSystemRelated, PnpInstanceId = source.PnpInstanceId,
                IsMediaPresent = source.IsMediaPresent, IdentityReliable = source.IdentityReliable,
                SystemAssociationKnown = source.SystemAssociationKnown, StorageId = source.StorageId,
                SafetyReason = source.SafetyReason,
                BusType = source.BusType, BusTypeKnown = source.BusTypeKnown,
                StorageIdFormat = source.StorageIdFormat,
                StorageIdFormatKnown = source.StorageIdFormatKnown
            };
        }

        private static DateTime UtcNow() { return DateTime.UtcNow; }

        /// <summary>
        /// Always returns Protect with a fixed timestamp and schema version 1. Used when no reader
        /// is injected.
        /// </summary>
        private sealed class DefaultProtectIntentReader : IProtectionIntentReader
        {
            public ProtectionIntentState Load()
            {
                return new ProtectionIntentState
                {
                    SchemaVersion = 1,
                    Intent = ProtectionIntent.Protect,
                    UpdatedUtc = new DateTime(2000, 1, 1, 0, 0, 0,
                        DateTimeKind.Utc)
                };
            }
        }

        /// <summary>
        /// Per-disk result of a protected reconcile step. Success carries no error; Warning carries
        /// an error without setting either flag; Failed sets recovery and persistence flags as the
        /// caller asks.
        /// </summary>
        private sealed class DeviceProcessingOutcome
        {
            private DeviceProcessingOutcome(DeviceRuleResult result,
                ProtectionError error, bool recoveryRequired, bool persistenceFailed)
            { Result = result; Error = error; RecoveryRequired = recoveryRequired; PersistenceFailed = persistenceFailed; }
            internal DeviceRuleResult Result { get; private set; } internal ProtectionError Error { get; private set; }
            internal bool RecoveryRequired { get; private set; } internal bool PersistenceFailed { get; private set; }
            internal static DeviceProcessingOutcome Success(DeviceRuleResult result)
            { return new DeviceProcessingOutcome(result, null, false, false); }
            internal static DeviceProcessingOutcome Warning(DeviceRuleResult result,
                ProtectionError error)
            { return new DeviceProcessingOutcome(result, error, false, false); }
            internal static DeviceProcessingOutcome Failed(DeviceRuleResult result, ProtectionError error, bool recoveryRequired, bool persistenceFailed)
            { return new DeviceProcessingOutcome(result, error, recoveryRequired, persistenceFailed); }
        }
    }
}
