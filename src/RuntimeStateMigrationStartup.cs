/*
 * Builds the production migration dependencies for the GUI and runs one migration, returning the
 * coordinator's result.
 */
using System.Windows.Forms;

namespace UsbReadOnlyGuard
{
    internal static class RuntimeStateMigrationStartup
    {
        internal static RuntimeStateMigrationResult RunGui(string commonApplicationData)
        {
            string legacyRoot =
                RuntimeStatePaths.GetLegacyRoot(commonApplicationData);
            string currentRoot =
                RuntimeStatePaths.GetCurrentRoot(commonApplicationData);
            // The backend and the coordinator share one proof authority instance, and the
            // writer-quiescence component and the coordinator share one quiescence authority, so
            // each pair works on the same object.
            LegacyStateProofAuthority proofAuthority =
                new LegacyStateProofAuthority();
            RuntimeStateQuiescenceAuthority quiescenceAuthority =
                new RuntimeStateQuiescenceAuthority();
            FileSystemRuntimeStateMigrationBackend backend =
                new FileSystemRuntimeStateMigrationBackend(
                    legacyRoot,
                    currentRoot,
                    proofAuthority);
            // The backend is passed to the coordinator directly and also to the license-bound
            // authorization; both roots come from the same common application data folder.
            return new RuntimeStateMigrationCoordinator(
                backend,
                new RuntimeStateDocumentValidator(),
                new NamedMutexProtectionOperationGate(),
                new WindowsRuntimeStateWriterQuiescence(quiescenceAuthority),
                quiescenceAuthority,
                new LicenseBoundRuntimeStateMigrationAuthorization(
                    new SystemClock(),
                    backend),
                LegacyStateSecurityPreparer.CreateProduction(),
                WindowsRuntimeStateKnownServiceStopCoordinator.CreateProduction(
                    commonApplicationData, Application.ExecutablePath),
                proofAuthority,
                legacyRoot,
                currentRoot).Migrate();
        }
    }
}
