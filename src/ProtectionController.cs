/*
 * Connects user actions and startup to the protection coordinator and the stored intent.
 * ProtectionController turns enable, disable, verify and recover requests into coordinator calls.
 * It maps each returned DevicePolicyStatus into a ProtectionReport with one overall state, a
 * title, a detail line and three evidence values. ProtectionInspection pairs such a report with
 * the session mode. ProtectionIntentStartupCoordinator loads the saved intent, runs the matching
 * startup routine, checks that a successful result names the same intent, and completes the
 * startup receipt only on success.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Pairs a session mode with its report; the report is required and neither value changes after
    /// construction.
    /// </summary>
    internal sealed class ProtectionInspection
    {
        internal ProtectionInspection(ProtectionSessionMode mode, ProtectionReport report)
        {
            if (report == null) throw new ArgumentNullException("report");
            Mode = mode;
            Report = report;
        }

        public ProtectionSessionMode Mode { get; private set; }
        public ProtectionReport Report { get; private set; }
    }

    // Keeps UI interaction thin: it selects a mode and forwards evidence collection
    // to the coordinator, then maps the resulting status into a report.
    internal sealed class ProtectionController
    {
        private readonly IProtectionModeCoordinator coordinator;
        private readonly IProtectionIntentStore intents;
        private readonly IProtectionPauseServiceCoordinator service;

        internal ProtectionController(
            IProtectionModeCoordinator coordinator,
            IProtectionIntentStore intents,
            IProtectionPauseServiceCoordinator service)
        {
            if (coordinator == null) throw new ArgumentNullException("coordinator");
            if (intents == null) throw new ArgumentNullException("intents");
            if (service == null) throw new ArgumentNullException("service");
            this.coordinator = coordinator;
            this.intents = intents;
            this.service = service;
        }

        /// <summary>
        /// Inspects first so that the switch can pass the configuration version it just observed.
        /// </summary>
        internal ProtectionReport Enable()
        {
            DevicePolicyStatus snapshot = coordinator.Inspect();
            // The paused state is recognised only by this error code in the inspection.
            if (HasError(snapshot.Errors, "XZKS-INTENT-PAUSED"))
            {
                // While paused, Enable is the user's explicit resume: the Protect intent is saved and a
                // running service told under a pause lease, as the pause does; recovery re-applies the stored mode.
                using (IProtectionPauseServiceLease lease = service.PauseAndDrain(Guid.NewGuid().ToString("D")))
                {
                    intents.Save(ProtectionIntent.Protect);
                    lease.NotifyIntentChanged();
                }
                // Runs after the using block, so the service lease is already released when
                // recovery starts; an exception from the drain or the save propagates without any
                // recovery.
                return Recover();
            }
            return Map(coordinator.SwitchMode(ProtectionMode.AllReadOnly, snapshot.ConfigurationVersion));
        }

        /// <summary>
        /// Same pattern as Enable without the pause check: switches to Off against the
        /// just-inspected configuration version.
        /// </summary>
        internal ProtectionReport Disable()
        {
            DevicePolicyStatus snapshot = coordinator.Inspect();
            return Map(coordinator.SwitchMode(ProtectionMode.Off, snapshot.ConfigurationVersion));
        }

        /// <summary>
        /// Verify and InspectOff both map a fresh inspection without changing anything.
        /// </summary>
        internal ProtectionReport Verify()
        {
            return Map(coordinator.Inspect());
        }

        internal ProtectionReport InspectOff()
        {
            return Map(coordinator.Inspect());
        }

        internal long CurrentConfigurationVersion()
        {
            return coordinator.Inspect().ConfigurationVersion;
        }

        /// <summary>
        /// Uses the same mode rule as Map: a required recovery wins over Off, and any other mode
        /// counts as Protecting.
        /// </summary>
        internal ProtectionInspection InspectCurrent()
        {
            DevicePolicyStatus snapshot = coordinator.Inspect();
            ProtectionSessionMode mode = snapshot.RecoveryRequired
                ? ProtectionSessionMode.Recovery
                : snapshot.Mode == ProtectionMode.Off
                    ? ProtectionSessionMode.Off
                    : ProtectionSessionMode.Protecting;
            return new ProtectionInspection(mode, Map(snapshot));
        }

        internal ProtectionReport Recover()
        {
            return Map(coordinator.Recover());
        }

        /// <summary>
        /// Each device contributes one detailed row; a missing device snapshot gives a placeholder
        /// model, no drive letters and size 0.
        /// </summary>
        private static ProtectionReport Map(DevicePolicyStatus status)
        {
            List<DiskProtectionResult> detailedDisks = new List<DiskProtectionResult>();
            // Starts true, so an empty device list counts as all verified; noDevices is tracked
            // separately for that case.
            bool everyDeviceVerified = true;
            foreach (DeviceRuleResult result in status.Devices)
            {
                DeviceDisplaySnapshot device = result.Device;
                string model = device == null ? "未知 USB 存储设备" : device.Model;
                string driveLetters = device == null
                    ? string.Empty
                    : string.Join(", ", new List<string>(device.DriveLetters).ToArray());
                string outcomeDescription = result.Error == null ? null : ChineseProtectionText.DetailFor(result.Error);
                detailedDisks.Add(new DiskProtectionResult(
                    model,
                    driveLetters,
                    device == null ? 0L : device.Size,
                    result.Verified,
                    outcomeDescription,
                    result.Error));
                everyDeviceVerified = everyDeviceVerified && result.Verified;
            }
            bool noDevices = detailedDisks.Count == 0;
            bool operationBusy = HasError(status.Errors, "USB-OPERATION-BUSY");
            bool recoveryPending = HasError(status.Errors, "USB-RECOVERY-PENDING");
            bool officialPolicyOptional = HasError(status.Errors, "USB-POLICY-OPTIONAL")
                || HasError(status.Errors, "USB-POLICY-OPTIONAL-CONFLICT");
            // Checks run in priority order and the first match wins. Example: AllReadOnly with
            // official evidence Passed and compatibility Failed gives AttentionRequired, but with
            // official NotApplicable it gives Failed. AllReadOnly with official NotApplicable, no
            // devices and no errors also gives AttentionRequired. Off reports Unprotected even
            // when devices are unverified.
            OverallState overall;
            if (operationBusy) overall = OverallState.Busy;
            else if (recoveryPending) overall = OverallState.AttentionRequired;
            else if (status.RecoveryRequired) overall = OverallState.Failed;
            else if (status.Mode == ProtectionMode.Off) overall = OverallState.Unprotected;
            else if (status.Mode == ProtectionMode.AllReadOnly && status.OfficialPolicyEvidence == VerificationEvidence.Failed) overall = OverallState.Failed;
            else if (status.Mode == ProtectionMode.AllReadOnly && status.CompatibilityPolicyEvidence == VerificationEvidence.Failed)
                overall = status.OfficialPolicyEvidence == VerificationEvidence.NotApplicable ? OverallState.Failed : OverallState.AttentionRequired;
            else if (officialPolicyOptional) overall = OverallState.AttentionRequired;
            else if (!everyDeviceVerified) overall = OverallState.AttentionRequired;
            else if (status.Mode == ProtectionMode.AllReadOnly && status.OfficialPolicyEvidence == VerificationEvidence.NotApplicable && noDevices) overall = OverallState.AttentionRequired;
            else overall = OverallState.Protected;

            ProtectionSessionMode mode = status.RecoveryRequired
                ? ProtectionSessionMode.Recovery
                : status.Mode == ProtectionMode.Off
                    ? ProtectionSessionMode.Off
                    : ProtectionSessionMode.Protecting;
            string title = ChineseProtectionText.TitleFor(overall, mode, status.Errors);
            string detail;
            // Only the first error feeds the detail line; all errors still go into the report.
            if (status.Errors.Count > 0) detail = ChineseProtectionText.DetailFor(status.Errors[0]);
            else if (overall == OverallState.Unprotected) detail = "保护未开启，USB 存储设备当前可以写入。";
            else if (overall == OverallState.Protected) detail = "已根据当前系统状态完成只读保护验证。";
            else detail = "当前保护尚未完全验证，请查看诊断详情。";
            // When recovery is required, all three evidence values become Unknown. Otherwise
            // device evidence is NotApplicable with no devices, and Passed only if every device
            // verified.
            VerificationEvidence deviceEvidence = status.RecoveryRequired
                ? VerificationEvidence.Unknown
                : noDevices ? VerificationEvidence.NotApplicable : everyDeviceVerified ? VerificationEvidence.Passed : VerificationEvidence.Failed;
            VerificationEvidence officialEvidence = status.RecoveryRequired ? VerificationEvidence.Unknown : status.OfficialPolicyEvidence;
            VerificationEvidence compatibilityEvidence = status.RecoveryRequired ? VerificationEvidence.Unknown : status.CompatibilityPolicyEvidence;
            return new ProtectionReport(overall, title, detail, detailedDisks, status.Errors,
                officialEvidence, compatibilityEvidence, deviceEvidence);
        }

        /// <summary>
        /// Exact ordinal match on the code; an empty list returns false.
        /// </summary>
        private static bool HasError(IList<ProtectionError> errors, string code)
        {
            foreach (ProtectionError error in errors)
            {
                if (string.Equals(error.Code, code, StringComparison.Ordinal)) return true;
            }
            return false;
        }
    }

    // The loaded protection intent selects which startup repair runs; Fresh takes the
    // protection route and is saved as Protect only after that run succeeds.
    internal sealed class ProtectionIntentStartupCoordinator : IStartupSelfHealingRunner
    {
        private readonly IProtectionIntentStore intents;
        private readonly IStartupSelfHealingRunner protection;
        private readonly IStartupServiceRepairRunner serviceRepair;
        private readonly ISuccessfulStartupReceipt receipt;

        internal ProtectionIntentStartupCoordinator(
            IProtectionIntentStore intents,
            IStartupSelfHealingRunner protection,
            IStartupServiceRepairRunner serviceRepair,
            ISuccessfulStartupReceipt receipt)
        {
            if (intents == null) throw new ArgumentNullException("intents");
            if (protection == null) throw new ArgumentNullException("protection");
            if (serviceRepair == null) throw new ArgumentNullException("serviceRepair");
            if (receipt == null) throw new ArgumentNullException("receipt");
            this.intents = intents;
            this.protection = protection;
            this.serviceRepair = serviceRepair;
            this.receipt = receipt;
        }

        /// <summary>
        /// A null intent record or any intent outside the four handled values stops startup with an
        /// exception instead of choosing a route.
        /// </summary>
        public StartupResult Run(Action<StartupProgress> publishProgress)
        {
            ProtectionIntentState state = intents.Load();
            if (state == null) throw UnknownIntent();

            StartupResult result;
            ProtectionIntent expectedIntent;
            bool restoreCompletedInSession = false;
            switch (state.Intent)
            {
                case ProtectionIntent.Fresh:
                    expectedIntent = ProtectionIntent.Protect;
                    result = protection.Run(publishProgress);
                    // Only Fresh sets this flag, and only for a successful protection run; the
                    // Protect save below depends on it.
                    if (result != null && result.Succeeded) restoreCompletedInSession = true;
                    break;
                case ProtectionIntent.Protect:
                    expectedIntent = ProtectionIntent.Protect;
                    result = protection.Run(publishProgress);
                    break;
                case ProtectionIntent.Paused:
                    expectedIntent = ProtectionIntent.Paused;
                    result = serviceRepair.RepairService(publishProgress);
                    break;
                case ProtectionIntent.FullRestoreCompleted:
                    expectedIntent = ProtectionIntent.FullRestoreCompleted;
                    // A completed full restore runs nothing and returns a ready result carrying
                    // the same intent.
                    result = StartupResult.RestoreCompleted();
                    break;
                default:
                    throw UnknownIntent();
            }

            if (result == null) throw new InvalidDataException("TALRANO-STARTUP-RESULT：启动协调器未返回结果。");
            // The intent check applies to successful results only; a failed result is returned as
            // is, with no intent saved and no receipt.
            if (result.Succeeded && (!result.Intent.HasValue || result.Intent.Value != expectedIntent))
                throw new InvalidDataException("TALRANO-STARTUP-INTENT-MISMATCH: The successful startup result did not match the loaded protection intent route.");

            if (result.Succeeded)
            {
                if (restoreCompletedInSession)
                {
                    // Saved before the receipt, so a save that throws leaves the receipt
                    // uncompleted.
                    intents.Save(ProtectionIntent.Protect);
                }
                receipt.CompleteSuccessfulStartup();
            }
            return result;
        }

        private static InvalidDataException UnknownIntent()
        {
            return new InvalidDataException("TALRANO-INTENT-UNKNOWN：检测到未知保护意图，已停止启动且未猜测保护状态。");
        }
    }
}
