/*
 * Contract that starts a named background thread running a callback and reports the outcome.
 */
using System.Threading;

namespace UsbReadOnlyGuard
{
    internal interface IServiceBackgroundThreadStarter
    {
        ServiceBackgroundThreadStartResult Start(ThreadStart callback, string name);
    }
}
