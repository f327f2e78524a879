/*
 * Repairs the service, publishing progress through the given callback, and returns a startup
 * result.
 */
using System;

namespace UsbReadOnlyGuard
{
    internal interface IStartupServiceRepairRunner
    {
        StartupResult RepairService(Action<StartupProgress> publishProgress);
    }
}
