using System.Collections.Generic;

namespace UsbReadOnlyGuard
{
    internal interface IUsbAuditDeviceSnapshotSource
    {
        // Newest first, at most maximumSnapshots entries.
        IList<UsbAuditDeviceMappingSnapshot> ReadHistory(int maximumSnapshots);
    }
}
