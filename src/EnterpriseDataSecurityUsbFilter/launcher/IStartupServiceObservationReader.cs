/*
 * Reads startup service evidence for one known service identity.
 */
namespace UsbReadOnlyGuard
{
    internal interface IStartupServiceObservationReader
    {
        StartupServiceEvidence ReadStartupService(KnownServiceIdentity identity);
    }
}
