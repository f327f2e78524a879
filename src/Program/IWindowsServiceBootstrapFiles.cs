/*
 * Contract for inspecting a service executable at a normalized path.
 */
namespace UsbReadOnlyGuard
{
    internal interface IWindowsServiceBootstrapFiles
    {
        WindowsBootstrapFileObservation InspectExecutable(
            string normalizedExecutablePath,
            KnownServiceIdentity identity);
    }
}
