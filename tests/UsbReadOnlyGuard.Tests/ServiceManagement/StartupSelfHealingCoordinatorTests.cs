using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    public sealed class StartupSelfHealingCoordinatorTests
    {
        // The SCM as the observer and the bootstrap executor read it: a fresh record object on every read.
        private sealed class Discovery : IStartupServiceObservationReader, IServiceBootstrapDiscoveryReader
        {
            internal readonly Dictionary<string, Func<ServiceDiscoveryRecord>> Services =
                new Dictionary<string, Func<ServiceDiscoveryRecord>>(StringComparer.OrdinalIgnoreCase);

            internal Discovery()
            {
                foreach (KnownServiceIdentity identity in ProductIdentity.GetKnownServices())
                {
                    string name = identity.ServiceName;
                    Services[name] = () => ServiceDiscoveryRecord.Missing(name);
                }
            }

            public ServiceDiscoveryRecord ReadKnownService(KnownServiceIdentity identity)
            {
                return Services[identity.ServiceName]();
            }

            public StartupServiceEvidence ReadStartupService(KnownServiceIdentity identity)
            {
                return new StartupServiceEvidence(ReadKnownService(identity), false);
            }
        }

        private sealed class Primitives : IServiceBootstrapMutationPrimitives
        {
            internal readonly List<string> Calls = new List<string>();
            internal Action<ServiceDiscoveryRecord> OnDelete = record => { };

            public void StopFresh(ServiceDiscoveryRecord record) { Calls.Add("stop " + record.ServiceName); }
            public void TerminateExactProcessFresh(ServiceDiscoveryRecord record) { Calls.Add("terminate " + record.ServiceName); }
            public void DeleteVerifiedLegacyFresh(ServiceDiscoveryRecord record) { Calls.Add("delete-legacy " + record.ServiceName); OnDelete(record); }
            public void DeleteVerifiedServiceFresh(ServiceDiscoveryRecord record) { Calls.Add("delete " + record.ServiceName); OnDelete(record); }
            public void RemoveOwnedFilesFresh(VerifiedOwnedFilesProof proof) { Calls.Add("remove-files"); }
        }

        private sealed class NoProof : IServiceOwnedFilesProofReader
        {
            public VerifiedOwnedFilesProof ReadOwnedFilesProof(string serviceName) { throw new SecurityException("no proof"); }
        }

        private sealed class Provisioning : IStartupProvisioningPort
        {
            internal Action Install = () => { };
            internal Action Start = () => { };
            internal int Installs;
            internal int Starts;

            public void InstallCurrentService() { Installs++; Install(); }
            public void StartCurrentService() { Starts++; Start(); }
        }

        private sealed class Host : IStartupProtectionVerifier, IStartupWaiter, IStartupClock
        {
            internal int Verifications;
            public StartupProtectionVerification VerifyProtection()
            {
                Verifications++;
                return new StartupProtectionVerification(true, true, true, true, true, true, 0, 0);
            }
            public void Wait(TimeSpan duration) { }
            public DateTime UtcNow { get { return new DateTime(2026, 7, 1, 8, 0, 0, DateTimeKind.Utc); } }
        }

        private readonly Discovery discovery = new Discovery();
        private readonly Primitives primitives = new Primitives();
        private readonly Provisioning provisioning = new Provisioning();
        private readonly Host host = new Host();

        private StartupSelfHealingCoordinator Coordinator()
        {
            ServiceClassifier classifier = new ServiceClassifier(new ProductServicePathProvider(SmRecords.ProgramFiles));
            VerifiedOwnedFilesAuthority files = new VerifiedOwnedFilesAuthority(new NoProof());
            return new StartupSelfHealingCoordinator(
                new StartupServiceObserver(classifier, discovery),
                new StartupAuthorizedMutationGateway(
                    new ServiceBootstrapMutationAuthorizer(classifier, discovery),
                    new ServiceBootstrapAuthorizedMutationExecutor(classifier, discovery, files, primitives),
                    files),
                provisioning, host, host, host);
        }

        [Fact]
        public void UnverifiableServiceIsKeptAndReportedAsAConflict()
        {
            discovery.Services[ProductIdentity.LegacyService.ServiceName] = () => SmRecords.Legacy(ServiceBinaryEvidence.Uncertain);

            StartupResult result = Coordinator().Run(null);

            Assert.False(result.Succeeded);
            Assert.Equal("检测到服务冲突，已保留冲突服务，请查看完整诊断信息", result.Summary);
            Assert.Equal("TALRANO-STARTUP-SERVICE-CONFLICT", result.Failure.ErrorCode);
            Assert.Empty(primitives.Calls);
            Assert.Equal(0, provisioning.Installs + provisioning.Starts + host.Verifications);
        }

        [Fact]
        public void MissingServiceInstallIsBoundedAndAServiceThatStaysMissingFails()
        {
            StartupResult reportedButMissing = Coordinator().Run(null);
            Assert.False(reportedButMissing.Succeeded);
            Assert.Equal("TALRANO-STARTUP-INSTALL-INCOMPLETE", reportedButMissing.Failure.ErrorCode);
            Assert.Equal(1, provisioning.Installs);

            provisioning.Installs = 0;
            provisioning.Install = () => { throw new IOException("install failed"); };
            StartupResult failing = Coordinator().Run(null);
            Assert.False(failing.Succeeded);
            Assert.Contains("install failed", failing.Failure.ExceptionChain);
            Assert.Equal(2, provisioning.Installs);
            Assert.Equal(0, provisioning.Starts + host.Verifications);
        }

        [WindowsFoldersFact]
        public void VerifiedLegacyIsRemovedThenTheCurrentServiceIsInstalledStartedAndVerified()
        {
            string legacy = ProductIdentity.LegacyService.ServiceName;
            string current = ProductIdentity.CurrentService.ServiceName;
            discovery.Services[legacy] = () => SmRecords.Legacy(ServiceBinaryEvidence.Untrusted);
            primitives.OnDelete = record => discovery.Services[legacy] = () => ServiceDiscoveryRecord.Missing(legacy);
            provisioning.Install = () => discovery.Services[current] = () => SmRecords.Current(ServiceDiscoveryState.Stopped, 0);
            provisioning.Start = () => discovery.Services[current] = () => SmRecords.Current();

            StartupResult result = Coordinator().Run(null);

            Assert.True(result.Succeeded, result.Failure == null ? null : result.Failure.ToTechnicalText());
            Assert.True(result.WaitingForUsb);
            Assert.Equal(new[] { "delete " + legacy }, primitives.Calls.ToArray());
            Assert.Equal(1, provisioning.Installs);
            Assert.Equal(1, provisioning.Starts);
            Assert.Equal(1, host.Verifications);
        }

        [WindowsFoldersFact]
        public void ServiceRepairStartsAStoppedServiceWithoutVerifyingProtection()
        {
            string current = ProductIdentity.CurrentService.ServiceName;
            discovery.Services[current] = () => SmRecords.Current(ServiceDiscoveryState.Stopped, 0);
            provisioning.Start = () => discovery.Services[current] = () => SmRecords.Current();

            StartupResult result = Coordinator().RepairService(null);

            Assert.True(result.Succeeded);
            Assert.Equal(ProtectionIntent.Paused, result.Intent);
            Assert.Equal(1, provisioning.Starts);
            Assert.Equal(0, provisioning.Installs + host.Verifications);
            Assert.Empty(primitives.Calls);
        }
    }
}
