/*
 * Exposes the text of the last failure reason for diagnostics.
 */
namespace UsbReadOnlyGuard
{
    internal interface IServicePipeServerIdentityProbeDiagnostics
    {
        string LastFailureReason { get; }
    }
}
