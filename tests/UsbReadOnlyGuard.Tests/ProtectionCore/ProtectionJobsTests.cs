/*
 * Drives each protection job end to end through a CoreRig: mode switches, allowlist changes,
 * recovery, reconciliation of new disks, the approval freeze, pause and resume, and a corrupt
 * intent file. Each test builds its own rig, plugs fake USB disks and calls the coordinators. It
 * then checks the fake disk attribute, the registry values, the journal, the stored policies and
 * the enforcer calls. The version passed with each change is the stored configuration version,
 * which starts at 0 and rises by one per successful change.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    // One test per protection job, through the coordinators as UsbProtectionServiceComposition joins them.
    public sealed class ProtectionJobsTests
    {
        /// <summary>
        /// With no change made, the mode reads as Off, and the one plugged disk is reported
        /// writable under the key the inventory builds for it.
        /// </summary>
        [Fact]
        public void StatusShowsUnprotectedDiskAsWritable()
        {
            CoreRig rig = new CoreRig();
            rig.Disks.Plug(1, "AA11");

            DevicePolicyStatus status = rig.Coordinator.Inspect();

            Assert.Equal(ProtectionMode.Off, status.Mode);
            Assert.False(status.RecoveryRequired);
            DeviceRuleResult device = Assert.Single(status.Devices);
            Assert.Equal(rig.KeyOf(1), device.DeviceKey);
            Assert.Equal(DeviceRuleState.VerifiedWritable, device.State);
        }

        /// <summary>
        /// Off must undo everything AllReadOnly set: the disk attribute, both policy values and the
        /// journal. It must also ask the enforcer to restore its owned settings.
        /// </summary>
        [Fact]
        public void AllReadOnlyProtectsPoliciesAndDisksAndOffRestoresThem()
        {
            CoreRig rig = new CoreRig();
            rig.Disks.Plug(1, "AA11");

            DevicePolicyStatus status = rig.Coordinator.SwitchMode(ProtectionMode.AllReadOnly, 0);

            Assert.Equal(ProtectionMode.AllReadOnly, status.Mode);
            Assert.Empty(status.Errors);
            // The first change moves the stored version from 0 to 1, so the next call passes 1.
            Assert.Equal(1L, status.ConfigurationVersion);
            Assert.True(rig.Disks.ReadOnly(1));
            Assert.Equal(1, rig.Official);
            Assert.Equal(1, rig.Compatibility);
            Assert.Equal(TransactionStage.Active, rig.Journal.Load().Stage);

            status = rig.Coordinator.SwitchMode(ProtectionMode.Off, 1);

            Assert.Equal(ProtectionMode.Off, status.Mode);
            Assert.False(status.RecoveryRequired);
            Assert.False(rig.Disks.ReadOnly(1));
            // Null means the values were deleted, not written as 0.
            Assert.Null(rig.Official);
            Assert.Null(rig.Compatibility);
            Assert.False(rig.Journal.Exists);
            Assert.Contains("RestoreOwnedSettings", rig.Enforcer.Calls);
        }

        /// <summary>
        /// In DeviceManaged mode every disk starts read-only. Adding its key opens the disk and
        /// approves it in the enforcer; removing the key closes it again. Versions 0, 1 and 2
        /// follow the three stored changes.
        /// </summary>
        [Fact]
        public void DeviceManagedOpensOnlyAllowlistedDisks()
        {
            CoreRig rig = new CoreRig();
            rig.Disks.Plug(1, "AA11");
            string key = rig.KeyOf(1);

            DevicePolicyStatus status = rig.Coordinator.SwitchMode(ProtectionMode.DeviceManaged, 0);
            Assert.Equal(ProtectionMode.DeviceManaged, status.Mode);
            Assert.True(rig.Disks.ReadOnly(1));

            status = rig.Coordinator.AddAllowedDevice(key, 1);
            Assert.Equal(ProtectionMode.DeviceManaged, status.Mode);
            Assert.False(rig.Disks.ReadOnly(1));
            Assert.Equal(key, Assert.Single(rig.Policies.Current.AllowedDevices).DeviceKey);
            Assert.Equal(key, DeviceAuthorizationKey.Build(Assert.Single(rig.Enforcer.Approved)));

            status = rig.Coordinator.RemoveAllowedDevice(key, 2);
            Assert.Equal(ProtectionMode.DeviceManaged, status.Mode);
            Assert.True(rig.Disks.ReadOnly(1));
            Assert.Empty(rig.Policies.Current.AllowedDevices);
        }

        /// <summary>
        /// FailWrites makes every attribute write throw, so the switch stops midway, keeps its
        /// journal and asks for recovery. Once writes work again, Recover finishes the same switch.
        /// </summary>
        [Fact]
        public void RecoverCompletesAnInterruptedSwitch()
        {
            CoreRig rig = new CoreRig();
            rig.Disks.Plug(1, "AA11");
            rig.Disks.FailWrites = true;

            DevicePolicyStatus failed = rig.Coordinator.SwitchMode(ProtectionMode.AllReadOnly, 0);
            Assert.True(failed.RecoveryRequired);
            Assert.True(rig.Journal.Exists);

            rig.Disks.FailWrites = false;
            DevicePolicyStatus recovered = rig.Coordinator.Recover();

            Assert.False(recovered.RecoveryRequired);
            Assert.Equal(ProtectionMode.AllReadOnly, recovered.Mode);
            // Version 1 is the target of the interrupted switch, so Recover completes it rather
            // than making a further change.
            Assert.Equal(1L, recovered.ConfigurationVersion);
            Assert.True(rig.Disks.ReadOnly(1));
            Assert.Equal(1, rig.Official);
            Assert.Equal(TransactionStage.Active, rig.Journal.Load().Stage);
        }

        /// <summary>
        /// The mode is switched before any USB disk is plugged, so only Reconcile can protect disk
        /// 2. It must also record the disk as owned in the active journal, with no operation
        /// pending.
        /// </summary>
        [Fact]
        public void ReconcileMakesANewlyInsertedDiskReadOnlyAndRecordsOwnership()
        {
            CoreRig rig = new CoreRig();
            rig.Coordinator.SwitchMode(ProtectionMode.AllReadOnly, 0);
            rig.Disks.Plug(2, "BB22");

            ReconciliationResult result = rig.Reconciler.Reconcile();

            Assert.Empty(result.Errors);
            Assert.Equal(DeviceRuleState.VerifiedReadOnly, Assert.Single(result.Devices).State);
            Assert.True(rig.Disks.ReadOnly(2));
            ProtectionTransaction journal = rig.Journal.Load();
            Assert.Equal(TransactionStage.Active, journal.Stage);
            Assert.Equal(ProtectionTransitionOperation.None, journal.Operation);
            Assert.Equal(rig.KeyOf(2), Assert.Single(journal.OwnedDevices).DeviceKey);
        }

        /// <summary>
        /// An early Reconcile runs in Off mode. Disk 1 is then allowlisted and disk 2 arrives
        /// afterwards, so only disk 2 is new.
        /// </summary>
        [Fact]
        public void NewDeviceStaysFrozenUntilTheUserApprovesTheAllowlist()
        {
            CoreRig rig = new CoreRig();
            rig.Disks.Plug(1, "AA11");
            rig.Reconciler.Reconcile();
            rig.Coordinator.SwitchMode(ProtectionMode.DeviceManaged, 0);
            rig.Coordinator.AddAllowedDevice(rig.KeyOf(1), 1);
            rig.Disks.Plug(2, "BB22");
            // Clearing the calls leaves only what the next Reconcile asks of the enforcer, which
            // must be a single FreezeAll.
            rig.Enforcer.Calls.Clear();

            ReconciliationResult frozen = rig.Reconciler.Reconcile();

            Assert.Equal("TALRANO-DEVICE-APPROVAL-REQUIRED", Assert.Single(frozen.Errors).Code);
            Assert.Equal(new[] { "FreezeAll" }, rig.Enforcer.Calls);
            DeviceApprovalState pending = rig.ApprovalCoordinator.InspectApprovalState();
            Assert.Equal(DeviceApprovalPhase.FreezePendingApproval, pending.Phase);
            Assert.Equal(new[] { rig.KeyOf(2) }, pending.PendingDeviceKeys);

            // Version 2 follows the switch and the allowlist addition. Disk 2 is never added, so
            // only disk 1 ends up approved.
            rig.ApprovalCoordinator.CompleteApproval(pending.ApprovalToken, 2);

            Assert.Equal(DeviceApprovalPhase.Normal, rig.Approvals.Current.Phase);
            Assert.Equal(rig.KeyOf(1), DeviceAuthorizationKey.Build(Assert.Single(rig.Enforcer.Approved)));
        }

        /// <summary>
        /// The same freeze, driven through the UI controllers. The snapshot asks for confirmation,
        /// and confirming with the one row's key ticked opens that disk and ends the freeze.
        /// </summary>
        [Fact]
        public void ApprovalPanelShowsForANewDiskAndConfirmOpensTheTickedDisk()
        {
            CoreRig rig = new CoreRig();
            rig.Coordinator.SwitchMode(ProtectionMode.DeviceManaged, 0);
            rig.Disks.Plug(1, "AA11");
            rig.Reconciler.Reconcile();
            DevicePolicyManagementController policies = new DevicePolicyManagementController(rig.Coordinator);
            DeviceApprovalUiController ui = new DeviceApprovalUiController(rig.Approvals, policies, rig.ApprovalCoordinator);

            DeviceApprovalUiSnapshot snapshot = ui.Inspect();
            Assert.True(snapshot.RequiresConfirmation);
            DeviceAccessRow row = Assert.Single(snapshot.Policy.Devices);

            DevicePolicyManagementSnapshot confirmed = ui.Confirm(snapshot, new HashSet<string> { row.DeviceKey });

            Assert.Equal(DeviceApprovalPhase.Normal, rig.Approvals.Current.Phase);
            Assert.Equal(ProtectionMode.DeviceManaged, confirmed.Mode);
            Assert.False(rig.Disks.ReadOnly(1));
            Assert.Equal(rig.KeyOf(1), DeviceAuthorizationKey.Build(Assert.Single(rig.Enforcer.Approved)));
            Assert.False(ui.Inspect().RequiresConfirmation);
        }

        /// <summary>
        /// The release backend runs over the rig's gateways, so pausing writes to the disk and
        /// registry fakes. Afterwards protection is released and the intent is Paused. One primary
        /// maintenance record is written, the service is told, and the gate is free.
        /// </summary>
        [Fact]
        public void PauseReleasesProtectionAndBlocksModeChanges()
        {
            CoreRig rig = new CoreRig();
            rig.Disks.Plug(1, "AA11");
            rig.Coordinator.SwitchMode(ProtectionMode.AllReadOnly, 0);
            CorePauseService service = new CorePauseService();
            CoreMaintenanceLog log = new CoreMaintenanceLog();
            PauseProtectionCoordinator pause = new PauseProtectionCoordinator(rig.Gate,
                new DeviceControlAwareProtectionReleaseBackend(
                    new WindowsProtectionReleaseBackend(rig.PolicyGateway, rig.Inventory, rig.Disks, rig.Journal),
                    rig.Enforcer),
                service, rig.Intent, log, rig.Clock);

            PauseResult result = pause.Pause(null);

            Assert.True(result.Success);
            Assert.Equal(PauseCommitStatus.Committed, result.CommitStatus);
            Assert.False(rig.Disks.ReadOnly(1));
            // NotEqual accepts either a deleted value or another number.
            Assert.NotEqual(1, rig.Official);
            Assert.NotEqual(1, rig.Compatibility);
            Assert.Equal(ProtectionIntent.Paused, rig.Intent.Intent);
            Assert.Equal(PauseMaintenanceRecordKind.Primary, Assert.Single(log.Records).RecordKind);
            Assert.True(service.Notified);
            Assert.Equal(0, rig.Gate.Held);

            // A mode switch made while paused must leave the stored mode and version as they were.
            rig.Coordinator.SwitchMode(ProtectionMode.Off, 1);
            Assert.Equal(ProtectionMode.AllReadOnly, rig.Policies.Current.Mode);
            Assert.Equal(1L, rig.Version);
        }

        /// <summary>
        /// Enable first runs from the dashboard in mode Off, and protection is then paused. Both
        /// the view built right after pausing and a view rebuilt from a later inspection must offer
        /// Enable, and running that action must restore protection.
        /// </summary>
        [Fact]
        public void EnableWhilePausedResumesTheStoredModeFromThePausedDashboard()
        {
            CoreRig rig = new CoreRig();
            rig.Disks.Plug(1, "AA11");
            CorePauseService service = new CorePauseService();
            ProtectionController controller = new ProtectionController(rig.Coordinator, rig.Intent, service);
            DashboardProtectionActionDispatcher actions = new DashboardProtectionActionDispatcher(controller);
            actions.Execute(DashboardActionKind.Enable);
            PauseProtectionCoordinator pause = new PauseProtectionCoordinator(rig.Gate,
                new DeviceControlAwareProtectionReleaseBackend(
                    new WindowsProtectionReleaseBackend(rig.PolicyGateway, rig.Inventory, rig.Disks, rig.Journal),
                    rig.Enforcer),
                service, rig.Intent, new CoreMaintenanceLog(), rig.Clock);

            DashboardViewModel paused = DashboardPresenter.CreateAfterPause(pause.Pause(null), controller.InspectCurrent(), false);
            ProtectionInspection later = controller.InspectCurrent();
            DashboardViewModel refreshed = DashboardPresenter.Create(later.Report, later.Mode);

            // Both views must carry the same paused title, whether built from the pause result or
            // from a later inspection.
            Assert.Equal("保护已暂停", paused.Title);
            Assert.Equal(DashboardActionKind.Enable, paused.ActionKind);
            Assert.Equal("保护已暂停", refreshed.Title);
            Assert.Equal(DashboardActionKind.Enable, refreshed.ActionKind);
            Assert.False(rig.Disks.ReadOnly(1));

            // Resetting the flag and the calls makes the checks below see only what the resume
            // did.
            service.Notified = false;
            rig.Enforcer.Calls.Clear();
            actions.Execute(paused.ActionKind);
            ProtectionInspection resumed = controller.InspectCurrent();

            Assert.Equal(OverallState.Protected, resumed.Report.State);
            Assert.Equal(DashboardActionKind.Pause, DashboardPresenter.Create(resumed.Report, resumed.Mode).ActionKind);
            Assert.True(rig.Disks.ReadOnly(1));
            Assert.Equal(1, rig.Official);
            Assert.Equal(1, rig.Compatibility);
            Assert.Equal(ProtectionIntent.Protect, rig.Intent.Intent);
            Assert.True(service.Notified);
            Assert.Contains("FreezeAll", rig.Enforcer.Calls);
        }

        /// <summary>
        /// A JSON document cut off after its first property name must come back from Recover as the
        /// corrupt-intent code in the first error.
        /// </summary>
        [Fact]
        public void CorruptIntentFileIsReportedAsCorruptNotAsAReadFailure()
        {
            CoreRig rig = new CoreRig();
            rig.Intent.Document = Encoding.UTF8.GetBytes("{\"SchemaVersion\":");

            DevicePolicyStatus status = rig.Coordinator.Recover();

            Assert.Equal("XZKS-INTENT-CORRUPT", status.Errors[0].Code);
        }
    }

    /// <summary>
    /// The drain lease is the service itself, the service always counts as running, and only
    /// NotifyIntentChanged leaves a trace.
    /// </summary>
    internal sealed class CorePauseService : IProtectionPauseServiceCoordinator, IProtectionPauseServiceLease
    {
        internal bool Notified;
        public IProtectionPauseServiceLease PauseAndDrain(string transactionId) { return this; }
        public bool ServiceWasRunning { get { return true; } }
        public void NotifyIntentChanged() { Notified = true; }
        public void RecheckStatus() { }
        public void Dispose() { }
    }

    /// <summary>
    /// Keeps appended pause records in order for the tests to inspect.
    /// </summary>
    internal sealed class CoreMaintenanceLog : IPauseMaintenanceLog
    {
        internal readonly List<PauseMaintenanceRecord> Records = new List<PauseMaintenanceRecord>();
        public void Append(PauseMaintenanceRecord record) { Records.Add(record); }
    }
}
