/*
 * Checks UsbProtectionServiceWorker's admission and state rules through command execution leases
 * taken from the worker directly. Nothing is admitted before Start or after a stop. A prepare
 * command puts the worker in Draining, and only a refused prepare returns it to Running. A pause
 * taken through the pause client holds off automatic reconciliation and mutating commands until
 * its lease is disposed. Device arrivals raised through SvcHarness show whether the work queue
 * still reconciles.
 */
using System;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    public sealed class UsbProtectionServiceWorkerTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Disposing the lease right after reading Admitted means each probe releases any admission
        /// it got and does not itself hold the worker.
        /// </summary>
        private static bool Admits(UsbProtectionServiceWorker worker, ServiceCommandKind command)
        {
            using (IServiceCommandExecutionLease lease = worker.TryBeginCommand(command))
                return lease.Admitted;
        }

        [Fact]
        public void CommandsAreAdmittedOnlyWhileTheWorkerRuns()
        {
            using (SvcHarness service = new SvcHarness(false))
            {
                Assert.False(Admits(service.Worker, ServiceCommandKind.GetStatus));
                service.Worker.Start();
                // One reconciliation has run by the time Start returns, so the count is exactly
                // one without any waiting.
                Assert.Equal(1, service.Reconciler.Count);
                Assert.True(Admits(service.Worker, ServiceCommandKind.Ping));
                Assert.True(Admits(service.Worker, ServiceCommandKind.SwitchMode));

                Assert.True(service.ArrivalReconciles(Wait));

                service.Worker.BeginStop();
                Assert.True(service.Worker.WaitForStopped(Wait));
                Assert.False(Admits(service.Worker, ServiceCommandKind.GetStatus));
            }
        }

        [Fact]
        public void APrepareDrainsMutationsAndOnlyARejectedPrepareResumes()
        {
            using (SvcHarness service = new SvcHarness())
            {
                UsbProtectionServiceWorker worker = service.Worker;
                IServiceCommandExecutionLease prepare = worker.TryBeginCommand(ServiceCommandKind.PrepareUpdate);
                Assert.True(prepare.Admitted);
                Assert.Equal(UsbProtectionWorkerState.Draining, worker.GetSnapshot().State);
                // While Draining, mutations and a second prepare are refused but a status read
                // still passes.
                Assert.False(Admits(worker, ServiceCommandKind.SwitchMode));
                Assert.False(Admits(worker, ServiceCommandKind.PrepareUninstall));
                Assert.True(Admits(worker, ServiceCommandKind.GetStatus));
                // Completing with PreJournalValidationFailure and disposing the lease puts the
                // worker back in Running, so mutations are admitted again.
                prepare.Complete(service.Core.Status(), ServiceLifecycleCommandOutcome.PreJournalValidationFailure);
                prepare.Dispose();
                Assert.Equal(UsbProtectionWorkerState.Running, worker.GetSnapshot().State);
                Assert.True(Admits(worker, ServiceCommandKind.SwitchMode));

                prepare = worker.TryBeginCommand(ServiceCommandKind.PrepareUninstall);
                Assert.True(prepare.Admitted);
                // A committed outcome keeps the worker Draining after the lease ends: SwitchMode
                // stays refused while Recover is admitted.
                prepare.Complete(service.Core.Status(), ServiceLifecycleCommandOutcome.CommittedOrPostJournalFailure);
                prepare.Dispose();
                Assert.Equal(UsbProtectionWorkerState.Draining, worker.GetSnapshot().State);
                Assert.False(Admits(worker, ServiceCommandKind.SwitchMode));
                Assert.True(Admits(worker, ServiceCommandKind.Recover));

                // A drained service ignores device arrivals.
                Assert.False(service.ArrivalReconciles(TimeSpan.FromMilliseconds(300)));
            }
        }

        [Fact]
        public void APauseFreezesAutomaticReconciliationUntilItEnds()
        {
            using (SvcHarness service = new SvcHarness())
            {
                IProtectionPauseServiceLease lease = service.PauseClient().PauseAndDrain("transaction");
                // The pause is held, so this arrival does not reconcile within the window, and
                // both a mutation and a prepare are refused.
                Assert.False(service.ArrivalReconciles(TimeSpan.FromMilliseconds(300)));
                Assert.False(Admits(service.Worker, ServiceCommandKind.AddAllowedDevice));
                Assert.False(Admits(service.Worker, ServiceCommandKind.PrepareUpdate));

                lease.Dispose();
                // After the lease is disposed, a reconciliation runs again without a new arrival
                // being raised.
                Assert.True(service.Reconciler.WaitForRun(Wait));
                Assert.True(Admits(service.Worker, ServiceCommandKind.AddAllowedDevice));
            }
        }
    }
}
