namespace UsbReadOnlyGuard
{
    // The NT device path (\Device\HarddiskVolumeN) a drive root currently names.
    internal interface IUsbAuditVolumeDevicePathSource
    {
        bool TryGetDevicePath(string driveRoot, out string devicePath);
    }
}
