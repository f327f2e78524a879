namespace UsbReadOnlyGuard
{
    internal interface IServiceOwnedFilesProofReader
    {
        VerifiedOwnedFilesProof ReadOwnedFilesProof(string serviceName);
    }
}
