/*
 * Performs service stop, exact-process termination, service deletion and owned-file removal, each
 * behind a guard. Service actions open the manager and the service with query rights plus only the
 * action's own right, and compare the live configuration and status with the record before acting.
 * Termination also pins the process by handle, proves its id and image path, and re-checks the
 * binding before killing it and waiting. File removal compares directory and executable identity,
 * volume, link count and hash with a handle-bound proof. Every wait is bounded by one timeout, 30
 * seconds unless given.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

namespace UsbReadOnlyGuard
{
    // Service Control Manager and process mutations of the bootstrap. Each one
    // re-binds the fresh record to the live service (command line, account,
    // state, process id) under the very handle it then acts through.
    internal sealed class WindowsServiceBootstrapMutationPrimitives : IServiceBootstrapMutationPrimitives
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
        private readonly IInstalledServiceFileBackend files;
        /// <summary>
        /// Bounds both the SCM status polling and the process-exit wait.
        /// </summary>
        private readonly TimeSpan timeout;

        internal WindowsServiceBootstrapMutationPrimitives(IInstalledServiceFileBackend files)
            : this(files, TimeSpan.FromSeconds(30))
        {
        }

        internal WindowsServiceBootstrapMutationPrimitives(IInstalledServiceFileBackend files, TimeSpan timeout)
        {
            if (files == null) throw new ArgumentNullException("files");
            // Example: TimeSpan.Zero or six minutes throws, while exactly five minutes is
            // accepted.
            if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(5))
                throw new ArgumentOutOfRangeException("timeout");
            this.files = files;
            this.timeout = timeout;
        }

        /// <summary>
        /// A record already Stopped returns after the binding check without sending a control, so a
        /// stale record still throws instead of silently succeeding.
        /// </summary>
        public void StopFresh(ServiceDiscoveryRecord record)
        {
            RequirePresent(record);
            using (ServiceControlNativeMethods.SafeServiceHandle manager =
                ServiceControlNativeMethods.OpenManager(ServiceControlNativeMethods.ScManagerConnect))
            using (ServiceControlNativeMethods.SafeServiceHandle service =
                OpenService(manager, record.ServiceName, ServiceControlNativeMethods.ServiceStop))
            {
                DemandBinding(service, record);
                if (record.State == ServiceDiscoveryState.Stopped) return;
                ServiceControlNativeMethods.ServiceStatus ignored;
                // Not-active and cannot-accept-control errors fall through to the wait, which
                // still requires Stopped within the timeout; any other error throws Win32Exception
                // with its code.
                if (!ServiceControlNativeMethods.ControlService(
                    service, ServiceControlNativeMethods.ServiceControlStop, out ignored))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error != ServiceControlNativeMethods.ErrorServiceNotActive &&
                        error != ServiceControlNativeMethods.ErrorServiceCannotAcceptControl)
                        throw new Win32Exception(error, "The service stop request failed.");
                }
                // goneProcessId 0 means only the Stopped state ends the wait.
                WaitForStopped(service, 0u);
            }
        }

        public void TerminateExactProcessFresh(ServiceDiscoveryRecord record)
        {
            RequirePresent(record);
            // Order of the steps: bind, open the process by id, prove the id and image, bind
            // again, terminate with exit code 1, wait for exit, then wait for the SCM to stop
            // reporting that id.
            if (record.ProcessId <= 0 || record.State == ServiceDiscoveryState.Stopped)
                throw new SecurityException("The service process is not running.");
            // No service action right: the process is terminated through its own handle.
            using (ServiceControlNativeMethods.SafeServiceHandle manager =
                ServiceControlNativeMethods.OpenManager(ServiceControlNativeMethods.ScManagerConnect))
            using (ServiceControlNativeMethods.SafeServiceHandle service =
                OpenService(manager, record.ServiceName, 0u))
            {
                DemandBinding(service, record);
                using (SafeKernelHandle process = NativeMethods.OpenProcess(
                    NativeMethods.PROCESS_TERMINATE | NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION | NativeMethods.SYNCHRONIZE,
                    false,
                    (uint)record.ProcessId))
                {
                    if (process == null || process.IsInvalid)
                        throw new Win32Exception(Marshal.GetLastWin32Error(), "The service process could not be opened.");
                    // GetProcessId on the opened handle confirms the handle belongs to the
                    // requested id rather than to a process opened some other way.
                    if (NativeMethods.GetProcessId(process) != (uint)record.ProcessId)
                        throw new SecurityException("The opened process is not the service process.");
                    // A null image throws; otherwise the image is canonicalized and compared
                    // case-insensitively with the record's normalized executable path.
                    string image = WindowsServicePipeServerIdentityProbe.QueryProcessImage(process);
                    if (image == null ||
                        !string.Equals(
                            ServiceExecutableIdentityValidator.CanonicalPath(image),
                            record.NormalizedExecutablePath,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        throw new SecurityException("The process image is not the service executable.");
                    }
                    // The open process handle pins the process id: a service
                    // still reporting it proves the exact process.
                    DemandBinding(service, record);
                    if (!NativeMethods.TerminateProcess(process, 1u))
                        throw new Win32Exception(Marshal.GetLastWin32Error(), "The service process could not be terminated.");
                    // The wait must signal exactly WAIT_OBJECT_0; a timeout or failure result both
                    // throw TimeoutException.
                    uint wait = NativeMethods.WaitForSingleObject(process, Milliseconds(timeout));
                    if (wait != NativeMethods.WAIT_OBJECT_0)
                        throw new TimeoutException("The service process did not exit in time.");
                }
                // The SCM may already restart it under a recovery action: wait only
                // until it no longer reports the terminated process.
                WaitForStopped(service, (uint)record.ProcessId);
            }
        }

        /// <summary>
        /// Identical to DeleteVerifiedServiceFresh; both go through DeleteFresh.
        /// </summary>
        public void DeleteVerifiedLegacyFresh(ServiceDiscoveryRecord record)
        {
            DeleteFresh(record);
        }

        public void DeleteVerifiedServiceFresh(ServiceDiscoveryRecord record)
        {
            DeleteFresh(record);
        }

        /// <summary>
        /// After the proof-trust check, the directory and executable are re-observed. A missing
        /// executable skips file deletion, but the directory must still match and is removed only
        /// if empty.
        /// </summary>
        public void RemoveOwnedFilesFresh(VerifiedOwnedFilesProof proof)
        {
            if (proof == null || proof.Trust != ServiceOwnedFilesProofTrust.VerifiedHandleBound)
                throw new SecurityException("A handle-bound owned-files proof is required.");
            ServiceFileObservation directory = files.Observe(proof.DirectoryPath);
            ServiceFileObservation file = files.Observe(proof.ExecutablePath);
            // The directory must exist, must be a real directory rather than a reparse point, and
            // must carry the proof's volume and file identity.
            if (directory == null || !directory.Exists || !directory.IsDirectory || directory.IsReparsePoint ||
                !string.Equals(directory.VolumeIdentity, proof.DirectoryVolumeIdentity, StringComparison.Ordinal) ||
                !string.Equals(directory.Identity.File, proof.DirectoryIdentity, StringComparison.Ordinal))
            {
                throw new SecurityException("The owned service directory changed before cleanup.");
            }
            if (file != null && file.Exists)
            {
                // An existing executable must be a regular, non-reparse file with exactly one
                // link, inside the observed directory, with the proof's volume, identity and
                // SHA-256. Any mismatch throws before anything is deleted.
                if (file.IsDirectory || file.IsReparsePoint || file.NumberOfLinks != 1 ||
                    !string.Equals(file.VolumeIdentity, proof.FileVolumeIdentity, StringComparison.Ordinal) ||
                    !string.Equals(file.Identity.File, proof.FileIdentity, StringComparison.Ordinal) ||
                    !string.Equals(file.Sha256, proof.Sha256, StringComparison.Ordinal) ||
                    !file.ParentIdentity.Equals(directory.Identity))
                {
                    throw new SecurityException("The owned service executable changed before cleanup.");
                }
                files.DeleteExact(proof.ExecutablePath, file.Identity);
            }
            // A directory that still holds other entries is left in place without error.
            if (IsEmptyDirectory(proof.DirectoryPath))
                files.DeleteEmptyDirectory(proof.DirectoryPath, directory.Identity);
        }

        private void DeleteFresh(ServiceDiscoveryRecord record)
        {
            RequirePresent(record);
            // Only a record that is Stopped with process id 0 is accepted; a running service has
            // to go through stop or termination first.
            if (record.State != ServiceDiscoveryState.Stopped || record.ProcessId != 0)
                throw new SecurityException("The service must be stopped before deletion.");
            using (ServiceControlNativeMethods.SafeServiceHandle manager =
                ServiceControlNativeMethods.OpenManager(ServiceControlNativeMethods.ScManagerConnect))
            using (ServiceControlNativeMethods.SafeServiceHandle service =
                OpenService(manager, record.ServiceName, ServiceControlNativeMethods.Delete))
            {
                DemandBinding(service, record);
                if (!ServiceControlNativeMethods.DeleteService(service))
                {
                    int error = Marshal.GetLastWin32Error();
                    // An already-marked-for-delete error counts as success, so repeating the
                    // deletion does not fail.
                    if (error != ServiceControlNativeMethods.ErrorServiceMarkedForDelete)
                        throw new Win32Exception(error, "The service could not be deleted.");
                }
            }
        }

        /// <summary>
        /// Polls every 250 ms until Stopped, or, when goneProcessId is nonzero, until the reported
        /// id differs from it, which also covers id 0 and a restarted process's new id. Example:
        /// with the 30 s default, about 120 polls run before TimeoutException.
        /// </summary>
        private void WaitForStopped(ServiceControlNativeMethods.SafeServiceHandle service, uint goneProcessId)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (true)
            {
                ServiceControlNativeMethods.ServiceStatusProcess status = ServiceControlNativeMethods.ReadStatus(service);
                if (status.CurrentState == ServiceControlNativeMethods.ServiceStopped) return;
                if (goneProcessId != 0u && status.ProcessId != goneProcessId) return;
                if (DateTime.UtcNow >= deadline)
                    throw new TimeoutException("The service did not stop in time.");
                Thread.Sleep(PollInterval);
            }
        }

        /// <summary>
        /// Command line and display name are compared exactly, account name ignoring case, and
        /// state and process id numerically, with ServiceDiscoveryState cast straight to the SCM
        /// state code. Any difference throws.
        /// </summary>
        private static void DemandBinding(ServiceControlNativeMethods.SafeServiceHandle service, ServiceDiscoveryRecord record)
        {
            ServiceControlNativeMethods.ServiceConfiguration configuration = ServiceControlNativeMethods.ReadConfig(service);
            ServiceControlNativeMethods.ServiceStatusProcess status = ServiceControlNativeMethods.ReadStatus(service);
            if (!string.Equals(configuration.BinaryPathName, record.RawCommandLine, StringComparison.Ordinal) ||
                !string.Equals(configuration.ServiceStartName, record.AccountName, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(configuration.DisplayName, record.DisplayName, StringComparison.Ordinal) ||
                status.CurrentState != (uint)record.State ||
                status.ProcessId != (uint)record.ProcessId)
            {
                throw new SecurityException("The service changed after its fresh observation.");
            }
        }

        // Opens with the query rights DemandBinding needs plus the action's own access right.
        private static ServiceControlNativeMethods.SafeServiceHandle OpenService(
            ServiceControlNativeMethods.SafeServiceHandle manager,
            string serviceName,
            uint actionAccess)
        {
            // An actionAccess of 0 opens the service with the two query rights only, as
            // termination does.
            ServiceControlNativeMethods.SafeServiceHandle service = ServiceControlNativeMethods.OpenService(
                manager,
                serviceName,
                ServiceControlNativeMethods.ServiceQueryConfig | ServiceControlNativeMethods.ServiceQueryStatus |
                actionAccess);
            if (service == null || service.IsInvalid)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "The service could not be opened.");
            return service;
        }

        private static void RequirePresent(ServiceDiscoveryRecord record)
        {
            if (record == null || !record.Exists)
                throw new SecurityException("A fresh present service record is required.");
        }

        private static bool IsEmptyDirectory(string path)
        {
            // Only the first entry is requested, so emptiness is decided without listing the whole
            // directory.
            using (var entries = Directory.EnumerateFileSystemEntries(path).GetEnumerator())
                return !entries.MoveNext();
        }

        private static uint Milliseconds(TimeSpan value)
        {
            // Rounds up so a fractional millisecond still waits, and caps at uint.MaxValue - 1
            // because uint.MaxValue means an infinite wait for WaitForSingleObject. Example: 30 s
            // becomes 30000, and the five-minute limit gives at most 300000.
            double milliseconds = Math.Ceiling(value.TotalMilliseconds);
            return milliseconds >= uint.MaxValue - 1 ? uint.MaxValue - 1 : (uint)milliseconds;
        }

    }
}
