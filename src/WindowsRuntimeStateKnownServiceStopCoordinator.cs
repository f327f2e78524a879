/*
 * Builds a fresh graph of file backend, discovery reader, classifier and mutation primitives on
 * every call, then uses it in one of three ways. It can hand a stop port, waiter, transaction
 * store and preflight to a RuntimeStateKnownServiceStopCoordinator. It can snapshot the current
 * and legacy services. Or it can stop those classified as verified legacy or
 * current-needing-update and poll until they report stopped. Each entry point constructs its own
 * Composition, so no state carries over between calls. Scanning records per-service errors in the
 * snapshot and keeps going, while stopping throws at the first service that does not stop.
 */
using System;
using System.Collections.Generic;

namespace UsbReadOnlyGuard
{
    // Production composition of the known-service stop coordinator and the
    // startup maintenance window's scan and manual-stop steps, all over the same
    // sealed SCM observations and authorized mutations.
    internal static class WindowsRuntimeStateKnownServiceStopCoordinator
    {
        /// <summary>
        /// Together with MaximumPolls this bounds the wait to 40 polls of 250 ms, about 10 seconds
        /// per service, plus the time each observation takes.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
        private const int MaximumPolls = 40;

        /// <summary>
        /// The coordinator shares the composition's stop port, waiter and preflight, and its
        /// transaction store is rooted at the directory RuntimeStatePaths.GetCurrentRoot derives
        /// from commonApplicationData; a blank path throws ArgumentException in Composition.
        /// </summary>
        internal static RuntimeStateKnownServiceStopCoordinator CreateProduction(
            string commonApplicationData,
            string executablePath)
        {
            Composition composition = new Composition(commonApplicationData, executablePath);
            return new RuntimeStateKnownServiceStopCoordinator(
                composition.Port,
                composition.Waiter,
                new RuntimeStateServiceStopTransactionStore(
                    RuntimeStatePaths.GetCurrentRoot(commonApplicationData)),
                composition.Preflight);
        }

        /// <summary>
        /// The preflight runs once before any observation and its exception propagates, whereas an
        /// observation failure only sets that snapshot's Error; the scan timestamp is taken after
        /// both services are read.
        /// </summary>
        internal static StartupMaintenanceScanResult ScanProduction(
            string commonApplicationData,
            string executablePath)
        {
            Composition composition = new Composition(commonApplicationData, executablePath);
            composition.Preflight.VerifyCoherentIdentity();
            List<StartupMaintenanceServiceSnapshot> services = new List<StartupMaintenanceServiceSnapshot>();
            foreach (KnownServiceIdentity identity in KnownServices())
            {
                services.Add(Scan(composition.Observer, identity));
            }
            return new StartupMaintenanceScanResult(DateTime.UtcNow, services.ToArray());
        }

        /// <summary>
        /// Acts only on a service that is running and classified as VerifiedLegacy or
        /// CurrentNeedsUpdate; any other disposition is skipped. The preflight is repeated before
        /// each service, so a change of elevation or running image between the two aborts the loop.
        /// </summary>
        internal static void StopVerifiedServicesProduction(
            string commonApplicationData,
            string executablePath)
        {
            Composition composition = new Composition(commonApplicationData, executablePath);
            foreach (KnownServiceIdentity identity in KnownServices())
            {
                composition.Preflight.VerifyCoherentIdentity();
                StartupServiceState observed = composition.Observer.Observe(identity);
                if (IsStopped(observed) || !IsOldOrPendingUpdate(observed.Classification.Disposition))
                {
                    continue;
                }
                // A service already in StopPending gets no second stop request and is only polled;
                // the gateway receives the whole observed state, not just a name.
                if (observed.Classification.Record.State != ServiceDiscoveryState.StopPending)
                {
                    composition.Gateway.Stop(observed);
                }
                // The observed value still holds the pre-stop state here, so at least one wait
                // always happens. Example: a service that stops after 3 s is seen stopped on about
                // the twelfth poll, while one still running after 40 polls leaves the loop
                // unstopped.
                for (int poll = 0; poll < MaximumPolls && !IsStopped(observed); poll++)
                {
                    composition.Waiter.Wait(PollInterval);
                    observed = composition.Observer.Observe(identity);
                }
                // Throwing here means a later service in the list, the legacy one when the current
                // one fails, is not processed.
                if (!IsStopped(observed))
                {
                    throw new InvalidOperationException(
                        "已验证后台服务未能在限定时间内停止。服务：" + identity.ServiceName + "。");
                }
            }
        }

        private static KnownServiceIdentity[] KnownServices()
        {
            // This order fixes both the snapshot order and the stop order: current service first,
            // then legacy.
            return new[] { ProductIdentity.CurrentService, ProductIdentity.LegacyService };
        }

        private static bool IsOldOrPendingUpdate(ServiceDisposition disposition)
        {
            return disposition == ServiceDisposition.VerifiedLegacy ||
                disposition == ServiceDisposition.CurrentNeedsUpdate;
        }

        /// <summary>
        /// A missing service counts as stopped; a Stopped state that still reports a nonzero
        /// process id counts as running.
        /// </summary>
        private static bool IsStopped(StartupServiceState observed)
        {
            ServiceDiscoveryRecord record = observed.Classification.Record;
            return !record.Exists ||
                (record.State == ServiceDiscoveryState.Stopped && record.ProcessId == 0);
        }

        /// <summary>
        /// The snapshot is seeded with the identity's names, so a failed observation still yields a
        /// named entry with Error set and every other field at its default.
        /// </summary>
        private static StartupMaintenanceServiceSnapshot Scan(
            StartupServiceObserver observer,
            KnownServiceIdentity identity)
        {
            StartupMaintenanceServiceSnapshot snapshot = new StartupMaintenanceServiceSnapshot
            {
                ServiceName = identity.ServiceName,
                DisplayName = identity.DisplayName
            };
            try
            {
                StartupServiceState observed = observer.Observe(identity);
                ServiceClassification classification = observed.Classification;
                ServiceDiscoveryRecord record = classification.Record;
                // When the record has no display name, the identity's display name seeded above is
                // kept.
                snapshot.DisplayName = string.IsNullOrEmpty(record.DisplayName) ? identity.DisplayName : record.DisplayName;
                snapshot.Exists = record.Exists;
                snapshot.MarkedForDeletion = observed.MarkedForDeletion;
                snapshot.Disposition = classification.Disposition;
                snapshot.State = record.State;
                snapshot.ProcessId = record.ProcessId;
                snapshot.ExecutablePath = record.NormalizedExecutablePath;
                snapshot.FileVersion = record.FileVersion;
                snapshot.FileSha256 = record.FileSha256;
                snapshot.PathEvidence = record.PathEvidence;
                snapshot.BinaryEvidence = record.BinaryEvidence;
                snapshot.ChineseReason = classification.ChineseReason;
                snapshot.TechnicalReason = classification.TechnicalReason;
            }
            catch (Exception exception)
            {
                // Out-of-memory and stack overflow are rethrown; any other exception becomes a
                // sanitized type-name-and-message string instead of failing the whole scan.
                if (exception is OutOfMemoryException || exception is StackOverflowException)
                {
                    throw;
                }
                snapshot.Error = DiagnosticReportSanitizer.Sanitize(
                    exception.GetType().FullName + ": " + exception.Message);
            }
            return snapshot;
        }

        /// <summary>
        /// One file backend, reader, classifier, primitives and owned-files authority are shared by
        /// the observer, gateway and stop port, so observation and mutation go through the same
        /// instances.
        /// </summary>
        private sealed class Composition
        {
            internal Composition(string commonApplicationData, string executablePath)
            {
                // Only commonApplicationData is checked here; executablePath is validated by the
                // preflight constructor, which requires a rooted path.
                if (string.IsNullOrWhiteSpace(commonApplicationData))
                {
                    throw new ArgumentException("Common application data path is required.", "commonApplicationData");
                }
                WindowsInstalledServiceFileBackend fileBackend = new WindowsInstalledServiceFileBackend();
                WindowsServiceBootstrapFiles bootstrapFiles = new WindowsServiceBootstrapFiles(
                    fileBackend,
                    new ServiceInstallStateStore(
                        ProgramCompositionPaths.GetStateDirectory(commonApplicationData), true));
                WindowsServiceDiscoveryReader reader = new WindowsServiceDiscoveryReader(bootstrapFiles);
                ServiceClassifier classifier = new ServiceClassifier();
                WindowsServiceBootstrapMutationPrimitives primitives =
                    new WindowsServiceBootstrapMutationPrimitives(fileBackend);
                VerifiedOwnedFilesAuthority filesAuthority = new VerifiedOwnedFilesAuthority(bootstrapFiles);
                Observer = new StartupServiceObserver(classifier, reader);
                Gateway = new StartupAuthorizedMutationGateway(
                    new ServiceBootstrapMutationAuthorizer(classifier, reader),
                    new ServiceBootstrapAuthorizedMutationExecutor(classifier, reader, filesAuthority, primitives),
                    filesAuthority);
                // The stop port adds a migration executor over the same primitives, wrapped in the
                // migration-specific primitives type.
                Port = new RuntimeStateVerifiedServiceStopPort(
                    Observer,
                    Gateway,
                    new RuntimeStateMigrationServiceMutationExecutor(
                        classifier,
                        reader,
                        new WindowsRuntimeStateMigrationServicePrimitives(primitives)));
                Waiter = new SystemStartupWaiter();
                Preflight = new WindowsRuntimeStateServiceIdentityPreflight(executablePath);
            }

            internal StartupServiceObserver Observer { get; private set; }
            internal StartupAuthorizedMutationGateway Gateway { get; private set; }
            internal RuntimeStateVerifiedServiceStopPort Port { get; private set; }
            internal IStartupWaiter Waiter { get; private set; }
            internal IRuntimeStateServiceIdentityPreflight Preflight { get; private set; }
        }
    }
}
