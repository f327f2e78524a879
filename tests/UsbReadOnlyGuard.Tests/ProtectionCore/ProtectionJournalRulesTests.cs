/*
 * Checks the rules a protection journal must meet: which operations each stage allows and which
 * versions and modes they need, and that owned devices carry their disk's key with consistent
 * markers. It also checks that an unreadable journal leaves an update prepare unknown, and that a
 * schema 1 journal migrates to an equivalent schema 2 copy. Most tests start from the journal a
 * real switch to AllReadOnly saves, edit it, and compare the validator's message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    public sealed class ProtectionJournalRulesTests
    {
        /// <summary>
        /// Plugs disk 1 and switches to AllReadOnly from version 0, so the returned journal is
        /// Active, valid and owns that one disk.
        /// </summary>
        private static ProtectionTransaction ActiveJournal(CoreRig rig)
        {
            rig.Disks.Plug(1, "AA11");
            rig.Coordinator.SwitchMode(ProtectionMode.AllReadOnly, 0);
            return rig.Journal.Load();
        }

        /// <summary>
        /// Null means valid; otherwise the result is the validator's message for the broken rule.
        /// </summary>
        private static string Error(ProtectionTransaction journal)
        {
            return ProtectionTransactionValidator.GetError(journal, new CoreNoUpdateInspector());
        }

        /// <summary>
        /// The edits pile up on one journal, so each assert sees every earlier change. An Active
        /// journal may carry no operation. ReconcileDevices needs Preparing, not Restoring.
        /// SwitchMode needs a target version one above the source. AddAllowedDevice refuses the
        /// target mode left over from the switch.
        /// </summary>
        [Fact]
        public void ActiveJournalMustBeNormalizedAndOperationsNeedTheirStage()
        {
            ProtectionTransaction journal = ActiveJournal(new CoreRig());
            Assert.Null(Error(journal));

            journal.Operation = ProtectionTransitionOperation.ReconcileDevices;
            Assert.Equal("Active protection transaction is not normalized.", Error(journal));
            journal.Stage = TransactionStage.Preparing;
            Assert.Null(Error(journal));
            journal.Stage = TransactionStage.Restoring;
            Assert.Equal("Protection transaction operation stage is invalid.", Error(journal));

            journal.Stage = TransactionStage.Preparing;
            journal.Operation = ProtectionTransitionOperation.SwitchMode;
            journal.TargetMode = ProtectionMode.Off;
            Assert.Equal("Protection transaction operation version is invalid.", Error(journal));
            journal.TargetConfigurationVersion = journal.SourceConfigurationVersion + 1;
            Assert.Null(Error(journal));

            journal.Operation = ProtectionTransitionOperation.AddAllowedDevice;
            Assert.Equal("Protection transaction operation mode is invalid.", Error(journal));
        }

        // A journal that cannot be read may hold a committed prepare: the service must keep its drain.
        [Fact]
        public void UnreadableJournalMakesAPrepareOutcomeUnknownNotARejection()
        {
            CoreRig rig = new CoreRig();
            ActiveJournal(rig);
            rig.Journal.LoadFailure = new IOException("The journal cannot be read.");

            // rig.Version is 1 after the switch, so the command carries the current version.
            ServiceLifecycleCommandResult result = ((IServiceLifecycleCommandCoordinator)rig.Coordinator)
                .ExecuteLifecycleCommand(ServiceCommandKind.PrepareUpdate, rig.Version);

            Assert.Equal(ServiceLifecycleCommandOutcome.Unknown, result.Outcome);
            Assert.Contains(result.Status.Errors, error => error.Code == "USB-JOURNAL-LOAD");
        }

        /// <summary>
        /// A 64-character key that is not built from the disk is refused. With the key restored, a
        /// recovery journal whose device claims a restore attempt without a read-only change
        /// attempt is refused too.
        /// </summary>
        [Fact]
        public void OwnedDeviceMustCarryTheKeyOfItsDisk()
        {
            ProtectionTransaction journal = ActiveJournal(new CoreRig());
            OwnedDeviceState owned = Assert.Single(journal.OwnedDevices);
            owned.DeviceKey = new string('a', 64);
            Assert.Equal("Protection transaction owned device key is invalid.", Error(journal));

            owned.DeviceKey = DeviceAuthorizationKey.Build(owned.Disk);
            journal.Stage = TransactionStage.RecoveryRequired;
            owned.RestoreAttempted = true;
            owned.ReadOnlyChangeAttempted = false;
            Assert.Equal("Protection transaction owned device markers are invalid.", Error(journal));
        }

        /// <summary>
        /// The legacy journal lists its disks only in Disks. The copy must also describe each disk
        /// as an owned device keyed from that disk, keeping the change attempt and not marking it
        /// verified.
        /// </summary>
        [Fact]
        public void SchemaOneJournalMigratesToAnEquivalentSchemaTwoCopy()
        {
            CoreRig rig = new CoreRig();
            rig.Disks.Plug(1, "AA11");
            UsbDisk disk = Assert.Single(rig.Inventory.GetUsbDisks());
            ProtectionTransaction legacy = new ProtectionTransaction
            {
                Id = "legacy",
                CreatedUtc = new DateTime(2025, 3, 1, 0, 0, 0, DateTimeKind.Utc),
                Stage = TransactionStage.RecoveryRequired,
                SchemaVersion = 1,
                OfficialOriginal = new RegistryDwordSnapshot(),
                CompatibilityOriginal = new RegistryDwordSnapshot { Exists = true, IsDword = true, Value = 0 },
                OfficialChangeAttempted = true,
                Disks = new List<DiskSnapshot>
                {
                    new DiskSnapshot { Disk = disk, WasReadOnly = false, ChangeAttempted = true }
                }
            };
            Assert.Null(ProtectionTransactionValidator.GetStructuralError(legacy));

            ProtectionTransaction copy = ProtectionTransactionMigration.CreateSchemaTwoCopy(legacy);

            Assert.Null(ProtectionTransactionValidator.GetStructuralError(copy));
            Assert.Equal(2, copy.SchemaVersion);
            Assert.Equal(ProtectionMode.AllReadOnly, copy.Mode);
            Assert.Equal(TransactionStage.RecoveryRequired, copy.Stage);
            Assert.True(copy.OfficialChangeAttempted);
            OwnedDeviceState owned = Assert.Single(copy.OwnedDevices);
            Assert.Equal(DeviceAuthorizationKey.Build(disk), owned.DeviceKey);
            Assert.True(owned.ReadOnlyChangeAttempted);
            Assert.False(owned.ReadOnlyChangeVerified);
            // The legacy journal must stay untouched: its disk snapshot is not shared with the
            // copy, and it keeps schema 1 with no owned devices.
            Assert.NotSame(legacy.Disks[0], copy.Disks[0]);
            Assert.Equal(1, legacy.SchemaVersion);
            Assert.Empty(legacy.OwnedDevices);
        }
    }
}
