/*
 * Checks a fresh record before each of two actions. Termination is delegated to the bootstrap
 * primitives' exact-process terminate, which adds its own handle and image checks. Restart goes
 * through a ServiceController that re-reads the service and requires the same name and a Stopped
 * status immediately before Start. A missing or mismatched record is rejected with
 * SecurityException.
 */
using System;
using System.Security;
using System.ServiceProcess;

namespace UsbReadOnlyGuard
{
    // The two SCM mutations the migration's rollback-bound session needs on a
    // freshly re-read, already classified service record.
    internal sealed class WindowsRuntimeStateMigrationServicePrimitives : IRuntimeStateMigrationServicePrimitives
    {
        private readonly IServiceBootstrapMutationPrimitives bootstrap;

        internal WindowsRuntimeStateMigrationServicePrimitives(IServiceBootstrapMutationPrimitives bootstrap)
        {
            if (bootstrap == null)
            {
                throw new ArgumentNullException("bootstrap");
            }
            this.bootstrap = bootstrap;
        }

        public void TerminateRuntimeStateMigrationFresh(ServiceDiscoveryRecord freshRecord)
        {
            // Requires a present record with a positive process id; a Stopped state is refused
            // further on by TerminateExactProcessFresh.
            if (freshRecord == null || !freshRecord.Exists || freshRecord.ProcessId <= 0)
            {
                throw new SecurityException("A running service record is required for termination.");
            }
            bootstrap.TerminateExactProcessFresh(freshRecord);
        }

        public void StartRuntimeStateMigrationFresh(ServiceDiscoveryRecord freshRecord)
        {
            if (freshRecord == null || !freshRecord.Exists ||
                freshRecord.State != ServiceDiscoveryState.Stopped || freshRecord.ProcessId != 0)
            {
                throw new SecurityException("A stopped service record is required for restart.");
            }
            using (ServiceController controller = new ServiceController(freshRecord.ServiceName))
            {
                // Refresh reloads the status from the SCM, so a service that started or was
                // replaced after the record was read is refused rather than started again.
                controller.Refresh();
                if (!string.Equals(controller.ServiceName, freshRecord.ServiceName, StringComparison.OrdinalIgnoreCase) ||
                    controller.Status != ServiceControllerStatus.Stopped)
                {
                    throw new SecurityException("The service changed before migration rollback start.");
                }
                controller.Start();
            }
        }
    }
}
