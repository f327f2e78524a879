/*
 * Contract for attributing an audited object path, at a UTC time, to a USB device.
 */
using System;

namespace UsbReadOnlyGuard
{
    internal interface IUsbAuditDeviceResolver
    {
        UsbAuditDeviceResolution Resolve(string objectPath, DateTime eventUtc);
    }
}
