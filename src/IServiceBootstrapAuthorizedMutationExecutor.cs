namespace UsbReadOnlyGuard
{
    internal interface IServiceBootstrapAuthorizedMutationExecutor
    {
        void ExecuteStop(ServiceStopAuthorization authorization);
        void ExecuteTerminateExactProcess(ExactProcessTerminationAuthorization authorization);
        void ExecuteDeleteVerifiedLegacy(VerifiedLegacyDeletionAuthorization authorization);
        void ExecuteDeleteVerifiedService(VerifiedServiceDeletionAuthorization authorization);
        void ExecuteRemoveOwnedFiles(VerifiedOwnedFilesCapability capability);
    }
}
