/*
 * Contract that returns the list of disks classified as USB disks.
 */
using System.Collections.Generic;

namespace UsbReadOnlyGuard
{
    internal interface IUsbDiskInventory
    {
        IList<UsbDisk> GetUsbDisks();
    }
}
