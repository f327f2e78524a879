/*
 * Read-only view of the service's installed, running, automatic-start and version-compatibility
 * state.
 */
namespace UsbReadOnlyGuard
{
    internal interface IServiceHealth
    {
        bool IsInstalled { get; }
        bool IsRunning { get; }
        bool IsAutomaticStart { get; }
        string ProductVersion { get; }
        bool IsVersionCompatible { get; }
    }
}
