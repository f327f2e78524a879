/*
 * Connects the device-approval UI to the state store, the device policy controller and an approval
 * coordinator. Inspect reads the approval state and the policy snapshot together. Confirm checks
 * that the same approval session is still pending, matches the allow-list of online devices to the
 * user's selection, and asks the coordinator to complete approval against the resulting
 * configuration version. AdaptiveDeviceApprovalCoordinator sends each call to either the remote or
 * the local coordinator, choosing again on every call.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace UsbReadOnlyGuard;

internal sealed class DeviceApprovalUiSnapshot
{
    internal DeviceApprovalUiSnapshot(DeviceApprovalState state, DevicePolicyManagementSnapshot policy)
    {
        State = state;
        Policy = policy;
    }
    internal DeviceApprovalState State { get; private set; }
    internal DevicePolicyManagementSnapshot Policy { get; private set; }
    /// <summary>
    /// Evaluated against the State held by this snapshot, not the current store contents.
    /// </summary>
    internal bool RequiresConfirmation
    {
        get
        {
            return State.Phase == DeviceApprovalPhase.FreezePendingApproval;
        }
    }
}

internal sealed class DeviceApprovalUiController
{
    private readonly IDeviceApprovalStateStore stateStore;
    private readonly DevicePolicyManagementController policies;
    private readonly IDeviceApprovalCoordinator approvals;

    internal DeviceApprovalUiController(
        IDeviceApprovalStateStore stateStore,
        DevicePolicyManagementController policies,
        IDeviceApprovalCoordinator approvals)
    {
        if (stateStore == null) throw new ArgumentNullException("stateStore");
        if (policies == null) throw new ArgumentNullException("policies");
        if (approvals == null) throw new ArgumentNullException("approvals");
        this.stateStore = stateStore;
        this.policies = policies;
        this.approvals = approvals;
    }

    internal DeviceApprovalUiSnapshot Inspect()
    {
        return new DeviceApprovalUiSnapshot(
            stateStore.LoadOrCreate(),
            policies.Inspect());
    }

    internal DevicePolicyManagementSnapshot Confirm(
        DeviceApprovalUiSnapshot expected,
        ISet<string> writableOnlineDeviceKeys)
    {
        if (expected == null) throw new ArgumentNullException("expected");
        if (writableOnlineDeviceKeys == null) throw new ArgumentNullException("writableOnlineDeviceKeys");

        DeviceApprovalState currentState = stateStore.LoadOrCreate();
        // The approval token identifies the session. A changed phase or a different token,
        // compared ordinally, means the screen is stale, and the method throws before any policy
        // is changed.
        if (
            currentState.Phase != DeviceApprovalPhase.FreezePendingApproval
            || !string.Equals(
                currentState.ApprovalToken,
                expected.State.ApprovalToken,
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "设备确认会话已经变化，请刷新后重新确认。所有 USB 仍保持只读。");
        }

        // Reinspect the policy snapshot immediately before applying the selection,
        // so the changes are based on the current list rather than a screen copy.
        DevicePolicyManagementSnapshot current = policies.Inspect();
        // Rows marked offline or without a key are left alone, so offline allowed devices stay
        // allowed. Each change returns a new snapshot whose version is passed to the next change.
        // Example: online keys A (permanent) and B (not) with selection {B} remove A and add B, in
        // row order.
        foreach (DeviceAccessRow row in current.Devices)
        {
            if (
                !string.Equals(row.ActualStatus, "离线", StringComparison.Ordinal)
                && !string.IsNullOrEmpty(row.DeviceKey))
            {
                bool selected = writableOnlineDeviceKeys.Contains(row.DeviceKey);
                if (selected != row.IsPermanent)
                {
                    current = selected
                        ? policies.AddAllowedDevice(row.DeviceKey, current.ConfigurationVersion)
                        : policies.RemoveAllowedDevice(row.DeviceKey, current.ConfigurationVersion);
                }
            }
        }

        // The version passed on is the one after the last change, or the inspected version if
        // nothing changed.
        DevicePolicyStatus status = approvals.CompleteApproval(
            currentState.ApprovalToken,
            current.ConfigurationVersion);
        if (status == null)
        {
            throw new InvalidOperationException(
                "服务没有返回设备确认结果；所有 USB 仍保持只读。");
        }
        // The result is read again after completion instead of reusing the last change's snapshot.
        return policies.Inspect();
    }
}

internal sealed class AdaptiveDeviceApprovalCoordinator
    : IDeviceApprovalCoordinator
{
    private readonly IDeviceApprovalCoordinator local;
    private readonly IDeviceApprovalCoordinator remote;
    private readonly IWindowsServiceManager services;
    private readonly string productVersion;

    internal AdaptiveDeviceApprovalCoordinator(
        IDeviceApprovalCoordinator local,
        IDeviceApprovalCoordinator remote,
        IWindowsServiceManager services,
        string productVersion)
    {
        this.local = local;
        this.remote = remote;
        this.services = services;
        this.productVersion = productVersion;
    }

    /// <summary>
    /// The service is inspected on each call, so this call and a later CompleteApproval can reach
    /// different coordinators if the service status changes in between.
    /// </summary>
    public DeviceApprovalState InspectApprovalState()
    {
        return Select().InspectApprovalState();
    }

    public DevicePolicyStatus CompleteApproval(
        string approvalToken,
        long expectedConfigurationVersion)
    {
        return Select().CompleteApproval(
            approvalToken,
            expectedConfigurationVersion);
    }

    private IDeviceApprovalCoordinator Select()
    {
        // Prefer the service only when it is installed, running, owned, not
        // awaiting recovery and of the same version; otherwise use the local
        // implementation.
        ServiceLifecycleStatus status = services.Inspect();
        // A null status selects local, and the version must match exactly under ordinal
        // comparison.
        if (
            status != null
            && status.Installed
            && status.Running
            && status.Owned
            && !status.RecoveryRequired
            && string.Equals(
                status.InstalledVersion,
                productVersion,
                StringComparison.Ordinal))
        {
            return remote;
        }
        return local;
    }
}
