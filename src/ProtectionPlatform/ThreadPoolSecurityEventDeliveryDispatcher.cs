/*
 * Queues each delivery action on the .NET thread pool. A false return tells the caller the work
 * was not queued, and a null action throws.
 */
using System;
using System.Threading;

namespace UsbReadOnlyGuard
{
    // Moves Security-log deliveries off the wevtapi callback thread.
    internal sealed class ThreadPoolSecurityEventDeliveryDispatcher : ISecurityEventDeliveryDispatcher
    {
        public bool Queue(Action action)
        {
            if (action == null) throw new ArgumentNullException("action");
            return ThreadPool.QueueUserWorkItem(delegate { action(); });
        }
    }
}
