using System;
using System.Collections.Generic;
using System.Threading;

namespace UsbReadOnlyGuard
{
    // Maps a Security event's object path (\Device\HarddiskVolumeN\... or X:\...) to the USB device that held the
    // volume: the newest trusted device snapshot taken at or before the event is searched through its drive roots, and
    // \Device\ paths through the device path of each mapping's own volume, never the one its letter names now.
    // The source takes snapshots only when an event is resolved, so when none at or before it holds the event's volume
    // (none taken yet, or one taken before a new stick arrived) the earliest one after it is tried.
    internal sealed class UsbAuditDeviceResolver : IUsbAuditDeviceResolver
    {
        internal const int MaximumSnapshots = 64;
        private readonly IUsbAuditDeviceSnapshotSource snapshots;
        private readonly IUsbAuditVolumeDevicePathSource devicePaths;

        internal UsbAuditDeviceResolver(IUsbAuditDeviceSnapshotSource snapshots)
            : this(snapshots, new WindowsUsbAuditVolumeDevicePathSource())
        {
        }

        internal UsbAuditDeviceResolver(
            IUsbAuditDeviceSnapshotSource snapshots,
            IUsbAuditVolumeDevicePathSource devicePaths)
        {
            if (snapshots == null) throw new ArgumentNullException("snapshots");
            if (devicePaths == null) throw new ArgumentNullException("devicePaths");
            this.snapshots = snapshots;
            this.devicePaths = devicePaths;
        }

        public UsbAuditDeviceResolution Resolve(string objectPath, DateTime eventUtc)
        {
            if (string.IsNullOrWhiteSpace(objectPath))
            {
                return UsbAuditDeviceResolution.Unconfirmed(
                    "USB-AUDIT-DEVICE-PATH-MISSING", "审核事件没有可映射到设备的对象路径。");
            }
            if (eventUtc.Kind != DateTimeKind.Utc || eventUtc.Ticks <= 0)
            {
                return UsbAuditDeviceResolution.Unconfirmed(
                    "USB-AUDIT-DEVICE-TIME-INVALID", "审核事件时间无效，无法匹配设备快照。");
            }
            UsbAuditDeviceMappingSnapshot[] candidates;
            try
            {
                candidates = SelectSnapshots(snapshots.ReadHistory(MaximumSnapshots), eventUtc);
            }
            catch (Exception exception)
            {
                if (IsFatal(exception)) throw;
                return UsbAuditDeviceResolution.Unconfirmed(
                    "USB-AUDIT-DEVICE-SNAPSHOT-UNAVAILABLE", "无法读取 USB 设备快照，事件未归属到设备。");
            }
            if (candidates[0] == null && candidates[1] == null)
            {
                return UsbAuditDeviceResolution.Unconfirmed(
                    "USB-AUDIT-DEVICE-SNAPSHOT-MISSING", "没有可信的 USB 设备快照。");
            }
            foreach (UsbAuditDeviceMappingSnapshot snapshot in candidates)
            {
                if (snapshot == null) continue;
                foreach (UsbAuditDeviceMapping mapping in snapshot.Mappings)
                {
                    if (mapping.BusType != UsbAuditDeviceBusType.Usb) continue;
                    if (IsUnder(objectPath, mapping.DriveRoot.Substring(0, 2)) || IsUnderDevicePath(objectPath, mapping.VolumeGuid))
                    {
                        return UsbAuditDeviceResolution.Confirmed(mapping, snapshot.CapturedUtc, mapping.DisplayName);
                    }
                }
            }
            return UsbAuditDeviceResolution.Unconfirmed(
                "USB-AUDIT-DEVICE-NOT-USB", "事件对象不在已确认的 USB 存储卷上。");
        }

        internal static bool IsFatal(Exception exception)
        {
            return exception is OutOfMemoryException ||
                exception is StackOverflowException ||
                exception is AccessViolationException ||
                exception is ThreadAbortException;
        }

        // The newest trusted snapshot at or before the event, then the earliest after it; either may be null.
        private static UsbAuditDeviceMappingSnapshot[] SelectSnapshots(
            IList<UsbAuditDeviceMappingSnapshot> history,
            DateTime eventUtc)
        {
            if (history == null) throw new InvalidOperationException("USB audit snapshot history was not returned.");
            UsbAuditDeviceMappingSnapshot newest = null, earliestAfter = null;
            foreach (UsbAuditDeviceMappingSnapshot candidate in history)
            {
                if (candidate == null || !candidate.Trusted || !candidate.HasValidState())
                {
                    continue;
                }
                if (candidate.CapturedUtc > eventUtc)
                {
                    if (earliestAfter == null || candidate.CapturedUtc < earliestAfter.CapturedUtc) earliestAfter = candidate;
                }
                else if (newest == null || candidate.CapturedUtc > newest.CapturedUtc) newest = candidate;
            }
            return new[] { newest, earliestAfter };
        }

        private bool IsUnderDevicePath(string objectPath, string volumeGuid)
        {
            if (!objectPath.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase)) return false;
            string devicePath;
            try
            {
                if (!devicePaths.TryGetDevicePath(volumeGuid, out devicePath) || string.IsNullOrEmpty(devicePath))
                {
                    return false;
                }
            }
            catch (Exception exception)
            {
                if (IsFatal(exception)) throw;
                return false;
            }
            return IsUnder(objectPath, devicePath.TrimEnd('\\'));
        }

        // True for the prefix itself or a path below it (a following separator), never for HarddiskVolume1 vs HarddiskVolume10.
        private static bool IsUnder(string path, string prefix)
        {
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
            return path.Length == prefix.Length || path[prefix.Length] == '\\';
        }
    }
}
