/*
 * IDeviceArrivalFailSafe that does nothing, shared through Instance; ApplyBeforeReconcile ignores
 * its arguments and returns null.
 */
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;

namespace UsbReadOnlyGuard;

internal sealed class NullDeviceArrivalFailSafe : IDeviceArrivalFailSafe
{
    internal static readonly NullDeviceArrivalFailSafe Instance
        = new NullDeviceArrivalFailSafe();
    public ReconciliationResult ApplyBeforeReconcile(
        DevicePolicyConfiguration configuration,
        IList<UsbDisk> disks)
    {
        return null;
    }
}
