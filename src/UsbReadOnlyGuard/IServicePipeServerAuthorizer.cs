/*
 * Client-side check that the server end of a named pipe is authorized.
 */
using System.IO.Pipes;

namespace UsbReadOnlyGuard
{
    internal interface IServicePipeServerAuthorizer
    {
        bool IsAuthorized(NamedPipeClientStream pipe);
    }
}
