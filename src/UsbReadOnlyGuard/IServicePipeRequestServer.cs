/*
 * Contract that serves a single pipe request and observes the cancellation token.
 */
using System.Threading;

namespace UsbReadOnlyGuard
{
    internal interface IServicePipeRequestServer
    {
        void ServeOne(CancellationToken cancellationToken);
    }
}
