namespace UsbReadOnlyGuard
{
    // The NT device path (\Device\HarddiskVolumeN) of a volume (\\?\Volume{...}\) while it is present.
    internal interface IUsbAuditVolumeDevicePathSource
    {
        bool TryGetDevicePath(string volumeGuid, out string devicePath);
    }
}
