/*
 * Wraps another protection-release backend and adds one step: capturing the original state also
 * rolls back any Defender Device Control settings the product owns. Every other call goes straight
 * to the inner backend with the same arguments and returns its result unchanged.
 */
using System;

namespace UsbReadOnlyGuard;

internal sealed class DeviceControlAwareProtectionReleaseBackend : IProtectionReleaseBackend
{
    private readonly IProtectionReleaseBackend inner;
    private readonly IDeviceControlEnforcer deviceControl;

    internal DeviceControlAwareProtectionReleaseBackend(
        IProtectionReleaseBackend inner,
        IDeviceControlEnforcer deviceControl)
    {
        // Both collaborators are required, so a null fails at construction instead of on first
        // use.
        if (inner == null) throw new ArgumentNullException(nameof(inner));
        if (deviceControl == null) throw new ArgumentNullException(nameof(deviceControl));
        this.inner = inner;
        this.deviceControl = deviceControl;
    }

    public ProtectionReleaseSnapshot CaptureOriginalState(
        string transactionId,
        DateTime capturedUtc)
    {
        // The inner snapshot is taken first and the owned Defender settings are restored
        // afterwards, so the snapshot reflects the state before that rollback. If the restore
        // throws, the inner capture has already run but no snapshot is returned to the caller.
        ProtectionReleaseSnapshot snapshot = inner.CaptureOriginalState(
            transactionId, capturedUtc);
        deviceControl.RestoreOwnedSettings();
        return snapshot;
    }

    public ProtectionMutationResult SetWriteProtection(
        PolicyKind policy,
        RegistryDwordSnapshot expectedCurrent,
        bool enabled)
    {
        return inner.SetWriteProtection(policy, expectedCurrent, enabled);
    }

    public RegistryDwordSnapshot ReadWriteProtection(PolicyKind policy)
    {
        return inner.ReadWriteProtection(policy);
    }

    public void ValidateCurrentDiskSet(ProtectionReleaseSnapshot snapshot)
    {
        inner.ValidateCurrentDiskSet(snapshot);
    }

    public ProtectionMutationResult SetDiskReadOnly(
        DiskReadOnlySnapshot disk,
        bool expectedCurrentReadOnly,
        bool readOnly)
    {
        return inner.SetDiskReadOnly(disk, expectedCurrentReadOnly, readOnly);
    }

    public bool IsDiskReadOnly(DiskReadOnlySnapshot disk)
    {
        return inner.IsDiskReadOnly(disk);
    }

    public RestoreOutcome RestorePolicyIfUnchanged(
        PolicyKind policy,
        RegistryDwordSnapshot original,
        bool expectedCurrentEnabled)
    {
        return inner.RestorePolicyIfUnchanged(policy, original, expectedCurrentEnabled);
    }

    public RestoreOutcome RestoreDiskIfUnchanged(
        DiskReadOnlySnapshot original,
        bool expectedCurrentReadOnly)
    {
        return inner.RestoreDiskIfUnchanged(original, expectedCurrentReadOnly);
    }
}
