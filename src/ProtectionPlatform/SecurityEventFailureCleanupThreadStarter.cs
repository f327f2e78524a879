using System;
using System.Threading;

namespace UsbReadOnlyGuard
{
    // Last resort for a failed watcher epoch's cleanup when the thread pool refuses the work.
    internal sealed class SecurityEventFailureCleanupThreadStarter : ISecurityEventFailureCleanupThreadStarter
    {
        public bool TryStart(Action action)
        {
            if (action == null) throw new ArgumentNullException("action");
            Thread thread = new Thread(delegate() { action(); });
            thread.IsBackground = true;
            thread.Name = "TALRANO_TalveDex_USBRO_SecurityEventCleanup";
            try
            {
                thread.Start();
            }
            catch (OutOfMemoryException)
            {
                // Thread.Start reports "no memory for a new thread" this way.
                return false;
            }
            return true;
        }
    }
}
