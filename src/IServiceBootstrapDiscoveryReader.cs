/*
 * Reads the discovery record of one known service identity.
 */
namespace UsbReadOnlyGuard
{
    internal interface IServiceBootstrapDiscoveryReader
    {
        ServiceDiscoveryRecord ReadKnownService(KnownServiceIdentity identity);
    }
}
