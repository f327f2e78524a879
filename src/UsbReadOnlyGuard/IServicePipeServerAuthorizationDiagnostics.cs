/*
 * Exposes the reason the last pipe server authorization check failed.
 */
namespace UsbReadOnlyGuard
{
    internal interface IServicePipeServerAuthorizationDiagnostics
    {
        string LastFailureReason { get; }
    }
}
