/*
 * Coordinates USB write protection. It switches between Off, AllReadOnly and DeviceManaged modes,
 * edits an allowlist of disks, and recovers after an interrupted operation. Each public entry
 * point first takes a lease from the operation gate. It then loads and validates the stored
 * configuration, rejects paused or fully restored intent and stale versions, and reconciles any
 * existing ownership journal. Only after that does it durably save a new journal checkpoint and
 * touch registry policies or disk read-only attributes. Attempted, verified and restore-attempted
 * flags are saved around every hardware change, so later recovery can tell product-owned changes
 * from external restrictions. A successful change saves the configuration at version plus one,
 * then deletes the journal for Off or normalizes it to Active. Statuses come from InspectCore's
 * live reads, or from FailureStatus and GateFailure when no configuration-based status can be
 * built.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace UsbReadOnlyGuard {
    // Coordinates the finite state machine and produces an immutable status
    // snapshot. It owns no UI.
    internal sealed class ProtectionModeCoordinator : IProtectionModeCoordinator, IServiceLifecycleCommandCoordinator {
        /// <summary>
        /// Tracks, for one lifecycle command, whether durable state may have changed. The outcome
        /// starts as a pre-journal validation failure. It becomes committed once a journal save
        /// succeeds, or once the store is shown to already hold the journal. It becomes unknown
        /// when a failure leaves that undetermined.
        /// </summary>
        private sealed class LifecycleExecutionContext
        {
            private ServiceLifecycleCommandOutcome outcome =
                ServiceLifecycleCommandOutcome.PreJournalValidationFailure;

            /// <summary>
            /// Called after a successful journal save, when a failed save is found to have
            /// persisted anyway, or when an existing non-Active journal is about to be recovered.
            /// </summary>
            internal void MarkCommitted()
            {
                outcome = ServiceLifecycleCommandOutcome.CommittedOrPostJournalFailure;
            }

            /// <summary>
            /// Committed is sticky. Once any save has landed, a later failure cannot downgrade the
            /// outcome to Unknown, so the caller never sees a partly applied command reported as
            /// undetermined.
            /// </summary>
            internal void MarkUnknown()
            {
                if (outcome != ServiceLifecycleCommandOutcome.CommittedOrPostJournalFailure)
                    outcome = ServiceLifecycleCommandOutcome.Unknown;
            }

            /// <summary>
            /// Pairs the final status with whichever outcome the command reached; the status itself
            /// is not inspected here.
            /// </summary>
            internal ServiceLifecycleCommandResult Result(DevicePolicyStatus status)
            {
                return new ServiceLifecycleCommandResult(status, outcome);
            }
        }

        /// <summary>
        /// Reads, sets, checks and restores the two registry write-protection policies, selected by
        /// PolicyKind.
        /// </summary>
        private readonly IPolicyGateway policies;
        private readonly IUsbDiskInventory inventory;
        private readonly IDiskAttributeGateway diskAttributes;
        /// <summary>
        /// Holds the ownership journal. Every attempted, verified and restore flag written through
        /// it is what recovery later relies on to decide which changes the product made.
        /// </summary>
        private readonly IProtectionStateStore stateStore;
        /// <summary>
        /// Versioned configuration store. Save receives the expected old configuration with its
        /// replacement, and a failure is reported as USB-CONFIG-CAS.
        /// </summary>
        private readonly IDevicePolicyStore configurationStore;
        private readonly IServiceHealth serviceHealth;
        /// <summary>
        /// Every public entry point runs its work only while holding a lease from this gate, so at
        /// most one operation through this coordinator changes the journal at a time.
        /// </summary>
        private readonly IProtectionOperationGate operationGate;
        private readonly IClock clock;
        private readonly IPlatformInfo platform;
        private readonly IServiceUpdateJournalEvidenceInspector journalEvidenceInspector;
        /// <summary>
        /// Reads the protection intent. Mutations are blocked while it is Paused or
        /// FullRestoreCompleted, and InspectCore shows the mode as Off while it is Paused.
        /// </summary>
        private readonly IProtectionIntentReader intentReader;

        /// <summary>
        /// All eleven dependencies are required. A null argument throws ArgumentNullException at
        /// construction instead of failing later inside a gated operation.
        /// </summary>
        internal ProtectionModeCoordinator(
            IPolicyGateway policies,
            IUsbDiskInventory inventory,
            IDiskAttributeGateway diskAttributes,
            IProtectionStateStore stateStore,
            IDevicePolicyStore configurationStore,
            IServiceHealth serviceHealth,
            IProtectionOperationGate operationGate,
            IClock clock,
            IPlatformInfo platform,
            IServiceUpdateJournalEvidenceInspector journalEvidenceInspector,
            IProtectionIntentReader automaticIntentReader) {
            if (policies == null) throw new ArgumentNullException("policies");
            if (inventory == null) throw new ArgumentNullException("inventory");
            if (diskAttributes == null) throw new ArgumentNullException("diskAttributes");
            if (stateStore == null) throw new ArgumentNullException("stateStore");
            if (configurationStore == null) throw new ArgumentNullException("configurationStore");
            if (serviceHealth == null) throw new ArgumentNullException("serviceHealth");
            if (operationGate == null) throw new ArgumentNullException("operationGate");
            if (clock == null) throw new ArgumentNullException("clock");
            if (platform == null) throw new ArgumentNullException("platform");
            if (journalEvidenceInspector == null) throw new ArgumentNullException("journalEvidenceInspector");
            if (automaticIntentReader == null) throw new ArgumentNullException("automaticIntentReader");
            this.policies = policies;
            this.inventory = inventory;
            this.diskAttributes = diskAttributes;
            this.stateStore = stateStore;
            this.configurationStore = configurationStore;
            this.serviceHealth = serviceHealth;
            this.operationGate = operationGate;
            this.clock = clock;
            this.platform = platform;
            this.journalEvidenceInspector = journalEvidenceInspector;
            intentReader = automaticIntentReader;
        }

        /// <summary>
        /// A read-only snapshot that never writes and does not check intent or versions. A missing
        /// stored configuration is shown as the default, Off at version 0. An invalid one throws
        /// inside the gate and is reported as USB-OPERATION-FAILED.
        /// </summary>
        public DevicePolicyStatus Inspect() {
            return WithGate("inspect", delegate {
                DevicePolicyConfiguration configuration;
                if (!configurationStore.TryLoad(out configuration))
                    configuration = DefaultConfiguration();
                else
                    configuration = ValidateAndCopyConfiguration(configuration);
                return InspectCore(configuration, null);
            });
        }

        /// <summary>
        /// Checks run from cheapest to most invasive: intent, optimistic version, valid target,
        /// platform support, journal preparation (which may run recovery and reload the
        /// configuration), service health, and a no-op test. Only then are disks enumerated and a
        /// journal written. Example: expectedVersion 4 against stored version 5 returns
        /// USB-CONFIG-STALE with nothing written.
        /// </summary>
        public DevicePolicyStatus SwitchMode(ProtectionMode target, long expectedVersion) {
            return WithGate("switch-mode", delegate {
                bool configurationExists;
                DevicePolicyConfiguration configuration = LoadConfigurationForDecision(out configurationExists);
                DevicePolicyStatus conflict = RejectConflictingMutation(configuration, "switch-mode");
                if (conflict != null) return conflict;
                if (configuration.Version != expectedVersion)
                    return Stale(configuration, "switch-mode");
                // Only Off, AllReadOnly and DeviceManaged may be requested. RecoveryRequired or
                // any other enum value is rejected as USB-MODE-INVALID without touching the
                // journal.
                if (!IsMutableTarget(target)) {
                    return InspectCore(configuration, Error(
                        "USB-MODE-INVALID", "switch-mode", "device-policy",
                        "The requested protection mode is invalid.", false));
                }
                // On an unsupported operating system only a switch to Off proceeds. Any other
                // target returns the current status, which InspectCore tags with
                // USB-PLATFORM-UNSUPPORTED.
                if (!platform.IsSupportedOperatingSystem && target != ProtectionMode.Off) {
                    return InspectCore(configuration, null);
                }
                ProtectionTransaction active;
                // Preparation rechecks the version after any recovery it ran. On success it
                // returns the agreeing Active journal, or null for Off without a journal; that
                // value seeds the new journal's policy baselines and owned devices.
                DevicePolicyStatus prepared = PrepareExpectedOperation(ref configuration,
                    expectedVersion, "switch-mode", out active);
                if (prepared != null) return prepared;
                // Health is checked only when entering DeviceManaged. Leaving that mode is allowed
                // while the service is down.
                if (target == ProtectionMode.DeviceManaged && !ServiceIsHealthy()) {
                    return InspectCore(configuration,
                        Error("USB-SERVICE-UNHEALTHY", "switch-mode", "service",
                            "The device policy service is unavailable.", false));
                }
                // Requesting the current mode is a successful no-op: no journal is written and the
                // version does not advance.
                if (configuration.Mode == target)
                    return InspectCore(configuration, null);
                // When the decision used the in-memory default, LoadOrCreate supplies the
                // configuration that Transition and Commit later use as the expected stored value.
                if (!configurationExists)
                    configuration = LoadConfiguration();
                return Transition(configuration, target, active);
            });
        }

        /// <summary>
        /// Adds a connected disk to the allowlist. After validation and journal preparation it
        /// requires DeviceManaged mode with a healthy service. It returns unchanged if the key is
        /// already listed, then selects the single online disk with the key and saves an
        /// AddAllowedDevice journal. If the product itself verified that disk as read-only, the
        /// disk is returned to writable before the commit. Commit then restores the temporary
        /// global policies.
        /// </summary>
        public DevicePolicyStatus AddAllowedDevice(string deviceKey, long expectedVersion) {
            return WithGate("allow-device", delegate {
                bool configurationExists;
                DevicePolicyConfiguration configuration = LoadConfigurationForDecision(out configurationExists);
                DevicePolicyStatus conflict = RejectConflictingMutation(configuration, "allow-device");
                if (conflict != null) return conflict;
                if (configuration.Version != expectedVersion)
                    return Stale(configuration, "allow-device");
                if (!platform.IsSupportedOperatingSystem)
                    return InspectCore(configuration, null);
                // Rejecting a malformed key before journal preparation means a bad request never
                // triggers recovery.
                DevicePolicyStatus invalidKey = RejectInvalidDeviceKey(configuration, deviceKey,
                    "allow-device");
                if (invalidKey != null) return invalidKey;

                ProtectionTransaction active;
                DevicePolicyStatus prepared = PrepareExpectedOperation(ref configuration,
                    expectedVersion, "allow-device", out active);
                if (prepared != null) return prepared;
                // Re-run after preparation because recovery may have changed the mode or version.
                // This is where DeviceManaged mode and a healthy service are required.
                DevicePolicyStatus invalid = RejectAllowlistOperation(configuration, deviceKey,
                    expectedVersion, "allow-device");
                if (invalid != null) return invalid;

                // Ordinal key match. An already allowlisted key is a successful no-op with no
                // version bump and no journal write.
                foreach (AllowedDeviceRecord allowed in configuration.AllowedDevices) {
                    if (string.Equals(allowed.DeviceKey, deviceKey, StringComparison.Ordinal))
                        return InspectCore(configuration, null);
                }

                IList<UsbDisk> inventoryDisks = inventory.GetUsbDisks();
                UsbDisk selected;
                ProtectionError error;
                // No matching disk gives USB-DEVICE-OFFLINE, and two disks sharing the key give
                // USB-DEVICE-AMBIGUOUS. Either way nothing durable has changed yet.
                if (!TrySelectUniqueDevice(inventoryDisks, deviceKey, out selected, out error))
                    return InspectCore(configuration, error);

                // The journal targets version plus one and carries over the prior journal's owned
                // devices, policy flags and policy baselines. Current disks are snapshotted with
                // their read-only state.
                ProtectionTransaction journal = CreateJournal(configuration,
                    ProtectionTransitionOperation.AddAllowedDevice,
                    ProtectionMode.DeviceManaged, inventoryDisks, active, true);
                // The journal must be durable before the disk is examined. An interruption after
                // this point leaves a Preparing AddAllowedDevice journal that RecoverCore
                // reconciles for the stored configuration.
                if (!SaveJournal(journal, out error))
                    return InspectCore(configuration, error);

                bool wasReadOnly;
                try {
                    wasReadOnly = diskAttributes.IsReadOnly(selected);
                } catch (Exception exception) {
                    return InspectAfterMarkRecovery(configuration, journal,
                        FromException("USB-DISK-VERIFY", "allow-device", "physical-disk", exception));
                }
                OwnedDeviceState existingOwned = FindOwned(journal, deviceKey);
                // Only a disk the product itself made read-only is cleared here: one that has an
                // owned record, was originally writable, and shows a change attempt. A read-only
                // disk without such a record is left as an external restriction but is still
                // allowlisted.
                if (wasReadOnly && existingOwned != null
                    && !existingOwned.OriginalReadOnly
                    && existingOwned.ReadOnlyChangeAttempted) {
                    // An attempt that was never verified cannot prove that the current read-only
                    // state came from the product. The operation stops with ownership ambiguous
                    // and the journal marked RecoveryRequired.
                    if (!existingOwned.ReadOnlyChangeVerified)
                        return InspectAfterMarkRecovery(configuration, journal,
                            OwnershipAmbiguous("allow-device", "physical-disk"));
                    // Both global policies are set before the disk's own attribute is removed, so
                    // the attribute is cleared only while global protection is in place. The
                    // policies are lifted after the commit.
                    if (!EnsureGlobalProtection(journal, out error))
                        return InspectAfterMarkRecovery(configuration, journal, error);
                    // Restore intent is saved before SetReadOnly(false). An interruption then
                    // leaves evidence that a restore began, rather than a silently writable disk
                    // with an owned record.
                    existingOwned.RestoreAttempted = true;
                    if (!SaveJournal(journal, out error))
                        return InspectCore(configuration, error);
                    try {
                        diskAttributes.SetReadOnly(selected, false);
                        // RebindExact re-enumerates the inventory and needs exactly one disk with
                        // the same key, identity and path. A vanished or duplicated disk counts as
                        // failed verification.
                        UsbDisk restored = RebindExact(selected, deviceKey);
                        if (restored == null || diskAttributes.IsReadOnly(restored))
                            throw new InvalidOperationException("Writable verification failed.");
                        // Once writability is verified, the ownership record is dropped and saved,
                        // so later restore passes do not touch this disk again.
                        journal.OwnedDevices.Remove(existingOwned);
                        if (!SaveJournal(journal, out error))
                            return InspectCore(configuration, error);
                    } catch (Exception exception) {
                        // On any restore failure the global policies are set again and the journal
                        // is marked RecoveryRequired; the allowlist is not changed.
                        KeepGlobalProtection(journal);
                        return InspectAfterMarkRecovery(configuration, journal,
                            FromException("USB-DISK-RESTORE", "allow-device", "physical-disk",
                                exception));
                    }
                }
                // Model, serial suffix and size are taken from the verified inventory disk, not
                // from caller input.
                DeviceDisplaySnapshot display = DeviceDisplaySnapshot.FromVerifiedInventory(selected);
                // The loaded configuration is never edited. A copy at version plus one becomes the
                // replacement, and Commit saves it against the unchanged original.
                DevicePolicyConfiguration replacement = CopyConfiguration(configuration);
                replacement.Version = configuration.Version + 1;
                replacement.AllowedDevices.Add(new AllowedDeviceRecord {
                    DeviceKey = deviceKey,
                    Model = display.Model,
                    SerialSuffix = display.SerialSuffix,
                    Size = display.Size,
                    AddedUtc = clock.UtcNow
                });
                return Commit(configuration, replacement, journal);
            });
        }

        /// <summary>
        /// Removes an allowlist entry. A disconnected disk can still be removed, because only
        /// USB-DEVICE-OFFLINE is tolerated, while an ambiguous key stops the operation. When the
        /// disk is connected, ProtectDisk makes and verifies it read-only before the entry is
        /// dropped and committed.
        /// </summary>
        public DevicePolicyStatus RemoveAllowedDevice(string deviceKey, long expectedVersion) {
            return WithGate("remove-device", delegate {
                bool configurationExists;
                DevicePolicyConfiguration configuration = LoadConfigurationForDecision(out configurationExists);
                DevicePolicyStatus conflict = RejectConflictingMutation(configuration, "remove-device");
                if (conflict != null) return conflict;
                if (configuration.Version != expectedVersion)
                    return Stale(configuration, "remove-device");
                if (!platform.IsSupportedOperatingSystem)
                    return InspectCore(configuration, null);
                DevicePolicyStatus invalidKey = RejectInvalidDeviceKey(configuration, deviceKey,
                    "remove-device");
                if (invalidKey != null) return invalidKey;
                ProtectionTransaction active;
                DevicePolicyStatus prepared = PrepareExpectedOperation(ref configuration,
                    expectedVersion, "remove-device", out active);
                if (prepared != null) return prepared;
                DevicePolicyStatus invalid = RejectAllowlistOperation(configuration, deviceKey,
                    expectedVersion, "remove-device");
                if (invalid != null) return invalid;
                // A key that is not listed is a successful no-op. The index from the loaded copy
                // is reused for RemoveAt on the replacement copy, which keeps the same order.
                int index = FindAllowed(configuration, deviceKey);
                if (index < 0)
                    return InspectCore(configuration, null);
                IList<UsbDisk> inventoryDisks = inventory.GetUsbDisks();
                UsbDisk selected;
                ProtectionError selectionFailure;
                bool selectedPresent = TrySelectUniqueDevice(inventoryDisks, deviceKey,
                    out selected, out selectionFailure);
                // Offline is the only selection failure allowed to continue; the journal and
                // commit then proceed without touching any disk.
                if (!selectedPresent && selectionFailure != null
                    && selectionFailure.Code != "USB-DEVICE-OFFLINE")
                    return InspectCore(configuration, selectionFailure);

                ProtectionTransaction journal = CreateJournal(configuration,
                    ProtectionTransitionOperation.RemoveAllowedDevice,
                    ProtectionMode.DeviceManaged, inventoryDisks, active, true);
                ProtectionError error;
                if (!SaveJournal(journal, out error))
                    return InspectCore(configuration, error);
                // Remove the allowlist entry only after a connected disk is
                // read-only again.
                if (selectedPresent && !ProtectDisk(journal, selected, deviceKey, out error)) {
                    // Global protection is set again and the journal is left at stage Preparing.
                    // InspectCore reports that stage as USB-JOURNAL-RECOVERY, and RecoverCore
                    // later reconciles it against the stored configuration.
                    KeepGlobalProtection(journal);
                    return InspectCore(configuration, error);
                }

                DevicePolicyConfiguration replacement = CopyConfiguration(configuration);
                replacement.Version = configuration.Version + 1;
                replacement.AllowedDevices.RemoveAt(index);
                return Commit(configuration, replacement, journal);
            });
        }

        /// <summary>
        /// Without a version, recovery runs whatever the configuration version is. The overload
        /// that takes a version adds the stale check.
        /// </summary>
        public DevicePolicyStatus Recover() {
            return Recover(null);
        }

        public DevicePolicyStatus Recover(long expectedVersion) {
            return Recover((long?)expectedVersion);
        }

        /// <summary>
        /// Loads the journal and resumes it through RecoverCore. A journal that fails validation,
        /// cannot be deserialized, or yields USB-JOURNAL-INVALID from RecoverCore is replaced
        /// through RecoverByTakingOwnership. Other load failures are only reported.
        /// </summary>
        private DevicePolicyStatus Recover(long? expectedVersion) {
            return WithGate("recover", delegate {
                bool configurationExists;
                DevicePolicyConfiguration configuration = LoadConfigurationForDecision(out configurationExists);
                DevicePolicyStatus conflict = RejectConflictingMutation(configuration, "recover");
                if (conflict != null) return conflict;
                if (expectedVersion.HasValue && configuration.Version != expectedVersion.Value)
                    return Stale(configuration, "recover");
                // With no journal there is nothing to resume. InspectCore still reports
                // USB-JOURNAL-MISSING when the configured mode is not Off.
                if (!stateStore.Exists)
                    return InspectCore(configuration, null);
                ProtectionTransaction journal;
                try {
                    journal = stateStore.Load();
                    string error = GetTransactionError(journal);
                    if (error != null)
                        return RecoverByTakingOwnership(configuration, error);
                } catch (Exception exception) {
                    // Only a SerializationException counts as a damaged record to replace. I/O or
                    // access failures are reported as USB-JOURNAL-LOAD and leave the stored record
                    // untouched.
                    if (exception is SerializationException)
                        return RecoverByTakingOwnership(configuration, exception.ToString());
                    return InspectCore(configuration,
                        FromException("USB-JOURNAL-LOAD", "recover", "protection-state", exception));
                }
                DevicePolicyStatus recovered = RecoverCore(configuration, journal);
                // Any outcome other than an invalid journal, including other errors, is returned
                // as RecoverCore produced it.
                if (!HasError(recovered, "USB-JOURNAL-INVALID")) return recovered;
                return RecoverByTakingOwnership(configuration,
                    FirstErrorDetail(recovered, "USB-JOURNAL-INVALID"));
            });
        }

        // A complete but syntactically/semantically invalid durable record is
        // replaced only after the effective product-owned policy and every
        // connected USB disk have been individually observed. The replacement
        // checkpoint remains authoritative and idempotent until the existing
        // bounded, verified restoration path has finished.
        private DevicePolicyStatus RecoverByTakingOwnership(DevicePolicyConfiguration configuration,
            string invalidReason) {
            // A protected mode hands the fresh checkpoint to RecoverCore, which re-applies that
            // mode. In Off mode, every owned disk and policy recorded in the checkpoint is
            // restored here and the journal is deleted.
            ProtectionTransaction journal;
            ProtectionError observationError;
            // Any disk or policy that cannot be observed or uniquely identified aborts the
            // takeover before anything is saved, so the damaged record stays in place.
            if (!TryCreateTakeoverJournal(configuration, out journal, out observationError))
                return InspectCore(configuration, observationError ?? Error(
                    "XZKS-JOURNAL-TAKEOVER-PREPARE", "takeover-recovery", "protection-state",
                    "The invalid protection state could not be replaced with a verified recovery checkpoint. " + (invalidReason ?? string.Empty),
                    true));
            ProtectionError saveError;
            // SaveJournal validates again before writing, so the damaged record is overwritten
            // only by a checkpoint that passes validation.
            if (!SaveJournal(journal, out saveError))
                return InspectCore(configuration, saveError ?? Error(
                    "XZKS-JOURNAL-TAKEOVER-SAVE", "takeover-recovery", "protection-state",
                    "The verified recovery checkpoint could not be saved. " + (invalidReason ?? string.Empty),
                    true));

            ProtectionError error;
            // The checkpoint has stage RecoveryRequired, a SwitchMode operation and equal source
            // and target versions, so RecoverCore takes its operation branch. Example: AllReadOnly
            // at version 7 re-applies AllReadOnly and commits version 7 unchanged.
            if (configuration.Mode != ProtectionMode.Off) {
                DevicePolicyStatus recovered = RecoverCore(configuration, journal);
                // A reconciled result is returned as is. One still needing recovery gets the
                // takeover-incomplete error appended, carrying the damaged record's reason.
                if (!recovered.RecoveryRequired)
                    return recovered;
                return AppendError(recovered, Error(
                    "XZKS-JOURNAL-TAKEOVER-INCOMPLETE", "takeover-recovery", "protection-state",
                    "The damaged protection state was replaced, but protection reconciliation is not complete. Original error: " + (invalidReason ?? string.Empty),
                    true));
            }

            // In Off mode, the checkpoint lists every disk that was read-only at takeover as
            // owned, so this pass returns those disks and any policy recorded as protected to
            // their baselines.
            if (!RestoreOwned(journal, false, out error))
                return InspectAfterMarkRecovery(configuration, journal, error ?? Error(
                    "XZKS-JOURNAL-TAKEOVER-RESTORE", "takeover-recovery", "protection-state",
                    "The damaged protection state was replaced, but USB write access could not be fully restored. Original error: " + (invalidReason ?? string.Empty),
                    true));
            try {
                stateStore.Delete();
            } catch (Exception exception) {
                return InspectAfterMarkRecovery(configuration, journal,
                    FromException("XZKS-JOURNAL-TAKEOVER-DELETE", "takeover-recovery",
                        "protection-state", exception));
            }
            // At this point error holds only a non-fatal note from RestoreOwned, such as a
            // preserved conflict, or null.
            return InspectCore(configuration, error);
        }

        /// <summary>
        /// Builds a checkpoint from current observations. A policy currently at the protected value
        /// 1 is recorded as attempted and verified with a baseline of 0. Every read-only connected
        /// disk is recorded as an owned, verified change with a writable baseline. Any observation
        /// failure, non-DWORD policy, disk without a unique key, or checkpoint that fails
        /// validation returns false with journal set to null.
        /// </summary>
        private bool TryCreateTakeoverJournal(DevicePolicyConfiguration configuration,
            out ProtectionTransaction journal, out ProtectionError error) {
            journal = null;
            error = null;
            IList<UsbDisk> disks;
            RegistryDwordSnapshot originalOfficial;
            RegistryDwordSnapshot originalCompatibility;
            try {
                disks = inventory.GetUsbDisks();
                originalOfficial = policies.Read(PolicyKind.OfficialRemovableDisk);
                originalCompatibility = policies.Read(PolicyKind.CompatibilityStorageDevice);
            } catch (Exception exception) {
                error = FromException("XZKS-JOURNAL-TAKEOVER-OBSERVE", "takeover-recovery",
                    "local-machine", exception);
                return false;
            }
            // Either or both product rules may be absent after the other
            // policy layer has won. Enforce only the DWORD type here; active
            // product values are represented as their owned 0 baseline below.
            if (!IsWritablePolicyShape(originalOfficial)
                || !IsWritablePolicyShape(originalCompatibility)) {
                // A policy value that exists but is not a DWORD stops the takeover; no baseline is
                // recorded for it.
                error = Error(
                    "XZKS-JOURNAL-TAKEOVER-POLICY", "takeover-recovery", "write-protection-policy",
                    "A write-protection policy has a non-DWORD value and cannot be safely taken over.",
                    true);
                return false;
            }

            // Stage RecoveryRequired keeps the checkpoint from being read as an agreeing Active
            // journal. Off maps to an Uninstall operation and other modes to SwitchMode toward the
            // current mode, with source and target versions equal.
            journal = new ProtectionTransaction {
                Id = Guid.NewGuid().ToString("N"),
                CreatedUtc = clock.UtcNow,
                Stage = TransactionStage.RecoveryRequired,
                SchemaVersion = 2,
                Mode = configuration.Mode,
                Operation = configuration.Mode == ProtectionMode.Off
                    ? ProtectionTransitionOperation.Uninstall
                    : ProtectionTransitionOperation.SwitchMode,
                TargetMode = configuration.Mode,
                SourceConfigurationVersion = configuration.Version,
                TargetConfigurationVersion = configuration.Version,
                OfficialOriginal = WritablePolicyBaseline(originalOfficial),
                CompatibilityOriginal = WritablePolicyBaseline(originalCompatibility),
                OfficialChangeAttempted = SnapshotIsProtected(originalOfficial),
                OfficialChangeVerified = SnapshotIsProtected(originalOfficial),
                CompatibilityChangeAttempted = SnapshotIsProtected(originalCompatibility),
                CompatibilityChangeVerified = SnapshotIsProtected(originalCompatibility),
                OfficialRestoreAttempted = false,
                CompatibilityRestoreAttempted = false,
                Disks = new List<DiskSnapshot>(),
                OwnedDevices = new List<OwnedDeviceState>(),
                ServiceUpdate = null,
                InstallOperation = null,
                UninstallStage = ServiceUninstallStage.None
            };

            // Every connected disk must yield a key seen exactly once. A single unidentifiable or
            // duplicated disk aborts the whole takeover instead of being skipped.
            Dictionary<string, int> keyCounts = CountKeys(disks);
            foreach (UsbDisk disk in disks) {
                string key;
                if (!TrySafeKey(disk, out key) || keyCounts[key] != 1) {
                    error = Error(
                        "XZKS-JOURNAL-TAKEOVER-IDENTITY", "takeover-recovery", "physical-disk",
                        "A connected USB disk does not have a unique, verifiable identity. Disconnect that disk or review its detailed identity information before retrying.",
                        true);
                    journal = null;
                    return false;
                }
                bool wasReadOnly;
                try {
                    wasReadOnly = diskAttributes.IsReadOnly(disk);
                } catch (Exception exception) {
                    error = FromException("XZKS-JOURNAL-TAKEOVER-DISK", "takeover-recovery",
                        disk.DevicePath, exception);
                    journal = null;
                    return false;
                }
                // WasReadOnly is false while attempted and verified follow the observed state.
                // ProtectDisk and RestoreOwned therefore treat a currently read-only disk as a
                // verified product change, not a pre-existing restriction.
                UsbDisk baseline = CloneDisk(disk);
                journal.Disks.Add(new DiskSnapshot {
                    Disk = baseline,
                    WasReadOnly = false,
                    ChangeAttempted = wasReadOnly,
                    ChangeVerified = wasReadOnly,
                    RestoreAttempted = false
                });
                if (wasReadOnly) {
                    journal.OwnedDevices.Add(new OwnedDeviceState {
                        DeviceKey = key,
                        Disk = CloneDisk(disk),
                        OriginalReadOnly = false,
                        ReadOnlyChangeAttempted = true,
                        ReadOnlyChangeVerified = true,
                        RestoreAttempted = false
                    });
                }
            }

            // The finished checkpoint goes through the same validator as any saved journal. A
            // rejection is reported with the validator's message.
            string checkpointError = GetTransactionError(journal);
            if (checkpointError != null) {
                error = Error(
                    "XZKS-JOURNAL-TAKEOVER-CHECKPOINT", "takeover-recovery", "protection-state",
                    checkpointError, true);
                journal = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// A missing value is acceptable and an existing value must be a DWORD. A null snapshot
        /// fails.
        /// </summary>
        private static bool IsWritablePolicyShape(RegistryDwordSnapshot snapshot) {
            return snapshot != null && (!snapshot.Exists || snapshot.IsDword);
        }

        /// <summary>
        /// Example: observed Exists, DWORD, value 1 becomes a baseline of Exists, DWORD, value 0,
        /// so a later restore aims at 0 instead of the protected 1. Any other observation is cloned
        /// unchanged.
        /// </summary>
        private static RegistryDwordSnapshot WritablePolicyBaseline(RegistryDwordSnapshot observed) {
            if (SnapshotIsProtected(observed)) {
                // Continue owning and actively enforcing the one product value
                // we observed. Do not erase a possible removable-disk companion.
                return new RegistryDwordSnapshot { Exists = true, IsDword = true, Value = 0 };
            }
            return ClonePolicy(observed);
        }

        /// <summary>
        /// True when any error in the status carries exactly this code under ordinal comparison.
        /// </summary>
        private static bool HasError(DevicePolicyStatus status, string code) {
            return FirstErrorDetail(status, code) != null;
        }

        /// <summary>
        /// Returns the technical message of the first error with the code, falling back to the user
        /// message when the technical one is blank. Returns null for a null status, a null error
        /// list, or no match.
        /// </summary>
        private static string FirstErrorDetail(DevicePolicyStatus status, string code) {
            if (status == null || status.Errors == null) return null;
            foreach (ProtectionError error in status.Errors) {
                if (error != null
                    && string.Equals(error.Code, code, StringComparison.Ordinal))
                    return string.IsNullOrWhiteSpace(error.TechnicalMessage)
                        ? error.UserMessage : error.TechnicalMessage;
            }
            return null;
        }

        /// <summary>
        /// Runs first in every mutation. A read failure becomes XZKS-INTENT-CORRUPT when the store
        /// reported its own corrupt code, otherwise XZKS-INTENT-READ. A structurally invalid intent
        /// is also reported as corrupt. Paused or FullRestoreCompleted blocks the mutation, and any
        /// other valid intent returns null so the caller continues.
        /// </summary>
        private DevicePolicyStatus RejectConflictingMutation(DevicePolicyConfiguration configuration, string operation) {
            ProtectionIntentState intent;
            try { intent = intentReader.Load(); }
            catch (Exception exception) {
                ProtectionIntentStoreException typed =
                    exception as ProtectionIntentStoreException;
                string code = typed != null
                        && string.Equals(typed.ErrorCode, "TALRANO-INTENT-CORRUPT",
                            StringComparison.Ordinal)
                    ? "XZKS-INTENT-CORRUPT"
                    : "XZKS-INTENT-READ";
                return InspectCore(configuration, FromException(code, operation,
                    "protection-intent", exception));
            }
            string error = ValidateProtectionIntent(intent);
            if (error != null) return InspectCore(configuration,
                Error("XZKS-INTENT-CORRUPT", operation, "protection-intent", error, true));
            if (intent.Intent == ProtectionIntent.Paused)
                return InspectCore(configuration, Error("XZKS-INTENT-PAUSED", operation,
                    "protection-intent", "Protection is paused; conflicting mutations are rejected.", false));
            if (intent.Intent == ProtectionIntent.FullRestoreCompleted)
                return InspectCore(configuration, Error("XZKS-INTENT-RESTORED", operation,
                    "protection-intent", "Protection was fully restored; conflicting mutations are rejected.", false));
            return null;
        }

        // An unreadable intent is reported by the mutations that read it.
        private bool IsPaused() {
            try {
                ProtectionIntentState intent = intentReader.Load();
                // Any load failure or a null intent counts as not paused, so InspectCore keeps
                // reporting the stored mode in those cases.
                return intent != null && intent.Intent == ProtectionIntent.Paused;
            } catch (Exception) { return false; }
        }

        /// <summary>
        /// Accepts only schema 1, a defined enum value and a timestamp whose Kind is Utc. A Local
        /// or Unspecified DateTime is rejected even when its clock value is right.
        /// </summary>
        private static string ValidateProtectionIntent(ProtectionIntentState intent) {
            if (intent == null) return "Protection intent is missing.";
            if (intent.SchemaVersion != 1) return "Protection intent schema is unsupported.";
            if (!Enum.IsDefined(typeof(ProtectionIntent), intent.Intent))
                return "Protection intent value is invalid.";
            if (intent.UpdatedUtc.Kind != DateTimeKind.Utc) return "Protection intent timestamp is invalid.";
            return null;
        }

        /// <summary>
        /// The public prepare entry points pass no lifecycle context, so no outcome is tracked.
        /// ExecuteLifecycleCommand runs the same cores with one.
        /// </summary>
        public DevicePolicyStatus PrepareUpdate(long expectedVersion) {
            return WithGate("prepare-update", () => PrepareUpdateCore(expectedVersion, null));
        }

        public DevicePolicyStatus PrepareUninstall(long expectedVersion) {
            return WithGate("prepare-uninstall", () => PrepareUninstallCore(expectedVersion, null));
        }

        /// <summary>
        /// Only the two prepare commands are accepted; anything else throws before a lease is
        /// taken.
        /// </summary>
        public ServiceLifecycleCommandResult ExecuteLifecycleCommand(ServiceCommandKind command, long expectedVersion) {
            if (command != ServiceCommandKind.PrepareUpdate && command != ServiceCommandKind.PrepareUninstall)
                throw new ArgumentOutOfRangeException("command");
            return WithLifecycleGate(command, expectedVersion);
        }

        /// <summary>
        /// Prepares for a service update. DeviceManaged is moved to AllReadOnly through a
        /// version-advancing Transition. Off and AllReadOnly write nothing, yet the lifecycle
        /// outcome is still set to committed. On an unsupported operating system a DeviceManaged
        /// configuration is returned unchanged.
        /// </summary>
        private DevicePolicyStatus PrepareUpdateCore(
            long expectedVersion, LifecycleExecutionContext lifecycle) {
            DevicePolicyConfiguration configuration;
            DevicePolicyStatus configurationError = LoadLifecycleConfiguration(
                "prepare-update", out configuration);
            if (configurationError != null) return configurationError;
            if (!platform.IsSupportedOperatingSystem
                && configuration.Mode == ProtectionMode.DeviceManaged) {
                return InspectCore(configuration, null);
            }
            ProtectionTransaction prior;
            DevicePolicyStatus prepared = PrepareExpectedOperation(ref configuration,
                expectedVersion, "prepare-update", out prior, lifecycle);
            if (prepared != null) return prepared;
            if (configuration.Mode == ProtectionMode.DeviceManaged) {
                return Transition(configuration, ProtectionMode.AllReadOnly, prior, lifecycle);
            }
            if (lifecycle != null) lifecycle.MarkCommitted();
            return InspectCore(configuration, null);
        }

        /// <summary>
        /// Writes an Uninstall journal that targets Off without advancing the version, then
        /// restores every owned disk and both policies. The journal is kept afterwards. Because the
        /// prepared notice is recoverable, InspectCore reports RecoveryRequired even when the
        /// restore fully succeeds.
        /// </summary>
        private DevicePolicyStatus PrepareUninstallCore(
            long expectedVersion, LifecycleExecutionContext lifecycle) {
            DevicePolicyConfiguration configuration;
            DevicePolicyStatus configurationError = LoadLifecycleConfiguration(
                "prepare-uninstall", out configuration);
            if (configurationError != null) return configurationError;
            ProtectionTransaction prior;
            DevicePolicyStatus prepared = PrepareExpectedOperation(ref configuration,
                expectedVersion, "prepare-uninstall", out prior, lifecycle);
            if (prepared != null) return prepared;
            IList<UsbDisk> disks = inventory.GetUsbDisks();
            var journal = CreateJournal(configuration,
                ProtectionTransitionOperation.Uninstall, ProtectionMode.Off, disks, prior, false);
            ProtectionError error;
            if (!SaveJournal(journal, lifecycle, out error))
                return InspectCore(configuration, error);
            // After a failed restore, global policies are set again before the journal is marked
            // RecoveryRequired.
            if (!RestoreOwned(journal, false, out error)) {
                KeepGlobalProtection(journal);
                return InspectAfterMarkRecovery(configuration, journal, Error(
                    "USB-UNINSTALL-RESTORE", "prepare-uninstall", "protection-state",
                    "Owned protection could not be fully restored.", true));
            }
            ProtectionError prepareNotice = Error("USB-UNINSTALL-PREPARED",
                "prepare-uninstall", "protection-state",
                "Uninstall recovery evidence is retained.", true);
            DevicePolicyStatus status = InspectCore(configuration, prepareNotice);
            // A non-fatal restore note, such as a preserved conflict, is appended after the
            // prepared notice.
            return error == null ? status : AppendError(status, error);
        }
        /// <summary>
        /// Unlike LoadConfigurationForDecision, an invalid stored configuration returns a failure
        /// status instead of throwing. A missing one yields the default Off configuration at
        /// version 0.
        /// </summary>
        private DevicePolicyStatus LoadLifecycleConfiguration(
            string operation, out DevicePolicyConfiguration configuration) {
            DevicePolicyConfiguration persisted;
            if (!configurationStore.TryLoad(out persisted)) {
                configuration = DefaultConfiguration();
                return null;
            }
            string validationError = DevicePolicyConfigurationValidator.GetError(persisted);
            if (validationError != null) {
                configuration = DefaultConfiguration();
                return FailureStatus("USB-CONFIG-INVALID", operation, "device-policy",
                    new InvalidOperationException(validationError));
            }
            configuration = CopyConfiguration(persisted);
            return null;
        }

        private DevicePolicyStatus Transition(DevicePolicyConfiguration configuration,
            ProtectionMode target, ProtectionTransaction priorJournal) {
            return Transition(configuration, target, priorJournal, (LifecycleExecutionContext)null);
        }

        /// <summary>
        /// Shared path for mode changes: snapshot the disks, save a Preparing SwitchMode journal
        /// targeting version plus one, apply the target, then commit. An apply failure sets global
        /// protection again and marks the journal RecoveryRequired without committing. A non-fatal
        /// note from a successful apply is appended after the commit.
        /// </summary>
        private DevicePolicyStatus Transition(DevicePolicyConfiguration configuration,
            ProtectionMode target, ProtectionTransaction priorJournal,
            LifecycleExecutionContext lifecycle) {
            IList<UsbDisk> disks;
            try { disks = inventory.GetUsbDisks(); }
            catch (Exception exception) {
                return InspectCore(configuration, FromException("USB-INVENTORY",
                    "switch-mode", "usb-inventory", exception));
            }

            ProtectionTransaction journal = CreateJournal(configuration,
                ProtectionTransitionOperation.SwitchMode, target, disks, priorJournal, true);
            ProtectionError indeterminate;
            // With a lifecycle context, a landed save marks the command committed, even if a later
            // step fails.
            if (!SaveJournal(journal, lifecycle, out indeterminate))
                return InspectCore(configuration, indeterminate);

            ProtectionError error;
            bool success;
            if (target == ProtectionMode.AllReadOnly) {
                success = ApplyAllReadOnly(journal, disks, out error);
            } else if (target == ProtectionMode.DeviceManaged) {
                success = ApplyDeviceManaged(journal, configuration, disks, out error);
            } else {
                // Switching to Off releases everything the journal owns: disks first, then both
                // policies.
                success = RestoreOwned(journal, true, out error);
                if (!success && error == null)
                    error = Error("USB-RESTORE-INCOMPLETE", "switch-mode", "protection-state",
                        "Owned protection could not be fully restored.", true);
            }
            if (!success) {
                KeepGlobalProtection(journal);
                return InspectAfterMarkRecovery(configuration, journal, error);
            }

            DevicePolicyConfiguration replacement = CopyConfiguration(configuration);
            replacement.Mode = target;
            replacement.Version = configuration.Version + 1;
            DevicePolicyStatus committed = Commit(configuration, replacement, journal);
            return error == null ? committed : AppendError(committed, error);
        }

        /// <summary>
        /// Global policies are set and verified before any disk is touched. Each disk then needs a
        /// unique key, and one unidentifiable disk fails the whole pass. The method can return true
        /// while error holds the first non-fatal note, such as an optional policy or a disk
        /// conflict.
        /// </summary>
        private bool ApplyAllReadOnly(ProtectionTransaction journal, IList<UsbDisk> disks, out ProtectionError error) {
            error = null;
            if (!SetAndVerifyRequiredPolicies(journal, out error)) return false;
            Dictionary<string, int> keyCounts = CountKeys(disks);
            foreach (UsbDisk disk in disks) {
                string key;
                if (!TrySafeKey(disk, out key) || keyCounts[key] != 1) {
                    error = Error("USB-IDENTITY-AMBIGUOUS", "switch-mode", "physical-disk",
                        "A USB disk identity was unavailable or ambiguous.", true);
                    return false;
                }
                ProtectionError diskError;
                if (!ProtectDisk(journal, disk, key, out diskError)) {
                    error = diskError;
                    return false;
                }
                // Only the first note is kept; later notes from other disks are dropped.
                if (error == null) error = diskError;
            }
            return true;
        }

        /// <summary>
        /// Allowlisted disks are cleared to writable only where the journal proves the product made
        /// them read-only; every other disk is protected. Global policies are restored only after
        /// all disks are processed, so a disk failure returns before the global rule is lifted.
        /// </summary>
        private bool ApplyDeviceManaged(ProtectionTransaction journal, DevicePolicyConfiguration configuration,
            IList<UsbDisk> disks, out ProtectionError error) {
            error = null;
            Dictionary<string, int> keyCounts = CountKeys(disks);
            HashSet<string> allowed = AllowedKeys(configuration);
            foreach (UsbDisk disk in disks) {
                string key;
                if (!TrySafeKey(disk, out key) || keyCounts[key] != 1) {
                    error = Error("USB-IDENTITY-AMBIGUOUS", "switch-mode", "physical-disk",
                        "A USB disk identity was unavailable or ambiguous.", true);
                    KeepGlobalProtection(journal);
                    return false;
                }
                if (allowed.Contains(key)) {
                    ProtectionError restoreError;
                    if (!RestoreAllowedOwnedDisk(journal, disk, key, out restoreError)) {
                        KeepGlobalProtection(journal);
                        error = restoreError;
                        return false;
                    }
                    if (error == null) error = restoreError;
                } else {
                    ProtectionError protectError;
                    if (!ProtectDisk(journal, disk, key, out protectError)) {
                        KeepGlobalProtection(journal);
                        error = protectError;
                        return false;
                    }
                    if (error == null) error = protectError;
                }
            }
            ProtectionError policyError;
            if (!RestorePolicies(journal, out policyError)) {
                KeepGlobalProtection(journal);
                error = policyError;
                return false;
            }
            if (error == null) error = policyError;
            return true;
        }

        /// <summary>
        /// Makes one disk read-only with a durable trail: save attempted and unverified, call
        /// SetReadOnly, rebind and verify, then save verified. A disk already read-only without
        /// product evidence is left alone and not claimed. Stale or unfinished evidence is released
        /// first. If such a disk turns out to be read-only, the method returns true with a
        /// DiskConflict note.
        /// </summary>
        private bool ProtectDisk(ProtectionTransaction journal, UsbDisk disk, string key,
            out ProtectionError error) {
            error = null;
            // FindDiskSnapshot appends a new snapshot for a disk the journal did not list yet, for
            // example one inserted after the journal was created.
            DiskSnapshot snapshot = FindDiskSnapshot(journal, disk);
            OwnedDeviceState existingOwned = FindOwned(journal, key);
            bool wasReadOnly;
            try { wasReadOnly = diskAttributes.IsReadOnly(disk); }
            catch (Exception exception) {
                error = FromException("USB-DISK-VERIFY", "protect-disk", "physical-disk", exception);
                return false;
            }

            // A current external restriction is not product-owned merely
            // because this attempt was once recorded. Release only when the
            // empty transaction has been durably saved.
            if (existingOwned != null && existingOwned.OriginalReadOnly && !wasReadOnly) {
                // An owned record saying the disk was originally read-only, while the disk is now
                // writable, no longer describes it. That record is released before a fresh product
                // attempt.
                snapshot.WasReadOnly = false;
                if (!ReleaseDiskEvidence(journal, snapshot, existingOwned, out error)) return false;
                existingOwned = null;
            }
            // Evidence is terminal when an attempt never reached verified, or an owned record
            // lacks its attempt or verification. Example: snapshot attempted true and verified
            // false, with the disk now read-only. The evidence is released, DiskConflict is
            // returned, and the disk is left as it is.
            bool terminalAttempt = (snapshot.ChangeAttempted && !snapshot.ChangeVerified)
                || (existingOwned != null && !existingOwned.OriginalReadOnly
                    && (!existingOwned.ReadOnlyChangeAttempted
                        || !existingOwned.ReadOnlyChangeVerified));
            bool terminalRestore = snapshot.RestoreAttempted || (existingOwned != null && existingOwned.RestoreAttempted);
            if (terminalAttempt || terminalRestore) {
                if (!ReleaseDiskEvidence(journal, snapshot, existingOwned, out error)) return false;
                if (wasReadOnly) {
                    error = DiskConflict("protect-disk");
                    return true;
                }
                existingOwned = null;
            }
            // A read-only disk without remaining product evidence is treated as external. It is
            // not recorded as owned and its attribute is left in place.
            if (wasReadOnly) return true;
            // Both the snapshot and the owned record are set to attempted and unverified, and any
            // earlier restore flag is cleared, so the saved state describes only this attempt.
            snapshot.ChangeAttempted = true;
            snapshot.ChangeVerified = false;
            if (existingOwned == null) {
                existingOwned = new OwnedDeviceState {
                    DeviceKey = key,
                    Disk = CloneDisk(disk),
                    OriginalReadOnly = false,
                    ReadOnlyChangeAttempted = true,
                    ReadOnlyChangeVerified = false,
                    RestoreAttempted = false
                };
                journal.OwnedDevices.Add(existingOwned);
            } else {
                existingOwned.ReadOnlyChangeAttempted = true;
                existingOwned.ReadOnlyChangeVerified = false;
                existingOwned.RestoreAttempted = false;
            }
            snapshot.RestoreAttempted = false;
            // The intent must be durable before the attribute changes. An interruption between the
            // two then leaves an attempted but unverified record, which recovery treats as
            // inconclusive instead of as ownership.
            if (!SaveJournal(journal, out error)) return false;
            try {
                diskAttributes.SetReadOnly(disk, true);
                UsbDisk verified = RebindExact(disk, key);
                if (verified == null || !diskAttributes.IsReadOnly(verified))
                    throw new InvalidOperationException("Read-only verification failed.");
                // Verified is set on both records only after RebindExact finds the same single
                // disk and reads it as read-only.
                snapshot.ChangeVerified = true;
                existingOwned.ReadOnlyChangeVerified = true;
                return SaveJournal(journal, out error);
            } catch (Exception exception) {
                error = FromException("USB-DISK-PROTECT", "protect-disk", "physical-disk", exception);
                return false;
            }
        }

        /// <summary>
        /// Returns an allowlisted disk to writable only when an owned record shows a verified
        /// product change and no restore has started. There is nothing to do when there is neither
        /// an owned record nor unfinished snapshot evidence, or when the record says the disk was
        /// read-only to begin with. Inconclusive evidence is released, and a disk that is still
        /// read-only is reported as a conflict instead of being cleared.
        /// </summary>
        private bool RestoreAllowedOwnedDisk(ProtectionTransaction journal, UsbDisk disk, string key,
            out ProtectionError error) {
            error = null;
            OwnedDeviceState owned = FindOwned(journal, key);
            DiskSnapshot snapshot = FindDiskSnapshot(journal, disk);
            // The && operator binds tighter than ||, so this reads as an unverified attempt, or a
            // restore that already began.
            bool hasEvidence = snapshot.ChangeAttempted && !snapshot.ChangeVerified
                || snapshot.RestoreAttempted;
            if (owned == null && !hasEvidence || owned != null && owned.OriginalReadOnly) return true;
            bool wasReadOnly;
            try { wasReadOnly = diskAttributes.IsReadOnly(disk); }
            catch (Exception exception) {
                error = FromException("USB-DISK-VERIFY", "restore-allowed", "physical-disk", exception);
                return false;
            }
            if (owned == null) {
                if (!ReleaseDiskEvidence(journal, snapshot, null, out error)) return false;
                if (wasReadOnly) error = DiskConflict("restore-allowed");
                return true;
            }
            if (!owned.ReadOnlyChangeAttempted || !owned.ReadOnlyChangeVerified
                || snapshot.ChangeAttempted && !snapshot.ChangeVerified
                || owned.RestoreAttempted || snapshot.RestoreAttempted) {
                if (!ReleaseDiskEvidence(journal, snapshot, owned, out error)) return false;
                if (wasReadOnly) error = DiskConflict("restore-allowed");
                return true;
            }
            // A disk that is already writable needs only its evidence dropped.
            if (!wasReadOnly) {
                return ReleaseDiskEvidence(journal, snapshot, owned, out error);
            }

            // Durable intent must precede the only attribute removal attempt.
            owned.RestoreAttempted = true;
            // Both restore flags are saved before the single SetReadOnly(false) call. An
            // interrupted restore then ends in the terminal-restore branch instead of being
            // retried blindly.
            snapshot.RestoreAttempted = true;
            if (!SaveJournal(journal, out error)) return false;
            try {
                diskAttributes.SetReadOnly(disk, false);
                UsbDisk verified = RebindExact(disk, key);
                if (verified == null || diskAttributes.IsReadOnly(verified))
                    throw new InvalidOperationException("Writable verification failed.");
                // After writability is verified, the owned record and the snapshot flags are
                // released in one save.
                return ReleaseDiskEvidence(journal, snapshot, owned, out error);
            } catch (Exception exception) {
                error = FromException("USB-DISK-RESTORE", "restore-allowed", "physical-disk", exception);
                return false;
            }
        }

        /// <summary>
        /// The required policy depends on edition. Official is required unless the edition is known
        /// to be Home. Compatibility is required unless the edition is known not to be Home. An
        /// unknown edition requires both. A failed optional policy has its evidence cleared and
        /// saved, leaving a non-fatal note. Example: a known non-Home edition with a failed
        /// compatibility policy returns true with USB-POLICY-OPTIONAL.
        /// </summary>
        private bool SetAndVerifyRequiredPolicies(ProtectionTransaction journal, out ProtectionError error) {
            error = null;
            ProtectionError officialError;
            bool official = SetPolicy(journal, PolicyKind.OfficialRemovableDisk, out officialError);
            if (!official && (!platform.IsEditionKnown || !platform.IsHomeEdition)) {
                error = officialError;
                return false;
            }
            if (!official
                && !TerminalizeOptionalPolicy(journal, PolicyKind.OfficialRemovableDisk,
                    out officialError)) {
                error = officialError;
                return false;
            }
            ProtectionError compatibilityError;
            bool compatibility = SetPolicy(journal, PolicyKind.CompatibilityStorageDevice,
                out compatibilityError);
            if (!compatibility && (!platform.IsEditionKnown || platform.IsHomeEdition)) {
                error = compatibilityError;
                return false;
            }
            if (!compatibility
                && !TerminalizeOptionalPolicy(journal, PolicyKind.CompatibilityStorageDevice,
                    out compatibilityError)) {
                error = compatibilityError;
                return false;
            }
            // A note from the official policy takes precedence over one from the compatibility
            // policy.
            error = officialError ?? compatibilityError;
            return true;
        }

        /// <summary>
        /// Reads the policy, clears its attempt, verify and restore flags, and saves. It returns
        /// true with a non-fatal note that tells a value already at 1 apart from one that simply
        /// could not be enabled. A read failure returns false before anything changes.
        /// </summary>
        private bool TerminalizeOptionalPolicy(ProtectionTransaction journal, PolicyKind kind,
            out ProtectionError error) {
            RegistryDwordSnapshot observed;
            try {
                observed = policies.Read(kind);
            } catch (Exception exception) {
                error = FromException("USB-POLICY-VERIFY", "set-policy", PolicyTarget(kind), exception);
                return false;
            }
            ClearPolicyEvidence(journal, kind);
            if (!SaveJournal(journal, out error)) return false;
            // An unenforced optional layer is skipped only after the cleared
            // attempt is durable; it is never counted as a product defense.
            error = SnapshotIsProtected(observed)
                ? Error("USB-POLICY-OPTIONAL-CONFLICT", "set-policy", PolicyTarget(kind),
                    "An optional policy layer is active but is not product-owned.", false)
                : Error("USB-POLICY-OPTIONAL", "set-policy", PolicyTarget(kind),
                    "An optional policy layer could not be enabled.", false);
            return true;
        }

        /// <summary>
        /// Sets one global policy under journal control. An earlier attempt that was never verified
        /// is resolved first: its evidence is cleared and saved, and a value that now reads
        /// protected is kept as a conflict instead of being claimed. A value already protected gets
        /// no new attempt. Otherwise the method saves attempted, calls SetProtected, checks
        /// IsProtected again, and saves verified.
        /// </summary>
        private bool SetPolicy(ProtectionTransaction journal, PolicyKind kind, out ProtectionError error) {
            error = null;
            bool attempted = kind == PolicyKind.OfficialRemovableDisk ? journal.OfficialChangeAttempted : journal.CompatibilityChangeAttempted;
            bool verified = kind == PolicyKind.OfficialRemovableDisk ? journal.OfficialChangeVerified : journal.CompatibilityChangeVerified;
            if (attempted && !verified) {
                bool ownedPresent;
                try { ownedPresent = policies.IsProtected(kind); }
                catch (Exception exception) {
                    error = FromException("USB-POLICY-VERIFY", "set-policy", PolicyTarget(kind), exception);
                    return false;
                }
                ClearPolicyEvidence(journal, kind);
                if (!SaveJournal(journal, out error)) return false;
                if (ownedPresent) {
                    error = PolicyConflict("set-policy", kind);
                    return true;
                }
            }
            try {
                // A value that already reads protected returns success without recording a new
                // attempt. Verified flags already in the journal are left as they are.
                if (policies.IsProtected(kind)) return true;
            } catch (Exception exception) {
                error = FromException("USB-POLICY-VERIFY", "set-policy", PolicyTarget(kind), exception);
                return false;
            }
            if (kind == PolicyKind.OfficialRemovableDisk) {
                journal.OfficialChangeAttempted = true;
                journal.OfficialChangeVerified = false;
            } else {
                journal.CompatibilityChangeAttempted = true;
                journal.CompatibilityChangeVerified = false;
            }
            // The attempted flag must be durable before the registry write, so an interrupted
            // write is seen later as an unverified attempt.
            if (!SaveJournal(journal, out error)) return false;
            try {
                policies.SetProtected(kind);
                if (!policies.IsProtected(kind))
                    throw new InvalidOperationException("Policy verification failed.");
                if (kind == PolicyKind.OfficialRemovableDisk) journal.OfficialChangeVerified = true;
                else journal.CompatibilityChangeVerified = true;
                return SaveJournal(journal, out error);
            } catch (Exception exception) {
                error = FromException("USB-POLICY-PROTECT", "set-policy", PolicyTarget(kind), exception);
                return false;
            }
        }

        /// <summary>
        /// The official policy is restored first; if it fails, the compatibility policy is not
        /// attempted. The compatibility result decides the return value, and the first non-fatal
        /// note is reported.
        /// </summary>
        private bool RestorePolicies(ProtectionTransaction journal, out ProtectionError error) {
            error = null;
            ProtectionError officialError;
            if (!RestorePolicy(journal, PolicyKind.OfficialRemovableDisk, out officialError)) {
                error = officialError;
                return false;
            }
            ProtectionError compatibilityError;
            bool compatibility = RestorePolicy(journal, PolicyKind.CompatibilityStorageDevice,
                out compatibilityError);
            error = officialError ?? compatibilityError;
            return compatibility;
        }

        /// <summary>
        /// Three cases by journal flags. An attempt that was never verified is cleared, and a
        /// conflict is reported if the value now reads 1. A verified change whose restore already
        /// began is compared with the baseline and cleared, with a mismatch reported as a conflict.
        /// A verified change with no restore yet saves restore intent, calls Restore, checks the
        /// result against the baseline, and then clears its evidence.
        /// </summary>
        private bool RestorePolicy(ProtectionTransaction journal, PolicyKind kind, out ProtectionError error) {
            error = null;
            bool attempted = kind == PolicyKind.OfficialRemovableDisk ? journal.OfficialChangeAttempted : journal.CompatibilityChangeAttempted;
            bool verified = kind == PolicyKind.OfficialRemovableDisk ? journal.OfficialChangeVerified : journal.CompatibilityChangeVerified;
            if (attempted && !verified) {
                RegistryDwordSnapshot observed;
                try { observed = policies.Read(kind); }
                catch (Exception exception) {
                    error = FromException("USB-POLICY-VERIFY", "restore-policy", PolicyTarget(kind), exception);
                    return false;
                }
                ClearPolicyEvidence(journal, kind);
                if (!SaveJournal(journal, out error)) return false;
                if (SnapshotIsProtected(observed)) error = PolicyConflict("restore-policy", kind);
                return true;
            }
            // Never attempted and never verified means the product owns nothing for this policy,
            // so it is left untouched.
            if (!verified) return true;
            bool restoreAttempted = kind == PolicyKind.OfficialRemovableDisk ? journal.OfficialRestoreAttempted : journal.CompatibilityRestoreAttempted;
            RegistryDwordSnapshot original = kind == PolicyKind.OfficialRemovableDisk ? journal.OfficialOriginal : journal.CompatibilityOriginal;
            if (restoreAttempted) {
                RegistryDwordSnapshot observed;
                try { observed = policies.Read(kind); }
                catch (Exception exception) {
                    error = FromException("USB-POLICY-VERIFY", "restore-policy", PolicyTarget(kind), exception);
                    return false;
                }
                // All three fields must match. Example: a baseline with no value against a current
                // DWORD 0 does not match and is reported as a conflict.
                bool restored = SamePolicySnapshot(observed, original);
                ClearPolicyEvidence(journal, kind);
                if (!SaveJournal(journal, out error)) return false;
                if (!restored)
                    error = PolicyConflict("restore-policy", kind);
                return true;
            }
            if (kind == PolicyKind.OfficialRemovableDisk) journal.OfficialRestoreAttempted = true;
            else journal.CompatibilityRestoreAttempted = true;
            if (!SaveJournal(journal, out error)) return false;
            try {
                RestoreOutcome outcome = policies.Restore(kind, original);
                ProtectionError conflict = null;
                // A Conflict outcome skips the baseline comparison. The evidence is still cleared,
                // and the conflict is returned as a non-fatal note.
                if (outcome == RestoreOutcome.Conflict) {
                    conflict = PolicyConflict("restore-policy", kind);
                } else if (!SamePolicySnapshot(policies.Read(kind), original)) {
                    error = Error("USB-POLICY-RESTORE-VERIFY", "restore-policy",
                        kind == PolicyKind.OfficialRemovableDisk ? "official-policy" : "compatibility-policy",
                        "The restored policy could not be verified.", true);
                    return false;
                }
                ClearPolicyEvidence(journal, kind);
                ProtectionError saveError;
                if (!SaveJournal(journal, out saveError)) {
                    error = saveError;
                    return false;
                }
                error = conflict;
                return true;
            } catch (Exception exception) {
                error = FromException("USB-POLICY-RESTORE", "restore-policy", PolicyTarget(kind), exception);
                return false;
            }
        }

        /// <summary>
        /// Three disk passes, then the policies. A failed item sets success to false, but each pass
        /// continues with later items, and error keeps only the first problem or note. Pass one
        /// only checks snapshots that carry no flags and are not backed by an owned record, and
        /// reports read-only ones as conflicts. Pass two restores owned disks. Pass three releases
        /// leftover unfinished snapshot evidence.
        /// </summary>
        private bool RestoreOwned(ProtectionTransaction journal, bool includeConfigurationTransition,
            out ProtectionError error) {
            error = null;
            bool success = true;

            // Only finish this transaction's own unresolved markerless changes.
            // Never clear an untouched disk merely because it is currently
            // read-only; that may be an administrator or product restriction.
            foreach (DiskSnapshot snapshot in journal.Disks) {
                // Skips snapshots that were read-only at capture or that carry any flag; only
                // untouched, originally writable disks are checked here.
                if (snapshot.WasReadOnly || snapshot.ChangeAttempted || snapshot.ChangeVerified
                    || snapshot.RestoreAttempted) continue;
                string key;
                if (!TrySafeKey(snapshot.Disk, out key)) {
                    if (error == null)
                        error = Error("USB-IDENTITY-AMBIGUOUS", "restore-owned", "physical-disk",
                            "A markerless disk identity could not be safely resolved.", true);
                    success = false;
                    continue;
                }
                // A disk with an owned record is handled by the owned pass below.
                if (FindOwned(journal, key) != null) continue;
                UsbDisk markerless = RebindExact(snapshot.Disk, key);
                if (markerless == null) {
                    if (error == null)
                        error = Error("USB-IDENTITY-AMBIGUOUS", "restore-owned", "physical-disk",
                            "A markerless disk identity could not be safely rebound.", true);
                    success = false;
                    continue;
                }
                bool currentReadOnly;
                try { currentReadOnly = diskAttributes.IsReadOnly(markerless); }
                catch {
                    if (error == null)
                        error = Error("USB-DISK-VERIFY", "restore-owned", "physical-disk",
                            "A markerless disk attribute could not be verified.", true);
                    success = false;
                    continue;
                }
                if (currentReadOnly && error == null)
                    error = DiskConflict("restore-owned");
            }

            // Restore every exact journaled attributed disk, including ones observed
            // insert/eject cycles. Operate on a stable copy; SaveJournal receives the
            // live transaction after each durable phase transition.
            foreach (OwnedDeviceState owned in new List<OwnedDeviceState>(journal.OwnedDevices)) {
                // Owned records marked originally read-only are left in place and never cleared.
                if (owned.OriginalReadOnly) continue;
                UsbDisk observed = RebindExact(owned.Disk, owned.DeviceKey);
                if (observed == null) {
                    if (error == null)
                        error = Error("USB-IDENTITY-AMBIGUOUS", "restore-owned", "physical-disk",
                            "An owned disk identity could not be safely rebound.", true);
                    success = false;
                    continue;
                }
                bool wasReadOnly;
                try { wasReadOnly = diskAttributes.IsReadOnly(observed); }
                catch {
                    if (error == null)
                        error = Error("USB-DISK-VERIFY", "restore-owned", "physical-disk",
                            "An owned disk attribute could not be verified.", true);
                    success = false;
                    continue;
                }

                DiskSnapshot snapshot = FindDiskSnapshot(journal, observed);
                // Inconclusive evidence is released rather than acted on. A disk that is still
                // read-only afterwards is reported as a conflict and left read-only.
                if (!owned.ReadOnlyChangeAttempted || !owned.ReadOnlyChangeVerified
                    || snapshot.ChangeAttempted && !snapshot.ChangeVerified
                    || owned.RestoreAttempted || snapshot.RestoreAttempted) {
                    ProtectionError releaseError;
                    if (!ReleaseDiskEvidence(journal, snapshot, owned, out releaseError)) {
                        if (error == null) error = releaseError;
                        success = false;
                    } else if (wasReadOnly && error == null) {
                        error = DiskConflict("restore-owned");
                    }
                    continue;
                }
                // An owned disk that is already writable needs only its records released.
                if (!wasReadOnly) {
                    ProtectionError releaseError;
                    if (!ReleaseDiskEvidence(journal, snapshot, owned, out releaseError)) {
                        if (error == null) error = releaseError;
                        success = false;
                    }
                    continue;
                }

                // Restore intent is saved for this disk alone before its attribute changes. A
                // failed save skips the disk but lets the pass continue.
                owned.RestoreAttempted = true;
                snapshot.RestoreAttempted = true;
                ProtectionError intentError;
                if (!SaveJournal(journal, out intentError)) {
                    if (error == null) error = intentError;
                    success = false;
                    continue;
                }
                try {
                    diskAttributes.SetReadOnly(observed, false);
                    UsbDisk verified = RebindExact(observed, owned.DeviceKey);
                    if (verified == null || diskAttributes.IsReadOnly(verified))
                        throw new InvalidOperationException("Writable verification failed.");
                    ProtectionError releaseError;
                    if (!ReleaseDiskEvidence(journal, snapshot, owned, out releaseError)) {
                        if (error == null) error = releaseError;
                        success = false;
                    }
                } catch {
                    if (error == null)
                        error = Error("USB-DISK-RESTORE", "restore-owned", "physical-disk",
                            "An owned disk attribute could not be restored.", true);
                    success = false;
                }
            }

            // Terminate unresolved snapshots whose checkpoint exists but whose
            // durable empty transaction was lost before an owned record became
            // authoritative. Never infer ownership from the active disk.
            foreach (DiskSnapshot snapshot in new List<DiskSnapshot>(journal.Disks)) {
                // Only snapshots with a restore in progress or an unverified attempt are examined.
                // A snapshot whose key still has an owned record after the owned pass is treated
                // as ambiguous and left alone.
                if (!snapshot.RestoreAttempted && (!snapshot.ChangeAttempted || snapshot.ChangeVerified))
                    continue;
                string key;
                if (!TrySafeKey(snapshot.Disk, out key) || FindOwned(journal, key) != null) {
                    if (error == null) {
                        error = Error("USB-IDENTITY-AMBIGUOUS", "restore-owned", "physical-disk",
                            "A disk checkpoint identity could not be safely resolved.", true);
                    }
                    success = false;
                    continue;
                }
                UsbDisk observed = RebindExact(snapshot.Disk, key);
                if (observed == null) {
                    if (error == null) {
                        error = Error("USB-IDENTITY-AMBIGUOUS", "restore-owned", "physical-disk",
                            "A disk checkpoint identity could not be safely rebound.", true);
                    }
                    success = false;
                    continue;
                }
                bool wasReadOnly;
                try { wasReadOnly = diskAttributes.IsReadOnly(observed); }
                catch {
                    if (error == null) {
                        error = Error("USB-DISK-VERIFY", "restore-owned", "physical-disk",
                            "A disk checkpoint attribute could not be verified.", true);
                    }
                    success = false;
                    continue;
                }
                ProtectionError clearError;
                if (!ReleaseDiskEvidence(journal, snapshot, null, out clearError)) {
                    if (error == null) error = clearError;
                    success = false;
                } else if (wasReadOnly && error == null) {
                    error = DiskConflict("restore-owned");
                }
            }

            // Policies are restored even when a disk failed; their failure also clears success,
            // and their note is used only if no earlier one exists.
            ProtectionError policyError;
            if (!RestorePolicies(journal, out policyError)) success = false;
            if (error == null) error = policyError;
            return success;
        }

        /// <summary>
        /// Saves the replacement configuration against the expected one. On failure it sets global
        /// protection again, marks the journal RecoveryRequired and reports USB-CONFIG-CAS with the
        /// old configuration. On success, AddAllowedDevice first restores the temporary global
        /// policies. Off then deletes the journal, and any other mode normalizes it to Active at
        /// the new version and saves it.
        /// </summary>
        private DevicePolicyStatus Commit(DevicePolicyConfiguration expected, DevicePolicyConfiguration replacement,
            ProtectionTransaction journal) {
            ProtectionError additional = null;
            try { configurationStore.Save(expected, replacement); }
            catch (Exception exception) {
                KeepGlobalProtection(journal);
                return InspectAfterMarkRecovery(expected, journal, FromException(
                    "USB-CONFIG-CAS", "save-configuration", "device-policy", exception));
            }
            if (journal.Operation == ProtectionTransitionOperation.AddAllowedDevice) {
                // A newly authorized disk must not remain unattributed behind
                // a durably owned global policy. Otherwise later eject/
                // re-insert would inherit the temporary rule-add protection.
                ProtectionError restoreError;
                // The configuration is already saved at this point, so a failure is reported
                // against the replacement rather than the expected configuration.
                if (!RestorePolicies(journal, out restoreError))
                    return InspectAfterMarkRecovery(replacement, journal,
                        restoreError ?? Error("USB-POLICY-RESTORE", "allow-device",
                            "global-policy", "Temporary global protection could not be restored.", true));
                additional = restoreError;
            }
            // Off keeps no journal once its configuration is committed.
            if (replacement.Mode == ProtectionMode.Off) {
                try { stateStore.Delete(); }
                catch (Exception exception) {
                    return InspectAfterMarkRecovery(replacement, journal, FromException(
                        "USB-JOURNAL-DELETE", "switch-mode", "protection-state", exception));
                }
            } else {
                // The journal is rewritten as the steady-state record of the new mode and version,
                // keeping its ownership evidence.
                NormalizeActive(journal, replacement);
                ProtectionError saveError;
                if (!SaveJournal(journal, out saveError))
                    return InspectCore(replacement, saveError);
            }
            return InspectCore(replacement, additional);
        }

        /// <summary>
        /// Handles an Active journal first: it is confirmed, turned into a reconciliation
        /// checkpoint, or, when the configuration is Off at the journal's source version, turned
        /// into a restore toward Off. Schema-1 journals are migrated and restored. A journal whose
        /// target version is already committed converges on that mode. Otherwise the recorded
        /// operation is run again from its source version and committed.
        /// </summary>
        private DevicePolicyStatus RecoverCore(DevicePolicyConfiguration configuration, ProtectionTransaction journal) {
            if (journal.Stage == TransactionStage.Active) {
                string invalid = GetTransactionError(journal);
                if (invalid != null) {
                    return InspectCore(configuration, Error("USB-JOURNAL-INVALID", "recover",
                        "protection-state", invalid, true));
                }
                // True for an Active protected journal whose source version equals an Off
                // configuration's version. Example: journal mode AllReadOnly with source version
                // 5, and configuration Off at version 5.
                bool continuousRuleAdd = configuration.Mode == ProtectionMode.Off
                    && journal.Operation == ProtectionTransitionOperation.None
                    && journal.Mode != ProtectionMode.Off
                    && journal.SourceConfigurationVersion == configuration.Version;
                if (!continuousRuleAdd) {
                    // Any other disagreement in operation, mode or version stops recovery without
                    // a write.
                    if (journal.Operation != ProtectionTransitionOperation.None
                        || journal.Mode != configuration.Mode
                        || journal.SourceConfigurationVersion != configuration.Version)
                        return InspectCore(configuration, Error("USB-JOURNAL-CONFLICT", "recover",
                            "protection-state", "Configuration and journal state disagree.", true));
                    // An agreeing schema-1 or Off journal is reported as is. InspectCore flags an
                    // Off journal as unexpected.
                    if (journal.SchemaVersion == 1 || journal.Mode == ProtectionMode.Off)
                        return InspectCore(configuration, null);
                    // An agreeing active journal is re-applied as a device reconciliation
                    // checkpoint, so recovery converges on the stored mode.
                    journal.Stage = TransactionStage.Preparing;
                    // An agreeing Active journal is saved again as a Preparing ReconcileDevices
                    // checkpoint, so the reconciliation branch below re-applies the stored mode.
                    journal.Operation = ProtectionTransitionOperation.ReconcileDevices;
                    ProtectionError checkpointError;
                    if (!SaveJournal(journal, out checkpointError))
                        return InspectCore(configuration, checkpointError);
                } else if (journal.SchemaVersion != 1) {
                    // The protected journal is turned into a restore toward Off
                    // and durably saved as the recovery checkpoint.
                    if (configuration.Version == Int64.MaxValue) {
                        // The target would be Version + 1, which overflows at Int64.MaxValue, so
                        // recovery stops with USB-CONFIG-STALE.
                        return InspectCore(configuration,
                            Error("USB-CONFIG-STALE", "recover", "device-policy",
                                "The configuration version cannot advance.", true));
                    }
                    journal.Stage = TransactionStage.Preparing;
                    journal.Operation = ProtectionTransitionOperation.SwitchMode;
                    journal.TargetMode = ProtectionMode.Off;
                    // Example: configuration version 5 gives target version 6, and the later
                    // commit writes Off at version 6.
                    journal.TargetConfigurationVersion = configuration.Version + 1;
                    ProtectionError continuityError;
                    if (!SaveJournal(journal, out continuityError))
                        return InspectCore(configuration, continuityError);
                }
            }

            // A schema-1 journal is copied to schema 2, restored toward Off without re-applying a
            // mode, and deleted on success; the configuration is not changed here.
            if (journal.SchemaVersion == 1) {
                ProtectionTransaction migrated = ProtectionTransactionMigration
                    .CreateSchemaTwoCopy(journal);
                // Legacy verification is fail-closed. Make partial legacy
                // evidence recoverable during this one-step migration.
                if (migrated.Stage == TransactionStage.Active)
                    migrated.Stage = TransactionStage.Restoring;
                ProtectionError restoreError;
                if (RestoreOwned(migrated, false, out restoreError)) {
                    try { stateStore.Delete(); }
                    catch (Exception exception) {
                        return InspectAfterMarkRecovery(configuration, migrated,
                            FromException("USB-JOURNAL-DELETE", "recover", "protection-state",
                                exception));
                    }
                } else {
                    return InspectAfterMarkRecovery(configuration, migrated, Error(
                        "USB-RECOVERY-INCOMPLETE", "recover", "protection-state",
                        "Legacy recovery is incomplete.", true));
                }
                // On this success path restoreError holds only a non-fatal note, or null.
                return InspectCore(configuration, restoreError);
            }

            // A durable target version proves this configuration boundary was
            // crossed. Restart convergence instead of rewriting snapshots using
            // the already-committed policy as if it were the stable baseline.
            bool committedConfiguration = journal.TargetConfigurationVersion
                    > journal.SourceConfigurationVersion
                && configuration.Version == journal.TargetConfigurationVersion;
            // Example: source 5, target 6, configuration now at 6, meaning the configuration save
            // landed. An Off target then restores ownership and deletes the journal. Any other
            // mode re-runs ReconcileMode and normalizes the journal to Active at version 6.
            if (committedConfiguration) {
                ProtectionError convergenceError = null;
                if (journal.TargetMode == ProtectionMode.Off) {
                    if (!RestoreOwned(journal, true, out convergenceError)) {
                        return InspectAfterMarkRecovery(configuration, journal, convergenceError
                            ?? Error("USB-RECOVERY-INCOMPLETE", "recover", "protection-state",
                                "Restore recovery is incomplete.", true));
                    }
                    try { stateStore.Delete(); }
                    catch (Exception exception) {
                        return InspectAfterMarkRecovery(configuration, journal,
                            FromException("USB-JOURNAL-DELETE", "recover", "protection-state",
                                exception));
                    }
                    return InspectCore(configuration, convergenceError);
                }
                if (!ReconcileMode(journal, configuration, inventory.GetUsbDisks(),
                        out convergenceError)) {
                    return InspectAfterMarkRecovery(configuration, journal, convergenceError
                        ?? Error("USB-RECOVERY-INCOMPLETE", "recover", "protection-state",
                            "Committed protection recovery is incomplete.", true));
                }
                NormalizeActive(journal, configuration);
                ProtectionError saveError;
                if (!SaveJournal(journal, out saveError))
                    return InspectCore(configuration, saveError);
                return InspectCore(configuration, convergenceError);
            }

            // Neither the source nor a committed target matches the configuration. Global
            // protection is set again and recovery is flagged without further changes.
            if (configuration.Version != journal.SourceConfigurationVersion) {
                KeepGlobalProtection(journal);
                return InspectAfterMarkRecovery(configuration, journal, Error(
                    "USB-JOURNAL-CONFLICT", "recover", "protection-state",
                    "Configuration and journal versions disagree.", true));
            }
            IList<UsbDisk> disks = inventory.GetUsbDisks();
            ProtectionError error;
            bool success;
            // Dispatches on the recorded operation and target. DeviceManaged with an unhealthy
            // service matches no branch and falls to the final else, which marks recovery required
            // and asks for a retry.
            if (journal.Operation == ProtectionTransitionOperation.SwitchMode && journal.TargetMode == ProtectionMode.AllReadOnly) {
                success = ApplyAllReadOnly(journal, disks, out error);
            } else if (journal.Operation == ProtectionTransitionOperation.SwitchMode && journal.TargetMode == ProtectionMode.DeviceManaged && ServiceIsHealthy()) {
                success = ApplyDeviceManaged(journal, configuration, disks, out error);
            } else if (journal.Operation == ProtectionTransitionOperation.SwitchMode && journal.TargetMode == ProtectionMode.Off) {
                success = RestoreOwned(journal, true, out error);
                if (!success && error == null) error = Error("USB-RECOVERY-INCOMPLETE",
                    "recover", "protection-state", "Restore recovery is incomplete.", true);
            } else if (journal.Operation == ProtectionTransitionOperation.Uninstall) {
                // Uninstall restores ownership without re-applying a mode and keeps the journal
                // without normalizing it. The configuration is not committed, and the prepared
                // notice keeps the status in RecoveryRequired.
                success = RestoreOwned(journal, false, out error);
                if (success) {
                    ProtectionError uninstallNotice = Error("USB-UNINSTALL-PREPARED",
                        "recover", "protection-state",
                        "Uninstall recovery evidence is retained.", true);
                    ProtectionError saveError;
                    if (!SaveJournal(journal, out saveError)) {
                        return InspectCore(configuration, saveError);
                    }
                    DevicePolicyStatus uninstallStatus = InspectCore(configuration,
                        uninstallNotice);
                    return error == null
                        ? uninstallStatus
                        : AppendError(uninstallStatus, error);
                }
            } else if (journal.Operation == ProtectionTransitionOperation.AddAllowedDevice
                || journal.Operation == ProtectionTransitionOperation.RemoveAllowedDevice
                || journal.Operation == ProtectionTransitionOperation.ReconcileDevices) {
                // Interrupted allowlist edits and reconciliation checkpoints converge on the
                // stored configuration's mode. The pending edit itself is not committed, and the
                // journal is normalized at the current version or deleted for Off.
                success = ReconcileMode(journal, configuration, disks, out error);
                if (success) {
                    if (configuration.Mode == ProtectionMode.Off) {
                        try { stateStore.Delete(); }
                        catch (Exception exception) {
                            return InspectAfterMarkRecovery(configuration, journal, FromException(
                                "USB-JOURNAL-DELETE", "recover", "protection-state", exception));
                        }
                        return InspectCore(configuration, error);
                    }
                    ProtectionError reconcileSaveError;
                    NormalizeActive(journal, configuration);
                    if (!SaveJournal(journal, out reconcileSaveError)) {
                        return InspectCore(configuration, reconcileSaveError);
                    }
                    return InspectCore(configuration, error);
                }
            } else {
                // Any other operation, including Install and other unrecognized values, is not
                // re-run. Global protection is kept and recovery is flagged.
                KeepGlobalProtection(journal);
                return InspectAfterMarkRecovery(configuration, journal, Error("USB-RECOVERY-REVIEW", "recover", "protection-state", "The interrupted operation requires safe retry.", true));
            }
            // Example: SwitchMode from version 5 to 6 with target AllReadOnly. After a successful
            // re-apply, Commit saves AllReadOnly at version 6 against the version 5 configuration.
            if (!success) return InspectAfterMarkRecovery(configuration, journal, error);
            DevicePolicyConfiguration replacement = CopyConfiguration(configuration);
            replacement.Version = journal.TargetConfigurationVersion;
            replacement.Mode = journal.TargetMode;
            DevicePolicyStatus committed = Commit(configuration, replacement, journal);
            return error == null ? committed : AppendError(committed, error);
        }

        /// <summary>
        /// Applies the configuration's mode, not the journal's target. Off and any other mode fall
        /// through to RestoreOwned.
        /// </summary>
        private bool ReconcileMode(ProtectionTransaction journal, DevicePolicyConfiguration configuration,
            IList<UsbDisk> disks, out ProtectionError error) {
            if (configuration.Mode == ProtectionMode.AllReadOnly)
                return ApplyAllReadOnly(journal, disks, out error);
            if (configuration.Mode == ProtectionMode.DeviceManaged) {
                if (!ServiceIsHealthy()) {
                    error = Error("USB-SERVICE-UNHEALTHY", "recover", "service",
                        "The device policy service is unavailable.", true);
                    return false;
                }
                return ApplyDeviceManaged(journal, configuration, disks, out error);
            }
            return RestoreOwned(journal, false, out error);
        }

        private DevicePolicyStatus PrepareExistingJournal(ref DevicePolicyConfiguration configuration,
            out ProtectionTransaction active) {
            return PrepareExistingJournal(ref configuration, out active, null);
        }

        /// <summary>
        /// Ensures the journal agrees with the configuration before a mutation. No journal is
        /// acceptable only in Off mode. A non-Active or schema-1 journal is first recovered through
        /// RecoverCore, after which the configuration is reloaded and the journal read again. The
        /// result is an error status, or null with active set to an agreeing Active journal.
        /// </summary>
        private DevicePolicyStatus PrepareExistingJournal(ref DevicePolicyConfiguration configuration,
            out ProtectionTransaction active, LifecycleExecutionContext lifecycle) {
            active = null;
            if (!stateStore.Exists) {
                if (configuration.Mode != ProtectionMode.Off) {
                    return InspectCore(configuration, Error("USB-JOURNAL-MISSING", "load-journal",
                        "protection-state",
                        "Protected configuration requires an active ownership journal.", true));
                }
                return null;
            }
            ProtectionTransaction journal;
            try {
                journal = stateStore.Load();
                string invalid = GetTransactionError(journal);
                if (invalid != null) return InspectCore(configuration, Error("USB-JOURNAL-INVALID",
                    "load-journal", "protection-state", invalid, true));
            } catch (Exception exception) {
                return InspectCore(configuration, FromException("USB-JOURNAL-LOAD",
                    "load-journal", "protection-state", exception));
            }
            if (journal.Stage != TransactionStage.Active || journal.SchemaVersion == 1) {
                // Recovery may save journals, so the lifecycle outcome is marked committed before
                // it runs.
                if (lifecycle != null) lifecycle.MarkCommitted();
                DevicePolicyStatus recovered = RecoverCore(configuration, journal);
                bool ignoredExists;
                // The reloaded configuration is returned through ref, because recovery may have
                // committed a new version or mode; callers then check the version again.
                configuration = LoadConfigurationForDecision(out ignoredExists);
                if (recovered.RecoveryRequired) return recovered;
                if (!stateStore.Exists) return null;
                journal = stateStore.Load();
            }
            if (journal.Operation != ProtectionTransitionOperation.None
                || journal.Mode != configuration.Mode
                || journal.SourceConfigurationVersion != configuration.Version) {
                return InspectCore(configuration, Error("USB-JOURNAL-CONFLICT", "load-journal",
                    "protection-state", "Configuration and journal state disagree.", true));
            }
            // Even an agreeing journal is rejected when the mode is Off, since Off keeps no
            // journal.
            if (configuration.Mode == ProtectionMode.Off) {
                return InspectCore(configuration, Error("USB-JOURNAL-UNEXPECTED", "load-journal",
                    "protection-state", "Off mode must not retain a protection journal.", true));
            }
            active = journal;
            return null;
        }

        private DevicePolicyStatus PrepareExpectedOperation(ref DevicePolicyConfiguration configuration,
            long expectedVersion, string operation, out ProtectionTransaction active) {
            return PrepareExpectedOperation(ref configuration, expectedVersion,
                operation, out active, null);
        }

        /// <summary>
        /// The version is checked before and after journal preparation, because recovery may commit
        /// a new version. Example: expected 5, and recovery commits 6, so the second check returns
        /// stale.
        /// </summary>
        private DevicePolicyStatus PrepareExpectedOperation(ref DevicePolicyConfiguration configuration,
            long expectedVersion, string operation, out ProtectionTransaction active,
            LifecycleExecutionContext lifecycle) {
            active = null;
            if (configuration.Version != expectedVersion)
                return Stale(configuration, operation);
            DevicePolicyStatus preparation = PrepareExistingJournal(ref configuration,
                out active, lifecycle);
            if (preparation != null) return preparation;
            if (configuration.Version != expectedVersion)
                return Stale(configuration, operation);
            return null;
        }

        private ProtectionTransaction CreateJournal(DevicePolicyConfiguration configuration, ProtectionTransitionOperation operation, ProtectionMode target,
            IList<UsbDisk> disks, ProtectionTransaction prior, bool advancesVersion) {
            // Creates a new Preparing schema-2 journal. Policy baselines come from the prior
            // Active journal when one exists, otherwise from fresh registry reads, so a chain of
            // transitions keeps the pre-product values. Prior attempt and verify flags and owned
            // devices are copied, and restore flags start cleared. Example: version 5 targets 6
            // when advancesVersion is true, and 5 when it is false.
            var journal = new ProtectionTransaction {
                Id = Guid.NewGuid().ToString("N"), CreatedUtc = clock.UtcNow, Stage = TransactionStage.Preparing,
                SchemaVersion = 2,
                Mode = configuration.Mode, Operation = operation, TargetMode = target,
                SourceConfigurationVersion = configuration.Version,
                TargetConfigurationVersion = advancesVersion ? configuration.Version + 1 : configuration.Version,
                OfficialOriginal = prior == null ? policies.Read(PolicyKind.OfficialRemovableDisk) : ClonePolicy(prior.OfficialOriginal),
                CompatibilityOriginal = prior == null ? policies.Read(PolicyKind.CompatibilityStorageDevice) : ClonePolicy(prior.CompatibilityOriginal),
                OfficialChangeAttempted = prior != null && prior.OfficialChangeAttempted,
                OfficialChangeVerified = prior != null && prior.OfficialChangeVerified,
                CompatibilityChangeAttempted = prior != null && prior.CompatibilityChangeAttempted,
                CompatibilityChangeVerified = prior != null && prior.CompatibilityChangeVerified,
                OfficialRestoreAttempted = false, CompatibilityRestoreAttempted = false,
                Disks = new List<DiskSnapshot>(),
                OwnedDevices = prior == null ? new List<OwnedDeviceState>() : CloneOwned(prior.OwnedDevices),
                ServiceUpdate = null,
                UninstallStage = ServiceUninstallStage.None
            };
            // Disk snapshots record the current read-only state of each disk with a usable key;
            // disks without one are left out. An exception from a disk or policy read propagates
            // to the caller.
            foreach (UsbDisk disk in disks) {
                string key;
                if (!TrySafeKey(disk, out key)) continue;
                bool wasReadOnly = diskAttributes.IsReadOnly(disk);
                journal.Disks.Add(new DiskSnapshot { Disk = CloneDisk(disk), WasReadOnly = wasReadOnly, ChangeAttempted = false, ChangeVerified = false, RestoreAttempted = false });
            }
            return journal;
        }

        /// <summary>
        /// Builds the status from live reads plus the given configuration: service health,
        /// platform, the passed error, journal agreement, pause intent, inventory, global policies
        /// and per-disk results. Nothing is written. Any recoverable condition sets recovery, which
        /// reports the mode as RecoveryRequired and both policy evidence values as Unknown.
        /// </summary>
        private DevicePolicyStatus InspectCore(DevicePolicyConfiguration configuration, ProtectionError additionalError) {
            var errors = new List<ProtectionError>();
            List<ProtectionError> healthErrors;
            ServiceHealthSnapshot health = HealthSnapshot(out healthErrors);
            errors.AddRange(healthErrors);
            if (!platform.IsSupportedOperatingSystem)
                errors.Add(Error("USB-PLATFORM-UNSUPPORTED", "inspect", "operating-system",
                    "This Windows platform is not supported for USB protection.", false));
            if (additionalError != null) errors.Add(additionalError);
            // Health read errors and a recoverable passed error both force recovery. A
            // non-recoverable one, such as USB-CONFIG-STALE, is only listed.
            bool recovery = healthErrors.Count > 0 || (additionalError != null && additionalError.Recoverable);
            ProtectionTransaction activeJournal = null;
            try {
                bool journalExists = stateStore.Exists;
                // Only an Active journal with operation None, the same mode and the same source
                // version counts as settled. A missing, unexpected, invalid or disagreeing journal
                // adds a recoverable error.
                if (!journalExists && configuration.Mode != ProtectionMode.Off) {
                    errors.Add(Error("USB-JOURNAL-MISSING", "inspect", "protection-state",
                        "Protected configuration requires an active ownership journal.", true));
                    recovery = true;
                } else if (journalExists && configuration.Mode == ProtectionMode.Off) {
                    errors.Add(Error("USB-JOURNAL-UNEXPECTED", "inspect", "protection-state",
                        "Off mode must not retain a protection journal.", true));
                    recovery = true;
                } else if (journalExists) {
                    ProtectionTransaction inspectedJournal = stateStore.Load();
                    activeJournal = inspectedJournal;
                    string invalid = GetTransactionError(inspectedJournal);
                    if (invalid != null) {
                        errors.Add(Error("USB-JOURNAL-INVALID", "inspect", "protection-state",
                            invalid, true));
                        recovery = true;
                    } else if (inspectedJournal.Stage != TransactionStage.Active
                        || inspectedJournal.Operation != ProtectionTransitionOperation.None
                        || inspectedJournal.Mode != configuration.Mode
                        || inspectedJournal.SourceConfigurationVersion != configuration.Version) {
                        errors.Add(Error("USB-JOURNAL-RECOVERY", "inspect", "protection-state",
                            "The protection journal requires recovery.", true));
                        recovery = true;
                    }
                }
            } catch (Exception exception) {
                errors.Add(FromException("USB-JOURNAL-LOAD", "inspect", "protection-state", exception));
                recovery = true;
            }
            // A committed pause released the stored mode's protection on purpose: while
            // the intent is Paused the machine is inspected as unprotected, not as drift.
            if (IsPaused()) {
                // The copy leaves the caller's configuration unchanged while the status reports
                // Off.
                configuration = CopyConfiguration(configuration);
                configuration.Mode = ProtectionMode.Off;
                errors.Add(Error("XZKS-INTENT-PAUSED", "inspect", "protection-intent",
                    "Protection is paused by the user; the stored mode is not enforced.", false));
            }

            IList<UsbDisk> disks;
            try { disks = inventory.GetUsbDisks(); }
            catch (Exception exception) {
                errors.Add(FromException("USB-INVENTORY", "inspect", "usb-inventory", exception));
                disks = new List<UsbDisk>();
                recovery = true;
            }
            bool globalReadOnlyRestriction = false;
            // Any global policy at 1 makes allowlisted disks effectively read-only. A protected
            // policy without a matching verified journal flag is listed as external, as a warning
            // only. One the journal did verify is product drift and forces recovery.
            if (configuration.Mode == ProtectionMode.DeviceManaged) {
                try {
                    RegistryDwordSnapshot officialSnapshot = policies.Read(
                        PolicyKind.OfficialRemovableDisk);
                    RegistryDwordSnapshot compatibilitySnapshot = policies.Read(
                        PolicyKind.CompatibilityStorageDevice);
                    bool officialProtected = SnapshotIsProtected(officialSnapshot);
                    bool compatibilityProtected = SnapshotIsProtected(compatibilitySnapshot);
                    globalReadOnlyRestriction = officialProtected || compatibilityProtected;
                    bool productOwnedProtection = activeJournal != null
                        && ((officialProtected && activeJournal.OfficialChangeVerified)
                            || (compatibilityProtected && activeJournal.CompatibilityChangeVerified));
                    if ((officialProtected && (activeJournal == null || !activeJournal.OfficialChangeVerified))
                        || (compatibilityProtected && (activeJournal == null || !activeJournal.CompatibilityChangeVerified)))
                        errors.Add(Error("USB-POLICY-EXTERNAL", "inspect", "global-policy",
                            "An external global read-only policy restricts allowlisted devices.", false));
                    if (productOwnedProtection) {
                        errors.Add(Error("USB-POLICY-DRIFT", "inspect", "global-policy",
                            "Product-owned global protection remains active in device-managed mode.", true));
                        recovery = true;
                    }
                } catch (Exception exception) {
                    errors.Add(FromException("USB-POLICY-VERIFY", "inspect", "global-policy",
                        exception));
                    recovery = true;
                }
            }
            List<DeviceRuleResult> devices = BuildDeviceResults(configuration, disks, errors,
                globalReadOnlyRestriction);
            VerificationEvidence official = VerificationEvidence.NotApplicable;
            VerificationEvidence compatibility = VerificationEvidence.NotApplicable;
            if (configuration.Mode == ProtectionMode.AllReadOnly) {
                bool officialProtected = false;
                bool compatibilityProtected = false;
                try {
                    officialProtected = policies.IsProtected(PolicyKind.OfficialRemovableDisk);
                    compatibilityProtected = policies.IsProtected(
                        PolicyKind.CompatibilityStorageDevice);
                } catch (Exception exception) {
                    errors.Add(FromException("USB-POLICY-VERIFY", "inspect",
                        "global-policy", exception));
                    recovery = true;
                }
                // Home lacks the removable-disk policy key and the compatibility
                // key is absent/unverified on Pro. Reflect the recorded attempt
                // without pretending the unsupported or skipped layer is active.
                bool officialRequired = !platform.IsEditionKnown || !platform.IsHomeEdition;
                bool compatibilityRequired = !platform.IsEditionKnown || platform.IsHomeEdition;
                bool isHome = platform.IsEditionKnown && platform.IsHomeEdition;
                // Example: a known Home edition reports the official policy as NotApplicable and
                // requires only compatibility. An unknown edition requires both policies.
                official = isHome
                    ? VerificationEvidence.NotApplicable
                    : (officialProtected
                        ? VerificationEvidence.ProductOwned
                        : VerificationEvidence.NotProductOwned);
                compatibility = compatibilityProtected
                    ? VerificationEvidence.ProductOwned
                    : VerificationEvidence.NotProductOwned;
                if ((officialRequired && !officialProtected)
                    || (compatibilityRequired && !compatibilityProtected)) {
                    errors.Add(Error("USB-POLICY-DRIFT", "inspect", "global-policy",
                        "Required global protection is not active.", true));
                    recovery = true;
                }
                // The first disk that is unverified or not read-only adds a single drift error and
                // ends the scan.
                foreach (DeviceRuleResult device in devices) {
                    if (!device.Verified || !device.ActualReadOnly) {
                        errors.Add(Error("USB-DISK-DRIFT", "inspect", "physical-disk",
                            "A USB disk is not verified read-only.", true));
                        recovery = true;
                        break;
                    }
                }
            } else if (configuration.Mode == ProtectionMode.DeviceManaged) {
                if (!ServiceIsHealthy()) {
                    errors.Add(Error("USB-SERVICE-UNHEALTHY", "inspect", "service",
                        "The device policy service is unavailable.", true));
                    recovery = true;
                }
                // The device policy engine does not require the legacy Home or
                // compatibility policy to recognize a whitelisted disk.
                // Preserve these reserved fields, but do not record a false
                // ProductOwned attempt as evidence for this mode.
                foreach (DeviceRuleResult device in devices) {
                    // In device-managed mode only the per-disk Verified flag is checked; read-only
                    // state alone is not drift.
                    if (!device.Verified) {
                        errors.Add(Error("USB-DISK-DRIFT", "inspect", "physical-disk",
                            "A USB disk does not match device policy.", true));
                        recovery = true;
                        break;
                    }
                }
            }
            // Version, devices and allowlist are reported from the configuration even when the
            // mode is replaced by RecoveryRequired.
            return new DevicePolicyStatus(recovery ? ProtectionMode.RecoveryRequired : configuration.Mode,
                configuration.Version, health, devices, configuration.AllowedDevices, errors,
                recovery, recovery ? VerificationEvidence.Unknown : official,
                recovery ? VerificationEvidence.Unknown : compatibility);
        }

        /// <summary>
        /// Produces one result per inventoried disk. A disk without a unique key gets
        /// IdentityUnavailable, with its error kept only in that result. Expected means
        /// DeviceManaged mode and allowlisted. Verified is true for allowlisted disks whether
        /// writable or externally restricted. For other disks it is true when read-only, or in Off
        /// mode. Example: a writable disk in AllReadOnly mode is unverified, and InspectCore
        /// reports USB-DISK-DRIFT.
        /// </summary>
        private List<DeviceRuleResult> BuildDeviceResults(DevicePolicyConfiguration configuration,
            IList<UsbDisk> disks, IList<ProtectionError> errors, bool globalReadOnlyRestriction) {
            var results = new List<DeviceRuleResult>();
            Dictionary<string, int> keyCounts = CountKeys(disks);
            HashSet<string> allowed = AllowedKeys(configuration);
            foreach (UsbDisk disk in disks) {
                string key;
                if (!TrySafeKey(disk, out key) || keyCounts[key] != 1) {
                    results.Add(new DeviceRuleResult(null, null, false, false, false,
                        DeviceRuleState.IdentityUnavailable, DeviceRuleSource.None, clock.UtcNow,
                        Error("USB-IDENTITY", "inspect", "physical-disk",
                            "USB identity is unavailable.", true)));
                    continue;
                }
                bool expected = configuration.Mode == ProtectionMode.DeviceManaged && allowed.Contains(key);
                try {
                    bool actual = diskAttributes.IsReadOnly(disk);
                    // Example: an allowlisted disk whose attribute is writable, with a global
                    // policy at 1, is effective read-only and classed ExternalReadOnly.
                    bool effective = actual || (expected && globalReadOnlyRestriction);
                    DeviceRuleState state;
                    DeviceRuleSource source;
                    if (expected && effective) {
                        // A global restriction is external even when the
                        // product has also durably attributed this disk.
                        state = DeviceRuleState.ExternalReadOnly;
                        source = DeviceRuleSource.ExternalRestriction;
                    } else if (actual) {
                        state = DeviceRuleState.VerifiedReadOnly;
                        source = configuration.Mode == ProtectionMode.AllReadOnly
                            ? DeviceRuleSource.Global
                            : DeviceRuleSource.Device;
                    } else {
                        state = DeviceRuleState.VerifiedWritable;
                        source = expected ? DeviceRuleSource.Allowlist : DeviceRuleSource.None;
                    }
                    results.Add(new DeviceRuleResult(key, DeviceDisplaySnapshot.FromVerifiedInventory(disk),
                        expected, effective,
                        expected ? (!effective || state == DeviceRuleState.ExternalReadOnly)
                            : effective || configuration.Mode == ProtectionMode.Off,
                        state, source,
                        clock.UtcNow, null));
                } catch (Exception exception) {
                    // An attribute read failure adds its error to the shared list and marks the
                    // result Error, unverified and not read-only.
                    ProtectionError deviceError = FromException("USB-DISK-VERIFY", "inspect",
                        "physical-disk", exception);
                    errors.Add(deviceError);
                    results.Add(new DeviceRuleResult(key,
                        DeviceDisplaySnapshot.FromVerifiedInventory(disk), expected,
                        false, false, DeviceRuleState.Error, DeviceRuleSource.None,
                        clock.UtcNow, deviceError));
                }
            }
            return results;
        }

        /// <summary>
        /// A TryAcquire that throws, a null lease, or an unacquired lease each produce a failure
        /// status without running the action. An exception from the action becomes
        /// USB-OPERATION-FAILED, and an obtained lease is always disposed.
        /// </summary>
        private DevicePolicyStatus WithGate(string operation, Func<DevicePolicyStatus> action) {
            IProtectionOperationLease lease;
            try { lease = operationGate.TryAcquire(); }
            catch (Exception exception) {
                return FailureStatus("USB-OPERATION-GATE", operation, "operation-gate", exception);
            }
            if (lease == null)
                return GateFailure(operation, "USB-OPERATION-GATE");
            using (lease) {
                if (!lease.Acquired) return GateFailure(operation, "USB-OPERATION-BUSY");
                try { return action(); }
                catch (Exception exception) {
                    return FailureStatus("USB-OPERATION-FAILED", operation, "protection-state", exception);
                }
            }
        }

        private ServiceLifecycleCommandResult WithLifecycleGate(
            ServiceCommandKind command, long expectedVersion) {
            string operation = command == ServiceCommandKind.PrepareUpdate
                ? "prepare-update"
                : "prepare-uninstall";
            // A fresh context per command starts at the pre-journal validation failure outcome. A
            // null or busy lease leaves it there, because nothing was touched.
            var lifecycle = new LifecycleExecutionContext();
            IProtectionOperationLease lease;
            try { lease = operationGate.TryAcquire(); }
            catch (Exception exception) {
                lifecycle.MarkUnknown();
                return lifecycle.Result(FailureStatus(
                    "USB-OPERATION-GATE", operation, "operation-gate", exception));
            }
            if (lease == null) return lifecycle.Result(GateFailure(operation, "USB-OPERATION-GATE"));
            using (lease) {
                if (!lease.Acquired) return lifecycle.Result(GateFailure(
                    operation, "USB-OPERATION-BUSY"));
                try {
                    // The existing journal and configuration are classified before the command
                    // runs, so a failure here is reported with the outcome it implies and the
                    // command is not started.
                    DevicePolicyStatus evidenceFailure =
                        ObserveLifecycleJournalEvidence(operation, lifecycle);
                    if (evidenceFailure != null)
                        return lifecycle.Result(evidenceFailure);
                    DevicePolicyStatus status = command == ServiceCommandKind.PrepareUpdate
                        ? PrepareUpdateCore(expectedVersion, lifecycle)
                        : PrepareUninstallCore(expectedVersion, lifecycle);
                    return lifecycle.Result(status);
                } catch (Exception exception) {
                    // An exception marks the outcome unknown unless a save had already committed
                    // it.
                    lifecycle.MarkUnknown();
                    return lifecycle.Result(FailureStatus(
                        "USB-OPERATION-FAILED", operation, "protection-state", exception));
                }
            }
        }

        /// <summary>
        /// Classifies the journal found before the command runs. No journal means continue. An
        /// unreadable or invalid journal, or an Active one that disagrees with the configuration,
        /// gives unknown plus a failure. A non-Active journal is marked committed, since
        /// preparation will recover it. An Active agreeing journal means continue.
        /// </summary>
        private DevicePolicyStatus ObserveLifecycleJournalEvidence(
            string operation, LifecycleExecutionContext lifecycle) {
            bool journalExists;
            try {
                journalExists = stateStore.Exists;
            } catch (Exception exception) {
                lifecycle.MarkUnknown();
                return FailureStatus("USB-JOURNAL-LOAD", operation, "protection-state", exception);
            }
            if (!journalExists) return null;

            ProtectionTransaction journal;
            string transactionError;
            try {
                journal = stateStore.Load();
                transactionError = GetTransactionError(journal);
            } catch (Exception exception) {
                lifecycle.MarkUnknown();
                return FailureStatus("USB-JOURNAL-LOAD", operation, "protection-state", exception);
            }
            if (transactionError != null) {
                lifecycle.MarkUnknown();
                return FailureStatus("USB-JOURNAL-INVALID", operation, "protection-state",
                    new InvalidOperationException(transactionError));
            }
            if (journal.Stage != TransactionStage.Active) {
                lifecycle.MarkCommitted();
                return null;
            }

            DevicePolicyConfiguration configuration;
            bool configurationExists;
            try {
                configurationExists = configurationStore.TryLoad(out configuration);
            } catch (Exception exception) {
                lifecycle.MarkUnknown();
                return FailureStatus("USB-CONFIG-LOAD", operation, "device-policy", exception);
            }
            // A missing configuration is compared as the default, Off at version 0.
            if (!configurationExists) configuration = DefaultConfiguration();
            string configurationError = DevicePolicyConfigurationValidator.GetError(configuration);
            if (configurationError != null) {
                lifecycle.MarkUnknown();
                return FailureStatus("USB-CONFIG-INVALID", operation, "device-policy",
                    new InvalidOperationException(configurationError));
            }
            if (journal.Operation != ProtectionTransitionOperation.None
                || journal.Mode != configuration.Mode
                || journal.SourceConfigurationVersion != configuration.Version) {
                lifecycle.MarkUnknown();
                return FailureStatus("USB-JOURNAL-CONFLICT", operation, "protection-state",
                    new InvalidOperationException("Active journal and configuration differ."));
            }
            return null;
        }

        /// <summary>
        /// A status with no usable configuration: version 0, no devices or allowlist entries, mode
        /// RecoveryRequired. It is used when an operation cannot get far enough to build an
        /// InspectCore status.
        /// </summary>
        private DevicePolicyStatus FailureStatus(string code, string operation, string target, Exception exception) {
            List<ProtectionError> errors;
            ServiceHealthSnapshot health = HealthSnapshot(out errors);
            errors.Add(FromException(code, operation, target, exception));
            return new DevicePolicyStatus(ProtectionMode.RecoveryRequired, 0, health, new List<DeviceRuleResult>(),
                new List<AllowedDeviceRecord>(), errors, true);
        }

        /// <summary>
        /// Same shape as FailureStatus. Both gate codes share one message, and the caller-supplied
        /// code tells them apart.
        /// </summary>
        private DevicePolicyStatus GateFailure(string operation, string code) {
            List<ProtectionError> errors;
            ServiceHealthSnapshot health = HealthSnapshot(out errors);
            errors.Add(Error(code, operation, "operation-gate", "Another protection operation is in progress.", true));
            return new DevicePolicyStatus(ProtectionMode.RecoveryRequired, 0, health,
                new List<DeviceRuleResult>(), new List<AllowedDeviceRecord>(), errors, true);
        }

        /// <summary>
        /// Copies every field and adds the error at the end. Mode and recovery flag are not
        /// re-evaluated, so a non-recoverable note leaves them as they were.
        /// </summary>
        private static DevicePolicyStatus AppendError(DevicePolicyStatus status, ProtectionError error) {
            var errors = new List<ProtectionError>(status.Errors);
            errors.Add(error);
            return new DevicePolicyStatus(status.Mode, status.ConfigurationVersion, status.ServiceHealth,
                status.Devices, status.AllowedDevices, errors, status.RecoveryRequired,
                status.OfficialPolicyEvidence, status.CompatibilityPolicyEvidence);
        }

        /// <summary>
        /// Unlike TryLoad, LoadOrCreate is used here, and the result is still validated; an invalid
        /// configuration throws.
        /// </summary>
        private DevicePolicyConfiguration LoadConfiguration() {
            return ValidateAndCopyConfiguration(configurationStore.LoadOrCreate());
        }

        /// <summary>
        /// A missing configuration yields the default, Off at version 0, with exists false. An
        /// invalid one throws InvalidOperationException, which WithGate turns into
        /// USB-OPERATION-FAILED.
        /// </summary>
        private DevicePolicyConfiguration LoadConfigurationForDecision(out bool exists) {
            DevicePolicyConfiguration configuration;
            exists = configurationStore.TryLoad(out configuration);
            if (!exists) return DefaultConfiguration();
            return ValidateAndCopyConfiguration(configuration);
        }

        /// <summary>
        /// Returns a deep copy, so edits by callers never reach the object the store returned.
        /// </summary>
        private static DevicePolicyConfiguration ValidateAndCopyConfiguration(
            DevicePolicyConfiguration configuration) {
            string error = DevicePolicyConfigurationValidator.GetError(configuration);
            if (error != null) throw new InvalidOperationException(error);
            return CopyConfiguration(configuration);
        }

        private static bool IsMutableTarget(ProtectionMode target) {
            return target == ProtectionMode.Off
                || target == ProtectionMode.AllReadOnly
                || target == ProtectionMode.DeviceManaged;
        }

        /// <summary>
        /// Checks the version again, requires DeviceManaged mode with a healthy service, and checks
        /// the key format.
        /// </summary>
        private DevicePolicyStatus RejectAllowlistOperation(DevicePolicyConfiguration configuration,
            string deviceKey, long expectedVersion, string operation) {
            if (configuration.Version != expectedVersion)
                return Stale(configuration, operation);
            if (configuration.Mode != ProtectionMode.DeviceManaged || !ServiceIsHealthy())
                return InspectCore(configuration, Error("USB-SERVICE-UNHEALTHY", operation,
                    "service", "Device-managed mode and a healthy service are required.", true));
            if (!DevicePolicyConfigurationValidator.IsLowerHexKey(deviceKey))
                return InspectCore(configuration, Error("USB-DEVICE-KEY-INVALID", operation,
                    "device-key", "The device authorization key is invalid.", false));
            return null;
        }

        private DevicePolicyStatus RejectInvalidDeviceKey(DevicePolicyConfiguration configuration,
            string deviceKey, string operation) {
            if (DevicePolicyConfigurationValidator.IsLowerHexKey(deviceKey))
                return null;
            return InspectCore(configuration, Error("USB-DEVICE-KEY-INVALID", operation,
                "device-key", "The device authorization key is invalid.", false));
        }

        private DevicePolicyStatus Stale(DevicePolicyConfiguration configuration, string operation) {
            return InspectCore(configuration, Error("USB-CONFIG-STALE", operation, "device-policy",
                "The configuration version is stale.", false));
        }

        /// <summary>
        /// Scans every disk. A second match clears the selection and fails as ambiguous, and zero
        /// matches fails as offline, which is not recoverable.
        /// </summary>
        private bool TrySelectUniqueDevice(IList<UsbDisk> disks, string requestedKey,
            out UsbDisk selected, out ProtectionError error) {
            selected = null;
            error = null;
            foreach (UsbDisk disk in disks) {
                string key;
                if (!TrySafeKey(disk, out key) || !string.Equals(key, requestedKey, StringComparison.Ordinal)) continue;
                if (selected != null) {
                    selected = null;
                    error = Error("USB-DEVICE-AMBIGUOUS", "select-device", "device-key",
                        "More than one USB disk has the requested key.", true);
                    return false;
                }
                selected = disk;
            }
            if (selected == null) {
                error = Error("USB-DEVICE-OFFLINE", "select-device", "device-key",
                    "The requested USB disk is not online.", false);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Re-enumerates the inventory and returns the single disk matching key and identity under
        /// ordinal comparison and device path under case-insensitive comparison. Zero or several
        /// matches return null. Example: a disk with the right key and identity that now has
        /// another device path returns null.
        /// </summary>
        private UsbDisk RebindExact(UsbDisk expected, string expectedKey) {
            UsbDisk match = null;
            foreach (UsbDisk disk in inventory.GetUsbDisks()) {
                string key;
                if (!TrySafeKey(disk, out key) || !string.Equals(key, expectedKey, StringComparison.Ordinal)
                    || !string.Equals(disk.Identity, expected.Identity, StringComparison.Ordinal)
                    || !string.Equals(disk.DevicePath, expected.DevicePath, StringComparison.OrdinalIgnoreCase)) continue;
                if (match != null) return null;
                match = disk;
            }
            return match;
        }

        /// <summary>
        /// Disks without a key are not counted. Callers run TrySafeKey before indexing, which
        /// avoids a missing-key lookup.
        /// </summary>
        private static Dictionary<string, int> CountKeys(IList<UsbDisk> disks) {
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (UsbDisk disk in disks) {
                string key;
                if (!TrySafeKey(disk, out key)) continue;
                int existing;
                counts.TryGetValue(key, out existing);
                counts[key] = existing + 1;
            }
            return counts;
        }

        /// <summary>
        /// The disk must be USB, not system-related, have media present, a reliable identity, known
        /// system association and bus type, positive size, non-blank identity and path, and a valid
        /// physical path. Only then is the key built, and an InvalidOperationException from that
        /// build also yields false.
        /// </summary>
        private static bool TrySafeKey(UsbDisk disk, out string key) {
            key = null;
            if (disk == null || !disk.IsUsb || disk.IsSystemRelated || !disk.IsMediaPresent
                || !disk.IdentityReliable || !disk.SystemAssociationKnown
                || !disk.BusTypeKnown || disk.Size <= 0
                || string.IsNullOrWhiteSpace(disk.Identity)
                || string.IsNullOrWhiteSpace(disk.DevicePath)
                || !PhysicalDiskPathValidator.IsValid(disk.DevicePath))
                return false;
            try {
                key = DeviceAuthorizationKey.Build(disk);
                return true;
            } catch (InvalidOperationException) {
                return false;
            }
        }

        private static HashSet<string> AllowedKeys(DevicePolicyConfiguration configuration) {
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (AllowedDeviceRecord record in configuration.AllowedDevices) keys.Add(record.DeviceKey);
            return keys;
        }

        /// <summary>
        /// Requires no read errors plus installed, running and version-compatible; automatic start
        /// is not required. Each call queries the service again.
        /// </summary>
        private bool ServiceIsHealthy() {
            List<ProtectionError> errors;
            ServiceHealthSnapshot health = HealthSnapshot(out errors);
            return errors.Count == 0 && health.Installed && health.Running && health.VersionCompatible;
        }

        /// <summary>
        /// Each property is read on its own, and a throwing read becomes false plus an error.
        /// Communicating mirrors Running. A combination the validator rejects is replaced by an
        /// all-false snapshot with an extra recoverable error.
        /// </summary>
        private ServiceHealthSnapshot HealthSnapshot(out List<ProtectionError> errors) {
            errors = new List<ProtectionError>();
            bool installed = ReadHealthValue("installed", delegate { return serviceHealth.IsInstalled; }, errors);
            bool running = ReadHealthValue("running", delegate { return serviceHealth.IsRunning; }, errors);
            bool compatible = ReadHealthValue("version-compatible",
                delegate { return serviceHealth.IsVersionCompatible; }, errors);
            bool automaticStart = ReadHealthValue("automatic-start",
                delegate { return serviceHealth.IsAutomaticStart; }, errors);
            string version = ReadHealthVersion(errors);
            var candidate = new ServiceHealthSnapshot {
                Installed = installed,
                Running = running,
                AutomaticStart = automaticStart,
                Version = version,
                VersionCompatible = compatible,
                Communicating = running
            };
            // The candidate is returned only if the validator accepts the combination.
            if (ServiceHealthSnapshotValidator.GetError(candidate) == null)
                return candidate;

            errors.Add(Error("USB-SERVICE-HEALTH", "read-service-health",
                "service-health-contract",
                "The service health response is inconsistent.", true));
            return new ServiceHealthSnapshot {
                Installed = false, Running = false, AutomaticStart = false,
                Version = string.Empty, VersionCompatible = false,
                Communicating = false
            };
        }

        private string ReadHealthVersion(IList<ProtectionError> errors) {
            try { return serviceHealth.ProductVersion; }
            catch (Exception exception) {
                errors.Add(FromException("USB-SERVICE-HEALTH", "read-service-health",
                    "product-version", exception));
                return string.Empty;
            }
        }

        private static bool ReadHealthValue(
            string target, Func<bool> read, IList<ProtectionError> errors) {
            try { return read(); }
            catch (Exception exception) {
                errors.Add(FromException("USB-SERVICE-HEALTH", "read-service-health",
                    target, exception));
                return false;
            }
        }

        /// <summary>
        /// Only an existing DWORD equal to 1 counts as protected. A missing value, a non-DWORD
        /// value or DWORD 2 does not.
        /// </summary>
        private static bool SnapshotIsProtected(RegistryDwordSnapshot snapshot) {
            return snapshot != null && snapshot.Exists && snapshot.IsDword && snapshot.Value == 1;
        }

        /// <summary>
        /// A null on either side never matches, so a missing read is never treated as restored.
        /// </summary>
        private static bool SamePolicySnapshot(RegistryDwordSnapshot left, RegistryDwordSnapshot right) {
            return left != null && right != null && left.Exists == right.Exists && left.IsDword == right.IsDword
                && left.Value == right.Value;
        }

        /// <summary>
        /// Clears all three flags for one policy kind. Persisting the change is left to the
        /// caller's SaveJournal.
        /// </summary>
        private static void ClearPolicyEvidence(ProtectionTransaction journal, PolicyKind kind) {
            if (kind == PolicyKind.OfficialRemovableDisk) {
                journal.OfficialChangeAttempted = false;
                journal.OfficialChangeVerified = false;
                journal.OfficialRestoreAttempted = false;
            } else {
                journal.CompatibilityChangeAttempted = false;
                journal.CompatibilityChangeVerified = false;
                journal.CompatibilityRestoreAttempted = false;
            }
        }

        /// <summary>
        /// Best effort: both policies are set and their errors ignored. Each SetPolicy call still
        /// saves its own journal changes.
        /// </summary>
        private void KeepGlobalProtection(ProtectionTransaction journal) {
            ProtectionError ignored;
            SetPolicy(journal, PolicyKind.OfficialRemovableDisk, out ignored);
            SetPolicy(journal, PolicyKind.CompatibilityStorageDevice, out ignored);
        }

        /// <summary>
        /// Both policies must succeed. Unlike SetAndVerifyRequiredPolicies, no edition makes either
        /// one optional.
        /// </summary>
        private bool EnsureGlobalProtection(ProtectionTransaction journal, out ProtectionError error) {
            ProtectionError officialError;
            if (!SetPolicy(journal, PolicyKind.OfficialRemovableDisk, out officialError)) {
                error = officialError;
                return false;
            }
            ProtectionError compatibilityError;
            if (!SetPolicy(journal, PolicyKind.CompatibilityStorageDevice, out compatibilityError)) {
                error = compatibilityError;
                return false;
            }
            error = officialError ?? compatibilityError;
            return true;
        }

        /// <summary>
        /// Marks the journal RecoveryRequired and writes it through stateStore.Save directly, so no
        /// validation runs before this write. A save failure is appended after the primary error.
        /// </summary>
        private DevicePolicyStatus InspectAfterMarkRecovery(DevicePolicyConfiguration configuration,
            ProtectionTransaction journal, ProtectionError primaryError) {
            journal.Stage = TransactionStage.RecoveryRequired;
            ProtectionError saveError = null;
            try { stateStore.Save(journal); }
            catch (Exception exception) {
                saveError = FromException("USB-JOURNAL-SAVE", "mark-recovery", "protection-state", exception);
            }
            DevicePolicyStatus status = InspectCore(configuration, primaryError);
            return saveError == null ? status : AppendError(status, saveError);
        }

        private bool SaveJournal(ProtectionTransaction journal, out ProtectionError error) {
            return SaveJournal(journal, null, out error);
        }

        /// <summary>
        /// Validates before writing, so an invalid journal is never saved here. With a lifecycle
        /// context, a successful write marks committed. After a write failure the store is read
        /// back. If it already holds this journal's id, operation, stage and versions, the command
        /// still counts as committed, and a failing read-back marks it unknown.
        /// </summary>
        private bool SaveJournal(ProtectionTransaction journal,
            LifecycleExecutionContext lifecycle, out ProtectionError error) {
            error = null;
            string invalid = GetTransactionError(journal);
            if (invalid != null) {
                error = Error("USB-JOURNAL-INVALID", "save-journal", "protection-state", invalid, true);
                return false;
            }
            try {
                stateStore.Save(journal);
                if (lifecycle != null) lifecycle.MarkCommitted();
                return true;
            } catch (Exception exception) {
                if (lifecycle != null) {
                    try {
                        if (IsPersistedLifecycleJournal(journal))
                            lifecycle.MarkCommitted();
                    } catch (Exception) {
                        lifecycle.MarkUnknown();
                    }
                }
                error = FromException("USB-JOURNAL-SAVE", "save-journal", "protection-state", exception);
                return false;
            }
        }

        /// <summary>
        /// The comparison covers only id, operation, stage and both versions; disk and policy flags
        /// are not compared.
        /// </summary>
        private bool IsPersistedLifecycleJournal(ProtectionTransaction expected) {
            if (!stateStore.Exists) return false;
            ProtectionTransaction persisted = stateStore.Load();
            return persisted != null
                && string.Equals(persisted.Id, expected.Id, StringComparison.Ordinal)
                && persisted.Operation == expected.Operation
                && persisted.Stage == expected.Stage
                && persisted.SourceConfigurationVersion == expected.SourceConfigurationVersion
                && persisted.TargetConfigurationVersion == expected.TargetConfigurationVersion;
        }

        /// <summary>
        /// Resets the journal to the steady state for the committed configuration: Active, schema
        /// 2, operation None, equal source and target versions. Owned devices, disk snapshots and
        /// policy change flags are kept as ownership evidence, and only the two policy restore
        /// flags are cleared.
        /// </summary>
        private static void NormalizeActive(ProtectionTransaction journal, DevicePolicyConfiguration configuration) {
            journal.Stage = TransactionStage.Active;
            journal.SchemaVersion = 2;
            journal.Mode = configuration.Mode;
            journal.Operation = ProtectionTransitionOperation.None;
            journal.TargetMode = configuration.Mode;
            journal.SourceConfigurationVersion = configuration.Version;
            journal.TargetConfigurationVersion = configuration.Version;
            journal.ServiceUpdate = null;
            journal.UninstallStage = ServiceUninstallStage.None;
            journal.OfficialRestoreAttempted = false;
            journal.CompatibilityRestoreAttempted = false;
        }

        /// <summary>
        /// Off at version 0 with an empty allowlist. Mutations compare caller versions against this
        /// when nothing is stored.
        /// </summary>
        private static DevicePolicyConfiguration DefaultConfiguration() {
            return new DevicePolicyConfiguration { SchemaVersion = 1, Version = 0, Mode = ProtectionMode.Off,
                AllowedDevices = new List<AllowedDeviceRecord>() };
        }

        /// <summary>
        /// Allowlist records are copied one by one, so the copy shares no list or record with the
        /// source.
        /// </summary>
        private static DevicePolicyConfiguration CopyConfiguration(DevicePolicyConfiguration source) {
            var copy = new DevicePolicyConfiguration { SchemaVersion = source.SchemaVersion, Version = source.Version,
                Mode = source.Mode, AllowedDevices = new List<AllowedDeviceRecord>() };
            foreach (AllowedDeviceRecord record in source.AllowedDevices)
                copy.AllowedDevices.Add(DevicePolicyStatus.CopyAllowed(record));
            return copy;
        }

        /// <summary>
        /// A deep copy, so the new journal can change owned records without touching the prior
        /// journal.
        /// </summary>
        private static List<OwnedDeviceState> CloneOwned(IList<OwnedDeviceState> source) {
            var copy = new List<OwnedDeviceState>();
            foreach (OwnedDeviceState state in source) {
                copy.Add(new OwnedDeviceState { DeviceKey = state.DeviceKey, Disk = CloneDisk(state.Disk),
                    OriginalReadOnly = state.OriginalReadOnly,
                    ReadOnlyChangeAttempted = state.ReadOnlyChangeAttempted,
                    ReadOnlyChangeVerified = state.ReadOnlyChangeVerified,
                    RestoreAttempted = state.RestoreAttempted });
            }
            return copy;
        }

        /// <summary>
        /// A null DriveLetters becomes an empty list; every other field is copied as is.
        /// </summary>
        private static UsbDisk CloneDisk(UsbDisk source) {
            return new UsbDisk { DevicePath = source.DevicePath, Identity = source.Identity, Model = source.Model,
                SerialNumber = source.SerialNumber, Size = source.Size,
                DriveLetters = source.DriveLetters == null ? new List<string>() : new List<string>(source.DriveLetters),
                IsUsb = source.IsUsb, IsSystemRelated = source.IsSystemRelated, PnpInstanceId = source.PnpInstanceId,
                IsMediaPresent = source.IsMediaPresent, IdentityReliable = source.IdentityReliable,
                SystemAssociationKnown = source.SystemAssociationKnown,
                StorageId = source.StorageId,
                SafetyReason = source.SafetyReason, BusType = source.BusType,
                BusTypeKnown = source.BusTypeKnown,
                StorageIdFormat = source.StorageIdFormat,
                StorageIdFormatKnown = source.StorageIdFormatKnown };
        }

        private static RegistryDwordSnapshot ClonePolicy(RegistryDwordSnapshot source) {
            return new RegistryDwordSnapshot { Exists = source.Exists, IsDword = source.IsDword, Value = source.Value };
        }

        /// <summary>
        /// Returns the first owned record whose key matches under ordinal comparison, or null.
        /// </summary>
        private static OwnedDeviceState FindOwned(ProtectionTransaction journal, string key) {
            foreach (OwnedDeviceState owned in journal.OwnedDevices)
                if (string.Equals(owned.DeviceKey, key, StringComparison.Ordinal)) return owned;
            return null;
        }

        /// <summary>
        /// Matches by identity under ordinal comparison and path under case-insensitive comparison.
        /// A disk that is not found gets a new snapshot with all flags false appended, so callers
        /// always receive a snapshot that is saved with the journal.
        /// </summary>
        private static DiskSnapshot FindDiskSnapshot(ProtectionTransaction journal, UsbDisk disk) {
            foreach (DiskSnapshot snapshot in journal.Disks)
                if (string.Equals(snapshot.Disk.Identity, disk.Identity, StringComparison.Ordinal)
                        && string.Equals(snapshot.Disk.DevicePath, disk.DevicePath, StringComparison.OrdinalIgnoreCase))
                    return snapshot;
            var added = new DiskSnapshot { Disk = CloneDisk(disk), WasReadOnly = false };
            journal.Disks.Add(added);
            return added;
        }

        /// <summary>
        /// Drops the owned record and resets the snapshot's three flags, then saves. The snapshot
        /// stays in the journal with WasReadOnly unchanged, and a null owned record or snapshot is
        /// skipped.
        /// </summary>
        private bool ReleaseDiskEvidence(ProtectionTransaction journal, DiskSnapshot snapshot,
            OwnedDeviceState owned, out ProtectionError error) {
            // Remove evidence only through the atomic synchronous journal save.
            if (owned != null) journal.OwnedDevices.Remove(owned);
            if (snapshot != null) {
                snapshot.ChangeAttempted = false;
                snapshot.ChangeVerified = false;
                snapshot.RestoreAttempted = false;
            }
            return SaveJournal(journal, out error);
        }

        /// <summary>
        /// Null means the transaction passed validation; otherwise the text describes the first
        /// problem found.
        /// </summary>
        private string GetTransactionError(ProtectionTransaction transaction) {
            return ProtectionTransactionValidator.GetError(transaction,
                journalEvidenceInspector);
        }

        /// <summary>
        /// Returns the position of the first entry with the key under ordinal comparison, or -1
        /// when none matches.
        /// </summary>
        private static int FindAllowed(DevicePolicyConfiguration configuration, string key) {
            for (int index = 0; index < configuration.AllowedDevices.Count; index++)
                if (string.Equals(configuration.AllowedDevices[index].DeviceKey, key,
                    StringComparison.Ordinal)) return index;
            return -1;
        }

        /// <summary>
        /// The same text serves as both the technical and the user message.
        /// </summary>
        private static ProtectionError Error(string code, string step, string target, string message,
            bool recoverable) {
            return ProtectionError.FromMessage(code, step, target, message, message, recoverable);
        }

        private static string PolicyTarget(PolicyKind kind) {
            return kind == PolicyKind.OfficialRemovableDisk
                ? "official-policy"
                : "compatibility-policy";
        }

        private static ProtectionError PolicyConflict(string step, PolicyKind kind) {
            return Error("USB-POLICY-CONFLICT", step, PolicyTarget(kind),
                "An administrator policy change was preserved.", false);
        }

        private static ProtectionError DiskConflict(string step) {
            return Error("USB-DISK-CONFLICT", step, "physical-disk",
                "A current read-only disk restriction was preserved as external.", false);
        }

        private static ProtectionError OwnershipAmbiguous(string step, string target) {
            return Error("USB-OWNERSHIP-AMBIGUOUS", step, target,
                "An action attempt was not durably verified; the current external restriction was preserved.",
                true);
        }

        /// <summary>
        /// No exception detail is passed on. A Win32Exception keeps only its native error code,
        /// anything else becomes a generic InvalidOperationException, and every error built here is
        /// marked recoverable.
        /// </summary>
        private static ProtectionError FromException(string code, string step, string target, Exception exception) {
            var win32 = exception as Win32Exception;
            Exception detail = win32 == null
                ? (Exception)new InvalidOperationException("The operation failed.")
                : new Win32Exception(win32.NativeErrorCode, "The operation failed.");
            return ProtectionError.FromException(code, step, target,
                "The protection operation could not be completed.", true, detail);
        }
    }
}
