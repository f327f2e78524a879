using System.IO.Pipes;

namespace UsbReadOnlyGuard
{
    internal interface IServicePipeServerFactory
    {
        NamedPipeServerStream Create();
    }
}
