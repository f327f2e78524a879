using System;

namespace UsbReadOnlyGuard
{
    internal interface ISecurityEventWatcherCallbackDrain
    {
        // True when called from this watcher's own callback: the continuation then runs once every callback owner has exited.
        bool TryDeferCleanupUntilCallbackOwnersExit(Action continuation);
    }
}
