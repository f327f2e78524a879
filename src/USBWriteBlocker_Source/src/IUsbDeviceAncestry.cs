/*
 * Contract that maps a device's PnP instance id to a USB connection state.
 */
namespace UsbReadOnlyGuard
{
    internal interface IUsbDeviceAncestry
    {
        UsbConnectionState Classify(string pnpInstanceId);
    }
}
