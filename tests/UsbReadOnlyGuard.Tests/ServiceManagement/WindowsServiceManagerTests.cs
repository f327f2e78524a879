/*
 * Tests WindowsServiceManager install and uninstall with the real InstalledServiceFiles over the
 * SmFileSystem, SmServiceControl and SmInstallState fakes. Install stages land in installJournal
 * and uninstall stages in journal. Each is an SmJournal whose stage history outlives the deleted
 * transaction, so tests check ordered stage lists, disk operations and SCM calls alongside the
 * final state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    // WindowsServiceManager with the real InstalledServiceFiles; the SCM, the file system, the state
    // stores and the service's pipe answers are the project's own interfaces, faked in memory.
    public sealed class WindowsServiceManagerTests
    {
        private const string Version = "0.9.29.0";
        private readonly SmServiceControl scm = new SmServiceControl();
        private readonly SmFileSystem disk = new SmFileSystem();
        private readonly SmInstallState ownership = new SmInstallState();
        private readonly SmJournal journal = new SmJournal();
        private readonly SmJournal installJournal = new SmJournal();
        private readonly SmRuntime runtime = new SmRuntime();
        private readonly WindowsServiceManager manager;
        private readonly string source;
        private readonly string installDirectory;

        public WindowsServiceManagerTests()
        {
            // One SmNoPaths fills the path inspector, guid source, verifier and clock parameters.
            SmNoPaths host = new SmNoPaths();
            manager = new WindowsServiceManager(scm, new InstalledServiceFiles(disk, ownership, host), ownership,
                journal, installJournal, runtime, host, new TestGate(), host, Version, host,
                new FileSystemServiceUpdateJournalEvidenceInspector());
            // The source executable lives under "sm-source" at the volume root, with the required
            // product name, Version and CurrentSha256. installDirectory is the product folder
            // under Program Files that Install creates.
            source = Path.Combine(Path.GetPathRoot(disk.ProgramFilesPath), "sm-source", WindowsServiceManager.InstalledExecutableName);
            disk.AddFile(source, InstalledServiceFiles.RequiredProductName, Version, SmRecords.CurrentSha256);
            installDirectory = Path.Combine(disk.ProgramFilesPath, "TALRANO_TalveDex_USBRO_");
        }

        [Fact]
        public void InstallNeverTakesOverAServiceNameInUse()
        {
            // The canonical service name is already registered under an unrelated display name.
            scm.Services[UsbProtectionWindowsService.CanonicalServiceName] = new ServiceRecord
            {
                ServiceName = UsbProtectionWindowsService.CanonicalServiceName,
                DisplayName = "Other",
                State = ServiceRunState.Running
            };

            // Install must refuse with SecurityException before writing anything: no journal,
            // ownership or directory remains, and the SCM saw no calls.
            Assert.Throws<SecurityException>(() => manager.Install(source));

            Assert.False(installJournal.Exists);
            Assert.False(ownership.Exists);
            Assert.False(disk.Exists(installDirectory));
            Assert.Empty(scm.Calls);
        }

        [WindowsFoldersFact]
        public void FailedServiceRegistrationRollsBackTheCopiedBinaryAndOwnership()
        {
            // Registration fails only after the binary is committed and ownership is created.
            scm.CreateFailure = new Win32Exception(5);

            Assert.Throws<Win32Exception>(() => manager.Install(source));

            // The forward stages run through ScmCreateAttempted, then files and ownership are
            // cleaned up before CleanupCompleted.
            Assert.Equal(new[]
            {
                "DirectoryCreateAttempted", "StageCopyAttempted", "CommitInstalledAttempted", "OwnershipCreateAttempted",
                "ScmCreateAttempted", "CleanupFilesAttempted", "CleanupOwnershipAttempted", "CleanupCompleted"
            }, installJournal.Stages.ToArray());
            // The disk log shows: create the folder, copy the source to a staging file, move it
            // into place, then delete the installed file and remove the emptied folder. The source
            // survives.
            Assert.Equal(new[] { "mkdir TALRANO_TalveDex_USBRO_", "copy stage", "move", "delete", "rmdir" }, disk.Operations.ToArray());
            Assert.False(disk.Exists(installDirectory));
            Assert.True(disk.Exists(source));
            Assert.False(ownership.Exists);
            Assert.False(installJournal.Exists);
            Assert.Empty(scm.Services);
            // With the journal deleted after cleanup, Inspect reports no recovery needed.
            Assert.False(manager.Inspect().RecoveryRequired);
        }

        [WindowsFoldersFact]
        public void InstallRunsEveryStageAndLeavesAnOwnedRunningService()
        {
            // A full install drives create and start on the SCM and ends with the install journal
            // deleted.
            ServiceLifecycleStatus status = manager.Install(source);

            Assert.True(status.Installed && status.Owned && status.Running && status.AutomaticStart);
            Assert.False(status.RecoveryRequired);
            Assert.Equal(Version, status.InstalledVersion);
            Assert.Equal(new[]
            {
                "DirectoryCreateAttempted", "StageCopyAttempted", "CommitInstalledAttempted", "OwnershipCreateAttempted",
                "ScmCreateAttempted", "StartAttempted", "PingAttempted", "Completed"
            }, installJournal.Stages.ToArray());
            Assert.False(installJournal.Exists);
            Assert.Equal(new[] { "create", "start" }, scm.Calls.ToArray());
            // The registered command line is the quoted canonical executable path plus "
            // --service". Ownership records that path and the hash the copy carried over from the
            // source.
            Assert.Equal("\"" + WindowsServiceManager.CanonicalInstalledExecutablePath + "\" --service",
                scm.Services[UsbProtectionWindowsService.CanonicalServiceName].BinaryPath);
            Assert.Equal(WindowsServiceManager.CanonicalInstalledExecutablePath, ownership.State.InstalledExecutablePath);
            Assert.Equal(SmRecords.CurrentSha256, ownership.State.InstalledSha256);
        }

        [WindowsFoldersFact]
        public void UninstallStopsDeletesAndRemovesFilesOwnershipAndJournalInOrder()
        {
            manager.Install(source);
            // Cleared so that only the uninstall's SCM calls are asserted.
            scm.Calls.Clear();
            // The hook writes a Preparing uninstall transaction into journal directly, echoing the
            // expected configuration version (3 here) as source, target and returned status.
            // Because Transaction is set directly, Preparing never appears in Stages.
            runtime.OnPrepareUninstall = version =>
            {
                journal.Transaction = new ProtectionTransaction
                {
                    Id = Guid.NewGuid().ToString("N"),
                    CreatedUtc = new DateTime(2026, 7, 1, 8, 0, 0, DateTimeKind.Utc),
                    Stage = TransactionStage.Preparing,
                    SchemaVersion = 2,
                    Mode = ProtectionMode.Off,
                    TargetMode = ProtectionMode.Off,
                    Operation = ProtectionTransitionOperation.Uninstall,
                    SourceConfigurationVersion = version,
                    TargetConfigurationVersion = version,
                    OfficialOriginal = new RegistryDwordSnapshot(),
                    CompatibilityOriginal = new RegistryDwordSnapshot(),
                    Disks = new List<DiskSnapshot>(),
                    OwnedDevices = new List<OwnedDeviceState>(),
                    UninstallStage = ServiceUninstallStage.None
                };
                return runtime.Status(version);
            };

            // Uninstall must log its stages in order from stopping through journal deletion, issue
            // stop then delete to the SCM, and leave no service, folder, ownership or journal.
            ServiceLifecycleStatus status = manager.Uninstall(3);

            Assert.False(status.Installed || status.Owned || status.RecoveryRequired);
            Assert.Equal(new[]
            {
                "StopServiceAttempted", "DeleteScmAttempted", "DeleteFilesAttempted", "DeleteConfigurationAttempted",
                "DeleteJournalAttempted"
            }, journal.Stages.ToArray());
            Assert.Equal(new[] { "stop", "delete" }, scm.Calls.ToArray());
            Assert.Empty(scm.Services);
            Assert.False(disk.Exists(installDirectory));
            Assert.False(ownership.Exists);
            Assert.False(journal.Exists);
        }
    }
}
