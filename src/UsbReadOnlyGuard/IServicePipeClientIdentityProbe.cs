/*
 * Server-side probes of a pipe client: its process id in try form, and authorization while
 * impersonating it.
 */
using System.IO.Pipes;

namespace UsbReadOnlyGuard
{
    internal interface IServicePipeClientIdentityProbe
    {
        bool TryGetClientProcessId(NamedPipeServerStream pipe, out uint processId);
        bool IsImpersonatedClientAuthorized(NamedPipeServerStream pipe);
    }
}
