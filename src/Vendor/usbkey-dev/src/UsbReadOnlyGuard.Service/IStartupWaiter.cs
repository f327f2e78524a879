/*
 * Blocks the caller for a duration; the stop coordinator calls it between service-status polls.
 */
using System;

namespace UsbReadOnlyGuard
{
    internal interface IStartupWaiter
    {
        void Wait(TimeSpan duration);
    }
}
