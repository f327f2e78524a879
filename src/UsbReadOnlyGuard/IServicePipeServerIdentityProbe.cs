/*
 * Try-pattern contract that reads a ServicePipeServerIdentity from a client named pipe.
 */
using System.IO.Pipes;

namespace UsbReadOnlyGuard
{
    internal interface IServicePipeServerIdentityProbe
    {
        bool TryCapture(NamedPipeClientStream pipe, out ServicePipeServerIdentity identity);
    }
}
