/*
 * Contract for sending one request to the service, bounded by a timeout and a cancellation token.
 */
using System;
using System.Threading;

namespace UsbReadOnlyGuard
{
    internal interface IServiceCommandClient
    {
        ServiceCommandResponse Send(ServiceCommandRequest request, TimeSpan timeout, CancellationToken cancellationToken);
    }
}
