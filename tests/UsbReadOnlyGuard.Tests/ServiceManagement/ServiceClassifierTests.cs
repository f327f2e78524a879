/*
 * Checks ServiceClassifier's disposition for discovery records built by SmRecords against a fixed
 * Program Files root. It covers the current service by version, state and file presence, verified
 * legacy services and how far their removal capability reaches, and absent or unknown names. It
 * also covers each registration mismatch that becomes a NameConflict with its own technical
 * reason. The last test feeds observations from WindowsServiceBootstrapFiles into the classifier,
 * showing that the evidence it reports is what the classifier expects.
 */
using System;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    public sealed class ServiceClassifierTests
    {
        /// <summary>
        /// A new classifier per call, rooted at SmRecords.ProgramFiles, keeps each case independent
        /// of the others.
        /// </summary>
        private static ServiceClassification Classify(ServiceDiscoveryRecord record)
        {
            return new ServiceClassifier(new ProductServicePathProvider(SmRecords.ProgramFiles)).Classify(record);
        }

        [WindowsFoldersFact]
        public void KnownServicesAreClassifiedByVersionStateAndFile()
        {
            Assert.Equal(ServiceDisposition.HealthyCurrent, Classify(SmRecords.Current()).Disposition);
            // A Stopped record with 0 as its second value needs a start; StartPending with 0 is
            // only pending.
            Assert.Equal(ServiceDisposition.CurrentNeedsStart, Classify(SmRecords.Current(ServiceDiscoveryState.Stopped, 0)).Disposition);
            Assert.Equal(ServiceDisposition.CurrentPending, Classify(SmRecords.Current(ServiceDiscoveryState.StartPending, 0)).Disposition);
            Assert.Equal(ServiceDisposition.CurrentNeedsUpdate, Classify(SmRecords.Current(version: SmRecords.PublishedVersion)).Disposition);
            Assert.Equal(ServiceDisposition.CurrentOrphaned, Classify(SmRecords.CurrentWithoutFile()).Disposition);
            ServiceClassification future = Classify(SmRecords.Current(version: "1.0.0.0"));
            Assert.Equal(ServiceDisposition.NameConflict, future.Disposition);
            Assert.Equal("SERVICE-CURRENT-FUTURE-VERSION", future.TechnicalReason);

            ServiceClassification legacy = Classify(SmRecords.Legacy());
            Assert.Equal(ServiceDisposition.VerifiedLegacy, legacy.Disposition);
            // The verified legacy binary grants the full file cleanup scope.
            Assert.Equal(VerifiedLegacyCapabilityScope.FullFilesCleanup, legacy.LegacyRemovalCapability.Scope);
            // A registration whose file is not the verified legacy binary may be removed, its file is kept.
            ServiceClassification declaredOnly = Classify(SmRecords.Legacy(ServiceBinaryEvidence.Untrusted));
            Assert.Equal(ServiceDisposition.VerifiedLegacy, declaredOnly.Disposition);
            Assert.Equal(VerifiedLegacyCapabilityScope.ServiceRegistrationOnly, declaredOnly.LegacyRemovalCapability.Scope);
            // Both legacy cases share the VerifiedLegacy disposition, so HasCleanupBinaryEvidence
            // is what separates removing files from removing only the registration.
            Assert.False(VerifiedOwnedFilesAuthority.HasCleanupBinaryEvidence(declaredOnly));
            Assert.True(VerifiedOwnedFilesAuthority.HasCleanupBinaryEvidence(legacy));
        }

        [Fact]
        public void AbsentKnownServiceIsMissingAndAnUnknownNameIsAConflict()
        {
            ServiceClassification missing = Classify(ServiceDiscoveryRecord.Missing(ProductIdentity.CurrentService.ServiceName));
            Assert.Equal(ServiceDisposition.Missing, missing.Disposition);
            // The full-restore and audit callers test for Absent: it is the same disposition.
            Assert.Equal(ServiceDisposition.Absent, missing.Disposition);
            // No legacy removal capability is offered for a missing service.
            Assert.Null(missing.LegacyRemovalCapability);

            // A missing record under a name the product does not own is a conflict, not Missing.
            Assert.Equal(ServiceDisposition.NameConflict, Classify(ServiceDiscoveryRecord.Missing("SomeOtherService")).Disposition);
        }

        [Fact]
        public void RegistrationThatDiffersFromTheProductIsAConflictAndGetsNoCapability()
        {
            // Each record differs from the expected registration in one field. Running with 0 and
            // Stopped with 7 are state and value pairs the classifier reports as a process-state
            // mismatch.
            Tuple<ServiceDiscoveryRecord, string>[] cases =
            {
                Tuple.Create(SmRecords.Current(displayName: "Other"), "SERVICE-DISPLAY-NAME-MISMATCH"),
                Tuple.Create(SmRecords.Current(startMode: ServiceStartMode.Manual), "SERVICE-START-MODE-MISMATCH"),
                Tuple.Create(SmRecords.Current(account: @"NT AUTHORITY\LocalService"), "SERVICE-ACCOUNT-MISMATCH"),
                Tuple.Create(SmRecords.Current(ServiceDiscoveryState.Running, 0), "SERVICE-PROCESS-STATE-MISMATCH"),
                Tuple.Create(SmRecords.Current(ServiceDiscoveryState.Stopped, 7), "SERVICE-PROCESS-STATE-MISMATCH"),
                Tuple.Create(SmRecords.Current(path: ServicePathEvidence.Uncertain), "SERVICE-PATH-EVIDENCE-UNCERTAIN"),
                Tuple.Create(SmRecords.Current(binary: ServiceBinaryEvidence.Untrusted), "SERVICE-BINARY-EVIDENCE-MISMATCH"),
                Tuple.Create(SmRecords.Legacy(ServiceBinaryEvidence.Uncertain), "SERVICE-BINARY-EVIDENCE-MISMATCH")
            };
            foreach (Tuple<ServiceDiscoveryRecord, string> item in cases)
            {
                ServiceClassification result = Classify(item.Item1);
                Assert.Equal(ServiceDisposition.NameConflict, result.Disposition);
                Assert.Equal(item.Item2, result.TechnicalReason);
                // No conflict case may carry a removal capability.
                Assert.Null(result.LegacyRemovalCapability);
            }
        }

        [WindowsFoldersFact]
        public void EvidenceFromTheBootstrapFileInspectionPassesTheClassifierEvidenceRules()
        {
            SmFileSystem files = new SmFileSystem();
            // The fake file carries the required product name, the published version and the
            // published hash, which is what lets the inspection report VerifiedCurrent.
            files.AddFile(SmRecords.CurrentPath, InstalledServiceFiles.RequiredProductName,
                SmRecords.PublishedVersion, SmRecords.PublishedSha256);
            WindowsServiceBootstrapFiles bootstrap = new WindowsServiceBootstrapFiles(files, new SmInstallState());

            WindowsBootstrapFileObservation published = bootstrap.InspectExecutable(SmRecords.CurrentPath, ProductIdentity.CurrentService);
            Assert.True(published.FileExists);
            Assert.Equal(ServicePathEvidence.Canonical, published.PathEvidence);
            Assert.Equal(ServiceBinaryEvidence.VerifiedCurrent, published.BinaryEvidence);

            // With an empty file system the file is absent, and the binary is never checked.
            WindowsBootstrapFileObservation gone = new WindowsServiceBootstrapFiles(new SmFileSystem(), new SmInstallState())
                .InspectExecutable(SmRecords.CurrentPath, ProductIdentity.CurrentService);
            Assert.False(gone.FileExists);
            Assert.Equal(ServiceBinaryEvidence.NotChecked, gone.BinaryEvidence);

            // The published file's version makes the record need an update and the missing file
            // makes it orphaned, the same results as the SmRecords cases above.
            Assert.Equal(ServiceDisposition.CurrentNeedsUpdate, Classify(SmRecords.FromBootstrapFile(published)).Disposition);
            Assert.Equal(ServiceDisposition.CurrentOrphaned, Classify(SmRecords.FromBootstrapFile(gone)).Disposition);
        }
    }
}
