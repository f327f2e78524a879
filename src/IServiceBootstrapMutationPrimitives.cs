/*
 * Service bootstrap changes: four act on a discovery record (stop, end the exact process, delete a
 * legacy service or a current service); removing owned files takes a verified proof.
 */
namespace UsbReadOnlyGuard
{
    internal interface IServiceBootstrapMutationPrimitives
    {
        void StopFresh(ServiceDiscoveryRecord record);
        void TerminateExactProcessFresh(ServiceDiscoveryRecord record);
        void DeleteVerifiedLegacyFresh(ServiceDiscoveryRecord record);
        void DeleteVerifiedServiceFresh(ServiceDiscoveryRecord record);
        void RemoveOwnedFilesFresh(VerifiedOwnedFilesProof proof);
    }
}
