using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace UsbReadOnlyGuard
{
    // Service Control Manager and process mutations of the bootstrap. Each one
    // re-binds the fresh record to the live service (command line, account,
    // state, process id) under the very handle it then acts through.
    internal sealed class WindowsServiceBootstrapMutationPrimitives : IServiceBootstrapMutationPrimitives
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
        private readonly IInstalledServiceFileBackend files;
        private readonly TimeSpan timeout;

        internal WindowsServiceBootstrapMutationPrimitives(IInstalledServiceFileBackend files)
            : this(files, TimeSpan.FromSeconds(30))
        {
        }

        internal WindowsServiceBootstrapMutationPrimitives(IInstalledServiceFileBackend files, TimeSpan timeout)
        {
            if (files == null) throw new ArgumentNullException("files");
            if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(5))
                throw new ArgumentOutOfRangeException("timeout");
            this.files = files;
            this.timeout = timeout;
        }

        public void StopFresh(ServiceDiscoveryRecord record)
        {
            RequirePresent(record);
            using (Scm.Handle manager = Scm.OpenManager())
            using (Scm.Handle service = Scm.OpenService(manager, record.ServiceName,
                Scm.SERVICE_QUERY_CONFIG | Scm.SERVICE_QUERY_STATUS | Scm.SERVICE_STOP))
            {
                DemandBinding(service, record);
                if (record.State == ServiceDiscoveryState.Stopped) return;
                Scm.SERVICE_STATUS ignored;
                if (!Scm.ControlService(service, Scm.SERVICE_CONTROL_STOP, out ignored))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error != Scm.ERROR_SERVICE_NOT_ACTIVE && error != Scm.ERROR_SERVICE_CANNOT_ACCEPT_CTRL)
                        throw new Win32Exception(error, "The service stop request failed.");
                }
                WaitForStopped(service, 0u);
            }
        }

        public void TerminateExactProcessFresh(ServiceDiscoveryRecord record)
        {
            RequirePresent(record);
            if (record.ProcessId <= 0 || record.State == ServiceDiscoveryState.Stopped)
                throw new SecurityException("The service process is not running.");
            using (Scm.Handle manager = Scm.OpenManager())
            using (Scm.Handle service = Scm.OpenService(manager, record.ServiceName,
                Scm.SERVICE_QUERY_CONFIG | Scm.SERVICE_QUERY_STATUS))
            {
                DemandBinding(service, record);
                using (SafeKernelHandle process = NativeMethods.OpenProcess(
                    Scm.PROCESS_TERMINATE | NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION | Scm.SYNCHRONIZE,
                    false,
                    (uint)record.ProcessId))
                {
                    if (process == null || process.IsInvalid)
                        throw new Win32Exception(Marshal.GetLastWin32Error(), "The service process could not be opened.");
                    if (NativeMethods.GetProcessId(process) != (uint)record.ProcessId)
                        throw new SecurityException("The opened process is not the service process.");
                    string image = QueryProcessImage(process);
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
                    if (!Scm.TerminateProcess(process, 1u))
                        throw new Win32Exception(Marshal.GetLastWin32Error(), "The service process could not be terminated.");
                    uint wait = Scm.WaitForSingleObject(process, Milliseconds(timeout));
                    if (wait != Scm.WAIT_OBJECT_0)
                        throw new TimeoutException("The service process did not exit in time.");
                }
                // The SCM may already restart it under a recovery action: wait only
                // until it no longer reports the terminated process.
                WaitForStopped(service, (uint)record.ProcessId);
            }
        }

        public void DeleteVerifiedLegacyFresh(ServiceDiscoveryRecord record)
        {
            DeleteFresh(record);
        }

        public void DeleteVerifiedServiceFresh(ServiceDiscoveryRecord record)
        {
            DeleteFresh(record);
        }

        public void RemoveOwnedFilesFresh(VerifiedOwnedFilesProof proof)
        {
            if (proof == null || proof.Trust != ServiceOwnedFilesProofTrust.VerifiedHandleBound)
                throw new SecurityException("A handle-bound owned-files proof is required.");
            ServiceFileObservation directory = files.Observe(proof.DirectoryPath);
            ServiceFileObservation file = files.Observe(proof.ExecutablePath);
            if (directory == null || !directory.Exists || !directory.IsDirectory || directory.IsReparsePoint ||
                !string.Equals(directory.VolumeIdentity, proof.DirectoryVolumeIdentity, StringComparison.Ordinal) ||
                !string.Equals(directory.Identity.File, proof.DirectoryIdentity, StringComparison.Ordinal))
            {
                throw new SecurityException("The owned service directory changed before cleanup.");
            }
            if (file != null && file.Exists)
            {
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
            if (IsEmptyDirectory(proof.DirectoryPath))
                files.DeleteEmptyDirectory(proof.DirectoryPath, directory.Identity);
        }

        private void DeleteFresh(ServiceDiscoveryRecord record)
        {
            RequirePresent(record);
            if (record.State != ServiceDiscoveryState.Stopped || record.ProcessId != 0)
                throw new SecurityException("The service must be stopped before deletion.");
            using (Scm.Handle manager = Scm.OpenManager())
            using (Scm.Handle service = Scm.OpenService(manager, record.ServiceName,
                Scm.SERVICE_QUERY_CONFIG | Scm.SERVICE_QUERY_STATUS | Scm.DELETE))
            {
                DemandBinding(service, record);
                if (!Scm.DeleteService(service))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error != Scm.ERROR_SERVICE_MARKED_FOR_DELETE)
                        throw new Win32Exception(error, "The service could not be deleted.");
                }
            }
        }

        private void WaitForStopped(Scm.Handle service, uint goneProcessId)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (true)
            {
                Scm.SERVICE_STATUS_PROCESS status = Scm.QueryStatus(service);
                if (status.dwCurrentState == Scm.SERVICE_STOPPED) return;
                if (goneProcessId != 0u && status.dwProcessId != goneProcessId) return;
                if (DateTime.UtcNow >= deadline)
                    throw new TimeoutException("The service did not stop in time.");
                Thread.Sleep(PollInterval);
            }
        }

        private static void DemandBinding(Scm.Handle service, ServiceDiscoveryRecord record)
        {
            Scm.ServiceConfiguration configuration = Scm.QueryConfiguration(service);
            Scm.SERVICE_STATUS_PROCESS status = Scm.QueryStatus(service);
            if (!string.Equals(configuration.BinaryPathName, record.RawCommandLine, StringComparison.Ordinal) ||
                !string.Equals(configuration.ServiceStartName, record.AccountName, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(configuration.DisplayName, record.DisplayName, StringComparison.Ordinal) ||
                status.dwCurrentState != (uint)record.State ||
                status.dwProcessId != (uint)record.ProcessId)
            {
                throw new SecurityException("The service changed after its fresh observation.");
            }
        }

        private static void RequirePresent(ServiceDiscoveryRecord record)
        {
            if (record == null || !record.Exists)
                throw new SecurityException("A fresh present service record is required.");
        }

        private static string QueryProcessImage(SafeKernelHandle process)
        {
            StringBuilder path = new StringBuilder(32768);
            uint size = (uint)path.Capacity;
            if (!NativeMethods.QueryFullProcessImageName(process, 0u, path, ref size) || size == 0u)
                return null;
            return path.ToString();
        }

        private static bool IsEmptyDirectory(string path)
        {
            using (var entries = Directory.EnumerateFileSystemEntries(path).GetEnumerator())
                return !entries.MoveNext();
        }

        private static uint Milliseconds(TimeSpan value)
        {
            double milliseconds = Math.Ceiling(value.TotalMilliseconds);
            return milliseconds >= uint.MaxValue - 1 ? uint.MaxValue - 1 : (uint)milliseconds;
        }

        private static class Scm
        {
            internal const uint SC_MANAGER_CONNECT = 0x0001u;
            internal const uint SERVICE_QUERY_CONFIG = 0x0001u;
            internal const uint SERVICE_QUERY_STATUS = 0x0004u;
            internal const uint SERVICE_STOP = 0x0020u;
            internal const uint DELETE = 0x00010000u;
            internal const uint SERVICE_CONTROL_STOP = 0x00000001u;
            internal const uint SERVICE_STOPPED = 0x00000001u;
            internal const uint PROCESS_TERMINATE = 0x0001u;
            internal const uint SYNCHRONIZE = 0x00100000u;
            internal const uint WAIT_OBJECT_0 = 0u;
            internal const int ERROR_INSUFFICIENT_BUFFER = 122;
            internal const int ERROR_SERVICE_CANNOT_ACCEPT_CTRL = 1061;
            internal const int ERROR_SERVICE_NOT_ACTIVE = 1062;
            internal const int ERROR_SERVICE_MARKED_FOR_DELETE = 1072;
            private const int SC_STATUS_PROCESS_INFO = 0;

            internal sealed class Handle : SafeHandleZeroOrMinusOneIsInvalid
            {
                private Handle() : base(true)
                {
                }

                protected override bool ReleaseHandle()
                {
                    return CloseServiceHandle(handle);
                }
            }

            [StructLayout(LayoutKind.Sequential)]
            internal struct SERVICE_STATUS
            {
                public uint dwServiceType;
                public uint dwCurrentState;
                public uint dwControlsAccepted;
                public uint dwWin32ExitCode;
                public uint dwServiceSpecificExitCode;
                public uint dwCheckPoint;
                public uint dwWaitHint;
            }

            [StructLayout(LayoutKind.Sequential)]
            internal struct SERVICE_STATUS_PROCESS
            {
                public uint dwServiceType;
                public uint dwCurrentState;
                public uint dwControlsAccepted;
                public uint dwWin32ExitCode;
                public uint dwServiceSpecificExitCode;
                public uint dwCheckPoint;
                public uint dwWaitHint;
                public uint dwProcessId;
                public uint dwServiceFlags;
            }

            [StructLayout(LayoutKind.Sequential)]
            private struct QUERY_SERVICE_CONFIG
            {
                public uint dwServiceType;
                public uint dwStartType;
                public uint dwErrorControl;
                public IntPtr lpBinaryPathName;
                public IntPtr lpLoadOrderGroup;
                public uint dwTagId;
                public IntPtr lpDependencies;
                public IntPtr lpServiceStartName;
                public IntPtr lpDisplayName;
            }

            internal sealed class ServiceConfiguration
            {
                internal string BinaryPathName { get; set; }
                internal string ServiceStartName { get; set; }
                internal string DisplayName { get; set; }
            }

            internal static Handle OpenManager()
            {
                Handle manager = OpenSCManagerW(null, null, SC_MANAGER_CONNECT);
                if (manager == null || manager.IsInvalid)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "The Service Control Manager could not be opened.");
                return manager;
            }

            internal static Handle OpenService(Handle manager, string serviceName, uint access)
            {
                Handle service = OpenServiceW(manager, serviceName, access);
                if (service == null || service.IsInvalid)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "The service could not be opened.");
                return service;
            }

            internal static SERVICE_STATUS_PROCESS QueryStatus(Handle service)
            {
                int size = Marshal.SizeOf(typeof(SERVICE_STATUS_PROCESS));
                IntPtr buffer = Marshal.AllocHGlobal(size);
                try
                {
                    int needed;
                    if (!QueryServiceStatusEx(service, SC_STATUS_PROCESS_INFO, buffer, size, out needed))
                        throw new Win32Exception(Marshal.GetLastWin32Error(), "The service status could not be read.");
                    return (SERVICE_STATUS_PROCESS)Marshal.PtrToStructure(buffer, typeof(SERVICE_STATUS_PROCESS));
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }

            internal static ServiceConfiguration QueryConfiguration(Handle service)
            {
                int needed;
                if (QueryServiceConfigW(service, IntPtr.Zero, 0, out needed))
                    throw new InvalidOperationException("The service configuration size query returned no size.");
                int error = Marshal.GetLastWin32Error();
                if (error != ERROR_INSUFFICIENT_BUFFER || needed <= 0)
                    throw new Win32Exception(error, "The service configuration could not be read.");
                IntPtr buffer = Marshal.AllocHGlobal(needed);
                try
                {
                    if (!QueryServiceConfigW(service, buffer, needed, out needed))
                        throw new Win32Exception(Marshal.GetLastWin32Error(), "The service configuration could not be read.");
                    QUERY_SERVICE_CONFIG raw =
                        (QUERY_SERVICE_CONFIG)Marshal.PtrToStructure(buffer, typeof(QUERY_SERVICE_CONFIG));
                    return new ServiceConfiguration
                    {
                        BinaryPathName = Marshal.PtrToStringUni(raw.lpBinaryPathName),
                        ServiceStartName = Marshal.PtrToStringUni(raw.lpServiceStartName),
                        DisplayName = Marshal.PtrToStringUni(raw.lpDisplayName)
                    };
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }

            [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            private static extern Handle OpenSCManagerW(string machineName, string databaseName, uint desiredAccess);

            [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            private static extern Handle OpenServiceW(Handle manager, string serviceName, uint desiredAccess);

            [DllImport("advapi32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            private static extern bool QueryServiceConfigW(Handle service, IntPtr buffer, int bufferSize, out int bytesNeeded);

            [DllImport("advapi32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            private static extern bool QueryServiceStatusEx(Handle service, int infoLevel, IntPtr buffer, int bufferSize, out int bytesNeeded);

            [DllImport("advapi32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool ControlService(Handle service, uint control, out SERVICE_STATUS status);

            [DllImport("advapi32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool DeleteService(Handle service);

            [DllImport("advapi32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            private static extern bool CloseServiceHandle(IntPtr handle);

            [DllImport("kernel32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool TerminateProcess(SafeKernelHandle process, uint exitCode);

            [DllImport("kernel32.dll", SetLastError = true)]
            internal static extern uint WaitForSingleObject(SafeKernelHandle handle, uint milliseconds);
        }
    }
}
