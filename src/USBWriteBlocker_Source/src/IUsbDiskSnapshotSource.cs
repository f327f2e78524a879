/*
 * Contract that captures one disk inventory snapshot for each call.
 */
namespace UsbReadOnlyGuard
{
    internal interface IUsbDiskSnapshotSource
    {
        DiskInventorySnapshot Capture();
    }
}
