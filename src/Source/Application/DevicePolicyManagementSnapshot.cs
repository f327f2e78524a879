/*
 * Plain data holders for a device-access view: DevicePolicyManagementSnapshot carries the
 * protection mode, configuration version, service and recovery flags and a message, plus one
 * DeviceAccessRow per device with display text and whether its access is permanent or changeable.
 */
using System.Collections.Generic;
using System.Management;

namespace UsbReadOnlyGuard
{
    // Explicit three-mode USB configuration application layer.
    internal sealed class DeviceAccessRow
    {
        internal string DeviceKey { get; set; }
        internal string Device { get; set; }
        internal string Drives { get; set; }
        internal string Capacity { get; set; }
        internal string DesiredAccess { get; set; }
        internal string ActualStatus { get; set; }
        internal string ActionText { get; set; }
        internal bool IsPermanent { get; set; }
        internal bool CanChange { get; set; }
    }

    internal sealed class DevicePolicyManagementSnapshot
    {
        internal DevicePolicyManagementSnapshot()
        {
            // Starts with an empty list so callers can add rows without a null check.
            Devices = new List<DeviceAccessRow>();
        }

        internal ProtectionMode Mode { get; set; }
        internal string ModeText { get; set; }
        internal long ConfigurationVersion { get; set; }
        internal IList<DeviceAccessRow> Devices { get; set; }
        internal bool ServiceReady { get; set; }
        internal bool RecoveryRequired { get; set; }
        internal string Message { get; set; }
    }
}
