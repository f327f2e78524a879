/*
 * Builds a discovery record for one named service, with its deletion mark alongside when the
 * record is requested as startup evidence. The two public entry points share the private Read,
 * which takes an SCM snapshot and then takes one of two paths. If a process is live, Read reads
 * its image through a process handle and its command line through WMI, then re-reads the SCM and
 * compares the process id. Otherwise it parses the registered command line. The executable at the
 * chosen path is then handed to the injected file inspector, and the results are combined into one
 * record.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;

namespace UsbReadOnlyGuard
{
    // Reads one known service from the SCM (config, status, deletion mark), the running process behind it
    // (image path and command line) and its executable file, and joins them into a ServiceDiscoveryRecord.
    // While the service runs, the record's path and arguments are those of the live process, so the classifier
    // can compare them with the registered command line.
    internal sealed class WindowsServiceDiscoveryReader : IServiceBootstrapDiscoveryReader, IStartupServiceObservationReader
    {
        /// <summary>
        /// File inspector supplied by the caller; it is the only instance state, so each Read call
        /// builds everything else afresh.
        /// </summary>
        private readonly IWindowsServiceBootstrapFiles files;

        internal WindowsServiceDiscoveryReader(IWindowsServiceBootstrapFiles files)
        {
            if (files == null)
            {
                throw new ArgumentNullException("files");
            }
            this.files = files;
        }

        /// <summary>
        /// Drops the deletion mark that Read reports and returns only the record.
        /// </summary>
        public ServiceDiscoveryRecord ReadKnownService(KnownServiceIdentity identity)
        {
            bool markedForDeletion;
            return Read(identity, out markedForDeletion);
        }

        /// <summary>
        /// Pairs the same record with the deletion mark read from the SCM in the same pass.
        /// </summary>
        public StartupServiceEvidence ReadStartupService(KnownServiceIdentity identity)
        {
            bool markedForDeletion;
            ServiceDiscoveryRecord record = Read(identity, out markedForDeletion);
            return new StartupServiceEvidence(record, markedForDeletion);
        }

        private ServiceDiscoveryRecord Read(KnownServiceIdentity identity, out bool markedForDeletion)
        {
            if (identity == null)
            {
                throw new ArgumentNullException("identity");
            }
            // Set before the missing-service return so the out value is defined (false) when a
            // Missing record comes back.
            markedForDeletion = false;
            WindowsBootstrapServiceSnapshot service = ReadService(identity.ServiceName);
            if (service == null)
            {
                // An unopenable service yields a Missing record and skips both the process read
                // and the file inspection.
                return ServiceDiscoveryRecord.Missing(identity.ServiceName);
            }
            markedForDeletion = service.MarkedForDeletion;

            string executablePath;
            string[] arguments;
            // Only a non-stopped service with a positive process id is read live; for example, a
            // pending state that still reports process id 0 falls through to the registered
            // command line.
            if (service.State != ServiceDiscoveryState.Stopped && service.ProcessId > 0)
            {
                WindowsBootstrapProcessSnapshot process = ReadProcess(service.ProcessId);
                // The SCM is read a second time after the process read. If the service vanished or
                // now reports another process id, the pid read earlier may belong to an unrelated
                // process, so this throws instead of mixing data; the other fields still come from
                // the first snapshot.
                WindowsBootstrapServiceSnapshot again = ReadService(identity.ServiceName);
                if (again == null || again.ProcessId != service.ProcessId)
                {
                    throw new IOException("The service process changed while it was observed.");
                }
                // For a running service, the path and arguments come from the live process rather
                // than the registry.
                executablePath = process.NormalizedExecutablePath;
                arguments = process.Arguments;
            }
            else
            {
                ParseRegisteredCommandLine(service.RawCommandLine, out executablePath, out arguments);
            }

            // The identity passed to the inspector comes from SelectFileIdentity, based on what
            // the SCM and the path actually show, not just on the requested identity.
            WindowsBootstrapFileObservation file = files.InspectExecutable(
                executablePath,
                SelectFileIdentity(identity, service.DisplayName, executablePath));
            return new ServiceDiscoveryRecord(
                identity.ServiceName,
                service.DisplayName,
                service.ServiceType,
                service.StartMode,
                service.AccountName,
                service.RawCommandLine,
                executablePath,
                arguments,
                service.State,
                service.ProcessId,
                file.FileVersion,
                file.FileExists,
                file.PathEvidence,
                file.BinaryEvidence,
                file.FileSha256);
        }

        /// <summary>
        /// For a non-legacy identity, if the display name matches PreviousCurrentService exactly
        /// (ordinal) and the path's file name matches its executable name case-insensitively, that
        /// identity is used. Otherwise any legacy identity maps to LegacyService, and everything
        /// else maps to CurrentService.
        /// </summary>
        private static KnownServiceIdentity SelectFileIdentity(
            KnownServiceIdentity identity,
            string displayName,
            string executablePath)
        {
            if (!identity.IsLegacy &&
                string.Equals(displayName, ProductIdentity.PreviousCurrentService.DisplayName, StringComparison.Ordinal) &&
                string.Equals(
                    Path.GetFileName(executablePath),
                    ProductIdentity.PreviousCurrentService.ExecutableName,
                    StringComparison.OrdinalIgnoreCase))
            {
                return ProductIdentity.PreviousCurrentService;
            }
            if (ReferenceEquals(identity, ProductIdentity.LegacyService) || identity.IsLegacy)
            {
                return ProductIdentity.LegacyService;
            }
            return ProductIdentity.CurrentService;
        }

        /// <summary>
        /// Opens the SCM with connect rights and the service with query-config, query-status and
        /// change-config access; both handles are disposed on every exit.
        /// </summary>
        private static WindowsBootstrapServiceSnapshot ReadService(string serviceName)
        {
            using (ServiceControlNativeMethods.SafeServiceHandle manager =
                ServiceControlNativeMethods.OpenManager(ServiceControlNativeMethods.ScManagerConnect))
            using (ServiceControlNativeMethods.SafeServiceHandle service =
                ServiceControlNativeMethods.TryOpenService(
                    manager,
                    serviceName,
                    ServiceControlNativeMethods.ServiceQueryConfig |
                    ServiceControlNativeMethods.ServiceQueryStatus |
                    ServiceControlNativeMethods.ServiceChangeConfig))
            {
                // A null service handle from TryOpenService is reported as a missing service
                // (null).
                if (service == null)
                {
                    return null;
                }
                ServiceControlNativeMethods.ServiceConfiguration config = ServiceControlNativeMethods.ReadConfig(service);
                ServiceControlNativeMethods.ServiceStatusProcess status =
                    ServiceControlNativeMethods.ReadStatus(service);
                // Any service type value without a DiscoveredServiceType member is rejected; the
                // message shows the raw value in hex.
                if (!Enum.IsDefined(typeof(DiscoveredServiceType), (int)config.ServiceType))
                {
                    throw new NotSupportedException("服务类型不受支持：0x" + config.ServiceType.ToString("x"));
                }
                // The start type must be a defined ServiceStartMode other than Unknown.
                ServiceStartMode startMode = (ServiceStartMode)(int)config.StartType;
                if (!Enum.IsDefined(typeof(ServiceStartMode), startMode) || startMode == ServiceStartMode.Unknown)
                {
                    throw new NotSupportedException("服务启动类型不受支持。");
                }
                // Missing is reserved for an absent service, so an SCM state that casts to it is
                // treated as invalid data.
                ServiceDiscoveryState state = (ServiceDiscoveryState)(int)status.CurrentState;
                if (!Enum.IsDefined(typeof(ServiceDiscoveryState), state) || state == ServiceDiscoveryState.Missing)
                {
                    throw new IOException("服务运行状态无效。");
                }
                bool marked = ServiceControlNativeMethods.IsMarkedForDeletion(service);
                // The checked cast throws OverflowException for a process id above int.MaxValue
                // instead of wrapping to a negative value.
                return new WindowsBootstrapServiceSnapshot(
                    serviceName,
                    config.DisplayName,
                    (DiscoveredServiceType)(int)config.ServiceType,
                    startMode,
                    config.ServiceStartName,
                    config.BinaryPathName,
                    state,
                    checked((int)status.ProcessId),
                    marked);
            }
        }

        /// <summary>
        /// The image path is normalized when ServiceCommandLine can normalize it, otherwise kept
        /// raw. The command line's first token is dropped because the executable comes from the
        /// image path. SplitCommandLine guarantees at least one token, so the copied array has
        /// length zero or more.
        /// </summary>
        private static WindowsBootstrapProcessSnapshot ReadProcess(int processId)
        {
            WindowsBootstrapRawProcessObservation raw = ReadRawProcess((uint)processId);
            string normalized;
            if (!ServiceCommandLine.TryNormalizeAbsolutePath(raw.ExecutablePath, out normalized))
            {
                normalized = raw.ExecutablePath;
            }
            string[] argv = SplitCommandLine(raw.CommandLine);
            string[] arguments = new string[argv.Length - 1];
            Array.Copy(argv, 1, arguments, 0, arguments.Length);
            return new WindowsBootstrapProcessSnapshot(processId, normalized, arguments);
        }

        /// <summary>
        /// The image path is read through a limited-query handle, and that handle is closed before
        /// the WMI command-line query runs.
        /// </summary>
        private static WindowsBootstrapRawProcessObservation ReadRawProcess(uint processId)
        {
            string imagePath;
            using (SafeKernelHandle process = NativeMethods.OpenProcess(
                NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION,
                false,
                processId))
            {
                // Failure to open the process, for example because it has exited or access is
                // denied, surfaces as a Win32Exception with the native error.
                if (process == null || process.IsInvalid)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                imagePath = WindowsServicePipeServerIdentityProbe.QueryProcessImage(process);
                if (imagePath == null)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // Confirms that the opened handle refers to the requested process id.
                if (NativeMethods.GetProcessId(process) != processId)
                {
                    throw new IOException("The service process identity changed.");
                }
            }

            // The query text contains only the digits of an unsigned id. If several rows came
            // back, the last one's CommandLine would win; with no rows, commandLine stays null.
            string commandLine = null;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                "SELECT ProcessId, CommandLine FROM Win32_Process WHERE ProcessId = " + processId.ToString()))
            using (ManagementObjectCollection results = searcher.Get())
            {
                foreach (ManagementBaseObject item in results)
                {
                    using (item)
                    {
                        commandLine = item["CommandLine"] as string;
                    }
                }
            }
            // A null or empty command line (no matching row, or one that could not be read) is an
            // IOException.
            if (string.IsNullOrEmpty(commandLine))
            {
                throw new IOException("The service process command line is unavailable.");
            }
            return new WindowsBootstrapRawProcessObservation(processId, imagePath, commandLine);
        }

        /// <summary>
        /// The SCM command line is first given to ServiceCommandLine.TryParse; when that succeeds,
        /// its outputs are returned unchanged.
        /// </summary>
        private static void ParseRegisteredCommandLine(
            string rawCommandLine,
            out string executablePath,
            out string[] arguments)
        {
            if (ServiceCommandLine.TryParse(rawCommandLine, out executablePath, out arguments))
            {
                return;
            }
            // A foreign command line is still described (the classifier rejects it as a conflict).
            string[] argv = SplitCommandLine(rawCommandLine);
            string normalized;
            executablePath = ServiceCommandLine.TryNormalizeAbsolutePath(argv[0], out normalized)
                ? normalized
                : argv[0];
            List<string> rest = new List<string>();
            for (int index = 1; index < argv.Length; index++)
            {
                if (!string.IsNullOrWhiteSpace(argv[index]))
                {
                    rest.Add(argv[index].Trim());
                }
            }
            arguments = rest.ToArray();
        }

        /// <summary>
        /// Whitespace-only input is rejected before the call, because CommandLineToArgvW returns
        /// the current executable's path for an empty string.
        /// </summary>
        private static string[] SplitCommandLine(string commandLine)
        {
            if (string.IsNullOrWhiteSpace(commandLine))
            {
                throw new InvalidDataException("The service command line is empty.");
            }
            int count;
            // The result is one block of string pointers; it is freed once in the finally block,
            // whichever check fails.
            IntPtr argv = CommandLineToArgvW(commandLine, out count);
            if (argv == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                if (count <= 0)
                {
                    throw new InvalidDataException("The service command line is empty.");
                }
                string[] values = new string[count];
                for (int index = 0; index < count; index++)
                {
                    // Entry i is the pointer stored at offset i times the pointer size.
                    values[index] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, index * IntPtr.Size));
                }
                // A blank first token means no executable can be named, so the whole line is
                // rejected.
                if (string.IsNullOrWhiteSpace(values[0]))
                {
                    throw new InvalidDataException("The service executable is missing from its command line.");
                }
                return values;
            }
            finally
            {
                NativeMethods.LocalFree(argv);
            }
        }

        /// <summary>
        /// SetLastError lets the failure branch read the native error through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        private static extern IntPtr CommandLineToArgvW(string commandLine, out int argumentCount);
    }
}
