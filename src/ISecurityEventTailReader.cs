using System;

namespace UsbReadOnlyGuard
{
    internal interface ISecurityEventTailReader : IDisposable
    {
        // Null when the query has no (further) event.
        ISecurityEventRecord ReadEvent();
    }
}
