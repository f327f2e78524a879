/*
 * Tests the startup self-healing coordinator over in-memory fakes for service discovery, bootstrap
 * mutations, provisioning and the host. Discovery returns each known service from a swappable
 * factory, so the Primitives and Provisioning hooks simulate state changes by replacing those
 * factories, and counters and call logs show which repairs ran. Coordinator assembles a fresh
 * coordinator in which one classifier and one owned-files authority serve observation,
 * authorization and execution. ComposedManager wires the real WindowsServiceManager over the
 * SmServiceControl, SmFileSystem and SmInstallState fakes, and it must run before Coordinator
 * because it replaces the proof reader the coordinator captures.
 */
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
            /// <summary>
            /// One factory per service name, ignoring case. Each read calls the factory again, so
            /// storing a new delegate changes what later reads see.
            /// </summary>
            internal readonly Dictionary<string, Func<ServiceDiscoveryRecord>> Services =
                new Dictionary<string, Func<ServiceDiscoveryRecord>>(StringComparer.OrdinalIgnoreCase);

            internal Discovery()
            {
                foreach (KnownServiceIdentity identity in ProductIdentity.GetKnownServices())
                {
                    string name = identity.ServiceName;
                    // Every known service reads as missing until a test replaces its factory.
                    Services[name] = () => ServiceDiscoveryRecord.Missing(name);
                }
            }

            public ServiceDiscoveryRecord ReadKnownService(KnownServiceIdentity identity)
            {
                // An unregistered name throws KeyNotFoundException; the constructor registers
                // every known service.
                return Services[identity.ServiceName]();
            }

            public StartupServiceEvidence ReadStartupService(KnownServiceIdentity identity)
            {
                // Wraps the same discovery record, passing false as the second evidence value.
                return new StartupServiceEvidence(ReadKnownService(identity), false);
            }
        }

        private sealed class Primitives : IServiceBootstrapMutationPrimitives
        {
            internal readonly List<string> Calls = new List<string>();
            /// <summary>
            /// Hooks run after the call is logged, and both delete primitives share OnDelete.
            /// </summary>
            internal Action<ServiceDiscoveryRecord> OnDelete = record => { };
            internal Action<ServiceDiscoveryRecord> OnStop = record => { };
            internal Action<VerifiedOwnedFilesProof> OnRemoveFiles = proof => { };

            public void StopFresh(ServiceDiscoveryRecord record) { Calls.Add("stop " + record.ServiceName); OnStop(record); }
            /// <summary>
            /// Termination is only logged and changes no state.
            /// </summary>
            public void TerminateExactProcessFresh(ServiceDiscoveryRecord record) { Calls.Add("terminate " + record.ServiceName); }
            public void DeleteVerifiedLegacyFresh(ServiceDiscoveryRecord record) { Calls.Add("delete-legacy " + record.ServiceName); OnDelete(record); }
            public void DeleteVerifiedServiceFresh(ServiceDiscoveryRecord record) { Calls.Add("delete " + record.ServiceName); OnDelete(record); }
            public void RemoveOwnedFilesFresh(VerifiedOwnedFilesProof proof) { Calls.Add("remove-files"); OnRemoveFiles(proof); }
        }

        private sealed class NoProof : IServiceOwnedFilesProofReader
        {
            /// <summary>
            /// Every proof request fails with SecurityException. A plan that needs owned-file proof
            /// therefore fails until ComposedManager swaps in the real bootstrap files.
            /// </summary>
            public VerifiedOwnedFilesProof ReadOwnedFilesProof(string serviceName) { throw new SecurityException("no proof"); }
        }

        private sealed class Provisioning : IStartupProvisioningPort
        {
            internal Action Install = () => { };
            internal Action Start = () => { };
            internal int Installs;
            internal int Starts;

            /// <summary>
            /// Counters rise before the hook runs, so a throwing hook still counts as an attempt.
            /// </summary>
            public void InstallCurrentService() { Installs++; Install(); }
            public void StartCurrentService() { Starts++; Start(); }
        }

        private sealed class Host : IStartupProtectionVerifier, IStartupWaiter, IStartupClock, ISuccessfulStartupReceipt
        {
            internal int Verifications;
            public StartupProtectionVerification VerifyProtection()
            {
                Verifications++;
                // Reports a verification with every flag true and both numeric values zero.
                return new StartupProtectionVerification(true, true, true, true, true, true, 0, 0);
            }
            /// <summary>
            /// Returns at once, so retry loops run without delay.
            /// </summary>
            public void Wait(TimeSpan duration) { }
            public DateTime UtcNow { get { return new DateTime(2026, 7, 1, 8, 0, 0, DateTimeKind.Utc); } }
            public void CompleteSuccessfulStartup() { }
        }

        private readonly Discovery discovery = new Discovery();
        private readonly Primitives primitives = new Primitives();
        private readonly Provisioning provisioning = new Provisioning();
        private readonly Host host = new Host();
        private readonly SmServiceControl scm = new SmServiceControl();
        private readonly SmFileSystem disk = new SmFileSystem();
        private readonly SmInstallState ownership = new SmInstallState();
        /// <summary>
        /// Read when a coordinator is built. ComposedManager replaces it, so it has to be called
        /// first.
        /// </summary>
        private IServiceOwnedFilesProofReader proofs = new NoProof();

        private StartupSelfHealingCoordinator Coordinator()
        {
            return Coordinator(provisioning, host);
        }

        private StartupSelfHealingCoordinator Coordinator(IStartupProvisioningPort port, IStartupProtectionVerifier verifier)
        {
            // The observer, authorizer and executor share one classifier over the same Program
            // Files root as SmRecords. The gateway and executor share one owned-files authority.
            ServiceClassifier classifier = new ServiceClassifier(new ProductServicePathProvider(SmRecords.ProgramFiles));
            VerifiedOwnedFilesAuthority files = new VerifiedOwnedFilesAuthority(proofs);
            return new StartupSelfHealingCoordinator(
                new StartupServiceObserver(classifier, discovery),
                new StartupAuthorizedMutationGateway(
                    new ServiceBootstrapMutationAuthorizer(classifier, discovery),
                    new ServiceBootstrapAuthorizedMutationExecutor(classifier, discovery, files, primitives),
                    files),
                port, verifier, host, host);
        }

        // The service manager and the owned-file proofs as MainWindowComposition joins them, over the faked
        // SCM, disk and stores; the bootstrap observes and changes what the faked SCM and disk hold.
        private WindowsServiceManager ComposedManager(out string source)
        {
            string name = ProductIdentity.CurrentService.ServiceName;
            WindowsServiceBootstrapFiles bootstrapFiles = new WindowsServiceBootstrapFiles(disk, ownership);
            proofs = bootstrapFiles;
            // Each read rebuilds the current record from the faked SCM and disk. No SCM entry
            // reads as missing, and an entry without the installed file reads as
            // CurrentWithoutFile. Otherwise the record takes the SCM run state and process id with
            // the file's version and hash.
            discovery.Services[name] = delegate
            {
                ServiceRecord service = scm.Read(name);
                ServiceFileObservation file = disk.Observe(SmRecords.CurrentPath);
                if (service == null) return ServiceDiscoveryRecord.Missing(name);
                if (!file.Exists) return SmRecords.CurrentWithoutFile();
                return SmRecords.Current(service.State == ServiceRunState.Running ? ServiceDiscoveryState.Running : ServiceDiscoveryState.Stopped,
                    (int)service.ProcessId, file.ProductVersion, sha256: file.Sha256);
            };
            // Stop goes through the faked SCM, which logs "stop", and file removal uses the real
            // exact removal. Delete drops the SCM entry directly, so scm.Calls gets no "delete".
            primitives.OnStop = record => scm.Stop(scm.Read(name));
            primitives.OnRemoveFiles = bootstrapFiles.RemoveOwnedFilesExact;
            primitives.OnDelete = record => scm.Services.Remove(name);
            // The source executable sits under "sm-source" at the volume root, outside Program
            // Files, with the current version and CurrentSha256.
            source = Path.Combine(Path.GetPathRoot(disk.ProgramFilesPath), "sm-source", WindowsServiceManager.InstalledExecutableName);
            disk.AddFile(source, InstalledServiceFiles.RequiredProductName, "0.9.29.0", SmRecords.CurrentSha256);
            SmNoPaths paths = new SmNoPaths();
            // SmNoPaths fills the path inspector, guid source, verifier and clock roles, and
            // separate SmJournal instances serve the two journals.
            return new WindowsServiceManager(scm, new InstalledServiceFiles(disk, ownership, paths), ownership,
                new SmJournal(), new SmJournal(), new SmRuntime(), paths, new TestGate(), paths, "0.9.29.0", paths,
                new FileSystemServiceUpdateJournalEvidenceInspector());
        }

        [Fact]
        public void UnverifiableServiceIsKeptAndReportedAsAConflict()
        {
            // The legacy service reports Uncertain binary evidence. The run must fail with the
            // conflict code and summary, and it must make no primitive calls, installs, starts or
            // verifications.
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
            // Nothing is registered and the install hook does nothing, so the service stays
            // missing after one install and the run fails as incomplete.
            StartupResult reportedButMissing = Coordinator().Run(null);
            Assert.False(reportedButMissing.Succeeded);
            Assert.Equal("TALRANO-STARTUP-INSTALL-INCOMPLETE", reportedButMissing.Failure.ErrorCode);
            Assert.Equal(1, provisioning.Installs);

            // Reset so the count covers the throwing run alone. That run records two install
            // calls, against one for the silent run, and the exception text reaches the failure's
            // exception chain.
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
            // The legacy record carries Untrusted evidence. The delete hook then makes it read as
            // missing, install makes the current service appear stopped, and start makes it run,
            // so each step changes what the next read sees.
            discovery.Services[legacy] = () => SmRecords.Legacy(ServiceBinaryEvidence.Untrusted);
            primitives.OnDelete = record => discovery.Services[legacy] = () => ServiceDiscoveryRecord.Missing(legacy);
            provisioning.Install = () => discovery.Services[current] = () => SmRecords.Current(ServiceDiscoveryState.Stopped, 0);
            provisioning.Start = () => discovery.Services[current] = () => SmRecords.Current();

            StartupResult result = Coordinator().Run(null);

            Assert.True(result.Succeeded, result.Failure == null ? null : result.Failure.ToTechnicalText());
            Assert.True(result.WaitingForUsb);
            // Only the general delete primitive runs: no stop, terminate or delete-legacy.
            Assert.Equal(new[] { "delete " + legacy }, primitives.Calls.ToArray());
            Assert.Equal(1, provisioning.Installs);
            Assert.Equal(1, provisioning.Starts);
            Assert.Equal(1, host.Verifications);
        }

        // The part of the first start that runs without Windows folders: the verifier switches a stored Off on.
        [Fact]
        public void StartupVerificationTurnsAStoredOffOnBeforeItChecksProtection()
        {
            CoreRig rig = new CoreRig();
            // Disk 1 is plugged into the core rig. After verification the mode must be AllReadOnly
            // and that disk read-only.
            rig.Disks.Plug(1, "AA11");
            ServiceLifecycleStatus running = new ServiceLifecycleStatus
            {
                Installed = true, Owned = true, Running = true, AutomaticStart = true, InstalledVersion = "0.9.29.0"
            };

            StartupProtectionVerification verification =
                new WindowsStartupProtectionVerifier(new InspectedService(running), rig.Coordinator).VerifyProtection();

            Assert.True(verification.AllChecksPassed);
            Assert.Equal(ProtectionMode.AllReadOnly, rig.Coordinator.Inspect().Mode);
            Assert.True(rig.Disks.ReadOnly(1));
        }

        [WindowsFoldersFact]
        public void FirstStartInstallsTheServiceAndTurnsReadOnlyProtectionOn()
        {
            string source;
            WindowsServiceManager manager = ComposedManager(out source);
            CoreRig service = new CoreRig();
            service.Disks.Plug(1, "AA11");
            // Starting from intent Fresh, the intent coordinator runs self-healing with the
            // composed manager and a verifier over the same core rig. On success the stored intent
            // becomes Protect.
            service.Intent.Intent = ProtectionIntent.Fresh;
            StartupSelfHealingCoordinator selfHealing = Coordinator(
                new WindowsStartupProvisioningPort(manager, source),
                new WindowsStartupProtectionVerifier(manager, service.Coordinator));

            StartupResult result = new ProtectionIntentStartupCoordinator(service.Intent, selfHealing, selfHealing, host).Run(null);

            Assert.True(result.Succeeded, result.Failure == null ? null : result.Failure.ToTechnicalText());
            Assert.Equal("只读保护已开启", result.Summary);
            Assert.Equal(ProtectionMode.AllReadOnly, service.Coordinator.Inspect().Mode);
            Assert.True(service.Disks.ReadOnly(1));
            Assert.Equal(ProtectionIntent.Protect, service.Intent.Intent);
        }

        [WindowsFoldersFact]
        public void StartupUpdateReplacesTheOldServiceAndItsOwnershipWithTheNewService()
        {
            const string oldSha256 = "2222222222222222222222222222222222222222222222222222222222222222";
            string name = ProductIdentity.CurrentService.ServiceName;
            string source;
            WindowsServiceManager manager = ComposedManager(out source);
            // An older installed file with oldSha256, a running SCM entry as process 42, and
            // ownership recording the old path, hash and version make up the installed state to be
            // updated.
            disk.AddFile(SmRecords.CurrentPath, InstalledServiceFiles.RequiredProductName, "0.9.28.0", oldSha256);
            scm.Services[name] = new ServiceRecord { ServiceName = name, State = ServiceRunState.Running, ProcessId = 42 };
            ownership.State = new ServiceInstallState
            {
                SchemaVersion = 1, InstallationId = "6f1d3c2a-8b4e-4f7a-9c0d-1e2f3a4b5c6d", ServiceName = name,
                InstalledExecutablePath = SmRecords.CurrentPath, InstalledSha256 = oldSha256, ProductVersion = "0.9.28.0",
                InstalledUtc = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc)
            };

            // host does the protection verification, so only the service replacement runs through
            // the manager.
            StartupResult result = Coordinator(new WindowsStartupProvisioningPort(manager, source), host).Run(null);

            Assert.True(result.Succeeded, result.Failure == null ? null : result.Failure.ToTechnicalText());
            // The bootstrap removes the old service in the order stop, remove files, delete. The
            // SCM log shows the stop from OnStop and then the manager's create and start, because
            // the delete hook bypasses Calls.
            Assert.Equal(new[] { "stop " + name, "remove-files", "delete " + name }, primitives.Calls.ToArray());
            Assert.Equal(new[] { "stop", "create", "start" }, scm.Calls.ToArray());
            Assert.Equal(ServiceRunState.Running, scm.Read(name).State);
            // Ownership and the installed file now carry the new version and the CurrentSha256
            // copied from the source.
            Assert.Equal("0.9.29.0", ownership.State.ProductVersion);
            Assert.Equal(SmRecords.CurrentSha256, disk.Observe(SmRecords.CurrentPath).Sha256);
        }

        [WindowsFoldersFact]
        public void ServiceRepairStartsAStoppedServiceWithoutVerifyingProtection()
        {
            string current = ProductIdentity.CurrentService.ServiceName;
            // The current service is registered but stopped, and the start hook makes later reads
            // report it running.
            discovery.Services[current] = () => SmRecords.Current(ServiceDiscoveryState.Stopped, 0);
            provisioning.Start = () => discovery.Services[current] = () => SmRecords.Current();

            // RepairService only starts the service: the result keeps intent Paused, and no
            // install, verification or bootstrap primitive runs.
            StartupResult result = Coordinator().RepairService(null);

            Assert.True(result.Succeeded);
            Assert.Equal(ProtectionIntent.Paused, result.Intent);
            Assert.Equal(1, provisioning.Starts);
            Assert.Equal(0, provisioning.Installs + host.Verifications);
            Assert.Empty(primitives.Calls);
        }
    }
}
