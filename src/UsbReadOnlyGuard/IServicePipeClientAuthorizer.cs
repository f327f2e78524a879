/*
 * Server-side check that the client connected to a named pipe is authorized.
 */
using System.IO.Pipes;

namespace UsbReadOnlyGuard
{
    internal interface IServicePipeClientAuthorizer
    {
        bool IsAuthorized(NamedPipeServerStream pipe);
    }
}
